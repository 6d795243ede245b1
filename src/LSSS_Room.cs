/*
 * Drives four parts of the room page: the app-audio capture flyout, the exchange of avatar motion
 * packets with peers, the scrolling BGM title, and the broadcast sync notice. The flyout controls
 * always read from and write to appSetting.appAudioSetting. The appAudioUiLoading flag mutes the
 * control handlers while code sets control values itself. Opening the flyout fills the controls at
 * once, then lists audio apps on a background task and rebuilds the rows on the UI thread only if
 * the flyout is still open. Outgoing motion is built into one shared buffer and copied into a
 * pooled array for each peer, and incoming packets are routed by kind to the motion hubs.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Buffers;
using Windows.System;
using static PribeZa.AppAudioCapture;
using static PribeZa.AppAudioProcesses;
using static PribeZa.AppAudioSettingsPolicy;
using static PribeZa.AppLog;
using static PribeZa.AppSetting;
using static PribeZa.AudioEngine;
using static PribeZa.AvatarMotionProtocol;
using static PribeZa.EmoteProtocol;
using static PribeZa.SettingsWindowLauncher;
using static PribeZa.WorldVrmMotionHub;
namespace PribeZa;

public sealed partial class LSSS_Room : Page
{
    //アプリ音取りの操作窓（部屋下部メニューの矢印から開く Flyout）。
    //設定が二重の真実にならないよう、UIは常にAppSetting.appAudioSettingを表示し、操作もそこへ書く。

    private AppSetting.AppAudioSetting AppAudioSetting => appSetting.appAudioSetting;

    //フェーダーのハンドラを1度だけ組む（初回のFlyout表示時）
    private void HookAppAudioFader()
    {
        // Subscribes only once. Without this guard, each opening would add another lambda, and a
        // single fader move would apply and save several times.
        if (appAudioFaderHooked) return;
        appAudioFaderHooked = true;
        AppAudioFaderMeter.VolumeChangedByUser += (_, vol) =>
        {
            if (appAudioUiLoading) return; // 開閉時の同期で自分発の変化は聞かない。
            // The volume is clamped by the policy before it is stored, then applied and a save is
            // requested.
            AppAudioSetting.volume = AppAudioSettingsPolicy.ClampVolume((float)vol);
            RequestApply();
            RequestSave();
        };
    }

    private void AppAudioFlyout_Opening(object sender, object e)
    {
        HookAppAudioFader();
        // Set before the background scan starts, so a scan that finishes after the flyout closes
        // can be dropped.
        appAudioFlyoutOpen = true;
        // While this flag is set, assigning IsOn and Volume below cannot echo back through the
        // Toggled or VolumeChangedByUser handlers. The finally clears it even if a control throws.
        appAudioUiLoading = true;
        try
        {
            var s = AppAudioSetting;
            AppAudioToggle.IsOn = s.enabled;
            AppAudioFaderMeter.Volume = AppAudioSettingsPolicy.ClampVolume(s.volume);
            // The mode is compared exactly with "allExceptSelf". Any other value is treated as the
            // per-app list mode.
            bool all = s.mode == "allExceptSelf";
            AppAudioAllModeText.Visibility = all ? Visibility.Visible : Visibility.Collapsed;
            AppAudioListHeader.Visibility = all ? Visibility.Collapsed : Visibility.Visible;
            AppAudioAppList.Visibility = all ? Visibility.Collapsed : Visibility.Visible;
            AppAudioListEmpty.Visibility = Visibility.Collapsed;
            // BuildAppAudioList sets the flag and clears it again on exit, so this call must stay
            // last in the try block.
            BuildAppAudioList([]);  // 走査が終わるまでは保存リストだけ出す（ネイティブで待たせない）
        }
        finally { appAudioUiLoading = false; }
        // Reads a capture snapshot now so the reason and destination texts are correct on opening,
        // instead of waiting for the fifth UI tick.
        RefreshAppAudioTexts(Read());
        if (AppAudioSetting.mode == "allExceptSelf") return; // 全部モードでは一覧を作らない
        //窓の走査は時間がかかるので、表示後に裏で取る
        _ = Task.Run(() =>
        {
            List<AppEntry> list;
            // A failed scan is logged and treated as an empty list, so the flyout still shows the
            // saved apps.
            try { list = AppAudioProcesses.ListAudioApps(); }
            catch (Exception ex)
            {
                AppLog.Warn("AppAudio", "アプリの一覧を作れません", ex);
                list = [];
            }
            // The list is built on a worker thread, so the rows are built on the page's dispatcher
            // queue, which is where the controls may be touched.
            DispatcherQueue.TryEnqueue(() =>
            {
                // If the flyout closed during the scan, the result is dropped.
                if (!appAudioFlyoutOpen) return;
                BuildAppAudioList(list);
            });
        });
    }
    private void AppAudioFlyout_Closed(object sender, object e)
    {
        appAudioFlyoutOpen = false;
    }

    //窓の一覧 → アプリ行CheckBoxへ描き直し。
    //found は裏スレッドで取ったスナップショット。
    private void BuildAppAudioList(IReadOnlyList<AppEntry> found)
    {
        var s = AppAudioSetting;
        // Scanned apps come first. Saved apps that the scan did not find are then added as
        // inactive rows. For example, a scan of game.exe plus saved apps GAME.EXE and music.exe
        // gives the rows game.exe and music.exe, because the match ignores case.
        var rows = new List<(string Exe, string Title, bool Active, string Warning)>();
        foreach (var e in found) rows.Add((e.ExeName, e.Title, e.Active, e.Warning));
        foreach (var app in s.apps)
            if (!rows.Any(r => string.Equals(r.Exe, app, StringComparison.OrdinalIgnoreCase)))
                rows.Add((app, app, false, WarningFor(app)));  // 今は動いていないアプリも選択済みなら出す
        appAudioUiLoading = true;
        try
        {
            AppAudioAppList.Children.Clear();
            foreach (var row in rows)
            {
                // A row is checked when its exe is in the saved list, ignoring case.
                bool sel = s.apps.Any(a => string.Equals(a, row.Exe, StringComparison.OrdinalIgnoreCase));
                // When the title equals the exe name the label is just the exe. Otherwise it
                // reads, for example, "Song (player.exe)".
                string label = string.Equals(row.Title, row.Exe, StringComparison.OrdinalIgnoreCase) ? row.Exe : $"{row.Title} ({row.Exe})";
                // Only inactive rows that are also selected get the suffix. Inactive rows that are
                // not selected stay plain.
                if (!row.Active) label += sel ? " ・今は鳴っていない" : "";
                var box = new CheckBox
                {
                    Content = new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap },
                    IsChecked = sel,
                    Tag = row.Exe,
                    MinWidth = 0, Padding = new Thickness(6, 0, 0, 0),
                };
                // A tooltip is set only when the warning is non-empty.
                if (row.Warning.Length > 0) ToolTipService.SetToolTip(box, row.Warning);
                // The handlers are attached after IsChecked is set in the initializer, so building
                // the box does not fire them.
                box.Checked += AppAudioAppBox_Changed;
                box.Unchecked += AppAudioAppBox_Changed;
                AppAudioAppList.Children.Add(box);
            }
            // The empty-list text shows only when there are no rows at all and the mode is not
            // all-except-self. On opening with no saved apps, it stays visible until the scan
            // result arrives.
            AppAudioListEmpty.Visibility = rows.Count == 0 && found.Count == 0 && s.mode != "allExceptSelf" ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { appAudioUiLoading = false; }
        // Runs after the flag is cleared, recomputing limits and warnings from the setting.
        UpdateAppAudioBoxLimits();
        UpdateAppAudioWarning();
    }
    private void AppAudioAppBox_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores changes made while code sets boxes, and any sender without a string tag.
        if (appAudioUiLoading || sender is not CheckBox box || box.Tag is not string exe) return;
        var s = AppAudioSetting;
        if (box.IsChecked == true)
        {
            // Adding goes through CanAdd. Removing drops every entry that matches the exe,
            // ignoring case.
            if (CanAdd(s.apps, exe)) s.apps.Add(exe);
        }
        else s.apps.RemoveAll(a => string.Equals(a, exe, StringComparison.OrdinalIgnoreCase));
        Normalize(s);
        // Checking an app turns capture on if it was off. The toggle is updated under the loading
        // flag so AppAudioToggle_Toggled does not apply and save a second time.
        if (box.IsChecked == true && !s.enabled)
        {
            s.enabled = true;
            appAudioUiLoading = true;
            try { AppAudioToggle.IsOn = true; }
            finally { appAudioUiLoading = false; }
        }
        ClearLoopStop(); // 入れ直す音は変わるので、誤動作とみなした取消しは無効
        RequestApply();
        // List changes are saved immediately, while the fader only requests a save.
        appSetting.Save();
        UpdateAppAudioBoxLimits();
        UpdateAppAudioWarning();
    }
    private void UpdateAppAudioBoxLimits()
    {
        // 4つに達したら押されていない行を灰色に。
        bool full = AppAudioSetting.apps.Count >= 4;
        // A checked row always stays enabled so it can be unchecked. Once 4 apps are selected,
        // every unchecked row is disabled.
        foreach (var child in AppAudioAppList.Children)
            if (child is CheckBox b) b.IsEnabled = b.IsChecked == true || !full;
    }
    private void UpdateAppAudioWarning()
    {
        var s = AppAudioSetting;
        // In all-except-self mode a fixed notice is shown. Otherwise the distinct, non-empty
        // warnings of the selected apps are joined by newlines. An empty result hides the text.
        string warn = s.mode == "allExceptSelf"
            ? "Windows の通知音や、Discord・Zoom などの通話の相手の声、OBS・Voicemeeter が鳴らし直した相手の声も入ります。"
            : string.Join("\n", s.apps.Select(WarningFor).Where(w => w.Length > 0).Distinct());
        AppAudioWarnText.Text = warn;
        AppAudioWarnText.Visibility = warn.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private void AppAudioToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (appAudioUiLoading) return;
        // The Ordinal comparison and loading guard mean only user toggles reach here. Loop-stop is
        // cleared before the new state is applied.
        AppAudioSetting.enabled = AppAudioToggle.IsOn;
        ClearLoopStop(); // 入れ直す音は変わるので、誤動作とみなした取消しは無効
        RequestApply();
        appSetting.Save(); // オンオフはすぐ保存する
    }
    private void AppAudioSettingsLink_Click(object sender, RoutedEventArgs e)
    {
        // Hiding first fires Closed, so appAudioFlyoutOpen is false before the settings window
        // opens.
        AppAudioFlyout.Hide();
        SettingsWindowLauncher.Open(this, SettingTab.Monitor);
    }

    //メーターは毎回、状態の点と文面は5回に1回だけ読み直す。
    private void UpdateAppAudioUi()
    {
        // The meter is ticked while the flyout is open, or while the state dot is lit.
        TickAppAudioMeter(appAudioFlyoutOpen || appAudioLastDot);
        if (appAudioFlyoutOpen)
        {
            AppAudioFaderMeter.IsStereo = true;
            // Levels are capped at 1 for the fader meter.
            AppAudioFaderMeter.Level = Math.Min(1, (double)appAudioMeterL);
            AppAudioFaderMeter.LevelR = Math.Min(1, (double)appAudioMeterR);
            // The same counter serves both paths. For example, when it goes from 4 to 5 the
            // snapshot is read and the texts and dot are refreshed.
            if (++appAudioTick % 5 == 0)
            {
                var snap = AppAudioCapture.Read();
                RefreshAppAudioTexts(snap);
                SetAppAudioDot(snap);
            }
            return;
        }
        // With the flyout closed, the dot is set every fifth call from settings and the native
        // attach state, without reading a snapshot, so no unavailability reason is considered.
        if (++appAudioTick % 5 != 0) return;
        var s = AppAudioSetting;
        SetAppAudioDot(s.enabled && PribeZa.NativeBridge.NativeAppAudio.Attached && (s.mode == "allExceptSelf" || s.apps.Count > 0));
    }
    private void SetAppAudioDot(AppAudioCapture.Snapshot snap)
    {
        // The dot lights only when capture is enabled, native is ready, there is no unavailability
        // reason, and either the mode is all-except-self or at least one app is selected.
        SetAppAudioDot(snap.Enabled && snap.NativeReady && snap.Unavailable.Length == 0
            && (snap.Mode == "allExceptSelf" || AppAudioSetting.apps.Count > 0));
    }
    private void SetAppAudioDot(bool on)
    {
        // Visibility is written only when the state changes.
        if (on == appAudioLastDot) return;
        appAudioLastDot = on;
        AppAudioStateDot.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }
    private void RefreshAppAudioTexts(AppAudioCapture.Snapshot snap)
    {
        // Reason priority: the unavailability text first, then the loop-stop message with its lag,
        // then the open failure. The open failure applies only when at least one source exists and
        // every source has State 3. It shows the first failed source's two HRESULTs as 8 hex
        // digits.
        string reason = snap.Unavailable;
        if (reason.Length == 0 && snap.LoopStopped)
            reason = $"相手の声が取り込みに戻っているので、相手へ送るのを止めました (ずれ {snap.LoopLagMs}ms)。"
                + "OBS のモニタリングや Voicemeeter で SyncueSong の音を鳴らしているアプリを外してから、取り込みを入れ直してください。";
        if (reason.Length == 0 && snap.Enabled)
        {
            var failed = snap.Sources.Where(x => x.State == 3).ToList();
            if (failed.Count > 0 && failed.Count == snap.Sources.Count)
                reason = $"取り込みを開けませんでした (0x{failed[0].ActivateHr:X8} / 0x{failed[0].InitializeHr:X8})。";
        }
        // The text is rewritten only when it differs, since this runs every fifth tick.
        if (reason != appAudioLastReason)
        {
            appAudioLastReason = reason;
            AppAudioReasonText.Text = reason;
            AppAudioReasonText.Visibility = reason.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        var dests = new List<string>();
        // Peers are listed only when sending to peers is on and neither the for-all suppression
        // nor the loop stop is active. The suppression note is appended to the list.
        if (snap.ToPeers && !snap.PeersSuppressedForAll && !snap.LoopStopped) dests.Add("相手");
        if (snap.ToBroadcast) dests.Add("配信");
        if (snap.ToMonitor) dests.Add("自分の耳");
        string dest = dests.Count == 0
            ? "送り先がありません (詳しい設定で選べます)"
            : "送り先: " + string.Join("・", dests) + (snap.PeersSuppressedForAll ? " (相手へは、詳しい設定で確かめた後に送ります)" : "");
        if (dest != appAudioLastDest)
        {
            appAudioLastDest = dest;
            AppAudioDestText.Text = dest;
        }
    }

    private static void OnAvatarMotionPacketReceived(ConnectionInfo conn, ReadOnlySpan<byte> packet)
    {
        // Packets whose header fails to parse, or whose kind is not 1 to 6, are ignored.
        if (!TryReadHeader(packet, out var kind, out var sequence)) return;
        string key = WorldConnectionKey(conn);
        long nowTicks = Environment.TickCount64;
        switch (kind)
        {
            case 1:
                if (TryDecodeState(packet, out var state))
                    ReceiveState(key, sequence, in state, nowTicks);
                return;
            case 2:
                if (TryDecodeHand(packet, out var effectiveMs, out var left, out var right))
                    ReceiveHand(key, sequence, effectiveMs, in left, in right, nowTicks);
                return;
            case 3:
                // One static scratch object is created on the first capture packet and reused for
                // every later one, instead of allocating one per packet.
                var capture = avatarMotionCaptureScratch ??= new AvatarMotionCaptureWire();
                if (TryDecodeCapture(packet, capture))
                    ReceiveCapture(key, sequence, capture, nowTicks);
                return;
            case 4:
                if (TryDecodeGrab(packet, out var holding, out var victim, out var victimD, out var anchor,
                        out var stringL, out var hasString))
                    ReceiveGrab(key, sequence, holding, victim, victimD, anchor, nowTicks, stringL, hasString);
                return;
            case 5:
                if (TryDecodeLook(packet, out var on, out var direction))
                    ReceiveLook(key, sequence, on, direction, nowTicks);
                return;
            case 6:
                if (TryDecodeMove(packet, out var move))
                    WorldAvatarLocomotionHub.ReceiveMove(key, sequence, in move, nowTicks);
                return;
        }
    }

    // 送り出し用バイト列は使い回す。
    private void SendAvatarMotionTick()
    {
        // Nothing is built unless the world is open and at least one connection other than self
        // exists.
        if (!WorldController.Instance.IsOpen) return;
        long nowTicks = Environment.TickCount64;
        int peerCount = 0;
        foreach (ConnectionInfo c in client.GetConnections()) if (!c.IsMe) peerCount++;
        if (peerCount == 0) return;
        // Every builder writes into the same avatarMotionBuffer, so each packet is broadcast
        // before the next builder overwrites the buffer.
        if (WorldVrmMotionHub.TryBuildState(nowTicks, avatarMotionBuffer, out int length))
            BroadcastAvatarMotion(length);
        if (WorldVrmMotionHub.TryBuildHand(nowTicks, avatarMotionBuffer, out length))
            BroadcastAvatarMotion(length);
        if (WorldVrmMotionHub.TryBuildGrab(nowTicks, avatarMotionBuffer, out length))
            BroadcastAvatarMotion(length);
        if (WorldVrmMotionHub.TryBuildLook(nowTicks, avatarMotionBuffer, out length))
            BroadcastAvatarMotion(length);
        // The capture interval is chosen from the current peer count.
        if (WorldVrmMotionHub.TryBuildCapture(nowTicks, WorldVrmMotionHub.CaptureIntervalMs(peerCount), avatarMotionBuffer, out length))
            BroadcastAvatarMotion(length);
        if (WorldAvatarLocomotionHub.TryBuildMove(nowTicks, peerCount, avatarMotionBuffer, out length))
            BroadcastAvatarMotion(length);
    }

    private void BroadcastAvatarMotion(int length)
    {
        foreach (ConnectionInfo conn in client.GetConnections())
        {
            // Skips self, peers without avatar motion support, and peers for which IsWorldOpenFor
            // returns false.
            if (conn.IsMe || !conn.SupportsAvatarMotion || !IsWorldOpenFor(conn)) continue;
            // Each recipient gets its own rented copy because the shared buffer is reused. The
            // rented array may be longer than needed, so the length is passed along.
            byte[] packet = ArrayPool<byte>.Shared.Rent(length);
            avatarMotionBuffer.AsSpan(0, length).CopyTo(packet);
            client.EnqueueSendBinaryPooled(conn, packet, length);
        }
    }

    // 相手がWorld広場を開いていないか、VRM広場を開いているか。
    private static bool IsWorldOpenFor(ConnectionInfo conn)
    {
        // For example, flags 0 gives true, flags 4 gives false, and flags 12 gives true.
        byte flags = conn.RemoteMicLevelFlags;
        return (flags & 4) == 0
            || (flags & 8) != 0;
    }

    internal bool PlayVrmEmote(WorldVrmClip clip)
    {
        // A blocked hub plays nothing and reports false.
        if (WorldVrmMotionHub.Blocked) return false;
        long nowTicks = Environment.TickCount64;
        bool local = WorldVrmMotionHub.PlayLocalClip(clip, nowTicks, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // A fallback emote is sent only when local play succeeded and the clip names a fallback.
        if (!local || clip.FallbackEmote == 0) return local;
        // 姿勢送信に対応していない相手には、従来どおりのエモートで同じ意味を届ける。
        var fallback = (EmoteKind)clip.FallbackEmote;
        // Values outside the defined emote kinds are not sent.
        if (!IsDefined(fallback)) return local;
        string memberKey = EmoteMemberKey(EnsureSelfCard());
        if (string.IsNullOrWhiteSpace(memberKey)) return local;
        try
        {
            // Each send uses a new event id. Only peers whose capabilities are known and that lack
            // motion support receive it, each as its own clone. Any exception is swallowed so the
            // local result is still returned.
            var data = EmoteProtocol.Encode(fallback, 1, ++nextEmoteEventId, memberKey);
            foreach (ConnectionInfo conn in client.GetConnections())
                if (!conn.IsMe && conn.PeerCapabilitiesKnown && !conn.SupportsAvatarMotion)
                    client.EnqueueSendBinary(conn, (byte[])data.Clone());
        }
        catch (Exception) { }
        return local;
    }

    private void SetBgmTitle(string title)
    {
        // An identical title leaves the layout and animation untouched.
        if (string.Equals(title, bgmTitleShown, StringComparison.Ordinal)) return;
        bgmTitleShown = title;
        BgmInfoText.Text = title;
        ToolTipService.SetToolTip(BgmInfoViewport, string.IsNullOrEmpty(title) ? null : title);
        // A NaN key never equals a rounded layout, so the next size change always recomputes the
        // marquee.
        bgmTitleLayoutKey = (double.NaN, double.NaN);
        if (string.IsNullOrEmpty(title)) StopBgmTitleMarquee();
    }

    private void BgmInfoViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip is created once and resized to the viewport, so text scrolled past the edges
        // stays hidden.
        bgmTitleClip ??= new RectangleGeometry();
        bgmTitleClip.Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height);
        if (BgmInfoViewport.Clip != bgmTitleClip) BgmInfoViewport.Clip = bgmTitleClip;
        UpdateBgmTitleMarquee();
    }

    private void BgmInfoText_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateBgmTitleMarquee();
    }

    private void UpdateBgmTitleMarquee()
    {
        double viewport = BgmInfoViewport.ActualWidth;
        double text = BgmInfoText.ActualWidth;
        // A zero width before the first layout is ignored.
        if (viewport <= 0) return;
        // Widths are rounded into the key so sub-pixel changes do not restart the animation.
        var layout = (Math.Round(viewport), Math.Round(text));
        if (layout == bgmTitleLayoutKey) return;
        bgmTitleLayoutKey = layout;
        StopBgmTitleMarquee();
        if (string.IsNullOrEmpty(bgmTitleShown) || text <= viewport)
        {
            // A title that fits is centered. For example, a viewport of 200 and text of 150 gives
            // a left of 25.
            Canvas.SetLeft(BgmInfoText, Math.Max(0, Math.Floor((viewport - text) / 2)));
            return;
        }
        Canvas.SetLeft(BgmInfoText, 0);
        // For example, text of 350 in a viewport of 200 gives a distance of 150. At 30 pixels per
        // second that is a 5-second scroll, and never less than 1 second.
        double distance = Math.Ceiling(text - viewport);
        var scroll = TimeSpan.FromSeconds(Math.Max(1, distance / BgmTitleScrollPixelsPerSecond));
        // One cycle holds at 0, scrolls to -distance, holds there, scrolls back, and then repeats
        // forever.
        var story = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        var at = TimeSpan.Zero;
        story.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = at, Value = 0 });
        at += BgmTitleEdgeHold;
        story.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = at, Value = 0 });
        at += scroll;
        story.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = at, Value = -distance });
        at += BgmTitleEdgeHold;
        story.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = at, Value = -distance });
        at += scroll;
        story.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = at, Value = 0 });
        // The animation moves BgmInfoShift.X, while the text's Canvas.Left stays at 0.
        Storyboard.SetTarget(story, BgmInfoShift);
        Storyboard.SetTargetProperty(story, "X");
        var board = new Storyboard();
        board.Children.Add(story);
        bgmTitleMarquee = board;
        board.Begin();
    }

    private void StopBgmTitleMarquee()
    {
        // Stops any running marquee and returns the shift to 0.
        if (bgmTitleMarquee != null) { bgmTitleMarquee.Stop(); bgmTitleMarquee = null; }
        BgmInfoShift.X = 0;
    }

    /// <summary>自動同期で保持している参照名。</summary>
    private string BroadcastSyncAutoHeldLabel(AppSetting.SessionSetting s)
    {
        // Returns null unless sync and automatic BGM reference are both on and the latch is
        // recording.
        if (!s.syncFeatureEnabled || !s.syncAutoBgmReference || autoSyncLatch.Status != AutoSyncStatus.Recording) return null;
        var candidate = autoSyncLatch.HeldCandidate;
        // The "SelfBgm" candidate is shown as "自分". Otherwise an empty label gives null.
        if (candidate.Item1 == "SelfBgm") return "自分";
        return candidate.Item2.Length > 0 ? candidate.Item2 : null;
    }

    private void ResetBroadcastSyncNotice()
    {
        // Clearing the watch means a later mismatch must persist again before the notice
        // reappears.
        broadcastSyncNoticeWatch.Reset();
        HideBroadcastSyncNotice();
    }

    /// <summary>
    /// 配信と同期の食い違いを診断し、食い違いが続いた時だけ案内を出す。
    /// </summary>
    private void BroadcastSyncNoticeTick()
    {
        // Does nothing once room teardown has started.
        if (roomTeardownStarted) return;
        var s = appSetting.sessionSetting;
        bool playing = LocalBgmPlaying;
        int peerCount = 0;
        // Counts the peers, and treats playback as active if local BGM or any peer's BGM is
        // playing.
        foreach (var c in client.GetConnectionSnapshot())
        {
            if (c.IsMe) continue;
            peerCount++;
            if (!playing && IsPeerBgmPlaying(c)) playing = true;
        }
        bool effective = resolvedSyncKind != SyncReferenceKind.None;
        // The broadcast counts as running only when the WASAPI master is not muted.
        bool misaligned = BroadcastSyncNoticePolicy.IsMisaligned(
            AudioEngine.Instance.IsBroadcastRunning && !appSetting.outputSetting.wasapiMasterMuted,
            playing, peerCount, s.syncFeatureEnabled, s.wasapiSyncDelay,
            effective, syncEffectReferenceWaiting);
        // The watch decides, from the misaligned flag and the current time, whether to show the
        // notice. When it says no, the notice is hidden.
        if (!broadcastSyncNoticeWatch.Update(misaligned, Environment.TickCount64))
        {
            HideBroadcastSyncNotice();
            return;
        }
        ShowBroadcastSyncNotice(s);
    }
}
