/*
 * Draws lyric text from per-glyph vector geometries using a set of effect routines and chooses
 * which font and style each line uses. Every effect reads the scene's origin, block size, progress
 * values and colours, works out per-glyph offsets, scale, rotation and alpha, and usually draws
 * through DrawGlyph, DrawGlyphScaled and then Paint, which strokes the outline and then fills.
 * Some effects fill geometry directly or inside a clip taken from clipper, and that clip ends with
 * its using scope. StyleFor, NextLineFamily and DrawableFont keep per-item or per-family latches
 * so that repeated frames skip decisions that have already been made. Resolve keeps one laid-out
 * text per item ID, rebuilds it when the text, font key or area changes, and keeps the layout it
 * replaces as the Previous trail.
 */
using System.Numerics;
using Windows.Foundation;
using Windows.UI;
using Microsoft.Graphics.Canvas;

namespace PribeZa;

/// <summary>Renders MV text primitives from precomputed Canvas vector glyph paths.</summary>
internal sealed partial class WorldMvLyricsRenderer : IDisposable
{
    /// <summary>Lowest trimmed-ink bottom of the final row (descender-aware, null-safe).</summary>
    /// <remarks>The per-glyph <c>ComputeBounds</c> pass over the geometry is memoized into <c>MvText.InkBottom</c>.</remarks>
    private static float InkBottomOf(MvText t)
    {
        // NaN means the ink bottom has not been measured yet, and any other value is returned as
        // already computed.
        if (!float.IsNaN(t.InkBottom))
        {
            return t.InkBottom;
        }
        // The row counter starts at 0, so text with no glyphs finds no bounds below and falls back
        // to BlockHeight.
        int lastRow = 0;
        foreach (MvGlyph g in t.Glyphs)
        {
            lastRow = Math.Max(lastRow, g.Row);
        }
        float bottom = float.NaN;
        foreach (MvGlyph g in t.Glyphs)
        {
            if (g.Row == lastRow)
            {
                Rect gb = g.Geometry.ComputeBounds();
                // Glyphs with zero-height bounds, such as spaces, are skipped so they cannot set
                // the bottom. For example, Y 40 with a bounds bottom of 12 gives 52.
                if (gb.Height > 0)
                {
                    bottom = float.IsNaN(bottom) ? g.Y + (float)gb.Bottom : Math.Max(bottom, g.Y + (float)gb.Bottom);
                }
            }
        }
        // The result is clamped to BlockHeight, so a low descender never reports a point below the
        // block.
        t.InkBottom = float.IsNaN(bottom) ? t.BlockHeight : Math.Min(bottom, t.BlockHeight);
        return t.InkBottom;
    }

    private void BandCut(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float ease = EaseOut(s.Enter);
        // With FontSize 40 the overflow is 12, so the band starts 12 left of and 4.8 above the
        // block and is BlockWidth+24 wide times the eased Enter.
        float overflow = s.FontSize * 0.3f;
        var band = new Rect((float)(s.OriginX - overflow), s.OriginY - overflow * 0.4, 
            (s.BlockWidth + overflow * 2f) * ease, s.BlockHeight + overflow * 0.8);
        d.FillRectangle(band, Alpha(s.Accent, s.Fade * 0.92f));
        // Glyphs are filled inside the growing band with no transform, using the outline colour or
        // a dark fallback when its alpha is 0, so they show as a cut-out.
        using var clip = clipper.Begin(d, band);
        foreach (MvGlyph g in t.Glyphs)
        {
            d.FillGeometry(g.Geometry, s.OriginX + g.X, s.OriginY + g.Y, 
                Alpha(s.Outline.A > 0 ? s.Outline : Color.FromArgb(255, 16, 18, 24), s.Fade));
        }
    }

    private static void Spotlight(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float appear = Math.Min(1f, s.Enter * 2.4f);
        // As Sing goes from 0 to 1 the beam moves from 0.15 of a block width before the left edge
        // to 0.15 past the right edge.
        float beam = s.OriginX + s.BlockWidth * (-0.15f + 1.3f * s.Sing);
        float radius = Math.Max(40f, s.BlockWidth * 0.16f);
        foreach (MvGlyph g in t.Glyphs)
        {
            float cx = s.OriginX + g.X + g.Width / 2f;
            float dist = (cx - beam) / radius;
            // Gaussian falloff: a glyph centre one radius from the beam gets exp(-1), about 0.37.
            // Lit glyphs rise by up to 6% of FontSize, grow by up to 6% and shift toward the
            // accent colour.
            float lit = MathF.Exp(-dist * dist);
            DrawGlyph(d, g, s, BlockPivot(s), 0f, -lit * s.FontSize * 0.06f, 1f + lit * 0.06f, 0f,
                s.Fade * appear, Blend(Blend(s.Text, s.Outline, 0.62f), s.Accent, lit));
        }
    }

    private static void Underline(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        // Glyphs reach full alpha halfway through Enter, and the bar grows only after Enter passes
        // 0.25.
        float appear = Math.Min(1f, s.Enter * 2f);
        foreach (MvGlyph g in t.Glyphs)
        {
            DrawGlyph(d, g, s, BlockPivot(s), 0f, 0f, 1f, 0f, s.Fade * appear, s.Text);
        }
        // At Enter 0.625 the bar progress is 0.375/0.75 = 0.5, which the ease turns into 0.875 of
        // the block width.
        float grow = EaseOut(Math.Clamp((s.Enter - 0.25f) / 0.75f, 0f, 1f));
        if (grow <= 0f)
        {
            return;
        }

        float thick = Math.Max(3f, s.FontSize * 0.075f);
        // The bar sits just under the block but is pulled up so it stays at least 2 px inside the
        // bottom of Area.
        float y = Math.Min(s.OriginY + s.BlockHeight + s.FontSize * 0.06f, (float)s.Area.Bottom - thick - 2f);
        var bar = new Rect(s.OriginX, y, s.BlockWidth * grow, thick);
        // A corner radius of half the thickness gives the bar round ends.
        d.FillRoundedRectangle(bar, thick / 2f, thick / 2f, Alpha(s.Accent, s.Fade));
    }

    private static void DropIn(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        for (int i = 0; i < t.Glyphs.Length; ++i)
        {
            float p = Stagger(s, i, WorldMvLyricsEffect.DropIn);
            if (p <= 0f)
            {
                continue;
            }
            // Each glyph starts 0.9 of the area height above its place, and the quadratic drop
            // lands it when its own progress p reaches 1.
            float drop = 1f - p * p;
            // Settle past the target then rebound (elastic overshoot) as each glyph lands.
            float overshoot = p > 0.82f ? 1f - MathF.Sin((p - 0.82f) / 0.18f * MathF.PI) * 0.22f : 1f;
            DrawGlyphScaled(d, t.Glyphs[i], s, GlyphPivot(s, t.Glyphs[i]), 0f, -drop * (float)s.Area.Height * 0.9f,
                2f - overshoot, overshoot, s.Fade * Math.Min(1f, p * 5f), s.Text);
        }
    }

    private static void BeatPulse(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float appear = Math.Min(1f, s.Enter * 3f);
        // A negative BeatPhase means there is no beat, so a once-per-Elapsed-unit sine raised to
        // the sixth power gives short peaks. Otherwise the pulse decays cubically from 1 at the
        // beat.
        float pulse = s.BeatPhase >= 0f
            ? MathF.Pow(1f - s.BeatPhase, 3f)
            : MathF.Pow(Math.Max(0f, MathF.Sin(s.Elapsed * MathF.PI * 2f)), 6f);
        Vector2 pivot = BlockPivot(s);
        foreach (MvGlyph g in t.Glyphs)
        {
            // The pulse scales the whole block by up to 10% around its centre and blends text
            // halfway to the accent colour.
            DrawGlyph(d, g, s, pivot, 0f, 0f, 1f + pulse * 0.1f, 0f, s.Fade * appear, Blend(s.Text, s.Accent, pulse * 0.5f));
        }
    }

    private static void TrackingIn(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float ease = EaseOut(s.Enter);
        float center = s.OriginX + s.BlockWidth / 2f;
        foreach (MvGlyph g in t.Glyphs)
        {
            float cx = s.OriginX + g.X + g.Width / 2f;
            // Glyphs start pushed away from the block centre by 85% of their distance from it and
            // close in as the ease runs. For example, a glyph 100 px right of centre starts 85 px
            // further right.
            float dx = (cx - center) * (1f - ease) * 0.85f;
            DrawGlyph(d, g, s, BlockPivot(s), dx, 0f, 1f, 0f, s.Fade * ease, s.Text);
        }
    }

    private static void GradientSweep(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float appear = Math.Min(1f, s.Enter * 2.4f);
        // Max(1, …) keeps the divisor non-zero. Hues spread over 0.85 of the colour wheel across
        // the glyphs and drift by 0.28 per Elapsed unit.
        int count = Math.Max(1, t.Glyphs.Length);
        for (int i = 0; i < t.Glyphs.Length; ++i)
        {
            float hue = ((i / (float)count) * 0.85f + s.Elapsed * 0.28f) % 1f;
            // Only the hue changes per glyph; alpha comes from the text colour.
            DrawGlyph(d, t.Glyphs[i], s, BlockPivot(s), 0f, 0f, 1f, 0f, s.Fade * appear, Hsv(hue, 0.78f, 1f, s.Text.A));
        }
    }

    private static void EchoTrail(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float p = EaseOut(s.Enter);
        float trail = (1f - p) * s.FontSize * 1.6f;
        foreach (MvGlyph g in t.Glyphs)
        {
            // Four ghost fills are drawn farthest first (l = 4) at alpha weights of 0.25 to 1
            // times 0.16. Both their spacing and their alpha shrink to 0 as p reaches 1.
            for (int l = 4; l >= 1; --l)
            {
                d.FillGeometry(g.Geometry, s.OriginX + g.X - trail * l * 0.55f, s.OriginY + g.Y, Alpha(s.Accent, s.Fade * 0.16f * (5 - l) / 4f * (1f - p)));
            }
            DrawGlyph(d, g, s, BlockPivot(s), -trail * 0.2f, 0f, 1f, 0f, s.Fade * p, s.Text);
        }
    }

    private void Shutter(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        const int strips = 7;
        // The block is cut into seven horizontal strips, and the full text is drawn in each one
        // but shows only through that strip's clip.
        float layerHeight = s.BlockHeight / strips;
        for (int i = 0; i < strips; ++i)
        {
            // Each strip starts 0.11 of Enter after the one above; strip 6 is complete at Enter ≈
            // (1+0.66)/1.9 ≈ 0.87.
            float p = Math.Clamp(s.Enter * 1.9f - i * 0.11f, 0f, 1f);
            if (p <= 0f)
            {
                continue;
            }
            // The strip spans the whole Area width and is 0.6 px taller than its share, so
            // neighbouring strips overlap instead of leaving seams.
            var strip = new Rect(s.Area.X, s.OriginY + i * layerHeight, s.Area.Width, layerHeight + 0.6f);
            using WorldRectClip _ = clipper.Begin(d, strip);
            // Even strips slide in from the right and odd ones from the left, starting half a
            // FontSize away.
            float dx = (1f - EaseOut(p)) * s.FontSize * ((i & 1) == 0 ? 0.5f : -0.5f);
            foreach (MvGlyph g in t.Glyphs)
            {
                DrawGlyph(d, g, s, BlockPivot(s), dx, 0f, 1f, 0f, s.Fade * p, s.Text);
            }
        }
    }

    private static void Scatter(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float ease = EaseOut(s.Enter);
        for (int i = 0; i < t.Glyphs.Length; ++i)
        {
            // Hashing from Seed gives the same offsets every frame. They reach ±0.45 of the area
            // width and ±0.55 of its height and shrink to 0 with the ease.
            float dx = (Rand(s.Seed, i * 2) - 0.5f) * (float)s.Area.Width * 0.9f * (1f - ease);
            float dy = (Rand(s.Seed, i * 2 + 1) - 0.5f) * (float)s.Area.Height * 1.1f * (1f - ease);
            // Rotation uses a third hash index, starts within ±1.6 radians and spins around the
            // glyph's own centre.
            float sp = (Rand(s.Seed, i + 977) - 0.5f) * 3.2f * (1f - ease);
            DrawGlyph(d, t.Glyphs[i], s, GlyphPivot(s, t.Glyphs[i]), dx, dy, 1f, sp, s.Fade * ease, s.Text);
        }
    }

    private void Flash(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        // The flash falls from 1 to 0 over Enter 0 to about 0.29, while glyphs reach full alpha by
        // about 0.38.
        float flash = Math.Clamp(1f - s.Enter * 3.4f, 0f, 1f);
        float appear = Math.Min(1f, s.Enter * 2.6f);
        if (flash > 0.01f)
        {
            foreach (MvGlyph g in t.Glyphs)
            {
                // Three white strokes are drawn around each glyph, widest first, and each widens
                // by 9 px per pass times the flash.
                for (int pass = 3; pass >= 1; --pass)
                {
                    d.DrawGeometry(g.Geometry, s.OriginX + g.X, s.OriginY + g.Y,
                        Color.FromArgb((byte)(70f * flash * s.Fade), 255, 255, 255),
                        s.OutlineWidth + pass * 9f * flash, RoundStroke);
                }
            }
        }
        foreach (MvGlyph g in t.Glyphs)
        {
            DrawGlyph(d, g, s, BlockPivot(s), 0f, 0f, 1f + flash * 0.08f, 0f, s.Fade * appear,
                Blend(s.Text, Color.FromArgb(255, 255, 255, 255), flash));
        }
    }

    private static void Marquee(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        // The travel distance is the area width plus the block width, so the text is fully
        // off-screen before the offset wraps.
        float travel = (float)s.Area.Width + s.BlockWidth;
        float needed = Math.Max(1f, WorldMvLyricsCatalog.RequiredSeconds(WorldMvLyricsEffect.Marquee, t.Glyphs.Length) - 0.15f);
        // Speed is at least 120, at least a fifth-and-a-half of the area width, and fast enough
        // for one pass within the catalog time. For example, area 1000, block 400 and 5 s needed
        // give max(181.8, 280) = 280.
        float speed = Math.Max(Math.Max(120f, (float)s.Area.Width / 5.5f), travel / needed);
        float offset = (s.Elapsed * speed) % travel;
        // At offset 0 the block's left edge sits at Area.Right, and it then moves left by the
        // offset.
        float startX = (float)s.Area.Right - offset - s.OriginX;
        foreach (MvGlyph g in t.Glyphs)
        {
            DrawGlyph(d, g, s, BlockPivot(s), startX, 0f, 1f, 0f, s.Fade, s.Text);
        }
    }

    private void Invert(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float ease = EaseOut(s.Enter);
        float pad = s.FontSize * 0.22f;
        // The pad is 22% of FontSize. The filled block grows left to right with the ease and is
        // painted in the text colour.
        var block = new Rect(s.OriginX - pad, s.OriginY - pad * 0.5f, (s.BlockWidth + pad * 2f) * ease, s.BlockHeight + pad);
        d.FillRectangle(block, Alpha(s.Text, s.Fade));
        using WorldRectClip _ = clipper.Begin(d, block);
        // Glyphs are filled in the outline colour, or in a dark fallback when the outline alpha is
        // 0, and clipped to the block so they read as negative space.
        Color negative = s.Outline.A > 0 ? s.Outline : Color.FromArgb(255, 10, 12, 20);
        foreach (MvGlyph g in t.Glyphs)
        {
            d.FillGeometry(g.Geometry, s.OriginX + g.X, s.OriginY + g.Y, Alpha(negative, s.Fade));
        }
    }

    private static void Extrude(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float ease = EaseOut(s.Enter);
        // Truncating to int means a new layer appears each time the ease passes another tenth, up
        // to 10.
        int depth = (int)(10 * ease);
        Color side = Blend(s.Accent, s.Outline, 0.35f);
        foreach (MvGlyph g in t.Glyphs)
        {
            // Layers step 2.2 px down and right and are drawn farthest first, so nearer layers and
            // then the glyph cover them.
            for (int z = depth; z >= 1; --z)
            {
                d.FillGeometry(g.Geometry, s.OriginX + g.X + z * 2.2f, s.OriginY + g.Y + z * 2.2f,
                    Alpha(side, s.Fade * 0.9f));
            }
            DrawGlyph(d, g, s, BlockPivot(s), 0f, 0f, 1f, 0f, s.Fade * Math.Min(1f, s.Enter * 3f), s.Text);
        }
    }

    static MvOverlay Overlay(WorldMvLyricsItemState item, in MvScene s, float elapsed, float duration, long unixNowMs)
    {
        float scale = 1f;
        float rotation = 0f;
        float dx = 0;
        float dy = 0;
        float alpha = 1f;
        if (item.DynamicInOut)
        {
            // Duration 1 gives an entrance of 0.28 and an exit of 0.2. Duration 10 hits the caps
            // of 0.55 and 0.4.
            float inDur = Math.Clamp(duration * 0.28f, 0.18f, 0.55f);
            float outDur = Math.Clamp(duration * 0.20f, 0.15f, 0.4f);
            (float ux, float uy) = Direction(s.Seed);
            float p = Math.Clamp(elapsed / inDur, 0f, 1f);
            if (p < 1f)
            {
                float ease = EaseOut(p);
                // On entry the text starts 0.85 of the area width and 1.15 of its height away
                // along the chosen direction, at 1.9× scale, and eases back in.
                dx += ux * (1f - ease) * (float)s.Area.Width * 0.85f;
                dy += uy * (1f - ease) * (float)s.Area.Height * 1.15f;
                scale *= 1.9f - 0.9f * ease;
                rotation += (1f - ease) * ux * 0.1f;
                alpha *= Math.Min(1f, p * 2.2f);
            }
            // Taking Max with inDur keeps the exit from starting before the entrance ends when the
            // duration is short.
            float outStart = Math.Max(inDur, duration - outDur);
            if (elapsed > outStart)
            {
                float q = Math.Clamp((elapsed - outStart) / outDur, 0f, 1f);
                float ease = q * q;
                // The exit moves the opposite way from the entrance offset, so the text seems to
                // fly through and out while growing up to 1.85× and fading out.
                dx -= ux * ease * (float)s.Area.Width * 0.95f;
                dy -= uy * ease * (float)s.Area.Height * 1.25f;
                scale *= 1f + ease * 0.85f;
                rotation -= ease * ux * 0.12f;
                alpha *= 1f - ease;
            }
        }
        if (item.BeatReact)
        {
            float pulse = WorldBeatClock.Pulse(unixNowMs, 2.6f, 1f);
            // The beat pulse multiplies whatever scale the entrance or exit has already set.
            scale *= 1f + pulse * 0.055f;
        }
        return new MvOverlay(scale, rotation, dx, dy, alpha);
    }

    private static (float X, float Y) Direction(int seed)
    {
        // The seed picks one of four axis directions or four diagonals, and any value outside 0–6
        // falls to the last diagonal.
        switch (WorldMvLyricsCatalog.Hash(seed, 7431) % 8)
        {
            case 0:
                return (-1, 0);
            case 1:
                return (1, 0);
            case 2:
                return (0, -1);
            case 3:
                return (0, 1);
            case 4:
                return (-0.8f, -0.5f);
            case 5:
                return (0.8f, -0.5f);
            case 6:
                return (-0.8f, 0.5f);
            default:
                return (0.8f, 0.5f);
        }
    }

    private static Vector2 BlockPivot(in MvScene s)
    {
        // Block centre, used so whole-line scale and rotation stay centred.
        return new Vector2(s.OriginX + s.BlockWidth / 2f, s.OriginY + s.BlockHeight / 2f);
    }

    private static Vector2 GlyphPivot(in MvScene s, in MvGlyph glyph)
    {
        // Glyph box centre, used by effects that spin or squash glyphs one at a time.
        return new Vector2(s.OriginX + glyph.X + glyph.Width / 2f, s.OriginY + glyph.Y + glyph.Height / 2f);
    }

    // Uniform-scale glyph over the pivot-last transform chain.
    private static void DrawGlyph(CanvasDrawingSession d, in MvGlyph glyph, in MvScene s, Vector2 pivot,
        float dx, float dy, float scale, float rotation, float alpha, Color fill)
    {
        // The one scale is passed as both axes, and rotation moves to the trailing optional
        // parameter.
        DrawGlyphScaled(d, glyph, s, pivot, dx, dy, scale, scale, alpha, fill, rotation);
    }

    private static void DrawGlyphScaled(CanvasDrawingSession d, in MvGlyph glyph, in MvScene s, Vector2 pivot,
        float dx, float dy, float scaleX, float scaleY, float alpha, Color fill, float rotation = 0f)
    {
        // Alpha at or below 0.004 (about 1/255) would round to transparent, so nothing is drawn.
        if (alpha <= 0.004f)
        {
            return;
        }
        float x = s.OriginX + glyph.X;
        float y = s.OriginY + glyph.Y;
        // With no scale or rotation, the offset is added to the position and the session transform
        // is left alone.
        if (scaleX == 1f && scaleY == 1f && rotation == 0f)
        {
            Paint(d, glyph, s, x + dx, y + dy, alpha, fill);
            return;
        }
        // Pivot-last order so animated transforms (rebound scale, whip rotation) orbit the pivot.
        Matrix3x2 saved = d.Transform;
        // Matrix3x2 multiplies as row vectors, so the steps run left to right: move the pivot to
        // the origin, scale, rotate, move back plus the offset, then apply the caller's transform.
        d.Transform = Matrix3x2.CreateTranslation(-pivot.X, -pivot.Y)
            * Matrix3x2.CreateScale(scaleX, scaleY)
            * Matrix3x2.CreateRotation(rotation)
            * Matrix3x2.CreateTranslation(pivot.X + dx, pivot.Y + dy)
            * saved;
        Paint(d, glyph, s, x, y, alpha, fill);
        // Restoring the saved transform keeps this glyph's transform off every later draw.
        d.Transform = saved;
    }

    private static void DrawGlyphAbsolute(CanvasDrawingSession d, in MvGlyph glyph, in MvScene s, float x, float y,
        float alpha, Color fill, float scale = 1f)
    {
        if (alpha <= 0.004f)
        {
            return;
        }
        if (scale == 1f)
        {
            Paint(d, glyph, s, x, y, alpha, fill);
            return;
        }

        Matrix3x2 saved = d.Transform;
        // This path ignores the glyph's own X and Y, places it at the absolute x and y, and scales
        // it around its geometry origin.
        d.Transform = Matrix3x2.CreateScale(scale) * Matrix3x2.CreateTranslation(x, y) * saved;
        Paint(d, glyph, in s, 0f, 0f, alpha, fill);
        d.Transform = saved;
    }

    // Single stroke-then-fill paint call shared by all draw primitives.
    private static void Paint(CanvasDrawingSession d, in MvGlyph glyph, in MvScene s, float x, float y, float alpha, Color fill)
    {
        if (s.OutlineWidth > 0f)
        {
            // The stroke is drawn before the fill, so the fill covers its inner half. The stroke
            // takes the same alpha as the fill.
            d.DrawGeometry(glyph.Geometry, x, y, Alpha(s.Outline, alpha), s.OutlineWidth);
        }
        d.FillGeometry(glyph.Geometry, x, y, Alpha(fill, alpha));
    }

    private static float Stagger(in MvScene s, int index, WorldMvLyricsEffect effect)
    {
        if (s.ElementStarts != null)
        {
            // When per-element start times exist they replace the catalog's fixed step.
            return TimedStagger(s, index, effect);
        }

        (float Step, float Duration) timing = WorldMvLyricsCatalog.StaggerTiming(effect);
        // With Step 0.05, Duration 0.4 and Elapsed 0.3, glyph 2 gets (0.3-0.1)/0.4 = 0.5.
        return Math.Clamp((s.Elapsed - index * timing.Step) / timing.Duration, 0f, 1f);
    }

    private static float EaseOut(float p)
    {
        p = Math.Clamp(p, 0f, 1f);
        // Cubic ease-out: an input of 0.5 gives 1-0.125 = 0.875.
        return 1f - MathF.Pow(1f - p, 3f);
    }

    // Back ease-out with ~10 % overshoot: starts at 0, ends at exactly 1, peaks ≈1.10 on the way.
    private static float EaseOutBack(float p)
    {
        p = Math.Clamp(p, 0f, 1f);
        const float s = 1.70158f;
        float t = p - 1f;
        return 1f + (s + 1f) * t * t * t + s * t * t;
    }

    private static float Rand(int seed, int index)
    {
        // The low 24 bits divided by 2^24 give a value from 0 up to but not including 1.
        return (WorldMvLyricsCatalog.Hash(seed, index) & 0xffffff) / 16777216f;
    }

    private static Color Alpha(Color color, float alpha)
    {
        // Scales the colour's existing alpha, so A 200 at alpha 0.5 gives 100. The clamp keeps the
        // byte in range.
        return Color.FromArgb((byte)Math.Clamp(color.A * alpha, 0f, 255f), color.R, color.G, color.B);
    }

    private static Color Blend(Color from, Color to, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        byte Lerp(byte first, byte second)
        {
            // Interpolates every channel, alpha included, truncating toward zero.
            return (byte)(first + (second - first) * amount);
        }
        return Color.FromArgb(Lerp(from.A, to.A), Lerp(from.R, to.R), Lerp(from.G, to.G), Lerp(from.B, to.B));
    }

    private static Color Hsv(float hue, float saturation, float value, byte alpha)
    {
        // The wrap handles negative hues: -0.25 becomes 0.75, giving h 4.5, sector 4 and fraction
        // 0.5.
        float h = ((hue % 1f) + 1f) % 1f * 6f;
        int sector = (int)h;
        float f = h - sector;
        float p = value * (1f - saturation);
        float q = value * (1f - saturation * f);
        float t = value * (1f - saturation * (1f - f));
        (float r, float g, float b) = sector switch
        {
            0 => (value, t, p),
            1 => (q, value, p),
            2 => (p, value, t),
            3 => (p, q, value),
            4 => (t, p, value),
            _ => (value, p, q)
        };
        return Color.FromArgb(alpha, (byte)(r * 255f), (byte)(g * 255f), (byte)(b * 255f));
    }

    private static Color ToColor(WorldColor color)
    {
        return Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    private static string Shorten(string? value)
    {
        // Normalization and the MaxCharacters limit both come from the shared text-safety helper.
        return WorldTextSafety.NormalizeForRendering(value, MaxCharacters);
    }

    /// <summary>Resolves the live line's style, including its staged look (the section partition under the cursor).</summary>
    private WorldMvLyricsLineStyle StyleFor(WorldMvLyricsItemState item, in WorldMvLyricsLineInput line, string text, bool local)
    {
        LyricsStagingMap? staging = null;
        WorldMvLyricsPushedStyle? pushed = null;
        // Local items read staging state. Other items use only styles pushed through synced effect
        // or font values.
        if (local)
        {
            // One partition lookup per line, cached so an unchanged line pays nothing per frame.
            if (!stagingLatches.TryGetValue(item.ItemId, out StagingLatch? latch))
            {
                latch = new StagingLatch();
                stagingLatches[item.ItemId] = latch;
            }
            // The latch refreshes only when the line ordinal or text changes, so a staging change
            // in the middle of a line waits for the next line.
            if (latch.Ordinal != line.Ordinal || !string.Equals(latch.Text, text, StringComparison.Ordinal))
            {
                latch.Ordinal = line.Ordinal;
                latch.Text = text;
                latch.Map = LyricsStagingState.Current;
            }
            staging = latch.Map;
        }
        else if (item.SyncedEffect != null || item.SyncedFont != null)
        {
            pushed = new WorldMvLyricsPushedStyle(item.SyncedEffect, item.SyncedFont);
        }
        // Decide receives whichever of staging or pushed style was set; the other stays null.
        return WorldMvLyricsStyleRules.Decide(item, line, staging, WorldMvLyricsStyleRules.LiveCueOf(item, line.Ordinal), pushed);
    }

    /// <summary>Keeps the item's own face when a staged font is not installed on this machine.</summary>
    private string DrawableFont(WorldMvLyricsItemState item, string family)
    {
        // The item's own family is accepted without an availability check, comparing
        // case-insensitively.
        if (string.Equals(family, item.FontFamily, StringComparison.OrdinalIgnoreCase))
        {
            return family;
        }
        // Availability is looked up once per family name and cached in fontAvailability.
        if (!fontAvailability.TryGetValue(family, out bool usable))
        {
            usable = AppFonts.IsAvailable(family);
            fontAvailability[family] = usable;
        }
        return usable ? family : item.FontFamily;
    }

    /// <summary>How often the next-line face was decided afresh instead of being served from the per-item latch.</summary>
    public int NextLineFontDecideCount { get; private set; }

    internal string? NextLineFontOf(string itemId)
    {
        // Returns null until NextLineFamily has filled a valid latch for this item.
        return nextLineFonts.TryGetValue(itemId, out NextLineFontLatch? latch) && latch.Valid ? latch.Family : null;
    }

    private string NextLineFamily(WorldMvLyricsItemState item, in WorldDynamicItemContext context, string source, bool local)
    {
        // For local items with blank next lyrics the ordinal is -1, which also leaves the cue
        // null.
        int ordinal = local
            ? (string.IsNullOrWhiteSpace(context.NextLyrics) ? -1 : context.UpcomingLineOrdinal)
            : item.SyncedNextLineOrdinal;
        LyricsStagingMap? staging = local ? LyricsStagingState.Current : null;
        WorldMvLyricsCue? cue = ordinal >= 0 ? item.CueFor(ordinal) : null;
        string? pushedEffect = local ? null : item.SyncedNextEffect;
        string? pushedFont = local ? null : item.SyncedNextFont;
        string itemFont = item.CurrentSongFont;
        if (!nextLineFonts.TryGetValue(item.ItemId, out NextLineFontLatch? latch))
        {
            latch = new NextLineFontLatch();
            nextLineFonts[item.ItemId] = latch;
        }
        // Maps, cues and the hold are compared by reference, so a new object with equal content
        // still forces a fresh decision. Source is compared by reference first, then by ordinal
        // string comparison.
        if (latch.Valid && latch.Local == local && latch.Ordinal == ordinal
            && ReferenceEquals(latch.Map, staging) && ReferenceEquals(latch.Cue, cue)
            && ReferenceEquals(latch.AnyCue, item.Cue) && ReferenceEquals(latch.Hold, item.CueHold)
            && latch.Follow == item.FollowSong
            && string.Equals(latch.PushedFont, pushedFont, StringComparison.Ordinal)
            && string.Equals(latch.PushedEffect, pushedEffect, StringComparison.Ordinal)
            && string.Equals(latch.ItemFont, item.FontFamily, StringComparison.Ordinal)
            && string.Equals(latch.SongFont, itemFont, StringComparison.Ordinal)
            && (ReferenceEquals(latch.Source, source) || string.Equals(latch.Source, source, StringComparison.Ordinal)))
        {
            return latch.Family;
        }

        string text = Shorten(item.DisplayNextLine(source));
        double seconds = local
            ? WorldMvLyricsCatalog.AvailableSeconds(context.UpcomingLineStart, context.UpcomingLineEnd)
            : (item.SyncedNextLineSeconds > 0f ? item.SyncedNextLineSeconds : 4.0);
        var input = new WorldMvLyricsLineInput(ordinal, seconds, WorldMvLyricsCatalog.CountCharacters(text), WorldMvLyricsCatalog.IsVerticalFriendly(text), WorldBeatClock.Mood);

        // A pushed style is built only for remote items that carry at least one synced value.
        WorldMvLyricsPushedStyle? pushed = local || (pushedEffect == null && pushedFont == null)
            ? null
            : new WorldMvLyricsPushedStyle(pushedEffect, pushedFont);
        WorldMvLyricsLineStyle style = WorldMvLyricsStyleRules.Decide(
            item, input, staging, WorldMvLyricsStyleRules.LiveCueOf(item, ordinal), pushed);

        // Filter the staged face too: it must be drawable on this device.
        latch.Valid = true;
        latch.Local = local;
        latch.Source = source;
        latch.Ordinal = ordinal;
        latch.Map = staging;
        latch.Cue = cue;
        latch.AnyCue = item.Cue;
        latch.Hold = item.CueHold;
        latch.PushedEffect = pushedEffect;
        latch.PushedFont = pushedFont;
        latch.Follow = item.FollowSong;
        latch.ItemFont = item.FontFamily;
        latch.SongFont = itemFont;
        // The stored family has already been checked by DrawableFont, so later latch hits return a
        // face that can be drawn.
        latch.Family = DrawableFont(item, style.Font);
        // Counts only fresh decisions, not latch hits.
        ++NextLineFontDecideCount;
        return latch.Family;
    }

    private MvText Resolve(CanvasDrawingSession d, WorldMvLyricsItemState item, string text, Rect area, double seconds, long unixNowMs, string fontFamily)
    {
        string spec = ResolveFontSpec(item, fontFamily);
        // The active family is set before the cache check, so it changes even when a cached layout
        // is returned.
        FontRenderer.Instance.ActiveFamily = fontFamily;
        // The key joins the font spec, weight and style, so changing any of them forces a rebuild.
        string fontKey = $"{spec}|{(int)item.FontWeight}|{(int)item.FontStyle}";
        if (cache.TryGetValue(item.ItemId, out MvText? entry))
        {
            if (entry.Text == text && entry.FontKey == fontKey)
            {
                entry.TouchedMs = unixNowMs;
                // Within half a pixel of the laid-out size, the cached layout is reused as it is.
                if (Math.Abs(entry.AreaWidth - area.Width) < 0.5 && Math.Abs(entry.AreaHeight - area.Height) < 0.5)
                {
                    ++cacheHitCount;
                    entry.RequestedWidth = area.Width;
                    entry.RequestedHeight = area.Height;
                    return entry;
                }

                // The requested size and its time restart only when the request moves by half a
                // pixel or more, so during a continuous drag RequestedAtMs keeps moving.
                if (Math.Abs(entry.RequestedWidth - area.Width) >= 0.5
                    || Math.Abs(entry.RequestedHeight - area.Height) >= 0.5)
                {
                    entry.RequestedWidth = area.Width;
                    entry.RequestedHeight = area.Height;
                    entry.RequestedAtMs = unixNowMs;
                }

                double update = LayoutScale(entry, area);
                // While a resize has not settled for ResizeSettleMs, and the value from
                // LayoutScale stays between 0.4 and 2.5, the old layout is served instead of
                // rebuilding every frame.
                if (unixNowMs - entry.RequestedAtMs < ResizeSettleMs && update > 0.4 && update < 2.5)
                {
                    ++cacheHitCount;
                    return entry;
                }
            }
            ++cacheMissCount;
            cache.Remove(item.ItemId);
            // FirstSeenSeconds carries over when only the area changed, so the line keeps its
            // original start time.
            double firstSeen = entry.Text == text ? entry.FirstSeenSeconds : seconds;
            MvText? oldTrail;
            if (entry.Text != text)
            {
                // Text changed: retire any already settling older trail and keep the current one as the trail.
                if (entry.Previous != null)
                {
                    Retire(entry.Previous);
                    entry.Previous = null;
                }
                oldTrail = entry;
            }
            else
            {
                // Same text, changed area: keep the older settling visual and retire the current one.
                oldTrail = entry.Previous;
                entry.Previous = null;
                Retire(entry);
            }
            // The new layout takes over the item's cache slot and links the chosen trail as
            // Previous.
            MvText resized = Build(d, item, text, area, spec, fontKey, firstSeen, unixNowMs);
            resized.Previous = oldTrail;
            ++LayoutBuildCount;
            cache[item.ItemId] = resized;
            return resized;
        }
        ++cacheMissCount;
        MvText created = Build(d, item, text, area, spec, fontKey, seconds, unixNowMs);
        ++LayoutBuildCount;
        cache[item.ItemId] = created;
        return created;
    }
}
