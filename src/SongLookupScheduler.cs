/*
 * Coordinates searches of the local library for songs, keyed by sound id, byte size and lowercased
 * extension. Peers record the song they want through SetPeer, and Pump, which the host calls and
 * every finished search calls again, cancels unforced searches no peer wants any more. When auto
 * start is on, Pump also launches wanted searches within MaxConcurrent and a per-peer cooldown.
 * Request starts a search explicitly, or joins one already running, and marks it forced so Pump
 * leaves it alone. One lock guards all tables, while cancelling, calling the search delegate and
 * recording results in a continuation happen outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa;

/// <summary>
/// A successful result of the search delegate; the scheduler only reads the file name from Path.
/// </summary>
public sealed class SongLibraryMatch
{
    public SongLibraryMatch(string path, SongIdentityRecord identity)
    {
        Path = path;
        Identity = identity;
    }

    /// <summary>見つかったファイルの絶対パス。</summary>
    public string Path { get; }
    /// <summary>見つけたファイルの同一性。</summary>
    public SongIdentityRecord Identity { get; }
}

/// <summary>手持ちを探した1件の内訳（デバッグログ用）。</summary>
public sealed class SongLibrarySearchStats
{
    /// <summary>
    /// Per-search counters for a debug log, filled by the search code rather than by this
    /// scheduler.
    /// </summary>
    public string SoundIdShort = "";
    public string Ext = "";
    public long SoundBytes;
    public int Visited;
    public int Directories;
    public int Enumerated;
    public int Located;
    public int Unreadable;
    public int Skipped;
    public int LinksSkipped;
    public int Hashed;
    public bool Rescanned;
    public bool LimitReached;
    public bool Found;
    public bool Cancelled;
    public double ElapsedMs;
}

/// <summary>手持ちの検索（相手の要望による自動の検索と、明示の要求）を管轄する調整役。</summary>
internal sealed class SongLookupScheduler
{
    /// <summary>行の状態。</summary>
    public const string Searching = "searching";
    public const string Found = "found";
    public const string NotFound = "not_found";
    public const string Cancelled = "cancelled";
    /// <summary>
    /// Error covers both a delegate that throws before returning a task and a task that faults.
    /// </summary>
    public const string Error = "error";

    // 同時に走らせてよい検索の本数。
    public int MaxConcurrent { get; set; } = 1;

    // 記録しておく曲の上限。
    public int MaxMatches { get; set; } = 32;

    // 同じ相手の要望で検索を始め直すまで空ける時間。
    public int PeerCooldownMs { get; set; } = 2000;

    /// <summary>見つからなかった曲を次に探すまで空ける時間。</summary>
    public int NotFoundRetryMs { get; set; } = 60000;

    // 曲を探す処理。
    private readonly Func<byte[], long, string, CancellationToken, Task<SongLibraryMatch>> search;

    private readonly Func<long> clock;   // ミリ秒の時計、テスト差し込み

    private readonly object sync = new();
    /// <summary>
    /// Peer name mapped to the one song that peer currently wants.
    /// </summary>
    private readonly Dictionary<string, PeerWant> peers = new(StringComparer.Ordinal);
    /// <summary>
    /// Rows stay after their search finishes, so status can be queried and repeats suppressed,
    /// until they are evicted at MaxMatches.
    /// </summary>
    private readonly Dictionary<string, Match> matches = new(StringComparer.Ordinal);
    /// <summary>
    /// Changed with Interlocked and read with Volatile, so the counters need no lock.
    /// </summary>
    private int startedCount;
    private int cancelCount;

    /// <summary>
    /// Last flag passed to Pump; the completion continuation reuses it when it pumps again.
    /// </summary>
    private bool autoStartEnabled;

    /// <param name="search">曲を探す処理。一致が無ければ null。</param>
    /// <param name="clock">単調なミリ秒の時計。テストで差し替える。</param>
    public SongLookupScheduler(
        Func<byte[], long, string, CancellationToken, Task<SongLibraryMatch>> search,
        Func<long>? clock = null)
    {
        this.search = search;
        this.clock = clock ?? (() => Environment.TickCount64);
    }

    public int StartedCount => Volatile.Read(ref startedCount);
    public int CancelCount => Volatile.Read(ref cancelCount);
    public int MatchCount { get { lock (sync) { return matches.Count; } } }
    /// <summary>探している最中の行の数。</summary>
    public int RunningCount
    {
        // Rows that are cancelled but still running are counted too, until their continuation
        // records a status.
        get { lock (sync) { int n = 0; foreach (var m in matches.Values) if (m.Status == Searching) n++; return n; } }
    }

    /// <summary>行のキー。sound_id・大きさ・拡張子のどれかが欠けていれば null。</summary>
    public static string? KeyOf(byte[]? soundId, long? soundBytes, string? ext)
    {
        // Example: extension "MP3" with size 1234 gives "<hex id>|1234|mp3", so case variants of
        // the extension share a row.
        if (soundId == null || soundId.Length != 32 || soundBytes is not > 0 || string.IsNullOrEmpty(ext))
            return null;
        return SongIdentity.ToHex(soundId) + "|" + soundBytes + "|" + ext.ToLowerInvariant();
    }

    /// <summary>
    /// Setting the same key again returns early and keeps Settled, while a new key clears it so the
    /// next Pump looks again. EverStarted and LastStartTick are kept, so the cooldown spans song
    /// changes.
    /// </summary>
    public void SetPeer(string peer, byte[]? soundId, long? soundBytes, string? ext)
    {
        string? key = KeyOf(soundId, soundBytes, ext);
        lock (sync)
        {
            if (!peers.TryGetValue(peer, out var want)) { want = new PeerWant(); peers[peer] = want; }
            if (string.Equals(want.Key, key, StringComparison.Ordinal)) return;
            // 曲が変わった。
            want.Key = key;
            want.SoundId = key == null ? null : soundId;
            want.SoundBytes = soundBytes ?? 0;
            want.Ext = ext ?? "";
            want.Settled = key == null;
        }
    }

    /// <summary>
    /// A search only this peer wanted becomes cancellable on the next Pump.
    /// </summary>
    public void RemovePeer(string peer)
    {
        lock (sync) peers.Remove(peer);
    }

    /// <summary>誰も求めなくなった検索を止め、autoStart なら求められている曲の検索を始める。</summary>
    public void Pump(bool autoStart)
    {
        long now = clock();
        List<CancellationTokenSource>? toCancel = null;
        List<(Match Match, byte[] SoundId, long Bytes, string Ext)>? toStart = null;
        lock (sync)
        {
            autoStartEnabled = autoStart;
            // A cancelled search keeps its slot in running until its continuation marks the row
            // finished.
            int running = 0;
            foreach (var entry in matches)
            {
                var m = entry.Value;
                if (m.Status != Searching) continue;
                running++;
                if (m.Forced || m.Cts.IsCancellationRequested) continue;
                if (!IsWantedUnlocked(entry.Key))
                    (toCancel ??= new()).Add(m.Cts);
            }
            if (autoStart)
            {
                // 要望を順に見て、足りないものを始める。
                foreach (var want in peers.Values)
                {
                    // Settled wants were already started or skipped and are not looked at again
                    // until SetPeer changes the key.
                    if (want.Settled || want.Key == null) continue;
                    var d = DecideUnlocked(want.Key, false, now);
                    // Settling on Skip means a recent NotFound is not retried for this want after
                    // the retry window unless the key changes.
                    if (d == Decision.Skip) { want.Settled = true; continue; }
                    // Wait leaves the want unsettled so a later Pump checks it again once the
                    // cancelled search ends.
                    if (d == Decision.Wait || running >= MaxConcurrent) continue;
                    // Example: with a 2000 ms cooldown and the last start at tick 10000, a start
                    // at 11500 is skipped and one at 12000 is allowed.
                    if (want.EverStarted && now - want.LastStartTick < PeerCooldownMs) continue;
                    // Reserving fails only when the table is full and every row is still
                    // searching; the loop stops there.
                    if (!TryReserveUnlocked(want.Key, false, now, out var m)) break;
                    want.Settled = true; want.EverStarted = true; want.LastStartTick = now;
                    running++;
                    (toStart ??= new()).Add((m, want.SoundId!, want.SoundBytes, want.Ext));
                }
            }
        }
        // ロックの外で、止める検索を止め、予約した検索を始める。
        if (toCancel != null)
            foreach (var cts in toCancel)
            {
                Interlocked.Increment(ref cancelCount);
                cts.Cancel();
            }
        // The search delegate runs outside the lock, so its synchronous part never holds sync.
        if (toStart != null)
            foreach (var (m, sid, bytes, ext) in toStart) Launch(m, sid, bytes, ext);
    }

    /// <summary>1曲の検索を明示で始める。探している最中ならその検索に合流して、その Task を返す。
    /// 始めないときは null。</summary>
    public Task? Request(byte[]? soundId, long? soundBytes, string? ext, bool force)
    {
        string? key = KeyOf(soundId, soundBytes, ext);
        if (key == null) return null;
        long now = clock();
        Match m;
        lock (sync)
        {
            // Joining sets Forced so Pump will not cancel the search even when no peer wants it,
            // and returns the continuation, which completes after the status is recorded.
            if (matches.TryGetValue(key, out var existing) && existing.Status == Searching
                && !existing.Cts.IsCancellationRequested)
            {
                existing.Forced = true;
                return existing.Task;
            }
            // A Wait result, meaning a cancelled search is still running, is treated as Start
            // here. The new row replaces the old one, and the old continuation then updates only
            // its detached Match.
            if (DecideUnlocked(key, force, now) == Decision.Skip) return null;
            if (!TryReserveUnlocked(key, true, now, out m)) return null;
        }
        // A non-null key guarantees that all three arguments are present.
        Launch(m, soundId!, soundBytes!.Value, ext!);
        // Launch sets Task under the lock; it stays null when the delegate threw synchronously.
        lock (sync) return m.Task;
    }

    /// <summary>その曲の調べた結果と名前（見つかったとき）。</summary>
    public bool TryGetStatus(byte[]? soundId, long? soundBytes, string? ext,
        out string status, out string? fileName)
    {
        status = "";
        fileName = null;
        string? key = KeyOf(soundId, soundBytes, ext);
        if (key == null) return false;
        lock (sync)
        {
            if (!matches.TryGetValue(key, out var m)) return false;
            status = m.Status;
            fileName = m.FileName;
            return true;
        }
    }

    private bool IsWantedUnlocked(string key)
    {
        foreach (var want in peers.Values)
            if (string.Equals(want.Key, key, StringComparison.Ordinal)) return true;
        return false;
    }

    private Decision DecideUnlocked(string key, bool force, long now)
    {
        // Example: a NotFound row finished at tick 5000 with a 60000 ms retry gives Skip at tick
        // 30000 and Start at tick 65000.
        if (!matches.TryGetValue(key, out var m)) return Decision.Start;
        if (m.Status == Searching)
        {
            // 探している最中なら始めない。取り消し中なら終わるのを待つ。
            if (!m.Cts.IsCancellationRequested) return Decision.Skip;
            return Decision.Wait;
        }
        // 明示の要求と、取り消された検索は探し直す。
        if (force || m.Status == Cancelled) return Decision.Start;
        // NotFound and Error rows both wait NotFoundRetryMs from FinishedTick, unless the request
        // is forced.
        if (m.Status == Found) return Decision.Skip;
        if (now - m.FinishedTick < NotFoundRetryMs) return Decision.Skip;
        return Decision.Start;
    }

    private bool TryReserveUnlocked(string key, bool forced, long now, out Match match)
    {
        // An existing key is replaced in place, so it never counts against the cap.
        if (!matches.ContainsKey(key) && matches.Count >= MaxMatches && !EvictOldestFinishedUnlocked())
        { match = null!; return false; }
        // Each start gets a fresh Match and token source, so a cancelled old search cannot
        // overwrite the new row.
        match = new Match { StartedTick = now, Forced = forced };
        matches[key] = match;
        Interlocked.Increment(ref startedCount);
        return true;
    }

    /// <summary>終わった行のうち一番古いものを捨てる。捨てるものが無ければ false。</summary>
    private bool EvictOldestFinishedUnlocked()
    {
        string? victim = null;
        long oldest = long.MaxValue;
        foreach (var entry in matches)
        {
            // Running rows are never evicted; among finished rows the one with the smallest
            // FinishedTick goes.
            if (entry.Value.Status == Searching) continue;
            if (entry.Value.FinishedTick < oldest) { oldest = entry.Value.FinishedTick; victim = entry.Key; }
        }
        if (victim == null) return false;
        matches.Remove(victim);
        return true;
    }

    private void Launch(Match match, byte[] soundId, long soundBytes, string ext)
    {
        Task<SongLibraryMatch> task;
        try { task = search(soundId, soundBytes, ext, match.Cts.Token); }
        catch (Exception ex)
        {
            AppLog.Warn("BgmFollow", "手持ちの検索を始められない", ex);
            // No Pump follows here, so the freed slot is filled by the next external Pump.
            lock (sync) { match.Status = Error; match.FinishedTick = clock(); }
            return;
        }
        // 終わったら結果を記録して、次の検索を始める。
        var cont = task.ContinueWith(t =>
        {
            string status; string? name = null;
            // Cancellation and fault are checked first, because reading Result on such a task
            // would throw.
            if (t.IsCanceled) status = Cancelled;
            else if (t.IsFaulted) status = Error;
            else if (t.Result != null) { status = Found; name = Path.GetFileName(t.Result.Path); }
            else status = NotFound;
            bool autoStart;
            lock (sync) { match.Status = status; match.FileName = name; match.FinishedTick = clock(); autoStart = autoStartEnabled; }
            if (t.IsFaulted && t.Exception != null) AppLog.Warn("BgmFollow", "手持ちの検索で例外", t.Exception.GetBaseException());
            // Pumping again fills the slot this search freed, using the last auto start flag.
            try { Pump(autoStart); }
            catch (Exception ex) { AppLog.Warn("BgmFollow", "手持ちの検索の次を始められない", ex); }
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        // If the search has already finished, the continuation may have run before this
        // assignment.
        lock (sync) match.Task = cont;
    }

    private sealed class Match
    {
        public readonly CancellationTokenSource Cts = new();
        public string Status = Searching;
        public string? FileName;
        public long StartedTick;
        public long FinishedTick;
        public bool Forced;
        public Task? Task;
    }

    // 相手ごとに、いま求めている曲。
    private sealed class PeerWant
    {
        public string? Key;
        public byte[]? SoundId;
        public long SoundBytes;
        public string Ext = "";
        /// <summary>
        /// True once this want was started or skipped, so Pump ignores it.
        /// </summary>
        public bool Settled;
        public bool EverStarted;
        public long LastStartTick;
    }

    private enum Decision { Start, Skip, Wait }
}
