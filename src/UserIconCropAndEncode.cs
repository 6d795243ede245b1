/*
 * Turns a picked image into a 256×256 PNG icon. LoadAsync decodes a stream into straight BGRA
 * pixels capped at 2048 px per side and rejects tiny, undecodable or fully transparent images.
 * UserIconCropState tracks a square crop chosen by zoom and drag in a viewport, and EncodeAsync
 * resamples that crop with UserIconResampler's area-weighted box filter before PNG encoding.
 * UserIconSource carries the loaded pixels between these steps, and failures surface as
 * UserIconEncodeException with a short reason code.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace PribeZa;

/// <summary>
/// The crop is a square in source pixels with side min(width, height) / Zoom, centred on
/// CenterX/CenterY, which ClampCenter keeps inside the image. For a 1000×600 source at zoom 1, Side
/// is 600, CenterX stays between 300 and 700, and CenterY stays at 300.
/// </summary>
internal sealed class UserIconCropState
{
    public int SourceWidth { get; }
    public int SourceHeight { get; }
    public double Zoom { get; private set; } = 1;
    public double CenterX { get; private set; }
    public double CenterY { get; private set; }

    /// <summary>
    /// Zoom is capped so the crop side never drops under 16 source pixels, and never above 5. A
    /// 40×20 image gets 20 / 16 = 1.25, and a 600 px short side gets 5.
    /// </summary>
    public double MaxZoom => Math.Clamp(Math.Min(SourceWidth, SourceHeight) / MinCropSide, 1, MaxZoomLimit);
    public double Side => Math.Min(SourceWidth, SourceHeight) / Zoom;
    public double Left => CenterX - Side / 2;
    public double Top => CenterY - Side / 2;
    public const double MaxZoomLimit = 5;
    private const double MinCropSide = 16;

    public UserIconCropState(int sourceWidth, int sourceHeight)
    {
        SourceWidth = sourceWidth;
        SourceHeight = sourceHeight;
        CenterX = sourceWidth / 2.0;
        CenterY = sourceHeight / 2.0;
    }

    /// <summary>
    /// The center is clamped again because a new Zoom changes Side.
    /// </summary>
    public void SetZoom(double zoom) { Zoom = Math.Clamp(zoom, 1, MaxZoom); ClampCenter(); }

    // The viewport size the last Placement was made for; PanBy moves in its pixels.
    private double placedViewport = 280;

    public void PanBy(double dx, double dy) => PanByViewport(dx, dy, placedViewport);

    /// <summary>Where the whole source image stands in a square viewport showing the crop square.</summary>
    public (double ImageWidth, double ImageHeight, double Left, double Top) Placement(double viewportSize)
    {
        placedViewport = viewportSize;
        var scale = viewportSize / Side;
        return (SourceWidth * scale, SourceHeight * scale, -Left * scale, -Top * scale);
    }
    /// <summary>
    /// A drag of dx moves the center the opposite way, so the image follows the pointer. With Side
    /// 560 in a 280 px viewport, one viewport pixel is 2 source pixels.
    /// </summary>
    public void PanByViewport(double dx, double dy, double viewportSize)
    {
        var scale = Side / viewportSize;
        CenterX -= dx * scale;
        CenterY -= dy * scale;
        ClampCenter();
    }

    private void ClampCenter()
    {
        var half = Side / 2;
        CenterX = Math.Clamp(CenterX, half, SourceWidth - half);
        CenterY = Math.Clamp(CenterY, half, SourceHeight - half);
    }
}

internal static class UserIconResampler
{
    /// <summary>
    /// Each output pixel averages the straight BGRA source pixels under a window at least one
    /// source pixel wide, weighting each pixel by its overlap area. Shrinking 512 source px to 256
    /// gives a 2 px window, so output x = 0 covers rectX to rectX + 2.
    /// </summary>
    public static byte[] Resample(byte[] src, int srcW, int srcH, double rectX, double rectY, double rectW, double rectH, int dstW, int dstH)
    {
        var output = new byte[dstW * dstH * 4];
        var filterX = Math.Max(rectW / dstW, 1);
        var filterY = Math.Max(rectH / dstH, 1);
        for (var y = 0; y < dstH; y++)
        {
            var sampleCenterY = rectY + (y + 0.5) * rectH / dstH;
            var sourceTop = Math.Max(sampleCenterY - filterY / 2, 0);
            var sourceBottom = Math.Min(sampleCenterY + filterY / 2, srcH);
            var top = (int)Math.Floor(sourceTop);
            var bottom = Math.Min((int)Math.Ceiling(sourceBottom), srcH);
            for (var x = 0; x < dstW; x++)
            {
                var sampleCenterX = rectX + (x + 0.5) * rectW / dstW;
                var sourceLeft = Math.Max(sampleCenterX - filterX / 2, 0);
                var sourceRight = Math.Min(sampleCenterX + filterX / 2, srcW);
                var left = (int)Math.Floor(sourceLeft);
                var right = Math.Min((int)Math.Ceiling(sourceRight), srcW);
                double premultipliedBlue = 0, premultipliedGreen = 0, premultipliedRed = 0, alpha = 0, filterWeight = 0;
                for (var sy = top; sy < bottom; sy++)
                {
                    var yWeight = Math.Min(sy + 1, sourceBottom) - Math.Max(sy, sourceTop);
                    var row = sy * srcW * 4;
                    for (var sx = left; sx < right; sx++)
                    {
                        var xWeight = Math.Min(sx + 1, sourceRight) - Math.Max(sx, sourceLeft);
                        var area = yWeight * xWeight;
                        var p = row + sx * 4;
                        // Colour is weighted by alpha times area, so transparent pixels add no
                        // colour, and output alpha is the area-weighted mean alpha.
                        var premultipliedAlpha = src[p + 3] * area;
                        premultipliedBlue += src[p] * premultipliedAlpha;
                        premultipliedGreen += src[p + 1] * premultipliedAlpha;
                        premultipliedRed += src[p + 2] * premultipliedAlpha;
                        alpha += premultipliedAlpha;
                        filterWeight += area;
                    }
                }
                var oi = (y * dstW + x) * 4;
                // Where the window holds no alpha at all, the output pixel stays zero, which is
                // transparent black.
                if (alpha > 0)
                {
                    output[oi] = (byte)Math.Round(premultipliedBlue / alpha);
                    output[oi + 1] = (byte)Math.Round(premultipliedGreen / alpha);
                    output[oi + 2] = (byte)Math.Round(premultipliedRed / alpha);
                    output[oi + 3] = (byte)Math.Round(alpha / filterWeight);
                }
            }
        }
        return output;
    }

    /// <summary>
    /// Scales B, G and R by alpha/255 in place using integer division, so 200 at alpha 128 becomes
    /// 100; fully opaque pixels are skipped.
    /// </summary>
    public static void Premultiply(byte[] pixels)
    {
        for (var i = 0; i < pixels.Length; i += 4)
        {
            var a = pixels[i + 3];
            if (a == 255) continue;
            pixels[i] = (byte)(pixels[i] * a / 255);
            pixels[i + 1] = (byte)(pixels[i + 1] * a / 255);
            pixels[i + 2] = (byte)(pixels[i + 2] * a / 255);
        }
    }
}

internal sealed class UserIconEncodeException(string reason, string message) : Exception(message)
{
    /// <summary>
    /// A short code; LoadAsync uses undecodable, too_small and transparent, and the message carries
    /// the detail.
    /// </summary>
    public string Reason { get; } = reason;
}

internal sealed class UserIconSource
{
    /// <summary>
    /// Pixels holds Width × Height straight BGRA pixels row by row, and LoadAsync checks that
    /// length.
    /// </summary>
    public int Width;
    public int Height;
    public byte[] Pixels = [];

    /// <summary>The whole image resampled to width × height, premultiplied BGRA as a WriteableBitmap takes it.</summary>
    public byte[] ToBgraBytes(int width, int height)
    {
        var pixels = UserIconResampler.Resample(Pixels, Width, Height, 0, 0, Width, Height, width, height);
        // Resample returns straight alpha, so the bytes are premultiplied here.
        UserIconResampler.Premultiply(pixels);
        return pixels;
    }
}

internal static class UserIconEncoder
{
    public const int OutputSide = 256;
    public const int MinSide = 16;
    public const int MaxLoadSide = 2048;
    private const byte OpaqueThreshold = 8;

    public static async Task<UserIconSource> LoadAsync(IRandomAccessStream stream, CancellationToken ct = default)
    {
        BitmapDecoder decoder;
        try { decoder = await BitmapDecoder.CreateAsync(stream); }
        catch (Exception ex) { throw new UserIconEncodeException("undecodable", ex.Message); }

        // The minimum-size check uses the size after EXIF rotation.
        var width = (int)decoder.OrientedPixelWidth;
        var height = (int)decoder.OrientedPixelHeight;
        if (width < MinSide || height < MinSide)
            throw new UserIconEncodeException("too_small", $"{width}x{height}");

        // Images are only scaled down. A 4000×3000 image gets scale 0.512 and loads as 2048×1536,
        // while anything up to 2048 per side keeps scale 1.
        var scale = Math.Min(1d, (double)MaxLoadSide / Math.Max(width, height));
        var transform = new BitmapTransform { InterpolationMode = BitmapInterpolationMode.Fant };
        if (scale < 1d)
        {
            transform.ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale));
            transform.ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale));
        }

        PixelDataProvider provider;
        try
        {
            provider = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, transform,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        }
        catch (Exception ex) { throw new UserIconEncodeException("undecodable", ex.Message); }
        ct.ThrowIfCancellationRequested();

        var source = new UserIconSource
        {
            Pixels = provider.DetachPixelData(),
            Width = (int)Math.Max(1, Math.Round(width * scale)),
            Height = (int)Math.Max(1, Math.Round(height * scale)),
        };
        // Width and Height come from the oriented size, so a pixel buffer of any other length is
        // rejected here.
        if (source.Pixels.Length != source.Width * source.Height * 4)
            throw new UserIconEncodeException("undecodable", $"{source.Pixels.Length} bytes for {source.Width}x{source.Height}");
        var opaque = false;
        // The scan stops at the first alpha above 8, and an image with no such pixel is rejected.
        for (var i = 3; i < source.Pixels.Length && !opaque; i += 4) opaque = source.Pixels[i] > OpaqueThreshold;
        if (!opaque)
            throw new UserIconEncodeException("transparent", "image is fully transparent");
        return source;
    }

    public static async Task<byte[]> EncodeAsync(UserIconSource source, UserIconCropState crop, CancellationToken ct = default)
    {
        // Runs on the thread pool, and the token cancels the work only if it has not yet started.
        // The crop rectangle is given in source pixels.
        var resampled = await Task.Run(() => UserIconResampler.Resample(source.Pixels, source.Width, source.Height, crop.Left, crop.Top, crop.Side, crop.Side, OutputSide, OutputSide), ct);

        using var output = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, OutputSide, OutputSide, 96, 96, resampled);
        await encoder.FlushAsync();
        // The encoded PNG is read back out of the memory stream into a byte array of its full
        // size.
        var bytes = new byte[output.Size];
        using var reader = new DataReader(output.GetInputStreamAt(0));
        await reader.LoadAsync((uint)output.Size);
        reader.ReadBytes(bytes);
        return bytes;
    }
}
