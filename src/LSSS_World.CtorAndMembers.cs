/*
 * Holds the shared state of the world window and the code that sets it up, keeps its avatar list
 * in step with the session's members, and reports its status. The constructor loads saved client
 * settings into the scene, wires window, asset, browser and lyrics events, and starts the frame
 * timer. Cloud loading is not begun there; a caller must invoke StartCloudInitialization
 * afterwards. UpdateMembers merges each member list into scene.Avatars, starts figure loads, drops
 * departed users and submits placements for newcomers. ShowEmote and ShowPinnedEmote queue emote
 * state for drawing, and CaptureWorldStatus builds an anonymous snapshot of window, cloud and
 * avatar state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;

namespace PribeZa
{
    public sealed partial class LSSS_World : Window
    {
        private long lastBroadcastModeBlockedMs = -2000;
        /// <summary>
        /// The browser store is rooted in a "WorldBrowser" folder under the current settings
        /// directory.
        /// </summary>
        private readonly WorldBrowsers browsers = new(Path.Combine(AppSetting.CurrentSettingDir, "WorldBrowser"));
        /// <summary>
        /// Keyed by item id with ordinal comparison, so ids differing only in case are separate
        /// entries; each entry pairs a browser status with its hint text.
        /// </summary>
        private readonly Dictionary<string, (WorldBrowserStatus status, string text)> browserHintTexts = new(StringComparer.Ordinal);
        private string browserToolbarItemId = "";
        private string hoveredBrowserItemId = "";
        /// <summary>
        /// Starts at long.MinValue / 4 rather than long.MinValue, so subtracting it from a current
        /// tick count cannot overflow a long.
        /// </summary>
        private long lastBrowserNotOperableToastMs = long.MinValue / 4;
        private readonly Dictionary<InputSystemCursorShape, InputSystemCursor> browserCursors = new();
        private string browserOperateItemId = "";
        private readonly Dictionary<string, WorldBrowserHistory> browserHistories = new(StringComparer.Ordinal);
        private string browserHistoryController = "";
        /// <summary>
        /// Each pending scroll carries the user id it came from, a navigation number and the tick
        /// time in milliseconds when it falls due.
        /// </summary>
        private readonly Dictionary<string, (WorldBrowserScroll scroll, string userId, int navigation, long dueMs)> pendingBrowserScrolls
            = new(StringComparer.Ordinal);
        private readonly List<string> dueBrowserScrolls = new();
        private readonly Dictionary<string, long> buzzerRequestSentMs = new(StringComparer.Ordinal);
        private string lastUploadErrorCode = "";
        private readonly HashSet<string> reportedBackgroundFailures = new(StringComparer.Ordinal);
        private string lastSavedBodyHash = "";
        /// <summary>
        /// Each entry pairs a world id with the write request sent for it.
        /// </summary>
        private readonly List<(string WorldId, CloudApiClient.WorldWriteRequest Request)> unconfirmedSaves = new();
        private readonly WorldNudgeBurst nudgeBurst = new();
        private readonly List<WorldObjectRef> nudgeTargets = new();
        private readonly List<WorldRect> nudgeRects = new();
        private readonly WorldSnapGuides snapGuides = new();
        /// <summary>
        /// Not readonly, so the whole set can be replaced; paths are compared without regard to
        /// case.
        /// </summary>
        private HashSet<string> pinnedEffectSpritePaths = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<WorldObjectRef> multiSelection = new();
        private readonly Dictionary<WorldObjectRef, WorldRect> multiManipulationStarts = new();
        private readonly List<WorldItemSettingsWindow> itemSettingsWindows = new();
        private readonly WorldAvatarLocomotion locomotion = new();
        private readonly WorldStageGround locomotionGround = new();
        private float locomotionSentTurn = float.NaN;
        private readonly HashSet<string> locomotionRemoteDriven = new(StringComparer.Ordinal);
        private readonly List<string> locomotionRemoteDone = new();
        private string lastMvCueFrom = "";
        private string lastMvRecordFrom = "";
        private readonly Dictionary<string, (bool Recording, long AtMs)> mvRecordRequested = new(StringComparer.Ordinal);
        /// <summary>
        /// Per key, holds an applied count, a failure text and the latched staging map.
        /// </summary>
        private readonly Dictionary<string, (int Applied, string Failed, LyricsStagingMap Latched)> mvStyleLatches
            = new(StringComparer.Ordinal);
        private readonly LyricsStagingFontAsker stagingFontAsker = new();
        private readonly Dictionary<string, int> pictureSwitchGenerations = new(StringComparer.Ordinal);
        /// <summary>
        /// One bitmap load task per key, with keys compared without regard to case.
        /// </summary>
        private readonly Dictionary<string, Task<Microsoft.Graphics.Canvas.CanvasBitmap>> pictureAssetLoads
            = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> slideshowNextMs = new(StringComparer.Ordinal);
        private string pictureListItemId = "";
        /// <summary>
        /// Created with a count of one and a maximum of one, so at most one caller holds the gate
        /// at a time, and it supports async waits.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim sceneSwitchCommitGate = new(1, 1);
        private readonly WorldSceneTransitionCompositor sceneTransitionCompositor = new();
        /// <summary>
        /// -1 marks that no snapshot size is known yet; CaptureWorldStatus reports null while the
        /// value is negative.
        /// </summary>
        internal int LastSnapshotBytes { get; private set; } = -1;
        private readonly HashSet<string> reportedImageFailures = new(StringComparer.OrdinalIgnoreCase);
        private readonly SemaphoreSlim worldThumbnailGate = new(1, 1);
        private string worldThumbnailSha256 = "";
        private readonly Dictionary<string, SetlistTracker> setlistTrackers = new(StringComparer.Ordinal);
        private readonly WorldSpoutInputs spoutInputs = new();
        private readonly Dictionary<string, (WorldSpoutInputStatus Status, string Hint)> spoutInputHintTexts = new(StringComparer.Ordinal);
        private readonly WorldUndoManager undoManager = new();
        /// <summary>
        /// Starts as the identity view for a landscape canvas.
        /// </summary>
        private WorldViewState viewState = WorldViewState.IdentityFor(WorldCanvasSize.Landscape);
        private WorldObjectRef ctrlClickTarget = WorldObjectRef.None;
        private readonly WorldVoiceGraphRecorder voiceRecorder = new();
        /// <summary>
        /// long.MinValue serves as the starting value before any beat is stored.
        /// </summary>
        private long metronomeLastBeat = long.MinValue;
        private string voicePlaybackItemId = "";
        private string voiceGraphPanItemId = "";
        private string vrmGrabTarget = "";
        /// <summary>
        /// Each vrm array from here to vrmGripKnown has exactly two slots, so any index used with
        /// them must be 0 or 1.
        /// </summary>
        private readonly bool[] vrmGrabHand = new bool[2];
        private readonly bool[] vrmHandKeyDown = new bool[2];
        private readonly Windows.System.VirtualKey[] vrmHandKey = new Windows.System.VirtualKey[2];
        /// <summary>
        /// Both slots start with the Open hand shape.
        /// </summary>
        private readonly WorldVrmHandShape[] vrmHandShape = { WorldVrmHandShape.Open, WorldVrmHandShape.Open };
        private readonly Vector3[] vrmHandTarget = new Vector3[2];
        private readonly Vector2[] vrmHandPoint = new Vector2[2];
        private readonly Vector2[] vrmHandLastPointer = new Vector2[2];
        private readonly bool[] vrmHandPointStarted = new bool[2];
        /// <summary>
        /// A single depth value shared by both slots, starting at 0.6.
        /// </summary>
        private float vrmHandDepth = 0.6f;
        private readonly bool[] vrmHandPalmFlipped = new bool[2];
        private readonly float[] vrmWristTwist = new float[2];
        private readonly float[] vrmWristBend = new float[2];
        private readonly float[] vrmWristSwing = new float[2];
        private readonly bool[] vrmWristTurning = new bool[2];
        private readonly Vector2[] vrmWristLastPointer = new Vector2[2];
        private readonly WorldVrmWristDragState[] vrmWristDrag = new WorldVrmWristDragState[2];
        private readonly Vector2[] vrmWristDrift = new Vector2[2];
        private readonly Vector2[] vrmReachEdge = new Vector2[2];
        private readonly Vector2[] vrmReachLastRaw = new Vector2[2];
        private readonly bool[] vrmReachOutside = new bool[2];
        private readonly long[] vrmReachAtMs = new long[2];
        private readonly Vector2[] vrmGripShown = new Vector2[2];
        private readonly Vector2[] vrmGripPointer = new Vector2[2];
        private readonly long[] vrmGripAtMs = new long[2];
        private readonly long[] vrmGripSinceMs = new long[2];
        private readonly WorldVrmGrip[] vrmGripKind = new WorldVrmGrip[2];
        private readonly bool[] vrmGripKnown = new bool[2];
        private readonly WorldVrmShare vrmShare = new();
        private string selfVrmProgressText = "";
        private string selfVrmLoadingPath = "";
        /// <summary>
        /// Both pointer coordinates start at int.MinValue as an initial marker value.
        /// </summary>
        private int vrmPointerX = int.MinValue;
        private int vrmPointerY = int.MinValue;
        /// <summary>
        /// A field initializer runs on the thread that constructs the window, so this captures that
        /// thread's dispatcher queue; GetForCurrentThread returns null on a thread without one.
        /// </summary>
        private readonly Microsoft.UI.Dispatching.DispatcherQueue uiQueue =
            Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();

        private WorldSceneModel scene = new();
        private readonly WorldSceneRenderer renderer = new();
        private readonly WorldScenePostProcessRenderer postProcessRenderer = new();
        private readonly WorldAssetCache assets = new();
        private readonly CancellationTokenSource lifetime = new();
        private readonly Dictionary<string, int> avatarLoadGenerations = new(StringComparer.Ordinal);
        private readonly List<WorldEmoteState> emotes = new();
        private readonly List<WorldItemBurstParticleState> itemBurstParticles = new();
        private readonly Dictionary<string, EmoteKind> pinnedEmotes = new(StringComparer.Ordinal);
        private readonly List<WorldVoiceEffectState> voiceEffects = new();
        private readonly Dictionary<string, long> lastVoiceEffectMs = new(StringComparer.Ordinal);
        /// <summary>
        /// Starts as Unknown until a result is stored.
        /// </summary>
        private SongMoodResult songMood = SongMoodResult.Unknown;
        private string songAnalysisSourceUserId = "";
        private readonly Dictionary<string, long> lastBreakoutStateSentMs = new(StringComparer.Ordinal);
        private readonly Dictionary<string, long> lastPongStateSentMs = new(StringComparer.Ordinal);
        private string activePaddleItemId = "";
        private string activePongItemId = "";
        private string activeCheersItemId = "";
        private string hoveredStatusItemId = "";
        private string hoveredGameItemId = "";
        private string hoveredGameButtonItemId = "";
        private readonly Dictionary<string, Button> gameStartButtons = new(StringComparer.Ordinal);
        /// <summary>
        /// Starts as an empty array, not null, so it can be enumerated before any catalog is
        /// stored.
        /// </summary>
        private CloudApiClient.WorldBackgroundInfo[] backgroundCatalog = Array.Empty<CloudApiClient.WorldBackgroundInfo>();
        private WorldObjectRef selection = WorldObjectRef.None;
        private WorldObjectRef previewSelection = WorldObjectRef.None;
        private WorldObjectRef activeObject = WorldObjectRef.None;
        private readonly WorldDragCoordinateFilter dragCoordinateFilter = new();
        private WorldObjectRef pendingItemSettingsTarget = WorldObjectRef.None;

        private string worldId = "";
        /// <summary>
        /// Default name for a world; the constructor's title uses the same text.
        /// </summary>
        private string worldName = "新しいワールド";
        private string worldOwnerId = "";
        private string worldOwnerName = "";
        private string activationProof = "";
        private string cloudStatus = "";
        private readonly object cloudSaveDebounceLock = new();
        /// <summary>
        /// Starts as an already completed task, so awaiting it before any save has run returns at
        /// once.
        /// </summary>
        private Task cloudSaveTask = Task.CompletedTask;
        private string lastSaveFailureMessage = "";
        private string lastDirtyBy = "";
        private string spoutStatus = "";
        private string picturePanItemId = "";
        /// <summary>
        /// Written for every current avatar on each UpdateMembers call and passed to
        /// WorldAvatarPlacement.ResolveNewAvatar when a user joins.
        /// </summary>
        private readonly Dictionary<string, WorldRect> lastAvatarRects = new(StringComparer.Ordinal);
        /// <summary>
        /// Filled by RememberDecidedAvatarRect only when this client is not the local controller.
        /// </summary>
        private readonly Dictionary<string, WorldRect> decidedAvatarRects = new(StringComparer.Ordinal);
        /// <summary>
        /// Tick time of the last figure retry per user, read and written by
        /// ShouldRetryMissingFigure.
        /// </summary>
        private readonly Dictionary<string, long> missingFigureRetryTicks = new(StringComparer.Ordinal);
        private readonly HashSet<string> declinedFonts = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (int Realized, WorldSongMood Mood, WorldMvLyricsFamily Family)> autoFontKeys = new(StringComparer.Ordinal);
        private readonly HashSet<string> legacyCanvasPeersNotified = new(StringComparer.Ordinal);
        private readonly HashSet<string> youTubeFallingIds = new(StringComparer.Ordinal);
        private readonly List<WorldYouTubeRain.FallingSpan> youTubeFallingSpans = new();
        private readonly List<WorldYouTubeCommentItemState> youTubeLanded = new();
        private readonly Random youTubeRandom = new();

        /// <summary>
        /// Order matters: vrm settings load before InitializeComponent, and the saved meter,
        /// nameplate and avatar settings are written to scene.Settings only after it.
        /// ResetUndoHistory runs last, after all of them. Spout output starts only when enabled in
        /// settings and the window is not opened hidden.
        /// </summary>
        public LSSS_World(bool startHidden = false)
        {
            RenderDiagnostics.Record(startHidden ? "world-open-hidden" : "world-open", "");
            hiddenForOwner = startHidden;
            WorldVrmMotionHub.Blocked = false;
            ConfigureYouTubeLiveGate();
            LoadVrmSettings();
            InitializeComponent();
            // On load, records whether the canvas accepts drops, is enabled and takes hit tests,
            // for drag and drop diagnostics.
            SceneCanvas.Loaded += (_, _) =>
                DragDropDiagnostics.Record($"target area=world loaded allowDrop={SceneCanvas.AllowDrop} " +
                    $"enabled={SceneCanvas.IsEnabled} hitTest={SceneCanvas.IsHitTestVisible}");
            worldDiskCacheLease = WorldCloudAssetStore.BeginOpenWorldCacheLease();
            // Each client setting string goes through a WorldSettingsRules parser before it is
            // stored in the scene settings.
            scene.Settings.MicLevelMeterPosition = WorldSettingsRules.ParseMicLevelMeterPosition(
                AppSetting.Instance.worldClientSetting.micLevelMeterPosition, false);
            scene.Settings.NameplateMode = WorldSettingsRules.ParseNameplateMode(
                AppSetting.Instance.worldClientSetting.nameplateMode);
            scene.Settings.NameplateAnchor = WorldSettingsRules.ParseNameplateAnchor(
                AppSetting.Instance.worldClientSetting.nameplateAnchor);
            scene.Settings.ShowAvatars = AppSetting.Instance.worldClientSetting.avatarsVisible;
            ApplyStatusOverlayVisibility();
            Title = "SyncueSong ワールド - 新しいワールド";
            CreateMenuBar();
            ResizeWindow();
            WindowGroup.Register(this);
            WindowEventHooks.AddClosed(this, LSSS_World_Closed);
            AttachOwnerCloseGuard();
            WorldItemAssets.Changed += OnWorldAssetsChanged;
            AttachSpoutInputs();
            AttachBrowsers();
            LyricsStagingState.Changed += OnLyricsStagingChanged;
            SubscribeCurrentTopicClipboardMonitor();
            WorldGameSounds.LoadSetting(AppSetting.Instance.worldClientSetting.soundMuted,
                AppSetting.Instance.worldClientSetting.soundVolume);
            WorldGameSounds.Enable();
            StartFrameTimer();
            // A window opened hidden never starts Spout output here, even when the setting is on.
            if (AppSetting.Instance.worldClientSetting.spoutOutputEnabled && !startHidden)
                StartSpoutOutput();
            ResetUndoHistory();
        }

        /// <summary>
        /// Fire-and-forget: InitializeCloudAsync runs with true as its first argument and the
        /// caller's adopt flag, and the label names it in the task's error handling.
        /// </summary>
        internal void StartCloudInitialization(bool adopt)
        {
            TaskExtensions.Forget(InitializeCloudAsync(true, adopt), "LSSS_World.InitializeCloud");
        }

        /// <summary>
        /// Without an avatar, the source width and height passed on are both 0.
        /// </summary>
        private WorldRect InitialAvatarRect(int index, WorldAvatarState? avatar = null)
        {
            return WorldAvatarPlacement.InitialRect(index, scene.Settings.AvatarInitialHeight, StageCanvas,
                avatar?.SourceWidth ?? 0, avatar?.SourceHeight ?? 0);
        }

        /// <summary>
        /// Returns true at most once per MissingFigureRetryIntervalMs for each user, and records
        /// the attempt time when it does, so calling it changes state. For example, with a last try
        /// at 10,000 ms, a call at 10,000 + MissingFigureRetryIntervalMs - 1 returns false, and a
        /// call a millisecond later returns true.
        /// </summary>
        private bool ShouldRetryMissingFigure(WorldAvatarState avatar)
        {
            // Avatars with the default figure kind or an unacceptable figure URL are rejected
            // without recording a retry time.
            if (avatar.FigureKind == default || !CloudFigureStore.IsAcceptableFigureUrl(avatar.FigureUrl, avatar.UserId))
                return false;
            var nowMs = Environment.TickCount64;
            if (missingFigureRetryTicks.TryGetValue(avatar.UserId, out var lastTryMs)
                && nowMs - lastTryMs < MissingFigureRetryIntervalMs)
                return false;
            missingFigureRetryTicks[avatar.UserId] = nowMs;
            return true;
        }

        /// <summary>
        /// Reconciles scene.Avatars with the given list in one pass. New users are placed and start
        /// loading, known users get their fields refreshed, and users absent from the list lose
        /// their avatar, cursor and selection. Only the avatars added in this call are submitted as
        /// placements.
        /// </summary>
        internal void UpdateMembers(IReadOnlyList<AvatarMemberDesc> currentMembers)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var added = new List<WorldAvatarState>();
            // Placement is decided locally when this client is the controller, or when there is no
            // active session at all.
            var decidesLocally = WorldController.Instance.IsLocalController || !WorldController.Instance.HasActiveSession;
            for (var index = 0; index < currentMembers.Count; index++)
            {
                var member = currentMembers[index];
                // Blank user ids are skipped entirely, so they are not added to seen and never
                // create an avatar.
                if (string.IsNullOrWhiteSpace(member.UserId)) continue;
                seen.Add(member.UserId);
                // A user id repeated in the list finds the avatar created on its first occurrence
                // and takes the update branch.
                var existing = scene.Avatars.Find(x => string.Equals(x.UserId, member.UserId, StringComparison.Ordinal));
                if (existing == null)
                {
                    // The occupied rects are taken from scene.Avatars at this moment, which
                    // already holds avatars added earlier in this loop, so newcomers in one batch
                    // see each other's rects.
                    var rect = WorldAvatarPlacement.ResolveNewAvatar(member.UserId, index,
                        scene.Settings.AvatarInitialHeight, decidedAvatarRects, lastAvatarRects,
                        scene.Avatars.Select(x => new WorldRect(x.X, x.Y, x.Width, x.Height)).ToArray(),
                        decidesLocally, StageCanvas);
                    existing = new WorldAvatarState
                    {
                        UserId = member.UserId,
                        Name = member.Name,
                        ConnName = member.ConnName,
                        IsSelf = member.IsSelf,
                        FigureUrl = member.FigureUrl,
                        IconUrl = member.IconUrl,
                        X = rect.X,
                        Y = rect.Y,
                        Width = rect.Width,
                        Height = rect.Height,
                        PlacedAtMs = Environment.TickCount64,
                    };
                    scene.Avatars.Add(existing);
                    added.Add(existing);
                    BeginLoadAvatar(existing);
                    // Saved motion amounts are applied only to the new avatar marked as self.
                    if (existing.IsSelf)
                        ApplySavedOwnMotionAmounts(existing);
                }
                else
                {
                    // Compared before the fields are overwritten below; afterwards the change
                    // could not be detected.
                    var figureChanged = existing.FigureUrl != member.FigureUrl || existing.IconUrl != member.IconUrl;
                    existing.Name = member.Name;
                    existing.ConnName = member.ConnName;
                    existing.IsSelf = member.IsSelf;
                    existing.FigureUrl = member.FigureUrl;
                    existing.IconUrl = member.IconUrl;
                    // Short-circuiting means ShouldRetryMissingFigure, which records a retry time,
                    // runs only when neither a figure change nor a missing asset key has already
                    // caused a reload.
                    if (figureChanged || string.IsNullOrEmpty(existing.AssetKey) || ShouldRetryMissingFigure(existing))
                        BeginLoadAvatar(existing);
                }
            }
            // Runs before departed users are removed, so their last rect stays in lastAvatarRects
            // after their avatar is gone.
            foreach (var avatar in scene.Avatars)
                lastAvatarRects[avatar.UserId] = new WorldRect(avatar.X, avatar.Y, avatar.Width, avatar.Height);
            scene.Avatars.RemoveAll(x => !seen.Contains(x.UserId));
            // ToArray copies the keys first, because removing entries while enumerating the
            // dictionary's key view would throw.
            foreach (var userId in scene.MouseCursors.Keys.Where(x => !seen.Contains(x)).ToArray())
                scene.MouseCursors.Remove(userId);
            if (selection.Kind == WorldObjectKind.Avatar && !seen.Contains(selection.Id))
                selection = WorldObjectRef.None;
            // Runs after removal, so placements are sent only for new avatars, with the rect
            // resolved for them above.
            foreach (var placed in added)
            {
                WorldController.Instance.SubmitAvatarPlacement(new WorldSyncOperation
                {
                    Kind = WorldSyncOperationKind.AvatarTransform,
                    TargetUserId = placed.UserId,
                    X = placed.X,
                    Y = placed.Y,
                    Width = placed.Width,
                    Height = placed.Height,
                });
            }
            RefreshAvatarPresence(Environment.TickCount64);
            RefreshSelectionOverlay();
            UpdateStatus();
            SceneCanvas?.Invalidate();
        }

        /// <summary>
        /// Ignored for blank ids and on the local controller; the rect is clamped to the stage
        /// canvas before it is stored.
        /// </summary>
        private void RememberDecidedAvatarRect(string userId, WorldRect rect)
        {
            if (string.IsNullOrWhiteSpace(userId) || WorldController.Instance.IsLocalController) return;
            decidedAvatarRects[userId] = WorldObjectGeometry.ClampAvatarToScene(rect, StageCanvas);
        }

        /// <summary>
        /// Returns false, queueing nothing, unless both source and target have an avatar in the
        /// scene. The asset load is started without waiting, so emote states can exist before their
        /// asset is ready.
        /// </summary>
        internal bool ShowEmote(string sourceKey, string targetKey, EmoteKind kind, int count, uint seed)
        {
            if (scene.Avatars.All(x => x.UserId != sourceKey) || scene.Avatars.All(x => x.UserId != targetKey))
                return false;
            TaskExtensions.Forget(EnsureEmoteAssetAsync(kind), "LSSS_World.EnsureEmoteAsset");
            // Counts are held between 1 and 16; each copy starts 55 ms after the one before, so a
            // count of 3 starts at now, now + 55 and now + 110.
            count = Math.Clamp(count, 1, 16);
            var nowMs = Environment.TickCount64;
            var isSelf = string.Equals(sourceKey, targetKey, StringComparison.Ordinal);
            for (var i = 0; i < count; i++)
            {
                // The oldest emotes are dropped first whenever the list has reached
                // MaxWorldEmotes, keeping its length at that cap.
                while (emotes.Count >= MaxWorldEmotes)
                    emotes.RemoveAt(0);
                // An emote from a user to themselves lasts 1250 ms; one aimed at another user
                // lasts 1050 ms.
                emotes.Add(new WorldEmoteState
                {
                    SourceKey = sourceKey,
                    TargetKey = targetKey,
                    Kind = kind,
                    StartMs = nowMs + i * 55L,
                    DurationMs = isSelf ? 1250 : 1050,
                    Variation = EmoteMotion.Variation(seed, i),
                    Self = isSelf,
                });
            }
            SceneCanvas.Invalidate();
            return true;
        }

        /// <summary>
        /// Keeps one pinned emote per target, so a second call for the same target replaces the
        /// first; returns false when the target has no avatar.
        /// </summary>
        internal bool ShowPinnedEmote(string targetKey, EmoteKind kind)
        {
            if (scene.Avatars.All(x => x.UserId != targetKey)) return false;
            pinnedEmotes[targetKey] = kind;
            TaskExtensions.Forget(EnsureEmoteAssetAsync(kind), "LSSS_World.EnsureEmoteAsset");
            SceneCanvas.Invalidate();
            return true;
        }

        internal void ClearPinnedEmote(string targetKey)
        {
            // Redraws only when a pinned emote was actually removed.
            if (!pinnedEmotes.Remove(targetKey)) return;
            SceneCanvas.Invalidate();
        }

        private CloudApiClient WorldApi => SessionManager.Instance.CloudApi;

        /// <summary>
        /// Builds an anonymous object of plain values for status reporting. Values with no
        /// meaningful reading become null: the time since the last dirty mark while lastDirtyAtMs
        /// is 0, the snapshot size while it is negative, and mic flags where no levels exist.
        /// </summary>
        internal object CaptureWorldStatus()
        {
            return new
            {
                worldId,
                worldName,
                isRoomOwner = WorldController.Instance.IsLocalRoomOwner,
                isController = WorldController.Instance.IsLocalController,
                hasActiveSession = WorldController.Instance.HasActiveSession,
                isBroadcastMode,
                cloudRevision,
                cloudDirty,
                cloudSaving,
                cloudSaveAgain,
                cloudStatus,
                cloudSaveBlockReason = CloudSaveBlockReason(),
                lastDirtyBy,
                lastDirtyAgoMs = lastDirtyAtMs != 0L ? Environment.TickCount64 - lastDirtyAtMs : (long?)null,
                dirtyCount,
                imageCount = scene.Images.Count,
                itemCount = scene.Items.Count,
                avatarCount = scene.Avatars.Count,
                avatars = scene.Avatars.Select(x =>
                {
                    // An avatar marked as self gets no connection lookup, so its mic levels and
                    // flags come out null.
                    var connection = x.IsSelf ? null : SessionManager.Instance.Client?.GetConnectionByName(x.ConnName);
                    var micLevels = connection?.RemoteMicLevels;
                    return new
                    {
                        userId = x.UserId,
                        name = x.Name,
                        inWorld = x.IsInWorld,
                        shown = scene.IsAvatarShown(x),
                        groove = WorldAvatarGrooveRules.StorageName(x.Groove),
                        voiceReaction = WorldAvatarVoiceReactionRules.StorageName(x.VoiceReaction),
                        grooveAmount = x.GrooveAmount,
                        voiceReactionAmount = x.VoiceReactionAmount,
                        micLevelFlags = micLevels == null || micLevels.Count <= 0
                            ? (int?)null
                            : (int)connection!.RemoteMicLevelFlags,
                    };
                }).ToArray(),
                display = new
                {
                    showAvatars = scene.Settings.ShowAvatars,
                    statusOverlays = AppSetting.Instance.worldClientSetting.statusOverlaysVisible,
                    clientAreaOnly,
                },
                sound = new
                {
                    muted = WorldGameSounds.IsMuted,
                    volume = WorldGameSounds.VolumePercent,
                },
                lastSnapshotBytes = LastSnapshotBytes >= 0 ? LastSnapshotBytes : (int?)null,
                syncRevision = WorldController.Instance.SyncRevision,
                closed,
                playback = CapturePlaybackStatus(),
                mvStaging = CaptureMvStagingStatus(),
                mvLyrics = CaptureMvLyricsStatus(),
                setlist = CaptureSetlistStatus(),
            };
        }
    }
}
