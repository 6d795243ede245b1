/*
 * Keeps up to four PCM entries (WSOLA or other segments, plus one plain song) in step with what
 * the control thread asks for on each tick. The per-tick sequence is BeginTick, then Want per
 * spec, then EndTick. BeginTick clears the wanted flags, Want marks matching entries or queues
 * changed specs in pending, and EndTick frees stale entries, applies pending, schedules retries
 * and starts builds. Builds run on long-running tasks that write results back into the shared
 * Entry under sync; an entry's cancellation token makes a late result discard itself. WSOLA chain
 * laps pass processor state forward through continuations, and Clear bumps generation so handovers
 * from older builds are ignored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using static PribeZa.NativeBridge.NativeAudioCoreInterop;

namespace PribeZa
{
    // BGM 追従本線用の PCM 集合。複数の区間(と原曲)の PCM を並行して作り、C++ 静的表に渡す(アプリ設計書 §14.5)。
    internal sealed class BgmFollowSegmentSet
    {
        // C++ 表の容量。
        public const int MaxEntries = 4;

        // 要求されなくなった区間を捨てるまでの猶予 / 読み捨て位置の余裕 / 失敗の再試行間隔 / 失敗を表に出すまでの猶予(ms)。
        public const int KeepMs = 3000;
        /// <summary>
        /// SkipFor converts this to frames: at 48000 Hz, 4000 ms is 192000 frames.
        /// </summary>
        public const int SkipMarginMs = 4000;
        public const int RetryMs = 1000;
        public const int GiveUpMs = 3000;

        // 別 rev の区間が続けて作られた時にビルド開始を待つ間隔(ms)。
        public const int SettleMs = 200;

        // 引き継ぎ状態を保持する上限数。
        private const int MaxContinuations = 3;

        // Clear で進める世代(作成中の古い区間の引き継ぎを破棄するため)。
        private int generation;
        /// <summary>
        /// Receives Release for every PCM id this set frees and is handed to the builder.
        /// </summary>
        private readonly IBgmFollowSegmentTarget target;
        private readonly int sampleRate;
        private readonly BgmFollowPcmKind kind;
        private readonly int songChannels;
        private readonly object sync = new object();
        /// <summary>
        /// Keyed by KeyOf; only EndTick adds entries, after evicting when full, so the count never
        /// exceeds MaxEntries.
        /// </summary>
        private readonly Dictionary<long, Entry> entries = new Dictionary<long, Entry>();
        /// <summary>
        /// Reused key buffer, because DropLocked removes from entries and that cannot happen while
        /// entries is being enumerated.
        /// </summary>
        private readonly List<long> scratch = new List<long>();
        /// <summary>
        /// Specs from Want that need a new entry, with their observed offsets; emptied by
        /// BeginTick, EndTick and Clear.
        /// </summary>
        private readonly List<(BgmFollowBuildSpec Spec, long Offset)> pending = new List<(BgmFollowBuildSpec Spec, long Offset)>();
        // 起動したビルドタスク(表から外れた区間の分も WaitIdle で待つため)。
        private readonly List<Task> builds = new List<Task>();
        /// <summary>
        /// While the opener a spec needs is null, EndTick leaves that spec Waiting and does not
        /// start a build; Clear sets both openers to null.
        /// </summary>
        private Func<IBgmFollowFloatSource> openSource;
        private Func<IBgmFollowFloatSource> openStream;
        /// <summary>
        /// PCM id shown for Plain entries, which are never built here; 0 means none and hides them
        /// from the tables.
        /// </summary>
        private uint plainPcmId;

        // 連鎖の引き継ぎ用の WSOLA プロセッサ状態(§14.5.3)。(ChainStart, Speed, Key, Lap, Input) で引く。
        private readonly List<(ChainKey Key, BgmSpeedPitchProcessor Proc)> continuations
            = new List<(ChainKey Key, BgmSpeedPitchProcessor Proc)>();

        // 使い終わったプロセッサを再利用するプール(アロケート回避)。
        private readonly Stack<BgmSpeedPitchProcessor> processorPool = new Stack<BgmSpeedPitchProcessor>();
        private const int MaxPooledProcessors = 2;

        /// <summary>
        /// Monotonic totals reported by GetCounters; all are changed only under sync.
        /// </summary>
        private long buildsStarted, buildsSucceeded, buildsFailed, buildsCancelled, evictions, continued, retries;

        public BgmFollowSegmentSet(IBgmFollowSegmentTarget target, int sampleRate, BgmFollowPcmKind kind, int songChannels)
        {
            this.target = target;
            this.sampleRate = sampleRate;
            this.kind = kind;
            this.songChannels = songChannels;
        }

        public IBgmFollowSegmentTarget Target => target;
        public int SampleRate => sampleRate;
        public BgmFollowPcmKind Kind => kind;
        public int SongChannels => songChannels;

        // 区間は (SegStart, Rev)、原曲は Rev だけで一意。
        private static long KeyOf(in BgmFollowBuildSpec spec) =>
            spec.Kind == BgmFollowBuildKind.Plain ? (1L << 40) | spec.Rev : ((long)spec.SegStart << 8) | spec.Rev;

        /// <summary>原曲を開く関数。</summary>
        public void SetSource(Func<IBgmFollowFloatSource> open) { lock (sync) openSource = open; }
        /// <summary>配信原曲用の読み手を開く関数。</summary>
        public void SetStreamSource(Func<IBgmFollowFloatSource> open) { lock (sync) openStream = open; }
        /// <summary>
        /// Read by FillTable, FillReady, HasPcm and Snapshot for Plain entries.
        /// </summary>
        public void SetPlainPcm(uint id) { lock (sync) plainPcmId = id; }

        // 配信行は配信の読み手、それ以外は原曲の読み手を返す。
        private Func<IBgmFollowFloatSource> OpenerLocked(in BgmFollowBuildSpec spec)
        {
            // Input 2 picks the stream opener; callers hold sync because the setters and Clear
            // swap these fields.
            if (spec.Input == 2) return openStream;
            return openSource;
        }

        /// <summary>
        /// True while any Plain entry is present, whatever its PCM id.
        /// </summary>
        public bool NeedsPlain { get { lock (sync) { foreach (var e in entries.Values) if (e.Spec.Kind == BgmFollowBuildKind.Plain) return true; return false; } } }

        /// <summary>区間ビルドが原曲を開く必要のあるエントリを持つか。</summary>
        public bool NeedsSource
        {
            get
            {
                lock (sync)
                {
                    // Only segment entries read the song opener; Plain entries and stream rows
                    // (Input 2) do not count.
                    foreach (var e in entries.Values)
                        if (e.Spec.Kind == BgmFollowBuildKind.Segment && e.Spec.Input != 2) return true;
                    return false;
                }
            }
        }

        /// <summary>1 ティック分の予定を突き合わせ、最初に見つかった失敗を返す。</summary>
        public string Tick<TResolver>(bool hasCurrent, in BgmFollowBuildSpec current,
            ReadOnlySpan<(uint SegStart, byte Rev, long Offset)> seen, ref TResolver resolver, long nowMs, out string lastUnknown)
            where TResolver : struct, IBgmFollowBuildResolver
        {
            // Clears the wanted flags and pending before this tick's Want calls.
            BeginTick();
            lastUnknown = null;
            string failure = null;
            if (hasCurrent)
            {
                // The current spec is wanted first, so its failure takes precedence over failures
                // found through the seen points.
                Want(in current, OffsetSeen(seen, current.SegStart, current.Rev), nowMs);
                failure = Failure(in current, nowMs);
            }
            foreach (var p in seen)
            {
                var (segStart, rev, offset) = p;
                // Each seen point is resolved to a spec; repeated points for one pair give the
                // same minimum offset, so a second Want either marks the entry again or queues a
                // duplicate that EndTick merges with the one created first.
                if (resolver.TryResolve(segStart, rev, out var spec, out var unknown))
                {
                    Want(in spec, OffsetSeen(seen, segStart, rev), nowMs);
                    if (failure == null) failure = Failure(in spec, nowMs);
                }
                else if (unknown != null) lastUnknown = unknown;
            }
            EndTick(nowMs);
            return failure;
        }

        /// <summary>観測点のうち (segStart, rev) に属するものの最小サンプル位置(-1 = その予定は観測していない)。</summary>
        internal static long OffsetSeen(ReadOnlySpan<(uint SegStart, byte Rev, long Offset)> seen, uint segStart, byte rev)
        {
            // Only the high four bits of Rev are compared and negative offsets are ignored; e.g.
            // points (100,0x21,500), (100,0x23,300), (100,0x31,50) give 300 for (100,0x20).
            long best = -1;
            foreach (var (s, r, o) in seen)
                if (s == segStart && (r >> 4) == (rev >> 4) && o >= 0 && (best < 0 || o < best)) best = o;
            return best;
        }

        /// <summary>ゲートを通った時だけ、適用済みで準備済みの区間を本文に符号化する。</summary>
        public static int ComposeReady(BgmFollowSegmentSet set, bool gate, bool hasApplied,
            ReadOnlySpan<SsAudioFollowSegment> applied, ReadOnlySpan<(uint SegStart, byte Rev, long Offset)> seen, long marginFrames, Span<byte> dest)
            => ComposeReady(set, gate, hasApplied, applied, seen, marginFrames, null, 0, 0, dest);

        /// <summary>hold オーバーロード(§14.5.8): 区間を猶予の間だけ本文に残す。</summary>
        public static int ComposeReady(BgmFollowSegmentSet set, bool gate, bool hasApplied,
            ReadOnlySpan<SsAudioFollowSegment> applied, ReadOnlySpan<(uint SegStart, byte Rev, long Offset)> seen,
            long marginFrames, BgmFollowReadyHold hold, long nowMs, long holdMs, Span<byte> dest)
        {
            // A closed gate, missing set or missing applied table also empties the hold, so held
            // entries do not outlive a gap.
            if (!gate || set == null || !hasApplied) { hold?.Clear(); return 0; }
            // Six slots, matching the cap FillReady uses, so the stack buffer never overflows.
            Span<BgmFollowReadyBuild> table = stackalloc BgmFollowReadyBuild[MaxEntries + 2];
            int n = set.FillReady(applied, seen, marginFrames, table);
            if (hold != null) n = hold.Filter(table[..n], nowMs, holdMs);
            // Returns whatever Encode reports after writing the ready list into dest.
            return BgmFollowReadyBuilds.Encode(table[..n], dest);
        }

        // ---- ティック単位 API(制御スレッド)----

        public void BeginTick()
        {
            lock (sync)
            {
                // Entries not marked again this tick by Want or EndTick become candidates for
                // release after KeepMs and for eviction.
                foreach (var e in entries.Values) e.WantedThisTick = false;
                pending.Clear();
            }
        }

        /// <summary>このティックにあるべき予定を記録する(内容が違えば pending に積み、EndTick で作り直す)。</summary>
        public void Want(in BgmFollowBuildSpec spec, long observedOffset, long nowMs)
        {
            // None specs are ignored, so they never create or keep an entry.
            if (spec.Kind == BgmFollowBuildKind.None) return;
            long key = KeyOf(in spec);
            lock (sync)
            {
                // An entry with the same content is kept unless its skip point lies past the
                // observed point, since it lacks the frames now needed.
                if (entries.TryGetValue(key, out var e) && e.Spec.SameContent(in spec) && !NeedsEarlierLocked(e, observedOffset))
                {
                    e.WantedThisTick = true;
                    e.WantedMs = nowMs;
                    return;
                }
                // The old entry is left as is here; EndTick drops and replaces it, which keeps
                // Want cheap and free of build starts.
                pending.Add((spec, observedOffset));
            }
        }

        /// <summary>観測点が読み捨て位置より手前なら作り直しが要る。</summary>
        private static bool NeedsEarlierLocked(Entry e, long observedOffset) =>
            e.Spec.Kind == BgmFollowBuildKind.Segment && e.Skip > 0 && observedOffset >= 0 && observedOffset < e.Skip;

        /// <summary>
        /// Picks the entry with the oldest WantedMs among those not wanted this tick; if all are
        /// wanted it returns false and EndTick discards the new spec, which Want queues again on
        /// the next tick.
        /// </summary>
        private bool EvictOneLocked()
        {
            long evictKey = 0;
            Entry best = null;
            foreach (var kv in entries)
            {
                if (kv.Value.WantedThisTick) continue;
                if (best == null || kv.Value.WantedMs < best.WantedMs) { best = kv.Value; evictKey = kv.Key; }
            }
            if (best == null) return false;
            evictions++;
            DropLocked(evictKey, best);
            return true;
        }

        /// <summary>KeepMs を過ぎた不要区間の開放、pending の反映、失敗の再試行、今動かせるビルドの起動(§14.5.4)。</summary>
        public void EndTick(long nowMs)
        {
            // ビルドの開始はロック解放後に行う(タスク内でも sync を取るため)。
            List<Entry> starting = null;
            // Order matters: stale entries are freed first so pending specs find room, and
            // failures are rearmed before the start pass so a retry can begin on this same tick.
            lock (sync)
            {
                scratch.Clear();
                foreach (var kv in entries)
                {
                    // Example: last wanted at 10000 and now 13000 gives 3000, which reaches
                    // KeepMs, so the entry is dropped.
                    if (!kv.Value.WantedThisTick && nowMs - kv.Value.WantedMs >= KeepMs)
                        scratch.Add(kv.Key);
                }
                foreach (long k in scratch) DropLocked(k, entries[k]);
                scratch.Clear();

                foreach (var (spec, offset) in pending)
                {
                    long key = KeyOf(in spec);
                    // A duplicate queued on the same tick finds the entry just created and is only
                    // marked wanted again.
                    if (entries.TryGetValue(key, out var e))
                    {
                        if (e.Spec.SameContent(in spec) && !NeedsEarlierLocked(e, offset))
                        {
                            e.WantedThisTick = true;
                            e.WantedMs = nowMs;
                            continue;
                        }
                        // Changed content or a too-late skip point: the old build is cancelled or
                        // its PCM released before the new entry takes the key.
                        DropLocked(key, e);
                    }
                    // When full and nothing can be evicted the spec is skipped this tick.
                    if (entries.Count >= MaxEntries && !EvictOneLocked()) continue;
                    // Plain entries start in the Plain state and are never built; segments start
                    // Waiting with their skip fixed from the observed offset.
                    entries[key] = new Entry
                    {
                        Spec = spec,
                        Skip = SkipFor(in spec, offset),
                        State = spec.Kind == BgmFollowBuildKind.Plain ? BgmFollowSegmentState.Plain : BgmFollowSegmentState.Waiting,
                        CreatedMs = nowMs, WantedMs = nowMs, WantedThisTick = true
                    };
                }
                pending.Clear();

                foreach (var e in entries.Values)
                {
                    if (e.State == BgmFollowSegmentState.Failed)
                    {
                        // A build failure clears FailStamped, so the first EndTick after it
                        // records FailedAtMs; FailingSinceMs is set only at the first failure of a
                        // run.
                        if (!e.FailStamped)
                        {
                            e.FailStamped = true;
                            e.FailedAtMs = nowMs;
                            if (!e.Failing) { e.Failing = true; e.FailingSinceMs = nowMs; }
                        }
                        // 恒久でない失敗は RetryMs ごとに作り直す(§14.5.7)。
                        if (!e.PermanentFailure && nowMs - e.FailedAtMs >= RetryMs) { e.State = BgmFollowSegmentState.Waiting; retries++; }
                    }
                }

                // 起動できる予定を動かす。
                foreach (var e in entries.Values)
                {
                    // Starts only wanted Waiting entries whose opener exists, whose previous chain
                    // lap is no longer pending, and that are not settling.
                    if (e.State != BgmFollowSegmentState.Waiting || !e.WantedThisTick
                        || OpenerLocked(e.Spec) == null
                        || PredecessorBuildingLocked(in e.Spec)
                        || SettlingLocked(e, nowMs)) continue;
                    // State and token are set under the lock, so a DropLocked before StartBuild
                    // runs still cancels the build.
                    e.State = BgmFollowSegmentState.Building;
                    e.Cts = new CancellationTokenSource();
                    buildsStarted++;
                    (starting ?? (starting = new List<Entry>())).Add(e);
                }
            }

            // StartBuild takes sync itself, and its task does too, so it runs only after the lock
            // is released.
            if (starting != null)
                foreach (var e in starting) StartBuild(e);
        }

        // ---- ビルド(§14.5.3) ----

        // WSOLA 区間は観測位置から SkipMarginMs 手前までを読み捨てる。
        private long SkipFor(in BgmFollowBuildSpec spec, long observed)
        {
            // Only WSOLA segments with a positive observation skip; all others build from the
            // start.
            if (spec.Kind != BgmFollowBuildKind.Segment || !spec.Wsola || observed <= 0) return 0;
            // Example at 48000 Hz: observed 300000 gives 300000 − 192000 = 108000; observed 100000
            // gives 0.
            return Math.Max(0, observed - SkipMarginMs * (long)sampleRate / 1000);
        }

        // 1 つ前の連鎖区間がビルド中/待機中なら true(引き継ぎは直前に出来た状態を待つため後回しにする)。
        private bool PredecessorBuildingLocked(in BgmFollowBuildSpec spec)
        {
            // Holding later laps back lets the previous lap finish and leave its state in
            // continuations before this lap looks it up.
            if (!spec.Wsola || spec.Lap < 1) return false;   // Wsola 以外・lap 0 は引き継ぎを使わないので直列化しない
            // A match needs the same chain start, speed, key and input, lap one lower, and a
            // Waiting or Building state.
            foreach (var kv in entries.Values)
                if ((kv.State == BgmFollowSegmentState.Building || kv.State == BgmFollowSegmentState.Waiting)
                    && kv.Spec.Kind == BgmFollowBuildKind.Segment && kv.Spec.ChainStart == spec.ChainStart
                    && kv.Spec.Speed == spec.Speed && kv.Spec.Key == spec.Key && kv.Spec.Input == spec.Input
                    && kv.Spec.Lap == spec.Lap - 1) return true;
            return false;
        }

        private bool SettlingLocked(Entry e, long nowMs)
        {
            // Plain entries and entries at least SettleMs old never wait.
            if (e.Spec.Kind != BgmFollowBuildKind.Segment) return false;
            long age = nowMs - e.CreatedMs;
            if (age >= SettleMs) return false;
            // 別 rev の区間が SettleMs 以内に作られた時だけ抑える。
            foreach (var kv in entries.Values)
            {
                // Only entries with the same high nibble of Rev but a different low nibble hold
                // this one back.
                if (ReferenceEquals(kv, e) || (kv.Spec.Rev >> 4) != (e.Spec.Rev >> 4)
                    || (kv.Spec.Rev & 0xF) == (e.Spec.Rev & 0xF)) continue;
                long d = e.CreatedMs - kv.CreatedMs;
                // Example: this entry created at 1050 and another at 1000 gives 50, so it waits
                // until its age reaches 200 at 1250; entries created together both wait.
                if (d >= 0 && d < SettleMs) return true;
            }
            return false;
        }

        // 時間をおいても直らない失敗は再試行しない。
        private static bool IsPermanent(BgmFollowSegmentError error) =>
            error == BgmFollowSegmentError.FormatMismatch || error == BgmFollowSegmentError.TooLong || error == BgmFollowSegmentError.Empty;

        /// <summary>
        /// Returns null when the pool is empty; callers either allocate or pass null to the
        /// builder.
        /// </summary>
        private BgmSpeedPitchProcessor RentProcessorLocked() => processorPool.Count > 0 ? processorPool.Pop() : null;

        private void ReturnProcessorLocked(BgmSpeedPitchProcessor p)
        {
            // Null is ignored and anything beyond two pooled processors is left to the garbage
            // collector.
            if (p != null && processorPool.Count < MaxPooledProcessors) processorPool.Push(p);
        }

        // 区間のビルドを別スレッドで始める(呼び出しはロック解放後)。
        private void StartBuild(Entry e)
        {
            Func<IBgmFollowFloatSource> open;
            int gen;
            BgmSpeedPitchProcessor resume = null, work = null;
            // The spec is copied before the task starts, so the build uses the content as
            // scheduled even if the entry changes later.
            var spec = e.Spec;            // 起動時点の内容をキャプチャ
            Task task;
            lock (sync)
            {
                open = OpenerLocked(spec);
                // Captured so a handover arriving after Clear can be recognised and ignored.
                gen = generation;

                // The opener may have been cleared between EndTick and this call; the entry
                // returns to Waiting and is tried again later.
                if (open == null)
                {
                    // 原曲を開けない時は起動せず待つ状態に戻す。
                    e.State = BgmFollowSegmentState.Waiting;
                    e.Cts?.Dispose(); e.Cts = null;
                    return;
                }

                // Lap n copies the state stored for lap n−1 into a pooled or new processor; the
                // stored state stays in continuations.
                if (spec.Wsola && spec.Lap >= 1)
                {
                    var chainKey = new ChainKey(spec.ChainStart, spec.Speed, spec.Key, spec.Lap - 1, spec.Input);  // 直前の連鎖区間の引き継ぎ状態
                    foreach (var (k, p) in continuations)
                        if (k == chainKey) { resume = RentProcessorLocked() ?? new BgmSpeedPitchProcessor(); resume.CopyFrom(p); continued++; break; }
                }
                // Without a continuation, a WSOLA build gets a pooled processor if one is
                // available, otherwise null.
                if (spec.Wsola && resume == null) work = RentProcessorLocked();
            }
            var skip = e.Skip;
            var ct = e.Cts.Token;
            task = new Task(() =>
            {
                // Lower priority keeps builds behind the audio and control threads; a failure to
                // set it is ignored.
                try { Thread.CurrentThread.Priority = ThreadPriority.BelowNormal; } catch { }
                bool handedOver = false;
                var r = BgmFollowSegmentBuilder.Build(target, open, in spec, kind, songChannels, sampleRate, skip, ct,
                    setPcmId: id => { lock (sync) if (!ct.IsCancellationRequested) e.PcmId = id; },
                    publish: p => Interlocked.Exchange(ref e.Published, p),
                    resumeRtState: resume,
                    onHandover: proc => { lock (sync) { if (gen != generation) return; var k = new ChainKey(spec.ChainStart, spec.Speed, spec.Key, spec.Lap, spec.Input);
                        for (int i = continuations.Count - 1; i >= 0; i--) if (continuations[i].Key == k) { ReturnProcessorLocked(continuations[i].Proc); continuations.RemoveAt(i); }   // 置き換わる旧状態はプールに返す
                        if (continuations.Count >= MaxContinuations) { ReturnProcessorLocked(continuations[0].Proc); continuations.RemoveAt(0); }  // 上限を超えたら最古を捨てる
                        continuations.Add((k, proc)); handedOver = true; } },
                    rtState: work);
                uint stalePcm = 0;
                lock (sync)
                {
                    // After a handover neither resume nor work goes back to the pool.
                    if (!handedOver) { ReturnProcessorLocked(resume); ReturnProcessorLocked(work); }   // 引き継がなかったプロセッサはプールに返す
                    if (r.Error == BgmFollowSegmentError.Cancelled) buildsCancelled++;
                    else if (r.Ok) buildsSucceeded++;
                    else buildsFailed++;

                    // Results of a cancelled build are not written back, since the entry may
                    // already be dropped or replaced.
                    if (!ct.IsCancellationRequested)
                    {
                        e.BuildMs = r.ElapsedMs;
                        e.Frames = r.Frames;
                        // Success clears the failure run, so a later failure starts a new GiveUpMs
                        // window.
                        if (r.Ok) { e.State = BgmFollowSegmentState.Ready; e.Error = null; e.PcmId = r.Id; e.Failing = false; e.PermanentFailure = false; }
                        else
                        {
                            e.State = BgmFollowSegmentState.Failed;
                            e.Error = BgmFollowSegmentBuilder.ErrorName(r.Error) + (r.Detail is null ? "" : ": " + r.Detail);
                            e.PcmId = 0;
                            e.PermanentFailure = IsPermanent(r.Error);
                            // Cleared so the next EndTick stamps the failure time and counts from
                            // it for RetryMs.
                            e.FailStamped = false;
                            e.Failures++;
                        }
                    }
                    else if (r.Ok) stalePcm = r.Id;
                }
                if (stalePcm != 0) target.Release(stalePcm);
                if (!r.Ok && r.Error != BgmFollowSegmentError.Cancelled)
                    AppLog.Warn("BgmFollow", $"追従の区間の PCM を作れない ({BgmFollowSegmentBuilder.ErrorName(r.Error)}): {r.Detail}");
            }, CancellationToken.None, TaskCreationOptions.LongRunning);
            // The task is created unstarted and recorded in builds before Start, so WaitIdle sees
            // it even if the entry is dropped; finished tasks are pruned on each start.
            lock (sync) { e.Task = task; builds.RemoveAll(t => t.IsCompleted); builds.Add(task); }
            task.Start(TaskScheduler.Default);
        }

        // ビルド中なら中断を依頼し、準備済みなら PCM を解放する。
        private void DropLocked(long key, Entry e)
        {
            // A Building entry's PCM is not released here; its task either skips write-back or
            // releases the finished PCM itself.
            entries.Remove(key);
            if (e.State == BgmFollowSegmentState.Building) e.Cts?.Cancel();
            else if (e.State == BgmFollowSegmentState.Ready && e.PcmId != 0) target.Release(e.PcmId);
            // Plain entries keep the shared plainPcmId, which only SetPlainPcm and Clear change.
            e.PcmId = 0;
        }

        /// <summary>spec のビルドの失敗理由(恒久失敗か GiveUpMs 以上続いた時だけ。それ以外は null)。</summary>
        public string Failure(in BgmFollowBuildSpec spec, long nowMs)
        {
            // Plain entries never report a failure.
            if (spec.Kind != BgmFollowBuildKind.Segment) return null;
            lock (sync)
            {
                // An entry under the same key but with other content belongs to a different spec
                // and is ignored.
                if (!entries.TryGetValue(KeyOf(in spec), out var e) || !e.Spec.SameContent(in spec)) return null;
                if (!e.Failing) return null;
                // Example: failing since 2000 reports at 5000 but not at 4999; permanent failures
                // report at once.
                return e.PermanentFailure || nowMs - e.FailingSinceMs >= GiveUpMs ? (e.Error ?? "failed") : null;
            }
        }

        // ---- 公開表 ----

        /// <summary>公開表を dest に詰める。</summary>
        public int FillTable(Span<SsAudioFollowSegment> dest)
        {
            int n = 0;
            lock (sync)
                foreach (var e in entries.Values)
                {
                    if (n >= dest.Length) break;
                    // A Building entry appears as soon as the builder has reported its PCM id
                    // through setPcmId.
                    uint pcm = e.Spec.Kind == BgmFollowBuildKind.Plain ? plainPcmId : e.PcmId;
                    if (pcm == 0) continue;
                    // Entries are written in dictionary order and cut off at dest's length; Flags
                    // bit 1 marks the plain song, and BaseFrame is the segment start plus skipped
                    // frames.
                    dest[n++] = new SsAudioFollowSegment
                    {
                        PcmId = pcm,
                        SegStart = e.Spec.Kind == BgmFollowBuildKind.Plain ? 0 : e.Spec.SegStart,
                        Rev = e.Spec.Rev,
                        Flags = e.Spec.Kind == BgmFollowBuildKind.Plain ? 1u : 0u,
                        BaseFrame = e.Spec.Kind == BgmFollowBuildKind.Plain ? 0L : e.Spec.SegStart + e.Skip
                    };
                }
            return n;
        }

        /// <summary>原曲以外で速度が 1 でない区間の (SegStart, 速度) を積む。同じ SegStart は 1 枠にまとめ、
        /// 枠が足りなければ要求の最も古い枠を置き換える。</summary>
        public int FillSpeeds(Span<uint> segStart, Span<double> speed)
        {
            // The slot count is the shorter span; wanted holds the newest WantedMs per slot for
            // replacement.
            int n = Math.Min(segStart.Length, speed.Length), f = 0;
            Span<long> wanted = stackalloc long[n];
            lock (sync)
                foreach (var e in entries.Values)
                {
                    if (e.Spec.Kind == BgmFollowBuildKind.Plain || e.Spec.Speed == 1.0 || !double.IsFinite(e.Spec.Speed)) continue;
                    int slot = -1;
                    // Entries with the same SegStart share a slot that keeps the first speed and
                    // the newest WantedMs.
                    for (int k = 0; k < f; k++) if (segStart[k] == e.Spec.SegStart) { slot = k; break; }
                    if (slot >= 0) { if (e.WantedMs > wanted[slot]) wanted[slot] = e.WantedMs; continue; }
                    int j = f < n ? f++ : -1;       // 枠が余っている間は枠を埋める
                    if (j < 0)                      // 満杯: 最も古い要求の枠を置き換える
                    {
                        int oldest = 0;
                        for (int k = 1; k < n; k++) if (wanted[k] < wanted[oldest]) oldest = k;
                        // Example with two slots wanted at 100 and 200: an entry wanted at 150
                        // replaces the first; one wanted at 90 is skipped.
                        if (e.WantedMs <= wanted[oldest]) continue;
                        j = oldest;
                    }
                    segStart[j] = e.Spec.SegStart; speed[j] = e.Spec.Speed; wanted[j] = e.WantedMs;
                }
            // Replacements do not raise f, so the count never exceeds the slot count.
            return f;
        }

        // ---- 適用確認つき表合成(アプリ設計書 §14.3.2/§14.4.5)----

        /// <summary>適用確認済みで準備できた区間を dest に詰め、並べ替える。</summary>
        public int FillReady(ReadOnlySpan<SsAudioFollowSegment> applied, ReadOnlySpan<(uint SegStart, byte Rev, long Offset)> seen,
            long marginFrames, Span<BgmFollowReadyBuild> dest)
        {
            int f = 0;
            // Never more than six slots, matching ComposeReady's stack buffer.
            int cap = Math.Min(dest.Length, MaxEntries + 2);
            lock (sync)
                foreach (var e in entries.Values)
                {
                    if (f >= cap) break;
                    bool plain = e.Spec.Kind == BgmFollowBuildKind.Plain;
                    uint id = plain ? plainPcmId : e.PcmId;
                    if (id == 0) continue;                                   // 公開表と同じ決まり
                    // Segments must also be far enough built ahead of the play position; the plain
                    // song only needs its id.
                    if (!plain && !SegmentReadyLocked(e, seen, marginFrames)) continue;
                    long baseFrame = plain ? 0 : e.Spec.SegStart + e.Skip;
                    // The ready record stores BaseFrame as uint, so larger positions are left out.
                    if (baseFrame > uint.MaxValue) continue;
                    var b = plain ? new BgmFollowReadyBuild(0, 0, e.Spec.Rev, 1)
                                  : new BgmFollowReadyBuild(e.Spec.SegStart, (uint)baseFrame, e.Spec.Rev, 0);
                    // Only entries the applied table already confirms are taken, so nothing is
                    // announced before it is applied.
                    if (InApplied(applied, id, in b)) dest[f++] = b;
                }
            BgmFollowReadyBuilds.Sort(dest[..f]);
            return f;
        }

        /// <summary>
        /// Published is read atomically because the build thread writes it with
        /// Interlocked.Exchange.
        /// </summary>
        private static bool SegmentReadyLocked(Entry e, ReadOnlySpan<(uint SegStart, byte Rev, long Offset)> seen, long marginFrames) =>
            ReadyForGate(e.State, e.Spec.SegStart, e.Spec.Rev, e.Skip, Interlocked.Read(ref e.Published), seen, marginFrames);

        /// <summary>Ready か、Building で観測位置より marginFrames 以上先まで出来ていれば true。</summary>
        internal static bool ReadyForGate(BgmFollowSegmentState state, uint segStart, byte rev, long skip, long published,
            ReadOnlySpan<(uint SegStart, byte Rev, long Offset)> seen, long marginFrames)
        {
            // A Ready entry passes; Waiting, Failed and other states never pass.
            if (state == BgmFollowSegmentState.Ready) return true;
            if (state != BgmFollowSegmentState.Building) return false;
            long need = skip;
            foreach (var (s, r, o) in seen) if (s == segStart && (r >> 4) == (rev >> 4) && o > need) need = o;
            // Example: skip 1000 and published 5000 cover up to 6000; seen offset 4000 and margin
            // 1500 need 5500, so true; with no later seen point need stays at the skip.
            return skip + published >= need + marginFrames;
        }

        // applied に同じ id・Rev・種別(と区間なら同じ位置)で載っているか。
        private static bool InApplied(ReadOnlySpan<SsAudioFollowSegment> applied, uint id, in BgmFollowReadyBuild b)
        {
            foreach (var a in applied)
            {
                // Only the low byte of the applied Rev is compared.
                if (a.PcmId != id || (byte)a.Rev != b.Rev) continue;
                bool planned = (a.Flags & 1u) != 0;
                if (planned != b.AnyStart) continue;
                // The plain song matches on id, Rev and flag; a segment must also match SegStart
                // and BaseFrame.
                if (planned || a.SegStart == b.SegStart && a.BaseFrame == b.BaseFrame) return true;
            }
            return false;
        }

        public bool HasPcm(in BgmFollowBuildSpec spec)
        {
            lock (sync)
            {
                // Plain entries report the shared plain id, not their own.
                if (!entries.TryGetValue(KeyOf(in spec), out var e)) return false;
                return e.Spec.Kind == BgmFollowBuildKind.Plain ? plainPcmId != 0 : e.PcmId != 0;
            }
        }

        // ---- 破棄 ----

        /// <summary>全区間を捨て、読み手と引き継ぎ状態を消して世代を進める。</summary>
        public void Clear()
        {
            // Drops every entry, which cancels running builds and releases ready PCM, and clears
            // the openers so nothing new can start until they are set again.
            lock (sync)
            {
                scratch.Clear();
                foreach (var k in entries.Keys) scratch.Add(k);
                foreach (var k in scratch) DropLocked(k, entries[k]);
                scratch.Clear();
                pending.Clear();
                openSource = null;
                openStream = null;
                plainPcmId = 0;
                foreach (var (_, proc) in continuations) ReturnProcessorLocked(proc);   // 引き継ぎの記録を持ち越さない
                continuations.Clear();
                // Builds already running keep their old value and their onHandover stores nothing.
                generation++;   // 作成中の古い区間の引き継ぎを破棄させる
            }
        }

        /// <summary>ビルドタスクの終了を最大 timeoutMs 待つ。</summary>
        public bool WaitIdle(int timeoutMs)
        {
            // Includes finished tasks of live entries and unfinished tasks of entries already
            // dropped.
            var tasks = new List<Task>();
            lock (sync)
            {
                foreach (var kv in entries.Values)
                    if (kv.Task is Task t) tasks.Add(t);
                foreach (var b in builds)
                    if (!b.IsCompleted) tasks.Add(b);
            }
            // A task that ended with an exception counts as finished, so this then returns true.
            try { return Task.WaitAll(tasks.ToArray(), timeoutMs); } catch (AggregateException) { return true; }
        }

        // ---- 観測(§14.5.7)----

        public int Count { get { lock (sync) return entries.Count; } }
        public Counters GetCounters()
        {
            // Entries, Continuations and PooledProcessors are current counts; the rest are running
            // totals.
            lock (sync) return new Counters(buildsStarted, buildsSucceeded, buildsFailed, buildsCancelled, evictions, entries.Count, continued, continuations.Count, retries, processorPool.Count);
        }

        /// <summary>画面向けのスナップショット。</summary>
        public List<BgmFollowSegmentInfo> Snapshot(long nowMs)
        {
            // The age column is the time since the entry was last wanted.
            var list = new List<BgmFollowSegmentInfo>();
            lock (sync)
                foreach (var e in entries.Values)
                {
                    bool plain = e.Spec.Kind == BgmFollowBuildKind.Plain;
                    list.Add(new BgmFollowSegmentInfo(
                        e.Spec.SegStart, e.Spec.Rev, plain, e.Spec.Describe(), e.State,
                        plain ? plainPcmId : e.PcmId, e.Skip, Interlocked.Read(ref e.Published), e.Frames,
                        e.Error, e.BuildMs, nowMs - e.WantedMs, e.Failures));
                }
            return list;
        }

        /// <summary>
        /// Mutated by the control thread and by its build task, always under sync except Published.
        /// </summary>
        private sealed class Entry
        {
            public BgmFollowBuildSpec Spec;
            public long Skip;                 // 先頭から読み捨てるフレーム数
            public uint PcmId;
            public long Published;            // 発行済みフレーム数(Interlocked で読む)
            public BgmFollowSegmentState State;
            public string Error;
            public bool PermanentFailure;
            /// <summary>
            /// False right after a build fails; EndTick sets it once it records FailedAtMs.
            /// </summary>
            public bool FailStamped;
            public long FailedAtMs;
            /// <summary>
            /// Stays true across retries until a success, so FailingSinceMs marks the first failure
            /// of the run for GiveUpMs.
            /// </summary>
            public bool Failing;
            public long FailingSinceMs;
            public int Failures;
            /// <summary>
            /// Compared by SettlingLocked to hold back builds of sibling revisions.
            /// </summary>
            public long CreatedMs;
            public long WantedMs;
            public bool WantedThisTick;
            /// <summary>
            /// Created when the build is scheduled and cancelled by DropLocked.
            /// </summary>
            public CancellationTokenSource Cts;
            public Task Task;
            public double BuildMs;
            public long Frames;
        }

        // 引き継ぎ状態を引く鍵。
        private readonly record struct ChainKey(long ChainStart, double Speed, int Key, int Lap, byte Input);

        // 観測用のカウンタ。
        internal readonly record struct Counters(long Started, long Succeeded, long Failed, long Cancelled, long Evictions, int Entries,
            long Continued = 0, int Continuations = 0, long Retries = 0, int PooledProcessors = 0);
    }
}
