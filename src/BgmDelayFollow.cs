using System;

namespace PribeZa;

/// <summary>
/// The per-build recipe store the broadcast names into, keyed by that build's <c>BuildRev</c>
/// (<c>segNibble&lt;&lt;4 | vcNibble</c>) — the receiver keys the receipt with the SAME nibbles
/// (<see cref="BgmStateProtocol.SegNibble"/>, <see cref="BgmStateProtocol.VcNibble"/>), so the
/// round trip is nibble-stable. The segment recipe and the VC recipe are recorded separately,
/// so a delayed continuation naming an old VC nibble still reconstructs its applied VC.
/// </summary>
internal sealed class BgmFollowBuildHistory
{
    private readonly BgmFollowSegRecipe[] seg = new BgmFollowSegRecipe[BgmStateProtocol.SegModulo];
    private readonly bool[] segKnown = new bool[BgmStateProtocol.SegModulo];
    private readonly BgmFollowVcRecipe[] vc = new BgmFollowVcRecipe[BgmStateProtocol.VcModulo];
    private readonly bool[] vcKnown = new bool[BgmStateProtocol.VcModulo];

    /// <summary>Newest note — diagnostics: the build a held segment replay has waited on.</summary>
    public uint? LastBuildRev { get; private set; }

    /// <summary>Diagnostics: builds remembered so far.</summary>
    public long Notes { get; private set; }

    /// <summary>
    /// Remembers a state message's own build recipe, keyed by its <c>BuildRev</c> — but only
    /// when that message actually NAMES a recipe for its build: <c>Speed</c> with
    /// <b>non-null</b> <c>KeySemitones</c> for the segment recipe, and a VC recipe only when
    /// all five VC fields are non-null. A frame carrying only <c>BuildRev</c> does NOT
    /// cache default values over a previously known recipe. The keys are the message's OWN
    /// nibbles — the receiver matches by identity, not position.
    /// </summary>
    public void Note(BgmStateMessage m)
    {
        // A message without BuildRev leaves the history and counters unchanged, so legacy frames
        // never overwrite a recipe.
        if (m.BuildRev is not { } rev) return;
        LastBuildRev = rev;
        Notes++;
        if (m.Speed is { } speed && m.KeySemitones is { } key)
        {
            int segNibble = BgmStateProtocol.SegNibble(rev);
            // rev >> 4 keeps every bit above the VC nibble, not just the segment nibble.
            // BuildInput defaults to 0 when absent, and TryMake treats 0 as inexact for WSOLA
            // builds.
            seg[segNibble] = new BgmFollowSegRecipe(rev >> 4, speed, key,
                m.BuildChainStart ?? 0L, m.BuildLap ?? 0, m.BuildInput ?? 0);
            segKnown[segNibble] = true;
        }
        if (m.VcAmount is { } amount && m.VcFundamental is { } fundamental
            && m.VcCore is { } core && m.VcPresence is { } presence && m.VcSide is { } side)
        {
            int nibble = BgmStateProtocol.VcNibble(rev);
            // An amount of 0 or less stores None instead of a zeroed recipe. vcKnown is still set,
            // so an explicit "VC off" resolves instead of reading as unknown.
            vc[nibble] = amount > 0f
                ? new BgmFollowVcRecipe(amount, fundamental, core, presence, side)
                : BgmFollowVcRecipe.None;
            vcKnown[nibble] = true;
        }
    }

    /// <summary>
    /// Resolves a segment's build by its own recorded <c>BuildRev</c> into a replay spec bound
    /// to THIS segment's start. <b>Refuses</b> — returning <c>false</c> with
    /// <paramref name="reason"/>, never a plain fallback — for a nibble this receiver never
    /// recorded (<c>build-unknown</c>), and otherwise as <see cref="TryMake"/> decides.
    /// </summary>
    public bool TryResolve(uint segStart, byte rev, int songChannels,
        out BgmFollowBuildSpec spec, out string reason, out bool unsupported)
    {
        spec = default;
        unsupported = false;
        // This split mirrors the store layout: the high nibble selects the segment recipe and the
        // low nibble the VC recipe. Both must be known, or the build is refused rather than
        // defaulted.
        int segNibble = rev >> 4 & 0xF;
        int vcNibble = rev & 0xF;
        // Both halves are checked because they are recorded independently. A message that names
        // only VC leaves the segment slot untouched, and the reverse also holds.
        if (!segKnown[segNibble] || !vcKnown[vcNibble])
        {
            reason = "build-unknown"; return false;
        }
        return TryMake(seg[segNibble], vc[vcNibble], segStart, rev, songChannels,
            out spec, out reason, out unsupported);
    }

    /// <summary>
    /// The non-held (discontinuity-path) sibling of <see cref="TryResolve"/>: names the build a
    /// message carries itself and runs the SAME validity check. A message without
    /// <c>BuildRev</c> returns false with <c>"legacy-sender"</c>; a message missing any recipe
    /// field returns false with <c>"build-unknown"</c> and <paramref name="unsupported"/> false;
    /// otherwise <see cref="TryMake"/> decides.
    /// </summary>
    public static bool TryCurrent(BgmStateMessage m, int songChannels,
        out BgmFollowBuildSpec spec, out string reason, out bool unsupported)
    {
        spec = default;
        unsupported = false;
        if (m.BuildRev is not { } rev) { reason = "legacy-sender"; return false; }
        if (m.Speed is not { } speed || m.KeySemitones is not { } key
            || m.VcAmount is not { } amount || m.VcFundamental is not { } fundamental
            || m.VcCore is not { } core || m.VcPresence is not { } presence
            || m.VcSide is not { } side)
        {
            reason = "build-unknown"; return false;
        }
        var seg = new BgmFollowSegRecipe(rev >> 4, speed, key,
            m.BuildChainStart ?? 0L, m.BuildLap ?? 0, m.BuildInput ?? 0);
        var vc = amount > 0f ? new BgmFollowVcRecipe(amount, fundamental, core, presence, side)
            : BgmFollowVcRecipe.None;
        // A missing SegStart is treated as 0. ClampU32 keeps negative or oversized stamps within
        // uint before they are compared with the origin.
        uint segStart = BgmStampFormat.ClampU32(m.SegStart ?? 0L);
        // Only the low 8 bits of BuildRev travel in the spec's Rev byte.
        return TryMake(seg, vc, segStart, (byte)(rev & 0xFF), songChannels,
            out spec, out reason, out unsupported);
    }

    /// <summary>
    /// The shared recipe → spec binding: VC applies only to a stereo song; a recipe the
    /// engine would not WSOLA-treat (<c>!Wsola</c>) is plain, or a segment spec when VC is
    /// active; a WSOLA recipe whose origin is not this segment start is refused
    /// (<c>"segment-mismatch"</c>); a resumed-stream input (<c>Input == 2</c>) not exactly
    /// one entry from chain 0 is refused as <c>"source-inexact"</c> with
    /// <paramref name="unsupported"/> true; the rest is an exact WSOLA spec bound to the
    /// segment's own provenance. <c>Input</c> rides the spec so two identical recipes from
    /// different inputs name different content keys.
    /// </summary>
    private static bool TryMake(in BgmFollowSegRecipe s, in BgmFollowVcRecipe v, uint segStart,
        byte rev, int songChannels, out BgmFollowBuildSpec spec, out string reason, out bool unsupported)
    {
        spec = default;
        unsupported = false;
        // A mono song never carries VC, even when the recipe names one, so a mono receiver
        // resolves to a plain or non-VC spec.
        var vc = songChannels >= 2 ? v : BgmFollowVcRecipe.None;
        if (!s.Wsola)
        {
            if (!vc.Active)
            {
                // A plain spec normalises speed to 1.0, key to 0 and chain/lap to 0. SameContent
                // ignores those fields for Plain, so every non-WSOLA, non-VC build compares equal.
                spec = new BgmFollowBuildSpec(BgmFollowBuildKind.Plain, segStart, rev, 1.0, 0,
                    BgmFollowVcRecipe.None, 0, 0);
                reason = ""; return true;
            }
            // A non-WSOLA build with active VC still needs a Segment spec, because VC changes the
            // sound. It is anchored at this segment's own start, so it never fails the origin
            // check.
            spec = new BgmFollowBuildSpec(BgmFollowBuildKind.Segment, segStart, rev, s.Speed, s.Key, vc, segStart, 0);
            reason = ""; return true;
        }
        // Only a first lap (Lap 0) has an origin taken from ChainStart, clamped to uint. Any later
        // lap has origin 0, so it binds only to a segment starting at 0.
        uint origin = (uint)(s.Lap == 0 ? BgmStampFormat.ClampU32(s.ChainStart) : 0);
        if (segStart != origin)
        {
            reason = "segment-mismatch"; return false;
        }
        // Input 1 is always exact. Input 2 (a resumed stream) counts as exact only for lap 0 from
        // chain start 0. Any other input value is treated as inexact.
        bool exactResumed = s.Input == 1
            || (s.Input == 2 && s.Lap == 0 && s.ChainStart == 0);
        if (!exactResumed)
        {
            reason = "source-inexact"; unsupported = true; return false;
        }
        spec = new BgmFollowBuildSpec(BgmFollowBuildKind.Segment, segStart, rev, s.Speed, s.Key, vc,
            s.ChainStart, s.Lap, s.Input);
        reason = ""; return true;
    }
}

/// <summary>
/// The sender-side publish conditions as ONE value: whether the receiver asked
/// to accept a relayed BGM, whether THIS sender's transport could honour it, the
/// fixed-priority reason when it cannot, and the content identity + provenance revision a
/// positive state message carries. <c>SenderBlocker</c> is the whole-host verdict.
/// </summary>
internal readonly struct BgmFollowSenderConditions
{
    public BgmFollowSenderConditions(bool acceptFollow, bool nativeUdpSend,
        BgmFollowReason pathBlock, byte[] soundId, uint rev)
    {
        AcceptFollow = acceptFollow;
        NativeUdpSend = nativeUdpSend;
        PathBlock = pathBlock;
        SoundId = soundId;
        Rev = rev;
    }

    /// <summary>
    /// False when the Music Assist setting is off (<c>SettingOff</c>).
    /// </summary>
    public readonly bool AcceptFollow;
    public readonly bool NativeUdpSend;

    /// <summary>0 when the host model can publish broadcasts; else the fixed-priority reason.</summary>
    public readonly BgmFollowReason PathBlock;

    /// <summary>The identity the leading id byte encodes; a positive message carries exactly these bytes.</summary>
    public readonly byte[] SoundId;

    /// <summary>One sounding file's build ordinal; a positive message carries exactly this revision.</summary>
    public readonly uint Rev;

    /// <summary>
    /// The whole-host wire block: <c>SettingOff</c> when the setting is off, else
    /// <c>SenderUnavailable</c> when the host model cannot publish broadcasts, else
    /// <see cref="PathBlock"/>.
    /// </summary>
    public BgmFollowReason SenderBlocker
    {
        get
        {
            // The order is fixed: the setting being off outranks transport unavailability, which
            // outranks the path reason.
            if (!AcceptFollow) return BgmFollowReason.SettingOff;
            if (!NativeUdpSend) return BgmFollowReason.SenderUnavailable;
            return PathBlock;
        }
    }
}

/// <summary>
/// Release hysteresis for the release-worthy sender transport conditions: a reason only
/// passes once the same reason has persisted for <see cref="HoldMs"/>; a change of reason
/// restarts the window and <c>None</c> clears it.
/// </summary>
internal struct BgmFollowPathBlockHold
{
    public const long HoldMs = 1000;

    private BgmFollowReason pending;
    private long sinceMs;
    private bool passed;

    /// <summary>The reason still being held; <c>None</c> once it has passed the hold.</summary>
    public readonly BgmFollowReason Pending => passed ? BgmFollowReason.None : pending;

    /// <summary>
    /// Returns the raw reason once the same reason has persisted HoldMs; restarts the window
    /// when the reason changes. <c>None</c> clears the window.
    /// </summary>
    public BgmFollowReason Filter(BgmFollowReason raw, long nowMs)
    {
        if (raw == BgmFollowReason.None)
        {
            // Clearing both fields means a later non-None reason always starts a fresh window.
            pending = BgmFollowReason.None;
            passed = false;
            return BgmFollowReason.None;
        }
        // The window restarts only when the reason changes. Repeating the same reason keeps the
        // original start time, so it passes after HoldMs in total.
        if (raw != pending)
        {
            pending = raw;
            sinceMs = nowMs;
        }
        // For example, with a start at 5000 the reason is withheld at 5999 and passed at 6000 and
        // at every later poll while it persists.
        passed = nowMs - sinceMs >= HoldMs;
        return passed ? raw : BgmFollowReason.None;
    }
}

/// <summary>
/// The host verdict the pure decider produces for one request. <see cref="Disposition"/>
/// is what the caller acts on (start, continue, stop, or just send the reply); <see cref="Reply"/>
/// is always set, and it is what a duplicate is answered with, byte-for-byte, so a lost
/// reply is answerable without re-deciding.
/// </summary>
internal readonly struct BgmFollowRequestOutcome
{
    public BgmFollowRequestOutcome(BgmFollowRequestDisposition disposition, BgmFollowReplyMessage reply)
    {
        Disposition = disposition;
        Reply = reply;
    }

    public readonly BgmFollowRequestDisposition Disposition;
    public readonly BgmFollowReplyMessage Reply;
}

/// <summary>
/// One receiver's negotiation state with the sender — how the host remembers that a
/// peer has been told the room is following, and what that promise is still good for.
/// </summary>
internal sealed class BgmFollowGrant<TPeer> where TPeer : class
{
    public readonly string Key;
    public readonly TPeer Peer;
    public readonly long FirstAt;
    public BgmFollowGrantState State;
    public long ExpiresAt;
    public byte[]? SoundId;
    public uint SongTag;
    public long VoiceOnlySince;
    public bool HasRequestId;
    public uint LastRequestId;
    public long LastRequestAt;
    public byte LastKind;
    public uint LastRev;
    public BgmFollowReason LastReason;
    public long LastReasonAt;
    public byte LastUnableReason;
    public BgmFollowReplyMessage? LastReply;
    public long LastReplyAt;
    public byte[]? ReadyBuilds;
    public long ReadyAt;
    public long Received, Starts, Continues, Stops, Unables, Grants, Extensions, Declines,
        Expirations, Revocations, Duplicates, Stale, ReadyUpdates, ReadyMalformed;
    public string Name = "";

    /// <summary>
    /// FirstAt is fixed at creation. Every other field starts at its default until a request
    /// updates it.
    /// </summary>
    public BgmFollowGrant(string key, TPeer peer, long now)
    {
        Key = key;
        Peer = peer;
        FirstAt = now;
    }
}

/// <summary>
/// What one receiver is owed, as the table reports it — a copy for diagnostics.
/// </summary>
internal sealed class BgmFollowGrantInfo
{
    public object? Peer;
    public string Key = "";
    public string Name = "";
    public BgmFollowGrantState State;

    public long RemainingMs;

    /// <summary>-1 when voice-only is not continuously held.</summary>
    public long VoiceOnlyForMs;

    public BgmFollowReason LastReason;

    /// <summary>-1 when never, or none on record.</summary>
    public long LastReasonAgoMs = -1;

    public bool HasRequest;
    public uint LastRequestId;
    public long LastRequestAgoMs = -1;
    public byte LastKind;
    public uint LastRev;
    public byte LastUnableReason;
    public byte LastReplyResult;
    public byte LastReplyReason;
    public byte[]? SoundId;

    /// <summary>Receiver-built ids from the ready report; null = unknown or stale.</summary>
    public byte[]? ReadyBuilds;

    public long ReadyAgoMs = -1;
    public long Received, Starts, Continues, Stops, Unables, Grants, Extensions, Declines,
        Expirations, Revocations, Duplicates, Stale, ReadyUpdates, ReadyMalformed;
}
