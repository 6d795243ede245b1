/*
 * Draws orbiting planets around a pulsing sun and outline shapes drifting upward, and builds the
 * vertex and edge lists of an icosahedron. Orbits sets a rotated, translated transform for each
 * orbit so it can draw in local ellipse coordinates, then restores the caller's transform before
 * drawing the sun. GeoFloat gives each shape a parallax value that scales its size, speed and
 * opacity, and rekeys it every generation. IcosahedronEdges finds edges by distance instead of
 * using a fixed table.
 */
using Windows.UI;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;

namespace PribeZa;

internal sealed partial class WorldEffectRenderer
{
    // Tilted glowing orbits around a center sun. orbits
    private static void Orbits(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int planets = Math.Clamp((int)s.P0, 1, 8);
        int trail = Math.Clamp((int)s.P1, 1, 6);
        float wavelength = MathF.Min(s.W, s.H) * 0.48f * (s.P2 / 100f);
        float speed = s.P3 / 100f, width = MathF.Max(1f, 1.6f * s.U);
        Matrix3x2 saved = d.Transform;
        for (int index = 0; index < planets; index++)
        {
            // Orbits are spread over half a turn, because an ellipse repeats after π, plus a small
            // hashed jitter; with 4 orbits the base angles are 0, π/4, π/2 and 3π/4.
            float angle = index * MathF.PI / planets + Hash(s.Seed, index, 1) * 0.3f;
            // A minor axis of 0.3 times the major axis gives the tilted look.
            float rx = wavelength * (0.75f + 0.25f * Hash(s.Seed, index, 2)), ry = rx * 0.3f;
            Color color = Pick(s, index);
            d.Transform = Matrix3x2.CreateRotation(angle) * Matrix3x2.CreateTranslation(s.CX, s.CY) * saved;
            d.DrawEllipse(0, 0, rx, ry, A(s, color, 0.5f), width * 1.4f);
            for (int planet = 0; planet < trail; planet++)
            {
                // Even orbits run forward and odd orbits backward, and later orbits run faster:
                // index 2 at speed 1 gives 0.2.
                double rate = speed * (0.1 + 0.05 * index) * ((index & 1) == 0 ? 1 : -1);
                // The trail count sets how many planets share an orbit; they are spaced evenly,
                // offset by a hashed phase.
                float p = Ph(s, rate, planet / (float)trail + Hash(s.Seed, index, 3)) * MathF.Tau;
                // Nine dots per planet, from tail 8 back to the head at tail 0, each 0.06 rad
                // behind against the motion. They shrink by tail/10 and fade, and the head is
                // drawn last, on top.
                for (int tail = 8; tail >= 0; tail--)
                {
                    float angle2 = p - MathF.Sign((float)rate) * tail * 0.06f;
                    // wave peaks where sin is 1, on the local +y side of the ellipse, making dots
                    // larger and brighter there.
                    float wave = 0.5f + 0.5f * MathF.Sin(angle2);
                    float radius = s.Sz * 9f * (0.7f + 0.5f * wave) * (1f - tail / 10f);
                    float alpha = (tail == 0 ? 1f : 0.5f * (1f - tail / 9f)) * (0.55f + 0.45f * wave);
                    d.FillCircle(rx * MathF.Cos(angle2), ry * MathF.Sin(angle2), radius, A(s, tail == 0 ? Whiten(color, 0.3f) : color, alpha));
                }
            }
        }
        d.Transform = saved;
        // The sun grows by up to 30% of s.Pulse.
        float radius2 = wavelength * 0.09f * (1f + s.Pulse * 0.3f);
        d.FillCircle(s.CX, s.CY, radius2, A(s, Whiten(s.C0, 0.4f), 1f));
        d.DrawCircle(s.CX, s.CY, radius2 * 1.6f, A(s, s.C0, 0.45f), width * 1.5f);
    }

    // Outlined triangles, squares, hexagons and circles drifting upward. geo-float
    private static void GeoFloat(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int count = Count(s, s.P0, 160);
        int shapeSetting = (int)s.P1;
        float outline = s.P2 / 100f;
        // The frequency has a floor of 0.25, so the duration stays finite when P3 is 0.
        float frequency = MathF.Max(0.25f, s.P3 / 100f);
        for (int index = 0; index < count; index++)
        {
            float parallax = 0.35f + 0.65f * Hash(s.Seed, index, 1);
            // Lower parallax means a slower rise: at frequency 1 and parallax 0.35 the duration is
            // 10/0.74 ≈ 13.5.
            float duration = 10f / frequency / (0.6f + 0.4f * parallax);
            float cycle = Life(s, index, duration, 2);
            if (!Emitted(s, index, duration, 2))
                continue;
            int key = Key(index, Generation(s, index, duration, 2));
            float radius = s.Sz * (18f + 34f * Hash(s.Seed, key, 3)) * parallax;
            float x = s.X + (Hash(s.Seed, key, 4) * 1.1f - 0.05f) * s.W + Sn(s, 0.04 + 0.03 * Hash(s.Seed, key, 5), Hash(s.Seed, key, 6)) * s.W * 0.03f;
            // As cycle goes from 0 to 1, the shape travels H + 2·radius upward, starting one
            // radius below Bottom.
            float y = s.Bottom + radius - cycle * (s.H + radius * 2f);
            float rotation = (Hash(s.Seed, key, 7) + Ph(s, 0.25 / Math.Tau * Signed(s.Seed, key, 8), 0f)) * MathF.Tau;
            // Fades in over the first 12% and out over the last 12%; lower parallax is dimmer.
            float opacity = Smooth(cycle / 0.12f) * Smooth((1f - cycle) / 0.12f) * (0.45f + 0.55f * parallax);
            int shape = shapeSetting == 0 ? (int)(Hash(s.Seed, key, 9) * 4f) : shapeSetting - 1;
            Color color = A(s, Pick(s, key), opacity);
            float width = MathF.Max(1f, radius * 0.12f * outline);
            switch (shape)
            {
                case 0: RoundPolygon(d, x, y, radius, 3, rotation, color, width); break;
                case 1: RoundPolygon(d, x, y, radius, 4, rotation, color, width); break;
                case 2: RoundPolygon(d, x, y, radius, 6, rotation, color, width); break;
                default: d.DrawCircle(x, y, radius * 0.85f, color, width); break;
            }
            // A hash below 0.5 adds a filled centre dot.
            if (Hash(s.Seed, key, 10) < 0.5f)
                d.FillCircle(x, y, width * 0.9f, color);
        }
    }

    // Vertices of a regular icosahedron.
    private static Vector3[] Icosahedron()
    {
        // phi is the golden ratio; both coordinates are scaled by 0.85, which keeps their ratio.
        float phi = (1f + MathF.Sqrt(5f)) / 2f * 0.85f, a = 0.85f;
        return
        [
            new(-a, phi, 0f), new(a, phi, 0f), new(-a, -phi, 0f), new(a, -phi, 0f),
            new(0f, -a, phi), new(0f, a, phi), new(0f, -a, -phi), new(0f, a, -phi),
            new(phi, 0f, -a), new(phi, 0f, a), new(-phi, 0f, -a), new(-phi, 0f, a),
        ];
    }

    /// <summary>
    /// Scans all 66 vertex pairs twice, first for the shortest distance and then keeping the pairs
    /// within 5% of it; a regular icosahedron yields 30.
    /// </summary>
    private static (int a, int b)[] IcosahedronEdges()
    {
        Vector3[] vertices = Icosahedron();
        List<(int, int)> edges = [];
        float expected = float.MaxValue;
        for (int a = 0; a < vertices.Length; a++)
            for (int b = a + 1; b < vertices.Length; b++)
                expected = MathF.Min(expected, Vector3.Distance(vertices[a], vertices[b]));
        for (int a = 0; a < vertices.Length; a++)
            for (int b = a + 1; b < vertices.Length; b++)
                if (Vector3.Distance(vertices[a], vertices[b]) < expected * 1.05f)
                    edges.Add((a, b));
        return [.. edges];
    }
}
