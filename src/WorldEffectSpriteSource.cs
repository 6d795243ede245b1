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

    /// <summary>How many sprite requests found no loaded sprite (a thumbnail drawn then is drawn again later).</summary>
    public int RefusedCount { get; private set; }

    /// <summary>Where a sprite id's image file is (the caller loads them into the cache).</summary>
    public Func<string, string>? PathOf { get; set; }

    public void Begin(CanvasDevice? device, WorldAssetCache? assets, long unixNowMs) => this.assets = assets;

    public bool TryGetRaw(string id, float width, float height, out ICanvasImage? image, out Rect source)
    {
        image = null;
        source = default;
        if (assets == null || !assets.TryGet(id, out CanvasBitmap? bitmap) || bitmap == null) { RefusedCount++; return false; }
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
