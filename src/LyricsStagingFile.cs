using System.Text;

namespace PribeZa;

/// <summary>
/// One lyrics set's staging file (.staging.json). Keeps what was read, rereads it when it changed on
/// disk, and writes edits back (atomically). A file it could not read is never overwritten.
/// </summary>
internal sealed class LyricsStagingFile
{
    public LyricsStagingFile(string path, string lyricsKey)
    {
        FilePath = path;
        LyricsKey = lyricsKey;
    }

    public string FilePath { get; }

    public string LyricsKey { get; }

    public LyricsStagingFileState State { get { lock (gate) { ReloadIfChangedLocked(); return state; } } }

    public string? Problem { get { lock (gate) { ReloadIfChangedLocked(); return problem; } } }

    /// <summary>Missing or loaded: edits may be written.</summary>
    public bool CanWrite
    {
        get { lock (gate) { ReloadIfChangedLocked(); return state is LyricsStagingFileState.Missing or LyricsStagingFileState.Loaded; } }
    }

    /// <summary>A copy of the document (empty when the file is missing or unreadable).</summary>
    public LyricsStagingDocument Snapshot()
    {
        lock (gate)
        {
            ReloadIfChangedLocked();
            return LyricsStaging.Clone(doc);
        }
    }

    /// <summary>The document as JSON, as TryRestore reads it back (an undo step).</summary>
    public string SnapshotJson() => LyricsStaging.Serialize(Snapshot());

    /// <summary>
    /// Runs mutate on a copy and writes it when it reports a change. False with a null error when
    /// nothing changed; false with the reason when mutate refused or the file can't be written.
    /// </summary>
    public bool TryUpdate(Func<LyricsStagingDocument, (bool Changed, string? Problem)> mutate, out string? error)
    {
        lock (gate)
        {
            ReloadIfChangedLocked();
            if (!CanWriteLocked(out error)) return false;
            var work = LyricsStaging.Clone(doc);
            var (changed, problemText) = mutate(work);
            if (problemText != null) { error = problemText; return false; }
            if (!changed) { error = null; return false; }
            return WriteLocked(work, out error);
        }
    }

    /// <summary>Writes a document given as JSON (an undo), after checking that it reads.</summary>
    public bool TryRestore(string json, out string? error)
    {
        lock (gate)
        {
            ReloadIfChangedLocked();
            if (!CanWriteLocked(out error)) return false;
            error = LyricsStaging.Parse(Encoding.UTF8.GetBytes(json ?? ""), out var restored, out _);
            return error == null && WriteLocked(restored, out error);
        }
    }

    private bool CanWriteLocked(out string? error)
    {
        error = state is LyricsStagingFileState.Missing or LyricsStagingFileState.Loaded
            ? null
            : $"演出パターン ({Path.GetFileName(FilePath)}) を読めないので書き換えません ({problem})";
        return error == null;
    }

    private bool WriteLocked(LyricsStagingDocument next, out string? error)
    {
        next.Song ??= LyricsKey;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            AtomicFile.WriteAllText(FilePath, LyricsStaging.Serialize(next), new UTF8Encoding(false), true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn("Lyrics", "演出パターンを書けませんでした: " + FilePath, e);
            error = "演出パターンを書けませんでした (" + e.Message + ")";
            return false;
        }
        doc = next;
        state = LyricsStagingFileState.Loaded;
        problem = null;
        error = null;
        Stamp();
        return true;
    }

    private void ReloadIfChangedLocked()
    {
        FileInfo fi;
        try { fi = new FileInfo(FilePath); fi.Refresh(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { Fail(LyricsStagingFileState.Unreadable, e.Message); return; }
        long length = fi.Exists ? fi.Length : -1;
        var write = fi.Exists ? fi.LastWriteTimeUtc : default;
        if (loaded && length == stampLength && write == stampWriteUtc && state != LyricsStagingFileState.Unreadable) return;
        loaded = true;
        stampLength = length;
        stampWriteUtc = write;
        doc = LyricsStagingDocument.CreateEmpty(LyricsKey);
        if (!fi.Exists) { state = LyricsStagingFileState.Missing; problem = null; return; }
        if (fi.Length > LyricsStaging.MaxFileBytes)
        { Fail(LyricsStagingFileState.TooLarge, $"{fi.Length / 1024}KB あり、上限 {LyricsStaging.MaxFileBytes / 1024}KB を超えています"); return; }
        byte[] bytes;
        try { bytes = File.ReadAllBytes(FilePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Fail(LyricsStagingFileState.Unreadable, e.Message); return; }
        var reason = LyricsStaging.Parse(bytes, out var parsed, out var parsedState);
        if (reason != null) { Fail(parsedState, reason); return; }
        doc = parsed;
        state = LyricsStagingFileState.Loaded;
        problem = null;
    }

    private void Fail(LyricsStagingFileState newState, string reason)
    {
        if (state != newState || problem != reason)
            AppLog.Warn("Lyrics", $"演出パターン ({FilePath}) を使わずに開きます: {reason}");
        state = newState;
        problem = reason;
        doc = LyricsStagingDocument.CreateEmpty(LyricsKey);
    }

    private void Stamp()
    {
        try { var fi = new FileInfo(FilePath); stampLength = fi.Exists ? fi.Length : -1; stampWriteUtc = fi.Exists ? fi.LastWriteTimeUtc : default; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { stampLength = -2; }
    }

    private readonly object gate = new();
    private LyricsStagingDocument doc = LyricsStagingDocument.CreateEmpty("");
    private LyricsStagingFileState state;
    private string? problem;
    private long stampLength = -1;
    private DateTime stampWriteUtc;
    private bool loaded;
}
