/*
 * Finds the newest finished recording in the output folder, renames recordings and opens them in
 * Explorer, all for the recordings window. FindLatest scans audio files directly in the folder and
 * one level of subfolders, which it treats as multi-track sessions; it skips whatever
 * PlaybackRecorder is currently writing. It answers with a RecordingEntry that the window can pass
 * back to ValidateName and then Rename. Rename returns a new entry for the moved paths. SamePath
 * is the single comparison used throughout, so paths that differ only in case or a trailing
 * separator are treated as equal.
 */
namespace PribeZa;

/// <summary>
/// 録音出力フォルダからファイルを探す・操作する窓口（録音一覧ウインドウ用）。
///
/// フォルダの直下とその下のセッションフォルダを列挙する。列挙対象は拡張子で絞る。
/// 録音中のファイルには触れないために、PlaybackRecorder の現在パスを参照する。
/// </summary>
public static class RecordingLocator
{
    /// <summary>列挙対象とする音声ファイルの拡張子（大文字小文字を区別せず比較する）。</summary>
    private static readonly string[] AudioExtensions = [".wav", ".mp3", ".m4a", ".wma"];

    /// <summary>セッションフォルダ内の mix ファイルのベース名。</summary>
    private const string MixBaseName = "mix";

    /// <summary>
    /// 最新の録音ファイルを返す。見つからなければ null。
    /// 更新日時の新しい順で最初に見つかった、録音中でないファイルを返す。
    /// </summary>
    /// <remarks>
    /// セッションフォルダ内のファイルだった場合は、mix を代表としたエントリを返す。
    /// </remarks>
    public static RecordingEntry? FindLatest()
    {
        try
        {
            // Same resolution as the file name builder, so an empty setting points at the default
            // Music subfolder.
            string folder = RecordingFileNameBuilder.ResolveFolder(AppSetting.Instance.recordingSetting.folderPath);
            if (!Directory.Exists(folder))
                return null;

            // 録音中の判定用に現在書いているファイルのパスを取る。
            var recorder = PlaybackRecorder.Instance;
            // While not recording, both paths are null; SamePath returns false for null, so
            // nothing is excluded.
            string? inProgressFile = recorder.IsRecording ? recorder.CurrentFilePath : null;
            string? inProgressSession = recorder.IsRecording ? recorder.CurrentSessionFolder : null;

            // 単体トラック録音のファイルと、セッション内のファイルをまとめて列挙する。
            var candidates = EnumerateAudioFiles(folder);
            // Only direct subfolders are scanned; files nested deeper are never candidates.
            foreach (string dir in Directory.EnumerateDirectories(folder))
            {
                if (SamePath(dir, inProgressSession))
                    continue; // 録音中のセッションは丸ごと除外する

                // Concat only chains the already-built per-folder lists; no files are read again.
                candidates = candidates.Concat(EnumerateAudioFiles(dir));
            }

            // Sorting is by UTC last-write time; equal times keep enumeration order because
            // OrderByDescending is stable.
            string? latest = candidates
                .Where(f => !SamePath(f, inProgressFile))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (latest == null)
                return null;

            // ルート直下の単体ファイル → セッションなし
            string? dirName = Path.GetDirectoryName(latest);
            // A file directly in the root is a single-track recording; anything else lies in a
            // session folder one level down.
            if (dirName == null || SamePath(dirName, folder))
                return new RecordingEntry(latest, null);

            // セッションフォルダ（ルートの直下のサブフォルダ）
            return new RecordingEntry(FindMix(dirName) ?? latest, dirName);
        }
        catch (Exception)
        {
            // Any failure, such as the folder disappearing mid-scan, is reported as no recording
            // rather than thrown.
            return null;
        }
    }

    /// <summary>フォルダ直下の音声ファイル（拡張子で絞る）。アクセス不可のフォルダは空。</summary>
    private static IEnumerable<string> EnumerateAudioFiles(string dir)
    {
        // Files are collected eagerly into a list so access errors are caught here and not later,
        // when a caller enumerates.
        var files = new List<string>();
        try
        {
            foreach (string f in Directory.EnumerateFiles(dir))
            {
                // The comparison ignores case, so "TAKE.WAV" is included.
                if (AudioExtensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                    files.Add(f);
            }
        }
        catch (Exception) { }
        return files;
    }

    /// <summary>セッションフォルダの mix を返す。</summary>
    private static string? FindMix(string sessionFolder)
        => EnumerateAudioFiles(sessionFolder)
            .Where(f => string.Equals(Path.GetFileNameWithoutExtension(f), MixBaseName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();

    // ----------------------------------------------------------------
    //  名称変更・Explorer
    // ----------------------------------------------------------------

    /// <summary>
    /// 同じフォルダにあり、ファイル名が選択ファイルのベース名に "." か "_" が続く形のファイルを、
    /// まとめて <paramref name="newBaseName"/> に差し替える（"_2" など番号で分けた別の録音は除く）。
    /// </summary>
    /// <returns>選択していたファイルの新しいパス</returns>
    private static string RenameFileGroup(string filePath, string newBaseName)
    {
        string dir = Path.GetDirectoryName(filePath) ?? "";
        string baseName = Path.GetFileNameWithoutExtension(filePath);
        string selected = filePath;
        // GetFiles takes a snapshot before any move, so renamed files are not visited a second
        // time.
        foreach (string sibling in Directory.GetFiles(dir))
        {
            string fileName = Path.GetFileName(sibling);
            // ベース名の直後が "." か "_" のものだけ対象にする（前方一致で別名を巻き込まない）
            if (!fileName.StartsWith(baseName, StringComparison.OrdinalIgnoreCase))
                continue;
            // For base "take", "take.wav" gives ".wav" and "take_left.wav" gives "_left.wav";
            // "takeover.wav" is rejected by the next check.
            string suffix = fileName[baseName.Length..];
            if (suffix.Length == 0 || (suffix[0] != '.' && suffix[0] != '_'))
                continue;
            // "_2", "_3" … is another take numbered apart by MakeUniquePath, not a sidecar of this one.
            if (System.Text.RegularExpressions.Regex.IsMatch(suffix, @"^_\d+(?:[._]|$)"))
                continue;
            string dest = Path.Combine(dir, newBaseName + suffix);
            // When the new name equals the old one there is nothing to move.
            if (SamePath(sibling, dest))
                continue;

            // An existing destination makes File.Move throw, and the exception reaches Rename's
            // caller as its contract states.
            File.Move(sibling, dest);
            // The caller's own file is tracked so the returned path points at it after the move.
            if (SamePath(sibling, filePath))
                selected = dest;
        }
        return selected;
    }

    /// <summary>
    /// セッションをまとめて <paramref name="newName"/> に変更する。
    /// 単体トラック録音は対応するファイル（同名のサイドカー含む）を変更する。いずれも拡張子は保つ。
    /// </summary>
    /// <exception cref="IOException">変更先がすでにあるなど、ファイル操作に失敗したとき</exception>
    public static RecordingEntry Rename(RecordingEntry entry, string newName)
    {
        if (entry.IsMultiTrack)
        {
            // セッションフォルダごと改名する。
            string parent = Path.GetDirectoryName(entry.SessionFolder!) ?? "";
            string destFolder = Path.Combine(parent, newName);
            // Moving the whole folder keeps every track inside; the file keeps its own name, as
            // the new entry shows.
            Directory.Move(entry.SessionFolder!, destFolder);
            return new RecordingEntry(Path.Combine(destFolder, Path.GetFileName(entry.FilePath)), destFolder);
        }

        string newPath = RenameFileGroup(entry.FilePath, newName);
        return new RecordingEntry(newPath, null);
    }

    /// <summary>
    /// 変更先の名前として妥当かを返す。問題なければ null。
    /// </summary>
    public static string? ValidateName(RecordingEntry entry, string newName)
    {
        if (string.IsNullOrWhiteSpace(newName))
            return "名前を入力してください。";
        // This rejects path separators as well, so the new name cannot move the item to another
        // folder.
        if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return "ファイル名に使えない文字 (\\ / : * ? \" < > |) が含まれています。";
        // Names ending in a dot or a space, such as "take." or "take ", are refused.
        if (newName != newName.TrimEnd('.', ' '))
            return "名前の最後にドットや空白は使えません。";
        // An unchanged name skips the collision checks, which would otherwise find the entry
        // itself.
        if (string.Equals(newName, entry.EditableName, StringComparison.Ordinal))
            return null; // 変更なし

        // 変更後の名前が、同じ場所にすでにあるものと重なるか。
        string dir = entry.IsMultiTrack
            ? Path.GetDirectoryName(entry.SessionFolder!) ?? ""
            : Path.GetDirectoryName(entry.FilePath) ?? "";
        if (entry.IsMultiTrack)
        {
            // A session folder name clashes with either an existing folder or an existing file.
            if (Directory.Exists(Path.Combine(dir, newName)) || File.Exists(Path.Combine(dir, newName)))
                return "同じ名前がすでにあります。";
        }
        else if (File.Exists(Path.Combine(dir, newName + Path.GetExtension(entry.FilePath))))
        {
            // Only the selected file's own extension is checked here.
            return "同じ名前のファイルがすでにあります。";
        }

        return null;
    }

    /// <summary>
    /// ファイルを選択した状態でエクスプローラを開く。
    /// ファイルがなければ親フォルダを開く。
    /// </summary>
    public static void RevealInExplorer(string path)
    {
        try
        {
            if (File.Exists(path) || Directory.Exists(path))
            {
                // The /select switch opens the containing folder with the item highlighted;
                // explorer.exe is started directly, without the shell.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false });
            }
            else
            {
                // A missing target opens its parent folder instead, if that folder still exists.
                string? dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{dir}\"")
                    { UseShellExecute = false });
            }
        }
        catch (Exception) { }
    }

    /// <summary>同じファイルを指すか（末尾区切り文字・大文字小文字の差を吸収する）。</summary>
    private static bool SamePath(string? a, string? b)
    {
        // Null never matches anything, not even another null.
        if (a == null || b == null)
            return false;
        try
        {
            // GetFullPath resolves relative forms, and trimming the trailing separator makes
            // "dir\" equal to "dir".
            return string.Equals(
                Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // When GetFullPath throws on a malformed path, the raw strings are compared without
            // regard to case.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
