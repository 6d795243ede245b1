/*
 * Builds and tears down the room page's wiring: event hooks, timers, audio start-up, the leave
 * sequence, and the mic mute, offset and send controls. SetupRoomCallbacks registers client,
 * cloud-room, audio-engine, overlay and world callbacks, and resets per-room flags. It defers
 * control-dependent work to the Loaded event, where settings are restored and audio is started;
 * OnNavigatedFrom removes most of that wiring again. Role state and warning events are posted to
 * the dispatcher, and a shared flag lets only one role notice dialog show at a time. The
 * isInitializingUi flag stops handlers from writing settings back while controls are loaded from
 * them, and roomTeardownStarted makes a repeated leave skip the server notification.
 */
using NAudio.Wave;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI.Popups;
using PribeZa;

namespace PribeZa
{
    public sealed partial class LSSS_Room : Page, Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        /// <summary>
        /// Drops the OnApplied callback on the settings singleton so it no longer reaches this
        /// page; does nothing when no instance exists.
        /// </summary>
        private static void DetachSettingApplyHandler()
        {
            var setting = LSSS_Setting.Instance;
            if (setting != null)
            {
                setting.OnApplied = null;
            }
        }

        /// <summary>
        /// Pushes saved session, output and recording settings into the controls and the live
        /// session; the Loaded handler clears isInitializingUi only after this returns or throws,
        /// so handlers that check the flag do not save while it runs.
        /// </summary>
        private void RestoreUiFromSettings()
        {
            MemberIndividualFxToggle.IsChecked = appSetting.sessionSetting.memberIndividualFxEnabled;
            SeparateMemberVolumeToggle.IsChecked = appSetting.sessionSetting.separateMonitorBroadcastMemberVolume;
            foreach (var member in Members)
            {
                member.RefreshMemberCardModes();
            }

            SendToggle.IsChecked = appSetting.sessionSetting.isSendVoice;
            UpdateSendToggleLabel();
            UpdateSendChannelsLabel();

            // Mic volume goes to three places: the fader, the session, and the send mixer's "mic"
            // stream, which is skipped when the mixer or that stream is absent.
            var micVolume = appSetting.sessionSetting.micVolume;
            MicFaderMeter.Volume = micVolume;
            session.MicVolume = micVolume;
            var micStream = session.SendAudioMixer?.GetStream("mic");
            if (micStream != null)
            {
                micStream.Volume = micVolume;
            }

            MicMuteToggle.IsChecked = appSetting.sessionSetting.micMuted;
            // persist is false because the value was just read from settings, so there is nothing
            // to save back.
            ApplyMicMuted(appSetting.sessionSetting.micMuted, persist: false);

            // ローカル再生が無効なのに自己モニター音量が残っている場合は、自己モニターをミュートする
            if (!appSetting.sessionSetting.isLocalPlayback && appSetting.sessionSetting.selfMonitorVolume > 0f)
            {
                appSetting.sessionSetting.selfMonitorMuted = true;
            }
            // The self-monitor mute may be forced just above, before the self card restores its
            // channel strip from settings.
            EnsureSelfCard().RestoreChannelStripSettings();
            UpdateSelfMonitorGlyph(appSetting.sessionSetting.selfMonitorVolume);

            // The button's checked state is derived from the muted flag through the output policy
            // instead of being assigned directly.
            WasapiButton.IsChecked = BroadcastOutputPolicy.ToggleChecked(appSetting.outputSetting.wasapiMasterMuted);
            MultiTrackMenuItem.IsChecked = appSetting.recordingSetting.multiTrack;

            MicOffsetMsBoxMain.Value = appSetting.sessionSetting.micOffsetMs;
            SetOutputSliderFromVolume(AsioOutputSlider, AsioOutputVolumeText, appSetting.outputSetting.asioMasterVolume);
            SetOutputSliderFromVolume(WasapiOutputSlider, WasapiOutputVolumeText, appSetting.outputSetting.wasapiMasterVolume);
            UpdateOutputToggleState();

            // Stored pan is clamped to -1..1 before display, so a saved 1.5 shows as 1.0.
            SelfPanBar.Pan = Math.Clamp(appSetting.sessionSetting.micChannelStrip.pan, -1.0, 1.0);
            SelfReverbBar.ReverbEnabled = appSetting.sessionSetting.micChannelStrip.reverbEnabled;
            RefreshSelfStripUi();
            RefreshOutputEffectMenu();
        }

        /// <summary>
        /// Called on room entry; it registers handlers, resets per-room flags, starts timers and
        /// workers, and leaves control-dependent setup to the Loaded handler below.
        /// </summary>
        private void SetupRoomCallbacks()
        {
            client.OnMembersUpdate = OnMembersUpdate;
            client.OnReceivePlayerBinary = OnReceivePlayerBinary;
            // On a join, this plays the chime, records the peer for notices and sends our figure
            // to the new peer only.
            client.OnReceivePlayerJoin = (conn) =>
            {
                NotifyMemberChime(conn, ChimeKind.MemberJoin);
                NotePeerJoinedForNotice(conn);
                SendFigureChangedToJoiner(conn);
            };
            // Returns early without a native core; otherwise it reapplies channel-strip settings
            // to all peers, then to the currently connected native peer keys.
            client.OnNativePeerIndexChanged = () =>
            {
                if (AsioManager.Instance.NativeCore == null)
                {
                    return;
                }
                ChannelStripSettings.ApplyAllPeers(AppSetting.Instance);
                ChannelStripSettings.ApplyToConnectedPeers(client.GetNativePeerKeys());
            };
            // On a leave, the mesh entry is removed by user name, while the lyrics manager gets
            // both id and name.
            client.OnReceivePlayerLeave = (conn) =>
            {
                session.PeerMeshStore.RemoveMember(conn.UserName);
                LyricsManager.Instance.OnSenderLeft(conn.UserId, conn.UserName);
                NotifyMemberChime(conn, ChimeKind.MemberLeave);
                NotePeerLeftForNotice(conn);
            };
            client.OnDisconnected = OnDisconnected;
            var avatarOverlay = AvatarOverlayController.Instance;
            avatarOverlay.SelfFigureBroadcaster = SendFigureChangedPackets;
            avatarOverlay.OpenAccountSettings = () => OpenSettingWindow(SettingTab.Avatar);
            AvatarLibrary.SyncAsync().Forget("LSSS_Room.AvatarLibrary.Sync");
            avatarOverlay.OpenEmotePicker = OpenAvatarEmotePicker;
            // Removing the handler before adding it keeps repeated setup from subscribing twice;
            // the same pattern is used for diagnostics, role and lyrics events below.
            avatarOverlay.EnabledChanged -= OnAvatarOverlayEnabledChanged;
            avatarOverlay.EnabledChanged += OnAvatarOverlayEnabledChanged;
            WorldController.Instance.OpenEmotePicker = OpenWorldAvatarEmotePicker;
            // Both world requests are posted to this page's dispatcher queue, so the member list
            // is built and the world opened from that queue.
            WorldController.Instance.OpenRequested = () => dispatcherQueue.TryEnqueue(() => WorldController.Instance.Open(BuildAvatarMembers()));
            WorldController.Instance.AdoptRequested = () => dispatcherQueue.TryEnqueue(() => WorldController.Instance.BeginAdoption(BuildAvatarMembers()));
            // These flags are reset so a new room starts clean; with roomTeardownStarted false,
            // the next LeaveCurrentRoom notifies the server again.
            forcedOutHandled = false;
            roomTeardownStarted = false;
            closingRoomByMe = false;
            ResetRoomLeaveTelemetry();
            ResetReceiveGapWarning();
            ResetBufferAutoNotice();
            ResetBroadcastSyncNotice();   // 部屋が変わったら全員の案内を改めて出せるようにする
            ResetPeerNotices();
            // Forced-out and left notifications are posted to the dispatcher before handling.
            session.CloudRoom.OnForcedOut = (code, message) =>
                dispatcherQueue.TryEnqueue(() => HandleForcedOut(code, message));
            session.CloudRoom.OnLeft = (code, message) =>
                dispatcherQueue.TryEnqueue(() => HandleSessionEnded(code, message));
            AttachReconnectBanner();
            Mcp.RemoteDiagnosticsAgent.Instance.Start();
            Mcp.RemoteDiagnosticsAgent.Instance.DiagnosticsRequestReceived -= OnRemoteDiagnosticsRequestReceived;
            Mcp.RemoteDiagnosticsAgent.Instance.DiagnosticsRequestReceived += OnRemoteDiagnosticsRequestReceived;
            // 入室直後のポーリングが「前の状態」を見て空の通知を出さないよう、起動時点を基準にする
            lastSeenMonitorState = AudioEngine.Instance.MonitorState;
            lastSeenBroadcastState = AudioEngine.Instance.BroadcastState;
            AudioEngine.Instance.RoleStateChanged -= OnRoleStateChangedForRoom;
            AudioEngine.Instance.RoleStateChanged += OnRoleStateChangedForRoom;
            AudioEngine.Instance.RoleWarning -= OnRoleWarningForRoom;
            AudioEngine.Instance.RoleWarning += OnRoleWarningForRoom;
            LyricsManager.Instance.AttachDispatcher(dispatcherQueue);
            LyricsManager.Instance.AutoOpenRequested -= OnLyricsAutoOpenRequested;
            LyricsManager.Instance.AutoOpenRequested += OnLyricsAutoOpenRequested;
            BgmFollowService.EnsureStarted();
            SongTransferService.OnRoomEntered();
            StartCaptureSendWorker();
            session.OnAudioCaptured = OnAudioCaptured;
            RefreshMemberList();
            // Work that touches controls waits until the page has loaded.
            Loaded += (_, _) =>
            {
                try
                {
                    RestoreUiFromSettings();
                }
                finally
                {
                    // Cleared in finally so later user edits are persisted even if the restore
                    // throws.
                    isInitializingUi = false;
                }
                DropTargets.EnableAll(this, "room");
                // メンバーカードの差し込み後に登録されるよう、ディスパッチャキューの末尾へ回す
                System.Collections.Specialized.NotifyCollectionChangedEventHandler reRegisterOnMemberChange =
                    (_, _) => DispatcherQueue.TryEnqueue(
                        Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
                        () => DropTargets.EnableAll(this, "room:members"));
                // Drop-target registration is queued at low priority on each membership change.
                Members.CollectionChanged += reRegisterOnMemberChange;
                Members.CollectionChanged += (_, _) =>
                {
                    RefreshMemberCardLayouts();
                    // For the first MicFxStripSettleMs after entering, every membership change
                    // reapplies the mic FX strip's open state; after that, only the layouts are
                    // refreshed.
                    if (roomEnterClock.ElapsedMilliseconds < MicFxStripSettleMs)
                    {
                        ApplyMicFxStripOpen();
                    }
                };
                InitializeMicFxStrip();
                AuxSoundEngine.ApplySettings();
                // Chimes are armed only once the UI has loaded; LeaveCurrentRoom disarms them
                // again.
                memberChimeArmed = true;
                // A failure enabling the avatar overlay is only written to debug output, so the
                // RTMP and audio start below still run.
                try
                {
                    if (appSetting.uiSetting.avatarOverlay.enabled)
                    {
                        AvatarOverlayController.Instance.SetEnabled(true, BuildAvatarMembers());
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(ex);
                }
                AudioEngine.Instance.BeginRtmpPublishForRoom();
                ResetRtmpReminders();
                // Audio starts after RTMP publishing has begun for the room.
                StartAsio();
                if (IsBroadcastRtmp)
                {
                    ShowRtmpEnterReminderSoon();
                }
            };

            // The invite menu appears only for a cloud room.
            InviteMenuButton.Visibility = session.CloudRoom.IsActive ? Visibility.Visible : Visibility.Collapsed;
            UpdateWaitingRoomTitle();
            UpdateMemberEmptyState();
            UpdateRoomInfoText();
            session.CloudRoom.OnWaitingRoomChanged = OnWaitingRoomChanged;
            session.CloudRoom.OnRoomMetadata = OnRoomMetadataChanged;
            session.CloudRoom.OnUpstreamEstimate = OnUpstreamEstimateChanged;
            InviteLinkService.PendingInviteChanged += OnPendingInviteWhileInRoom;
            AppUpdateNotice.EnsureCheckStarted(session.CloudApi);
            AppUpdateNotice.Changed += OnAppUpdateNoticeChanged;
            ApplyAppUpdateNotice();
            session.AuthStore.Changed += OnAuthStoreChangedForSelfIcon;
            // The status timer ticks every 50 ms, about 20 times a second; the diagnostics badge
            // timer ticks every 3 seconds.
            statusTimer = new DispatcherTimer();
            statusTimer.Interval = TimeSpan.FromMilliseconds(50);
            statusTimer.Tick += StatusTimer_Tick;
            statusTimer.Start();
            diagBadgeTimer = new DispatcherTimer();
            diagBadgeTimer.Interval = TimeSpan.FromMilliseconds(3000);
            diagBadgeTimer.Tick += DiagBadgeTimer_Tick;
            diagBadgeTimer.Start();
            StartStorageWarningTimer();
            // The window-closed hook is added only when a main window exists; OnNavigatedFrom
            // removes it under the same check.
            if (App.MainWindow != null)
            {
                WindowEventHooks.AddClosed(App.MainWindow, MainWindow_Closed);
            }
            AttachTitleBarMenu();
            BuildToolsFlyout();
            BuildManualFlyout();
            VersionStampText.Text = "SyncueSong ver." + LSSS_Login.GetAppVersion();
        }

        /// <summary>
        /// Reverses the setup wiring: it stops and nulls timers, unsubscribes events and clears
        /// callbacks. It does not call LeaveCurrentRoom itself.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            RoomMemberViewModel.CloseAllSyncCorrectionWindows();
            DetachTitleBarMenu();
            StopEmotes();
            StopSyncBlink();
            statusTimer?.Stop();
            statusTimer = null;
            NetFlowRoom.Reset();
            diagBadgeTimer?.Stop();
            diagBadgeTimer = null;
            StopStorageWarningTimer();
            CloseCopyToasts();
            if (App.MainWindow != null)
            {
                WindowEventHooks.RemoveClosed(App.MainWindow, MainWindow_Closed);
            }
            InviteLinkService.PendingInviteChanged -= OnPendingInviteWhileInRoom;
            AppUpdateNotice.Changed -= OnAppUpdateNoticeChanged;
            session.AuthStore.Changed -= OnAuthStoreChangedForSelfIcon;
            session.CloudRoom.OnWaitingRoomChanged = null;
            session.CloudRoom.OnRoomMetadata = null;
            session.CloudRoom.OnUpstreamEstimate = null;
            DetachReconnectBanner();
            Mcp.RemoteDiagnosticsAgent.Instance.DiagnosticsRequestReceived -= OnRemoteDiagnosticsRequestReceived;
            AudioEngine.Instance.RoleStateChanged -= OnRoleStateChangedForRoom;
            AudioEngine.Instance.RoleWarning -= OnRoleWarningForRoom;
            LyricsManager.Instance.AutoOpenRequested -= OnLyricsAutoOpenRequested;
            // The capture callback is cleared before the send worker stops, in the same order as
            // on window close.
            session.OnAudioCaptured = null;
            StopCaptureSendWorker();
            var avatarOverlayOnLeave = AvatarOverlayController.Instance;
            avatarOverlayOnLeave.OnRoomLeft();
            avatarOverlayOnLeave.SelfFigureBroadcaster = null;
            avatarOverlayOnLeave.OpenAccountSettings = null;
            avatarOverlayOnLeave.OpenEmotePicker = null;
            avatarOverlayOnLeave.EnabledChanged -= OnAvatarOverlayEnabledChanged;
            WorldController.Instance.OpenEmotePicker = null;
            WorldController.Instance.OpenRequested = null;
            WorldController.Instance.AdoptRequested = null;
            WorldController.Instance.OnRoomLeft();
        }

        // モニター/配信が止まったら原因を説明する
        private void OnRoleStateChangedForRoom(AudioRoleId role, AudioBackendState state)
        {
            // Runs on the dispatcher and compares current states with the last seen ones. Monitor
            // Running→Faulted shows a dialog. Broadcast shows one from Running, or from Starting
            // when the last start was in background; a foreground Starting→Faulted shows nothing
            // here.
            dispatcherQueue.TryEnqueue(() =>
            {
                var engine = AudioEngine.Instance;
                var monitorNow = engine.MonitorState;
                var broadcastNow = engine.BroadcastState;
                if (monitorNow == AudioBackendState.Faulted && lastSeenMonitorState == AudioBackendState.Running)
                {
                    ShowRoleNoticeDialogAsync(
                        "モニター音声が停止しました",
                        engine.MonitorLastError ?? "原因不明のエラーです。",
                        AudioRoleId.Monitor,
                        isFault: true).Forget("LSSS_Room.ShowRoleNoticeDialog");
                }
                if (broadcastNow == AudioBackendState.Faulted)
                {
                    if (lastSeenBroadcastState == AudioBackendState.Running
                        || (lastSeenBroadcastState == AudioBackendState.Starting && engine.LastBroadcastStartInBackground))
                    {
                        ShowRoleNoticeDialogAsync(
                            "配信・録音が停止しました",
                            engine.BroadcastLastError ?? "原因不明のエラーです。",
                            AudioRoleId.Broadcast,
                            isFault: true).Forget("LSSS_Room.ShowRoleNoticeDialog");
                    }
                }
                // Last-seen states update on every event, so a second Faulted event finds the
                // previous state no longer Running and shows no second dialog.
                lastSeenMonitorState = monitorNow;
                lastSeenBroadcastState = broadcastNow;
            });
        }

        // 動作を止めずに受け入れた設定についての注意の通知
        private void OnRoleWarningForRoom(AudioRoleId role, string reason)
        {
            // Warnings are handled on the dispatcher; the title depends on the role.
            dispatcherQueue.TryEnqueue(() =>
            {
                // A reason equal to the last one shown is skipped; a different reason in between
                // lets it show again later.
                if (reason == lastNotifiedRoleWarning)
                {
                    return;
                }
                // The reason is recorded before the dialog call, so a warning dropped because
                // another notice is on screen still counts as shown.
                lastNotifiedRoleWarning = reason;
                ShowRoleNoticeDialogAsync(
                    role == AudioRoleId.Monitor ? "モニター音声の注意" : "配信・録音の注意",
                    reason,
                    role,
                    isFault: false).Forget("LSSS_Room.ShowRoleNoticeDialog");
            });
        }

        /// <summary>
        /// While one notice is showing, further calls return at once and their notice is dropped;
        /// the flag is reset in finally, and failures are logged here instead of reaching the
        /// Forget callers.
        /// </summary>
        private async Task ShowRoleNoticeDialogAsync(string title, string message, AudioRoleId role, bool isFault)
        {
            if (roleNoticeDialogShowing)
            {
                return;   // 連続発火を抑止
            }
            roleNoticeDialogShowing = true;
            try
            {
                await ShowRoleNoticeDialogCoreAsync(title, message, role, isFault);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Room", "role notice dialog failed", ex);
            }
            finally
            {
                roleNoticeDialogShowing = false;
            }
        }

        /// <summary>
        /// Shutdown runs in order: record the leave, detach capture, stop the send worker, leave
        /// with server notification, wait up to 900 for confirmation, then stop transfers and audio
        /// and close windows. An exception skips the rest of the try, but the world save wait and
        /// Exit still run.
        /// </summary>
        private void MainWindow_Closed(object sender, WindowEventArgs args)
        {
            RoomMemberViewModel.CloseAllSyncCorrectionWindows();
            try
            {
                RecordRoomLeave("app_close", null);
                session.OnAudioCaptured = null;
                StopCaptureSendWorker();
                LeaveCurrentRoom(skipServerNotify: false);
                client.WaitLeaveConfirmed(900);
                SongTransferService.ShutdownIfRunning("app-close");
                AudioEngine.Instance.StopMonitor();
                AudioEngine.Instance.StopBroadcast();
                playerWindow?.Close();
                playerWindow = null;
                debugWindow?.Close();
                debugWindow = null;
                syncMonitorWindow?.Close();
                syncMonitorWindow = null;
                WindowGroup.CloseAll();
                AvatarOverlayController.Instance.OnRoomLeft();
                WorldController.Instance.OnRoomLeft();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
            }
            // 終了前にワールドの最終保存を待つ
            WorldController.Instance.WaitForFinalWorldSave(TimeSpan.FromSeconds(5));
            Application.Current.Exit();
        }

        /// <summary>
        /// Flushes audio quality data, disarms room features, optionally tells the server, then
        /// clears local peer state. The local cleanup at the end runs whether or not the server was
        /// notified.
        /// </summary>
        private void LeaveCurrentRoom(bool skipServerNotify = false)
        {
            // 2回目以降の退室ではサーバー通知を省く
            if (roomTeardownStarted)
            {
                // For example, after a forced-out teardown, closing the app calls this again and
                // logs "しない", skipping LeaveAsync and LeaveRoom.
                skipServerNotify = true;
            }
            AppLog.Info("Room",
                "退室: サーバーへの通知 = "
                + (skipServerNotify ? "しない (畳み済み・強制退室)" : session.CloudRoom.IsActive ? "クラウド" : "旧プロトコル"));
            try
            {
                // A flush failure is logged and teardown continues.
                FlushAudioQuality("leave");
            }
            catch (Exception ex)
            {
                AppLog.Warn("Room", "audio quality flush failed", ex);
            }
            ResetBufferAutoHold();
            roomTeardownStarted = true;   // 二重実行を防ぐ
            AudioEngine.Instance.EndRtmpPublishForRoom();
            memberChimeArmed = false;
            LyricsManager.Instance.OnRoomLeft();
            SongTransferService.OnRoomLeft();
            if (TestInstanceLauncher.RunningCount > 0)
            {
                TestInstanceLauncher.StopAllAsync().Forget("LSSS_Room.TestInstanceLauncher.StopAll");
            }
            // Exceptions from resetting VST member slots are ignored so the leave proceeds.
            try { PribeZa.VstBridge.VstBridgeService.Instance.ResetMemberSlots(); } catch { }
            if (!skipServerNotify)
            {
                if (session.CloudRoom.IsActive)
                {
                    try
                    {
                        // Blocks the calling thread for up to 2 seconds; on timeout Wait returns
                        // false without throwing, and a faulted leave surfaces as an exception
                        // that is only written to debug output.
                        session.CloudRoom.LeaveAsync().Wait(TimeSpan.FromSeconds(2));
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine(ex);
                    }
                }
                else
                {
                    // A non-cloud room uses the client's own leave request.
                    client.LeaveRoom();
                }
            }
            session.PeerMeshStore.Clear();
            client.LinkOutage.Reset();
            ResetPeerBufferRequestStates();
        }

        /// <summary>
        /// For a VST monitor, the monitor starts without the try below and the method returns after
        /// the optional broadcast. For other kinds, a start failure is logged, and a recovery
        /// dialog is offered only when the backend is ASIO.
        /// </summary>
        private void StartAsio()
        {
            var engine = AudioEngine.Instance;

            if (engine.IsMonitorVst)
            {
                engine.StartMonitor();
                if (appSetting.wasapiSetting.enabled)
                {
                    engine.StartBroadcast(inBackground: false);
                }
                return;
            }

            try
            {
                engine.StartMonitor();
            }
            catch (Exception ex)
            {
                AppLog.Warn("Room", "Monitor start failed", ex);
                AudioBackendKind kind = engine.MonitorBackendKind;
                if (kind == AudioBackendKind.Asio)
                {
                    ShowMonitorStartErrorAsync(kind, ex).Forget("LSSS_Room.ShowMonitorStartError");
                }
            }

            // Broadcast starts whenever the WASAPI setting is enabled, even if the monitor start
            // above failed.
            if (appSetting.wasapiSetting.enabled)
            {
                engine.StartBroadcast(inBackground: false);
            }
        }

        /// <summary>
        /// Shows why a restart was refused, with a note that the change needs an audio device
        /// restart; dialog failures go only to debug output.
        /// </summary>
        private async Task ShowRestartBlockedDialogAsync(string reason)
        {
            try
            {
                var dlg = new ContentDialog
                {
                    Title = "設定を適用できません",
                    Content = reason + "\n(音声デバイスの再起動を伴う変更のため)",
                    CloseButtonText = "OK",
                };
                dlg.XamlRoot = this.XamlRoot;
                await DialogHost.ShowAsync(dlg);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
            }
        }

        /// <summary>
        /// Each recognized choice triggers one action: UseWasapi restarts the monitor on WASAPI,
        /// OpenSettings opens the monitor tab, and Update runs the update download handler. Any
        /// other result does nothing.
        /// </summary>
        private async Task ShowMonitorStartErrorAsync(AudioBackendKind kind, Exception ex)
        {
            try
            {
                var choice = await AudioStartFailureUi.ShowStartFailedAsync(
                    this.XamlRoot,
                    kind,
                    ex,
                    "モニター音声を開始できません",
                    "WASAPI に切り替える");
                if (choice == AudioStartFailureChoice.UseWasapi)
                {
                    RestartMonitorWithWasapi();
                    return;
                }
                if (choice == AudioStartFailureChoice.OpenSettings)
                {
                    OpenSettingWindow(SettingTab.Monitor);
                    return;
                }
                if (choice == AudioStartFailureChoice.Update)
                {
                    UpdateDownloadButton_Click(this, new RoutedEventArgs());
                    return;
                }
            }
            catch (Exception dialogEx)
            {
                AppLog.Warn("Room", "monitor start error dialog failed", dialogEx);
            }
        }

        /// <summary>
        /// Checks first whether roles may restart; if not, it shows the reason, or an empty string
        /// when none is given, and leaves the monitor as is.
        /// </summary>
        private void RestartMonitorWithWasapi()
        {
            var engine = AudioEngine.Instance;
            // 復旧操作でも、配信ロール稼働中の場合にモニター再起動で全体を巻き込まない
            if (!engine.CanRestartRoles(out string? blockReason))
            {
                ShowRestartBlockedDialogAsync(blockReason ?? "").Forget("LSSS_Room.ShowRestartBlockedDialog");
                return;
            }
            // The setting is switched before the stop and start, so the restart uses WASAPI.
            AudioStartFailureUi.SwitchMonitorToWasapi();
            engine.StopMonitor();
            try
            {
                engine.StartMonitor();
            }
            catch (Exception ex)
            {
                AppLog.Warn("Room", "Monitor start failed after switching to WASAPI", ex);
                // Unlike StartAsio, this failure shows the dialog for any backend kind, so the
                // user can choose again.
                ShowMonitorStartErrorAsync(engine.MonitorBackendKind, ex).Forget("LSSS_Room.ShowMonitorStartError");
            }
        }

        /// <summary>
        /// Ignored during UI initialization. Pan visibility is recomputed only once the FX grid has
        /// a laid-out width, and the change is committed in every non-initializing case.
        /// </summary>
        private void ApplySelfReverbEnabled(bool on)
        {
            if (isInitializingUi)
            {
                return;
            }

            appSetting.sessionSetting.micChannelStrip.reverbEnabled = on;
            if (SelfFxGrid.ActualWidth > 0)
            {
                QueueSelfPanVisibility(ResolvePanHidden(SelfFxGrid.ActualWidth, on));
            }
            ChannelStripSettings.CommitSelfChange();
        }

        private void MicMuteToggle_Click(object sender, RoutedEventArgs e)
        {
            ApplyMicMuted(MicMuteToggle.IsChecked == true, persist: true);
        }

        /// <summary>
        /// Updates the icons and label, the session flag, the native broadcast mixer and the
        /// mixer's mic stream; settings are saved only when persist is true and initialization is
        /// over.
        /// </summary>
        private void ApplyMicMuted(bool isMuted, bool persist)
        {
            MicMuteIcon.Visibility = isMuted ? Visibility.Collapsed : Visibility.Visible;
            MicMutedIcon.Visibility = isMuted ? Visibility.Visible : Visibility.Collapsed;
            MicMuteLabel.Text = isMuted ? "ミュート中 (M)" : "ミュート (M)";
            session.MicMuted = isMuted;
            // ネイティブ配信ミキサー側にもミュート状態を反映する
            AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
            var micStream = session.SendAudioMixer?.GetStream("mic");
            if (micStream != null)
            {
                micStream.IsMuted = isMuted;
            }
            if (persist && !isInitializingUi)
            {
                appSetting.sessionSetting.micMuted = isMuted;
                appSetting.Save();
            }
        }

        /// <summary>
        /// Previews a typed offset without saving it. A cleared box reports NaN and is ignored, and
        /// the cast truncates, so 12.7 becomes 12 before clamping.
        /// </summary>
        private void MicOffsetMsBoxMain_ValueChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            if (double.IsNaN(sender.Value))
            {
                return;
            }
            int ms = MicLatencyPolicy.Clamp((int)sender.Value);
            string text = RoomScreenPolicy.MicOffsetText(ms);
            if (SelfMicOffsetLineText != null) SelfMicOffsetLineText.Text = text;
            ApplyMicOffsetWarningColor(ms);
            selfCard?.SetMicOffsetMs(ms);
        }

        /// <summary>
        /// Uses the critical brush when the offset needs a warning and the brush resolves;
        /// otherwise the local foreground is cleared so the styled color applies again.
        /// </summary>
        private void ApplyMicOffsetWarningColor(int ms)
        {
            if (SelfMicOffsetLineText == null)
            {
                return;
            }
            if (MicLatencyPolicy.NeedsWarning(ms))
            {
                if (AppTheme.Brush("SystemFillColorCriticalBrush") is Brush b)
                {
                    SelfMicOffsetLineText.Foreground = b;
                    return;
                }
            }
            SelfMicOffsetLineText.ClearValue(TextBlock.ForegroundProperty);
        }

        /// <summary>
        /// Saves the clamped box value only when it differs from the stored offset, then refreshes
        /// the text, color and self card from the saved value.
        /// </summary>
        private void CommitMicOffsetFromUi()
        {
            if (double.IsNaN(MicOffsetMsBoxMain.Value))
            {
                return;
            }
            int value = MicLatencyPolicy.Clamp((int)MicOffsetMsBoxMain.Value);
            if (appSetting.sessionSetting.micOffsetMs == value)
            {
                return;
            }
            appSetting.sessionSetting.micOffsetMs = value;
            appSetting.Save();
            UpdateMicOffsetDisplay();
        }

        private void UpdateMicOffsetDisplay()
        {
            string text = RoomScreenPolicy.MicOffsetText(appSetting.sessionSetting.micOffsetMs);
            if (SelfMicOffsetLineText != null) SelfMicOffsetLineText.Text = text;
            ApplyMicOffsetWarningColor(appSetting.sessionSetting.micOffsetMs);
            selfCard?.SetMicOffsetMs(appSetting.sessionSetting.micOffsetMs);
        }

        /// <summary>
        /// The box is loaded from settings with the initialization flag raised, and the flag is
        /// cleared in finally.
        /// </summary>
        private void MicOffsetEditFlyout_Opening(object sender, object e)
        {
            isInitializingUi = true;
            try
            {
                MicOffsetMsBoxMain.Value = appSetting.sessionSetting.micOffsetMs;
            }
            finally
            {
                isInitializingUi = false;
            }
        }

        /// <summary>
        /// Commits, then hides the flyout; the Closing handler commits again, but finds the value
        /// unchanged and returns without saving.
        /// </summary>
        private void MicOffsetCloseEdit_Click(object sender, RoutedEventArgs e)
        {
            CommitMicOffsetFromUi();
            MicOffsetEditFlyout.Hide();
        }

        /// <summary>
        /// Commits on every close, including light dismiss, so an edited value is not lost.
        /// </summary>
        private void MicOffsetEditFlyout_Closing(Microsoft.UI.Xaml.Controls.Primitives.FlyoutBase sender, Microsoft.UI.Xaml.Controls.Primitives.FlyoutBaseClosingEventArgs args)
        {
            CommitMicOffsetFromUi();
        }

        /// <summary>
        /// Errors from measuring are logged and shown as an error toast instead of escaping this
        /// async void handler.
        /// </summary>
        private async void MicOffsetMeasureButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await MeasureMicOffsetAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error("Room", "mic offset measure failed", ex);
                PribeZa.Toast.Show("マイク遅延の計測に失敗しました", PribeZa.ToastLevel.Error, App.MainWindow, 4200);
            }
        }

        /// <summary>
        /// The tools-menu entry uses the same measurement and error handling, with its own log
        /// message.
        /// </summary>
        private async void ToolsMicLatencyMeasureMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await MeasureMicOffsetAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error("Room", "mic offset measure (tools menu) failed", ex);
                PribeZa.Toast.Show("マイク遅延の計測に失敗しました", PribeZa.ToastLevel.Error, App.MainWindow, 4200);
            }
        }

        /// <summary>
        /// Without running audio I/O, it shows an explanatory dialog and returns. Otherwise only a
        /// Primary result with MeasuredMs of zero or more is applied: it is set in the box, then
        /// committed at once, since no flyout close follows.
        /// </summary>
        private async Task MeasureMicOffsetAsync()
        {
            if (!AudioEngine.Instance.CanMeasureMicLatency)
            {
                try
                {
                    var dialog = new ContentDialog
                    {
                        XamlRoot = this.XamlRoot,
                        Title = "計測できません",
                        Content = "オーディオ入出力が起動していません。設定でモニター音声 (ASIO/WASAPI/VST) を有効にしてからやり直してください。",
                        CloseButtonText = "OK",
                    };
                    await DialogHost.ShowAsync(dialog);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(ex);
                }
                return;
            }
            try
            {
                var dlg = new LSSS_MicLatencyDialog
                {
                    XamlRoot = this.XamlRoot,
                };
                var result = await DialogHost.ShowAsync(dlg);
                if (result == ContentDialogResult.Primary && dlg.MeasuredMs >= 0)
                {
                    MicOffsetMsBoxMain.Value = dlg.MeasuredMs;
                    CommitMicOffsetFromUi();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
            }
        }

        /// <summary>
        /// Ignored during initialization; stores the send flag without calling Save here, then
        /// refreshes the label and enabled state.
        /// </summary>
        private void SendToggle_Click(object sender, RoutedEventArgs e)
        {
            if (isInitializingUi)
            {
                return;
            }

            appSetting.sessionSetting.isSendVoice = SendToggle.IsChecked == true;
            UpdateSendToggleLabel();
        }

        /// <summary>
        /// The label follows the toggle's checked state, while the output content's enabled state
        /// follows the stored send setting.
        /// </summary>
        private void UpdateSendToggleLabel()
        {
            SendToggleLabel.Text = RoomScreenPolicy.SendToggleLabel(SendToggle.IsChecked == true);
            SetOutputControlEnabled(SendOutputContent, appSetting.sessionSetting.isSendVoice);
        }

        /// <summary>
        /// Mono sends 1 channel.
        /// </summary>
        private void SendChannelsMonoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SetSendChannels(1);
        }

        /// <summary>
        /// Stereo sends 2 channels.
        /// </summary>
        private void SendChannelsStereoMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SetSendChannels(2);
        }
    }
}
