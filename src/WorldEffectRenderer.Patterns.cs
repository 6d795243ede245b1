/*
 * Holds the static draw routines for World MV effects, each painting one effect for one instant of
 * the timeline. Every routine reads its settings from the scene's P0 to P2 values, clamps counts
 * into fixed ranges, and derives positions from the scene time T and the scene rectangle before
 * issuing draw calls on the shared CanvasDrawingSession. Stripes, Sunburst and Moire change the
 * session transform and set it back to the saved value before returning, so later drawing is not
 * rotated. Strobe and PulseRings also ask EventEmitted before drawing each flash or wave, and
 * ColorWash falls back to SoftEllipse whenever Sprite returns false.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using UiColor = global::Windows.UI.Color;

namespace PribeZa;

/// <summary>
/// Draws one World MV effect for one instant of the timeline (<see cref="WorldEffectScene"/>).
/// </summary>
internal sealed partial class WorldEffectRenderer : IDisposable
{
    /// <summary>
    /// Draws a horizontal beam, a vertical beam or both, each with six fading trail lines, plus an
    /// optional grid of dots that brighten near the beams. With P0 outside 0 to 2, neither beam
    /// flag is set and only the dot grid can appear.
    /// </summary>
    private static void LaserScan(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int mode = (int)s.P0;                 // 0 horizontal, 1 vertical, 2 both scan lines
        bool rainbow = s.P1 >= 0.5f;

        float lineY = s.Y + (0.5f + 0.5f * Sn(s, 0.125)) * s.H;
        // The vertical beam uses the rate 0.125 / 1.375 (about 0.091) instead of 0.125, so the two
        // beams move at different speeds when both are shown.
        float lineX = s.X + (0.5f + 0.5f * Sn(s, 0.125 / 1.375, 0.25f)) * s.W;

        bool horizontalBeam = mode is 0 or 2;
        bool verticalBeam = mode is 1 or 2;

        // Twinkle the point sky behind the beam crossings.
        if (rainbow)
        {
            // The dot spacing never drops below 12, which bounds the number of dots for small U:
            // at U = 0.2, 40 * 0.2 = 8 is raised to 12.
            float pitch = MathF.Max(12f, 40f * s.U);
            UiColor starColor = Pick(s, 2);
            for (float y = s.Y + pitch / 2f; y < s.Bottom; y += pitch)
            for (float x = s.X + pitch / 2f; x < s.Right; x += pitch)
            {
                float proximity = 0f;
                // Proximity falls off as exp(-(distance / 60U)^2), so a dot 60U away from a beam
                // gets about 0.37 and alpha 0.08 + 0.7 * 0.37 ≈ 0.34. Taking the maximum over both
                // beams keeps a crossing point from being brighter than either beam alone.
                if (horizontalBeam) proximity = MathF.Max(proximity, MathF.Exp(-MathF.Pow((y - lineY) / (60f * s.U), 2f)));
                if (verticalBeam) proximity = MathF.Max(proximity, MathF.Exp(-MathF.Pow((x - lineX) / (60f * s.U), 2f)));
                Dot(d, x, y, s.Sz * (1.2f + 1.5f * proximity), A(s, starColor, 0.08f + 0.7f * proximity));
            }
        }

        if (horizontalBeam)
        {
            UiColor core = Pick(s, 0);
            // Echo 6 gets alpha 0.12 * (1 - 6/7) ≈ 0.017 and echo 1 gets about 0.103, so the trail
            // brightens toward the current beam.
            for (int echo = 6; echo >= 1; echo--)   // trails (older places) drawn first, current beam last
            {
                float y = s.Y + (0.5f + 0.5f * Sn(s, 0.125, -echo * 0.01f)) * s.H;
                Line(d, s.X, y, s.Right, y, A(s, core, 0.12f * (1f - echo / 7f)), 2f * s.U);
            }
            // Three strokes from wide to narrow stack into a glow: a 40U halo, a 14U band and a
            // whitened 2U core that widens with Pulse.
            Line(d, s.X, lineY, s.Right, lineY, A(s, core, 0.08f), 40f * s.U);                   // wide key-tinted halo
            Line(d, s.X, lineY, s.Right, lineY, A(s, core, 0.2f), 14f * s.U);
            Line(d, s.X, lineY, s.Right, lineY, A(s, Whiten(core, 0.4f), 0.95f), 2f * s.U * (1f + s.Pulse));
        }
        if (verticalBeam)
        {
            UiColor coreV = Pick(s, 1);
            for (int echo = 6; echo >= 1; echo--)
            {
                // The echo offset subtracts from 0.25 because the current vertical beam
                // already uses 0.25 as its phase offset.
                float x = s.X + (0.5f + 0.5f * Sn(s, 0.125 / 1.375, 0.25f - echo * 0.008f)) * s.W;
                Line(d, x, s.Y, x, s.Bottom, A(s, coreV, 0.12f * (1f - echo / 7f)), 2f * s.U);
            }
            Line(d, lineX, s.Y, lineX, s.Bottom, A(s, coreV, 0.08f), 40f * s.U);
            Line(d, lineX, s.Y, lineX, s.Bottom, A(s, coreV, 0.2f), 14f * s.U);
            Line(d, lineX, s.Y, lineX, s.Bottom, A(s, Whiten(coreV, 0.4f), 0.95f), 2f * s.U * (1f + s.Pulse));
        }
    }

    /// <summary>
    /// Draws a tunnel of nested regular polygons that grow outward from the centre, with each ring
    /// joined to the one inside it by spokes from matching vertices.
    /// </summary>
    private static void WireTunnel(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int sides = Math.Clamp((int)s.P0, 3, 16);
        float turnsTarget = s.P1 / 100f;
        // r0 is 60% of the larger side, and outer rings reach 1.34 * r0, so the last rings extend
        // past the screen edges.
        float r0 = MathF.Max(s.W, s.H) * 0.6f;
        // Phase advances by one puff spacing per 4 / (0.125 * 14) time units, so puffs
        // slide outward and the ring at k = 1 wraps back to the centre.
        float phase = Frac(s.T * 0.125 * 14 / 4);
        // The whole tunnel also turns slowly at rate 0.125 / 8.
        float rotation = Ph(s, 0.125 / 8, 0) * MathF.PI * 2f;

        float prevR = 0f;
        float prevAng = 0f;
        float prevAlpha = 0f;
        for (int i = 0; i < 14; i++)
        {
            // Because phase is a fraction, k always lies in [0, 1). For example, i = 13 with phase
            // 0.9 gives k ≈ 0.993.
            float k = (i + phase) / 14;          // 0 = fresh puff at the centre, 1 = last ring of the arc
            // The exponent 2.3 keeps inner rings tightly packed and spreads outer rings apart. k =
            // 0 gives 0.04 * r0 and k = 0.5 gives about 0.27 * r0.
            float r = r0 * (0.04f + MathF.Pow(k, 2.3f) * 1.3f);
            float ang = turnsTarget * (1f - k) * 2.5f + rotation - MathF.PI / 2f;
            // The first Smooth term takes k * 5 and the second takes (k - 0.85) * 6.6, so the
            // fade-in is tied to small k and the fade-out to k above 0.85.
            float alpha = Smooth(k * 5) * (1f - Smooth((k - 0.85f) * 6.6f)) * (0.6f + 0.4f * s.Pulse);
            UiColor ring = Blend3(s, k * 0.6f);
            Polygon(d, s.CX, s.CY, r, sides, ang, A(s, ring, alpha), (1f + 2.5f * k) * s.U);
            // Spokes need the previous ring's radius, angle and alpha, so ring 0 draws none. The
            // prev values are updated only after the spokes, at the end of each pass.
            if (i > 0)
            {
                // Using the smaller of the two ring alphas keeps a spoke no brighter than the
                // fainter ring it joins.
                UiColor spoke = A(s, Pick(s, 1), MathF.Min(alpha, prevAlpha) * 0.45f);
                for (int v = 0; v < sides; v++)
                {
                    // Vertex v of the previous ring is joined to vertex v of this ring. Their
                    // angles differ by the twist, so the spokes slant and form a spiral.
                    float a1 = prevAng + v * (MathF.PI * 2f / sides);
                    float a2 = ang + v * (MathF.PI * 2f / sides);
                    Line(d, s.CX + prevR * MathF.Cos(a1), s.CY + prevR * MathF.Sin(a1), s.CX + r * MathF.Cos(a2), s.CY + r * MathF.Sin(a2), spoke, 1f * s.U);
                }
            }
            prevR = r;
            prevAng = ang;
            prevAlpha = alpha;
        }
    }

    /// <summary>
    /// Draws segmented equalizer bars that follow the four music bands when any are present, or
    /// seeded noise when none are, with optional peak caps above them.
    /// </summary>
    private static void Equalizer(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int barCount = Math.Clamp((int)s.P0, 2, 96);
        int direction = (int)s.P1;                   // 0 rise up, 1 meet in the middle, 2 hang down
        bool caps = s.P2 >= 0.5f;

        // Bar width splits W evenly, and the gap is 18% of a bar but at least 1. With W = 960 and
        // 48 bars, that gives barW 20, gap 3.6 and a drawn width of 16.4.
        float barW = s.W / barCount;
        float barGap = Math.Max(1f, barW * 0.18f);
        // Segment height is the largest of 4, 10U and H / 40. At H = 1080 and U = 1, that is 27.
        float segment = Math.Max(Math.Max(4f, 10f * s.U), s.H / 40f);
        // A band below zero counts as absent. Music mode starts as soon as any one band is zero or
        // more, and BandOf then reads the absent ones as 0.
        bool hasMusic = s.Band0 >= 0 || s.Band1 >= 0 || s.Band2 >= 0 || s.Band3 >= 0;

        for (int i = 0; i < barCount; i++)
        {
            // hue is the bar's position from 0 at the left to 1 at the right. It feeds the band
            // lookup, the taper and the pulse weighting.
            float hue = i / (float)Math.Max(1, barCount - 1);
            float amp;
            if (hasMusic)
            {
                // position spans 0 to 3 and the band index is capped at 2, so band + 1 never
                // exceeds 3. For example, hue 0.5 gives position 1.5, which mixes Band1 and Band2
                // equally, and hue 1 gives band 2 with fraction 1, which is pure Band3.
                float position = hue * 3f;
                int band = Math.Min(2, (int)position);
                amp = Lerp(BandOf(s, band), BandOf(s, band + 1), position - band) * (0.75f + 0.25f * (0.5f + 0.5f * Sn(s, 1.7 + Hash(s.Seed, i, 1) * 2, Hash(s.Seed, i, 2)))) + s.Pulse * (1f - hue) * 0.3f;
            }
            else
            {
                // Without music, each bar gets its own hashed noise rate and offset. Heights are
                // cut by up to 35% toward the right.
                amp = (0.25f + 0.55f * (0.5f + 0.5f * Noise(s, 0.5 + Hash(s.Seed, i, 1) * 0.6, Hash(s.Seed, i, 3)))) * (1f - 0.35f * hue) + s.Pulse * 0.3f;
            }
            // The lower bound 0.03 still lets a tall bar in a short scene produce zero steps when
            // 0.03 * mirrorHalf is less than one segment.
            amp = Math.Clamp(amp, 0.03f, 1f);

            // Meet-in-the-middle mode (1) uses 45% of H on each side of the centre, while the
            // other modes use 92% from one edge.
            float mirrorHalf = direction == 1 ? s.H * 0.45f : s.H * 0.92f;
            // The step count truncates. With H = 1080, amp 0.5 and segment 27, mirrorHalf is 993.6
            // and steps = (int)(496.8 / 27) = 18.
            int steps = (int)(mirrorHalf * amp / segment);
            float x = s.X + i * barW + barGap / 2;
            float segW = barW - barGap;

            for (int k = 0; k < steps; k++)
            {
                // Colour moves along the blend from 0 at the bar's base toward 0.66 at the full
                // mirrorHalf height.
                UiColor color = Blend3(s, (k * segment) / mirrorHalf * 0.66f);
                float top = (k + 1) * segment;
                // Despite its name, innerGap is the drawn block height: the segment minus a gap of
                // 25% of the segment, but at least 1. For segment 27, the block is 20.25 tall.
                float innerGap = segment - MathF.Max(1f, segment * 0.25f);
                if (direction == 0)
                {
                    // Rising bars stack block k from the bottom edge upward, with its top edge at
                    // Bottom - (k + 1) * segment.
                    d.FillRectangle(x, s.Bottom - top, segW, innerGap, A(s, color, 0.85f));
                }
                else if (direction == 2)
                {
                    d.FillRectangle(x, s.Y + top - segment, segW, innerGap, A(s, color, 0.85f));
                }
                else
                {
                    // In mirrored mode the upper half is drawn at alpha 0.85 and a dimmer 0.5
                    // reflection is drawn below the centre line.
                    d.FillRectangle(x, s.CY - top, segW, innerGap, A(s, color, 0.85f));
                    d.FillRectangle(x, s.CY + top - segment, segW, innerGap, A(s, color, 0.5f));
                }
            }

            if (caps)
            {
                // The cap sits 0.06 above the bar's level plus a per-bar term from Sn, clamped to
                // the full mirrorHalf. It is drawn for every bar, even one with zero steps.
                float pos = Math.Clamp(amp + 0.06f + 0.08f * (0.5f + 0.5f * Sn(s, 0.3, Hash(s.Seed, i, 5))), 0f, 1f) * mirrorHalf;
                UiColor capColor = A(s, Whiten(Blend3(s, 0.66f), 0.5f), 0.9f);
                if (direction == 0)
                {
                    d.FillRectangle(x, s.Bottom - pos - segment * 0.4f, segW, segment * 0.3f, capColor);
                }
                else if (direction == 2)
                {
                    d.FillRectangle(x, s.Y + pos, segW, segment * 0.3f, capColor);
                }
                else
                {
                    // In mirrored mode only the upper cap is drawn.
                    d.FillRectangle(x, s.CY - pos - segment * 0.4f, segW, segment * 0.3f, capColor);
                }
            }
        }
    }

    /// <summary>
    /// Negative (absent) band values read as 0, and any index above 2 reads Band3.
    /// </summary>
    private static float BandOf(in WorldEffectScene s, int band) => MathF.Max(0f, band switch
    {
        0 => s.Band0,
        1 => s.Band1,
        2 => s.Band2,
        _ => s.Band3
    });

    /// <summary>
    /// Draws a radar scope with range rings, crosshairs, a sweep with a fading trail, and blips
    /// that light up as the sweep passes them.
    /// </summary>
    private static void Radar(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // The blip count is P0 scaled by Amount and clamped to 0 to 90, so Amount 0 shows no
        // blips.
        int blipCount = Math.Clamp((int)(s.P0 * s.Amount), 0, 90);
        int ringCount = Math.Clamp((int)s.P1, 1, 8);
        float screenW = s.W;
        float cx = s.CX;
        float cy = s.CY;
        // The scope radius is 46% of the smaller side, so the outermost ring stays inside the
        // screen.
        float radius = MathF.Min(screenW, s.H) * 0.46f;
        UiColor green = Pick(s, 0);

        for (int i = 1; i <= ringCount; i++)
        {
            d.DrawCircle(cx, cy, radius * i / ringCount, A(s, green, 0.25f), 1.2f * s.U);
        }
        Line(d, cx - radius, cy, cx + radius, cy, A(s, green, 0.18f), 1f * s.U);
        Line(d, cx, cy - radius, cx, cy + radius, A(s, green, 0.18f), 1f * s.U);

        float sweep = Ph(s, 0.125) * MathF.PI * 2f;
        // The 24 trail lines step back 0.03 rad each, about 0.69 rad in all. Alpha falls from 0.35
        // for trail 0 to 0.35 * (2/25)^2 ≈ 0.002 for trail 23.
        for (int trail = 0; trail < 24; trail++)
        {
            float ang = sweep - trail * 0.03f;
            float alpha = 0.35f * MathF.Pow(1f - trail / 25f, 2f);
            Line(d, cx, cy, cx + MathF.Cos(ang) * radius, cy + MathF.Sin(ang) * radius, A(s, green, alpha), 3f * s.U);
        }
        Line(d, cx, cy, cx + MathF.Cos(sweep) * radius, cy + MathF.Sin(sweep) * radius, A(s, Whiten(green, 0.5f), 0.9f), 2.5f * s.U);

        // The window number changes every 8 units of T. It goes into the key for each blip, so
        // blip positions are hashed again when a new window starts.
        long eventSlot = (long)Math.Floor(s.T / 8.0);
        for (int slot = 0; slot < blipCount; slot++)
        {
            int idx = Key(slot, eventSlot);
            float slotAngle = Hash(s.Seed, idx, 1) * MathF.PI * 2f;
            float slotRadius = radius * (0.15f + 0.8f * Hash(s.Seed, idx, 2));
            // fade is the fraction of a turn between the sweep angle and the blip angle, measured
            // in the direction the sweep moves. A value near 0 means the sweep has only just
            // passed the blip.
            float fade = Frac((sweep - slotAngle) / (MathF.PI * 2));
            // Brightness falls quadratically with fade: fade 0.5 gives 0.25 before the pulse
            // boost.
            float bright = MathF.Pow(1f - fade, 2f) * (1f + s.Pulse * 0.4f);
            float bx = cx + MathF.Cos(slotAngle) * slotRadius;
            float by = cy + MathF.Sin(slotAngle) * slotRadius;
            // Blips alternate between palette entries 1 and 2.
            UiColor blip = Pick(s, 1 + slot % 2);
            Dot(d, bx, by, 4f * s.Sz, A(s, blip, bright));
            // The outline ring grows from radius 4Sz to 16Sz while it dims, giving each blip a
            // ping ripple.
            d.DrawCircle(bx, by, (4f + 12f * fade) * s.Sz, A(s, blip, bright * 0.5f), 1.2f * s.U);
        }
    }

    /// <summary>
    /// Draws particles that drift outward from the centre and copies each one into every sector,
    /// with a mirrored pair inside each sector.
    /// </summary>
    private static void Kaleidoscope(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int sectors = Math.Clamp((int)s.P0, 2, 24);
        // Style 3 picks a shape for each particle with (int)(hash * 3). Any other value above 1
        // draws the radial-line shape.
        int shapeStyle = (int)s.P1;                  // 3 = random per shape
        // The particle count is ten times Amount, kept between 3 and 30.
        int particleCount = Math.Clamp((int)(10f * s.Amount), 3, 30);
        // P2 is a size percentage, and 0 or below means 100%. The scale also carries U.
        float sizeScale = (s.P2 > 0 ? s.P2 / 100f : 1f) * s.U;

        float outerRadius = MathF.Min(s.W, s.H) * 0.5f;
        float rotation = Ph(s, 0.03125) * MathF.PI * 2f;
        float sectorAngle = MathF.PI * 2f / sectors;

        for (int pi = 0; pi < particleCount; pi++)
        {
            // Each particle starts at a hashed offset and advances at its own rate. Frac wraps the
            // sum, so a particle that reaches the rim restarts near the centre.
            float loop = Hash(s.Seed, pi, 1) + Ph(s, 0.03 * (1 + Hash(s.Seed, pi, 2)));
            // The radius runs from 8% to 98% of the outer radius.
            float rr = outerRadius * (0.08f + 0.9f * Frac(loop));
            float wobble = sectorAngle * 0.5f * (0.5f + 0.5f * Sn(s, 0.05 + 0.05 * Hash(s.Seed, pi, 3), Hash(s.Seed, pi, 4)));
            float fade = rr / outerRadius;
            float size = s.Sz * (12f + 40f * Hash(s.Seed, pi, 5)) * (0.4f + 0.6f * fade) * (1f + s.Pulse * 0.4f);
            int shape = shapeStyle == 3 ? (int)(Hash(s.Seed, pi, 6) * 3f) : shapeStyle;
            // Alpha is shaped by Smooth terms at both ends of the radius range. When it rounds to
            // zero, the continue below skips all 2 * sectors draws for that particle.
            UiColor color = A(s, Blend3(s, Hash(s.Seed, pi, 7) + fade * 0.5f), 0.65f * Smooth(fade * 6) * Smooth((1f - fade) * 5));
            if (color.A == 0) continue;
            for (int sector = 0; sector < sectors; sector++)
            {
                // mirror -1 and +1 place two copies at plus and minus wobble around each sector's
                // axis, which gives the kaleidoscope reflection.
                for (int mirror = -1; mirror <= 1; mirror += 2)
                {
                    float a = rotation + sector * sectorAngle + mirror * wobble;
                    float px = s.CX + MathF.Cos(a) * rr;
                    float py = s.CY + MathF.Sin(a) * rr;
                    switch (shape)
                    {
                        case 0:
                            // sizeScale already contains U, so dividing by U leaves a width of
                            // size * 0.2 times the P2 fraction, with a floor of 6 * sizeScale.
                            d.DrawCircle(px, py, size, color, MathF.Max(6f * sizeScale, size * 0.2f * sizeScale / s.U));
                            break;
                        case 1:
                            RotRect(d, px, py, size, size * 0.5f, a, color);
                            break;
                        default:
                            // The line runs radially from rr - size to rr + size along angle a,
                            // with its own width floor of 8 * sizeScale.
                            Line(d, s.CX + MathF.Cos(a) * (rr - size), s.CY + MathF.Sin(a) * (rr - size), s.CX + MathF.Cos(a) * (rr + size), s.CY + MathF.Sin(a) * (rr + size), color, MathF.Max(8f * sizeScale, size * 0.28f * sizeScale / s.U), true);
                            break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Fills the whole scene with a flash that decays exponentially. It draws only when the current
    /// flash's start is reported as emitted.
    /// </summary>
    private static void Strobe(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // P0 picks a nominal interval of 0.5, 1, 2 or 4 time units (any value above 2 gives 4),
        // and SafeFlashInterval returns the interval actually used.
        double interval = SafeFlashInterval(s, s.P0 switch { 0 => 0.5, 1 => 1, 2 => 2, _ => 4 }, 0.34);
        bool rainbow = s.P1 >= 0.5f;
        float brightness = s.P2 / 100f;
        long flashIndex = (long)Math.Floor(s.T / interval);
        // Time since the flash started is converted into seconds with SecondsPerT, so the decay
        // below is measured in seconds.
        float sincePeak = (float)(s.T - flashIndex * interval) * s.SecondsPerT;
        // The decay time constant is 0.03 + 0.25 * brightness seconds. With P2 = 100 it is 0.28 s,
        // and the envelope drops below 0.004 after ln(250) ≈ 5.5 time constants, about 1.5 s.
        float envelope = MathF.Exp(-sincePeak / (0.03f + brightness * 0.25f));
        if (envelope < 0.004f) return;
        if (!EventEmitted(s, flashIndex * interval)) return;
        // In rainbow mode each flash index takes the next palette entry, and otherwise the flash
        // is opaque white.
        UiColor color = rainbow ? Pick(s, (int)flashIndex) : UiColor.FromArgb(255, 255, 255, 255);
        d.FillRectangle(s.X, s.Y, s.W, s.H, A(s, color, envelope * 0.75f));
    }

    /// <summary>
    /// Draws waves that start at the centre at a fixed interval and expand outward, each living 4
    /// time units as a circle, square, diamond or hexagon.
    /// </summary>
    private static void PulseRings(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int shape = (int)s.P0;
        // P1 / 100 sets the interval, with a minimum of 0.25.
        double interval = Math.Max(0.25, s.P1 / 100.0);
        const int life = 4;
        const float maxRadius = 1.1f;                // in screen diagonal halves
        float screenW = s.W;
        // maxR is 1.1 half-diagonals, so a ring passes the screen corners before it ends.
        float maxR = MathF.Sqrt(screenW * screenW + s.H * s.H) * 0.5f * maxRadius;
        long waveIndex = (long)Math.Floor(s.T / interval);

        // The loop looks back far enough to cover one full life, capped at 18 waves. An interval
        // of 1 gives ceil(4) + 1 = 5, and 0.25 gives 17.
        int waveCount = Math.Min(18, (int)Math.Ceiling(life / interval) + 1);
        for (int w = 0; w < waveCount; w++)
        {
            long bornIndex = waveIndex - w;
            float age = (float)(s.T - bornIndex * interval);
            // Waves outside their 4-unit life are skipped, as are waves whose start time
            // EventEmitted rejects.
            if (age < 0f || age > life) continue;
            if (!EventEmitted(s, bornIndex * interval)) continue;
            float progress = age / life;
            // The exponent 0.8 makes a ring grow fastest early. At half its life the ring is at
            // 0.5^0.8 ≈ 0.57 of maxR.
            float radius = maxR * MathF.Pow(progress, 0.8f);
            float alpha = MathF.Pow(1f - progress, 1.5f) * (0.8f + 0.2f * s.Pulse);
            // The pen width shrinks from 9.5Sz at birth to 1.5Sz at the end of life.
            float pw = s.Sz * (8f * (1f - progress) + 1.5f);
            UiColor color = Pick(s, (int)bornIndex);
            // Pass 0 draws a wide, faint halo at four times the width and 18% alpha. Pass 1 draws
            // the sharp outline.
            for (int pass = 0; pass < 2; pass++)
            {
                UiColor c2 = A(s, color, pass == 0 ? alpha * 0.18f : alpha);
                float w2 = pass == 0 ? pw * 4f : pw;
                // For circles, the halo first tries SoftRing, and when it returns true the stroked
                // halo is skipped.
                if (pass == 0 && shape == 0 && SoftRing(d, s, s.CX, s.CY, radius, radius, w2, color, alpha * 0.18f))
                {
                    continue;
                }
                // Shape 1 is an axis-aligned square, shape 2 is a 4-gon started at -π/2 (a
                // diamond), and any other value besides 0 is a hexagon.
                switch (shape)
                {
                    case 0:
                        d.DrawCircle(s.CX, s.CY, radius, c2, w2);
                        break;
                    case 1:
                        d.DrawRectangle(s.CX - radius, s.CY - radius, radius * 2f, radius * 2f, c2, w2);
                        break;
                    case 2:
                        Polygon(d, s.CX, s.CY, radius, 4, -MathF.PI / 2, c2, w2);
                        break;
                    default:
                        Polygon(d, s.CX, s.CY, radius, 6, 0f, c2, w2);
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Draws nested regular polygons that spin in alternating directions, with dots at every
    /// vertex.
    /// </summary>
    private static void SpinShapes(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int sides = Math.Clamp((int)s.P0, 3, 12);
        int nest = Math.Clamp((int)s.P1, 1, 16);
        // The base radius is 46% of the smaller side, scaled by Sz / U but never by more than 1.4.
        float baseR = MathF.Min(s.W, s.H) * 0.46f * MathF.Min(1.4f, s.Sz / s.U);

        for (int i = 0; i < nest; i++)
        {
            float t = (i + 1) / (float)nest;
            // Even layers turn one way and odd layers the other. Each layer's rate rises by 0.01
            // per level from 0.02.
            float dir = i % 2 == 0 ? 1 : -1;
            // Pulse enlarges even layers and shrinks odd layers by up to 10% of Pulse.
            float r = baseR * (0.1f + 0.9f * t) * (1f + s.Pulse * 0.1f * dir);
            float ang = Ph(s, dir * (0.02 + 0.01 * i)) * MathF.PI * 2f;
            UiColor color = Blend3(s, i / (float)nest);
            // A wide outline at alpha 0.18 under a narrow one at 0.75 gives each polygon a soft
            // glow.
            Polygon(d, s.CX, s.CY, r, sides, ang, A(s, color, 0.18f), (8f + 6f * t) * s.U);
            Polygon(d, s.CX, s.CY, r, sides, ang, A(s, color, 0.75f), (2f + 1.5f * t) * s.U);
            for (int v = 0; v < sides; v++)
            {
                // Dots go at ang + v * 2π / sides, the same angles passed to Polygon.
                float a = ang + v * MathF.PI * 2f / sides;
                Dot(d, s.CX + r * MathF.Cos(a), s.CY + r * MathF.Sin(a), (3f + 2f * t) * s.U, A(s, Whiten(color, 0.5f), 0.8f));
            }
        }
    }

    /// <summary>
    /// Fills the screen with scrolling parallel stripes tilted by P0 degrees, cycling through three
    /// palette colours.
    /// </summary>
    private static void Stripes(CanvasDrawingSession d, in WorldEffectScene s)
    {
        float angle = s.P0 * MathF.PI / 180f;
        // Stripe width is P1 * U, at least 4. The period is twice the width, so gaps match
        // stripes.
        float band = MathF.Max(4f, s.P1 * s.U);
        float period = band * 2f;
        // 1.05 diagonals covers the screen at any rotation with a small margin.
        float diag = MathF.Sqrt(s.W * s.W + s.H * s.H) * 1.05f;
        // The scroll spans three periods to match the three-colour cycle, so a shift of exactly 3
        // * period draws the same picture.
        float scroll = Ph(s, 0.25) * period * 3f;

        Matrix3x2 old = d.Transform;
        // Rotation is applied first and then the move to the scene centre, all on top of the
        // existing transform, so stripe coordinates are measured from the centre.
        d.Transform = Matrix3x2.CreateRotation(angle) * Matrix3x2.CreateTranslation(s.CX, s.CY) * old;
        // The index range covers -diag/2 to diag/2 after the scroll, plus one extra stripe on each
        // end.
        int i0 = (int)MathF.Floor((-diag / 2 - scroll) / period) - 1;
        int i1 = (int)MathF.Ceiling((diag / 2 - scroll) / period) + 1;
        for (int i = i0; i <= i1; i++)
        {
            float gx = i * period + scroll;
            // C# % keeps the sign of i, so adding 3 before a second modulo gives 0 to 2. For
            // example, i = -4 gives -1, then 2.
            UiColor color = Pick(s, ((i % 3) + 3) % 3);
            d.FillRectangle(gx, -diag / 2, band, diag, A(s, color, 0.5f + s.Pulse * 0.3f));
        }
        // The original transform is put back so later drawing isn't rotated.
        d.Transform = old;
    }

    /// <summary>
    /// Draws a grid of inset cells whose brightness follows a radial wave (mode 0), a blinking
    /// checkerboard (mode 1) or random flashes (any other mode).
    /// </summary>
    private static void Checker(CanvasDrawingSession d, in WorldEffectScene s)
    {
        float baseCell = MathF.Max(6f, s.P0 * s.U);
        int mode = (int)s.P1;
        float screenW = s.W;

        float cell = baseCell;
        while ((screenW / cell) * (s.H / cell) > 1200) cell *= 1.2f;

        int cols = (int)MathF.Ceiling(screenW / cell);
        int rows = (int)MathF.Ceiling(s.H / cell);
        // phase is the fraction within the current whole unit of T. whole is the count that modes
        // 1 and 2 use to change pattern each unit.
        float phase = Frac(s.T);
        long whole = (long)Math.Floor(s.T);
        float inset = MathF.Max(0.5f, cell * 0.04f);

        for (int row = 0; row < rows; row++)
        for (int col = 0; col < cols; col++)
        {
            float x = s.X + col * cell;
            float y = s.Y + row * cell;
            float bright;
            if (mode == 0)
            {
                float ring = MathF.Sqrt((x - s.CX) * (x - s.CX) + (y - s.CY) * (y - s.CY));
                // Brightness is a cosine of the cell corner's distance from the centre in units of
                // six cells, shifted over time so the rings travel.
                bright = 0.5f + 0.5f * MathF.Cos(MathF.PI * 2f * (ring / (cell * 6f) - Ph(s, 0.5f)));
            }
            else if (mode == 1)
            {
                // Adding whole flips which parity is lit each unit. Lit cells start at 1.0 and
                // decay as (1 - phase)^2 down to 0.15, while unlit cells stay at 0.1.
                bright = ((col + row + whole) % 2 == 0) ? (0.15f + 0.85f * (1f - phase) * (1f - phase)) : 0.1f;
            }
            else
            {
                // Each cell is hashed again every whole unit, and cells whose hash is above 0.6
                // flash and decay as (1 - phase)^1.5.
                bright = Hash(s.Seed, Key(col * 977 + row, whole), 1) > 0.6f ? MathF.Pow(1f - phase, 1.5f) : 0.06f;
            }
            // Colour follows fixed cell parity and is not shifted by whole.
            UiColor color = ((col + row) % 2 == 0) ? Pick(s, 0) : Pick(s, 1);
            d.FillRectangle(x + inset, y + inset, cell - inset * 2f, cell - inset * 2f, A(s, color, 0.08f + 0.55f * bright + 0.15f * s.Pulse));
        }
    }

    /// <summary>
    /// Draws alternating coloured rays turning around an anchor point, with a glow at the anchor.
    /// </summary>
    private static void Sunburst(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int rays = Math.Clamp((int)s.P0, 3, 64);
        float anchor = s.P1;                         // 1 bottom 2 top, otherwise centre
        float screenW = s.W;

        // The anchor is compared exactly with 1 and 2, so only those values move it to the bottom
        // or top edge.
        float anchorY = anchor switch { 1f => s.Bottom, 2f => s.Y, _ => s.CY };
        float rayLength = MathF.Sqrt(screenW * screenW + s.H * s.H) * 1.1f;
        float rotation = Ph(s, 1.0 / 48) * MathF.PI * 2f;
        // Each ray is an ellipse centred rayLength out, so it reaches from the anchor to two ray
        // lengths. Its half width is rayLength * tan(π / rays / 2): for 16 rays that is about 9.8%
        // of the length.
        float halfWidth = rayLength * MathF.Tan(MathF.PI / rays * 0.5f);

        Matrix3x2 old = d.Transform;
        for (int i = 0; i < rays; i++)
        {
            float ang = rotation + i * MathF.PI * 2f / rays;
            UiColor color = A(s, Pick(s, i % 2), 0.18f + 0.15f * s.Pulse);
            // Each ray sets its own rotation about the anchor over the saved transform, and the
            // saved transform is restored after the loop.
            d.Transform = Matrix3x2.CreateRotation(ang) * Matrix3x2.CreateTranslation(s.CX, anchorY) * old;
            d.FillEllipse(rayLength, 0, rayLength, halfWidth, color);
        }
        d.Transform = old;

        Glow(d, s, s.CX, anchorY, s.Sz * 150f * (1f + s.Pulse * 0.4f), Pick(s, 2), 0.7f, 6);
    }

    /// <summary>
    /// Draws laser fans from evenly spaced emitters along the top or bottom edge. The fans sweep
    /// and spread over time, and each emitter has a glow.
    /// </summary>
    private static void LaserShow(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int emitters = Math.Clamp((int)s.P0, 1, 8);
        int beamCount = Math.Clamp((int)s.P1, 1, 12);
        bool top = s.P2 >= 0.5f;
        float diag = MathF.Sqrt(s.W * s.W + s.H * s.H);
        // Screen y grows downward, so +π/2 aims top emitters down and -π/2 aims bottom emitters
        // up.
        float baseDir = top ? MathF.PI / 2 : -MathF.PI / 2;

        for (int e = 0; e < emitters; e++)
        {
            // Emitters sit at the centres of equal slots. With 3 emitters they are at 1/6, 1/2 and
            // 5/6 of W.
            float sx = s.X + (e + 0.5f) / emitters * s.W;
            float sy = top ? s.Y : s.Bottom;
            // Each emitter's spread and sweep use their own phase or rate, so the fans don't move
            // in step.
            float spread = 0.9f * (0.5f + 0.5f * Sn(s, 0.0625, e * 0.3f));
            float sweep = 0.35f * Sn(s, 0.125 * (1 + 0.3 * e), Hash(s.Seed, e, 1));

            for (int b = 0; b < beamCount; b++)
            {
                // Offsets run from -0.5 to 0.5 across the fan. A single beam gets 0, which avoids
                // dividing by zero.
                float offset = beamCount == 1 ? 0f : b / (float)(beamCount - 1) - 0.5f;
                float ang = baseDir + offset * spread * 2 + sweep;
                // End points lie a full diagonal away, so every beam leaves the screen.
                float tx = sx + MathF.Cos(ang) * diag;
                float ty = sy + MathF.Sin(ang) * diag;
                UiColor color = Pick(s, e + b);
                float intensity = 0.7f + 0.3f * s.Pulse;
                // Three strokes from wide to thin: an 18U halo, a 6U band and a whitened core that
                // widens with Pulse.
                Line(d, sx, sy, tx, ty, A(s, color, 0.06f * intensity), 18f * s.U);
                Line(d, sx, sy, tx, ty, A(s, color, 0.18f * intensity), 6f * s.U);
                Line(d, sx, sy, tx, ty, A(s, Whiten(color, 0.3f), 0.9f * intensity), 1.6f * s.U * (1f + s.Pulse * 0.5f));
            }
            Glow(d, s, sx, sy, s.Sz * 40f, Pick(s, e), 0.8f, 4);
        }
    }

    /// <summary>
    /// Draws two overlapping line patterns that interfere, either drifting concentric circles or a
    /// pair of rotating line gratings.
    /// </summary>
    private static void Moire(CanvasDrawingSession d, in WorldEffectScene s)
    {
        bool moving = s.P0 >= 0.5f;
        float spacing = MathF.Max(4f, s.P1 * s.U);
        float diag = MathF.Sqrt(s.W * s.W + s.H * s.H) * 0.6f;
        if (!moving)
        {
            // In static mode two ring sets grow from centres that move opposite to each other.
            // Rings are capped at 80 per set.
            int rings = Math.Min(80, (int)(diag / spacing));
            for (int src = 0; src < 2; src++)
            {
                float sign = src == 0 ? 1 : -1;
                float ox = s.CX + sign * 0.15f * s.W * Sn(s, 0.03125);
                float oy = s.CY + sign * 0.1f * s.H * Cs(s, 0.025);
                UiColor color = A(s, Pick(s, src), 0.35f + 0.15f * s.Pulse);
                for (int k = 1; k <= rings; k++)
                {
                    d.DrawCircle(ox, oy, k * spacing, color, spacing * 0.28f);
                }
            }
        }
        else
        {
            Matrix3x2 old = d.Transform;
            float spin = 0.1f * Sn(s, 1.0 / 48);
            // In moving mode each layer has parallel lines from -diag to diag, capped at 160
            // lines. One layer is rotated by spin and the other by -spin + 0.2, so they always
            // differ in angle.
            int rows = Math.Min(160, (int)(diag * 2 / spacing));
            for (int layer = 0; layer < 2; layer++)
            {
                float off = layer == 0 ? spin : -spin + 0.2f;
                d.Transform = Matrix3x2.CreateRotation(off) * Matrix3x2.CreateTranslation(s.CX, s.CY) * old;
                UiColor color = A(s, Pick(s, layer), 0.35f + 0.15f * s.Pulse);
                for (int k = 0; k <= rows; k++)
                {
                    float gx = -diag + k * spacing;
                    d.DrawLine(gx, -diag, gx, diag, color, spacing * 0.3f);
                }
            }
            // The saved transform is restored after both layers.
            d.Transform = old;
        }
    }

    /// <summary>
    /// Draws 16 outlines that grow outward from the centre and untwist as they grow, as circles,
    /// squares or diamonds.
    /// </summary>
    private static void ZoomBoxes(CanvasDrawingSession d, in WorldEffectScene s)
    {
        float angle = s.P0 * MathF.PI / 180f;
        int shape = (int)s.P1;                       // 1 circles, 2 squares, otherwise diamonds
        const int boxes = 16;
        float screenW = s.W;
        float maxSize = MathF.Max(screenW, s.H) * 0.62f;

        // progressOut advances by T * 0.5. Its fraction places the boxes and its whole part shifts
        // the colour index.
        double progressOut = s.T * 0.125 * boxes / 4;
        float phase = Frac(progressOut);
        long whole = (long)Math.Floor(progressOut);
        for (int i = 0; i < boxes; i++)
        {
            float progress = (i + phase) / boxes;
            // Box size grows quadratically, from 3% to about 143% of maxSize.
            float size = maxSize * (0.03f + progress * progress * 1.4f);
            // Rotation is angle * 8 at the centre and unwinds to zero as a box reaches the
            // outside.
            float rot = angle * (1f - progress) * 8;
            float alpha = Smooth(progress * 5) * (1f - Smooth((progress - 0.8f) * 5));
            // When phase wraps, whole increases and box i moves into box i+1's old place. Indexing
            // by i - whole lets the colour travel with the box instead of jumping.
            UiColor color = A(s, Pick(s, (int)(i - whole)), alpha);
            float w = (1.5f + 4f * progress) * s.U * (1f + s.Pulse * 0.5f);
            switch (shape)
            {
                case 1:
                    d.DrawCircle(s.CX, s.CY, size, color, w);
                    break;
                case 2:
                    Polygon(d, s.CX, s.CY, size, 4, rot - MathF.PI / 2, color, w);
                    break;
                default:
                    // The diamond uses radius size * 1.414 and a π/4 offset, which gives a square
                    // turned 45° whose corners lie further out.
                    Polygon(d, s.CX, s.CY, size * 1.414f, 4, rot + MathF.PI / 4, color, w);
                    break;
            }
        }
    }

    /// <summary>
    /// Draws a Lissajous curve as a comet: a tail that tapers toward its end and a glowing head.
    /// </summary>
    private static void Lissajous(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // P0 picks the x and y frequency pair. Any value outside 0 to 3 gives 5:4.
        var (freqX, freqY) = (int)s.P0 switch
        {
            0 => (1f, 2f),
            1 => (2f, 3f),
            2 => (3f, 4f),
            3 => (3f, 5f),
            _ => (5f, 4f)
        };
        float visible = Math.Clamp(s.P1 / 100f, 0.05f, 1f);      // fraction of one full loop drawn
        // Amplitudes are 42% of each side, scaled by Sz / U up to 1.2.
        float amplitudeX = s.W * 0.42f * MathF.Min(1.2f, s.Sz / s.U);
        float amplitudeY = s.H * 0.42f * MathF.Min(1.2f, s.Sz / s.U);
        float rotation = Ph(s, 1.0 / 32) * MathF.PI * 2f;
        float ripple = Ph(s, 0.125);
        // Line width is 3.2% of the smaller side times the P2 percentage, where 0 or below means
        // 100%.
        float lineWidth = MathF.Min(s.W, s.H) * 0.032f * (s.P2 > 0 ? s.P2 / 100f : 1f) * (1f + s.Pulse * 0.25f);

        // Segments scale with the visible fraction, for example 180 at 0.5, kept between 12 and
        // 360.
        int segments = Math.Clamp((int)(visible * 360), 12, 360);
        float prevX = 0f, prevY = 0f;
        for (int j = 0; j <= segments; j++)
        {
            // u runs from ripple - visible at j = 0 up to ripple at j = segments, so the last
            // point is the head.
            float u = ripple - visible * (1f - j / (float)segments);
            float tx = s.CX + amplitudeX * MathF.Sin(freqX * MathF.PI * 2f * u + rotation);
            float ty = s.CY + amplitudeY * MathF.Sin(freqY * MathF.PI * 2f * u);
            if (j > 0)
            {
                // per-segment taper
                float taper = (j / (float)segments);
                // Width grows from 25% at the tail to full width over the first quarter of the
                // segments, as shaped by Smooth.
                float wTri = 0.25f + 0.75f * Smooth(taper / 0.25f);
                Line(d, prevX, prevY, tx, ty, A(s, Blend3(s, Frac(u)), 1f), lineWidth * wTri, true);
            }
            prevX = tx;
            prevY = ty;
        }
        // After the loop, prevX and prevY hold the head position, where the glow and dot go.
        UiColor dot = Blend3(s, Frac(ripple));
        Glow(d, s, prevX, prevY, lineWidth * 2.2f, dot, 0.35f, 4);
        d.FillCircle(prevX, prevY, lineWidth * 0.32f, A(s, Whiten(dot, 0.7f), 1f));
    }

    /// <summary>
    /// Draws large soft colour patches that drift slowly, using the light-leak sprite when it can
    /// be drawn.
    /// </summary>
    private static void ColorWash(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int patchCount = Math.Clamp((int)s.P0, 1, 16);
        float drift = s.P1 / 100f;
        float screenW = s.W;
        for (int i = 0; i < patchCount; i++)
        {
            // Each patch has a hashed base position within the central 80% of the screen. It
            // drifts by noise scaled by 0.25 * drift of the screen size, with its own noise rate
            // and offset.
            float px = s.CX + (Hash(s.Seed, i, 1) - 0.5f) * screenW * 0.8f + drift * 0.25f * screenW * Noise(s, 0.02 + 0.02 * Hash(s.Seed, i, 2), Hash(s.Seed, i, 3));
            float py = s.CY + (Hash(s.Seed, i, 4) - 0.5f) * s.H * 0.8f + drift * 0.25f * s.H * Noise(s, 0.02 + 0.02 * Hash(s.Seed, i, 5), Hash(s.Seed, i, 6));
            // Patch size is 25% to 45% of the larger side, scaled by Sz / U up to 2.
            float size = MathF.Max(screenW, s.H) * (0.25f + 0.2f * Hash(s.Seed, i, 7)) * MathF.Min(2f, s.Sz / s.U);
            UiColor color = Pick(s, i);
            // The sprite's rotation angle is a hashed base plus a slow sway at rate 1/96.
            float hue = Hash(s.Seed, i, 8) * MathF.PI * 2f + 0.4f * Sn(s, 1.0 / 96, Hash(s.Seed, i, 9));
            // falls back to a soft ellipse when the light-leak sprite can't be drawn
            if (!Sprite(d, s, "fx.lightleak", px, py, size * 1.1f, size * 1.1f, hue,
                Whiten(color, 0.3f), (0.32f + 0.2f * s.Pulse) * 3))
            {
                // The fallback ellipse uses the base alpha without the ×3 factor given to the
                // sprite.
                SoftEllipse(d, s, px, py, size, size, color, 0.32f + 0.2f * s.Pulse, 10);
            }
        }
    }
}
