/*
 * Draws the motion-driven lyric effects and a page-style panel, each built from the scene's
 * elapsed time, fade, colours, font size and drawing area together with the text's glyphs.
 * DrawMotionEffect picks an effect by its enum value; most effects split the text into phrases
 * with PhrasesOf(t, 4) and give each phrase a start time, either from element start times or
 * spread evenly over the hold. Glyphs are then placed, scaled and tinted through DrawGlyphAt. An
 * effect that changes d.Transform saves the incoming transform and restores it before leaving, and
 * clips are opened by clipper.Begin inside using scopes so they close on exit. Small shared
 * helpers supply the widened clip rectangle, a seeded coin flip, phrase start spreading, partial
 * polylines, the FollowCam camera pose and the sliding BlockReveal bars.
 */
using System;
using System.Numerics;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

sealed partial class WorldMvLyricsRenderer : IDisposable
{
    // Document page: a paper panel opened to a fraction of its width with the text clipped to it, and a bright edge
    // with a shadow while it is still opening.
    private void Page(Microsoft.Graphics.Canvas.CanvasDrawingSession d, MvText t, in MvScene s, float open, float lift)
    {
        // Nothing at all is drawn while the page is fully closed; an open of 1 shows the whole
        // panel.
        if (open <= 0f)
            return;
        (float ax, float ay, float aw, float ah) = AreaOf(in s);
        float pad = s.FontSize * 0.38f;
        float top = s.FontSize * 0.2f;
        float left0 = s.OriginX - pad, top0 = s.OriginY - top - lift;
        float fullW = s.BlockWidth + pad * 2f, fullH = s.BlockHeight + top * 2f;
        // The shrink factor never enlarges, because it is capped at 1, and otherwise fits the
        // padded block into 98% of the area; for example aw 1000 and fullW 1200 give 0.98 × 1000 /
        // 1200 ≈ 0.82.
        float fitPage = MathF.Min(1f, MathF.Min(aw * 0.98f / fullW, ah * 0.98f / fullH));
        float panelW = fullW * open;
        Matrix3x2 baseTransform = d.Transform;
        // Everything from here until the final restore, including the edge and shadow drawn
        // outside the clip, uses this fitted transform, built from the block centre and fitPage.
        d.Transform = FitAround(s.OriginX + s.BlockWidth / 2f, s.OriginY + s.BlockHeight / 2f, fitPage) * baseTransform;
        d.FillRectangle(left0, top0, panelW, fullH, Alpha(PanelColor, 0.8f * s.Fade));
        // The accent strip on the left edge is full height and does not depend on open, so it is
        // visible from the first frame.
        d.FillRectangle(left0, top0, s.FontSize * 0.07f, fullH, Alpha(s.Accent, s.Fade));
        // The glyphs are clipped to the opened width of the panel, so the text is uncovered left
        // to right as open grows.
        using (WorldRectClip page = clipper.Begin(d, new Rect(left0, top0, panelW, fullH)))
        {
            Matrix3x2 moved = d.Transform;
            // top0 already moves the panel up by lift, and this extra translation moves the text
            // by the same amount so it stays on the paper.
            d.Transform = Matrix3x2.CreateTranslation(0f, -lift) * moved;
            Span<MvGlyph> glyphs = t.Glyphs.AsSpan();
            for (int i = 0; i < glyphs.Length; i++)
            {
                ref MvGlyph g = ref glyphs[i];
                DrawGlyphAt(d, in g, in s, CenterX(in s, in g), CenterY(in s, in g), 1f, 1f, 0f, s.Fade, s.Text);
            }
            d.Transform = moved;
        }
        if (open < 1f)
        {
            // The highlight and shadow alphas scale with (1 - open), so both fade out and vanish
            // at exactly open = 1.
            d.FillRectangle(left0 + panelW - 2f, top0, 3f, fullH, Alpha(White, 0.7f * (1f - open) * s.Fade));
            // The three shadow strips to the right of the edge get alpha factors of 0.18, 0.12 and
            // 0.06, each multiplied by (1 - open) and Fade, which gives a soft falloff.
            for (int i = 0; i < 3; i++)
                d.FillRectangle(left0 + panelW + i * s.FontSize * 0.06f, top0, s.FontSize * 0.06f, fullH, Alpha(Black, 0.18f * (1f - open) * (3 - i) / 3f * s.Fade));
        }
        d.Transform = baseTransform;
    }

    /// <summary>
    /// Returns true when the effect belongs to this group and was handled. With false the caller
    /// has to draw the effect another way.
    /// </summary>
    private bool DrawMotionEffect(Microsoft.Graphics.Canvas.CanvasDrawingSession d, WorldMvLyricsEffect effect, MvText t, in MvScene s, MvText previous, in MvScene previousScene)
    {
        // Effects numbered below 84 are not motion effects and are left to the caller.
        if ((int)effect < 84)
            return false;
        // Empty text still counts as handled, so the caller does not fall back to another effect.
        if (t.Glyphs.Length == 0) return true;
        switch (effect)
        {
            case WorldMvLyricsEffect.FollowCam: FollowCam(d, t, in s); return true;
            case WorldMvLyricsEffect.WordSlam: WordSlam(d, t, in s); return true;
            case WorldMvLyricsEffect.BlockReveal: BlockReveal(d, t, in s); return true;
            case WorldMvLyricsEffect.Stairs: Stairs(d, t, in s); return true;
            case WorldMvLyricsEffect.Rotor: Rotor(d, t, in s); return true;
            case WorldMvLyricsEffect.ZoomThrough: ZoomThrough(d, t, in s); return true;
            case WorldMvLyricsEffect.SplitPanels: SplitPanels(d, t, in s); return true;
            case WorldMvLyricsEffect.LineRoute: LineRoute(d, t, in s); return true;
            case WorldMvLyricsEffect.OneByOne: OneByOne(d, t, in s); return true;
            case WorldMvLyricsEffect.Crumble: Crumble(d, t, in s, -1f, false); return true;
            case WorldMvLyricsEffect.Scream: Scream(d, t, in s); return true;
            case WorldMvLyricsEffect.StrikeOut: StrikeOut(d, t, in s); return true;
            case WorldMvLyricsEffect.Afterimage: Afterimage(d, t, in s, previous, in previousScene); return true;
            case WorldMvLyricsEffect.Teardrop: Teardrop(d, t, in s); return true;
            case WorldMvLyricsEffect.PulseStop: PulseStop(d, t, in s); return true;
            case WorldMvLyricsEffect.Swell: Swell(d, t, in s); return true;
            case WorldMvLyricsEffect.TateFlow: TateFlow(d, t, in s, previous, in previousScene); return true;
            case WorldMvLyricsEffect.LightBand: LightBand(d, t, in s); return true;
            case WorldMvLyricsEffect.Parallax: Parallax(d, t, in s); return true;
            case WorldMvLyricsEffect.MarginSet: MarginSet(d, t, in s); return true;
            case WorldMvLyricsEffect.Petals: Petals(d, t, in s); return true;
            case WorldMvLyricsEffect.InkBloom: InkBloom(d, t, in s); return true;
            case WorldMvLyricsEffect.LetterPaper: LetterPaper(d, t, in s, previous, in previousScene); return true;
            case WorldMvLyricsEffect.SnowType: SnowType(d, t, in s); return true;
        }
        // Only a value of 84 or more that has no case here reaches this line.
        return false;
    }

    private static Rect MotionClip(in MvScene s)
    {
        (float ax, float ay, float aw, float ah) = AreaOf(in s);
        // The area is widened by 14 on each side horizontally and 10 vertically, so the overshoot
        // of bouncing or scaled glyphs is not cut at the area edge.
        return new Rect(ax - 14f, ay - 10f, aw + 28f, ah + 20f);
    }

    private static bool Coin(int seed, int salt, int index = 0)
    {
        // Adding index flips the low bit with the parity of index, so for a fixed seed and salt
        // the result alternates index by index, starting from a side chosen by the hash. The
        // unchecked cast lets the sum wrap instead of throwing.
        return (unchecked((uint)WorldMvLyricsCatalog.Hash(seed, salt) + (uint)index) & 1u) == 1u;
    }

    private static float SpreadStart(in MvScene s, bool timed, int first, int index, int count, float lead, float span)
    {
        // Timed scenes use the start time of the phrase's first element. Otherwise starts are
        // evenly spaced, for example lead 0.05 and span 3.44 with count 4 place index 2 at 0.05 +
        // 3.44 × 2 / 4 = 1.77.
        return timed ? s.ElementStarts[first] : lead + span * index / count;
    }

    // Draws the polyline up to fraction p of its length; end receives the point where the stroke stops.
    private bool RunLine(Microsoft.Graphics.Canvas.CanvasDrawingSession d, ReadOnlySpan<Vector2> points, float p, Color color, float width, out Vector2 end)
    {
        // end starts at the first point so the caller always gets a position, even when nothing is
        // stroked; this needs points to hold at least one entry.
        end = points[0];
        if (p <= 0f)
            return false;
        float length = 0f, target;
        bool strokeAlpha;
        for (int i = 1; i < points.Length; i++)
            length += Vector2.Distance(points[i - 1], points[i]);
        // The target is a length along the path: with segments of 10 and 20 and p = 0.5, target is
        // 15.
        target = length * Clamp01(p);
        // Line receives true only for nearly opaque colours, with alpha 240 or more.
        strokeAlpha = color.A >= 240;
        for (int i = 1; i < points.Length && target > 0f; i++)
        {
            // The 1e-6 floor keeps a repeated point from dividing by zero. f is the part of this
            // segment still to draw, so with the 10 and 20 example the first segment is drawn in
            // full (f = 1) and the second to f = 5 / 20 = 0.25.
            float seg = MathF.Max(1e-6f, Vector2.Distance(points[i - 1], points[i])), f = MathF.Min(1f, target / seg);
            Vector2 next = points[i - 1] + (points[i] - points[i - 1]) * f;
            Line(d, end.X, end.Y, next.X, next.Y, color, width, strokeAlpha);
            end = next;
            // Once target reaches zero or less the loop stops, so segments past the cut point are
            // never stroked.
            target -= seg;
        }
        return true;
    }

    // The view glides to the phrase being sung and zooms in on it. Even phrases run left-to-right, odd phrases run
    // downward and the view turns with them.
    private void FollowCam(Microsoft.Graphics.Canvas.CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        int count = glyphs.Length;
        // The float spans below hold four entries, so this relies on PhrasesOf(t, 4) returning at
        // most four phrase starts.
        int[] starts = PhrasesOf(t, 4);
        int phrases = starts.Length;
        float fontSize = s.FontSize;
        float rowHeight = t.RowHeight;
        float hold = HoldOf(in s);
        (float ax, float ay, float aw, float ah) = AreaOf(in s);
        // A single phrase reserves no entry time, so introEnd then equals the whole hold.
        float enter = phrases > 1 ? Clr(hold * 0.22f, 0.35f, 0.8f) : 0f;
        float introEnd = hold - enter;
        bool timed = IsTimed(in s, count);
        Span<float> px = stackalloc float[4];
        Span<float> py = stackalloc float[4];
        Span<float> pw = stackalloc float[4];
        Span<float> phraseX0 = stackalloc float[4];
        Span<float> phraseStart = stackalloc float[4];
        float speedX = 0f;
        float speedY = 0f;
        int m = 0;
        // Lays the phrases on a zigzag path in a virtual plane. After an even phrase the path
        // moves right by its width plus a gap and up half a row; after an odd phrase, which runs
        // downward, it moves right by the gap and down by its width less half a row. For example,
        // width 300 with row 40 puts phrase 1 at (322, -20), and a width of 200 then puts phrase 2
        // at (344, 160).
        for (int k = 0; k < phrases; k++)
        {
            int start = starts[k];
            (float x0, float y0, float width, float height) bounds = BoundsOf(in s, t, start, PhraseEnd(starts, k, count));
            px[k] = speedX;
            py[k] = speedY;
            pw[k] = bounds.width;
            phraseX0[k] = bounds.x0;
            if ((k & 1) == 1)
            {
                speedX += rowHeight * 0.55f;
                speedY += bounds.width - rowHeight * 0.5f;
            }
            else
            {
                speedX += bounds.width + rowHeight * 0.55f;
                speedY -= rowHeight * 0.5f;
            }
            // When timed, each phrase starts no later than 0.12 s × (phrases - k) before introEnd,
            // so the last phrases keep time to arrive. When untimed, the starts are spread from
            // 0.05 s to introEnd.
            phraseStart[k] = timed ? MathF.Min(s.ElementStarts[start], introEnd - 0.12f * (phrases - k)) : 0.05f + (introEnd - 0.05f) * k / phrases;
            // m becomes the latest phrase that has started, and it stays 0 before any phrase has
            // started.
            if (s.Elapsed >= phraseStart[k])
                m = k;
        }
        (float cx, float cy, float rot, float view) = FollowCamState(px, py, pw, m, aw, ah, rowHeight);
        // The camera eases from the previous phrase's pose to the current one over 0.4 s, blending
        // position, rotation and zoom alike.
        if (m > 0)
        {
            (float px2, float py2, float rot2, float view2) = FollowCamState(px, py, pw, m - 1, aw, ah, rowHeight);
            float ease = EaseExpo((s.Elapsed - phraseStart[m]) / 0.4f);
            cx = px2 + (cx - px2) * ease;
            cy = py2 + (cy - py2) * ease;
            rot = rot2 + (rot - rot2) * ease;
            view = view2 + (view - view2) * ease;
        }
        else
            view *= 1f + 0.25f * (1f - EaseExpo(s.Elapsed / 0.3f));
        float last0 = phraseStart[phrases - 1];
        // After the last phrase starts, the view pushes in a further 5% over the rest of the hold,
        // taking at least 0.3 s.
        view *= 1f + 0.05f * Clamp01((s.Elapsed - last0) / MathF.Max(0.3f, hold - last0));
        Matrix3x2 commonTransform = d.Transform;
        using (WorldRectClip view0 = clipper.Begin(d, MotionClip(in s)))
        {
            // Applied right to left in the usual order: the camera point goes to the origin, is
            // zoomed and turned by -rot, then lands at the area centre. Turning by -π/2 makes the
            // downward phrases read horizontally.
            d.Transform = Matrix3x2.CreateTranslation(-cx, -cy) *
                Matrix3x2.CreateScale(view) *
                Matrix3x2.CreateRotation(-rot) *
                Matrix3x2.CreateTranslation(ax + aw / 2f, ay + ah / 2f) *
                commonTransform;
            // Dividing by view keeps the guide line about the same on-screen thickness whatever
            // the zoom.
            float strokeWidth = MathF.Max(2f, fontSize * 0.03f) / view * 1.6f;
            for (int k = 0; k < phrases; k++)
            {
                float e = s.Elapsed - phraseStart[k];
                if (e < 0) continue;
                int start = starts[k];
                int end = PhraseEnd(starts, k, count);
                bool returnLine = (k & 1) == 1;
                bool current = k == m;
                // Phrases other than the current one are dimmed to 32% of the fade.
                float stroke = s.Fade * (current ? 1f : 0.32f);
                float speed = EaseExpo(e / 0.3f);
                // Odd phrases get their guide line to the side, running down; even phrases get it
                // underneath. In both cases it grows to the full phrase width as speed eases to 1.
                if (returnLine)
                    Line(d, px[k] - rowHeight * 0.46f, py[k], px[k] - rowHeight * 0.46f, py[k] + pw[k] * speed, Alpha(s.Accent, stroke), strokeWidth, false);
                else
                    Line(d, px[k], py[k] + rowHeight * 0.46f, px[k] + pw[k] * speed, py[k] + rowHeight * 0.46f, Alpha(s.Accent, stroke), strokeWidth, false);
                for (int i = start; i <= end; i++)
                {
                    ref MvGlyph g = ref glyphs[i];
                    // Each glyph starts 25 ms after the one before it, which gives a typing
                    // ripple.
                    float ge = e - (i - start) * 0.025f;
                    if (ge < 0) continue;
                    // A glyph's offset from the phrase's left edge is reused as the distance along
                    // either axis, so the glyphs of a vertical phrase are laid downward.
                    float along = CenterX(in s, in g) - phraseX0[k];
                    float zoom = 1f + 0.3f * (1f - EaseExpo(ge / 0.2f));
                    // Vertical glyphs are turned +π/2, which cancels the camera's -π/2 so they
                    // appear upright. Each glyph shrinks from 1.3× to 1× within about 0.2 s.
                    DrawGlyphAt(d, in g, in s,
                        returnLine ? px[k] : px[k] + along, returnLine ? py[k] + along : py[k],
                        zoom, zoom, returnLine ? MathF.PI / 2f : 0f, stroke * Clamp01(ge / 0.05f),
                        current ? Land(in s, ge, 0.15f, s.Text) : s.Text, s.OutlineWidth / view);
                }
            }
            d.Transform = commonTransform;
        }
    }

    // Where the camera points for phrase m: the middle of the phrase, turned a quarter for the vertical ones, zoomed
    // to fit the area.
    private static (float x, float y, float rot, float view) FollowCamState(
        ReadOnlySpan<float> px, ReadOnlySpan<float> py, ReadOnlySpan<float> pw, int m, float aw, float ah, float rowHeight)
    {
        bool returnLine = (m & 1) == 1;
        // The phrase width is fitted to 80% of the area width and a row to 78% of its height,
        // capped at 2.4; for example aw 1000, pw 500, ah 600 and row 40 give min(1.6, 11.7) = 1.6.
        // A width under 1 is floored to avoid dividing by zero.
        float view = MathF.Min(2.4f, MathF.Min(aw * 0.8f / MathF.Max(1f, pw[m]), ah * 0.78f / rowHeight));
        if (!returnLine)
            return (px[m] + pw[m] / 2f, py[m], 0f, view);
        return (px[m], py[m] + pw[m] / 2f, MathF.PI / 2f, view);
    }

    /// <summary>
    /// Each phrase slams in from 3.4× size to full size in 0.11 s, then wobbles, gets an underline
    /// and throws out a burst of rays and shards. Every landing jolts the whole view and nudges the
    /// phrases already shown.
    /// </summary>
    private void WordSlam(Microsoft.Graphics.Canvas.CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        int count = glyphs.Length;
        int[] starts = PhrasesOf(t, 4);
        int phrases = starts.Length;
        float fontSize = s.FontSize;
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.WordSlam);
        Span<float> starts4 = stackalloc float[4];
        float shakeX = 0f;
        for (int k = 0; k < phrases; k++)
        {
            starts4[k] = ElementStart(in s, starts[k], in timing);
            float shake = s.Elapsed - starts4[k] - 0.11f;
            // The jolt lasts 0.1 s after each landing, flips sign every 1/30 s and decays linearly
            // from 0.04 font size. When landings overlap, the later phrase wins.
            if (shake >= 0 && shake < 0.1f) shakeX = ((int)(shake * 30f) % 2 == 1 ? 1 : -1) * fontSize * 0.04f * (1f - shake / 0.1f);
        }
        Matrix3x2 baseTransform = d.Transform;
        using (WorldRectClip shakeClip = clipper.Begin(d, MotionClip(in s)))
        {
            // The jolt value is applied as a vertical offset.
            d.Transform = Matrix3x2.CreateTranslation(0f, shakeX) * baseTransform;
            for (int k = 0; k < phrases; k++)
            {
                float e = s.Elapsed - starts4[k];
                if (e < 0) continue;
                int start = starts[k];
                int end = PhraseEnd(starts, k, count);
                (float x0, float y0, float width, float height) bounds = BoundsOf(in s, t, start, end);
                float cx = bounds.x0 + bounds.width / 2f, cy = bounds.y0 + bounds.height / 2f, tail = 0f;
                // Every later phrase that has landed adds a decaying oscillation, which shifts
                // this phrase sideways through cx - tail.
                for (int j = k + 1; j < phrases; j++)
                {
                    float c = s.Elapsed - starts4[j] - 0.11f;
                    if (c >= 0) tail += MathF.Exp(-9f * c) * MathF.Cos(c * 18f) * fontSize * 0.07f;
                }
                float twoX = Clamp01(e / 0.11f);
                float kickY = 1f + 0.07f * MathF.Exp(-11f * (e - 0.11f)) * MathF.Cos((e - 0.11f) * 27f);
                // Before landing the scale is 1 + 2.4(1 - u²) with u = e / 0.11, for example 3.4
                // at e = 0 and 2.8 at e = 0.055. After landing it is a damped wobble that starts
                // at 1.07.
                float ts = e < 0.11f ? 1f + 2.4f * (1f - twoX * twoX) : kickY;
                if (e >= 0.11f)
                {
                    // The underline grows from the centre over about 0.2 s after landing and is at
                    // least 4 px thick.
                    float width = bounds.width * EaseExpo((e - 0.11f) / 0.2f);
                    FillRect(d, cx - width / 2f - tail, bounds.y0 + bounds.height * 0.97f, width, MathF.Max(4f, fontSize * 0.085f), Alpha(s.Accent, s.Fade));
                }
                for (int i = start; i <= end; i++)
                {
                    ref MvGlyph g = ref glyphs[i];
                    // Glyphs are scaled about the phrase centre and drawn in Accent while they fly
                    // in, then in the landing colour. Dividing the outline by ts keeps its screen
                    // width steady.
                    DrawGlyphAt(d, in g, in s,
                        cx - tail + (CenterX(in s, in g) - cx) * ts, cy + (CenterY(in s, in g) - cy) * ts,
                        ts, ts, 0f, s.Fade * Clamp01(e / 0.03f),
                        e < 0.11f ? s.Accent : Land(in s, e - 0.11f, 0.12f, s.Text),
                        s.OutlineWidth / ts);
                }
                // The burst lasts 0.3 s after landing and fades linearly.
                if (e >= 0.11f && e - 0.11f < 0.3f)
                {
                    float p = (e - 0.11f) / 0.3f, pop = EaseOut(p), fade = (1f - p) * s.Fade, rx = bounds.width / 2f + fontSize * 0.12f, ry = bounds.height / 2f;
                    for (int i = 0; i < 10; i++)
                    {
                        // 6.283 is 2π, so the ten rays are spread evenly around an ellipse and
                        // jittered by a seeded random amount. The salts k * 31 + i differ by
                        // phrase.
                        float a = i / 10f * 6.283f + Rand(s.Seed, k * 31 + i) * 0.4f;
                        float cxa = MathF.Cos(a), cya = MathF.Sin(a);
                        Line(d, cx + cxa * rx * (1f + 0.25f * pop), cy + cya * ry * (1f + 0.25f * pop) * 1.2f,
                            cx + cxa * rx * (1f + 0.25f * pop + 0.5f * pop * (1f - p * 0.5f)), cy + cya * ry * (1f + 0.25f * pop + 0.5f * pop * (1f - p * 0.5f)) * 1.5f,
                            Alpha(i % 2 == 1 ? s.Text : s.Accent, fade), MathF.Max(2f, fontSize * 0.03f), false);
                    }
                    for (int i = 0; i < 6; i++)
                    {
                        float dir = Rand(s.Seed, k * 17 + i) * 6.283f, dist = fontSize * (0.5f + 1.5f * pop);
                        // The p² term makes the shards drop as they fly outward.
                        float px = cx + MathF.Cos(dir) * (rx + dist * 0.4f), py = cy + MathF.Sin(dir) * dist + fontSize * 0.6f * p * p;
                        float z = fontSize * (0.05f + 0.06f * Rand(s.Seed, k * 13 + i));
                        FillTriangle(d, new Vector2(px, py - z), new Vector2(px + z, py + z * 0.6f), new Vector2(px - z * 0.8f, py + z * 0.8f), Alpha(i % 2 == 1 ? s.Accent : s.Text, fade));
                    }
                }
            }
            d.Transform = baseTransform;
        }
    }

    // One bar per phrase, wiping in from a side chosen per phrase: the Accent bar, then the Text bar, then the phrase
    // revealed behind them, marked by a small Accent square.
    private void BlockReveal(Microsoft.Graphics.Canvas.CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        int count = glyphs.Length;
        int[] starts = PhrasesOf(t, 4);
        float fontSize = s.FontSize, rowHeight = t.RowHeight;
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.BlockReveal);
        float beat = BeatPulseOf(in s, 3f);
        for (int k = 0; k < starts.Length; k++)
        {
            int start = starts[k];
            int end = PhraseEnd(starts, k, count);
            float e = s.Elapsed - ElementStart(in s, start, in timing);
            if (e < 0) continue;
            (float x0, float y0, float width, float height) bounds = BoundsOf(in s, t, start, end);
            // Because Coin alternates with its index, successive phrases wipe from alternating
            // sides.
            bool rightToLeft = Coin(s.Seed, 5, k);
            float x0 = bounds.x0 - fontSize * 0.1f;
            float width = bounds.width + fontSize * 0.2f;
            float y0 = bounds.y0 + rowHeight * 0.06f;
            float barH = rowHeight * 0.88f;
            // The text starts to appear 0.26 s in, exactly when the Text bar, which starts 0.06 s
            // late and takes 0.2 s, has covered the whole width and begins to slide away.
            float appear = EaseExpo((e - 0.06f - 0.2f) / 0.2f);
            // The glyphs are clipped to the part that has been wiped on.
            if (appear > 0f)
            {
                float span = width * appear;
                Rect clip2 = new(rightToLeft ? x0 + width - span : x0, bounds.y0 - fontSize * 0.2f, span, bounds.height + fontSize * 0.4f);
                using WorldRectClip place = clipper.Begin(d, clip2);
                for (int i = start; i <= end; i++)
                {
                    ref MvGlyph g = ref glyphs[i];
                    DrawGlyphAt(d, in g, in s, CenterX(in s, in g), CenterY(in s, in g), 1f, 1f, 0f, s.Fade, Land(in s, e - 0.06f - 0.2f, 0.15f, s.Text));
                }
            }
            // The bars are drawn after the glyphs, so they cover the text while they pass.
            BlockBar(d, e, 0.2f, x0, y0, width, barH, rightToLeft, Alpha(s.Accent, s.Fade));
            BlockBar(d, e - 0.06f, 0.2f, x0, y0, width, barH, rightToLeft, Alpha(s.Text, s.Fade));
            // The marker square fades in as appear goes from 0.5 to 0.75 and swells by up to 1.5×
            // with the beat.
            if (appear > 0.5f)
            {
                float blockSize = fontSize * 0.07f * (1f + 0.5f * beat);
                FillRect(d, rightToLeft ? x0 + width - blockSize : x0, y0 - blockSize * 1.5f, blockSize, blockSize, Alpha(s.Accent, s.Fade * Clamp01((appear - 0.5f) * 4f)));
            }
        }
    }

    private static void BlockBar(Microsoft.Graphics.Canvas.CanvasDrawingSession d, float k, float span, float x0, float y0, float w, float h, bool rightToLeft, Color color)
    {
        if (k < 0)
            return;
        // The leading edge reaches w within span, and the trailing edge then follows over the next
        // span, so the bar sweeps in and out.
        float wide = w * EaseExpo(k / span), narrow = w * EaseExpo((k - span) / span);
        // Also skips the frames where the bar is under 1 px wide, both at its start and once it
        // has gone.
        if (wide - narrow < 1f)
            return;
        // Right to left mirrors the rectangle, so the bar covers x0 + w - wide up to x0 + w -
        // narrow.
        FillRect(d, rightToLeft ? x0 + w - wide : x0 + narrow, y0, wide - narrow, h, color);
    }

    // Phrases set as steps: each drops in from above onto its bar and squashes on landing, with a line joining its
    // bar to the next step once that one begins.
    private void Stairs(Microsoft.Graphics.Canvas.CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        int count = glyphs.Length;
        int[] starts = PhrasesOf(t, 4);
        int phrases = starts.Length;
        // The step height divides by phrases - 1, so a single phrase uses BlockReveal instead.
        if (phrases < 2)
        {
            BlockReveal(d, t, in s);
            return;
        }
        float fontSize = s.FontSize;
        (float ax, float ay, float aw, float ah) = AreaOf(in s);
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Stairs);
        Span<float> ox = stackalloc float[4], oy = stackalloc float[4], pw = stackalloc float[4], wText = stackalloc float[4];
        Span<float> cy = stackalloc float[4], begin = stackalloc float[4];
        float total = 0f;
        for (int k = 0; k < phrases; k++)
        {
            (float x0, float y0, float width, float height) bounds = BoundsOf(in s, t, starts[k], PhraseEnd(starts, k, count));
            pw[k] = bounds.width;
            wText[k] = bounds.x0;
            cy[k] = bounds.y0 + bounds.height / 2f;
            total += bounds.width;
            begin[k] = ElementStart(in s, starts[k], in timing);
        }
        // Shrinks the layout so the phrases and their gaps fit 90% of the width and a row fits 44%
        // of the height, capped at 0.84.
        float factor = MathF.Min(0.84f, MathF.Min(aw * 0.9f / (total + fontSize * 0.3f * (phrases - 1)), ah * 0.44f / t.RowHeight));
        float gap = fontSize * 0.3f * factor, rh = t.RowHeight * factor;
        // The rise per step is at most 0.62 of a scaled row and small enough for the whole
        // staircase to fit 90% of the height.
        float step = MathF.Min(rh * 0.62f, (ah * 0.9f - rh - fontSize * 0.1f) / (phrases - 1));
        // One coin decides the whole staircase: phrases always go left to right, but their
        // vertical order is reversed, so the stairs climb instead of descend.
        bool rightToLeft = Coin(s.Seed, 9);
        // Centres the staircase vertically; the next line centres it horizontally.
        float firstY = ay + (ah - (rh + step * (phrases - 1))) / 2f + rh / 2f - fontSize * 0.03f;
        float corner = MathF.Max(4f, fontSize * 0.07f);
        float x = ax + (aw - (total * factor + gap * (phrases - 1))) / 2f;
        for (int k = 0; k < phrases; k++)
        {
            ox[k] = x;
            oy[k] = firstY + (rightToLeft ? phrases - 1 - k : k) * step;
            x += pw[k] * factor + gap;
        }
        for (int k = 0; k < phrases; k++)
        {
            float e = s.Elapsed - begin[k];
            if (e < 0) continue;
            int start = starts[k];
            int end = PhraseEnd(starts, k, count);
            float shake = e - 0.15f;
            // After landing at 0.15 s, the step bounces with a damped oscillation of 0.06 font
            // size.
            float rise = shake >= 0 ? fontSize * 0.06f * MathF.Exp(-12f * shake) * MathF.Cos(shake * 24f) : 0f;
            float top = oy[k] + rh * 0.5f + rise;
            float drawn = pw[k] * factor;
            FillRect(d, ox[k] - gap * 0.3f, top, (drawn + gap * 0.6f) * EaseExpo(e / 0.2f), corner, Alpha(s.Accent, s.Fade));
            // Connector down to the next step.
            if (k + 1 < phrases)
            {
                float ne = s.Elapsed - begin[k + 1];
                if (ne >= 0)
                {
                    // The connector starts at the right end of this bar and grows down to the next
                    // bar over 0.2 s once the next phrase begins.
                    float x0 = ox[k] + drawn + gap * 0.3f - 1f, y1 = oy[k + 1] + rh * 0.5f + corner * 0.5f;
                    Line(d, x0, top + corner * 0.5f, x0, top + corner * 0.5f + (y1 - top - corner * 0.5f) * EaseExpo(ne / 0.2f), Alpha(s.Text, 0.6f * s.Fade), 2f, false);
                }
            }
            float two = Clamp01(e / 0.15f);
            float ease = shake < 0 ? two * two : 1f;
            // Before landing the phrase falls from 0.55 of the area height above, speeding up
            // quadratically.
            float slide = shake < 0 ? -(1f - ease) * ah * 0.55f : 0f;
            // Landing squashes the height to 0.8 at first, then wobbles back to 1. Meanwhile the
            // width widens by half the squash, so at landing the glyphs are 1.1× wide.
            float scale = shake < 0 ? 1f : 1f - 0.2f * MathF.Exp(-11f * shake) * MathF.Cos(shake * 22f);
            float baseY = oy[k] + rh * 0.5f + rise + slide;
            for (int i = start; i <= end; i++)
            {
                ref MvGlyph g = ref glyphs[i];
                // Glyphs hang from the bar line, baseY - rh/2 × scale, so squashing keeps the
                // phrase sitting on its bar.
                DrawGlyphAt(d, in g, in s,
                    ox[k] + (CenterX(in s, in g) - wText[k]) * factor,
                    baseY - rh * 0.5f * scale + (CenterY(in s, in g) - cy[k]) * factor * scale,
                    factor * (1f + (1f - scale) * 0.5f), factor * scale, 0f, s.Fade * Clamp01(e / 0.04f),
                    Land(in s, shake, 0.12f, s.Text));
            }
        }
    }

    // A wheel beyond the left edge: phrases sit along its spokes and it turns one step per phrase.
    private void Rotor(Microsoft.Graphics.Canvas.CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        int count = glyphs.Length;
        int[] starts = PhrasesOf(t, 4);
        int phrases = starts.Length;
        float fontSize = s.FontSize, hold = HoldOf(in s);
        (float ax, float ay, float aw, float ah) = AreaOf(in s);
        // The hub sits 22% of the area width left of the area, and its rim reaches 27% of the
        // width.
        float cy = ay + ah / 2f, hubX = ax - aw * 0.22f;
        float limit = aw * 0.27f, outerR = limit, innerR = outerR - fontSize * 0.22f;
        bool timed = IsTimed(in s, count);
        Span<float> next = stackalloc float[4];
        int m = 0;
        for (int k = 0; k < phrases; k++)
        {
            // Untimed phrases are spread from 0.05 s over 86% of the hold.
            next[k] = SpreadStart(in s, timed, starts[k], k, phrases, 0.05f, hold * 0.86f);
            if (s.Elapsed >= next[k])
                m = k;
        }
        float drift = 0.07f * Clamp01((s.Elapsed - next[m]) / MathF.Max(0.8f, hold / phrases));
        // rot counts phrase steps. The first phrase turns in from -1. With Spring at 1 the wheel
        // rests at m - 0.035, and drift adds up to 0.07, which ends at m + 0.035 where the next
        // phrase's turn begins.
        float rot = (m > 0 ? m - 1 + 0.035f + 0.93f * Spring((s.Elapsed - next[m]) / 0.45f) : -1f + 0.965f * Spring(s.Elapsed / 0.45f)) + drift;
        float bodyAlpha = EaseOut(Clamp01(s.Elapsed / 0.3f));
        using WorldRectClip clip2 = clipper.Begin(d, MotionClip(in s));
        d.DrawCircle(hubX, cy, innerR, Alpha(s.Text, 0.35f * bodyAlpha * s.Fade), 1.5f);
        d.DrawCircle(hubX, cy, outerR, Alpha(s.Accent, 0.85f * bodyAlpha * s.Fade), MathF.Max(3f, fontSize * 0.04f));
        // The ticks; every fourth one is a longer accent tick.
        for (int index = -8; index <= phrases * 4 + 8; index++)
        {
            // Ticks sit every quarter step at 0.44 rad per phrase, and only those within 0.5 rad
            // of horizontal are drawn. The ±8 padding keeps ticks present at both ends of the
            // turn.
            float ang = (index / 4f - rot) * 0.44f;
            if (MathF.Abs(ang) > 0.5f)
                continue;
            bool big = index % 4 == 0;
            float r0 = outerR - fontSize * 0.22f, r1 = r0 + fontSize * (big ? 0.14f : 0.06f);
            float rcos = MathF.Cos(ang), rsin = MathF.Sin(ang);
            Line(d, hubX + r0 * rcos, cy + r0 * rsin, hubX + r1 * rcos, cy + r1 * rsin,
                Alpha(big ? s.Accent : s.Text, (big ? 0.9f : 0.4f) * bodyAlpha * s.Fade), big ? 3f : 1.5f, false);
        }

        for (int k = 0; k < phrases; k++)
        {
            // Each phrase sits on its own spoke at 0.44 rad per step and is skipped beyond 1.1
            // rad.
            float a = (k - rot) * 0.44f;
            if (MathF.Abs(a) > 1.1f) continue;
            int start = starts[k];
            int end = PhraseEnd(starts, k, count);
            (float x0, float y0, float width, float height) bounds = BoundsOf(in s, t, start, end);
            // Fits the phrase to 80% of the rim radius and a row to 72% of the area height, capped
            // at 2.2.
            float scale = MathF.Min(2.2f, MathF.Min(limit * 0.8f / bounds.width, ah * 0.72f / t.RowHeight));
            float cos = MathF.Cos(a), sin = MathF.Sin(a);
            bool active = k == m;
            // The previous phrase dims from full to 0.28 over 0.2 s after the new one starts, and
            // all others stay at 0.28.
            float strand = active ? 1f : k == m - 1 ? 1f - 0.72f * Clamp01((s.Elapsed - next[m]) / 0.2f) : 0.28f;
            float stated = s.Elapsed - next[k];
            for (int i = start; i <= end; i++)
            {
                ref MvGlyph g = ref glyphs[i];
                // Glyphs run outward along the spoke from the rim by their offset from the
                // phrase's left edge, and each is turned by the spoke angle.
                float rr = outerR + (CenterX(in s, in g) - bounds.x0) * scale;
                DrawGlyphAt(d, in g, in s, hubX + rr * cos, cy + rr * sin, scale, scale, a,
                    s.Fade * bodyAlpha * strand,
                    active ? Land(in s, stated - (i - start) * 0.02f, 0.15f, s.Text) : s.Text,
                    s.OutlineWidth / scale * 1.3f);
            }
        }
    }
}
