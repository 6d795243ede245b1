/*
 * Part of the room page that builds the audio capture send pipeline and wires the user's own mic,
 * pan and reverb controls. It turns the user's monitor and broadcast fader and mute actions into
 * mixer stream gains and saved settings. Level meters read either the native engine's mic output
 * levels or the managed mixers' local stream, whichever path is active. Output master sliders and
 * toggles store volumes and mutes, and navigation restores the title and settings under the shared
 * isInitializingUi flag. That flag lets handlers apply values without saving them again during a
 * restore.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using Windows.Networking;
using Windows.System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;

namespace PribeZa
{
    public sealed partial class LSSS_Room : Page
    {
        private readonly SessionManager session = SessionManager.Instance;
        private readonly AppSetting appSetting = AppSetting.Instance;
        private readonly AsioManager asioManager = AsioManager.Instance;
        private string appAudioLastReason = "\0";
        private string appAudioLastDest = "\0";
        private string lastRemoteDiagnosticsMode = "";
        public ObservableCollection<RoomMemberViewModel> Members { get; } = new();
        public ObservableCollection<RemoteDiagnosisFindingViewModel> RemoteDiagnosisFindings { get; } = new();
        private readonly ConcurrentQueue<byte[]> captureSendBufferPool = new();
        private readonly AudioSendPacketizer capturePacketizer = new();
        private readonly ArrayBufferWriter<byte> captureSerializeBuffer = new ArrayBufferWriter<byte>(512);
        /// <summary>
        /// Fixed 173-byte buffer, allocated once with the page and reused rather than allocated per
        /// motion update.
        /// </summary>
        private readonly byte[] avatarMotionBuffer = new byte[173];
        private string bgmTitleShown = "";
        /// <summary>
        /// Both parts start as NaN, which compares unequal to any measured width or height, so the
        /// first real layout size always counts as new.
        /// </summary>
        private (double W, double H) bgmTitleLayoutKey = (double.NaN, double.NaN);
        private readonly BroadcastSyncNoticeWatch broadcastSyncNoticeWatch = new();
        private readonly BufferAutoNoticeWatch bufferAutoNoticeWatch = new();
        private double bufferAutoNoticeTestEstimateMs = double.NaN;
        private int lastTestInstanceCount = -1;
        private TestInstanceBlock lastTestInstanceBlock = (TestInstanceBlock)(-1);
        private string lastDiagBadgeSignature = "";
        private string diagReplyNoticeMessage = "";
        private readonly Dictionary<RoomMemberViewModel, WeakReference<FrameworkElement>> emoteAvatarVisuals = new();
        private readonly List<RoomEmoteVisual> roomEmotes = new();
        /// <summary>
        /// Keys in these emote maps are compared ordinally, by exact characters with no culture
        /// rules.
        /// </summary>
        private readonly Dictionary<string, EmoteKind> pinnedEmotes = new(StringComparer.Ordinal);
        private readonly Dictionary<string, RoomPinnedEmoteVisual> roomPinnedEmotes = new(StringComparer.Ordinal);
        private readonly Dictionary<PendingEmoteKey, int> pendingEmotes = new();
        private readonly Dictionary<string, RecentEmoteEvents> recentEmoteEvents = new(StringComparer.Ordinal);
        /// <summary>
        /// Seeded from the tick count; the unchecked cast wraps a negative tick count into the uint
        /// range instead of failing.
        /// </summary>
        private uint nextEmoteEventId = unchecked((uint)Environment.TickCount);
        private long linkBannerEvalVersion = -1;
        private long linkBannerEvalSecond = -1;
        private readonly PeerNoticeBoard peerNotices = new();
        private string peerNoticeKey = "";
        private int lastMemberColumns = 1;
        private string badgeLayoutTest = "off";
        private int lastMonitorSyncWarningMs = -1;
        private readonly byte[] micLevelPayload = new byte[2];
        private byte lastSentMicLevelByte = 0xFF;
        private byte lastSentMicLevelFlags = 0xFF;
        private readonly Dictionary<string, PeerBufferSenderState> peerBufferSenders = new(StringComparer.Ordinal);
        /// <summary>
        /// Random.Shared.Next excludes its upper bound, so the first request id is 1 to 59999 and
        /// always fits in a ushort.
        /// </summary>
        private ushort nextPeerBufferRequestId = (ushort)Random.Shared.Next(1, 60000);
        private readonly Dictionary<string, PeerBufferReceivedState> peerBufferReceived = new(StringComparer.Ordinal);
        private readonly HashSet<string> peerBufferSessionAutoAccept = new(StringComparer.Ordinal);
        private readonly Queue<string> peerBufferTipQueue = new();
        private readonly ReceiveGapWatch receiveGapWatch = new();
        private long lastRecordElapsedSec = -1;
        private long lastRecordBlinkSec = -1;
        private readonly CaptureShortDialogRetry captureShortRetry = new();
        private string lastRtmpStatusText = "";
        private int lastRtmpStatusTone = -1;
        private int lastRtmpButtonOn = -1;
        private readonly NetTrafficRate selfSendRate = new();
        private readonly NetTrafficRate selfReceiveRate = new();
        private string lastMonitorFaderTooltip = "";
        private string lastBroadcastFaderTooltip = "";
        private long uiThreadAllocSampleStartBytes = -1;
        private int lastStorageWarningKey = -1;
        private readonly SyncAlignment syncAlignment = new();
        private readonly MonitorAlignLatch monitorAlignLatch = new();
        private readonly List<KeyValuePair<string, AudioStream>> syncQuietStreamsScratch = new();
        private int lastMonitorLeadShownMs = int.MinValue;
        private int lastMonitorLeadRawShownMs = int.MinValue;
        private string lastPeerDelayCorrectionSignature = "";
        private readonly Dictionary<string, int> syncWasapiPeerExtraDelays = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> syncWasapiPeerManualDelays = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> syncWasapiPeerArrivalMics = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> syncAsioPeerExtraDelays = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> syncWasapiFollowLags = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> syncAsioFollowLags = new(StringComparer.Ordinal);
        private readonly Dictionary<string, int> syncAsioFollowRingRooms = new(StringComparer.Ordinal);
        private readonly Dictionary<string, SessionManager.SyncPeerDelayInfo> syncPeerDelayInfoScratch = new(StringComparer.Ordinal);
        private readonly List<KeyValuePair<string, AudioStream>> syncWasapiDelayStreamsScratch = new();
        private readonly List<KeyValuePair<string, AudioStream>> syncAsioDelayStreamsScratch = new();
        private string lastSyncReferenceSignature = "";
        private SyncReferenceKind lastSyncSummaryKind = (SyncReferenceKind)(-1);
        private string lastSyncSummaryPeer = "";
        private string lastAutoHeldMode = "";
        private string lastAutoHeldPeer = "";
        private readonly List<string> autoBgmPlayingScratch = new();
        private readonly List<string> autoBgmConnectedScratch = new();
        private readonly AutoSyncReferenceLatch autoSyncLatch = new();
        private int lastMicStateForTelemetry = -1;
        private readonly AudioQualityWindow audioQualityWindow = new();
        private readonly BufferEstimateWindow bufferEstimateWindow = new();
        private readonly AudioStallWindow audioStallWindow = new();
        private readonly BufferAutoWindow bufferAutoWindow = new();
        /// <summary>
        /// Starts timing when the page object is constructed, because field initializers run before
        /// the constructor body.
        /// </summary>
        private readonly Stopwatch roomEnterClock = Stopwatch.StartNew();
        /// <summary>
        /// One timer per TeachingTip, keyed by the tip instance.
        /// </summary>
        private readonly Dictionary<TeachingTip, Microsoft.UI.Dispatching.DispatcherQueueTimer> copyToastTimers = new();
        private int lastInfoMembers = -1;
        private int lastInfoMax = -1;
        private long lastInfoRemainSec = -1;

        public LSSS_Room()
        {
            this.InitializeComponent();
            // Taken in the constructor so it holds the queue of the thread that created the page.
            dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            // Storing these method-group delegates once lets later uses share one instance instead
            // of creating a new delegate on each conversion.
            returnCaptureSendBufferAction = ReturnCaptureSendBuffer;
            sendCapturedAudioPacketAction = SendCapturedAudioPacket;
            // Pipeline holds up to 256 leases made by the factory and hands each to
            // ProcessCaptureSendLease; the name labels its worker thread.
            captureSendPipeline = new CaptureSendPipeline<CaptureSendLease>(
                capacity: 256,
                leaseFactory: () => new CaptureSendLease(),
                process: ProcessCaptureSendLease,
                threadName: "LSSS CaptureSendWorker");
            // A lambda rather than a copied number, so each read reports the pipeline's depth at
            // that moment.
            captureSendQueueDepthProvider = () => captureSendPipeline.QueueDepth;

            // The new volume reaches the session, the send mixer's "mic" stream and the native
            // broadcast mixer even during initialization; only saving to settings is skipped then,
            // so restoring a saved value doesn't write it back.
            MicFaderMeter.VolumeChangedByUser += (_, vol) =>
            {
                float v = (float)vol;
                session.MicVolume = v;
                var micStream = session.SendAudioMixer?.GetStream("mic");
                if (micStream != null) micStream.Volume = v;
                AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
                if (isInitializingUi) return;
                appSetting.sessionSetting.micVolume = v;
                appSetting.Save();
            };
            SelfPanBar.PanChangedByUser += (_, pan) =>
            {
                if (isInitializingUi) return;
                // Pan is clamped to -1..1 before storing, e.g. 1.3 is saved as 1.0.
                appSetting.sessionSetting.micChannelStrip.pan = (float)Math.Clamp(pan, -1.0, 1.0);
                ChannelStripSettings.CommitSelfChange();
            };
            SelfReverbBar.EnabledChangedByUser += (_, on) => ApplySelfReverbEnabled(on);
            SelfReverbBar.SendChangedByUser += (_, send) =>
            {
                if (isInitializingUi) return;
                // Send amount is clamped to 0..1, e.g. -0.2 is saved as 0.
                appSetting.sessionSetting.micReverbSendToMonitor = (float)Math.Clamp(send, 0.0, 1.0);
                ChannelStripSettings.CommitSelfChange();
            };
            // The E key toggles reverb on and off.
            SelfReverbBar.SetToggleAccelerator(VirtualKey.E);
            SelfReverbBar.LabelToolTip = "リバーブの ON / OFF (E)。送り量は保持されます。";
        }

        /// <summary>
        /// Reuses the open monitor strip window by moving it to the cursor and activating it. If
        /// that throws, the stale reference is dropped and a fresh window is built. The Closed hook
        /// clears the field, so the next call after a close creates a new window.
        /// </summary>
        internal void OpenSelfMonitorChannelStrip()
        {
            var pt = RoomMemberViewModel.GetCursorScreenPositionForHost();
            if (selfMonitorChannelStripWindow != null)
            {
                try
                {
                    selfMonitorChannelStripWindow.MoveTo(pt);
                    selfMonitorChannelStripWindow.Activate();
                    return;
                }
                catch
                {
                    selfMonitorChannelStripWindow = null;
                }
            }
            var wnd = new ChannelStripWindow("", pt, ChannelStripWindow.StripTarget.SelfMonitor);
            selfMonitorChannelStripWindow = wnd;
            WindowEventHooks.AddClosed(wnd, (_, _) => selfMonitorChannelStripWindow = null);
            wnd.Activate();
        }

        public void RefreshMicVolumeUi()
        {
            MicFaderMeter.Volume = appSetting.sessionSetting.micVolume;
        }

        /// <summary>
        /// Each control is null-checked before use. The Fx button counts as active when the strip
        /// has an active effect, or the voice changer or noise suppressor is on. The tooltip suffix
        /// picks the single matching combination of those two.
        /// </summary>
        public void RefreshSelfStripUi()
        {
            var strip = appSetting.sessionSetting.micChannelStrip;
            if (SelfEqButton != null)
            {
                var vc = appSetting.sessionSetting.micVoiceChanger.enabled;
                var ns = appSetting.sessionSetting.micNoiseSuppressor.enabled;
                SelfEqButton.Foreground = RoomMemberViewModel.EqBadgeBrush(strip.HasActiveEffect() || vc || ns);
                SelfEqButton.Content = vc ? "マイクFx🎭" : "マイクFx";
                string extra = vc && ns ? " (ノイズ除去・ボイスチェンジャー ON)"
                    : vc ? " (ボイスチェンジャー ON)"
                    : ns ? " (ノイズ除去 ON)"
                    : "";
                ToolTipService.SetToolTip(SelfEqButton, $"マイクFx — 相手に届くマイク音のエフェクト詳細設定{extra}。自分のモニターと配信・録音にも掛かります");
            }
            UpdateVoiceChangerMonoNotice();
            MicFxStrip?.RefreshFromSettings();
            if (SelfPanBar != null)
                SelfPanBar.Pan = Math.Clamp(strip.pan, -1.0, 1.0);
            if (SelfReverbBar != null)
            {
                SelfReverbBar.Send = Math.Clamp(appSetting.sessionSetting.micReverbSendToMonitor, 0.0, 1.0);
                SelfReverbBar.ReverbEnabled = strip.reverbEnabled;
            }
            selfCard?.RefreshStripState();
        }

        /// <summary>
        /// Same reuse-or-create pattern as OpenSelfMonitorChannelStrip, but for the Self strip
        /// target and its own window field.
        /// </summary>
        private void SelfEqButton_Click(object sender, RoutedEventArgs e)
        {
            var pt = RoomMemberViewModel.GetCursorScreenPositionForHost();
            if (selfChannelStripWindow != null)
            {
                try
                {
                    selfChannelStripWindow.MoveTo(pt);
                    selfChannelStripWindow.Activate();
                    return;
                }
                catch
                {
                    selfChannelStripWindow = null;
                }
            }
            var wnd = new ChannelStripWindow("", pt, ChannelStripWindow.StripTarget.Self);
            selfChannelStripWindow = wnd;
            WindowEventHooks.AddClosed(wnd, (_, _) => selfChannelStripWindow = null);
            wnd.Activate();
        }

        private void ApplyMicFxStripOpen()
        {
            if (MicFxStrip == null) return;
            ApplyMicFxStripVisibility();
            // Only peers count, e.g. three members including self gives 2.
            int peerCount = Members.Count(m => !m.IsSelf);
            var mode = RoomLayoutPolicy.NormalizeMicFxStripMode(appSetting.uiSetting.micFxStripMode);
            MicFxStrip.SetOpen(RoomLayoutPolicy.ResolveMicFxStripOpen(mode, peerCount, appSetting.uiSetting.interfaceDetailLevel));
        }

        private void ApplyMicFxStripVisibility()
        {
            if (MicFxStrip == null) return;
            MicFxStrip.Visibility = appSetting.uiSetting.showMicFxStrip ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// WindowRequested opens or reuses the self strip window via SelfEqButton_Click and then,
        /// when a tag is given, scrolls it to that section. A null tag just opens the window.
        /// </summary>
        private void InitializeMicFxStrip()
        {
            MicFxStrip.WindowRequested += tag =>
            {
                SelfEqButton_Click(this, new RoutedEventArgs());
                if (tag != null)
                    selfChannelStripWindow?.ShowSection(tag);
            };
            MicFxStrip.OpenChangedByUser += open =>
            {
                // A user toggle saves mode 1 when opened and 2 when closed. ApplyMicFxStripOpen
                // then resolves the stored mode through RoomLayoutPolicy.
                appSetting.uiSetting.micFxStripMode = open ? 1 : 2;
                appSetting.Save();
            };
            ApplyMicFxStripOpen();
        }

        /// <summary>
        /// Sets the managed "local" playback stream and pushes the same gain to the native monitor
        /// path.
        /// </summary>
        private void ApplySelfMonitorVolumeToStreams(float v)
        {
            var localStream = session.PlaybackAudioMixer?.GetStream("local");
            if (localStream != null) localStream.Volume = v;
            AsioManager.TryPushNativeMonitorGain();
        }

        private void ApplySelfBroadcastVolumeToStream(float v)
        {
            // The stream is created via EnsureLocalStream when the broadcast mixer lacks one. Its
            // gain combines mic volume, broadcast volume and the mute flag, and the native mixer
            // is refreshed afterward.
            var localStream = session.BroadcastMixer?.GetStream("local")
                ?? session.BroadcastMixer?.EnsureLocalStream("local");
            if (localStream != null)
                localStream.Volume = SelfOutputRouting.BroadcastGain(session.MicVolume, v, appSetting.sessionSetting.selfMonitorMuted);
            AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
        }

        /// <summary>
        /// The value is clamped to 0..MaxFaderLinear and the glyph updates even during
        /// initialization. When monitor and broadcast share one volume, the broadcast volume
        /// follows. A muted or zero volume sends 0 to the streams while keeping the stored volume,
        /// e.g. 0.8 while muted saves 0.8 but plays 0, so unmuting restores 0.8.
        /// </summary>
        internal void ApplySelfMonitorVolumeFromCard(double linearValue)
        {
            float volume = (float)Math.Clamp(linearValue, 0.0, MeterMath.MaxFaderLinear);
            bool audible = volume > 0f && !appSetting.sessionSetting.selfMonitorMuted;
            UpdateSelfMonitorGlyph(volume);
            if (isInitializingUi) return;
            appSetting.sessionSetting.selfMonitorVolume = volume;
            if (!appSetting.sessionSetting.separateMonitorBroadcastMemberVolume)
            {
                appSetting.sessionSetting.selfBroadcastVolume = volume;
                appSetting.sessionSetting.selfBroadcastVolumeInitialized = true;
                ApplySelfBroadcastVolumeToStream(volume);
            }
            appSetting.sessionSetting.isLocalPlayback = audible;
            ApplySelfMonitorVolumeToStreams(audible ? volume : 0f);
            appSetting.Save();
        }

        internal void ToggleSelfMonitorMuteFromCard()
        {
            SetSelfOutputMutedFromCard(!appSetting.sessionSetting.selfMonitorMuted);
        }

        /// <summary>
        /// Recomputes monitor playback from the stored volume and reapplies broadcast gain, since
        /// BroadcastGain also takes the mute flag. Unlike the fader path, it does not check
        /// isInitializingUi.
        /// </summary>
        internal void SetSelfOutputMutedFromCard(bool muted)
        {
            var s = appSetting.sessionSetting;
            s.selfMonitorMuted = muted;
            float volume = (float)Math.Clamp(s.selfMonitorVolume, 0.0, MeterMath.MaxFaderLinear);
            s.isLocalPlayback = volume > 0f && !s.selfMonitorMuted;
            ApplySelfMonitorVolumeToStreams(s.isLocalPlayback ? volume : 0f);
            ApplySelfBroadcastVolumeToStream(s.selfBroadcastVolume);
            UpdateSelfMonitorGlyph(volume);
            appSetting.Save();
        }

        private void UpdateSelfMonitorGlyph(float linearVolume)
        {
            if (selfCard == null) return;
            bool audible = RoomScreenPolicy.SelfMonitorAudible(linearVolume, appSetting.sessionSetting.selfMonitorMuted);
            selfCard.SelfMonitorGlyph = audible ? "\uE7F6" : "\uE74F";
            // IsMuted is assigned only when it differs, so an unchanged state raises no redundant
            // update.
            if (selfCard.IsMuted != !audible)
                selfCard.IsMuted = !audible;
        }

        /// <summary>
        /// When the native core runs, the level is mic output times monitor volume while the
        /// monitor gate is on, else 0. Otherwise it comes from the managed "local" stream. The
        /// result is clamped to 0..1, e.g. 1.35 becomes 1.
        /// </summary>
        internal float GetSelfMonitorLevel()
        {
            var asio = AsioManager.InstanceOrNull;
            float level;
            if (asio != null && asio.IsNativeCoreActive)
            {
                var s = appSetting.sessionSetting;
                level = SelfMonitorGate.IsOn(s) ? session.MicOutputLevel * s.selfMonitorVolume : 0f;
            }
            else
            {
                level = session.PlaybackAudioMixer?.GetStream("local")?.Level ?? 0f;
            }
            return level < 0f ? 0f : level > 1f ? 1f : level;
        }

        /// <summary>
        /// Returns false with zero levels when there is no mixer or it has fewer than two channels.
        /// The native path also needs stereo mic input and returns true with zeros while the gate
        /// is off. The managed path needs a stereo source or a mono stream panned off center.
        /// </summary>
        internal bool GetSelfMonitorStereoLevel(out float left, out float right)
        {
            left = right = 0f;
            var mixer = session.PlaybackAudioMixer;
            if (mixer == null || mixer.Channels < 2) return false;
            var asio = AsioManager.InstanceOrNull;
            if (asio != null && asio.IsNativeCoreActive)
            {
                if (!session.MicInputIsStereo) return false;
                var s = appSetting.sessionSetting;
                if (SelfMonitorGate.IsOn(s))
                {
                    float volume = s.selfMonitorVolume;
                    left = session.MicOutputLevelL * volume;
                    right = session.MicOutputLevelR * volume;
                }
            }
            else
            {
                var localStream = mixer.GetStream("local");
                if (localStream == null || (localStream.SourceChannels < 2 && !localStream.IsPanOffCenter)) return false;
                left = localStream.LevelL;
                right = localStream.LevelR;
            }
            left = Math.Clamp(left, 0f, 1f);
            right = Math.Clamp(right, 0f, 1f);
            return true;
        }

        /// <summary>
        /// On the native broadcast mixer, the meter is live only while broadcast runs and mic
        /// latency measurement isn't suppressing self monitoring. It passes 1 as the mic volume, so
        /// only broadcast volume and mute scale the mic output level.
        /// </summary>
        internal float GetSelfBroadcastLevel()
        {
            float level;
            if (AudioEngine.Instance.UsingNativeBroadcastMixer)
            {
                var s = appSetting.sessionSetting;
                bool running = AudioEngine.Instance.IsBroadcastRunning && !MicLatencyMeasurement.SuppressSelfMonitor;
                float gain = SelfOutputRouting.BroadcastGain(1f, s.selfBroadcastVolume, s.selfMonitorMuted);
                level = running ? session.MicOutputLevel * gain : 0f;
            }
            else
            {
                level = session.BroadcastMixer?.GetStream("local")?.Level ?? 0f;
            }
            return level < 0f ? 0f : level > 1f ? 1f : level;
        }

        internal void ShowMicOffsetFlyoutAt(FrameworkElement target)
        {
            try
            {
                // A null target falls back to SelfMicOffsetButton, and any exception from showing
                // is swallowed so it never leaves this method.
                MicOffsetEditFlyout.ShowAt(target ?? SelfMicOffsetButton);
            }
            catch (Exception)
            {
            }
        }

        private void AsioOutputSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // ValueChanged can fire during InitializeComponent before later named elements are
            // assigned, hence the null check on the text block.
            if (AsioOutputVolumeText == null) return;
            HandleOutputSliderChanged(AudioRoleId.Monitor, AsioOutputVolumeText, e.NewValue);
        }

        private void WasapiOutputSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (WasapiOutputVolumeText == null) return;
            HandleOutputSliderChanged(AudioRoleId.Broadcast, WasapiOutputVolumeText, e.NewValue);
        }

        private void AsioOutputSlider_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            // Double-tap resets the slider to the position for 0 dB.
            AsioOutputSlider.Value = MeterMath.DbToFaderPosition(0.0);
            e.Handled = true;
        }

        private void WasapiOutputSlider_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            WasapiOutputSlider.Value = MeterMath.DbToFaderPosition(0.0);
            e.Handled = true;
        }

        /// <summary>
        /// Properties are written only when they differ from the settings-derived value. After that
        /// it refreshes the send label and greys out output cards.
        /// </summary>
        private void UpdateOutputToggleState()
        {
            bool monitorOn = !appSetting.outputSetting.asioMasterMuted;
            if (MonitorOutputToggle.IsChecked != monitorOn)
                MonitorOutputToggle.IsChecked = monitorOn;

            bool broadcastMuted = appSetting.outputSetting.wasapiMasterMuted;
            bool broadcastChecked = BroadcastOutputPolicy.ToggleChecked(broadcastMuted);
            if (WasapiButton.IsChecked != broadcastChecked)
                WasapiButton.IsChecked = broadcastChecked;
            string broadcastLabel = BroadcastOutputPolicy.ToggleLabel(broadcastMuted);
            if (WasapiButtonLabel.Text != broadcastLabel)
                WasapiButtonLabel.Text = broadcastLabel;

            bool sendOn = appSetting.sessionSetting.isSendVoice;
            if (SendToggle.IsChecked != sendOn)
                SendToggle.IsChecked = sendOn;
            UpdateSendToggleLabel();
            UpdateOutputCardEnabled();
        }

        private void UpdateOutputCardEnabled()
        {
            // The monitor card stays active only while the monitor is unmuted and its backend is
            // Running. The broadcast card also depends on broadcast being enabled and running.
            SetOutputControlEnabled(MonitorOutputContent,
                RoomScreenPolicy.MonitorCardActive(appSetting.outputSetting.asioMasterMuted, AudioEngine.Instance.MonitorState == AudioBackendState.Running));
            SetOutputControlEnabled(BroadcastOutputContent,
                BroadcastOutputPolicy.BodyActive(appSetting.wasapiSetting.enabled, AudioEngine.Instance.IsBroadcastRunning, appSetting.outputSetting.wasapiMasterMuted));
        }

        private void MonitorOutputToggle_Click(object sender, RoutedEventArgs e)
        {
            // Checked means unmuted, and a null IsChecked counts as muted.
            appSetting.outputSetting.asioMasterMuted = MonitorOutputToggle.IsChecked != true;
            UpdateOutputToggleState();
            appSetting.Save();
        }

        /// <summary>
        /// The dB text is updated even during initialization, so restored positions show their
        /// values. Only the stored volume and save are skipped then. Broadcast changes also refresh
        /// the native broadcast mixer, while monitor changes only update the setting here.
        /// </summary>
        private void HandleOutputSliderChanged(AudioRoleId source, TextBlock valueText, double sliderPosition)
        {
            valueText.Text = MeterMath.FormatDb(MeterMath.FaderPositionToDb(sliderPosition));
            if (isInitializingUi) return;
            float linear = (float)MeterMath.FaderPositionToLinear(sliderPosition);
            if (source == AudioRoleId.Broadcast)
            {
                appSetting.outputSetting.wasapiMasterVolume = linear;
                AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
            }
            else
            {
                appSetting.outputSetting.asioMasterVolume = linear;
            }
            AppSetting.RequestSave();
        }

        private static void SetOutputSliderFromVolume(Slider slider, TextBlock valueText, float linear)
        {
            // Position is capped at OutputMasterMaxPosition, and the text is built from the capped
            // position so the label matches the slider.
            double position = Math.Min(MeterMath.LinearToFaderPosition(linear), OutputMasterMaxPosition);
            slider.Value = position;
            valueText.Text = MeterMath.FormatDb(MeterMath.FaderPositionToDb(position));
        }

        private static void SetOutputControlEnabled(ContentControl content, bool enabled)
        {
            content.IsEnabled = enabled;
            // Disabled cards are dimmed to 45% opacity besides being disabled.
            content.Opacity = enabled ? 1.0 : 0.45;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            RestoreExperienceView();
            ResumeEmotes();
            if (session.CloudRoom.IsActive)
            {
                RefreshCloudRoomHeader();
            }
            else
            {
                string roomName = appSetting.userSetting.roomName;
                // The private marker is the first ASCII or full-width question mark. For "Jam?abc"
                // the title is "Jam" and the lock icon shows; with no mark the whole name is used.
                int markIndex = roomName.IndexOfAny(new[] { '?', '？' });
                bool isPrivate = markIndex >= 0;
                RoomTitleText.Text = isPrivate ? roomName.Substring(0, markIndex) : roomName;
                EnsureSelfCard().Name = appSetting.userSetting.userName;
                PrivateRoomLockIcon.Visibility = isPrivate ? Visibility.Visible : Visibility.Collapsed;
            }
            // Set before RestoreUiFromSettings so handlers fired by restored values skip saving.
            // It is cleared here only if the page is already loaded, otherwise it stays set after
            // this method.
            isInitializingUi = true;
            RestoreUiFromSettings();
            if (IsLoaded)
                isInitializingUi = false;
            UpdateMicOffsetDisplay();
            SetupRoomCallbacks();
            // The apply handler is attached only when a settings page instance already exists.
            var settingPage = LSSS_Setting.Instance;
            if (settingPage != null)
                settingPage.OnApplied = BuildSettingApplyHandler();
        }
    }
}
