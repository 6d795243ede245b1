/*
 * Computes starting rectangles for avatars laid out in rows along the bottom of the scene, and
 * picks one for each newly seen participant. InitialRect turns a slot index into a rectangle.
 * FindFreeInitialRect walks forward through slot indices and skips any slot that IsOccupied or
 * IsHiddenBehind rejects. ResolveNewAvatar takes a decided or remembered rectangle first and falls
 * back to that search. FitToSourceAspect and FromFoot rebuild rectangles from an image aspect
 * ratio or a foot point. The only mutable shared state is the test switch that skips the cover
 * check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PribeZa;

/// <summary>アバターの初期配置。
///
/// 配置は矩形から作る。座標そのものは触らず、置けない時だけ次の枠を探す。</summary>
internal static class WorldAvatarPlacement
{
    /// <summary>1行の人数。</summary>
    public const int SlotsPerRow = 6;
    /// <summary>列幅。</summary>
    public const double SlotSpacing = 300d;
    /// <summary>行の間。</summary>
    public const double RowGap = 34d;
    /// <summary>この枠数を探しても空きがなければ元の枠へ戻る。</summary>
    private const int MaxSlotSearch = 24;
    /// <summary>アバターの高さの下限。</summary>
    public const double MinHeight = 64d;
    /// <summary>アバターの高さの上限。</summary>
    public const double MaxHeight = 6480d;
    /// <summary>旧来の上限。</summary>
    public const double LegacyMaxHeight = 3240d;
    /// <summary>行の左端の余白。</summary>
    private const double RowMargin = 120d;
    /// <summary>前後判定の幅。</summary>
    private const double BodyHalfWidthRatio = 0.3;
    /// <summary>身体より十分高い物だけを隠す物として数える。</summary>
    private const double CoverHeightRatio = 1.25;
    /// <summary>テスト用: 隠れ判定を省く。</summary>
    internal static bool NoCoverCheckForTest;

    /// <summary>キャンバスの幅から 1 行の人数を出す。</summary>
    public static int SlotsPerRowFor(WorldCanvasSize canvas) =>
        Math.Max(1, (int)Math.Floor((canvas.SceneWidth - RowMargin * 2) / SlotSpacing) + 1);

    /// <summary>キャンバスが縦向きの時は高さの 20% を下に空ける。横向きは MinHeight のまま。</summary>
    public static double BottomMarginFor(WorldCanvasSize canvas) =>
        canvas.SceneHeight > canvas.SceneWidth ? Math.Max(MinHeight, Math.Round(canvas.SceneHeight * 0.20)) : MinHeight;

    /// <summary>
    /// Forwards to the canvas overload with WorldCanvasSize.Landscape.
    /// </summary>
    [Obsolete("横固定。キャンバスを渡す (Doc/world_canvas_size_study_2026-11.md §7.3)")]
    public static WorldRect InitialRect(int index, double height, int sourceWidth = 0, int sourceHeight = 0) =>
        InitialRect(index, height, WorldCanvasSize.Landscape, sourceWidth, sourceHeight);

    public static WorldRect InitialRect(int index, double height, WorldCanvasSize canvas, int sourceWidth = 0, int sourceHeight = 0)
    {
        // For a scene 1920 wide, (1920 − 240) / 300 = 5.6, which floors to 5, plus 1 gives 6 slots
        // per row; the count is never below 1.
        int slotsPerRow = SlotsPerRowFor(canvas);
        // The width follows the source aspect only when both source sizes are positive; otherwise
        // the rectangle is square.
        double width = sourceWidth > 0 && sourceHeight > 0 ? height * sourceWidth / sourceHeight : height;
        // The column is index % slotsPerRow, and the slot is centred using height/2, so a wider
        // source keeps the same centre. With 6 per row, index 7 is column 1, row 1.
        double centerX = RowMargin + (index % slotsPerRow) * SlotSpacing + height / 2d;
        // Row 0 stands on the bottom margin, which is larger on portrait canvases, and each later
        // row rises by height + RowGap.
        double bottom = canvas.SceneHeight - BottomMarginFor(canvas) - (index / slotsPerRow) * (height + RowGap);
        return WorldObjectGeometry.ClampAvatarToScene(new WorldRect(centerX - width / 2d, bottom - height, width, height), canvas);
    }

    /// <summary>同じ枠・同じ行に既に誰かいるか。身体の中心と足元の高さが近いかだけで判定する。</summary>
    public static bool IsOccupied(WorldRect spot, IEnumerable<WorldRect> placed)
    {
        double cx = spot.X + spot.Width / 2d;
        double foot = spot.Y + spot.Height;
        double pitch = spot.Height + RowGap;
        foreach (var rect in placed)
        {
            // A slot counts as taken when another body's centre lies within half a slot spacing
            // horizontally and its feet lie within half a row pitch. For height 300 that pitch is
            // 334, so the feet must be within 167.
            if (Math.Abs(rect.X + rect.Width / 2d - cx) >= SlotSpacing / 2d) continue;
            if (Math.Abs(rect.Y + rect.Height - foot) >= pitch / 2d) continue;
            return true;
        }
        return false;
    }

    /// <summary>枠の前に身体を隠す高い物があるか。</summary>
    public static bool IsHiddenBehind(WorldRect spot, IEnumerable<WorldRect> placed)
    {
        double cx = spot.X + spot.Width / 2d;
        double foot = spot.Y + spot.Height;
        double bodyHalf = spot.Width * BodyHalfWidthRatio;
        foreach (var rect in placed)
        {
            // 身体より十分高くない物は隠さない
            if (rect.Height < spot.Height * CoverHeightRatio) continue;
            // 足元より上で終わる物は手前にいない
            if (rect.Y + rect.Height < foot) continue;
            // Skips the object when the spot's top is more than a quarter body height above the
            // object's top, because the head would still show.
            if (spot.Y < rect.Y - spot.Height * 0.25d) continue;
            // The central bands of both rectangles must overlap by more than bodyHalf, which is
            // half of the spot's band width, before the spot counts as hidden.
            double half = rect.Width * BodyHalfWidthRatio;
            // 身体が重なる時だけ
            if (Math.Min(cx + bodyHalf, rect.X + rect.Width / 2d + half) - Math.Max(cx - bodyHalf, rect.X + rect.Width / 2d - half)
                <= bodyHalf) continue;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Forwards to the canvas overload with WorldCanvasSize.Landscape.
    /// </summary>
    [Obsolete("横固定。キャンバスを渡す")]
    public static WorldRect FindFreeInitialRect(int index, double height, IReadOnlyCollection<WorldRect> placed) =>
        FindFreeInitialRect(index, height, placed, WorldCanvasSize.Landscape);

    public static WorldRect FindFreeInitialRect(int index, double height, IReadOnlyCollection<WorldRect> placed, WorldCanvasSize canvas)
    {
        // Tries at most 24 consecutive slots starting at index. The candidate slots are square
        // because no source size is passed.
        for (int r = 0; r < MaxSlotSearch; r++)
        {
            var spot = InitialRect(index + r, height, canvas);
            if (IsOccupied(spot, placed)) continue;
            if (NoCoverCheckForTest || !IsHiddenBehind(spot, placed)) return spot;
        }
        // If every candidate is taken or hidden, returns the original slot even though it
        // overlaps.
        return InitialRect(index, height, canvas);
    }

    /// <summary>新しく見えた参加者の矩形を決める。決めてあった矩形、覚えていた矩形、空き枠の順に採る。</summary>
    [Obsolete("横固定。キャンバスを渡す")]
    public static WorldRect ResolveNewAvatar(string userId, int index, double initialHeight,
        Dictionary<string, WorldRect> decided, IReadOnlyDictionary<string, WorldRect> remembered,
        IReadOnlyCollection<WorldRect> placed, bool checkRememberedOccupancy) =>
        ResolveNewAvatar(userId, index, initialHeight, decided, remembered, placed, checkRememberedOccupancy, WorldCanvasSize.Landscape);

    public static WorldRect ResolveNewAvatar(string userId, int index, double initialHeight,
        Dictionary<string, WorldRect> decided, IReadOnlyDictionary<string, WorldRect> remembered,
        IReadOnlyCollection<WorldRect> placed, bool checkRememberedOccupancy, WorldCanvasSize canvas)
    {
        // A decided rectangle is removed from the dictionary, so it is used only once per user.
        if (decided.Remove(userId, out var rect)) return rect;
        // A remembered rectangle is tested only for occupancy, and only when the flag asks for it;
        // cover is not checked.
        if (remembered.TryGetValue(userId, out rect) && (!checkRememberedOccupancy || !IsOccupied(rect, placed))) return rect;
        return FindFreeInitialRect(index, initialHeight, placed, canvas);
    }

    /// <summary>幅だけ素材比へ合わせて中心へ寄せ、高さと足元は守る。</summary>
    [Obsolete("横固定。キャンバスを渡す")]
    public static WorldRect FitToSourceAspect(WorldRect rect, int sourceWidth, int sourceHeight) =>
        FitToSourceAspect(rect, sourceWidth, sourceHeight, WorldCanvasSize.Landscape);

    public static WorldRect FitToSourceAspect(WorldRect rect, int sourceWidth, int sourceHeight, WorldCanvasSize canvas)
    {
        // Non-positive source sizes or a non-finite or non-positive geometry return the rectangle
        // unchanged.
        if (sourceWidth <= 0 || sourceHeight <= 0 || !double.IsFinite(rect.Height) || rect.Height <= 0 ||
            !double.IsFinite(rect.X) || !double.IsFinite(rect.Width)) return rect;
        // With height 400 and a 1280×720 source, the width becomes 711.1; the centre, Y and height
        // stay the same, and the result is then clamped.
        double width = rect.Height * sourceWidth / sourceHeight;
        return WorldObjectGeometry.ClampAvatarToScene(
            new WorldRect(rect.X + rect.Width / 2d - width / 2d, rect.Y, width, rect.Height), canvas);
    }

    /// <summary>足元の座標を矩形へ。身長は下限と上限で詰める。</summary>
    public static WorldRect FromFoot(double footX, double footY, double height)
    {
        // A height of 10 becomes 64. The result is a square centred on footX, with its bottom edge
        // at footY.
        height = Math.Clamp(height, MinHeight, MaxHeight);
        return new WorldRect(footX - height / 2d, footY - height, height, height);
    }
}
