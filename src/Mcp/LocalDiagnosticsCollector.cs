/*
 * Gathers a point-in-time diagnostics picture of the running app by reading the session, network
 * client, ASIO manager, audio engine, settings and native audio core, and copying their values
 * into plain diagnostics objects. Collect builds the full snapshot, section by section, then adds
 * mixers and one entry per member, while CollectForHistory builds a lighter sample that skips the
 * local member and omits event histories. Audio-repair counts are read under a lock through a
 * details cache and a statistics tracker, which also carry a reset flag. Voice-changer values
 * start from managed state and are overwritten by native-core values whenever the core reports
 * diagnostics. Most missing sources turn into null, 0, -1 or an "unavailable" status rather than
 * an exception.
 */
using PribeZa.NativeBridge;
using PribeZa.PluginHost;
using PribeZa.VstBridge;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;

namespace PribeZa.Mcp
{
    public static partial class LocalDiagnosticsCollector
    {
        /// <summary>
        /// Serialises ReadAudioRepairStatistics. In the code shown, the tracker and the details
        /// cache below are touched only inside this lock, so a reset request and a plain read
        /// cannot interleave their updates.
        /// </summary>
        private static readonly object audioRepairStatisticsGate = new();
        /// <summary>
        /// Combines the current counts and raw details into the returned snapshot. It receives the
        /// reset flag and the capture time on every call.
        /// </summary>
        private static readonly AudioRepairStatisticsTracker audioRepairStatistics = new();
        /// <summary>
        /// Decides which raw details a read reports. Its Select result replaces the freshly read
        /// value, so the reported details can differ from what the native core returned on this
        /// call.
        /// </summary>
        private static readonly AudioRepairDetailsCache audioRepairDetailsCache = new();
        /// <summary>
        /// Shared empty breakdown handed to every history sample while allocation diagnostics are
        /// off. This avoids calling GetAsioCallbackPhaseBreakdown for those samples, and every such
        /// sample refers to this same instance.
        /// </summary>
        private static readonly AsioCallbackPhaseBreakdown EmptyPhaseBreakdown = new();

        /// <summary>
        /// Converts an unsigned count to a signed one, clamping instead of wrapping. For example, 5
        /// stays 5, while 2^63 or anything larger becomes long.MaxValue rather than a negative
        /// number.
        /// </summary>
        internal static long Saturate(ulong value)
        {
            return value <= long.MaxValue ? (long)value : long.MaxValue;
        }

        /// <summary>
        /// Runs the full non-resetting read, including the details step and the tracker capture,
        /// and keeps only the role counts.
        /// </summary>
        public static AudioRepairCountsSnapshot CollectAudioRepairCounts()
        {
            return CollectAudioRepairDetails().Counts;
        }

        /// <summary>
        /// Non-resetting read. Repeated calls report the tracker's state without clearing anything.
        /// </summary>
        public static AudioRepairDetailsSnapshot CollectAudioRepairDetails()
        {
            return ReadAudioRepairStatistics(reset: false);
        }

        /// <summary>
        /// Same read as CollectAudioRepairDetails, but with reset set to true for both the details
        /// cache and the statistics tracker. The snapshot it returns is the one produced in that
        /// resetting pass.
        /// </summary>
        public static AudioRepairDetailsSnapshot ResetAudioRepairDisplay()
        {
            return ReadAudioRepairStatistics(reset: true);
        }

        /// <summary>
        /// Reads the native repair counters and details for the monitor and broadcast roles, then
        /// builds a snapshot whose per-role status explains why a role has no data. The whole
        /// sequence runs under the gate so cache and tracker updates stay ordered.
        /// </summary>
        private static AudioRepairDetailsSnapshot ReadAudioRepairStatistics(bool reset)
        {
            lock (audioRepairStatisticsGate)
            {
                var audio = AudioEngine.Instance;
                // A role is readable only when its telemetry route is Native. Broadcast also
                // requires the native broadcast mixer to be in use, so a native route that mixes
                // in managed code still counts as unreadable.
                audio.GetTelemetryRoutes(out var monitorRoute, out _, out var broadcastRoute, out _);
                bool canReadMonitor = monitorRoute == AudioRoute.Native;
                bool canReadBroadcast = broadcastRoute == AudioRoute.Native && audio.UsingNativeBroadcastMixer;

                // Default for both roles. It survives for any role that is not readable, whether
                // the counters are read or not.
                var monitor = AudioRepairRoleCounts.Unavailable("not_native_or_stopped");
                var broadcast = AudioRepairRoleCounts.Unavailable("not_native_or_stopped");
                var core = AsioManager.InstanceOrNull?.NativeCore;
                bool detailsAvailable = false;
                AudioRepairRawDetails? rawDetails = null;
                // A single TryReadPlcRepairCounts call fills both roles from the same struct, so
                // monitor and broadcast counts come from one read. The call is skipped entirely
                // when neither role is readable or there is no native core.
                if ((canReadMonitor || canReadBroadcast) &&
                    core != null &&
                    core.TryReadPlcRepairCounts(out var counts))
                {
                    if (canReadMonitor)
                        monitor = new AudioRepairRoleCounts(true, "native", counts.MonitorLate, counts.MonitorLoss, counts.MonitorDrop);
                    if (canReadBroadcast)
                        broadcast = new AudioRepairRoleCounts(true, "native", counts.BroadcastLate, counts.BroadcastLoss, counts.BroadcastDrop);
                }
                else
                {
                    // Reached when no role is readable, there is no core, or the counter read
                    // failed. Only readable roles are relabelled here, so a non-native role still
                    // reports not_native_or_stopped.
                    if (canReadMonitor) monitor = AudioRepairRoleCounts.Unavailable("counter_api_unavailable");
                    if (canReadBroadcast) broadcast = AudioRepairRoleCounts.Unavailable("counter_api_unavailable");
                }

                // Details are read independently of the counts. When this read fails, rawDetails
                // stays null and detailsAvailable stays false, even if the counts succeeded.
                if ((canReadMonitor || canReadBroadcast) &&
                    core != null &&
                    core.TryReadPlcRepairDetails(out var details))
                {
                    detailsAvailable = true;
                    rawDetails = new AudioRepairRawDetails(
                        details.Generation,
                        details.ConnectionEpoch,
                        details.SampleRate,
                        details.ActivePeers,
                        MapRepairDetails(details.Monitor),
                        MapRepairDetails(details.Broadcast));
                }
                // Must run after the details read and before Capture, so the tracker sees whatever
                // the cache chooses, including when no fresh details were read.
                rawDetails = audioRepairDetailsCache.Select(core, rawDetails, reset);
                // The snapshot also records the current underrun-repair setting, so a reader can
                // tell whether repair was switched on when the counts were taken.
                var counts2 = new AudioRepairCountsSnapshot(
                    AppSetting.Instance.sessionSetting.underrunRepair, monitor, broadcast);
                // The with expression overrides DetailsFresh after Capture. It is true only when
                // this call read details from the core, even if the cache supplied details from an
                // earlier read.
                var snapshot = audioRepairStatistics.Capture(
                    counts2,
                    rawDetails,
                    core,
                    DateTimeOffset.Now,
                    reset) with { DetailsFresh = detailsAvailable };
                // When no details are available from either source but the core exists and has not
                // flagged details as unsupported, every role whose counts were read is marked
                // snapshot_pending. For example, monitor readable with counts while both the read
                // and the cache yield null gives Monitor.Status = "snapshot_pending" and leaves
                // Broadcast as it was.
                if (rawDetails == null && core != null && !core.PlcRepairDetailsUnsupported)
                {
                    if (monitor.Available)
                        snapshot = snapshot with { Monitor = snapshot.Monitor with { Status = "snapshot_pending" } };
                    if (broadcast.Available)
                        snapshot = snapshot with { Broadcast = snapshot.Broadcast with { Status = "snapshot_pending" } };
                }
                return snapshot;
            }
        }

        /// <summary>
        /// Copies the native per-route repair struct into the managed metrics one field at a time.
        /// Any field added to the native struct stays invisible in diagnostics until it is also
        /// assigned here.
        /// </summary>
        private static AudioRepairMetrics MapRepairDetails(
            NativeAudioCoreInterop.SsAudioPlcRepairRouteDetails value)
        {
            return new AudioRepairMetrics
            {
                Started = value.Started,
                Completed = value.Completed,
                Filled = value.Filled,
                Insufficient = value.Insufficient,
                Excluded = value.Excluded,
                Interrupted = value.Interrupted,
                ActiveEpisodes = value.ActiveEpisodes,
                ActiveMissingFrames = value.ActiveMissingFrames,
                LateEpisodes = value.LateEpisodes,
                KnownGapEpisodes = value.KnownGapEpisodes,
                MissingFrames = value.MissingFrames,
                PredictedFrames = value.PredictedFrames,
                BridgeFrames = value.BridgeFrames,
                SilentFrames = value.SilentFrames,
                UnfilledFrames = value.UnfilledFrames,
                NoHistoryFrames = value.NoHistoryFrames,
                BudgetFrames = value.BudgetFrames,
                DecayFrames = value.DecayFrames,
                PredictorFailureFrames = value.PredictorFailureFrames,
                OffFrames = value.OffFrames,
                SuppressedFrames = value.SuppressedFrames,
                DeferredEpisodes = value.DeferredEpisodes,
                RecoveryEvents = value.RecoveryEvents,
                RecoveryFrames = value.RecoveryFrames,
                SpliceEvents = value.SpliceEvents,
                DirectJoinEvents = value.DirectJoinEvents,
                MaxGapFrames = value.MaxGapFrames,
                MaxCompletedGapFrames = value.MaxCompletedGapFrames,
                AnalysisPasses = value.AnalysisPasses,
                MaxAnalysisUs = value.MaxAnalysisUs,
                ActiveUnfilledFrames = value.ActiveUnfilledFrames,
                ActiveExcludedFrames = value.ActiveExcludedFrames,
                AppliedLate = value.AppliedLate,
                AppliedKnown = value.AppliedKnown,
                AppliedDrop = value.AppliedDrop,
                InterruptedMissingFrames = value.InterruptedMissingFrames,
                RecoveryFailures = value.RecoveryFailures
            };
        }

        /// <summary>
        /// Builds the compact periodic sample. It has the same ASIO and network counters as
        /// Collect, but no event histories, no room or mixer sections, and entries only for remote
        /// members.
        /// </summary>
        public static DiagnosticsHistorySample CollectForHistory()
        {
            var session = SessionManager.Instance;
            var client = session.Client;
            var setting = AppSetting.Instance;
            var asioMgr = AsioManager.Instance;

            var me = client.GetMyConnection();
            var conns = client.GetConnections();
            var now = DateTime.Now;
            // Tick is UTC Unix milliseconds and is used as the query time for the per-peer rate
            // windows. The local DateTime now is used for the age calculations.
            long tick = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            int sampleRate = AudioMixer.SampleRate;
            var vstBridge = BuildVstBridge(DateTimeOffset.Now);
            // Voice-changer values are built from managed state first, and the overlay replaces
            // them with native-core values when the core answers.
            var voiceChanger = OverlayNativeVoiceChanger(BuildVoiceChanger(setting.sessionSetting.micVoiceChanger));

            // AsioRunning is true only when the ASIO manager runs and none of its native WASAPI,
            // VST or clock modes is active. Callback phases fall back to the shared empty
            // breakdown unless allocation diagnostics are enabled.
            var hist = new DiagnosticsHistorySample
            {
                CapturedAt = now,
                CapturedAtUnixMs = tick,
                Audio = new DiagnosticsHistoryAudio
                {
                    AsioRunning = asioMgr.IsRunning && !asioMgr.IsNativeWasapiActive && !asioMgr.IsNativeVstActive && !asioMgr.IsNativeClockActive,
                    WasapiRunning = AudioEngine.Instance.IsBroadcastRunning,
                    InputMode = setting.asioSetting.audioInputMode ?? "ASIO",
                    AsioDevice = setting.asioSetting.asioDeviceName,
                    SampleRate = sampleRate,
                    ObservedAsioBufferSamples = asioMgr.ObservedAsioBufferSamples,
                    ObservedAsioBufferMs = asioMgr.ObservedAsioBufferMs,
                    ObservedAsioCallbackIntervalMs = asioMgr.ObservedAsioCallbackIntervalMs,
                    ObservedAsioCallbackMaxIntervalMs = asioMgr.ObservedAsioCallbackMaxIntervalMs,
                    ObservedAsioCallbackProcessingMs = asioMgr.ObservedAsioCallbackProcessingMs,
                    ObservedAsioCallbackProcessingMaxMs = asioMgr.ObservedAsioCallbackProcessingMaxMs,
                    ObservedAsioCallbackDeadlineMissCount = asioMgr.ObservedAsioCallbackDeadlineMissCount,
                    ObservedAsioCallbackRecent10Sec = asioMgr.GetAsioCallbackWindowStats(10),
                    ObservedAsioCallbackRecent60Sec = asioMgr.GetAsioCallbackWindowStats(60),
                    ObservedAsioInputProcessingMs = asioMgr.ObservedAsioInputProcessingMs,
                    ObservedAsioInputProcessingMaxMs = asioMgr.ObservedAsioInputProcessingMaxMs,
                    ObservedAsioInputDeadlineMissCount = asioMgr.ObservedAsioInputDeadlineMissCount,
                    ObservedAsioInputRecent10Sec = asioMgr.GetAsioInputProcessingWindowStats(10),
                    ObservedAsioInputRecent60Sec = asioMgr.GetAsioInputProcessingWindowStats(60),
                    ObservedAsioPlaybackProcessingMs = asioMgr.ObservedAsioPlaybackProcessingMs,
                    ObservedAsioPlaybackProcessingMaxMs = asioMgr.ObservedAsioPlaybackProcessingMaxMs,
                    ObservedAsioPlaybackDeadlineMissCount = asioMgr.ObservedAsioPlaybackDeadlineMissCount,
                    ObservedAsioPlaybackRecent10Sec = asioMgr.GetAsioPlaybackProcessingWindowStats(10),
                    ObservedAsioPlaybackRecent60Sec = asioMgr.GetAsioPlaybackProcessingWindowStats(60),
                    ObservedAsioCallbackPhases = AllocationDiagnostics.IsEnabled
                        ? asioMgr.GetAsioCallbackPhaseBreakdown()
                        : EmptyPhaseBreakdown,
                    SendVoiceEnabled = setting.sessionSetting.isSendVoice,
                    MicMuted = session.MicMuted,
                },
                Network = new DiagnosticsHistoryNetwork
                {
                    SendQueueDepth = client.SendQueueDepth,
                    SendDropCount = client.SendDropCount,
                    LastSendDropAgeMs = client.LastSendDropAgeMs,
                    RecvQueueDepth = client.RecvQueueDepth,
                    RecvDropCount = client.RecvDropCount,
                    LastRecvDropAgeMs = client.LastRecvDropAgeMs,
                    RecvUnknownPeerDropCount = client.RecvUnknownPeerDropCount,
                    LastRecvUnknownPeerDropAgeMs = client.LastRecvUnknownPeerDropAgeMs,
                    RecvServerBinaryDropCount = client.RecvServerBinaryDropCount,
                    LastRecvServerBinaryDropAgeMs = client.LastRecvServerBinaryDropAgeMs,
                },
                VstBridge = new DiagnosticsHistoryVstBridge
                {
                    IsRunning = vstBridge.IsRunning,
                    SessionCount = vstBridge.SessionCount,
                    Sessions = DiagnosticsHistory.BuildVstSessions(vstBridge.Sessions),
                },
                VoiceChanger = new DiagnosticsHistoryVoiceChanger
                {
                    Enabled = voiceChanger.EnabledInSettings,
                    IsActive = voiceChanger.IsActive,
                    LatencyMs = voiceChanger.LatencyMs,
                    ProcessedBlocks = voiceChanger.ProcessedBlocks,
                    OverBudgetBlocks = voiceChanger.OverBudgetBlocks,
                    SilencedBlocks = voiceChanger.SilencedBlocks,
                    FailedBlocks = voiceChanger.FailedBlocks,
                    GateVoiceSamples = voiceChanger.GateVoiceSamples,
                    GateSilencedSamples = voiceChanger.GateSilencedSamples,
                    GateSilencedEvents = voiceChanger.GateSilencedEvents,
                },
            };

            // The local connection is skipped, so Members holds only remote peers. Their order
            // follows GetConnections.
            foreach (var c in conns)
            {
                if (c.IsMe) continue;
                // The playback stream is null when there is no playback mixer or it holds no
                // stream under this user name. Both LastPlaybackPacketAgeMs and PacketsReceivedFor
                // handle null.
                var playbackStream = session.PlaybackAudioMixer?.GetStream(c.UserName);
                // Both rates use a 10-second window ending at tick. When a rate is not Valid,
                // every field that comes from it is null rather than zero.
                var remoteRate = c.GetRemoteRate(tick, 10000L);
                var localRate = c.GetLocalRate(tick, 10000L);
                // Age values are clamped at 0. ProbeRttMs is null unless positive. PingTime is
                // multiplied by 1000, so 0.025 becomes 25 ms, and a non-positive value gives null.
                // Split forward and backward latency appear only when HasSplitLatency is set.
                hist.Members.Add(new DiagnosticsHistoryMember
                {
                    Name = c.UserName,
                    Address = c.Address,
                    Port = c.Port,
                    LocalAddress = c.LocalAddress,
                    LocalPort = c.LocalPort,
                    IsLan = c.GetLanConnectionState(me, Environment.TickCount64) == LanConnectionState.Connected,
                    LastMemberListUpdateAgeMs = Math.Max(0L, (long)(now - c.LastUpdate).TotalMilliseconds),
                    LastPlaybackPacketAgeMs = GetAgeMs(playbackStream?.LastUpdateTime, now),
                    ProbeRttMs = c.ProbeRttMs > 0 ? c.ProbeRttMs : null,
                    PingMs = c.PingTime > 0 ? c.PingTime * 1000.0 : null,
                    HasSplitLatency = c.HasSplitLatency,
                    ForwardMs = c.HasSplitLatency ? c.ForwardLatencyMs : null,
                    BackwardMs = c.HasSplitLatency ? c.BackwardLatencyMs : null,
                    PlaybackPacketsReceived = PacketsReceivedFor(c.UserName, playbackStream),
                    RemoteUnderrunRate = remoteRate.Valid ? remoteRate.UnderrunRate : null,
                    RemoteSeqSkipRate = remoteRate.Valid ? remoteRate.SeqSkipRate : null,
                    RemoteLatestSampleAgeMs = remoteRate.Valid ? remoteRate.LatestSampleAgeMs : null,
                    LocalUnderrunRate = localRate.Valid ? localRate.UnderrunRate : null,
                    LocalSeqSkipRate = localRate.Valid ? localRate.SeqSkipRate : null,
                    LocalLatestSampleAgeMs = localRate.Valid ? localRate.LatestSampleAgeMs : null,
                });
            }
            return hist;
        }

        /// <summary>
        /// Reports recording state plus the latest storage estimate. It flags the estimate unusable
        /// when it is stale or disagrees with the recorder.
        /// </summary>
        private static RecordingStorageDiagnostics CollectRecordingStorage()
        {
            bool recording = PlaybackRecorder.Instance.IsRecording;
            var estimate = RecordingStorageMonitor.Instance.Latest;
            // With no estimate yet, only IsRecording is set and every estimate field keeps its
            // default.
            if (estimate == null)
            {
                return new RecordingStorageDiagnostics { IsRecording = recording };
            }
            // Age is measured against UtcNow because the estimate stores its capture time in UTC.
            long ageMs = (long)(DateTime.UtcNow - estimate.CapturedAtUtc).TotalMilliseconds;
            // 古い推定やレコーダの状態と食い違う推定は「評価できない」扱いにする。
            // Free/Write は観測値なので残す。
            bool available = estimate.Recording == recording
                && ageMs <= 30000L;
            // Only RemainingSeconds is withheld when unavailable; the observed values are always
            // copied. For example, an estimate captured 45 s ago gives EstimateAvailable false and
            // RemainingSeconds null, but FreeBytes and WriteBytesPerSec keep their values.
            return new RecordingStorageDiagnostics
            {
                IsRecording = recording,
                EstimateAvailable = available,
                FreeBytes = estimate.FreeBytes,
                WriteBytesPerSec = estimate.WriteBytesPerSecond,
                RemainingSeconds = available ? estimate.RemainingSeconds : null,
                PostProcessFactor = estimate.PostProcessFactor,
                RateMeasured = estimate.Measured,
                EstimateAgeMs = ageMs,
            };
        }

        /// <summary>
        /// Builds the full diagnostics snapshot. When includeEventHistories is false, the ASIO,
        /// WASAPI, delay-step and render-burst event lists become empty lists, and the stall
        /// watchdog report is asked for without histories.
        /// </summary>
        public static DiagnosticsSnapshot Collect(bool includeEventHistories = true)
        {
            var session = SessionManager.Instance;
            var client = session.Client;
            var setting = AppSetting.Instance;
            var asioMgr = AsioManager.Instance;

            var me = client.GetMyConnection();
            var conns = client.GetConnections();
            var now = DateTime.Now;
            long tick = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            int sampleRate = AudioMixer.SampleRate;
            // Both the network connection classification and the broadcast native-render
            // diagnostics are read once here and reused across the sections below.
            var connInfo = NetworkConnectionMonitor.Current;
            // When the native-render diagnostics are unavailable, every NativeWasapi and
            // NativeBroadcast field below is forced to 0 or false instead of being read from the
            // out struct.
            bool nativeHasAudio = AudioEngine.Instance.TryGetBroadcastNativeRenderDiagnostics(
                out var nativeRender);

            // Runtime is filled first, using the same now that is recorded as CapturedAt.
            var diag = new DiagnosticsSnapshot
            {
                CapturedAt = now,
                CapturedAtUnixMs = tick,
                Runtime = BuildRuntime(now),
            };

            // Room and user name become empty strings when there is no local connection.
            // EffectiveMaxMembers is 0 unless the plan maximum is positive. Delay milliseconds use
            // SamplesToMs, so at 48000 Hz a delay of 480 samples reads 10 ms.
            diag.Room = new RoomDiagnostics
            {
                RoomName = me?.RoomName ?? "",
                MyName = me?.UserName ?? "",
                MemberCount = conns.Length,
                PlanMaxMembers = session.CloudRoom.MaxMembers,
                EffectiveMaxMembers = session.CloudRoom.MaxMembers > 0
                    ? session.CloudRoom.EffectiveMaxMembers : 0,
                SyncTargetName = session.SyncTargetName,
                CurrentAsioDelaySamples = session.CurrentAsioDelaySamples,
                CurrentAsioDelayMs = SamplesToMs(session.CurrentAsioDelaySamples, sampleRate),
                CurrentWasapiDelaySamples = session.CurrentSyncDelaySamples,
                CurrentWasapiDelayMs = SamplesToMs(session.CurrentSyncDelaySamples, sampleRate),
                PeakRoundTripMs = session.PeakRoundTripMs,
            };
            // The native audio core and recording sections are independent of the audio section,
            // so their position in the sequence does not matter.
            diag.NativeAudioCore = CollectNativeAudioCore();
            diag.Recording = CollectRecordingStorage();
            // Unlike the history sample, this section always reads the callback phase breakdown.
            // BroadcastNativeRender requires native data and render State equal to 2. Master
            // volume dB values are null when the linear-to-dB conversion yields negative infinity.
            // BufferAutoExtraMs passes through BufferAutoPolicy.ClampExtraMs, and the RTMP sink is
            // built from a TryGetRtmpDiagnostics call made inline.
            diag.Audio = new AudioDiagnostics
            {
                AsioRunning = asioMgr.IsRunning && !asioMgr.IsNativeWasapiActive && !asioMgr.IsNativeVstActive && !asioMgr.IsNativeClockActive,
                WasapiRunning = AudioEngine.Instance.IsBroadcastRunning,
                TestPumpRunning = asioMgr.IsTestPumpRunning,
                ManagedPeerProcessing = ManagedPeerDemand.GetSnapshot(),
                MonitorRoleState = AudioEngine.Instance.MonitorState.ToString(),
                BroadcastRoleState = AudioEngine.Instance.BroadcastState.ToString(),
                MonitorBackendKind = AudioEngine.Instance.MonitorBackendKind.ToString(),
                MonitorBackendDisplay = AudioEngine.Instance.MonitorBackendDisplay,
                MonitorWasapiRoute = AudioEngine.Instance.MonitorWasapiRoute.ToString(),
                MonitorWasapiManagedReason = AudioEngine.Instance.MonitorWasapiManagedReason,
                MonitorCaptureShortPending = AudioEngine.Instance.MonitorCaptureShortPendingReason,
                MonitorVstRoute = AudioEngine.Instance.MonitorVstRoute.ToString(),
                MonitorVstManagedReason = AudioEngine.Instance.MonitorVstManagedReason,
                MonitorAllocatedRenderBufferMs = AudioEngine.Instance.MonitorStatus.AllocatedRenderBufferMs,
                MonitorAllocatedCaptureBufferMs = AudioEngine.Instance.MonitorStatus.AllocatedCaptureBufferMs,
                MonitorWasapiDropouts = MonitorWasapiDropoutDiagnostics.From(
                    AudioEngine.Instance.GetMonitorWasapiDropouts()),
                NativeWasapiReopenCount = AudioEngine.Instance.NativeWasapiReopenCount,
                NativeWasapiReopenFallbackCount = AudioEngine.Instance.NativeWasapiReopenFallbackCount,
                NativeWasapiReopenFailureCount = AudioEngine.Instance.NativeWasapiReopenFailureCount,
                NativeWasapiLastRecovery = AudioEngine.Instance.NativeWasapiLastRecovery,
                MonitorRecoveryRetrying = AudioEngine.Instance.MonitorRecoveryRetrying,
                MonitorRecoveryRetries = AudioEngine.Instance.MonitorRecoveryRetries,
                MonitorRecoveryNextRetryInMs = AudioEngine.Instance.MonitorRecoveryNextRetryInMs,
                MonitorRecoveryReason = AudioEngine.Instance.MonitorRecoveryReason,
                MonitorRecoveryLastError = AudioEngine.Instance.MonitorRecoveryLastError,
                MonitorRecoveryCount = AudioEngine.Instance.MonitorRecoveryCount,
                MonitorNativeReturnWaiting = AudioEngine.Instance.MonitorNativeReturnWaiting,
                MonitorNativeReturnAttempts = AudioEngine.Instance.MonitorNativeReturnAttempts,
                MonitorNativeReturnCount = AudioEngine.Instance.MonitorNativeReturnCount,
                MonitorNativeReturnNextInMs = AudioEngine.Instance.MonitorNativeReturnNextInMs,
                MonitorNativeReturnLastError = AudioEngine.Instance.MonitorNativeReturnLastError,
                BroadcastLastError = AudioEngine.Instance.BroadcastLastError,
                BroadcastEventSync = AudioEngine.Instance.BroadcastStatus.EventDriven,
                BroadcastXruns = AudioEngine.Instance.BroadcastStatus.Xruns,
                BroadcastNativeRender = nativeHasAudio && nativeRender.State == 2,
                NativeWasapiLastHresult = nativeHasAudio ? nativeRender.LastHresult : 0,
                NativeWasapiEndpointBufferFrames = nativeHasAudio ? nativeRender.EndpointBufferFrames : 0,
                NativeWasapiRingFillFrames = nativeHasAudio ? nativeRender.RingFillFrames : 0,
                NativeWasapiRingCapacityFrames = nativeHasAudio ? nativeRender.RingCapacityFrames : 0,
                NativeWasapiStartThresholdFrames = nativeHasAudio ? nativeRender.StartThresholdFrames : 0,
                NativeWasapiMaxWakeGapUs = nativeHasAudio ? nativeRender.MaxWakeGapUs : 0,
                NativeWasapiFramesWritten = nativeHasAudio ? nativeRender.FramesWritten : 0,
                NativeWasapiRingOverrunFrames = nativeHasAudio ? nativeRender.RingOverrunFrames : 0,
                NativeWasapiFramesRendered = nativeHasAudio ? nativeRender.FramesRendered : 0,
                NativeWasapiSilenceFrames = nativeHasAudio ? nativeRender.SilenceFrames : 0,
                NativeWasapiUnderrunEvents = nativeHasAudio ? nativeRender.UnderrunEvents : 0,
                NativeWasapiUnderrunFrames = nativeHasAudio ? nativeRender.UnderrunFrames : 0,
                NativeWasapiRenderWakeCount = nativeHasAudio ? nativeRender.RenderWakeCount : 0,
                NativeWasapiAbsorbedEvents = nativeHasAudio ? nativeRender.AbsorbedEvents : 0,
                NativeWasapiAbsorbedFrames = nativeHasAudio ? nativeRender.AbsorbedFrames : 0,
                NativeWasapiEndpointFloorFrames = nativeHasAudio ? nativeRender.EndpointFloorFrames : 0,
                NativeBroadcastMixerActive = nativeHasAudio && nativeRender.NativeMixActive != 0,
                NativeBroadcastSourceFillFrames = nativeHasAudio ? nativeRender.SourceRingFillFrames : 0,
                NativeBroadcastSourceCapacityFrames = nativeHasAudio ? nativeRender.SourceRingCapacityFrames : 0,
                NativeBroadcastEnabledPeers = nativeHasAudio ? nativeRender.EnabledPeerCount : 0,
                NativeBroadcastMaxMixerGapUs = nativeHasAudio ? nativeRender.MaxMixerGapUs : 0,
                NativeBroadcastSourceTapFrames = nativeHasAudio ? nativeRender.SourceTapFrames : 0,
                NativeBroadcastSourceOverrunFrames = nativeHasAudio ? nativeRender.SourceOverrunFrames : 0,
                NativeBroadcastMixedFrames = nativeHasAudio ? nativeRender.MixedFrames : 0,
                NativeBroadcastSourceUnderrunEvents = nativeHasAudio ? nativeRender.SourceUnderrunEvents : 0,
                NativeBroadcastServoDropFrames = nativeHasAudio ? nativeRender.ServoDropFrames : 0,
                NativeBroadcastServoInsertFrames = nativeHasAudio ? nativeRender.ServoInsertFrames : 0,
                NativeBroadcastMixerWakeCount = nativeHasAudio ? nativeRender.MixerWakeCount : 0,
                BroadcastBackendKind = AudioEngine.Instance.BroadcastBackendKind.ToString(),
                BroadcastBackendDisplay = AudioEngine.Instance.BroadcastBackendDisplay,
                BroadcastAsioRoute = AudioEngine.Instance.BroadcastAsioRoute.ToString(),
                BroadcastAsioManagedReason = AudioEngine.Instance.BroadcastAsioManagedReason,
                BroadcastDropouts = BroadcastDropoutDiagnostics.From(
                    AudioEngine.Instance.GetBroadcastDropouts()),
                NativeBroadcastAsioSink = NativeBroadcastAsioSinkDiagnostics.From(
                    nativeHasAudio, in nativeRender),
                NativeBroadcastRtmpSink = NativeBroadcastRtmpSinkDiagnostics.From(
                    AudioEngine.Instance.TryGetRtmpDiagnostics(
                        out var nativeRtmp),
                    in nativeRtmp,
                    setting.broadcastAudioSetting.Rtmp.service),
                RtmpPublishRequested = AudioEngine.Instance.RtmpPublishRequested,
                NativeBroadcastObsSink = NativeBroadcastObsSinkDiagnostics.From(
                    AudioEngine.Instance.GetObsStatus()),
                AppAudio = AppAudioDiagnostics.From(
                    setting.appAudioSetting,
                    AppAudioCapture.Read()),
                RtmpBroadcastReopenCount = AudioEngine.Instance.RtmpBroadcastReopenCount,
                RtmpBroadcastReopenFailureCount = AudioEngine.Instance.RtmpBroadcastReopenFailureCount,
                RtmpBroadcastLastRecovery = AudioEngine.Instance.RtmpBroadcastLastRecovery,
                NativeAsioBroadcastReopenCount = AudioEngine.Instance.NativeAsioBroadcastReopenCount,
                NativeAsioBroadcastReopenFallbackCount = AudioEngine.Instance.NativeAsioBroadcastReopenFallbackCount,
                NativeAsioBroadcastReopenFailureCount = AudioEngine.Instance.NativeAsioBroadcastReopenFailureCount,
                NativeAsioBroadcastLastRecovery = AudioEngine.Instance.NativeAsioBroadcastLastRecovery,
                MonitorLastError = AudioEngine.Instance.MonitorLastError,
                MonitorLastWarning = AudioEngine.Instance.MonitorLastWarning,
                BroadcastLastWarning = AudioEngine.Instance.BroadcastLastWarning,
                MonitorOpenedDevice = AudioEngine.Instance.MonitorStatus.OpenedDeviceName,
                MonitorOpenedDeviceHow = AudioEngine.Instance.MonitorStatus.OpenedDeviceHow,
                BroadcastOpenedDevice = AudioEngine.Instance.BroadcastStatus.OpenedDeviceName,
                BroadcastOpenedDeviceHow = AudioEngine.Instance.BroadcastStatus.OpenedDeviceHow,
                MonitorEventSync = AudioEngine.Instance.MonitorStatus.EventDriven,
                MonitorXruns = AudioEngine.Instance.MonitorStatus.Xruns,
                SampleRate = sampleRate,
                MonitorRoleBackend = setting.ResolvedMonitorBackend,
                BroadcastRoleBackend = setting.ResolvedBroadcastBackend,
                BroadcastRoleEnabled = setting.wasapiSetting.enabled,
                BroadcastMuted = setting.outputSetting.wasapiMasterMuted,
                InputMode = setting.asioSetting.audioInputMode ?? "ASIO",
                AsioDevice = setting.asioSetting.asioDeviceName,
                ObservedAsioBufferSamples = asioMgr.ObservedAsioBufferSamples,
                ObservedAsioBufferMs = asioMgr.ObservedAsioBufferMs,
                ObservedAsioCallbackIntervalMs = asioMgr.ObservedAsioCallbackIntervalMs,
                ObservedAsioCallbackMaxIntervalMs = asioMgr.ObservedAsioCallbackMaxIntervalMs,
                ObservedAsioCallbackProcessingMs = asioMgr.ObservedAsioCallbackProcessingMs,
                ObservedAsioCallbackProcessingMaxMs = asioMgr.ObservedAsioCallbackProcessingMaxMs,
                ObservedAsioCallbackDeadlineMissCount = asioMgr.ObservedAsioCallbackDeadlineMissCount,
                AsioStatsFromNativePump = asioMgr.IsNativePumpMode,
                ObservedAsioWarmupSkippedCallbacks = asioMgr.ObservedAsioWarmupSkippedCallbacks,
                ObservedAsioServicePeriodMs = asioMgr.ObservedAsioServicePeriodMs,
                ObservedAsioBlocksPerService = asioMgr.ObservedAsioBlocksPerService,
                AsioIntervalRatioBounds = AsioManager.AsioIntervalRatioBoundsForJson,
                ObservedAsioCallbackRecent10Sec = asioMgr.GetAsioCallbackWindowStats(10),
                ObservedAsioCallbackRecent60Sec = asioMgr.GetAsioCallbackWindowStats(60),
                ObservedAsioInputProcessingMs = asioMgr.ObservedAsioInputProcessingMs,
                ObservedAsioInputProcessingMaxMs = asioMgr.ObservedAsioInputProcessingMaxMs,
                ObservedAsioInputDeadlineMissCount = asioMgr.ObservedAsioInputDeadlineMissCount,
                ObservedAsioInputRecent10Sec = asioMgr.GetAsioInputProcessingWindowStats(10),
                ObservedAsioInputRecent60Sec = asioMgr.GetAsioInputProcessingWindowStats(60),
                ObservedAsioPlaybackProcessingMs = asioMgr.ObservedAsioPlaybackProcessingMs,
                ObservedAsioPlaybackProcessingMaxMs = asioMgr.ObservedAsioPlaybackProcessingMaxMs,
                ObservedAsioPlaybackDeadlineMissCount = asioMgr.ObservedAsioPlaybackDeadlineMissCount,
                ObservedAsioPlaybackRecent10Sec = asioMgr.GetAsioPlaybackProcessingWindowStats(10),
                ObservedAsioPlaybackRecent60Sec = asioMgr.GetAsioPlaybackProcessingWindowStats(60),
                ObservedAsioCallbackPhases = asioMgr.GetAsioCallbackPhaseBreakdown(),
                ObservedAsioDeadlineMissEvents = includeEventHistories
                    ? asioMgr.GetAsioDeadlineMissEvents(0)
                    : new List<AsioDeadlineMissEventDiagnostics>(),
                ObservedAsioIntervalOverEvents = includeEventHistories
                    ? asioMgr.GetAsioIntervalOverEvents(0)
                    : new List<AsioCallbackIntervalEventDiagnostics>(),
                WasapiLowWaterEvents = includeEventHistories
                    ? AudioStream.GetWasapiLowWaterEvents()
                    : new List<WasapiLowWaterEventDiagnostics>(),
                DelayStepEvents = includeEventHistories
                    ? AudioStream.GetDelayStepEvents()
                    : new List<DelayStepEventDiagnostics>(),
                WasapiRenderBurstEvents = includeEventHistories
                    ? MyWaveProvider.GetRenderBurstEvents()
                    : new List<WasapiRenderBurstEventDiagnostics>(),
                UseAsio = setting.asioSetting.useAsio,
                PlayChannels = setting.asioSetting.playChannels,
                MicChannels = setting.asioSetting.micChannels,
                SendMixerChannels = setting.asioSetting.sendMixerChannels,
                InputChannelOffset = setting.asioSetting.inputChannelOffset,
                OutputChannelOffset = setting.asioSetting.outputChannelOffset,
                AsioMasterVolume = setting.outputSetting.asioMasterVolume,
                AsioMasterVolumeDb = LinearToDbOrNull(setting.outputSetting.asioMasterVolume),
                WasapiMasterVolume = setting.outputSetting.wasapiMasterVolume,
                WasapiMasterVolumeDb = LinearToDbOrNull(setting.outputSetting.wasapiMasterVolume),
                ConfiguredBufferSettings = new ConfiguredBufferSettingsDiagnostics
                {
                    JitterBufferSamples = setting.sessionSetting.jitterBufferSize,
                    JitterBufferMs = SamplesToMs(setting.sessionSetting.jitterBufferSize, sampleRate),
                    MaxBufferSizeSamples = setting.sessionSetting.maxBufferSize,
                    MaxBufferSizeMs = SamplesToMs(setting.sessionSetting.maxBufferSize, sampleRate),
                    AdaptiveJitter = setting.sessionSetting.adaptiveJitter,
                    AdaptiveMinSamples = setting.sessionSetting.adaptiveMinSamples,
                    AdaptiveMinMs = SamplesToMs(setting.sessionSetting.adaptiveMinSamples, sampleRate),
                    AdaptiveMultiplier = setting.sessionSetting.adaptiveMultiplier,
                    MaxJitterWeight = setting.sessionSetting.maxJitterWeight,
                    AutoTuneJitter = setting.sessionSetting.autoTuneJitter,
                    AutoTuneTargetUnderrunRate = setting.sessionSetting.autoTuneTargetUnderrunRate,
                    BufferPreset = AppSetting.ResolveBufferPresetName(setting.sessionSetting, sampleRate),
                    BufferAutoExtraMs = BufferAutoPolicy.ClampExtraMs(setting.sessionSetting.bufferAutoExtraMs),
                    PlcEnabled = setting.sessionSetting.plcEnabled,
                    UnderrunRepair = setting.sessionSetting.underrunRepair,
                    AggressiveDrain = setting.sessionSetting.aggressiveDrain,
                    MinimumPeerAsioBuffer = setting.sessionSetting.minimumPeerAsioBuffer,
                    AsioSyncDelay = setting.sessionSetting.asioSyncDelay,
                    WarnLossPerSec = setting.sessionSetting.warnLossPerSec,
                    WarnLossPercent = setting.sessionSetting.warnLossPercent,
                    WarnLatePerSec = setting.sessionSetting.warnLatePerSec,
                    WarnLatePercent = setting.sessionSetting.warnLatePercent,
                },
                ConfiguredWasapiSettings = new ConfiguredWasapiSettingsDiagnostics
                {
                    Enabled = setting.wasapiSetting.enabled,
                    Muted = setting.outputSetting.wasapiMasterMuted,
                    Device = setting.wasapiSetting.deviceName,
                    DriverBufferMs = setting.wasapiSetting.bufferMs,
                    AppBufferMs = setting.wasapiSetting.appBufferMs,
                },
                MicMuted = session.MicMuted,
                MicInputLevel = session.MicInputLevel,
                SendVoiceEnabled = setting.sessionSetting.isSendVoice,
                LocalPlaybackEnabled = setting.sessionSetting.isLocalPlayback,
                SelfMonitorVolume = setting.sessionSetting.selfMonitorVolume,
                SelfBroadcastVolume = setting.sessionSetting.selfBroadcastVolume,
                SelfOutputMuted = setting.sessionSetting.selfMonitorMuted,
                FecEnabled = setting.sessionSetting.fecEnabled,
                ProcessPriority = setting.sessionSetting.processPriority,
            };
            // Built the same way as in CollectForHistory: managed values first, then the native
            // overlay.
            diag.VoiceChanger = OverlayNativeVoiceChanger(BuildVoiceChanger(setting.sessionSetting.micVoiceChanger));
            diag.NoiseSuppressor = BuildNoiseSuppressor(setting.sessionSetting.micNoiseSuppressor);
            // Point 0 is the mic insert. The output insert points are gathered separately by
            // BuildOutputPluginInserts, and either result can be null when nothing is registered.
            diag.PluginInsert = BuildPluginInsert(setting.sessionSetting.micPluginInsert, 0);
            diag.OutputPluginInserts = BuildOutputPluginInserts(setting.sessionSetting);
            diag.MicAutoSetup = BuildMicAutoSetup(setting.sessionSetting.micAutoSetup);
            // The bridge snapshot uses its own DateTimeOffset.Now, so its session ages can differ
            // from the snapshot's now by the time the earlier sections took.
            diag.VstBridge = BuildVstBridge(DateTimeOffset.Now);
            // Wi-Fi signal and PHY are null unless the connection kind is Wifi, and the signal is
            // also null when negative. FrameBoundaryPopCount is 0 when there is no playback mixer.
            diag.Network = new NetworkDiagnostics
            {
                // 実際に使っている送信元 IP を診断に残して、ユーザー支援で切り分けしやすくする。
                DetectedLocalIPv4Address = client.LocalIPv4Address,
                BoundLocalPort = client.BoundLocalPort,
                RemoteDiagnosticsAllowed = setting.mcpSetting.allowRemoteDiagnostics,
                ConnectionKind = NetworkConnectionClassifier.TelemetryId(connInfo.Kind),
                ConnectionSummary = connInfo.Describe(),
                WifiSignalPercent = connInfo.Kind == NetworkKind.Wifi && connInfo.WifiSignalPercent >= 0
                    ? connInfo.WifiSignalPercent : null,
                WifiPhy = connInfo.Kind == NetworkKind.Wifi ? connInfo.WifiPhyId : null,
                ConnectionViaVirtualAdapter = connInfo.IsVirtual,
                CaptureSendDropCount = session.CaptureSendDropCount,
                LastCaptureSendDropAgeMs = session.LastCaptureSendDropAgeMs,
                CaptureSendQueueDepth = session.CaptureSendQueueDepth,
                SendQueueDepth = client.SendQueueDepth,
                SendDropCount = client.SendDropCount,
                LastSendDropAgeMs = client.LastSendDropAgeMs,
                RecvQueueDepth = client.RecvQueueDepth,
                RecvDropCount = client.RecvDropCount,
                LastRecvDropAgeMs = client.LastRecvDropAgeMs,
                RecvUnknownPeerDropCount = client.RecvUnknownPeerDropCount,
                LastRecvUnknownPeerDropAgeMs = client.LastRecvUnknownPeerDropAgeMs,
                RecvServerBinaryDropCount = client.RecvServerBinaryDropCount,
                LastRecvServerBinaryDropAgeMs = client.LastRecvServerBinaryDropAgeMs,
                AllSendPacingUs = client.AllSendPacingUsValue,
                LastAllSendTargetCount = client.LastAllSendTargetCount,
                LastAllSendElapsedUs = client.LastAllSendElapsedUs,
                // 再生ミキサーのフレーム境界ステップ検出数
                FrameBoundaryPopCount = session.PlaybackAudioMixer?.FrameBoundaryPopCount ?? 0,
            };

            // snapshot is the same object as diag; the steps below keep mutating it.
            var snapshot = diag;
            snapshot.StallWatchdog = StallWatchdog.Instance.GetReport(includeEventHistories);
            // Writes the upstream fields into diag.Room, so it must run after Room has been
            // assigned.
            FillUpstreamEstimate(snapshot.Room, conns, setting, sampleRate);
            // Outage ages are computed by subtracting the snapshot ticks from the
            // Environment.TickCount64 value read here.
            snapshot.LinkOutage = BuildLinkOutage(client.LinkOutage.Snapshot, Environment.TickCount64);

            // Always three entries, in the order send, playback and wasapi. A missing mixer still
            // adds an entry with Exists false.
            snapshot.Mixers.Add(BuildMixer("send", session.SendAudioMixer, now, sampleRate));
            snapshot.Mixers.Add(BuildMixer("playback", session.PlaybackAudioMixer, now, sampleRate));
            snapshot.Mixers.Add(BuildMixer("wasapi", session.BroadcastMixer, now, sampleRate));

            // Unlike the history sample, this loop includes the local connection, marked with
            // IsMe.
            foreach (var c in conns)
            {
                bool isLan = c.GetLanConnectionState(me, Environment.TickCount64) == LanConnectionState.Connected;
                var playbackStream = session.PlaybackAudioMixer?.GetStream(c.UserName);
                // 自分は手元で取得した状態、他メンバーは受信した状態
                var audioStatus = c.IsMe
                    ? PeerAudioStatusCapture.Capture()
                    : c.GetPeerAudioStatus();

                // AudioStatusAgeMs is set only for remote members whose status is present, clamped
                // at 0. PlaybackStream is null without a stream. Each side's quality is given both
                // over the 10-second window and as the latest rate.
                snapshot.Members.Add(new MemberDiagnostics
                {
                    Name = c.UserName,
                    Address = c.Address,
                    Port = c.Port,
                    LocalAddress = c.LocalAddress,
                    LocalPort = c.LocalPort,
                    IsMe = c.IsMe,
                    IsLan = isLan,
                    LastMemberListUpdateAgeMs = Math.Max(0L, (long)(now - c.LastUpdate).TotalMilliseconds),
                    LastPlaybackPacketAgeMs = GetAgeMs(playbackStream?.LastUpdateTime, now),
                    ProbeRttRawMs = c.ProbeRttRawMs > 0 ? c.ProbeRttRawMs : null,
                    ProbeRttMs = c.ProbeRttMs > 0 ? c.ProbeRttMs : null,
                    PingMs = c.PingTime > 0 ? c.PingTime * 1000.0 : null,
                    HasSplitLatency = c.HasSplitLatency,
                    ForwardMs = c.HasSplitLatency ? c.ForwardLatencyMs : null,
                    BackwardMs = c.HasSplitLatency ? c.BackwardLatencyMs : null,
                    NetRttMs = c.HasSplitLatency ? c.NetRttMs : null,
                    PeerDwellMs = c.HasSplitLatency ? c.PeerDwellMs : null,
                    SelfDwellMs = c.HasSplitLatency ? c.SelfDwellMs : null,
                    MicOffsetMs = c.MicOffsetMs,
                    AudioStatus = audioStatus,
                    AudioStatusAgeMs = !c.IsMe && audioStatus != null
                        ? Math.Max(0L, Environment.TickCount64 - audioStatus.ReceivedTick)
                        : null,
                    PlaybackStream = playbackStream != null
                        ? BuildMemberStream(c.UserName, playbackStream, now, sampleRate)
                        : null,
                    RemoteQuality10s = BuildQuality(c.GetRemoteRate(tick, 10000L)),
                    LocalQuality10s = BuildQuality(c.GetLocalRate(tick, 10000L)),
                    // いまの通信状態のめやすに使う直近の指標
                    RemoteLatestQuality = BuildQuality(c.GetRemoteLatestRate()),
                    LocalLatestQuality = BuildQuality(c.GetLocalLatestRate()),
                    AcceptedBufferRequest = BuildAcceptedBufferRequest(session, c.UserName, sampleRate),
                    Route = PeerRouteDiagnostics.From(c, client.IsAudioTxActive,
                        Environment.TickCount64),
                });
            }

            return snapshot;
        }

        /// <summary>
        /// Fills OS, architecture, elevation and version details. Each risky step sits in its own
        /// try block, so one failure leaves only its own fields at their defaults.
        /// </summary>
        private static RuntimeDiagnostics BuildRuntime(DateTime now)
        {
            var runtime = new RuntimeDiagnostics
            {
                OsDescription = RuntimeInformation.OSDescription,
                OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
                DotNetVersion = RuntimeInformation.FrameworkDescription,
                IsElevated = ElevationInfo.IsElevated,
                IntegrityLevel = ElevationInfo.IntegrityLevel,
            };
            runtime.OsDisplayName = BuildOsDisplayName(runtime.OsDescription);

            // The app version falls back from the informational version to the file version and
            // then to the assembly version, taking the first one that is not blank. The entry
            // assembly is preferred, with this class's assembly used when there is none.
            try
            {
                var asm = Assembly.GetEntryAssembly() ?? typeof(LocalDiagnosticsCollector).Assembly;
                runtime.AssemblyVersion = asm.GetName().Version?.ToString() ?? "";
                runtime.FileVersion = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "";
                runtime.InformationalVersion = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
                runtime.AppVersion = runtime.InformationalVersion;
                if (string.IsNullOrWhiteSpace(runtime.AppVersion))
                    runtime.AppVersion = runtime.FileVersion;
                if (string.IsNullOrWhiteSpace(runtime.AppVersion))
                    runtime.AppVersion = runtime.AssemblyVersion;
            }
            catch { }

            // A non-blank ProductVersion from the executable's file resource overrides every
            // earlier choice, so it wins whenever the executable exists and carries one.
            try
            {
                runtime.ExecutablePath = Environment.ProcessPath ?? "";
                if (!string.IsNullOrWhiteSpace(runtime.ExecutablePath) && File.Exists(runtime.ExecutablePath))
                {
                    runtime.ExecutableLastWriteTime = File.GetLastWriteTime(runtime.ExecutablePath);
                    var file = FileVersionInfo.GetVersionInfo(runtime.ExecutablePath);
                    runtime.ProductVersion = file.ProductVersion ?? "";
                    if (!string.IsNullOrWhiteSpace(runtime.ProductVersion))
                        runtime.AppVersion = runtime.ProductVersion;
                }
            }
            catch { }

            // UrlSchemeChecked becomes true only when every step before it completes; an exception
            // anywhere leaves it false.
            try
            {
                runtime.UrlSchemeCommand = CloudOAuthBroker.ReadUrlSchemeCommand();
                runtime.UrlSchemeExePath = InviteLinkPolicy.ParseSchemeCommandExe(runtime.UrlSchemeCommand);
                runtime.UrlSchemeExeExists = !string.IsNullOrWhiteSpace(runtime.UrlSchemeExePath)
                    && File.Exists(runtime.UrlSchemeExePath);
                runtime.UrlSchemeNotManaged = !InviteLinkPolicy.ShouldRegisterUrlScheme(StartupOptions.IsTestInstance);
                runtime.UrlSchemeChecked = true;
            }
            catch { }

            // Process.StartTime is local time, matching the local now passed in. Uptime is clamped
            // at 0, and the using statement disposes the process handle.
            try
            {
                using var proc = Process.GetCurrentProcess();
                runtime.ProcessStartedAt = proc.StartTime;
                runtime.UptimeSec = Math.Max(0L, (long)(now - proc.StartTime).TotalSeconds);
            }
            catch { }

            return runtime;
        }

        /// <summary>
        /// Turns the runtime OS description into a short label. For example, "Microsoft Windows
        /// 10.0.22631" gives "Windows 11 (build 22631)", and 10.0.19045 gives "Windows 10 (build
        /// 19045)". Non-Windows text is returned unchanged.
        /// </summary>
        private static string BuildOsDisplayName(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
                return "";
            if (description.IndexOf("Windows", StringComparison.OrdinalIgnoreCase) < 0)
                return description;
            int buildIndex = description.IndexOf("10.0.", StringComparison.OrdinalIgnoreCase);
            if (buildIndex < 0)
                return description.Replace("Microsoft ", "", StringComparison.OrdinalIgnoreCase);
            // Takes the first space-separated token after "10.0.". When that token is not a plain
            // integer, for example "22631.1", the parse fails and the description is returned with
            // only "Microsoft " removed.
            var buildPart = description[(buildIndex + "10.0.".Length)..].Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            if (!int.TryParse(buildPart, out int build))
                return description.Replace("Microsoft ", "", StringComparison.OrdinalIgnoreCase);
            // Builds at or above 22000 are labelled Windows 11, and every lower build is labelled
            // Windows 10.
            string name = build >= 22000 ? "Windows 11" : "Windows 10";
            return $"{name} (build {build})";
        }

        /// <summary>
        /// Fills the room's upstream bandwidth estimate and warning state. Any exception is logged,
        /// and the room fields keep whatever values they already had.
        /// </summary>
        private static void FillUpstreamEstimate(
            RoomDiagnostics room, ConnectionInfo[] conns, AppSetting setting, int sampleRate)
        {
            try
            {
                // 送信先は、自分以外の入室メンバー数。
                int remotePeers = 0;
                foreach (var c in conns)
                    if (!c.IsMe)
                        remotePeers++;
                // Two or more send-mixer channels count as stereo, and anything else counts as
                // mono, including 0.
                int channels = setting.asioSetting.sendMixerChannels >= 2 ? 2 : 1;
                bool fec = setting.sessionSetting.fecEnabled;
                double kbps = UpstreamWarningPolicy.Estimate(
                    remotePeers, sampleRate, channels, fec);
                room.RemotePeerCount = remotePeers;
                room.UpstreamSendChannels = channels;
                room.UpstreamFecEnabled = fec;
                // The estimate is rounded to one decimal for display, but the warning latch
                // receives the unrounded value together with the peer count.
                room.UpstreamEstimateKbps = Math.Round(kbps, 1);
                room.UpstreamWarning = UpstreamWarningLatch.Shared.Update(kbps, remotePeers);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Diagnostics", "上り帯域の見積りで例外",
                    ex);
            }
        }

        /// <summary>
        /// Converts the outage snapshot into diagnostics, expressing every time as milliseconds
        /// before now. SelfSilentForMs is null unless the local side is currently silent.
        /// </summary>
        private static LinkOutageDiagnostics BuildLinkOutage(LinkOutageSnapshot snap, long now)
        {
            // The summary over the recent window is computed with a null argument at the same now
            // used for every age below.
            var summary = snap.Summarize(null, now);
            var d = new LinkOutageDiagnostics
            {
                SelfActive = snap.SelfActive,
                SelfSilentForMs = snap.SelfActive ? now - snap.SelfSinceTick : null,
                SelfNetworkChange = snap.SelfNetworkChange,
                SelfCountInWindow = summary.CountInWindow,
                SelfLongestMsInWindow = summary.LongestMsInWindow,
            };
            foreach (var p in snap.Peers)
            {
                d.SilentPeers.Add(new LinkOutagePeerDiagnostics
                {
                    Name = p.Name,
                    SilentForMs = now - p.SinceTick,
                    Verdict = p.Verdict.ToString(),
                    LostWitnesses = p.LostWitnesses,
                    HeardWitnesses = p.HeardWitnesses,
                    PartOfSelf = p.PartOfSelf,
                });
            }
            // An episode with no peer belongs to the local side and is labelled "(self)".
            // EndedAgoMs is now minus the episode's end tick.
            foreach (var e in snap.Episodes)
            {
                d.Episodes.Add(new LinkOutageEpisodeDiagnostics
                {
                    Subject = e.Peer ?? "(self)",
                    Verdict = e.Verdict.ToString(),
                    EndedAgoMs = now - e.EndTick,
                    DurationMs = e.DurationMs,
                    LostWitnesses = e.LostWitnesses,
                    HeardWitnesses = e.HeardWitnesses,
                    NetworkChange = e.NetworkChange,
                });
            }
            return d;
        }

        /// <summary>
        /// Returns null for a sample rate of zero or less instead of dividing. For example, 1024
        /// samples at 48000 Hz gives about 21.33 ms.
        /// </summary>
        private static double? SamplesToMs(int samples, int sampleRate)
        {
            if (sampleRate <= 0)
                return null;
            return samples * 1000.0 / sampleRate;
        }

        /// <summary>
        /// Maps a negative-infinity dB result to null so it can be stored as an optional value.
        /// </summary>
        private static double? LinearToDbOrNull(float linear)
        {
            double db = MeterMath.LinearToDb(linear);
            return double.IsNegativeInfinity(db) ? null : db;
        }

        /// <summary>
        /// Both null and DateTime.MinValue mean never updated and give null. Timestamps later than
        /// now are clamped to an age of 0.
        /// </summary>
        private static long? GetAgeMs(DateTime? timestamp, DateTime now)
        {
            if (!timestamp.HasValue || timestamp.Value == DateTime.MinValue)
                return null;
            return Math.Max(0L, (long)(now - timestamp.Value).TotalMilliseconds);
        }

        // 挿入点1つを診断欄へ写す。スロット登録が無ければ null
        internal static PluginInsertDiagnostics BuildPluginInsert(
            AppSetting.SessionSetting.PluginInsertSetting setting, int point = 0)
        {
            // The settings fields are always filled, whether or not the host status can be read.
            // Each plugin is listed as name (vendor), with a bypass marker appended when the slot
            // is bypassed.
            if (setting.slots.Count == 0) return null;
            var d = new PluginInsertDiagnostics
            {
                Point = PluginInsertService.PointKey(point),
                EnabledInSettings = setting.enabled,
                FailPolicy = setting.failPolicy,
                Plugins = setting.slots
                    .Select(s => s.name + " (" + s.vendor + ")" + (s.bypass ? " [素通し]" : ""))
                    .ToList(),
            };
            // When the status cannot be read or comes back null, the settings-only object is
            // returned and NativeAvailable keeps its default.
            if (!PluginInsertService.For(point)
                    .TryGetStatus(out var st, out var slots) || st == null)
                return d;
            d.NativeAvailable = true;
            d.HostRunning = st.HostRunning;
            d.ChainReady = st.ChainReady;
            d.GaveUp = st.GaveUp;
            d.LatencySamples = st.LatencySamples;
            d.LatencyMs = PribeZa.PluginHost.PluginInsertPolicy.SamplesToMs(st.LatencySamples);
            d.Restarts = st.Restarts;
            // The exit code is formatted as eight hex digits, so a code of 1 reads "0x00000001".
            d.LastExitCode = $"0x{st.LastExitCode:X8}";
            d.ProcessedBlocks = st.ProcessedBlocks;
            d.Timeouts = st.Timeouts;
            d.Stalls = st.Stalls;
            d.NotReadyBlocks = st.NotReadyBlocks;
            // Host timings arrive in nanoseconds and are divided by 1e6, so 2,500,000 ns becomes
            // 2.5 ms.
            d.HostMaxProcessMs = st.HostMaxProcessNs / 1e6;
            d.MaxWaitMs = st.MaxWaitNs / 1e6;
            d.MxcsrRestored = st.MxcsrRestored;
            d.FailedBlocks = st.FailedBlocks;
            d.LastError = st.LastError;
            // スロットごとの読み込み失敗理由（どのプラグインがなぜ立たないか）
            d.SlotErrors = slots
                .Select((s, i) => s == null || s.Loaded ? null : $"{i + 1}: {s.Error}")
                .Where(x => x != null)
                .ToList();
            // Slot errors use 1-based positions and skip slots that are null or loaded. A failing
            // third slot therefore reads "3: " followed by its error text.
            return d;
        }

        // 出力側の挿入点は登録が無ければ欄なし（どれも無ければ null）
        internal static List<PluginInsertDiagnostics> BuildOutputPluginInserts(AppSetting.SessionSetting s)
        {
            // Points 1 to 3 are the output inserts; point 0 is built separately as the mic insert.
            // A point with no registered slots drops out of the list.
            var list = new List<PluginInsertDiagnostics>();
            foreach (var pt in new[] { 1, 2, 3 })
            {
                var d = BuildPluginInsert(PluginInsertService.SettingOf(s, pt), pt);
                if (d != null) list.Add(d);
            }
            return list.Count > 0 ? list : null;
        }

        /// <summary>
        /// Builds one mixer entry. When the mixer is missing, only Name and Exists are filled.
        /// </summary>
        private static MixerDiagnostics BuildMixer(string name, AudioMixer mixer, DateTime now, int sampleRate)
        {
            var dto = new MixerDiagnostics
            {
                Name = name,
                Exists = mixer != null,
            };
            if (mixer == null)
                return dto;

            dto.Channels = mixer.Channels;
            dto.FrameBoundaryPopCount = mixer.FrameBoundaryPopCount;
            dto.ReadCalls = mixer.ReadCallCount;
            {
                // A tick of zero or less means the mixer has not been read yet and is reported as
                // -1. Otherwise the age is measured against Environment.TickCount64.
                long lastRead = mixer.LastReadAtTick;
                dto.LastReadAgeMs = lastRead <= 0 ? -1L : Environment.TickCount64 - lastRead;
            }
            // 軽量経路中、ネイティブが処理している間は C# 側の値が静止していることを明示する
            bool freeze = ManagedPeerDemand.LightActive
                && ManagedStatsFreshness.AffectedMixer(name);
            // Every stream in the mixer receives the same frozen flag, which is computed once for
            // the whole mixer.
            foreach (var kv in mixer.GetAllStreamsWithName())
            {
                var st = BuildStream(kv.Key, kv.Value, now, sampleRate);
                st.ManagedValuesFrozen = freeze;
                dto.Streams.Add(st);
            }
            // StreamCount is taken from the built list, so it always matches Streams.
            dto.StreamCount = dto.Streams.Count;
            return dto;
        }

        private static long PacketsReceivedFor(string name, AudioStream s)
        {
            // 軽量経路中はネイティブのピア計数を使い、取れなければ C# 側の累積値
            if (ManagedPeerDemand.LightActive
                && (SessionManager.Instance.Client?.TryGetNativePeerIndex(name, out int ni) ?? false)
                && AsioManager.InstanceOrNull is AsioManager asio
                && asio.TryGetNativePeerCounters(ni, out long n, out _, out _))
                return n;
            // Reached when the light path is off or any step of the native lookup fails, such as a
            // missing client, no peer index, no ASIO manager, or unreadable counters. A null
            // stream then gives 0.
            return s?.PacketsReceived ?? 0L;
        }

        /// <summary>
        /// Member streams override two fields of the generic stream: the packet count, which may
        /// come from native counters, and a per-peer frozen flag in place of the mixer-level one.
        /// </summary>
        private static StreamDiagnostics BuildMemberStream(string name, AudioStream s, DateTime now, int sampleRate)
        {
            var dto = BuildStream(name, s, now, sampleRate);
            dto.ObservedPacketsReceived = PacketsReceivedFor(name, s);
            dto.ManagedValuesFrozen = NativePeerStats.IsManagedFrozen(name);
            return dto;
        }

        private static StreamDiagnostics BuildStream(string name, AudioStream s, DateTime now, int sampleRate)
        {
            // The queue count is read once so the sample and millisecond fields describe the same
            // value.
            int observedQueueSamples = s.GetAllSampleCount();
            // Drift is measured over a 60-second window. DriftPpm60s is copied even when the
            // measurement is invalid, so readers must check DriftValid60s.
            bool driftValid = s.TryGetDriftPpm(60, out double driftPpm);
            return new StreamDiagnostics
            {
                Name = name,
                Channels = s.Channels,
                ObservedQueueSamples = observedQueueSamples,
                ObservedQueueMs = SamplesToMs(observedQueueSamples, sampleRate),
                EffectiveJitterBufferSamples = s.JitterBufferSamples,
                EffectiveJitterBufferMs = SamplesToMs(s.JitterBufferSamples, sampleRate),
                ConfiguredDelaySamples = s.DelaySamples,
                ConfiguredDelayMs = SamplesToMs(s.DelaySamples, sampleRate),
                TargetQueueSamples = s.TargetQueueSamples,
                TargetQueueMs = SamplesToMs(s.TargetQueueSamples, sampleRate),
                QueueServoEnabled = s.QueueServoEnabled,
                QueueServoMaxPpm = s.QueueServoMaxPpm,
                QueueServoErrorSamples = s.QueueServoErrorSamples,
                DelayAdjustmentPending = s.IsDelayAdjustmentPending,
                DelayStepDropCount = s.DelayStepDropCount,
                DelayStepDropSamples = s.DelayStepDropSamples,
                DelayStepRebufferCount = s.DelayStepRebufferCount,
                ObservedLastUpdateAgeMs = GetAgeMs(s.LastUpdateTime, now),
                TotalBytes = s.TotalBytesEnqueued,
                ObservedPacketsReceived = s.PacketsReceived,
                Underruns = s.UnderrunCount,
                Overruns = s.OverrunCount,
                IsBuffering = s.IsBuffering,
                IsMuted = s.IsMuted,
                Volume = s.Volume,
                SmoothedJitterMs = s.SmoothedJitterMs,
                MaxJitterMs = s.MaxJitterMs,
                Adaptive = s.AdaptiveJitter,
                AdaptiveMinSamples = s.AdaptiveMinSamples,
                AdaptiveMultiplier = s.AdaptiveMultiplier,
                AdaptiveTargetSamples = s.AdaptiveTargetSamples,
                AutoTuneEnabled = s.AutoTuneEnabled,
                AutoTuneExtraSamples = s.AutoTuneExtraSamples,
                PlcEnabled = s.PlcEnabled,
                RepairCount = s.RepairCount,
                LateDropCount = s.LateDropCount,
                SkipSamplesDebt = s.SkipSamplesDebt,
                PlcAutoSuspended = s.IsPlcAutoSuspended,
                PlcAutoSuspendCount = s.PlcAutoSuspendCount,
                LastSeqCounter = s.LastSeqCounter,
                SeqSkipCount = s.SeqSkipCount,
                SeqReorderCount = s.SeqReorderCount,
                FecRecoveredCount = s.FecRecoveredCount,
                EnqueueDrainCount = s.EnqueueDrainCount,
                EnqueueDrainSamples = s.EnqueueDrainSamples,
                HardQueueDropCount = s.HardQueueDropCount,
                HardQueueDropSamples = s.HardQueueDropSamples,
                SoftDrainCount = s.SoftDrainCount,
                SoftDrainSamples = s.SoftDrainSamples,
                LowWaterTripCount = s.LowWaterTripCount,
                LowWaterGuardReadCount = s.LowWaterGuardReadCount,
                LastLowWaterTripAgeMs = s.LastLowWaterTripAgeMs,
                LastPopAgeMs = s.LastPopAgeMs,
                StreamPopCount = s.StreamPopCount,
                LastTripRequestSamples = s.LastTripRequestSamples,
                LastTripQueueSamples = s.LastTripQueueSamples,
                LastTripLowWaterSamples = s.LastTripLowWaterSamples,
                LastTripEnqueueGapMs = s.LastTripEnqueueGapMs,
                MaxEnqueueGapMs = s.MaxEnqueueGapMs,
                TotalEnqueuedSamples = s.TotalEnqueuedSamples,
                TotalReadRequestedSamples = s.TotalReadRequestedSamples,
                DriftPpm60s = driftPpm,
                DriftValid60s = driftValid,
                SoftFillCount = s.SoftFillCount,
                SoftFillSamples = s.SoftFillSamples,
                DebtCancelCount = s.DebtCancelCount,
            };
        }

        /// <summary>
        /// Returns null when this member has no accepted buffer request. AppliedMs is derived using
        /// the current sample rate.
        /// </summary>
        private static PeerBufferRequestDiagnostics BuildAcceptedBufferRequest(SessionManager session, string userName, int sampleRate)
        {
            if (!session.AcceptedPeerBufferRequests.TryGet(userName, out var accepted))
                return null;
            return new PeerBufferRequestDiagnostics
            {
                Requester = accepted.RequesterName,
                MaxBufferMs = accepted.MaxBufferMs,
                AppliedMs = accepted.AppliedMs(sampleRate),
                AppliedFrames = accepted.AppliedFrames,
                AutoTune = accepted.AutoTune,
                AlignBound = accepted.AlignBound,
                FloorClamped = accepted.FloorClamped,
                AcceptedAtUtc = accepted.AcceptedAtUtc,
            };
        }

        /// <summary>
        /// When the rate is not Valid, Valid is false and every measured field is null, so an
        /// invalid window cannot be mistaken for zero loss.
        /// </summary>
        private static QualityDiagnostics BuildQuality(ConnectionInfo.RemoteRateSnapshot r)
        {
            return new QualityDiagnostics
            {
                Valid = r.Valid,
                WindowSec = r.Valid ? r.WindowSec : null,
                UnderrunRate = r.Valid ? r.UnderrunRate : null,
                SeqSkipRate = r.Valid ? r.SeqSkipRate : null,
                PacketsPerSec = r.Valid ? r.PacketsPerSec : null,
                DeltaPackets = r.Valid ? r.DeltaPackets : null,
                LatestSampleAgeMs = r.Valid ? r.LatestSampleAgeMs : null,
            };
        }

        /// <summary>
        /// Reads the voice changer's static runtime state together with the configured values from
        /// settings. OverlayNativeVoiceChanger may later replace many of these fields.
        /// </summary>
        private static VoiceChangerDiagnostics BuildVoiceChanger(
            AppSetting.SessionSetting.VoiceChangerSetting setting)
        {
            return new VoiceChangerDiagnostics
            {
                EnabledInSettings = MicVoiceChanger.IsEnabledInSettings,
                IsActive = MicVoiceChanger.IsActive,
                NativeUsable = MicVoiceChanger.NativeUsable,
                NativeFailureReason = MicVoiceChanger.NativeFailureReason,
                PitchSemitones = setting.pitchSemitones,
                FormantSemitones = setting.formantSemitones,
                VoiceSensitivity = setting.voiceSensitivity,
                ResponseMode = setting.responseMode,
                AnalysisBlockSize = setting.analysisBlockSize,
                VoiceRange = setting.voiceRange,
                AperiodicGate = setting.aperiodicGate,
                EpochVeto = setting.epochVeto,
                PitchBelowRangeRatio = MicVoiceChanger.PitchBelowRangeRatio,
                PitchObservedBlocks = MicVoiceChanger.PitchObservedBlocks,
                EffectiveVoiceRange = MicVoiceChanger.EffectiveVoiceRange,
                DrySuppression = MicVoiceChanger.DrySuppressionActive,
                LatencySamples = MicVoiceChanger.LatencySamples,
                LatencyMs = MicVoiceChanger.LatencyMs,
                ProcessedBlocks = MicVoiceChanger.ProcessedBlocks,
                SilencedBlocks = MicVoiceChanger.SilencedBlocks,
                FailedBlocks = MicVoiceChanger.FailedBlocks,
                OverBudgetBlocks = MicVoiceChanger.OverBudgetBlocks,
                MaxProcessMs = MicVoiceChanger.MaxProcessMs,
                LastBudgetMs = MicVoiceChanger.LastBudgetMs,
                GateVoiceSamples = MicVoiceChanger.GateVoiceSamples,
                GateSilencedSamples = MicVoiceChanger.GateSilencedSamples,
                GateVoiceSeconds = MicVoiceChanger.GateVoiceSeconds,
                GateSilencedRatio = MicVoiceChanger.GateSilencedRatio,
                GateSilencedEvents = MicVoiceChanger.GateSilencedEvents,
            };
        }

        // ノイズ抑制の設定とネイティブ側の状態を診断欄へ写す（ネイティブが読めなければ設定値のみ）
        internal static MicNoiseSuppressorDiagnostics BuildNoiseSuppressor(
            AppSetting.SessionSetting.NoiseSuppressorSetting setting)
        {
            // The settings values are filled in first, so they are present even when the native
            // status cannot be read.
            var diag = new MicNoiseSuppressorDiagnostics
            {
                EnabledInSettings = setting.enabled,
                Strength = setting.strength,
                ReductionDb = setting.ReductionDb,
            };
            var core = AsioManager.InstanceOrNull?.NativeCore;
            if (core == null || !core.TryGetNoiseSuppressorStatus(
                    out PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioNoiseSuppressorStatus st))
                return diag;
            diag.NativeAvailable = true;
            // The native flags are integers, and any nonzero value counts as true.
            diag.Prepared = st.Prepared != 0;
            diag.Processing = st.Processing != 0;
            diag.Learning = st.Learning != 0;
            diag.NoiseFloorDb = st.NoiseFloorDb;
            diag.AppliedReductionDb = st.AppliedReductionDb;
            diag.Channels = st.Channels;
            diag.ProcessedBlocks = st.ProcessedBlocks;
            // The native times are in nanoseconds, so 1,200,000 ns becomes 1.2 ms.
            diag.MaxProcessMs = st.MaxProcessNs / 1e6;
            diag.LastProcessMs = st.LastProcessNs / 1e6;
            diag.BudgetMs = st.LastBudgetNs / 1e6;
            diag.RelearnCount = st.RelearnCount;
            return diag;
        }

        /// <summary>
        /// Returns null when no auto-setup has been recorded.
        /// </summary>
        internal static MicAutoSetupDiagnostics BuildMicAutoSetup(MicAutoSetupRecord rec)
        {
            if (rec == null) return null;
            // Measurements that are NaN or infinite become null, and the rest are rounded to one
            // decimal, so -42.37 becomes -42.4.
            double? N(float x) => float.IsNaN(x) || float.IsInfinity(x) ? (double?)null : Math.Round(x, 1);
            string changed = "";
            // Lists the stages whose current values differ from the recorded after values, joined
            // with commas. The list stays empty when nothing differs or no after record exists.
            if (rec.after != null)
            {
                var now = MicAutoSetupController.ReadCurrent();
                changed = string.Join(",", MicAutoSetupValues.AllStages
                    .Where(s => !MicAutoSetupValues.StageEquals(now, rec.after, s)));
            }
            // The stored integer style is cast to the enum to get its name. A value outside the
            // enum prints as the number.
            return new MicAutoSetupDiagnostics
            {
                AppliedAt = rec.appliedAt,
                Style = ((MicAutoSetupStyle)rec.style).ToString(),
                SkippedStages = rec.skippedStages,
                ChangedSinceStages = changed,
                NoiseFloorDryDb = N(rec.noiseFloorDryDb),
                L10Db = N(rec.l10Db), L50Db = N(rec.l50Db), L95Db = N(rec.l95Db),
                F0LowHz = N(rec.f0LowHz),
                SibilanceDb = N(rec.sibilanceDb),
                OutputL50Db = N(rec.outputL50Db),
            };
        }

        /// <summary>
        /// When the native core reports diagnostics, its values replace the managed ones and Source
        /// becomes "native". Otherwise the managed object is returned unchanged.
        /// </summary>
        private static VoiceChangerDiagnostics OverlayNativeVoiceChanger(VoiceChangerDiagnostics vc)
        {
            var core = AsioManager.InstanceOrNull?.NativeCore;
            if (core == null || !core.TryGetDiagnostics(out NativeAudioCoreInterop.SsAudioDiagnostics d))
                return vc;
            var setting = AppSetting.Instance.sessionSetting.micVoiceChanger;
            // The configured ASIO sample rate converts latency to milliseconds. At 48000 Hz, 480
            // latency samples read 10 ms, and a non-positive latency or rate gives 0.
            int rate = AppSetting.Instance.asioSetting.sampleRate;
            vc.Source = "native";
            vc.EnabledInSettings = setting.enabled;
            // 変換が掛かる設定なら素の声は抑えられている
            vc.DrySuppression = !setting.HasNoConversion();
            vc.NativeUsable = d.VcAvailable != 0;
            vc.NativeFailureReason = d.VcAvailable != 0 ? "" : "SyncueVcCore が使えません";
            // IsActive requires both the enabled setting and native availability. Otherwise the
            // failure reason is the fixed message above, and it is empty when available.
            vc.IsActive = setting.enabled && d.VcAvailable != 0;
            vc.LatencySamples = d.VcLatencySamples;
            vc.LatencyMs = d.VcLatencySamples > 0 && rate > 0
                ? d.VcLatencySamples * 1000.0 / rate : 0;
            vc.FailedBlocks = d.VcFailures;
            vc.LastActivity = d.VcLastActivity;
            // The meter fields are first set to -1, meaning not measured. They keep that value
            // unless the voice-changer diagnostics read below succeeds.
            vc.ProcessedBlocks = -1;
            vc.SilencedBlocks = -1;
            vc.OverBudgetBlocks = -1;
            vc.MaxProcessMs = -1;
            vc.LastBudgetMs = -1;
            vc.GateVoiceSamples = -1;
            vc.GateSilencedSamples = -1;
            vc.GateVoiceSeconds = -1;
            vc.GateSilencedRatio = -1;
            vc.GateSilencedEvents = -1;
            if (core.TryGetVoiceChangerDiagnostics(out NativeAudioCoreInterop.SsAudioVoiceChangerDiagnostics m))
            {
                // Uses the meter's own sample rate when positive, and falls back to the configured
                // ASIO rate otherwise.
                ApplyNativeVoiceChangerMeter(
                    vc, m.ProcessedBlocks, m.SilencedBlocks, m.OverBudgetBlocks,
                    m.MaxProcessNs, m.LastBudgetNs, m.GateVoiceSamples,
                    m.GateSilencedSamples, m.GateSilencedEvents,
                    m.SampleRate > 0 ? m.SampleRate : rate);
            }
            // EffectiveVoiceRange is -1 when there is no ASIO manager. Pitch fields reset to -1
            // and are filled from a second read of the voice-changer diagnostics.
            vc.EffectiveVoiceRange = AsioManager.InstanceOrNull?.NativeEffectiveVoiceRange ?? -1;
            vc.PitchBelowRangeRatio = -1;
            vc.PitchObservedBlocks = -1;
            if (core.TryGetVoiceChangerDiagnostics(out NativeAudioCoreInterop.SsAudioVoiceChangerDiagnostics p))
            {
                ApplyNativePitchFit(vc, p.PitchAvailable != 0, p.PitchObservedBlocks, p.PitchBelowRangeBlocks);
            }
            return vc;
        }

        /// <summary>ネイティブの変換が返す範囲外率だけを載せる。
        /// 値が得られないときは -1（未計測）のままにする。</summary>
        public static void ApplyNativePitchFit(
            VoiceChangerDiagnostics vc, bool available, long observed, long below)
        {
            // Any unavailable or negative input restores the -1 not-measured state for both
            // fields.
            if (!available || observed < 0 || below < 0)
            {
                vc.PitchBelowRangeRatio = -1;
                vc.PitchObservedBlocks = -1;
                return;
            }
            vc.PitchObservedBlocks = observed;
            // The ratio is below divided by observed, so 50 of 200 blocks gives 0.25. Zero
            // observed blocks gives a ratio of 0 with an observed count of 0.
            vc.PitchBelowRangeRatio = observed > 0 ? (double)below / observed : 0;
        }

        public static void ApplyNativeVoiceChangerMeter(
            VoiceChangerDiagnostics vc,
            long processedBlocks,
            long silencedBlocks,
            long overBudgetBlocks,
            long maxProcessNs,
            long lastBudgetNs,
            long gateVoiceSamples,
            long gateSilencedSamples,
            long gateSilencedEvents,
            int sampleRate)
        {
            // Copies native meter values, converting nanoseconds to milliseconds by dividing by
            // 1e6.
            vc.ProcessedBlocks = processedBlocks;
            vc.SilencedBlocks = silencedBlocks;
            vc.OverBudgetBlocks = overBudgetBlocks;
            vc.MaxProcessMs = maxProcessNs / 1.0e6;
            vc.LastBudgetMs = lastBudgetNs / 1.0e6;
            vc.GateVoiceSamples = gateVoiceSamples;
            vc.GateSilencedSamples = gateSilencedSamples;
            vc.GateSilencedEvents = gateSilencedEvents;
            // With gateVoiceSamples 96000, gateSilencedSamples 24000 and a rate of 48000, the
            // ratio is 0.25 and the voice time is 2 s. A zero divisor gives 0 instead.
            vc.GateSilencedRatio = gateVoiceSamples > 0
                ? (double)gateSilencedSamples / gateVoiceSamples : 0;
            vc.GateVoiceSeconds = sampleRate > 0
                ? (double)gateVoiceSamples / sampleRate : 0;
        }

        /// <summary>
        /// Reports the bridge service state, the DAW link, and one entry per session. For sessions
        /// the native core owns, frame counts come from native diagnostics rather than managed
        /// counters.
        /// </summary>
        internal static VstBridgeDiagnostics BuildVstBridge(DateTimeOffset now)
        {
            var service = VstBridgeService.Instance;
            var result = new VstBridgeDiagnostics
            {
                IsRunning = service.IsRunning,
                SessionCount = service.SessionCount,
            };
            result.SelfMonitorSuppressedByDryThrough = service.DawReturnCarriesDryVoice;
            // The link state and reasons are stored as enum names.
            var link = service.GetDawLinkSnapshot();
            result.DawLinkState = link.State.ToString();
            result.DawLinkReason = link.Reason.ToString();
            result.DawLinkLostCount = link.LostCount;
            result.LastDawLinkLostAgeMs = link.LastLostAgeMs;
            result.LastDawLinkLostReason = link.LastLostReason.ToString();
            result.LastDawLinkRecoveredAgeMs = link.LastRecoveredAgeMs;
            result.DawLinkStalledMs = link.StalledMs;
            NativeAudioCoreInterop.SsVstBridgeDiagnostics nativeDiagnostics = default;
            // Native bridge diagnostics are read once and shared by every session. If the read
            // fails, no session is treated as native-owned.
            bool hasNative = AudioEngine.Instance.TryGetMonitorVstBridgeDiagnostics(out nativeDiagnostics);
            foreach (var session in service.SessionsSnapshot)
            {
                // A session counts as native-owned only when the native read succeeded and the
                // session reports native ownership.
                bool nativeOwned = hasNative && session.IsNativeOwned;
                VstNativeStemDiagnostics nativeStem = null;
                // Stem sources 1, 2 and 3 are shown as Mic, Peer and Bgm, and any other value is
                // shown as its number.
                if (NativeVstStems.TryGetDiagnostics(
                        session, out int lane, out NativeAudioCoreInterop.SsVstStemDiagnostics stem))
                {
                    nativeStem = new VstNativeStemDiagnostics
                    {
                        Lane = lane,
                        Source = stem.Source switch { 1 => "Mic", 2 => "Peer", 3 => "Bgm", _ => stem.Source.ToString() },
                        PeerIndex = stem.PeerIndex,
                        TargetFrames = stem.TargetFrames,
                        FillFrames = stem.FillFrames,
                        MinFillFrames = stem.MinFillFrames,
                        MaxFillFrames = stem.MaxFillFrames,
                        FramesWritten = stem.FramesWritten,
                        PrimeFrames = stem.PrimeFrames,
                        DroppedFrames = stem.DroppedFrames,
                        Underruns = stem.Underruns,
                        SourceBlocks = stem.SourceBlocks,
                        SilentBlocks = stem.SilentBlocks,
                        Realignments = stem.Realignments,
                    };
                }
                // For native-owned sessions, LastReadFrames and TotalReadFrames come from native
                // diagnostics. TotalReturnFrames prefers native-owned data, then the native stem's
                // written frames, then the managed total. Negative native values are clamped to 0
                // before the cast to ulong.
                result.Sessions.Add(new VstBridgeSessionDiagnostics
                {
                    SessionId = session.SessionId,
                    ConnectedAt = session.ConnectedAt,
                    LastSeenAt = session.LastSeenAt,
                    LastSeenAgeMs = Math.Max(0L, (long)(now - session.LastSeenAt).TotalMilliseconds),
                    IsConnected = session.IsConnected,
                    Track = session.Track,
                    TrackName = VstTrack.GetName(session.Track),
                    IsMixTrack = session.IsMixTrack,
                    IsPrimaryAudioSession = session.IsPrimaryAudioSession,
                    PluginSendToApp = session.PluginSendToApp,
                    PluginReturnFromApp = session.PluginReturnFromApp,
                    PluginDryThrough = session.PluginDryThrough,
                    NativeOwned = nativeOwned,
                    NativeStem = nativeStem,
                    InputPeak = session.InputPeak,
                    LastReadFrames = nativeOwned ? nativeDiagnostics.LastDawWakeFrames : session.LastReadFrames,
                    TotalReadFrames = nativeOwned
                        ? (ulong)Math.Max(0L, nativeDiagnostics.DawFrames) : session.TotalReadFrames,
                    TotalSentFrames = session.TotalSentFrames,
                    TotalSentPackets = session.TotalSentPackets,
                    TotalReturnFrames = nativeOwned
                        ? (ulong)Math.Max(0L, nativeDiagnostics.ReturnFramesWritten)
                        : nativeStem != null ? (ulong)Math.Max(0L, nativeStem.FramesWritten) : session.TotalReturnFrames,
                    VstToAppRing = BuildVstRing(session.VstToAppRingSnapshot),
                    AppToVstRing = BuildVstRing(session.AppToVstRingSnapshot),
                });
            }
            return result;
        }

        /// <summary>
        /// Returns null for a missing ring snapshot.
        /// </summary>
        private static VstBridgeRingDiagnostics BuildVstRing(
            VstBridgeSession.RingSnapshot ring)
        {
            if (ring == null)
                return null;
            // Fill is write minus read, or 0 when read is ahead, capped at capacity when capacity
            // is known. With write 1500, read 1000 and capacity 1024, the fill is 500 frames,
            // which is about 10.4 ms at 48000 Hz and 48.8% full.
            ulong fillFrames = ring.WriteFrame >= ring.ReadFrame ? ring.WriteFrame - ring.ReadFrame : 0UL;
            if (ring.CapacityFrames > 0)
                fillFrames = Math.Min(fillFrames, ring.CapacityFrames);
            double? fillMs = ring.SampleRate > 0 ? fillFrames * 1000.0 / ring.SampleRate : null;
            double? fillPercent = ring.CapacityFrames > 0 ? fillFrames * 100.0 / ring.CapacityFrames : null;
            // IsOverfilled is set at 80% or more and only when the capacity is known. For example,
            // 820 frames in a 1024-frame ring is about 80.1% and counts as overfilled.
            return new VstBridgeRingDiagnostics
            {
                IsOpen = ring.IsOpen,
                SampleRate = ring.SampleRate,
                Channels = ring.Channels,
                CapacityFrames = ring.CapacityFrames,
                WriteFrame = ring.WriteFrame,
                ReadFrame = ring.ReadFrame,
                Xruns = ring.Xruns,
                FillFrames = fillFrames,
                FillMs = fillMs,
                FillPercent = fillPercent,
                IsOverfilled = fillPercent.HasValue && fillPercent.Value >= 80.0,
            };
        }
    }
}
