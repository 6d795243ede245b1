namespace PribeZa;

/// <summary>
/// Snapping for one drag: the layout grid (off while Option/Alt is held), the guides to other
/// objects, and the display scale that turns screen distances into world distances.
/// </summary>
internal readonly record struct WorldSnapOptions(bool GridEnabled, double GridSize, bool GuidesEnabled, double DisplayScale)
{
    public static WorldSnapOptions Resolve(bool gridEnabled, double gridSize, bool guidesEnabled, bool altDown, double displayScale) =>
        new(gridEnabled && !altDown && gridSize > 0, gridSize, guidesEnabled && !altDown,
            double.IsFinite(displayScale) && displayScale > 0 ? displayScale : 1);
}
