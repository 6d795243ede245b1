/*
 * Keeps a folder of lyrics where each lyrics name owns a .txt plus sidecar files that share the
 * name, and moves, renames, links and merges those sets. Linking and merging write the link table
 * in Links first and only then move the song's own files. Unlinking removes the link only after
 * any requested copy has succeeded. Displaced files go to the backup subfolder through
 * MoveToBackup and are not deleted. Duplicate search reads texts through size-capped helpers and
 * keeps a hash cache, guarded by a lock and keyed by path, which it reuses while a file's length
 * and write time stay the same.
 */
using System.Globalization;
using System.Text;

namespace PribeZa;

/// <summary>
/// 歌詞ファイルの置き場と、入れ替え・退避・複製の操作。
///
/// 歌詞ファイルは「歌詞名」ごとに .txt を頭に、演出・録画の補助ファイルを“同じ歌詞名の後ろに .拡張子を足した別名”で
/// 並べます (<c>L123_1.txt</c> <c>L123_1.karaoke.json</c> <c>L123_1.staging.json</c>)。
///
/// よく使うので呼び出し側で持っておくもの:
///   Dir                                歌詞フォルダ
///   PathFor(key, ext)                  歌詞名に対応するファイルの場所 (ext は ".txt" ".karaoke.json" …)
///   Links                              曲ごとの歌詞のリンクの表 (_links.json)
///   Info(key)                          歌詞名・補助ファイルの有無・保存日時をひとまとまりに (LyricsSetInfo を参照)
///   ListLyricsKeys()                   歌詞のある曲の名前 (歌詞名) をすべて
/// </summary>
internal sealed class LyricsLibrary
{
    /// <summary>退避した歌詞を入れておくフォルダ名 (lyrics フォルダの直下)。</summary>
    public const string BackupDirName = "_backup";

    /// <summary>歌詞ファイルを読んで比べられる大きさの上限 (1MB)。</summary>
    public const long MaxCompareBytes = 1024 * 1024;

    /// <summary>歌詞フォルダ。</summary>
    public string Dir { get; }

    /// <summary>曲ごとの歌詞のリンクの表 (lyrics\_links.json)。</summary>
    public LyricsLinkStore Links { get; }

    /// <summary>
    /// 現在時刻。退避で番号付きの名前になるときに付ける時刻 (テストで差し替える)。
    /// </summary>
    public Func<DateTime> Now { get; set; } = static () => DateTime.Now;

    /// <summary><see cref="hashCache"/> を守る錠。</summary>
    private readonly object cacheGate = new();

    /// <summary>照合値の記録。キーは歌詞のファイルのフルパス (大文字・小文字を区別しない)。大きさと更新時刻が変わったら覚え直す。</summary>
    private readonly Dictionary<string, (long Length, DateTime WriteTimeUtc, ulong Hash)> hashCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>歌詞フォルダ dir で開く。</summary>
    public LyricsLibrary(string dir)
    {
        Dir = dir;
        Links = new LyricsLinkStore(dir);
    }

    /// <summary>退避した歌詞のフォルダ。</summary>
    public string BackupDir => Path.Combine(Dir, BackupDirName);

    /// <summary>key の歌詞ファイルの場所。</summary>
    public string PathFor(string key, string extension = ".txt") =>
        LyricsKeys.FilePath(Dir, key, extension);

    /// <summary>歌詞テキスト (.txt) があるか (大きさも見る＝空ファイルを歌わせない)。</summary>
    /// <remarks>ファイルの長さを読めないときはないものにする。</remarks>
    public bool HasText(string key)
    {
        // A null or empty key counts as no text. ArgumentException is caught as well, so a key
        // that forms an invalid path also counts as absent.
        if (string.IsNullOrEmpty(key)) return false;
        try
        {
            var file = new FileInfo(PathFor(key, ".txt"));
            // A zero-byte .txt counts as absent, so an emptied file is treated the same as a
            // missing one.
            return file.Exists && file.Length > 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>key の歌詞テキスト。無ければ ""。</summary>
    public string ReadText(string key)
    {
        var path = PathFor(key, ".txt");
        // A missing file gives "" instead of an exception; other read failures are not caught here
        // and reach the caller.
        return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
    }

    /// <summary>歌詞のある曲の名前 (歌詞名) を並べる (.txt のないものは見ない)。</summary>
    public List<string> ListLyricsKeys()
    {
        var rows = new List<string>();
        // A missing folder gives an empty list, not an exception.
        if (!Directory.Exists(Dir)) return rows;
        foreach (var path in Directory.EnumerateFiles(Dir, "*.txt", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(path);
            // The name is checked again for a .txt ending before that ending is sliced off, so
            // only names that really end in .txt become keys.
            if (name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                rows.Add(name[..^".txt".Length]);
        }

        // The order follows the current culture's sort rules, not ordinal order.
        rows.Sort(StringComparer.CurrentCulture);
        return rows;
    }

    /// <summary>key の歌詞セットの状態。</summary>
    public LyricsSetInfo Info(string key)
    {
        // lastAt stays default(DateTime) when the .txt is missing or its info can't be read. The
        // two sidecar checks below use File.Exists, which reports false instead of throwing.
        var lastAt = default(DateTime);
        try
        {
            var file = new FileInfo(PathFor(key, ".txt"));
            if (file.Exists) lastAt = file.LastWriteTimeUtc;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }

        return new LyricsSetInfo(key,
            File.Exists(PathFor(key, ".karaoke.json")),
            File.Exists(PathFor(key, ".staging.json")),
            lastAt);
    }

    /// <summary>
    /// ファイルを退避フォルダへ移す (同名があれば時刻と番号を足す)。移した置き先を返す (元から無ければ null)。
    /// </summary>
    public string? MoveToBackup(string sourcePath)
    {
        // A missing source returns null, so callers can try every candidate path and keep only the
        // moves that really happened.
        if (!File.Exists(sourcePath)) return null;
        Directory.CreateDirectory(BackupDir);
        var name = Path.GetFileName(sourcePath);
        var target = Path.Combine(BackupDir, name);
        // On a name clash the stamp goes between the stem and the known suffix, so the suffix
        // stays last. For example, if _backup already has a.karaoke.json, the next one becomes
        // a.<stamp>.karaoke.json, then a.<stamp>-2.karaoke.json, and so on until a free name is
        // found.
        if (File.Exists(target))
        {
            var stamp = Now().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var suffix = KnownSuffixOf(name);
            var stem = name[..^suffix.Length];
            for (var i = 0;; i++)
            {
                var stampPart = i == 0 ? stamp : $"{stamp}-{i + 1}";
                target = Path.Combine(BackupDir, stem + "." + stampPart + suffix);
                if (!File.Exists(target)) break;
            }
        }

        // The two-argument File.Move does not overwrite, so a file that appears at target in the
        // meantime raises an IOException for the caller.
        File.Move(sourcePath, target);
        return target;
    }

    /// <summary>
    /// ファイル名の末尾が歌詞セットの拡張子 (またはそれに .bak を足したもの) ならそれを返す。無ければ GetExtension。
    /// </summary>
    private static string KnownSuffixOf(string name)
    {
        // For each known extension the ".bak" form is tried before the bare one, so a name ending
        // in ext + ".bak" keeps that whole pair as its suffix. The length check keeps the stem
        // from being empty.
        foreach (var knownExt in LyricsKeys.SetExtensions)
            foreach (var candidate in new[] { knownExt + ".bak", knownExt })
                if (name.Length > candidate.Length &&
                    name.EndsWith(candidate, StringComparison.OrdinalIgnoreCase)) return candidate;

        // Other names fall back to their last extension. When a name has none this is "", and the
        // stamp then goes after the whole name.
        return Path.GetExtension(name);
    }

    /// <summary>
    /// key の歌詞セットのファイル (書きかけの字句を含む) をすべて退避フォルダへ移す (無いものは何もしない)。移した置き先を返す。
    /// </summary>
    public List<string> MoveSetToBackup(string key)
    {
        // Each set extension's file and its AtomicFile companion path are tried. Missing ones come
        // back null and are skipped. An exception part way through leaves the earlier files
        // already moved.
        var moved = new List<string>();
        foreach (var ext in LyricsKeys.SetExtensions)
        foreach (var candidate in new[] { PathFor(key, ext), AtomicFile.BackupPathFor(PathFor(key, ext)) })
        {
            var done = MoveToBackup(candidate);
            if (done != null) moved.Add(done);
        }

        return moved;
    }

    /// <summary>key の歌詞セットのファイルが一つでもあるか (書きかけの字句を含む)。</summary>
    public bool HasAnySetFile(string key) =>
        LyricsKeys.SetExtensions.Any(ext =>
            File.Exists(PathFor(key, ext)) || File.Exists(AtomicFile.BackupPathFor(PathFor(key, ext))));

    /// <summary>
    /// 曲名が oldKey から newKey へ変わったとき、歌詞を新しい名前へ引き継ぐ。
    /// リンクしている曲はリンクを写し、元の名前を残すか元の歌詞へリンクしている曲があるときは元の歌詞へリンクし、
    /// それ以外は歌詞セットのファイルを新しい名前へ移す (途中で失敗したら移した分を戻す)。
    /// </summary>
    public LyricsCarryOver CarryOverRenamedSong(string oldKey, string newKey, bool keepOldKey, out string? note)
    {
        note = null;
        // The checks run in this order, so blank keys, identical keys or an unreadable link table
        // end the call before any link or file is changed.
        if (string.IsNullOrWhiteSpace(oldKey) || string.IsNullOrWhiteSpace(newKey)) return LyricsCarryOver.NothingToCarry;
        if (LyricsKeys.Same(oldKey, newKey)) return LyricsCarryOver.SameKey;
        if (!Links.CanWrite)
        {
            note = "歌詞のリンクの表 (_links.json) を読めないので、歌詞を移しませんでした";
            return LyricsCarryOver.Failed;
        }
        // Nothing is ever overwritten: if the new name already has set files or is itself linked,
        // the call stops.
        if (HasAnySetFile(newKey) || Links.IsLinkedSong(newKey)) return LyricsCarryOver.NewKeyHasLyrics;

        var resolved = Links.Resolve(oldKey);
        // If the old song was a link, the new name gets the same target and offset, and no file
        // moves.
        if (resolved.IsLinked)
        {
            if (!Links.TrySetLink(newKey, resolved.LyricsKey, resolved.OffsetSeconds, out var linkError))
            {
                note = linkError;
                return LyricsCarryOver.Failed;
            }

            return LyricsCarryOver.LinkCopied;
        }

        if (!HasAnySetFile(oldKey)) return LyricsCarryOver.NothingToCarry;

        // When the old name must stay usable (kept on request, or other songs link to it), the
        // files stay where they are and the new name links to them with zero offset.
        if (keepOldKey || Links.SongsLinkedTo(oldKey).Count > 0)
        {
            if (!Links.TrySetLink(newKey, oldKey, 0d, out var linkError))
            {
                note = linkError;
                return LyricsCarryOver.Failed;
            }

            return LyricsCarryOver.LinkedToOld;
        }

        // Each finished move is recorded so that a failure can undo them in reverse order.
        var done = new List<(string From, string To)>();
        try
        {
            foreach (var ext in LyricsKeys.SetExtensions)
            foreach (var (from, to) in new[]
                     {
                         (PathFor(oldKey, ext), PathFor(newKey, ext)),
                         (AtomicFile.BackupPathFor(PathFor(oldKey, ext)), AtomicFile.BackupPathFor(PathFor(newKey, ext)))
                     })
            {
                if (!File.Exists(from)) continue;
                // HasAnySetFile(newKey) already checked these same paths, so this only triggers if
                // a file appeared since then. The throw sends the call into the rollback below.
                if (File.Exists(to)) throw new IOException("移し先が既にあります: " + to);
                File.Move(from, to);
                done.Add((from, to));
            }

            return LyricsCarryOver.Moved;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // 移した分を逆順に戻す
            for (var i = done.Count - 1; i >= 0; i--)
            {
                try
                {
                    // A failed undo is logged and the loop goes on, so some files may stay under
                    // the new name while the result still reports Failed.
                    File.Move(done[i].To, done[i].From);
                }
                catch (Exception undo) when (undo is IOException or UnauthorizedAccessException)
                {
                    AppLog.Warn("Lyrics", "歌詞の移し替えを戻せませんでした: " + done[i].To, undo);
                }
            }

            note = "歌詞を移せませんでした: " + e.Message;
            return LyricsCarryOver.Failed;
        }
    }

    // ── 歌詞を「別の曲」にひも付ける ──────────────────────────────

    /// <summary>songKey の歌詞をやめて lyricsKey (offset だけずらして歌う) を使うようにする。元の歌詞は退避フォルダへ移す。</summary>
    public bool TryLinkSong(string songKey, string lyricsKey, double offset, out string error)
    {
        if (string.IsNullOrWhiteSpace(songKey) || string.IsNullOrWhiteSpace(lyricsKey))
        {
            error = "曲名か歌詞の名前が空です";
            return false;
        }

        // リンク先へ解いて、その歌詞があるかを見る
        var target = Links.ResolveTarget(lyricsKey, offset).lyricsKey;
        if (!HasText(target))
        {
            error = $"「{target}」の歌詞が見つかりません";
            return false;
        }

        // The link is written before the song's own files are moved away, so a failed link touches
        // no file. A backup failure after that is only logged, and true is still returned.
        if (!Links.TrySetLink(songKey, lyricsKey, offset, out error)) return false;
        try
        {
            var backed = MoveSetToBackup(songKey);
            if (backed.Count > 0)
                AppLog.Info("Lyrics", $"「{songKey}」を「{target}」の歌詞へリンクしたので、元の歌詞 {backed.Count} 件を {BackupDir} へ移しました");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // リンクは作れた → 記録して先へ
            AppLog.Warn("Lyrics", $"「{songKey}」の元の歌詞を退避できませんでした (リンクは作りました)", e);
        }

        return true;
    }

    /// <summary>songKey の歌詞のリンクをやめる。duplicate=true なら自分の名前の歌詞へ複製してからリンクをやめる。</summary>
    public bool TryUnlinkSong(string songKey, bool duplicate, out string error)
    {
        // The link check comes before CanWrite, so an unlinked song gets that message even when
        // the table can't be read.
        var target = Links.Resolve(songKey);
        if (!target.IsLinked)
        {
            error = $"「{songKey}」はリンクしていません";
            return false;
        }
        if (!Links.CanWrite)
        {
            error = "歌詞のリンク (_links.json) を読めないので書き換えません";
            return false;
        }

        if (duplicate)
        {
            if (!HasText(target.LyricsKey))
            {
                error = $"リンク先の「{target.LyricsKey}」の歌詞が見つからないので複製できません";
                return false;
            }

            // 元の歌詞は退避フォルダへ (消さない)。リンクのずらし分を目盛りへ足した歌詞と補助ファイルを複製する。
            try
            {
                // The song's own leftover set goes to backup first so that the writes below don't
                // collide. The copied text has the link's offset added to its timestamps, so the
                // copy keeps the timing that the link applied.
                MoveSetToBackup(songKey);
                var text = LyricsTimeline.ShiftTimestamps(ReadText(target.LyricsKey), target.OffsetSeconds);
                AtomicFile.WriteAllText(PathFor(songKey, ".txt"), text, new UTF8Encoding(false), true);
                foreach (var extra in new[] { ".karaoke.json", ".staging.json" })
                {
                    var source = PathFor(target.LyricsKey, extra);
                    // The copy does not overwrite. Any IOException here ends the call with false
                    // before the link is removed.
                    if (File.Exists(source)) File.Copy(source, PathFor(songKey, extra), false);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // 歌詞の複製ができないままリンクを外さない
                AppLog.Warn("Lyrics", $"「{songKey}」へ歌詞を複製できませんでした", e);
                error = $"歌詞を複製できませんでした ({e.Message})";
                return false;
            }
        }

        // This is reached only without duplicate or after the copy succeeded, so the link is never
        // dropped after a failed copy.
        return Links.TryRemoveLink(songKey, out error);
    }

    /// <summary>
    /// childKeys の歌詞を parentKey (残す歌詞) に統合する。
    /// 子の曲は親へリンクし (ずらしは 0 秒)、子の歌詞テキストは退避フォルダへ移す。
    /// 子の補助ファイルは、親に無ければ親へ移し、演出パターン (.staging.json) は親のものへ寄せ、それ以外は退避フォルダへ移す。
    /// </summary>
    public bool TryMerge(string parentKey, IReadOnlyCollection<string> childKeys, out string error, out List<string> notes)
    {
        notes = new List<string>();
        // Blank keys, the parent itself and repeats under LyricsKeys.Comparer are dropped. For
        // example, children ["B", " ", "A", "B"] with parent "A" become ["B"].
        var children = childKeys.Where(c => !string.IsNullOrWhiteSpace(c) && !LyricsKeys.Same(c, parentKey))
            .Distinct(LyricsKeys.Comparer).ToList();
        if (!HasText(parentKey))
        {
            error = $"残す歌詞「{parentKey}」が見つかりません";
            return false;
        }
        if (children.Count == 0)
        {
            error = "まとめる歌詞がありません";
            return false;
        }

        // リンクを先に作る (失敗したら子の歌詞ファイルには触れない)
        if (!Links.TrySetLinks(children.Select(c => (c, parentKey, 0d)), out error)) return false;

        foreach (var child in children)
        {
            // Each child has its own try, so one child's file failure is noted and the remaining
            // children are still processed.
            try
            {
                // The child's .txt and its AtomicFile companion always go to backup; the child
                // sings the parent's text from now on.
                foreach (var archived in new[] { PathFor(child, ".txt"), AtomicFile.BackupPathFor(PathFor(child, ".txt")) })
                    MoveToBackup(archived);
                foreach (var extra in new[] { ".karaoke.json", ".staging.json" })
                {
                    var childPath = PathFor(child, extra);
                    var parentPath = PathFor(parentKey, extra);
                    if (File.Exists(childPath))
                    {
                        // A sidecar the parent lacks is moved over as is. A clashing .staging.json
                        // has its patterns merged. Any other clashing sidecar is backed up and the
                        // parent's copy is kept.
                        if (!File.Exists(parentPath))
                        {
                            // 親に同名のものがない → そのまま動かす
                            File.Move(childPath, parentPath);
                            notes.Add($"「{child}」の {extra} を「{parentKey}」へ移しました");
                        }
                        else if (extra == ".staging.json")
                        {
                            notes.Add(MergeStaging(child, parentKey, childPath, parentPath));
                        }
                        else
                        {
                            MoveToBackup(childPath);
                            notes.Add($"「{child}」の {extra} は {BackupDirName} へ移しました (親のものを使います)");
                        }
                    }

                    // The child sidecar's companion path goes to backup whatever happened to the
                    // sidecar itself.
                    MoveToBackup(AtomicFile.BackupPathFor(childPath));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // リンクは作れた＝子の歌詞の退避だけ失敗 → 記録して先へ
                AppLog.Warn("Lyrics", $"「{child}」の歌詞を退避できませんでした (リンクは作りました)", e);
                notes.Add($"「{child}」の歌詞を退避できませんでした ({e.Message})");
            }
        }

        AppLog.Info("Lyrics", $"歌詞をまとめました: 「{parentKey}」に {string.Join("・", children)} をリンク");
        return true;
    }

    /// <summary>統合で子の演出パターンを親の演出ファイルへ寄せ、子のファイルは退避フォルダへ移す。結果の説明を返す。</summary>
    private string MergeStaging(string child, string parentKey, string childPath, string parentPath)
    {
        LyricsStagingDocument? childDoc;
        string? parseError;
        try
        {
            // Parse returns an error string, or null on success. If the file can't be read, an
            // empty document is made and the read error becomes the reason.
            parseError = LyricsStaging.Parse(File.ReadAllBytes(childPath), out childDoc, out _);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            parseError = e.Message;
            childDoc = LyricsStagingDocument.CreateEmpty(child);
        }

        var file = new LyricsStagingFile(parentPath, parentKey);
        var skipped = new List<string>();
        var moved = 0;
        var issue = parseError;
        // Only a child that parsed is merged into the parent's file. The callback reports a change
        // only when patterns were added or some were skipped.
        if (parseError == null)
        {
            file.TryUpdate(document =>
            {
                var before = document.Patterns?.Count ?? 0;
                skipped = LyricsStaging.MergeInto(document, childDoc);
                // moved is the growth of the parent's pattern count. For example, 10 patterns
                // before and 13 after gives 3.
                moved = (document.Patterns?.Count ?? 0) - before;
                return (moved > 0 || skipped.Count > 0, null);
            }, out issue);
        }

        // 寄せられても寄せられなくても子のファイルは退避フォルダへ (消さない)
        MoveToBackup(childPath);
        // issue holds the parse or read error, or the error that TryUpdate reported.
        if (issue != null)
            return $"「{child}」の演出パターンは親へ移せなかったので {BackupDirName} へ移しました ({issue})";

        var result = $"「{child}」の演出パターン {moved} 個を「{parentKey}」へ移しました (元のファイルは {BackupDirName} に残します)";
        if (skipped.Count > 0)
            result += $"。上限 (32 個) のため {string.Join("・", skipped)} は移していません";
        return result;
    }

    /// <summary>
    /// テキストが同じ歌詞の組 (2 曲以上)。各組は親にする順 (LyricsDuplicates.OrderForParent) に並べる。
    /// リンクしている曲は候補にしない。
    /// </summary>
    public List<List<string>> FindDuplicateGroups()
    {
        var songs = new List<KeyValuePair<string, string>>();
        foreach (var key in ListLyricsKeys())
        {
            // Linked songs are left out so that they are never offered as duplicates. Texts that
            // are missing, empty, larger than MaxCompareBytes or unreadable are dropped as well.
            if (Links.IsLinkedSong(key)) continue;
            var text = TryReadForCompare(key);
            if (text != null) songs.Add(new KeyValuePair<string, string>(key, text));
        }

        // Each group's keys are turned into LyricsSetInfo, ordered by OrderForParent and reduced
        // back to keys, so the first key in each group is the suggested parent.
        return LyricsDuplicates.FindGroups(songs)
            .Select(g => LyricsDuplicates.OrderForParent(g.Select(Info).ToList()).Select(i => i.Key).ToList())
            .ToList();
    }

    /// <summary>text と同じテキストの歌詞を持つ曲 (key 自身とリンクしている曲は除く)。照合値で絞ってから全文で比べる。</summary>
    public List<string> FindSameText(string key, string text)
    {
        var same = new List<string>();
        var normalized = LyricsDuplicates.Normalize(text);
        // Text that normalizes to nothing matches no song.
        if (normalized.Length == 0) return same;
        var hash = Fnv(normalized);
        foreach (var other in ListLyricsKeys())
        {
            if (LyricsKeys.Same(other, key) || Links.IsLinkedSong(other)) continue;
            // The cached hashes are compared first, and a file is read only when its hash matches.
            // The full normalized text then confirms the match, because different texts can share
            // a hash.
            if (!TryHashForCompare(other, out var otherHash) || otherHash != hash) continue;
            var otherText = TryReadForCompare(other);
            if (otherText != null && LyricsDuplicates.Normalize(otherText) == normalized) same.Add(other);
        }

        return same;
    }

    /// <summary>比べるために key の歌詞テキストを読む (無い・空・大きすぎる・読めないときは null)。</summary>
    private string? TryReadForCompare(string key)
    {
        try
        {
            var file = new FileInfo(PathFor(key, ".txt"));
            // The same limits as in TryHashForCompare apply, so oversized files are never read for
            // comparison.
            if (!file.Exists || file.Length == 0 || file.Length > MaxCompareBytes) return null;
            return File.ReadAllText(file.FullName, Encoding.UTF8);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>key の歌詞テキストの照合値。ファイルの大きさと更新時刻が同じあいだは覚えた値を返す。</summary>
    private bool TryHashForCompare(string key, out ulong hash)
    {
        hash = 0;
        var path = PathFor(key, ".txt");
        FileInfo file;
        try
        {
            file = new FileInfo(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }

        // Missing, empty and oversized files get no hash, which matches what TryReadForCompare
        // would refuse.
        if (!file.Exists || file.Length == 0 || file.Length > MaxCompareBytes) return false;

        // The lock covers only the dictionary. Reading and hashing run outside it, so two threads
        // may hash the same file, and the later write to the cache wins.
        lock (cacheGate)
        {
            // A cached entry is reused only while both the length and the UTC write time equal
            // what FileInfo reports now. Any edit that changes either one forces a re-read.
            if (hashCache.TryGetValue(path, out var cached) &&
                cached.Length == file.Length && cached.WriteTimeUtc == file.LastWriteTimeUtc)
            {
                hash = cached.Hash;
                return true;
            }
        }

        var text = TryReadForCompare(key);
        if (text == null) return false;
        hash = Fnv(LyricsDuplicates.Normalize(text));
        lock (cacheGate)
        {
            // The length and time stored are the ones seen before the read.
            hashCache[path] = (file.Length, file.LastWriteTimeUtc, hash);
        }

        return true;
    }

    /// <summary>FNV-1a 64 ビット。</summary>
    private static ulong Fnv(string text)
    {
        // This is the standard 64-bit FNV offset basis. Each UTF-16 char is XORed in whole, not
        // byte by byte, so the values differ from a byte-wise FNV over UTF-8.
        ulong hash = 14695981039346656037;
        foreach (var ch in text)
        {
            hash ^= ch;
            // This is the 64-bit FNV prime. The ulong multiplication wraps modulo 2^64.
            hash *= 1099511628211;
        }

        return hash;
    }
}
