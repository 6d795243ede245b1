/*
 * Keeps the open world's edits saved to the cloud, and runs the item-list and keyboard commands
 * that change the current selection. Each edit calls MarkCloudDirty, which replaces a linked
 * debounce token; only the latest delay to expire starts StartCloudSave on the dispatcher. Saves
 * that time out are checked against the cloud copy and the unconfirmed requests. Failed saves are
 * written to a per-world backup file that is deleted after a later success and offered for restore
 * when the world is opened. Selection commands share one pattern: collect targets, run
 * WorldEditCommands inside an undo transaction, submit each operation, then refresh and mark
 * dirty. Arrow-key moves collect into a nudge burst that any other non-modifier key commits.
 */
#pragma warning disable CS0169
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Windowing;
using Windows.Foundation;
using Windows.Networking.BackgroundTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using WinRT;
using WinRT.Interop;

namespace PribeZa;

public sealed partial class LSSS_World
{
    // ---- シーン保存とクラウド -------------------------------------------------

    // タイムアウトした保存がクラウドに入っていたかを確かめる。
    //   LandedSave.Saved    — その保存そのものが入っていた
    //   LandedSave.Behind   — 古い送信が入っていた。新しい内容を重ねて送る
    //   LandedSave.NotOurs  — 別の内容で、知らないままに上書きすると別のPCのものが消える
    private async Task<LandedSave> CheckLandedSaveAsync(
        string savingWorldId, CloudApiClient.WorldWriteRequest sent, string sentHash, CancellationToken cancellationToken)
    {
        // Only unconfirmed requests for the same world ID count. With none recorded, nothing can
        // match, so the cloud content is treated as someone else's.
        var candidates = unconfirmedSaves
            .Where(x => x.WorldId == savingWorldId).Select(x => x.Request).ToList();
        if (candidates.Count == 0)
            return LandedSave.NotOurs;

        try
        {
            // The cloud detail is rebuilt into a write request so it can be compared with
            // SameContent against what was sent, instead of comparing the raw response.
            var cloud = await WorldApi.GetWorldAsync(savingWorldId, cancellationToken);
            var raw = BuildWriteRequestFromDetail(cloud, cloud.Name, true, false);

            // 送ったものがそのまま入っていれば、送信結果の報告だけが返っていない状態。
            // 同じ保存を重ねない。
            if (CloudApiClient.WorldWriteRequest.SameContent(raw, sent))
            {
                AppLog.Info("World", $"save: a timed-out save had landed as rev.{cloud.Revision}; " +
                    $"it already holds this content: world={savingWorldId}");
                // The landed revision and the sent body's hash go to AcceptCloudSave, so this
                // content is not sent a second time.
                AcceptCloudSave(savingWorldId, cloud.Revision, sentHash);
                return LandedSave.Saved;
            }

            // ここまでの編集を記録した送信の どれかが入っていたか。
            var inCloud = candidates.FirstOrDefault(x => CloudApiClient.WorldWriteRequest.SameContent(raw, x));

            // Nothing sent in this session matches the cloud, so another writer changed it.
            // Returning NotOurs keeps the caller from overwriting it.
            if (inCloud is null)
            {
                AppLog.Warn("World", $"save conflict: cloud rev.{cloud.Revision} matches none of " +
                    $"{candidates.Count} timed-out saves: world={savingWorldId}");
                return LandedSave.NotOurs;
            }
            AppLog.Info("World", $"save: a timed-out save had landed as rev.{cloud.Revision}; " +
                $"saving the newer content on top: world={savingWorldId}");

            // 入っていたのは古い送信なので、改訂を合わせてから新しい内容を重ねて送る。
            cloudRevision = cloud.Revision;
            // The stored hash becomes that of the older landed request, so the newer content
            // hashes differently and is saved again on top of the adopted revision.
            lastSavedBodyHash = WorldRequestBodyHash(inCloud);
            // The older unconfirmed requests are settled by this match, so they are dropped before
            // the next save adds its own.
            unconfirmedSaves.Clear();
            cloudSaveAgain = true;
            cloudStatus = "変更あり";
            return LandedSave.Behind;
        }
        catch (Exception error) when (!(error is OperationCanceledException))
        {
            // Cancellation is excluded by the filter and reaches the caller. Any other failure
            // reads as NotOurs, so a failed check never leads to an overwrite.
            AppLog.Warn("World", $"save conflict check failed: world={savingWorldId} {error.GetType().Name}: {error.Message}");
            return LandedSave.NotOurs;
        }
    }

    // 閉じるときの最後の保存。
    private void BeginFinalCloudSave()
    {
        // The in-flight save task is captured first, so every path below hands something to
        // TrackFinalWorldSave, including when nothing new is sent.
        var pending = cloudSaveTask;
        if (!cloudDirty || string.IsNullOrEmpty(worldId) || !WorldController.Instance.IsLocalWorldOwner)
        {
            WorldController.Instance.TrackFinalWorldSave(pending);
            return;
        }
        // The request is built before cloudDirty is cleared, so it holds every edit made up to
        // this point.
        var request = BuildWorldWriteRequest(true);
        cloudDirty = false;

        // 最後に保存した本文と同じなら送らない。
        if (WorldRequestBodyHash(request) == lastSavedBodyHash)
        {
            WorldController.Instance.TrackFinalWorldSave(pending);
            return;
        }

        // The tracked task is the chained one, so tracking covers both the earlier save and the
        // final one.
        WorldController.Instance.TrackFinalWorldSave(
            FinalCloudSaveAsync(WorldApi, worldId, request, pending));
    }

    // 進行中の保存を待ってから、現在の内容に改めて送る。順序と上書きを防ぐ。
    private async Task FinalCloudSaveAsync(
        CloudApiClient client, string savingWorldId, CloudApiClient.WorldWriteRequest request, Task inFlight)
    {
        // Any failure of the earlier save is swallowed. Waiting only keeps the order, so the final
        // request lands after it either way.
        try { await inFlight.ConfigureAwait(false); } catch { }

        // 改訂番号が分からなければ、送る前にクラウドから読む。
        if (cloudRevision < 1)
        {
            try
            {
                var cloud = await client.GetWorldAsync(savingWorldId).ConfigureAwait(false);
                if (cloud.Revision >= 1) cloudRevision = cloud.Revision;
            }
            catch (Exception error)
            {
                AppLog.Warn("World", $"final save: could not read the cloud revision: " +
                    $"{error.GetType().Name}: {error.Message}");
            }
        }
        // BaseRevision is set after the waits, so it picks up any change made to cloudRevision
        // while the earlier save ran.
        request.BaseRevision = cloudRevision;
        try
        {
            await client.UpdateWorldAsync(savingWorldId, request).ConfigureAwait(false);
            ClearSaveFailureAfterSuccess(savingWorldId);
        }
        catch (Exception ex)
        {
            AppLog.Warn("World", $"final save failed: {ex.GetType().Name}: {ex.Message}");
            // The toast text depends on whether the backup was written. The world name comes from
            // the worldName field, not from a parameter.
            Toast.ShowPersistent(TryWriteSaveBackup(savingWorldId, worldName, request, $"{ex.GetType().Name}: {ex.Message}")
                ? "ワールドを保存できませんでした\n" + ex.Message + "\n変更はこの PC に退避しました。次にワールドを開くと「復元」できます"
                : "ワールドを保存できませんでした\n" + ex.Message, ToastLevel.Error);
        }
    }

    // 保存できなかったリクエストを保存先のフォルダーに退避する。
    private static string SaveBackupDirectory => WorldSaveBackup.DirectoryOf(AppSetting.CurrentSettingDir);

    // 退避できたなら true。失敗してもここでは止めない。
    private bool TryWriteSaveBackup(string savingWorldId, string savingWorldName,
        CloudApiClient.WorldWriteRequest request, string reason)
    {
        // Backups are read and deleted by world ID, so without an ID nothing is written.
        if (string.IsNullOrEmpty(savingWorldId)) return false;
        try
        {
            // The body is kept as UTF-8 text because RestoreSaveBackupAsync reads it back with
            // JsonSerializer, so it must stay JSON that deserializes to WorldWriteRequest.
            var body = Encoding.UTF8.GetString(CloudApiClient.SerializeBody(request));
            var ok = WorldSaveBackup.Write(SaveBackupDirectory,
                new WorldSaveBackupEntry(savingWorldId, savingWorldName, DateTimeOffset.Now, reason, body));
            if (ok)
            {
                // This flag lets ClearSaveFailureAfterSuccess delete only a backup written in this
                // session.
                saveBackupWrittenThisSession = true;
                AppLog.Info("World", "save backup written: world=" + savingWorldId + " reason=" + reason);
            }
            return ok;
        }
        catch (Exception ex)
        {
            // Any exception gives false, and the caller then shows its message without the backup
            // note.
            AppLog.Warn("World", "save backup failed", ex);
            return false;
        }
    }

    // 保存の失敗を記録し、退避してから通知する。
    private void ReportSaveFailure(string savingWorldId, string savingWorldName,
        CloudApiClient.WorldWriteRequest request, string reason, string message, ToastLevel level, bool retry)
    {
        // Logging and the backup run on the calling thread. Only the status and toast work is
        // queued to the UI.
        AppLog.Warn("World", "save failed: world=" + savingWorldId + " " + reason);
        // クラウドに入らなかった変更を手元へ残す。開く前の確認で復元か破棄を選べる。
        var written = TryWriteSaveBackup(savingWorldId, savingWorldName, request, reason);
        var text = written ? message + "\n変更はこの PC に退避しました" : message;
        _ = uiQueue.TryEnqueue(() =>
        {
            // The window may close before the queued work runs, so nothing is recorded or shown
            // after that.
            if (closed) return;
            RecordWorldError("ワールド保存", text);
            lastSaveFailureMessage = text;
            // The failure text and its tick time are kept in fields next to the recorded world
            // error.
            lastSaveFailureToastMs = Environment.TickCount64;
            // The earlier failure toast is dismissed first, so only one persistent failure notice
            // stays on screen.
            saveFailureToast?.Dismiss();
            // With retry, the toast gets a "再試行" button that calls RetryCloudSave.
            saveFailureToast = retry
                ? Toast.ShowPersistent(text, level, this, "再試行", RetryCloudSave)
                : Toast.ShowPersistent(text, level, this);
        });
    }

    // 失敗通知の「再試行」から。
    private void RetryCloudSave()
    {
        if (closed) return;
        AppLog.Info("World", "save retry requested");
        // The cooldown deadline is cleared and the dirty flag set, so StartCloudSave has something
        // to send even after earlier attempts.
        cloudSaveCooldownUntilMs = 0;
        cloudDirty = true;
        cloudStatus = "保存を再試行しています...";
        UpdateStatus();
        StartCloudSave(lifetime.Token);
    }

    // 改訂番号を持たないまま保存しない。送る前に一度だけクラウドの改訂を取り直す。
    private async Task<bool> EnsureCloudRevisionAsync(CancellationToken cancellationToken)
    {
        // A revision of 1 or more is already known, so no request is made.
        if (cloudRevision >= 1) return true;
        // The ID is captured before the await so the answer can be checked against the world that
        // is open when it returns.
        var id = worldId;
        try
        {
            var detail = await WorldApi.GetWorldAsync(id, cancellationToken);
            // If another world was opened during the read, or the cloud reports a revision below
            // 1, the result is not applied and the save should not go ahead.
            if (!string.Equals(worldId, id, StringComparison.Ordinal) || detail.Revision < 1) return false;
            ApplyCloudIdentity(detail);
            AppLog.Info("World", $"save: the revision was unknown; saving on top of cloud rev.{detail.Revision} (world={id})");
            return true;
        }
        catch (Exception error) when (!(error is OperationCanceledException))
        {
            AppLog.Warn("World", $"save: could not read the cloud revision: {error.GetType().Name}: {error.Message}");
            cloudStatus = "保存できませんでした: 改訂番号を取得できません: " + error.Message;
            return false;
        }
    }

    // クラウドから読んだ改訂と所有者を取り込む。
    private void ApplyCloudIdentity(CloudApiClient.WorldDetail detail)
    {
        cloudRevision = detail.Revision;
        worldOwnerId = detail.OwnerId;
        worldOwnerName = detail.OwnerName;
        worldOwnerAvatar = detail.OwnerAvatar;
        // An empty proof in the detail leaves the existing activationProof in place.
        if (!string.IsNullOrEmpty(detail.ActivationProof)) activationProof = detail.ActivationProof;
    }

    /// <summary>
    /// Called after a successful update. The backup is deleted on the calling thread, and the
    /// status text is set on the UI queue.
    /// </summary>
    private void ClearSaveFailureAfterSuccess(string savedWorldId)
    {
        // このセッションで退避ファイルを書いていれば、保存できたので消す。
        if (saveBackupWrittenThisSession)
        {
            // A failed delete is only logged, and the flag is reset anyway, so no later attempt is
            // made in this session.
            try { WorldSaveBackup.Delete(SaveBackupDirectory, savedWorldId); AppLog.Info("World", "save backup cleared after successful save: world=" + savedWorldId); }
            catch (Exception ex) { AppLog.Warn("World", "save backup delete failed", ex); }
            saveBackupWrittenThisSession = false;
        }
        _ = uiQueue.TryEnqueue(() =>
        {
            if (closed) return;
            cloudStatus = "保存されています";
            UpdateStatus();
        });
    }

    // 開いたワールドに退避ファイルがあれば案内する。
    // 「復元」はクラウドへ書き戻してから開き直す。失敗しても開いている内容は失わない。
    private void NoticeSaveBackupOnOpen(string openedWorldId)
    {
        // Only the local owner can write the world back, so others are never offered a restore.
        if (!WorldController.Instance.IsLocalWorldOwner || string.IsNullOrEmpty(openedWorldId)) return;
        try
        {
            // TryRead returning false means there is no backup for this world, and nothing is
            // shown.
            if (!WorldSaveBackup.TryRead(SaveBackupDirectory, openedWorldId, out var entry)) return;
            AppLog.Info("World", $"save backup found on open: world={openedWorldId} saved={entry.SavedAt:O}");
            Toast.ShowPersistent(
                "前回保存できなかった変更がこの PC に残っています " +
                $"({entry.SavedAt.LocalDateTime:M/d HH:mm})\n「復元」でクラウドへ書き戻して開き直します",
                ToastLevel.Warning, this, "復元", () => RestoreSaveBackupAsync(entry).Forget("LSSS_World.RestoreSaveBackup"));
        }
        catch (Exception ex)
        {
            AppLog.Warn("World", "save backup check failed", ex);
        }
    }

    private async Task RestoreSaveBackupAsync(WorldSaveBackupEntry entry)
    {
        // The toast can be clicked long after it appears. The restore is skipped if the window
        // closed or another world is now open.
        if (closed || !string.Equals(worldId, entry.WorldId, StringComparison.Ordinal)) return;
        if (!RequireEditingMode("復元")) return;
        try
        {
            var request = JsonSerializer.Deserialize<CloudApiClient.WorldWriteRequest>(entry.RequestJson)
                ?? throw new InvalidDataException("退避した内容を読めません");
            // The backup's body is written on top of the current cloud revision, not on the
            // revision it was taken from.
            request.BaseRevision = cloudRevision;
            await WorldApi.UpdateWorldAsync(entry.WorldId, request, lifetime.Token);
            // The file is deleted only after the update returns. If the update throws, the backup
            // stays for another try.
            WorldSaveBackup.Delete(SaveBackupDirectory, entry.WorldId);
            AppLog.Info("World", "save backup restored: world=" + entry.WorldId);
            // 同じワールドを開き直して、復元した内容を表示する。
            await LoadCloudWorldAsync(entry.WorldId, true);
            ShowWorldToast("退避していた変更を復元しました", ToastLevel.Success);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            AppLog.Warn("World", "save backup restore failed", ex);
            ShowWorldToast("復元できませんでした\n" + ex.Message, ToastLevel.Error);
        }
    }

    // 変更を記録し、少し待ってからクラウドへ保存する。
    private void MarkCloudDirty([CallerMemberName] string by = "")
    {
        // このワールドが自分のものでなければ何もしない。
        if (!WorldController.Instance.IsLocalWorldOwner) return;
        // The thumbnail and snapshot-size checks run for every owner edit, even before the world
        // has a cloud ID.
        MarkWorldThumbnailDirty();
        CheckSnapshotSizeSoon();
        // どこから、いつ、何回変更されたかを記録する。
        lastDirtyBy = by;
        lastDirtyAtMs = Environment.TickCount64;
        dirtyCount++;
        // cloudDirtyGeneration goes up on each edit, so a change made during a save can be told
        // apart from the content being sent.
        cloudDirtyGeneration++;
        // Without a cloud ID the first edit creates the world instead. cloudDirty is not set and
        // no debounce starts here.
        if (string.IsNullOrEmpty(worldId))
        {
            BeginAutoCreateCloudWorld();
            return;
        }
        cloudDirty = true;
        cloudStatus = "変更あり";
        // 編集ごとに差し替え、以前の遅延を取り消す。
        var debounce = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        CancellationTokenSource previous;
        // The swap happens under the lock, so at most one debounce source is current.
        lock (cloudSaveDebounceLock)
        {
            previous = cloudSaveDebounce;
            cloudSaveDebounce = debounce;
        }
        if (previous != null)
        {
            // The previous source may already be disposed by its own RunCloudSaveDebounceAsync, so
            // that exception is ignored. For example, two edits closer together than
            // CloudSaveDebounce cancel the first delay, and only the second one starts a save.
            try { previous.Cancel(); } catch (ObjectDisposedException) { }
            previous.Dispose();
        }
        RunCloudSaveDebounceAsync(debounce).Forget("LSSS_World.RunCloudSaveDebounce");
        UpdateStatus();
    }

    // 待ち時間が過ぎたとき、まだ最新の遅延であれば保存を始める。
    private async Task RunCloudSaveDebounceAsync(CancellationTokenSource debounce)
    {
        var isCurrent = false;
        try
        {
            // ConfigureAwait(false) lets the rest of the method run off the UI thread.
            await Task.Delay(CloudSaveDebounce, debounce.Token).ConfigureAwait(false);
            lock (cloudSaveDebounceLock)
            {
                // Another edit may have replaced the field during the delay. In that case this
                // source is stale and does nothing.
                isCurrent = ReferenceEquals(cloudSaveDebounce, debounce);
                // Clearing the field stops the next MarkCloudDirty from cancelling a source that
                // this method is about to dispose.
                if (isCurrent) cloudSaveDebounce = null;
            }
            if (!isCurrent) return;
            // StartCloudSave is started through the dispatcher, because this point runs off the UI
            // thread.
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                if (!closed) StartCloudSave(lifetime.Token);
            });
        }
        catch (OperationCanceledException)
        {
            // 編集が続いているので、次のデバウンスで保存する。
        }
        catch (Exception ex)
        {
            CrashReport.Write("LSSS_World.RunCloudSaveDebounce", ex, null);
        }
        finally
        {
            // After a cancel or an error, the field is cleared only while it still holds this
            // source, so a newer one is left alone.
            if (!isCurrent)
            {
                lock (cloudSaveDebounceLock)
                {
                    if (ReferenceEquals(cloudSaveDebounce, debounce)) cloudSaveDebounce = null;
                }
            }
            // Each source is disposed by its own run, whether it completed, was replaced or was
            // cancelled.
            debounce.Dispose();
        }
    }

    // ---- クリップボードへ渡す画像 ----
    private async Task<RandomAccessStreamReference> BuildClipboardImageAsync(IWorldStackedObject value)
    {
        // Any failure returns null, so the caller gets no image instead of an exception.
        try
        {
            switch (value)
            {
                case WorldImageState image:
                    return await OriginalImageReferenceAsync(image);
                case WorldPictureItemState picture:
                    // A picture item has no pixels of its own, so its image is looked up in the
                    // scene first.
                    return await OriginalImageReferenceAsync(scene.FindPictureImage(picture));
                case WorldItemState item:
                    return await RenderItemImageReferenceAsync(item);
                default:
                    return null;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns whether any pixel in the rendered target is not fully transparent.
    /// </summary>
    private static bool HasVisiblePixels(CanvasRenderTarget image)
    {
        // The bytes come four per pixel, and offset 3 is each pixel's fourth byte, its alpha in
        // the BGRA layout. For a 2×1 image, indexes 3 and 7 are checked. An empty image gives
        // false.
        var bytes = image.GetPixelBytes();
        for (var offset = 3; offset < bytes.Length; offset += 4)
        {
            if (bytes[offset] != 0) return true;
        }
        return false;
    }

    // ---- アイテム一覧の操作ボタン ----
    private IReadOnlyList<WorldObjectRef> EditCommandTargets()
    {
        var selected = SelectedStackedReferences();
        // A text or stroke selection that is not among the stacked references becomes the only
        // target. Otherwise the stacked selection is used.
        return selection.Kind is WorldObjectKind.Text or WorldObjectKind.Stroke
            && !selected.Contains(selection) ? new[] { selection } : selected;
    }

    // 選択中の項目を優先し、なければ対象のうち最初に見つかった項目を代表にする。
    private IWorldStackedObject EditCommandPrimary(IReadOnlyList<WorldObjectRef> targets)
    {
        // The primary selection counts only when it is a target and still found in the scene.
        // Otherwise the first target that resolves is used.
        if (targets.Contains(selection) && scene.FindStacked(selection) is { } selected)
            return selected;
        foreach (var reference in targets)
        {
            if (scene.FindStacked(reference) is { } item)
                return item;
        }
        return null;
    }

    /// <summary>
    /// With a count of 3 this gives "選択中の 3 件の". With 0 or 1 it gives an empty string.
    /// </summary>
    private static string CountPrefix(int count) =>
        count > 1 ? $"選択中の {count} 件の" : "";

    /// <summary>
    /// One unlocked target is enough. Locked ones are counted as skipped by ApplySize.
    /// </summary>
    private bool CanResizeSelection() =>
        !isBroadcastMode && EditCommandTargets().Any(reference => !IsLocked(reference));

    private void ExpandSelectionToScene() => ApplySizeCommandToSelection(WorldSizeCommand.FitToScene);
    private void ResetSelectionSize() => ApplySizeCommandToSelection(WorldSizeCommand.ResetSize);

    private void ApplySizeCommandToSelection(WorldSizeCommand command)
    {
        if (!RequireEditingMode(command == WorldSizeCommand.FitToScene ? "配置変更" : "サイズ変更")) return;
        // Pending arrow-key moves are committed first, so they stay a separate undo step from this
        // command.
        CommitNudgeBurst();
        var targets = EditCommandTargets();
        if (targets.Count == 0) return;
        var description = CountPrefix(targets.Count) + (command == WorldSizeCommand.FitToScene ? "画面全体への拡大" : "既定サイズへの変更");
        List<WorldSyncOperation> operations;
        int skipped;
        try
        {
            // Disposing the transaction at the end of the try groups every operation under one
            // undo entry.
            using var transaction = BeginUndoTransaction(description);
            operations = WorldEditCommands.ApplySize(scene, targets, command, out skipped, PlacementArea);
            foreach (var operation in operations)
            {
                WorldController.Instance.SubmitCommittedOperation(operation);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("World", $"size command failed: {command} {ex.GetType().Name}: {ex.Message}");
            RecordWorldException(description, ex);
            return;
        }
        // The toast appears only when locks blocked every change. A partly applied command stays
        // silent.
        if (operations.Count == 0 && skipped > 0)
            ShowWorldToast("ロック中の項目は変更できません", ToastLevel.Info);
        if (operations.Count > 0) MarkCloudDirty();
        RefreshSelectionOverlay();
        SceneCanvas?.Invalidate();
    }

    private void ToggleSelectionVisibility()
    {
        var targets = EditCommandTargets();
        // 代表の項目の表示状態を反転して、対象全体をそろえる
        if (EditCommandPrimary(targets) is not { } item) return;
        // One flip decides all targets. For example, if the primary item is visible, every target
        // is hidden, including ones that were already hidden.
        SetStackedVisibility(targets, !item.IsVisible);
    }

    private void SetStackedVisibility(IReadOnlyList<WorldObjectRef> targets, bool visible)
    {
        List<WorldSyncOperation> operations;
        try
        {
            var description = CountPrefix(targets.Count) + (visible ? "表示" : "非表示");
            using var transaction = BeginUndoTransaction(description);
            operations = WorldEditCommands.ApplyVisibility(scene, targets, visible);
            foreach (var operation in operations)
            {
                WorldController.Instance.SubmitCommittedOperation(operation);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("World", $"visibility command failed: {ex.GetType().Name}: {ex.Message}");
            RecordWorldException("表示の切り替え", ex);
            return;
        }
        // When nothing changed, there is nothing to refresh and no save is scheduled.
        if (operations.Count == 0) return;
        // Hidden items cannot stay selected, so they are dropped before the overlay is redrawn.
        if (!visible) DropFromSelection(targets);
        RefreshSelectionOverlay();
        RefreshItemListWindow();
        RefreshImageListWindow();
        SceneCanvas?.Invalidate();
        MarkCloudDirty();
    }

    // 代表の項目のロック状態を反転して、対象全体をそろえる
    private void ToggleSelectionLock()
    {
        var targets = EditCommandTargets();
        if (EditCommandPrimary(targets) is not { } item) return;
        SetStackedLock(targets, !item.IsLocked);
    }

    // ロックした項目は現在の選択から外す。
    private void SetStackedLock(IReadOnlyList<WorldObjectRef> targets, bool locked)
    {
        if (!RequireEditingMode("ロック変更")) return;
        CommitNudgeBurst();
        List<WorldSyncOperation> operations;
        try
        {
            using var transaction = BeginUndoTransaction(CountPrefix(targets.Count) + (locked ? "ロック" : "ロック解除"));
            operations = WorldEditCommands.ApplyLock(scene, targets, locked);
            foreach (var operation in operations)
            {
                // Each lock change is noted in FirstChanceTrace before it is submitted.
                FirstChanceTrace.Note($"lock: {operation.Kind} {operation.ObjectId} -> {locked}");
                WorldController.Instance.SubmitCommittedOperation(operation);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("World", $"lock command failed: {ex.GetType().Name}: {ex.Message}");
            RecordWorldException("ロックの切り替え", ex);
            return;
        }
        if (operations.Count == 0) return;
        // Locked items leave the selection, so later commands and nudges do not act on them.
        if (locked) DropFromSelection(targets);
        MarkCloudDirty();
        RefreshSelectionOverlay();
        UpdateStatus();
        SceneCanvas?.Invalidate();
        RefreshItemListWindow();
        RefreshImageListWindow();
    }

    // 選択中の項目の重なり順を delta だけ動かす。
    private void MoveSelectionZOrder(int delta)
    {
        if (!RequireEditingMode("重なり順の変更")) return;
        var targets = EditCommandTargets();
        if (targets.Count == 0) return;
        List<WorldSyncOperation> operations;
        try
        {
            using var transaction = BeginUndoTransaction(CountPrefix(targets.Count) + "重なり順の変更");
            // delta is passed through as given. Its sign and size set the direction and distance
            // of the move in the stacking order.
            operations = WorldEditCommands.ApplyZOrder(scene, targets, delta);
            foreach (var operation in operations)
            {
                WorldController.Instance.SubmitCommittedOperation(operation);
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("World", $"z-order command failed: {ex.GetType().Name}: {ex.Message}");
            RecordWorldException("重なり順の変更", ex);
            return;
        }
        if (operations.Count == 0) return;
        SceneCanvas?.Invalidate();
        RefreshItemListWindow();
        RefreshImageListWindow();
        MarkCloudDirty();
    }

    // 対象を選択から外し、主の選択が外れたら残りの先頭を選ぶ。
    private void DropFromSelection(IReadOnlyList<WorldObjectRef> targets)
    {
        // If the primary selection was removed, the first remaining multi-selection entry takes
        // its place, or None when none remain.
        foreach (var reference in targets) multiSelection.Remove(reference);
        if (targets.Contains(selection))
            selection = multiSelection.Count == 0 ? WorldObjectRef.None : multiSelection.First();
    }

    // ---- キーボードで位置合わせ ----
    //
    // 矢印キーで選択を動かし (Shift で大きく)、Ctrl+A で全選択する。
    // Ctrl / Alt と矢印キーの組み合わせはここでは扱わない。
    private bool TryHandleEditorAssistKey(KeyRoutedEventArgs e)
    {
        var controlDown = IsControlKeyDown();

        if (e.Key is VirtualKey.Left or VirtualKey.Right or VirtualKey.Up or VirtualKey.Down)
        {
            // Ctrl or Alt with an arrow key is left unhandled for other handlers.
            if (controlDown || IsAltKeyDown()) return false;
            var direction = e.Key switch
            {
                VirtualKey.Left => WorldNudgeDirection.Left,
                VirtualKey.Right => WorldNudgeDirection.Right,
                VirtualKey.Up => WorldNudgeDirection.Up,
                _ => WorldNudgeDirection.Down,
            };
            // false means there was nothing to move, so the key is left unhandled.
            if (!NudgeSelection(direction, IsShiftKeyDown())) return false;
            e.Handled = true;
            return true;
        }

        // 修飾キー以外が押されたら、矢印キーでの移動をひとまとまりとして確定する。
        if (e.Key is VirtualKey.Shift or VirtualKey.LeftShift or VirtualKey.RightShift
            or VirtualKey.Control or VirtualKey.LeftControl or VirtualKey.RightControl
            or VirtualKey.Menu or VirtualKey.LeftMenu or VirtualKey.RightMenu)
            return false;
        // Any other key closes the burst before it is handled.
        CommitNudgeBurst();

        // Alt is excluded so Ctrl+Alt+A is not treated as select-all.
        if (e.Key == VirtualKey.A && controlDown && !IsAltKeyDown())
        {
            SelectAllEditable();
            e.Handled = true;
            return true;
        }

        return false;
    }

    // 選択を矢印キーで少しずつ動かす。続けて押した分はひとまとまりの操作にする。
    private bool NudgeSelection(WorldNudgeDirection direction, bool large)
    {
        // During a pointer manipulation the key is consumed but nothing moves.
        if (manipulating) return true;
        CollectNudgeTargets(nudgeTargets);
        // Only an empty target list returns false. Later refusals still return true, so the arrow
        // key does not reach other handlers.
        if (nudgeTargets.Count == 0) return false;
        if (!RequireEditingMode("配置変更")) return true;
        if (!CanEditSelection(nudgeTargets[0])) return true;
        if (nudgeTargets.Any(reference => !CanEdit(reference))) return true;

        // A different target set closes the old burst and begins a new one with fresh
        // before-rectangles.
        if (nudgeBurst.IsActive && !nudgeBurst.Matches(nudgeTargets)) CommitNudgeBurst();
        if (!nudgeBurst.IsActive)
        {
            nudgeBurst.Begin(nudgeTargets,
                reference => scene.TryGetRect(reference, out var before) ? before : null);
        }
        // If Begin could not start a burst, the key is consumed without moving anything.
        if (!nudgeBurst.IsActive) return true;

        var (dx, dy) = WorldNudgeRules.Delta(direction, large);
        var targets = nudgeBurst.Targets;
        // A lone avatar is clamped to StageCanvas on its own. Groups are clamped together to
        // PlacementArea.
        if (targets.Count == 1 && targets[0].Kind == WorldObjectKind.Avatar)
        {
            if (scene.TryGetRect(targets[0], out var rect))
            {
                scene.SetRect(targets[0], WorldObjectGeometry.ClampAvatarToScene(
                    rect with { X = rect.X + dx, Y = rect.Y + dy }, StageCanvas));
            }
        }
        else
        {
            nudgeRects.Clear();
            foreach (var reference in targets)
                if (scene.TryGetRect(reference, out var before)) nudgeRects.Add(before);
            (dx, dy) = WorldNudgeRules.ClampGroupDelta(nudgeRects, dx, dy, PlacementArea);
            if (dx != 0 || dy != 0)
            {
                foreach (var reference in targets)
                {
                    if (scene.TryGetRect(reference, out var before))
                        scene.SetRect(reference, before with { X = before.X + dx, Y = before.Y + dy });
                }
            }
        }
        var now = Environment.TickCount64;
        nudgeBurst.Touch(now);
        // Previews are throttled by the sync FPS interval. Moves inside that interval change the
        // scene locally only.
        if (now - lastNudgePreviewMs >= WorldSettingsRules.PreviewIntervalMs(scene.Settings.SyncFps))
        {
            lastNudgePreviewMs = now;
            foreach (var reference in targets)
            {
                if (TryBuildTransformOperation(reference, out var preview))
                    WorldController.Instance.SubmitPreview(preview);
            }
        }
        RefreshSelectionOverlay();
        SceneCanvas?.Invalidate();
        return true;
    }

    // 動かす対象を集める。選択中の重ねた項目、なければ選択中のアバター。
    private void CollectNudgeTargets(List<WorldObjectRef> targets)
    {
        targets.Clear();
        // In broadcast mode with nothing selected, no targets are collected.
        if (isBroadcastMode && selection.IsNone) return;
        var selected = SelectedStackedReferences();
        if (selected.Count > 0)
        {
            foreach (var reference in selected) targets.Add(reference);
            return;
        }
        // The avatar is used only when no stacked items are selected.
        if (selection.Kind == WorldObjectKind.Avatar) targets.Add(selection);
    }
}
