/*
 * Draws three independent effects: bars sweeping across a rotated band, a pulsing dot grid, and
 * rotating arc rings. LineSweep works in a rotated, centred frame where bar spans are fractions
 * from -0.5 to 0.5 of the band length. It passes these to SweepBar, which scales them and adds a
 * highlight at the leading end while the bar moves. Time runs in two-unit segments, and each new
 * segment shifts the bar colours and flips the alternating direction.
 */
using Windows.UI;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;

namespace PribeZa;

internal sealed partial class WorldEffectRenderer
{
    // Parallel bars sweeping across a rotated band every two beats, in one of several entry and exit patterns.
    private static void LineSweep(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int count = Math.Clamp((int)s.P0, 1, 12);
        float angle = s.P1 * MathF.PI / 180f;
        float thickness = s.H * 0.055f * (s.P2 / 100f);
        // The length is 5% more than the diagonal, so the bars reach across the area at any angle.
        float length = MathF.Sqrt(s.W * s.W + s.H * s.H) * 1.05f;
        double time = s.T / 2.0;
        // segment counts two-unit periods, and enter is the 0-to-1 progress within the current
        // one.
        long segment = (long)Math.Floor(time);
        float enter = Frac(time);
        float alternate = (segment & 1L) == 0 ? 1f : -1f;
        int pattern = (int)s.P3;
        float span = thickness * 1.7f;
        // Bars are 1.7 thicknesses apart and centred; with 5 bars the offsets are -2 to 2 spans.
        float center = (count - 1) / 2f;
        Matrix3x2 saved = d.Transform;
        CanvasBlend savedBlend = d.Blend;
        d.Blend = CanvasBlend.SourceOver;
        d.Transform = Matrix3x2.CreateRotation(angle) * Matrix3x2.CreateTranslation(s.CX, s.CY) * saved;
        for (int index = 0; index < count; index++)
        {
            float y = (index - center) * span;
            Color c = Pick(s, (int)(index + segment));
            switch (pattern)
            {
                // Halves shoot outward from the middle and then retract to the ends: wt leads and
                // wb trails by 0.3. Rows farther from the centre start 0.05 later per step.
                case 2: // vertical-beats
                    float wave = 0.05f * MathF.Abs(index - center);
                    float wt = 0.5f * Smooth((enter - wave) / 0.40f);
                    float wb = 0.5f * Smooth((enter - wave - 0.3f) / 0.40f);
                    SweepBar(d, s, -wt, -wb, y, thickness, length, c, -1f, wt < 0.5f);
                    SweepBar(d, s, wb, wt, y, thickness, length, c, 1f, wt < 0.5f);
                    break;
                // The mirror of vertical-beats: bars grow from both ends toward the centre, and
                // middle rows start later.
                case 3: // cross
                    float cross = 0.05f * (center - MathF.Abs(index - center));
                    float cTop = 0.5f * Smooth((enter - cross) / 0.40f);
                    float cBottom = 0.5f * Smooth((enter - cross - 0.3f) / 0.40f);
                    SweepBar(d, s, -0.5f + cBottom, -0.5f + cTop, y, thickness, length, c, 1f, cTop < 0.5f);
                    SweepBar(d, s, 0.5f - cTop, 0.5f - cBottom, y, thickness, length, c, -1f, cTop < 0.5f);
                    break;
                // The bar grows from the left end and retracts back to it; odd segments mirror it
                // to the right end.
                case 4: // zipper
                    float zip = 0.06f * index;
                    float zEnter = Smooth((enter - zip) / 0.38f) - Smooth((enter - zip - 0.45f) / 0.38f);
                    float zFrom = -0.5f, zTo = -0.5f + zEnter;
                    if (alternate < 0f) (zTo, zFrom) = (-zFrom, -zTo);
                    SweepBar(d, s, zFrom, zTo, y, thickness, length, c, alternate, zEnter < 0.98f);
                    break;
                // Three 0.22-long bars per row cycle from -0.7 to 0.7 at a hashed rate independent
                // of segments; odd rows are mirrored.
                case 8: // butterfly-banners
                    int side = (index & 1) == 0 ? 1 : -1;
                    float phase = Ph(s, 0.22 * (0.8 + 0.4 * Hash(s.Seed, index, 1)), Hash(s.Seed, index, 2));
                    for (int canopy = 0; canopy < 3; canopy++)
                    {
                        float raw = Frac(phase + canopy / 3f) * 1.4f - 0.7f;
                        float a = raw, b = raw + 0.22f;
                        if (side < 0f) (a, b) = (-b, -a);
                        SweepBar(d, s, a, b, y, thickness, length, c, side, true);
                    }
                    break;
                case 9: // ribbon
                    // Row thickness follows Bell, with each row delayed 0.06 more.
                    float accumulated = 0.06f * index;
                    float phase2 = Bell((enter - accumulated) / 0.62f);
                    if (phase2 <= 0.01f)
                        break;
                    d.FillRectangle(-length / 2f, y - thickness * phase2 / 2f, length, thickness * phase2, A(s, c, 1f));
                    break;
                default: // corners
                    // The delay depends on the pattern: 6 grows outward from the centre, 7 is
                    // hashed per segment, 5 adds 0.03 per row, and others add 0.06.
                    float start = pattern == 6 ? 0.07f * MathF.Abs(index - center)
                        : pattern == 7 ? 0.3f * Hash(s.Seed, Key(index, segment), 1)
                        : pattern == 5 ? 0.03f * index
                        : 0.06f * index;
                    // Pattern 1 always runs forward, 5 alternates rows and flips each segment, 7
                    // is hashed, and others flip each segment.
                    float side2 = pattern == 1 ? 1f
                        : pattern == 5 ? ((index & 1) == 0 ? 1f : -1f) * alternate
                        : pattern == 7 ? (Hash(s.Seed, Key(index, segment), 2) < 0.5f ? 1f : -1f)
                        : alternate;
                    float phaseEnter = Smooth((enter - start) / 0.42f);
                    float phaseExit = Smooth((enter - start - 0.28f) / 0.42f);
                    // The head is at -0.5 + phaseEnter and the tail follows 0.28 later; a negative
                    // side mirrors the span.
                    float enterX = -0.5f + phaseExit;
                    float enterY = -0.5f + phaseEnter;
                    if (side2 < 0f)
                        (enterX, enterY) = (-enterY, -enterX);
                    SweepBar(d, s, enterX, enterY, y, thickness, length, c, side2, phaseEnter < 1f);
                    break;
            }
        }
        d.Transform = saved;
        d.Blend = savedBlend;
    }

    /// <summary>
    /// a0 and a1 are fractions of length; an empty or reversed span draws nothing. While moving, a
    /// whitened slab 0.12 thickness wide is centred 0.4 thickness beyond the leading end.
    /// </summary>
    private static void SweepBar(CanvasDrawingSession d, in WorldEffectScene s, float a0, float a1, float y, float thickness, float length, Color c, float direction, bool moving)
    {
        if (a1 - a0 <= 0.001f)
            return;
        float x0 = a0 * length, x1 = a1 * length;
        d.FillRectangle(x0, y - thickness / 2f, x1 - x0, thickness, A(s, c, 1f));
        if (!moving)
            return;
        float front = direction > 0f ? x1 : x0;
        d.FillRectangle(front + direction * thickness * 0.4f - thickness * 0.06f, y - thickness / 2f, thickness * 0.12f, thickness, A(s, Whiten(c, 0.6f), 1f));
    }

    // Dot grid pulsing with a radial, diagonal or spiral wave. dot-wave
    private static void DotWave(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // Spacing never falls below 6·U.
        float spacing = MathF.Max(s.Sz * s.P0, 6f * s.U);
        int mode = (int)s.P1;
        float size = s.P2 / 100f;
        while ((s.W / spacing + 1f) * (s.H / spacing + 1f) > 2500f) spacing *= 1.15f;
        // The loop above widens spacing in 15% steps until the grid holds at most about 2500 dots;
        // the grid is then centred.
        int columns = (int)(s.W / spacing) + 1, rows = (int)(s.H / spacing) + 1;
        float x0 = s.X + (s.W - (columns - 1) * spacing) / 2f;
        float y0 = s.Y + (s.H - (rows - 1) * spacing) / 2f;
        // Reducing by 1000, a whole number of wave periods, keeps the float small without changing
        // sin(wave·τ).
        float phase = (float)(s.T * 2.0 * 0.25 % 1000.0);
        for (int row = 0; row < rows; row++)
            for (int col = 0; col < columns; col++)
            {
                float x = x0 + col * spacing, y = y0 + row * spacing;
                float nx = (x - s.CX) / spacing, ny = (y - s.CY) / spacing;
                float distance;
                // Mode 1 draws diagonal bands, mode 2 a two-arm spiral (the angle term adds 2 per
                // turn), and others concentric rings 7 spacings apart.
                switch (mode)
                {
                    case 1:
                        distance = (nx + ny) / 9f - phase;
                        break;
                    case 2:
                        distance = MathF.Sqrt(nx * nx + ny * ny) / 7f + MathF.Atan2(ny, nx) / MathF.Tau * 2f - phase;
                        break;
                    default:
                        distance = MathF.Sqrt(nx * nx + ny * ny) / 7f - phase;
                        break;
                }
                float wave = distance;
                float intensity = 0.5f + 0.5f * MathF.Sin(wave * MathF.Tau);
                // Squaring the intensity keeps dots small except near the peaks; the radius ranges
                // from 12% to 100% of the base size and swells with Pulse.
                float radius = spacing * 0.46f * size * (0.12f + 0.88f * intensity * intensity) * (1f + s.Pulse * 0.15f);
                if (radius < 0.4f)
                    continue;
                d.FillCircle(x, y, radius, A(s, Blend3(s, intensity), 1f));
            }
    }

    // Concentric arcs rotating in alternating directions while their length breathes. arc-rings
    private static void ArcRings(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int rings = Math.Clamp((int)s.P0, 2, 12);
        float gap = s.P1 / 100f;
        float speed = s.P2 / 100f;
        // With n rings the outermost radius is n/(n+0.6) of 0.46·min(W, H), so it stays inside the
        // area.
        float minRadius = MathF.Min(s.W, s.H) * 0.46f / (rings + 0.6f);
        for (int ring = 0; ring < rings; ring++)
        {
            float radius = minRadius * (ring + 1);
            float direction = (ring & 1) == 0 ? 1f : -1f;
            // Rings alternate direction, and outer rings turn faster.
            float angle = Ph(s, speed * (0.07 + 0.035 * ring) * direction, Hash(s.Seed, ring, 1)) * MathF.Tau;
            float sweep = MathF.Tau * (0.18f + 0.50f * (0.5f + 0.5f * Sn(s, 0.125, ring * 0.29f + Hash(s.Seed, ring, 2))));
            float width = minRadius * 0.42f * gap;
            // About one segment per 10 units of arc, clamped to 6 to 96; radius 100 with sweep π
            // gives 31.
            int samples = Math.Clamp((int)(sweep * radius / 10f), 6, 96);
            Color lineColor = A(s, Pick(s, ring), 1f);
            float x = s.CX + radius * MathF.Cos(angle), y = s.CY + radius * MathF.Sin(angle);
            for (int sample = 1; sample <= samples; sample++)
            {
                float a2 = angle + sweep * sample / samples;
                float x2 = s.CX + radius * MathF.Cos(a2), y2 = s.CY + radius * MathF.Sin(a2);
                Line(d, x, y, x2, y2, lineColor, width, true);
                x = x2;
                y = y2;
            }

            // The head dot sits an arc length of 1.6 widths past the end, converted to an angle by
            // dividing by radius.
            float head = angle + sweep + width * 1.6f / radius;
            d.FillCircle(s.CX + radius * MathF.Cos(head), s.CY + radius * MathF.Sin(head), width * 0.32f, lineColor);
        }
    }
}
