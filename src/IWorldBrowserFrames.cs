using Microsoft.Graphics.Canvas;

namespace PribeZa {
    // Moved here from Contracts.cs with the other world interfaces (needs Win2D).

    internal interface IWorldBrowserFrames {
        void Refresh(CanvasDevice device, WorldSceneModel model, int outputWidth, long nowMs);
        /// <summary>
        /// This follows the Try pattern. When it returns false, bitmap holds no usable frame.
        /// </summary>
        bool TryGetFrame(CanvasDevice device, WorldBrowserItemState item, out CanvasBitmap bitmap);
    }
}
