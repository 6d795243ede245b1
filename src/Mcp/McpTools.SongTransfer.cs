/*
 * Exposes RTMP and song-transfer diagnostics as tool handlers that return anonymous objects for
 * JSON output. RtmpTest works only on a test instance: it edits the shared AppSetting.Instance
 * RTMP settings, can restart the broadcast through AudioEngine.Instance, and ends by returning the
 * snapshot built by RtmpStatusObject. RegisterSongTransferTools pairs three tool definitions with
 * their handlers. GetSongTransferStatus reads SessionManager.Instance.Client and
 * SongTransferService.Running and always reports client counters, packet-loss injection and
 * per-member transfer data. Sender, receiver, inbound, store and rate sections are added only when
 * an endpoint exists, with RateJson supplying the rate section.
 */
using System.Text.Json;
using PribeZa.NativeBridge;
using MessagePack;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;

namespace PribeZa.Mcp;

public static partial class McpTools
{
    /// <summary>
    /// Dispatches on the lower-cased "action" argument. The test-instance check runs before
    /// anything is read, so a normal instance gets an ArgumentException for every action, including
    /// status. Configure, publish and reopen hand their work to RunOnUi with the same 5000 value.
    /// Status calls RtmpStatusObject directly. Every accepted action returns a status object, so
    /// the caller sees the resulting state without a second call.
    /// </summary>
    private static object RtmpTest(JsonElement args)
    {
        // 試験インスタンス (--test-instance) だけの診断用フック。入力の検査は
        // 設定画面と同じ規則を RtmpDestinationPolicy で共用する。
        if (!StartupOptions.IsTestInstance)
            throw new ArgumentException("rtmp_test is restricted to --test-instance.");
        // A missing or null action falls back to "status", and casing is ignored, so "Configure"
        // and "configure" both select the configure branch.
        var action = (TryGetString(args, "action") ?? "status").ToLowerInvariant();
        switch (action)
        {
            case "configure":
                // Only the arguments that are present change the settings; absent ones keep their
                // saved values. The order of steps matters: service comes first, so its default
                // URL and its cleared blackVideo can still be overridden by an explicit url or
                // blackVideo later in the same call. Save runs once, after every field has been
                // applied.
                return RunOnUi(() =>
                {
                    var setting = AppSetting.Instance;
                    var rtmp = setting.broadcastAudioSetting.Rtmp;
                    var service = TryGetString(args, "service");
                    if (service is not null)
                    {
                        // The stored service is the normalized form, and that form is also what
                        // the default-URL lookup below receives when no url is given.
                        rtmp.service = RtmpDestinationPolicy.NormalizeService(service);
                        rtmp.blackVideo = null; // サービスごとの映像有無を再判定させる
                    }
                    var url = TryGetString(args, "url");
                    if (url is not null)
                    {
                        // A URL that TryParseUrl rejects throws with the policy's own message.
                        // That happens before setting.Save, so Save is not reached in this call.
                        // The parsed result is discarded; only the pass or fail matters here.
                        if (!RtmpDestinationPolicy.TryParseUrl(url, out _, out var urlError))
                            throw new ArgumentException(urlError);
                        // Validation ran on the raw string, but the trimmed string is what gets
                        // stored, so leading and trailing spaces never reach the settings.
                        rtmp.url = url.Trim();
                    }
                    else if (service is not null)
                    {
                        // Reached only when a service was given without a url. Switching service
                        // then resets the URL to that service's default rather than keeping the
                        // previous service's address.
                        rtmp.url = RtmpDestinationPolicy.DefaultUrl(rtmp.service);
                    }
                    var aac = TryGetInt(args, "aacBitrate");
                    if (aac is not null)
                        rtmp.aacBitrate = RtmpDestinationPolicy.NormalizeAacBitrate(aac.Value);
                    var blackVideo = TryGetBool(args, "blackVideo");
                    // This runs after the service block. An explicit blackVideo therefore replaces
                    // the null that a service change wrote, while an absent blackVideo leaves that
                    // null in place.
                    if (blackVideo is not null) rtmp.blackVideo = blackVideo.Value;
                    var autoPublish = TryGetBool(args, "autoPublish");
                    if (autoPublish is not null) rtmp.autoPublish = autoPublish.Value;
                    var key = TryGetString(args, "key");
                    if (key is not null)
                    {
                        // An empty key skips ValidateKey but is still passed to SaveDefault. A
                        // non-empty key that ValidateKey rejects throws before the key file is
                        // touched.
                        if (key.Length > 0)
                        {
                            var keyError = RtmpDestinationPolicy.ValidateKey(key);
                            if (keyError is not null) throw new ArgumentException(keyError);
                        }
                        // The key is written to its own file through RtmpKeyFile, not into
                        // AppSetting. A failed write throws InvalidOperationException, and
                        // setting.Save is not reached.
                        if (!RtmpKeyFile.SaveDefault(key))
                            throw new InvalidOperationException("rtmp-key.dat を書けません");
                    }
                    var useRtmp = TryGetBool(args, "useRtmp");
                    if (useRtmp is not null)
                    {
                        // True selects the "RTMP" backend and also sets wasapiSetting.enabled,
                        // because the restart step below only starts a broadcast when that flag is
                        // on. False selects "WASAPI" and leaves enabled as it was.
                        setting.broadcastAudioSetting.backend = useRtmp.Value ? "RTMP" : "WASAPI";
                        if (useRtmp.Value) setting.wasapiSetting.enabled = true;
                    }
                    setting.Save();
                    // Restart defaults to true. It only acts when the main window's current page
                    // is LSSS_Room. The broadcast is always stopped first and is started again
                    // only if wasapiSetting.enabled is set, so new settings take effect without
                    // leaving the app.
                    var restart = TryGetBool(args, "restart") ?? true;
                    if (restart && App.MainWindow?.CurrentPage is LSSS_Room)
                    {
                        AudioEngine.Instance.StopBroadcast();
                        if (setting.wasapiSetting.enabled)
                            AudioEngine.Instance.StartBroadcast(false);
                    }
                    return RtmpStatusObject();
                }, 5000);
            case "publish":
                {
                    // "on" has no default. Omitting it throws, so a publish call never guesses a
                    // direction.
                    var on = TryGetBool(args, "on")
                        ?? throw new ArgumentException("on is required.");
                    // For on=true, accepted mirrors RequestRtmpPublish with the Manual initiator,
                    // and a refusal adds a fixed reason string. For on=false, no engine method is
                    // called: accepted is true and only the current status is returned.
                    return RunOnUi(() => on
                        ? (AudioEngine.Instance.RequestRtmpPublish(RtmpPublishInitiator.Manual)
                            ? (object)new { accepted = true, status = RtmpStatusObject() }
                            : new { accepted = false, reason = "RTMP broadcast is not running or not ready.",
                                    status = RtmpStatusObject() })
                        : (object)new { accepted = true, status = RtmpStatusObject() }, 5000);
                }
            case "reopen":
                return RunOnUi(() => (object)new
                {
                    // Accepted is the boolean returned by the engine's test recovery request,
                    // which receives a fixed label string. The status is read right after that
                    // request in the same RunOnUi call.
                    accepted = AudioEngine.Instance.RequestRtmpBroadcastRecoveryForTest(
                        "試験 (MCP rtmp_test reopen)"),
                    status = RtmpStatusObject()
                }, 5000);
            case "status":
                // Status is the only action that does not go through RunOnUi.
                return RtmpStatusObject();
            default:
                // Any other action string ends here. The message lists the four accepted values.
                throw new ArgumentException("action must be configure | publish | reopen | status.");
        }
    }

    /// <summary>
    /// Builds one snapshot from three places: the saved config (RtmpConfigSummary), the engine's
    /// broadcast fields, and the per-call GetRtmpStatus result. State and error codes are turned
    /// into names through RtmpDestinationPolicy, and the server message passes through MaskSecrets
    /// before it is returned. The three reopen fields come from the engine's counters for the test
    /// recovery hook.
    /// </summary>
    private static object RtmpStatusObject()
    {
        var engine = AudioEngine.Instance;
        var status = engine.GetRtmpStatus();
        return new
        {
            config = RtmpConfigSummary(),
            broadcastState = engine.BroadcastState.ToString(),
            broadcastError = engine.BroadcastLastError,
            broadcastBackend = engine.BroadcastBackendDisplay,
            state = RtmpDestinationPolicy.StateName(status.State),
            lastError = RtmpDestinationPolicy.ErrorName(status.LastError),
            server = RtmpDestinationPolicy.MaskSecrets(status.ServerMessage),
            serverHost = status.ServerHost,
            publishingMs = status.PublishingMs,
            nextRetryMs = status.NextRetryMs,
            connectAttempts = status.ConnectAttempts,
            publishCount = status.PublishCount,
            reconnects = status.Reconnects,
            queueDropEvents = status.QueueDropEvents,
            queueDropFrames = status.QueueDropFrames,
            clockResyncs = status.ClockResyncs,
            queueDepthMs = status.QueueDepthMs,
            aacBitrate = status.AacBitrate,
            blackVideo = status.BlackVideo,
            // 試験回復フックの実績
            reopenCount = engine.RtmpBroadcastReopenCount,
            reopenFailureCount = engine.RtmpBroadcastReopenFailureCount,
            lastRecovery = engine.RtmpBroadcastLastRecovery,
        };
    }

    // -----------------------------------------------------------
    // 楽曲転送 F2c (design §13.1)
    // -----------------------------------------------------------

    private static void RegisterSongTransferTools(ToolTable t)
    {
        // The status tool is registered with false as its third argument. The debug and
        // packet-loss hooks are registered with true, and their descriptions say they require
        // allowMutations. The status tool's handler ignores its arguments.
        t.Add(SongTransferStatusToolDefinition(), _ => GetSongTransferStatus(), false);
        t.Add(SongTransferDebugToolDefinition(), args => SongTransferDebug(args), true);
        t.Add(SimulatePacketLossToolDefinition(), args => SimulatePacketLoss(args), true);
    }

    /// <summary>
    /// Defines a tool that takes no arguments: the input schema is an object with an empty
    /// properties set. The description lists the sections that GetSongTransferStatus returns.
    /// </summary>
    private static object SongTransferStatusToolDefinition()
    {
        return new
        {
            name = "get_song_transfer_status",
            description =
                "Song transfer F2c (Doc/bgm_follow_f2c_transfer_design_2026-10.md §13.1): whether the transfer endpoint runs (capability 0x08 is advertised only while it runs), per-member transfer peer (supportsTransfer, send target kind none/undecided/v4/v6, OFFERs seen), sender (enabled, offers, active/closed transfers with pieces/retransmits/noTarget/undecided/srtt), receiver (wants with state/progress/error), inbound counters, RabbitHoleClient counters ('f' sent bytes v4/v6, send failures, blackholed, 'f' dispatched/dropped, C# send volume, native receive 'f' counts, receive-time clock), rate control (F2c-3: per lane rate/effective/srtt/baseRtt/qd/qd p95/loss/guards per kind/pauses; global mode, capacity estimate C-hat, audio and transfer wire rate, caps, guard counts, tx thread window max gap/sendto and the normal gap), packet-loss injection state, and the store (key state, room, entries with short audio id/ext/size/retention/state/pins). F2c-4: per transfer percent, sender queuePos and concurrent, rate summary (qd p95, guards, pauses, loss cuts; taken before the lane is released), sender.offerRecipients/donePeers/withdrawing/driver (auto = BgmFollowService offer driver, debug = song_transfer_debug offer)/summary (peers, remaining bytes, wav). Song names, paths and keys are never included.",
            inputSchema = new { type = "object", properties = new { } },
        };
    }

    /// <summary>
    /// Only action is required and limited to its enum. Every other property applies to particular
    /// actions. The ranges and defaults given here, such as kbps 64..12000 or targetMs 1..50,
    /// appear only in description text and are not schema constraints.
    /// </summary>
    private static object SongTransferDebugToolDefinition()
    {
        return new
        {
            name = "song_transfer_debug",
            description =
                "Test hook for song transfer F2c-2b/F2c-3 (§12.4), restricted to --test-instance. Requires allowMutations. action=offer: act as the sender R; compute the song id of 'path' (on this PC), enable sending and OFFER it in 'slot' (current/next) to every member (or only 'peer'). stop_offer: withdraw all offers (in-flight transfers are cancelled setting-off). want: act as the receiver X; request the song that member 'peer' OFFERs in 'slot' (peer must advertise 0x08 and have sent an OFFER). unwant: cancel my requests (only to 'peer' if given). clear_store: delete session songs in the store now. rate: change the rate control for this run: 'mode' auto (adaptive only where receive times are socket-level, the default) / fixed / adaptive, 'kbps' the fixed rate (also switches to fixed when mode is omitted), 'capKbps' per-peer cap, 'totalKbps' total cap, 'targetMs' queue-delay target T. rx_clock: 'useRxQpc'=false stamps 'f' arrivals when C# reads the native ring instead of the native recvfrom time (to compare qd p95 with and without rxQpc). settings (F2c-4): override bgmFollowSetting.offerCurrentSong ('offer') and receiveOfferedSong ('receive') for this run only (not saved; 'reset'=true clears every override). followEnabled / acceptFollow are not touched. Test-instance-only hooks (§24.14): 'room' = private/unlisted/public treats an old-server room (join_room) as a cloud room with that visibility for the sender's offer decision (none clears; ignored in cloud rooms; the receiver's ask has no room term and follows R's offerTransfer), 'rightsDialog'=true shows the rights dialog when the settings page's offer switch is turned on (normally skipped on a test instance; refused unless the instance runs with a separate --config-dir, because the confirmation is saved to the settings file). Without a separate --config-dir the settings page hides the receive/offer switches (separateSettingDir / settingSwitchesShown in the result). While a debug offer is active the automatic offer driver backs off. Note: unwant also stops a production follow request for the same song (the follow service drops it and asks again on its next tick). Watch progress with get_song_transfer_status and get_bgm_follow_status (local.offer, peers[].follow.receiver.transfer).",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    action = new
                    {
                        type = "string",
                        @enum = new[]
                            { "offer", "stop_offer", "want", "unwant", "clear_store", "rate", "rx_clock", "settings" },
                    },
                    path = new { type = "string", description = "offer: song file on this PC (wav/mp3/flac/m4a/wma)." },
                    slot = new
                    {
                        type = "string",
                        @enum = new[] { "current", "next" },
                        description = "offer / want. Default current.",
                    },
                    peer = new
                    {
                        type = "string",
                        description =
                            "Member name. want: the sender (required). offer: only this recipient. unwant: only this sender.",
                    },
                    mode = new
                    {
                        type = "string",
                        @enum = new[] { "auto", "fixed", "adaptive" },
                        description = "rate: rate-control mode.",
                    },
                    kbps = new { type = "number", description = "rate: fixed rate 64..12000." },
                    capKbps = new
                    {
                        type = "number",
                        description = "rate: per-peer cap (wire) 128..24000. Default 3000.",
                    },
                    totalKbps = new
                    {
                        type = "number",
                        description = "rate: total cap (wire) 128..48000. Default 6000.",
                    },
                    targetMs = new
                    {
                        type = "number", description = "rate: queue-delay target T 1..50. Default 5.",
                    },
                    useRxQpc = new
                    {
                        type = "boolean",
                        description = "rx_clock: true (default) uses the native receive time.",
                    },
                    offerCurrentSong = new
                    {
                        type = "boolean",
                        description = "settings: offerCurrentSong for this run (omit = unchanged).",
                    },
                    receiveOfferedSong = new
                    {
                        type = "boolean",
                        description = "settings: receiveOfferedSong for this run (omit = unchanged).",
                    },
                    reset = new
                    {
                        type = "boolean",
                        description = "settings: drop every override (back to the saved settings), then apply the others given.",
                    },
                    room = new
                    {
                        type = "string",
                        @enum = new[] { "private", "unlisted", "public", "none" },
                        description =
                            "settings: test instance only. Treat an old-server room as a cloud room with this visibility when deciding R's offer (none = off).",
                    },
                    rightsDialog = new
                    {
                        type = "boolean",
                        description =
                            "settings: test instance with a separate --config-dir only. Show the rights dialog when the offer switch is turned on.",
                    },
                },
                required = new[] { "action" },
            },
        };
    }

    /// <summary>
    /// The schema has no required list, so every argument is optional. The defaults in the
    /// descriptions (kind f, 5 percent, 30 seconds, seed 1) are stated as text only, not enforced
    /// by the schema.
    /// </summary>
    private static object SimulatePacketLossToolDefinition()
    {
        return new
        {
            name = "simulate_packet_loss",
            description =
                "Test hook for song transfer F2c-3 (§12.4), restricted to --test-instance. Requires allowMutations. Drops received datagrams with a two-state (Gilbert) model: 'lossPercent' long-run loss, 'burst' mean consecutive losses (<= 1/(1-loss) means independent), 'seconds' duration (0 cancels), 'seed' (same seed, same pattern). 'kind' f = song-transfer datagrams (dropped at the head of the C# receive dispatch, before the liveness record), a = audio 'a' / 'l''a' (dropped by the native receiver before audio parsing; on the managed receive path, at the C# dispatch head), both. 'peer' limits it to one member (all of its source addresses, up to 4). Watch with get_song_transfer_status (packetLoss) and get_local_diagnostics (recv.testDroppedAudio).",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    kind = new { type = "string", @enum = new[] { "f", "a", "both" }, description = "Default f." },
                    lossPercent = new { type = "number", description = "0..100. Default 5." },
                    burst = new
                    {
                        type = "number",
                        description = "Mean consecutive losses. Default 1 (independent).",
                    },
                    seconds = new { type = "number", description = "0..600. 0 cancels. Default 30." },
                    seed = new { type = "number", description = "Default 1." },
                    peer = new { type = "string", description = "Only this member (default: everyone)." },
                },
            },
        };
    }

    /// <summary>
    /// The client, packetLoss and members sections are built before the endpoint check, so they
    /// appear even when the transfer endpoint has not started. After that check the method either
    /// returns a reduced object or goes on to read the endpoint's sender, receiver, inbound
    /// counters, store and rate controller. Debug wants carry only short ids and Peer.Key, not song
    /// names.
    /// </summary>
    private static object GetSongTransferStatus()
    {
        var client = SessionManager.Instance.Client;
        var endpoint = SongTransferService.Running;
        // One TickCount64 value is shared by every member's TryGetTransferTarget call in the loop
        // below.
        var now = Environment.TickCount64;

        var counters = client.GetSongTransferCounters();
        var nativeStats = client.GetNativeRecvStats();
        // transferBound is true only when the client's SongTransfer is the same object as the
        // running endpoint's Endpoint. If either is null, or they are different instances, it is
        // false. The native 'f' counters are null when GetNativeRecvStats returns null. The ulong
        // values are capped at long.MaxValue before the cast, so a huge count is reported at that
        // cap and never wraps to a negative number.
        object client2 = new
        {
            dualModeSocket = client.IsDualModeSocket,
            transferBound = client.SongTransfer != null && endpoint != null
                && ReferenceEquals(client.SongTransfer, endpoint.Endpoint),
            bytesSentV4 = counters.BytesSentV4,
            bytesSentV6 = counters.BytesSentV6,
            datagramsSentV4 = counters.DatagramsSentV4,
            datagramsSentV6 = counters.DatagramsSentV6,
            sendFailures = counters.SendFailures,
            // 最後の送信失敗のエラーコード
            lastSendError = counters.LastSendError,
            noTarget = counters.NoTarget,
            undecided = counters.Undecided,
            blackholed = counters.Blackholed,
            staleClient = counters.StaleClient,
            // C# 受信ループで songTransfer に渡した 'f' (破棄を含む)
            recvDispatched = counters.RecvDispatched,
            recvDropped = counters.RecvDropped,
            transferRxClock = client.TransferRxClockName,
            receiveTimeAtSocket = client.TransferReceiveTimeAtSocket,
            managedBytesSent = counters.ManagedBytesSent,
            managedDatagramsSent = counters.ManagedDatagramsSent,
            managedDatagramsSentV6 = counters.ManagedDatagramsSentV6,
            nativeTxMirrorWrites = counters.NativeTxMirrorWrites,
            // Native receiver counters for kind 'f' (null when not running)
            nativeTransferPackets = nativeStats == null ? (long?)null
                : (long)Math.Min(nativeStats.Value.TransferPackets, (ulong)long.MaxValue),
            nativeTransferRingDropped = nativeStats == null ? (long?)null
                : (long)Math.Min(nativeStats.Value.TransferRingDropped, (ulong)long.MaxValue),
        };

        // The tuple is mapped by position, Item1 through Item16, so its field order must match
        // this list. The loss fraction is scaled to a percentage, so 0.05 is reported as 5.0.
        var loss = client.PacketLossTestStatus();
        var packetLoss = new
        {
            active = loss.Item1,
            remainingMs = loss.Item2,
            kind = loss.Item3,
            transfer = loss.Item4,
            audio = loss.Item5,
            peerLimited = loss.Item6,
            lossPercent = loss.Item7 * 100.0,
            burst = loss.Item8,
            seed = loss.Item9,
            transferSeen = loss.Item10,
            transferDropped = loss.Item11,
            audioSeen = loss.Item12,
            audioDropped = loss.Item13,
            managedAudioDropped = loss.Item14,
            lossEvents = loss.Item15,
            peerAddresses = loss.Item16,
        };

        var members = new List<object>();
        foreach (var info in client.GetConnections())
        {
            // The local user's own entry is skipped, so members lists only remote peers.
            if (info.IsMe) continue;
            var peer = info.TransferPeer;
            var target = info.TryGetTransferTarget(now, client.IsDualModeSocket, out _);
            // offers stays null unless at least one offer is found. A peer with no offers is
            // therefore reported as null, not as an empty list.
            List<object>? offers = null;
            if (peer != null && endpoint != null)
            {
                // Both slots are checked, so a peer can report up to two offers, one for Current
                // and one for Next.
                foreach (var slot in new[] { SongTransferSlot.Current, SongTransferSlot.Next })
                {
                    // Offers are looked up only when both the peer's TransferPeer and the running
                    // endpoint exist. The audio id is shortened with ShortHex(8) before it is
                    // returned.
                    if (endpoint.Endpoint.Receiver.TryGetOffer(peer, slot, out var offer))
                    {
                        (offers ??= new List<object>()).Add(new
                        {
                            slot = SlotWire(slot),
                            audioId = offer.AudioId.ShortHex(8),
                            ext = offer.Ext,
                            byteSize = offer.ByteSize,
                            retention = offer.Retention,
                        });
                    }
                }
            }
            // supportsTransfer is false when there is no transfer peer. sendTarget is the target
            // enum's name in lower case.
            members.Add(new
            {
                member = info.UserName,
                transferPeer = peer != null,
                peerCapabilitiesKnown = info.PeerCapabilitiesKnown,
                supportsTransfer = peer?.SupportsTransfer == true,
                sendTarget = target.ToString().ToLowerInvariant(),
                route = info.ActiveRouteName,
                offers,
            });
        }

        // With no running service, the result drops the rate, sender, receiver, inbound and store
        // sections and adds a note instead.
        if (endpoint == null)
        {
            // ProbeCapabilities is formatted as two lower-case hex digits, so a value of 8 is
            // shown as "0x08".
            return new
            {
                running = false,
                note = "Not started yet (starts when the room page opens). Capability 0x08 is not advertised.",
                local = $"0x{SongTransferService.ProbeCapabilities:x2}",
                client = client2,
                packetLoss,
                members,
            };
        }

        var ep = endpoint.Endpoint;
        var sendStatuses = new List<SongTransferSendStatus>();
        var finishedSends = new List<SongTransferSendStatus>();
        // The sender fills two lists: sendStatuses for transfers still open and finishedSends for
        // closed ones. Both are turned into rows by SendRows further down.
        ep.Sender.GetStatus(sendStatuses, finishedSends);
        var offerList = new List<(SongTransferSlot Slot, string AudioId, string Ext, long ByteSize)>();
        ep.Sender.GetOffers(offerList);
        // The counter tuple is deconstructed by position, so these names must follow the order of
        // Sender.Counters.
        var (sendStarted, sendCompleted, sendCancelled, sendFailed, sendPieces, sendRetransmits) =
            ep.Sender.Counters;
        var recvList = new List<SongTransferReceiveStatus>();
        var doneList = new List<SongTransferReceiveStatus>();
        ep.Receiver.GetStatus(recvList, doneList);
        // The receiver's counters come in a different order (completed, failed, cancelled) from
        // the sender's (completed, cancelled, failed), so each deconstruction follows its own
        // source.
        var (recvStarted, recvCompleted, recvFailed, recvCancelled, recvPieces) = ep.Receiver.Counters;
        var inbound = ep.InboundCounters;
        // The store is read once into a snapshot, and both the entry rows and the store section
        // come from that one snapshot.
        var store = endpoint.Store.Snapshot();

        var offersOut = new List<object>();
        foreach (var o in offerList)
            offersOut.Add(new { slot = SlotWire(o.Slot), audioId = o.AudioId, ext = o.Ext, byteSize = o.ByteSize });

        // The offer audience is computed at AudioPacket.NowUs, the same clock that RateJson reads,
        // not the TickCount64 value used for members.
        var (offerRecipients, donePeers, withdrawing) = ep.Sender.GetOfferAudience(AudioPacket.NowUs);
        ep.Sender.GetSendSummary(out var summary);

        var storeEntries = new List<object>();
        foreach (var e in store.Entries)
        {
            // Retention and State are returned as enum names rather than numbers. The audio id
            // uses the entry's own short form, AudioIdShort.
            storeEntries.Add(new
            {
                audioId = e.AudioIdShort,
                ext = e.Ext,
                byteSize = e.ByteSize,
                retention = e.Retention.ToString(),
                room = e.RoomKey,
                state = e.State.ToString(),
                pins = e.Pins,
                writing = e.Writing,
                usableHere = e.UsableHere,
                leftRoomAt = e.LeftRoomAt,
                deleteAt = e.DeleteAt,
                deleteWhenUnpinned = e.DeleteWhenUnpinned,
            });
        }

        // デバッグ要求の状態。曲名は返さない。
        var wantsOut = new List<object>();
        // Each debug want is identified by its sender's Peer.Key and an audio id shortened with
        // ShortHex(8). The error text is passed through as it is.
        foreach (var w in endpoint.DebugWants())
        {
            wantsOut.Add(new
            {
                sender = w.Peer.Key,
                audioId = w.AudioId.ShortHex(8),
                state = w.State.ToString(),
                piecesReceived = w.PiecesReceived,
                pieceCount = w.PieceCount,
                error = w.Error,
            });
        }

        // Running comes from IsShutDown, so an endpoint can exist and still report running false.
        // Driver is "debug" while a debug offer is active and "auto" otherwise. The receiver
        // section holds both the receiver's own rows (wants, recent) and the debug wants list
        // (wants2).
        return new
        {
            running = endpoint.IsShutDown == false,
            local = $"0x{SongTransferService.ProbeCapabilities:x2}",
            rate = RateJson(endpoint.Rate),
            client = client2,
            packetLoss,
            members,
            sender = new
            {
                enabled = ep.Sender.Enabled,
                offers = offersOut,
                offerRecipients,
                donePeers,
                withdrawing,
                driver = endpoint.DebugOfferActive ? "debug" : "auto",
                summary = new
                {
                    peers = summary.Peers,
                    sending = summary.Sending,
                    queued = summary.Queued,
                    stalled = summary.Stalled,
                    remainingBytes = summary.RemainingBytes,
                    wav = summary.HasWav,
                    ackedBytesTotal = summary.AckedBytesTotal,
                },
                transfers = SendRows(sendStatuses),
                finished = SendRows(finishedSends),
                laneAllocationBytes = ep.Sender.LaneAllocationBytes,
                eventSerial = ep.Sender.EventSerial,
                started = sendStarted,
                completed = sendCompleted,
                cancelled = sendCancelled,
                failed = sendFailed,
                pieces = sendPieces,
                retransmits = sendRetransmits,
                keepalivesSent = ep.Sender.KeepalivesSent,
            },
            receiver = new
            {
                wants = ReceiveRows(recvList),
                recent = ReceiveRows(doneList),
                audioTrouble = ep.Receiver.AudioTrouble,
                eventSerial = ep.Receiver.EventSerial,
                started = recvStarted,
                completed = recvCompleted,
                failed = recvFailed,
                cancelled = recvCancelled,
                pieces = recvPieces,
                wants2 = wantsOut,
            },
            inbound = new
            {
                datagrams = inbound.Datagrams,
                pieces = inbound.Pieces,
                piecesQueued = inbound.PiecesQueued,
                unsolicited = inbound.Unsolicited,
                outOfRange = inbound.OutOfRange,
                badLength = inbound.BadLength,
                poolEmpty = inbound.PoolEmpty,
                tooLarge = inbound.TooLarge,
                malformed = inbound.Malformed,
                badVersion = inbound.BadVersion,
                unknownKind = inbound.UnknownKind,
                acksQueued = inbound.AcksQueued,
                ackRingFull = inbound.AckRingFull,
                controlQueued = inbound.ControlQueued,
                controlRingFull = inbound.ControlRingFull,
            },
            store = new
            {
                ready = endpoint.StoreReady,
                initError = endpoint.StoreInitError,
                open = store.Open,
                keyState = store.KeyState.ToString(),
                room = store.CurrentRoomKey,
                sessionBytes = store.SessionBytes,
                keepBytes = store.KeepBytes,
                freeSpaceBytes = store.FreeSpaceBytes,
                pendingDeletes = store.PendingDeletes,
                entries = storeEntries,
            },
        };
    }

    /// <summary>楽曲転送の rate 制御の状態 (§13.1 rate)。</summary>
    private static object RateJson(SongTransferRateController rc)
    {
        // Turns a per-guard count array into a map from guard name to count, using each index cast
        // to SongTransferGuard. Writing through the indexer means that two indexes with the same
        // name keep the later count instead of throwing.
        object Guards(long[] counts)
        {
            var ga = new Dictionary<string, long>();
            for (int i = 0; i < counts.Length; i++)
                ga[SongTransferAudioGuard.Name((SongTransferGuard)i)] = counts[i];
            return ga;
        }

        // A single time value is used for every lane, so all lanes in one report are measured
        // against the same moment.
        var now = AudioPacket.NowUs;
        var laneStatuses = new List<SongTransferRateLaneStatus>();
        // GetStatus fills laneStatuses with one entry per lane and returns the controller-wide
        // status used in the outer object.
        var status = rc.GetStatus(laneStatuses, now);
        var lanes = new List<object>();
        foreach (var l in laneStatuses)
        {
            // Bps values are divided by 1000 with integer division, which truncates, so 1999 bps
            // becomes 1 kbps. Us values are divided by 1000.0, which keeps fractions, so 2500
            // becomes 2.5 ms. A negative baseRtt, qd, qdP95 or baselineAge is turned into null.
            // effectiveKbps is null for an inactive lane. Loss fractions are scaled to
            // percentages.
            lanes.Add(new
            {
                lane = l.Lane,
                active = l.Active,
                finished = l.Finished,
                peer = l.Peer,
                slot = SlotWire(l.Slot),
                rateKbps = l.RateBps / 1000,
                mode = l.Fixed ? "fixed" : "adaptive",
                controllerRateKbps = l.ControllerRateBps / 1000,
                effectiveKbps = l.Active ? (long?)(l.EffectiveBps / 1000) : null,
                slowStart = l.SlowStart,
                srttMs = l.SrttUs / 1000.0,
                baseRttMs = l.BaseRttUs < 0 ? (double?)null : l.BaseRttUs / 1000.0,
                qdMs = l.QdUs < 0 ? (double?)null : l.QdUs / 1000.0,
                qdP95Ms = l.QdP95Us < 0 ? (double?)null : l.QdP95Us / 1000.0,
                qdSamples = l.QdSamples,
                lossPercent = l.LossWindow * 100.0,
                lossBaselinePercent = l.LossBaseline * 100.0,
                baselinePieces = l.LossBaselinePieces,
                probes = l.LossProbes,
                probing = l.LossProbing,
                probeHolding = l.ProbeHolding,
                baselineAgeMs = l.LossBaselineAgeMs < 0 ? (long?)null : l.LossBaselineAgeMs,
                baselineStale = l.LossBaselineStale,
                baselineExpiries = l.LossBaselineExpiries,
                staleAcks = l.StaleAcks,
                windowLostPieces = l.LostWindow,
                qdCuts = l.QdCuts,
                lossCuts = l.LossCuts,
                shrinks = l.Shrinks,
                pauses = l.Pauses,
                pausedRemainingMs = l.PausedRemainingMs,
                pauseLevel = l.PauseLevel,
                guards = Guards(l.Guards),
                baseResets = l.BaseResets,
                staleRouteRtts = l.StaleRouteRtts,
                durationMs = l.DurationMs,
            });
        }
        // capacityWireKbps is null when the estimate is zero or negative, and capacityAgeMs is
        // null when it is negative. normalSource is chosen in two steps. When the normal gap does
        // not come from windows, it is "device" if NormalGapUs is positive and "unknown"
        // otherwise. When it does, it is "transferWindows" if TxGuard marks it provisional and
        // "windows" otherwise. NormalHigh values below zero are turned into null.
        return new
        {
            mode = status.Mode.ToString().ToLowerInvariant(),
            adaptiveAllowed = status.AdaptiveAllowed,
            adaptiveActive = status.AdaptiveActive,
            fixedKbps = status.FixedBps / 1000,
            targetMs = status.TargetQdUs / 1000.0,
            perPeerCapWireKbps = status.PerPeerCapWireBps / 1000,
            totalCapWireKbps = status.TotalCapWireBps / 1000,
            audioWireKbps = status.AudioWireBps / 1000,
            transferWireKbps = status.TransferWireBps / 1000,
            uplinkWireKbps = status.UplinkWireBps / 1000,
            capacityWireKbps = status.CapacityWireBps <= 0 ? (long?)null : status.CapacityWireBps / 1000,
            capacitySamples = status.CapacitySamples,
            capacityReason = status.CapacityReason,
            capacityAgeMs = status.CapacityAgeMs < 0 ? (long?)null : status.CapacityAgeMs,
            totalAllowedWireKbps = status.TotalAllowedWireBps / 1000,
            guards = Guards(status.Guards),
            holdRemainingMs = status.HoldRemainingMs,
            receiverAudioTrouble = status.ReceiverAudioTrouble,
            // 送信スレッドの窓診断 (serial 0 = 未計算)
            txWindow = new
            {
                windowSerial = status.WindowSerial,
                maxGapMs = status.WindowMaxGapUs / 1000.0,
                maxSendMs = status.WindowMaxSendUs / 1000.0,
                gaps = status.WindowGaps,
                normalGapMs = status.NormalGapUs / 1000.0,
                normalSource = !status.NormalFromWindows
                    ? (status.NormalGapUs > 0 ? "device" : "unknown")
                    : status.TxGuard.NormalProvisional
                        ? "transferWindows"
                        : "windows",
                baselineWindows = status.BaselineWindows,
                provisionalWindows = status.TxGuard.ProvisionalWindows,
                nominalPeriodMs = status.NominalPeriodUs / 1000.0,
                missedWindows = status.MissedWindows,
                gapThresholdMs = status.TxGuard.GapThresholdUs / 1000.0,
                sendThresholdMs = status.TxGuard.SendThresholdUs / 1000.0,
                normalHighMs = status.TxGuard.NormalHighGapUs < 0
                    ? (double?)null
                    : status.TxGuard.NormalHighGapUs / 1000.0,
                normalHighSendMs = status.TxGuard.NormalHighSendUs < 0
                    ? (double?)null
                    : status.TxGuard.NormalHighSendUs / 1000.0,
                idleWindows = status.TxGuard.IdleWindows,
                idleOverWindows = status.TxGuard.IdleOverWindows,
                activeWindows = status.TxGuard.ActiveWindows,
                activeOverWindows = status.TxGuard.ActiveOverWindows,
                recentOverWindows = status.TxGuard.RecentOverWindows,
                guardFires = new
                {
                    severe = status.TxGuard.SevereFires,
                    burst = status.TxGuard.BurstFires,
                    spread = status.TxGuard.SpreadFires,
                    repeat = status.TxGuard.RepeatFires,
                },
                rearmRemaining = status.TxGuard.RearmRemaining,
            },
            voicePeers = status.VoicePeers,
            samples = status.Samples,
            lanes,
        };
    }
}
