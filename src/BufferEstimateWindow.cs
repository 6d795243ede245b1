/*
 * Collects buffer-need samples and condenses them into per-tolerance worst and median values. The
 * caller drives it: Advance accumulates time and signals when a sample is due. Add stores the four
 * per-tolerance needs along with the packet length, sample count and peer slot. TryTake sorts each
 * tolerance, builds a summary and resets all state.
 */
namespace PribeZa;

/// <summary>1 分ごとの必要バッファ推定を溜め、許容率ごとの最悪値と中央値にまとめる</summary>
internal sealed class BufferEstimateWindow
{
    public const int Tolerances = 4;
    public const double SampleIntervalSec = 60;
    public static readonly double[] TolerancePct = { 0.1, 0.5, 1, 2 };

    private const int Capacity = 128;

    /// <summary>
    /// One row per tolerance, in the same order as TolerancePct; each row holds at most Capacity
    /// samples, and Add drops further samples once it is full.
    /// </summary>
    private readonly double[][] need = new double[Tolerances][];
    /// <summary>
    /// Reused sort buffer, so each tolerance is sorted without disturbing its stored row.
    /// </summary>
    private readonly double[] scratch = new double[Capacity];
    /// <summary>
    /// Peer slots 0 to 63 are counted once each; samples from other slots are stored but not
    /// counted.
    /// </summary>
    private readonly bool[] peerSeen = new bool[64];
    private int count;
    private double sinceSample;
    private double elapsed;
    private double maxPacketMs;
    private double minSamples = double.NaN;
    private int peers;

    public BufferEstimateWindow()
    {
        for (var t = 0; t < Tolerances; t++) need[t] = new double[Capacity];
    }

    public double ElapsedSec => elapsed;
    public int SampleCount => count;

    public void Restart()
    {
        count = 0;
        sinceSample = 0;
        elapsed = 0;
        maxPacketMs = 0;
        minSamples = double.NaN;
        peers = 0;
        Array.Clear(peerSeen);
    }

    /// <summary>時間を進め、サンプルを取る頃合いなら true</summary>
    public bool Advance(double dtSec)
    {
        // NaN, zero, negative or infinite steps count as 0, and finite steps over 10 s are capped
        // at 10, e.g. a 45 s stall advances by only 10.
        if (!(dtSec > 0) || dtSec > 10)
            dtSec = Math.Clamp(double.IsFinite(dtSec) ? dtSec : 0, 0, 10);

        elapsed += dtSec;
        sinceSample += dtSec;
        if (sinceSample < SampleIntervalSec) return false;
        // Subtracting rather than zeroing keeps the remainder, e.g. 61.5 s pending leaves 1.5 s
        // toward the next sample.
        sinceSample -= SampleIntervalSec;
        return true;
    }

    public void Add(int slot, double packetMs, double samples, ReadOnlySpan<double> needMs)
    {
        if (needMs.Length < Tolerances || count >= Capacity) return;
        for (var t = 0; t < Tolerances; t++)
        {
            // A sample is accepted whole or not at all, so every row keeps the same count.
            if (!double.IsFinite(needMs[t]) || needMs[t] < 0) return;
        }

        for (var t = 0; t < Tolerances; t++) need[t][count] = needMs[t];
        count++;

        if (double.IsFinite(packetMs) && packetMs > maxPacketMs) maxPacketMs = packetMs;
        if (double.IsFinite(samples) && (double.IsNaN(minSamples) || samples < minSamples)) minSamples = samples;

        if ((uint)slot < (uint)peerSeen.Length && !peerSeen[slot])
        {
            peerSeen[slot] = true;
            peers++;
        }
    }

    public bool TryTake(out BufferEstimateSummary summary)
    {
        summary = default;
        if (count == 0)
        {
            // An empty window still resets elapsed time and peers, so the next summary starts
            // fresh.
            Restart();
            return false;
        }

        var worst = new double[Tolerances];
        var median = new double[Tolerances];
        for (var t = 0; t < Tolerances; t++)
        {
            var sorted = scratch.AsSpan(0, count);
            need[t].AsSpan(0, count).CopyTo(sorted);
            sorted.Sort();
            worst[t] = sorted[count - 1];
            // Example: needs 3, 5, 9, 12 give worst 12 and median (5 + 9) / 2 = 7.
            median[t] = (count & 1) == 1
                ? sorted[count / 2]
                : (sorted[count / 2 - 1] + sorted[count / 2]) / 2;
        }

        summary = new BufferEstimateSummary(elapsed, peers, count, maxPacketMs, minSamples, worst, median);
        Restart();
        return true;
    }
}

internal readonly struct BufferEstimateSummary
{
    public readonly double DurationSec;
    public readonly int Peers;
    public readonly int Minutes;
    public readonly double PacketMs;
    public readonly double MinSamples;
    public readonly double[] WorstMs;
    public readonly double[] MedianMs;

    public BufferEstimateSummary(double durationSec, int peers, int minutes, double packetMs, double minSamples,
        double[] worstMs, double[] medianMs)
    {
        DurationSec = durationSec;
        Peers = peers;
        Minutes = minutes;
        PacketMs = packetMs;
        MinSamples = minSamples;
        WorstMs = worstMs;
        MedianMs = medianMs;
    }

    /// <summary>ミリ秒をマイクロ秒の整数に丸める。有限でなければ欠測</summary>
    public static double Us(double ms) => double.IsFinite(ms) ? Math.Round(ms * 1000) : double.NaN;
}
