/*
 * Handles four room UI features: relaxing receive-warning thresholds with an undo, the notice bar
 * for diagnostic replies, the display-mode menu, and avatar reactions. Members are matched by a
 * string key built from the user id or display name. Sending a reaction shows it locally first and
 * updates pinned state right away. Burst reactions are batched per kind and target for 70 ms, then
 * broadcast to every other connection and sent once more after EmoteResendMs. On receipt, packets
 * are decoded, moved to the UI thread, deduplicated per source by event id, and then shown or
 * pinned. nextEmoteEventId, pendingEmotes, pinnedEmotes and recentEmoteEvents are the shared state
 * between these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;
using PribeZa.Mcp;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RoomImage = Microsoft.UI.Xaml.Controls.Image;

namespace PribeZa;

public sealed partial class LSSS_Room
{
    // ---- 受信警告のしきい値 ----

    private async void ReceiveWarnRelaxButton_Click(object sender, RoutedEventArgs e)
    {
        // The observations come from the last local diagnosis. Without any there is nothing to
        // base new thresholds on, so the click does nothing.
        var observations = lastLocalDiagnosisResult?.ReceiveWarnObservations;
        if (observations is null || observations.Count == 0)
            return;
        try
        {
            var s = appSetting.sessionSetting;
            // All four values are captured as one tuple for the undo action, so undo restores both
            // the loss and late settings even when only one kind was relaxed.
            var before = (s.warnLossPerSec, s.warnLossPercent, s.warnLatePerSec, s.warnLatePercent);
            var changes = new List<string>(2);
            // Each kind is relaxed separately from its own observations. The largest per-second
            // value and the largest fraction are taken independently, so they may come from
            // different observations.
            var loss = observations.Where(o => o.Kind == "loss").ToList();
            if (loss.Count > 0)
            {
                (s.warnLossPerSec, s.warnLossPercent) = ReceiveWarnThresholds.Relax(
                    s.warnLossPerSec,
                    s.warnLossPercent,
                    loss.Max(o => o.PerSec),
                    loss.Max(o => o.Fraction));
                changes.Add("欠けは " + ReceiveWarnThresholds.Describe(s.warnLossPerSec, s.warnLossPercent));
            }
            var late = observations.Where(o => o.Kind == "late").ToList();
            if (late.Count > 0)
            {
                (s.warnLatePerSec, s.warnLatePercent) = ReceiveWarnThresholds.Relax(
                    s.warnLatePerSec,
                    s.warnLatePercent,
                    late.Max(o => o.PerSec),
                    late.Max(o => o.Fraction));
                changes.Add("遅延は " + ReceiveWarnThresholds.Describe(s.warnLatePerSec, s.warnLatePercent));
            }
            // The settings are saved before the settings window is reloaded and diagnostics are
            // rerun, so undo and the next launch both start from the persisted values.
            appSetting.Save();
            AppLog.Info("Room", "receive warn thresholds relaxed: " + string.Join(" / ", changes));
            ReloadSettingWindowBufferControls();
            // The toast offers an undo for 8000 ms. The undo writes the tuple back and then runs
            // the same save, reload and diagnostics sequence as the relax path.
            Toast.ShowWithAction(
                "警告の目安を、" + string.Join("、", changes) + " にしました",
                "元に戻す",
                () =>
                {
                    (s.warnLossPerSec, s.warnLossPercent, s.warnLatePerSec, s.warnLatePercent) = before;
                    appSetting.Save();
                    AppLog.Info("Room", "receive warn thresholds restored");
                    ReloadSettingWindowBufferControls();
                    lastDiagBadgeSignature = null;
                    // Inside the undo callback, diagnostics are not awaited (Forget). The badge
                    // check therefore restarts right away instead of after diagnostics finish.
                    TaskExtensions.Forget(RunSelfDiagnosticsAsync(), "LSSS_Room.ReceiveWarnRestore");
                    StartDiagBadgeCheck(true);
                },
                ToastLevel.Success,
                App.MainWindow,
                8000);
            // The stored badge signature is reset to null before diagnostics rerun and the badge
            // check restarts with true.
            lastDiagBadgeSignature = null;
            // Diagnostics are awaited here, so an exception from them also lands in the catch
            // below and shows the error toast, even though the thresholds were already saved.
            await RunSelfDiagnosticsAsync();
            StartDiagBadgeCheck(true);
        }
        catch (Exception ex)
        {
            AppLog.Error("Room", "relaxing receive warn thresholds failed", ex);
            Toast.Show("警告しきい値を変えられませんでした", ToastLevel.Error, App.MainWindow, 4200);
        }
    }

    private static void ReloadSettingWindowBufferControls()
    {
        // The settings window may not be open, in which case there is nothing to refresh.
        var setting = LSSS_Setting.Instance;
        if (setting is null)
            return;
        // The settings window can belong to a different dispatcher. The reload runs directly when
        // already on that thread and is enqueued otherwise; the enqueue result is ignored.
        if (setting.DispatcherQueue.HasThreadAccess)
        {
            setting.ReloadBufferControlsFromSettings();
            return;
        }
        _ = setting.DispatcherQueue.TryEnqueue(setting.ReloadBufferControlsFromSettings);
    }

    // ---- 診断への返信 ----

    private void UpdateDiagReplyNotice()
    {
        // Once the room has begun tearing down, the InfoBar is left alone.
        if (roomTeardownStarted)
            return;
        bool show = DiagReplyInbox.ShouldShowNotice;
        string message = show ? DiagReplyInbox.NoticeMessage : "";
        // The last shown state is cached, so repeated calls touch the InfoBar only when its
        // visibility or text actually changes. When hidden, the cached message is the empty
        // string.
        if (show == diagReplyNoticeShowing && message == diagReplyNoticeMessage)
            return;
        diagReplyNoticeShowing = show;
        diagReplyNoticeMessage = message;
        if (show)
        {
            DiagReplyInfoBar.Title = "運営からの返信が届いています";
            DiagReplyInfoBar.Message = message;
            DiagReplyReadButton.Content = "読む";
            DiagReplyInfoBar.Visibility = Visibility.Visible;
            DiagReplyInfoBar.IsOpen = true;
            return;
        }
        DiagReplyInfoBar.IsOpen = false;
        DiagReplyInfoBar.Visibility = Visibility.Collapsed;
    }

    private async void DiagReplyReadButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The notice is refreshed whether or not the reply view succeeded, so it can disappear
            // once the replies have been read.
            await DiagReplyUi.ShowAsync(XamlRoot);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "diag reply view failed", ex);
        }
        UpdateDiagReplyNotice();
    }

    private void DiagReplyInfoBar_CloseButtonClick(InfoBar sender, object args)
    {
        // Dismissing in the inbox comes first, so the following refresh reads the updated
        // ShouldShowNotice.
        DiagReplyInbox.DismissNotice();
        UpdateDiagReplyNotice();
    }

    internal object CaptureDiagReplyNoticeUi()
    {
        bool open = DiagReplyInfoBar.IsOpen;
        // Title and message are reported as empty strings while the bar is closed, even if old
        // text is still set on the control.
        string title = DiagReplyInfoBar.IsOpen ? DiagReplyInfoBar.Title ?? "" : "";
        string message = DiagReplyInfoBar.IsOpen ? DiagReplyInfoBar.Message ?? "" : "";
        return new { IsOpen = open, Title = title, Message = message };
    }

    // ---- 表示モード ----

    internal void ApplyDisplayModeIconSetting()
    {
        DisplayModeIconButton.Visibility = appSetting.uiSetting.showDisplayModeIcon
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void DisplayModeIconMenu_Opening(object sender, object e)
    {
        if (sender is not MenuFlyout flyout)
            return;
        // The menu items are rebuilt every time it opens. Modes 0, 1 and 2 map to the three
        // experience levels.
        WinUiMenuRenderer.Fill(flyout.Items, new List<MenuAction>
        {
            ExperienceModeAction("かんたん", 0),
            ExperienceModeAction("標準", 1),
            ExperienceModeAction("詳細", 2),
            new MenuAction(
                "（この表示を隠す）",
                true,
                () =>
                {
                    // Hiding is persisted, then both this room's button and the settings window
                    // toggle are synced to the new value.
                    appSetting.uiSetting.showDisplayModeIcon = false;
                    appSetting.Save();
                    ApplyDisplayModeIconSetting();
                    LSSS_Setting.Instance?.RefreshDisplayModeIconToggle();
                },
                true,
                null,
                null,
                null,
                null,
                false,
                MenuCheck.None,
                MenuAccent.None,
                null,
                false)
        });
    }

    // ---- アバターのリアクション ----

    // 名前が変わっても同一人物の参照を保つ。UserIdを持たない相手は
    // 表示名で対応づける。
    private static string EmoteMemberKey(RoomMemberViewModel member)
    {
        // A member with a non-empty UserId uses it as the key. Otherwise the key is "name:" plus
        // the name, so a member with no id named "A" gets "name:A". The connection key below uses
        // the same scheme, so a packet's sender can be matched to a member.
        return member.UserId is { Length: > 0 } id ? id : "name:" + member.Name;
    }

    private static string EmoteConnectionKey(ConnectionInfo conn)
    {
        return conn.UserId is { Length: > 0 } id ? id : "name:" + conn.UserName;
    }

    private RoomMemberViewModel? FindEmoteMember(string key)
    {
        // This is a linear search that skips dummy cards. The first match wins, so two id-less
        // members with the same name both resolve to the first one.
        foreach (var m in Members)
            if (!m.IsDummy && string.Equals(EmoteMemberKey(m), key, StringComparison.Ordinal))
                return m;
        return null;
    }

    private void MemberAvatar_Loaded(object sender, RoutedEventArgs e)
    {
        // Visuals are held weakly and keyed by view model, so this map does not keep unloaded
        // elements alive.
        if (sender is FrameworkElement fe && fe.DataContext is RoomMemberViewModel m)
            emoteAvatarVisuals[m] = new WeakReference<FrameworkElement>(fe);
    }

    private void MemberAvatar_Unloaded(object sender, RoutedEventArgs e)
    {
        // The entry is removed only if it still points at this element. A new element for the same
        // member may have loaded before the old one unloads, and removing unconditionally would
        // drop that newer entry.
        if (sender is FrameworkElement fe && fe.DataContext is RoomMemberViewModel m &&
            emoteAvatarVisuals.TryGetValue(m, out var weak) &&
            weak.TryGetTarget(out var target) && ReferenceEquals(target, fe))
            _ = emoteAvatarVisuals.Remove(m);
    }

    private void MemberAvatar_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe ||
            fe.DataContext is not RoomMemberViewModel m ||
            m.IsDummy)
            return;
        // Marking the event handled stops it routing to ancestors. If no cursor position is
        // available, no picker opens.
        e.Handled = true;
        var point = RoomMemberViewModel.GetCursorScreenPositionForHost();
        if (point is PointInt32 p)
            OpenAvatarEmotePicker(EmoteMemberKey(m), p.X, p.Y);
    }

    private void OpenAvatarEmotePicker(string targetKey, int screenX, int screenY)
    {
        // Room avatars get neither the audio footer nor the avatar switcher. The world variant
        // always allows the switcher.
        OpenAvatarEmotePickerCore(targetKey, screenX, screenY, false, false);
    }

    private void OpenWorldAvatarEmotePicker(
        string targetKey,
        int screenX,
        int screenY,
        bool showAudioControls)
    {
        OpenAvatarEmotePickerCore(
            targetKey,
            screenX,
            screenY,
            showAudioControls,
            true);
    }

    private void OpenAvatarEmotePickerCore(
        string targetKey,
        int screenX,
        int screenY,
        bool showAudioControls,
        bool showAvatarSwitcher)
    {
        // The target is looked up again by key, so a member that has left since the click is
        // ignored.
        var target = FindEmoteMember(targetKey);
        if (target is null || target.IsDummy)
            return;
        // Opening the picker on your own card removes your current pinned reaction.
        if (target.IsSelf)
            BeginClearPinnedEmote(target);
        // Only one picker exists at a time. The previous one is closed before the new one is
        // assigned.
        avatarEmotePickerWindow?.ClosePicker();
        Action? stopAudioFooter = null;
        FrameworkElement? audioFooter = showAudioControls
            ? CreateWorldAudioFooter(target, out stopAudioFooter)
            : null;
        // The motion strip needs the world picker, your own card and a VRM avatar. When it is
        // shown, the plain switch strip is not built; switching instead goes through the strip's
        // button, which is passed only when at least two avatars exist.
        bool canMotion = showAvatarSwitcher &&
            target.IsSelf &&
            WorldController.Instance.IsVrmAvatar(
                EmoteMemberKey(target));
        bool canSwitchAvatar = showAvatarSwitcher &&
            target.IsSelf && AvatarLibrary.Count >= 2;
        AvatarSwitchStrip? avatarStrip = canSwitchAvatar && !canMotion
            ? new AvatarSwitchStrip()
            : null;
        var vrmStrip = canMotion ? new VrmMotionStrip(
            clip => PlayVrmEmote(clip),
            () =>
            {
                WorldVrmMotionHub.StopLocalClip(
                    Environment.TickCount64);
            },
            pose => WorldController.Instance
                .SetVrmIdlePose(pose),
            () =>
            {
                avatarEmotePickerWindow?.ClosePicker();
                WorldController.Instance
                    .OpenVrmSettings("Idle");
            },
            canSwitchAvatar
                ? () =>
                {
                    avatarEmotePickerWindow?.ClosePicker();
                    AvatarPickerWindow.ShowPicker();
                }
                : null,
            face =>
            {
                // Face changes are ignored while the motion hub is blocked.
                if (!WorldVrmMotionHub.Blocked)
                    WorldVrmMotionHub.SetLocalFace(
                        face,
                        Environment.TickCount64);
            },
            () => WorldVrmMotionHub.LocalFace)
            : null;
        // Picking a reaction sends a burst to the target. Pinning is offered only on your own
        // card.
        var window = new AvatarEmotePickerWindow(
            DispatcherQueue,
            kind => BeginSendEmote(target, kind),
            target.IsSelf ? kind => BeginPinEmote(target, kind) : null,
            audioFooter,
            avatarStrip,
            vrmStrip);
        WindowEventHooks.AddClosed(window, (_, _) =>
        {
            // The footer's polling timer is stopped when the window closes. The field is cleared
            // only if no newer picker has replaced this window.
            stopAudioFooter?.Invoke();
            if (ReferenceEquals(avatarEmotePickerWindow, window))
                avatarEmotePickerWindow = null;
        });
        avatarEmotePickerWindow = window;
        window.ShowAt(screenX, screenY);
    }

    private FrameworkElement CreateWorldAudioFooter(
        RoomMemberViewModel target,
        out Action stop)
    {
        // The callbacks capture the key rather than the view model, so volume and mute go to
        // whichever member currently owns that key.
        string targetKey = EmoteMemberKey(target);
        var meter = new VolumeFaderMeter
        {
            Level = target.Level,
            Volume = target.Volume,
            Width = 296,
            ShowFader = true,
            ShowDbText = true,
            MeterHeight = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        meter.VolumeChangedByUser += (_, value) =>
            SetWorldAvatarVolume(targetKey, value);

        RoomImage? speakerIcon = null;
        FontIcon? monitorIcon = null;
        FrameworkElement audioMarkIcon;
        if (target.IsSelf)
        {
            monitorIcon = new FontIcon
            {
                FontFamily = IconGlyphs.FontFamily,
                Glyph = target.SelfMonitorGlyph,
                FontSize = 28,
                Opacity = 0.75
            };
            audioMarkIcon = monitorIcon;
        }
        else
        {
            speakerIcon = new RoomImage
            {
                Source = target.MuteIcon,
                Width = 34,
                Height = 34
            };
            audioMarkIcon = speakerIcon;
        }
        var mute = new ToggleButton
        {
            Content = audioMarkIcon,
            IsChecked = target.IsMuted,
            Width = 48,
            Height = 48,
            Padding = new Thickness(5),
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTipService.SetToolTip(mute, target.IsSelf
            ? "自分の音を聴く / 聴かない"
            : "この人の音をミュート / 解除");
        mute.Click += (_, _) => ToggleWorldAvatarMute(targetKey);

        var audioRow = new Grid
        {
            Padding = new Thickness(8, 4, 8, 6)
        };
        audioRow.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        audioRow.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        Grid.SetColumn(meter, 1);
        meter.Margin = new Thickness(8, 0, 0, 0);
        audioRow.Children.Add(mute);
        audioRow.Children.Add(meter);

        // A 50 ms repeating timer copies the member's level, volume, mute state and icon into the
        // controls. Each value is assigned only when it differs, and volume uses a 0.0001
        // tolerance. The timer runs until the caller invokes the returned stop action.
        DispatcherQueueTimer animationTimer = DispatcherQueue.CreateTimer();
        animationTimer.Interval = TimeSpan.FromMilliseconds(50);
        animationTimer.IsRepeating = true;
        animationTimer.Tick += (_, _) =>
        {
            meter.Level = target.Level;
            if (Math.Abs(meter.Volume - target.Volume) > 0.0001)
                meter.Volume = target.Volume;
            if (mute.IsChecked != target.IsMuted)
                mute.IsChecked = target.IsMuted;
            if (speakerIcon is not null &&
                speakerIcon.Source != target.MuteIcon)
                speakerIcon.Source = target.MuteIcon;
            if (monitorIcon is not null &&
                monitorIcon.Glyph != target.SelfMonitorGlyph)
                monitorIcon.Glyph = target.SelfMonitorGlyph;
        };
        animationTimer.Start();
        stop = animationTimer.Stop;
        return new StackPanel
        {
            Children =
            {
                new Border
                {
                    Height = 1,
                    Background = new SolidColorBrush(
                        ColorHelper.FromArgb(68, 255, 255, 255))
                },
                audioRow
            }
        };
    }

    private void SetWorldAvatarVolume(string targetKey, double value)
    {
        FindEmoteMember(targetKey)?.SetVolumeFromWorld(value);
    }

    private void ToggleWorldAvatarMute(string targetKey)
    {
        FindEmoteMember(targetKey)?.ToggleMuteFromWorld();
    }

    // ---- 送信 ----

    // 常駐リアクションは自分のカードだけについて、
    // 部屋でも奥の世界でも反映する。
    private void BeginPinEmote(RoomMemberViewModel target, EmoteKind kind)
    {
        // A pin is only allowed on your own card with a defined kind and a non-blank key.
        if (target.IsDummy || !target.IsSelf || !EmoteProtocol.IsDefined(kind))
            return;
        string targetKey = EmoteMemberKey(target);
        if (String.IsNullOrWhiteSpace(targetKey))
            return;
        // The counter is incremented for every packet. Both the immediate send and the resend
        // reuse this id, so receivers drop the second copy.
        uint eventId = ++nextEmoteEventId;
        ApplyPinnedEmote(targetKey, kind);
        try
        {
            byte[] packet = EmoteProtocol.EncodePinned(
                kind,
                eventId,
                targetKey);
            BroadcastEmotePacket(packet);
            TaskExtensions.Forget(ResendEmotePacketAsync(packet), "LSSS_Room.ResendEmotePacket");
        }
        catch (Exception)
        {
        }
    }

    private void BeginClearPinnedEmote(RoomMemberViewModel target)
    {
        if (target.IsDummy || !target.IsSelf)
            return;
        string targetKey = EmoteMemberKey(target);
        // If nothing is pinned this returns without sending, so opening the picker does not
        // broadcast a needless clear.
        if (String.IsNullOrWhiteSpace(targetKey) ||
            !pinnedEmotes.ContainsKey(targetKey))
            return;
        uint eventId = ++nextEmoteEventId;
        ApplyClearPinnedEmote(targetKey);
        try
        {
            byte[] packet = EmoteProtocol.EncodeClearPinned(
                eventId,
                targetKey);
            BroadcastEmotePacket(packet);
            TaskExtensions.Forget(ResendEmotePacketAsync(packet), "LSSS_Room.ResendEmotePacket");
        }
        catch (Exception)
        {
        }
    }

    private void BeginSendEmote(RoomMemberViewModel target, EmoteKind kind)
    {
        // The self card is ensured before any check, and its key becomes the reaction's source.
        RoomMemberViewModel self = EnsureSelfCard();
        if (target.IsDummy || !EmoteProtocol.IsDefined(kind))
            return;
        string sourceKey = EmoteMemberKey(self);
        string targetKey = EmoteMemberKey(target);
        if (String.IsNullOrWhiteSpace(sourceKey) ||
            String.IsNullOrWhiteSpace(targetKey))
            return;
        // A burst removes the sender's own pin, matching what receivers do when a Burst arrives.
        BeginClearPinnedEmote(self);
        uint localEventId = ++nextEmoteEventId;
        // Each click is shown locally at once with count 1. For the network, counts are
        // accumulated per kind and target and capped at 255. For example, three quick clicks of
        // one kind become a single entry of 3.
        PresentEmote(sourceKey, targetKey, kind, 1, localEventId);
        var key = new PendingEmoteKey(kind, targetKey);
        _ = pendingEmotes.TryGetValue(key, out int count);
        pendingEmotes[key] = Math.Min(255, count + 1);
        EnsureEmoteBatchTimer();
    }

    private void EnsureEmoteBatchTimer()
    {
        // 連打された数を一本にまとめて送り、遠い回線で重複送信を増やさない。
        if (emoteBatchTimer is null)
        {
            emoteBatchTimer = DispatcherQueue.CreateTimer();
            emoteBatchTimer.Interval = TimeSpan.FromMilliseconds(70);
            emoteBatchTimer.IsRepeating = false;
            emoteBatchTimer.Tick += (_, _) => FlushPendingEmotes();
        }
        // Restarting the one-shot timer on every call means the flush fires 70 ms after the last
        // click, so continuous clicking postpones it.
        emoteBatchTimer.Stop();
        emoteBatchTimer.Start();
    }

    private void FlushPendingEmotes()
    {
        emoteBatchTimer?.Stop();
        if (pendingEmotes.Count == 0)
            return;
        foreach (var entry in pendingEmotes)
        {
            int remaining = entry.Value;
            while (remaining > 0)
            {
                // Counts go out in chunks of at most 16, each with its own event id. A count of 40
                // becomes packets of 16, 16 and 8, and the cap of 255 needs 16 packets.
                int chunk = Math.Min(16, remaining);
                uint eventId = ++nextEmoteEventId;
                byte[] packet;
                try
                {
                    packet = EmoteProtocol.Encode(
                        entry.Key.Kind,
                        chunk,
                        eventId,
                        entry.Key.TargetKey);
                }
                catch (Exception)
                {
                    // payloadを作れなければ、この宛先の送信だけ中止する。
                    break;
                }
                BroadcastEmotePacket(packet);
                TaskExtensions.Forget(ResendEmotePacketAsync(packet), "LSSS_Room.ResendEmotePacket");
                remaining -= chunk;
            }
        }
        // Every entry is cleared, including one whose encoding failed, so failed sends are dropped
        // rather than retried.
        pendingEmotes.Clear();
    }

    /// <summary>
    /// Each connection is queued its own copy of the array, kept apart from the buffer held for the
    /// resend.
    /// </summary>
    private void BroadcastEmotePacket(byte[] packet)
    {
        // 自分自身には既にローカルで表示してあるので送らない。
        foreach (var conn in client.GetConnections())
            if (!conn.IsMe)
                client.EnqueueSendBinary(
                    conn,
                    (byte[])packet.Clone());
    }

    // UDPは送り順も欠落も保証しないため、ごく短い同一event送り直しを行う。
    // 受信側はsourceKey+eventIdで重複破棄する。
    private async Task ResendEmotePacketAsync(byte[] packet)
    {
        // Only one resend happens per packet. The stop flag is checked both before and after
        // moving to the UI thread.
        await Task.Delay(EmoteResendMs);
        if (emotesStopped)
            return;
        _ = dispatcherQueue.TryEnqueue(() =>
        {
            if (!emotesStopped)
                BroadcastEmotePacket(packet);
        });
    }

    // ---- 受信 ----

    private void OnEmotePacketReceived(
        ConnectionInfo sender,
        ReadOnlySpan<byte> packet)
    {
        // Undecodable packets are dropped. The source key comes from the connection, not from the
        // packet contents.
        if (!EmoteProtocol.TryDecode(packet, out EmoteMessage message))
        {
            return;
        }
        string sourceKey = EmoteConnectionKey(sender);

        // メンバーと表示はUIスレッドで触るので、ここからUIスレッドへ渡す。
        _ = dispatcherQueue.TryEnqueue(() =>
        {
            // Both the sender and the target must be current members at the time the UI thread
            // handles the packet.
            if (FindEmoteMember(sourceKey) is null ||
                FindEmoteMember(message.TargetKey) is null)
                return;
            // Event history is kept per source and created on first use. An id already seen, such
            // as the resent copy, is dropped here.
            if (!recentEmoteEvents.TryGetValue(sourceKey, out RecentEmoteEvents? seenEvents))
                recentEmoteEvents[sourceKey] = seenEvents = new RecentEmoteEvents();
            if (!seenEvents.Add(message.EventId))
                return;
            // 常駐リアクションの操作は対象=送った人に限る。
            if ((message.Action is EmoteAction.Pin or
                    EmoteAction.ClearPin) &&
                !String.Equals(
                    sourceKey,
                    message.TargetKey,
                    StringComparison.Ordinal))
                return;
            switch (message.Action)
            {
                case EmoteAction.Burst:
                    // 送り手の常駐リアクションを外してから瞬間のリアクションを見せる。
                    ApplyClearPinnedEmote(sourceKey);
                    PresentEmote(
                        sourceKey,
                        message.TargetKey,
                        message.Kind,
                        message.Count,
                        message.EventId);
                    break;
                case EmoteAction.Pin:
                    ApplyPinnedEmote(
                        message.TargetKey,
                        message.Kind);
                    break;
                case EmoteAction.ClearPin:
                    ApplyClearPinnedEmote(message.TargetKey);
                    break;
            }
        });
    }

    private void ApplyPinnedEmote(string targetKey, EmoteKind kind)
    {
        // The pin is recorded before it is displayed, and the room timer is made to run so the pin
        // is shown.
        pinnedEmotes[targetKey] = kind;
        RefreshPinnedEmote(targetKey, kind);
        EnsureRoomEmoteTimer();
    }

    private void ApplyClearPinnedEmote(string targetKey)
    {
        pinnedEmotes.Remove(targetKey);
        RemoveRoomPinnedEmote(targetKey);
        AvatarOverlayController.Instance.ClearPinnedEmote(targetKey);
        WorldController.Instance.ClearPinnedEmote(targetKey);
        // The shared room timer stops only when no transient or pinned reactions remain.
        if (roomEmotes.Count == 0 &&
            pinnedEmotes.Count == 0)
            roomEmoteTimer?.Stop();
    }

    private void RefreshPinnedEmote(string targetKey, EmoteKind kind)
    {
        // The world is always asked to show the pin. The avatar overlay is tried next: if it
        // accepts, the room copy is removed, and otherwise the overlay is cleared and the pin is
        // shown on the room card, so the pin never appears in both places.
        WorldController.Instance
            .TryShowPinnedEmote(targetKey, kind);
        if (AvatarOverlayController.Instance
            .TryShowPinnedEmote(targetKey, kind))
        {
            RemoveRoomPinnedEmote(targetKey);
        }
        else
        {
            AvatarOverlayController.Instance.ClearPinnedEmote(targetKey);
            ShowRoomPinnedEmote(targetKey, kind);
        }
    }
}
