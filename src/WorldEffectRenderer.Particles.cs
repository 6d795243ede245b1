/*
 * Draws a set of animated particle and light effects onto a Win2D drawing session, one static
 * method per effect, each reading its tuning values P0–P2, size scale, pulse and palette from the
 * WorldEffectScene it is passed by reference. No fields are kept between frames: positions, sizes
 * and colours come from scene values, the time-phase helpers and seeded Hash calls. Most particle
 * effects share one pattern: Life, Emitted and Generation give each slot its life fraction and
 * respawn count, and Key(slot, generation) reseeds per-life attributes. Each routine tries a named
 * sprite first and draws vector primitives only when Sprite returns false. Prism is the only
 * routine that changes the session transform, and it restores the transform before returning.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

internal sealed partial class WorldEffectRenderer : IDisposable
{
    private static void Halo(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // The ray count is clamped to 3..64, so P0 = 2 gives 3 rays and P0 = 100 gives 64.
        int rays = System.Math.Clamp((int)s.P0, 3, 64);
        float cx = s.CX;
        // P1 picks the anchor: 0 puts it a tenth of the height below the top, 1 at the centre, and
        // any other value a tenth above the bottom.
        float cy = s.P1 == 0 ? s.Y + s.H * 0.1f
                 : s.P1 == 1 ? s.CY
                 : s.Bottom - s.H * 0.1f;
        // Three quarters of the scene diagonal, so an 800×600 scene gives rays 750 long before the
        // per-ray 0.75..1 scaling.
        float length = MathF.Sqrt(s.W * s.W + s.H * s.H) * 0.75f;
        // The fan only rotates when P2 is at least 0.5; otherwise every ray keeps a fixed angle.
        float turn = s.P2 >= 0.5f ? Ph(s, 1.0 / 64.0, 0f) * MathF.PI * 2f : 0f;
        // Sz relative to U, used to widen rays in proportion to the scene's size scale.
        float growth = s.Sz / s.U;

        // The backing sprite grows by 0.25×1.2 = 0.3 of its size at full pulse, and its alpha
        // rises from 0.3 to 0.45.
        Sprite(d, s, "fx.rays", cx, cy, s.Sz * 400f * (1f + 0.25f * 1.2f * s.Pulse), s.Sz * 400f * (1f + 0.25f * 1.2f * s.Pulse), turn, Pick(s, 2), 0.3f + 0.6f * 0.25f * s.Pulse);
        for (int k = 0; k < rays; k++)
        {
            float angle = turn + k * MathF.PI * 2f / rays;
            float len = length * (0.75f + 0.25f * Sn(s, 0.06, k * 0.37f));
            float half = length * (0.035f + 0.02f * Hash(s.Seed, k, 1)) * (1f + 0.25f * s.Pulse) * growth;
            float strength = 0.08f + 0.05f * Sn(s, 0.1, k * 0.21f) + 0.05f * s.Pulse;
            var rayColor = Pick(s, k % 2);
            // When the shaft sprite draws, a narrower, whiter core sprite goes on top of it and
            // the vector rays are skipped. Otherwise the same outer and core pair is drawn with
            // Ray.
            if (Shaft(d, s, cx, cy, angle, len, half, rayColor, strength))
            {
                Shaft(d, s, cx, cy, angle, len * 0.8f, half * 0.35f, Whiten(rayColor, 0.4f), strength * 1.2f);
                continue;
            }
            Ray(d, cx, cy, angle, len, half, A(s, rayColor, strength));
            Ray(d, cx, cy, angle, len * 0.8f, half * 0.35f, A(s, Whiten(rayColor, 0.4f), strength * 1.2f));
        }

        Glow(d, s, cx, cy, s.Sz * 170f * (1f + 0.25f * 1.2f * s.Pulse), Pick(s, 2), 0.4f, 6);
    }

    /// <summary>
    /// Returns false without drawing for lengths of 1 or less, which sends Halo to its vector
    /// fallback.
    /// </summary>
    private static bool Shaft(CanvasDrawingSession d, in WorldEffectScene s, float ox, float oy, float angle, float length, float halfWidth, Color c, float alpha)
    {
        if (length <= 1f)
        {
            return false;
        }
        float cos = MathF.Cos(angle);
        float sin = MathF.Sin(angle);
        // The sprite is centred halfway along the ray and gets half the length as its extent along
        // the angle, so it spans from the origin to the tip.
        return Sprite(d, s, "fx.shaft",
            ox + cos * length / 2f, oy + sin * length / 2f, length / 2f,
            halfWidth * 1.4f, angle, c, alpha * 2.82f);
    }

    private static void LensFlare(CanvasDrawingSession d, in WorldEffectScene s)
    {
        float fx;
        float fy;
        // Mode 0 sweeps the flare source across the scene, mode 1 swings it around the centre at
        // 30% height, and any other value pins it at the upper-left quarter point.
        switch ((int)s.P0)
        {
            case 0:
                float t = Ph(s, 1.0 / 32.0, 0f);
                // As t goes from 0 to 1, x runs from 0.1 W left of the scene to 0.1 W past its
                // right edge, and y arcs from 0.55 H up to 0.15 H at t = 0.5 and back.
                fx = s.X + (-0.1f + 1.2f * t) * s.W;
                fy = s.Y + s.H * (0.55f - 0.4f * MathF.Sin(t * MathF.PI));
                break;
            case 1:
                fx = s.CX + 0.4f * s.W * Sn(s, 1.0 / 24.0, 0f);
                fy = s.Y + s.H * 0.3f;
                break;
            default:
                fx = s.X + s.W * 0.25f;
                fy = s.Y + s.H * 0.25f;
                break;
        }

        float grow = 1f + 0.5f * s.Pulse;
        var warm = Whiten(Pick(s, 0), 0.4f);
        Glow(d, s, fx, fy, s.Sz * 150f * grow, warm, 0.9f, 7);
        Spark(d, s, fx, fy, s.Sz * 12f, Color.FromArgb(255, 255, 255, 255), 0.95f);

        if (s.P1 >= 0.5f)
        {
            // The horizontal streak is 0.42 W wide. A thin vertical streak is added only when that
            // sprite succeeds; otherwise three flat ellipses stand in for both.
            if (Sprite(d, s, "fx.flare.streak", fx, fy, s.W * 0.42f, s.Sz * 17f * grow, 0f, warm, 1.18f))
            {
                Sprite(d, s, "fx.flare.streak", fx, fy, s.Sz * 70f, s.Sz * 8.5f, MathF.PI / 2f, warm, 0.16f);
            }
            else
            {
                d.FillEllipse(fx, fy, s.W * 0.42f, s.Sz * 4f * grow, A(s, warm, 0.35f));
                d.FillEllipse(fx, fy, s.W * 0.22f, s.Sz * 1.6f, A(s, warm, 0.6f));
                d.FillEllipse(fx, fy, s.Sz * 2f, s.Sz * 70f, A(s, warm, 0.25f));
            }
        }

        // Ghosts are placed along the line from the source through the scene centre, the usual
        // lens-flare axis.
        float dx = s.CX - fx;
        float dy = s.CY - fy;
        for (int k = 0; k < 7; k++)
        {
            // u is 0.45, 0.77, 1.09, 1.41, 1.73, 2.05 and 2.37 for k = 0..6, so all but the first
            // two ghosts lie past the centre, on the side opposite the source.
            float u = 0.45f + k * 0.32f;
            float gx = fx + dx * u;
            float gy = fy + dy * u;
            float radius = s.Sz * (18f + 70f * Hash(s.Seed, k, 1));
            var c = Pick(s, k + 1);
            // Only the fourth ghost, at u = 1.41, is hexagonal; the rest are rings.
            if (k == 3)
            {
                if (!Sprite(d, s, "fx.bokeh.hex", gx, gy, radius, radius, 0.3f, c, 0.1f))
                {
                    Polygon(d, gx, gy, radius, 6, 0.3f, A(s, c, 0.22f), 2f * s.U);
                    d.FillCircle(gx, gy, radius * 0.85f, A(s, c, 0.05f));
                }
            }
            else if (!Sprite(d, s, "fx.flare.ring", gx, gy, radius / 0.8f, radius / 0.8f, 0f, c, 0.165f))
            {
                d.FillCircle(gx, gy, radius, A(s, c, 0.07f));
                d.DrawCircle(gx, gy, radius, A(s, c, 0.14f), 2f * s.U);
            }
        }
    }

    private static void SparkleTrail(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int sparkles = System.Math.Clamp((int)s.P0, 1, 12);
        // P1 is a percentage of trail length. With P1 = 100 and Amount = 1 there are 18 steps,
        // clamped to 4..60.
        float len = s.P1 / 100f;
        int steps = System.Math.Clamp((int)(18f * len * s.Amount), 4, 60);
        for (int n = 0; n < sparkles; n++)
        {
            double fx = 0.05 + 0.04 * Hash(s.Seed, n, 1);
            double fy = 0.04 + 0.05 * Hash(s.Seed, n, 2);
            float ox = Hash(s.Seed, n, 3);
            float oy = Hash(s.Seed, n, 4);
            var c = Pick(s, n);

            // Counting down from the oldest step draws the tail first, so the head at k = 0 lands
            // on top.
            for (int k = steps; k >= 0; k--)
            {
                float back = k * 0.07f;
                // Each tail point reuses the head's frequency and shifts its phase offset back by
                // back×frequency, so the points trace the head's own curve behind it.
                float herX = s.CX + 0.42f * s.W * Sn(s, fx, ox - back * (float)fx);
                float herY = s.CY + 0.4f * s.H * Sn(s, fy, oy - back * (float)fy);
                // age is 1 at the oldest step and falls toward 0 near the head, driving scatter,
                // size and fade.
                float age = (float)k / steps;

                if (k == 0)
                {
                    float head = s.Sz * 18f * (1f + s.Pulse * 0.6f);
                    Glow(d, s, herX, herY, head * 2.4f, c, 0.6f, 5);
                    Glint(d, s, herX, herY, head * 1.5f, Ph(s, 1.0 / 4.0, 0f) * MathF.PI * 2f, c, 1f, "fx.glint.4");
                    continue;
                }

                // The salt n×977 + k stays distinct per sparkle and step because steps never
                // exceed 60.
                float scatter = Signed(s.Seed, n * 977 + k, 5) * 10f * s.U * age;
                float rise = Signed(s.Seed, n * 977 + k, 6) * 10f * s.U * age;
                float twinkle = 0.5f + 0.5f * Sn(s, 2.5, Hash(s.Seed, n * 977 + k, 7));
                // Tail brightness falls as (1 − age)^1.5, so a point halfway along keeps about
                // 0.35 of the head's strength before twinkle.
                var tail = MathF.Pow(1f - age, 1.5f) * (0.4f + 0.6f * twinkle);
                Spark(d, s, herX + scatter, herY + rise, s.Sz * (1.5f + 3.5f * (1f - age)), Blend3(s, n / 3f + age * 0.3f), tail);
                // Only every third step gets a glint, which keeps the tail from becoming a solid
                // line of crosses.
                if (k % 3 == 0)
                {
                    Glint(d, s, herX + scatter, herY + rise, s.Sz * 10f * (1f - age) * twinkle, 0f, c, tail, "fx.glint.4");
                }
            }
        }
    }

    private static void HeartFloat(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int hearts = Count(s, 22f, 70);
        float sway = s.P0 / 100f;
        bool proud = s.P1 >= 0.5f;
        for (int i = 0; i < hearts; i++)
        {
            float period = 8f + 6f * Hash(s.Seed, i, 1);
            float t = Life(s, i, period, 9);
            if (!Emitted(s, i, period, 9))
            {
                continue;
            }
            // Attributes hashed with key change on each respawn, while those hashed with i (sway,
            // tilt) stay fixed for the slot.
            int key = Key(i, Generation(s, i, period, 9));
            float size = s.Sz * (16f + 22f * Hash(s.Seed, key, 2)) * (1f + 0.25f * s.Pulse);
            float baseX = s.X + Hash(s.Seed, key, 3) * s.W + Sn(s, 0.18 + 0.1 * Hash(s.Seed, i, 4), Hash(s.Seed, i, 5)) * 40f * s.U * sway;
            // y starts 2 × size below the bottom at t = 0 and, assuming Bottom = Y + H, ends 2 ×
            // size above the top at t = 1, so hearts enter and leave off-screen.
            float herY = s.Bottom + size * 2f - t * (s.H + size * 4f);
            // The fade-in argument reaches 1 at t = 1/6 and the fade-out argument drops below 1
            // after t = 2/3.
            float fade = Smooth(t * 6f) * Smooth((1f - t) * 3f) * 0.85f;
            var tilt = Sn(s, 0.2, Hash(s.Seed, i, 6)) * 0.25f * sway;
            var c = Pick(s, i);
            Glow(d, s, baseX, herY, size * 1.9f, c, fade * 0.3f, 4);
            if (!SpriteOver(d, s, "fx.heart", baseX, herY, size * 1.08f, size * 1.08f, tilt, c, fade))
            {
                Heart(d, baseX, herY, size, tilt, A(s, c, fade));
            }
            // With P1 set, only slots whose hash falls below 0.5 carry a glint.
            if (proud && Hash(s.Seed, i, 7) < 0.5f)
            {
                Glint(d, s, baseX + size * 1.2f, herY - size, size * 0.7f * (0.5f + 0.5f * Sn(s, 1.3, Hash(s.Seed, i, 8))), 0f, Whiten(c, 0.6f), fade, "fx.glint.4");
            }
        }
    }

    private static void Prism(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // P0 is the band angle in degrees.
        float angle = s.P0 * MathF.PI / 180f;
        int bands = System.Math.Clamp((int)s.P1, 1, 12);
        // The diagonal ×1.1 is long enough for rotated bands to cover the scene at any angle.
        float span = MathF.Sqrt(s.W * s.W + s.H * s.H) * 1.1f;
        var previous = d.Transform;
        // Bands are drawn in a frame rotated by angle about the scene centre; previous is restored
        // after the loop.
        d.Transform = Matrix3x2.CreateRotation(angle) * Matrix3x2.CreateTranslation(s.CX, s.CY) * previous;
        // 帯ごとに描くところを 1 枚絵から引き写す。
        ICanvasImage? rainbowImage = null;
        Rect slice = default;
        // The prebaked rainbow image is used only when the scene uses its own palette and a sprite
        // set is present; slice is the image's source rectangle.
        if (s.OwnPalette && s.Sprites != null && s.Sprites.TryGetRaw("fx.rainbow", span * PixelScale(d), s.Sz * 150f * PixelScale(d), out var rb, out slice))
        {
            rainbowImage = rb;
        }
        for (int band = 0; band < bands; band++)
        {
            float step = Frac(Ph(s, 1.0 / 48.0, 0f) + (float)band / bands + Hash(s.Seed, band, 1) * 0.1f);
            float width = s.Sz * (90f + 120f * Hash(s.Seed, band, 2));
            // step 0 puts the band fully off one side at −span/2 − width, and step 1 moves it to
            // span/2, so it sweeps completely across.
            float offset = -span / 2f + step * (span + width) - width;
            float alpha = 0.7f * (0.75f + 0.25f * Sn(s, 0.08, band * 0.3f)) * (1f + s.Pulse * 0.6f);
            if (rainbowImage != null)
            {
                var outer = d.Transform;
                // A further −90° turn maps the image's horizontal gradient across the band's
                // width.
                d.Transform = Matrix3x2.CreateRotation(-MathF.PI / 2f) * Matrix3x2.CreateTranslation(offset, span / 2f) * outer;
                // Only the middle 30% of the slice, from 35% to 65% of its width, is stretched
                // into the band.
                var bandSlice = new Rect(slice.X + slice.Width * 0.35, slice.Y, slice.Width * 0.3, slice.Height);
                // Opacity is capped at 1 after scene gain and PrismGain are applied.
                d.DrawImage(rainbowImage, new Rect(0, 0, span, width), bandSlice, MathF.Min(1f, alpha * s.Gain * PrismGain));
                d.Transform = outer;
                continue;
            }
            const int subBands = 7;
            for (int k = 0; k < subBands; k++)
            {
                float u = (k + 0.5f) / subBands;
                var c = s.OwnPalette ? Hsv(k / (float)subBands * 0.8f + band * 0.13f, 0.6f, 1f) : Blend3(s, k / (float)subBands + band * 0.13f);
                // Each strip is widened by half a unit so neighbouring strips overlap instead of
                // leaving hairline gaps. Bell(u) is taken at strip centres for a soft-edged band.
                d.FillRectangle(offset + k * width / subBands, -span / 2f, width / subBands + 0.5f, span, A(s, c, alpha * Bell(u) * 1.4f));
            }
        }
        d.Transform = previous;
    }

    private static void Confetti(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int pieces = Count(s, 110f, 300);
        float pull = s.P0 / 100f;
        int shape = (int)s.P1;
        bool react = s.P2 >= 0.5f;
        float spin = 30f * s.U;
        for (int i = 0; i < pieces; i++)
        {
            float weight = 0.45f + 0.55f * Hash(s.Seed, i, 1);
            // Lighter pieces get longer periods and fall more slowly: weight 1 gives 7 s and
            // weight 0.45 gives about 15.6 s.
            float period = 7f / weight;
            float t = Life(s, i, period, 2);
            if (!Emitted(s, i, period, 2))
            {
                continue;
            }
            int key = Key(i, Generation(s, i, period, 2));
            // spin doubles as a margin: pieces start spin above the top and end spin below the
            // bottom. React mode lifts heavier pieces more on the pulse.
            float drop = s.Y - spin + t * (s.H + spin * 2f) - (react ? s.Pulse * 40f * s.U * weight : 0f);
            // Frac wraps the sideways drift, so a piece pushed past the right edge reappears on
            // the left.
            float baseX = s.X + Frac(Hash(s.Seed, key, 3) + pull * t * 0.4f) * s.W + Sn(s, 0.25 + 0.2 * Hash(s.Seed, i, 4), Hash(s.Seed, i, 5)) * 20f * s.U;
            float flutter = Ph(s, 0.5 + Hash(s.Seed, i, 6), Hash(s.Seed, i, 7));
            // cos of the flutter phase imitates a flat piece turning. Its magnitude narrows the
            // drawn width, and a negative value marks the back face.
            float spread = MathF.Cos(flutter * MathF.PI * 2f);
            float size = s.Sz * (13f + 9f * Hash(s.Seed, key, 8)) * weight;
            var c = Pick(s, i);
            // Shape 2 mixes rectangles and ellipses per slot; otherwise kind equals shape, so 0
            // gives rectangles and any other value gives ellipses in the fallback.
            int kind = shape == 2
                ? (Hash(s.Seed, i, 9) < 0.5f ? 0 : 1)
                : shape;
            float durability = flutter * MathF.PI * 0.6f + Hash(s.Seed, i, 10) * 6f;
            // Shape 2 picks any of six sprites, shape 1 always uses index 3, and other shapes draw
            // from the ConfettiSquares table; the modulo keeps the index inside its range.
            int pick = shape == 2
                ? (int)(Hash(s.Seed, i, 11) * 6f) % 6
                : shape == 1
                    ? 3
                    : ConfettiSquares[(int)(Hash(s.Seed, i, 11) * ConfettiSquares.Length) % ConfettiSquares.Length];
            float pickScale = ConfettiScale[pick];
            // The 0.15 floor keeps an edge-on piece from collapsing to zero width.
            if (!Sprite(d, s, WorldEffectSpriteIds.Confettis[pick], baseX, drop, size * 0.5f * pickScale * MathF.Max(0.15f, MathF.Abs(spread)), size * 0.5f * pickScale, durability, c, 0.95f))
            {
                if (spread < 0f)
                {
                    // The back face is darkened 30% toward black, but only in the vector fallback.
                    c = Mix(c, Color.FromArgb(c.A, 0, 0, 0), 0.3f);
                }
                if (kind == 0)
                {
                    RotRect(d, baseX, drop, size * MathF.Max(0.12f, MathF.Abs(spread)), size * 0.6f, durability, A(s, c, 0.9f));
                }
                else
                {
                    RotEllipse(d, baseX, drop, size * 0.5f * MathF.Max(0.15f, MathF.Abs(spread)), size * 0.5f, durability, A(s, c, 0.9f));
                }
            }
        }
    }

    private static void Embers(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int motes = Count(s, 120f, 320);
        float rise = s.P0 / 100f;
        float sway = s.P1 / 100f;
        float glow = s.P2 / 100f;
        for (int i = 0; i < motes; i++)
        {
            float period = 5f + 4f * Hash(s.Seed, i, 1);
            float t = Life(s, i, period, 2);
            if (!Emitted(s, i, period, 2))
            {
                continue;
            }
            int key = Key(i, Generation(s, i, period, 2));
            float climb = s.H * rise * (0.6f + 0.4f * Hash(s.Seed, key, 3));
            // Motes start 10 U below the bottom and climb a P0-scaled fraction of the height over
            // their life.
            float emberY = s.Bottom + 10f * s.U - t * climb;
            float emberX = s.X + Hash(s.Seed, key, 2) * s.W + sway * t * climb * 0.5f + Sn(s, 0.35 + 0.3 * Hash(s.Seed, i, 4), Hash(s.Seed, i, 5)) * 22f * s.U * glow * t;
            // Flicker is clamped to 0.1..1, so P2 = 0 leaves a steady 0.65.
            float flicker = System.Math.Clamp(0.65f + 0.35f * Sn(s, 2.5 + 3f * Hash(s.Seed, i, 6), Hash(s.Seed, i, 7)) * glow, 0.1f, 1f);
            float alpha = Smooth(t * 8f) * MathF.Pow(1f - t, 1.3f) * flicker * (1f + s.Pulse * 0.6f);
            float size = s.Sz * (2.8f + 4.5f * Hash(s.Seed, key, 8)) * (1f - t * 0.6f);
            // Without rainbow mode, colour runs from C1 through C0 at mid-life to C2; at t = 0.25
            // it is the halfway mix of C1 and C0.
            var c = s.Rainbow ? Pick(s, i) : t < 0.5f ? Mix(s.C1, s.C0, t * 2f) : Mix(s.C0, s.C2, (t - 0.5f) * 2f);
            if (!Sprite(d, s, "fx.ember", emberX, emberY, size * 4f, size * 4f, 0f, Whiten(c, 0.15f), alpha * 1.3f))
            {
                Glow(d, s, emberX, emberY, size * 4f, c, alpha * 0.35f, 3);
                Dot(d, emberX, emberY, size, A(s, Whiten(c, 0.3f), alpha));
            }
            // Only keys whose hash falls below 0.25 trail a short streak, angled against the sway.
            if (Hash(s.Seed, key, 9) < 0.25f)
            {
                Line(d, emberX, emberY, emberX - sway * size * 2f, emberY + size * 6f, A(s, c, alpha * 0.5f), size * 0.8f, true);
            }
        }
    }

    private static void Fireworks(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // P0 sets seconds between launches: 1, 2, 4, and 8 for any value from 3 up.
        double period = s.P0 switch
        {
            0 => 1.0,
            1 => 2.0,
            2 => 4.0,
            _ => 8.0,
        };
        int sparks = System.Math.Clamp((int)(s.P1 * s.Amount), 8, 140);
        float blast = s.P2 / 100f;
        long lastShot = (long)System.Math.Floor(s.T / period);
        // A shot lives 4.7 s (1.2 s rise plus 3.5 s burst), so this many recent shots can still be
        // live, e.g. period 1 gives 6 and period 8 gives 2.
        int visible = System.Math.Min(6, (int)System.Math.Ceiling(4.7f / period) + 1);
        for (int j = 0; j < visible; j++)
        {
            long shot = lastShot - j;
            float age = (float)(s.T - shot * period);
            // Shots older than their life, or not emitted at their launch time, are skipped.
            if (age < 0f || age > 4.7f || !EventEmitted(s, shot * period))
            {
                continue;
            }
            // Keying on the shot number keeps target, speed and colours fixed for a shot's whole
            // life.
            int key = Key(77, shot);
            float targetX = s.X + (0.2f + 0.6f * Hash(s.Seed, key, 1)) * s.W;
            float targetY = s.Y + (0.15f + 0.32f * Hash(s.Seed, key, 2)) * s.H;
            var hot = Pick(s, (int)(Hash(s.Seed, key, 4) * 3f));
            var cool = Pick(s, (int)(Hash(s.Seed, key, 4) * 3f) + 1);

            if (age < 1.2f)
            {
                float rise = EaseOut(age / 1.2f);
                // The rocket eases from the bottom up to targetY, and its trail shrinks from 40 U
                // to zero as it slows.
                float apex = s.Bottom - rise * (s.Bottom - targetY);
                if (!Streak(d, s, targetX, apex + 40f * s.U * (1f - rise), targetX, apex, s.Sz * 6f, Whiten(hot, 0.3f), 0.9f))
                {
                    Line(d, targetX, apex, targetX, apex + 40f * s.U * (1f - rise), A(s, hot, 0.5f), 2f * s.U, true);
                    Dot(d, targetX, apex, s.Sz * 3f, A(s, Whiten(hot, 0.6f), 0.9f));
                }
                continue;
            }

            float burst = age - 1.2f;
            float ease = burst / 3.5f;
            if (burst < 0.25f)
            {
                // A flash at the burst point shrinks to nothing over the first 0.25 s.
                Glow(d, s, targetX, targetY, s.Sz * 120f * (1f - burst / 0.25f), Whiten(hot, 0.7f), 0.9f, 5);
            }
            float baseSpeed = s.Sz * (170f + 110f * Hash(s.Seed, key, 3));
            float fade = MathF.Pow(1f - ease, 1.5f);
            for (int k = 0; k < sparks; k++)
            {
                // Separate third arguments (k, k + 500, k + 900) give each spark independent angle
                // jitter, speed and twinkle.
                float angle = k * MathF.PI * 2f / sparks + Hash(s.Seed, key, k) * 0.15f;
                float speed = 0.75f + 0.25f * Hash(s.Seed, key, k + 500);
                float pathA = baseSpeed * speed * EaseOut(burst / 1.4f);
                // The streak tail follows the same path delayed by 0.25 and is floored at 0,
                // so it starts at the centre.
                float pathB = baseSpeed * speed * EaseOut(MathF.Max(0f, burst - 0.25f) / 1.4f);
                // Drop grows with the square of burst time: with blast = 1, U = 1 and burst = 2 s,
                // a spark sags 36 px.
                float gravity = blast * burst * burst * s.U * 9f;
                float gravityB = blast * MathF.Max(0f, burst - 0.25f) * MathF.Max(0f, burst - 0.25f) * s.U * 9f;
                float cos = MathF.Cos(angle);
                float sin = MathF.Sin(angle);
                float x1 = targetX + cos * pathA;
                float y1 = targetY + sin * pathA + gravity;
                // Twinkling starts once ease passes 0.55, about 1.9 s into the burst.
                float twinkle = ease > 0.55f ? 0.5f + 0.5f * Sn(s, 6.0, Hash(s.Seed, key, k + 900)) : 1f;
                var sparkHue = k % 2 == 0 ? hot : cool;
                if (!Streak(d, s, targetX + cos * pathB, targetY + sin * pathB + gravityB, x1, y1, s.Sz * 5.2f * (1f - ease * 0.5f), Whiten(sparkHue, 0.15f), fade * twinkle))
                {
                    Line(d, targetX + cos * pathB, targetY + sin * pathB + gravityB, x1, y1, A(s, sparkHue, fade * 0.5f * twinkle), 2f * s.U, true);
                    Dot(d, x1, y1, s.Sz * 2.6f * (1f - ease * 0.5f), A(s, Whiten(sparkHue, 0.3f), fade * twinkle));
                }
            }
        }
    }

    private static void Bubbles(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int bubbles = Count(s, 26f, 80);
        float wobble = s.P0 / 100f;
        bool burst = s.P1 >= 0.5f;
        var white = Color.FromArgb(255, 255, 255, 255);
        for (int i = 0; i < bubbles; i++)
        {
            float period = 10f + 8f * Hash(s.Seed, i, 1);
            float t = Life(s, i, period, 2);
            if (!Emitted(s, i, period, 2))
            {
                continue;
            }
            int key = Key(i, Generation(s, i, period, 2));
            float radius = s.Sz * (18f + 34f * Hash(s.Seed, key, 2));
            float baseX = s.X + Hash(s.Seed, key, 3) * s.W + Sn(s, 0.15 + 0.1 * Hash(s.Seed, i, 4), Hash(s.Seed, i, 5)) * 30f * s.U * wobble;
            // Each bubble rises 0.75 to 1.1 of the height plus its diameter, so some pop before
            // reaching the top.
            float herY = s.Bottom + radius - t * (s.H * (0.75f + 0.35f * Hash(s.Seed, key, 6)) + radius * 2f);
            // Stretching x by sheen and y by 1/sheen wobbles the outline while keeping its area.
            float sheen = 1f + 0.06f * Sn(s, 0.9, Hash(s.Seed, i, 7)) * wobble;
            var rim = Blend3(s, Hash(s.Seed, key, 8) + Ph(s, 1.0 / 20.0, 0f));
            // 上下端で軽くフェードインさせ
            float fade = Smooth(t * 8f);
            // The last 8% of life is the pop: pop runs from 0 to 1. Burst mode replaces the bubble
            // with an expanding ring and six droplets; otherwise the bubble simply fades.
            if (t > 0.92f)
            {
                float pop = (t - 0.92f) / 0.08f;
                if (burst)
                {
                    if (!SoftRing(d, s, baseX, herY, radius * (1f + pop * 0.6f), radius * (1f + pop * 0.6f), 3f * s.U, rim, (1f - pop) * 0.3f))
                    {
                        d.DrawCircle(baseX, herY, radius * (1f + pop * 0.6f), A(s, rim, (1f - pop) * 0.6f), 1.5f * s.U);
                    }
                    int droplets = 6;
                    for (int k = 0; k < droplets; k++)
                    {
                        float ang = k * MathF.PI * 2f / droplets + Hash(s.Seed, key, k + 20);
                        Dot(d, baseX + MathF.Cos(ang) * radius * (1f + pop), herY + MathF.Sin(ang) * radius * (1f + pop), s.Sz * 2f * (1f - pop), A(s, rim, 1f - pop));
                    }
                    continue;
                }
                fade *= 1f - pop;
            }
            if (!Sprite(d, s, "fx.bubble", baseX, herY, radius * sheen, radius / sheen, 0f, Whiten(rim, 0.5f), fade))
            {
                d.FillEllipse(baseX, herY, radius * sheen, radius / sheen, A(s, rim, 0.06f * fade));
                d.DrawEllipse(baseX, herY, radius * sheen, radius / sheen, A(s, rim, 0.45f * fade), 1.6f * s.U);
                Arc(d, baseX, herY, radius * 0.8f * sheen, radius * 0.8f / sheen, 3.6f, 4.9f, A(s, Whiten(rim, 0.5f), 0.6f * fade), 2.4f * s.U, 8);
                Dot(d, baseX - radius * 0.38f, herY - radius * 0.42f, radius * 0.13f, A(s, white, 0.8f * fade));
            }
        }
    }

    private static void Fireflies(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int count = Count(s, 45f, 140);
        float dart = s.P0 / 100f;
        float radius = s.P1 / 100f;
        for (int i = 0; i < count; i++)
        {
            // Home positions are fixed per slot inside a P1-scaled box around the centre; only the
            // noise offsets move them.
            float px = s.CX + (Hash(s.Seed, i, 1) - 0.5f) * s.W * radius;
            float py = s.CY + (Hash(s.Seed, i, 2) - 0.5f) * s.H * radius;
            float lift = Noise(s, 0.05 + 0.04 * Hash(s.Seed, i, 3), Hash(s.Seed, i, 4)) * 90f * s.U;
            float twist = Noise(s, 0.045 + 0.04 * Hash(s.Seed, i, 5), Hash(s.Seed, i, 6)) * 70f * s.U;
            float x = px + lift;
            float y = py + twist;
            // P0 scales the blink frequency, so P0 = 0 stops the blinking.
            float pulse = 0.5f + 0.5f * Sn(s, (0.12 + 0.15 * Hash(s.Seed, i, 7)) * dart, Hash(s.Seed, i, 8));
            // Cubing sharpens the blink: a pulse of 0.5 gives only 0.125 light.
            float light = pulse * pulse * pulse * (1f + s.Pulse * 0.5f);
            var c = Pick(s, i);
            Glow(d, s, x, y, s.Sz * 26f, c, light * 0.6f, 5);
            Spark(d, s, x, y, s.Sz * 2.6f, Whiten(c, 0.5f), light);
        }
    }

    private static void Fountain(CanvasDrawingSession d, in WorldEffectScene s)
    {
        float aim = s.P0 * MathF.PI / 180f;
        int mode = (int)s.P1;
        float force = s.P2 / 100f;

        // Mode 0 uses one central jet, mode 1 two tilted jets near the sides, and any other value
        // three upright jets at 20%, 50% and 80% of the width.
        int jets = mode switch { 0 => 1, 1 => 2, _ => 3 };
        // Particles are split across jets, and the +1 keeps each jet from getting zero.
        int sparks = Count(s, 140f, 360) / jets + 1;
        for (int j = 0; j < jets; j++)
        {
            float sx = mode switch
            {
                0 => s.CX,
                1 => j == 0 ? s.X + s.W * 0.12f : s.Right - s.W * 0.12f,
                _ => s.X + s.W * (0.2f + 0.3f * j),
            };
            float tilt = mode == 1 ? (j == 0 ? 0.25f : -0.25f) : 0f;
            float baseY = s.Bottom - 6f * s.U;

            for (int k = 0; k < sparks; k++)
            {
                // The salt j×1000 + k stays distinct per jet because sparks never reach 1000.
                int salt = j * 1000 + k;
                float life = 2.6f + 0.8f * Hash(s.Seed, salt, 1);
                float t = Life(s, salt, life, 2);
                if (!Emitted(s, salt, life, 2))
                {
                    continue;
                }
                int key = Key(salt, Generation(s, salt, life, 2));
                // The launch angle spreads around the jet's tilt by up to half of P0's aim angle.
                float start = tilt + Signed(s.Seed, key, 3) * aim / 2f;
                float speed = s.H * force * (0.7f + 0.3f * Hash(s.Seed, key, 4));
                float progress = t * 1.15f;
                float x = sx + speed * MathF.Sin(start) * 1.6f * progress;
                // 4p(1 − p) peaks at 1 when p = 0.5 (t ≈ 0.43) and brings the drop back to baseY
                // at t ≈ 0.87; after that it falls below the base.
                float y = baseY - speed * MathF.Cos(start) * 4f * progress * (1f - progress);
                float fade = MathF.Pow(1f - t, 0.7f) * (0.7f + 0.3f * s.Pulse);
                var c = Pick(s, salt);
                Spark(d, s, x, y, s.Sz * (3.2f + 2.2f * Hash(s.Seed, key, 5)), c, fade);
                if (k % 7 == 0)
                {
                    Glow(d, s, x, y, s.Sz * 12f, c, fade * 0.4f, 3);
                }
            }
            Glow(d, s, sx, baseY, s.Sz * 60f * (1f + s.Pulse * 0.5f), Pick(s, j), 0.5f, 5);
        }
    }

    private static void Vortex(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // P0 below 0.5 pulls strands inward (ride goes 1 → 0); otherwise they stream outward.
        bool pull = s.P0 < 0.5f;
        int arms = System.Math.Clamp((int)s.P1, 1, 8);
        int strands = Count(s, 240f, 520);
        float reach = MathF.Max(s.W, s.H) * 0.62f;
        float spin = Ph(s, 1.0 / 24.0, 0f) * MathF.PI * 2f;
        for (int i = 0; i < strands; i++)
        {
            float period = 6f + 3f * Hash(s.Seed, i, 1);
            float t = Life(s, i, period, 2);
            if (!Emitted(s, i, period, 2))
            {
                continue;
            }
            int key = Key(i, Generation(s, i, period, 2));
            float ride = pull ? 1f - t : t;
            float distance = reach * MathF.Pow(ride, 1.3f) + 10f * s.U;
            int arm = i % arms;
            // Adding (1 − ride) × 4.2 radians winds strands further round as they near the centre,
            // which forms the spiral arms.
            float armAngle = arm * MathF.PI * 2f / arms + Signed(s.Seed, key, 2) * 0.35f + (1f - ride) * 4.2f + spin;
            float x = s.CX + MathF.Cos(armAngle) * distance;
            // y is scaled by 0.85 so the vortex is a slightly flattened ellipse.
            float y = s.CY + MathF.Sin(armAngle) * distance * 0.85f;
            float fade = Smooth(ride * 4f) * Smooth((1f - ride) * 6f) * (0.4f + 0.6f * (1f - ride));
            float head = s.Sz * (1.4f + 2.6f * (1f - ride)) * (1f + s.Pulse * 0.4f);
            var c = Blend3(s, ride * 0.8f + (float)arm / arms);

            // 尾: 同じ弧を少しだけ遅れた位置から引く
            float backAngle = armAngle - 0.12f;
            // The tail point sits slightly outward when pulling and inward when pushing, so it
            // always trails behind the direction of travel.
            float backDistance = distance * (pull ? 1.06f : 0.94f);
            float backX = s.CX + MathF.Cos(backAngle) * backDistance;
            float backY = s.CY + MathF.Sin(backAngle) * backDistance * 0.85f;
            if (!Streak(d, s, backX, backY, x, y, head * 2f, c, fade))
            {
                Line(d, backX, backY, x, y, A(s, c, fade * 0.7f), head * 1.1f, true);
                Dot(d, x, y, head, A(s, c, fade));
            }
        }
        Glow(d, s, s.CX, s.CY, s.Sz * 80f * (1f + s.Pulse), s.C2, 0.6f, 5);
    }
}
