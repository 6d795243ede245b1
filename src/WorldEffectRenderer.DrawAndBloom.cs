/*
 * Draws procedural stage effects (a faceted mirror ball, a tunnel of rings, a waveform, a radial
 * spectrum and layered sea waves) into a Win2D drawing session. It also runs a bloom pass: the
 * Direct2D target is pointed at a downscaled offscreen bitmap, the effect is drawn again with
 * raised gain, and the session state is restored. Draw turns an item's state and the beat clock
 * into beats, pulse, band levels, pause gain and a shot beat, builds a scene and hands it to
 * Paint. DrawPreview does the same from fixed inputs. Bloom resources live in shared fields, and a
 * replaced target is kept in a retired list until the next frame or Dispose.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.UI;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Windows.Graphics.Effects;
using Windows.UI.Text;

namespace PribeZa;

internal sealed unsafe partial class WorldEffectRenderer : IDisposable
{
    /// <summary>
    /// Lays 14 latitude bands of 28 columns of flat rectangles over a dark disc. Each facet is
    /// shaded from hashed brightness and two specular lights. Bright facets are collected into the
    /// caller's span, and the number stored there is returned.
    /// </summary>
    private static int MirrorBallShape(CanvasDrawingSession d, in WorldEffectScene s,
        float bx, float by, float r, float turn, Span<Vector4> glints)
    {
        // SourceOver is forced so facets overwrite the disc whatever blend the caller set; the old
        // blend is restored before returning.
        var oldBlend = d.Blend;
        d.Blend = CanvasBlend.SourceOver;
        d.FillCircle(bx, by, r, A(s, Color.FromArgb(255, 42, 44, 52), 1));
        const float cell = MathF.Tau / 28;
        const float cin = MathF.Tau / 28;
        var litColor = Color.FromArgb(255, 70, 74, 86);
        // Adding the view direction (+Z) to the light direction gives a half-vector for the
        // specular term, so a facet glints when its normal points between light and viewer.
        var mouthLightDir = Vector3.Normalize(new Vector3(-.45f, -.5f, .74f) + Vector3.UnitZ);
        var faceLightDir = Vector3.Normalize(Vector3.Normalize(new Vector3(.7f, .35f, .62f)) + Vector3.UnitZ);
        Color lightColor = Pick(s, 1);
        int glintCount = 0;
        for (int la = 0; la < 14; la++)
        {
            // Band centre latitude runs from about -π/2 (top) to +π/2; the 14 bands of Tau/28
            // together span π.
            float aL = (la + .5f) * cell - MathF.PI / 2;
            // The band's half-width is taken at its pole-side edge, the narrower one, so facets
            // never overhang the sphere. Facets cover 84% of a cell, leaving gaps.
            float midL = MathF.Cos(MathF.Min(MathF.PI / 2, MathF.Abs(aL) + cell * .84f / 2))
                       * r;
            // Near the poles the cosine approaches 0, so the half-width is held at 4% of the
            // radius to keep the top and bottom rows visible.
            if (midL < r * .04f) midL = r * .04f;
            float gy0 = by + MathF.Sin(aL - cell * .84f / 2) * r;
            float gy1 = by + MathF.Sin(aL + cell * .84f / 2) * r;
            for (int k = 0; k < 28; k++)
            {
                float th = k * cin + turn;
                float czr = MathF.Cos(th);
                // Columns on the far hemisphere (cos ≤ .02) are skipped.
                if (czr <= .02f) continue;
                float u0r = MathF.Sin(th - cin * .84f / 2);
                float u1r = MathF.Sin(th + cin * .84f / 2);
                // A facet edge that wraps past the limb is pinned to the silhouette (-1 or 1), so
                // edge facets stretch to the outline.
                if (MathF.Cos(th - cin * .84f / 2) <= 0) u0r = -1;
                if (MathF.Cos(th + cin * .84f / 2) <= 0) u1r = 1;
                float gw = (u1r - u0r) * midL;
                // Facets thinner than .3 px are skipped.
                if (gw <= .3f) continue;
                // Each facet gets a distinct index from 0 to 391, so its hashed brightness and
                // normal stay stable from frame to frame.
                int idx = la * 28 + k;
                float x = MathF.Sin(th) * MathF.Cos(aL);
                float y = MathF.Sin(aL);
                float z = czr * MathF.Cos(aL);
                float nDot = Clamp01(-.45f * x - .5f * y + .74f * z);
                // Base charge is a hashed .25–.8, scaled by .35–1 according to how much the facet
                // faces the fixed light.
                float charge = (.25f + .55f
                               * Hash(s.Seed, idx, 40)) * (.35f + .65f * nDot);
                // The normal is jittered by up to ±.08 in x and y so neighbouring facets glint at
                // different moments.
                var n = Vector3.Normalize(new Vector3(
                    x + (Hash(s.Seed, idx, 42) - .5f) * .16f,
                    y + (Hash(s.Seed, idx, 43) - .5f) * .16f,
                    z));
                // An exponent of 60 keeps the highlight to a few facets; the softer exponent-10
                // term adds a broad sheen.
                float mouthGlint = MathF.Pow(Clamp01(Vector3.Dot(n, mouthLightDir)), 60f);
                float faceGlint = MathF.Pow(Clamp01(Vector3.Dot(n, faceLightDir)), 60f) * .85f;
                float diffuse = MathF.Pow(Clamp01(Vector3.Dot(n, mouthLightDir)), 10f)
                              * .25f;
                var c = Mix(litColor, PureWhite,
                    Clamp01(charge + diffuse + mouthGlint));
                // The second light tints the facet towards a whitened scene colour instead of pure
                // white.
                if (faceGlint > .02f)
                    c = Mix(c, Whiten(lightColor, .45f), Clamp01(faceGlint * 1.3f));
                float gx0 = bx + u0r * midL;
                d.FillRectangle(gx0, gy0, gw, gy1 - gy0, A(s, c, 1));
                float glint = MathF.Max(mouthGlint, faceGlint);
                // Only strong glints on facets wider than 4% of the radius are recorded. Z maps
                // glint .25–.7 onto 0–1, and W is 1 when the second light dominates.
                if (glint > .25f && gw > r * .04f)
                    AddMirrorGlint(glints, ref glintCount, new Vector4(
                        gx0 + gw / 2, (gy0 + gy1) / 2,
                        Clamp01((glint - .25f) / .45f),
                        faceGlint > mouthGlint ? 1 : 0));
            }
        }
        d.Blend = oldBlend;
        return glintCount;
    }

    /// <summary>
    /// Appends while the span has room. Once it is full, the entry with the lowest Z is replaced
    /// only by a stronger glint, so the span ends up holding the strongest ones. For example, with
    /// Z values [.3,.8,.5] a new .4 replaces .3.
    /// </summary>
    private static void AddMirrorGlint(Span<Vector4> glints, ref int count, Vector4 glint)
    {
        if (count < glints.Length)
        {
            glints[count++] = glint;
            return;
        }
        // An empty span accepts nothing.
        if (glints.Length == 0) return;
        int weakest = 0;
        for (int i = 1; i < count; i++)
            if (glints[i].Z < glints[weakest].Z) weakest = i;
        if (glint.Z > glints[weakest].Z) glints[weakest] = glint;
    }

    // ---- Tunnel: rings expanding towards the viewer ----------------------

    private static void VjTunnel(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int shape = (int)s.P0;
        float spin = s.P1 / 100, sway = s.P2 / 100, width = s.P3 / 100;
        // Rings may grow to 60% of the area's diagonal, enough to reach past the corners.
        float fill = MathF.Sqrt(s.W * s.W + s.H * s.H) * .6f;
        // The shared clock repeats every 5 units of s.T.
        float clock = (float)(s.T * .2 % 1), span = 1.6f;
        const int K = 22;
        for (int k = 0; k < K; k++)
        {
            // The 22 rings are spaced 1/22 of a cycle apart and all move with the clock. When a
            // ring's phase wraps, it jumps back to the far end.
            float ph = Frac(k / (float)K + clock);
            float rem = 1 - ph;     // far → near
            // Perspective-like growth: rem=1 gives .07·fill, rem=.5 gives .07/(.465+.07) ≈
            // .131·fill, and rem=0 reaches fill.
            float r = fill * .07f / (rem * (1 - .07f) + .07f);
            if (r > fill * span) continue;
            // Rings fade in over the first fifth of their phase and fade again as the radius nears
            // fill·span; the beat pulse boosts them by up to 50%.
            float a = Smooth(ph * 5) * Smooth((fill * span - r) / (fill * .5f)) * (1 + s.Pulse * .5f);
            float cx2 = s.CX + s.W * .16f * sway * Sn(s, .13, rem * .4);
            float cy2 = s.CY + s.H * .12f * sway * Cs(s, .11, rem * .33);
            float rot = spin * rem * 3 + Ph(s, .05) * MathF.Tau;
            var c = Blend3(s, k / (float)K + Ph(s, .03));
            float w = s.Sz * (2 + 9 * ph) * width;
            // Each shape is drawn as a wide faint halo and then a thin bright stroke. For circles,
            // a plain wide circle stands in when SoftRing returns false.
            if (shape == 0)
            {
                if (!SoftRing(d, s, cx2, cy2, r, r, w * 4, c, a * .25f))
                    d.DrawCircle(cx2, cy2, r, A(s, c, a * .2f), w * 4);
                d.DrawCircle(cx2, cy2, r, A(s, c, a), w);
            }
            else if (shape == 3)
            {
                StarOutline(d, cx2, cy2, r, r * .5f, rot, A(s, c, a * .2f), w * 4);
                StarOutline(d, cx2, cy2, r, r * .5f, rot, A(s, c, a), w);
            }
            else
            {
                // Shape 1 is a square turned 45°; any other value that is not 0 or 3 gives a
                // hexagon.
                int sides = shape == 1 ? 4 : 6;
                float rota = shape == 1 ? MathF.PI / 4 : 0;
                Polygon(d, cx2, cy2, r, sides, rot + rota, A(s, c, a * .2f), w * 4);
                Polygon(d, cx2, cy2, r, sides, rot + rota, A(s, c, a), w);
            }
        }
    }

    // Star outline — the ring shape P0 = 3

    private static void StarOutline(CanvasDrawingSession d, float cx, float cy,
        float outer, float inner, float rotation, Color c, float width)
    {
        // Traces a five-pointed star from its top point through 10 segments, alternating inner and
        // outer radii. The tenth segment lands back on the start, which closes the outline. Fully
        // transparent colours and radii of .5 px or less draw nothing.
        if (c.A == 0 || outer <= .5f) return;
        float px = cx + outer * MathF.Cos(rotation - MathF.PI / 2);
        float py = cy + outer * MathF.Sin(rotation - MathF.PI / 2);
        for (int i = 1; i <= 10; i++)
        {
            float a = rotation - MathF.PI / 2 + i * MathF.PI / 5;
            float r = i % 2 == 0 ? outer : inner;
            float x2 = cx + r * MathF.Cos(a);
            float y2 = cy + r * MathF.Sin(a);
            d.DrawLine(px, py, x2, y2, c, width);
            px = x2;
            py = y2;
        }
    }

    // ---- Waveform ---------------------------------------------------------

    private static float ShownBand(in WorldEffectScene s, int band)
    {
        // A negative level means no measured value. A synthetic level of .2 - .03·band is used
        // instead, swaying by ±30% through Sn; band 3, for example, centres on .11.
        float level = band == 0 ? s.Band0 : band == 1 ? s.Band1 : band == 2 ? s.Band2 : s.Band3;
        if (level >= 0) return level;
        return (.2f - band * .03f)
             * (0.7f + .3f * Sn(s, .11 + band * .07, band * .3));
    }

    /// <summary>楽曲が分析済みなら実測を、未分析なら生成値を 4 帯から連続補間する。</summary>
    private static float ShownBandAt(in WorldEffectScene s, float u)
    {
        // u is spread over the four bands. At u=.5, position=1.5, so the result is halfway between
        // band 1 and band 2. At u=1, low is capped at 2 and the fraction is 1, which gives band 3
        // exactly.
        float position = Clamp01(u) * 3;
        int low = Math.Min(2, (int)position);
        return Lerp(ShownBand(s, low), ShownBand(s, low + 1), position - low);
    }

    private static void Waveform(CanvasDrawingSession d, in WorldEffectScene s)
    {
        int shape = (int)s.P0;
        float amp = s.P1 / 100, glow = s.P2 / 100;
        // P3 ≥ .5 moves the line from the centre to 22% of the height above the bottom.
        float baseline = s.P3 >= .5 ? s.Bottom - s.H * .22f : s.CY;
        float span = s.H * .32f * amp;
        float lo = ShownBand(s, 0), lm = ShownBand(s, 1), mh = ShownBand(s, 2), hi = ShownBand(s, 3);
        // Noise is hashed per column for each eighth of a time unit and blended into the next cell
        // by mix, so the jitter changes smoothly.
        long cell = (long)Math.Floor(s.T * 8);
        float mix = (float)(s.T * 8 - cell);
        // Bar mode uses wider columns (12·U) than line mode (4·U), with clamps of 24–128 and
        // 64–320 columns.
        int cols = shape == 1 ? Math.Clamp((int)(s.W / (12 * s.U)), 24, 128) : Math.Clamp((int)(s.W / (4 * s.U)), 64, 320);
        float step = s.W / cols;
        float width = s.Sz * 2.5f * glow;
        float px = 0, py = 0;
        for (int k = 0; k <= cols; k++)
        {
            float u = (float)k / cols;
            float noise = Lerp(Signed(s.Seed, Key(k, cell), 1), Signed(s.Seed, Key(k, cell + 1), 1), mix);
            // Each band drives a sine of its own frequency and drift. The low band gives a broad,
            // slow swell, and the high band a fast ripple that is 40% noise.
            float y = lo * .55f * MathF.Sin(Frac(u * 1.5 + s.T * .11) * MathF.Tau)
                    + lm * .36f * MathF.Sin(Frac(u * 4.2 - s.T * .23 + .16) * MathF.Tau)
                    + mh * .24f * MathF.Sin(Frac(u * 11 + s.T * .41 + .33) * MathF.Tau)
                    + hi * .18f * (MathF.Sin(Frac(u * 29 - s.T * .7 + .5) * MathF.Tau) * .6f + noise * .4f);
            // sqrt(sin(uπ)) pins both ends to the baseline while keeping most of the width near
            // full amplitude.
            y *= MathF.Sqrt(MathF.Sin(u * MathF.PI)) * (1 + s.Pulse * .3f);
            float x2 = s.X + k * step;
            float y2 = baseline - span * y;
            var c = Blend3(s, u * .5f + Ph(s, .02));
            switch (shape)
            {
                case 1: // fringes rising off the line
                    // Bars reach at least one U either side of the baseline, so silent columns
                    // still show.
                    float over = MathF.Max(s.U, MathF.Abs(span * y) * 1.4f);
                    d.FillRectangle(x2 - step * .35f, baseline - over, step * 0.7f, over * 2,
                        A(s, c, .85f));
                    break;
                case 2: // mirrored either side
                    float mir = MathF.Abs(span * y) * 1.2f + s.U;
                    d.FillRectangle(x2, baseline - mir, step + .5f, mir * 2, A(s, c, .3f));
                    // Segments join the previous point held in px/py, so the first column only
                    // records its position.
                    if (k > 0)
                    {
                        // The offset from the baseline is scaled by 1.2 and drawn above and
                        // reflected below.
                        Line(d, px, baseline - (baseline - py) * 1.2f, x2, baseline - (baseline - y2) * 1.2f,
                            A(s, c, .9f), width * .6f, false);
                        Line(d, px, baseline + (baseline - py) * 1.2f, x2, baseline + (baseline - y2) * 1.2f,
                            A(s, c, .9f), width * .6f, false);
                    }
                    break;
                default:
                    if (k > 0)
                    {
                        Line(d, px, py, x2, y2, A(s, c, .18f), width * 4, true);
                        Line(d, px, py, x2, y2, A(s, Whiten(c, .3f), 1), width, true);
                    }
                    break;
            }
            px = x2;
            py = y2;
        }
    }

    // ---- Spectrum: radial bars (or mirrored full-circle ring) ------------

    private static void SpectrumRing(CanvasDrawingSession d, in WorldEffectScene s)
    {
        // P0 chooses 16–128 bars and P1 is a percentage of the base radius.
        int count = Math.Clamp((int)s.P0, 16, 128);
        float radius = MathF.Min(s.W, s.H) * .22f * (s.P1 / 100);
        int shape = (int)s.P2;
        bool mirror = s.P3 >= .5;
        float maxLen = MathF.Min(s.W, s.H) * .24f;
        // The ring turns once every 64 units of the Ph clock.
        float spin = Ph(s, 1d / 64) * MathF.Tau;
        long bin = (long)Math.Floor(s.T * 8);
        float mix = (float)(s.T * 8 - bin);
        float glow = ShownBand(s, 0);
        Glow(d, s, s.CX, s.CY, radius * (.9f + .3f * glow), s.C0, .2f + .4f * glow, 5);
        d.DrawCircle(s.CX, s.CY, radius * .96f, A(s, s.C0, .5f), 1.5f * s.U);
        float w = MathF.Max(s.U, MathF.Tau * radius / count * .55f);
        float firstX = 0, firstY = 0, lastX = 0, lastY = 0;
        for (int k = 0; k < count; k++)
        {
            // In mirror mode u rises to the middle and falls back. With 64 bars, k=0 and k=63 both
            // get 0 and k=31 and k=32 both get 31/32, so the two halves match.
            float u = mirror ? (k < count / 2 ? k / (count / 2f) : (count - 1 - k) / (count / 2f)) : k / (float)count;
            // Mirrored bars also share a noise key, which makes their lengths identical.
            int key = mirror ? Math.Min(k, count - 1 - k) : k;
            float noise = Lerp(Hash(s.Seed, Key(key, bin), 2), Hash(s.Seed, Key(key, bin + 1), 2), mix);
            float v = ShownBandAt(s, u) * (.65f + .35f * noise) * (1 + s.Pulse * .3f);
            // Bars keep at least 5% of the maximum length when the band is silent.
            float len = maxLen * (.05f + 0.95f * Clamp01(v));
            // Bar 0 starts at the top of the circle and the others follow clockwise.
            float ang = spin + k * MathF.Tau / count - MathF.PI / 2;
            float cosA = MathF.Cos(ang), sinA = MathF.Sin(ang);
            float ix = s.CX + cosA * radius, iy = s.CY + sinA * radius;
            float ox = s.CX + cosA * (radius + len), oy = s.CY + sinA * (radius + len);
            var c = Blend3(s, u * 0.8f);
            switch (shape)
            {
                case 1: // sparks at the bar tips
                    Spark(d, s, ox, oy, w * 0.7f, c, 0.95f);
                    break;
                case 2: // connected thin line
                    // The first tip is remembered so that the last bar can close the loop back to
                    // it.
                    if (k == 0) { firstX = ox; firstY = oy; }
                    else Line(d, lastX, lastY, ox, oy, A(s, c, 0.95f), w * .5f, true);
                    if (k == count - 1) Line(d, ox, oy, firstX, firstY, A(s, c, 0.95f), w * .5f, true);
                    break;
                default: // block column with a halo
                    Line(d, ix, iy, ox, oy, A(s, c, .16f), w * 2.4f, false);
                    Line(d, ix, iy, ox, oy, A(s, c, 0.95f), w, false);
                    break;
            }
            lastX = ox;
            lastY = oy;
        }
    }

    // ---- Sea: layered waves at the bottom ---------------------------------

    private static void Sea(CanvasDrawingSession d, in WorldEffectScene s)
    {
        float height = s.P0 / 100;
        // P1 is the sea's height as a percentage, capped at 95% so the horizon stays inside the
        // area.
        float horizon = s.Bottom - s.H * Math.Clamp(s.P1 / 100, 0f, .95f);
        bool foam = s.P2 >= .5;
        int cols = Math.Clamp((int)MathF.Ceiling(s.W / MathF.Max(2f, 6 * s.U)), 40, 360);
        float step = s.W / cols;
        var oldBlend = d.Blend;
        d.Blend = CanvasBlend.SourceOver;
        // Layers are painted from the horizon forward. Each column is filled to the bottom, so
        // nearer layers cover farther ones.
        for (int layer = 0; layer < 6; layer++)
        {
            float depth = (layer + 1f) / 6;
            // Far layers lean towards C1 lightened with white, and near layers towards C0.
            var c = Mix(Mix(s.C1, PureWhite, .3f * (1 - depth)), s.C0, depth);
            var edgeLight = Mix(c, s.C2, .25f + .45f * depth);
            float edge = MathF.Max(s.U, 2 * s.U * (.4f + depth));
            for (int i = 0; i < cols; i++)
            {
                float x2 = s.X + i * step;
                float y2 = SeaY(s, layer, 6, horizon, height, x2 + step / 2);
                d.FillRectangle(x2, y2, step + .5f, s.Bottom - y2, A(s, c, 1));
                // A thin strip in a lighter colour along each crest marks the wave's edge.
                d.FillRectangle(x2, y2, step + .5f, edge, A(s, edgeLight, .75f));
            }
        }
        d.Blend = oldBlend;
        if (!foam) return;
        // Foam sparkles are added with additive blending on top of the water.
        var glow = d.Blend;
        d.Blend = CanvasBlend.Add;
        int spots = Count(s, 60f, 180);
        for (int k = 0; k < spots; k++)
        {
            // Each sparkle sits on a hashed layer and x position, so it rides that layer's
            // surface.
            int layer = (int)(Hash(s.Seed, k, 1) * 6);
            float depth = (layer + 1f) / 6;
            float x2 = s.X + Hash(s.Seed, k, 2) * s.W;
            float y2 = SeaY(s, layer, 6, horizon, height, x2);
            // Only the positive half of the sine counts, and the fourth power makes each sparkle a
            // brief flash; nearly dark ones are skipped.
            float life = MathF.Pow(Math.Max(0, Sn(s, .6 + Hash(s.Seed, k, 3), Hash(s.Seed, k, 4))), 4);
            if (life <= .02f) continue;
            Glint(d, s, x2, y2, s.Sz * (5 + 10 * depth) * life, 0, s.C2, life, "fx.glint.4");
        }
        d.Blend = glow;
    }

    private static float SeaY(in WorldEffectScene s, int layer, int layers, float horizon, float waves, float x)
    {
        float depth = (layer + 1f) / layers;
        // Layer rows move from the horizon towards the bottom by (layer/layers)^1.5. Layer 0 lies
        // on the horizon, and layer 3 of 6 sits at .5^1.5 ≈ 35% of the way down.
        float y = horizon + (s.Bottom - horizon) * MathF.Pow(layer / (float)layers, 1.5f);
        // Nearer layers get larger amplitude, longer wavelength and faster drift. Three sines at
        // .6, .3 and .1 weight break up the regular pattern.
        float amp = s.Sz * (2 + 24 * depth * depth) * waves;
        float wave = s.W * (.06f + .22f * depth);
        double speed = .08 + .12 * depth;
        float wx = (x - s.X) / wave;
        return y + amp * (MathF.Sin(Frac(wx + Ph(s, speed) + layer * .27f) * MathF.Tau) * .6f
                        + MathF.Sin(Frac(wx * 2.31f - Ph(s, speed * 1.37) + layer * .13f) * MathF.Tau) * .3f
                        + MathF.Sin(Frac(wx * .43f + Ph(s, speed * .61)) * MathF.Tau) * .1f);
    }

    /// <summary>
    /// Counts successful bloom source renders.
    /// </summary>
    internal long BloomCount { get; private set; }

    /// <summary>
    /// Draws the effect into the offscreen bloom bitmap. On success it returns true along with the
    /// downscale factor and the pixel rectangle used; false means the frame is drawn without bloom.
    /// </summary>
    private bool RenderBloomSource(CanvasDrawingSession drawing, in WorldEffectScene scene,
        WorldEffectKind effect, float strength, CanvasDevice? device, long frame,
        out float scale, out Rect source)
    {
        scale = BloomScale;
        source = default;
        if (device == null || bloomUnavailable) return false;
        // Targets retired while a frame is in progress are disposed only when a different frame
        // number arrives.
        if (frame != bloomFrame)
        {
            bloomFrame = frame;
            foreach (var retired in bloomRetired) retired.Dispose();
            bloomRetired.Clear();
        }
        // The scale is capped so that the longer side of the area maps to at most BloomMaxSide
        // pixels.
        scale = MathF.Min(BloomScale, BloomMaxSide / MathF.Max(1, MathF.Max(scene.W, scene.H)));
        int w = Math.Max(4, (int)MathF.Ceiling(scene.W * scale));
        int h = Math.Max(4, (int)MathF.Ceiling(scene.H * scale));
        if (!EnsureBloomTarget(device, w, h)) return false;
        source = new Rect(0, 0, w, h);
        float sigma = MathF.Max(2, MathF.Min(scene.W, scene.H) * scale * BloomSigmaPerSide);
        // The blur output is rebuilt only when sigma changes or no output exists yet.
        if (sigma != bloomSigma || bloomOutput == nint.Zero)
        {
            bloomSigma = sigma;
            bloomBlur.BlurAmount = sigma;
            if (!RefreshBloomOutput(device)) return false;
        }
        var context = clipper.ContextOf(drawing);
        if (context == nint.Zero)
        {
            // Without a native context bloom is switched off for good, and later calls return
            // false at once.
            bloomUnavailable = true;
            return false;
        }
        var transform = drawing.Transform;
        var blend = drawing.Blend;
        var antialias = drawing.Antialiasing;
        nint oldTarget = 0;
        // The finally block restores the original target and the session's transform, blend and
        // antialiasing, and it releases the native references even if drawing throws.
        try
        {
            oldTarget = GetD2DTarget(context);
            SetD2DTarget(context, bloomBitmap);
            // The bitmap is reused between frames, so it is cleared to transparent first.
            drawing.Clear(Color.FromArgb(0, 0, 0, 0));
            // 下絵の dpi は 96 に固定しているので、系の dpi と 96 の比で下絵の物理画素へ寄せる
            drawing.Transform =
                Matrix3x2.CreateTranslation(-scene.X, -scene.Y)
                * Matrix3x2.CreateScale(scale * 96 / D2DDpiOf(context));
            drawing.Blend = CanvasBlend.SourceOver;
            // The bloom copy of the scene raises gain by 1.6 × strength and is flagged as the
            // bloom pass.
            var bloom = scene with { Gain = scene.Gain * 1.6f * strength, BloomPass = true };
            DrawEffect(drawing, in bloom, effect);
            BloomCount++;
            return true;
        }
        finally
        {
            SetD2DTarget(context, oldTarget);
            if (oldTarget != nint.Zero) Marshal.Release(oldTarget);
            Marshal.Release(context);
            drawing.Transform = transform;
            drawing.Blend = blend;
            drawing.Antialiasing = antialias;
        }
    }

    /// <summary>
    /// Keeps the current target when it belongs to the same device and is large enough. Otherwise
    /// it builds a new one that never shrinks on the same device: it takes the larger of the old
    /// and requested sizes.
    /// </summary>
    private bool EnsureBloomTarget(CanvasDevice device, int width, int height)
    {
        if (ReferenceEquals(device, bloomDevice) && bloomTarget is not null
            && bloomTarget.SizeInPixels.Width >= width && bloomTarget.SizeInPixels.Height >= height)
            return true;
        int newW = width, newH = height;
        if (ReferenceEquals(device, bloomDevice) && bloomTarget is not null)
        {
            newW = Math.Max(width, (int)bloomTarget.SizeInPixels.Width);
            newH = Math.Max(height, (int)bloomTarget.SizeInPixels.Height);
        }
        // The old target moves to the retired list instead of being disposed at once.
        ReleaseBloomTarget();
        try
        {
            bloomDevice = device;
            bloomTarget = new CanvasRenderTarget(device, newW, newH, 96,
                Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
                CanvasAlphaMode.Premultiplied);
            bloomBitmap = NativeBitmapOf(bloomTarget);
            if (bloomBitmap == nint.Zero) throw new InvalidOperationException("ID2D1Bitmap1 を取れない");
            // The blur effect is created once and only rewired to each new target.
            bloomBlur ??= new GaussianBlurEffect
            {
                BorderMode = EffectBorderMode.Soft,
                Optimization = EffectOptimization.Speed,
            };
            bloomBlur.Source = bloomTarget;
            // The previous output belongs to the old target, so it is dropped. A zero value makes
            // RenderBloomSource rebuild it.
            if (bloomOutput != nint.Zero)
            {
                Marshal.Release(bloomOutput);
                bloomOutput = nint.Zero;
            }
            return true;
        }
        catch (Exception ex) when (!device.IsDeviceLost(ex.HResult))
        {
            bloomUnavailable = true;
            RenderDiagnostics.Record("effect_item_bloom",
                "演出の発光の描き先を作れないので、発光なしで描きます: " + ex.Message);
            ReleaseBloomTarget();
            return false;
        }
    }

    private void ReleaseBloomTarget()
    {
        // The native bitmap reference is released immediately, while the managed target waits in
        // the retired list.
        if (bloomBitmap != nint.Zero)
        {
            Marshal.Release(bloomBitmap);
            bloomBitmap = nint.Zero;
        }
        if (bloomTarget is not null) bloomRetired.Add(bloomTarget);
        bloomTarget = null;
    }

    /// <summary>
    /// Frees everything bloom holds, including retired targets, and forgets the device so the next
    /// target is built fresh.
    /// </summary>
    private void DisposeBloom()
    {
        if (bloomOutput != nint.Zero)
        {
            Marshal.Release(bloomOutput);
            bloomOutput = nint.Zero;
        }
        ReleaseBloomTarget();
        foreach (var retired in bloomRetired) retired.Dispose();
        bloomRetired.Clear();
        bloomBlur?.Dispose();
        bloomBlur = null;
        bloomDevice = null;
    }

    private static CanvasStrokeStyle RoundStroke => roundStroke ??= new CanvasStrokeStyle
    {
        StartCap = CanvasCapStyle.Round,
        EndCap = CanvasCapStyle.Round,
        LineJoin = CanvasLineJoin.Round,
    };

    public void ResetForNewDevice() => clipper.ResetForNewDevice();

    internal WorldEffectSpriteSource Sprites => sprites;

    public void Dispose()
    {
        sprites.Dispose();
        DisposeBloom();
    }

    internal WorldRectClipper Clipper => clipper;

    public void Draw(CanvasDrawingSession drawing, WorldEffectItemState item, long unixNowMs,
        CanvasDevice? device = null, WorldAssetCache? assets = null)
    {
        var area = new Rect(item.X, item.Y, item.Width, item.Height);
        // Areas smaller than 4 px on either side are not drawn.
        if (area.Width < 4 || area.Height < 4) return;
        sprites.Begin(device, assets, unixNowMs);
        float fade = FadeOf(item, unixNowMs, out long fadeStartMs);
        if (fade <= .002f) return;

        double beats;
        double beatSeconds = .5;
        float pulse = 0;
        bool synced = false;
        // Pulse decays cubically across each beat; halfway through a beat it is .125 × BeatReact.
        if (item.SyncToBgm && WorldBeatClock.TryBeatPosition(unixNowMs, out double position))
        {
            synced = true;
            beats = position;
            beatSeconds = 60d / Math.Max(1f, WorldBeatClock.Bpm);
            float phase = (float)(position - Math.Floor(position));
            pulse = MathF.Pow(1 - phase, 3) * item.BeatReact;
        }
        else if (item.SyncToBgm && WorldBeatClock.IsPlaying)
        {
            synced = true;
            beats = WorldBeatClock.PlaybackSeconds(unixNowMs) * 2;
            float phase = (float)(beats - Math.Floor(beats));
            pulse = MathF.Pow(1 - phase, 3) * item.BeatReact * .6f;
        }
        else
        {
            // The free clock runs at 500 ms per beat.
            beats = (unixNowMs - FreeClockEpochMs) / 500d;
        }
        double speed = WorldEffectItemState.NearestSpeed(item.Speed);
        beats *= speed;

        // -1 marks a band with no measured level, so ShownBand falls back to synthetic values.
        float volume = 1, band0 = -1, band1 = -1, band2 = -1, band3 = -1;
        if (synced || WorldEffectCatalog.ShowsBgm(item.Effect))
        {
            if (WorldBeatClock.TryBandLevel(unixNowMs, 0, out float level0)) band0 = level0;
            if (WorldBeatClock.TryBandLevel(unixNowMs, 1, out float level1)) band1 = level1;
            if (WorldBeatClock.TryBandLevel(unixNowMs, 2, out float level2)) band2 = level2;
            if (WorldBeatClock.TryBandLevel(unixNowMs, 3, out float level3)) band3 = level3;
            if (synced && item.VolumeReact)
                volume = VolumeLevel(item.ReactBand, band0, band1, band2, band3);
        }

        var info = item.Info;
        // Real seconds per beat after speed scaling; 120 BPM at speed 2 gives .25 s.
        float secondsPerBeat = (float)(beatSeconds / speed);
        double pausedBeat = double.PositiveInfinity, resumedBeat = double.PositiveInfinity;
        float pauseGain = 1;
        if (item.PausedAtMs > 0)
        {
            // The beats at pause and at resume are worked back from the current beat using the
            // elapsed milliseconds. They stay at +∞ when there was no pause or no resume.
            double beatsPerMs = 1d / (secondsPerBeat * 1000d);
            pausedBeat = beats - (unixNowMs - item.PausedAtMs) * beatsPerMs;
            if (!item.IsPaused)
                resumedBeat = beats - (unixNowMs - item.ResumedAtMs) * beatsPerMs;
            pauseGain = PauseGain(item, WorldEffectCatalog.PauseLingerBeats(info.Kind) * secondsPerBeat, unixNowMs);
            if (pauseGain <= .002f) return;
        }

        long shotMs = item.ShotAtMs;
        // The shot moment is the latest of the shot itself, a resume and, when synced, the fade
        // start. It is turned into a beat; with no shot it is -∞.
        if (item.ResumedAtMs > 0 && !item.IsPaused) shotMs = Math.Max(shotMs, item.ResumedAtMs);
        if (synced) shotMs = Math.Max(shotMs, fadeStartMs);
        double shotBeat = shotMs > 0
            ? beats - (unixNowMs - shotMs) / (secondsPerBeat * 1000d)
            : double.NegativeInfinity;

        var scene = BuildScene(item, info, area, beats, secondsPerBeat, pulse,
            item.Opacity * volume * fade * pauseGain, synced, SeedOf(item.ItemId),
            band0, band1, band2, band3, pausedBeat, resumedBeat,
            assets == null ? null : sprites, shotBeat);
        Paint(drawing, in scene, info.Kind, item.Blend(info), item.Bloom(info), device, unixNowMs, true);
    }

    /// <summary>
    /// Returns 1 if the item was never paused. While paused, the gain holds for the linger time and
    /// then falls to 0 over 1.2 s; with a 1 s linger, 1.6 s after pausing it is .5. After a resume
    /// it rises from its value at that moment back to 1 over .5 s.
    /// </summary>
    internal static float PauseGain(WorldEffectItemState item, float lingerSeconds, long unixNowMs)
    {
        if (item.PausedAtMs <= 0) return 1;
        if (item.IsPaused) return At(unixNowMs);
        return Lerp(At(item.ResumedAtMs), 1, Clamp01((unixNowMs - item.ResumedAtMs) / 1000f / .5f));

        float At(long atMs) =>
            1 - Clamp01(((atMs - item.PausedAtMs) / 1000f - MathF.Max(0, lingerSeconds)) / 1.2f);
    }

    /// <summary>
    /// Renders a still or animated preview with a 500 ms base beat. It passes no band levels and no
    /// pause, and draws sprites only when assets are given.
    /// </summary>
    public void DrawPreview(CanvasDrawingSession drawing, WorldEffectItemState look, WorldEffectKind effect,
        Rect area, double beats, float pulse, uint seed = 24301, CanvasDevice? device = null,
        WorldAssetCache? assets = null, long frame = 0, bool allowBloom = true)
    {
        var info = WorldEffectCatalog.Info(effect);
        double speed = WorldEffectItemState.NearestSpeed(look.Speed);
        if (assets != null) sprites.Begin(device, assets, frame);
        double scaledBeats = beats * speed;
        double secondsPerBeat = .5 / speed;
        // Elapsed seconds plus the lead, taken modulo 4 and converted back to beats, puts the shot
        // beat at a repeat every 4 seconds.
        double shotBeat = scaledBeats - (scaledBeats * secondsPerBeat + PreviewShotLeadSeconds) % 4 / secondsPerBeat;
        var scene = BuildScene(look, info, area, scaledBeats, (float)secondsPerBeat, pulse, look.Opacity,
            look.SyncToBgm, seed, -1, -1, -1, -1, double.PositiveInfinity, double.PositiveInfinity,
            assets == null ? null : sprites, shotBeat);
        // When allowBloom is false, bloom strength 0 is passed.
        Paint(drawing, in scene, effect, look.Blend(info), allowBloom ? look.Bloom(info) : 0, device, frame, true);
    }
}
