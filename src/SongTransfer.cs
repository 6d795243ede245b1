/*
 * Holds the shared pieces of a song transfer between peers: a peer handle, ACK samples and hooks
 * for a pluggable rate policy, mergeable summaries, a microsecond clock, tuning options, and an
 * endpoint that joins a sender and a receiver to one inbound buffer. Datagrams enter through
 * OnDatagram. Tick or ServiceControl drain queued control messages, route them by kind, and then
 * apply queued peer departures. PumpPacer hands queued ACKs to the sender before it pumps pieces.
 * Tick also samples the rate policy and copies its receiver-trouble flag onto the receiver before
 * advancing both sides. FlushLog reads each side's events from a saved cursor into the app log.
 */
namespace PribeZa;

/// <summary>
/// 相手。ログ用の鍵と持ち主を持つ参照型。
/// </summary>
public sealed class SongTransferPeer
{
    public SongTransferPeer(string key, object? owner = null)
    {
        // A null key becomes the empty string, so ToString and log lines never get null.
        Key = key ?? "";
        Owner = owner;
    }
    public string Key { get; }               // ログ用
    public object? Owner { get; }
    /// <summary>
    /// This flag is read and written without a lock; volatile makes each read see the latest write.
    /// </summary>
    public volatile bool SupportsTransfer;
    /// <summary>
    /// Holds the last nonzero code given to NoteTarget; zero means no code has been seen yet.
    /// </summary>
    private int targetCode;
    private int targetSerial;
    /// <summary>
    /// Counts changes of code after the first one; it is read with Volatile because NoteTarget may
    /// run on another thread.
    /// </summary>
    public int TargetSerial => Volatile.Read(ref targetSerial);
    /// <summary>届いた印を記す。前と違う印が届いたら通し番号を進める。</summary>
    public void NoteTarget(int code)
    {
        // Zero is ignored, so it can neither clear the stored code nor count as a change.
        if (code == 0) return;
        // The atomic exchange gives racing callers distinct previous values, so each real change
        // bumps the serial once. The first code (previous is 0) bumps nothing. For example, the
        // codes 5, 5, 7, 5 leave the serial at 0, 0, 1, 2.
        int prev = Interlocked.Exchange(ref targetCode, code);
        if (prev != 0 && prev != code) Interlocked.Increment(ref targetSerial);
    }
    public override string ToString() => Key;
}

/// <summary>
/// ACK 1 通から得た見本。
/// </summary>
public readonly struct SongTransferAckSample
{
    public readonly long NowUs;
    public readonly long RttUs;
    public readonly long SrttUs;         // RTT の平滑値
    public readonly int NewlyAcked;      // 新しく確定したピース数
    public readonly uint LossSeq;
    public readonly long SentTotal;      // このレーンの生涯送出数
    public readonly ushort XFlags;
    public readonly ushort Window;
    public readonly uint AckSeq;         // ACK の通し番号
    public readonly int SentTargetSerial;
    /// <summary>印が分からないことを表す値。</summary>
    public const int UnknownTarget = int.MinValue;
    public SongTransferAckSample(long nowUs, long rttUs, long srttUs, int newlyAcked, uint lossSeq,
        long sentTotal, ushort xflags, ushort window, uint ackSeq = 0, int sentTargetSerial = UnknownTarget)
    { NowUs = nowUs; RttUs = rttUs; SrttUs = srttUs; NewlyAcked = newlyAcked; LossSeq = lossSeq;
        SentTotal = sentTotal; XFlags = xflags; Window = window; AckSeq = ackSeq; SentTargetSerial = sentTargetSerial; }
}

public interface ISongTransferRateControl
{
    void OnStart(int lane, SongTransferPeer peer, SongTransferSlot slot, long nowUs);
    void OnAck(int lane, in SongTransferAckSample sample);
    void OnSendResult(int lane, SongTransferSendResult result, long nowUs);
    long GetRateBps(int lane, long nowUs);
    void OnStop(int lane);
    void Sample(long nowUs, bool receiving);
    /// <summary>
    /// 受け手が音の詰まりで困っている状態。
    /// </summary>
    bool ReceiverAudioTrouble { get; }

    /// <summary>
    /// This default interface body reports Known=false for implementers that don't override it, so
    /// Merge passes over them.
    /// </summary>
    public void Summarize(int lane, out SongTransferRateSummary summary)
        => summary = default;
}

/// <summary>
/// 転送レートの見立ての要約。Known=false のときは数値は無意味。
/// </summary>
public readonly record struct SongTransferRateSummary(bool Known, long QdP95Us, int QdSamples,
    long Guards, long TxGuards, long PeerGuards, long Pauses, long LossCuts, bool Adaptive)
{
    /// <summary>
    /// 2つの見立ての畳み込み。
    /// </summary>
    public static SongTransferRateSummary Merge(in SongTransferRateSummary a, in SongTransferRateSummary b)
    {
        // A side that is not Known is dropped whole and the other side is returned unchanged.
        if (!a.Known) return b;
        if (!b.Known) return a;
        // The p95 comes from whichever side has samples; when both have samples the larger is
        // kept, since two p95s can't be combined exactly. For example, (4000 µs, 10 samples)
        // merged with (9000 µs, 0 samples) gives 4000.
        long qd = a.QdSamples == 0 ? b.QdP95Us : b.QdSamples == 0 ? a.QdP95Us : Math.Max(a.QdP95Us, b.QdP95Us);
        // The counters add up, and Adaptive is true if either side is adaptive.
        return new SongTransferRateSummary(true, qd, a.QdSamples + b.QdSamples,
            a.Guards + b.Guards, a.TxGuards + b.TxGuards, a.PeerGuards + b.PeerGuards,
            a.Pauses + b.Pauses, a.LossCuts + b.LossCuts, a.Adaptive || b.Adaptive);
    }
}

/// <summary>
/// 送り手の現在の状況の要約。
/// </summary>
public readonly record struct SongTransferSendSummary(
    int Peers, int Sending, int Queued, int Stalled, long RemainingBytes, bool HasWav, long AckedBytesTotal);

/// <summary>
/// 既定の定速率。
/// </summary>
public sealed class FixedSongTransferRate : ISongTransferRateControl
{
    public const long DefaultBps = 1_000_000;
    private long bps;
    public FixedSongTransferRate(long bps = DefaultBps) { this.bps = bps; }
    /// <summary>
    /// Negative rates are clamped to 0. Volatile access lets another thread change the rate while
    /// lanes read it.
    /// </summary>
    public long Bps { get => Volatile.Read(ref bps); set => Volatile.Write(ref bps, Math.Max(0, value)); }
    public void OnStart(int lane, SongTransferPeer peer, SongTransferSlot slot, long nowUs) { }
    public void OnAck(int lane, in SongTransferAckSample sample) { }
    public void OnSendResult(int lane, SongTransferSendResult result, long nowUs) { }
    public long GetRateBps(int lane, long nowUs) => Volatile.Read(ref bps);
    public void OnStop(int lane) { }
    public void Sample(long nowUs, bool receiving) { }
    public bool ReceiverAudioTrouble => false;
    /// <summary>
    /// Interface calls go through this explicit implementation, which forwards to the public no-op.
    /// </summary>
    void ISongTransferRateControl.OnAck(int lane, in SongTransferAckSample sample) => OnAck(lane, in sample);
}

public readonly struct SongTransferPartInfo
{
    public readonly SongId256 AudioId;
    public readonly SongId256 SoundId;
    public readonly string Ext;
    public readonly long ByteSize;
    public readonly long SoundBytes;
    public readonly byte Retention;
    public readonly SongTransferSlot Slot;
    public SongTransferPartInfo(in SongId256 audioId, in SongId256 soundId, string ext, long byteSize,
        long soundBytes, byte retention, SongTransferSlot slot)
    { AudioId = audioId; SoundId = soundId; Ext = ext; ByteSize = byteSize;
        SoundBytes = soundBytes; Retention = retention; Slot = slot; }
}

public static class SongTransferClock
{
    private static readonly long Start = System.Diagnostics.Stopwatch.GetTimestamp();
    /// <summary>
    /// Counts microseconds since the class first initialized Start. Multiplying by a double avoids
    /// overflowing a long with ticks times a million. For example, at a Frequency of 10,000,000,
    /// 25,000,000 ticks give 2,500,000 µs.
    /// </summary>
    public static long NowUs => (long)((System.Diagnostics.Stopwatch.GetTimestamp() - Start)
        * (1_000_000.0 / System.Diagnostics.Stopwatch.Frequency));
}

/// <summary>
/// 送る手・受け取る手の時間割と上限。
/// </summary>
public sealed class SongTransferOptions
{
    /// <summary>
    /// Values ending in Ms are milliseconds. They are init-only, so they are fixed once the object
    /// is built.
    /// </summary>
    public int PoolPieces { get; init; } = 512;
    public int ControlRingSize { get; init; } = 64;
    public int RequestResendMs { get; init; } = 500;
    public int RequestTimeoutMs { get; init; } = 5000;
    public int QueuedPollMs { get; init; } = 2000;
    public int AckEveryPieces { get; init; } = 8;
    public int AckDelayMs { get; init; } = 20;
    public int AckGapMinMs { get; init; } = 5;
    public int AckIdleMs { get; init; } = 500;
    public int ReceiveIdleTimeoutMs { get; init; } = 5000;
    public int SessionResumeMs { get; init; } = 600_000;
    /// <summary>
    /// The arrays stay mutable despite init. Default is one shared instance, so changing an element
    /// changes it for every endpoint built without options.
    /// </summary>
    public int[] RepeatScheduleMs { get; init; } = [0, 100, 300];
    public int StallMs { get; init; } = 2000;
    public int SenderKeepMs { get; init; } = 60_000;
    public int DoneWaitMs { get; init; } = 10_000;
    public int InitialPeerWindow { get; init; } = 128;
    public int ReceiverReadyFallbackMs { get; init; } = 250;
    public int MinRtoMs { get; init; } = 100;
    public int InitialRtoMs { get; init; } = 300;
    public int MaxRtoMs { get; init; } = 2000;
    public int MaxLanes { get; init; } = 2;
    public int MaxTransfersPerPeer { get; init; } = 2;
    public int MaxStartsPerPeerSong { get; init; } = 3;
    public int MaxRequestsPerSecond { get; init; } = 4;
    public int ReplyResendMinMs { get; init; } = 200;
    public int[] OfferBurstMs { get; init; } = [0, 50, 150];
    public int OfferIntervalMs { get; init; } = 2000;
    public int MaxPiecesPerWake { get; init; } = 2;
    public int KeepaliveMs { get; init; } = 2000;
    public int TargetRetryMs { get; init; } = 20;
    public static SongTransferOptions Default { get; } = new();
}

/// <summary>
/// 送る手と受け取る手の合わせもの。
/// </summary>
public sealed class SongTransferEndpoint
{
    /// <summary>
    /// Shared with the receiver: the endpoint feeds it datagrams and drains its control and ACK
    /// queues.
    /// </summary>
    private readonly SongTransferInbound inbound;
    /// <summary>
    /// A concurrent queue lets ForgetPeer run on any thread; it is emptied only by ForgetDeparted.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<SongTransferPeer> departed = new();
    public SongTransferEndpoint(ISongTransferLink link, ISongTransferPartStore store,
        SongTransferOptions? options = null, ISongTransferRateControl? rate = null)
    {
        // Options is resolved first because the inbound buffer, the sender and the receiver all
        // take it; Rate is built before the Sender that uses it.
        Options = options ?? SongTransferOptions.Default;
        inbound = new SongTransferInbound(Options);
        Rate = rate ?? new FixedSongTransferRate();
        Sender = new SongTransferSender(link, Rate, Options);
        Receiver = new SongTransferReceiver(link, store, Options, inbound);
    }
    public SongTransferOptions Options { get; }
    public SongTransferSender Sender { get; }
    public SongTransferReceiver Receiver { get; }
    public ISongTransferRateControl Rate { get; }
    /// <summary>届いた板を取り込む。</summary>
    public void OnDatagram(SongTransferPeer peer, ReadOnlySpan<byte> datagram, long rxUs)
        => inbound.OnDatagram(peer, datagram, rxUs);
    /// <summary>相手が消えた知らせ。後始末は次の Tick か ServiceControl で行う。</summary>
    public void ForgetPeer(SongTransferPeer peer) => departed.Enqueue(peer);
    /// <summary>制御ピースを捌き、消えた相手を片付け、送る手と受け取る手を進める。</summary>
    public void Tick(long nowUs)
    {
        // Control messages are routed before departures are applied, so messages already queued
        // from a departing peer are still handled. Passing state as a tuple to a cached static
        // handler avoids building a closure on each call.
        inbound.DrainControl((this, nowUs), RouteControlHandler);
        ForgetDeparted();
        // The flag is copied before Receiver.Tick, so the receiver acts on this tick's reading of
        // the rate policy.
        Rate.Sample(nowUs, Receiver.IsReceiving);
        Receiver.AudioTrouble = Rate.ReceiverAudioTrouble;
        Sender.Tick(nowUs);
        Receiver.Tick(nowUs);
    }
    /// <summary>制御ピースを捌き、消えた相手を片付けるだけ。</summary>
    public void ServiceControl(long nowUs)
    {
        inbound.DrainControl((this, nowUs), RouteControlHandler);
        ForgetDeparted();
    }
    /// <summary>消えた相手を送る手・受け取る手から忘れる。</summary>
    private void ForgetDeparted()
    {
        // Loops until the queue is empty, which includes peers enqueued while it runs.
        while (departed.TryDequeue(out var peer))
        {
            Sender.ForgetPeer(peer);
            Receiver.ForgetPeer(peer);
        }
    }
    /// <summary>まだ片付けていない消えた相手の数。</summary>
    public int PendingForgets => departed.Count;
    /// <summary>ACK を捌いてから送る。</summary>
    public int PumpPacer(long nowUs)
    {
        // ACKs are drained first, so Pump works from the latest acknowledgements.
        inbound.DrainAcks(this, AckHandler);
        return Sender.Pump(nowUs);
    }
    public int ServicePrefetch() => Sender.ServicePrefetch();
    public int ServiceWriter(long nowUs) => Receiver.ServiceWriter(nowUs);
    public SongTransferInboundCounters InboundCounters => inbound.Counters;
    internal bool HasPendingAcks => inbound.HasPendingAcks;

    private readonly List<SongTransferSendEvent> logSend = new();
    private readonly List<SongTransferReceiveEvent> logRecv = new();
    private readonly object logGate = new();
    private long logSendCursor, logRecvCursor;
    /// <summary>
    /// 送る手・受け取る手の知らせをログへ書き出す。書いた行数を返す。
    /// </summary>
    public int FlushLog()
    {
        // Fast path: if neither side has events past its cursor, it returns 0 without taking the
        // lock. The cursors are read volatile because ReadEvents advances them inside the lock.
        if (Sender.EventSerial == Volatile.Read(ref logSendCursor)
            && Receiver.EventSerial == Volatile.Read(ref logRecvCursor))
        {
            return 0;
        }
        lock (logGate)
        {
            int lines = 0;
            // The lists are reused across flushes and cleared under the lock.
            logSend.Clear();
            // ReadEvents moves the cursor forward and returns a count of events it missed; the
            // warning for those counts as one line.
            int lostS = Sender.ReadEvents(ref logSendCursor, logSend);
            if (lostS > 0) { AppLog.Warn("SongTransfer", $"送り手の知らせを {lostS} 件読み落とした"); lines++; }
            foreach (var e in logSend)
            {
                // A failed closure is logged as a warning; every other event is logged as info.
                if (e.Kind == SongTransferEventKind.Closed && e.Status.Outcome == SongTransferOutcome.Failed)
                    AppLog.Warn("SongTransfer", FormatSend(in e));
                else AppLog.Info("SongTransfer", FormatSend(in e));
                lines++;
            }
            logRecv.Clear();
            int lostR = Receiver.ReadEvents(ref logRecvCursor, logRecv);
            if (lostR > 0) { AppLog.Warn("SongTransfer", $"受け手の知らせを {lostR} 件読み落とした"); lines++; }
            foreach (var e in logRecv)
            {
                if (e.Kind == SongTransferEventKind.Closed && e.Status.State == SongTransferReceiveState.Failed)
                    AppLog.Warn("SongTransfer", FormatReceive(in e));
                else AppLog.Info("SongTransfer", FormatReceive(in e));
                lines++;
            }
            return lines;
        }
    }
    internal static string FormatSend(in SongTransferSendEvent e)
    {
        var s = e.Status;
        if (e.Kind == SongTransferEventKind.Started)
            return $"送る: {e.DisplayName} ({s.Ext}, {Mb(s.ByteSize)}, {SlotName(s.Slot)}) → {s.Peer} を受けた [tid {s.TransferId:x8}]";
        // A Done outcome gets the short line. Other outcomes add the outcome name, and the reason
        // as well when it is not None.
        return $"{(s.Outcome == SongTransferOutcome.Done ? "送り終えた" : "送るのをやめた")}: {e.DisplayName} → {s.Peer}"
            + $"{(s.Outcome == SongTransferOutcome.Done ? "" : ": " + OutcomeName(s.Outcome) + (s.Reason != SongTransferReason.None ? " (" + SongTransferReceiver.ReasonName(s.Reason) + ")" : ""))}"
            + $" ({Seconds(s.StartUs, s.EndUs)}, 片 {s.PiecesSent} 通・うち届け直し {s.Retransmits}{(s.SendFailures > 0 ? $"・送信の失敗 {s.SendFailures}" : "")}) [tid {s.TransferId:x8}]";
    }
    internal static string FormatReceive(in SongTransferReceiveEvent e)
    {
        var s = e.Status;
        if (e.Kind == SongTransferEventKind.Started)
            return $"受け取り始め: {e.DisplayName} ({Mb(s.ByteSize)}, {SlotName(s.Slot)}) ← {s.Peer}"
                + $"{(s.Resumed ? $" 続きから ({s.ResumedPieces}/{s.PieceCount} 片)" : "")} [tid {s.TransferId:x8}]";
        return s.State == SongTransferReceiveState.Completed
            ? $"受け取り終えた: {e.DisplayName} ← {s.Peer} ({Seconds(s.StartUs, s.EndUs)}) [tid {s.TransferId:x8}]"
            : $"受け取りをやめた: {e.DisplayName} ← {s.Peer}: {(s.State == SongTransferReceiveState.Cancelled ? "取り消し" : "失敗")} {s.Error ?? "-"} ({s.PiecesReceived}/{s.PieceCount} 片) [tid {s.TransferId:x8}]";
    }
    /// <summary>
    /// Converts to binary megabytes with one decimal; for example, 3,145,728 bytes gives "3.0MB".
    /// </summary>
    private static string Mb(long bytes) => (bytes / 1048576.0).ToString("F1") + "MB";
    /// <summary>
    /// Returns "- 秒" when the start is zero or less or the end is before it; for example, 1,500,000
    /// to 3,000,000 gives "1.5 秒".
    /// </summary>
    private static string Seconds(long startUs, long endUs) => startUs <= 0 || endUs < startUs ? "- 秒" : ((endUs - startUs) / 1_000_000.0).ToString("F1") + " 秒";
    /// <summary>
    /// Any slot that is not Current or Next gets the third label.
    /// </summary>
    private static string SlotName(SongTransferSlot s) => s == SongTransferSlot.Current ? "いまの曲" : s == SongTransferSlot.Next ? "次の曲" : "曲目表";
    /// <summary>
    /// Outcomes not listed here print their enum name.
    /// </summary>
    private static string OutcomeName(SongTransferOutcome o) => o switch { SongTransferOutcome.Cancelled => "取り消し", SongTransferOutcome.Failed => "失敗", SongTransferOutcome.Expired => "期限", _ => o.ToString() };
    /// <summary>起こし役の信号をつなぐ。</summary>
    internal void AttachSignals(AutoResetEvent pacer, AutoResetEvent writer, AutoResetEvent prefetch, AutoResetEvent control)
    {
        // The pacer event goes to both the inbound buffer and the sender; the prefetch event goes
        // only to the sender.
        inbound.PacerSignal = pacer;
        inbound.WriterSignal = writer;
        inbound.ControlSignal = control;
        Sender.AttachSignals(prefetch, pacer);
    }

    /// <summary>
    /// 制御ピースを種類に応じて送る手か受け取る手へ振り分ける。
    /// </summary>
    private void RouteControl(SongTransferPeer peer, ReadOnlySpan<byte> d, long rxUs, long nowUs)
    {
        // A message whose header does not parse is dropped without notice.
        if (SongTransferWire.ReadHeader(d, out var h) != SongTransferParseResult.Ok) return;
        switch (h.Kind)
        {
            // Request and Done messages go to the sender.
            case SongTransferKind.Request:
                Sender.HandleControl(peer, in h, d, rxUs, nowUs);
                break;
            case SongTransferKind.Done:
                Sender.HandleControl(peer, in h, d, rxUs, nowUs);
                break;
            case SongTransferKind.Offer:
            case SongTransferKind.Reply:
                Receiver.HandleControl(peer, in h, d, rxUs, nowUs);
                break;
            case SongTransferKind.Cancel:
                // 取り消しが送る手宛てか受け取る手宛てかは転送 Id と曲の Id から見る。
                if (SongTransferWire.TryReadCancelOrDone(d, out _, out var c))
                {
                    // A cancel with an unreadable body is dropped. The sender takes it only when
                    // OwnsTransfer matches the peer, transfer Id and audio Id; otherwise it goes
                    // to the receiver.
                    if (Sender.OwnsTransfer(peer, c.TransferId, in c.AudioId))
                        Sender.HandleControl(peer, in h, d, rxUs, nowUs);
                    else Receiver.HandleControl(peer, in h, d, rxUs, nowUs);
                }
                break;
            // Piece and Ack kinds are not handled on this control path; ACKs reach the sender
            // through PumpPacer's DrainAcks.
            case SongTransferKind.Piece:
            case SongTransferKind.Ack:
                break;
        }
    }
    /// <summary>
    /// These static handlers are cached once, and their state comes through the argument, so
    /// draining allocates no delegate per call.
    /// </summary>
    private static readonly SongTransferInbound.RingHandler<System.ValueTuple<SongTransferEndpoint, long>> RouteControlHandler =
        (st, peer, d, rxUs) => st.Item1.RouteControl(peer, d, rxUs, st.Item2);
    private static readonly SongTransferInbound.RingHandler<SongTransferEndpoint> AckHandler =
        (self, peer, d, rxUs) => self.Sender.HandleAck(peer, d, rxUs);
}
