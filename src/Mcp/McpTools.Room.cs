/*
 * Exposes room and session state, and room lifecycle actions, as MCP tool handlers. Status, member
 * and notice queries read the singletons and UI pages and return anonymous objects. Join, cloud
 * create/join, leave and close push UI work onto the main dispatcher queue and block the calling
 * thread on ManualResetEventSlim waits. The entry actions chain a temporary callback onto
 * Client.OnConnected so that a completed connection wakes the waiting tool. A finally block then
 * restores the previous handler, provided it is still theirs. The register methods add tool
 * definitions to a ToolTable with a trailing boolean, which is true for show_diag_replies and
 * rtmp_test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.Text.Json;
namespace PribeZa.Mcp
{
    public static partial class McpTools
    {
        /// <summary>
        /// Builds one flat snapshot of the room. It combines the caller's own connection, the audio
        /// engine state, the sync settings, the effective sync values that LSSS_Room exposes
        /// statically, and the cloud-room state. Each value is read once at call time.
        /// </summary>
        private static object GetRoomStatus()
        {
            var session = SessionManager.Instance;
            // myConn can be null when no connection is registered for this client. The ?? ""
            // fallbacks below then report roomName and userName as empty strings instead of null.
            var myConn = session.Client.GetMyConnection();
            var connections = session.Client.GetConnections();
            // True only when AsioManager is running and none of the native WASAPI, VST or clock
            // paths is active. If IsRunning is true but any one of those flags is set, the result
            // is false.
            bool wasapiRunning = AsioManager.Instance.IsRunning
                && !AsioManager.Instance.IsNativeWasapiActive
                && !AsioManager.Instance.IsNativeVstActive
                && !AsioManager.Instance.IsNativeClockActive;
            bool broadcastRunning = AudioEngine.Instance.IsBroadcastRunning;
            // Non-null only when the broadcast backend is RTMP. The status state is turned into
            // its name through RtmpDestinationPolicy.StateName, the same call RtmpConfigSummary
            // uses.
            string rtmpBroadcast = AudioEngine.Instance.BroadcastBackendKind == AudioBackendKind.Rtmp
                ? RtmpDestinationPolicy.StateName(AudioEngine.Instance.GetRtmpStatus().State)
                : null;
            string obsBroadcast = null;
            if (AudioEngine.Instance.BroadcastBackendKind == AudioBackendKind.Obs)
            {
                AudioEngine.ObsStatus obs = AudioEngine.Instance.GetObsStatus();
                // Receiving takes precedence over Running. Receiving=true gives "receiving"
                // whatever Running is. Running alone gives "sending", and neither gives "stopped".
                obsBroadcast = obs.Receiving ? "receiving" : obs.Running ? "sending" : "stopped";
            }

            // manualSyncOffsetMs comes from asioSyncDelay and manualSyncOffsetMsWasapi from
            // wasapiSyncDelay. The two measured delays, asio and sync, come from the session
            // instead of the settings.
            return new
            {
                roomName = myConn?.RoomName ?? "",
                userName = myConn?.UserName ?? "",
                memberCount = connections.Length,
                wasapiRunning,
                broadcastRunning,
                rtmpBroadcast,
                obsBroadcast,
                sampleRate = AudioMixer.SampleRate,
                asioSyncDelaySamples = session.CurrentAsioDelaySamples,
                syncDelaySamples = session.CurrentSyncDelaySamples,
                syncFeature = AppSetting.Instance.sessionSetting.syncFeatureEnabled,
                syncReferenceMode = AppSetting.Instance.sessionSetting.syncReferenceMode,
                syncReferencePeerName = AppSetting.Instance.sessionSetting.syncReferencePeerName,
                syncAutoBgmReference = AppSetting.Instance.sessionSetting.syncAutoBgmReference,
                manualSyncOffsetMs = AppSetting.Instance.sessionSetting.asioSyncDelay,
                manualSyncOffsetMsWasapi = AppSetting.Instance.sessionSetting.wasapiSyncDelay,
                effectiveSyncKind = LSSS_Room.CurrentEffectiveSyncKind,
                effectiveSyncPeer = LSSS_Room.CurrentEffectiveSyncPeer,
                autoSyncStatus = LSSS_Room.CurrentAutoSyncStatus,
                autoSyncHeldLabel = LSSS_Room.CurrentAutoHeldLabel,
                syncLitMembers = LSSS_Room.CurrentSyncLitMembers,
                syncBlinkMember = LSSS_Room.CurrentSyncBlinkMember,
                cloudRoom = session.CloudRoom.IsActive,
                cloudRoomId = session.CloudRoom.RoomId,
                cloudIsOwner = session.CloudRoom.IsOwner,
                cloudIsWaitingRoom = session.CloudRoom.IsWaitingRoom,
                cloudVisibility = session.CloudRoom.Visibility,
                cloudHasPassword = session.CloudRoom.HasPassword,
                cloudRoomMessage = session.CloudRoom.RoomMessage,
                cloudRoomMessageColor = session.CloudRoom.RoomMessageColor,
                cloudSelectedWorldId = session.CloudRoom.SelectedWorldId,
            };
        }

        /// <summary>
        /// Returns one entry per connection returned by GetConnections, including the entry flagged
        /// IsMe. Latency, rate and quality fields become null where nothing has been measured yet.
        /// </summary>
        private static object ListMembers()
        {
            var session = SessionManager.Instance;
            var connections = session.Client.GetConnections();
            var myConn = session.Client.GetMyConnection();
            // Used only for lastPacketAgeMs, against conn.LastUpdate. The other ages use
            // Environment.TickCount64, and the rate helpers use UTC Unix milliseconds, so each
            // field stays within one clock.
            var now = DateTime.Now;

            var members = new List<object>();
            foreach (var conn in connections)
            {
                // Evaluated against this client's own connection at the current tick. Only the
                // exact Connected state counts as true.
                bool isConnected = conn.GetLanConnectionState(
                    myConn, Environment.TickCount64) == LanConnectionState.Connected;
                // 自分自身のみ、受信値ではなく送信中バッファーをそのまま返す。
                var peerStatus = conn.IsMe ? PeerAudioStatusCapture.Capture() : conn.GetPeerAudioStatus();
                // Most latency fields are null until measured. The split fields need
                // HasSplitLatency, the raw RTT and dwell values must be > 0, and probeRttAgeMs
                // needs a recorded reliable tick. For example, ProbeRttMs 0 yields latencyMs null
                // rather than 0, and a reliable tick 1500 ms ago yields probeRttAgeMs 1500.
                members.Add(new
                {
                    name = conn.UserName,
                    address = conn.Address,
                    port = conn.Port,
                    localAddress = conn.LocalAddress,
                    localPort = conn.LocalPort,
                    isMe = conn.IsMe,
                    isConnected = isConnected,
                    latencyMs = conn.ProbeRttMs > 0 ? (double?)conn.ProbeRttMs : null,
                    forwardLatencyMs = conn.HasSplitLatency ? (double?)conn.ForwardLatencyMs : null,
                    backwardLatencyMs = conn.HasSplitLatency ? (double?)conn.BackwardLatencyMs : null,
                    netRttMs = conn.HasSplitLatency ? (double?)conn.NetRttMs : null,
                    peerDwellMs = conn.HasSplitLatency ? (double?)conn.PeerDwellMs : null,
                    peerDwellRawMs = conn.PeerDwellRawMs > 0 ? (double?)conn.PeerDwellRawMs : null,
                    probeRttRawMs = conn.ProbeRttRawMs > 0 ? (double?)conn.ProbeRttRawMs : null,
                    netRttRawMs = conn.HasSplitLatency ? (double?)conn.NetRttRawMs : null,
                    selfDwellMs = conn.HasSplitLatency ? (double?)conn.SelfDwellMs : null,
                    probeRttAgeMs = conn.ProbeRttReliableAtTick > 0
                        ? Environment.TickCount64 - conn.ProbeRttReliableAtTick : (long?)null,
                    clockNetRttMs = conn.ProbeClockSamples > 0 ? (double?)conn.ProbeClockNetRttMs : null,
                    clockSamples = conn.ProbeClockSamples,
                    rttSubstitutedSamples = conn.ProbeRttSubstitutedSamples,
                    // Live per-member rates over a 10 s window, for analysis and supervisor automation.
                    remoteUnderrunRate = GetRateOrNull(conn, 10000L, remote: true, loss: false),
                    remoteSeqSkipRate = GetRateOrNull(conn, 10000L, remote: true, loss: true),
                    remoteWindowSec = GetWindowSecOrNull(conn, 10000L, remote: true),
                    localUnderrunRate = GetRateOrNull(conn, 10000L, remote: false, loss: false),
                    localSeqSkipRate = GetRateOrNull(conn, 10000L, remote: false, loss: true),
                    localWindowSec = GetWindowSecOrNull(conn, 10000L, remote: false),
                    // Voice-continuity network quality. Null for this member itself and until
                    // enough stream history exists.
                    remoteQuality = conn.IsMe ? null : QualityOrNull(conn, remote: true),
                    localQuality = conn.IsMe ? null : QualityOrNull(conn, remote: false),
                    micOffsetMs = conn.MicOffsetMs,
                    peerAudioStatus = peerStatus,
                    peerAudioStatusAgeMs = !conn.IsMe && peerStatus != null
                        ? Math.Max(0L, Environment.TickCount64 - peerStatus.ReceivedTick)
                        : (long?)null,
                    // Member BGM-playing state (per-member checkbox) and time since last packet
                    // (diagnoses "state shows ○ but audio continues": packets are still arriving).
                    isBgmPlaying = conn.IsMe
                        ? LSSS_Room.LocalBgmPlaying
                        : LSSS_Room.IsPeerBgmPlaying(conn),
                    lastPacketAgeMs = (long)(now - conn.LastUpdate).TotalMilliseconds,
                });
            }
            // The list is empty when there are no connections. GetSessionSummary embeds it
            // unchanged.
            return members;
        }

        // Live per-member rates for analysis / supervisor automation. Null means "not
        // enough history yet"; 0 is a real healthy value.
        private static double? GetRateOrNull(ConnectionInfo c, long windowMs, bool remote, bool loss)
        {
            // Each helper takes its own timestamp. So remoteUnderrunRate, remoteSeqSkipRate and
            // remoteWindowSec for one member can come from slightly different instants, each over
            // the same 10 s window.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ConnectionInfo.RemoteRateSnapshot s = remote
                ? c.GetRemoteRate(now, windowMs)
                : c.GetLocalRate(now, windowMs);
            // An invalid snapshot maps to null, so callers can tell "not enough history" apart
            // from a genuine 0 rate.
            if (!s.Valid)
                return null;
            // loss=true selects the sequence-skip rate, and loss=false the underrun rate. Both
            // come from the same snapshot type for either side.
            return loss ? s.SeqSkipRate : s.UnderrunRate;
        }

        // Window width (sec) actually spanned on that side — shown alongside the rates so
        // the caller knows the measurement span.
        private static double? GetWindowSecOrNull(ConnectionInfo c, long windowMs, bool remote)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            ConnectionInfo.RemoteRateSnapshot s = remote
                ? c.GetRemoteRate(now, windowMs)
                : c.GetLocalRate(now, windowMs);
            // Returns the span actually covered, which can be shorter than windowMs. Callers read
            // it next to the rates to judge how much data they rest on.
            return s.Valid ? s.WindowSec : null;
        }

        // Voice-continuity network quality for one side of a member over a fixed 5 s window.
        // `remote=false` is this member's own receive side; `true` is the member's report of
        // its own receive side. Fields: expected/notArrived/late counts, the two loss measures
        // as rate and per-second, whether the not-arrived rate counts late frames, a gap
        // warning, and the tier name for each loss measure. Null until enough stream history
        // exists.
        private static object QualityOrNull(ConnectionInfo c, bool remote)
        {
            // The window is fixed at 5000 ms here, independent of the 10 s rate window that
            // ListMembers uses.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            MemberNetQualityPolicy.Split s = remote
                ? c.GetRemoteQuality(now, 5000L)
                : c.GetLocalQuality(now, 5000L);
            if (!s.Valid)
                return null;
            // Thresholds come from the session settings.
            var sessionSetting = AppSetting.Instance.sessionSetting;
            // Passes !remote, so the local side asks for its tolerance with true and the remote
            // report with false. The thresholds are read from the settings on every call, so a
            // changed setting shows on the next query.
            MemberNetQualityPolicy.Tolerance t = MemberNetQualityPolicy.ToleranceFor(!remote,
                sessionSetting.warnLossPerSec, sessionSetting.warnLossPercent,
                sessionSetting.warnLatePerSec, sessionSetting.warnLatePercent,
                sessionSetting.autoTuneJitter, sessionSetting.autoTuneTargetUnderrunRate);
            // Seconds and the per-second counts are rounded to 2 decimals, while the counts and
            // rates pass through unrounded. The tiers are derived from the split and the
            // tolerance, both passed by readonly reference.
            return new
            {
                seconds = Math.Round(s.Seconds, 2),   // span actually assessed
                latestSampleAgeMs = s.LatestSampleAgeMs, // how stale the newest assessed sample is
                expected = s.Expected,
                notArrived = s.NotArrived,
                late = s.Late,
                notArrivedRate = s.NotArrivedRate,
                lateRate = s.LateRate,
                notArrivedPerSec = Math.Round(s.NotArrivedPerSec, 2),
                latePerSec = Math.Round(s.LatePerSec, 2),
                includesLate = s.IncludesLate,        // does notArrivedRate count the Late side?
                longGap = s.LongGap,
                notArrivedTier = MemberNetQualityPolicy.TierName(MemberNetQualityPolicy.NotArrivedTier(in s, in t)),
                lateTier = MemberNetQualityPolicy.TierName(MemberNetQualityPolicy.LateTier(in s, in t)),
            };
        }


        // ===== MCP tools: open room / create & join cloud rooms / leave / close app / summaries =====
        // Cloud-room control has two steps: the REST create/join returns a token, and the
        // participation then completes over the server connection, signalled by
        // Client.OnConnected. join_cloud_room takes a roomId or looks the room up by name.

        private static object JoinRoom(JsonElement args)
        {
            // Both names are required. The timeout is optional and checked below.
            var roomName = RequireString(args, "roomName");
            var userName = RequireString(args, "userName");
            // Defaults to 5000 ms and is clamped to 100–30000. For example, 50 becomes 100 and
            // 60000 becomes 30000. The clamped value is echoed in the result.
            var timeoutMs = TryGetInt(args, "timeoutMs") ?? 5000;
            if (timeoutMs > 30000) timeoutMs = 30000;
            if (timeoutMs < 100) timeoutMs = 100;

            // Guard: a UI-driven path test can leave the app on the Room page already;
            // a second JoinRoom then just polls the now-stale old connection and reports false.
            var dqPre = App.MainDispatcherQueue
                ?? throw new InvalidOperationException("UI dispatcher not available.");
            // Written by the UI-thread lambda and read after the wait below. It holds the type
            // name of the current page, or null.
            string? curPage = null;
            var pageReady = new ManualResetEventSlim(false);
            dqPre.TryEnqueue(DispatcherQueuePriority.Normal, () =>
            {
                curPage = App.MainWindow?.CurrentPage?.GetType().Name;
                pageReady.Set();
            });
            // The wait result is not checked. If the lambda has not run within 2 s, curPage stays
            // null and the check below fails with "unknown".
            pageReady.Wait(2000);
            // Compares type-name strings, so only a page whose type is LSSS_Login passes.
            if (curPage != nameof(LSSS_Login))
                throw new ArgumentException(
                    $"join_room requires Login page (current: {curPage ?? "unknown"}). Call leave_room first.");

            var session = SessionManager.Instance;
            var client = session.Client;
            var connected = new ManualResetEventSlim(false);

            // Keeps the existing handler. The new callback first signals this tool and then
            // forwards to the previous one, so other listeners still see the connect.
            Action? prevConnected = client.OnConnected;
            Action cb = () =>
            {
                connected.Set();
                prevConnected?.Invoke();
            };
            // Installed before the join is enqueued, so a connect that completes quickly still
            // signals the wait.
            client.OnConnected = cb;

            try
            {
                // Runs on the UI thread. It persists the user and room names to settings before
                // starting the join, so they are saved even if the connect later times out.
                dqPre.TryEnqueue(DispatcherQueuePriority.Normal, () =>
                {
                    var setting = AppSetting.Instance;
                    setting.userSetting.userName = userName;
                    setting.userSetting.roomName = roomName;
                    setting.Save();
                    client.JoinRoom(roomName, userName);
                });

                // Blocks the tool thread for at most timeoutMs. On timeout the join may still
                // finish later, but by then the handler has been restored and this wait is no
                // longer signalled.
                bool success = connected.Wait(timeoutMs);
                // The server address is read from the network settings and reported whether or not
                // the connect succeeded.
                var net = AppSetting.Instance.networkSettingSetting;
                return new
                {
                    connected = success,
                    roomName,
                    userName,
                    timeoutMs,
                    timedOut = !success,
                    server = $"{net.lobbyAddress}:{net.port}",
                    hint = success
                        ? null
                        : "The legacy server may not be running. Start it with: powershell -ExecutionPolicy Bypass -File Tools/Start-LegacyServer.ps1",
                };
            }
            finally
            {
                // Restores the previous handler only if OnConnected still points at this callback.
                // A handler installed by someone else in the meantime is left in place.
                if (client.OnConnected == cb)
                    client.OnConnected = prevConnected;
            }
        }

        /// <summary>
        /// Parses the arguments first, so a missing name fails before the UI round trip of the page
        /// check.
        /// </summary>
        private static object CreateCloudRoom(JsonElement args)
        {
            var name = RequireString(args, "name");
            var password = TryGetString(args, "password");
            var isPrivate = TryGetBool(args, "isPrivate") ?? false;
            var timeoutMs = ClampCloudTimeout(TryGetInt(args, "timeoutMs"));
            // Shares the Login-page check with JoinCloudRoom. Any other page, or no answer within
            // 2 s, throws.
            RequireLoginPage("create_cloud_room");

            var session = SessionManager.Instance;
            var (token, joined, error) = RunCloudEnter(
                () => session.CloudRoom.CreateAndEnterAsync(name, password, isPrivate, CancellationToken.None),
                timeoutMs);
            // Only the exception message is carried into the new InvalidOperationException.
            if (error != null)
                throw new InvalidOperationException("create_cloud_room failed: " + error.Message);

            // When the REST step timed out without an error, token is null and the fields fall
            // back. maxMembers becomes 0, isPrivate takes the argument, and hasPassword reflects
            // whether a password argument was given.
            return new
            {
                created = true,
                joined,
                roomId = token?.RoomId,
                name = token?.Name,
                maxMembers = token?.MaxMembers ?? 0,
                isPrivate = token?.IsPrivate ?? isPrivate,
                hasPassword = token?.HasPassword ?? password != null,
                sessionRemainingSec = token?.SessionRemainingSec,
                timedOut = !joined,
            };
        }

        /// <summary>
        /// Accepts a roomId directly, or a roomName that is resolved through a cloud search before
        /// joining.
        /// </summary>
        private static object JoinCloudRoom(JsonElement args)
        {
            var roomId = TryGetString(args, "roomId");
            var roomName = TryGetString(args, "roomName");
            var password = TryGetString(args, "password");
            var timeoutMs = ClampCloudTimeout(TryGetInt(args, "timeoutMs"));
            // At least one of the two must be non-blank. Whitespace-only counts as missing.
            if (string.IsNullOrWhiteSpace(roomId) && string.IsNullOrWhiteSpace(roomName))
                throw new ArgumentException("join_cloud_room requires roomId or roomName.");
            RequireLoginPage("join_cloud_room");

            var session = SessionManager.Instance;
            // Name lookup. An exact, case-sensitive match on Name wins. Otherwise the first search
            // result is used, and zero results throw. For example, results ["Jam Room", "jam"] for
            // "jam" pick "jam", while ["Jam Room"] alone picks "Jam Room".
            if (string.IsNullOrWhiteSpace(roomId))
            {
                // Blocks the tool thread on the async search until it completes. No timeout
                // applies to this step.
                var rooms = session.CloudApi.SearchRoomsAsync(roomName, CancellationToken.None).GetAwaiter().GetResult();
                CloudApiClient.RoomInfo? match = null;
                foreach (var room in rooms)
                {
                    if (room.Name == roomName)
                    {
                        match = room;
                        break;
                    }
                }
                if (match == null && rooms.Length != 0)
                    match = rooms[0];
                if (match == null)
                    throw new InvalidOperationException($"no cloud room matched '{roomName}'.");
                roomId = match.RoomId;
            }

            // Copies the resolved id into a local for the lambda below. The same value serves as
            // the fallback roomId in the result.
            var rid = roomId;
            var (token, joined, error) = RunCloudEnter(
                () => session.CloudRoom.JoinAndEnterAsync(rid, password, CancellationToken.None),
                timeoutMs);
            if (error != null)
                throw new InvalidOperationException("join_cloud_room failed: " + error.Message);

            // When no token arrived, roomId falls back to the requested id and memberIndex to -1.
            return new
            {
                joined,
                roomId = token?.RoomId ?? rid,
                name = token?.Name,
                maxMembers = token?.MaxMembers ?? 0,
                memberIndex = token?.MemberIndex ?? -1,
                sessionRemainingSec = token?.SessionRemainingSec,
                timedOut = !joined,
            };
        }

        // Same timeout clamp as open_room (default 15 s: two REST round trips).
        private static int ClampCloudTimeout(int? timeoutMs)
        {
            // Defaults to 15000 ms and clamps to 100–30000, the same bounds as JoinRoom. For
            // example, null gives 15000 and 5 gives 100.
            int ms = timeoutMs ?? 15000;
            if (ms > 30000) ms = 30000;
            if (ms < 100) ms = 100;
            return ms;
        }

        /// <summary>
        /// Throws ArgumentException unless the current page type is LSSS_Login. A page that does
        /// not answer within 2 s also throws, reported as "unknown".
        /// </summary>
        private static void RequireLoginPage(string toolName)
        {
            var dq = App.MainDispatcherQueue
                ?? throw new InvalidOperationException("UI dispatcher not available.");
            string? curPage = null;
            var pageReady = new ManualResetEventSlim(false);
            dq.TryEnqueue(DispatcherQueuePriority.Normal, () =>
            {
                curPage = App.MainWindow?.CurrentPage?.GetType().Name;
                pageReady.Set();
            });
            pageReady.Wait(2000);
            if (curPage != nameof(LSSS_Login))
                throw new ArgumentException(
                    $"{toolName} requires Login page (current: {curPage ?? "unknown"}). Call leave_room first.");
        }

        // Runs a cloud-room REST enter (create/join) and waits for Client.OnConnected.
        // Returns (token, joinCompleted, exception); the two waits are sequential, each up
        // to timeoutMs.
        private static (CloudApiClient.RoomTokenResult? token, bool joinCompleted, Exception? error) RunCloudEnter(
            Func<Task<CloudApiClient.RoomTokenResult>> enter, int timeoutMs)
        {
            // Uses the same OnConnected chaining as JoinRoom. The callback is installed before the
            // REST call starts, so a connect that follows it immediately is not missed.
            var client = SessionManager.Instance.Client;
            var connected = new ManualResetEventSlim(false);
            Action? prevConnected = client.OnConnected;
            Action cb = () =>
            {
                connected.Set();
                prevConnected?.Invoke();
            };
            client.OnConnected = cb;

            CloudApiClient.RoomTokenResult? token = null;
            Exception? error = null;
            var entered = new ManualResetEventSlim(false);
            try
            {
                // The enter call runs on the thread pool. Token and error are written there and
                // read only after the entered wait.
                Task.Run(async () =>
                {
                    try { token = await enter().ConfigureAwait(false); }
                    catch (Exception ex) { error = ex; }
                    finally { entered.Set(); }
                }).Forget("mcp.enter_room");

                // The REST wait and the connect wait each allow up to timeoutMs, so the worst case
                // is about twice that. The default 15 s can therefore take up to 30 s.
                bool tokenDone = entered.Wait(timeoutMs);
                // Short-circuits. A REST error or a REST timeout skips the connect wait, and
                // joinCompleted is false.
                bool joinCompleted = error == null && tokenDone && connected.Wait(timeoutMs);
                // After a REST timeout, token and error are both usually null here, which the
                // callers report as timedOut with null room fields.
                return (token, joinCompleted, error);
            }
            finally
            {
                // Restores the earlier handler only if it is still this callback, as in JoinRoom.
                if (client.OnConnected == cb)
                    client.OnConnected = prevConnected;
            }
        }

        private static object LeaveRoom()
        {
            var dq = App.MainDispatcherQueue
                ?? throw new InvalidOperationException("UI dispatcher not available.");

            string? curPage = null;
            bool didLeave = false;
            var done = new ManualResetEventSlim(false);

            // The finally sets done even when the leave call throws, so the tool thread is not
            // held for the full 5 s.
            dq.TryEnqueue(DispatcherQueuePriority.Normal, () =>
            {
                try
                {
                    curPage = App.MainWindow?.CurrentPage?.GetType().Name;
                    if (App.MainWindow?.CurrentPage is LSSS_Room room)
                    {
                        room.LeaveAndNavigateToLogin(false, "mcp");
                        didLeave = true;
                    }
                }
                finally
                {
                    done.Set();
                }
            });

            // If this wait times out, didLeave is still false and the tool throws, even if the
            // leave runs later on the UI thread.
            done.Wait(5000);

            // didLeave is set only when the current page is LSSS_Room and LeaveAndNavigateToLogin
            // returned, so any other page reports its name in the error.
            if (!didLeave)
                throw new ArgumentException(
                    $"leave_room requires Room page (current: {curPage ?? "unknown"}).");

            return new { left = true };
        }

        /// <summary>
        /// Returns at once with delayMs 300, and the shutdown starts on the UI thread after that
        /// delay.
        /// </summary>
        private static object CloseApp()
        {
            var dq = App.MainDispatcherQueue
                ?? throw new InvalidOperationException("UI dispatcher not available.");

            Task.Run(async () =>
            {
                await Task.Delay(300).ConfigureAwait(false);
                // Each step runs in its own try/catch, so one failure does not stop the rest and
                // AppExit.Finish is still reached. The order is: leave the room, wait up to 900 ms
                // for leave confirmation, close all windows, wait up to 5 s for the final world
                // save, then exit.
                dq.TryEnqueue(DispatcherQueuePriority.Normal, () =>
                {
                    try
                    {
                        if (App.MainWindow?.CurrentPage is LSSS_Room room)
                            room.LeaveAndNavigateToLogin(false, "mcp");
                    }
                    catch (Exception) { }

                    try
                    {
                        // InstanceOrNull and ?. let the shutdown continue when no session or
                        // client exists.
                        SessionManager.InstanceOrNull?.Client?.WaitLeaveConfirmed(900);
                    }
                    catch (Exception) { }

                    try
                    {
                        WindowGroup.CloseAll();
                    }
                    catch (Exception) { }

                    try
                    {
                        WorldController.Instance.WaitForFinalWorldSave(TimeSpan.FromSeconds(5));
                    }
                    catch (Exception) { }

                    AppExit.Finish("mcp_close_app");
                });
            }).Forget("mcp.close_app");

            return new { closed = true, delayMs = 300 };
        }

        /// <summary>
        /// Calls the individual query tools one after another. The parts are separate reads, not
        /// one atomic snapshot.
        /// </summary>
        private static object GetSessionSummary()
        {
            return new
            {
                room = GetRoomStatus(),
                members = ListMembers(),
                network = GetNetworkStats(),
                audio = GetAudioConfig(),
                recording = GetRecordingState(),
            };
        }

        private static void RegisterRoomNoticeTools(ToolTable t)
        {
            // The definition object comes from RoomNoticesToolDefinition. The false flag matches
            // the read-only handler.
            t.Add(RoomNoticesToolDefinition(), _ => GetRoomNotices(), false);
            t.Add(new
            {
                name = "refresh_diag_replies",
                description = "Fetch the operator replies to this account's diagnostic uploads now (normally once after login and every 30 min; Doc/diag_reply_to_user_spec_2026-10.md §4.4). Returns counts only (unread, threads, messages), never the bodies. Marks the replies as delivered on the server. Does nothing when not logged in.",
                inputSchema = new { type = "object", properties = new { } },
            }, _ => RefreshDiagReplies(), false);
            t.Add(new
            {
                name = "show_diag_replies",
                description = "Test instances only: open the 'operator replies' dialog (same as the notice's 読む button) and return immediately. Opening it marks the shown replies read on the server. Requires allowMutations.",
                inputSchema = new { type = "object", properties = new { } },
            }, _ => ShowDiagReplies(), true);
        }

        /// <summary>
        /// Returns only the name, description and an empty input schema. The handler is wired in
        /// RegisterRoomNoticeTools.
        /// </summary>
        private static object RoomNoticesToolDefinition()
        {
            return new
            {
                name = "get_room_notices",
                description = "Room/login notices (Doc/room_notices_2026-10.md): the receive-gap warning (custom receive buffer too small: open/title/message/action, whether the buffer counts as custom, dismissed, test injection %), the crash-report notice (a previous crash record is pending; shown as an InfoBar instead of a blocking startup dialog) and the operator-reply notice (replies to this account's diagnostic uploads; unread count, last fetch, InfoBar state; no bodies) and the broadcast-sync notice (broadcast running with BGM and peers but SYNC not applied to the broadcast: open/title/message/action, dismissed, inputs; Doc/broadcast_sync_clarity_2026-11.md §3) and syncCards (per member card: SYNC button lit / blinking / tooltip text, and the correction cell's value and tooltip text). Test instances: SYNCUE_TEST_RX_GAP_PERCENT=N injects N% receive gaps; SYNCUE_TEST_CRASH_NOTICE=1 enables the crash notice.",
                inputSchema = new { type = "object", properties = new { } },
            };
        }

        private static object GetRoomNotices()
        {
            // Runs on the UI thread with a 2 s limit, because it reads page controls.
            return RunOnUi<object>(() =>
            {
                var page = App.MainWindow?.CurrentPage;
                string pageName = page?.GetType().Name ?? "";
                // At most one of room and login is non-null. The room-only captures are null on
                // the login page and on any other page.
                var room = page as LSSS_Room;
                var login = page as LSSS_Login;
                object? receiveGap = room?.CaptureReceiveGapUi();
                object? bufferAutoNotice = room?.CaptureBufferAutoNoticeUi();
                object? broadcastSyncNotice = room?.CaptureBroadcastSyncNoticeUi();
                // On non-room pages syncCards is null rather than an empty array.
                object[]? syncCards = room?.CaptureSyncCardsUi();
                var crashReport = new
                {
                    hasPendingReport = CrashReportUploadUi.HasPendingReport,
                    shouldShowNotice = CrashReportUploadUi.ShouldShowNotice,
                    notice = room != null ? room.CaptureCrashReportNoticeUi() : login?.CaptureCrashReportNoticeUi(),
                };
                object inbox = DiagReplyInbox.Capture();
                // Uses the same room-then-login fallback as the crash notice.
                object? replyNotice = room != null ? room.CaptureDiagReplyNoticeUi() : login?.CaptureDiagReplyNoticeUi();
                return new
                {
                    page = pageName,
                    receiveGap,
                    bufferAutoNotice,
                    broadcastSyncNotice,
                    syncCards,
                    crashReport,
                    diagReplies = new { inbox, notice = replyNotice },
                };
            }, 2000);
        }

        private static object RefreshDiagReplies()
        {
            // Blocks until the refresh completes. A null result yields refreshed=false with the
            // current inbox snapshot instead of counts.
            var result = DiagReplyInbox.RefreshAsync(CancellationToken.None).GetAwaiter().GetResult();
            if (result == null)
                return new { refreshed = false, inbox = DiagReplyInbox.Capture() };

            // Sums the messages over all threads. For example, threads holding 2 and 3 messages
            // give messages=5. The message bodies are not included in the result.
            int messageCount = 0;
            foreach (var thread in result.Threads)
                messageCount += thread.Messages.Length;

            return new
            {
                refreshed = true,
                unread = result.UnreadCount,
                threads = result.Threads.Length,
                messages = messageCount,
                inbox = DiagReplyInbox.Capture(),
            };
        }

        private static object ShowDiagReplies()
        {
            // Rejected with ArgumentException outside a test instance, before any UI work.
            if (!StartupOptions.IsTestInstance)
                throw new ArgumentException("show_diag_replies is restricted to --test-instance.");

            return RunOnUi<object>(() =>
            {
                // The dialog needs the XamlRoot of the current page. Without a page it throws
                // inside the UI call.
                XamlRoot? xamlRoot = (App.MainWindow?.CurrentPage as UIElement)?.XamlRoot;
                if (xamlRoot == null)
                    throw new InvalidOperationException("no page to show the dialog on.");
                // Fire-and-forget, so the tool returns opened=true before the dialog is closed.
                DiagReplyUi.ShowAsync(xamlRoot).Forget("Mcp.ShowDiagReplies");
                return new { opened = true };
            }, 2000);
        }

        private static void RegisterRtmpTools(ToolTable t)
        {
            t.Add(new
            {
                name = "rtmp_test",
                description = "Broadcast-to-network (RTMP: TopazChat / VRCDN) test hook (Doc/rtmp_direct_send_design_2026-10.md §11.3). action=configure (service topaz|vrcdn|custom, url, key, aacBitrate, blackVideo, autoPublish, useRtmp, restart default true: rebuilds the broadcast output when in a room), publish (on: true|false; skips the first-time confirmation), reopen (reopen the RTMP sink like the fault watch), status. The stream key is never returned. Restricted to --test-instance. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        action = new { type = "string", description = "configure | publish | reopen | status (default status)" },
                        service = new { type = "string" },
                        url = new { type = "string", description = "rtmp://host[:port]/app" },
                        key = new { type = "string", description = "Stream key (stored in rtmp-key.dat with DPAPI; empty string deletes)." },
                        aacBitrate = new { type = "number", description = "128000 | 160000 | 192000" },
                        blackVideo = new { type = "boolean" },
                        autoPublish = new { type = "boolean" },
                        useRtmp = new { type = "boolean", description = "true = broadcast backend RTMP and broadcast output enabled; false = back to WASAPI." },
                        restart = new { type = "boolean" },
                        on = new { type = "boolean" },
                    },
                },
            }, args => RtmpTest(args), true);
        }

        /// <summary>
        /// Summarises the stored RTMP settings and the live status. The stream key is not returned,
        /// only keyStored, which tests whether the key file exists.
        /// </summary>
        private static object RtmpConfigSummary()
        {
            var rtmp = AppSetting.Instance.broadcastAudioSetting.Rtmp;
            // Only the base URL from the parse is kept. The second out value is discarded, and a
            // failed parse is not checked here.
            RtmpDestinationPolicy.TryParseUrl(rtmp.url, out string baseUrl, out _);
            AudioEngine.RtmpStatus status = AudioEngine.Instance.GetRtmpStatus();
            return new
            {
                active = AudioEngine.Instance.BroadcastBackendKind == AudioBackendKind.Rtmp,
                service = RtmpDestinationPolicy.NormalizeService(rtmp.service),
                url = baseUrl,
                aacKbps = RtmpDestinationPolicy.NormalizeAacBitrate(rtmp.aacBitrate) / 1000,
                video = RtmpDestinationPolicy.ResolveBlackVideo(rtmp.service, rtmp.blackVideo) ? "black" : "none",
                autoPublish = rtmp.autoPublish,
                keyStored = File.Exists(RtmpKeyFile.DefaultPath),
                publishRequested = status.PublishRequested,
                sinkRunning = status.SinkRunning,
                state = RtmpDestinationPolicy.StateName(status.State),
            };
        }
    }
}
