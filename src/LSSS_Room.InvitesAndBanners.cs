/*
 * Fits the mic effects strip to the space left in the member section, and handles invites,
 * leaving, the two status banners, member audio mode toggles and the member list for the room
 * page. Strip fitting re-runs after layout updates until the height stops changing or a pass limit
 * is reached. Invite handling, invite issuing and the leave confirmation each use a flag so the
 * same flow cannot run twice at once. The link banner and the peer notice are re-evaluated
 * together, only when the snapshot version or the whole second changes. roomTeardownStarted stops
 * this banner and notice work once the room is being torn down.
 */
using PribeZa;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using NAudio.CoreAudioApi;
using System.Runtime.InteropServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Uri = System.Uri;

namespace PribeZa
{
    public sealed partial class LSSS_Room : global::Microsoft.UI.Xaml.Controls.Page, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private void UpdateMicFxStripMaxHeight()
        {
            // A fresh size change resets the pass count. The fit then runs now and can be
            // rescheduled after up to four later layouts, so it runs at most five times in total.
            micFxStripRefitPasses = 0;
            RefitMicFxStripMaxHeight();
        }

        private void RefitMicFxStripMaxHeight()
        {
            // MemberListView is not checked here, although it is used just below.
            if (MicFxStrip == null || RoomRoot == null || MemberSectionGrid == null)
            {
                return;
            }

            // This is the height of the first realized member row plus its top and bottom margins.
            // It stays 0 when the list is empty or no container has been created yet.
            double rowDecoration = 0;
            if (MemberListView.ContainerFromIndex(0) is FrameworkElement firstMemberContainer &&
                firstMemberContainer.ActualHeight > 0)
            {
                rowDecoration = firstMemberContainer.ActualHeight +
                    firstMemberContainer.Margin.Top + firstMemberContainer.Margin.Bottom;
            }

            // The list gets root row 3, less the list's own margins and the height of every
            // member-section row except row 3. For example, a 600 px row, 8+8 margins and other
            // rows of 40 and 120 leave 600-16-160 = 424.
            double memberListAllowedHeight = RoomRoot.RowDefinitions[3].ActualHeight
                - MemberListView.Margin.Top - MemberListView.Margin.Bottom;
            var memberSectionRows = MemberSectionGrid.RowDefinitions;
            for (int i = 0; i < memberSectionRows.Count; i++)
            {
                if (i != 3)
                {
                    memberListAllowedHeight -= memberSectionRows[i].ActualHeight;
                }
            }
            // The space is clamped at 0, so crowded rows never pass a negative height to the
            // policy.
            double maxHeight = RoomLayoutPolicy.ResolveMicFxStripBodyMaxHeight(
                RoomRoot.ActualHeight,
                MicFxStrip.BodyHeight,
                Math.Max(0, memberListAllowedHeight),
                rowDecoration);
            // A true result means the cap changed, which changes layout and the row heights
            // measured above. Another pass is therefore queued for after the next layout, up to
            // the limit kept in micFxStripRefitPasses.
            if (MicFxStrip.SetMaxBodyHeight(maxHeight))
            {
                int passes = micFxStripRefitPasses + 1;
                micFxStripRefitPasses = passes;
                if (passes <= 4)
                {
                    ScheduleMicFxStripRefit();
                }
            }
        }

        private void ScheduleMicFxStripRefit()
        {
            // Removing the handler before adding it keeps at most one subscription, so several
            // schedules in one layout cycle still cause only one refit.
            RoomRoot.LayoutUpdated -= MicFxStripRefit_LayoutUpdated;
            RoomRoot.LayoutUpdated += MicFxStripRefit_LayoutUpdated;
        }

        private void MicFxStripRefit_LayoutUpdated(object sender, object e)
        {
            // LayoutUpdated fires often, so the handler detaches itself first and each schedule
            // causes exactly one refit.
            RoomRoot.LayoutUpdated -= MicFxStripRefit_LayoutUpdated;
            RefitMicFxStripMaxHeight();
        }

        private void MemberEmptyStatePanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateMicFxStripMaxHeight();
        }

        private void MemberSectionGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateMicFxStripMaxHeight();
        }

        private void OnPendingInviteWhileInRoom()
        {
            // DispatcherQueue (UI スレッド) へマーシャルしてから、確認ダイアログを出す。
            dispatcherQueue.TryEnqueue(() =>
                TaskExtensions.Forget(HandlePendingInviteAsync(), "LSSS_Room.HandlePendingInvite"));
        }

        // 招待ルームへ飛ぶか決まるまで、招待メタデータや退室op、ログイン画面へ進める
        // 副作用を出さない。
        private async Task HandlePendingInviteAsync(string pastedCode = null)
        {
            // A pasted code skips the pending store. Without one, there is nothing to do unless
            // InviteLinkService holds a code.
            if (pastedCode == null && !InviteLinkService.HasPending)
            {
                return;
            }
            // A second invite that arrives while one is being handled is only recorded. A pending
            // code is not taken here, so it stays in InviteLinkService.
            if (inviteSwitchInProgress)
            {
                InviteLinkDiagnostics.Record("held", "room: 別の招待を処理中");
                return;
            }
            // The flag is set before the first await. The finally block clears it on every exit,
            // including the early returns.
            inviteSwitchInProgress = true;
            try
            {
                // TakePending can still return null if the code was consumed between the
                // HasPending check and this call.
                string code = pastedCode ?? InviteLinkService.TakePending();
                if (code == null)
                {
                    return;
                }
                // BringToFront is called while the diagnostic text is built, so recording this
                // entry also raises the main window.
                InviteLinkDiagnostics.Record(pastedCode != null ? "paste" : "take",
                    $"room code={InviteLinkDiagnostics.Code(code)} front({MainWindowForeground.BringToFront()})");

                CloudApiClient.InviteInfo info;
                try
                {
                    info = await session.CloudApi.GetInviteAsync(code);
                }
                catch (Exception ex)
                {
                    AppLog.Warn("Invite", "lookup failed in room", ex);
                    InviteLinkDiagnostics.Record("lookup",
                        "room failed " + ex.GetType().Name + ": " + ex.Message);
                    // API errors get a described message, and other exceptions show their raw
                    // message. The taken code is not kept, so the user has to open the link again.
                    string message = (ex as CloudApiException) is { } apiEx
                        ? CloudAccountUi.DescribeApiError(apiEx)
                        : ex.Message;
                    await CloudAccountUi.ShowErrorDialogAsync(XamlRoot,
                        "招待リンクを確認できませんでした",
                        "通信がうまくいかなかったようです。\n少し待ってから、もう一度リンクを開いてください。\n\n" + message);
                    return;
                }

                // sameRoom is computed before the validity check so it also appears in the lookup
                // diagnostics.
                bool sameRoom = info.RoomId == session.CloudRoom.RoomId;
                InviteLinkDiagnostics.Record("lookup", $"room valid={info.Valid} room={info.RoomId ?? "(閉じている)"} " +
                    $"members={info.MemberCount}/{info.MaxMembers?.ToString() ?? "-"} sameRoom={sameRoom}");
                if (!info.Valid)
                {
                    await CloudAccountUi.ShowErrorDialogAsync(XamlRoot,
                        "招待リンクが無効です",
                        "この招待リンクは無効か、有効期限が切れています。");
                    return;
                }
                // When the invite is for the room already joined, the code has been consumed and
                // nothing else happens.
                if (sameRoom)
                {
                    return; // すでにこのルームにいる
                }

                // The default button is Close, so pressing Enter keeps the user in the current
                // room.
                var dialog = new ContentDialog
                {
                    Title = "ほかのルームへの招待",
                    Content = $"ルーム「{info.RoomName}」に招待されています。\n\n現在のルームを退出して参加しますか？",
                    PrimaryButtonText = "退出して参加",
                    CloseButtonText = "このまま残る",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRoot,
                };
                // Show returns a handle; its Result is awaited, and the handle is also passed to
                // DescribeDialog for the diagnostic entry.
                var pending = DialogHost.Show(dialog);
                var result = await pending.Result;
                InviteLinkDiagnostics.Record("dialog", "room switch " +
                    InviteLinkDiagnostics.DescribeDialog(pending, result));
                if (result != ContentDialogResult.Primary)
                {
                    return;
                }
                // The code is marked confirmed before leaving starts. Every earlier exit leaves no
                // confirmed code behind.
                InviteLinkService.SetPendingConfirmed(code);
                LeaveAndNavigateToLogin(false, "invite");
            }
            finally
            {
                inviteSwitchInProgress = false;
            }
        }

        private void InviteMembersButton_Click(object sender, RoutedEventArgs e)
        {
            // Both the invite button and the menu item go through ShareInviteLinkAsync, so they
            // share its inviteInProgress guard.
            TaskExtensions.Forget(ShareInviteLinkAsync(), "LSSS_Room.ShareInviteLink");
        }

        private void CopyInviteLinkMenuItem_Click(object sender, RoutedEventArgs e)
        {
            TaskExtensions.Forget(ShareInviteLinkAsync(), "LSSS_Room.ShareInviteLink");
        }

        // メンバー管理メニューの「招待リンクをコピー」: 招待リンクを発行して
        // クリップボードへ入れ、確認トーストを出す (発行の共通処理)。
        private async Task ShareInviteLinkAsync()
        {
            // Clicks made while a link is still being issued are ignored.
            if (inviteInProgress)
            {
                return;
            }
            inviteInProgress = true;
            try
            {
                CloudRoomSession cloudRoom = session.CloudRoom;
                // An invite needs an active cloud room with a non-empty room id.
                if (!cloudRoom.IsActive || cloudRoom.RoomId.Length == 0)
                {
                    await CloudAccountUi.ShowErrorDialogAsync(XamlRoot, "招待できません", "ルームに接続されていません。");
                    return;
                }

                // EnsureSnsAccountAsync may sign in or switch accounts, so the user id is compared
                // before and after the call. If the account changed and the room is still active,
                // the room switches to a solo room and the header is refreshed before the invite
                // is created.
                string oldUserId = session.AuthStore.UserId;
                bool ready = await CloudAccountUi.EnsureSnsAccountAsync(XamlRoot,
                    "メンバーを招待する", "招待リンクを発行すると、リンクを知っている人だけがこのルームに参加できます。");
                string newUserId = session.AuthStore.UserId;
                bool accountChanged = !string.Equals(oldUserId, newUserId, StringComparison.Ordinal);
                if (ready && accountChanged && cloudRoom.IsActive)
                {
                    await cloudRoom.SwitchToSoloRoomAsync();
                    RefreshCloudRoomHeader();
                }
                if (!ready)
                {
                    return;
                }

                // RoomId is read after any solo switch, so the link points at the room the user is
                // in now.
                CloudApiClient.InviteResult invite = await session.CloudApi.CreateInviteAsync(cloudRoom.RoomId);
                var package = new DataPackage();
                package.SetText(invite.Url);
                Clipboard.SetContent(package);
                // The toast repeats the copied URL and adds validity text built from the expiry,
                // owner-scoped and persistent-room values.
                InviteLinkToast.Subtitle = invite.Url + "\n\nチャットなどに貼って共有してください ("
                    + InviteLinkPolicy.ValidityText(invite.ExpiresAt, invite.OwnerScoped, invite.PersistentRoom) + ")。";
                ShowCopyToast(InviteLinkToast, InviteLinkToastMs);
            }
            catch (CloudApiException ex)
            {
                // CloudApiException is caught first so its described text wins over the generic
                // message path.
                await ShowInviteErrorAsync(CloudAccountUi.DescribeApiError(ex));
            }
            catch (Exception ex)
            {
                await ShowInviteErrorAsync(ex.Message);
            }
            finally
            {
                inviteInProgress = false;
            }
        }

        // 招待リンク発行の失敗をダイアログで出す。
        private async Task ShowInviteErrorAsync(string message)
        {
            // Any failure while showing the dialog is ignored, so this error path never throws
            // from the fire-and-forget task.
            try
            {
                await CloudAccountUi.ShowErrorDialogAsync(XamlRoot, "招待リンクを発行できませんでした", message);
            }
            catch (Exception)
            {
            }
        }

        // 退出前の確認。状態が取れないときは確認なしで抜け、ダイアログが出せないときは残る。
        private async Task<bool> ConfirmLeaveRoomAsync()
        {
            int peerCount;
            bool recording;
            bool reconnecting;
            try
            {
                // Every card that is not the self card counts as a peer, including dummy cards.
                peerCount = Members.Count(m => !m.IsSelf);
                recording = PlaybackRecorder.Instance.IsRecording || MultiTrackRecorder.Instance.IsRecording;
                reconnecting = session.CloudRoom.IsReconnecting;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Room", "leave confirm state unavailable", ex);
                return true;
            }
            if (!RoomScreenPolicy.LeaveNeedsConfirmation(peerCount, recording, reconnecting))
            {
                return true;
            }
            // If a confirmation is already open, or there is no XamlRoot, the user stays in the
            // room instead of seeing a second dialog.
            if (leaveConfirmOpen || XamlRoot == null)
            {
                return false;
            }
            string body = RoomScreenPolicy.LeaveConfirmBody(peerCount, recording, reconnecting);
            leaveConfirmOpen = true;
            try
            {
                var dialog = new ContentDialog
                {
                    Title = "このルームから抜けますか？",
                    Content = body,
                    PrimaryButtonText = "抜けて他のルームを選ぶ",
                    CloseButtonText = "ルームに残る",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = XamlRoot,
                };
                // Only the primary button means leave; Close, Escape or any other result keeps the
                // user in the room.
                return await DialogHost.ShowAsync(dialog) == ContentDialogResult.Primary;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Room", "leave confirm dialog failed", ex);
                return false;
            }
            finally
            {
                // The flag is cleared on success, on a dialog failure and on cancel, so later
                // leave attempts can confirm again.
                leaveConfirmOpen = false;
            }
        }

        // 通信状態バナーはスナップショットの版か秒が変わったときだけ評価し直す。
        private void UpdateLinkOutageBanner(LinkOutageSnapshot snapshot, long now)
        {
            if (roomTeardownStarted)
            {
                return;
            }
            // The time is in milliseconds and is reduced to whole seconds. For example, 12345 and
            // 12999 both give 12, so a second call in that second with the same version returns
            // early.
            long second = now / 1000;
            if (snapshot.Version == linkBannerEvalVersion && second == linkBannerEvalSecond)
            {
                return;
            }
            linkBannerEvalVersion = snapshot.Version;
            linkBannerEvalSecond = second;
            // The peer notice is re-evaluated under the same throttle as the link banner.
            UpdatePeerNotice(snapshot, now);

            LinkBannerState state = LinkOutageText.DescribeBanner(snapshot, now,
                LinkOutageText.LineKindOf((byte)NetworkConnectionMonitor.Current.Kind));
            // A closed banner stays hidden for its serial and any earlier one. If the user closed
            // serial 7, a later non-active state with serial 7 is suppressed but serial 8 shows.
            // Active states and serial 0 are never suppressed.
            if (state.Kind != LinkBannerKind.Active && state.Serial != 0 && state.Serial <= linkBannerDismissedSerial)
            {
                state = default;
            }
            if (state.Kind == LinkBannerKind.None)
            {
                HideLinkOutageBanner();
                return;
            }
            // Outage telemetry is sent only on entering Active. Unstable telemetry is sent once
            // per serial, tracked apart from the displayed serial.
            if (state.Kind == LinkBannerKind.Active && linkBannerKind != LinkBannerKind.Active)
            {
                Telemetry.ErrorShown("link_outage_self", null, null);
            }
            if (state.Kind == LinkBannerKind.Unstable && state.Serial != linkBannerTelemetryUnstableSerial)
            {
                linkBannerTelemetryUnstableSerial = state.Serial;
                Telemetry.ErrorShown("link_unstable_self", null, null);
            }
            // Severity, closability and the log line change only when the kind or serial changes.
            // Active uses the Error severity and cannot be closed.
            if (state.Kind != linkBannerKind || state.Serial != linkBannerSerial)
            {
                LinkOutageInfoBar.Severity = state.Kind switch
                {
                    LinkBannerKind.Active => InfoBarSeverity.Error,
                    LinkBannerKind.Unstable => InfoBarSeverity.Warning,
                    _ => InfoBarSeverity.Informational,
                };
                LinkOutageInfoBar.IsClosable = state.Kind != LinkBannerKind.Active;
                AppLog.Info("Room", $"link outage banner: {state.Kind} ({state.Title})");
            }
            linkBannerKind = state.Kind;
            linkBannerSerial = state.Serial;
            // Each property is compared before it is set, so the per-second calls do not rewrite
            // unchanged bar contents.
            if (!string.Equals(LinkOutageInfoBar.Title, state.Title, StringComparison.Ordinal))
            {
                LinkOutageInfoBar.Title = state.Title;
            }
            if (!string.Equals(LinkOutageInfoBar.Message, state.Message, StringComparison.Ordinal))
            {
                LinkOutageInfoBar.Message = state.Message;
            }
            if (LinkOutageInfoBar.Visibility != Visibility.Visible)
            {
                LinkOutageInfoBar.Visibility = Visibility.Visible;
            }
            if (!LinkOutageInfoBar.IsOpen)
            {
                LinkOutageInfoBar.IsOpen = true;
            }
        }

        private void HideLinkOutageBanner()
        {
            // The kind and serial are reset so the next shown state counts as a change and gets
            // its severity applied again. UI writes are skipped when the bar is already closed and
            // collapsed.
            linkBannerKind = LinkBannerKind.None;
            linkBannerSerial = 0;
            if (!LinkOutageInfoBar.IsOpen && LinkOutageInfoBar.Visibility == Visibility.Collapsed)
            {
                return;
            }
            LinkOutageInfoBar.IsOpen = false;
            LinkOutageInfoBar.Visibility = Visibility.Collapsed;
        }

        private void LinkOutageInfoBar_CloseButtonClick(InfoBar sender, object args)
        {
            // The dismissed serial only moves up, so closing an older banner never brings back a
            // newer one that was already dismissed.
            linkBannerDismissedSerial = Math.Max(linkBannerDismissedSerial, linkBannerSerial);
            AppLog.Info("Room", $"link outage banner closed by user ({linkBannerKind})");
            HideLinkOutageBanner();
        }

        private void ResetPeerNotices()
        {
            peerNotices.Reset();
            HidePeerNotice();
        }

        private void NotePeerJoinedForNotice(ConnectionInfo conn)
        {
            // The name and tick are captured on the calling thread and recorded later on the UI
            // queue. The teardown check runs inside the queued work because teardown may start in
            // between.
            if (conn.IsMe)
            {
                return;
            }
            string name = conn.UserName;
            long now = Environment.TickCount64;
            dispatcherQueue.TryEnqueue(() =>
            {
                if (!roomTeardownStarted)
                {
                    peerNotices.NoteJoined(name, now);
                }
            });
        }

        private void NotePeerLeftForNotice(ConnectionInfo conn)
        {
            if (conn.IsMe)
            {
                return;
            }
            string name = conn.UserName;
            long now = Environment.TickCount64;
            // The last receive tick is read now, at the moment of leaving, and passed to NoteLeft
            // with the name and time.
            long lastRecv = conn.LastRecvAnyTick;
            dispatcherQueue.TryEnqueue(() =>
            {
                if (!roomTeardownStarted)
                {
                    peerNotices.NoteLeft(name, now, lastRecv);
                }
            });
        }

        private void UpdatePeerNotice(LinkOutageSnapshot snapshot, long now)
        {
            // Describe is given a test for whether a named peer is playing a local BGM copy. A
            // name with no matching connection counts as not playing.
            PeerNoticeState notice = peerNotices.Describe(snapshot, now, name =>
            {
                ConnectionInfo conn = client.GetConnectionByName(name);
                return conn != null && BgmFollowService.IsPlayingLocalCopy(conn);
            });
            if (notice.Kind == PeerNoticeKind.None)
            {
                HidePeerNotice();
                return;
            }
            // Severity and logging follow a change of kind or key, not changes in the title or
            // message text.
            if (notice.Kind != peerNoticeKind || !string.Equals(notice.Key, peerNoticeKey, StringComparison.Ordinal))
            {
                PeerNoticeInfoBar.Severity = notice.Tone switch
                {
                    PeerNoticeTone.Warning => InfoBarSeverity.Warning,
                    PeerNoticeTone.Success => InfoBarSeverity.Success,
                    _ => InfoBarSeverity.Informational,
                };
                AppLog.Info("Room", $"peer notice: {notice.Kind} ({notice.Title})");
            }
            peerNoticeKind = notice.Kind;
            peerNoticeKey = notice.Key;
            if (!string.Equals(PeerNoticeInfoBar.Title, notice.Title, StringComparison.Ordinal))
            {
                PeerNoticeInfoBar.Title = notice.Title;
            }
            if (!string.Equals(PeerNoticeInfoBar.Message, notice.Message, StringComparison.Ordinal))
            {
                PeerNoticeInfoBar.Message = notice.Message;
            }
            if (PeerNoticeInfoBar.Visibility != Visibility.Visible)
            {
                PeerNoticeInfoBar.Visibility = Visibility.Visible;
            }
            if (!PeerNoticeInfoBar.IsOpen)
            {
                PeerNoticeInfoBar.IsOpen = true;
            }
        }

        private void HidePeerNotice()
        {
            peerNoticeKind = PeerNoticeKind.None;
            // An empty key goes with the None kind; the close handler passes this key to Dismiss.
            peerNoticeKey = "";
            if (!PeerNoticeInfoBar.IsOpen && PeerNoticeInfoBar.Visibility == Visibility.Collapsed)
            {
                return;
            }
            PeerNoticeInfoBar.IsOpen = false;
            PeerNoticeInfoBar.Visibility = Visibility.Collapsed;
        }

        private void PeerNoticeInfoBar_CloseButtonClick(InfoBar sender, object args)
        {
            // Dismiss must run before HidePeerNotice, which clears peerNoticeKey.
            peerNotices.Dismiss(peerNoticeKey);
            AppLog.Info("Room", $"peer notice closed by user ({peerNoticeKind})");
            HidePeerNotice();
        }

        internal object CaptureLinkOutageUi()
        {
            // The self card is skipped, so only peers' communication text and tooltips are
            // captured.
            var membersUi = new List<object>();
            foreach (var m in Members)
            {
                if (m.IsSelf)
                {
                    continue;
                }
                membersUi.Add(new
                {
                    m.Name,
                    m.CommsStateText,
                    m.CommsStateToolTip,
                });
            }
            // A closed bar is reported as Kind "None" with empty strings, and null titles or
            // messages become "", so the result keeps a fixed shape.
            return new
            {
                Banner = LinkOutageInfoBar.IsOpen
                    ? new
                    {
                        Kind = linkBannerKind.ToString(),
                        Title = LinkOutageInfoBar.Title ?? "",
                        Message = LinkOutageInfoBar.Message ?? "",
                        Closable = LinkOutageInfoBar.IsClosable,
                    }
                    : new { Kind = "None", Title = "", Message = "", Closable = false },
                Peer = PeerNoticeInfoBar.IsOpen
                    ? new
                    {
                        Kind = peerNoticeKind.ToString(),
                        Title = PeerNoticeInfoBar.Title ?? "",
                        Message = PeerNoticeInfoBar.Message ?? "",
                    }
                    : new { Kind = "None", Title = "", Message = "" },
                Members = membersUi,
            };
        }

        private async void MemberIndividualFxToggle_Click(object sender, RoutedEventArgs e)
        {
            // The handler is async void, so the whole body is wrapped and any failure is logged
            // and shown as a toast instead of escaping.
            try
            {
                bool enabled = MemberIndividualFxToggle.IsChecked == true;
                // Confirmation is needed only when turning the feature off while the self strip or
                // any peer strip has an active effect. On cancel the toggle is checked again and
                // no setting changes.
                if (!enabled &&
                    (appSetting.sessionSetting.selfMonitorChannelStrip.HasActiveEffect() ||
                     appSetting.sessionSetting.peerChannelStrips.Any(x => x.HasActiveEffect())))
                {
                    var confirm = new ContentDialog
                    {
                        Title = "メンバー個別のFxをOFFにしますか？",
                        Content = "メンバーごとのリバーブ、PAN、メンバーFx設定を既定値へ戻します。音量とミュートは保持されます。",
                        PrimaryButtonText = "OFFにしてリセット",
                        CloseButtonText = "キャンセル",
                        DefaultButton = ContentDialogButton.Close,
                        XamlRoot = XamlRoot,
                    };
                    if (await DialogHost.ShowAsync(confirm) != ContentDialogResult.Primary)
                    {
                        MemberIndividualFxToggle.IsChecked = true;
                        return;
                    }
                }
                appSetting.sessionSetting.memberIndividualFxEnabled = enabled;
                appSetting.sessionSetting.memberIndividualFxModeInitialized = true;
                // On reset, the self strip is committed first, then each peer strip is reset and
                // applied again by its user name.
                if (MemberAudioModePolicy.ShouldResetIndividualEffects(enabled))
                {
                    appSetting.sessionSetting.selfMonitorChannelStrip.ResetEffects();
                    ChannelStripSettings.CommitSelfChange();
                    foreach (var peer in appSetting.sessionSetting.peerChannelStrips)
                    {
                        peer.ResetEffects();
                        ChannelStripSettings.ApplyToPeer(peer.userName);
                    }
                }
                // The cards are refreshed after the settings change, and the settings are saved
                // once at the end.
                foreach (var m in Members)
                {
                    m.RefreshStripState();
                    m.RefreshMemberCardModes();
                }
                appSetting.Save();
            }
            catch (Exception ex)
            {
                AppLog.Error("Room", "member individual fx toggle failed", ex);
                Toast.Show("メンバー個別Fxの切り替えに失敗しました", ToastLevel.Error, App.MainWindow, 4200);
            }
        }


        internal void ApplySelfBroadcastVolumeFromCard(double linearValue)
        {
            // The value is clamped to 0..MaxFaderLinear. While isInitializingUi is set, the call
            // does nothing, so no value is stored, applied or saved.
            float value = (float)Math.Clamp(linearValue, 0, MeterMath.MaxFaderLinear);
            if (isInitializingUi)
            {
                return;
            }
            appSetting.sessionSetting.selfBroadcastVolume = value;
            appSetting.sessionSetting.selfBroadcastVolumeInitialized = true;
            ApplySelfBroadcastVolumeToStream(value);
            appSetting.Save();
        }

        private void SeparateMemberVolumeToggle_Click(object sender, RoutedEventArgs e)
        {
            bool separate = SeparateMemberVolumeToggle.IsChecked == true;
            // On a mode switch, each peer's voice and BGM broadcast volumes and the self broadcast
            // volume are derived again from the monitor volumes by the policy.
            foreach (var peer in appSetting.sessionSetting.peerChannelStrips)
            {
                peer.broadcastVolume = (float)MemberAudioModePolicy.ResolveBroadcastVolumeAfterModeChange(peer.volume);
                peer.broadcastVolumeInitialized = true;
                peer.bgmBroadcastVolume = (float)MemberAudioModePolicy.ResolveBroadcastVolumeAfterModeChange(peer.bgmVolume);
            }
            appSetting.sessionSetting.selfBroadcastVolume = (float)MemberAudioModePolicy.ResolveBroadcastVolumeAfterModeChange(
                appSetting.sessionSetting.selfMonitorVolume);
            appSetting.sessionSetting.selfBroadcastVolumeInitialized = true;
            appSetting.sessionSetting.separateMonitorBroadcastMemberVolume = separate;
            // The cards copy Volume into BroadcastVolume. The self value goes to the outgoing
            // stream, and each peer is applied again by name.
            foreach (var member in Members)
            {
                member.BroadcastVolume = member.Volume;
                member.RefreshMemberCardModes();
                member.RefreshStripState();
                if (member.IsSelf)
                {
                    ApplySelfBroadcastVolumeToStream((float)member.BroadcastVolume);
                }
                else
                {
                    ChannelStripSettings.ApplyToPeer(member.Name);
                }
            }
            appSetting.Save();
        }

        private RoomMemberViewModel EnsureSelfCard()
        {
            // The self card is created once and cached; later calls return the same instance.
            if (selfCard != null)
            {
                return selfCard;
            }
            var card = new RoomMemberViewModel { IsSelf = true, Name = session.AuthStore.DisplayName ?? "" };
            card.SetMembersRef(Members);
            card.SetMicOffsetMs(appSetting.sessionSetting.micOffsetMs);
            card.RestoreChannelStripSettings();
            selfCard = card;
            // Inserting at index 0 keeps the self card first in Members.
            Members.Insert(0, card);
            return card;
        }

        private void RefreshMemberList()
        {
            var me = client.GetMyConnection();
            // A stored figure override is applied again only when the connection does not have
            // one.
            if (me != null && selfFigureOverride != null && me.FigureOverride == null)
                me.FigureOverride = selfFigureOverride;
            if (me != null && me.UserId == session.AuthStore.UserId)
                me.Avatar = session.AuthStore.AvatarUrl;
            var conns = client.GetConnections();
            var activeConnNames = new HashSet<string>();

            var card = EnsureSelfCard();
            card.Ipv6RouteActive = me != null && me.AddressV6.Length > 0;
            // The self card is marked owner when its connection role is "owner" (case-insensitive)
            // or the cloud room says the user owns it.
            card.IsRoomOwner = (me != null && string.Equals(me.Role, "owner", StringComparison.OrdinalIgnoreCase))
                || session.CloudRoom.IsOwner;
            // The connection's user name replaces the card name only when it is non-empty;
            // otherwise the display name set at creation remains.
            if (me != null && !string.IsNullOrEmpty(me.UserName)) card.Name = me.UserName;
            card.UserId = me?.UserId ?? session.AuthStore.UserId;
            card.SetAvatar(me?.Avatar ?? "");
            card.FigureUrl = me?.EffectiveFigure ?? "";

            foreach (var conn in conns)
            {
                if (conn == me) continue;
                activeConnNames.Add(conn.UserName);
                // Peers are matched to cards by user name, so connections sharing a name update
                // one card. New cards restore their saved strip settings, and existing cards make
                // sure their peer stream settings exist.
                RoomMemberViewModel vm = Members.FirstOrDefault(m => !m.IsSelf && m.Name == conn.UserName);
                if (vm == null)
                {
                    vm = new RoomMemberViewModel { Name = conn.UserName, UserId = conn.UserId };
                    vm.SetAvatar(conn.Avatar);
                    vm.FigureUrl = conn.EffectiveFigure;
                    vm.SetMembersRef(Members);
                    vm.IsRoomOwner = string.Equals(conn.Role, "owner", StringComparison.OrdinalIgnoreCase);
                    vm.RestoreChannelStripSettings();
                    Members.Add(vm);
                }
                else
                {
                    vm.UserId = conn.UserId;
                    vm.SetAvatar(conn.Avatar);
                    vm.FigureUrl = conn.EffectiveFigure;
                    vm.IsRoomOwner = string.Equals(conn.Role, "owner", StringComparison.OrdinalIgnoreCase);
                    ChannelStripSettings.EnsurePeerStreamSettings(conn.UserName);
                }
            }

            bool roomManager = session.CloudRoom.IsOwner;
            foreach (var member in Members)
            {
                // Every card, the self card included, gets the same management right from the
                // cloud owner flag.
                member.CanManageMembers = roomManager;
            }

            // Removal runs backwards so indexes stay valid. Dummy cards and the self card are
            // kept. Buffer requests for a departed peer are cleared before its card is removed.
            for (int i = Members.Count - 1; i >= 0; i--)
            {
                if (!Members[i].IsDummy && !Members[i].IsSelf && !activeConnNames.Contains(Members[i].Name))
                {
                    OnPeerLeftForBufferRequests(Members[i].Name);
                    Members.RemoveAt(i);
                }
            }

            // After the list is reconciled, the empty state, room text, avatar overlay, world
            // network and world members are updated. BuildAvatarMembers is called once for each
            // consumer.
            UpdateMemberEmptyState();

            UpdateRoomInfoText();
            AvatarOverlayController.Instance.SyncMembers(BuildAvatarMembers());
            ConfigureWorldNetwork();
            WorldController.Instance.SyncMembers(BuildAvatarMembers());
        }
    }
}
