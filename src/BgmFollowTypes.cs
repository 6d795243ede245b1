/*
 * Declares the enums, plain structs, millisecond timing constants and interfaces shared by
 * background-music following. They cover stages, verdicts and error codes, observation and
 * statistics records, and the seams for resolving build specs, pulling float samples and pushing
 * 16-bit PCM. Most enums are byte-backed with explicit values, so each fits in one byte and keeps
 * its number if members are reordered.
 */
#nullable enable

using System.Runtime.CompilerServices;

namespace PribeZa;

internal enum BgmFollowAutoApplyNowState : byte
{
    Idle = 0,
    Settling = 1,
    Fired = 2,
    Separate = 3,
}

internal enum BgmFollowBuildKind : byte
{
    None = 0,
    Plain = 1,
    Segment = 2,
}

internal enum BgmFollowGrantState : byte
{
    Mix = 0,
    VoiceOnly = 1,
}

/// <summary>
/// InlineArray(8) turns this struct into eight contiguous longs that can be indexed like an array.
/// The single declared field only fixes the element type, and the attribute allows no other fields.
/// </summary>
[InlineArray(8)]
internal struct BgmFollowLaggedE3Histogram
{
    private long first;
}

internal enum BgmFollowLocalPath : byte
{
    Native = 0,
    NoNativeCore = 1,
    ManagedMonitor = 2,
    ManagedBroadcast = 3,
    VstInput = 4,
}

internal enum BgmFollowLocalWavState : byte
{
    None = 0,
    Pending = 1,
    Read = 2,
    Failed = 3,
}

/// <summary>
/// SoundId is a reference field, so copying this struct shares the same byte array rather than
/// duplicating its contents.
/// </summary>
internal struct BgmFollowMatchFailNote
{
    public long At;
    public byte[] SoundId;
    public BgmFollowMatchStats Stats;
}

/// <summary>
/// Counts are longs and durations are doubles. A fresh instance is all zeros, which gives Verdict
/// Waiting and both windows None.
/// </summary>
internal struct BgmFollowMatchStats
{
    public BgmFollowMatchVerdict Verdict;
    public BgmFollowMatchWindow LastWindow;
    public BgmFollowMatchWindow FailWindow;
    public long FramesPushed;
    public long Windows;
    public long Good;
    public long Bad;
    public long FewFrames;
    public long Silent;
    public long Quiet;
    public long Lagged;
    public long LowCorrelation;
    public double GoodMs;
    public double LaggedMs;
    public double JudgedMs;
    public double RecentGoodMs;
    public double LastE3;
    public double LastCorrelation;
    public double LastBgmRatio;
    public double LastBgmRms;
    public double PassE3;
    public double PassCorrelation;
    public int LagRangeFrames;
    public BgmFollowLaggedE3 LaggedE3;
}

internal enum BgmFollowMatchVerdict : byte
{
    Waiting = 0,
    Measuring = 1,
    Passed = 2,
    Failed = 3,
}

internal enum BgmFollowMatchWindow : byte
{
    None = 0,
    FewFrames = 1,
    Silent = 2,
    Quiet = 3,
    Good = 4,
    Lagged = 5,
    LowCorrelation = 6,
}

/// <summary>
/// A default instance has every flag false and every count zero. It also has LocalPath Native,
/// Prepare None, Match Waiting and MatchFailWindow None, because each of those enums gives that
/// name to its zero value.
/// </summary>
internal struct BgmFollowObservation
{
    public bool FollowEnabled;
    public BgmFollowLocalPath LocalPath;
    public bool PeerSupportsFollow;
    public bool HasPeerIndex;
    public bool HasState;
    public long StateAgeMs;
    public byte[] SoundId;
    public uint Rev;
    public bool AnswersFollowRequests;
    public int RemoteRate;
    public int LocalRate;
    public bool Plain;
    public bool BuildMode;
    public bool BuildSupported;
    public string BuildReason;
    public string BuildLabel;
    public string SegmentFailure;
    public int SongChannels;
    public int ProgramChannels;
    public int SendChannels;
    public bool ChannelsSupported;
    public bool StampsSeen;
    public long StampAgeMs;
    public bool FrameSeen;
    public bool FrameVoiceOnly;
    public bool FrameHasRun;
    public uint FrameSegStart;
    public byte FrameRev;
    public uint FrameOffset;
    public BgmFollowPrepareState Prepare;
    public byte PrepareUnableReason;
    public string PrepareError;
    public bool ArmConfigured;
    public bool AddBackConfigured;
    public bool ConfigureFailed;
    public bool ConfigureOutOfMemory;
    public bool MonitorVoiceOnly;
    public bool BroadcastVoiceOnly;
    public bool MonitorReading;
    public bool BroadcastReading;
    public int MonitorState;
    public long MonitorForeignFrames;
    public long BroadcastForeignFrames;
    public bool MonitorHasRun;
    public bool BroadcastHasRun;
    public uint MonitorSegStart;
    public uint BroadcastSegStart;
    public byte MonitorRev;
    public byte BroadcastRev;
    public uint MonitorOffset;
    public uint BroadcastOffset;
    public BgmFollowMatchVerdict Match;
    public BgmFollowMatchWindow MatchFailWindow;
    public BgmFollowMatchStats MatchStats;
    public string RemoteExt;
    public bool LocalIsFile;
    public string LocalExt;
    public BgmFollowLocalWav LocalWav;
    public string LocalFileName;
}

internal enum BgmFollowPcmError : byte
{
    None = 0,
    Cancelled = 1,
    OpenFailed = 2,
    Empty = 3,
    TooLong = 4,
    FormatMismatch = 5,
    DecodeFailed = 6,
    NoSlot = 7,
    OutOfMemory = 8,
    CoreClosed = 9,
    NativeError = 10,
}

internal enum BgmFollowPcmKind : byte
{
    None = 0,
    Mono = 1,
    Stereo = 2,
    Downmix = 3,
}

internal enum BgmFollowPcmState : byte
{
    Loading = 0,
    Ready = 1,
    Failed = 2,
}

internal enum BgmFollowPrepareState : byte
{
    None = 0,
    Searching = 1,
    NotFound = 2,
    Loading = 3,
    Ready = 4,
    Failed = 5,
    Receiving = 6,
}

/// <summary>
/// Values 1 to 11 and 64 to 67 form two separate blocks, with 12 to 63 unassigned. Reusing a taken
/// number would make two names alias one value.
/// </summary>
public enum BgmFollowReason : byte
{
    None = 0,
    SettingOff = 1,
    SongChanged = 2,
    SenderUnavailable = 3,
    LegacyLane = 4,
    EchoReturn = 5,
    NotGranted = 6,
    CapabilityMissing = 7,
    Expired = 8,
    Stopped = 9,
    PeerUnable = 10,
    PeerLeft = 11,
    PrepareFailed = 64,
    OutOfMemory = 65,
    FormatMismatch = 66,
    Unsupported = 67,
}

/// <summary>
/// All values are int milliseconds; the decline retry spans 2000 to 30000, a fifteenfold range.
/// </summary>
internal static class BgmFollowReceiverTiming
{
    public const int StaleMs = 5000;
    public const int RevertedMs = 1000;
    public const int NotFoundRetryMs = 60000;
    public const int PrepareFailRetryMs = 60000;
    public const int MatchFailRetryMs = 30000;
    public const int DeclineRetryMinMs = 2000;
    public const int DeclineRetryMaxMs = 30000;
    public const int StableFollowMs = 10000;
}

internal enum BgmFollowReleaseOutcome : byte
{
    Waiting = 0,
    Mixed = 1,
    Timeout = 2,
    NotRendering = 3,
    NotRequested = 4,
}

/// <summary>
/// Starts at 1 with no zero member, so default(BgmFollowReplyResult) is neither Accepted nor
/// Declined.
/// </summary>
public enum BgmFollowReplyResult : byte
{
    Accepted = 1,
    Declined = 2,
}

internal enum BgmFollowRequestDisposition : byte
{
    Applied = 0,
    Duplicate = 1,
    Stale = 2,
}

public enum BgmFollowRequestKind : byte
{
    Start = 1,
    Continue = 2,
    Stop = 3,
    Unable = 4,
}

internal enum BgmFollowRequesterPhase : byte
{
    Idle = 0,
    Starting = 1,
    Continuing = 2,
    Stopping = 3,
}

/// <summary>
/// Shares several names with BgmFollowPcmError but not their numbers. For example, FormatMismatch
/// is 3 here and 5 there, so converting between the two must go by name, not by cast.
/// </summary>
internal enum BgmFollowSegmentError : byte
{
    None = 0,
    Cancelled = 1,
    SourceFailed = 2,
    FormatMismatch = 3,
    TooLong = 4,
    Empty = 5,
    NoSlot = 6,
    OutOfMemory = 7,
    CoreClosed = 8,
    NativeError = 9,
}

internal enum BgmFollowSegmentState : byte
{
    Waiting = 0,
    Building = 1,
    Ready = 2,
    Failed = 3,
    Plain = 4,
}

// BgmFollowSeparateBlocker: built from BgmFollowSeparatePolicy.cs.

internal enum BgmFollowStage : byte
{
    Idle = 0,
    Preparing = 1,
    Matching = 2,
    Requesting = 3,
    Following = 4,
    Releasing = 5,
}

/// <summary>
/// Each resend interval is shorter than its give-up limit: 300 against 2000 for start and 300
/// against 3000 for stop.
/// </summary>
internal static class BgmFollowTiming
{
    public const int GrantMs = 2000;
    public const int ContinueIntervalMs = 500;
    public const int StartResendMs = 300;
    public const int StartGiveUpMs = 2000;
    public const int StopResendMs = 300;
    public const int StopGiveUpMs = 3000;
    public const int RequestIdRestartMs = 3000;
    public const int ReadyResendMinMs = 20;
    public const int ReadyMarginMs = 500;
    public const int ReadyHeldWindowMs = 3000;
    public const int ReadyReadLagMs = 1500;
    public const int DuplicateReplyMinIntervalMs = 200;
    public const int TransferOfferWindowMs = 10000;
}

public enum BgmFollowVoiceLagSource : byte
{
    None = 0,
    Declared = 1,
    Measured = 2,
    MicOffset = 3,
}

public enum BgmPlaybackState : byte
{
    Stopped = 0,
    Playing = 1,
    Paused = 2,
    FadingOut = 3,
}

internal struct BgmStampCursor
{
    public bool Found;
    public byte Source;
    public BgmStampValue Stamp;
    public int FrameInPacket;
    public int PacketFrames;
    public ushort Counter;
    public int QueuedFrames;
    public bool LatestFound;
    public byte LatestSource;
    public BgmStampValue Latest;
}

/// <summary>
/// Try-style lookup keyed by segment start and a revision byte. It returns success as a bool, with
/// the spec and a reason string as outputs.
/// </summary>
internal interface IBgmFollowBuildResolver
{
    bool TryResolve(uint segStart, byte rev, out BgmFollowBuildSpec spec, out string reason);
}

/// <summary>
/// Adds a frame-based length and a settable position to NAudio's ISampleProvider, whose Read fills
/// a float buffer, plus IDisposable. For interleaved stereo a frame is two floats, so moving 100
/// frames covers 200 samples read.
/// </summary>
internal interface IBgmFollowFloatSource : NAudio.Wave.ISampleProvider, IDisposable
{
    long LengthFrames { get; }

    long PositionFrames { get; set; }
}

/// <summary>
/// Every method returns an int, and Write, Commit and Release take the id that Create outputs.
/// Write takes interleaved samples, so a stereo write of 100 frames spans 200 shorts placed at
/// frameOffset.
/// </summary>
internal interface IBgmFollowPcmTarget
{
    int Create(int channels, int sampleRate, long capacityFrames, out uint id);

    int Write(uint id, long frameOffset, ReadOnlySpan<short> interleaved, int frames);

    int Commit(uint id, long totalFrames);

    int Release(uint id);

    int Collect();
}
