/*
 * Draws the world canvas into a Win2D drawing session. Blit copies only the part of a bitmap whose
 * stage rectangle overlaps the client, letting WorldViewZoom.TryVisibleBlit derive both rectangles
 * from the bitmap's pixel size. DrawLayered fills the visible stage with the background color,
 * then draws the background image and finally the foreground, so the foreground sits on top.
 */
using Microsoft.Graphics.Canvas;
using Windows.Graphics.Imaging;
using W = Windows.Foundation;

namespace PribeZa;

/// <summary>
/// ステージ (キャンバスを置いたクライアント上の矩形) のうち、見えている部分だけを描画先へ写す。
/// </summary>
internal static class WorldViewPresenter
{
    public static void Blit(
        CanvasDrawingSession drawing,
        CanvasBitmap surface,
        in WorldClientRect stage,
        in WorldClientRect client)
    {
        BitmapSize pixels = surface.SizeInPixels;
        // When no part of the stage overlaps the client, nothing is drawn.
        if (!WorldViewZoom.TryVisibleBlit(in stage, in client, pixels.Width, pixels.Height,
                out WorldClientRect destination, out WorldClientRect source))
            return;

        drawing.DrawImage(surface, ToRect(destination), ToRect(source),
            opacity: 1f, interpolation: CanvasImageInterpolation.HighQualityCubic);
    }

    /// <summary>
    /// 見えているステージを背景色で塗り、その上に背景画像と前景を重ねて描く。
    /// 背景画像は <paramref name="extendOutsideStage"/> ならクライアント全体へ、そうでなければステージの中だけへ描く。
    /// </summary>
    public static void DrawLayered(
        CanvasDrawingSession drawing,
        in WorldViewport viewport,
        double clientWidth,
        double clientHeight,
        in WorldClientRect backgroundRect,
        Windows.UI.Color backgroundColor,
        CanvasBitmap background,
        CanvasBitmap foreground,
        bool extendOutsideStage = false)
    {
        var wholeClient = new WorldClientRect(0, 0, clientWidth, clientHeight);
        WorldClientRect stageInClient = WorldViewZoom.VisibleStage(in viewport, clientWidth, clientHeight);
        // An empty visible stage skips every layer, including the background fill.
        if (stageInClient.IsEmpty)
            return;

        drawing.FillRectangle(ToRect(stageInClient), backgroundColor);

        BitmapSize backgroundPixels = background.SizeInPixels;
        // Only the background image can spread over the whole client; the fill color stays limited
        // to the visible stage.
        WorldClientRect backgroundTarget = extendOutsideStage ? wholeClient : stageInClient;
        if (WorldViewZoom.TryVisibleBlit(in backgroundRect, in backgroundTarget,
                backgroundPixels.Width, backgroundPixels.Height,
                out WorldClientRect backgroundDestination, out WorldClientRect backgroundSource))
        {
            drawing.DrawImage(background, ToRect(backgroundDestination), ToRect(backgroundSource),
                opacity: 1f, interpolation: CanvasImageInterpolation.HighQualityCubic);
        }

        // The foreground goes last, placed at the viewport's stage rectangle and clipped to the
        // whole client.
        Blit(drawing, foreground, WorldViewZoom.StageRect(in viewport), wholeClient);
    }

    public static W.Rect ToRect(in WorldClientRect rect) =>
        new(rect.X, rect.Y, rect.Width, rect.Height);
}
