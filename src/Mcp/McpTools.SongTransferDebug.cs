/*
 * Test-only diagnostic tools for song transfer, simulated packet loss and per-stream audio
 * statistics, all answering with anonymous objects for JSON serialization. The song transfer and
 * packet loss handlers refuse to run outside a test instance. They parse loosely typed JSON
 * arguments and check each value's range before applying it to the running SongTransferService or
 * the session client. Transfer status rows are flattened into wire fields with a shared progress
 * helper (PercentOf) and slot naming (SlotWire). The stream tools are registered with their
 * schemas and handlers. Arrival samples are read from native receive records when possible, and
 * otherwise from a managed mixer stream after renewing the managed light-mode lift.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace PribeZa.Mcp;

public static partial class McpTools
{
    // ---- 曲の転送の送受状態（トランスファー向け診断）----

    private static List<object> SendRows(List<SongTransferSendStatus> rows)
    {
        // Builds one anonymous object per send status, in input order. Microsecond times become
        // milliseconds (srtt, rto, queue-delay p95) or seconds (elapsed) by dividing as double, so
        // fractions are kept.
        var r = new List<object>();
        // elapsedS is null until StartUs is set. While EndUs is still 0 it is measured against
        // AudioPacket.NowUs, so repeated queries grow. percent uses PercentOf on acked pieces: 37
        // of 40 gives 37*1000/40 = 925, rounded, divided by 10 = 92.5. A done count above the
        // piece count is capped at 100, and zero pieces gives null. queuePos of 0 or below becomes
        // null. The rate block is null unless Rate.Known, and qdP95Ms is null when no samples
        // exist.
        foreach (var row in rows)
            r.Add(new
            {
                peer = row.Peer,
                transferId = row.TransferId.ToString("x8"),
                audioId = row.AudioIdShort,
                ext = row.Ext,
                byteSize = row.ByteSize,
                slot = SlotWire(row.Slot),
                state = row.State.ToString(),
                outcome = row.Outcome.ToString(),
                reason = row.Reason.ToString(),
                pieces = row.PieceCount,
                ackedThrough = row.AckedThrough,
                piecesSent = row.PiecesSent,
                newPiecesSent = row.NewPiecesSent,
                retransmits = row.Retransmits,
                noTarget = row.NoTarget,
                undecided = row.Undecided,
                sendFailures = row.SendFailures,
                srttMs = row.SrttUs / 1000d,
                rtoMs = row.RtoUs / 1000d,
                lane = row.Lane,
                elapsedS = row.StartUs > 0 ? ((row.EndUs > 0 ? row.EndUs : AudioPacket.NowUs) - row.StartUs) / 1e6 : (double?)null,
                percent = PercentOf(row.AckedThrough, row.PieceCount),
                queuePos = row.QueuePos > 0 ? row.QueuePos : (int?)null,
                concurrent = row.Concurrent,
                rate = row.Rate.Known ? new
                {
                    qdP95Ms = row.Rate.QdSamples > 0 ? row.Rate.QdP95Us / 1000d : (double?)null,
                    guards = row.Rate.Guards,
                    txGuards = row.Rate.TxGuards,
                    peerGuards = row.Rate.PeerGuards,
                    pauses = row.Rate.Pauses,
                    lossCuts = row.Rate.LossCuts,
                    adaptive = row.Rate.Adaptive,
                } : null,
            });
        // A new list on every call; an empty input list gives an empty list.
        return r;
    }

    /// <summary>どこまでもらえたか（ACK した分）の,分母が 0 なら null（「100%」と出さない）。</summary>
    private static double? PercentOf(uint done, uint count)
        => count == 0 ? (double?)null : Math.Round(Math.Min(done, count) * 1000.0 / count) / 10.0;

    /// <summary>
    /// Receiving-side counterpart of SendRows, with the same transferId, slot and elapsed handling.
    /// percent counts received pieces instead of acked ones. queuePos is passed through unchanged,
    /// so 0 shows as 0 rather than null.
    /// </summary>
    private static List<object> ReceiveRows(List<SongTransferReceiveStatus> rows)
    {
        var r = new List<object>();
        foreach (var row in rows)
            r.Add(new
            {
                peer = row.Peer,
                transferId = row.TransferId.ToString("x8"),
                audioId = row.AudioIdShort,
                ext = row.Ext,
                byteSize = row.ByteSize,
                slot = SlotWire(row.Slot),
                state = row.State.ToString(),
                error = row.Error,
                pieces = row.PieceCount,
                piecesReceived = row.PiecesReceived,
                resumed = row.Resumed,
                resumedPieces = row.ResumedPieces,
                queuePos = row.QueuePos,
                percent = PercentOf(row.PiecesReceived, row.PieceCount),
                verifyResult = row.VerifyResult.ToString(),
                elapsedS = row.StartUs > 0 ? ((row.EndUs > 0 ? row.EndUs : AudioPacket.NowUs) - row.StartUs) / 1e6 : (double?)null,
            });
        return r;
    }

    /// <summary>
    /// Any slot other than Current and Next is written as "playlist". The argument parser in
    /// SongTransferDebug accepts only current and next, so playlist can appear in status rows but
    /// cannot be requested.
    /// </summary>
    private static string SlotWire(SongTransferSlot s) => s switch
    {
        SongTransferSlot.Current => "current",
        SongTransferSlot.Next => "next",
        _ => "playlist",
    };

    /// <summary>
    /// Dispatches the song_transfer_debug tool by action name. Each case returns its own result
    /// shape, and every rejected input surfaces as ArgumentException with a readable message.
    /// </summary>
    private static object SongTransferDebug(JsonElement args)
    {
        if (!StartupOptions.IsTestInstance)
            throw new ArgumentException("song_transfer_debug is restricted to --test-instance.");
        // Running is read once; with no service, or one that has shut down, no action is
        // attempted.
        var svc = SongTransferService.Running;
        if (svc == null || svc.IsShutDown)
            throw new ArgumentException("song transfer is not running (open the room page first).");
        // A missing action becomes the empty string, which matches no case and reaches the default
        // error. Trimming and lowercasing let " Offer " through.
        var action = (TryGetString(args, "action") ?? "").Trim().ToLowerInvariant();
        // The slot is parsed for every action before dispatch. An invalid slot such as "playlist"
        // therefore rejects even stop_offer or clear_store, which never use it. A missing slot
        // means current.
        var slotStr = (TryGetString(args, "slot") ?? "current").Trim().ToLowerInvariant();
        SongTransferSlot slot = slotStr switch { "current" => SongTransferSlot.Current, "next" => SongTransferSlot.Next, _ => throw new ArgumentException("slot must be current|next.") };
        var peer = TryGetString(args, "peer");
        // A blank or whitespace peer counts as absent, so the service methods below see null
        // rather than an empty name.
        if (string.IsNullOrWhiteSpace(peer)) peer = null;

        switch (action)
        {
            case "offer":
                // path is required and must exist before DebugOffer is called. The second value
                // DebugOffer returns is reported as the peers count.
                var path = TryGetString(args, "path") ?? throw new ArgumentException("path is required.");
                if (!File.Exists(path)) throw new ArgumentException("file not found.");
                var (e, n) = svc.DebugOffer(path, slot, peer);
                return new { ok = true, slot = SlotWire(slot), audioId = e.AudioId.ShortHex(8), ext = e.Ext, byteSize = e.ByteSize, peers = n };
            case "stop_offer":
                svc.DebugStopOffer();
                return new { ok = true };
            case "want":
                // want names the sending peer; unlike unwant it cannot run with a null peer.
                if (peer == null) throw new ArgumentException("peer (the sender) is required.");
                var w = svc.DebugWant(peer, slot);
                return new { ok = true, peer, slot = SlotWire(slot), audioId = w.AudioId.ShortHex(8), ext = w.Info.Ext, byteSize = w.Info.ByteSize, state = w.State.ToString() };
            case "unwant":
                // unwant passes peer as is, possibly null, and returns whatever DebugUnwant
                // reports.
                return new { state = svc.DebugUnwant(peer) };
            case "clear_store":
                // removed is whatever ClearSession returns for the session store.
                return new { removed = svc.Store.ClearSession() };
            case "rate":
                // 送る速さと上限の調整。
                var rc = svc.Rate;
                // mode is optional; null when absent, otherwise trimmed and lowercased.
                var modeS = TryGetString(args, "mode")?.Trim().ToLowerInvariant();
                var kbpsIn = TryGetDouble(args, "kbps");
                if (kbpsIn is { } kb)
                {
                    // kbps is checked in kilobits and stored in bits per second: 320 becomes
                    // 320000.
                    if (!double.IsFinite(kb) || kb < 64 || kb > 12000) throw new ArgumentException("kbps must be 64..12000.");
                    rc.FixedBps = (long)Math.Round(kb * 1000);
                    if (string.IsNullOrEmpty(modeS)) modeS = "fixed";   // 速さを指したらその速さで送る
                }
                // An explicit mode wins over the implied fixed mode. kbps=500 with mode=adaptive
                // stores 500000 as FixedBps but selects Adaptive.
                if (!string.IsNullOrEmpty(modeS))
                    rc.Mode = modeS switch { "auto" => SongTransferRateMode.Auto, "fixed" => SongTransferRateMode.Fixed, "adaptive" => SongTransferRateMode.Adaptive, _ => throw new ArgumentException("mode must be auto|fixed|adaptive.") };
                // Each option is applied right after its own check. An out-of-range later option
                // throws after earlier ones are already stored, so a call can change some settings
                // and still report an error.
                if (TryGetDouble(args, "capKbps") is { } cap)
                {
                    if (!double.IsFinite(cap) || cap < 128 || cap > 24000) throw new ArgumentException("capKbps must be 128..24000.");
                    rc.PerPeerCapWireBps = (long)Math.Round(cap * 1000);   // 相手ごとの上限（送ったバイト）
                }
                if (TryGetDouble(args, "totalKbps") is { } tot)
                {
                    if (!double.IsFinite(tot) || tot < 128 || tot > 48000) throw new ArgumentException("totalKbps must be 128..48000.");
                    rc.TotalCapWireBps = (long)Math.Round(tot * 1000);     // 全体の上限
                }
                // targetMs is stored in microseconds: 2.5 becomes 2500.
                if (TryGetDouble(args, "targetMs") is { } tg)
                {
                    if (!double.IsFinite(tg) || tg < 1 || tg > 50) throw new ArgumentException("targetMs must be 1..50.");
                    rc.TargetQdUs = (long)Math.Round(tg * 1000);
                }
                // Logged as a warning so each change made through this tool stands out in the log.
                AppLog.Warn("SongTransfer", $"[検証] 速さの調整を変えた (mode={rc.Mode}, 固定 {rc.FixedBps / 1000}kbps, 相手ごと {rc.PerPeerCapWireBps / 1000}kbps, 合計 {rc.TotalCapWireBps / 1000}kbps, T={rc.TargetQdUs / 1000.0:F1}ms)");
                // The echo divides long values by 1000 as integers, so fractional kbps are
                // truncated: 64.5 is stored as 64500 and reads back as 64. targetMs divides by
                // 1000.0 and keeps its fraction.
                return new { mode = rc.Mode.ToString().ToLowerInvariant(), adaptive = rc.AdaptiveActive, fixedKbps = rc.FixedBps / 1000, capKbps = rc.PerPeerCapWireBps / 1000, totalKbps = rc.TotalCapWireBps / 1000, targetMs = rc.TargetQdUs / 1000.0 };
            case "rx_clock":
                // 受けた時刻の読み方を一時的に変える。変えた事はログに残す。
                var client = SessionManager.Instance.Client;
                // A missing useRxQpc means true, so a call without it restores QPC-based receive
                // times. The client flag holds the inverse.
                var useRxQpc = TryGetBool(args, "useRxQpc") ?? true;
                client.TransferIgnoreRxQpc = !useRxQpc;
                AppLog.Warn("SongTransfer", "[検証] 曲の転送の受けた時刻: " + client.TransferRxClockName);
                // Both values are read back from the client after the change rather than echoing
                // the input.
                return new { mode = client.TransferRxClockName, receiveTimeOnUdp = client.TransferReceiveTimeAtSocket };
            case "settings":
                // 曲の転送の設定をこの起動の間だけ上書きする。
                FollowRoomOverride? roomOv = null;
                // room is optional; TryParseRoomOverride decides which names are accepted.
                if (TryGetString(args, "room") is { } roomS)
                {
                    if (!FollowTransferPolicy.TryParseRoomOverride(roomS, out var ro))
                        throw new ArgumentException("room must be private|unlisted|public|none.");
                    roomOv = ro;
                }
                var rightsIn = TryGetBool(args, "rightsDialog");
                var production = AppSetting.UsesSeparateSettingDir;
                // Only an explicit true is checked; false or absent skips the check. The value
                // from AppSetting.UsesSeparateSettingDir is passed as production.
                if (rightsIn == true && !FollowTransferPolicy.RightsDialogHookAllowed(StartupOptions.IsTestInstance, production))
                    throw new ArgumentException("rightsDialog needs a separate settings folder (--config-dir): this test instance uses the default settings folder, so the rights confirmation would be saved into the production settings.");
                // Reset runs before Set, so a single call can clear earlier overrides and then
                // apply new ones.
                if (TryGetBool(args, "reset") == true) SongTransferSettingOverride.Reset();
                var offerIn = TryGetBool(args, "offer");
                var receiveIn = TryGetBool(args, "receive");
                // The offer and receive values and the test hooks are passed even when null. The
                // response reads the resulting state back from Current, Room and RightsDialog.
                SongTransferSettingOverride.Set(offerIn, receiveIn);
                SongTransferSettingOverride.SetTestHooks(roomOv, rightsIn);
                var ov = SongTransferSettingOverride.Current;
                var roomCur = SongTransferSettingOverride.Room;
                var rightsCur = SongTransferSettingOverride.RightsDialog;
                var set = AppSetting.Instance.bgmFollowSetting;
                // クラウドの部屋では部屋の上書きは効かない
                var cloud = SessionManager.Instance.CloudRoom.IsActive;
                // applied starts as the cloud-room flag and is passed by ref along with a
                // throwaway string. Only the return value is used, reported as privateAccess.
                var applied = cloud;
                var dummy = (string?)null;
                var eff = FollowTransferPolicy.ApplyRoomOverride(StartupOptions.IsTestInstance, roomCur, ref applied, ref dummy);
                // The log marks the room override as ineffective only when an override other than
                // None is set while a cloud room is active.
                AppLog.Warn("SongTransfer", $"[検証] 曲の転送の設定をこの起動の間だけ上書きした (渡す={ov.Offer?.ToString() ?? "設定のまま"}, 受け取る={ov.Receive?.ToString() ?? "設定のまま"}, 部屋={FollowTransferPolicy.RoomOverrideName(roomCur) ?? "そのまま"}{(roomCur != FollowRoomOverride.None && cloud ? " (クラウドの部屋なので効かない)" : "")}, 権利確認のダイアログ={rightsCur})");
                return new
                {
                    offerOverride = ov.Offer,
                    receiveOverride = ov.Receive,
                    offerCurrentSong = SongTransferSettingOverride.OfferCurrentSong(set),
                    receiveOfferedSong = SongTransferSettingOverride.ReceiveOfferedSong(set),
                    followEnabled = set.followEnabled,
                    acceptFollow = set.acceptFollow,
                    roomOverride = FollowTransferPolicy.RoomOverrideName(roomCur),   // none=そのまま / private / unlisted / public
                    privateAccess = eff,
                    rightsDialog = rightsCur,
                    production,
                    transferSwitchesShown = FollowTransferPolicy.TransferSwitchesShown(StartupOptions.IsTestInstance, production),
                };
            default:
                // Reached by an unknown action or a missing one.
                throw new ArgumentException("action must be offer|stop_offer|want|unwant|clear_store|rate|rx_clock|settings.");
        }
    }

    /// <summary>
    /// パケットの損失を模した試験を設定する（--test-instance のみ）。
    /// </summary>
    private static object SimulatePacketLoss(JsonElement args)
    {
        if (!StartupOptions.IsTestInstance)
            throw new ArgumentException("simulate_packet_loss is restricted to --test-instance.");
        var client = SessionManager.Instance.Client;
        // kind defaults to f. "both" sets both flags; any other text leaves both false and is
        // rejected below.
        var kindStr = (TryGetString(args, "kind") ?? "f").Trim().ToLowerInvariant();
        bool f = kindStr is "f" or "both", a = kindStr is "a" or "both";
        if (!f && !a) throw new ArgumentException("kind must be f|a|both.");
        // lossPercent defaults to 5 and is passed on as a fraction: 5 becomes 0.05.
        var loss = TryGetDouble(args, "lossPercent") ?? 5.0;
        if (!double.IsFinite(loss) || loss < 0 || loss > 100) throw new ArgumentException("lossPercent must be 0..100.");
        // burst defaults to 1 and passes through unchanged within 0..10000.
        var burst = TryGetDouble(args, "burst") ?? 1.0;
        if (!double.IsFinite(burst) || burst < 0 || burst > 10000) throw new ArgumentException("burst must be 0..10000.");
        var seconds = TryGetDouble(args, "seconds") ?? 30.0;
        if (!double.IsFinite(seconds) || seconds < 0 || seconds > 600) throw new ArgumentException("seconds must be 0..600.");
        var seed = TryGetDouble(args, "seed") ?? 1.0;
        // seed arrives as a double. The upper bound is 2^53 − 1, the largest integer a double
        // holds exactly. The ulong cast below truncates fractions, so 3.7 becomes 3.
        if (!double.IsFinite(seed) || seed < 0 || seed > 9007199254740991.0) throw new ArgumentException("seed must be a non-negative integer.");
        var peer = TryGetString(args, "peer");
        ConnectionInfo? only = null;
        // Without a peer the test covers every connection. A named peer must resolve through
        // GetConnectionByName, otherwise the call fails before anything is changed.
        if (!string.IsNullOrWhiteSpace(peer))
        {
            only = client.GetConnectionByName(peer) ?? throw new ArgumentException($"member '{peer}' not found.");
        }
        // Seconds become milliseconds with rounding: 1.5 becomes 1500.
        var seconds_ms = (int)Math.Round(seconds * 1000);   // 0 は切る
        // direction, peers and links come back from the client and are reported unchanged.
        var (direction, peers, links) = client.SetPacketLossTest(only, f, a, loss / 100.0, burst, seconds_ms, (ulong)seed);
        // The status is read right after setting; only its second item is reported, as
        // droppedPackets.
        var status = client.PacketLossTestStatus();
        return new
        {
            enabled = seconds_ms > 0,
            kind = kindStr,
            peer = only?.UserName,
            lossPercent = loss,
            burst,
            seconds,
            seed = (ulong)seed,
            direction,
            peers,
            links,
            droppedPackets = status.Item2,
        };
    }

    /// <summary>
    /// Registers eight tools, each with a name, a description, a JSON input schema, a handler and a
    /// final flag. The flag is true only for reset_stream_stats, whose description says it requires
    /// allowMutations. Descriptions and schemas are what clients see, so they should keep matching
    /// the handlers.
    /// </summary>
    private static void RegisterStreamTools(ToolTable t)
    {
        // get_peer_mesh declares no properties, and its handler ignores the arguments.
        t.Add(new
        {
            name = "get_peer_mesh",
            description = "Get the peer-to-peer latency mesh: my own measured links (ping/probe/forward/backward) plus per-peer link reports received via probe MeshData.",
            inputSchema = new { type = "object", properties = new { } },
        }, _ => GetPeerMesh(), false);

        // @enum is the verbatim form of the keyword enum, so the serialized schema gets an "enum"
        // property.
        t.Add(new
        {
            name = "get_stream_stats",
            description = "Per-stream statistics for a chosen mixer (send/playback/wasapi). Each row has source=native|managed. With source=auto (default), playback peers that are heard through the native core come from the native ring (source=native: queue, underruns, effective target, packets, seq/FEC counters, and a 'native' object with PLC/drain/auto-tune/arrivalJitterMs); fields that exist only in the C# pipeline (smoothedJitterMs, pop, soft drain, low-water, drift ppm) are not given, except in 'managed' when full processing is running. auto does not lift the managed light mode. Other rows are C# values and carry stale=true (with staleReason) while light mode is active. source=managed lifts light mode for 60 s and returns C# values for every stream (the old behaviour; rows are stale for ~2 s after the lift, so re-query when stale).",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    mixer = new { type = "string", description = "send|playback|wasapi", @enum = new[] { "send", "playback", "wasapi" } },
                    streamName = new { type = "string", description = "Optional. Filter to a single stream." },
                    source = new { type = "string", description = "auto (default): native values for natively heard peers, no light-mode lift. managed: lift light mode and read C# values.", @enum = new[] { "auto", "managed" } },
                },
                required = new[] { "mixer" },
            },
        }, args => GetStreamStats(args), false);

        t.Add(new
        {
            name = "get_network_stats",
            description = "Network queue depths, drop counts, and RTT summary.",
            inputSchema = new { type = "object", properties = new { } },
        }, _ => GetNetworkStats(), false);

        t.Add(new
        {
            name = "get_plc_snapshot",
            description = "Most recent PLC before/after waveform snapshot for a stream. source=auto (default): a peer played by the native ring returns the native snapshot (L after PLC, before the strip; before = the filled part zeroed) without lifting the light mode; snapshots are captured for 2 minutes after each call. source=managed: the C# stream's snapshot (lifts the light mode).",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    streamName = new { type = "string" },
                    eventType = new { type = "string", description = "PLC event type filter, default \"all\". Native: all / native-underrun / native-gap / native-recovery (underrun-zero / underrun-out / underrun-recovery map to them). C#: underrun-zero, underrun-out, underrun-recovery, late-drop." },
                    source = new { type = "string", description = "'auto' (default) or 'managed'." },
                },
                required = new[] { "streamName" },
            },
        }, args => GetPlcSnapshot(args), false);

        // streamName is required even for peakRttMs, where the caller passes an empty string.
        t.Add(new
        {
            name = "get_metrics_history",
            description = "Time-series of a metric sampled at 1Hz. Per-stream (playback mixer): jitter|underrun|queueDepth|delayMs|pop (streamName required). While the managed light mode is active, peers record queueDepth/underrun/delayMs from the native ring and arrivalJitter (native arrival jitter, a different definition from the C# jitter; only when predictive buffering is on) instead of jitter/pop. Per-stream (WASAPI mixer): wasapiQueueDepth|wasapiPop|wasapiLowWater|wasapiUnderrun (lowWater = rebuffer episodes NOT counted in underrun). Global: peakRttMs (streamName=\"\"). Per-peer: probeRttMs (streamName=peer username).",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    metric = new { type = "string", @enum = new[] { "jitter", "arrivalJitter", "underrun", "queueDepth", "delayMs", "pop", "wasapiQueueDepth", "wasapiPop", "wasapiLowWater", "wasapiUnderrun", "peakRttMs", "probeRttMs" } },
                    streamName = new { type = "string", description = "Per-stream metric: stream name. peakRttMs: empty string. probeRttMs: peer username." },
                    windowSec = new { type = "integer", description = "Window in seconds (default 60, max 300)." },
                },
                required = new[] { "metric", "streamName" },
            },
        }, args => GetMetricsHistory(args), false);

        t.Add(new
        {
            name = "get_arrival_samples",
            description = "Recent per-stream packet arrival samples (SendTs, RecvTs) in microseconds. Useful for detecting burst/late arrivals (e.g., peer ASIO batching). Returns up to the last 512 samples. With source=auto (default), a playback peer heard through the native core is read from the native receive records (source=native, no light-mode lift; RecvTs is QPC-based microseconds, so only differences are meaningful; also returns the long-term anchor). Otherwise (source=managed or a C#-only stream) it lifts the managed light mode for 60 s and reads the C# stream (source=managed).",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    mixer = new { type = "string", @enum = new[] { "send", "playback", "wasapi" }, description = "Mixer the stream lives in." },
                    streamName = new { type = "string", description = "Stream (peer) name." },
                    limit = new { type = "integer", description = "Max samples to return (default 128, max 512)." },
                    source = new { type = "string", description = "auto (default): native records for natively heard peers. managed: lift light mode and read the C# stream.", @enum = new[] { "auto", "managed" } },
                },
                required = new[] { "mixer", "streamName" },
            },
        }, args => GetArrivalSamples(args), false);

        // The only registration whose final flag is true.
        t.Add(new
        {
            name = "reset_stream_stats",
            description = "Reset underrun/overrun/seq counters for a stream (or all streams) on the chosen mixer. Useful before A/B comparing settings. For playback peers heard through the native core, the native counters are not cleared; a baseline is stored and get_stream_stats reports counts since it (sinceResetMs). Does not lift the managed light mode. Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    mixer = new { type = "string", @enum = new[] { "send", "playback", "wasapi" } },
                    streamName = new { type = "string", description = "Stream name, or '*' for all streams." },
                },
                required = new[] { "mixer", "streamName" },
            },
        }, args => ResetStreamStats(args), true);

        t.Add(new
        {
            name = "get_plc_event_log",
            description = "Recent PLC events from a 1024-entry ring buffer, in time order. source=auto (default) does not lift the light mode and returns native ring events (always recorded: native-underrun, native-gap, native-recovery, native-rebuffer, native-drain, native-deferred; frames = filled/dropped frames) plus C# stream events while the C# peer pipeline runs (underrun-zero, underrun-in, underrun-out, underrun-recovery, late-drop). source=managed returns only C# events and lifts the light mode.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    limit = new { type = "integer", description = "Max entries (default 100, max 1024)." },
                    sinceMs = new { type = "integer", description = "Only entries within last N ms." },
                    streamName = new { type = "string", description = "Filter by stream name." },
                    eventType = new { type = "string", description = "Filter by event type (e.g. 'native-underrun', 'underrun-out')." },
                    source = new { type = "string", description = "'auto' (default) or 'managed'." },
                },
            },
        }, args => GetPlcEventLog(args), false);
    }

    private static object GetArrivalSamples(JsonElement args)
    {
        // source is compared case-sensitively and is not trimmed, so "Auto" is rejected.
        string source = TryGetString(args, "source") ?? "auto";
        if (source != "auto" && source != "managed")
            throw new ArgumentException($"Invalid source: {source} (expected 'auto'|'managed')");
        string mixer = RequireString(args, "mixer");
        string streamName = RequireString(args, "streamName");
        int limit = 128;
        // limit is read only when it is a JSON number; anything else keeps 128. GetInt32 throws
        // for numbers that are not Int32, such as 2.5. Clamping turns 0 into 1 and 1000 into 512.
        if (args.TryGetProperty("limit", out var lEl) && lEl.ValueKind == JsonValueKind.Number)
            limit = Math.Clamp(lEl.GetInt32(), 1, 512);

        // ネイティブで聞いている相手は受信記録から読む（軽量モードは解かない）
        if (source == "auto" && mixer == "playback" && PeerArrivalSource.IsNative(streamName)
            && PeerArrivalSource.TryRead(streamName, limit, out var snap) && snap.Native)
        {
            // Reached only when all four conditions hold. If TryRead fails or yields a non-native
            // snapshot, control falls through to the managed path below.
            var nr = new List<object>(snap.Samples.Length);
            foreach (var s in snap.Samples)
                nr.Add(new { sendTs = s.SendTs, recvTs = s.RecvTs, deltaUs = s.RecvTs - s.SendTs });
            // metricsStale is always false on this path. anchor is null when the snapshot has
            // none.
            return new
            {
                streamName,
                source = "native",
                metricsStale = false,
                count = nr.Count,
                samples = nr,
                anchor = snap.HasAnchor ? new { sendTs = snap.AnchorSendTs, recvTs = snap.AnchorRecvTs } : null,
            };
        }

        // RenewLease(60000) keeps the managed light mode lifted for 60 s, and its result feeds
        // WaitBeforeReadMs. A positive wait blocks the calling thread with Thread.Sleep before
        // reading.
        int wait = ManagedStatsFreshness.WaitBeforeReadMs(ManagedPeerDemand.RenewLease(60000), mixer);
        if (wait > 0) Thread.Sleep(wait);
        // Staleness is judged after the wait, from the current tick count and the last full-resume
        // tick.
        bool stale = ManagedStatsFreshness.IsStale(
            mixer, ManagedPeerDemand.LightActive, Environment.TickCount64,
            ManagedPeerDemand.LastFullResumeTick);

        var smgr = SessionManager.Instance;
        // The mixer name is checked only here, after the lease renewal and any wait. An unknown
        // mixer therefore still renews the lease before throwing.
        AudioMixer? m = mixer switch
        {
            "send" => smgr.SendAudioMixer,
            "playback" => smgr.PlaybackAudioMixer,
            "wasapi" => smgr.BroadcastMixer,
            _ => throw new ArgumentException($"Invalid mixer: {mixer}"),
        };
        // A missing mixer gives a reply with only samples, without streamName, source or count.
        if (m == null)
            return new { samples = Array.Empty<object>() };

        // The first stream whose name matches exactly is used.
        foreach (var kv in m.GetAllStreamsWithName())
        {
            if (kv.Key != streamName) continue;
            var stream = kv.Value;
            var allSamples = stream.GetArrivalSamples();
            // Takes the newest n samples, oldest first. With 300 samples and limit 128, start is
            // 172 and rows cover indices 172 to 299.
            int n = Math.Min(limit, allSamples.Length);
            int start = allSamples.Length - n;
            var rows = new List<object>(n);
            for (int i = 0; i < n; i++)
            {
                var s = allSamples[start + i];
                rows.Add(new
                {
                    sendTs = s.SendTs,
                    recvTs = s.RecvTs,
                    deltaUs = s.RecvTs - s.SendTs, // signed
                });
            }
            return new { streamName, source = "managed", metricsStale = stale, count = n, samples = rows };
        }
        // No matching stream: same shape as a hit, with count 0 and no samples.
        return new { streamName, source = "managed", metricsStale = stale, count = 0, samples = Array.Empty<object>() };
    }
}
