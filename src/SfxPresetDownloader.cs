/*
 * Fetches a preset archive listed in the catalog and unpacks it into its own folder under the
 * preset store. DownloadAsync first reuses an existing folder whose marker matches the entry's id
 * and revision and that contains a set file. Otherwise it streams the archive to a temporary file
 * with progress, checks the optional SHA-256, extracts it without its top folder and writes the
 * marker. The temporary archive is deleted on every path, and an extracted folder is removed on
 * failure or cancellation.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa
{
    /// <summary>ダウンロードした整備済みプリセットを <see cref="SfxPresetStore"/> の配下へ一つのフォルダとして取り込む。</summary>
    internal static class SfxPresetDownloader
    {
        public const string MarkerName = ".sfxpreset";

        /// <summary>
        /// Builds a client with a 10 s connect timeout, a 120 s overall timeout and a User-Agent
        /// that includes the application version when one is available. The caller disposes it.
        /// </summary>
        public static HttpClient CreateHttpClient()
        {
            var http = new HttpClient(new SocketsHttpHandler
            {
                // IPv4/IPv6 を Happy Eyeballs で競わせる。
                ConnectTimeout = TimeSpan.FromSeconds(10),
                ConnectCallback = HappyEyeballsConnector.ConnectAsync,
            });
            http.Timeout = TimeSpan.FromSeconds(120);
            string version = CloudApiClient.GetAppVersionForHeader();
            http.DefaultRequestHeaders.TryAddWithoutValidation(
                "User-Agent", version.Length > 0 ? "SyncueSong/" + version : "SyncueSong");
            return http;
        }

        /// <param name="progress">受信済みバイト。total は不明なら 0。</param>
        public static async Task<Result> DownloadAsync(
            SfxPresetCatalog catalog,
            SfxPresetCatalog.Entry entry,
            IProgress<(long Received, long Total)>? progress = null,
            CancellationToken ct = default)
        {
            var result = new Result();
            // The folder name comes from the manifest, so it is checked before being joined to the
            // store path.
            if (!LibraryPathSafety.IsSafeName(entry.EffectiveFolderName))
            {
                result.Error = "素材の保存フォルダ名が不正です";
                return result;
            }
            string url = catalog.ResolveUrl(entry);
            if (url.Length == 0)
            {
                result.Error = "配布元の URL が読み取れません";
                return result;
            }
            string root = SfxPresetStore.EnsureFolder();

            // 同じ Revision が取り込み済みなら再ダウンロードしない。
            string? existing = FindInstalled(root, entry);
            if (existing != null)
            {
                result.Folder = existing;
                result.SepadPath = FindSepad(existing) ?? "";
                result.Reused = true;
                return result;
            }

            // A random name in the temp folder keeps separate downloads from sharing a file.
            string tempZip = Path.Combine(Path.GetTempPath(), $"syncuesong_preset_{Guid.NewGuid():N}.zip");
            // Stays empty until the destination is chosen, so CleanUp does nothing for failures
            // during the download or the hash check.
            string destination = "";
            try
            {
                await FetchToFileAsync(url, tempZip, progress, ct).ConfigureAwait(false);
                // The hash check is skipped when the manifest gives no SHA-256.
                if (entry.Sha256.Length > 0 && !VerifyHash(tempZip, entry.Sha256))
                {
                    result.Error = "ファイルが壊れていました。もう一度お試しください";
                    return result;
                }
                destination = RecordingFileNameBuilder.MakeUniquePath(
                    LibraryPathSafety.ChildDirectory(root, entry.EffectiveFolderName));
                LibraryPathSafety.RejectReparseAncestors(destination);
                Extract(tempZip, destination);
                // The marker is written after extraction. If writing it fails, the folder stays
                // unmarked and FindInstalled will not reuse it later.
                WriteMarker(destination, entry);
                result.Folder = destination;
                result.SepadPath = FindSepad(destination) ?? "";
                return result;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                CleanUp(destination);
                result.Error = "";
                result.Folder = "";
                return result;
            }
            catch (Exception ex)
            {
                CleanUp(destination);
                // HttpRequestException and TaskCanceledException get a network message; the latter
                // is also raised by the 120 s client timeout. Any other error passes on its own
                // message.
                result.Error = ex is HttpRequestException || ex is TaskCanceledException
                    ? "ダウンロードできませんでした (通信を確認してください)"
                    : ex.Message;
                return result;
            }
            finally
            {
                try { if (File.Exists(tempZip)) File.Delete(tempZip); }
                catch (Exception) { }
            }
        }

        private static async Task FetchToFileAsync(
            string url, string path, IProgress<(long Received, long Total)>? progress, CancellationToken ct)
        {
            // 呼び出しごとに新しいクライアントを作る。
            using HttpClient http = CreateHttpClient();
            using HttpResponseMessage response = await http
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length reports the total as 0.
            long total = response.Content.Headers.ContentLength ?? 0;
            using Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using FileStream file = new FileStream(
                path, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 64 * 1024, useAsync: true);
            byte[] buffer = new byte[64 * 1024];
            long received = 0;
            long lastReported = 0;
            while (true)
            {
                int read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (read <= 0) break;
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                received += read;
                // Progress is reported at most once per 256 KiB, plus once at the end. A 1 MiB
                // body read in 64 KiB chunks reports at 256, 512, 768 and 1024 KiB, then 1024 KiB
                // again.
                if (received - lastReported >= 256 * 1024)
                {
                    lastReported = received;
                    progress?.Report((received, total));
                }
            }
            progress?.Report((received, total));
        }

        private static bool VerifyHash(string path, string expected)
        {
            try
            {
                using FileStream stream = File.OpenRead(path);
                byte[] digest = SHA256.HashData(stream);
                string actual = Convert.ToHexString(digest);
                // Convert.ToHexString gives uppercase hex, so the comparison ignores case and any
                // hyphens in the expected value. A read error counts as a mismatch.
                return string.Equals(actual, expected.Replace("-", ""), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Extract(string zipPath, string destination)
        {
            Directory.CreateDirectory(destination);
            // The trailing separator stops a sibling such as "abc2" from passing the prefix test
            // for "abc".
            string fullRoot = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
            using ZipArchive archive = ZipFile.OpenRead(zipPath);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                string relative = StripTopFolder(entry.FullName);
                if (relative.Length == 0) continue;
                string target = Path.GetFullPath(Path.Combine(destination, relative));
                // An entry that resolves outside the destination, for example through "..", aborts
                // the whole extraction.
                if (!target.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("展開先の外を指すエントリがあります: " + entry.FullName);
                }
                // A zero-length entry with an empty name, such as "pack/sub/", is a directory
                // entry.
                if (entry.Length == 0 && entry.Name.Length == 0)
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
        }

        /// <summary>エントリ名の先頭フォルダを外す。最上位にあるファイルはそのまま返す。</summary>
        private static string StripTopFolder(string entryName)
        {
            string normalized = entryName.Replace('/', Path.DirectorySeparatorChar);
            int slash = normalized.IndexOf(Path.DirectorySeparatorChar);
            if (slash < 0) return normalized;
            // For example, "pack/a.wav" becomes "a.wav", and "pack/" becomes empty, which Extract
            // skips.
            return normalized[(slash + 1)..];
        }

        private static void WriteMarker(string folder, SfxPresetCatalog.Entry entry)
        {
            try
            {
                // Records id, revision and name as JSON, and any error is ignored.
                var marker = new { id = entry.Id, revision = entry.Revision, name = entry.Name };
                File.WriteAllText(Path.Combine(folder, MarkerName), JsonSerializer.Serialize(marker));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the first folder under root whose marker has the same id (ordinal compare) and
        /// the same revision, and that still contains a set file. A marker with no revision counts
        /// as 0, and any error ends the scan with null.
        /// </summary>
        private static string? FindInstalled(string root, SfxPresetCatalog.Entry entry)
        {
            try
            {
                if (!Directory.Exists(root)) return null;
                foreach (string dir in Directory.EnumerateDirectories(root))
                {
                    string marker = Path.Combine(dir, MarkerName);
                    if (!File.Exists(marker)) continue;
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(marker));
                    var root0 = doc.RootElement;
                    if (!root0.TryGetProperty("id", out JsonElement idEl)) continue;
                    if (!string.Equals(idEl.GetString(), entry.Id, StringComparison.Ordinal)) continue;
                    int rev = root0.TryGetProperty("revision", out JsonElement revEl) ? revEl.GetInt32() : 0;
                    if (rev != entry.Revision) continue;
                    if (FindSepad(dir) == null) continue;
                    return dir;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Returns the first file directly in the folder that SfxPadSetPaths accepts. It returns
        /// null when there is none and also on errors.
        /// </summary>
        private static string? FindSepad(string folder)
        {
            try
            {
                foreach (string path in Directory.EnumerateFiles(folder))
                {
                    if (SfxPadSetPaths.IsSetFile(path)) return path;
                }
            }
            catch (Exception) { }
            return null;
        }

        private static void CleanUp(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return;
            try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
            catch (Exception) { }
        }

        internal sealed class Result
        {
            public string Folder = "";
            public string SepadPath = "";
            /// <summary>失敗の理由。キャンセル時は空。</summary>
            public string Error = "";
            public bool Reused;
            /// <summary>
            /// Needs an empty Error and a non-empty Folder, so a cancelled download, with both
            /// empty, is not Ok.
            /// </summary>
            public bool Ok => Error.Length == 0 && Folder.Length > 0;
        }
    }
}
