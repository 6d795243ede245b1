/*
 * Draws a later group of lyric effects and a short exit of the previous lyric, all onto one
 * CanvasDrawingSession. DrawRevampEffect sends each effect at or past MaskRise to its own routine,
 * and DrawFamilyExit redraws the previous text through DrawEffect with its last effect and scene
 * while it leaves. Most routines save d.Transform, compose their own offsets over it and put it
 * back before returning. Clips come from the shared clipper and end when their using scope closes.
 * RowsOf and StripsOf cache their results on the MvText, so later frames reuse them.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

internal sealed partial class WorldMvLyricsRenderer : IDisposable
{
    static void FillDisc(CanvasDrawingSession d, float x, float y, float radius, Color color)
    {
        // Returns early on a fully transparent colour or a non-positive radius, so zero-size or
        // invisible discs cost no draw call.
        if (color.A == 0 || radius <= 0f) return;
        d.FillCircle(x, y, radius, color);
    }

    /// <summary>
    /// Outlines a glyph at (cx, cy) around the glyph's own centre, scaled and turned by rotation
    /// radians. The caller's transform is applied last and is restored afterwards.
    /// </summary>
    static void StrokeGlyphTurned(CanvasDrawingSession d, in MvGlyph glyph, in MvScene s, float cx, float cy, float scale, float rotation, Color color, float width)
    {
        if (color.A == 0 || scale <= 0.0001f) return;
        float centreX = s.OriginX + glyph.X + glyph.Width / 2f;
        float centreY = s.OriginY + glyph.Y + glyph.Height / 2f;
        Matrix3x2 m = d.Transform;
        // Reading left to right, the transform moves the glyph centre to the origin, scales it,
        // rotates it, moves it to (cx, cy) and then applies the caller's transform.
        d.Transform = Matrix3x2.CreateTranslation(-centreX, -centreY) * Matrix3x2.CreateScale(scale)
                      * Matrix3x2.CreateRotation(rotation) * Matrix3x2.CreateTranslation(cx, cy) * m;
        // The stroke width is divided by scale so the outline keeps its on-screen width. For
        // example, width 3 at scale 2 strokes 1.5 local units, which the scale turns back into 3.
        d.DrawGeometry(glyph.Geometry, s.OriginX + glyph.X, s.OriginY + glyph.Y, color, width / scale);
        d.Transform = m;
    }

    /// <summary>
    /// Returns row start indices plus a final sentinel equal to the glyph count, so row r covers
    /// [starts[r], starts[r+1]). The array is built once and stored on t.
    /// </summary>
    static int[] RowsOf(MvText t)
    {
        if (t.RowStarts != null) return t.RowStarts;
        int rowCount = 0;
        foreach (MvGlyph g in t.Glyphs) rowCount = Math.Max(rowCount, g.Row + 1);
        int[] starts = new int[rowCount + 1];
        // Any row that no glyph names keeps the count, until the pass below pulls it down.
        Array.Fill(starts, t.Glyphs.Length);
        // Walking backwards leaves each row with the lowest index that carries it. Rows 0,0,1,1,1
        // give [0,2,5].
        for (int k = t.Glyphs.Length - 1; k >= 0; k--) starts[t.Glyphs[k].Row] = k;
        // An empty row begins where the next one does.
        for (int r = rowCount - 1; r >= 0; r--)
            if (starts[r] > starts[r + 1]) starts[r] = starts[r + 1];
        // Rows 0,0,2 first give [0,3,2,3], and the pass above turns that into [0,2,2,3]. The empty
        // row 1 then ends before it starts, which Makimono skips.
        return t.RowStarts = starts;
    }

    /// <summary>
    /// Takes the catalog's strip starts for the text, keeps only those that index an existing
    /// glyph, and caches the result on t.
    /// </summary>
    static int[] StripsOf(MvText t)
    {
        if (t.StripStarts != null) return t.StripStarts;
        int[] starts = WorldMvLyricsCatalog.StripStarts(t.Text);
        int inside = 0;
        foreach (int start in starts) if (start < t.Glyphs.Length) inside++;
        if (inside != starts.Length)
        {
            // Always at least one slot. If every start lies past the glyphs, the single default
            // entry 0 remains. For starts [0,4,9] and 7 glyphs, the result is [0,4].
            int[] kept = new int[Math.Max(1, inside)];
            int n = 0;
            foreach (int start in starts)
                if (start < t.Glyphs.Length && n < kept.Length) kept[n++] = start;
            starts = kept;
        }
        return t.StripStarts = starts;
    }

    // ----------------------------------------------------------------- revamp

    bool DrawFamilyExit(CanvasDrawingSession d, MvText previous, float elapsed, in MvScene current)
    {
        // Returns false when there is no previous scene, no glyphs, a transition of zero length,
        // or the transition time has passed. Otherwise it returns true while the transition lasts.
        if (!previous.HasLastScene || previous.Glyphs.Length == 0) return false;
        WorldMvLyricsTransition tr = WorldMvLyricsCatalog.TransitionOf(WorldMvLyricsCatalog.FamilyOf(previous.LastEffect));
        if (tr.Seconds <= 0f || elapsed >= tr.Seconds) return false;
        var (px, py, pw, ph) = AreaOf(previous.LastScene);
        // Because elapsed is below tr.Seconds here, t runs from 0 toward 1.
        float t = elapsed / tr.Seconds;
        float eased = EaseIn(t);
        float fade = Clamp01(previous.LastFade);
        float fs = previous.LastScene.FontSize;
        Matrix3x2 m = d.Transform;
        try
        {
            if (tr.Stepped)
            {
                // Runs at twelve steps a second. Step 0 draws at 0.7 of the fade, step 1 at 0.4,
                // step 2 at 0.15, and from about 0.25 s on nothing is drawn, but the method still
                // reports true.
                int steps = (int)(elapsed * 12);
                float amount = steps switch { 0 => 0.7f, 1 => 0.4f, 2 => 0.15f, _ => 0f };
                if (amount <= 0f) return true;
                var settled = previous.LastScene.Settled(amount * fade, current.BeatPhase, current.BeatSeconds);
                // Each step jitters the text by (Rand − 0.5) × 6% of the font size on each axis,
                // with a different Rand key for x and y.
                d.Transform = Matrix3x2.CreateTranslation((Rand(settled.Seed, steps) - 0.5f) * fs * 0.06f,
                    (Rand(settled.Seed, steps + 9) - 0.5f) * fs * 0.06f) * m;
                DrawEffect(d, previous.LastEffect, previous, settled, null, default);
            }
            else if (tr.Sliced)
            {
                // Fades linearly. The previous area is cut into three horizontal bands, widened by
                // 20 on each side, with odd bands sliding right and even bands sliding left by up
                // to 0.9 font size at t = 1.
                var settled = previous.LastScene.Settled((1 - t) * fade, current.BeatPhase, current.BeatSeconds);
                for (int band = 0; band < 3; band++)
                {
                    // The transform is reset before each clip so the band rectangle is placed in
                    // the caller's space, not in the previous band's shifted one.
                    d.Transform = m;
                    using WorldRectClip clip = clipper.Begin(d, new Rect(px - 20f, py + ph * band / 3f, pw + 40f, ph / 3f));
                    d.Transform = Matrix3x2.CreateTranslation((band % 2 == 1 ? 1f : -1f) * fs * 0.9f * t, 0f) * m;
                    DrawEffect(d, previous.LastEffect, previous, settled, null, default);
                }
            }
            else
            {
                // Transitions that grow (Scale > 1) fade linearly, and the others fade with the
                // eased curve. The area scales about its centre by 1 + (Scale − 1) × eased and
                // shifts by Dx font sizes and Dy rows.
                var settled = previous.LastScene.Settled(((tr.Scale > 1 ? 1 - t : 1 - eased)) * fade, current.BeatPhase, current.BeatSeconds);
                d.Transform = FitAround(px + pw / 2f, py + ph / 2f, 1f + (tr.Scale - 1f) * eased)
                              * Matrix3x2.CreateTranslation(tr.Dx * fs * eased, tr.Dy * previous.RowHeight * eased)
                              * m;
                DrawEffect(d, previous.LastEffect, previous, settled, null, default);
            }
        }
        finally
        {
            // The finally block also restores the transform after the early return in the stepped
            // case.
            d.Transform = m;
        }
        return true;
    }

    bool DrawRevampEffect(CanvasDrawingSession d, WorldMvLyricsEffect effect, MvText t, in MvScene s)
    {
        // Effects before MaskRise return false so the caller draws them elsewhere. An empty glyph
        // list counts as handled and draws nothing.
        if ((int)effect < (int)WorldMvLyricsEffect.MaskRise) return false;
        if (t.Glyphs.Length == 0) return true;
        switch (effect)
        {
            case WorldMvLyricsEffect.MaskRise: MaskRise(d, t, s); return true;
            case WorldMvLyricsEffect.StackRows: StackRows(d, t, s); return true;
            case WorldMvLyricsEffect.SplitRule: SplitRule(d, t, s); return true;
            case WorldMvLyricsEffect.TateYoko: TateYoko(d, t, s); return true;
            case WorldMvLyricsEffect.Tanzaku: Tanzaku(d, t, s); return true;
            case WorldMvLyricsEffect.Hanko: Hanko(d, t, s); return true;
            case WorldMvLyricsEffect.Makimono: Makimono(d, t, s); return true;
            case WorldMvLyricsEffect.BigCrop: BigCrop(d, t, s); return true;
            case WorldMvLyricsEffect.RepeatRows: RepeatRows(d, t, s); return true;
            case WorldMvLyricsEffect.TallStretch: TallStretch(d, t, s); return true;
            case WorldMvLyricsEffect.Sticker: Sticker(d, t, s); return true;
            case WorldMvLyricsEffect.Misprint: Misprint(d, t, s); return true;
            case WorldMvLyricsEffect.Boil: Boil(d, t, s); return true;
            case WorldMvLyricsEffect.ScanReveal: ScanReveal(d, t, s); return true;
            case WorldMvLyricsEffect.Breath: Breath(d, t, s); return true;
            case WorldMvLyricsEffect.CinemaCaption: CinemaCaption(d, t, s); return true;
            case WorldMvLyricsEffect.SingPop: SingPop(d, t, s); return true;
            case WorldMvLyricsEffect.BandWipe: BandWipe(d, t, s); return true;
            case WorldMvLyricsEffect.BounceBall: BounceBall(d, t, s); return true;
            default: return false;
        }
    }

    /// <summary>Phrases rise into view glyph by glyph behind a mask, beside a growing accent bar.</summary>
    void MaskRise(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        // The whole block is shifted toward one side picked by a seed hash bit, with an accent bar
        // at the leading edge and phrases rising from under a clip.
        MvGlyph[] glyphs = t.Glyphs; int count = glyphs.Length;
        float fs = s.FontSize, rh = t.RowHeight, areaW = AreaOf(s).W;
        WorldMvLyricsTiming tm = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.MaskRise);
        int[] phrases = PhrasesOf(t, 3);
        bool leftToRight = (WorldMvLyricsCatalog.Hash(s.Seed, 11) & 1) == 1;
        float dir = leftToRight ? 1f : -1f;
        // For example, with areaW 1000, BlockWidth 600 and fs 100, the shift is (960 − 600)/2 − 30
        // = 150 toward the chosen side, minus a small Sing-driven pull back.
        float shiftX = dir * MathF.Max(0f, (areaW * 0.96f - s.BlockWidth) / 2f - fs * 0.3f) - dir * fs * 0.06f * s.Sing;
        float p = EaseExpo(s.Elapsed / 0.25f);
        float boundaryX = leftToRight ? s.OriginX + s.BlockWidth + fs * 0.24f : s.OriginX - fs * 0.24f;
        float barW = MathF.Max(3f, fs * 0.045f), barH = s.BlockHeight - rh * 0.2f;
        Matrix3x2 m = d.Transform;
        d.Transform = Matrix3x2.CreateTranslation(shiftX, 0f) * m;
        // The bar's top moves down by half the unfilled height while its height grows with p, so
        // it spreads out from its middle.
        FillRect(d, boundaryX - barW / 2f, s.OriginY + rh * 0.1f + barH * 0.5f * (1f - p), barW, barH * p, Alpha(s.Accent, s.Fade));
        float shadowW = MathF.Min(s.BlockWidth, areaW * 0.3f) * EaseExpo((s.Elapsed - 0.1f) / 0.5f);
        Line(d, boundaryX, s.OriginY + rh * 0.1f, boundaryX - dir * shadowW, s.OriginY + rh * 0.1f,
            Alpha(s.Text, 0.5f * s.Fade), 1.5f, false);
        for (int ph = 0; ph < phrases.Length; ph++)
        {
            int start = phrases[ph], end = PhraseEnd(phrases, ph, count);
            // Each phrase waits for the start time of its first glyph.
            float appear = ElementStart(s, start, tm);
            if (s.Elapsed < appear) continue;
            var (bx, by, bw, _) = BoundsOf(s, t, start, end);
            using WorldRectClip clip = clipper.Begin(d, new Rect(bx - fs * 0.1f, by, bw + fs * 0.2f, rh));
            for (int k = start; k <= end; k++)
            {
                ref MvGlyph g = ref glyphs[k];
                float e = EaseExpo((s.Elapsed - appear - (k - start) * 0.02f) / 0.45f);
                if (e <= 0f) continue;
                DrawGlyphAt(d, g, s, CenterX(s, g), CenterY(s, g) + (1 - e) * rh * 1.05f, 1f, 1f, 0f, s.Fade, s.Text);
            }
        }
        d.Transform = m;
    }

    /// <summary>Each phrase gets its own row, scaled up to the widest, sliding in from alternating sides with a rule between rows.</summary>
    void StackRows(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] glyphs = t.Glyphs; int count = glyphs.Length;
        // Asks for three phrases at 12 or more glyphs and two below that. Because the buffers hold
        // four, anything outside 2–4 phrases falls back to MaskRise.
        int[] phrases = PhrasesOf(t, count >= 12 ? 3 : 2);
        int n = phrases.Length;
        if (n is < 2 or > 4) { MaskRise(d, t, s); return; }
        float fs = s.FontSize, rh = t.RowHeight;
        var (ax, ay, areaW, areaH) = AreaOf(s);
        WorldMvLyricsTiming tm = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.StackRows);
        Span<float> starts = stackalloc float[4], widths = stackalloc float[4], scales = stackalloc float[4];
        float natural = 1f;
        for (int i = 0; i < n; i++) { var (sx, _, sw, _) = BoundsOf(s, t, phrases[i], PhraseEnd(phrases, i, count)); starts[i] = sx; widths[i] = MathF.Max(1f, sw); natural = MathF.Max(natural, widths[i]); }
        float totalH = 0, maxW = 0;
        for (int i = 0; i < n; i++)
        {
            // Narrower phrases are scaled up toward the widest, from 1 to 1.6. Widths 400 and 200
            // give scales 1 and 1.6, since 2 is capped.
            scales[i] = Clr(natural / widths[i], 1f, 1.6f);
            totalH += scales[i] * rh * 0.86f;
            maxW = MathF.Max(maxW, widths[i] * scales[i]);
        }
        // One shared factor fits the stack into 96% of the area's height and 90% of its width, and
        // it can enlarge as well as shrink. The stack is then centred.
        float f = MathF.Min(areaH * 0.96f / totalH, areaW * 0.9f / maxW);
        totalH *= f; maxW *= f;
        float left = ax + (areaW - maxW) / 2f, y0 = ay + (areaH - totalH) / 2f;
        for (int ph = 0; ph < n; ph++)
        {
            int start = phrases[ph], end = PhraseEnd(phrases, ph, count);
            float sc = scales[ph] * f, ph2 = sc * rh * 0.86f;
            float appear = ElementStart(s, start, tm);
            float t2 = s.Elapsed - appear;
            float dir = ph % 2 == 1 ? 1f : -1f;
            // Every row after the first gets a rule above it, grown from the right on odd rows and
            // from the left on even rows, starting 0.08 s before the row. The first rule uses the
            // full accent colour, and later rules use text at half strength.
            if (ph > 0)
            {
                float bar = EaseExpo((t2 + 0.08f) / 0.35f), barH = MathF.Max(2f, fs * 0.024f);
                FillRect(d, ph % 2 == 1 ? left + maxW * (1f - bar) : left, y0 - barH / 2f, maxW * bar, barH,
                    Alpha(ph == 1 ? s.Accent : s.Text, (ph == 1 ? 1f : 0.5f) * s.Fade));
            }
            // A row that has not started still advances y0, so later rows keep their slots.
            if (t2 < 0f) { y0 += ph2; continue; }
            float p = EaseExpo(t2 / 0.4f);
            using (WorldRectClip clip = clipper.Begin(d, new Rect(left - fs * 0.05f, y0, maxW + fs * 0.1f, ph2)))
                for (int k = start; k <= end; k++)
                {
                    ref MvGlyph g = ref glyphs[k];
                    // Glyphs keep their offset from the phrase's left edge, scaled by sc. Odd rows
                    // start half the stack width to the right and even rows start to the left.
                    // Alpha ramps in over 0.08 s, and the outline grows by only half of the scale.
                    DrawGlyphAt(d, g, s, left + (CenterX(s, g) - starts[ph]) * sc + dir * (1 - p) * maxW * 0.5f, y0 + ph2 / 2f,
                        sc, sc, 0f, s.Fade * Clamp01(t2 / 0.08f), s.Text, s.OutlineWidth * (0.5f + 0.5f / sc));
                }
            y0 += ph2;
        }
    }

    /// <summary>Two phrases above and below a horizontal rule, each emerging out of the rule.</summary>
    void SplitRule(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] glyphs = t.Glyphs; int count = glyphs.Length;
        int[] phrases = PhrasesOf(t, 2);
        // Needs exactly two phrases, otherwise it falls back to MaskRise.
        if (phrases.Length != 2) { MaskRise(d, t, s); return; }
        float fs = s.FontSize, rh = t.RowHeight;
        var (ax, ay, areaW, areaH) = AreaOf(s);
        WorldMvLyricsTiming tm = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.SplitRule);
        float cx = ax + areaW / 2f, cy = ay + areaH / 2f;
        var boundsA = BoundsOf(s, t, phrases[0], PhraseEnd(phrases, 0, count));
        var boundsB = BoundsOf(s, t, phrases[1], PhraseEnd(phrases, 1, count));
        float natural = MathF.Max(1f, MathF.Max(boundsA.Item3, boundsB.Item3));
        // The zoom is at most 1.7 and fits the wider phrase in 60% of the area's width and one row
        // in 47% of its height.
        float zoom = MathF.Min(1.7f, MathF.Min(areaW * 0.6f / natural, areaH * 0.47f / rh));
        float rowAdvance = rh * zoom, gap = fs * 0.05f;
        float barW = MathF.Min(areaW * 0.94f, natural * zoom + areaW * 0.24f), left = cx - barW / 2f;
        float barHeight = MathF.Max(3f, fs * 0.03f);
        FillRect(d, left, cy - barHeight / 2f, barW * EaseExpo(s.Elapsed / 0.3f), barHeight, Alpha(s.Accent, s.Fade));
        for (int ph = 0; ph < 2; ph++)
        {
            int start = phrases[ph], end = PhraseEnd(phrases, ph, count);
            float t2 = s.Elapsed - ElementStart(s, start, tm);
            if (t2 < 0f) continue;
            bool top = ph == 0;
            var bounds = top ? boundsA : boundsB;
            // The top phrase aligns to the rule's left end and the bottom phrase to its right end.
            float ph_left = top ? left : left + barW - bounds.Item3 * zoom;
            // Each phrase gets a one-row clip on its own side of the rule. The top phrase starts
            // below its slot and the bottom phrase above it, so both appear to come out of the
            // rule.
            float y = top ? cy - gap - rowAdvance : cy + gap;
            using (WorldRectClip clip = clipper.Begin(d, new Rect(ph_left - fs * 0.1f, y, bounds.Item3 * zoom + fs * 0.2f, rowAdvance)))
                for (int k = start; k <= end; k++)
                {
                    ref MvGlyph g = ref glyphs[k];
                    float e = EaseExpo((t2 - (k - start) * 0.02f) / 0.45f);
                    if (e <= 0f) continue;
                    DrawGlyphAt(d, g, s, ph_left + (CenterX(s, g) - bounds.Item1) * zoom,
                        y + rowAdvance / 2f + (top ? 1 : -1) * (1 - e) * rowAdvance * 1.05f, zoom, zoom, 0f, s.Fade, s.Text,
                        s.OutlineWidth * (0.5f + 0.5f / zoom));
                }
        }
        // End ticks at both ends of the rule fade in after 0.2 s.
        Color c = Alpha(s.Text, 0.7f * s.Fade * EaseExpo((s.Elapsed - 0.2f) / 0.3f));
        FillRect(d, left, cy - fs * 0.09f, barHeight, fs * 0.18f, c);
        FillRect(d, left + barW - barHeight, cy - fs * 0.09f, barHeight, fs * 0.18f, c);
    }

    /// <summary>Length of a phrase that can stand as a vertical run of up to six upright cells, otherwise zero.</summary>
    static int VerticalLength(MvText t, int[] phrases, int index)
    {
        // A phrase of more than six glyphs, or one holding any glyph with Vertical 0, gives 0.
        // Otherwise the result is its glyph count.
        int start = phrases[index], end = PhraseEnd(phrases, index, t.Glyphs.Length);
        if (end - start + 1 > 6) return 0;
        for (int k = start; k <= end; k++) if (t.Glyphs[k].Vertical == 0) return 0;
        return end - start + 1;
    }

    /// <summary>The word as vertical banners: each strip its own banner, hanging on a cord and dropping into place.</summary>
    void Tanzaku(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] glyphs = t.Glyphs; int count = glyphs.Length;
        int[] starts = StripsOf(t);
        int n = starts.Length, cells = 1;
        for (int i = 0; i < n; i++) cells = Math.Max(cells, PhraseEnd(starts, i, count) - starts[i] + 1);
        // Strips longer than seven cells, or glyphs that cannot stand upright, go down as a pair instead.
        bool ok = cells <= 7;
        for (int k = 0; ok && k < count; k++) if (glyphs[k].Vertical == 0) ok = false;
        if (!ok) { VerticalPair(d, t, s); return; }
        float fs = s.FontSize;
        var (ax, ay, areaW, areaH) = AreaOf(s);
        WorldMvLyricsTiming tm = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Tanzaku);
        Color ink = InkOf(s);
        float top = areaH * 0.05f;
        // The cell is the smallest of the natural 1.06 × fs, a height fit for cells + 1 cells
        // below the top margin, and a width fit for n banners at a 1.75-cell pitch. With fs 100, a
        // 1000 × 1000 area, 5 cells and 3 strips, that gives min(106, 153.3, 171.4) = 106, so the
        // scale is 1.
        float cell = MathF.Min(fs * 1.06f, MathF.Min((areaH * 0.97f - top) / (cells + 1f), areaW * 0.9f / (n * 1.75f)));
        float scale = cell / (fs * 1.06f), length = cell * 1.3f, pitch = cell * 1.75f, border = cell * 0.08f;
        float y0 = ay + top, cx = ax + areaW / 2f;
        Matrix3x2 m = d.Transform;
        for (int ph = 0; ph < n; ph++)
        {
            int start = starts[ph], end = PhraseEnd(starts, ph, count);
            float t2 = s.Elapsed - ElementStart(s, start, tm);
            if (t2 < 0f) continue;
            // Strips are laid out right to left. With n = 3, strips 0, 1 and 2 sit +1, 0 and −1
            // pitches from the centre.
            float x = cx + ((n - 1) / 2f - ph) * pitch;
            float e = EaseExpo(t2 / 0.45f), used = (end - start + 1.7f) * cell;
            // Each banner swings a little on the hang.
            float sway = MathF.Exp(-3.2f * t2) * MathF.Sin(t2 * 7.5f) * 0.09f + (Rand(s.Seed, ph * 3 + 2) - 0.5f) * 0.03f;
            // Odd banners hang 0.3 cell lower. Each banner starts half the area's height above its
            // slot and drops in as e nears 1.
            float shade = top + ph % 2 * cell * 0.3f - (1f - e) * areaH * 0.5f;
            // Rotating before translating makes the banner swing about its hang point at (x, ay),
            // with the cord starting one font size above that point.
            d.Transform = Matrix3x2.CreateRotation(sway) * Matrix3x2.CreateTranslation(x, ay) * m;
            Line(d, 0f, -fs, 0f, shade, Alpha(s.Text, 0.6f * s.Fade), 1.5f, false);
            // In order, this draws an offset outline-coloured shadow, the banner in alternating
            // accent and text colours, and a small hole disc near the banner's top.
            FillRound(d, -length / 2f + fs * 0.04f, shade + fs * 0.05f, length, used, border, Alpha(s.Outline, 0.8f * s.Fade));
            FillRound(d, -length / 2f, shade, length, used, border, Alpha(ph % 2 == 1 ? s.Accent : s.Text, s.Fade));
            FillDisc(d, 0f, shade + cell * 0.2f, cell * 0.05f, Alpha(ink, 0.7f * s.Fade));
            for (int k = start; k <= end; k++)
            {
                ref MvGlyph g = ref glyphs[k];
                var (offX, offY, rot) = VerticalPlacement(g.Vertical, cell);
                DrawGlyphAt(d, g, s, offX, shade + cell * 0.4f + (k - start) * cell + cell / 2f + offY,
                    scale, scale, rot, s.Fade, ink, 0f);
            }
        }
        d.Transform = m;
    }

    /// <summary>A stamp: phrases are pressed in one after another, then a seal bearing the key glyph lands beside the block.</summary>
    void Hanko(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] glyphs = t.Glyphs; int count = glyphs.Length;
        float fs = s.FontSize, rh = t.RowHeight;
        var (ax, _, areaW, _) = AreaOf(s);
        WorldMvLyricsTiming tm = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Hanko);
        int[] phrases = PhrasesOf(t, 3);
        float cx = s.OriginX + s.BlockWidth / 2f - fs * 0.2f, cy = s.OriginY + s.BlockHeight / 2f;
        // The block is drawn slightly reduced around a point left of its centre.
        float size = 0.9f;
        Matrix3x2 m = d.Transform; Matrix3x2 mark = FitAround(cx, cy, size) * m;
        d.Transform = mark;
        float accentAt = 0f;
        for (int ph = 0; ph < phrases.Length; ph++)
        {
            int start = phrases[ph], end = PhraseEnd(phrases, ph, count);
            float at = ElementStart(s, start, tm), e = s.Elapsed - at;
            // The seal waits until 0.4 s after the latest phrase start.
            accentAt = MathF.Max(accentAt, at + 0.4f);
            if (e < 0f) continue;
            var (bx, by, bw, bh) = BoundsOf(s, t, start, end);
            float p = EaseExpo(e / 0.5f);
            using WorldRectClip clip = clipper.Begin(d, new Rect(bx - fs * 0.1f, by - fs * 0.1f, (bw + fs * 0.2f) * p, bh + fs * 0.2f));
            for (int k = start; k <= end; k++)
            {
                ref MvGlyph g = ref glyphs[k];
                DrawGlyphAt(d, g, s, CenterX(s, g), CenterY(s, g) + (1 - p) * fs * 0.06f, 1f, 1f, 0f, s.Fade, s.Text);
            }
        }
        // A rule left of the block, growing out from its middle.
        float inkP = EaseExpo(s.Elapsed / 0.5f);
        // The rule grows from the block's vertical centre.
        float wallX = s.OriginX - fs * 0.3f, halfH = (s.BlockHeight / 2f - fs * 0.05f) * inkP;
        Line(d, wallX, cy - halfH, wallX, cy + halfH, Alpha(s.Text, 0.5f * s.Fade), 1.5f, false);

        float dt = s.Elapsed - accentAt;
        if (dt >= 0f)
        {
            ref MvGlyph key = ref glyphs[Math.Clamp(KeyRunOf(t).Item1, 0, count - 1)];
            float box = MathF.Min(fs * 0.62f, rh * 0.6f);
            // The seal is placed inside the scaled mark transform, so its right limit is unscaled
            // around cx. This keeps cx + (bx − cx) × size within 0.7 box of the area's right edge.
            float bx = MathF.Min(s.OriginX + s.BlockWidth + box * 0.7f,
                cx + (ax + areaW - box * 0.7f - cx) / size);
            float by = s.OriginY + s.BlockHeight - box * 0.45f;
            // The seal drops in with the key glyph on it, in the accent.
            float fall = 1f + 0.9f * (1f - EaseExpo(dt / 0.16f));
            float a = s.Fade * Clamp01(dt / 0.03f);
            d.Transform = Matrix3x2.CreateScale(fall) * Matrix3x2.CreateRotation(-0.07f)
                          * Matrix3x2.CreateTranslation(bx, by) * mark;
            FillRound(d, -box / 2f, -box / 2f, box, box, box * 0.14f, Alpha(s.Accent, a));
            Color ringColour = Alpha(s.Text, 0.85f * a);
            if (ringColour.A > 0) d.DrawRoundedRectangle(-box * 0.4f, -box * 0.4f, box * 0.8f, box * 0.8f, box * 0.08f, box * 0.08f, ringColour, MathF.Max(1.5f, box * 0.035f));
            // The key glyph is scaled so one font size spans 60% of the seal box.
            float kp = box * 0.6f / fs;
            DrawGlyphAt(d, key, s, 0f, 0f, kp, kp, 0f, a, s.Text, 0f);
            d.Transform = mark;
            // For 0.3 s after landing, a ring spreads from 0.6 box outward by 2.2 units per second
            // and fades.
            if (dt < 0.30f)
            {
                Color bite = Alpha(s.Accent, (1f - dt / 0.30f) * 0.6f * s.Fade);
                if (bite.A > 0) d.DrawCircle(bx, by, box * (0.6f + dt * 2.2f), bite, 2f);
            }
        }
        d.Transform = m;
    }

    /// <summary>Each row unrolls like a scroll, a capped rod riding the edge of what is shown.</summary>
    void Makimono(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] glyphs = t.Glyphs; int count = glyphs.Length;
        float fs = s.FontSize, rh = t.RowHeight;
        int[] rows = RowsOf(t);
        int n = rows.Length - 1;
        // With no rows, nothing is drawn.
        if (n <= 0) return;
        float hold = HoldOf(s);
        // The reveal is spread over 0.06 s per glyph, clamped to between 0.5 s and min(1.6 s, 60%
        // of the hold), then split across the rows. For example, 20 glyphs and a hold of 3 s give
        // 1.2 s in total.
        float step = Clr(count * 0.06f, 0.5f, MathF.Min(1.6f, hold * 0.6f)) / n;
        bool timed = IsTimed(s, count);
        float cap = MathF.Max(1.5f, fs * 0.014f);
        float inset = MathF.Max(5f, fs * 0.07f);
        for (int r = 0; r < n; r++)
        {
            int start = rows[r], end = rows[r + 1] - 1;
            if (end < start) continue;
            // Despite their names, top and bottom hold the row's left and right x, each padded by
            // a quarter of the font size.
            float top = s.OriginX + glyphs[start].X - fs * 0.25f, bottom = s.OriginX + glyphs[end].X + glyphs[end].Width + fs * 0.25f;
            float y = s.OriginY + r * rh + rh * 0.04f, h = rh * 0.92f;
            float unroll = top;
            bool active = false;
            if (timed)
            {
                // With timing, the strip follows the last glyph that has started.
                for (int k = start; k <= end; k++)
                {
                    float e = s.Elapsed - s.ElementStarts[k];
                    if (e < 0f) continue;
                    active = true;
                    float eased = EaseExpo(e / 0.18f);
                    // Each glyph unrolls over 0.18 s, and the last one also pulls out the right
                    // padding.
                    unroll = s.OriginX + glyphs[k].X + glyphs[k].Width * eased + (k == end ? fs * 0.25f * eased : 0f);
                }
            }
            else
            {
                // Without timing, rows start step seconds apart and each unrolls over step + 0.25
                // s.
                float e = s.Elapsed - r * step;
                active = e >= 0f;
                unroll = top + (bottom - top) * EaseExpo(e / (step + 0.25f));
            }
            // Rows that have not started draw nothing, including no rod.
            if (!active) continue;
            Color edge = Alpha(s.Text, 0.6f * s.Fade);
            Line(d, top, y, unroll, y, edge, cap, false);
            Line(d, top, y + h, unroll, y + h, edge, cap, false);
            if (unroll > top)
                using (WorldRectClip clip = clipper.Begin(d, new Rect(top, y - fs * 0.1f, unroll - top, h + fs * 0.2f)))
                    for (int k = start; k <= end; k++)
                    {
                        ref MvGlyph g = ref glyphs[k];
                        // Blended between Accent and Text by reveal, which reaches 1 once the
                        // unroll point is half a font size past the glyph's right edge.
                        float reveal = Clamp01((unroll - (s.OriginX + g.X + g.Width)) / (fs * 0.5f));
                        DrawGlyphAt(d, g, s, CenterX(s, g), CenterY(s, g), 1f, 1f, 0f, s.Fade,
                            Blend(s.Accent, s.Text, reveal), -1f);
                    }
            // Rod at the unroll point, capped at both ends.
            FillRound(d, unroll - inset / 2f, y - fs * 0.09f, inset, h + fs * 0.18f, inset / 2f, Alpha(s.Accent, s.Fade));
            FillDisc(d, unroll, y - fs * 0.09f, inset * 0.75f, Alpha(s.Text, s.Fade));
            FillDisc(d, unroll, y + h + fs * 0.09f, inset * 0.75f, Alpha(s.Text, s.Fade));
        }
    }
}
