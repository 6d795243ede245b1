/*
 * Keeps a table of songs that borrow another song's lyrics (song key to lyrics key and time
 * offset), plus song pairs marked not to propose, stored as indented camel-case JSON. Each query
 * and edit takes the lock and first calls ReloadIfChangedLocked, which compares the file's length
 * and last write time with the stamp and rebuilds the in-memory lists when they differ. Edits go
 * through TryEdit, which runs a delegate on copies, writes the result atomically, and only after a
 * successful write swaps the copies in and re-stamps. That way its own write is not read back.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeZa;

/// <summary>
/// The table of songs that sing another song's lyrics (lyrics\_links.json): song key -> lyrics key
/// and offset, plus the song pairs the user said not to propose again. Rereads the file when it
/// changed on disk; writes through AtomicFile. A file it cannot read is never overwritten.
/// </summary>
internal sealed class LyricsLinkStore
{
    public const string FileName = "_links.json";
    private const int Version = 1;

    public LyricsLinkStore(string dir)
    {
        FilePath = Path.Combine(dir, FileName);
    }

    public string FilePath { get; }

    /// <summary>
    /// Reloads first, so callers see the state of the file as it is on disk now.
    /// </summary>
    public LyricsLinkFileState State { get { lock (gate) { ReloadIfChangedLocked(); return state; } } }

    public string? Problem { get { lock (gate) { ReloadIfChangedLocked(); return problem; } } }

    /// <summary>Missing or loaded: the table may be written.</summary>
    public bool CanWrite
    {
        get { lock (gate) { ReloadIfChangedLocked(); return state is LyricsLinkFileState.Missing or LyricsLinkFileState.Loaded; } }
    }

    /// <summary>songKey's lyrics. One hop only: a target that is itself linked is used as it is.</summary>
    public LyricsResolution Resolve(string songKey)
    {
        lock (gate)
        {
            ReloadIfChangedLocked();
            var link = FindLocked(songKey);
            if (link == null) return LyricsResolution.Unlinked(songKey);
            // The final flag is true when link.Lyrics is itself a linked song; that second link is
            // not applied here.
            return new LyricsResolution(songKey, link.Lyrics, link.Offset, true, FindLocked(link.Lyrics) != null);
        }
    }

    /// <summary>Where linking to lyricsKey (at offset) really lands: a linked key is followed one hop.</summary>
    public (string lyricsKey, double offset) ResolveTarget(string lyricsKey, double offset)
    {
        lock (gate)
        {
            ReloadIfChangedLocked();
            var link = FindLocked(lyricsKey);
            // Offsets add up. Linking to B at 2.0 when B sings C at 1.5 yields (C,
            // Normalize(3.5)).
            return link == null
                ? (lyricsKey, LyricsTimeline.Normalize(offset))
                : (link.Lyrics, LyricsTimeline.Normalize(offset + link.Offset));
        }
    }

    public bool IsLinkedSong(string key)
    {
        lock (gate) { ReloadIfChangedLocked(); return FindLocked(key) != null; }
    }

    public List<string> SongsLinkedTo(string lyricsKey)
    {
        lock (gate)
        {
            ReloadIfChangedLocked();
            return links.Where(l => LyricsKeys.Same(l.Lyrics, lyricsKey)).Select(l => l.Song).ToList();
        }
    }

    /// <summary>How many songs sing lyricsKey's lyrics: its own song and the songs linked to it.</summary>
    public int ShareCount(string lyricsKey) => 1 + SongsLinkedTo(lyricsKey).Count;

    public bool IsIgnored(string a, string b)
    {
        lock (gate)
        {
            ReloadIfChangedLocked();
            // Pairs are unordered: asking about (a, b) also matches a stored [b, a].
            return ignored.Any(p => (LyricsKeys.Same(p[0], a) && LyricsKeys.Same(p[1], b))
                                    || (LyricsKeys.Same(p[0], b) && LyricsKeys.Same(p[1], a)));
        }
    }

    public bool TrySetLink(string songKey, string lyricsKey, double offset, out string? error) =>
        TrySetLinks(new[] { (songKey, lyricsKey, offset) }, out error);

    /// <summary>Sets every link in one write; none is set when one is refused.</summary>
    public bool TrySetLinks(IEnumerable<(string Song, string Lyrics, double Offset)> entries, out string? error)
    {
        return TryEdit(list =>
        {
            // Entries are applied in order to the same list, so a later entry sees the links set
            // by earlier ones.
            foreach (var (song, lyrics, offset) in entries)
            {
                // Chains are flattened: a link always names lyrics that are not themselves linked.
                var target = list.links.FirstOrDefault(l => LyricsKeys.Same(l.Song, lyrics));
                // Example: setting A to B at 1 while B already sings C at 2 stores A to C at
                // Normalize(3).
                var lyricsKey = target?.Lyrics ?? lyrics;
                var total = LyricsTimeline.Normalize(offset + (target?.Offset ?? 0d));
                // Returning a message aborts the whole TryEdit, so entries processed earlier in
                // this call are not written either.
                if (LyricsKeys.Same(song, lyricsKey)) return $"「{song}」を自分自身の歌詞へはリンクできません";
                // Dropping A's old link keeps at most one link per song.
                list.links.RemoveAll(l => LyricsKeys.Same(l.Song, song));
                // Songs that sang song's lyrics follow them to the new target.
                for (int i = 0; i < list.links.Count; i++)
                    if (LyricsKeys.Same(list.links[i].Lyrics, song))
                        list.links[i] = list.links[i] with { Lyrics = lyricsKey, Offset = LyricsTimeline.Normalize(list.links[i].Offset + total) };
                // Continuing the example, a D that sang A's lyrics at 0.5 has just been re-pointed
                // to C at Normalize(3.5).
                list.links.Add(new LyricsLink(song, lyricsKey, total));
            }
            return null;
        }, out error);
    }

    /// <summary>
    /// A song with no link still leads to a write and a true result.
    /// </summary>
    public bool TryRemoveLink(string songKey, out string? error) =>
        TryEdit(list => { list.links.RemoveAll(l => LyricsKeys.Same(l.Song, songKey)); return null; }, out error);

    public bool TrySetOffset(string songKey, double offset, out string? error)
    {
        return TryEdit(list =>
        {
            var i = list.links.FindIndex(l => LyricsKeys.Same(l.Song, songKey));
            // Refusing here skips the write, so the file stays untouched.
            if (i < 0) return $"「{songKey}」はリンクしていません";
            // Replaces the stored offset as given; unlike TrySetLinks it adds nothing from a
            // target's link.
            list.links[i] = list.links[i] with { Offset = LyricsTimeline.Normalize(offset) };
            return null;
        }, out error);
    }

    public bool TryAddIgnored(IEnumerable<(string, string)> pairs, out string? error)
    {
        return TryEdit(list =>
        {
            // Because list.ignored grows inside the loop, duplicates within pairs are skipped as
            // well as pairs already stored.
            foreach (var (a, b) in pairs)
                if (!list.ignored.Any(p => (LyricsKeys.Same(p[0], a) && LyricsKeys.Same(p[1], b))
                                          || (LyricsKeys.Same(p[0], b) && LyricsKeys.Same(p[1], a))))
                    list.ignored.Add(new[] { a, b });
            return null;
        }, out error);
    }

    private bool TryEdit(Func<(List<LyricsLink> links, List<string[]> ignored), string?> edit, out string? error)
    {
        lock (gate)
        {
            ReloadIfChangedLocked();
            // Unreadable, TooLarge, Corrupt and NewerVersion all block writing, so a file this
            // code could not read is never replaced.
            if (state is not (LyricsLinkFileState.Missing or LyricsLinkFileState.Loaded))
            {
                error = $"歌詞のリンクの表 ({FileName}) を読めないので書き換えません ({problem})";
                return false;
            }
            // Works on copies, so a refused edit or a failed write leaves links and ignored as
            // they were.
            var nextLinks = new List<LyricsLink>(links);
            var nextIgnored = new List<string[]>(ignored);
            error = edit((nextLinks, nextIgnored));
            if (error != null) return false;
            var file = new LinksFile
            {
                Version = Version,
                Links = nextLinks.Select(l => new LinkEntry { Song = l.Song, Lyrics = l.Lyrics, Offset = l.Offset }).ToList(),
                Ignored = nextIgnored,
            };
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(file, JsonOptions), new UTF8Encoding(false), true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                error = $"歌詞のリンクの表を書けませんでした ({e.Message})";
                return false;
            }
            // Swapped in only after the write succeeded.
            links = nextLinks;
            ignored = nextIgnored;
            state = LyricsLinkFileState.Loaded;
            problem = null;
            // Records the new length and time so the next ReloadIfChangedLocked does not reread
            // the file just written.
            Stamp();
            return true;
        }
    }

    /// <summary>
    /// A null or empty key matches nothing.
    /// </summary>
    private LyricsLink? FindLocked(string key) =>
        string.IsNullOrEmpty(key) ? null : links.FirstOrDefault(l => LyricsKeys.Same(l.Song, key));

    private void ReloadIfChangedLocked()
    {
        FileInfo fi;
        try { fi = new FileInfo(FilePath); fi.Refresh(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { Set(LyricsLinkFileState.Unreadable, e.Message); return; }
        // A length of -1 stands for a missing file.
        var length = fi.Exists ? fi.Length : -1;
        var write = fi.Exists ? fi.LastWriteTimeUtc : default;
        // The Unreadable state is excluded from the shortcut, so every later access retries
        // reading.
        if (loaded && length == stampLength && write == stampWriteUtc && state != LyricsLinkFileState.Unreadable) return;
        loaded = true;
        stampLength = length;
        stampWriteUtc = write;
        // The lists are cleared before any check, so each failing state leaves an empty table.
        links = new List<LyricsLink>();
        ignored = new List<string[]>();
        if (!fi.Exists) { Set(LyricsLinkFileState.Missing, null); return; }
        // Limit is 1,048,576 bytes; a 2,097,152-byte file is reported as 2048KB.
        if (fi.Length > 1024 * 1024) { Set(LyricsLinkFileState.TooLarge, $"{fi.Length / 1024}KB あり、上限 1024KB を超えています"); return; }
        LinksFile? file;
        try { file = JsonSerializer.Deserialize<LinksFile>(File.ReadAllBytes(FilePath), JsonOptions); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Set(LyricsLinkFileState.Unreadable, e.Message); return; }
        catch (JsonException e)
        { Set(LyricsLinkFileState.Corrupt, e.Message); return; }
        if (file == null) { Set(LyricsLinkFileState.Corrupt, "中身がありません"); return; }
        // Only a version above 1 is refused; older or equal versions are read.
        if (file.Version > Version) { Set(LyricsLinkFileState.NewerVersion, $"新しい版 ({file.Version}) の表です"); return; }
        // Entries with a blank song or lyrics key are dropped, and offsets are normalized on the
        // way in.
        foreach (var l in file.Links ?? new List<LinkEntry>())
            if (!string.IsNullOrWhiteSpace(l.Song) && !string.IsNullOrWhiteSpace(l.Lyrics))
                links.Add(new LyricsLink(l.Song, l.Lyrics, LyricsTimeline.Normalize(l.Offset)));
        foreach (var p in file.Ignored ?? new List<string[]>())
            if (p is { Length: 2 } && p[0] != null && p[1] != null) ignored.Add(p);
        Set(LyricsLinkFileState.Loaded, null);
    }

    private void Set(LyricsLinkFileState newState, string? reason)
    {
        // Logs only when the state or reason changes, so a bad file reread on every call warns
        // once; Missing passes no reason and never logs.
        if (reason != null && (state != newState || problem != reason))
            AppLog.Warn("Lyrics", $"歌詞のリンクの表 ({FilePath}) を使わずに開きます: {reason}");
        state = newState;
        problem = reason;
    }

    private void Stamp()
    {
        // -2 matches no real length, so a failed re-stamp makes the next access reread.
        try { var fi = new FileInfo(FilePath); stampLength = fi.Exists ? fi.Length : -1; stampWriteUtc = fi.Exists ? fi.LastWriteTimeUtc : default; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { stampLength = -2; }
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private sealed class LinksFile
    {
        public int Version { get; set; }
        public List<LinkEntry>? Links { get; set; }
        public List<string[]>? Ignored { get; set; }
    }

    private sealed class LinkEntry
    {
        public string Song { get; set; } = "";
        public string Lyrics { get; set; } = "";
        public double Offset { get; set; }
    }

    private readonly object gate = new();
    private List<LyricsLink> links = new();
    private List<string[]> ignored = new();
    private LyricsLinkFileState state;
    private string? problem;
    private long stampLength = -1;
    private DateTime stampWriteUtc;
    /// <summary>
    /// Forces the first read. A missing file gives length -1 and a default time, which equal the
    /// initial stamp and would otherwise skip the load.
    /// </summary>
    private bool loaded;
}
