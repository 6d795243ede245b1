/*
 * Geometry rules for moving and resizing rectangles on the world canvas and keeping them within a
 * placement area. Each move or resize clamps the original rectangle first. It then builds the new
 * one from a fixed corner and the pointer position, and clamps that result again. Ordinary objects
 * are held to size caps and kept overlapping the area by RequiredVisibleSize. Avatars use their
 * own clamp, with a height range and a visible fraction of the canvas. WorldPlacementArea derives
 * the bounds from a canvas and an extended flag, and WorldRect is the rectangle they all pass
 * around.
 */
using System;

namespace PribeZa;

/// <summary>
/// ワールド上のオブジェクトの移動・変形と、配置範囲への収め方。
/// </summary>
internal static class WorldObjectGeometry
{
    /// <summary>画像をキャンバスに置くときの縦上限。見たままの比率を保つ。</summary>
    public const double MaxDroppedImageHeight = 540;
    /// <summary>
    /// Lower bound for each side of an ordinary object; also the fallback size for a non-finite
    /// dimension or an image with no size.
    /// </summary>
    public const double MinObjectSize = 16;
    /// <summary>
    /// Upper bounds for ordinary width and height; ResizeAspect scales both sides together so the
    /// ratio survives these caps.
    /// </summary>
    public const double MaxObjectWidth = 3840;
    public const double MaxObjectHeight = 2160;
    /// <summary>
    /// Amount, in world units, of an object that must stay inside the placement area on each axis.
    /// </summary>
    public const double RequiredVisibleSize = 32;
    /// <summary>
    /// Share of an avatar's width and height that ClampAvatarToScene keeps on the canvas.
    /// </summary>
    public const double AvatarVisibleFraction = 0.2;
    /// <summary>
    /// Inclusive on all four edges; any non-finite input or a negative size gives false.
    /// </summary>
    public static bool Contains(double x, double y, double width, double height, WorldPoint point)
    {
        return point.IsFinite
            && double.IsFinite(x) && double.IsFinite(y)
            && double.IsFinite(width) && double.IsFinite(height)
            && width >= 0 && height >= 0
            && point.X >= x && point.Y >= y && point.X <= x + width && point.Y <= y + height;
    }
    /// <summary>
    /// Images up to 540 tall keep their pixel size, and taller ones scale to exactly 540 with the
    /// same ratio: for example, 1920×1080 becomes 960×540. A zero or negative dimension yields
    /// 16×16.
    /// </summary>
    public static (double Width, double Height) FitDroppedImage(int sourceWidth, int sourceHeight)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0) return (MinObjectSize, MinObjectSize);
        if (sourceHeight <= MaxDroppedImageHeight) return (sourceWidth, sourceHeight);
        double scale = MaxDroppedImageHeight / sourceHeight;
        return (sourceWidth * scale, MaxDroppedImageHeight);
    }
    [Obsolete("横固定。範囲 (キャンバスを持つ) を渡す")]
    public static WorldRect Move(WorldRect original, WorldPoint start, WorldPoint current) =>
        Move(original, start, current, default);

    /// <summary>
    /// The offset is applied to the already-clamped position, and a non-finite pointer leaves that
    /// position unchanged. For example, start (100,100) and current (130,90) shift the rectangle by
    /// (+30, −10) before the final clamp.
    /// </summary>
    public static WorldRect Move(WorldRect original, WorldPoint start, WorldPoint current, WorldPlacementArea area)
    {
        original = ClampToScene(original, area);
        if (!start.IsFinite || !current.IsFinite) return original;
        var moved = original with
        {
            X = original.X + current.X - start.X,
            Y = original.Y + current.Y - start.Y,
        };
        return ClampToScene(moved, area);
    }
    [Obsolete("横固定。範囲 (キャンバスを持つ) を渡す")]
    public static WorldRect ResizeAspect(WorldRect original, WorldResizeCorner corner, WorldPoint current, double aspect) =>
        ResizeAspect(original, corner, current, aspect, default);

    public static WorldRect ResizeAspect(
        WorldRect original, WorldResizeCorner corner, WorldPoint current, double aspect, WorldPlacementArea area)
    {
        original = ClampToScene(original, area);
        if (corner == WorldResizeCorner.None || !current.IsFinite) return original;
        // A non-positive or non-finite aspect falls back to square.
        if (aspect <= 0 || !double.IsFinite(aspect)) aspect = 1;
        // The opposite corner stays anchored: dragging a left corner fixes the right edge, and
        // dragging a top corner fixes the bottom edge.
        bool fixedRight = corner is WorldResizeCorner.TopLeft or WorldResizeCorner.BottomLeft;
        bool fixedBottom = corner is WorldResizeCorner.TopLeft or WorldResizeCorner.TopRight;
        double fixedX = fixedRight ? original.Right : original.X;
        double fixedY = fixedBottom ? original.Bottom : original.Y;
        double width = Math.Max(MinObjectSize, Math.Abs(current.X - fixedX));
        double height = Math.Max(MinObjectSize, Math.Abs(current.Y - fixedY));
        // The side that is larger relative to the ratio wins, and the other side grows to match.
        // For example, with aspect 2 and distances 300×100, 3 > 2, so height becomes 150.
        if (width / height > aspect) height = width / aspect;
        else width = height * aspect;
        // 比率を保ったまま上限に収める。
        double fit = Math.Min(1, Math.Min(MaxObjectWidth / width, MaxObjectHeight / height));
        // For example, 4000×2000 gives fit = min(1, 0.96, 1.08) = 0.96, so the size becomes
        // 3840×1920.
        width *= fit;
        height *= fit;
        // The rectangle is rebuilt from the fixed corner, so the anchored edges hold unless the
        // final clamp moves them.
        double x = fixedRight ? fixedX - width : fixedX;
        double y = fixedBottom ? fixedY - height : fixedY;
        return ClampToScene(new WorldRect(x, y, width, height), area);
    }
    [Obsolete("横固定。キャンバスを渡す")]
    public static WorldRect ResizeAvatar(WorldRect original, WorldResizeCorner corner, WorldPoint current) =>
        ResizeAvatar(original, corner, current, WorldCanvasSize.Landscape);

    /// <summary>
    /// アバターの変形。比率を保ち、高さを 64–6480、幅を 25920 までに収める。
    /// </summary>
    public static WorldRect ResizeAvatar(WorldRect original, WorldResizeCorner corner, WorldPoint current, WorldCanvasSize canvas)
    {
        original = ClampAvatarToScene(original, canvas);
        if (corner == WorldResizeCorner.None || !current.IsFinite) return original;
        // Avatars keep their current ratio instead of taking one from the caller.
        double aspect = original.Width / original.Height;
        if (aspect <= 0 || !double.IsFinite(aspect)) aspect = 1;
        bool fixedRight = corner is WorldResizeCorner.TopLeft or WorldResizeCorner.BottomLeft;
        bool fixedBottom = corner is WorldResizeCorner.TopLeft or WorldResizeCorner.TopRight;
        double fixedX = fixedRight ? original.Right : original.X;
        double fixedY = fixedBottom ? original.Bottom : original.Y;
        double width = Math.Abs(current.X - fixedX);
        double height = Math.Abs(current.Y - fixedY);
        // This uses the same larger-side rule as ResizeAspect; the 1e-9 guard prevents division by
        // zero when the pointer is level with the fixed corner.
        if (width / Math.Max(height, 1e-9) > aspect) height = width / aspect;
        else width = height * aspect;
        // These tiny floors keep the following scale division finite even when the pointer sits on
        // the fixed corner.
        height = Math.Max(height, 1e-9);
        width = Math.Max(width, 1e-9);
        // 高さを 64–6480 に収め、幅が 25920 を超えるなら幅で縮める。比率は保つ。
        double scale = Math.Clamp(height, 64, 6480) / height;
        double maxWidth = 25920;
        // For example, with height 6000 and width 30000, scale starts at 1, but 30000 > 25920, so
        // scale becomes 0.864, giving 25920×5184.
        if (width * scale > maxWidth) scale = maxWidth / width;
        width *= scale;
        height *= scale;
        double x = fixedRight ? fixedX - width : fixedX;
        double y = fixedBottom ? fixedY - height : fixedY;
        return ClampAvatarToScene(new WorldRect(x, y, width, height), canvas);
    }
    [Obsolete("横固定。範囲 (キャンバスを持つ) を渡す")]
    public static WorldRect ResizeFree(WorldRect original, WorldResizeCorner corner, WorldPoint current) =>
        ResizeFree(original, corner, current, default);

    public static WorldRect ResizeFree(
        WorldRect original, WorldResizeCorner corner, WorldPoint current, WorldPlacementArea area)
    {
        original = ClampToScene(original, area);
        if (corner == WorldResizeCorner.None || !current.IsFinite) return original;
        bool fixedRight = corner is WorldResizeCorner.TopLeft or WorldResizeCorner.BottomLeft;
        bool fixedBottom = corner is WorldResizeCorner.TopLeft or WorldResizeCorner.TopRight;
        double fixedX = fixedRight ? original.Right : original.X;
        double fixedY = fixedBottom ? original.Bottom : original.Y;
        // Each side follows the pointer on its own, floored at 16, with no ratio kept; the upper
        // caps come only from the final clamp.
        double width = Math.Max(MinObjectSize, Math.Abs(current.X - fixedX));
        double height = Math.Max(MinObjectSize, Math.Abs(current.Y - fixedY));
        double x = fixedRight ? fixedX - width : fixedX;
        double y = fixedBottom ? fixedY - height : fixedY;
        return ClampToScene(new WorldRect(x, y, width, height), area);
    }
    [Obsolete("横固定。範囲 (キャンバスを持つ) を渡す")]
    public static WorldRect ClampToScene(WorldRect rect) => ClampToScene(rect, default);

    public static WorldRect ClampToScene(WorldRect rect, WorldPlacementArea area)
    {
        // Non-finite sizes fall back to 16 and are then held within 16–3840 wide and 16–2160 tall;
        // non-finite positions fall back to 0.
        double width = Math.Clamp(FiniteOr(rect.Width, MinObjectSize), MinObjectSize, MaxObjectWidth);
        double height = Math.Clamp(FiniteOr(rect.Height, MinObjectSize), MinObjectSize, MaxObjectHeight);
        // X is bounded so the right edge stays at least 32 past area.Left and the left edge at
        // least 32 before area.Right. For example, width 200 in an area from 0 to 1920 allows X
        // from −168 to 1888.
        return new WorldRect(
            Math.Clamp(FiniteOr(rect.X, 0), area.Left + RequiredVisibleSize - width, area.Right - RequiredVisibleSize),
            Math.Clamp(FiniteOr(rect.Y, 0), area.Top + RequiredVisibleSize - height, area.Bottom - RequiredVisibleSize),
            width, height);
    }
    [Obsolete("横固定。キャンバスを渡す")]
    public static WorldRect ClampAvatarToScene(WorldRect rect) => ClampAvatarToScene(rect, WorldCanvasSize.Landscape);

    /// <summary>
    /// アバター用。高さ 6480・幅 25920 を超えるなら比率を保って縮め、
    /// 少なくとも 20% がキャンバス内に残るよう位置を収める。
    /// </summary>
    public static WorldRect ClampAvatarToScene(WorldRect rect, WorldCanvasSize canvas)
    {
        // Width and height are first floored at 16 and 64, non-finite values take those floors,
        // and a non-finite position becomes 0.
        double width = Math.Max(FiniteOr(rect.Width, MinObjectSize), MinObjectSize);
        double height = Math.Max(FiniteOr(rect.Height, 64), 64);
        double x = FiniteOr(rect.X, 0), y = FiniteOr(rect.Y, 0);
        // 縮めるときは下辺の中央を保つ。
        double fit = Math.Min(1, Math.Min(6480 / height, 25920 / width));
        if (fit < 1)
        {
            // For example, height 8000 and width 4000 give fit 0.81, so y grows by 1520, x grows
            // by 380, and the size becomes 3240×6480.
            x += width * (1 - fit) / 2;
            y += height * (1 - fit);
            width *= fit; height *= fit;
        }
        // X may range from −0.8 of the width up to SceneWidth minus 0.2 of the width, and Y
        // likewise, so a fifth of the avatar stays on the canvas on each axis.
        double clampedX = Math.Clamp(x, -width * 0.8, canvas.SceneWidth - width * AvatarVisibleFraction);
        double clampedY = Math.Clamp(y, -height * 0.8, canvas.SceneHeight - height * AvatarVisibleFraction);
        return new WorldRect(clampedX, clampedY, width, height);
    }
    private static double FiniteOr(double value, double fallback) => double.IsFinite(value) ? value : fallback;
}

/// <summary>
/// 配置してよい範囲。ステージ内 (既定) か、ステージの外側まで広げた範囲。
/// 広げた範囲は固定の境界で止める。
/// </summary>
internal readonly record struct WorldPlacementArea(
    bool Extended,
    WorldCanvasSize Canvas = default)
{
    /// <summary>横固定時代の値。新規には MarginXOf(キャンバス) を使う。</summary>
    [Obsolete("横固定。MarginXOf(キャンバス) を使う (Doc/world_canvas_size_study_2026-11.md §7.3)")]
    public const double MarginX = 8640;
    /// <summary>横固定時代の値。新規には MarginYOf(キャンバス) を使う。</summary>
    [Obsolete("横固定。MarginYOf(キャンバス) を使う")]
    public const double MarginY = 4860;
    /// <summary>
    /// Fixed outer bounds for an extended area, whatever the canvas size; an extended area's edges
    /// never pass them.
    /// </summary>
    public const double LimitLeft = -8640;
    public const double LimitTop = -4860;
    public const double LimitRight = 10560;
    public const double LimitBottom = 5940;
    public const double PreviousMarginX = 1920;
    public const double PreviousMarginY = 1080;

    /// <summary>横固定時代の値。新規には StageOf(キャンバス) か For(設定) を使う (Doc/world_canvas_size_study_2026-11.md §7.3)</summary>
    [Obsolete("横固定。StageOf(キャンバス) か For(設定) を使う (Doc/world_canvas_size_study_2026-11.md §7.3)")]
    public static readonly WorldPlacementArea Stage = new(false, default);
    /// <summary>横固定時代の値。新規には ExtendedOf(キャンバス) か For(設定) を使う</summary>
    [Obsolete("横固定。ExtendedOf(キャンバス) か For(設定) を使う")]
    public static readonly WorldPlacementArea ExtendedArea = new(true, default);

    /// <summary>キャンバスのステージ内だけの範囲。</summary>
    public static WorldPlacementArea StageOf(WorldCanvasSize canvas) => new(false, canvas);

    /// <summary>キャンバスのステージ外まで広げた範囲。</summary>
    public static WorldPlacementArea ExtendedOf(WorldCanvasSize canvas) => new(true, canvas);

    /// <summary>同じキャンバスのステージ内だけの範囲。</summary>
    public WorldPlacementArea StageOnly => new(false, Canvas);

    /// <summary>
    /// An extended area reaches four and a half scene sizes beyond each side before the limits
    /// apply. For example, a 1920-wide canvas gives a margin of 8640, so Left = max(−8640, −8640)
    /// and Right = min(1920 + 8640, 10560) = 10560.
    /// </summary>
    public static double MarginXOf(WorldCanvasSize canvas) => canvas.SceneWidth * 9.0 / 2.0;
    public static double MarginYOf(WorldCanvasSize canvas) => canvas.SceneHeight * 9.0 / 2.0;

    /// <summary>
    /// Without Extended, the area is exactly the stage, from 0 to the scene width and height.
    /// </summary>
    public double Left => Extended ? Math.Max(-MarginXOf(Canvas), LimitLeft) : 0;
    public double Top => Extended ? Math.Max(-MarginYOf(Canvas), LimitTop) : 0;
    public double Right => Extended ? Math.Min(Canvas.SceneWidth + MarginXOf(Canvas), LimitRight) : Canvas.SceneWidth;
    public double Bottom => Extended ? Math.Min(Canvas.SceneHeight + MarginYOf(Canvas), LimitBottom) : Canvas.SceneHeight;

    /// <summary>設定から範囲を作る。</summary>
    public static WorldPlacementArea For(WorldSettingsState settings) =>
        new(settings.AllowViewZoom, settings.Canvas);

    /// <summary>横固定時代の値。新規には IsInsideStage(枠, キャンバス) を使う</summary>
    [Obsolete("横固定。IsInsideStage(枠, キャンバス) を使う")]
    public static bool IsInsideStage(WorldRect rect) => IsInsideStage(rect, WorldCanvasSize.Landscape);

    /// <summary>枠の少なくとも 32 がステージ内に入っているかどうか。</summary>
    public static bool IsInsideStage(WorldRect rect, WorldCanvasSize canvas) =>
        rect.IsFinite
            && rect.X >= 32 - rect.Width - 1e-9 && rect.X <= canvas.SceneWidth - 32 + 1e-9
            && rect.Y >= 32 - rect.Height - 1e-9 && rect.Y <= canvas.SceneHeight - 32 + 1e-9;

    /// <summary>
    /// Replaces the record's generated member printout so that ToString also lists the derived
    /// edges.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Extended = ").Append(Extended.ToString());
        builder.Append(", Canvas = ").Append(Canvas.ToString());
        builder.Append(", Left = ").Append(Left.ToString());
        builder.Append(", Top = ").Append(Top.ToString());
        builder.Append(", Right = ").Append(Right.ToString());
        builder.Append(", Bottom = ").Append(Bottom.ToString());
        return true;
    }
}

/// <summary>
/// ワールド座標上の矩形。
/// </summary>
internal readonly record struct WorldRect(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Right and Bottom are derived, so a negative width or height puts them left of X or above Y.
    /// </summary>
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y)
        && double.IsFinite(Width) && double.IsFinite(Height);
}
