/*
 * Draws a set of added lyric effects and builds the per-text data they share. DrawAddedEffect
 * sends an effect value at or above SizeMix to its drawing method. The helpers derive phrase
 * starts, an emphasis run, a character mapping against the previous line, and particle points
 * sampled from glyph outlines. Each helper stores its result on the MvText (PhraseCache,
 * KeyStart/KeyEnd, MorphSource/MorphGone, ParticlePoints/ParticleOffsets), so later frames reuse
 * it instead of recomputing. Each effect method turns s.Elapsed and per-glyph start times into
 * eased progress, draws decorations, then draws glyphs; methods that change d.Transform save it
 * first and restore it at the end.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

sealed partial class WorldMvLyricsRenderer : IDisposable
{
    /// <summary>
    /// Returns false when the effect is not one of the cases below, so the caller can handle it
    /// another way. Returns true once the effect is handled, and only LineMorph also receives the
    /// previous text and scene.
    /// </summary>
    bool DrawAddedEffect(CanvasDrawingSession d, WorldMvLyricsEffect effect, MvText t, in MvScene s, MvText previous, in MvScene previousScene)
    {
        // Relies on enum order: every effect handled here has a value at or above SizeMix, and
        // anything below it is left to the caller.
        if (effect < WorldMvLyricsEffect.SizeMix) return false;

        // A line with no glyphs still counts as handled, so nothing else draws it. It also keeps
        // the methods below from reading glyphs[0] or glyphs[n - 1] on an empty array.
        if (t.Glyphs.Length == 0) return true;
        switch (effect)
        {
            case WorldMvLyricsEffect.SizeMix: SizeMix(d, t, s); return true;
            case WorldMvLyricsEffect.VerticalPair: VerticalPair(d, t, s); return true;
            case WorldMvLyricsEffect.ArcPath: ArcPath(d, t, s); return true;
            case WorldMvLyricsEffect.WaveRide: WaveRide(d, t, s); return true;
            case WorldMvLyricsEffect.FrameDraw: FrameDraw(d, t, s); return true;
            case WorldMvLyricsEffect.ShockRing: ShockRing(d, t, s); return true;
            case WorldMvLyricsEffect.SpeedLines: SpeedLines(d, t, s); return true;
            case WorldMvLyricsEffect.Shatter: Shatter(d, t, s); return true;
            case WorldMvLyricsEffect.ParticleGather: ParticleGather(d, t, s); return true;
            case WorldMvLyricsEffect.LineMorph: LineMorph(d, t, s, previous, previousScene); return true;
            case WorldMvLyricsEffect.FlapBoard: FlapBoard(d, t, s); return true;
            case WorldMvLyricsEffect.NeonIgnite: NeonIgnite(d, t, s); return true;
            case WorldMvLyricsEffect.GlitchImpact: GlitchImpact(d, t, s); return true;
            case WorldMvLyricsEffect.SpeechBubble: SpeechBubble(d, t, s); return true;
            case WorldMvLyricsEffect.Marker: Marker(d, t, s); return true;
            case WorldMvLyricsEffect.ScribbleCircle: ScribbleCircle(d, t, s); return true;
            case WorldMvLyricsEffect.LowerThird: LowerThird(d, t, s); return true;
            case WorldMvLyricsEffect.FocusBrackets: FocusBrackets(d, t, s); return true;
            case WorldMvLyricsEffect.Constellation: Constellation(d, t, s); return true;
            case WorldMvLyricsEffect.HeartbeatLine: HeartbeatLine(d, t, s); return true;
            case WorldMvLyricsEffect.LightPillar: LightPillar(d, t, s); return true;
            case WorldMvLyricsEffect.Hanging: Hanging(d, t, s); return true;
            case WorldMvLyricsEffect.WindFlutter: WindFlutter(d, t, s); return true;
            case WorldMvLyricsEffect.Jelly: Jelly(d, t, s); return true;
            case WorldMvLyricsEffect.Domino: Domino(d, t, s); return true;
            case WorldMvLyricsEffect.SlotReel: SlotReel(d, t, s); return true;
            case WorldMvLyricsEffect.Confetti: Confetti(d, t, s); return true;
            case WorldMvLyricsEffect.Sparkle: Sparkle(d, t, s); return true;
            case WorldMvLyricsEffect.OutlineEcho: OutlineEcho(d, t, s); return true;
            case WorldMvLyricsEffect.Ransom: Ransom(d, t, s); return true;
            case WorldMvLyricsEffect.BeatChop: BeatChop(d, t, s); return true;
            case WorldMvLyricsEffect.PageTurn: PageTurn(d, t, s); return true;
            default: return false;
        }
    }

    // --- Shared structure helpers -------------------------------------------

    static int[] PhrasesOf(MvText t, int maxPhrases)
    {
        // The clamp keeps maxPhrases in 1..4 so it can index PhraseCache directly; the cache
        // therefore needs at least five slots.
        maxPhrases = Math.Clamp(maxPhrases, 1, 4);
        int[] cached = t.PhraseCache[maxPhrases];
        if (cached != null) return cached;
        // Starts come from the raw text and can point past the glyph array, so starts at or beyond
        // the glyph count are dropped.
        int[] all = WorldMvLyricsCatalog.PhraseStarts(t.Text, maxPhrases);
        int valid = 0;
        foreach (int s in all) if (s < t.Glyphs.Length) valid++;
        if (valid != all.Length)
        {
            // The filtered array always has at least one slot, and an unfilled slot stays 0. For
            // example, starts {0,5,9} with 7 glyphs give {0,5}, and starts {8} with 7 glyphs give
            // {0}, so callers always get a first phrase.
            int[] filtered = new int[Math.Max(1, valid)];
            int n = 0;
            foreach (int s in all) if (s < t.Glyphs.Length && n < filtered.Length) filtered[n++] = s;
            all = filtered;
        }
        t.PhraseCache[maxPhrases] = all;
        return all;
    }

    /// <summary>
    /// Gives the last glyph index of phrase j: one before the next start, or the final glyph for
    /// the last phrase. With starts {0,5} and count 7, phrase 0 covers 0..4 and phrase 1 covers
    /// 5..6.
    /// </summary>
    static int PhraseEnd(int[] starts, int j, int count) =>
        j + 1 < starts.Length ? starts[j + 1] - 1 : count - 1;

    // Character-level emphasis: the key run is the longest contiguous stretch
    // (2+ glyphs) of key-class glyphs on one row; lines without such a run fall
    // back to the widest display phrase. Computed once per text and cached.
    static (int start, int end) KeyRunOf(MvText t)
    {
        // A non-negative KeyStart marks the cached result; while it is negative the run is
        // computed below.
        if (t.KeyStart >= 0) return (t.KeyStart, t.KeyEnd);
        MvGlyph[] glyphs = t.Glyphs;
        int bestStart = -1, bestEnd = -1;

        int run = -1;
        // The loop runs one step past the end, so a run that reaches the last glyph is still
        // closed and measured.
        for (int k = 0; k <= glyphs.Length; k++)
        {
            bool inside = k < glyphs.Length && IsKeyClass(glyphs[k].Class);
            // A glyph extends the current run only when it is on the same row and directly follows
            // the previous glyph in that row. A row break ends the run even if both glyphs are key
            // class.
            bool joined = inside && run >= 0
                && glyphs[k].Row == glyphs[k - 1].Row
                && glyphs[k].IndexInRow - glyphs[k - 1].IndexInRow == 1;
            if (inside && run < 0) run = k;
            else if (!joined)
            {
                int len = k - run;
                // Runs shorter than two glyphs are ignored. Because of the >= comparison, a later
                // run of equal length replaces an earlier one: runs 1..2 and 4..5 yield 4..5.
                if (run >= 0 && len >= 2 && (bestStart < 0 || len >= bestEnd - bestStart + 1))
                {
                    bestStart = run; bestEnd = k - 1;
                }
                run = inside ? k : -1;
            }
        }

        // Used when no qualifying run exists. The widest phrase is chosen by end minus start, and
        // the strict > keeps the earliest of equally wide phrases.
        if (bestStart < 0)
        {
            // Fall back to the widest display phrase.
            int[] phrases = PhrasesOf(t, 3);
            for (int p = 0; p < phrases.Length; p++)
            {
                int end = PhraseEnd(phrases, p, glyphs.Length);
                if (bestStart < 0 || end - phrases[p] > bestEnd - bestStart)
                {
                    bestStart = phrases[p];
                    bestEnd = end;
                }
            }
        }

        // Clamping keeps the cached pair non-negative and ordered, and it also marks the cache as
        // filled for the early return above.
        t.KeyStart = Math.Max(0, bestStart);
        t.KeyEnd = Math.Max(t.KeyStart, bestEnd);
        return (t.KeyStart, t.KeyEnd);
    }

    /// <summary>
    /// Only Kanji and Latin glyphs count, so runs of any other class never become the key run.
    /// </summary>
    static bool IsKeyClass(WorldMvLyricsCatalog.CharClass c) => c is
        WorldMvLyricsCatalog.CharClass.Kanji or WorldMvLyricsCatalog.CharClass.Latin;

    // --- Morph intelligence ---------------------------------------------------

    static (int[] source, bool[] gone) MorphOf(MvText t, MvText previous)
    {
        // The cache holds only for the same previous object by reference; a different object with
        // equal text is recomputed.
        if (ReferenceEquals(t.MorphFrom, previous) && t.MorphSource != null && t.MorphGone != null) return (t.MorphSource, t.MorphGone);
        var cur = new string[t.Glyphs.Length];
        for (int i = 0; i < cur.Length; i++) cur[i] = t.Glyphs[i].Text;
        var prev = new string[previous.Glyphs.Length];
        for (int i = 0; i < prev.Length; i++) prev[i] = previous.Glyphs[i].Text;
        // Entries of source are indices into prev; negative entries are skipped below.
        int[] source = WorldMvLyricsCatalog.CommonCharacters(cur, prev);
        // gone starts all true, and each previous glyph referenced by a current glyph is cleared,
        // leaving true only for glyphs with no successor.
        var gone = new bool[prev.Length];
        Array.Fill(gone, true);
        foreach (int s in source) if (s >= 0) gone[s] = false;
        t.MorphFrom = previous;
        t.MorphSource = source;
        t.MorphGone = gone;
        return (source, gone);
    }

    // --- Particle prebake ---------------------------------------------------

    static ReadOnlySpan<float> ParticlesOf(MvText t, int index)
    {
        // Builds lazily on first use; BuildParticles assigns both arrays together at its end.
        if (t.ParticlePoints == null || t.ParticleOffsets == null) BuildParticles(t);
        // Offsets holds one more entry than there are glyphs, so index + 1 is always valid. A
        // glyph with no samples has equal bounds and yields an empty span of interleaved x,y
        // values.
        int start = t.ParticleOffsets[index], end = t.ParticleOffsets[index + 1];
        return t.ParticlePoints.AsSpan(start, end - start);
    }

    // Density tracks the glyph count (~700 points total across the line)
    // so a ＳＳＳＳ consonant block does not carry 28 × 24 particles.
    static void BuildParticles(MvText t)
    {
        int n = t.Glyphs.Length;
        // Splits about 700 points across the line, clamped to 14..36 per glyph, and Max(1, n)
        // avoids division by zero. For example, 10 glyphs give 70, clamped to 36; 40 glyphs give
        // 17; 100 glyphs give 7, raised to 14.
        int target = Math.Clamp(700 / Math.Max(1, n), 14, 36);
        var points = new List<float>(n * target * 2);
        var offsets = new int[n + 1];
        for (int i = 0; i < n; i++)
        {
            // Records where glyph i's points begin; a skipped glyph leaves an empty range because
            // the next offset equals this one.
            offsets[i] = points.Count;
            ref MvGlyph g = ref t.Glyphs[i];
            CanvasTriangleVertices[] tris;
            // A failed tessellation is treated as a glyph with no ink, so it gets no particles.
            try { tris = g.Geometry.Tessellate(); } catch { tris = Array.Empty<CanvasTriangleVertices>(); }
            if (tris.Length == 0) continue;
            // Cumulative triangle areas for area-proportional sampling.
            var cumulative = new float[tris.Length];
            float total = 0;
            for (int j = 0; j < tris.Length; j++)
            {
                var tv = tris[j];
                // Each triangle's area is half the absolute cross product of two edges,
                // accumulated so a sample can be mapped to a triangle by area.
                total += MathF.Abs((tv.Vertex2.X - tv.Vertex1.X) * (tv.Vertex3.Y - tv.Vertex1.Y)
                    - (tv.Vertex3.X - tv.Vertex1.X) * (tv.Vertex2.Y - tv.Vertex1.Y)) / 2;
                cumulative[j] = total;
            }
            // Skips glyphs whose triangles have zero total area, which would give no usable picks.
            if (total <= 0) continue;
            int cursor = 0;
            for (int s = 0; s < target; s++)
            {
                // Stratified pick along the cumulative area: an even spread
                // across the glyph's ink.
                float pick = (s + 0.5f) / target * total;
                while (cursor < tris.Length - 1 && cumulative[cursor] < pick) cursor++;
                // Picks only increase with s, so the cursor never moves back and the triangle scan
                // is linear over all samples. With target 14, picks fall at 1/28, 3/28 and so on
                // of the total area.
                var tv = tris[cursor];
                // The random pair is keyed by glyph index and sample number, giving each sample
                // its own two values.
                float u = Rand(i * 7349 + 17, s * 2), v = Rand(i * 7349 + 17, s * 2 + 1);
                // When u + v exceeds 1, the point would fall outside the triangle; reflecting both
                // folds it back inside while keeping the spread uniform.
                if (u + v > 1) { u = 1 - u; v = 1 - v; }
                Vector2 p = tv.Vertex1 + (tv.Vertex2 - tv.Vertex1) * u + (tv.Vertex3 - tv.Vertex1) * v;
                // Points are stored relative to the glyph centre by subtracting half its width and
                // height, x before y.
                points.Add(p.X - g.Width / 2);
                points.Add(p.Y - g.Height / 2);
            }
        }
        // The final offset closes the last glyph's range for ParticlesOf.
        offsets[n] = points.Count;
        t.ParticlePoints = points.ToArray();
        t.ParticleOffsets = offsets;
    }

    // --- Thought & board -------------------------------------------------------

    /// <summary>Speech bubble: tail + body drawn as one symbol, the line
    /// typed pop-by-pop, then a slow breathing wobble. A dark ink outline
    /// stands in when the configured outline is off.</summary>
    void SpeechBubble(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var (areaX, areaY, areaW, areaH) = AreaOf(s);
        var timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.SpeechBubble);
        float fs = s.FontSize;
        float padX = fs * 0.42f, padY = fs * 0.26f;
        float tailH = fs * 0.5f;
        float bx = s.OriginX - padX, by = s.OriginY - padY;
        float bw = s.BlockWidth + padX * 2, bh = s.BlockHeight + padY * 2;
        // Scales the bubble down, never up, so the body, tail and a small margin fit within 88% of
        // the area. For example, with bw 1000, areaW 800 and fs 40, the scale is 704 / 1004, about
        // 0.70.
        float fit = Math.Min(1f, Math.Min(areaW * 0.88f / (bw + fs * 0.1f), areaH * 0.88f / (bh + tailH + fs * 0.1f)));
        // Falls back to DarkInk when the configured outline colour is fully transparent.
        Color outline = s.Outline.A > 0 ? s.Outline : DarkInk;
        Color interior = s.Text;

        // The bubble pops in over 0.32 s, while its colours fade in over 0.1 s scaled by the scene
        // fade.
        float pop = EaseOutBack(Clamp01(s.Elapsed / 0.32f));
        float fadeIn = Clamp01(s.Elapsed / 0.1f) * s.Fade;
        float tailX = bx + bw * 0.18f, tailX2 = tailX + fs * 0.55f;
        // The tail tip sits a quarter font size left of the tail's base and tailH below the body.
        Vector2 tip = new(tailX - fs * 0.25f, by + bh + tailH);
        float r = Math.Max(2f, fs * 0.05f), round = Math.Min(bh * 0.45f, fs * 0.6f);
        float shadowOff = fs * 0.08f;

        Matrix3x2 prev = d.Transform;
        // Matrix3x2 applies factors left to right: scale about the tail tip, lift by half the tail
        // height plus a slow sine bob, fit around the area centre, then apply the prior transform.
        // Max keeps the scale above zero at the start.
        d.Transform = Matrix3x2.CreateTranslation(-tip) * Matrix3x2.CreateScale(Math.Max(0.001f, pop))
            * Matrix3x2.CreateTranslation(tip) * Matrix3x2.CreateTranslation(0, -tailH * 0.5f + MathF.Sin(s.Elapsed * 2.2f) * fs * 0.03f)
            * FitAround(areaX + areaW / 2, areaY + areaH / 2, fit) * prev;
        // Accent drop shadow, then interior and border.
        Color shadow = Alpha(s.Accent, fadeIn);
        // Drawing order matters: shadow first, then the tail fill under the body fill, then
        // borders, then the patch that covers the border over the tail.
        d.FillRoundedRectangle(bx + shadowOff, by + shadowOff, bw, bh, round, round, shadow);
        // The tail's base sits one unit inside the body so the two fills overlap without a seam.
        FillTriangle(d, new Vector2(tailX + shadowOff, by + bh - 1 + shadowOff), new Vector2(tailX2 + shadowOff, by + bh - 1 + shadowOff), tip + new Vector2(shadowOff, shadowOff), shadow);
        Color fill = Alpha(interior, fadeIn), ink = Alpha(outline, fadeIn);
        FillTriangle(d, new Vector2(tailX, by + bh - 1), new Vector2(tailX2, by + bh - 1), tip, fill);
        d.FillRoundedRectangle(bx, by, bw, bh, round, round, fill);
        d.DrawRoundedRectangle(bx, by, bw, bh, round, round, ink, r);
        Line(d, tailX, by + bh, tip.X, tip.Y, ink, r, round: true);
        Line(d, tailX2, by + bh, tip.X, tip.Y, ink, r, round: true);
        d.FillRectangle(tailX + r * 0.7f, by + bh - r * 0.6f, tailX2 - tailX - r * 1.4f, r * 1.4f, fill);  // re-open the bubble's edge over the tail

        for (int i = 0; i < t.Glyphs.Length; i++)
        {
            ref MvGlyph g = ref t.Glyphs[i];
            // histP is the glyph's value from SinceStart; p normalises it by the effect span, and
            // glyphs with p at or below 0 are skipped.
            float histP = SinceStart(s, i, timing), p = Clamp01(histP / timing.Span);
            if (p <= 0) continue;
            // Each glyph pops from 60% to full size; the colour change below runs for 0.25 s after
            // the span ends.
            float scale = 0.6f + 0.4f * EaseOutBack(p);
            // Typed in, then recoloured from the accent to the outline colour.
            Color c = histP < timing.Span ? s.Accent : Blend(s.Accent, outline, (histP - timing.Span) / 0.25f);
            // Opacity reaches full at half the span through p * 2.
            DrawGlyphAt(d, g, s, CenterX(s, g), CenterY(s, g), scale, scale, 0, fadeIn * Clamp01(p * 2), c, 0f);
        }
        // Restores the transform saved before the bubble was positioned.
        d.Transform = prev;
    }

    /// <summary>Marker: a felt tip highlights each display phrase as its
    /// characters arrive, and the text rises in above the strokes.</summary>
    void Marker(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        int n = glyphs.Length;
        var timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Marker);
        float fs = s.FontSize;
        float th = fs * 0.42f;  // tip thickness

        // Every display phrase gets its own stroke, drawn beneath the text.
        int[] starts = PhrasesOf(t, 4);
        for (int k = 0; k < starts.Length; k++)
        {
            int first = starts[k], last = PhraseEnd(starts, k, n);
            // tipEnd starts at float.MinValue so a phrase with no started glyph is skipped below.
            // The stroke starts 0.1 font size left of the phrase and sits on the first glyph's
            // row.
            float tipEnd = float.MinValue, start = s.OriginX + glyphs[first].X - fs * 0.1f, y = CenterY(s, glyphs[first]) - fs * 0.04f;
            for (int i = first; i <= last; i++)
            {
                if (SinceStart(s, i, timing) < 0) continue;
                float p = EaseOut(Clamp01(SinceStart(s, i, timing) / 0.14f));
                // Each started glyph pushes the tip across its width over 0.14 s, and the last
                // glyph adds a 0.1 font-size overrun. Max keeps the tip from moving back.
                tipEnd = Math.Max(tipEnd, s.OriginX + glyphs[i].X + glyphs[i].Width * p + (i == last ? fs * 0.1f * p : 0f));
            }
            if (tipEnd <= start) continue;
            Matrix3x2 m = d.Transform;
            // Tilts the stroke by -0.02 rad about its start point; the transform is restored after
            // each phrase.
            d.Transform = Matrix3x2.CreateRotation(-0.02f) * Matrix3x2.CreateTranslation(start, y) * m;
            d.FillRoundedRectangle(0, 0, tipEnd - start, th, th * 0.3f, th * 0.3f, Alpha(s.Accent, 0.5f * s.Fade));  // tip body
            if (tipEnd - start - fs * 0.06f > 0) d.FillRoundedRectangle(fs * 0.03f, th * 0.14f, tipEnd - start - fs * 0.06f, th * 0.72f, th * 0.25f, th * 0.25f, Alpha(s.Accent, 0.22f * s.Fade));  // inner bright core
            d.Transform = m;
        }

        for (int i = 0; i < n; i++)
        {
            ref MvGlyph g = ref glyphs[i];
            float p = Clamp01(SinceStart(s, i, timing) / timing.Span);
            if (p <= 0) continue;
            // Text rises from 0.12 font size below its place as p eases to 1.
            float rise = (1f - EaseOut(p)) * fs * 0.12f;
            DrawGlyphAt(d, g, s, CenterX(s, g), CenterY(s, g) + rise, 1f, 1f, 0, s.Fade * Clamp01(p * 2), s.Text, -1f);
        }
    }

    /// <summary>想像線: the emphasis run is wrapped in one stroke that draws
    /// itself around the group; the line fades in beforehand, the stroke is
    /// the climax, and a small burst of lines seals it.</summary>
    void ScribbleCircle(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        var timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.ScribbleCircle);
        float fs = s.FontSize;

        for (int i = 0; i < glyphs.Length; i++)
        {
            ref MvGlyph g = ref glyphs[i];
            float p = Clamp01(SinceStart(s, i, timing) / timing.Span);
            if (p <= 0) continue;
            // Glyphs settle downward from 0.1 font size above and fade in with p.
            DrawGlyphAt(d, g, s, CenterX(s, g), CenterY(s, g) - (1f - EaseOut(p)) * fs * 0.1f, 1f, 1f, 0, s.Fade * p, s.Text, -1f);
        }

        // Wrap the key run.
        var (from, to) = KeyRunOf(t);
        var (left, top, groupW, groupH) = BoundsOf(s, t, from, to);
        float cx = left + groupW / 2, cy = top + groupH / 2;
        // The ellipse clears the run by 0.3 font size on each side; its vertical radius is 42% of
        // the height plus 0.08 font size.
        float rx = groupW / 2 + fs * 0.3f, ry = groupH * 0.42f + fs * 0.08f;
        float strokeStart = ScribbleStartOf(s, glyphs.Length, timing);
        // The loop starts at ScribbleStartOf and draws over 0.5 s.
        float draw = EaseInOut(Clamp01((s.Elapsed - strokeStart) / 0.5f));
        Color stroke = Alpha(s.Accent, s.Fade);
        float r = Math.Max(3f, fs * 0.06f);
        if (draw > 0)
        {
            // Loose loop: wobbles around the group and runs on past its
            // start point.
            float wob1 = Rand(s.Seed, 5) * 6.28f, wob2 = Rand(s.Seed, 6) * 6.28f;
            // A full loop has 84 segments and covers 1.12 turns from -2.5 rad, overrunning its
            // start by 0.12 turn. The u terms drift the path by up to 0.14 font size in x and 0.05
            // in y, so the ends do not meet.
            int segCount = (int)(84 * draw);
            Vector2 prev = default;
            for (int k = 0; k <= segCount; k++)
            {
                float u = k / 84f, a = -2.5f + u * 1.12f * MathF.PI * 2;
                float wob = 1f + 0.05f * MathF.Sin(a * 2 + wob1) + 0.035f * MathF.Sin(a * 3.3f + wob2);
                Vector2 p = new(cx + MathF.Cos(a) * rx * wob + (u - 0.5f) * fs * 0.14f, cy + MathF.Sin(a) * ry * wob + u * fs * 0.05f);
                if (k > 0) Line(d, prev.X, prev.Y, p.X, p.Y, stroke, r, round: true);
                prev = p;
            }
        }
        // A small burst of lines above-right.
        float mark = EaseOut(Clamp01((s.Elapsed - strokeStart - 0.5f) / 0.18f));
        if (mark <= 0) return;
        for (int k = 0; k < 3; k++)
        {
            // Three rays at -1.25, -0.83 and -0.41 rad start 0.12 font size from a point near the
            // upper right of the ellipse and grow to 0.24 font size.
            float a = -1.25f + k * 0.42f;
            float x = cx + rx * 0.78f + MathF.Cos(a) * fs * 0.12f, y = cy - ry * 0.92f + MathF.Sin(a) * fs * 0.12f;
            Line(d, x, y, x + MathF.Cos(a) * fs * 0.24f * mark, y + MathF.Sin(a) * fs * 0.24f * mark, stroke, Math.Max(3f, fs * 0.05f), round: true);
        }
    }

    // --- Broadcast -------------------------------------------------------------

    /// <summary>Lower third: an accent bar grows down beside the panel, the
    /// panel expands from its left edge, the text rolls up on a mask, then the
    /// thin accent floor draws on.</summary>
    void LowerThird(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var (_, _, areaW, areaH) = AreaOf(s);
        var timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.LowerThird);
        float fs = s.FontSize;
        float padX = fs * 0.45f, padY = fs * 0.16f;
        float barW = fs * 0.16f;
        float left = s.OriginX - padX, top = s.OriginY - padY;
        float w = s.BlockWidth + padX * 2, h = s.BlockHeight + padY * 2;
        // The fit counts two bar widths across and uses 98% of the area, never scaling up.
        float fit = Math.Min(1f, Math.Min(areaW * 0.98f / (w + barW * 2), areaH * 0.98f / h));

        // Steps are staggered: the bar grows from 0 to 0.18 s, the panel from 0.14 to 0.44 s and
        // the floor from 0.42 to 0.77 s.
        float barIn = EaseOut(Clamp01(s.Elapsed / 0.18f));
        float panel = EaseOut(Clamp01((s.Elapsed - 0.14f) / 0.3f));
        float floorDraw = EaseOut(Clamp01((s.Elapsed - 0.42f) / 0.35f));
        Matrix3x2 prev = d.Transform;
        // Scales around the block centre, not the area centre, so the panel stays where the text
        // is laid out.
        d.Transform = FitAround(s.OriginX + s.BlockWidth / 2, s.OriginY + s.BlockHeight / 2, fit) * prev;
        if (barIn > 0) d.FillRectangle(left - barW, top, barW, h * barIn, Alpha(s.Accent, s.Fade));
        if (panel > 0)
        {
            d.FillRectangle(left, top, w * panel, h, Alpha(PanelColor, 0.82f * s.Fade));
            // Clips to the revealed panel, so glyphs rising from 0.8 of the panel height below
            // stay hidden until inside it. The clip ends when the using block disposes it.
            using (var clip = clipper.Begin(d, new Rect(left, top, w * panel, h)))
            {
                for (int i = 0; i < t.Glyphs.Length; i++)
                {
                    ref MvGlyph g = ref t.Glyphs[i];
                    float p = Clamp01(SinceStart(s, i, timing) / timing.Span);
                    if (p <= 0) continue;
                    DrawGlyphAt(d, g, s, CenterX(s, g), CenterY(s, g) + (1f - EaseOut(p)) * h * 0.8f, 1f, 1f, 0, s.Fade, s.Text, s.OutlineWidth * 0.6f);
                }
            }
        }
        if (floorDraw > 0) d.FillRectangle(left, top + h - fs * 0.04f, w * floorDraw, fs * 0.04f, Alpha(s.Accent, 0.9f * s.Fade));
        d.Transform = prev;
    }

    /// <summary>Focus: corner brackets snap to each display phrase in turn,
    /// the text resolves out of echoes, and a REC tally blinks in the corner.</summary>
    void FocusBrackets(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        int n = glyphs.Length;
        var (areaX, areaY, areaW, areaH) = AreaOf(s);
        var timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.FocusBrackets);
        float fs = s.FontSize, pad = fs * 0.16f;
        int[] starts = PhrasesOf(t, 4);
        int phraseCount = starts.Length + 1;  // + the whole block once the line is complete
        Span<float> takeAt = stackalloc float[phraseCount];      // when each phrase takes the brackets
        Span<Vector4> rect = stackalloc Vector4[phraseCount];    // bracketed bounds per phrase
        for (int i = 0; i < phraseCount; i++)
        {
            bool whole = i == starts.Length;
            int first = whole ? 0 : starts[i], last = whole ? n - 1 : PhraseEnd(starts, i, n);
            // The whole-block entry takes the brackets once the last glyph's span has finished.
            takeAt[i] = whole ? ElementStart(s, n - 1, timing) + timing.Span : ElementStart(s, first, timing);
            var (l, top, gw, gh) = BoundsOf(s, t, first, last);
            // Stored as x, y, width, height: padded sideways by pad and trimmed by 8% of the row
            // height at the top and bottom.
            rect[i] = new Vector4(l - pad, top + t.RowHeight * 0.08f - pad * 0.4f, gw + pad * 2, gh - t.RowHeight * 0.16f + pad * 0.8f);
        }
        int currentPhrase = 0;
        // Picks the highest index whose take time has passed, and stays 0 before any has.
        for (int i = 0; i < phraseCount; i++) if (s.Elapsed >= takeAt[i]) currentPhrase = i;
        Vector4 a = rect[0];
        // The first phrase snaps in from a frame 1.6 times larger around the same centre; later
        // phrases move from the previous phrase's frame over 0.22 s.
        Vector4 frame = Vector4.Lerp(currentPhrase > 0 ? rect[currentPhrase - 1] : new Vector4(a.X - a.Z * 0.3f, a.Y - a.W * 0.3f, a.Z * 1.6f, a.W * 1.6f),
            rect[currentPhrase], EaseOutBack(Clamp01((s.Elapsed - takeAt[currentPhrase]) / 0.22f)));
        // Bracket arms are 26% of the frame's shorter side.
        float armL = Math.Min(frame.Z, frame.W) * 0.26f, thick = Math.Max(2f, fs * 0.045f);
        Color bracket = Alpha(s.Accent, s.Fade * Clamp01(s.Elapsed / 0.1f));
        for (int k = 0; k < 4; k++)
        {
            // Bit 0 of k picks left or right and k < 2 picks top or bottom, so k 0..3 are
            // top-left, top-right, bottom-left and bottom-right, with arms pointing inward.
            float x = (k & 1) == 0 ? frame.X : frame.X + frame.Z, y = k < 2 ? frame.Y : frame.Y + frame.W;
            float dx = (k & 1) == 0 ? 1 : -1, dy = k < 2 ? 1 : -1;
            Line(d, x, y, x + dx * armL, y, bracket, thick, round: true);
            Line(d, x, y, x, y + dy * armL, bracket, thick, round: true);
        }

        // Corner tally: blinking dot.
        d.FillCircle(areaX + fs * 0.22f, areaY + fs * 0.22f, fs * 0.065f,
            Alpha(RecColor, ((int)(s.Elapsed * 2) % 2 == 1 ? 0.25f : 1f) * s.Fade));

        for (int i = 0; i < n; i++)
        {
            ref MvGlyph g = ref glyphs[i];
            float p = Clamp01(SinceStart(s, i, timing) / timing.Span);
            if (p <= 0) continue;
            float x = CenterX(s, g), y = CenterY(s, g);
            // While a glyph is arriving, two faint copies offset by up to 0.14 font size converge
            // on it and fade out.
            if (p < 1)
            {
                float off = (1f - EaseOut(p)) * fs * 0.14f;
                DrawGlyphAt(d, g, s, x - off, y, 1f, 1f, 0, 0.3f * (1f - p) * s.Fade, s.Text, 0f);
                DrawGlyphAt(d, g, s, x + off, y, 1f, 1f, 0, 0.3f * (1f - p) * s.Fade, s.Text, 0f);
            }
            DrawGlyphAt(d, g, s, x, y, 1f, 1f, 0, EaseOut(p) * s.Fade, s.Text, -1f);
        }
    }

    // --- Fantasy ---------------------------------------------------------------

    /// <summary>Constellation: stars twinkle in the background; the line's
    /// glyph tops are traced as a linear constellation, then each star lights
    /// up as its character arrives.</summary>
    void Constellation(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        var glyphs = t.Glyphs;
        var (x0, y0, ww, hh) = AreaOf(s);
        var timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Constellation);
        float fs = s.FontSize;

        float bgIn = Clamp01(s.Elapsed / 0.4f);
        // Each of 22 stars takes its position, twinkle speed, phase and size from Rand with
        // s.Seed; the radius spans 1 to 2.6 times fs / 90.
        for (int k = 0; k < 22; k++)
        {
            float tw = 0.5f + 0.5f * MathF.Sin(s.Elapsed * (1.5f + Rand(s.Seed, k * 3 + 3) * 2) + Rand(s.Seed, k * 3 + 4) * 6.28f);
            d.FillCircle(x0 + Rand(s.Seed, k * 3 + 1) * ww, y0 + Rand(s.Seed, k * 3 + 2) * hh, (1f + Rand(s.Seed, k * 3 + 5) * 1.6f) * fs / 90, Alpha(White, (0.12f + 0.3f * tw) * s.Fade * bgIn));
        }

        // Only the height is fitted, with half a font size of room for the stars above the glyphs.
        float fit = Math.Min(1f, hh * 0.96f / (s.BlockHeight + fs * 0.5f));
        Matrix3x2 prev = d.Transform;
        d.Transform = Matrix3x2.CreateTranslation(0, fs * 0.14f) * FitAround(s.OriginX + s.BlockWidth / 2, s.OriginY + s.BlockHeight / 2, fit) * prev;
        float lineW = Math.Max(1.2f, fs * 0.016f);
        for (int i = 1; i < glyphs.Length; i++)
        {
            float p = ConstellationLink(s, i, timing);
            // Stops at the first link whose progress is not positive, so no later link is drawn in
            // that frame.
            if (p <= 0) break;
            var (px, py) = StarOf(s, glyphs[i - 1], i - 1);
            var (x, y) = StarOf(s, glyphs[i], i);
            // A link is stronger while it grows, then settles to 0.45 plus a beat pulse.
            Line(d, px, py, px + (x - px) * p, py + (y - py) * p, Alpha(s.Text, (p < 1 ? 0.85f : 0.45f + 0.1f * BeatPulseOf(s, 2f)) * s.Fade), lineW, round: false);
        }
        for (int i = 0; i < glyphs.Length; i++)
        {
            ref MvGlyph g = ref glyphs[i];
            float histP = SinceStart(s, i, timing);
            if (histP < 0) continue;
            var (x, y) = StarOf(s, g, i);
            float p = Clamp01(histP / 0.2f);
            // A ring widens from 0.05 to 0.3 font size and fades over 0.2 s, while the dot starts
            // 1.6 times its size, shrinks and twinkles.
            d.DrawCircle(x, y, fs * (0.05f + 0.25f * EaseOut(p)), Alpha(s.Accent, (1f - p) * s.Fade), Math.Max(1.5f, fs * 0.02f));
            d.FillCircle(x, y, fs * 0.045f * (1 + 0.6f * (1 - p)) * (0.85f + 0.3f * MathF.Sin(s.Elapsed * 3 + i)), Alpha(White, s.Fade));
            float glow = Clamp01(histP / timing.Span);
            float scale = 0.9f + 0.1f * EaseOut(glow);
            // Glyphs grow from 90% to full size as they brighten over the span.
            DrawGlyphAt(d, g, s, CenterX(s, g), CenterY(s, g), scale, scale, 0, EaseOut(glow) * s.Fade, Land(s, histP, 0.2f, s.Text), -1f);
        }
        d.Transform = prev;
    }

    /// <summary>Star position − the glyph tops, lifted by a per-glyph random offset.</summary>
    static (float x, float y) StarOf(in MvScene s, in MvGlyph g, int index) => (CenterX(s, g), s.OriginY + g.Y - s.FontSize * 0.02f + (Rand(s.Seed, index * 5) - 1f) * s.FontSize * 0.2f);
}
