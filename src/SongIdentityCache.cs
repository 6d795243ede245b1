/*
 * Keeps a per-file cache of audio and sound identifiers, keyed by normalized path and persisted as
 * XML. A cached entry is reused only while the file's size and last-write time still match what
 * was stored. GetOrComputeAsync answers from the cache at once, or else registers a Pending entry
 * for the key and queues it. A single background thread, started on demand, takes keys from the
 * high queue before the normal one and runs the computation. Callers asking for the same key share
 * one Pending entry, and the work is cancelled only when every cancellable waiter gave up and no
 * caller waits without a token. The dictionaries, queues, worker reference and dirty state are all
 * guarded by sync, and saves write a snapshot under saveLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace PribeZa
{
    /// <summary>
    /// 曲の SoundId / AudioId のオンデマンド計算と永続キャッシュ。
    ///
    /// 性能方針: この計算は秒単位の重作業なので、呼び出し元をブロックさせない。`GetOrComputeAsync` は必ず非同期で返し、
    /// 計算は専用の低優先度スレッドで直列に行う。同一ファイルの重複計算は pending テーブルで合流させる。
    /// </summary>
    public sealed class SongIdentityCache
    {
        /// <summary>
        /// Guards only the lazy creation of the shared instance.
        /// </summary>
        static readonly object instanceLock = new object();
        static SongIdentityCache instance;

        /// <summary>エントリ数の上限 (これを超えたら lastUsedTicks の古い方から捨てる)</summary>
        const int MaxEntries = 20000;
        /// <summary>
        /// Trimming starts only once the count exceeds MaxEntries + TrimSlack (22000) and then cuts
        /// back to 20000, so it does not run on every insert past the limit.
        /// </summary>
        const int TrimSlack = 2000;

        public static SongIdentityCache Instance
        {
            get
            {
                lock (instanceLock)
                {
                    // When the last settings load failed, the instance is created read-only:
                    // nothing is loaded from disk and nothing is written back.
                    if (instance == null)
                        instance = new SongIdentityCache(Path.Combine(AppSetting.CurrentSettingDir, "SongIdentityCache.xml"), AppSetting.LastLoadFailed);
                    return instance;
                }
            }
        }

        /// <summary>
        /// Guards cache, pending, both queues, lastErrors, worker, dirty and dirtySinceTick; every
        /// access to them below happens inside this lock.
        /// </summary>
        readonly object sync = new object();
        /// <summary>
        /// Keeps Flush and the worker's own saves from writing the file at the same time; it is
        /// taken outside sync so serializing and writing do not block lookups.
        /// </summary>
        readonly object saveLock = new object();

        readonly Dictionary<string, SongIdentityEntry> cache = new Dictionary<string, SongIdentityEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds one Pending per key from the moment it is queued until the worker finishes it, so
        /// concurrent requests join the same task.
        /// </summary>
        readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both queues may hold duplicate or stale keys; the worker skips any key whose pending
        /// entry is gone or already started.
        /// </summary>
        readonly Queue<string> highQueue = new Queue<string>();
        readonly Queue<string> normalQueue = new Queue<string>();
        readonly Dictionary<string, string> lastErrors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set after each request to wake a worker that is waiting out its idle timeout.
        /// </summary>
        readonly AutoResetEvent signal = new AutoResetEvent(false);

        /// <summary>設定 load が失敗したランでは永続化しない</summary>
        readonly string cacheFilePath;
        readonly bool readOnly;

        /// <summary>
        /// Null when no worker thread is running; EnsureWorker sets it and the worker clears it
        /// when it exits.
        /// </summary>
        Thread worker;
        bool dirty;
        /// <summary>
        /// Environment.TickCount64 value taken when dirty first turned true; the busy-save check
        /// measures from it.
        /// </summary>
        long dirtySinceTick;

        /// <summary>計算が 1 件成功するたび</summary>
        public event Action<SongIdentityRecord> Resolved;

        /// <summary>計算を始めた曲</summary>
        internal Action<string> ComputeStarting { get; set; }

        /// <summary>
        /// How long the worker waits for new work before saving and exiting; values below 1 are
        /// treated as 1 ms.
        /// </summary>
        public int IdleSaveMs { get; set; } = 5000;
        /// <summary>ランタイム統計 (ログ・テスト用)</summary>
        public int ComputeCount { get { return Volatile.Read(ref computeCount); } }
        public int CancelledCount { get { return Volatile.Read(ref cancelledCount); } }
        public int SaveCount { get { return Volatile.Read(ref saveCount); } }
        public int Count { get { lock (sync) return cache.Count; } }

        int computeCount, cancelledCount, saveCount;

        public SongIdentityCache(string cacheFilePath, bool readOnly)
        {
            this.cacheFilePath = cacheFilePath;
            this.readOnly = readOnly;
            Load();
        }

        /// <summary>計算待ちまたは計算中か</summary>
        public bool IsPending(string path)
        {
            // Also true while the key is only queued and the computation has not started.
            var key = NormalizeKey(path);
            lock (sync) return pending.ContainsKey(key);
        }

        /// <summary>直近の計算失敗理由 (記録なし・今は失敗していないなら null)</summary>
        public string LastError(string path)
        {
            var key = NormalizeKey(path);
            lock (sync) return lastErrors.TryGetValue(key, out var e) ? e : null;
        }

        /// <summary>
        /// ファイルを 1 回 stat して、登録済みで (サイズ, 更新時刻) が一致すればキャッシュヒット。
        /// ブロックする計算はしない。
        /// </summary>
        public bool TryGetFresh(string path, out SongIdentityRecord record)
        {
            record = null;
            var key = NormalizeKey(path);
            if (!TryStat(key, out var len, out var time))
                return false;
            return TryGetCached(key, len, time, out record);
        }

        /// <summary>
        /// (サイズ, 更新時刻) がキャッシュの登録と一致するときだけヒット。stat は呼び出し側が行う。
        /// </summary>
        public bool TryGetCached(string path, long fileLength, long lastWriteTicks, out SongIdentityRecord record)
        {
            var key = NormalizeKey(path);
            lock (sync)
            {
                // A hit needs an exact size and timestamp match and both stored hex strings must
                // parse; an entry that fails to parse simply misses, and a later computation
                // overwrites it.
                if (cache.TryGetValue(key, out var e)
                    && e.fileLength == fileLength && e.lastWriteTicks == lastWriteTicks
                    && SongIdentity.TryParseHex(e.audioId, out var audioId)
                    && SongIdentity.TryParseHex(e.soundId, out var soundId))
                {
                    // Refreshing the use time keeps entries that are read from being trimmed; it
                    // does not set dirty, so the new time reaches disk only with the next save.
                    e.lastUsedTicks = DateTime.UtcNow.Ticks;
                    record = new SongIdentityRecord(key, e.fileLength, e.lastWriteTicks, audioId, soundId, e.soundBytes, (SongSoundKind)e.kind);
                    return true;
                }
            }
            record = null;
            return false;
        }

        public Task<SongIdentityRecord> GetOrComputeAsync(string path, bool highPriority = false, CancellationToken ct = default(CancellationToken))
        {
            if (string.IsNullOrEmpty(path))
                return Task.FromResult<SongIdentityRecord>(null);
            if (ct.IsCancellationRequested)
                return Task.FromCanceled<SongIdentityRecord>(ct);

            var key = NormalizeKey(path);
            long length, lastWriteTicks;
            if (!TryStat(key, out length, out lastWriteTicks))
            {
                // A missing or unreadable file gives a null result and a recorded error rather
                // than an exception.
                lock (sync) RememberError(key, "ファイルが無い");
                return Task.FromResult<SongIdentityRecord>(null);
            }
            if (TryGetCached(key, length, lastWriteTicks, out var hit))
                return Task.FromResult<SongIdentityRecord>(hit);

            Pending p;
            lock (sync)
            {
                // A pending entry that was already cancelled is replaced by a fresh one, so a new
                // caller is not attached to a computation that is being abandoned.
                if (!pending.TryGetValue(key, out p) || p.Cts.IsCancellationRequested)
                {
                    p = new Pending();
                    pending[key] = p;
                    (highPriority ? highQueue : normalQueue).Enqueue(key);
                }
                else if (highPriority && !p.Started)
                {
                    // プロモート: まだ始まっていないので、優先キューにもう一本積んでおく (ワーカーは始めた時点で 1 件だけ取るので二重には走らない)
                    highQueue.Enqueue(key);
                }
                // Callers with a cancellable token are counted as waiters; a caller without one
                // pins the entry, after which waiters leaving can no longer cancel it.
                if (ct.CanBeCanceled) p.Waiters++;
                else p.Pinned = true;
            }
            // The worker is made to exist before it is signalled, so a key queued here is always
            // picked up.
            EnsureWorker();
            signal.Set();

            // Callers that cannot cancel get the shared task directly.
            return ct.CanBeCanceled ? WaitAsync(p, ct) : p.Tcs.Task;
        }

        async Task<SongIdentityRecord> WaitAsync(Pending p, CancellationToken ct)
        {
            try
            {
                // WaitAsync stops only this caller's wait when its token fires; the shared task
                // keeps running for the others.
                return await p.Tcs.Task.WaitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancelled waits decrement the count. With two waiters, the first cancelling
                // leaves 1 and nothing happens; the second brings it to 0 and cancels the
                // computation unless the entry is pinned.
                lock (sync)
                    if (--p.Waiters <= 0 && !p.Pinned)
                        p.Cts.Cancel();
                throw;
            }
        }

        sealed class Pending
        {
            /// <summary>
            /// Completion happens on the worker thread, and asynchronous continuations keep
            /// callers' code from running inline there.
            /// </summary>
            public readonly TaskCompletionSource<SongIdentityRecord> Tcs = new TaskCompletionSource<SongIdentityRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly CancellationTokenSource Cts = new CancellationTokenSource();
            public int Waiters;
            public bool Pinned;
            public bool Started;
        }

        public void Flush()
        {
            SaveIfDirty();
        }

        void EnsureWorker()
        {
            lock (sync)
            {
                // At most one worker thread runs at a time.
                if (worker != null) return;
                // Below Normal: 計算は数十秒かかり得る。UI スレッドにも音の描画スレッドにも譲る。
                worker = new Thread(WorkerLoop) { IsBackground = true, Name = "SongIdentity", Priority = ThreadPriority.BelowNormal };
                worker.Start();
            }
        }

        void WorkerLoop()
        {
            try
            {
                while (true)
                {
                    string key = null;
                    Pending p = null;
                    lock (sync)
                    {
                        // Stale or duplicate keys are dropped until one unstarted key is found or
                        // both queues are empty.
                        while (key == null && (highQueue.Count > 0 || normalQueue.Count > 0))
                        {
                            var k = highQueue.Count > 0 ? highQueue.Dequeue() : normalQueue.Dequeue();
                            if (pending.TryGetValue(k, out var q) && !q.Started)
                            {
                                // A request cancelled before it started is completed as cancelled
                                // without any computation.
                                if (q.Cts.IsCancellationRequested)
                                {
                                    pending.Remove(k);
                                    q.Tcs.TrySetCanceled();
                                    Interlocked.Increment(ref cancelledCount);
                                    continue;
                                }
                                q.Started = true;
                                key = k; p = q;
                            }
                        }
                    }

                    if (key == null)
                    {
                        // A signal means new work, so the queues are checked again; only a timeout
                        // counts as idle.
                        if (signal.WaitOne(Math.Max(1, IdleSaveMs)))
                            continue;
                        // アイドル: dirty があるなら保存
                        SaveIfDirty();
                        lock (sync)
                        {
                            // The queues are checked again under the lock before the worker gives
                            // itself up. Work queued before this point keeps the thread running,
                            // and work queued after it finds worker null, so EnsureWorker starts a
                            // new thread.
                            if (highQueue.Count == 0 && normalQueue.Count == 0)
                            {
                                worker = null;
                                return;
                            }
                        }
                        continue;
                    }

                    SongIdentityRecord rec = null;
                    bool cancelled = false;
                    try
                    {
                        // An exception is logged and treated as a null result, so waiters receive
                        // null rather than a fault.
                        rec = ComputeOne(key, p.Cts.Token, out cancelled);
                    }
                    catch (Exception ex) { AppLog.Warn("SongIdentity", "identity compute failed", ex); }

                    // The reference check keeps a finished, cancelled entry from removing a newer
                    // Pending that replaced it under the same key.
                    lock (sync)
                        if (pending.TryGetValue(key, out var cur) && ReferenceEquals(cur, p))
                            pending.Remove(key);

                    if (cancelled)
                    {
                        Interlocked.Increment(ref cancelledCount);
                        p.Tcs.TrySetCanceled();
                    }
                    else
                    {
                        p.Tcs.TrySetResult(rec);
                    }

                    // Resolved runs on the worker thread, and an exception from a handler is
                    // logged so it cannot stop the loop.
                    if (rec != null)
                    {
                        try { Resolved?.Invoke(rec); }
                        catch (Exception ex) { AppLog.Warn("SongIdentity", "Resolved handler failed", ex); }
                    }

                    bool overdue;
                    // While the queues keep the worker busy, it still saves once a minute has
                    // passed since the first unsaved change. For example, dirty since tick 10000
                    // and checked at 70500 gives 60500 >= 60000, so it saves.
                    lock (sync) overdue = dirty && (Environment.TickCount64 - dirtySinceTick >= BusySaveIntervalMs);
                    if (overdue) SaveIfDirty();
                }
            }
            finally
            {
                // If the loop leaves through an exception, the slot is freed so a new worker can
                // start; the reference check avoids clearing a thread that has already replaced
                // this one.
                lock (sync)
                    if (ReferenceEquals(worker, Thread.CurrentThread))
                        worker = null;
            }
        }

        /// <summary>1 件だけ計算して返す。登録済みで stat が一致していれば計算せずにそれを返す (スロット待ちの間に終わっていることがある)。</summary>
        SongIdentityRecord ComputeOne(string key, CancellationToken ct, out bool cancelled)
        {
            cancelled = false;
            if (!TryStat(key, out var length, out var lastWriteTicks))
            {
                lock (sync) RememberError(key, "ファイルが無い");
                return null;
            }
            // Another computation or an earlier queued duplicate may already have filled the cache
            // while this key waited.
            if (TryGetCached(key, length, lastWriteTicks, out var hit))
                return hit;

            Interlocked.Increment(ref computeCount);
            ComputeStarting?.Invoke(key);
            var r = SongIdentity.Compute(key, ct);
            if (r.Status == SongIdentityStatus.Cancelled)
            {
                cancelled = true;
                return null;
            }
            // The file is checked again after computing; if its size or timestamp changed during
            // the work, the result is discarded and not cached.
            if (r.Ok && (!TryStat(key, out var length2, out var time2) || length2 != length || time2 != lastWriteTicks))
            {
                lock (sync) RememberError(key, "計算中にファイルが変わった");
                return null;
            }
            if (!r.Ok)
            {
                // When the computation gives no error text, the status name is recorded instead.
                lock (sync) RememberError(key, r.Error ?? r.Status.ToString());
                return null;
            }

            var rec = new SongIdentityRecord(key, length, lastWriteTicks, r.AudioId, r.SoundId, r.Layout.SoundBytes, r.Layout.Kind);
            lock (sync)
            {
                lastErrors.Remove(key);
                if (!cache.TryGetValue(key, out var e))
                    cache[key] = e = new SongIdentityEntry { path = key };
                e.fileLength = length;
                e.lastWriteTicks = lastWriteTicks;
                e.audioId = SongIdentity.ToHex(rec.AudioId);
                e.soundId = SongIdentity.ToHex(rec.SoundId);
                e.soundBytes = rec.SoundBytes;
                e.kind = (byte)rec.Kind;
                e.lastUsedTicks = DateTime.UtcNow.Ticks;
                // The busy-save timer starts only at the first change after a save.
                if (!dirty) dirtySinceTick = Environment.TickCount64;
                dirty = true;
                if (cache.Count > MaxEntries + TrimSlack) TrimUnlocked();
            }
            return rec;
        }

        void RememberError(string key, string error)
        {
            // Once 64 errors are stored and a new key arrives, the whole table is cleared instead
            // of evicting one entry; the caller must hold sync.
            if (lastErrors.Count >= MaxErrors && !lastErrors.ContainsKey(key))
                lastErrors.Clear();
            lastErrors[key] = error;
        }

        void TrimUnlocked()
        {
            // The caller must hold sync. This removes the least recently used entries down to
            // MaxEntries, so 22001 entries lose 2001; ToList is needed because removing while
            // enumerating the dictionary would throw.
            foreach (var e in cache.Values.OrderBy(e => e.lastUsedTicks).Take(cache.Count - MaxEntries).ToList())
                cache.Remove(e.path);
        }

        const int MaxErrors = 64;
        const int BusySaveIntervalMs = 60000;

        internal static string NormalizeKey(string path)
        {
            return SongIdentity.NormalizePath(path);
        }

        internal static bool TryStat(string path, out long length, out long lastWriteTicks)
        {
            return TryStat(path, out length, out lastWriteTicks, out _);
        }

        /// <summary>ファイルの (サイズ, 更新時刻) とファイル属性を 1 回の stat で読む。</summary>
        internal static bool TryStat(string path, out long length, out long lastWriteTicks, out FileAttributes attributes)
        {
            // On failure the outputs stay zero and the method returns false.
            length = 0;
            lastWriteTicks = 0;
            attributes = FileAttributes.None;
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return false;
                length = fi.Length;
                lastWriteTicks = fi.LastWriteTimeUtc.Ticks;
                attributes = fi.Attributes;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                return false;
            }
        }

        void Load()
        {
            // Read-only runs start with an empty cache.
            if (readOnly) return;
            try
            {
                if (!File.Exists(cacheFilePath)) return;
                var xs = new XmlSerializer(typeof(SongIdentityCacheFile));
                using (var r = new StreamReader(cacheFilePath, new System.Text.UTF8Encoding(false)))
                {
                    var f = xs.Deserialize(r) as SongIdentityCacheFile;
                    if (f == null) return;
                    // Entries with an empty path are skipped, and a later duplicate path replaces
                    // an earlier one. If deserialization throws, the catch below leaves the cache
                    // empty.
                    foreach (var e in f.entries)
                        if (!string.IsNullOrEmpty(e.path))
                            cache[e.path] = e;
                }
            }
            catch (Exception)
            {
                // 壊れたキャッシュは空から作り直す。
            }
        }

        void SaveIfDirty()
        {
            lock (saveLock)
            {
                List<SongIdentityEntry> snap;
                // Entries are copied under sync so that serializing and writing run without
                // holding the lock.
                lock (sync)
                {
                    if (!dirty) return;
                    // Dirty is cleared before the write, so any change made during the write marks
                    // it dirty again. A failed write is logged and dirty stays cleared until the
                    // next change.
                    dirty = false;
                    if (readOnly) return;
                    snap = new List<SongIdentityEntry>(cache.Count);
                    foreach (var e in cache.Values)
                        snap.Add(new SongIdentityEntry
                        {
                            path = e.path, fileLength = e.fileLength, lastWriteTicks = e.lastWriteTicks,
                            audioId = e.audioId, soundId = e.soundId, soundBytes = e.soundBytes, kind = e.kind,
                            lastUsedTicks = e.lastUsedTicks,
                        });
                }
                try
                {
                    var f = new SongIdentityCacheFile { entries = snap };
                    var xs = new XmlSerializer(typeof(SongIdentityCacheFile));
                    using (var ms = new MemoryStream())
                    {
                        // The writer leaves the memory stream open, so disposing it flushes the
                        // XML into the stream, which is then written out as a whole.
                        using (var w = new StreamWriter(ms, new System.Text.UTF8Encoding(false), 16 * 1024, true))
                            xs.Serialize(w, f);
                        AtomicFile.Write(cacheFilePath, s => ms.WriteTo(s), false);
                        Interlocked.Increment(ref saveCount);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Warn("SongIdentity", "cache save failed", ex);
                }
            }
        }
    }
}
