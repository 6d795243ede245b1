using System;

namespace PribeZa.Mcp;

/// <summary>
/// Counts shown by Tree are always deltas since this User-approved display
/// snapshot. Reset swaps a complete detail object atomically; render never
/// subtracts from a different reset state.
/// </summary>
public sealed record AudioRepairDisplaySnapshot(
    DateTimeOffset StartedAt,
    long Revision,
    string ResetReason,
    AudioRepairRoleCounts Monitor,
    AudioRepairRoleCounts Broadcast);
