/*
 * Immutable value record bundling one segment's start, revision, state, counters, error text and
 * timings; Failures defaults to zero, and equality compares every field.
 */
namespace PribeZa;
internal readonly record struct BgmFollowSegmentInfo(
    uint SegStart,
    byte Rev,
    bool Plain,
    string Build,
    BgmFollowSegmentState State,
    uint PcmId,
    long Skip,
    long Published,
    long Frames,
    string Error,
    double BuildMs,
    long WantedAgoMs,
    int Failures = 0);
