/*
 * Keeps one lock-guarded slot per peer index with the peer name, its last pushed-frame count and a
 * counter base, returning each sample minus that base; Clear empties every slot.
 */
namespace PribeZa.Mcp;

/// <summary>Rebases broadcast per-peer counters when a peer index is reused or its counters restart.</summary>
internal static class BroadcastPeerJoinBaseline
{
    private static readonly object gate = new();
    private static readonly Dictionary<int, Slot> slots = [];

    public static BroadcastPeerCounters Apply(int index, string name, long monitorFramesPushed,
        in BroadcastPeerCounters now)
    {
        lock (gate)
        {
            if (!slots.TryGetValue(index, out var slot))
            {
                slots[index] = new Slot { Name = name, LastPushed = monitorFramesPushed, Base = default };
                return now;
            }

            bool identityReused = !string.Equals(slot.Name, name, StringComparison.Ordinal)
                || (monitorFramesPushed >= 0 && monitorFramesPushed < slot.LastPushed);
            if (identityReused || now.AnyBelow(in slot.Base))
            {
                slot.Name = name;
                // If only the counters dropped while name and pushed count still match, the base
                // becomes zero so raw values show; a reused identity bases at this sample and
                // reads zero.
                slot.Base = now.AnyBelow(in slot.Base) && !identityReused ? default : now;
            }

            // A negative pushed count neither signals reuse nor replaces the stored value.
            if (monitorFramesPushed >= 0) slot.LastPushed = monitorFramesPushed;
            return now.Minus(in slot.Base);
        }
    }

    public static void Clear()
    {
        lock (gate) slots.Clear();
    }

    private sealed class Slot
    {
        public string Name = "";
        public long LastPushed;
        public BroadcastPeerCounters Base;
    }
}
