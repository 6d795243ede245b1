/*
 * Draws the overlay pieces of the world scene and manages the offscreen surfaces for dice. Emotes,
 * burst particles and remote mouse cursors are drawn straight into the caller's drawing session,
 * anchored on avatar positions looked up in the scene model. Dice go through two steps. QueueDice
 * decides per die whether its cached surface is stale and collects the stale ones in diceFrame,
 * RenderDiceFrame renders them on the shared dice GPU, and TryGetDiceSurface later hands out the
 * finished bitmap with spill-adjusted bounds. RenderItemImage draws a single item into a new
 * standalone render target. Dispose tears down every device-bound cache.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using Microsoft.Graphics.Canvas;
using Windows.Graphics.Imaging;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using MessagePack;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using System.Collections.Concurrent;
using System.Diagnostics; using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Buffers; using System.IO.Compression; using System.Security.Cryptography;
using System.Threading.Channels;
using Windows.Media.SpeechRecognition;
using Windows.Media.SpeechSynthesis;
using Windows.Security.Cryptography;

namespace PribeZa;
internal sealed partial class WorldSceneRenderer : IDisposable
{
    /// <summary>
    /// Each pinned emote is a 96x96 bitmap centred horizontally on the avatar's head anchor,
    /// spanning from 108 to 12 units above it. The entry is skipped when the avatar is missing or
    /// hidden, or when the bitmap is not loaded.
    /// </summary>
    void DrawPinnedEmotes(CanvasDrawingSession drawing, WorldSceneModel model, IReadOnlyDictionary<string, EmoteKind> pinned, WorldAssetCache assets)
    {
        foreach (KeyValuePair<string, EmoteKind> pin in pinned)
        {
            if (!TryAnchor(model, assets, pin.Key, out EmotePoint anchor, out _)) continue;
            if (!assets.TryGet(EmotePath(pin.Value), out CanvasBitmap bitmap)) continue;
            drawing.DrawImage(bitmap, new Rect(anchor.X - 48f, anchor.Y - 108f, 96f, 96f));
        }
    }
    void DrawEmotes(CanvasDrawingSession drawing, WorldSceneModel model, IReadOnlyList<WorldEmoteState> emotes, WorldAssetCache assets, long nowMs)
    {
        foreach (WorldEmoteState emote in emotes)
        {
            // Life is the elapsed fraction of the emote's duration, e.g. start 1000, duration
            // 2000, now 1500 gives 0.25; anything outside [0, 1) is not drawn.
            float life = (nowMs - emote.StartMs) / (float)emote.DurationMs;
            if (life < 0f || life >= 1f
                || !TryAnchor(model, assets, emote.SourceKey, out EmotePoint source, out float sourceSize)) continue;
            bool targeted = TryAnchor(model, assets, emote.TargetKey, out EmotePoint target, out float targetSize);
            // Without a shown target avatar the emote uses its source as target, so it plays out
            // in place.
            if (!targeted) { target = source; targetSize = sourceSize; }
            bool bursting = EmoteCatalog.IsCyalume(emote.Kind);
            EmoteMotionSample motion = EmoteMotion.Sample(source, target, life, emote.Self, emote.Variation, bursting, sourceSize, targetSize);
            if (!assets.TryGet(EmotePath(emote.Kind), out CanvasBitmap bitmap)) continue;
            float lift = bursting ? 48f : 0f;
            Matrix3x2 saved = drawing.Transform;
            // Matrices apply left to right. With a lift of 48 the image is first raised so that
            // its bottom-centre edge sits at the origin, and scale and rotation therefore pivot
            // there. Then it is moved to the motion point, pushed down by the same lift. Without a
            // lift the pivot is the image centre.
            drawing.Transform = Matrix3x2.CreateTranslation(0f, -lift)
                * Matrix3x2.CreateScale(motion.Scale)
                * Matrix3x2.CreateRotation(motion.RotationDegrees * MathF.PI / 180f)
                * Matrix3x2.CreateTranslation(motion.X, motion.Y + lift)
                * saved;
            drawing.DrawImage(bitmap,
                new Rect(-48f, -48f, 96f, 96f),
                bitmap.Bounds, motion.Opacity);
            // The saved transform is restored so that later draws in the same session are not
            // moved by this emote.
            drawing.Transform = saved;
        }
    }
    /// <summary>
    /// Each particle follows a ballistic path: x = x0 + vx·t and y = y0 + vy·t + ½·g·t², with t in
    /// seconds. Particles outside their lifetime, or whose bitmap is not loaded, are skipped.
    /// </summary>
    static void DrawItemBurstParticles(CanvasDrawingSession drawing, IReadOnlyList<WorldItemBurstParticleState> particles, WorldAssetCache assets, long nowMs)
    {
        foreach (WorldItemBurstParticleState particle in particles)
        {
            float elapsed = (nowMs - particle.StartMs) / 1000f;
            float duration = particle.DurationMs / 1000f;
            if (elapsed < 0f || elapsed >= duration) continue;
            string path = EmotePath(particle.Kind);
            if (!assets.TryGet(path, out CanvasBitmap bitmap)) continue;
            float progress = elapsed / duration;
            float x = particle.StartX + particle.VelocityX * elapsed;
            float y = particle.StartY + particle.VelocityY * elapsed
                + 0.5f * particle.Gravity * elapsed * elapsed;
            // Opacity stays full for the first 72% of life and then fades linearly, e.g. progress
            // 0.86 gives (0.14)/0.28 = 0.5.
            float opacity = progress < 0.72f ? 1f
                : Math.Clamp((1f - progress) / 0.28f, 0f, 1f);
            // Scale pulses from 0.82 at birth up to the full particle scale at mid-life and back
            // to 0.82 at the end.
            float scale = particle.Scale * (0.82f + 0.18f * MathF.Sin(MathF.PI * progress));
            float radians = (particle.RotationDegrees
                + particle.SpinDegreesPerSecond * elapsed) * MathF.PI / 180f;
            Matrix3x2 saved = drawing.Transform;
            drawing.Transform = Matrix3x2.CreateScale(scale)
                * Matrix3x2.CreateRotation(radians)
                * Matrix3x2.CreateTranslation(x, y) * saved;
            drawing.DrawImage(bitmap, new Rect(-48, -48, 96, 96), bitmap.Bounds, opacity);
            drawing.Transform = saved;
        }
    }
    void DrawMouseCursors(CanvasDrawingSession drawing, CanvasDevice device,
        WorldSceneModel model, WorldAssetCache assets, long unixNowMs)
    {
        // Only cursors that are both visible and have a known position are drawn.
        foreach (WorldMouseCursorState cursor in model.MouseCursors.Values)
        {
            if (!cursor.IsVisible || !cursor.HasPosition) continue;
            DrawMouseCursor(drawing, device, model, assets, cursor, unixNowMs);
        }
    }
    void DrawMouseCursor(CanvasDrawingSession drawing, CanvasDevice device,
        WorldSceneModel model, WorldAssetCache assets, WorldMouseCursorState cursor, long unixNowMs)
    {
        float x = (float)cursor.X;
        float y = (float)cursor.Y;
        float direction = cursor.FacingRight ? 1f : -1f;
        // The arrow is drawn three times: a translucent black copy offset by (3, 4) as a shadow, a
        // white fill, and a dark outline 3 units wide.
        CanvasGeometry arrow = CursorArrow(device, cursor.FacingRight);
        drawing.FillGeometry(arrow, x + 3f, y + 4f, Color.FromArgb(144, 0, 0, 0));
        drawing.FillGeometry(arrow, x, y, Color.FromArgb(255, 255, 255, 255));
        drawing.DrawGeometry(arrow, x, y, Color.FromArgb(255, 18, 22, 32), 3f);
        WorldAvatarState? avatar = model.Avatars.Find(candidate => string.Equals(candidate.UserId, cursor.UserId, StringComparison.Ordinal));
        // The avatar badge sits 50 units below the tip and 50 units to the side opposite the
        // facing direction, where the arrow's tail points.
        float centerX = x - direction * 50f;
        float centerY = y + 50f;
        uint background = CloudAvatar.PresetBackgroundRgb(cursor.UserId);
        // The preset is packed as 0xRRGGBB, and each byte cast keeps the low eight bits, e.g.
        // 0x3366CC gives R 0x33, G 0x66, B 0xCC.
        Color backgroundColor = Color.FromArgb(255, (byte)(background >> 16), (byte)(background >> 8), (byte)background);
        drawing.FillEllipse(centerX + 2f, centerY + 3f, 20f, 20f, Color.FromArgb(144, 0, 0, 0));
        drawing.FillEllipse(centerX, centerY, 20f, 20f, backgroundColor);
        // The icon is painted only when the cursor's user has an avatar with a non-empty cursor
        // icon key and the cache yields a frame for the current time. Otherwise the badge shows
        // just its background colour.
        if (avatar != null && avatar.CursorIconKey.Length > 0
            && assets.TryGetFrame(avatar.CursorIconKey, unixNowMs, out CanvasBitmap icon))
            FillImageEllipse(drawing, device, icon, new Rect(centerX - 20f, centerY - 20f, 40f, 40f),
                centerX, centerY, 20f, 20f, 1f);
        drawing.DrawEllipse(centerX, centerY, 20f, 20f, Color.FromArgb(255, 255, 255, 255), 2.5f);
    }

    /// <summary>
    /// Emote bitmaps are looked up by full path under the app's base directory in Resource/Emotes,
    /// and that path also serves as the asset cache key.
    /// </summary>
    internal static string EmotePath(EmoteKind kind) => Path.Combine(AppContext.BaseDirectory, "Resource", "Emotes", EmoteCatalog.AssetFileName(kind));
    /// <summary>
    /// The anchor is the avatar's horizontal centre, and its height is the head-top fraction minus
    /// the motion offset fraction of the avatar's height. For example, Y 100, height 200, head top
    /// 0.18 and offset 0.05 give 100 + 200·0.13 = 126. When the avatar is absent or not shown, the
    /// method returns false with a default anchor and size 96. Otherwise size is the avatar's
    /// width.
    /// </summary>
    bool TryAnchor(WorldSceneModel model, WorldAssetCache assets, string key, out EmotePoint anchor, out float size)
    {
        WorldAvatarState? avatar = model.Avatars.Find(x => string.Equals(x.UserId, key, StringComparison.Ordinal));
        if (avatar is null || !model.IsAvatarShown(avatar))
        {
            anchor = default;
            size = 96f;
            return false;
        }
        size = (float)avatar.Width;
        anchor = new EmotePoint(
            (float)(avatar.X + avatar.Width / 2.0),
            (float)(avatar.Y + avatar.Height * (HeadTopFraction(avatar, assets) - avatar.MotionOffsetFraction)));
        return true;
    }
    float HeadTopFraction(WorldAvatarState avatar, WorldAssetCache assets)
    {
        // The lookup order is a VRM head top when one is known, then 0 for voxel and chibi
        // figures, then the asset cache's value, and finally 0.18 of the height.
        if (TryGetVrmHeadTop(avatar.UserId, out float vrmHeadTop)) return vrmHeadTop;
        if (avatar.FigureKind is FigureKind.Voxel or FigureKind.Chibi) return 0f;
        return assets.TryGetHeadTop(avatar.AssetKey, out float headTop) ? headTop : 0.18f;
    }
    static Color ToColor(WorldColor color) => Color.FromArgb(color.A, color.R, color.G, color.B);
    internal string DiagnosticSummary()
    {
        int layouts = 0;
        foreach (List<CachedTextLayout> bucket in textLayoutCache.Values) layouts += bucket.Count;
        long calendarBytes = 0;
        foreach (CalendarSurface calendar in calendarSurfaces.Values)
            if (calendar.Bitmap is { } bitmap)
                calendarBytes += (long)bitmap.SizeInPixels.Width * bitmap.SizeInPixels.Height * 4L;
        string targetSize = target is null
            ? "none" : $"{target.SizeInPixels.Width}x{target.SizeInPixels.Height}";
        return $"renderer target={targetSize} targetCreate={targetCreateCount} targetDispose={targetDisposeCount} "
            + $"layouts={layouts} layoutHit={textLayoutHitCount} layoutMiss={textLayoutMissCount} "
            + $"layoutRetired={textLayoutRetireCount} textGeometry={textGeometryCache.Count} "
            + $"formats={TextFormats.Count} formatHit={TextFormats.HitCount} formatMiss={TextFormats.CreateCount} "
            + $"formatOffThread={TextFormats.OffThreadCount} formatOffThreadMaxMs={TextFormats.OffThreadMaxMs:0.0} "
            + $"formatRetired={textFormatRetireCount} shapes={shapeCache.Count} shapeHit={shapeHitCount} "
            + $"shapeMiss={shapeMissCount} shapeCreate={shapeCreateCount} shapeRetired={shapeRetireCount} "
            + $"shapeItems={shapeItemCache.Count} shapeItemGeometryCreate={shapeItemGeometryCreateCount} "
            + $"shapeItemBrushCreate={shapeItemBrushCreateCount} "
            + $"textClipDirect={textClipper.DirectCount} textClipLayer={textClipper.LayerCount} "
            + $"calendars={calendarSurfaces.Count} calendarMiB={calendarBytes / 1048576.0:F1} "
            + $"calendarCreate={calendarSurfaceCreateCount} calendarDispose={calendarSurfaceDisposeCount} "
            + $"calendarRedraw={calendarSurfaceRedrawCount} "
            + $"voiceGraphs={voiceGraphSurfaces.Count} voiceGraphCreate={voiceGraphSurfaceCreateCount} "
            + $"voiceGraphDispose={voiceGraphSurfaceDisposeCount} voiceGraphRedraw={voiceGraphSurfaceRedrawCount} "
            + $"retiredNow={retiredDrawResources.Count} "
            + mvLyricsRenderer.DiagnosticSummary();
    }

    public void Dispose()
    {
        // The target is counted as disposed only when one existed, which keeps targetCreate and
        // targetDispose comparable in the diagnostics.
        if (target is not null) { target.Dispose(); targetDisposeCount++; }
        target = null;
        ReleaseForegroundTarget();
        ReleaseWindowViewTarget();
        ClearTextLayoutCache();
        ClearTextFormatCache();
        ClearShapeCache();
        ClearReusedDrawObjects();
        DisposeRetiredTextLayouts();
        DisposeRetiredDrawResources();
        textLayoutDevice = null;
        DisposeCalendarSurfaces();
        DisposeVoiceGraphSurfaces();
        DisposeVrm();
        DisposeDice();
        mvLyricsRenderer.Dispose();
        effectRenderer.Dispose();
        DisposeSpoutInputEffects();
    }
    // One offscreen surface per live die, rendered at the framing's fitted
    // size. Roll progress comes from wall-clock milliseconds since the roll
    // started, so peers that receive the same roll render the same progression.
    // Surfaces are evicted five seconds after a die stops drawing.
    private void RefreshDiceSurfaces(CanvasDevice device, WorldSceneModel model, long nowMs)
    {
        // With no slots and no dice items there is nothing to render or evict. When slots remain
        // but the dice are gone, the method still runs so that the expiry pass can drop them.
        if (diceSlots.Count ==0)
            if (!model.Items.Exists(i => i is WorldDiceItemState)) return;
        // Two clocks are used. nowMs stamps slot use for eviction, and the Unix time drives roll
        // progress, which is shared across peers.
        long unixNowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        diceFrame.Clear();
        foreach (WorldItemState item in model.Items)
        {
            if (item is not WorldDiceItemState dice) continue;
            if (!dice.IsVisible) continue;
            if (!IsDrawableRect(dice.X, dice.Y, dice.Width, dice.Height)) continue;
            QueueDice(dice, displayScale, nowMs, unixNowMs);
        }
        if (diceFrame.Count > 0) RenderDiceFrame(device);
        // Expired ids are collected first and removed in a second pass, so the slot dictionary is
        // not changed while it is being enumerated.
        foreach ((string itemId, DiceSlot slot) in diceSlots)
            if (nowMs - slot.UsedAtMs > 5000L) diceExpired.Add(itemId);
        foreach (string itemId in diceExpired)
        {
            diceSlots[itemId].Surface?.Dispose();
            diceSlots.Remove(itemId);
        }
        diceExpired.Clear();
    }
    /// <summary>
    /// Refreshes one die at an explicit pixel scale for item-image rendering. It runs no eviction
    /// pass.
    /// </summary>
    private void RefreshDiceSurfaceForImage(
        CanvasDevice device, WorldDiceItemState dice, float pixelScale, long nowMs, long unixNowMs)
    {
        diceFrame.Clear();
        QueueDice(dice, pixelScale, nowMs, unixNowMs);
        if (diceFrame.Count > 0) RenderDiceFrame(device);
    }
    private void QueueDice(
        WorldDiceItemState dice, double pixelScale, long nowMs, long unixNowMs)
    {
        if (!diceSlots.TryGetValue(dice.ItemId, out DiceSlot? slot))
        {
            slot = new DiceSlot();
            diceSlots[dice.ItemId] = slot;
        }
        // The use time is stamped even for a failed slot. While the die keeps drawing, the slot
        // stays alive and is not recreated and retried; retry can only happen after five idle
        // seconds evict it.
        slot.UsedAtMs = nowMs;
        if (slot.Failed) return;
        WorldDiceShape shape = WorldDiceScene.ShapeOf(dice.Sides, dice.Sphere100);
        // A rolling die reports its elapsed milliseconds clamped to 0–999, and 1000 marks a
        // settled die. Values below 1000 also select the rolling framing.
        int progressMs = dice.IsRolling(unixNowMs)
            ? (int)Math.Clamp(unixNowMs - dice.RollStartedUnixMs, 0L, 999L) : 1000;
        WorldDiceFraming framing = WorldDiceScene.Framing(shape, progressMs < 1000);
        (double framedWidth, double framedHeight, _) = framing.Fit(dice.Width, dice.Height);
        // The larger framed side is capped at about 1024 pixels, e.g. 400x300 at scale 4 requests
        // 1600, giving a limit of 0.64 and a 1024x768 surface. Each side is then held between 8
        // and MaxDiceSurfaceSide.
        double requested = Math.Max(framedWidth, framedHeight) *
            (double.IsFinite(pixelScale) && pixelScale > 0 ? pixelScale : 1);
        double requestedLimit = requested > 1024
            ? 1024 / requested : 1;
        int width = Math.Clamp((int)Math.Ceiling(framedWidth * pixelScale * requestedLimit), 8, MaxDiceSurfaceSide);
        int height = Math.Clamp((int)Math.Ceiling(framedHeight * pixelScale * requestedLimit), 8, MaxDiceSurfaceSide);
        // The key holds every input that changes the rendered pixels, so an equal key means the
        // existing surface can be reused as is.
        DiceKey key = new(shape, dice.DisplayFace, dice.RollSeed, progressMs,
            WorldDiceItemState.Rgb(dice.BodyColor), WorldDiceItemState.Rgb(dice.InkColor), width, height);
        // Key equality keeps the GPU idle between roll progressions; a slot
        // without a surface is re-rendered like a key change.
        if (slot.HasKey && slot.Key == key && slot.Surface?.Surface != null) return;
        diceFrame.Add((slot, dice, key));
    }
    private void RenderDiceFrame(CanvasDevice device)
    {
        // After a device change the GPU is rebuilt, but the slots are kept. DisposeDice(true)
        // clears their keys, so every queued die renders again on the new device.
        if (diceGpu != null && diceGpu.CanvasDevice != device) DisposeDice(true);
        if (diceGpu == null)
        {
            // A device on which the dice GPU could not be created keeps the
            // slots empty until a new device arrives.
            if (ReferenceEquals(diceGpuFailedDevice, device)) return;
            try { diceGpu = new WorldDiceGpu(device); }
            catch (Exception ex) when (!device.IsDeviceLost(ex.HResult))
            {
                diceGpuFailedDevice = device;
                RenderDiagnostics.Record("dice-gpu-failed", ex.Message);
                return;
            }
        }
        // Surfaces are allocated and sized outside the device lock. A failure here disposes only
        // that slot's surface and leaves the other dice to render.
        foreach ((DiceSlot slot, _, DiceKey key) in diceFrame)
        {
            try
            {
                slot.Surface ??= new WorldDiceSurface(diceGpu);
                slot.Surface.PrepareSurface(key.Width, key.Height);
            }
            catch (Exception ex) when (!device.IsDeviceLost(ex.HResult))
            {
                FailDiceSlot(slot, ex);
            }
        }
        using (device.Lock())
        {
            foreach ((DiceSlot slot, WorldDiceItemState dice, DiceKey key) in diceFrame)
            {
                if (slot.Failed || slot.Surface == null) continue;
                try
                {
                    WorldDiceFraming framing = WorldDiceScene.Framing(key.Shape, key.ProgressMs < 1000);
                    WorldDiceView view = framing.Fit(dice.Width, dice.Height).View;
                    dicePoses.Clear();
                    // The last argument is the height over the smaller side, with a floor of 0.001
                    // against division by zero, e.g. 100x200 gives 2.0 and 200x100 gives 1.0.
                    WorldDiceScene.Poses(shape => diceGpu!.Mesh(shape).Mesh, key.Shape, key.Face,
                        key.Seed, key.ProgressMs / 1000f, WorldDiceCamera.Default, dicePoses,
                        new Vector2(dice.RollFromX, dice.RollFromY),
                        (float)(dice.Height / Math.Max(0.001, Math.Min(dice.Width, dice.Height))));
                    slot.Surface.Render(key.Width, key.Height, dicePoses,
                        new WorldDiceColors("", key.Body, key.Ink), WorldDiceCamera.Default, view);
                    // The key and spill values are recorded only after a successful render, so a
                    // die whose render failed is never treated as up to date.
                    slot.Key = key;
                    slot.HasKey = true;
                    slot.Spill = framing.Spill;
                    slot.TopSpill = framing.TopSpill(dice.Width, dice.Height);
                }
                catch (Exception ex) when (!device.IsDeviceLost(ex.HResult))
                {
                    slot.Failed = true;
                    RenderDiagnostics.Record("dice-render-failed", ex.Message);
                }
            }
        }
        // Slots that failed inside the locked render pass have their surfaces released here, after
        // the lock ends. Their error was already recorded, so no exception is passed.
        foreach ((DiceSlot slot, _, _) in diceFrame)
            if (slot.Failed && slot.Surface != null) FailDiceSlot(slot);
        diceFrame.Clear();
    }
    /// <summary>
    /// Marks the slot failed, drops its surface and records the exception when one is given. A
    /// failed slot is skipped by QueueDice until it is evicted.
    /// </summary>
    private static void FailDiceSlot(DiceSlot slot, Exception? ex = null)
    {
        slot.Failed = true;
        slot.Surface?.Dispose();
        slot.Surface = null;
        if (ex != null) RenderDiagnostics.Record("dice-render-failed", ex.Message);
    }
    /// <summary>
    /// The bounds grow by Spill on the left, right and bottom and by TopSpill on top, both as
    /// fractions of the smaller side. For example, a 100x80 die with Spill 0.25 and TopSpill 0.5
    /// gets margins of 20 and 40, giving (X-20, Y-40, 140, 140).
    /// </summary>
    private bool TryGetDiceSurface(WorldDiceItemState dice, out CanvasBitmap? bitmap, out Rect bounds)
    {
        bitmap = null;
        bounds = default;
        if (!diceSlots.TryGetValue(dice.ItemId, out DiceSlot? slot) || slot.Failed || !slot.HasKey) return false;
        CanvasRenderTarget? surface = slot.Surface?.Surface;
        if (surface == null) return false;
        double floorBase = Math.Min(dice.Width, dice.Height);
        double margin = floorBase * slot.Spill;
        double topMargin = floorBase * slot.TopSpill;
        bitmap = surface;
        bounds = new Rect(dice.X - margin, dice.Y - topMargin,
            dice.Width + margin * 2, dice.Height + margin + topMargin);
        return true;
    }
    /// <summary>
    /// With keepSlots the slot entries survive, including their use times and failed flags, but
    /// every surface and key is dropped. Without it the dictionary is emptied as well.
    /// </summary>
    private void DisposeDice(bool keepSlots = false)
    {
        foreach (DiceSlot slot in diceSlots.Values)
        {
            slot.Surface?.Dispose();
            slot.Surface = null;
            slot.HasKey = false;
        }
        if (!keepSlots) diceSlots.Clear();
        diceGpu?.Dispose();
        diceGpu = null;
    }

    /// <summary>
    /// Returns a new render target sized to the item's rotated bounds, and the caller becomes its
    /// owner. It returns null when the item's rectangle is not drawable or the scale is not a
    /// positive finite number.
    /// </summary>
    public CanvasRenderTarget? RenderItemImage(CanvasDevice device, WorldItemState item,
        WorldSceneModel model, WorldAssetCache assets, float scale, long nowMs,
        long? unixNowMs = null)
    {
        WorldRect itemBounds = new(item.X, item.Y, item.Width, item.Height);
        if (!IsDrawableRect(item.X, item.Y, item.Width, item.Height)) return null;
        if (!float.IsFinite(scale) || scale <= 0f) return null;
        WorldRect transformed = WorldObjectTransform.Bounds(itemBounds, item.Rotation);
        double requested = Math.Max(transformed.Width, transformed.Height) * scale;
        // The larger side is capped at 4096 by shrinking the scale, e.g. 3000x1000 at scale 2
        // requests 6000 and becomes about 1.365, giving 4096x1366.
        if (requested > 4096) scale *= (float)(4096.0 / requested);
        int width = Math.Clamp((int)Math.Ceiling(transformed.Width * scale), 1, 4096);
        int height = Math.Clamp((int)Math.Ceiling(transformed.Height * scale), 1, 4096);
        // Refresh the dice snapshot like a frame draw would, so the image is
        // not one frame behind.
        if (item is WorldDiceItemState dice)
            RefreshDiceSurfaceForImage(device, dice, scale, nowMs, unixNowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        CanvasRenderTarget target = new(device, width, height, 96f,
            Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, CanvasAlphaMode.Premultiplied);
        BeginTextLayoutFrame(device);
        mvLyricsRenderer.BeginFrame();
        youTubeWorld = model.Settings.YouTube;
        renderingItemImage = true;
        try
        {
            // The dynamic item context is captured again at most once per 100 ms of nowMs. A stamp
            // of 0 means it has never been captured.
            if (nowMs - dynamicItemContextAtMs >= 100 || dynamicItemContextAtMs == 0)
            {
                dynamicItemContext = WorldDynamicItemContext.Capture();
                dynamicItemContextAtMs = nowMs;
            }
            unixNowMs ??= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            using (CanvasDrawingSession drawing = target.CreateDrawingSession())
            {
                drawing.Clear(Color.FromArgb(0, 0, 0, 0));
                // The item's rotation and flip are applied first. The rotated bounds are then
                // shifted so their top-left is at the origin and stretched to the integer pixel
                // size of the target.
                drawing.Transform = WorldObjectTransform.Matrix(itemBounds, item.Rotation, item.Flip)
                    * Matrix3x2.CreateTranslation((float)-transformed.X, (float)-transformed.Y)
                    * Matrix3x2.CreateScale(width / (float)Math.Max(1, transformed.Width), height / (float)Math.Max(1, transformed.Height));
                DrawItem(drawing, item, model, assets, dynamicItemContext, unixNowMs.Value);
            }
        }
        catch (Exception)
        {
            // The target is disposed before the exception is rethrown, so a failed render leaves
            // nothing for the caller to release. The finally block still resets the per-frame
            // state.
            target.Dispose();
            throw;
        }
        finally
        {
            renderingItemImage = false;
            mvLyricsRenderer.EndFrame();
            EndTextLayoutFrame();
        }
        return target;
    }

    static void DrawImageWithOpacity(CanvasDrawingSession drawing, CanvasBitmap bitmap,
        Rect destination, float opacity)
    {
        // Written as a negated comparison so that NaN, zero and negative opacity all draw nothing,
        // while full opacity takes the plain overload.
        if (!(opacity > 0f)) return;
        if (opacity >= 1f) { drawing.DrawImage(bitmap, destination); return; }
        drawing.DrawImage(bitmap, destination, bitmap.Bounds, opacity);
    }
    /// <summary>
    /// Paints the bitmap clipped to an ellipse through one reused image brush. The brush transform
    /// maps the bitmap's bounds onto the destination rectangle, and the flag records that the brush
    /// now holds a bitmap for ReleaseIconBrushImage.
    /// </summary>
    void FillImageEllipse(CanvasDrawingSession drawing, CanvasDevice device, CanvasBitmap bitmap,
        Rect destination, float centerX, float centerY, float radiusX, float radiusY, float opacity)
    {
        if (!(opacity > 0f)) return;
        Rect source = bitmap.Bounds;
        if (!(source.Width > 0) || !(source.Height > 0)) return;
        iconBrush ??= new CanvasImageBrush(device);
        iconBrush.Image = bitmap;
        iconBrushHoldsImage = true;
        iconBrush.Transform = Matrix3x2.CreateScale((float)(destination.Width / source.Width),
            (float)(destination.Height / source.Height))
            * Matrix3x2.CreateTranslation((float)destination.X, (float)destination.Y);
        iconBrush.Opacity = Math.Min(1f, opacity);
        drawing.FillEllipse(centerX, centerY, radiusX, radiusY, iconBrush);
    }
    /// <summary>
    /// Builds each facing's triangle once and caches it. The tip is at the origin, the axes are
    /// rotated 45° (0.70710677 is cos 45°), and the base is centred 30 units back along the x axis
    /// with a half-width of 13. Facing right, the arrow points up and to the right.
    /// </summary>
    CanvasGeometry CursorArrow(CanvasDevice device, bool facingRight)
    {
        CanvasGeometry? cached = facingRight ? cursorArrowRight : cursorArrowLeft;
        if (cached is not null) return cached;
        float direction = facingRight ? 1f : -1f;
        Vector2 xAxis = new Vector2(direction * 0.70710677f, -0.70710677f);
        Vector2 yAxis = new Vector2(0.70710677f, direction * 0.70710677f);
        Vector2 origin = -xAxis * 30f;
        cached = CanvasGeometry.CreatePolygon(device, new[] {
            new Vector2(0f, 0f),
            origin - yAxis * 13f,
            origin + yAxis * 13f,
        });
        if (facingRight) cursorArrowRight = cached;
        else cursorArrowLeft = cached;
        return cached;
    }

    /// <summary>
    /// Returns true when the text needs clipping. That is the case when the ink is empty, the
    /// transform's scale is degenerate, or the padded ink does not fit inside the clip. The
    /// comparisons are negated so that NaN also counts as not fitting.
    /// </summary>
    static bool NeedsTextClip(CanvasDrawingSession drawing, Rect clip, Rect ink, WorldFontItemState item)
    {
        if (!(ink.Width > 0) || !(ink.Height > 0)) return true;
        Matrix3x2 matrix = drawing.Transform;
        // Each value is the length of one axis of the transform, and the smaller one is taken as
        // the on-screen scale.
        float x = MathF.Sqrt(matrix.M11 * matrix.M11 + matrix.M12 * matrix.M12);
        float y = MathF.Sqrt(matrix.M21 * matrix.M21 + matrix.M22 * matrix.M22);
        float visualScale = Math.Min(x, y);
        if (!float.IsFinite(visualScale) || visualScale < 0.0001f) return true;
        double outline = item.OutlineEnabled && item.OutlineThickness > 0 && item.OutlineColor.A > 0
            ? item.OutlineThickness * 5.0 : 0;
        // The padding is five times the outline thickness plus two device pixels expressed in
        // local units, e.g. 4 units at scale 0.5.
        double padding = outline + 2.0 / visualScale;
        return !(ink.X - padding >= clip.X) || !(ink.Y - padding >= clip.Y)
            || !(ink.X + ink.Width + padding <= clip.X + clip.Width)
            || !(ink.Y + ink.Height + padding <= clip.Y + clip.Height);
    }
    static Rect OffsetInk(Rect ink, double x, double y, double scale)
    {
        // An empty or NaN-sized ink rectangle maps to the default empty rect. Any other rect is
        // scaled about the origin and then offset.
        if (!(ink.Width > 0) || !(ink.Height > 0)) return default;
        return new Rect(x + ink.X * scale, y + ink.Y * scale, ink.Width * scale, ink.Height * scale);
    }
    void ReleaseIconBrushImage()
    {
        // The brush's bitmap reference is dropped only when the brush holds one, and a failure
        // while clearing it is ignored.
        if (!iconBrushHoldsImage || iconBrush is null) return;
        iconBrushHoldsImage = false;
        try { iconBrush.Image = null; } catch { }
    }
    void ClearReusedDrawObjects()
    {
        // The brush and the cached arrows are queued in retiredDrawResources instead of being
        // disposed here. The fields are cleared so that the next use rebuilds them on the current
        // device.
        if (iconBrush is not null) retiredDrawResources.Add(iconBrush);
        if (cursorArrowRight is not null) retiredDrawResources.Add(cursorArrowRight);
        if (cursorArrowLeft is not null) retiredDrawResources.Add(cursorArrowLeft);
        iconBrush = null;
        iconBrushHoldsImage = false;
        cursorArrowRight = null;
        cursorArrowLeft = null;
        textClipper.ResetForNewDevice();
        effectRenderer.ResetForNewDevice();
    }
}
