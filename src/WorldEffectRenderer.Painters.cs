/*
 * Paints individual world effects and builds the wireframe tables for the solids painter. Each
 * painter reads one WorldEffectScene and places every particle from Hash(seed, index, salt), so a
 * given seed lays out the same field on every frame and only s.T moves it. Petals and Notes run
 * their particles in repeating lives: Emitted, Life and Generation place each index in its current
 * cycle, and Key(i, generation) gives every new life a fresh size and x, while sway and turn stay
 * tied to the index. Sprite returns false when no image is loaded, and the painter then draws a
 * vector shape instead.
 */
using System;
using System.Numerics;
using Windows.UI;
using Microsoft.Graphics.Canvas;

namespace PribeZa;

// Painters the dispatch in DrawEffect calls, and the shape tables of the solids and confetti
// painters, built from the shared helpers.
internal sealed partial class WorldEffectRenderer
{
    // Tetrahedron, cube, octahedron, icosahedron (unit size, at most 12 vertices each).
    private static readonly Vector3[][] SolidVertices = BuildSolidVertices();
    /// <summary>
    /// BuildSolidEdges builds its own vertex set, so it does not depend on SolidVertices being
    /// initialised first.
    /// </summary>
    private static readonly (int, int)[][] SolidEdges = BuildSolidEdges();
    // Confetti sprites of the square look; the scale evens each sprite's drawn size.
    private static readonly int[] ConfettiSquares = [0, 1, 2];
    private static readonly float[] ConfettiScale = [1f, 1f, 1f, 1f, 1f, 1f];

    private static Vector3[][] BuildSolidVertices()
    {
        // The golden ratio: the icosahedron's corners are the cyclic permutations of (0, ±1, ±g).
        const float g = 1.618034f;
        Vector3[] ico =
        [
            new(-1, g, 0), new(1, g, 0), new(-1, -g, 0), new(1, -g, 0),
            new(0, -1, g), new(0, 1, g), new(0, -1, -g), new(0, 1, -g),
            new(g, 0, -1), new(g, 0, 1), new(-g, 0, -1), new(-g, 0, 1),
        ];
        // Only the icosahedron is scaled to unit radius; the other solids keep ±1 coordinates, so
        // the cube's corners lie √3 from the centre.
        for (int i = 0; i < ico.Length; i++) ico[i] = Vector3.Normalize(ico[i]);
        return
        [
            [new(1, 1, 1), new(1, -1, -1), new(-1, 1, -1), new(-1, -1, 1)],
            [new(-1, -1, -1), new(1, -1, -1), new(1, 1, -1), new(-1, 1, -1), new(-1, -1, 1), new(1, -1, 1), new(1, 1, 1), new(-1, 1, 1)],
            [new(1, 0, 0), new(-1, 0, 0), new(0, 1, 0), new(0, -1, 0), new(0, 0, 1), new(0, 0, -1)],
            ico,
        ];
    }

    private static (int, int)[][] BuildSolidEdges()
    {
        var solids = BuildSolidVertices();
        var result = new (int, int)[solids.Length][];
        for (int k = 0; k < solids.Length; k++)
        {
            // An edge joins each pair of vertices at the solid's shortest vertex distance.
            var v = solids[k];
            // Edges are found by distance: the first pass finds the shortest gap between any two
            // vertices.
            float shortest = float.MaxValue;
            for (int a = 0; a < v.Length; a++)
                for (int b = a + 1; b < v.Length; b++)
                    shortest = MathF.Min(shortest, Vector3.Distance(v[a], v[b]));
            var edges = new System.Collections.Generic.List<(int, int)>();
            // The 1.01 factor absorbs float error. For the cube, the shortest gap is 2, and face
            // diagonals (2.83) and body diagonals drop out, leaving 12 edges; the octahedron's
            // opposite pairs (2 against √2) drop out the same way.
            for (int a = 0; a < v.Length; a++)
                for (int b = a + 1; b < v.Length; b++)
                    if (Vector3.Distance(v[a], v[b]) < shortest * 1.01f) edges.Add((a, b));
            result[k] = [.. edges];
        }
        return result;
    }

    /// <summary>Shockwave: rings burst from the centre on the beat and widen as they fade.</summary>
    private static void Shockwave(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int rings = 4;
        // Example: on a 1920×1080 area with P0 = 50, reach = 1920 × 0.6 × 0.5 = 576. P0 is floored
        // at 20% of full reach.
        float reach = MathF.Max(s.W, s.H) * 0.6f * MathF.Max(0.2f, s.P0 / 100f);
        for (int i = 0; i < rings; i++)
        {
            // The phase offsets of i/4 keep the four rings evenly spaced through the cycle.
            float ph = Ph(s, 0.25, i / (float)rings);
            float r = reach * ph;
            // Fade and stroke width shrink as the ring widens; at pulse 1, alpha rises by half.
            float alpha = (1f - ph) * (1f + s.Pulse * 0.5f);
            var c = Pick(s, i);
            d.DrawCircle(s.CX, s.CY, r, A(s, c, alpha), (2f + 10f * (1f - ph)) * s.U);
            Glow(d, s, s.CX, s.CY, r * 0.15f, c, alpha * 0.3f);
        }
    }

    /// <summary>Warp: streaks fly out from the centre, lengthening as they near the edge.</summary>
    private static void Warp(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int count = Count(s, 60, 180);
        // Half the diagonal, so streaks reach the corners.
        float reach = MathF.Sqrt(s.W * s.W + s.H * s.H) * 0.5f;
        float speed = MathF.Max(0.1f, s.P0 / 100f);
        for (int i = 0; i < count; i++)
        {
            float ang = Hash(s.Seed, i, 1) * MathF.Tau;
            // t loops from 0 to 1 for each streak at its own hashed start; speed is floored at 0.1
            // so streaks never stop.
            float t = Frac(Hash(s.Seed, i, 2) + s.T * 0.2 * speed);
            // The squared radius makes streaks accelerate outward. At t = 0.5, the streak runs
            // from 0.25 to 0.455 of reach.
            float r0 = reach * t * t, r1 = reach * MathF.Min(1f, t * t + 0.08f + 0.25f * t);
            float cos = MathF.Cos(ang), sin = MathF.Sin(ang);
            Line(d, s.CX + cos * r0, s.CY + sin * r0, s.CX + cos * r1, s.CY + sin * r1,
                A(s, Pick(s, i), Smooth(t * 4f)), (0.8f + 2f * t) * s.U, true);
        }
    }

    /// <summary>Petals: petals fall with a sway and a turn; an ellipse stands in without sprites.</summary>
    private static void Petals(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int count = Count(s, 30, 100);
        float sway = s.P1 / 100f;
        for (int i = 0; i < count; i++)
        {
            float period = 12f + 8f * Hash(s.Seed, i, 1);
            // Indices not yet emitted draw nothing, which staggers the first fall.
            if (!Emitted(s, i, period, 2)) continue;
            float t = Life(s, i, period, 2);
            int key = Key(i, Generation(s, i, period, 2));
            float size = s.Sz * (10f + 10f * Hash(s.Seed, key, 3));
            // x is rehashed for each life through key, but the sway phase uses i, so a reborn
            // petal keeps its swing.
            float x = s.X + Hash(s.Seed, key, 4) * s.W + Sn(s, 0.2, Hash(s.Seed, i, 5)) * 40f * s.U * sway;
            // Falls from one size above the top to one size below the bottom, so it enters and
            // leaves unseen.
            float y = s.Y - size + t * (s.H + size * 2f);
            float rot = Ph(s, 0.1, Hash(s.Seed, i, 6)) * MathF.Tau;
            // Fades in over the first tenth of life and out over the last tenth.
            float alpha = Smooth(t * 10f) * Smooth((1f - t) * 10f) * PetalGain;
            var c = Pick(s, i);
            // The modulo keeps the index within the three sprites even if the product reaches 3.
            string sprite = WorldEffectSpriteIds.Petals[(int)(Hash(s.Seed, i, 7) * 3f) % 3];
            if (!Sprite(d, s, sprite, x, y, size, size, rot, c, alpha))
                RotEllipse(d, x, y, size, size * 0.6f, rot, A(s, c, alpha));
        }
    }

    /// <summary>Speed lines: streaks rush across the area from right to left.</summary>
    private static void SpeedLines(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int count = Count(s, 40, 120);
        float speed = MathF.Max(0.1f, s.P0 / 100f);
        for (int i = 0; i < count; i++)
        {
            float y = s.Y + Hash(s.Seed, i, 1) * s.H;
            float len = s.W * (0.15f + 0.3f * Hash(s.Seed, i, 2));
            // Frac 0 puts the line's left end at the right edge (still outside the area); near 1,
            // x is X − len, so the line has fully left on the left side.
            float x = s.X + s.W - Frac(Hash(s.Seed, i, 3) + s.T * 0.5 * speed) * (s.W + len);
            Line(d, x, y, x + len, y, A(s, Pick(s, i), 0.6f), (1f + 2f * Hash(s.Seed, i, 4)) * s.U, true);
        }
    }

    /// <summary>Notes: musical notes rise and sway on the beat; a dot and stem stand in without sprites.</summary>
    private static void Notes(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int count = Count(s, 16, 60);
        for (int i = 0; i < count; i++)
        {
            float period = 8f + 6f * Hash(s.Seed, i, 1);
            if (!Emitted(s, i, period, 2)) continue;
            float t = Life(s, i, period, 2);
            int key = Key(i, Generation(s, i, period, 2));
            float size = s.Sz * (16f + 14f * Hash(s.Seed, key, 3)) * (1f + s.Pulse * 0.15f);
            float x = s.X + Hash(s.Seed, key, 4) * s.W + Sn(s, 0.25, Hash(s.Seed, i, 5)) * 24f * s.U;
            // Rises from one size below the bottom to one size above the top.
            float y = s.Bottom + size - t * (s.H + size * 2f);
            // Fades in over the first eighth and out over the last sixth.
            float alpha = Smooth(t * 8f) * Smooth((1f - t) * 6f) * NoteGain;
            var c = Pick(s, i);
            string sprite = WorldEffectSpriteIds.Notes[(int)(Hash(s.Seed, i, 6) * 3f) % 3];
            if (!Sprite(d, s, sprite, x, y, size, size, Sn(s, 0.5, Hash(s.Seed, i, 7)) * 0.3f, c, alpha))
            {
                // Fallback note: a tilted ellipse for the head and a stem rising from its right
                // side.
                RotEllipse(d, x, y + size * 0.4f, size * 0.35f, size * 0.25f, -0.4f, A(s, c, alpha));
                Line(d, x + size * 0.3f, y + size * 0.4f, x + size * 0.3f, y - size * 0.6f, A(s, c, alpha), 2f * s.U);
            }
        }
    }

    /// <summary>Thunder: rain with a lightning flash at hashed moments, a bolt and a white wash.</summary>
    private static void Thunder(CanvasDrawingSession d, in WorldEffectScene s)
    {
        Rain(d, s, false);
        double interval = SafeFlashInterval(s, 8, 0.5);
        // Time is cut into slots of one interval each, and each slot decides on its own flash from
        // its hash.
        long slot = (long)Math.Floor(s.T / interval);
        float age = (float)(s.T - slot * interval);
        // A slot flashes only when its hash is at most 0.6, and only during its first 0.6 T units.
        // With interval 2: at T = 4.3, age is 0.3, so flash is 0.5 × LightningGain; at T = 5.3,
        // age is 1.3, so there is none.
        if (Hash(s.Seed, (int)slot, 1) > 0.6f || age > 0.6f) return;
        float flash = (1f - age / 0.6f) * LightningGain;
        d.FillRectangle(s.X, s.Y, s.W, s.H, A(s, PureWhite, flash * 0.35f));
        float x = s.X + (0.2f + 0.6f * Hash(s.Seed, (int)slot, 2)) * s.W, y = s.Y;
        string sprite = WorldEffectSpriteIds.Lightnings[(int)(Hash(s.Seed, (int)slot, 3) * 2f) % 2];
        if (Sprite(d, s, sprite, x, s.Y + s.H * 0.35f, s.H * 0.2f, s.H * 0.35f, 0f, PureWhite, flash)) return;
        // Fallback bolt: eight segments, each 9% of the height lower and jittered up to ±4% of the
        // width sideways, ending 72% of the way down.
        for (int k = 0; k < 8; k++)
        {
            float nx = x + (Hash(s.Seed, (int)slot, 10 + k) - 0.5f) * s.W * 0.08f, ny = y + s.H * 0.09f;
            Line(d, x, y, nx, ny, A(s, PureWhite, flash), 3f * s.U, true);
            x = nx; y = ny;
        }
    }

    /// <summary>Mirror ball: a turning ball hangs at the top and casts glints over the area.</summary>
    private static void MirrorBall(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // 8% of the shorter side, with the size factor floored at 0.3.
        float r = MathF.Min(s.W, s.H) * 0.08f * MathF.Max(0.3f, s.Sz);
        float bx = s.CX, by = s.Y + r * 1.4f;
        // The cord runs from the top edge to the ball's upper rim.
        Line(d, bx, s.Y, bx, by - r, A(s, Ink, 0.8f), 1.5f * s.U);
        if (!Sprite(d, s, WorldEffectSpriteIds.MirrorBall, bx, by, r, r, Ph(s, 0.05) * MathF.Tau, PureWhite, 1f))
            Dot(d, bx, by, r, A(s, Color.FromArgb(255, 200, 200, 210), 1f));
        for (int i = 0; i < MirrorGlintMax; i++)
        {
            float ang = Frac(Hash(s.Seed, i, 1) + s.T * 0.05) * MathF.Tau;
            float dist = (0.3f + 0.7f * Hash(s.Seed, i, 2)) * MathF.Max(s.W, s.H) * 0.6f;
            // The absolute sine keeps glints at or below the ball's centre as they circle.
            float gx = bx + MathF.Cos(ang) * dist, gy = by + MathF.Abs(MathF.Sin(ang)) * dist;
            Glow(d, s, gx, gy, 12f * s.U, Pick(s, i), 0.6f * (0.5f + 0.5f * Sn(s, 0.5, Hash(s.Seed, i, 3))));
        }
    }
}
