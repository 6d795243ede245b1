/*
 * One judged outage of the link, with its time span and the witness counts behind the verdict;
 * DurationMs clamps a reversed span to zero.
 */
using System;

namespace PribeZa;

/// <summary>途絶の判定一件。</summary>
public readonly record struct LinkOutageEpisode(
    long Serial,
    string Peer,          // 静止中の相手名。自分の静止は null。
    LinkOutageVerdict Verdict,
    long StartTick,
    long EndTick,
    int LostWitnesses,
    int HeardWitnesses,
    bool NetworkChange)
{
    public bool IsSelf => Peer == null;
    public long DurationMs => Math.Max(0, EndTick - StartTick);
}
