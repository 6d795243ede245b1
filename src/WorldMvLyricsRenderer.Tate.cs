/*
 * Draws vertical-column, light-band, parallax, margin, particle, ink, letter-paper and
 * falling-snow treatments of lyric glyphs onto a Win2D drawing session. Each effect derives its
 * motion from the scene's elapsed time, hold and fade. When the scene carries a start time for
 * every glyph (IsTimed), those times drive each glyph's reveal; otherwise a stagger is spread
 * across the hold. Effects that hand off from earlier text draw the previous text first, in the
 * same layout area, so the new text lies on top. Any transform or clip an effect changes is
 * restored or disposed before it returns.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using Windows.UI;
namespace PribeZa;

internal sealed partial class WorldMvLyricsRenderer : IDisposable
{
    /// <summary>
    /// Lays the text out as vertical columns and, when earlier text exists, slides the old columns
    /// from the entry position toward the exit position while the new ones settle at the entry
    /// position. Text with any non-vertical glyph is drawn by CinemaCaption instead.
    /// </summary>
    void TateFlow(CanvasDrawingSession d, MvText t, in MvScene s, MvText? previous, in MvScene ps)
    {
        if (!AllVertical(t)) { CinemaCaption(d, t, in s); return; }
        float hold = HoldOf(in s);
        var (cx, _, cw, _) = AreaOf(in s);
        bool handoff = previous != null && previous.Glyphs.Length != 0;
        // Handoff progress eases over 0.6 s; for example, at Elapsed 0.3 it is 1 − 2^−5 = 0.96875.
        // Without earlier text it is fixed at 1, so nothing slides.
        float h = handoff ? EaseExpo(s.Elapsed / 0.6f) : 1f;
        // Slow leftward drift of up to 3% of the area width, reached at the end of the hold and
        // shared by both texts.
        float dx = -cw * 0.03f * Clamp01(s.Elapsed / hold);
        float enter = cx + cw * 0.58f;
        float exit = cx + cw * 0.24f;
        // The previous text is redrawn here only if it is also entirely vertical.
        if (handoff && AllVertical(previous!))
        {
            // If the previous text was already shown by this effect, it keeps full alpha and
            // continues from the drift it had reached, so its position does not jump. Otherwise
            // its alpha ramps up from zero over 0.3 s.
            bool coherent = previous!.LastEffect == WorldMvLyricsEffect.TateFlow;
            float leaving = coherent ? 1f : Clamp01(s.Elapsed / 0.3f);
            float pdx = coherent && previous.HasLastScene
                ? -cw * 0.03f * Clamp01(previous.LastScene.Elapsed / HoldOf(in previous.LastScene)) : 0f;
            // Centre moves from enter+pdx at h=0 to exit at h=1. Scale shrinks to 0.7 and alpha to
            // 0.32. It is laid out with the current scene and drawn without per-glyph reveal.
            TateColumns(d, previous, in ps, in s, enter + pdx * (1f - h) + (exit - enter) * h + dx, 1f - 0.3f * h,
                        (1f - 0.68f * h) * leaving * s.Fade, false);
        }
        // New columns start 28% of the width right of enter and settle there. Alpha ramps linearly
        // over 0.3 s on a handoff, otherwise eased over 0.4 s.
        TateColumns(d, t, in s, in s, enter + cw * 0.28f * (1f - h) + dx, 1f,
                    (handoff ? Clamp01(s.Elapsed / 0.3f) : EaseOut(Clamp01(s.Elapsed / 0.4f))) * s.Fade,
                    true);
    }

    /// <summary>
    /// Returns true only if every glyph has a nonzero Vertical value; an empty glyph array also
    /// returns true.
    /// </summary>
    static bool AllVertical(MvText t)
    {
        int n = t.Glyphs.Length;
        for (int k = 0; k < n; k++) { if (t.Glyphs[k].Vertical == 0) return false; }
        return true;
    }

    /// <summary>
    /// Each phrase from PhrasesOf becomes one column. Layout always uses `now`, so previous and
    /// current text share the same area, while glyph drawing uses `s`. With live set, glyphs not
    /// yet started are dimmed and started ones land and lift into place.
    /// </summary>
    void TateColumns(CanvasDrawingSession d, MvText t, in MvScene s, in MvScene now, float centerX, float scale, float alpha, bool live)
    {
        var glyphs = t.Glyphs;
        int n = glyphs.Length;
        int[] phrase = PhrasesOf(t, 3);
        int phrases = phrase.Length;
        int rows = 1;
        // Rows equals the longest phrase's glyph count, at least 1.
        for (int p = 0; p < phrases; p++) rows = Math.Max(rows, PhraseEnd(phrase, p, n) - phrase[p] + 1);
        var (_, baseY, areaW, blockH) = AreaOf(in now);
        // Glyph size is the smallest of the font size ×1.06, 94% of the block height split across
        // the rows, and 36% of the area width split across columns spaced 1.35 sizes apart, then
        // multiplied by scale. For example, blockH 600 and 10 rows give 56.4.
        float size = MathF.Min(t.FontSize * 1.06f, MathF.Min(blockH * 0.94f / rows, areaW * 0.36f / (phrases * 1.35f))) * scale;
        // Ratio of the final size to the natural size, passed to DrawGlyphAt as the glyph scale.
        float glyphScale = size / (t.FontSize * 1.06f);
        float pitch = size * 1.35f;
        // Despite its name, this holds the hold duration; it is used only for the untimed stagger.
        float rows_high = HoldOf(in now);
        bool timed = live && IsTimed(in now, n);
        // Centres the tallest column vertically within the block.
        float y0 = baseY + (blockH - rows * size) / 2f;
        for (int p = 0; p < phrases; p++)
        {
            int a = phrase[p], end = PhraseEnd(phrase, p, n);
            // Phrases run right to left from the centre: with 3 phrases, p=0 sits at +pitch, p=1
            // at centre and p=2 at −pitch.
            float column = centerX + ((phrases - 1) / 2f - p) * pitch;
            for (int i = a; i <= end; i++)
            {
                ref MvGlyph g = ref glyphs[i];
                var (ox, oy, loadScale) = VerticalPlacement(g.Vertical, size);
                float y = y0 + (i - a) * size + size / 2f;
                float a2 = alpha, lift = 0f; Color gin = now.Text;
                if (live)
                {
                    // Untimed starts spread from 0.2 s across 72% of the hold by glyph index. For
                    // example, hold 4, n 10 and i 5 give 0.2 + 4·0.72·0.5 = 1.64 s.
                    float since = now.Elapsed - (timed ? now.ElementStarts[i] : 0.2f + rows_high * 0.72f * i / n);
                    // Glyphs that have not started stay visible at 40% alpha rather than hidden.
                    if (since < 0f) { a2 *= 0.4f; }
                    else { gin = Land(in now, since, 0.2f, now.Text); lift = (1f - EaseExpo(since / 0.3f)) * size * 0.12f; }
                }
                // Lift begins at 12% of the size and eases to zero over 0.3 s, so a started glyph
                // rises into place.
                DrawGlyphAt(d, in g, in s, column + ox, y + oy - lift, glyphScale, glyphScale, loadScale, a2, gin, now.OutlineWidth * 0.7f);
            }
        }
        // Vertical rule 0.75 size beyond the rightmost column's centre, spanning 6%–94% of the
        // block at 40% of alpha.
        float rule = centerX + (phrases - 1) / 2f * pitch + size * 0.75f;
        Line(d, rule, baseY + blockH * 0.06f, rule, baseY + blockH * 0.94f, Alpha(now.Text, 0.4f * alpha), 1.5f);
    }

    /// <summary>
    /// Sweeps a glow along each row at a fractional glyph position `head`. Glyphs behind the head
    /// are drawn at 0.8 alpha and the rest at 0.32. Each row gets a three-layer band, a clipped
    /// full-strength redraw of the glyphs inside it, and seven sparks, all under a FitAround
    /// transform about the block centre.
    /// </summary>
    void LightBand(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        int n = glyphs.Length;
        float u = s.FontSize;
        float lineH = t.RowHeight;
        float hold = HoldOf(in s);
        var (_, top, _, height) = AreaOf(in s);
        float ease = EaseOut(Clamp01(s.Elapsed / 0.4f));
        float ox = s.OriginX + s.BlockWidth / 2f, oy = s.OriginY + s.BlockHeight / 2f;
        float band = u * 0.85f;
        float head = -1f;
        // Timed: head equals i plus the fraction through glyph i's span. That span ends at the
        // next start, or 0.4 s later for the last glyph, and is never shorter than 0.05 s. For
        // example, starts 1.0 and 1.5 with Elapsed 1.25 give 0.5. The loop stops at the first
        // glyph not yet started, so head stays −1 if none has started.
        if (IsTimed(in s, n))
        {
            float[] starts = s.ElementStarts;
            for (int i = 0; i < n; i++)
            {
                if (s.Elapsed < starts[i]) { break; }
                float end = i + 1 < n ? starts[i + 1] : starts[i] + 0.4f;
                head = i + Clamp01((s.Elapsed - starts[i]) / MathF.Max(0.05f, end - starts[i]));
            }
        }
        else { head = (s.Elapsed - 0.15f) / (hold * 0.78f) * n; }

        var rows = RowsOf(t);
        int last = 0;
        // Row r spans rows[r] through rows[r+1]−1; `last` records the last non-empty row.
        for (int r = 0; r + 1 < rows.Length; r++) { if (rows[r + 1] - 1 >= rows[r]) { last = r; } }
        Matrix3x2 saved = d.Transform;
        // The saved transform is restored after the row loop.
        d.Transform = FitAround(ox, oy, 0.92f) * saved;
        for (int r = 0; r + 1 < rows.Length; r++)
        {
            int a = rows[r], end = rows[r + 1] - 1;
            if (end < a) { continue; }                      // an empty row has no glyph to ride
            float rowY = s.OriginY + r * lineH;
            float left = s.OriginX + glyphs[a].X, right = s.OriginX + glyphs[end].X + glyphs[end].Width;
            for (int i = a; i <= end; i++)
            {
                ref MvGlyph g = ref glyphs[i];
                DrawGlyphAt(d, in g, in s, CenterX(in s, in g), CenterY(in s, in g), 1f, 1f, 0f,
                            s.Fade * ease * (head >= i + 1 ? 0.8f : 0.32f), s.Text, s.OutlineWidth * 0.5f);
            }
            // Negative pos means the band is still approaching this row from the left.
            float pos = head - a;
            // On the last row the band parks at the right edge of its final glyph instead of
            // running off.
            if (r == last) { pos = MathF.Min(pos, end - a + 1); }
            // A row of 5 glyphs shows its band only for pos strictly between −1.2 and 7.2.
            if (pos <= -1.2f || pos >= end - a + 2.2f) { continue; }
            int k = Math.Clamp((int)MathF.Floor(pos), 0, end - a);
            ref MvGlyph occupied = ref glyphs[a + k];
            // Before the row, x extends left of the row edge by pos font units; past the row it
            // extends right. Inside the row it is interpolated across the occupied glyph's width.
            float hx = pos < 0f ? left + pos * u : pos > end - a + 1
                ? right + (pos - (end - a + 1)) * u : s.OriginX + occupied.X + occupied.Width * Clamp01(pos - k);
            // Fades the band in and out near both limits; for example, pos −0.6 gives 0.6/1.2 =
            // 0.5.
            float inten = Clamp01(MathF.Min(pos + 1.2f, end - a + 2.2f - pos) / 1.2f);
            // Three nested rectangles, each narrower and brighter, stack into a soft vertical glow
            // across the whole area height.
            FillRect(d, hx - band, top, band * 2f, height, Alpha(s.Text, 0.05f * inten * s.Fade));
            FillRect(d, hx - band * 0.6f, top, band * 1.2f, height, Alpha(s.Text, 0.07f * inten * s.Fade));
            FillRect(d, hx - band * 0.28f, top, band * 0.56f, height, Alpha(s.Text, 0.1f * inten * s.Fade));
            // The clip matches the middle rectangle's width and pads the row by 0.1 font units
            // above and below.
            using (var clip = clipper.Begin(d, new Rect(hx - band * 0.6f, rowY - u * 0.1f, band * 1.2f, lineH + u * 0.2f)))
            {
                for (int i = a; i <= end; i++)
                {
                    ref MvGlyph g = ref glyphs[i];
                    DrawGlyphAt(d, in g, in s, CenterX(in s, in g), CenterY(in s, in g), 1f, 1f, 0f,
                                s.Fade * inten, s.Text, -1f);
                }
            }
            Color spark = Alpha(s.Accent, 0.6f * inten * s.Fade);
            for (int j = 0; j < 7; j++)
            {
                // Seeded per spark and row (offset r·40), so paths are repeatable for a scene. x
                // spreads ±0.8 band around the head, and y scrolls with time and wraps through
                // Frac.
                float sx = hx + (Rand(s.Seed, j * 3 + r * 40) - 0.5f) * band * 1.6f;
                float sy = top + Frac(Rand(s.Seed, j * 3 + 1 + r * 40) + s.Elapsed * 0.06f * (0.5f + Rand(s.Seed, j * 3 + 2))) * height;
                FillDisc(d, sx, sy, u * 0.012f, spark);
            }
        }
        d.Transform = saved;
    }

    /// <summary>
    /// Two layers drift in opposite directions. A far layer of the key run is enlarged to fill the
    /// motion clip at up to 0.11 alpha. A near layer of all phrases at 0.78 scale has each phrase
    /// fading in at its own start. Finally an accent rail grows under the near block.
    /// </summary>
    void Parallax(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        int n = glyphs.Length;
        int[] phrase = PhrasesOf(t, 3);
        float u = s.FontSize;
        float hold = HoldOf(in s);
        var (cx, cy, cw, ch) = AreaOf(in s);
        float x = cx, y = cy, width = cw, height = ch;
        WorldMvLyricsTiming tming = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Parallax);
        var (first, last) = KeyRunOf(t);
        float prog = Clamp01(s.Elapsed / hold);
        float cxm = x + width / 2f, cym = y + height / 2f;
        float ox = s.OriginX + s.BlockWidth / 2f, oy = s.OriginY + s.BlockHeight / 2f;
        // Seeded direction decides which way each layer drifts and which way the rail grows.
        float dir = Coin(s.Seed, 13) ? 1 : -1;

        var (nx, ny, vw, vh) = BoundsOf(in s, t, first, last);
        // The far scale is the smaller of making glyphs 1.5× the area height (font size taken as
        // glyph height) and fitting the run to 105% of the width.
        float po = MathF.Min(height * 1.5f / u, width * 1.05f / vw);
        // Moves from +dir·7% of the width at prog 0 to −dir·7% at prog 1.
        float far = cxm - dir * width * 0.07f * (2f * prog - 1f);
        float rise = 0.11f * EaseOut(Clamp01(s.Elapsed / 0.8f)) * s.Fade;
        // The far layer is skipped entirely while it would be near-invisible.
        if (rise > 0.004f)
        {
            using var clip = clipper.Begin(d, MotionClip(in s));
            for (int i = first; i <= last; i++)
            {
                ref MvGlyph g = ref glyphs[i];
                DrawGlyphAt(d, in g, in s,
                            far + (CenterX(in s, in g) - (nx + vw / 2f)) * po,
                            cym + (CenterY(in s, in g) - (ny + vh / 2f)) * po,
                            po, po, 0f, rise, s.Text, 0f);
            }
        }

        float near = cxm + dir * width * 0.025f * (2f * prog - 1f);     // against the far drift
        for (int k = 0; k < phrase.Length; k++)
        {
            int a = phrase[k], end = PhraseEnd(phrase, k, n);
            float since = s.Elapsed - ElementStart(in s, a, in tming);
            if (since < 0f) { continue; }
            // Each phrase starts 0.3 font units behind the near drift and catches up over 0.8 s.
            float lag = -dir * (1f - EaseOut(since / 0.8f)) * u * 0.3f;
            for (int i = a; i <= end; i++)
            {
                ref MvGlyph g = ref glyphs[i];
                DrawGlyphAt(d, in g, in s,
                            near + lag + (CenterX(in s, in g) - ox) * 0.78f,
                            cym + (CenterY(in s, in g) - oy) * 0.78f,
                            0.78f, 0.78f, 0f, s.Fade * Clamp01(since / 0.5f), s.Text, -1f);
            }
        }

        // The rail sits just below the scaled block and starts at the edge trailing the drift. Its
        // length grows from 20% to 100% of the scaled width over the hold, gated by a 0.6 s ease.
        float railY = cym + s.BlockHeight * 0.78f * 0.5f + u * 0.08f;
        float grown = s.BlockWidth * 0.78f * (0.2f + 0.8f * prog) * EaseExpo(s.Elapsed / 0.6f);
        float rail0 = dir > 0
            ? near - s.BlockWidth * 0.78f / 2f
            : near + s.BlockWidth * 0.78f / 2f;
        Line(d, rail0, railY, rail0 + dir * grown, railY, Alpha(s.Accent, s.Fade), MathF.Max(2f, u * 0.02f));
    }

    /// <summary>
    /// Shrinks the block to half size and pins it into one of four corners chosen from a seed hash.
    /// Bit 0 selects right and values 2–3 select bottom, so corner 3 is bottom-right. A rule, an
    /// accent square and three dots frame it.
    /// </summary>
    void MarginSet(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        int n = glyphs.Length;
        float u = s.FontSize;
        float hold = HoldOf(in s);
        var (x, y, width, height) = AreaOf(in s);
        WorldMvLyricsTiming tming = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.MarginSet);
        float prog = Clamp01(s.Elapsed / hold);
        // Only horizontal spacing stretches, from 1.3 to 1.4 over the hold; glyphs themselves stay
        // at 0.5 scale.
        float stretch = 1.3f + 0.1f * prog;
        uint corner = WorldMvLyricsCatalog.Hash(s.Seed, 7) % 4u;
        bool right = (corner & 1u) == 1u;
        bool bottom = corner >= 2u;
        float blockW = s.BlockWidth * 0.5f * stretch;
        float blockH = s.BlockHeight * 0.5f;
        float marginX = width * 0.05f;
        float marginY = height * 0.13f;
        float left = right ? x + width - marginX - blockW : x + marginX;
        float top = bottom ? y + height - marginY - blockH : y + marginY;
        for (int i = 0; i < n; i++)
        {
            float since = s.Elapsed - ElementStart(in s, i, in tming);
            if (since < 0f) { continue; }
            ref MvGlyph g = ref glyphs[i];
            // Each glyph starts 0.08 font units low, settles over 0.6 s and fades in over 0.5 s.
            DrawGlyphAt(d, in g, in s,
                        left + (CenterX(in s, in g) - s.OriginX) * 0.5f * stretch,
                        top + (CenterY(in s, in g) - s.OriginY) * 0.5f + (1f - EaseOut(since / 0.6f)) * u * 0.08f,
                        0.5f, 0.5f, 0f, s.Fade * Clamp01(since / 0.5f), s.Text, -1f);
        }
        // The rule sits 0.14 font units outside the block, on the side facing the screen's middle.
        float ruleY = bottom ? top - u * 0.14f : top + blockH + u * 0.14f;
        float ruleX = right ? left + blockW : left;
        // Grows inward from the block's outer edge across the area between margins, from 12% to
        // 100% over the hold.
        float grown = (width - marginX * 2f) * (0.12f + 0.88f * prog) * EaseExpo(s.Elapsed / 0.6f);
        Line(d, ruleX, ruleY, ruleX + (right ? -1 : 1) * grown, ruleY, Alpha(s.Text, 0.6f * s.Fade), 1.5f);
        float dot = u * 0.06f;
        FillRect(d, ruleX - dot / 2f, ruleY - dot / 2f, dot, dot, Alpha(s.Accent, s.Fade * Clamp01(s.Elapsed / 0.3f)));
        for (int k = 0; k < 3; k++)
        {
            // Three dots mark the diagonally opposite corner, each fading in 0.12 s after the
            // previous one, starting at 0.3 s.
            FillDisc(d, right ? x + marginX + k * u * 0.16f : x + width - marginX - k * u * 0.16f,
                     bottom ? y + marginY : y + height - marginY, u * 0.022f,
                     Alpha(s.Text, 0.6f * s.Fade * Clamp01((s.Elapsed - 0.3f - k * 0.12f) / 0.3f)));
        }
    }

    /// <summary>
    /// Draws particles in two passes around the phrases. The 12 even indices go behind the text and
    /// the 12 odd, larger ones in front. Mood selects the particle kind.
    /// </summary>
    void Petals(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        int n = glyphs.Length;
        int[] phrase = PhrasesOf(t, 3);
        float u = s.FontSize;
        WorldMvLyricsTiming tming = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Petals);
        float ox = s.OriginX + s.BlockWidth / 2f, oy = s.OriginY + s.BlockHeight / 2f;
        int kind = WorldBeatClock.Mood switch
        {
            WorldSongMood.Ballad => 2,   // embers
            WorldSongMood.Mellow => 1,   // bubbles
            _ => 0,                      // petals
        };
        float appear = Clamp01(s.Elapsed / 0.6f) * s.Fade;
        for (int i = 0; i < 24; i += 2) { PetalParticle(d, in s, i, kind, appear); }
        for (int k = 0; k < phrase.Length; k++)
        {
            int a = phrase[k], end = PhraseEnd(phrase, k, n);
            float since = s.Elapsed - ElementStart(in s, a, in tming);
            if (since < 0f) { continue; }
            // A phrase starts 0.07 font units low and eases up to rest over 0.7 s while scaled 0.9
            // about the block centre.
            float settle = (1f - EaseOut(since / 0.7f)) * u * 0.07f;
            for (int i = a; i <= end; i++)
            {
                ref MvGlyph g = ref glyphs[i];
                DrawGlyphAt(d, in g, in s, ox + (CenterX(in s, in g) - ox) * 0.9f,
                            oy + (CenterY(in s, in g) - oy) * 0.9f + settle, 0.9f, 0.9f, 0f,
                            s.Fade * Clamp01(since / 0.5f), s.Text, -1f);
            }
        }
        for (int i = 1; i < 24; i += 2) { PetalParticle(d, in s, i, kind, appear); }
    }

    /// <summary>
    /// Four seeded values per index (index·5+10 through +13) fix each particle's path for a seed,
    /// so its position depends only on elapsed time. Frac wraps positions so particles loop.
    /// </summary>
    static void PetalParticle(CanvasDrawingSession d, in MvScene s, int index, int kind, float appear)
    {
        var (x, y, w, h) = AreaOf(in s);
        float u = s.FontSize;
        float elapsed = s.Elapsed;
        float rx = Rand(s.Seed, index * 5 + 10), ry = Rand(s.Seed, index * 5 + 11);
        float rs = Rand(s.Seed, index * 5 + 12), tw = Rand(s.Seed, index * 5 + 13);
        bool major = index % 2 == 1;
        float size = u * (major ? 0.075f : 0.045f) * (0.7f + 0.6f * rs);
        switch (kind)
        {
            case 0:     // tumbling petals
                // The horizontal range spans 110% of the width starting 5% left, so particles
                // leave and re-enter off-edge, plus a ±0.2 font unit sway.
                float px = x + Frac(rx + elapsed * (0.03f + 0.03f * rs)) * w * 1.1f - w * 0.05f
                    + MathF.Sin(elapsed * 1.3f + tw * 6.28f) * u * 0.2f;
                float py = y + Frac(ry + elapsed * (0.07f + 0.05f * tw)) * h * 1.2f - h * 0.1f;
                Color petal = Alpha(major ? s.Accent : s.Text, (major ? 0.8f : 0.45f) * appear);
                // A fully transparent petal returns before the transform is touched.
                if (petal.A == 0) { return; }
                // Width oscillates with |cos| between 0.12 and 0.57 of the length, so the petal
                // appears to flip.
                float along = size * 1.5f, across = along * (0.12f + 0.45f * MathF.Abs(MathF.Cos(elapsed * (1f + rs) + rx * 6.28f)));
                Matrix3x2 m0 = d.Transform;
                // Rotation applies before translation, so the ellipse spins about its own centre;
                // the original transform is restored right after.
                d.Transform = Matrix3x2.CreateRotation(elapsed * (0.6f + tw) + ry * 6.28f)
                    * Matrix3x2.CreateTranslation(px, py) * m0;
                d.FillEllipse(0, 0, along, across, petal);
                d.Transform = m0;
                break;
            case 1:     // rising bubbles
                float bx = x + Frac(rx + MathF.Sin(elapsed * 0.5f + tw * 6.28f) * 0.012f) * w;
                float by = y + Frac(ry + elapsed * (0.05f + 0.05f * rs)) * h * 1.1f - h * 0.05f;
                FillDisc(d, bx, by, size * 0.5f, Alpha(s.Text, (major ? 0.85f : 0.4f) * appear));
                break;
            default:    // embers, a warm mote over a faint halo
                float ex = x + rx * w + MathF.Sin(elapsed * 0.6f + rs * 6.28f) * u * 0.4f;
                // y falls with time from 1.05 h to −0.05 h before wrapping.
                float ey = y + h * 1.05f - Frac(ry + elapsed * (0.03f + 0.03f * tw)) * h * 1.1f;
                // Pulse stays between 0.35 and 1.
                float pulse = 0.35f + 0.65f * (0.5f + 0.5f * MathF.Sin(elapsed * (1.2f + rs) + tw * 6.28f));
                FillDisc(d, ex, ey, size * 0.9f, Alpha(s.Accent, 0.2f * pulse * appear));
                FillDisc(d, ex, ey, size * 0.36f, Alpha(s.Text, pulse * appear));
                break;
        }
    }

    /// <summary>
    /// All ink drops and rings are drawn in a first pass. The glyphs are drawn in a second pass
    /// 0.08 s later, so every glyph lies over all the ink.
    /// </summary>
    void InkBloom(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        int n = glyphs.Length;
        float u = s.FontSize;
        float hold = HoldOf(in s);
        // Untimed stagger is at most 0.1 s, compressed so all glyphs start within 40% of the hold;
        // for example, hold 4 and n 20 give 0.08 s.
        float stagger = MathF.Min(0.1f, hold * 0.4f / n);
        bool timed = IsTimed(in s, n);
        for (int i = 0; i < n; i++)
        {
            float since = s.Elapsed - (timed ? s.ElementStarts[i] : 0.1f + i * stagger);
            if (since < 0f) { continue; }
            ref MvGlyph g = ref glyphs[i];
            float cx = CenterX(in s, in g), cy = CenterY(in s, in g);
            // Radius grows to 0.5 font units over 0.8 s with a ±4% wobble.
            float bloom = u * 0.5f * EaseOut(since / 0.8f) * (1f + 0.04f * MathF.Sin(s.Elapsed * 1.1f + i));
            // Alpha starts at 0.25 and settles to 0.05 after 1 s. Three overlapping discs with
            // this alpha deepen the centre.
            Color drop = Alpha(s.Accent, (0.05f + 0.2f * (1f - Clamp01(since))) * s.Fade);
            FillDisc(d, cx, cy, bloom, drop);
            FillDisc(d, cx + u * 0.1f * (Rand(s.Seed, i * 3) - 0.5f), cy + u * 0.1f * (Rand(s.Seed, i * 3 + 1) - 0.5f), bloom * 0.72f, drop);
            FillDisc(d, cx, cy, bloom * 0.4f, drop);
            if (since < 0.8f)
            {
                Color ring = Alpha(s.Text, (1f - since / 0.8f) * 0.35f * s.Fade);
                // The ring expands to 0.62 font units while fading over 0.8 s, and is skipped once
                // its alpha rounds to zero.
                if (ring.A > 0) { d.DrawCircle(cx, cy, u * 0.62f * EaseOut(since / 0.8f), ring, 1.5f); }
            }
        }
        for (int i = 0; i < n; i++)
        {
            float since = s.Elapsed - (timed ? s.ElementStarts[i] : 0.1f + i * stagger) - 0.08f;
            if (since < 0f) { continue; }
            ref MvGlyph g = ref glyphs[i];
            // Scale settles from 0.92 to 1.
            float settle = 0.92f + 0.08f * EaseOut(since / 0.6f);
            DrawGlyphAt(d, in g, in s, CenterX(in s, in g), CenterY(in s, in g), settle, settle, 0f,
                        s.Fade * Clamp01(since / 0.5f), s.Text, -1f);
        }
    }

    /// <summary>
    /// Draws ruled paper with a margin rail and scrolls rows upward. The previous text sits one
    /// span above the new text at 0.34 alpha, and both move by the same shift.
    /// </summary>
    void LetterPaper(CanvasDrawingSession d, MvText t, in MvScene s, MvText? previous, in MvScene ps)
    {
        float u = s.FontSize;
        var (cx, cy, cw, ch) = AreaOf(in s);
        float left = cx, top = cy, width = cw, height = ch;
        int rows = Math.Max(1, RowsOf(t).Length - 1);
        // Example: height 500 with 2 rows gives min(200, 225) = 200.
        float pitch = MathF.Min(height * 0.4f, height * 0.9f / rows);
        // Fits a row to 82% of the pitch and the block to 82% of the width.
        float size = MathF.Min(pitch * 0.82f / t.RowHeight, width * 0.82f / s.BlockWidth);
        bool handoff = previous != null && previous.Glyphs.Length != 0;
        float travel = handoff ? EaseExpo(s.Elapsed / 0.6f) : 1f;
        float span = rows * pitch;
        // Starts a full span low and eases to zero over 0.6 s on a handoff.
        float shift = (1f - travel) * span;
        // The bottom row sits at 56% of the height plus half the span, capped at 93%.
        float baseY = MathF.Min(top + height * 0.93f, top + height * 0.56f + span / 2f);
        float x0 = left + width * 0.1f;
        float paperExit = handoff ? 1f : EaseOut(Clamp01(s.Elapsed / 0.4f));
        Color faint = Alpha(s.Text, 0.24f * paperExit * s.Fade);
        // Ten lines around baseY move with the shift; lines outside the area are skipped.
        for (int k = -5; k <= 4; k++)
        {
            float row = baseY + k * pitch + shift;
            if (row <= top || row >= top + height) { continue; }
            Line(d, left + width * 0.04f, row, left + width * 0.96f, row, faint, 1.5f);
        }
        float rail = x0 - u * size * 0.35f;
        Line(d, rail, top, rail, top + height, Alpha(s.Accent, 0.55f * paperExit * s.Fade), 2f);
        // The clip covers everything drawn below and is disposed when the method returns.
        using var clip = clipper.Begin(d, new Rect(left, top, width, height));
        if (handoff)
        {
            // The previous text keeps a size computed from its own row height and width.
            float prior = MathF.Min(pitch * 0.82f / previous!.RowHeight, width * 0.82f / ps.BlockWidth);
            float leaving = previous.LastEffect == WorldMvLyricsEffect.LetterPaper ? 1f : Clamp01(s.Elapsed / 0.3f);
            PaperRows(d, previous, in ps, in s, x0, baseY - span + shift, pitch, prior, 0.34f * leaving * s.Fade, false);
        }
        PaperRows(d, t, in s, in s, x0, baseY + shift, pitch, size, s.Fade, true);
    }

    /// <summary>
    /// Left-aligns each row at x0 by measuring glyphs from their row's first glyph, and stacks rows
    /// upward so the last row ends at baseY. With live set, glyphs reveal at their starts and a
    /// caret trails the newest one.
    /// </summary>
    void PaperRows(CanvasDrawingSession d, MvText t, in MvScene s, in MvScene now, float x0, float baseY,
                   float pitch, float scale, float alpha, bool live)
    {
        var glyphs = t.Glyphs;
        int[] runs = RowsOf(t);
        int rows = Math.Max(1, runs.Length - 1);
        float u = t.FontSize;
        WorldMvLyricsTiming tming = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.LetterPaper);
        bool caret = false;
        float caretX = 0f, caretTop = 0f;
        for (int j = 0; j < glyphs.Length; j++)
        {
            ref MvGlyph g = ref glyphs[j];
            int row = Math.Clamp(g.Row, 0, rows - 1);
            // Min keeps the lookup inside the glyph array when a row start lies past the end.
            float rowLeft = glyphs[Math.Min(runs[row], glyphs.Length - 1)].X;
            float gx = x0 + (g.X - rowLeft + g.Width / 2f) * scale;
            // Example: with 3 rows, row 0 centres at baseY − 2.46 pitch.
            float gy = baseY - (rows - 1 - row) * pitch - pitch * 0.46f;
            float a = alpha;
            float rise = 0f;
            if (live)
            {
                float since = now.Elapsed - ElementStart(in now, j, in tming);
                // Live glyphs not yet started are skipped entirely.
                if (since < 0f) { continue; }
                a *= Clamp01(since / 0.15f);
                // A negative offset lifts the glyph 0.08 scaled font units, easing to zero over
                // 0.2 s.
                rise = -(1f - EaseExpo(since / 0.2f)) * u * scale * 0.08f;
                // Later glyphs overwrite these values, so the caret sits after the highest-index
                // glyph still within 0.35 s of its start.
                if (since < 0.35f)
                {
                    caret = true;
                    caretX = gx + g.Width * scale * 0.5f;
                    caretTop = gy;
                }
            }
            DrawGlyphAt(d, in g, in s, gx, gy + rise, scale, scale, 0f, a, now.Text, now.OutlineWidth * 0.8f);
        }
        // Accent bar 0.8 scaled font units tall and at least 2 px wide, just right of that glyph.
        if (caret) { FillRect(d, caretX + u * scale * 0.06f, caretTop - u * scale * 0.4f, MathF.Max(2f, u * scale * 0.04f), u * scale * 0.8f, Alpha(now.Accent, now.Fade)); }
    }

    /// <summary>
    /// Fourteen seeded flakes drift across the area. Each glyph falls from 75% of the area height
    /// above its place, swaying and tilting, and settles over 0.9 s; an accent underline grows
    /// beneath it from 0.72 s after onset.
    /// </summary>
    void SnowType(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        int n = glyphs.Length;
        float u = s.FontSize;
        var (cx, cy, cw, ch) = AreaOf(in s);
        float x = cx, y = cy, width = cw, height = ch;
        WorldMvLyricsTiming tming = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.SnowType);
        bool timed = IsTimed(in s, n);
        Color drift = Alpha(s.Text, 0.5f * Clamp01(s.Elapsed / 0.5f) * s.Fade);
        for (int k = 0; k < 14; k++)
        {
            float rx = Rand(s.Seed, k * 4 + 20), ry = Rand(s.Seed, k * 4 + 21), rs = Rand(s.Seed, k * 4 + 22);
            float px = x + Frac(rx + MathF.Sin(s.Elapsed * 0.5f + rs * 6.28f) * 0.012f) * width;
            float py = y + Frac(ry + s.Elapsed * (0.05f + 0.05f * rs)) * height;
            FillDisc(d, px, py, u * (0.012f + 0.016f * rs), drift);
        }
        for (int i = 0; i < n; i++)
        {
            // A timed onset is 0.72 s before the glyph's start, clamped at zero, so the underline
            // begins at the start time.
            float onset = timed ? MathF.Max(0f, s.ElementStarts[i] - 0.72f) : tming.Lead + i * tming.PerCharacter;
            float since = s.Elapsed - onset;
            if (since < 0f) { continue; }
            ref MvGlyph g = ref glyphs[i];
            float settle = EaseOut(since / 0.9f);
            float phase = Rand(s.Seed, i * 3) * 6.28f;
            float land = since - 0.72f;
            if (land > 0f)
            {
                // The underline's half-length grows to 40% of the glyph width over 0.4 s.
                float line = g.Width * 0.4f * EaseExpo(land / 0.4f);
                Line(d, CenterX(in s, in g) - line, CenterY(in s, in g) + u * 0.56f,
                     CenterX(in s, in g) + line, CenterY(in s, in g) + u * 0.56f,
                     Alpha(s.Accent, 0.7f * s.Fade), MathF.Max(2f, u * 0.02f));
            }
            // Sway of 0.14 font units and a tilt of up to 0.3 both vanish as the fall settles.
            DrawGlyphAt(d, in g, in s,
                        CenterX(in s, in g) + MathF.Sin(since * 4.2f + phase) * u * 0.14f * (1f - settle),
                        CenterY(in s, in g) - (1f - settle) * height * 0.75f, 1f, 1f,
                        MathF.Sin(since * 3.4f + phase) * 0.3f * (1f - settle), s.Fade * Clamp01(since / 0.3f), s.Text, -1f);
        }
    }

    static float EaseExpo(float p)
    {
        // Returns exactly 1 at p≥1 because the formula alone gives about 0.99902 there. For
        // example, p 0.5 gives 0.96875.
        p = Clamp01(p); if (p >= 1f) { return 1f; }
        return 1f - MathF.Pow(2f, -10f * p);
    }
    static float EaseIn(float p) { p = Clamp01(p); return p * p * p; }
    /// <summary>
    /// Damped cosine that overshoots: p 0.5 gives about 1.047. p≥1 is forced to 1.
    /// </summary>
    static float Spring(float p) { p = Clamp01(p); return p >= 1f ? 1f : 1f - MathF.Exp(-6f * p) * MathF.Cos(6.9f * p); }

    static float Clr(float value, float low, float high) => value < low ? low : value > high ? high : value;
    /// <summary>
    /// A non-positive hold falls back to 4 s.
    /// </summary>
    static float HoldOf(in MvScene s) => s.Hold > 0f ? s.Hold : 4f;
    /// <summary>
    /// Requires at least one start per glyph; with count 0, any non-null array counts as timed.
    /// </summary>
    static bool IsTimed(in MvScene s, int count) { var starts = s.ElementStarts; return starts != null && starts.Length >= count; }
    /// <summary>
    /// Uses the outline colour made opaque when it is at least half opaque and dark (luminance
    /// below 0.45); otherwise DarkInk.
    /// </summary>
    static Color InkOf(in MvScene s)
        => s.Outline.A >= 128 && Luminance(s.Outline) < 0.45f
            ? Color.FromArgb(255, s.Outline.R, s.Outline.G, s.Outline.B) : DarkInk;

    static void FillRect(CanvasDrawingSession d, float x, float y, float w, float h, Color color)
    {
        // Transparent colours and non-positive sizes draw nothing.
        if (color.A == 0 || w <= 0f || h <= 0f) { return; }
        d.FillRectangle(x, y, w, h, color);
    }
    static void FillRound(CanvasDrawingSession d, float x, float y, float w, float h, float radius, Color color)
    {
        if (color.A == 0 || w <= 0f || h <= 0f) { return; }
        // Radius is capped at half the shorter side; for example, 40×10 with radius 8 uses 5.
        float corner = MathF.Min(radius, MathF.Min(w, h) / 2f);
        d.FillRoundedRectangle(x, y, w, h, corner, corner, color);
    }
}
