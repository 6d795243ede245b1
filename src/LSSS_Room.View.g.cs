namespace PribeZa;

// The room page's view. The page has no .xaml; this is what the XAML compiler would
// give the code (the named elements, InitializeComponent, the member card template), with the view in
// its plainest form: each element the code connects is made in code in document (connection id) order,
// put in one column, and connected through the generated Connect methods.
partial class LSSS_Room
{
    internal global::Microsoft.UI.Xaml.Controls.Grid RoomRoot = null!;
    internal global::Microsoft.UI.Xaml.Controls.Grid OutputCardsGrid = null!;
    internal global::Microsoft.UI.Xaml.Controls.Grid MemberSectionGrid = null!;
    internal global::Microsoft.UI.Xaml.Controls.Canvas EmoteOverlayCanvas = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button DisplayModeIconButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button PrereleaseBadgeButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button VersionStampButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock VersionStampText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border WaitingRoomPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.ListView MemberListView = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border MemberEmptyStatePanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button InviteMembersButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock WaitingRoomTitleText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button WaitingRoomMyRoomButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border RemoteDiagnosticsRequestPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border RemoteDiagnosticsPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RemoteDiagnosticsSummaryText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RemoteDiagnosticsNoticeText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RemoteDiagnosticsNextActionText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button ReceiveWarnRelaxButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Expander RemoteDiagnosticsDetailExpander = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RemoteDiagnosticsDetailsText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button RemoteDiagnosticsResetButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button RemoteDiagnosticsRefreshButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button RemoteDiagnosticsUploadButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RemoteDiagnosticsTitleText = null!;
    internal global::Microsoft.UI.Xaml.Controls.ProgressRing RemoteDiagnosticsProgress = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button RemoteDiagnosticsAllowButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RemoteDiagnosticsRequestText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton MemberIndividualFxToggle = null!;
    internal global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton SeparateMemberVolumeToggle = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border MonitorLeadPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button SyncMonButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SyncStateSummaryText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MonitorLeadText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button MonitorLeadRefreshButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border MonitorCard = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border BroadcastCard = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border SendCard = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border RecordingCard = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RecordSourceText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RecordElapsedText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MultiTrackIndicatorText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RecordStorageWarningText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock ConvertStatusText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton RecordButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button RecordOverflowButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem PlayLastRecordingMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem RenameLastRecordingMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem OpenRecordingFolderMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem MultiTrackMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem RecordSourceAutoMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem RecordSourceAsioMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem RecordSourceWasapiMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.FontIcon RecordButtonIcon = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RecordButtonLabel = null!;
    internal global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton SendToggle = null!;
    internal global::Microsoft.UI.Xaml.Controls.ContentControl SendOutputContent = null!;
    internal global::Microsoft.UI.Xaml.Controls.Grid SendTrafficGrid = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button SendEffectButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SendEffectButtonText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SendTrafficSendText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SendTrafficReceiveText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton SendChannelsStereoRadio = null!;
    internal global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton SendChannelsMonoRadio = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SendToggleLabel = null!;
    internal global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton WasapiButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Grid BroadcastNotUsedPanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.ContentControl BroadcastOutputContent = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button BroadcastEffectButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock BroadcastEffectButtonText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock BroadcastDestinationCaption = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock WasapiDeviceText = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel RtmpPublishPanel = null!;
    internal ValueThumbSlider WasapiOutputSlider = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock WasapiOutputVolumeText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton RtmpPublishButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RtmpPublishStatusText = null!;
    internal global::Microsoft.UI.Xaml.Controls.FontIcon RtmpPublishButtonIcon = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RtmpPublishButtonLabel = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button BroadcastEnableInSettingsButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock WasapiButtonLabel = null!;
    internal global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton MonitorOutputToggle = null!;
    internal global::Microsoft.UI.Xaml.Controls.ContentControl MonitorOutputContent = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button MonitorSyncWarningButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button AsioBufferWarningButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border MonitorDryThroughWarning = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border MonitorDawLinkWarning = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MonitorDawLinkWarningText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AsioBufferWarningText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MonitorSyncWarningText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button MonitorEffectButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MonitorEffectButtonText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MonitorDeviceText = null!;
    internal ValueThumbSlider AsioOutputSlider = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AsioOutputVolumeText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Grid GuideStorage = null!;
    internal global::PribeZa.RoomMessageBanner RoomMessageBanner = null!;
    internal global::Microsoft.UI.Xaml.Controls.Border MicrophoneCardBorder = null!;
    internal global::PribeZa.RoomMicFxStrip MicFxStrip = null!;
    internal global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton MicMuteToggle = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MicVoiceChangerMonoNoticeText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button BgmButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Grid BgmInfoViewport = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button MetronomeButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button SoundPadButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button AppAudioButton = null!;
    internal global::Microsoft.UI.Xaml.Shapes.Ellipse AppAudioStateDot = null!;
    internal global::Microsoft.UI.Xaml.Controls.Flyout AppAudioFlyout = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AppAudioReasonText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AppAudioListHeader = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel AppAudioAppList = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AppAudioListEmpty = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AppAudioAllModeText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AppAudioDestText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AppAudioWarnText = null!;
    internal global::PribeZa.VolumeFaderMeter AppAudioFaderMeter = null!;
    internal global::Microsoft.UI.Xaml.Controls.ToggleSwitch AppAudioToggle = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock BgmInfoText = null!;
    internal global::Microsoft.UI.Xaml.Media.TranslateTransform BgmInfoShift = null!;
    internal global::PribeZa.VolumeFaderMeter MicFaderMeter = null!;
    internal global::Microsoft.UI.Xaml.Controls.Grid SelfFxGrid = null!;
    internal global::Microsoft.UI.Xaml.Controls.ColumnDefinition SelfReverbColumn = null!;
    internal global::Microsoft.UI.Xaml.Controls.ColumnDefinition SelfPanColumn = null!;
    internal global::PribeZa.SendBar SelfReverbBar = null!;
    internal global::PribeZa.PanBar SelfPanBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button SelfEqButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button SelfMicOffsetButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SelfMicOffsetLineText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Flyout MicOffsetEditFlyout = null!;
    internal global::Microsoft.UI.Xaml.Controls.NumberBox MicOffsetMsBoxMain = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button MicOffsetMeasureButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem SelfMuteMenuItem = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MicMuteLabel = null!;
    internal global::Microsoft.UI.Xaml.Controls.BitmapIcon MicMuteIcon = null!;
    internal global::Microsoft.UI.Xaml.Controls.Image MicMutedIcon = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel GuidePopupContent = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock GuidePopupTitle = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel PurposeGuidePanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel RoutesGuidePanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel TroubleshootingGuidePanel = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox AudioHelpSymptomCombo = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AudioHelpStatus = null!;
    internal global::Microsoft.UI.Xaml.Controls.StackPanel AudioHelpSteps = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock AudioRouteCheckedAt = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock MonitorRouteSummary = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock BroadcastRouteSummary = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RecordingRouteSummary = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SyncGuideStatus = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox SyncPurposeChoice = null!;
    internal global::Microsoft.UI.Xaml.Controls.ComboBox SyncPurposePeer = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox SyncPurposeMonitor = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SyncPurposePreview = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SyncPurposeCurrent = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock SyncPurposeRecording = null!;
    internal global::Microsoft.UI.Xaml.Controls.InfoBar UpdateInfoBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.InfoBar ReconnectInfoBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.InfoBar LinkOutageInfoBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.InfoBar PeerNoticeInfoBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.InfoBar BroadcastSyncInfoBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.InfoBar ReceiveGapInfoBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.InfoBar BufferAutoNoticeInfoBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.InfoBar CrashReportInfoBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.InfoBar DiagReplyInfoBar = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button DiagReplyReadButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button CrashReportReviewButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button BufferAutoNoticePrimaryButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button BufferAutoNoticeKeepButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.HyperlinkButton BufferAutoNoticeNeverButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button BufferAutoNoticeSettingsButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button ReceiveGapPresetButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button BroadcastSyncFixButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button ReconnectLeaveButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button ManualButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button ToolsButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.InfoBadge DiagnosticsWarningBadge = null!;
    internal global::Microsoft.UI.Xaml.Controls.FontIcon PrivateRoomLockIcon = null!;
    internal global::Microsoft.UI.Xaml.Controls.TeachingTip CopyRoomNameToast = null!;
    internal global::Microsoft.UI.Xaml.Controls.TeachingTip InviteLinkToast = null!;
    internal global::Microsoft.UI.Xaml.Controls.TeachingTip PeerBufferRequestTip = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock PeerBufferTipBodyText = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock PeerBufferTipNudgeText = null!;
    internal global::Microsoft.UI.Xaml.Controls.CheckBox PeerBufferTipAutoAcceptCheck = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RoomInfoText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button InviteMenuButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.TextBlock RoomTitleText = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button CopyRoomNameButton = null!;
    internal global::Microsoft.UI.Xaml.Controls.Button UpdateDownloadButton = null!;
    private bool _contentLoaded;

    private static readonly (int Id, global::System.Func<object> Create)[] PageElements =
    {
        (2, () => new global::Microsoft.UI.Xaml.Input.KeyboardAccelerator()),
        (17, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (18, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (19, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (20, () => new global::Microsoft.UI.Xaml.Controls.Canvas()),
        (21, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (22, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (23, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (24, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (25, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyout()),
        (26, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (27, () => new global::Microsoft.UI.Xaml.Controls.ListView()),
        (28, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (29, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (133, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (134, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (135, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (136, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (137, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (138, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (139, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (140, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (141, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (142, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (143, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (144, () => new global::Microsoft.UI.Xaml.Controls.Expander()),
        (145, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (152, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (153, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (154, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (155, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (156, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (157, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (158, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (159, () => new global::Microsoft.UI.Xaml.Controls.ProgressRing()),
        (160, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (161, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (162, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (163, () => new global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton()),
        (164, () => new global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton()),
        (165, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (166, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (167, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (168, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (169, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (170, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (171, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (172, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (173, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (174, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (175, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (176, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (177, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (178, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (179, () => new global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton()),
        (180, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (181, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyout()),
        (182, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem()),
        (183, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem()),
        (184, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem()),
        (185, () => new global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem()),
        (186, () => new global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem()),
        (187, () => new global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem()),
        (188, () => new global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem()),
        (189, () => new global::Microsoft.UI.Xaml.Controls.FontIcon()),
        (190, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (191, () => new global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton()),
        (192, () => new global::Microsoft.UI.Xaml.Controls.ContentControl()),
        (193, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (194, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (195, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (196, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (197, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (198, () => new global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton()),
        (199, () => new global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton()),
        (200, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (201, () => new global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton()),
        (202, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (203, () => new global::Microsoft.UI.Xaml.Controls.ContentControl()),
        (204, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (205, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (206, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (207, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (208, () => new global::Microsoft.UI.Xaml.Controls.StackPanel()),
        (209, () => new global::PribeZa.ValueThumbSlider()),
        (210, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (211, () => new global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton()),
        (212, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (213, () => new global::Microsoft.UI.Xaml.Controls.FontIcon()),
        (214, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (215, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (216, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (217, () => new global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton()),
        (218, () => new global::Microsoft.UI.Xaml.Controls.ContentControl()),
        (219, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (220, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (221, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (222, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (223, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (224, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (225, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (226, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (227, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (228, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (229, () => new global::PribeZa.ValueThumbSlider()),
        (230, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (231, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (232, () => new global::PribeZa.RoomMessageBanner()),
        (233, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (234, () => new global::PribeZa.RoomMicFxStrip()),
        (235, () => new global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton()),
        (236, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (237, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (238, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (239, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (240, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (241, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (242, () => new global::Microsoft.UI.Xaml.Shapes.Ellipse()),
        (243, () => new global::Microsoft.UI.Xaml.Controls.Flyout()),
        (244, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (245, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (246, () => new global::Microsoft.UI.Xaml.Controls.StackPanel()),
        (247, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (248, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (249, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (250, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (251, () => new global::Microsoft.UI.Xaml.Controls.HyperlinkButton()),
        (252, () => new global::PribeZa.VolumeFaderMeter()),
        (253, () => new global::Microsoft.UI.Xaml.Controls.ToggleSwitch()),
        (254, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (255, () => new global::Microsoft.UI.Xaml.Media.TranslateTransform()),
        (256, () => new global::PribeZa.VolumeFaderMeter()),
        (257, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (258, () => new global::Microsoft.UI.Xaml.Controls.ColumnDefinition()),
        (259, () => new global::Microsoft.UI.Xaml.Controls.ColumnDefinition()),
        (260, () => new global::PribeZa.SendBar()),
        (261, () => new global::PribeZa.PanBar()),
        (262, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (263, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (264, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (265, () => new global::Microsoft.UI.Xaml.Controls.Flyout()),
        (266, () => new global::Microsoft.UI.Xaml.Controls.NumberBox()),
        (267, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (268, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (269, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyout()),
        (270, () => new global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem()),
        (271, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem()),
        (272, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (273, () => new global::Microsoft.UI.Xaml.Controls.BitmapIcon()),
        (274, () => new global::Microsoft.UI.Xaml.Controls.Image()),
        (275, () => new global::Microsoft.UI.Xaml.Controls.StackPanel()),
        (276, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (277, () => new global::Microsoft.UI.Xaml.Controls.StackPanel()),
        (278, () => new global::Microsoft.UI.Xaml.Controls.StackPanel()),
        (279, () => new global::Microsoft.UI.Xaml.Controls.StackPanel()),
        (280, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (281, () => new global::Microsoft.UI.Xaml.Controls.ComboBox()),
        (282, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (283, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (284, () => new global::Microsoft.UI.Xaml.Controls.StackPanel()),
        (285, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (286, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (287, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (288, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (289, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (290, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (291, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (292, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (293, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (294, () => new global::Microsoft.UI.Xaml.Controls.Expander()),
        (295, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (296, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (297, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (298, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (299, () => new global::Microsoft.UI.Xaml.Controls.ComboBox()),
        (300, () => new global::Microsoft.UI.Xaml.Controls.ComboBox()),
        (301, () => new global::Microsoft.UI.Xaml.Controls.CheckBox()),
        (302, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (303, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (304, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (305, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (306, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (307, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (308, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (309, () => new global::Microsoft.UI.Xaml.Controls.InfoBar()),
        (310, () => new global::Microsoft.UI.Xaml.Controls.InfoBar()),
        (311, () => new global::Microsoft.UI.Xaml.Controls.InfoBar()),
        (312, () => new global::Microsoft.UI.Xaml.Controls.InfoBar()),
        (313, () => new global::Microsoft.UI.Xaml.Controls.InfoBar()),
        (314, () => new global::Microsoft.UI.Xaml.Controls.InfoBar()),
        (315, () => new global::Microsoft.UI.Xaml.Controls.InfoBar()),
        (316, () => new global::Microsoft.UI.Xaml.Controls.InfoBar()),
        (317, () => new global::Microsoft.UI.Xaml.Controls.InfoBar()),
        (318, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (319, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (320, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (321, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (322, () => new global::Microsoft.UI.Xaml.Controls.HyperlinkButton()),
        (323, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (324, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (325, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (326, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (327, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (328, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (329, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (330, () => new global::Microsoft.UI.Xaml.Controls.InfoBadge()),
        (331, () => new global::Microsoft.UI.Xaml.Controls.FontIcon()),
        (332, () => new global::Microsoft.UI.Xaml.Controls.TeachingTip()),
        (333, () => new global::Microsoft.UI.Xaml.Controls.TeachingTip()),
        (334, () => new global::Microsoft.UI.Xaml.Controls.TeachingTip()),
        (335, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (336, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (337, () => new global::Microsoft.UI.Xaml.Controls.CheckBox()),
        (338, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (339, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (340, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (341, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (342, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (343, () => new global::Microsoft.UI.Xaml.Controls.Button()),
    };

    private static readonly (int Id, global::System.Func<object> Create)[] MemberCardElements =
    {
        (31, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (32, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (33, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (34, () => new global::Microsoft.UI.Xaml.Controls.CheckBox()),
        (35, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (36, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (37, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (38, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (39, () => new global::PribeZa.VolumeFaderMeter()),
        (40, () => new global::PribeZa.VolumeFaderMeter()),
        (41, () => new global::PribeZa.VolumeFaderMeter()),
        (42, () => new global::PribeZa.VolumeFaderMeter()),
        (43, () => new global::Microsoft.UI.Xaml.Controls.ColumnDefinition()),
        (44, () => new global::Microsoft.UI.Xaml.Controls.ColumnDefinition()),
        (46, () => new global::Microsoft.UI.Xaml.Controls.StackPanel()),
        (47, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (48, () => new global::Microsoft.UI.Xaml.Controls.StackPanel()),
        (49, () => new global::Microsoft.UI.Xaml.Controls.StackPanel()),
        (50, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (51, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (52, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyout()),
        (53, () => new global::Microsoft.UI.Xaml.Controls.ToggleMenuFlyoutItem()),
        (54, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem()),
        (55, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem()),
        (56, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem()),
        (57, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem()),
        (58, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem()),
        (59, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator()),
        (60, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem()),
        (61, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem()),
        (62, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem()),
        (63, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem()),
        (64, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem()),
        (65, () => new global::Microsoft.UI.Xaml.Controls.MenuFlyout()),
        (66, () => new global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton()),
        (67, () => new global::Microsoft.UI.Xaml.Controls.StackPanel()),
        (68, () => new global::Microsoft.UI.Xaml.Controls.ToolTip()),
        (69, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (70, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (71, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (72, () => new global::Microsoft.UI.Xaml.Controls.ToolTip()),
        (73, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (74, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (75, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (76, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (77, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (78, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (79, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (80, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (81, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (82, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (83, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (84, () => new global::PribeZa.NetFlowHost()),
        (85, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (86, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (87, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (88, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (89, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (90, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (91, () => new global::Microsoft.UI.Xaml.Controls.FontIcon()),
        (92, () => new global::Microsoft.UI.Xaml.Controls.FontIcon()),
        (93, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (94, () => new global::PribeZa.VolumeFaderMeter()),
        (95, () => new global::PribeZa.VolumeFaderMeter()),
        (96, () => new global::Microsoft.UI.Xaml.Controls.Grid()),
        (97, () => new global::Microsoft.UI.Xaml.Controls.ColumnDefinition()),
        (98, () => new global::Microsoft.UI.Xaml.Controls.ColumnDefinition()),
        (99, () => new global::PribeZa.SendBar()),
        (100, () => new global::PribeZa.PanBar()),
        (101, () => new global::Microsoft.UI.Xaml.Controls.Button()),
        (102, () => new global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton()),
        (103, () => new global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton()),
        (104, () => new global::Microsoft.UI.Xaml.Controls.FontIcon()),
        (105, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (106, () => new global::Microsoft.UI.Xaml.Controls.BitmapIcon()),
        (107, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (108, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (109, () => new global::PribeZa.BadgeWrapPanel()),
        (110, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (111, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (112, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (113, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (114, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (115, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (116, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (117, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (118, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (119, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (120, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (121, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (122, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (123, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (124, () => new global::Microsoft.UI.Xaml.Controls.Border()),
        (125, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (126, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (127, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (128, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (129, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (130, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (131, () => new global::Microsoft.UI.Xaml.Shapes.Ellipse()),
        (132, () => new global::Microsoft.UI.Xaml.Controls.PersonPicture()),
    };


    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        var body = new global::Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 4 };
        var made = new global::System.Collections.Generic.Dictionary<int, object>();
        foreach (var (id, create) in PageElements)
        {
            object element = create();
            made[id] = element;
            Connect(id, element);
        }
        // The page's one keyboard accelerator pastes an invite link (Ctrl+V).
        var paste = (global::Microsoft.UI.Xaml.Input.KeyboardAccelerator)made[2];
        paste.Key = global::Windows.System.VirtualKey.V;
        paste.Modifiers = global::Windows.System.VirtualKeyModifiers.Control;
        Place(PageElements, made, body, e => e == MemberListView || e == MemberEmptyStatePanel || e == WaitingRoomPanel || e == EmoteOverlayCanvas || e == RoomRoot);
        MemberSectionGrid.Children.Add(MemberListView);
        MemberSectionGrid.Children.Add(MemberEmptyStatePanel);
        MemberSectionGrid.Children.Add(WaitingRoomPanel);
        RoomRoot.Children.Add(new global::Microsoft.UI.Xaml.Controls.ScrollViewer { Content = body });
        RoomRoot.Children.Add(EmoteOverlayCanvas);
        EmoteOverlayCanvas.IsHitTestVisible = false;
        Content = RoomRoot;

        // The two item templates (member card, diagnosis finding): the root comes from the template;
        // the rest is built once per container and bound through the template's bindings object.
        MemberListView.ItemTemplate = (global::Microsoft.UI.Xaml.DataTemplate)global::Microsoft.UI.Xaml.Markup.XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Grid/></DataTemplate>");
        MemberListView.ContainerContentChanging += (s, a) => BuildTemplateItem(a, 31, MemberCardElements);
        RemoteDiagnosisFindingsList.ItemTemplate = (global::Microsoft.UI.Xaml.DataTemplate)global::Microsoft.UI.Xaml.Markup.XamlReader.Load(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><StackPanel/></DataTemplate>");
        RemoteDiagnosisFindingsList.ContainerContentChanging += (s, a) => BuildTemplateItem(a, 148, FindingElements);
        RemoteDiagnosticsPanel.Child = RemoteDiagnosisFindingsList;

        var pageBindings = GetBindingConnector(1, this);
        pageBindings.Connect(27, MemberListView);
        pageBindings.Connect(146, RemoteDiagnosisFindingsList);
        pageBindings.Connect(332, CopyRoomNameToast);
        pageBindings.Connect(333, InviteLinkToast);
    }

    // The findings list of the remote diagnosis panel (bound to RemoteDiagnosisFindings).
    private readonly global::Microsoft.UI.Xaml.Controls.ListView RemoteDiagnosisFindingsList = new() { SelectionMode = global::Microsoft.UI.Xaml.Controls.ListViewSelectionMode.None };

    private static readonly (int Id, global::System.Func<object> Create)[] FindingElements =
    {
        (149, () => new global::Microsoft.UI.Xaml.Controls.TextBlock()),
        (150, () => new global::Microsoft.UI.Xaml.Controls.TextBlock { TextWrapping = global::Microsoft.UI.Xaml.TextWrapping.Wrap }),
        (151, () => new global::Microsoft.UI.Xaml.Controls.TextBlock { TextWrapping = global::Microsoft.UI.Xaml.TextWrapping.Wrap }),
    };

    private void BuildTemplateItem(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args, int rootId, (int Id, global::System.Func<object> Create)[] elements)
    {
        if (args.ItemContainer.ContentTemplateRoot is not global::Microsoft.UI.Xaml.Controls.Panel root) return;
        if (global::Microsoft.UI.Xaml.DataTemplate.GetExtensionInstance(root) is not global::Microsoft.UI.Xaml.IDataTemplateExtension bindings)
        {
            var connector = GetBindingConnector(rootId, root);
            var made = new global::System.Collections.Generic.Dictionary<int, object> { [rootId] = root };
            connector.Connect(rootId, root);
            Connect(rootId, root);
            foreach (var (id, create) in elements)
            {
                if (id == rootId) continue;
                object element = create();
                made[id] = element;
                connector.Connect(id, element);
                Connect(id, element);
            }
            var column = new global::Microsoft.UI.Xaml.Controls.StackPanel();
            root.Children.Add(column);
            Place(elements, made, column, e => e == root);
            if (rootId == 31) AttachNetStatusCard(made, column);
            bindings = (global::Microsoft.UI.Xaml.IDataTemplateExtension)connector;
        }
        bindings.ProcessBindings(args);
        args.Handled = true;
    }

    // The member card's net status figures (74..83) open as a flyout of its net status button (73),
    // which NetStatusHoverCard shows on hover.
    private static void AttachNetStatusCard(global::System.Collections.Generic.Dictionary<int, object> made, global::Microsoft.UI.Xaml.Controls.Panel column)
    {
        var card = new global::Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 2 };
        for (int id = 74; id <= 83; id++)
        {
            var e = (global::Microsoft.UI.Xaml.UIElement)made[id];
            column.Children.Remove(e);
            card.Children.Add(e);
        }
        global::Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase.SetAttachedFlyout(
            (global::Microsoft.UI.Xaml.FrameworkElement)made[73], new global::Microsoft.UI.Xaml.Controls.Flyout { Content = card });
    }

    // The last element id each flyout of the page holds.
    private static readonly global::System.Collections.Generic.Dictionary<int, int> FlyoutEnds = new() { [243] = 253, [265] = 267 };

    // Puts made elements in document order: menu items in the menu before them, a menu or flyout
    // on the button before it, column definitions in the grid before them, a transform on the
    // element before it, a tooltip's text in the tooltip, the rest in the panel.
    private void Place((int Id, global::System.Func<object> Create)[] order, global::System.Collections.Generic.Dictionary<int, object> made,
        global::Microsoft.UI.Xaml.Controls.Panel panel, global::System.Func<object, bool> skip)
    {
        global::Microsoft.UI.Xaml.UIElement? last = null;
        global::Microsoft.UI.Xaml.Controls.Button? lastButton = null;
        global::Microsoft.UI.Xaml.Controls.Grid? lastGrid = null;
        global::System.Collections.Generic.IList<global::Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase>? menu = null;
        global::Microsoft.UI.Xaml.Controls.Panel? flyoutPanel = null;
        int flyoutEnd = 0;
        global::Microsoft.UI.Xaml.Controls.Panel? tipPanel = null;
        foreach (var (id, _) in order)
        {
            object e = made[id];
            if (skip(e)) continue;
            switch (e)
            {
                case global::Microsoft.UI.Xaml.Input.KeyboardAccelerator k:
                    KeyboardAccelerators.Add(k);
                    continue;
                case global::Microsoft.UI.Xaml.Controls.MenuFlyout m:
                    if (id == 25) DisplayModeIconButton.Flyout = m;
                    else if (lastButton != null && lastButton.Flyout == null) lastButton.Flyout = m;
                    else if (last != null) last.ContextFlyout = m;
                    menu = m.Items;
                    continue;
                case global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem sub:
                    menu?.Add(sub);
                    menu = sub.Items;
                    continue;
                case global::Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase item:
                    menu?.Add(item);
                    continue;
                case global::Microsoft.UI.Xaml.Controls.Flyout f:
                    flyoutPanel = new global::Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 4 };
                    flyoutEnd = FlyoutEnds.TryGetValue(id, out int end) ? end : id;
                    f.Content = flyoutPanel;
                    if (lastButton != null) lastButton.Flyout = f;
                    continue;
                case global::Microsoft.UI.Xaml.Controls.ToolTip tip:
                    tipPanel = new global::Microsoft.UI.Xaml.Controls.StackPanel();
                    tip.Content = tipPanel;
                    if (last != null) global::Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(last, tip);
                    continue;
                case global::Microsoft.UI.Xaml.Controls.ColumnDefinition col:
                    lastGrid?.ColumnDefinitions.Add(col);
                    continue;
                case global::Microsoft.UI.Xaml.Media.Transform t:
                    if (last != null) last.RenderTransform = t;
                    continue;
            }
            var u = (global::Microsoft.UI.Xaml.UIElement)e;
            if (tipPanel != null && u is global::Microsoft.UI.Xaml.Controls.TextBlock) tipPanel.Children.Add(u);
            else if (flyoutPanel != null && id <= flyoutEnd) flyoutPanel.Children.Add(u);
            else { tipPanel = null; flyoutPanel = null; panel.Children.Add(u); }
            if (u is not global::Microsoft.UI.Xaml.Controls.TextBlock) tipPanel = null;
            last = u;
            if (u is global::Microsoft.UI.Xaml.Controls.Button b) lastButton = b;
            if (u is global::Microsoft.UI.Xaml.Controls.Grid g) lastGrid = g;
        }
    }
}
