/*
 * Defines the value sets shared across the program: states, outcomes, reasons and modes for audio,
 * links, song transfer, lyrics, telemetry and world features. Every member has an explicit number,
 * so stored values keep their meaning regardless of member order. Many are backed by byte so each
 * value fits in one byte, and four are [Flags] sets whose members are distinct bits that can be
 * combined. The zero member is what an unset field of each type reads as, which matters where zero
 * is not a neutral value.
 */
using System;

namespace PribeZa {

    /// <summary>
    /// Shares member names and numbers with LyricsLinkFileState and LyricsStagingFileState, so the
    /// same integer means the same load result in all three; Missing is 0, so an unset value reads
    /// as Missing.
    /// </summary>
    internal enum KaraokeFileState {
        Missing = 0,
        Loaded = 1,
        Corrupt = 2,
        TooLarge = 3,
        NewerVersion = 4,
        Unreadable = 5,
    }

    public enum LanConnectionState : byte {
        None = 0,
        Connected = 1,
        Unconfirmed = 2,
    }

    public enum LinkBannerKind : byte {
        None = 0,
        Active = 1,
        Recovered = 2,
        Unstable = 3,
    }

    /// <summary>
    /// Wired and Wifi match NetworkKind's numbers, but Other is 3 here and 4 there: casting
    /// NetworkKind.Mobile (3) gives Other, and NetworkKind.Other (4) gives an unnamed value.
    /// </summary>
    public enum LinkLineKind : byte {
        Unknown = 0,
        Wired = 1,
        Wifi = 2,
        Other = 3,
    }

    public enum LinkOutageVerdict : byte {
        None = 0,
        Self = 1,
        PeerLine = 2,
        PeerPath = 3,
        PeerUnknown = 4,
        PeerSide = 5,
    }

    public enum LinkTone : byte {
        Normal = 0,
        Warning = 1,
        Danger = 2,
    }

    public enum LinkWitnessSays : byte {
        None = 0,
        Lost = 1,
        Heard = 2,
    }

    /// <summary>
    /// SameKey, not a neutral value, is 0, so an unset LyricsCarryOver reads as SameKey.
    /// </summary>
    internal enum LyricsCarryOver {
        SameKey = 0,
        NothingToCarry = 1,
        NewKeyHasLyrics = 2,
        LinkCopied = 3,
        LinkedToOld = 4,
        Moved = 5,
        Failed = 6,
    }

    internal enum LyricsLinkFileState {
        Missing = 0,
        Loaded = 1,
        Corrupt = 2,
        TooLarge = 3,
        NewerVersion = 4,
        Unreadable = 5,
    }

    internal enum LyricsProposalKind {
        SameText = 0,
        Guide = 1,
    }

    internal enum LyricsStagingFileState {
        Missing = 0,
        Loaded = 1,
        Corrupt = 2,
        TooLarge = 3,
        NewerVersion = 4,
        Unreadable = 5,
    }

    internal enum LyricsStagingHoldKind : byte {
        None = 0,
        Own = 1,
        Reset = 2,
        Held = 3,
        AfterReset = 4,
    }

    internal enum LyricsStagingPickerKind {
        Effect = 0,
        Font = 1,
    }

    internal enum LyricsTimestampKind {
        Braces = 0,
        Lrc = 1,
    }

    /// <summary>
    /// One and Two carry the column counts they name as their numbers, so casting to int yields 1
    /// or 2; Auto at 0 is the unset choice.
    /// </summary>
    public enum MemberColumnMode {
        Auto = 0,
        One = 1,
        Two = 2,
    }

    public enum MemberTransferKind : byte {
        None = 0,
        Receiving = 1,
        Waiting = 2,
        Next = 3,
    }

    internal enum MenuAccent {
        None = 0,
        Locked = 1,
    }

    internal enum MenuCheck {
        None = 0,
        Off = 1,
        On = 2,
        RadioOff = 3,
        RadioOn = 4,
    }

    public enum MeshOneWayBasis {
        None = 0,
        Split = 1,
        ProbeRttHalf = 2,
        PingPlusPipeline = 3,
        PingHalf = 4,
    }

    /// <summary>
    /// Idle at 0 is the unset phase.
    /// </summary>
    public enum MicAutoSetupPhase {
        Idle = 0,
        Preparing = 1,
        Measuring = 2,
        Analyzing = 3,
        Ready = 4,
        Failed = 5,
    }

    /// <summary>
    /// Eight stages numbered 0 to 7 without gaps, so a stage cast to int can index an eight-element
    /// array.
    /// </summary>
    public enum MicAutoSetupStage {
        MicVolume = 0,
        NoiseSuppressor = 1,
        Eq = 2,
        Gate = 3,
        Enhancer = 4,
        DeEsser = 5,
        Comp = 6,
        Limiter = 7,
    }

    /// <summary>
    /// Four steps numbered 0 to 3 without gaps; Silence at 0 is the unset step.
    /// </summary>
    public enum MicAutoSetupStep {
        Silence = 0,
        Settle = 1,
        Speech = 2,
        Sing = 3,
    }

    /// <summary>
    /// None at 0 means the step had no issue, so an unset value reads as no issue.
    /// </summary>
    public enum MicAutoSetupStepIssue {
        None = 0,
        Clipped = 1,
        VoiceInSilence = 2,
        TooShort = 3,
        NotLouder = 4,
    }

    public enum MicAutoSetupStyle {
        Natural = 0,
        Clear = 1,
        Broadcast = 2,
    }

    /// <summary>
    /// Auto at 0 is the unset mode.
    /// </summary>
    public enum MicFxStripMode {
        Auto = 0,
        Open = 1,
        Closed = 2,
    }

    /// <summary>
    /// Returned is 0 both here and in MonitorNativeReturnOutcome, so an unset field reads as a
    /// return; the two share the name Lost, but it is 2 here and 3 there.
    /// </summary>
    public enum MonitorNativeReturnAttempt {
        Returned = 0,
        StayedManaged = 1,
        Lost = 2,
        Skipped = 3,
    }

    public enum MonitorNativeReturnOutcome {
        Returned = 0,
        Cancelled = 1,
        NotAllowed = 2,
        Lost = 3,
        GaveUp = 4,
    }

    /// <summary>
    /// Native at 0 is what an unset outcome reads as.
    /// </summary>
    public enum MonitorRecoveryOutcome {
        Native = 0,
        Managed = 1,
        Cancelled = 2,
        GaveUp = 3,
    }

    public enum MonitorSyncMode {
        Off = 0,
        PeersOnly = 1,
        Full = 2,
    }

    /// <summary>
    /// Each reason is its own bit, so several can hold at once: Disabled plus ManagedSend is 1 + 8
    /// = 9, and None (0) means nothing blocks. The ten bits run from 1 to 512.
    /// </summary>
    [Flags]
    internal enum NativePumpBlockReason {
        None = 0,
        Disabled = 1,
        NotNativeMonitor = 2,
        NotLight = 4,
        ManagedSend = 8,
        CaptureConsumer = 16,
        MicLatencyScope = 32,
        Injector = 64,
        BgmLegacyLane = 128,
        AuxLane = 256,
        ManagedWaveform = 512,
    }

    /// <summary>
    /// Block at 0 is the unset mode.
    /// </summary>
    internal enum NativePumpMode {
        Block = 0,
        Tick = 1,
    }

    public enum NetworkKind : byte {
        Unknown = 0,
        Wired = 1,
        Wifi = 2,
        Mobile = 3,
        Other = 4,
    }

    public enum NumericEntryStatus {
        Ok = 0,
        Clamped = 1,
        Rejected = 2,
    }

    /// <summary>
    /// None at 0 means nothing blocks an offer; the twelve blockers use 1 to 12 as single values
    /// rather than bits, so one value holds only one blocker.
    /// </summary>
    internal enum OfferBlocker : byte {
        None = 0,
        SettingOff = 1,
        RightsUnconfirmed = 2,
        FollowNotAccepted = 3,
        NoService = 4,
        PublicRoom = 5,
        LegacyRoom = 6,
        NotLoaded = 7,
        IdentityPending = 8,
        Unreadable = 9,
        StoreSong = 10,
        DebugOffer = 11,
        TestOnly = 12,
    }

    /// <summary>
    /// Distinct bits that combine, for example AlignBound with AutoTuneActive is 1 + 4 = 5; None at
    /// 0 carries no extra information.
    /// </summary>
    [Flags]
    public enum PeerBufferReplyInfo : byte {
        None = 0,
        AlignBound = 1,
        FloorClamped = 2,
        AutoTuneActive = 4,
    }

    /// <summary>
    /// None at 0 means no status yet, which is distinct from Pending at 1.
    /// </summary>
    public enum PeerBufferReplyStatus : byte {
        None = 0,
        Pending = 1,
        Accepted = 2,
        Declined = 3,
        Reverted = 4,
        RejectedByPolicy = 5,
        Withdrawn = 6,
    }

    /// <summary>
    /// Invalid is 0, so a verdict left unset reads as Invalid rather than as any decision.
    /// </summary>
    public enum PeerIdentityVerdict {
        Invalid = 0,
        BindNonce = 1,
        Accept = 2,
        LearnAddress = 3,
        Reject = 4,
    }

    public enum PeerNoticeKind : byte {
        None = 0,
        Outage = 1,
        Recovered = 2,
        Left = 3,
        LeftAfterSilence = 4,
        Returned = 5,
    }

    public enum PeerNoticeTone : byte {
        Informational = 0,
        Warning = 1,
        Success = 2,
    }

    /// <summary>
    /// ToggleMcCountdown, not None, is 0, so an unset PlayButtonAction reads as ToggleMcCountdown;
    /// None is 1.
    /// </summary>
    public enum PlayButtonAction {
        ToggleMcCountdown = 0,
        None = 1,
        Pause = 2,
        Play = 3,
    }

    internal enum PlcWaveformPart {
        Received = 0,
        Missing = 1,
        Reconstructed = 2,
        Recovery = 3,
        Splice = 4,
    }

    public enum ReceiveGapSuggestion {
        None = 0,
        PresetB = 1,
        PresetA = 2,
        Auto = 3,
    }

    /// <summary>
    /// Twenty fields numbered 0 to 19 without gaps.
    /// </summary>
    public enum RestartSettingField {
        AudioInputMode = 0,
        UseAsio = 1,
        AsioDevice = 2,
        SampleRate = 3,
        PlayChannels = 4,
        MicChannels = 5,
        SendMixerChannels = 6,
        InputChannelOffset = 7,
        OutputChannelOffset = 8,
        MonitorWasapiCapture = 9,
        MonitorWasapiRender = 10,
        MonitorWasapiBufferMs = 11,
        MonitorWasapiExclusive = 12,
        WasapiAutoBuffer = 13,
        WasapiEnabled = 14,
        WasapiDevice = 15,
        WasapiBufferMs = 16,
        WasapiAppBufferMs = 17,
        BroadcastBackend = 18,
        BroadcastAsioDevice = 19,
    }

    /// <summary>
    /// OwnerCanSelect at 0 is what an unset value reads as.
    /// </summary>
    public enum RoomWorldPresentation {
        OwnerCanSelect = 0,
        WaitingForOwner = 1,
        OpenSelectedWorld = 2,
    }

    /// <summary>
    /// None at 0 means no error; the nine kinds use 1 to 9 as single values, not bits.
    /// </summary>
    internal enum RtmpErrorKind {
        None = 0,
        Dns = 1,
        Connect = 2,
        Handshake = 3,
        Rejected = 4,
        BadName = 5,
        Denied = 6,
        Closed = 7,
        Stall = 8,
        Socket = 9,
    }

    internal enum RtmpKeyState : byte {
        Missing = 0,
        Loaded = 1,
        Unreadable = 2,
    }

    /// <summary>
    /// Off at 0 is the unset state; Failed is last at 6.
    /// </summary>
    internal enum RtmpPublishState {
        Off = 0,
        Resolving = 1,
        Connecting = 2,
        Handshaking = 3,
        Publishing = 4,
        Waiting = 5,
        Failed = 6,
    }

    public enum SequenceAction {
        None = 0,
        StartFade = 1,
        Advance = 2,
        Stop = 3,
    }

    public enum SetlistNameSource {
        Registered = 0,
        Fetched = 1,
        Saved = 2,
        Fallback = 3,
    }

    /// <summary>
    /// Nine tabs numbered 0 to 8 without gaps; Monitor at 0 is what an unset value reads as.
    /// </summary>
    public enum SettingTab {
        Monitor = 0,
        Broadcast = 1,
        Buffer = 2,
        Network = 3,
        Recording = 4,
        Design = 5,
        Avatar = 6,
        System = 7,
        Account = 8,
    }

    /// <summary>
    /// Ok is 0, so an unset admit result reads as admitted.
    /// </summary>
    internal enum SharedAudioAdmit : byte {
        Ok = 0,
        TooLarge = 1,
        DiskFull = 2,
        StoreFull = 3,
        NotInRoom = 4,
        Closed = 5,
    }

    /// <summary>
    /// Same names and numbers as SongTransferBeginStatus, Started 0 through Invalid 6.
    /// </summary>
    internal enum SharedAudioBeginStatus : byte {
        Started = 0,
        Resumed = 1,
        AlreadyComplete = 2,
        Busy = 3,
        Rejected = 4,
        IoError = 5,
        Invalid = 6,
    }

    internal enum SharedAudioKeyState : byte {
        None = 0,
        Loaded = 1,
        Created = 2,
        Recreated = 3,
    }

    /// <summary>
    /// None at 0 means no error; the nine errors use 1 to 9.
    /// </summary>
    internal enum SharedAudioOpenError : byte {
        None = 0,
        NotFound = 1,
        NotUsable = 2,
        Truncated = 3,
        Malformed = 4,
        Unsupported = 5,
        KeyMismatch = 6,
        NoKey = 7,
        Io = 8,
        UnsupportedFormat = 9,
    }

    internal enum SharedAudioOrigin : byte {
        FollowOffer = 0,
        SharedPlaylist = 1,
    }

    internal enum SharedAudioReadMethod : byte {
        Wave = 0,
        MediaFoundationStream = 1,
        TempFile = 2,
    }

    internal enum SharedAudioRetention : byte {
        Session = 0,
        Keep = 1,
    }

    internal enum SharedAudioSniff : byte {
        Match = 0,
        Mismatch = 1,
        Undecided = 2,
    }

    /// <summary>
    /// Numbering starts at 1, so 0, the value of an unset field, is not a named state.
    /// </summary>
    internal enum SharedAudioState : byte {
        Part = 1,
        Complete = 2,
    }

    /// <summary>
    /// Same names and numbers as SongTransferVerifyResult, Ok 0 through IoError 7.
    /// </summary>
    internal enum SharedAudioVerifyResult : byte {
        Ok = 0,
        AudioIdMismatch = 1,
        SoundIdMismatch = 2,
        FormatMismatch = 3,
        Incomplete = 4,
        Unreadable = 5,
        Cancelled = 6,
        IoError = 7,
    }

    public enum SongIdentityStatus : byte {
        Ok = 0,
        Unreadable = 1,
        Malformed = 2,
        Changed = 3,
        Cancelled = 4,
    }

    internal enum SongSearchFolderSource {
        Music = 0,
        OpenedFolder = 1,
        PlaylistSong = 2,
    }

    /// <summary>
    /// Unknown at 0 is the unset kind.
    /// </summary>
    public enum SongSoundKind : byte {
        Unknown = 0,
        WholeFile = 1,
        Mp3 = 2,
        Wav = 3,
        Flac = 4,
    }

    internal enum SongSourceKind : byte {
        File = 0,
        Store = 1,
    }

    public enum SongTransferBeginStatus : byte {
        Started = 0,
        Resumed = 1,
        AlreadyComplete = 2,
        Busy = 3,
        Rejected = 4,
        IoError = 5,
        Invalid = 6,
    }

    public enum SongTransferDoneResult : byte {
        Verified = 0,
        IdMismatch = 1,
        WriteFailed = 2,
        FormatMismatch = 3,
    }

    /// <summary>
    /// Numbering starts at 1, so an unset value 0 matches neither Started nor Closed.
    /// </summary>
    public enum SongTransferEventKind : byte {
        Started = 1,
        Closed = 2,
    }

    public enum SongTransferGuard : byte {
        TxGap = 0,
        TxStale = 1,
        SendStall = 2,
        SendFailure = 3,
        PeerVoice = 4,
        ReceiverAudio = 5,
        SendQueue = 6,
    }

    /// <summary>
    /// Seven kinds numbered 1 to 7; 0 is not a kind, so a zero byte names none of them.
    /// </summary>
    public enum SongTransferKind : byte {
        Offer = 1,
        Request = 2,
        Reply = 3,
        Piece = 4,
        Ack = 5,
        Cancel = 6,
        Done = 7,
    }

    public enum SongTransferOutcome : byte {
        None = 0,
        Done = 1,
        Cancelled = 2,
        Failed = 3,
        Expired = 4,
    }

    /// <summary>
    /// Ok is 0 and each failure from 1 to 6 is a single value.
    /// </summary>
    public enum SongTransferParseResult : byte {
        Ok = 0,
        TooShort = 1,
        TooLarge = 2,
        BadMagic = 3,
        BadVersion = 4,
        UnknownKind = 5,
        Malformed = 6,
    }

    public enum SongTransferRateMode : byte {
        Auto = 0,
        Fixed = 1,
        Adaptive = 2,
    }

    /// <summary>
    /// None at 0; the eleven reasons use 1 to 11.
    /// </summary>
    public enum SongTransferReason : byte {
        None = 0,
        NotOffered = 1,
        SettingOff = 2,
        CapabilityMissing = 3,
        FileChanged = 4,
        TooLarge = 5,
        Busy = 6,
        RateLimited = 7,
        NotWanted = 8,
        Left = 9,
        Disk = 10,
        Failed = 11,
    }

    /// <summary>
    /// Eight states 0 to 7; Pending at 0 is the unset state.
    /// </summary>
    public enum SongTransferReceiveState : byte {
        Pending = 0,
        Requesting = 1,
        Queued = 2,
        Receiving = 3,
        Verifying = 4,
        Completed = 5,
        Failed = 6,
        Cancelled = 7,
    }

    public enum SongTransferReplyResult : byte {
        Accepted = 0,
        Queued = 1,
        Declined = 2,
    }

    public enum SongTransferSendResult : byte {
        Sent = 0,
        NoTarget = 1,
        Undecided = 2,
        Failed = 3,
    }

    public enum SongTransferSendState : byte {
        Queued = 0,
        Sending = 1,
        Stalled = 2,
        AllAcked = 3,
        Closed = 4,
    }

    public enum SongTransferSlot : byte {
        Current = 0,
        Next = 1,
        Playlist = 2,
    }

    /// <summary>
    /// Distinct bits that combine: Gap with Stale is 1 + 2 = 3, and all five set give 31, within
    /// the byte backing.
    /// </summary>
    [Flags]
    public enum SongTransferTxVerdict : byte {
        None = 0,
        Gap = 1,
        Stale = 2,
        SendStall = 4,
        Failure = 8,
        Queue = 16,
    }

    public enum SongTransferVerifyResult : byte {
        Ok = 0,
        AudioIdMismatch = 1,
        SoundIdMismatch = 2,
        FormatMismatch = 3,
        Incomplete = 4,
        Unreadable = 5,
        Cancelled = 6,
        IoError = 7,
    }

    internal enum SpoutSendResult {
        Ok = 0,
        InvalidArgument = 1,
        CanvasInteropUnavailable = 2,
        NativeResourceUnavailable = 3,
        SurfaceUnavailable = 4,
        TextureUnavailable = 5,
        UnsupportedTexture = 6,
        DeviceOpenFailed = 7,
        SenderNameFailed = 8,
        SendFailed = 9,
        DeviceLost = 10,
        InternalError = 11,
        NoSender = 12,
        SharedTextureUnavailable = 13,
        CaptureUnsupported = 14,
        CaptureFailed = 15,
    }

    public enum SyncAlignmentState {
        Inactive = 0,
        Aligned = 1,
        ReferenceUnmeasured = 2,
        ReferenceExcluded = 3,
    }

    public enum SyncArrivalSource {
        Unmeasured = 0,
        Reported = 1,
        Mesh = 2,
        Direct = 3,
        Legacy = 4,
        Mismatch = 5,
        MeshRough = 6,
    }

    public enum SyncCardClickAction {
        TurnOffAll = 0,
        ShowSelfMenu = 1,
        SelectPeer = 2,
    }

    public enum SyncReferenceKind {
        None = 0,
        SelfMic = 1,
        SelfBgm = 2,
        Peer = 3,
    }

    public enum SyncSelfChoice {
        SelfMic = 0,
        SelfBgm = 1,
        AutoBgm = 2,
    }

    /// <summary>
    /// Count is 44, one past VstPlugin at 43, and so equals the number of events above it because
    /// they run from 0 without gaps.
    /// </summary>
    internal enum TelemetryEvent : byte {
        SessionStart = 0,
        SessionEnd = 1,
        PageView = 2,
        WizardStep = 3,
        WizardExit = 4,
        SetupStarted = 5,
        InputDetected = 6,
        OutputConfirmed = 7,
        SoloReady = 8,
        RoomEnter = 9,
        InviteJoined = 10,
        FirstTwoWayAudio = 11,
        BgmPlay = 12,
        BroadcastStarted = 13,
        BroadcastFlowing = 14,
        WindowOpen = 15,
        WindowClose = 16,
        DialogOpen = 17,
        DialogClose = 18,
        MenuInvoke = 19,
        SettingChange = 20,
        ErrorShown = 21,
        DeviceSelect = 22,
        HelpOpen = 23,
        MicLatencyMeasure = 24,
        StuckReport = 25,
        SurveyAnswer = 26,
        Network = 27,
        MicState = 28,
        UpdateStart = 29,
        UpdateResult = 30,
        AudioQuality = 31,
        RoomLeave = 32,
        SongTransfer = 33,
        PrevCrash = 34,
        WindowLayout = 35,
        NativeCoreUnavailable = 36,
        RtmpPublish = 37,
        AudioDevice = 38,
        BufferEstimate = 39,
        AudioStall = 40,
        BufferAuto = 41,
        FxUsage = 42,
        VstPlugin = 43,
        Count = 44,
    }

    public enum TelemetryUploadResult {
        Ok = 0,
        Retry = 1,
        Reject = 2,
    }

    internal enum TelemetryValueKind : byte {
        Text = 0,
        Number = 1,
        Bool = 2,
        LongText = 3,
    }

    internal enum TextRole {
        PageTitle = 0,
        SectionHeader = 1,
        Body = 2,
        Caption = 3,
        Micro = 4,
    }

    internal enum ToastLevel {
        Info = 0,
        Warning = 1,
        Error = 2,
        Success = 3,
    }

    public enum TransferTargetKind : byte {
        None = 0,
        Undecided = 1,
        V4 = 2,
        V6 = 3,
    }

    public enum V4Target {
        None = 0,
        Local = 1,
        Public = 2,
        Observed = 3,
    }

    public enum ValueThumbKind {
        Volume = 0,
        Reverb = 1,
        Pan = 2,
        Position = 3,
        Label = 4,
    }

    /// <summary>
    /// Off at 0 is the unset path.
    /// </summary>
    internal enum VoiceChangerPath {
        Off = 0,
        Psola = 1,
        Consonant = 2,
    }

    internal enum VoiceChangerPitchJudgement {
        Unknown = 0,
        NoPitch = 1,
        Good = 2,
        Doubtful = 3,
        Bad = 4,
    }

    internal enum VrmAlphaMode {
        Opaque = 0,
        Mask = 1,
        Blend = 2,
    }

    internal enum VrmOutlineMode {
        None = 0,
        World = 1,
        Screen = 2,
    }

    internal enum WorldAssetState {
        Unknown = 0,
        Loading = 1,
        Ready = 2,
        Failed = 3,
    }

    internal enum WorldAvatarGroove : byte {
        None = 0,
        Vertical = 1,
        SideStep = 2,
        Swing = 3,
        Sway = 4,
        Bounce = 5,
        Turn = 6,
    }

    /// <summary>
    /// Level, not None, is 0, so an unset reaction reads as Level; None is 1.
    /// </summary>
    internal enum WorldAvatarVoiceReaction : byte {
        Level = 0,
        None = 1,
        Onset = 2,
        Shake = 3,
    }

    internal enum WorldBackgroundMode {
        Color = 0,
        Image = 1,
    }

    internal enum WorldBackgroundViewMode : byte {
        Scroll = 0,
        Fixed = 1,
    }

    internal enum WorldBoardMoveResult {
        Ignored = 0,
        Placed = 1,
        Completed = 2,
    }

    /// <summary>
    /// Distinct bits that combine within one step: BallMoved with BlockBroken is 1 + 2 = 3, and all
    /// seven set give 127.
    /// </summary>
    [Flags]
    internal enum WorldBreakoutStepResult {
        None = 0,
        BallMoved = 1,
        BlockBroken = 2,
        PaddleReflected = 4,
        Completed = 8,
        GameOver = 16,
        BallSpawned = 32,
        BallLost = 64,
    }

    /// <summary>
    /// Everyone at 0 is what an unset value reads as.
    /// </summary>
    internal enum WorldBrowserOperators {
        Everyone = 0,
        OwnerAndAllowed = 1,
        OwnerOnly = 2,
    }
}
