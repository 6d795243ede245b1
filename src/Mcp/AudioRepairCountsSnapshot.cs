namespace PribeZa.Mcp;

/// <summary>
/// Per-role repair evidence. Counts are explicitly nullable so a native bridge
/// DLL that does not export the v2 accessors remains a non-claim. Status is
/// stable wire data, not prose parsed by consumers.
/// </summary>
public sealed record AudioRepairRoleCounts(bool Available, string Status,
    long? Late, long? Loss, long? Drop)
{
    /// <summary>
    /// Total is null when the role is unavailable. Missing counts add as zero, so Late 3, Loss null
    /// and Drop 2 give 5.
    /// </summary>
    public long? Total => !Available ? null : (Late ?? 0) + (Loss ?? 0) + (Drop ?? 0);

    public static AudioRepairRoleCounts Unavailable(string status) =>
        new(false, status, null, null, null);
}

public sealed record AudioRepairCountsSnapshot(bool PlcEnabled,
    AudioRepairRoleCounts Monitor, AudioRepairRoleCounts Broadcast)
{
    /// <summary>
    /// Display is not set by the constructor and must be assigned with an init before the snapshot
    /// is formatted.
    /// </summary>
    public AudioRepairDisplaySnapshot Display { get; init; } = null!;
}
