/*
 * Declares the state of the world window and, in the code shown here, loads avatar pictures into
 * it. Each avatar load carries a per-user generation number that BeginLoadAvatar and
 * ApplySelfLocalFigure raise. After each await, LoadAvatarAsync and ApplyAvatarAssetAsync pass
 * that number to IsAvatarLoadCurrent before they change the avatar. LoadAvatarAsync chooses what
 * to show: the cached key, the preset, a cloud figure or a cloud icon, with up to four attempts.
 * It hands each chosen file to ApplyAvatarAssetAsync, which swaps the asset key, fits the avatar
 * to the picture's aspect ratio and redraws. The cursor icon loads on its own path and detects
 * staleness by comparing the icon URL rather than the generation.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using NAudio.CoreAudioApi;
using Windows.Foundation;
using Windows.Graphics;
using WinRT;
using WinRT.Interop;
namespace PribeZa
{
    public sealed partial class LSSS_World : Window
    {
        private WorldSceneSwitcherWindow sceneSwitcherWindow;
        private WorldBroadcastPanelWindow broadcastPanelWindow;
        private bool isBroadcastMode;
        private bool productionInteractionOnly;
        private CanvasTextFormat browserHintFormat;
        private CanvasStrokeStyle browserHintStroke;
        private Border browserToolbar;
        private TextBox browserUrlBox;
        private bool browserUrlEdited;
        private Button browserBackButton;
        private Button browserForwardButton;
        private Button browserReloadButton;
        private Button browserHomeButton;
        private Button browserOpenButton;
        private Button browserOperateButton;
        private TextBox browserTextBox;
        private FrameworkElement browserTextRow;
        private TextBlock browserToolbarNote;
        private Border browserConsentPanel;
        private bool browserOverlayQueued;
        private InputSystemCursorShape? appliedBrowserCursor;
        /// <summary>
        /// Static, so the pairs of cursor handle id and shape are shared by every instance of this
        /// window rather than built per window.
        /// </summary>
        private static (uint HandleId, InputSystemCursorShape Shape)[] standardCursorHandles;
        private uint? browserDragPointerId;
        private bool browserDragMoved;
        private WorldPoint browserDragStart;
        private WorldCreateWindow createWindow;
        private WorldNameWindow nameWindow;
        private WorldSettingsWindow settingsWindow;
        private WorldSliderPopup avatarAmountPopup;
        private WorldImageListWindow imageListWindow;
        private WorldItemListWindow itemListWindow;
        private WorldItemCatalogWindow itemCatalogWindow;
        private WorldBackgroundPickerWindow backgroundPicker;
        private WorldLibraryWindow libraryWindow;
        private WorldContextMenuWindow contextMenu;
        private NativeMenuBar menuBar;
        private WorldResizeCorner resizeCorner;
        private WorldPoint pointerStart;
        private WorldRect objectStart;
        private bool manipulating;
        private bool manipulationMoved;
        private uint manipulationPointerId;
        private bool manipulationHasPointerCapture;
        private uint? pendingItemSettingsPointerId;
        private bool closed;
        private long lastPreviewSentMs;
        private long lastMouseCursorPreviewSentMs;
        /// <summary>
        /// The browser scroll values are milliseconds and are meant to be compared against the
        /// lastBrowserScrollPreviewMs timestamp and the browserScrollTimer.
        /// </summary>
        private const long BrowserScrollSettleMs = 300L;
        private const long BrowserScrollPreviewMs = 90L;
        private DispatcherQueueTimer browserScrollTimer;
        private long lastBrowserScrollPreviewMs;
        private string worldOwnerAvatar;
        /// <summary>
        /// Cloud save bookkeeping: the dirty, saving and save-again flags, the debounce token and
        /// the revision all describe one save pipeline, so they should be changed together.
        /// </summary>
        private long cloudRevision;
        private bool cloudDirty;
        private bool cloudSaving;
        private CancellationTokenSource cloudSaveDebounce;
        private bool cloudSaveAgain;
        private bool cloudCatalogReady;
        private bool autoCreatingWorld;
        private bool autoCreateSnsPrompting;
        private long lastAutoCreateFailedMs;
        private System.Threading.Tasks.Task<bool> worldSnsPromptTask;
        private long lastSaveFailureToastMs;
        private long lastDirtyAtMs;
        private int dirtyCount;
        private const long BuzzerRequestIntervalMs = 250L;
        private SpoutSender spoutSender;
        private long lastSpoutErrorShownMs;
        private bool spoutReadyStatusShown;
        private DispatcherQueueTimer stackSelectionBadgeTimer;
        private WorldPoint picturePanStart;
        private Point picturePanOrigin;
        private long lastPictureViewSentMs;
        private WorldPictureListWindow pictureListWindow;
        private bool clipboardMonitorSubscribed;
        private int clipboardReadGeneration;
        private int reportedClipboardReadFailures;
        private long lastClipboardPollMs;
        private const long ClipboardPollIntervalMs = 1000L;
        private const long MissingFigureRetryIntervalMs = 30000L;
        private bool fontPromptRunning;
        private bool songMoodAnalyzed;
        private long lastAvatarPresenceRefreshMs;
        private int legacyCanvasPeerCount;
        private long lastLegacyCanvasCheckMs;
        private long lastYouTubeCountCheckMs;
        private const int YouTubeCountCheckMs = 1000;
        private const string RainStatusMember = "☂ YouTube コメント (オーナーの PC が降らせます)";
        private const string RainStatusLive = "☂ YouTube コメントを降らせています";
        private const string RainStatusStarting = "☂ YouTube コメント (読み込み中)";
        private const string RainStatusNotLive = "☂ YouTube コメント (配信していません)";
        private const string RainStatusEnded = "☂ YouTube コメント (配信が終わりました)";
        private const string RainStatusDisabled = "☂ YouTube コメント (停止中)";
        private const string RainStatusNoChat = "☂ YouTube コメント (チャットがありません)";
        private const string RainStatusError = "☂ YouTube コメント (読めません)";
        private const string RainStatusNoSource = "☂ YouTube コメント (ワールド設定で URL を入れてください)";
        private bool postProcessBypass;
        private int postProcessActivationGeneration;
        private int reportedReloadFailures;
        private bool reportedAssetBudgetShortage;
        private long lastDroppedAssetReloadMs;
        private long lastSceneAssetRetryMs;
        private long lastDisplaySizeReviewMs;
        private bool displaySizeReloadRunning;
        private int tracedFrames;
        private int tracedMoves;
        private int tracedTicks;
        private bool awaitingFirstDeviceFrame;
        private bool latestProgramSceneViewTransformed;
        private CanvasImageBrush checkerBrush;
        private CanvasBitmap checkerTile;
        private CanvasDevice checkerDevice;
        private const double CheckerCellWorld = 48.0;
        private CancellationTokenSource sceneSwitchCancellation;
        private CancellationTokenSource remoteScenePrepareCancellation;
        private int sceneSwitchGeneration;
        private CanvasRenderTarget latestBaseSceneTarget;
        private WorldSceneSwitchPlan pendingRemoteSceneSwitch;
        private PreparedCloudScene pendingRemotePreparedScene;
        private bool pendingRemoteCommitStarted;
        private CanvasRenderTarget latestProgramSceneTarget;
        private const double RotationHandleOffset = 30.0;
        private bool dragAllowsFreeResize;
        private double dragRotation;
        private bool rotatingSelection;
        private double rotationDragStart;
        private WorldRect dragGroupStartBounds;
        private bool dragGroupStartValid;
        private bool snapGuideOverlayDirty;
        private Line snapGuideVertical;
        private Line snapGuideHorizontal;
        private WorldSoundVolumePopup soundVolumePopup;
        private WorldErrorLogWindow errorLogWindow;
        private WorldNameWindow groupNameWindow;
        private bool hiddenForOwner;
        private bool allowRealClose;
        private const int LiveSessionDiscoveryMilliseconds = 1000;
        private bool adoptionStarted;
        /// <summary>
        /// Standard Win32 message id for a close request, sent through PostMessageW so the close is
        /// queued on the window's message loop instead of running immediately.
        /// </summary>
        private const uint WM_CLOSE = 0x0010;
        private CanvasTextFormat spoutInputHintFormat;
        private CanvasStrokeStyle spoutInputHintStroke;
        private const double TurnLabelEnterMarginPx = 16.0;
        private const double TurnLabelExitMarginPx = 40.0;
        private const long NotYourTurnNoticeMs = 1600L;
        private const string NotYourTurnNoticeText = "あなたの手番ではありません";
        private long lastProposalRejectedToastMs;
        private long lastSyncProblemToastMs;
        private const int SnapshotSizeCheckIntervalMs = 5000;
        private const double SnapshotSizeWarnRatio = 0.8;
        private long lastSnapshotSizeCheckMs;
        private bool snapshotSizeCheckRunning;
        private bool snapshotSizeCheckScheduled;
        private int snapshotSizeLevel;
        private WorldTextEditSession textEditSession;
        private DispatcherQueueTimer textEditTimer;
        private bool worldThumbnailDirty;
        private bool worldThumbnailNeedsUpload;
        private int worldThumbnailVersion;
        private bool applyingSettingsFromWindow;
        private bool replayingUndo;
        private bool viewPanning;
        private uint viewPanPointerId;
        private Point viewPanLast;
        private bool viewPanHasCapture;
        private uint? ctrlPanPointerId;
        private Point ctrlPanStart;
        private bool ctrlClickDeferred;
        private long lastMiddlePressMs;
        private Point lastMiddlePressPoint;
        private bool viewOverlayDirty;
        private bool lastViewReflected;
        private const long VoiceGraphLiveSyncMs = 400L;
        private long lastVoiceGraphLiveSentMs;
        private long lastVoiceGraphViewSentMs;
        private bool voiceCaptureEnabled;
        private long metronomeAnchorMs;
        private WorldPoint voiceGraphPanStart;
        private double voiceGraphPanOriginSeconds;
        /// <summary>
        /// Standard Win32 virtual-key code for the left mouse button, as read by GetAsyncKeyState;
        /// VkRightButton and VkShift below are the matching codes for the right button and Shift.
        /// </summary>
        private const int VkLeftButton = 0x01;
        private int vrmGrabNode = -1;
        private float vrmGrabDepth;
        private bool vrmGrabActive;
        private bool vrmGrabForTest;
        private Vector2 vrmGrabLastPoint;
        private Vector3 vrmGrabOffset;
        private const long VrmHandGuideMs = 2000;
        private const float VrmHandGuideMoveWorld = 6f;
        private long vrmHandGuideUntilMs;
        private Vector2 vrmHandGuidePointer;
        internal bool VrmGuideForTest;
        private bool vrmCursorHidden;
        private const int VkRightButton = 0x02;
        private const int VkShift = 0x10;
        private bool vrmRightUsedAsShift;
        private long vrmRightUpSinceMs = -1;
        private bool vrmFacePressed;
        private const float VrmReachPullSeconds = 0.6f;
        private WorldVrmSettingsWindow vrmSettingsWindow;
        private DispatcherQueueTimer vrmSettingsSaveTimer;
        private bool vrmCacheSwept;
        private ToastHandle selfVrmProgress;
        private long selfVrmBusySinceMs;
        private nint vrmHwnd;
        private const float VrmTurnDegreesPerPixel = 0.6f;
        private const int VrmTurnReturnMs = 1000;
        private bool vrmTurning;
        private bool vrmTurnUsed;
        private bool vrmTurnFinished;
        private double vrmTurnStartX;
        private float vrmTurnStartDegrees;
        private WorldPoint vrmTurnWorldStart;
        private const int InitialWidth = 1280;
        private const int InitialHeight = 760;
        /// <summary>
        /// Sixteen milliseconds per frame is close to 60 frames per second (1000 / 16 = 62.5).
        /// </summary>
        private const int FrameMs = 16;
        private IDisposable worldDiskCacheLease;
        private CanvasDevice canvasDevice;
        private DispatcherQueueTimer frameTimer;
        private long lastFrameMs;
        private long lastCanvasTrimMs;
        private long canvasTrimCount;
        /// <summary>
        /// 1024 * 1024 * 1024 = 1,073,741,824 bytes, one gibibyte; the UL suffix keeps the product
        /// in a 64-bit unsigned value.
        /// </summary>
        private const ulong WorldCanvasMaximumCacheBytes = 1024UL * 1024 * 1024;
        private const long WorldCanvasTrimIntervalMs = 60000L;
        private const double SelectionHandleSize = 14.0;
        private const int MaxWorldEmotes = 64;
        private const int MaxWorldItemBurstParticles = 96;
        private const int MaxSelectMenuEntries = 50;
        private long lastWorldMemoryEventLogMs;
        private int reportedCanvasMemoryMaintenanceFailures;
        private int reportedWorldResourceDiagnosticsFailures;
        private CanvasDevice cacheConfiguredCanvasDevice;
        private ulong previousCanvasMaximumCacheBytes;
        private string moodAnalyzingPath;
        private SongBandEnvelope songBands;
        private string bandEnvelopePath;
        private long lastSongAnalysisSentMs;
        private long lastSongAnalysisCheckMs;
        private bool lastSongAnalysisPlaying;
        private int reportedDrawFailures;
        private int reportedTickFailures;
        private int reportedPointerFailures;
        private int reportedSelectionOverlayFailures;
        private bool selectionOverlayDirty;
        private long lastDynamicTitleCheckMs;
        private long lastPaddleSentMs;
        private long lastGameItemHoverMs;
        private Point hoveredStatusClientPoint;
        private long notYourTurnNoticeUntilMs;
        private long lastItemInteractionOverlayRefreshMs;
        private DispatcherQueueTimer cheersHoldTimer;
        private WorldPoint cheersHoldPosition;
        private bool cheersLongPressTriggered;
        private DispatcherQueueTimer cheersClickTimer;
        private long lastCheersClickMs;
        private WorldPoint lastCheersClickPoint;
        private const double CheersDoubleClickSlack = 24.0;
        private WorldTransformWindow transformWindow;
        private WorldLocomotionKeys locomotionKeys;
        private bool locomotionJumpPressed;
        private bool locomotionHalted;
        private long locomotionLastTicks;
        private long locomotionLastPreviewMs;
        private WorldLocomotionKeys locomotionTestKeys;
        private nint locomotionHwnd;
        private WorldLocomotionStep locomotionLastStep;
        private (string ItemId, WorldRect Bounds)? lastBroughtIntoView;
        private WorldMvLyricsCueWindow mvCueWindow;
        private WorldMvLyricsCueVerdict? lastMvCueVerdict;
        private const Windows.System.VirtualKey MvCueHotkey = Windows.System.VirtualKey.F9;
        private const string MvCueMenuText = "次の行の演出を選ぶ...\tF9";
        private WorldMvLyricsRecordVerdict? lastMvRecordVerdict;
        private long lastMvRecordTickMs;
        private bool stagingFontPromptRunning;
        private bool stagingFontCatalogTried;
        private bool stagingFontCatalogLoading;
        private CancellationTokenSource cloudSaveRetryWait;
        private long cloudDirtyGeneration;
        private const int MaxUnconfirmedSaves = 6;
        private ToastHandle saveFailureToast;
        private bool saveBackupWrittenThisSession;
        private long cloudSaveCooldownUntilMs;
        private int cloudSaveTransientFailures;
        private long lastUploadErrorToastMs;
        private int suppressedUploadErrors;
        private long lastSyncSendFailureToastMs;
        /// <summary>
        /// Standard DWM attribute id and values for the window corner preference; DWMWCP_DONOTROUND
        /// asks for square corners and DWMWCP_DEFAULT hands the choice back to the system.
        /// </summary>
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_DEFAULT = 0;
        private const int DWMWCP_DONOTROUND = 1;
        /// <summary>
        /// GWL_STYLE is the standard index of the window style bits read and written through
        /// GetWindowLongPtr and SetWindowLongPtr.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const long WS_BORDER = 0x00800000;
        private const long WS_DLGFRAME = 0x00400000;
        private const long WS_THICKFRAME = 0x00040000;
        /// <summary>
        /// Standard SetWindowPos flags. Combining NOSIZE, NOMOVE, NOZORDER and NOACTIVATE with
        /// FRAMECHANGED makes the system re-evaluate the frame after a style change without moving,
        /// resizing, reordering or activating the window.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOZORDER = 0x0004;
        private const uint SWP_NOACTIVATE = 0x0010;
        private const uint SWP_FRAMECHANGED = 0x0020;
        private bool clientAreaOnly;
        private RectInt32? frameBeforeClientAreaOnly;
        private long frameStylesBeforeClientAreaOnly;
        /// <summary>
        /// WS_DLGFRAME together with WS_BORDER makes up the standard caption bit set, and
        /// WS_THICKFRAME adds the sizing border, so clearing FrameStyles strips the title bar and
        /// resize frame from the style word.
        /// </summary>
        private const long FrameStyles = WS_DLGFRAME | WS_THICKFRAME | WS_BORDER;
        private const float ItemImageCopyScale = 2.0f;
        private const float ItemImageProbeExtent = 128.0f;
        private long lastNudgePreviewMs;

        /// <summary>
        /// These UI element fields are not assigned in this code, so drawing and overlay code
        /// cannot assume they are already set; ApplyAvatarAssetAsync uses SceneCanvas?. for this
        /// reason.
        /// </summary>
        private Grid RootGrid;
        private CanvasControl SceneCanvas;
        private Canvas LayoutGuideOverlay;
        private Canvas EditorOverlay;
        private Canvas ItemInteractionOverlay;
        private Border StatusOverlayPanel;
        private Border WaitingForOwnerPanel;
        private Border OwnerAbsentPanel;
        private TextBlock StatusText;
        private Border ItemHoverStatusPanel;
        private Border VrmCursorGuide;
        private Border VrmHandGuideLeft;
        private Border VrmHandGuideRight;
        private TextBlock VrmHandGuideRightText;
        private TextBlock VrmHandGuideLeftText;
        private TextBlock VrmCursorGuideText;
        private TextBlock ItemHoverStatusText;
        private Rectangle SelectionBox;
        private Line RotationHandleStem;
        private Ellipse HandleRotate;
        private Ellipse HandleTopLeft;
        private Ellipse HandleTopRight;
        private Ellipse HandleBottomLeft;
        private Ellipse HandleBottomRight;
        private TextBlock SelectionItemLabel;
        private Border StackSelectionBadge;
        private TextBlock StackSelectionText;
        private RotateTransform SelectionBoxRotation;

        /// <summary>
        /// With a zero instance handle, LoadCursorW loads one of the predefined system cursors,
        /// identified by its numeric id passed as the name.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern nint LoadCursorW(nint instance, nint name);

        [DllImport("user32.dll")]
        private static extern bool GetClientRect(nint hwnd, out NativeMethods.NativeRect rect);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern nint GetWindowLongPtr(nint hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool PostMessageW(nint hWnd, uint msg, nint wParam, nint lParam);

        /// <summary>
        /// ShowCursor changes a per-thread display counter instead of setting a flag, so each hide
        /// must be matched by one show; the returned value is the new counter.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int ShowCursor(bool show);

        /// <summary>
        /// The high-order bit of the result is set while the key is down at the moment of the call,
        /// so a negative short means pressed.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);

        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(nint hWnd, ref NativeMethods.NativePoint point);

        [DllImport("user32.dll")]
        private static extern uint GetDoubleClickTime();

        /// <summary>
        /// Starts a fresh avatar load. The per-user generation becomes previous + 1, or 1 for a
        /// user never loaded: a user at generation 3 moves to 4, and any load still holding 3 stops
        /// at its next IsAvatarLoadCurrent check. The figure and the cursor icon are fetched by two
        /// independent fire-and-forget tasks, both cancelled by the window lifetime token.
        /// </summary>
        private void BeginLoadAvatar(WorldAvatarState avatar)
        {
            int generation = avatarLoadGenerations.TryGetValue(avatar.UserId, out int previousGeneration) ? previousGeneration + 1 : 1;
            avatarLoadGenerations[avatar.UserId] = generation;
            // Stamps when this user's figure was last requested, in the same
            // Environment.TickCount64 milliseconds used by the other timestamps.
            missingFigureRetryTicks[avatar.UserId] = Environment.TickCount64;
            TaskExtensions.Forget(LoadAvatarAsync(avatar, generation, lifetime.Token), "LSSS_World.LoadAvatar");
            TaskExtensions.Forget(LoadCursorIconAsync(avatar, lifetime.Token), "LSSS_World.LoadCursorIcon");
        }

        /// <summary>
        /// Loads the small icon drawn as this avatar's cursor, falling back to the user's preset
        /// picture. It takes no generation, so it can run alongside LoadAvatarAsync without being
        /// cancelled by it.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCursorIconAsync(WorldAvatarState avatar, CancellationToken cancellationToken)
        {
            // The URL is captured before any await so that the check after loading can detect a
            // change of IconUrl made while the download was in progress.
            string url = avatar.IconUrl;
            string path = CloudFigureStore.IsAcceptableIconUrl(url)
                ? await CloudFigureStore.GetFileAsync(avatar.UserId, CloudFigureStore.PreferLargeIcon(url), FigureKind.Icon, cancellationToken)
                : null;
            // Reached both when the URL was not acceptable and when the download returned no file,
            // so either way the preset picture is used.
            if (path == null)
            {
                path = CloudFigureStore.PresetPath(avatar.UserId);
            }
            // A null bitmap means the file could not be loaded into the asset cache, and the
            // cursor key is then left unchanged.
            if (await assets.LoadAsync(path, cancellationToken) == null || cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // A newer icon URL arrived during the awaits; its own load will set the key, so this
            // older result is dropped instead of overwriting it.
            if (avatar.IconUrl != url)
            {
                return;
            }
            string previousKey = avatar.CursorIconKey;
            avatar.CursorIconKey = path;
            // The new key is stored before the in-use check runs, so the check sees the avatar's
            // updated key. An empty previous key means no earlier cursor icon was set, so there is
            // nothing to release.
            if (previousKey.Length > 0 && !IsAssetKeyInUse(previousKey))
            {
                assets.Remove(previousKey);
            }
        }

        /// <summary>
        /// Shows a local figure file on the user's own avatar. The diagnostic is recorded even when
        /// the call then does nothing. Raising the generation here gives this apply a newer number
        /// than any LoadAvatarAsync already in flight for the same user. Unlike BeginLoadAvatar, it
        /// does not restamp missingFigureRetryTicks.
        /// </summary>
        internal void ApplySelfLocalFigure(string path)
        {
            RenderDiagnostics.Record("self-avatar-change", "");
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            // Only the avatar flagged IsSelf is changed; if the scene has none yet, the call is a
            // no-op.
            WorldAvatarState self = scene.Avatars.Find(x => x.IsSelf);
            if (self == null)
            {
                return;
            }
            int generation = avatarLoadGenerations.TryGetValue(self.UserId, out int previousGeneration) ? previousGeneration + 1 : 1;
            avatarLoadGenerations[self.UserId] = generation;
            TaskExtensions.Forget(ApplyAvatarAssetAsync(self, path, FigureKind.Figure, generation, lifetime.Token), "LSSS_World.ApplyAvatarAsset");
        }

        /// <summary>
        /// Chooses and applies the picture for one avatar: the already known asset key, then the
        /// preset, then a cloud figure or icon. It retries up to four times and records an error if
        /// nothing better than the fallback was found. Cancellation and any other exception end the
        /// load silently, so the fire-and-forget caller never sees a failure.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAvatarAsync(WorldAvatarState avatar, int generation, CancellationToken cancellationToken)
        {
            try
            {
                // Reloads an already assigned key into the asset cache so the avatar can draw
                // while the cloud files are fetched.
                if (!string.IsNullOrEmpty(avatar.AssetKey))
                {
                    await assets.LoadAsync(avatar.AssetKey, cancellationToken);
                    if (!IsAvatarLoadCurrent(avatar, generation, cancellationToken))
                    {
                        return;
                    }
                }
                // An avatar with no picture at all gets its preset at once, so something is
                // visible during the retries. If the preset fails to load, AssetKey stays empty.
                if (string.IsNullOrEmpty(avatar.AssetKey))
                {
                    await ApplyAvatarAssetAsync(avatar, CloudFigureStore.PresetPath(avatar.UserId), FigureKind.Preset, generation, cancellationToken);
                }

                bool wantsFigure = CloudFigureStore.IsAcceptableFigureUrl(avatar.FigureUrl, avatar.UserId);
                bool wantsIcon = CloudFigureStore.IsAcceptableIconUrl(avatar.IconUrl);
                // Neither URL is usable. An avatar that already has a picture keeps it; otherwise
                // the preset is tried again, because the attempt above may have left AssetKey
                // empty.
                if (!wantsFigure && !wantsIcon)
                {
                    if (!string.IsNullOrEmpty(avatar.AssetKey))
                    {
                        return;
                    }
                    await ApplyAvatarAssetAsync(avatar, CloudFigureStore.PresetPath(avatar.UserId), FigureKind.Preset, generation, cancellationToken);
                    return;
                }

                // When a real figure is already on screen and a figure is wanted, the icon is not
                // fetched on early attempts. This keeps a shown figure from being downgraded to
                // the icon while the figure download is still being retried.
                bool keepShownFigure = wantsFigure && avatar.FigureKind == FigureKind.Figure && !string.IsNullOrEmpty(avatar.AssetKey);
                bool showedIcon = false;
                // Four attempts, with delays of attempt squared seconds before each: 0, 1, 4 and
                // 9, so the last attempt starts about 14 seconds after the first. The delay
                // honours the token, so cancellation during the wait throws and is caught below.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    if (attempt > 0)
                    {
                        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(attempt * attempt), cancellationToken);
                        if (!IsAvatarLoadCurrent(avatar, generation, cancellationToken))
                        {
                            return;
                        }
                    }
                    if (wantsFigure)
                    {
                        string figurePath = await CloudFigureStore.GetFileAsync(avatar.UserId, avatar.FigureUrl, FigureKind.Figure, cancellationToken);
                        if (!IsAvatarLoadCurrent(avatar, generation, cancellationToken))
                        {
                            return;
                        }
                        // A null path means this attempt failed to get the figure. Success ends
                        // the whole load, because a figure outranks the icon.
                        if (figurePath != null)
                        {
                            await ApplyAvatarAssetAsync(avatar, figurePath, FigureKind.Figure, generation, cancellationToken);
                            return;
                        }
                    }
                    // The icon is shown at most once. With keepShownFigure it waits for the final
                    // attempt (attempt == 3), so the shown figure is replaced by the icon only
                    // when the figure download is about to be given up.
                    if (wantsIcon && !showedIcon && (!keepShownFigure || attempt == 3))
                    {
                        string iconPath = await CloudFigureStore.GetFileAsync(avatar.UserId, CloudFigureStore.PreferLargeIcon(avatar.IconUrl), FigureKind.Icon, cancellationToken);
                        if (!IsAvatarLoadCurrent(avatar, generation, cancellationToken))
                        {
                            return;
                        }
                        if (iconPath != null)
                        {
                            await ApplyAvatarAssetAsync(avatar, iconPath, FigureKind.Icon, generation, cancellationToken);
                            showedIcon = true;
                        }
                    }
                    // When only the icon was wanted, showing it finishes the load. When a figure
                    // is also wanted, the loop keeps retrying the figure even after the icon is
                    // shown.
                    if (showedIcon && !wantsFigure)
                    {
                        return;
                    }
                }
                // Reached only when the figure never arrived, or when an icon-only load never
                // produced the icon. The message says whether the avatar is left showing its icon
                // or the default picture.
                RecordWorldError("アバター画像の取得", showedIcon
                    ? avatar.Name + " の立ち絵を取得できませんでした (アイコンで表示しています)"
                    : avatar.Name + " の画像を取得できませんでした (既定の絵で表示しています)");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Loads a picture file, makes it the avatar's asset and resizes the avatar to match it.
        /// The generation check after loading keeps an older, slower load from overwriting a newer
        /// one. The avatar keeps its height and horizontal centre, while its width follows the
        /// picture's aspect ratio.
        /// </summary>
        private async System.Threading.Tasks.Task ApplyAvatarAssetAsync(WorldAvatarState avatar, string path, FigureKind kind, int generation, CancellationToken cancellationToken)
        {
            CanvasBitmap bitmap = await assets.LoadAsync(path, cancellationToken);
            if (bitmap == null || !IsAvatarLoadCurrent(avatar, generation, cancellationToken))
            {
                return;
            }
            (int sourceWidth, int sourceHeight) = OriginalPixelSize(path, bitmap);
            // The old centre is saved before the width changes, so the avatar can be re-centred on
            // it. For example, X = 100 and Width = 120 give a centre of 160.
            double centerX = avatar.X + avatar.Width / 2.0;
            string previousKey = avatar.AssetKey;
            avatar.AssetKey = path;
            // Keys are compared case-insensitively, so the same file path with different casing is
            // not released. A replaced key is dropped from the shared asset cache only when
            // IsAssetKeyInUse reports it unused.
            if (!string.IsNullOrEmpty(previousKey) && !string.Equals(previousKey, path, StringComparison.OrdinalIgnoreCase) && !IsAssetKeyInUse(previousKey))
            {
                assets.Remove(previousKey);
            }
            avatar.FigureKind = kind;
            avatar.SourceWidth = sourceWidth;
            avatar.SourceHeight = sourceHeight;
            // Height is kept and width follows the source ratio: Height 300 with a 400x600 source
            // gives 300 * 400 / 600 = 200.
            avatar.Width = avatar.Height * sourceWidth / sourceHeight;
            // The avatar is re-centred on the saved centre (160 - 200 / 2 = 60 in the example),
            // then clamped to the stage; only the clamped X is used, so Y and the size stay as set
            // above.
            avatar.X = WorldObjectGeometry.ClampAvatarToScene(new WorldRect(centerX - avatar.Width / 2.0, avatar.Y, avatar.Width, avatar.Height), StageCanvas).X;
            LogWorldRenderResources("avatar-applied", false);
            RenderDiagnostics.Record("avatar-applied", $"kind={kind} size={sourceWidth}x{sourceHeight}");
            // The selection handles and the canvas are refreshed last, after all fields are
            // updated, so they are drawn from the new size and position.
            RefreshSelectionOverlay();
            SceneCanvas?.Invalidate();
        }
    }
}
