/*
 * Plain settable snapshot classes that carry audio, VST-bridge, network and per-peer diagnostics;
 * most are filled by property assignment elsewhere. Two classes copy a native interop struct field
 * by field in a static From, turning int flags into bools, microsecond gaps into fractional
 * milliseconds, numeric codes into names, and name buffers into strings. PeerRouteDiagnostics.From
 * instead samples a ConnectionInfo at one caller-supplied tick and turns stored ticks into ages.
 * NativeAudioCoreDiagnostics is the aggregate that holds the WASAPI duplex and VST bridge
 * snapshots next to its own engine, mix, BGM and send counters.
 */
using System;
using System.Collections.Generic;

namespace PribeZa.Mcp;

/// <summary>
/// Snapshot of a duplex engine with a render and a capture side, built only through From; string
/// members start as "" so an instance made with new() never carries null names or paths.
/// </summary>
public sealed class NativeWasapiDuplexDiagnostics {
    /// <summary>
    /// From fills this through WasapiPathName from the native numeric path code, so it holds a
    /// readable name rather than the raw number.
    /// </summary>
    public string RenderPath { get; set; } = "";
    public string CapturePath { get; set; } = "";
    /// <summary>
    /// Block size copied unchanged from the native struct; the render and capture period and buffer
    /// sizes below are reported separately from it.
    /// </summary>
    public int FramesPerBlock { get; set; }
    public int RenderPeriodFrames { get; set; }
    public int CapturePeriodFrames { get; set; }
    public int RenderBufferFrames { get; set; }
    public int CaptureBufferFrames { get; set; }
    public int RenderMixSampleRate { get; set; }
    public int CaptureMixSampleRate { get; set; }
    public int RenderMixChannels { get; set; }
    public int CaptureMixChannels { get; set; }
    /// <summary>
    /// Minimum period values reported separately for render and capture; From copies them as given.
    /// </summary>
    public int RenderClient3MinPeriodFrames { get; set; }
    public int CaptureClient3MinPeriodFrames { get; set; }
    /// <summary>
    /// From sets Running and Faulted true for any nonzero native value, so they can both be true at
    /// once if the native side reports both.
    /// </summary>
    public bool Running { get; set; }
    public bool Faulted { get; set; }
    /// <summary>
    /// From formats the native result code as "0x" plus eight uppercase hex digits, so a code of
    /// 255 becomes "0x000000FF".
    /// </summary>
    public string LastHresult { get; set; } = "";
    /// <summary>
    /// Current FIFO fill, with the target, the lowest and highest observed fill and the capacity,
    /// all in frames and copied unchanged.
    /// </summary>
    public int FifoFillFrames { get; set; }
    public int FifoTargetFrames { get; set; }
    public int FifoMinFillFrames { get; set; }
    public int FifoMaxFillFrames { get; set; }
    public int FifoCapacityFrames { get; set; }
    /// <summary>
    /// From divides the native microsecond value by 1000.0 in floating point, so 2500 becomes 2.5
    /// and the fractional part is kept.
    /// </summary>
    public double MaxRenderWakeGapMs { get; set; }
    /// <summary>
    /// The long counters from here down are cumulative totals copied from the native struct; this
    /// class does no differencing or resetting.
    /// </summary>
    public long RenderEvents { get; set; }
    public long CaptureEvents { get; set; }
    public long Blocks { get; set; }
    public long CaptureFrames { get; set; }
    public long CaptureUnderruns { get; set; }
    public long RenderDryEvents { get; set; }
    public long CaptureOverflows { get; set; }
    public long CaptureSlipDrops { get; set; }
    public long CaptureSlipInserts { get; set; }
    public long CaptureResyncs { get; set; }
    public long CaptureSettleJumps { get; set; }
    public long CaptureDiscontinuities { get; set; }
    public long CaptureSilentPackets { get; set; }
    /// <summary>
    /// From reads this and RenderName from native name buffers through ReadUtf8, passing 64 as the
    /// length argument.
    /// </summary>
    public string CaptureName { get; set; } = "";
    public string RenderName { get; set; } = "";
    /// <summary>
    /// From sets this true for any nonzero native value, not only for 1.
    /// </summary>
    public bool RenderPolling { get; set; }              // 1 = polling render mode
    public int  RenderLowWaterFrames { get; set; }       // render waits below this playable fill
    public int  RenderStepFrames { get; set; }
    public int  CaptureBurstFrames { get; set; }         // one consolidated consume is at least this big
    /// <summary>
    /// From fills this through WasapiConvertName from the native numeric code.
    /// </summary>
    public string CaptureConvert { get; set; } = "";
    public int  RenderMinPaddingFrames { get; set; }
    public int  RenderStallRestarts { get; set; }
    public int  CaptureStreamSampleRate { get; set; }
    public long CapturePositionSkippedFrames { get; set; }  // dropped by position-packet re-anchors
    public int  CaptureMaxDrainFrames { get; set; }

    /// <summary>
    /// Builds a fresh instance on each call, so repeated calls give independent snapshots. It is
    /// marked unsafe so its body may read the struct's pointer or fixed-buffer members. Bool flags
    /// come from nonzero tests, times go from microseconds to milliseconds, codes go to names
    /// through the interop helpers, and every other member is copied unchanged.
    /// </summary>
    internal static unsafe NativeWasapiDuplexDiagnostics From(
        NativeBridge.NativeAudioCoreInterop.SsWasapiDuplexDiagnostics d) => new() {
            FramesPerBlock = d.FramesPerBlock,
            RenderPath = NativeBridge.NativeAudioCoreInterop.WasapiPathName(d.RenderPath),
            CapturePath = NativeBridge.NativeAudioCoreInterop.WasapiPathName(d.CapturePath),
            RenderPeriodFrames = d.RenderPeriodFrames,
            CapturePeriodFrames = d.CapturePeriodFrames,
            RenderBufferFrames = d.RenderBufferFrames,
            CaptureBufferFrames = d.CaptureBufferFrames,
            RenderMixSampleRate = d.RenderMixSampleRate,
            CaptureMixSampleRate = d.CaptureMixSampleRate,
            RenderMixChannels = d.RenderMixChannels,
            CaptureMixChannels = d.CaptureMixChannels,
            RenderClient3MinPeriodFrames = d.RenderClient3MinPeriodFrames,
            CaptureClient3MinPeriodFrames = d.CaptureClient3MinPeriodFrames,
            Running = d.Running != 0,
            Faulted = d.Faulted != 0,
            LastHresult = $"0x{d.LastHresult:X8}",
            FifoFillFrames = d.FifoFillFrames,
            FifoTargetFrames = d.FifoTargetFrames,
            FifoMinFillFrames = d.FifoMinFillFrames,
            FifoMaxFillFrames = d.FifoMaxFillFrames,
            FifoCapacityFrames = d.FifoCapacityFrames,
            MaxRenderWakeGapMs = d.MaxRenderWakeGapUs / 1000.0,
            RenderEvents = d.RenderEvents,
            CaptureEvents = d.CaptureEvents,
            Blocks = d.Blocks,
            CaptureFrames = d.CaptureFrames,
            CaptureUnderruns = d.CaptureUnderruns,
            RenderDryEvents = d.RenderDryEvents,
            CaptureOverflows = d.CaptureOverflows,
            CaptureSlipDrops = d.CaptureSlipDrops,
            CaptureSlipInserts = d.CaptureSlipInserts,
            CaptureResyncs = d.CaptureResyncs,
            CaptureSettleJumps = d.CaptureSettleJumps,
            CaptureDiscontinuities = d.CaptureDiscontinuities,
            CaptureSilentPackets = d.CaptureSilentPackets,
            RenderPolling = d.RenderPolling != 0,
            RenderLowWaterFrames = d.RenderLowWaterFrames,
            RenderStepFrames = d.RenderStepFrames,
            CaptureBurstFrames = d.CaptureBurstFrames,
            RenderMinPaddingFrames = d.RenderMinPaddingFrames,
            RenderStallRestarts = d.RenderStallRestarts,
            CaptureStreamSampleRate = d.CaptureStreamSampleRate,
            CaptureConvert = NativeBridge.NativeAudioCoreInterop.WasapiConvertName(d.CaptureConvert),
            CapturePositionSkippedFrames = d.CapturePositionSkippedFrames,
            CaptureMaxDrainFrames = d.CaptureMaxDrainFrames,
            CaptureName = NativeBridge.NativeAudioCoreInterop.ReadUtf8(d.CaptureName, 64),
            RenderName = NativeBridge.NativeAudioCoreInterop.ReadUtf8(d.RenderName, 64),
        };
}

/// <summary>
/// Snapshot of the native VST bridge, built only through From from the interop struct plus an owner
/// id supplied by the caller.
/// </summary>
public sealed class NativeVstBridgeDiagnostics {
    public bool Running { get; set; }
    public bool Attached { get; set; }
    /// <summary>
    /// From maps native mode 1 to "daw"; every other value, including 0 and any unknown code,
    /// becomes "free-run".
    /// </summary>
    public string Mode { get; set; } = "";
    public int DawSampleRate { get; set; }
    public int DawChannels { get; set; }
    public int FramesPerBlock { get; set; }
    /// <summary>
    /// Return FIFO target, current, lowest and highest fill in frames, copied unchanged from the
    /// native struct.
    /// </summary>
    public int ReturnTargetFrames { get; set; }
    public int ReturnFillFrames { get; set; }
    public int ReturnMinFillFrames { get; set; }
    public int ReturnMaxFillFrames { get; set; }
    public int LastDawWakeFrames { get; set; }
    public int MaxDawWakeFrames { get; set; }
    public int InputFifoFrames { get; set; }
    /// <summary>
    /// From divides the native microsecond value by 1000.0, so 1500 becomes 1.5 ms.
    /// </summary>
    public double MaxDawWakeGapMs { get; set; }
    public int StallTimeoutMs { get; set; }
    /// <summary>
    /// Cumulative counters copied as given; the ToDaw and ToFreeRun counts record mode switches in
    /// each direction separately.
    /// </summary>
    public long DawWakes { get; set; }
    public long DawFrames { get; set; }
    public long DawBlocks { get; set; }
    public long FreeRunBlocks { get; set; }
    public long FreeRunResyncs { get; set; }
    public long InputSkippedFrames { get; set; }
    public long ReturnFramesWritten { get; set; }
    public long ReturnPrimeFrames { get; set; }
    public long ReturnDroppedFrames { get; set; }
    public long ReturnUnderruns { get; set; }
    public long ToDawSwitches { get; set; }
    public long ToFreeRunSwitches { get; set; }
    public long AttachCount { get; set; }
    /// <summary>
    /// Not part of the native struct: From takes it from its owner argument, and unlike the other
    /// strings it has no "" default, so it stays null when unset or when null is passed.
    /// </summary>
    public string OwnerSessionId { get; set; }

    /// <summary>
    /// Converts the two int flags to bools, decodes Mode and the wake-gap time, attaches the
    /// caller-supplied owner id and copies every other field unchanged into a new instance.
    /// </summary>
    internal static NativeVstBridgeDiagnostics From(
        NativeBridge.NativeAudioCoreInterop.SsVstBridgeDiagnostics d,
        string owner) => new() {
            Running = d.Running != 0,
            Attached = d.Attached != 0,
            Mode = d.Mode == 1 ? "daw" : "free-run",
            DawSampleRate = d.DawSampleRate,
            DawChannels = d.DawChannels,
            FramesPerBlock = d.FramesPerBlock,
            ReturnTargetFrames = d.ReturnTargetFrames,
            ReturnFillFrames = d.ReturnFillFrames,
            ReturnMinFillFrames = d.ReturnMinFillFrames,
            ReturnMaxFillFrames = d.ReturnMaxFillFrames,
            LastDawWakeFrames = d.LastDawWakeFrames,
            MaxDawWakeFrames = d.MaxDawWakeFrames,
            InputFifoFrames = d.InputFifoFrames,
            MaxDawWakeGapMs = d.MaxDawWakeGapUs / 1000.0,
            StallTimeoutMs = d.StallTimeoutMs,
            DawWakes = d.DawWakes,
            DawFrames = d.DawFrames,
            DawBlocks = d.DawBlocks,
            FreeRunBlocks = d.FreeRunBlocks,
            FreeRunResyncs = d.FreeRunResyncs,
            InputSkippedFrames = d.InputSkippedFrames,
            ReturnFramesWritten = d.ReturnFramesWritten,
            ReturnPrimeFrames = d.ReturnPrimeFrames,
            ReturnDroppedFrames = d.ReturnDroppedFrames,
            ReturnUnderruns = d.ReturnUnderruns,
            ToDawSwitches = d.ToDawSwitches,
            ToFreeRunSwitches = d.ToFreeRunSwitches,
            AttachCount = d.AttachCount,
            OwnerSessionId = owner,
        };
}

/// <summary>
/// Aggregate for the native audio core, with no conversion method in this class. WasapiDuplex,
/// VstBridge, DeviceRate and BurstHoldTotals start as null until assigned, while Peers,
/// BroadcastPeers and Recv start as empty instances, so readers can enumerate them without a null
/// check.
/// </summary>
public sealed class NativeAudioCoreDiagnostics {
    public bool Enabled { get; set; }
    public bool Available { get; set; }
    public bool Active { get; set; }
    /// <summary>
    /// Starts as ""; it is a separate string from Available, which this class does not derive from
    /// it.
    /// </summary>
    public string UnavailableReason { get; set; } = "";
    public string DeviceKind { get; set; } = "";
    public string DeviceName { get; set; } = "";
    /// <summary>
    /// Unsigned value carried as given; nothing here compares it with anything.
    /// </summary>
    public uint AbiVersion { get; set; }
    public NativeWasapiDuplexDiagnostics WasapiDuplex { get; set; }
    public NativeVstBridgeDiagnostics VstBridge { get; set; }
    public NativeDeviceRateDiagnostics DeviceRate { get; set; }
    public bool MonitorPathActive { get; set; }
    public bool PeerSinkBound { get; set; }
    public string PeerSinkError { get; set; } = "";
    public string StartFailure { get; set; } = "";
    public long MonitorPathSwitches { get; set; }
    public long HostMixFallbacks { get; set; }
    public long HostMixBlocks { get; set; }
    public long MonitorPathLastSwitchBlock { get; set; }
    /// <summary>
    /// Peak and dB reduction values are floats, unlike the double-typed millisecond timings in this
    /// class.
    /// </summary>
    public float PeerMixPeak { get; set; }
    public int StripActiveMask { get; set; }
    public float MicPreCompReductionDb { get; set; }
    public int MicPreGateOpen { get; set; }
    public float MicPreLimiterReductionDb { get; set; }
    public float MicPrePeak { get; set; }
    public float MicCompReductionDb { get; set; }
    public float MasterCompReductionDb { get; set; }
    public int PeerBlockMaxUs { get; set; }
    public long CallbackAllocations { get; set; }
    public int PeerResetPendingCount { get; set; }
    /// <summary>
    /// Both peer lists start empty rather than null, so an instance with no peers serializes as
    /// empty lists.
    /// </summary>
    public System.Collections.Generic.List<NativePeerDiagnostics> Peers { get; set; } = new();
    public System.Collections.Generic.List<NativeBroadcastPeerDiagnostics> BroadcastPeers { get; set; } = new();
    public NativeRecvDiagnostics Recv { get; set; } = new();
    public int LocalAlignDelayTarget { get; set; }
    public int LocalAlignDelayCurrent { get; set; }
    public int BgmAlignDelayTarget { get; set; }
    public int BgmAlignDelayCurrent { get; set; }
    public int PlcAnalyzeMaxPerBlock { get; set; }
    public long PlcAnalyzeOverBudgetBlocks { get; set; }
    public NativeBurstHoldTotals BurstHoldTotals { get; set; }
    /// <summary>
    /// Cumulative callback count, with the recent-window counts and the window span reported
    /// separately beside it.
    /// </summary>
    public long CallbackCount { get; set; }
    public long OverDeadlineRecent60Sec { get; set; }
    public long CallbacksRecent60Sec { get; set; }
    public int DeadlineWindowSpanSec { get; set; }
    public double ProcessingMaxMs { get; set; }
    public long ProcessingOverDeadline { get; set; }
    public long Xruns { get; set; }
    public double IntervalMaxMs { get; set; }
    /// <summary>
    /// The array always starts with 13 elements; a setter can replace it with an array of another
    /// length.
    /// </summary>
    public long[] IntervalBins { get; set; } = new long[13];
    public long StripParamsApplied { get; set; }
    public long StripSlotBackoffs { get; set; }
    public long StripTornReads { get; set; }
    public long HostMixUnderruns { get; set; }
    public long BgmUnderruns { get; set; }
    public long BgmUnderrunsRecent60Sec { get; set; }
    public int BgmUnderrunWindowSpanSec { get; set; }
    public int BgmRingFillFrames { get; set; }
    public long BgmLaneResets { get; set; }
    public long BgmPrimeByRoute { get; set; }
    public long BgmPrimeByBgmGrow { get; set; }
    public long BgmPrimeByGuideGrow { get; set; }
    /// <summary>
    /// The array always starts with 6 elements, kept apart from the three named BgmPrimeBy counters
    /// above.
    /// </summary>
    public long[] BgmPrimeBySource { get; set; } = new long[6];
    /// <summary>
    /// Bind outcome totals; the three BindNg counters beside the overall BindNg are kept
    /// separately, and nothing here checks that they add up to it.
    /// </summary>
    public long BindOk { get; set; }
    public long BindNg { get; set; }
    public long BindNgNotRunning { get; set; }
    public long BindNgNoObject { get; set; }
    public long BindNgFailed { get; set; }
    public string BindLastError { get; set; } = "";
    /// <summary>
    /// One of only two strings in this class whose default is "managed" rather than ""; the other
    /// is SendDataPlane.
    /// </summary>
    public string BgmProgramState { get; set; } = "managed";
    public int BgmLaneResetLookahead { get; set; }
    public int BgmLaneResetDelayFloats { get; set; }
    public float BgmPeak { get; set; }
    public long BgmFeedCalls { get; set; }
    public long BgmFeedZeroFills { get; set; }
    public double BgmMaxFeedMs { get; set; }
    public int BgmPrefetchFillFloats { get; set; }
    public long BgmFeedWarmupSkips { get; set; }
    public long BgmFeedLaneWaitSkips { get; set; }
    public long BgmProgramUnderruns { get; set; }
    public long BgmProgramFramesWritten { get; set; }
    public long BgmProgramFramesConsumed { get; set; }
    public long BgmProgramWriteRejectedFrames { get; set; }
    public long BgmProgramDiscardsProcessed { get; set; }
    public int BgmProgramRingFillFrames { get; set; }
    public int BgmProgramRingCapacityFrames { get; set; }
    public bool BgmProgramPlaying { get; set; }
    public bool BgmProgramMonitorEnabled { get; set; }
    public bool BgmProgramSendEnabled { get; set; }
    public int BgmProgramGeneration { get; set; }
    public long BgmProgramWorkerWriteCalls { get; set; }
    public long BgmProgramWorkerFramesWritten { get; set; }
    public long BgmProgramFallbacks { get; set; }
    /// <summary>
    /// The CaptureOverrun and CaptureTap text members start as "" and are filled by assignment
    /// elsewhere.
    /// </summary>
    public long CaptureOverruns { get; set; }
    public long CaptureOverrunsWhileConsuming { get; set; }
    public string CaptureOverrunConsumers { get; set; } = "";
    public string CaptureOverrunImpact { get; set; } = "";
    public string CaptureTapConsumersNow { get; set; } = "";
    public long HostMixWritesWhileDisabled { get; set; }
    public long CaptureFramesWritten { get; set; }
    /// <summary>
    /// Pump counters; each maximum time is paired with the block number at which it was recorded.
    /// </summary>
    public long PumpBlocks { get; set; }
    public long PumpLightBlocks { get; set; }
    public long PumpLateBlocks { get; set; }
    public double PumpMaxGapMs { get; set; }
    public long PumpMaxGapAtBlock { get; set; }
    public double PumpCapturedMaxMs { get; set; }
    public long PumpCapturedMaxAtBlock { get; set; }
    public double PumpRenderMaxMs { get; set; }
    public long PumpRenderMaxAtBlock { get; set; }
    public long PumpTicks { get; set; }
    public long PumpTickLate { get; set; }
    public double PumpTickMaxGapMs { get; set; }
    /// <summary>
    /// Starts as ""; PumpModeSwitches and PumpModeLastSwitchReason beside it are also filled
    /// elsewhere.
    /// </summary>
    public string PumpMode { get; set; } = "";
    public long PumpModeSwitches { get; set; }
    public string PumpModeLastSwitchReason { get; set; } = "";
    public bool SendPathEnabled { get; set; }
    public bool SendPathActive { get; set; }
    public bool NativeTxUdpActive { get; set; }
    public int TxConsumerOwner { get; set; }
    public string PumpBlockReason { get; set; } = "";
    /// <summary>
    /// Defaults to "managed", matching the BgmProgramState default.
    /// </summary>
    public string SendDataPlane { get; set; } = "managed";
    public int NativeTxRouteCount { get; set; }
    public int NativeTxEndpointCount { get; set; }
    /// <summary>
    /// Unsigned 64-bit value, like NativeTxRecentWindowSerial below, unlike the signed long
    /// counters around it.
    /// </summary>
    public ulong NativeTxRouteGeneration { get; set; }
    /// <summary>
    /// Last socket error code stored as a plain int; nothing here maps it to a name.
    /// </summary>
    public int NativeTxLastWsaError { get; set; }
    public long NativeTxBlocksRead { get; set; }
    public long NativeTxFramesRead { get; set; }
    public long NativeTxPacketsEncoded { get; set; }
    public long NativeTxDatagramsSent { get; set; }
    public long NativeTxSendFailures { get; set; }
    public long NativeTxPrimarySendFailures { get; set; }
    public long NativeTxCandidateSendFailures { get; set; }
    public long NativeTxAlternateSendFailures { get; set; }
    public long NativeTxRouteDeliveryFailures { get; set; }
    public long NativeTxNoDestinationPackets { get; set; }
    public long NativeTxThreadLateCount { get; set; }
    public long NativeTxFecAttached { get; set; }
    public long NativeTxAlternateSends { get; set; }
    public long NativeTxStaleDroppedFrames { get; set; }
    public double NativeTxMaxWakeGapMs { get; set; }
    public long NativeTxBytesSent { get; set; }
    public long NativeTxDatagramsSentV6 { get; set; }
    /// <summary>
    /// The NativeTxRecent values sit beside the all-time NativeTx maximums, with a serial number
    /// reported for the recent window.
    /// </summary>
    public ulong NativeTxRecentWindowSerial { get; set; }
    public double NativeTxRecentMaxWakeGapMs { get; set; }
    public double NativeTxRecentMaxSendMs { get; set; }
    public int NativeTxRecentWindowGaps { get; set; }
    public long NativeTxWakeGapsExcluded { get; set; }
    public int NativeTxRingHighWaterFrames { get; set; }
    /// <summary>
    /// Tx ring values in frames, with the fill and capacity reported side by side.
    /// </summary>
    public int TxCanonicalFrames { get; set; }
    public long TxFramesWritten { get; set; }
    public long TxBlocksWritten { get; set; }
    public long TxOverruns { get; set; }
    public long TxDroppedFrames { get; set; }
    public int TxRingFillFrames { get; set; }
    public int TxRingCapacityFrames { get; set; }
    public int TxOldestAgeMs { get; set; }
    /// <summary>
    /// BGM send lane counters and ring fill, reported apart from the BGM program ring values above.
    /// </summary>
    public long BgmSendUnderruns { get; set; }
    public int BgmSendRingFillFrames { get; set; }
    public int BgmSendRingCapacityFrames { get; set; }
    public bool BgmSendLaneOpen { get; set; }
    public long BgmSendWritesWhileDisabled { get; set; }
    public float BgmSendPeak { get; set; }
    public long BgmSendTrimmedFrames { get; set; }
    public long BgmSendEchoSuppressedBlocks { get; set; }
    public long BgmSendDoubleWriteBlocks { get; set; }
    public long EchoReturnSkippedBlocks { get; set; }
    public int VcLatencySamples { get; set; }
    public long VcFailures { get; set; }
}

/// <summary>
/// Network snapshot with no initializers, so its strings stay null until assigned; the nullable
/// ages and port use null to mean no value, as distinct from zero.
/// </summary>
public sealed class NetworkDiagnostics {
    /// <summary>
    /// String address value with no default, so it stays null until assigned.
    /// </summary>
    public string DetectedLocalIPv4Address { get; set; }
    public int? BoundLocalPort { get; set; }
    public bool RemoteDiagnosticsAllowed { get; set; }
    public string ConnectionKind { get; set; }
    public string ConnectionSummary { get; set; }
    public int? WifiSignalPercent { get; set; }
    public string WifiPhy { get; set; }
    public bool ConnectionViaVirtualAdapter { get; set; }
    public int CaptureSendDropCount { get; set; }
    /// <summary>
    /// Kept separate from CaptureSendDropCount so that "no drop yet" can be null, unlike an age of
    /// 0, which would mean a drop just now.
    /// </summary>
    public long? LastCaptureSendDropAgeMs { get; set; }
    public int CaptureSendQueueDepth { get; set; }
    public int SendQueueDepth { get; set; }
    public int SendDropCount { get; set; }
    public long? LastSendDropAgeMs { get; set; }
    public int RecvQueueDepth { get; set; }
    public int RecvDropCount { get; set; }
    public long? LastRecvDropAgeMs { get; set; }
    public int RecvUnknownPeerDropCount { get; set; }
    public long? LastRecvUnknownPeerDropAgeMs { get; set; }
    public int RecvServerBinaryDropCount { get; set; }
    public long? LastRecvServerBinaryDropAgeMs { get; set; }
    /// <summary>
    /// Pacing and last all-send timing values, in microseconds going by their names.
    /// </summary>
    public int AllSendPacingUs { get; set; }
    public int LastAllSendTargetCount { get; set; }
    public long LastAllSendElapsedUs { get; set; }
    public int FrameBoundaryPopCount { get; set; }
}

/// <summary>
/// Per-member snapshot; the four QualityDiagnostics members always start as fresh instances, while
/// the other reference-typed members such as AudioStatus, PlaybackStream and Route stay null until
/// assigned.
/// </summary>
public sealed class MemberDiagnostics {
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string LocalAddress { get; set; } = "";
    public int Port { get; set; }
    public int LocalPort { get; set; }
    public bool IsMe { get; set; }
    public bool IsLan { get; set; }
    /// <summary>
    /// Non-nullable, unlike LastPlaybackPacketAgeMs below, which can be null.
    /// </summary>
    public long LastMemberListUpdateAgeMs { get; set; }
    public long? LastPlaybackPacketAgeMs { get; set; }
    /// <summary>
    /// Raw and processed probe RTT are kept as two separate values, and either can be null.
    /// </summary>
    public double? ProbeRttRawMs { get; set; }
    public double? ProbeRttMs { get; set; }
    public double? PingMs { get; set; }
    /// <summary>
    /// A flag kept beside the nullable ForwardMs and BackwardMs values.
    /// </summary>
    public bool HasSplitLatency { get; set; }
    public double? ForwardMs { get; set; }
    public double? BackwardMs { get; set; }
    public double? NetRttMs { get; set; }
    public double? PeerDwellMs { get; set; }   // receiver-reported
    /// <summary>
    /// Local counterpart to PeerDwellMs, which the receiver reports.
    /// </summary>
    public double? SelfDwellMs { get; set; }
    public int MicOffsetMs { get; set; }
    public PeerAudioStatus AudioStatus { get; set; }
    public long? AudioStatusAgeMs { get; set; }
    public StreamDiagnostics PlaybackStream { get; set; }
    public PeerBufferRequestDiagnostics AcceptedBufferRequest { get; set; }
    public PeerRouteDiagnostics Route { get; set; }

    /// <summary>
    /// Ten-second and latest quality, each for the remote and local side, as four independent
    /// objects.
    /// </summary>
    public QualityDiagnostics RemoteQuality10s { get; set; } = new();
    public QualityDiagnostics LocalQuality10s { get; set; } = new();
    public QualityDiagnostics RemoteLatestQuality { get; set; } = new();
    public QualityDiagnostics LocalLatestQuality { get; set; } = new();
}

/// <summary>
/// Route snapshot for one peer connection, normally built by From; Active defaults to "none" and
/// the other strings stay null.
/// </summary>
public sealed class PeerRouteDiagnostics {
    public string Active { get; set; } = "none";
    public bool HasV6Candidate { get; set; }
    public long? LastRecvV4AgeMs { get; set; }
    public long? LastRecvV6AgeMs { get; set; }
    public string V4Target { get; set; }
    /// <summary>
    /// From copies this from the plan's SecondaryEveryPacket flag.
    /// </summary>
    public bool V4TargetsAlternating { get; set; }
    public string LanPathValidation { get; set; }
    public long? LanPathVerifiedAgeMs { get; set; }
    public long? LastRecvLocalV4AgeMs { get; set; }
    public long? LastRecvPublicV4AgeMs { get; set; }
    public long? LastForwardProgressAgeMs { get; set; }
    public bool PeerReportsRx { get; set; }
    public long ConnectionAgeMs { get; set; }
    public int ForwardStallCount { get; set; }
    public int ForwardUnconfirmedCount { get; set; }
    public string V6Return { get; set; }
    public bool AudioTxActive { get; set; }

    /// <summary>
    /// NAT, sweep and relay values taken from the connection's NatV4, Sweep and relay members by
    /// From.
    /// </summary>
    public string NatV4 { get; set; }
    public int SweepCount { get; set; }
    public int SweepFoundPort { get; set; }
    public bool SweepActive { get; set; }

    public string Relay { get; set; }
    public int RelayUpgradeFailures { get; set; }

    /// <summary>
    /// Samples ConnectionInfo at one caller-supplied nowTick. Every age and status call gets that
    /// same tick, so all fields describe one instant. The audioTxActive flag comes from the caller,
    /// not from the connection.
    /// </summary>
    public static PeerRouteDiagnostics From(
        ConnectionInfo c, bool audioTxActive, long nowTick) {
        // A stored tick of 0 means never recorded and gives null; otherwise the age is clamped at
        // 0, so tick 1000 at now 1600 gives 600, and tick 1700 at now 1600 gives 0 instead of a
        // negative value.
        long? Age(long tick, long now) => tick == 0 ? null : Math.Max(0, now - tick);
        // The plan is computed once, so V4Target and V4TargetsAlternating come from the same
        // decision.
        var plan = c.DecideV4Plan(nowTick);
        // ConnectionAgeMs does not use the null-for-zero rule in Age: it is only clamped, so a
        // CreatedTick of 0 yields nowTick itself.
        return new PeerRouteDiagnostics {
            Active = c.ActiveRouteName,
            V4Target = plan.Primary.ToString(),
            V4TargetsAlternating = plan.SecondaryEveryPacket,
            LanPathValidation = c.LanProofStatus(nowTick),
            LanPathVerifiedAgeMs = c.LanProof.VerificationAge(nowTick),
            LastRecvLocalV4AgeMs = c.LocalV4ReceiveAgeMs(nowTick),
            LastRecvPublicV4AgeMs = c.PublicV4ReceiveAgeMs(nowTick),
            HasV6Candidate = c.HasV6Candidate,
            LastRecvV4AgeMs = Age(c.LastRecvV4Tick, nowTick),
            LastRecvV6AgeMs = Age(c.LastRecvV6Tick, nowTick),
            LastForwardProgressAgeMs = Age(c.LastForwardProgressTick, nowTick),
            PeerReportsRx = c.PeerReportsRx,
            ConnectionAgeMs = Math.Max(0, nowTick - c.CreatedTick),
            ForwardStallCount = c.ForwardStallCount,
            ForwardUnconfirmedCount = c.ForwardUnconfirmedCount,
            V6Return = c.V6ReturnName,
            AudioTxActive = audioTxActive,
            NatV4 = c.NatV4.Label,
            SweepCount = c.Sweep.SweepCount,
            SweepFoundPort = c.Sweep.FoundPort,
            SweepActive = c.Sweep.Active,
            Relay = c.RelayDiagnostics(nowTick),
            RelayUpgradeFailures = c.UpgradeFailures,
        };
    }
}

/// <summary>
/// Details of an accepted peer buffer request; Requester defaults to "".
/// </summary>
public sealed class PeerBufferRequestDiagnostics {
    public double MaxBufferMs { get; set; }
    public double AppliedMs { get; set; }
    /// <summary>
    /// The applied buffer is held both in milliseconds and in frames, each stored as assigned.
    /// </summary>
    public int AppliedFrames { get; set; }
    public bool AutoTune { get; set; }
    /// <summary>
    /// Flags stored as assigned; nothing here ties AlignBound or FloorClamped to the numeric
    /// values.
    /// </summary>
    public bool AlignBound { get; set; }
    public bool FloorClamped { get; set; }
    public string Requester { get; set; } = "";
    /// <summary>
    /// Stays default(DateTime), that is DateTime.MinValue, until assigned.
    /// </summary>
    public System.DateTime AcceptedAtUtc { get; set; }
}

/// <summary>
/// One quality measurement; Valid is a separate flag, and every metric is nullable so a missing
/// value shows as null rather than 0.
/// </summary>
public sealed class QualityDiagnostics {
    public bool Valid { get; set; }
    public double? WindowSec { get; set; }
    public double? UnderrunRate { get; set; }
    public double? SeqSkipRate { get; set; }
    public double? PacketsPerSec { get; set; }
    public long? DeltaPackets { get; set; }
    public long? LatestSampleAgeMs { get; set; }
}

/// <summary>
/// Managed-side summary of the VST bridge, separate from the native NativeVstBridgeDiagnostics;
/// Sessions starts as an empty list.
/// </summary>
public sealed class VstBridgeDiagnostics {
    public bool IsRunning { get; set; }
    /// <summary>
    /// Kept apart from Sessions, so nothing here ensures that it equals Sessions.Count.
    /// </summary>
    public int SessionCount { get; set; }
    public bool SelfMonitorSuppressedByDryThrough { get; set; }
    public List<VstBridgeSessionDiagnostics> Sessions { get; set; } = [];
    /// <summary>
    /// DAW link state and reason strings start as "", the same as LastDawLinkLostReason below.
    /// </summary>
    public string DawLinkState { get; set; } = "";
    public string DawLinkReason { get; set; } = "";
    public int DawLinkLostCount { get; set; }
    /// <summary>
    /// The lost and recovered ages are nullable so that "never happened" can be told apart from an
    /// age of 0.
    /// </summary>
    public long? LastDawLinkLostAgeMs { get; set; }
    public string LastDawLinkLostReason { get; set; } = "";
    public long? LastDawLinkRecoveredAgeMs { get; set; }
    /// <summary>
    /// Non-nullable, so the default of 0 is what it holds until assigned.
    /// </summary>
    public long DawLinkStalledMs { get; set; }
}
