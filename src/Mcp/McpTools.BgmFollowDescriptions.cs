/*
 * Builds nested anonymous objects that report the state of background-music (BGM) following for
 * the MCP tools. DescribePeerBgmStamp reads one peer's BGM stamp twice, from the native ASIO
 * monitor and from the software playback mixer. It turns each reading into song seconds and
 * compares them with the expected song tag and, when the lyrics receiver follows that peer, with
 * the receiver's clock. The other methods flatten the local voice lag, the follow service, follow
 * grants and follow requesters into plain fields, and they share DescribeReadyBuilds for
 * ready-build lists. Each section reads singletons such as AsioManager and SessionManager and is
 * left null when its source is missing or cannot be read.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeZa.Mcp;

public static partial class McpTools
{
    /// <summary>
    /// Looks the peer up by conn.UserName in both the native peer index and the mixer's stream
    /// table, so both sections describe the same sender. The two readings are kept separate so that
    /// they can be compared side by side.
    /// </summary>
    private static object? DescribePeerBgmStamp(RabbitHoleClient client, ConnectionInfo conn, BgmStateMessage? state, LyricsManager lyrics)
    {
        // Falls back to AudioPacket.SampleRate when there is no state or the rate is null or not
        // positive. Speed falls back to 1.0 the same way, so a state with Speed 0 still gives
        // SongSeconds a speed of 1.0.
        var sampleRate = state?.SampleRate is > 0 ? state.SampleRate.Value : AudioPacket.SampleRate;
        var speed = state?.Speed is > 0 ? state.Speed.Value : 1.0;
        // Null when there is no state or no SoundId, and songTagMatch is then reported as null
        // instead of false.
        uint? expectedTag = state?.SoundId == null ? null : BgmStampFormat.SongTagFromSoundId(SongIdentity.ToHex(state.SoundId));
        var asio = AsioManager.InstanceOrNull;
        object? native = null;
        double? nativeSongSeconds = null;
        uint? nativeTag = null;
        // nativeActive decides which reading is preferred for the reference seconds and the
        // reported tag. The software section also reports its negation.
        var nativeActive = asio?.IsNativeMonitorBgmActive ?? false;
        // The native section is filled only when ASIO exists, the peer resolves to a native index
        // and the stamp read succeeds. Otherwise native stays null and only the software reading
        // can be used.
        if (asio != null && client.TryGetNativePeerIndex(conn.UserName, out var peer) &&
            asio.TryGetNativePeerBgmStamp(peer, out var ns))
        {
            // The native status uses integer flags, so a run counts as open only when both Found
            // and InRun are nonzero. Only then are the song seconds and the tag taken from this
            // reading.
            var inRun = ns.Found != 0 && ns.InRun != 0;
            if (inRun)
            {
                // Uses the same argument order as the software path, so the two song-second values
                // can be compared directly.
                nativeSongSeconds = SongSeconds(ns.SegStart, ns.OffsetFrames, speed, sampleRate);
                nativeTag = ns.SongTag;
            }

            // Here "latest" is the most recent stamp received, while "stamp" is the one at the
            // current play position. Latest run fields are reported only when LatestRunCount > 0,
            // even when LatestFound is set.
            native = new
            {
                peer,
                nativeMonitorBgmActive = nativeActive,
                counters = new
                {
                    packetsReceived = ns.StampsReceived,
                    packetsMalformed = ns.StampsMalformed,
                    packetsDerived = ns.StampsDerived,
                    packetsUnderivable = ns.StampsUnderivable,
                    packetsWithoutStamp = ns.PacketsWithoutStamp
                },
                latest = ns.LatestFound == 0 ? null : new
                {
                    source = BgmStampFormat.SourceName((byte)ns.LatestSource),
                    pflags = ns.LatestPflags,
                    pflagsNames = BgmStampFormat.DescribePflags((byte)ns.LatestPflags),
                    runCount = ns.LatestRunCount,
                    songTag = ns.LatestRunCount > 0 ? $"{ns.LatestSongTag:x8}" : null,
                    rev = ns.LatestRunCount > 0 ? (uint?)ns.LatestRev : null,
                    segStart = ns.LatestRunCount > 0 ? (uint?)ns.LatestSegStart : null,
                    offsetFrames = ns.LatestRunCount > 0 ? (uint?)ns.LatestOffset : null
                },
                stamp = new
                {
                    found = ns.Found != 0,
                    source = ns.Found != 0 ? BgmStampFormat.SourceName((byte)ns.Source) : null,
                    chainRunOpen = inRun,
                    pflags = ns.Pflags,
                    pflagsNames = BgmStampFormat.DescribePflags((byte)ns.Pflags),
                    runCount = ns.RunCount,
                    rflags = inRun ? (uint?)ns.Rflags : null,
                    rev = inRun ? (uint?)ns.Rev : null,
                    songTag = inRun ? $"{ns.SongTag:x8}" : null,
                    segStart = inRun ? (uint?)ns.SegStart : null,
                    offsetFrames = inRun ? (long?)ns.OffsetFrames : null,
                    songFrame = inRun ? (long?)ns.SongFrame : null,
                    songSeconds = nativeSongSeconds is { } nativeSong ? (double?)Math.Round(nativeSong, 4) : null,
                    gain = inRun ? (double?)Math.Round(ns.Gain, 4) : null,
                    readPosition = ns.ReadPosition,
                    writePosition = ns.WritePosition,
                    queuedFrames = ns.WritePosition - ns.ReadPosition
                }
            };
        }

        // The software reading mirrors the native one, but the run has to be located from the raw
        // stamp and the frame position in the packet.
        object? soft = null;
        double? softSongSeconds = null;
        uint? softTag = null;
        // The null-conditional chain leaves soft null when the session, the mixer or this user's
        // stream is missing.
        var softStream = SessionManager.InstanceOrNull?.PlaybackAudioMixer?.GetStream(conn.UserName);
        if (softStream != null)
        {
            // When the cursor read fails, the counters are still reported but "stamp" is null.
            var cursor = softStream.TryReadBgmStampCursor(out var c);
            var inRun = false;
            BgmStampRun run = default;
            long songStart = 0, songFrame = 0;
            // TryLocate is only called when the cursor found a stamp. It fills run, songStart and
            // songFrame, and songStart then plays the part of the native OffsetFrames in both
            // offsetFrames and SongSeconds.
            if (cursor && c.Found)
                inRun = BgmStampFormat.TryLocate(c.Stamp, c.FrameInPacket, out run, out songStart, out songFrame);

            if (inRun)
            {
                softSongSeconds = SongSeconds(run.SegStart, songStart, speed, sampleRate);
                softTag = run.SongTag;
            }

            // Reports the software path as the physically audible one exactly when native
            // monitoring is off, so at most one path is ever reported as playing.
            soft = new
            {
                softwarePlaybackPhysicallyActive = !nativeActive,
                counters = new
                {
                    packetsReceived = softStream.BgmStampsReceived,
                    packetsMalformed = softStream.BgmStampsMalformed,
                    packetsDerived = softStream.BgmStampsDerived,
                    packetsUnderivable = softStream.BgmStampsUnderivable,
                    packetsWithoutStamp = softStream.BgmPacketsWithoutStamp
                },
                latest = cursor && c.LatestFound
                    ? DescribeStamp(c.LatestSource, c.Latest)
                    : null,
                stamp = cursor
                    ? new
                    {
                        found = c.Found,
                        source = c.Found ? BgmStampFormat.SourceName(c.Source) : null,
                        chainRunOpen = inRun,
                        pflags = c.Stamp.Pflags,
                        pflagsNames = BgmStampFormat.DescribePflags(c.Stamp.Pflags),
                        runCount = c.Stamp.Runs,
                        rflags = inRun ? (byte?)run.Rflags : null,
                        rev = inRun ? (byte?)run.Rev : null,
                        songTag = inRun ? $"{run.SongTag:x8}" : null,
                        segStart = inRun ? (uint?)run.SegStart : null,
                        offsetFrames = inRun ? (long?)songStart : null,
                        songFrame = inRun ? (long?)songFrame : null,
                        songSeconds = softSongSeconds is { } softwareSong ? (double?)Math.Round(softwareSong, 4) : null,
                        gain = inRun ? (double?)Math.Round(run.Gain, 4) : null,
                        counter = c.Found ? (ushort?)c.Counter : null,
                        frameInPacket = c.Found ? (int?)c.FrameInPacket : null,
                        packetFrames = c.Found ? (int?)c.PacketFrames : null,
                        queuedFrames = c.QueuedFrames
                    }
                    : null
            };
        }

        object? voiceCorrection = null;
        // Added only when this client is a lyrics receiver whose sync source is this peer. The
        // names are compared ordinally, so the match is case-sensitive.
        if (lyrics.IsReceiver &&
            string.Equals(lyrics.SyncSourceName, conn.UserName, StringComparison.Ordinal))
        {
            var receiverBgmSeconds = lyrics.CurrentBgmSeconds;
            // -1 marks a receiver clock that has never been updated, which is shown by the
            // DateTime.MinValue timestamp.
            var receiverAgeMs = -1L;
            if (lyrics.CurrentBgmSecondsUpdatedAtUtc != DateTime.MinValue)
            {
                // While the remote side is playing, the last known position is moved forward by
                // the elapsed time, capped to 0 to 1 second. For example, 30.0 s updated 0.4 s ago
                // gives 30.4, updated 3 s ago gives 31.0, and a negative age adds nothing.
                var age = (DateTime.UtcNow - lyrics.CurrentBgmSecondsUpdatedAtUtc).TotalSeconds;
                receiverAgeMs = (long)(age * 1000.0);
                if (lyrics.RemoteIsPlaying == true)
                    receiverBgmSeconds += Math.Clamp(age, 0.0, 1.0);
            }

            // Prefers the sender reading from the path that is physically playing and falls back
            // to the other path. The result is null when neither path has an open run.
            var receiverReferenceSeconds = nativeActive
                ? nativeSongSeconds ?? softSongSeconds
                : softSongSeconds ?? nativeSongSeconds;
            // selectedMinusReceiverMs is positive when the sender is ahead. For example, sender
            // 31.2 s and receiver 31.0 s give 200.0.
            voiceCorrection = new
            {
                receiverBgmSeconds = Math.Round(receiverBgmSeconds, 3),
                receiverPlaying = lyrics.RemoteIsPlaying,
                receiverOffsetMs = Math.Round(lyrics.ListenerDelayMs, 1),
                receiverClockAgeMs = receiverAgeMs,
                selectedSenderSongSeconds = receiverReferenceSeconds is { } selected ? (double?)Math.Round(selected, 4) : null,
                selectedMinusReceiverMs = receiverReferenceSeconds is { } sender
                    ? (double?)Math.Round((sender - receiverBgmSeconds) * 1000.0, 1)
                    : null
            };
        }

        // Chooses the tag with the same preference as the reference seconds. A tag of 0 counts as
        // no tag, so the match is null unless a nonzero tag was reported and an expected tag
        // exists.
        var reportedSongTag = nativeActive ? nativeTag ?? softTag : softTag ?? nativeTag;
        var songTagMatch = reportedSongTag is { } reportedTag && reportedTag != 0 && expectedTag != null
            ? reportedTag == expectedTag.Value
            : (bool?)null;
        return new
        {
            sampleRate,
            senderSpeed = speed,
            native,
            soft,
            voiceCorrection,
            songTagMatch
        };
    }

    /// <summary>
    /// Maps the state message field by field, shortening the ids with ShortHex(…, 8) and naming the
    /// state through StateName. voiceLag appears when either the frame count or the basis is
    /// present. Its milliseconds value is frames * 1000 / rate rounded to 2 places: 480 frames at
    /// 48000 gives 10.0, and the value is null when the rate is missing or not positive. authority
    /// only reports whether TryGetDeclaredVoiceLagMs succeeds, and its output is discarded. build
    /// is null when there is no BuildRev.
    /// </summary>
    private static object DescribeBgmState(BgmStateMessage s) => new
    {
        version = s.Version,
        rev = s.Rev,
        state = BgmStateProtocol.StateName(s.State),
        audioId = SongIdentity.ShortHex(s.AudioId, 8),
        soundId = SongIdentity.ShortHex(s.SoundId, 8),
        ext = s.Ext,
        byteSize = s.ByteSize,
        soundBytes = s.SoundBytes,
        title = s.Title,
        durationFrames = s.DurationFrames,
        sampleRate = s.SampleRate,
        speed = s.Speed,
        keySemitones = s.KeySemitones,
        vocalCorrection = new
        {
            amount = s.VcAmount,
            fundamental = s.VcFundamental,
            core = s.VcCore,
            presence = s.VcPresence,
            side = s.VcSide
        },
        songChannels = s.SongChannels,
        programChannels = s.ProgramChannels,
        sendChannels = s.SendChannels,
        segStart = s.SegStart,
        followAllowed = s.FollowAllowed,
        offerTransfer = s.OfferTransfer,
        voiceLag = s.VoiceLagFrames != null || s.VoiceLagBasis != null
            ? new
            {
                frames = s.VoiceLagFrames,
                milliseconds = s.VoiceLagFrames is { } vagFrames && s.SampleRate is { } vagRate && vagRate > 0
                    ? Math.Round(vagFrames * 1000.0 / vagRate, 2)
                    : (double?)null,
                basis = SyncPremisePolicy.BasisName(s.VoiceLagBasis),
                authority = BgmStateProtocol.TryGetDeclaredVoiceLagMs(s, out _)
            }
            : null,
        build = s.BuildRev is { } bd
            ? new
            {
                value = bd,
                family = bd & 0xFFu,
                major = bd >> 4,
                revision = bd & 0xFu,
                chainStart = s.BuildChainStart,
                lap = s.BuildLap,
                input = BgmStateProtocol.BuildInputName(s.BuildInput)
            }
            : null
    };

    /// <summary>
    /// Reads the static voice-lag status and the session settings. milliseconds is given only when
    /// the lag is published and LagMs ≥ 0. An unpublished status passes null to BasisName and
    /// reports a null authority. micOwned is taken from speakerListening.
    /// </summary>
    private static object DescribeLocalVoiceLag()
    {
        var s = BgmFollowService.GetVoiceLagStatus();
        var settings = AppSetting.Instance.sessionSetting;
        return new
        {
            published = s.Published,
            milliseconds = s.Published && s.LagMs >= 0 ? (int?)s.LagMs : null,
            basis = SyncPremisePolicy.BasisName(s.Published ? s.Basis : (byte?)null),
            authority = s.Published ? SyncPremisePolicy.ReasonName(s.Premise) : null,
            micOwned = settings.speakerListening,
            variableChangesThisSession = s.Changes
        };
    }

    /// <summary>
    /// Maps None to null so that "no reason" shows as absent instead of as a name.
    /// </summary>
    private static string? FollowReasonOrNull(BgmFollowReason reason)
        => reason == BgmFollowReason.None ? null : BgmFollowRequestProtocol.ReasonName((byte)reason);

    /// <summary>
    /// Combines the service's local status and counters, the grants passed in, the native
    /// voice-only transmit status and the native UDP send statistics into one object. Sub-objects
    /// whose source is missing stay null.
    /// </summary>
    private static object DescribeLocalFollow(BgmFollowService service, RabbitHoleClient? client,
        List<BgmFollowGrantInfo> grants)
    {
        var status = service.GetFollowLocalStatus();
        var conditions = status.Conditions;
        var counters = service.GetFollowCounters();
        var mixPeers = 0;
        var voiceOnlyPeers = 0;
        // Every grant that is not VoiceOnly counts as mix, so voiceOnly plus mix always equals
        // grants.Count. heldVoiceOnly, by contrast, comes separately from the service status.
        var grantsOut = new List<object>(grants.Count);
        foreach (var g in grants)
        {
            if (g.State == BgmFollowGrantState.VoiceOnly) voiceOnlyPeers++;
            else mixPeers++;
            grantsOut.Add(DescribeFollowGrant(g));
        }

        var asio = AsioManager.InstanceOrNull;
        object? native = null;
        // Reported only when ASIO exists and the status read succeeds. The integer flags become
        // booleans by comparing them with zero.
        if (asio != null && asio.TryGetNativeTxVoiceOnlyStatus(out var tvo))
        {
            native = new
            {
                enabled = tvo.Enabled != 0,
                available = tvo.Available != 0,
                producing = tvo.Producing != 0,
                warmupRemainingFrames = tvo.WarmupRemainingFrames,
                voiceBlocks = tvo.VoiceBlocks,
                missingBlocks = tvo.MissingBlocks,
                suppressedCallbacks = tvo.SuppressedCallbacks,
                masterStarts = tvo.MasterStarts
            };
        }

        // Null when there is no ASIO instance, and in that case the udp section below is null.
        var udp = asio?.GetNativeUdpSendStats();
        // senderCanServe is true exactly when SenderBlocker is None. routes is null when no client
        // is passed in.
        return new
        {
            acceptFollow = conditions.AcceptFollow,
            nativeUdpSend = conditions.NativeUdpSend,
            pathBlock = FollowReasonOrNull(conditions.PathBlock),
            pathBlockPending = FollowReasonOrNull(status.PathBlockPending),
            senderCanServe = conditions.SenderBlocker == BgmFollowReason.None,
            senderBlocker = FollowReasonOrNull(conditions.SenderBlocker),
            peers = new { voiceOnly = voiceOnlyPeers, mix = mixPeers, total = grants.Count, heldVoiceOnly = status.VoiceOnlyPeers },
            grants = grantsOut,
            routes = client == null
                ? null
                : new { expected = client.NativeTxVoiceOnlyRoutes, committed = client.NativeTxVoiceOnlyEnabled, setFailures = client.NativeTxVoiceOnlySetFailures },
            native,
            udp = udp is { } u
                ? new
                {
                    voiceOnlyPacketsEncoded = u.VoiceOnlyPacketsEncoded,
                    voiceOnlySends = u.VoiceOnlySends,
                    voiceOnlyFecAttached = u.VoiceOnlyFecAttached,
                    kindSwitchFecOmitted = u.KindSwitchFecOmitted,
                    voiceOnlyFallbackSends = u.VoiceOnlyFallbackSends,
                    voiceOnlyGateMixSends = u.VoiceOnlyGateMixSends,
                    voiceOnlyExpiredSends = u.VoiceOnlyExpiredSends,
                    plannedRoutes = u.VoiceOnlyRoutes,
                    liveRoutes = u.VoiceOnlyLiveRoutes,
                    readyGateRoutes = u.ReadyGateRoutes
                }
                : null,
            inboundProtocol = new
            {
                requestsReceived = counters.RequestsReceived,
                repliesSent = counters.RepliesSent,
                duplicates = counters.Duplicates,
                stale = counters.Stale,
                repliesReceived = counters.RepliesReceived,
                requestsSent = counters.RequestsSent,
                repliesUnmatched = counters.RepliesUnmatched,
                unsentNoCapability = counters.UnsentNoCapability,
                decodeErrors = counters.DecodeErrors,
                rejected = counters.Rejected,
                inboundDrops = counters.InboundDrops
            }
        };
    }

    /// <summary>
    /// A null input gives a null list, not an empty one. At most 6 entries are described even when
    /// Count reports more, so a count of 9 yields 6 objects.
    /// </summary>
    private static List<object>? DescribeReadyBuilds(byte[]? builds)
    {
        if (builds == null) return null;
        var count = Math.Min(BgmFollowReadyBuilds.Count(builds), 6);
        var list = new List<object>(count);
        for (var i = 0; i < count; i++)
        {
            var entry = BgmFollowReadyBuilds.Get(builds, i);
            list.Add(new
            {
                segStart = entry.AnyStart ? (uint?)null : entry.SegStart,
                baseFrame = entry.BaseFrame,
                rev = entry.Rev,
                anyStart = entry.AnyStart
            });
        }
        return list;
    }

    /// <summary>
    /// Reports whether native playback is currently held back because the ready builds do not cover
    /// its position.
    /// </summary>
    private static object? DescribeReadyGate(byte[]? builds)
    {
        // Stays null unless ASIO exists, the native stamp status can be read and its segment is
        // valid.
        bool? holdingReadyLoad = null;
        var asio = AsioManager.InstanceOrNull;
        if (asio != null && asio.TryGetNativeBgmStampStatus(out var st) &&
            st.SegmentValid != 0)
        {
            // True when the ready builds do not cover the current segment start, rev and offset.
            // The rev is narrowed to a byte before the check.
            holdingReadyLoad = !BgmFollowReadyBuilds.Covers(builds, st.SegStart, (byte)st.Rev, st.Offset);
        }
        return new { builds = DescribeReadyBuilds(builds), holdingReadyLoad };
    }

    /// <summary>
    /// Fields that apply only to voice-only grants are null in the mix state. Negative "ago" values
    /// mean the event never happened and map to null. Reason and result codes of 0 map to null, and
    /// lastRequest is null when the grant has no request.
    /// </summary>
    private static object DescribeFollowGrant(BgmFollowGrantInfo g)
    {
        // Every state other than VoiceOnly is reported as "mix", the same split
        // DescribeLocalFollow uses for its counts.
        var voiceOnly = g.State == BgmFollowGrantState.VoiceOnly;
        return new
        {
            peer = g.Name,
            state = voiceOnly ? "voiceOnly" : "mix",
            remainingMs = voiceOnly ? (long?)g.RemainingMs : null,
            voiceOnlyForMs = voiceOnly ? (long?)g.VoiceOnlyForMs : null,
            lastReason = FollowReasonOrNull(g.LastReason),
            lastReasonAgoMs = g.LastReasonAgoMs >= 0 ? (long?)g.LastReasonAgoMs : null,
            soundId = voiceOnly ? SongIdentity.ShortHex(g.SoundId, 8) : null,
            lastRequest = !g.HasRequest ? null : new
            {
                id = g.LastRequestId,
                kind = BgmFollowRequestProtocol.KindName(g.LastKind),
                agoMs = g.LastRequestAgoMs,
                rev = g.LastRev,
                result = g.LastReplyResult == 0 ? null : BgmFollowRequestProtocol.ResultName(g.LastReplyResult),
                replyReason = g.LastReplyReason == 0 ? null : BgmFollowRequestProtocol.ReasonName(g.LastReplyReason)
            },
            lastUnableReason = g.LastUnableReason == 0 ? null : BgmFollowRequestProtocol.ReasonName(g.LastUnableReason),
            ready = voiceOnly
                ? new
                {
                    builds = g.ReadyBuilds != null,
                    readyBuilds = DescribeReadyBuilds(g.ReadyBuilds),
                    agoMs = g.ReadyAgoMs >= 0 ? (long?)g.ReadyAgoMs : null
                }
                : null,
            counters = new
            {
                received = g.Received,
                starts = g.Starts,
                continues = g.Continues,
                stops = g.Stops,
                unables = g.Unables,
                grants = g.Grants,
                extensions = g.Extensions,
                declines = g.Declines,
                expirations = g.Expirations,
                revocations = g.Revocations,
                duplicates = g.Duplicates,
                stale = g.Stale,
                readyUpdates = g.ReadyUpdates,
                readyMalformed = g.ReadyMalformed
            }
        };
    }

    /// <summary>
    /// Describes the requesting side of a follow exchange: its phase, the last request sent, the
    /// last reply, the ready-build handshake and the counters.
    /// </summary>
    private static object DescribeFollowRequester(BgmFollowRequesterInfo r)
    {
        // Any phase not listed, including future values, is reported as "idle".
        var phase = r.Phase switch
        {
            BgmFollowRequesterPhase.Starting => "starting",
            BgmFollowRequesterPhase.Continuing => "continuing",
            BgmFollowRequesterPhase.Stopping => "stopping",
            _ => "idle"
        };
        // lastReply is null when no reply has arrived. ready is null only when both ReadyBuilds
        // and ReadySent are null. acked is filled only when an acknowledgement exists.
        return new
        {
            phase,
            autoContinue = r.AutoContinue,
            outcome = r.Outcome,
            soundId = SongIdentity.ShortHex(r.SoundId, 8),
            rev = r.Rev,
            lastSent = !r.HasSent ? null : new
            {
                id = r.LastRequestId,
                kind = BgmFollowRequestProtocol.KindName(r.LastKind),
                agoMs = r.LastSentAgoMs
            },
            phaseAgeMs = r.PhaseAgeMs,
            lastReply = r.LastReply == null ? null : new
            {
                id = r.LastReply.RequestId,
                kind = BgmFollowRequestProtocol.KindName(r.LastReply.RequestKind),
                result = BgmFollowRequestProtocol.ResultName(r.LastReply.Result),
                reason = r.LastReply.Reason == 0 ? null : BgmFollowRequestProtocol.ReasonName(r.LastReply.Reason),
                grantMs = r.LastReply.GrantMs,
                rev = r.LastReply.Rev,
                agoMs = r.LastReplyAgoMs
            },
            ready = r.ReadyBuilds == null && r.ReadySent == null ? null : new
            {
                builds = DescribeReadyBuilds(r.ReadyBuilds),
                ackBuilds = DescribeReadyBuilds(r.ReadySent),
                pendingSend = r.ReadyPending,
                sendAgoMs = r.ReadySentAgoMs >= 0 ? (long?)r.ReadySentAgoMs : null,
                acked = r.HasReadyAck ? DescribeReadyBuilds(r.ReadyAcked) : null,
                ackedAgoMs = r.ReadyAckedAgoMs >= 0 ? (long?)r.ReadyAckedAgoMs : null,
                heldCandidates = r.ReadyHeldCandidates,
                logLost = r.ReadyLogLost
            },
            counters = new
            {
                sent = r.Sent,
                resends = r.Resends,
                repliesMatched = r.RepliesMatched,
                repliesIgnored = r.RepliesIgnored,
                gaveUp = r.GaveUp,
                readyChanges = r.ReadyChanges,
                immediateSends = r.ImmediateSends,
                readyAcks = r.ReadyAcks
            }
        };
    }
}
