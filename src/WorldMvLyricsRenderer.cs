/*
 * Draws each lyric line of a music video as part of the picture, with one drawing method per
 * effect that turns the laid-out glyphs (MvText) and the scene state (MvScene) into strokes,
 * shapes and glyphs on a Win2D drawing session. Each effect method gets per-glyph timing from
 * WorldMvLyricsCatalog and turns the seconds since a glyph starts into an appear value from 0 to
 * 1, which drives its opacity, scale and offset. Effects that move the view (ShockRing,
 * SpeedLines, ShatterExit) save d.Transform, stack their own matrix in front of it and put it back
 * before returning. TryCameraTransform builds a separate camera matrix from the effect's family
 * and the song mood. ArcTable and ArcTheta build and read an arc-length table, so points can be
 * spaced evenly along a half ellipse.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Composition;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

/// <summary>
/// MVの歌詞を、映像の一部として演出ごとに描く描画器。
/// </summary>
sealed partial class WorldMvLyricsRenderer : IDisposable
{
    /// <summary>円弧の長さ表の分割数</summary>
    const int ArcSamples = 64;

    const int MaxRows = 4;
    const int MaxCharacters = 120;

    const long CacheLifetimeMs = 30_000;

    const long ResizeSettleMs = 180;

    // ---- グリフ形状キャッシュ ----

    long cacheHitCount;
    long cacheMissCount;
    long lastPurgeMs;
    CanvasDevice? cacheDevice;

    // ---- テキスト書式の使い回し ----

    readonly Win2DTextFormatPool textFormats;
    long retiredTextCount;
    long retiredFormatCount;

    const float TextFormatSizeStep = 0.25f;

    bool frameActive;

    const int MaxPreviewTexts = 96;

    const int PreviewSeed = 24301;

    const float VerticalCornerShiftX = 0.55f;

    const float VerticalCornerShiftY = 0.5f;

    CanvasTypography? noLigatures;
    CanvasStrokeStyle? roundStroke;
    CanvasGeometry? stockStar;
    CanvasGeometry? stockTriangle;

    /// <summary>
    /// 演出の系統に合わせたカメラの動き（寄り・横振れ・揺れ）を求める。
    /// 演出が自前のカメラを持つとき、または動きが無いときは false。
    /// </summary>
    static bool TryCameraTransform(WorldMvLyricsEffect effect, MvText t, in MvScene s, WorldSongMood mood,
        out System.Numerics.Matrix3x2 transform)
    {
        // Set to identity first, so the out value is defined on every false return.
        transform = System.Numerics.Matrix3x2.Identity;
        // Effects that move their own camera leave the caller's transform untouched.
        if (WorldMvLyricsCatalog.HasOwnCamera(effect)) return false;
        // The camera is chosen by the effect's family, not by the single effect.
        WorldMvLyricsCamera camera = WorldMvLyricsCatalog.CameraOf(WorldMvLyricsCatalog.FamilyOf(effect));
        if (camera.Enter == default && camera.Hold == default) return false;
        float power = WorldMvLyricsCatalog.CameraPower(mood);
        // power scales every offset and zoom below, so the mood sets how strong the whole camera
        // move is.
        float time = s.Elapsed, fs = s.FontSize, hold = HoldOf(in s);
        (float x, float y, float width, float height) = AreaOf(in s);
        float zoom = 1f, dx = 0f, dy = 0f;
        // One hash bit of the seed (salt 23) gives ±1, so a given scene always enters and pans
        // from the same side on every frame.
        float side = (WorldMvLyricsCatalog.Hash(s.Seed, 23) & 1u) == 1u ? 1 : -1;
        // 入り
        switch (camera.Enter)
        {
            case WorldMvLyricsCameraEnter.Side:
                // The start offset is 4% of the area width times power, for example 40 px at width
                // 1000 and power 1, multiplied by 1 − EaseExpo(time / 0.5).
                dx += side * width * 0.04f * power * (1f - EaseExpo(time / 0.5f));
                break;
            case WorldMvLyricsCameraEnter.Down:
                // A negative dy starts the text above its place by up to 18% of a row height,
                // easing over half a second.
                dy -= t.RowHeight * 0.18f * power * (1f - EaseExpo(time / 0.5f));
                break;
            case WorldMvLyricsCameraEnter.Crash:
                // Zoom starts up to 22% larger and settles within 0.18 s; for the first 0.1 s a
                // sideways jitter is added, with a new value each 1/30 s because the salt is
                // int(time × 30) + 40.
                zoom *= 1f + 0.22f * power * (1f - EaseExpo(time / 0.18f));
                if (time < 0.1f)
                    dx += (Rand(s.Seed, (int)(time * 30f) + 40) - 0.5f) * fs * 0.06f * power;
                break;
            case WorldMvLyricsCameraEnter.Pop:
                // Starts zoomed out by up to 8% and springs back over 0.4 s.
                zoom *= 1f - 0.08f * power * (1f - Spring(time / 0.4f));
                break;
            case WorldMvLyricsCameraEnter.Step:
                // Twelve steps per second: +6% for the first 1/12 s, then 3%, then 1.2%, and no
                // zoom from 0.25 s on.
                float step = (int)(time * 12f) switch
                {
                    0 => 0.06f,
                    1 => 0.03f,
                    2 => 0.012f,
                    _ => 0f
                };
                zoom *= 1f + step * power;
                break;
            case WorldMvLyricsCameraEnter.Jolt:
                // int(time × 30) is 0, 1, then 2 within 0.07 s, so the kick goes left, right,
                // left, each fs × 0.08 × power.
                if (time < 0.07f)
                    dx += ((int)(time * 30f) % 2 == 1 ? 1 : -1) * fs * 0.08f * power;
                break;
        }
        // 保持
        switch (camera.Hold)
        {
            case WorldMvLyricsCameraHold.Push:
                // Zoom grows linearly to +5% at the hold time and stays there, because Clamp01
                // caps the ratio.
                zoom *= 1f + 0.05f * power * Clamp01(time / hold);
                break;
            case WorldMvLyricsCameraHold.Pan:
                // 2 × progress − 1 runs from −1 to 1, so the pan goes from −1.2% to +1.2% of the
                // width, for example −12 to +12 px at width 1000.
                dx += side * width * 0.012f * power * (2f * Clamp01(time / hold) - 1f);
                break;
            case WorldMvLyricsCameraHold.Breathe:
                // A 3.2-second sine period with ±1.2% zoom.
                zoom *= 1f + 0.012f * power * MathF.Sin(time * 2f * MathF.PI / 3.2f);
                break;
            case WorldMvLyricsCameraHold.Float:
                // Two sines at different rates (0.9 and 1.3 rad/s), each with a seeded phase of up
                // to about 2π, keep x and y from moving in step.
                dx += fs * 0.03f * power * MathF.Sin(time * 0.9f + Rand(s.Seed, 31) * 6.28f);
                dy += fs * 0.02f * power * MathF.Sin(time * 1.3f + Rand(s.Seed, 32) * 6.28f);
                break;
            case WorldMvLyricsCameraHold.Beat:
                zoom *= 1f + 0.03f * power * BeatPulseOf(in s, 2.5f);
                break;
            case WorldMvLyricsCameraHold.Hand:
                // Adding the 12-per-second frame number to the seed draws a new offset every 1/12
                // s, so the shake looks handheld instead of smooth.
                int frame = (int)(time * 12f);
                dx += (Rand(s.Seed + frame, 33) - 0.5f) * fs * 0.02f * power;
                dy += (Rand(s.Seed + frame, 34) - 0.5f) * fs * 0.016f * power;
                break;
            case WorldMvLyricsCameraHold.Tick:
                // Each 1.1-second cycle, shifted by a seeded phase, gives a kick during the first
                // 3% of the cycle (about 33 ms); the side comes from a hash of the cycle number.
                if (Frac(time / 1.1f + Rand(s.Seed, 35)) < 0.03f)
                    dx += ((WorldMvLyricsCatalog.Hash(s.Seed, (int)MathF.Floor(time / 1.1f) + 36) & 1u) == 1u ? 1 : -1)
                        * fs * 0.06f * power;
                break;
        }
        // 文節の頭で縦に小さく跳ねる
        if (camera.Hit && t.Glyphs.Length != 0)
        {
            // The bounce needs per-glyph timing; effects whose PerCharacter is zero skip it.
            WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(effect);
            if (timing.PerCharacter > 0f)
            {
                // Start indices of the phrases.
                int[] phrases = PhrasesOf(t, 3);
                for (int i = 0; i < phrases.Length; i++)
                {
                    float since = time - ElementStart(in s, phrases[i], in timing);
                    // Only the first phrase that started within the last 70 ms bounces; the break
                    // stops any second phrase from adding to it.
                    if (since >= 0f && since < 0.07f)
                    {
                        dy += ((int)(since * 30f) % 2 == 1 ? 1 : -1) * fs * 0.03f * power;
                        break;
                    }
                }
            }
        }
        // Returns false when nothing moved, so the caller can skip setting a transform.
        if (zoom == 1f && dx == 0f && dy == 0f) return false;
        float cx = x + width / 2f, cy = y + height / 2f;
        // With System.Numerics row vectors the left matrix applies first: move the area centre to
        // the origin, scale, then move back plus the offset. For example, with zoom 1.1 and centre
        // (500, 300), the point (600, 300) lands at (610, 300) before dx and dy.
        transform = System.Numerics.Matrix3x2.CreateTranslation(-cx, -cy)
            * System.Numerics.Matrix3x2.CreateScale(zoom)
            * System.Numerics.Matrix3x2.CreateTranslation(cx + dx, cy + dy);
        return true;
    }

    /// <summary>その文字が出始めてからの経過秒</summary>
    static float SinceStart(in MvScene s, int index, in WorldMvLyricsTiming timing)
    {
        // When the scene carries explicit start times, they are used; otherwise starts are evenly
        // spaced.
        if (s.ElementStarts != null)
            return s.Elapsed - ElementStart(in s, index, in timing);
        // Example: Lead 0.2, PerCharacter 0.05, index 4 and Elapsed 0.5 give 0.1 s; a negative
        // result means the glyph has not started.
        return s.Elapsed - timing.Lead - index * timing.PerCharacter;
    }

    /// <summary>大小混在：漢字を大きく、かな・記号を小さく、文節ごとに左右へ振り分ける</summary>
    void SizeMix(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] chars = t.Glyphs;
        int n = chars.Length;
        (float x, float y, float width, float height) = AreaOf(in s);
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.SizeMix);
        // Each phrase becomes one row.
        int[] phrases = PhrasesOf(t, 2);
        int rows = phrases.Length;
        // Both buffers hold four rows, so phrases.Length must be four or less here.
        Span<float> rowWidths = stackalloc float[4];
        Span<float> rowHeights = stackalloc float[4];
        // widest starts at 1 so the fit division below never divides by zero.
        float widest = 1f, total = 0f;
        for (int r = 0; r < rows; r++)
        {
            float rowWidth = 0f, rowScale = 0f;
            // PhraseEnd is inclusive: the row covers phrases[r] through PhraseEnd.
            for (int i = phrases[r]; i <= PhraseEnd(phrases, r, n); i++)
            {
                float scale = SizeMixScale(chars[i].Class);
                // The factor 1.04 adds 4% spacing after each glyph; the drawing loop repeats it so
                // widths match.
                rowWidth += chars[i].Width * scale * 1.04f;
                rowScale = System.Math.Max(rowScale, scale);
            }
            rowWidths[r] = rowWidth;
            // A row is as tall as its largest glyph class.
            rowHeights[r] = rowScale * s.FontSize * 0.94f;
            widest = System.Math.Max(widest, rowWidth);
            total += rowHeights[r];
        }
        // The block is scaled to fill 90% of the width or 96% of the height, but never above 1.7×.
        // Example: widest 400 and width 1000 give 2.25; total 200 and height 600 give 2.88; fit
        // becomes 1.7.
        float fit = System.Math.Min(1.7f, System.Math.Min(width * 0.9f / widest, height * 0.96f / System.Math.Max(1f, total)));
        // Centres the scaled block vertically.
        float top = y + (height - total * fit) / 2f;
        // Text color tinted 12% toward the accent, used below only for glyphs whose scale is under
        // 0.6, which is the 0.42 class.
        Color small = Blend(s.Text, s.Accent, 0.12f);
        for (int r = 0; r < rows; r++)
        {
            // Odd rows are right-aligned at 95% of the width and even rows left-aligned at 5%, so
            // phrases zigzag.
            float px = r % 2 == 1 ? x + width * 0.95f - rowWidths[r] * fit : x + width * 0.05f;
            // The baseline sits at the bottom of the scaled row.
            float baseline = top + rowHeights[r] * fit;
            for (int i = phrases[r]; i <= PhraseEnd(phrases, r, n); i++)
            {
                ref MvGlyph c = ref chars[i];
                float scale = SizeMixScale(c.Class);
                float w = c.Width * scale * 1.04f * fit;
                float local = SinceStart(in s, i, in timing);
                float appear = Clamp01(local / timing.Span);
                if (appear > 0f)
                {
                    // EaseOutBack overshoots, so each glyph pops past its size before settling;
                    // opacity is full by about 45% of the span (appear × 2.2).
                    float zoom = scale * fit * EaseOutBack(appear);
                    // The tilt is seeded by the glyph index, so it stays the same from frame to
                    // frame within ±0.08 rad.
                    DrawGlyphAt(d, in c, in s, px + w / 2f, baseline - scale * fit * s.FontSize * 0.46f, zoom, zoom,
                        (Rand(s.Seed, i * 7 + 3) - 0.5f) * 0.16f, s.Fade * Clamp01(appear * 2.2f),
                        Land(in s, local, timing.Span, scale < 0.6f ? small : s.Text), -1f);
                }
                // px advances for hidden glyphs too, so later glyphs never shift when earlier ones
                // appear.
                px += w;
            }
            top += rowHeights[r] * fit;
        }
    }

    /// <summary>
    /// Kanji are drawn at full size, katakana at 0.64, and every other class at 0.42.
    /// </summary>
    static float SizeMixScale(WorldMvLyricsCatalog.CharClass c) => c switch
    {
        WorldMvLyricsCatalog.CharClass.Kanji => 1f,
        WorldMvLyricsCatalog.CharClass.Katakana => 0.64f,
        _ => 0.42f
    };

    /// <summary>縦書き二列：文節ごとに右から列を立て、出た字の長さだけ傍線を引く</summary>
    void VerticalPair(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] chars = t.Glyphs;
        int n = chars.Length;
        (float x, float y, float width, float height) = AreaOf(in s);
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.VerticalPair);
        int[] phrases = PhrasesOf(t, 2);
        int cols = phrases.Length;
        // Number of glyphs in the longest column, at least 1.
        int longest = 1;
        for (int col = 0; col < cols; col++)
            longest = System.Math.Max(longest, PhraseEnd(phrases, col, n) - phrases[col] + 1);
        // With more than one column, odd columns are pushed down by 0.35 of a cell, and the height
        // fit reserves that extra.
        float stagger = cols > 1 ? 0.35f : 0f;
        // A cell is the natural glyph height unless the longest column or the width (1.4 cells per
        // column) forces it smaller.
        float cell = System.Math.Min(s.FontSize * 1.06f,
            System.Math.Min(height * 0.98f / (longest + stagger), width * 0.9f / (cols * 1.4f)));
        // Glyph scale follows the cell, so a shrunk cell shrinks the glyphs too.
        float scale = cell / (s.FontSize * 1.06f);
        float colGap = cell * 1.4f;
        float mid = x + width / 2f;
        Color rule = Alpha(s.Accent, s.Fade);
        for (int col = 0; col < cols; col++)
        {
            int first = phrases[col], end = PhraseEnd(phrases, col, n);
            // Column 0 is rightmost. Example: two columns with colGap 100 put column 0 at mid + 50
            // and column 1 at mid − 50.
            float colX = mid + ((cols - 1) / 2f - col) * colGap;
            // Each column is centred vertically on its own length plus the stagger.
            float colY = y + (height - (end - first + 1 + stagger) * cell) / 2f + (col % 2 == 1 ? stagger * cell : 0f);
            float shown = 0f;
            for (int i = first; i <= end; i++)
            {
                ref MvGlyph c = ref chars[i];
                float local = SinceStart(in s, i, in timing);
                float appear = Clamp01(local / timing.Span);
                // Adds partial appear values, so the side line grows smoothly while a glyph is
                // still coming in.
                shown += appear;
                if (appear <= 0f) continue;
                (float shiftX, float shiftY, float rotation) = VerticalPlacement(c.Vertical, cell);
                // Each glyph drops into its cell from half a cell above.
                DrawGlyphAt(d, in c, in s, colX + shiftX,
                    colY + (i - first) * cell + cell / 2f + shiftY - (1f - EaseOut(appear)) * cell * 0.5f,
                    scale, scale, rotation, s.Fade * appear, Land(in s, local, timing.Span, s.Text), -1f);
            }
            if (shown > 0f)
            {
                // The line runs just right of the glyphs at 0.66 cell, 0.98 cell per shown glyph;
                // 3.5 shown glyphs give 3.43 cells.
                Line(d, colX + cell * 0.66f, colY + cell * 0.06f,
                    colX + cell * 0.66f, colY + cell * 0.06f + shown * cell * 0.98f,
                    rule, System.Math.Max(2f, s.FontSize * 0.03f), true);
            }
        }
    }

    /// <summary>半楕円（-π〜0）の累積弧長表を作る</summary>
    static void ArcTable(Span<float> table, float rx, float ry)
    {
        // table needs ArcSamples + 1 entries, and the last entry holds the total length.
        table[0] = 0f;
        // Starts at θ = −π, the point (−rx, 0); sin is negative up to 0, so in y-down screen space
        // the arc is the upper half. Chords are summed, so for a circle table[ArcSamples] is close
        // to πr.
        float px = -rx, py = 0f;
        for (int i = 1; i <= ArcSamples; i++)
        {
            float theta = -MathF.PI + MathF.PI * i / ArcSamples;
            float ax = rx * MathF.Cos(theta), ay = ry * MathF.Sin(theta);
            table[i] = table[i - 1] + MathF.Sqrt((ax - px) * (ax - px) + (ay - py) * (ay - py));
            px = ax;
            py = ay;
        }
    }

    /// <summary>弧長から角度を引く（二分探索＋線形補間）</summary>
    static float ArcTheta(ReadOnlySpan<float> table, float position)
    {
        // Positions outside the arc are held at its two ends.
        position = System.Math.Clamp(position, 0f, table[ArcSamples]);
        int lo = 0, hi = ArcSamples;
        // Narrows to the entries lo and lo + 1 with table[lo] ≤ position.
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (table[mid] <= position) lo = mid;
            else hi = mid;
        }
        // The floor on the divisor guards zero-length segments, such as when rx and ry are both
        // zero.
        float frac = (position - table[lo]) / System.Math.Max(1e-6f, table[hi] - table[lo]);
        // For a circle, a position at half the total gives lo 32 and frac 0, which is −π/2, the
        // top.
        return -MathF.PI + MathF.PI * (lo + frac) / ArcSamples;
    }

    /// <summary>枠なぞり</summary>
    void FrameDraw(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] chars = t.Glyphs;
        (float x, float y, float width, float height) = AreaOf(in s);
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.FrameDraw);
        float fs = s.FontSize;
        float margin = fs * 0.32f;
        // The box surrounds the text block with a margin, but stays at least 2 px inside the area.
        float ox = MathF.Max(x + 2, s.OriginX - margin);
        float oy = MathF.Max(y + 2, s.OriginY - margin * 0.5f);
        float maxX = MathF.Min(x + width - 2, s.OriginX + s.BlockWidth + margin);
        float maxY = MathF.Min(y + height - 2, s.OriginY + s.BlockHeight + margin * 0.5f);
        // The frame traces itself fully in 0.45 s.
        float e = EaseOut(Clamp01(s.Elapsed / 0.45f));
        float boxW = maxX - ox, boxH = maxY - oy;
        // draw is the length of perimeter to show this frame.
        float perimeter = 2 * (boxW + boxH), draw = perimeter * e;
        float thickness = MathF.Max(2, fs * 0.025f);
        Color frame = Alpha(s.Text, s.Fade);
        // 枠線は四辺を一周でつなぎ、長さの合計で時間を配る
        Span<Vector4> edges = stackalloc Vector4[]
        {
            new Vector4(ox, oy, maxX, oy),
            new Vector4(maxX, oy, maxX, maxY),
            new Vector4(maxX, maxY, ox, maxY),
            new Vector4(ox, maxY, ox, oy)
        };
        // Edges run clockwise from the top-left; each uses up part of the budget. Example: a
        // 200×100 box at e = 0.5 gives 300, which draws the top (200) and the right (100), then
        // breaks.
        for (int i = 0; i < edges.Length; i++)
        {
            Vector4 edge = edges[i];
            float length = MathF.Sqrt((edge.Z - edge.X) * (edge.Z - edge.X)
                + (edge.W - edge.Y) * (edge.W - edge.Y));
            float k = Clamp01(draw / System.Math.Max(0.001f, length));
            draw -= length;
            if (k <= 0) break;
            Line(d, edge.X, edge.Y, edge.X + (edge.Z - edge.X) * k,
                edge.Y + (edge.W - edge.Y) * k, frame, thickness, false);
        }
        // 四隅の点
        float dot = fs * 0.08f * e;
        Color accent = Alpha(s.Accent, s.Fade);
        d.FillRectangle(ox - dot / 2, oy - dot / 2, dot, dot, accent);
        d.FillRectangle(maxX - dot / 2, oy - dot / 2, dot, dot, accent);
        d.FillRectangle(ox - dot / 2, maxY - dot / 2, dot, dot, accent);
        d.FillRectangle(maxX - dot / 2, maxY - dot / 2, dot, dot, accent);
        // 歌唱バーは下辺に収まる
        float tx = ox + margin * 0.5f, ty = maxY - margin * 0.32f;
        // The bar covers the fraction s.Sing of the box width minus one margin.
        float unfoldedW = System.Math.Max(0, (boxW - margin) * s.Sing);
        if (unfoldedW > 0)
        {
            d.FillRectangle(tx, ty, unfoldedW, MathF.Max(2, fs * 0.022f), Alpha(s.Text, 0.38f * s.Fade));
        }
        // The head marker is drawn even when the bar has no width yet, and fades in over 0.3 s.
        d.FillRectangle(tx + unfoldedW - fs * 0.03f, ty - fs * 0.02f, fs * 0.06f, fs * 0.06f,
            Alpha(s.Accent, s.Fade * Clamp01(s.Elapsed / 0.3f)));
        // 各文字は少し下から上がって入る。始まる前は淡く見せておく
        for (int i = 0; i < chars.Length; i++)
        {
            ref MvGlyph c = ref chars[i];
            float local = SinceStart(in s, i, in timing);
            float appear = Clamp01(local / timing.Span);
            // Glyphs that have not started stay at 14% opacity; after their start they ramp to
            // full.
            float depth = local < 0 ? 0.14f : 0.14f + 0.86f * appear;
            DrawGlyphAt(d, in c, in s,
                CenterX(in s, in c), CenterY(in s, in c) + fs * 0.14f * (1f - EaseOut(appear)),
                0.94f, 0.94f, 0f, depth * s.Fade, local < 0 ? s.Text : Land(in s, local, timing.Span, s.Text),
                s.OutlineWidth * 0.8f);
        }
    }

    /// <summary>波に乗る</summary>
    void WaveRide(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] chars = t.Glyphs;
        (float x, _, float width, _) = AreaOf(in s);
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.WaveRide);
        // The amplitude is 10% of the font size, scaled by 1 + 0.9 × the beat pulse.
        float fs = s.FontSize, amp = fs * 0.1f * (1f + 0.9f * BeatPulseOf(in s, 3f));
        // One wavelength is 5.5 font sizes; subtracting a growing phase moves the crest toward +x
        // over time.
        float k = MathF.PI * 2 / (fs * 5.5f), phase = s.Elapsed * 2.4f;
        // The wave is drawn left to right, reaching the full width in 0.45 s.
        float sweep = x + width * EaseOut(Clamp01(s.Elapsed / 0.45f));
        Color front = Alpha(s.Accent, 0.9f * s.Fade), back = Alpha(White, 0.45f * s.Fade);
        for (int r = 0; r < t.RowCount; r++)
        {
            float u0 = s.OriginY + r * t.RowHeight + t.RowHeight / 2;
            float sx = x;
            // The back line sits lower (0.76 fs against 0.6 fs) and 1.1 rad ahead, so the two
            // lines do not overlap.
            float syF = u0 + amp * MathF.Sin(x * k - phase) + fs * 0.6f;
            float syB = u0 + amp * MathF.Sin(x * k - phase + 1.1f) + fs * 0.76f;
            // 10 px segments; the 0.1 tolerance keeps the last step when it lands exactly on
            // sweep.
            for (float px = x + 10; px <= sweep + 0.1f; px += 10)
            {
                float yF = u0 + amp * MathF.Sin(px * k - phase) + fs * 0.6f;
                float yB = u0 + amp * MathF.Sin(px * k - phase + 1.1f) + fs * 0.76f;
                Line(d, sx, syF, px, yF, front, fs * 0.05f, true);
                Line(d, sx, syB, px, yB, back, 1.5f, false);
                sx = px;
                syF = yF;
                syB = yB;
            }
        }
        for (int i = 0; i < chars.Length; i++)
        {
            ref MvGlyph c = ref chars[i];
            float local = SinceStart(in s, i, in timing);
            float appear = Clamp01(local / timing.Span);
            if (appear <= 0) continue;
            float ccx = CenterX(in s, in c);
            // Glyphs follow the same sine as the front line and drop in from half a font size
            // above; the rotation is atan of that sine's slope, amp·k·cos, so each glyph tilts
            // with the wave.
            DrawGlyphAt(d, in c, in s,
                ccx, CenterY(in s, in c) + amp * MathF.Sin(ccx * k - phase) - (1f - EaseOut(appear)) * fs * 0.5f,
                0.94f, 0.94f, MathF.Atan(amp * k * MathF.Cos(ccx * k - phase)),
                s.Fade * appear, Land(in s, local, timing.Span, s.Text), -1f);
        }
    }

    /// <summary>衝撃の輪</summary>
    void ShockRing(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] chars = t.Glyphs;
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.ShockRing);
        float fs = s.FontSize;
        float impact = 0f;
        // impact is 1 when a glyph has just started and falls to 0 over 0.15 s; the strongest
        // glyph wins.
        for (int i = 0; i < chars.Length; i++)
        {
            float local = SinceStart(in s, i, in timing);
            if (local is >= 0 and < 0.15f) impact = System.Math.Max(impact, 1f - local / 0.15f);
        }
        // The shake picks a new offset every 20 ms.
        int frame = (int)(s.Elapsed / 0.02f);
        // The incoming transform is kept so the shake stacks in front of it and is restored at the
        // end.
        System.Numerics.Matrix3x2 cameraShake = d.Transform;
        if (impact > 0)
        {
            d.Transform = System.Numerics.Matrix3x2.CreateTranslation(
                (Rand(s.Seed, frame) - 0.5f) * fs * 0.12f * impact,
                (Rand(s.Seed, frame + 977) - 0.5f) * fs * 0.12f * impact) * cameraShake;
        }
        for (int i = 0; i < chars.Length; i++)
        {
            ref MvGlyph c = ref chars[i];
            float local = SinceStart(in s, i, in timing);
            if (local < 0) continue;
            float ccx = CenterX(in s, in c), ccy = CenterY(in s, in c);
            // Each glyph gets a ring and sparks for 0.45 s after its start.
            if (local < 0.45f)
            {
                float u = local / 0.45f;
                Color ring = Alpha(s.Accent, (1f - u) * s.Fade);
                // The stroke thins from 5/90 to 1/90 of the font size.
                float stroke = (4 * (1f - u) + 1) * fs / 90f;
                // The radius grows from 0.2 to 1.3 font sizes.
                d.DrawCircle(ccx, ccy, fs * 0.2f + EaseOut(u) * fs * 1.1f, ring, stroke);
                for (int spark = 0; spark < 6; spark++)
                {
                    // Six sparks; adding the index i in radians turns each glyph's burst so
                    // neighbours do not line up.
                    float angle = spark / 6f * MathF.PI * 2 + i;
                    float reach = fs * 0.5f + EaseOut(u) * fs * 0.9f, outer = reach + fs * 0.22f * (1f - u);
                    float ccos = MathF.Cos(angle), ssin = MathF.Sin(angle);
                    Line(d, ccx + ccos * reach, ccy + ssin * reach,
                        ccx + ccos * outer, ccy + ssin * outer, ring, stroke, false);
                }
            }
            float appear = Clamp01(local / timing.Span);
            // Glyphs land from 1.9× down to 1×, and are fully opaque at half the span.
            float zoom = 1f + 0.9f * (1f - EaseOut(appear));
            DrawGlyphAt(d, in c, in s, ccx, ccy, zoom, zoom, 0f,
                s.Fade * Clamp01(appear * 2), Land(in s, local, timing.Span, s.Text), -1f);
        }
        d.Transform = cameraShake;
    }

    /// <summary>速度線</summary>
    void SpeedLines(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] chars = t.Glyphs;
        int n = chars.Length;
        (float x, float y, float width, float height) = AreaOf(in s);
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.SpeedLines);
        float fs = s.FontSize, span = timing.Span;
        float lastAppear = ElementStart(in s, n - 1, in timing) + span;
        int last = -1;
        // last is the highest index whose start has passed, or −1 before any start.
        for (int i = 0; i < n; i++)
            if (s.Elapsed >= ElementStart(in s, i, in timing)) last = i;
        // tail runs from 0 to 1 over timing.Tail after the last glyph finishes appearing; it
        // brings the focus back to the block centre and removes the zoom and streaks.
        float tail = EaseOut(Clamp01((s.Elapsed - lastAppear) / timing.Tail));
        float fx = s.OriginX + s.BlockWidth / 2, fy = s.OriginY + s.BlockHeight / 2;
        float centerX = fx, centerY = fy;
        if (last >= 0)
        {
            // The focus slides from the previous glyph to the newest one over 0.15 s.
            float slide = EaseOut(Clamp01((s.Elapsed - ElementStart(in s, last, in timing)) / 0.15f));
            float fromX = last > 0 ? CenterX(in s, in chars[last - 1]) : fx;
            float fromY = last > 0 ? CenterY(in s, in chars[last - 1]) : fy;
            centerX = fromX + (CenterX(in s, in chars[last]) - fromX) * slide;
            centerY = fromY + (CenterY(in s, in chars[last]) - fromY) * slide;
        }
        centerX += (fx - centerX) * tail;
        centerY += (fy - centerY) * tail;
        // Zoom reaches +22% in 0.3 s, plus up to 5% times the beat pulse, all faded by tail.
        float camZoom = 1f + (0.22f * EaseOut(Clamp01(s.Elapsed / 0.3f)) + 0.05f * BeatPulseOf(in s, 3f)) * (1f - tail);
        if (last >= 0 && tail < 1f)
        {
            // 字が出始めてから余韻が終わるまで、背景に速度線を引く
            int tick = (int)(s.Elapsed / 0.06f);
            float lineBaseX = x + width / 2f, lineBaseY = y + height / 2f;
            Color streak = Alpha(s.Text, 0.32f * (1f - tail) * s.Fade);
            for (int j = 0; j < 44; j++)
            {
                int salt = j * 3 + tick * 131;
                float angle = Rand(s.Seed, salt) * MathF.PI * 2;
                float gap = fs * (1.1f + Rand(s.Seed, salt + 1) * 0.7f);
                float length = gap + fs * (1.6f + Rand(s.Seed, salt + 2) * 3.2f);
                // The vertical part is squashed to 0.62, so the burst is wider than tall; gap
                // keeps the centre clear.
                float co = MathF.Cos(angle), si = MathF.Sin(angle) * 0.62f;
                Line(d, lineBaseX + co * gap, lineBaseY + si * gap,
                    lineBaseX + co * length, lineBaseY + si * length,
                    streak, (1f + Rand(s.Seed, j + tick) * 2.5f) * fs / 90f, false);
            }
        }
        System.Numerics.Matrix3x2 origin = d.Transform;
        // The focus point is scaled and placed at (area centre x, block centre y), so the newest
        // glyph is centred horizontally.
        d.Transform = System.Numerics.Matrix3x2.CreateTranslation(-centerX, -centerY)
            * System.Numerics.Matrix3x2.CreateScale(camZoom)
            * System.Numerics.Matrix3x2.CreateTranslation(x + width / 2, fy) * origin;
        for (int i = 0; i < n; i++)
        {
            ref MvGlyph c = ref chars[i];
            float local = s.Elapsed - ElementStart(in s, i, in timing);
            // Each glyph flashes at 1.15× when it starts and settles to 1× over span + 0.12 s.
            float flash = local >= 0 && local < span + 0.12f
                ? 1.15f - 0.15f * EaseOut(Clamp01(local / (span + 0.12f))) : 1f;
            DrawGlyphAt(d, in c, in s, CenterX(in s, in c), CenterY(in s, in c), flash, flash, 0f,
                (local < 0 ? 0.15f : 1f) * s.Fade, local < 0 ? s.Text : Land(in s, local, span, s.Text), -1f);
        }
        d.Transform = origin;
    }

    /// <summary>Shatter：字は少し下から浮き上がって現れる</summary>
    void Shatter(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Shatter);
        for (int i = 0; i < t.Glyphs.Length; i++)
        {
            ref MvGlyph c = ref t.Glyphs[i];
            float local = SinceStart(in s, i, in timing);
            float appear = Clamp01(local / timing.Span);
            if (appear <= 0)
            {
                continue;
            }
            DrawGlyphAt(d, in c, in s, CenterX(in s, in c), CenterY(in s, in c) + s.FontSize * 0.3f * (1f - EaseOut(appear)),
                1f, 1f, 0f, s.Fade * appear, Land(in s, local, timing.Span, s.Text), -1f);
        }
    }

    /// <summary>
    /// Shatterの終わり方：前の歌詞の各字を四つの欠片に割り、回しながら散らして落とす。
    /// </summary>
    void ShatterExit(CanvasDrawingSession d, MvText previous, in MvScene s)
    {
        float fs = s.FontSize;
        // Each glyph breaks up to 20 ms after the one before, less on long lines, so the whole
        // stagger stays within 0.2 s; 20 glyphs give 10 ms.
        float lag = System.Math.Min(0.02f, 0.2f / System.Math.Max(1, previous.Glyphs.Length));
        for (int i = 0; i < previous.Glyphs.Length; i++)
        {
            ref MvGlyph c = ref previous.Glyphs[i];
            float t = s.Elapsed - i * lag;
            float cx = CenterX(in s, in c), cy = CenterY(in s, in c);
            // Glyphs not yet broken are drawn whole at full opacity.
            if (t <= 0)
            {
                DrawGlyphAt(d, in c, in s, cx, cy, 1f, 1f, 0f, 1f, s.Text, -1f);
                continue;
            }
            // After 0.45 s a glyph's pieces are gone.
            if (t >= 0.45f) continue;
            // Each piece is a quadrant: half the glyph width plus padding, by half a row height.
            float hw = c.Width * 0.5f + fs * 0.08f, hh = previous.RowHeight * 0.5f;
            for (int j = 0; j < 4; j++)
            {
                // j = 0..3 gives top-left, top-right, bottom-left and bottom-right.
                int sx = (j & 1) == 0 ? -1 : 1, sy = j < 2 ? -1 : 1;
                float seed = Rand(s.Seed, i * 13 + j * 7);
                // A cosine horizontal scale makes the piece look like it flips; pieces at nearly
                // zero width are skipped.
                float spin = MathF.Cos(t * (6f + seed * 8f));
                if (MathF.Abs(spin) < 0.02f) continue;
                float ox = sx * fs * (0.5f + seed * 1.2f) * t * 2.4f;
                // The 9·fs·t² term adds a fall, reaching about 1.8 font sizes at 0.45 s.
                float oy = sy * fs * (0.3f + seed * 0.6f) * t * 2.4f + fs * 9f * t * t;
                System.Numerics.Matrix3x2 saved = d.Transform;
                // The spin scales about the glyph centre, then moves by the fly-out offset, all
                // inside the saved transform.
                d.Transform = System.Numerics.Matrix3x2.CreateTranslation(-cx, -cy) * System.Numerics.Matrix3x2.CreateScale(spin, 1f)
                    * System.Numerics.Matrix3x2.CreateTranslation(cx + ox, cy + oy) * saved;
                // The clip lasts for the using statement, so only that quadrant of the glyph is
                // painted.
                using (clipper.Begin(d, new Rect(cx + (sx < 0 ? -hw : 0), cy + (sy < 0 ? -hh : 0), hw, hh)))
                    PaintWith(d, in c, s.OriginX + c.X, s.OriginY + c.Y, 1f - t / 0.45f, s.Text, s.Outline, s.OutlineWidth);
                d.Transform = saved;
            }
        }
    }

    /// <summary>粒子が字の位置に集まり、字は淡く現れる</summary>
    void ParticleGather(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.ParticleGather);
        Color dustColor = Blend(White, s.Accent, 0.3f);
        for (int i = 0; i < t.Glyphs.Length; i++)
        {
            ref MvGlyph c = ref t.Glyphs[i];
            // The dots settle over 0.4 s.
            float settle = Clamp01(SinceLeadStart(in s, i, in timing) / 0.4f);
            if (settle <= 0) continue;
            float ccx = CenterX(in s, in c), ccy = CenterY(in s, in c);
            // The dots spread by 1 − EaseOut(settle) and switch to the accent color in the last
            // 15% of settling.
            if (settle < 1f)
                Dots(d, t, i, in s, ccx, ccy, 1f - EaseOut(settle), s.Elapsed * 0.3f,
                    Alpha(settle > 0.85f ? s.Accent : dustColor, (0.25f + 0.75f * settle) * s.Fade));
            float local = SinceStart(in s, i, in timing);
            // The glyph fades in on its own timing, separate from the dots.
            DrawGlyphAt(d, in c, in s, ccx, ccy, 1f, 1f, 0f,
                s.Fade * Clamp01(local / timing.Span), Land(in s, local, timing.Span, s.Text), -1f);
        }
    }
}
