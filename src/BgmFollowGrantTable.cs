/*
 * Keeps one grant record per peer key that says whether that peer may follow the sender's BGM
 * voice-only, and every public member runs under the same lock. OnRequest applies Start, Continue,
 * Stop and Unable requests after filtering duplicate and stale request ids, checks the sender
 * conditions, sets or extends the expiry, and caches the reply it built. Evaluate is the per-tick
 * pass: it drops entries whose peer the probe no longer sees, reverts expired or
 * no-longer-eligible grants to Mix, and publishes every remaining peer's lease. PublishLease,
 * CollectFollowers, TryGetState and Snapshot read the same records, while Check, RevertLocked and
 * Decline decide grants and undo them.
 */
namespace PribeZa;

/// <summary>peer ごとの BGM 追従 grant（voice-only lease）の表。要求の反映・tick 評価・lease 配布・診断スナップショットを同一ロックで扱う。</summary>
internal sealed class BgmFollowGrantTable<TPeer> where TPeer : class
{
    public BgmFollowGrantTable() { }

    /// <summary>
    /// Added to now on every accepted Start or Continue, and also sent back in the reply, so it is
    /// in the same units as the now values callers pass.
    /// </summary>
    public int GrantMs { get; init; } = 2000;

    private readonly object sync = new();
    /// <summary>
    /// An entry stays until Evaluate finds its peer absent, so counters accumulate across grants.
    /// </summary>
    private readonly Dictionary<string, BgmFollowGrant<TPeer>> entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Reused buffer for keys to drop, because the dictionary cannot be changed while Evaluate
    /// enumerates it.
    /// </summary>
    private readonly List<string> removeScratch = new();
    /// <summary>
    /// Written only by Evaluate, so it reflects the last tick and not grants made by OnRequest
    /// since then.
    /// </summary>
    private int voiceOnlyCount;

    public BgmFollowRequestOutcome OnRequest(
        string key,
        string name,
        TPeer peer,
        bool peerSupports,
        BgmFollowRequestMessage request,
        long now,
        in BgmFollowSenderConditions conditions)
    {
        lock (sync)
        {
            // A different peer object under an existing key replaces the record, which resets its
            // counters and request-id history, so the new peer's ids are not compared with the old
            // peer's.
            if (!entries.TryGetValue(key, out var entry) || !ReferenceEquals(entry.Peer, peer))
            {
                entry = new BgmFollowGrant<TPeer>(key, peer, now);
                entries[key] = entry;
            }
            entry.Name = name;
            entry.Received++;

            if (entry.HasRequestId)
            {
                if (request.RequestId == entry.LastRequestId)
                {
                    entry.Duplicates++;
                    // A duplicate replays the cached reply at most once every 200: a resend 150
                    // after the last reply gets no reply, one at 250 gets the replay and moves
                    // LastReplyAt forward.
                    if (entry.LastReply is { } replay && now - entry.LastReplyAt >= 200L)
                    {
                        entry.LastReplyAt = now;
                        return new BgmFollowRequestOutcome(BgmFollowRequestDisposition.Duplicate, replay);
                    }
                    return new BgmFollowRequestOutcome(BgmFollowRequestDisposition.Duplicate, null);
                }
                // An id that IsNewer does not accept is rejected only while the last accepted
                // request is under 3000 old; after that silence any id is taken as a fresh start.
                if (!BgmFollowRequestProtocol.IsNewer(request.RequestId, entry.LastRequestId)
                    && now - entry.LastRequestAt < 3000L)
                {
                    entry.Stale++;
                    return new BgmFollowRequestOutcome(BgmFollowRequestDisposition.Stale, null);
                }
            }
            // Reached for the first request, for a newer id, or for any id after 3000 of silence.
            entry.HasRequestId = true;
            entry.LastRequestId = request.RequestId;
            entry.LastRequestAt = now;
            entry.LastKind = request.Kind;
            entry.LastRev = request.Rev;
            // A malformed ready table is only counted here; Start and Continue still take it.
            if (request.ReadyBuildsMalformed) { entry.ReadyMalformed++; }

            // expiry は要求でも観測する。
            if (entry.State == BgmFollowGrantState.VoiceOnly && entry.ExpiresAt - now <= 0)
            {
                entry.Expirations++;
                RevertLocked(entry, BgmFollowReason.Expired, now);
            }

            var result = BgmFollowReplyResult.Accepted;
            var reason = BgmFollowReason.None;
            var grantMs = 0;
            // Any other kind changes no state and still yields an Accepted reply with no reason
            // and GrantMs 0.
            switch ((BgmFollowRequestKind)request.Kind)
            {
                case BgmFollowRequestKind.Start:
                    entry.Starts++;
                    // Start compares the sound id in the request with the sender's current one.
                    reason = Check(conditions, peerSupports, request.SoundId);
                    if (reason == BgmFollowReason.None)
                    {
                        if (entry.State != BgmFollowGrantState.VoiceOnly)
                        {
                            entry.Grants++;
                            entry.VoiceOnlySince = now;
                        }
                        else
                        {
                            entry.Extensions++;
                        }
                        entry.State = BgmFollowGrantState.VoiceOnly;
                        // Check has just confirmed this equals the request's sound id.
                        entry.SoundId = conditions.SoundId;
                        entry.SongTag = BgmStampFormat.SongTagFromSoundId(conditions.SoundId);
                        entry.ExpiresAt = now + GrantMs;
                        grantMs = GrantMs;
                        TakeReadyLocked(entry, request, now);
                    }
                    else { Decline(entry, reason, now); result = BgmFollowReplyResult.Declined; }
                    break;
                case BgmFollowRequestKind.Continue:
                    entry.Continues++;
                    if (entry.State != BgmFollowGrantState.VoiceOnly)
                    {
                        // Continue without a grant reports why the last grant ended, such as
                        // Expired, and NotGranted if nothing ended one; LastReason itself is left
                        // unchanged.
                        reason = entry.LastReason != BgmFollowReason.None ? entry.LastReason : BgmFollowReason.NotGranted;
                        entry.Declines++;
                        result = BgmFollowReplyResult.Declined;
                    }
                    else
                    {
                        // Continue is checked against the granted song and must also still name it
                        // in the request; a mismatch becomes SongChanged, and Decline then ends
                        // the grant.
                        reason = Check(conditions, peerSupports, entry.SoundId);
                        if (reason == BgmFollowReason.None && !SongIdentity.IdEquals(request.SoundId, entry.SoundId))
                        {
                            reason = BgmFollowReason.SongChanged;
                        }
                        if (reason == BgmFollowReason.None)
                        {
                            entry.Extensions++;
                            entry.ExpiresAt = now + GrantMs;
                            grantMs = GrantMs;
                            TakeReadyLocked(entry, request, now);
                        }
                        else { Decline(entry, reason, now); result = BgmFollowReplyResult.Declined; }
                    }
                    break;
                case BgmFollowRequestKind.Stop:
                    entry.Stops++;
                    // Stop and Unable are answered Accepted even when there was no grant to end.
                    if (entry.State == BgmFollowGrantState.VoiceOnly) { RevertLocked(entry, BgmFollowReason.Stopped, now); }
                    break;
                case BgmFollowRequestKind.Unable:
                    entry.Unables++;
                    entry.LastUnableReason = request.Reason;
                    if (entry.State == BgmFollowGrantState.VoiceOnly) { RevertLocked(entry, BgmFollowReason.PeerUnable, now); }
                    break;
            }

            // Rev carries the sender's current revision, not the one in the request.
            var reply = new BgmFollowReplyMessage
            {
                RequestId = request.RequestId,
                RequestKind = request.Kind,
                Result = (byte)result,
                Reason = (byte)reason,
                GrantMs = grantMs,
                Rev = conditions.Rev,
            };
            // Cached so that a duplicate of this request id can be answered with the same reply.
            entry.LastReply = reply;
            entry.LastReplyAt = now;
            return new BgmFollowRequestOutcome(BgmFollowRequestDisposition.Applied, reply);
        }
    }

    /// <summary>tick 評価。離脱・失効・条件不成立の peer を mix へ戻し、lease を配布する。戻り値=VoiceOnly 数。</summary>
    public int Evaluate<TProbe>(long now, in BgmFollowSenderConditions conditions, ref TProbe probe)
        where TProbe : struct, IBgmFollowPeerProbe<TPeer>
    {
        lock (sync)
        {
            var voiceOnly = 0;
            removeScratch.Clear();
            foreach (var (key, entry) in entries)
            {
                // A vanished peer gets a closed lease so nothing stale stays published for it, and
                // its record, counters included, is removed after the loop.
                if (!probe.IsPresent(entry.Peer))
                {
                    if (entry.State == BgmFollowGrantState.VoiceOnly)
                    {
                        RevertLocked(entry, BgmFollowReason.PeerLeft, now);
                    }
                    probe.PublishLease(entry.Peer, 0L, 0u, BgmFollowReadyBuilds.Closed);
                    removeScratch.Add(key);
                    continue;
                }
                if (entry.State == BgmFollowGrantState.VoiceOnly)
                {
                    // The same wrap-safe expiry test as in OnRequest, so either path can record
                    // the expiration first.
                    if (entry.ExpiresAt - now <= 0)
                    {
                        entry.Expirations++;
                        RevertLocked(entry, BgmFollowReason.Expired, now);
                    }
                    else
                    {
                        // Capability comes from the probe here, not from the request, and is
                        // checked against the granted song; any failure ends the grant as a
                        // revocation.
                        var reason = Check(conditions, probe.SupportsFollow(entry.Peer), entry.SoundId);
                        if (reason != BgmFollowReason.None)
                        {
                            entry.Revocations++;
                            RevertLocked(entry, reason, now);
                        }
                    }
                }
                // Every present peer gets a lease each tick, either open or closed.
                if (PublishLocked(entry, ref probe)) { voiceOnly++; }
            }
            foreach (var key in removeScratch) { entries.Remove(key); }
            removeScratch.Clear();

            voiceOnlyCount = voiceOnly;
            return voiceOnly;
        }
    }

    public void PublishLease<TProbe>(string key, ref TProbe probe) where TProbe : struct, IBgmFollowPeerProbe<TPeer>
    {
        lock (sync)
        {
            // An unknown key publishes nothing.
            if (entries.TryGetValue(key, out var entry)) { PublishLocked(entry, ref probe); }
        }
    }

    /// <summary>lease は VoiceOnly の時だけ差し出す（それ以外は閉じた lease）。</summary>
    private static bool PublishLocked<TProbe>(BgmFollowGrant<TPeer> e, ref TProbe probe)
        where TProbe : struct, IBgmFollowPeerProbe<TPeer>
    {
        if (e.State == BgmFollowGrantState.VoiceOnly)
        {
            probe.PublishLease(e.Peer, e.ExpiresAt, e.SongTag, e.ReadyBuilds);
            return true;
        }
        // A closed lease has expiry 0, song tag 0 and the Closed ready table.
        probe.PublishLease(e.Peer, 0L, 0u, BgmFollowReadyBuilds.Closed);
        return false;
    }

    private static void TakeReadyLocked(BgmFollowGrant<TPeer> e, BgmFollowRequestMessage request, long now)
    {
        // The peer's table replaces the previous one on each accepted Start or Continue;
        // RevertLocked clears it when the grant ends.
        e.ReadyBuilds = request.ReadyBuilds;
        e.ReadyAt = now;
        e.ReadyUpdates++;
    }

    /// <summary>同じ曲で VoiceOnly の peer と、窓内に Start/Continue を送った peer を集める。</summary>
    public int CollectFollowers(long now, long windowMs, byte[]? currentSoundId, List<TPeer> dst)
    {
        lock (sync)
        {
            var count = 0;
            foreach (var entry in entries.Values)
            {
                // A peer is included if it holds a grant for currentSoundId, or if its last
                // accepted request was Start or Continue within windowMs, even a declined one.
                // With windowMs 500, a Start at 1000 still counts at 1400. dst is not cleared
                // first; the return value counts only what was appended.
                var voiceOnly = entry.State == BgmFollowGrantState.VoiceOnly
                    && currentSoundId is not null
                    && SongIdentity.IdEquals(entry.SoundId, currentSoundId);
                var ack = entry.HasRequestId
                    && entry.LastKind is (byte)BgmFollowRequestKind.Start or (byte)BgmFollowRequestKind.Continue
                    && now - entry.LastRequestAt <= windowMs;
                if (voiceOnly || ack)
                {
                    dst.Add(entry.Peer);
                    count++;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// A missing key reports Mix with expiry 0 and returns false.
    /// </summary>
    public bool TryGetState(string key, out BgmFollowGrantState state, out long expiresAt)
    {
        lock (sync)
        {
            if (entries.TryGetValue(key, out var e))
            {
                state = e.State;
                expiresAt = e.ExpiresAt;
                return true;
            }
        }
        state = BgmFollowGrantState.Mix;
        expiresAt = 0L;
        return false;
    }

    /// <summary>検査窓用スナップショット（OnRequest の更新と同一ロック）。</summary>
    public List<BgmFollowGrantInfo> Snapshot(long now)
    {
        lock (sync)
        {
            // Ages of -1 mean "never". RemainingMs is clamped at 0 because an expired grant reads
            // VoiceOnly until the next Evaluate or request notices it.
            var list = new List<BgmFollowGrantInfo>(entries.Count);
            foreach (var e in entries.Values)
            {
                var voiceOnly = e.State == BgmFollowGrantState.VoiceOnly;
                list.Add(new BgmFollowGrantInfo
                {
                    Key = e.Key,
                    Name = e.Name,
                    Peer = e.Peer,
                    State = e.State,
                    RemainingMs = voiceOnly ? Math.Max(0L, e.ExpiresAt - now) : 0L,
                    VoiceOnlyForMs = voiceOnly ? now - e.VoiceOnlySince : 0L,
                    LastReason = e.LastReason,
                    LastReasonAgoMs = e.LastReason == BgmFollowReason.None ? -1L : now - e.LastReasonAt,
                    HasRequest = e.HasRequestId,
                    LastRequestId = e.LastRequestId,
                    LastKind = e.LastKind,
                    LastRequestAgoMs = e.HasRequestId ? now - e.LastRequestAt : -1L,
                    LastRev = e.LastRev,
                    LastUnableReason = e.LastUnableReason,
                    LastReplyResult = e.LastReply?.Result ?? 0,
                    LastReplyReason = e.LastReply?.Reason ?? 0,
                    SoundId = e.SoundId,
                    ReadyBuilds = voiceOnly ? e.ReadyBuilds : null,
                    ReadyAgoMs = e.ReadyUpdates > 0L ? now - e.ReadyAt : -1L,
                    ReadyUpdates = e.ReadyUpdates,
                    ReadyMalformed = e.ReadyMalformed,
                    Received = e.Received,
                    Starts = e.Starts,
                    Continues = e.Continues,
                    Stops = e.Stops,
                    Unables = e.Unables,
                    Grants = e.Grants,
                    Extensions = e.Extensions,
                    Declines = e.Declines,
                    Expirations = e.Expirations,
                    Revocations = e.Revocations,
                    Duplicates = e.Duplicates,
                    Stale = e.Stale,
                });
            }
            return list;
        }
    }

    public int VoiceOnlyCount { get { lock (sync) { return voiceOnlyCount; } } }

    public int Count { get { lock (sync) { return entries.Count; } } }

    /// <summary>
    /// Order decides the reported reason: SettingOff first, then missing capability, then any other
    /// sender blocker, then the song. With a different blocker and an unsupported peer, the result
    /// is CapabilityMissing. A null id on either side counts as SongChanged.
    /// </summary>
    internal static BgmFollowReason Check(in BgmFollowSenderConditions c, bool peerSupports, byte[]? soundId)
    {
        // setting-off が capability・曲より先。
        var blocker = c.SenderBlocker;
        if (blocker == BgmFollowReason.SettingOff) { return blocker; }
        if (!peerSupports) { return BgmFollowReason.CapabilityMissing; }
        if (blocker != BgmFollowReason.None) { return blocker; }
        if (c.SoundId is null || soundId is null || !SongIdentity.IdEquals(c.SoundId, soundId))
        {
            return BgmFollowReason.SongChanged;
        }
        return BgmFollowReason.None;
    }

    /// <summary>
    /// Clears the ready table so closed leases carry none, but keeps SoundId and SongTag for
    /// Snapshot; callers update the expiration and revocation counters themselves.
    /// </summary>
    private static void RevertLocked(BgmFollowGrant<TPeer> e, BgmFollowReason reason, long now)
    {
        e.State = BgmFollowGrantState.Mix;
        e.ExpiresAt = 0L;
        e.LastReason = reason;
        e.LastReasonAt = now;
        e.ReadyBuilds = null;
    }

    /// <summary>
    /// Declining a live grant also counts as a revocation and ends the grant; without a grant only
    /// the reason and its time are stored.
    /// </summary>
    private static void Decline(BgmFollowGrant<TPeer> e, BgmFollowReason reason, long now)
    {
        e.Declines++;
        if (e.State == BgmFollowGrantState.VoiceOnly)
        {
            e.Revocations++;
            RevertLocked(e, reason, now);
            return;
        }
        e.LastReason = reason;
        e.LastReasonAt = now;
    }
}
