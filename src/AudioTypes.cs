/*
 * Declares enums and string constants for audio backends, backend states, routes, help topics,
 * packet types and start-failure choices. Several enums are byte-backed, so each of their values
 * must stay within 0 to 255. Every member carries an explicit number, so reordering members leaves
 * stored or compared values unchanged.
 */
#nullable enable

namespace PribeZa;

internal enum AsioDeadlineMissKind
{
    Callback = 0,
    Input = 1,
    Playback = 2,
}

public enum AsioIntervalVerdict
{
    None = 0,
    Undecided = 1,
    AsSpecified = 2,
    Batched = 3,
}

/// <summary>
/// Byte-backed, so a kind fits in one byte; the six kinds take values 0 through 5.
/// </summary>
public enum AudioBackendKind : byte
{
    Asio = 0,
    Wasapi = 1,
    VstBridge = 2,
    TestPump = 3,
    Rtmp = 4,
    Obs = 5,
}

public enum AudioBackendState : byte
{
    Stopped = 0,
    Starting = 1,
    Running = 2,
    Faulted = 3,
    Stopping = 4,
}

public enum AudioHelpAction
{
    MonitorSettings = 0,
    BufferSettings = 1,
    PeerBufferSettings = 2,
    BroadcastSettings = 3,
    SyncSettings = 4,
    Diagnostics = 5,
}

public enum AudioHelpSymptom
{
    AllAudioBreaks = 0,
    OnePeerBreaks = 1,
    DelayedMonitor = 2,
    BroadcastSilent = 3,
}

// AudioOutputTarget (Monitor 0, Broadcast 1, Others 2) is declared in AudioOutputRoute.cs.

public enum AudioPacketType : byte
{
    /// <summary>
    /// Audio is 1 and the remaining kinds sit from 120 upward; no member is 0, so a
    /// default-initialized value matches no named kind.
    /// </summary>
    Audio = 1,
    Lyrics = 120,
    LyricsPos = 121,
    LyricsTime = 122,
    MicLevel = 123,
    FigureChanged = 124,
    PeerBufferRequest = 125,
    PeerBufferReply = 126,
    MicLatency = 127,
    Probe = 128,
    BgmState = 131,
    FollowRequest = 132,
    FollowReply = 133,
    LyricsKaraoke = 134,
    LyricsStaging = 135,
}

public enum AudioRoleId : byte
{
    Monitor = 0,
    Broadcast = 1,
}

internal enum AudioRoute : byte
{
    None = 0,
    Native = 1,
    Managed = 2,
    ManagedFallback = 3,
}

/// <summary>
/// Reason codes are plain lowercase strings rather than enum values, so changing a constant's text
/// changes the code that any reader of it sees.
/// </summary>
internal static class AudioRouteReason
{
    public const string SettingOff = "setting_off";
    public const string CoreLoadFailed = "core_load_failed";
    public const string StartFailed = "start_failed";
    public const string UnsupportedFormat = "unsupported_format";
    public const string AttachRetry = "attach_retry";
    public const string BindFailed = "bind_failed";
    public const string CaptureShort = "capture_short";
    public const string ReopenFailed = "reopen_failed";
    public const string MonitorManaged = "monitor_managed";
    public const string SyncTest = "sync_test";
    public const string Other = "other";
}

internal enum AudioStartFailureChoice
{
    Close = 0,
    OpenSettings = 1,
    UseWasapi = 2,
    Update = 3,
}

internal enum BroadcastCableKind
{
    Unknown = 0,
    VbCable = 1,
    Syncroom = 2,
    Voicemeeter = 3,
}

internal enum BroadcastCardMode
{
    Hidden = 0,
    Guide = 1,
    Controls = 2,
}
