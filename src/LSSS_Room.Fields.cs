/*
 * Declares the room page's instance state, which the other parts of this partial class read and
 * write. In the peer buffer part, resolvedSyncKind and resolvedSyncPeerName decide whether a
 * requester is the sync reference, and peerBufferTipRequester names the member whose consent tip
 * is open. Most fields are per page, but the two static fields, bgmVolumeLayoutTestActive and
 * avatarMotionCaptureScratch, are shared by every LSSS_Room. Fields marked null! have no value
 * here and must be assigned before anything uses them.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using PribeZa.Mcp;
using PribeZa.VstBridge;

namespace PribeZa;

// The room page's state fields.
public sealed partial class LSSS_Room
{
    /// <summary>
    /// null! only silences the nullable warning; the field is still null until it is assigned, so
    /// any member access before that throws NullReferenceException.
    /// </summary>
    private DispatcherQueue dispatcherQueue = null!;
    /// <summary>
    /// Like every bool field here, these flags start false because they have no initializer.
    /// </summary>
    private bool isInitializingUi;
    private bool isApplyingSettings;
    private bool roomTeardownStarted;
    private bool closingRoomByMe;
    private bool forcedOutHandled;
    private bool roomLeaveRecorded;
    private bool leaveConfirmOpen;
    private bool windowLayoutEnterPending;
    private long roomEnteredTimestamp;

    // Windows the room opens.
    private TitleBarMenu? titleBarMenu;
    /// <summary>
    /// Every window and flyout reference below is nullable and has no initializer, so it is null
    /// until something assigns it, and callers have to check it before use.
    /// </summary>
    private MenuFlyout? roomToolsMenu;
    private LSSS_Player? playerWindow;
    private LSSS_SyncMonitor? syncMonitorWindow;
    private LSSS_Debug? debugWindow;
    private LSSS_Ruler? rulerWindow;
    private LSSS_Metronome? metronomeWindow;
    private LSSS_AsioIntervalWindow? asioIntervalWindow;
    private LSSS_SfxPad? sfxPadWindow;
    private ChannelStripWindow? selfChannelStripWindow;
    private ChannelStripWindow? selfMonitorChannelStripWindow;
    private ChannelStripWindow? sendMasterWindow;
    private ChannelStripWindow? monitorMasterWindow;
    private ChannelStripWindow? broadcastMasterWindow;
    private RoomReverbWindow? roomReverbWindow;
    private AvatarEmotePickerWindow? avatarEmotePickerWindow;
    private Flyout? operationGuide;
    private ScrollViewer? operationGuideScroll;

    // Timers.
    private DispatcherTimer? statusTimer;
    /// <summary>
    /// Two kinds of timer are kept: DispatcherTimer fields and DispatcherQueueTimer fields. Both
    /// raise Tick on the thread of the dispatcher queue they belong to, so their handlers can touch
    /// the UI directly.
    /// </summary>
    private int statusTickCount;
    private long lastStatusTickErrorLogAt;
    private long uiThreadAllocSampleStartTicks;
    private DispatcherTimer? syncBlinkTimer;
    private DispatcherTimer? storageWarningTimer;
    private DispatcherTimer? diagBadgeTimer;
    private DispatcherQueueTimer? roomEmoteTimer;
    private DispatcherQueueTimer? emoteBatchTimer;
    private DispatcherQueueTimer? reconnectLeaveRevealTimer;

    // Members and the self card.
    private RoomMemberViewModel? selfCard;
    private string? selfFigureOverride;
    private bool memberChimeArmed;
    private int dummyCounter;
    private double lastMemberItemWidth;
    private double lastMemberExtraWidth;
    private int outputCardCount;
    private int outputCardColumns;
    /// <summary>
    /// A nullable tuple: null means no card set has been recorded yet; otherwise it holds a
    /// BroadcastCardMode and a flag paired with it.
    /// </summary>
    private (BroadcastCardMode Mode, bool ShowSend)? experienceCards;
    private bool pendingSelfPanHidden;
    private bool selfPanLayoutUpdateQueued;
    private int micFxStripRefitPasses;
    private long selfTailBgmHoldUntil;
    private double titleBarBudgetCorrection;
    private bool bgmVolumeLayoutTest;
    /// <summary>
    /// Static, unlike bgmVolumeLayoutTest above it, so a value set by one page is seen by every
    /// other room page.
    /// </summary>
    private static bool bgmVolumeLayoutTestActive;
    private Storyboard? bgmTitleMarquee;
    private RectangleGeometry? bgmTitleClip;

    // App audio flyout.
    private bool appAudioUiLoading;
    private bool appAudioFlyoutOpen;
    private bool appAudioFaderHooked;
    private bool appAudioLastDot;
    private int appAudioTick;
    private float appAudioMeterL;
    private float appAudioMeterR;

    // Sync.
    private SyncReferenceKind resolvedSyncKind;
    /// <summary>
    /// Read together with resolvedSyncKind when a peer buffer request arrives. A requester counts
    /// as the sync reference only when the kind is Peer and this name equals the requester's name,
    /// compared ordinally (case-sensitive).
    /// </summary>
    private string? resolvedSyncPeerName;
    private bool autoReferenceSwitchPending;
    private bool autoSyncLaneRepairChecked;
    private AutoSyncStatus lastAutoSyncStatus;
    private Func<bool>? monitorQuietProbe;
    private RoomMemberViewModel? syncBlinkTarget;
    private bool syncBlinkDim;
    private SyncAlignmentState syncEffectState;
    private int syncEffectTooFar;
    private int syncEffectRateMismatch;
    private int syncEffectUnmeasured;
    private bool syncEffectReferenceWaiting;
    /// <summary>
    /// The last* fields below repeat the five syncEffect* fields above, one for one and with the
    /// same types, so both sets of values can be held at the same time.
    /// </summary>
    private SyncAlignmentState lastSyncEffectState;
    private int lastSyncEffectTooFar;
    private int lastSyncEffectRateMismatch;
    private int lastSyncEffectUnmeasured;
    private bool lastSyncEffectReferenceWaiting;
    private bool syncSummaryInitialized;
    private bool lastSyncSummaryMonitor;
    private bool lastSyncSummaryBroadcast;
    private bool lastSyncSummaryAuto;
    private bool loadingSyncGuide;
    private bool lastMonitorLeadVisible;
    private bool lastMonitorLeadIsMaster;
    private BroadcastCorrectionInputs broadcastCorrectionInputs;

    // Notices and banners.
    private LinkBannerKind linkBannerKind;
    private long linkBannerSerial;
    private long linkBannerDismissedSerial;
    private long linkBannerTelemetryUnstableSerial;
    private PeerNoticeKind peerNoticeKind;
    private bool reconnectBannerShowing;
    private Action<int>? reconnectingHandler;
    private Action? reconnectedHandler;
    private bool broadcastSyncNoticeShowing;
    private string? broadcastSyncNoticeHeld;
    private bool broadcastSyncNoticeFeature;
    private bool broadcastSyncNoticeApplied;
    private bool receiveGapShowing;
    private bool receiveGapDismissed;
    private bool receiveGapIsCustom;
    private ReceiveGapSettingsKey receiveGapSettingsKey;
    private ReceiveGapSuggestion receiveGapSuggestion;
    private bool bufferAutoNoticeShowing;
    private bool bufferAutoNoticeApplied;
    private bool bufferAutoNoticeDismissed;
    private bool bufferAutoNoticeTestSkipWait;
    private BufferAutoNoticePolicy.Verdict bufferAutoNoticeLast;
    private double bufferAutoNoticeSinceEstimate;
    private long bufferAutoNoticeLastTick;
    private bool crashNoticeShowing;
    private bool diagReplyNoticeShowing;
    private bool roleNoticeDialogShowing;
    private bool captureShortDialogShowing;
    private bool lastVoiceChangerMonoNotice;
    private DawLinkState lastDawLinkWarningState;
    private DawLinkLossReason lastDawLinkWarningReason;
    private int lastAsioBufferWarningSamples;
    private AudioBackendState lastSeenMonitorState;
    private AudioBackendState lastSeenBroadcastState;
    private bool revertInProgress;
    private bool revertStatusOnUpdateBar;
    private bool inviteInProgress;
    private bool inviteSwitchInProgress;
    private bool testInstanceLaunchInProgress;

    // Recording and broadcast.
    private RecordingEntry? lastRecording;
    private bool lastRecordingState;
    private bool titleShowsRecording;
    private bool storageCheckRunning;
    private bool rtmpConfirmShowing;
    private bool rtmpEnterReminderShown;
    private bool rtmpBgmReminderShown;
    private bool lastBgmPlayingForRtmp;

    // Diagnostics.
    private bool selfDiagnosticsRunning;
    private bool diagBadgeCheckRunning;
    private int diagBadgeGeneration;
    private LocalDiagnosisResult? lastLocalDiagnosisResult;
    private LinkDiagnosisResult? lastLinkDiagnosisResult;
    private RemoteDiagnosticsResult? lastRemoteDiagnosticsResult;
    private RemoteDiagnosticsRequestNotice? lastRemoteDiagnosticsRequestNotice;
    private bool audioQualityStarted;
    private long audioQualityLastTick;
    private int unknownPacketTypeDrops;
    private int recvAudioCount;
    private bool peerReceivedOurAudio;

    // Capture send and FEC.
    private CaptureSendPipeline<CaptureSendLease> captureSendPipeline = null!;
    private Func<int>? captureSendQueueDepthProvider;
    private Action<AudioPacket, bool> sendCapturedAudioPacketAction = null!;
    private Action<byte[]> returnCaptureSendBufferAction = null!;
    private long captureSendDropCount;
    private long lastSentMicLevelTicks;
    /// <summary>
    /// The previous payload, whether it can be used (fecPrevValid), and its counter are kept across
    /// sends. FecMaxCombinedPayloadBytes in the constants part takes its value from
    /// ReceiveLossAdvice.
    /// </summary>
    private byte[]? fecPrevPayload;
    private bool fecPrevValid;
    private ushort fecPrevCounter;
    /// <summary>
    /// Static, so a single instance is shared by every room page rather than one per page.
    /// </summary>
    private static AvatarMotionCaptureWire? avatarMotionCaptureScratch;

    // Emotes.
    private bool emotesStopped;

    // Peer buffer requests.
    private string? peerBufferTipRequester;

    private sealed partial class axn
    {
        /// <summary>
        /// roe is declared null!, so it has to be assigned before anything uses it; rof stays null
        /// until a handler is stored in it.
        /// </summary>
        internal LSSS_Room roe = null!;
        internal int guide;
        internal RoutedEventHandler? rof;
    }
}
