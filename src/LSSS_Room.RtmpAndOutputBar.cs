/*
 * Keeps the room page's RTMP publish controls, output bar, member-card tail layout and periodic
 * status tick in step with the audio engine, the BGM player and the settings. Each update method
 * reads the current state on every call. It writes to a control only when the new value differs
 * from what is there or from a cached last value, such as lastRtmpStatusText or
 * lastMonitorFaderTooltip. UpdateOutputBarUi is the broad refresh: it runs the warning and card
 * updaters, then UpdateRtmpPublishUi, the device labels and the BGM title. Publishing is turned on
 * only through the click path, which passes a first-time confirmation dialog before calling
 * SetRtmpPublish(true). Card tail layout is recomputed from SizeChanged events on a card root or
 * on its gain panel or tick box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WinRT;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using PribeZa.NativeBridge;

namespace PribeZa;

public sealed partial class LSSS_Room : Page
{
    /// <summary>RTMP の配信の状態を出口から読んで、ラベルとアイコンとボタンに写す。</summary>
    void UpdateRtmpPublishUi()
    {
        var engine = AudioEngine.Instance;
        var rtmp = IsBroadcastRtmp;
        // The panel is written only when its visibility changes. When the broadcast is not RTMP
        // the method returns here, so the button and status text keep whatever was last set.
        var panelVis = rtmp ? Visibility.Visible : Visibility.Collapsed;
        if (RtmpPublishPanel.Visibility != panelVis)
            RtmpPublishPanel.Visibility = panelVis;
        if (!rtmp)
            return;

        // The status is read once, so the button, the reminder and the status line all come from
        // the same snapshot.
        var st = engine.GetRtmpStatus();
        bool requested = st.PublishRequested;
        if (RtmpPublishButton.IsChecked != requested)
            RtmpPublishButton.IsChecked = requested;

        // lastRtmpButtonOn holds the last applied state as 0 or 1, so the glyph, brushes, label
        // and accessible name are rewritten only when the requested flag flips.
        int buttonOn = requested ? 1 : 0;
        if (lastRtmpButtonOn != buttonOn)
        {
            lastRtmpButtonOn = buttonOn;
            RtmpPublishButtonIcon.Glyph = requested ? "\uE71A" : "\uE7C8"; // Stop / Broadcast
            var btnFg = requested ? ThemeBrushes.OnRecordingForeground : ThemeBrushes.Recording;
            RtmpPublishButtonIcon.Foreground = btnFg;
            RtmpPublishButtonLabel.Foreground = btnFg;
            RtmpPublishButtonLabel.Text = requested ? "ネットへの送信を止める" : "ネットへ送信を開始";
            AutomationProperties.SetName(RtmpPublishButton, requested ? "ネットへの送信を止める" : "ネットへ送信を開始");
        }

        // 送信 OFF のまま BGM が鳴り始めたら、一度だけ知らせる。
        bool bgmPlaying = BgmPlayer.IsAnyPlaying;
        // This fires only on the rising edge of BGM playback (playing now, not playing at the
        // previous call) while sending is off. The flag takes the return value of
        // ShowRtmpNotSendingReminder, so a false result allows another try on a later rising edge.
        if (bgmPlaying && !lastBgmPlayingForRtmp && !requested && !rtmpBgmReminderShown)
            rtmpBgmReminderShown = ShowRtmpNotSendingReminder(bgm: true);
        // This is updated on every call, including while sending, so the edge test always compares
        // against the previous call.
        lastBgmPlayingForRtmp = bgmPlaying;

        var dest = appSetting.broadcastAudioSetting.Rtmp;
        string line;
        int tone;
        // When sending was requested but the sink is not running, the engine's last error replaces
        // the policy text. Tone 4 maps to the Danger brush below.
        if (requested && !st.SinkRunning)
        {
            // 出口が止まった理由はエンジン側が持っている。
            line = engine.BroadcastLastError ?? "配信の出口が止まっています";
            tone = 4;
        }
        else
        {
            // In every other case the policy builds both the line and the tone from the status
            // fields, the destination's service label and the BGM flag.
            line = RtmpDestinationPolicy.StatusLine(
                requested, st.State, st.PublishingMs, st.NextRetryMs, st.LastError, st.ServerMessage,
                RtmpDestinationPolicy.ServiceLabel(dest.service), out tone, bgmPlaying);
        }
        if (line != lastRtmpStatusText)
        {
            lastRtmpStatusText = line;
            RtmpPublishStatusText.Text = line;
            ToolTipService.SetToolTip(RtmpPublishStatusText, line);
        }
        if (tone != lastRtmpStatusTone)
        {
            lastRtmpStatusTone = tone;
            // Tones 2 and 4 use Danger and tones 0 and 3 use Warning. Any other tone clears the
            // local foreground, so the text falls back to its inherited or styled brush.
            switch (tone)
            {
                case 2: RtmpPublishStatusText.Foreground = ThemeBrushes.Danger; break;
                case 4: RtmpPublishStatusText.Foreground = ThemeBrushes.Danger; break;
                case 0: RtmpPublishStatusText.Foreground = ThemeBrushes.Warning; break;
                case 3: RtmpPublishStatusText.Foreground = ThemeBrushes.Warning; break;
                default: RtmpPublishStatusText.ClearValue(TextBlock.ForegroundProperty); break;
            }
        }
    }

    /// <summary>
    /// Nothing awaits an async void handler, so every exception is caught here and logged as a
    /// warning instead of escaping.
    /// </summary>
    async void RtmpPublishButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // 初期化中は何もしない。
            if (isInitializingUi)
                return;
            // トグルは押下で IsChecked が反転するので、出口の状態へ先に戻す。
            RtmpPublishButton.IsChecked = AudioEngine.Instance.RtmpPublishRequested;
            // Stopping takes effect at once, with no dialog. Only the start path can show the
            // confirmation.
            if (AudioEngine.Instance.RtmpPublishRequested)
            {
                AudioEngine.Instance.SetRtmpPublish(false);
                UpdateRtmpPublishUi();
                return;
            }
            await StartRtmpPublishFromUiAsync();
        }
        catch (Exception ex) { AppLog.Warn("Room", "RTMP publish toggle failed", ex); }
    }

    /// <summary>
    /// Returns without touching the UI once teardown has started, when the broadcast is not RTMP,
    /// or when sending is already requested. After the dialog the UI is refreshed whether or not
    /// the user confirmed, so the toggle matches the engine either way.
    /// </summary>
    async Task StartRtmpPublishFromUiAsync()
    {
        var engine = AudioEngine.Instance;
        if (roomTeardownStarted || !IsBroadcastRtmp || engine.RtmpPublishRequested)
            return;
        if (await ConfirmFirstRtmpPublishAsync())
            engine.SetRtmpPublish(true);
        UpdateRtmpPublishUi();
    }

    async Task<bool> ConfirmFirstRtmpPublishAsync()
    {
        var dest = appSetting.broadcastAudioSetting.Rtmp;
        // A saved confirmation skips the dialog entirely.
        if (dest.publishConfirmed)
            return true;
        // While a dialog is open, a second click returns false, so it neither opens another dialog
        // nor starts sending. The finally block clears the flag on every exit.
        if (rtmpConfirmShowing)
            return false;
        rtmpConfirmShowing = true;
        try
        {
            string target = RtmpDestinationPolicy.Describe(dest.service, dest.url);
            // The listener sentence depends only on whether the normalized service equals "topaz".
            string listeners = RtmpDestinationPolicy.NormalizeService(dest.service) == "topaz"
                ? "TopazChat のワールドにいる人全員に聞こえます。"
                : "配信を見ている人全員に聞こえます。";
            var dontAsk = new CheckBox { Content = "次から表示しない" };
            var body = new StackPanel { Spacing = 12 };
            body.Children.Add(new TextBlock
            {
                Text = target + " へ配信の音を送ります。" + listeners
                     + "\n退室すると止まり、次の入室では OFF から始まります。",
                TextWrapping = TextWrapping.Wrap,
            });
            body.Children.Add(dontAsk);
            // The default button is Close, so pressing Enter cancels rather than starts sending.
            var dialog = new ContentDialog
            {
                Title = "ネットへの送信を始めます",
                Content = body,
                PrimaryButtonText = "送信する",
                CloseButtonText = "やめる",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.XamlRoot,
            };
            var result = await DialogHost.ShowAsync(dialog);
            // Any result other than Primary, including a dismissed dialog, returns false and saves
            // nothing.
            if (result != ContentDialogResult.Primary)
                return false;
            // IsChecked is nullable, so it is compared with true. The setting is saved only when
            // the user both confirmed and ticked the box, and later calls then return true at the
            // top.
            if (dontAsk.IsChecked == true)
            {
                dest.publishConfirmed = true;
                AppSetting.RequestSave();
            }
            return true;
        }
        finally { rtmpConfirmShowing = false; }
    }
    #region 出力バー

    // 入出力インジケーターのスナップショットと差分表示。

    // ---- アプリ内の再生機の音量・左右 ----
    // アプリ内の再生機のメーターをエンジンから読む。不要な間は読まない。
    // 線形の最大ピークを滑らかにして置く。
    void TickAppAudioMeter(bool needed)
    {
        // Zeroing while the meter is not needed means the next reading rises from zero instead of
        // decaying from a stale value.
        if (!needed)
        {
            appAudioMeterL = 0; appAudioMeterR = 0;
            return;
        }
        float peakL = 0f, peakR = 0f;
        if (NativeAppAudio.TryReadStatus(out NativeAudioCoreInterop.SsAudioAppCaptureStatus s))
        {
            // Scans the 8 source slots, skips any with Kind 0, and keeps the largest peak per
            // channel. If the read fails, both peaks stay 0 and the meters decay through
            // Ballistic.
            for (int i = 0; i < 8; i++)
            {
                var src = s.Source(i);
                if (src.Kind == 0) continue;
                if (src.PeakL > peakL) peakL = src.PeakL;
                if (src.PeakR > peakR) peakR = src.PeakR;
            }
        }
        // Ballistic jumps straight up to a higher peak and otherwise blends toward it. Example:
        // prev 1.0 and peak 0 give 0.85, then 0.7225; prev 0.2 and peak 0.5 give 0.5 immediately.
        appAudioMeterL = Ballistic(appAudioMeterL, peakL);
        appAudioMeterR = Ballistic(appAudioMeterR, peakR);
    }

    // 立ち上がりは即座に、落ちるときだけ緩やかに。
    static float Ballistic(float prev, float peak) =>
        peak >= prev ? peak : 0.85f * prev + 0.15f * peak;

    /// <summary>自分のカードの BGM・アプリ音の表示とメーターを更新する。</summary>
    internal void UpdateSelfTail(RoomMemberViewModel m)
    {
        // 短い音でも見えなくならないよう、鳴り終わってからしばらく保持する。
        long now = Environment.TickCount64;
        // The hold deadline is pushed forward on every call while playing, so it ends
        // SelfTailBgmHoldMs after the last call that saw playback.
        bool playing = BgmPlayer.IsAnyPlaying;
        if (playing)
            selfTailBgmHoldUntil = now + SelfTailBgmHoldMs;
        bool bgm = playing || now < selfTailBgmHoldUntil;
        bool app = appAudioLastDot;
        m.SetSelfTail(bgm, app);
        if (bgm)
        {
            var p = BgmPlayer.Instance;
            // During the hold after playback stops, the card keeps the volume but shows mono with
            // both levels at 0. While playing in stereo it gets LevelL and LevelR; in mono it gets
            // Level and 0.
            bool stereo = playing && p.IsStereo;
            m.SetSelfBgmMeter(p.Volume, stereo, playing ? (stereo ? p.LevelL : p.Level) : 0f,
                playing && stereo ? p.LevelR : 0f);
        }
        if (app)
        {
            // Meter levels are scaled by the clamped volume, so the card shows the post-fader
            // level. Example: volume 0.5 and meter 0.8 give 0.4.
            float vol = AppAudioSettingsPolicy.ClampVolume(AppAudioSetting.volume);
            m.SetSelfAppMeter(vol, appAudioMeterL * vol, appAudioMeterR * vol);
        }
    }

    /// <summary>カードの音量スライダーを動かした = BGM の音量。</summary>
    internal void ApplySelfBgmVolumeFromCard(double value)
    {
        // The slider value is clamped to 0 through MeterMath.MaxFaderLinear before any player sees
        // it.
        float v = (float)Math.Clamp(value, 0, MeterMath.MaxFaderLinear);
        // プレーヤーが出ているときはそのプレーヤーへ。出ていないなら Instance へ直接。
        var played = LSSS_Player.Current;
        // With a player page open, the volume goes through that page so its own controls follow.
        // Without one, it is set directly on the instance.
        if (played != null)
            played.ApplyVolumeFromRoomCard(v);
        else
            BgmPlayer.Instance.Volume = v;
    }

    /// <summary>カードの音量スライダーを動かした = アプリ内の再生機。</summary>
    internal void ApplySelfAppVolumeFromCard(double value)
    {
        float v = AppAudioSettingsPolicy.ClampVolume((float)value);
        AppAudioSetting.volume = v;
        // The flyout fader is updated only while the flyout is open.
        if (appAudioFlyoutOpen)
        {
            // ループ防止: フェーダーへの値代入で変更イベントを再入させない
            appAudioUiLoading = true;
            try { AppAudioFaderMeter.Volume = v; }
            finally { appAudioUiLoading = false; }
        }
        // The new volume is applied to the capture first, and the setting save is requested after.
        AppAudioCapture.RequestApply();
        AppSetting.RequestSave();
    }
    void MemberCardRoot_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is Grid root) AlignCardTail(root);
    }
    void MemberGainPanel_SizeChanged(object sender, SizeChangedEventArgs e) => AlignFromChild(sender);
    void MemberTailCheck_SizeChanged(object sender, SizeChangedEventArgs e) => AlignFromChild(sender);
    void AlignFromChild(object sender)
    {
        // Walks up the visual tree from the sender to the first Grid tagged "MemberCardRoot". If
        // none is found, nothing is laid out.
        for (DependencyObject? d = sender as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
            if (d is Grid g && g.Tag as string == "MemberCardRoot")
            {
                AlignCardTail(g);
                return;
            }
    }
    // カードの下に付くタブを、ゲイン欄の位置に合わせて置く。
    // 右の余白が足りないときはタブを右端まで広げ、カードの右下の角を直角にする。
    void AlignCardTail(Grid root)
    {
        // The layout requires child 0 to be the card Border and child 1 the tab Grid. Child 2 may
        // be the tick box placed by PlaceTailCheck.
        if (root.Children.Count < 2
            || root.Children[0] is not Border card
            || root.Children[1] is not Grid tab)
            return;
        // With no member view model or a hidden tab, the card gets 8 on every corner and the tab
        // is left alone.
        if (root.DataContext is not RoomMemberViewModel
            || tab.Visibility != Visibility.Visible)
        {
            if (card.CornerRadius != new CornerRadius(8))
                card.CornerRadius = new CornerRadius(8);
            return;
        }
        if (root.FindName("MemberGainPanel") is not FrameworkElement left || left.ActualWidth <= 0)
            return;    // 列幅は測ってから置く (測る前に出さない)
        double tabLeft;
        // TransformToVisual can throw ArgumentException; the layout is then skipped until the next
        // size change.
        try { tabLeft = left.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(0, 0)).X; }
        catch (ArgumentException) { return; }
        double tabGap = left.ActualWidth;
        double rootW = root.ActualWidth;
        double labelW = SelfTailLabelWidth;
        double tabLead = tabLeft - labelW - 6 - 1;
        // Shrinks the label column so the tab's left edge stays at 7 or more. Example: tabLeft 50
        // and labelW 60 give tabLead -17 and deficit 24, so labelW becomes 36 and tabLead 7.
        double deficit = 7 - tabLead;
        if (deficit > 0)
        {
            labelW = Math.Max(0, labelW - deficit);
            tabLead = tabLeft - labelW - 6 - 1;
        }
        double rightPad = 8;
        double tabRight = tabLeft + tabGap + rightPad + 1;
        // Example: tabLeft 100, tabGap 200, rootW 300 give tabRight 309, which exceeds 293, so the
        // tab wraps. rightPad becomes max(0, 300 - 300 - 1) = 0 and tabRight becomes 300.
        bool wrap = tabRight > rootW - 7;
        if (wrap)
        {
            rightPad = Math.Max(0, rootW - (tabLeft + tabGap) - 1);
            tabRight = rootW;
        }
        var tabMargin = new Thickness(tabLead, -2, 0, 0);
        if (tab.Margin != tabMargin) tab.Margin = tabMargin;
        // The width is clamped at 0. A NaN width (never set) is always replaced.
        double tabWidth = Math.Max(0, tabRight - tabLead);
        // 差が小さいときは置き直さない (毎回の補正でレイアウトが揺れないように)。
        if (Math.Abs(tab.Width - tabWidth) > .25 || double.IsNaN(tab.Width))
            tab.Width = tabWidth;
        // タブの背景は下の角だけ丸める。
        if (tab.Children.Count > 0 && tab.Children[0] is Border back)
        {
            var backPad = new Thickness(6, back.Padding.Top, rightPad, back.Padding.Bottom);
            if (back.Padding != backPad) back.Padding = backPad;
            var r = new CornerRadius(0, 0, 8, 8);
            if (back.CornerRadius != r) back.CornerRadius = r;
            // ラベル列の幅を合わせ、狭いときはラベルの文字を隠す。
            if (back.Child is Panel tabPanel)
                foreach (var tabChild in tabPanel.Children)
                    if (tabChild is Grid tabRow && tabRow.ColumnDefinitions.Count >= 2)
                    {
                        // Every tab row with at least two columns gets the same label width as the
                        // adjusted labelW.
                        if (Math.Abs(tabRow.ColumnDefinitions[0].Width.Value - labelW) > .25)
                            tabRow.ColumnDefinitions[0].Width = new GridLength(labelW);
                        if (tabRow.Children.Count > 0
                            && tabRow.Children[0] is StackPanel tabLabel
                            && tabLabel.Children.Count > 0)
                        {
                            // Below 46 the first label child is collapsed. In the example above,
                            // labelW 36 hides it.
                            var textVis = labelW >= 46 ? Visibility.Visible : Visibility.Collapsed;
                            if (tabLabel.Children[0].Visibility != textVis)
                                tabLabel.Children[0].Visibility = textVis;
                        }
                    }
        }
        var backVis = wrap ? Visibility.Collapsed : Visibility.Visible;
        // Tab children from index 3 on are shown only when the tab does not wrap.
        for (int i = 3; i < tab.Children.Count; i++)
            if (tab.Children[i].Visibility != backVis)
                tab.Children[i].Visibility = backVis;
        var cardRadius = wrap ? new CornerRadius(8, 8, 0, 8) : new CornerRadius(8);
        if (card.CornerRadius != cardRadius) card.CornerRadius = cardRadius;
        // The adjusted tabLead is passed as the tab's left edge, not the gain panel's position.
        PlaceTailCheck(root, tab, tabLead, tabRight, rootW);
    }
    // カードのチェックボックスをタブの右へ置く。右が足りないときはタブの下へ。
    static void PlaceTailCheck(Grid root, Grid tab, double tabLeft, double tabRight, double rootW)
    {
        // Runs only when child 2 is a visible CheckBox.
        if (root.Children.Count < 3
            || root.Children[2] is not CheckBox tick
            || tick.Visibility != Visibility.Visible)
            return;
        // The last child of the tab's inner panel is the vertical reference, and it must already
        // have a measured height.
        if (tab.Children.Count == 0
            || tab.Children[0] is not Border back
            || back.Child is not Panel backPanel
            || backPanel.Children.Count == 0
            || backPanel.Children[^1] is not FrameworkElement tabBox
            || tabBox.ActualHeight <= 0)
            return;
        double tabTop;
        try { tabTop = tabBox.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(0, 0)).Y; }
        catch (ArgumentException) { return; }
        // Before the first arrange the actual size is 0, so the desired size is used instead.
        double w = tick.ActualWidth > 0 ? tick.ActualWidth : tick.DesiredSize.Width;
        double h = tick.ActualHeight > 0 ? tick.ActualHeight : tick.DesiredSize.Height;
        // headShift is tabBox's top minus the root height less row 1's height, i.e. its offset
        // from that row's start.
        double headShift = tabTop - (root.ActualHeight - root.RowDefinitions[1].ActualHeight);
        Thickness margin;
        // Example: tabRight 200, w 20 and rootW 240 give 230, which fits, so the box sits 10 right
        // of the tab and is centered on tabBox. Otherwise it goes under the tab at max(tabLeft,
        // rootW - w), 2 below the tab's height.
        if (tabRight + 10 + w <= rootW)
            margin = new Thickness(tabRight + 10, Math.Max(0, headShift + (tabBox.ActualHeight - h) / 2), 0, 0);
        else
            margin = new Thickness(Math.Max(tabLeft, rootW - w), Math.Max(0, tab.ActualHeight - 2 + 4), 0, 0);
        if (tick.Margin != margin) tick.Margin = margin;
    }

    void UpdateSelfTraffic()
    {
        // While the send card is hidden the trackers are not fed. Their next sample spans the
        // hidden gap.
        if (SendCard.Visibility != Visibility.Visible)
            return;
        // With no client, both trackers are reset and "--" is shown, so a new session starts a
        // fresh rate.
        if (SessionManager.Instance.Client == null)
        {
            selfSendRate.Reset();
            selfReceiveRate.Reset();
            SetTrafficText("--", "--");
            return;
        }
        // The totals are cumulative byte counts. Add receives Stopwatch ticks and the frequency,
        // and may return null, which the formatters receive as is.
        RabbitHoleClient.ReadTrafficTotals(out long s, out long r);
        long now = Stopwatch.GetTimestamp();
        double? sendRate = selfSendRate.Add(s, now, Stopwatch.Frequency);
        double? receiveRate = selfReceiveRate.Add(r, now, Stopwatch.Frequency);
        SetTrafficText(NetTrafficRate.SendText(sendRate, appSetting.sessionSetting.isSendVoice),
                       NetTrafficRate.Format(receiveRate));
    }

    void SetTrafficText(string send, string receive)
    {
        // Ordinal comparison skips writing identical text on every tick.
        if (!string.Equals(SendTrafficSendText.Text, send, StringComparison.Ordinal))
            SendTrafficSendText.Text = send;
        if (!string.Equals(SendTrafficReceiveText.Text, receive, StringComparison.Ordinal))
            SendTrafficReceiveText.Text = receive;
    }

    void UpdateOutputFaderTooltips()
    {
        var engine = AudioEngine.Instance;
        // 耳の送る先と配信の出る先を、出口の実態から読む (ASIO/WASAPI/RTMP)
        AudioBackendKind monitorKind = engine.MonitorBackendKind;
        string monitorTip = AudioRoleUiText.FormatBackendLabel(monitorKind, AudioRoleUiText.MonitorDeviceName(appSetting, monitorKind));
        // A route suffix is added only for a WASAPI monitor. The broadcast side below adds one
        // only for ASIO.
        if (monitorKind == AudioBackendKind.Wasapi)
        {
            var route = engine.MonitorWasapiRoute;
            if (route == AudioEngine.WasapiMonitorRoute.Native)
                monitorTip += " (ネイティブ)";
            else if (route == AudioEngine.WasapiMonitorRoute.ManagedFallback)
                monitorTip += " (C# 経路に切り替え済み)";
        }
        if (monitorTip != lastMonitorFaderTooltip)
        {
            lastMonitorFaderTooltip = monitorTip;
            ToolTipService.SetToolTip(MonitorDeviceText, monitorTip);
        }
        AudioBackendKind broadcastKind = engine.BroadcastBackendKind;
        string broadcastTip = AudioRoleUiText.FormatBackendLabel(broadcastKind, AudioRoleUiText.BroadcastDeviceName(appSetting, broadcastKind));
        if (broadcastKind == AudioBackendKind.Asio)
        {
            var route = engine.BroadcastAsioRoute;
            if (route == AudioEngine.AsioBroadcastRoute.Native)
                broadcastTip += " (ネイティブ)";
            else if (route == AudioEngine.AsioBroadcastRoute.ManagedFallback)
                broadcastTip += " (C# 経路に切り替え済み)";
        }
        if (broadcastTip != lastBroadcastFaderTooltip)
        {
            lastBroadcastFaderTooltip = broadcastTip;
            ToolTipService.SetToolTip(WasapiDeviceText, broadcastTip);
        }
    }

    void UpdateOutputBarUi()
    {
        // These updaters run before the device labels on every refresh. UpdateRtmpPublishUi runs
        // after the destination caption is set.
        UpdateMonitorSyncWarning();
        UpdateAsioBufferWarning();
        UpdateMonitorDryThroughWarning();
        UpdateMonitorDawLinkWarning();
        UpdateExperienceOutputCards();
        UpdateRecordButtonUi();
        UpdateOutputToggleState();
        UpdateOutputFaderTooltips();
        ShowCaptureShortDialogIfPending();

        // 耳の送る先: 出口の実態の種別を 1 回だけ読み、その種別でラベルを決める。
        {
            var kind = AudioEngine.Instance.MonitorBackendKind;
            // WASAPI and ASIO show the device label. Every other kind shows only the kind label.
            MonitorDeviceText.Text = kind is AudioBackendKind.Wasapi or AudioBackendKind.Asio
                ? AudioRoleUiText.DeviceLabel(kind, AudioRoleUiText.MonitorDeviceName(appSetting, kind))
                : AudioRoleUiText.BackendKindLabel(kind);
        }
        // 配信の出る先 (RTMP が有効ならネットの放送局が出口)
        var broadcastKind = AudioEngine.Instance.BroadcastBackendKind;
        bool asio = broadcastKind == AudioBackendKind.Asio;
        bool rtmp = broadcastKind == AudioBackendKind.Rtmp;
        string broadcastName = AudioRoleUiText.BroadcastDeviceName(appSetting, broadcastKind);
        string dest = rtmp ? "TopazChat / VRCDN へ" : "OBS など他のアプリへ";
        if (BroadcastDestinationCaption.Text != dest)
            BroadcastDestinationCaption.Text = dest;
        UpdateRtmpPublishUi();
        // When broadcast output is enabled but no name resolves, the text turns Danger. RTMP and
        // device outputs get different messages.
        if (appSetting.wasapiSetting.enabled && string.IsNullOrEmpty(broadcastName))
        {
            WasapiDeviceText.Text = rtmp ? "送り先が未設定" : "デバイス未選択";
            WasapiDeviceText.Foreground = ThemeBrushes.Danger;
        }
        else
        {
            // In the else branch an empty name is still possible when the setting is disabled, and
            // it produces empty text. ASIO names get an "ASIO: " prefix.
            string broadcastText = string.IsNullOrEmpty(broadcastName) ? "" : (asio ? "ASIO: " + broadcastName : broadcastName);
            WasapiDeviceText.Text = broadcastText;
            WasapiDeviceText.ClearValue(TextBlock.ForegroundProperty);
        }

        // 再生中の BGM の曲名。登録済みの曲名がなければファイル名、止まっていれば空。
        var player = BgmPlayer.Instance;
        // The title is empty unless the player is playing and has a file name.
        var bgmTitle = player.IsPlaying && !string.IsNullOrEmpty(player.FileName)
            ? (player.HasRegisteredSongTitle ? player.SongTitle
               : Path.GetFileName(player.FileName))
            : "";
        SetBgmTitle(bgmTitle);
        UpdateRecordInfoUi();
        UpdateDebugButtonsVisibility();
    }

    // ------------------------------------------------------------------------
    // ステータスバー・クリーンアップ
    // ------------------------------------------------------------------------

    void LogStatusTickError(string @where, Exception ex)
    {
        // 毎 100ms の例外でログを埋めない。同じ箇所の連発は 10 秒に 1 回。
        long now = Environment.TickCount64;
        // A value of 0 means nothing has been logged yet. One timestamp covers every where value,
        // so within 10 s of any log, all later errors are dropped.
        if (lastStatusTickErrorLogAt != 0 && now - lastStatusTickErrorLogAt < 10000) return;
        lastStatusTickErrorLogAt = now;
        AppLog.Warn("room-status-tick", "StatusTimer_Tick (" + where + ") failed", ex);
    }

    /// <summary>部屋の情報と耳の生存を確かめ、UI スレッドの確保量を測る。約 2 秒ごとに true を返す。</summary>
    bool StatusTickBeforeEcho()
    {
        UpdateRoomInfoText();
        // 壊れてフリーズした (エンジンは止まったがプロセスは生きている) 耳を見つける
        AudioEngine.Instance.CheckMonitorAlive();
        // 確保量は 1 秒ごとの差分で割合を出す
        long allocBytes = AllocationDiagnostics.GetThreadAllocatedBytes();
        long now = Stopwatch.GetTimestamp();
        // A negative start value means no baseline yet, so the first call only records one.
        if (uiThreadAllocSampleStartBytes < 0)
        {
            uiThreadAllocSampleStartBytes = allocBytes;
            uiThreadAllocSampleStartTicks = now;
        }
        else
        {
            // The rate is reported once at least 1 s has passed, then a new baseline starts.
            // Example: 3,000,000 bytes over 1.5 s gives 2,000,000 bytes per second.
            double elapsedSeconds = (now - uiThreadAllocSampleStartTicks) / (double)Stopwatch.Frequency;
            if (elapsedSeconds >= 1.0)
            {
                AllocationDiagnostics.ReportUiThreadRate((allocBytes - uiThreadAllocSampleStartBytes) / elapsedSeconds);
                uiThreadAllocSampleStartBytes = allocBytes;
                uiThreadAllocSampleStartTicks = now;
            }
        }
        // The count starts from its initial value, so if that is 0 the first true is on the 20th
        // call, and then every 20 calls.
        statusTickCount++;
        return statusTickCount % 20 == 0;   // 約 2 秒ごと
    }

    #endregion
}
