/*
 * Holds the karaoke timing data for one song's lyrics. LyricsKaraokeState publishes the binding
 * that belongs to the lyrics now on screen. Replacing it bumps a generation counter and raises
 * Changed. KaraokeFile owns one timing file on disk behind a single lock. It loads the file,
 * remembers its size and write time, and reloads when either changes. When it writes, it refuses
 * to overwrite a copy that was changed outside, and it re-stamps after its own write so that write
 * is not seen as an outside change.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeZa;

/// <summary>
/// 今画面に出ている歌詞に結び付いた、カラオケの区分の現在値。
/// 差し替えると世代を進め、<see cref="Changed"/> を通知する。
/// </summary>
internal static class LyricsKaraokeState
{
    /// <summary>今の結び付け。無ければ null。</summary>
    internal static KaraokeBinding Current => Volatile.Read(ref current);

    /// <summary>差し替わった通知。</summary>
    public static event Action Changed;

    /// <summary>差し替えの世代。差し替わるたびに進む。</summary>
    public static int Generation => Volatile.Read(ref generation);

    public static void Set(KaraokeBinding binding)
    {
        // Swapping in the same instance changes nothing, so the generation does not move and no
        // event is raised. The event is raised on the caller's thread, without any lock held.
        if (ReferenceEquals(Interlocked.Exchange(ref current, binding), binding)) return;
        Interlocked.Increment(ref generation);
        Changed?.Invoke();
    }

    /// <summary>今の結び付けがこの歌詞のものなら、その行の区分を返す。そうでなければ null。</summary>
    public static KaraokeSection SectionFor(string lyricsText, int lineIndex)
    {
        // Current is read once, so IsFor and SectionAt both see the same binding even if Set runs
        // at the same time.
        var binding = Current;
        return binding != null && lineIndex >= 0 && binding.IsFor(lyricsText)
            ? binding.SectionAt(lineIndex) : null;
    }

    private static KaraokeBinding current;
    private static int generation;
}

/// <summary>
/// 1曲ぶんの文字の時刻データのファイル。読めた内容を保持し、外での変更を検知して読み直し、
/// 書き換えをファイルに書き戻す。
/// </summary>
internal sealed class KaraokeFile
{
    public KaraokeFile(string path, string lyricsKey)
    {
        FilePath = path;
        LyricsKey = lyricsKey;
    }

    public string FilePath { get; }

    public string LyricsKey { get; }

    public KaraokeFileState State { get { lock (gate) return state; } }

    public string Problem { get { lock (gate) return problem; } }

    /// <summary>いま読めているときの写し。別の状態なら null。</summary>
    public KaraokeDocument Document { get { lock (gate) return state == KaraokeFileState.Loaded ? doc : null; } }

    /// <summary>ファイルを読み直す。</summary>
    public void Load() { lock (gate) LoadLocked(); }

    /// <summary>未読込・読めない状態・ファイルの変更があれば読み直す。読み直したら true。</summary>
    public bool ReloadIfChanged()
    {
        lock (gate)
        {
            // The first call always loads, because loaded starts false. Unreadable files are
            // retried on every call. Missing and too-large files are reloaded only when their size
            // or write time changes.
            if (!loaded || state == KaraokeFileState.Unreadable || ChangedOnDiskLocked()) { LoadLocked(); return true; }
            return false;
        }
    }

    /// <summary>指定した位置の時刻を書き換えてファイルに書き戻す。</summary>
    public bool TryWriteTags(IReadOnlyList<(int Index, double Value)> updates, out string error)
    {
        error = null;
        // An empty update list succeeds without touching the file or the loaded state.
        if (updates.Count == 0) return true;
        lock (gate)
        {
            // 外で書き換えられていたら、古い写しをもとに上書きしない。
            if (ChangedOnDiskLocked())
            {
                // Reloading here means the caller's next attempt works from the fresh contents
                // rather than the stale copy.
                LoadLocked();
                error = "文字の時刻のデータが外で書き換えられたので、書き戻しませんでした";
                return false;
            }
            if (state != KaraokeFileState.Loaded || doc == null)
            {
                error = $"文字の時刻のデータ ({Path.GetFileName(FilePath)}) を読めないので書き換えません ({problem})";
                return false;
            }
            string next;
            try { next = KaraokeData.WithTags(doc.Json, updates); }
            catch (Exception e) when (e is JsonException or FormatException or ArgumentException or InvalidOperationException)
            { error = "文字の時刻のデータを書き換えられませんでした (" + e.Message + ")"; return false; }
            KaraokeFileState parsed = default;
            // The rewritten JSON is parsed again, and that parsed document is the one kept after
            // the write.
            string reason = KaraokeData.Parse(next, out var d, out parsed);
            if (reason != null || d == null)
            {
                // 書き換えた結果が読めないなら書かない。
                error = "文字の時刻のデータを書き換えられませんでした (" + reason + ")";
                return false;
            }
            // Writes without a BOM, through AtomicFile with a backup kept. If this throws, doc and
            // the stamp stay as they were.
            try { AtomicFile.WriteAllText(FilePath, next, new UTF8Encoding(false), keepBackup: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { AppLog.Warn("Lyrics", "文字の時刻のデータを書けませんでした: " + FilePath, e); error = "文字の時刻のデータを書けませんでした (" + e.Message + ")"; return false; }
            doc = d;
            state = KaraokeFileState.Loaded;
            problem = null;
            loaded = true;
            // Records the size and write time just written, so the next ChangedOnDiskLocked does
            // not treat this program's own write as an outside change.
            Stamp();
            return true;
        }
    }

    /// <summary>
    /// Compares the file with the size and write time stamped at the last load or write. If it
    /// cannot be checked, it reports a change, which forces a reload.
    /// </summary>
    private bool ChangedOnDiskLocked()
    {
        try
        {
            var fi = new FileInfo(FilePath);
            fi.Refresh();
            // ファイルが消えた場合も変更とみなす。
            return fi.Exists ? fi.Length != stampLength || fi.LastWriteTimeUtc != stampWriteUtc : stampLength >= 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { return true; }
    }

    private void LoadLocked()
    {
        // Set before any failure, so even a failed attempt counts as loaded for ReloadIfChanged.
        loaded = true;
        doc = null;
        FileInfo fi;
        try { fi = new FileInfo(FilePath); fi.Refresh(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { Fail(KaraokeFileState.Unreadable, e.Message); return; }
        if (!fi.Exists)
        {
            stampLength = -1;
            state = KaraokeFileState.Missing;
            problem = null;
            return;
        }
        // The stamp is taken before the size check, so a too-large file is not re-read until it
        // changes.
        stampLength = fi.Length;
        stampWriteUtc = fi.LastWriteTimeUtc;
        // The limit is 1 MiB. The message uses whole kilobytes: 1536000 bytes is shown as 1500KB.
        if (fi.Length > 1024 * 1024)
        { Fail(KaraokeFileState.TooLarge, $"{fi.Length / 1024}KB あり、上限 1024KB を超えています"); return; }
        byte[] bytes;
        try { bytes = File.ReadAllBytes(fi.FullName); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Fail(KaraokeFileState.Unreadable, e.Message); return; }
        var reason = KaraokeData.Parse(bytes, out var d, out var s);
        // A parse failure takes the state that Parse reports.
        if (reason != null || d == null) { Fail(s, reason ?? "読めません"); return; }
        doc = d;
        state = KaraokeFileState.Loaded;
        problem = null;
    }

    private void Fail(KaraokeFileState newState, string reason)
    {
        // The state and message are compared before they are overwritten, so a reload that keeps
        // failing the same way logs only once.
        var changed = state != newState || problem != reason;
        state = newState;
        problem = reason;
        doc = null;
        // 状態か理由が変わったときだけ記録する。
        if (changed) AppLog.Warn("Lyrics", $"文字の時刻のデータ ({FilePath}) を使わずに開きます (今までどおり行単位で動きます): {reason}");
    }

    private void Stamp()
    {
        // 書いた直後の見え方をそのまま覚える。
        try { var fi = new FileInfo(FilePath); stampLength = fi.Exists ? fi.Length : -1;
            stampWriteUtc = fi.Exists ? fi.LastWriteTimeUtc : default; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { stampLength = -1; }
    }

    private readonly object gate = new();
    private KaraokeDocument doc;
    private KaraokeFileState state;
    private string problem;
    private long stampLength = -1;
    private DateTime stampWriteUtc;
    private bool loaded;
}
