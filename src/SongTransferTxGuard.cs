using System.Numerics;

namespace PribeZa;

/// <summary>
/// Watches the sender's own audio thread while a song is sent: each measuring window of the
/// send counters (<see cref="SongTransferTxSample"/>) gives the longest wake gap and the longest
/// send call. Windows with no transfer teach the normal level (the baseline); a transfer window
/// well above it, send failures, a growing send queue or a window that stopped moving give a
/// verdict that makes the rate controller back off.
/// </summary>
public sealed class SongTransferTxGuard
{
    /// <summary>Idle windows needed before the baseline counts as settled.</summary>
    public const int SettledWindows = 8;
    /// <summary>A window is over when it passes the normal level this many times.</summary>
    public const int OverFactor = 2;
    /// <summary>Floors for the thresholds, so a very quiet baseline does not fire on noise.</summary>
    public const long MinGapThresholdUs = 2_000;
    public const long MinSendThresholdUs = 1_000;
    /// <summary>Windows skipped after a fire before the next may fire.</summary>
    public const int RearmWindows = 4;
    /// <summary>Over windows among the last eight that count as a repeat.</summary>
    public const int RepeatOverWindows = 3;
    /// <summary>Wake gaps in one window that count as a burst.</summary>
    public const int BurstGaps = 3;
    /// <summary>Evaluations without a new window, while the audio thread runs, that count as stale.</summary>
    public const int StaleEvaluations = 20;
    /// <summary>Send queue depth that counts as backed up.</summary>
    public const int QueueDepthLimit = 64;

    public sealed class BaselineState
    {
        private readonly long[] gaps = new long[16];
        private readonly long[] sends = new long[16];
        private int next;
        public int Count { get; private set; }
        public int NominalUs { get; internal set; }
        public long HighGapUs { get; private set; }
        public long HighSendUs { get; private set; }
        public int ProvisionalCount => Count < SettledWindows ? Count : 0;

        internal void Add(long gapUs, long sendUs)
        {
            gaps[next] = gapUs; sends[next] = sendUs;
            next = (next + 1) % gaps.Length;
            if (Count < gaps.Length) Count++;
            long g = 0, s = 0;
            for (int i = 0; i < Count; i++) { g = Math.Max(g, gaps[i]); s = Math.Max(s, sends[i]); }
            HighGapUs = g; HighSendUs = s;
        }
    }

    public BaselineState Baseline { get; } = new();
    public long LastWindowMaxGapUs { get; private set; }
    public long LastWindowMaxSendUs { get; private set; }
    public int LastWindowGaps { get; private set; }
    public ulong LastWindowSerial { get; private set; }
    public long LastNormalGapUs { get; private set; }
    public bool LastNormalFromWindows { get; private set; }
    public bool LastNormalProvisional { get; private set; }
    public long MissedWindows { get; private set; }
    public long LastGapThresholdUs { get; private set; }
    public long LastSendThresholdUs { get; private set; }
    public long IdleWindows { get; private set; }
    public long IdleOverWindows { get; private set; }
    public long ActiveWindows { get; private set; }
    public long ActiveOverWindows { get; private set; }
    public int RecentOverWindows => BitOperations.PopCount(recentOver);
    public long SevereFires { get; private set; }
    public long BurstFires { get; private set; }
    public long SpreadFires { get; private set; }
    public long RepeatFires { get; private set; }
    public int RearmRemaining { get; private set; }

    private uint recentOver;   // one bit per active window, newest lowest, last eight kept
    private long lastSendFailures = -1;
    private long lastDrops = -1;
    private int sameWindowEvaluations;

    public SongTransferTxVerdict Evaluate(in SongTransferTxSample tx, bool active)
    {
        var v = SongTransferTxVerdict.None;
        if (lastSendFailures >= 0 && tx.SendFailures > lastSendFailures && active) v |= SongTransferTxVerdict.Failure;
        if (lastDrops >= 0 && tx.SendDropCount > lastDrops || tx.SendQueueDepth > QueueDepthLimit) v |= SongTransferTxVerdict.Queue;
        lastSendFailures = tx.SendFailures;
        lastDrops = tx.SendDropCount;

        if (tx.WindowSerial == LastWindowSerial)
        {
            // A window that stops moving while the audio thread runs means the thread is stuck.
            if (tx.NativeRunning && active && ++sameWindowEvaluations == StaleEvaluations) v |= SongTransferTxVerdict.Stale;
            return v;
        }
        sameWindowEvaluations = 0;
        if (LastWindowSerial != 0 && tx.WindowSerial > LastWindowSerial + 1)
            MissedWindows += (long)(tx.WindowSerial - LastWindowSerial - 1);
        LastWindowSerial = tx.WindowSerial;
        LastWindowMaxGapUs = tx.RecentMaxWakeGapUs;
        LastWindowMaxSendUs = tx.RecentMaxSendUs;
        LastWindowGaps = tx.RecentWindowGaps;
        if (tx.NominalPeriodUs > 0) Baseline.NominalUs = tx.NominalPeriodUs;

        // The normal level: the learned baseline, or four audio periods before any was learned.
        LastNormalFromWindows = Baseline.Count > 0;
        LastNormalProvisional = Baseline.ProvisionalCount > 0 || !LastNormalFromWindows;
        LastNormalGapUs = LastNormalFromWindows ? Baseline.HighGapUs : 4L * Baseline.NominalUs;
        LastGapThresholdUs = Math.Max(MinGapThresholdUs, OverFactor * LastNormalGapUs);
        LastSendThresholdUs = Math.Max(MinSendThresholdUs, OverFactor * Baseline.HighSendUs);
        bool gapOver = LastWindowMaxGapUs > LastGapThresholdUs;
        bool sendOver = LastWindowMaxSendUs > LastSendThresholdUs;
        bool over = gapOver || sendOver;

        if (!active)
        {
            IdleWindows++;
            if (over && Baseline.Count >= SettledWindows) IdleOverWindows++;
            else Baseline.Add(LastWindowMaxGapUs, LastWindowMaxSendUs);
            recentOver = 0;
            RearmRemaining = 0;
            return v;
        }

        ActiveWindows++;
        recentOver = ((recentOver << 1) | (over ? 1u : 0u)) & 0xFF;
        if (over) ActiveOverWindows++;
        if (RearmRemaining > 0) { RearmRemaining--; return v; }
        if (gapOver && LastWindowMaxGapUs > 2 * LastGapThresholdUs) { SevereFires++; v |= SongTransferTxVerdict.Gap; }
        else if (gapOver && LastWindowGaps >= BurstGaps) { BurstFires++; v |= SongTransferTxVerdict.Gap; }
        else if (RecentOverWindows >= RepeatOverWindows) { RepeatFires++; v |= SongTransferTxVerdict.Gap; }
        if (sendOver) { SpreadFires++; v |= SongTransferTxVerdict.SendStall; }
        if ((v & (SongTransferTxVerdict.Gap | SongTransferTxVerdict.SendStall)) != 0)
        {
            RearmRemaining = RearmWindows;
            recentOver = 0;
        }
        return v;
    }
}
