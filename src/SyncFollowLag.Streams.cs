namespace PribeZa;

/// <summary>Sync delays of a mixer's streams, normalised so the smallest one is zero (needs SyncAlignment).</summary>
public static partial class SyncFollowLag
{
    /// <summary>Smallest sync delay among the streams; int.MaxValue when there are none.</summary>
    public static int MinStreamDelay<TStream>(List<KeyValuePair<string, TStream>> streams, int syncDelay,
        int micOffset, int vcLatency, IReadOnlyDictionary<string, int> peerExtraDelays)
    {
        int min = int.MaxValue;
        foreach (var kv in streams)
            min = Math.Min(min, SyncAlignment.ComputeStreamDelay(kv.Key, syncDelay, micOffset, vcLatency, peerExtraDelays));
        return min;
    }

    /// <summary>
    /// Sets every stream's delay to its sync delay less the common minimum, and its follow lag to
    /// the commanded lag capped to the ring room beside that delay. Only changed values are written.
    /// </summary>
    public static void ApplyNormalized<TStream, TAccess>(List<KeyValuePair<string, TStream>> streams,
        int syncDelay, int micOffset, int vcLatency, IReadOnlyDictionary<string, int> peerExtraDelays,
        int minDelay, IReadOnlyDictionary<string, int> followLags, IReadOnlyDictionary<string, int> ringRooms,
        bool forceApply, TAccess access)
        where TAccess : struct, IStreamAccess<TStream>
    {
        foreach (var (name, stream) in streams)
        {
            int delay = Math.Max(0, SyncAlignment.ComputeStreamDelay(name, syncDelay, micOffset, vcLatency, peerExtraDelays) - minDelay);
            if (forceApply || access.GetDelay(stream) != delay)
                access.SetDelay(stream, delay, forceApply);
            int lag = followLags != null && followLags.TryGetValue(name, out int commanded) ? commanded : 0;
            if (ringRooms != null && ringRooms.TryGetValue(name, out int room))
                lag = CapToRing(lag, room, delay);
            if (access.GetFollowLag(stream) != lag)
                access.SetFollowLag(stream, lag);
        }
    }
}
