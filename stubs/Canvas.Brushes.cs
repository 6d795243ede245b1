// Stand-in for Win2D (Microsoft.Graphics.Canvas.Brushes), which no registry here serves.
// Brushes keep their settings; nothing is painted with them.
using System.Numerics;
using Windows.Foundation;
using Windows.UI;

namespace Microsoft.Graphics.Canvas.Brushes;

/// <summary>
/// Dispose on these brushes does nothing, whereas Win2D brushes release their underlying Direct2D
/// brush when disposed.
/// </summary>
public interface ICanvasBrush : IDisposable
{
    float Opacity { get; set; }
    Matrix3x2 Transform { get; set; }
}

public struct CanvasGradientStop
{
    public float Position;
    public Color Color;
}

public abstract class CanvasBrushBase : ICanvasBrush
{
    protected CanvasBrushBase(ICanvasResourceCreator creator) => Device = creator?.Device ?? CanvasDevice.GetSharedDevice();
    public CanvasDevice Device { get; }
    public float Opacity { get; set; } = 1f;
    public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;
    public void Dispose() { }
}

public class CanvasSolidColorBrush : CanvasBrushBase
{
    public CanvasSolidColorBrush(ICanvasResourceCreator creator, Color color) : base(creator) => Color = color;
    public Color Color { get; set; }
}

public class CanvasImageBrush : CanvasBrushBase
{
    public CanvasImageBrush(ICanvasResourceCreator creator) : base(creator) { }
    public CanvasImageBrush(ICanvasResourceCreator creator, ICanvasImage image) : base(creator) => Image = image;
    public ICanvasImage? Image { get; set; }
    public CanvasEdgeBehavior ExtendX { get; set; }
    public CanvasEdgeBehavior ExtendY { get; set; }
    public Rect? SourceRectangle { get; set; }
    public CanvasImageInterpolation Interpolation { get; set; } = CanvasImageInterpolation.Linear;
}

public class CanvasLinearGradientBrush : CanvasBrushBase
{
    public CanvasLinearGradientBrush(ICanvasResourceCreator creator, Color startColor, Color endColor) : base(creator)
        => Stops = new[] { new CanvasGradientStop { Position = 0, Color = startColor }, new CanvasGradientStop { Position = 1, Color = endColor } };
    public CanvasLinearGradientBrush(ICanvasResourceCreator creator, CanvasGradientStop[] gradientStops) : base(creator) => Stops = gradientStops;
    public CanvasGradientStop[] Stops { get; }
    public Vector2 StartPoint { get; set; }
    public Vector2 EndPoint { get; set; }
}

public class CanvasRadialGradientBrush : CanvasBrushBase
{
    public CanvasRadialGradientBrush(ICanvasResourceCreator creator, Color startColor, Color endColor) : base(creator)
        => Stops = new[] { new CanvasGradientStop { Position = 0, Color = startColor }, new CanvasGradientStop { Position = 1, Color = endColor } };
    public CanvasRadialGradientBrush(ICanvasResourceCreator creator, CanvasGradientStop[] gradientStops) : base(creator) => Stops = gradientStops;
    public CanvasGradientStop[] Stops { get; }
    public Vector2 Center { get; set; }
    public Vector2 OriginOffset { get; set; }
    public float RadiusX { get; set; }
    public float RadiusY { get; set; }
}
