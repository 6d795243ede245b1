/*
 * Turns each polled sample of repair counts and optional raw details into a snapshot whose values
 * count from the last reset. Capture compares the sample with state kept from the previous call
 * and rebases on an explicit reset, a different core object, a changed generation or connection
 * epoch, or any counter moving backwards. A part missing at rebase time stays pending and takes
 * its baseline from the first later sample that has it. Samples must reach one instance in order.
 */
namespace PribeZa.Mcp;

public sealed class AudioRepairStatisticsTracker
{
    private static readonly AudioRepairMetrics Zero = new();

    private AudioRepairRawDetails? baseline;
    private AudioRepairRawDetails? previous;
    private AudioRepairCountsSnapshot? countBaseline;
    private AudioRepairCountsSnapshot? previousCounts;
    private object? core;
    private bool haveCore;
    private bool pendingDetails;
    private bool pendingMonitor;
    private bool pendingBroadcast;
    private DateTimeOffset startedAt;
    private long revision;
    private string resetReason = "initial";

    public AudioRepairDetailsSnapshot Capture(
        AudioRepairCountsSnapshot counts,
        AudioRepairRawDetails? raw,
        object? coreIdentity,
        DateTimeOffset now,
        bool reset = false)
    {
        if (startedAt == default) startedAt = now;
        // A new core is detected only after one has already been seen, so the first identity just
        // records itself and a null identity never triggers this.
        bool newCore = coreIdentity is not null && haveCore && !ReferenceEquals(core, coreIdentity);
        bool connectionChanged = raw is not null && previous is not null
            && (raw.Generation != previous.Generation || raw.ConnectionEpoch != previous.ConnectionEpoch);
        bool detailsRolledBack = raw is not null && previous is not null
            && (raw.Monitor.RolledBackFrom(previous.Monitor) || raw.Broadcast.RolledBackFrom(previous.Broadcast));
        // Counts are checked for rollback only when no raw details came, since detailsRolledBack
        // covers samples that have them.
        bool countsRolledBack = raw is null && previousCounts is not null
            && (CountsRolledBack(counts.Monitor, previousCounts.Monitor) || CountsRolledBack(counts.Broadcast, previousCounts.Broadcast));

        if (reset || newCore || connectionChanged || detailsRolledBack || countsRolledBack)
        {
            baseline = raw;
            countBaseline = counts;
            // A part absent from this sample stays pending, so its baseline comes from its first
            // later appearance instead of staying empty.
            pendingDetails = raw is null;
            pendingMonitor = !counts.Monitor.Available;
            pendingBroadcast = !counts.Broadcast.Available;
            startedAt = now;
            revision++;
            // A user reset takes priority over a connection change, and any other cause is
            // reported as a counter restart.
            resetReason = reset ? "user_reset" : newCore || connectionChanged ? "connection_changed" : "counter_restarted";
        }
        if (raw is not null && pendingDetails) { baseline = raw; pendingDetails = false; }
        // Only the monitor field of the count baseline is replaced, keeping broadcast's; with no
        // baseline yet, the whole sample seeds it.
        if (counts.Monitor.Available && pendingMonitor) { countBaseline = (countBaseline ?? counts) with { Monitor = counts.Monitor }; pendingMonitor = false; }
        if (counts.Broadcast.Available && pendingBroadcast) { countBaseline = (countBaseline ?? counts) with { Broadcast = counts.Broadcast }; pendingBroadcast = false; }

        if (coreIdentity is not null) { core = coreIdentity; haveCore = true; }
        if (raw is not null) previous = raw;
        else if (newCore) previous = null;
        previousCounts = counts;

        var monitor = Role(counts.Monitor, raw?.Monitor, baseline?.Monitor);
        var broadcast = Role(counts.Broadcast, raw?.Broadcast, baseline?.Broadcast);
        var display = new AudioRepairDisplaySnapshot(startedAt, revision, resetReason,
            DisplayCounts(counts.Monitor, countBaseline?.Monitor, monitor.SinceReset),
            DisplayCounts(counts.Broadcast, countBaseline?.Broadcast, broadcast.SinceReset));

        return new AudioRepairDetailsSnapshot(counts with { Display = display }, raw is not null,
            raw?.Generation ?? 0, raw?.ConnectionEpoch ?? 0, raw?.SampleRate ?? 0, raw?.ActivePeers ?? 0,
            monitor, broadcast);
    }

    private static AudioRepairRoleDetails Role(AudioRepairRoleCounts counts,
        AudioRepairMetrics? raw, AudioRepairMetrics? start) => counts.Available
            ? raw is null
                ? new AudioRepairRoleDetails(false, "details_api_unavailable", null, null)
                : new AudioRepairRoleDetails(true, "native", raw.Since(start ?? Zero), raw)
            : new AudioRepairRoleDetails(false, counts.Status, null, null);

    private static AudioRepairRoleCounts DisplayCounts(AudioRepairRoleCounts counts,
        AudioRepairRoleCounts? start, AudioRepairMetrics? details)
    {
        if (!counts.Available) return counts;
        if (details is null)
        {
            // Without native details each count is current minus baseline, clamped at zero, e.g.
            // Late 12 with baseline 5 gives 7, and a missing value counts as 0.
            return new AudioRepairRoleCounts(true, counts.Status, Math.Max(0, counts.Late.GetValueOrDefault() - (start?.Late ?? 0)),
                Math.Max(0, counts.Loss.GetValueOrDefault() - (start?.Loss ?? 0)), Math.Max(0, counts.Drop.GetValueOrDefault() - (start?.Drop ?? 0)));
        }
        return new AudioRepairRoleCounts(true, "native", details.AppliedLate, details.AppliedKnown, details.AppliedDrop);
    }

    /// <summary>
    /// A null count makes the lifted &lt; comparison false, so a missing value never signals a
    /// rollback.
    /// </summary>
    private static bool CountsRolledBack(AudioRepairRoleCounts current, AudioRepairRoleCounts old)
        => current.Available && old.Available && (current.Late < old.Late || current.Loss < old.Loss || current.Drop < old.Drop);
}
