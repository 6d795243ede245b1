using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace PribeZa;

/// <summary>The pixels of one emote picture, BGRA premultiplied, rows top down.</summary>
internal sealed record EmoteBitmap(int Width, int Height, byte[] Pixels);

/// <summary>
/// The emote pictures shipped beside the program (Assets/Emotes/&lt;Kind&gt;.png). The desktop
/// overlay draws from the decoded pixels, the pickers show the files; a kind without a picture
/// falls back to its glyph (EmoteCatalog.Glyph).
/// </summary>
internal static class EmoteAssetStore
{
    /// <summary>The size the desktop overlay draws an emote at.</summary>
    public const int PixelSize = 82;

    private static readonly ConcurrentDictionary<EmoteKind, EmoteBitmap> bitmaps = new();
    private static Task? loading;

    private static string PathFor(EmoteKind kind)
        => Path.Combine(AppContext.BaseDirectory, "Assets", "Emotes", kind + ".png");

    /// <summary>Decodes every shipped picture once; later calls return the same task.</summary>
    public static Task EnsureLoadedAsync() => loading ??= LoadAllAsync();

    private static async Task LoadAllAsync()
    {
        foreach (EmoteKind kind in Enum.GetValues<EmoteKind>())
        {
            var path = PathFor(kind);
            if (!File.Exists(path)) continue;
            try
            {
                using var stream = new InMemoryRandomAccessStream();
                using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
                {
                    writer.WriteBytes(await File.ReadAllBytesAsync(path));
                    await writer.StoreAsync();
                }
                var decoder = await BitmapDecoder.CreateAsync(stream);
                var data = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                    new BitmapTransform { ScaledWidth = PixelSize, ScaledHeight = PixelSize, InterpolationMode = BitmapInterpolationMode.Fant },
                    ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
                bitmaps[kind] = new EmoteBitmap(PixelSize, PixelSize, data.DetachPixelData());
            }
            catch (Exception)
            {
                // A broken picture leaves that emote on its glyph.
            }
        }
    }

    public static bool TryGetBitmap(EmoteKind kind, out EmoteBitmap bitmap)
        => bitmaps.TryGetValue(kind, out bitmap!);

    /// <summary>The picture for a XAML Image, or null when the kind has none.</summary>
    public static ImageSource? GetWinUiImage(EmoteKind kind)
    {
        var path = PathFor(kind);
        return File.Exists(path) ? new BitmapImage(new Uri(path)) : null;
    }
}
