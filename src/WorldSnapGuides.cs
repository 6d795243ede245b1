namespace PribeZa;

/// <summary>
/// Snap guides for one drag: the stage edges and centre lines and the edges and centres of the other
/// objects (added at the start of the drag). A moved or resized edge within 8 screen pixels of a
/// guide snaps onto it and the guide is shown; otherwise the layout grid (when on) applies.
/// </summary>
internal sealed class WorldSnapGuides
{
    private const double SnapPixels = 8;
    private readonly List<double> xs = new();
    private readonly List<double> ys = new();

    public bool HasVerticalGuide { get; private set; }
    public bool HasHorizontalGuide { get; private set; }
    public double VerticalGuideX { get; private set; }
    public double HorizontalGuideY { get; private set; }

    public void Begin(WorldCanvasSize canvas)
    {
        xs.Clear();
        ys.Clear();
        ClearGuides();
        xs.AddRange([0, canvas.CenterX, canvas.SceneWidth]);
        ys.AddRange([0, canvas.CenterY, canvas.SceneHeight]);
    }

    public void AddObject(WorldRect bounds)
    {
        if (!bounds.IsFinite) return;
        xs.AddRange([bounds.X, bounds.X + bounds.Width / 2, bounds.Right]);
        ys.AddRange([bounds.Y, bounds.Y + bounds.Height / 2, bounds.Bottom]);
    }

    public void ClearGuides()
    {
        HasVerticalGuide = HasHorizontalGuide = false;
    }

    /// <summary>
    /// The offset to add to a moved rect: per axis, the nearest guide to its left/centre/right (or
    /// top/centre/bottom) edge, else the grid step nearest to origin.
    /// </summary>
    public WorldPoint SnapMoveOffset(WorldRect moving, WorldPoint origin, in WorldSnapOptions options)
    {
        ClearGuides();
        if (!moving.IsFinite || !origin.IsFinite) return new(0, 0);
        double reach = SnapPixels / options.DisplayScale;
        double dx = 0, dy = 0;
        if (options.GuidesEnabled && Nearest(xs, [moving.X, moving.X + moving.Width / 2, moving.Right], reach, out double gx, out double offsetX))
        {
            dx = offsetX;
            HasVerticalGuide = true;
            VerticalGuideX = gx;
        }
        else if (options.GridEnabled)
        {
            dx = Grid(origin.X, options.GridSize) - origin.X;
        }
        if (options.GuidesEnabled && Nearest(ys, [moving.Y, moving.Y + moving.Height / 2, moving.Bottom], reach, out double gy, out double offsetY))
        {
            dy = offsetY;
            HasHorizontalGuide = true;
            HorizontalGuideY = gy;
        }
        else if (options.GridEnabled)
        {
            dy = Grid(origin.Y, options.GridSize) - origin.Y;
        }
        return new(dx, dy);
    }

    /// <summary>The dragged corner snapped per axis to the nearest guide, else to the grid.</summary>
    public WorldPoint SnapResizePoint(WorldPoint point, in WorldSnapOptions options)
    {
        ClearGuides();
        if (!point.IsFinite) return point;
        double reach = SnapPixels / options.DisplayScale;
        double x = point.X, y = point.Y;
        if (options.GuidesEnabled && Nearest(xs, [point.X], reach, out double gx, out _))
        {
            x = gx;
            HasVerticalGuide = true;
            VerticalGuideX = gx;
        }
        else if (options.GridEnabled) x = Grid(point.X, options.GridSize);
        if (options.GuidesEnabled && Nearest(ys, [point.Y], reach, out double gy, out _))
        {
            y = gy;
            HasHorizontalGuide = true;
            HorizontalGuideY = gy;
        }
        else if (options.GridEnabled) y = Grid(point.Y, options.GridSize);
        return new(x, y);
    }

    /// <summary>An aspect-kept resize whose dragged corner is snapped first.</summary>
    public WorldRect ResizeAspectSnapped(WorldRect original, WorldResizeCorner corner, WorldPoint point, double aspect,
        in WorldSnapOptions options, WorldPlacementArea area) =>
        WorldObjectGeometry.ResizeAspect(original, corner, SnapResizePoint(point, in options), aspect, area);

    // The guide nearest to any of the edges, within reach; offset is what moves that edge onto it.
    private static bool Nearest(List<double> guides, double[] edges, double reach, out double guide, out double offset)
    {
        guide = offset = 0;
        double best = double.PositiveInfinity;
        foreach (double candidate in guides)
        {
            foreach (double edge in edges)
            {
                double distance = Math.Abs(candidate - edge);
                if (distance <= reach && distance < best)
                {
                    best = distance;
                    guide = candidate;
                    offset = candidate - edge;
                }
            }
        }
        return best <= reach;
    }

    private static double Grid(double value, double size) =>
        size > 0 && double.IsFinite(size) ? Math.Round(value / size, MidpointRounding.AwayFromZero) * size : value;
}
