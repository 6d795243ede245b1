/*
 * Shares background PCM loads by key among lease holders and tracks their native ids on the bound
 * target. Acquire creates or reuses an Entry under the lock and starts a long-running task for
 * RunLoad, which calls BgmFollowPcmLoader.Load and writes the result only if the entry is still
 * the one registered for its key. Release counts holders down; the last one removes the entry,
 * cancels a running load and hands a Ready id back to the target, whose Collect does the actual
 * freeing. Bind swaps the target, advances the generation, cancels loading entries and clears the
 * dictionary, so every older lease stops being current. All shared state sits behind the single
 * sync lock, and calls into the target are made after it is released.
 */
namespace PribeZa;

/// <summary>視聴PCの native BGM自由再生へ上げる PCM の管理者。</summary>
internal sealed class BgmFollowPcmStore
{
    /// <summary>
    /// Factory that opens a decoder for a source at a given sample rate; passed on to the loader.
    /// </summary>
    private readonly Func<SongSourceRef, int, BgmFollowDecoder> open;
    /// <summary>
    /// Duration limit in seconds handed to every load.
    /// </summary>
    private readonly double maxSeconds;
    private readonly object sync = new();
    private readonly Dictionary<BgmFollowPcmKey, Entry> entries = new();
    private readonly List<Task> workers = new();
    private IBgmFollowPcmTarget? target;
    /// <summary>
    /// Generation counter: Bind increments it and each new Entry records the value current at
    /// Acquire.
    /// </summary>
    private long binding;
    /// <summary>
    /// Outcome tallies, updated only under the lock and reported through GetCounters.
    /// </summary>
    private long loadsStarted, loadsSucceeded, loadsFailed, loadsCancelled;
    private long sharedAcquires, nativeReleases, orphanReleases, bindChanges;

    public BgmFollowPcmStore(
        Func<SongSourceRef, int, BgmFollowDecoder>? open = null, double maxSeconds = 900)
    {
        // When no factory is given, loads open sources with BgmFollowDecoder.Open.
        this.open = open ?? (static (src, rate) => BgmFollowDecoder.Open(src, rate));
        this.maxSeconds = maxSeconds;
    }

    /// <summary>
    /// テストが`(パス, 標的)`の形で差し込めるように、source 版を積み替えて用意できる。
    /// 本流は SongSourceRef を直接渡す。
    /// </summary>
    public BgmFollowPcmStore(
        Func<string, int, BgmFollowDecoder> open, double maxSeconds = 900) : this(
        (src, rate) => open(src.Path, rate), maxSeconds) { }

    /// <summary>
    /// native コーデックを標的へ繋ぐ。世代を進める（旧標的の PCM は<see cref="Collect"/>で消える）。
    /// <paramref name="newTarget"/> が null なら切って全件 cancel する = 終了 / web 退避の動線。
    /// </summary>
    public bool Bind(IBgmFollowPcmTarget? newTarget)
    {
        lock (sync)
        {
            // Rebinding the same target, including null to null, changes nothing and returns
            // false.
            if (ReferenceEquals(target, newTarget)) return false;
            target = newTarget;
            binding++;
            bindChanges++;
            // Only loading entries are cancelled. Ready entries are just dropped, and a later
            // Release for them returns early because the key lookup no longer finds that same
            // entry.
            foreach (var e in entries.Values)
                if (e.State == BgmFollowPcmState.Loading) e.Cts.Cancel();
            entries.Clear();
            return true;
        }
    }

    public IBgmFollowPcmTarget? Target { get { lock (sync) return target; } }

    /// <summary>ファイルパス版。SongSourceRef に包んで渡す。</summary>
    public BgmFollowPcmLease? Acquire(BgmFollowPcmKey key, string path, int songChannels)
        => Acquire(key, SongSourceRef.FromFile(path), songChannels);

    /// <summary>
    /// SongSourceRef でキーを取り、同じキーならロードを共有する。
    /// </summary>
    public BgmFollowPcmLease? Acquire(BgmFollowPcmKey key, SongSourceRef source, int songChannels)
    {
        Entry e;
        Task task;
        lock (sync)
        {
            // With no target bound there is nothing to load into, so the caller gets null instead
            // of a lease.
            if (this.target is null) return null;   // native 無し = web へためらわず退避

            if (entries.TryGetValue(key, out var hit))
            {
                // Same key: the running or finished load is shared and only the holder count
                // rises.
                hit.Holders++;
                sharedAcquires++;
                return new BgmFollowPcmLease(hit);
            }

            // The entry keeps the target and generation current at this moment, so its load and
            // its final release go to that target even if Bind changes it later.
            e = new Entry(key, source, songChannels, binding, this.target!) { Holders = 1 };
            entries[key] = e;
            loadsStarted++;
            // The task is created unstarted so that Task and workers are both set before it can
            // run. It is started only after the lock is released.
            task = new Task(() => RunLoad(e), CancellationToken.None, TaskCreationOptions.LongRunning);
            e.Task = task;
            // Completed tasks are pruned here so the list holds only recent workers.
            workers.RemoveAll(t => t.IsCompleted);
            workers.Add(task);
        }
        task.Start(TaskScheduler.Default);
        return new BgmFollowPcmLease(e);
    }

    /// <summary>リース解放。最後の保持者が native id を返し、実際の解放は<see cref="Collect"/>で行う。</summary>
    public void Release(BgmFollowPcmLease? lease)
    {
        if (lease is null) return;
        uint id = 0;
        IBgmFollowPcmTarget? t = null;
        lock (sync)
        {
            // The Released flag turns a second Release of the same lease into a no-op.
            if (lease.Released) return;
            lease.Released = true;
            var e = lease.Entry;
            // Release only acts once the holder count drops to zero.
            if (--e.Holders > 0) return;                                  // まだ共有者がいる

            if (!entries.TryGetValue(e.Key, out var owner) || !ReferenceEquals(owner, e))
                return;                                                   // bind を跨いだ古いエントリは既に外れている
            entries.Remove(e.Key);
            // A cancelled load that still finishes with an id is returned by RunLoad as an orphan.
            if (e.State == BgmFollowPcmState.Loading) e.Cts.Cancel();
            // A Failed entry has no native id, so only a Ready entry returns one to its target.
            if (e.State == BgmFollowPcmState.Ready)
            {
                id = e.Id; t = e.Target;
                nativeReleases++;
            }
        }
        if (t is not null) t.Release(id);
    }

    /// <summary>返された id を標的側で回収させる。エンジンの収集周期から呼ぶ。</summary>
    public int Collect()
    {
        IBgmFollowPcmTarget? t;
        lock (sync) t = target;
        // Returns 0 when no target is bound.
        return t?.Collect() ?? 0;
    }

    public bool IsCurrent(BgmFollowPcmLease lease)
    {
        lock (sync) return IsCurrentLocked(lease);
    }

    public bool TryGetState(BgmFollowPcmLease lease, out BgmFollowPcmState state, out uint id, out BgmFollowPcmError error)
    {
        lock (sync)
        {
            var e = lease.Entry;
            state = e.State;
            // id is 0 unless the load is Ready. The return value tells whether the lease is still
            // current, and state is reported even for stale leases.
            id = e.State == BgmFollowPcmState.Ready ? e.Id : 0;
            error = e.Error;
            return IsCurrentLocked(lease);
        }
    }

    public BgmFollowPcmInfo Describe(BgmFollowPcmLease lease)
    {
        lock (sync) return DescribeLocked(lease.Entry, IsCurrentLocked(lease));
    }

    public List<BgmFollowPcmInfo> Snapshot()
    {
        lock (sync)
        {
            var list = new List<BgmFollowPcmInfo>(entries.Count);
            // Every entry in the dictionary is current by definition.
            foreach (var e in entries.Values) list.Add(DescribeLocked(e, true));
            return list;
        }
    }

    public int Count { get { lock (sync) return entries.Count; } }

    public Counters GetCounters()
    {
        lock (sync)
        {
            int run = 0;
            foreach (var t in workers) if (!t.IsCompleted) run++;
            return new Counters(loadsStarted, loadsSucceeded, loadsFailed, loadsCancelled,
                sharedAcquires, nativeReleases, orphanReleases, bindChanges, entries.Count, run);
        }
    }

    /// <summary>ワーカ完了を待つ。テストの締め用で、ロビーからは呼ばない。</summary>
    public bool WaitIdle(int timeoutMs)
    {
        Task[] all;
        // Only workers registered at this moment are awaited. WaitAll returns false on timeout.
        lock (sync) all = workers.ToArray();
        try { return Task.WaitAll(all, timeoutMs); }
        catch (AggregateException) { return true; }   // 例外は RunLoad 自身が Entry.Error に写す
    }

    // ---- 工程 -----------------------------------------------------------

    /// <summary>lock 内で呼ぶ。</summary>
    private bool IsCurrentLocked(BgmFollowPcmLease lease)
        => !lease.Released && entries.TryGetValue(lease.Entry.Key, out var e)
           && ReferenceEquals(e, lease.Entry);

    /// <summary>lock 内で呼ぶ。表示名が取れなければ空にする。</summary>
    private static BgmFollowPcmInfo DescribeLocked(Entry e, bool current)
    {
        string name;
        try { name = e.Source.DisplayName; }
        catch (ArgumentException) { name = ""; }
        return new BgmFollowPcmInfo(e.Key, name, e.State, e.Error, e.Detail,
            e.Id, e.Channels, e.Frames, Interlocked.Read(ref e.Progress),
            e.Holders, e.ElapsedMs, current);
    }

    private void RunLoad(Entry entry)
    {
        // Lowering priority is best effort, and any failure is ignored.
        try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
        // The load uses the entry's own target and token. Progress reports are stored atomically
        // on the entry.
        var result = BgmFollowPcmLoader.Load(
            entry.Target, open, entry.Source, entry.Key.SampleRate, entry.SongChannels, entry.Key.Kind,
            maxSeconds, entry.Cts.Token,
            p => Interlocked.Exchange(ref entry.Progress, p));

        uint stale = 0;
        lock (sync)
        {
            // The counters count every finished load, including loads whose entry was already
            // removed.
            if (result.Error == BgmFollowPcmError.Cancelled) loadsCancelled++;
            else if (result.Ok) loadsSucceeded++;
            else loadsFailed++;

            // Only the entry still registered for its key receives the result. Otherwise the lease
            // was released or Bind cleared the dictionary.
            if (entries.TryGetValue(entry.Key, out var owner) && ReferenceEquals(owner, entry))
            {
                entry.State = result.Ok ? BgmFollowPcmState.Ready : BgmFollowPcmState.Failed;
                entry.Error = result.Error;
                entry.Detail = result.Detail;
                entry.Id = result.Id;
                entry.Channels = result.Channels;
                entry.Frames = result.Frames;
                entry.ElapsedMs = result.ElapsedMs;
            }
            else if (result.Ok)
            {
                // ロード中にエントリが外れた。出来た native id はここで返す。
                stale = result.Id;
                orphanReleases++;
            }
        }
        // An orphaned id is returned to the entry's original target after the lock is released.
        if (stale != 0) entry.Target.Release(stale);
        // Cancellation is expected after Release or Bind, so only real failures are logged.
        if (!result.Ok && result.Error != BgmFollowPcmError.Cancelled)
            AppLog.Warn("BgmFollow", $"追従の曲を用意できない ({BgmFollowPcmErrors.Name(result.Error)}): {result.Detail}");
    }

    // ---- 内部状態 -------------------------------------------------------

    internal sealed class Entry
    {
        public readonly BgmFollowPcmKey Key;
        public readonly SongSourceRef Source;
        public readonly int SongChannels;
        public readonly long Binding;
        public readonly IBgmFollowPcmTarget Target;
        /// <summary>
        /// A separate token per entry lets Release or Bind cancel just this load.
        /// </summary>
        public readonly CancellationTokenSource Cts = new();
        public BgmFollowPcmState State;
        public BgmFollowPcmError Error;
        public string? Detail;
        public uint Id;
        public int Channels;
        public long Frames;
        /// <summary>
        /// Written by the loader callback through Interlocked.Exchange.
        /// </summary>
        public long Progress;
        /// <summary>
        /// Changed only under the store lock by Acquire and Release.
        /// </summary>
        public int Holders;
        public double ElapsedMs;
        public Task? Task;
        public Entry(BgmFollowPcmKey key, SongSourceRef source, int songChannels, long binding,
                     IBgmFollowPcmTarget target)
        { Key = key; Source = source; SongChannels = songChannels; Binding = binding; Target = target; }
    }

    /// <summary>
    /// ロード / 共有 / 解放 / 孤児 を数える。
    /// 差し替えが本当に解放されているかの確認用。
    /// </summary>
    internal readonly record struct Counters(
        long LoadsStarted, long LoadsSucceeded, long LoadsFailed, long LoadsCancelled,
        long SharedAcquires, long NativeReleases, long OrphanReleases, long BindChanges,
        int Entries, int RunningWorkers);
}
