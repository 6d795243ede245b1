/*
 * Keeps three pieces of editor behaviour for the world window. A repeating timer keeps a floating
 * text-entry session positioned over a rotated text item on screen, and cancels the session when
 * the item, the window or editing mode goes away. World thumbnails are tracked with two flags, a
 * version counter and a stored hash: a capture is taken from the latest program scene, encoded to
 * PNG, cached locally and uploaded under a shared gate. The flags are cleared only when the
 * version has not moved since the capture. The rest opens single-instance background, name and
 * settings windows, and applies settings drafts or a canvas shape change as committed sync
 * operations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI;

namespace PribeZa;

public sealed partial class LSSS_World
{
    private void CloseTextEditor()
    {
        // The field is cleared before Cancel runs, so any code that reads textEditSession during
        // cancellation already sees no session, and the next tick stops the timer.
        textEditTimer?.Stop();
        textEditTimer = null;
        var session = textEditSession;
        textEditSession = null;
        session?.Cancel();
    }

    private void StartTextEditTracking()
    {
        // The timer is created once and then only restarted, so repeated edits never attach a
        // second Tick handler.
        if (textEditTimer == null)
        {
            textEditTimer = uiQueue.CreateTimer();
            textEditTimer.Interval = TimeSpan.FromMilliseconds(100);
            textEditTimer.IsRepeating = true;
            textEditTimer.Tick += (_, _) => TrackTextEditor();
        }
        textEditTimer.Start();
    }

    private void TrackTextEditor()
    {
        try
        {
            var session = textEditSession;
            // With no session left the polling stops itself, so CloseTextEditor does not have to
            // be the only path that halts the timer.
            if (session == null) { textEditTimer?.Stop(); return; }
            // A missing item, a closed window or a hidden item all cancel the edit; the toast is
            // skipped once the window is closed.
            if (scene.Items.Find(x => x.ItemId == session.ItemId) is not WorldCustomTextItemState item
                || closed || !scene.IsEffectivelyVisible(item))
            {
                session.Cancel();
                if (!closed) ShowWorldToast("文字アイテムが削除または非表示になったため、入力を取り消しました", ToastLevel.Info);
                return;
            }
            if (isBroadcastMode)
            {
                session.Cancel();
                ShowWorldToast("配信モードになったため、文字の入力を取り消しました", ToastLevel.Info);
                return;
            }
            // When no usable frame can be computed this tick, the session keeps its last placement
            // and is tried again on the next tick.
            if (TryGetTextEditFrame(item, out var frame, out var workArea))
                session.Place(frame, workArea);
        }
        catch (Exception ex) { AppLog.Warn("World", "text editor tracking failed", ex); }
    }

    /// <summary>
    /// Returns false whenever the item cannot be shown as a frame of at least 8 by 8 screen pixels
    /// inside the window's client area, leaving both out values at default.
    /// </summary>
    private bool TryGetTextEditFrame(WorldItemState item, out RectInt32 frame, out RectInt32 workArea)
    {
        frame = default;
        workArea = default;
        var viewport = CurrentViewport();
        if (!viewport.IsUsable) return false;
        var itemRect = new WorldRect(item.X, item.Y, item.Width, item.Height);
        if (!itemRect.IsFinite || itemRect.Width <= 0 || itemRect.Height <= 0) return false;
        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        // Each rotated corner is projected into client space and folded into an axis-aligned
        // bounding box, so a rotated item gets the smallest upright frame that contains it.
        foreach (var corner in ResizeCorners)
        {
            var point = viewport.WorldToClient(WorldObjectTransform.Corner(itemRect, item.Rotation, corner));
            if (!point.IsFinite) return false;
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
        }
        var topLeft = ClientPointToScreen(new(minX, minY));
        var bottomRight = ClientPointToScreen(new(maxX, maxY));
        if (ClientRectOnScreen(WinRT.Interop.WindowNative.GetWindowHandle(this)) is not RectInt32 clientOnScreen) return false;
        // Clipping to the client rect on screen: an item spanning screen x 100..300 in a client
        // area at x 150..1000 gives left 150, right 300 and a frame width of 150.
        var left = Math.Max(topLeft.X, clientOnScreen.X);
        var top = Math.Max(topLeft.Y, clientOnScreen.Y);
        var right = Math.Min(bottomRight.X, clientOnScreen.X + clientOnScreen.Width);
        var bottom = Math.Min(bottomRight.Y, clientOnScreen.Y + clientOnScreen.Height);
        if (right - left < 8 || bottom - top < 8) return false;
        frame = new(left, top, right - left, bottom - top);
        // The work area comes from the display nearest the frame, so the editor can be kept on the
        // monitor that shows the item.
        workArea = Microsoft.UI.Windowing.DisplayArea.GetFromRect(frame, Microsoft.UI.Windowing.DisplayAreaFallback.Nearest).WorkArea;
        return true;
    }


    /// <summary>
    /// Only the local owner's world gets a thumbnail. Bumping the version makes any save already in
    /// flight leave the flags set when it finishes, so a later change is never marked as saved.
    /// </summary>
    private void MarkWorldThumbnailDirty()
    {
        if (!WorldController.Instance.IsLocalWorldOwner) return;
        worldThumbnailDirty = true;
        worldThumbnailNeedsUpload = true;
        worldThumbnailVersion++;
    }

    private void SetLoadedWorldThumbnail(string? sha256)
    {
        // A null hash becomes empty, and an empty hash means the server copy is unknown.
        worldThumbnailSha256 = sha256?.Trim() ?? "";
        var cached = string.IsNullOrWhiteSpace(worldId) ? null : WorldCloudAssetStore.ExistingWorldThumbnailPath(worldId);
        // Example: an empty hash with an existing local file gives dirty false and needsUpload
        // true, so the next save uploads the cached file instead of capturing a new one.
        worldThumbnailDirty = worldThumbnailSha256.Length == 0 && cached == null;
        worldThumbnailNeedsUpload = worldThumbnailSha256.Length == 0;
        worldThumbnailVersion++;
    }

    /// <summary>
    /// Also true when both flags are clear but the local cache file for the world is missing.
    /// </summary>
    private bool NeedsWorldThumbnailRefresh()
        => worldThumbnailDirty || worldThumbnailNeedsUpload ||
           (!string.IsNullOrWhiteSpace(worldId) && WorldCloudAssetStore.ExistingWorldThumbnailPath(worldId) == null);

    private void BeginWorldThumbnailSaveInBackground(bool reportFailure)
    {
        if (string.IsNullOrWhiteSpace(worldId) || !WorldController.Instance.IsLocalWorldOwner) return;
        // Pin the document this save belongs to: a worldId read at completion
        // time could already be a different world.
        var savingWorldId = worldId!;
        // Three outcomes follow: upload the cached file as it is, do nothing, or capture a new
        // snapshot and save it.
        var cached = WorldCloudAssetStore.ExistingWorldThumbnailPath(savingWorldId);
        // The version is read here on the calling thread, before the background work starts, so a
        // change made afterwards makes the completed save leave the flags set.
        var capturedVersion = worldThumbnailVersion;
        if (!worldThumbnailDirty && worldThumbnailNeedsUpload && cached != null)
        {
            TrackWorldThumbnailBackgroundSave(Task.Run(() =>
                UploadCachedWorldThumbnailAsync(savingWorldId, cached, capturedVersion,
                    CancellationToken.None, reportFailure)));
            return;
        }
        // This early return is taken only when both flags are clear and the stored hash length
        // equals 64.
        if (!worldThumbnailDirty && !worldThumbnailNeedsUpload &&
            worldThumbnailSha256.Length == 64)
            return;
        // The capture must happen here rather than inside Task.Run, because it reads the latest
        // scene target and the canvas device.
        var snapshot = CaptureWorldThumbnail();
        if (snapshot == null)
        {
            if (reportFailure)
                ShowWorldToast("配信画面の準備ができていないため、サムネイルを更新できません", ToastLevel.Warning);
            return;
        }
        TrackWorldThumbnailBackgroundSave(Task.Run(() =>
            SaveWorldThumbnailSnapshotAsync(snapshot, savingWorldId, capturedVersion,
                CancellationToken.None, reportFailure)));
    }

    /// <summary>
    /// The task is handed to the controller's final-save tracking, which is also where
    /// BeginFinalWorldThumbnailSave registers its work.
    /// </summary>
    private void TrackWorldThumbnailBackgroundSave(Task task)
    {
        WorldController.Instance.TrackFinalWorldSave(task);
    }

    /// <summary>
    /// Re-hashes the cached file instead of trusting the stored hash, so the hash passed on always
    /// matches the bytes being uploaded.
    /// </summary>
    private async Task<bool> UploadCachedWorldThumbnailAsync(
        string savingWorldId, string cached, int capturedVersion, CancellationToken cancellationToken,
        bool reportFailure)
    {
        try
        {
            var png = await File.ReadAllBytesAsync(cached, cancellationToken).ConfigureAwait(false);
            var sha256 = Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant();
            return await UploadWorldThumbnailBytesAsync(
                savingWorldId, png, sha256, capturedVersion, cancellationToken, reportFailure).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { return false; }
        catch (Exception ex)
        {
            WorldErrorLog.ReportException("ワールドサムネイル保存", ex);
            if (reportFailure)
                uiQueue.TryEnqueue(() =>
                    ShowWorldToast("ワールドのサムネイルを更新できませんでした\n" + ex.Message, ToastLevel.Warning));
            return false;
        }
    }

    /// <summary>
    /// Returns a new render target that the caller owns and must dispose, or null when no program
    /// scene has been rendered yet, the device is missing, or the source has zero size.
    /// </summary>
    private Microsoft.Graphics.Canvas.CanvasRenderTarget? CaptureWorldThumbnail()
    {
        var source = latestProgramSceneTarget;
        var device = canvasDevice;
        if (source == null || device == null) return null;
        // The live preview can be zoomed or panned; the saved cover must always be
        // the framing a listener sees, so render the document unzoomed.
        if (latestProgramSceneViewTransformed)
        {
            // After close no unzoomed render is attempted; the method returns null.
            if (closed) return null;
            try
            {
                var target = renderer.Render(device, scene, assets, emotes, itemBurstParticles, voiceEffects, pinnedEmotes, Environment.TickCount64, default(WorldOutputView));
                source = postProcessRenderer.Render(device, target, scene.Settings.PostProcess.ActiveSet.Settings, postProcessBypass);
                // The canvas is asked to redraw after this extra off-screen render.
                SceneCanvas?.Invalidate();
            }
            catch (Exception ex) { AppLog.Warn("World", "unzoomed thumbnail render failed", ex); return null; }
        }
        var size = source.SizeInPixels;
        if (size.Width == 0 || size.Height == 0) return null;
        // WorldThumbnailRules decides the output size from the source size; the whole source
        // rectangle is then scaled into that size.
        var (targetWidth, targetHeight) = WorldThumbnailRules.Size(size.Width, size.Height);
        var target2 = new Microsoft.Graphics.Canvas.CanvasRenderTarget(
            device, targetWidth, targetHeight,
            96f, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
            Microsoft.Graphics.Canvas.CanvasAlphaMode.Premultiplied);
        using var drawing = target2.CreateDrawingSession();
        // The target starts fully transparent, so transparent areas of the source stay transparent
        // in the PNG.
        drawing.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        drawing.DrawImage(source, new Windows.Foundation.Rect(0, 0, targetWidth, targetHeight), new Windows.Foundation.Rect(0, 0, size.Width, size.Height));
        return target2;
    }

    /// <summary>
    /// The awaitable counterpart of BeginWorldThumbnailSaveInBackground. It returns true when there
    /// is nothing to do, including for a world that is not the local owner's.
    /// </summary>
    private async Task<bool> SaveWorldThumbnailIfNeededAsync(
        CancellationToken cancellationToken, bool reportFailure)
    {
        if (string.IsNullOrWhiteSpace(worldId) || !WorldController.Instance.IsLocalWorldOwner) return true;
        var savingWorldId = worldId!;
        var cached = WorldCloudAssetStore.ExistingWorldThumbnailPath(savingWorldId);
        if (!worldThumbnailDirty && worldThumbnailNeedsUpload && cached != null)
            return await UploadCachedWorldThumbnailAsync(
                savingWorldId, cached, worldThumbnailVersion, cancellationToken, reportFailure);
        // Unlike the background path, a 64-character hash with clear flags is trusted only if the
        // store can still produce the file for that hash.
        if (!worldThumbnailDirty && !worldThumbnailNeedsUpload &&
            worldThumbnailSha256.Length == 64 &&
            await WorldCloudAssetStore.GetWorldThumbnailFileAsync(WorldApi, savingWorldId, worldThumbnailSha256, cancellationToken) != null)
            return true;
        var snapshot = CaptureWorldThumbnail();
        if (snapshot == null)
        {
            if (reportFailure)
                ShowWorldToast("配信画面の準備ができていないため、サムネイルを更新できません", ToastLevel.Warning);
            return false;
        }
        // Here the version is read after the capture, just before the save starts.
        var capturedVersion = worldThumbnailVersion;
        return await SaveWorldThumbnailSnapshotAsync(
            snapshot, savingWorldId, capturedVersion, cancellationToken, reportFailure);
    }

    /// <summary>
    /// Takes ownership of the snapshot and disposes it on every path. On failure the cleanup is
    /// done in the catch blocks, because cancellation while waiting for the gate happens before the
    /// using block is reached.
    /// </summary>
    private async Task<bool> SaveWorldThumbnailSnapshotAsync(
        Microsoft.Graphics.Canvas.CanvasRenderTarget snapshot, string savingWorldId, int capturedVersion,
        CancellationToken cancellationToken, bool reportFailure)
    {
        var entered = false;
        try
        {
            // The gate is shared by every world's thumbnail save, so the document
            // may have changed while this waited; the bytes below carry the
            // captured world's id, which stays correct.
            await worldThumbnailGate.WaitAsync(cancellationToken);
            entered = true;
            byte[] png;
            using (snapshot)
            using (var memory = new InMemoryRandomAccessStream())
            {
                var format = Microsoft.Graphics.Canvas.CanvasBitmapFileFormat.Png;
                // PNG bytes are produced in memory first, so the same array can be hashed, cached
                // and uploaded.
                await snapshot.SaveAsync(memory, format).AsTask(cancellationToken);
                memory.Seek(0);
                using var input = memory.AsStreamForRead();
                using var output = new MemoryStream();
                await input.CopyToAsync(output, cancellationToken);
                png = output.ToArray();
            }
            // Lowercase hex of a SHA-256 digest is 64 characters, which is the length the skip
            // checks look for.
            var sha256 = Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant();
            await WorldCloudAssetStore.SaveWorldThumbnailFileAsync(savingWorldId, png, sha256, cancellationToken);
            // The local file now exists but the server copy does not, so needsUpload stays true
            // until the upload below confirms it.
            if (string.Equals(worldId, savingWorldId, StringComparison.Ordinal) &&
                worldThumbnailVersion == capturedVersion)
            {
                worldThumbnailSha256 = sha256;
                worldThumbnailDirty = false;
                worldThumbnailNeedsUpload = true;
            }
            // The upload runs while this method still holds the gate, which is why the core method
            // is called rather than UploadWorldThumbnailBytesAsync.
            return await UploadWorldThumbnailBytesCoreAsync(
                savingWorldId, png, sha256, capturedVersion, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            snapshot.Dispose();
            return false;
        }
        catch (Exception ex)
        {
            snapshot.Dispose();
            WorldErrorLog.ReportException("ワールドサムネイル保存", ex);
            if (reportFailure)
                uiQueue.TryEnqueue(() =>
                    ShowWorldToast("ワールドのサムネイルを更新できませんでした\n" + ex.Message, ToastLevel.Warning));
            return false;
        }
        finally { if (entered) worldThumbnailGate.Release(); }
    }

    /// <summary>
    /// Gate-holding wrapper around the core upload for callers that already have PNG bytes; it
    /// releases the gate only if it was entered.
    /// </summary>
    private async Task<bool> UploadWorldThumbnailBytesAsync(
        string savingWorldId, byte[] png, string sha256, int capturedVersion, CancellationToken cancellationToken,
        bool reportFailure)
    {
        var entered = false;
        try
        {
            await worldThumbnailGate.WaitAsync(cancellationToken);
            entered = true;
            return await UploadWorldThumbnailBytesCoreAsync(
                savingWorldId, png, sha256, capturedVersion, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        { return false; }
        catch (Exception ex)
        {
            WorldErrorLog.ReportException("ワールドサムネイル保存", ex);
            if (reportFailure)
                uiQueue.TryEnqueue(() =>
                    ShowWorldToast("ワールドのサムネイルを更新できませんでした\n" + ex.Message, ToastLevel.Warning));
            return false;
        }
        finally { if (entered) worldThumbnailGate.Release(); }
    }

    /// <summary>
    /// Both callers hold worldThumbnailGate while this runs. A hash mismatch with the server
    /// throws, and the callers turn that into a reported failure.
    /// </summary>
    private async Task<bool> UploadWorldThumbnailBytesCoreAsync(
        string savingWorldId, byte[] png, string sha256, int capturedVersion, CancellationToken cancellationToken)
    {
        var uploaded = await WorldApi.UploadWorldThumbnailAsync(savingWorldId, png, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(uploaded.Sha256, sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("アップロード後のサムネイル照合に失敗しました。");
        // The hash is recorded even when the version has moved, because the server does now hold
        // these bytes; the flags are cleared only for an unchanged version.
        if (string.Equals(worldId, savingWorldId, StringComparison.Ordinal))
        {
            worldThumbnailSha256 = sha256;
            if (worldThumbnailVersion == capturedVersion)
            {
                worldThumbnailDirty = false;
                worldThumbnailNeedsUpload = false;
            }
        }
        // The broadcast panel refresh is queued to the UI thread, since this continuation may run
        // on a pool thread.
        uiQueue.TryEnqueue(RefreshBroadcastPanel);
        return true;
    }

    /// <summary>
    /// Close-time variant. It skips when the local cache exists and both flags are clear, never
    /// reports failures, and gives up silently when no snapshot can be taken.
    /// </summary>
    private void BeginFinalWorldThumbnailSave()
    {
        if (string.IsNullOrWhiteSpace(worldId) || !WorldController.Instance.IsLocalWorldOwner) return;
        var savingWorldId = worldId!;
        var cached = WorldCloudAssetStore.ExistingWorldThumbnailPath(savingWorldId);
        if (!worldThumbnailDirty && !worldThumbnailNeedsUpload && cached != null) return;
        if (!worldThumbnailDirty && worldThumbnailNeedsUpload && cached != null)
        {
            // Snapshot the version on the UI thread; reading mutable state from
            // the background task would compare a stale-but-unchanged value to
            // itself and always pass.
            var cachedVersion = worldThumbnailVersion;
            // The read and hashing run inside the tracked task, so errors from them surface on
            // that task instead of in this method.
            WorldController.Instance.TrackFinalWorldSave(Task.Run(async () =>
            {
                var png = await File.ReadAllBytesAsync(cached);
                var sha256 = Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant();
                await UploadWorldThumbnailBytesAsync(
                    savingWorldId, png, sha256, cachedVersion, CancellationToken.None,
                    reportFailure: false);
            }));
            return;
        }
        var snapshot = CaptureWorldThumbnail();
        if (snapshot == null) return;
        var capturedVersion = worldThumbnailVersion;
        WorldController.Instance.TrackFinalWorldSave(Task.Run(() =>
            SaveWorldThumbnailSnapshotAsync(snapshot, savingWorldId, capturedVersion, CancellationToken.None, reportFailure: false)));
    }

    private void OpenBackgroundPicker()
    {
        // The default selection callback applies the background without awaiting; Forget takes the
        // task and a label.
        OpenBackgroundPicker(choice => ApplyBackgroundAsync(choice).Forget("LSSS_World.ApplyBackground"));
    }

    private void OpenBackgroundPicker(Action<WorldBackgroundChoice> selected)
    {
        if (!RequireEditingMode("背景変更")) return;
        // Only one picker exists at a time; asking again brings the existing window forward.
        if (backgroundPicker != null)
        {
            backgroundPicker.Activate();
            return;
        }
        var picker = new WorldBackgroundPickerWindow(selected, backgroundCatalog, WorldApi.BaseAddress);
        WindowEventHooks.AddClosed(picker, (_, _) =>
        {
            // Clears the field only if it still points at this window, so a close event from an
            // older window cannot drop a newer one.
            if (ReferenceEquals(backgroundPicker, picker)) backgroundPicker = null;
        });
        backgroundPicker = picker;
        picker.Activate();
    }

    private void OpenNameWindow()
    {
        if (!RequireEditingMode("ワールド名の変更")) return;
        if (nameWindow != null)
        {
            nameWindow.Activate();
            return;
        }
        var window = new WorldNameWindow(worldName, async name =>
        {
            // The new name is applied locally, sent as a committed rename operation, marked dirty
            // for the cloud, and then a cloud save is awaited on the window's lifetime token.
            worldName = name;
            WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
            { Kind = WorldSyncOperationKind.WorldRename, DisplayName = name });
            MarkCloudDirty(nameof(OpenNameWindow));
            await StartCloudSave(lifetime.Token);
        }, "ワールド名を変更", "新しいワールド名", 64);
        WindowEventHooks.AddClosed(window, (_, _) =>
        {
            if (ReferenceEquals(nameWindow, window)) nameWindow = null;
        });
        nameWindow = window;
        window.Activate();
    }

    private void OpenSettingsWindow()
    {
        if (!RequireEditingMode("ワールド設定の変更")) return;
        if (settingsWindow != null)
        {
            settingsWindow.Activate();
            return;
        }
        // Only the owner of a world that has an id counts as controller, and only a controller is
        // shown backgrounds that are not public.
        var isController = !string.IsNullOrEmpty(worldId) && WorldController.Instance.IsLocalWorldOwner;
        var visibleBackgrounds = backgroundCatalog
            .Where(x => x.Visibility == "public" || isController)
            .ToArray();
        // The settings window gets callbacks into this class, including preview, apply and canvas
        // change, so its edits come back through RequireEditingMode and the owner checks.
        var window = new WorldSettingsWindow(
            worldName, worldOwnerId, worldOwnerName, worldOwnerAvatar, scene.Background, scene.Settings, visibleBackgrounds, isController,
            OpenLibraryWindow,
            OpenImageListWindow,
            OpenBackgroundPicker,
            ApplyWorldSettingsAsync,
            WorldEditCommands.CountOutsideStage(scene), MoveObjectsIntoStage,
            PreviewWorldSettings,
            ChangeCanvasAsync);
        WindowEventHooks.AddClosed(window, (_, _) =>
        {
            if (ReferenceEquals(settingsWindow, window)) settingsWindow = null;
        });
        settingsWindow = window;
        window.Activate();
    }

    private async Task ApplyWorldSettingsAsync(WorldSettingsDraft draft)
    {
        if (!RequireEditingMode("ワールド設定の変更")) return;
        if (!WorldController.Instance.IsLocalWorldOwner)
            throw new InvalidOperationException("ワールドのオーナーのみ変更できます。");
        // A rename operation is submitted only when the name differs by ordinal comparison.
        if (!string.Equals(worldName, draft.Name, StringComparison.Ordinal))
        {
            worldName = draft.Name;
            WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
            { Kind = WorldSyncOperationKind.WorldRename, DisplayName = draft.Name });
        }
        // The background is reapplied only when IsSameBackground reports a difference.
        if (!IsSameBackground(draft.Background, scene.Background))
            await ApplyBackgroundAsync(draft.Background);
        // The window already asked the user, so suppress the keeps-avatars prompt
        // ApplySettingsState would otherwise raise mid-apply.
        applyingSettingsFromWindow = true;
        try
        {
            // The status-overlay setting is passed through unchanged, and broadcast mode is forced
            // off.
            ApplySettingsState(
                draft.OutputWidth, draft.OutputHeight, draft.SyncFps, draft.OwnerCanMoveAllAvatars,
                draft.MembersCanMoveAllAvatars, draft.AvatarInitialHeight,
                scene.Settings.ShowStatusOverlays,
                broadcastMode: false, view: draft.View,
                outputShortSide: draft.OutputShortSide,
                keyboardWalk: draft.KeyboardWalk, youTube: draft.YouTube);
        }
        finally { applyingSettingsFromWindow = false; }
        // Settings are sent as one committed operation built from the state just applied, after
        // the rename and background steps.
        WorldController.Instance.SubmitCommittedOperation(BuildSettingsOperation());
        MarkCloudDirty(nameof(ApplyWorldSettingsAsync));
    }

    /// Shows a draft while the window is open. Only the settings window uses this;
    /// every change still has to be confirmed to commit.
    private void PreviewWorldSettings(WorldSettingsDraft draft)
    {
        // A preview submits no operation and does not mark the cloud dirty, so it changes only
        // local state.
        if (isBroadcastMode || !WorldController.Instance.IsLocalWorldOwner) return;
        applyingSettingsFromWindow = true;
        try
        {
            ApplySettingsState(
                draft.OutputWidth, draft.OutputHeight, draft.SyncFps,
                draft.OwnerCanMoveAllAvatars, draft.MembersCanMoveAllAvatars,
                draft.AvatarInitialHeight,
                scene.Settings.ShowStatusOverlays,
                broadcastMode: false, view: draft.View,
                outputShortSide: draft.OutputShortSide,
                keyboardWalk: draft.KeyboardWalk,
                youTube: draft.YouTube);
        }
        finally { applyingSettingsFromWindow = false; }
    }

    /// Changes the stage's aspect. The canvas is whatever the stage is now, so this
    /// is a size change with extra steps: objects either keep their place and scale
    /// or are refitted to the new screen. Avatars are always refitted.
    internal Task ChangeCanvasAsync(WorldCanvasSize canvas, bool fit)
    {
        if (!RequireEditingMode("画面の形の変更")) return Task.CompletedTask;
        if (!WorldController.Instance.IsLocalWorldOwner)
            throw new InvalidOperationException("ワールドのオーナーのみ変更できます。");
        // Invalid shapes and callers that are not the owner throw instead of returning, so the
        // window can show the error; an unchanged shape returns at once.
        if (!WorldCanvasRules.IsAcceptableCanvas(canvas.Width, canvas.Height))
            throw new ArgumentException("画面の形が規則の外です。", nameof(canvas));
        var from = StageCanvas;
        if (canvas == from) return Task.CompletedTask;
        // An in-progress nudge belongs to the old canvas; it must not be
        // committed into the new one afterwards.
        CommitNudgeBurst();
        // Keep the chosen quality when its figure exists in the new shape.
        var short_ = Array.IndexOf(WorldCanvasRules.QualityChoices(canvas), scene.Settings.OutputShortSide) >= 0
            ? scene.Settings.OutputShortSide : 1080;
        var resolution = WorldCanvasRules.LegacyResolutionFor(short_);
        var moved = 0;
        // The settings change and every fit operation share one undo transaction, so a single undo
        // restores the old shape and positions.
        using (BeginUndoTransaction($"画面の形を{WorldCanvasRules.Label(canvas)}に変える"))
        {
            ApplySettingsState(
                resolution.Width, resolution.Height, scene.Settings.SyncFps,
                scene.Settings.OwnerCanMoveAllAvatars, scene.Settings.MembersCanMoveAllAvatars,
                scene.Settings.AvatarInitialHeight, scene.Settings.ShowStatusOverlays,
                broadcastMode: isBroadcastMode, view: null,
                canvas: canvas, outputShortSide: short_, true);
            WorldController.Instance.SubmitCommittedOperation(BuildSettingsOperation());
            if (fit)
                foreach (var op in WorldCanvasConversion.FitObjects(scene, from, canvas))
                {
                    // The count shown in the toast skips ItemConfigure operations, so it reports
                    // only operations of other kinds.
                    if (op.Kind != WorldSyncOperationKind.ItemConfigure) moved++;
                    WorldController.Instance.SubmitCommittedOperation(op);
                }
        }
        AppLog.Info("World", $"canvas changed {from} -> {canvas} (fit={fit}, moved {moved})");
        MarkCloudDirty(nameof(ChangeCanvasAsync));
        RefreshSelectionOverlay();
        RefreshImageListWindow();
        RefreshItemListWindow(nameof(ChangeCanvasAsync));
        UpdateStatus();
        SceneCanvas?.Invalidate();
        ShowWorldToast(fit
            ? $"画面の形を{WorldCanvasRules.Label(canvas)}にしました。画像とアイテム {moved} 個を新しい画面に収めました"
            : $"画面の形を{WorldCanvasRules.Label(canvas)}にしました。画像とアイテムの位置はそのままです", ToastLevel.Info);
        // All work is synchronous; the Task exists only to match the settings window's callback
        // signature.
        return Task.CompletedTask;
    }

    /// Spreads the avatars across the new stage, keeping each one's own height.
    private void RelayoutAvatarsForCanvas()
    {
        var canvas = StageCanvas;
        var placed = new List<WorldRect>();
        var index = 0;
        // ToList takes a copy before SetRect changes the scene, and ordinal UserId order makes the
        // layout the same on every run.
        foreach (var a in scene.Avatars.ToList().OrderBy(x => x.UserId, StringComparer.Ordinal))
        {
            // Heights are clamped before placement: 30 becomes 64 and 7000 becomes 6480.
            var height = Math.Clamp(a.Height, 64d, 6480d);
            // Each placed rect is added to the list, so later avatars are placed around the
            // earlier ones.
            var free = WorldAvatarPlacement.FindFreeInitialRect(index++, height, placed, canvas);
            var rect = WorldAvatarPlacement.FitToSourceAspect(free, a.SourceWidth, a.SourceHeight, canvas);
            placed.Add(rect);
            scene.SetRect(new WorldObjectRef(WorldObjectKind.Avatar, a.UserId), rect);
        }
        // Previously decided avatar rects are dropped, so they do not override the new layout.
        decidedAvatarRects.Clear();
    }

    /// <summary>
    /// For non-image modes only the colour is compared; for image mode only the background id and
    /// the asset reference are compared.
    /// </summary>
    private static bool IsSameBackground(WorldBackgroundChoice choice, WorldBackgroundState current)
        => choice.Mode == current.Mode && (choice.Mode != WorldBackgroundMode.Image
            ? choice.Color == current.Color
            : choice.BackgroundId == current.BackgroundId && choice.AssetReference == current.AssetReference);

}
