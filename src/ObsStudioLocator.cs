/*
 * Locates an OBS Studio install, reports whether an obs64 process is running, compares the bundled
 * plugin DLL with the installed copy, and reads the OBS WebSocket config.json. I/O, registry and
 * parse failures become default or "not found" results instead of exceptions. Every path property
 * is recomputed on each access from environment variables with fallbacks. The Read* methods read
 * the file and pass the text to the Parse* methods, which work on text alone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace PribeZa;

/// <summary>OBS の所在・起動状態と WebSocket 設定を読む例外安全なロケータ（未導入はエラーにしない）。</summary>
internal static class ObsStudioLocator
{
    /// <summary>OBS の設定ディレクトリ（既定 %APPDATA%\obs-studio）。SYNCUE_OBS_CONFIG_DIR で上書きできる。</summary>
    public static string ConfigDir =>
        Environment.GetEnvironmentVariable("SYNCUE_OBS_CONFIG_DIR") is { Length: > 0 } c
            ? c
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio");

    /// <summary>OBS WebSocket の設定ファイル。</summary>
    public static string WebSocketConfigPath =>
        Path.Combine(ConfigDir, "plugin_config", "obs-websocket", "config.json");

    /// <summary>プラグイン配置先。SYNCUE_OBS_PLUGIN_DIR で上書きできる。</summary>
    public static string PluginTargetDir =>
        Environment.GetEnvironmentVariable("SYNCUE_OBS_PLUGIN_DIR") is { Length: > 0 } p
            ? p
            : ObsDirectPolicy.PluginTargetDir(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

    /// <summary>アプリに同梱されたプラグインの格納先。</summary>
    public static string BundledPluginDir =>
        Path.Combine(AppContext.BaseDirectory, "ObsPlugin", "syncuesong-obs-audio");

    /// <summary>OBS の所在と版（ProductVersion を parse）。SYNCUE_OBS_INSTALL_DIR → レジストリ → Program Files の順。</summary>
    public static ObsInstall FindObs()
    {
        // An empty variable counts as unset. Once a directory is chosen, it is final: if it lacks
        // obs64.exe, the later fallbacks are not tried.
        var dir = Environment.GetEnvironmentVariable("SYNCUE_OBS_INSTALL_DIR");
        if (string.IsNullOrEmpty(dir))
            dir = ReadInstallDirFromRegistry();
        if (string.IsNullOrEmpty(dir))
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "obs-studio");

        var exe = Path.Combine(dir, "bin", "64bit", "obs64.exe");
        // Even when OBS is not found, the running flag is still filled in from the process list.
        if (!File.Exists(exe))
            return new ObsInstall(false, null, null, null, IsObsRunning());

        Version? version = null;
        // A missing or unparsable ProductVersion leaves Version null while Found stays true.
        try { version = ObsDirectPolicy.ParseObsVersion(FileVersionInfo.GetVersionInfo(exe).ProductVersion); } catch (Exception) { }
        return new ObsInstall(true, dir, exe, version, IsObsRunning());
    }

    /// <summary><c>HKLM\SOFTWARE\OBS Studio</c> の既定値。</summary>
    private static string? ReadInstallDirFromRegistry()
    {
        try
        {
            // GetValue(null) reads the key's default value. A missing key gives null through ?.,
            // and a non-string value gives null through as.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OBS Studio");
            return key?.GetValue(null) as string;
        }
        catch (Exception) { return null; }
    }

    public static bool IsObsRunning()
    {
        try
        {
            var ps = Process.GetProcessesByName("obs64");
            // The count is taken before the Process objects are disposed. Each one is disposed so
            // its handle is released.
            var running = ps.Length > 0;
            foreach (var p in ps) p.Dispose();
            return running;
        }
        catch { return false; }
    }

    /// <summary>プラグインの状態。**ファイル内容まで比較**する。
    /// 純粋な判定は <see cref="ObsDirectPolicy.DecidePluginState"/>。</summary>
    public static ObsDirectPolicy.PluginState PluginState()
    {
        var bundled = File.Exists(BundledDll);
        var installed = File.Exists(InstalledDll);
        // Hashing happens only when both files exist, because && short-circuits.
        var same = bundled && installed && SameContent(BundledDll, InstalledDll);
        return ObsDirectPolicy.DecidePluginState(bundled, installed, same);
    }

    /// <summary>サイズ→SHA256 の順。失敗は **過剰な上書きを避けて同一扱い**。</summary>
    private static bool SameContent(string a, string b)
    {
        try
        {
            // A size mismatch returns false before either file is hashed.
            if (new FileInfo(a).Length != new FileInfo(b).Length) return false;
            // Both digests come from Convert.ToHexString in the same uppercase form, so plain
            // string equality is exact.
            return Sha256(a) == Sha256(b);
        }
        catch (Exception) { return true; }
    }

    private static string Sha256(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    public static string BundledDll => Path.Combine(BundledPluginDir, "bin", "64bit", "syncuesong-obs-audio.dll");
    public static string InstalledDll => Path.Combine(PluginTargetDir, "bin", "64bit", "syncuesong-obs-audio.dll");

    /// <summary>OBS の WebSocket 設定。未導入・パース失敗は **OBS の既定値**。</summary>
    public static WebSocketConfig ReadWebSocketConfig() => ParseWebSocketConfig(TryReadAllText(WebSocketConfigPath));

    public static WebSocketConfig ParseWebSocketConfig(string? json)
    {
        // Null, empty or whitespace text means no file, so FileFound is false and the port is
        // 4455.
        if (string.IsNullOrWhiteSpace(json))
            return new WebSocketConfig(false, false, 4455, false, false);
        // Malformed JSON still reports FileFound true, with every other field at its default.
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Only a JSON true literal counts. The string "true" or the number 1 both read as
            // false.
            static bool BoolOf(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
            var enabled = BoolOf(doc.RootElement, "server_enabled");
            // The port must be an integer in 1..65535. For example, 0 or 70000 falls back to 4455.
            var port = doc.RootElement.TryGetProperty("server_port", out var pp) && pp.TryGetInt32(out var n)
                       && n is > 0 and < 65536 ? n : 4455;
            var auth = BoolOf(doc.RootElement, "auth_required");
            // HasPassword is true only for a non-empty string. An empty string, null or a number
            // gives false.
            var hasPassword = doc.RootElement.TryGetProperty("server_password", out var pw)
                              && pw.ValueKind == JsonValueKind.String && pw.GetString()?.Length > 0;
            return new WebSocketConfig(true, enabled, port, auth, hasPassword);
        }
        catch (JsonException) { return new WebSocketConfig(true, false, 4455, false, false); }
    }

    /// <summary>接続用パスワード（設定ファイルに平文で保存されている）。</summary>
    public static string? ReadWebSocketPassword() => ParseWebSocketPassword(TryReadAllText(WebSocketConfigPath));

    public static string? ParseWebSocketPassword(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Unlike HasPassword, an empty string password is returned as "" rather than null.
            return doc.RootElement.TryGetProperty("server_password", out var pw)
                   && pw.ValueKind == JsonValueKind.String ? pw.GetString() : null;
        }
        catch (JsonException) { return null; }
    }

    private static string? TryReadAllText(string path)
    {
        // A missing or unreadable file yields null, which both parsers treat as having no file.
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (Exception) { return null; }
    }

    /// <param name="Version">実行ファイルの版（読めなければ null）。</param>
    public sealed record ObsInstall(bool Found, string? InstallDir, string? ExePath, Version? Version, bool Running);

    /// <param name="AuthRequired">認証必須の有無。</param>
    public sealed record WebSocketConfig(bool FileFound, bool Enabled, int Port, bool AuthRequired, bool HasPassword);
}
