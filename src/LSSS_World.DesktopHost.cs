/*
 * Routes pointer, wheel, tap, double-tap and key input on the scene canvas. Each handler converts
 * client points to world coordinates, finds a target through hit testing, and changes scene state.
 * The release, cancel and capture-lost handlers run a chain of end or cancel steps that finishes
 * in EndManipulation, which resets the drag state and then commits a transform or treats the
 * release as an item click. Picture pan and zoom changes redraw at once, but their network sends
 * are throttled through pendingPictureView and lastPictureViewSentMs. Key and wheel input pass
 * through a fixed order of handlers, and the first one that claims the event stops the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Input;
using Windows.UI.Core;

namespace PribeZa;

// Scene input, hit testing and editing commands.
public sealed partial class LSSS_World
{
    /// <summary>
    /// Returns true only when a middle-button pan consumes the event; scratching and every miss
    /// return false so other pointer handling still runs. picturePanItemId is cleared on every miss
    /// or non-pan path, so the next middle-button press on a picture sets a fresh pan anchor
    /// instead of continuing an old one.
    /// </summary>
    private bool HandlePicturePointer(PointerPoint currentPoint, Windows.Foundation.Point clientPoint)
    {
        if (!TryClientToWorld(clientPoint, out WorldPoint world))
        {
            picturePanItemId = "";
            return false;
        }
        WorldPictureItemState? picture = FindPictureAt(world);
        if (picture == null)
        {
            picturePanItemId = "";
            return false;
        }
        // The world point is mapped into the picture's unrotated, unflipped frame, so normalized
        // coordinates and pan deltas follow the picture's own axes. Inside the picture,
        // normalizedX and normalizedY run 0..1, and Math.Max(1, ...) avoids dividing by a zero
        // size.
        WorldPoint local = WorldObjectTransform.ToLocal(world, new WorldRect(picture.X, picture.Y, picture.Width, picture.Height),
            picture.Rotation, picture.Flip);
        double normalizedX = (local.X - picture.X) / Math.Max(1, picture.Width);
        double normalizedY = (local.Y - picture.Y) / Math.Max(1, picture.Height);
        world = local;
        // Scratching takes precedence over panning unless the middle button is held. The view is
        // redrawn and submitted only when Scratch returns true, and the event is still reported as
        // unconsumed.
        if (picture.ScratchEnabled && !currentPoint.Properties.IsMiddleButtonPressed)
        {
            if (picture.Scratch(normalizedX, normalizedY, 0.045))
                SubmitPictureView(picture);
            return false;
        }
        if (!currentPoint.Properties.IsMiddleButtonPressed)
        {
            picturePanItemId = "";
            return false;
        }
        // The first middle-button event on a picture only records the local start point and the
        // current pan as anchors. It returns true without moving anything, so later events have a
        // baseline to measure the drag from.
        if (picturePanItemId != picture.ItemId)
        {
            picturePanItemId = picture.ItemId;
            picturePanStart = world;
            picturePanOrigin = new Windows.Foundation.Point(picture.PanX, picture.PanY);
            return true;
        }
        // A drag across the full picture width changes the pan by 2 / visibleHalf, where
        // visibleHalf is Zoom - 1 but at least 1. Example: Width 400 and Zoom 3 give visibleHalf
        // 2, so a 100-unit drag to the right gives PanX = origin - 100/400*2/2 = origin - 0.25.
        // Dragging right lowers the pan, and ClampPictureView then keeps it within -1..1.
        double visibleHalf = Math.Max(1, picture.Zoom - 1);
        picture.PanX = picturePanOrigin.X - (world.X - picturePanStart.X) / Math.Max(1, picture.Width) * 2 / visibleHalf;
        picture.PanY = picturePanOrigin.Y - (world.Y - picturePanStart.Y) / Math.Max(1, picture.Height) * 2 / visibleHalf;
        ClampPictureView(picture);
        SubmitPictureView(picture);
        return true;
    }

    /// <summary>
    /// Walks scene.Stacked from last to first and returns the first visible picture whose rotated
    /// rectangle contains the point. Non-picture objects are skipped rather than treated as
    /// blockers, so a picture lying under another item can still be found.
    /// </summary>
    private WorldPictureItemState? FindPictureAt(WorldPoint world)
    {
        for (int index = scene.Stacked.Count - 1; index >= 0; index--)
        {
            if (scene.Stacked[index] is not WorldPictureItemState picture || !scene.IsEffectivelyVisible(picture))
                continue;
            if (WorldObjectTransform.Contains(new WorldRect(picture.X, picture.Y, picture.Width, picture.Height),
                picture.Rotation, world))
                return picture;
        }
        return null;
    }

    /// <summary>
    /// Keeps Zoom within 1..8 and PanX/PanY within -1..1. Callers change these values first and
    /// clamp before submitting.
    /// </summary>
    private static void ClampPictureView(WorldPictureItemState picture)
    {
        picture.Zoom = Math.Clamp(picture.Zoom, 1, 8);
        picture.PanX = Math.Clamp(picture.PanX, -1, 1);
        picture.PanY = Math.Clamp(picture.PanY, -1, 1);
    }

    private void SubmitPictureView(WorldPictureItemState picture)
    {
        SceneCanvas?.Invalidate();
        long nowMs = Environment.TickCount64;
        // Local redraw happens on every call, but network submission is throttled to at most one
        // every 60 ms. An update that falls inside the window is sent once the window ends.
        if (nowMs - lastPictureViewSentMs < 60)
        {
            // scheduled records whether a delayed send is already waiting. A newer call only
            // replaces pendingPictureView, so at most one delay is pending at a time. Example:
            // last send at 1000 ms and now 1020 ms gives a delay of 40 ms.
            bool scheduled = pendingPictureView != null;
            pendingPictureView = picture;
            if (!scheduled)
                SendPendingPictureViewLater(60 - (nowMs - lastPictureViewSentMs));
            return;
        }
        // The timestamp moves only on an actual send, so throttled calls do not extend the window.
        lastPictureViewSentMs = nowMs;
        SubmitItemRuntime(picture, false);
    }

    /// <summary>
    /// Latest picture whose view change is waiting for the throttled send; null when no delayed
    /// send is queued.
    /// </summary>
    private WorldPictureItemState? pendingPictureView;

    /// <summary>
    /// Waits at least 1 ms, then takes and clears the pending picture before resubmitting it.
    /// Because the window has elapsed, SubmitPictureView normally sends immediately instead of
    /// queuing again. The send is skipped if the window has closed or the item is no longer in
    /// scene.Items.
    /// </summary>
    private async void SendPendingPictureViewLater(long delayMs)
    {
        await System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(Math.Max(1, delayMs)));
        WorldPictureItemState? picture = pendingPictureView;
        pendingPictureView = null;
        if (picture == null || closed || !scene.Items.Contains(picture))
            return;
        SubmitPictureView(picture);
    }

    /// <summary>
    /// Release steps run in order: end a browser drag, end a view pan, complete a pending settings
    /// click, then end the manipulation with clicks allowed and capture released. Each earlier step
    /// returns once it claims the release, so one release never triggers two of these actions.
    /// Exceptions go to HandlePointerFailure, which resets the input state.
    /// </summary>
    private void SceneCanvas_PointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        FirstChanceTrace.Note("pointer released");
        try
        {
            if (TryEndBrowserDrag(e, e.GetCurrentPoint(SceneCanvas).Position)) return;
            if (TryEndViewPanOnRelease(e)) return;
            if (CompletePendingItemSettingsClick(e)) return;
            EndManipulation(e.Pointer, e.GetCurrentPoint(SceneCanvas).Position, allowClick: true, releaseCapture: true);
        }
        catch (Exception exception)
        {
            HandlePointerFailure("PointerReleased", e.Pointer, exception);
        }
    }

    /// <summary>
    /// Drops every pending gesture tied to this pointer. A default point with allowClick false
    /// means no click can come from a canceled pointer, and releaseCapture false leaves capture
    /// alone.
    /// </summary>
    private void SceneCanvas_PointerCanceled(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        try
        {
            CancelPendingItemSettingsClick(e.Pointer.PointerId);
            CancelViewPan(e.Pointer);
            CancelBrowserDrag(e.Pointer.PointerId);
            EndManipulation(e.Pointer, default, allowClick: false, releaseCapture: false);
        }
        catch (Exception exception)
        {
            HandlePointerFailure("PointerCanceled", e.Pointer, exception);
        }
    }

    /// <summary>
    /// Uses the same clean-up sequence as PointerCanceled.
    /// </summary>
    private void SceneCanvas_PointerCaptureLost(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        try
        {
            CancelPendingItemSettingsClick(e.Pointer.PointerId);
            CancelViewPan(e.Pointer);
            CancelBrowserDrag(e.Pointer.PointerId);
            EndManipulation(e.Pointer, default, allowClick: false, releaseCapture: false);
        }
        catch (Exception exception)
        {
            HandlePointerFailure("PointerCaptureLost", e.Pointer, exception);
        }
    }

    /// <summary>
    /// Acts only if this same pointer armed a pending settings click. The pending state is cleared
    /// and the event marked handled before the callback is queued, so later release steps do not
    /// run. The low-priority callback checks again that the window is open and the item still
    /// exists, since either can change before it runs.
    /// </summary>
    private bool CompletePendingItemSettingsClick(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (pendingItemSettingsPointerId != e.Pointer.PointerId)
            return false;
        WorldObjectRef target = pendingItemSettingsTarget;
        pendingItemSettingsPointerId = null;
        pendingItemSettingsTarget = WorldObjectRef.None;
        e.Handled = true;
        // Defer the configuration window until pointer capture and mode transitions have settled.
        uiQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            if (closed || target.Kind != WorldObjectKind.Item || scene.Items.All(item => item.ItemId != target.Id))
                return;
            selection = target;
            RefreshSelectionOverlay();
            OpenSelectedItemSettings();
        });
        return true;
    }

    /// <summary>
    /// Only the pointer that armed the click can cancel it; other pointer ids leave the pending
    /// click untouched.
    /// </summary>
    private void CancelPendingItemSettingsClick(uint pointerId)
    {
        if (pendingItemSettingsPointerId != pointerId)
            return;
        pendingItemSettingsPointerId = null;
        pendingItemSettingsTarget = WorldObjectRef.None;
    }

    /// <summary>
    /// Ignores any pointer other than the one that started the manipulation. Flags are copied into
    /// locals before the shared fields are reset, because the commit and click decisions below read
    /// the copied values.
    /// </summary>
    private void EndManipulation(Microsoft.UI.Xaml.Input.Pointer pointer, Windows.Foundation.Point clientPoint,
        bool allowClick, bool releaseCapture)
    {
        if (!manipulating || pointer.PointerId != manipulationPointerId)
            return;
        // EndVrmTurnOnRelease runs first. When it returns true and the active object's rect still
        // equals objectStart, the release counts as a settings click, and moved is forced false so
        // no transform is committed.
        bool settingsClick = EndVrmTurnOnRelease() &&
            scene.TryGetRect(activeObject, out WorldRect rect) && rect == objectStart;
        bool cheersLongPress = cheersLongPressTriggered;
        bool productionOnlyInteraction = productionInteractionOnly;
        StopCheersLongPressTimer();
        WorldObjectRef target = activeObject;
        bool moved = manipulationMoved && !settingsClick;
        // && binds tighter than ||, so any resize corner counts as a transform change, while
        // rotation counts only if the pointer moved.
        bool transformChanged = resizeCorner != WorldResizeCorner.None || rotatingSelection && moved;
        bool rotatedSelection = rotatingSelection;
        rotatingSelection = false;
        manipulating = false;
        EndSnapSession();
        activeObject = WorldObjectRef.None;
        resizeCorner = WorldResizeCorner.None;
        manipulationMoved = false;
        productionInteractionOnly = false;
        bool capturedByCanvas = manipulationHasPointerCapture;
        manipulationHasPointerCapture = false;
        // Capture is released only when the caller asks, this manipulation took the capture, and
        // the canvas still holds it for this pointer.
        if (releaseCapture && capturedByCanvas && SceneCanvas.PointerCaptures.Any(candidate => candidate.PointerId == pointer.PointerId))
            SceneCanvas.ReleasePointerCapture(pointer);
        // Only one of three outcomes happens: submit multi-selection transforms, commit a single
        // transform and mark the cloud dirty, or treat the release as a click on an item.
        // productionInteractionOnly blocks both commits but still allows the click branch.
        if (!productionOnlyInteraction && moved && IsMovingMultiSelection)
        {
            SubmitMultiSelectionTransforms();
        }
        else if (!productionOnlyInteraction && (moved || transformChanged) && TryBuildTransformOperation(target, out WorldSyncOperation op))
        {
            WorldController.Instance.SubmitCommittedOperation(op);
            MarkCloudDirty("EndManipulation");
        }
        else if (allowClick && !cheersLongPress && !transformChanged && !rotatedSelection &&
            target.Kind == WorldObjectKind.Item && TryClientToWorld(clientPoint, out WorldPoint point))
        {
            HandleItemClick(target.Id, point);
        }
        // Cleared after the branches rather than with the resets above, so the multi-selection
        // submission runs before the start list is emptied.
        multiManipulationStarts.Clear();
        cheersLongPressTriggered = false;
        if (rotatedSelection)
            RefreshSelectionOverlay();
    }

    /// <summary>
    /// Computes the rotation from the drag-start angle, the center of objectStart, pointerStart and
    /// the current point, with the Shift state passed through. Nothing happens when the angle is
    /// unchanged. The orientation is applied locally on every call, but preview sends are limited
    /// to one per PreviewIntervalMs(SyncFps); the final commit happens in EndManipulation. The
    /// overlay is only marked dirty, not refreshed here.
    /// </summary>
    private void RotateActiveObjectTo(WorldPoint world)
    {
        IWorldStackedObject? target = scene.FindStacked(activeObject);
        if (target == null)
            return;
        double snappedRotation = WorldObjectTransform.DragRotation(rotationDragStart, WorldObjectTransform.Center(objectStart),
            pointerStart, world, IsShiftKeyDown());
        if (snappedRotation == target.Rotation)
            return;
        scene.SetOrientation(activeObject, snappedRotation, target.Flip);
        long now = Environment.TickCount64;
        if (now - lastPreviewSentMs >= WorldSettingsRules.PreviewIntervalMs(scene.Settings.SyncFps)
            && TryBuildTransformOperation(activeObject, out WorldSyncOperation op))
        {
            lastPreviewSentMs = now;
            WorldController.Instance.SubmitPreview(op);
        }
        selectionOverlayDirty = true;
    }

    /// <summary>
    /// Only the first failure is written to the crash report and world log, because the
    /// post-increment compares the old count with zero. Every failure still resets the
    /// manipulation, snap, pan and long-press state. Capture is released only if the manipulation
    /// held it, and errors during release are swallowed.
    /// </summary>
    private void HandlePointerFailure(string stage, Microsoft.UI.Xaml.Input.Pointer pointer, Exception exception)
    {
        if (reportedPointerFailures++ == 0)
        {
            CrashReport.Write("LSSS_World." + stage, exception, null);
            RecordWorldException("ポインター入力", exception);
        }
        StopCheersLongPressTimer();
        manipulating = false;
        rotatingSelection = false;
        if (viewPanning && viewPanPointerId == pointer.PointerId)
            EndViewPan(pointer, true);
        ctrlClickDeferred = false;
        EndSnapSession();
        activeObject = WorldObjectRef.None;
        resizeCorner = WorldResizeCorner.None;
        manipulationMoved = false;
        cheersLongPressTriggered = false;
        bool capturedByCanvas = manipulationHasPointerCapture;
        manipulationHasPointerCapture = false;
        if (!capturedByCanvas)
            return;
        try
        {
            if (SceneCanvas.PointerCaptures.Any(candidate => candidate.PointerId == pointer.PointerId))
                SceneCanvas.ReleasePointerCapture(pointer);
        }
        catch
        {
            // Pointer cancellation already invalidated the input state.
        }
    }

    /// <summary>
    /// Wheel handlers run in priority order: VRM hand, view zoom, browser, YouTube commenters,
    /// cheers size, voice graph time zoom, picture zoom, then avatar resize. View zoom is told
    /// whether the object under the pointer would use the wheel itself. After view zoom, an invalid
    /// world point ends handling.
    /// </summary>
    private void SceneCanvas_PointerWheelChanged(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        PointerPoint wheelPoint = e.GetCurrentPoint(SceneCanvas);
        if (TryHandleVrmHandWheel(wheelPoint.Properties.MouseWheelDelta))
        {
            e.Handled = true;
            return;
        }
        bool validWorldPoint = TryClientToWorld(wheelPoint.Position, out WorldPoint worldPoint);
        WorldObjectRef inputHit = validWorldPoint ? HitTestScene(worldPoint) : WorldObjectRef.None;
        if (IsViewZoomAllowed)
        {
            if (TryHandleViewWheel(wheelPoint, validWorldPoint &&
                (WheelConsumedBy(inputHit) || LockedBrowserOnTop(worldPoint) != null)))
            {
                e.Handled = true;
                return;
            }
        }
        if (!validWorldPoint)
            return;
        if (TryWheelBrowser(inputHit, worldPoint, wheelPoint.Properties.MouseWheelDelta))
        {
            e.Handled = true;
            return;
        }
        if (TryWheelYouTubeCommenters(inputHit, wheelPoint.Properties.MouseWheelDelta))
        {
            e.Handled = true;
            return;
        }
        if (inputHit.Kind == WorldObjectKind.Item
            && scene.Items.Find(x => x.ItemId == inputHit.Id) is WorldCheersItemState activeCheers)
        {
            string userId = LocalWorldUserId();
            // No local user id means no per-user size can be stored, so the event is left
            // unhandled.
            if (userId.Length == 0)
                return;
            int wheelDelta = wheelPoint.Properties.MouseWheelDelta;
            // Each 120-unit notch multiplies the user's scale by 1.1, clamped to 0.5..4. Example:
            // scale 1.0 with delta 240 gives 1.21. The pointer position is normalized to 0..1
            // inside the item, and the same observedAt timestamp goes to both the pointer update
            // and the size update.
            double sizeScale = Math.Clamp(activeCheers.SizeScale(userId) * Math.Pow(1.1, wheelDelta / 120.0), 0.5, 4.0);
            long observedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            double localX = Math.Clamp((worldPoint.X - activeCheers.X) / Math.Max(1, activeCheers.Width), 0, 1);
            double localY = Math.Clamp((worldPoint.Y - activeCheers.Y) / Math.Max(1, activeCheers.Height), 0, 1);
            activeCheers.UpdatePointer(userId, localX, localY, observedAt);
            activeCheers.SetSize(userId, sizeScale, observedAt);
            activeCheersItemId = activeCheers.ItemId;
            SubmitGameInput(activeCheers, userId, "size",
                WorldCheersItemState.EncodeSizeScale(sizeScale), localY, true, false);
            SceneCanvas.Invalidate();
            e.Handled = true;
            return;
        }
        if (inputHit.Kind == WorldObjectKind.Item
            && scene.Items.Find(x => x.ItemId == inputHit.Id) is WorldVoiceGraphItemState graph)
        {
            // Zoom around the time under the pointer.
            double pointerX = Math.Clamp((worldPoint.X - graph.X) / Math.Max(1, graph.Width), 0, 1);
            // pointerTime is taken before the zoom changes, and the scroll is recomputed
            // afterwards from VisibleSeconds as read then. Example: pointerX 0.5, scroll 10 and 20
            // visible seconds give pointerTime 20, and the new scroll is 20 minus half the visible
            // span read after zooming. TimeZoom grows 1.2 per notch, clamped to 1..8.
            double pointerTime = graph.TimeScrollSeconds + pointerX * graph.VisibleSeconds;
            graph.TimeZoom = Math.Clamp(graph.TimeZoom * Math.Pow(1.2, wheelPoint.Properties.MouseWheelDelta / 120.0), 1, 8);
            graph.TimeScrollSeconds = pointerTime - pointerX * graph.VisibleSeconds;
            graph.ClampView();
            SubmitVoiceGraphView(graph, true);
            e.Handled = true;
            return;
        }
        if (inputHit.Kind == WorldObjectKind.Item
            && scene.Items.Find(x => x.ItemId == inputHit.Id) is WorldPictureItemState wheelPicture)
        {
            // Zoom changes by 1.15 per notch within 1..8; pan is clamped too, and the submit is
            // throttled.
            wheelPicture.Zoom = Math.Clamp(wheelPicture.Zoom * Math.Pow(1.15, wheelPoint.Properties.MouseWheelDelta / 120.0), 1, 8);
            ClampPictureView(wheelPicture);
            SubmitPictureView(wheelPicture);
            e.Handled = true;
            return;
        }
        // Only avatars the user can edit, and that have a rect, can be resized by the wheel.
        if (inputHit.Kind != WorldObjectKind.Avatar || !CanEdit(inputHit) || !scene.TryGetRect(inputHit, out WorldRect avatarRect))
            return;
        int delta = wheelPoint.Properties.MouseWheelDelta;
        // Height changes by 1.05 per notch, clamped to 64..6480, and width keeps the aspect ratio.
        // The rect is rebuilt so its bottom edge and horizontal center stay put. Example: a
        // 100x200 avatar with delta 120 becomes 105x210, moving X by -2.5 and Y by -10, and the
        // result is then kept inside StageCanvas.
        double scale = Math.Pow(1.05, delta / 120.0);
        double height = Math.Clamp(avatarRect.Height * scale, 64, 216 * 30);
        double width = height * avatarRect.Width / avatarRect.Height;
        WorldRect resized = WorldObjectGeometry.ClampAvatarToScene(
            new WorldRect(avatarRect.X + (avatarRect.Width - width) / 2, avatarRect.Y + avatarRect.Height - height, width, height), StageCanvas);
        selection = inputHit;
        scene.SetRect(inputHit, resized);
        RefreshSelectionOverlay();
        SceneCanvas.Invalidate();
        // Wheel resizing commits right away rather than sending a preview, since no drag release
        // follows.
        if (TryBuildTransformOperation(inputHit, out WorldSyncOperation op))
        {
            WorldController.Instance.SubmitCommittedOperation(op);
            MarkCloudDirty("SceneCanvas_PointerWheelChanged");
        }
        e.Handled = true;
    }

    /// <summary>
    /// The VRM right-as-shift mode consumes the tap first. Otherwise the target is resolved with
    /// locked selections kept and then selected. An avatar opens the emote picker at the screen
    /// point; anything else opens a context menu built from the hit plus every image and item under
    /// the point.
    /// </summary>
    private void SceneCanvas_RightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
    {
        if (ConsumeVrmRightAsShift())
        {
            e.Handled = true;
            return;
        }
        if (!TryClientToWorld(e.GetPosition(SceneCanvas), out WorldPoint world))
            return;
        HideStackSelectionBadge();
        WorldObjectRef hit = ResolveInteractionTarget(world, keepLockedSelection: true);
        selection = hit;
        RefreshSelectionOverlay();
        NativeMethods.NativePoint screen = ClientPointToScreen(e.GetPosition(SceneCanvas));
        if (hit.Kind == WorldObjectKind.Avatar)
        {
            contextMenu?.CloseMenu();
            WorldController.Instance.RequestOpenEmotePicker(hit.Id, screen.X, screen.Y,
                scene.Settings.MicLevelMeterPosition != default(WorldMicLevelMeterPosition));
            e.Handled = true;
            return;
        }
        List<MenuAction> actions = BuildObjectMenuActions(
            hit,
            scene.HitTestImagesAndItems(world),
            true,
            true,
            true,
            false);
        ShowContextMenu(actions, screen.X, screen.Y);
        e.Handled = true;
    }

    /// <summary>
    /// Hit order: front item first, then avatars from last to first by displayed pixel, then the
    /// first entry from HitTestImagesAndItems. While the VRM hand is active, the local user's
    /// avatar is skipped. includeLocked applies only to the item and image tests.
    /// </summary>
    private WorldObjectRef HitTestScene(WorldPoint point, bool includeLocked = false)
    {
        WorldObjectRef item = scene.HitTestFrontItem(point, includeLocked);
        if (item.Kind != WorldObjectKind.None) return item;
        long unixNowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        bool songPlaying = WorldPlaybackSource.Resolve(BgmPlayer.Instance, LyricsManager.Instance).Playing;
        string localAvatarId = VrmHandActive ? LocalWorldUserId() : "";
        for (int index = scene.Avatars.Count - 1; index >= 0; index--)
        {
            WorldAvatarState avatar = scene.Avatars[index];
            if (avatar.UserId == localAvatarId) continue;
            if (AvatarDisplayedPixelContains(avatar, point, unixNowMs, songPlaying))
                return new WorldObjectRef(WorldObjectKind.Avatar, avatar.UserId);
        }
        List<WorldObjectRef> diagnostic = scene.HitTestImagesAndItems(point, includeLocked);
        return diagnostic.Count > 0 ? diagnostic[0] : WorldObjectRef.None;
    }

    /// <summary>
    /// Hidden avatars, those with opacity at or below 0.01, and zero-sized avatars never hit.
    /// Non-VRM avatars also need a current frame. A deforming display transform is undone through
    /// its inverse matrix, and a non-invertible matrix counts as a miss. The point is then
    /// normalized by the avatar's size relative to transform.X/Y.
    /// </summary>
    private bool AvatarDisplayedPixelContains(WorldAvatarState avatar, WorldPoint point, long unixNowMs, bool songPlaying)
    {
        if (!scene.IsAvatarShown(avatar) || avatar.Opacity <= .01f || avatar.Width <= 0 || avatar.Height <= 0)
            return false;
        bool vrm = renderer.IsVrmAvatar(avatar.UserId);
        CanvasBitmap? frame = null;
        if (!vrm && !assets.TryGetFrame(avatar.AssetKey, unixNowMs, out frame))
            return false;
        WorldAvatarDisplayTransform transform = WorldAvatarDisplayRules.Resolve(avatar, unixNowMs, songPlaying);
        double deformedX = point.X, deformedY = point.Y;
        if (transform.Deforms)
        {
            if (!Matrix3x2.Invert(transform.Transform, out Matrix3x2 inverse)) return false;
            System.Numerics.Vector2 sample = Vector2.Transform(new System.Numerics.Vector2((float)deformedX, (float)deformedY), inverse);
            deformedX = sample.X;
            deformedY = sample.Y;
        }
        double x = (deformedX - transform.X) / avatar.Width;
        double y = (deformedY - transform.Y) / avatar.Height;
        if (vrm) return renderer.VrmPixelVisible(avatar.UserId, x, y);
        if (frame == null || x < 0 || x >= 1 || y < 0 || y >= 1)
            return false;
        // The circle test checks the circle inscribed in the unit square, radius 0.5. Example: x =
        // y = 0.9 gives dx = dy = 0.4 and 0.32 > 0.25, so the point is outside. Presets use only
        // the circle, icons need the circle and an opaque pixel, and other kinds need only an
        // opaque pixel.
        double dx = x - .5, dy = y - .5;
        bool circle = dx * dx + dy * dy <= .25;
        if (avatar.FigureKind == FigureKind.Preset)
            return circle;
        if (avatar.FigureKind == FigureKind.Icon && !circle)
            return false;
        try
        {
            // The checked casts throw on oversized bitmaps, which the catch below turns into the
            // fallback. Example: x 0.5 on a 256-pixel-wide frame samples column 128, and the clamp
            // keeps x near 1 inside the last column. Alpha must exceed 8 to count as a hit.
            int pixelWidth = checked((int)frame.SizeInPixels.Width);
            int pixelHeight = checked((int)frame.SizeInPixels.Height);
            if (pixelWidth <= 0 || pixelHeight <= 0) return false;
            int sampleX = Math.Clamp((int)(x * pixelWidth), 0, pixelWidth - 1);
            int sampleY = Math.Clamp((int)(y * pixelHeight), 0, pixelHeight - 1);
            Windows.UI.Color[] colors = frame.GetPixelColors(sampleX, sampleY, 1, 1);
            return colors.Length == 1 && colors[0].A > 8;
        }
        catch (Exception)
        {
            // Fall back to the icon circle or the whole avatar rectangle.
            return avatar.FigureKind == FigureKind.Icon ? circle : true;
        }
    }

    /// <summary>
    /// When an item or image is selected, its resize and rotation handles win first. Locked objects
    /// are included in broadcast mode or when the caller asks. If the selection is among the items
    /// and images under the point, it is kept even when another object lies in front, so
    /// overlapping selected objects stay selected.
    /// </summary>
    private WorldObjectRef ResolveInteractionTarget(WorldPoint world, bool keepLockedSelection = false)
    {
        bool resizableSelectionSurface = selection.Kind == WorldObjectKind.Item || selection.Kind == WorldObjectKind.Image;
        if (resizableSelectionSurface)
        {
            // Corner and rotation handles may extend beyond the object rectangle.
            if (HitResizeCorner(world) != WorldResizeCorner.None || HitRotationHandle(world))
                return selection;
        }
        WorldObjectRef hit = HitTestScene(world, includeLocked: isBroadcastMode || keepLockedSelection);
        // Avatar hits take priority over the selected object.
        if (hit.Kind == WorldObjectKind.Avatar)
            return hit;
        if (resizableSelectionSurface && scene.HitTestImagesAndItems(world, keepLockedSelection).Contains(selection))
            return selection;
        return hit;
    }

    /// <summary>
    /// Any held modifier swallows the double tap. An active cheers item under the point overrides
    /// the hit. The item is selected and then acted on by type; buzzers and counters get selection
    /// only.
    /// </summary>
    private void SceneCanvas_DoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        if (IsAltKeyDown() || IsControlKeyDown() || IsShiftKeyDown())
        {
            e.Handled = true;
            return;
        }
        if (!TryClientToWorld(e.GetPosition(SceneCanvas), out WorldPoint world))
            return;
        WorldObjectRef hit = ResolveInteractionTarget(world);
        WorldCheersItemState? activeCheers = ActiveCheersAt(world);
        if (activeCheers != null)
            hit = new WorldObjectRef(WorldObjectKind.Item, activeCheers.ItemId);
        if (hit.Kind != WorldObjectKind.Item)
            return;

        WorldItemState? item = scene.Items.Find(x => x.ItemId == hit.Id);
        if (item == null)
            return;
        selection = hit;
        RefreshSelectionOverlay();
        switch (item)
        {
            case WorldDiceItemState dice:
                RollSelectedDice(dice.RollOriginAt(world.X, world.Y));
                break;
            case WorldRouletteItemState roulette:
                SpinRoulette(roulette);
                break;
            case WorldBuzzerItemState:
                break;
            case WorldTimerItemState:
                AdvanceSelectedTimerFromDoubleClick();
                break;
            case WorldCheersItemState:
                CancelCheersClick();
                break;
            case WorldCounterItemState:
                break;
            case WorldVoiceGraphItemState graph:
                ToggleVoiceGraphRecording(graph);
                break;
            // The browser is looked up again by id when the queued callback runs, so an item
            // removed in the meantime is ignored.
            case WorldBrowserItemState:
            {
                string browserId = item.ItemId;
                uiQueue.TryEnqueue(() =>
                {
                    if (scene.Items.Find(x => x.ItemId == browserId) is WorldBrowserItemState browser)
                        EnterBrowserOperateMode(browser);
                });
                break;
            }
            case WorldCustomTextItemState text:
                uiQueue.TryEnqueue(() => OpenTextEditor(text));
                break;
            // A scratch picture that is not fully scratched is revealed; otherwise the double tap
            // steps to the next image.
            case WorldPictureItemState picture:
                if (picture.ScratchEnabled && !picture.IsFullyScratched)
                    RevealSelectedPictureScratch(picture);
                else
                    StepPictureImage(picture, +1, true);
                break;
        }
        e.Handled = true;
    }

    /// <summary>
    /// async void with a try/catch around everything, so a failing awaited paste is logged and
    /// shown as a toast instead of escaping. F12 and F11 act only on the first press (WasKeyDown
    /// false), but repeats are still marked handled. The remaining handlers run in order and the
    /// first to claim the key returns.
    /// </summary>
    private async void RootGrid_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        try
        {
        if (e.Key == Windows.System.VirtualKey.F12)
        {
            e.Handled = true;
            if (!e.KeyStatus.WasKeyDown)
                SaveWorldScreenshot();
            return;
        }
        if (e.Key == Windows.System.VirtualKey.F11)
        {
            e.Handled = true;
            if (!e.KeyStatus.WasKeyDown)
                ToggleClientAreaOnly();
            return;
        }
        if (TryHandleBrowserOperateKey(e))
            return;
        if (TryHandleVrmHandKeyDown(e))
            return;
        if (TryHandleLocomotionKeyDown(e))
            return;
        if (e.Key == MvCueHotkey)
        {
            e.Handled = true;
            if (!e.KeyStatus.WasKeyDown)
                uiQueue.TryEnqueue(() => OpenMvCuePalette(null));
            return;
        }
        if (TryHandleEditorAssistKey(e))
            return;
        if (TryHandleViewZoomKey(e))
            return;
        if (TryToggleGroupHotkey(e.Key))
        {
            e.Handled = true;
            return;
        }
        if (TryHandleOrientationKey(e.Key))
        {
            e.Handled = true;
            return;
        }
        // Delete acts only when the selection is an item or image; other selections let the key
        // continue.
        if (e.Key == Windows.System.VirtualKey.Delete && selection.Kind is WorldObjectKind.Item or WorldObjectKind.Image)
        {
            DeleteSelectedStackedObjects();
            e.Handled = true;
            return;
        }
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            // With nothing selected, previewed or multi-selected, Escape is left unhandled for
            // other listeners.
            if (selection.IsNone && previewSelection.IsNone && multiSelection.Count == 0)
                return;
            ClearMultiSelection();
            RefreshSelectionOverlay();
            e.Handled = true;
            return;
        }
        // Returns for any other key, or when Control is not held according to the current thread's
        // keyboard state. After this only C, D, S, V, Y and Z remain, so the final else is V
        // (paste).
        if (e.Key is not (Windows.System.VirtualKey.C or Windows.System.VirtualKey.D or Windows.System.VirtualKey.S
            or Windows.System.VirtualKey.V or Windows.System.VirtualKey.Y or Windows.System.VirtualKey.Z) ||
            (InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control) & CoreVirtualKeyStates.Down) == 0)
            return;
        e.Handled = true;
        if (e.Key == Windows.System.VirtualKey.C) CopySelectedToClipboard();
        else if (e.Key == Windows.System.VirtualKey.D) DuplicateSelected();
        else if (e.Key == Windows.System.VirtualKey.S) SaveNow();
        else if (e.Key == Windows.System.VirtualKey.Z) UndoLastEdit();
        else if (e.Key == Windows.System.VirtualKey.Y) RedoLastEdit();
        else await PasteFromClipboardAsync();
        }
        catch (Exception exception)
        {
            AppLog.Error("World", "key handling failed", exception);
            ShowWorldToast("キー操作の処理に失敗しました", ToastLevel.Error);
        }
    }

    /// <summary>
    /// An active pong or breakout capture continues first and hides the other local indicators.
    /// Otherwise items are scanned last to first for a visible breakout, pong or cheers item whose
    /// unrotated rectangle contains the point. Each of the three kinds is then either handled or
    /// hidden, so at most one local indicator stays shown. A newly hovered pong gets side 0.
    /// </summary>
    private void HandleInteractiveItemPointer(Windows.Foundation.Point clientPoint)
    {
        if (!TryClientToWorld(clientPoint, out WorldPoint world))
        {
            HideLocalInteractivePointers();
            return;
        }
        if (TryContinueActivePongPointer(world))
        {
            HideLocalBreakoutPaddle();
            HideLocalCheersPointer();
            return;
        }
        if (TryContinueActiveBreakoutPointer(world))
        {
            HideLocalPongPaddle();
            HideLocalCheersPointer();
            return;
        }
        WorldItemState? interactiveItem = null;
        for (int index = scene.Items.Count - 1; index >= 0; index--)
        {
            WorldItemState candidate = scene.Items[index];
            if (scene.IsEffectivelyVisible(candidate) && candidate is WorldBreakoutItemState or WorldPongItemState or WorldCheersItemState
                && WorldObjectGeometry.Contains(candidate.X, candidate.Y, candidate.Width, candidate.Height, world))
            {
                interactiveItem = candidate;
                break;
            }
        }
        if (interactiveItem is WorldBreakoutItemState breakout)
            HandleBreakoutPaddlePointer(breakout, world);
        else HideLocalBreakoutPaddle();
        if (interactiveItem is WorldPongItemState pong)
            HandlePongPaddlePointer(pong, world, 0);
        else HideLocalPongPaddle();
        if (interactiveItem is WorldCheersItemState cheers)
            HandleCheersPointer(cheers, world);
        else HideLocalCheersPointer();
    }

    /// <summary>
    /// Continues only while activePaddleItemId names a visible breakout item. Local coordinates are
    /// not clamped and may fall outside 0..1; KeepBreakout decides whether the capture survives.
    /// Any failed check hides the paddle and returns false, so the normal hover scan runs instead.
    /// </summary>
    private bool TryContinueActiveBreakoutPointer(WorldPoint world)
    {
        if (activePaddleItemId.Length == 0)
            return false;
        if (scene.Items.Find(item => item.ItemId == activePaddleItemId) is not WorldBreakoutItemState activeBreakout
            || !scene.IsEffectivelyVisible(activeBreakout))
        {
            HideLocalBreakoutPaddle();
            return false;
        }
        double localX = (world.X - activeBreakout.X) / Math.Max(1, activeBreakout.Width);
        double localY = (world.Y - activeBreakout.Y) / Math.Max(1, activeBreakout.Height);
        if (!WorldPaddleCaptureRules.KeepBreakout(localX, localY))
        {
            HideLocalBreakoutPaddle();
            return false;
        }
        HandleBreakoutPaddlePointer(activeBreakout, world);
        return true;
    }

    /// <summary>
    /// Also needs a local user id and a paddle entry on side -1 or 1. That side is passed to
    /// KeepPong and HandlePongPaddlePointer, while a freshly hovered pong receives side 0.
    /// </summary>
    private bool TryContinueActivePongPointer(WorldPoint world)
    {
        if (activePongItemId.Length == 0)
            return false;
        WorldPongItemState? activePong = scene.Items.Find(item => item.ItemId == activePongItemId) as WorldPongItemState;
        string userId = LocalWorldUserId();
        if (activePong == null || userId.Length == 0
            || !scene.IsEffectivelyVisible(activePong) || !activePong.Paddles.TryGetValue(userId, out WorldPongPaddleState side)
            || side.Side != -1 && side.Side != 1)
        {
            HideLocalPongPaddle();
            return false;
        }
        double localX = (world.X - activePong.X) / Math.Max(1, activePong.Width);
        double localY = (world.Y - activePong.Y) / Math.Max(1, activePong.Height);
        if (!WorldPaddleCaptureRules.KeepPong(side.Side, localX, localY))
        {
            HideLocalPongPaddle();
            return false;
        }
        HandlePongPaddlePointer(activePong, world, side.Side);
        return true;
    }
}
