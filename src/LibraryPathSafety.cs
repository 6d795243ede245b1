/*
 * Checks the names used to build library storage paths. IsSafeName rejects characters and device
 * names that Windows does not allow. ChildDirectory resolves the name under the root, requires the
 * result to sit strictly inside it, and then refuses any path that goes through a reparse point.
 */
namespace PribeZa;

/// <summary>
/// 受け取った名前から作るライブラリの保存先が、ライブラリの外やリンクの先を指さないよう検査する。
/// 文字列の前置詞照合に区切り文字を含め、前置詞が同じ別フォルダを通さない。
/// </summary>
internal static class LibraryPathSafety
{
    public static bool IsSafeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 120 || name is "." or "..") return false;
        foreach (char c in name) if (c < 32 || "<>:\"/\\|?*".Contains(c)) return false;
        if (name.EndsWith('.') || name.EndsWith(' ')) return false;
        // Only the part before the first dot is checked, so "nul.txt" and "COM1.log" are rejected,
        // while "COM0" is allowed.
        string upper = name.Split('.')[0].ToUpperInvariant();
        return upper is not ("CON" or "PRN" or "AUX" or "NUL") &&
            !(upper.Length == 4 && (upper.StartsWith("COM") || upper.StartsWith("LPT")) && "123456789¹²³".Contains(upper[3]));
    }

    /// <summary>利用側の名前からライブラリ直下を作り、ライブラリ外への脱出とリパースポイント経由を拒否する。</summary>
    public static string ChildDirectory(string root, string name)
    {
        if (!IsSafeName(name)) throw new IOException("素材の保存フォルダ名が不正です");
        // Separators are trimmed from the root and one is appended, so root C:\lib does not let
        // C:\library2 through.
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string childFull = Path.GetFullPath(Path.Combine(rootFull, name));
        if (!childFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("素材の保存先がライブラリの外を指しています");
        RejectReparseAncestors(childFull);
        return childFull;
    }

    public static void RejectReparseAncestors(string path)
    {
        // Walks from the path itself up to the drive root, where GetDirectoryName returns null.
        // Errors other than not-found propagate to the caller.
        for (string p = Path.GetFullPath(path); p != null; p = Path.GetDirectoryName(p))
        {
            try { if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("リンク経由の素材保存先には書き込めません"); }
            // 存在しない親は飛ばす。
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
}
