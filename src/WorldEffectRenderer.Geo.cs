/*
 * Draws three time-driven effects from a WorldEffectScene onto a Win2D drawing session: outline
 * shapes that burst on a flash interval, squiggle strokes that draw in and retract along a sampled
 * path, and a tile grid that flips in a cascade. Every position, shape and colour comes from Hash
 * calls keyed by the scene seed and an event or generation number, so the same time and seed
 * always redraw the same frame. ShapeBurst and TileFlip turn a setting into a fallback the same
 * way before calling SafeFlashInterval. Any transform or blend change is restored before
 * returning.
 */
using Windows.UI;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;

namespace PribeZa;

internal sealed partial class WorldEffectRenderer
{
    // Expanding shape rings that burst out at each flash interval. shape-burst
    private static void ShapeBurst(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // Each burst stays visible for 1.6 time units after its event time.
        const float life = 1.6f;
        // P0 of 0 maps to 1, 1 maps to 2, and any other value maps to 4, passed as the fallback to
        // SafeFlashInterval.
        int fallback = s.P0 == 0f ? 1 : s.P0 == 1f ? 2 : 4;
        double interval = SafeFlashInterval(s, fallback, 0.34);
        int count = Math.Clamp((int)s.P1, 1, 6);
        int shapeSetting = (int)s.P2;
        float size = s.P3 / 100f;
        float max = MathF.Min(s.W, s.H) * 0.40f * size;
        // Index of the latest event at or before T; for T = 2.5 and interval 0.5 this is 5.
        long ev = (long)Math.Floor(s.T / interval);
        // Walks back over recent events, oldest first, so newer bursts paint on top. The start age
        // is ceil(life/interval)+1 capped at 6, minus one; with interval 0.5 that is ceil(3.2)+1 =
        // 5, giving ages 4 down to 0.
        for (int age = Math.Min(6, (int)Math.Ceiling(life / interval) + 1) - 1; age >= 0; age--)
        {
            long emitted = ev - age;
            double eventTime = emitted * interval;
            float born = (float)(s.T - eventTime);
            // born is the time since that event; future events, finished events and events
            // EventEmitted rejects draw nothing.
            if (born < 0f || born >= life || !EventEmitted(s, eventTime))
                continue;
            float u = born / life;
            for (int slot = 0; slot < count; slot++)
            {
                // Key mixes the slot, offset by 41, with the event number, so each burst in each
                // event gets its own hash values.
                int idx = Key(41 + slot, emitted);
                // A single burst sits at the scene centre at full size; several bursts are
                // scattered at hashed positions inset 15% from the edges, with hashed smaller
                // sizes.
                bool centered = count == 1;
                float x = centered ? s.CX : s.X + (0.15f + 0.7f * Hash(s.Seed, idx, 1)) * s.W;
                float y = centered ? s.CY : s.Y + (0.15f + 0.7f * Hash(s.Seed, idx, 2)) * s.H;
                float scale = max * (centered ? 1f : 0.55f + 0.45f * Hash(s.Seed, idx, 3));
                // The inner edge eases 0.16 of the life behind the outer, so diff, the stroke
                // width, grows and then thins as inner catches up; at u = 0.5 inner uses
                // (0.5-0.16)/0.84 ≈ 0.40.
                float outer = EaseOut(u) * scale;
                float inner = EaseOut((u - 0.16f) / 0.84f) * scale;
                float diff = outer - inner;
                Color c = A(s, Pick(s, idx), 1f);
                // For the first quarter of the life, a filled core shrinks from 10% of scale to
                // zero.
                if (u < 0.25f)
                    d.FillCircle(x, y, scale * 0.1f * (1f - u / 0.25f), c);
                // Rings thinner than half a unit are skipped, though the core above may already be
                // drawn.
                if (diff < 0.5f)
                    continue;
                float mid = (outer + inner) / 2f;
                // shapeSetting 4 hashes a shape per burst; 0 draws a circle, 1 a square, 2 a
                // square turned 45°, and anything else a triangle.
                int shape = shapeSetting == 4 ? (int)(Hash(s.Seed, idx, 4) * 4f) : shapeSetting;
                float rotation = Hash(s.Seed, idx, 5) * MathF.Tau + Signed(s.Seed, idx, 6) * u * 0.8f;
                if (shape == 0)
                    d.DrawCircle(x, y, mid, c, diff);
                else if (shape == 1 || shape == 2)
                {
                    Matrix3x2 saved = d.Transform;
                    // Rotates about the origin, then moves to the burst point, composed with the
                    // caller's transform, so the square below can be drawn centred on (0, 0).
                    d.Transform = Matrix3x2.CreateRotation(rotation + (shape == 2 ? MathF.PI / 4f : 0f)) * Matrix3x2.CreateTranslation(x, y) * saved;
                    float half = mid * 0.88f;
                    d.DrawRectangle(-half, -half, half * 2f, half * 2f, c, diff);
                    d.Transform = saved;
                }
                else
                    RoundPolygon(d, x, y, mid, 3, rotation, c, diff);
            }
        }
    }

    // Squiggle paths that draw themselves in and then retract. squiggles
    private static void Squiggles(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int count = Count(s, s.P0, 30);
        int shapeSetting = (int)s.P1;
        float width = s.Sz * 9f * (s.P2 / 100f);
        const int samples = 25;
        // One stack buffer is reused for every squiggle; all 25 samples are rewritten before each
        // use.
        Span<Vector2> path = stackalloc Vector2[samples];
        for (int index = 0; index < count; index++)
        {
            // cycle and generation use the same index, duration and argument. A new generation
            // gives a new key, so each run hashes a fresh position, size, tilt and shape.
            float cycle = Life(s, index, 4f, 3);
            long generation = Generation(s, index, 4f, 3);
            int key = Key(index, generation);
            float x = s.X + (0.08f + 0.84f * Hash(s.Seed, key, 1)) * s.W;
            // The anchor drifts upward by cycle · Sz · 24 as the cycle advances.
            float y = s.Y + (0.1f + 0.8f * Hash(s.Seed, key, 2)) * s.H - cycle * s.Sz * 24f;
            float wave = s.Sz * (260f + 160f * Hash(s.Seed, key, 3));
            float tilt = Signed(s.Seed, key, 4) * 0.7f;
            // Setting 0 hashes a shape per squiggle; otherwise the setting minus 1 selects 0
            // zigzag, 1 sine, or anything else a widening spiral.
            int shape = shapeSetting == 0 ? (int)(Hash(s.Seed, key, 5) * 3f) : shapeSetting - 1;
            float amplitude = wave * 0.09f;
            for (int i = 0; i < samples; i++)
            {
                float u = i / (samples - 1f);
                int n = i;
                // The zigzag is a triangle wave with 6 periods, the sine has two periods, and the
                // spiral turns 2.2 times with its radius growing from 6% to 40% of wave.
                path[n] = shape switch
                {
                    0 => new Vector2((u - 0.5f) * wave, amplitude * (MathF.Abs(Frac(u * 6f + 0.25f) * 2f - 1f) * 2f - 1f)),
                    1 => new Vector2((u - 0.5f) * wave, amplitude * MathF.Sin(u * MathF.Tau * 2f)),
                    _ => new Vector2(MathF.Cos(u * MathF.Tau * 2.2f) * wave * (0.06f + 0.34f * u), MathF.Sin(u * MathF.Tau * 2.2f) * wave * (0.06f + 0.34f * u)),
                };
            }
            // head runs over the first 0.38 of the cycle and tail over 0.52 to 0.90, both as
            // fractional sample indices scaled by 24.
            float head = Smooth(cycle / 0.38f) * (samples - 1);
            float tail = Smooth((cycle - 0.52f) / 0.38f) * (samples - 1);
            // A span under 0.02 samples, before draw-in or after retraction, is skipped.
            if (head - tail < 0.02f)
                continue;
            Color color = A(s, Pick(s, key), 1f);
            float cos = MathF.Cos(tilt), sin = MathF.Sin(tilt);
            // Draws from the interpolated tail through the whole samples strictly between tail and
            // head, then to the interpolated head. With tail 2.3 and head 7.6 the points are 2.3,
            // samples 3 to 7, then 7.6.
            Vector2 previous = PathAt(path, tail);
            int firstSample = (int)MathF.Floor(tail) + 1;
            int lastSample = (int)MathF.Ceiling(head) - 1;
            for (int i = firstSample; i <= lastSample + 1; i++)
            {
                Vector2 point = i > lastSample ? PathAt(path, head) : path[i];
                // Each endpoint is rotated by tilt and then offset to (x, y).
                Line(d, x + previous.X * cos - previous.Y * sin, y + previous.X * sin + previous.Y * cos, x + point.X * cos - point.Y * sin, y + point.X * sin + point.Y * cos, color, width, true);
                previous = point;
            }
        }
    }

    /// <summary>
    /// Linearly interpolates between the samples on either side of a fractional index. The index is
    /// capped at Length-2, so index 24 becomes t = 1 on the last segment instead of reading past
    /// the end.
    /// </summary>
    private static Vector2 PathAt(Span<Vector2> path, float floatingIndex)
    {
        int index = Math.Min((int)floatingIndex, path.Length - 2);
        return Vector2.Lerp(path[index], path[index + 1], floatingIndex - index);
    }

    // Checkerboard tile flips cascading across the grid. tile-flip
    private static void TileFlip(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // Tile size is Sz·P0 but never below 12·U.
        float tile = MathF.Max(s.Sz * s.P0, 12f * s.U);
        int direction = (int)s.P1;
        int fallback = s.P2 == 0f ? 1 : s.P2 == 1f ? 2 : 4;
        double cycle = SafeFlashInterval(s, fallback, 0.34);
        while ((s.W / tile + 1f) * (s.H / tile + 1f) > 1600f) tile *= 1.15f;
        // The loop above enlarges tiles in 15% steps until (W/tile+1)(H/tile+1) ≤ 1600. Columns
        // and rows round up to cover the area, and x0 and y0 centre the overhang.
        int columns = (int)MathF.Ceiling(s.W / tile), rows = (int)MathF.Ceiling(s.H / tile);
        float x0 = s.X + (s.W - columns * tile) / 2f;
        float y0 = s.Y + (s.H - rows * tile) / 2f;
        long ev = (long)Math.Floor(s.T / cycle);
        float phase = Frac(s.T / cycle);
        float maxDistance = MathF.Sqrt(columns * columns + rows * rows) / 2f;
        Color edgeColor = Color.FromArgb(255, 20, 20, 28);
        CanvasBlend saved = d.Blend;
        d.Blend = CanvasBlend.SourceOver;
        for (int row = 0; row < rows; row++)
            for (int col = 0; col < columns; col++)
            {
                // Each tile's delay fraction: 1 runs left to right, 2 outward from the centre, 3
                // is hashed, and anything else runs diagonally. Math.Max avoids dividing by zero
                // for a single column or row.
                float order = direction switch
                {
                    1 => (float)col / Math.Max(1, columns - 1),
                    2 => MathF.Sqrt(MathF.Pow(col + 0.5f - columns / 2f, 2) + MathF.Pow(row + 0.5f - rows / 2f, 2)) / maxDistance,
                    3 => Hash(s.Seed, row * 977 + col, 7),
                    _ => (float)(col + row) / Math.Max(1, columns + rows - 2),
                };
                // Delays reach 0.55 of the cycle and each flip takes 0.35, so the last tiles
                // finish near 0.9.
                float accumulated = 0.55f * order;
                float tileAge = Smooth((phase - accumulated) / 0.35f);
                // edge is 1 when the tile is flat at the start and end of its flip and 0 edge-on
                // at the midpoint; it squeezes the tile's width.
                float edge = MathF.Abs(MathF.Cos(tileAge * MathF.PI));
                // The colour switches to the next generation at the edge-on midpoint; the
                // (col+row)&1 term offsets alternate tiles in a checkerboard.
                long generation = tileAge < 0.5f ? ev : ev + 1;
                // Tiles darken toward edgeColor by up to 45% as they turn edge-on.
                Color color = Mix(Pick(s, (int)(generation + ((col + row) & 1))), edgeColor, 0.45f * (1f - edge));
                float size = tile * 0.9f;
                d.FillRectangle(x0 + (col + 0.5f) * tile - size * edge / 2f, y0 + (row + 0.5f) * tile - size / 2f, size * edge, size, A(s, color, 0.9f));
            }
        d.Blend = saved;
    }
}
