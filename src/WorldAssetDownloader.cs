/*
 * Downloads one manifest entry into the local image or sound directory and verifies it before it
 * replaces anything on disk. DownloadAsync first reuses a file already stored under the entry's
 * hash-bearing name, then checks connectivity and resolves the URL through the catalog.
 * FetchVerifiedAsync hashes what FetchWithRetryAsync returns and, on a mismatch, tries once more
 * with a revision query. FetchWithRetryAsync retries transient failures and caps the body through
 * ReadBoundedAsync. The shared HttpClient also serves the catalog's manifest request.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace PribeZa;

// BACKGROUND: ワールドのアセットを1件取る
//
// DEFENSE: 取り込み前に検査する。
//   - サイズ: マニフェストの容量から決めた上限で拒否 / SHA256: 一致しなければ拒否
//   - 画像は PNG の署名を確かめる
//   - 保存: 一時ファイル→本来の名前へ移動。途中失敗で既存のファイルを壊さない
internal static class WorldAssetDownloader
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    private const int MaxAttempts = 3;

    // 本文の読み込み上限
    internal const int MaxResponseBytes = 64 * 1024 * 1024;

    // アプリ全体で HttpClient を1個にして接続を再利用する
    private static readonly Lazy<HttpClient> shared = new(() =>
    {
        var client = CreateHttpClient();
        // Caps buffered reads such as the catalog's GetStringAsync; streamed bodies are capped
        // separately by ReadBoundedAsync.
        client.MaxResponseContentBufferSize = MaxResponseBytes;
        return client;
    }, LazyThreadSafetyMode.ExecutionAndPublication);

    public static HttpClient Shared => shared.Value;

    public static HttpClient CreateHttpClient()
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            ConnectCallback = HappyEyeballsConnector.ConnectAsync,
            AutomaticDecompression = DecompressionMethods.All,
        };
        // The 30-second Timeout covers each whole request, on top of the 10-second connect limit
        // set on the handler.
        var client = new HttpClient(handler) { Timeout = Timeout };
        string version = CloudApiClient.GetAppVersionForHeader();
        // TryAddWithoutValidation adds the value without header parsing; the version part is left
        // off when it is empty.
        client.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent", version.Length > 0 ? $"SyncueSong/{version}" : "SyncueSong");
        return client;
    }

    // 成功時は Path 付きの Result、失敗時は Error に理由が入る
    public static async Task<Result> DownloadAsync(
        WorldAssetCatalog catalog,
        WorldAssetCatalog.Entry entry,
        CancellationToken ct = default)
    {
        var result = new Result();
        string directory = entry.IsSound ? WorldCloudAssetStore.SoundDirectory : WorldCloudAssetStore.ItemDirectory;
        // The name carries both id and hash, so an existing file is taken as the matching content
        // and is not hashed again.
        string path = Path.Combine(directory, entry.CacheFileName);

        // 同じファイル名があればネットワークへ行かない
        if (File.Exists(path))
        {
            result.Path = path;
            result.Reused = true;
            return result;
        }
        // Checked after the reuse test, so files already on disk still resolve while offline.
        if (!IsNetworkAvailable())
        {
            result.Error = "オフラインです";
            return result;
        }
        // Empty when entry.File fails the path check or the catalog has no ManifestUrl.
        string url = catalog.ResolveUrl(entry.File);
        if (url.Length == 0)
        {
            result.Error = "配布元の URL が読み取れません";
            return result;
        }

        try
        {
            // Null means both passes returned bytes with the wrong hash; network errors throw
            // instead and reach the catch below.
            byte[]? bytes = await FetchVerifiedAsync(Shared, url, entry, ct).ConfigureAwait(false);
            if (bytes == null)
            {
                result.Error = "ダウンロードしたファイルが壊れています";
                return result;
            }

            // 画像だけ中身の形を確かめる。検査は一時ファイルを書く前にメモリ上で済ませる
            if (entry.IsImage && !LooksLikePng(bytes))
            {
                result.Error = "PNG として読み取れません";
                return result;
            }

            Directory.CreateDirectory(directory);
            // A GUID-suffixed temp name keeps parallel downloads of the same entry from writing
            // into one file, and the overwriting move then replaces any file that appeared in the
            // meantime.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temp, bytes, ct).ConfigureAwait(false);
                File.Move(temp, path, overwrite: true);
            }
            finally
            {
                // Only has work to do when writing or moving failed, because after a successful
                // move the temp file no longer exists.
                try { if (File.Exists(temp)) File.Delete(temp); } catch { /* 掃除できなくても致命的ではない */ }
            }

            result.Path = path;
            return result;
        }
        catch (OperationCanceledException) // キャンセル
        {
            result.Error = "中止しました";
            return result;
        }
        catch (Exception ex) // オフライン / 404 / サイズの不一致 / ディスク容量
        {
            AppLog.Warn("world-asset", $"取得失敗: {entry.Id}", ex);
            // The exception message, including the not-found text from FetchWithRetryAsync,
            // becomes the caller's error.
            result.Error = ex.Message;
            return result;
        }
    }

    // まず素のURLで取り、ハッシュが合わなければリビジョンをクエリに付けてもう一度取る。
    // 2回とも合わなければ null を返す。
    private static async Task<byte[]?> FetchVerifiedAsync(
        HttpClient http, string url, WorldAssetCatalog.Entry entry, CancellationToken ct)
    {
        // Makes two passes, each with its own retries, so there are at most six requests. Example:
        // url "a/b.png" with revision 3 becomes "a/b.png?v=3" on the second pass, and a URL that
        // already has a query gets "&v=3".
        for (int pass = 0; pass < 2; pass++)
        {
            string attemptUrl;
            if (pass == 0)
            {
                attemptUrl = url;
            }
            else
            {
                // 古い中身を返すキャッシュを避けるため、別のURLとして取り直す
                attemptUrl = url + (url.Contains('?') ? "&" : "?") + $"v={entry.Revision}";
            }

            var bytes = await FetchWithRetryAsync(http, attemptUrl, entry, ct).ConfigureAwait(false);
            // The hex digest is lowercased and compared ignoring case, so an uppercase manifest
            // hash also matches.
            string digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            if (string.Equals(digest, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                return bytes;
        }
        return null;
    }

    // 失敗したら間を置いて最大 MaxAttempts 回まで試す。404 はすぐ諦める。
    // DEFENSE: 本文はマニフェストの容量から決めた上限までしか読まない
    // （Content-Length が無い応答でも読みながら上限を確かめる）。
    private static async Task<byte[]> FetchWithRetryAsync(
        HttpClient http, string url, WorldAssetCatalog.Entry entry, CancellationToken ct)
    {
        Exception? last = null;
        for (int attempt = 0; attempt < MaxAttempts; attempt++)
        {
            // Waits 250 ms before the second attempt and 1000 ms before the third; cancelling ct
            // also ends the wait.
            if (attempt > 0) await Task.Delay(attempt == 1 ? 250 : attempt == 2 ? 1000 : 3000, ct).ConfigureAwait(false);
            try
            {
                // ResponseHeadersRead lets the declared length be checked before any of the body
                // is read.
                using var response = await http.GetAsync(
                    url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                // Thrown with a marked message so the filter below rethrows it at once instead of
                // retrying.
                if (response.StatusCode == HttpStatusCode.NotFound)
                    throw new HttpRequestException($"見つかりません ({entry.File})"); // リトライしても無意味
                response.EnsureSuccessStatusCode();
                // Allows twice the declared size plus 4096 bytes, and never more than
                // MaxResponseBytes. Example: sizeBytes 100,000 gives a limit of 204,096.
                long requestLimit = Math.Min(MaxResponseBytes, (long)entry.SizeBytes * 2L + 4096);
                if (response.Content.Headers.ContentLength is { } contentLength
                    && contentLength > requestLimit)
                    throw new IOException("サイズがマニフェストと大きく違います");
                return await ReadBoundedAsync(response.Content, requestLimit, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (ex.Message.StartsWith("見つかりません", StringComparison.Ordinal))
            {
                throw;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's cancellation stops the retries; an OperationCanceledException
                // from the client timeout falls through to the next catch and is retried.
                throw;
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }
        // Rethrows the last failure once all attempts are used up.
        throw last ?? new IOException("ダウンロードに失敗しました");
    }

    // 上限を超えたらその時点で読むのをやめる
    internal static async Task<byte[]> ReadBoundedAsync(HttpContent content, long limit, CancellationToken ct)
    {
        using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var output = new MemoryStream();
        byte[] buffer = new byte[80896];
        while (true)
        {
            int read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read == 0) break;
            // Checked before writing, so output never grows past limit; a body of exactly limit
            // bytes is accepted.
            if (output.Length + read > limit)
                throw new IOException("サイズがマニフェストと大きく違います");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Checks the standard 8-byte PNG file signature; because of Length &gt; 8, a file holding only
    /// the signature is rejected.
    /// </summary>
    private static bool LooksLikePng(byte[] bytes) =>
        bytes.Length > 8
        && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
        && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A;

    // OS が通信不可と言うときだけ止める。判定できなければ止めない
    internal static bool IsNetworkAvailable()
    {
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        }
        catch
        {
            // An error from the OS query counts as online, so the check itself never blocks a
            // download.
            return true;
        }
    }

    /// <summary>
    /// Ok requires both an empty error and a path; Reused marks a hit on an existing file.
    /// </summary>
    internal sealed class Result
    {
        public string Path = "";
        public string Error = "";
        public bool Reused;

        // ファイルが手元にあれば成功
        public bool Ok => Error.Length == 0 && Path.Length > 0;
    }
}
