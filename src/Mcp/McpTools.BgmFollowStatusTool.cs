/*
 * Builds the reply of a read-only status tool about BGM follow playback: a definition object
 * advertises the tool's name, long field guide and input schema, and the handler turns the current
 * follow state into nested anonymous objects for JSON output. The handler can first run a bounded
 * search for peers' songs, then takes one snapshot of settings, the sender status, library and
 * cache counters and the per-peer rows, grants and requesters. It pairs those with each remote
 * connection by reference identity. The smaller helpers here format the native send-side stamp
 * status and a single stamp value, and convert a stamp position into song seconds.
 */
namespace PribeZa.Mcp;

using System;
using System.Collections.Generic;
using System.Text.Json;
using PribeZa.NativeBridge;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

/// <summary>
/// Tool definitions and their handlers.
/// </summary>
public static partial class McpTools
{
    /// <summary>
    /// Tool definition handed to the MCP client: the name is what the client calls, and the
    /// description is its only field guide, so it should be kept in step with the keys
    /// GetBgmFollowStatus returns. The schema lists two optional properties and no required list,
    /// so a call with an empty argument object is valid and gives a plain status read with no
    /// lookup.
    /// </summary>
    static object BgmFollowStatusToolDefinition() => new
    {
        name = "get_bgm_follow_status",
        description =
            "BGM follow playback F0/F1 (Doc/bgm_follow_playback_spec_2026-10.md): my own song identity (audio/sound ID first 8 hex, soundBytes, "
            + "whether it is still being hashed), the BgmState I broadcast (rev, last sent rev, recipients = peers with capability 0x04, skipped peers), "
            + "each peer's latest BgmState with its age and capability bits, and whether I have a local file with the same sound ID (file name only; "
            + "folders are never shown). lookup=true searches my song folders for every peer's song now (read-only, may take seconds) and waits up to "
            + "waitMs. F1 position stamps (audio Key 15): local.stamp = what my native sender stamps (flags, rev, songTag, segment, marks, stamped/truncated blocks); "
            + "peers[].stamp = per peer: native (monitor ring read position) and managed (AudioStream read position) views with the latest stamp (pflags, runs, songTag, rev), "
            + "the song position at the read position (segStart + offset, seconds), counts (received / malformed / FEC-derived / underivable / without stamp), "
            + "and for the peer whose lyrics sync I follow, the lyrics-reported position (LyricsTime compensated + interpolated) and the difference stamp − lyrics in ms "
            + "(rough: includes ListenerDelayMs estimate error and device output latency). "
            + "F2-1 follow requests (§6.2・§7.4): local.follow = as the BGM player (R): whether I broadcast followAllowed and why not (blocker: setting-off / sender-unavailable = not native UDP send / legacy-lane / echo-return), "
            + "the list of peers that asked to follow (state mix|voiceOnly, remainingMs until the 2 s lease expires, last reason, last request, counts), "
            + "the voice-only route count and native voice-only set status, and FollowRequest/Reply message counts; "
            + "peers[].follow = that peer's grant row, the lease currently put in my tx route table, and (as receiver X) the debug requester state created by bgm_follow_debug_request with R's last reply. "
            + "F2-2 follow playback as receiver (§8・§15.7): peers[].follow.render.debug = the test render made by bgm_follow_debug_render (phase searching/loading/rendering/armed/failed/blocked + reason, file name, R's channel counts and the composed 2x2 matrix, the song PCM: state/frames/progress/shared holders/native pins); peers[].follow.render.native = the native follow status for that peer slot (arm/addBack, PCM pinned, PLC history cuts, stamp queue/table counts, and per read head (monitor / broadcast): state, E2 frames, mirrored rate ppm, extra correction ppm, jumps (ring/skipped/segment/residual/resync), stopped frames, added/no-BGM/unknown/foreign frames, last block's ring events); local.followPcm = the PCM store (loads, shared, releases) and native PCM slots. "
            + "F2-3 automatic follow as receiver (§6.2 X table・§9・§15.8, only while settings.followEnabled): peers[].follow.receiver = stage idle/preparing/matching/requesting/following/releasing + reason (why it does not start: setting-off / no-native-core / managed-monitor / managed-broadcast (C# path) / vst-input (VST input mode, F3 interim: the DAW stems come from C# peer streams, so R's stem would lose the BGM) / capability-missing / no-bgm-state / no-sound-id / not-answering / no-stamps / rate-mismatch / unsupported / format-mismatch / no-peer-index / limit (2 members) / backoff: …; or the release reason), "
            + "the held song (sound ID, file name, PCM), prepare state, the verification (§9.1: verdict waiting/measuring/passed/failed, windows good/bad/few-frames/silent/quiet with bad split into lagged / lowCorrelation; goodMs / laggedMs / judgedMs / recentGoodMs; "
            + "since 2026-10-20 it passes on passMs of good windows within the last passHistoryMs of judged windows (low-correlation = R's voice may mask the BGM, does not reset; lagged = wrong position, resets) and fails on failMs of lagged after the last good, or (after giveUpMs of judged windows) when the last giveUpMs of judged windows hold less than giveUpMinGoodMs of good; good needs |E3| < maxE3Frames + 0.5 (24 frames since 2026-10-20, was 2); last E3 frames and correlation, laggedE3 = E3 of lagged windows {count, min, max, last, histogram of |E3| ≤1/2.5/5/12/24/48/240/>240}, BGM/arrived RMS ratio, ±lag range, skipped + skipReason remembered-pair / same-source (both PCM WAV with the same sound ID, plain build, no resampling, same song channels: matching is skipped on the first play), sameSource {judged, block = why not skipped, localWav fmt}), "
            + "release (reason, keeps adding back?, age, last outcome mixed/timeout/not-rendering), retry backoff and counts; "
            + "local.followReceiver = my path (native or why not), rows/active/max, who holds the verification tap. "
            + "Member card notice (§15.8.4): peers[].follow.receiver.cardNotice = whether that peer's member card shows the notice "
            + "'the BGM is played from my own copy of the same song' above the volume meter "
            + "(true while stage is requesting/following/releasing, add-back is configured, the monitor read head is tracking/holding and its last frame was voice-only, and my ear is mixed in the native ring (local.followReceiver.localPath native or managed-broadcast); shown at once, hidden only after 1500 ms of false), "
            + "cardNoticeCondition = this tick's playing and its parts (addBack, monitorState, monitorVoiceOnly, falseForMs). "
            + "Member card BGM volume (§15.8.6): peers[].follow.bgmVolume = shown (the 'BGM音量' section under that peer's card: card-notice playing AND the native monitor plays R's BGM as a separate stream (monitor.separate, slot >= 0); shown at once, hidden after 1500 ms of false), "
            + "condition {playing, falseForMs, broadcastSplitNow}, broadcastSplit (the broadcast also plays R's BGM as a separate stream: broadcast.supported, separate, slot >= 0; cleared after 1500 ms of false; while false the broadcast BGM follows the voice broadcast volume and the card's broadcast lane is disabled), "
            + "linked ('ボイスに連動', default true: BGM follows the voice volume), monitor / broadcast = BGM volume in effect (the voice volume while linked; broadcast also while not split), storedBroadcast = the saved unlinked broadcast BGM volume, "
            + "testOverride (set_room_layout_test bgmVolumeTest is on and the real section is not shown: broadcastSplit / broadcast then follow the card, which treats the broadcast as split; realBroadcastSplit = the follow tick's real value), "
            + "voiceMonitor / voiceBroadcast, muted, ratio (bgmRatio, applied on top in both modes), "
            + "configuredGain = gain passed this tick (BGM monitor volume x ratio, 0 if muted), appliedMonitorGain = native monitor f_R gain taken, "
            + "appliedBroadcastGain = broadcast mixer f_R gain (null while the broadcast does not split; unlinked BGM uses the ABI 71 per-peer followGain instead of the voice gain), "
            + "meter {monitorL/R, broadcastL/R} = f_R meters before volume (null = none). "
            + "Ready gate (§15.10): as receiver, peers[].follow.requester.ready = the ready-segment list I tell R (builds / sent / pending / sentAgoMs, counts.immediate = continues sent early because the list changed) "
            + "and receiver.segments.entries[].ready; as R, local.follow.peers[].ready = the list each follower told me, "
            + "peers[].follow.routeReadyGate (the list in my tx route and gatedNow = my current stamp segment is not in it, so it gets mix), local.follow.udp.voiceOnlyGateMixSends / readyGateRoutes. "
            + "Song transfer F2c-4 (Doc/bgm_follow_f2c_transfer_design_2026-10.md §9・§24): as R, local.offer = whether I offer my song (effective, gate/blocker: setting-off / rights-unconfirmed / follow-not-accepted / no-service / legacy-room / public-room (only private and unlisted rooms) / not-loaded / identity-pending / unreadable / store-song / debug-offer / test-only), "
            + "room visibility (roomOverride = the test-instance-only song_transfer_debug settings room applied to an old-server room this tick, null otherwise), current offer (audio id 8, ext, size), next song state (none / no-window / sequential-off / same-as-current / computing / ready / error), recipients count, driver auto|debug, the advertised offerTransfer; "
            + "as X, peers[].follow.receiver.transfer (ask, askBlocker, next {state, audioId8, restarts, lookups = own-file searches started}, and wait = while the row backs off the same song: reason, remainingMs, askBlocker / error recorded when it gave up, clearedBy offer-transfer-on / receive-setting-on) and local.followReceiver.transfers. "
            + "F3b voice lag (Doc/bgm_follow_f3_sync_design_2026-10.md §4.2・§17.2): local.state.voiceLag / peers[].state.voiceLag = BgmState Key 24/25 (frames at R's output rate, ms, basis echo-model / outside-premise / unknown, usable = a receiver may apply it); "
            + "local.voiceLag = what my SYNC computation published as R (model ms = monitor micOffset + voice changer, basis, premise none / self-monitor-muted / self-monitor-silent / speaker-listening, speakerListening setting, changes). "
            + "F3b separate stream request (Doc/bgm_follow_f3_sync_design_2026-10.md §5.4・§17.3): peers[].follow.separate = as receiver X, whether I ask to play that R's BGM as a separate stream (requested; not whether the native core took it), "
            + "blocker setting-off / native-unsupported (the native core does not announce a separate stream; ABI 70 announces it for the monitor) / local-path / not-adding-back / legacy-sender (R sends no BuildRev) / no-output-slot (both output slots busy), "
            + "broadcastAnnounces (true from C5b: the broadcast mixer splits R's voice and f_R too; false with the C5a core: the broadcast stays add-back), "
            + "and the voice lag λ(R) the SYNC computation uses (voiceLagMs, voiceLagSource declared / measured / mic-offset (R declared 0, e.g. its monitor SYNC is off, so R's mic latency is used) / none); "
            + "settings.separateBgm / bgmRatio. "
            + "C5a (ABI 70): peers[].follow.separate.config = what this tick passed to the native follow config (outputSlot, separate flag, slot, lagMonitorMs = λ_out, lagBroadcastMs (0 while the broadcast has no separate stream), gain = member volume × ratio, applyNowPending, readyHold = the ready-segment notice held back by λ_taken + 60 ms while separate (§12.1 D1)); "
            + "peers[].follow.separate.autoApplyNow (F3 §17.13) = when the follow started mid-song and the monitor is still add-back, one kSsFollowApplyNow for that row only after λ_out settled (state idle / settling / fired / separate, reason, firedAgoMs, fires, settledForMs (native lagNext unchanged; fires at settleMs 1000), syncReadsSince (SYNC reads of 'requested' that wrote λ_out since the conditions held; needs minSyncReads 2), segment = songTag:segStart; at most once per segment); "
            + "peers[].follow.separate.native = ss_audio_follow_output_status (monitor: mode separate|add-back, slot, lagTakenMs, lagNextMs, lagLineMs, shiftPendingMs, shortfallMs (S below λ_taken), alignMs = S, ringAlignMs = S − λ_taken, gate open/value/closedFrames, envelope, gain, meter, exitSongSec, takes, separateBlocks, voiceDroppedFrames / voiceMutedFrames (R's voice dropped / muted to change the split; never counted as underrun); broadcast = the same fields for the broadcast (C5b: lagLineMs = the split in effect at the exit of R's broadcast delay line, ringAlignMs = that line's delay S − it, gate / meter / voice frames from the broadcast mixer, exitSongSec always null; supported = false with the C5a core)); "
            + "local.followReceiver.outputSlots (owner per slot, the index whose tail is still retiring, counts). "
            + "The applied λ_out is in get_peer_mesh syncArrival[].follow (monitorTakenMs = λ_taken, broadcastSeparate) and get_stream_stats followLagSamples. "
            + "Song names and paths are never shown.",
        inputSchema = new
        {
            type = "object",
            properties = new
            {
                lookup = new { type = "boolean", description = "Search local files for the peers' songs now (default false)." },
                waitMs = new { type = "number", description = "With lookup: how long to wait for the search (default 3000, max 15000)." },
            },
        },
    };

    /// <summary>
    /// Handler for the tool. An optional lookup runs first, then every source is read once into
    /// locals, and the result is composed as settings, local, receiveCache, local_index and peers.
    /// Each nested part that has nothing to report becomes null rather than being omitted, so the
    /// key set stays the same from call to call.
    /// </summary>
    static object GetBgmFollowStatus(JsonElement args)
    {
        // Every follow status below comes from this one service instance, so peer rows, grants,
        // requesters and counters all describe the same service.
        BgmFollowService svc = BgmFollowService.Instance;
        // Only an explicit true starts the search; a missing argument, a false value or a
        // non-boolean value all leave lookup off and make the call a pure read.
        if (TryGetBool(args, "lookup") == true)
        {
            // The wait defaults to 3000 ms and is clamped into 0..15000. For example, waitMs 20000
            // becomes 15000, -5 becomes 0, and no waitMs gives 3000.
            int waitMs = (int)Math.Clamp(TryGetInt(args, "waitMs") ?? 3000, 0, 15000);
            // The lookup runs before any status is read, so matches it finds within the wait can
            // already appear in the peers' audioId entries assembled below.
            svc.LookupAll(waitMs);
        }

        // The setting object is read once here; the follow, offer and separate-stream switches are
        // copied from it further down, so the settings part reports the values seen at that
        // moment.
        var setting = AppSetting.Instance.bgmFollowSetting;
        var sender = svc.GetSenderStatus();
        BgmStateMessage? my = sender.Message;
        SongLibraryIndex lib = SongLibraryIndex.Instance;
        SongLibrarySearchStats? lastSearch = lib.LastSearch;
        // Tuple deconstruction into locals whose names are later used as projection initializers,
        // so receiveCache gets property names that match these variables exactly. Renaming a
        // variable renames the JSON key.
        var (cacheIdentityHits, cacheNegativeHits, cacheJudged, cacheBudgetDefers) = svc.GetReceiveCounters();
        // Same pattern for the lookup counters reported under local_index.lookup.
        var (lookupCacheHits, lookupCacheDeferred, lookupFolderSkips, lookupEntryHits) = svc.GetLookupCounters();

        // One entry per remote connection. It stays empty when there is no session, while settings
        // and local are still reported.
        var peerList = new List<object>();
        var session = SessionManager.Instance.Client;
        // Rows, grants and requesters are each fetched once as collections and searched per
        // connection below, instead of being queried per peer.
        var rows = svc.GetPeerStatuses();
        LyricsManager lyrics = LyricsManager.Instance;
        var grants = svc.GetFollowGrants();
        var requesters = svc.GetFollowRequesters();
        // A single tick value is used for every peer, so all voice-only remaining times in one
        // reply are measured against the same moment.
        long now = Environment.TickCount64;
        if (session is not null)
        {
            // Peers are listed from the session's connections, not from the service rows, so a
            // connected peer with no BgmState still appears with hasState false and its row fields
            // null.
            foreach (ConnectionInfo conn in session.GetConnections())
            {
                // My own connection is skipped; my status goes under local instead.
                if (conn.IsMe) continue;
                BgmFollowService.PeerStatusRow? row = null;
                // Linear search that pairs a status row with this connection by reference
                // identity, not by user name. The first match wins, and if nothing matches, row
                // stays null.
                foreach (BgmFollowService.PeerStatusRow r in rows)
                {
                    if (ReferenceEquals(r.Conn, conn)) { row = r; break; }
                }
                BgmFollowGrantInfo? grant = null;
                // Grant lookup by the same reference pairing. With no grant for this peer,
                // follow.grant is null.
                foreach (BgmFollowGrantInfo g in grants)
                {
                    if (ReferenceEquals(g.Peer, conn)) { grant = g; break; }
                }
                BgmFollowRequesterInfo? requester = null;
                bool requesterDebug = false;
                // Each requester entry carries the connection, its info and a debug flag. The flag
                // is reported only when a requester was found, so requestDebug is null rather than
                // false for peers with no requester.
                foreach ((ConnectionInfo c, BgmFollowRequesterInfo r, bool dbg) in requesters)
                {
                    if (ReferenceEquals(c, conn)) { requester = r; requesterDebug = dbg; break; }
                }
                // These fields are read with Volatile.Read because they are connection fields that
                // other code can update. A positive difference means the voice-only lease is still
                // running; for example, an until-tick of 10500 with now at 10000 gives 500 ms.
                // Zero or less makes every lease field null.
                long voiceOnlyLeft = System.Threading.Volatile.Read(in conn.BgmVoiceOnlyUntilTick) - now;
                // The song tag is printed as eight lowercase hex digits, so a tag of 0x1a2b
                // appears as 00001a2b, and it is shown only while the lease is positive.
                uint voiceOnlyTag = System.Threading.Volatile.Read(in conn.BgmVoiceOnlySongTag);
                // The ready-builds array feeds routeReadyGate only while the lease runs and the
                // array is non-null; otherwise that field is null.
                byte[]? peerBuildsT = System.Threading.Volatile.Read(in conn.BgmReadyBuilds);
                // Inside the session check, session is known to be non-null, and the ! on it only
                // satisfies nullability analysis. audioId is set only when a row exists and its
                // MatchStatus is non-null, and it gives just the match status and file name.
                peerList.Add(new
                {
                    user = conn.UserName,
                    capabilitiesKnown = conn.PeerCapabilitiesKnown,
                    capabilities = conn.PeerCapabilities,
                    supportsFollow = conn.SupportsBgmFollow,
                    hasState = row != null,
                    ageMs = row?.AgeMs,
                    packets = row?.Packets,
                    staleDrops = row?.StaleDrops,
                    state = row != null ? DescribeBgmState(row.Value.State) : null,
                    audioId = row is { } match && match.MatchStatus != null ? new { status = match.MatchStatus, name = match.MatchFileName } : null,
                    stamp = DescribePeerBgmStamp(session!, conn, row?.State, lyrics),
                    follow = new
                    {
                        answering = row != null ? (bool?)BgmStateProtocol.AnswersFollowRequests(row.Value.State) : null,
                        grant = grant is { } gg ? DescribeFollowGrant(gg) : null,
                        // Voice-only lease currently put in this peer's UDP tx route table (R side).
                        voiceOnlyRemainingMs = voiceOnlyLeft > 0 ? (long?)voiceOnlyLeft : null,
                        voiceOnlySongTag = voiceOnlyLeft > 0 ? $"{voiceOnlyTag:x8}" : null,
                        routeReadyGate = voiceOnlyLeft > 0 && peerBuildsT is not null ? DescribeReadyGate(peerBuildsT) : null,
                        requester = requester is { } rq ? DescribeFollowRequester(rq) : null,
                        requestDebug = requester != null ? (bool?)requesterDebug : null,
                        // Receiver F2-2/F2-3: my act of following this peer.
                        receiver = DescribeFollowReceiver(svc, conn),
                        // Receiver F3b: my request to play this peer's BGM as a separate stream next to my voice.
                        separate = DescribeFollowSeparate(svc, session, conn),
                        // Member card BGM volume in effect.
                        bgmVolume = DescribeBgmVolume(svc, session, conn),
                        render = DescribeFollowRender(svc, session, conn),
                    },
                });
            }
        }

        // Settings flags are copied into locals so that settings in the reply reflects one read of
        // each switch.
        bool fEnabled = setting.followEnabled;
        bool fAccept = setting.acceptFollow;
        bool fOffer = setting.offerCurrentSong;
        bool fRecv = setting.receiveOfferedSong;
        bool sSeparate = setting.separateBgm;
        // The ratio is clamped by the separate-stream policy first and then rounded to three
        // decimals; for example, a value of 0.12345 inside the clamp range reports as 0.123.
        double sRatio = Math.Round(BgmFollowSeparatePolicy.ClampRatio(setting.bgmRatio), 3);
        var tOvr = SongTransferSettingOverride.Current;
        // The override object is null only when no test override part is active: Offer and Receive
        // both null, the room override None and the rights dialog off. If any one of these is set,
        // all four are reported together.
        object? tOverride = tOvr.Offer is null && tOvr.Receive is null
                            && SongTransferSettingOverride.Room == FollowRoomOverride.None
                            && !SongTransferSettingOverride.RightsDialog
            ? null
            : new
            {
                offerCurrentSong = tOvr.Offer,
                receiveOfferedSong = tOvr.Receive,
                room = FollowTransferPolicy.RoomOverrideName(SongTransferSettingOverride.Room),
                rightsDialog = SongTransferSettingOverride.RightsDialog,
            };
        // Identity state is read once, so identityPending and identityError in the reply come from
        // the same sender snapshot.
        bool identPending = sender.IdentityPending;
        string? identError = sender.IdentityError;
        // searchFolders reports 0 when the folder list is null. A negative lastSentAgoMs becomes
        // null, and the last search's elapsed time is rounded to one decimal. lastSearch is null
        // until the library has a recorded search.
        return new
        {
            settings = new
            {
                followEnabled = fEnabled,
                acceptFollow = fAccept,
                offerCurrentSong = fOffer,
                receiveOfferedSong = fRecv,
                separateBgm = sSeparate,
                bgmRatio = sRatio,
                songTransferTestOverride = tOverride,
                searchFolders = setting.searchFolders?.Count ?? 0,
            },
            local = new
            {
                loaded = sender.Loaded,
                file = sender.FileName,
                identityPending = identPending,
                identityError = identError,
                audioId = SongIdentity.ShortHex(sender.Identity?.AudioId, 8),
                soundId = SongIdentity.ShortHex(sender.Identity?.SoundId, 8),
                soundBytes = sender.Identity?.SoundBytes,
                fileLength = sender.Identity?.FileLength,
                kind = sender.Identity?.Kind.ToString(),
                active = sender.Active,
                rev = sender.Rev,
                lastSentRev = sender.LastSentRev,
                lastSentAgoMs = sender.LastSentAgoMs >= 0 ? (long?)sender.LastSentAgoMs : null,
                targets = sender.LastSendTargets,
                skipped = sender.LastSkippedPeers,
                sentDatagrams = sender.SentDatagrams,
                datagramBytes = sender.DatagramBytes,
                state = my != null ? DescribeBgmState(my) : null,
                // F3b voice lag: what my SYNC computation publishes as R (BgmState Key 24/25).
                voiceLag = DescribeLocalVoiceLag(),
                // F1 stamp (Key 15): what my native UDP sender stamps.
                stamp = DescribeLocalBgmStamp(),
                follow = DescribeLocalFollow(svc, session, grants),
                // Song transfer F2c-4: whether I offer my song, and why not otherwise.
                offer = DescribeLocalOffer(svc, my),
                followPcm = DescribeFollowPcmSummary(svc),
                // My path when following a peer.
                followReceiver = DescribeFollowReceiverSummary(svc, session),
            },
            receiveCache = new
            {
                cacheIdentityHits,
                cacheNegativeHits,
                cacheJudged,
                cacheBudgetDefers,
            },
            local_index = new
            {
                songs = lib.EntryCount,
                folders = lib.GetOpenedFolders().Count,
                identityEntries = SongIdentityCache.Instance.Count,
                identityComputes = SongIdentityCache.Instance.ComputeCount,
                identityCancelled = SongIdentityCache.Instance.CancelledCount,
                identitySaves = SongIdentityCache.Instance.SaveCount,
                searches = lib.SearchCount,
                lookup = new
                {
                    lookupCacheHits,
                    lookupCacheDeferred,
                    lookupFolderSkips,
                    lookupEntryHits,
                },
                lastSearch = lastSearch == null ? null : new
                {
                    soundId = lastSearch.SoundIdShort,
                    soundBytes = lastSearch.SoundBytes,
                    ext = lastSearch.Ext,
                    found = lastSearch.Found,
                    cancelled = lastSearch.Cancelled,
                    rescanned = lastSearch.Rescanned,
                    limitReached = lastSearch.LimitReached,
                    visited = lastSearch.Visited,
                    directories = lastSearch.Directories,
                    enumerated = lastSearch.Enumerated,
                    located = lastSearch.Located,
                    unreadable = lastSearch.Unreadable,
                    skipped = lastSearch.Skipped,
                    linksSkipped = lastSearch.LinksSkipped,
                    hashed = lastSearch.Hashed,
                    elapsedMs = Math.Round(lastSearch.ElapsedMs, 1),
                },
            },
            peers = peerList,
        };
    }

    /// <summary>
    /// Returns null when there is no audio manager at all. When the manager exists but the native
    /// status call fails, only the native part is null, and the enabled flags, the player's rev and
    /// tag, and the stamped packet count are still reported.
    /// </summary>
    static object? DescribeLocalBgmStamp()
    {
        AsioManager? asio = AsioManager.InstanceOrNull;
        BgmPlayer player = BgmPlayer.Instance;
        if (asio is null) return null;
        // The status struct is filled through an out parameter, and its fields are read only when
        // ok is true; otherwise the whole native object is null.
        bool ok = asio.TryGetNativeBgmStampStatus(out NativeAudioCoreInterop.SsAudioBgmStampStatus s);
        // Flags is a bit set: bit 1 requested, bit 2 active, bit 4 segment valid, bit 8 unknown
        // segment rev. For example, Flags 5 reports requested and segmentValid true, and active
        // and unknownSegRev false. segmentValidNow is a separate field, true for any non-zero
        // value.
        return new
        {
            enabled = asio.IsNativeSendActive,
            udpSend = asio.IsNativeUdpSendActive,
            rev = player.StampRev,
            songTag = $"{player.StampSongTag:x8}",
            native = ok ? new
            {
                requested = (s.Flags & 1u) != 0,
                active = (s.Flags & 2u) != 0,
                segmentValid = (s.Flags & 4u) != 0,
                unknownSegRev = (s.Flags & 8u) != 0,
                rev = s.Rev,
                segRev = s.SegRev,
                vcRev = s.VcRev,
                songTag = $"{s.SongTag:x8}",
                segmentValidNow = s.SegmentValid != 0,
                segStart = s.SegStart,
                offset = s.Offset,
                marksPushed = s.MarksPushed,
                marksDropped = s.MarksDropped,
                marksDiscarded = s.MarksDiscarded,
                stampedBlocks = s.StampedBlocks,
                truncatedBlocks = s.TruncatedBlocks,
                unknownFrames = s.UnknownFrames,
            } : null,
            stampedPackets = asio.NativeTxStampedPackets,
        };
    }

    /// <summary>
    /// One song position stamp (audio Key 15): the stamp flags, the run count, and the first run's
    /// songTag, BgmState rev, segStart and offset (null when the stamp has no runs).
    /// </summary>

    static object DescribeStamp(byte source, in BgmStampValue v)
    {
        // The value is passed with in, so the struct is read by readonly reference. Only the first
        // run is described, and the run fields stay null when Runs is 0; for instance, a stamp
        // with three runs reports runs 3 but the songTag, rev, segStart and offset of run zero
        // only.
        string src = BgmStampFormat.SourceName(source);
        byte pflags = v.Pflags;
        string flags = BgmStampFormat.DescribePflags(v.Pflags);
        byte runs = v.Runs;
        // The song tag is formatted like the other tags in this reply, as eight lowercase hex
        // digits, so stamp tags can be compared by eye with voiceOnlySongTag and the local stamp's
        // songTag.
        string? songTag = v.Runs > 0 ? $"{v.Run0.SongTag:x8}" : null;
        byte? staRev = v.Runs > 0 ? (byte?)v.Run0.Rev : null;
        uint? startFirst = v.Runs > 0 ? (uint?)v.Run0.SegStart : null;
        uint? startOff = v.Runs > 0 ? (uint?)v.Run0.Offset : null;
        return new { source = src, pflags, flags, runs, songTag, rev = staRev, segStart = startFirst, offset = startOff };
    }

    /// <summary>
    /// The offset is scaled by the playback speed before it is added to segStart, and the sum is
    /// divided by the sample rate. For example, segStart 480000 with offset 48000 at speed 1.0 and
    /// 48000 Hz gives 11 s; at speed 0.5 it gives 10.5 s.
    /// </summary>
    static double SongSeconds(long segStart, long offsetFrames, double speed, int sampleRate)
        => (segStart + offsetFrames * speed) / sampleRate;
}
