/*
 * Handles the world window's rotate and flip commands on the edit selection, the window's
 * owner-hide, close and live-session adoption lifecycle, a few internal hooks that drive the
 * window from outside, and picture items that hold a set of images. Rotate and flip run through
 * one path: gather the targets, open an undo transaction, apply the change to the scene, submit
 * each resulting sync operation to WorldController, then report what was skipped in a toast.
 * Picture switching is asynchronous: a per-picture generation counter in pictureSwitchGenerations
 * lets only the newest request take effect, and pictureAssetLoads lets callers share one in-flight
 * bitmap load per asset key. Slideshow deadlines live in slideshowNextMs, keyed by item id, and
 * are advanced only while this client is the local controller. The flags closed, hiddenForOwner,
 * allowRealClose and adoptionStarted are read by several methods here to decide whether work may
 * still run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;

using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

using WinRT.Interop;

namespace PribeZa
{
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Markup.IComponentConnector")]
    public sealed partial class LSSS_World : Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {

        /// <summary>
        /// Enables the rotate menu entries when the window is not in broadcast mode and at least
        /// one edit target is unlocked and accepted by WorldEditCommands.CanRotate. A single such
        /// target is enough, even if the rest are locked.
        /// </summary>
        bool CanRotateSelection()
        {
            return !isBroadcastMode
                && EditCommandTargets().Any(reference => !IsLocked(reference)
                    && WorldEditCommands.CanRotate(scene.FindStacked(reference)));
        }


        /// <summary>
        /// Stricter than CanRotateSelection: a target counts only if it is unlocked, found in the
        /// scene, already has a non-zero rotation and is rotatable. When every target is at
        /// rotation 0, the reset entry is disabled.
        /// </summary>
        bool CanResetSelectionRotation()
        {
            return !isBroadcastMode
                && EditCommandTargets().Any(reference =>
                {
                    if (IsLocked(reference))
                    {
                        return false;
                    }
                    var stacked = scene.FindStacked(reference);
                    // The null check comes first so that Rotation is never read on a reference
                    // that FindStacked did not resolve.
                    return stacked != null && stacked.Rotation != 0
                        && WorldEditCommands.CanRotate(stacked);
                });
        }


        bool CanFlipSelection()
        {
            return !isBroadcastMode
                && EditCommandTargets().Any(reference => !IsLocked(reference)
                    && WorldEditCommands.CanFlip(scene.FindStacked(reference)));
        }


        void RotateSelectionRight()
        {
            ApplyRotationToSelection(WorldRotateCommand.Right90);
        }


        void RotateSelectionLeft()
        {
            ApplyRotationToSelection(WorldRotateCommand.Left90);
        }


        void ResetSelectionRotation()
        {
            ApplyRotationToSelection(WorldRotateCommand.Reset);
        }


        void FlipSelectionHorizontal()
        {
            ApplyFlipToSelection(horizontal: true);
        }


        void FlipSelectionVertical()
        {
            ApplyFlipToSelection(horizontal: false);
        }


        /// <summary>
        /// Shared body for the three rotate commands. It checks editing mode, builds a label,
        /// applies the rotation inside one undo transaction and submits the operations.
        /// FinishOrientationCommand then decides on toasts and redraw.
        /// </summary>
        void ApplyRotationToSelection(WorldRotateCommand command)
        {
            if (!RequireEditingMode("回転"))
            {
                return;
            }
            // Finalizes any pending nudge burst before the targets are read and the undo
            // transaction opens. Earlier keyboard movement therefore stays apart from this
            // rotation.
            CommitNudgeBurst();
            var targets = EditCommandTargets();
            if (targets.Count == 0)
            {
                return;
            }
            // One label is used twice: as the undo transaction name and as the context given to
            // RecordWorldException if the command throws.
            string target = CountPrefix(targets.Count) + command switch
            {
                WorldRotateCommand.Right90 => "右に 90° 回転",
                WorldRotateCommand.Left90 => "左に 90° 回転",
                _ => "回転のリセット"
            };
            List<WorldSyncOperation> operations;
            int skippedLocked, skippedUnsupported;
            try
            {
                // Applying and submitting happen inside the transaction, in the order
                // ApplyRotation returns them. If anything throws, the catch below logs, records
                // and returns. FinishOrientationCommand is then skipped, so no cloud-dirty mark or
                // redraw follows.
                using (BeginUndoTransaction(target))
                {
                    operations = WorldEditCommands.ApplyRotation(
                        scene, targets, command, out skippedLocked, out skippedUnsupported);
                    foreach (var operation in operations)
                    {
                        WorldController.Instance.SubmitCommittedOperation(operation);
                    }
                }
            }
            catch (Exception exception)
            {
                AppLog.Warn("World", $"rotate command failed: {command} {exception.GetType().Name}: {exception.Message}");
                RecordWorldException(target, exception);
                return;
            }
            // The outcome is reported only after the undo transaction has been disposed. The last
            // argument is the text inserted into the "unsupported" toasts.
            FinishOrientationCommand(operations.Count, skippedLocked, skippedUnsupported, "回転できない");
        }


        /// <summary>
        /// Flip counterpart of ApplyRotationToSelection, with the same sequence. The horizontal
        /// flag chooses both the label and the axis passed to WorldEditCommands.ApplyFlip.
        /// </summary>
        void ApplyFlipToSelection(bool horizontal)
        {
            if (!RequireEditingMode("反転"))
            {
                return;
            }
            CommitNudgeBurst();
            var targets = EditCommandTargets();
            if (targets.Count == 0)
            {
                return;
            }
            string target = CountPrefix(targets.Count) + (horizontal ? "左右反転" : "上下反転");
            List<WorldSyncOperation> operations;
            int skippedLocked, skippedUnsupported;
            try
            {
                using (BeginUndoTransaction(target))
                {
                    operations = WorldEditCommands.ApplyFlip(
                        scene, targets, horizontal, out skippedLocked, out skippedUnsupported);
                    foreach (var operation in operations)
                    {
                        WorldController.Instance.SubmitCommittedOperation(operation);
                    }
                }
            }
            catch (Exception exception)
            {
                AppLog.Warn("World", $"flip command failed: {(horizontal ? "h" : "v")} {exception.GetType().Name}: {exception.Message}");
                RecordWorldException(target, exception);
                return;
            }
            FinishOrientationCommand(operations.Count, skippedLocked, skippedUnsupported, "反転できない");
        }


        /// <summary>
        /// Picks at most one toast. The locked case wins when nothing changed: changed 0, locked 2,
        /// unsupported 1 shows only the locked toast. With changed 3 and unsupported 1 it shows the
        /// partial-skip toast. When items changed and only locked items were skipped, no toast is
        /// shown.
        /// </summary>
        void FinishOrientationCommand(
            int changed, int skippedLocked, int skippedUnsupported, string unsupported)
        {
            if (changed == 0 && skippedLocked > 0)
            {
                ShowWorldToast("ロック中の項目は変更できません", ToastLevel.Info);
            }
            else if (changed == 0 && skippedUnsupported > 0)
            {
                ShowWorldToast("このアイテムは" + unsupported + "種類です", ToastLevel.Info);
            }
            else if (changed > 0 && skippedUnsupported > 0)
            {
                ShowWorldToast(
                    $"{unsupported}アイテム {skippedUnsupported} 件はそのままにしました",
                    ToastLevel.Info);
            }
            // When nothing changed, the scene is left alone: no cloud-dirty mark, no overlay
            // refresh and no redraw.
            if (changed == 0)
            {
                return;
            }
            MarkCloudDirty();
            RefreshSelectionOverlay();
            SceneCanvas?.Invalidate();
        }


        /// <summary>
        /// Builds the rotate submenu, or the rotate-and-flip submenu when includeFlip is true. Each
        /// child's enabled state is computed here, so it reflects the selection at the moment the
        /// menu is built. The parent entry is always enabled and has no action of its own.
        /// </summary>
        MenuAction BuildOrientationMenuAction(bool includeFlip)
        {
            var children = new List<MenuAction>
            {
                new MenuAction("右に90°回転\tCtrl+R", CanRotateSelection(), RotateSelectionRight),
                new MenuAction("左に90°回転\tCtrl+Shift+R", CanRotateSelection(), RotateSelectionLeft),
                new MenuAction("回転をリセット", CanResetSelectionRotation(), ResetSelectionRotation)
            };
            if (includeFlip)
            {
                children.Add(new MenuAction(
                    "左右反転", CanFlipSelection(), FlipSelectionHorizontal, IsSeparatorBefore: true));
                children.Add(new MenuAction("上下反転", CanFlipSelection(), FlipSelectionVertical));
            }
            return new MenuAction(includeFlip ? "回転・反転" : "回転", true, null, false, children);
        }


        /// <summary>
        /// Keyboard path for Ctrl+R, which rotates right, and Ctrl+Shift+R, which rotates left. Alt
        /// must not be held. The method returns false when there are no targets, so the key stays
        /// unhandled. Lock and editing-mode checks are left to ApplyRotationToSelection.
        /// </summary>
        bool TryHandleOrientationKey(VirtualKey key)
        {
            if (key != VirtualKey.R || !IsControlKeyDown() || IsAltKeyDown())
            {
                return false;
            }
            if (EditCommandTargets().Count == 0)
            {
                return false;
            }
            if (IsShiftKeyDown())
            {
                RotateSelectionLeft();
            }
            else
            {
                RotateSelectionRight();
            }
            return true;
        }

        internal bool IsHiddenForOwner => hiddenForOwner;

        /// <summary>
        /// True only while the window is neither closed nor hidden for the owner. It is used to
        /// avoid showing toasts in a window the user cannot see.
        /// </summary>
        bool IsShownToUser => !closed && !hiddenForOwner;

        /// <summary>
        /// Starts adoption without waiting for it. AdoptLiveSessionAsync checks the same flags
        /// again and sets adoptionStarted before its first await.
        /// </summary>
        internal void BeginAdoption()
        {
            if (closed || adoptionStarted)
            {
                return;
            }
            AdoptLiveSessionAsync().Forget("LSSS_World.BeginAdoption");
        }


        /// <summary>
        /// Adoption sequence: load the controller's session world if this window shows another one,
        /// fetch the cloud identity while cloudRevision is below 1, then ask the controller for an
        /// adoption snapshot. Any failure other than cancellation still requests the snapshot, so
        /// adoption continues from live state alone. Cancellation skips the snapshot. The finally
        /// block clears the flag, so a later call can adopt again.
        /// </summary>
        async Task AdoptLiveSessionAsync()
        {
            if (closed || adoptionStarted)
            {
                return;
            }
            adoptionStarted = true;
            try
            {
                var id = WorldController.Instance.SessionWorldId;
                AppLog.Info("World", "adopting the live session of world " + id);
                // With an empty session id, cloud loading is skipped entirely and only the
                // snapshot is requested.
                if (!string.IsNullOrEmpty(id))
                {
                    if (!string.Equals(worldId, id, StringComparison.Ordinal))
                    {
                        await LoadCloudWorldAsync(id, activateForRoom: false);
                    }
                    // A revision below 1 is taken to mean the cloud identity has not been applied
                    // yet. This covers the case where the world was already open and no reload was
                    // made.
                    if (cloudRevision < 1)
                    {
                        ApplyCloudIdentity(
                            await WorldApi.GetWorldAsync(id, lifetime.Token));
                    }
                }
                WorldController.Instance.RequestAdoptionSnapshot();
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                AppLog.Warn("World", "adoption cloud load failed; adopting from the live state only", exception);
                WorldController.Instance.RequestAdoptionSnapshot();
            }
            finally
            {
                adoptionStarted = false;
            }
        }

        /// <summary>
        /// Keeps the owner-absent panel in step with the controller. The panel is visible only when
        /// the owner is absent and this client is not the room owner. It is collapsed otherwise.
        /// </summary>
        internal void OnWorldControllerChanged()
        {
            if (closed)
            {
                return;
            }
            bool absent = WorldController.Instance.IsOwnerAbsent
                && !WorldController.Instance.IsLocalRoomOwner;
            if (OwnerAbsentPanel != null)
            {
                OwnerAbsentPanel.Visibility = absent
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            UpdateStatus();
        }

        /// <summary>
        /// Marks the cloud copy dirty so the state taken over during the owner's absence gets
        /// saved. The toast appears only if the window is visible, then the panel and status are
        /// refreshed.
        /// </summary>
        internal void OnReclaimedAsOwner()
        {
            if (closed)
            {
                return;
            }
            AppLog.Info("World", "reclaimed the controller from the stand-in; saving the adopted state");
            MarkCloudDirty();
            if (IsShownToUser)
            {
                ShowWorldToast("オーナー不在の間の編集を引き継ぎました", ToastLevel.Info);
            }
            OnWorldControllerChanged();
        }

        /// <summary>
        /// Subscribes to AppWindow.Closing. If the subscription throws, the error is logged and
        /// window closes are no longer intercepted.
        /// </summary>
        void AttachOwnerCloseGuard()
        {
            try
            {
                AppWindow.Closing += OnAppWindowClosingForOwner;
            }
            catch (Exception exception)
            {
                // Guard only: closing then behaves as before.
                AppLog.Warn("World", "owner close guard unavailable", exception);
            }
        }


        /// <summary>
        /// Turns a system close into a hide, but only when real close has not been allowed, the
        /// window is not already closed, and the controller asks for hide-on-owner-close. In every
        /// other case the close goes ahead.
        /// </summary>
        void OnAppWindowClosingForOwner(AppWindow sender, AppWindowClosingEventArgs args)
        {
            if (allowRealClose || closed || !WorldController.Instance.ShouldHideOnOwnerClose)
            {
                return;
            }
            args.Cancel = true;
            HideForOwner();
        }

        /// <summary>
        /// Uses the same condition as OnAppWindowClosingForOwner for closes started inside the app,
        /// so both paths agree on hide versus close.
        /// </summary>
        void CloseFromUser()
        {
            if (!allowRealClose && !closed && WorldController.Instance.ShouldHideOnOwnerClose)
            {
                HideForOwner();
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Sets allowRealClose before calling Close so the Closing handler lets this close through.
        /// The flag is set even when the window is already closed.
        /// </summary>
        internal void CloseForReal()
        {
            allowRealClose = true;
            if (closed)
            {
                return;
            }
            Close();
        }


        /// <summary>
        /// Hides the window while keeping it alive. It returns early if already hidden or closed,
        /// so calling it twice does nothing.
        /// </summary>
        void HideForOwner()
        {
            if (hiddenForOwner || closed)
            {
                return;
            }
            hiddenForOwner = true;
            RenderDiagnostics.Record("world-hidden-by-owner");
            CommitNudgeBurst();
            // The window survives and its state must stay consistent with
            // what the user sees: close every transient editing surface now.
            CloseTextEditor();
            CloseSoundVolumePopup();
            CloseAvatarAmountPopup();
            CloseToolWindows();
            StopSpoutOutput();
            // A dirty world is saved on hide only when this client is the local world owner. The
            // save is not awaited and is bound to the window's lifetime token.
            if (cloudDirty && WorldController.Instance.IsLocalWorldOwner)
            {
                StartCloudSave(lifetime.Token).Forget("LSSS_World.SaveOnOwnerHide");
            }
            try
            {
                // If Hide throws, the failure is logged and hiddenForOwner stays true.
                AppWindow.Hide();
            }
            catch (Exception exception)
            {
                AppLog.Warn("World", "hide failed", exception);
            }
        }


        /// <summary>
        /// Each close is wrapped separately so that one failing window does not stop the others.
        /// Every field is set to null whether or not its Close succeeded.
        /// </summary>
        void CloseToolWindows()
        {
            try { backgroundPicker?.Close(); } catch { }
            backgroundPicker = null;
            try { libraryWindow?.Close(); } catch { }
            libraryWindow = null;
            CloseBroadcastPanelWindow();
            CloseSceneSwitcherWindow();
            try { createWindow?.Close(); } catch { }
            createWindow = null;
            try { nameWindow?.Close(); } catch { }
            nameWindow = null;
            try { groupNameWindow?.Close(); } catch { }
            groupNameWindow = null;
            CloseTransformWindow();
            try { settingsWindow?.Close(); } catch { }
            settingsWindow = null;
            try { imageListWindow?.Close(); } catch { }
            imageListWindow = null;
            try { itemListWindow?.Close(); } catch { }
            itemListWindow = null;
            try { itemCatalogWindow?.Close(); } catch { }
            itemCatalogWindow = null;
            CloseAllItemSettingsWindows();
            CloseMvCuePalette();
            CloseErrorLogWindow();
            try { contextMenu?.CloseMenu(); } catch { }
            contextMenu = null;
        }


        /// <summary>
        /// The dialog needs the content's XamlRoot. Without one, or once the window is closed, the
        /// method returns and no end-for-all request is made.
        /// </summary>
        async Task ConfirmEndWorldForAllAsync()
        {
            XamlRoot root = Content?.XamlRoot;
            if (root == null || closed)
            {
                return;
            }
            if (await WorldEndForAllDialog.ConfirmAsync(root))
            {
                WorldController.Instance.EndWorldForAll();
            }
        }

        /// <summary>
        /// Reverses HideForOwner. Hiding stops Spout output unconditionally, but here it is
        /// restarted only when the saved setting enables it.
        /// </summary>
        internal void ShowForOwner()
        {
            if (!hiddenForOwner || closed)
            {
                return;
            }
            hiddenForOwner = false;
            RenderDiagnostics.Record("world-shown-by-owner");
            try
            {
                AppWindow.Show();
            }
            catch (Exception exception)
            {
                AppLog.Warn("World", "show failed", exception);
            }
            if (AppSetting.Instance.worldClientSetting.spoutOutputEnabled)
            {
                StartSpoutOutput();
            }
            UpdateStatus();
            SceneCanvas?.Invalidate();
        }


        /// <summary>
        /// Posts WM_CLOSE to the window's message queue, so the close goes through the normal
        /// Closing path, including the owner guard. It returns false when there is no window handle
        /// or the post fails.
        /// </summary>
        internal bool PostCloseForTest()
        {
            IntPtr handle = WindowNative.GetWindowHandle(this);
            return handle != IntPtr.Zero && PostMessageW(handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Creates a blank cloud world with a plain black color background. The canvas is landscape
        /// unless another one is passed.
        /// </summary>
        internal Task CreateWorldForTestAsync(
            string name, WorldCanvasSize? canvas = null)
        {
            return CreateCloudWorldAsync(
                name,
                new WorldBackgroundChoice("黒", WorldBackgroundMode.Color, WorldColor.Black, "", "", ""),
                WorldStarterTemplateKind.Blank,
                canvas ?? WorldCanvasSize.Landscape);
        }

        /// <summary>
        /// Places a new item of the given kind at its default size, centered on the stage. For
        /// example, a 200-wide item on a stage whose CenterX is 960 starts at X 860, before
        /// clamping to PlacementArea. The item gets a 32-hex-digit id and the top z-order, the
        /// stacked cache is invalidated, and the add is submitted. Effect items also start a sprite
        /// refresh.
        /// </summary>
        internal string AddItemForTest(WorldItemKind kind)
        {
            var size = WorldItemFactory.DefaultSizeFor(kind, StageCanvas);
            var placed = WorldObjectGeometry.ClampToScene(
                new WorldRect(
                    StageCanvas.CenterX - size.Width / 2.0,
                    StageCanvas.CenterY - size.Height / 2.0,
                    size.Width,
                    size.Height),
                PlacementArea);
            var item = WorldItemFactory.Create(kind, Guid.NewGuid().ToString("N"), placed);
            item.ZOrder = scene.NextTopZOrder();
            scene.Items.Add(item);
            scene.InvalidateStacked();
            WorldController.Instance.SubmitCommittedOperation(
                BuildItemAddOperation(item));
            MarkCloudDirty();
            if (item is WorldEffectItemState)
            {
                BeginRefreshEffectSprites();
            }
            return item.ItemId;
        }

        /// <summary>
        /// Returns an anonymous snapshot: whether the window is hidden for the owner, and each item
        /// as its storage name plus up to the first 8 characters of its id. A 3-character id is
        /// kept whole.
        /// </summary>
        internal object CaptureAbsenceStatus()
        {
            return new
            {
                ownerAbsentHidden = hiddenForOwner,
                items = scene.Items
                    .Select(x => WorldItemCatalog.StorageName(x.Kind) + ":"
                        + x.ItemId.Substring(0, Math.Min(8, x.ItemId.Length)))
                    .ToArray(),
            };
        }

        // ----- Picture item (ピクチャー) ---------------------------------

        List<WorldImageState> PictureImages(WorldPictureItemState picture)
        {
            // Images belong to a picture through OwnerItemId. Ordering by ZOrder gives the
            // sequence used for next and previous steps, for the image menu, and for choosing
            // which image follows a removal.
            return scene.Images
                .Where(x => x.OwnerItemId == picture.ItemId)
                .OrderBy(x => x.ZOrder)
                .ToList();
        }


        /// <summary>
        /// Returns null unless the selection is an item and that item is a picture.
        /// </summary>
        WorldPictureItemState SelectedPicture()
        {
            if (selection.Kind != WorldObjectKind.Item)
            {
                return null;
            }
            return scene.Items.Find(x => x.ItemId == selection.Id) as WorldPictureItemState;
        }


        /// <summary>
        /// Moves a given number of places through the picture's images, wrapping at both ends. It
        /// does nothing when the picture has no images.
        /// </summary>
        void StepPictureImage(WorldPictureItemState picture, int step, bool persist = true)
        {
            var images = PictureImages(picture);
            if (images.Count == 0)
            {
                return;
            }
            // A current id that is missing from the list, including an empty one, counts as index
            // 0. Stepping +1 then shows the second image.
            int current = images.FindIndex(x => x.ObjectId == picture.CurrentImageId);
            if (current < 0)
            {
                current = 0;
            }
            // The double modulo keeps negative steps in range. With 3 images, current 0 and step
            // -1: (-1 % 3 + 3) % 3 = 2, the last image.
            int next = ((current + step) % images.Count + images.Count) % images.Count;
            ShowPictureImage(picture, images[next].ObjectId, persist);
        }


        /// <summary>
        /// Any switch, manual or automatic, pushes the slideshow deadline a full interval forward
        /// from Environment.TickCount64. Only a lower bound of 1 second is applied here, so
        /// SlideSeconds 0 gives 1000 ms.
        /// </summary>
        void ShowPictureImage(WorldPictureItemState picture, string objectId, bool persist = true)
        {
            slideshowNextMs[picture.ItemId] = Environment.TickCount64
                + Math.Max(1, picture.SlideSeconds) * 1000L;
            // Each request gets the next generation for the item, starting at 1. A request still
            // waiting for an asset sees a newer generation when it resumes and drops its result.
            int generation = pictureSwitchGenerations.TryGetValue(
                picture.ItemId, out int current) ? current + 1 : 1;
            pictureSwitchGenerations[picture.ItemId] = generation;
            ShowPictureImageWhenReadyAsync(picture, objectId, persist, generation)
                .Forget("LSSS_World.ShowPictureImageWhenReady");
        }

        /// <summary>
        /// An empty objectId clears the picture without loading anything. A non-empty id that is
        /// not among this picture's images, or whose asset fails to load, ends the request with no
        /// change.
        /// </summary>
        async Task ShowPictureImageWhenReadyAsync(
            WorldPictureItemState picture, string objectId, bool persist, int generation)
        {
            WorldImageState candidate = string.IsNullOrEmpty(objectId)
                ? null
                : scene.Images.Find(image => image.OwnerItemId == picture.ItemId
                    && image.ObjectId == objectId);
            if (!string.IsNullOrEmpty(objectId) && candidate == null)
            {
                return;
            }
            if (candidate != null
                && await EnsurePictureAssetLoadedAsync(candidate) == null)
            {
                return;
            }
            // These are checked again after the await, because the window may have closed, the
            // picture may have been removed, or a newer switch may have been requested while the
            // asset loaded.
            if (closed
                || lifetime.IsCancellationRequested
                || !scene.Items.Contains(picture)
                || !pictureSwitchGenerations.TryGetValue(picture.ItemId, out int latest)
                || latest != generation)
            {
                return;
            }

            string previous = scene.FindPictureImage(picture)?.ObjectId ?? "";
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The transition goes from the image currently shown to the new one. Its timing value
            // is the UTC millisecond clock plus 120. IsPictureTransitionActive reads the same
            // clock.
            picture.BeginImageTransition(
                objectId, previous, now + 120L);
            // Slideshow steps pass persist false, while manual switches keep the default true.
            // Both update the runtime state and redraw.
            SubmitItemRuntime(picture, persist: persist);
            SceneCanvas?.Invalidate();
        }

        /// <summary>
        /// Returns the cached bitmap when there is one. Otherwise concurrent callers for one asset
        /// key share a single load task through pictureAssetLoads. A missing or blank key yields
        /// null.
        /// </summary>
        async Task<CanvasBitmap> EnsurePictureAssetLoadedAsync(WorldImageState image)
        {
            if (image == null || string.IsNullOrWhiteSpace(image.AssetKey))
            {
                return null;
            }
            if (assets.TryGetFirst(image.AssetKey, out CanvasBitmap loaded))
            {
                return loaded;
            }
            if (!pictureAssetLoads.TryGetValue(image.AssetKey, out Task<CanvasBitmap> loadingTask))
            {
                loadingTask = assets.LoadAsync(
                    image.AssetKey, lifetime.Token);
                pictureAssetLoads[image.AssetKey] = loadingTask;
            }
            try
            {
                var bitmap = await loadingTask;
                // A successful load triggers a redraw so that anything drawn without the bitmap is
                // painted again.
                if (bitmap != null && !closed)
                {
                    SceneCanvas?.Invalidate();
                }
                return bitmap;
            }
            finally
            {
                // The entry is removed only if it is still this task. A newer load registered
                // under the same key after this one finished is left in place.
                if (pictureAssetLoads.TryGetValue(image.AssetKey, out var current)
                    && ReferenceEquals(current, loadingTask))
                {
                    pictureAssetLoads.Remove(image.AssetKey);
                }
            }
        }

        /// <summary>
        /// Decides whether an image's bitmap should stay loaded. Images without an owner are always
        /// kept. Images whose owner is not a picture in the scene are not kept. A picture's image
        /// is kept when it is the current one, or the previous one while a transition is still
        /// running.
        /// </summary>
        bool ShouldKeepImageResident(WorldImageState image)
        {
            if (string.IsNullOrEmpty(image.OwnerItemId))
            {
                return true;
            }
            var picture = scene.Items.Find(
                item => item.ItemId == image.OwnerItemId) as WorldPictureItemState;
            if (picture == null)
            {
                return false;
            }
            var current = scene.FindPictureImage(picture);
            return ReferenceEquals(image, current)
                || (IsPictureTransitionActive(picture)
                    && string.Equals(
                        image.ObjectId,
                        picture.PreviousImageId,
                        StringComparison.Ordinal));
        }

        /// <summary>
        /// A transition counts as running while its progress at the current UTC millisecond clock
        /// is below 1.
        /// </summary>
        static bool IsPictureTransitionActive(WorldPictureItemState picture)
        {
            return picture.TransitionProgress(
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) < 1;
        }

        void BeginEnsurePictureAssets(WorldPictureItemState picture)
        {
            EnsurePictureAssetsAsync(picture).Forget("LSSS_World.EnsurePictureAssets");
        }

        /// <summary>
        /// The outgoing image is loaded first, and only while a transition is running, so both
        /// images of a crossfade can be drawn. The current image is loaded after confirming the
        /// window is open and the picture is still in the scene.
        /// </summary>
        async Task EnsurePictureAssetsAsync(WorldPictureItemState picture)
        {
            WorldImageState previous = IsPictureTransitionActive(picture)
                ? scene.Images.Find(image => image.OwnerItemId == picture.ItemId
                    && image.ObjectId == picture.PreviousImageId)
                : null;
            if (previous != null)
            {
                await EnsurePictureAssetLoadedAsync(previous);
            }
            if (closed || !scene.Items.Contains(picture))
            {
                return;
            }
            await EnsurePictureAssetLoadedAsync(scene.FindPictureImage(picture));
        }

        /// <summary>
        /// Works on an array copy of the pictures because the awaits let the item list change
        /// mid-loop. Pictures load one after another, and the loop stops once the window closes.
        /// </summary>
        async Task EnsureVisiblePictureAssetsAsync()
        {
            foreach (var picture in scene.Items.OfType<WorldPictureItemState>().ToArray())
            {
                await EnsurePictureAssetsAsync(picture);
                if (closed)
                {
                    return;
                }
            }
        }


        /// <summary>
        /// Advances slideshows only on the local controller. Other clients drop all deadlines, so
        /// each slideshow starts a fresh interval if control returns.
        /// </summary>
        void TickSlideshows(long nowMs)
        {
            if (!WorldController.Instance.IsLocalController)
            {
                if (slideshowNextMs.Count > 0)
                {
                    slideshowNextMs.Clear();
                }
                return;
            }
            foreach (var item in scene.Items)
            {
                if (!(item is WorldPictureItemState picture))
                {
                    continue;
                }
                // A picture with the slideshow off, scratch on or the item hidden loses its
                // deadline. It restarts with a full interval once it qualifies again.
                if (!picture.Slideshow || picture.ScratchEnabled || !picture.IsVisible)
                {
                    slideshowNextMs.Remove(picture.ItemId);
                    continue;
                }
                // SlideSeconds is clamped to 1..600 here; with 5 seconds the interval is 5 *
                // 1000 ms.
                long interval = Math.Clamp(picture.SlideSeconds, 1, 600) * 1000L;
                // The first tick that sees a qualifying picture only schedules it. For example, at
                // nowMs 10,000 with 5 seconds it becomes due at 15,000, switches then, and is
                // rescheduled for 20,000.
                if (!slideshowNextMs.TryGetValue(picture.ItemId, out long due))
                {
                    slideshowNextMs[picture.ItemId] = nowMs + interval;
                    continue;
                }
                if (nowMs < due)
                {
                    continue;
                }
                slideshowNextMs[picture.ItemId] = nowMs + interval;
                // With fewer than two images the deadline still advances, but nothing switches.
                // When a step does run, ShowPictureImage rewrites this deadline from
                // Environment.TickCount64.
                if (PictureImages(picture).Count > 1)
                {
                    StepPictureImage(picture, 1, persist: false);
                }
            }
        }

        /// <summary>
        /// Removing the deadline makes the next tick schedule a full interval from that moment
        /// instead of firing on an old one.
        /// </summary>
        void ToggleSelectedPictureSlideshow()
        {
            if (!RequireEditingMode("ピクチャー設定の変更"))
            {
                return;
            }
            var picture = SelectedPicture();
            if (picture == null)
            {
                return;
            }
            picture.Slideshow = !picture.Slideshow;
            slideshowNextMs.Remove(picture.ItemId);
            SubmitItemConfiguration(picture);
        }

        void ToggleSelectedPictureScratch()
        {
            if (!RequireEditingMode("ピクチャー設定の変更"))
            {
                return;
            }
            var picture = SelectedPicture();
            if (picture == null)
            {
                return;
            }
            // Scratch progress is reset whichever way the flag turns. The configuration change and
            // the runtime state are submitted separately.
            picture.ScratchEnabled = !picture.ScratchEnabled;
            picture.ResetScratch();
            SubmitItemConfiguration(picture);
            // Redraw of all clients.
            SubmitItemRuntime(picture);
            SceneCanvas?.Invalidate();
        }

        /// <summary>
        /// Uncovers the whole scratch surface of the given picture and shares the runtime state so
        /// other clients redraw.
        /// </summary>
        void RevealSelectedPictureScratch(WorldPictureItemState picture)
        {
            picture.RevealAll();
            SubmitItemRuntime(picture);
            SceneCanvas?.Invalidate();
        }

        /// <summary>
        /// Acts on the current selection and does nothing unless it is a picture. Restoring the
        /// scratch surface is submitted as runtime state only.
        /// </summary>
        void ResetSelectedPictureScratch()
        {
            var picture = SelectedPicture();
            if (picture == null)
            {
                return;
            }
            picture.ResetScratch();
            SubmitItemRuntime(picture);
            SceneCanvas?.Invalidate();
        }


        /// <summary>
        /// One radio entry per image, in z-order, labelled with the original file name when present
        /// and the display name otherwise. The image being shown is marked. With no images, a
        /// single disabled placeholder entry is returned.
        /// </summary>
        List<MenuAction> BuildPictureImageActions(WorldPictureItemState picture)
        {
            var images = PictureImages(picture);
            var children = new List<MenuAction>(images.Count);
            if (images.Count == 0)
            {
                children.Add(new MenuAction("（画像がありません）", false, null));
                return children;
            }
            string current = scene.FindPictureImage(picture)?.ObjectId ?? "";
            foreach (var image in images)
            {
                string label = string.IsNullOrWhiteSpace(image.OriginalFileName)
                    ? image.DisplayName
                    : image.OriginalFileName;
                var target = image;
                children.Add(new MenuAction(label, true, () =>
                    ShowPictureImage(picture, target.ObjectId),
                    Check: target.ObjectId == current ? MenuCheck.RadioOn : MenuCheck.RadioOff));
            }
            return children;
        }


        /// <summary>
        /// Navigating between images stays enabled in broadcast mode. Adding images and toggling
        /// slideshow or scratch do not. Reveal-all is enabled only while scratch is on and not yet
        /// fully scratched.
        /// </summary>
        List<MenuAction> BuildPictureSpecificActions(WorldPictureItemState picture)
        {
            bool hasImages = PictureImages(picture).Count > 0;
            return new List<MenuAction>
            {
                new MenuAction("次の画像", hasImages, () => StepPictureImage(picture, 1)),
                new MenuAction("前の画像", hasImages, () => StepPictureImage(picture, -1)),
                new MenuAction("任意の画像", hasImages, null, Children: BuildPictureImageActions(picture)),
                new MenuAction("画像を追加...", !isBroadcastMode, () => AddPictureImageFromFileAsync(picture).Forget("LSSS_World.AddPictureImageFromFile"), IsSeparatorBefore: true),
                new MenuAction("スライドショー", !isBroadcastMode, ToggleSelectedPictureSlideshow, IsSeparatorBefore: true,
                    Check: picture.Slideshow ? MenuCheck.On : MenuCheck.Off),
                new MenuAction("スクラッチ", !isBroadcastMode, ToggleSelectedPictureScratch, IsSeparatorBefore: true,
                    Check: picture.ScratchEnabled ? MenuCheck.On : MenuCheck.Off),
                new MenuAction("すべてめくる", picture.ScratchEnabled && !picture.IsFullyScratched,
                    () => RevealSelectedPictureScratch(picture)),
                new MenuAction("削った跡を戻す", picture.ScratchEnabled, ResetSelectedPictureScratch),
            };
        }


        /// <summary>
        /// Adds a file as a new image of the picture. Steps in order: editing mode, the SNS check,
        /// a cap of 100 images across the whole world, file preparation, bitmap load, then
        /// placement. Each failing step shows a toast and returns false, except editing mode and
        /// the SNS check, which return false without one here. The image is added before its upload
        /// is awaited, marked as uploading.
        /// </summary>
        async Task<bool> AddPictureImageAsync(
            WorldPictureItemState picture, StorageFile file, bool show)
        {
            if (!RequireEditingMode("ピクチャー画像の追加"))
            {
                return false;
            }
            if (!await EnsureWorldSnsAsync(WorldSnsAction.UploadImage))
            {
                return false;
            }
            if (scene.Images.Count >= 100)
            {
                ShowWorldToast("画像は1ワールド 100 点までです", ToastLevel.Warning);
                return false;
            }
            var prepared = await WorldImageIntake.PrepareAsync(
                file, lifetime.Token);
            if (prepared.File == null)
            {
                ShowWorldToast(
                    prepared.Error ?? "画像を額へ入れられませんでした",
                    ToastLevel.Warning);
                return false;
            }
            file = prepared.File;
            var bitmap = await assets.LoadAsync(
                file.Path, lifetime.Token);
            if (bitmap == null)
            {
                ShowWorldToast("画像を読み込めませんでした", ToastLevel.Error);
                return false;
            }
            var original = OriginalPixelSize(file.Path, bitmap);
            int sourceWidth = original.Item1, sourceHeight = original.Item2;

            // The new image takes the picture's frame, with each side at least 16. A 10×8 picture
            // yields a 16×16 rectangle, which is then clamped to the stage's extended placement
            // area.
            var placed = WorldObjectGeometry.ClampToScene(
                new WorldRect(
                    picture.X,
                    picture.Y,
                    Math.Max(16.0, picture.Width),
                    Math.Max(16.0, picture.Height)),
                WorldPlacementArea.ExtendedOf(StageCanvas));
            var image = new WorldImageState
            {
                ObjectId = Guid.NewGuid().ToString("N"),
                AssetKey = file.Path,
                DisplayName = file.Name,
                OriginalFileName = file.Name,
                OwnerItemId = picture.ItemId,
                X = placed.X,
                Y = placed.Y,
                Width = placed.Width,
                Height = placed.Height,
                SourceWidth = sourceWidth,
                SourceHeight = sourceHeight,
                IsUploading = true,
                ZOrder = scene.NextTopZOrder(),
            };
            scene.Images.Add(image);
            scene.InvalidateStacked();
            // The image is shown when the caller asks, or when it is the picture's only image, so
            // a picture that was empty displays its first upload straight away.
            if (show || PictureImages(picture).Count == 1)
            {
                ShowPictureImage(picture, image.ObjectId);
            }
            SceneCanvas?.Invalidate();
            RefreshPictureListWindow();

            // The list window is refreshed before and after the upload, so it reflects both the
            // uploading state and the finished one.
            await UploadPlacedImageAsync(image);
            RefreshPictureListWindow();
            return true;
        }


        /// <summary>
        /// Removes one image of this picture and submits an ObjectRemove operation. If the removed
        /// image was being shown, the lowest remaining image in z-order is shown, or the picture is
        /// cleared with an empty id when none remain.
        /// </summary>
        void RemovePictureImage(WorldPictureItemState picture, string objectId)
        {
            if (!RequireEditingMode("ピクチャー画像の削除"))
            {
                return;
            }
            var image = scene.Images.Find(
                x => x.ObjectId == objectId && x.OwnerItemId == picture.ItemId);
            if (image == null)
            {
                return;
            }
            scene.Images.Remove(image);
            scene.InvalidateStacked();
            WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.ObjectRemove,
                ObjectId = objectId,
            });
            if (picture.CurrentImageId == objectId)
            {
                var remaining = PictureImages(picture);
                ShowPictureImage(picture, remaining.Count > 0 ? remaining[0].ObjectId : "");
            }
            MarkCloudDirty();
            SceneCanvas?.Invalidate();
            RefreshPictureListWindow();
        }
    }
}
