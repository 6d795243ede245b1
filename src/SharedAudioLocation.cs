/*
 * Chooses where shared audio data is stored. When the settings folder is not in a sync folder,
 * data goes in a SharedAudio subfolder of it; otherwise it goes under local app data in a folder
 * named with a hash of the settings path. IsInSyncFolder tries three signals in order: a path
 * segment named like Dropbox or OneDrive, the OneDrive environment variables, and a .dropbox entry
 * in the folder or any parent. The first hit sets reason. The four-argument Resolve takes the
 * environment and file-system lookups as delegates, so they can be replaced.
 */
using System.Security.Cryptography;

namespace PribeZa;

/// <summary>
/// 保存場所の選び方。設定フォルダが同期フォルダの中なら <c>%LOCALAPPDATA%</c> 側に置く。
/// </summary>
internal static class SharedAudioLocation
{
    public const string FolderName = "SharedAudio";
    public const string AppFolderName = "SyncueSong";

    static readonly string[] OneDriveVariables = ["OneDrive", "OneDriveConsumer", "OneDriveCommercial"];

    /// <summary>
    /// Wires Resolve to the real local app data folder, environment variables and file system.
    /// Either a file or a folder named .dropbox counts.
    /// </summary>
    public static string Resolve(string settingDir) => Resolve(
        settingDir,
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetEnvironmentVariable,
        p => File.Exists(p) || Directory.Exists(p));

    /// <summary>同期フォルダの外ならその下に、中なら <paramref name="localAppData"/> の下にパスのハッシュ付きで置く。</summary>
    /// <param name="getEnvironmentVariable">OneDrive の環境変数を見る。Dropbox には無い。</param>
    /// <param name="pathExists">親を順に上がって <c>.dropbox</c> の印を探す。ファイル / フォルダを問わない。</param>
    public static string Resolve(
        string settingDir,
        string localAppData,
        Func<string, string?> getEnvironmentVariable,
        Func<string, bool> pathExists)
    {
        string dir = Normalize(settingDir);
        if (!IsInSyncFolder(dir, getEnvironmentVariable, pathExists, out _))
            return Path.Combine(dir, FolderName);

        // The same settings folder always yields the same name, because the hash is taken over the
        // normalized, upper-cased path. The name is "SharedAudio-" plus 8 hex digits, which is the
        // form IsStoreFolderName accepts.
        return Path.Combine(localAppData, AppFolderName, "SharedAudio-" + PathHash8(dir));
    }

    /// <summary>
    /// 置き場のフォルダ名か (<c>SharedAudio</c> か <c>SharedAudio-</c> + 16 進 8 桁)。
    /// </summary>
    public static bool IsStoreFolderName(string name) =>
        string.Equals(name, FolderName, StringComparison.OrdinalIgnoreCase)
        || name.Length == FolderName.Length + 1 + 8
            && name.StartsWith(FolderName + '-', StringComparison.OrdinalIgnoreCase)
            && name[(FolderName.Length + 1)..].All(char.IsAsciiHexDigit);

    /// <summary>この置き場が同期フォルダらしいか。</summary>
    public static bool IsInSyncFolder(
        string fullPath,
        Func<string, string?> getEnvironmentVariable,
        Func<string, bool> pathExists,
        out string? reason)
    {
        string path = Normalize(fullPath);
        // \\server\share は共有そのものが根になる。
        string? root = Path.GetPathRoot(path);
        // Example: for \\server\Dropbox\music the root is \\server\Dropbox, so only "music" is
        // tested as a segment.
        string rest = root is null ? path : path[root.Length..];
        foreach (string part in rest.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            // "Dropbox (Personal)" and "OneDrive - Team" both match here; "Dropboxes" does not.
            if (IsSyncName(part, "Dropbox") || IsSyncName(part, "OneDrive"))
            {
                reason = "name:" + part;
                return true;
            }
        }

        foreach (string variable in OneDriveVariables)
        {
            string? value = getEnvironmentVariable(variable);
            // An unset or blank variable is skipped, not treated as a root.
            if (string.IsNullOrWhiteSpace(value)) continue;
            string root2;
            try { root2 = Normalize(value); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue; // 変数が壊れていても、置き場の判定は止めない。
            }
            // A separator is added before the prefix test, so C:\OneDrive2 is not taken as lying
            // under C:\OneDrive. The comparison ignores case.
            if (IsSameOrUnder(path, root2))
            {
                reason = "env:" + variable;
                return true;
            }
        }

        // 同期フォルダの印を親方向だけで探す。GetDirectoryName は根で null を返すので止まる。
        string? dir = path;
        // The first pass checks the path itself, then each parent in turn.
        while (!string.IsNullOrEmpty(dir))
        {
            if (pathExists(Path.Combine(dir, ".dropbox")))
            {
                reason = "marker:.dropbox";
                return true;
            }
            dir = Path.GetDirectoryName(dir);
        }
        reason = null;
        return false;
    }

    // 完全一致か、名前の直後が空白・括弧・ハイフン。サービス名で始まるだけの別の名前は取らない。
    static bool IsSyncName(string segment, string name)
    {
        if (segment.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        // A segment longer than the name matches only if the character right after the name is a
        // space, '(' or '-'.
        return segment.Length > name.Length
            && segment.StartsWith(name, StringComparison.OrdinalIgnoreCase)
            && segment[name.Length] is ' ' or '(' or '-';
    }

    static bool IsSameOrUnder(string path, string root) =>
        path.Equals(root, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    // 相対と末尾のゆれを殺す。
    static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    public static string PathHash8(string fullPath)
    {
        Span<byte> dest = stackalloc byte[SHA256.HashSizeInBytes];
        // Upper-casing first makes paths that differ only in case hash the same. Only the first 4
        // bytes of the digest are used, giving 8 lowercase hex digits.
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Normalize(fullPath).ToUpperInvariant()), dest);
        return Convert.ToHexStringLower(dest[..4]);
    }
}
