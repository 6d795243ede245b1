/*
 * Draws time-driven backdrop effects: falling feathers, meteors, ground explosions, a dropped
 * tarai, tumbling candy and looping ribbons. Each effect method takes a drawing session and a
 * scene value, and computes every position, size and alpha from the scene time and seed-keyed
 * hashes, so a frame depends only on its time. Meteor and Explosions cut time into fixed intervals
 * and walk back over recent slots. Each live event in those slots goes to Blast, which layers
 * smoke, fire puffs, flashes, fragments, a shock ring and streaks. Tarai counts from the scene's
 * shot time and adds TaraiImpact, and most draws fall back to plain shapes when a sprite call
 * returns false.
 */
using System;
using System.Numerics;
using Windows.UI;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;

namespace PribeZa;

/// <summary>
/// Draws the seasonal world backdrops. Everything hangs off the playback clock and hashed seeds,
/// so scrubbing, reversing, or seeking always lands on the deterministic picture for that
/// moment. No animation state is kept.
/// </summary>
internal sealed partial class WorldEffectRenderer : IDisposable
{
    /// <summary>
    /// Puffs per pass in Blast; indices 0–2 start with the blast, and 3 and up are embers with a
    /// launch lag.
    /// </summary>
    private const int BlastPuffs = 14;
    private const int MirrorGlintMax = 10;
    private const float BloomScale = 0.25f;
    private const float BloomMaxSide = 640f;
    private const float BloomSourceGain = 1.6f;
    private const float BloomSigmaPerSide = 0.022222223f;
    /// <summary>
    /// Vtable slot indexes for native calls; each must match the interface's method order, or a
    /// different method is invoked.
    /// </summary>
    private const int D2DGetDpiSlot = 52;
    private const int D2DSetTargetSlot = 74;
    private const int D2DGetTargetSlot = 75;
    private const int D2DDrawImageSlot = 83;
    private const int D2DEffectGetOutputSlot = 18;
    // D2D1_INTERPOLATION_MODE_LINEAR.
    // https://learn.microsoft.com/en-us/windows/win32/api/d2d1/ne-d2d1-d2d1_interpolation_mode
    private const int D2DInterpolationLinear = 1;
    // D2D1_COMPOSITE_MODE_PLUS.
    // https://learn.microsoft.com/en-us/windows/win32/direct2d/blend
    private const int D2DCompositePlus = 9;
    // ICanvasResourceWrapperNative::GetNativeResource vtable slot.
    private const int CanvasGetNativeResourceSlot = 3;
    private CanvasRenderTarget? bloomTarget;
    private IntPtr bloomBitmap;
    private GaussianBlurEffect? bloomBlur;
    private CanvasDevice? bloomDevice;
    private bool bloomUnavailable;
    private float bloomSigma;
    private IntPtr bloomOutput;

    private const float FadeInSeconds = 0.5f;
    private const float FadeOutSeconds = 0.9f;

    private static CanvasStrokeStyle? roundStroke;
    private const double PreviewShotLeadSeconds = 0.75;
    // Pause/resume fade windows (seconds).
    internal const float PauseFadeSeconds = 1.2f;
    internal const float ResumeFadeSeconds = 0.5f;
    // Free-running clock epoch (2026-01-01 UTC).
    private const long FreeClockEpochMs = 1767225600000L;
    private const float PetalGain = 1f, LeafGain = 1f, BubbleGain = 1f, HeartGain = 1f;
    private const float NoteGain = 0.75f, LanternGain = 1f, CloudThicknessGain = 0.7f;
    private const float FogGain = 2.4f, AuroraGain = 1.4f, MilkyWayGain = 1.2f;
    private const float NebulaGain = 0.8f, LightLeakGain = 3f, MoonGain = 1.05f;
    private const float MoonCloudGain = 3.5f, SnowCrystalGain = 1.3f, PrismGain = 0.95f;
    private const float RainbowAlpha = 0.75f, SparkMinRadius = 1.6f, StreakGain = 1.3f;
    private const int FormationShapes = 6;
    private const float LightningGain = 1f, ConfettiGain = 1f;

    /// <summary>Feathers (cloudy): three feather sprites drift down with a sway; without sprites,
    /// an ellipse and its shaft stand in.</summary>
    private static void Feathers(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int count = Count(s, 26, 90);
        // Sliders arrive as percentages. Density is floored at 0.25 so the period below stays
        // finite: at density 0.25 and depth 1 a fall lasts 64 s.
        float speed = s.P0 / 100f, sway = s.P1 / 100f, density = System.MathF.Max(0.25f, s.P2 / 100f);
        float margin = 70f * s.U;
        Color shaft = Color.FromArgb(255, 170, 160, 150);
        for (int i = 0; i < count; i++)
        {
            float depth = (0.45f + 0.55f * Hash(s.Seed, i, 1)); // 0.45–1.0; nearer ones fall faster.
            // Farther feathers get longer periods. At density 1, depth 1 gives 16 s, and depth
            // 0.45 gives 16/0.78 ≈ 20.5 s.
            float period = 16f / density / (0.6f + 0.4f * depth);
            float progress = Life(s, i, period, 2);
            if (!Emitted(s, i, period, 2)) continue;
            // Size, x and tilt hash on this key, which changes per generation, so each new fall
            // looks different. Sway phase and stretch hash on i and stay per emitter.
            int key = Key(i, Generation(s, i, period, 2));
            float phase = Sn(s, 0.18 + 0.1 * Hash(s.Seed, i, 3), Hash(s.Seed, i, 4));
            float size = s.Sz * (34f + 26f * Hash(s.Seed, key, 5)) * depth;
            // Frac wraps the sideways drift back across the width; the sway adds up to 50·U,
            // scaled by slider and depth.
            float x = s.X + Frac(Hash(s.Seed, key, 6) + speed * progress * 0.4f) * s.W + phase * 50f * s.U * sway * depth;
            // Progress 0→1 carries the feather from one margin above the top to one margin below
            // the bottom (H=1000, U=1: Y−70 to Y+1070). The |phase| term lifts it at each sway
            // extreme, giving a swinging arc.
            float y = s.Y - margin + progress * (s.H + margin * 2f) - System.MathF.Abs(phase) * 14f * s.U * sway;
            float rot = phase * 0.8f * sway + (Hash(s.Seed, key, 7) - 0.5f) * 1.4f;
            float stretch = System.MathF.Max(0.3f, System.MathF.Abs(Cs(s, 0.07 + 0.06 * Hash(s.Seed, i, 8), Hash(s.Seed, i, 9))));
            // Progress is scaled by 12 on both ends so the in and out ramps act only near the
            // start and end of the fall.
            float alpha = (0.8f + 0.2f * depth) * Smooth(progress * 12f) * Smooth((1f - progress) * 12f);
            Color main = Pick(s, i);
            // Three authored look variants; per-emitter pick so the mix stays even.
            string sprite = WorldEffectSpriteIds.Feathers[(int)(Hash(s.Seed, i, 10) * 3f) % 3];
            if (!Sprite(d, s, sprite, x, y, size * stretch, size, rot, main, alpha))
            {
                RotEllipse(d, x, y, size * 0.3f * stretch, size, rot, A(s, main, alpha * 0.85f));
                // (−sin, cos) is the rotated vertical axis, so the shaft runs along the ellipse's
                // long side, 1.1·size behind and 0.9·size ahead.
                float yawX = -System.MathF.Sin(rot), yawY = System.MathF.Cos(rot);
                Line(d, x - yawX * size * 1.1f, y - yawY * size * 1.1f, x + yawX * size * 0.9f, y + yawY * size * 0.9f, A(s, shaft, alpha * 0.7f), 1.2f * s.U, false);
            }
        }
    }

    /// <summary>Meteor shower (cloudy): streaks ignite overhead, fall with a glowing head, and
    /// burst into a blast near the bottom of the area.</summary>
    private static void Meteor(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // P0 steps 0, 1, 2 select 1, 2 or 4, and any other value selects 8.
        double interval = SafeFlashInterval(s, s.P0 switch { 0f => 1, 1f => 2, 2f => 4, _ => 8 }, 0.34);
        // P1 is a tilt from vertical in degrees.
        float spreadRad = s.P1 * System.MathF.PI / 180f;
        // Meteors land 8% of the height above the bottom edge.
        float sizeMul = s.P2 / 100f, impactY = s.Bottom - s.H * 0.08f;
        float sinA = System.MathF.Sin(spreadRad), cosA = System.MathF.Cos(spreadRad);
        long current = (long)System.Math.Floor(s.T / interval);
        // Enough slots to cover the 4.2 s life, capped at 8: interval 1 gives ceil(4.2)+1 = 6
        // slots, and interval 0.5 gives 10, capped to 8.
        int span = System.Math.Min(8, (int)System.Math.Ceiling(4.2f / interval) + 1);
        for (int back = 0; back < span; back++)
        {
            long k = current - back;
            double t0 = k * interval;
            float age = (float)(s.T - t0);
            // Life is 1.6 s of fall plus the 2.6 s blast passed below, 4.2 s in total.
            if (age < 0f || age > 4.2f || !EventEmitted(s, t0)) continue;
            // Hashes key on the slot index, so a given meteor gets the same position and colors
            // whenever its slot is drawn.
            int key = Key(91, k);
            // Impact x lies in the middle 76% of the width.
            float ax = s.X + (0.12f + 0.76f * Hash(s.Seed, key, 1)) * s.W;
            // Path runs from 15% of the height above the top down to impact, and dividing by cos
            // keeps that vertical drop when tilted: at 60° the path doubles. The 0.3 floor caps
            // the stretch near 3.3×.
            float length = (impactY - (s.Y - s.H * 0.15f)) / System.MathF.Max(0.3f, cosA);
            Color hot = Pick(s, (int)k);
            Color core = Whiten(s.C2, 0.6f);
            if (age < 1.6f)
            {
                // u^1.6 accelerates the fall; halfway in time (u 0.5) the head has covered about
                // 33% of the path.
                float u = age / 1.6f, progress = System.MathF.Pow(u, 1.6f);
                // Head backs off from the impact point along the tilt direction by the unfallen
                // fraction, reaching (ax, impactY) at progress 1.
                float hx = ax - sinA * length * (1f - progress), hy = impactY - cosA * length * (1f - progress);
                // Tail length grows from half to full over the fall.
                float width = s.Sz * (10f + 6f * Hash(s.Seed, key, 3)), span2 = s.Sz * (150f + 110f * Hash(s.Seed, key, 2)) * (0.5f + 0.5f * u);
                if (!Streak(d, s, hx - sinA * span2, hy - cosA * span2, hx, hy, width * 3.2f, hot, 1f))
                    Line(d, hx - sinA * span2, hy - cosA * span2, hx, hy, A(s, hot, 0.8f), width * 1.2f, true);
                Glow(d, s, hx, hy, width * 6f, hot, 0.8f, 5);
                if (!Sprite(d, s, WorldEffectSpriteIds.Fires[key & 1], hx, hy, width * 3f, width * 3f, Hash(s.Seed, key, 5) * 2f * System.MathF.PI + age * 2f, Whiten(hot, 0.6f), 1f))
                    Spark(d, s, hx, hy, width * 0.8f, core, 1f);
                // Ten trail sparks sit up to 1.2 tail lengths behind the head and up to two widths
                // to either side. They are placed in the trail's frame and fade with distance
                // back.
                for (int g = 0; g < 10; g++)
                {
                    float back2 = Hash(s.Seed, key, 20 + g) * span2 * 1.2f, side = Signed(s.Seed, key, 40 + g) * width * 2f;
                    float burn = 0.5f + 0.5f * Sn(s, 4f + 3f * Hash(s.Seed, key, 50 + g), Hash(s.Seed, key, 60 + g));
                    Spark(d, s, hx - sinA * back2 - cosA * side, hy - cosA * back2 + sinA * side,
                        s.Sz * (1.2f + 1.6f * Hash(s.Seed, key, 70 + g)), hot,
                        (1f - back2 / (span2 * 1.2f)) * burn * 0.8f);
                }
            }
            else Blast(d, s, key, ax, impactY, s.Sz * 150f * sizeMul, age - 1.6f, 2.6f, hot, core, true, true, true);
        }
    }

    /// <summary>Explosions (cloudy): ground blasts with smoke, flame, a shock ring, and
    /// glinting fragments.</summary>
    private static void Explosions(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // P0 steps 0 and 1 select 1 and 2; any other value selects 4.
        double interval = SafeFlashInterval(s, s.P0 switch { 0f => 1, 1f => 2, _ => 4 }, 0.34);
        // Each slot fires 1–4 blasts.
        int count = System.Math.Clamp((int)s.P1, 1, 4);
        float sizeMul = s.P2 / 100f;
        // P3 and P4 act as on/off toggles at 0.5.
        bool smokeOn = s.P3 >= 0.5f, halo = s.P4 >= 0.5f;
        long current = (long)System.Math.Floor(s.T / interval);
        // This covers the 3.2 s blast life, capped at 10 slots.
        int span = System.Math.Min(10, (int)System.Math.Ceiling(3.2f / interval) + 1);
        for (int back = 0; back < span; back++)
        {
            long k = current - back;
            double t0 = k * interval;
            float age = (float)(s.T - t0);
            if (age < 0f || age > 3.2f || !EventEmitted(s, t0)) continue;
            for (int b = 0; b < count; b++)
            {
                // A separate key per blast index b keeps several blasts in the same slot apart.
                int key = Key(53 + b * 7, k);
                float ax = s.X + (0.12f + 0.76f * Hash(s.Seed, key, 1)) * s.W;
                float ay = s.Y + (0.15f + 0.7f * Hash(s.Seed, key, 2)) * s.H;
                // Radius varies from 0.7 to 1.3 times the base size.
                float r = s.Sz * 130f * sizeMul * (0.7f + 0.6f * Hash(s.Seed, key, 3));
                Blast(d, s, key, ax, ay, r, age, 3.2f, Pick(s, key), Whiten(s.C0, 0.7f), smokeOn, false, halo);
            }
        }
    }

    // ----- Cloudy: explosions (shared ground blast) ------------------------------------------

    /// <summary>Shared blast used by <see cref="Meteor"/> (upward, at the impact point) and
    /// <see cref="Explosions"/> (all around). r scales the whole event; age/life in seconds.</summary>
    private static void Blast(CanvasDrawingSession d, in WorldEffectScene s, int key, float x, float y,
        float r, float age, float life, Color hot, Color core, bool smoke, bool upward, bool ring)
    {
        // Fire tones for the color stages: hot1 and hot2 come from hot, and hot3 mixes hot 55%
        // toward a dark red-brown.
        Color hot1 = Whiten(hot, 0.75f), hot2 = Whiten(hot, 0.25f), hot3 = Mix(hot, Color.FromArgb(255, 90, 24, 12), 0.55f);
        Color fume = Color.FromArgb(255, 72, 66, 62), fumeLight = Color.FromArgb(255, 150, 146, 142);
        // Fireball + smoke + ember puffs.
        for (int pass = smoke ? 0 : 1; pass < 2; pass++)
            for (int i = 0; i < BlastPuffs; i++)
            {
                bool ember = i >= 3;
                // Embers launch with the blast and keep flying to the end of its life.
                float lag = ember ? life * 0.12f * Hash(s.Seed, key, 140 + i) : 0f;
                // Each puff lives 72–92% of the blast life: at life 3.2 and hash 0.5, 2.624 s
                // before lag.
                float life2 = life * (0.72f + 0.2f * Hash(s.Seed, key, 145 + i)) - lag, age2 = age - lag;
                float prog = age2 / life2;
                if (prog <= 0f || prog >= 1f) continue;
                // Upward blasts use only angles −0.1π to −0.9π, which point up on screen since y
                // grows downward. Otherwise the full circle is used.
                float dir = upward ? -System.MathF.PI * (0.1f + 0.8f * Hash(s.Seed, key, 150 + i)) : Hash(s.Seed, key, 150 + i) * 2f * System.MathF.PI;
                // Puff 0 stays within 5% of r as the core. Spread eases out by 1−e^(−6·age), about
                // 95% of full at 0.5 s.
                float spread = (i == 0 ? 0.05f : 0.25f + 0.6f * Hash(s.Seed, key, 155 + i)) * r * (1f - System.MathF.Exp(-age2 * 6f));
                // Subtracted from y, so puffs rise; the denominator slows the climb. With r=100,
                // not upward, at 1 s: 20/1.3 ≈ 15 px.
                float drop = r * (upward ? 0.35f : 0.2f) * age2 * age2 / (1f + 0.3f * age2);
                float pxx = x + System.MathF.Cos(dir) * spread, pyy = y + System.MathF.Sin(dir) * spread * (upward ? 0.7f : 0.85f) - drop;
                // Size starts near 30% of its base and grows toward about 1.9× by the end of the
                // puff.
                float size = r * (i == 0 ? 0.6f : 0.35f + 0.3f * Hash(s.Seed, key, 160 + i)) * (0.3f + 0.7f * (1f - System.MathF.Exp(-age2 * 8f)) + 0.9f * prog);
                float rot = Hash(s.Seed, key, 165 + i) * 2f * System.MathF.PI + Signed(s.Seed, key, 170 + i) * prog * 1.2f;
                if (pass == 0)
                {
                    // The first input crosses 0→1 over progress 0.22–0.38 and the second over
                    // 0.62–1.0, bounding the smoke's fade in and out.
                    float fade = Smooth((prog - 0.22f) / 0.16f) * (1f - Smooth((prog - 0.62f) / 0.38f));
                    if (fade <= 0.002f) continue;
                    float size2 = size * 1.15f;
                    SmokePuff(d, s, pxx, pyy, size2, rot, fume, fade, i);
                    float lite = Smooth((prog - 0.35f) / 0.35f);
                    // A lighter copy over the dark puff blends in from progress 0.35, so smoke
                    // pales as it ages.
                    if (lite > 0.002f) SmokePuff(d, s, pxx, pyy, size2, rot, fumeLight, fade * lite, i);
                    continue;
                }
                // Fire fades over progress 0.24–0.48, before the smoke peaks.
                float alpha = 1f - Smooth((prog - 0.24f) / 0.24f);
                if (alpha <= 0.002f) continue;
                string sprite = WorldEffectSpriteIds.Fires[(key + i) & 1];
                // Two color stages: c ramps over progress 0.03–0.13 and o over 0.12–0.26. Before o
                // starts, hot1 is overlaid by hot2; afterwards, hot2 is overlaid by hot3.
                float c = Smooth((prog - 0.03f) / 0.1f), o = Smooth((prog - 0.12f) / 0.14f);
                Color first, second;
                float aMix;
                if (o <= 0f) { first = hot1; second = hot2; aMix = c; }
                else { first = hot2; second = hot3; aMix = o; }
                // When the base sprite fails, a glow replaces it and no overlay is drawn.
                if (!Sprite(d, s, sprite, pxx, pyy, size, size, rot, first, alpha))
                    Glow(d, s, pxx, pyy, size, hot, alpha * 0.8f, 5);
                else if (aMix > 0.002f) Sprite(d, s, sprite, pxx, pyy, size, size, rot, second, alpha * aMix);
            }
        // Core flash bloom that fades fast at the burst point.
        float flash = life * 0.22f;
        if (age < flash) Glow(d, s, x, y - (upward ? r * 0.3f : 0), r * (0.35f + 0.25f * EaseOut(age / 0.4f)), hot1, 0.7f * (1f - Smooth(age / flash)), 5);
        // A core pop in the first 0.3 s fades in over 0.06 s and then falls off linearly.
        if (age < 0.3f) Glow(d, s, x, y, r * 1.2f * (0.5f + age / 0.6f), core, 0.8f * Smooth(age / 0.06f) * (1f - age / 0.3f), 5);
        // Core white-hot fragments shooting out over 0.2–(life*0.7), fading toward burnout.
        if (age > 0.2f && age < life * 0.7f)
        {
            // Fade input runs from the middle to the end of the fragment window.
            float fade = 1f - Smooth((age / (life * 0.7f) - 0.5f) / 0.5f);
            for (int i = 0; i < 10; i++)
            {
                float dir = upward ? -System.MathF.PI * (0.1f + 0.8f * Hash(s.Seed, key, 180 + i)) : Hash(s.Seed, key, 180 + i) * 2f * System.MathF.PI;
                float age2 = age - 0.2f;
                float spd = r * (0.5f + 0.7f * Hash(s.Seed, key, 185 + i)) * (1f - System.MathF.Exp(-age2 * 3f));
                // Fragments arc downward by r·0.25·t² after launch.
                float pxx = x + System.MathF.Cos(dir) * spd, pyy = y + System.MathF.Sin(dir) * spd + r * 0.25f * age2 * age2;
                float burn = 0.55f + 0.45f * Sn(s, 5f + 3f * Hash(s.Seed, key, 190 + i), Hash(s.Seed, key, 195 + i));
                Spark(d, s, pxx, pyy, s.Sz * (1.6f + 1.4f * Hash(s.Seed, key, 200 + i)), hot1, fade * burn);
            }
        }
        // Expanding shock ring.
        if (ring && age < 1.2f)
        {
            float pr = age / 1.2f;
            // Ring grows from 0.5r to 2r over 1.2 s. Upward blasts flatten it to a quarter height,
            // and its width thins to one U.
            float rad = r * (0.5f + 1.5f * EaseOut(pr)), squash = upward ? 0.25f : 1f, w = r * 0.12f * (1f - pr) + s.U;
            if (!SoftRing(d, s, x, y, rad, rad * squash, w, core, 0.5f * (1f - pr)))
                d.DrawEllipse(x, y, rad, rad * squash, A(s, core, 0.35f * (1f - pr)), w * 0.5f);
        }
        // Flying brand streaks.
        if (age < 1.4f)
        {
            float fly = 1f - Smooth((age / 1.4f - 0.5f) / 0.5f);
            for (int i = 0; i < 16; i++)
            {
                float dir = upward ? -System.MathF.PI * (0.08f + 0.84f * Hash(s.Seed, key, 60 + i)) : Hash(s.Seed, key, 60 + i) * 2f * System.MathF.PI;
                float speed = r * (0.9f + 1.4f * Hash(s.Seed, key, 80 + i)), dx = System.MathF.Cos(dir), dy = System.MathF.Sin(dir), g = r * 1.1f;
                // Ballistic path: x and y advance with the launch speed while y gains g·age², with
                // g = 1.1r.
                float hxx = x + dx * speed * age, hyy = y + dy * speed * age + g * age * age;
                // Velocity is the time derivative of the position; the magnitude floor avoids a
                // divide by zero.
                float vx = dx * speed, vy = dy * speed + g * 2f * age, magnitude = System.MathF.Max(1f, System.MathF.Sqrt(vx * vx + vy * vy));
                // The tail extends r/4 back along the velocity direction.
                float t = r * 0.25f;
                if (!Streak(d, s, hxx - vx / magnitude * t, hyy - vy / magnitude * t, hxx, hyy, s.Sz * 4.5f, hot, fly))
                    Line(d, hxx - vx / magnitude * t, hyy - vy / magnitude * t, hxx, hyy, A(s, hot, fly * 0.6f), s.Sz * 1.6f, true);
            }
        }
    }

    /// <summary>One smoke puff, always drawn with normal source-over blending.</summary>
    private static void SmokePuff(CanvasDrawingSession d, in WorldEffectScene s, float x, float y, float r, float rotation, Color c, float alpha, int variant)
    {
        // Skipped during the bloom pass, and when nearly transparent or under a pixel in size.
        if (alpha <= 0.002f || r <= 1f || s.BloomPass) return;
        // The caller's blend mode is saved and restored, so this puff's source-over blend does not
        // leak out.
        var blend = d.Blend;
        d.Blend = CanvasBlend.SourceOver;
        if (!Sprite(d, s, WorldEffectSpriteIds.Smokes[variant & 1], x, y, r, r, rotation, c, alpha))
            SoftEllipse(d, s, x, y, r * 0.8f, r * 0.65f, c, alpha * 0.6f, 5);
        d.Blend = blend;
    }

    // ----- Tarai ---------------------------------------------------------------------------

    /// <summary>Tarai: drops in from above on the shot moment and lands with a squash wobble
    /// and a small impact.</summary>
    private static void Tarai(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // Negative infinity marks that no shot has happened.
        if (double.IsNegativeInfinity(s.ShotT)) return;
        // Age in seconds since the shot.
        float age = (float)((s.T - s.ShotT) * s.SecondsPerT);
        if (age < 0f || age > 3.4f) return;
        // P0 chooses 1 for the left quarter, 2 for the right quarter, or 3 for a hashed x; other
        // values use the center.
        int corner = (int)s.P0;
        // Size is capped at 40% of the shorter side so the object fits the area.
        float boot = System.MathF.Min(s.Sz * 120f * (s.P1 / 100f), System.MathF.Min(s.W, s.H) * 0.4f);
        bool flying = s.P2 >= 0.5f, trail = s.P3 >= 0.5f;
        // Keying on the shot time in milliseconds gives each shot its own hashed x, and the same
        // shot repeats the same x.
        int key = Key(97, (long)System.Math.Floor(s.ShotT * 1000.0));
        float x = corner switch
        {
            1 => s.X + s.W * 0.25f,
            2 => s.Right - s.W * 0.25f,
            3 => s.X + (0.2f + 0.6f * Hash(s.Seed, key, 1)) * s.W,
            _ => s.CX,
        };
        float restY = s.Bottom - boot * 0.62f;
        float startY = s.Y - boot * 1.3f;
        float y = restY, squash = 1f, angle = 0f;
        // Quadratic drop over 0.55 s: at 0.275 s the object has covered 25% of the way.
        if (age < 0.55f)
        {
            // Accelerating drop from above.
            float p = age / 0.55f;
            y = startY + (restY - startY) * p * p;
            angle = -0.2f * (1f - p);
        }
        else
        {
            float t = age - 0.55f;
            // Damped squash oscillation: at landing, squash is 0.78, and e^(−16t) halves the swing
            // about every 0.043 s.
            squash = 1f - 0.22f * System.MathF.Exp(-t * 16f) * System.MathF.Cos(t * 38f);
            if (flying)
            {
                // Looping shot: bows through a little upward hop, then a smaller second one.
                float lift = boot * 0.35f;
                // First hop rises up to 0.35·size and lasts 0.42 s; the second reaches a quarter
                // of that over 0.2 s.
                if (t < 0.42f) y -= lift * System.MathF.Sin(t / 0.42f * System.MathF.PI);
                else if (t < 0.62f) y -= lift * 0.25f * System.MathF.Sin((t - 0.42f) / 0.2f * System.MathF.PI);
            }
            // Tilt wobble decays as e^(−1.6t) while its frequency rises.
            angle = 0.22f * System.MathF.Exp(-t * 1.6f) * System.MathF.Sin(t * (10f + t * 6f));
        }
        // Alpha fades linearly over the last 0.8 s before 3.4 s.
        float hold = age > 3.4f - 0.8f ? (3.4f - age) / 0.8f : 1f;
        // The impact is drawn before the object so the object lies over it.
        if (age >= 0.55f) TaraiImpact(d, s, key, x, restY + boot * 0.3f, boot, age - 0.55f, trail, hold);
        Color ink = Whiten(s.C0, 0.5f);
        // Width scales by 2−squash against height by squash: at squash 0.78, width is 1.22.
        if (SpriteOver(d, s, "fx.tarai", x, y, boot * (2f - squash), boot * squash, angle, ink, hold)) return;
        var blend = d.Blend;
        d.Blend = CanvasBlend.SourceOver;
        var previous = d.Transform;
        // Scale, then rotate, then translate about the origin; the caller's transform is applied
        // last and restored below.
        d.Transform = Matrix3x2.CreateScale(2f - squash, squash) * Matrix3x2.CreateRotation(angle) * Matrix3x2.CreateTranslation(x, y) * previous;
        Color sole = A(s, s.C0, hold), ankle = A(s, Mix(s.C0, Ink, 0.45f), hold);
        // Six stacked ellipses run from y −0.2 to +0.25·size and narrow from 0.82 to 0.6
        // half-width; only the last uses the ankle color.
        for (int i = 0; i < 6; i++)
        {
            float w = i / 5f;
            d.FillEllipse(0, boot * (-0.2f + 0.45f * w), boot * (0.82f - 0.22f * w), boot * 0.2f, i == 5 ? ankle : sole);
        }
        d.FillEllipse(0, -boot * 0.25f, boot * 0.85f, boot * 0.26f, A(s, Whiten(s.C0, 0.35f), hold));
        d.FillEllipse(0, -boot * 0.22f, boot * 0.72f, boot * 0.19f, ankle);
        d.Transform = previous;
        d.Blend = blend;
    }

    /// <summary>Tarai impact: twelve speed lines off the strike point, side puffs of dust, and
    /// three orbiting glints.</summary>
    private static void TaraiImpact(CanvasDrawingSession d, in WorldEffectScene s, int key, float x, float y, float size, float e, bool lines, float alpha)
    {
        if (lines && e < 0.6f)
        {
            float p = e / 0.6f;
            for (int i = 0; i < 12; i++)
            {
                // Twelve lines fan evenly over the upper half from −0.05π to −0.95π, with small
                // jitter.
                float dir = -System.MathF.PI * (0.05f + 0.9f * i / 11f) + Signed(s.Seed, key, 10 + i) * 0.05f;
                float dist = size * (0.9f + 0.3f * p), len = size * (0.4f + 0.5f * Hash(s.Seed, key, 30 + i)) * (1f - p * 0.5f);
                // Vertical offset is squashed to 0.7 so the fan sits flatter than a circle.
                Ray(d, x + System.MathF.Cos(dir) * dist, y + System.MathF.Sin(dir) * dist * 0.7f, dir, len, s.Sz * 2.4f * (1f - p), A(s, s.C2, (1f - p) * 0.9f * alpha));
            }
        }
        if (e < 1f)
        {
            for (int i = 0; i < 4; i++)
            {
                // Indices 0–1 go left and 2–3 go right.
                float side = i < 2 ? -1f : 1f;
                float dist = size * (0.8f + 0.9f * EaseOut(e / 1f)) * (0.6f + 0.4f * Hash(s.Seed, key, 50 + i));
                SmokePuff(d, s, x + side * dist, y + size * 0.05f - e * size * 0.2f,
                    size * (0.25f + 0.25f * e), Hash(s.Seed, key, 60 + i) * 2f * System.MathF.PI,
                    Color.FromArgb(255, 200, 192, 180), (1f - e) * 0.5f * alpha, i);
            }
            for (int k = 0; k < 3; k++)
            {
                // Three glints 120° apart orbit at 5 rad/s on a flat ellipse above the strike
                // point.
                float phase = (float)(e * 5f + k * 2f * System.MathF.PI / 3f);
                Glint(d, s, x + System.MathF.Cos(phase) * size * 0.7f, y - size * 1.25f + System.MathF.Sin(phase) * size * 0.18f,
                    s.Sz * 14f * (1f - e), phase, Whiten(s.C0, 0.6f), (1f - e) * alpha, "fx.glint.4");
            }
        }
    }

    // ----- Icy: hard-candy drift -----------------------------------------------------------

    /// <summary>Candy (icy): hard-candy confetti tumbles down in a slow breeze.</summary>
    private static void Candy(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int count = Count(s, 40, 140);
        // Density floor 0.25 keeps the period finite: density 1 and depth 0.5 give 16 s.
        float speed = s.P0 / 100f, density = System.MathF.Max(0.25f, s.P1 / 100f), release = s.P2 / 100f;
        float margin = 50f * s.U;
        for (int i = 0; i < count; i++)
        {
            float depth = (0.5f + 0.5f * Hash(s.Seed, i, 1));
            float period = 8f / density / depth;
            float progress = Life(s, i, period, 2);
            if (!Emitted(s, i, period, 2)) continue;
            int key = Key(i, Generation(s, i, period, 2));
            float size = s.Sz * (24f + 20f * Hash(s.Seed, key, 2)) * depth;
            float x = s.X + Frac(Hash(s.Seed, key, 3) + speed * progress * 0.4f) * s.W + Sn(s, 0.2 + 0.2 * Hash(s.Seed, i, 4), Hash(s.Seed, i, 5)) * 14f * s.U;
            float y = s.Y - margin + progress * (s.H + margin * 2f);
            // Spin rate scales with release, and a per-emitter hash picks the direction. The key
            // hash adds a starting angle per generation.
            float rot = Ph(s, (0.2 + 0.5 * Hash(s.Seed, i, 6)) * release, Hash(s.Seed, i, 7)) * 2f * System.MathF.PI * (Hash(s.Seed, i, 8) < 0.5f ? 1f : -1f) + Hash(s.Seed, key, 9) * 6f;
            // The % 4 keeps the variant in range if the hash times 4 reaches 4.
            int variant = (int)(Hash(s.Seed, i, 10) * 4f) % 4;
            float gain = 0.95f * (0.7f + 0.3f * depth);
            Color c = Pick(s, i);
            if (!Sprite(d, s, WorldEffectSpriteIds.Candies[variant], x, y, size, size, rot, Whiten(c, 0.7f), gain))
                CandyShape(d, s, variant, x, y, size, rot, c, gain);
        }
    }

    /// <summary>Fallback shapes for the four candy variants.</summary>
    private static void CandyShape(CanvasDrawingSession d, in WorldEffectScene s, int variant, float x, float y, float size, float rotation, Color c, float alpha)
    {
        float cos = System.MathF.Cos(rotation), sin = System.MathF.Sin(rotation);
        Color dark = A(s, Whiten(c, 0.55f), alpha);
        switch (variant)
        {
            case 0: // tiny three-lobe clover
                RotEllipse(d, x, y, size * 0.5f, size * 0.36f, rotation, A(s, c, alpha));
                // Side lobes sit 0.72·size each way along the rotated x-axis.
                RotEllipse(d, x + cos * size * 0.72f, y + sin * size * 0.72f, size * 0.24f, size * 0.32f, rotation, dark);
                RotEllipse(d, x - cos * size * 0.72f, y - sin * size * 0.72f, size * 0.24f, size * 0.32f, rotation, dark);
                break;
            case 1: // tiny lollipop: stick, round candy, warm center
                Line(d, x, y, x - sin * size * 1.3f, y + cos * size * 1.3f, A(s, PureWhite, alpha), size * 0.12f, false);
                Dot(d, x, y, size * 0.55f, A(s, c, alpha));
                Dot(d, x, y, size * 0.32f, dark);
                break;
            case 2: // twirled spiral candy: spokes around a dark center
                for (int k = 0; k < 5; k++) RotEllipse(d, x, y, size * 0.6f, size * 0.17f, rotation + k * 2f * System.MathF.PI / 5f, A(s, c, alpha));
                Dot(d, x, y, size * 0.2f, dark);
                break;
            default: // striped peppermint swirl disc
                Dot(d, x, y, size * 0.5f, dark);
                for (int k = 0; k < 3; k++) RotEllipse(d, x, y, size * 0.48f, size * 0.08f, rotation + k * System.MathF.PI / 3f, A(s, c, alpha));
                break;
        }
    }

    // ----- Ribbon (easter): ribbons trailing along looping paths -----------------------------

    /// <summary>Ribbon (easter): up to twelve colorful ribbons trail along looping paths, each
    /// drawn as short segments sampled back along its path.</summary>
    private static void Ribbons(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // One to twelve ribbons; P1 selects the path shape in RibbonAt.
        int count = System.Math.Clamp((int)s.P0, 1, 12), path = (int)s.P1;
        // Speed is floored at 0.1 so ribbons keep moving at a zero setting.
        float speed = System.MathF.Max(0.1f, s.P2 / 100f), thickness = s.Sz * 14f * (s.P3 / 100f);
        for (int r = 0; r < count; r++)
        {
            float phase = Hash(s.Seed, r, 1);
            // Each ribbon is offset by up to 10 units of path parameter so ribbons do not overlap.
            double start = s.T * speed * 0.12 + phase * 10;
            // Sampling starts at the newest point (start+0.45) and walks back in 40 steps; each
            // segment joins consecutive samples.
            RibbonAt(s, path, r, start + 0.45, out float lastX, out float lastY);
            for (int i = 39; i >= 0; i--)
            {
                double u = start + 0.45 * i / 40.0;
                RibbonAt(s, path, r, u, out float x, out float y);
                float vx = x - lastX, vy = y - lastY;
                if (vx * vx + vy * vy < s.W * s.W * 0.25f) // drop the seam-wrap jump segment
                {
                    // Along is near 0 at the newest end and near 1 at the oldest.
                    float along = (i + 0.5f) / 40f;
                    float wave = System.MathF.Cos((float)(u * 9 + phase * 6));
                    // Tapers toward the tail and pulses with the twist, floored at 20% so the
                    // ribbon never snaps apart.
                    float width = thickness * (1f - along * 0.8f) * (0.2f + 0.8f * System.MathF.Abs(wave));
                    Color ribbon = Blend3(s, r / (float)count + along * 0.35f);
                    // A negative wave marks the back of the twist, which is darkened.
                    if (wave < 0f) ribbon = Mix(ribbon, Ink, 0.3f);
                    // Fade out over the last stretch of the tail.
                    float line = along < 0.55f ? 0.95f : 0.95f * System.MathF.Pow((1f - along) / 0.45f, 0.8f);
                    Line(d, lastX, lastY, x, y, A(s, ribbon, line), width, true);
                }
                lastX = x; lastY = y;
            }
        }
    }

    /// <summary>
    /// Places ribbon r at parameter u on the chosen path. Frac bounds each sine argument so large u
    /// keeps float precision without changing the result.
    /// </summary>
    private static void RibbonAt(in WorldEffectScene s, int path, int r, double u, out float x, out float y)
    {
        float a = Hash(s.Seed, r, 2), b = Hash(s.Seed, r, 3), c = Hash(s.Seed, r, 4), d = Hash(s.Seed, r, 5);
        switch (path)
        {
            case 0: // easter eight: two lobes sharing one pinch
                float rate = 0.85f + 0.3f * a;
                x = s.CX + s.W * (0.30f + 0.1f * b) * System.MathF.Sin(Frac(u * rate) * 2f * System.MathF.PI);
                // Doubling the rate in y relative to x traces a figure eight.
                y = s.CY + s.H * (0.25f + 0.1f * c) * System.MathF.Sin(Frac(u * rate * 2 + d) * 2f * System.MathF.PI);
                break;
            case 1: // loop around the center, direction per ribbon
                float rad = System.MathF.Min(s.W, s.H) * (0.18f + 0.22f * a);
                // A per-ribbon hash chooses clockwise or counterclockwise.
                float angle = Frac(u * (0.7f + 0.4f * b) + c) * 2f * System.MathF.PI * (d < 0.5f ? 1f : -1f);
                // Widened 1.3× into an ellipse.
                x = s.CX + System.MathF.Cos(angle) * rad * 1.3f;
                y = s.CY + System.MathF.Sin(angle) * rad;
                break;
            case 2: // sash drifting across with a sine sway
                // x wraps from 0.1W left of the area to 0.1W right of it; the wrap's jump segment
                // is dropped by the length check in Ribbons.
                x = s.X - s.W * 0.1f + Frac(u * (0.25f + 0.15f * a) + b) * s.W * 1.2f;
                y = s.Y + s.H * (0.2f + 0.6f * c) + System.MathF.Sin(Frac(u * 1.7f + d) * 2f * System.MathF.PI) * s.H * 0.12f;
                break;
            default: // Lissajous loop filling the frame
                // The two weights sum to 1, so x stays within 42% of the width from center, and y
                // within 38% of the height.
                x = s.CX + s.W * 0.42f * (System.MathF.Sin(Frac(u * 0.37 + a) * 2f * System.MathF.PI) * 0.6f + System.MathF.Sin(Frac(u * 0.91 + b) * 2f * System.MathF.PI) * 0.4f);
                y = s.CY + s.H * 0.38f * (System.MathF.Sin(Frac(u * 0.53 + c) * 2f * System.MathF.PI) * 0.6f + System.MathF.Sin(Frac(u * 1.27 + d) * 2f * System.MathF.PI) * 0.4f);
                break;
        }
    }
}
