/*
 * Draws penlights and popping shapes from scene parameters, together with the pose, easing and
 * polygon-outline helpers they use. Penlights splits the lights into depth layers, each with its
 * own opacity, beam size and height, and poses each light with PenlightPose at a beat time offset
 * per light. ShapePop emits shapes at each whole value of T, and EventEmitted decides which events
 * count. ShapePop saves the blend mode and restores it after drawing.
 */
using Windows.UI;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;

namespace PribeZa;

internal sealed partial class WorldEffectRenderer
{
    // Penlights held up from the bottom edge in depth layers, swaying to the beat. Each light trails two fainter copies slightly behind it in time.
    private static void Penlights(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int count = Count(s, s.P0, 240);
        int mode = (int)s.P1;
        float radius = s.P2 / 100f;
        float swing = s.P3 / 100f;
        // decay is the layer count, 1 to 8; light i falls in layer i mod decay.
        int decay = Math.Clamp((int)s.P4, 1, 8);
        for (int scale = 0; scale < decay; scale++)
        {
            // Layers are drawn back to front. Lower layers are fainter, smaller and raised higher;
            // with decay 4 the opacities are 0.25, 0.5, 0.75 and 1.
            float opacity = (scale + 1f) / decay;
            float beam = 0.45f + 0.55f * opacity;
            float whiteness = 0.7f + 0.3f * opacity;
            for (int index = scale; index < count; index += decay)
            {
                // The hash is stretched by 1.08 and shifted by -0.04 of the width, so lights can
                // sit just past the side edges.
                float ox = s.X + (Hash(s.Seed, index, 1) * 1.08f - 0.04f) * s.W;
                float oy = s.Bottom - s.H * (0.02f + 0.36f * swing * (1f - opacity)) - s.H * 0.02f * Hash(s.Seed, index, 3);
                float length = s.Sz * 150f * beam * (0.9f + 0.2f * Hash(s.Seed, index, 4));
                float width = s.Sz * 19.5f * beam;
                // spread shifts this light's beat; P2 of 100 makes it zero, so all lights move in
                // unison.
                float spread = (1f - radius) * (Hash(s.Seed, index, 2) - 0.5f) * 1.2f;
                // Mode 3 hashes one of the three poses per light.
                int kind = mode == 3 ? (int)(Hash(s.Seed, index, 5) * 3f) : mode;
                Color color = Pick(s, index);
                // Trails 2 and 1 lag by 0.1 and 0.05 beats and are drawn first as single wide
                // lines at 0.14 and 0.28 of whiteness; trail 0 is the current pose.
                for (int trail = 2; trail >= 0; trail--)
                {
                    double beat = s.T + spread - trail / 20.0;
                    (float pan, float tilt, float retract) = PenlightPose(kind, beat);
                    // Retract lifts the tip by a fraction of the length; pan 0 aims straight up,
                    // because fy is -cos(pan).
                    float tipY = oy - length * retract;
                    float fx = MathF.Sin(pan), fy = -MathF.Cos(pan);
                    float tipX = ox + fx * length * tilt;
                    float tipYAim = tipY + fy * length * tilt;
                    float originX = ox - fx * length * 0.08f;
                    float originY = tipY - fy * length * 0.08f;
                    float width2 = whiteness * (trail == 0 ? 1f : 0.28f / trail);
                    if (trail > 0)
                    {
                        Line(d, originX, originY, tipX, tipYAim, A(s, color, width2), width * 1.6f, true);
                        continue;
                    }
                    // The current pose stacks a faint wide halo, the main beam and a whitened
                    // core, then a dark handle reaching 30% of the length back from the tip.
                    Line(d, originX, originY, tipX, tipYAim, A(s, color, width2 * 0.22f), width * 3.2f, true);
                    Line(d, originX, originY, tipX, tipYAim, A(s, color, width2), width, true);
                    Line(d, originX, originY, tipX, tipYAim, A(s, Whiten(color, 0.75f), width2), width * 0.38f, true);
                    Line(d, originX, originY, ox - fx * length * 0.3f, tipY - fy * length * 0.3f, A(s, Color.FromArgb(255, 40, 42, 50), whiteness), width * 1.05f, true);
                }
            }
        }
    }

    // Returns (pan, tilt 0..1, retract 0..1) for a beat position.
    private static (float, float, float) PenlightPose(int mode, double beat)
    {
        // b is the position within a two-beat cycle. Mode 1 nods with a small pan and changing
        // tilt and retract, mode 2 spins through a full turn, and others swing ±0.6 rad.
        float b = Frac(beat / 2.0);
        switch (mode)
        {
            case 1:
                return (0.12f * MathF.Sin(b * MathF.Tau), 0.55f + 0.45f * MathF.Abs(MathF.Cos(b * MathF.Tau)), 0.2f * MathF.Abs(MathF.Sin(b * MathF.Tau)));
            case 2:
                return (b * MathF.Tau, 1f, 0.1f);
            default:
                return (0.6f * MathF.Sin(b * MathF.Tau), 1f, 0.05f);
        }
    }

    /// <summary>
    /// Returns 1 + 2.9(t-1)³ + 1.9(t-1)² for clamped t: 0 at t = 0 and 1 at t = 1, overshooting in
    /// between, for example 1.1125 at t = 0.5.
    /// </summary>
    private static float EaseOutBack(float t)
    {
        t = Clamp01(t) - 1f;
        return 1f + 2.9f * t * t * t + 1.9f * t * t;
    }

    // Shapes that pop up on each beat and fade out. shape-pop
    private static void ShapePop(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // One burst per two units of P0, with at least one.
        int bursts = Math.Max(1, (int)MathF.Round(s.P0 / 2f));
        int shapes = (int)s.P1;
        float size = s.P2 / 100f;
        long eb = (long)Math.Floor(s.T);
        CanvasBlend saved = d.Blend;
        d.Blend = CanvasBlend.SourceOver;

        // Ages run oldest first so newer shapes paint over older ones; any born at 2 or later is
        // skipped.
        for (int age = 2; age >= 0; age--)
        {
            long emitted = eb - age;
            float born = (float)(s.T - emitted);
            if (born < 0f || born >= 2f || !EventEmitted(s, emitted))
                continue;
            for (int slot = 0; slot < bursts; slot++)
            {
                int index = Key(31 + slot, emitted);
                float x = s.X + (0.08f + 0.84f * Hash(s.Seed, index, 1)) * s.W;
                float y = s.Y + (0.1f + 0.8f * Hash(s.Seed, index, 2)) * s.H;
                float max = s.Sz * (40f + 60f * Hash(s.Seed, index, 3)) * size;
                // This factor scales the radius, not the alpha: it pops in with overshoot over
                // 0.35, holds, then shrinks to zero between 1.6 and 2.0.
                float opacity = born < 0.35f ? EaseOutBack(born / 0.35f) : born > 1.6f ? 1f - Smooth((born - 1.6f) / 0.4f) : 1f;
                if (opacity <= 0.01f)
                    continue;
                float rotation = Hash(s.Seed, index, 4) * MathF.Tau + Signed(s.Seed, index, 5) * born * 0.6f;
                // Setting 0 hashes one of five kinds; otherwise the setting minus 1 selects it.
                int kind = shapes == 0 ? (int)(Hash(s.Seed, index, 6) * 5f) : shapes - 1;
                Color color = A(s, Pick(s, index), 1f);
                PopShape(d, s, kind, x, y, max * opacity, rotation, color);
            }
        }
        d.Blend = saved;
    }

    /// <summary>
    /// Kind 0 draws a filled circle, 1 a square, 2 a ring, 3 a plus made of two bars, and any other
    /// kind a triangle outline.
    /// </summary>
    private static void PopShape(CanvasDrawingSession d, in WorldEffectScene s, int kind, float x, float y, float r, float rotation, Color c)
    {
        switch (kind)
        {
            case 0:
                d.FillCircle(x, y, r, c);
                break;
            case 1:
                RotRect(d, x, y, r * 1.6f, r * 1.6f, rotation, c);
                break;
            case 2:
                d.DrawCircle(x, y, r * 0.82f, c, r * 0.32f);
                break;
            case 3:
                RotRect(d, x, y, r * 2f, r * 0.5f, rotation, c);
                RotRect(d, x, y, r * 0.5f, r * 2f, rotation, c);
                break;
            default:
                RoundPolygon(d, x, y, r, 3, rotation, c, r * 0.28f);
                break;
        }
    }

    /// <summary>
    /// Joins vertices spaced τ/sides apart, starting at rotation; the last vertex lands back on the
    /// start and closes the outline. A transparent colour or a radius of 0.5 or less draws nothing.
    /// </summary>
    private static void RoundPolygon(CanvasDrawingSession d, float cx, float cy, float r, int sides, float rotation, Color c, float width)
    {
        if (c.A == 0 || r <= 0.5f)
            return;
        float startX = cx + r * MathF.Cos(rotation), startY = cy + r * MathF.Sin(rotation);
        for (int vertex = 1; vertex <= sides; vertex++)
        {
            float angle = rotation + vertex * MathF.Tau / sides;
            float x = cx + r * MathF.Cos(angle), y = cy + r * MathF.Sin(angle);
            Line(d, startX, startY, x, y, c, width, true);
            startX = x;
            startY = y;
        }
    }

}
