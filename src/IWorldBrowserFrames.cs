using Microsoft.Graphics.Canvas;

namespace PribeZa {
    // The frames the world's browser items show, as Win2D bitmaps.

    internal interface IWorldBrowserFrames {
        void Refresh(CanvasDevice device, WorldSceneModel model, int outputWidth, long nowMs);
        /// <summary>
        /// This follows the Try pattern. When it returns false, bitmap holds no usable frame.
        /// </summary>
        bool TryGetFrame(CanvasDevice device, WorldBrowserItemState item, out CanvasBitmap bitmap);
    }
}
