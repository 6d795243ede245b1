/*
 * Holds the drawing primitives and helpers behind world-effect rendering. BuildScene folds an
 * item's palette, clamped amount and size, parameters, audio band levels and hold times into a
 * WorldEffectScene, and Paint draws that scene with optional bloom, clipping and additive or
 * normal blending. Effect code is expected to read phases, lifetimes and per-particle randomness
 * from the scene's T and Seed through the hash and phase helpers. These helpers are pure, so the
 * same T and seed always give the same frame. Drawing goes through glow, glint, streak and ring
 * helpers that try a tinted sprite first and fall back to vector shapes when the sprite path
 * returns false. Any helper that changes the session transform, blend or antialiasing sets it back
 * before returning.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

sealed partial class WorldEffectRenderer : IDisposable
{
    /// <summary>
    /// Amount is clamped to 0.1–3 and Size to 0.25–3 here, so effect code never sees a zero or
    /// runaway value. Both hold times default to positive infinity, which Emitted reads as "no
    /// hold".
    /// </summary>
    static WorldEffectScene BuildScene(
        WorldEffectItemState item, WorldEffectInfo info, Rect rect, double t, float secondsPerT,
        float pulse, float gain, bool synced, uint seed, float b0, float b1, float b2, float b3,
        double pauseT = double.PositiveInfinity, double resumeT = double.PositiveInfinity,
        WorldEffectSpriteSource? sprites = null, double shotT = double.NegativeInfinity)
    {
        var (c0, c1, c2, rainbow) = PaletteOf(item, info);
        var defs = info.Parameters;
        // Reads parameter slots 0–4 in the effect's declared order. A slot past the end of the
        // effect's definitions reads as 0, so effects with fewer than five parameters still fill
        // every field.
        float P(int index) => index < defs.Length ? item.Parameter(defs[index]) : 0f;
        return new WorldEffectScene(
            rect, t, secondsPerT, pulse, gain,
            Math.Clamp(item.Amount, 0.1f, 3f),
            Math.Clamp(item.Size, 0.25f, 3f),
            synced,
            rainbow,
            item.ColorMode == WorldEffectColorMode.Effect,
            seed,
            c0, c1, c2,
            b0, b1, b2, b3,
            P(0), P(1), P(2), P(3), P(4),
            pauseT, resumeT,
            sprites, shotT);
    }

    /// <summary>
    /// Bloom is rendered before the clip begins and is then drawn under the effect itself. The
    /// session's transform, blend and antialiasing are restored in the finally block even if
    /// drawing throws.
    /// </summary>
    void Paint(CanvasDrawingSession drawing, in WorldEffectScene scene, WorldEffectKind effect,
        WorldEffectBlend blend, float bloom, CanvasDevice device, long frame, bool clip)
    {
        var transform = drawing.Transform;
        var canvasBlend = drawing.Blend;
        var antialiasing = drawing.Antialiasing;
        float bloomGain = 0;
        Rect bloomBounds = default;
        // A bloom amount of 0.002 or less skips the bloom pass entirely. RenderBloomSource can
        // also return false, and then no bloom is drawn.
        var bloomReady = bloom > 0.002f && RenderBloomSource(
            drawing, scene, effect, bloom, device, frame, out bloomGain, out bloomBounds);
        var sourceBounds = new Rect(scene.X, scene.Y, scene.W, scene.H);
        // When clip is false the clip state stays default, and the finally block still disposes
        // it.
        var clipState = clip ? clipper.Begin(drawing, sourceBounds) : default;
        try
        {
            if (bloomReady)
                DrawBloom(drawing, scene, bloomGain, bloomBounds);
            // Additive mode adds light onto what is already drawn. Every other blend value takes
            // the source-over path below.
            if (blend == WorldEffectBlend.Additive)
            {
                drawing.Blend = CanvasBlend.Add;
                DrawEffect(drawing, scene, effect);
            }
            else
            {
                drawing.Blend = CanvasBlend.SourceOver;
                var scaled = scene;
                // Source-over drawing does not add onto the background, so Gain is multiplied by
                // the catalog's per-effect boost before the effect reads it.
                scaled.Gain *= WorldEffectCatalog.NormalGainBoost(effect);
                DrawEffect(drawing, scaled, effect);
            }
        }
        finally
        {
            drawing.Transform = transform;
            drawing.Blend = canvasBlend;
            drawing.Antialiasing = antialiasing;
            clipState.Dispose();
        }
    }

    /// <summary>
    /// Returns the item's fade level from 0 to 1 and reports, through shownMs, the time of its
    /// latest switch to visible. The state is kept per ItemId and advanced from the gap since that
    /// item's previous call.
    /// </summary>
    float FadeOf(WorldEffectItemState item, long unixNowMs, out long shownMs)
    {
        // A BGM-synced item fades out while the beat clock is stopped. Every other item always
        // targets full visibility.
        var target = item.SyncToBgm && !WorldBeatClock.IsPlaying ? 0f : 1f;
        // Caps the table at 256 entries. After a clear, each item is treated as first seen again
        // and snaps to its target with no fade.
        if (fades.Count > 256)
            fades.Clear();
        // fade is a reference into the dictionary's storage, so the writes below update the stored
        // entry. It must not be used after the dictionary is changed again.
        ref var fade = ref CollectionsMarshal.GetValueRefOrAddDefault(fades, item.ItemId, out var added);
        // ShownMs is stamped only on the change from hidden to shown, so it marks when the current
        // visible stretch began.
        if (target > 0f && !fade.Shown) { fade.Shown = true; fade.ShownMs = unixNowMs; }
        else if (target <= 0f) fade.Shown = false;
        shownMs = fade.ShownMs;
        // On an item's first call the level jumps straight to its target, so a newly added item
        // does not fade in from zero.
        if (!fade.Seen) { fade.Seen = true; fade.Level = target; fade.LastMs = unixNowMs; return fade.Level; }
        // The step is clamped to 0–0.25 s. A long stall or a clock that moves backward therefore
        // moves the level by at most one quarter-second's worth.
        var dtSeconds = Math.Clamp((unixNowMs - fade.LastMs) / 1000f, 0f, 0.25f);
        fade.LastMs = unixNowMs;
        // Fade-in covers the full range in 0.5 s, and fade-out uses FadeOutSeconds. For example,
        // level 0.2 with target 1 and dt 0.1 s gives 0.2 + 0.1 / 0.5 = 0.4.
        fade.Level = target > fade.Level
            ? MathF.Min(target, fade.Level + dtSeconds / 0.5f)
            : MathF.Max(target, fade.Level - dtSeconds / FadeOutSeconds);
        return fade.Level;
    }

    // ---- Visual frequency-band mapping ---------------------------------------------------
    static float VolumeLevel(WorldMovingLightBand band, float b0, float b1, float b2, float b3)
    {
        // A negative band value means that band has no reading. When there is nothing to read, the
        // result is 1, which is full level.
        float raw;
        if (band == WorldMovingLightBand.Full)
        {
            // Full averages only the bands that have a reading. For example, bands 0.4, −1, 0.8
            // and −1 average to 0.6.
            Span<float> values = stackalloc float[4] { b0, b1, b2, b3 };
            var sum = 0f;
            var count = 0;
            foreach (var value in values)
                if (value >= 0f) { sum += value; count++; }
            if (count == 0) return 1f;
            raw = sum / count;
        }
        else
        {
            // Any band value not listed here falls through to b3.
            raw = band switch { WorldMovingLightBand.Low => b0, WorldMovingLightBand.MidLow => b1, WorldMovingLightBand.MidHigh => b2, _ => b3 };
            if (raw < 0f) return 1f;
        }
        // Maps a reading into the range 0.3–1, so silence dims the effect without hiding it. For
        // example, raw 0 gives 0.3, raw 0.5 gives 0.65 and raw 1 gives 1.
        return Math.Clamp(0.3f + (0.7f * raw), 0f, 1f);
    }

    /// <summary>Stable per-item seed (FNV-1a over the id, then a 32-bit mix).</summary>
    internal static uint SeedOf(string id)
    {
        uint hash = 2166136261u;
        // Hashes each UTF-16 code unit of the id in turn, so the same id always gives the same
        // seed.
        foreach (var c in id) { hash ^= c; hash *= 16777619u; }
        return Mix(hash);
    }

    /// <summary>
    /// Returns three palette colours plus a rainbow flag that makes Pick and Blend3 ignore the
    /// colours and use stepped hues instead.
    /// </summary>
    static (Color c0, Color c1, Color c2, bool rainbow) PaletteOf(WorldEffectItemState item, WorldEffectInfo info)
    {
        Color Of(WorldColor c) => Color.FromArgb(c.A, c.R, c.G, c.B);
        switch (item.ColorMode)
        {
            case WorldEffectColorMode.Fixed:
            {
                var first = Of(item.Color1);
                var second = Of(item.Color2);
                // Fixed mode has only two user colours, so the third is their midpoint.
                return (first, second, Mix(first, second, 0.5f), false);
            }
            case WorldEffectColorMode.Rainbow:
                return (Of(info.Color0), Of(info.Color1), Of(info.Color2), true);
            // Mood mode with an unknown mood falls through to the default case and uses the
            // effect's own colours.
            case WorldEffectColorMode.Mood when WorldBeatClock.Mood != WorldSongMood.Unknown:
                return MoodPalette(WorldBeatClock.Mood);
            default:
                return (Of(info.Color0), Of(info.Color1), Of(info.Color2), false);
        }
    }

    /// <summary>
    /// Each known mood maps to three HSV colours at full value. Any other mood gets the last trio,
    /// and the rainbow flag is always false.
    /// </summary>
    static (Color c0, Color c1, Color c2, bool rainbow) MoodPalette(WorldSongMood mood) => mood switch
    {
        WorldSongMood.Ballad => (Hsv(0.66f, 0.45f, 1f), Hsv(0.76f, 0.4f, 1f), Hsv(0.58f, 0.25f, 1f), false),
        WorldSongMood.Mellow => (Hsv(0.47f, 0.5f, 1f), Hsv(0.55f, 0.45f, 1f), Hsv(0.35f, 0.3f, 1f), false),
        WorldSongMood.Pop => (Hsv(0.88f, 0.6f, 1f), Hsv(0.52f, 0.55f, 1f), Hsv(0.14f, 0.55f, 1f), false),
        WorldSongMood.Drive => (Hsv(0.08f, 0.8f, 1f), Hsv(0.13f, 0.7f, 1f), Hsv(0.97f, 0.65f, 1f), false),
        WorldSongMood.Intense => (Hsv(0.99f, 0.85f, 1f), Hsv(0.05f, 0.8f, 1f), Hsv(0.8f, 0.7f, 1f), false),
        _ => (Hsv(0.55f, 0.6f, 1f), Hsv(0.85f, 0.6f, 1f), Hsv(0.12f, 0.6f, 1f), false),
    };

    // ---- Palette --------------------------------------------------------------------

    static Color Pick(in WorldEffectScene s, int index)
    {
        // In rainbow mode each index gets a hashed hue that drifts one full turn every 100 units
        // of T and is snapped to 24 steps.
        if (s.Rainbow)
            return Hsv(RainbowHue(Hash(s.Seed, index, 991) + (float)(s.T * 0.01 % 1)), 0.75f, 1f);
        // Wraps negative indices into 0–2, so index −1 picks C2 and index 4 picks C1.
        return (((index % 3) + 3) % 3) switch
        {
            0 => s.C0,
            1 => s.C1,
            _ => s.C2,
        };
    }

    /// <summary>c0→c1→c2→c0, which coincides with palette picks at u = 1/3 and 2/3.</summary>
    static Color Blend3(in WorldEffectScene s, float u)
    {
        // In rainbow mode u is used directly as a hue, snapped to 24 steps.
        if (s.Rainbow)
            return Hsv(RainbowHue(u), 0.75f, 1f);
        // Splits the wrapped u into a segment and a fraction. For example, u 0.5 gives 1.5, so the
        // result is halfway from C1 to C2.
        u = Frac(u) * 3f;
        var index = (int)u;
        var t = u - index;
        // Index 2, or any higher value, blends C2 back toward C0, which closes the loop.
        Color a = index switch { 0 => s.C0, 1 => s.C1, _ => s.C2 };
        Color b = index switch { 0 => s.C1, 1 => s.C2, _ => s.C0 };
        return Mix(a, b, t);
    }

    /// <summary>Stepped to 24 hues.</summary>
    static float RainbowHue(float hue) => MathF.Round(Frac(hue) * 24f) / 24f;

    /// <summary>
    /// Final opacity is the requested alpha times the scene gain times the colour's own alpha,
    /// rounded to a byte. For example, alpha 0.5 with gain 1.2 and an opaque colour gives 0.6,
    /// which becomes byte 153.
    /// </summary>
    static Color A(in WorldEffectScene s, Color c, float alpha)
    {
        var value = alpha * s.Gain * (c.A / 255f);
        // NaN, infinite, zero and negative results all become fully transparent, so callers can
        // skip a layer by checking A == 0.
        return float.IsFinite(value) && value > 0f
            ? Color.FromArgb((byte)Math.Clamp((int)(value * 255f + 0.5f), 0, 255), c.R, c.G, c.B)
            : Color.FromArgb(0, c.R, c.G, c.B);
    }

    static Color Mix(Color a, Color b, float t)
    {
        // t is clamped to 0–1 before mixing, and each channel is linearly interpolated and
        // truncated to a byte.
        t = Clamp01(t);
        return Color.FromArgb((byte)(a.A + ((b.A - a.A) * t)), (byte)(a.R + ((b.R - a.R) * t)),
            (byte)(a.G + ((b.G - a.G) * t)), (byte)(a.B + ((b.B - a.B) * t)));
    }

    /// <summary>
    /// Keeps the colour's alpha and moves only its RGB toward white.
    /// </summary>
    static Color Whiten(Color c, float t) => Mix(c, Color.FromArgb(c.A, 255, 255, 255), t);

    static Color Hsv(float hue, float saturation, float value)
    {
        // Hue wraps through Frac, so 1.0 and 0.0 both give red. The integer part picks one of six
        // sextants.
        var h = Frac(hue) * 6f;
        var i = (int)h;
        var f = h - i;
        var p = value * (1f - saturation);
        var q = value * (1f - (saturation * f));
        var t = value * (1f - (saturation * (1f - f)));
        // Standard HSV sextant table. Index 5, and anything that rounds past it, uses the last
        // row.
        var (r, g, b) = i switch
        {
            0 => (value, t, p),
            1 => (q, value, p),
            2 => (p, value, t),
            3 => (p, q, value),
            4 => (t, p, value),
            _ => (value, p, q),
        };
        // Output is always opaque, and channels are truncated rather than rounded.
        return Color.FromArgb(255, (byte)(r * 255f), (byte)(g * 255f), (byte)(b * 255f));
    }

    // ---- Deterministic hashing ---------------------------------------------------------

    static uint Mix(uint x)
    {
        // A 32-bit integer finaliser built from rounds of xor-shift and multiply, so nearby inputs
        // give unrelated outputs.
        x ^= x >> 16; x *= 0x7feb352dU;
        x ^= x >> 15; x *= 0x846ca68bU;
        x ^= x >> 16;
        return x;
    }

    /// <summary>
    /// Mixes index and salt into one word, xors in the seed and mixes again. The low 24 bits
    /// divided by 2^24 give a value in [0, 1).
    /// </summary>
    static float Hash(uint seed, int index, int salt = 0)
        => (Mix(seed ^ Mix((uint)(index * unchecked((int)0x9e3779b9) + salt * unchecked((int)0x85ebca6b) + unchecked((int)0x632be5ab)))) & 0xffffff) / 1.6777216e7f;

    /// <summary>
    /// Same hash remapped to [−1, 1).
    /// </summary>
    static float Signed(uint seed, int index, int salt = 0) => (Hash(seed, index, salt) * 2f) - 1f;

    /// <summary>
    /// Wraps negative values too, so Frac(−0.25) is 0.75.
    /// </summary>
    static float Frac(float value) => value - MathF.Floor(value);

    /// <summary>
    /// Subtracts the floor in double before narrowing, which keeps the fraction precise when T
    /// grows large.
    /// </summary>
    static float Frac(double value) => (float)(value - Math.Floor(value));

    static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);

    static float Lerp(float a, float b, float t) => a + ((b - a) * t);

    /// <summary>
    /// Smoothstep on the clamped input: 0 at 0, 0.5 at 0.5, 1 at 1, with zero slope at both ends.
    /// </summary>
    static float Smooth(float t) { t = Clamp01(t); return t * t * (3f - (2f * t)); }

    /// <summary>
    /// Cubic ease-out: fast start and slow finish, giving 0.875 at t 0.5.
    /// </summary>
    static float EaseOut(float t) { t = Clamp01(t); return 1f - ((1f - t) * (1f - t) * (1f - t)); }

    /// <summary>
    /// Half a sine wave: 0 at both ends and 1 at t 0.5.
    /// </summary>
    static float Bell(float t) { t = Clamp01(t); return MathF.Sin(t * MathF.PI); }

    /// <summary>Beat-measured lifetime phase in 0–1 for particle i.</summary>
    static float Life(in WorldEffectScene s, int index, float beatsPerLife, int salt = 0)
        => Frac(s.T / Math.Max(0.05, beatsPerLife) + Hash(s.Seed, index, salt));

    /// <summary>Generation number of particle i's current life (for per-life jitter).</summary>
    static long Generation(in WorldEffectScene s, int index, float beatsPerLife, int salt = 0)
        => (long)Math.Floor(s.T / Math.Max(0.05, beatsPerLife) + Hash(s.Seed, index, salt));

    /// <summary>Whether a particle's current generation began outside a hold.</summary>
    static bool Emitted(in WorldEffectScene s, int index, float beatsPerLife, int salt = 0)
    {
        // A positive-infinity PauseT means no hold, so every generation counts as emitted.
        if (double.IsPositiveInfinity(s.PauseT))
            return true;
        // Uses the same 0.05 floor and hashed offset as Life and Generation, so all three agree on
        // where a generation begins.
        var life = Math.Max(0.05, beatsPerLife);
        var offset = Hash(s.Seed, index, salt);
        // Works back to the T at which the current generation began. For example, life 4, offset
        // 0.3 and T 10 give floor(2.8) = 2, so startT is (2 − 0.3) × 4 = 6.8.
        var startT = (Math.Floor(s.T / life + offset) - offset) * life;
        // With ResumeT left at positive infinity, a generation that starts after the pause is
        // never emitted.
        return EventEmitted(s, startT);
    }

    /// <summary>The WORLD's hold answer for an event that began at `startT`: emitted before
    /// the hold, or after its resume. Events that began during the held gap never happened.</summary>
    static bool EventEmitted(in WorldEffectScene s, double startT)
        => startT <= s.PauseT || startT >= s.ResumeT;

    /// <summary>Cache key: index plus generation.</summary>
    static int Key(int index, long generation) => unchecked((int)(generation * 739982445L) ^ (index * 695872825));

    /// <summary>Particle count scaled by sqrt(area) and amount.</summary>
    static int Count(in WorldEffectScene s, float baseCount, int max)
        => Math.Clamp((int)MathF.Round(baseCount * s.Amount * MathF.Sqrt(s.AreaFactor)), 1, max);

    /// <summary>Beat-locked phase, 0–1.</summary>
    static float Ph(in WorldEffectScene s, double cyclesPerBeat, double offset = 0)
        => Frac(s.T * cyclesPerBeat + offset);

    /// <summary>
    /// Sine of the beat phase, where the offset is measured in cycles.
    /// </summary>
    static float Sn(in WorldEffectScene s, double cyclesPerBeat, double offset = 0)
        => MathF.Sin(Ph(s, cyclesPerBeat, offset) * MathF.PI * 2f);

    /// <summary>
    /// Cosine partner of Sn at the same phase.
    /// </summary>
    static float Cs(in WorldEffectScene s, double cyclesPerBeat, double offset = 0)
        => MathF.Cos(Ph(s, cyclesPerBeat, offset) * MathF.PI * 2f);

    /// <summary>Sum-of-three-sines noise.</summary>
    static float Noise(in WorldEffectScene s, double cyclesPerBeat, float seed)
        => (Sn(s, cyclesPerBeat, seed) * 0.6f) + (Sn(s, cyclesPerBeat * 2.31, (seed * 1.7f) + 0.3f) * 0.3f)
         + (Sn(s, cyclesPerBeat * 4.13, (seed * 0.37f) + 0.6f) * 0.1f);

    /// <summary>Doubles a beat interval until each cycle lasts at least
    /// <paramref name="minSeconds"/> at the current tempo.</summary>
    static double SafeFlashInterval(in WorldEffectScene s, double interval, double minSeconds = 0.34)
    {
        // Floors the interval at 0.125. The cap of 64 in the loop bounds the doubling.
        interval = Math.Max(0.125, interval);
        // For example, with SecondsPerT 0.25 an interval of 0.5 lasts 0.125 s. It doubles to 1,
        // which lasts 0.25 s, then to 2, which lasts 0.5 s, and 2 is returned.
        while (interval * s.SecondsPerT < minSeconds && interval < 64.0)
            interval *= 2.0;
        return interval;
    }

    // ---- Glow helpers: concentric layers stand in for radial gradients --------

    static void Dot(CanvasDrawingSession d, float x, float y, float r, Color c)
    {
        // Skips invisible or sub-pixel dots instead of issuing a draw call.
        if (c.A == 0 || r <= 0.05f)
            return;
        d.FillCircle(x, y, r, c);
    }

    /// <summary>A soft round glow: the "fx.glow.soft" sprite, or stacked rings when the
    /// sprite can't be drawn.</summary>
    static void Glow(CanvasDrawingSession d, in WorldEffectScene s, float x, float y, float r, Color c,
        float alpha, int rings = 5)
    {
        // Tiny or nearly transparent glows are dropped before any sprite lookup.
        if (r <= 0.2f || alpha <= 0.002f)
            return;
        // The sprite gets a higher alpha than the ring path so that the two give a similar overall
        // brightness.
        if (Sprite(d, s, "fx.glow.soft", x, y, r, r, 0f, c, alpha * 1.42f))
            return;
        // Larger glows get more rings, about one per 6·U of radius, but never fewer than requested
        // and never more than 16.
        rings = Math.Clamp((int)(r / (6f * s.U)), rings, 16);
        // Drawn from the largest ring inward. Each smaller circle lies over the ones before, so
        // the centre collects the most opacity.
        for (var j = rings; j >= 1; j--)
        {
            var u = j / (float)rings;
            // The (1.1 − u)² factor makes outer layers fainter. With 5 rings the outermost gets a
            // factor of 0.01 and the innermost 0.81, and dividing by the ring count keeps the
            // total steady.
            var layer = A(s, c, alpha * (1.1f - u) * (1.1f - u) * 3.2f / rings);
            if (layer.A != 0)
                d.FillCircle(x, y, r * u, layer);
        }
    }

    /// <summary>A soft ellipse glow built from stacked layers.</summary>
    static void SoftEllipse(CanvasDrawingSession d, in WorldEffectScene s, float x, float y,
        float rx, float ry, Color c, float alpha, int layers = 7)
    {
        // Radii of half a unit or less, and alphas of 0.002 or less, draw nothing.
        if (rx <= 0.5f || ry <= 0.5f || alpha <= 0.002f)
            return;
        // Every layer has the same alpha. The radii shrink to 35% + 65%/layers of full size, so
        // overlap alone makes the centre denser.
        for (var j = layers; j >= 1; j--)
        {
            var u = j / (float)layers;
            var layer = A(s, c, alpha * 1.6f / layers);
            if (layer.A != 0)
                d.FillEllipse(x, y, rx * (0.35f + (0.65f * u)), ry * (0.35f + (0.65f * u)), layer);
        }
    }

    /// <summary>Four-point flare from two crossed ellipses plus a bright core.</summary>
    static void Glint(CanvasDrawingSession d, in WorldEffectScene s, float x, float y, float size,
        float rotation, Color c, float alpha, string sprite = "fx.glint.4")
    {
        // Sizes of 0.3 or less draw nothing. A halo whose alpha rounds to zero also ends the call
        // before either path runs.
        if (size <= 0.3f)
            return;
        var halo = A(s, c, alpha);
        if (halo.A == 0)
            return;
        // The eight-point sprite gets a slightly larger alpha boost than the four-point one.
        var boost = sprite == "fx.glint.8" ? 1.38f : 1.28f;
        if (Sprite(d, s, sprite, x, y, size * 1.5f, size * 1.5f, rotation, c, alpha * boost))
        {
            // The sprite path still adds its own small whitened core.
            d.FillCircle(x, y, size * 0.1f, A(s, Whiten(c, 0.6f), alpha));
            return;
        }
        var transform = d.Transform;
        var x0 = x;
        var y0 = y;
        // Matrix3x2 applies the left factor first: rotate about the origin, then move to the
        // glint's centre, then apply the session transform.
        d.Transform = Matrix3x2.CreateRotation(rotation) * Matrix3x2.CreateTranslation(x0, y0) * transform;
        // Two thin crossed ellipses form the four main spikes.
        d.FillEllipse(0f, 0f, size, size * 0.09f, halo);
        d.FillEllipse(0f, 0f, size * 0.09f, size, halo);
        var seam = A(s, c, alpha * 0.45f);
        d.FillEllipse(0f, 0f, size * 0.42f, size * 0.42f * 0.16f, seam);
        // A second pair, turned 45° and shorter, fills in the diagonals.
        d.Transform = Matrix3x2.CreateRotation(rotation + (MathF.PI / 4f)) * Matrix3x2.CreateTranslation(x0, y0) * transform;
        d.FillEllipse(0f, 0f, size * 0.45f, size * 0.05f, seam);
        d.FillEllipse(0f, 0f, size * 0.05f, size * 0.45f, seam);
        // The transform is restored before the core is drawn, so the core uses the original world
        // coordinates.
        d.Transform = transform;
        d.FillCircle(x, y, size * 0.16f, A(s, Whiten(c, 0.6f), alpha));
    }

    /// <summary>Draws the registered sprite tinted with the color. Returns false when it
    /// can't be drawn, so callers fall through to their vector path.</summary>
    static bool Sprite(CanvasDrawingSession d, in WorldEffectScene s, string id, float x, float y,
        float rx, float ry, float rotation, Color c, float alpha)
    {
        // False means the caller should draw its vector fallback: no sprite source, a radius of
        // 0.2 or less, a non-finite budget, or a failed lookup.
        if (s.Sprites == null || rx <= 0.2f || ry <= 0.2f)
            return false;
        // Budget is the final opacity: alpha times gain times the colour's alpha, capped at 1.
        var budget = Math.Min(1f, alpha * s.Gain * (c.A / 255f));
        if (!float.IsFinite(budget))
            return false;
        var scale = PixelScale(d);
        // Asks for the tint at the sprite's on-screen pixel size, which is its diameter times the
        // session's pixel scale.
        if (!s.Sprites.TryGetTinted(id, c, rx * 2f * scale, ry * 2f * scale, out var image, out var source))
            return false;
        // A nearly invisible sprite still returns true, so callers do not draw the vector fallback
        // in its place.
        if (budget <= 0.002f)
            return true;
        budget = Math.Min(1f, budget);
        // The unrotated case draws straight into the destination rectangle and leaves the
        // transform alone.
        if (rotation == 0f)
        {
            d.DrawImage(image, new Rect(x - rx, y - ry, rx * 2f, ry * 2f), source, budget);
        }
        else
        {
            // A rotated sprite is drawn around the origin under a temporary transform, which is
            // then restored.
            var transform = d.Transform;
            d.Transform = Matrix3x2.CreateRotation(rotation) * Matrix3x2.CreateTranslation(x, y) * transform;
            d.DrawImage(image, new Rect(-rx, -ry, rx * 2f, ry * 2f), source, budget);
            d.Transform = transform;
        }
        return true;
    }

    /// <summary>Device pixels per world unit: the larger scale of the session transform's
    /// two axes.</summary>
    static float PixelScale(CanvasDrawingSession d)
    {
        // Each row of the matrix is one mapped axis, and its length is that axis's scale. For
        // example, a uniform scale of 2 with any rotation gives 2.
        var m = d.Transform;
        return MathF.Max(
            MathF.Sqrt((m.M11 * m.M11) + (m.M12 * m.M12)),
            MathF.Sqrt((m.M21 * m.M21) + (m.M22 * m.M22)));
    }

    /// <summary>Draws the sprite with source-over blending instead of the session's blend.</summary>
    static bool SpriteOver(CanvasDrawingSession d, in WorldEffectScene s, string id, float x,
        float y, float rx, float ry, float rotation, Color c, float alpha)
    {
        // The previous blend is restored after the draw.
        var previous = d.Blend;
        d.Blend = CanvasBlend.SourceOver;
        var drawn = Sprite(d, s, id, x, y, rx, ry, rotation, c, alpha);
        d.Blend = previous;
        return drawn;
    }

    /// <summary>
    /// Sprite use starts at a radius of 1.6, and the sprite is drawn at 3.5 times the radius.
    /// Smaller sparks, or a missing sprite, become a plain dot.
    /// </summary>
    static void Spark(CanvasDrawingSession d, in WorldEffectScene s, float x, float y, float r, Color c, float alpha)
    {
        if (r >= 1.6f && Sprite(d, s, "fx.glow.core", x, y, r * 3.5f, r * 3.5f, 0f, c, alpha))
            return;
        Dot(d, x, y, r, A(s, c, alpha));
    }

    /// <summary>Ribbon from tail to head drawn with the "fx.streak" sprite; false when it
    /// can't be drawn.</summary>
    static bool Streak(CanvasDrawingSession d, in WorldEffectScene s, float tailX, float tailY, float headX,
        float headY, float width, Color c, float alpha)
    {
        if (s.Sprites == null || width <= 0.2f)
            return false;
        // life and top hold the head-minus-tail offsets on the x and y axes.
        var life = headX - tailX;
        var top = headY - tailY;
        var length = MathF.Sqrt((life * life) + (top * top));
        // A near-zero length keeps the angle at 0 instead of taking the arctangent of noise.
        var angle = length > 0.01f ? MathF.Atan2(top, life) : 0f;
        // Stretches the sprite past the segment, but never makes it shorter than twice the width.
        var drawLength = MathF.Max(length / 0.9f, width * 2f);
        var cos = MathF.Cos(angle);
        var sin = MathF.Sin(angle);
        // Puts the sprite's centre 0.4 × drawLength behind the head. For example, a length of 90
        // gives drawLength 100, so the sprite reaches 10 past the head and ends exactly at the
        // tail.
        var drawnX = headX - (cos * drawLength * 0.4f);
        var drawnY = headY - (sin * drawLength * 0.4f);
        return Sprite(d, s, "fx.streak", drawnX, drawnY, drawLength / 2f, width, angle, c, alpha * 1.3f);
    }

    /// <summary>Ring of "fx.stroke.soft" segments along a (possibly squashed) circle; false
    /// when it can't be drawn.</summary>
    static bool SoftRing(CanvasDrawingSession d, in WorldEffectScene s, float cx, float cy, float rx, float ry,
        float thickness, Color c, float alpha)
    {
        // Thicknesses of 0.5 or less and radii of 1 or less fall back to the caller's vector path.
        if (s.Sprites == null || thickness <= 0.5f || rx <= 1f || ry <= 1f)
            return false;
        // sag is passed to ArcStrip as the strip's half-thickness.
        var sag = thickness * 1.416f;
        // The segment tolerance grows with thickness but never drops below 0.75 units.
        var segments = ArcSegments(rx, Math.Max(0.75f, thickness * 0.15f), MathF.PI * 2f);
        var scale = PixelScale(d);
        // Requests the tint at twice one segment's arc length by the strip height. For a squashed
        // ring the height shrinks by ry/rx.
        if (!s.Sprites.TryGetTinted("fx.stroke.soft", c, (MathF.PI * 2f * rx / segments) * 2f * scale,
                sag * 2f * scale * MathF.Min(1f, ry / rx), out var image, out var source))
            return false;
        // Opacity follows the same formula as Sprite's budget, at 94% of the requested alpha.
        var opacity = Math.Min(1f, alpha * 0.94f * s.Gain * (c.A / 255f));
        if (!float.IsFinite(opacity))
            return false;
        // A nearly invisible ring still counts as drawn, so the caller draws no fallback.
        if (opacity <= 0.002f)
            return true;
        // The ring is drawn at radius rx and squashed vertically by ry/rx, which turns a circle
        // into an ellipse. It starts at angle 0 and is split into equal steps.
        ArcStrip(d, image, source, cx, cy, rx, ry / rx, 0f, segments, MathF.PI * 2f / segments, sag,
            opacity);
        return true;
    }

    /// <summary>
    /// Counts segments from sweep·r·2 / √(8·r·sag), clamped to 8–240. For example, r 100, sag 1 and
    /// a full circle give 1256.6 / 28.3 ≈ 44.4, which rounds up to 45.
    /// </summary>
    static int ArcSegments(float r, float sag, float sweep)
        => Math.Clamp((int)MathF.Ceiling(sweep * r * 2f / MathF.Sqrt(8f * r * sag)), 8, 240);

    /// <summary>Stamps rotated instances along a circle's arc (squashed in y by `squash`),
    /// splitting thick strips into up to six radial slices.</summary>
    static void ArcStrip(CanvasDrawingSession d, ICanvasImage image, Rect source, float cx, float cy, float r,
        float squash, float a0, int count, float step, float half, float opacity, bool closed = true)
    {
        // A strip that is thick relative to its radius is cut into radial slices. For example,
        // half 12 and r 100 give ceil(0.12 / 0.05) = 3 slices.
        var slices = Math.Clamp((int)MathF.Ceiling(half / r / 0.05f), 1, 6);
        var transform = d.Transform;
        var antialiasing = d.Antialiasing;
        // With more than one slice, antialiasing is turned off so the slices meet with hard edges.
        if (slices > 1)
            d.Antialiasing = CanvasAntialiasing.Aliased;
        // Squashes around the circle's centre before the session transform is applied, so each
        // stamp placed below lands on the ellipse.
        var matrix = Matrix3x2.CreateScale(1f, squash) * Matrix3x2.CreateTranslation(cx, cy) * transform;
        // A closed strip stamps indices 0 through count−1 to go around once. An open strip also
        // stamps the end angle.
        var last = closed ? count - 1 : count;
        for (var slice = 0; slice < slices; slice++)
        {
            // offset is the slice's inner edge across the strip, measured from −half up to +half.
            var offset = -half + (slice * 2f * half / slices);
            var pieceHalf = half / slices;
            // The local y axis points toward the centre, so a slice with a larger offset lies
            // further in and has a smaller radius.
            var pieceR = r - (offset + pieceHalf);
            // Slices that would reach the centre or past it are skipped.
            if (pieceR <= 0.5f)
                continue;
            // Each stamp spans twice the step's arc length at that slice's radius, so neighbouring
            // stamps overlap.
            var length = pieceR * step * 2f;
            // Each slice draws the matching horizontal band of the source image, so the sprite's
            // profile across the strip is kept.
            var rows = new Rect(source.X, source.Y + (slice * source.Height / slices), source.Width, source.Height / slices);
            for (var index = 0; index <= last; index++)
            {
                var angle = a0 + (index * step);
                // Rotating by angle + π/2 lines the image's x axis up with the tangent at that
                // point.
                d.Transform = Matrix3x2.CreateRotation(angle + (MathF.PI / 2f))
                    * Matrix3x2.CreateTranslation(r * MathF.Cos(angle), r * MathF.Sin(angle)) * matrix;
                d.DrawImage(image, new Rect(-length / 2f, offset, length, pieceHalf * 2f), rows, opacity);
            }
        }
        // Restores the transform and antialiasing that were in place on entry.
        d.Transform = transform;
        d.Antialiasing = antialiasing;
    }

    /// <summary>Draws the `panel`th of `panels` equal-width columns of a registered sprite
    /// (multi-panel masters are `panels`× wide with square frames). Budget and fallback
    /// semantics match <see cref="Sprite"/>.</summary>
    static bool SpritePanel(CanvasDrawingSession d, in WorldEffectScene s, string id, int panel, int panels,
        Rect destination, Color c, float alpha)
    {
        // Unlike Sprite, no size check is made here.
        if (s.Sprites == null)
            return false;
        var budget = Math.Min(1f, alpha * s.Gain * (c.A / 255f));
        if (!float.IsFinite(budget))
            return false;
        var scale = PixelScale(d);
        // Requests the whole multi-panel image at panels times the destination width, so each
        // column matches the destination.
        if (!s.Sprites.TryGetTinted(id, c, (float)destination.Width * panels * scale,
                (float)destination.Height * scale, out var image, out var source))
            return false;
        // A nearly invisible panel counts as drawn, so the caller draws no fallback.
        if (budget <= 0.002f)
            return true;
        // For example, with 4 panels and a source width of 400, panel 2 is the 100-wide column
        // starting at source.X + 200.
        var width = source.Width / panels;
        d.DrawImage(image, destination, new Rect(source.X + (width * panel), source.Y, width, source.Height), Math.Min(1f, budget));
        return true;
    }

    /// <summary>
    /// Lengths of 1 or less and fully transparent colours draw nothing.
    /// </summary>
    static void Ray(CanvasDrawingSession d, float cx, float cy, float angle, float length, float halfWidth, Color c)
    {
        if (c.A == 0 || length <= 1f)
            return;
        var transform = d.Transform;
        d.Transform = Matrix3x2.CreateRotation(angle) * Matrix3x2.CreateTranslation(cx, cy) * transform;
        // The ellipse is centred halfway along the rotated x axis, so it starts at (cx, cy) and
        // tapers to a point at the given length.
        d.FillEllipse(length / 2f, 0f, length / 2f, halfWidth, c);
        d.Transform = transform;
    }

    /// <summary>`round` draws the line with round end caps.</summary>
    static void Line(CanvasDrawingSession d, float x0, float y0, float x1, float y1, Color c, float width, bool round = false)
    {
        if (c.A == 0 || width <= 0.05f)
            return;
        // Round caps use the shared RoundStroke style. Otherwise the session's default stroke
        // style is used.
        if (round)
            { d.DrawLine(x0, y0, x1, y1, c, width, RoundStroke); return; }
        d.DrawLine(x0, y0, x1, y1, c, width);
    }

    /// <summary>
    /// Sizes of 0.05 or less on either side, and fully transparent colours, draw nothing.
    /// </summary>
    static void RotRect(CanvasDrawingSession d, float cx, float cy, float w, float h, float rotation, Color c)
    {
        if (c.A == 0 || w <= 0.05f || h <= 0.05f)
            return;
        // An unrotated rectangle is filled directly, with no transform change.
        if (rotation == 0f)
        {
            d.FillRectangle(cx - (w / 2f), cy - (h / 2f), w, h, c);
            return;
        }
        var transform = d.Transform;
        d.Transform = Matrix3x2.CreateRotation(rotation) * Matrix3x2.CreateTranslation(cx, cy) * transform;
        d.FillRectangle(-w / 2f, -h / 2f, w, h, c);
        d.Transform = transform;
    }

    /// <summary>
    /// Radii of 0.05 or less, and fully transparent colours, draw nothing.
    /// </summary>
    static void RotEllipse(CanvasDrawingSession d, float cx, float cy, float rx, float ry, float rotation, Color c)
    {
        if (c.A == 0 || rx <= 0.05f || ry <= 0.05f)
            return;
        var transform = d.Transform;
        d.Transform = Matrix3x2.CreateRotation(rotation) * Matrix3x2.CreateTranslation(cx, cy) * transform;
        d.FillEllipse(0f, 0f, rx, ry, c);
        d.Transform = transform;
    }

    /// <summary>
    /// Draws only the outline; nothing is filled.
    /// </summary>
    static void Polygon(CanvasDrawingSession d, float cx, float cy, float r, int sides, float rotation,
        Color c, float width)
    {
        if (c.A == 0 || r <= 0.5f)
            return;
        // Side counts outside 3–64 are clamped into that range.
        sides = Math.Clamp(sides, 3, 64);
        // The first vertex sits at the rotation angle.
        var px = cx + (r * MathF.Cos(rotation));
        var py = cy + (r * MathF.Sin(rotation));
        // The last step returns to the starting angle plus 2π, which closes the outline with
        // exactly `sides` segments.
        for (var i = 1; i <= sides; i++)
        {
            var angle = rotation + (i * MathF.PI * 2f / sides);
            var x = cx + (r * MathF.Cos(angle));
            var y = cy + (r * MathF.Sin(angle));
            d.DrawLine(px, py, x, y, c, width);
            px = x;
            py = y;
        }
    }
}
