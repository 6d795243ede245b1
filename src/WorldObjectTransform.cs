using System.Numerics;

namespace PribeZa;

/// <summary>
/// Rotation (degrees, clockwise, 0 to below 360, about the rectangle's centre) and flip of world
/// objects: the bounds of a turned rectangle, hit tests, corners and handles, and the drawing
/// matrix. The rectangle itself stays unrotated; rotation and flip are applied around it.
/// </summary>
internal static class WorldObjectTransform
{
    /// <summary>Shift held while turning snaps to this step.</summary>
    public const double SnapDegrees = 15;

    /// <summary>Any finite angle into [0, 360); a non-finite one reads as 0.</summary>
    public static double Normalize(double degrees)
    {
        if (!double.IsFinite(degrees)) return 0;
        double value = degrees % 360;
        if (value < 0) value += 360;
        return value >= 360 ? 0 : value;
    }

    public static bool IsValidRotation(double degrees) => double.IsFinite(degrees) && degrees >= 0 && degrees < 360;

    /// <summary>Flip is a two-bit set (horizontal, vertical).</summary>
    public static bool IsValidFlip(int flip) => flip is >= 0 and <= 3;

    public static bool IsRotated(double degrees) => Normalize(degrees) != 0;

    public static WorldPoint Center(WorldRect rect) => new(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);

    /// <summary>Turns point about pivot by degrees (clockwise on screen, y down).</summary>
    public static WorldPoint RotatePoint(WorldPoint point, WorldPoint pivot, double degrees)
    {
        double radians = degrees * Math.PI / 180;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        double dx = point.X - pivot.X, dy = point.Y - pivot.Y;
        return new WorldPoint(pivot.X + dx * cos - dy * sin, pivot.Y + dx * sin + dy * cos);
    }

    /// <summary>The axis-aligned box around the turned rectangle.</summary>
    public static WorldRect Bounds(WorldRect rect, double degrees)
    {
        if (!IsRotated(degrees)) return rect;
        double radians = Normalize(degrees) * Math.PI / 180;
        double cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));
        double width = rect.Width * cos + rect.Height * sin;
        double height = rect.Width * sin + rect.Height * cos;
        var center = Center(rect);
        return new WorldRect(center.X - width / 2, center.Y - height / 2, width, height);
    }

    /// <summary>A world point in the rectangle's own unturned, unflipped frame.</summary>
    public static WorldPoint ToLocal(WorldPoint world, WorldRect rect, double degrees, WorldFlip flip = WorldFlip.None)
    {
        var center = Center(rect);
        var local = RotatePoint(world, center, -Normalize(degrees));
        double x = (flip & WorldFlip.Horizontal) != 0 ? 2 * center.X - local.X : local.X;
        double y = (flip & WorldFlip.Vertical) != 0 ? 2 * center.Y - local.Y : local.Y;
        return new WorldPoint(x, y);
    }

    /// <summary>Edges count as inside.</summary>
    public static bool Contains(WorldRect rect, double degrees, WorldPoint point)
    {
        var local = ToLocal(point, rect, degrees);
        return local.X >= rect.X && local.X <= rect.Right && local.Y >= rect.Y && local.Y <= rect.Bottom;
    }

    /// <summary>Where a corner of the turned rectangle is in the world.</summary>
    public static WorldPoint Corner(WorldRect rect, double degrees, WorldResizeCorner corner)
    {
        var point = corner switch
        {
            WorldResizeCorner.TopRight => new WorldPoint(rect.Right, rect.Y),
            WorldResizeCorner.BottomLeft => new WorldPoint(rect.X, rect.Bottom),
            WorldResizeCorner.BottomRight => new WorldPoint(rect.Right, rect.Bottom),
            _ => new WorldPoint(rect.X, rect.Y),
        };
        return RotatePoint(point, Center(rect), Normalize(degrees));
    }

    /// <summary>The rotation handle: offset above the middle of the top edge, turned with the rectangle.</summary>
    public static WorldPoint RotationHandle(WorldRect rect, double degrees, double offset) =>
        RotatePoint(new WorldPoint(rect.X + rect.Width / 2, rect.Y - offset), Center(rect), Normalize(degrees));

    /// <summary>
    /// The angle while dragging the handle: the start angle turned by how far the pointer went
    /// round the centre; with snap it lands on 15° steps.
    /// </summary>
    public static double DragRotation(double startDegrees, WorldPoint center, WorldPoint pointerStart, WorldPoint pointer, bool snap)
    {
        double from = Math.Atan2(pointerStart.Y - center.Y, pointerStart.X - center.X);
        double to = Math.Atan2(pointer.Y - center.Y, pointer.X - center.X);
        double degrees = Normalize(startDegrees + (to - from) * 180 / Math.PI);
        return snap ? Normalize(Math.Round(degrees / SnapDegrees) * SnapDegrees) : degrees;
    }

    /// <summary>
    /// A flip seen on screen: the object flips in its own frame and its angle mirrors, so it
    /// looks mirrored across the screen's vertical (or horizontal) axis.
    /// </summary>
    public static (double Rotation, WorldFlip Flip) FlipOnScreen(double degrees, WorldFlip flip, bool horizontal) =>
        (Normalize(-degrees), flip ^ (horizontal ? WorldFlip.Horizontal : WorldFlip.Vertical));

    /// <summary>
    /// Resizing a turned rectangle: the corner opposite the dragged one stays where it is on
    /// screen. aspect above 0 keeps that width-to-height ratio.
    /// </summary>
    public static WorldRect ResizeRotated(WorldRect original, double degrees, WorldResizeCorner corner,
        WorldPoint pointer, double aspect, WorldPlacementArea area)
    {
        if (corner == WorldResizeCorner.None || !pointer.IsFinite) return original;
        var opposite = corner switch
        {
            WorldResizeCorner.TopLeft => WorldResizeCorner.BottomRight,
            WorldResizeCorner.TopRight => WorldResizeCorner.BottomLeft,
            WorldResizeCorner.BottomLeft => WorldResizeCorner.TopRight,
            _ => WorldResizeCorner.TopLeft,
        };
        var anchor = Corner(original, degrees, opposite);
        // The pointer in the frame turned with the object, measured from the fixed corner.
        var local = RotatePoint(pointer, anchor, -Normalize(degrees));
        double width = Math.Max(WorldObjectGeometry.MinObjectSize, Math.Abs(local.X - anchor.X));
        double height = Math.Max(WorldObjectGeometry.MinObjectSize, Math.Abs(local.Y - anchor.Y));
        if (aspect > 0 && double.IsFinite(aspect))
        {
            if (width / height > aspect) height = width / aspect;
            else width = height * aspect;
        }
        bool left = corner is WorldResizeCorner.TopLeft or WorldResizeCorner.BottomLeft;
        bool top = corner is WorldResizeCorner.TopLeft or WorldResizeCorner.TopRight;
        // Centre of the new rectangle in the turned frame, then back to the world.
        var localCenter = new WorldPoint(anchor.X + (left ? -width : width) / 2, anchor.Y + (top ? -height : height) / 2);
        var center = RotatePoint(localCenter, anchor, Normalize(degrees));
        return new WorldRect(center.X - width / 2, center.Y - height / 2, width, height);
    }

    /// <summary>The drawing matrix for content laid out in rect: flip and turn about its centre.</summary>
    public static Matrix3x2 Matrix(WorldRect rect, double degrees, WorldFlip flip)
    {
        var center = new Vector2((float)(rect.X + rect.Width / 2), (float)(rect.Y + rect.Height / 2));
        var scale = Matrix3x2.CreateScale(
            (flip & WorldFlip.Horizontal) != 0 ? -1 : 1,
            (flip & WorldFlip.Vertical) != 0 ? -1 : 1,
            center);
        return scale * Matrix3x2.CreateRotation((float)(Normalize(degrees) * Math.PI / 180), center);
    }
}
