// Stand-in for Win2D (Microsoft.Graphics.Canvas), which no registry here serves.
// It draws nothing: devices, bitmaps and drawing sessions only keep the sizes and pixels they are given.
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Storage.Streams;
using Windows.UI;

namespace Microsoft.Graphics.Canvas;

public enum CanvasAlphaMode { Premultiplied, Straight, Ignore }
public enum CanvasBlend { SourceOver, Copy, Min, Add }
public enum CanvasAntialiasing { Antialiased, Aliased }
public enum CanvasTextAntialiasing { Auto, ClearType, Grayscale, Aliased }
public enum CanvasImageInterpolation { NearestNeighbor, Linear, Cubic, MultiSampleLinear, Anisotropic, HighQualityCubic }
public enum CanvasBitmapFileFormat { Auto, Bmp, Png, Jpeg, Tiff, Gif, JpegXR }
public enum CanvasEdgeBehavior { Clamp, Wrap, Mirror }
public enum CanvasUnits { Dips, Pixels }

public interface ICanvasResourceCreator
{
    CanvasDevice Device { get; }
}

public interface ICanvasResourceCreatorWithDpi : ICanvasResourceCreator
{
    float Dpi { get; }
    float ConvertPixelsToDips(int pixels);
    int ConvertDipsToPixels(float dips, CanvasDpiRounding dpiRounding);
}

public enum CanvasDpiRounding { Floor, Round, Ceiling }

public interface ICanvasImage : IDisposable
{
    Rect GetBounds(ICanvasResourceCreator resourceCreator) => default;
}

/// <summary>A device that renders nothing.</summary>
public class CanvasDevice : ICanvasResourceCreator, IDisposable
{
    static CanvasDevice? shared;

    public CanvasDevice() { }
    public CanvasDevice(bool forceSoftwareRenderer) => ForceSoftwareRenderer = forceSoftwareRenderer;

    public static CanvasDevice GetSharedDevice() => shared ??= new CanvasDevice();
    /// <summary>
    /// The argument is ignored, and the one shared device is returned either way. Win2D keeps
    /// separate shared devices for hardware and software rendering.
    /// </summary>
    public static CanvasDevice GetSharedDevice(bool forceSoftwareRenderer) => GetSharedDevice();

    public CanvasDevice Device => this;
    public bool ForceSoftwareRenderer { get; }
    /// <summary>
    /// This is a fixed value. Win2D reports the limit of the underlying hardware device.
    /// </summary>
    public int MaximumBitmapSizeInPixels => 16384;
    public ulong MaximumCacheSize { get; set; } = ulong.MaxValue;

    public event TypedEventHandler<CanvasDevice, object>? DeviceLost;
    /// <summary>
    /// This is always false, whatever the HRESULT. Win2D returns true for device-lost codes.
    /// </summary>
    public bool IsDeviceLost(int hresult) => false;
    public void RaiseDeviceLost() => DeviceLost?.Invoke(this, null!);
    public CanvasLock Lock() => new();
    public void Trim() { }
    public void Dispose() { }
}

public sealed class CanvasLock : IDisposable
{
    public void Dispose() { }
}

/// <summary>A bitmap that keeps its size and pixel bytes (4 bytes a pixel).</summary>
public class CanvasBitmap : ICanvasImage, ICanvasResourceCreatorWithDpi
{
    protected byte[] pixels;

    protected CanvasBitmap(ICanvasResourceCreator creator, int widthInPixels, int heightInPixels, float dpi,
        DirectXPixelFormat format = DirectXPixelFormat.B8G8R8A8UIntNormalized, CanvasAlphaMode alpha = CanvasAlphaMode.Premultiplied)
    {
        Device = creator?.Device ?? CanvasDevice.GetSharedDevice();
        SizeInPixels = new global::Windows.Graphics.Imaging.BitmapSize { Width = (uint)Math.Max(0, widthInPixels), Height = (uint)Math.Max(0, heightInPixels) };
        Dpi = dpi <= 0 ? 96f : dpi;
        Format = format;
        AlphaMode = alpha;
        pixels = new byte[(long)SizeInPixels.Width * SizeInPixels.Height * 4];
    }

    public CanvasDevice Device { get; }
    public float Dpi { get; }
    public DirectXPixelFormat Format { get; }
    public CanvasAlphaMode AlphaMode { get; }
    public global::Windows.Graphics.Imaging.BitmapSize SizeInPixels { get; }
    public Size Size => new(SizeInPixels.Width * 96.0 / Dpi, SizeInPixels.Height * 96.0 / Dpi);
    public Rect Bounds => new(0, 0, Size.Width, Size.Height);

    public float ConvertPixelsToDips(int pixels) => pixels * 96f / Dpi;
    /// <summary>
    /// dpiRounding is ignored and the value always rounds to nearest. Win2D applies Floor, Round or
    /// Ceiling as asked.
    /// </summary>
    public int ConvertDipsToPixels(float dips, CanvasDpiRounding dpiRounding) => (int)Math.Round(dips * Dpi / 96f);

    public static CanvasBitmap CreateFromBytes(ICanvasResourceCreator creator, byte[] bytes, int widthInPixels, int heightInPixels,
        DirectXPixelFormat format, float dpi = 96f, CanvasAlphaMode alpha = CanvasAlphaMode.Premultiplied)
    {
        var b = new CanvasBitmap(creator, widthInPixels, heightInPixels, dpi, format, alpha);
        b.SetPixelBytes(bytes);
        return b;
    }

    public static CanvasBitmap CreateFromColors(ICanvasResourceCreator creator, Color[] colors, int widthInPixels, int heightInPixels,
        float dpi = 96f, CanvasAlphaMode alpha = CanvasAlphaMode.Premultiplied)
    {
        var b = new CanvasBitmap(creator, widthInPixels, heightInPixels, dpi, DirectXPixelFormat.B8G8R8A8UIntNormalized, alpha);
        b.SetPixelColors(colors);
        return b;
    }

    /// <summary>
    /// Only the surface's width and height are used, and its contents and format are not read.
    /// Win2D makes a bitmap that wraps the surface.
    /// </summary>
    public static CanvasBitmap CreateFromDirect3D11Surface(ICanvasResourceCreator creator, IDirect3DSurface surface, float dpi = 96f)
    {
        var d = surface.Description;
        return new CanvasBitmap(creator, d.Width, d.Height, dpi);
    }

    public static IAsyncOperation<CanvasBitmap> LoadAsync(ICanvasResourceCreator creator, string fileName, float dpi = 96f)
        => Task.Run(() => FromHeader(creator, File.ReadAllBytes(fileName), dpi)).AsAsyncOperation();

    public static IAsyncOperation<CanvasBitmap> LoadAsync(ICanvasResourceCreator creator, Uri uri, float dpi = 96f)
        => LoadAsync(creator, uri.LocalPath, dpi);

    public static IAsyncOperation<CanvasBitmap> LoadAsync(ICanvasResourceCreator creator, IRandomAccessStream stream, float dpi = 96f)
        => Task.Run(() =>
        {
            using var s = stream.AsStreamForRead();
            using var m = new MemoryStream();
            s.CopyTo(m);
            return FromHeader(creator, m.ToArray(), dpi);
        }).AsAsyncOperation();

    // Reads only the size of a PNG (its IHDR); other files load as a 1x1 bitmap.
    static CanvasBitmap FromHeader(ICanvasResourceCreator creator, byte[] data, float dpi)
    {
        if (data.Length >= 24 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
        {
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            return new CanvasBitmap(creator, w, h, dpi);
        }
        return new CanvasBitmap(creator, 1, 1, dpi);
    }

    /// <summary>
    /// Only the size is taken, so the pixels stay zero and the source's format and DPI are ignored.
    /// Win2D copies the source bitmap's pixels.
    /// </summary>
    public static CanvasBitmap CreateFromSoftwareBitmap(ICanvasResourceCreator creator, global::Windows.Graphics.Imaging.SoftwareBitmap sourceBitmap)
        => new(creator, sourceBitmap.PixelWidth, sourceBitmap.PixelHeight, 96f);

    public byte[] GetPixelBytes() => (byte[])pixels.Clone();

    public byte[] GetPixelBytes(int left, int top, int width, int height)
    {
        var result = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            Array.Copy(pixels, ((top + y) * (int)SizeInPixels.Width + left) * 4, result, y * width * 4, width * 4);
        return result;
    }

    public Color[] GetPixelColors()
    {
        var colors = new Color[pixels.Length / 4];
        for (int i = 0; i < colors.Length; i++)
            colors[i] = Color.FromArgb(pixels[i * 4 + 3], pixels[i * 4 + 2], pixels[i * 4 + 1], pixels[i * 4]);
        return colors;
    }

    public Color[] GetPixelColors(int left, int top, int width, int height)
    {
        var all = GetPixelColors();
        var colors = new Color[width * height];
        for (int y = 0; y < height; y++)
            Array.Copy(all, (top + y) * (int)SizeInPixels.Width + left, colors, y * width, width);
        return colors;
    }

    public void SetPixelBytes(byte[] bytes) => Array.Copy(bytes, pixels, Math.Min(bytes.Length, pixels.Length));

    public void SetPixelColors(Color[] colors)
    {
        for (int i = 0; i < colors.Length && i * 4 + 3 < pixels.Length; i++)
        {
            pixels[i * 4] = colors[i].B; pixels[i * 4 + 1] = colors[i].G;
            pixels[i * 4 + 2] = colors[i].R; pixels[i * 4 + 3] = colors[i].A;
        }
    }

    public void CopyPixelsFromBitmap(CanvasBitmap other) => SetPixelBytes(other.pixels);

    // Saving writes the raw pixel bytes; no encoder stands behind this stand-in.
    public IAsyncAction SaveAsync(string fileName, CanvasBitmapFileFormat fileFormat = CanvasBitmapFileFormat.Auto, float quality = 0.9f)
        => File.WriteAllBytesAsync(fileName, pixels).AsAsyncAction();

    public IAsyncAction SaveAsync(IRandomAccessStream stream, CanvasBitmapFileFormat fileFormat, float quality = 0.9f)
        => stream.WriteAsync(pixels.AsBuffer()).AsTask().AsAsyncAction();

    public Rect GetBounds(ICanvasResourceCreator resourceCreator) => Bounds;

    public virtual void Dispose() { }
}

/// <summary>An off-screen target: keeps its size; drawing on it changes no pixel.</summary>
public class CanvasRenderTarget : CanvasBitmap
{
    public CanvasRenderTarget(ICanvasResourceCreatorWithDpi creator, Size size)
        : this(creator, (float)size.Width, (float)size.Height, creator.Dpi) { }

    public CanvasRenderTarget(ICanvasResourceCreatorWithDpi creator, float width, float height)
        : this(creator, width, height, creator.Dpi) { }

    public CanvasRenderTarget(ICanvasResourceCreator creator, float width, float height, float dpi)
        : this(creator, width, height, dpi, DirectXPixelFormat.B8G8R8A8UIntNormalized, CanvasAlphaMode.Premultiplied) { }

    public CanvasRenderTarget(ICanvasResourceCreator creator, Size size, float dpi)
        : this(creator, (float)size.Width, (float)size.Height, dpi) { }

    public CanvasRenderTarget(ICanvasResourceCreator creator, float width, float height, float dpi,
        DirectXPixelFormat format, CanvasAlphaMode alpha)
        : base(creator, (int)Math.Ceiling(width * (dpi <= 0 ? 96f : dpi) / 96f), (int)Math.Ceiling(height * (dpi <= 0 ? 96f : dpi) / 96f), dpi, format, alpha) { }

    public CanvasDrawingSession CreateDrawingSession() => new(Device, Dpi);
}

public sealed class CanvasActiveLayer : IDisposable
{
    public void Dispose() { }
}
