/*
 * Holds tuning values with defaults, shared through Default, together with a diagnostic
 * accumulator of lag values in frames that keeps min, max, last and an eight-bucket histogram.
 */
namespace PribeZa;

internal sealed class BgmFollowMatchOptions
{
    /// <summary>
    /// Properties are init-only, so this shared instance cannot change after it is built.
    /// </summary>
    public static readonly BgmFollowMatchOptions Default = new();

    public int WindowMs { get; init; } = 200;
    public int MaxLagMs { get; init; } = 50;

    public double MaxLagFrames { get; init; } = 24.0;
    public double MinCorrelation { get; init; } = 0.5;
    public int PassMs { get; init; } = 2_000;

    public int PassHistoryMs { get; init; } = 6_000;
    public int FailMs { get; init; } = 2_000;
    public int GiveUpMs { get; init; } = 10_000;
    public int GiveUpMinGoodMs { get; init; } = 1_000;
    public bool LaggedResets { get; init; } = true;

    public double MinValidFraction { get; init; } = 0.95;
    public double MinRms { get; init; } = 65.0;
    public double MinBgmRatio { get; init; } = 0.6;

    /// <summary>
    /// Defaults to false, unlike LaggedResets.
    /// </summary>
    public bool LowCorrelationResets { get; init; }
}

/// <summary>診断専用。lag（frame 単位）の最小・最大・直近と分布。</summary>
internal struct BgmFollowLaggedE3
{
    public const int Buckets = 8;

    /// <summary>
    /// Inclusive upper bound of each bucket in absolute frames; the last bucket is unbounded.
    /// </summary>
    public static double UpperFrames(int i) => i switch
    {
        0 => 1.0,
        1 => 2.5,
        2 => 5.0,
        3 => 12.0,
        4 => 24.0,
        5 => 48.0,
        6 => 240.0,
        _ => double.PositiveInfinity,
    };

    public long Count;
    public double Min;
    public double Max;
    public double Last;

    /// <summary>各窓の lag を絶対値 frame で振り分けた件数。</summary>
    public BgmFollowLaggedE3Histogram Histogram;

    public static int BucketOf(double e3)
    {
        var abs = Math.Abs(e3);
        var bucket = 0;
        // Takes the first bucket whose bound is at least the absolute lag: -3.0 becomes 3, which
        // goes to bucket 2 (at most 5). NaN fails every test and lands in bucket 7.
        while (bucket < Buckets - 1 && !(abs <= UpperFrames(bucket))) { bucket++; }
        return bucket;
    }

    public void Add(double e3)
    {
        // The first value sets both Min and Max, so their defaults of zero never count.
        if (Count == 0) { Min = Max = e3; }
        else
        {
            if (e3 < Min) { Min = e3; }
            if (e3 > Max) { Max = e3; }
        }
        Last = e3;
        Count++;
        Histogram[BucketOf(e3)]++;
    }
}
