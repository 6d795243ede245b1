/*
 * Draws sky effects onto a CanvasDrawingSession from one WorldEffectScene: wireframe solids, a
 * linked point network, morphing dot outlines, star fields, comets, a milky-way band,
 * constellations, a moon, aurora curtains, drifting star layers, a galaxy and sun rays. Each
 * routine is static and reads its settings from the scene's P0–P3, many of them divided by 100 as
 * percentages. Per-item positions, sizes and phases come from Hash of the scene seed, the item
 * index and a small salt, so a layout stays fixed between frames while the scene's time values
 * animate it. Sprite helpers such as Sprite, SpriteTiles, Streak and Shaft return a bool, and when
 * it is false the code draws primitive shapes instead. Routines that change d.Transform or d.Blend
 * save the old value and restore it before returning.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

internal sealed partial class WorldEffectRenderer : IDisposable
{
    /// <summary>
    /// Draws rotating wireframe solids that travel left to right across the area and wrap around.
    /// The vertices are rotated in 3D and projected, and the rotated depth sets how heavy each edge
    /// and vertex dot is drawn.
    /// </summary>
    private static void WireSolids(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int n = Count(s, s.P0, 24);
        int shape = (int)s.P1;
        float spin = s.P2 / 100f;
        float sizeP = s.P3 / 100f;
        float stroke = MathF.Max(1f, 2.6f * s.U);
        // Both buffers hold 12 entries and are reused for every solid, so no entry in
        // SolidVertices may have more than 12 vertices.
        Span<Vector2> p = stackalloc Vector2[12];
        Span<float> z = stackalloc float[12];

        for (int i = 0; i < n; i++)
        {
            // With P1 at 0 each solid picks its kind from its own hash times 4. Any other value
            // fixes one kind for all solids, so P1 = 3 gives kind 2.
            int kind = shape == 0 ? (int)(Hash(s.Seed, i, 1) * 4) : shape - 1;
            var verts = SolidVertices[kind];
            var edges = SolidEdges[kind];

            float size = s.Sz * (60f + 60f * Hash(s.Seed, i, 2)) * sizeP;
            // Even spacing i/n, a random offset and a slow drift at a per-solid rate are summed
            // and wrapped by Frac, so a solid leaving the right re-enters on the left.
            float u = Frac(i / (double)n + 0.3 * Hash(s.Seed, i, 3) + s.T * 0.006 * (0.5 + Hash(s.Seed, i, 4)));
            // The path runs 2×size beyond each side, so solids enter and leave fully off-screen.
            // With size 50 and W 1000, u = 0 gives X − 100 and u = 1 gives X + 1100.
            float cx = s.X - size * 2f + u * (s.W + size * 4f);
            float cy = s.Y + (0.12f + 0.76f * Hash(s.Seed, i, 5)) * s.H + Sn(s, 0.05, Hash(s.Seed, i, 6)) * size * 0.4f;
            float a = (Ph(s, 0.18 * spin / (2 * Math.PI), 0f) + Hash(s.Seed, i, 7)) * MathF.PI * 2f;
            float b = (Ph(s, 0.11 * spin / (2 * Math.PI), 0f) + Hash(s.Seed, i, 8)) * MathF.PI * 2f;
            // Rotations about X and then Y, each started from a different hash, keep the solids
            // tumbling out of step.
            var rot = Matrix4x4.CreateRotationX(a) * Matrix4x4.CreateRotationY(b);

            for (int v = 0; v < verts.Length; v++)
            {
                var r = Vector3.Transform(verts[v], rot);
                // Points with positive Z shrink toward the centre: Z = 1 gives 1/1.18 ≈ 0.85, and
                // Z = −1 gives about 1.22.
                float persp = 1f / (1f + r.Z * 0.18f);
                p[v] = new Vector2(cx + r.X * size * persp, cy + r.Y * size * persp);
                z[v] = Clamp01(0.5f - r.Z * 0.3f);     // near side strokes heavier
            }

            var hue = Pick(s, i);
            // Alpha eases down within 0.06 of either end of u, which hides the jump when the solid
            // wraps from one side to the other.
            float fade = Smooth(MathF.Min(u, 1f - u) / 0.06f);
            foreach (var (ea, eb) in edges)
            {
                // The edge weight is the mean of its endpoints' z values, so alpha runs from 0.30
                // for far edges to 1.0 for near ones, times the fade.
                float persp = (z[ea] + z[eb]) * 0.5f;
                Line(d, p[ea].X, p[ea].Y, p[eb].X, p[eb].Y,
                     A(s, hue, (0.30f + 0.7f * persp) * fade), stroke, true);
            }
            // Vertex dots are drawn after the edges so they sit on top, and both radius and alpha
            // grow with z.
            for (int v = 0; v < verts.Length; v++)
                d.FillCircle(p[v].X, p[v].Y, stroke * (1.2f + z[v]),
                             A(s, Whiten(hue, 0.5f), (0.4f + 0.6f * z[v]) * fade));
        }
    }

    /// <summary>
    /// Up to 160 wandering points are drawn, and every pair closer than r is joined by a line whose
    /// alpha falls off with the square of distance.
    /// </summary>
    private static void Plexus(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int n = Count(s, s.P0, 160);
        float r = MathF.Min(s.W, s.H) * 0.26f * (s.P1 / 100f);
        float drift = s.P2 / 100f;
        // The fixed 160-slot buffer matches the cap of 160 passed to Count.
        Span<Vector2> p = stackalloc Vector2[160];

        for (int i = 0; i < n; i++)
        {
            float fx = 0.03f + 0.04f * Hash(s.Seed, i, 1), fy = 0.03f + 0.04f * Hash(s.Seed, i, 2);
            // The base position lies in 0.04–0.96 and a sine wobble of ±0.05 is added to it.
            // Taking the time product modulo 10000 keeps the float argument small as T grows.
            float qx = 0.04f + 0.92f * Hash(s.Seed, i, 3) + 0.05f * MathF.Sin((float)(s.T * fx * drift % 10000) * MathF.PI * 2f + Hash(s.Seed, i, 4) * MathF.PI * 2f);
            float qy = 0.04f + 0.92f * Hash(s.Seed, i, 5) + 0.06f * MathF.Sin((float)(s.T * fy * drift % 10000) * MathF.PI * 2f + Hash(s.Seed, i, 6) * MathF.PI * 2f);
            p[i] = new Vector2(s.X + Clamp01(qx) * s.W, s.Y + Clamp01(qy) * s.H);
        }

        float stroke = MathF.Max(1f, 1.8f * s.U);
        float rr = r * r;
        // The inner loop starts at i + 1, so each pair is tested once. For 160 points that is
        // 12,720 pairs.
        for (int i = 0; i < n; i++)
            for (int q = i + 1; q < n; q++)
            {
                float d2 = Vector2.DistanceSquared(p[i], p[q]);
                // Squared distances are compared first, so rejected pairs cost no square root.
                if (d2 >= rr) continue;
                // At half the link radius, near is 0.5, giving alpha 0.85 × 0.25 ≈ 0.21.
                float near = 1f - MathF.Sqrt(d2) / r;
                Line(d, p[i].X, p[i].Y, p[q].X, p[q].Y, A(s, Pick(s, i), 0.85f * near * near), stroke, false);
            }

        // Nodes are drawn last so they cover the line ends, and their size swells with Pulse.
        for (int i = 0; i < n; i++)
            d.FillCircle(p[i].X, p[i].Y, s.Sz * 4.2f * (0.7f + 0.6f * Hash(s.Seed, i, 7)) * (1f + s.Pulse * 0.3f),
                         A(s, Whiten(Pick(s, i), 0.35f), 1f));
    }

    /// <summary>
    /// Dots lie along the outline of one of six shapes and refold into the next shape once every
    /// period, while the whole figure slowly turns.
    /// </summary>
    private static void Formation(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int n = Count(s, s.P0, 500);
        float shape = s.P1;
        // P1 = 0 gives a 2-second cycle, P1 = 1 gives 4 seconds, and any other value gives 8.
        double period = shape == 0 ? 2 : shape == 1 ? 4 : 8;
        float scale = MathF.Min(s.W, s.H) * 0.38f * (s.P2 / 100f);
        float dot = s.Sz * 4.6f * (s.P3 / 100f);

        // slot counts the whole periods elapsed, and f is the fraction of the current one.
        var slot = (long)Math.Floor(s.T / period);
        var f = Frac(s.T / period);
        // One full turn takes about 33 seconds, and the modulo keeps the angle argument small.
        float spin = (float)(s.T * 0.03 % 1) * MathF.PI * 2f;
        float cs = MathF.Cos(spin), sn = MathF.Sin(spin);
        // The double modulo keeps from in 0–5 even for a negative slot. For example, slot −1 gives
        // (−1 + 6) % 6 = 5, and to becomes 0.
        int from = (int)((slot % 6 + 6) % 6), to = (from + 1) % 6;

        for (int i = 0; i < n; i++)
        {
            // Dot i uses the same centred u on both shapes, so it moves between the matching
            // points of the two outlines.
            float u = (i + 0.5f) / n;
            // each dot folds its own way early, so the outline gathers rather than pops
            float hold = Smooth((f - 0.6f - 0.2f * Hash(s.Seed, i, 1)) / 0.2f);
            var a = FormationPoint(from, u);
            var b = FormationPoint(to, u);
            var q = Vector2.Lerp(a, b, hold);
            q *= 1f + 0.25f * MathF.Sin(hold * MathF.PI) * Signed(s.Seed, i, 2);   // the bloom at the join
            float amt = 0.012f;
            // This adds a small per-dot wobble of 0.012 in unit-shape space before scaling.
            q += new Vector2(Sn(s, 0.3, Hash(s.Seed, i, 3)), Cs(s, 0.27, Hash(s.Seed, i, 4))) * amt;

            // The unit-space point is rotated by spin, then scaled and placed at the area centre.
            float x = s.CX + (q.X * cs - q.Y * sn) * scale;
            float y = s.CY + (q.X * sn + q.Y * cs) * scale;
            var col = Blend3(s, u);
            d.FillCircle(x, y, dot * (0.7f + 0.5f * Hash(s.Seed, i, 5)) * (1f + s.Pulse * 0.4f), A(s, col, 1f));
        }
    }

    /// <summary>
    /// Maps t in 0–1 to a point on a unit outline. Shape 0 is a circle and 5 a heart. Shape 1 is a
    /// triangle, 2 a square, 3 a ten-point star, and 4 or any other value a hexagon.
    /// </summary>
    private static Vector2 FormationPoint(int shape, float t)
    {
        switch (shape)
        {
            case 0:                                       // ring, drawn on
            {
                // Subtracting a quarter turn starts the ring at the top and runs it clockwise in
                // y-down screen coordinates.
                float a = t * MathF.PI * 2f - MathF.PI * 0.5f;
                return new Vector2(MathF.Cos(a), MathF.Sin(a));
            }
            case 5:                                       // heart
            {
                var a = t * MathF.PI * 2f;
                float sn = MathF.Sin(a);
                var x = 16f * sn * sn * sn;
                // The y value is negated so the heart's lobes sit on top in y-down coordinates.
                // Dividing by 17 brings the curve to about unit size.
                var y = -(13f * MathF.Cos(a) - 5f * MathF.Cos(2 * a) - 2f * MathF.Cos(3 * a) - MathF.Cos(4 * a));
                return new Vector2(x / 17f, y / 17f - 0.1f);
            }
            default:                                      // a corner ring, travelling around it
            {
                int corners = shape switch { 1 => 3, 2 => 4, 3 => 10, _ => 6 };
                Vector2 Corner(int i)
                {
                    // For the square, the extra quarter-π puts the corners on the diagonals, so
                    // its sides are axis-aligned.
                    float a = i * MathF.PI * 2f / corners - MathF.PI * 0.5f + (shape == 2 ? MathF.PI * 0.25f : 0f);
                    float rr = shape == 3 && (i & 1) == 1 ? 0.45f : 1f;     // a star nests its points
                    return new Vector2(MathF.Cos(a) * rr, MathF.Sin(a) * rr);
                }
                // With 4 corners and t = 0.6, seg is 2.4, k is 2 and g is 0.4. When k + 1 equals
                // corners, Corner returns the same point as Corner(0) because the angles wrap and
                // the star's corner count is even.
                float seg = t * corners;
                int k = (int)seg;
                float g = seg - k;
                return Vector2.Lerp(Corner(k), Corner(k + 1), g);
            }
        }
    }

    /// <summary>
    /// Draws a fixed star field where each star twinkles at its own rate. Stars whose hash falls
    /// below a share set by P1 also get a glow and a glint.
    /// </summary>
    private static void StarrySky(CanvasDrawingSession d, in WorldEffectScene s)
    {
        float twinkle = s.P0 / 100f;
        float bright = s.P1 / 100f;
        int n = Count(s, 420f, 900);

        for (int i = 0; i < n; i++)
        {
            float x = s.X + Hash(s.Seed, i, 1) * s.W;
            float y = s.Y + Hash(s.Seed, i, 2) * s.H;
            float size = Hash(s.Seed, i, 3);
            float tw = 0.5f + 0.5f * Sn(s, 0.15 + Hash(s.Seed, i, 5) * 0.5, Hash(s.Seed, i, 6));
            // With full twinkle, a star dims to zero at the peak of its cycle. Squaring tw keeps
            // it near full brightness most of the time.
            float a = 1f - twinkle * tw * tw;
            // Squaring the size hash keeps most cores small and lets a few grow up to 3.4×Sz.
            float core = s.Sz * (1f + 2.4f * size * size);
            var col = Mix(PureWhite, Pick(s, i), 0.35f);
            Spark(d, s, x, y, core, col, (0.4f + 0.6f * size) * a);

            if (Hash(s.Seed, i, 4) < bright * 0.3f)
            {
                Glow(d, s, x, y, core * 7f, col, 0.25f * a, 3);
                Glint(d, s, x, y, core * 7f * a * (1f + s.Pulse * 0.4f), 0f, col, a,
                      "fx.glint.8");
            }
        }
    }

    /// <summary>
    /// Draws a faint static star field, then comets that each reappear once per period at a fresh
    /// position. A comet draws as a Streak sprite or, if that returns false, as a tapered line
    /// trail.
    /// </summary>
    private static void ShootingStars(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // The floor of 0.1 keeps period finite when P0 is 0, which makes comets rare rather than
        // stopping the division.
        float rate = MathF.Max(0.1f, s.P0 / 100f);
        float angle = s.P1 * MathF.PI / 180f;

        int comets = Count(s, 6f, 20);

        // A field of static particles — the sparkle of a night sky — behind the comets.
        int stars = Count(s, 160f, 400);
        for (int i = 0; i < stars; i++)
        {
            // These salts differ from the comet salts 1–6, so the background stars do not line up
            // with the comet values.
            var sx = s.X + Hash(s.Seed, i, 0x28) * s.W;
            var sy = s.Y + Hash(s.Seed, i, 0x29) * s.H;
            Dot(d, sx, sy, s.Sz * (0.9f + 1.4f * Hash(s.Seed, i, 42)),
                A(s, PureWhite, 0.2f + 0.3f * Hash(s.Seed, i, 0x2B)));
        }

        for (int k = 0; k < comets; k++)
        {
            // Each comet gets its own cycle of 6 plus up to 10 times its hash, divided by rate.
            float period = (6f + 10f * Hash(s.Seed, k, 1)) / rate;
            var age = Life(s, k, period, 2);
            if (!Emitted(s, k, period, 2)) continue;
            // i combines the slot k with its generation, so each new pass of a comet hashes to a
            // new start, direction and length.
            int i = Key(k, Generation(s, k, period, 2));
            // t reaches 1 once age × period equals 1.4, and the comet is skipped after that until
            // its next emission.
            float t = age * period / 1.4f;
            if (t > 1) continue;

            // The start x ranges from 5% left of the area to 5% past the right edge, and the start
            // y stays in the upper half.
            float sx = s.X + Hash(s.Seed, i, 2) * s.W * 1.1f - s.W * 0.05f;
            float sy = s.Y + Hash(s.Seed, i, 3) * s.H * 0.5f;
            // Only the horizontal direction is flipped, so every comet moves the same vertical way
            // that P1's angle sets.
            float dir = Hash(s.Seed, i, 4) < 0.5f ? 1 : -1;
            float dx = MathF.Cos(angle) * dir, dy = MathF.Sin(angle);
            float travel = s.U * (500f + 500f * Hash(s.Seed, i, 5));

            float x = sx + dx * travel * EaseOut(t), y = sy + dy * travel * EaseOut(t);
            float fade = MathF.Pow(Bell(t), 0.7f);
            float trail = s.U * (180f + 220f * Hash(s.Seed, i, 6)) * Bell(t);
            var col = Pick(s, k);

            // If Streak draws the sprite, only the head glint is added. Otherwise the trail is
            // built from ten segments.
            if (Streak(d, s, x - dx * trail, y - dy * trail, x, y, s.Sz * 3f, col, fade * 0.8f))
                Glint(d, s, x, y, s.Sz * 16f * fade, 0.4f, col, fade, "fx.glint.4");
            else
            {
                for (int seg = 0; seg < 10; seg++)
                {
                    // Segment 0 has alpha 0.8×fade at width 3Sz. Segment 9 starts at q0 = 0.9,
                    // giving 0.08×fade alpha at 0.28 × 3Sz width.
                    float q0 = seg / 10f, q1 = (seg + 1) / 10f;
                    Line(d, x - dx * trail * q0, y - dy * trail * q0,
                         x - dx * trail * q1, y - dy * trail * q1,
                         A(s, col, fade * (1f - q0) * 0.8f), s.Sz * 3f * (1f - q0 * 0.8f), true);
                }
                Glint(d, s, x, y, s.Sz * 16f * fade, 0.4f, col, fade, "fx.glint.4");
            }
        }
    }

    /// <summary>
    /// Draws a glowing band with scattered stars in a rotated local frame centred on the area,
    /// scrolling along the band by drift.
    /// </summary>
    private static void MilkyWay(CanvasDrawingSession d, in WorldEffectScene s)
    {
        float ang = s.P0 * MathF.PI / 180f;
        float band = s.H * s.P1 / 100f;
        // 1.1 times the diagonal lets the band cross the whole area at any angle.
        float span = MathF.Sqrt(s.W * s.W + s.H * s.H) * 1.1f;

        var prev = d.Transform;
        // The local frame is rotated first and then moved to the centre, composed with the
        // existing transform, so the band is drawn along the x axis around the origin.
        d.Transform = Matrix3x2.CreateRotation(ang)
                    * Matrix3x2.CreateTranslation(s.CX, s.CY) * prev;

        float drift = Ph(s, 1.0 / 0x200, 0f);
        bool lit = false;

        float thick = band * 0.7f;
        // Each tile is 8 times the band thickness wide.
        float tile = thick * 8f;
        if (thick > 1f)
        {
            // x0 steps left by the fractional tile offset so the tiles scroll. The extra tile in
            // the count covers that shift.
            float x0 = -span * 0.5f - Frac(drift * span / tile) * tile;
            lit = SpriteTiles(d, s, "fx.milkyway",
                              x0, -thick, tile, thick * 2f,
                              (int)MathF.Ceiling(span / tile) + 1,
                              Mix(PureWhite, s.C0, 0.3f), 0.6f);
        }

        // This runs only when no tiles were drawn, because the band was too thin or SpriteTiles
        // returned false. It then places 12 soft glows along the band.
        for (int p = 0; !lit && p < 12; p++)
        {
            var u = Frac(p / 12f + drift) - 0.5f;
            var y = band * 0.15f * Sn(s, 1.0 / 0x100, p * 0.3f);
            Glow(d, s, u * span, y, band * 0.55f, Blend3(s, p / 12f),
                 0.08f, 4);
        }

        int n = Count(s, 700f, 1400);
        for (int i = 0; i < n; i++)
        {
            float u = Frac(Hash(s.Seed, i, 1) + drift) - 0.5f;
            // Averaging three hashes crowds stars toward the band's centre line, with v limited to
            // −1…1.
            float v = (Hash(s.Seed, i, 2) + Hash(s.Seed, i, 3) + Hash(s.Seed, i, 4) - 1.5f) / 1.5f;
            float x = u * span;
            // A fixed sine term bends the band along its length.
            float y = v * band * 0.6f + MathF.Sin(u * 5f + 1.3f) * band * 0.15f;
            float size = Hash(s.Seed, i, 5);
            float core = s.Sz * (0.9f + 1.8f * size * size * size);
            float tw = 0.6f + 0.4f * Sn(s, 0.3 + Hash(s.Seed, i, 6), Hash(s.Seed, i, 7));
            var col = Mix(PureWhite, Blend3(s, u + 0.5f), 0.35f);
            // Stars near the centre line are brighter, and those at the edges fade to 0.3 alpha
            // times the twinkle.
            Spark(d, s, x, y, core, col, (0.3f + 0.6f * (1f - MathF.Abs(v))) * tw);
        }

        d.Transform = prev;
    }

    /// <summary>Faint stars linked by lines where they lie close; optionally they wander.</summary>
    private static void Constellation(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // For example, P0 = 50 with W 1000 and H 600 links stars closer than 0.5 × 1000 × 0.6 =
        // 300.
        float link = s.P0 / 100f * MathF.Max(s.W, s.H) * 0.6f;
        bool wander = s.P1 >= 0.5f;
        // The clamp to 8–80 also bounds the stackalloc below to at most 80 vectors.
        int n = Math.Clamp((int)(40 * s.Amount), 8, 80);

        Span<Vector2> p = stackalloc Vector2[n];
        for (int i = 0; i < n; i++)
        {
            float x = Hash(s.Seed, i, 1), y = Hash(s.Seed, i, 2);
            if (wander)
            {
                // Wandering moves each star up to 4% of the width and height around its seeded
                // spot.
                x += 0.04f * Sn(s, 1.0 / 0x40 * (1f + Hash(s.Seed, i, 3)), Hash(s.Seed, i, 4));
                y += 0.04f * Cs(s, 1.0 / 0x48 * (1f + Hash(s.Seed, i, 5)), Hash(s.Seed, i, 6));
            }
            p[i] = new Vector2(s.X + x * s.W, s.Y + y * s.H);
        }

        var edge = Pick(s, 1);
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
            {
                float dist = Vector2.Distance(p[i], p[j]);
                // Line alpha falls linearly to zero at the link distance and rises with Pulse.
                if (dist >= link) continue;
                Line(d, p[i].X, p[i].Y, p[j].X, p[j].Y,
                     A(s, edge, (1f - dist / link) * (0.45f + 0.3f * s.Pulse)),
                     1.2f * s.U, false);
            }

        for (int i = 0; i < n; i++)
        {
            float tw = 0.6f + 0.4f * Sn(s, 0.2 + 0.3 * Hash(s.Seed, i, 7), Hash(s.Seed, i, 8));
            // Every third star takes palette entry 2, and the others take entry 0. Every fifth
            // star also gets a glint.
            var col = Pick(s, i % 3 == 0 ? 2 : 0);
            Spark(d, s, p[i].X, p[i].Y, s.Sz * (1.5f + 2f * Hash(s.Seed, i, 9)), col, tw);
            if (i % 5 == 0) Glint(d, s, p[i].X, p[i].Y, s.Sz * 12f * tw, 0f, col, tw * 0.8f, "fx.glint.4");
        }
    }

    /// <summary>A glowing disc with maria and, optionally, clouds drifting past it.</summary>
    private static void Moon(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // P0 = 1 places the moon upper left and 2 at the centre. Any other value places it upper
        // right.
        var where = (int)s.P0;
        (float mx, float my) = where switch
        {
            1 => (s.X + s.W * 0.22f, s.Y + s.H * 0.26f),
            2 => (s.CX, s.CY),
            _ => (s.Right - s.W * 0.22f, s.Y + s.H * 0.26f)
        };
        bool drift = s.P1 >= 0.5f;
        bool bloom = s.P2 >= 0.5f;
        // The radius follows Sz but is capped at 26% of the smaller side.
        float r = MathF.Min(s.Sz * 120f, MathF.Min(s.W, s.H) * 0.26f);

        if (bloom) Glow(d, s, mx, my, r * 3.2f, s.C1, 0.35f * (1f + s.Pulse * 0.3f), 8);

        // When the sprite draws, disc is true, and both the plain circle and the painted maria are
        // skipped.
        bool disc = Sprite(d, s, "fx.moon", mx, my, r / 0.98f, r / 0.98f, 0f, s.C0, 0.99749994f);
        if (!disc) d.FillCircle(mx, my, r, A(s, s.C0, 0.95f));

        var prev = d.Blend;
        // SourceOver is forced for the maria and clouds, and the previous blend is restored at the
        // end.
        d.Blend = CanvasBlend.SourceOver;
        var maria = Mix(s.C0, Color.FromArgb(255, 150, 150, 160), 0.6f);
        for (int i = 0; !disc && i < 7; i++)
        {
            float ang = Hash(s.Seed, i, 1) * MathF.PI * 2f;
            // The square root spreads the seven patches evenly over the area within 0.6r instead
            // of bunching them at the centre.
            float rr = r * 0.6f * MathF.Sqrt(Hash(s.Seed, i, 2));
            d.FillCircle(mx + MathF.Cos(ang) * rr, my + MathF.Sin(ang) * rr,
                         r * (0.08f + 0.16f * Hash(s.Seed, i, 3)), A(s, maria, 0.35f));
        }

        if (drift)
        {
            for (int i = 0; i < 5; i++)
            {
                float cr = r * (1.2f + Hash(s.Seed, i, 10));
                // Each cloud wraps across the width extended by its own radius on both sides, so
                // it slides fully off before reappearing.
                float cx = s.X - cr + Frac(Hash(s.Seed, i, 11) + Ph(s, 1.0 / 96 * (1f + Hash(s.Seed, i, 12)), 0f))
                         * (s.W + cr * 2f);
                float cy = my + (Hash(s.Seed, i, 13) - 0.5f) * r * 2.2f;
                // A cloud sprite is tried first. If it returns false, a soft ellipse is drawn in
                // the same colour.
                if (!Sprite(d, s, WorldEffectSpriteIds.Clouds[3], cx, cy, cr * 1.1f, cr * 0.4f, 0f,
                            Mix(s.C2, PureWhite, 0.4f), 0.77f))
                    SoftEllipse(d, s, cx, cy, cr, r * 0.14f, Mix(s.C2, PureWhite, 0.4f), 0.22f, 6);
            }
        }

        d.Blend = prev;
    }

    /// <summary>Fine vertical curtains of light drifting along a band of the sky.</summary>
    private static void Aurora(CanvasDrawingSession d, in WorldEffectScene s)
    {
        float wind = s.P0 / 100f;
        float band = s.P1 / 100f;

        // This gives about one column per 6U pixels, clamped to 40–220.
        int nColumns = Math.Clamp((int)(s.W / (6f * s.U)), 40, 220);
        float step = s.W / nColumns;
        for (int i = 0; i < nColumns; i++)
        {
            float u = i / (float)nColumns;
            // The baseline sits 12% down and waves with wind. Dividing by 1.5 scales the summed
            // amplitudes of 1 and 0.5 back to ±1.
            float sway = s.Y + s.H * 0.12f
                       + s.H * 0.18f * wind * (Sn(s, 0.03, u * 1.3f) + 0.5f * Sn(s, 0.05, u * 3.1f + 0.2f)) / 1.5f;
            // Column height ranges from 0.7 to 1.0 of the band height.
            float height = s.H * band * (0.7f + 0.3f * (0.5f + 0.5f * Sn(s, 0.05, u * 2.3f)));
            // Raising the value to the power 1.5 keeps columns dim longer and makes bright ones
            // stand out.
            float phase = MathF.Pow(0.5f + 0.5f * Sn(s, 0.07, u * 2.9f + 0.3f), 1.5f);
            float top = phase * (1f + s.Pulse * 0.4f);
            var hue = Blend3(s, u * 0.8f + Ph(s, 1.0 / 0x80, 0f));
            float x = s.X + i * step;

            if (s.Sprites != null && s.Sprites.TryGetTinted("fx.aurora", hue, s.W / 1.4f * PixelScale(d),
                    height * 1.2f * PixelScale(d), out var img, out var src))
            {
                // Each column takes a slice at least 1 pixel wide from the tinted sprite. Frac of
                // a scaled u scatters the slice offsets, so neighbouring columns do not show
                // adjacent parts.
                double w = Math.Max(1, src.Width * 1.4 / nColumns);
                double o = src.X + Frac(u * 1.37f + 0.13f) * (src.Width - w);
                // Alpha folds in the hue's own alpha and is capped at 1.
                float a = MathF.Min(1, 0.5f * top * AuroraGain * s.Gain
                                  * (hue.A / 255f));
                // Columns are half a pixel wider than step so no gaps show between them.
                d.DrawImage(img, new Rect(x, sway - height * 0.12f, step + 0.5f, height * 1.2f),
                            new Rect(o, src.Y, w, src.Height), a);
            }
            else
            {
                // Without the sprite, each column is a vertical fade with a brighter 3U strip
                // along its lower edge.
                VerticalFade(d, s, x, sway, step + 0.5f, height, hue, 0f, 0.35f * top, 10);
                d.FillRectangle(x, sway + height - 3f * s.U, step + 0.5f, 3f * s.U,
                                A(s, Whiten(hue, 0.3f), 0.4f * top));
            }
        }
    }

    /// <summary>Stars drifting along a direction, several nested layers parallaxing together.</summary>
    private static void StarDrift(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // P0 = 1 moves stars right, 2 down and 3 up. Any other value moves them left.
        int dir = (int)s.P0;
        int layers = Math.Clamp((int)s.P1, 1, 6);
        var (dx, dy) = dir switch
        {
            1 => (1f, 0f), 2 => (0f, 1f), 3 => (0f, -1f), _ => (-1f, 0f)
        };

        for (int l = 0; l < layers; l++)
        {
            // depth runs from 1/layers up to 1 for the nearest layer, and it scales speed, size
            // and alpha.
            float depth = (l + 1f) / layers;
            // The star budget is split across layers, with each layer capped at 400.
            int count = Count(s, 360f / layers, 400);
            float run = Ph(s, 0.012 * depth, 0f);

            var hue = Pick(s, l);
            for (int i = 0; i < count; i++)
            {
                // The 4001 stride keeps each layer's hash ids apart, because no layer exceeds 400
                // stars.
                int id = l * 4001 + i;
                float x = s.X + Frac(Hash(s.Seed, id, 1) + dx * run) * s.W;
                float y = s.Y + Frac(Hash(s.Seed, id, 2) + dy * run) * s.H;
                float size = s.Sz * (1f + 1.8f * depth);
                float a = (0.3f + 0.6f * depth) * (0.7f + 0.3f * Sn(s, 0.4 + Hash(s.Seed, id, 3), Hash(s.Seed, id, 4)));

                // The nearest layer leaves streaks behind it.
                if (l == layers - 1 && layers > 1)
                {
                    // If the Streak sprite draws, the spark is skipped. Otherwise a line trail is
                    // drawn and the spark follows.
                    if (Streak(d, s, x - dx * size * 6f, y - dy * size * 6f, x, y, size * 2f, hue, a))
                        continue;

                    Line(d, x, y, x - dx * size * 6f, y - dy * size * 6f,
                         A(s, hue, a * 0.4f), size * 0.8f, true);
                }

                Spark(d, s, x, y, size, hue, a);
            }
        }
    }

    /// <summary>Spiral arms of stars around a bright core.</summary>
    private static void Galaxy(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int arms = Math.Clamp((int)s.P0, 1, 8);
        // P1 is in degrees: 0 gives a face-on disc, and near 90 flattens it to a line.
        float tilt = MathF.Cos(s.P1 * MathF.PI / 180f);
        int n = Count(s, 900f, 1600);
        // Scale follows the smaller side, boosted by the ratio of Sz to U but by no more than 1.5.
        float scale = MathF.Min(s.W, s.H) * 0.46f * MathF.Min(1.5f, s.Sz / s.U);
        float spin = Ph(s, 1.0 / 0x60, 0f) * MathF.PI * 2f;

        var prev = d.Transform;
        // The core sprite is drawn at the origin of a frame squashed by tilt and moved to the
        // centre. The transform is reset before the stars, which apply tilt and the centre
        // themselves.
        d.Transform = Matrix3x2.CreateScale(1f, tilt)
                    * Matrix3x2.CreateTranslation(s.CX, s.CY) * prev;

        bool disc = Sprite(d, s, "fx.nebula", 0f, 0f,
                           scale * 1.15f, scale * 1.15f, spin, Whiten(s.C1, 0.4f),
                           (0.6f + 0.2f * s.Pulse) * 0.8f);
        d.Transform = prev;

        if (!disc)
            Glow(d, s, s.CX, s.CY, scale * 0.35f, Whiten(s.C1, 0.5f),
                 0.6f + 0.2f * s.Pulse, 8);

        for (int i = 0; i < n; i++)
        {
            int arm = i % arms;
            // A power below 1 pushes radii outward, so the outer disc is not left sparse.
            float u = MathF.Pow(Hash(s.Seed, i, 1), 0.7f);
            float r = scale * u;
            // Arms wind 3.5 radians from core to edge, and scatter narrows outward. Inner stars
            // turn up to 1.2× spin and outer ones 0.7×, so the arms shear as they rotate.
            float ang = arm * MathF.PI * 2f / arms + u * 3.5f + Signed(s.Seed, i, 2) * 0.35f * (1f - u * 0.5f) + spin * (1.2f - u * 0.5f);
            float x = s.CX + MathF.Cos(ang) * r;
            float y = s.CY + MathF.Sin(ang) * r * tilt;
            float size = Hash(s.Seed, i, 3);
            float core = s.Sz * (1f + 2.2f * size * size * size);
            float tw = 0.7f + 0.3f * Sn(s, 0.3 + Hash(s.Seed, i, 4), Hash(s.Seed, i, 5));
            // Stars near the core are mixed up to half toward white.
            var col = Mix(Blend3(s, u * 0.7f + arm * 0.1f), PureWhite, (1f - u) * 0.5f);
            Spark(d, s, x, y, core, col, (0.35f + 0.6f * (1f - u)) * tw);
        }
    }

    /// <summary>Rays fanning out from a point, with optional motes in among them.</summary>
    private static void SunRays(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // P0 = 1 places the source above the centre and 2 beyond the top right. Any other value
        // places it beyond the top left.
        var where = (int)s.P0;
        (float rx, float ry) = where switch
        {
            1 => (s.CX, s.Y - s.H * 0.25f),
            2 => (s.Right + s.W * 0.1f, s.Y - s.H * 0.15f),
            _ => (s.X - s.W * 0.1f, s.Y - s.H * 0.15f)
        };
        bool motes = s.P1 >= 0.5f;
        int rays = Math.Clamp((int)s.P2, 1, 16);

        float radius = MathF.Sqrt(s.W * s.W + s.H * s.H) * 1.3f;
        // The rays aim at a point 30% of the height below the area centre.
        float mean = MathF.Atan2(s.CY + s.H * 0.3f - ry, s.CX - rx);
        var prev = d.Transform;
        for (int k = 0; k < rays; k++)
        {
            // Rays fan out 0.11 radians apart around the mean. With 5 rays the offsets run from
            // −0.22 to 0.22, plus a small sway.
            float ang = mean + (k - (rays - 1) / 2f) * 0.11f + 0.03f * Sn(s, 1.0 / 0x30, Hash(s.Seed, k, 1));
            float width = radius * (0.025f + 0.03f * Hash(s.Seed, k, 2)) * MathF.Min(2f, s.Sz / s.U);
            float cold = 0.1f * (0.6f + 0.4f * Sn(s, 1.0 / 0x18, Hash(s.Seed, k, 3))) * (1f + s.Pulse * 0.5f);
            var col = Pick(s, k % 2);

            // The transform is reset at the start of each ray because the ellipse branch leaves a
            // rotation set.
            d.Transform = prev;
            // A wide shaft is drawn and then a narrower, dimmer core. Without the sprite, ellipses
            // centred 0.6×radius along the rotated x axis start at the source point.
            if (Shaft(d, s, rx, ry, ang, radius * 1.2f, width, col, cold))
                Shaft(d, s, rx, ry, ang, radius * 1.2f, width * 0.4f, col, cold * 0.8f);
            else
            {
                d.Transform = Matrix3x2.CreateRotation(ang)
                            * Matrix3x2.CreateTranslation(rx, ry) * prev;
                d.FillEllipse(radius * 0.6f, 0f, radius * 0.6f, width, A(s, col, cold));
                d.FillEllipse(radius * 0.6f, 0f, radius * 0.6f, width * 0.4f, A(s, col, cold * 0.8f));
            }
        }
        d.Transform = prev;

        if (!motes) return;

        int n = Count(s, 70f, 160);
        for (int i = 0; i < n; i++)
        {
            // Motes drift slowly sideways and wrap across the width, bobbing only a little
            // vertically.
            float x = s.X + Frac(Hash(s.Seed, i, 10) + Ph(s, 0.004 * (1f + Hash(s.Seed, i, 11)), 0f)) * s.W;
            float y = s.Y + Frac(Hash(s.Seed, i, 12) + 0.05f * Sn(s, 0.02, Hash(s.Seed, i, 13))) * s.H;
            float tw = 0.5f + 0.5f * Sn(s, 0.3 + Hash(s.Seed, i, 14), Hash(s.Seed, i, 15));
            Spark(d, s, x, y, s.Sz * (1f + 1.5f * Hash(s.Seed, i, 16)), s.C2, 0.5f * tw);
        }
    }
}
