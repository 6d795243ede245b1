/*
 * Draws weather, sky, sparkle, burst and bokeh effects for one scene onto a Win2D drawing session.
 * Each effect is a static method that reads a WorldEffectScene passed by readonly reference and
 * keeps no state between frames. Particle effects loop over indices and derive each particle's
 * randomness from the scene seed. Life, Emitted and Generation place each particle on a repeating
 * timeline, and Key mixes the index with the generation so values change on every respawn. Every
 * draw first tries an atlas sprite and falls back to primitive shapes when Sprite, FogBand,
 * SpriteTiles or Streak returns false.
 */
using System;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

internal sealed partial class WorldEffectRenderer : IDisposable
{
    /// <summary>Warm cloth lanterns drifting upward.</summary>
    private static void Lanterns(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // P0 and P1 arrive as percentages, so 50 becomes 0.5.
        var drift = s.P0 / 100f;
        var guild = s.P1 / 100f;
        var count = Count(s, 16, 50);
        // The caller's blend mode is saved because glows use it while lantern bodies switch to
        // SourceOver; it is put back at the end so later effects see the original mode.
        var prevBlend = d.Blend;
        for (var i = 0; i < count; i++)
        {
            // The rate is hashed on the index alone, so a lantern keeps the same cycle length
            // across respawns while key-based values change.
            var rate = 18f + 10f * Hash(s.Seed, i, 1);
            var life = Life(s, i, rate, 2);
            if (!Emitted(s, i, rate, 2)) continue;
            // Size, column and scale use the key, so they are re-rolled each time the lantern
            // restarts; the sway values hashed on i stay fixed.
            var key = Key(i, Generation(s, i, rate, 2));
            // bodyScale feeds size, sway amplitude and rise distance, so small lanterns also sway
            // less and climb more slowly.
            var bodyScale = 0.4f + 0.6f * Hash(s.Seed, key, 3);   // deep lanterns are smaller
            // guild blends a fixed factor of 1 with a random one: at guild 0 every lantern gets 26
            // + 30 = 56 base units, and at guild 1 the factor is the hash value.
            var sz = s.Sz * (26f + 30f * (1f - guild + guild * Hash(s.Seed, key, 4))) * bodyScale;
            var x = s.X + Hash(s.Seed, key, 5) * s.W + Sn(s, 0.08 + 0.05 * Hash(s.Seed, i, 6), Hash(s.Seed, i, 7)) * 30f * s.U * drift * bodyScale;
            // At life 0 the lantern sits 3·sz below Bottom, out of view; with bodyScale 1 it
            // travels H + 6·sz and ends 3·sz beyond the top edge.
            var y = s.Bottom + sz * 3f - life * (s.H + sz * 6f) * (0.8f + 0.2f * bodyScale);
            var sway = 0.85f + 0.15f * Sn(s, 2f + Hash(s.Seed, i, 8) * 2f, Hash(s.Seed, i, 9));
            // The fade-in uses life·8 and the fade-out (1 − life)·6, so it appears faster than it
            // vanishes; sway adds a slow flicker to the brightness.
            var fade = Smooth(life * 8f) * Smooth((1f - life) * 6f) * sway;
            var bulb = Pick(s, i);
            // The glow needs the saved mode again because the previous iteration left SourceOver
            // set for its body.
            d.Blend = prevBlend;
            Glow(d, s, x, y, sz * 3f, bulb, fade * 0.4f, 5);
            d.Blend = CanvasBlend.SourceOver;
            // Cloth body + two paper bands implying depth.
            if (!Sprite(d, s, WorldEffectSpriteIds.Lanterns[i % 2], x, y - sz * 0.02f, sz * 0.68f, sz * 1.02f, 0f,
                Whiten(bulb, 0.55f), fade))
            {
                // The shape fallback stacks a darkened outer shell mixed 30% toward brown-orange,
                // a whitened inner panel, a dark band near the base and a bright dot.
                d.FillRoundedRectangle(x - sz * 0.62f, y - sz * 0.85f, sz * 1.24f, sz * 1.6f, sz * 0.35f, sz * 0.35f,
                    A(s, Mix(bulb, Color.FromArgb(255, 120, 40, 10), 0.3f), fade * 0.85f));
                d.FillRoundedRectangle(x - sz * 0.45f, y - sz * 0.65f, sz * 0.9f, sz * 1.25f, sz * 0.3f, sz * 0.3f,
                    A(s, Whiten(bulb, 0.35f), fade * 0.8f));
                d.FillRectangle(x - sz * 0.5f, y + sz * 0.68f, sz, sz * 0.12f, A(s, Color.FromArgb(255, 90, 40, 20), fade * 0.6f));
                // Warm star-center: the emissive detail that sells "glowing cloth".
                Dot(d, x, y + sz * 0.4f, sz * 0.18f, A(s, PureWhite, fade));
            }
        }

        // This restores the caller's blend mode even when no lantern was emitted this frame.
        d.Blend = prevBlend;
    }
    // ===================== precipitation =====================

    /// <summary>Diagonal drop curtain; heavy rain at high intensity adds splashes and a ground mist.</summary>
    private static void Rain(CanvasDrawingSession d, in WorldEffectScene s, bool heavy)
    {
        // P0 is the slant angle in degrees, P1 the drop length (or the intensity for heavy rain).
        var angleDegrees = s.P0;
        // Heavy rain uses a fixed 1.4 length because its P1 holds the intensity rather than a
        // length percentage.
        var lengthScale = heavy ? 1.4f : s.P1 / 100f;
        // The splash and mist layers are enabled only when heavy intensity is at least 0.5.
        var vibrantTwilight = heavy && s.P1 >= 0.5f;
        // The drop curtain is drawn first, so splashes and mist land on top of it.
        RainCore(d, s, angleDegrees, lengthScale, heavy, 1f);
        if (!vibrantTwilight) return;

        // Splash indices are offset by 9000 so their hash streams and timelines do not repeat
        // those of the raindrops with the same small index.
        var splashCount = Count(s, 26, 70);
        var splashTint = Pick(s, 1);
        for (var i = 0; i < splashCount; i++)
        {
            // A short 1.4 cycle makes each splash ring a brief event.
            const float rate = 1.4f;
            var life = Life(s, i + 9000, rate, 2);
            if (!Emitted(s, i + 9000, rate, 2)) continue;
            var key = Key(i + 9000, Generation(s, i + 9000, rate, 2));
            var px = s.X + Hash(s.Seed, key, 1) * s.W;
            // Splashes land only in the lower band of the layer, starting at 0.8·H below the top.
            var py = s.Y + s.H * (0.8f + 0.18f * Hash(s.Seed, key, 2));
            // The ring grows from 8 to 44 size units, easing out over its life, while its opacity
            // falls with 1 − life.
            var sz = s.Sz * (8f + 36f * EaseOut(life));
            // The sprite is enlarged by 1/0.82 and dimmed by 0.63 relative to the ellipse path;
            // both paths use the same sz and life.
            var sprite = Sprite(d, s, "fx.splash", px, py, sz / 0.82f, sz * 0.28f / 0.82f, 0f, splashTint, (1f - life) * 0.5f * 0.63f);
            if (!sprite)
                d.DrawEllipse(px, py, sz, sz * 0.28f, A(s, splashTint, (1f - life) * 0.5f), 1.2f * s.U);
        }

        // A mist band 0.26·H tall, centered just above Bottom, scrolls slowly. Without sprites, a
        // vertical fade over the bottom 20% of the layer stands in for it.
        var haze = FogBand(d, s, WorldEffectSpriteIds.Fogs[0], s.Bottom - s.H * 0.09f, s.H * 0.13f, Ph(s, 0.015625), s.C1, 0.6f * 0.6f * 0.8f);
        if (!haze) VerticalFade(d, s, s.X, s.Bottom - s.H * 0.2f, s.W, s.H * 0.2f, s.C1, 0f, 0.12f, 8);
    }

    /// <summary>
    /// Covers the layer with two tiles each W wide, starting Frac(shift)·W left of X. For example,
    /// shift 0.25 spans X − 0.25·W to X + 1.75·W. As shift grows the band scrolls left and wraps
    /// every whole unit; the return value reports whether the sprite path took the draw.
    /// </summary>
    private static bool FogBand(CanvasDrawingSession d, in WorldEffectScene s, string id, float cy, float halfHeight, float shift, Color c, float alpha)
    {
        var period = s.W;
        var x0 = s.X - Frac(shift) * period;
        return SpriteTiles(d, s, id, x0, cy - halfHeight, period, halfHeight * 2, 2, c, alpha);
    }

    private static bool SpriteTiles(CanvasDrawingSession d, in WorldEffectScene s, string id, float x0, float top, float tile, float height, int count, Color c, float alpha)
    {
        // Returns false when there is no atlas or the tile is at most one unit in either
        // direction, so the caller draws its shape version.
        if (s.Sprites is null || tile <= 1 || height <= 1) return false;
        // The opacity combines the requested alpha, the scene gain and the tint's own alpha,
        // capped at 1.
        var fade = MathF.Min(1f, alpha * s.Gain * (c.A / 255f));
        // A NaN or infinite opacity sends the caller to its shape version instead of drawing.
        if (!float.IsFinite(fade)) return false;
        var scale = PixelScale(d);
        // The image is requested at device-pixel size so the atlas can supply a tinted image at
        // the needed resolution.
        if (!s.Sprites.TryGetTinted(id, c, tile * scale, height * scale, out var image, out var src)) return false;
        // A nearly invisible band still returns true, so the caller skips its shape version rather
        // than drawing something the sprite would have hidden. This counts only once the sprite
        // lookup has succeeded.
        if (fade <= 0.002f) return true;
        // The source is trimmed by half a pixel on each side, so each tile samples away from the
        // image's outer columns where tiles meet.
        var source = new Rect(src.X + 0.5, src.Y, Math.Max(1, src.Width - 1), src.Height);
        for (var i = 0; i < count; i++)
            d.DrawImage(image, new Rect(x0 + i * tile, top, tile, height), source, MathF.Min(1f, fade));
        return true;
    }

    private static void RainCore(CanvasDrawingSession d, in WorldEffectScene s, float angleDegrees, float lengthScale, bool heavy, float alphaScale)
    {
        var count = Count(s, heavy ? 420 : 220, heavy ? 900 : 520);
        // The angle is measured from vertical: sin gives the sideways part of the drop direction
        // and cos the downward part.
        var theta = angleDegrees * MathF.PI / 180f;
        var dx = MathF.Sin(theta);
        var dy = MathF.Cos(theta);
        // span is the sideways shift per unit of fall. Below dy 0.05 (near 90°) it drops to 0 to
        // avoid huge values. For example, 20° gives dx 0.342, dy 0.940 and span 0.364, so slant is
        // 0.364·H.
        var span = dy > 0.05f ? dx / dy : 0f;
        var slant = MathF.Abs(span) * s.H;
        for (var i = 0; i < count; i++)
        {
            // Far drops are shorter, thinner and dimmer.
            var depth = 0.3f + 0.7f * Hash(s.Seed, i, 1);
            // Far drops get longer cycles and fall more slowly. In heavy rain depth 1 gives 1.6,
            // and depth 0.3 gives 1.6 / 0.72 ≈ 2.22.
            var rate = (heavy ? 1.6f : 2.4f) / (0.6f + 0.4f * depth);
            var life = Life(s, i, rate, 2);
            if (!Emitted(s, i, rate, 2)) continue;
            var key = Key(i, Generation(s, i, rate, 2));
            // A drop at depth 0.3 is 0.65 of the base length; one at depth 1 is full length.
            var len = s.Sz * (heavy ? 55f : 38f) * lengthScale * (0.5f + 0.5f * depth);
            // The head starts one length above the top and ends one length below the bottom, so
            // drops enter and leave fully hidden.
            var y = s.Y - len + life * (s.H + len * 2);
            // The start band is widened by slant and, for rightward slant, moved left by it. This
            // keeps the lower-left region covered as drops shift by (y − Y)·span while falling.
            var x = s.X - (span > 0 ? slant : 0f) + Hash(s.Seed, key, 2) * (s.W + slant) + (y - s.Y) * span;
            var tint = Pick(s, i);
            var alpha = (0.25f + 0.4f * depth) * (heavy ? 1f : 0.85f) * alphaScale;
            // The sprite is at least 1.5 device pixels wide; its brightness is scaled down
            // by the same widening so thin drops do not get brighter.
            var thickness = (heavy ? 1.6f : 1.2f) * s.U * (0.6f + 0.6f * depth);
            // PixelScale converts layout units to device pixels, so the drawn width never falls
            // below 1.5 device pixels.
            var drawn = MathF.Max(thickness * 1.4f, 1.5f / PixelScale(d));
            // The sprite is centered at the drop's midpoint and turned along its direction. Alpha
            // is scaled by the natural width over the drawn width, so a 0.75-pixel drop widened to
            // 1.5 is drawn at half alpha.
            if (Sprite(d, s, "fx.rain", x - dx * len / 2f, y - dy * len / 2f, drawn, len / 2f, MathF.Atan2(-dx, dy), tint, alpha * 1.1f * (thickness * 1.4f / drawn)))
                continue;
            // The line runs from the head back along the drop direction by its full length.
            Line(d, x, y, x - dx * len, y - dy * len, A(s, tint, alpha), thickness, false);
        }
    }

    /// <summary>Flakes drifting down with a sideways drift (P0) and wind sway (P1). Large near
    /// flakes sometimes show as spinning crystals.</summary>
    private static void Snow(CanvasDrawingSession d, in WorldEffectScene s)
    {
        var drift = s.P0 / 100f;
        var wind = s.P1 / 100f;
        var count = Count(s, 180, 460);
        for (var i = 0; i < count; i++)
        {
            var depth = 0.25f + 0.75f * Hash(s.Seed, i, 1);
            // Near flakes get shorter cycles and fall faster. Depth 1 gives rate 10; depth 0.25
            // gives 16.
            var rate = 10f / (0.5f + 0.5f * depth);
            var life = Life(s, i, rate, 2);
            if (!Emitted(s, i, rate, 2)) continue;
            var key = Key(i, Generation(s, i, rate, 2));
            // Flakes start 20 units above the top and travel H + 40 units, so they end 20 units
            // below the bottom.
            var y = s.Y - 20f * s.U + life * (s.H + 40f * s.U);
            // Frac wraps the drifting column, so flakes blown past one side reappear on the other.
            // The drift grows with life and depth, and the wind sway is added after wrapping.
            var x = s.X
                + Frac(Hash(s.Seed, key, 2) + drift * life * 0.35f * (0.5f + depth)) * s.W
                + Sn(s, 0.15 + 0.15 * Hash(s.Seed, i, 3), Hash(s.Seed, i, 4)) * 24f * s.U * wind * depth;
            // Depth raised to 1.5 makes near flakes grow much faster than they brighten.
            var sz = s.Sz * (1.8f + 5f * MathF.Pow(depth, 1.5f));
            var tint = Pick(s, i);
            var alpha = 0.45f + 0.5f * depth;
            // Only near flakes (depth over 0.8) with a per-index hash under 0.4 try the spinning
            // crystal. If it is missing they fall through to the soft sprite, then to the two
            // circles.
            if (depth > 0.8f && Hash(s.Seed, i, 5) < 0.4f &&
                Sprite(d, s, "fx.snow.crystal", x, y, sz * 2.4f, sz * 2.4f,
                    Ph(s, 0.03 + 0.04 * Hash(s.Seed, i, 6), Hash(s.Seed, i, 7)) * MathF.PI * 2,
                    tint, alpha * 1.3f))
                continue;
            if (Sprite(d, s, "fx.snow.soft", x, y, sz * 2f, sz * 2f, 0f, tint, alpha * 1.12f))
                continue;
            d.FillCircle(x, y, sz * 1.8f, A(s, tint, alpha * 0.18f)); // soft halo
            d.FillCircle(x, y, sz, A(s, tint, alpha));                 // core
        }
    }

    /// <summary>Blizzard: fast streaks at the wind angle (P0 power), with drifting gust banks
    /// when P1 is on.</summary>
    private static void Blizzard(CanvasDrawingSession d, in WorldEffectScene s)
    {
        var power = s.P0 / 100f;
        // P1 acts as an on/off switch at 0.5 for the gust banks.
        if (s.P1 >= 0.5f)
        {
            for (var i = 0; i < 4; i++)
            {
                // Higher power makes the four banks travel faster. The ellipse version spans x
                // from −0.4·W to 1.4·W of the layer as travel goes from 0 to 1.
                var travel = Frac(Hash(s.Seed, i, 30) + Ph(s, 0.05 * (0.5 + power)));
                var x = s.X - s.W * 0.4f + travel * s.W * 1.8f;
                var y = s.Y + s.H * (0.2f + 0.6f * Hash(s.Seed, i, 31));
                var a = 0.22f * (0.5f + 0.5f * Sn(s, 0.1, i * 0.3f));
                if (!FogBand(d, s, WorldEffectSpriteIds.Fogs[0], y, s.H * 0.28f, travel, s.C2, a * 2.4f * 0.5f))
                    SoftEllipse(d, s, x, y, s.W * 0.4f, s.H * 0.12f, s.C2, a, 6);
            }
        }
        var count = Count(s, 360, 720);
        // The wind tilts from 60° at power 0 to 85° at power 1, so strong wind gives nearly
        // horizontal streaks.
        var theta = (60f + 25f * power) * MathF.PI / 180f;
        var dx = MathF.Sin(theta);
        var dy = MathF.Cos(theta);
        for (var i = 0; i < count; i++)
        {
            var depth = 0.3f + 0.7f * Hash(s.Seed, i, 1);
            // Power shortens the cycle: at power 1 it is 1.5 times shorter than at power 0.5.
            var rate = 3.2f / (0.5f + 0.5f * depth) / (0.5f + power);
            var life = Life(s, i, rate, 2);
            if (!Emitted(s, i, rate, 2)) continue;
            var key = Key(i, Generation(s, i, rate, 2));
            // Diagonal flow directly across the background: small bright shards, some lateral drift.
            var x = s.X + (Frac(Hash(s.Seed, key, 2) + life) * 1.3f - 0.15f) * s.W;
            // Vertical travel is slower than horizontal and slows further with power, from 0.45 to
            // 0.27 of the life per cycle.
            var y = s.Y + (Frac(Hash(s.Seed, key, 3) + life * 0.45f * (1f - power * 0.4f)) * 1.2f - 0.1f) * s.H
                + Sn(s, 0.5, Hash(s.Seed, i, 4)) * 10f * s.U;
            var len = s.Sz * (4f + 22f * power * depth);
            var tint = Pick(s, i);
            var alpha = (0.35f + 0.55f * depth) * Bell(life) * 1.3f;
            // The streak sprite is drawn 1.4 times as wide as the line version, at the same
            // reduced alpha.
            if (!Streak(d, s, x - dx * len, y - dy * len, x, y, s.Sz * (1f + 1.6f * depth) * 1.4f, tint, alpha * 0.7f))
                Line(d, x, y, x - dx * len, y - dy * len, A(s, tint, alpha * 0.7f), s.Sz * (1f + 1.6f * depth), true);
        }
    }
    // ===================== sky =====================

    /// <summary>Puffy clouds drifting horizontally; P0 chooses high sky or the whole frame,
    /// P1 the direction, P2 the thickness.</summary>
    private static void Clouds(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // Below 0.5 clouds stay in the upper band from 5% to 35% of the height; otherwise they use
        // 5% to 90%.
        var drift = s.P0 < 0.5f; // 0 = "left"/"Drift"
        var dir = s.P1 >= 0.5f ? 1 : -1; // right/up, or left/down
        var thickness = s.P2 / 100f;
        // The cloud count is 6·Amount clamped to 2..18. For example, Amount 0.2 gives 2 and Amount
        // 4 gives 18.
        var n = Math.Clamp((int)(6 * s.Amount), 2, 18);
        var a = 0.1f + 0.14f * thickness;
        for (var i = 0; i < n; i++)
        {
            var depth = 0.4f + 0.6f * Hash(s.Seed, i, 1);
            var sz = s.Sz * (260f + 240f * Hash(s.Seed, i, 2)) * depth;
            // Nearer clouds move faster, and dir sets the sign so P1 reverses the travel.
            var t = Frac(Hash(s.Seed, i, 3) + dir * Ph(s, (0.008 + 0.012 * depth) / 2));
            // x runs from sz left of X to sz past the right edge, so clouds enter and leave fully
            // off screen.
            var x = s.X - sz + t * (s.W + sz * 2);
            var y = drift ? s.Y + s.H * (0.05f + 0.3f * Hash(s.Seed, i, 4)) : s.Y + s.H * (0.05f + 0.85f * Hash(s.Seed, i, 4));
            // Sprite opacity is 0.6 + 0.7·thickness capped at 1, so it is full from thickness 4/7
            // upward.
            var drawn = Sprite(d, s, WorldEffectSpriteIds.Clouds[i % 4], x, y - sz * 0.08f, sz * 0.95f, sz * 0.475f,
                0f, s.C0, MathF.Min(1f, 0.6f + 0.7f * thickness));
            if (!drawn)
            {
                // Overlapping blobs form the cumulus silhouette; a tint blob adds dimension
                // (sunset/dark look must not be one flat color).
                for (var b = 0; b < 7; b++)
                {
                    // Seven blobs are spaced evenly across 1.6·sz centered on x, with Bell lifting
                    // the middle ones into a dome.
                    var ox = (b / 6f - 0.5f) * sz * 1.6f;
                    var oy = -sz * 0.18f * Bell(b / 6f) * (0.6f + 0.8f * Hash(s.Seed, i, b + 10));
                    var r = sz * (0.22f + 0.16f * Hash(s.Seed, i, b + 20));
                    SoftEllipse(d, s, x + ox, y + oy, r, r * 0.75f, s.C0, a, 4);
                    SoftEllipse(d, s, x + ox, y + oy - r * 0.15f, r * 0.7f, r * 0.5f, PureWhite, a * 0.5f, 3);
                }
                // A flat base ellipse in C2 under the blobs gives the cloud a darker underside.
                SoftEllipse(d, s, x, y + sz * 0.05f, sz * 0.85f, sz * 0.16f, s.C2, a * 1.2f, 4);
            }
        }
    }

    /// <summary>Drifting fog/mist banks (P0 ground-hugging or spread, P1 strength).
    /// Wide horizontal banks via ellipse stacks per bank.</summary>
    private static void Fog(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // Ground fog also adds a vertical fade over the bottom 30% before the banks are drawn.
        var rise = s.P0 < 0.5f; // 0 = "down"/"Sink"
        var strength = s.P1 / 100f;
        if (rise) VerticalFade(d, s, s.X, s.Bottom - s.H * 0.3f, s.W, s.H * 0.3f, s.C0, 0f, 0.18f, 10);
        var count = Count(s, 14, 30);
        // Records whether bank 0's sprite drew; the later banks follow that result.
        var atlasFog = false;
        for (var i = 0; i < count; i++)
        {
            var depth = Hash(s.Seed, i, 1);
            // The width factor Sz/U is capped at 2, so a large size setting cannot more than
            // double bank width.
            var w = s.W * (0.25f + 0.25f * Hash(s.Seed, i, 2)) * MathF.Min(2f, s.Sz / s.U);
            var h = w * (0.22f + 0.15f * Hash(s.Seed, i, 3));
            // Banks alternate direction by index parity, so neighbouring banks pass each other.
            var t = Frac(Hash(s.Seed, i, 4) + Ph(s, (0.004 + 0.006 * depth) / 2) * (i % 2 == 0 ? 1 : -1));
            var x = s.X - w + t * (s.W + w * 2);
            var baseY = Hash(s.Seed, i, 5);
            // Squaring the hash biases ground banks toward Bottom.
            var y = rise ? s.Bottom - s.H * (0.05f + 0.28f * baseY * baseY) : s.Y + s.H * baseY;
            // strength blends a steady alpha with a pulsing one. At strength 0 every bank is 0.05
            // + 0.06 = 0.11; at strength 1 the 0.06 part follows the slow sine.
            var a = 0.05f + 0.06f * (1f - strength + strength * (0.5f + 0.5f * Sn(s, 0.03, Hash(s.Seed, i, 6))));
            // Once a sprite bank has drawn, odd banks are dropped because each sprite band already
            // covers the full width.
            if (atlasFog && i % 2 == 1) continue; // once sprite banks are drawn, odd banks are skipped
            // Only bank 0 decides the mode. If its sprite fails, every bank uses ellipses; if it
            // succeeds, each later even bank tries a sprite and falls back to an ellipse on its
            // own.
            if ((i == 0 || atlasFog) && FogBand(d, s, WorldEffectSpriteIds.Fogs[i % 3], y, h * 1.5f, t, Pick(s, i), a * 2.4f * 1.25f))
                atlasFog = true;
            else
                SoftEllipse(d, s, x, y, w, h, Pick(s, i), a * 1.6f, 8);
        }
    }

    /// <summary>Rainbow arc rising from below (P0 height), optionally wobbling (P1).</summary>
    private static void Rainbow(CanvasDrawingSession d, in WorldEffectScene s)
    {
        var fall = s.P0 / 100f;
        var wobble = s.P1 >= 0.5f;
        // The arc has fourteen bands.
        const int n = 14;
        var cx = s.CX;
        var outer = s.W * 0.45f;
        // baseY is the arc's center, one outer radius below its top. At fall 1 the top sits at Y +
        // 0.05·H, and at fall 0 at Y + 0.95·H.
        var baseY = s.Y + s.H * (1f - fall) * 0.9f + s.H * 0.05f + outer;
        // Dividing by n keeps the total band width the same whatever the band count.
        var thickness = outer * 0.035f * MathF.Min(2f, s.Sz / s.U) * 7f / n;
        // Light wobble of the whole arc (wobble = true) or pure fade-in.
        var pulse = 0.75f * (wobble ? 0.75f + 0.25f * Sn(s, 0.05, 0.35f) : 1f) * (1f + s.Pulse * 0.3f);
        // The sprite path is tried only with the scene's own palette, since it draws the sprite's
        // own colors untinted. Scene palettes always use the banded arcs.
        if (s.OwnPalette && RainbowBand(d, s, cx, baseY, outer + thickness / 2f, thickness * n, pulse))
            return;
        for (var j = 0; j < n; j++)
        {
            var k = j / (n - 1f);
            var r = outer - j * thickness;
            // Band colors run through hues 0 to 0.78 in own-palette mode, or through the scene's
            // three-color blend up to 0.66.
            var c = s.OwnPalette ? Hsv(k * 0.78f, 0.75f, 1f) : Blend3(s, k * 0.66f);
            var bandAlpha = 0.75f * (wobble ? 0.75f + 0.25f * Sn(s, 0.05, k * 0.7f) : 1f) * (1f + s.Pulse * 0.3f);
            // The angles π to 2π give the upper half of the circle in screen coordinates.
            Arc(d, cx, baseY, r, r, MathF.PI, MathF.PI * 2, A(s, c, bandAlpha), thickness, 72);
        }
    }

    private static bool RainbowBand(CanvasDrawingSession d, in WorldEffectScene s, float cx, float cy, float outer, float thickness, float alpha)
    {
        // inner is the strip's center radius. With Rainbow's values it is outer + t/2 − 14t/2 =
        // outer − 6.5t, midway between the first and last band.
        var inner = outer - thickness / 2f;
        if (s.Sprites is null || thickness <= 1 || inner <= 1) return false;
        // Each segment covers π/half radians. Its width w is twice the arc length it covers, so
        // neighbouring segments overlap.
        var half = ArcSegments(inner, Math.Max(0.75f, thickness * 0.02f), MathF.PI);
        var overlap = MathF.PI / half;
        var w = inner * overlap * 2;
        var h = thickness / 2 / 0.93f;
        // The rainbow image is fetched untinted, at device-pixel size.
        if (!s.Sprites.TryGetRaw("fx.rainbow", w * PixelScale(d), h * 2 * PixelScale(d), out var image, out var source)) return false;
        var opacity = MathF.Min(1f, alpha * s.Gain);
        if (!float.IsFinite(opacity)) return false;
        // As in SpriteTiles, an invisible band counts as drawn once the sprite exists.
        if (opacity <= 0.002f) return true;
        ArcStrip(d, image, source, cx, cy, inner, 1f, MathF.PI, half, overlap, h, opacity, false);
        return true;
    }

    /// <summary>Wind-swirled leaves tumbling down the screen. P0 wind, P1 swirl strength.</summary>
    private static void Leaves(CanvasDrawingSession d, in WorldEffectScene s)
    {
        var wind = s.P0 / 100f;
        var swirl = s.P1 / 100f;
        var count = Count(s, 50, 140);
        for (var i = 0; i < count; i++)
        {
            var depth = 0.45f + 0.55f * Hash(s.Seed, i, 1);
            var rate = 11f / (0.5f + 0.5f * depth);
            var life = Life(s, i, rate, 2);
            if (!Emitted(s, i, rate, 2)) continue;
            var key = Key(i, Generation(s, i, rate, 2));
            var y = s.Y - 30f * s.U + life * (s.H + 60f * s.U);
            // Wind shifts the column with life, and Frac wraps it across the width; the sway is
            // added after wrapping.
            var x = s.X + Frac(Hash(s.Seed, key, 2) + wind * life * 0.5f) * s.W
                + Sn(s, 0.12 + 0.1 * Hash(s.Seed, i, 3), Hash(s.Seed, i, 4)) * 50f * s.U * depth;
            // swirl scales the spin frequency, and the phase is turned into radians.
            var rot = Ph(s, (0.15 + 0.3 * Hash(s.Seed, i, 5)) * swirl, Hash(s.Seed, i, 6)) * MathF.PI * 2;
            // The cosine squash narrows and widens the leaf to fake tumbling. Its magnitude is
            // floored at 0.25 so the leaf never vanishes edge-on.
            var squash = Cs(s, 0.3 + 0.3 * Hash(s.Seed, i, 7), Hash(s.Seed, i, 8));
            var sz = s.Sz * (18f + 12f * Hash(s.Seed, key, 9)) * depth;
            var tint = Pick(s, i);
            if (Sprite(d, s, WorldEffectSpriteIds.Leaves[i % 4], x, y, sz * 1.3f, sz * 1.3f * Math.Max(0.25f, MathF.Abs(squash)), rot, Mix(tint, PureWhite, 0.55f), 0.9f))
                continue;
            RotEllipse(d, x, y, sz, sz * 0.45f * Math.Max(0.25f, MathF.Abs(squash)), rot, A(s, tint, 0.9f));
            // The vein runs along the leaf's rotation, from 1.2·sz behind the center to 0.9·sz
            // ahead.
            var lx = MathF.Cos(rot);
            var ly = MathF.Sin(rot);
            Line(d, x - lx * sz * 1.2f, y - ly * sz * 1.2f, x + lx * sz * 0.9f, y + ly * sz * 0.9f,
                A(s, Mix(tint, Color.FromArgb(255, 60, 30, 10), 0.5f), 0.6f), 1f * s.U, false);
        }
    }
    // ===================== light sparkles =====================

    /// <summary>Staggered 4pt sparkles with no travel, each with its own slot length so
    /// individual twinkles begin/end away from neighbors.</summary>
    private static void Twinkle(CanvasDrawingSession d, in WorldEffectScene s)
    {
        var count = Count(s, 70, 260);
        var cross = s.P0 >= 0.5f;
        var guild = s.P1 / 100f;
        for (var i = 0; i < count; i++)
        {
            // Each twinkle gets its own slot length, so their cycles drift apart instead of
            // flashing together.
            var slot = 2.5f + Hash(s.Seed, i, 1) * 3.5f;
            var life = Life(s, i, slot, 2);
            if (!Emitted(s, i, slot, 2)) continue;
            var key = Key(i, Generation(s, i, slot, 2));
            var x = s.X + Hash(s.Seed, key, 3) * s.W;
            var y = s.Y + Hash(s.Seed, key, 4) * s.H;
            // Raising Bell to 2.2 sharpens the peak, so sparkles stay dim most of their life.
            var b = MathF.Pow(Bell(life), 2.2f);
            // Size shrinks to 0.3 of its peak when dim. At guild 0 every sparkle has the same base
            // size; Pulse enlarges them.
            var sz = s.Sz * (12f + 30f * (1f - guild + guild * Hash(s.Seed, key, 5))) * (0.3f + 0.7f * b) * (1f + s.Pulse * 0.7f);
            // With P0 on, the glint turns slightly over its life, in a random direction.
            var phase = cross ? (life - 0.5f) * 1.4f * (Hash(s.Seed, key, 6) > 0.5f ? 1 : -1) : 0f;
            var color = Pick(s, i);
            Glow(d, s, x, y, sz * 0.9f, color, b * 0.35f, 4);
            Glint(d, s, x, y, sz, phase, color, b, "fx.glint.4");
        }
    }

    /// <summary>Discrete glints falling with irregular stagger and drift: long-lived
    /// grid slots, tight drawn lifetimes.</summary>
    private static void GlitterShower(CanvasDrawingSession d, in WorldEffectScene s)
    {
        var count = Count(s, 140, 360);
        var drift = s.P0 / 100f;
        // Size is floored at 0.25 because it divides the slot length below.
        var size = MathF.Max(0.25f, s.P1 / 100f);
        var fall = 30f * s.U;
        for (var i = 0; i < count; i++)
        {
            var depth = 0.4f + 0.6f * Hash(s.Seed, i, 1);
            const float slot = 6f;
            // The cycle is slot / size / depth: size 1 at depth 1 gives 6, and size 0.25 at depth
            // 0.4 gives 60. The Emitted and Generation calls must use the same expression.
            var life = Life(s, i, slot / size / depth, 2);
            if (!Emitted(s, i, slot / size / depth, 2)) continue;
            var key = Key(i, Generation(s, i, slot / size / depth, 2));
            var y = s.Y - fall + life * (s.H + fall * 2);
            var x = s.X
                + Frac(Hash(s.Seed, key, 3) + drift * life * 0.35f) * s.W
                + Sn(s, 0.3 + Hash(s.Seed, i, 4) * 0.2, Hash(s.Seed, i, 5)) * 18f * s.U;
            var rot = Ph(s, 0.6 + Hash(s.Seed, i, 6) * 0.8, Hash(s.Seed, i, 7));
            // spin is the cosine of the rotation phase. It sets the flake's visible width, floored
            // at 0.15.
            var spin = MathF.Cos(rot * MathF.PI * 2);
            var sz = s.Sz * (8f + 7f * Hash(s.Seed, key, 8)) * depth;
            // The sixth power keeps flakes dim except when nearly face-on.
            var alpha = 0.35f + 0.65f * MathF.Pow(MathF.Abs(spin), 6f);
            var tint = Pick(s, i);
            RotRect(d, x, y, sz * MathF.Max(0.15f, MathF.Abs(spin)) * 1.6f, sz, rot * MathF.PI, A(s, tint, alpha * (0.55f + 0.45f * depth)));
            // A glint appears only when |spin| exceeds 0.96. Its alpha ramps from 0 up to depth at
            // |spin| 1.
            if (MathF.Abs(spin) > 0.96f)
                Glint(d, s, x, y, sz * 3f * (1f + s.Pulse), 0f, tint, (MathF.Abs(spin) - 0.96f) * 25f * depth, "fx.glint.4");
        }
    }

    // ===================== burst & bokeh =====================

    /// <summary>Firework bursts at a regular interval, sparks expanding and falling under
    /// gravity, with a white core flash at birth.</summary>
    private static void StarBurst(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // P0 0 gives 1 second between bursts, P0 1 gives 2, and any other value gives 4.
        var pattern = s.P0 == 0 ? 1 : s.P0 == 1 ? 2 : 4; // seconds between bursts
        // Sparks per burst are P1·Amount clamped to 4..120.
        var perBurst = Math.Clamp((int)(s.P1 * s.Amount), 4, 120);
        var life = 3.2; // spark expansion/fall window
        // cycle is the number of the most recent burst slot.
        var cycle = (long)Math.Floor(s.T / pattern);
        // Only the last four bursts are checked. With a 1-second interval and a 3.2-second life at
        // most four can be alive, and older ones are skipped by the age test.
        for (var k = 0; k < 4; k++)
        {
            var birth = cycle - k;
            var age = (float)(s.T - birth * pattern);
            if (age < 0 || age > (float)life) continue;
            if (!EventEmitted(s, birth * pattern)) continue; // bursts appear after the reset grace, then age out
            // Hashes keyed by the burst number keep each burst's center and spark angles fixed
            // across frames.
            var cx = s.X + (0.15f + 0.7f * Hash(s.Seed, Key(81, birth), 1)) * s.W;
            var cy = s.Y + (0.15f + 0.7f * Hash(s.Seed, Key(81, birth), 2)) * s.H;
            var fade = 1f - Clamp01(age / (float)life);
            // The burst radius eases out over the first half of the life; at life 3.2 it is full
            // from age 1.6.
            var range = s.Sz * (200f + 140f * Hash(s.Seed, Key(81, birth), 3)) * EaseOut(age / (float)(life * 0.5));
            // The core flash lasts 0.4 seconds, shrinking and fading linearly.
            if (age < 0.4f)
                Glow(d, s, cx, cy, s.Sz * 90f * (1f - age / 0.4f), Whiten(Pick(s, (int)birth), 0.5f), (1f - age / 0.4f) * 0.8f, 5);
            // Sparks spread evenly around the center, jittered slightly per burst.
            for (var p = 0; p < perBurst; p++)
            {
                // Sparks are spaced evenly round the circle, each nudged by up to 0.4 radians
                // times its hash.
                var ang = p * MathF.PI * 2 / perBurst + Hash(s.Seed, Key(81, birth), p + 10) * 0.4f;
                var r = range * (0.6f + 0.4f * Hash(s.Seed, Key(81, birth), p + 200));
                var sx = cx + MathF.Cos(ang) * r;
                // The drop grows with age squared; at age 2 a spark sits 40 units below its
                // unpulled position.
                var sy = cy + MathF.Sin(ang) * r + age * age * s.U * 10; // gravity pull down
                var color = Pick(s, p + (int)birth);
                // The streak tail starts at 72% of the spark's radius, so each streak trails
                // behind its tip.
                var sx0 = cx + MathF.Cos(ang) * r * 0.72f;
                var sy0 = cy + MathF.Sin(ang) * r * 0.72f;
                if (!Streak(d, s, sx0, sy0, sx, sy, 2.2f * s.Sz, color, 0.4f * fade))
                    Line(d, sx0, sy0, sx, sy, A(s, color, 0.4f * fade), 2.2f * s.Sz, true);
                // A glint at the spark tip.
                Glint(d, s, sx, sy, s.Sz * (14f + 10f * Hash(s.Seed, Key(81, birth), p + 400)) * fade * (1f + s.Pulse * 0.5f), ang, color, fade, "fx.glint.4");
            }
        }
    }

    /// <summary>Soft bokeh circles: P0 motion (0 wander, 1 rise, otherwise drift across), P1 ring.</summary>
    private static void Bokeh(CanvasDrawingSession d, in WorldEffectScene s)
    {
        var count = Count(s, 26, 80);
        // P0 is truncated to an integer motion mode.
        var dir = (int)s.P0;
        var ring = s.P1 >= 0.5f;
        for (var i = 0; i < count; i++)
        {
            var size = s.Sz * (35f + 85f * Hash(s.Seed, i, 1));
            // Wandering bokeh keeps fade at 1; only the moving modes fade.
            float x, y, fade = 1f;
            if (dir == 0) // wander around a home position
            {
                x = s.X + (Hash(s.Seed, i, 2) + 0.08f * Sn(s, 0.03 + 0.02 * Hash(s.Seed, i, 4), Hash(s.Seed, i, 5))) * s.W;
                y = s.Y + (Hash(s.Seed, i, 3) + 0.08f * Cs(s, 0.025 + 0.02 * Hash(s.Seed, i, 6), Hash(s.Seed, i, 7))) * s.H;
            }
            else // rise or drift across, with fade in and out
            {
                var rate = 16f + 10f * Hash(s.Seed, i, 4);
                var life = Life(s, i, rate, 8);
                if (!Emitted(s, i, rate, 8)) continue;
                var key = Key(i, Generation(s, i, rate, 8));
                // The fade is symmetric, with the same ramp at birth and death.
                fade = Smooth(life * 5f) * Smooth((1f - life) * 5f);
                if (dir == 1)
                {
                    x = s.X + Hash(s.Seed, key, 2) * s.W + 0.03f * s.W * Sn(s, 0.05, Hash(s.Seed, i, 5));
                    // Rising bokeh move from one size below Bottom to one size above the top.
                    y = s.Bottom + size - life * (s.H + size * 2);
                }
                else
                {
                    // Drifting bokeh always cross left to right, entering and leaving fully off
                    // screen.
                    x = s.X - size + life * (s.W + size * 2);
                    y = s.Y + Hash(s.Seed, key, 3) * s.H + 0.03f * s.H * Sn(s, 0.05, Hash(s.Seed, i, 5));
                }
            }
            var twinkle = 0.6f + 0.4f * Sn(s, 0.12 + 0.1 * Hash(s.Seed, i, 9), Hash(s.Seed, i, 10));
            var glow = (0.22f + 0.14f * Hash(s.Seed, i, 11)) * twinkle * fade * (1 + s.Pulse * 0.8f);
            var bokeh = Pick(s, i);
            // The sprite is drawn at 2.32 times the glow alpha; the two discs are the shape
            // version.
            if (!Sprite(d, s, "fx.bokeh.round", x, y, size, size, 0f, bokeh, glow * 2.32f))
            {
                d.FillCircle(x, y, size, A(s, bokeh, glow));      // translucent disc
                d.FillCircle(x, y, size * 0.86f, A(s, bokeh, glow * 0.45f)); // soft core
            }
            // The ring is drawn in both paths.
            if (ring)
                d.DrawCircle(x, y, size * 0.96f, A(s, Whiten(bokeh, 0.3f), glow * 1.6f), 2f * s.U);
        }
    }

    /// <summary>Glittering diamond dust floating in the direction P0 (degrees); a share set by
    /// P1 blooms into 4-point glints at peak twinkle.</summary>
    private static void DiamondDust(CanvasDrawingSession d, in WorldEffectScene s)
    {
        var count = Count(s, 220, 520);
        // P0 is in degrees from vertical, with sin as the sideways part and cos the downward part.
        // 0° floats straight down and 90° floats right.
        var theta = s.P0 * MathF.PI / 180f;
        var density = s.P1 / 100f;
        var dx = MathF.Sin(theta);
        var dy = MathF.Cos(theta);
        for (var i = 0; i < count; i++)
        {
            var depth = 0.3f + 0.7f * Hash(s.Seed, i, 1);
            // Far particles get longer cycles: depth 1 gives 10, and depth 0.3 gives about 33.
            var rate = 10f / depth;
            var life = Life(s, i, rate, 2);
            if (!Emitted(s, i, rate, 2)) continue;
            var key = Key(i, Generation(s, i, rate, 2));
            // Float along the chosen direction, wrapping around the layer.
            var span = (s.W + s.H) * 0.25f * depth;
            // Dividing by W turns the travel distance into a fraction of the width, so Frac can
            // wrap the position around the layer.
            var x = s.X + Frac(Hash(s.Seed, key, 3) + dx * life * span / s.W) * s.W;
            var y = s.Y + Frac(Hash(s.Seed, key, 4) + dy * life * span / s.H) * s.H;
            var twinkle = 0.5f + 0.5f * Sn(s, 1.2 + 2f * Hash(s.Seed, i, 5), Hash(s.Seed, i, 6));
            var a = (0.3f + 0.7f * depth) * (0.35f + 0.65f * twinkle) * Bell(life);
            var color = Pick(s, i);
            Spark(d, s, x, y, s.Sz * (1.2f + 2.4f * depth), color, a);
            // At the twinkle peak some sparkles bloom into a 4-point glint.
            if (Hash(s.Seed, key, 9) < density * 0.1f && twinkle > 0.85f)
                Glint(d, s, x, y, s.Sz * 14f * depth * (1f + s.Pulse * 0.6f), 0f, color, (twinkle - 0.85f) * 6.6f * Bell(life), "fx.glint.4");
        }
    }
}
