namespace PribeZa;

/// <summary>
/// The world range the view may show and scroll over (world units), with the canvas it belongs
/// to. The default is unusable, which the viewport reads as "the canvas's stage".
/// </summary>
internal readonly record struct WorldViewBounds(
    double Left,
    double Top,
    double Right,
    double Bottom,
    WorldCanvasSize Canvas = default)
{
    public bool IsUsable =>
        double.IsFinite(Left) && double.IsFinite(Top) && double.IsFinite(Right) && double.IsFinite(Bottom)
        && Right > Left && Bottom > Top;

    public static WorldViewBounds StageOf(WorldCanvasSize canvas) =>
        new(0, 0, canvas.SceneWidth, canvas.SceneHeight, canvas);

    public static WorldViewBounds For(WorldPlacementArea area) =>
        new(area.Left, area.Top, area.Right, area.Bottom, area.Canvas);
}
