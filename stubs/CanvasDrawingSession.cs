// Stand-in for Win2D (Microsoft.Graphics.Canvas), which no registry here serves.
// The drawing session draws nothing: every drawing call returns at once; only the state is kept.
using System.Numerics;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;

namespace Microsoft.Graphics.Canvas;

public enum CanvasComposite { SourceOver, DestinationOver, SourceIn, DestinationIn, SourceOut, DestinationOut, SourceAtop, DestinationAtop, Xor, Add, Copy, BoundedCopy, MaskInvert }

public class CanvasDrawingSession : ICanvasResourceCreatorWithDpi, IDisposable
{
    public CanvasDrawingSession(CanvasDevice device, float dpi = 96f)
    {
        Device = device;
        Dpi = dpi;
    }

    public CanvasDevice Device { get; }
    public float Dpi { get; }
    public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;
    public CanvasAntialiasing Antialiasing { get; set; }
    public CanvasTextAntialiasing TextAntialiasing { get; set; }
    public CanvasBlend Blend { get; set; }
    public CanvasUnits Units { get; set; }

    public float ConvertPixelsToDips(int pixels) => pixels * 96f / Dpi;
    /// <summary>
    /// dpiRounding is ignored and the result always rounds to nearest. Win2D honors Floor, Round or
    /// Ceiling.
    /// </summary>
    public int ConvertDipsToPixels(float dips, CanvasDpiRounding dpiRounding) => (int)Math.Round(dips * Dpi / 96f);

    public void Clear(Color color) { }
    public void Clear(Vector4 color) { }
    public void Flush() { }
    /// <summary>
    /// Disposing ends nothing here. In Win2D it ends the session and commits the drawing to its
    /// target.
    /// </summary>
    public void Dispose() { }

    /// <summary>
    /// Every overload ignores its opacity, clip and brush, and disposing the returned layer pops
    /// nothing. In Win2D the layer applies until it is disposed.
    /// </summary>
    public CanvasActiveLayer CreateLayer(float opacity) => new();
    public CanvasActiveLayer CreateLayer(float opacity, Rect clipRectangle) => new();
    public CanvasActiveLayer CreateLayer(float opacity, CanvasGeometry clipGeometry) => new();
    public CanvasActiveLayer CreateLayer(ICanvasBrush opacityBrush) => new();
    public CanvasActiveLayer CreateLayer(ICanvasBrush opacityBrush, Rect clipRectangle) => new();

    public void DrawImage(ICanvasImage image) { }
    public void DrawImage(ICanvasImage image, Vector2 offset) { }
    public void DrawImage(ICanvasImage image, float x, float y) { }
    public void DrawImage(ICanvasImage image, Rect destinationRectangle) { }
    public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle, float opacity = 1f,
        CanvasImageInterpolation interpolation = CanvasImageInterpolation.Linear) { }
    public void DrawImage(ICanvasImage image, Rect destinationRectangle, Rect sourceRectangle, float opacity,
        CanvasImageInterpolation interpolation, CanvasComposite composite) { }
    public void DrawImage(CanvasBitmap bitmap, Rect destinationRectangle, Rect sourceRectangle, float opacity,
        CanvasImageInterpolation interpolation, Matrix4x4 perspective) { }
    public void DrawImage(ICanvasImage image, Vector2 offset, Rect sourceRectangle, float opacity = 1f,
        CanvasImageInterpolation interpolation = CanvasImageInterpolation.Linear) { }
    public void DrawImage(ICanvasImage image, float x, float y, Rect sourceRectangle, float opacity = 1f,
        CanvasImageInterpolation interpolation = CanvasImageInterpolation.Linear) { }

    public void DrawLine(Vector2 point0, Vector2 point1, Color color, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawLine(float x0, float y0, float x1, float y1, Color color, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawLine(Vector2 point0, Vector2 point1, ICanvasBrush brush, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawLine(float x0, float y0, float x1, float y1, ICanvasBrush brush, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }

    public void DrawRectangle(Rect rect, Color color, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawRectangle(float x, float y, float w, float h, Color color, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawRectangle(Rect rect, ICanvasBrush brush, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawRectangle(float x, float y, float w, float h, ICanvasBrush brush, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void FillRectangle(Rect rect, Color color) { }
    public void FillRectangle(float x, float y, float w, float h, Color color) { }
    public void FillRectangle(Rect rect, ICanvasBrush brush) { }
    public void FillRectangle(float x, float y, float w, float h, ICanvasBrush brush) { }

    public void DrawRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, Color color, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawRoundedRectangle(Rect rect, float radiusX, float radiusY, ICanvasBrush brush, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void FillRoundedRectangle(Rect rect, float radiusX, float radiusY, Color color) { }
    public void FillRoundedRectangle(float x, float y, float w, float h, float radiusX, float radiusY, Color color) { }
    public void FillRoundedRectangle(Rect rect, float radiusX, float radiusY, ICanvasBrush brush) { }

    public void DrawEllipse(Vector2 center, float radiusX, float radiusY, Color color, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawEllipse(float x, float y, float radiusX, float radiusY, Color color, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawEllipse(Vector2 center, float radiusX, float radiusY, ICanvasBrush brush, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void FillEllipse(Vector2 center, float radiusX, float radiusY, Color color) { }
    public void FillEllipse(float x, float y, float radiusX, float radiusY, Color color) { }
    public void FillEllipse(Vector2 center, float radiusX, float radiusY, ICanvasBrush brush) { }
    public void FillEllipse(float x, float y, float radiusX, float radiusY, ICanvasBrush brush) { }

    public void DrawCircle(Vector2 center, float radius, Color color, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawCircle(float x, float y, float radius, Color color, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawCircle(Vector2 center, float radius, ICanvasBrush brush, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void FillCircle(Vector2 center, float radius, Color color) { }
    public void FillCircle(float x, float y, float radius, Color color) { }
    public void FillCircle(Vector2 center, float radius, ICanvasBrush brush) { }

    public void DrawText(string text, Vector2 point, Color color, CanvasTextFormat? format = null) { }
    public void DrawText(string text, float x, float y, Color color, CanvasTextFormat? format = null) { }
    public void DrawText(string text, Rect rectangle, Color color, CanvasTextFormat? format = null) { }
    public void DrawText(string text, float x, float y, float w, float h, Color color, CanvasTextFormat? format) { }
    public void DrawText(string text, Vector2 point, ICanvasBrush brush, CanvasTextFormat? format = null) { }
    public void DrawText(string text, Rect rectangle, ICanvasBrush brush, CanvasTextFormat? format = null) { }
    public void DrawTextLayout(CanvasTextLayout layout, Vector2 point, Color color) { }
    public void DrawTextLayout(CanvasTextLayout layout, float x, float y, Color color) { }
    public void DrawTextLayout(CanvasTextLayout layout, Vector2 point, ICanvasBrush brush) { }
    public void DrawTextLayout(CanvasTextLayout layout, float x, float y, ICanvasBrush brush) { }

    public void DrawGeometry(CanvasGeometry geometry, Color color, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawGeometry(CanvasGeometry geometry, Vector2 offset, Color color, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawGeometry(CanvasGeometry geometry, float x, float y, Color color, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawGeometry(CanvasGeometry geometry, ICanvasBrush brush, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void DrawGeometry(CanvasGeometry geometry, Vector2 offset, ICanvasBrush brush, float strokeWidth = 1f, CanvasStrokeStyle? strokeStyle = null) { }
    public void FillGeometry(CanvasGeometry geometry, Color color) { }
    public void FillGeometry(CanvasGeometry geometry, Vector2 offset, Color color) { }
    public void FillGeometry(CanvasGeometry geometry, float x, float y, Color color) { }
    public void FillGeometry(CanvasGeometry geometry, ICanvasBrush brush) { }
    public void FillGeometry(CanvasGeometry geometry, Vector2 offset, ICanvasBrush brush) { }
}
