/*
 * Manages the item and image list windows, background changes, owner-only undo/redo replay, and
 * the per-client view zoom and pan of the world canvas. The list windows are cached in fields and
 * rebuilt from the scene on demand; their callbacks send visibility, selection, menu and reorder
 * requests back into the stacked-object paths. Undo history is recorded only for the world owner,
 * and the replayingUndo flag keeps replayed steps from being recorded again. View changes go
 * through WorldViewZoom clamping against the current view frame. They then set overlay dirty
 * flags, which TickViewZoom consumes to clip and refresh the overlays once per tick.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Windows.Media.Ocr;
using Windows.Graphics.Imaging;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Windows.Storage;

namespace PribeZa
{
    public sealed partial class LSSS_World
    {
        // --------------------------------------------------------------- image list window

        private void OpenImageListWindow()
        {
            // If the window is already open, its rows are refreshed and it is brought to front
            // instead of creating a second instance.
            if (imageListWindow != null)
            {
                RefreshImageListWindow();
                imageListWindow.Activate();
                return;
            }
            // The window receives SetImageVisibility as its callback, so visibility toggles in the
            // list go through the same stacked-visibility path as canvas edits.
            var window = new WorldImageListWindow(SetImageVisibility);
            // The Closed handler compares the field with the captured window, so a late close of
            // an older window cannot clear the field when it refers to a newer window.
            WindowEventHooks.AddClosed(window, () => { if (imageListWindow == window) { imageListWindow = null; } });
            // The field is assigned before the refresh because RefreshImageListWindow reads it
            // through a null-conditional call and would otherwise do nothing.
            imageListWindow = window;
            RefreshImageListWindow();
            window.Activate();
        }

        private void RefreshImageListWindow()
        {
            // Only free-standing images are listed, in ascending ZOrder. Each row shows the
            // original file name, or DisplayName when that name is blank or whitespace. The rows
            // are handed over as a fresh array each time.
            imageListWindow?.Refresh(scene.Images
                .Where(x => x.IsFreeStanding)
                .OrderBy(x => x.ZOrder)
                .Select(x => new WorldImageListItem(x.ObjectId, string.IsNullOrWhiteSpace(x.OriginalFileName) ? x.DisplayName : x.OriginalFileName, x.AssetKey, x.IsVisible))
                .ToArray());
        }

        // --------------------------------------------------------------- item list window

        private void OpenItemListWindow()
        {
            if (itemListWindow != null)
            {
                RefreshItemListWindow();
                itemListWindow.Activate();
                return;
            }
            // The six callbacks let the window change visibility, select, open the context menu,
            // reorder, open the item catalog, and place an image from a file. The last one starts
            // the async placement without awaiting it and passes a label to TaskExtensions.Forget.
            var window = new WorldItemListWindow(
                SetStackedVisibility,
                SelectStackedFromList,
                ShowStackedMenuFromList,
                ReorderStackedFromList,
                OpenItemCatalogWindow,
                () => TaskExtensions.Forget(PlaceImageFromFileAsync(), "LSSS_World.AddPngFromFile"));
            WindowEventHooks.AddClosed(window, () => { if (itemListWindow == window) { itemListWindow = null; } });
            itemListWindow = window;
            RefreshItemListWindow();
            window.Activate();
        }

        /// <summary>
        /// CallerMemberName fills caller with the invoking method's name, so the trace note shows
        /// which edit triggered the rebuild.
        /// </summary>
        private void RefreshItemListWindow([CallerMemberName] string caller = "")
        {
            if (itemListWindow != null)
            {
                FirstChanceTrace.Note("item list refresh from " + caller);
            }
            if (itemListWindow == null)
            {
                return;
            }
            // Rows follow scene.Stacked order, and the list is presized to the stack count.
            // Stacked objects that are neither images nor items produce no row.
            var stacked = scene.Stacked;
            var entries = new List<WorldItemListEntry>(stacked.Count);
            foreach (IWorldStackedObject item in stacked)
            {
                // Image rows use a fixed kind label and fall back from the file name to
                // DisplayName. Item rows use an empty kind label and asset key and take their name
                // and glyph from WorldItemCatalog. Both kinds report effective lock state, and the
                // group name becomes empty when the group is not found.
                if (item is WorldImageState image)
                {
                    entries.Add(new WorldItemListEntry(
                        new WorldObjectRef(WorldObjectKind.Image, image.ObjectId),
                        "画像",
                        string.IsNullOrWhiteSpace(image.OriginalFileName) ? image.DisplayName : image.OriginalFileName,
                        "▧",
                        image.AssetKey,
                        image.IsVisible,
                        scene.IsEffectivelyLocked(image),
                        scene.FindGroup(image.GroupId)?.Name ?? ""));
                }
                else if (item is WorldItemState it)
                {
                    entries.Add(new WorldItemListEntry(
                        new WorldObjectRef(WorldObjectKind.Item, it.ItemId),
                        "",
                        WorldItemCatalog.DisplayName(it),
                        WorldItemCatalog.Glyph(it.Kind),
                        "",
                        it.IsVisible,
                        scene.IsEffectivelyLocked(it),
                        scene.FindGroup(it.GroupId)?.Name ?? ""));
                }
            }
            itemListWindow.Refresh(entries);
            // The selection is pushed again after every rebuild so the list highlight matches the
            // canvas selection.
            UpdateItemListSelection();
        }

        private void UpdateItemListSelection()
        {
            // Only Item and Image selections can be shown in the list; a selection of any other
            // kind clears the list highlight.
            itemListWindow?.SetSelection(selection.Kind is WorldObjectKind.Item or WorldObjectKind.Image
                ? selection
                : WorldObjectRef.None);
        }

        private void SelectStackedFromList(WorldObjectRef reference)
        {
            // A reference that no longer resolves in the scene, such as one from a stale list row,
            // is ignored.
            if (scene.FindStacked(reference) == null)
            {
                return;
            }
            // The preview selection is cleared first, so only the chosen object shows as selected
            // once the overlay and canvas redraw.
            previewSelection = WorldObjectRef.None;
            SetSingleStackedSelection(reference);
            RefreshSelectionOverlay();
            SceneCanvas?.Invalidate();
        }

        private void ShowStackedMenuFromList(WorldObjectRef reference, int screenX, int screenY)
        {
            if (scene.FindStacked(reference) == null)
            {
                return;
            }
            // The object is selected before the menu is built so the menu's actions apply to the
            // current selection.
            SelectStackedFromList(reference);
            ShowContextMenu(BuildObjectMenuActions(reference, Array.Empty<WorldObjectRef>(),
                true, true, true, false), screenX, screenY);
        }

        private void ReorderStackedFromList(WorldObjectRef reference, int indexFromTop)
        {
            // The list counts rows from the top, while the stack index counts from the bottom. For
            // example, with 5 stacked objects, indexFromTop 0 becomes 4 and indexFromTop 4 becomes
            // 0.
            MoveStackedTo(reference, scene.Stacked.Count - 1 - indexFromTop);
        }

        private void SetStackedVisibility(WorldObjectRef reference, bool visible)
        {
            // References of any other kind are dropped; valid ones are wrapped in a one-element
            // array for the batch overload.
            if (reference.Kind is WorldObjectKind.Item or WorldObjectKind.Image)
            {
                SetStackedVisibility(new[] { reference }, visible);
            }
        }

        /// <summary>
        /// The item and image toggle entry points share one implementation that acts on the whole
        /// current selection.
        /// </summary>
        private void ToggleSelectedItemVisibility()
        {
            ToggleSelectionVisibility();
        }

        private void ToggleSelectedImageVisibility()
        {
            ToggleSelectionVisibility();
        }

        private void SetImageVisibility(string objectId, bool visible)
        {
            // The image list reports only an object id, so it is wrapped as an Image reference
            // before joining the stacked path.
            SetStackedVisibility(new WorldObjectRef(WorldObjectKind.Image, objectId), visible);
        }


        /// <summary>
        /// Editing-mode check comes first, then the SNS check for uploads, then registration, then
        /// scene mutation. Only after the scene is mutated are the operation submitted and the
        /// cloud state marked dirty.
        /// </summary>
        private async Task ApplyBackgroundAsync(WorldBackgroundChoice choice)
        {
            if (!RequireEditingMode("背景変更"))
            {
                return;
            }
            // An upload is needed only for an image choice that has a local asset path but no
            // BackgroundId yet, which is the same condition UploadBackgroundChoiceAsync uses to
            // decide on registration.
            var upload = choice.Mode == WorldBackgroundMode.Image &&
                         !string.IsNullOrWhiteSpace(choice.AssetPath) &&
                         string.IsNullOrWhiteSpace(choice.BackgroundId);
            // If the SNS requirement fails, the method returns before anything in the scene
            // changes.
            if (upload && !await EnsureWorldSnsAsync(WorldSnsAction.UploadImage)) { return; }
            try
            {
                // A null result from registration aborts the change. Otherwise the returned
                // choice, which may now carry a BackgroundId, replaces the original.
                if (await UploadBackgroundChoiceAsync(choice) is not { } uploaded)
                {
                    return;
                }
                choice = uploaded;
                if (choice.Mode == WorldBackgroundMode.Image)
                {
                    // A local asset is loaded before any background field is written. If loading
                    // fails, the status and a failure report are shown, with a fallback message
                    // when the asset loader recorded no reason, and the old background stays
                    // intact.
                    if (!string.IsNullOrEmpty(choice.AssetPath))
                    {
                        var bitmap = await assets.LoadAsync(choice.AssetPath, lifetime.Token);
                        if (bitmap == null)
                        {
                            cloudStatus = "背景を読み込めませんでした";
                            UpdateStatus();
                            ReportImageLoadFailure("背景画像", choice.AssetPath,
                                assets.LastLoadFailure(choice.AssetPath) ?? "描画の準備ができていません。少し待ってからもう一度選んでください",
                                true);
                            return;
                        }
                        scene.Background.Mode = WorldBackgroundMode.Image;
                        scene.Background.BackgroundId = choice.BackgroundId;
                        scene.Background.AssetReference = choice.AssetReference;
                        scene.Background.AssetKey = choice.AssetPath;
                    }
                    else
                    {
                        // Without a local path, the key is cleared and the image is fetched
                        // through the remote id and reference.
                        scene.Background.Mode = WorldBackgroundMode.Image;
                        scene.Background.BackgroundId = choice.BackgroundId;
                        scene.Background.AssetReference = choice.AssetReference;
                        scene.Background.AssetKey = "";
                        await LoadRemoteBackgroundAsync(choice.BackgroundId, choice.AssetReference);
                    }
                }
                else
                {
                    // Switching to a color clears every image identifier so stale references are
                    // not saved with a color background.
                    scene.Background.Mode = WorldBackgroundMode.Color;
                    scene.Background.Color = choice.Color;
                    scene.Background.AssetKey = "";
                    scene.Background.BackgroundId = "";
                    scene.Background.AssetReference = "";
                }
                // The display name is set for both modes after the branch. The operation is built
                // only after all scene fields are set.
                scene.Background.DisplayName = choice.Name;
                UpdateStatus();
                SceneCanvas.Invalidate();
                WorldController.Instance.SubmitCommittedOperation(BuildBackgroundOperation());
                MarkCloudDirty();
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                cloudStatus = "背景を登録できませんでした";
                UpdateStatus();
                await ReportUploadFailureAsync("背景", "背景を登録できませんでした", error);
            }
        }

        private async Task<WorldBackgroundChoice?> UploadBackgroundChoiceAsync(WorldBackgroundChoice choice)
        {
            // Choices that need no registration pass through unchanged: color mode, an image
            // without a local path, or an image that already has a BackgroundId.
            if (choice.Mode != WorldBackgroundMode.Image || string.IsNullOrWhiteSpace(choice.AssetPath) ||
                !string.IsNullOrWhiteSpace(choice.BackgroundId))
            {
                return choice;
            }
            // A missing name is filled from the file name without extension, for example a path
            // ending in sunset.png gives sunset. The with expression leaves the caller's record
            // unchanged.
            return await RegisterSharedBackgroundIfNeededAsync(string.IsNullOrWhiteSpace(choice.Name)
                ? choice with { Name = Path.GetFileNameWithoutExtension(choice.AssetPath) } : choice);
        }

        private void DeleteSelectedImage()
        {
            if (!RequireEditingMode("削除"))
            {
                return;
            }
            // Only an image selection is deleted here; any other selection kind leaves the scene
            // untouched.
            if (selection.Kind != WorldObjectKind.Image)
            {
                return;
            }
            // The id is captured because the selection is reset before the remove operation is
            // built.
            var removedImageId = selection.Id;
            // Every image with the selected id is removed, and the stacked view is invalidated
            // because scene.Images was edited directly.
            scene.Images.RemoveAll(image => image.ObjectId == selection.Id);
            scene.InvalidateStacked();
            selection = WorldObjectRef.None;
            RefreshSelectionOverlay();
            UpdateStatus();
            SceneCanvas.Invalidate();
            RefreshImageListWindow();
            WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.ObjectRemove,
                ObjectId = removedImageId,
            });
            MarkCloudDirty();
        }

        /// <summary>
        /// Only the world owner records history. Observation is skipped while replayingUndo is set
        /// so replayed steps are not recorded as new edits.
        /// </summary>
        internal void ObserveLocalCommittedOperation(WorldSyncOperation operation)
        {
            if (!WorldController.Instance.IsLocalWorldOwner || replayingUndo)
            {
                return;
            }
            undoManager.Observe(operation);
        }

        /// <summary>
        /// Remote operations follow the same rule as local ones, so the owner's history also covers
        /// edits committed by other members.
        /// </summary>
        private void ObserveRemoteCommittedOperation(WorldSyncOperation operation)
        {
            if (!WorldController.Instance.IsLocalWorldOwner || replayingUndo)
            {
                return;
            }
            undoManager.Observe(operation);
        }

        /// <summary>
        /// History is cleared and restarted from a snapshot of the current scene.
        /// </summary>
        private void ResetUndoHistory()
        {
            undoManager.Reset(CaptureSyncSnapshot());
        }

        /// <summary>
        /// Disposing the returned handle ends the transaction; operations observed inside the using
        /// block belong to one entry with this description.
        /// </summary>
        private IDisposable BeginUndoTransaction(string description)
        {
            return undoManager.BeginTransaction(description);
        }

        /// <summary>
        /// Builds the menu label with the shortcut after a tab. With no entry it gives just the
        /// verb, and otherwise it adds the author name and the entry description.
        /// </summary>
        private string UndoMenuText(bool redo)
        {
            var entry = redo ? undoManager.NextRedo : undoManager.NextUndo;
            var verb = redo ? "やり直す" : "元に戻す";
            var shortcut = redo ? "Ctrl+Y" : "Ctrl+Z";
            return entry is null
                ? $"{verb}\t{shortcut}"
                : $"{verb}: {UndoAuthorName(entry.AuthorUserId)}の{entry.Description}\t{shortcut}";
        }

        /// <summary>
        /// A blank id yields an unknown-member label. An avatar with a matching id (ordinal
        /// comparison) and a non-blank name yields that name. In every other case the raw user id
        /// is returned.
        /// </summary>
        private string UndoAuthorName(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                return "不明なメンバー";
            }
            var avatar = scene.Avatars.Find(entry => string.Equals(entry.UserId, userId, StringComparison.Ordinal));
            return avatar != null && !string.IsNullOrWhiteSpace(avatar.Name)
                ? avatar.Name
                : userId;
        }

        private void UndoLastEdit()
        {
            ReplayHistory(false);
        }

        private void RedoLastEdit()
        {
            ReplayHistory(true);
        }

        /// <summary>
        /// Any pending nudge burst is committed before history is read, so it becomes its own entry
        /// instead of being lost or replayed out of order. Non-owners get a toast and no replay.
        /// </summary>
        private void ReplayHistory(bool redo)
        {
            if (!RequireEditingMode(redo ? "やり直し" : "元に戻す操作"))
            {
                return;
            }
            CommitNudgeBurst();
            if (!WorldController.Instance.IsLocalWorldOwner)
            {
                ShowWorldToast("Undo／Redo はワールドのオーナーが行います", ToastLevel.Info);
                return;
            }
            if (!(redo ? undoManager.TryRedo(out var entry) : undoManager.TryUndo(out entry)))
            {
                return;
            }

            // Redo applies the entry's forward steps and undo applies its reverse steps, in the
            // order stored.
            var steps = redo ? entry.ForwardSteps : entry.ReverseSteps;
            // The flag stops the Observe methods from recording the replayed steps; the finally
            // block clears it on every exit, including the mismatch return.
            replayingUndo = true;
            try
            {
                foreach (var step in steps)
                {
                    // At the first step that does not apply, history is reset from the current
                    // scene and replay stops. Steps applied before it have already been submitted
                    // and stay in effect.
                    if (!ApplySyncOperation(step, false))
                    {
                        AppLog.Warn("World", $"undo replay mismatch at {step.Kind} ({entry.Description})");
                        ResetUndoHistory();
                        ShowWorldToast("履歴と現在のシーンが一致しないため、Undo／Redo 履歴をリセットしました", ToastLevel.Warning);
                        return;
                    }
                    WorldController.Instance.SubmitCommittedOperation(step);
                }
                MarkCloudDirty();
                var author = UndoAuthorName(entry.AuthorUserId);
                ShowWorldToast($"{author}の{entry.Description}を{(redo ? "やり直しました" : "元に戻しました")}", ToastLevel.Info);
            }
            finally
            {
                replayingUndo = false;
            }
        }

        // The stage (clamp bounds) always remains world space. When the host allows zoom, each client
        // applies its own view. Otherwise every viewport collapses to identity.
        private bool IsViewZoomAllowed => scene.Settings.AllowViewZoom || TestViewSettingsOverride is not null;
        /// <summary>
        /// The placement area and view bounds are recomputed from the current settings on each
        /// access, so a canvas or zoom-permission change takes effect immediately.
        /// </summary>
        private WorldPlacementArea PlacementArea => new WorldPlacementArea(IsViewZoomAllowed, StageCanvas);
        private WorldCanvasSize StageCanvas => scene.Settings.Canvas.Resolved;
        private WorldViewBounds ViewBounds => WorldViewBounds.For(PlacementArea);
        private WorldViewSettings CurrentViewSettings()
        {
            // A test override, when present, takes precedence over the scene's stored view
            // settings.
            return TestViewSettingsOverride ?? WorldViewSettings.Of(scene.Settings);
        }

        /// <summary>
        /// Reads an override only in a test instance. The value is comma-separated with trimmed
        /// parts: mode, then optional parallax and zoom. A missing or unparseable number defaults
        /// to 1, so a value with a mode and 0.5 gives parallax 0.5 and zoom 1. Numbers use the
        /// invariant culture, so a dot is the decimal separator on every locale. Any exception,
        /// including a mode that ParseMode rejects, is logged and yields no override.
        /// </summary>
        private static WorldViewSettings? ParseTestViewSettingsOverride()
        {
            try
            {
                if (!StartupOptions.IsTestInstance)
                {
                    return null;
                }
                var raw = Environment.GetEnvironmentVariable("CALLETRO_TEST_WORLD_VIEW_ZOOM");
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return null;
                }
                var parts = raw.Split(',', StringSplitOptions.TrimEntries);
                var mode = WorldViewSettings.ParseMode(parts[0]);
                var parallax = parts.Length > 1 &&
                               double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture, out var parsedParallax)
                    ? parsedParallax : 1;
                var zoom = parts.Length > 2 &&
                           double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out var parsedZoom)
                    ? parsedZoom : 1;
                var resolved = new WorldViewSettings(
                    true,
                    mode,
                    parallax,
                    zoom).Normalize();
                AppLog.Info("World", $"test view zoom override: {resolved}");
                return resolved;
            }
            catch (Exception error)
            {
                AppLog.Warn("World", "test view zoom override ignored", error);
                return null;
            }
        }

        /// <summary>
        /// Maps the stored world-detail view fields to view settings through
        /// WorldViewSettings.FromStorage.
        /// </summary>
        private static WorldViewSettings DetailViewSettings(CloudApiClient.WorldDetail detail)
        {
            return WorldViewSettings.FromStorage(
                detail.AllowViewZoom,
                detail.BackgroundViewMode,
                detail.BackgroundParallax,
                detail.BackgroundViewZoom);
        }

        /// <summary>
        /// The stored size is used only when both dimensions are present and acceptable; otherwise
        /// the canvas falls back to WorldCanvasSize.Landscape.
        /// </summary>
        private static WorldCanvasSize DetailCanvas(CloudApiClient.WorldDetail detail)
        {
            return detail.CanvasWidth.HasValue && detail.CanvasHeight.HasValue &&
                   WorldCanvasRules.IsAcceptableCanvas(detail.CanvasWidth.Value, detail.CanvasHeight.Value)
                ? new WorldCanvasSize(detail.CanvasWidth.Value, detail.CanvasHeight.Value)
                : WorldCanvasSize.Landscape;
        }

        /// <summary>
        /// Picks the first acceptable short side for the resolved canvas: the saved
        /// OutputShortSide, then OutputHeight, then 1080.
        /// </summary>
        private static int DetailShortSide(CloudApiClient.WorldDetail detail)
        {
            var canvas = DetailCanvas(detail);
            if (detail.OutputShortSide is { } saved && WorldCanvasRules.IsAcceptableShortSide(canvas, saved))
            {
                return saved;
            }
            return WorldCanvasRules.IsAcceptableShortSide(canvas, detail.OutputHeight)
                ? detail.OutputHeight
                : 1080;
        }

        private static void ApplyDetailCanvas(WorldSettingsState settings, CloudApiClient.WorldDetail detail)
        {
            settings.Canvas = DetailCanvas(detail);
            settings.OutputShortSide = DetailShortSide(detail);
        }

        /// <summary>
        /// When zoom is not allowed, the identity view is used but the stored viewState is kept.
        /// </summary>
        private WorldViewState EffectiveViewState => IsViewZoomAllowed ? viewState : WorldViewState.IdentityFor(StageCanvas);

        private bool IsViewZoomed => IsViewZoomAllowed && !viewState.IsIdentityFor(StageCanvas);

        /// <summary>
        /// Without a scene canvas a default viewport is returned; otherwise the frame is composed
        /// with the effective view state and bounds.
        /// </summary>
        private WorldViewport CurrentViewport()
        {
            return SceneCanvas is null
                ? default
                : CurrentViewFrame().Compose(EffectiveViewState, ViewBounds);
        }

        /// <summary>
        /// Reflection to output requires both host permission for zoom and the local client
        /// setting.
        /// </summary>
        private bool IsViewReflectedToOutput => IsViewZoomAllowed &&
                                                AppSetting.Instance.worldClientSetting.spoutReflectViewZoom;

        /// <summary>
        /// The output frame is built from the control size and the stage canvas, and the window
        /// frame from the control size alone. Without a canvas the default frame is returned, which
        /// callers check through IsUsable.
        /// </summary>
        private WorldViewFrame CurrentViewFrame()
        {
            if (SceneCanvas is null)
            {
                return default;
            }
            var width = SceneCanvas.ActualWidth;
            var height = SceneCanvas.ActualHeight;
            return IsViewReflectedToOutput
                ? WorldViewFrame.Output(width, height, StageCanvas)
                : WorldViewFrame.Window(width, height);
        }

        /// <summary>
        /// The proposed state is clamped to the frame space and bounds. An unchanged result returns
        /// early so nothing is invalidated needlessly.
        /// </summary>
        private void SetViewState(WorldViewState next)
        {
            var viewFrame = CurrentViewFrame();
            if (!viewFrame.IsUsable)
            {
                return;
            }

            next = WorldViewZoom.Clamp(next, viewFrame.SpaceWidth, viewFrame.SpaceHeight, ViewBounds);
            if (next == viewState)
            {
                return;
            }
            viewState = next;
            MarkViewTransformChanged();
        }

        /// <summary>
        /// A new stage size resets the view to identity for that size. The window fit is queued on
        /// the dispatcher so it runs after the current work.
        /// </summary>
        private void OnCanvasChanged()
        {
            viewState = WorldViewState.IdentityFor(StageCanvas);
            MarkViewTransformChanged();
            DispatcherQueue?.TryEnqueue(FitWindowToCanvasShape);
        }

        /// <summary>
        /// Sets all three overlay dirty flags; viewOverlayDirty is consumed by TickViewZoom, and
        /// the canvas is invalidated to redraw.
        /// </summary>
        private void MarkViewTransformChanged()
        {
            viewOverlayDirty = true;
            selectionOverlayDirty = true;
            snapGuideOverlayDirty = true;
            SceneCanvas?.Invalidate();
        }

        /// <summary>
        /// Runs each tick. It drops a zoom left over after the host disallowed it, and it reclamps
        /// when output reflection toggles because the filled space changed. It then does the
        /// overlay clip and refresh work once per dirty mark.
        /// </summary>
        private void TickViewZoom()
        {
            if (!IsViewZoomAllowed && !viewState.IsIdentityFor(StageCanvas))
            {
                viewState = WorldViewState.IdentityFor(StageCanvas);
                EndViewPanState();
                MarkViewTransformChanged();
            }
            var reflected = IsViewReflectedToOutput;
            if (reflected != lastViewReflected)
            {
                lastViewReflected = reflected;
                ReclampViewForResize();
            }
            if (!viewOverlayDirty)
            {
                return;
            }
            // The flag is cleared before the refresh calls, so a change marked during them is
            // picked up on the next tick.
            viewOverlayDirty = false;
            ApplyViewOverlayClip();
            RefreshLayoutOverlay();
            RefreshItemInteractionOverlay();
            UpdateStatus();
        }

        // The space being filled (the window, or the output area) changed. Re-clamp an existing
        // zoom pan against the new space so the frame stays covered.
        private void ReclampViewForResize()
        {
            var viewFrame = CurrentViewFrame();
            if (!viewFrame.IsUsable)
            {
                return;
            }
            // Overlays are marked dirty even at identity so they redraw for the new space; only a
            // non-identity view needs reclamping.
            MarkViewTransformChanged();
            if (viewState.IsIdentityFor(StageCanvas))
            {
                return;
            }
            viewState = WorldViewZoom.Clamp(viewState, viewFrame.SpaceWidth, viewFrame.SpaceHeight, ViewBounds);
        }

        // Zoom about a client point, keeping the world point under it fixed.
        private void ZoomViewAt(Windows.Foundation.Point client, double factor)
        {
            // The client point is converted into frame space before zooming, and the result still
            // goes through SetViewState clamping.
            if (!IsViewZoomAllowed)
            {
                return;
            }
            var viewFrame = CurrentViewFrame();
            if (!viewFrame.IsUsable)
            {
                return;
            }
            SetViewState(WorldViewZoom.ZoomAt(viewState, viewFrame.SpaceWidth, viewFrame.SpaceHeight,
                viewFrame.ToSpaceX(client.X), viewFrame.ToSpaceY(client.Y), factor, ViewBounds));
        }

        private void ZoomViewAtCenter(double factor)
        {
            var viewFrame = CurrentViewFrame();
            if (!viewFrame.IsUsable)
            {
                return;
            }
            // The center is taken from the frame's client rect, which in output reflection is the
            // output area rather than the whole control.
            var rect = viewFrame.ClientRect;
            ZoomViewAt(new Windows.Foundation.Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2), factor);
        }

        // Pan in window pixels (wheel or drag); converted to space pixels internally.
        private void PanView(double deltaClientX, double deltaClientY)
        {
            var viewFrame = CurrentViewFrame();
            if (!viewFrame.IsUsable)
            {
                return;
            }
            // Client deltas are divided by the frame scale; for example, a 100-pixel drag at scale
            // 2 pans 50 space pixels.
            SetViewState(WorldViewZoom.PanBy(viewState, viewFrame.SpaceWidth, viewFrame.SpaceHeight,
                deltaClientX / viewFrame.Scale, deltaClientY / viewFrame.Scale, ViewBounds));
        }

        // When the view is reflected to the output, hard-mask the overlay canvases to the output frame
        // so no selection/toolbar/guide chrome spills outside it. Otherwise no clip is applied.
        private void ApplyViewOverlayClip()
        {
            // The clip is set only when the view is reflected and the frame is usable; a null clip
            // removes any earlier clip. Each overlay is checked for null, and any failure is only
            // logged.
            try
            {
                Windows.Foundation.Rect? clip = null;
                var viewFrame = CurrentViewFrame();
                if (IsViewReflectedToOutput && viewFrame.IsUsable)
                {
                    var rect = viewFrame.ClientRect;
                    clip = new Windows.Foundation.Rect(rect.X, rect.Y, rect.Width, rect.Height);
                }
                if (LayoutGuideOverlay != null)
                {
                    LayoutGuideOverlay.Clip = MakeClip(clip);
                }
                if (EditorOverlay != null)
                {
                    EditorOverlay.Clip = MakeClip(clip);
                }
                if (ItemInteractionOverlay != null)
                {
                    ItemInteractionOverlay.Clip = MakeClip(clip);
                }
            }
            catch (Exception error)
            {
                AppLog.Warn("World", "view overlay clip failed", error);
            }
        }

        private static Microsoft.UI.Xaml.Media.RectangleGeometry MakeClip(Windows.Foundation.Rect? rect)
        {
            // No rectangle gives a null geometry, which leaves the element unclipped.
            return rect is { } r ? new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = r } : null;
        }

        /// <summary>
        /// Returns the count of objects still outside the stage on every path. In read-only mode
        /// nothing moves and the current count is returned.
        /// </summary>
        private int MoveObjectsIntoStage()
        {
            if (!RequireEditingMode("配置変更"))
            {
                return WorldEditCommands.CountOutsideStage(scene);
            }
            // The pending nudge is committed first so it is not merged into this entry; all moves
            // then share one undo transaction.
            CommitNudgeBurst();
            List<WorldSyncOperation> operations;
            int skippedLocked;
            try
            {
                using (BeginUndoTransaction("枠内に戻す"))
                {
                    operations = WorldEditCommands.MoveIntoStage(scene, out skippedLocked);
                    foreach (var operation in operations)
                    {
                        WorldController.Instance.SubmitCommittedOperation(operation);
                    }
                }
            }
            catch (Exception error)
            {
                AppLog.Warn("World", "move into stage failed", error);
                RecordWorldException("枠内に戻す", error);
                return WorldEditCommands.CountOutsideStage(scene);
            }
            if (operations.Count > 0)
            {
                MarkCloudDirty();
            }
            // Locked objects are left in place and only counted, and the toast reports how many
            // were skipped.
            if (skippedLocked > 0)
            {
                ShowWorldToast($"ロック中の {skippedLocked} 個は動かしませんでした", ToastLevel.Info);
            }
            RefreshSelectionOverlay();
            SceneCanvas?.Invalidate();
            return WorldEditCommands.CountOutsideStage(scene);
        }

        /// <summary>
        /// The setting is saved only when it actually changes. TickViewZoom then sees the new
        /// reflection state and reclamps the view.
        /// </summary>
        internal void SetSpoutReflectViewZoom(bool enabled)
        {
            var settings = AppSetting.Instance.worldClientSetting;
            if (settings.spoutReflectViewZoom == enabled)
            {
                return;
            }
            settings.spoutReflectViewZoom = enabled;
            AppSetting.Instance.Save();
            MarkViewTransformChanged();
        }

        /// <summary>
        /// Does nothing when already at identity, so no redundant overlay refresh occurs.
        /// </summary>
        private void ResetView()
        {
            if (viewState.IsIdentityFor(StageCanvas))
            {
                return;
            }
            viewState = WorldViewState.IdentityFor(StageCanvas);
            MarkViewTransformChanged();
        }

        private bool IsInsideViewFrame(Windows.Foundation.Point client)
        {
            // NaN or infinite coordinates are rejected before the frame containment test.
            return double.IsFinite(client.X) &&
                   double.IsFinite(client.Y) &&
                   CurrentViewFrame().Contains(client.X, client.Y);
        }

        // ----------------------------------------------------------------- input

        private bool TryHandleViewWheel(Microsoft.UI.Input.PointerPoint point, bool itemConsumesWheel)
        {
            // Returns true when the wheel was used by the view. A horizontal wheel pans by half
            // its delta, negated, so a delta of 120 pans -60 client pixels. It yields to an item
            // that uses the wheel unless Ctrl is held.
            if (!IsViewZoomAllowed)
            {
                return false;
            }
            var delta = point.Properties.MouseWheelDelta;
            if (delta == 0)
            {
                return false;
            }
            if (point.Properties.IsHorizontalMouseWheel)
            {
                if (itemConsumesWheel && !IsControlKeyDown())
                {
                    return false;
                }
                PanView(-delta / 2.0, 0);
                return true;
            }
            // Vertical wheel routing is decided by WorldViewInputPolicy. A zoom uses 1.15 per
            // 120-unit notch, so a delta of 120 gives 1.15 and a delta of -120 gives about 0.87.
            if (WorldViewInputPolicy.RouteWheel(true, IsControlKeyDown(), itemConsumesWheel) != WorldWheelRoute.ViewZoom)
            {
                return false;
            }
            ZoomViewAt(point.Position, Math.Pow(1.15, delta / 120.0));
            return true;
        }

        // Objects whose own wheel gesture wins over the view.
        private bool WheelConsumedBy(WorldObjectRef hit)
        {
            // An avatar wins the wheel when it can be edited and has a rect. A cheers item wins
            // only when a local user id exists. Voice graph, picture and browser items always win,
            // and commenters win only in List mode.
            return hit.Kind == WorldObjectKind.Avatar
                ? CanEdit(hit) && scene.TryGetRect(hit, out _)
                : hit.Kind == WorldObjectKind.Item && scene.FindStacked(hit) is WorldItemState consumed && (
                       consumed is WorldCheersItemState && LocalWorldUserId().Length > 0 ||
                       consumed is WorldVoiceGraphItemState or WorldPictureItemState or WorldBrowserItemState ||
                       consumed is WorldYouTubeCommentersItemState commenters && commenters.Mode == YouTubeCommentersMode.List);
        }

        // Middle button starts a scene drag only with zoom on and not over a picture or voice graph.
        private bool TryBeginMiddleViewPan(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e, Microsoft.UI.Input.PointerPoint current)
        {
            // Only a middle press without the left button is considered.
            if (!IsViewZoomAllowed || !current.Properties.IsMiddleButtonPressed ||
                current.Properties.IsLeftButtonPressed)
            {
                return false;
            }
            // A failed client-to-world conversion counts as not being over a picture or voice
            // graph.
            var overConsumingItem = TryClientToWorld(current.Position, out var world) &&
                                    (FindPictureAt(world) is not null || FindVoiceGraphAt(world) is not null);
            if (WorldViewInputPolicy.RouteMiddlePress(IsViewZoomAllowed, overConsumingItem) != WorldMiddlePressRoute.ViewPan)
            {
                return false;
            }

            var now = Environment.TickCount64;
            // A double middle click resets the view, and the stored time is zeroed so a third
            // click does not count as another double.
            if (WorldViewInputPolicy.IsDoubleMiddleClick(
                    lastMiddlePressMs, lastMiddlePressPoint.X, lastMiddlePressPoint.Y,
                    now, current.Position.X, current.Position.Y))
            {
                lastMiddlePressMs = 0;
                ResetView();
                e.Handled = true;
                return true;
            }
            // Time and position are stored for the next double-click check before the drag pan
            // starts.
            lastMiddlePressMs = now;
            lastMiddlePressPoint = current.Position;

            BeginViewPan(e.Pointer, current.Position);
            e.Handled = true;
            return true;
        }

        private void BeginViewPan(Microsoft.UI.Xaml.Input.Pointer pointer, Windows.Foundation.Point start)
        {
            viewPanning = true;
            viewPanPointerId = pointer.PointerId;
            viewPanLast = start;
            // Records whether pointer capture succeeded; panning proceeds even when capture fails.
            viewPanHasCapture = SceneCanvas.CapturePointer(pointer);
        }

        // Record the pointer and the point where Ctrl was pressed.
        private void NoteCtrlPress(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e, Windows.Foundation.Point client)
        {
            if (!IsViewZoomAllowed)
            {
                return;
            }
            // Recorded only with zoom allowed, since these fields serve only the ctrl-drag view
            // pan.
            ctrlPanPointerId = e.Pointer.PointerId;
            ctrlPanStart = client;
        }

        // Ctrl+press on an item is deferred: if the user ctrl+drags away, that is a view pan (the view
        // follows live); if they ctrl+release without moving, it opens the clicked object's settings.
        private bool TryDeferCtrlPress(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e, Windows.Foundation.Point client, WorldPoint world)
        {
            if (!IsViewZoomAllowed)
            {
                return false;
            }
            // Rotation and resize handles keep their normal handling even with Ctrl held.
            if (HitRotationHandle(world) || HitResizeCorner(world) != WorldResizeCorner.None)
            {
                return false;
            }
            SceneCanvas.Focus(Microsoft.UI.Xaml.FocusState.Pointer);
            // The target is resolved now but acted on at release. Manipulation state is cleared so
            // the press cannot start an object drag.
            ctrlClickTarget = ResolveInteractionTarget(world);
            ctrlClickDeferred = true;
            manipulating = false;
            activeObject = WorldObjectRef.None;
            resizeCorner = WorldResizeCorner.None;
            NoteCtrlPress(e, client);
            e.Handled = true;
            return true;
        }
    }
}
