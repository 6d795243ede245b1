/*
 * Manages display groups of stacked scene objects and routes pointer input on the scene canvas.
 * Each group command changes the local scene model, submits a committed sync operation through
 * WorldController, and then runs FinishGroupEdit to mark the cloud save dirty and redraw. Pointer
 * handling shares one set of fields: selection, multiSelection, activeObject, manipulating,
 * resizeCorner, rotatingSelection, pointerStart and manipulationPointerId. A press sets these
 * fields, and later moves read them to rotate, resize or move the active object and to send
 * throttled previews. Mouse moves also update the local user's synced cursor, with its own
 * throttle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System.Display;
using Windows.UI;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using WinRT;

namespace PribeZa
{
    public sealed partial class LSSS_World : Window
    {
        /// <summary>
        /// The first entry creates a group from the current selection and is enabled only with at
        /// least two selected stacked objects and group-management rights. One submenu per group
        /// follows, ordered by SortOrder.
        /// </summary>
        private IReadOnlyList<MenuAction> BuildDisplayGroupMenu()
        {
            var actions = new List<MenuAction>
            {
                new("選択中を新規グループに...", SelectedStackedReferences().Count >= 2 && CanManageGroups(), PromptCreateGroup),
            };
            foreach (WorldDisplayGroupState group in scene.Groups.OrderBy(x => x.SortOrder))
            {
                int count = scene.Stacked.Count(x => x.GroupId == group.GroupId);
                // Hotkey 0 means no shortcut, so the label gets no suffix. A group named A with 3
                // members and Hotkey 2 is labelled "A (3)  Ctrl+2".
                string hotkey = group.Hotkey == 0 ? "" : $"  Ctrl+{group.Hotkey}";
                // The fourth argument is true only for the first group added, because at that
                // point the list still holds just the create entry.
                actions.Add(new MenuAction($"{group.Name} ({count}){hotkey}", true, null, actions.Count == 1, BuildDisplayGroupActions(group)));
            }
            // With no groups, a single disabled placeholder entry is added.
            if (scene.Groups.Count == 0)
                actions.Add(new MenuAction("グループはありません", false, null, true));
            return actions;
        }

        /// <summary>
        /// The visibility entry needs only world ownership, so it stays enabled in broadcast mode.
        /// Lock, shortcut, rename and remove need CanManageGroups. The toggle reads group.IsVisible
        /// inside the lambda, so it uses the value current when the entry is invoked.
        /// </summary>
        private IReadOnlyList<MenuAction> BuildDisplayGroupActions(WorldDisplayGroupState group)
        {
            return new[]
            {
                new MenuAction("メンバーを複数選択", true, () => SelectDisplayGroup(group.GroupId)),
                new MenuAction("表示", WorldController.Instance.IsLocalWorldOwner,
                    () => SetGroupVisibility(group.GroupId, !group.IsVisible), true, null, null, null, null, false,
                    group.IsVisible ? MenuCheck.On : MenuCheck.Off),
                new MenuAction("ロック", CanManageGroups(),
                    () => ToggleGroupLock(group.GroupId), false, null, null, null, null, false,
                    group.IsLocked ? MenuCheck.On : MenuCheck.Off),
                new MenuAction("ショートカット", CanManageGroups(), null, false, BuildGroupHotkeyActions(group)),
                new MenuAction("名前変更...", CanManageGroups(), () => PromptRenameGroup(group.GroupId), true),
                new MenuAction("グループ解除", CanManageGroups(), () => RemoveDisplayGroup(group.GroupId)),
            };
        }

        /// <summary>
        /// Builds a radio list of "none" plus Ctrl+1 to Ctrl+9, with the group's current hotkey
        /// shown as the checked item.
        /// </summary>
        private IReadOnlyList<MenuAction> BuildGroupHotkeyActions(WorldDisplayGroupState group)
        {
            var actions = new List<MenuAction>
            {
                new("なし", true, () => SetGroupHotkey(group.GroupId, 0), false, null, null, null, null, false,
                    group.Hotkey == 0 ? MenuCheck.RadioOn : MenuCheck.RadioOff),
            };
            for (int number = 1; number <= 9; number++)
            {
                // The for-loop variable is a single variable shared by all iterations. Copying it
                // gives each closure its own value; without the copy, every entry would see 10.
                int hotkey = number;
                actions.Add(new MenuAction($"Ctrl+{number}", true, () => SetGroupHotkey(group.GroupId, hotkey), false, null, null, null, null, false,
                    group.Hotkey == number ? MenuCheck.RadioOn : MenuCheck.RadioOff));
            }
            return actions;
        }

        /// <summary>
        /// Group commands need the local user to be the world owner and broadcast mode to be off.
        /// </summary>
        private bool CanManageGroups() => !isBroadcastMode && WorldController.Instance.IsLocalWorldOwner;

        /// <summary>
        /// A single selection, or none, only needs CanEdit on the active object. A multi-selection
        /// is rejected if any member is locked.
        /// </summary>
        private bool CanEditSelection(WorldObjectRef active)
        {
            if (!CanEdit(active))
                return false;
            return multiSelection.Count <= 1
                || multiSelection.All(reference => !IsLocked(reference));
        }

        private void PromptCreateGroup()
        {
            // The checks are repeated here because the menu entry may have been built before the
            // selection or the mode changed.
            if (!CanManageGroups() || SelectedStackedReferences().Count < 2)
                return;
            // The default name is numbered one past the current group count, so with 2 groups it
            // ends in 3.
            OpenGroupNamePrompt($"グループ {scene.Groups.Count + 1}", "表示グループを作成", "グループ名", CreateDisplayGroup);
        }

        private void PromptRenameGroup(string groupId)
        {
            WorldDisplayGroupState group = scene.FindGroup(groupId);
            if (group is null || !CanManageGroups())
                return;
            OpenGroupNamePrompt(group.Name, "表示グループ名を変更", "新しいグループ名", name => RenameDisplayGroup(groupId, name));
        }

        /// <summary>
        /// Only one name window exists at a time. If one is already open, it is brought to the
        /// front and this request, including its apply callback, is dropped.
        /// </summary>
        private void OpenGroupNamePrompt(string current, string title, string prompt, Action<string> apply)
        {
            if (groupNameWindow != null)
            {
                groupNameWindow.Activate();
                return;
            }
            var window = new WorldNameWindow(current, name =>
            {
                apply(name);
                return Task.CompletedTask;
            }, title, prompt, 64);
            // The closed handler clears the field only if it still refers to this window, so a
            // newer window stored in the field is not forgotten.
            WindowEventHooks.AddClosed(window, (_, _) =>
            {
                if (ReferenceEquals(groupNameWindow, window))
                    groupNameWindow = null;
            });
            groupNameWindow = window;
            window.Activate();
        }

        /// <summary>
        /// This runs when the name is confirmed, so the selection is read at that moment rather
        /// than when the prompt opened. It does nothing once 20 groups exist or when fewer than two
        /// objects are selected.
        /// </summary>
        private void CreateDisplayGroup(string name)
        {
            if (!CanManageGroups() || scene.Groups.Count >= 20)
                return;
            WorldObjectRef[] members = SelectedStackedReferences().ToArray();
            if (members.Length < 2)
                return;
            // The "N" format gives 32 hex digits without hyphens. SortOrder equal to the old count
            // places the new group last.
            var group = new WorldDisplayGroupState { GroupId = Guid.NewGuid().ToString("N"), Name = name, SortOrder = scene.Groups.Count };
            scene.Groups.Add(group);
            // The group operation is submitted before the member assignments, and both share one
            // undo transaction.
            using (BeginUndoTransaction("表示グループ「" + name + "」の作成"))
            {
                WorldController.Instance.SubmitCommittedOperation(BuildGroupOperation(group));
                AssignGroup(members, group.GroupId);
            }
            FinishGroupEdit();
        }

        /// <summary>
        /// The name is stored as given. The whole group state is resent through
        /// BuildGroupOperation.
        /// </summary>
        private void RenameDisplayGroup(string groupId, string name)
        {
            WorldDisplayGroupState group = scene.FindGroup(groupId);
            if (group is null || !CanManageGroups())
                return;
            group.Name = name;
            WorldController.Instance.SubmitCommittedOperation(BuildGroupOperation(group));
            FinishGroupEdit();
        }

        private void UngroupSelected()
        {
            if (!CanManageGroups())
                return;
            using (BeginUndoTransaction("選択中のグループからの解除"))
                AssignGroup(SelectedStackedReferences(), "");
            FinishGroupEdit();
        }

        /// <summary>
        /// The references are copied to an array first. Missing objects and objects already in the
        /// target group are skipped, so no redundant operations are sent. Image references produce
        /// ObjectGroup operations and every other kind produces ItemGroup.
        /// </summary>
        private void AssignGroup(IEnumerable<WorldObjectRef> references, string groupId)
        {
            foreach (WorldObjectRef reference in references.ToArray())
            {
                IWorldStackedObject target = FindStackedObject(reference);
                if (target is null || target.GroupId == groupId)
                    continue;
                target.GroupId = groupId;
                WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
                {
                    Kind = reference.Kind == WorldObjectKind.Image
                        ? WorldSyncOperationKind.ObjectGroup
                        : WorldSyncOperationKind.ItemGroup,
                    ObjectId = reference.Id,
                    GroupId = groupId,
                });
            }
        }

        /// <summary>
        /// Replaces the multi-selection with every stacked object in the group, without checking
        /// lock or visibility. The primary selection becomes the first member, or None for an empty
        /// group.
        /// </summary>
        private void SelectDisplayGroup(string groupId)
        {
            multiSelection.Clear();
            foreach (IWorldStackedObject target in scene.Stacked.Where(x => x.GroupId == groupId))
                multiSelection.Add(WorldSceneModel.ReferenceOf(target));
            selection = multiSelection.Count == 0 ? WorldObjectRef.None : multiSelection.First();
            RefreshSelectionOverlay();
            SceneCanvas?.Invalidate();
        }

        private void SetGroupVisibility(string groupId, bool visible)
        {
            WorldDisplayGroupState group = scene.FindGroup(groupId);
            // Setting the same visibility again returns early, so no redundant sync operation is
            // sent.
            if (group is null || !WorldController.Instance.IsLocalWorldOwner || group.IsVisible == visible)
                return;
            group.IsVisible = visible;
            WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.GroupVisibility,
                GroupId = groupId,
                IsVisible = visible,
            });
            // Hiding a group drops the multi-selection if any selected object belongs to it, so
            // hidden objects do not stay selected.
            if (!visible && multiSelection.Any(reference => FindStackedObject(reference)?.GroupId == groupId))
                ClearMultiSelection();
            FinishGroupEdit();
        }

        /// <summary>
        /// Maps the top-row digit keys 1 to 9 to hotkey numbers; other keys, numpad digits
        /// included, give 0. Control must be held, and its state is read from the current thread's
        /// keyboard source.
        /// </summary>
        private bool TryToggleGroupHotkey(Windows.System.VirtualKey key)
        {
            int number = key switch
            {
                Windows.System.VirtualKey.Number1 => 1,
                Windows.System.VirtualKey.Number2 => 2,
                Windows.System.VirtualKey.Number3 => 3,
                Windows.System.VirtualKey.Number4 => 4,
                Windows.System.VirtualKey.Number5 => 5,
                Windows.System.VirtualKey.Number6 => 6,
                Windows.System.VirtualKey.Number7 => 7,
                Windows.System.VirtualKey.Number8 => 8,
                Windows.System.VirtualKey.Number9 => 9,
                _ => 0,
            };
            if (number == 0 || Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(
                Windows.System.VirtualKey.Control).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down) == false)
                return false;
            // Find returns the first match. SetGroupHotkey clears duplicate nonzero hotkeys, so at
            // most one group should match.
            WorldDisplayGroupState group = scene.Groups.Find(x => x.Hotkey == number);
            if (group != null)
                SetGroupVisibility(group.GroupId, !group.IsVisible);
            // Returns true whenever a group owns the hotkey, even if SetGroupVisibility declines,
            // for example for a non-owner. The key press is therefore still reported as handled.
            return group != null;
        }

        private void ToggleGroupLock(string groupId)
        {
            WorldDisplayGroupState group = scene.FindGroup(groupId);
            if (group is null || !CanManageGroups())
                return;
            group.IsLocked = !group.IsLocked;
            WorldController.Instance.SubmitCommittedOperation(BuildGroupOperation(group));
            // Locking clears a multi-selection that contains group members, because
            // CanEditSelection rejects multi-selections with locked members.
            if (group.IsLocked && multiSelection.Any(reference => FindStackedObject(reference)?.GroupId == groupId))
                ClearMultiSelection();
            FinishGroupEdit();
        }

        private void SetGroupHotkey(string groupId, int hotkey)
        {
            WorldDisplayGroupState group = scene.FindGroup(groupId);
            if (group is null || !CanManageGroups())
                return;
            // A nonzero hotkey is taken from any other group that holds it. If group B has Ctrl+3
            // and A is given 3, B is reset to 0 and synced before A is updated. Assigning 0 clears
            // no other group.
            foreach (WorldDisplayGroupState other in scene.Groups.Where(x => x.GroupId != groupId && x.Hotkey == hotkey && hotkey != 0))
            {
                other.Hotkey = 0;
                WorldController.Instance.SubmitCommittedOperation(BuildGroupOperation(other));
            }
            group.Hotkey = hotkey;
            WorldController.Instance.SubmitCommittedOperation(BuildGroupOperation(group));
            FinishGroupEdit();
        }

        private void RemoveDisplayGroup(string groupId)
        {
            WorldDisplayGroupState group = scene.FindGroup(groupId);
            if (group is null || !CanManageGroups())
                return;
            // Members are detached only in the local model. Other clients get a single GroupRemove
            // operation, and no undo transaction is opened.
            foreach (IWorldStackedObject member in scene.Stacked.Where(x => x.GroupId == groupId))
                member.GroupId = "";
            scene.Groups.Remove(group);
            WorldController.Instance.SubmitCommittedOperation(new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.GroupRemove,
                GroupId = groupId,
            });
            FinishGroupEdit();
        }

        /// <summary>
        /// Shared tail of every group edit: marks the cloud save dirty, refreshes the selection
        /// overlay, item list and status, then redraws.
        /// </summary>
        private void FinishGroupEdit()
        {
            MarkCloudDirty();
            RefreshSelectionOverlay();
            RefreshItemListWindow();
            UpdateStatus();
            SceneCanvas?.Invalidate();
        }

        /// <summary>
        /// Zero or one target goes through DeleteSelected. With more, each target becomes the
        /// selection in turn so the per-kind delete method acts on it, all inside one undo
        /// transaction. Kinds other than Image and Item are skipped.
        /// </summary>
        private void DeleteSelectedStackedObjects()
        {
            WorldObjectRef[] targets = EditCommandTargets().ToArray();
            if (targets.Length <= 1)
            {
                DeleteSelected();
                return;
            }
            using (BeginUndoTransaction($"選択中の {targets.Length} 件の削除"))
            {
                foreach (WorldObjectRef target in targets)
                {
                    selection = target;
                    if (target.Kind == WorldObjectKind.Image)
                        DeleteSelectedImage();
                    else if (target.Kind == WorldObjectKind.Item)
                        DeleteSelectedItem();
                }
            }
            ClearMultiSelection();
            RefreshSelectionOverlay();
        }

        private async Task ShowWorldGuideAsync(bool showState)
        {
            // Without a XamlRoot the dialog cannot be hosted, so nothing is shown.
            XamlRoot root = Content?.XamlRoot;
            if (root is null)
                return;
            var dialog = new ContentDialog
            {
                XamlRoot = root,
                Title = showState ? "保存と配信モードの確認" : "ワールドの使い方",
                Content = showState
                    ? BuildWorldGuideState()
                    : "1. 背景を選ぶ → 2. 歌詞・時計などを追加 → 3. 配置 → 4. 配信パネルで映像の受け渡しを確認。音声はルームの「配信・録音」で別に設定します。\n\nドラッグで移動／Ctrl＋クリックで設定／右クリックでメニュー。保存の結果は左上に表示します。配信モードでは配置を固定し、誤操作を防ぎます。\n\nOBSでは映像ソースにワールド画面を指定し、プレビューに映るか確認します。映像が映っても音声の接続確認は別に必要です。ルームの「配信・録音」とOBSの音声メーターを確認し、短い録画を再生して映像と音を確かめてください。",
                CloseButtonText = "閉じる",
            };
            await DialogHost.ShowAsync(dialog);
        }

        private string BuildWorldGuideState()
        {
            // Builds the state text from the local time (HH:mm:ss), then save state and results.
            // Save state counts as busy while saving or auto-creating and as pending when the
            // scene is dirty or a further save is queued. Last comes broadcast mode.
            return "確認時刻: " + DateTime.Now.ToString("HH:mm:ss") + "\n"
                + WorldSetupGuide.SaveState(
                    WorldController.Instance.IsLocalWorldOwner,
                    cloudSaving || autoCreatingWorld,
                    cloudDirty || cloudSaveAgain,
                    CloudSaveBlockReason())
                + "\n保存・読み込みの結果: " + (string.IsNullOrWhiteSpace(cloudStatus) ? "まだ結果がありません" : cloudStatus)
                + "\n" + WorldSetupGuide.BroadcastState(isBroadcastMode);
        }

        private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The view is re-clamped to the new size before the overlays are recomputed, so they
            // are positioned against the updated view.
            ReclampViewForResize();
            RefreshLayoutOverlay();
            RefreshSelectionOverlay();
            RefreshItemInteractionOverlay();
            SceneCanvas?.Invalidate();
        }

        private void SceneCanvas_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            FirstChanceTrace.Note("pointer pressed");
            // These counters set how many following frames, moves and ticks are traced. The move
            // handler decrements tracedMoves.
            tracedFrames = 6;
            tracedMoves = 5;
            tracedTicks = 6;
            // Exceptions are passed to HandlePointerFailure instead of escaping the event handler.
            try
            {
                if (VrmHandActive)
                {
                    HandleVrmHandActivePress(e);
                    return;
                }
                SceneCanvasPointerPressedCore(e);
            }
            catch (Exception ex)
            {
                HandlePointerFailure("PointerPressed", e.Pointer, ex);
            }
        }

        /// <summary>
        /// Checks run in priority order, and the first that claims the press returns: middle-button
        /// pan, VRM hand or head drag, browser drag, the Ctrl actions, multi-select toggle,
        /// rotation handle, resize corner, Alt cycling, and finally a plain move.
        /// </summary>
        private void SceneCanvasPointerPressedCore(PointerRoutedEventArgs e)
        {
            // Reset on every press, and set again below only for an interaction-only press.
            productionInteractionOnly = false;
            PointerPoint current = e.GetCurrentPoint(SceneCanvas);
            if (TryBeginMiddleViewPan(e, current))
                return;
            // Only left-button presses at a point that converts to world coordinates go further.
            if (!current.Properties.IsLeftButtonPressed || !TryClientToWorld(current.Position, out WorldPoint point))
                return;
            NoteVrmFacePress(point);
            if (!VrmHandActive && (TryBeginVrmHandDrag(point) || TryBeginVrmHeadDrag(point)))
            {
                e.Handled = true;
                return;
            }
            if (TryBeginBrowserDrag(e, point))
                return;
            CommitNudgeBurst();
            // Ctrl without Shift on an item selects only that item and starts no drag. The pointer
            // id and target are kept in the pendingItemSettings fields. For non-items,
            // TryDeferCtrlPress may take the press instead.
            if (IsControlKeyDown() && !IsShiftKeyDown())
            {
                WorldObjectRef settingsTarget = ResolveInteractionTarget(point, true);
                if (settingsTarget.Kind == WorldObjectKind.Item)
                {
                    selection = settingsTarget;
                    multiSelection.Clear();
                    multiSelection.Add(settingsTarget);
                    manipulating = false;
                    activeObject = WorldObjectRef.None;
                    resizeCorner = WorldResizeCorner.None;
                    pendingItemSettingsPointerId = e.Pointer.PointerId;
                    pendingItemSettingsTarget = settingsTarget;
                    NoteCtrlPress(e, current.Position);
                    e.Handled = true;
                    RefreshSelectionOverlay();
                    return;
                }
                if (TryDeferCtrlPress(e, current.Position, point))
                    return;
            }
            SceneCanvas.Focus(FocusState.Pointer);
            // Outside broadcast mode, the multi-select modifier toggles the object under the
            // pointer in the set and starts no drag.
            if (!isBroadcastMode && IsMultiSelectionModifierDown())
            {
                ToggleMultiSelection(ResolveInteractionTarget(point, false));
                manipulating = false;
                activeObject = WorldObjectRef.None;
                resizeCorner = WorldResizeCorner.None;
                e.Handled = true;
                RefreshSelectionOverlay();
                return;
            }
            // Rotation and resize are tested only against the current selection, before any new
            // target is resolved.
            rotatingSelection = false;
            resizeCorner = WorldResizeCorner.None;
            if (HitRotationHandle(point) && CanEdit(selection) && scene.TryGetRect(selection, out objectStart))
            {
                HideStackSelectionBadge();
                activeObject = selection;
                rotatingSelection = true;
                rotationDragStart = scene.RotationOf(selection);
            }
            else if (CanEdit(selection) && (resizeCorner = HitResizeCorner(point)) != WorldResizeCorner.None && scene.TryGetRect(selection, out objectStart))
            {
                HideStackSelectionBadge();
                activeObject = selection;
            }
            else
            {
                // Alt cycles through the objects overlapping the point and starts no drag.
                if (IsAltKeyDown())
                {
                    CycleOverlappingSelection(point);
                    manipulating = false;
                    activeObject = WorldObjectRef.None;
                    resizeCorner = WorldResizeCorner.None;
                    e.Handled = true;
                    return;
                }
                HideStackSelectionBadge();
                WorldObjectRef target = ResolveInteractionTarget(point, false);
                bool lockedOnTop = false;
                // Outside broadcast mode, a locked browser item on top takes the press; failing
                // that, a locked buzzer item does. lockedOnTop then lets the press through as
                // interaction even though the item is not editable.
                if (!isBroadcastMode)
                {
                    WorldBrowserItemState browser = LockedBrowserOnTop(point);
                    if (browser != null && target.Id != browser.ItemId)
                    {
                        target = new WorldObjectRef(WorldObjectKind.Item, browser.ItemId);
                        lockedOnTop = true;
                    }
                    else
                    {
                        WorldBuzzerItemState buzzer = LockedBuzzerOnTop(point);
                        if (buzzer != null)
                        {
                            target = new WorldObjectRef(WorldObjectKind.Item, buzzer.ItemId);
                            lockedOnTop = true;
                        }
                    }
                }
                PrepareStackedSelectionForManipulation(target);
                activeObject = selection;
                // Interaction-only applies only to items, in broadcast mode or when locked on top.
                // Images never qualify.
                bool interactionOnly = (isBroadcastMode || lockedOnTop) && activeObject.Kind == WorldObjectKind.Item;
                if (!CanEditSelection(activeObject) && !interactionOnly)
                {
                    // In broadcast mode, pressing a real object shows a notice that editing mode
                    // is needed to change the layout.
                    if (isBroadcastMode && !activeObject.IsNone)
                        RequireEditingMode("配置変更");
                    activeObject = WorldObjectRef.None;
                    manipulating = false;
                    RefreshSelectionOverlay();
                    return;
                }
                // An object without a rect cannot be manipulated, so the press ends here.
                if (!scene.TryGetRect(activeObject, out objectStart))
                {
                    manipulating = false;
                    RefreshSelectionOverlay();
                    return;
                }
                productionInteractionOnly = interactionOnly;
                if (!productionInteractionOnly)
                    GrabFallingYouTubeComment(activeObject);
            }
            // Common setup for rotate, resize and move. lastPreviewSentMs = 0 lets the first
            // qualifying move send a preview at once.
            BeginMultiSelectionManipulation(activeObject);
            pointerStart = point;
            dragCoordinateFilter.Reset(point);
            manipulating = true;
            manipulationMoved = false;
            manipulationPointerId = e.Pointer.PointerId;
            manipulationHasPointerCapture = false;
            lastPreviewSentMs = 0;
            // Snapping is set up only for real moves and resizes, not for rotation or
            // interaction-only presses.
            if (!productionInteractionOnly && !rotatingSelection)
                BeginSnapSession();
            // The long-press timer starts only for move-type presses, not for resize or rotation.
            if (resizeCorner == WorldResizeCorner.None && !rotatingSelection)
                BeginCheersLongPress(activeObject, point);
            // Capturing the pointer keeps move events coming while the pointer is outside the
            // canvas. Whether the capture succeeded is stored.
            manipulationHasPointerCapture = SceneCanvas.CapturePointer(e.Pointer);
            e.Handled = true;
            RefreshSelectionOverlay();
            FirstChanceTrace.Note($"pointer press handled: {activeObject.Kind} {activeObject.Id}");
        }

        private void SceneCanvas_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            try
            {
                SceneCanvasPointerMovedCore(e);
            }
            catch (Exception ex)
            {
                HandlePointerFailure("PointerMoved", e.Pointer, ex);
            }
        }

        private void SceneCanvasPointerMovedCore(PointerRoutedEventArgs e)
        {
            PointerPoint current = e.GetCurrentPoint(SceneCanvas);
            Point position = current.Position;
            // The synced cursor is updated on every move, whether or not a manipulation is
            // running.
            UpdateMouseCursor(position);
            if (TryMoveBrowserDrag(e, position))
                return;
            UpdateItemHoverStatus(position);
            UpdateBrowserHover(position);
            if (TryHandleViewPanMove(e, position))
                return;
            if (HandleVoiceGraphPointer(current, position))
                return;
            if (HandlePicturePointer(current, position))
                return;
            // Without an active press, moves only drive hover behaviour for interactive items.
            if (!manipulating)
            {
                HandleInteractiveItemPointer(position);
                return;
            }
            // Moves from any pointer other than the one that started the manipulation are ignored.
            if (activeObject.IsNone || e.Pointer.PointerId != manipulationPointerId)
                return;
            if (!TryClientToWorld(position, out WorldPoint point))
            {
                dragCoordinateFilter.RejectOutsideScene();
                e.Handled = true;
                return;
            }
            // The filter may refuse a point. A refused point is logged with its world, client and
            // start coordinates and then dropped.
            if (!dragCoordinateFilter.TryAccept(point))
            {
                RenderDiagnostics.Record("world-drag-spike",
                    $"object={activeObject.Kind} world=({point.X:0},{point.Y:0}) client=({position.X:0},{position.Y:0}) "
                    + $"start=({pointerStart.X:0},{pointerStart.Y:0}) device={current.PointerDeviceType} id={e.Pointer.PointerId}");
                e.Handled = true;
                return;
            }
            if (cheersHoldTimer != null)
                cheersHoldPosition = point;
            if (HandleVrmTurnMove(current, position, point))
            {
                e.Handled = true;
                return;
            }
            // Interaction-only presses never move the object. Game-type items get the pointer, and
            // other items only detect a 6-unit drag. That drag cancels the long press and, in
            // broadcast mode, shows the editing-mode notice.
            if (productionInteractionOnly)
            {
                WorldItemState item = scene.Items.Find(x => x.ItemId == activeObject.Id);
                if (item is WorldBreakoutItemState or WorldPongItemState or WorldCheersItemState)
                {
                    HandleInteractiveItemPointer(position);
                }
                else if (Math.Abs(point.X - pointerStart.X) >= 6 || Math.Abs(point.Y - pointerStart.Y) >= 6)
                {
                    manipulationMoved = true;
                    StopCheersLongPressTimer();
                    if (isBroadcastMode)
                        RequireEditingMode("配置変更");
                }
                e.Handled = true;
                return;
            }
            if (!manipulationMoved)
            {
                // Dead zone of 6 world units on each axis. From start (100,100), (104,105) is
                // ignored, while (106,100) starts the drag and cancels the long press.
                if (Math.Abs(point.X - pointerStart.X) < 6 && Math.Abs(point.Y - pointerStart.Y) < 6)
                    return;
                manipulationMoved = true;
                StopCheersLongPressTimer();
            }
            bool traced = tracedMoves > 0;
            if (traced)
            {
                tracedMoves--;
                FirstChanceTrace.Note($"move: {activeObject.Kind} {activeObject.Id} corner={resizeCorner}");
            }
            // Rotation bypasses snapping and the rect update.
            if (rotatingSelection)
            {
                RotateActiveObjectTo(point);
                e.Handled = true;
                return;
            }
            WorldSnapOptions options = ResolveSnapOptions();
            // A resize computes the snapped rect from the grabbed corner; otherwise a snapped move
            // rect is computed.
            WorldRect rect = resizeCorner != WorldResizeCorner.None
                ? ComputeSnappedResize(point, in options)
                : ComputeSnappedMove(point, in options);
            snapGuideOverlayDirty = true;
            // Only a plain move carries the whole multi-selection. A resize always changes just
            // the active object.
            if (resizeCorner == WorldResizeCorner.None && IsMovingMultiSelection)
                MoveMultiSelection(rect);
            else
                scene.SetRect(activeObject, rect);
            if (traced)
                FirstChanceTrace.Note("move: rect set");
            long now = Environment.TickCount64;
            // Previews are throttled by an interval derived from the scene's SyncFps, measured
            // with the monotonic TickCount64. Moves inside the interval update only locally.
            int interval = WorldSettingsRules.PreviewIntervalMs(scene.Settings.SyncFps);
            if (now - lastPreviewSentMs >= interval && TryBuildTransformOperation(activeObject, out WorldSyncOperation operation))
            {
                lastPreviewSentMs = now;
                if (IsMovingMultiSelection)
                    SubmitMultiSelectionPreviews();
                else
                    WorldController.Instance.SubmitPreview(operation);
                if (traced)
                    FirstChanceTrace.Note("move: preview sent");
            }
            if (activeObject.Kind is WorldObjectKind.Image or WorldObjectKind.Item)
                selectionOverlayDirty = true;
            e.Handled = true;
        }

        private void SceneCanvas_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            // Leaving the canvas clears item hover status, the turn-label pointer, local
            // interactive pointers and browser hover.
            hoveredStatusItemId = "";
            RefreshItemHoverStatus();
            ReleaseTurnLabelPointer();
            HideLocalInteractivePointers();
            LeaveBrowserHover();
        }

        private void UpdateMouseCursor(Point clientPoint)
        {
            // Nothing is updated when the cursor setting is off, the point is outside the scene
            // (edges included), or there is no local user id.
            if (!AppSetting.Instance.worldClientSetting.mouseCursorVisible || !TryClientToWorld(clientPoint, out WorldPoint point))
                return;
            if (point.X < 0 || point.Y < 0 || point.X > StageCanvas.SceneWidth || point.Y > StageCanvas.SceneHeight)
                return;
            string userId = LocalWorldUserId();
            if (userId.Length == 0)
                return;
            WorldMouseCursorState cursor = scene.GetOrCreateMouseCursor(userId);
            if (cursor.HasPosition)
            {
                // Facing changes only when horizontal movement is at least 0.8. Moving X from 200
                // to 200.5 keeps the old facing; moving to 201 faces right.
                double horizontal = point.X - cursor.X;
                if (Math.Abs(horizontal) >= 0.8)
                    cursor.FacingRight = horizontal > 0;
            }
            cursor.X = point.X;
            cursor.Y = point.Y;
            cursor.HasPosition = true;
            cursor.IsVisible = !vrmCursorHidden;
            // LastMovedUnixMs uses wall-clock UTC milliseconds, while the throttle below uses
            // TickCount64.
            cursor.LastMovedUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            long now = Environment.TickCount64;
            int interval = WorldSettingsRules.PreviewIntervalMs(scene.Settings.SyncFps);
            // This uses its own timestamp, so cursor previews and drag previews are throttled
            // separately.
            if (now - lastMouseCursorPreviewSentMs >= interval)
            {
                lastMouseCursorPreviewSentMs = now;
                SubmitMouseCursorPreview(cursor);
            }
        }

        private static void SubmitMouseCursorPreview(WorldMouseCursorState cursor)
        {
            // The facing travels in DisplayName as "right" or "left"; a cursor without a position
            // or user id is not sent.
            if (!cursor.HasPosition || string.IsNullOrWhiteSpace(cursor.UserId))
                return;
            WorldController.Instance.SubmitPreview(new WorldSyncOperation
            {
                Kind = WorldSyncOperationKind.MouseCursor,
                TargetUserId = cursor.UserId,
                X = cursor.X,
                Y = cursor.Y,
                IsVisible = cursor.IsVisible,
                DisplayName = cursor.FacingRight ? "right" : "left",
            });
        }
    }
}
