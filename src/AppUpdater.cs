/*
 * Validates the distributor's latest-version reply into an UpdatePlan, downloads the installer
 * into a temp staging folder while checking its size and SHA-256, then hands off to a separately
 * started helper process. TryPlan must succeed before DownloadAsync, and the path DownloadAsync
 * returns is what LaunchInstaller passes as --msi. The helper reports back through a result JSON
 * file, and this side records the handoff in a pending JSON file. PeekLastState reads both on the
 * next start, ClearLastState removes them, and CleanupWorkDir empties the staging folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa;

/// <summary>
/// アプリ内アップデート。配布元の最新版情報（installer: kind / url / sha256 / size）を検証する。
///
/// フロー: 最新版確認 → URL から一時フォルダへ DL（SHA-256・サイズ検証）→ 更新ヘルパーが
/// 本体の pid 終了を待機 → MSI でアップグレード → アプリ再起動。
/// </summary>
internal static class AppUpdater
{
    /// <summary>
    /// TryPlan rejects any installer URL whose scheme is not https or whose host differs from this
    /// one, compared case-insensitively.
    /// </summary>
    public const string AllowedHost = "dl.updates.example";
    /// <summary>
    /// Upper bound on the declared size: 300L * 1024 * 1024 is 314,572,800 bytes, and the L keeps
    /// the product in long arithmetic.
    /// </summary>
    private const long MaxInstallerBytes = 300L * 1024 * 1024;  // 安全弁

    /// <summary>MSI を適用して本体を再起動する更新ヘルパー（別 exe）。</summary>
    private const string HelperFileName = "LansaNorUpdater.exe";

    /// <summary>MSI のダウングレード許可プロパティ。
    /// MsiPropertyReader.Read で宣言済みか確認してから付ける。</summary>
    public const string DowngradeSwitchProperty = "LansaNorDowngradeSwitch";

    /// <summary>
    /// Files LaunchInstaller copies from the install folder into the helper staging folder;
    /// HelperFileName must be among them or the launch fails unless an earlier copy remains.
    /// </summary>
    private static readonly string[] HelperFiles = { "LansaNorUpdater.exe" };

    /// <summary>ステージングと落とし先（一時フォルダ配下）</summary>
    public static string UpdateDir
        => Path.Combine(Path.GetTempPath(), "LansaNor", "Update");

    /// <summary>更新ヘルパーが結果を書くファイル。</summary>
    public static string ResultPath => Path.Combine(AppSetting.CurrentSettingDir, "update-result.json");

    /// <summary>本体の設定フォルダへ書けないとき用。</summary>
    public static string FallbackResultPath => Path.Combine(Path.GetTempPath(), "LansaNor", "update-result.json");

    /// <summary>引き渡し時点のバージョンと helper の pid (生死判定材料)。</summary>
    public static string PendingPath => Path.Combine(AppSetting.CurrentSettingDir, "update-pending.json");

    /// <summary>
    /// Passed to the helper with --log, beside ResultPath and PendingPath in the settings folder.
    /// </summary>
    public static string LogPath => Path.Combine(AppSetting.CurrentSettingDir, "update.log");

    /// <summary>
    /// Validated download description produced only by TryPlan: Sha256 is always 64 lowercase hex
    /// characters and Size lies in 1..MaxInstallerBytes.
    /// </summary>
    public sealed class UpdatePlan
    {
        public string Version { get; init; } = "";
        public string Url { get; init; } = "";
        public string Sha256 { get; init; } = "";
        public long Size { get; init; }
        public string FileName { get; init; } = "";
    }

    /// <summary>配布元の応答を検証する。</summary>
    public static bool TryPlan(CloudApiClient.AppVersionInfo info, out UpdatePlan plan, out string problem)
    {
        // Outputs are reset first, so every false return leaves plan null and a short code in
        // problem.
        plan = null;
        problem = "";
        var inst = info?.Installer;
        if (info is null || inst is null) { problem = "installer_missing"; return false; }
        // Only MSI packages are accepted; the comparison ignores case, so "MSI" also passes.
        if (!string.Equals(inst.Kind, "msi", StringComparison.OrdinalIgnoreCase))
        { problem = "unsupported_kind"; return false; }

        if (!Uri.TryCreate(inst.Url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(uri.Host, AllowedHost, StringComparison.OrdinalIgnoreCase))
        { problem = "url_not_allowed"; return false; }

        // Trimming and lowercasing before the check lets an uppercase or space-padded digest pass
        // and gives the form that DownloadAsync compares against.
        var sha = (inst.Sha256 ?? "").Trim().ToLowerInvariant();
        if (sha.Length != 64 || !IsHex(sha)) { problem = "bad_sha256"; return false; }
        // Zero, negative and oversized sizes are rejected; Size later divides the received count
        // for progress, so zero must never reach DownloadAsync.
        if (inst.Size <= 0 || inst.Size > MaxInstallerBytes) { problem = "bad_size"; return false; }

        // LocalPath holds only the path, so for /get?id=7 the name is "get"; it lacks .msi, so a
        // name built from the latest version is used instead.
        var name = Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || !name.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            name = $"LansaNor-{info.LatestVersion}-win-x64.msi";

        // The original Url string is stored rather than the parsed uri; it was already checked to
        // parse as https on the allowed host.
        plan = new UpdatePlan
        {
            Version = info.LatestVersion ?? "",
            Url = inst.Url,
            Sha256 = sha,
            Size = inst.Size,
            FileName = name
        };
        return true;
    }

    /// <summary>
    /// Accepts only digits and lowercase a to f, so it relies on the caller having lowercased the
    /// string.
    /// </summary>
    private static bool IsHex(string s)
    {
        foreach (var c in s)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        return true;
    }

    /// <summary>
    /// DL + SHA-256 検証。既に同名・同サイズ・同ハッシュのファイルがあれば再落としせず流用する
    /// (進捗は瞬間的に 100% まで出す)。ハッシュ再計算のため
    /// サイズだけ先に見る。
    /// </summary>
    /// <remarks>
    /// HttpClient を static で一つだけ持つ（生成ごとではなく）。HttpClient はスレッド安全で、
    /// アプリの寿命いっぱい使い回す前提で作られている。
    /// </remarks>
    private static readonly HttpClient http = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Returns the local path of a verified installer. A cached file is reused only after its
    /// length matches, so the costly full-file hash runs only for a same-size candidate.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdatePlan plan,
                                                   IProgress<double> progress,
                                                   CancellationToken ct = default)
    {
        Directory.CreateDirectory(UpdateDir);
        var path = Path.Combine(UpdateDir, plan.FileName);

        if (File.Exists(path) && new FileInfo(path).Length == plan.Size
            && await ComputeSha256Async(path, ct).ConfigureAwait(false) == plan.Sha256)
        {
            progress?.Report(1.0);
            return path;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, plan.Url);
        // ResponseHeadersRead returns once headers arrive, letting the body stream through the
        // loop below instead of being buffered first.
        using var response = await http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var total = response.Content.Headers.ContentLength;
        // A missing Content-Length is allowed; the byte count in the loop then enforces the
        // planned size.
        if (total is not null && total.Value != plan.Size)
            throw new InvalidOperationException($"サイズが違います (応答 {total.Value} / 想定 {plan.Size})");

        using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16, useAsync: true);
        // The hash is fed chunk by chunk as bytes are written, so the file never has to be read
        // back to verify it.
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        var buffer = new byte[1 << 16];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            received += read;
            // Stops as soon as the body exceeds the planned size instead of writing everything
            // first.
            if (received > plan.Size)
                throw new InvalidOperationException("想定より大きなファイルが返りました");
            hasher.AppendData(buffer, 0, read);
            await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            // Progress is the fraction received: 75,000,000 of 150,000,000 bytes reports 0.5.
            progress?.Report((double)received / plan.Size);
        }

        var got = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
        // A short body fails here as well, since the loop only catches overshoot.
        if (received != plan.Size || got != plan.Sha256)
        {
            // The stream was opened with FileShare.None, so it is closed first; deleting while the
            // handle is open would fail.
            file.Dispose();
            TryDelete(path);
            throw new InvalidOperationException("ダウンロードしたファイルが壊れています (SHA-256 不一致)");
        }
        return path;
    }

    /// <summary>
    /// Returns lowercase hex so the result compares directly with plan.Sha256.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>自プロセス以外の本体が動いているか（アップデート時に確認ダイアログを出す判断用）。</summary>
    public static bool OtherInstancesRunning()
    {
        // Matches processes by this process's name and ignores its own pid; any enumeration
        // failure counts as no other instance.
        try
        {
            var self = Environment.ProcessId;
            var name = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(name))
            {
                using (p)
                {
                    if (p.Id != self) return true;
                }
            }
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>MSI で差し替えられる VST3 の DLL を掴んでいる他プロセスを探す。</summary>
    public static IReadOnlyList<FileHolderProbe.Holder> FindVst3Holders()
        => FileHolderProbe.FindHolders(Vst3Installer.DllsReplacedByMsi, Environment.ProcessId);

    /// <summary>プロパティが宣言済みの MSI を見分ける。</summary>
    public static bool SupportsDowngradeSwitch(string msiPath)
        => MsiPropertyReader.Read(msiPath, DowngradeSwitchProperty) == "1";

    /// <summary>更新ヘルパーを一時フォルダへコピーして起動する。</summary>
    public static void LaunchInstaller(string msiPath, string version, bool allowDowngrade = false)
    {
        // The helper is copied out of the install folder and run from the staging folder, which
        // also becomes its working directory.
        var exeDir = AppContext.BaseDirectory;
        var helperDir = Path.Combine(UpdateDir, "helper");
        Directory.CreateDirectory(helperDir);

        foreach (var f in HelperFiles)
        {
            var from = Path.Combine(exeDir, f);
            // A missing source is skipped silently; the existence check below then decides, and a
            // copy left by an earlier run still satisfies it.
            if (File.Exists(from)) File.Copy(from, Path.Combine(helperDir, f), true);
        }

        var helper = Path.Combine(helperDir, HelperFileName);
        if (!File.Exists(helper))
            throw new FileNotFoundException("更新ヘルパーが見つかりません", helper);

        // 更新後に helper が再起動する本体。
        var appExe = Path.Combine(exeDir, "LansaNor.exe");

        // ShellExecute 無し・ウィンドウ無しで起動する。
        var startInfo = new System.Diagnostics.ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = helperDir
        };
        // ArgumentList quotes each entry separately, so paths with spaces reach the helper intact;
        // it gets this process's pid to wait on, the MSI, the exe to restart, and the log and
        // result paths.
        startInfo.ArgumentList.Add("--wait-pid");
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add("--msi");
        startInfo.ArgumentList.Add(msiPath);
        startInfo.ArgumentList.Add("--relaunch");
        startInfo.ArgumentList.Add(appExe);
        startInfo.ArgumentList.Add("--log");
        startInfo.ArgumentList.Add(LogPath);
        startInfo.ArgumentList.Add("--result");
        startInfo.ArgumentList.Add(ResultPath);

        startInfo.ArgumentList.Add("--version");
        startInfo.ArgumentList.Add(version);
        // The downgrade pair is added only when requested.
        if (allowDowngrade)
        {
            startInfo.ArgumentList.Add("--allow-downgrade");
            startInfo.ArgumentList.Add("1");
        }

        // 引き渡しを記録する（helper の pid は生死判定に使う）。
        using var helperProcess = System.Diagnostics.Process.Start(startInfo);
        // Process.Start can return null, so pid 0 may be recorded, which IsHelperAlive treats as
        // not alive.
        WritePending(version, helperProcess?.Id ?? 0, allowDowngrade);
    }

    /// <summary>
    /// Any failure is swallowed, so a missing pending record cannot stop the helper that was just
    /// started.
    /// </summary>
    private static void WritePending(string version, int helperPid, bool downgrade)
    {
        try
        {
            var p = new UpdatePending
            {
                Version = version,
                From = CloudApiClient.GetAppVersionForHeader(),
                HelperPid = helperPid,
                Downgrade = downgrade,
                At = DateTime.UtcNow.ToString("o")
            };
            // Writing to a .tmp file and then moving it over the target means readers see the old
            // file or the complete new one, never a partial write.
            var tmp = PendingPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(p));
            File.Move(tmp, PendingPath, true);
        }
        catch (Exception) { }
    }

    /// <summary>起動時に前回の更新の結果を拾い上げる。
    /// helper が書いた result.json と、本体側が引き渡し時に書いた pending.json を読む。</summary>
    public static (UpdateResult result, UpdatePending pending) PeekLastState()
        => (ReadJson<UpdateResult>(ResultPath) ?? ReadJson<UpdateResult>(FallbackResultPath),
            ReadJson<UpdatePending>(PendingPath));

    /// <summary>
    /// Removes both result locations and the pending record; missing or locked files are ignored.
    /// </summary>
    public static void ClearLastState()
    {
        TryDelete(ResultPath);
        TryDelete(FallbackResultPath);
        TryDelete(PendingPath);
    }

    /// <summary>
    /// Returns null when the file is absent, unreadable or not valid JSON for T, so callers need
    /// only a null check.
    /// </summary>
    private static T ReadJson<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
        }
        catch (Exception) { return null; }
    }

    /// <summary>helper が生きているか。pid 再利用の保険に起動時刻（UTC）で裏を取る。</summary>
    public static bool IsHelperAlive(int pid, DateTime? notBeforeUtc)
    {
        // Pid 0 is what WritePending records when no process was returned.
        if (pid <= 0) return false;
        try
        {
            // GetProcessById throws when no such process exists; the catch turns that and any
            // access error into false.
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            if (p.HasExited) return false;
            // The name must start with the helper's file name without extension, so a reused pid
            // now held by another program is rejected.
            if (!p.ProcessName.StartsWith(Path.GetFileNameWithoutExtension(HelperFileName),
                                          StringComparison.OrdinalIgnoreCase)) return false;
            // Allows 30 seconds of slack: a process started 20 s before notBeforeUtc passes, one
            // started 40 s before is treated as a reused pid.
            if (notBeforeUtc is { } t && p.StartTime.ToUniversalTime() < t.AddSeconds(-30)) return false;
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>ステージング済みの MSI と helper を掃除する。</summary>
    public static void CleanupWorkDir()
    {
        // Deletes files across all subfolders first, then the subfolders, then the root; anything
        // locked is left behind.
        if (!Directory.Exists(UpdateDir)) return;
        try
        {
            foreach (var f in Directory.EnumerateFiles(UpdateDir, "*", SearchOption.AllDirectories))
                TryDelete(f);
            foreach (var d in Directory.EnumerateDirectories(UpdateDir))
            {
                try { Directory.Delete(d, recursive: true); } catch { }
            }
            try { Directory.Delete(UpdateDir); } catch { }
        }
        catch (Exception) { }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Read from the file the helper writes, so these snake_case names must match what the helper
    /// emits.
    /// </summary>
    public sealed class UpdateResult
    {
        [JsonPropertyName("version")] public string Version { get; set; }
        [JsonPropertyName("exit_code")] public int ExitCode { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; }
        [JsonPropertyName("log")] public string Log { get; set; }
        [JsonPropertyName("downgrade")] public bool Downgrade { get; set; }
        [JsonPropertyName("stage_code")] public int StageCode { get; set; }
        [JsonPropertyName("helper_pid")] public int HelperPid { get; set; }
        [JsonPropertyName("started_at")] public string StartedAt { get; set; }
        [JsonPropertyName("at")] public string At { get; set; }
    }

    /// <summary>
    /// Written by WritePending and read back by PeekLastState; HelperPid feeds IsHelperAlive.
    /// </summary>
    public sealed class UpdatePending
    {
        [JsonPropertyName("version")] public string Version { get; set; }
        [JsonPropertyName("from")] public string From { get; set; }
        [JsonPropertyName("helper_pid")] public int HelperPid { get; set; }
        [JsonPropertyName("downgrade")] public bool Downgrade { get; set; }
        [JsonPropertyName("at")] public string At { get; set; }
    }
}
