/*
 * Renders a world scene into a window-sized render target that is reused across frames, drawing
 * layers in a fixed order: the background, stacked images and back items, avatars sorted by feet,
 * mic level meters, front items, and then voice effects, pinned emotes, emotes, burst particles
 * and mouse cursors. RenderWindowView sets the per-frame fields sceneCanvas, youTubeWorld and
 * displayScale, and opens the text-layout and lyrics frames before DrawSceneContent runs; it
 * closes both frames in a finally block. Each item goes through DrawStackedItem, which catches
 * errors other than device loss, reports a failing item id once until that item draws again, and
 * draws a placeholder instead. BeginOrientation installs a per-object rotation or flip, and every
 * caller restores the shared scene transform after each object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;

namespace PribeZa;

internal sealed partial class WorldSceneRenderer : IDisposable
{
    /// <summary>
    /// Render the world for the in-window presenter into one window-sized target,
    /// which is reused while its device, DIP size and DPI still match.
    /// </summary>
    public CanvasRenderTarget RenderWindowView(
        CanvasDevice device,
        WorldSceneModel model,
        WorldAssetCache assets,
        IReadOnlyList<WorldEmoteState> emotes,
        IReadOnlyList<WorldItemBurstParticleState> itemBurstParticles,
        IReadOnlyList<WorldVoiceEffectState> voiceEffects,
        IReadOnlyDictionary<string, EmoteKind> pinnedEmotes,
        long nowMs,
        float widthDips,
        float heightDips,
        float dpi,
        in WorldOutputView view)
    {
        // Clamping to at least one DIP keeps a zero or negative window size from reaching the
        // render target constructor; a 0x0 window yields a 1x1 target.
        widthDips = Math.Max(1, widthDips);
        heightDips = Math.Max(1, heightDips);
        // The target is rebuilt only when the device changes, the size drifts by more than half a
        // DIP, or the DPI drifts by more than 0.01. A width of 800.3 against 800 keeps the
        // existing target.
        if (windowViewTarget == null
            || windowViewTarget.Device != device
            || Math.Abs(windowViewTarget.Size.Width - widthDips) > 0.5
            || Math.Abs(windowViewTarget.Size.Height - heightDips) > 0.5
            || Math.Abs(windowViewTarget.Dpi - dpi) > 0.01f)
        {
            // Disposing before replacing keeps targetCreateCount and targetDisposeCount paired,
            // with one increment each per rebuilt target.
            ReleaseWindowViewTarget();
            // The target uses premultiplied BGRA, matching the transparent clears done later when
            // the background is excluded or margins are transparent.
            windowViewTarget = new CanvasRenderTarget(
                device, widthDips, heightDips, dpi,
                DirectXPixelFormat.B8G8R8A8UIntNormalized, CanvasAlphaMode.Premultiplied);
            targetCreateCount++;
        }

        // Records the frame time at which the window target was last used.
        windowViewUsedAtMs = nowMs;
        // The drawing helpers read sceneCanvas and youTubeWorld as fields, so both must be
        // assigned before DrawSceneContent runs.
        sceneCanvas = model.Settings.Canvas.Resolved;
        youTubeWorld = model.Settings.YouTube;
        // This is the larger of the two output-pixel-per-scene-unit ratios; a 1920x1080 output
        // over a 960x540 scene gives 2.
        double sceneToWindow = Math.Max(
            model.Settings.OutputPixelSize.Width / sceneCanvas.SceneWidth,
            model.Settings.OutputPixelSize.Height / sceneCanvas.SceneHeight);
        // displayScale takes the denser of the output ratio and the view zoom in pixels. For
        // example, view.Scale 1 at 144 DPI gives 1 * 144 / 96 = 1.5.
        displayScale = Math.Max(sceneToWindow, view.Scale * dpi / 96.0);
        // The two Begin calls are matched by EndFrame and EndTextLayoutFrame in the finally block,
        // so both frames close even when drawing throws.
        BeginTextLayoutFrame(device);
        mvLyricsRenderer.BeginFrame();
        // The filter swallows an exception only when it is not a device loss and
        // HandleDrawSessionFailure returns true. Because that method reports and degrades fonts as
        // a side effect of evaluating the filter, device-lost errors or a false return propagate
        // to the caller.
        try
        {
            // The scene canvas width and height are passed as the output size, and
            // DrawSceneContent's projection maps scene units into those dimensions.
            using (CanvasDrawingSession drawing = windowViewTarget.CreateDrawingSession())
                DrawSceneContent(drawing, device, model, assets, emotes, itemBurstParticles, voiceEffects, pinnedEmotes, nowMs,
                    sceneCanvas.Width, sceneCanvas.Height, includeBackground: true, outputView: view);
        }
        catch (Exception ex) when (!device.IsDeviceLost(ex.HResult) && HandleDrawSessionFailure(ex))
        {
        }
        finally
        {
            mvLyricsRenderer.EndFrame();
            EndTextLayoutFrame();
        }
        // The same instance is returned on every matching frame; the renderer keeps ownership and
        // disposes it only in ReleaseWindowViewTarget.
        return windowViewTarget;
    }

    /// <summary>
    /// After the first call clears the field, later calls return early without touching the dispose
    /// counter.
    /// </summary>
    private void ReleaseWindowViewTarget()
    {
        if (windowViewTarget == null)
        {
            return;
        }
        windowViewTarget.Dispose();
        windowViewTarget = null;
        targetDisposeCount++;
    }

    /// <summary>
    /// Mirrors ReleaseWindowViewTarget for the foreground target, and both feed the same
    /// targetDisposeCount.
    /// </summary>
    private void ReleaseForegroundTarget()
    {
        if (foregroundTarget == null)
        {
            return;
        }
        foregroundTarget.Dispose();
        foregroundTarget = null;
        targetDisposeCount++;
    }

    private void DrawSceneContent(
        CanvasDrawingSession drawing,
        CanvasDevice device,
        WorldSceneModel model,
        WorldAssetCache assets,
        IReadOnlyList<WorldEmoteState> emotes,
        IReadOnlyList<WorldItemBurstParticleState> itemBurstParticles,
        IReadOnlyList<WorldVoiceEffectState> voiceEffects,
        IReadOnlyDictionary<string, EmoteKind> pinnedEmotes,
        long nowMs,
        int outputWidth,
        int outputHeight,
        bool includeBackground,
        in WorldOutputView outputView)
    {
        // Equal axis scales give a plain scale. Otherwise the scene is fitted with the smaller
        // scale and centred. For a 1920x1200 output over a 1920x1080 scene, scale is 1 and the
        // translation is (0, (1200 - 1080) / 2 = 60).
        float scaleX = outputWidth / (float)sceneCanvas.SceneWidth;
        float scaleY = outputHeight / (float)sceneCanvas.SceneHeight;
        float scale = (float)Math.Min(scaleX, scaleY);
        Matrix3x2 projection = scaleX == scaleY
            ? Matrix3x2.CreateScale(scaleX, scaleY)
            : Matrix3x2.CreateScale(scale) * Matrix3x2.CreateTranslation(
                (outputWidth - (float)sceneCanvas.SceneWidth * scale) / 2f,
                (outputHeight - (float)sceneCanvas.SceneHeight * scale) / 2f);
        drawing.Transform = projection;

        // Stage markers record which drawing phase and which stack index is active, with -1
        // meaning no particular object.
        CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldDrawBackground, index: -1, kind: -1);
        // DrawBackground reads backgroundZoomForOutput, so it has to be computed before the
        // background is drawn.
        backgroundZoomForOutput = WorldViewZoom.OutputBackgroundZoom(model.Settings);
        // Without a background the target is cleared to fully transparent instead.
        if (includeBackground)
            DrawBackground(drawing, model.Background, assets, outputView, outputWidth, outputHeight);
        else
            drawing.Clear(Color.FromArgb(0, 0, 0, 0));
        // The background above was drawn under the projection alone. From here on, scene
        // coordinates pass through the view's WorldToFrame first and then the projection, since
        // System.Numerics applies the left matrix first.
        if (outputView.Enabled)
            drawing.Transform = outputView.WorldToFrame * projection;
        // The dynamic item context is refreshed at most once per 100 ms of nowMs; a stamp of 0
        // means it has never been captured. At 16 ms frames, about six frames share one capture.
        if (nowMs - dynamicItemContextAtMs >= 100 || dynamicItemContextAtMs == 0)
        {
            dynamicItemContext = WorldDynamicItemContext.Capture();
            dynamicItemContextAtMs = nowMs;
        }

        // Wall-clock instant for item behaviour timing, distinct from the render
        // loop's `nowMs`.
        long unixNowMs = UnixClockForTest?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // stackIndex counts every stacked object, including skipped ones, so the index given to
        // the crash stage matches the object's position in model.Stacked.
        int stackIndex = -1;
        // Every object restores the transform to this value, which includes the output view
        // transform, after its own orientation.
        Matrix3x2 sceneTransform = drawing.Transform;
        foreach (IWorldStackedObject stacked in model.Stacked)
        {
            stackIndex++;
            if (!model.IsEffectivelyVisible(stacked))
                continue;
            // Every branch below restores sceneTransform when oriented is true, so an orientation
            // never leaks into the next object.
            bool oriented = BeginOrientation(drawing, stacked, sceneTransform);
            if (stacked is WorldImageState image)
            {
                CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldDrawImage, stackIndex, kind: -1);
                // Image errors are not caught here and propagate to RenderWindowView's filter; the
                // finally block still restores the transform first.
                try
                {
                    DrawImage(drawing, image, assets, unixNowMs);
                }
                finally
                {
                    if (oriented)
                        drawing.Transform = sceneTransform;
                }
                continue;
            }
            // Stacked objects that are neither images nor items are not drawn in this pass.
            if (stacked is not WorldItemState item)
            {
                if (oriented)
                    drawing.Transform = sceneTransform;
                continue;
            }
            // Front items are skipped here and drawn in the second pass after the avatars and
            // meters, so they paint over them.
            if (item.DrawsInFrontOfAvatars)
            {
                if (oriented)
                    drawing.Transform = sceneTransform;
                continue;
            }
            DrawStackedItem(drawing, device, item, model, assets, unixNowMs, stackIndex, oriented, sceneTransform);
        }

        CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldDrawOverlay, index: -1, kind: -1);
        // AboveHead always yields true, while BelowNameplate yields true only when nameplates are
        // anchored above the head; every other setting yields false. DrawMicLevelMeters receives
        // this value as its aboveHead argument.
        bool meterBelowNameplate = model.Settings.MicLevelMeterPosition switch
        {
            WorldMicLevelMeterPosition.AboveHead => true,
            WorldMicLevelMeterPosition.BelowNameplate => model.Settings.NameplateAnchor == WorldNameplateAnchor.AboveHead,
            _ => false,
        };
        // The sorted order is written into the reused avatarDrawOrder list rather than into a new
        // list on each frame.
        WorldSceneModel.SortAvatarsByFeet(model.Avatars, avatarDrawOrder);
        foreach (WorldAvatarState avatar in avatarDrawOrder)
        {
            if (!model.IsAvatarShown(avatar))
                continue;
            DrawAvatar(drawing, device, avatar, assets, unixNowMs, model.Settings.NameplateMode, model.Settings.NameplateAnchor, meterBelowNameplate);
        }
        if (model.Settings.MicLevelMeterPosition != WorldMicLevelMeterPosition.None)
        {
            DrawMicLevelMeters(drawing, model, meterBelowNameplate);
        }
        // stackIndex restarts at -1 so the indexes reported in the second pass match the positions
        // used in the first.
        stackIndex = -1;
        foreach (IWorldStackedObject stacked in model.Stacked)
        {
            stackIndex++;
            // Only visible items flagged to draw in front of avatars pass; images and other
            // stacked kinds are skipped entirely here.
            if (stacked is not WorldItemState item || !item.DrawsInFrontOfAvatars || !model.IsEffectivelyVisible(item))
                continue;
            bool oriented = BeginOrientation(drawing, item, sceneTransform);
            DrawStackedItem(drawing, device, item, model, assets, unixNowMs, stackIndex, oriented, sceneTransform);
        }
        // These overlays draw in this order after everything else, so each later call paints over
        // the earlier ones.
        DrawVoiceEffects(drawing, model, voiceEffects, assets, nowMs);
        DrawPinnedEmotes(drawing, model, pinnedEmotes, assets);
        DrawEmotes(drawing, model, emotes, assets, nowMs);
        DrawItemBurstParticles(drawing, itemBurstParticles, assets, nowMs);
        DrawMouseCursors(drawing, device, model, assets, unixNowMs);
        CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldEndDraw, index: -1, kind: -1);
    }

    private void DrawStackedItem(
        CanvasDrawingSession drawing,
        CanvasDevice device,
        WorldItemState item,
        WorldSceneModel model,
        WorldAssetCache assets,
        long unixNowMs,
        int stackIndex,
        bool oriented,
        Matrix3x2 sceneTransform)
    {
        // The item kind is narrowed to a byte for the crash stage record.
        CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldDrawItem, stackIndex, (byte)item.Kind);
        if (FirstChanceTrace.TraceDraw)
        {
            FirstChanceTrace.Note($"draw item: {item.Kind} {item.ItemId}");
        }
        try
        {
            DrawItem(drawing, item, model, assets, dynamicItemContext, unixNowMs);
            // A successful draw clears the id, so if the same item fails again later it is
            // reported again.
            reportedItemDrawFailures.Remove(item.ItemId);
        }
        catch (Exception ex) when (!device.IsDeviceLost(ex.HResult))
        {
            // Add returns true only for an id not already recorded, giving one crash report per
            // streak of failures for each item.
            if (reportedItemDrawFailures.Add(item.ItemId))
            {
                CrashReport.Write(
                    "WorldSceneRenderer.DrawItem",
                    ex,
                    $"item={item.ItemId} kind={item.Kind}");
            }
            // The placeholder is drawn while any orientation transform is still installed, so it
            // lines up with the item.
            DrawFailedItemPlaceholder(drawing, item);
        }
        finally
        {
            // The transform is restored even when a device-lost exception escapes the filter.
            if (oriented)
                drawing.Transform = sceneTransform;
        }
    }

    // Orients the drawing about an object's bounds, returning whether a transform was installed
    // so the caller can restore it. No rotation/flip or a non-finite bound draws it as-is.
    internal static bool BeginOrientation(CanvasDrawingSession drawing, IWorldStackedObject value, Matrix3x2 sceneTransform)
    {
        double rotation = value.Rotation;
        WorldFlip flip = value.Flip;
        if (rotation == 0 && flip == WorldFlip.None)
            return false;
        // Only images and items supply bounds from X, Y, Width and Height; any other object gets
        // the default rect.
        WorldRect bounds = value switch
        {
            WorldImageState image => new WorldRect(image.X, image.Y, image.Width, image.Height),
            WorldItemState item => new WorldRect(item.X, item.Y, item.Width, item.Height),
            _ => default,
        };
        if (!bounds.IsFinite)
            return false;
        // A scene transform already scaled and translated the drawing, so the orientation is
        // concatenated onto that matrix rather than replacing it.
        drawing.Transform = WorldObjectTransform.Matrix(bounds, rotation, flip) * sceneTransform;
        return true;
    }

    private static void DrawMicLevelMeters(CanvasDrawingSession drawing, WorldSceneModel model, bool aboveHead)
    {
        foreach (WorldAvatarState avatar in model.Avatars)
        {
            if (!model.IsAvatarShown(avatar))
                continue;
            // The mic level is clamped to 0..1 and then mapped to a bar fraction using -60 and 0
            // as the range bounds.
            double normalized = MeterMath.LinearToBarNormalized(Math.Clamp(avatar.MicLevel, 0f, 1f), -60.0, 0.0);
            // The meter is 62% of the avatar width, kept within 72..180. A 200-wide avatar gets
            // 124, and a 400-wide avatar is capped at 180.
            double meterWidth = Math.Clamp(avatar.Width * 0.62, 72.0, 180.0);
            double motionShift = avatar.MotionOffsetFraction * avatar.Height;
            // Above the head, the meter follows the avatar's motion offset and sits MeterTopOffset
            // above the top. Otherwise it sits a fixed 32 below the avatar's bottom, with no
            // motion shift.
            double meterY = aboveHead
                ? avatar.Y - motionShift - MeterTopOffset
                : avatar.Y + avatar.Height + 32.0;
            // The track is 14 tall and centred horizontally on the avatar; the 7-unit corner
            // radius makes its ends fully round.
            var track = new Rect(avatar.X + avatar.Width / 2.0 - meterWidth / 2.0, meterY, meterWidth, 14.0);
            drawing.FillRoundedRectangle(track, 7.0f, 7.0f, Color.FromArgb(216, 8, 10, 16));
            // A 3-unit inset leaves an 8-unit inner height (14 - 6), which matches the segment
            // height.
            double innerX = track.X + 3.0;
            double innerY = track.Y + 3.0;
            double innerWidth = track.Width - 6.0;
            double filledWidth = Math.Max(0.0, innerWidth * normalized);
            // The bands cover green from 0 to 70%, yellow from 70 to 90% and red from 90 to 100%.
            // With normalized 0.8 and an inner width of 100, green fills 0..70, yellow fills
            // 70..80, and red is skipped.
            DrawMeterSegment(drawing, innerX, innerY, filledWidth, innerWidth, 0.0, 0.70, Color.FromArgb(255, 46, 204, 64));
            DrawMeterSegment(drawing, innerX, innerY, filledWidth, innerWidth, 0.70, 0.90, Color.FromArgb(255, 255, 220, 0));
            DrawMeterSegment(drawing, innerX, innerY, filledWidth, innerWidth, 0.90, 1.0, Color.FromArgb(255, 255, 65, 54));
            drawing.DrawRoundedRectangle(track, 7.0f, 7.0f, Color.FromArgb(192, 255, 255, 255), 1.5f);
        }
    }

    private static void DrawMeterSegment(
        CanvasDrawingSession drawing,
        double x,
        double y,
        double filledWidth,
        double fullWidth,
        double start,
        double end,
        Color color)
    {
        // A segment runs from its start fraction to whichever is smaller, the filled width or its
        // end fraction; a non-positive result means the fill has not reached that band.
        double segmentStart = fullWidth * start;
        double segmentWidth = Math.Min(filledWidth, fullWidth * end) - segmentStart;
        if (segmentWidth <= 0.0)
            return;
        drawing.FillRectangle(new Rect(x + segmentStart, y, segmentWidth, 8.0), color);
    }

    private void DrawVoiceEffects(
        CanvasDrawingSession drawing,
        WorldSceneModel model,
        IReadOnlyList<WorldVoiceEffectState> effects,
        WorldAssetCache assets,
        long nowMs)
    {
        foreach (WorldVoiceEffectState effect in effects)
        {
            // Progress is the elapsed fraction of the effect's duration; effects that have not
            // started or have finished are skipped.
            float progress = (nowMs - effect.StartMs) / (float)effect.DurationMs;
            if (progress is < 0 or >= 1)
                continue;
            // Effects whose target cannot be anchored, or whose bitmap is not loaded yet, are
            // silently skipped this frame.
            if (!TryAnchor(model, assets, effect.TargetKey, out EmotePoint anchor, out float spread))
                continue;
            string path = VoiceEffectPath(effect.Kind);
            if (!assets.TryGet(path, out CanvasBitmap bitmap))
                continue;
            float distance = EmoteMotion.SpreadScale(spread);
            // The horizontal offset is the variation times 30, scaled by the anchor's spread, plus
            // a ±14 sine sway covering 1.5 cycles over the effect's life. The vertical position
            // starts 46 above the anchor and rises a further 105.
            float x = anchor.X + effect.Variation * 30f * distance + MathF.Sin(progress * MathF.PI * 3f) * 14f;
            float y = anchor.Y - 46f - progress * 105f;
            // Opacity stays full until 68% progress and then falls linearly to 0; at 0.84 it is
            // 0.5.
            float opacity = progress < 0.68f ? 1f : 1f - (progress - 0.68f) / 0.32f;
            // Scale grows from 0.72 to 0.96 during the first 18% of progress and then holds.
            float scale = 0.72f + MathF.Min(1f, progress / 0.18f) * 0.24f;
            // The scale is applied first and then the translation, so the 84x84 rect centred on
            // the origin lands centred on (x, y); the saved transform is restored afterwards.
            Matrix3x2 transform = drawing.Transform;
            drawing.Transform = Matrix3x2.CreateScale(scale)
                * Matrix3x2.CreateTranslation(x, y) * transform;
            DrawImageWithOpacity(drawing, bitmap, new Rect(-42, -42, 84, 84), opacity);
            drawing.Transform = transform;
        }
    }

    /// <summary>
    /// The Note kind maps to the note asset and every other kind maps to the speech asset.
    /// </summary>
    internal static string VoiceEffectPath(WorldVoiceEffectKind kind)
        => WorldItemAssets.PathOf(
            kind == WorldVoiceEffectKind.Note
                ? "world.voice.note"
                : "world.voice.speech");

    private bool HandleDrawSessionFailure(Exception ex)
    {
        // The post-increment compares before counting, so only the first three failures (counts 0,
        // 1 and 2) are reported. Whatever DegradeTextFonts returns decides whether
        // RenderWindowView swallows the exception.
        if (reportedDrawSessionFailures++ < 3)
        {
            CrashReport.Write("WorldSceneRenderer.DrawSession", ex, DescribeTextFonts());
        }
        return DegradeTextFonts();
    }

    private void DrawBackground(CanvasDrawingSession drawing, WorldBackgroundState background, WorldAssetCache assets, in WorldOutputView outputView, int outputWidth, int outputHeight)
    {
        // With a transparent margin only the stage is filled with the background colour;
        // otherwise the whole target is.
        if (outputView.Enabled && outputView.MarginTransparent)
        {
            drawing.Clear(Color.FromArgb(0, 0, 0, 0));
            WorldClientRect stage = outputView.StageRect;
            if (!stage.IsEmpty)
                drawing.FillRectangle(new Rect(stage.X, stage.Y, stage.Width, stage.Height), ToColor(background.Color));
        }
        else
        {
            drawing.Clear(ToColor(background.Color));
        }
        // Non-image modes end after the colour fill.
        if (background.Mode != WorldBackgroundMode.Image)
            return;
        // With an output view, the image fills the view's BackgroundRect under the projection
        // alone, since the view transform is installed only after DrawBackground returns.
        if (outputView.Enabled)
        {
            // The source is decoded at the background rect's output pixel size.
            WorldClientRect stage = outputView.BackgroundRect;
            if (stage.IsEmpty)
                return;
            // docScale is the larger output-pixel-per-scene-unit ratio, used to turn the rect size
            // into output pixels for decoding.
            double docScale = Math.Max(outputWidth / sceneCanvas.SceneWidth, outputHeight / sceneCanvas.SceneHeight);
            assets.NoteDisplaySize(background.AssetKey, stage.Width * docScale, stage.Height * docScale);
            if (assets.TryGetFirst(background.AssetKey, out CanvasBitmap stagedBackground))
                DrawBackgroundImage(drawing, stagedBackground, new Rect(stage.X, stage.Y, stage.Width, stage.Height));
            return;
        }
        // A zoom above 1 enlarges the image about the scene centre. A 1920x1080 scene at zoom 1.5
        // draws 2880x1620 at (-480, -270).
        double zoom = backgroundZoomForOutput;
        if (zoom > 1.0)
        {
            double zoomedWidth = sceneCanvas.SceneWidth * zoom;
            double zoomedHeight = sceneCanvas.SceneHeight * zoom;
            NoteDisplaySize(assets, background.AssetKey, zoomedWidth, zoomedHeight);
            if (assets.TryGetFirst(background.AssetKey, out CanvasBitmap zoomedBackground))
            {
                DrawBackgroundImage(drawing, zoomedBackground, new Rect(
                    (sceneCanvas.SceneWidth - zoomedWidth) / 2.0, (sceneCanvas.SceneHeight - zoomedHeight) / 2.0,
                    zoomedWidth, zoomedHeight));
            }
            return;
        }

        // At zoom 1 or below, the image exactly covers the scene rect.
        NoteDisplaySize(assets, background.AssetKey, sceneCanvas.SceneWidth, sceneCanvas.SceneHeight);
        if (assets.TryGetFirst(background.AssetKey, out CanvasBitmap bitmap))
        {
            DrawBackgroundImage(drawing, bitmap, new Rect(0, 0, sceneCanvas.SceneWidth, sceneCanvas.SceneHeight));
        }
    }

    // A portrait scene draws the background centre-cropped to the scene's aspect.
    private void DrawBackgroundImage(CanvasDrawingSession drawing, CanvasBitmap bitmap, Rect destination)
    {
        // Landscape scenes, or sources whose aspect already matches, draw the whole bitmap scaled
        // into the destination.
        if (!sceneCanvas.IsLandscape && BackgroundCrop(bitmap.Size, sceneCanvas) is Rect crop)
        {
            drawing.DrawImage(bitmap, destination, crop);
            return;
        }
        drawing.DrawImage(bitmap, destination);
    }

    // Returns the centred source-space rect matching the scene's aspect, or null when the
    // size is empty or the aspects already match.
    internal static Rect? BackgroundCrop(Size size, WorldCanvasSize canvas)
    {
        // The negated test also returns null for NaN sizes, not only for zero or negative ones.
        if (!(size.Width > 0 && size.Height > 0))
            return null;
        double target = canvas.SceneWidth / canvas.SceneHeight;
        double aspect = size.Width / size.Height;
        // Aspects within 0.1% of the target are treated as matching.
        if (Math.Abs(aspect - target) <= target * 0.001)
            return null;
        // A wider source keeps its full height and trims both sides. A 1920x1080 source for a
        // 1080x1920 scene has a target of 0.5625, so keepWidth is 607.5 at x = 656.25; a taller
        // source keeps its full width and trims the top and bottom instead.
        if (aspect > target)
        {
            double keepWidth = size.Height * target;
            return new Rect((size.Width - keepWidth) / 2.0, 0, keepWidth, size.Height);
        }
        double keepHeight = size.Width / target;
        return new Rect(0, (size.Height - keepHeight) / 2.0, size.Width, keepHeight);
    }

    private void DrawImage(CanvasDrawingSession drawing, WorldImageState image, WorldAssetCache assets, long unixNowMs)
    {
        var destination = new Rect(image.X, image.Y, image.Width, image.Height);
        // The display size is recorded before the fetch, so the cache is told the size this image
        // is drawn at.
        NoteDisplaySize(assets, image.AssetKey, image.Width, image.Height);
        // The frame is chosen using the wall-clock time, not the render loop's time.
        if (assets.TryGetFrame(image.AssetKey, unixNowMs, out CanvasBitmap bitmap))
        {
            // An image that is still uploading draws at 55% opacity with a blue outline.
            if (image.IsUploading)
            {
                DrawImageWithOpacity(drawing, bitmap, destination, 0.55f);
                drawing.DrawRectangle(destination, Color.FromArgb(255, 128, 200, 255), 3.0f);
            }
            else
            {
                drawing.DrawImage(bitmap, destination);
            }
            return;
        }
        // When no bitmap is available, a translucent dark box is drawn with a red outline if
        // loading failed or a blue one otherwise, plus centred wrapped status text.
        drawing.FillRectangle(destination, Color.FromArgb(144, 36, 41, 51));
        drawing.DrawRectangle(
            destination,
            image.LoadFailed ? Color.FromArgb(255, 255, 104, 104) : Color.FromArgb(255, 128, 200, 255),
            3.0f);
        string status = image.LoadFailed ? "画像を取得できません" : "アップロード／取得中";
        // The layout key includes the image's object id, so each image gets its own status layout.
        CanvasTextLayout layout = GetWrappedTextLayout(
            drawing,
            new TextLayoutKey("image-status", image.ObjectId, 0),
            status,
            destination,
            AppFonts.FamilyOf(FontRole.UiText),
            22f,
            WorldItemFontWeight.Regular,
            WorldItemFontStyle.Normal,
            CanvasWordWrapping.Wrap,
            CanvasHorizontalAlignment.Center,
            CanvasVerticalAlignment.Center,
            false);
        drawing.DrawTextLayout(layout, (float)destination.X, (float)destination.Y, Color.FromArgb(232, 255, 255, 255));
    }

    /// <summary>
    /// A rect must be finite, at least 1 unit on each side, and within MaxSceneCoordinate on every
    /// component; for example, a width of 0.5 is rejected.
    /// </summary>
    private static bool IsDrawableRect(double x, double y, double width, double height)
        => double.IsFinite(x) && double.IsFinite(y)
           && double.IsFinite(width) && double.IsFinite(height)
           && width >= 1 && height >= 1
           && width <= MaxSceneCoordinate && height <= MaxSceneCoordinate
           && Math.Abs(x) <= MaxSceneCoordinate && Math.Abs(y) <= MaxSceneCoordinate;

    private void ReportUndrawableItem(WorldItemState item)
    {
        // Each item id is reported once until DrawItem sees a drawable rect for it again and
        // clears the entry.
        if (!reportedUndrawableItems.Add(item.ItemId))
            return;
        CrashReport.Write(
            "WorldSceneRenderer.DrawItem",
            ex: null,
            extra: $"アイテムの寸法が描画できない値でした (描画を飛ばしました): item={item.ItemId} " +
                    $"kind={item.Kind} x={item.X:0.###} y={item.Y:0.###} " +
                    $"w={item.Width:0.###} h={item.Height:0.###}");
    }

    private void DrawItem(CanvasDrawingSession drawing, WorldItemState item, WorldSceneModel model, WorldAssetCache assets, WorldDynamicItemContext context, long unixNowMs)
    {
        if (!IsDrawableRect(item.X, item.Y, item.Width, item.Height))
        {
            ReportUndrawableItem(item);
            return;
        }
        reportedUndrawableItems.Remove(item.ItemId);
        switch (item)
        {
            case WorldClockItemState clock: DrawClock(drawing, clock); break;
            case WorldCalendarItemState calendar: DrawCalendar(drawing, calendar); break;
            case WorldCountdownItemState countdown:
            {
                // Remaining time is clamped at zero and rounded up to whole seconds: 1500 ms shows
                // 2, 1000 ms shows 1, and 1 ms shows 1.
                long remaining = Math.Max(0L, countdown.StartSeconds * 1000L - countdown.ElapsedMs(unixNowMs));
                DrawTimer(drawing, countdown, WorldItemRules.FormatDuration((remaining + 999L) / 1000L, countdown.Format));
                break;
            }
            case WorldPictureItemState picture: DrawPicture(drawing, picture, model, assets, unixNowMs); break;
            case WorldSpoutInputItemState spout: DrawSpoutInput(drawing, spout); break;
            case WorldBrowserItemState browser: DrawBrowser(drawing, browser); break;
            case WorldShapeItemState shape: DrawShape(drawing, shape); break;
            case WorldBpmItemState bpm: DrawBpm(drawing, bpm, unixNowMs); break;
            // Count-up time is truncated instead, so 1999 ms shows 1.
            case WorldCountupItemState countup: DrawTimer(drawing, countup, WorldItemRules.FormatDuration(countup.ElapsedMs(unixNowMs) / 1000L, countup.Format)); break;
            case WorldBgmTitleItemState bgm: DrawTextItem(drawing, bgm, bgm.SynchronizedTitle, 0.42f); break;
            case WorldSongTitleItemState song: DrawTextItem(drawing, song, song.SynchronizedTitle, 0.42f); break;
            case WorldLyricsItemState lyrics: DrawLyrics(drawing, lyrics, context); break;
            // MV lyrics use the text layout device when one is set, and the drawing session's
            // device otherwise.
            case WorldMvLyricsItemState mvLyrics: mvLyricsRenderer.Draw(drawing, textLayoutDevice ?? drawing.Device, mvLyrics, context, unixNowMs); break;
            case WorldDiceItemState dice: DrawDice(drawing, dice, assets, unixNowMs); break;
            case WorldRouletteItemState roulette: DrawRoulette(drawing, roulette, unixNowMs); break;
            case WorldBuzzerItemState buzzer: DrawBuzzer(drawing, buzzer, model, assets, unixNowMs); break;
            case WorldYouTubeChatItemState youTubeChat: DrawYouTubeChat(drawing, youTubeChat, unixNowMs); break;
            case WorldYouTubeCommentRainItemState youTubeRain: DrawYouTubeRain(drawing, youTubeRain); break;
            case WorldYouTubeCommentItemState youTubeComment: DrawYouTubeComment(drawing, youTubeComment, unixNowMs); break;
            case WorldYouTubeCommentersItemState youTubeCommenters: DrawYouTubeCommenters(drawing, youTubeCommenters, unixNowMs); break;
            case WorldLayoutTextItemState text: DrawLayoutText(drawing, text, text.DisplayText, unixNowMs); break;
            case WorldCounterItemState counter: DrawCounter(drawing, counter); break;
            case WorldBreakoutItemState breakout: DrawBreakout(drawing, breakout, unixNowMs); break;
            case WorldTicTacToeItemState ticTacToe: DrawTicTacToe(drawing, ticTacToe); break;
            case WorldOthelloItemState othello: DrawOthello(drawing, othello); break;
            case WorldPongItemState pong: DrawPong(drawing, pong, unixNowMs); break;
            case WorldCheersItemState cheers: DrawCheers(drawing, cheers, assets, unixNowMs); break;
            case WorldMovingLightItemState movingLight: WorldMovingLightRenderer.Draw(drawing, movingLight, unixNowMs); break;
            case WorldEffectItemState effect: effectRenderer.Draw(drawing, effect, unixNowMs, textLayoutDevice, assets); break;
            case WorldJukeboxItemState jukebox:
                DrawJukebox(drawing, jukebox, assets, unixNowMs);
                break;
            case WorldVoiceGraphItemState voiceGraph: DrawVoiceGraph(drawing, voiceGraph, unixNowMs); break;
            case WorldSetlistItemState setlist: DrawSetlist(drawing, setlist, unixNowMs); break;
        }
        // The border is drawn after the item's own content for every kind except pictures, shapes,
        // setlists and YouTube comments, including kinds that match no case above; it is not drawn
        // when the item draw throws.
        if (item is not WorldPictureItemState and not WorldShapeItemState and not WorldSetlistItemState and not WorldYouTubeCommentItemState)
            DrawItemBorder(drawing, item);
    }
}
