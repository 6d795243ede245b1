/*
 * Keeps smoothed before and after levels for 64 bands and rasterizes them, with grid lines and
 * pitch markers, into a BGRA8 pixel array. Update feeds each frame through a fast-rise, slow-fall
 * follower and, like SetPitch, reports whether a redraw is needed. Paint then redraws the whole
 * picture from the stored state and records that it has painted. Band centre frequencies come from
 * the first valid frame that has at least 64 of them, and they set the log frequency axis from
 * then on.
 */
using System;

namespace PribeZa;

/// <summary>スペクトル表示の色（目盛り／Before／After）。</summary>
internal readonly record struct VoiceChangerScopeColors(NoiseSpectrumColor Grid, NoiseSpectrumColor Before, NoiseSpectrumColor After);

/// <summary>
/// 変声の適用前後スペクトルを BGRA8 の画素配列に描くレンダラー。表示値の平滑化はこの型の中だけで持つ。
/// </summary>
internal sealed class VoiceChangerScopePainter
{
    public const int Bands = 64;
    public const float MinDb = -100f, MaxDb = -10f;

    /// <summary>
    /// False until a valid frame supplies centre frequencies; XOfHz uses a fixed 60 Hz to 16 kHz
    /// range until then.
    /// </summary>
    private bool hasBands;
    private readonly float[] centerHz = new float[Bands];
    private readonly float[] before = new float[Bands];
    private readonly float[] after = new float[Bands];
    private bool painted;              // 描いた後に変化が無ければ描き直さない
    private bool wasVisible;           // 直前まで見えていたら、もう一度描いて消す

    // ピッチの位置のしるし（0 は描かない）
    private float pitchInHz, pitchOutHz;

    // 上がりは速く、下がりはゆっくり追従する
    private const float AttackPerUpdate = 0.75f;
    /// <summary>
    /// Each Update moves the shown value this share of the way to the target: 0.75 when rising and
    /// 0.35 when falling.
    /// </summary>
    private const float ReleasePerUpdate = 0.35f;
    private const float FloorDb = -105f;   // 表示の床（MinDb より下）

    private static readonly string[] NoteNames = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

    public VoiceChangerScopePainter()
    {
        Array.Fill(before, FloorDb);
        Array.Fill(after, FloorDb);
    }

    /// <summary>フレームを取り込む。center は初回だけ採る。返り値は「描き直しが要る」かどうか。</summary>
    public bool Update(ReadOnlySpan<float> center, ReadOnlySpan<float> beforeDb, ReadOnlySpan<float> afterDb, bool valid)
    {
        // Centres are taken once, so later frames do not move the frequency axis.
        if (valid && center.Length >= Bands && !hasBands)
        {
            center.Slice(0, Bands).CopyTo(centerHz);
            hasBands = true;
        }

        bool any = false;
        for (int i = 0; i < Bands; i++)
        {
            // An invalid frame pulls both curves toward the floor, so the picture fades out over
            // several updates instead of vanishing at once.
            any |= Follow(ref before[i], valid ? Target(beforeDb, i) : FloorDb);
            any |= Follow(ref after[i], valid ? Target(afterDb, i) : FloorDb);
        }

        // 見えている帯があるか、直前まで見えていたか、まだ描いていなければ描き直す
        bool dirty = any || wasVisible || !painted;
        wasVisible = any;
        // Cleared on every Update, so if Paint is not called before the next Update, that Update
        // reports a redraw again.
        painted = false;
        return dirty;
    }

    /// <summary>ピッチの位置を入れる。変わったら次の Paint で描き換える。</summary>
    public bool SetPitch(float inHz, float outHz)
    {
        // Non-positive and NaN values are stored as 0, which DrawPitchMarker skips; an unchanged
        // pair needs no redraw.
        if (!(inHz > 0f)) inHz = 0f;
        if (!(outHz > 0f)) outHz = 0f;
        if (inHz == pitchInHz && outHz == pitchOutHz) return false;
        pitchInHz = inHz;
        pitchOutHz = outHz;
        painted = false;
        return true;
    }

    private static float Target(ReadOnlySpan<float> v, int band)
    {
        float value = band < v.Length ? v[band] : FloorDb;
        if (!(value > FloorDb)) return FloorDb;
        if (!(value > MaxDb)) return value;
        return MaxDb;
    }

    /// <summary>
    /// 追従する（上がりは速く下がりはゆっくり）。戻り値は「MinDb 以上で見えているか」。
    /// </summary>
    private static bool Follow(ref float shown, float target)
    {
        // Example: shown -105 with target -45 rises by 0.75 of 60 to -60, which is at or above
        // MinDb and so counts as visible.
        float step = target > shown ? AttackPerUpdate : ReleasePerUpdate;
        shown += (target - shown) * step;
        return shown >= MinDb;
    }

    // 周波数の軸は対数。帯が来るまでは 60 Hz から 16 kHz
    public double XOfHz(double hz) => Math.Log(hz / (hasBands ? centerHz[0] : 60.0)) / Math.Log((hasBands ? centerHz[Bands - 1] : 16000.0) / (hasBands ? centerHz[0] : 60.0));
    /// <summary>
    /// Example: -55 dB gives (−10 + 55) / 90 = 0.5, half way down; MaxDb maps to 0 at the top.
    /// </summary>
    public static double YOfDb(double db) => (MaxDb - db) / (MaxDb - MinDb);

    public static ReadOnlySpan<int> GridHz => new[] { 100, 200, 500, 1000, 2000, 5000, 10000 };
    public static ReadOnlySpan<int> GridDb => new[] { -20, -40, -60, -80 };

    /// <summary>BGRA8 の画素に目盛り・帯・線を描く。解像度は物理ピクセル。</summary>
    public void Paint(byte[] pixels, int width, int height, in VoiceChangerScopeColors colors, float scale)
    {
        painted = true;
        // Cleared to transparent first, since Blend mixes into whatever is already in the array.
        Array.Clear(pixels, 0, width * height * 4);
        if (width < 2 || height < 2) return;

        foreach (int db in GridDb)
        {
            int y = (int)(YOfDb(db) * height);
            for (int x = 0; x < width; x++) Blend(pixels, width, height, x, y, colors.Grid, 90);
        }

        foreach (int hz in GridHz)
        {
            // With the default range, 1000 Hz maps to ln(16.67) / ln(266.7) ≈ 0.50, near
            // mid-width.
            int x = (int)(XOfHz(hz) * (width - 1));
            for (int y = 0; y < height; y++) Blend(pixels, width, height, x, y, colors.Grid, 90);
        }

        float lw = Math.Max(1f, 1.2f * scale), softW = Math.Max(1.5f, 1.8f * scale);
        float dbPerPixel = (float)height / (MaxDb - MinDb);

        // 帯の値を列ごとに補間し、下を塗ってから輪郭線を引く。
        float prevBeforeY = 0f, prevAfterY = 0f;
        // Column 0 maps to band 0 and column width − 1 to band 63; clamping i to 62 keeps i + 1 in
        // range and gives frac = 1 at the last column.
        float bandsPerColumn = (Bands - 1f) / (width - 1);
        for (int x = 0; x < width; x++)
        {
            float t = x * bandsPerColumn;
            int i = Math.Min(Bands - 2, (int)t);
            float frac = t - i;
            float beforeBand = before[i] + (before[i + 1] - before[i]) * frac;
            float afterBand = after[i] + (after[i + 1] - after[i]) * frac;
            float beforeY = (MaxDb - beforeBand) * dbPerPixel;
            float afterY = (MaxDb - afterBand) * dbPerPixel;

            FillColumn(pixels, width, height, x, beforeY, height, colors.Before, 40);
            FillColumn(pixels, width, height, x, afterY, height, colors.After, 55);
            // Each outline segment joins the previous column's y to this one, so the first column
            // has nothing to join.
            if (x != 0)
            {
                DrawLineColumn(pixels, width, height, x, prevBeforeY, beforeY, lw, colors.Before, 235);
                DrawLineColumn(pixels, width, height, x, prevAfterY, afterY, softW, colors.After, 255);
            }

            prevBeforeY = beforeY;
            prevAfterY = afterY;
        }

        int dash = Math.Max(3, (int)(4 * scale));
        DrawPitchMarker(pixels, width, height, pitchInHz, colors.Before, dash, lw);
        DrawPitchMarker(pixels, width, height, pitchOutHz, colors.After, dash, lw);
    }

    /// <summary>周波数の位置のしるし（点線）。</summary>
    private void DrawPitchMarker(byte[] px, int w, int h, float hz, in NoiseSpectrumColor c, int dash, float thickness)
    {
        if (!(hz > 0f)) return;
        double t = XOfHz(hz);
        if (t is < 0 or > 1) return;   // グラフの外は描かない
        int x = (int)Math.Round(t * (w - 1));
        int half = Math.Max(0, (int)(thickness / 2f));
        for (int y = 0; y < h; y++)
        {
            // Rows alternate in runs of dash pixels, and only the even-numbered runs are drawn,
            // which gives the dotted line.
            if ((y / dash) % 2 != 0) continue;
            for (int k = x - half; k <= x + half; k++) Blend(px, w, h, k, y, c, 220);
        }
    }

    /// <summary>y0（小数）から y1（小数）までを１画素列で塗る。被覆率を α に掛ける。</summary>
    private static void FillColumn(byte[] px, int w, int h, int x, float y0, float y1, in NoiseSpectrumColor c, int alpha)
    {
        if (y1 <= y0) return;
        if (y0 < 0) y0 = 0;
        if (y1 > h) y1 = h;
        for (int y = (int)y0; y < h && y < y1; y++)
        {
            // Example: y0 = 10.25 gives row 10 an overlap of 0.75, so it is drawn at three
            // quarters of alpha.
            float overlap = Math.Min(y1, y + 1) - Math.Max(y0, y);
            if (overlap <= 0) continue;
            Blend(px, w, h, x, y, c, (int)(alpha * overlap));
        }
    }

    /// <summary>１画素列に太さを持つ縦線を引く。</summary>
    private static void DrawLineColumn(byte[] px, int w, int h, int x, float y0, float y1, float thickness, in NoiseSpectrumColor c, int alpha)
    {
        float half = thickness / 2f;
        float top = Math.Min(y0, y1) - half;
        float bottom = Math.Max(y0, y1) + half;
        if (bottom < 0 || top >= h) return;
        FillColumn(px, w, h, x, top, bottom, c, alpha);
    }

    private static void Blend(byte[] px, int w, int h, int x, int y, in NoiseSpectrumColor c, int alpha)
    {
        if (x < 0 || x >= w || y < 0 || y >= h || alpha <= 0) return;
        if (alpha > 255) alpha = 255;
        int i = (y * w + x) * 4;
        int inv = 255 - alpha;
        px[i + 0] = (byte)((c.B * alpha + px[i + 0] * inv) / 255);
        px[i + 1] = (byte)((c.G * alpha + px[i + 1] * inv) / 255);
        px[i + 2] = (byte)((c.R * alpha + px[i + 2] * inv) / 255);
        // Colour channels mix as (c·α + old·(255 − α)) / 255, and alpha builds up as α + old·(255
        // − α) / 255.
        px[i + 3] = (byte)(alpha + px[i + 3] * inv / 255);
    }

    /// <summary>Hz から最近傍の音名とセント。MIDI = 69 + 12·log2(f/440)（平均律）。</summary>
    public static bool TryNoteName(double hz, out string name, out int cents)
    {
        name = ""; cents = 0;
        if (!(hz > 0)) return false;
        double midi = 69 + 12 * Math.Log2(hz / 440.0);
        int n = (int)Math.Round(midi);
        cents = (int)Math.Round((midi - n) * 100);
        // Example: 440 Hz gives midi 69 and cents 0; the octave is 69/12 floored to 5, minus 1,
        // which is 4, and the index is 9, so the name is A4.
        int octave = (int)Math.Floor(n / 12.0) - 1;   // C4 が MIDI 60
        // The double modulo keeps the index in 0..11 when very low frequencies make n negative.
        name = NoteNames[(n % 12 + 12) % 12] + octave;
        return true;
    }
}
