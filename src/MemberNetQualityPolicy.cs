namespace PribeZa;

/// <summary>
/// Voice continuity of one direction of a member link over a window: how many packets were
/// expected, how many never arrived and how many arrived too late to play, and the tier each
/// measure reaches against the warning thresholds of the settings.
/// </summary>
public static class MemberNetQualityPolicy
{
    public enum Tier { None, Mild, Severe }

    /// <summary>A measure reaches Severe at this many times its threshold.</summary>
    public const double SevereFactor = 4d;

    /// <summary>Counters of one stat sample (receive side), cumulative since the stream began.</summary>
    public readonly record struct Counters(long RxPackets, long SeqSkip, long SeqReorder,
        long Underrun, long Rebuffers, bool HasReorder);

    public struct Split
    {
        public bool Valid;
        public double Seconds;
        public long Expected;
        public long NotArrived;
        public long Late;
        /// <summary>True when NotArrived also counts reordered packets that came later (no reorder count).</summary>
        public bool IncludesLate;
        /// <summary>The receiver had to rebuffer within the window.</summary>
        public bool LongGap;
        public long LatestSampleAgeMs;

        public Split(bool valid, double seconds, long expected, long notArrived, long late)
        {
            Valid = valid;
            Seconds = seconds;
            Expected = expected;
            NotArrived = notArrived;
            Late = late;
            IncludesLate = false;
            LongGap = false;
            LatestSampleAgeMs = 0;
        }

        public double NotArrivedRate => Expected > 0 ? (double)NotArrived / Expected : 0;
        public double LateRate => Expected > 0 ? (double)Late / Expected : 0;
        public double NotArrivedPerSec => Seconds > 0 ? NotArrived / Seconds : 0;
        public double LatePerSec => Seconds > 0 ? Late / Seconds : 0;
    }

    public readonly record struct Tolerance(double LossPerSec, double LossPercent,
        double LatePerSec, double LatePercent);

    /// <summary>
    /// Difference of two samples over <paramref name="seconds"/>. A packet that arrives after a
    /// later one was skipped is reordered: with a reorder count it is late, not lost.
    /// </summary>
    public static Split Compute(in Counters first, in Counters latest, double seconds)
    {
        long rx = latest.RxPackets - first.RxPackets;
        long skip = Math.Max(0, latest.SeqSkip - first.SeqSkip);
        long reorder = latest.HasReorder && first.HasReorder ? Math.Max(0, latest.SeqReorder - first.SeqReorder) : 0;
        long underrun = Math.Max(0, latest.Underrun - first.Underrun);
        if (!(seconds > 0) || rx < 0) return default;
        bool hasReorder = latest.HasReorder && first.HasReorder;
        long notArrived = hasReorder ? Math.Max(0, skip - reorder) : skip;
        long late = underrun + (hasReorder ? Math.Min(reorder, skip) : 0);
        long expected = rx + notArrived;
        if (expected <= 0) return default;
        return new Split(true, seconds, expected, notArrived, Math.Min(late, expected))
        {
            IncludesLate = !hasReorder,
            LongGap = latest.Rebuffers - first.Rebuffers > 0,
        };
    }

    /// <summary>
    /// Thresholds for one side. On our own receive side with the buffer auto-tune on, the late
    /// threshold is never below the tune's target underrun rate: the tune lets that much through.
    /// </summary>
    public static Tolerance ToleranceFor(bool ownReceiveSide, double lossPerSec, double lossPercent,
        double latePerSec, double latePercent, bool autoTune = false, double autoTuneTargetUnderrunRate = 0)
    {
        if (ownReceiveSide && autoTune && latePercent > 0 && autoTuneTargetUnderrunRate * 100 > latePercent)
            latePercent = autoTuneTargetUnderrunRate * 100;
        return new Tolerance(lossPerSec, lossPercent, latePerSec, latePercent);
    }

    public static Tier NotArrivedTier(in Split s, in Tolerance t)
        => TierOf(s.Valid, s.NotArrivedPerSec, s.NotArrivedRate, t.LossPerSec, t.LossPercent);

    public static Tier LateTier(in Split s, in Tolerance t)
        => TierOf(s.Valid, s.LatePerSec, s.LateRate, t.LatePerSec, t.LatePercent);

    /// <summary>A count or a share above its threshold is Mild; either above 4 times it is Severe. A 0 threshold never warns.</summary>
    private static Tier TierOf(bool valid, double perSec, double rate, double perSecLimit, double percentLimit)
    {
        if (!valid) return Tier.None;
        bool Over(double factor) => (perSecLimit > 0 && perSec > perSecLimit * factor)
            || (percentLimit > 0 && rate * 100 > percentLimit * factor);
        return Over(SevereFactor) ? Tier.Severe : Over(1) ? Tier.Mild : Tier.None;
    }

    public static string TierName(Tier tier) => tier switch
    {
        Tier.Mild => "mild",
        Tier.Severe => "severe",
        _ => "none",
    };
}
