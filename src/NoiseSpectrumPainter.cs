/*
 * Turns per-band spectrum readings into a BGRA picture on the CPU. Update runs once per received
 * frame. It eases the shown input, output and noise levels toward the readings and says whether to
 * repaint. Paint then rasterises whatever levels Update left into the caller's byte array. The
 * view also uses XOfHz and YOfDb to place axis labels on the grid lines.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Rectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using Windows.Storage.Streams;
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>
/// ノイズキャンセラーの点検図を塗る絵描き(GPUは使わない)。
/// <para>
/// 入力・出力・雑音推定の3本を対数周波数軸・dB軸で塗る。
/// 3本は<b>同じ処理の別の出力列</b>で、隣り合う帯を直線で補間して1本の曲線にする。
/// どれも見えず、前回も見えておらず、既に塗ってある間は塗り直しを求めない。
/// </para>
/// </summary>
internal sealed class NoiseSpectrumPainter
{
    /// <summary>帯の数。</summary>
    public const int Bands = 64;

    /// <summary>表示するdBの下限と上限。</summary>
    public const float MinDb = -110f;
    public const float MaxDb = -10f;

    // 上がる時は速く、下がる時はゆっくり追う。
    private const float AttackPerUpdate = 0.7f;
    private const float ReleasePerUpdate = 0.3f;

    // 何も取れていない帯の値。MinDbより下なので見えない。
    private const float FloorDb = -115f;

    private bool hasBands;            // 中心周波数を一度でも採った後ならtrue。以後変えない
    private bool painted;             // 最後のUpdateの後にPaintしたか
    private bool wasVisible;          // 前回の更新で線が見えていたか
    private readonly float[] centerHz = new float[Bands];  // 最初の有効な受取で埋め、以後変えない
    private readonly float[] input = new float[Bands];
    private readonly float[] output = new float[Bands];
    private readonly float[] noise = new float[Bands];

    public NoiseSpectrumPainter()
    {
        Array.Fill(input, FloorDb);
        Array.Fill(output, FloorDb);
        Array.Fill(noise, FloorDb);
    }

    /// <summary>
    /// 1受取分。dBを表示値へ追従させ、塗り直す必要があるかを返す。
    /// <para>
    /// <paramref name="valid"/>が偽の間は全てFloorDbへ寄せる。
    /// </para>
    /// 返す条件は3つ。
    /// <list type="bullet">
    /// <item><description>どれかが見えている</description></item>
    /// <item><description>前回どれかが見えていた</description></item>
    /// <item><description>前の更新の後にまだ塗っていない</description></item></list>
    /// </summary>
    public bool Update(ReadOnlySpan<float> center, ReadOnlySpan<float> inDb,
        ReadOnlySpan<float> outDb, ReadOnlySpan<float> noiseDb, bool valid)
    {
        // Band centres are taken from the first valid reading with at least 64 entries; later
        // readings never move the frequency axis.
        if (valid && center.Length >= Bands && !hasBands)
        {
            center[..Bands].CopyTo(centerHz);
            hasBands = true;
        }

        // 3本とも追従させ、1本でも見えていればtrue。
        bool anyVisible = false;
        for (int band = 0; band < Bands; band++)
        {
            // All three curves are eased every call, even when not valid, so an invalid stream
            // decays toward FloorDb over several calls instead of vanishing at once.
            anyVisible |= Follow(ref input[band], valid ? Target(inDb, band) : FloorDb);
            anyVisible |= Follow(ref output[band], valid ? Target(outDb, band) : FloorDb);
            anyVisible |= Follow(ref noise[band], valid ? Target(noiseDb, band) : FloorDb);
        }

        // Repaint while something is visible, on the first call after everything drops out of view
        // so the last trace is erased, or when Paint has not run since the previous Update.
        bool dirty = anyVisible || wasVisible || !painted;
        wasVisible = anyVisible;
        painted = false; // bitmapはまだ古い絵のまま。必要なら次にPaintで塗り直す
        return dirty;
    }

    private static float Target(ReadOnlySpan<float> values, int band)
    {
        float db = band < values.Length ? values[band] : FloorDb;
        // The negated comparison also sends NaN to FloorDb, because any comparison with NaN is
        // false; values above MaxDb are clamped so the curve stays inside the top edge.
        if (!(db > FloorDb)) return FloorDb;
        return db > MaxDb ? MaxDb : db;
    }

    private static bool Follow(ref float shown, float target)
    {
        // Example from -115 toward -50: rising uses 0.7, giving -115 + 65 × 0.7 = -69.5; falling
        // back uses 0.3, giving -50 - 65 × 0.3 = -69.5.
        float ratio = target > shown ? AttackPerUpdate : ReleasePerUpdate;
        shown += (target - shown) * ratio;
        // 下限以上なら見えている
        return shown >= MinDb;
    }

    /// <summary>
    /// 周波数を横軸の座標へ。中心周波数が取れるまでは60Hz〜20kHzを使う。
    /// </summary>
    public double XOfHz(double hz)
    {
        // Log scale: with the fallback range, 1000 Hz gives ln(1000/60) / ln(20000/60) ≈ 2.81 /
        // 5.81 ≈ 0.48, just left of the middle.
        double fadeMin = hasBands ? centerHz[0] : 60d;
        double fadeMax = hasBands ? centerHz[^1] : 20000d;
        return Math.Log(hz / fadeMin) / Math.Log(fadeMax / fadeMin);
    }

    /// <summary>dB軸。-10dBを上端(0)にして100dB下を下端(1)とする。</summary>
    public static double YOfDb(double db) => (-10d - db) / 100d;

    /// <summary>縦の格子線を引く周波数。</summary>
    public static ReadOnlySpan<int> GridHz => new[] { 100, 200, 500, 1000, 2000, 5000, 10000 };

    /// <summary>横の格子線を引くdB。</summary>
    public static ReadOnlySpan<int> GridDb => new[] { -20, -40, -60, -80, -100 };

    /// <summary>
    /// bitmapへ塗る。順は下から - 格子 - 出力の塗り - 削った分 - 入力・雑音推定・出力の線。
    /// <paramref name="scale"/>は表示の倍率で、線の太さに掛ける。
    /// </summary>
    public void Paint(byte[] pixels, int width, int height, in NoiseSpectrumColors colors,
        float scale)
    {
        painted = true;
        // Clearing comes before the size check so a tiny surface shows nothing; width 1 would make
        // the band step below divide by zero.
        Array.Clear(pixels, 0, width * height * 4);
        if (width < 2 || height < 2) return;

        // 格子 - 弱い色で下に置く
        foreach (int db in GridDb)
        {
            int y = (int)(YOfDb(db) * height);
            for (int x = 0; x < width; x++) Blend(pixels, width, height, x, y, colors.Grid, 90);
        }
        foreach (int hz in GridHz)
        {
            int x = (int)(XOfHz(hz) * (width - 1));
            for (int y = 0; y < height; y++) Blend(pixels, width, height, x, y, colors.Grid, 90);
        }

        // 曲線 - 隣り合う帯を直線で補間する
        float thinThickness = Math.Max(1f, 1f * scale);
        float lineThickness = Math.Max(1.5f, 1.6f * scale);
        int noiseDash = Math.Max(3, (int)(5f * scale));
        // Pixels per dB, so MaxDb maps to row 0 and MinDb to row height; FloorDb lands just below
        // the bottom and FillColumn clips it.
        float perDb = height / (MaxDb - MinDb);
        float prevY0 = 0, prevY1 = 0, prevN = 0;
        // Bands are spread linearly across the width. Example width 127: step 0.5, so px 3 reads
        // halfway between bands 1 and 2, and px 126 gets bandLo 62 with fraction 1, which is band
        // 63.
        float step = 63f / (width - 1); // 帯0〜63を横幅へ割り当てる
        for (int px = 0; px < width; px++)
        {
            float band = px * step;
            int bandLo = Math.Min(62, (int)band);
            float fraction = band - bandLo;
            float inputDb = input[bandLo] + (input[bandLo + 1] - input[bandLo]) * fraction;
            float outputDb = output[bandLo] + (output[bandLo + 1] - output[bandLo]) * fraction;
            float noiseDb = noise[bandLo] + (noise[bandLo + 1] - noise[bandLo]) * fraction;
            // 出力を入力より上に塗らない
            if (outputDb > inputDb) outputDb = inputDb;

            float inY = (MaxDb - inputDb) * perDb;
            float outY = (MaxDb - outputDb) * perDb;
            float noiseY = (MaxDb - noiseDb) * perDb;

            // The output fill runs from the output curve down to the bottom. The removed fill
            // covers the gap up to the input curve, and it is empty where the clamp made the two
            // curves equal.
            FillColumn(pixels, width, height, px, outY, height, colors.Output, 70);
            FillColumn(pixels, width, height, px, inY, outY, colors.Removed, 120);

            if (px > 0)
            {
                DrawLineColumn(pixels, width, height, px, prevY0, inY, thinThickness, colors.Input, 230);
                // 雑音推定は点線にして入力と区別する
                if (px / noiseDash % 2 == 0)
                    DrawLineColumn(pixels, width, height, px, prevN, noiseY, thinThickness, colors.Noise, 255);
                DrawLineColumn(pixels, width, height, px, prevY1, outY, lineThickness, colors.Output, 255);
            }
            prevY0 = inY; prevY1 = outY; prevN = noiseY;
        }
    }

    /// <summary>1列を縦に塗る。端の行は覆う割合で薄める。</summary>
    private static void FillColumn(byte[] px, int w, int h, int x, float y0, float y1, in NoiseSpectrumColor c, int alpha)
    {
        if (y1 <= y0) return;                                    // 空の範囲
        if (y0 < 0) y0 = 0;
        if (y1 > h) y1 = h;
        // Edge rows are weighted by the share of the row covered: y0 10.25 to y1 12.5 blends row
        // 10 at 0.75 alpha, row 11 fully and row 12 at 0.5.
        for (int y = (int)y0; y < h && y < y1; y++)
        {
            float fromY = MathF.Max(y0, y), tillY = MathF.Min(y1, y + 1);
            float coverage = tillY - fromY;
            if (coverage <= 0) continue;
            Blend(px, w, h, x, y, c, (int)(alpha * coverage));
        }
    }

    /// <summary>前の列の高さから今の列の高さまで、線の太さの分を縦に塗る。</summary>
    private static void DrawLineColumn(byte[] px, int w, int h, int x, float y0, float y1, float thickness, in NoiseSpectrumColor c, int alpha)
    {
        float half = thickness / 2f;
        float from = Math.Min(y0, y1) - half;
        float till = Math.Max(y0, y1) + half;
        if (till < 0 || from >= h) return;
        FillColumn(px, w, h, x, from, till, c, alpha);
    }

    private static void Blend(byte[] px, int w, int h, int x, int y, in NoiseSpectrumColor c, int alpha)
    {
        if (x < 0 || x >= w || y < 0 || y >= h || alpha <= 0) return;
        if (alpha > 255) alpha = 255;
        int i = (y * w + x) * 4;
        int inv = 255 - alpha;
        // Each channel becomes colour × alpha plus the old value × (255 - alpha), stored in B, G,
        // R, A order. At alpha 255 the pixel is replaced, and on a cleared pixel the result is
        // premultiplied colour.
        px[i] = (byte)((c.B * alpha + px[i] * inv) / 255);
        px[i + 1] = (byte)((c.G * alpha + px[i + 1] * inv) / 255);
        px[i + 2] = (byte)((c.R * alpha + px[i + 2] * inv) / 255);
        px[i + 3] = (byte)(alpha + px[i + 3] * inv / 255);
    }
}
