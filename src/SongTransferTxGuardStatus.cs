/*
 * Carries a read-only snapshot of guard thresholds, window counters, fire counts and rearm state
 * as one value.
 */
namespace PribeZa;

/// <summary>
/// Members are positional, so their order fixes the constructor and Deconstruct order; equality
/// compares every member.
/// </summary>
public readonly record struct SongTransferTxGuardStatus(
    long GapThresholdUs,
    long SendThresholdUs,
    long NormalHighGapUs,
    long NormalHighSendUs,
    long IdleWindows,
    long IdleOverWindows,
    long ActiveWindows,
    long ActiveOverWindows,
    int RecentOverWindows,
    long SevereFires,
    long BurstFires,
    long SpreadFires,
    long RepeatFires,
    int RearmRemaining,
    int ProvisionalWindows,
    bool NormalProvisional);
