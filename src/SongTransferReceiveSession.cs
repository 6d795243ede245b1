/*
 * Provides the shared pieces for song-transfer measurement and experiments. Queue delays in
 * microseconds are counted in a fixed-width histogram, and percentiles are read back as bin upper
 * bounds. Send-side counters travel as one struct snapshot through a single-writer seqlock, and
 * wire-byte totals and rates are derived from payload and datagram counts. A seeded
 * Gilbert-Elliott model decides packet by packet whether to drop; the injection holder publishes
 * the model and its deadline to readers. Receive wants, status and event records carry each part's
 * transfer state to UI readers.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace PribeZa;

/// <summary>QdPlot / debug log 用の固定幅 histogram（[0,2ms)=10μs, [2,10ms)=50μs, [10,50ms)=250μs、それ以上は bin 520）。
///  アロケーション 0。</summary>
public static class SongTransferQdHistogram
{
    public const int Bins = 521;
    private const int FineBins = 200; // [0, 2ms) = 200 bins
    private const int MidBins = 160; // [2, 10ms) = 160 bins
    private const int CoarseBins = 160; // [10, 50ms) = 160 bins

    /// <summary>
    /// Negative delays count as 0. For example, 2345 μs is past the 2000 μs fine range, so it lands
    /// in bin 200 + 345 / 50 = 206. Every delay from 50 000 μs up falls into the last bin, 520.
    /// </summary>
    public static int Bin(long qdUs)
    {
        if (qdUs < 0)
            qdUs = 0;
        if (qdUs < FineBins * 10L)
            return (int)(qdUs / 10L);
        if (qdUs < FineBins * 10L + MidBins * 50L)
            return FineBins + (int)((qdUs - FineBins * 10L) / 50L);
        if (qdUs < FineBins * 10L + MidBins * 50L + CoarseBins * 250L)
            return FineBins + MidBins + (int)((qdUs - (FineBins * 10L + MidBins * 50L)) / 250L);
        return Bins - 1;
    }

    /// <summary>bin の上限 μs（代表値）。実値 ≤ 代表値なので QdPlotView の p99/med/max を過小評価しない。</summary>
    public static long UpperUs(int i)
    {
        if (i < FineBins)
            return (i + 1L) * 10L;
        if (i < FineBins + MidBins)
            return FineBins * 10L + (i - FineBins + 1L) * 50L;
        if (i < FineBins + MidBins + CoarseBins)
            return FineBins * 10L + MidBins * 50L + (i - FineBins - MidBins + 1L) * 250L;
        return FineBins * 10L + MidBins * 50L + CoarseBins * 250L; // 50ms
    }

    /// <summary>
    /// With 100 samples and p = 0.99 the target is the 99th sample. Counts are summed bin by bin,
    /// and the first bin whose running total reaches 99 reports its upper bound. If hist holds
    /// fewer samples than samples claims, the 50 ms bound is returned. It returns -1 only when
    /// samples is 0.
    /// </summary>
    public static long Percentile(int[] hist, int samples, double p)
    {
        if (samples == 0)
            return -1;
        var target = (long)Math.Ceiling(samples * p);
        long acc = 0;
        for (var i = 0; i < hist.Length; i++)
        {
            acc += hist[i];
            if (acc >= target)
                return UpperUs(i);
        }
        return UpperUs(Bins - 1);
    }
}

/// <summary>送信側カウンタのスナップショット。</summary>
public struct SongTransferTxSample
{
    public bool NativeRunning;
    public long NativeBytesSent;
    public long NativeDatagramsSent;
    public long NativeDatagramsSentV6;
    public long PrimarySendFailures;
    public long RouteDeliveryFailures;
    public long SendFailures;
    public long AlternateSendFailures;
    public long ThreadLateCount;
    // §16.1 wake jitter（sample 取得間の Stopwatch 最大差 μs の window 近似）
    public ulong WindowSerial;
    public long WindowEndQpc;
    public long RecentMaxWakeGapUs;
    public long RecentMaxSendUs;
    public long PrevMaxWakeGapUs;
    public long PrevMaxSendUs;
    public int RecentWindowGaps;
    public int RecentWindowSends;
    public long WakeGapsExcluded;
    public long MirrorQpc;

    // Transfer と Audio を区別したくなった時のための composition。
    public long ManagedBytesSent;
    public long ManagedDatagramsSent;
    public long ManagedDatagramsSentV6;

    /// <summary>transfer-only の payload/IP datagram 累積。</summary>
    public long TransferBytesSent;
    public long TransferDatagramsSent;
    public long TransferDatagramsSentV6;

    /// <summary>
    /// Audio wire bytes are the sum of the native and managed paths. Transfer bytes are kept apart
    /// and are not part of this sum.
    /// </summary>
    public readonly long AudioWireBytes => NativeWireBytes + ManagedWireBytes;
    public readonly long NativeWireBytes => SongTransferWireRate.WireBytes(
        NativeBytesSent, NativeDatagramsSent, NativeDatagramsSentV6);
    public readonly long ManagedWireBytes => SongTransferWireRate.WireBytes(
        ManagedBytesSent, ManagedDatagramsSent, ManagedDatagramsSentV6);
    public readonly long TransferWireBytes => SongTransferWireRate.WireBytes(
        TransferBytesSent, TransferDatagramsSent, TransferDatagramsSentV6);


    public int SendQueueDepth;
    public long SendDropCount;

    public int NominalPeriodUs;
}

public static class SongTransferWireRate
{
    /// <summary>datagram 当たりの IP+UDP header は payload size で変わらない。v4=28B、v6=48B。</summary>
    public const int V4HeaderBytes = 28;
    public const int V6HeaderBytes = 48;

    /// <summary>実送信済み payload と datagram 数から IP datagram 量を求める（v6 分は v4 分に差分を加算）。</summary>
    public static long WireBytes(long udpBytes, long datagrams, long datagramsV6) =>
        udpBytes + datagrams * V4HeaderBytes + datagramsV6 * (V6HeaderBytes - V4HeaderBytes);

    /// <summary>1120B payload 当たり 48B の overhead で payload rate と wire rate を換算する。</summary>
    public static double WireFromPayload(double payloadBps) => payloadBps * 1168.0 / 1120.0;
    public static double PayloadFromWire(double wireBps) => wireBps * 1120.0 / 1168.0;
}

/// <summary>受信 qpc からの経過時間を差し引き、受信時刻を μs 時刻軸へ戻す（最大 10 秒）。</summary>
public static class SongTransferRxClock
{
    public const long MaxAgeUs = 10_000_000;

    /// <summary>
    /// frequency is QPC ticks per second. With frequency 10 000 000 and an age of 25 000 ticks, the
    /// receive time is nowUs - 2500. The 10-second clamp is checked before age is multiplied by 1
    /// 000 000, which bounds that product. A missing rxQpc, a bad frequency or a non-positive age
    /// returns nowUs.
    /// </summary>
    public static long ToRxUs(long nowUs, long nowQpc, long rxQpc, long frequency)
    {
        if (rxQpc <= 0 || frequency <= 0)
            return nowUs;
        var age = nowQpc - rxQpc;
        if (age <= 0)
            return nowUs;
        var us = age >= frequency * (MaxAgeUs / 1_000_000) ? MaxAgeUs : age * 1_000_000 / frequency;
        return nowUs - us;
    }
}

/// <summary>single-writer の lock-free slot。</summary>
public class SongTransferSeqlock<T> where T : struct
{
    /// <summary>
    /// seq is odd while Write is storing value and even when the slot is stable.
    /// </summary>
    private int seq;
    private T value;
    private long writes;

    public long Writes => Volatile.Read(ref writes);

    /// <summary>
    /// Only one thread may call Write, because writes++ is not atomic. Making seq odd before the
    /// store lets readers notice a copy that is in progress.
    /// </summary>
    public void Write(in T v)
    {
        Interlocked.Increment(ref seq);
        value = v;
        Interlocked.Increment(ref seq);
        writes++;
    }

    /// <summary>
    /// A copy counts only if seq was even before it and unchanged after it; the barrier keeps the
    /// copy between the two reads. After 64 failed tries it gives up and returns false with a
    /// default value.
    /// </summary>
    public bool TryRead(out T v)
    {
        for (var tries = 0; tries < 64; tries++)
        {
            var before = Volatile.Read(ref seq);
            if ((before & 1) == 0)
            {
                v = value;
                Interlocked.MemoryBarrier();
                if (Volatile.Read(ref seq) == before)
                    return true;
            }

            Thread.SpinWait(8);
        }

        v = default;
        return false;
    }
}

public sealed class SongTransferTxMirror : SongTransferSeqlock<SongTransferTxSample>
{
}

// 決定的 seed の 2 状態 Gilbert-Elliott: Good(損失0) ↔ Bad(損失1)。
// 目標 loss 率 p と平均 burst 長 b から遷移確率を導出:
//   stationary P(bad)=p, mean bad run=b → P_bg=1/b, P_gb=p/(b*(1-p))。
//   b が 1/(1-p) 以下の時は独立損失（P_gb=p, P_bg=1-p）に退化する。
// 再現性は seed と入力列（送信順＝連番）の関数。seed 固定で同一列＝テスト可能。
public sealed class SongTransferLossModel
{
    public const ulong DefaultSeed = 0x9E3779B97F4A7C15UL;
    public const int MaxDurationMs = 600_000; // 600 秒
    private readonly ulong toBad;
    private readonly ulong toGood;
    private ulong x;
    private bool bad;
    private long seen;
    private long dropped;
    private long droppedTransfer;
    private long droppedAudio;

    /// <summary>
    /// A seed of 0 is replaced, because xorshift state 0 stays 0 forever. Both transition
    /// probabilities are turned into 32-bit thresholds once, so Next only compares integers.
    /// </summary>
    public SongTransferLossModel(
        object? source,
        bool transfer,
        bool audio,
        double lossRate,
        double meanBurstPackets,
        long untilMs,
        ulong seed)
    {
        if (!double.IsFinite(lossRate) || lossRate < 0 || lossRate > 1)
            throw new ArgumentOutOfRangeException(nameof(lossRate));
        if (!double.IsFinite(meanBurstPackets) || meanBurstPackets < 0)
            throw new ArgumentOutOfRangeException(nameof(meanBurstPackets));
        Source = source;
        Transfer = transfer;
        Audio = audio;
        LossRate = lossRate;
        MeanBurstPackets = meanBurstPackets;
        UntilMs = untilMs;
        Seed = seed == 0 ? DefaultSeed : seed;
        x = Seed;
        var (pgb, pbg) = Transitions(lossRate, meanBurstPackets);
        toBad = Threshold(pgb);
        toGood = Threshold(pbg);
    }

    public object? Source { get; }
    public bool Transfer { get; }
    public bool Audio { get; }
    public double LossRate { get; }
    public double MeanBurstPackets { get; }
    public long UntilMs { get; }
    public ulong Seed { get; }
    public long Seen => Volatile.Read(ref seen);
    public long Dropped => Volatile.Read(ref dropped);
    public long DroppedTransfer => Volatile.Read(ref droppedTransfer);
    public long DroppedAudio => Volatile.Read(ref droppedAudio);

    public void NoteDropped(bool transfer)
    {
        if (transfer)
            Volatile.Write(ref droppedTransfer, droppedTransfer + 1);
        else
            Volatile.Write(ref droppedAudio, droppedAudio + 1);
    }

    public bool Expired(long nowMs) => nowMs >= UntilMs;

    // Source が null なら全 source に一致する。
    public bool Matches(object from) => Source == null || Source == from;

    /// <summary>このパケットを捨てるか。</summary>
    public bool Next()
    {
        if (bad)
        {
            if (Rand() < toGood)
                bad = false;
        }
        else if (Rand() < toBad)
        {
            bad = true;
        }
        Volatile.Write(ref seen, seen + 1);
        if (bad)
            Volatile.Write(ref dropped, dropped + 1);
        return bad;
    }

    /// <summary>target loss p と平均 bad-run b（packet 長）から GE 遷移確率 (P(G→B), P(B→G)) を導出。
    ///  b ≤ 1/(1-p) では独立損失 (p, 1-p) を返す。</summary>
    public static (double P_gb, double P_bg) Transitions(double lossRate, double meanBurstPackets)
    {
        if (lossRate <= 0) return (0, 1);
        if (lossRate >= 1) return (1, 0);
        double bg = 1.0 / (1.0 - lossRate);
        if (meanBurstPackets <= bg)
            return (lossRate, 1.0 - lossRate);
        double gb = 1.0 / meanBurstPackets;
        return (Math.Min(1.0, lossRate * gb / (1.0 - lossRate)), gb);
    }

    /// <summary>
    /// Rand yields a value in 0 to 2^32 - 1, so Rand() &lt; Threshold(prob) holds with probability
    /// prob. 2^32 makes it always true and 0 makes it never true.
    /// </summary>
    private static ulong Threshold(double prob)
    {
        if (prob <= 0) return 0;
        if (prob >= 1) return (1UL << 32);
        return (ulong)Math.Round(prob * 4_294_967_296.0);
    }

    /// <summary>C# 側で捨てる通信（Transfer or Audio）があるか。</summary>
    public bool DropsInCSharp => Transfer || Audio;

    private ulong Rand()
    {
        // xorshift64* — 決定的・外部依存なし（同じ seed・同じ呼出回数で同じ列）
        var v = x;
        v ^= v >> 12;
        v ^= v << 25;
        v ^= v >> 27;
        x = v;
        // Multiplying and keeping the top 32 bits gives the value compared against the thresholds.
        return v * 0x2545F4914F6CDD1DUL >> 32;
    }
}

/// <summary>実験用の 1 つの損失条件。
///  dispatch は非 null が有効、null が Stop。Last は最後に開始した model。</summary>
public sealed class SongTransferLossInjection
{
    private SongTransferLossModel? dispatch;
    private SongTransferLossModel? last;
    private long untilMs;
    private volatile bool audioNative;

    public SongTransferLossModel? Dispatch => Volatile.Read(ref dispatch);
    public SongTransferLossModel? Last => Volatile.Read(ref last);
    public bool AudioNative => audioNative;

    /// <summary>
    /// last is written before dispatch, so readers see the new Last. A model that drops nothing in
    /// C# still sets the deadline, so IsActive can be true while Dispatch is null.
    /// </summary>
    public void Start(SongTransferLossModel model, bool audioNativeDrop)
    {
        audioNative = audioNativeDrop;
        Volatile.Write(ref last, model);
        Volatile.Write(ref dispatch, model.DropsInCSharp ? model : null);
        Interlocked.Exchange(ref untilMs, model.UntilMs);
    }

    /// <summary>
    /// Last is kept after Stop, so its counters stay readable.
    /// </summary>
    public void Stop()
    {
        Volatile.Write(ref dispatch, null);
        Interlocked.Exchange(ref untilMs, 0);
    }

    /// <summary>
    /// The exchange clears dispatch only if it still holds this model, so a model that Start has
    /// just installed is not removed.
    /// </summary>
    public void ClearExpired(SongTransferLossModel model) =>
        Interlocked.CompareExchange(ref dispatch, null, model);

    public long RemainingMs(long nowMs)
    {
        var end = Interlocked.Read(ref untilMs);
        // An untilMs of 0 means stopped, and the result never goes below 0.
        return end == 0 ? 0 : Math.Max(0, end - nowMs);
    }

    public bool IsActive(long nowMs) => RemainingMs(nowMs) > 0;
}

public sealed class SongTransferWant
{
    internal readonly int Order;
    /// <summary>
    /// The setter stores the enum narrowed to byte.
    /// </summary>
    private volatile int state;         // SongTransferReceiveState（UI が Status() で読むので volatile）
    /// <summary>
    /// This is a long read through Volatile, so the UI reads it as one value.
    /// </summary>
    private long piecesReceived;        // UI thread が Status() で読む。worker だけが加算する。
    internal bool ClosedNotified;

    internal SongTransferWant(SongTransferPeer peer, in SongTransferPartInfo info, int order)
    {
        Peer = peer;
        Info = info;
        Order = order;
    }

    public SongTransferPeer Peer { get; }
    public SongTransferPartInfo Info { get; internal set; }
    public SongId256 AudioId => Info.AudioId;
    public SongTransferSlot Slot => Info.Slot;
    public SongTransferReceiveState State { get => (SongTransferReceiveState)state; internal set => state = (byte)value; }
    /// <summary>
    /// These three states are terminal. Queued or active wants are not finished.
    /// </summary>
    public bool IsFinished => State is SongTransferReceiveState.Completed
        or SongTransferReceiveState.Cancelled
        or SongTransferReceiveState.Failed;
    public string? Error { get; internal set; }
    public SongTransferReason DeclineReason { get; internal set; }
    public SongTransferVerifyResult VerifyResult { get; internal set; }
    public uint QueuePos { get; internal set; }
    public uint PieceCount { get; internal set; }
    public uint PiecesReceived
    {
        get => (uint)Volatile.Read(ref piecesReceived);
        internal set => Volatile.Write(ref piecesReceived, value);
    }
    public bool Resumed { get; internal set; }
    public uint ResumedPieces { get; internal set; }
    public uint TransferId { get; internal set; }
    public long StartUs { get; internal set; }
    public long EndUs { get; internal set; }

    public override string ToString() =>
        $"{Peer.Key}:{AudioId.ShortHex(8)} {State} {PiecesReceived}/{PieceCount} {Error}";
}

/// <summary>
/// A value copy of a want's fields, so UI code reads it without touching the live SongTransferWant.
/// </summary>
public readonly record struct SongTransferReceiveStatus(
    string Peer,
    uint TransferId,
    string AudioIdShort,
    SongTransferSlot Slot,
    SongTransferReceiveState State,
    string? Error,
    string Ext,
    long ByteSize,
    uint PieceCount,
    uint PiecesReceived,
    bool Resumed,
    uint ResumedPieces,
    SongTransferVerifyResult VerifyResult,
    uint QueuePos,
    long StartUs,
    long EndUs);

/// <summary>
/// Serial orders events, and Status is the snapshot taken when the event of that Kind was raised.
/// </summary>
public readonly record struct SongTransferReceiveEvent(
    long Serial,
    SongTransferEventKind Kind,
    SongTransferReceiveStatus Status,
    string DisplayName);
