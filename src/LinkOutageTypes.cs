/*
 * Defines the value types and the unchanging snapshot that LinkOutageMonitor hands to the drawing
 * side, with a lookup of open member outages by name and a per-member summary over the episode
 * history.
 */
using System;

namespace PribeZa;

// 描き側に渡すための、いま届いていない相手一人分の断面。
public readonly record struct LinkPeerOutageView(
    string Name,
    long SinceTick,
    LinkOutageVerdict Verdict,
    int LostWitnesses,
    int HeardWitnesses,
    bool PartOfSelf);

// 15 分窓の要約。「何回起きたか」「いちばん長かったか」「相手の回線の穴を見たか」と最後の穴。
public readonly record struct LinkOutageSummary(
    int CountInWindow,
    long LongestMsInWindow,
    bool AnyPeerLineInWindow,
    LinkOutageEpisode? Last)
{
    // LinkOutagePolicy.IsUnstable を表に出すだけです。
    public bool Unstable => LinkOutagePolicy.IsUnstable(CountInWindow);
}

// 描き側が毎周期に読みに来る断面。作ったあとは変えない配列だけを持ちます。
public sealed class LinkOutageSnapshot
{
    /// <summary>
    /// Version 0 sits below every published snapshot, because the monitor increments version before
    /// each one.
    /// </summary>
    public static readonly LinkOutageSnapshot Empty = new(
        version: 0, selfActive: false, selfSinceTick: 0, selfNetworkChange: false,
        peers: Array.Empty<LinkPeerOutageView>(), episodes: Array.Empty<LinkOutageEpisode>());

    public LinkOutageSnapshot(
        long version, bool selfActive, long selfSinceTick, bool selfNetworkChange,
        LinkPeerOutageView[] peers, LinkOutageEpisode[] episodes)
    {
        Version = version;
        SelfActive = selfActive;
        SelfSinceTick = selfSinceTick;
        SelfNetworkChange = selfNetworkChange;
        Peers = peers;
        Episodes = episodes;
    }

    public long Version { get; }
    public bool SelfActive { get; }
    public long SelfSinceTick { get; }
    public bool SelfNetworkChange { get; }
    public LinkPeerOutageView[] Peers { get; }
    public LinkOutageEpisode[] Episodes { get; }

    // いま届いていない相手を名前で引く。
    public bool TryGetPeer(string name, out LinkPeerOutageView view)
    {
        var peers = Peers;
        // Ordinal linear scan; on a miss, view is default and the result is false.
        for (var i = 0; i < peers.Length; i++)
        {
            if (string.Equals(peers[i].Name, name, StringComparison.Ordinal))
            {
                view = peers[i];
                return true;
            }
        }
        view = default;
        return false;
    }

    // now から 15 分窓の、ある相手（peer が null なら自分の回線切れ）の要約。
    public LinkOutageSummary Summarize(string peer, long now)
    {
        var count = 0;
        long longest = 0;
        var anyPeerLine = false;
        LinkOutageEpisode? last = null;
        foreach (var e in Episodes)
        {
            // last is set before the window check, so Last is the latest kept episode for that
            // member even when it falls outside the window, because episodes are appended in
            // closing order.
            if (!string.Equals(e.Peer, peer, StringComparison.Ordinal)) { continue; }
            last = e;
            if (now - e.EndTick > LinkOutagePolicy.UnstableWindowMs) { continue; }
            count++;
            if (e.DurationMs > longest) { longest = e.DurationMs; }
            // Both PeerLine and PeerSide verdicts set AnyPeerLineInWindow.
            if (e.Verdict is LinkOutageVerdict.PeerLine or LinkOutageVerdict.PeerSide) { anyPeerLine = true; }
        }
        return new LinkOutageSummary(count, longest, anyPeerLine, last);
    }
}
