/*
 * Computes edits on stacked images and items as plain state changes on a WorldSceneModel and
 * returns the sync operations those changes produce. Size commands resolve each target through
 * FindStacked and TryGetRect, skip locked ones, compute a new rect with Compute and emit an
 * operation only when the rect changed. Rotation and flip first go through
 * CollectOrientationTargets, which sets aside locked and unsupported targets before any change is
 * made. Visibility, lock and Z-order edit state directly. Every transform-type operation is built
 * by TransformOperation from the scene's current state, so it has to be called after the rect,
 * rotation and flip are written.
 */
namespace PribeZa;

/// <summary>
/// WorldScene スタック上のオブジェクトに対する編集コマンドの純粋な計算層。
/// 配置・重なり順・表示・ロック状態を、WinUI に
/// 依存しない値の更新として表し、変化ごとの同期操作を返す。
/// サイズ指定は現在の配置・物体種類から結果を決める。サイズを伴わない Z 順・表示・
/// ロック編集の更新も同じ層で扱い、対象リストの順序と参照一致で並び順を決める。
/// </summary>
internal static class WorldEditCommands
{
    /// <summary>アスペクト比を保つ対象か。<see cref="WorldImageState"/> は常に保つ。
    /// <see cref="WorldItemState"/> は自由なサイズ変更を許す物体種類でなければ保つ
    /// （<see cref="WorldItemState.AllowsFreeResize"/>）。</summary>
    public static bool KeepsAspect(IWorldStackedObject? value) =>
        value switch
        {
            WorldImageState => true,
            WorldItemState item => !item.AllowsFreeResize,
            _ => true
        };

    /// <summary>横キャンバスの観客ステージに収める。</summary>
    [Obsolete("横固定。キャンバスを渡す (Doc/world_canvas_size_study_2026-11.md §7.3)")]
    public static WorldRect FitToScene(WorldRect current, bool keepAspect) =>
        FitToScene(current, keepAspect, WorldCanvasSize.Landscape);

    /// <summary>キャンバスの観客ステージに収める。アスペクト比を保つときは対象の縦横比のまま
    /// 最大に拡縮し、保たないときは観客ステージいっぱいにする。どちらも中央に置く。</summary>
    public static WorldRect FitToScene(WorldRect current, bool keepAspect, WorldCanvasSize canvas)
    {
        // Starts from the full stage size, which is the result when the aspect is not kept or the
        // rect is degenerate.
        double width = canvas.SceneWidth;
        double height = canvas.SceneHeight;
        // アスペクト比を保つとき、対象の縦横比に合わせてキャンバスを比例縮小し、
        // 対象を画面の中央に収める。
        // 物体が退化（縦横いずれかが非正・非有限）しているときは比例計算しない
        if (keepAspect && current.Width > 0 && current.Height > 0 &&
            double.IsFinite(current.Width) && double.IsFinite(current.Height))
        {
            // Scales until the nearer stage edge is reached; e.g. a 400×400 object on a 1600×900
            // stage gets min(4, 2.25) = 2.25 and becomes 900×900 at X 350, Y 0.
            double scale = Math.Min(width / current.Width, height / current.Height);
            width = current.Width * scale;
            height = current.Height * scale;
        }
        // The centered rect still passes through ClampToScene with the canvas stage area as a
        // final bound.
        return WorldObjectGeometry.ClampToScene(new WorldRect(
            (canvas.SceneWidth - width) / 2,
            (canvas.SceneHeight - height) / 2,
            width, height), WorldPlacementArea.StageOf(canvas));
    }

    /// <summary>横キャンバスでのサイズの既定値（幅・高さ）。</summary>
    [Obsolete("横固定。キャンバスを渡す (Doc/world_canvas_size_study_2026-11.md §7.3)")]
    public static (double Width, double Height) DefaultSize(IWorldStackedObject? value) =>
        DefaultSize(value, WorldCanvasSize.Landscape);

    /// <summary>キャンバスごとのサイズ既定値
    /// （Doc/world_canvas_size_study_2026-11.md §7.3）。
    /// 画像は元画像の寸法をドロップ時の規則で収めたもの、物体は物体種類ごとの規定値
    /// （<see cref="WorldItemFactory.DefaultSizeFor"/>）、それ以外は 16×16。</summary>
    public static (double Width, double Height) DefaultSize(
        IWorldStackedObject? value, WorldCanvasSize canvas) =>
        value switch
        {
            WorldImageState image =>
                WorldObjectGeometry.FitDroppedImage(image.SourceWidth, image.SourceHeight),
            WorldItemState item when WorldItemFactory.DefaultSizeFor(item.Kind, canvas) is var size =>
                (size.Width, size.Height),
            _ => (16.0, 16.0)
        };

    /// <summary>
    /// サイズ変更後の配置。現在の矩形の中心を保ったまま、指定サイズで配置範囲に収める。
    /// </summary>
    public static WorldRect ResizeAroundCenter(WorldRect current, double width, double height,
        WorldPlacementArea area = default) =>
        WorldObjectGeometry.ClampToScene(new WorldRect(
            current.X + current.Width / 2 - width / 2,
            current.Y + current.Height / 2 - height / 2,
            width, height), area);

    /// <summary>回転後の見た目の AABB を横キャンバスの観客ステージに収める。</summary>
    [Obsolete("横固定。キャンバスを渡す")]
    public static WorldRect FitToScene(WorldRect current, bool keepAspect, double rotation) =>
        FitToScene(current, keepAspect, rotation, WorldCanvasSize.Landscape);

    /// <summary>回転後の見た目の AABB をキャンバスの観客ステージに収める
    /// （Doc/world_canvas_size_study_2026-11.md §7.3）。0°・180° は回転なしと同じ規則で収め、
    /// アスペクト比を保たない 90°/270° は縦横を入れ替えた観客ステージいっぱいの寸法にする。</summary>
    public static WorldRect FitToScene(
        WorldRect current, bool keepAspect, double rotation, WorldCanvasSize canvas)
    {
        // Normalize folds equivalent angles together so the exact 0, 90, 180 and 270 comparisons
        // below can match; an angle that lands on 0 takes the unrotated rule.
        double normalized = WorldObjectTransform.Normalize(rotation);
        if (normalized == 0)
        {
            return FitToScene(current, keepAspect, canvas);
        }

        double width;
        double height;
        // Only the free-resize case at quarter turns swaps the stage size; with the aspect kept,
        // 90° and 270° fall through to the bounds-based branch below.
        if (!keepAspect && normalized is 90 or 270)
        {
            // 90°/270° 回転したフリースタンドは見た目の縦横がキャンバスと入れ替わる。
            // 入れ替わった縦横比でフィットさせれば見た目が観客ステージ内に収まる
            (width, height) = (canvas.SceneHeight, canvas.SceneWidth);
        }
        else if (normalized == 180)
        {
            // 180° で見た目の AABB は回転前と変わらないので通常経路へ
            return FitToScene(current, keepAspect, canvas);
        }
        else
        {
            // それ以外は回転後の見た目の AABB が観客ステージに収まる倍率で拡縮する。
            // 退化した矩形は観客ステージの寸法から始める
            WorldRect rect = current;
            // A zero, negative or non-finite size gives no usable bounds ratio, so the stage size
            // becomes the starting shape.
            if (!(rect.Width > 0 && rect.Height > 0 && rect.IsFinite))
            {
                rect = rect with { Width = canvas.SceneWidth, Height = canvas.SceneHeight };
            }

            // Bounds is taken at the origin because only its width and height feed the scale, not
            // its position.
            WorldRect origin = rect with { X = 0, Y = 0 };
            var bounds = WorldObjectTransform.Bounds(origin, normalized);
            // The scale fits the rotated box, and is then applied to the unrotated width and
            // height, since the rect stores the size before rotation.
            double scale = Math.Min(canvas.SceneWidth / bounds.Width, canvas.SceneHeight / bounds.Height);
            width = rect.Width * scale;
            height = rect.Height * scale;
        }
        // Centering uses the unrotated size; for the swapped quarter-turn case on a 1600×900 stage
        // this gives a 900×1600 rect at (350, −350), and ClampToScene with the stage area still
        // runs on it.
        return WorldObjectGeometry.ClampToScene(new WorldRect(
            (canvas.SceneWidth - width) / 2,
            (canvas.SceneHeight - height) / 2,
            width, height), WorldPlacementArea.StageOf(canvas));
    }

    /// <summary>サイズ操作 1 件の結果の配置（<see cref="ApplySize"/>）。</summary>
    public static WorldRect Compute(IWorldStackedObject value, WorldRect current, WorldSizeCommand command,
        WorldPlacementArea area = default) =>
        command == WorldSizeCommand.FitToScene
            ? FitToScene(current, KeepsAspect(value), value.Rotation, area.Canvas)
            : ResizeAroundCenter(current, DefaultSize(value, area.Canvas).Width, DefaultSize(value, area.Canvas).Height, area);

    /// <summary>
    /// サイズ操作 1 度の対象すべてに適用し、配置が変わった対象ごとの変形の同期操作を返す
    /// （ロック中の対象はスキップ・件数を報告する）。
    /// </summary>
    public static List<WorldSyncOperation> ApplySize(
        WorldSceneModel scene, IReadOnlyList<WorldObjectRef> targets,
        WorldSizeCommand command, out int skippedLocked,
        WorldPlacementArea? area = default)
    {
        // Without an explicit area, one is derived from the scene settings, so every target of a
        // single command shares the same area and canvas.
        var resolvedArea = area ?? WorldPlacementArea.For(scene.Settings);
        skippedLocked = 0;
        var operations = new List<WorldSyncOperation>(targets.Count);
        foreach (var reference in targets)
        {
            var value = scene.FindStacked(reference);
            // Targets that no longer resolve are dropped silently and are not counted as skipped.
            if (value is null || !scene.TryGetRect(reference, out var rect))
            {
                continue;
            }
            // The test uses the scene's effective lock state rather than value.IsLocked alone.
            if (scene.IsEffectivelyLocked(value))
            {
                skippedLocked++;
                continue;
            }
            var next = Compute(value, rect, command, resolvedArea);
            // An unchanged rect produces no operation, so a command that changes nothing for a
            // target emits nothing for it.
            if (next == rect)
            {
                continue;
            }
            scene.SetRect(reference, next);
            // The operation is built after SetRect so it reports the new rect.
            var operation = TransformOperation(scene, reference);
            if (operation is not null)
            {
                operations.Add(operation);
            }
        }
        return operations;
    }

    /// <summary>スタック上の画像・物体の配置矩形。有限で幅・高さが正のときだけ true。</summary>
    private static bool TryGetStackedRect(IWorldStackedObject value, out WorldRect rect)
    {
        // Reads the object's own fields instead of scene.TryGetRect; any other type gets the
        // default rect, whose zero size makes the method return false.
        rect = value switch
        {
            WorldImageState image => new WorldRect(image.X, image.Y, image.Width, image.Height),
            WorldItemState item => new WorldRect(item.X, item.Y, item.Width, item.Height),
            _ => default
        };
        return rect.IsFinite && rect.Width > 0 && rect.Height > 0;
    }

    /// <summary>フリースタンドの対象か（物体は常に、画像はフリースタンドのものだけ）。</summary>
    private static bool IsFreeStanding(IWorldStackedObject value) =>
        value switch
        {
            WorldItemState => true,
            WorldImageState image => image.IsFreeStanding,
            _ => false
        };

    /// <summary>観客ステージからはみ出しているフリースタンド画像・フリースタンド物体
    /// の数（<see cref="MoveIntoStage"/> の対象数）。ロック中・非表示も数える。</summary>
    public static int CountOutsideStage(WorldSceneModel scene)
    {
        int count = 0;
        // Uses the stage of the current canvas, independent of any placement area passed to the
        // other commands.
        var area = WorldPlacementArea.StageOf(scene.Settings.Canvas);
        foreach (var value in scene.Stacked)
        {
            if (!IsFreeStanding(value) || !TryGetStackedRect(value, out var rect))
            {
                continue;
            }
            // An object counts when ClampToScene would change its rect; rotation is ignored here,
            // unlike HasContentOutsideStage, so the two can disagree for rotated objects.
            if (WorldObjectGeometry.ClampToScene(rect, area) != rect)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>表示中のフリースタンド画像・フリースタンド物体のうち、
    /// 描画回転を含む見た目の AABB が観客ステージからはみ出しているものがあるか。</summary>
    public static bool HasContentOutsideStage(WorldSceneModel scene)
    {
        var canvas = scene.Settings.Canvas;
        foreach (var value in scene.Stacked)
        {
            // Hidden objects are skipped here, while CountOutsideStage includes them.
            if (!IsFreeStanding(value) || !scene.IsEffectivelyVisible(value)
                || !TryGetStackedRect(value, out var rect))
            {
                continue;
            }
            // The test uses the rotated visual box against the full scene size, not ClampToScene
            // with the stage area.
            var bounds = WorldObjectTransform.Bounds(rect, value.Rotation);
            if (bounds.X < 0 || bounds.Y < 0
                || bounds.Right > canvas.SceneWidth || bounds.Bottom > canvas.SceneHeight)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 観客ステージからはみ出しているフリースタンド画像・フリースタンド物体を
    /// 観客ステージ内に収め、対象ごとの変形の同期操作を返す
    /// （ロック中の対象は動かさず、件数を報告する）。
    /// </summary>
    public static List<WorldSyncOperation> MoveIntoStage(
        WorldSceneModel scene, out int skippedLocked)
    {
        skippedLocked = 0;
        var area = WorldPlacementArea.StageOf(scene.Settings.Canvas);
        var operations = new List<WorldSyncOperation>();
        var stacked = scene.Stacked;
        var references = new List<WorldObjectRef>();
        // This first pass only collects references, so no scene state changes while scene.Stacked
        // is being scanned.
        for (var i = 0; i < stacked.Count; i++)
        {
            var value = stacked[i];
            if (!IsFreeStanding(value) || !TryGetStackedRect(value, out var rect))
            {
                continue;
            }
            // Objects that ClampToScene leaves unchanged are already inside and are neither moved
            // nor counted.
            if (WorldObjectGeometry.ClampToScene(rect, area) == rect)
            {
                continue;
            }
            // The lock test comes after the outside test, so skippedLocked counts only locked
            // objects that would have moved.
            if (scene.IsEffectivelyLocked(value))
            {
                skippedLocked++;
                continue;
            }
            references.Add(value switch
            {
                WorldImageState image => new(WorldObjectKind.Image, image.ObjectId),
                WorldItemState item => new(WorldObjectKind.Item, item.ItemId),
                _ => WorldObjectRef.None
            });
        }
        foreach (var reference in references)
        {
            // The rect is reread from the scene instead of reusing the first pass's rect, and
            // clamped with the same area used in the test.
            if (!scene.TryGetRect(reference, out var rect))
            {
                continue;
            }
            scene.SetRect(reference, WorldObjectGeometry.ClampToScene(rect, area));
            var operation = TransformOperation(scene, reference);
            if (operation is not null)
            {
                operations.Add(operation);
            }
        }
        return operations;
    }

    /// <summary>配置型の参照に対応する変形の同期操作。画像・物体以外の参照や
    /// 見つからない参照なら null。</summary>
    public static WorldSyncOperation? TransformOperation(WorldSceneModel scene, WorldObjectRef reference)
    {
        // Kinds other than Image and Item, and references the scene cannot resolve, give null; the
        // callers in this class drop null operations.
        if (reference.Kind is not WorldObjectKind.Image and not WorldObjectKind.Item ||
            !scene.TryGetRect(reference, out var rect) ||
            scene.FindStacked(reference) is not { } value)
        {
            return null;
        }
        var operation = new WorldSyncOperation
        {
            Kind = reference.Kind == WorldObjectKind.Image
                ? WorldSyncOperationKind.ObjectTransform
                : WorldSyncOperationKind.ItemTransform,
            ObjectId = reference.Id,
            X = rect.X, Y = rect.Y, Width = rect.Width, Height = rect.Height,
        };
        // WorldSyncOrientation.Write adds the orientation from the stacked value, so the operation
        // carries both placement and orientation.
        return WorldSyncOrientation.Write(operation, value);
    }

    #region 向き指定（回転・反転・数値確定）

    /// <summary>回転できる対象か。<see cref="WorldImageState"/> はフリースタンドだけ、
    /// <see cref="WorldItemState"/> は物体種類ごとの可否（<see cref="CanRotate(WorldItemKind)"/>）に従う。</summary>
    public static bool CanRotate(IWorldStackedObject? value) =>
        value switch
        {
            WorldImageState image => image.IsFreeStanding,
            WorldItemState item => CanRotate(item.Kind),
            _ => false
        };

    /// <summary>物体種類ごとの回転可否。種類値 10〜14・声グラフ・
    /// エフェクトは回転できない。</summary>
    public static bool CanRotate(WorldItemKind kind) =>
        !((byte)kind is >= 10 and <= 14
          || kind == WorldItemKind.VoiceGraph
          || kind == WorldItemKind.Effect);

    /// <summary>反転できる対象（画像はフリースタンドだけ）。</summary>
    public static bool CanFlip(IWorldStackedObject? value) =>
        value is WorldImageState { IsFreeStanding: true };

    /// <summary>回転操作 1 度の対象すべてに適用し、対象ごとの配置型の同期操作を返す
    /// （回転対応外の物体・ロック中の対象はスキップ・件数を報告する）。
    /// リセットは中心を保ち回転をやめる。90°・-90° 回しは、複数選択なら選択全体の
    /// 見た目の AABB の中心まわりに各対象の中心も回す。</summary>
    public static List<WorldSyncOperation> ApplyRotation(
        WorldSceneModel scene, IReadOnlyList<WorldObjectRef> targets,
        WorldRotateCommand command, out int skippedLocked, out int skippedUnsupported)
    {
        // Locked and unsupported targets are removed and counted before anything changes, so the
        // pivot below comes only from targets that will actually rotate.
        var targetsList = CollectOrientationTargets(scene, targets, CanRotate,
            out skippedLocked, out skippedUnsupported);
        var operations = new List<WorldSyncOperation>(targetsList.Count);
        if (targetsList.Count == 0)
        {
            return operations;
        }

        // Reset changes only Rotation and leaves the rect as it is, which keeps the center.
        if (command == WorldRotateCommand.Reset)
        {
            foreach (var (reference, value, _) in targetsList)
            {
                // Targets that are already unrotated produce no operation.
                if (value.Rotation == 0)
                {
                    continue;
                }
                value.Rotation = 0;
                var operation = TransformOperation(scene, reference);
                if (operation is not null)
                {
                    operations.Add(operation);
                }
            }
            return operations;
        }

        // Any command other than Clockwise, with Reset already handled above, turns by −90°.
        double delta = command == WorldRotateCommand.Clockwise ? 90 : -90;
        var pivot = default(WorldPoint);
        // A single target only spins in place; two or more targets also move their centers around
        // a shared pivot.
        bool movesCenters = targetsList.Count > 1;
        if (movesCenters)
        {
            // The list is not empty here, so the first bounds always replace these seed values.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            foreach (var (_, value, rect) in targetsList)
            {
                // Bounds uses each target's current rotation, so the pivot is the center of what
                // is visible on screen.
                var bounds = WorldObjectTransform.Bounds(rect, value.Rotation);
                minX = Math.Min(minX, bounds.X);
                minY = Math.Min(minY, bounds.Y);
                maxX = Math.Max(maxX, bounds.Right);
                maxY = Math.Max(maxY, bounds.Bottom);
            }
            // E.g. boxes spanning X 0–100 and 300–400 give a pivot X of 200.
            pivot = new((minX + maxX) / 2, (minY + maxY) / 2);
        }
        foreach (var (reference, value, rect) in targetsList)
        {
            if (movesCenters)
            {
                // Each center is rotated about the pivot by the same delta, and the rect is
                // rebuilt around the new center with its size unchanged.
                var center = WorldObjectTransform.RotatePoint(WorldObjectTransform.Center(rect), pivot, delta);
                scene.SetRect(reference, rect with { X = center.X - rect.Width / 2, Y = center.Y - rect.Height / 2 });
            }
            // Rotation is written after the rect move and before TransformOperation, so the
            // operation reflects both.
            value.Rotation = WorldObjectTransform.Normalize(value.Rotation + delta);
            var operation = TransformOperation(scene, reference);
            if (operation is not null)
            {
                operations.Add(operation);
            }
        }
        return operations;
    }

    /// <summary>反転操作 1 度の対象すべてに画面上の左右・上下反転を適用し、対象ごとの
    /// 配置型の同期操作を返す（ロック中・反転対応外の対象はスキップ・件数を報告する）。</summary>
    public static List<WorldSyncOperation> ApplyFlip(
        WorldSceneModel scene, IReadOnlyList<WorldObjectRef> targets, bool horizontal,
        out int skippedLocked, out int skippedUnsupported)
    {
        var targetsList = CollectOrientationTargets(scene, targets, CanFlip,
            out skippedLocked, out skippedUnsupported);
        var operations = new List<WorldSyncOperation>(targetsList.Count);
        foreach (var (reference, value, _) in targetsList)
        {
            // FlipOnScreen returns a rotation as well as flip flags, and both are written back so
            // the sync operation matches the scene.
            var (rotation, flip) = WorldObjectTransform.FlipOnScreen(value.Rotation, value.Flip, horizontal);
            value.Rotation = rotation;
            value.Flip = flip;
            var operation = TransformOperation(scene, reference);
            if (operation is not null)
            {
                operations.Add(operation);
            }
        }
        return operations;
    }

    /// <summary>数値欄からの矩形・回転・反転の組での適用。
    /// 矩形は配置範囲に収め、回転できる対象だけ回転を、反転できる対象だけ反転を適用する。
    /// 戻り値は配置型の同期操作（変化なしは null）。</summary>
    public static WorldSyncOperation? ApplyNumericTransform(
        WorldSceneModel scene, WorldObjectRef reference,
        WorldRect rect, double rotation, WorldFlip flip,
        WorldPlacementArea? area = default)
    {
        // Returns null when the reference does not resolve.
        if (scene.FindStacked(reference) is not { } value || !scene.TryGetRect(reference, out var current))
        {
            return null;
        }

        var placementArea = area ?? WorldPlacementArea.For(scene.Settings);
        // The incoming rect is clamped first, so the no-change check below compares the clamped
        // rect with the current one.
        rect = WorldObjectGeometry.ClampToScene(rect, placementArea);
        // A target that cannot rotate keeps its rotation and one that cannot flip keeps its flip,
        // without any error; the mask keeps only the horizontal and vertical bits of the requested
        // flip.
        double nextRotation = CanRotate(value) ? WorldObjectTransform.Normalize(rotation) : value.Rotation;
        var nextFlip = CanFlip(value) ? flip & (WorldFlip.Horizontal | WorldFlip.Vertical) : value.Flip;
        // An edit whose result matches the current state returns null instead of an operation.
        if (rect == current && nextRotation == value.Rotation && nextFlip == value.Flip)
        {
            return null;
        }
        scene.SetRect(reference, rect);
        value.Rotation = nextRotation;
        value.Flip = nextFlip;
        return TransformOperation(scene, reference);
    }

    /// <summary>向き操作の対象を選別し、ロック中・対象外をスキップ件数つきで返す。</summary>
    private static List<(WorldObjectRef Reference, IWorldStackedObject Value, WorldRect Rect)> CollectOrientationTargets(
        WorldSceneModel scene, IReadOnlyList<WorldObjectRef> targets, Func<IWorldStackedObject, bool> supported,
        out int skippedLocked, out int skippedUnsupported)
    {
        skippedLocked = 0;
        skippedUnsupported = 0;
        var result = new List<(WorldObjectRef, IWorldStackedObject, WorldRect)>(targets.Count);
        foreach (var reference in targets)
        {
            // References that do not resolve are dropped without being counted.
            if (scene.FindStacked(reference) is not { } value || !scene.TryGetRect(reference, out var rect))
            {
                continue;
            }
            // Lock is tested first, so a target that is both locked and unsupported counts only as
            // locked.
            if (scene.IsEffectivelyLocked(value))
            {
                skippedLocked++;
            }
            else if (!supported(value))
            {
                skippedUnsupported++;
            }
            else
            {
                result.Add((reference, value, rect));
            }
        }
        return result;
    }

    #endregion

    #region 表示・ロック状態

    /// <summary>表示状態の操作（ロックされていても可能。変化がないものは
    /// 操作を作らない。画像は視覚オブジェクト型の操作・物体は物体型の操作）。</summary>
    public static List<WorldSyncOperation> ApplyVisibility(WorldSceneModel scene,
        IReadOnlyList<WorldObjectRef> targets, bool visible)
    {
        var operations = new List<WorldSyncOperation>(targets.Count);
        foreach (var reference in targets)
        {
            // Locks are not checked here; types other than image and item match no case and are
            // ignored.
            switch (scene.FindStacked(reference))
            {
                case WorldImageState image:
                    if (image.IsVisible != visible)
                    {
                        image.IsVisible = visible;
                        operations.Add(new()
                        {
                            Kind = WorldSyncOperationKind.ObjectVisibility,
                            ObjectId = image.ObjectId,
                            IsVisible = visible
                        });
                    }
                    break;
                case WorldItemState item:
                    if (item.IsVisible != visible)
                    {
                        item.IsVisible = visible;
                        operations.Add(new()
                        {
                            Kind = WorldSyncOperationKind.ItemVisibility,
                            ObjectId = item.ItemId,
                            ItemKind = item.Kind,
                            IsVisible = visible
                        });
                    }
                    break;
            }
        }
        return operations;
    }

    /// <summary>ロック状態の操作（変化がないものは操作を作らない）。</summary>
    public static List<WorldSyncOperation> ApplyLock(WorldSceneModel scene,
        IReadOnlyList<WorldObjectRef> targets, bool locked)
    {
        var operations = new List<WorldSyncOperation>(targets.Count);
        foreach (var reference in targets)
        {
            // References that do not resolve and targets already in the requested state are
            // skipped.
            if (scene.FindStacked(reference) is not { } value || value.IsLocked == locked)
            {
                continue;
            }
            value.IsLocked = locked;
            // The kind follows reference.Kind: Image maps to ObjectLock and every other kind to
            // ItemLock.
            operations.Add(new()
            {
                Kind = reference.Kind == WorldObjectKind.Image
                    ? WorldSyncOperationKind.ObjectLock
                    : WorldSyncOperationKind.ItemLock,
                ObjectId = reference.Id,
                IsLocked = locked
            });
        }
        return operations;
    }

    #endregion

    #region 重なり順

    /// <summary>重なり順の操作。delta が正なら 1 段前へ、負なら 1 段後ろへ、
    /// int.MaxValue / int.MinValue なら最前面・最背面へ移し、段ごとの移動を
    /// 同期操作として返す。</summary>
    public static List<WorldSyncOperation> ApplyZOrder(
        WorldSceneModel scene, IReadOnlyList<WorldObjectRef> targets, int delta)
    {
        var operations = new List<WorldSyncOperation>();
        // 参照一致で対象を特定する（論理参照値の偶然の一致で別物体を動かさない）
        var selected = new HashSet<IWorldStackedObject>(ReferenceEqualityComparer.Instance);
        foreach (var reference in targets)
        {
            if (scene.FindStacked(reference) is { } value)
            {
                // Several references to the same object collapse to one entry.
                selected.Add(value);
            }
        }
        if (selected.Count == 0)
        {
            return operations;
        }
        // A working copy of the stack is rearranged here; the scene itself changes only when the
        // recorded steps are replayed below.
        var arrangement = new List<IWorldStackedObject>(scene.Stacked);
        int count = arrangement.Count;
        // 全段移動は選択物体を 1 つずつ端へ移す手順として記録する
        var steps = new List<(IWorldStackedObject Value, int Index)>();
        // The two sentinel values select the moves to an end; any other positive or negative delta
        // moves one place, and zero records no steps.
        if (delta == int.MaxValue || delta == int.MinValue)
        {
            bool front = delta == int.MaxValue;
            var reordered = new List<IWorldStackedObject>(count);
            foreach (var value in arrangement)
            {
                // reordered is the intended result: unselected objects then selected ones for
                // front, the opposite split for back, each group keeping its relative order.
                if (front != selected.Contains(value))
                {
                    reordered.Add(value);
                }
            }
            foreach (var value in arrangement)
            {
                if (front == selected.Contains(value))
                {
                    reordered.Add(value);
                }
            }
            // If the selection already sits at that end in that order, nothing is emitted.
            if (SameOrder(arrangement, reordered))
            {
                return operations;
            }
            var picked = new List<IWorldStackedObject>(selected.Count);
            foreach (var value in arrangement)
            {
                if (selected.Contains(value))
                {
                    picked.Add(value);
                }
            }
            // For back, the last selected object is moved to index 0 first, so the selected
            // objects end up at the bottom in their original relative order.
            if (!front)
            {
                picked.Reverse();
            }
            // Example to front: [A*, B, C*, D] moves A to 3 giving [B, C, D, A], then C to 3
            // giving [B, D, A, C]; the steps are (A, 3) and (C, 3).
            foreach (var value in picked)
            {
                int current = arrangement.IndexOf(value);
                int target = front ? count - 1 : 0;
                if (current != target)
                {
                    arrangement.RemoveAt(current);
                    arrangement.Insert(target, value);
                    steps.Add((value, target));
                }
            }
        }
        else if (delta > 0)
        {
            // Scanning from the top down lets a block of selected objects each rise one place;
            // e.g. [A*, B*, C] swaps B with C and then A with C, giving [C, A, B] with steps (B,
            // 2) and (A, 1).
            for (int i = count - 2; i >= 0; i--)
            {
                // A selected object is only swapped with an unselected one above it, so a
                // selection already at the top stays where it is.
                if (selected.Contains(arrangement[i]) && !selected.Contains(arrangement[i + 1]))
                {
                    (arrangement[i], arrangement[i + 1]) = (arrangement[i + 1], arrangement[i]);
                    steps.Add((arrangement[i + 1], i + 1));
                }
            }
        }
        else if (delta < 0)
        {
            // The mirror scan from the bottom moves each selected object one place down, unless
            // another selected object or index 0 is in the way.
            for (int i = 1; i < count; i++)
            {
                if (selected.Contains(arrangement[i]) && !selected.Contains(arrangement[i - 1]))
                {
                    (arrangement[i - 1], arrangement[i]) = (arrangement[i], arrangement[i - 1]);
                    steps.Add((arrangement[i - 1], i - 1));
                }
            }
        }
        // Steps are replayed in recorded order; each index holds for the arrangement after the
        // earlier steps, so the order has to be kept.
        foreach (var (value, position) in steps)
        {
            // 画像は視覚オブジェクトの重なり順操作・物体は物体型の重なり順操作として送る。
            var reference = WorldSceneModel.ReferenceOf(value);
            // A step produces an operation only when MoveStacked reports success, and ZIndex is
            // read back from the scene after the move.
            if (scene.MoveStacked(reference, position))
            {
                operations.Add(new()
                {
                    Kind = reference.Kind == WorldObjectKind.Image
                        ? WorldSyncOperationKind.ObjectZOrder
                        : WorldSyncOperationKind.ItemZOrder,
                    ObjectId = reference.Id,
                    ZIndex = scene.IndexOfStacked(reference)
                });
            }
        }
        return operations;
    }

    /// <summary>
    /// Compares by object identity, matching the identity-based set used for the selection.
    /// </summary>
    private static bool SameOrder(List<IWorldStackedObject> left, List<IWorldStackedObject> right)
    {
        if (left.Count != right.Count)
        {
            return false;
        }
        for (int i = 0; i < left.Count; i++)
        {
            if (!ReferenceEquals(left[i], right[i]))
            {
                return false;
            }
        }
        return true;
    }

    #endregion
}
