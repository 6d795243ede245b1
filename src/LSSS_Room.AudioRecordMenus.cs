/*
 * Builds the room window's audio, play, record and member menus as lists of MenuAction entries,
 * and runs the dialog that edits the room message. Each builder reads the current settings and
 * control states once, at build time, to set enabled flags and check marks, so a list shows the
 * state as of when it was built. Most menu handlers flip the matching toolbar control and then run
 * that control's click handler with MenuArgs, so the menu and the toolbar share one path.
 * Sync-reference handlers write into appSetting.sessionSetting, save, and then call
 * RefreshSyncDelayNow. The message dialog saves to the server first and only then updates the
 * local room state and header.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI;

namespace PribeZa;

public sealed partial class LSSS_Room
{
    /// <summary>
    /// Shows a dialog with a text box (at most 100 characters) and six preset background colours,
    /// then saves the trimmed text and chosen colour through the cloud API. Cancelling returns with
    /// nothing changed; any exception from the save path is shown in an error dialog instead of
    /// being thrown.
    /// </summary>
    private async Task ChangeRoomMessageAsync(string currentMessage, string currentColor)
    {
        var input = new TextBox
        {
            Header = "メッセージ（100文字まで）",
            Text = currentMessage,
            MaxLength = 100,
            MinWidth = 380,
            AcceptsReturn = false
        };
        var colors = new[]
        {
            ("ブルー", "#FF2D5F8B"),
            ("グリーン", "#FF287A55"),
            ("オレンジ", "#FF9A5B20"),
            ("レッド", "#FF9A3648"),
            ("パープル", "#FF6750A4"),
            ("グレー", "#FF5F6368")
        };
        var colorChoice = new ComboBox { Header = "背景色", MinWidth = 200 };
        // Starts at 0 (blue), so a currentColor that matches no preset, such as a custom value,
        // leaves blue selected. Saving without touching the combo box would then store blue.
        var selectedColorIndex = 0;
        for (var i = 0; i < colors.Length; i++)
        {
            colorChoice.Items.Add(new ComboBoxItem { Content = colors[i].Item1, Tag = colors[i].Item2 });
            // The match ignores case, so "#ff287a55" still selects green at index 1.
            if (string.Equals(colors[i].Item2, currentColor, StringComparison.OrdinalIgnoreCase))
            {
                selectedColorIndex = i;
            }
        }
        colorChoice.SelectedIndex = selectedColorIndex;
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(input);
        content.Children.Add(colorChoice);

        var dialog = new ContentDialog
        {
            Title = "ルームメッセージを設定",
            Content = content,
            PrimaryButtonText = "設定",
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }
        // Each item carries its hex value in Tag. If nothing is selected, or the Tag is not a
        // string, the first preset is used.
        var newColor = ((colorChoice.SelectedItem as ComboBoxItem)?.Tag as string) ?? colors[0].Item2;
        try
        {
            // サーバー側に保存し、成功後だけローカル表示を更新する。
            var changed = await session.CloudApi.SetRoomMessageAsync(session.CloudRoom.RoomId, input.Text.Trim(), newColor);
            // The local room takes the values the server returned, not the dialog input, so
            // whatever the server stored is what the header shows.
            session.CloudRoom.UpdateRoomMessage(changed.RoomMessage, changed.RoomMessageColor);
            RefreshCloudRoomHeader();
            // 互換のためメッセージ情報も流す（サーバー永続化済みなので主経路ではない）。
            await session.CloudRoom.PublishRoomMetadataAsync();
            // An empty message from the server, for example after saving a blank text box, is
            // reported as a deletion.
            Toast.Show(string.IsNullOrEmpty(changed.RoomMessage) ? "ルームメッセージを削除しました。" : "ルームメッセージを設定しました。", ToastLevel.Info, App.MainWindow);
        }
        catch (Exception ex)
        {
            await CloudAccountUi.ShowErrorDialogAsync(XamlRoot, "ルームメッセージを変更できませんでした", ex.Message);
        }
    }

    private IReadOnlyList<MenuAction> BuildAudioMenu()
    {
        // Only a value of exactly 2 counts as stereo; any other channel count puts the radio mark
        // on mono.
        var stereoSend = appSetting.asioSetting.sendMixerChannels == 2;
        var items = new List<MenuAction>
        {
            new("マイクをミュート\tM", true, ToggleMicMuteFromMenu, false, null, null, null, null, false, MicMuteToggle.IsChecked.GetValueOrDefault() ? MenuCheck.On : MenuCheck.Off),
            new("リバーブ (ECHO)\tE", true, ToggleSelfReverbFromMenu, false, null, null, null, null, false, SelfReverbBar.ReverbEnabled ? MenuCheck.On : MenuCheck.Off),
            new("マイクFx...", true, () => SelfEqButton_Click(this, MenuArgs)),
            new("声を送る\tV", true, ToggleSendVoiceFromMenu, true, null, null, null, null, false, SendToggle.IsChecked.GetValueOrDefault() ? MenuCheck.On : MenuCheck.Off)
        };
        items.Add(new("送信チャンネル", true, null, false, new List<MenuAction>
        {
            new("ステレオ", true, () => SetSendChannels(2), false, null, null, null, null, false, stereoSend ? MenuCheck.RadioOn : MenuCheck.RadioOff),
            new("モノラル", true, () => SetSendChannels(1), false, null, null, null, null, false, stereoSend ? MenuCheck.RadioOff : MenuCheck.RadioOn)
        }));
        items.Add(new("送信の出力Fx...", true, () => SendMasterEffectMenuItem_Click(this, MenuArgs)));
        items.Add(new("モニター出力", true, ToggleMonitorOutputFromMenu, true, null, null, null, null, false, MonitorOutputToggle.IsChecked.GetValueOrDefault() ? MenuCheck.On : MenuCheck.Off));
        items.Add(new("モニターの出力Fx...", true, () => MonitorMasterEffectMenuItem_Click(this, MenuArgs)));
        // The broadcast toggle is enabled only when WASAPI output is enabled, and it shows as
        // checked only when output is enabled and its master is not muted.
        items.Add(new("配信出力\tO", appSetting.wasapiSetting.enabled, ToggleBroadcastOutputFromMenu, true, null, null, null, null, false, appSetting.wasapiSetting.enabled && !appSetting.outputSetting.wasapiMasterMuted ? MenuCheck.On : MenuCheck.Off));
        items.Add(new("配信・録音の出力Fx...", true, () => BroadcastMasterEffectMenuItem_Click(this, MenuArgs)));
        items.Add(new("部屋の響き...", true, OpenRoomReverbWindow, true));
        items.Add(new("パン配置", true, null, false, new List<MenuAction>
        {
            new("左右に広げる", true, () => ApplyPanLayout(true)),
            new("全員を中央に戻す", true, () => ApplyPanLayout(false))
        }));
        // This entry is disabled and has no action; it stands above the timing-correction items
        // that follow it.
        items.Add(new("タイミング補正（主に配信・録音に適用）", false, null, true, null, null, null, null, true));
        items.Add(new("声のタイミングを揃える...(SyncMon)", true, () => SyncMonButton_Click(this, MenuArgs)));
        // "No correction" is marked exactly when wasapiSyncDelay is false. Picking any reference
        // below turns that flag back on.
        items.Add(new("声のタイミング補正なし", true, DisableBroadcastSyncFromAudioMenu, false, null, null, null, null, false, appSetting.sessionSetting.wasapiSyncDelay ? MenuCheck.RadioOff : MenuCheck.RadioOn));
        items.Add(new("自分の声を基準にする", true, () => SetSyncReferenceFromAudioMenu("SelfMic"), false, null, null, null, null, false, SyncReferenceCheck("SelfMic")));
        items.Add(new("自分のBGMを基準にする", true, () => SetSyncReferenceFromAudioMenu("SelfBgm"), false, null, null, null, null, false, SyncReferenceCheck("SelfBgm")));
        // Peer entries are produced lazily, so Members is read here while AddRange enumerates
        // them.
        items.AddRange(BuildPeerSyncReferenceMenuItems());
        return items;
    }

    /// <summary>
    /// Builds the SYNC tool's radio group. Unlike the audio menu, the marks come from
    /// CurrentSyncFeatureMode and the policy's current self choice rather than from
    /// syncReferenceMode alone.
    /// </summary>
    private List<MenuAction> BuildSyncToolMenuItems()
    {
        var session = appSetting.sessionSetting;
        var mode = CurrentSyncFeatureMode;
        var current = SyncCardClickPolicy.CurrentSelfChoice(
            session.syncFeatureEnabled,
            session.syncAutoBgmReference,
            session.syncReferenceMode);
        var manual = mode == SyncFeatureMode.Manual;
        var items = new List<MenuAction>
        {
            new("使わない", true, () => SetSyncFeatureMode(SyncFeatureMode.Off), false, null, null, null, null, false, mode == SyncFeatureMode.Off ? MenuCheck.RadioOn : MenuCheck.RadioOff),
            new("自分のマイク音声を基準", true, () => ApplySyncSelfChoice(SyncSelfChoice.SelfMic, "ツール → SYNC"), true, null, null, null, null, false, current == SyncSelfChoice.SelfMic ? MenuCheck.RadioOn : MenuCheck.RadioOff),
            new(SyncMenuText.SelfBgmWithMicNote(session.micOffsetMs), true, () => ApplySyncSelfChoice(SyncSelfChoice.SelfBgm, "ツール → SYNC"), false, null, null, null, null, false, current == SyncSelfChoice.SelfBgm ? MenuCheck.RadioOn : MenuCheck.RadioOff)
        };
        foreach (var member in Members)
        {
            // Self, dummy and blank-named members get no entry. The audio menu's peer list skips
            // self and blank names but not dummies.
            if (member.IsSelf || member.IsDummy || string.IsNullOrWhiteSpace(member.Name))
            {
                continue;
            }
            // The lambda captures the name as it was when the menu was built, so later changes to
            // the member do not change which peer gets selected.
            var peerName = member.Name;
            // A peer is marked only in Manual mode, with reference mode "Peer" and an exact,
            // case-sensitive name match. In AutoBgm mode, for example, no peer is marked even if
            // its name is stored.
            var selected = manual &&
                           string.Equals(session.syncReferenceMode, "Peer", StringComparison.Ordinal) &&
                           string.Equals(session.syncReferencePeerName, peerName, StringComparison.Ordinal);
            items.Add(new(SyncMenuText.Peer(peerName),
                true,
                () => SelectSyncPeerReference(peerName, "ツール → SYNC"),
                false, null, null, null, null, false,
                selected ? MenuCheck.RadioOn : MenuCheck.RadioOff));
        }
        items.Add(new("BGM を再生している人に自動", true, () => SetSyncFeatureMode(SyncFeatureMode.AutoBgm), true, null, null, null, null, false, mode == SyncFeatureMode.AutoBgm ? MenuCheck.RadioOn : MenuCheck.RadioOff));
        return items;
    }

    /// <summary>
    /// With peerName null only the mode is compared. For example, ("Peer", "A") is RadioOn only
    /// when the mode is "Peer" and the stored peer name is exactly "A".
    /// </summary>
    private MenuCheck SyncReferenceCheck(string mode, string? peerName = null)
    {
        var session = appSetting.sessionSetting;
        var selected = string.Equals(session.syncReferenceMode, mode, StringComparison.Ordinal) &&
                       (peerName == null || string.Equals(session.syncReferencePeerName, peerName, StringComparison.Ordinal));
        return selected ? MenuCheck.RadioOn : MenuCheck.RadioOff;
    }

    private IEnumerable<MenuAction> BuildPeerSyncReferenceMenuItems()
    {
        foreach (var vm in Members)
        {
            if (vm.IsSelf || string.IsNullOrWhiteSpace(vm.Name))
            {
                continue;
            }
            var peerName = vm.Name;
            yield return new MenuAction(
                peerName + "を基準にする",
                true,
                () => SetSyncReferenceFromAudioMenu("Peer", peerName),
                false, null, null, null, null, false,
                SyncReferenceCheck("Peer", peerName));
        }
    }

    /// <summary>
    /// Switches sync into manual reference mode: it enables the feature, turns off the automatic
    /// BGM reference and resets the auto-sync latch before storing the new reference.
    /// </summary>
    private void SetSyncReferenceFromAudioMenu(string mode, string? peerName = null)
    {
        var session = appSetting.sessionSetting;
        session.syncFeatureEnabled = true;
        session.syncAutoBgmReference = false;
        autoSyncLatch.Reset();
        RefreshSyncFeatureUi();
        session.syncReferenceMode = mode;
        // The peer name is stored only for "Peer"; other modes clear it, and a null peerName is
        // stored as an empty string.
        session.syncReferencePeerName = string.Equals(mode, "Peer", StringComparison.Ordinal) ? peerName ?? "" : "";
        // 手動基準を選んだ場合は、ユーザーがタイミングを調整したい操作なので即座に有効化する。
        session.wasapiSyncDelay = true;
        // SyncTargetName も即時反映。
        SessionManager.Instance.SyncTargetName = string.Equals(mode, "Peer", StringComparison.Ordinal) ? peerName : null;
        // The settings are saved before the delay is refreshed, and every field above is assigned
        // before either call.
        appSetting.Save();
        RefreshSyncDelayNow();
        // This toast tells the user that while BGM is stopped, their own voice is used as the
        // reference.
        if (string.Equals(mode, "SelfBgm", StringComparison.Ordinal))
        {
            Toast.Show("BGM停止中は、自分の声を基準にします。", ToastLevel.Info, App.MainWindow);
        }
    }

    /// <summary>
    /// Turns off only the delay flag; the chosen reference mode and peer stay stored, and picking a
    /// reference sets the flag again.
    /// </summary>
    private void DisableBroadcastSyncFromAudioMenu()
    {
        appSetting.sessionSetting.wasapiSyncDelay = false;
        appSetting.Save();
        RefreshSyncDelayNow();
        Toast.Show("配信・録音のタイミング補正をOFFにしました。モニター出力は通常、補正なしで使用します。", ToastLevel.Info, App.MainWindow);
    }

    /// <summary>
    /// The IsChecked value is flipped first and the click handler then runs as if the user had
    /// clicked the toggle. The three toggle helpers below follow the same pattern.
    /// </summary>
    private void ToggleMicMuteFromMenu()
    {
        MicMuteToggle.IsChecked = !MicMuteToggle.IsChecked.GetValueOrDefault();
        MicMuteToggle_Click(MicMuteToggle, MenuArgs);
    }

    private void ToggleSendVoiceFromMenu()
    {
        SendToggle.IsChecked = !SendToggle.IsChecked.GetValueOrDefault();
        SendToggle_Click(SendToggle, MenuArgs);
    }

    private void ToggleMonitorOutputFromMenu()
    {
        MonitorOutputToggle.IsChecked = !MonitorOutputToggle.IsChecked.GetValueOrDefault();
        MonitorOutputToggle_Click(MonitorOutputToggle, MenuArgs);
    }

    private void ToggleBroadcastOutputFromMenu()
    {
        WasapiButton.IsChecked = !WasapiButton.IsChecked.GetValueOrDefault();
        WasapiButton_Click(WasapiButton, MenuArgs);
    }

    /// <summary>
    /// Reverb has no toggle control here: the bar's flag is set and the new value is applied
    /// directly.
    /// </summary>
    private void ToggleSelfReverbFromMenu()
    {
        var next = !SelfReverbBar.ReverbEnabled;
        SelfReverbBar.ReverbEnabled = next;
        ApplySelfReverbEnabled(next);
    }

    /// <summary>
    /// These panel entry points reuse the menu paths, so the panel and the menus act the same way.
    /// </summary>
    internal void ToggleMicMuteFromPanel() => ToggleMicMuteFromMenu();
    internal void ToggleSelfReverbFromPanel() => ToggleSelfReverbFromMenu();
    internal void ToggleRecordingFromPanel() => RecordButton_Click(this, MenuArgs);
    internal LSSS_Player? OpenPlayerForPanel()
    {
        // Checked before EnsurePlayerWindow, which may create the window, so that only a newly
        // opened player gets activated.
        var wasOpen = playerWindow != null && !playerWindow.IsWindowClosed;
        var player = EnsurePlayerWindow();
        if (!wasOpen)
        {
            // 既に開いているプレーヤーは再アクティベートしない。
            player.Activate();
        }
        return player;
    }

    private IReadOnlyList<MenuAction> BuildPlayMenu()
    {
        return new List<MenuAction>
        {
            new("BGM プレイヤー...\tB", true, () => BgmButton_Click(this, MenuArgs)),
            new("メトロノーム...", true, () => MetronomeButton_Click(this, MenuArgs)),
            new("効果音パッド...", true, () => SoundPadButton_Click(this, MenuArgs))
        };
    }

    /// <summary>
    /// Builds the record menu; its check marks reflect the recorder state and recording source as
    /// they are when the menu is built.
    /// </summary>
    private IReadOnlyList<MenuAction> BuildRecordMenu()
    {
        var recording = PlaybackRecorder.Instance.IsRecording;
        // Play and rename of the last recording are enabled only when a recording exists.
        var hasLast = lastRecording != null;
        // 録音元の現在値。未設定は Auto 扱い。
        var src = appSetting.recordingSetting.source ?? "Auto";
        // Both comparisons ignore case. Any value other than Monitor or Broadcast, including an
        // unknown one, puts the mark on "Auto".
        var srcMonitor = string.Equals(src, "Monitor", StringComparison.OrdinalIgnoreCase);
        var srcBroadcast = string.Equals(src, "Broadcast", StringComparison.OrdinalIgnoreCase);

        return new List<MenuAction>
        {
            new("録音を開始／停止\tR", true, () => RecordButton_Click(this, MenuArgs), false, null, null, null, null, false, recording ? MenuCheck.On : MenuCheck.Off),
            new("直近の録音を再生", hasLast, () => PlayLastRecordingMenuItem_Click(this, MenuArgs), true),
            new("直近の録音の名前を変更...", hasLast, () => RenameLastRecordingMenuItem_Click(this, MenuArgs)),
            new("保存先フォルダを開く", true, () => OpenRecordingFolderMenuItem_Click(this, MenuArgs)),
            new("メンバー別に録音 (マルチトラック)", true, ToggleMultiTrackFromMenu, true, null, null, null, null, false, appSetting.recordingSetting.multiTrack ? MenuCheck.On : MenuCheck.Off),
            new("録音元", true, null, false, new List<MenuAction>
            {
                new("自動", true, () => SetRecordSourceFromMenu("Auto"), false, null, null, null, null, false, !srcMonitor && !srcBroadcast ? MenuCheck.RadioOn : MenuCheck.RadioOff),
                new($"モニター側 ({RecordSourceMonitorBackendLabel()})", true, () => SetRecordSourceFromMenu("Monitor"), false, null, null, null, null, false, srcMonitor ? MenuCheck.RadioOn : MenuCheck.RadioOff),
                new($"配信側 ({RecordSourceBroadcastBackendLabel()})", true, () => SetRecordSourceFromMenu("Broadcast"), false, null, null, null, null, false, srcBroadcast ? MenuCheck.RadioOn : MenuCheck.RadioOff)
            })
        };
    }

    /// <summary>録音元「モニター側」のバックエンド名（ASIO / WASAPI / Mixer / DAW 連携）。</summary>
    private static string RecordSourceMonitorBackendLabel()
    {
        // Any exception from the audio engine is logged and a generic label is returned, so
        // building the menu cannot fail here.
        try
        {
            var engine = AudioEngine.Instance;
            return engine.IsMonitorVst ? "DAW 連携" : AudioRoleUiText.BackendKindLabel(engine.MonitorBackendKind);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "monitor backend label unavailable", ex);
            return "モニター";
        }
    }

    /// <summary>録音元「配信側」のバックエンド名（WASAPI / Mixer / DAW 連携 / 出力オフ）。</summary>
    private string RecordSourceBroadcastBackendLabel()
    {
        try
        {
            // When broadcast output is disabled, the label says output is off without querying the
            // engine.
            if (!appSetting.wasapiSetting.enabled) return "出力はオフ";
            return AudioRoleUiText.BackendKindLabel(AudioEngine.Instance.BroadcastBackendKind);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "broadcast backend label unavailable", ex);
            return "配信";
        }
    }

    /// <summary>
    /// Flips the multitrack menu item first and then runs its click handler, as the toolbar toggles
    /// do.
    /// </summary>
    private void ToggleMultiTrackFromMenu()
    {
        MultiTrackMenuItem.IsChecked = !MultiTrackMenuItem.IsChecked;
        MultiTrackMenuItem_Click(MultiTrackMenuItem, MenuArgs);
    }

    private void SetRecordSourceFromMenu(string source)
    {
        // Ignored while the UI is still initializing.
        if (isInitializingUi)
        {
            return;
        }
        // Re-selecting the current source, with case ignored, does nothing. An unset (null) source
        // does not equal "Auto", so choosing Auto when unset writes "Auto".
        if (string.Equals(appSetting.recordingSetting.source, source, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        appSetting.recordingSetting.source = source;
        appSetting.Save();
        UpdateRecordInfoUi();
    }

    /// <summary>
    /// Gives each member, self included, its own submenu, with the self entry labelled as such.
    /// When Members is empty, a single disabled placeholder is returned.
    /// </summary>
    private IReadOnlyList<MenuAction> BuildMemberMenu()
    {
        var items = new List<MenuAction>();
        foreach (var vm in Members)
        {
            var memberLabel = vm.IsSelf ? vm.Name + "（自分）" : vm.Name;
            items.Add(new MenuAction(memberLabel, true, null, false, BuildMemberActions(vm)));
        }
        if (items.Count == 0)
        {
            items.Add(new MenuAction("メンバーはいません", false, () => { }));
        }
        return items;
    }

    /// <summary>
    /// Builds one member's action list. The menu bar's member submenus and the self row's flyout
    /// both use it.
    /// </summary>
    private List<MenuAction> BuildMemberActions(RoomMemberViewModel vm)
    {
        var items = new List<MenuAction>
        {
            new(vm.IsSelf ? "ミュート（モニター・配信・録音）" : "ミュート",
                true,
                () => vm.SetMutedFromUser(!vm.IsMuted),
                false, null, null, null, null, false,
                vm.IsMuted ? MenuCheck.On : MenuCheck.Off),
            vm.IsSelf
                ? new MenuAction("通信バッファ設定...", true, () => OpenSettingWindow(SettingTab.Buffer))
                : new MenuAction("遅延・音質の調整...", true, () => vm.OnBufferSettingClick(this, MenuArgs))
        };

        var advanced = ShowAdvancedMenuItems;
        if (vm.IsSelf)
        {
            items.Add(new MenuAction("自己診断", true, () => RunSelfDiagnosticsAsync().Forget("LSSS_Room.RunSelfDiagnostics"), true, null, null, null, null, false, MenuCheck.None, MenuAccent.None, null, true));
            if (advanced)
            {
                items.Add(AsioIntervalMenuAction());
            }
            items.Add(new MenuAction("マイク遅延設定...", true, () => SelfMicOffsetMenuItem_Click(this, MenuArgs), false, null, null, null, null, false, MenuCheck.None, MenuAccent.None, null, true));
        }
        else
        {
            if (advanced)
            {
                items.Add(new MenuAction("通信状態アナライザー...", true, () => vm.OnStasticsClick(this, MenuArgs), true));
            }
            // The diagnose item passes true as its fourth argument exactly when the analyzer item,
            // which also passes true there, is left out.
            items.Add(new MenuAction("通信状態を診断", true, () => vm.OnRemoteDiagnoseClick(this, MenuArgs), !advanced, null, null, null, null, false, MenuCheck.None, MenuAccent.None, null, true));
        }

        // Per-member Fx appears only when memberIndividualFxEnabled is on.
        if (appSetting.sessionSetting.memberIndividualFxEnabled)
        {
            items.Add(new MenuAction("メンバーFx...", true, () => vm.OnChannelStripClick(this, MenuArgs)));
        }
        // Member management is offered only for other members and only when that member's view
        // model reports CanManageMembers.
        if (!vm.IsSelf && vm.CanManageMembers)
        {
            items.Add(new MenuAction("メンバー管理", true, null, true, new List<MenuAction>
            {
                new("切断のみ", true, () => vm.OnKickOnlyClick(this, MenuArgs)),
                new("5分 ban", true, () => vm.OnBanShortClick(this, MenuArgs), true),
                new("1時間 ban", true, () => vm.OnBanLongClick(this, MenuArgs)),
                new("恒久 ban", true, () => vm.OnBanPermClick(this, MenuArgs))
            }));
        }
        return items;
    }

    /// <summary>自己行のFlyoutを、共通の BuildMemberActions で作った項目で埋める。</summary>
    internal void FillSelfMemberFlyout(Microsoft.UI.Xaml.Controls.MenuFlyout flyout, RoomMemberViewModel vm)
    {
        // Fills the flyout with the same items as the member menu, so the two stay identical.
        WinUiMenuRenderer.Fill(flyout.Items, BuildMemberActions(vm));
    }
}
