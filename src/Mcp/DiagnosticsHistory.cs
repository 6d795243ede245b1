/*
 * Keeps a rolling five-minute history of local diagnostic snapshots in a fixed ring and answers
 * time-window queries over it with a summary of changes. A System.Threading.Timer calls the
 * injected sampler once per period and appends each result to the ring under lockObj. A Query
 * refreshes the last-query time, starts the timer if needed and takes a first sample synchronously
 * when the ring is empty. It then copies the matching window, filtered by member, oldest first,
 * and derives drop deltas and up to 50 transition events by comparing consecutive samples. The
 * timer stops itself once no query has arrived for 30 seconds, and the next Query restarts it.
 */
using System.Text.Json.Serialization;
using System.Threading;

namespace PribeZa.Mcp;

/// <summary>
/// 直近 N 秒のローカル診断スナップショットを保持するリング型バッファ。
/// LLM ツール duetto_get_diagnostics_history から参照される。
///
/// 内部で 1Hz の Timer を回し、メイン UI スレッドが GC などで一時停止しても
/// 履歴に空白が残らないようにする。最後の履歴取得から IdleTimeout を超えたらサンプリングを止める。
/// </summary>
public sealed class DiagnosticsHistory
{
    /// <summary>保持秒数(5 分)。</summary>
    private const int RetentionSec = 300;

    /// <summary>リモートメンバーの音声パケットがこのミリ秒数を超えて届いていない場合、
    /// 音声パケット更新が止まった (stale) とみなす。</summary>
    private const long StalePacketAgeMs = 5000;

    /// <summary>1 回の履歴取得で返すイベントの上限。</summary>
    private const int MaxEvents = 50;

    /// <summary>
    /// Process-wide history sampling through LocalDiagnosticsCollector.CollectForHistory every
    /// second; Lazy's default thread-safe mode builds it at most once, on the first read of
    /// Instance.
    /// </summary>
    private static readonly Lazy<DiagnosticsHistory> instance = new(() =>
        new DiagnosticsHistory(LocalDiagnosticsCollector.CollectForHistory,
            TimeSpan.FromSeconds(1)));

    /// <summary>
    /// Guards ring, head and count; the timer, Query and the bootstrap path all reach these from
    /// different threads.
    /// </summary>
    private readonly object lockObj = new();
    /// <summary>
    /// One slot per second of retention, so at a 1 s period the 300 slots hold about five minutes;
    /// with another period the slot count stays 300 and the covered time changes.
    /// </summary>
    private readonly DiagnosticsHistorySample?[] ring = new DiagnosticsHistorySample?[RetentionSec];
    private int head; // 次に書き込むインデックス
    private int count; // 有効な件数

    /// <summary>
    /// Separate from lockObj so that starting or stopping the timer never waits on a ring copy, and
    /// the reverse.
    /// </summary>
    private readonly object timerLock = new();
    private Timer? timer;

    /// <summary>最後に Query が呼ばれた時刻(Unix ms)。アイドル検出に使う。</summary>
    private long lastQueryUnixMs;

    /// <summary>1 回の計測がまだ走っているかどうか。重複を抑止する。</summary>
    private int sampling;

    /// <summary>
    /// Once no Query has refreshed lastQueryUnixMs for longer than this, the next timer tick
    /// disposes the timer.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Called on a thread-pool thread, outside lockObj, so a slow collection does not block Query.
    /// </summary>
    private readonly Func<DiagnosticsHistorySample> sampler;
    private readonly TimeSpan period;

    private DiagnosticsHistory(Func<DiagnosticsHistorySample> sampler, TimeSpan period)
    {
        this.sampler = sampler;
        this.period = period;
    }

    /// <summary>計測用のテストフック。プロダクションでは instance を使う。</summary>
    public static DiagnosticsHistory CreateIsolated(
        Func<DiagnosticsHistorySample> sampler, TimeSpan period)
    {
        // Only the sampler is checked; period is passed to the Timer as it is.
        ArgumentNullException.ThrowIfNull(sampler);
        return new DiagnosticsHistory(sampler, period);
    }

    /// <summary>
    /// Each access returns the same lazily built object; instances from CreateIsolated have their
    /// own ring and timer.
    /// </summary>
    public static DiagnosticsHistory Instance => instance.Value;

    /// <summary>現在の実行状態(テスト用)。</summary>
    public bool IsRunning
    {
        // Reads the field under timerLock so a concurrent Start, Stop or idle stop is seen
        // consistently.
        get { lock (timerLock) return timer is not null; }
    }

    /// <summary>サンプリングを開始する。2 度以上の呼び出しはノーオペ。</summary>
    public void Start()
    {
        lock (timerLock)
        {
            // A second call leaves the existing timer and its schedule untouched.
            if (timer is not null) return;
            // Resets the idle clock before the timer exists, so the first tick after Start is
            // never judged idle by an old query time.
            Volatile.Write(ref lastQueryUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // The first tick comes one period after Start, not at once; repeats follow every
            // period.
            timer = new Timer(OnTimer, null, period, period);
        }
    }

    /// <summary>サンプリングを止めて Timer を破棄する。</summary>
    public void Stop()
    {
        // The timer is detached under the lock but disposed outside it, so Dispose never runs
        // while timerLock is held.
        Timer? toDispose;
        lock (timerLock)
        {
            toDispose = timer;
            timer = null;
        }
        toDispose?.Dispose();
    }

    /// <summary>
    /// Timer callback on a thread-pool thread; ticks can overlap when sampling outlasts the period,
    /// which Sample's sampling flag handles.
    /// </summary>
    private void OnTimer(object? state)
    {
        if (IsIdle())
        {
            // Checks idleness again under timerLock, since a Query may have refreshed the time
            // between the check above and this call.
            StopIfIdle();
            return;
        }
        Sample();
    }

    /// <summary>
    /// Strictly greater than 30000 ms: a query exactly 30 s ago still counts as active.
    /// </summary>
    private bool IsIdle() =>
        (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Volatile.Read(ref lastQueryUnixMs)) > (long)IdleTimeout.TotalMilliseconds;

    private void StopIfIdle()
    {
        Timer? toDispose = null;
        lock (timerLock)
        {
            // Rechecked under the lock so that a Start or Query racing with this tick keeps the
            // timer running.
            if (!IsIdle()) return;
            toDispose = timer;
            timer = null;
        }
        toDispose?.Dispose();
    }

    /// <summary>履歴から範囲内のサンプルをコピーして返す。古い順。</summary>
    public DiagnosticsHistoryResult Query(string? targetMember, int windowSec)
    {
        // Must run before the ring is read: it restarts sampling after an idle stop and fills an
        // empty ring, so the first query after start returns at least one sample unless that
        // sample fails.
        EnsureStartedForQuery();

        // Out-of-range windows are clamped rather than rejected: 0 becomes 1 and 1000 becomes 300.
        int clampedWindow = Math.Clamp(windowSec, 1, RetentionSec);
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Stored again after the bootstrap, which may have taken up to about two seconds, so the
        // idle timeout counts from the end of this query.
        Volatile.Write(ref lastQueryUnixMs, nowMs);
        // Samples older than this are skipped; for a 60 s window at nowMs=1,000,000 the cutoff is
        // 940,000.
        long cutoffMs = nowMs - clampedWindow * 1000L;

        var collected = new List<DiagnosticsHistorySample>();
        lock (lockObj)
        {
            // 古い順に走査するため、(head - count + RetentionSec) から count 件
            int start = (head - count + RetentionSec) % RetentionSec;
            // With head=5 and count=300 the scan starts at slot 5, the oldest overwritten slot;
            // with head=10 and count=10 it starts at 0.
            for (int i = 0; i < count; i++)
            {
                int idx = (start + i) % RetentionSec;
                var s = ring[idx];
                // Ring order is insertion order, so the result is oldest first by capture order;
                // the time filter is checked per sample, not used to stop the loop.
                if (s is null || s.CapturedAtUnixMs < cutoffMs) continue;

                // Each sample added here is either the ring object itself or a new object that
                // shares its Audio, Network and other parts.
                collected.Add(FilterSample(s, targetMember));
            }
        }

        // CapturedAt is local wall-clock time, while CapturedAtUnixMs is the same nowMs used for
        // the cutoff and for every event age.
        return new DiagnosticsHistoryResult
        {
            CapturedAt = DateTime.Now,
            CapturedAtUnixMs = nowMs,
            WindowSec = clampedWindow,
            TargetMember = targetMember ?? "",
            Samples = collected,
            Summary = BuildSummary(collected, targetMember, nowMs),
        };
    }

    /// <summary>1 回計測する。失敗しても Timer を止めない。</summary>
    private bool Sample()
    {
        // 前回の計測がまだ終わっていない場合は二重実行を避ける。
        if (Interlocked.Exchange(ref sampling, 1) != 0) return false;
        // The flag is set at this point, so the finally block below must release it on every path.
        try
        {
            // Runs outside lockObj so that collection time does not block readers; only the write
            // into the ring is locked.
            DiagnosticsHistorySample sample = sampler();
            lock (lockObj)
            {
                // Once the ring is full, head points at the oldest sample, which this write
                // overwrites.
                ring[head] = sample;
                head = (head + 1) % RetentionSec;
                // count stops at RetentionSec, so after 300 samples it stays 300 and only head
                // moves.
                if (count < RetentionSec) count++;
            }
            return true;
        }
        catch (Exception ex)
        {
            // The exception is logged and dropped so that the timer keeps firing and later ticks
            // can succeed.
            AppLog.Warn(nameof(DiagnosticsHistory), "Sample failed", ex);
        }
        finally
        {
            // Released in finally so that a throwing sampler cannot leave sampling stuck at 1 and
            // block every later sample.
            Volatile.Write(ref sampling, 0);
        }

        return true;
    }

    /// <summary>
    /// Called at the start of every Query; it combines restart, idle-clock refresh and first-sample
    /// bootstrap.
    /// </summary>
    private void EnsureStartedForQuery()
    {
        // Written before Start so that, if the timer is still running, a tick racing with this
        // query sees it as active.
        Volatile.Write(ref lastQueryUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        Start();

        bool needsBootstrap;
        lock (lockObj)
        {
            // Only an empty ring needs the synchronous first sample; after that, history grows
            // through timer ticks.
            needsBootstrap = count == 0;
        }
        if (!needsBootstrap) return;

        // False means another thread is sampling at this moment, so this thread waits for that
        // result instead of starting a second collection.
        if (!Sample())
        {
            // Waits for at most about two seconds, using TickCount64 so that wall-clock changes do
            // not affect the limit.
            long bootstrapDeadlineTicks = Environment.TickCount64 + 2000;
            while (Environment.TickCount64 < bootstrapDeadlineTicks)
            {
                lock (lockObj)
                {
                    // Another thread's sample has landed, so the query can read it.
                    if (count > 0) return;
                }

                // The other sample finished without adding anything, so waiting longer cannot
                // help.
                if (Volatile.Read(ref sampling) == 0) break;
                Thread.Sleep(5);
            }
        }
    }

    /// <summary>
    /// A null or whitespace target returns the sample as it is; otherwise the member list is
    /// rebuilt with only exact, case-sensitive name matches.
    /// </summary>
    private static DiagnosticsHistorySample FilterSample(
        DiagnosticsHistorySample sample,
        string? targetMember)
    {
        if (string.IsNullOrWhiteSpace(targetMember))
            return sample;

        // A new wrapper is built so that filtering does not change the sample stored in the ring;
        // every part other than Members is the same object reference.
        return new DiagnosticsHistorySample
        {
            CapturedAt = sample.CapturedAt,
            CapturedAtUnixMs = sample.CapturedAtUnixMs,
            Audio = sample.Audio,
            Network = sample.Network,
            VstBridge = sample.VstBridge,
            VoiceChanger = sample.VoiceChanger,
            Members = sample.Members
                .Where(m => string.Equals(m.Name, targetMember, StringComparison.Ordinal))
                .ToList(),
        };
    }

    /// <summary>
    /// Works only on samples already inside the window and filtered by member, so summaries reflect
    /// what the caller receives.
    /// </summary>
    private static DiagnosticsHistorySummary BuildSummary(
        List<DiagnosticsHistorySample> samples,
        string? targetMember,
        long nowMs)
    {
        var summary = new DiagnosticsHistorySummary
        {
            SampleCount = samples.Count,
        };

        // An empty window leaves Latest null, DropDelta all zero and Events empty.
        if (samples.Count == 0)
            return summary;

        DiagnosticsHistorySample first = samples.First();
        DiagnosticsHistorySample last = samples.Last();
        // Net change between the oldest and newest samples in the window, floored at zero;
        // SendDropCount 12 to 15 gives 3, and 15 to 2 gives 0.
        summary.DropDelta = new DiagnosticsHistoryDropDelta
        {
            SendDrop = Math.Max(0, last.Network.SendDropCount - first.Network.SendDropCount),
            RecvDrop = Math.Max(0, last.Network.RecvDropCount - first.Network.RecvDropCount),
            RecvUnknownPeerDrop = Math.Max(
                0,
                last.Network.RecvUnknownPeerDropCount - first.Network.RecvUnknownPeerDropCount),
            RecvServerBinaryDrop = Math.Max(
                0,
                last.Network.RecvServerBinaryDropCount - first.Network.RecvServerBinaryDropCount),
        };
        // Newest sample in the window, already filtered by member.
        summary.Latest = last;

        DiagnosticsHistorySample? prev = null;
        // Each sample is compared only with the one before it, so a single sample yields no events
        // and n samples yield up to n-1 comparisons.
        foreach (DiagnosticsHistorySample sample in samples)
        {
            if (prev is not null)
                AddEvents(summary.Events, prev, sample, targetMember, nowMs);

            prev = sample;
            // Stops scanning once 50 events exist, so the cap keeps the earliest changes in the
            // window, not the latest.
            if (summary.Events.Count >= MaxEvents)
                break;
        }

        return summary;
    }

    /// <summary>
    /// Order matters near the 50-event cap: audio, drop, VST and member events are added in that
    /// order for each pair.
    /// </summary>
    private static void AddEvents(
        List<DiagnosticsHistoryEvent> events,
        DiagnosticsHistorySample prev,
        DiagnosticsHistorySample current,
        string? targetMember,
        long nowMs)
    {
        AddAudioEvents(events, prev, current, nowMs);
        AddDropEvents(events, prev, current, nowMs);
        AddVstBridgeEvents(events, prev, current, nowMs);
        AddMemberEvents(events, prev, current, targetMember, nowMs);
    }

    private static void AddAudioEvents(
        List<DiagnosticsHistoryEvent> events,
        DiagnosticsHistorySample prev,
        DiagnosticsHistorySample current,
        long nowMs)
    {
        // Turning ASIO on is info, turning it off is warning; a value that stays the same adds
        // nothing.
        if (prev.Audio.AsioRunning != current.Audio.AsioRunning)
        {
            AddEvent(events, current, nowMs,
                current.Audio.AsioRunning ? "info" : "warning",
                "asio-state-changed",
                current.Audio.AsioRunning ? "ASIO が開始しました" : "ASIO が停止しました",
                $"AsioRunning={current.Audio.AsioRunning}");
        }

        if (prev.Audio.SendVoiceEnabled != current.Audio.SendVoiceEnabled)
        {
            AddEvent(events, current, nowMs,
                current.Audio.SendVoiceEnabled ? "info" : "warning",
                "send-voice-changed",
                current.Audio.SendVoiceEnabled ? "送信が ON になりました" : "送信が OFF になりました",
                $"SendVoiceEnabled={current.Audio.SendVoiceEnabled}");
        }

        // Severity is the reverse of the other two: muting is warning, unmuting is info.
        if (prev.Audio.MicMuted != current.Audio.MicMuted)
        {
            AddEvent(events, current, nowMs,
                current.Audio.MicMuted ? "warning" : "info",
                "mic-muted-changed",
                current.Audio.MicMuted ? "マイクがミュートになりました" : "マイクミュートが解除されました",
                $"MicMuted={current.Audio.MicMuted}");
        }
    }

    private static void AddDropEvents(
        List<DiagnosticsHistoryEvent> events,
        DiagnosticsHistorySample prev,
        DiagnosticsHistorySample current,
        long nowMs)
    {
        // Each delta compares consecutive samples, so one jump from 4 to 7 gives one event with
        // delta=3.
        AddDropEvent(events, current, nowMs, "send-drop-increased",
            "送信キュー drop が増えました",
            current.Network.SendDropCount - prev.Network.SendDropCount);
        AddDropEvent(events, current, nowMs, "recv-drop-increased",
            "受信キュー drop が増えました",
            current.Network.RecvDropCount - prev.Network.RecvDropCount);
        AddDropEvent(events, current, nowMs, "unknown-peer-drop-increased",
            "unknown peer drop が増えました",
            current.Network.RecvUnknownPeerDropCount - prev.Network.RecvUnknownPeerDropCount);
        AddDropEvent(events, current, nowMs, "server-binary-drop-increased",
            "server binary drop が増えました",
            current.Network.RecvServerBinaryDropCount - prev.Network.RecvServerBinaryDropCount);
    }

    /// <summary>
    /// Only increases are reported; an unchanged or falling counter gives no event.
    /// </summary>
    private static void AddDropEvent(
        List<DiagnosticsHistoryEvent> events,
        DiagnosticsHistorySample current,
        long nowMs,
        string code,
        string title,
        int delta)
    {
        if (delta <= 0) return;
        AddEvent(events, current, nowMs, "warning", code, title, $"delta={delta}");
    }

    /// <summary>
    /// Reports bridge start and stop, session count changes and, per session present now,
    /// appearance, reconnection and ring changes.
    /// </summary>
    private static void AddVstBridgeEvents(
        List<DiagnosticsHistoryEvent> events,
        DiagnosticsHistorySample prev,
        DiagnosticsHistorySample current,
        long nowMs)
    {
        if (prev.VstBridge.IsRunning != current.VstBridge.IsRunning)
        {
            AddEvent(events, current, nowMs,
                current.VstBridge.IsRunning ? "info" : "warning",
                "vst-bridge-state-changed",
                current.VstBridge.IsRunning ? "VST Bridge が開始しました" : "VST Bridge が停止しました",
                $"IsRunning={current.VstBridge.IsRunning}");
        }

        // Only the count is compared here; a session that disappears adds no session-level event
        // in the loop below, only this one.
        if (prev.VstBridge.SessionCount != current.VstBridge.SessionCount)
        {
            AddEvent(events, current, nowMs, "info",
                "vst-session-count-changed",
                "VST Bridge のセッション数が変わりました",
                $"{prev.VstBridge.SessionCount} -> {current.VstBridge.SessionCount}");
        }

        foreach (DiagnosticsHistoryVstSession after in current.VstBridge.Sessions)
        {
            // Matches by SessionId with a case-sensitive comparison; when IDs repeat, the first
            // match is used.
            DiagnosticsHistoryVstSession? before = prev.VstBridge.Sessions
                .FirstOrDefault(s => string.Equals(
                    s.SessionId,
                    after.SessionId,
                    StringComparison.Ordinal));
            if (before is null)
            {
                AddEvent(events, current, nowMs, "info",
                    "vst-session-appeared",
                    "VST Bridge セッションが接続されました",
                    "SessionId=" + after.SessionId);
                // A newly appeared session has no earlier ring state, so connection and ring
                // comparisons are skipped for it.
                continue;
            }

            if (before.IsConnected != after.IsConnected)
            {
                AddEvent(events, current, nowMs,
                    after.IsConnected ? "info" : "warning",
                    "vst-session-connection-changed",
                    after.IsConnected ? "VST Bridge セッションが復帰しました" : "VST Bridge セッションが切断されました",
                    "SessionId=" + after.SessionId);
            }

            AddVstRingEvents(events, current, nowMs,
                "vst-to-app",
                "VST→アプリ",
                before.VstToAppRing,
                after.VstToAppRing);
            AddVstRingEvents(events, current, nowMs,
                "app-to-vst",
                "アプリ→VST",
                before.AppToVstRing,
                after.AppToVstRing);
        }
    }

    /// <summary>
    /// Compares one direction of a session's audio ring between two samples; a missing current ring
    /// adds nothing.
    /// </summary>
    private static void AddVstRingEvents(
        List<DiagnosticsHistoryEvent> events,
        DiagnosticsHistorySample current,
        long nowMs,
        string codePrefix,
        string label,
        DiagnosticsHistoryVstRing? before,
        DiagnosticsHistoryVstRing? after)
    {
        if (after is null) return;
        if (before is null)
        {
            // With no earlier ring to compare, an overfill is reported on first sight.
            if (after.IsOverfilled)
            {
                AddEvent(events, current, nowMs, "warning",
                    codePrefix + "-ring-overfilled",
                    label + " のバッファが大きく溜まっています",
                    FormatVstRing(after));
            }
            return;
        }

        // Unsigned subtraction is done only when the counter did not fall; before=3, after=5 gives
        // 2, and before=5, after=0 gives 0 instead of wrapping around.
        uint xrunDelta = after.Xruns >= before.Xruns
            ? after.Xruns - before.Xruns
            : 0;
        if (xrunDelta > 0)
        {
            AddEvent(events, current, nowMs, "warning",
                codePrefix + "-ring-xrun-increased",
                label + " の xrun が増えました",
                $"delta={xrunDelta}, {FormatVstRing(after)}");
        }

        // Reported only on the change from not overfilled to overfilled, so a ring that stays
        // overfilled adds one event, not one per second.
        if (!before.IsOverfilled && after.IsOverfilled)
        {
            AddEvent(events, current, nowMs, "warning",
                codePrefix + "-ring-overfilled",
                label + " のバッファが大きく溜まっています",
                FormatVstRing(after));
        }
    }

    /// <summary>
    /// Builds the union of names from both samples so that appearances and disappearances are both
    /// detected, limited to the target when one is given.
    /// </summary>
    private static void AddMemberEvents(
        List<DiagnosticsHistoryEvent> events,
        DiagnosticsHistorySample prev,
        DiagnosticsHistorySample current,
        string? targetMember,
        long nowMs)
    {
        var names = new HashSet<string>(prev.Members.Select(m => m.Name));
        names.UnionWith(current.Members.Select(m => m.Name));
        if (!string.IsNullOrWhiteSpace(targetMember))
            names.RemoveWhere(n => !string.Equals(n, targetMember, StringComparison.Ordinal));

        foreach (string name in names)
        {
            // When names repeat inside one sample, the first entry with that name is compared.
            DiagnosticsHistoryMember? before = prev.Members
                .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.Ordinal));
            DiagnosticsHistoryMember? after = current.Members
                .FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.Ordinal));

            if (before is null && after is not null)
            {
                AddEvent(events, current, nowMs, "info",
                    "member-appeared",
                    name + " が履歴上に現れました",
                    Endpoint(after));
                continue;
            }

            if (before is not null && after is null)
            {
                AddEvent(events, current, nowMs, "warning",
                    "member-disappeared",
                    name + " が履歴上から消えました",
                    Endpoint(before));
                continue;
            }

            // Both are non-null from here on; the line keeps the compiler's null analysis
            // satisfied.
            if (before is null || after is null)
                continue;

            // Compared as "Address:Port" strings, so a change in either part counts, while
            // LocalAddress and LocalPort are not checked.
            if (!string.Equals(Endpoint(before), Endpoint(after), StringComparison.Ordinal))
            {
                AddEvent(events, current, nowMs, "warning",
                    "endpoint-changed",
                    name + " の endpoint が変わりました",
                    Endpoint(before) + " -> " + Endpoint(after));
            }

            // A null age counts as not stale; only values above 5000 ms count, so 4800 followed by
            // 5200 gives one audio-packet-stale event.
            bool beforeStale = before.LastPlaybackPacketAgeMs.HasValue &&
                before.LastPlaybackPacketAgeMs.Value > StalePacketAgeMs;
            bool afterStale = after.LastPlaybackPacketAgeMs.HasValue &&
                after.LastPlaybackPacketAgeMs.Value > StalePacketAgeMs;
            if (!beforeStale && afterStale)
            {
                AddEvent(events, current, nowMs, "warning",
                    "audio-packet-stale",
                    name + " の音声パケット更新が止まりました",
                    $"LastPlaybackPacketAgeMs={after.LastPlaybackPacketAgeMs}");
            }
            else if (beforeStale && !afterStale)
            {
                AddEvent(events, current, nowMs, "info",
                    "audio-packet-recovered",
                    name + " の音声パケット更新が戻りました",
                    $"LastPlaybackPacketAgeMs={after.LastPlaybackPacketAgeMs}");
            }
        }
    }

    /// <summary>
    /// Address "host" with Port 7000 gives "host:7000"; the same text is used for comparison and
    /// event detail.
    /// </summary>
    private static string Endpoint(DiagnosticsHistoryMember member)
        => $"{member.Address}:{member.Port}";

    /// <summary>
    /// Maps live bridge session diagnostics into the history types, one entry per session in the
    /// same order; the list is sized in advance to the input count.
    /// </summary>
    internal static List<DiagnosticsHistoryVstSession> BuildVstSessions(
        List<VstBridgeSessionDiagnostics> sessions)
    {
        var result = new List<DiagnosticsHistoryVstSession>(sessions.Count);
        foreach (VstBridgeSessionDiagnostics s in sessions)
            result.Add(BuildVstSession(s));
        return result;
    }

    /// <summary>
    /// Copies each field one by one, so history samples hold their own session objects rather than
    /// the live diagnostics objects.
    /// </summary>
    private static DiagnosticsHistoryVstSession BuildVstSession(VstBridgeSessionDiagnostics session)
        => new()
        {
            SessionId = session.SessionId,
            LastSeenAgeMs = session.LastSeenAgeMs,
            IsConnected = session.IsConnected,
            TrackName = session.TrackName,
            IsMixTrack = session.IsMixTrack,
            IsPrimaryAudioSession = session.IsPrimaryAudioSession,
            InputPeak = session.InputPeak,
            LastReadFrames = session.LastReadFrames,
            TotalReadFrames = session.TotalReadFrames,
            TotalSentFrames = session.TotalSentFrames,
            TotalSentPackets = session.TotalSentPackets,
            TotalReturnFrames = session.TotalReturnFrames,
            VstToAppRing = BuildVstRing(session.VstToAppRing),
            AppToVstRing = BuildVstRing(session.AppToVstRing),
        };

    /// <summary>
    /// A null ring stays null, which AddVstRingEvents treats as nothing to report.
    /// </summary>
    private static DiagnosticsHistoryVstRing? BuildVstRing(VstBridgeRingDiagnostics? ring)
        => ring is null ? null : new DiagnosticsHistoryVstRing
        {
            IsOpen = ring.IsOpen,
            CapacityFrames = ring.CapacityFrames,
            FillFrames = ring.FillFrames,
            FillMs = ring.FillMs,
            FillPercent = ring.FillPercent,
            Xruns = ring.Xruns,
            IsOverfilled = ring.IsOverfilled,
        };

    /// <summary>
    /// Text for event details; FillFrames 480, CapacityFrames 4096, FillMs 10, FillPercent 11.71875
    /// and Xruns 2 give "fill=480/4096 frames (10.00ms, 11.7%), xruns=2", with "-" for a missing
    /// value and the current culture's decimal separator.
    /// </summary>
    private static string FormatVstRing(DiagnosticsHistoryVstRing ring)
    {
        string fillMs = ring.FillMs.HasValue
            ? $"{ring.FillMs.Value:F2}ms"
            : "-";
        string fillPercent = ring.FillPercent.HasValue
            ? $"{ring.FillPercent.Value:F1}%"
            : "-";
        return $"fill={ring.FillFrames}/{ring.CapacityFrames} frames ({fillMs}, {fillPercent}), xruns={ring.Xruns}";
    }

    /// <summary>
    /// Every event goes through here, which enforces the 50-event cap even partway through one pair
    /// of samples.
    /// </summary>
    private static void AddEvent(
        List<DiagnosticsHistoryEvent> events,
        DiagnosticsHistorySample sample,
        long nowMs,
        string severity,
        string code,
        string title,
        string detail)
    {
        // Later events are dropped silently once the list holds MaxEvents.
        if (events.Count >= MaxEvents) return;
        // TMs is the capture time of the newer sample in the pair; AgeMs is floored at zero in
        // case that time is later than nowMs.
        events.Add(new DiagnosticsHistoryEvent
        {
            TMs = sample.CapturedAtUnixMs,
            AgeMs = Math.Max(0, nowMs - sample.CapturedAtUnixMs),
            Severity = severity,
            Code = code,
            Title = title,
            Detail = detail,
        });
    }
}

/// <summary>
/// Object returned by Query: the clamped window, the member filter ("" when none), the copied
/// samples and the derived summary.
/// </summary>
public sealed class DiagnosticsHistoryResult
{
    /// <summary>
    /// Fixed tag that consumers can check for this result layout.
    /// </summary>
    public string SchemaVersion { get; set; } = "diagnostics-history-v1";
    public DateTime CapturedAt { get; set; }
    public long CapturedAtUnixMs { get; set; }
    public int WindowSec { get; set; }
    public string TargetMember { get; set; } = "";
    public DiagnosticsHistorySummary Summary { get; set; } = new();
    public List<DiagnosticsHistorySample> Samples { get; set; } = new();
}

/// <summary>
/// Filled by BuildSummary; Latest is null and DropDelta zero when the window held no samples.
/// </summary>
public sealed class DiagnosticsHistorySummary
{
    public int SampleCount { get; set; }
    public DiagnosticsHistorySample? Latest { get; set; }
    public DiagnosticsHistoryDropDelta DropDelta { get; set; } = new();
    public List<DiagnosticsHistoryEvent> Events { get; set; } = new();
}

/// <summary>
/// Each value is the newest counter minus the oldest in the window, never negative.
/// </summary>
public sealed class DiagnosticsHistoryDropDelta
{
    public int SendDrop { get; set; }
    public int RecvDrop { get; set; }
    public int RecvUnknownPeerDrop { get; set; }
    public int RecvServerBinaryDrop { get; set; }
}

/// <summary>
/// One detected change between two consecutive samples; Severity is "info" or "warning", and Code
/// is a stable key while Title is Japanese display text.
/// </summary>
public sealed class DiagnosticsHistoryEvent
{
    public long TMs { get; set; }
    public long AgeMs { get; set; }
    public string Severity { get; set; } = "";
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public string Detail { get; set; } = "";
}

/// <summary>
/// One snapshot from the sampler; CapturedAtUnixMs drives the window cutoff and event times, and
/// Members is the only part FilterSample replaces.
/// </summary>
public sealed class DiagnosticsHistorySample
{
    public DateTime CapturedAt { get; set; }
    public long CapturedAtUnixMs { get; set; }
    public DiagnosticsHistoryAudio Audio { get; set; } = new();
    public DiagnosticsHistoryNetwork Network { get; set; } = new();
    public DiagnosticsHistoryVstBridge VstBridge { get; set; } = new();
    public DiagnosticsHistoryVoiceChanger VoiceChanger { get; set; } = new();
    public List<DiagnosticsHistoryMember> Members { get; set; } = new();
}

public sealed class DiagnosticsHistoryVoiceChanger
{
    public bool Enabled { get; set; }
    public bool IsActive { get; set; }
    public double LatencyMs { get; set; }
    public long ProcessedBlocks { get; set; }
    public long OverBudgetBlocks { get; set; }
    public long SilencedBlocks { get; set; }
    public long FailedBlocks { get; set; }
    public long GateVoiceSamples { get; set; }
    public long GateSilencedSamples { get; set; }
    public long GateSilencedEvents { get; set; }
}

public sealed class DiagnosticsHistoryAudio
{
    public bool AsioRunning { get; set; }
    public bool WasapiRunning { get; set; }
    public string InputMode { get; set; } = "";
    public string AsioDevice { get; set; } = "";
    public int SampleRate { get; set; }
    public int ObservedAsioBufferSamples { get; set; }
    public double? ObservedAsioBufferMs { get; set; }
    public double? ObservedAsioCallbackIntervalMs { get; set; }
    public double? ObservedAsioCallbackMaxIntervalMs { get; set; }
    public AsioCallbackWindowStats ObservedAsioCallbackRecent10Sec { get; set; } = new();
    public AsioCallbackWindowStats ObservedAsioCallbackRecent60Sec { get; set; } = new();
    public double? ObservedAsioCallbackProcessingMs { get; set; }
    public double? ObservedAsioCallbackProcessingMaxMs { get; set; }
    public long ObservedAsioCallbackDeadlineMissCount { get; set; }
    public double? ObservedAsioInputProcessingMs { get; set; }
    public double? ObservedAsioInputProcessingMaxMs { get; set; }
    public long ObservedAsioInputDeadlineMissCount { get; set; }
    public AsioCallbackWindowStats ObservedAsioInputRecent10Sec { get; set; } = new();
    public AsioCallbackWindowStats ObservedAsioInputRecent60Sec { get; set; } = new();
    public double? ObservedAsioPlaybackProcessingMs { get; set; }
    public double? ObservedAsioPlaybackProcessingMaxMs { get; set; }
    public long ObservedAsioPlaybackDeadlineMissCount { get; set; }
    public AsioCallbackWindowStats ObservedAsioPlaybackRecent10Sec { get; set; } = new();
    public AsioCallbackWindowStats ObservedAsioPlaybackRecent60Sec { get; set; } = new();
    public AsioCallbackPhaseBreakdown ObservedAsioCallbackPhases { get; set; } = new();
    public bool SendVoiceEnabled { get; set; }
    public bool MicMuted { get; set; }
}

/// <summary>
/// Counts here are cumulative; history turns their differences into drop events and deltas.
/// </summary>
public sealed class DiagnosticsHistoryNetwork
{
    public int SendQueueDepth { get; set; }
    public int SendDropCount { get; set; }
    public long? LastSendDropAgeMs { get; set; }
    public int RecvQueueDepth { get; set; }
    public int RecvDropCount { get; set; }
    public long? LastRecvDropAgeMs { get; set; }
    public int RecvUnknownPeerDropCount { get; set; }
    public long? LastRecvUnknownPeerDropAgeMs { get; set; }
    public int RecvServerBinaryDropCount { get; set; }
    public long? LastRecvServerBinaryDropAgeMs { get; set; }
}

/// <summary>
/// SessionCount is compared as its own value, apart from the Sessions list.
/// </summary>
public sealed class DiagnosticsHistoryVstBridge
{
    public bool IsRunning { get; set; }
    public int SessionCount { get; set; }
    public List<DiagnosticsHistoryVstSession> Sessions { get; set; } = new();
}

public sealed class DiagnosticsHistoryVstSession
{
    public string SessionId { get; set; } = "";
    public long LastSeenAgeMs { get; set; }
    public bool IsConnected { get; set; }
    public string TrackName { get; set; } = "";
    public bool IsMixTrack { get; set; }
    public bool IsPrimaryAudioSession { get; set; }
    public float InputPeak { get; set; }
    public int LastReadFrames { get; set; }
    public ulong TotalReadFrames { get; set; }
    public ulong TotalSentFrames { get; set; }
    public ulong TotalSentPackets { get; set; }
    public ulong TotalReturnFrames { get; set; }
    public DiagnosticsHistoryVstRing? VstToAppRing { get; set; }
    public DiagnosticsHistoryVstRing? AppToVstRing { get; set; }
}

/// <summary>
/// Xruns and IsOverfilled drive ring events; the fill values only appear in event detail text.
/// </summary>
public sealed class DiagnosticsHistoryVstRing
{
    public bool IsOpen { get; set; }
    public uint CapacityFrames { get; set; }
    public ulong FillFrames { get; set; }
    public double? FillMs { get; set; }
    public double? FillPercent { get; set; }
    public uint Xruns { get; set; }
    public bool IsOverfilled { get; set; }
}

/// <summary>
/// Name is the key for member matching and filtering; Address and Port form the endpoint, and
/// LastPlaybackPacketAgeMs decides staleness.
/// </summary>
public sealed class DiagnosticsHistoryMember
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public int Port { get; set; }
    public string LocalAddress { get; set; } = "";
    public int LocalPort { get; set; }
    public bool IsLan { get; set; }
    public long LastMemberListUpdateAgeMs { get; set; }
    public long? LastPlaybackPacketAgeMs { get; set; }
    public double? ProbeRttMs { get; set; }
    public double? PingMs { get; set; }
    public bool HasSplitLatency { get; set; }
    public double? ForwardMs { get; set; }
    public double? BackwardMs { get; set; }
    public long PlaybackPacketsReceived { get; set; }
    public double? RemoteUnderrunRate { get; set; }
    public double? RemoteSeqSkipRate { get; set; }
    public long? RemoteLatestSampleAgeMs { get; set; }
    public double? LocalUnderrunRate { get; set; }
    public double? LocalSeqSkipRate { get; set; }
    public long? LocalLatestSampleAgeMs { get; set; }
}
