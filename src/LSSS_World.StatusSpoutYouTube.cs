/*
 * Keeps the window's status bar and title in step with the scene, sends rendered frames out over
 * Spout, decides which scene objects may be edited, builds and applies settings and transform sync
 * operations, tears the window down on close, and runs the YouTube comment rain and live counters.
 * UpdateStatus is the shared sink: Spout start, stop and send, the legacy-peer check and settings
 * application first update fields such as spoutStatus and legacyCanvasPeerCount, then call it to
 * rebuild the text. The Spout sender lives in one field that StartSpoutOutput sets and
 * StopSpoutOutput clears, while SendSpoutFrame reads it for each frame. Each tick, TickYouTube
 * moves falling comments. On the world owner it feeds SpawnYouTubeComments and
 * SpawnYouTubeComment, while removing landed comments and refreshing counts happen only on the
 * local controller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graphics.Canvas;
using Microsoft.UI.Xaml;
namespace PribeZa;
public sealed partial class LSSS_World : Window
{
    /// <summary>
    /// Rebuilds the whole status line from live scene counts plus the canvas, cloud and Spout
    /// status fields, so callers only update those fields and call this. It returns early while
    /// StatusText is still null.
    /// </summary>
    private void UpdateStatus()
    {
        if (StatusText == null)
            return;
        // A non-empty cloud-save block reason takes the cloud slot and hides cloudStatus. Only
        // when the reason is empty does cloudStatus appear, and only if it has text.
        var reason = CloudSaveBlockReason();
        var cloudPart = reason.Length > 0 ? "  |  " + reason :
            string.IsNullOrWhiteSpace(cloudStatus) ? "" : "  |  " + cloudStatus;
        var spoutPart = string.IsNullOrWhiteSpace(spoutStatus) ? "" : "  |  " + spoutStatus;
        // Counts only images that are effectively visible: with 5 images of which 2 are hidden,
        // the bar reads 3/5.
        var visibleImageCount = scene.Images.Count(x => scene.IsEffectivelyVisible(x));
        var offlineMembers = 0;
        // A member counts as offline when its avatar has IsInWorld false. With 4 avatars and 1
        // such, the part shows 4 members with 1 not in the world.
        foreach (var avatar in scene.Avatars)
            if (!avatar.IsInWorld)
                offlineMembers++;
        var memberPart = offlineMembers > 0
            ? $"メンバー {scene.Avatars.Count} 人 (うちワールドを開いていない {offlineMembers} 人)"
            : $"メンバー {scene.Avatars.Count} 人";
        // Appears only while the last legacy-peer check found peers without canvas support. The
        // wording depends on whether the scene is taller than it is wide.
        var canvasPart = legacyCanvasPeerCount > 0
            ? $"  |  古い版の {legacyCanvasPeerCount} 人には"
              + (StageCanvas.SceneHeight > StageCanvas.SceneWidth ? "縦" : "この形")
              + "の画面が正しく見えません"
            : "";
        var text =
            $"{worldName}  {scene.Settings.OutputPixelSize.Width} × {scene.Settings.OutputPixelSize.Height}  |  " +
            $"同期 {WorldSettingsRules.SyncFpsLabel(scene.Settings.SyncFps)}  |  " +
            $"{memberPart}  |  画像 {visibleImageCount}/{scene.Images.Count} 点  |  " +
            $"アイテム {scene.Items.Count} 点  |  背景 {scene.Background.DisplayName}{ViewZoomStatusText()}{canvasPart}" +
            $"{cloudPart}{spoutPart}";
        // The ordinal comparison skips assigning identical text, so repeated calls do not touch
        // the control when nothing changed.
        if (!string.Equals(StatusText.Text, text, StringComparison.Ordinal))
            StatusText.Text = text;
        // The title gets a prefix in broadcast mode and a trailing " *" while cloudDirty is set.
        var title = (isBroadcastMode ? "【配信モード】 " : "") + "SyncueSong ワールド - " + worldName + (cloudDirty ? " *" : "");
        if (!string.Equals(Title, title, StringComparison.Ordinal))
            Title = title;
    }
    /// <summary>
    /// Throttled to one check per 2 s; each peer gets its toast only once per window,
    /// while the count in the status bar is refreshed on every check.
    /// </summary>
    private void TickLegacyCanvasPeers(long now)
    {
        // いまの版のワールド画面は、横げしきよりせまい画面を広げて表示する。その形が分からない
        // 古い版のメンバーには正しく見えないため、同期は続けたうえで、こちらに知らせを出す。
        if (now - lastLegacyCanvasCheckMs < 2000L)
            return;
        // The timestamp is stored before any work, so the next check happens 2000 ms later
        // whatever this one finds.
        lastLegacyCanvasCheckMs = now;
        var count = 0;
        // In landscape no peers are counted, so a nonzero legacyCanvasPeerCount falls back to 0
        // and the status warning disappears.
        if (!StageCanvas.IsLandscape)
        {
            var peers = WorldController.Instance.PeersWithoutCanvasSupport();
            foreach (var userId in peers)
            {
                count++;
                // HashSet.Add returns false for ids that were already notified. Such peers still
                // count toward the status total but get no second toast, because this method never
                // clears the set.
                if (!legacyCanvasPeersNotified.Add(userId))
                    continue;
                // Falls back to a generic participant label when no avatar with that user id is in
                // the scene.
                var name = scene.Avatars.Find(x => string.Equals(x.UserId, userId, StringComparison.Ordinal))?.Name ?? "参加者";
                ShowWorldToast(
                    name + " さんの版ではこの画面の形 (" + WorldCanvasRules.Label(StageCanvas) + ") が正しく見えません。" +
                    "アプリを更新してもらってください (同期と保存はそのまま続きます)",
                    ToastLevel.Warning);
            }
        }
        // The status is rebuilt only when the count changes. For example, 2 peers on two checks in
        // a row causes no update.
        if (count == legacyCanvasPeerCount)
            return;
        legacyCanvasPeerCount = count;
        UpdateStatus();
    }
    private void ToggleSpoutOutput()
    {
        // The setting is flipped and saved before starting or stopping. A failed start therefore
        // leaves the setting enabled, with the error shown in spoutStatus.
        var setting = AppSetting.Instance.worldClientSetting;
        setting.spoutOutputEnabled = !setting.spoutOutputEnabled;
        AppSetting.Instance.Save();
        if (!setting.spoutOutputEnabled)
        {
            StopSpoutOutput();
            return;
        }
        StartSpoutOutput();
    }
    private void StartSpoutOutput()
    {
        // Calling this while a sender exists does nothing, so an existing sender is never
        // replaced.
        if (spoutSender != null)
            return;
        // A false result and a null sender are handled the same way: the message goes to the
        // status bar and the world error log, and no sender is stored.
        if (!SpoutSender.TryCreate("SyncueSong World", out var sender, out var message) || sender == null)
        {
            spoutStatus = "Spout エラー: " + message;
            RecordWorldError("Spout開始", spoutStatus);
            UpdateStatus();
            return;
        }
        spoutSender = sender;
        NoteOwnSpoutOutputName(sender.SenderName);
        RenderDiagnostics.Record("spout-start", "");
        // Resetting the ready flag lets the first Ok send replace the "starting" text with the
        // sender and adapter names. Zeroing the error time keeps the first failure from being held
        // back by the 2000 ms throttle.
        spoutReadyStatusShown = false;
        lastSpoutErrorShownMs = 0;
        spoutStatus = "Spout 開始中: " + sender.SenderName;
        UpdateStatus();
        // Requests a redraw so a frame reaches SendSpoutFrame without waiting for another change.
        SceneCanvas.Invalidate();
    }
    private void StopSpoutOutput()
    {
        RenderDiagnostics.Record("spout-stop", "");
        // The field is cleared before Stop and Dispose, so a later SendSpoutFrame sees null and
        // returns. Exceptions from Stop are swallowed so Dispose still runs. With no sender, this
        // only records the event and clears the status.
        var sender = spoutSender;
        spoutSender = null;
        try { sender?.Stop(); }
        catch { }
        sender?.Dispose();
        // An empty name clears the noted own output name set at start.
        NoteOwnSpoutOutputName("");
        spoutReadyStatusShown = false;
        spoutStatus = "";
        UpdateStatus();
    }
    private void SendSpoutFrame(CanvasRenderTarget target, long now)
    {
        // The field is read once, so the rest of the call works with one sender even if
        // StopSpoutOutput clears the field in the meantime.
        var sender = spoutSender;
        if (sender == null)
            return;
        try
        {
            var result = sender.Send(target);
            if (result == SpoutSendResult.Ok)
            {
                // The ready text is built once per run of successful sends. Any failure resets the
                // flag, so the next Ok shows the names again.
                if (!spoutReadyStatusShown)
                {
                    NoteOwnSpoutOutputName(sender.SenderName);
                    var adapter = sender.AdapterName;
                    spoutStatus = string.IsNullOrWhiteSpace(adapter) ?
                        "Spout: " + sender.SenderName :
                        "Spout: " + sender.SenderName + " / " + adapter;
                    spoutReadyStatusShown = true;
                    UpdateStatus();
                }
                return;
            }
            // Cleared on every failed result, so recovery re-announces the ready status.
            spoutReadyStatusShown = false;
            // Errors are shown at most once per 2 s so a failing sender every frame
            // does not flood the error log.
            if (now - lastSpoutErrorShownMs < 2000L)
                return;
            lastSpoutErrorShownMs = now;
            var detail = sender.LastError;
            // Falls back to the result value's name when the sender gives no LastError text.
            spoutStatus = string.IsNullOrWhiteSpace(detail) ?
                $"Spout エラー ({result})" : "Spout エラー: " + detail;
            RecordWorldError("Spout送信", spoutStatus);
            UpdateStatus();
        }
        catch (Exception ex)
        {
            // Exceptions share lastSpoutErrorShownMs with failed results. For example, a failed
            // result at 10000 ms means an exception at 11500 ms is not reported.
            if (now - lastSpoutErrorShownMs < 2000L)
                return;
            lastSpoutErrorShownMs = now;
            spoutReadyStatusShown = false;
            spoutStatus = "Spout エラー: " + ex.Message;
            RecordWorldException("Spout送信", ex);
            UpdateStatus();
        }
    }
    /// <summary>
    /// An object that cannot be found counts as unlocked.
    /// </summary>
    private bool IsLocked(WorldObjectRef reference)
    {
        var stacked = FindStackedObject(reference);
        return stacked != null && scene.IsEffectivelyLocked(stacked);
    }
    /// <summary>
    /// Only images and items are looked up as stacked objects. Avatars and every other kind give
    /// null.
    /// </summary>
    private IWorldStackedObject? FindStackedObject(WorldObjectRef reference) => reference.Kind switch
    {
        WorldObjectKind.Image => scene.Images.Find(x => x.ObjectId == reference.Id),
        WorldObjectKind.Item => scene.Items.Find(x => x.ItemId == reference.Id),
        _ => null
    };
    private void ToggleSelectedLock() => ToggleSelectionLock();
    /// <summary>
    /// Builds keys of the form worldId/objectId, which MigrateLocalLocks matches against the
    /// locally saved lock list.
    /// </summary>
    private static string LockKey(string worldId, string objectId) => worldId + "/" + objectId;
    /// <summary>
    /// Moves this world's lock entries from the local app settings onto the scene objects' IsLocked
    /// flags, so the lock becomes part of scene state.
    /// </summary>
    private void MigrateLocalLocks()
    {
        var setting = AppSetting.Instance.worldClientSetting;
        // With no world id or an empty saved list there is nothing to move.
        if (string.IsNullOrEmpty(worldId) || setting.lockedObjects.Count == 0)
            return;
        var prefix = worldId + "/";
        var locked = new HashSet<string>(setting.lockedObjects, StringComparer.Ordinal);
        var changed = false;
        foreach (var stacked in scene.Stacked)
        {
            var objectId = stacked is WorldImageState image ? image.ObjectId :
                stacked is WorldItemState item ? item.ItemId : "";
            // Skips objects with no id, objects already locked and objects with no saved entry.
            // Only objects that actually change set the changed flag.
            if (objectId.Length == 0 || stacked.IsLocked || !locked.Contains(LockKey(worldId, objectId)))
                continue;
            stacked.IsLocked = true;
            changed = true;
        }
        // Drops every entry that starts with this world's prefix, including entries for objects
        // not in the scene, and keeps other worlds' entries. For worldId w1, the list [w1/a, w2/b]
        // becomes [w2/b].
        var remaining = setting.lockedObjects.Where(x => !x.StartsWith(prefix, StringComparison.Ordinal)).ToList();
        if (remaining.Count != setting.lockedObjects.Count)
        {
            setting.lockedObjects = remaining;
            AppSetting.Instance.Save();
        }
        // The world is marked cloud-dirty only when some object's lock flag changed.
        if (changed)
            MarkCloudDirty("MigrateLocalLocks");
    }
    /// <summary>
    /// Broadcast mode blocks every edit. Images and items are editable unless locked, avatars
    /// follow CanControlAvatar, and any other kind is allowed.
    /// </summary>
    private bool CanEdit(WorldObjectRef reference)
    {
        if (isBroadcastMode)
            return false;
        if (reference.Kind is WorldObjectKind.Image or WorldObjectKind.Item)
            return !IsLocked(reference);
        if (reference.Kind != WorldObjectKind.Avatar)
            return true;
        return CanControlAvatar(reference.Id);
    }
    /// <summary>
    /// Tells whether an incoming transform operation targets something this client is dragging or
    /// nudging right now.
    /// </summary>
    private bool IsLocalManipulationTransform(WorldSyncOperation operation)
    {
        // Returns at once when there is neither a drag nor an active nudge burst.
        if (!manipulating && !nudgeBurst.IsActive)
            return false;
        // ObjectTransform operations map to image references. Any other operation kind yields None
        // and returns false.
        var reference = operation.Kind switch
        {
            WorldSyncOperationKind.AvatarTransform => new WorldObjectRef(
                WorldObjectKind.Avatar, operation.TargetUserId),
            WorldSyncOperationKind.ObjectTransform => new WorldObjectRef(
                WorldObjectKind.Image, operation.ObjectId),
            WorldSyncOperationKind.ItemTransform => new WorldObjectRef(
                WorldObjectKind.Item, operation.ObjectId),
            _ => WorldObjectRef.None
        };
        if (reference.IsNone)
            return false;
        // Nudging is checked first, so a nudged object matches even when no drag is in progress.
        if (IsNudging(reference))
            return true;
        // During a drag, both the active object and every object in the multi-drag start table
        // count as local.
        return manipulating &&
            (reference == activeObject || multiManipulationStarts.ContainsKey(reference));
    }
    /// <summary>
    /// Avatars are built straight from the scene rect, while images and items go through
    /// WorldEditCommands. Both paths fail when no rect or operation can be made.
    /// </summary>
    private bool TryBuildTransformOperation(WorldObjectRef reference, out WorldSyncOperation operation)
    {
        // The null placeholder only satisfies the out parameter. Callers must check the returned
        // bool before using operation.
        operation = null!;
        if (!scene.TryGetRect(reference, out var rect))
            return false;
        if (reference.Kind == WorldObjectKind.Avatar)
        {
            operation = new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.AvatarTransform,
                TargetUserId = reference.Id,
                X = rect.X,
                Y = rect.Y,
                Width = rect.Width,
                Height = rect.Height
            };
            return true;
        }
        var built = WorldEditCommands.TransformOperation(scene, reference);
        if (built == null)
            return false;
        operation = built;
        return true;
    }
    private WorldSyncOperation BuildBackgroundOperation() => new()
    {
        Kind = WorldSyncOperationKind.BackgroundSet,
        ColorA = scene.Background.Color.A,
        ColorR = scene.Background.Color.R,
        ColorG = scene.Background.Color.G,
        ColorB = scene.Background.Color.B,
        BackgroundId = scene.Background.BackgroundId,
        AssetReference = scene.Background.AssetReference,
        DisplayName = scene.Background.DisplayName
    };
    /// <summary>
    /// Packs scene settings together with window-level state (the broadcast flag and the
    /// avatar-motion block) into one SettingsSet operation. Helpers then add the canvas, the
    /// YouTube JSON and the view settings, and the operation returned by the view writer is the
    /// result.
    /// </summary>
    private WorldSyncOperation BuildSettingsOperation()
    {
        var operation = new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.SettingsSet,
            OutputWidth = scene.Settings.OutputWidth,
            OutputHeight = scene.Settings.OutputHeight,
            SyncFps = scene.Settings.SyncFps,
            OwnerCanMoveAllAvatars = scene.Settings.OwnerCanMoveAllAvatars,
            MembersCanMoveAllAvatars = scene.Settings.MembersCanMoveAllAvatars,
            AvatarInitialHeight = scene.Settings.AvatarInitialHeight,
            ShowStatusOverlays = scene.Settings.ShowStatusOverlays,
            IsBroadcastMode = isBroadcastMode,
            BlockAvatarMotion = WorldVrmMotionHub.Blocked,
            KeyboardWalk = scene.Settings.KeyboardWalk
        };
        WorldSyncCanvasSettings.Write(operation, scene.Settings);
        operation.YouTubeSettingsJson = scene.Settings.YouTube.ToJson();
        return WorldSyncViewSettings.Write(operation, WorldViewSettings.Of(scene.Settings));
    }
    // keyboardWalk・youTube が無いときは今の値を保つ。
    private void ApplySettingsState(int outputWidth, int outputHeight, int syncFps, bool ownerCanMoveAllAvatars, bool membersCanMoveAllAvatars, int avatarInitialHeight, bool showStatusOverlays, bool broadcastMode = false, WorldViewSettings? view = null, WorldCanvasSize? canvas = null, int? outputShortSide = null, bool relayoutAvatarsOnCanvasChange = false, bool? keyboardWalk = null, WorldYouTubeSettings? youTube = null)
    {
        // If the resolution, sync fps or avatar height is unsupported, the whole update is
        // rejected and nothing is applied.
        if (!WorldSettingsRules.IsSupportedResolution(outputWidth, outputHeight) ||
            !WorldSettingsRules.IsSupportedSyncFps(syncFps) ||
            !WorldSettingsRules.IsValidAvatarInitialHeight(avatarInitialHeight))
        {
            return;
        }
        // The incoming canvas is used only when acceptable. Otherwise the current resolved canvas
        // stays.
        var width = canvas is { } c && WorldCanvasRules.IsAcceptableCanvas(c.Width, c.Height) ? c : scene.Settings.Canvas.Resolved;
        // The short side prefers an acceptable explicit value, then outputHeight, then 1080. For
        // example, with no explicit value and an acceptable outputHeight of 720, the short side is
        // 720.
        var short_ = outputShortSide is { } s && WorldCanvasRules.IsAcceptableShortSide(width, s)
            ? s
            : (WorldCanvasRules.IsAcceptableShortSide(width, outputHeight) ? outputHeight : 1080);
        // Compared before assignment so the later relayout and OnCanvasChanged run only for a real
        // change.
        var canvasChanged = width != scene.Settings.Canvas.Resolved;
        scene.Settings.Canvas = width;
        scene.Settings.OutputShortSide = short_;
        scene.Settings.OutputWidth = outputWidth;
        scene.Settings.OutputHeight = outputHeight;
        if (canvasChanged)
        {
            // Avatar relayout is optional and runs before OnCanvasChanged.
            if (relayoutAvatarsOnCanvasChange)
                RelayoutAvatarsForCanvas();
            OnCanvasChanged();
        }
        scene.Settings.SyncFps = syncFps;
        scene.Settings.OwnerCanMoveAllAvatars = ownerCanMoveAllAvatars;
        scene.Settings.MembersCanMoveAllAvatars = membersCanMoveAllAvatars;
        scene.Settings.AvatarInitialHeight = avatarInitialHeight;
        scene.Settings.ShowStatusOverlays = showStatusOverlays;
        if (keyboardWalk.HasValue)
            scene.Settings.KeyboardWalk = keyboardWalk.Value;
        if (youTube != null)
            scene.Settings.YouTube = youTube.Normalize();
        if (view is { } desired)
        {
            // The current view is compared with the normalized desired view before it is applied.
            // MarkViewTransformChanged fires only on a difference.
            var changedView = WorldViewSettings.Of(scene.Settings) != desired.Normalize();
            desired.ApplyTo(scene.Settings);
            if (changedView)
                MarkViewTransformChanged();
        }
        WorldController.Instance.UpdateEditPolicy(scene.Settings);
        ApplyStatusOverlayVisibility();
        ApplyBroadcastModeState(broadcastMode);
        // When the settings window itself sent the change, it is not refreshed unless the canvas
        // changed.
        if (!applyingSettingsFromWindow || canvasChanged)
            settingsWindow?.RefreshFrom(scene.Settings);
        UpdateStatus();
        SceneCanvas?.Invalidate();
    }
    private void ApplyStatusOverlayVisibility()
    {
        // Uses the local app setting, not scene.Settings.ShowStatusOverlays, to decide whether the
        // panel shows.
        var visibility = AppSetting.Instance.worldClientSetting.statusOverlaysVisible
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
        if (StatusOverlayPanel != null)
            StatusOverlayPanel.Visibility = visibility;
    }
    private void LSSS_World_Closed(object sender, WindowEventArgs args)
    {
        // The closed flag makes a second Closed event do nothing.
        if (closed)
            return;
        closed = true;
        RenderDiagnostics.Record("world-closed", "");
        WorldAvatarLocomotionHub.Reset();
        if (clipboardMonitorSubscribed)
        {
            try { Windows.ApplicationModel.DataTransfer.Clipboard.ContentChanged -= Clipboard_ContentChanged; }
            catch { }
            clipboardMonitorSubscribed = false;
        }
        WorldItemAssets.Changed -= OnWorldAssetsChanged;
        LyricsStagingState.Changed -= OnLyricsStagingChanged;
        CommitNudgeBurst();
        CloseTextEditor();
        CloseSoundVolumePopup();
        CloseAvatarAmountPopup();
        saveFailureToast?.Dismiss();
        saveFailureToast = null;
        FinishVoiceGraphRecordingForShutdown();
        WorldVoiceCapture.SetEnabled(false);
        voiceCaptureEnabled = false;
        System.Threading.CancellationTokenSource? pending;
        // The pending debounce source is taken and the field cleared under the lock, so other code
        // holding that lock finds null instead of a disposed source.
        lock (cloudSaveDebounceLock)
        {
            pending = cloudSaveDebounce;
            cloudSaveDebounce = null;
        }
        if (pending != null)
        {
            try { pending.Cancel(); }
            catch (ObjectDisposedException) { }
            pending.Dispose();
        }
        // The final cloud save starts only after the pending debounced save has been cancelled.
        BeginFinalCloudSave();
        StopVrmMotionLog();
        BeginFinalWorldThumbnailSave();
        WorldGameSounds.Disable();
        // The lifetime token is cancelled after the final cloud and thumbnail saves have been
        // started.
        lifetime.Cancel();
        selfVrmProgress?.Dismiss();
        selfVrmProgress = null;
        SetVrmCursorHidden(false);
        stackSelectionBadgeTimer?.Stop();
        stackSelectionBadgeTimer = null;
        StopCheersLongPressTimer();
        CancelCheersClick();
        frameTimer?.Stop();
        frameTimer = null;
        CloseToolWindows();
        try { menuBar?.Dispose(); } catch { }
        menuBar = null;
        // Spout output stops before assets and renderers are disposed, and the cached scene
        // targets are dropped before that disposal.
        StopSpoutOutput();
        LogWorldRenderResources("closing-before-dispose", true);
        latestBaseSceneTarget = null;
        latestProgramSceneTarget = null;
        assets.Dispose();
        DetachSpoutInputs();
        DetachBrowsers();
        renderer.Dispose();
        postProcessRenderer.Dispose();
        ReleaseTransparencyCheckerboard();
        sceneTransitionCompositor.Dispose();
        worldDiskCacheLease?.Dispose();
        worldDiskCacheLease = null;
        LogWorldRenderResources("closing-after-dispose", true);
        // The canvas leaves the visual tree and the device is trimmed only after every render
        // resource has been disposed.
        SceneCanvas.RemoveFromVisualTree();
        var closedCanvasDevice = canvasDevice;
        canvasDevice = null;
        try { closedCanvasDevice?.Trim(); }
        catch { }
        RestoreCanvasMemoryConfiguration();
    }
    private static void ConfigureYouTubeLiveGate()
    {
        YouTubeLiveHub.Login = YouTubeLogin.Instance;
        // When the app features carry no YouTube block, the gate is enabled with no minimum
        // interval. The server message is cut to 80 characters.
        YouTubeLiveGate.Configure(async ct =>
            {
                var cloud = SessionManager.Instance.CloudApi;
                var features = await cloud.GetAppFeaturesAsync(ct).ConfigureAwait(false);
                var yt = features.YouTubeLive;
                if (yt == null)
                    return new YouTubeLiveGate.Settings(true, 0, "", "");
                var message = yt.Message ?? "";
                return new YouTubeLiveGate.Settings(
                    yt.Enabled ?? true,
                    yt.MinIntervalMs ?? 0,
                    yt.ClientVersion ?? "",
                    message.Length > 80 ? message.Substring(0, 80) : message);
            },
            failure =>
            {
                // The failure value's integer is used as an index into YouTubeFailureNames.
                Telemetry.ErrorShown("world.youtube_fail", YouTubeFailureNames[(int)failure]);
            });
    }
    private void TickYouTube(long tickNow)
    {
        // The comment clock, not tickNow, times falling and spawning. tickNow only throttles the
        // count refresh.
        var yt = WorldYouTubeCommentItemState.Clock();
        var controller = WorldController.Instance;
        var owner = controller.IsLocalWorldOwner;
        var controlsLive = controller.IsLocalController;
        var signedInForDisplay = owner && scene.Settings.YouTube.UseLogin;
        WorldSceneRenderer.YouTubeCommentersSignedIn = signedInForDisplay;
        var falling = 0;
        var hasRain = false;
        // The landed list is reused and cleared on each tick.
        youTubeLanded.Clear();
        foreach (var item in scene.Items)
        {
            if (item is WorldYouTubeCommentRainItemState rain)
            {
                hasRain = true;
                // Non-owners show the member status on rain items. On the owner,
                // SpawnYouTubeComments sets the status.
                if (!owner)
                    rain.LocalStatus = RainStatusMember;
                continue;
            }
            if (item is not WorldYouTubeCommentItemState comment)
                continue;
            if (!comment.IsFalling)
            {
                // A comment that stopped falling leaves the tracked set. If it was being tracked
                // and this client is the owner, the world is marked cloud-dirty.
                if (youTubeFallingIds.Remove(comment.ItemId) && owner)
                    MarkCloudDirty("TickYouTube");
                continue;
            }
            falling++;
            if (controlsLive)
                youTubeFallingIds.Add(comment.ItemId);
            // A comment the local user is dragging is not moved along its fall path.
            if (manipulating && activeObject.Kind == WorldObjectKind.Item && activeObject.Id == comment.ItemId)
                continue;
            comment.Y = comment.YAt(yt);
            // Every client hides landed comments, but only the controller removes them and submits
            // the removal.
            if (comment.HasLanded(yt))
            {
                comment.IsVisible = false;
                youTubeLanded.Add(comment);
            }
        }
        if (controlsLive)
        {
            foreach (var comment in youTubeLanded)
                RemoveLandedYouTubeComment(comment);
        }
        if (owner && hasRain)
            SpawnYouTubeComments(yt, falling);
        // Counts are refreshed at most once every YouTubeCountCheckMs, and only on the controller.
        if (controlsLive && tickNow - lastYouTubeCountCheckMs >= YouTubeCountCheckMs)
        {
            lastYouTubeCountCheckMs = tickNow;
            UpdateYouTubeCounts();
        }
    }
    private void SpawnYouTubeComments(long now, int falling)
    {
        // Iterates a snapshot because SpawnYouTubeComment adds to scene.Items during the loop.
        foreach (var item in scene.Items.ToList())
        {
            if (item is not WorldYouTubeCommentRainItemState rain)
                continue;
            var source = scene.Settings.YouTube.SourceFor(rain.Options.Source);
            if (source.Length == 0)
            {
                rain.LocalStatus = RainStatusNoSource;
                continue;
            }
            var chat = YouTubeLiveHub.Instance.GetChat(source, rain.Options.View, scene.Settings.YouTube.UseLogin);
            rain.LocalStatus = chat.Status switch
            {
                YouTubeFeedStatus.Live => RainStatusLive,
                YouTubeFeedStatus.Starting => RainStatusStarting,
                YouTubeFeedStatus.NotLive => RainStatusNotLive,
                YouTubeFeedStatus.Ended => RainStatusEnded,
                YouTubeFeedStatus.Disabled => RainStatusDisabled,
                YouTubeFeedStatus.NoChat => RainStatusNoChat,
                _ => RainStatusError,
            };
            WorldYouTubeRain.BeginIfSourceChanged(rain, chat, source);
            // A paused rain jumps its sequence up to the chat's latest, so messages that arrived
            // while paused are not spawned after it resumes.
            if (rain.Paused)
            {
                if (rain.LastSpawnedSeq < chat.LastSeq)
                    rain.LastSpawnedSeq = chat.LastSeq;
                continue;
            }
            // Each rain spawns at most once per 350 ms. The falling total is shared across rains,
            // and the scene is capped at 90 items. For example, 8 falling with MaxFalling 8 skips
            // this rain.
            if (now - rain.LastSpawnMs < 350 ||
                falling >= rain.MaxFalling || scene.Items.Count >= 90)
                continue;
            var comment = WorldYouTubeRain.PickNext(chat, rain.Options, rain.MaxFalling, ref rain.LastSpawnedSeq);
            if (comment != null)
            {
                SpawnYouTubeComment(rain, comment, now);
                rain.LastSpawnMs = now;
                // Raised here so later rain items in the same pass see the new comment.
                falling++;
            }
        }
    }
    private void SpawnYouTubeComment(WorldYouTubeCommentRainItemState rain, YouTubeChatMessage message, long now)
    {
        var primary = rain.Options.ShapeParts(message, out var secondary);
        // A message whose shaped primary and secondary parts are both empty spawns nothing.
        if (primary.Length == 0 && secondary.Length == 0)
            return;
        var fontSize = rain.CommentFontSize;
        var showIcon = rain.ShowIcons && message.AuthorPhotoUrl.Length > 0;
        var sceneHeight = StageCanvas.SceneHeight;
        // The wrap width is the smaller of rain.WrapWidth and the scene width minus 80, but never
        // below 200. A 1920 px scene with WrapWidth 2000 gives 1840.
        var (commentWidth, commentHeight) = WorldYouTubeRain.CommentSize(
            secondary, primary, fontSize, rain, showIcon, rain.Wrap,
            (int)System.Math.Min(rain.WrapWidth, System.Math.Max(200, StageCanvas.SceneWidth - 80)));
        var width = System.Math.Min(commentWidth, StageCanvas.SceneWidth);
        // Collects the spans of comments already falling so PlanFall can place the new one. The
        // list is reused on each call.
        youTubeFallingSpans.Clear();
        foreach (var item in scene.Items)
        {
            if (item is WorldYouTubeCommentItemState falling && falling.IsFalling)
                youTubeFallingSpans.Add(WorldYouTubeRain.SpanOf(falling, now));
        }
        // from is the scene height plus 4. It goes to PlanFall and to StartFalling along with the
        // planned start Y.
        var from = sceneHeight + 4;
        var plan = WorldYouTubeRain.PlanFall(
            width, commentHeight, StageCanvas.SceneWidth, from, WorldYouTubeRain.PickDurationMs(rain.FallSeconds, youTubeRandom), youTubeFallingSpans, youTubeRandom);
        var x = System.Math.Round(plan.X);
        var comment = (WorldYouTubeCommentItemState)WorldItemFactory.Create(
            WorldItemKind.YouTubeComment, System.Guid.NewGuid().ToString("N"),
            new WorldRect(x, plan.FromY, width, commentHeight));
        comment.Content = primary;
        // Author names are cut to 60 characters.
        comment.Author = message.Author.Length > 60 ? message.Author.Substring(0, 60) : message.Author;
        YouTubeNameStyle.CopyTo(rain, comment);
        comment.ShowNames = secondary.Length > 0;
        comment.ShowIcons = showIcon;
        comment.AuthorPhotoUrl = showIcon ? message.AuthorPhotoUrl : "";
        comment.Wrap = rain.Wrap;
        comment.FontFamily = rain.FontFamily;
        comment.FontWeight = rain.FontWeight;
        comment.FontStyle = rain.FontStyle;
        comment.TextColor = rain.TextColor;
        comment.OutlineEnabled = rain.OutlineEnabled;
        comment.OutlineThickness = rain.OutlineThickness;
        comment.OutlineColor = rain.OutlineColor;
        comment.BackgroundColor = WorldYouTubeRain.CommentBackgroundFor(rain, message);
        comment.BorderEnabled = rain.CommentBorderEnabled;
        comment.BorderColor = rain.CommentBorderColor;
        comment.BorderThickness = rain.CommentBorderThickness;
        comment.FontSize = fontSize;
        // The size is fixed to the rain's font size, and text that does not fit shrinks.
        comment.AutoFontSize = false;
        comment.Overflow = WorldItemTextOverflow.Shrink;
        // Placed at the top of the stack and tracked as falling before the add is submitted.
        comment.ZOrder = scene.NextTopZOrder();
        comment.StartFalling(plan.FromY, from, plan.DurationMs, now);
        scene.Items.Add(comment);
        scene.InvalidateStacked();
        youTubeFallingIds.Add(comment.ItemId);
        WorldController.Instance.SubmitCommittedOperation(BuildItemAddOperation(comment));
    }
    private void RemoveLandedYouTubeComment(WorldYouTubeCommentItemState comment)
    {
        // Returns when the comment is already gone, so no duplicate remove operation is sent.
        if (!scene.Items.Remove(comment))
            return;
        scene.InvalidateStacked();
        youTubeFallingIds.Remove(comment.ItemId);
        CloseWindowsForRemovedItem(comment.ItemId);
        // Clears the selection if it pointed at the removed comment.
        if (selection.Kind == WorldObjectKind.Item && selection.Id == comment.ItemId)
        {
            selection = WorldObjectRef.None;
            RefreshSelectionOverlay();
        }
        WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
        {
            Kind = WorldSyncOperationKind.ItemRemove,
            ObjectId = comment.ItemId,
            ItemKind = WorldItemKind.YouTubeComment
        });
    }
    private void GrabFallingYouTubeComment(WorldObjectRef target)
    {
        if (target.Kind != WorldObjectKind.Item)
            return;
        // Only YouTube comment items can be grabbed, and only when Grab accepts at the current
        // clock.
        if (scene.Items.Find(x => x.ItemId == target.Id) is not WorldYouTubeCommentItemState comment)
            return;
        if (!comment.Grab(WorldYouTubeCommentItemState.Clock()))
            return;
        // Records the comment's rect as the starting rect for the drag that follows.
        scene.TryGetRect(target, out objectStart);
        SubmitItemRuntime(comment, false);
        // Only the owner drops the tracking entry and marks the world cloud-dirty.
        if (WorldController.Instance.IsLocalWorldOwner)
        {
            youTubeFallingIds.Remove(comment.ItemId);
            MarkCloudDirty("GrabFallingYouTubeComment");
        }
    }
    private void UpdateYouTubeCounts()
    {
        var signedIn = scene.Settings.YouTube.UseLogin && WorldController.Instance.IsLocalWorldOwner;
        foreach (var item in scene.Items)
        {
            if (item is not WorldYouTubeCountItemState count)
                continue;
            var source = scene.Settings.YouTube.SourceFor(count.Source);
            if (source.Length == 0)
            {
                // A count item with no resolvable source is cleared. A runtime update is sent only
                // when the reading changed.
                if (count.SetReading(null, ""))
                    SubmitItemRuntime(count, false);
                continue;
            }
            var stats = YouTubeLiveHub.Instance.GetStats(source, signedIn);
            // A value is picked only for Live or NoChat feeds. Any other status leaves it null.
            var value = stats.Status is YouTubeFeedStatus.Live or YouTubeFeedStatus.NoChat ? count.Pick(stats) : null;
            // A default status leaves the previous reading as it is. Otherwise the status text is
            // shown only when there is no value.
            if (stats.Status != default(YouTubeFeedStatus))
            {
                var text = value == null ? stats.StatusText : "";
                if (count.SetReading(value, text))
                    SubmitItemRuntime(count, false);
            }
        }
    }
    private YouTubeChatSnapshot YouTubeCommentersSnapshot()
    {
        // The empty key resolves the default source. This call also updates the renderer's
        // signed-in flag before reading commenters.
        var source = scene.Settings.YouTube.SourceFor("");
        if (source.Length == 0)
            return YouTubeChatSnapshot.Empty;
        var signedIn = WorldController.Instance.IsLocalWorldOwner && scene.Settings.YouTube.UseLogin;
        WorldSceneRenderer.YouTubeCommentersSignedIn = signedIn;
        return WorldSceneRenderer.YouTubeCommentersSource(source);
    }
}
