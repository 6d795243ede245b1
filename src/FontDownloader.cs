/*
 * Downloads every face file of one catalog entry into a temporary "<Id>.downloading" folder under
 * FontLibrary.Root, then swaps that folder into place. Each face is checked against its optional
 * SHA-256 and must pass the OpenType check. The license text, when the entry names one, must also
 * download. Only then is any existing folder replaced, the marker written and the installed record
 * published. Failures come back as Result.Error instead of exceptions. Once downloading starts,
 * the staging folder is removed on every exit path.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace PribeZa;

/// <summary>
/// クラウドのフォント素材パッケージを落とし、ID 単位フォルダへ配置する。
/// 素材のパッケージを検査してから配置し、署名の読めないファイルを混入させない。
/// 中断した取得の断片は次回の取得開始時にすべて削除する。
/// </summary>
internal static class FontDownloader
{
    /// <summary>
    /// Gives up on a connection after 10 seconds and accepts any compressed encoding the handler
    /// supports. DownloadAsync disposes the returned client after one entry.
    /// </summary>
    public static HttpClient CreateHttpClient()
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            ConnectCallback = HappyEyeballsConnector.ConnectAsync,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
        };
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
        var appVersion = CloudApiClient.GetAppVersionForHeader();
        // When GetAppVersionForHeader returns an empty string, only the bare product token is
        // sent, with no "/version" suffix.
        http.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent", appVersion.Length > 0 ? $"SyncueSong/{appVersion}" : "SyncueSong");
        return http;
    }

    /// <summary>既に同じ版があるときは通信しない。中断の断片は次回の取得開始時にすべて削除する。</summary>
    public static async Task<Result> DownloadAsync(FontCatalog catalog, FontCatalog.Entry entry,
        IProgress<(long Bytes, long Total)>? progress = null, CancellationToken ct = default)
    {
        var result = new Result();
        // ID は配布物への相対パスになる。Root の外と予約済みの断片名を拒み、抜けを作らない。
        if (!LibraryPathSafety.IsSafeName(entry.Id))
        {
            result.Error = "素材の保存フォルダ名が不正です";
            return result;
        }
        // When this revision is already installed, the result is marked Reused and no folder or
        // request is created. Ok still needs Get to return a record.
        if (FontLibrary.IsInstalled(entry.Id, entry.Revision))
        {
            result.Installed = FontLibrary.Get(entry.Id);
            result.Reused = true;
            return result;
        }

        string folder, staging;
        try
        {
            folder = FontLibrary.FolderOf(entry.Id);
            // Staging shares FontLibrary.Root with the final folder, so the Directory.Move below
            // renames it within the same root.
            staging = LibraryPathSafety.ChildDirectory(FontLibrary.Root, entry.Id + ".downloading");
            // 断片は一時フォルダとして取得ごとに削る。
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
        }
        catch (Exception ex)
        {
            result.Error = $"保存先を作れません: {ex.Message}";
            return result;
        }

        // An unknown size (zero or negative) is reported as a Total of 0 in every progress tuple.
        long total = entry.TotalBytes > 0 ? entry.TotalBytes : 0;
        long received = 0;
        var files = new List<FontLibrary.Installed.FileEntry>();

        try
        {
            using var http = CreateHttpClient();
            foreach (var face in entry.Faces)
            {
                var url = catalog.ResolveUrl(face.File);
                if (url.Length == 0) { result.Error = "配布元の URL が読み取れません"; return result; }
                if (!IsPlainFileName(face.FileName))
                {
                    result.Error = $"素材のファイル名が不正です ({face.FileName})";
                    return result;
                }
                var dest = Path.Combine(staging, face.FileName);
                // Captures the bytes of earlier faces so progress is cumulative. For example,
                // after a 300-byte first face, a 100-byte chunk of the second reports 400.
                var before = received;
                await DownloadFileAsync(http, url, dest,
                    got => progress?.Report((before + got, total)), ct).ConfigureAwait(false);
                // After each file closes, the running total is reset from its real size on disk.
                received = before + new FileInfo(dest).Length;
                // An empty Sha256 skips the hash check, but the OpenType check below still
                // applies.
                if (face.Sha256.Length > 0 && !await VerifyAsync(dest, face.Sha256, ct).ConfigureAwait(false))
                {
                    result.Error = $"ダウンロードしたファイルが壊れています ({face.FileName})";
                    return result;
                }
                if (!OpenTypeFontValidator.IsValid(dest))
                {
                    result.Error = $"ダウンロードしたファイルをフォントとして読み取れません ({face.FileName})";
                    return result;
                }
                files.Add(new FontLibrary.Installed.FileEntry
                {
                    Name = face.FileName, Weight = face.Weight, Face = face.Name, Variable = face.Variable,
                });
            }

            // Stays empty when the entry lists no license file, and is stored that way in the
            // installed record.
            var licenseName = "";
            if (entry.LicenseFile.Length > 0)
            {
                // ライセンス全文は必須。取れないときは配置しない。
                var url = catalog.ResolveUrl(entry.LicenseFile);
                licenseName = Path.GetFileName(entry.LicenseFile);
                try
                {
                    await DownloadFileAsync(http, url, Path.Combine(staging, licenseName),
                        null, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    result.Error = $"ライセンス全文を取得できません: {ex.Message}";
                    return result;
                }
            }

            // 入れ替えの時点でだけ folder を消す。
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.Move(staging, folder);

            var inst = new FontLibrary.Installed
            {
                Id = entry.Id,
                Family = entry.Family,
                DisplayName = entry.DisplayName.Length > 0 ? entry.DisplayName : entry.Family,
                Revision = entry.Revision,
                Copyright = entry.Copyright,
                License = entry.License,
                LicenseFile = licenseName,
                TotalBytes = entry.TotalBytes,
                Files = files,
            };
            // The marker is written and publishing happens only after the move succeeds. An
            // exception here still lands in the catch blocks below.
            FontLibrary.WriteMarker(inst);
            FontLibrary.PublishForXaml(inst); // 取得直後から使えるよう、即座に配置を面へ知らせる。
            result.Installed = inst;
        }
        catch (OperationCanceledException)
        {
            // Cancellation from any awaited step ends up here, and the finally block below removes
            // the partial staging folder.
            result.Error = "中止しました";
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }
        finally
        {
            // After a successful Move the staging path no longer exists, so this only clears
            // failed attempts. Delete errors are swallowed so they cannot replace the reported
            // error.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
        }
        return result;
    }

    /// <summary>
    /// Streams the body to disk in 64 KiB chunks, starting as soon as the headers arrive. A
    /// non-success status throws before the file is created. onProgress receives the byte count for
    /// this file alone.
    /// </summary>
    private static async Task DownloadFileAsync(HttpClient http, string url, string dest,
        Action<long>? onProgress, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var file = File.Create(dest);
        var buffer = new byte[64 * 1024];
        long got = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
            if (read <= 0) break;
            await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            got += read;
            onProgress?.Invoke(got);
        }
    }

    /// <summary>フォルダ区切りやドライブ指定を含まない、1 つのファイル名だけかを返す。</summary>
    private static bool IsPlainFileName(string name) =>
        !string.IsNullOrEmpty(name) && name != "." && name != ".." && Path.GetFileName(name) == name;

    /// <summary>
    /// The digest is compared as hex ignoring case, so the catalog may use either case. Any read
    /// failure counts as a mismatch.
    /// </summary>
    private static async Task<bool> VerifyAsync(string path, string expected, CancellationToken ct)
    {
        try
        {
            await using var stream = File.OpenRead(path);
            var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
            return Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal sealed class Result
    {
        /// <summary>
        /// Both conditions are needed: a reuse whose Get returned null, or any set Error, is not
        /// Ok.
        /// </summary>
        public bool Ok => Error.Length == 0 && Installed != null;
        public string Error = "";
        public FontLibrary.Installed? Installed;
        public bool Reused;
    }
}
