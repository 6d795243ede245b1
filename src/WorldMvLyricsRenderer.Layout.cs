/*
 * Turns a lyric line into positioned per-character outlines and supplies the helpers that draw and
 * manage them. Build splits the text into at most four rows and bisects a font size that fits the
 * area. It then lays out each row with ligatures off and stores one MvGlyph per visible text
 * element, each with its own outline, offset and row index. Every Win2D object made here is queued
 * on a retire list while frameActive is set and freed later in DisposeRetired; with no frame
 * running it is disposed at once. The rest covers cache expiry, backdrop fading and
 * transform-based glyph, line, star and triangle drawing.
 */
using System.Globalization;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI.Text;

namespace PribeZa;

internal sealed partial class WorldMvLyricsRenderer : IDisposable
{
    /// <summary>
    /// Takes two passes over the rows: the first finds each row's width, the tallest row height and
    /// the widest row, and the second lays each row out again and centers it in that width. For
    /// example, rows 300 and 200 wide give a blockWidth of 300, so the second row gets an xShift of
    /// 50.
    /// </summary>
    private MvText Build(CanvasDrawingSession d, WorldMvLyricsItemState item, string text, Rect area,
        string resolvedFontSpec, string fontKey, double firstSeenSeconds, long unixNowMs)
    {
        var rows = SplitRows(text);
        var size = FitFontSize(d, item, rows, area, resolvedFontSpec);
        // The format comes from a shared pool, so its alignment and wrapping are set here before
        // any layout is made with it.
        var format = SharedTextFormat(d, item, size, resolvedFontSpec);
        format.HorizontalAlignment = global::Microsoft.Graphics.Canvas.Text.CanvasHorizontalAlignment.Left;
        format.VerticalAlignment = global::Microsoft.Graphics.Canvas.Text.CanvasVerticalAlignment.Top;
        format.WordWrapping = global::Microsoft.Graphics.Canvas.Text.CanvasWordWrapping.NoWrap;

        // Initial capacity is capped at MaxCharacters, the same cap that stops both loops below.
        var glyphs = new List<MvGlyph>(Math.Min(MaxCharacters, text.Length));
        var rowWidths = new float[rows.Length];
        // Row height is at least 1.24 times the font size, so every row gets line spacing; it
        // grows if any row layout is taller.
        var rowHeight = size * 1.24f;
        // Starts at 1, so blockWidth is never zero even when every row measures narrower.
        var blockWidth = 1f;
        for (var row = 0; row < rows.Length; row++)
        {
            var layout = RowLayout(d, rows[row], format);
            rowWidths[row] = (float)Math.Max(1, layout.LayoutBounds.Width);
            rowHeight = Math.Max(rowHeight, (float)layout.LayoutBounds.Height);
            blockWidth = Math.Max(blockWidth, rowWidths[row]);
        }

        for (var row = 0; row < rows.Length; row++)
        {
            var paint = RowLayout(d, rows[row], format);
            var xShift = (blockWidth - rowWidths[row]) / 2f;
            var index = 0;
            // Walks grapheme clusters rather than chars, so a surrogate pair, a combining mark or
            // an emoji sequence becomes one glyph. ElementIndex is a UTF-16 offset, the same
            // indexing that GetCharacterRegions expects.
            var elements = StringInfo.GetTextElementEnumerator(rows[row]);
            while (elements.MoveNext())
            {
                var elementText = (string)elements.Current;
                var start = elements.ElementIndex;
                // One cluster can return several regions. These are merged horizontally, and the
                // merged box keeps the first region's Y and height.
                var regions = paint.GetCharacterRegions(start, elementText.Length);
                if (regions.Length == 0) continue;
                var bounds = regions[0].LayoutBounds;
                for (var i = 1; i < regions.Length; i++)
                {
                    var next = regions[i].LayoutBounds;
                    bounds = new Rect(
                        Math.Min(bounds.X, next.X),
                        bounds.Y,
                        Math.Max(bounds.Right, next.Right) - Math.Min(bounds.X, next.X),
                        bounds.Height);
                }

                // Whitespace produces no glyph but still advances index, so IndexInRow counts
                // spaces as positions.
                if (string.IsNullOrWhiteSpace(elementText)) { index++; continue; }
                // Each glyph gets its own layout with an oversized box, so its outline starts at
                // the element's own origin. The X taken from the row layout then places it within
                // the row.
                var glyph = RetireLayout(new CanvasTextLayout(d, elementText, format, 100000, 10000));
                glyphs.Add(new MvGlyph
                {
                    Text = elementText,
                    Geometry = CanvasGeometry.CreateText(glyph),
                    X = xShift + (float)bounds.X,
                    Y = row * rowHeight,
                    Width = (float)Math.Max(1, bounds.Width),
                    Height = rowHeight,
                    Row = row,
                    IndexInRow = index++,
                    Class = WorldMvLyricsCatalog.ClassOf(elementText),
                    Vertical = WorldMvLyricsCatalog.VerticalRoleOf(elementText)
                });
                // Once MaxCharacters glyphs exist, the rest of the row and every later row are
                // dropped.
                if (glyphs.Count >= MaxCharacters) break;
            }

            if (glyphs.Count >= MaxCharacters) break;
        }

        // BlockHeight is rowHeight times the row count, using the final, possibly enlarged
        // rowHeight.
        return new MvText
        {
            Text = text,
            FontKey = fontKey,
            AreaWidth = area.Width,
            AreaHeight = area.Height,
            FontSize = size,
            RowCount = rows.Length,
            RowHeight = rowHeight,
            BlockWidth = blockWidth,
            BlockHeight = rowHeight * rows.Length,
            Glyphs = glyphs.ToArray(),
            FirstSeenSeconds = firstSeenSeconds,
            TouchedMs = unixNowMs
        };
    }

    /// <summary>
    /// Splits on '\n', trims each piece, skips blank pieces and keeps at most the first four rows.
    /// If nothing remains, the text is whitespace only and a single " " row is returned, so callers
    /// never get an empty array.
    /// </summary>
    private static string[] SplitRows(string text)
    {
        var rows = new List<string>(4);
        foreach (var raw in text.Split('\n'))
        {
            var row = raw.Trim();
            if (row.Length == 0) continue;
            rows.Add(row);
            if (rows.Count >= 4) break;
        }

        if (rows.Count == 0) rows.Add(text.Trim().Length == 0 ? " " : text.Trim());
        return rows.ToArray();
    }

    /// <summary>
    /// Bisects for nine rounds between 8 and a target of 74% of the per-row height, clamped to
    /// 14–220. For a 300-high area with two rows the target is 150 × 0.74 = 111. A candidate fits
    /// when the widest row is at most 94% of the area width and the summed row heights, each at
    /// least 1.24 × candidate, are at most 98% of its height. Only a fitting candidate raises lo,
    /// so the result is the largest fitting size found, or 8 when nothing fits.
    /// </summary>
    private float FitFontSize(CanvasDrawingSession d, WorldMvLyricsItemState item, string[] rows, Rect area,
        string resolvedFontSpec)
    {
        var target = (float)Math.Clamp(area.Height / rows.Length * 0.74, 14, 220);
        float lo = 8;
        float hi = target;
        var maxWidth = area.Width * 0.94;
        var maxHeight = area.Height * 0.98;
        for (var i = 0; i < 9; i++)
        {
            var candidate = (lo + hi) / 2f;
            // Measurements use the bucketed size that SharedTextFormat picks, not the exact
            // candidate.
            var format = SharedTextFormat(d, item, candidate, resolvedFontSpec);
            double blockWidth = 0;
            double blockHeight = 0;
            foreach (var row in rows)
            {
                var layout = RowLayout(d, row, format);
                blockWidth = Math.Max(blockWidth, layout.LayoutBounds.Width);
                blockHeight += Math.Max(layout.LayoutBounds.Height, candidate * 1.24);
            }

            if (blockWidth <= maxWidth && blockHeight <= maxHeight) lo = candidate;
            else hi = candidate;
        }

        return Math.Max(8, lo);
    }

    private CanvasTextFormat SharedTextFormat(CanvasDrawingSession d, WorldMvLyricsItemState item,
        float size, string resolvedFontSpec)
    {
        // Rounds the size to the nearest multiple of TextFormatSizeStep, with at least one step.
        // Nearby sizes therefore share one pooled format instead of creating a new one.
        var bucket = Math.Max(TextFormatSizeStep,
            MathF.Round(size / TextFormatSizeStep) * TextFormatSizeStep);
        // Pooled instances are also handed out by NextLineFormat, which switches them to centered,
        // wrapping text. The reset returns them to left, top and no-wrap before row layouts use
        // them.
        return ResetTextFormat(PooledFormat(d, item, bucket, resolvedFontSpec));
    }

    /// <summary>
    /// The pool key is the font spec, the bucketed size, a weight and a style. Weights other than
    /// SemiBold and Bold map to Normal, and styles other than Italic map to Normal.
    /// </summary>
    private CanvasTextFormat PooledFormat(CanvasDrawingSession d, WorldMvLyricsItemState item,
        float size, string resolvedFontSpec)
        => textFormats.Get(d, resolvedFontSpec, size,
            item.FontWeight switch
            {
                WorldItemFontWeight.SemiBold => global::Microsoft.UI.Text.FontWeights.SemiBold,
                WorldItemFontWeight.Bold => global::Microsoft.UI.Text.FontWeights.Bold,
                _ => global::Microsoft.UI.Text.FontWeights.Normal
            },
            item.FontStyle == WorldItemFontStyle.Italic ? FontStyle.Italic : FontStyle.Normal);

    private static CanvasTextFormat ResetTextFormat(CanvasTextFormat format)
    {
        format.HorizontalAlignment = global::Microsoft.Graphics.Canvas.Text.CanvasHorizontalAlignment.Left;
        format.VerticalAlignment = global::Microsoft.Graphics.Canvas.Text.CanvasVerticalAlignment.Top;
        format.WordWrapping = global::Microsoft.Graphics.Canvas.Text.CanvasWordWrapping.NoWrap;
        return format;
    }

    /// <summary>
    /// Queues the layout for DisposeRetired and hands it back. Every layout made in this code goes
    /// through here, so none should be kept past that flush.
    /// </summary>
    private CanvasTextLayout RetireLayout(CanvasTextLayout layout)
    {
        retiredLayouts.Add(layout);
        return layout;
    }

    private CanvasTextLayout RowLayout(CanvasDrawingSession d, string row, CanvasTextFormat format)
    {
        var layout = RetireLayout(new CanvasTextLayout(d, row, format, 100000, 10000));
        // Glyph layouts are built one element at a time and cannot form ligatures, so the row is
        // measured without them to keep each element's region matching its own outline.
        layout.SetTypography(0, row.Length, NoLigatures);
        return layout;
    }

    /// <summary>
    /// Built once on first use and shared by every row layout; Dispose releases it.
    /// </summary>
    private CanvasTypography NoLigatures
    {
        get
        {
            if (noLigatures is not null) return noLigatures;
            var typography = new CanvasTypography();
            typography.AddFeature(CanvasTypographyFeatureName.StandardLigatures, 0);
            typography.AddFeature(CanvasTypographyFeatureName.ContextualLigatures, 0);
            typography.AddFeature(CanvasTypographyFeatureName.DiscretionaryLigatures, 0);
            typography.AddFeature(CanvasTypographyFeatureName.HistoricalLigatures, 0);
            return noLigatures = typography;
        }
    }


    private void ClearTextFormatCache() => textFormats.Clear();

    /// <summary>
    /// Draws from the same pool as SharedTextFormat but leaves the instance centered and wrapping.
    /// Any later SharedTextFormat call on that instance resets it.
    /// </summary>
    private CanvasTextFormat NextLineFormat(CanvasDrawingSession d, WorldMvLyricsItemState item, float size, string family)
    {
        var format = PooledFormat(d, item, size, ResolveFontSpec(item, family));
        format.HorizontalAlignment = global::Microsoft.Graphics.Canvas.Text.CanvasHorizontalAlignment.Center;
        format.VerticalAlignment = global::Microsoft.Graphics.Canvas.Text.CanvasVerticalAlignment.Center;
        format.WordWrapping = global::Microsoft.Graphics.Canvas.Text.CanvasWordWrapping.Wrap;
        return format;
    }

    private static string ResolveFontSpec(WorldMvLyricsItemState item)
    {
        return ResolveFontSpec(item, item.EffectiveFontFamily);
    }

    private static string ResolveFontSpec(WorldMvLyricsItemState item, string family)
    {
        return AppFonts.Win2DFamilyOf(family, FontWeightValue(item));
    }

    /// <summary>
    /// Keeps one fade record per item id and drops it when the backdrop is off. At 256 records the
    /// whole map is cleared, and every item restarts its fade from the current time.
    /// </summary>
    private void DrawSongBackdrop(CanvasDrawingSession drawing, WorldMvLyricsItemState item, Rect rect,
        bool localPlaybackActive, long unixNowMs)
    {
        if (!item.SongBackdrop) { backdropFades.Remove(item.ItemId); return; }
        if (!backdropFades.TryGetValue(item.ItemId, out var fade))
        {
            if (backdropFades.Count >= 256) backdropFades.Clear();
            fade = backdropFades[item.ItemId] = new BackdropFade { LastMs = unixNowMs };
        }

        // Advances the level by the seconds since this item's previous call. For a new record that
        // gap is zero.
        fade.Level = WorldMvLyricsBackdrop.Step(fade.Level, item.IsSongPlaying(localPlaybackActive),
            (unixNowMs - fade.LastMs) / 1000.0);
        fade.LastMs = unixNowMs;
        var opacity = WorldMvLyricsBackdrop.Opacity(fade.Level);
        // The level and timestamp are updated before this early return, so a hidden backdrop still
        // fades correctly.
        if (opacity <= 0 || item.SongBackdropColor.A == 0) return;
        // The corner radius is 6% of the shorter side, clamped to 4–24; a 200×100 rect gets 6.
        var radius = (float)Math.Clamp(Math.Min(rect.Width, rect.Height) * 0.06, 4, 24);
        drawing.FillRoundedRectangle(rect, radius, radius, Alpha(ToColor(item.SongBackdropColor), opacity));
    }

    /// <summary>
    /// Latches and next-line fonts are dropped even when the item has no cached text.
    /// </summary>
    private void Forget(string itemId)
    {
        stagingLatches.Remove(itemId);
        nextLineFonts.Remove(itemId);
        if (!cache.Remove(itemId, out var removed)) return;
        Retire(removed);
    }

    /// <summary>
    /// Runs at most once per CacheLifetimeMs. Expired keys are gathered first because Forget
    /// removes entries from the dictionary being enumerated.
    /// </summary>
    private void Purge(long unixNowMs)
    {
        if (unixNowMs - lastPurgeMs < CacheLifetimeMs) return;
        lastPurgeMs = unixNowMs;
        List<string>? expired = null;
        foreach (var pair in cache)
        {
            if (unixNowMs - pair.Value.TouchedMs >= CacheLifetimeMs)
                (expired ??= new List<string>()).Add(pair.Key);
        }

        if (expired is null) return;
        foreach (var key in expired) Forget(key);
    }

    /// <summary>
    /// Retires every cached text before clearing, so each one's disposal still follows the
    /// frameActive rule.
    /// </summary>
    private void DropCache()
    {
        foreach (var text in cache.Values) Retire(text);
        cache.Clear();
        ForgetPreviews();
    }

    /// <summary>
    /// Walks the Previous chain recursively and unlinks each link before retiring it. The counter
    /// therefore counts every text in the chain, and each is either queued during a frame or
    /// disposed immediately.
    /// </summary>
    private void Retire(MvText text)
    {
        if (text.Previous is not null)
        {
            var old = text.Previous;
            text.Previous = null;
            Retire(old);
        }
        retiredTextCount++;
        if (frameActive) retiredTexts.Add(text);
        else text.Dispose();
    }

    private void Retire(CanvasTextFormat format)
    {
        retiredFormatCount++;
        if (frameActive) retiredFormats.Add(format);
        else format.Dispose();
    }

    /// <summary>
    /// Each disposal swallows its own exception, so one failure cannot stop the rest of the queues
    /// from being freed and cleared.
    /// </summary>
    private void DisposeRetired()
    {
        foreach (var text in retiredTexts)
        {
            try { text.Dispose(); } catch { }
        }
        retiredTexts.Clear();
        foreach (var layout in retiredLayouts)
        {
            try { layout.Dispose(); } catch { }
        }
        retiredLayouts.Clear();
        foreach (var format in retiredFormats)
        {
            try { format.Dispose(); } catch { }
        }
        retiredFormats.Clear();
        foreach (var shape in retiredShapes)
        {
            try { shape.Dispose(); } catch { }
        }
        retiredShapes.Clear();
    }

    internal string DiagnosticSummary()
    {
        var glyphs = 0;
        // Counts glyphs across all cached texts; the other figures are counters kept by the
        // renderer, the format pool and the clipper.
        foreach (var text in cache.Values) glyphs += text.Glyphs.Length;
        return $"mvEntries={cache.Count} mvGlyphs={glyphs} mvFormats={textFormats.Count} " +
               $"mvHit={cacheHitCount} mvMiss={cacheMissCount} mvBuild={LayoutBuildCount} " +
               $"mvFormatHit={textFormats.HitCount} mvFormatMiss={textFormats.CreateCount} " +
               $"mvFormatOffThread={textFormats.OffThreadCount} mvFormatOffThreadMaxMs={textFormats.OffThreadMaxMs:0.0} " +
               $"mvTextRetired={retiredTextCount} mvFormatRetired={retiredFormatCount} " +
               $"mvClipDirect={clipper.DirectCount} mvClipLayer={clipper.LayerCount}";
    }

    public void Dispose()
    {
        // Clearing frameActive first makes the retire calls below dispose at once. DisposeRetired
        // then flushes whatever earlier frames left queued.
        frameActive = false;
        DropCache();
        ClearTextFormatCache();
        RetireStockShapes();
        DisposeRetired();
        cacheDevice = null;
        roundStroke?.Dispose();
        roundStroke = null;
        noLigatures?.Dispose();
        noLigatures = null;
    }

    /// <summary>
    /// Returns an empty list for an uncached id, otherwise a fresh list of each glyph's text, X,
    /// width and row.
    /// </summary>
    internal IReadOnlyList<(string Text, float X, float Width, int Row)> GlyphLayoutOf(string itemId)
    {
        if (!cache.TryGetValue(itemId, out var text))
            return Array.Empty<(string, float, float, int)>();
        var result = new List<(string, float, float, int)>(text.Glyphs.Length);
        foreach (var glyph in text.Glyphs)
            result.Add((glyph.Text, glyph.X, glyph.Width, glyph.Row));
        return result;
    }

    /// <summary>
    /// Created on first use and shared by every round line; Dispose releases it.
    /// </summary>
    private CanvasStrokeStyle RoundStroke => roundStroke ??= new CanvasStrokeStyle
    {
        StartCap = CanvasCapStyle.Round,
        EndCap = CanvasCapStyle.Round,
        LineJoin = CanvasLineJoin.Round
    };

    /// <summary>
    /// Queues both shapes, then frees the queue immediately unless a frame is running; in that case
    /// DisposeRetired frees it later.
    /// </summary>
    private void RetireStockShapes()
    {
        if (stockStar is not null) retiredShapes.Add(stockStar);
        if (stockTriangle is not null) retiredShapes.Add(stockTriangle);
        stockStar = null;
        stockTriangle = null;
        if (frameActive) return;
        foreach (var shape in retiredShapes)
        {
            try { shape.Dispose(); } catch { }
        }
        retiredShapes.Clear();
    }

    /// <summary>
    /// Returns false without a device, and the fill helpers then draw nothing. The star has four
    /// tips at unit distance with inner points at 0.17, centered on the origin. The triangle is the
    /// unit right triangle that FillTriangle maps onto any three points.
    /// </summary>
    private bool EnsureStockShapes()
    {
        if (stockStar is not null && stockTriangle is not null) return true;
        if (cacheDevice is null) return false;
        stockStar ??= CanvasGeometry.CreatePolygon(cacheDevice, new[]
        {
            new Vector2(0f, -1f), new Vector2(0.17f, -0.17f), new Vector2(1f, 0f), new Vector2(0.17f, 0.17f),
            new Vector2(0f, 1f), new Vector2(-0.17f, 0.17f), new Vector2(-1f, 0f), new Vector2(-0.17f, -0.17f)
        });
        stockTriangle ??= CanvasGeometry.CreatePolygon(cacheDevice, new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f)
        });
        return true;
    }

    private static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    private static float Frac(float value) => value - MathF.Floor(value);

    /// <summary>
    /// Cubic ease-in-out: p = 0.25 gives 4 × 0.25³ = 0.0625, and p = 0.75 gives 1 − 0.5³ / 2 =
    /// 0.9375.
    /// </summary>
    private static float EaseInOut(float p)
    {
        p = Clamp01(p);
        return p < 0.5f ? 4f * p * p * p : 1f - MathF.Pow(-2f * p + 2f, 3f) / 2f;
    }

    private static Windows.UI.Color Land(in MvScene s, float k, float span, Windows.UI.Color baseColor)
    {
        // Brief accent land, then decay back to the line color.
        var tint = Math.Min(span, 0.15f);
        // With span 0.4, tint is 0.15, so k = 0.25 blends halfway: (0.25 − 0.15) / 0.2 = 0.5.
        return k < tint ? s.Accent : Blend(s.Accent, baseColor, (k - tint) / 0.2f);
    }

    /// <summary>
    /// Uses the scene's beat phase when it is non-negative; otherwise it assumes two beats per
    /// second from Elapsed. The pulse is 1 at the beat and decays as the phase grows; phase 0.5
    /// with sharpness 2 gives 0.25.
    /// </summary>
    private static float BeatPulseOf(in MvScene s, float sharpness)
    {
        var phase = s.BeatPhase >= 0 ? s.BeatPhase : Frac(s.Elapsed * 2f);
        return MathF.Pow(1f - phase, sharpness);
    }

    /// <summary>
    /// Uses Rec. 709 luma weights and returns 0–1 for 8-bit channels.
    /// </summary>
    private static float Luminance(Windows.UI.Color c) => (0.2126f * c.R + 0.7152f * c.G + 0.0722f * c.B) / 255f;

    private static (float X, float Y, float W, float H) AreaOf(in MvScene s)
        => ((float)s.Area.X, (float)s.Area.Y, (float)s.Area.Width, (float)s.Area.Height);
    private static float CenterX(in MvScene s, in MvGlyph g) => s.OriginX + g.X + g.Width / 2f;
    private static float CenterY(in MvScene s, in MvGlyph g) => s.OriginY + g.Y + g.Height / 2f;

    /// <summary>
    /// Joins the boxes of glyphs a through b inclusive, clamped to the array. When no glyph is
    /// visited, first stays above right and a 1×1 box at the scene origin is returned.
    /// </summary>
    private static (float X, float Y, float W, float H) BoundsOf(in MvScene s, MvText t, int a, int b)
    {
        var first = float.MaxValue;
        var top = float.MaxValue;
        var right = float.MinValue;
        var bottom = float.MinValue;
        for (var i = Math.Max(0, a); i <= b && i < t.Glyphs.Length; i++)
        {
            ref readonly var g = ref t.Glyphs[i];
            first = Math.Min(first, s.OriginX + g.X);
            right = Math.Max(right, s.OriginX + g.X + g.Width);
            top = Math.Min(top, s.OriginY + g.Y);
            bottom = Math.Max(bottom, s.OriginY + g.Y + g.Height);
        }

        if (first > right) return (s.OriginX, s.OriginY, 1, 1);
        return (first, top, right - first, bottom - top);
    }

    // Draw one glyph moved to a live center.
    private static void DrawGlyphAt(CanvasDrawingSession d, in MvGlyph glyph, in MvScene s,
        float cx, float cy, float sx, float sy, float rotation, float alpha, Windows.UI.Color fill,
        float stroke = -1f)
    {
        // Skips nearly invisible alpha and zero scale. A negative stroke means the scene's outline
        // width is used.
        if (alpha <= 0.004f || MathF.Abs(sx) < 0.0001f || MathF.Abs(sy) < 0.0001f) return;
        var baseX = s.OriginX + glyph.X + glyph.Width / 2f;
        var baseY = s.OriginY + glyph.Y + glyph.Height / 2f;
        var topX = s.OriginX + glyph.X;
        var topY = s.OriginY + glyph.Y;
        var width = stroke < 0 ? s.OutlineWidth : stroke;
        // With no scale or rotation, the glyph is only shifted by the gap between its resting
        // center and the target center.
        if (sx == 1f && sy == 1f && rotation == 0f)
        {
            PaintWith(d, in glyph, topX + cx - baseX, topY + cy - baseY, alpha, fill, s.Outline, width);
            return;
        }

        var saved = d.Transform;
        // Moves the resting center to the origin, scales, rotates, moves it to (cx, cy) and then
        // applies the caller's transform. The saved transform is restored afterward.
        d.Transform = Matrix3x2.CreateTranslation(-baseX, -baseY) *
                      Matrix3x2.CreateScale(sx, sy) *
                      Matrix3x2.CreateRotation(rotation) *
                      Matrix3x2.CreateTranslation(cx, cy) * saved;

        PaintWith(d, in glyph, topX, topY, alpha, fill, s.Outline, width);
        d.Transform = saved;
    }

    private static void StrokeGlyphAt(CanvasDrawingSession d, in MvGlyph glyph, in MvScene s,
        float cx, float cy, float scale, Windows.UI.Color color, float width, CanvasStrokeStyle? style = null)
    {
        if (color.A == 0 || scale <= 0.0001f) return;
        var baseX = s.OriginX + glyph.X + glyph.Width / 2f;
        var baseY = s.OriginY + glyph.Y + glyph.Height / 2f;
        var saved = d.Transform;
        // Dividing the stroke width by scale keeps the on-screen line width fixed: scale 2 with
        // width 3 draws 1.5 in local units, which shows as 3.
        d.Transform = Matrix3x2.CreateTranslation(-baseX, -baseY) *
                      Matrix3x2.CreateScale(scale) *
                      Matrix3x2.CreateTranslation(cx, cy) * saved;
        if (style is not null)
            d.DrawGeometry(glyph.Geometry, s.OriginX + glyph.X, s.OriginY + glyph.Y, color, width / scale, style);
        else
            d.DrawGeometry(glyph.Geometry, s.OriginX + glyph.X, s.OriginY + glyph.Y, color, width / scale);
        d.Transform = saved;
    }

    private static void PaintWith(CanvasDrawingSession d, in MvGlyph glyph, float x, float y, float alpha,
        Windows.UI.Color fill, Windows.UI.Color outline, float outlineWidth)
    {
        if (alpha <= 0.004f) return;
        // The outline is drawn first, so the fill covers its inner half and only the outer half
        // shows.
        if (outlineWidth > 0) d.DrawGeometry(glyph.Geometry, x, y, Alpha(outline, alpha), outlineWidth);
        d.FillGeometry(glyph.Geometry, x, y, Alpha(fill, alpha));
    }

    private void Line(CanvasDrawingSession d, float x0, float y0, float x1, float y1,
        Windows.UI.Color color, float width, bool round = false)
    {
        if (color.A == 0 || width <= 0) return;
        if (round)
        {
            d.DrawLine(x0, y0, x1, y1, color, width, RoundStroke);
            return;
        }
        d.DrawLine(x0, y0, x1, y1, color, width);
    }

    private void Polyline(CanvasDrawingSession d, ReadOnlySpan<Vector2> points, Windows.UI.Color color, float width)
    {
        if (points.Length < 2 || color.A == 0) return;
        // Only lines at alpha 240 or more get round caps. With translucent colors, caps
        // overlapping at shared points would blend twice and show darker dots.
        var round = color.A >= 240;
        for (var i = 1; i < points.Length; i++)
            Line(d, points[i - 1].X, points[i - 1].Y, points[i].X, points[i].Y, color, width, round);
    }

    private void FillStar(CanvasDrawingSession d, float x, float y, float size, float rotation, Windows.UI.Color color)
    {
        if (color.A == 0 || size <= 0.01f || !EnsureStockShapes()) return;
        var saved = d.Transform;
        // Scales the unit star to size, rotates it, then moves it to (x, y) under the caller's
        // transform.
        d.Transform = Matrix3x2.CreateScale(size) * Matrix3x2.CreateRotation(rotation) *
                      Matrix3x2.CreateTranslation(x, y) * saved;
        d.FillGeometry(stockStar!, color);
        d.Transform = saved;
    }

    private void FillTriangle(CanvasDrawingSession d, Vector2 p0, Vector2 p1, Vector2 p2, Windows.UI.Color color)
    {
        if (color.A == 0 || !EnsureStockShapes()) return;
        var saved = d.Transform;
        // This affine map sends the unit triangle's (0,0) to p0, (1,0) to p1 and (0,1) to p2.
        d.Transform = new Matrix3x2(p1.X - p0.X, p1.Y - p0.Y, p2.X - p0.X, p2.Y - p0.Y, p0.X, p0.Y) * saved;
        d.FillGeometry(stockTriangle!, color);
        d.Transform = saved;
    }

    /// <summary>
    /// Scales by k about (cx, cy), which stays fixed.
    /// </summary>
    private static Matrix3x2 FitAround(float cx, float cy, float k)
        => Matrix3x2.CreateTranslation(-cx, -cy) * Matrix3x2.CreateScale(k) * Matrix3x2.CreateTranslation(cx, cy);

    // A case switch backward would paint the old text with the new one's noise seed — a layout flash.
    private static MvScene PreviousScene(MvText previous, in MvScene current, float elapsed)
    {
        var area = current.Area;
        // Centers the previous block in the current area: a 400-wide area with a 300-wide block
        // puts OriginX at area.X + 50. It keeps the previous font size and uses unit factors.
        return new MvScene(area, current.SpaceBelow,
            (float)(area.X + (area.Width - previous.BlockWidth) / 2.0),
            (float)(area.Y + (area.Height - previous.BlockHeight) / 2.0),
            previous.BlockWidth, previous.BlockHeight, previous.FontSize, 1f, 1f, 1f, elapsed,
            current.Text, current.Accent, current.Outline, current.OutlineWidth, previous.LastSeed,
            current.BeatPhase, current.BeatSeconds);
    }

    // An effect past its end leaves the line blank, so the next line enters with no exit. Paint the
    // line once, at its end-of-exit look, from the layout retained by its last scene.
    private void DrawCarriedExit(CanvasDrawingSession d, WorldMvLyricsEffect effect,
        MvText previous, in MvScene s)
    {
        // Only Shatter, ParticleGather, PageTurn and Crumble have a carried exit; any other effect
        // draws nothing here.
        if (previous.Glyphs.Length == 0) return;
        switch (effect)
        {
            case WorldMvLyricsEffect.Shatter: ShatterExit(d, previous, in s); break;
            case WorldMvLyricsEffect.ParticleGather: ParticleExit(d, previous, in s); break;
            case WorldMvLyricsEffect.PageTurn: PageTurnExit(d, previous, in s); break;
            case WorldMvLyricsEffect.Crumble: Crumble(d, previous, in s, s.Elapsed, true); break;
        }
    }
}
