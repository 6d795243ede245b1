/*
 * Builds, caches and retires the Win2D resources the scene renderer uses for shapes, lines,
 * gradients, picture outlines, Spout frames and text layouts. BeginTextLayoutFrame advances a
 * frame counter and clears device-bound caches when the device or font generation changes. The
 * drawing helpers then look up cached geometry, brushes and layouts and stamp them with the
 * current frame. EndTextLayoutFrame drops entries unused for more than 900 frames. Discarded
 * resources are not disposed where they are replaced; they are queued in retiredDrawResources and
 * disposed together by DisposeRetiredDrawResources, which EndTextLayoutFrame calls after trimming.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

internal sealed partial class WorldSceneRenderer : IDisposable
{
    /// <summary>
    /// Builds a three-point polygon inside the box, with the apex ratio clamped to 0..1 to place
    /// the tip along one edge; for example x=0, width=100, apex 0.25 on the default arm puts the
    /// tip at (25, y) over a base along the bottom edge, Down puts it on the bottom edge, and Left
    /// and Right put it on the left and right edges at height*apex; any direction value not listed
    /// falls to the default arm.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Cached and retired shape geometries are disposed with the layer/renderer.")]
    private static CanvasGeometry CreateTriangleGeometry(ICanvasResourceCreator drawing, WorldShapeItemState shape, float x, float y, float width, float height)
    {
        var apex = Math.Clamp(shape.TriangleApexRatio, 0f, 1f);
        Vector2[] points = shape.TriangleDirection switch
        {
            WorldShapeTriangleDirection.Down => [new(x, y), new(x + width, y), new(x + width * apex, y + height)],
            WorldShapeTriangleDirection.Left => [new(x, y + height * apex), new(x + width, y + height), new(x + width, y)],
            WorldShapeTriangleDirection.Right => [new(x, y), new(x, y + height), new(x + width, y + height * apex)],
            _ => [new(x + width * apex, y), new(x + width, y + height), new(x, y + height)],
        };
        return CanvasGeometry.CreatePolygon(drawing, points);
    }
    private void FillShapeGeometry(
        CanvasDrawingSession drawing,
        ShapeItemResources resources,
        CanvasGeometry geometry,
        WorldShapeItemState shape,
        Rect brushRect)
    {
        if (!shape.FillEnabled) return;
        // Linear and radial gradients use the item's cached gradient brush sized to brushRect,
        // which can differ from the geometry's bounds; every other gradient kind fills with the
        // solid fill color.
        if (shape.Gradient is WorldShapeGradientKind.Linear or WorldShapeGradientKind.Radial)
            drawing.FillGeometry(geometry, ShapeGradientBrush(drawing, resources, shape, brushRect));
        else
            drawing.FillGeometry(geometry, ToColor(shape.FillColor));
    }

    private void DrawShapeLine(
        CanvasDrawingSession drawing,
        ShapeItemResources resources,
        WorldShapeItemState shape,
        Rect rect)
    {
        // The fill stroke is held to 1..64 pixels, whatever thickness the shape stores.
        var thickness = Math.Clamp(shape.LineThickness, 1f, 64f);
        // A border only counts when it is enabled and its color has non-zero alpha; otherwise it
        // contributes zero width.
        var borderThickness = shape.BorderEnabled && shape.BorderColor.A > 0
            ? shape.BorderThickness : 0f;
        if (!shape.FillEnabled && borderThickness <= 0f) return;

        // With fill on, the border stroke is the fill width plus the border on both sides, so
        // thickness 10 and border 2 give a 14-wide stroke with 2 pixels showing on each side; with
        // fill off, only the border stroke is drawn, at the border width.
        var lineThickness = shape.FillEnabled ? thickness + borderThickness * 2f : borderThickness;
        var halfThickness = lineThickness / 2f;
        var left = (float)rect.Left;
        var top = (float)rect.Top;
        var right = (float)rect.Right;
        var bottom = (float)rect.Bottom;
        // The default arm draws along the top edge, which covers the top pattern and any unlisted
        // value.
        var (start, end) = shape.LinePattern switch
        {
            WorldShapeLinePattern.Bottom => (new Vector2(left, bottom), new Vector2(right, bottom)),
            WorldShapeLinePattern.Right => (new Vector2(right, top), new Vector2(right, bottom)),
            WorldShapeLinePattern.Left => (new Vector2(left, top), new Vector2(left, bottom)),
            WorldShapeLinePattern.TopLeftToBottomRight => (new Vector2(left, top), new Vector2(right, bottom)),
            WorldShapeLinePattern.BottomLeftToTopRight => (new Vector2(left, bottom), new Vector2(right, top)),
            _ => (new Vector2(left, top), new Vector2(right, top)),
        };
        // Keep both line caps inside the requested rectangle.
        var delta = end - start;
        var length = delta.Length();
        // A zero-length line, from an empty rectangle, skips the inset to avoid dividing by zero.
        if (length > 0f)
        {
            // The inset is half the stroke width, capped at half the length so the two ends meet
            // at the midpoint instead of crossing; a 100-long line with a 14-wide stroke is moved
            // in 7 at each end, leaving 86.
            var inset = delta / length * Math.Min(halfThickness, length / 2f);
            start += inset;
            end -= inset;
        }
        // The border is a wider stroke on the same path, drawn beneath the fill.
        if (borderThickness > 0f)
            drawing.DrawLine(start, end, ToColor(shape.BorderColor), lineThickness);
        // Without fill the border stroke is the whole line; otherwise the fill stroke is drawn
        // over it.
        if (!shape.FillEnabled) return;

        if (shape.Gradient is WorldShapeGradientKind.Linear or WorldShapeGradientKind.Radial)
            drawing.DrawLine(start, end, ShapeGradientBrush(drawing, resources, shape, rect), thickness);
        else
            drawing.DrawLine(start, end, ToColor(shape.FillColor), thickness);
    }

    /// <summary>
    /// Converts the angle from degrees and projects the box onto that direction so the gradient
    /// spans the box edge to edge: at 0° on a 200-wide box the half length is 100 and the points
    /// lie on the left and right edges, and at 45° on a 100x100 box the half length is about 70.7,
    /// reaching the corners.
    /// </summary>
    private static (Vector2 Start, Vector2 End) LinearGradientPoints(WorldShapeItemState shape, Rect rect)
    {
        var angle = shape.GradientAngle * MathF.PI / 180f;
        var direction = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
        var center = new Vector2((float)(rect.X + rect.Width / 2), (float)(rect.Y + rect.Height / 2));
        var halfLength = (MathF.Abs(direction.X) * (float)rect.Width
            + MathF.Abs(direction.Y) * (float)rect.Height) / 2f;
        return (center - direction * halfLength, center + direction * halfLength);
    }

    /// <summary>
    /// Radii are half the box size, kept at least 1 so a zero-sized box still yields a usable
    /// radial brush.
    /// </summary>
    private static (Vector2 Center, Vector2 Radius) RadialGradientShape(Rect rect)
    {
        var center = new Vector2((float)(rect.X + rect.Width / 2), (float)(rect.Y + rect.Height / 2));
        var radius = new Vector2(
            Math.Max(1f, (float)rect.Width / 2f),
            Math.Max(1f, (float)rect.Height / 2f));
        return (center, radius);
    }

    /// <summary>
    /// Picture geometry is cached by item id, shape and size but not position, so a picture that
    /// only moves reuses its geometry through a translation instead of a rebuild; a cached origin
    /// of (10,20) and a new one of (15,20) translate by (5,0).
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Cached geometry is disposed by RetireShape.")]
    private CanvasGeometry PictureGeometry(
        CanvasDrawingSession drawing,
        string itemId,
        WorldPictureShape shape,
        Rect rect)
    {
        var key = new ShapeKey(itemId, shape, rect.Width, rect.Height);
        if (shapeCache.TryGetValue(key, out var cached))
        {
            // Hits stamp the current frame so TrimShapeCache keeps the entry alive.
            shapeHitCount++;
            cached.LastUsedFrame = textLayoutFrame;
            if (cached.OriginX == rect.X && cached.OriginY == rect.Y)
                return cached.Geometry;

            // Pictures can move between frames. Translate the cached
            // geometry to the new origin and retire the previous one.
            var moved = cached.Geometry.Transform(
                Matrix3x2.CreateTranslation(
                    (float)(rect.X - cached.OriginX),
                    (float)(rect.Y - cached.OriginY)));
            // The translated copy counts as a creation, and the geometry it replaces is retired
            // for deferred disposal rather than disposed while a drawing session may still be
            // open.
            shapeCreateCount++;
            RetireShape(cached.Geometry);
            cached.Geometry = moved;
            cached.OriginX = rect.X;
            cached.OriginY = rect.Y;
            return moved;
        }
        // A miss builds the geometry at its current origin and records that origin for later
        // moves.
        shapeMissCount++;
        var created = CreatePictureGeometry(drawing, shape, rect);
        shapeCreateCount++;
        shapeCache[key] = new CachedShape
        {
            Geometry = created,
            OriginX = rect.X,
            OriginY = rect.Y,
            LastUsedFrame = textLayoutFrame,
        };
        return created;
    }

    /// <summary>
    /// Counts the retirement and queues the geometry; it stays valid until
    /// DisposeRetiredDrawResources runs.
    /// </summary>
    private void RetireShape(CanvasGeometry geometry)
    {
        shapeRetireCount++;
        retiredDrawResources.Add(geometry);
    }

    // Retire and remove cached picture shapes that have not been used
    // for more than 900 frames.
    private void TrimShapeCache()
    {
        // The per-item and roulette caches are trimmed first, so the early return that follows
        // only skips the picture cache.
        TrimShapeItemCache();
        TrimRouletteCache();
        if (shapeCache.Count == 0) return;
        // Stale keys are gathered first and removed after the loop because a dictionary cannot
        // change while it is enumerated; at frame 1000 an entry last used at 99 (gap 901) goes,
        // while one used at 100 (gap 900) stays.
        List<ShapeKey>? stale = null;
        foreach (var (key, cached) in shapeCache)
            if (textLayoutFrame - cached.LastUsedFrame > 900)
            {
                RetireShape(cached.Geometry);
                (stale ??= []).Add(key);
            }
        if (stale is null) return;
        foreach (var key in stale) shapeCache.Remove(key);
    }

    // Retires every cached shape geometry and brush.
    private void ClearShapeCache()
    {
        // Picture geometries, per-item geometries and brushes, and the roulette cache are all
        // retired, so nothing built on the old device stays cached.
        foreach (var cached in shapeCache.Values)
            RetireShape(cached.Geometry);
        shapeCache.Clear();
        foreach (var resources in shapeItemCache.Values)
            RetireShapeItemResources(resources);
        shapeItemCache.Clear();
        ClearRouletteCache();
    }

    /// <summary>
    /// Resources are created on the device recorded at frame start when there is one, otherwise on
    /// the drawing session itself.
    /// </summary>
    private ICanvasResourceCreator ShapeResourceCreator(CanvasDrawingSession drawing)
        => (ICanvasResourceCreator?)textLayoutDevice ?? drawing;

    /// <summary>
    /// One resource holder per item id is created on first use; stamping the frame here keeps both
    /// its geometry and its brushes alive through TrimShapeItemCache.
    /// </summary>
    private ShapeItemResources ShapeItemResourcesOf(WorldShapeItemState shape)
    {
        if (!shapeItemCache.TryGetValue(shape.ItemId, out var resources))
        {
            resources = new ShapeItemResources();
            shapeItemCache[shape.ItemId] = resources;
        }
        resources.LastUsedFrame = textLayoutFrame;
        return resources;
    }

    [SuppressMessage(
        "Reliability",
        "CA2000:Dispose objects before losing scope",
        Justification = "Cached shape geometry is disposed by RetireShape/RetireShapeItemResources.")]
    private CanvasGeometry ShapeItemGeometry(
        CanvasDrawingSession drawing,
        ShapeItemResources resources,
        WorldShapeItemState shape,
        Rect rect)
    {
        // The key holds position, size and every shape parameter, so any change to one of them
        // rebuilds the geometry, while an unchanged item reuses it every frame.
        var key = new ShapeItemGeometryKey(
            shape.Shape, (float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height,
            shape.CornerRadius, shape.TrapezoidTopRatio, shape.TrapezoidBottomRatio,
            shape.ParallelogramEdgeRatio, shape.ParallelogramParallelEdges,
            shape.ParallelogramSlantDirection, shape.TriangleApexRatio,
            shape.TriangleDirection);
        if (resources.Geometry is not null && resources.GeometryKey == key)
            return resources.Geometry;
        var geometry = CreateShapeGeometry(ShapeResourceCreator(drawing), shape, rect);
        shapeItemGeometryCreateCount++;
        // The old geometry is retired only after its replacement exists and is swapped into the
        // holder.
        if (resources.Geometry is not null)
            RetireShape(resources.Geometry);
        resources.Geometry = geometry;
        resources.GeometryKey = key;
        return geometry;
    }

    private ICanvasBrush ShapeGradientBrush(
        CanvasDrawingSession drawing,
        ShapeItemResources resources,
        WorldShapeItemState shape,
        Rect rect)
    {
        // Brushes are reused only while both gradient colors are unchanged; a change in position
        // or size just moves the existing brush.
        var familyMatches = resources.BrushFrom == shape.FillColor
            && resources.BrushTo == shape.GradientColor;
        if (shape.Gradient == WorldShapeGradientKind.Linear)
        {
            var (start, end) = LinearGradientPoints(shape, rect);
            // BrushA and BrushB hold the start and end points for a linear brush, or the center
            // and radii for a radial one, and are compared to skip redundant property sets.
            if (resources.LinearBrush is { } brush && familyMatches)
            {
                if (resources.BrushA != start || resources.BrushB != end)
                {
                    brush.StartPoint = start;
                    brush.EndPoint = end;
                    resources.BrushA = start;
                    resources.BrushB = end;
                }
                return brush;
            }
            // Both brush kinds are retired here, so switching an item between linear and radial
            // does not leave the other brush cached.
            RetireShapeItemBrushes(resources);
            brush = new CanvasLinearGradientBrush(ShapeResourceCreator(drawing), ToColor(shape.FillColor), ToColor(shape.GradientColor))
            {
                StartPoint = start,
                EndPoint = end,
            };
            shapeItemBrushCreateCount++;
            resources.LinearBrush = brush;
            resources.BrushFrom = shape.FillColor;
            resources.BrushTo = shape.GradientColor;
            resources.BrushA = start;
            resources.BrushB = end;
            return brush;
        }

        // Every kind other than Linear reaches this radial path; FillShapeGeometry and
        // DrawShapeLine only call in for Linear or Radial.
        var (center, radius) = RadialGradientShape(rect);
        if (resources.RadialBrush is { } radial && familyMatches)
        {
            if (resources.BrushA != center || resources.BrushB != radius)
            {
                radial.Center = center;
                radial.RadiusX = radius.X;
                radial.RadiusY = radius.Y;
                resources.BrushA = center;
                resources.BrushB = radius;
            }
            return radial;
        }
        RetireShapeItemBrushes(resources);
        radial = new CanvasRadialGradientBrush(ShapeResourceCreator(drawing), ToColor(shape.FillColor), ToColor(shape.GradientColor))
        {
            Center = center,
            RadiusX = radius.X,
            RadiusY = radius.Y,
        };
        shapeItemBrushCreateCount++;
        resources.RadialBrush = radial;
        resources.BrushFrom = shape.FillColor;
        resources.BrushTo = shape.GradientColor;
        resources.BrushA = center;
        resources.BrushB = radius;
        return radial;
    }

    // Gradient brushes are reused while their colors stay the same; when the
    // colors change the old brushes are retired and new ones created.
    private void RetireShapeItemBrushes(ShapeItemResources resources)
    {
        if (resources.LinearBrush is not null)
            retiredDrawResources.Add(resources.LinearBrush);
        if (resources.RadialBrush is not null)
            retiredDrawResources.Add(resources.RadialBrush);
        resources.LinearBrush = null;
        resources.RadialBrush = null;
    }

    /// <summary>
    /// Used by both trimming and full clears; it nulls the geometry so a later lookup rebuilds it.
    /// </summary>
    private void RetireShapeItemResources(ShapeItemResources resources)
    {
        if (resources.Geometry is not null) RetireShape(resources.Geometry);
        resources.Geometry = null;
        RetireShapeItemBrushes(resources);
    }

    /// <summary>
    /// Applies the same rule of more than 900 unused frames, keyed by item id, and removes keys
    /// after the loop.
    /// </summary>
    private void TrimShapeItemCache()
    {
        if (shapeItemCache.Count == 0) return;
        List<string>? stale = null;
        foreach (var (itemId, resources) in shapeItemCache)
            if (textLayoutFrame - resources.LastUsedFrame > 900)
            {
                RetireShapeItemResources(resources);
                (stale ??= []).Add(itemId);
            }
        if (stale is null) return;
        foreach (var itemId in stale) shapeItemCache.Remove(itemId);
    }

    // Optional Spout receiver set by the owner; the renderer draws its
    // latest frame.
    public WorldSpoutInputs? SpoutInputs { get; set; }

    /// <summary>
    /// With no receiver set this does nothing.
    /// </summary>
    private void RefreshSpoutInputs(CanvasDevice device, WorldSceneModel model, long nowMs)
        => SpoutInputs?.Refresh(device, model, nowMs);

    /// <summary>
    /// Nothing is drawn until a receiver is set, a device has been recorded by BeginTextLayoutFrame
    /// and the receiver has a frame; Layout derives the destination and source rectangles as
    /// four-value tuples from the fit mode and the frame size.
    /// </summary>
    private void DrawSpoutInput(CanvasDrawingSession drawing, WorldSpoutInputItemState item)
    {
        if (SpoutInputs is null || textLayoutDevice is null
            || !SpoutInputs.TryGetFrame(textLayoutDevice, item,
                out var bitmap, out var width, out var height))
            return;
        WorldSpoutInputItemState.Layout(
            item.Fit, item.X, item.Y, item.Width, item.Height, width, height,
            out var destination, out var source);
        // Straight-alpha frames pass through a premultiply effect, Opaque frames through a matrix
        // that forces full alpha, and any other mode draws the bitmap unchanged.
        ICanvasImage image = item.AlphaMode switch
        {
            WorldSpoutAlphaMode.Straight => Premultiplied(bitmap),
            WorldSpoutAlphaMode.Opaque => Opaque(bitmap),
            _ => bitmap,
        };
        drawing.DrawImage(
            image,
            new Rect(destination.Item1, destination.Item2, destination.Item3, destination.Item4),
            new Rect(source.Item1, source.Item2, source.Item3, source.Item4),
            1f,
            CanvasImageInterpolation.Linear);
    }

    /// <summary>
    /// One effect instance is reused across frames, and its source is reassigned only when a
    /// different bitmap instance arrives.
    /// </summary>
    private PremultiplyEffect Premultiplied(CanvasBitmap bitmap)
    {
        spoutPremultiply ??= new PremultiplyEffect();
        if (!ReferenceEquals(spoutPremultiplySource, bitmap))
        {
            spoutPremultiply.Source = bitmap;
            spoutPremultiplySource = bitmap;
        }
        return spoutPremultiply;
    }

    private ColorMatrixEffect Opaque(CanvasBitmap bitmap)
    {
        // The matrix passes red, green and blue through, zeroes the source alpha weight (M44) and
        // adds a constant 1 in the offset row (M54), so every output pixel has alpha 1.
        spoutOpaque ??= new ColorMatrixEffect
        {
            AlphaMode = CanvasAlphaMode.Premultiplied,
            ColorMatrix = new Matrix5x4
            {
                M11 = 1f,
                M22 = 1f,
                M33 = 1f,
                M44 = 0f,
                M54 = 1f,
            },
        };
        if (!ReferenceEquals(spoutOpaqueSource, bitmap))
        {
            spoutOpaque.Source = bitmap;
            spoutOpaqueSource = bitmap;
        }
        return spoutOpaque;
    }

    /// <summary>
    /// Disposes both effects and forgets their last sources, so the next frame rebuilds them and
    /// rebinds their inputs.
    /// </summary>
    private void DisposeSpoutInputEffects()
    {
        spoutPremultiply?.Dispose();
        spoutOpaque?.Dispose();
        spoutPremultiply = null;
        spoutOpaque = null;
        spoutPremultiplySource = null;
        spoutOpaqueSource = null;
    }

    // Whether text clipping goes through a layer.
    internal bool TextClipWithLayer
    {
        get => textClipper.WithLayer;
        set => textClipper.WithLayer = value;
    }

    /// <summary>
    /// Clips that succeed and persist are kept and disposed by the clipper, not by the caller.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Successful persistent clips are cached and disposed by the clipper.")]
    private WorldRectClip BeginTextClip(
        CanvasDrawingSession drawing,
        Rect clip)
        => textClipper.Begin(drawing, clip);

    /// <summary>
    /// The pool is created lazily; the formats it gives up are counted and queued for deferred
    /// disposal instead of being disposed at once.
    /// </summary>
    private Win2DTextFormatPool TextFormats => textFormats ??= new Win2DTextFormatPool(
        format =>
        {
            textFormatRetireCount++;
            retiredDrawResources.Add(format);
        });

    /// <summary>
    /// A new device clears every device-bound cache before being recorded; a font generation change
    /// resets the degrade level and the rejected specs and rebuilds the text caches but leaves
    /// shape caches alone.
    /// </summary>
    private void BeginTextLayoutFrame(CanvasDevice device)
    {
        if (!ReferenceEquals(textLayoutDevice, device))
        {
            ClearTextLayoutCache();
            ClearTextFormatCache();
            clockGlyphMetrics.Clear();
            ClearShapeCache();
            ClearReusedDrawObjects();
            textLayoutDevice = device;
        }

        var fontGeneration = AppFonts.Generation;
        if (textFontGeneration != fontGeneration)
        {
            textFontGeneration = fontGeneration;
            textFontDegradeLevel = 0;
            rejectedTextFontSpecs.Clear();
            ClearTextLayoutCache();
            ClearTextFormatCache();
            clockGlyphMetrics.Clear();
        }
        // Each call advances the frame counter that every LastUsedFrame stamp and the 900-frame
        // tests compare against.
        textLayoutFrame++;
    }

    /// <summary>
    /// Queues the value for deferred disposal and returns it, so a creation expression can be
    /// wrapped inline.
    /// </summary>
    private T Retire<T>(T value) where T : IDisposable
    {
        retiredDrawResources.Add(value);
        return value;
    }

    /// <summary>
    /// Each dispose is wrapped so one failing resource does not stop the rest, and the list is
    /// emptied afterwards.
    /// </summary>
    private void DisposeRetiredDrawResources()
    {
        foreach (var resource in retiredDrawResources)
        {
            try { resource.Dispose(); }
            catch { }
        }
        retiredDrawResources.Clear();
    }

    private void EndTextLayoutFrame()
    {
        // Retire layouts that have not been used for more than 900 frames;
        // a layout used this frame always survives this pass.
        List<TextLayoutKey>? emptyKeys = null;
        foreach (var entry in textLayoutCache)
        {
            var layouts = entry.Value;
            // Walking backwards lets RemoveAt drop entries without skipping the one that shifts
            // into the freed slot.
            for (var index = layouts.Count - 1; index >= 0; index--)
            {
                var cached = layouts[index];
                if (textLayoutFrame - cached.LastUsedFrame <= 900) continue;
                RetireTextLayout(cached.Layout);
                layouts.RemoveAt(index);
            }
            // Keys whose variant lists are now empty are removed after enumeration finishes.
            if (layouts.Count == 0)
                (emptyKeys ??= []).Add(entry.Key);
        }
        if (emptyKeys is not null)
            foreach (var key in emptyKeys) textLayoutCache.Remove(key);
        // Trimming runs before the disposal calls, so resources retired in this pass are disposed
        // in the same pass.
        TrimShapeCache();
        ReleaseIconBrushImage();
        DisposeRetiredTextLayouts();
        DisposeRetiredDrawResources();
    }

    /// <summary>
    /// Builds a descriptor from the sanitized font size and box extents; the key groups variants of
    /// one text element, and the descriptor picks the exact variant; fitWrapped selects the wrapped
    /// fit mode.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Layouts are created once per unique text/wrap key and kept until the renderer retires its cache.")]
    private CanvasTextLayout GetWrappedTextLayout(
        CanvasDrawingSession drawing,
        TextLayoutKey key,
        string value,
        Rect bounds,
        string font,
        float fontSize,
        WorldItemFontWeight weight,
        WorldItemFontStyle style,
        CanvasWordWrapping wrapping = CanvasWordWrapping.Wrap,
        CanvasHorizontalAlignment horizontalAlignment = CanvasHorizontalAlignment.Center,
        CanvasVerticalAlignment verticalAlignment = CanvasVerticalAlignment.Center,
        bool fitWrapped = false)
    {
        var descriptor = new TextLayoutDescriptor(
            value,
            font,
            ResolveItemFontFamily(font, weight),
            SafeFontSize(fontSize),
            weight,
            style,
            wrapping,
            horizontalAlignment,
            verticalAlignment,
            SafeLayoutBoxExtent(bounds.Width, fontSize),
            SafeLayoutBoxExtent(bounds.Height, fontSize),
            fitWrapped ? TextLayoutFitMode.Wrapped : TextLayoutFitMode.None);
        return GetOrCreateTextLayout(drawing, key, descriptor);
    }

    /// <summary>
    /// Produces a centered, non-wrapping layout in single-line fit mode, with desiredSize passed as
    /// the descriptor's font size.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Fitted layouts are cached and explicitly retired.")]
    private CanvasTextLayout GetFittedSingleLineTextLayout(
        CanvasDrawingSession drawing,
        TextLayoutKey key,
        string value,
        Rect bounds,
        string font,
        float desiredSize,
        WorldItemFontWeight weight,
        WorldItemFontStyle style)
    {
        var safeDesiredSize = SafeFontSize(desiredSize);
        var descriptor = new TextLayoutDescriptor(
            value,
            font,
            ResolveItemFontFamily(font, weight),
            safeDesiredSize,
            weight,
            style,
            CanvasWordWrapping.NoWrap,
            CanvasHorizontalAlignment.Center,
            CanvasVerticalAlignment.Center,
            SafeLayoutBoxExtent(bounds.Width, desiredSize),
            SafeLayoutBoxExtent(bounds.Height, desiredSize),
            TextLayoutFitMode.SingleLine);
        return GetOrCreateTextLayout(drawing, key, descriptor);
    }

    /// <summary>
    /// Produces a non-wrapping layout in trimmed fit mode, vertically centered, with the caller's
    /// horizontal alignment.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Trimmed layouts are cached and explicitly retired.")]
    private CanvasTextLayout GetTrimmedSingleLineTextLayout(
        CanvasDrawingSession drawing,
        TextLayoutKey key,
        string value,
        Rect bounds,
        string font,
        float fontSize,
        WorldItemFontWeight weight,
        WorldItemFontStyle style,
        CanvasHorizontalAlignment horizontalAlignment)
    {
        var descriptor = new TextLayoutDescriptor(
            value,
            font,
            ResolveItemFontFamily(font, weight),
            SafeFontSize(fontSize),
            weight,
            style,
            CanvasWordWrapping.NoWrap,
            horizontalAlignment,
            CanvasVerticalAlignment.Center,
            SafeLayoutBoxExtent(bounds.Width, fontSize),
            SafeLayoutBoxExtent(bounds.Height, fontSize),
            TextLayoutFitMode.Trimmed);
        return GetOrCreateTextLayout(drawing, key, descriptor);
    }

    /// <summary>
    /// Each key maps to a small list of variants searched linearly by descriptor; a match is
    /// stamped with the current frame, and a miss normalizes the text with a 4096 limit, builds the
    /// layout through the fallback path and stores it.
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Cached layout is disposed by ClearTextLayoutCache.")]
    private CanvasTextLayout GetOrCreateTextLayout(
        CanvasDrawingSession drawing,
        TextLayoutKey key,
        TextLayoutDescriptor descriptor)
    {
        if (!textLayoutCache.TryGetValue(key, out var entries))
        {
            entries = [];
            textLayoutCache.Add(key, entries);
        }
        else
        {
            CachedTextLayout? matching = null;
            for (var index = 0; index < entries.Count; index++)
            {
                if (entries[index].Descriptor != descriptor) continue;
                matching = entries[index];
                break;
            }
            if (matching is not null)
            {
                textLayoutHitCount++;
                matching.LastUsedFrame = textLayoutFrame;
                return matching.Layout;
            }
        }

        textLayoutMissCount++;
        var normalizedValue = WorldTextSafety.NormalizeForRendering(descriptor.Value, 4096);
        var layout = CreateTextLayoutWithFallback(drawing, normalizedValue, descriptor);
        // With 16 variants already stored, the one with the lowest LastUsedFrame is retired before
        // the new one is added, so the list stays at 16.
        if (entries.Count >= 16)
        {
            // Keep at most 16 variants per key; evict the least recently
            // used one.
            var evicted = entries.MinBy(static value => value.LastUsedFrame)!;
            entries.Remove(evicted);
            RetireTextLayout(evicted.Layout);
        }
        entries.Add(new CachedTextLayout(descriptor, layout, textLayoutFrame));
        return layout;
    }

    /// <summary>
    /// Allows at most two degrade steps; each clears the rejected specs and the text caches so
    /// layouts are rebuilt at the new level, and the call returns false once level 2 is reached.
    /// </summary>
    private bool DegradeTextFonts()
    {
        if (textFontDegradeLevel >= 2) return false;
        textFontDegradeLevel += 1;
        rejectedTextFontSpecs.Clear();
        ClearTextLayoutCache();
        ClearTextFormatCache();
        return true;
    }

    /// <summary>
    /// Builds a diagnostic line with the degrade level, the regular-weight fallback spec and up to
    /// 12 distinct non-empty resolved font specs, compared without regard to case.
    /// </summary>
    private string DescribeTextFonts()
    {
        var specs = textLayoutCache.Values
            .SelectMany(static layouts => layouts)
            .Select(static layout => layout.Descriptor.ResolvedFontSpec)
            .Where(static spec => !string.IsNullOrEmpty(spec))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(12)
            .ToArray();
        return $"degrade={textFontDegradeLevel} fallback={FallbackFontSpec(WorldItemFontWeight.Regular)} " +
               $"specs=[{string.Join(" | ", specs)}]";
    }
}
