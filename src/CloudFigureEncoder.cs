/*
 * Checks a picked image and turns it into upload bytes, decoding it once with BitmapDecoder. A
 * multi-frame GIF is checked for size, frame count and the memory its decoded frames would take,
 * then its original bytes are copied out unchanged. Every other image, including a one-frame GIF,
 * is decoded to premultiplied BGRA, scaled down with EXIF orientation applied, rejected when no
 * pixel has alpha above OpaqueThreshold, and encoded again as PNG. Both paths are checked against
 * MaxBytes only after the bytes exist.
 */
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace PribeZa;

/// <summary>
/// Turns a picked image into what the avatar library uploads: a still image becomes a PNG whose
/// longer side is at most <see cref="MaxSide"/>; an animated GIF within the limits is kept as it
/// is. Failures throw <see cref="FigureEncodeException"/> with the reason the callers explain.
/// </summary>
internal static class CloudFigureEncoder
{
    public static readonly string[] PickerExtensions = [".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif"];

    public const int MinSide = 16;
    public const int MaxSide = 1024;
    public const int MaxBytes = 1024 * 1024;
    public const int MaxGifFrames = 300;
    /// <summary>Decoded size of all GIF frames together (side × side × 4 bytes × frames).</summary>
    public const long MaxGifDecodedBytes = 512L * 1024 * 1024;
    /// <summary>
    /// A pixel counts as visible only when its alpha is above this value, so a faint 1–8 alpha haze
    /// is still rejected as fully transparent.
    /// </summary>
    private const byte OpaqueThreshold = 8;

    /// <summary>
    /// The extension is lowercased first, so ".PNG" matches; null gives false.
    /// </summary>
    public static bool IsSupportedExtension(string? extension) =>
        extension is not null && PickerExtensions.Contains(extension.ToLowerInvariant());

    public static async Task<FigureEncodeResult> NormalizeAsync(IRandomAccessStream stream, CancellationToken ct)
    {
        BitmapDecoder decoder;
        try { decoder = await BitmapDecoder.CreateAsync(stream); }
        catch (Exception ex) { throw new FigureEncodeException("undecodable", ex.Message); }
        ct.ThrowIfCancellationRequested();

        // The oriented size is what every limit and the output size use, so a 2000x100 photo
        // stored rotated by EXIF is judged as 100x2000.
        int width = (int)decoder.OrientedPixelWidth;
        int height = (int)decoder.OrientedPixelHeight;
        if (width < MinSide || height < MinSide)
            throw new FigureEncodeException("too_small", $"{width}x{height}");

        // A GIF with one frame fails this test and is re-encoded as PNG below.
        if (decoder.DecoderInformation.CodecId == BitmapDecoder.GifDecoderId && decoder.FrameCount > 1)
        {
            if (width > MaxSide || height > MaxSide) throw new FigureEncodeException("gif_dimensions", $"{width}x{height}");
            if (decoder.FrameCount > MaxGifFrames) throw new FigureEncodeException("gif_frames", $"{decoder.FrameCount}");
            // The product is taken in long so it cannot overflow int; at 1024x1024 each frame is 4
            // MiB, so at most 128 frames fit under the 512 MiB limit.
            if ((long)width * height * 4 * decoder.FrameCount > MaxGifDecodedBytes)
                throw new FigureEncodeException("gif_decoded_too_large", $"{width}x{height}x{decoder.FrameCount}");
            // The whole stream is read again from position 0, since the decoder has already read
            // through it.
            var raw = new byte[stream.Size];
            stream.Seek(0);
            using (var reader = new DataReader(stream.GetInputStreamAt(0)))
            {
                await reader.LoadAsync((uint)stream.Size);
                reader.ReadBytes(raw);
            }
            if (raw.Length > MaxBytes) throw new FigureEncodeException("too_large", $"{raw.Length} bytes");
            return new FigureEncodeResult
            {
                Bytes = raw, MediaType = "image/gif", FrameCount = (int)decoder.FrameCount,
                Width = width, Height = height, SourceWidth = width, SourceHeight = height,
            };
        }

        // Shrinks so the longer side is at most MaxSide; the transform applies before orientation.
        var scale = Math.Min(1d, (double)MaxSide / Math.Max(width, height));
        var transform = new BitmapTransform { InterpolationMode = BitmapInterpolationMode.Fant };
        // With a 3000x1500 image the scale is 1024/3000 ≈ 0.341, giving 1024x512; images already
        // within MaxSide keep scale 1 and no transform size.
        if (scale < 1d)
        {
            // PixelWidth and PixelHeight are the stored, unrotated sides, because the transform
            // scales before orientation is applied.
            transform.ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale));
            transform.ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale));
        }
        PixelDataProvider provider;
        try
        {
            provider = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        }
        catch (Exception ex) { throw new FigureEncodeException("undecodable", ex.Message); }
        ct.ThrowIfCancellationRequested();
        var pixels = provider.DetachPixelData();
        // The expected size comes from the oriented sides, so it matches the buffer after
        // rotation; the length check below catches any rounding difference between the two.
        int outWidth = (int)Math.Max(1, Math.Round(width * scale));
        int outHeight = (int)Math.Max(1, Math.Round(height * scale));
        if (pixels.Length != outWidth * outHeight * 4)
            throw new FigureEncodeException("undecodable", $"{pixels.Length} bytes for {outWidth}x{outHeight}");
        var opaque = false;
        // Only the alpha byte at offset 3 of each 4-byte pixel is read, and the scan stops at the
        // first visible pixel.
        for (var i = 3; i < pixels.Length && !opaque; i += 4) opaque = pixels[i] > OpaqueThreshold;
        if (!opaque) throw new FigureEncodeException("transparent", "image is fully transparent");

        using var output = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)outWidth, (uint)outHeight, 96, 96, pixels);
        await encoder.FlushAsync();
        // The PNG size is known only after flushing, so the limit is checked here rather than
        // before encoding.
        if (output.Size > MaxBytes) throw new FigureEncodeException("too_large", $"{output.Size} bytes");
        var bytes = new byte[output.Size];
        using (var reader = new DataReader(output.GetInputStreamAt(0)))
        {
            await reader.LoadAsync((uint)output.Size);
            reader.ReadBytes(bytes);
        }
        // SourceWidth and SourceHeight keep the oriented size before scaling, while Width and
        // Height are the encoded size.
        return new FigureEncodeResult
        {
            Bytes = bytes, MediaType = "image/png", FrameCount = 1,
            Width = outWidth, Height = outHeight, SourceWidth = width, SourceHeight = height,
        };
    }
}
