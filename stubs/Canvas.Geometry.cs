// Stand-in for Win2D (Microsoft.Graphics.Canvas.Geometry), which no registry here serves.
// Geometries keep only their bounding box; nothing is tessellated or drawn.
using System.Numerics;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;

namespace Microsoft.Graphics.Canvas.Geometry;

public enum CanvasFigureLoop { Open, Closed }
public enum CanvasFigureFill { Default, DoesNotAffectFills }
public enum CanvasFilledRegionDetermination { Alternate, Winding }
public enum CanvasCapStyle { Flat, Square, Round, Triangle }
public enum CanvasLineJoin { Miter, Bevel, Round, MiterOrBevel }
public enum CanvasDashStyle { Solid, Dash, Dot, DashDot, DashDotDot }
public enum CanvasArcSize { Small, Large }
public enum CanvasSweepDirection { CounterClockwise, Clockwise }
public enum CanvasGeometryCombine { Union, Intersect, Xor, Exclude }

public class CanvasStrokeStyle : IDisposable
{
    public CanvasCapStyle StartCap { get; set; }
    public CanvasCapStyle EndCap { get; set; }
    public CanvasCapStyle DashCap { get; set; }
    public CanvasLineJoin LineJoin { get; set; }
    public CanvasDashStyle DashStyle { get; set; }
    public float[] CustomDashStyle { get; set; } = Array.Empty<float>();
    public float DashOffset { get; set; }
    public float MiterLimit { get; set; } = 10f;
    public void Dispose() { }
}

public struct CanvasTriangleVertices
{
    public Vector2 Vertex1;
    public Vector2 Vertex2;
    public Vector2 Vertex3;
}

public class CanvasGeometry : IDisposable
{
    readonly Rect bounds;

    CanvasGeometry(ICanvasResourceCreator? creator, Rect bounds)
    {
        Device = creator?.Device ?? CanvasDevice.GetSharedDevice();
        this.bounds = bounds;
    }

    public CanvasDevice Device { get; }

    static Rect BoundsOf(IEnumerable<Vector2> points)
    {
        var list = points.ToList();
        if (list.Count == 0) return Rect.Empty;
        float x0 = list.Min(p => p.X), y0 = list.Min(p => p.Y), x1 = list.Max(p => p.X), y1 = list.Max(p => p.Y);
        return new Rect(x0, y0, x1 - x0, y1 - y0);
    }

    public static CanvasGeometry CreateRectangle(ICanvasResourceCreator creator, Rect rect) => new(creator, rect);
    public static CanvasGeometry CreateRectangle(ICanvasResourceCreator creator, float x, float y, float w, float h) => new(creator, new Rect(x, y, w, h));
    /// <summary>
    /// The radii are ignored and the bounds stay those of the rectangle; Win2D builds the rounded
    /// outline.
    /// </summary>
    public static CanvasGeometry CreateRoundedRectangle(ICanvasResourceCreator creator, Rect rect, float radiusX, float radiusY) => new(creator, rect);
    public static CanvasGeometry CreateRoundedRectangle(ICanvasResourceCreator creator, float x, float y, float w, float h, float radiusX, float radiusY)
        => new(creator, new Rect(x, y, w, h));
    public static CanvasGeometry CreateEllipse(ICanvasResourceCreator creator, Vector2 center, float radiusX, float radiusY)
        => new(creator, new Rect(center.X - radiusX, center.Y - radiusY, radiusX * 2, radiusY * 2));
    public static CanvasGeometry CreateEllipse(ICanvasResourceCreator creator, float x, float y, float radiusX, float radiusY)
        => CreateEllipse(creator, new Vector2(x, y), radiusX, radiusY);
    public static CanvasGeometry CreateCircle(ICanvasResourceCreator creator, Vector2 center, float radius) => CreateEllipse(creator, center, radius, radius);
    public static CanvasGeometry CreateCircle(ICanvasResourceCreator creator, float x, float y, float radius) => CreateEllipse(creator, new Vector2(x, y), radius, radius);
    public static CanvasGeometry CreatePolygon(ICanvasResourceCreator creator, Vector2[] points) => new(creator, BoundsOf(points));
    public static CanvasGeometry CreatePath(CanvasPathBuilder pathBuilder) => new(pathBuilder.Device, BoundsOf(pathBuilder.Points));
    public static CanvasGeometry CreateText(CanvasTextLayout textLayout) => new(null, textLayout.LayoutBounds);
    public static CanvasGeometry CreateGroup(ICanvasResourceCreator creator, CanvasGeometry[] geometries,
        CanvasFilledRegionDetermination filledRegionDetermination = CanvasFilledRegionDetermination.Alternate)
    {
        var r = Rect.Empty;
        foreach (var g in geometries) r.Union(g.bounds);
        return new(creator, r);
    }

    public CanvasGeometry Transform(Matrix3x2 transform) => new(Device, TransformBounds(bounds, transform));
    public CanvasGeometry CombineWith(CanvasGeometry other, Matrix3x2 otherTransform, CanvasGeometryCombine combine)
    {
        var r = bounds;
        // Union, Intersect and Xor all give the union of both boxes, and Exclude keeps this box
        // unchanged; Win2D computes the real combined shape, so an intersection there can be
        // smaller than either input.
        if (combine != CanvasGeometryCombine.Exclude) r.Union(TransformBounds(other.bounds, otherTransform));
        return new(Device, r);
    }
    /// <summary>
    /// These return the same geometry, so a stroke does not widen the bounds; in Win2D, Stroke
    /// builds a new geometry that grows by half the stroke width on each side.
    /// </summary>
    public CanvasGeometry Outline() => this;
    public CanvasGeometry Stroke(float strokeWidth) => this;
    public CanvasGeometry Stroke(float strokeWidth, CanvasStrokeStyle strokeStyle) => this;

    public Rect ComputeBounds() => bounds;
    public Rect ComputeBounds(Matrix3x2 transform) => TransformBounds(bounds, transform);
    /// <summary>
    /// Only the bounding box is tested, so a point in a circle's corner counts as inside, unlike
    /// Win2D, which tests the filled shape.
    /// </summary>
    public bool FillContainsPoint(Vector2 point) => bounds.Contains(new Point(point.X, point.Y));
    /// <summary>
    /// No triangles are produced, whereas Win2D splits the fill into triangles.
    /// </summary>
    public CanvasTriangleVertices[] Tessellate() => Array.Empty<CanvasTriangleVertices>();

    static Rect TransformBounds(Rect r, Matrix3x2 m)
    {
        if (r.IsEmpty) return r;
        return BoundsOf(new[]
        {
            Vector2.Transform(new Vector2((float)r.Left, (float)r.Top), m),
            Vector2.Transform(new Vector2((float)r.Right, (float)r.Top), m),
            Vector2.Transform(new Vector2((float)r.Left, (float)r.Bottom), m),
            Vector2.Transform(new Vector2((float)r.Right, (float)r.Bottom), m),
        });
    }

    public void Dispose() { }
}

/// <summary>Collects the points of a path (control points too), for the bounds of the geometry made from it.</summary>
public class CanvasPathBuilder : IDisposable
{
    internal readonly List<Vector2> Points = new();

    public CanvasPathBuilder(ICanvasResourceCreator creator) => Device = creator?.Device ?? CanvasDevice.GetSharedDevice();

    internal CanvasDevice Device { get; }

    public void BeginFigure(Vector2 startPoint, CanvasFigureFill figureFill = CanvasFigureFill.Default) => Points.Add(startPoint);
    public void BeginFigure(float x, float y, CanvasFigureFill figureFill = CanvasFigureFill.Default) => Points.Add(new(x, y));
    public void AddLine(Vector2 endPoint) => Points.Add(endPoint);
    public void AddLine(float x, float y) => Points.Add(new(x, y));
    public void AddCubicBezier(Vector2 controlPoint1, Vector2 controlPoint2, Vector2 endPoint) => Points.AddRange(new[] { controlPoint1, controlPoint2, endPoint });
    public void AddQuadraticBezier(Vector2 controlPoint, Vector2 endPoint) => Points.AddRange(new[] { controlPoint, endPoint });
    public void AddArc(Vector2 endPoint, float radiusX, float radiusY, float rotationAngle, CanvasSweepDirection sweepDirection, CanvasArcSize arcSize)
        => Points.Add(endPoint);
    public void AddArc(Vector2 centerPoint, float radiusX, float radiusY, float startAngle, float sweepAngle)
    {
        Points.Add(centerPoint + new Vector2(radiusX, radiusY));
        Points.Add(centerPoint - new Vector2(radiusX, radiusY));
    }
    public void EndFigure(CanvasFigureLoop figureLoop) { }
    public void SetFilledRegionDetermination(CanvasFilledRegionDetermination filledRegionDetermination) { }
    public void Dispose() { }
}
