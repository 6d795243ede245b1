// Stand-in for Win2D (Microsoft.Graphics.Canvas.UI and .UI.Xaml, .UI.Composition), which no registry here serves.
// CanvasControl is an empty UserControl: it raises CreateResources once it is loaded and Draw on each
// Invalidate with a drawing session that draws nothing.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.UI;

namespace Microsoft.Graphics.Canvas.UI
{
    public enum CanvasCreateResourcesReason { FirstTime, NewDevice, DpiChanged }

    public sealed class CanvasCreateResourcesEventArgs
    {
        IAsyncAction? tracked;
        public CanvasCreateResourcesEventArgs(CanvasCreateResourcesReason reason) => Reason = reason;
        public CanvasCreateResourcesReason Reason { get; }
        public void TrackAsyncAction(IAsyncAction action) => tracked = action;
        public IAsyncAction? GetTrackedAction() => tracked;
    }
}

namespace Microsoft.Graphics.Canvas.UI.Xaml
{
    using Microsoft.Graphics.Canvas.UI;

    public sealed class CanvasDrawEventArgs
    {
        public CanvasDrawEventArgs(CanvasDrawingSession drawingSession) => DrawingSession = drawingSession;
        public CanvasDrawingSession DrawingSession { get; }
    }

    public class CanvasControl : UserControl, ICanvasResourceCreatorWithDpi
    {
        CanvasDevice? device;

        public CanvasControl()
        {
            Loaded += (_, _) =>
            {
                if (ReadyToDraw) return;
                CreateResources?.Invoke(this, new CanvasCreateResourcesEventArgs(CanvasCreateResourcesReason.FirstTime));
                // ReadyToDraw turns true and Draw runs at once, even when a CreateResources
                // handler tracked an async action. Win2D waits for that action to finish before it
                // draws.
                ReadyToDraw = true;
                Invalidate();
            };
        }

        public event TypedEventHandler<CanvasControl, CanvasDrawEventArgs>? Draw;
        public event TypedEventHandler<CanvasControl, CanvasCreateResourcesEventArgs>? CreateResources;

        public bool UseSharedDevice { get; set; }
        public bool ForceSoftwareRenderer { get; set; }
        public Color ClearColor { get; set; }
        public CanvasDevice? CustomDevice { get; set; }
        public CanvasDevice Device => device ??= CustomDevice ?? CanvasDevice.GetSharedDevice();
        public float Dpi => 96f * DpiScale;
        public float DpiScale { get; set; } = 1f;
        public bool ReadyToDraw { get; private set; }
        public Size Size => new(ActualWidth, ActualHeight);

        public float ConvertPixelsToDips(int pixels) => pixels * 96f / Dpi;
        public int ConvertDipsToPixels(float dips, CanvasDpiRounding dpiRounding) => (int)Math.Round(dips * Dpi / 96f);

        /// <summary>
        /// Here Draw is raised synchronously inside Invalidate. Win2D only marks the control for
        /// redraw and raises Draw later on the UI thread.
        /// </summary>
        public void Invalidate()
        {
            if (!ReadyToDraw) return;
            using var session = new CanvasDrawingSession(Device, Dpi);
            Draw?.Invoke(this, new CanvasDrawEventArgs(session));
        }

        public void RemoveFromVisualTree()
        {
            Draw = null;
            CreateResources = null;
        }
    }
}

namespace Microsoft.Graphics.Canvas.UI.Composition
{
    using Microsoft.UI.Composition;

    public static class CanvasComposition
    {
        // No Direct2D device stands behind the stand-in, so no composition device can be made from it.
        public static CompositionGraphicsDevice CreateCompositionGraphicsDevice(Compositor compositor, CanvasDevice canvasDevice)
            => throw new NotSupportedException("Win2D stand-in: no composition graphics device");

        public static CanvasDrawingSession CreateDrawingSession(CompositionDrawingSurface drawingSurface)
            => new(CanvasDevice.GetSharedDevice());
    }
}
