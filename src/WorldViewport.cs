/*
 * Computes how a canvas is scaled and placed in the client. Calculate fits the canvas to the
 * client, multiplies by the clamped zoom, and uses AxisOffset to either center each axis or follow
 * the view center within the bounds; the result then maps points between client and world
 * coordinates. Invalid client sizes yield default, which IsUsable reports as unusable.
 */
namespace PribeZa;

/// <summary>
/// クライアント寸法・ズーム・見える範囲から、キャンバスの表示倍率とオフセットを出すビュー計算。
/// ワールド座標はキャンバス寸法 (<see cref="WorldCanvasSize"/>) を正として置き、見える範囲は
/// <see cref="WorldViewBounds"/> が運ぶ。横固定への定数アクセスは [Obsolete] にしてある。
/// </summary>
internal readonly record struct WorldViewport(
    double Scale,
    double OffsetX,
    double OffsetY,
    double DisplayWidth,
    double DisplayHeight)
{
    [System.Obsolete("横 (1920×1080) 固定。WorldCanvasSize.SceneWidth を使う (Doc/world_canvas_size_study_2026-11.md §7.3)")]
    public const double SceneWidth = 1920d;
    [System.Obsolete("横 (1920×1080) 固定。WorldCanvasSize.SceneHeight を使う (Doc/world_canvas_size_study_2026-11.md §7.3)")]
    public const double SceneHeight = 1080d;

    /// <summary>
    /// The default value (all zeros) fails this check, so callers can detect the result of an
    /// invalid client size.
    /// </summary>
    public bool IsUsable =>
        double.IsFinite(Scale)
        && double.IsFinite(OffsetX)
        && double.IsFinite(OffsetY)
        && double.IsFinite(DisplayWidth)
        && double.IsFinite(DisplayHeight)
        && Scale > 0d
        && DisplayWidth > 0d
        && DisplayHeight > 0d;

    [System.Obsolete("横固定。Calculate(幅, 高さ, WorldCanvasSize) を使う")]
    public static WorldViewport Calculate(double clientWidth, double clientHeight) =>
        Calculate(clientWidth, clientHeight, WorldCanvasSize.Landscape);

    /// <summary>そのキャンバスを全景で出すビュー。描画先の寸法はステージぴったり。</summary>
    public static WorldViewport Calculate(double clientWidth, double clientHeight, WorldCanvasSize canvas) =>
        Calculate(clientWidth, clientHeight, WorldViewState.IdentityFor(canvas), WorldViewBounds.StageOf(canvas));

    [System.Obsolete("横固定。Calculate(幅, 高さ, view, WorldViewBounds) を使う (範囲がキャンバスを運ぶ)")]
    public static WorldViewport Calculate(double clientWidth, double clientHeight, WorldViewState view) =>
        Calculate(clientWidth, clientHeight, view, WorldViewBounds.StageOf(WorldCanvasSize.Landscape));

    public static WorldViewport Calculate(double clientWidth, double clientHeight, WorldViewState view, WorldViewBounds bounds)
    {
        // A NaN, infinite, zero or negative client size returns default rather than a viewport.
        if (!double.IsFinite(clientWidth) || !double.IsFinite(clientHeight)
            || clientWidth <= 0d || clientHeight <= 0d)
            return default;

        // キャンバス全体がクライアントに収まる倍率に、ズームを掛ける。
        WorldCanvasSize canvas = bounds.Canvas;
        double sceneWidth = canvas.SceneWidth;
        double sceneHeight = canvas.SceneHeight;
        // e.g. a 1280×720 client on a 1920×1080 canvas gives a fit scale of about 0.667; with zoom
        // 2 the scale is about 1.333 and the display is 2560×1440.
        double fitScale = Math.Min(clientWidth / sceneWidth, clientHeight / sceneHeight);
        double zoom = WorldViewZoom.ClampZoom(view.Zoom);
        double scale = fitScale * zoom;
        double displayWidth = sceneWidth * scale;
        double displayHeight = sceneHeight * scale;

        // 全景のとき、または範囲が使えないときは、キャンバスのステージを範囲にする。
        if (view.IsIdentityFor(canvas) || !bounds.IsUsable)
            bounds = WorldViewBounds.StageOf(canvas);

        // Offsets use the bounds, which fall back to the canvas stage at identity or when the
        // given bounds are unusable.
        return new WorldViewport(
            scale,
            AxisOffset(clientWidth, view.CenterX, bounds.Left, bounds.Right, scale),
            AxisOffset(clientHeight, view.CenterY, bounds.Top, bounds.Bottom, scale),
            displayWidth,
            displayHeight);
    }

    /// <summary>1 軸のオフセット。収まるなら中央、収まらないなら見ている点が画面中央へ来る (端もそこまで)。</summary>
    private static double AxisOffset(double client, double center, double low, double high, double scale)
    {
        // If the bounds fit, they are centered: client 1000, bounds 0..1920 and scale 0.5 give a
        // span of 960 and an offset of 20. The small tolerance keeps an exact fit from being
        // treated as overflow because of rounding.
        if ((high - low) * scale <= client + 0.000000001d)
            return (client - (low + high) * scale) / 2d;

        // A non-finite center falls back to the middle of the bounds.
        if (!double.IsFinite(center))
            center = (low + high) / 2d;

        // Otherwise the viewed point goes to the client center, clamped so neither bound edge
        // moves inside the client edge; e.g. client 1000, scale 1, bounds 0..1920 and center 100
        // give 400, which is clamped to 0.
        return Math.Clamp(client / 2d - center * scale, client - high * scale, -low * scale);
    }

    /// <summary>
    /// An unusable viewport returns the length unchanged instead of dividing by a zero or invalid
    /// scale.
    /// </summary>
    public double ClientLengthToWorld(double clientLength) =>
        IsUsable ? clientLength / Scale : clientLength;

    /// <summary>
    /// On a default viewport, every point maps to (0, 0).
    /// </summary>
    public WorldPoint WorldToClient(WorldPoint point) =>
        new(OffsetX + point.X * Scale, OffsetY + point.Y * Scale);

    public bool TryClientToWorld(WorldPoint point, out WorldPoint world)
    {
        // Points outside the displayed canvas return false, so clicks in the margins around the
        // canvas never map to world coordinates; points exactly on an edge count as inside.
        if (!IsUsable
            || !point.IsFinite
            || point.X < OffsetX
            || point.Y < OffsetY
            || point.X > OffsetX + DisplayWidth
            || point.Y > OffsetY + DisplayHeight)
        {
            world = default;
            return false;
        }

        world = new WorldPoint((point.X - OffsetX) / Scale, (point.Y - OffsetY) / Scale);
        return true;
    }
}

/// <summary>
/// TryClientToWorld checks IsFinite to reject NaN or infinite input points.
/// </summary>
internal readonly record struct WorldPoint(double X, double Y)
{
    public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y);
}
