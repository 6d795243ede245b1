using PribeZa.NativeBridge;

namespace PribeZa.Mcp
{
    public static partial class LocalDiagnosticsCollector
    {
        /// <summary>
        /// The native audio core part of the snapshot: whether it is enabled, loaded and running,
        /// why not, the monitor's duplex / VST bridge diagnostics, and each peer slot's counters.
        /// </summary>
        private static NativeAudioCoreDiagnostics CollectNativeAudioCore()
        {
            // AsioManager may be absent. The fields that depend on it then fall back to empty
            // text, false, or inactive.
            var asio = AsioManager.InstanceOrNull;
            var engine = AudioEngine.Instance;
            var core = asio?.NativeCore;
            var result = new NativeAudioCoreDiagnostics
            {
                Enabled = AppSetting.Instance.asioSetting.useNativeAudioCore,
                Available = NativeAudioCoreBridge.IsAvailable,
                Active = core != null,
                UnavailableReason = NativeAudioCoreBridge.UnavailableReason ?? "",
                DeviceKind = engine.MonitorBackendKind.ToString(),
                StartFailure = asio?.NativeStartFailure ?? "",
                MonitorPathActive = asio?.IsNativeMonitorActive ?? false,
            };
            if (engine.TryGetMonitorWasapiDuplexDiagnostics(out var duplex))
                result.WasapiDuplex = NativeWasapiDuplexDiagnostics.From(duplex);
            if (engine.TryGetMonitorVstBridgeDiagnostics(out var vst))
                result.VstBridge = NativeVstBridgeDiagnostics.From(vst, null!);
            // Without a running core there are no peer counters, so the snapshot stops after the
            // monitor diagnostics.
            if (core == null) return result;

            // Peer slots are named by the member whose slot index they carry.
            var names = new Dictionary<int, string>();
            // Names are filled only when both a session client and a playback mixer exist.
            // Otherwise every peer's Name is empty.
            if (SessionManager.Instance.Client is { } client && SessionManager.Instance.PlaybackAudioMixer is { } mixer)
            {
                foreach (var kv in mixer.GetAllStreamsWithName())
                    if (client.TryGetNativePeerIndex(kv.Key, out int slot)) names[slot] = kv.Key;
            }
            var peers = new NativeAudioCoreInterop.SsAudioPeerDiagnostics[16];
            int count = core.ReadPeerDiagnostics(peers);
            // Only the first count entries of the buffer are read.
            for (int i = 0; i < count; i++)
            {
                var d = peers[i];
                // Disabled slots are left out, so every listed peer has Enabled set to true.
                if (d.Enabled == 0) continue;
                result.Peers.Add(new NativePeerDiagnostics
                {
                    Index = d.Index,
                    Enabled = d.Enabled != 0,
                    RingFillFrames = d.RingFillFrames,
                    TargetQueueFrames = d.TargetQueueFrames,
                    KeepFrames = d.KeepFrames,
                    PacketFrames = d.PacketFrames,
                    AlignDelayFrames = d.AlignDelayFrames,
                    Primed = d.Primed != 0,
                    DiscardsProcessed = d.DiscardsProcessed,
                    RouteChanges = d.RouteChanges,
                    SeqReorder = d.SeqReorder,
                    SeqSkip = d.SeqSkip,
                    FecRecovered = d.FecRecovered,
                    AheadHeld = d.AheadHeld,
                    AheadReplayed = d.AheadReplayed,
                    BurstHoldEnters = d.BurstHoldEnters,
                    BurstHoldFrames = d.BurstHoldFrames,
                    BurstHoldHeldFrameSum = d.BurstHoldHeldFrameSum,
                    BurstHoldReleasedFrames = d.BurstHoldReleasedFrames,
                    BurstHoldCapDrops = d.BurstHoldCapDrops,
                    BurstHoldMaxHeldFrames = d.BurstHoldMaxHeldFrames,
                    BurstHoldActive = d.BurstHoldActive != 0,
                    FramesPushed = d.FramesPushed,
                    FramesConsumed = d.FramesConsumed,
                    PushDroppedFrames = d.PushDroppedFrames,
                    UnderrunBlocks = d.UnderrunBlocks,
                    PlcFrames = d.PlcFrames,
                    PlcGaps = d.PlcGaps,
                    PlcDeferred = d.PlcDeferred,
                    PlcAnalyzeMaxUs = d.PlcAnalyzeMaxUs,
                    DrainedFrames = d.DrainedFrames,
                    Rebuffers = d.Rebuffers,
                    SenderPauses = d.SenderPauses,
                    BroadcastSenderPauses = d.BroadcastSenderPauses,
                    MaxFillFrames = d.MaxFillFrames,
                    Peak = d.Peak,
                    PacketsReceived = d.PacketsReceived,
                    UnderrunEvents = d.UnderrunEvents,
                    MeterRawL = d.MeterRawL,
                    MeterRawR = d.MeterRawR,
                    LastPushTsEndUs = d.LastPushTsEndUs,
                    LastPushRecvAgeUs = d.LastPushRecvAgeUs,
                    EffectiveTargetFrames = d.EffectiveTargetFrames,
                    AutoGrowCount = d.AutoGrowCount,
                    AutoShrinkCount = d.AutoShrinkCount,
                    AutoAtCeilingBlocks = d.AutoAtCeilingBlocks,
                    AutoHeadroomFrames = d.AutoHeadroomFrames,
                    AutoUnderrunPerSec = d.AutoUnderrunPerSec,
                    Name = names.TryGetValue(d.Index, out var n) ? n : "",
                });
            }
            return result;
        }
    }
}
