/*
 * Loads a VRM model, either from a source string or from bytes looked up through the settable
 * ReadCached hook when the source starts with the cache prefix, and turns it into a model plus
 * decoded BGRA images. Both entry points go through FromModelAsync, which decodes every embedded
 * image with the platform bitmap decoder. Images used only as colour get the RGB of fully
 * transparent texels filled from nearby opaque texels. It then runs body-shape preparation and
 * ignores any failure from it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace PribeZa;

// VRM モデルの読み込み結果
internal sealed class WorldVrmAsset
{
    /// <summary>
    /// Longest edge allowed after decoding. A larger image is scaled so its longer side becomes
    /// this value, e.g. 4096x1024 decodes to 2048x512.
    /// </summary>
    private const int MaxTextureSize = 2048;
    /// <summary>
    /// The text after this prefix is passed to ReadCached as its key.
    /// </summary>
    public const string CachePrefix = "vrmcache:";

    public required WorldVrmModel Model { get; init; }
    public required DecodedImage[] Images { get; init; }

    /// <summary>
    /// Parsing runs on the thread pool. If ReadCached returns null for the key, a
    /// FileNotFoundException naming the key is thrown from inside that task.
    /// </summary>
    public static async Task<WorldVrmAsset> LoadAsync(string source)
    {
        // vrmcache: で始まる場合は手元に受け取ったバイト列から解析する。
        var model = source.StartsWith(CachePrefix, StringComparison.Ordinal)
            ? await Task.Run(() => WorldVrmModel.Parse(ReadCached(source[CachePrefix.Length..])
                ?? throw new System.IO.FileNotFoundException("受け取った VRM が手元にありません", source[CachePrefix.Length..]))).ConfigureAwait(false)
            : await Task.Run(() => WorldVrmModel.Load(source)).ConfigureAwait(false);
        return await FromModelAsync(model).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike LoadAsync, the parse here runs synchronously on the caller's thread before any await.
    /// </summary>
    public static async Task<WorldVrmAsset> FromBytesAsync(byte[] bytes) =>
        await FromModelAsync(WorldVrmModel.Parse(bytes)).ConfigureAwait(false);

    private static async Task<WorldVrmAsset> FromModelAsync(WorldVrmModel model)
    {
        var images = new DecodedImage[model.Images.Count];
        // An index found in both sets is treated as data and is not bled, because its RGB values
        // are not colours.
        var colorImages = new HashSet<int>();
        var dataImages = new HashSet<int>();
        foreach (var m in model.Materials)
        {
            // 色として使われる画像と、データとして使われる画像を分ける。
            colorImages.Add(m.BaseColorImage);
            colorImages.Add(m.ShadeImage);
            dataImages.Add(m.NormalImage);
            dataImages.Add(m.ShadingShiftImage);
            dataImages.Add(m.OutlineWidthImage);
            dataImages.Add(m.UvAnimMaskImage);
        }
        for (var i = 0; i < images.Length; i++)
        {
            // Decoding is sequential, so Images[i] always corresponds to model.Images[i].
            images[i] = await DecodeAsync(model.Images[i]).ConfigureAwait(false);
            if (colorImages.Contains(i) && !dataImages.Contains(i))
                BleedTransparentColor(images[i]);
        }

        // Any exception from body-shape preparation is swallowed and the asset is still returned.
        try { await Task.Run(() => WorldVrmSpringSystem.PrepareBodyShape(model)).ConfigureAwait(false); }
        catch (Exception) { }

        return new WorldVrmAsset { Model = model, Images = images };
    }

    /// 完全に透過したテクセルの RGB を、近傍の不透明テクセルの平均色で埋める。
    internal static void BleedTransparentColor(DecodedImage image)
    {
        var w = image.Width;
        var h = image.Height;
        var bgra = image.Bgra;

        // 透過テクセルと不透明テクセルが混在していない画像はそのままにする。
        {
            var hasTransparent = false;
            var hasOpaque = false;
            // Alpha is the fourth byte of each BGRA texel.
            for (var i = 3; i < bgra.Length; i += 4)
            {
                if (bgra[i] == 0) hasTransparent = true;
                else hasOpaque = true;
                if (hasTransparent && hasOpaque) break;
            }
            // Returns when every texel is opaque (nothing to fill) or every texel is transparent
            // (no colour to fill from).
            if (!hasTransparent || !hasOpaque) return;
        }

        var chain = new List<(int W, int H, byte[] Rgb, bool[] Known)>();

        // 第 1 段：元画像の不透明テクセルだけを 2x2 ごとに平均する。
        {
            // Halving rounds up, so 5x3 becomes 3x2; edge blocks skip source texels that fall
            // outside.
            var w1 = Math.Max(1, (w + 1) / 2);
            var h1 = Math.Max(1, (h + 1) / 2);
            var rgb = new byte[w1 * h1 * 3];
            var known = new bool[w1 * h1];
            for (var y = 0; y < h1; y++)
                for (var x = 0; x < w1; x++)
                {
                    var r = 0;
                    var g = 0;
                    var b = 0;
                    var n = 0;
                    for (var dy = 0; dy < 2; dy++)
                        for (var dx = 0; dx < 2; dx++)
                        {
                            var sx = 2 * x + dx;
                            var sy = 2 * y + dy;
                            if (sx >= w || sy >= h)
                                continue;
                            var si = (sy * w + sx) * 4;
                            // Only alpha exactly 0 is excluded, so partly transparent texels still
                            // add their colour.
                            if (bgra[si + 3] == 0)
                                continue;
                            // Channels go back to the same offsets they came from, so the BGRA
                            // order is kept through the whole chain.
                            r += bgra[si];
                            g += bgra[si + 1];
                            b += bgra[si + 2];
                            n++;
                        }
                    if (n == 0)
                        continue;
                    var di = (y * w1 + x) * 3;
                    // Integer division truncates, e.g. 255 and 254 average to 254.
                    rgb[di] = (byte)(r / n);
                    rgb[di + 1] = (byte)(g / n);
                    rgb[di + 2] = (byte)(b / n);
                    known[y * w1 + x] = true;
                }
            chain.Add((w1, h1, rgb, known));
        }

        // 1x1 になるまで、色が分かっているテクセルだけで縮小を繰り返す。
        while (chain[^1].W > 1 || chain[^1].H > 1)
        {
            var (pW, pH, pRgb, pKnown) = chain[^1];
            var w1 = Math.Max(1, (pW + 1) / 2);
            var h1 = Math.Max(1, (pH + 1) / 2);
            var rgb = new byte[w1 * h1 * 3];
            var known = new bool[w1 * h1];
            for (var y = 0; y < h1; y++)
                for (var x = 0; x < w1; x++)
                {
                    var r = 0;
                    var g = 0;
                    var b = 0;
                    var n = 0;
                    for (var dy = 0; dy < 2; dy++)
                        for (var dx = 0; dx < 2; dx++)
                        {
                            var sx = 2 * x + dx;
                            var sy = 2 * y + dy;
                            if (sx >= pW || sy >= pH || !pKnown[sy * pW + sx])
                                continue;
                            var si = (sy * pW + sx) * 3;
                            r += pRgb[si];
                            g += pRgb[si + 1];
                            b += pRgb[si + 2];
                            n++;
                        }
                    if (n == 0)
                        continue;
                    var di = (y * w1 + x) * 3;
                    rgb[di] = (byte)(r / n);
                    rgb[di + 1] = (byte)(g / n);
                    rgb[di + 2] = (byte)(b / n);
                    known[y * w1 + x] = true;
                }
            chain.Add((w1, h1, rgb, known));
        }

        // 小さい段から順に、色の分からないテクセルを一つ下の段の色で埋める。
        for (var lvl = chain.Count - 2; lvl >= 0; lvl--)
        {
            var (curW, curH, curRgb, curKnown) = chain[lvl];
            var (pW, _, pRgb, _) = chain[lvl + 1];
            for (var y = 0; y < curH; y++)
                for (var x = 0; x < curW; x++)
                {
                    var ci = y * curW + x;
                    if (curKnown[ci])
                        continue;
                    var pi = (y / 2 * pW + x / 2) * 3;
                    curRgb[ci * 3] = pRgb[pi];
                    curRgb[ci * 3 + 1] = pRgb[pi + 1];
                    curRgb[ci * 3 + 2] = pRgb[pi + 2];
                    curKnown[ci] = true;
                }
        }

        // 元画像の透過テクセルに第 1 段の色を書き戻す。
        var (baseW, _, baseRgb, _) = chain[0];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = (y * w + x) * 4;
                if (bgra[i + 3] != 0)
                    continue;
                // Each source texel maps to its 2x2 block in the first level. Only RGB is written,
                // so alpha stays 0.
                var bi = (y / 2 * baseW + x / 2) * 3;
                bgra[i] = baseRgb[bi];
                bgra[i + 1] = baseRgb[bi + 1];
                bgra[i + 2] = baseRgb[bi + 2];
            }
    }

    private static async Task<DecodedImage> DecodeAsync(byte[] data)
    {
        // Empty image data becomes a 1x1 opaque white image.
        if (data.Length == 0)
            return new DecodedImage(1, 1, [255, 255, 255, 255]);
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(data.AsBuffer());
        // The stream is rewound after the write so the decoder reads from the start.
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // The pre-scaling size is kept and passed on as SourceWidth and SourceHeight.
        var sourceWidth = (int)decoder.PixelWidth;
        var sourceHeight = (int)decoder.PixelHeight;
        uint width = decoder.PixelWidth, height = decoder.PixelHeight;
        var transform = new BitmapTransform();
        if (width > MaxTextureSize || height > MaxTextureSize)
        {
            var scale = MaxTextureSize / (double)Math.Max(width, height);
            transform.ScaledWidth = width = (uint)Math.Max(1, width * scale);
            transform.ScaledHeight = height = (uint)Math.Max(1, height * scale);
            transform.InterpolationMode = BitmapInterpolationMode.Fant;
        }
        // Straight alpha leaves RGB unmultiplied, so transparent texels keep usable colour values
        // for bleeding. EXIF orientation and colour management are both ignored.
        var provider = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Straight,
            transform,
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);
        return new DecodedImage((int)width, (int)height, provider.DetachPixelData(), sourceWidth, sourceHeight);
    }

    /// <summary>
    /// The default returns null for every key, so cache sources fail until this is replaced.
    /// </summary>
    internal static Func<string, byte[]?> ReadCached { get; set; } = _ => null;

    /// <summary>
    /// Bgra holds Width*Height*4 bytes. The source size defaults to 0, as for the empty-data
    /// placeholder.
    /// </summary>
    internal sealed record DecodedImage(int Width, int Height, byte[] Bgra, int SourceWidth = 0, int SourceHeight = 0);
}
