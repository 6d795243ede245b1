/*
 * Edits the saved list of parent folders and turns it into search roots, without doing IO. Add and
 * Remove start from a copy of the configured list, or from the recursive default paths when no
 * configured entry is non-blank. They compare entries by normalised absolute path, ignoring case,
 * and return a new list without changing their inputs. Compose keeps the non-recursive default
 * roots whose paths are not configured, then adds each configured folder as a recursive root.
 * Duplicates are dropped by RootKey.
 */
namespace PribeZa;

/// <summary>
/// SongSearch が持つ「歌ファイルを探す親フォルダの一覧」を編集する小さな操作（純ロジック）。
/// 保存・再スキャン自体は <see cref="SongSearch.UpdateSearchRoots"/> に任せ、ここは一覧だけを返す。
/// </summary>
public static class SongSearchFolderList
{
    public enum AddResult
    {
        /// <summary>一覧に足した。</summary>
        Added,
        /// <summary>同じ親フォルダが一覧にあり、何もしない。</summary>
        AlreadyListed,
        /// <summary>空・相対パスなど、親フォルダと呼べない。</summary>
        Invalid,
    }

    /// <summary>絶対パスなら標準パス文法で正規化する（末尾だけの区切りと .. を落とす）。</summary>
    public static string Normalize(string? folder)
    {
        // Relative and blank inputs both give "", which callers treat as invalid; on Windows,
        // C:\Music\Pop\..\Rock\ becomes C:\Music\Rock.
        string trimmed = (folder ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return "";
        }
        try
        {
            if (!Path.IsPathFullyQualified(trimmed))
            {
                return "";
            }
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(trimmed));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return "";
        }
    }

    /// <summary>同じ親フォルダか（末尾の区切り・ケースに依存しない同一比較）。</summary>
    public static bool SameFolder(string? a, string? b)
    {
        string left = Normalize(a);
        // A folder that does not normalise never matches anything, not even another blank entry.
        return left.Length > 0 && string.Equals(left, Normalize(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 再スキャンが実質使うフォルダの同一判定キー。相対パスも絶対化し、末尾の区切りを落とす。
    /// </summary>
    public static string RootKey(string? folder)
    {
        // Unlike Normalize, this resolves relative paths against the current directory, and when
        // that fails it keeps the raw text.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return "";
        }
        string full;
        try
        {
            full = Path.GetFullPath(folder);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            full = folder;
        }
        return Path.TrimEndingDirectorySeparator(full);
    }

    /// <summary>親フォルダを足す。等しさは <see cref="SameFolder"/> と同じ規則。</summary>
    public static AddResult Add(
        IReadOnlyList<string> configured,
        IReadOnlyList<SongSearchRoot> defaults,
        string? folder,
        out List<string>? updated)
    {
        // updated is non-null only when Added is returned.
        updated = null;
        string normalized = Normalize(folder);
        if (normalized.Length == 0)
        {
            return AddResult.Invalid;
        }
        // Start always builds a fresh list, so the caller's configured list is never changed.
        List<string> list = Start(configured, defaults);
        if (IndexOf(list, normalized) >= 0)
        {
            return AddResult.AlreadyListed;
        }
        list.Add(normalized);
        updated = list;
        return AddResult.Added;
    }

    /// <summary>親フォルダを外す。見つからないときは <see langword="null"/>（保存しない）。</summary>
    public static List<string>? Remove(
        IReadOnlyList<string> configured,
        IReadOnlyList<SongSearchRoot> defaults,
        string? folder)
    {
        // Matching goes through IndexOf, which compares raw trimmed text for input that does not
        // normalise, so an invalid stored row can still be removed by its exact text.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }
        List<string> list = Start(configured, defaults);
        int index = IndexOf(list, folder);
        if (index < 0)
        {
            return null;
        }
        list.RemoveAt(index);
        return list;
    }

    /// <summary>
    /// 明示的な一覧が 1 件でもあるか。空白だけの値は「未設定」と同じく既定へ戻す扱いに合わせる
    /// （<see cref="SongSearch.UpdateSearchRoots(IEnumerable{string}?)"/> と同一の規則）。
    /// </summary>
    public static bool HasConfigured(IReadOnlyList<string>? configured)
    {
        if (configured is null)
        {
            return false;
        }
        foreach (string folder in configured)
        {
            if (!string.IsNullOrWhiteSpace(folder))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 編集後の一覧を、再スキャンへ渡す検索ルールだけに直す。既定ルートまたは同じ親フォルダが
    /// 明示一覧に足されても同じ場所を二重に列挙しないよう、直下ルールから先に落とす。
    /// 元の設定値は保存せず、IO はしない。
    /// </summary>
    public static List<SongSearchRoot> Compose(
        IReadOnlyList<string> configured,
        IReadOnlyList<SongSearchRoot> defaults)
    {
        // Configured keys are collected first so that a non-recursive default at the same path is
        // dropped in favour of the recursive configured root.
        var configuredKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string folder in configured)
        {
            string key = RootKey(folder);
            if (key.Length > 0)
            {
                configuredKeys.Add(key);
            }
        }
        var roots = new List<SongSearchRoot>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (SongSearchRoot root in defaults)
        {
            // Recursive defaults never appear in the result; only non-recursive defaults are
            // passed through here.
            if (root.Recursive)
            {
                continue;
            }
            string key = RootKey(root.Path);
            if (key.Length == 0 || configuredKeys.Contains(key) || !seen.Add(key))
            {
                continue;
            }
            roots.Add(new SongSearchRoot(key, false));
        }
        foreach (string folder in configured)
        {
            string key = RootKey(folder);
            if (key.Length == 0 || !seen.Add(key))
            {
                continue;
            }
            // Configured folders always become recursive roots, stored under their RootKey form.
            roots.Add(new SongSearchRoot(key, true));
        }
        return roots;
    }

    // ----- 内部 -----

    private static List<string> Start(
        IReadOnlyList<string> configured,
        IReadOnlyList<SongSearchRoot>? defaults)
    {
        var list = new List<string>();
        if (HasConfigured(configured))
        {
            foreach (string folder in configured)
            {
                Append(list, folder);
            }
            return list;
        }
        if (defaults is not null)
        {
            foreach (SongSearchRoot root in defaults)
            {
                if (root.Recursive)
                {
                    Append(list, root.Path);
                }
            }
        }
        return list;
    }

    /// <summary>編集済みの値を保存形へ足す。重複排除だけ行い、不正行も表示と保存の行数を変えず残す。</summary>
    private static void Append(List<string> list, string? folder)
    {
        string normalized = Normalize(folder);
        // An entry that does not normalise is kept as trimmed raw text, so invalid rows stay in
        // the list, though only normalised entries are checked for duplicates.
        string stored = normalized.Length > 0 ? normalized : (folder ?? "").Trim();
        if (stored.Length == 0)
        {
            return;
        }
        if (normalized.Length > 0 && IndexOf(list, normalized) >= 0)
        {
            return;
        }
        list.Add(stored);
    }

    private static int IndexOf(List<string> list, string? folder)
    {
        string normalized = Normalize(folder);
        string raw = (folder ?? "").Trim();
        for (int i = 0; i < list.Count; i++)
        {
            // Valid input is compared by normalised path and invalid input by trimmed raw text,
            // both ignoring case.
            bool match = normalized.Length > 0
                ? string.Equals(Normalize(list[i]), normalized, StringComparison.OrdinalIgnoreCase)
                : string.Equals(list[i].Trim(), raw, StringComparison.OrdinalIgnoreCase);
            if (match)
            {
                return i;
            }
        }
        return -1;
    }
}
