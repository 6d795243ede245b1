/*
 * Draws several scene item kinds and produces whole-scene frames. It builds clip shapes for
 * pictures, stretches browser captures into their item rectangles with an optional URL band, and
 * draws buzzers with a lock cross and a popping name plate. It also keeps per-calendar offscreen
 * bitmaps keyed by item id. Render sizes the shared target, refreshes cached surfaces (calendar,
 * voice graph, VRM, dice, Spout, browser) and then draws the scene. RenderForeground draws the
 * same content into its own target without those refreshes. Both wrap drawing in
 * BeginTextLayoutFrame/EndTextLayoutFrame and the lyrics renderer's BeginFrame/EndFrame, closing
 * them in finally.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using System.Globalization;
using System.Numerics;

namespace PribeZa;

internal sealed partial class WorldSceneRenderer : IDisposable
{
    /// <summary>
    /// Returns a geometry filling rect for the given picture shape. Unlisted shapes fall back to a
    /// rounded rectangle whose corner radius is 6% of the shorter side, capped at 18. For example,
    /// 200x100 gives radius 6, while 400x400 gives 24, capped to 18.
    /// </summary>
    private static CanvasGeometry CreatePictureGeometry(
        CanvasDrawingSession drawing,
        WorldPictureShape shape,
        Windows.Foundation.Rect rect)
    {
        var x = (float)rect.X;
        var y = (float)rect.Y;
        var w = (float)rect.Width;
        var h = (float)rect.Height;
        switch (shape)
        {
            case WorldPictureShape.Circle:
                // The radii are half the width and half the height, so a non-square rect yields an
                // oval rather than a circle.
                return CanvasGeometry.CreateEllipse(drawing, x + w / 2, y + h / 2, w / 2, h / 2);
            case WorldPictureShape.Diamond:
            {
                using var path = new CanvasPathBuilder(drawing);
                // The four vertices sit at the midpoints of the top, right, bottom and left edges.
                path.BeginFigure(x + w / 2, y);
                path.AddLine(x + w, y + h / 2);
                path.AddLine(x + w / 2, y + h);
                path.AddLine(x, y + h / 2);
                path.EndFigure(CanvasFigureLoop.Closed);
                return CanvasGeometry.CreatePath(path);
            }
            case WorldPictureShape.Heart:
                return CreateHeartGeometry(drawing, x, y, w, h);
            case WorldPictureShape.Arch:
            {
                // The top is a half ellipse with horizontal radius w/2 and vertical radius
                // archRadius, followed by straight sides down to the bottom edge. For 100x300,
                // archRadius is 50 and the sides run from y+50 to y+300. For 200x100, archRadius
                // is 50 with a horizontal radius of 100, so there are no straight sides.
                var archRadius = Math.Min(h / 2, w / 2);
                using var path = new CanvasPathBuilder(drawing);
                path.BeginFigure(x, y + h);
                path.AddLine(x, y + archRadius);
                // The endpoints are exactly 2*(w/2) apart, so the small clockwise arc is a full
                // half ellipse. In y-down coordinates it bulges upward from the left point to the
                // right one.
                path.AddArc(
                    new Vector2(x + w, y + archRadius),
                    w / 2,
                    archRadius,
                    0,
                    CanvasSweepDirection.Clockwise,
                    CanvasArcSize.Small);
                path.AddLine(x + w, y + h);
                path.EndFigure(CanvasFigureLoop.Closed);
                return CanvasGeometry.CreatePath(path);
            }
            default:
            {
                var radius = Math.Min(Math.Min(w, h) * 0.06f, 18);
                return CanvasGeometry.CreateRoundedRectangle(drawing, rect, radius, radius);
            }
        }
    }

    /// <summary>
    /// P maps unit coordinates (u, v) into the rect. The figure starts at the notch (0.5, 0.26),
    /// runs down the left lobe to the tip at (0.5, 0.97) and back up the right lobe. Control points
    /// at -0.01 and 1.01 lie just outside the rect, and the tip stops at 97% of the height.
    /// </summary>
    private static CanvasGeometry CreateHeartGeometry(
        CanvasDrawingSession drawing,
        float x,
        float y,
        float w,
        float h)
    {
        Vector2 P(float u, float v) => new(x + u * w, y + v * h);
        using var path = new CanvasPathBuilder(drawing);
        path.BeginFigure(P(0.5f, 0.26f));
        path.AddCubicBezier(P(0.44f, 0.06f), P(0.10f, 0.02f), P(0.04f, 0.28f));
        path.AddCubicBezier(P(-0.01f, 0.48f), P(0.20f, 0.68f), P(0.50f, 0.97f));
        path.AddCubicBezier(P(0.80f, 0.68f), P(1.01f, 0.48f), P(0.96f, 0.28f));
        path.AddCubicBezier(P(0.90f, 0.02f), P(0.56f, 0.06f), P(0.50f, 0.26f));
        path.EndFigure(CanvasFigureLoop.Closed);
        return CanvasGeometry.CreatePath(path);
    }

    /// <summary>フレームの合成に使う Browser 取得結果の供給元。未設定の時は Browser アイテムは描かれない。</summary>
    public IWorldBrowserFrames? Browsers { get; set; }


    /// <summary>
    /// Does nothing while Browsers is null. The width passed is the output width rescaled to a
    /// 1920-wide scene. For example, output 1280 with SceneWidth 1920 gives 1280, and output 1920
    /// with SceneWidth 3840 gives 960.
    /// </summary>
    private void RefreshBrowsers(CanvasDevice device, WorldSceneModel model, int outputWidth, long nowMs)
    {
        Browsers?.Refresh(device, model, (int)Math.Round(outputWidth * 1920.0 / model.Settings.Canvas.SceneWidth), nowMs);
    }

    /// <summary>Browser アイテムの画面キャプチャをアイテム矩形へ引き伸ばして表示する。</summary>
    private void DrawBrowser(CanvasDrawingSession drawing, WorldBrowserItemState item)
    {
        // Nothing is drawn when there is no frame provider, no textLayoutDevice, or no frame ready
        // for this item.
        if (Browsers == null
            || textLayoutDevice == null
            || !Browsers.TryGetFrame(textLayoutDevice, item, out var frame))
        {
            return;
        }

        var destination = new Windows.Foundation.Rect(item.X, item.Y, item.Width, item.Height);
        // The whole frame is stretched into the item rect with linear filtering at full opacity,
        // so its aspect ratio is not preserved.
        drawing.DrawImage(
            frame,
            destination,
            frame.Bounds,
            1,
            CanvasImageInterpolation.Linear);

        if (item.ShowUrl)
        {
            DrawBrowserUrl(drawing, item, destination);
        }
    }

    /// <summary>アイテム上端に全幅の帯で、現在読み込まれているページの URL（約 6% の半透明帯）を重ねる。表示クリッピング内で描く。</summary>
    private void DrawBrowserUrl(CanvasDrawingSession drawing, WorldBrowserItemState item, Windows.Foundation.Rect rect)
    {
        // An empty URL draws no band at all.
        var url = item.EffectiveUrl;
        if (url.Length == 0)
        {
            return;
        }

        // The band is 6% of the item height, clamped to 22..44. A 300-high item gives 18, raised
        // to 22, and a 1000-high item gives 60, capped at 44. Items shorter than 22 get no band.
        var bandHeight = Math.Clamp(rect.Height * 0.06, 22, 44);
        if (bandHeight > rect.Height)
        {
            return;
        }

        // The font is 55% of the band height and the side inset is 35% of it. A band of 22 gives
        // font 12.1 and an inset of 7.7 on each side.
        var fontSize = (float)(bandHeight * 0.55);
        var inset = bandHeight * 0.35;
        var band = new Windows.Foundation.Rect(rect.X, rect.Y, rect.Width, bandHeight);
        // This is a dark fill at alpha 216/255, so the capture shows faintly through it.
        drawing.FillRectangle(band, Windows.UI.Color.FromArgb(216, 20, 24, 32));

        // The width is kept at 1 or more so that very narrow items still produce a valid rect
        // after the insets are removed.
        var textRect = new Windows.Foundation.Rect(
            rect.X + inset,
            rect.Y,
            Math.Max(1, rect.Width - inset * 2),
            bandHeight);
        // The layout is built at the origin and cached per item under "browser-url", then drawn
        // offset to textRect. Long URLs are trimmed to one left-aligned line.
        var layout = GetTrimmedSingleLineTextLayout(
            drawing,
            new TextLayoutKey("browser-url", item.ItemId),
            url,
            new Windows.Foundation.Rect(0, 0, textRect.Width, bandHeight),
            "LINE Seed JP",
            fontSize,
            WorldItemFontWeight.Regular,
            WorldItemFontStyle.Normal,
            CanvasHorizontalAlignment.Left);
        // The clip lasts until the method returns and keeps the glyphs inside the inset text rect.
        using var clip = BeginTextClip(drawing, textRect);
        drawing.DrawTextLayout(
            layout,
            (float)textRect.X,
            (float)textRect.Y,
            Windows.UI.Color.FromArgb(255, 238, 242, 248));
    }

    /// <summary>
    /// Draws the buzzer image, then a cross when the buzzer is locked out, then the name plate when
    /// it is pressed. A pressed buzzer is never treated as locked.
    /// </summary>
    private void DrawBuzzer(
        CanvasDrawingSession drawing,
        WorldBuzzerItemState buzzer,
        WorldSceneModel model,
        WorldAssetCache assets,
        long unixNowMs)
    {
        // The layout derives the image rect, dome centre and plate rect from the item bounds.
        var layout = WorldBuzzerLayout.Of(new WorldRect(buzzer.X, buzzer.Y, buzzer.Width, buzzer.Height));
        var isPressed = buzzer.IsPressed;
        // グループは自分以外の押下中バザーが1つでもあれば押せない。押せないときは、押せると
        // 勘違いされないよう画像を少し薄く（ロック）し、画像に×印を重ねる。
        var isLocked = !isPressed && WorldBuzzerGroup.IsLockedOut(buzzer, model.Items);

        var destination = ToRect(layout.Image);
        // The asset depends on the pressed state. When it is missing, a placeholder is drawn
        // instead, which gets no locked opacity, though the cross is still added on top.
        if (assets.TryGet(BuzzerAssetPath(isPressed), out var bitmap))
        {
            drawing.DrawImage(
                bitmap,
                destination,
                bitmap.Bounds,
                isLocked ? BuzzerLockedOpacity : 1f);
        }
        else
        {
            DrawAssetPlaceholder(drawing, destination, WorldItemAssets.StateForImages(WorldItemKind.Buzzer));
        }

        if (isLocked)
        {
            DrawBuzzerCross(drawing, layout);
        }

        if (isPressed)
        {
            DrawBuzzerName(drawing, buzzer, layout, unixNowMs);
        }
    }

    private static Windows.Foundation.Rect ToRect(WorldRect rect)
    {
        return new Windows.Foundation.Rect(rect.X, rect.Y, rect.Width, rect.Height);
    }

    /// <summary>バザーのドーム中心に、縁取り付きの×印（±45°の角丸棒）を描く。</summary>
    private static void DrawBuzzerCross(CanvasDrawingSession drawing, WorldBuzzerLayout layout)
    {
        var imageWidth = (float)layout.Image.Width;
        var length = imageWidth * 0.46f;
        var thickness = Math.Max(3, imageWidth * 0.085f);
        const float pitchDegrees = 45;
        var head = Math.Max(1.5f, imageWidth * 0.018f);
        var center = new Vector2((float)layout.DomeCenterX, (float)layout.DomeCenterY);
        // The saved transform is restored in finally so later items are not drawn rotated, even if
        // a fill throws.
        var baseTransform = drawing.Transform;
        try
        {
            // Both outline bars are drawn before either fill bar, so the second outline cannot cut
            // across the first fill where the bars cross.
            for (var pass = 0; pass < 2; pass++)
            {
                var pad = pass == 0 ? head : 0f;
                var color = pass == 0 ? BuzzerCrossEdge : BuzzerCrossFill;
                var rect = new Windows.Foundation.Rect(
                    -length / 2 - pad,
                    -thickness / 2 - pad,
                    length + pad * 2,
                    thickness + pad * 2);
                var radius = (thickness + pad * 2) / 2;
                ReadOnlySpan<float> pitchSigns = [1f, -1f];
                for (var i = 0; i < pitchSigns.Length; i++)
                {
                    var pitch = pitchSigns[i];
                    // With Matrix3x2's row-vector order, the bar is rotated about its own centre,
                    // then moved to the dome centre, then the existing transform is applied.
                    drawing.Transform = Matrix3x2.CreateRotation(
                            pitch * pitchDegrees * MathF.PI / 180f)
                        * Matrix3x2.CreateTranslation(center)
                        * baseTransform;
                    drawing.FillRoundedRectangle(rect, radius, radius, color);
                }
            }
        }
        finally
        {
            drawing.Transform = baseTransform;
        }
    }

    /// <summary>押されたユーザーの表示名をプレートに、出現ポップアニメと共に描く。</summary>
    private void DrawBuzzerName(
        CanvasDrawingSession drawing,
        WorldBuzzerItemState buzzer,
        WorldBuzzerLayout layout,
        long unixNowMs)
    {
        var plate = ToRect(layout.Plate);
        if (plate.Width < 8 || plate.Height < 6)
        {
            return;
        }

        // バックイージング（プレートの下端中央を基準点に拡縮）
        var progress = buzzer.PopProgress(unixNowMs);
        // This is a back ease-out with t = progress - 1 and spring = 1 + 2.70158t³ + 1.70158t², so
        // progress 0 gives spring 0 (scale 0.6) and progress 1 gives spring 1 (scale 1). At
        // progress 0.7, spring is about 1.080 and the scale about 1.032, which is the overshoot.
        var back = 1.70158;
        var t = progress - 1;
        var spring = 1 + ((back + 1) * t * t * t) + (back * t * t);
        var scale = (float)(0.6 + (0.4 * spring));
        var pivot = new Vector2((float)(plate.X + plate.Width / 2), (float)(plate.Y + plate.Height));
        var baseTransform = drawing.Transform;
        try
        {
            // The plate is shifted so the pivot sits at the origin, scaled, then shifted back, so
            // it grows from its bottom centre.
            drawing.Transform = Matrix3x2.CreateTranslation(-pivot)
                * Matrix3x2.CreateScale(scale)
                * Matrix3x2.CreateTranslation(pivot)
                * baseTransform;

            // The corner radius is 32% of the plate height. The shadow is offset 2 right and 4
            // down and drawn first, so it sits beneath the plate.
            var radius = (float)(plate.Height * 0.32);
            drawing.FillRoundedRectangle(
                new Windows.Foundation.Rect(plate.X + 2, plate.Y + 4, plate.Width, plate.Height),
                radius,
                radius,
                BuzzerPlateShadow);
            // A fully transparent background skips the fill, but the edge stroke is still drawn,
            // at 5% of the height with a minimum of 1.5.
            if (buzzer.BackgroundColor.A > 0)
            {
                drawing.FillRoundedRectangle(plate, radius, radius, ToColor(buzzer.BackgroundColor));
            }
            drawing.DrawRoundedRectangle(
                plate,
                radius,
                radius,
                BuzzerPlateEdge,
                Math.Max(1.5f, (float)plate.Height * 0.05f));

            // The text box is 88% by 80% of the plate and is laid out at the origin. It is then
            // centred in the plate by offsetting half of the leftover space, and the requested
            // font size is 62% of the plate height.
            var textRect = new Windows.Foundation.Rect(0, 0, plate.Width * 0.88, plate.Height * 0.80);
            var nameLayout = GetFittedSingleLineTextLayout(
                drawing,
                new TextLayoutKey("buzzer-name", buzzer.ItemId),
                buzzer.DisplayName,
                textRect,
                buzzer.FontFamily,
                (float)(plate.Height * 0.62),
                buzzer.FontWeight,
                buzzer.FontStyle);
            DrawFontTextLayout(
                drawing,
                nameLayout,
                (float)(plate.X + (plate.Width - textRect.Width) / 2),
                (float)(plate.Y + (plate.Height - textRect.Height) / 2),
                ToColor(buzzer.TextColor),
                buzzer);
        }
        finally
        {
            drawing.Transform = baseTransform;
        }
    }

    /// <summary>
    /// For each visible calendar with a drawable rect, this creates its surface on first sight and
    /// stamps it with textLayoutFrame for eviction. It then redraws the surface only when needed.
    /// </summary>
    private void RefreshCalendarSurfaces(
        CanvasDevice device,
        WorldSceneModel model,
        long nowMs)
    {
        foreach (var item in model.Items)
        {
            if (item is not WorldCalendarItemState calendar
                || !calendar.IsVisible
                || !IsDrawableRect(calendar.X, calendar.Y, calendar.Width, calendar.Height))
            {
                continue;
            }

            if (!calendarSurfaces.TryGetValue(calendar.ItemId, out var surface))
            {
                surface = new CalendarSurface();
                calendarSurfaces[calendar.ItemId] = surface;
            }

            surface.LastUsedFrame = textLayoutFrame;
            var key = CalendarContentKey(calendar);
            // Content is redrawn immediately when there is no bitmap, the bitmap is from another
            // device, or the content key changed.
            var needsContent = surface.Bitmap is null
                || surface.Bitmap.Device != device
                || !string.Equals(surface.Key, key, StringComparison.Ordinal);
            // A size change alone is debounced. Each new pending size records nowMs, and the
            // redraw happens once that same size has held for 180 ms. If resizing reaches 320 at
            // t=1000 and stays there, frames at t=1100 wait and t=1180 redraws. Meanwhile
            // DrawCalendar stretches the old bitmap.
            var sizeChanged = Math.Abs(calendar.Width - surface.RenderedWidth) > 0.5
                || Math.Abs(calendar.Height - surface.RenderedHeight) > 0.5;
            var shouldRedraw = needsContent;
            if (!shouldRedraw && sizeChanged)
            {
                if (Math.Abs(calendar.Width - surface.PendingWidth) > 0.5
                    || Math.Abs(calendar.Height - surface.PendingHeight) > 0.5)
                {
                    surface.PendingWidth = calendar.Width;
                    surface.PendingHeight = calendar.Height;
                    surface.PendingSinceMs = nowMs;
                }
                else if (nowMs - surface.PendingSinceMs >= 180)
                {
                    shouldRedraw = true;
                }
            }
            if (!shouldRedraw)
            {
                continue;
            }

            try
            {
                // A failure other than device loss clears the key, so needsContent is true on the
                // next frame and the render is retried. Device-lost exceptions propagate to the
                // caller.
                RenderCalendarSurface(device, surface, calendar, key);
            }
            catch (Exception ex) when (!device.IsDeviceLost(ex.HResult))
            {
                // Surface will be retried on a later frame.
                surface.Key = "";
            }
        }

        // Runs on every refresh, after this frame's visible calendars have been stamped.
        EvictUnusedCalendarSurfaces();
    }

    private void RenderCalendarSurface(
        CanvasDevice device,
        CalendarSurface surface,
        WorldCalendarItemState calendar,
        string key)
    {
        // The pixel scale is the target width over the scene width, or 1 before any target exists.
        // Target 3840 over scene 1920 gives 2, so a 400x300 calendar becomes an 800x600 bitmap.
        // Each side is clamped to 1..4096.
        var scale = target is { SizeInPixels.Width: > 0 }
            ? target.SizeInPixels.Width / (float)sceneCanvas.SceneWidth
            : 1;
        var width = Math.Clamp((int)Math.Ceiling(calendar.Width * scale), 1, 4096);
        var height = Math.Clamp((int)Math.Ceiling(calendar.Height * scale), 1, 4096);
        // The bitmap is reused unless the device or pixel size changed, and the counters record
        // each dispose and create.
        if (surface.Bitmap is null
            || surface.Bitmap.Device != device
            || surface.Bitmap.SizeInPixels.Width != width
            || surface.Bitmap.SizeInPixels.Height != height)
        {
            if (surface.Bitmap is not null)
            {
                surface.Bitmap.Dispose();
                surface.Bitmap = null;
                calendarSurfaceDisposeCount++;
            }
            surface.Bitmap = new CanvasRenderTarget(
                device,
                width,
                height,
                96,
                Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
                CanvasAlphaMode.Premultiplied);
            calendarSurfaceCreateCount++;
        }

        using (var surfaceDrawing = surface.Bitmap.CreateDrawingSession())
        {
            // Clearing is required because the bitmap is reused and the rounded corners must stay
            // transparent.
            surfaceDrawing.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            // Maps scene units to bitmap pixels, for example 800/400 = 2. Max(1, …) avoids
            // dividing by sizes below 1.
            surfaceDrawing.Transform = Matrix3x2.CreateScale(
                width / (float)Math.Max(1, calendar.Width),
                height / (float)Math.Max(1, calendar.Height));
            DrawCalendarContent(
                surfaceDrawing,
                calendar,
                new Windows.Foundation.Rect(0, 0, calendar.Width, calendar.Height));
        }

        // The pending size is reset to the rendered size, so sizeChanged stays false until the
        // item is resized again.
        surface.Key = key;
        surface.RenderedWidth = calendar.Width;
        surface.RenderedHeight = calendar.Height;
        surface.PendingWidth = calendar.Width;
        surface.PendingHeight = calendar.Height;
        surface.PendingSinceMs = 0;
        calendarSurfaceRedrawCount++;
    }

    /// <summary>
    /// Today's local date is part of the key, so the surface is redrawn when the date changes.
    /// AppFonts.Generation is included so font changes force a redraw. Size is deliberately absent
    /// because resizes are debounced separately.
    /// </summary>
    private static string CalendarContentKey(WorldCalendarItemState calendar)
    {
        var today = DateTime.Today;
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{today.Year}-{today.Month}-{today.Day}|{calendar.SundayStart}|{calendar.FontFamily}|{calendar.FontWeight}|{calendar.FontStyle}|{calendar.TextColor}|{calendar.BackgroundColor}|{calendar.OutlineEnabled}|{calendar.OutlineThickness}|{calendar.OutlineColor}|{AppFonts.Generation}");
    }

    /// <summary>
    /// Removes surfaces whose LastUsedFrame is at least 900 text-layout frames old. Ids are
    /// gathered first and removed afterwards, so the dictionary is not changed while it is
    /// enumerated.
    /// </summary>
    private void EvictUnusedCalendarSurfaces()
    {
        if (calendarSurfaces.Count == 0)
        {
            return;
        }
        List<string>? stale = null;
        foreach (var pair in calendarSurfaces)
        {
            if (textLayoutFrame - pair.Value.LastUsedFrame >= 900)
            {
                (stale ??= []).Add(pair.Key);
            }
        }

        if (stale is null)
        {
            return;
        }
        foreach (var id in stale)
        {
            if (calendarSurfaces.Remove(id, out var surface))
            {
                DisposeCalendarSurface(surface);
            }
        }
    }

    private void DisposeCalendarSurfaces()
    {
        foreach (var surface in calendarSurfaces.Values)
        {
            DisposeCalendarSurface(surface);
        }
        calendarSurfaces.Clear();
    }

    /// <summary>
    /// The dispose counter only counts surfaces that still hold a bitmap.
    /// </summary>
    private void DisposeCalendarSurface(CalendarSurface surface)
    {
        if (surface.Bitmap is not null)
        {
            calendarSurfaceDisposeCount++;
        }
        surface.Dispose();
    }

    /// <summary>
    /// Uses the cached bitmap, stretched to the current rect, unless renderingItemImage is set or
    /// no bitmap exists yet. In those cases it draws the calendar as vectors directly.
    /// </summary>
    private void DrawCalendar(CanvasDrawingSession drawing, WorldCalendarItemState calendar)
    {
        var rect = new Windows.Foundation.Rect(calendar.X, calendar.Y, calendar.Width, calendar.Height);
        if (!renderingItemImage
            && calendarSurfaces.TryGetValue(calendar.ItemId, out var surface)
            && surface.Bitmap is { } bitmap)
        {
            drawing.DrawImage(bitmap, rect);
            return;
        }

        DrawCalendarContent(drawing, calendar, rect);
    }

    /// <summary>
    /// The top 22% of the height is the title band. The rest is split into 7 rows: one weekday row
    /// and up to six week rows. For 700x500: title 110, rows about 55.7, columns 100, day font 23.4
    /// and title font 55.
    /// </summary>
    private void DrawCalendarContent(
        CanvasDrawingSession drawing,
        WorldCalendarItemState calendar,
        Windows.Foundation.Rect rect)
    {
        drawing.FillRoundedRectangle(rect, 18, 18, ToColor(calendar.BackgroundColor));
        var today = DateTime.Today;
        var month = new DateTime(today.Year, today.Month, 1);
        var titleHeight = rect.Height * 0.22;
        var titleRect = new Windows.Foundation.Rect(rect.X, rect.Y, rect.Width, titleHeight);
        var title = GetFittedSingleLineTextLayout(
            drawing,
            new TextLayoutKey("calendar-header", calendar.ItemId),
            month.ToString(
                "yyyy年 M月",
                System.Globalization.CultureInfo.CurrentCulture),
            titleRect,
            calendar.FontFamily,
            (float)Math.Clamp(titleHeight * 0.5, 20, 72),
            calendar.FontWeight,
            calendar.FontStyle);
        DrawFontTextLayout(
            drawing,
            title,
            (float)titleRect.X,
            (float)titleRect.Y,
            ToColor(calendar.TextColor),
            calendar);

        // Label order follows SundayStart. The Sunday column is red: column 0 for Sunday start,
        // otherwise 6.
        var labels = calendar.SundayStart
            ? new[] { "日", "月", "火", "水", "木", "金", "土" }
            : new[] { "月", "火", "水", "木", "金", "土", "日" };
        var gridTop = rect.Y + titleHeight;
        var rowHeight = (rect.Height - titleHeight) / 7;
        var columnWidth = rect.Width / 7;
        var fontSize = (float)Math.Clamp(rowHeight * 0.42, 12, 42);
        for (var column = 0; column < 7; column++)
        {
            var cell = new Windows.Foundation.Rect(rect.X + column * columnWidth, gridTop, columnWidth, rowHeight);
            var weekdayLayout = GetFittedSingleLineTextLayout(
                drawing,
                new TextLayoutKey("calendar-weekday", calendar.ItemId, column),
                labels[column],
                cell,
                calendar.FontFamily,
                fontSize,
                calendar.FontWeight,
                calendar.FontStyle);
            DrawFontTextLayout(
                drawing,
                weekdayLayout,
                (float)cell.X,
                (float)cell.Y,
                column == (calendar.SundayStart ? 0 : 6)
                    ? Windows.UI.Color.FromArgb(255, 230, 75, 85)
                    : ToColor(calendar.TextColor),
                calendar);
        }

        // DayOfWeek runs from Sunday=0 to Saturday=6. For a Monday start, (n + 6) % 7 moves Monday
        // to 0 and Sunday to 6, so a month starting on Wednesday uses column 3 or column 2
        // respectively.
        var firstColumn = (int)month.DayOfWeek;
        if (!calendar.SundayStart)
        {
            firstColumn = (firstColumn + 6) % 7;
        }
        var days = DateTime.DaysInMonth(month.Year, month.Month);
        for (var day = 1; day <= days; day++)
        {
            // Rows count from 0 and are drawn at row+1 to skip the weekday row. The largest index
            // is 6 + 31 - 1 = 36, which is row 5, so six week rows always suffice.
            var cellIndex = firstColumn + day - 1;
            var row = cellIndex / 7;
            var column = cellIndex % 7;
            var cell = new Windows.Foundation.Rect(
                rect.X + column * columnWidth,
                gridTop + (row + 1) * rowHeight,
                columnWidth,
                rowHeight);
            // Today is marked by a translucent blue circle whose radius is 34% of the shorter cell
            // side.
            if (day == today.Day)
            {
                drawing.FillEllipse(
                    (float)(cell.X + cell.Width / 2),
                    (float)(cell.Y + cell.Height / 2),
                    (float)Math.Min(cell.Width, cell.Height) * 0.34f,
                    (float)Math.Min(cell.Width, cell.Height) * 0.34f,
                    Windows.UI.Color.FromArgb(112, 64, 196, 255));
            }
            var dayLayout = GetFittedSingleLineTextLayout(
                drawing,
                new TextLayoutKey("calendar-day", calendar.ItemId, day),
                day.ToString(CultureInfo.CurrentCulture),
                cell,
                calendar.FontFamily,
                fontSize,
                calendar.FontWeight,
                calendar.FontStyle);
            DrawFontTextLayout(
                drawing,
                dayLayout,
                (float)cell.X,
                (float)cell.Y,
                column == (calendar.SundayStart ? 0 : 6)
                    ? Windows.UI.Color.FromArgb(255, 230, 75, 85)
                    : ToColor(calendar.TextColor),
                calendar);
        }
    }

    private void NoteDisplaySize(WorldAssetCache assets, string key, double sceneWidth, double sceneHeight)
    {
        // ワールド項目は常に描画先ピクセルへ引き延ばされるため、その画面の表示サイズ（描画先ピクセル）を伝える。
        assets.NoteDisplaySize(key, sceneWidth * displayScale, sceneHeight * displayScale);
    }

    public CanvasRenderTarget Render(
        CanvasDevice device,
        WorldSceneModel model,
        WorldAssetCache assets,
        IReadOnlyList<WorldEmoteState> emotes,
        IReadOnlyList<WorldItemBurstParticleState> itemBurstParticles,
        IReadOnlyList<WorldVoiceEffectState> voiceEffects,
        IReadOnlyDictionary<string, EmoteKind> pinnedEmotes,
        long nowMs,
        in WorldOutputView outputView = default)
    {
        // sceneCanvas and youTubeWorld are stored in fields for the drawing code that follows.
        // displayScale is the larger output-to-scene ratio, times the view scale (at least 1) when
        // the view is enabled. 3840x2160 over 1920x1080 gives 2, and with a view scale of 1.5 it
        // gives 3.
        var outputSize = model.Settings.OutputPixelSize;
        var width = outputSize.Width;
        var height = outputSize.Height;
        sceneCanvas = model.Settings.Canvas.Resolved;
        youTubeWorld = model.Settings.YouTube;
        displayScale = Math.Max(width / sceneCanvas.SceneWidth, height / sceneCanvas.SceneHeight)
            * (outputView.Enabled ? Math.Max(outputView.Scale, 1d) : 1d);
        // The target is rebuilt only when the device or the output pixel size changes.
        if (target is null
            || target.Device != device
            || target.SizeInPixels.Width != width
            || target.SizeInPixels.Height != height)
        {
            if (target is not null)
            {
                target.Dispose();
                targetDisposeCount++;
            }
            target = new CanvasRenderTarget(
                device,
                width,
                height,
                96,
                Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
                CanvasAlphaMode.Premultiplied);
            targetCreateCount++;
        }

        // Refreshes run after the frame has begun and before the drawing session, so the cached
        // surfaces are current when DrawSceneContent uses them. Calendar scaling also relies on
        // the target having been sized just above.
        BeginTextLayoutFrame(device);
        mvLyricsRenderer.BeginFrame();
        RefreshCalendarSurfaces(device, model, nowMs);
        RefreshVoiceGraphSurfaces(device, model, nowMs);
        RefreshVrmSurfaces(device, model, nowMs);
        RefreshDiceSurfaces(device, model, nowMs);
        RefreshSpoutInputs(device, model, nowMs);
        RefreshBrowsers(device, model, width, nowMs);
        // Errors that HandleDrawSessionFailure accepts are swallowed; device loss and other errors
        // propagate. The finally block ends the lyrics and text-layout frames either way.
        try
        {
            using (var drawing = target.CreateDrawingSession())
            {
                DrawSceneContent(
                    drawing,
                    device,
                    model,
                    assets,
                    emotes,
                    itemBurstParticles,
                    voiceEffects,
                    pinnedEmotes,
                    nowMs,
                    width,
                    height,
                    true,
                    in outputView);
            }
        }
        catch (Exception ex) when (!device.IsDeviceLost(ex.HResult) && HandleDrawSessionFailure(ex))
        {
            // 失敗は HandleDrawSessionFailure で処理済み
        }
        finally
        {
            mvLyricsRenderer.EndFrame();
            EndTextLayoutFrame();
        }

        // The foreground and window-view targets are released after 5000 ms without use. This
        // check happens only here in Render.
        if (foregroundTarget is not null && nowMs - foregroundUsedAtMs > 5000)
        {
            ReleaseForegroundTarget();
        }
        if (windowViewTarget is not null && nowMs - windowViewUsedAtMs > 5000)
        {
            ReleaseWindowViewTarget();
        }
        // The returned bitmap stays owned by this renderer and is replaced when the size or device
        // changes.
        return target;
    }

    /// <summary>
    /// Works like Render, but performs no surface refreshes, ignores the output view, and leaves
    /// displayScale untouched. It stamps foregroundUsedAtMs so that Render's 5-second check keeps
    /// this target alive.
    /// </summary>
    public CanvasRenderTarget RenderForeground(
        CanvasDevice device,
        WorldSceneModel model,
        WorldAssetCache assets,
        IReadOnlyList<WorldEmoteState> emotes,
        IReadOnlyList<WorldItemBurstParticleState> itemBurstParticles,
        IReadOnlyList<WorldVoiceEffectState> voiceEffects,
        IReadOnlyDictionary<string, EmoteKind> pinnedEmotes,
        long nowMs)
    {
        var outputSize = model.Settings.OutputPixelSize;
        var width = outputSize.Width;
        var height = outputSize.Height;
        sceneCanvas = model.Settings.Canvas.Resolved;
        youTubeWorld = model.Settings.YouTube;
        if (foregroundTarget is null
            || foregroundTarget.Device != device
            || foregroundTarget.SizeInPixels.Width != width
            || foregroundTarget.SizeInPixels.Height != height)
        {
            // The old foreground target is released before the replacement is created.
            ReleaseForegroundTarget();
            foregroundTarget = new CanvasRenderTarget(
                device,
                width,
                height,
                96,
                Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
                CanvasAlphaMode.Premultiplied);
            targetCreateCount++;
        }

        foregroundUsedAtMs = nowMs;
        BeginTextLayoutFrame(device);
        mvLyricsRenderer.BeginFrame();
        try
        {
            using (var drawing = foregroundTarget.CreateDrawingSession())
            {
                DrawSceneContent(
                    drawing,
                    device,
                    model,
                    assets,
                    emotes,
                    itemBurstParticles,
                    voiceEffects,
                    pinnedEmotes,
                    nowMs,
                    width,
                    height,
                    false,
                    WorldOutputView.None);
            }
        }
        catch (Exception ex) when (!device.IsDeviceLost(ex.HResult) && HandleDrawSessionFailure(ex))
        {
            // 失敗は HandleDrawSessionFailure で処理済み
        }
        finally
        {
            mvLyricsRenderer.EndFrame();
            EndTextLayoutFrame();
        }

        return foregroundTarget;
    }
}
