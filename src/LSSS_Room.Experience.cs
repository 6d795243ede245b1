/*
 * Fills the room page's audio route summaries and symptom-based troubleshooting guide, and applies
 * the user-chosen interface detail level. RefreshAudioRoutes reads AudioEngine, session and app
 * settings once per call into three text blocks and stamps the time so stale text is recognisable.
 * RefreshAudioHelp gathers AudioHelpFacts, including a live ASIO timing check, asks
 * AudioTroubleshootingGuide for steps and renders each one as a numbered block with a button
 * routed through OpenAudioHelpAction. SetExperienceMode saves the level, and ApplyExperienceView
 * toggles controls by UiExperiencePolicy, ending in UpdateExperienceOutputCards and
 * LayoutOutputCards. Both of those cache their last state and skip redundant rebuilds.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using PribeZa.VstBridge;

namespace PribeZa;

public sealed partial class LSSS_Room : Page
{

    // ---- 経路と診断（利用者には診断・詳細ヘルプとして再利用する） ----

    private void AudioRouteRefresh_Click(object sender, RoutedEventArgs e) => RefreshAudioRoutes();

    /// <summary>
    /// Each route button opens the settings window at the matching tab.
    /// </summary>
    private void MonitorRouteSettings_Click(object sender, RoutedEventArgs e)
        => OpenSettingWindow(SettingTab.Monitor);

    private void BroadcastRouteSettings_Click(object sender, RoutedEventArgs e)
        => OpenSettingWindow(SettingTab.Broadcast);

    private void RecordingRouteSettings_Click(object sender, RoutedEventArgs e)
        => OpenSettingWindow(SettingTab.Recording);

    private void RefreshAudioRoutes()
    {
        var engine = AudioEngine.Instance;
        var activeRole = SessionManager.ActiveRecordingRole;
        AudioRouteCheckedAt.Text = "確認時刻: " + DateTime.Now.ToString("HH:mm:ss")
            + " · 設定を変えた後は再確認してください。";
        // When the monitor runs through the VST bridge, the DAW MIX track replaces a device name;
        // otherwise the opened device name is shown, or a placeholder when it is null.
        string monitorDevice = !engine.IsMonitorVst ? (engine.MonitorStatus.OpenedDeviceName ?? "機器名は未取得です。設定で確認してください。") : "DAWのMIXトラック";
        // The status line checks bridge streaming in VST mode and the backend's Running state
        // otherwise.
        MonitorRouteSummary.Text = "自分に聞こえる音 → " + monitorDevice
            + "\n" + (engine.IsMonitorVst
                ? (VstBridgeService.Instance.IsPrimaryAudioStreaming ? "DAWから音声処理が届いています。" : "DAWのMIX接続・音声処理を確認してください。")
                : (engine.MonitorState == AudioBackendState.Running ? "モニターは動作中です。" : "モニターは動作していません。設定と診断を確認してください。"))
            + " 実際に聞こえるかは音量・ミュートも確認してください。";
        // The device name appears only while broadcast output runs. The second line checks whether
        // WASAPI output is enabled before checking its master mute.
        BroadcastRouteSummary.Text = "OBSなどへ渡す音 → " + (engine.IsBroadcastRunning
            ? (engine.BroadcastStatus.OpenedDeviceName ?? "機器名は未取得です。設定で確認してください。")
            : "出力は停止中です。")
            + "\n" + (!appSetting.wasapiSetting.enabled ? "配信出力は使っていません (設定で有効にできます)。"
                : appSetting.outputSetting.wasapiMasterMuted
                    ? "配信はミュート中です (OBS などへは無音が流れています。録音には音が入ります)。"
                    : "配信のミュートは解除されています。")
            + " OBSへの到達はこの表示だけでは確認できません。";
        // A null active role is passed as null (unknown), not as false; otherwise the flag tells
        // whether the active recording role is Broadcast.
        RecordingRouteSummary.Text = RecordingSourcePolicy.Describe(
            appSetting.recordingSetting.source, engine.IsBroadcastRunning,
            activeRole.HasValue ? activeRole.Value == AudioRoleId.Broadcast : null,
            appSetting.sessionSetting.syncFeatureEnabled,
            appSetting.sessionSetting.asioSyncDelay,
            appSetting.sessionSetting.wasapiSyncDelay);
    }

    private void AudioHelpChanged(object sender, SelectionChangedEventArgs e) => RefreshAudioHelp();

    private void AudioHelpRefresh_Click(object sender, RoutedEventArgs e) => RefreshAudioHelp();

    private void RefreshAudioHelp()
    {
        // This does nothing until the controls exist and a symptom is selected.
        if (AudioHelpSteps == null || AudioHelpSymptomCombo.SelectedIndex < 0) return;
        // asioBurst has three states. It stays null when the monitor is neither ASIO nor native
        // WASAPI, ASIO is not running, or the window saw no callbacks. It becomes true on any
        // missed processing deadline or any interval over twice the buffer period, and false
        // otherwise.
        bool? asioBurst = null;
        var asio = AsioManager.Instance;
        if (AudioEngine.Instance.MonitorBackendKind == AudioBackendKind.Asio ||
            AudioEngine.Instance.IsMonitorNativeWasapi)
        {
            if (asio.IsRunning)
            {
                var stats = asio.GetAsioCallbackWindowStats(10);
                if (stats.CallbackCount > 0)
                    asioBurst = stats.ProcessingDeadlineMissCount > 0
                        || stats.IntervalOver2xBufferPeriodCount > 0;
            }
        }
        // Either recorder counts as recording, which switches the status line to a caution.
        bool recording = PlaybackRecorder.Instance.IsRecording || MultiTrackRecorder.Instance.IsRecording;
        var facts = new AudioHelpFacts(
            asioBurst,
            appSetting.wasapiSetting.enabled,
            appSetting.outputSetting.wasapiMasterMuted,
            appSetting.sessionSetting.syncFeatureEnabled && appSetting.sessionSetting.asioSyncDelay,
            AudioEngine.Instance.IsMonitorVst,
            VstBridgeService.Instance.IsPrimaryAudioStreaming,
            recording,
            AudioEngine.Instance.IsBroadcastRunning);
        AudioHelpStatus.Text = "確認時刻: " + DateTime.Now.ToString("HH:mm:ss")
            + (recording ? " · 録音中です。設定変更は録音への影響を確認して行ってください。" : " · このガイドは設定を自動変更しません。");

        // Steps are rebuilt from scratch on every refresh, including their buttons and handlers.
        AudioHelpSteps.Children.Clear();
        int number = 0;
        // The combo index is cast straight to AudioHelpSymptom, so the item order must match the
        // enum order.
        foreach (var step in AudioTroubleshootingGuide.Build((AudioHelpSymptom)AudioHelpSymptomCombo.SelectedIndex, facts))
        {
            var panel = new StackPanel { Spacing = 6, Margin = new Thickness(0, 4, 0, 8) };
            panel.Children.Add(new TextBlock
            {
                Text = $"{++number}. {step.Title}",
                TextWrapping = TextWrapping.Wrap,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });
            panel.Children.Add(new TextBlock { Text = step.Detail, TextWrapping = TextWrapping.Wrap });
            var button = new Button { Content = step.Button };
            // The foreach variable is fresh per iteration, so each button captures its own step's
            // action.
            button.Click += (_, _) => OpenAudioHelpAction(step.Action);
            panel.Children.Add(button);
            AudioHelpSteps.Children.Add(panel);
        }
    }

    private void OpenAudioHelpAction(AudioHelpAction action)
    {
        // Actions not matched here do nothing.
        switch (action)
        {
            case AudioHelpAction.MonitorSettings:
                OpenSettingWindow(SettingTab.Monitor);
                break;
            case AudioHelpAction.PeerBufferSettings:
                OpenAudioHelpPeerPicker();
                break;
            case AudioHelpAction.BufferSettings:
                OpenSettingWindow(SettingTab.Buffer);
                break;
            case AudioHelpAction.BroadcastSettings:
                OpenSettingWindow(SettingTab.Broadcast);
                break;
            case AudioHelpAction.SyncSettings:
                // Existing click handlers are reused with this page as sender and empty event
                // args.
                SyncMonButton_Click(this, new RoutedEventArgs());
                break;
            case AudioHelpAction.Diagnostics:
                SelfDiagnosticsMenuItem_Click(this, new RoutedEventArgs());
                break;
        }
    }

    /// <summary>
    /// Every failure is caught inside this async void method and shown as status text instead of
    /// escaping.
    /// </summary>
    private async void OpenAudioHelpPeerPicker()
    {
        try
        {
            // The local user is excluded; with no peers, a status message is shown instead of a
            // dialog.
            var peers = Members.Where(m => !m.IsSelf).ToArray();
            if (peers.Length == 0)
            {
                AudioHelpStatus.Text = "調整できる相手がまだいません。相手が参加したら、もう一度開いてください。";
                return;
            }
            var picker = new ComboBox
            {
                ItemsSource = peers,
                DisplayMemberPath = nameof(RoomMemberViewModel.Name),
                SelectedIndex = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(picker, "音が途切れる相手");
            var dialog = new ContentDialog
            {
                Title = "音が途切れる相手を選ぶ",
                Content = picker
            };
            dialog.PrimaryButtonText = "調整を開く";
            dialog.CloseButtonText = "戻る";
            dialog.XamlRoot = XamlRoot;
            var result = await DialogHost.ShowAsync(dialog, null);
            // Buffer settings open only if the peer is still in Members after the dialog closes,
            // since they may have left while it was open.
            if (result == ContentDialogResult.Primary
                && picker.SelectedItem is RoomMemberViewModel selected
                && Members.Contains(selected))
                selected.OnBufferSettingClick(this, new RoutedEventArgs());
        }
        catch (Exception)
        {
            AudioHelpStatus.Text = "調整画面を開けませんでした。相手のカードの ⋯ から「遅延・音質の調整」を開いてください。";
        }
    }

    private void EnableSyncGuide_Click(object sender, RoutedEventArgs e)
    {
        // Only the Off mode is switched to Manual; any other mode is left as is, and the message
        // is shown either way.
        if (CurrentSyncFeatureMode == SyncFeatureMode.Off)
            SetSyncFeatureMode(SyncFeatureMode.Manual);
        SyncGuideStatus.Text = "SYNCを有効にしました。"
            + "現在の基準を確認し、伴奏を流す人を選んでください。"
            + "まだ測定できていない相手は、選択してもすぐには整列されません。"
            + "録音元も確認してください。";
    }

    // ---- かんたん / ふつう / くわしく。UI細部は読みやすさを優先し、音声経路は変えない。 ----

    private void RestoreExperienceView()
    {
        ApplyExperienceView();
    }

    private void SetExperienceMode(int level)
    {
        // The level is normalised first, and level 2 also forces the display mode icon off.
        appSetting.uiSetting.interfaceDetailLevel = UiExperiencePolicy.NormalizeDetail(level);
        if (appSetting.uiSetting.interfaceDetailLevel == 2)
            appSetting.uiSetting.showDisplayModeIcon = false;
        // The level is saved before the view is applied, and the settings window's toggle is
        // refreshed only if that window exists.
        appSetting.Save();
        ApplyExperienceView();
        ApplyDisplayModeIconSetting();
        LSSS_Setting.Instance?.RefreshDisplayModeIconToggle();
    }

    private void ApplyExperienceView()
    {
        // A null SelfFxGrid means the page's controls are not built yet.
        if (SelfFxGrid == null) return;
        int level = appSetting.uiSetting.interfaceDetailLevel;
        SelfEqButton.Visibility = UiExperiencePolicy.ShowMicFx(level) ? Visibility.Visible : Visibility.Collapsed;
        ApplyMicFxStripOpen();
        bool effects = UiExperiencePolicy.ShowEffects(level);
        // Pan is hidden whenever effects are hidden; otherwise the width rule applies only once
        // the grid has a measured width.
        QueueSelfPanVisibility(!effects ||
            (SelfFxGrid.ActualWidth > 0 && ResolvePanHidden(SelfFxGrid.ActualWidth, SelfReverbBar.ReverbEnabled)));

        var technical = UiExperiencePolicy.ShowTechnical(level)
            ? Visibility.Visible : Visibility.Collapsed;
        MonitorEffectButton.Visibility = technical;
        BroadcastEffectButton.Visibility = technical;
        SendEffectButton.Visibility = technical;
        SeparateMemberVolumeToggle.Visibility = technical;
        SyncMonButton.Visibility = technical;
        UpdateMemberSyncCorrections(appSetting.sessionSetting);
        RefreshMemberItemWidth();
        UpdateExperienceOutputCards();
    }

    private static void SetAcceleratorsEnabled(UIElement element, bool enabled)
    {
        // A null element is ignored.
        if (element == null) return;
        foreach (var accelerator in element.KeyboardAccelerators)
            accelerator.IsEnabled = enabled;
    }

    private void UpdateExperienceOutputCards()
    {
        if (BroadcastCard == null || SendCard == null) return;
        int level = appSetting.uiSetting.interfaceDetailLevel;
        var mode = BroadcastOutputPolicy.CardMode(level, appSetting.wasapiSetting.enabled);
        var next = (mode, UiExperiencePolicy.ShowSendCard(level));
        // experienceCards caches the last card mode and send-card flag; an unchanged pair returns
        // early without relayout.
        if (experienceCards is var current && current.HasValue
            && current.Value.Item1 == next.Item1 && current.Value.Item2 == next.Item2)
            return;
        experienceCards = next;
        bool controls = mode == BroadcastCardMode.Controls;
        BroadcastCard.Visibility = mode == BroadcastCardMode.Hidden ? Visibility.Collapsed : Visibility.Visible;
        WasapiButton.Visibility = controls ? Visibility.Visible : Visibility.Collapsed;
        BroadcastOutputContent.Visibility = controls ? Visibility.Visible : Visibility.Collapsed;
        BroadcastNotUsedPanel.Visibility = mode == BroadcastCardMode.Guide
            ? Visibility.Visible : Visibility.Collapsed;
        SendCard.Visibility = next.Item2 ? Visibility.Visible : Visibility.Collapsed;
        // Shortcuts are disabled along with hidden buttons, so a hidden control cannot be toggled
        // from the keyboard.
        SetAcceleratorsEnabled(WasapiButton, controls);
        SetAcceleratorsEnabled(SendToggle, next.Item2);
        LayoutOutputCards();
    }

    private void LayoutOutputCards()
    {
        // This fixed order decides which grid cell each visible card gets.
        var cards = new[] { MonitorCard, BroadcastCard, SendCard, RecordingCard };
        int visible = 0;
        foreach (var card in cards)
            if (card.Visibility != Visibility.Collapsed) visible++;
        // The column count is derived from the grid's current width and the number of visible
        // cards.
        int columns = RoomLayoutPolicy.ResolveOutputCardColumns(OutputCardsGrid.ActualWidth, visible);
        // Rows and columns are rebuilt only when the column count or visible count changes.
        if (columns == outputCardColumns && visible == outputCardCount) return;
        outputCardColumns = columns;
        outputCardCount = visible;
        OutputCardsGrid.ColumnDefinitions.Clear();
        OutputCardsGrid.RowDefinitions.Clear();
        for (int i = 0; i < columns; i++)
            OutputCardsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // This is ceiling division; for example, 3 cards in 2 columns give (3+1)/2 = 2 rows, and
        // the third card lands at column 0, row 1.
        int rows = (visible + columns - 1) / columns;
        for (int i = 0; i < rows; i++)
            OutputCardsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        int index = 0;
        foreach (var card in cards)
        {
            if (card.Visibility == Visibility.Collapsed)
            {
                // Collapsed cards are parked at cell (0,0) so their old positions never point past
                // the rebuilt grid.
                Grid.SetColumn(card, 0);
                Grid.SetRow(card, 0);
                continue;
            }
            Grid.SetColumn(card, index % columns);
            Grid.SetRow(card, index / columns);
            index++;
        }
    }

    private void RoomRoot_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A resize can change the column count, so layout is recomputed directly here, bypassing
        // the card-mode cache.
        LayoutOutputCards();
        UpdateMicFxStripMaxHeight();
    }

}
