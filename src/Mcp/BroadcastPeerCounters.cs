/*
 * Four per-peer broadcast frame counters; Minus subtracts a baseline field by field and AnyBelow
 * reports whether any field fell under it.
 */
namespace PribeZa.Mcp;

internal readonly record struct BroadcastPeerCounters(long MissingFrames, long LateFrames, long OverflowFrames, long Rebuffers)
{
    public BroadcastPeerCounters Minus(in BroadcastPeerCounters b)
        => new(MissingFrames - b.MissingFrames, LateFrames - b.LateFrames, OverflowFrames - b.OverflowFrames, Rebuffers - b.Rebuffers);

    public bool AnyBelow(in BroadcastPeerCounters b)
        => MissingFrames < b.MissingFrames || LateFrames < b.LateFrames || OverflowFrames < b.OverflowFrames || Rebuffers < b.Rebuffers;
}
