using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

/// <summary>
/// Sprite images for the effect painters, looked up by id ("fx.aurora", "fx.rainbow", ...) in the
/// world's asset cache for the frame begun last. A sprite that is not loaded yields false, and the
/// painter draws its vector form instead. Tinted sprites are not prepared, so painters always
/// draw their tinted shapes as vectors.
/// </summary>
internal sealed class WorldEffectSpriteSource : IDisposable
{
    private WorldAssetCache? assets;

    public void Begin(CanvasDevice? device, WorldAssetCache? assets, long unixNowMs) => this.assets = assets;

    public bool TryGetRaw(string id, float width, float height, out ICanvasImage? image, out Rect source)
    {
        image = null;
        source = default;
        if (assets == null || !assets.TryGet(id, out CanvasBitmap? bitmap) || bitmap == null) return false;
        image = bitmap;
        source = bitmap.Bounds;
        return true;
    }

    public bool TryGetTinted(string id, Color color, float width, float height, out ICanvasImage? image, out Rect source)
    {
        image = null;
        source = default;
        return false;
    }

    public void Dispose() => assets = null;
}
