/*
 * Keeps all playlists in one in-memory list under a single lock, and stores each one as its own
 * XML file in a Playlists folder under the current settings directory. The id order and the
 * current and default ids are kept in the shared app settings. Load runs once from the
 * constructor: it reads the files, orders them by that stored index, and turns the legacy flat
 * song list into a first playlist when nothing loads. Most mutators change memory and then rewrite
 * the whole playlist file, but volume/repeat edits are only marked pending until a flush. Archive
 * import and export convert between Playlist and PlaylistArchiveEntry lists.
 */
using System.Xml.Serialization;

namespace PribeZa;

/// <summary>
/// プレイリストのメモリ上のマスタ。各 Playlist は Playlists/{id}.xml に XmlSerializer で独立保存します。
/// 全メンバーを単一の lock で守ります。
/// </summary>
public class PlaylistStore
{
    /// <summary>
    /// Set lazily by the Instance getter under instanceLock; CreateIsolated builds instances that
    /// never land here.
    /// </summary>
    private static PlaylistStore instance;
    /// <summary>
    /// Captured once in the constructor from AppSetting.LastLoadFailed. When set, no playlist file
    /// is written or deleted and the settings file is not saved, although in-memory state still
    /// changes.
    /// </summary>
    private readonly bool readOnly;
    /// <summary>
    /// Because the limit is int.MaxValue, CanCreateMore only turns false if the list reaches that
    /// count.
    /// </summary>
    public int MaxPlaylists => int.MaxValue;
    public const int MaxStagingPatternLength = 64;

    /// <summary>楽曲表示名の最大長。</summary>
    public const int MaxSongTitleLength = 100;

    public bool CanCreateMore
    {
        get
        {
            // The lock is a Monitor, which is reentrant, so CreateFrom can call this while it
            // already holds sync.
            lock (sync)
                return playlists.Count < MaxPlaylists;
        }
    }

    /// <summary>
    /// Unlike the readOnly field, this also reads AppSetting.LastLoadFailed live, so it can become
    /// true after construction. The archive paths check this, while the plain save path checks only
    /// readOnly.
    /// </summary>
    public bool IsReadOnly => readOnly || AppSetting.LastLoadFailed;
    public bool CanExport => true;

    /// <summary>深いコピーを返します。id 省略時は current。</summary>
    public Playlist GetSnapshot(string id = null)
    {
        lock (sync)
        {
            // A null id means the current id, without the fall back to the first playlist that
            // Current applies. An unknown id therefore yields null.
            var p = playlists.FirstOrDefault(p => p.Id == (id ?? currentId));
            return p == null ? null : ClonePlaylist(p);
        }
    }

    public IReadOnlyList<Playlist> FindByName(string name)
    {
        lock (sync)
            return playlists.Where(p => p.name == name).Select(ClonePlaylist).ToList();
    }

    private static Playlist ClonePlaylist(Playlist p)
    {
        // The clone is deep: the songs list is copied (its strings are immutable), and every
        // SongEntry and EntryPlan is recreated by CloneEntry and ClonePlan. Callers can edit the
        // result without touching stored state.
        return new Playlist
        {
            Id = p.Id,
            version = p.version,
            name = p.name,
            songs = p.songs.ToList(),
            songSettings = p.songSettings.Select(CloneEntry).ToList(),
            entryPlans = p.entryPlans.Select(ClonePlan).ToList(),
        };
    }

    private void RequireArchiveWrite()
    {
        // Uses IsReadOnly rather than the readOnly field. This guarantees SavePlaylistFileUnlocked
        // will not silently skip the write in the callers that follow.
        if (IsReadOnly)
            throw new InvalidOperationException("設定を読み込めなかったため、プレイリストを取り込めません");
        // The directory passes through LibraryPathSafety.RejectReparseAncestors before any file
        // under it is created or replaced.
        LibraryPathSafety.RejectReparseAncestors(PlaylistsDir);
    }

    /// <summary>
    /// アーカイブ項目から新規プレイリストを作成します。永続状態は保存成功時のみ変更。
    /// </summary>
    public Playlist CreateFrom(string name, IEnumerable<PlaylistArchiveEntry> entries)
    {
        lock (sync)
        {
            RequireArchiveWrite();
            if (!CanCreateMore)
                throw new InvalidOperationException("プレイリスト数の上限に達しています");
            // The id is assigned only after the entries are converted, and the file is written
            // before the list changes. If the save throws, the exception leaves memory and the
            // index untouched.
            var p = FromArchive(name, entries);
            p.Id = NewId();
            // throwOnError makes a failed write abort creation here instead of being only logged.
            SavePlaylistFileUnlocked(p, throwOnError: true);
            playlists.Add(p);
            SaveIndexUnlocked();
            return ClonePlaylist(p);
        }
    }

    /// <summary>
    /// 既存プレイリストの内容をアーカイブ項目で差し替えます。Id と名前は維持し、旧版は _backup に退避します。
    /// </summary>
    public Playlist ReplaceContents(string id, IEnumerable<PlaylistArchiveEntry> entries)
    {
        lock (sync)
        {
            RequireArchiveWrite();
            var idx = playlists.FindIndex(p => p.Id == id);
            if (idx < 0)
                throw new InvalidOperationException("上書き先のプレイリストが見つかりません");
            // Each path this method will write or copy gets its own check first: the main file,
            // the .tmp and .bak siblings, and later the backup folder and each backup being
            // deleted.
            var victim = playlists[idx];
            var file = Path.Combine(PlaylistsDir, id + ".xml");
            LibraryPathSafety.RejectReparseAncestors(file);
            LibraryPathSafety.RejectReparseAncestors(file + ".tmp");
            LibraryPathSafety.RejectReparseAncestors(file + ".bak");

            // Writing the current in-memory version first means the backup copy includes any
            // deferred volume/repeat edits. That is also why its id can leave the pending set.
            SavePlaylistFileUnlocked(victim, throwOnError: true);
            pendingSaveIds.Remove(id);

            // 過去版を _backup に退避（保持 20 件）
            var backupDir = Path.Combine(PlaylistsDir, "_backup");
            LibraryPathSafety.RejectReparseAncestors(backupDir);
            Directory.CreateDirectory(backupDir);
            // The timestamp carries seven fractional-second digits to keep names distinct. With
            // overwrite false, File.Copy throws IOException if the name already exists, and that
            // aborts the replace before the contents change.
            var dest = Path.Combine(backupDir, $"{id}_{DateTime.Now:yyyyMMdd_HHmmss_fffffff}.xml");
            File.Copy(file, dest, overwrite: false);

            // The replacement keeps the old Id and name. Memory is swapped only after its file is
            // saved with throwOnError, so a failed write leaves the old playlist in place while
            // the backup copy remains.
            var replacement = FromArchive(victim.name, entries);
            replacement.Id = victim.Id;
            SavePlaylistFileUnlocked(replacement, throwOnError: true);
            playlists[idx] = replacement;
            // 新しい順に 20 件を超えた古いバックアップを削除
            foreach (var old in Directory.GetFiles(backupDir, "pl_*.xml")
                .OrderByDescending(File.GetLastWriteTimeUtc).Skip(20))
            {
                try
                {
                    LibraryPathSafety.RejectReparseAncestors(old);
                    File.Delete(old);
                }
                catch (IOException ex)
                {
                    AppLog.Warn("Playlist", "backup cleanup failed", ex);
                }
            }
            return ClonePlaylist(replacement);
        }
    }

    /// <summary>Playlist → アーカイブ項目のリスト。</summary>
    public static List<PlaylistArchiveEntry> ToArchive(
        Playlist snapshot, Func<string, PlaylistArchiveSpeedKey> speedKey = null)
    {
        // Produces one entry per song in list order, using the first SongEntry and EntryPlan whose
        // path matches exactly.
        return snapshot.songs.Select(path =>
        {
            // Paths with the "dummy:" prefix become "mc" entries that carry the text after the
            // prefix as Name. For "dummy:Talk", Name is "Talk" and FileName, SpeedKey and
            // Metronome stay null.
            var dummy = path.StartsWith("dummy:", StringComparison.Ordinal);
            var song = snapshot.songSettings.FirstOrDefault(s => s.path == path);
            var plan = snapshot.entryPlans.FirstOrDefault(p => p.path == path);
            return new PlaylistArchiveEntry
            {
                Kind = dummy ? "mc" : "song",
                LocalPath = path,
                Name = dummy ? path["dummy:".Length..] : null,
                FileName = dummy ? null : Path.GetFileName(path),
                Title = plan?.songTitle,
                Settings = song == null
                    ? null
                    : new PlaylistArchiveSettings { Volume = song.volume, Repeat = song.repeat },
                PlannedSec = plan?.plannedSec ?? 0,
                Guide = string.IsNullOrEmpty(plan?.guidePath)
                    ? null
                    : new PlaylistArchiveGuide { LocalPath = plan.guidePath, FileName = Path.GetFileName(plan.guidePath), OffsetSec = plan.guideOffsetSec },
                Source = string.IsNullOrEmpty(plan?.sourceUrl)
                    ? null
                    : new PlaylistArchiveSource { Url = plan.sourceUrl, Title = plan.sourceTitle },
                SpeedKey = dummy ? null : speedKey?.Invoke(path),
                StagingPattern = plan?.stagingPattern,
                Metronome = dummy ? null : PlaylistArchiveMetronome.From(plan?.metronome),
                RowColor = PlaylistRowColor.HasColor(plan?.rowColor) ? PlaylistRowColor.Normalize(plan?.rowColor) : null,
                StartMs = dummy || plan == null || plan.startMs == 0 ? null : plan.startMs,
            };
        }).ToList();
    }

    private static Playlist FromArchive(string name, IEnumerable<PlaylistArchiveEntry> entries)
    {
        // The archive name goes through NormalizeSongTitle, so whitespace is collapsed and the
        // 100-character limit applies to playlist names created here.
        var p = new Playlist { name = NormalizeSongTitle(name) };
        foreach (var e in entries)
        {
            // Duplicate LocalPaths are dropped case-insensitively and the first occurrence wins.
            // The rest of this class compares paths exactly.
            if (p.songs.Contains(e.LocalPath, StringComparer.OrdinalIgnoreCase))
                continue;
            p.songs.Add(e.LocalPath);
            if (e.Settings != null)
                p.songSettings.Add(new Playlist.SongEntry
                {
                    path = e.LocalPath,
                    volume = e.Settings.Volume,
                    repeat = e.Settings.Repeat,
                });
            // An EntryPlan is added for every entry, even an all-default one, whereas UpdatePlan
            // removes empty plans. For "mc" entries, metronome and startMs are forced to their
            // defaults.
            p.entryPlans.Add(new Playlist.EntryPlan
            {
                path = e.LocalPath,
                plannedSec = e.PlannedSec,
                songTitle = e.Title ?? "",
                guidePath = e.Guide?.LocalPath ?? "",
                guideOffsetSec = e.Guide?.OffsetSec ?? 0,
                sourceUrl = e.Source?.Url ?? "",
                sourceTitle = e.Source?.Title ?? "",
                stagingPattern = e.StagingPattern ?? "",
                metronome = e.Kind == "mc" ? null : e.Metronome?.ToSong(),
                rowColor = PlaylistRowColor.Normalize(e.RowColor),
                startMs = e.Kind == "mc" ? 0 : e.StartMs ?? 0,
            });
        }
        return p;
    }

    public static PlaylistStore Instance
    {
        // Creating the singleton runs the constructor, and so Load, while instanceLock is held.
        // Concurrent first callers therefore see one fully loaded instance.
        get { lock (instanceLock) return instance ??= new PlaylistStore(); }
    }

    /// <summary>
    /// Recomputed on every use from AppSetting.CurrentSettingDir rather than cached.
    /// </summary>
    private static string PlaylistsDir => Path.Combine(AppSetting.CurrentSettingDir, "Playlists");

    /// <summary>
    /// Guards playlists, currentId, defaultId and pendingSaveIds; every public member that touches
    /// them takes this lock.
    /// </summary>
    private readonly object sync = new();
    private readonly List<Playlist> playlists = new();
    /// <summary>
    /// Both ids are fixed up by Load, so after construction they name existing playlists. Delete
    /// may later move currentId, and CurrentUnlocked may repair it.
    /// </summary>
    private string currentId = "";
    private string defaultId = "";
    /// <summary>ディスク書き込みを遅延したプレイリスト id。current 切り替え時や FlushPendingSave で書き出す。</summary>
    private readonly HashSet<string> pendingSaveIds = new();

    private PlaylistStore()
    {
        // readOnly must be set before Load, which consults it to skip reading and writing files.
        readOnly = AppSetting.LastLoadFailed;
        Load();
    }

    /// <summary>シングルトンから切り離した独立インスタンスを作る。</summary>
    public static PlaylistStore CreateIsolated() => new();

    /// <summary>
    /// The list is a fresh copy, but its elements are the stored Playlist objects, not clones.
    /// </summary>
    public IReadOnlyList<Playlist> Playlists { get { lock (sync) return playlists.ToList(); } }
    public string CurrentId { get { lock (sync) return currentId; } }
    public string DefaultId { get { lock (sync) return defaultId; } }
    /// <summary>current が指すプレイリスト (存在しない id なら先頭にフォールバック)。</summary>
    public Playlist Current { get { lock (sync) return CurrentUnlocked(); } }

    /// <summary>current を切り替える。対象が存在しないか同じなら何もしない。</summary>
    public void SetCurrent(string id)
    {
        lock (sync)
        {
            // Pending deferred saves are flushed before the switch, so volume/repeat edits are not
            // held across a change of the current playlist.
            if (currentId == id || playlists.All(p => p.Id != id))
                return;
            FlushPendingSaveUnlocked();
            currentId = id;
            SaveIndexUnlocked();
        }
    }

    /// <summary>空のプレイリストを追加して返す。呼び出し側で名前を重複解消してください。</summary>
    public Playlist Create(string name)
    {
        lock (sync)
        {
            // The name is stored as given, without normalization. Save errors are only logged
            // here, so the playlist joins memory and the index even if its file failed to write.
            var p = new Playlist { Id = NewId(), name = name };
            SavePlaylistFileUnlocked(p);
            playlists.Add(p);
            SaveIndexUnlocked();
            return p;
        }
    }

    /// <summary>既存プレイリストを内容込みで複製して返す。</summary>
    public Playlist Duplicate(string sourceId, string newName)
    {
        lock (sync)
        {
            // Returns null for an unknown source. The copy gets a fresh id while the source's
            // lists and entries are cloned, so later edits to either side stay separate.
            var source = playlists.FirstOrDefault(p => p.Id == sourceId);
            if (source == null)
                return null;
            var p = new Playlist
            {
                Id = NewId(),
                name = newName,
                songs = source.songs.ToList(),
                songSettings = source.songSettings.Select(CloneEntry).ToList(),
                entryPlans = source.entryPlans.Select(ClonePlan).ToList(),
            };
            SavePlaylistFileUnlocked(p);
            playlists.Add(p);
            SaveIndexUnlocked();
            return p;
        }
    }

    private static Playlist.SongEntry CloneEntry(Playlist.SongEntry e) =>
        new() { path = e.path, volume = e.volume, repeat = e.repeat };

    /// <summary>
    /// metronome is the only reference-type member that is cloned; the other fields are strings or
    /// numbers.
    /// </summary>
    private static Playlist.EntryPlan ClonePlan(Playlist.EntryPlan e) => new()
    {
        path = e.path,
        plannedSec = e.plannedSec,
        guidePath = e.guidePath,
        guideOffsetSec = e.guideOffsetSec,
        sourceUrl = e.sourceUrl,
        sourceTitle = e.sourceTitle,
        songTitle = e.songTitle,
        metronome = e.metronome?.Clone(),
        stagingPattern = e.stagingPattern,
        rowColor = e.rowColor,
        startMs = e.startMs,
    };

    public void Rename(string id, string newName)
    {
        lock (sync)
        {
            var p = playlists.FirstOrDefault(p => p.Id == id);
            // An unknown id or an unchanged name returns without writing. Only the playlist file
            // is rewritten, because the index holds ids, not names.
            if (p == null || p.name == newName)
                return;
            p.name = newName;
            SavePlaylistFileUnlocked(p);
        }
    }

    /// <summary>削除。デフォルトは削除できず、current が指していた場合は隣に移る。成功時のみ true。</summary>
    public bool Delete(string id)
    {
        lock (sync)
        {
            // The default playlist can never be removed, which keeps at least one playlist in the
            // list for CurrentUnlocked.
            if (id == defaultId)
                return false; // デフォルトは固定
            var idx = playlists.FindIndex(p => p.Id == id);
            if (idx < 0)
                return false;
            playlists.RemoveAt(idx);
            if (!readOnly)
                try { File.Delete(Path.Combine(PlaylistsDir, id + ".xml")); } catch (Exception) { }
            if (currentId == id)
                currentId = playlists[Math.Min(idx, playlists.Count - 1)].Id;
            SaveIndexUnlocked();
            return true;
        }
    }

    /// <summary>current プレイリストの曲リストを差し替え。</summary>
    public void SetCurrentSongs(IEnumerable<string> songs)
    {
        lock (sync)
        {
            var p = CurrentUnlocked();
            p.songs = songs.ToList();
            // Settings and plans whose path is no longer in the new list are pruned, using exact
            // string matching, so they do not outlive their songs.
            p.songSettings.RemoveAll(e => !p.songs.Contains(e.path));
            p.entryPlans.RemoveAll(e => !p.songs.Contains(e.path));
            SavePlaylistFileUnlocked(p);
        }
    }

    /// <summary>current プレイリストに曲を追加する。未所属で追加したら true。</summary>
    public bool AddToCurrentIfAbsent(string path)
    {
        lock (sync)
        {
            var p = CurrentUnlocked();
            // The match is exact, so paths differing only in case are treated as different songs.
            if (p.songs.Contains(path))
                return false;
            p.songs.Add(path);
            SavePlaylistFileUnlocked(p);
            return true;
        }
    }

    /// <summary>
    /// current プレイリストの曲を別プレイリストへコピーする (重複は飛ばす)。行設定/個別設定もコピー先に
    /// 存在しない場合のみコピー。対象が存在しなければ 0。
    /// </summary>
    public int CopySongsTo(string targetId, IEnumerable<string> paths)
    {
        lock (sync)
        {
            // The source is always the current playlist. Paths missing from it are still added to
            // the target, just without settings or a plan.
            var src = CurrentUnlocked();
            var dst = playlists.FirstOrDefault(p => p.Id == targetId);
            if (dst == null)
                return 0;
            var added = 0;
            foreach (var path in paths)
            {
                if (dst.songs.Contains(path))
                    continue;
                dst.songs.Add(path);
                var s = src.songSettings.FirstOrDefault(e => e.path == path);
                // An existing SongEntry or EntryPlan in the target is never overwritten; copies
                // are clones, so the two playlists do not share entry objects.
                if (s != null && dst.songSettings.All(e => e.path != path))
                    dst.songSettings.Add(CloneEntry(s));
                var plan = src.entryPlans.FirstOrDefault(e => e.path == path);
                if (plan != null && dst.entryPlans.All(e => e.path != path))
                    dst.entryPlans.Add(ClonePlan(plan));
                added++;
            }
            // The target file is written once after the loop, and not at all when nothing was
            // added.
            if (added > 0)
                SavePlaylistFileUnlocked(dst);
            return added;
        }
    }

    // --- 個別設定 / 行計画 ---

    public (float volume, bool repeat)? GetSongSettings(string playlistId, string path)
    {
        lock (sync)
        {
            var p = playlists.FirstOrDefault(x => x.Id == playlistId);
            var e = p?.songSettings.FirstOrDefault(x => x.path == path);
            // Null when the playlist or the path's SongEntry is missing.
            return e == null ? null : (e.volume, e.repeat);
        }
    }

    /// <summary>曲リスト順の行設定を返す。</summary>
    public List<PlaylistEntrySnapshot> GetEntries(string playlistId)
    {
        lock (sync)
        {
            var list = new List<PlaylistEntrySnapshot>();
            var p = playlists.FirstOrDefault(x => x.Id == playlistId);
            if (p == null)
                return list;
            foreach (var path in p.songs)
            {
                var plan = p.entryPlans.FirstOrDefault(e => e.path == path);
                // The repeat flag comes from the SongEntry and the rest from the EntryPlan. A song
                // with neither yields zeros and empty strings, and volume is not part of the
                // snapshot.
                var rep = p.songSettings.FirstOrDefault(e => e.path == path)?.repeat ?? false;
                list.Add(new PlaylistEntrySnapshot(
                    path,
                    plan?.plannedSec ?? 0,
                    rep,
                    plan?.guidePath ?? "",
                    plan?.guideOffsetSec ?? 0,
                    plan?.sourceUrl ?? "",
                    plan?.sourceTitle ?? "",
                    plan?.songTitle ?? "",
                    plan?.stagingPattern ?? "",
                    PlaylistRowColor.Normalize(plan?.rowColor),
                    plan?.startMs ?? 0));
            }
            return list;
        }
    }

    /// <summary>path を含むプレイリストの id を、優先 id から順に探して返す。</summary>
    public string FindPlaylistContaining(string path, params string[] preferredIds)
    {
        if (string.IsNullOrEmpty(path))
            return null;
        lock (sync)
        {
            // Preferred ids are tried in the order given, skipping empty ones. After that,
            // playlists are searched in stored order and the first one containing the path wins.
            foreach (var id in preferredIds)
            {
                if (string.IsNullOrEmpty(id))
                    continue;
                var p = playlists.FirstOrDefault(x => x.Id == id);
                if (p != null && p.songs.Contains(path))
                    return p.Id;
            }
            foreach (var p in playlists)
                if (p.songs.Contains(path))
                    return p.Id;
        }
        return null;
    }

    public string GetName(string playlistId) { lock (sync) return playlists.FirstOrDefault(p => p.Id == playlistId)?.name ?? ""; }
    public int GetPlannedSec(string playlistId, string path)
    {
        lock (sync) return playlists.FirstOrDefault(p => p.Id == playlistId)?.entryPlans.FirstOrDefault(e => e.path == path)?.plannedSec ?? 0;
    }
    public void SetPlannedSec(string playlistId, string path, int sec) =>
        UpdatePlan(playlistId, path, e => e.plannedSec = Math.Max(0, sec));
    public void SetGuidePath(string playlistId, string path, string guidePath) =>
        UpdatePlan(playlistId, path, e =>
        {
            e.guidePath = guidePath ?? "";
            // Clearing the guide path also resets its offset, so no orphan offset stays behind to
            // keep the plan non-empty.
            if (e.guidePath.Length == 0)
                e.guideOffsetSec = 0;
        });
    public void SetGuideOffsetSec(string playlistId, string path, double seconds) =>
        UpdatePlan(playlistId, path, e => e.guideOffsetSec = seconds);

    public void SetSourceUrl(string playlistId, string path, string url) =>
        UpdatePlan(playlistId, path, e =>
        {
            var normalized = url?.Trim() ?? "";
            // The URL is trimmed before comparing. Any real change clears the cached sourceTitle,
            // while re-entering the same URL with extra spaces keeps it.
            if (normalized != e.sourceUrl)
                e.sourceTitle = "";
            e.sourceUrl = normalized;
        });
    public void SetSourceTitle(string playlistId, string path, string title) =>
        UpdatePlan(playlistId, path, e => e.sourceTitle = title ?? "");
    public void SetSongTitle(string playlistId, string path, string title) =>
        UpdatePlan(playlistId, path, e => e.songTitle = NormalizeSongTitle(title));
    public void SetStagingPattern(string playlistId, string path, string patternId) =>
        UpdatePlan(playlistId, path, e => e.stagingPattern = NormalizeStagingPattern(patternId));
    public void SetRowColor(string playlistId, string path, string color) =>
        UpdatePlan(playlistId, path, e => e.rowColor = PlaylistRowColor.Normalize(color));

    /// <summary>曲行のスタート位置(ms)。±24 時間にクランプして保存する。</summary>
    public void SetStartMs(string playlistId, string path, int startMs) =>
        UpdatePlan(playlistId, path, e => e.startMs = Math.Clamp(startMs, -86_400_000, 86_400_000));

    public string GetStagingPattern(string playlistId, string path)
    {
        lock (sync)
            return playlists.FirstOrDefault(x => x.Id == playlistId)?.entryPlans.FirstOrDefault(e => e.path == path)?.stagingPattern ?? "";
    }

    public static string NormalizeStagingPattern(string patternId)
    {
        if (string.IsNullOrWhiteSpace(patternId))
            return "";
        var value = patternId.Trim();
        // Over-long or control-containing values are rejected as a whole rather than truncated. A
        // 65-character id returns "".
        if (value.Length > MaxStagingPatternLength || value.Any(char.IsControl))
            return "";
        return value;
    }

    public static string NormalizeSongTitle(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return "";
        var sb = new System.Text.StringBuilder(title.Length);
        var lastWasSpace = false;
        foreach (var ch in title)
        {
            // Control characters count as whitespace, and each run collapses to one space. For
            // example, "  A\t\tB \n" becomes " A B " and then "A B" after Trim.
            var isSpace = char.IsWhiteSpace(ch) || char.IsControl(ch);
            if (isSpace)
            {
                if (!lastWasSpace)
                    sb.Append(' ');
            }
            else
            {
                sb.Append(ch);
            }
            lastWasSpace = isSpace;
        }
        var result = sb.ToString().Trim();
        // Cutting at MaxSongTitleLength can leave a trailing space, which TrimEnd removes, so the
        // result may be shorter than 100.
        return result.Length <= MaxSongTitleLength
            ? result
            : result[..MaxSongTitleLength].TrimEnd();
    }

    public string ResolveSongTitle(string playlistId, string path)
    {
        if (string.IsNullOrEmpty(path))
            return "";
        lock (sync)
        {
            // A null playlistId means the current playlist, with CurrentUnlocked's fallback. An
            // unknown non-null id yields "".
            var playlist = playlistId != null
                ? playlists.FirstOrDefault(x => x.Id == playlistId)
                : CurrentUnlocked();
            return playlist?.entryPlans.FirstOrDefault(e => e.path == path)?.songTitle ?? "";
        }
    }

    public PlaylistEntrySnapshot GetPlan(string playlistId, string path)
    {
        lock (sync)
        {
            var p = playlists.FirstOrDefault(x => x.Id == playlistId);
            var e = p?.entryPlans.FirstOrDefault(x => x.path == path);
            // Always returns a snapshot, filled with defaults when the playlist or plan is
            // missing. The repeat flag is always false because only the EntryPlan is read.
            return new PlaylistEntrySnapshot(
                path,
                e?.plannedSec ?? 0,
                false,
                e?.guidePath ?? "",
                e?.guideOffsetSec ?? 0,
                e?.sourceUrl ?? "",
                e?.sourceTitle ?? "",
                e?.songTitle ?? "",
                e?.stagingPattern ?? "",
                PlaylistRowColor.Normalize(e?.rowColor),
                e?.startMs ?? 0);
        }
    }

    public string GetGuidePath(string playlistId, string path)
    {
        lock (sync)
            return playlists.FirstOrDefault(x => x.Id == playlistId)?.entryPlans.FirstOrDefault(e => e.path == path)?.guidePath ?? "";
    }

    private void UpdatePlan(string playlistId, string path, Action<Playlist.EntryPlan> apply)
    {
        lock (sync)
        {
            var p = playlists.FirstOrDefault(x => x.Id == playlistId);
            // Edits for unknown playlists, or paths not in the song list, are ignored, so plans
            // can only exist for listed songs.
            if (p == null || !p.songs.Contains(path))
                return;
            var plan = p.entryPlans.FirstOrDefault(e => e.path == path);
            if (plan == null)
            {
                plan = new Playlist.EntryPlan { path = path };
                p.entryPlans.Add(plan);
            }
            // The plan is created on demand and removed again if the edit leaves it all-default.
            // Stored plans thus only hold non-default data, and the file is rewritten even when
            // nothing changed.
            apply(plan);
            if (IsEmptyPlan(plan))
                p.entryPlans.Remove(plan);
            SavePlaylistFileUnlocked(p);
        }
    }

    private static bool IsEmptyPlan(Playlist.EntryPlan e) =>
        e.plannedSec <= 0 && string.IsNullOrEmpty(e.guidePath) && e.guideOffsetSec == 0 && string.IsNullOrEmpty(e.sourceUrl) && string.IsNullOrEmpty(e.sourceTitle) && string.IsNullOrEmpty(e.songTitle) && string.IsNullOrEmpty(e.stagingPattern) && e.metronome == null && string.IsNullOrEmpty(e.rowColor) && e.startMs == 0;

    public SongMetronome GetMetronome(string playlistId, string path)
    {
        lock (sync)
            return playlists.FirstOrDefault(x => x.Id == playlistId)?.entryPlans.FirstOrDefault(e => e.path == path)?.metronome?.Normalized();
    }

    public void SetMetronome(string playlistId, string path, SongMetronome metronome) =>
        UpdatePlan(playlistId, path, e => e.metronome = metronome?.Normalized());

    /// <summary>リピート設定を保存します。個別設定が無ければ volumeIfNew で作成します。</summary>
    public void SetSongRepeat(string playlistId, string path, bool repeat, float volumeIfNew)
    {
        lock (sync)
        {
            var p = playlists.FirstOrDefault(x => x.Id == playlistId);
            if (p == null || !p.songs.Contains(path))
                return;
            var e = p.songSettings.FirstOrDefault(x => x.path == path);
            if (e == null)
            {
                // Volume is clamped to 0..2 only when a new entry is created; an existing entry
                // keeps its volume. The file is written immediately, unlike
                // SetSongSettingsDeferred.
                e = new Playlist.SongEntry { path = path, volume = Math.Clamp(volumeIfNew, 0f, 2f) };
                p.songSettings.Add(e);
            }
            e.repeat = repeat;
            SavePlaylistFileUnlocked(p);
        }
    }

    /// <summary>
    /// 音量/リピートを更新し、ファイル保存は FlushPendingSave (または current 切り替え) まで遅延します。
    /// </summary>
    public void SetSongSettingsDeferred(string playlistId, string path, float volume, bool repeat)
    {
        lock (sync)
        {
            var p = playlists.FirstOrDefault(x => x.Id == playlistId);
            if (p == null || !p.songs.Contains(path))
                return;
            var e = p.songSettings.FirstOrDefault(x => x.path == path);
            if (e == null)
            {
                e = new Playlist.SongEntry { path = path };
                p.songSettings.Add(e);
            }
            e.volume = Math.Clamp(volume, 0f, 2f);
            e.repeat = repeat;
            // Only the id is recorded. Any later immediate save of this playlist also writes these
            // values, since saves serialize the whole object.
            pendingSaveIds.Add(p.Id);
        }
    }

    /// <summary>保存を遅延していたプレイリストファイルをディスクへ書き出します。</summary>
    public void FlushPendingSave()
    {
        lock (sync)
            FlushPendingSaveUnlocked();
    }

    private void FlushPendingSaveUnlocked()
    {
        // Ids whose playlist has since been deleted are skipped. The set is cleared even if a save
        // failed, because save errors are only logged here.
        foreach (var id in pendingSaveIds)
        {
            var p = playlists.FirstOrDefault(x => x.Id == id);
            if (p != null)
                SavePlaylistFileUnlocked(p);
        }
        pendingSaveIds.Clear();
    }

    /// <summary>baseName と重複するなら baseName (2)、(3)… を返す。</summary>
    public string UniquifyName(string baseName)
    {
        lock (sync)
        {
            // Names compare exactly. If "Set" and "Set (2)" exist, the loop tries n = 2 and then
            // returns "Set (3)"; it always ends because the list is finite.
            if (playlists.All(p => p.name != baseName))
                return baseName;
            for (var n = 2; ; n++)
            {
                var candidate = $"{baseName} ({n})";
                if (playlists.All(p => p.name != candidate))
                    return candidate;
            }
        }
    }

    /// <summary>新しく作ると重複する名前なら、区別して表示される名前 (baseName (2) など)。重複しなければ ""。</summary>
    public string SuffixAfterCopy(string baseName)
    {
        var unique = UniquifyName(baseName);
        // Returns "" when baseName is free; otherwise it returns the full suffixed name, not just
        // the suffix.
        return unique == baseName ? "" : unique;
    }

    /// <summary>
    /// 曲削除の直前に呼び、current プレイリストの状態を記録します。
    /// 元に戻す時に RestoreRemoval へ渡します。
    /// </summary>
    public RemovalSnapshot CaptureBeforeRemoval(IEnumerable<string> paths)
    {
        lock (sync)
        {
            var p = CurrentUnlocked();
            // The given paths are recorded even if they are not in the playlist, and the songs
            // list and matching entries are copied so later edits cannot change the snapshot.
            var removed = new HashSet<string>(paths);
            return new RemovalSnapshot
            {
                PlaylistId = p.Id,
                SongsBefore = p.songs.ToList(),
                RemovedPaths = removed,
                Settings = p.songSettings.Where(e => removed.Contains(e.path)).Select(CloneEntry).ToList(),
                Plans = p.entryPlans.Where(e => removed.Contains(e.path)).Select(ClonePlan).ToList(),
            };
        }
    }

    /// <summary>
    /// 元に戻す: 削除した曲をプレイリスト内の元位置へ戻し (スナップショット以後に追加された曲は末尾)、
    /// 一緒に消えた個別設定と行計画も復元。プレイリストが無ければ false。
    /// </summary>
    public bool RestoreRemoval(RemovalSnapshot snapshot)
    {
        lock (sync)
        {
            var p = playlists.FirstOrDefault(x => x.Id == snapshot.PlaylistId);
            if (p == null)
                return false;
            // Two passes rebuild the list: first the old order, keeping songs still present or
            // named as removed, then any songs added since. For example, with before A,B,C,D,
            // removed B,D and now A,C,E, the result is A,B,C,D,E. Songs dropped for other reasons
            // since the capture stay dropped.
            var present = new HashSet<string>(p.songs);
            var merged = new List<string>(snapshot.SongsBefore.Count + p.songs.Count);
            foreach (var s in snapshot.SongsBefore)
                if ((present.Contains(s) || snapshot.RemovedPaths.Contains(s)) && !merged.Contains(s))
                    merged.Add(s);
            foreach (var s in p.songs)
                if (!merged.Contains(s))
                    merged.Add(s);
            p.songs = merged;

            // Settings and plans are restored only where the path has none now, so edits made
            // after the removal win.
            foreach (var e in snapshot.Settings)
                if (p.songSettings.All(x => x.path != e.path))
                    p.songSettings.Add(CloneEntry(e));
            foreach (var e in snapshot.Plans)
                if (p.entryPlans.All(x => x.path != e.path))
                    p.entryPlans.Add(ClonePlan(e));
            SavePlaylistFileUnlocked(p);
            return true;
        }
    }

    public sealed class RemovalSnapshot
    {
        public string PlaylistId = "";
        public List<string> SongsBefore = new();
        public HashSet<string> RemovedPaths = new();
        public List<Playlist.SongEntry> Settings = new();
        public List<Playlist.EntryPlan> Plans = new();
    }

    private Playlist CurrentUnlocked()
    {
        // If currentId no longer matches, this falls back to the first playlist and quietly
        // updates currentId without writing the index. It requires a non-empty list.
        var c = playlists.FirstOrDefault(x => x.Id == currentId);
        if (c == null)
        {
            c = playlists[0];
            currentId = c.Id;
        }
        return c;
    }

    private static string NewId() =>
        $"pl_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}";

    // --- 読み込み / 保存 ---

    private void Load()
    {
        var setting = AppSetting.Instance.playListSetting;
        var onDisk = new Dictionary<string, Playlist>();
        // In read-only mode no files are read, so the list stays empty and the migration branch
        // below runs with all writes skipped.
        if (!readOnly)
            try
            {
                Directory.CreateDirectory(PlaylistsDir);
                // Files are read in file-name order. Exceptions here are swallowed, so an error
                // part way through keeps only what loaded before it.
                foreach (var file in Directory.GetFiles(PlaylistsDir, "*.xml").OrderBy(f => f))
                {
                    var p = LoadPlaylistFile(file);
                    if (p != null)
                        onDisk[p.Id] = p;
                }
            }
            catch (Exception) { }

        // Index ids with no loaded file are dropped. Loaded files missing from the index are
        // appended after the indexed ones.
        foreach (var id in setting.playlistOrder) // インデックス順に並べ、インデックス未記録の孤児は後ろに付ける
            if (onDisk.Remove(id, out var p))
                playlists.Add(p);
        playlists.AddRange(onDisk.Values);

        if (playlists.Count == 0)
        {
            // 初回移行: 設定の旧フラットな曲リストを 1 つのプレイリストにし、そのデフォルトにします。
            var p = new Playlist { Id = NewId(), name = "プレイリスト1", songs = setting.songs.ToList() };
            SavePlaylistFileUnlocked(p);
            playlists.Add(p);
            setting.songs.Clear();
            defaultId = currentId = p.Id;
            SaveIndexUnlocked();
        }
        else
        {
            var legacyCleared = setting.songs.Count > 0;
            setting.songs.Clear();
            // A stored default that no longer exists falls back to the first playlist, and an
            // invalid current falls back to the default.
            defaultId = playlists.Any(p => p.Id == setting.defaultPlaylistId) ? setting.defaultPlaylistId : playlists[0].Id;
            currentId = playlists.Any(p => p.Id == setting.currentPlaylistId)
                ? setting.currentPlaylistId : defaultId;
            // The index is rewritten only when it differs from the normalized state or legacy
            // songs were cleared, so an unchanged start does not save settings.
            if (legacyCleared || !setting.playlistOrder.SequenceEqual(playlists.Select(p => p.Id))
                || setting.defaultPlaylistId != defaultId || setting.currentPlaylistId != currentId)
                SaveIndexUnlocked(); // 正規化した結果を保存
        }
    }

    private static Playlist LoadPlaylistFile(string file)
    {
        // 1 個のファイルが壊れていても、起動全体を落とさずそのプレイリストだけスキップ
        var id = Path.GetFileNameWithoutExtension(file);
        if (TryDeserializePlaylist(file, out var playlist, out var error))
        {
            // The file name, not the serialized Id, becomes the playlist id.
            playlist.Id = id;
            return playlist;
        }

        // 本体が破損していても、バックアップがあれば復旧する。
        // 壊れた本体は診断用に残し、バックアップで本体を戻します。
        var backup = AtomicFile.BackupPathFor(file);
        // The backup is used only if it exists and deserializes. Otherwise the playlist is skipped
        // with a warning.
        if (File.Exists(backup) && TryDeserializePlaylist(backup, out var restored, out _))
        {
            AppLog.Warn("Playlist", $"restored from backup: {backup} (main: {error})");
            try
            {
                // Copying the broken file aside comes before overwriting it. If either copy fails,
                // the failure is logged and the restored playlist is still returned.
                File.Copy(file, file + $".broken-{DateTime.Now:yyyyMMddHHmmss}", overwrite: false);
                File.Copy(backup, file, overwrite: true);
            }
            catch (Exception ex) { AppLog.Warn("Playlist", "restoring main file from backup failed: " + file, ex); }
            restored.Id = id;
            return restored;
        }

        AppLog.Warn("Playlist", "load failed: " + file + ": " + error);
        return null;
    }

    private static bool TryDeserializePlaylist(string file, out Playlist playlist, out string error)
    {
        try
        {
            var serializer = new XmlSerializer(typeof(Playlist));
            // The reader starts as UTF-8 without BOM, but StreamReader still honours a byte-order
            // mark by default.
            using var stream = new StreamReader(file, new System.Text.UTF8Encoding(false));
            playlist = serializer.Deserialize(stream) as Playlist;
            // A null result is reported as "empty document"; any exception is turned into its
            // message and false.
            error = playlist == null ? "empty document" : null;
            return playlist != null;
        }
        catch (Exception ex)
        {
            playlist = null;
            error = ex.Message;
            return false;
        }
    }

    private void SavePlaylistFileUnlocked(Playlist p, bool throwOnError = false)
    {
        // Only the constructor-time flag is checked, so writes continue if
        // AppSetting.LastLoadFailed changes later. The archive methods check that separately.
        if (readOnly)
            return;
        try
        {
            Directory.CreateDirectory(PlaylistsDir);
            var serializer = new XmlSerializer(typeof(Playlist));
            // メモリにシリアライズしてから原子的にファイルへ書き込む
            using var ms = new MemoryStream();
            // Serializing into memory first means a serialization error throws before the target
            // file is touched. leaveOpen keeps ms usable after the writer is disposed.
            using (var writer = new StreamWriter(ms, new System.Text.UTF8Encoding(false), 16384, leaveOpen: true))
                serializer.Serialize(writer, p);
            AtomicFile.Write(Path.Combine(PlaylistsDir, p.Id + ".xml"),
                s => ms.WriteTo(s), true);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Playlist", "save failed: " + p.Id, ex);
            // A bare throw rethrows the original exception with its stack, for the archive callers
            // that pass throwOnError.
            if (throwOnError)
                throw;
        }
    }

    private void SaveIndexUnlocked()
    {
        var setting = AppSetting.Instance.playListSetting;
        // The shared settings object is updated even when readOnly, so in-memory settings match
        // the store. Only the disk save is skipped, and its errors are swallowed.
        setting.playlistOrder = playlists.Select(p => p.Id).ToList();
        setting.currentPlaylistId = currentId;
        setting.defaultPlaylistId = defaultId;
        if (readOnly)
            return;
        try { AppSetting.Instance.Save(); } catch (Exception) { }
    }

    /// <summary>
    /// Returns a copy, or an empty list for an unknown id.
    /// </summary>
    public List<string> GetSongs(string playlistId) { lock (sync) return playlists.FirstOrDefault(p => p.Id == playlistId)?.songs.ToList() ?? new(); }
    /// <summary>自分以外のプレイリストに path が残るか。</summary>
    public bool IsUsedByOtherPlaylist(string path, string exceptPlaylistId)
    {
        if (string.IsNullOrEmpty(path)) return false;
        lock (sync)
            return playlists.Any(p => p.Id != exceptPlaylistId && p.songs.Contains(path));
    }

    /// <summary>songs の一致するパスを置き換え、変更があれば保存する。適用した変更を返す（空可）。</summary>
    public List<PlaylistRelinkCandidate> ReplaceSongPaths(string playlistId,
        IEnumerable<PlaylistRelinkCandidate> changes)
    {
        var applied = new List<PlaylistRelinkCandidate>();
        if (changes == null) return applied;
        lock (sync)
        {
            // 設定の読み込みに失敗している間は変更しない
            if (readOnly || AppSetting.LastLoadFailed) return applied;
            var pl = playlists.FirstOrDefault(x => x.Id == playlistId);
            if (pl == null) return applied;
            foreach (var change in changes)
            {
                // Changes run in order against the evolving list. A→B then B→C therefore ends at
                // C, while a swap A↔B is skipped because the new path already exists.
                if (string.IsNullOrEmpty(change.OldPath) || string.IsNullOrEmpty(change.NewPath)
                    || change.OldPath == change.NewPath)
                    continue;
                var oldIndex = pl.songs.IndexOf(change.OldPath);
                if (oldIndex < 0 || pl.songs.Contains(change.NewPath))
                    continue; // 旧パスが無いか、新パスが既にある場合はスキップ
                // The path is replaced in place, so the song keeps its position.
                pl.songs[oldIndex] = change.NewPath;

                var hasNewSetting = pl.songSettings.Any(e => e.path == change.NewPath);
                // If the new path already has a SongEntry, every old-path entry is dropped.
                // Otherwise the first is renamed and the rest dropped, leaving one entry per path.
                foreach (var entry in pl.songSettings.Where(e => e.path == change.OldPath).ToList())
                {
                    if (hasNewSetting)
                        pl.songSettings.Remove(entry); // 重複分を削除（1件を保持）
                    else
                    {
                        entry.path = change.NewPath;
                        hasNewSetting = true;
                    }
                }

                var hasNewPlan = pl.entryPlans.Any(e => e.path == change.NewPath);
                // Plans follow the same rule as settings: keep an existing new-path plan,
                // otherwise rename the first old one.
                foreach (var plan in pl.entryPlans.Where(e => e.path == change.OldPath).ToList())
                {
                    if (hasNewPlan)
                        pl.entryPlans.Remove(plan);
                    else
                    {
                        plan.path = change.NewPath;
                        hasNewPlan = true;
                    }
                }

                applied.Add(change);
            }

            if (applied.Count > 0)
                SavePlaylistFileUnlocked(pl);
        }

        return applied;
    }

    /// <summary>
    /// A separate static lock lets the Instance getter run without waiting on an instance's sync
    /// lock.
    /// </summary>
    private static readonly object instanceLock = new();
}
