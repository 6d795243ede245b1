/*
 * Downloads figure and icon images to a per-setting disk cache and decodes cached files into
 * scaled BGRA pixel buffers, single or animated. GetFileAsync turns a user, URL and kind into a
 * cache path. It returns that file if it already exists, or else shares one DownloadAsync task per
 * path through the locked inflight map. A download streams the body under a size cap, checks the
 * leading bytes for a known image format and writes the file. It then deletes the same user's
 * older versions of that kind and trims the whole directory back under its size limit. The decode
 * methods read cached paths independently of the download path.
 */
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.RegularExpressions;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using BitmapAlphaMode = Windows.Graphics.Imaging.BitmapAlphaMode;
using BitmapDecoder = Windows.Graphics.Imaging.BitmapDecoder;
using BitmapInterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode;
using BitmapPixelFormat = Windows.Graphics.Imaging.BitmapPixelFormat;
using Color = Windows.UI.Color;
using ColorManagementMode = Windows.Graphics.Imaging.ColorManagementMode;
using ExifOrientationMode = Windows.Graphics.Imaging.ExifOrientationMode;

namespace PribeZa;

/// <summary>
/// 내려받은 figure/아이콘 이미지의 디스크 캐시. 같은 캐시 파일에 대한 동시 요청은 한 번만 내려받는다.
/// 다운로드 용량과 이미지 형식을 검사하고, 목표 폭으로 축소 디코드한다.
/// </summary>
internal static class CloudFigureStore
{
    /// <summary>
    /// Upper bound on a downloaded image, 1,048,576 bytes, checked against the declared
    /// Content-Length and again against the bytes actually read.
    /// </summary>
    public const int MaxBytes = 1 << 20;
    /// <summary>디스크 캐시 총량 상한(LRU식 eviction).</summary>
    private const long CacheLimitBytes = 64L << 20;

    /// <summary>
    /// Recomputed on every access, so it follows whatever AppSetting.CurrentSettingDir currently
    /// returns.
    /// </summary>
    public static string CacheDir => Path.Combine(AppSetting.CurrentSettingDir, "FigureCache");

    /// <summary>URL은 Hub가 준 그 사용자의 figure 엔드포인트(캐시 버스터 포함)일 때만 받는다</summary>
    public static bool IsAcceptableFigureUrl(string url, string userId)
    {
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(userId)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return false;
        Uri api;
        try
        {
            // Any exception while reading the API base address rejects the URL instead of
            // propagating.
            api = SessionManager.Instance.CloudApi.BaseAddress;
        }
        catch { return false; }
        if (!string.Equals(u.Host, api.Host, StringComparison.OrdinalIgnoreCase)) return false;
        if (u.Port != api.Port) return false;
        return string.Equals(u.AbsolutePath, "/api/figure/" + userId, StringComparison.Ordinal);
    }

    /// <summary>
    /// 아이콘 URL 검사 — 아바타(도메인 임의)도 받는다. 절대 URL이고 https/http이기만 하면 된다.
    /// 과용량·형식 검사는 다운로드 단계에서 한다.
    /// </summary>
    public static bool IsAcceptableIconUrl(string url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
        if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return false;

        return true;
    }

    // googleusercontent 프로필 사진 URL은 끝의 "=s120-c" 같은 사이즈 파라미터가 붙어 있어
    // 흐릿하다. 이 사이즈 파라미터를 512로 바꾸면 해당 해상도 이미지를 준다.
    // 다른 호스트의 URL은 그대로 둔다.
    private static readonly Regex GoogleSizeParam = new Regex(@"=s\d+(-c)?$", RegexOptions.Compiled);

    /// <summary>
    /// Returns the input unchanged when it is not absolute, not on a googleusercontent.com host, or
    /// has no trailing size parameter. For example, ...=s120-c and ...=s96 both become ...=s512-c.
    /// </summary>
    public static string PreferLargeIcon(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return url;
        if (!u.Host.EndsWith("googleusercontent.com", StringComparison.OrdinalIgnoreCase)) return url;
        return GoogleSizeParam.IsMatch(url) ? GoogleSizeParam.Replace(url, "=s512-c") : url;
    }

    /// <summary>번들 프리셋 아바타 경로(Resource/PresetAvatars/icon{번호:D4}.png)</summary>
    public static string PresetPath(string userId)
        => Path.Combine(AppContext.BaseDirectory, "Resource", "PresetAvatars",
            $"icon{CloudAvatar.PresetIndex(userId):D4}.png");

    /// <summary>캐시에 있으면 즉시, 없으면 한 번 내려받아 저장. 동시 요청은 하나의 다운로드를 공유한다.</summary>
    public static Task<string?> GetFileAsync(string userId, string url, FigureKind kind, CancellationToken ct)
    {
        var file = CachePathFor(userId, url, kind);
        // Existing files are returned without taking the lock; only misses go through the
        // in-flight map.
        if (File.Exists(file)) return Task.FromResult<string?>(file);

        Task<string?> task;
        lock (inflightLock)
        {
            // Under the lock, the first caller for a path starts the download and later callers
            // reuse the same task.
            if (!inflight.TryGetValue(file, out task!))
            {
                task = DownloadAsync(userId, url, kind, file);
                inflight[file] = task;
                // The entry is removed only if the map still holds this exact task, so a newer
                // download registered under the same path is never dropped.
                _ = task.ContinueWith(done =>
                {
                    lock (inflightLock)
                        if (inflight.TryGetValue(file, out var current) && ReferenceEquals(current, done))
                            inflight.Remove(file);
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
        }
        // The caller's token only abandons this caller's wait; the shared download keeps running
        // for the others.
        return task.WaitAsync(ct);
    }

    private static async Task<string?> DownloadAsync(string userId, string url, FigureKind kind, string file)
    {
        // A token owned by this download keeps it independent of any single caller; it expires
        // after the HttpClient timeout, which bounds the whole download including the body.
        using var cts = new CancellationTokenSource(http.Timeout);
        var ct = cts.Token;
        try
        {
            // The directory is created on every download because eviction or a settings change may
            // have removed it.
            Directory.CreateDirectory(CacheDir);
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            // 서버가 크기를 알려주면 메모리에 담기 전에 거른다(알 수 없으면 스트리밍하며 누적 상한으로 거른다)
            if (resp.Content.Headers.ContentLength is long declared && declared > MaxBytes) return null;

            using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var ms = new MemoryStream();
            var buf = new byte[16 * 1024];
            int total = 0, n;
            while ((n = await src.ReadAsync(buf.AsMemory(), ct).ConfigureAwait(false)) > 0)
            {
                total += n;
                // The cap is checked before the write, so at most 1,048,576 bytes are ever
                // buffered.
                if (total > MaxBytes) return null;
                ms.Write(buf, 0, n);
            }
            // GetBuffer may be longer than the data written, but total >= 12 guarantees that the
            // twelve header bytes inspected are real content.
            if (total < 12 || !IsSupportedImage(ms.GetBuffer()))
                return null;

            // 원자적 저장.
            AtomicFile.WriteAllBytes(file, ms.ToArray());
            // 같은 유저의 옛 버전은 정리(덮어쓰기 대신 새 캐시 버스터 URL로 받으므로)
            EvictOldVersions(userId, kind, file);
            // Runs after the new file is written, so the directory total includes it when deciding
            // what to delete.
            EvictOverLimit();
            return file;
        }
        catch (Exception)
        {
            // 실패해도 그 경로에 파일이 이미 있으면 그것을 쓴다
            try { if (File.Exists(file)) return file; } catch { }
            // Any failure, including the 15-second token expiring, yields null when no file exists
            // at the path.
            return null;
        }
    }

    /// <summary>
    /// Returns the orientation-adjusted width and height, or null on any failure to open or decode.
    /// </summary>
    public static async Task<(int w, int h)?> ReadSizeAsync(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            using var stream = fs.AsRandomAccessStream();
            var decoder = await BitmapDecoder.CreateAsync(stream);
            return ((int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight);
        }
        catch { return null; }
    }

    /// <summary>
    /// 원본 전체 해상도로 디코드하지 않는다 — WIC가 출력 목표 크기로 축소 디코드를 해 메모리를 줄인다.
    /// 목표 폭은 4096까지 허용한다. 크기가 0이거나 예외·취소면 null.
    /// </summary>
    public static async Task<FigureBitmap?> DecodeScaledAsync(string path, int targetWidth, CancellationToken ct)
    {
        try
        {
            using var fs = File.OpenRead(path);
            using var stream = fs.AsRandomAccessStream();
            var decoder = await BitmapDecoder.CreateAsync(stream);
            uint iw = decoder.OrientedPixelWidth, ih = decoder.OrientedPixelHeight;
            if (iw == 0 || ih == 0) return null;
            ct.ThrowIfCancellationRequested();
            int w = Math.Clamp(targetWidth, 1, 4096);
            // Height keeps the oriented aspect ratio: a 1000x500 source with target 300 gives
            // 300x150, and the target is clamped to 1..4096 first.
            int h = Math.Max(1, (int)Math.Round(ih * (double)w / iw));
            var transform = new BitmapTransform
            {
                ScaledWidth = (uint)w,
                ScaledHeight = (uint)h,
                InterpolationMode = BitmapInterpolationMode.Fant
            };
            // Decoding with the transform scales during decode. RespectExifOrientation keeps the
            // pixel layout consistent with the oriented width and height used above.
            var provider = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
            var bytes = provider.DetachPixelData();
            // A buffer shorter than width times height times 4 bytes is treated as a failed
            // decode.
            if (bytes.Length < w * h * 4) return null;
            return new FigureBitmap { Pixels = bytes, Width = w, Height = h, SourceWidth = (int)iw, SourceHeight = (int)ih };
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception)
        {
            return null;
        }
    }

    public static async Task<FigureAnimation?> DecodeScaledAnimationAsync(string path, int targetWidth, CancellationToken ct)
    {
        try
        {
            var device = CanvasDevice.GetSharedDevice();
            using var source = await WorldAnimatedGif.TryLoadAsync(device, path, ct);
            // A load failure or a file with one frame or fewer yields null here.
            if (source is null || source.FrameCount <= 1) return null;

            var first = source.FirstFrame;
            uint sourceWidth = first.SizeInPixels.Width, sourceHeight = first.SizeInPixels.Height;
            if (sourceWidth == 0 || sourceHeight == 0) return null;
            int width = Math.Clamp(targetWidth, 1, 4096);
            int height = Math.Max(1, (int)Math.Round(sourceHeight * (double)width / sourceWidth));
            // Rejects animations whose decoded frames would exceed 128 MiB in total. For example,
            // 512x512 frames take 1 MiB each, so more than 128 frames are refused.
            if ((long)width * height * 4 * source.FrameCount > (128L << 20)) return null;

            var frames = new FigureBitmap[source.FrameCount];
            for (int i = 0; i < frames.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                // At 96 DPI the render target's DIPs equal pixels, so the Rect below fills exactly
                // width by height pixels. Each frame is cleared to transparent and drawn stretched
                // into it.
                using var target = new CanvasRenderTarget(device, width, height, 96);
                using (var drawing = target.CreateDrawingSession())
                {
                    drawing.Clear(Color.FromArgb(0, 0, 0, 0));
                    drawing.DrawImage(source.FrameAtIndex(i), new Rect(0, 0, width, height));
                }
                frames[i] = new FigureBitmap
                {
                    Pixels = target.GetPixelBytes(),
                    Width = width,
                    Height = height,
                    SourceWidth = (int)sourceWidth,
                    SourceHeight = (int)sourceHeight
                };
            }
            // Frame timing comes from the source's frame end times, alongside one scaled bitmap
            // per frame in order.
            return new FigureAnimation(frames, source.CopyFrameEndMilliseconds());
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// For example, userId "a.b", kind Icon and a URL ending ?t=1712 map to a_b_icon_1712.img under
    /// CacheDir.
    /// </summary>
    private static string CachePathFor(string userId, string url, FigureKind kind)
        => Path.Combine(CacheDir, $"{SafeName(userId)}_{KindTag(kind)}_{VersionKey(url)}.img");

    private static string KindTag(FigureKind kind) => kind == FigureKind.Icon ? "icon" : "figure";

    /// <summary>
    /// Replaces every character other than an ASCII letter, digit, underscore or hyphen with an
    /// underscore, keeping the length unchanged.
    /// </summary>
    private static string SafeName(string s)
    {
        var chars = s.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (!char.IsAsciiLetterOrDigit(chars[i]) && chars[i] != '_' && chars[i] != '-') chars[i] = '_';
        return new string(chars);
    }

    /// <summary>URL의 캐시 버스터(t=숫자)를 읽는다(없으면 URL 해시)</summary>
    private static string VersionKey(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var u))
        {
            var query = u.Query;
            int i = query.IndexOf("t=", StringComparison.Ordinal);
            if (i >= 0)
            {
                int end = query.IndexOf('&', i);
                // For the query ?t=1712&x=1, the index of t= is 1, the index of & is 7, and the
                // value taken is 1712. Only 1 to 20 ASCII digits are accepted.
                var t = end < 0 ? query.Substring(i + 2) : query.Substring(i + 2, end - (i + 2));
                if (t.Length > 0 && t.Length <= 20 && t.All(char.IsAsciiDigit)) return t;
            }
        }
        unchecked
        {
            // Fallback key: a 32-bit xor-then-multiply hash over every UTF-16 char of the full
            // URL, written as h followed by 8 hex digits. Wrap-around is intended, so it runs
            // unchecked.
            uint hash = 2166136261;
            foreach (var c in url) { hash ^= c; hash *= 16777619; }
            return "h" + hash.ToString("x8");
        }
    }

    /// <summary>PNG/WEBP/JPEG/GIF/BMP 매직 바이트 검사</summary>
    private static bool IsSupportedImage(byte[] b)
    {
        // Only the first 12 bytes are inspected; the file is not otherwise validated.
        if (b.Length < 12) return false;
        if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return true; // PNG
        if (b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46 &&
            b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return true; // WEBP(RIFF....WEBP)
        if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return true; // JPEG
        if (b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38) return true; // GIF87a/GIF89a
        if (b[0] == 0x42 && b[1] == 0x4D) return true; // BMP
        return false;
    }

    private static void EvictOldVersions(string userId, FigureKind kind, string keepPath)
    {
        try
        {
            // The pattern matches every cached file for this sanitized user and kind, whatever its
            // version key, and deletes all but the one just written. Errors are swallowed.
            foreach (var f in Directory.GetFiles(CacheDir, SafeName(userId) + "_" + KindTag(kind) + "_*.img"))
                if (!string.Equals(f, keepPath, StringComparison.OrdinalIgnoreCase)) File.Delete(f);
        }
        catch (Exception) { }
    }

    private static void EvictOverLimit()
    {
        try
        {
            var files = new List<FileInfo>();
            long total = 0;
            foreach (var f in Directory.GetFiles(CacheDir))
            {
                var info = new FileInfo(f);
                files.Add(info);
                total += info.Length;
            }
            if (total <= CacheLimitBytes) return;
            // Oldest last-write time is deleted first until the total is back at or under 64 MiB.
            // Any I/O error stops the pass silently.
            files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc)); // 오래된 순
            foreach (var info in files)
            {
                if (total <= CacheLimitBytes) break;
                total -= info.Length;
                info.Delete();
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// One shared client; its 15-second timeout also sets the lifetime of each download's own
    /// cancellation source.
    /// </summary>
    private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    private static readonly object inflightLock = new object();
    /// <summary>
    /// Maps a cache file path to its running download, keyed case-insensitively. It is only read or
    /// changed while holding inflightLock.
    /// </summary>
    private static readonly Dictionary<string, Task<string?>> inflight
        = new Dictionary<string, Task<string?>>(StringComparer.OrdinalIgnoreCase);
}
