/*
 * Decides where projection screenshots go, what they are named, and how Explorer is opened on
 * them. The folder is a fixed subfolder of the user's Pictures folder. File names combine a
 * millisecond timestamp with a sanitized world name. Explorer selects the last file only when that
 * file sits directly in the folder and still exists.
 */
using System.Globalization;

namespace PribeZa;

/// <summary>
/// 投影スクリーンショットの保存先と契約済みファイル名。
/// 失敗時はエクスプローラーを作業ディレクトリではなく明示的な対象として起動する。
/// </summary>
internal static class WorldScreenshotFiles
{
    public const string FolderName = "SyncueSong";

    public static string PicturesFolder()
    {
        var pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        // Falls back to the Pictures folder under the user profile when the special folder does
        // not resolve.
        if (string.IsNullOrWhiteSpace(pictures))
        {
            pictures = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Pictures");
        }
        return Path.Combine(pictures, FolderName);
    }

    public static string ExplorerArguments(string folder, string lastPath,
        Func<string, bool> fileExists)
    {
        if (!string.IsNullOrWhiteSpace(lastPath) && IsInFolder(folder, lastPath)
            && fileExists(lastPath))
        {
            // Explorer's /select option opens the folder with the file highlighted. The quotes
            // keep paths with spaces intact.
            return "/select,\"" + lastPath + "\"";
        }
        return "\"" + folder + "\"";
    }

    public static string FileName(DateTime capturedAt, int collisionOffsetMilliseconds, string worldName)
    {
        // The offset separates captures taken in the same millisecond, and negative offsets count
        // as 0. For example, 12:00:00.000 with offset 1 yields the _120000_001 part.
        var timestamp = capturedAt.AddMilliseconds(Math.Max(0, collisionOffsetMilliseconds));
        return $"SyncueSong_{timestamp.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture)}_{SafeWorldName(worldName)}.png";
    }

    private static bool IsInFolder(string folder, string path)
    {
        try
        {
            // Only direct children count: the file's parent directory is compared with the folder,
            // ignoring case and trailing separators. Any exception thrown while normalizing the
            // paths reports the file as outside the folder.
            return string.Equals(
                (Path.GetDirectoryName(Path.GetFullPath(path)) ?? "").TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static string SafeWorldName(string value)
    {
        var source = string.IsNullOrWhiteSpace(value) ? "ワールド" : value.Trim();
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(source.Select(c =>
            invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        // Trailing dots and spaces are dropped. An empty result then falls back to the default
        // name, and the name is cut to 64 characters.
        safe = safe.Trim().TrimEnd('.', ' ');
        if (safe.Length == 0) safe = "ワールド";
        return safe.Length <= 64
            ? safe : safe[..64];
    }
}
