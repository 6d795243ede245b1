/*
 * Manages a picture item's image-list window, the scene's library of post-process sets with its
 * synced owner operations, and the Win2D canvas device, its memory limits and asset loading.
 * Picture-list callbacks look up their target picture again by `pictureListItemId` on every call,
 * so they do nothing once that item is gone. Each post-process `Submit*` method builds a
 * `WorldSyncOperation`, applies it locally through `ApplySyncOperation`, and sends it to
 * `WorldController` only if the local apply succeeded. `SceneCanvas_CreateResources` binds a new
 * device and starts `ReloadAssetsAsync`, while the `*IfDue` methods throttle trims, retries and
 * reloads by comparing a caller-supplied tick count with stored timestamps. `SceneCanvas_Draw`
 * runs the per-frame VRM updates and scene drawing, reports only the first ordinary draw failure
 * and rethrows device-lost errors.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Windows.Storage;

namespace PribeZa
{
    public sealed partial class LSSS_World : Microsoft.UI.Xaml.Window
    {
        /// <summary>
        /// Moves one image to `toIndex` and then gives every image in the list a fresh value from
        /// `scene.NextTopZOrder`, in list order, submitting one `ObjectZOrder` operation per image.
        /// For example, [A,B,C] with C moved to 0 becomes [C,A,B], and three z-order operations
        /// follow.
        /// </summary>
        private void ReorderPictureImage(
            WorldPictureItemState picture, string objectId, int toIndex)
        {
            if (!RequireEditingMode("ピクチャー画像の並べ替え"))
            {
                return;
            }
            List<WorldImageState> images = PictureImages(picture);
            int from = images.FindIndex(x => x.ObjectId == objectId);
            // Returns without change if the id is unknown (`from` is -1), the index is outside the
            // current list, or the move would do nothing. `toIndex` is checked against the count
            // before removal, so `Count - 1` means the last slot.
            if (from < 0 || toIndex < 0 || toIndex >= images.Count || from == toIndex)
            {
                return;
            }
            WorldImageState moved = images[from];
            images.RemoveAt(from);
            images.Insert(toIndex, moved);
            // Every image gets a new z-order, not just the moved one, so the stacking of all
            // images follows the new list order.
            for (int i = 0; i < images.Count; i++)
            {
                images[i].ZOrder = scene.NextTopZOrder();
                WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
                {
                    Kind = WorldSyncOperationKind.ObjectZOrder,
                    ObjectId = images[i].ObjectId,
                    ZIndex = images[i].ZOrder,
                });
            }
            // The stacked order, the cloud save state and the open list window are all refreshed
            // after the z-order operations have been submitted.
            scene.InvalidateStacked();
            MarkCloudDirty("ReorderPictureImage");
            RefreshPictureListWindow();
        }

        private void OpenPictureListWindow(WorldPictureItemState picture)
        {
            if (!RequireEditingMode("ピクチャー画像の編集"))
            {
                return;
            }
            // The target id is set before the reuse branch, so an already open window switches to
            // this picture.
            pictureListItemId = picture.ItemId;
            if (pictureListWindow != null)
            {
                RefreshPictureListWindow();
                pictureListWindow.Activate();
                return;
            }
            // Each callback resolves the picture again through `PictureListTarget` when it runs,
            // instead of capturing `picture`. The add callback runs its async work fire-and-forget
            // through `TaskExtensions.Forget`.
            var window = new WorldPictureListWindow(
                objectId => RemovePictureImageFromList(objectId),
                (objectId, index) => ReorderPictureImageFromList(objectId, index),
                objectId => ShowPictureImageFromList(objectId),
                files => TaskExtensions.Forget(AddPictureImagesFromListAsync(files), "LSSS_World.AddPictureImagesFromList"));
            WindowEventHooks.AddClosed(window, (_, _) =>
            {
                // The field is cleared only if it still refers to this window, so a late Closed
                // event from an older window cannot drop a newer one.
                if (ReferenceEquals(pictureListWindow, window))
                {
                    pictureListWindow = null;
                }
            });
            pictureListWindow = window;
            RefreshPictureListWindow();
            window.Activate();
        }

        /// <summary>
        /// Returns null when no item has the stored id, and also when that item is not a
        /// `WorldPictureItemState`, because of the `as` cast.
        /// </summary>
        private WorldPictureItemState PictureListTarget() =>
            scene.Items.Find(x => x.ItemId == pictureListItemId) as WorldPictureItemState;

        private void RefreshPictureListWindow()
        {
            if (pictureListWindow is null)
            {
                return;
            }
            WorldPictureItemState picture = PictureListTarget();
            if (picture is null)
            {
                // With no target the window is shown an empty list and an empty selected id.
                pictureListWindow.Refresh(Array.Empty<WorldPictureListEntry>(), "");
                return;
            }
            // An entry's label is the original file name, or `DisplayName` when that name is null
            // or whitespace.
            WorldPictureListEntry[] entries = PictureImages(picture)
                .Select(x => new WorldPictureListEntry(
                    x.ObjectId,
                    string.IsNullOrWhiteSpace(x.OriginalFileName) ? x.DisplayName : x.OriginalFileName,
                    x.AssetKey, x.IsUploading, x.LoadFailed))
                .ToArray();
            // The selected id is that of the image `scene.FindPictureImage` reports for this
            // picture, or "" when it returns null.
            pictureListWindow.Refresh(entries, scene.FindPictureImage(picture)?.ObjectId ?? "");
        }

        private void RemovePictureImageFromList(string objectId)
        {
            WorldPictureItemState picture = PictureListTarget();
            if (picture != null)
            {
                RemovePictureImage(picture, objectId);
            }
        }

        private void ReorderPictureImageFromList(string objectId, int index)
        {
            WorldPictureItemState picture = PictureListTarget();
            if (picture != null)
            {
                ReorderPictureImage(picture, objectId, index);
            }
        }

        private void ShowPictureImageFromList(string objectId)
        {
            WorldPictureItemState picture = PictureListTarget();
            if (picture != null)
            {
                ShowPictureImage(picture, objectId);
            }
        }

        /// <summary>
        /// The target is resolved once before the loop. Files are added one at a time, and the
        /// first add that returns false stops the loop, so the remaining files are skipped.
        /// </summary>
        private async Task AddPictureImagesFromListAsync(
            IReadOnlyList<StorageFile> files)
        {
            WorldPictureItemState picture = PictureListTarget();
            if (picture is null)
            {
                return;
            }
            foreach (StorageFile file in files)
            {
                if (!await AddPictureImageAsync(
                    picture, file, false))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Stores a normalized copy of `source` in the scene's library, replacing the set with the
        /// same id or appending a new one. Returns false for standard sets, invalid ids, or a new
        /// id when the library already holds 16 sets.
        /// </summary>
        private bool ApplyPostProcessSet(WorldScenePostProcessSet source)
        {
            if (source.IsStandard || !WorldPostProcessRules.IsValidId(source.Id))
            {
                return false;
            }
            // The copy is forced to non-standard and has its name and settings normalized, so the
            // caller's object is never stored or changed.
            var copy = source.Copy();
            copy.IsStandard = false;
            copy.Name = WorldPostProcessRules.NormalizeName(copy.Name);
            copy.Settings.Normalize();
            WorldScenePostProcessLibrary library = scene.Settings.PostProcess;
            library.Normalize();
            int existing = library.Sets.FindIndex(x => x.Id == copy.Id);
            if (existing >= 0)
            {
                library.Sets[existing] = copy;
            }
            else
            {
                // The 16-set cap applies only to new ids. Replacing an existing set is allowed
                // even when the library is full.
                if (library.Sets.Count >= 16)
                {
                    return false;
                }
                library.Sets.Add(copy);
            }
            // The library is normalized again after the change, and the broadcast panel and canvas
            // are refreshed.
            library.Normalize();
            RefreshBroadcastPostProcess();
            return true;
        }

        /// <summary>
        /// Sets `SortOrder` to ten times each id's position in `order`. Sets not listed follow in
        /// their current list order. With order ["b","a"] and sets a, b, c: b gets 0, a gets 10 and
        /// c gets 20. Ids in `order` that match no set are ignored, and the method always returns
        /// true.
        /// </summary>
        private bool ApplyPostProcessOrder(string[] order)
        {
            WorldScenePostProcessLibrary library = scene.Settings.PostProcess;
            library.Normalize();
            var ranks = order.Select((id, index) => (id, index))
                .ToDictionary(x => x.id, x => x.index, StringComparer.Ordinal);
            int extra = order.Length;
            foreach (WorldScenePostProcessSet set in library.Sets)
            {
                set.SortOrder = ranks.TryGetValue(set.Id, out int rank)
                    ? rank * 10
                    : extra++ * 10;
            }
            library.Normalize();
            RefreshBroadcastPostProcess();
            return true;
        }

        /// <summary>
        /// Waits until `applyAtUnixMilliseconds`, then makes `set` the active set. Each call takes
        /// a new generation number, and a call that finishes waiting after a newer call has started
        /// returns without doing anything.
        /// </summary>
        private async Task ActivatePostProcessSetAtAsync(
            WorldScenePostProcessSet set, long applyAtUnixMilliseconds,
            CancellationToken cancellationToken)
        {
            int generation = Interlocked.Increment(ref postProcessActivationGeneration);
            try
            {
                while (true)
                {
                    // The remaining wait is recomputed from the clock on each pass, and each sleep
                    // lasts at most 100 ms, so the int cast can never overflow.
                    long wait = applyAtUnixMilliseconds
                        - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    if (wait <= 0)
                    {
                        break;
                    }
                    await Task.Delay((int)Math.Min(wait, 100), cancellationToken);
                }
                // A newer activation has started during the wait, so this older one must not
                // override it.
                if (generation != Volatile.Read(ref postProcessActivationGeneration))
                {
                    return;
                }
                WorldScenePostProcessLibrary library = scene.Settings.PostProcess;
                library.Normalize();
                // A set missing from the library (other than "fx_standard") is installed from the
                // data carried in `set` first. If that install is rejected, nothing is activated.
                bool needsSetData = set.Id != "fx_standard" &&
                    library.Sets.All(x => x.Id != set.Id);
                if (needsSetData && !ApplyPostProcessSet(set))
                {
                    return;
                }
                // Activation also stops whenever the id is still not in `Sets`, which covers
                // "fx_standard" when the library holds no set with that id.
                if (library.Sets.All(x => x.Id != set.Id))
                {
                    return;
                }
                library.ActiveSetId = set.Id;
                RefreshBroadcastPostProcess();
            }
            catch (OperationCanceledException)
                when (cancellationToken.IsCancellationRequested)
            {
            }
        }

        /// <summary>
        /// Pushes the post-process library and the bypass flag to the broadcast panel if it is
        /// open, then requests a redraw.
        /// </summary>
        private void RefreshBroadcastPostProcess()
        {
            broadcastPanelWindow?.SetPostProcessState(
                scene.Settings.PostProcess, postProcessBypass);
            SceneCanvas?.Invalidate();
        }

        /// <summary>
        /// Only the local world owner may send post-process operations. The other `Submit*` methods
        /// below follow the same pattern: build the operation, apply it locally, and submit and
        /// mark the cloud dirty only if the local apply returns true.
        /// </summary>
        private void SubmitPostProcessUpsert(WorldScenePostProcessSet source)
        {
            if (!WorldController.Instance.IsLocalWorldOwner)
            {
                return;
            }
            var set = source.Copy();
            set.IsStandard = false;
            // The revision always goes up. A revision behind the clock jumps to the current Unix
            // milliseconds, and one already ahead of the clock just increments by one.
            set.Revision = Math.Max(set.Revision + 1,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var operation = new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.ScenePostProcessUpsert,
                PostProcessSet = set,
            };
            if (!ApplySyncOperation(operation, false))
            {
                return;
            }
            WorldController.Instance.SubmitCommittedOperation(operation);
            MarkCloudDirty("SubmitPostProcessUpsert");
        }

        private void SubmitPostProcessRemove(string setId)
        {
            if (!WorldController.Instance.IsLocalWorldOwner)
            {
                return;
            }
            var operation = new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.ScenePostProcessRemove,
                ObjectId = setId,
            };
            if (!ApplySyncOperation(operation, false))
            {
                return;
            }
            WorldController.Instance.SubmitCommittedOperation(operation);
            MarkCloudDirty("SubmitPostProcessRemove");
        }

        private void SubmitPostProcessReorder(IReadOnlyList<string> order)
        {
            if (!WorldController.Instance.IsLocalWorldOwner)
            {
                return;
            }
            var operation = new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.ScenePostProcessReorder,
                PostProcessOrder = order.Distinct(StringComparer.Ordinal).ToArray(),
            };
            if (!ApplySyncOperation(operation, false))
            {
                return;
            }
            WorldController.Instance.SubmitCommittedOperation(operation);
            MarkCloudDirty("SubmitPostProcessReorder");
        }

        private void SubmitPostProcessActivate(string setId)
        {
            if (!WorldController.Instance.IsLocalWorldOwner)
            {
                return;
            }
            // Returns quietly when the id is not in the library. The operation carries a full copy
            // of the set plus an apply time 120 ms ahead of the local clock.
            WorldScenePostProcessSet set = scene.Settings.PostProcess.Sets
                .FirstOrDefault(x => x.Id == setId);
            if (set is null)
            {
                return;
            }
            var operation = new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.ScenePostProcessActivate,
                PostProcessSet = set.Copy(),
                ApplyAtUnixMilliseconds =
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 120,
            };
            if (!ApplySyncOperation(operation, false))
            {
                return;
            }
            WorldController.Instance.SubmitCommittedOperation(operation);
            MarkCloudDirty("SubmitPostProcessActivate");
        }

        /// <summary>
        /// Unlike the other submit methods, the bypass toggle does not call `MarkCloudDirty`.
        /// </summary>
        private void SubmitPostProcessBypass(bool bypass)
        {
            if (!WorldController.Instance.IsLocalWorldOwner)
            {
                return;
            }
            var operation = new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.ScenePostProcessBypass,
                PostProcessBypass = bypass,
            };
            if (!ApplySyncOperation(operation, false))
            {
                return;
            }
            WorldController.Instance.SubmitCommittedOperation(operation);
        }

        /// <summary>
        /// Runs when the control creates or recreates its device. It clears the first-frame flag
        /// and cached scene targets, logs a warning when the device differs from the last one, and
        /// applies cache limits. It then passes the device to `assets` and tracks
        /// `ReloadAssetsAsync`, so Win2D waits for the reload before drawing.
        /// </summary>
        private void SceneCanvas_CreateResources(
            CanvasControl sender,
            CanvasCreateResourcesEventArgs args)
        {
            using var noPump = UiNoPumpWait.Enter();
            awaitingFirstDeviceFrame = true;
            latestBaseSceneTarget = null;
            latestProgramSceneTarget = null;
            RenderDiagnostics.Record("create-resources", $"reason={args.Reason}");
            if (canvasDevice != null && !ReferenceEquals(canvasDevice, sender.Device))
            {
                WorldErrorLog.Report(
                    WorldErrorSeverity.Warning, "描画デバイス",
                    "描画デバイスを再作成しています");
            }
            canvasDevice = sender.Device;
            ConfigureCanvasMemory(sender.Device);
            assets.SetDevice(sender.Device);
            args.TrackAsyncAction(ReloadAssetsAsync().AsAsyncAction());
        }

        /// <summary>
        /// On a device not seen before, restores the previous device's original cache size and
        /// remembers this device's original size before setting `WorldCanvasMaximumCacheBytes`. The
        /// trim timer and failure count are reset. Exceptions are counted, not rethrown.
        /// </summary>
        private void ConfigureCanvasMemory(CanvasDevice device)
        {
            try
            {
                if (!ReferenceEquals(cacheConfiguredCanvasDevice, device))
                {
                    RestoreCanvasMemoryConfiguration();
                    cacheConfiguredCanvasDevice = device;
                    previousCanvasMaximumCacheBytes = device.MaximumCacheSize;
                }
                device.MaximumCacheSize = WorldCanvasMaximumCacheBytes;
                lastCanvasTrimMs = Environment.TickCount64;
                reportedCanvasMemoryMaintenanceFailures = 0;
                Trace.WriteLine($"[WorldMemory] configured maxCacheMiB={WorldCanvasMaximumCacheBytes / 1024 / 1024}");
            }
            catch (Exception)
            {
                reportedCanvasMemoryMaintenanceFailures++;
            }
        }

        private void RestoreCanvasMemoryConfiguration()
        {
            CanvasDevice device = cacheConfiguredCanvasDevice;
            if (device is null)
            {
                return;
            }
            // The stored device is cleared before the restore attempt, so a second call returns
            // early even if setting the size throws.
            cacheConfiguredCanvasDevice = null;
            try { device.MaximumCacheSize = previousCanvasMaximumCacheBytes; } catch (Exception) { reportedCanvasMemoryMaintenanceFailures++; }
            previousCanvasMaximumCacheBytes = 0;
        }

        /// <summary>
        /// Trims the current device at most once per `WorldCanvasTrimIntervalMs`. The timestamp is
        /// updated before the attempt, so a failing trim is not retried on every frame.
        /// </summary>
        private void TrimCanvasMemoryIfDue(long now)
        {
            CanvasDevice device = canvasDevice;
            if (device is null ||
                now - lastCanvasTrimMs < WorldCanvasTrimIntervalMs)
            {
                return;
            }
            lastCanvasTrimMs = now;
            try
            {
                device.Trim();
                canvasTrimCount++;
                // A forced log bypasses the 2 s throttle, so every trim gets a memory line.
                LogWorldRenderResources("periodic-trim", force: true);
            }
            catch (Exception)
            {
                reportedCanvasMemoryMaintenanceFailures++;
            }
        }

        private void LogWorldRenderResources(
            string reason, bool force = false)
        {
            long now = Environment.TickCount64;
            // Non-forced logs are throttled to one per 2 s.
            if (!force && now - lastWorldMemoryEventLogMs < 2000L)
            {
                return;
            }
            lastWorldMemoryEventLogMs = now;
            try
            {
                Trace.WriteLine(
                    $"[WorldMemory] {reason} trim={canvasTrimCount} " +
                    $"maxCacheMiB={WorldCanvasMaximumCacheBytes / 1024 / 1024} " +
                    $"baseRef={(latestBaseSceneTarget != null ? 1 : 0)} " +
                    $"programRef={(latestProgramSceneTarget != null ? 1 : 0)} | " +
                    $"{assets.DiagnosticSummary()} | " +
                    $"{renderer.DiagnosticSummary()} | " +
                    $"{postProcessRenderer.DiagnosticSummary()} | " +
                    $"{sceneTransitionCompositor.DiagnosticSummary()}");
            }
            catch (Exception)
            {
                // Building the summary calls into several renderers; a failure is only counted and
                // never interrupts the caller.
                reportedWorldResourceDiagnosticsFailures++;
            }
        }

        /// <summary>
        /// Gathers the common asset ids plus those each scene item requires into an ordinal set,
        /// waits for `WorldItemAssets.EnsureAsync`, then starts the effect-sprite refresh.
        /// Cancellation is ignored and any other error is recorded.
        /// </summary>
        private async Task EnsureSceneAssetsAsync()
        {
            FirstChanceTrace.Note("scene assets: ensure");
            try
            {
                var required = new HashSet<string>(
                    WorldAssetIds.Common, StringComparer.Ordinal);
                foreach (WorldItemState item in scene.Items)
                {
                    foreach (string id in WorldAssetIds.RequiredFor(item))
                    {
                        required.Add(id);
                    }
                }
                await WorldItemAssets.EnsureAsync(
                    required, lifetime.Token);
                BeginRefreshEffectSprites();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                RecordWorldException("素材の先読み", ex);
            }
        }

        /// <summary>
        /// Checks `closed` both before queuing and again inside the queued callback, since the
        /// window may close in between. The reload runs on the window's dispatcher queue.
        /// </summary>
        private void OnWorldAssetsChanged()
        {
            if (closed)
            {
                return;
            }
            try
            {
                DispatcherQueue.TryEnqueue(async () =>
                {
                    if (closed)
                    {
                        return;
                    }
                    try
                    {
                        FirstChanceTrace.Note("assets changed: reload");
                        ReportWorldAssetFailures();
                        await ReloadAssetsAsync();
                        FirstChanceTrace.Note("assets changed: reloaded");
                    }
                    catch (Exception ex)
                    {
                        CrashReport.Write("LSSS_World.OnWorldAssetsChanged", ex, null);
                        RecordWorldException("素材の再読み込み", ex);
                    }
                });
            }
            catch (Exception ex)
            {
                RecordWorldException("素材更新通知", ex);
            }
        }

        private void ReportWorldAssetFailures()
        {
            // Drains every pending failure report and shows one error toast per file.
            while (WorldItemAssets.TryTakeFailureReport(
                out string fileName, out string reason))
            {
                ShowWorldToast(
                    "ワールドの素材を取得できませんでした (" + fileName + ")\n" + reason,
                    ToastLevel.Error);
            }
        }

        /// <summary>
        /// Clears both the shared and the local failure records so earlier failures can be retried
        /// and reported again, then restarts the scene-asset ensure. The background is reloaded
        /// only in image mode with a background id but no asset key yet.
        /// </summary>
        private void RetryWorldAssets()
        {
            WorldItemAssets.ResetFailures();
            reportedBackgroundFailures.Clear();
            reportedImageFailures.Clear();
            TaskExtensions.Forget(EnsureSceneAssetsAsync(), "LSSS_World.EnsureSceneAssets");
            if (scene.Background.Mode == WorldBackgroundMode.Image &&
                scene.Background.BackgroundId.Length > 0 &&
                scene.Background.AssetKey.Length == 0)
            {
                TaskExtensions.Forget(
                    LoadRemoteBackgroundAsync(
                        scene.Background.BackgroundId,
                        scene.Background.AssetReference),
                    "LSSS_World.LoadRemoteBackground");
            }
            SceneCanvas?.Invalidate();
        }

        private void RetryMissingSceneAssetsIfDue(long now)
        {
            // A full ensure is started at most once every 30 s and is skipped after the window is
            // closed.
            if (closed ||
                now - lastSceneAssetRetryMs < 30000L)
            {
                return;
            }
            lastSceneAssetRetryMs = now;
            TaskExtensions.Forget(
                EnsureSceneAssetsAsync(), "LSSS_World.EnsureSceneAssets");
        }

        private void ReloadDroppedAssetsIfDue(long now)
        {
            if (closed || now - lastDroppedAssetReloadMs < 1000L)
            {
                return;
            }
            // Dropped keys are taken on every check past the 1 s gate, but the timestamp only
            // advances when some keys are due.
            string[] due = assets.TakeReloadableDroppedKeys();
            // The budget-shortage error is shown once. `reportedAssetBudgetShortage` is set here
            // and stays set in this code.
            if (assets.WaitingDroppedCount > 0 && !reportedAssetBudgetShortage)
            {
                reportedAssetBudgetShortage = true;
                RecordWorldError("画像の読み直し",
                    $"画像が多すぎて表示用メモリの上限に収まりません。" +
                    $"{assets.WaitingDroppedCount} 枚を表示できていません" +
                    $" (画像を減らすと戻ります)");
            }
            if (due.Length == 0)
            {
                return;
            }
            lastDroppedAssetReloadMs = now;
            TaskExtensions.Forget(ReloadDroppedAssetsAsync(due), "LSSS_World.ReloadDroppedAssets");
        }

        private void ReviewDisplaySizesIfDue(long now)
        {
            // A new review is skipped while `displaySizeReloadRunning` is set, and is at most once
            // a second otherwise.
            if (closed || displaySizeReloadRunning ||
                now - lastDisplaySizeReviewMs < 1000L)
            {
                return;
            }
            lastDisplaySizeReviewMs = now;
            string[] due = assets.PlanDisplaySizeReloads();
            if (due.Length == 0)
            {
                return;
            }
            TaskExtensions.Forget(
                ReloadDisplayResolutionWallsAsync(due), "LSSS_World.ReloadAtDisplaySize");
        }

        /// <summary>
        /// Pins the voice-effect, dice, extra game and emote assets, covering every `EmoteKind`
        /// value.
        /// </summary>
        private void PinBuiltInAssets()
        {
            assets.Pin(WorldSceneRenderer.VoiceEffectPath(WorldVoiceEffectKind.Note));
            assets.Pin(WorldSceneRenderer.VoiceEffectPath(WorldVoiceEffectKind.Speech));
            foreach (string path in WorldSceneRenderer.DiceAssetPaths)
            {
                assets.Pin(path);
            }
            foreach (string path in WorldSceneRenderer.ExtraGameAssetPaths)
            {
                assets.Pin(path);
            }
            foreach (EmoteKind emote in Enum.GetValues<EmoteKind>())
            {
                assets.Pin(WorldSceneRenderer.EmotePath(emote));
            }
        }

        /// <summary>
        /// Pins the built-ins, then loads assets one by one: built-ins, effect sprites, emotes, the
        /// background in image mode, resident images, avatars and visible pictures. Images and
        /// avatars are copied with `ToArray` first so the loops can run while those collections
        /// change. Avatar loads are started, not awaited.
        /// </summary>
        private async Task ReloadAssetsAsync()
        {
            try
            {
                PinBuiltInAssets();
                await assets.LoadAsync(
                    WorldSceneRenderer.VoiceEffectPath(
                        WorldVoiceEffectKind.Note), lifetime.Token);
                await assets.LoadAsync(
                    WorldSceneRenderer.VoiceEffectPath(
                        WorldVoiceEffectKind.Speech), lifetime.Token);
                foreach (string path in WorldSceneRenderer.DiceAssetPaths)
                {
                    await assets.LoadAsync(path, lifetime.Token);
                }
                foreach (string path in WorldSceneRenderer.ExtraGameAssetPaths)
                {
                    await assets.LoadAsync(path, lifetime.Token);
                }
                await LoadEffectSpritesAsync();
                foreach (EmoteKind emote in Enum.GetValues<EmoteKind>())
                {
                    await EnsureEmoteAssetAsync(emote);
                }
                if (scene.Background.Mode == WorldBackgroundMode.Image)
                {
                    await assets.LoadAsync(scene.Background.AssetKey, lifetime.Token);
                }
                foreach (WorldImageState image in scene.Images.ToArray())
                {
                    if (ShouldKeepImageResident(image))
                    {
                        await assets.LoadAsync(image.AssetKey, lifetime.Token);
                    }
                }
                WorldAvatarState[] avatars = scene.Avatars.ToArray();
                for (int index = 0; index < avatars.Length; index++)
                {
                    WorldAvatarState avatar = avatars[index];
                    BeginLoadAvatar(avatar);
                }
                await EnsureVisiblePictureAssetsAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // `failures` holds the count before the increment, so only the first reload
                // failure is reported.
                int failures = reportedReloadFailures++;
                if (failures == 0)
                {
                    CrashReport.Write("LSSS_World.ReloadAssetsAsync", ex, null);
                    RecordWorldException("素材の読み込み", ex);
                }
            }
            // Logging and invalidation run after success, cancellation and failure alike.
            LogWorldRenderResources("assets-reloaded");
            SceneCanvas?.Invalidate();
        }

        private void SceneCanvas_Draw(
            CanvasControl sender,
            CanvasDrawEventArgs args)
        {
            long renderStart = Stopwatch.GetTimestamp();
            // `tracedFrames` counts down, so draw tracing is on only for that many frames.
            bool traceThisFrame = tracedFrames > 0;
            if (traceThisFrame)
            {
                tracedFrames--;
                FirstChanceTrace.TraceDraw = true;
                FirstChanceTrace.Note("draw: begin");
            }
            using var noPump = UiNoPumpWait.Enter();
            CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.WorldDraw);
            try
            {
                UpdateVrmDesktopPointer();
                UpdateVrmHands();
                UpdateVrmGrab();
                RecordVrmMotionInput(Environment.TickCount64);
                TickVrmShare();
                DrawScene(sender, args);
                if (traceThisFrame)
                {
                    FirstChanceTrace.Note("draw: end");
                }
            }
            catch (Exception ex) when (sender.Device.IsDeviceLost(ex.HResult))
            {
                RenderDiagnostics.Record("device-lost", $"hr=0x{ex.HResult:X8}");
                throw;
            }
            catch (Exception ex)
            {
                // Other draw errors are swallowed so the next frame still runs, and only the first
                // is written to the crash report and error log.
                int failures = reportedDrawFailures++;
                if (failures == 0)
                {
                    CrashReport.Write("LSSS_World.SceneCanvas_Draw", ex, null);
                    RecordWorldException("ワールド描画", ex);
                }
            }
            finally
            {
                CrashFlightRecorder.SetStage(CrashFlightRecorder.Stage.None);
                // 例外時も計上する
                PerformanceHistory.RecordWorldDraw(
                    Stopwatch.GetTimestamp() - renderStart,
                    scene.Items.Count, spoutSender != null);
                if (traceThisFrame)
                {
                    FirstChanceTrace.TraceDraw = false;
                }
                ReportNoPumpWaits();
            }
        }

        /// <summary>
        /// Runs after every draw and does nothing unless `UiNoPumpWait` has a new report, which it
        /// records with the wait count and the last method.
        /// </summary>
        private static void ReportNoPumpWaits()
        {
            if (!UiNoPumpWait.TryTakeReport(out string lastMethod))
            {
                return;
            }
            CrashFlightRecorder.SetNoPumpWaitCount(
                Interlocked.Read(ref UiNoPumpWait.WaitCount));
            RenderDiagnostics.Record("ui-lock-wait-no-pump", lastMethod);
        }
    }
}
