/*
 * Keeps a list of installed VST3 modules and the plugin classes each one holds. ScanAsync walks
 * the default Common Files VST3 folder plus any extra folders. For each module whose file time and
 * size are unchanged it reuses the cached record; otherwise it runs the host executable with
 * --scan for that one module and parses the text it writes. The whole result then replaces the
 * in-memory cache and the JSON file, so modules that are no longer found drop out. Cached and
 * CachedEntries read that cache, loading the file on first use, and gate guards it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace PribeZa.PluginHost;

/// <summary>
/// VST3 を開いて名前・作者・種類を読むのは、必ず別のプロセスに任せる（→ SyncueVstHost --scan）。
///
/// ここは「何があるか」を控える係だけ。結果は設定のフォルダの JSON に置く。
/// </summary>
internal static class Vst3Scanner
{
    public const int TimeoutMs = 15_000;
    static readonly object gate = new();
    /// <summary>
    /// Loaded lazily from CachePath by Cached and replaced by ScanAsync; callers get copies of the
    /// list.
    /// </summary>
    static List<ModuleRecord>? cache;

    public static string CachePath => System.IO.Path.Combine(AppSetting.CurrentSettingDir, "vst3_scan.json");
    public static string HostExePath => System.IO.Path.Combine(AppContext.BaseDirectory, "SyncueVstHost.exe");

    /// <summary>VST3 の決められたフォルダ</summary>
    public static IReadOnlyList<string> DefaultFolders()
    {
        var programs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles);
        return new[] { System.IO.Path.Combine(programs, "VST3") };
    }

    public static IReadOnlyList<ModuleRecord> Cached()
    {
        lock (gate)
        {
            cache ??= LoadCache();
            return cache.ToList();
        }
    }

    /// <summary>
    /// Modules with an Error are left out, so any classes they hold are never offered.
    /// </summary>
    public static IEnumerable<Entry> CachedEntries() =>
        Cached().Where(m => m.Error.Length == 0).SelectMany(m => m.Classes);

    public static async System.Threading.Tasks.Task<IReadOnlyList<ModuleRecord>> ScanAsync(
        IEnumerable<string> extraFolders, bool force,
        System.IProgress<string>? progress, System.Threading.CancellationToken ct)
    {
        // Missing folders are dropped, and a folder given twice in any letter case is scanned
        // once.
        var folders = DefaultFolders().Concat(extraFolders ?? Array.Empty<string>())
            .Where(System.IO.Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var found = new List<string>();
        foreach (var f in folders) FindModules(f, found);

        // Previous records are keyed by path without regard to case, so they can be reused below.
        var old = Cached().ToDictionary(m => m.Path, StringComparer.OrdinalIgnoreCase);
        var result = new List<ModuleRecord>();
        foreach (var path in found.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            var (ticks, size) = Stamp(path);
            // A module reused here keeps its old record, including an earlier Error, until its
            // stamp changes or force is set.
            if (!force && old.TryGetValue(path, out var prev) &&
                prev.WriteTicks == ticks && prev.Size == size)
            {
                result.Add(prev);   // 変わっていないものは開き直さない
                continue;
            }
            // Progress is reported only for modules that are actually launched.
            progress?.Report(path);
            var rec = await ScanOneAsync(path, ct).ConfigureAwait(false);
            rec.WriteTicks = ticks;
            rec.Size = size;
            result.Add(rec);
        }
        lock (gate)
        {
            cache = result;
            SaveCache(result);
        }
        return result;
    }

    /// <summary>
    /// .vst3 はフォルダのこともファイルのこともある。下の階層に置かれていることもあるので、
    /// たどって探す。
    /// </summary>
    static void FindModules(string dir, List<string> found)
    {
        // An access or IO error ends the search of that directory and its subtree without a
        // message.
        try
        {
            foreach (var d in System.IO.Directory.EnumerateDirectories(dir))
            {
                // A directory ending in .vst3 is taken as one module and not searched further; any
                // other directory is searched recursively.
                if (d.EndsWith(".vst3", StringComparison.OrdinalIgnoreCase)) found.Add(d);
                else FindModules(d, found);
            }
            foreach (var f in System.IO.Directory.EnumerateFiles(dir, "*.vst3")) found.Add(f);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.IO.IOException) { }
    }

    /// <summary>同じ中身だと分かる印。フォルダのときはコードのほうを見る</summary>
    static (long ticks, long size) Stamp(string path)
    {
        try
        {
            // A single-file module is stamped by its own write time and length.
            if (System.IO.File.Exists(path))
            {
                var fi = new System.IO.FileInfo(path);
                return (fi.LastWriteTimeUtc.Ticks, fi.Length);
            }
            // For a bundle folder, the first .vst3 under Contents/x86_64-win is stamped. Without
            // one, the folder's write time with size 0 is used, and any error gives (0, 0).
            var code = System.IO.Path.Combine(path, "Contents", "x86_64-win");
            var file = System.IO.Directory.Exists(code)
                ? System.IO.Directory.EnumerateFiles(code, "*.vst3").FirstOrDefault() : null;
            if (file != null)
            {
                var fi = new System.IO.FileInfo(file);
                return (fi.LastWriteTimeUtc.Ticks, fi.Length);
            }
            return (System.IO.Directory.GetLastWriteTimeUtc(path).Ticks, 0);
        }
        catch { return (0, 0); }
    }

    public static async System.Threading.Tasks.Task<ModuleRecord> ScanOneAsync(
        string path, System.Threading.CancellationToken ct)
    {
        var rec = new ModuleRecord { Path = path };
        if (!System.IO.File.Exists(HostExePath)) { rec.Error = "SyncueVstHost.exe がありません"; return rec; }

        // A GUID gives each run its own output file, which the finally block deletes.
        var outFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            "SyncueVstScan_" + Guid.NewGuid().ToString("N") + ".txt");
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(HostExePath)
            {
                UseShellExecute = false, CreateNoWindow = true
            };
            psi.ArgumentList.Add("--scan");
            psi.ArgumentList.Add(path);
            psi.ArgumentList.Add("--out");
            psi.ArgumentList.Add(outFile);

            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null) { rec.Error = "起動できません"; return rec; }
            // The linked source fires on the caller's token or after TimeoutMs, whichever comes
            // first.
            using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeoutMs);
            try { await p.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                // The process tree is killed in both cases, but only a timeout becomes an Error;
                // for example, 15000 ms is shown as 15 seconds.
                try { p.Kill(true); } catch { }
                ct.ThrowIfCancellationRequested();            // 利用者が押した中止はそのまま返す
                rec.Error = $"{TimeoutMs / 1000} 秒で終わらないので外しました";
                return rec;
            }

            // No output file means the host exited before writing, so only its exit code, in hex,
            // is kept.
            if (!System.IO.File.Exists(outFile))
            {
                rec.Error = $"読み込み中に終わりました (0x{p.ExitCode:X8})";
                return rec;
            }
            ParseScanOutput(System.IO.File.ReadAllText(outFile, System.Text.Encoding.UTF8), path, rec);
            // Output that parsed without error still fails the module when the exit code is
            // non-zero.
            if (rec.Error.Length == 0 && p.ExitCode != 0) rec.Error = $"終了コード 0x{p.ExitCode:X8}";
            return rec;
        }
        catch (OperationCanceledException) { throw; }     // ここで飲んでしまうと中止が効かないので通す
        catch (Exception e) { rec.Error = e.Message; return rec; }
        finally
        {
            try { if (System.IO.File.Exists(outFile)) System.IO.File.Delete(outFile); } catch { }
        }
    }

    /// <summary>出力を読む</summary>
    public static void ParseScanOutput(string text, string path, ModuleRecord rec)
    {
        // Lines are tab-separated; the first field picks the kind of line, and unknown kinds are
        // ignored.
        var saw = false;
        foreach (var line in text.Split('\n'))
        {
            var l = line.TrimEnd('\r');
            if (l.Length == 0) continue;
            var f = l.Split('\t');
            switch (f[0])
            {
                case "module":
                    saw = true;
                    // Any status other than ok is an error, with the third field as the message,
                    // or a default when that field is absent or empty.
                    if (f.Length > 1 && f[1] != "ok")
                        rec.Error = f.Length > 2 && f[2].Length > 0 ? f[2] : "開けません";
                    break;
                // A class line needs at least six fields (kind, id, name, vendor, category and
                // version); shorter lines are dropped.
                case "class" when f.Length >= 6:
                    rec.Classes.Add(new Entry
                    {
                        ModulePath = path, ClassId = f[1], Name = f[2],
                        Vendor = f[3], Category = f[4], Version = f[5]
                    });
                    break;
            }
        }
        // Output with no module line counts as a failure, even if class lines were read.
        if (!saw && rec.Error.Length == 0) rec.Error = "出力が空です";
    }

    static List<ModuleRecord> LoadCache()
    {
        try
        {
            if (!System.IO.File.Exists(CachePath)) return new List<ModuleRecord>();
            var f = JsonSerializer.Deserialize<CacheFile>(System.IO.File.ReadAllText(CachePath, System.Text.Encoding.UTF8));
            // Only version 1 is accepted. Any other version, a null result or a read error gives
            // an empty list, so the next scan opens every module again.
            return f?.Version == 1 ? f.Modules : new List<ModuleRecord>();
        }
        catch (Exception e)
        {
            AppLog.Warn("PluginHost", "VST3 の一覧の控えを読めません", e);
            return new List<ModuleRecord>();
        }
    }

    static void SaveCache(List<ModuleRecord> modules)
    {
        try
        {
            var json = JsonSerializer.Serialize(new CacheFile { Modules = modules }, new JsonSerializerOptions { WriteIndented = true });
            // A write failure is logged, and the in-memory cache still holds the new result.
            AtomicFile.WriteAllText(CachePath, json, System.Text.Encoding.UTF8, false);
        }
        catch (Exception e) { AppLog.Warn("PluginHost", "VST3 の一覧の控えを書けません", e); }
    }

    sealed class CacheFile
    {
        /// <summary>
        /// The default of 1 is what SaveCache writes and the only value LoadCache accepts.
        /// </summary>
        public int Version { get; set; } = 1;
        public List<ModuleRecord> Modules { get; set; } = new();
    }

    public sealed class Entry
    {
        public string ModulePath { get; set; } = "";
        public string ClassId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Vendor { get; set; } = "";
        public string Category { get; set; } = "";
        public string Version { get; set; } = "";
    }

    public sealed class ModuleRecord
    {
        public string Path { get; set; } = "";
        /// <summary>
        /// Write time and length from Stamp, compared on the next scan to decide whether the module
        /// is opened again.
        /// </summary>
        public long WriteTicks { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// Empty when the module opened; otherwise it holds a message, and CachedEntries hides the
        /// module's classes.
        /// </summary>
        public string Error { get; set; } = "";
        public List<Entry> Classes { get; set; } = new();
    }
}
