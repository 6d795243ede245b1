/*
 * Holds 96 smoothed decibel levels for the signal before and after EQ and draws them into a
 * premultiplied BGRA buffer. Update takes the band center frequencies from the first valid
 * reading, eases each shown level toward its target, and reports whether a repaint is needed.
 * Paint clears the buffer. For each pixel column it maps the column's frequency on a log scale to
 * a fractional band, interpolates both levels, and draws the after fill and both lines. Paint
 * draws nothing until the band centers have been taken. Update and Paint share the painted and
 * wasVisible flags, which decide when a redraw can be skipped.
 */
namespace PribeZa;

/// <summary>主音量の EQ グラフの前後比較を、棒グラフの内側に描く画。
/// <see cref="EqSpectrumOverlay"/> はこれを棒グラフの上に画面で重ねるために使う。</summary>
internal sealed class EqSpectrumPainter
{
    /// <summary>
    /// MinDb and MaxDb span the chart from bottom to top. Levels are clamped to MaxDb but may fall
    /// to FloorDb, which is below MinDb, so a silent curve sits slightly under the bottom edge.
    /// </summary>
    public const int Bands = 96;
    public const float MinDb = -100f;
    public const float MaxDb = -20f;

    /// 追いかけ方。音のレベル計とは違い、ここは前後の比べ方そのものを読むので速く追いつく必要は無い。
    private const float AttackPerUpdate = 0.6f;
    /// <summary>
    /// Example: a level at -105 dB rising toward -45 dB moves 60 × 0.6 = 36 dB, to -69, on one
    /// update. Falling back toward -105, it moves 36 × 0.25 = 9 dB, to -78.
    /// </summary>
    private const float ReleasePerUpdate = 0.25f;

    private const float FloorDb = -105f;

    /// EQ 後は下端まで島のように塗るので、線より薄くする。
    public const int PostFillAlpha = 60;
    public const int PostLineAlpha = 150;
    public const int PreLineAlpha = 120;

    private readonly float[] centerHz = new float[Bands];
    private readonly float[] pre = new float[Bands];
    private readonly float[] post = new float[Bands];
    private bool hasBands;
    private bool painted;
    /// <summary>
    /// painted records whether Paint has run since the last Update. wasVisible records whether any
    /// band was above the floor threshold on the last Update.
    /// </summary>
    private bool wasVisible;

    public EqSpectrumPainter()
    {
        // Every band starts at the floor, so nothing is visible until real readings have eased the
        // levels up.
        Array.Fill(pre, FloorDb);
        Array.Fill(post, FloorDb);
    }

    /// 前回の更新で、どこかの帯が床より上に見えていたか。
    public bool Visible => wasVisible;

    /// 読み取れなかったときも床へ戻していく。描き直しが要るときに true を返す。
    public bool Update(ReadOnlySpan<float> center, ReadOnlySpan<float> preDb, ReadOnlySpan<float> postDb, bool valid)
    {
        // Band centers are taken once, from the first valid reading whose first center is positive
        // and whose last center exceeds the first. Later readings never replace them.
        if (valid && center.Length >= Bands && !hasBands && center[0] > 0f && center[95] > center[0])
        {
            center[..Bands].CopyTo(centerHz);
            hasBands = true;
        }

        bool moved = false;
        for (int i = 0; i < Bands; i++)
        {
            moved |= Follow(ref pre[i], valid ? Target(preDb, i) : FloorDb);
            moved |= Follow(ref post[i], valid ? Target(postDb, i) : FloorDb);
        }
        // A repaint is requested while any band is visible. One more is requested right after the
        // last visible update so the faded curves get cleared, and another whenever the previous
        // result was not followed by Paint.
        bool repaint = moved || wasVisible || !painted;
        wasVisible = moved;
        // Cleared here and set again by Paint, so an Update result that never led to a paint makes
        // the next Update ask for one.
        painted = false;
        return repaint;
    }

    private static float Target(ReadOnlySpan<float> values, int band)
    {
        // A missing band, a NaN, or any value at or below the floor maps to the floor. Values
        // above MaxDb are clamped, so -10 dB becomes -20 dB.
        float raw = band < values.Length ? values[band] : FloorDb;
        if (!(raw > FloorDb))
        {
            return FloorDb;
        }
        return raw < MaxDb ? raw : MaxDb;
    }

    private static bool Follow(ref float shown, float target)
    {
        float rate = target > shown ? AttackPerUpdate : ReleasePerUpdate;
        shown += (target - shown) * rate;
        // The result says whether the band stays at least 2 dB above the floor, not whether it
        // changed. Update treats it as the band being visible.
        return shown >= FloorDb + 2f;
    }

    /// dB を、枠の上端 0・下端 1 の縦位置にする。
    public static double YOfDb(double db)
    {
        // Example: -20 dB gives 0, -60 dB gives 0.5 and -100 dB gives 1.
        return (MaxDb - db) / (MaxDb - MinDb);
    }

    /// BGRA の画を透明に消してから描く。背景は抜いてあるので、棒グラフの上に重ねて見せる。
    public void Paint(byte[] pixels, int width, int height, in EqSpectrumColors colors, float scale, double minHz, double maxHz)
    {
        painted = true;
        // Only width × height × 4 bytes are cleared, so the caller's array must be at least that
        // long.
        Array.Clear(pixels, 0, width * height * 4);
        if (width < 2 || height < 2 || !hasBands || !(minHz > 0) || !(maxHz > minHz))
        {
            return;
        }

        float thickness = MathF.Max(1f, 1f * scale);
        float verticalPerDb = height / (MaxDb - MinDb);
        double logRange = Math.Log(maxHz / minHz);
        // logSpan is the log range of the stored centers. Dividing by it turns a frequency into a
        // fractional band index from 0 to 95.
        double logSpan = Math.Log(centerHz[Bands - 1] / (double)centerHz[0]);

        float prePrevY = 0f;
        float postPrevY = 0f;
        bool havePrev = false;

        for (int x = 0; x < width; x++)
        {
            // Column 0 maps to minHz and column width - 1 maps to maxHz, with the columns in
            // between spaced evenly in log frequency.
            double hz = minHz * Math.Exp(logRange * x / (width - 1));
            double pos = Math.Log(hz / centerHz[0]) / logSpan * (Bands - 1);
            // Columns outside the band centers stay transparent and break the lines, so the lines
            // do not bridge the gap.
            if (pos < 0 || pos > Bands - 1)
            {
                havePrev = false;
                continue;
            }
            // Clamping to 94 keeps i + 1 in range. At pos 10.25 this gives i 10 and frac 0.25; at
            // pos 95 it gives i 94 and frac 1, which is the last band's own value.
            int i = Math.Min(Bands - 2, (int)pos);
            float frac = (float)(pos - i);

            float preV = pre[i] + (pre[i + 1] - pre[i]) * frac;
            float postV = post[i] + (post[i + 1] - post[i]) * frac;
            // y grows downward from 0 at MaxDb. A floor level of -105 dB lands 6.25 percent below
            // the bottom edge, and the fill helper clips it.
            float preY = (MaxDb - preV) * verticalPerDb;
            float postY = (MaxDb - postV) * verticalPerDb;

            // EQ 後の島を下端まで塗り、その上に EQ 後と EQ 前の線を前の x から繋いで引く。
            FillColumn(pixels, width, height, x, postY, height, colors.Post, PostFillAlpha);
            if (havePrev)
            {
                // Each line segment is drawn as a vertical run in this column from the previous y
                // to the current one, which joins neighboring columns without gaps. The before
                // line is blended last, so it sits on top.
                DrawLineColumn(pixels, width, height, x, postPrevY, postY, thickness, colors.Post, PostLineAlpha);
                DrawLineColumn(pixels, width, height, x, prePrevY, preY, thickness, colors.Pre, PreLineAlpha);
            }

            prePrevY = preY;
            postPrevY = postY;
            havePrev = true;
        }
    }

    /// y0 から y1 までを塗る。端の行は覆う割合で薄める。
    private static void FillColumn(byte[] px, int w, int h, int x, float y0, float y1, in EqSpectrumColor c, int alpha)
    {
        if (y1 <= y0)
        {
            return;
        }
        if (y0 < 0f)
        {
            y0 = 0;
        }
        if (y1 > h)
        {
            y1 = h;
        }
        // Partly covered edge rows get less alpha in proportion. With y0 at 10.4, row 10 is 0.6
        // covered, so an alpha of 60 becomes 36.
        for (int y = (int)y0; y < h && y < y1; y++)
        {
            float top = Math.Max(y0, y);
            float rows = Math.Min(y1, y + 1f) - top;
            if (rows <= 0)
            {
                continue;
            }
            Blend(px, w, h, x, y, c, (int)(alpha * rows));
        }
    }

    private static void DrawLineColumn(byte[] px, int w, int h, int x, float y0, float y1, float thickness, in EqSpectrumColor c, int alpha)
    {
        float half = thickness / 2f;
        float top = Math.Min(y0, y1) - half;
        float bottom = Math.Max(y0, y1) + half;
        if (bottom < 0 || top >= h)
        {
            return;
        }
        // The thickness widens the run by half on each side of the segment's ends.
        FillColumn(px, w, h, x, top, bottom, c, alpha);
    }

    private static void Blend(byte[] px, int w, int h, int x, int y, in EqSpectrumColor c, int alpha)
    {
        if (x < 0 || x >= w || y < 0 || y >= h)
        {
            return;
        }
        if (alpha <= 0)
        {
            return;
        }
        if (alpha > 255)
        {
            alpha = 255;
        }
        int o = (y * w + x) * 4;
        int inv = 255 - alpha;
        // Source-over blending in premultiplied form. Color channels add the source scaled by
        // alpha/255 to the old pixel scaled by what remains, and the output alpha is alpha plus
        // the remaining share of the old alpha.
        px[o] = (byte)((c.B * alpha + px[o] * inv) / 255);
        px[o + 1] = (byte)((c.G * alpha + px[o + 1] * inv) / 255);
        px[o + 2] = (byte)((c.R * alpha + px[o + 2] * inv) / 255);
        px[o + 3] = (byte)(alpha + px[o + 3] * inv / 255);
    }
}
