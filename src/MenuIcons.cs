/*
 * Loads menu glyph images from the app's Resource/images folder in the background and resamples
 * them to menu size. BeginLoad starts one decode task whose result lands in Locked, which stays
 * null until it finishes or when the file is missing or unreadable. Image keeps the decoded
 * pixels, and Sample averages the source block under one output pixel.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using WinRT;

namespace PribeZa;

/// <summary>Small UI glyphs for menus. Loaded once in the background; a missing file is fine.</summary>
internal static class MenuIcons
{
    /// <summary>
    /// Holds the single load task so later BeginLoad calls do not decode again.
    /// </summary>
    private static Task? loading;

    /// <summary>Lock glyph; null until loaded or when the file is missing.</summary>
    public static Image? Locked { get; private set; }

    public static void BeginLoad()
    {
        loading ??= LoadAsync();
    }

    private static async Task LoadAsync()
    {
        Locked = await LoadOneAsync("menu_locked.png").ConfigureAwait(false);
    }

    private static async Task<Image?> LoadOneAsync(string fileName)
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Resource", "images", fileName);
            if (!File.Exists(path))
            {
                return null;
            }

            StorageFile file = await StorageFile.GetFileFromPathAsync(path);
            using IRandomAccessStream stream = await file.OpenAsync(FileAccessMode.Read);
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
            // Bgra8 with straight alpha gives four bytes per pixel in B, G, R, A order, not
            // premultiplied, which Sample's indexing and weighting rely on.
            PixelDataProvider pixels = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Straight,
                new BitmapTransform(),
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);
            return new Image(
                pixels.DetachPixelData(),
                (int)decoder.PixelWidth,
                (int)decoder.PixelHeight);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Box-filtered downsampling (premultiplied) to the menu target size, nearest only for upscaling.</summary>
    internal sealed class Image
    {
        private readonly byte[] pixels;
        private readonly int width;
        private readonly int height;

        public Image(byte[] pixels, int width, int height)
        {
            this.pixels = pixels;
            this.width = width;
            this.height = height;
        }

        public (byte R, byte G, byte B, byte A) Sample(int x, int y, int outWidth, int outHeight)
        {
            // Maps the output pixel to a source span at least one pixel wide. Downscaling a width
            // of 32 to 16 gives x=3 columns 6 and 7 to average. Upscaling a width of 8 to 16 gives
            // x=3 only column 1, which is nearest-neighbour.
            int x0 = (int)((long)x * width / outWidth);
            int x1 = Math.Max(x0 + 1, (int)((long)(x + 1) * width / outWidth));
            int y0 = (int)((long)y * height / outHeight);
            int y1 = Math.Max(y0 + 1, (int)((long)(y + 1) * height / outHeight));
            long sr = 0, sg = 0, sb = 0, sa = 0, count = 0;
            for (int py = y0; py < y1 && py < height; py++)
            {
                for (int px = x0; px < x1 && px < width; px++)
                {
                    int idx = (py * width + px) * 4;
                    byte a = pixels[idx + 3];
                    // Colour is weighted by alpha so transparent pixels add nothing to the
                    // average.
                    sb += pixels[idx] * a;
                    sg += pixels[idx + 1] * a;
                    sr += pixels[idx + 2] * a;
                    sa += a;
                    count++;
                }
            }

            // A fully transparent block returns transparent black, which also avoids dividing by
            // zero.
            if (count == 0 || sa == 0)
            {
                return (0, 0, 0, 0);
            }

            // Example: one opaque red pixel and one transparent pixel give R 255 and A 127.
            return ((byte)(sr / sa), (byte)(sg / sa), (byte)(sb / sa), (byte)(sa / count));
        }
    }
}
