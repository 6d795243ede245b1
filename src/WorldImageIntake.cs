/*
 * Checks an image a user picks before it is placed in a world, and makes a smaller copy when it is
 * too large. PrepareAsync accepts a file as it is when its long side is at most MaxSide and its
 * size at most MaxBytes. Larger still images are re-encoded in their own format by ResizeAsync.
 * PrepareBackgroundAsync runs PrepareAsync first and then turns any non-PNG result into a PNG with
 * TranscodeToPngAsync. Both writers save new files into the Prepared folder and trim it first with
 * Prune.
 */
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace PribeZa;

/// <summary>
/// ワールドへ置く画像の読み込み口。長辺 2048px かつ 10MiB の上限と、アニメーション
/// GIF のフレーム数/展開後サイズの上限はここで守る。
/// </summary>
internal static class WorldImageIntake
{
    /// <summary>
    /// Filter label and pattern for a file dialog; the pattern lists the same types as Extensions.
    /// </summary>
    public const string DialogFilterName = "画像 (PNG / JPEG / GIF / WebP / BMP)";
    public const string DialogFilterSpec = ".png;*.jpg;*.jpeg;*.gif;*.webp;*.bmp";

    public const uint MaxSide = 2048;
    public const ulong MaxBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Limits passed to TrimDirectory for the Prepared folder: 40 files and 256 MiB.
    /// </summary>
    private const int PreparedMaxFiles = 40;
    private const long PreparedMaxBytes = 256L * 1024 * 1024;

    private static string PreparedDirectory
        => Path.Combine(WorldCloudAssetStore.RootDirectory, "Prepared");

    public static bool IsSupported(StorageFile file) => IsSupported(file.FileType);

    public static bool IsSupported(string extensionOrPath)
    {
        if (string.IsNullOrEmpty(extensionOrPath))
        {
            return false;
        }

        // A value starting with '.' is used as the extension itself; anything else is treated as a
        // path, so "photo.JPG" gives ".JPG", which matches because the comparison ignores case.
        var extension = extensionOrPath.StartsWith('.')
            ? extensionOrPath
            : Path.GetExtension(extensionOrPath);
        return Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    public static async Task<Result> PrepareAsync(StorageFile file, CancellationToken cancellationToken)
    {
        if (!IsSupported(file))
        {
            return new Result(null, "PNG / JPEG / GIF / WebP / BMP のみ置けます", false);
        }

        using IRandomAccessStream source = await file.OpenAsync(FileAccessMode.Read);
        BitmapDecoder decoder;
        try
        {
            decoder = await BitmapDecoder.CreateAsync(source);
        }
        catch (Exception)
        {
            return new Result(null, "画像として読み込めませんでした", false);
        }

        // These are the first frame's pixel sizes. For an animated GIF they may be replaced below
        // by the logical screen size.
        uint width = decoder.PixelWidth, height = decoder.PixelHeight;
        if (width == 0 || height == 0)
        {
            return new Result(null, "画像の大きさを読み取れませんでした", false);
        }

        // アニメーション GIF は縮小するとアニメーションが失われるので縮小の対象にしない
        bool animated = string.Equals(file.FileType, ".gif", StringComparison.OrdinalIgnoreCase)
                        && decoder.FrameCount > 1;
        if (animated)
        {
            // アニメーション GIF では logscrdesc が実際のキャンバスの大きさ
            try
            {
                string[] keys = ["/logscrdesc/Width", "/logscrdesc/Height"];
                var properties = await decoder.BitmapContainerProperties.GetPropertiesAsync(keys);
                if (properties.TryGetValue(keys[0], out var logicalWidth))
                {
                    width = Convert.ToUInt32(logicalWidth.Value);
                }

                if (properties.TryGetValue(keys[1], out var logicalHeight))
                {
                    height = Convert.ToUInt32(logicalHeight.Value);
                }
            }
            catch
            {
                // 読めないときはフレームの大きさのまま使う
            }

            // デコード後のメモリ使用量は幅 × 高さ × 4B × フレーム数
            ulong decodedBytes = (ulong)width * height * 4 * decoder.FrameCount;
            if (decoder.FrameCount > 300 || decodedBytes > 128L * 1024 * 1024)
            {
                return new Result(null, "アニメーションGIFのフレーム数または展開後サイズが大きすぎます", false);
            }
        }

        if (animated && (width > MaxSide || height > MaxSide))
        {
            // 縮小すると最初のフレームだけの静止画になるので採用しない
            return new Result(null, $"アニメーションGIFは長辺{MaxSide}px以下にしてください（縮小するとアニメーションが失われます）", false);
        }

        // Only an image that fits both sides is returned unchanged, with Resized false; a
        // zero-byte file is rejected even when its pixel sizes read fine.
        if (width <= MaxSide && height <= MaxSide)
        {
            ulong size = (await file.GetBasicPropertiesAsync()).Size;
            if (size == 0)
            {
                return new Result(null, "中身が空のファイルです", false);
            }

            return size <= MaxBytes
                ? new Result(file, null, false)
                : new Result(null, "画像は10MiB以下にしてください", false);
        }

        StorageFile resized;
        try
        {
            // Only still images get here, because animated ones over MaxSide were rejected above.
            resized = await ResizeAsync(file, decoder, width, height, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the caller sees it, not an error Result.
            throw;
        }
        catch (Exception error)
        {
            return new Result(null, $"画像を縮小できませんでした\n{error.Message}", false);
        }

        ulong resizedSize = (await resized.GetBasicPropertiesAsync()).Size;
        // The resized copy must be non-empty and within MaxBytes. If it fails, the error still
        // reports Resized as true.
        return resizedSize is > 0 and <= MaxBytes
            ? new Result(resized, null, true)
            : new Result(null, "縮小しても10MiBを超えています", true);
    }

    /// <summary>
    /// 背景の下ごしらえ。PNG はそのまま使い、それ以外の静止画は長辺を段階的に下げながら
    /// PNG に直し、10MiB 以下に収まった最初の結果を返す。アニメーション GIF は背景に使えない。
    /// </summary>
    public static async Task<Result> PrepareBackgroundAsync(StorageFile file, CancellationToken cancellationToken)
    {
        Result prepared = await PrepareAsync(file, cancellationToken);
        // The pattern binds source only when File is non-null, so every rejection from
        // PrepareAsync is passed on unchanged.
        if (prepared.File is not { } source)
        {
            return prepared;
        }

        // PNG はそのまま使う
        if (string.Equals(source.FileType, ".png", StringComparison.OrdinalIgnoreCase))
        {
            return prepared;
        }

        try
        {
            using IRandomAccessStream stream = await source.OpenAsync(FileAccessMode.Read);
            // A new decoder is opened because source may be the resized copy, and the earlier
            // stream is disposed when PrepareAsync returns.
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
            // PrepareAsync lets animated GIFs through when they fit MaxSide, so they must be
            // rejected here.
            if (decoder.FrameCount > 1 && string.Equals(source.FileType, ".gif", StringComparison.OrdinalIgnoreCase))
            {
                return new Result(null, "アニメーションGIFは背景に使えません (PNG / JPEG / WebP を選んでください)", prepared.Resized);
            }

            // 長辺を段階的に下げ、10MiB 以下に収まるまで試す。超えた変換結果は消して次へ。
            foreach (uint maximum in BackgroundPngSides)
            {
                cancellationToken.ThrowIfCancellationRequested();
                StorageFile converted = await TranscodeToPngAsync(source, decoder, maximum, cancellationToken);
                // Each pass writes a new PNG. The first one that is non-empty and within MaxBytes
                // wins, and oversized ones are deleted so they do not fill the Prepared folder.
                if ((await converted.GetBasicPropertiesAsync()).Size is > 0 and <= MaxBytes)
                {
                    return new Result(converted, null, true);
                }

                try
                {
                    await converted.DeleteAsync();
                }
                catch (Exception cleanupError)
                {
                    AppLog.Warn("WorldImageIntake", "oversized PNG cleanup failed", cleanupError);
                }
            }

            return new Result(null, "PNG に直すと10MiBを超えてしまいます。もっと小さな画像を選んでください", true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception error)
        {
            AppLog.Warn("WorldImageIntake", "background PNG conversion failed", error);
            return new Result(null, $"背景用の PNG に直せませんでした\n{error.Message}", false);
        }
    }

    /// <summary>
    /// 長辺を <paramref name="maxSide"/> 以下に縮めて PNG で書き出す。向きは EXIF に従う。
    /// </summary>
    private static async Task<StorageFile> TranscodeToPngAsync(StorageFile source, BitmapDecoder decoder, uint maxSide, CancellationToken cancellationToken)
    {
        uint orientedWidth = decoder.OrientedPixelWidth, orientedHeight = decoder.OrientedPixelHeight;
        // The ratio is capped at 1, so images are never enlarged, and Math.Max(1, …) keeps a zero
        // dimension from dividing by zero. Example: an oriented 3000×4000 image with maxSide 1600
        // gives min(1, 0.533, 0.4) = 0.4, which makes 1200×1600.
        double ratio = Math.Min(1.0, Math.Min(maxSide / (double)Math.Max(1, orientedWidth), maxSide / (double)Math.Max(1, orientedHeight)));
        uint width = Math.Max(1u, (uint)Math.Round(orientedWidth * ratio));
        uint height = Math.Max(1u, (uint)Math.Round(orientedHeight * ratio));
        // The folder must exist before GetFolderFromPathAsync. Prune runs before the new file is
        // created, so the new file does not count against the limits.
        Directory.CreateDirectory(PreparedDirectory);
        Prune();
        StorageFolder prepared = await StorageFolder.GetFolderFromPathAsync(PreparedDirectory);
        // The GUID keeps names distinct even for the same source and size; GenerateUniqueName is a
        // second guard.
        string name = $"{Path.GetFileNameWithoutExtension(source.Name)}-bg-{width}x{height}-{Guid.NewGuid():N}.png";
        StorageFile file = await prepared.CreateFileAsync(name, CreationCollisionOption.GenerateUniqueName);
        // The empty transform with RespectExifOrientation yields a bitmap already in its oriented
        // size, so it can be compared with the computed width and height.
        SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Straight,
            new BitmapTransform(),
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.ColorManageToSRgb);
        try
        {
            using IRandomAccessStream destination = await file.OpenAsync(FileAccessMode.ReadWrite);
            BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, destination);
            encoder.SetSoftwareBitmap(bitmap);
            // Scaling is set only when the sizes differ. An image already within maxSide is
            // written at its own size.
            if (width != bitmap.PixelWidth || height != bitmap.PixelHeight)
            {
                encoder.BitmapTransform.ScaledWidth = width;
                encoder.BitmapTransform.ScaledHeight = height;
                encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
            }

            cancellationToken.ThrowIfCancellationRequested();
            await encoder.FlushAsync();
        }
        finally
        {
            // The bitmap is disposed even when encoding or cancellation throws.
            bitmap.Dispose();
        }

        return file;
    }

    public static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp"];

    /// <summary>背景 PNG の長辺の候補。大きい順に試す。</summary>
    private static readonly uint[] BackgroundPngSides = [2048, 1600, 1280];

    private static async Task<StorageFile> ResizeAsync(StorageFile source, BitmapDecoder decoder, uint width, uint height, CancellationToken cancellationToken)
    {
        // No cap at 1 here, because callers only pass sizes with a side over MaxSide. Example:
        // 4000×3000 gives min(0.512, 0.683) = 0.512, which makes 2048×1536.
        double ratio = Math.Min(MaxSide / (double)width, MaxSide / (double)height);
        uint targetWidth = Math.Max(1u, (uint)Math.Round(width * ratio));
        uint targetHeight = Math.Max(1u, (uint)Math.Round(height * ratio));
        Directory.CreateDirectory(PreparedDirectory);
        Prune();
        StorageFolder prepared = await StorageFolder.GetFolderFromPathAsync(PreparedDirectory);
        // The copy keeps the source extension in lower case, because transcoding keeps the source
        // format.
        string name = $"{Path.GetFileNameWithoutExtension(source.Name)}-{targetWidth}x{targetHeight}-{Guid.NewGuid():N}{source.FileType.ToLowerInvariant()}";
        StorageFile file = await prepared.CreateFileAsync(name, CreationCollisionOption.GenerateUniqueName);
        using IRandomAccessStream destination = await file.OpenAsync(FileAccessMode.ReadWrite);
        // The transcoding encoder copies the decoded image into the destination and applies the
        // scale set below.
        BitmapEncoder encoder = await BitmapEncoder.CreateForTranscodingAsync(destination, decoder);
        encoder.BitmapTransform.ScaledWidth = targetWidth;
        encoder.BitmapTransform.ScaledHeight = targetHeight;
        encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        cancellationToken.ThrowIfCancellationRequested();
        await encoder.FlushAsync();
        return file;
    }

    /// <summary>
    /// Applies the Prepared folder's file-count and byte limits through TrimDirectory.
    /// </summary>
    private static void Prune() => WorldCloudAssetStore.TrimDirectory(
        PreparedDirectory,
        "*",
        PreparedMaxFiles,
        PreparedMaxBytes);

    /// <param name="File">null なら置けない。</param>
    /// <param name="Error">File が null のときの理由。File が置けるときは null。</param>
    /// <param name="Resized">縮小・変換した複製を作ったか。</param>
    internal readonly record struct Result(
        StorageFile? File,
        string? Error,
        bool Resized);
}
