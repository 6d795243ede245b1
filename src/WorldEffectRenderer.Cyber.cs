/*
 * Draws procedural scene effects with Win2D: DrawEffect sends a WorldEffectKind to its routine,
 * and each routine reads the scene rectangle, the parameters P0–P2, time, pulse, amount and seed
 * from a WorldEffectScene passed by in-reference. Per-element variety comes from hashing the scene
 * seed with element indices. Layouts therefore stay fixed between frames while time-driven phases
 * move them. Arc, Heart, VerticalFade, DrawCode and PointAlong are shared drawing and geometry
 * helpers. Heart saves the session's transform and blend, changes them, and restores both before
 * returning.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

sealed unsafe partial class WorldEffectRenderer
{
    /// <summary>
    /// Approximates an elliptical arc from angle a0 to a1 with `segments` straight chords, reusing
    /// each end point as the next start. For example, ten segments over a quarter turn gives chords
    /// of 9° each.
    /// </summary>
    static void Arc(CanvasDrawingSession d, float cx, float cy, float rx, float ry, float a0, float a1, Color c, float width, int segments)
    {
        // A fully transparent colour or a segment count below one draws nothing.
        if (c.A == 0 || segments < 1) return;
        float px = cx + rx * MathF.Cos(a0), py = cy + ry * MathF.Sin(a0);
        for (int s = 1; s <= segments; s++)
        {
            float t = a0 + (a1 - a0) * s / segments;
            float qx = cx + rx * MathF.Cos(t), qy = cy + ry * MathF.Sin(t);
            d.DrawLine(px, py, qx, qy, c, width);
            px = qx; py = qy;
        }
    }

    /// <summary>
    /// Builds a heart from two circles (the lobes) and a square turned 45° (the point), all in a
    /// local frame rotated by `rotation` and placed at (x, y). SourceOver is forced so the
    /// overlapping pieces do not brighten each other when the caller is drawing with Add blending.
    /// </summary>
    static void Heart(CanvasDrawingSession d, float x, float y, float size, float rotation, Color c)
    {
        if (c.A == 0 || size <= 0.3f) return;
        var t0 = d.Transform;
        var b = d.Blend;
        d.Blend = CanvasBlend.SourceOver;
        d.Transform = Matrix3x2.CreateRotation(rotation) * Matrix3x2.CreateTranslation(x, y) * t0;
        // For a square of side r rotated 45°, the midpoints of its two upper edges sit at
        // (±r/(2√2), −r/(2√2)), so circles of radius r/2 there span those edges exactly. For size
        // 10, r = 11.5 and off ≈ 4.07.
        float r = size * 1.15f, off = r / (2 * MathF.Sqrt(2f));
        d.FillCircle(-off, -off + size * 0.12f, r / 2, c);
        d.FillCircle( off, -off + size * 0.12f, r / 2, c);
        // Matrices apply left to right: the 45° turn, then the same 0.12·size downward shift the
        // circles got, then the heart's rotation and position, then the caller's transform.
        d.Transform = Matrix3x2.CreateRotation(MathF.PI / 4) * Matrix3x2.CreateTranslation(0, size * 0.12f)
                    * Matrix3x2.CreateRotation(rotation) * Matrix3x2.CreateTranslation(x, y) * t0;
        d.FillRectangle(-r / 2, -r / 2, r, r, c);
        // Restores the caller's transform and blend so later drawing is unaffected.
        d.Transform = t0;
        d.Blend = b;
    }

    /// <summary>
    /// Approximates a vertical alpha gradient with `steps` horizontal bands, sampling each band's
    /// alpha at its centre. With 12 steps, the first band uses 1/24 of the way from topAlpha to
    /// bottomAlpha. With zero steps the loop does not run.
    /// </summary>
    static void VerticalFade(CanvasDrawingSession d, in WorldEffectScene s, float x, float y, float w, float h, Color c,
        float topAlpha, float bottomAlpha, int steps)
    {
        if (h <= 0.5f || w <= 0.5f) return;
        float sh = h / steps;
        for (int i = 0; i < steps; i++)
        {
            float mid = (i + 0.5f) / steps;
            var col = A(s, c, Lerp(topAlpha, bottomAlpha, mid));
            // The extra 0.01 in height overlaps neighbouring bands so no hairline gaps show
            // between them.
            if (col.A != 0) d.FillRectangle(x, y + i * sh, w, sh + 0.01f, col);
        }
    }

    /// <summary>
    /// Kinds with no case here draw nothing. Rain and Downpour share one routine and differ only by
    /// its flag.
    /// </summary>
    static void DrawEffect(CanvasDrawingSession d, in WorldEffectScene s, WorldEffectKind effect)
    {
        switch (effect)
        {
            case WorldEffectKind.Twinkle: Twinkle(d, s); break;
            case WorldEffectKind.GlitterShower: GlitterShower(d, s); break;
            case WorldEffectKind.StarBurst: StarBurst(d, s); break;
            case WorldEffectKind.Bokeh: Bokeh(d, s); break;
            case WorldEffectKind.DiamondDust: DiamondDust(d, s); break;
            case WorldEffectKind.Halo: Halo(d, s); break;
            case WorldEffectKind.LensFlare: LensFlare(d, s); break;
            case WorldEffectKind.SparkleTrail: SparkleTrail(d, s); break;
            case WorldEffectKind.HeartFloat: HeartFloat(d, s); break;
            case WorldEffectKind.Prism: Prism(d, s); break;
            case WorldEffectKind.Confetti: Confetti(d, s); break;
            case WorldEffectKind.Embers: Embers(d, s); break;
            case WorldEffectKind.Fireworks: Fireworks(d, s); break;
            case WorldEffectKind.Bubbles: Bubbles(d, s); break;
            case WorldEffectKind.Fireflies: Fireflies(d, s); break;
            case WorldEffectKind.Fountain: Fountain(d, s); break;
            case WorldEffectKind.Vortex: Vortex(d, s); break;
            case WorldEffectKind.Shockwave: Shockwave(d, s); break;
            case WorldEffectKind.Warp: Warp(d, s); break;
            case WorldEffectKind.Petals: Petals(d, s); break;
            case WorldEffectKind.SpeedLines: SpeedLines(d, s); break;
            case WorldEffectKind.Notes: Notes(d, s); break;
            case WorldEffectKind.NeonGrid: NeonGrid(d, s); break;
            case WorldEffectKind.DigitalRain: DigitalRain(d, s); break;
            case WorldEffectKind.Circuit: Circuit(d, s); break;
            case WorldEffectKind.HexGrid: HexGrid(d, s); break;
            case WorldEffectKind.Glitch: Glitch(d, s); break;
            case WorldEffectKind.Hud: Hud(d, s); break;
            case WorldEffectKind.DataStream: DataStream(d, s); break;
            case WorldEffectKind.LaserScan: LaserScan(d, s); break;
            case WorldEffectKind.WireTunnel: WireTunnel(d, s); break;
            case WorldEffectKind.Equalizer: Equalizer(d, s); break;
            case WorldEffectKind.Radar: Radar(d, s); break;
            case WorldEffectKind.Kaleidoscope: Kaleidoscope(d, s); break;
            case WorldEffectKind.Strobe: Strobe(d, s); break;
            case WorldEffectKind.PulseRings: PulseRings(d, s); break;
            case WorldEffectKind.SpinShapes: SpinShapes(d, s); break;
            case WorldEffectKind.Stripes: Stripes(d, s); break;
            case WorldEffectKind.Checker: Checker(d, s); break;
            case WorldEffectKind.Sunburst: Sunburst(d, s); break;
            case WorldEffectKind.LaserShow: LaserShow(d, s); break;
            case WorldEffectKind.Moire: Moire(d, s); break;
            case WorldEffectKind.ZoomBoxes: ZoomBoxes(d, s); break;
            case WorldEffectKind.Lissajous: Lissajous(d, s); break;
            case WorldEffectKind.ColorWash: ColorWash(d, s); break;
            case WorldEffectKind.StarrySky: StarrySky(d, s); break;
            case WorldEffectKind.ShootingStars: ShootingStars(d, s); break;
            case WorldEffectKind.MilkyWay: MilkyWay(d, s); break;
            case WorldEffectKind.Constellation: Constellation(d, s); break;
            case WorldEffectKind.Moon: Moon(d, s); break;
            case WorldEffectKind.Aurora: Aurora(d, s); break;
            case WorldEffectKind.StarDrift: StarDrift(d, s); break;
            case WorldEffectKind.Galaxy: Galaxy(d, s); break;
            case WorldEffectKind.SunRays: SunRays(d, s); break;
            case WorldEffectKind.Lanterns: Lanterns(d, s); break;
            case WorldEffectKind.Rain: Rain(d, s, false); break;
            case WorldEffectKind.Downpour: Rain(d, s, true); break;
            case WorldEffectKind.Snow: Snow(d, s); break;
            case WorldEffectKind.Blizzard: Blizzard(d, s); break;
            case WorldEffectKind.Thunder: Thunder(d, s); break;
            case WorldEffectKind.Clouds: Clouds(d, s); break;
            case WorldEffectKind.Fog: Fog(d, s); break;
            case WorldEffectKind.Rainbow: Rainbow(d, s); break;
            case WorldEffectKind.Leaves: Leaves(d, s); break;
            case WorldEffectKind.Feathers: Feathers(d, s); break;
            case WorldEffectKind.Meteor: Meteor(d, s); break;
            case WorldEffectKind.Explosions: Explosions(d, s); break;
            case WorldEffectKind.MirrorBall: MirrorBall(d, s); break;
            case WorldEffectKind.Tarai: Tarai(d, s); break;
            case WorldEffectKind.Sea: Sea(d, s); break;
            case WorldEffectKind.VjTunnel: VjTunnel(d, s); break;
            case WorldEffectKind.Waveform: Waveform(d, s); break;
            case WorldEffectKind.SpectrumRing: SpectrumRing(d, s); break;
            case WorldEffectKind.Candy: Candy(d, s); break;
            case WorldEffectKind.Ribbons: Ribbons(d, s); break;
            case WorldEffectKind.Penlights: Penlights(d, s); break;
            case WorldEffectKind.ShapePop: ShapePop(d, s); break;
            case WorldEffectKind.LineSweep: LineSweep(d, s); break;
            case WorldEffectKind.DotWave: DotWave(d, s); break;
            case WorldEffectKind.ArcRings: ArcRings(d, s); break;
            case WorldEffectKind.ShapeBurst: ShapeBurst(d, s); break;
            case WorldEffectKind.Squiggles: Squiggles(d, s); break;
            case WorldEffectKind.TileFlip: TileFlip(d, s); break;
            case WorldEffectKind.Orbits: Orbits(d, s); break;
            case WorldEffectKind.GeoFloat: GeoFloat(d, s); break;
            case WorldEffectKind.WireSolids: WireSolids(d, s); break;
            case WorldEffectKind.Plexus: Plexus(d, s); break;
            case WorldEffectKind.Formation: Formation(d, s); break;
        }
    }

    /// <summary>
    /// P0 places the horizon as a percentage of height, P1 of at least 0.5 turns on the sun, and P2
    /// sets the number of verticals on each side (2 to 60). Layers go back to front: sky fade, sun,
    /// converging verticals, receding horizontals, then the horizon line.
    /// </summary>
    static void NeonGrid(CanvasDrawingSession d, in WorldEffectScene s)
    {
        float horizon = s.Y + s.H * s.P0 / 100;
        bool sun = s.P1 >= 0.5f;
        int verticals = Math.Clamp((int)s.P2, 2, 60);
        var mint = Pick(s, 1);
        var blue = Pick(s, 0);

        // The fade covers the 28% of height just above the horizon, clear at the top and strongest
        // at the horizon.
        VerticalFade(d, s, s.X, horizon - s.H * .28f, s.W, s.H * .28f, blue, 0, .2f + .1f * s.Pulse, 12);

        if (sun)
        {
            // The radius is 20% of the smaller side, swelling by up to 4% with the pulse and
            // scaled by Sz/U.
            float r = MathF.Min(s.W, s.H) * .2f * (1 + .04f * s.Pulse) * (s.Sz / s.U);
            float cyS = horizon - r * .55f;
            Glow(d, s, s.CX, cyS, r * 1.7f, Pick(s, 2), .35f, 6);
            float slot = r * 2 / 40;
            // The sprite path is tried first. The 40 striped slices below run only when SynthSun
            // returns false.
            bool baked = SynthSun(d, s, s.CX, cyS, r, Pick(s, 2), blue);
            for (int i = 0; !baked && i < 40; i++)
            {
                float y = cyS - r + (i + .5f) * slot;
                if (y > horizon) break;
                // Lower slices are dropped in a pattern whose gaps widen downward. With k = i −
                // 20, slice k = 4 is skipped, then 8, 9, 12 and 13, then 16 to 18.
                if (i > 20 && (i - 20) % 4 < 1 + (i - 20) / 8) continue;
                // The slice half-width follows the circle equation at that height; the Max(0, …)
                // guards against a negative value under the root.
                float dy = y - cyS, hw = MathF.Sqrt(MathF.Max(0, r * r - dy * dy));
                d.FillRectangle(s.CX - hw, y - slot / 2, hw * 2, slot + .3f,
                    A(s, Mix(Pick(s, 2), blue, i / 40f), 0.9f));
            }
        }

        for (int i = -verticals; i <= verticals; i++)
        {
            // There are 2·verticals + 1 lines. Bottom ends spread to 1.4·W on each side of centre,
            // and top ends are pulled to 2% of that offset, so all lines meet near the centre of
            // the horizon.
            float bx = s.CX + i / (float)verticals * s.W * 1.4f;
            Line(d, s.CX + (bx - s.CX) * .02f, horizon, bx, s.Bottom, A(s, mint, .5f), 1.5f * s.U, false);
        }

        float speed = Ph(s, .25);
        for (int i = 0; i < 14; i++)
        {
            // Each of the 14 lines cycles z from 0 to 1. Raising z to the power 2.4 bunches lines
            // near the horizon and spreads them toward the bottom, which gives perspective. Alpha
            // and width grow with z.
            float z = Frac(i / 14f + speed / 14 * 4), y = horizon + (s.Bottom - horizon) * MathF.Pow(z, 2.4f);
            float a = (.15f + .65f * z) * (1 + s.Pulse * .6f);
            Line(d, s.X, y, s.Right, y, A(s, mint, a), (1 + 2.5f * z) * s.U);
        }
        // A wide faint stroke under a thin bright one makes the horizon glow.
        Line(d, s.X, horizon, s.Right, horizon, A(s, blue, 0.25f), 10 * s.U);
        Line(d, s.X, horizon, s.Right, horizon, A(s, blue, 0.9f), 2.5f * s.U);
    }

    /// <summary>
    /// Draws the sun as two layers of the "fx.synth.sun" sprite into a square-wide rectangle whose
    /// height is scaled by 400/512. The first layer is chosen by whether the session uses Add
    /// blending, and the second is tinted with the bottom colour. It returns false, having drawn
    /// nothing of its own, when the first SpritePanel call fails.
    /// </summary>
    static bool SynthSun(CanvasDrawingSession d, in WorldEffectScene s,
        float cx, float cy, float radius, Color top, Color bottom)
    {
        const float AspectY = 400f / 512f;
        const string Key = "fx.synth.sun";
        var dest = new Rect(cx - radius, cy - radius, radius * 2, radius * 2 * AspectY);

        bool additive = d.Blend == CanvasBlend.Add;
        if (!SpritePanel(d, s, Key, additive ? 1 : 0, 3, dest, top, 0.9f)) return false;

        SpritePanel(d, s, Key, 2, 3, dest, bottom, 0.9f);
        return true;
    }

    /// <summary>
    /// Cells are P0·Sz pixels (at least 4), the speed factor is P1/100 (at least 0.25), and there
    /// are at most 240 columns. A column is active only when its hash is at or below the density.
    /// Each active column's head moves through rows + tail positions, so the whole trail can leave
    /// the bottom before the cycle repeats.
    /// </summary>
    static void DigitalRain(CanvasDrawingSession d, in WorldEffectScene s)
    {
        float cell = MathF.Max(4, s.P0 * s.Sz), speedMul = MathF.Max(.25f, s.P1 / 100f);
        int cols = Math.Clamp((int)MathF.Ceiling(s.W / cell), 1, 240), rowsN = Math.Max(1, (int)(s.H / cell));
        float density = Math.Clamp(.45f * s.Amount, .1f, 1), gap = MathF.Max(.8f, cell * .16f);
        var head = Whiten(Pick(s, 0), .8f);
        for (int col = 0; col < cols; col++)
        {
            if (Hash(s.Seed, col, 9) > density) continue;
            float speed = (.6f + .8f * Hash(s.Seed, col, 1)) * speedMul;
            float cycle = (5 + 4 * Hash(s.Seed, col, 2)) / speed, head0 = Life(s, col, cycle, 3);
            if (!Emitted(s, col, cycle, 3)) continue;
            long generation = Generation(s, col, cycle, 3);
            // The tail length, 8 to 21 cells, is rehashed for each generation, so consecutive
            // drops in one column differ.
            int tail = 8 + (int)(14 * Hash(s.Seed, Key(col, generation), 4));
            float heady = head0 * (rowsN + tail), x = s.X + col * cell;
            // Glyphs change three times per unit of s.T. Each cell also adds a hashed offset of up
            // to 7 ticks, so neighbouring cells do not switch together.
            long tick = (long)Math.Floor(s.T * 3);
            for (int k = 0; k < tail; k++)
            {
                int r = (int)heady - k;
                // Trail cells above the top row or below row rowsN are skipped.
                if (r < 0 || r > rowsN) continue;
                float y = s.Y + r * cell;
                // The head is drawn at full strength. With a tail of 10, cell k = 5 fades to
                // (0.5)^1.3 · 0.8 ≈ 0.33.
                float fade = k == 0 ? 1 : MathF.Pow(1 - k / (float)tail, 1.3f) * .8f;
                var fill = k == 0 ? head : Mix(Pick(s, 0), Pick(s, 2), k / (float)tail);
                int code = Key(col * 131 + r,
                    tick + (long)(Hash(s.Seed, col * 131 + r, 5) * 7));
                DrawCode(d, x + cell * .18f, y + cell * .1f, cell * .64f, cell * .8f,
                    (uint)code, A(s, fill, fade));
            }
        }
    }

    /// <summary>
    /// Draws a blocky glyph from the low nine bits, stopping after four set bits. Bits 0–2 are top,
    /// middle and bottom bars. Bits 3–5 are left, centre and right strokes over the upper 55% of
    /// the cell, and bits 6–8 are the same strokes over the lower 55%. For example, 0b1011 gives
    /// top bar, middle bar and upper-left stroke.
    /// </summary>
    static void DrawCode(CanvasDrawingSession d, float x, float y, float w, float h, uint bits, Color c)
    {
        if (c.A == 0) return;
        float th = MathF.Max(.8f, w * .16f);
        int on = 0;
        for (int i = 0; i < 9 && on < 4; i++)
            if (((bits >> i) & 1) != 0)
            {
                on++;
                if (i < 3) d.FillRectangle(x, y + i * (h - th) / 2, w, th, c);
                else if (i < 6) d.FillRectangle(x + (i - 3) * (w - th) / 2, y, th, h * .55f, c);
                else d.FillRectangle(x + (i - 6) * (w - th) / 2, y + h * .45f, th, h * .55f, c);
            }
        // With no set bits among the nine, a single centre stroke keeps the cell from being blank.
        if (on == 0) d.FillRectangle(x + w / 2 - th / 2, y, th, h, c);
    }

    /// <summary>
    /// Each of m traces starts on a grid snapped to P0·U (at least 8) and takes five moves. Each
    /// move turns by −1, 0 or +1 of eight 45° directions and runs a whole number of grid steps. P1
    /// sets 1 to 6 signals travelling along each trace.
    /// </summary>
    static void Circuit(CanvasDrawingSession d, in WorldEffectScene s)
    {
        float grid = MathF.Max(8, s.P0 * s.U);
        int signals = Math.Clamp((int)s.P1, 1, 6);
        int m = Count(s, 26, 80);
        Span<Vector2> p = stackalloc Vector2[6];
        var tint = Pick(s, 0);
        for (int i = 0; i < m; i++)
        {
            p[0] = new Vector2(
                MathF.Floor(Hash(s.Seed, i, 1) * s.W / grid) * grid + s.X,
                MathF.Floor(Hash(s.Seed, i, 2) * s.H / grid) * grid + s.Y);
            int dir = (int)(Hash(s.Seed, i, 3) * 8);
            float len = 0;
            for (int n = 1; n < p.Length; n++)
            {
                // Adding 8 before the modulo keeps the direction non-negative. From direction 0, a
                // −1 turn gives (0 − 1 + 8) % 8 = 7.
                dir = (dir + (int)(Hash(s.Seed, i, n + 10) * 3) - 1 + 8) % 8;
                float steps = 2 + MathF.Floor(Hash(s.Seed, i, n + 20) * 5);
                // Direction 0 points right, and the index grows clockwise with y pointing down: 2
                // is down, 4 is left, 6 is up.
                int dx = dir is 0 or 1 or 7 ? 1 : dir is 3 or 4 or 5 ? -1 : 0;
                int dy = dir is 1 or 2 or 3 ? 1 : dir is 5 or 6 or 7 ? -1 : 0;
                p[n] = p[n - 1] + new Vector2(dx, dy) * steps * grid;
                // The total path length sets how far signals travel before wrapping.
                len += Vector2.Distance(p[n - 1], p[n]);
            }
            for (int n = 1; n < p.Length; n++)
                Line(d, p[n - 1].X, p[n - 1].Y, p[n].X, p[n].Y, A(s, tint, .22f), 2 * s.U, false);
            Dot(d, p[0].X, p[0].Y, 3.5f * s.U, A(s, tint, .6f + s.Pulse * .4f));
            d.DrawCircle(p[^1].X, p[^1].Y, 5 * s.U, A(s, tint, .6f + s.Pulse * .4f), 1.5f * s.U);
            var signal = Pick(s, i % 2 + 1);
            for (int n = 0; n < signals; n++)
            {
                // Signals are spaced an equal fraction of the length apart. Each draws six dots
                // trailing 0.35 grid cells apart, fading and shrinking, with a glow only on the
                // lead dot. Trailing offsets below zero stay at the trace start.
                float offset = Frac(Ph(s, .12 + .1 * Hash(s.Seed, i, 7)) + n / (float)signals) * len;
                for (int step = 0; step < 6; step++)
                {
                    var q = PointAlong(p, offset - step * grid * .35f);
                    float a = 1 - step / 6f;
                    if (step == 0) Glow(d, s, q.X, q.Y, 14 * s.Sz, signal, .7f, 3);
                    Dot(d, q.X, q.Y, (2.6f - step * .3f) * s.Sz, A(s, Whiten(signal, .4f), a));
                }
            }
        }
    }

    /// <summary>
    /// Returns the point at the given distance along a polyline. Distances at or below zero give
    /// the first point, and distances past the end give the last point. Zero-length segments are
    /// passed over. For (0,0), (10,0), (10,10) and distance 15, ten units are used by the first
    /// segment and the result is (10,5).
    /// </summary>
    static Vector2 PointAlong(ReadOnlySpan<Vector2> points, float distance)
    {
        if (distance <= 0) return points[0];

        for (int i = 1; i < points.Length; i++)
        {
            float length = Vector2.Distance(points[i - 1], points[i]);
            if (distance <= length && length > 0) return Vector2.Lerp(points[i - 1], points[i], distance / length);
            distance -= length;
        }
        return points[^1];
    }

    /// <summary>
    /// P0 sets the hex radius and P1 the animation mode. Cells use pointy-top spacing, √3·size
    /// across and 1.5·size down, with odd rows shifted half a cell. Two extra rows and columns
    /// cover the edges.
    /// </summary>
    static void HexGrid(CanvasDrawingSession d, in WorldEffectScene s)
    {
        float size = MathF.Max(6, s.P0 * s.U);
        int mode = (int)s.P1;
        while (s.W / (size * 1.732f) * (s.H / (size * 1.5f)) > 900) size *= 1.2f;
        float dx = size * 1.732f, dy = size * 1.5f;
        int colsN = (int)(s.W / dx) + 2, rowsN = (int)(s.H / dy) + 2;
        float maxr = MathF.Sqrt(s.W * s.W + s.H * s.H) / 2;
        // The sweep starts two cells left of the area and travels W + 4 cells, so it enters and
        // leaves off-screen.
        float sweep = s.X + Ph(s, .125) * (s.W + dx * 4) - dx * 2;
        for (int row = 0; row < rowsN; row++)
            for (int col = 0; col < colsN; col++)
            {
                float x = s.X + col * dx + (row % 2 == 1 ? dx / 2 : 0), y = s.Y + row * dy;
                // Multiplying the row by 1009 gives each cell a distinct seed as long as there are
                // fewer than 1009 columns.
                int seed = row * 1009 + col;
                // Mode 0 sends rings out from the centre, with a wavelength of 35% of the
                // half-diagonal; the fourth power narrows them into bright bands. Mode 1 blinks
                // cells individually, and cells whose hash is 0.35 or more are damped to 15%. Any
                // other mode lights a Gaussian band about 8% of W wide around the sweep.
                float v = mode switch
                {
                    0 => MathF.Pow(.5f + .5f * MathF.Cos(MathF.PI * 2 * (
                        MathF.Sqrt((x - s.CX) * (x - s.CX) + (y - s.CY) * (y - s.CY)) / (maxr * .35f) - Ph(s, .25))), 4),
                    1 => MathF.Pow(Bell(Life(s, seed, 2 + 2 * Hash(s.Seed, seed, 1), 2)), 3)
                         * (Hash(s.Seed, seed, 3) < .35f ? 1 : .15f),
                    _ => MathF.Exp(-((x - sweep) / (s.W * .08f)) * ((x - sweep) / (s.W * .08f)))
                };
                var c = Blend3(s, v * .5f + Hash(s.Seed, seed, 4) * .2f);
                Polygon(d, x, y, size * .92f, 6, -MathF.PI / 2, A(s, c, .12f + .75f * v + s.Pulse * .15f), 1.4f * s.U);
                // Only cells above half strength get a soft inner fill, which grows from zero as v
                // passes 0.5.
                if (v > .5f) d.FillCircle(x, y, size * .55f, A(s, c, (v - .5f) * .3f));
            }
    }

    /// <summary>
    /// P0 is intensity in percent, P2 of at least 0.5 splits each bar into two offset coloured
    /// copies plus a white highlight, and P1 of at least 0.5 adds scanlines and a rolling band.
    /// Hash keys include a tick that advances four times per unit of s.T, so the layout jumps
    /// rather than moving smoothly.
    /// </summary>
    static void Glitch(CanvasDrawingSession d, in WorldEffectScene s)
    {
        float intensity = s.P0 / 100, offset = s.P1, slice = s.P2;
        long tick = (long)Math.Floor(s.T * 4);
        int m = Math.Max(1, (int)(Count(s, 34, 90) * (.3f + intensity)));
        var white = Color.FromArgb(255, 255, 255, 255);
        for (int i = 0; i < m; i++)
        {
            int k = Key(i, tick);
            if (Hash(s.Seed, k, 1) > .3f + .5f * intensity + s.Pulse * .3f) continue;
            // Squaring one hash biases bar heights toward the thin end of the 4 to 48 U range.
            float y = s.Y + Hash(s.Seed, k, 2) * s.H,
                  h = s.U * (4 + 44 * Hash(s.Seed, k, 3) * Hash(s.Seed, k, 3)),
                  x = s.X + Hash(s.Seed, k, 4) * s.W * .85f, wd = s.W * (.05f + .45f * Hash(s.Seed, k, 5)),
                  off = s.U * (6 + 18 * Hash(s.Seed, k, 6)) * (.3f + intensity);
            if (slice >= .5f)
            {
                d.FillRectangle(x - off, y, wd, h, A(s, Pick(s, 0), .35f));
                d.FillRectangle(x + off, y, wd, h, A(s, Pick(s, 1), .35f));
                d.FillRectangle(x, y, wd, h * .6f, A(s, white, .16f));
            }
            else d.FillRectangle(x, y, wd, h, A(s, Pick(s, i), .4f));
        }
        int chips = (int)(40 * intensity * s.Amount);
        for (int i = 0; i < chips; i++)
        {
            // Chips hash with indices offset by 5000, so their positions differ from the bar
            // positions at the same index.
            int k = Key(i + 5000, tick);
            float sz = s.U * (2 + 5 * Hash(s.Seed, k, 1));
            d.FillRectangle(s.X + Hash(s.Seed, k, 2) * s.W, s.Y + Hash(s.Seed, k, 3) * s.H, sz, sz,
                A(s, Pick(s, i), .5f));
        }
        // The tick is masked to a non-negative int before being used as a hash index. The chance
        // of a full-width flash line rises with intensity and pulse.
        if (Hash(s.Seed, (int)(tick & int.MaxValue), 7) < .3f * intensity + s.Pulse * .3f)
            d.FillRectangle(s.X, s.Y + Hash(s.Seed, (int)(tick & int.MaxValue), 8) * s.H, s.W, 2 * s.U,
                A(s, white, .5f));
        if (offset >= .5f)
        {
            float scan = MathF.Max(3, 4 * s.U);
            var tint = A(s, Pick(s, 1), .05f);
            // Scanlines repeat every max(3, 4·U) pixels, each filling 30% of its period.
            for (float y = s.Y; y < s.Bottom; y += scan) d.FillRectangle(s.X, y, s.W, scan * .3f, tint);
            float by = s.Y + Ph(s, .125) * s.H;
            d.FillRectangle(s.X, by, s.W, 18 * s.U, A(s, white, .05f));
        }
    }

    /// <summary>
    /// P0 gives 1 to 8 rings, and P1 of at least 0.5 adds a crosshair. R is 48% of the smaller
    /// side, capped at Sz·470. With 4 rings, the radii are 0.5125, 0.675, 0.8375 and 1.0 of R.
    /// </summary>
    static void Hud(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int rings = Math.Clamp((int)s.P0, 1, 8);
        bool crosshair = s.P1 >= .5f;
        float cx = s.CX, cy = s.CY, R = MathF.Min(MathF.Min(s.W, s.H) * .48f, s.Sz * 470);
        for (int i = 1; i <= rings; i++)
        {
            float r = R * (.35f + .65f * i / rings);
            // Each ring has 3 plus a hashed count of segments, with gaps of 20% to 55% of each
            // slot. Neighbouring rings turn in opposite directions at hashed rates.
            int seg = 3 + (int)(Hash(s.Seed, i, 1) * 7);
            float dir = i % 2 == 0 ? 1 : -1;
            float base_ = Ph(s, dir * (.02 + .03 * Hash(s.Seed, i, 2))) * MathF.PI * 2;
            float gap = .2f + .35f * Hash(s.Seed, i, 3);
            var c = Pick(s, i % 2 != 0 ? 1 : 0);
            for (int j = 0; j < seg; j++)
            {
                float a0 = base_ + j * MathF.PI * 2 / seg;
                Arc(d, cx, cy, r, r, a0, a0 + MathF.PI * 2 / seg * (1 - gap),
                    A(s, c, .65f + s.Pulse * .3f), (i == rings ? 3 : 1.6f) * s.U, 10);
            }
            // Tick marks go on the second-to-last ring, or on the only ring. Every fifth mark is
            // longer, and all point inward.
            if (i == rings - 1 || rings == 1)
                for (int t = 0; t < 60; t++)
                {
                    float ta = t * MathF.PI * 2 / 60 + base_ * .3f,
                          th = (t % 5 == 0 ? 12 : 5) * s.U;
                    float cosv = MathF.Cos(ta), sinv = MathF.Sin(ta);
                    Line(d, cx + cosv * r, cy + sinv * r,
                        cx + cosv * (r - th), cy + sinv * (r - th),
                        A(s, c, .5f), 1.2f * s.U, false);
                }
        }
        // A 0.6-radian sweep arc runs just outside R.
        float span = Ph(s, .25) * MathF.PI * 2;
        Arc(d, cx, cy, R * 1.03f, R * 1.03f, span, span + .6f, A(s, Pick(s, 2), .85f), 4 * s.U, 12);
        // Five readout bars sit right of centre. The sign of Sn with a per-bar hash decides
        // whether each bar shows bright or dim.
        for (int t = 0; t < 5; t++)
            d.FillRectangle(cx + R * .12f, cy - R * .16f + t * R * .06f,
                R * (.08f + .12f * Hash(s.Seed, t, 10)), R * .025f,
                A(s, Pick(s, 1), Sn(s, 1 + .37 * t, Hash(s.Seed, t, 9)) > 0 ? .7f : .15f));
        if (!crosshair) return;
        // Each crosshair arm starts 7% of R from the centre, leaving an open gap around the centre
        // dot.
        float arm = R * (.25f + .04f * s.Pulse);
        var white = Pick(s, 0);
        Line(d, cx - arm, cy, cx - R * .07f, cy, A(s, white, .8f), 1.6f * s.U);
        Line(d, cx + R * .07f, cy, cx + arm, cy, A(s, white, .8f), 1.6f * s.U);
        Line(d, cx, cy - arm, cx, cy - R * .07f, A(s, white, .8f), 1.6f * s.U);
        Line(d, cx, cy + R * .07f, cx, cy + arm, A(s, white, .8f), 1.6f * s.U);
        Dot(d, cx, cy, 3 * s.U, A(s, Whiten(white, .5f), 1));
    }

    /// <summary>
    /// P0 of 0 gives every lane a positive rate, 1 a negative rate, and any other value alternates,
    /// starting positive on even lanes. P1 gives 1 to 80 lanes. Each lane carries 2 to 40 packets,
    /// scaled by Amount and by width relative to 1920 (never below half); Amount 1 at width 1920
    /// gives 9.
    /// </summary>
    static void DataStream(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int dir = (int)s.P0;
        int lanes = Math.Clamp((int)s.P1, 1, 80);
        float laneH = s.H / lanes;
        int m = Math.Clamp((int)(7 * s.Amount * MathF.Max(.5f, s.W / 1920)) + 2, 2, 40);
        for (int lane = 0; lane < lanes; lane++)
        {
            float y = s.Y + (lane + .5f) * laneH;
            int d1 = dir == 1 ? -1 : dir == 0 ? 1 : lane % 2 == 0 ? 1 : -1;
            double t = (.5 + Hash(s.Seed, lane, 1)) / 8 * d1;
            Line(d, s.X, y, s.Right, y, A(s, Pick(s, lane), .08f), 1 * s.U);
            float thick = MathF.Min(laneH * .35f, 10 * s.U);
            for (int k = 0; k < m; k++)
            {
                // Multiplying the lane by 97 keeps packet hash indices distinct, because a lane
                // never has more than 40 packets.
                int j = lane * 97 + k;
                float prog = Ph(s, t, Hash(s.Seed, j, 2));
                // Progress is mapped from 10% left of the area to 10% past its right edge, so
                // packets appear and vanish off-screen.
                float x = s.X + prog * s.W * 1.2f - s.W * .1f;
                float len = s.Sz * (10 + 60 * Hash(s.Seed, j, 3));
                var c = Pick(s, lane + k);
                bool sheen = Hash(s.Seed, j, 4) < .15f;
                d.FillRectangle(x - len / 2, y - thick / 2, len, thick, A(s, c, sheen ? .9f : .5f));
                // A faint half-height ghost sits one packet length behind, on the side set by the
                // lane's direction sign.
                d.FillRectangle(x - len / 2 - d1 * len, y - thick / 4, len, thick / 2,
                    A(s, c, .15f));
                // About 15% of packets, chosen by hash, are drawn brighter and given a pulsing
                // glow.
                if (sheen) Glow(d, s, x, y, len * .8f, c, .25f + s.Pulse * .3f, 3);
            }
        }
    }
}
