using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// Automatic choice of the sync reference: whoever plays BGM (the own BGM or a peer's) becomes the
/// reference. A reference that stops is held for <see cref="HoldMs"/> waiting for its next song; a
/// reference peer that leaves stays until it returns or someone else plays; while recording the
/// reference is not changed and the candidate that would be taken is held.
/// Modes are the setting values "SelfBgm" and "Peer".
/// </summary>
public sealed class AutoSyncReferenceLatch
{
    /// <summary>How long a reference that stopped playing is kept waiting for its next song.</summary>
    public const long HoldMs = 5000;

    private string mode = "Peer";
    private string peer = "";
    private long holdSinceMs = -1;
    private bool choseNow;

    public AutoSyncStatus Status { get; private set; } = AutoSyncStatus.Waiting;

    /// <summary>The candidate kept back while recording: (mode, peer), or empty strings for none.</summary>
    public (string, string) HeldCandidate { get; private set; } = ("", "");

    /// <summary>
    /// Starts again from waiting. With immediate set, the next Update takes whoever plays at once,
    /// even while recording.
    /// </summary>
    public void Reset(bool immediate = false)
    {
        mode = "Peer";
        peer = "";
        holdSinceMs = -1;
        choseNow = immediate;
        Status = AutoSyncStatus.Waiting;
        HeldCandidate = ("", "");
    }

    /// <summary>Decides the reference from who plays now; returns the (mode, peer) to set.</summary>
    public (string, string) Update(bool selfPlaying, IReadOnlyCollection<string> connectedPeers,
        IReadOnlyCollection<string> playingPeers, bool recording, long nowMs)
    {
        bool hasReference = mode == "SelfBgm" || peer.Length > 0;
        bool referencePlaying = mode == "SelfBgm" ? selfPlaying : peer.Length > 0 && Contains(playingPeers, peer);
        // The candidate: the reference itself while it plays, else the own BGM, else the first peer playing.
        (string, string)? candidate = referencePlaying ? (mode, peer)
            : selfPlaying ? ("SelfBgm", "")
            : playingPeers.Count > 0 ? ("Peer", First(playingPeers))
            : null;

        if (recording && !choseNow)
        {
            Status = AutoSyncStatus.Recording;
            HeldCandidate = candidate is { } c && c != (mode, peer) ? c : ("", "");
            return (mode, peer);
        }
        choseNow = false;
        HeldCandidate = ("", "");

        if (referencePlaying)
        {
            holdSinceMs = -1;
            Status = AutoSyncStatus.Playing;
            return (mode, peer);
        }
        // The reference just stopped: its hold starts now.
        if (hasReference && Status == AutoSyncStatus.Playing && holdSinceMs < 0) holdSinceMs = nowMs;
        bool inHold = holdSinceMs >= 0 && nowMs - holdSinceMs < HoldMs;
        bool present = mode == "SelfBgm" || Contains(connectedPeers, peer);
        if (hasReference && !present && candidate is null)
        {
            Status = AutoSyncStatus.Departed;
            return (mode, peer);
        }
        // Within the hold another player does not take over a reference still in the room.
        if (hasReference && present && inHold)
        {
            Status = AutoSyncStatus.Holding;
            return (mode, peer);
        }
        if (candidate is { } next)
        {
            (mode, peer) = next;
            holdSinceMs = -1;
            Status = AutoSyncStatus.Playing;
            return (mode, peer);
        }
        Status = AutoSyncStatus.Waiting;
        return (mode, peer);
    }

    private static bool Contains(IReadOnlyCollection<string> names, string name)
    {
        foreach (var n in names) if (n == name) return true;
        return false;
    }

    private static string First(IReadOnlyCollection<string> names)
    {
        foreach (var n in names) return n;
        return "";
    }
}
