namespace PribeZa;

/// <summary>
/// The zoom and scroll rules of the world view: the zoom range, keeping the view centre inside
/// the bounds, zooming about a point, panning, and where the stage and the background land in the
/// client area (and which part of a pixel image is visible there).
/// </summary>
internal static class WorldViewZoom
{
    public const double MinZoom = 0.1;
    public const double MaxZoom = 4;

    /// <summary>A non-finite zoom reads as 1.</summary>
    public static double ClampZoom(double zoom) =>
        double.IsFinite(zoom) ? Math.Clamp(zoom, MinZoom, MaxZoom) : 1d;

    /// <summary>Zoom into range and the centre inside the bounds (the stage when the bounds are unusable).</summary>
    public static WorldViewState Clamp(WorldViewState view, double spaceWidth, double spaceHeight, WorldViewBounds bounds)
    {
        if (!bounds.IsUsable)
            bounds = new WorldViewBounds(0, 0, spaceWidth, spaceHeight, bounds.Canvas);
        double x = double.IsFinite(view.CenterX) ? Math.Clamp(view.CenterX, bounds.Left, bounds.Right) : (bounds.Left + bounds.Right) / 2d;
        double y = double.IsFinite(view.CenterY) ? Math.Clamp(view.CenterY, bounds.Top, bounds.Bottom) : (bounds.Top + bounds.Bottom) / 2d;
        return new WorldViewState(ClampZoom(view.Zoom), x, y);
    }

    /// <summary>Zooms by factor keeping the world point (x, y) where it is on screen.</summary>
    public static WorldViewState ZoomAt(WorldViewState view, double spaceWidth, double spaceHeight,
        double x, double y, double factor, WorldViewBounds bounds)
    {
        double zoom = ClampZoom(view.Zoom * factor);
        double keep = view.Zoom / zoom;
        return Clamp(new WorldViewState(zoom, x + (view.CenterX - x) * keep, y + (view.CenterY - y) * keep),
            spaceWidth, spaceHeight, bounds);
    }

    /// <summary>Moves the view with a drag of (dx, dy) space units, so the content follows the pointer.</summary>
    public static WorldViewState PanBy(WorldViewState view, double spaceWidth, double spaceHeight,
        double dx, double dy, WorldViewBounds bounds)
    {
        double zoom = ClampZoom(view.Zoom);
        return Clamp(view with { CenterX = view.CenterX - dx / zoom, CenterY = view.CenterY - dy / zoom },
            spaceWidth, spaceHeight, bounds);
    }

    /// <summary>Where the whole stage lands in the client.</summary>
    public static WorldClientRect StageRect(in WorldViewport viewport) =>
        new(viewport.OffsetX, viewport.OffsetY, viewport.DisplayWidth, viewport.DisplayHeight);

    /// <summary>The part of the stage inside the client; empty when none is.</summary>
    public static WorldClientRect VisibleStage(in WorldViewport viewport, double clientWidth, double clientHeight) =>
        Intersect(StageRect(in viewport), new WorldClientRect(0, 0, clientWidth, clientHeight));

    /// <summary>True when the client shows something beyond the stage's edges.</summary>
    public static bool ShowsOutsideStage(WorldViewport viewport, double clientWidth, double clientHeight)
    {
        if (!viewport.IsUsable) return false;
        var stage = StageRect(in viewport);
        const double Epsilon = 0.5;
        return stage.X > Epsilon || stage.Y > Epsilon
            || stage.Right < clientWidth - Epsilon || stage.Bottom < clientHeight - Epsilon;
    }

    /// <summary>
    /// An image of pixelWidth x pixelHeight drawn over rect, cut to target: the client rectangle it
    /// covers and the pixel rectangle that shows there. False when nothing is visible.
    /// </summary>
    public static bool TryVisibleBlit(in WorldClientRect rect, in WorldClientRect target, double pixelWidth, double pixelHeight,
        out WorldClientRect destination, out WorldClientRect source)
    {
        destination = Intersect(rect, target);
        source = default;
        if (destination.IsEmpty || rect.IsEmpty || !(pixelWidth > 0) || !(pixelHeight > 0))
            return false;
        double sx = pixelWidth / rect.Width;
        double sy = pixelHeight / rect.Height;
        source = new WorldClientRect((destination.X - rect.X) * sx, (destination.Y - rect.Y) * sy,
            destination.Width * sx, destination.Height * sy);
        return !source.IsEmpty;
    }

    /// <summary>
    /// Where the background lands: fixed backgrounds stay fitted to the client; scrolling ones
    /// follow the view by the parallax factor. Either is then enlarged about its centre by the
    /// background zoom.
    /// </summary>
    public static WorldClientRect BackgroundRect(double width, double height, WorldViewState view,
        in WorldViewSettings settings, WorldViewBounds bounds = default)
    {
        var normalized = settings.Normalize();
        var canvas = bounds.Canvas;
        var backgroundView = normalized.BackgroundMode == WorldBackgroundViewMode.Fixed
            ? WorldViewState.IdentityFor(canvas)
            : new WorldViewState(view.Zoom,
                canvas.CenterX + (view.CenterX - canvas.CenterX) * normalized.BackgroundParallax,
                canvas.CenterY + (view.CenterY - canvas.CenterY) * normalized.BackgroundParallax);
        var viewport = WorldViewport.Calculate(width, height, backgroundView, WorldViewBounds.StageOf(canvas));
        if (!viewport.IsUsable) return default;
        var stage = StageRect(in viewport);
        double zoom = normalized.BackgroundZoom;
        return new WorldClientRect(
            stage.X - stage.Width * (zoom - 1) / 2, stage.Y - stage.Height * (zoom - 1) / 2,
            stage.Width * zoom, stage.Height * zoom);
    }

    /// <summary>The background zoom the output uses, from the world's settings.</summary>
    public static double OutputBackgroundZoom(WorldSettingsState settings) =>
        WorldViewSettings.Of(settings).Normalize().BackgroundZoom;

    /// <summary>True when the background cannot simply be drawn with the stage.</summary>
    public static bool NeedsSeparateBackground(WorldViewport viewport, WorldClientRect backgroundRect, double backgroundZoom) =>
        backgroundZoom > 1.000001 || backgroundRect != StageRect(in viewport);

    private static WorldClientRect Intersect(WorldClientRect a, WorldClientRect b)
    {
        double x = Math.Max(a.X, b.X), y = Math.Max(a.Y, b.Y);
        double r = Math.Min(a.Right, b.Right), bottom = Math.Min(a.Bottom, b.Bottom);
        return r > x && bottom > y ? new WorldClientRect(x, y, r - x, bottom - y) : default;
    }
}
