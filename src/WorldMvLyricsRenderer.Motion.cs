using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

/// <summary>MV effects: every glyph travels on a spring, an ease, a captured shake.</summary>
internal sealed partial class WorldMvLyricsRenderer
{
    // --- Zoom Through ---------------------------------------- each phrase rushes at the camera

    private void ZoomThrough(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var gly = t.Glyphs;
        int n = gly.Length;
        var rows = PhrasesOf(t, 4);
        int reports = rows.Length;
        float fs = s.FontSize, hold = HoldOf(in s);
        var (ax, ay, aw, ah) = AreaOf(in s);
        float vx = ax + aw / 2f, vy = ay + ah / 2f;
        bool timed = IsTimed(in s, n);

        // PhrasesOf is asked for at most 4 phrases, so four slots cover every index up to reports.
        Span<float> start = stackalloc float[4];
        // Each phrase gets its start time spread from 0.05 s to 88% of the hold, so the last
        // phrase still has time to zoom in before the line ends.
        for (int p = 0; p < reports; p++) start[p] = SpreadStart(in s, timed, rows[p], p, reports, 0.05f, hold * 0.88f);

        var clip = clipper.Begin(d, MotionClip(in s));
        try
        {
            // the tunnel: four lines running from the vanishing point out to the corners
            var tc = Alpha(s.Text, 0.18f * s.Fade);
            for (int k = 0; k < 4; k++)
            {
                float sx = (k & 1) == 0 ? -1 : 1, sy = k < 2 ? -1 : 1;
                Line(d, vx + sx * aw * 0.05f, vy + sy * ah * 0.05f, vx + sx * aw * 0.5f, vy + sy * ah * 0.5f, tc, 1.5f);
            }

            // each phrase is announced by frames growing out of the vanishing point
            for (int p = 0; p < reports; p++)
            {
                float age = s.Elapsed - start[p];
                for (int echo = 0; echo < 3; echo++)
                {
                    // Each of the three echo frames lags the one before by 0.07 s and lives for
                    // 0.45 s. For example, at age 0.2 the echoes are at e = 0.44, 0.29 and 0.13.
                    float e = (age - echo * 0.07f) / 0.45f;
                    if (e <= 0f || e >= 1f) continue;
                    // The frame grows quadratically from 0.12 of the area to 1.72 of it, so it
                    // starts small at the vanishing point and leaves the area before it fades out.
                    float qs = 0.12f + (1.6f * e) * e;
                    var ec = Alpha(echo == 1 ? s.Accent : s.Text, (1f - e) * 0.7f * s.Fade);
                    // A frame whose alpha rounds to zero is not drawn at all.
                    if (ec.A > 0) d.DrawRectangle(vx - aw * 0.5f * qs, vy - ah * 0.5f * qs, aw * qs, ah * qs, ec, MathF.Max(2f, fs * 0.03f));
                }
            }

            // the phrases zoom in, drawn back to front; once the next phrase is 0.3 s old the
            // previous one has been blown up past the camera
            for (int p = reports - 1; p >= 0; p--)
            {
                float age = s.Elapsed - start[p];
                if (age < 0f) continue;
                // A value of -1 marks the last phrase, which is never pushed out.
                float next = p + 1 < reports ? s.Elapsed - start[p + 1] : -1f;
                // Once the following phrase is 0.3 s old this phrase is done and is skipped
                // entirely.
                if (next >= 0.3f) continue;
                int first = rows[p], last = PhraseEnd(rows, p, n);
                var (px, py, pw, ph) = BoundsOf(in s, t, first, last);
                // The phrase is scaled up to fit 84% of the area's width and 70% of its height by
                // row, capped at 2.4 times.
                float fit = MathF.Min(2.4f, MathF.Min(aw * 0.84f / pw, ah * 0.7f / t.RowHeight));
                // push runs from 0 to 1 over the first 0.3 s of the next phrase's life.
                float push = next > 0f ? next / 0.3f : 0f;
                // The zoom eases from 20% to 100% of fit over 0.32 s and creeps up another 6% over
                // the phrase's share of the hold. The cubic push then throws it up to eight times
                // larger. At push 0.5 the last factor is 1 + 7 * 0.125 = 1.875.
                float zoom = fit * (0.2f + 0.8f * EaseExpo(age / 0.32f)) * (1f + 0.06f * Clamp01(age / MathF.Max(0.4f, hold / reports))) * (1f + 7f * push * push * push);
                // The phrase fades in over 0.1 s and fades out over the last 70% of its push.
                float alpha = Clamp01(age / 0.1f) * (1f - Clamp01((push - 0.3f) / 0.7f));
                float pcx = px + pw / 2f, pcy = py + ph / 2f;
                for (int k = first; k <= last; k++)
                {
                    ref var g = ref gly[k];
                    // The outline is divided by the zoom so it does not swell with the glyph, and
                    // is allowed to grow to at most 1.4 times its normal width.
                    DrawGlyphAt(d, in g, in s, vx + (CenterX(in s, in g) - pcx) * zoom, vy + (CenterY(in s, in g) - pcy) * zoom, zoom, zoom, 0f,
                        s.Fade * alpha, push > 0f ? s.Text : Land(in s, age - 0.2f, 0.15f, s.Text), s.OutlineWidth / zoom * MathF.Min(zoom, 1.4f));
                }
            }
        }
        finally { clip.Dispose(); }
    }

    // --- Split Panels ------------------------------------------- words divide into columns

    private void SplitPanels(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var gly = t.Glyphs;
        int n = gly.Length;
        var rows = PhrasesOf(t, 4);
        int parts = rows.Length;
        // Panels need at least two phrases, so shorter text is handed to BlockReveal instead.
        if (parts < 2) { BlockReveal(d, t, in s); return; }

        float fs = s.FontSize;
        var (ax, ay, aw, ah) = AreaOf(in s);
        var tm = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.SplitPanels);
        var ink = InkOf(in s);
        float gap = fs * 0.5f;
        float glyphGap = MathF.Max(4f, fs * 0.05f);

        float used = 0;
        // used is the total phrase width plus one gap per panel. Each panel then takes a share of
        // the area's width in proportion to its own part of that total.
        for (int i = 0; i < parts; i++) used += BoundsOf(in s, t, rows[i], PhraseEnd(rows, i, n)).W + gap;
        // order offsets the style rotation by the seed, so neighbouring panels always get
        // different styles. The sum is taken in ulong so it cannot overflow.
        uint order = WorldMvLyricsCatalog.Hash(s.Seed, 3);
        float cursor = ax;
        for (int p = 0; p < parts; p++)
        {
            int first = rows[p], last = PhraseEnd(rows, p, n);
            var (bx, by, bw, bh) = BoundsOf(in s, t, first, last);
            float width = aw * (bw + gap) / used;
            float left = cursor;
            cursor += width;
            float age = s.Elapsed - ElementStart(in s, first, in tm);
            // The cursor is advanced before this check, so a panel that has not started yet still
            // keeps its slot.
            if (age < 0f) continue;

            int style = (int)(((ulong)order + (ulong)p) % 3);
            // flip picks the edge the panel wipes from and the direction the phrase slides in.
            bool flip = Coin(s.Seed, 4, p);
            float wipe = EaseExpo(age / 0.22f);
            float wipeH = ah * wipe;
            // The phrase is scaled to fill its panel's width less half a gap and 80% of the area's
            // height by row, capped at 1.7 times.
            float scale = MathF.Min(1.7f, MathF.Min((width - gap * 0.5f) / bw, ah * 0.8f / t.RowHeight));

            // the panel wipes out of its edge, leaving the stage marked; the second style's
            // wipe goes opposite ways at once, so the display closes in on itself
            if (style != 1) FillRect(d, left + 2f, flip ? ay : ay + ah - wipeH, width - 4f, wipeH, Alpha(style == 2 ? s.Text : s.Accent, s.Fade));
            else
            {
                // This is the top bar, growing from the left. The bar on the next line is the
                // bottom one, growing from the right.
                FillRect(d, left + 2f, ay, (width - 4f) * wipe, glyphGap, Alpha(s.Accent, s.Fade));
                FillRect(d, left + 2f + (width - 4f) * (1f - wipe), ay + ah - glyphGap, (width - 4f) * wipe, glyphGap, Alpha(s.Accent, s.Fade));
            }

            // the phrase slides out of the edge it broke off, already cut down to the panel
            float slideAge = age - 0.06f;
            // The slide starts 0.06 s after the wipe. Until then only the panel is drawn.
            if (slideAge < 0f) continue;
            float pcx = bx + bw / 2f, pcy = by + bh / 2f;
            // The offset starts at 85% of the area's height, above or below, and eases to zero
            // over 0.3 s.
            float slide = (flip ? 1f : -1f) * (1f - EaseExpo(slideAge / 0.3f)) * ah * 0.85f;
            // The clip is disposed at the end of each loop pass, so each panel has its own clip.
            using var panelClip = clipper.Begin(d, new Rect(left, ay, width, ah));
            for (int k = first; k <= last; k++)
            {
                ref var g = ref gly[k];
                DrawGlyphAt(d, in g, in s, left + width / 2f + (CenterX(in s, in g) - pcx) * scale,
                    ay + ah / 2f + slide + (CenterY(in s, in g) - pcy) * scale, scale, scale, 0f, s.Fade, style == 1 ? Land(in s, slideAge, 0.15f, s.Text) : ink, style == 1 ? s.OutlineWidth / scale : 0f);
            }
        }
    }

    // --- One By One --------------------------------------- words march in to their positions

    private void OneByOne(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var gly = t.Glyphs;
        int n = gly.Length;
        float fs = s.FontSize, hold = HoldOf(in s);
        // In this effect glyphs are placed around the block's centre rather than the area's
        // centre.
        float vx = s.OriginX + s.BlockWidth / 2f, vy = s.OriginY + s.BlockHeight / 2f;
        bool timed = IsTimed(in s, n);

        int cur = -1;
        // cur ends up as the last glyph that has started, or -1 before the first one. Untimed text
        // spreads its starts evenly over 70% of the hold, beginning at 0.1 s.
        for (int j = 0; j < n; j++) if (s.Elapsed >= (timed ? s.ElementStarts[j] : 0.1f + hold * 0.7f * j / n)) cur = j;

        for (int k = 0; k < n; k++)
        {
            float age = s.Elapsed - (timed ? s.ElementStarts[k] : 0.1f + hold * 0.7f * k / n);
            if (age < 0f) continue;
            ref var g = ref gly[k];

            // the line is laid out as one block scaled about its centre, so the whole line
            // breathes together
            float spread = 0.8f;
            // The horizontal layout is widened by 1.16 relative to the vertical one, which partly
            // makes up for the 0.8 shrink.
            float tx = vx + (CenterX(in s, in g) - vx) * spread * 1.16f;
            // each glyph gets its own small vertical offset, so the line does not read as one
            // rigid object
            float ty = vy + (CenterY(in s, in g) - vy) * spread + (Rand(s.Seed, k * 7 + 3) - 0.5f) * fs * 0.05f;
            // Glyphs that are not current dim down to 72% over 1.2 s. The current glyph stays at
            // full strength.
            float dim = k == cur ? 1f : MathF.Max(0.72f, 1f - 0.28f * Clamp01(age / 1.2f));

            // the step lands slightly oversized, then settles
            float settle = 0.8f * (1f + 0.08f * (1f - EaseOut(Clamp01(age / 0.25f))));
            // a small accent dot under each arriving glyph, fading out
            if (age < 0.6f)
                FillDisc(d, tx, ty + fs * spread * 0.52f, fs * 0.045f * EaseOut(Clamp01(age / 0.15f)), Alpha(s.Accent, (1f - age / 0.6f) * s.Fade));
            DrawGlyphAt(d, in g, in s, tx, ty, settle, settle, 0f, s.Fade * dim * Clamp01(age / 0.18f), s.Text, s.OutlineWidth * 0.6f);
        }
    }

    // --- Crumble ------------------------------------------ the line holds, then shatters

    private void Crumble(CanvasDrawingSession d, MvText t, in MvScene s, float fall, bool exit)
    {
        var gly = t.Glyphs;
        int n = gly.Length;
        var rows = PhrasesOf(t, 3);
        float fs = s.FontSize, hold = HoldOf(in s);
        var tm = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Crumble);

        // k0..k1 is the key run of words. It also drives the underline drawn at the end.
        var (k0, k1) = KeyRunOf(t);
        float beat = BeatPulseOf(in s, 3f);
        // When exiting the scatter is at full strength. Otherwise it builds up over the last 30%
        // of the hold.
        float bigness = exit ? 1f : Clamp01((s.Elapsed - hold * 0.7f) / (hold * 0.3f));
        // The shake jitter is reseeded 24 times a second, so it changes in steps rather than on
        // every frame.
        int frame = (int)(s.Elapsed * 24f);

        for (int p = 0; p < rows.Length; p++)
        {
            int first = rows[p], last = PhraseEnd(rows, p, n);
            // When exiting, age is forced past every fade-in so all phrases show fully.
            float age = exit ? 10f : s.Elapsed - ElementStart(in s, first, in tm);
            if (age < 0f) continue;
            // The shake on arrival decays with a 1/6 s time constant and is turned off entirely
            // when exiting.
            float shakeAmp = exit ? 0f : fs * 0.06f * MathF.Exp(-6f * age);

            for (int k = first; k <= last; k++)
            {
                ref var g = ref gly[k];
                bool key = k >= k0 && k <= k1;
                float scale = key ? 1.12f + 0.03f * beat : 1f;
                float x = CenterX(in s, in g) + (Rand(s.Seed + frame, k * 3) - 0.5f) * shakeAmp * 2f;
                float y = CenterY(in s, in g) + (Rand(s.Seed + frame, k * 3 + 1) - 0.5f) * shakeAmp * 2f + Rand(s.Seed, k * 5 + 3) * fs * 0.06f * bigness + (key ? fs * 0.02f : 0f);
                float rot = (Rand(s.Seed, k * 5 + 2) - 0.5f) * 0.16f * bigness;
                float alpha = s.Fade * Clamp01(age / 0.1f);
                // A negative fall means nothing falls. Each glyph also starts falling up to 0.2
                // later than the others.
                if (fall >= 0f)
                {
                    float drop = fall - Rand(s.Seed, k * 5 + 4) * 0.2f;
                    // A falling glyph drops quadratically, drifts sideways, spins, and has
                    // vanished by the time drop reaches 0.42.
                    if (drop > 0f) { y += fs * 3.4f * drop * drop; x += (Rand(s.Seed, k * 5 + 5) - 0.5f) * fs * 0.9f * drop; rot += (Rand(s.Seed, k * 5 + 6) - 0.5f) * 4f * drop; alpha *= 1f - Clamp01(drop / 0.42f); }
                }
                DrawGlyphAt(d, in g, in s, x, y, scale, scale, rot, alpha, s.Text, -1f);
            }
        }

        // the one sharp stroke marking which word is giving way
        if (!exit)
        {
            var (ux, uy, uw, uh) = BoundsOf(in s, t, k0, k1);
            // The underline begins growing 0.3 s after the first phrase starts, and the growth
            // takes 0.4 s.
            float grow = s.Elapsed - ElementStart(in s, rows[0], in tm) - 0.3f;
            Line(d, ux, uy + uh, ux + uw * EaseExpo(grow / 0.4f), uy + uh, Alpha(s.Accent, s.Fade), MathF.Max(2f, fs * 0.03f));
        }
    }

    // --- Scream --------------- the keyword snaps to fill the stage, stretched tall

    private void Scream(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var gly = t.Glyphs;
        int n = gly.Length;
        float fs = s.FontSize, hold = HoldOf(in s);
        var (ax, ay, aw, ah) = AreaOf(in s);
        var (k0, k1) = KeyRunOf(t);
        float vx = ax + aw / 2f, vy = ay + ah / 2f;
        float arcx = s.OriginX + s.BlockWidth / 2f, arcy = s.OriginY + s.BlockHeight / 2f;
        bool timed = IsTimed(in s, n);
        // the scream compresses the keyword's own run together, never the phrases around it
        float t0 = Clr((timed ? s.ElementStarts[k0] : hold * 0.36f), 0.3f, MathF.Max(0.3f, hold - 0.8f));
        float e = s.Elapsed - t0;

        // the snap is an eased 0.12 s travel toward the target, not a dart per frame
        float open = EaseExpo(e / 0.12f);
        var (bx, _, bw, _) = BoundsOf(in s, t, k0, k1);
        float wordCx = bx + bw / 2f;
        // the keyword is stretched to the stage's height and squeezed to fit its width
        float stretch = ah * 1.12f / fs;
        // The width scale is the smaller of 82% of the stretch and a fit to 80% of the area's
        // width.
        float squeeze = MathF.Min(stretch * 0.82f, aw * 0.8f / bw);
        float quiet = 0.55f;
        // Width goes from the resting scale to squeeze as open rises. Height in the next line
        // springs to stretch over 0.3 s.
        float held = quiet + (squeeze - quiet) * open;
        float arrived = quiet + (stretch - quiet) * (e < 0f ? 0f : Spring(e / 0.3f));
        int frame = (int)(s.Elapsed * 24f);
        // For the first 0.1 s the whole keyword flips side to side, about 30 times a second, with
        // a shrinking amplitude.
        float jitter = e >= 0f && e < 0.1f ? ((int)(e * 30f) % 2 == 1 ? 1 : -1) * fs * 0.05f * (1f - e / 0.1f) : 0f;
        // The shake never goes below 0.8% of the font size once the snap has begun.
        float shake = e < 0f ? 0f : fs * (0.008f + 0.03f * MathF.Exp(-4f * e));
        var prior = d.Transform;

        var clip = clipper.Begin(d, MotionClip(in s));
        try
        {
            // The jitter is added before the prior transform so it moves in local coordinates. The
            // prior transform is put back before the clip ends.
            d.Transform = Matrix3x2.CreateTranslation(jitter, 0f) * prior;
            for (int k = k0; k <= k1; k++)
            {
                ref var g = ref gly[k];
                float hx = vx + (CenterX(in s, in g) - arcx) * quiet;
                float vyg = vy + (CenterY(in s, in g) - arcy) * quiet;
                float px = vx + (CenterX(in s, in g) - wordCx) * squeeze;
                DrawGlyphAt(d, in g, in s,
                    hx + (px - hx) * open + (Rand(s.Seed + frame, k * 3) - 0.5f) * shake * 2f,
                    vyg + (vy - vyg) * open + (Rand(s.Seed + frame, k * 3 + 1) - 0.5f) * shake * 2f,
                    held, arrived, 0f, s.Fade * Clamp01((s.Elapsed - k * 0.03f) / 0.3f),
                    e >= 0f ? Land(in s, e, 0.15f, s.Text) : s.Text, s.OutlineWidth / MathF.Max(1f, held) * 1.4f);
            }

            // the words before and after the keyword are pushed into opposite corners
            ScreamCorner(d, t, in s, 0, k0 - 1, topLeft: true, open, quiet, 0.36f);
            // Either run can be empty. ScreamCorner returns early when b < a.
            ScreamCorner(d, t, in s, k1 + 1, n - 1, topLeft: false, open, quiet, 0.36f);
            d.Transform = prior;
        }
        finally { clip.Dispose(); }
    }

    // the leftover words shrink to their corners and hold contact while the word screams
    private static void ScreamCorner(CanvasDrawingSession d, MvText t, in MvScene s, int a, int b, bool topLeft, float e, float quiet, float corner)
    {
        // The range is empty when the keyword sits at the start or end of the text.
        if (b < a) return;
        var (ax, ay, aw, ah) = AreaOf(in s);
        float ctrX = ax + aw / 2f, ctrY = ay + ah / 2f;
        float arcx = s.OriginX + s.BlockWidth / 2f, arcy = s.OriginY + s.BlockHeight / 2f;
        var (bx, by, bw, bh) = BoundsOf(in s, t, a, b);
        float shrunk = quiet + (corner - quiet) * e;
        for (int k = a; k <= b; k++)
        {
            ref var g = ref t.Glyphs[k];
            float hx = CenterX(in s, in g), hy = CenterY(in s, in g);
            float fromX = ctrX + (hx - arcx) * quiet;
            float fromY = ctrY + (hy - arcy) * quiet;
            // The words are anchored to the corner by their own bounds, so the run keeps its
            // layout as it shrinks.
            float toX = topLeft ? ax + aw * 0.03f + (hx - bx) * corner : ax + aw * 0.97f - (bx + bw - hx) * corner;
            float toY = topLeft ? ay + ah * 0.05f + (hy - by) * corner : ay + ah * 0.95f - (by + bh - hy) * corner;
            DrawGlyphAt(d, in g, in s, fromX + (toX - fromX) * e, fromY + (toY - fromY) * e, shrunk, shrunk, 0f,
                s.Fade * Clamp01((s.Elapsed - k * 0.03f) / 0.3f) * (1f - 0.15f * e), s.Text, -1f);
        }
    }

    // --- Afterimage --------------------------------------- the last frame lingers behind

    private void Afterimage(CanvasDrawingSession d, MvText t, in MvScene s, MvText previous, in MvScene ps)
    {
        var gly = t.Glyphs;
        int n = gly.Length;
        var rows = PhrasesOf(t, 3);
        float fs = s.FontSize, hold = HoldOf(in s);
        var (ax, ay, aw, ah) = AreaOf(in s);
        var tm = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Afterimage);
        float vx = ax + aw / 2f, vy = ay + ah / 2f;
        float arcx = s.OriginX + s.BlockWidth / 2f, arcy = s.OriginY + s.BlockHeight / 2f;

        // The previous line is drawn as an enlarged outline that drifts upward and fades out over
        // 75% of the hold.
        if (previous != null && previous.Glyphs.Length > 0)
        {
            float k = Clamp01(s.Elapsed / (hold * 0.75f));
            float grow = 1.22f + 0.22f * k;
            // The exponent 1.5 makes the echo fade faster as it ends. At k = 0.5 the alpha is 0.34
            // * 0.354, about 0.12.
            var echo = Alpha(s.Text, 0.34f * MathF.Pow((1f - k), 1.5f) * s.Fade);
            if (echo.A > 0)
            {
                float pcx = ps.OriginX + ps.BlockWidth / 2f, pcy = ps.OriginY + ps.BlockHeight / 2f;
                // the enlarged outline of the previous line is clipped to the motion area
                using var clip = clipper.Begin(d, MotionClip(in s));
                for (int i = 0; i < previous.Glyphs.Length; i++)
                {
                    ref var g = ref previous.Glyphs[i];
                    StrokeGlyphAt(d, in g, in ps, vx + (CenterX(in ps, in g) - pcx) * grow,
                        vy - t.RowHeight * 0.3f * k + (CenterY(in ps, in g) - pcy) * grow, grow, echo, 1.5f);
                }
            }
        }

        // each new phrase settles in with two fading outlines above it
        for (int p = 0; p < rows.Length; p++)
        {
            int a = rows[p], b = PhraseEnd(rows, p, n);
            float age = s.Elapsed - ElementStart(in s, a, in tm);
            if (age < 0f) continue;
            float tk = EaseOut(age / 0.7f);
            float ring = 0.4f * (1f - tk) * Clamp01(age / 0.2f) * s.Fade;

            for (int i = a; i <= b; i++)
            {
                ref var g = ref gly[i];
                float tx = vx + (CenterX(in s, in g) - arcx) * 0.86f;
                float ty = vy + (CenterY(in s, in g) - arcy) * 0.86f;
                // Outlines too faint to see are skipped.
                if (ring > 0.004f)
                {
                    StrokeGlyphAt(d, in g, in s, tx, ty - fs * 0.12f * (1f - tk), 0.86f, Alpha(s.Accent, ring), 1.5f);
                    StrokeGlyphAt(d, in g, in s, tx, ty - fs * 0.24f * (1f - tk), 0.86f, Alpha(s.Text, ring), 1.5f);
                }
                DrawGlyphAt(d, in g, in s, tx, ty, 0.86f, 0.86f, 0f, s.Fade * Clamp01(age / 0.45f), s.Text, -1f);
            }
        }
    }

    // --- Teardrop ----------------------- ink drops fall from the glyphs onto a rail

    private void Teardrop(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var gly = t.Glyphs;
        int n = gly.Length;
        var rows = PhrasesOf(t, 3);
        float fs = s.FontSize, hold = HoldOf(in s);
        var (ax, ay, aw, ah) = AreaOf(in s);
        var tm = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Teardrop);
        float vx = ax + aw / 2f;
        float arcx = s.OriginX + s.BlockWidth / 2f, arcy = s.OriginY + s.BlockHeight / 2f;
        // the block is kept to at most 60% of the area's height so it stays above the rail
        float scale = MathF.Min(0.86f, ah * 0.6f / s.BlockHeight);
        float yTop = ay + ah * 0.40f, yBottom = ay + ah * 0.92f;
        // One drop is allowed per 0.55 s of the hold, kept between 3 and 9. A 3 s hold gives
        // floor(5.45) = 5 drops.
        int drops = (int)Clr(MathF.Floor(hold / 0.55f), 3f, 9f);
        // The drops are spaced out over the hold less 1.2 s, but never closer together than 0.3 s.
        float fall0 = MathF.Max(0.3f, (hold - 1.2f) / drops);
        float width = fs * 0.046f;

        // the rail the drops fall onto
        Line(d, ax + aw * 0.08f, yBottom, ax + aw * 0.92f, yBottom, Alpha(s.Text, 0.25f * s.Fade * Clamp01(s.Elapsed / 0.5f)), 1.5f);

        for (int p = 0; p < rows.Length; p++)
        {
            int a = rows[p], b = PhraseEnd(rows, p, n);
            float age = s.Elapsed - ElementStart(in s, a, in tm);
            if (age < 0f) continue;
            float tk = EaseOut(age / 0.5f);
            for (int k = a; k <= b; k++)
            {
                ref var g = ref gly[k];
                float x = vx + (CenterX(in s, in g) - arcx) * scale;
                // the block sits in the upper part of the area and settles down as it appears
                float y = yTop + (CenterY(in s, in g) - arcy) * scale - (1f - tk) * fs * 0.06f;
                // the glyph a drop comes from squashes a touch as the drop leaves it
                float drop = 1f;
                for (int i = 0; i < drops; i++)
                {
                    // More than one drop can come from the same glyph. In that case the later
                    // drop's squash wins.
                    if (TeardropSource(s.Seed, i, n) != k) continue;
                    float age2 = s.Elapsed - (0.7f + i * fall0);
                    if (age2 > 0f && age2 < 0.3f) drop = 1f - 0.06f * MathF.Sin(age2 / 0.3f * MathF.PI);
                }
                DrawGlyphAt(d, in g, in s, x, y, scale, scale * drop, 0f, s.Fade * Clamp01(age / 0.4f), s.Text, -1f);
            }
        }

        for (int i = 0; i < drops; i++)
        {
            float age = s.Elapsed - (0.7f + i * fall0);
            // A drop appears 0.35 s before it falls, as a bead that grows under its glyph.
            if (age < -0.35f) continue;
            ref var g = ref t.Glyphs[TeardropSource(s.Seed, i, n)];
            float x = vx + (CenterX(in s, in g) - arcx) * scale;
            float y = yTop + (CenterY(in s, in g) - arcy) * scale + fs * scale * 0.46f;
            float travel = age / 0.5f;
            if (age < 0f) { FillDisc(d, x, y, width * Clamp01((age + 0.35f) / 0.35f), Alpha(s.Accent, s.Fade)); continue; }
            if (travel >= 1f)
            {
                // the splash: two rings widening on the rail, the second a little later
                for (int j = 0; j < 2; j++)
                {
                    // Each ring lives for 0.8 s after the drop lands, and the second ring trails
                    // the first by 0.2 of that.
                    float q = (age - 0.5f) / 0.8f - j * 0.2f;
                    if (q <= 0f || q >= 1f) continue;
                    var r = Alpha(s.Accent, (1f - q) * 0.8f * s.Fade);
                    if (r.A > 0) d.DrawEllipse(x, yBottom, fs * 0.55f * EaseOut(q), fs * 0.12f * EaseOut(q), r, 2f);
                }
                continue;
            }
            // the drop falls from under the glyph to the rail, accelerating, with a short trail
            float rise = y + (yBottom - y) * travel * travel;
            Line(d, x, rise - fs * 0.14f * travel, x, rise, Alpha(s.Accent, 0.6f * s.Fade), width * 1.1f, true);
            FillDisc(d, x, rise, width, Alpha(s.Accent, s.Fade));
        }
    }

    // which glyph each drop falls from, fixed by the seed
    private static int TeardropSource(int seed, int index, int count) =>
        (int)(WorldMvLyricsCatalog.Hash(seed, index * 7 + 1) % (uint)Math.Max(1, count));

    // --- Pulse Stop ------------- the block pulses until its last phrase lands

    private void PulseStop(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var gly = t.Glyphs;
        int n = gly.Length;
        // the last phrase is the one that resolves
        var rows = PhrasesOf(t, 3);
        float fs = s.FontSize, hold = HoldOf(in s);
        float vx = s.OriginX + s.BlockWidth / 2f, vy = s.OriginY + s.BlockHeight / 2f;
        // key is the first glyph of the last phrase. Everything from that glyph onward resolves.
        int key = rows[^1];
        bool timed = IsTimed(in s, n);
        // The resolve time is clamped between 0.6 s and 0.5 s before the end of the hold.
        float tk = Clr(timed ? s.ElementStarts[key] : hold * 0.7f, 0.6f, MathF.Max(0.6f, hold - 0.5f));

        // pulses at shrinking intervals until the last phrase starts; each gives the block a
        // brief push outward and sends out a ring
        int echoes = 1; for (float dt = 0.2f, step = 0.8f; dt < tk - 0.25f; dt += step, step = MathF.Max(0.36f, step * 0.84f)) echoes++;
        float factor = 1f;
        {
            int e = 0;
            // This loop has no exit condition of its own. It always ends on the last pulse or when
            // it reaches a pulse that has not started yet.
            for (float dt = 0.2f, step = 0.8f; ; dt += step, step = MathF.Max(0.36f, step * 0.84f), e++)
            {
                bool last = dt >= tk - 0.25f;
                float age = s.Elapsed - (last ? tk : dt);
                if (age < 0f) { if (last) break; continue; }
                // each push decays quickly, with a smaller second kick on the earlier pulses
                float pull = last ? 0.085f : 0.035f + 0.03f * e / echoes;
                factor += pull * MathF.Exp(-13f * age)
                    + (age > 0.13f && !last ? pull * 0.6f * MathF.Exp(-13f * (age - 0.13f)) : 0f);
                if (age < 0.6f)
                {
                    var ec = Alpha(last ? s.Accent : s.Text, (1f - age / 0.6f) * (last ? 0.9f : 0.45f) * s.Fade);
                    if (ec.A > 0) d.DrawEllipse(vx, vy, (s.BlockWidth * 0.46f + fs * 0.2f) * (1f + 0.22f * EaseOut(age / 0.6f)),
                        (s.BlockHeight * 0.45f + fs * 0.05f) * (1f + 0.5f * EaseOut(age / 0.6f)), ec, last ? 3 : 2);
                }
                if (last) break;
            }
        }
        bool done = s.Elapsed >= tk;
        // a 0.3 s fade-in of the whole block
        float settle = EaseOut(Clamp01(s.Elapsed / 0.3f));
        var prior = d.Transform;
        // The scale is applied as a transform about the block's centre, so glyphs can be drawn at
        // their home positions.
        d.Transform = FitAround(vx, vy, 0.9f * factor) * prior;
        for (int k = 0; k < n; k++)
        {
            ref var g = ref gly[k];
            bool resolved = k >= key;
            // After the resolve, the glyphs before the last phrase dim to half strength over 0.4
            // s.
            float dim = done && !resolved ? 1f - 0.5f * Clamp01((s.Elapsed - tk) / 0.4f) : 1f;
            DrawGlyphAt(d, in g, in s, CenterX(in s, in g), CenterY(in s, in g), 1f, 1f, 0f, s.Fade * settle * dim,
                done && resolved ? Land(in s, s.Elapsed - tk, 0.2f, s.Text) : s.Text, -1f);
        }
        d.Transform = prior;

        // once resolved, an accent rule grows under the block
        if (done)
        {
            float glow = s.BlockWidth * 0.45f * EaseExpo((s.Elapsed - tk) / 0.5f);
            float y = vy + s.BlockHeight * 0.9f * 0.56f;
            Line(d, vx - glow, y, vx + glow, y, Alpha(s.Accent, s.Fade), MathF.Max(2f, fs * 0.025f));
        }
    }

    // --- Swell --------------------- the whole block breathes outward from its centre

    private void Swell(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var gly = t.Glyphs;
        int n = gly.Length;
        float fs = s.FontSize, hold = HoldOf(in s);
        var (ax, ay, aw, ah) = AreaOf(in s);
        var (k0, k1) = KeyRunOf(t);
        float vx = s.OriginX + s.BlockWidth / 2f, vy = s.OriginY + s.BlockHeight / 2f;

        // The swell eases in with a power of 1.6 and reaches its peak at 85% of the hold.
        var bloom = MathF.Pow(Clamp01(s.Elapsed / (hold * 0.85f)), 1.6f);
        float grow = 0.58f + 0.42f * bloom;
        int frame = (int)(s.Elapsed * 24f);
        // The tremble grows with the square of the swell, so it is only noticeable near the peak.
        float paint = fs * 0.02f * bloom * bloom;
        float open = EaseOut(Clamp01(s.Elapsed / 0.4f));

        // two thin rules that widen and close in on the block as it grows
        float ruleHalf = aw * (0.12f + 0.34f * bloom);
        // At the start the rules sit near the area's edges. As the swell reaches its peak they
        // close in to just outside the scaled block.
        float gap = ah * 0.47f - (ah * 0.47f - s.BlockHeight * grow * 0.5f - fs * 0.06f) * bloom;
        var rule = Alpha(s.Text, 0.5f * open * s.Fade);
        Line(d, ax + aw / 2f - ruleHalf, ay + ah / 2f - gap, ax + aw / 2f + ruleHalf, ay + ah / 2f - gap, rule, 1.5f);
        Line(d, ax + aw / 2f - ruleHalf, ay + ah / 2f + gap, ax + aw / 2f + ruleHalf, ay + ah / 2f + gap, rule, 1.5f);

        // the keyword blends toward the accent as the block grows
        bool timed = IsTimed(in s, n);
        var resolved = Blend(s.Text, s.Accent, bloom * bloom * 0.9f);
        for (int k = 0; k < n; k++)
        {
            ref var g = ref gly[k];
            float age = s.Elapsed - (timed ? s.ElementStarts[k] : 0.1f + hold * 0.7f * k / n);
            bool key = k >= k0 && k <= k1;
            DrawGlyphAt(d, in g, in s, vx + (CenterX(in s, in g) - vx) * grow + (Rand(s.Seed + frame, k * 3) - 0.5f) * paint * 2f,
                vy + (CenterY(in s, in g) - vy) * grow + (Rand(s.Seed + frame, k * 3 + 1) - 0.5f) * paint * 2f, grow, grow, 0f,
                s.Fade * open * (age < 0f ? 0.42f : 0.42f + 0.58f * Clamp01(age / 0.25f)), key && age >= 0f ? resolved : s.Text, -1f);
        }
    }
}
