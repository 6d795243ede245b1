/*
 * Works out how a playlist recovers when song files have moved. IsMissing finds rows whose file is
 * gone, and InitialFolderFor picks a folder to start browsing from. Once the user picks a new file
 * for one row, FolderSwap derives the renamed folder pair. FindBatchCandidates then applies that
 * pair, or the picked file's folder, to the other missing rows. Rekey and SongKeyChanges help move
 * keyed entries to the new path. File-system checks are passed in as delegates, and the expected
 * IO and argument exceptions are handled here.
 */
using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// 曲ファイルを選び直して付け替えるときの判定をまとめるクラス（WinUI を直接いじらず、
/// 計算だけを切り出してテストしやすくする。GL-4）。
/// </summary>
public static class PlaylistRelink
{
    /// <summary>
    /// 一覧で「ファイルの実体がない行」とみなすか。MC/ダミー枠は実体を持たないので対象外。
    /// 存在確認で例外が出たときは見つからない扱いにする。
    /// </summary>
    public static bool IsMissing(string path, Func<string, bool> fileExists)
    {
        // Blank and dummy paths are never reported missing, because they have no file to look for.
        if (string.IsNullOrWhiteSpace(path) || PlaylistRowPolicy.IsDummy(path)) return false;
        // A failing existence check counts as missing, so a path the check cannot read is still
        // offered for relinking.
        try { return !fileExists(path); }
        catch (Exception ex) when (ex is System.IO.IOException
            or UnauthorizedAccessException or ArgumentException) { return true; }
    }

    /// <summary>
    /// パスを文字列として突き合わせる（大文字小文字を無視。Windows の実態に合わせる）。
    /// </summary>
    public static bool SamePath(string a, string b)
        => String.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 選び直しダイアログを開く位置（GZ-1）。旧パスから上へたどり、最初に実在するフォルダを返す。
    /// 見つからないとき・ダミー枠のときは null。</summary>
    public static string? InitialFolderFor(string oldPath, Func<string, bool> directoryExists)
    {
        if (string.IsNullOrWhiteSpace(oldPath) || PlaylistRowPolicy.IsDummy(oldPath)) return null;
        try
        {
            // The loop walks up one parent at a time until GetDirectoryName gives null or empty at
            // the root. For example, for C:\A\B\x.mp3 it tries C:\A\B, then C:\A, then C:\.
            for (string? dir = System.IO.Path.GetDirectoryName(oldPath);
                 !string.IsNullOrEmpty(dir);
                 dir = System.IO.Path.GetDirectoryName(dir))
            {
                if (directoryExists(dir))
                    return dir;
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException
            or UnauthorizedAccessException or ArgumentException) { }
        return null;
    }

    /// <summary>
    /// 旧パス→選んだパスから、フォルダの書き換えを引く（まとめて付け替え用）。
    /// ファイル名が同じとき、末尾側で共通に一致している階層を取り除いた残りのフォルダの対を返す。
    /// 例 old=.../曲集/WJ/夜.mp3, new=.../新しい曲集/WJ/夜.mp3 → (.../曲集, .../新しい曲集)。
    /// </summary>
    public static (string OldDir, string NewDir)? FolderSwap(string oldPath, string newPath)
    {
        try
        {
            // A swap is only derived when the file name is the same, ignoring case. A different
            // file name gives no folder pair.
            if (!String.Equals(System.IO.Path.GetFileName(oldPath), System.IO.Path.GetFileName(newPath),
                StringComparison.OrdinalIgnoreCase))
                return null;
            var oldDir = System.IO.Path.GetDirectoryName(oldPath);
            var newDir = System.IO.Path.GetDirectoryName(newPath);
            // Picking a file in the same folder, or a path with no folder, gives no rewrite to
            // apply to other rows.
            if (String.IsNullOrEmpty(oldDir) || String.IsNullOrEmpty(newDir) || SamePath(oldDir, newDir))
                return null; // 同じフォルダの中での選び直し
            // Matching trailing folder names are stripped from both sides. For example,
            // C:\Music\Old\Live\a.mp3 with D:\Songs\New\Live\a.mp3 starts as C:\Music\Old\Live and
            // D:\Songs\New\Live. Live matches on both sides, so both step up, and then Old against
            // New ends the loop with (C:\Music\Old, D:\Songs\New).
            while (true)
            {
                var oldParent = System.IO.Path.GetDirectoryName(oldDir);
                var newParent = System.IO.Path.GetDirectoryName(newDir);
                // The loop stops before either side would reach its root, so a root folder is
                // never stripped away.
                if (String.IsNullOrEmpty(oldParent) || String.IsNullOrEmpty(newParent)) break;
                if (!String.Equals(System.IO.Path.GetFileName(oldDir), System.IO.Path.GetFileName(newDir),
                    StringComparison.OrdinalIgnoreCase))
                    break;
                oldDir = oldParent;
                newDir = newParent;
            }
            // If stripping made the two sides equal, the swap would change nothing, so null is
            // returned.
            return SamePath(oldDir, newDir) ? null : (oldDir, newDir);
        }
        catch (Exception ex) when (ex is ArgumentException or System.IO.PathTooLongException) // KY-1
        {
            return null; // 異常パスはフォルダ付け替え候補なしに畳む
        }
    }

    /// <summary>
    /// 選び直した曲と同じ付け替えで直せそうな、見つからない曲を新しいパスとの対で返す。
    /// 第一にフォルダの書き換え（<see cref="FolderSwap"/>）を当て、当たらなければ
    /// 選んだフォルダに同じファイル名があるかを見る（GL-1／GL-2）。
    /// 選択元の曲、一覧にすでにあるパス、重複する候補は並べない。
    /// </summary>
    public static List<PlaylistRelinkCandidate> FindBatchCandidates(
        IReadOnlyList<string> songs, string oldPath, string newPath, Func<string, bool> fileExists)
    {
        var result = new List<PlaylistRelinkCandidate>();
        if (songs == null || string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath))
            return result;
        string oldDir, newDir;
        try
        {
            oldDir = System.IO.Path.GetDirectoryName(oldPath);
            newDir = System.IO.Path.GetDirectoryName(newPath);
        }
        catch (Exception ex) when (ex is ArgumentException or System.IO.PathTooLongException) // KY-1
        {
            // 異常パスは空の候補集合に畳む。
            return result;
        }
        // If the new folder is empty or the same as the old one, nothing could be gained, so the
        // result stays empty.
        if (string.IsNullOrEmpty(newDir) || SamePath(oldDir, newDir))
            return result;

        // フォルダの書き換え（第一の軸）。
        (string OldDir, string NewDir)? swap = FolderSwap(oldPath, newPath);

        // The new path and every path already in the list are marked as seen up front. Because the
        // comparison ignores case, a candidate equal to an existing row in another case is still
        // skipped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { newPath };
        foreach (var s in songs)
            if (!String.IsNullOrEmpty(s))
                seen.Add(s); // IA-1: 一覧にすでにある曲を候補に並べない

        // A row is considered only if it is not the row being relinked and its file is currently
        // missing.
        foreach (var r in songs)
        {
            if (SamePath(r, oldPath)) continue;     // IA-3: 選択元は候補にしない
            if (!IsMissing(r, fileExists)) continue; // 見つからない行だけ
            string? candidate = null;

            // フォルダの対が違うときは、先頭のフォルダだけを換える。
            if (swap is { } folders
                && TryReplacePrefix(r, folders.OldDir, folders.NewDir, out var folderMoved)
                && Exists(folderMoved, fileExists))
                candidate = folderMoved;

            if (candidate == null)
            {
                // 同じファイル名が選んだフォルダにあれば、そこに合わせる（GL-2）。
                string fileName;
                try { fileName = System.IO.Path.GetFileName(r); }
                catch (ArgumentException) { continue; } // KY-1: 異常パスは候補にしない
                if (string.IsNullOrEmpty(fileName)) continue;
                // This looks only in the picked file's folder, not in any subfolder of it.
                var sibling = System.IO.Path.Combine(newDir, fileName);
                if (Exists(sibling, fileExists))
                    candidate = sibling;
            }
            // seen.Add returns false for a repeat, so two missing rows that resolve to the same
            // file yield only the first as a candidate.
            if (candidate != null && seen.Add(candidate))
                result.Add(new PlaylistRelinkCandidate(r, candidate));
        }
        return result;
    }

    /// <summary>案内用の一覧の短縮表示（上位 max 件＋「ほか n 曲」）。</summary>
    public static List<string> CandidateNames(IReadOnlyList<PlaylistRelinkCandidate>? candidates, int max = 8)
    {
        var list = new List<string>();
        if (candidates == null) return list;
        // Only the first max old file names are listed, then one summary line. For example, 10
        // candidates with max 8 give 8 names plus "ほか 2 曲".
        for (int i = 0; i < candidates.Count && i < max; i++)
            list.Add("・" + SafeFileName(candidates[i].OldPath));
        if (candidates.Count > max)
            list.Add($"ほか {candidates.Count - max} 曲");
        return list;
    }

    /// <summary>まとめて付け替えるかの確認文（候補数は呼び出し側が数える）。</summary>
    public static string BatchQuestion(int count)
        => $"ほかに {count} 曲が同じフォルダにあります。まとめて書き換えますか？";

    /// <summary>
    /// 置き換えで曲の鍵（ダミー接頭辞と拡張子を除いたファイル名、IP-1）が変わるか。
    /// 大文字小文字の違いだけなら変わらないとみなす。
    /// </summary>
    public static bool SongKeyChanges(string oldPath, string newPath)
    {
        // The key is the file name with the dummy prefix and extension removed. A.mp3 to a.wav
        // gives keys A and a, which compare equal, so the key does not change.
        string oldKey = SafeStem(oldPath), newKey = SafeStem(newPath);
        return !string.Equals(oldKey, newKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// リストの中で oldPath を鍵に持つ項目を newPath の項目へ置き換える（keepOld なら元を残して
    /// 末尾に足す）。newPath の項目がすでにあるときは何もしない。置き換えたら true。
    /// </summary>
    public static bool Rekey<T>(List<T> list, Func<T, string> keyOf, Func<T, string, T> withKey,
        string oldPath, string newPath, bool keepOld)
    {
        if (list == null || string.IsNullOrEmpty(oldPath) || string.IsNullOrEmpty(newPath)
            || oldPath == newPath)
            return false;
        // Keys are matched with ordinal ==, which is case-sensitive, unlike SamePath elsewhere in
        // this class.
        int oldIdx = list.FindIndex(e => keyOf(e) == oldPath);
        if (oldIdx < 0) return false;
        // If newPath is already present, the list is left unchanged and false is returned, so a
        // call never creates two entries under one key.
        if (list.Exists(e => keyOf(e) == newPath)) return false;
        T oldEntry = list[oldIdx];
        T replaced = withKey(oldEntry, newPath);
        // With keepOld, the original stays in place and the rekeyed copy is appended. Otherwise
        // the entry is replaced at the same index, so its order is kept.
        if (keepOld) list.Add(replaced); else list[oldIdx] = replaced;
        return true;
    }

    /// <summary>
    /// path が oldPrefix のフォルダ配下なら、その部分を newPrefix に差し替える（GL-1）。
    /// </summary>
    private static bool TryReplacePrefix(string path, string oldPrefix, string newPrefix, out string replaced)
    {
        replaced = "";
        string oldPart = oldPrefix.TrimEnd('\\', '/');
        // The character right after the prefix must be a separator, so C:\Music\Old does not match
        // C:\Music\Older\x.mp3. A path equal to the prefix is also rejected by the length test.
        if (path.Length <= oldPart.Length
            || !path.StartsWith(oldPart, StringComparison.OrdinalIgnoreCase)
            || (path[oldPart.Length] != '\\' && path[oldPart.Length] != '/'))
            return false;
        // The rest of the path is kept with its leading separator. For example,
        // C:\Music\Old\Live\b.mp3 with D:\Songs\New becomes D:\Songs\New\Live\b.mp3.
        replaced = newPrefix.TrimEnd('\\', '/') + path.Substring(oldPart.Length);
        return true;
    }

    /// <summary>存在確認の例外は見つからない扱いに畳む（OS-1）。</summary>
    private static bool Exists(string path, Func<string, bool> fileExists)
    {
        try { return fileExists(path); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    private static string SafeFileName(string path)
    {
        try { return System.IO.Path.GetFileName(path); }
        catch (ArgumentException) { return path; } // KY-1
    }

    private static string SafeStem(string path)
    {
        try { return System.IO.Path.GetFileNameWithoutExtension(PlaylistRowPolicy.StripDummyPrefix(path ?? "")); }
        catch (ArgumentException) { return path ?? ""; } // KY-1
    }
}

/// <summary>旧パス→新しい候補パス、という対。</summary>
public readonly record struct PlaylistRelinkCandidate(string OldPath, string NewPath);
