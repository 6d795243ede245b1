using System.Collections.Concurrent;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace PribeZa;

/// <summary>
/// Chat authors' icons as 64×64 premultiplied BGRA pixels. Each address is fetched once in the
/// background; until then (and when it fails) the cache answers null.
/// </summary>
internal static class YouTubeIconCache
{
    private const int Side = 64;
    private const int MaxIcons = 512;
    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly ConcurrentDictionary<string, byte[]?> icons = new(StringComparer.Ordinal);

    public static byte[]? TryGetPixels(string url)
    {
        // A stored null means the fetch is still running or has failed, so a failed address is not
        // tried again until the whole cache is cleared.
        if (icons.TryGetValue(url, out var pixels)) return pixels;
        if (!YouTubeLiveParser.IsIconUrl(url)) return null;
        // Clearing also drops pending entries, so those addresses can be fetched a second time. A
        // fetch already running still stores its result afterwards.
        if (icons.Count >= MaxIcons) icons.Clear();
        // Only the caller whose TryAdd wins starts the fetch, so concurrent calls for one address
        // fetch it once.
        if (icons.TryAdd(url, null)) _ = FetchAsync(url);
        return null;
    }

    private static async Task FetchAsync(string url)
    {
        try
        {
            byte[] data = await http.GetByteArrayAsync(url).ConfigureAwait(false);
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(data.AsBuffer());
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Both sides are set to 64, so icons that are not square are stretched rather than
            // cropped.
            var transform = new BitmapTransform { ScaledWidth = Side, ScaledHeight = Side, InterpolationMode = BitmapInterpolationMode.Fant };
            var provider = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
            icons[url] = provider.DetachPixelData();
        }
        catch (Exception e)
        {
            AppLog.Info("World", $"[YouTube] icon fetch failed: {e.GetType().Name}");
        }
    }
}
