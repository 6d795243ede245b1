/*
 * Holds a snapshot of audio repair counters and lets callers compare two snapshots. Most fields
 * are cumulative counts that only subtract cleanly when the newer snapshot is not lower than the
 * older one. The rest are current gauges or peak values that are carried over as they are. Since
 * builds a delta from a baseline, and RolledBackFrom reports whether any cumulative count has gone
 * down. Any new property must be added to both methods. If it is left out of Since, the delta
 * record leaves it at 0.
 */
using System;

namespace PribeZa.Mcp;

/// <summary>
/// As a record with init-only properties, each snapshot is immutable once built and compares by
/// value. Derived snapshots are always new instances.
/// </summary>
public sealed record AudioRepairMetrics
{
    public long Started { get; init; }
    public long Completed { get; init; }
    public long Filled { get; init; }
    public long Insufficient { get; init; }
    public long Excluded { get; init; }
    public long Interrupted { get; init; }
    /// <summary>
    /// Like ActiveMissingFrames, ActiveUnfilledFrames and ActiveExcludedFrames, this is a current
    /// gauge. Since copies it from the newer snapshot and RolledBackFrom does not compare it, so it
    /// can fall without being treated as a rollback.
    /// </summary>
    public long ActiveEpisodes { get; init; }
    public long ActiveMissingFrames { get; init; }
    public long LateEpisodes { get; init; }
    public long KnownGapEpisodes { get; init; }
    public long MissingFrames { get; init; }
    public long PredictedFrames { get; init; }
    public long BridgeFrames { get; init; }
    public long SilentFrames { get; init; }
    public long UnfilledFrames { get; init; }
    public long NoHistoryFrames { get; init; }
    public long BudgetFrames { get; init; }
    public long DecayFrames { get; init; }
    public long PredictorFailureFrames { get; init; }
    public long OffFrames { get; init; }
    public long SuppressedFrames { get; init; }
    public long DeferredEpisodes { get; init; }
    public long RecoveryEvents { get; init; }
    public long RecoveryFrames { get; init; }
    public long SpliceEvents { get; init; }
    public long DirectJoinEvents { get; init; }
    /// <summary>
    /// Since copies this peak, along with MaxCompletedGapFrames and MaxAnalysisUs, from the newer
    /// snapshot unchanged. A delta therefore carries the newer snapshot's high-water mark, not a
    /// peak limited to the interval after the baseline.
    /// </summary>
    public long MaxGapFrames { get; init; }
    public long MaxCompletedGapFrames { get; init; }
    public long AnalysisPasses { get; init; }
    public long MaxAnalysisUs { get; init; }
    public long ActiveUnfilledFrames { get; init; }
    public long ActiveExcludedFrames { get; init; }
    public long AppliedLate { get; init; }
    public long AppliedKnown { get; init; }
    public long AppliedDrop { get; init; }
    public long InterruptedMissingFrames { get; init; }
    public long RecoveryFailures { get; init; }

    /// <summary>
    /// Subtracts each cumulative count in the baseline from this snapshot's count and clamps the
    /// result at zero. For example, Started 10 against a baseline of 7 gives 3, while 10 against a
    /// baseline of 12 gives 0 instead of -3. Gauge and peak fields skip the subtraction and keep
    /// this snapshot's value. A delta of all zeros can therefore mean that nothing happened, or
    /// that the counts went down. RolledBackFrom tells these two cases apart.
    /// </summary>
    public AudioRepairMetrics Since(AudioRepairMetrics baseline) => new()
    {
        Started = Math.Max(0, Started - baseline.Started),
        Completed = Math.Max(0, Completed - baseline.Completed),
        Filled = Math.Max(0, Filled - baseline.Filled),
        Insufficient = Math.Max(0, Insufficient - baseline.Insufficient),
        Excluded = Math.Max(0, Excluded - baseline.Excluded),
        Interrupted = Math.Max(0, Interrupted - baseline.Interrupted),
        // Occupancy is an instantaneous gauge, not a cumulative event rate.
        ActiveEpisodes = ActiveEpisodes,
        ActiveMissingFrames = ActiveMissingFrames,
        LateEpisodes = Math.Max(0, LateEpisodes - baseline.LateEpisodes),
        KnownGapEpisodes = Math.Max(0, KnownGapEpisodes - baseline.KnownGapEpisodes),
        MissingFrames = Math.Max(0, MissingFrames - baseline.MissingFrames),
        PredictedFrames = Math.Max(0, PredictedFrames - baseline.PredictedFrames),
        BridgeFrames = Math.Max(0, BridgeFrames - baseline.BridgeFrames),
        SilentFrames = Math.Max(0, SilentFrames - baseline.SilentFrames),
        UnfilledFrames = Math.Max(0, UnfilledFrames - baseline.UnfilledFrames),
        NoHistoryFrames = Math.Max(0, NoHistoryFrames - baseline.NoHistoryFrames),
        BudgetFrames = Math.Max(0, BudgetFrames - baseline.BudgetFrames),
        DecayFrames = Math.Max(0, DecayFrames - baseline.DecayFrames),
        PredictorFailureFrames = Math.Max(0, PredictorFailureFrames - baseline.PredictorFailureFrames),
        OffFrames = Math.Max(0, OffFrames - baseline.OffFrames),
        SuppressedFrames = Math.Max(0, SuppressedFrames - baseline.SuppressedFrames),
        DeferredEpisodes = Math.Max(0, DeferredEpisodes - baseline.DeferredEpisodes),
        RecoveryEvents = Math.Max(0, RecoveryEvents - baseline.RecoveryEvents),
        RecoveryFrames = Math.Max(0, RecoveryFrames - baseline.RecoveryFrames),
        SpliceEvents = Math.Max(0, SpliceEvents - baseline.SpliceEvents),
        DirectJoinEvents = Math.Max(0, DirectJoinEvents - baseline.DirectJoinEvents),
        MaxGapFrames = MaxGapFrames,
        MaxCompletedGapFrames = MaxCompletedGapFrames,
        AnalysisPasses = Math.Max(0, AnalysisPasses - baseline.AnalysisPasses),
        MaxAnalysisUs = MaxAnalysisUs,
        ActiveUnfilledFrames = ActiveUnfilledFrames,
        ActiveExcludedFrames = ActiveExcludedFrames,
        AppliedLate = Math.Max(0, AppliedLate - baseline.AppliedLate),
        AppliedKnown = Math.Max(0, AppliedKnown - baseline.AppliedKnown),
        AppliedDrop = Math.Max(0, AppliedDrop - baseline.AppliedDrop),
        InterruptedMissingFrames = Math.Max(0, InterruptedMissingFrames - baseline.InterruptedMissingFrames),
        RecoveryFailures = Math.Max(0, RecoveryFailures - baseline.RecoveryFailures)
    };

    /// <summary>
    /// Returns true as soon as any field that Since subtracts is lower here than in the previous
    /// snapshot. A single decrease, such as Filled 5 against a previous 6, is enough even if every
    /// other count grew. It checks the same fields that Since clamps, so a true result means at
    /// least one field in a Since delta taken from the same pair was clamped to zero. Gauge and
    /// peak fields are left out, since they can fall normally.
    /// </summary>
    public bool RolledBackFrom(AudioRepairMetrics previous)
        => Started < previous.Started ||
           Completed < previous.Completed ||
           Filled < previous.Filled ||
           Insufficient < previous.Insufficient ||
           Excluded < previous.Excluded ||
           Interrupted < previous.Interrupted ||
           LateEpisodes < previous.LateEpisodes ||
           KnownGapEpisodes < previous.KnownGapEpisodes ||
           MissingFrames < previous.MissingFrames ||
           PredictedFrames < previous.PredictedFrames ||
           BridgeFrames < previous.BridgeFrames ||
           SilentFrames < previous.SilentFrames ||
           UnfilledFrames < previous.UnfilledFrames ||
           NoHistoryFrames < previous.NoHistoryFrames ||
           BudgetFrames < previous.BudgetFrames ||
           DecayFrames < previous.DecayFrames ||
           PredictorFailureFrames < previous.PredictorFailureFrames ||
           OffFrames < previous.OffFrames ||
           SuppressedFrames < previous.SuppressedFrames ||
           DeferredEpisodes < previous.DeferredEpisodes ||
           RecoveryEvents < previous.RecoveryEvents ||
           RecoveryFrames < previous.RecoveryFrames ||
           SpliceEvents < previous.SpliceEvents ||
           DirectJoinEvents < previous.DirectJoinEvents ||
           AnalysisPasses < previous.AnalysisPasses ||
           AppliedLate < previous.AppliedLate ||
           AppliedKnown < previous.AppliedKnown ||
           AppliedDrop < previous.AppliedDrop ||
           InterruptedMissingFrames < previous.InterruptedMissingFrames ||
           RecoveryFailures < previous.RecoveryFailures;
}
