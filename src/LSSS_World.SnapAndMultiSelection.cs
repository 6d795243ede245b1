/*
 * Handles drag snapping, the shared multi-selection, effect-sprite loading and the error-log
 * window for the world editor. When a drag starts, BeginSnapSession loads the bounds of every
 * other visible object into snapGuides and, for a group move, records the union of the members'
 * starting rectangles. ComputeSnappedMove and ComputeSnappedResize then turn each pointer position
 * into a snapped rectangle, and EndSnapSession clears the guides. Guide lines are redrawn on
 * TickEditorAssist through a dirty flag, and the same tick also commits a pending arrow-key nudge
 * burst. The multiSelection set and the multiManipulationStarts map are shared state: the
 * selection helpers keep them consistent, and group moves, alignment and distribution read them to
 * submit transform operations inside undo transactions.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using WinRT.Interop;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;
using Windows.System;

namespace PribeZa;

public sealed partial class LSSS_World
{
    void CommitNudgeBurst()
    {
        if (!nudgeBurst.IsActive) return;
        try
        {
            // Commit is given three things: a builder that turns each nudged reference into a
            // transform operation (null when none can be built), a submitter for committed
            // operations, and the undo-transaction factory. It returns how many operations were
            // committed, so the cloud is marked dirty only when something was actually sent.
            int committed = nudgeBurst.Commit(ready => TryBuildTransformOperation(ready, out WorldSyncOperation operation) ? operation : null,
                operation => WorldController.Instance.SubmitCommittedOperation(operation),
                BeginUndoTransaction);
            if (committed > 0) MarkCloudDirty("CommitNudgeBurst");
        }
        catch (Exception exception)
        {
            // On failure the burst is cancelled rather than left pending, and the error is both
            // logged and recorded in the world error log.
            nudgeBurst.Cancel();
            AppLog.Warn("World", $"nudge commit failed: {exception.GetType().Name}: {exception.Message}");
            RecordWorldException("矢印キーの移動", exception);
        }
    }

    // 存在する操作対象（ロックと非表示を除く）を全部選択する。
    // 編集できない状態なら何もしない。
    void SelectAllEditable()
    {
        if (!RequireEditingMode("全選択")) return;
        // Any leftover group-move starts and the hover preview are dropped so that no stale
        // manipulation state survives the new selection.
        multiSelection.Clear();
        multiManipulationStarts.Clear();
        previewSelection = WorldObjectRef.None;
        var last = WorldObjectRef.None;
        foreach (IWorldStackedObject entry in scene.Stacked)
        {
            if (!scene.IsEffectivelyVisible(entry) || scene.IsEffectivelyLocked(entry)) continue;
            var reference = WorldSceneModel.ReferenceOf(entry);
            if (reference.IsNone) continue;
            multiSelection.Add(reference);
            last = reference;
        }
        // The primary selection ends on the last eligible entry in scene.Stacked order. It stays
        // None when every entry is hidden, locked or has no reference, and that case shows the
        // toast.
        selection = last;
        HideStackSelectionBadge();
        RefreshSelectionOverlay();
        if (last.IsNone) ShowWorldToast("選択できるものがありません (ロック中・非表示は選ばれません)", ToastLevel.Info);
    }

    void TickEditorAssist(long now)
    {
        // IsDue decides from the tick time whether the nudge burst has waited long enough to be
        // committed as one undoable step.
        if (nudgeBurst.IsDue(now)) CommitNudgeBurst();
        // スナップガイド線の再描画はポインタ移動のたびには行わず、ここでまとめて走らせる。
        if (snapGuideOverlayDirty)
        {
            snapGuideOverlayDirty = false;
            RefreshSnapGuideOverlay();
        }
    }

    bool IsNudging(WorldObjectRef reference) => nudgeBurst.IsActive && nudgeBurst.Contains(reference);

    void BeginSnapSession()
    {
        snapGuides.Begin(StageCanvas);
        // Free resizing applies only to an Item whose state allows it. Markers, and items without
        // the flag, keep their aspect ratio in ComputeSnappedResize.
        dragAllowsFreeResize = activeObject.Kind == WorldObjectKind.Item && scene.FindStacked(activeObject) is WorldItemState item && item.AllowsFreeResize;
        // This is reset on every session so that group bounds from an earlier drag are never
        // reused for a drag that isn't a group move.
        dragGroupStartValid = false;
        // 回転中の対象は見た目に合う回転外接枠を対象の輪郭にする（スナップが回転枠に効く）
        dragRotation = activeObject.Kind is WorldObjectKind.Item or WorldObjectKind.Marker ? scene.RotationOf(activeObject) : 0;
        if (IsMovingMultiSelection)
        {
            // Takes the union of each member's rotated starting bounds. For example, unrotated
            // starts (0,0,10,10) and (20,5,10,10) give a group box of (0,0,30,15).
            double left = double.PositiveInfinity, top = double.PositiveInfinity, right = double.NegativeInfinity, bottom = double.NegativeInfinity;
            foreach (var start in multiManipulationStarts)
            {
                WorldRect startBounds = WorldObjectTransform.Bounds(start.Value, scene.RotationOf(start.Key));
                left = Math.Min(left, startBounds.X); top = Math.Min(top, startBounds.Y); right = Math.Max(right, startBounds.Right); bottom = Math.Max(bottom, startBounds.Bottom);
            }
            dragGroupStartBounds = new(left, top, right - left, bottom - top);
            // The infinities survive only if nothing was merged, and a zero-width union is also
            // rejected. In both cases ComputeSnappedMove falls back to snapping the primary object
            // alone.
            dragGroupStartValid = dragGroupStartBounds.IsFinite && dragGroupStartBounds.Width > 0;
        }
        foreach (IWorldStackedObject entry in scene.Stacked)
        {
            if (!scene.IsEffectivelyVisible(entry)) continue;
            var reference = WorldSceneModel.ReferenceOf(entry);
            // The active object and all co-moving group members are left out so that nothing snaps
            // to itself or to an object moving with it. Objects without visual bounds are skipped.
            if (reference == activeObject || multiManipulationStarts.ContainsKey(reference) || !scene.TryGetVisualBounds(reference, out WorldRect bounds)) continue;
            snapGuides.AddObject(bounds);
        }
    }

    void EndSnapSession()
    {
        snapGuides.ClearGuides();
        // The overlay is only flagged dirty here, so the next TickEditorAssist pass brings the
        // lines in line with the cleared guides.
        snapGuideOverlayDirty = true;
    }

    // 格子スナップは設定で切り替え、Option を押している間だけ一時的に止める。
    // 表示スケールは CurrentViewport から拾う。SceneCanvas が無いときは 1 扱い。
    WorldSnapOptions ResolveSnapOptions()
    {
        double displayScale = SceneCanvas is null ? 1 : CurrentViewport().Scale;
        return WorldSnapOptions.Resolve(IsLayoutGridSnapEnabled, LayoutGridSize, true, IsAltKeyDown(), displayScale);
    }

    /// <summary>
    /// The group branch snaps the moved group box rather than the primary rectangle. It then
    /// applies the same offset to the primary, and MoveMultiSelection later clamps the whole group
    /// to the placement area.
    /// </summary>
    WorldRect ComputeSnappedMove(WorldPoint world, in WorldSnapOptions options)
    {
        if (IsMovingMultiSelection && dragGroupStartValid)
        {
            double dx = world.X - pointerStart.X, dy = world.Y - pointerStart.Y;
            WorldRect moved = dragGroupStartBounds with { X = dragGroupStartBounds.X + dx, Y = dragGroupStartBounds.Y + dy };
            WorldRect requested = objectStart with { X = objectStart.X + dx, Y = objectStart.Y + dy };
            // Example: with the pointer moved 7 to the right, the group's left edge goes from 0 to
            // 7. If the guides pull that edge to 5, gridless.X is -2 and the primary moves by 5 in
            // total.
            WorldPoint gridless = snapGuides.SnapMoveOffset(moved, new(requested.X, requested.Y), in options);
            requested = requested with { X = requested.X + gridless.X, Y = requested.Y + gridless.Y };
            return requested;
        }
        if (activeObject.Kind == WorldObjectKind.Avatar)
        {
            // Avatars snap on their unrotated rectangle and are clamped to the stage canvas
            // instead of to PlacementArea.
            WorldRect requested = objectStart with
            { X = objectStart.X + (world.X - pointerStart.X),
              Y = objectStart.Y + (world.Y - pointerStart.Y) };
            WorldPoint avatarOffset = snapGuides.SnapMoveOffset(requested, new(requested.X, requested.Y), in options);
            requested = requested with { X = requested.X + avatarOffset.X,
                Y = requested.Y + avatarOffset.Y };
            return WorldObjectGeometry.ClampAvatarToScene(requested, StageCanvas);
        }
        // 回転中は画面に見えている外接枠にスナップ線を合わせる
        WorldRect next = WorldObjectGeometry.Move(objectStart, pointerStart, world, PlacementArea);
        WorldRect moveBounds = WorldObjectTransform.Bounds(next, dragRotation);
        WorldPoint offset = snapGuides.SnapMoveOffset(moveBounds, new(moveBounds.X, moveBounds.Y), in options);
        // ClampToScene runs only when a snap offset was added, because the offset itself can push
        // the rectangle past the placement area.
        if (offset.X == 0 && offset.Y == 0) return next; // スナップ無しの移動はそのまま返す
        next = next with { X = next.X + offset.X, Y = next.Y + offset.Y };
        return WorldObjectGeometry.ClampToScene(next, PlacementArea);
    }

    WorldRect ComputeSnappedResize(WorldPoint world, in WorldSnapOptions options)
    {
        // 回転中のリサイズは回転を考慮した専用の経路で行い、スナップは掛けない。
        if (WorldObjectTransform.IsRotated(dragRotation))
            return WorldObjectTransform.ResizeRotated(objectStart, dragRotation, resizeCorner, world,
                !dragAllowsFreeResize ? objectStart.Width / objectStart.Height : 0, PlacementArea);
        // For avatars and unrotated objects, the pointer is snapped first and the snapped point
        // then drives the resize.
        if (activeObject.Kind == WorldObjectKind.Avatar) return WorldObjectGeometry.ResizeAvatar(objectStart, resizeCorner, snapGuides.SnapResizePoint(world, in options), StageCanvas);
        // The aspect-locked path passes the starting ratio to the guides. A 200×100 start gives a
        // ratio of 2, so snapping one edge also fixes the other.
        return dragAllowsFreeResize ? WorldObjectGeometry.ResizeFree(objectStart, resizeCorner, snapGuides.SnapResizePoint(world, in options), PlacementArea)
            : snapGuides.ResizeAspectSnapped(objectStart, resizeCorner, world, objectStart.Width / objectStart.Height, in options, PlacementArea);
    }

    // スナップ線は SceneCanvas の子ではなく EditorOverlay に置く。
    void RefreshSnapGuideOverlay()
    {
        try
        {
            bool showVertical = manipulating && snapGuides.HasVerticalGuide;
            bool showHorizontal = manipulating && snapGuides.HasHorizontalGuide;
            // Returns early when there is nothing to show and the lines were never created, so no
            // lines are created just to stay hidden.
            if (!showVertical && !showHorizontal && snapGuideVertical is null) return;
            if (EditorOverlay is null || SceneCanvas is null) return;
            WorldViewport viewport = CurrentViewport();
            // When the viewport can't be used, both lines are hidden instead of being placed with
            // bad coordinates.
            if (!viewport.IsUsable) showVertical = showHorizontal = false;
            EnsureSnapGuideLines();
            if (showVertical)
            {
                // Converts the world guide position to overlay coordinates. For example, OffsetX
                // 40, Scale 0.5 and guide X 300 give x = 190, and the line spans the full
                // displayed height.
                double x = viewport.OffsetX + snapGuides.VerticalGuideX * viewport.Scale;
                snapGuideVertical.X1 = x;
                snapGuideVertical.X2 = x;
                snapGuideVertical.Y1 = viewport.OffsetY;
                snapGuideVertical.Y2 = viewport.OffsetY + viewport.DisplayHeight;
            }
            if (showHorizontal)
            {
                double y = viewport.OffsetY + snapGuides.HorizontalGuideY * viewport.Scale;
                snapGuideHorizontal.X1 = viewport.OffsetX;
                snapGuideHorizontal.X2 = viewport.OffsetX + viewport.DisplayWidth;
                snapGuideHorizontal.Y1 = y;
                snapGuideHorizontal.Y2 = y;
            }
            snapGuideVertical.Visibility = showVertical ? Visibility.Visible : Visibility.Collapsed;
            snapGuideHorizontal.Visibility = showHorizontal ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception exception)
        {
            // Overlay errors are only logged, so a drawing failure never interrupts the drag that
            // triggered it.
            AppLog.Warn("World", $"snap guide overlay failed: {exception.GetType().Name}: {exception.Message}");
        }
    }

    void EnsureSnapGuideLines()
    {
        // The two lines are created once, share one brush and start collapsed. After that,
        // RefreshSnapGuideOverlay only moves them and toggles their visibility.
        if (snapGuideVertical is not null && snapGuideHorizontal is not null) return;
        var brush = new SolidColorBrush(Color.FromArgb(240, 255, 79, 216));
        snapGuideVertical = new Line { Stroke = brush, StrokeThickness = 1, Visibility = Visibility.Collapsed };
        snapGuideHorizontal = new Line { Stroke = brush, StrokeThickness = 1, Visibility = Visibility.Collapsed };
        EditorOverlay.Children.Add(snapGuideVertical);
        EditorOverlay.Children.Add(snapGuideHorizontal);
    }

    HashSet<string> SceneEffectSpriteIds()
    {
        // The ordinal set removes duplicate asset ids shared by several items.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (WorldItemState item in scene.Items)
            foreach (string id in WorldAssetIds.OptionalImagesFor(item))
                ids.Add(id);
        return ids;
    }

    void BeginRefreshEffectSprites()
    {
        if (closed) return;
        // Runs fire-and-forget and is skipped once the window is closed.
        TaskExtensions.Forget(RefreshEffectSpritesAsync(), "LSSS_World.RefreshEffectSprites");
    }

    async Task RefreshEffectSpritesAsync()
    {
        try
        {
            HashSet<string> ids = SceneEffectSpriteIds();
            // Downloading is skipped when no item needs optional images. LoadEffectSpritesAsync
            // still runs in that case so that pins for removed items are released.
            if (ids.Count > 0) await WorldItemAssets.EnsureAsync(ids, lifetime.Token, true);
            await LoadEffectSpritesAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            RecordWorldException("演出の画像素材の取得", exception);
        }
    }

    async Task LoadEffectSpritesAsync()
    {
        // Paths are compared case-insensitively, and ids with no local path are skipped.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string id in SceneEffectSpriteIds())
        {
            string path = WorldItemAssets.PathOf(id);
            if (path.Length > 0) paths.Add(path);
        }
        // Paths pinned by the previous refresh but no longer needed are unpinned before the pinned
        // set is replaced with the new one.
        foreach (string path in pinnedEffectSpritePaths) if (!paths.Contains(path)) assets.Unpin(path);
        pinnedEffectSpritePaths = paths;
        foreach (string path in paths) assets.Pin(path);
        foreach (string path in paths.ToArray())
        {
            // Checked between loads so that a window closed mid-refresh stops loading the
            // remaining sprites.
            if (closed) return;
            await assets.LoadAsync(path, lifetime.Token);
        }
        // Redraws only when there were sprites, so the scene picks up the newly loaded images.
        if (paths.Count > 0) SceneCanvas?.Invalidate();
    }

    void OnEffectItemOperation(WorldSyncOperation operation)
    {
        if (operation.Kind is not WorldSyncOperationKind.ItemAdd and not WorldSyncOperationKind.ItemConfigure)
            return;
        // Find returns null for a missing item, so the refresh runs only when the operation
        // targets an existing effect item.
        if (scene.Items.Find(x => x.ItemId == operation.ObjectId) is not WorldEffectItemState) return;
        BeginRefreshEffectSprites();
    }

    void OpenErrorLogWindow()
    {
        // エラーログ窓は一つだけ開き、開いていれば前面に出す。
        if (errorLogWindow is not null)
        {
            errorLogWindow.Activate();
            return;
        }
        var window = new WorldErrorLogWindow();
        // The Closed handler clears the field only if it still holds this same window. A late
        // close from an older window therefore can't drop a newer one.
        WindowEventHooks.AddClosed(window, (_, _) => { if (ReferenceEquals(errorLogWindow, window)) errorLogWindow = null; });
        errorLogWindow = window;
        window.Activate();
    }

    void RecordWorldError(string source, string message) => WorldErrorLog.Report(WorldErrorSeverity.Error, source, message);

    void RecordWorldException(string source, Exception exception) => WorldErrorLog.ReportException(source, exception);

    void CloseErrorLogWindow()
    {
        // Close failures are swallowed and the field is cleared either way, so a later open always
        // creates a fresh window.
        try { errorLogWindow?.Close(); } catch { }
        errorLogWindow = null;
    }

    /// <summary>
    /// Shift is the modifier that adds objects to, or removes them from, the multi-selection.
    /// </summary>
    static bool IsMultiSelectionModifierDown() =>
        (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift) & CoreVirtualKeyStates.Down) != 0;

    IReadOnlyList<WorldObjectRef> SelectedStackedReferences()
    {
        // Entries whose objects have left the scene are dropped first, then a snapshot array is
        // returned. Without a multi-selection, it falls back to a lone Item or Marker selection.
        // Other kinds, such as avatars, yield an empty list.
        PruneMultiSelection();
        if (multiSelection.Count > 0) return multiSelection.ToArray();
        return selection.Kind is WorldObjectKind.Item or WorldObjectKind.Marker ? [selection] : Array.Empty<WorldObjectRef>();
    }

    void PruneMultiSelection() => multiSelection.RemoveWhere(reference => scene.FindStacked(reference) is null);

    void ClearMultiSelection()
    {
        multiSelection.Clear();
        multiManipulationStarts.Clear();
        selection = WorldObjectRef.None;
        previewSelection = WorldObjectRef.None;
    }

    void SetSingleStackedSelection(WorldObjectRef reference)
    {
        multiSelection.Clear();
        // Only stackable kinds (Item and Marker) go into the set, but the primary selection is set
        // for any kind.
        if (reference.Kind is WorldObjectKind.Item or WorldObjectKind.Marker)
            multiSelection.Add(reference);
        selection = reference;
    }

    void ToggleMultiSelection(WorldObjectRef reference)
    {
        // A non-stackable reference can't join a multi-selection, so toggling one clears
        // everything, including the primary selection.
        if (reference.Kind is not WorldObjectKind.Item and not WorldObjectKind.Marker)
        {
            ClearMultiSelection();
            return;
        }
        if (!multiSelection.Remove(reference))
        {
            multiSelection.Add(reference);
            selection = reference;
            return;
        }
        // Removing the primary picks a replacement from the set. HashSet gives no order guarantee,
        // so which member becomes primary is not defined.
        if (selection == reference)
            selection = multiSelection.Count == 0 ? WorldObjectRef.None : multiSelection.First();
    }

    void PrepareStackedSelectionForManipulation(WorldObjectRef reference)
    {
        if (reference.Kind is not WorldObjectKind.Item and not WorldObjectKind.Marker)
        {
            ClearMultiSelection();
            selection = reference;
            return;
        }
        // Pressing on a member of an existing group keeps the group and only makes that member
        // primary. Any other press collapses the selection to that single object.
        if (multiSelection.Count > 1 && multiSelection.Contains(reference))
        {
            selection = reference;
            return;
        }
        SetSingleStackedSelection(reference);
    }

    void BeginMultiSelectionManipulation(WorldObjectRef reference)
    {
        multiManipulationStarts.Clear();
        PruneMultiSelection();
        // Start rectangles are recorded only when the pressed object belongs to a selection of two
        // or more. Members without a rectangle are skipped, which can leave fewer than two starts
        // and so no group move.
        if (multiSelection.Count <= 1 || !multiSelection.Contains(reference)) return;
        foreach (WorldObjectRef candidate in multiSelection)
            if (scene.TryGetRect(candidate, out WorldRect start))
                multiManipulationStarts[candidate] = start;
    }

    bool IsMovingMultiSelection => multiManipulationStarts.Count > 1;

    void MoveMultiSelection(WorldRect primaryNext)
    {
        if (!IsMovingMultiSelection || !multiManipulationStarts.TryGetValue(activeObject, out WorldRect primaryStart)) return;
        // The bounds come from the stored, unrotated start rectangles. dragGroupStartBounds is
        // different: it uses rotated bounds.
        double minX = multiManipulationStarts.Values.Min(x => x.X), minY = multiManipulationStarts.Values.Min(x => x.Y);
        double maxX = multiManipulationStarts.Values.Max(x => x.Right), maxY = multiManipulationStarts.Values.Max(x => x.Bottom);
        WorldPlacementArea area = PlacementArea;
        // Example: in an area from 0 to 1000 with the group spanning 100 to 900, a requested dx of
        // 150 is clamped to the range [-100, 100] and becomes 100.
        double dx = ClampAxisDelta(primaryNext.X - primaryStart.X, area.Left - minX, area.Right - maxX), dy = ClampAxisDelta(primaryNext.Y - primaryStart.Y, area.Top - minY, area.Bottom - maxY);
        foreach ((WorldObjectRef reference, WorldRect start) in multiManipulationStarts)
            scene.SetRect(reference, new(start.X + dx, start.Y + dy, start.Width, start.Height));
    }

    static double ClampAxisDelta(double delta, double low, double high)
    {
        // A NaN or infinite delta becomes no movement.
        if (!double.IsFinite(delta)) return 0;
        // 移動単位の矩形が世界の有効矩形より大きい場合、clamp(low, high) は low >  high となり .Net の Math.Clamp は ArgumentException を投げる不変条件違反の障害となる。
        return low <= high ? Math.Clamp(delta, low, high) : Math.Clamp(delta, Math.Min(0, high), Math.Max(0, low));
    }

    void SubmitMultiSelectionPreviews()
    {
        // Previews are sent on each drag step without an undo entry. Only
        // SubmitMultiSelectionTransforms records the move.
        foreach (WorldObjectRef reference in multiManipulationStarts.Keys)
            if (TryBuildTransformOperation(reference, out WorldSyncOperation operation))
                WorldController.Instance.SubmitPreview(operation);
    }

    void SubmitMultiSelectionTransforms()
    {
        // All member transforms share one undo transaction. The starts are cleared afterwards,
        // which ends IsMovingMultiSelection.
        using (BeginUndoTransaction($"選択中の {multiManipulationStarts.Count} 件の移動"))
            foreach (WorldObjectRef reference in multiManipulationStarts.Keys)
                if (TryBuildTransformOperation(reference, out WorldSyncOperation operation))
                    WorldController.Instance.SubmitCommittedOperation(operation);
        multiManipulationStarts.Clear();
        MarkCloudDirty("SubmitMultiSelectionTransforms");
    }

    bool TryGetMultiSelectionBounds(out WorldRect bounds)
    {
        // References without visual bounds map to default, which the width and height filter then
        // removes, so they don't stretch the union.
        WorldRect[] rects = SelectedStackedReferences()
            .Select(reference => scene.TryGetVisualBounds(reference, out WorldRect rect) ? rect : default)
            .Where(rect => rect.IsFinite && rect.Width > 0 && rect.Height > 0)
            .ToArray();
        if (rects.Length == 0)
        {
            bounds = default;
            return false;
        }
        double minX = rects.Min(x => x.X), minY = rects.Min(x => x.Y), maxX = rects.Max(x => x.Right), maxY = rects.Max(x => x.Bottom);
        bounds = new(minX, minY, maxX - minX, maxY - minY);
        return true;
    }

    /// <summary>
    /// Alignment needs at least 2 objects and distribution at least 3.
    /// </summary>
    void AlignMultiSelection(WorldLayoutAlignment alignment) => ApplyMultiSelectionLayout("複数選択の整列", 2, rects => WorldLayoutRules.Align(rects, alignment));
    void DistributeMultiSelection(WorldLayoutDistribution distribution) => ApplyMultiSelectionLayout("複数選択の均等配置", 3, rects => WorldLayoutRules.Distribute(rects, distribution));

    void ApplyMultiSelectionLayout(string operationName, int minimumCount, Func<IReadOnlyList<WorldRect>, IReadOnlyList<WorldRect>> calculate)
    {
        // Only the local world owner may lay out objects. A single locked member blocks the whole
        // operation.
        if (!RequireEditingMode(operationName) || !WorldController.Instance.IsLocalWorldOwner) return;
        IReadOnlyList<WorldObjectRef> references = SelectedStackedReferences();
        if (references.Count < minimumCount || references.Any(IsLocked)) return;
        var visualBounds = new List<WorldRect>(references.Count); var storedStarts = new List<WorldRect>(references.Count);
        foreach (WorldObjectRef reference in references)
        {
            // If any member lacks a stored or visual rectangle, the method aborts before anything
            // changes.
            if (!scene.TryGetRect(reference, out WorldRect storedStart) || !scene.TryGetVisualBounds(reference, out WorldRect bounds)) return;
            storedStarts.Add(storedStart); visualBounds.Add(bounds);
        }
        IReadOnlyList<WorldRect> targets = calculate(visualBounds);
        if (targets.Count != references.Count) return;
        using (BeginUndoTransaction(operationName))
            for (int i = 0; i < references.Count; i++)
            {
                // Members already at their target are skipped, so no operation is sent for them.
                if (targets[i] == visualBounds[i]) continue;
                WorldRect storedStart = storedStarts[i];
                // Layout is computed on the visual (rotated) bounds, then the same shift is
                // applied to the stored rectangle, keeping its size. Example: stored (100,100),
                // visual (90,85) and target X 200 give a stored X of 210.
                scene.SetRect(references[i], new(storedStart.X + targets[i].X - visualBounds[i].X, storedStart.Y + targets[i].Y - visualBounds[i].Y, storedStart.Width, storedStart.Height));
                if (TryBuildTransformOperation(references[i], out WorldSyncOperation operation)) WorldController.Instance.SubmitCommittedOperation(operation);
            }
        MarkCloudDirty("ApplyMultiSelectionLayout"); RefreshSelectionOverlay(); SceneCanvas?.Invalidate();
    }

    IReadOnlyList<MenuAction> BuildMultiSelectionMenu()
    {
        // Each menu entry's enabled state repeats its action's own preconditions: grouping needs
        // two objects, ungrouping needs a grouped member, alignment needs two unlocked objects and
        // distribution needs three.
        int count = SelectedStackedReferences().Count;
        return
        [
            new($"選択中をグループ化... ({count})", count >= 2 && CanManageGroups(), PromptCreateGroup),
            new("選択中をグループから解除", count > 0 && CanManageGroups() && SelectedStackedReferences().Any(x => FindStackedObject(x)?.GroupId.Length > 0), UngroupSelected),
            new("整列", count >= 2 && CanManageGroups() && SelectedStackedReferences().All(reference => !IsLocked(reference)), null, true, [new("左端", true, () => AlignMultiSelection(WorldLayoutAlignment.Left)), new("左右中央", true, () => AlignMultiSelection(WorldLayoutAlignment.HorizontalCenter)), new("右端", true, () => AlignMultiSelection(WorldLayoutAlignment.Right)), new("上端", true, () => AlignMultiSelection(WorldLayoutAlignment.Top), true), new("上下中央", true, () => AlignMultiSelection(WorldLayoutAlignment.VerticalCenter)), new("下端", true, () => AlignMultiSelection(WorldLayoutAlignment.Bottom))]),
            new("均等配置（余白を揃える）", count >= 3 && CanManageGroups() && SelectedStackedReferences().All(reference => !IsLocked(reference)), null, false, [new("横方向", true, () => DistributeMultiSelection(WorldLayoutDistribution.HorizontalSpacing)), new("縦方向", true, () => DistributeMultiSelection(WorldLayoutDistribution.VerticalSpacing))])
        ];
    }
}
