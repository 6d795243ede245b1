/*
 * Defines the plain objects that make up a diagnostics snapshot: a root DiagnosticsSnapshot made
 * of per-area sections, plus the native audio, receive and broadcast sections. Some of these
 * classes have static From factories that turn an interop struct or engine status value into a
 * plain object. The factories turn integer flags into bools, enum codes into names, peak
 * amplitudes into dBFS and latency frame counts into rounded milliseconds. Some factories return
 * null so a section can be left out of the snapshot. Each From only copies and converts values it
 * is given, and the classes share no state.
 */
namespace PribeZa.Mcp;

/// <summary>
/// Root object of a snapshot. Each non-nullable section starts as a fresh empty instance, so it is
/// not null unless someone assigns null. The nullable sections stay null until set, which lets a
/// reader tell a section that was never captured from one that was captured but is empty.
/// </summary>
public sealed class DiagnosticsSnapshot
{
    /// <summary>
    /// This default is the only value given here, and nothing in this file reads or checks it.
    /// RuntimeDiagnostics has its own, separate DiagnosticsProtocolVersion default.
    /// </summary>
    public string SchemaVersion { get; set; } = "local-diagnostics-v1";
    /// <summary>
    /// CapturedAt and CapturedAtUnixMs are independent properties that nothing here derives or
    /// keeps in step, so whoever fills the snapshot must set both.
    /// </summary>
    public DateTime CapturedAt { get; set; }
    public long CapturedAtUnixMs { get; set; }
    public RuntimeDiagnostics Runtime { get; set; } = new();
    public RoomDiagnostics Room { get; set; } = new();
    public AudioDiagnostics Audio { get; set; } = new();
    public VoiceChangerDiagnostics VoiceChanger { get; set; } = new();
    public RecordingStorageDiagnostics Recording { get; set; } = new();
    public NativeAudioCoreDiagnostics NativeAudioCore { get; set; } = new();
    /// <summary>
    /// NoiseSuppressor, PluginInsert, MicAutoSetup and LinkOutage have no initializer, so each
    /// stays null until assigned.
    /// </summary>
    public MicNoiseSuppressorDiagnostics? NoiseSuppressor { get; set; }
    public PluginInsertDiagnostics? PluginInsert { get; set; }
    /// <summary>
    /// Unlike Members and Mixers, which start as empty lists, this list defaults to null, so null
    /// and an empty list are two different states.
    /// </summary>
    public List<PluginInsertDiagnostics>? OutputPluginInserts { get; set; }
    public MicAutoSetupDiagnostics? MicAutoSetup { get; set; }
    public VstBridgeDiagnostics VstBridge { get; set; } = new();
    public NetworkDiagnostics Network { get; set; } = new();
    public LinkOutageDiagnostics? LinkOutage { get; set; }
    /// <summary>
    /// StallWatchdog is always created up front, like VstBridge and Network, and is never left null
    /// by construction.
    /// </summary>
    public StallWatchdogReport StallWatchdog { get; set; } = new();
    public List<MemberDiagnostics> Members { get; set; } = new();
    public List<MixerDiagnostics> Mixers { get; set; } = new();
}

/// <summary>
/// Outage state for the local side, given by the Self fields, together with silent peers and past
/// episodes. SelfSilentForMs is nullable, while a peer's SilentForMs is not, so only the local
/// value can be left unset.
/// </summary>
public sealed class LinkOutageDiagnostics
{
    public bool SelfActive { get; set; }
    public long? SelfSilentForMs { get; set; }
    public bool SelfNetworkChange { get; set; }
    public int SelfCountInWindow { get; set; }
    public long SelfLongestMsInWindow { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so a consumer can iterate them without a null
    /// check.
    /// </summary>
    public List<LinkOutagePeerDiagnostics> SilentPeers { get; set; } = new();
    public List<LinkOutageEpisodeDiagnostics> Episodes { get; set; } = new();
}

public sealed class LinkOutagePeerDiagnostics
{
    /// <summary>
    /// Name, Verdict and Subject default to empty strings, not null. Verdict is free text here and
    /// is not tied to any enum in this file.
    /// </summary>
    public string Name { get; set; } = "";
    public long SilentForMs { get; set; }
    public string Verdict { get; set; } = "";
    /// <summary>
    /// LostWitnesses and HeardWitnesses are independent counts that are not checked against each
    /// other. The episode class carries the same pair.
    /// </summary>
    public int LostWitnesses { get; set; }
    public int HeardWitnesses { get; set; }
    public bool PartOfSelf { get; set; }
}

public sealed class LinkOutageEpisodeDiagnostics
{
    /// <summary>
    /// EndedAgoMs is relative to capture time, not an absolute timestamp, so it only has meaning
    /// together with the snapshot's CapturedAt.
    /// </summary>
    public long EndedAgoMs { get; set; }
    public long DurationMs { get; set; }
    public string Subject { get; set; } = "";
    public string Verdict { get; set; } = "";
    public int LostWitnesses { get; set; }
    public int HeardWitnesses { get; set; }
    public bool NetworkChange { get; set; }
}

public sealed class RuntimeDiagnostics
{
    /// <summary>
    /// This version string defaults independently of the snapshot's SchemaVersion, and the two are
    /// not linked.
    /// </summary>
    public string DiagnosticsProtocolVersion { get; set; } = "remote-diagnostics-v1";
    public string OsDescription { get; set; } = "";
    public string OsDisplayName { get; set; } = "";
    public string OsArchitecture { get; set; } = "";
    public string ProcessArchitecture { get; set; } = "";
    public string DotNetVersion { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string AssemblyVersion { get; set; } = "";
    public string FileVersion { get; set; } = "";
    public string InformationalVersion { get; set; } = "";
    public string ProductVersion { get; set; } = "";
    public string ExecutablePath { get; set; } = "";
    public DateTime? ExecutableLastWriteTime { get; set; }
    public DateTime? ProcessStartedAt { get; set; }
    public long? UptimeSec { get; set; }
    public bool IsElevated { get; set; }
    public string IntegrityLevel { get; set; } = "";
    /// <summary>
    /// UrlSchemeChecked is a separate flag from the nullable command and path that follow, so a
    /// null command alone does not show whether a check ran.
    /// </summary>
    public bool UrlSchemeChecked { get; set; }
    public string? UrlSchemeCommand { get; set; }
    public string? UrlSchemeExePath { get; set; }
    public bool UrlSchemeExeExists { get; set; }
    public bool UrlSchemeNotManaged { get; set; }
}

public sealed class RoomDiagnostics
{
    public string RoomName { get; set; } = "";
    public string MyName { get; set; } = "";
    public int MemberCount { get; set; }
    /// <summary>
    /// PlanMaxMembers and EffectiveMaxMembers are two separate numbers. Nothing here computes one
    /// from the other or clamps MemberCount to either.
    /// </summary>
    public int PlanMaxMembers { get; set; }
    public int EffectiveMaxMembers { get; set; }
    public int RemotePeerCount { get; set; }
    public double UpstreamEstimateKbps { get; set; }
    public int UpstreamSendChannels { get; set; }
    public bool UpstreamFecEnabled { get; set; }
    public bool UpstreamWarning { get; set; }
    public string? SyncTargetName { get; set; }
    /// <summary>
    /// Each delay is stored both as a sample count and as nullable milliseconds. This class does no
    /// conversion, so the millisecond value can be null while the sample count is set.
    /// </summary>
    public int CurrentAsioDelaySamples { get; set; }
    public double? CurrentAsioDelayMs { get; set; }
    public int CurrentWasapiDelaySamples { get; set; }
    public double? CurrentWasapiDelayMs { get; set; }
    public double PeakRoundTripMs { get; set; }
}

/// <summary>
/// Per-peer automatic buffer state, copied from BufferAutoPeerState. The Period fields describe the
/// latest judged period, and the Total fields are running counts.
/// </summary>
public sealed class NativePeerAutoDiagnostics
{
    public bool Mode { get; set; }
    public bool Active { get; set; }
    public int ExtraMs { get; set; }
    public bool HoldShrink { get; set; }
    public bool Settled { get; set; }
    public int EffectiveTargetFrames { get; set; }
    public int FloorFrames { get; set; }
    public int CeilingFrames { get; set; }
    public int SampleRate { get; set; }
    /// <summary>
    /// Reason keeps the raw numeric code, and ReasonId, filled in by From, holds the name that
    /// BufferAutoPolicy gives that code. Both forms are kept.
    /// </summary>
    public int Reason { get; set; }
    public string ReasonId { get; set; } = "";
    public long PeriodsJudged { get; set; }
    public double PeriodPlcShare { get; set; }
    public double PeriodHoldShare { get; set; }
    public int PeriodUnrepairedFrames { get; set; }
    public double PeriodUnderrunPerSec { get; set; }
    public double AllowedUnderrunPerSec { get; set; }
    public double HoldShareGrow { get; set; }
    public double PlcShareGrow { get; set; }
    public long TotalHoldFrames { get; set; }
    public long TotalPlcFrames { get; set; }
    public long TotalUnrepairedFrames { get; set; }
    public long TotalPlayedFrames { get; set; }
    public long TotalUnderrunEvents { get; set; }

    /// <summary>
    /// Copies every field of the state struct one to one. The only derived value is ReasonId, taken
    /// from s.Reason through BufferAutoPolicy.ReasonId. The in modifier passes the struct by
    /// read-only reference instead of copying it on the call.
    /// </summary>
    public static NativePeerAutoDiagnostics From(in BufferAutoPeerState s)
    {
        return new NativePeerAutoDiagnostics
        {
            Mode = s.Mode,
            Active = s.Active,
            ExtraMs = s.ExtraMs,
            HoldShrink = s.HoldShrink,
            Settled = s.Settled,
            EffectiveTargetFrames = s.EffectiveTargetFrames,
            FloorFrames = s.FloorFrames,
            CeilingFrames = s.CeilingFrames,
            SampleRate = s.SampleRate,
            Reason = s.Reason,
            ReasonId = BufferAutoPolicy.ReasonId(s.Reason),
            PeriodsJudged = s.PeriodsJudged,
            PeriodPlcShare = s.PeriodPlcShare,
            PeriodHoldShare = s.PeriodHoldShare,
            PeriodUnrepairedFrames = s.PeriodUnrepairedFrames,
            PeriodUnderrunPerSec = s.PeriodUnderrunPerSec,
            AllowedUnderrunPerSec = s.AllowedUnderrunPerSec,
            HoldShareGrow = s.HoldShareGrow,
            PlcShareGrow = s.PlcShareGrow,
            TotalHoldFrames = s.TotalHoldFrames,
            TotalPlcFrames = s.TotalPlcFrames,
            TotalUnrepairedFrames = s.TotalUnrepairedFrames,
            TotalPlayedFrames = s.TotalPlayedFrames,
            TotalUnderrunEvents = s.TotalUnderrunEvents,
        };
    }
}

/// <summary>
/// Per-peer receive ring and playout counters. Index identifies the peer slot, and Name is filled
/// separately from the numeric fields.
/// </summary>
public sealed class NativePeerDiagnostics
{
    public int Index { get; set; }
    public bool Enabled { get; set; }
    public int RingFillFrames { get; set; }
    public int TargetQueueFrames { get; set; }
    public int KeepFrames { get; set; }
    public int PacketFrames { get; set; }
    public int AlignDelayFrames { get; set; }
    public bool Primed { get; set; }
    public long DiscardsProcessed { get; set; }
    public long RouteChanges { get; set; }
    public long SeqReorder { get; set; }
    public long SeqSkip { get; set; }
    public long FecRecovered { get; set; }
    public long AheadHeld { get; set; }
    public long AheadReplayed { get; set; }
    public long BurstHoldEnters { get; set; }
    public long BurstHoldFrames { get; set; }
    /// <summary>
    /// BurstHoldHeldFrameSum is a running sum, not an average; dividing it by BurstHoldEnters gives
    /// a mean. For example, a sum of 960 over 4 enters is 240 frames per hold.
    /// </summary>
    public long BurstHoldHeldFrameSum { get; set; }
    public long BurstHoldReleasedFrames { get; set; }
    public long BurstHoldCapDrops { get; set; }
    public int BurstHoldMaxHeldFrames { get; set; }
    public bool BurstHoldActive { get; set; }
    /// <summary>
    /// Auto is nullable, so a peer without automatic buffer state can omit the whole nested object.
    /// </summary>
    public NativePeerAutoDiagnostics? Auto { get; set; }
    public long FramesPushed { get; set; }
    public long FramesConsumed { get; set; }
    public long PushDroppedFrames { get; set; }
    public long UnderrunBlocks { get; set; }
    public long PlcFrames { get; set; }
    public long PlcGaps { get; set; }
    public long PlcDeferred { get; set; }
    public int PlcAnalyzeMaxUs { get; set; }
    /// <summary>
    /// These two windowed counters come with PlcWindowSpanSec, which gives the span they were
    /// gathered over, alongside the all-time PlcFrames and FramesConsumed.
    /// </summary>
    public long PlcFramesRecent60Sec { get; set; }
    public long ConsumedRecent60Sec { get; set; }
    public int PlcWindowSpanSec { get; set; }
    public long DrainedFrames { get; set; }
    public long Rebuffers { get; set; }
    public long SenderPauses { get; set; }
    public long BroadcastSenderPauses { get; set; }
    public int MaxFillFrames { get; set; }
    public float Peak { get; set; }
    public long PacketsReceived { get; set; }
    public long UnderrunEvents { get; set; }

    public float MeterRawL { get; set; }
    public float MeterRawR { get; set; }
    public long LastPushTsEndUs { get; set; }
    public long LastPushRecvAgeUs { get; set; }
    public string Name { get; set; } = "";

    public bool ProbeFound { get; set; }
    public long ProbeDwellUs { get; set; }
    public long ProbeRawDwellUs { get; set; }
    public long ProbeTimestampUs { get; set; }
    /// <summary>
    /// EffectiveTargetFrames here sits beside TargetQueueFrames as a separate value. The nested
    /// Auto object has its own EffectiveTargetFrames, which this class does not keep in step with.
    /// </summary>
    public int EffectiveTargetFrames { get; set; }

    public long AutoGrowCount { get; set; }
    public long AutoShrinkCount { get; set; }
    public long AutoAtCeilingBlocks { get; set; }
    public int AutoHeadroomFrames { get; set; }
    public float AutoUnderrunPerSec { get; set; }
    public int AutoGuardFrames { get; set; }
    public long DriftSlipsDrop { get; set; }
    public long DriftSlipsInsert { get; set; }

    public float FillErrAvg { get; set; }
    public int FillBeforeReadAvgFrames { get; set; }
}

/// <summary>
/// Counters for the native receive path. The lifetime totals use ulong, while the Recent60Sec
/// counts use long and come with RecvWindowSpanSec.
/// </summary>
public sealed class NativeRecvDiagnostics
{
    public bool Active { get; set; }
    public ulong Datagrams { get; set; }
    public ulong ControlPackets { get; set; }
    public ulong BinaryPackets { get; set; }
    public ulong ControlDropped { get; set; }
    public ulong BinaryDropped { get; set; }
    public ulong RecvErrors { get; set; }
    public ulong AudioParsed { get; set; }
    public ulong AudioDeclined { get; set; }
    public ulong TransferPackets { get; set; }
    public ulong TransferRingDropped { get; set; }
    public ulong TestDroppedAudio { get; set; }
    public ulong AudioUnroutedSrc { get; set; }
    public long AudioUnroutedSrcRecent60Sec { get; set; }
    public long AudioDeclinedRecent60Sec { get; set; }
    public long TransferPacketsRecent60Sec { get; set; }
    public int RecvWindowSpanSec { get; set; }
    /// <summary>
    /// Used and capacity byte counts are kept per ring, control and binary, so fill can be read as
    /// used over capacity. For example, 8192 used of 65536 is one eighth full.
    /// </summary>
    public uint ControlUsedBytes { get; set; }
    public uint BinaryUsedBytes { get; set; }
    public uint ControlCapacityBytes { get; set; }
    public uint BinaryCapacityBytes { get; set; }

    public ulong AudioForwardSuppressed { get; set; }
    public ulong AudioLivenessForwarded { get; set; }
    public ulong SeqResyncs { get; set; }
    public bool ForwardRoutedAudio { get; set; }

    public int MmcssStatus { get; set; }
    public long BuffersOutstanding { get; set; }
}

/// <summary>
/// Per-peer broadcast playout counters. The SinceJoin values are nullable, so they can be left null
/// apart from the lifetime totals beside them.
/// </summary>
public sealed class NativeBroadcastPeerDiagnostics
{
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public int TargetQueueFrames { get; set; }
    public int RingFillFrames { get; set; }
    public bool Primed { get; set; }
    public long UnderrunBlocks { get; set; }
    public long MissingFrames { get; set; }
    public long LateFrames { get; set; }
    public long OverflowFrames { get; set; }
    public long Rebuffers { get; set; }
    public long? MissingFramesSinceJoin { get; set; }
    public long? LateFramesSinceJoin { get; set; }
    public long? OverflowFramesSinceJoin { get; set; }
    public long? RebuffersSinceJoin { get; set; }
    public int DriftRatePpm { get; set; }
    public int DriftAtLimitSeconds { get; set; }
    public long DriftDropFrames { get; set; }
    public long DriftInsertFrames { get; set; }
    public long ExcessJumps { get; set; }
}

/// <summary>
/// State of the OBS output sink as reported by AudioEngine.ObsStatus, with reader-side and
/// writer-side counters.
/// </summary>
public sealed class NativeBroadcastObsSinkDiagnostics
{
    public string Channel { get; set; } = "";
    public bool Running { get; set; }
    public bool Receiving { get; set; }
    public bool ReaderSeen { get; set; }
    public int ReaderAgeMs { get; set; }
    public double ReaderLatencyMs { get; set; }
    public long ReaderFrames { get; set; }
    public long ReaderDropFrames { get; set; }
    public long ReaderResyncs { get; set; }
    public uint PluginVersion { get; set; }
    public long FramesWritten { get; set; }
    public long ClockResyncs { get; set; }
    public int MaxTickGapUs { get; set; }

    /// <summary>
    /// Builds the sink section from engine status, or returns null to leave it out.
    /// </summary>
    internal static NativeBroadcastObsSinkDiagnostics? From(AudioEngine.ObsStatus s)
    {
        // The section is dropped only when the sink is both not selected and not running, so a
        // sink that is running without being selected is still reported.
        if (!s.Selected && !s.Running) return null;
        // ReaderLatencyMs is rounded to two decimals, so 12.3456 becomes 12.35. PluginVersion is
        // taken from the status field ReaderVersion.
        return new NativeBroadcastObsSinkDiagnostics
        {
            Channel = s.Channel,
            Running = s.Running,
            Receiving = s.Receiving,
            ReaderSeen = s.ReaderSeen,
            ReaderAgeMs = s.ReaderAgeMs,
            ReaderLatencyMs = Math.Round(s.ReaderLatencyMs, 2),
            ReaderFrames = s.ReaderFrames,
            ReaderDropFrames = s.ReaderDropFrames,
            ReaderResyncs = s.ReaderResyncs,
            PluginVersion = s.ReaderVersion,
            FramesWritten = s.FramesWritten,
            ClockResyncs = s.ClockResyncs,
            MaxTickGapUs = s.MaxTickGapUs,
        };
    }
}

/// <summary>
/// RTMP publish sink state, with strings and names derived from the native struct by From.
/// </summary>
public sealed class NativeBroadcastRtmpSinkDiagnostics
{
    public string Service { get; set; } = "";
    public string State { get; set; } = "";
    public bool PublishRequested { get; set; }
    public string LastError { get; set; } = "";
    public int LastWsaError { get; set; }
    public long ConnectAttempts { get; set; }
    public long PublishCount { get; set; }
    public long Reconnects { get; set; }
    public long PublishingMs { get; set; }
    public long BytesSent { get; set; }
    public long AudioFramesSent { get; set; }
    public long VideoFramesSent { get; set; }
    public long AudioFramesEncoded { get; set; }
    public long QueueDropEvents { get; set; }
    public long QueueDropFrames { get; set; }
    public long QueueOverflowDrops { get; set; }
    public long SendStalls { get; set; }
    public long ClockTicks { get; set; }
    public long ClockResyncs { get; set; }
    public long EncodeFailures { get; set; }
    public int QueueDepthMs { get; set; }
    public int QueueMaxDepthMs { get; set; }
    public int MaxSendBlockMs { get; set; }
    public int EncodeMaxUs { get; set; }
    public int AacBitrate { get; set; }
    public bool BlackVideo { get; set; }
    public int SampleRate { get; set; }
    public int FramesPerTick { get; set; }
    public int ServerWindowAckSize { get; set; }
    public int ServerChunkSize { get; set; }
    public int NextRetryMs { get; set; }
    public int ConsecutiveRejections { get; set; }
    public bool MmcssRegistered { get; set; }
    public int BlackGopBytes { get; set; }
    public string ServerHost { get; set; } = "";
    public string LastServerMessage { get; set; } = "";

    /// <summary>
    /// Returns null when has is false, and otherwise converts the native RTMP struct. The struct is
    /// passed by read-only reference, and the service name comes from the caller, not from the
    /// struct.
    /// </summary>
    internal static unsafe NativeBroadcastRtmpSinkDiagnostics? From(bool has, in PribeZa.NativeBridge.NativeAudioCoreInterop.SsRtmpSinkDiagnostics d, string service)
    {
        if (!has) return null;
        // The fixed statements pin the struct's inline byte buffers so that pointers to them can
        // be passed to ReadUtf8, which is given a limit of 256 bytes for each buffer.
        string host, msg;
        fixed (byte* p = d.ServerHost) host = PribeZa.NativeBridge.NativeAudioCoreInterop.ReadUtf8(p, 256);
        fixed (byte* q = d.LastServerMessage) msg = PribeZa.NativeBridge.NativeAudioCoreInterop.ReadUtf8(q, 256);
        // State and LastErrorKind are cast to RtmpPublishState and RtmpErrorKind and turned into
        // names by RtmpDestinationPolicy. Integer flags become bools when nonzero, and BlackVideo
        // is true only when VideoMode equals 1. LastServerMessage goes through MaskSecrets before
        // it is stored, while ServerHost is stored as read.
        return new NativeBroadcastRtmpSinkDiagnostics
        {
            Service = RtmpDestinationPolicy.NormalizeService(service),
            State = RtmpDestinationPolicy.StateName((RtmpPublishState)d.State),
            PublishRequested = d.PublishRequested != 0,
            LastError = RtmpDestinationPolicy.ErrorName((RtmpErrorKind)d.LastErrorKind),
            LastWsaError = d.LastWsaError, ConnectAttempts = d.ConnectAttempts, PublishCount = d.PublishCount,
            Reconnects = d.Reconnects, PublishingMs = d.PublishingMs, BytesSent = d.BytesSent,
            AudioFramesSent = d.AudioFramesSent, VideoFramesSent = d.VideoFramesSent,
            AudioFramesEncoded = d.AudioFramesEncoded, QueueDropEvents = d.QueueDropEvents,
            QueueDropFrames = d.QueueDropFrames, QueueOverflowDrops = d.QueueOverflowDrops,
            SendStalls = d.SendStalls, ClockTicks = d.ClockTicks, ClockResyncs = d.ClockResyncs,
            EncodeFailures = d.EncodeFailures, QueueDepthMs = d.QueueDepthMs,
            QueueMaxDepthMs = d.QueueMaxDepthMs, MaxSendBlockMs = d.MaxSendBlockMs,
            EncodeMaxUs = d.EncodeMaxUs, AacBitrate = d.AacBitrate,
            BlackVideo = d.VideoMode == 1, SampleRate = d.SampleRate, FramesPerTick = d.FramesPerTick,
            ServerWindowAckSize = d.ServerWindowAckSize, ServerChunkSize = d.ServerChunkSize,
            NextRetryMs = d.NextRetryMs, ConsecutiveRejections = d.ConsecutiveRejections,
            MmcssRegistered = d.MmcssRegistered != 0, BlackGopBytes = d.BlackGopBytes,
            ServerHost = host, LastServerMessage = RtmpDestinationPolicy.MaskSecrets(msg),
        };
    }
}

/// <summary>
/// ASIO output sink counters, built from the render diagnostics struct, with peaks in dBFS.
/// </summary>
public sealed class NativeBroadcastAsioSinkDiagnostics
{
    public int BufferFrames { get; set; }
    public int OutputSampleType { get; set; }
    public int FirstChannel { get; set; }
    public int OutputLatencyFrames { get; set; }
    public bool SupportsOutputReady { get; set; }
    public bool ResetRequested { get; set; }
    public int LastResetSelector { get; set; }
    public int MmcssStatus { get; set; }
    public int MmcssError { get; set; }
    public long Blocks { get; set; }
    public long SilentBlocks { get; set; }
    public long ResetRequests { get; set; }
    public long BufferSizeChanges { get; set; }
    public long ResyncRequests { get; set; }
    public long SampleRateChanges { get; set; }
    public long CallbackFaults { get; set; }
    public long CallbackAllocations { get; set; }
    public double OutputPeakDbfs { get; set; }
    public double OutputPeakMaxDbfs { get; set; }
    public int DeviceSampleRate { get; set; }
    public bool RateConvert { get; set; }
    public double RateLatencyMs { get; set; }
    public long PrimingDropFrames { get; set; }
    public int MaxCallbackGapUs { get; set; }
    public long UnderrunEvents { get; set; }
    public long UnderrunFrames { get; set; }

    /// <summary>
    /// Returns null unless has is true and SinkKind equals 1. Every other SinkKind value produces
    /// no section.
    /// </summary>
    internal static NativeBroadcastAsioSinkDiagnostics? From(bool has, in PribeZa.NativeBridge.NativeAudioCoreInterop.SsWasapiRenderDiagnostics d)
    {
        // Converts a linear peak to dBFS as 20 times log10, rounded to one decimal. For example,
        // 0.5 gives -6.0 and 1.0 gives 0.0. Zero, negative values and NaN all fail the p > 0f test
        // and become -200.0, which avoids log of zero.
        static double Db(float p) => p > 0f ? Math.Round(20d * Math.Log10(p), 1) : -200.0;
        if (!has || d.SinkKind != 1) return null;
        // RateLatencyMs converts AsioRateLatencyFrames at a fixed rate of 48000, not at
        // AsioDeviceSampleRate, and rounds to two decimals. MaxCallbackGapUs comes from the
        // struct's MaxWakeGapUs field.
        return new NativeBroadcastAsioSinkDiagnostics
        {
            BufferFrames = d.AsioBufferFrames,
            OutputSampleType = d.AsioOutputSampleType,
            FirstChannel = d.AsioFirstChannel,
            OutputLatencyFrames = d.AsioOutputLatencyFrames,
            SupportsOutputReady = d.AsioSupportsOutputReady != 0,
            ResetRequested = d.ResetRequested != 0,
            LastResetSelector = d.AsioLastResetSelector,
            MmcssStatus = d.AsioMmcssStatus,
            MmcssError = d.AsioMmcssError,
            Blocks = d.AsioBlocks,
            SilentBlocks = d.AsioSilentBlocks,
            ResetRequests = d.AsioResetRequests,
            BufferSizeChanges = d.AsioBufferSizeChanges,
            ResyncRequests = d.AsioResyncRequests,
            SampleRateChanges = d.AsioSampleRateChanges,
            CallbackFaults = d.AsioCallbackFaults,
            CallbackAllocations = d.AsioCallbackAllocations,
            OutputPeakDbfs = Db(d.AsioOutputPeak),
            OutputPeakMaxDbfs = Db(d.AsioOutputPeakMax),
            DeviceSampleRate = d.AsioDeviceSampleRate,
            RateConvert = d.AsioRateConvert != 0,
            RateLatencyMs = Math.Round(AsioDeviceRatePolicy.LatencyMs(d.AsioRateLatencyFrames, 48000), 2),
            PrimingDropFrames = d.PrimingDropFrames,
            MaxCallbackGapUs = d.MaxWakeGapUs,
            UnderrunEvents = d.UnderrunEvents,
            UnderrunFrames = d.UnderrunFrames,
        };
    }
}

/// <summary>
/// Overall burst-hold totals across peers, together with a Generation value and the sample rate, so
/// frame counts can be read as time.
/// </summary>
public sealed class NativeBurstHoldTotals
{
    public ulong Generation { get; set; }
    public int SampleRate { get; set; }
    public int ActiveHolds { get; set; }
    public long PlayedFrames { get; set; }
    public long Enters { get; set; }
    public long Frames { get; set; }
    public long HeldFrameSum { get; set; }
    public long ReleasedFrames { get; set; }
    public long CapDrops { get; set; }
    public int MaxHeldFrames { get; set; }

    /// <summary>
    /// Copies each total field to field. The only conversion is the explicit cast of SampleRate to
    /// int.
    /// </summary>
    internal static NativeBurstHoldTotals From(PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioBurstHoldTotals t)
    {
        return new NativeBurstHoldTotals
        {
            Generation = t.Generation,
            SampleRate = (int)t.SampleRate,
            ActiveHolds = t.ActiveHolds,
            PlayedFrames = t.PlayedFrames,
            Enters = t.Enters,
            Frames = t.Frames,
            HeldFrameSum = t.HeldFrameSum,
            ReleasedFrames = t.ReleasedFrames,
            CapDrops = t.CapDrops,
            MaxHeldFrames = t.MaxHeldFrames,
        };
    }
}

/// <summary>
/// Device-rate conversion state between the device side and the core side, covering both rates and
/// buffer sizes.
/// </summary>
public sealed class NativeDeviceRateDiagnostics
{
    public int DeviceSampleRate { get; set; }
    public int CoreSampleRate { get; set; }
    public int DeviceBufferFrames { get; set; }
    public int CoreBlockFrames { get; set; }
    public bool Convert { get; set; }
    public int PrimeFrames { get; set; }
    public double LatencyMs { get; set; }
    public long Underruns { get; set; }
    public long UnderrunFrames { get; set; }
    public long DeviceCallbacks { get; set; }
    public long CoreBlocks { get; set; }
    public int MinOutputFill { get; set; }

    /// <summary>
    /// Copies the rate info. The only derived field is LatencyMs, which is computed from
    /// LatencyCoreFrames at CoreSampleRate and rounded to two decimals; the ASIO sink factory
    /// instead uses a fixed 48000.
    /// </summary>
    internal static NativeDeviceRateDiagnostics From(PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioDeviceRateInfo r)
    {
        // Convert becomes true for any nonzero value. MinOutputFill and the underrun and callback
        // counts are copied unchanged.
        return new NativeDeviceRateDiagnostics
        {
            DeviceSampleRate = r.DeviceSampleRate,
            CoreSampleRate = r.CoreSampleRate,
            DeviceBufferFrames = r.DeviceBufferFrames,
            CoreBlockFrames = r.CoreBlockFrames,
            Convert = r.Convert != 0,
            PrimeFrames = r.PrimeFrames,
            LatencyMs = Math.Round(AsioDeviceRatePolicy.LatencyMs(r.LatencyCoreFrames, r.CoreSampleRate), 2),
            Underruns = r.Underruns,
            UnderrunFrames = r.UnderrunFrames,
            DeviceCallbacks = r.DeviceCallbacks,
            CoreBlocks = r.CoreBlocks,
            MinOutputFill = r.MinOutputFill,
        };
    }
}
