/*
 * Builds and caches Win2D text layouts for scene items, keeps offscreen bitmaps for voice graph
 * items, and drives VRM avatar loading and gaze. Text layouts are made through a font fallback
 * chain and sized by fit mode. Their geometry and ink bounds are cached per layout object, and
 * retiring a layout drops those entries and queues the layout for disposal later. Turn labels fade
 * out while the local pointer is over them, using per-item fade state. Voice graph bitmaps are
 * refreshed each frame and evicted after 900 idle frames. VRM slots load assets asynchronously,
 * are polled on each refresh, and expire after 5 seconds unused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.UI.Composition;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.UI;
using Windows.UI.Composition;
using Windows.UI.Text;

namespace PribeZa;

sealed partial class WorldSceneRenderer : IDisposable
{
    void ClearTextFormatCache() => TextFormats.Clear();

    /// <summary>
    /// Empties the layout cache without disposing layouts directly: each cached layout goes through
    /// RetireTextLayout, so its geometry and ink entries are dropped and the layout waits for
    /// DisposeRetiredTextLayouts.
    /// </summary>
    void ClearTextLayoutCache()
    {
        foreach (var bucket in textLayoutCache.Values)
        {
            foreach (var cached in bucket)
                RetireTextLayout(cached.Layout);
        }
        textLayoutCache.Clear();
    }

    /// <summary>
    /// Converts a layout to outline geometry once and reuses it until RetireTextLayout removes the
    /// entry and hands the geometry to retiredDrawResources.
    /// </summary>
    CanvasGeometry GetTextGeometry(CanvasTextLayout layout)
    {
        if (textGeometryCache.TryGetValue(layout, out var geometry))
            return geometry;
        geometry = CanvasGeometry.CreateText(layout);
        textGeometryCache.Add(layout, geometry);
        return geometry;
    }

    /// <summary>
    /// If DrawBounds throws, an empty Rect is cached instead, so a layout that failed once is not
    /// measured again on later frames.
    /// </summary>
    Rect GetTextInk(CanvasTextLayout layout)
    {
        if (textInkCache.TryGetValue(layout, out var bounds))
            return bounds;
        try
        {
            bounds = layout.DrawBounds;
        }
        catch
        {
            bounds = default;
        }
        textInkCache[layout] = bounds;
        return bounds;
    }

    void RetireTextLayout(CanvasTextLayout layout)
    {
        // Counts every retirement, including layouts whose geometry or ink was never cached.
        textLayoutRetireCount++;
        if (textGeometryCache.Remove(layout, out var geometry))
            retiredDrawResources.Add(geometry);
        textInkCache.Remove(layout);
        // The layout is only queued here; Dispose happens in DisposeRetiredTextLayouts, so it
        // stays usable until that call runs.
        retiredTextLayouts.Add(layout);
    }

    void DisposeRetiredTextLayouts()
    {
        foreach (var layout in retiredTextLayouts)
        {
            // Exceptions from Dispose are swallowed so that one failing layout does not stop the
            // rest, and the list is still cleared afterwards.
            try
            {
                layout.Dispose();
            }
            catch
            {
            }
        }
        retiredTextLayouts.Clear();
    }

    CanvasTextLayout CreateTextLayoutWithFallback(CanvasDrawingSession drawing, string safeText, TextLayoutDescriptor descriptor)
    {
        // textFontDegradeLevel narrows the chain. At level 0 the order is resolved spec,
        // weight-matched fallback, Segoe UI. At level 1 the resolved spec is skipped. At level 2
        // and above every entry is "Segoe UI", so only one attempt is made.
        string fallbackSpec = textFontDegradeLevel >= 2
            ? "Segoe UI"
            : FallbackFontSpec(descriptor.Weight);
        // A resolved spec that failed earlier sits in rejectedTextFontSpecs, and from then on it
        // is replaced by the fallback without another attempt.
        string primarySpec = textFontDegradeLevel >= 1 || rejectedTextFontSpecs.Contains(descriptor.ResolvedFontSpec)
            ? fallbackSpec
            : descriptor.ResolvedFontSpec;
        var specs = new[] { primarySpec, fallbackSpec, "Segoe UI" };

        Exception? firstError = null;
        for (var i = 0; i < specs.Length; i++)
        {
            var spec = specs[i];
            // Skips a spec already tried earlier in the array, ignoring case. For example, at
            // level 1 the primary and fallback are equal, so only two distinct specs are
            // attempted.
            if (i > 0 && specs.Take(i).Contains(spec, StringComparer.OrdinalIgnoreCase))
                continue;

            try
            {
                return CreateTextLayoutCore(drawing, safeText, descriptor, spec);
            }
            catch (Exception ex)
            {
                // Keeps the first failure, which is usually the most specific one, as the inner
                // exception of the final error.
                firstError ??= ex;
                // Only the descriptor's own spec is marked as rejected; failures of the fallback
                // or Segoe UI are never remembered.
                if (string.Equals(spec, descriptor.ResolvedFontSpec, StringComparison.OrdinalIgnoreCase))
                    rejectedTextFontSpecs.Add(descriptor.ResolvedFontSpec);
            }
        }

        // Reached only when every distinct spec in the chain has thrown.
        throw new InvalidOperationException("安全なフォントでもテキストレイアウトを作成できませんでした。", firstError);
    }

    CanvasTextLayout CreateTextLayoutCore(CanvasDrawingSession drawing, string safeText, TextLayoutDescriptor descriptor, string resolvedFontSpec)
    {
        var size = descriptor.FontSize;
        var trimSingleLine = false;
        var layoutBounds = new Rect(0, 0, descriptor.Width, descriptor.Height);
        // SingleLine first searches for a size that fits the box. If no size fits, it falls back
        // to a size picked by height alone and turns on ellipsis trimming so the overflow is cut
        // visibly. Wrapped searches for a size at which the wrapped text fits. Trimmed keeps the
        // requested size and only adds the ellipsis. Any other mode uses the descriptor size
        // unchanged.
        if (descriptor.FitMode == TextLayoutFitMode.SingleLine)
        {
            size = FitSingleLineFontSize(
                drawing,
                safeText,
                layoutBounds,
                resolvedFontSpec,
                descriptor.FontSize,
                descriptor.Weight,
                descriptor.Style,
                out var fitsSingleLine);
            if (!fitsSingleLine)
            {
                size = FitSingleLineHeightOnly(
                    drawing,
                    safeText,
                    layoutBounds,
                    resolvedFontSpec,
                    descriptor.FontSize,
                    descriptor.Weight,
                    descriptor.Style);
                trimSingleLine = true;
            }
        }
        else if (descriptor.FitMode == TextLayoutFitMode.Wrapped)
        {
            size = FitWrappedFontSize(drawing, safeText, descriptor, resolvedFontSpec);
        }
        else if (descriptor.FitMode == TextLayoutFitMode.Trimmed)
            trimSingleLine = true;

        // The format is shared through the cache, so every property the layout needs is set
        // immediately before the CanvasTextLayout is built from it.
        var format = SharedTextFormat(resolvedFontSpec, size, descriptor.Weight, descriptor.Style);
        format.WordWrapping = descriptor.Wrapping;
        format.HorizontalAlignment = descriptor.HorizontalAlignment;
        format.VerticalAlignment = descriptor.VerticalAlignment;
        if (trimSingleLine)
        {
            format.TrimmingGranularity = CanvasTextTrimmingGranularity.Character;
            format.TrimmingSign = CanvasTrimmingSign.Ellipsis;
        }

        return new CanvasTextLayout(drawing, safeText, format, descriptor.Width, descriptor.Height);
    }

    /// <summary>
    /// Binary search over font size with nine halvings. For FontSize 24, low starts at 6 and high
    /// at 24, and the first probe is 15. If size 15 fits, low becomes 15 and the next probe is
    /// 19.5; if it does not, high becomes 15 and the next probe is 10.5. The result is the largest
    /// probe that fit. If none fit, it is the starting low, and it is never below 4.
    /// </summary>
    float FitWrappedFontSize(CanvasDrawingSession drawing, string value, TextLayoutDescriptor descriptor, string resolvedFontSpec)
    {
        var low = Math.Min(6, descriptor.FontSize);
        var high = descriptor.FontSize;
        for (var i = 0; i < 9; i++)
        {
            var candidate = (low + high) / 2;
            var format = SharedTextFormat(resolvedFontSpec, candidate, descriptor.Weight, descriptor.Style);
            format.WordWrapping = CanvasWordWrapping.Wrap;
            format.HorizontalAlignment = descriptor.HorizontalAlignment;
            format.VerticalAlignment = CanvasVerticalAlignment.Top;
            // The probe height is effectively unlimited, so DrawBounds reports the full wrapped
            // height, which is then checked against the real box with a 0.5 tolerance.
            var probe = Retire(new CanvasTextLayout(drawing, value, format, descriptor.Width, 100000f));
            var bounds = probe.DrawBounds;
            if (bounds.Width <= descriptor.Width + 0.5 && bounds.Height <= descriptor.Height + 0.5)
                low = candidate;
            else
                high = candidate;
        }
        return Math.Max(4, low);
    }

    /// <summary>
    /// Ensures a layout box is at least 1.4 times the font size (minimum 8). For size 20 and value
    /// 10, the desired extent is 28 and the result is 28. A NaN value becomes 1, and the result is
    /// then still 28.
    /// </summary>
    static float SafeLayoutBoxExtent(double value, float fontSize)
    {
        var desired = Math.Max(8f, SafeFontSize(fontSize) * 1.4f);
        return Math.Max(SafeLayoutExtent(value), Math.Min(MaxTextLayoutExtent, desired));
    }

    static float SafeLayoutExtent(double value)
    {
        // Non-finite extents collapse to 1; finite ones are clamped between 1 and
        // MaxTextLayoutExtent.
        if (!double.IsFinite(value))
            return 1;
        return (float)Math.Clamp(value, 1, MaxTextLayoutExtent);
    }

    static float SafeFontSize(float value)
    {
        // Non-finite sizes become 16; finite ones are clamped to 1–512.
        if (!float.IsFinite(value))
            return 16;
        return Math.Clamp(value, 1f, 512f);
    }

    static string FallbackFontSpec(WorldItemFontWeight weight)
    {
        // Maps the weight enum to a CSS-style numeric weight so the fallback family matches the
        // requested boldness. Any value other than SemiBold or Bold is treated as 400.
        var numericWeight = weight switch
        {
            WorldItemFontWeight.SemiBold => 600,
            WorldItemFontWeight.Bold => 700,
            _ => 400,
        };
        return AppFonts.Win2DFamilyOf("LINE Seed JP", numericWeight);
    }

    CanvasTextFormat SharedTextFormat(string resolvedFontSpec, float size, WorldItemFontWeight weight, WorldItemFontStyle style)
    {
        // Rounds the size to a multiple of TextFormatSizeStep, with at least one step, so that
        // nearby sizes share one cached format and the cache stays small.
        var snappedSize = Math.Max(TextFormatSizeStep, MathF.Round(size / TextFormatSizeStep) * TextFormatSizeStep);
        var fontWeight = weight switch
        {
            WorldItemFontWeight.SemiBold => Microsoft.UI.Text.FontWeights.SemiBold,
            WorldItemFontWeight.Bold => Microsoft.UI.Text.FontWeights.Bold,
            _ => Microsoft.UI.Text.FontWeights.Normal,
        };
        // Formats come from a shared cache, and a previous caller may have left wrapping or
        // trimming set. Reset restores the baseline before the caller applies its own settings.
        return Reset(TextFormats.Get(
            textLayoutDevice ?? CanvasDevice.GetSharedDevice(),
            resolvedFontSpec,
            snappedSize,
            fontWeight,
            style == WorldItemFontStyle.Italic ? FontStyle.Italic : FontStyle.Normal));
    }

    static CanvasTextFormat Reset(CanvasTextFormat format)
    {
        format.WordWrapping = CanvasWordWrapping.Wrap;
        format.HorizontalAlignment = CanvasHorizontalAlignment.Center;
        format.VerticalAlignment = CanvasVerticalAlignment.Center;
        format.TrimmingGranularity = CanvasTextTrimmingGranularity.None;
        format.TrimmingSign = CanvasTrimmingSign.None;
        return format;
    }

    public void SetLocalPointer(WorldPoint point, double enterMargin, double exitMargin)
    {
        // A non-finite point clears the pointer rather than storing it, so TurnLabelOpacity never
        // tests against NaN.
        if (!point.IsFinite) { hasLocalPointer = false; return; }
        hasLocalPointer = true;
        localPointer = point;
        turnLabelEnterMargin = Math.Max(0, enterMargin);
        // The exit margin is never smaller than the enter margin. That gap gives hysteresis: once
        // a label is hidden, the pointer has to move further away before it shows again, which
        // stops flicker at the edge.
        turnLabelExitMargin = Math.Max(turnLabelEnterMargin, exitMargin);
    }

    public void ClearLocalPointer() => hasLocalPointer = false;

    float TurnLabelOpacity(WorldItemState item, Rect label)
    {
        // Item image rendering always draws labels fully opaque and leaves the fade state
        // untouched.
        if (renderingItemImage)
            return 1f;
        var hadFade = turnLabelFades.TryGetValue(item.ItemId, out var fade);
        var wantedHidden = false;
        if (hasLocalPointer)
        {
            // Converts the world pointer into the item's unrotated, unflipped frame so it can be
            // compared directly with the label rectangle.
            var localPointer = WorldObjectTransform.ToLocal(
                this.localPointer,
                new WorldRect(item.X, item.Y, item.Width, item.Height),
                item.Rotation,
                item.Flip);
            var margin = hadFade && fade!.Hidden ? turnLabelExitMargin : turnLabelEnterMargin;
            wantedHidden = localPointer.X >= label.X - margin && localPointer.X <= label.Right + margin
                && localPointer.Y >= label.Y - margin && localPointer.Y <= label.Bottom + margin;
        }

        var now = Environment.TickCount64;
        PruneTurnLabelFades(now);
        if (!hadFade)
        {
            // Items with no fade entry and nothing hiding them return 1 without allocating, so the
            // dictionary only holds labels that are fading or hidden.
            if (!wantedHidden) return 1f;
            fade = new TurnLabelFade { UpdatedMs = now };
            turnLabelFades[item.ItemId] = fade;
        }

        fade!.Hidden = wantedHidden;
        var elapsedMs = Math.Max(0L, now - fade.UpdatedMs);
        // Opacity moves linearly with elapsed time. A gap of half of TurnLabelFadeMs shifts it by
        // 0.5, and it is clamped to the range 0–1.
        var delta = (float)(elapsedMs / TurnLabelFadeMs);
        fade.UpdatedMs = now;
        fade.Opacity = wantedHidden
            ? Math.Max(0f, fade.Opacity - delta)
            : Math.Min(1f, fade.Opacity + delta);
        // An entry whose label is fully visible again is removed, which returns the item to the
        // allocation-free path.
        if (!wantedHidden && fade.Opacity >= 1f)
        {
            turnLabelFades.Remove(item.ItemId);
            return 1f;
        }
        return fade.Opacity;
    }

    void PruneTurnLabelFades(long now)
    {
        // Runs at most once every 5 seconds. It removes entries that have not been updated for 5
        // seconds, such as items that stopped being drawn while faded.
        if (turnLabelFades.Count == 0 || now - turnLabelPrunedMs < 5000) return;
        turnLabelPrunedMs = now;
        foreach (var pair in turnLabelFades)
        {
            if (now - pair.Value.UpdatedMs >= 5000) turnLabelFades.Remove(pair.Key);
        }
    }

    /// <summary>
    /// Scales only the alpha channel. For example, A = 200 at opacity 0.5 gives 100, and RGB stays
    /// the same.
    /// </summary>
    static Color TurnLabelColor(Color color, float opacity) => opacity >= 1f ? color
        : Color.FromArgb((byte)Math.Clamp(Math.Round(color.A * opacity), 0, 255), color.R, color.G, color.B);

    void RefreshVoiceGraphSurfaces(CanvasDevice device, WorldSceneModel model, long nowMs)
    {
        // The wall-clock time is read lazily, once per call, and only if at least one drawable
        // voice graph exists.
        long unixNowMs = 0;
        foreach (var item in model.Items)
        {
            if (item is not WorldVoiceGraphItemState graph || !graph.IsVisible
                || !IsDrawableRect(graph.X, graph.Y, graph.Width, graph.Height))
                continue;
            if (unixNowMs == 0)
                unixNowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (!voiceGraphSurfaces.TryGetValue(graph.ItemId, out var surface))
            {
                surface = new VoiceGraphSurface();
                voiceGraphSurfaces[graph.ItemId] = surface;
            }
            // Marks the surface as used this frame; EvictUnusedVoiceGraphSurfaces removes surfaces
            // that go 900 frames without this update.
            surface.LastUsedFrame = textLayoutFrame;

            var key = VoiceGraphContentKey(graph, unixNowMs);
            // Content is stale when there is no bitmap, the bitmap belongs to another device, the
            // last render failed (HasKey false), or the content hash changed.
            var contentDirty = surface.Bitmap is null || surface.Bitmap.Device != device
                || !surface.HasKey || surface.Key != key;
            var resized = Math.Abs(graph.Width - surface.RenderedWidth) > 0.5
                || Math.Abs(graph.Height - surface.RenderedHeight) > 0.5;
            var redraw = contentDirty;
            // A size-only change is debounced. Each new size restarts the timer, and a redraw
            // happens only once the size has stayed unchanged for 180 ms. Until then
            // DrawVoiceGraph stretches the old bitmap.
            if (!redraw && resized)
            {
                if (Math.Abs(graph.Width - surface.PendingWidth) > 0.5
                    || Math.Abs(graph.Height - surface.PendingHeight) > 0.5)
                {
                    surface.PendingWidth = graph.Width;
                    surface.PendingHeight = graph.Height;
                    surface.PendingSinceMs = nowMs;
                }
                else if (nowMs - surface.PendingSinceMs >= 180) redraw = true;
            }
            if (redraw)
            {
                try { RenderVoiceGraphSurface(device, surface, graph, key, unixNowMs); }
                catch (Exception ex) when (!device.IsDeviceLost(ex.HResult)) { surface.HasKey = false; }
            }
        }
        EvictUnusedVoiceGraphSurfaces();
    }

    void RenderVoiceGraphSurface(
        CanvasDevice device,
        VoiceGraphSurface surface,
        WorldVoiceGraphItemState graph,
        int key,
        long unixNowMs)
    {
        // Renders at output resolution. For example, with a 1920-pixel target, a 1280-unit scene
        // and a 300-unit graph, scale is 1.5 and the bitmap is 450 pixels wide. Without a sized
        // target, the scale is 1.
        var scale = target is not null && target.SizeInPixels.Width > 0
            ? (float)target.SizeInPixels.Width / (float)sceneCanvas.SceneWidth
            : 1f;
        var pixelWidth = Math.Clamp((int)Math.Ceiling(graph.Width * scale), 1, 4096);
        var pixelHeight = Math.Clamp((int)Math.Ceiling(graph.Height * scale), 1, 4096);
        // The render target is recreated only when the device or the pixel size changes; otherwise
        // it is cleared and reused.
        if (surface.Bitmap is null || surface.Bitmap.Device != device
            || (int)surface.Bitmap.SizeInPixels.Width != pixelWidth
            || (int)surface.Bitmap.SizeInPixels.Height != pixelHeight)
        {
            if (surface.Bitmap is not null)
            {
                surface.Bitmap.Dispose();
                surface.Bitmap = null;
                voiceGraphSurfaceDisposeCount++;
            }
            surface.Bitmap = new CanvasRenderTarget(
                device,
                pixelWidth,
                pixelHeight,
                96,
                DirectXPixelFormat.B8G8R8A8UIntNormalized,
                CanvasAlphaMode.Premultiplied);
            voiceGraphSurfaceCreateCount++;
        }

        using (var drawing = surface.Bitmap.CreateDrawingSession())
        {
            drawing.Clear(Color.FromArgb(0, 0, 0, 0));
            // Maps graph units onto the bitmap's pixels, so the renderer draws in item coordinates
            // with the origin at the item's top-left corner.
            drawing.Transform = Matrix3x2.CreateScale(
                pixelWidth / (float)Math.Max(1, graph.Width),
                pixelHeight / (float)Math.Max(1, graph.Height));
            WorldVoiceGraphRenderer.Draw(
                drawing,
                graph,
                new Rect(0, 0, graph.Width, graph.Height),
                WorldBeatClock.Bpm,
                WorldBeatClock.IsPlaying && WorldBeatClock.HasTempo,
                unixNowMs);
        }
        surface.Key = key;
        surface.HasKey = true;
        surface.RenderedWidth = graph.Width;
        surface.RenderedHeight = graph.Height;
        // Setting pending equal to rendered size and resetting PendingSinceMs means the resize
        // debounce starts fresh from this render.
        surface.PendingWidth = graph.Width;
        surface.PendingHeight = graph.Height;
        surface.PendingSinceMs = 0;
        voiceGraphSurfaceRedrawCount++;
    }

    static int VoiceGraphContentKey(WorldVoiceGraphItemState graph, long unixNowMs)
    {
        // Reduces every input that changes the drawn graph to one hash, so a key comparison
        // decides whether to redraw. Hashes are nested because HashCode.Combine accepts at most
        // eight values.
        var recording = graph.IsRecording(unixNowMs);
        var display = HashCode.Combine(
            graph.RecordSeconds,
            graph.BpmAuto,
            graph.ManualBpm,
            (byte)graph.Range,
            (graph.ShowStaff ? 1 : 0) | (graph.ShowGrid ? 2 : 0)
                | (graph.ShowNoteNames ? 4 : 0) | (graph.ShowLevel ? 8 : 0),
            HashCode.Combine(
                graph.PitchColor,
                graph.LevelColor,
                graph.GuideColor),
            graph.BackgroundColor.GetHashCode(),
            graph.FontFamily.GetHashCode(StringComparison.Ordinal));
        var content = HashCode.Combine(
            graph.TakeSequence,
            graph.Take.Count,
            graph.LiveTake.Count,
            (recording ? 1 : 0) | (graph.IsWaitingForSound ? 2 : 0),
            recording ? unixNowMs / 500 : 0L,
            graph.TakeUserName.GetHashCode(StringComparison.Ordinal),
            graph.RecordingUserName.GetHashCode(StringComparison.Ordinal),
            graph.FontFamily.GetHashCode(StringComparison.Ordinal));
        var grid = HashCode.Combine(
            graph.BeatsPerBar,
            (int)Math.Round(graph.TimeZoom * 100),
            (int)Math.Round(graph.TimeScrollSeconds * 100));
        // Without a take, the grid BPM rounded to a whole number is used; with a take, the take
        // BPM is kept to tenths. For example, 120.04 becomes 1200.
        var key = graph.Take.IsEmpty
            ? (int)MathF.Round(graph.GridBpm(WorldBeatClock.Bpm, WorldBeatClock.IsPlaying && WorldBeatClock.HasTempo))
            : (int)MathF.Round(graph.TakeBpm * 10);
        // AppFonts.Generation is included so a change to the font set invalidates every voice
        // graph surface.
        return HashCode.Combine(display, content, grid, key, AppFonts.Generation);
    }

    void EvictUnusedVoiceGraphSurfaces()
    {
        if (voiceGraphSurfaces.Count == 0) return;
        // Stale ids are gathered first and removed afterwards, and the list is allocated only when
        // something is stale.
        List<string>? stale = null;
        foreach (var pair in voiceGraphSurfaces)
        {
            if (textLayoutFrame - pair.Value.LastUsedFrame >= 900)
                (stale ??= new List<string>()).Add(pair.Key);
        }
        if (stale is null) return;
        foreach (var id in stale)
        {
            if (voiceGraphSurfaces.Remove(id, out var surface))
                DisposeVoiceGraphSurface(surface);
        }
    }

    void DisposeVoiceGraphSurfaces()
    {
        foreach (var surface in voiceGraphSurfaces.Values) DisposeVoiceGraphSurface(surface);
        voiceGraphSurfaces.Clear();
    }

    void DisposeVoiceGraphSurface(VoiceGraphSurface surface)
    {
        // The dispose counter rises only for surfaces that actually hold a bitmap.
        if (surface.Bitmap is not null) voiceGraphSurfaceDisposeCount++;
        surface.Dispose();
    }

    void DrawVoiceGraph(CanvasDrawingSession drawing, WorldVoiceGraphItemState graph, long unixNowMs)
    {
        var bounds = new Rect(graph.X, graph.Y, graph.Width, graph.Height);
        // Item image rendering bypasses the cache and draws vectors directly. A surface without a
        // bitmap also draws directly, for example after its bitmap was released.
        if (!renderingItemImage && voiceGraphSurfaces.TryGetValue(graph.ItemId, out var surface))
        {
            if (surface.Bitmap is { } bitmap)
            {
                drawing.DrawImage(bitmap, bounds);
            }
            else
                WorldVoiceGraphRenderer.Draw(drawing, graph, bounds, WorldBeatClock.Bpm,
                    WorldBeatClock.IsPlaying && WorldBeatClock.HasTempo, unixNowMs);
        }
        else
        {
            WorldVoiceGraphRenderer.Draw(drawing, graph, bounds, WorldBeatClock.Bpm,
                WorldBeatClock.IsPlaying && WorldBeatClock.HasTempo, unixNowMs);
        }

        // The playhead is drawn live on top of the cached bitmap each frame, so it can move
        // without the surface being redrawn; item images omit it.
        if (renderingItemImage)
            return;
        var playheadSeconds = graph.PlaybackSeconds(unixNowMs);
        if (WorldVoiceGraphRenderer.TryPlaybackMarker(graph, bounds, playheadSeconds, out var x, out var y, out var bottom))
            drawing.DrawLine(x, y, x, bottom, Color.FromArgb(240, 122, 255, 176), 2.5f);
    }

    static int VrmDisplayPixels(double size)
    {
        // Non-finite sizes map to 16; finite ones are rounded and clamped to 1–16384.
        if (!double.IsFinite(size)) return 16;
        return (int)Math.Clamp(Math.Round(size), 1, 16384);
    }

    void RefreshVrmSurfaces(CanvasDevice device, WorldSceneModel model, long nowMs)
    {
        // Skips all work when no slot exists and no trial avatar is configured.
        if (vrmSlots.Count == 0 && !WorldVrmTrial.HasAny) return;
        vrmFrame.Clear();
        foreach (var slot in vrmSlots.Values) slot.RenderedThisFrame = false;
        foreach (var agent in model.Avatars)
        {
            if (!agent.IsVisible || !model.IsAvatarShown(agent)) continue;
            string path = WorldVrmTrial.PathFor(agent);
            if (path.Length == 0) continue;
            // A slot is replaced when the avatar's path changes. The old instance is disposed and
            // a new load starts without being awaited; later calls poll the task.
            if (!vrmSlots.TryGetValue(agent.UserId, out var slot) || !string.Equals(slot.Path, path, StringComparison.OrdinalIgnoreCase))
            {
                slot?.Instance?.Dispose();
                slot = new VrmSlot { Path = path, Loading = WorldVrmAsset.LoadAsync(path) };
                vrmSlots[agent.UserId] = slot;
                WorldVrmTrial.ReportStatus(agent.UserId, "loading " + path);
            }
            slot.UsedAtMs = nowMs;
            var load = slot.Loading;
            // Polls the task without blocking. On completion, either the asset or an error message
            // is stored, and the task reference is dropped.
            if (load is not null && load.IsCompleted)
            {
                slot.Loading = null;
                if (load.IsCompletedSuccessfully) slot.Asset = load.Result;
                else
                {
                    slot.Error = load.Exception?.GetBaseException().Message ?? "読み込みに失敗";
                    RenderDiagnostics.Record("vrm-load-failed", slot.Error);
                    WorldVrmTrial.ReportStatus(agent.UserId, "error " + slot.Error);
                }
            }
            // Only slots with a loaded asset and no error are rendered. An error stays until the
            // path changes or the slot expires, so a failed load is not retried sooner.
            if (slot.Asset is not null && slot.Error.Length == 0) vrmFrame.Add((slot, agent));
        }
        if (vrmFrame.Count > 0)
        {
            // Voice levels are fed for every avatar, not only those with a VRM, since any of them
            // can be the speaker another model looks at.
            foreach (var agent in model.Avatars)
            {
                vrmLook.NoteVoice(
                    agent.UserId,
                    (float)MeterMath.LinearToBarNormalized(Math.Clamp(agent.MicLevel, 0, 1), -60, 0),
                    nowMs);
            }
            RenderVrmFrame(device, model, nowMs);
        }
        foreach (var (userId, slot) in vrmSlots)
        {
            // Slots whose avatars went unseen for more than 5 seconds are disposed. The ids are
            // collected first and removed afterwards.
            if (nowMs - slot.UsedAtMs > 5000) vrmExpired.Add(userId);
        }
        foreach (var userId in vrmExpired)
        {
            vrmSlots[userId].Instance?.Dispose();
            vrmSlots.Remove(userId);
        }
        vrmExpired.Clear();
    }

    /// <summary>
    /// Reports whether a load is in flight and its error text. Unknown users read as not loading
    /// and with no error.
    /// </summary>
    internal (bool Loading, string Error) VrmLoadState(string userId) =>
        vrmSlots.TryGetValue(userId, out var slot) ? (slot.Loading is not null, slot.Error) : (false, "");

    Vector2? VrmLookTarget(WorldSceneModel model, WorldAvatarState avatar,
        WorldAvatarDisplayTransform display, long nowMs, long unixNowMs)
    {
        // Remote avatars use the gaze their owner broadcast when the hub has it. If that gaze says
        // "not gazing", the result is null, and no local choice is made.
        if (!avatar.IsSelf && WorldVrmMotionHub.TryRemoteLook(avatar.UserId, nowMs, out var gazing, out var at))
        {
            // The target is expressed relative to the avatar's box. For example, display.X 100,
            // width 200 and target X 300 give 1.0.
            return gazing ? new Vector2((float)((at.X - display.X) / Math.Max(1, avatar.Width)),
                (float)((at.Y - display.Y) / Math.Max(1, avatar.Height))) : null;
        }
        var chosen = ChooseVrmLookWorld(model, avatar, nowMs, unixNowMs);
        // The local user's choice is published to the hub, including when there is no target, so
        // other clients can mirror it.
        if (avatar.IsSelf) WorldVrmMotionHub.SetLocalLook(chosen.HasValue, (chosen ?? default), nowMs);
        return chosen is { } target
            ? new Vector2((float)((target.X - display.X) / Math.Max(1, avatar.Width)),
                         (float)((target.Y - display.Y) / Math.Max(1, avatar.Height)))
            : null;
    }

    Vector2? ChooseVrmLookWorld(WorldSceneModel model, WorldAvatarState avatar, long nowMs, long unixNowMs)
    {
        Vector2? speaker = null;
        var speakerId = vrmLook.Speaker(avatar.UserId, nowMs);
        if (speakerId is not null)
        {
            var other = model.Avatars.Find(candidate => candidate.UserId == speakerId);
            if (other is not null && model.IsAvatarShown(other))
            {
                var otherDisplay = WorldAvatarDisplayRules.Resolve(other, unixNowMs, dynamicItemContext.PlaybackActive);
                // The speaker's look point is their horizontal center, 18% down from the top of
                // their box.
                speaker = new Vector2((float)(otherDisplay.X + other.Width / 2.0), (float)(otherDisplay.Y + other.Height * 0.18));
            }
        }
        (Vector2 Point, long At)? mouse = null;
        if (model.MouseCursors.TryGetValue(avatar.UserId, out var cursor) && cursor.HasPosition)
            mouse = (new Vector2((float)cursor.X, (float)cursor.Y),
                nowMs - Math.Max(0, unixNowMs - cursor.LastMovedUnixMs));
        if (avatar.IsSelf)
        {
            (Vector2 Point, long At) local = WorldVrmTrial.DesktopPointer;
            // For the local avatar, the desktop pointer wins when it is at least as recent as the
            // shared cursor.
            if (mouse is not { } remote || local.At >= remote.At) mouse = local;
        }
        // When the desktop pointer is ignored, the local avatar gets no mouse target at all,
        // including from the shared cursor.
        if (avatar.IsSelf && WorldVrmTrial.DesktopPointerIgnored) mouse = null;
        return WorldVrmLookSelector.Choose(WorldVrmTrial.LookMode, speaker, mouse, dynamicItemContext.PlaybackActive, nowMs);
    }
}
