/*
 * Handles the room page's exits and its waiting-room view. User leaves, server-ended sessions,
 * forced exits and disconnects all end in LeaveAndNavigateToLogin, which tears down capture, audio
 * output, helper windows and room controllers before navigating to the login page. Paths that need
 * to explain the exit first store a LoginNotice in LSSS_Login.PendingNotice, which the login
 * screen can show after navigation. The file also opens or re-focuses single-instance effect and
 * reverb windows, kicks members, and keeps the header, member-count line and empty or waiting
 * panels in step with session.CloudRoom. Session callbacks are moved onto the UI thread through
 * dispatcherQueue before they touch controls.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Microsoft.UI.Xaml.Navigation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace PribeZa
{
    public sealed partial class LSSS_Room : Page
    {
        /// <summary>
        /// The leave is recorded before anything is torn down. The capture callback is detached and
        /// the send worker stopped before LeaveCurrentRoom runs, and skipServerNotify is passed
        /// straight to it. Each helper window is closed and its field nulled, so a later open
        /// builds a new window instead of reusing a closed one.
        /// </summary>
        public void LeaveAndNavigateToLogin(bool skipServerNotify = false, string via = "other", string? code = null)
        {
            RecordRoomLeave(via, code);
            SurveyUi.OnRoomLeft();
            session.OnAudioCaptured = null;
            StopCaptureSendWorker();
            LeaveCurrentRoom(skipServerNotify);
            DetachSettingApplyHandler();
            AudioEngine.Instance.StopMonitor();
            AudioEngine.Instance.StopBroadcast();
            playerWindow?.Close();
            playerWindow = null;
            debugWindow?.Close();
            debugWindow = null;
            syncMonitorWindow?.Close();
            syncMonitorWindow = null;
            asioIntervalWindow?.Close();
            asioIntervalWindow = null;
            AvatarOverlayController.Instance.OnRoomLeft();
            WorldController.Instance.OnRoomLeft();
            App.MainWindow?.NavigateTo(typeof(LSSS_Login));
        }

        /// <summary>
        /// Plays a chime for another member's event only while memberChimeArmed is set. A null
        /// connection and the local user's own connection, matched by IsMe or by reference to
        /// client.GetMyConnection(), are skipped. A failure to play is swallowed so member handling
        /// carries on.
        /// </summary>
        private void NotifyMemberChime(ConnectionInfo? conn, ChimeKind kind)
        {
            if (!memberChimeArmed || conn == null) return;
            if (conn.IsMe || ReferenceEquals(conn, client.GetMyConnection())) return;
            try
            {
                AuxSoundEngine.PlayChime(kind);
            }
            catch (Exception)
            {
            }
        }

        private void HandleSessionEnded(string code, string message)
        {
            // RoomScreenPolicy decides from roomTeardownStarted and the end code whether this
            // event is acted on at all.
            if (!RoomScreenPolicy.NotifiesSessionEnded(roomTeardownStarted, code)) return;
            // ??= keeps a notice that an earlier exit path already queued, so the first
            // explanation wins.
            LSSS_Login.PendingNotice ??= new LSSS_Login.LoginNotice(
                "ルームから退室しました", SessionEndedMessage(code, message),
                SessionEndedTelemetryCode(code), IsError: true);
            LeaveAndNavigateToLogin(skipServerNotify: true, "session_ended", code);
        }

        private static string? SessionEndedTelemetryCode(string code)
            => RoomScreenPolicy.SessionEndedTelemetryCode(code);

        private static string SessionEndedMessage(string code, string? message)
            => RoomScreenPolicy.SessionEndedMessage(code, message);

        // 個別メンバー強制退室
        internal async Task KickMemberAsync(RoomMemberViewModel member, string? ban, int? banSeconds)
        {
            // Returns silently when there is no room id or the member has no user id.
            var roomId = session.CloudRoom.RoomId;
            if (string.IsNullOrEmpty(roomId) || string.IsNullOrEmpty(member.UserId)) return;
            // Confirmation is asked only when the policy requires it for this ban value.
            // DefaultButton is Close, so pressing Enter cancels instead of kicking.
            if (RoomScreenPolicy.KickNeedsConfirmation(ban))
            {
                var confirm = new ContentDialog
                {
                    Title = "メンバーを強制退室",
                    Content = RoomScreenPolicy.KickConfirmText(member.Name, ban, banSeconds),
                    PrimaryButtonText = "実行", CloseButtonText = "キャンセル",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = this.XamlRoot
                };
                if (await DialogHost.ShowAsync(confirm) != ContentDialogResult.Primary) return;
            }
            try
            {
                // CloudApiException is turned into text from its error code plus a described API
                // error. Any other exception shows its raw Message. Both use the same error
                // dialog.
                await session.CloudApi.KickMemberAsync(roomId, member.UserId, ban, banSeconds);
            }
            catch (CloudApiException apiEx)
            {
                var text = RoomScreenPolicy.KickErrorText(apiEx.ErrorCode, CloudAccountUi.DescribeApiError(apiEx));
                await ShowMemberActionErrorAsync(text);
            }
            catch (Exception ex)
            {
                await ShowMemberActionErrorAsync(ex.Message);
            }
        }

        // WinUI の ContentDialog 失敗を例外で漏らさない
        private async Task ShowMemberActionErrorAsync(string message)
        {
            // If the dialog itself cannot be shown, the message is dropped instead of surfacing as
            // an exception.
            try
            {
                var dialog = new ContentDialog
                {
                    Title = "強制退室できませんでした",
                    Content = message,
                    CloseButtonText = "OK",
                    XamlRoot = this.XamlRoot
                };
                await DialogHost.ShowAsync(dialog);
            }
            catch (Exception) { }
        }

        // server-initiated forced exit; the login screen shows the notice.
        private void HandleForcedOut(string code, string message)
        {
            // Only the first forced-out event acts. Later ones are ignored even if they carry a
            // different code.
            if (forcedOutHandled) return;
            forcedOutHandled = true;
            var notice = RoomScreenPolicy.ForcedOutNotice(code, closingRoomByMe);
            // Unlike the ??= used elsewhere, this assignment overwrites any pending notice;
            // ForcedOutKind.None clears it to null. Replaced also passes
            // session.CloudRoom.ReplacedFrom. Every other kind uses the policy's Title.
            LSSS_Login.PendingNotice = notice.Kind switch
            {
                ForcedOutKind.None => null,
                ForcedOutKind.Replaced => new LSSS_Login.LoginNotice(
                    "別の PC で入室しました", message, notice.TelemetryCode, notice.IsError,
                    session.CloudRoom.ReplacedFrom),
                _ => new LSSS_Login.LoginNotice(notice.Title!, message, notice.TelemetryCode, notice.IsError),
            };
            LeaveAndNavigateToLogin(skipServerNotify: true,
                via: RoomScreenPolicy.ForcedOutVia(code, closingRoomByMe), code: code);
        }

        private void MonitorMasterEffectMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpenMonitorMasterStrip();
        }

        public void OpenMonitorMasterStrip()
        {
            // Public entry point that other code can use to open the monitor master strip without
            // a menu event.
            OpenMasterStrip(ref monitorMasterWindow, ChannelStripWindow.StripTarget.MonitorMaster);
        }

        // 出力側メニュー (配信・送信) のヘッダに、一括モード中だけ追従中を示す
        public void RefreshOutputEffectMenu()
        {
            // Each button's label and tooltip change only when its text element exists. "(追従)"
            // marks that the strip currently follows the monitor master settings.
            var setting = AppSetting.Instance.sessionSetting;
            if (BroadcastEffectButtonText != null)
            {
                BroadcastEffectButtonText.Text = setting.broadcastUsesMonitorMasterStrip
                    ? "出力Fx (追従)" : "出力Fx";
                ToolTipService.SetToolTip(BroadcastEffectButton,
                    setting.broadcastUsesMonitorMasterStrip
                        ? "出力Fx — いまはモニターの設定に追従しています (専用設定に切り替えるにはここを開いてください)"
                        : "出力Fx — 配信・録音出力の最終段のエフェクトとリミッター");
            }
            if (SendEffectButtonText != null)
            {
                SendEffectButtonText.Text = setting.sendUsesMonitorMasterStrip
                    ? "出力Fx (追従)" : "出力Fx";
                ToolTipService.SetToolTip(SendEffectButton,
                    setting.sendUsesMonitorMasterStrip
                        ? "出力Fx — いまはモニターの設定に追従しています (専用設定に切り替えるにはここを開いてください)"
                        : "出力Fx — 相手に送る出力の最終段のエフェクトとリミッター");
            }
        }

        private void BroadcastMasterEffectMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpenMasterStrip(ref broadcastMasterWindow, ChannelStripWindow.StripTarget.BroadcastMaster);
        }

        private void SendMasterEffectMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OpenMasterStrip(ref sendMasterWindow, ChannelStripWindow.StripTarget.SendMaster);
        }

        /// <summary>
        /// slot is a ref to the caller's window field, so assigning it updates that field directly.
        /// An existing window is moved to the cursor and activated. If that throws, the field is
        /// cleared and a fresh window is built.
        /// </summary>
        private void OpenMasterStrip(ref ChannelStripWindow? slot, ChannelStripWindow.StripTarget target)
        {
            var cursor = RoomMemberViewModel.GetCursorScreenPositionForHost();
            if (slot != null)
            {
                try
                {
                    slot.MoveTo(cursor);
                    slot.Activate();
                    return;
                }
                catch
                {
                    slot = null;
                }
            }
            var window = new ChannelStripWindow("", cursor, target);
            slot = window;
            // The Closed handler clears the field that matches target, so this switch must stay
            // paired with the ref each caller passes. Any target other than MonitorMaster or
            // BroadcastMaster clears sendMasterWindow.
            switch (target)
            {
                case ChannelStripWindow.StripTarget.MonitorMaster:
                    WindowEventHooks.AddClosed(window, (_, _) => monitorMasterWindow = null);
                    break;
                case ChannelStripWindow.StripTarget.BroadcastMaster:
                    WindowEventHooks.AddClosed(window, (_, _) => broadcastMasterWindow = null);
                    break;
                default:
                    WindowEventHooks.AddClosed(window, (_, _) => sendMasterWindow = null);
                    break;
            }
            window.Activate();
        }

        public void OpenRoomReverbWindow()
        {
            var cursor = RoomMemberViewModel.GetCursorScreenPositionForHost();
            // Follows the same reuse-or-recreate pattern as OpenMasterStrip, but for the single
            // room reverb window field.
            if (roomReverbWindow != null)
            {
                try
                {
                    roomReverbWindow.MoveTo(cursor);
                    roomReverbWindow.Activate();
                    return;
                }
                catch
                {
                    roomReverbWindow = null;
                }
            }
            var window = new RoomReverbWindow(cursor);
            roomReverbWindow = window;
            WindowEventHooks.AddClosed(window, (_, _) => roomReverbWindow = null);
            window.Activate();
        }

        private void RefreshCloudRoomHeader()
        {
            // Outside an active cloud room the header is left untouched.
            if (!session.CloudRoom.IsActive) return;
            RoomTitleText.Text = session.CloudRoom.RoomName;
            PrivateRoomLockIcon.Visibility = session.CloudRoom.HasPassword
                ? Visibility.Visible
                : Visibility.Collapsed;
            RoomMessageBanner.MessageColor = session.CloudRoom.RoomMessageColor;
            RoomMessageBanner.MessageText = session.CloudRoom.RoomMessage;
            var self = EnsureSelfCard();
            // Falls back to the auth store's display name when there is no own connection or its
            // UserName is null.
            self.Name = client.GetMyConnection()?.UserName ?? session.AuthStore.DisplayName;
            UpdateRoomInfoText();
            UpdateMemberEmptyState();
        }

        private void UpdateRoomInfoText()
        {
            if (!session.CloudRoom.IsActive)
            {
                if (RoomInfoText.Visibility != Visibility.Collapsed)
                    RoomInfoText.Visibility = Visibility.Collapsed;
                return;
            }
            // Starts at 1 to count the local user, then adds each non-self card. For example, a
            // self card plus two others gives 3.
            int others = 1;
            foreach (var m in Members)
            {
                if (!m.IsSelf) others++;
            }
            var max = session.CloudRoom.MaxMembers;
            var remain = session.CloudRoom.SessionRemaining;
            // A missing remaining time is stored as -1, so "no limit" compares equal across calls
            // and does not trigger a redraw.
            long remainSec = remain.HasValue ? (long)remain.Value.TotalSeconds : -1;
            // 表示変化したときだけ描く (でなければ秒ごとに再描画しチラつく)
            if (others == lastInfoMembers && max == lastInfoMax && remainSec == lastInfoRemainSec)
                return;
            lastInfoMembers = others;
            lastInfoMax = max;
            lastInfoRemainSec = remainSec;
            RoomInfoText.Text = RoomScreenPolicy.RoomInfoText(others, max, remainSec);
            if (RoomInfoText.Visibility != Visibility.Visible)
                RoomInfoText.Visibility = Visibility.Visible;
        }

        private void UpdateMemberEmptyState()
        {
            // Unlike UpdateRoomInfoText, this count excludes the local user, so 0 means no one
            // else is present.
            int others = 0;
            foreach (var member in Members)
            {
                if (!member.IsSelf) others++;
            }
            var (waitingPanel, aloneState) = RoomScreenPolicy.AloneState(
                others, session.CloudRoom.IsActive, session.CloudRoom.IsWaitingRoom);
            // The waiting panel is set on every call. The empty-state panel, grid row and refit
            // below run only when the empty state actually flips, because of the early return.
            WaitingRoomPanel.Visibility = waitingPanel ? Visibility.Visible : Visibility.Collapsed;
            var visibility = aloneState ? Visibility.Visible : Visibility.Collapsed;
            if (MemberEmptyStatePanel.Visibility == visibility) return;
            MemberEmptyStatePanel.Visibility = visibility;
            // Row 3 sizes to content while the user is alone and takes the remaining space when
            // others are present.
            MemberSectionGrid.RowDefinitions[3].Height = aloneState
                ? GridLength.Auto
                : new GridLength(1, GridUnitType.Star);
            // 表示が切り替わる境界では、計上パスの上限が尽きた後でも
            // 余韻つまみ列の貼り直しをやり直す
            micFxStripRefitPasses = 0;
            ScheduleMicFxStripRefit();
        }

        private void OnWaitingRoomChanged(bool waiting)
        {
            // The waiting argument is not read. Both updates re-read session.CloudRoom once they
            // run on the UI thread.
            dispatcherQueue.TryEnqueue(() =>
            {
                UpdateWaitingRoomTitle();
                UpdateMemberEmptyState();
            });
        }

        private void UpdateWaitingRoomTitle()
        {
            WaitingRoomTitleText.Text = RoomScreenPolicy.WaitingRoomTitle(session.CloudRoom.RoomName);
        }

        private void WaitingRoomRecordButton_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the main record button and calls its click handler directly, so the
            // waiting-room button takes the same recording path.
            RecordButton.IsChecked = !(RecordButton.IsChecked ?? false);
            RecordButton_Click(RecordButton, e);
        }

        private async void WaitingRoomMyRoomButton_Click(object sender, RoutedEventArgs e)
        {
            await MoveToMyRoomAsync(openWorldAfter: false);
        }

        private async void WaitingRoomWorldButton_Click(object sender, RoutedEventArgs e)
        {
            await MoveToMyRoomAsync(openWorldAfter: true);
        }

        private async Task MoveToMyRoomAsync(bool openWorldAfter)
        {
            try
            {
                // Title, panels and the optional world view are refreshed only after the switch
                // succeeds. A failure shows an error dialog with the exception message instead.
                await session.CloudRoom.SwitchToSoloRoomAsync();
                UpdateWaitingRoomTitle();
                UpdateMemberEmptyState();
                if (openWorldAfter)
                    WorldController.Instance.Open(BuildAvatarMembers());
            }
            catch (Exception ex)
            {
                await CloudAccountUi.ShowErrorDialogAsync(
                    this.XamlRoot,
                    "マイルームを開けませんでした",
                    ex.Message);
            }
        }

        private void OnMembersUpdate()
        {
            // RefreshMemberList runs on the UI thread because the member update can arrive from
            // another thread.
            dispatcherQueue.TryEnqueue(() =>
            {
                RefreshMemberList();
            });
        }

        private void OnDisconnected()
        {
            // The chime is disarmed immediately on the calling thread, before any queued UI work
            // runs, so departures during teardown make no sound.
            memberChimeArmed = false;
            LyricsManager.Instance.OnRoomLeft();
            dispatcherQueue.TryEnqueue(() =>
            {
                // Checked inside the queued work because teardown may start between enqueueing and
                // running.
                if (roomTeardownStarted) return;

                // still in a cloud room: treat it as a leave.
                if (session.CloudRoom.IsActive)
                {
                    LSSS_Login.PendingNotice ??= new LSSS_Login.LoginNotice(
                        "ルームから退室しました",
                        "メンバー一覧から外れたため、ルームから退室しました。",
                        "session_ended_self_missing", IsError: true);
                    // While still in a cloud room the user was dropped from the member list. The
                    // server is notified (skipServerNotify false), and the notice is queued only
                    // if none exists yet.
                    LeaveAndNavigateToLogin(skipServerNotify: false, "self_missing");
                    return;
                }

                // 2 秒待ってから退室する。
                _ = Task.Delay(2000).ContinueWith(_ => dispatcherQueue.TryEnqueue(() =>
                {
                    if (roomTeardownStarted) return;
                    AppLog.Warn("Room", "removed from the member list without a session end; leaving the room");
                    LeaveAndNavigateToLogin(skipServerNotify: true, "disconnected");
                }), TaskScheduler.Default);
            });
        }
    }
}
