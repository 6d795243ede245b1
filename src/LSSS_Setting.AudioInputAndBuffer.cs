/*
 * Binds the audio-input, monitoring, native audio core, receive-warning, auto-tune and buffer-size
 * controls of the settings window to appSetting and the running audio engine. Policy helpers
 * (SettingsValuePolicy, BufferLayoutPolicy, AsioDeviceRatePolicy, ReceiveWarnThresholds) make the
 * decisions, and the methods here map the results onto controls. Changes take one of three paths:
 * ApplyImmediate for changes applied without restart, OnRestartRelevantChangedCore to refresh the
 * restart notice and apply button, or a direct write to appSetting followed by Save. The shared
 * isLoading flag makes most handlers return early while values are filled in programmatically.
 * isRebuildingDeviceCombos and isSyncingBufferSize block re-entry while combos or the buffer
 * slider are rewritten from code.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using WinRT.Interop;
using PribeZa.Mcp;

namespace PribeZa
{
    public sealed partial class LSSS_Setting : Window
    {
        void UpdateWasapiChildEnabled()
        {
            // The policy returns a pair. The first value gates the broadcast and WASAPI device
            // controls, and the second gates only the two buffer boxes, so the boxes can be
            // disabled while the rest stays enabled.
            var (asio, doAuto) = SettingsValuePolicy.WasapiControlsEnabled(
                WasapiEnabledToggle.IsOn,
                WasapiAutoBufferCheck.IsChecked == true);
            BroadcastBackendComboBox.IsEnabled = asio;
            BroadcastAsioDeviceComboBox.IsEnabled = asio;
            // These panels are not Controls, so they have no IsEnabled. Turning off hit testing
            // and halving the opacity gives them a disabled look and behaviour.
            BroadcastRtmpPanel.IsHitTestVisible = asio;
            BroadcastRtmpPanel.Opacity = asio ? 1.0 : 0.5;
            BroadcastObsPanel.IsHitTestVisible = asio;
            BroadcastObsPanel.Opacity = asio ? 1.0 : 0.5;
            WasapiAutoBufferCheck.IsEnabled = asio;
            WasapiDeviceComboBox.IsEnabled = asio;
            WasapiBufferMsBox.IsEnabled = doAuto;
            WasapiAppBufferMsBox.IsEnabled = doAuto;

        }

        /// <summary>
        /// 選ばれている 録音の音声取り込み の値（何も選ばれていなければ "ASIO"）
        /// </summary>
        string GetSelectedAudioInputMode()
        {
            // Returns "ASIO" when nothing is selected, when the selection is not a ComboBoxItem,
            // or when its Tag is not a string.
            return (AudioInputModeComboBox.SelectedItem as ComboBoxItem)?.Tag as string
                ?? "ASIO";
        }

        /// <summary>
        /// Panel visibility is updated first, then the device lists for the broadcast and monitor
        /// sides are rebuilt, and then the restart notice is refreshed.
        /// </summary>
        void OnAudioInputModeChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateAudioInputModeChildEnabled();
            // 録音の音声取り込み経路が変わったら、配信側とモニター側の候補も付け替える。
            if (!isLoading && !isRebuildingDeviceCombos)
            {
                // Raising the flag stops re-entry through this handler from starting a nested
                // rebuild while the combos are rewritten. The finally block clears it even if a
                // rebuild throws.
                isRebuildingDeviceCombos = true;
                try
                {
                    RebuildBroadcastSideDeviceCombos();
                    RebuildMonitorSideDeviceCombos();
                }
                finally
                {
                    isRebuildingDeviceCombos = false;
                }
            }
            // Runs during loading as well, because OnRestartRelevantChangedCore checks isLoading
            // itself.
            OnRestartRelevantChanged(sender, e);
        }

        /// <summary>
        /// 録音の音声取り込み経路に合わせて、モニター側の設定を出す／畳む。
        /// </summary>
        void UpdateAudioInputModeChildEnabled()
        {
            string inputMode = GetSelectedAudioInputMode();

            // MonitorModePanels decides, for the selected mode string, which monitor panels are
            // shown and whether UseAsioToggle is enabled.
            var panels = SettingsValuePolicy.MonitorModePanels(inputMode);

            // ASIO ／ WASAPI のモニター欄は、録音が その経路を使う時だけ出す。
            MonitorAsioPanel.Visibility = panels.Asio ? Visibility.Visible : Visibility.Collapsed;
            // VST の戻し時間の欄も、経路に合わせて出し分ける
            VstReturnBufferPanel.Visibility = panels.VstReturnBuffer ? Visibility.Visible : Visibility.Collapsed;
            // The VST install hints take the same mode string, so they are refreshed on every mode
            // change.
            UpdateVstInstallHints(inputMode);
            MonitorWasapiPanel.Visibility = panels.Wasapi ? Visibility.Visible : Visibility.Collapsed;

            // Only the enabled state comes from the mode. Visibility of this toggle is set
            // separately by UpdateUseAsioToggleVisibility from the debug flag.
            UseAsioToggle.IsEnabled = panels.UseAsioToggleEnabled;
        }

        /// <summary>
        /// 次に使う入出力・ネイティブ音声コア・リレー強制 の行は、デバッグ設定が ON の時だけ出す。
        /// </summary>
        void UpdateUseAsioToggleVisibility()
        {
            // All three debug-only rows share one visibility value. The status refresh that
            // follows does nothing when debug is off, so the status text keeps its last content
            // while hidden.
            var visibility = appSetting.debugSetting.enabled ? Visibility.Visible : Visibility.Collapsed;
            UseAsioToggle.Visibility = visibility;
            NativeAudioCorePanel.Visibility = visibility;
            ForceRelayToggle.Visibility = visibility;
            UpdateNativeAudioCoreStatus();
        }

        /// <summary>
        /// ネイティブ音声コアの いまの動作 を表示する（デバッグ設定が ON の時だけ）
        /// </summary>
        void UpdateNativeAudioCoreStatus()
        {
            // Nothing is computed with debug off, so the status is never read from the engine in
            // that case.
            if (!appSetting.debugSetting.enabled) return;
            bool available = PribeZa.NativeBridge.NativeAudioCoreBridge.IsAvailable;
            // A missing AsioManager instance counts as not active.
            bool active = AsioManager.InstanceOrNull?.IsNativeCoreActive ?? false;
            var engine = AudioEngine.Instance;
            AudioBackendKind monitorKind = engine.MonitorBackendKind;

            string wasapiText;
            // The WASAPI route text is built up front. A route already on the C# path shows its
            // stored reason; otherwise ShouldTryNativeWasapiMonitor reports whether the native
            // path would be tried, and why not if it would not.
            switch (engine.MonitorWasapiRoute)
            {
                case AudioEngine.WasapiMonitorRoute.ManagedFallback:
                    wasapiText = "C# 経路に切り替え済み (" + engine.MonitorWasapiManagedReason + ")";
                    break;
                case AudioEngine.WasapiMonitorRoute.Managed:
                    wasapiText = "C# 経路で動作中 (" + engine.MonitorWasapiManagedReason + ")";
                    break;
                default:
                    wasapiText = AudioEngine.ShouldTryNativeWasapiMonitor(out string wasapiReason)
                        ? "使用可能 (モニター=WASAPI)"
                        : "この構成では使いません (" + wasapiReason + ")";
                    break;
            }

            string vstText;
            // Built the same way as the WASAPI text, using the same WasapiMonitorRoute enum but
            // the VST reason and check.
            switch (engine.MonitorVstRoute)
            {
                case AudioEngine.WasapiMonitorRoute.ManagedFallback:
                    vstText = "C# 経路に切り替え済み (" + engine.MonitorVstManagedReason + ")";
                    break;
                case AudioEngine.WasapiMonitorRoute.Managed:
                    vstText = "C# 経路で動作中 (" + engine.MonitorVstManagedReason + ")";
                    break;
                default:
                    vstText = AudioEngine.ShouldTryNativeVstMonitor(out string vstReason)
                        ? "使用可能 (モニター=VST)"
                        : "この構成では使いません (" + vstReason + ")";
                    break;
            }

            string status;
            // Precedence is: core unavailable, then core available but inactive (text chosen by
            // monitor backend kind), then core active. Both route texts are computed, but at most
            // one of them is shown.
            if (!available)
            {
                status = "使用不可 (" + PribeZa.NativeBridge.NativeAudioCoreBridge.UnavailableReason + ")";
            }
            else if (!active)
            {
                switch (monitorKind)
                {
                    case AudioBackendKind.VstBridge:
                        status = vstText;
                        break;
                    case AudioBackendKind.Wasapi:
                        status = wasapiText;
                        break;
                    default:
                        // Any other non-default backend kind is reported by name as unused. Only
                        // the enum's default value reads as usable.
                        status = monitorKind != default(AudioBackendKind)
                            ? $"この構成では使いません (モニター={monitorKind})"
                            : "使用可能";
                        break;
                }
            }
            else
            {
                // WASAPI is tested before VST, so if both report active, the label says WASAPI.
                status = (AsioManager.InstanceOrNull?.IsNativeWasapiActive ?? false)
                    ? "動作中 (モニター=WASAPI)"
                    : (AsioManager.InstanceOrNull?.IsNativeVstActive ?? false)
                        ? "動作中 (モニター=VST)"
                        : "動作中";
            }

            // 設定と実際の動作が食い違っていて、しかも動いている時だけ 再起動の案内を添える
            bool needsRestart = appSetting.asioSetting.useNativeAudioCore != active
                && (AsioManager.InstanceOrNull?.IsRunning ?? false);
            // Example: with useNativeAudioCore true, the core inactive and AsioManager running,
            // the restart suffix is appended. If AsioManager is not running, only the plain status
            // is shown.
            NativeAudioCoreStatusText.Text = needsRestart
                ? "いまの動作: " + status + " — 設定を変えました。**再起動すると反映されます。**"
                : "いまの動作: " + status;
        }

        async void MonitorReturnNativeButton_Click(object sender, RoutedEventArgs e)
        {
            // AllowNativeAfterCaptureShort is called only when CanRestartRoles succeeds. The
            // restart attempt below runs in either case.
            if (AudioEngine.Instance.CanRestartRoles(out string _))
            {
                AudioEngine.Instance.AllowNativeAfterCaptureShort();
            }
            await TryRestartRoleAsync(true);
        }

        void OnNativeAudioCoreToggled(object sender, RoutedEventArgs args)
        {
            // Skipping during loading prevents the value just loaded from being saved straight
            // back.
            if (isLoading) return;
            try
            {
                appSetting.asioSetting.useNativeAudioCore = NativeAudioCoreToggle.IsOn;
                appSetting.Save();
                // The status is refreshed after saving so the restart suffix reflects the new
                // setting. Any exception from Save is swallowed, and the toggle keeps its new
                // position.
                UpdateNativeAudioCoreStatus();
            }
            catch (Exception) { }
        }

        void OnForceRelayToggled(object sender, RoutedEventArgs args)
        {
            if (isLoading) return;
            try
            {
                // Saved immediately with no status or restart-notice refresh.
                appSetting.debugSetting.forceRelay = ForceRelayToggle.IsOn;
                appSetting.Save();
            }
            catch (Exception) { }
        }

        void UpdateVstReturnBufferLabel()
        {
            VstReturnBufferValueText.Text = SettingsValuePolicy.VstReturnBufferText(VstReturnBufferSlider.Value);
        }

        void OnVstReturnBufferSliderChanged(object sender, RangeBaseValueChangedEventArgs args)
        {
            if (isLoading) return;
            // If clamping changes the value, the assignment raises ValueChanged again. The handler
            // then re-enters once with the clamped value, which no longer changes, so
            // ApplyImmediate can run twice.
            VstReturnBufferSlider.Value = SettingsValuePolicy.ClampVstReturnBufferMs(VstReturnBufferSlider.Value);
            UpdateVstReturnBufferLabel();
            // 再起動せずにすぐ反映する
            ApplyImmediate();
        }

        void UpdateMcpStatusText()
        {
            var mcp = PribeZa.Mcp.McpServer.Instance;
            // When running, the text shows the local loopback endpoint on the bound port and the
            // path of the token file in the settings directory. It shows the path only, not the
            // token.
            if (mcp.IsRunning)
            {
                var tokenPath = System.IO.Path.Combine(AppSetting.CurrentSettingDir, "mcp-token");
                McpStatusText.Text = $"動作中: http://127.0.0.1:{mcp.BoundPort}/mcp/  (token: {tokenPath})";
            }
            else
            {
                McpStatusText.Text = "停止中";
            }
        }

        void AsioControlPanelButton_Click(object sender, RoutedEventArgs e)
        {
            // The Tag of the selected ASIO device item is used as the driver name. With no name,
            // nothing happens.
            string? inputName = AudioDeviceExclusionUi.SelectedTag(AsioDeviceComboBox);
            if (!string.IsNullOrEmpty(inputName))
            {
                try
                {
                    // The window handle is passed to ShowControlPanel together with the driver
                    // name.
                    var hwnd = WindowNative.GetWindowHandle(this);
                    AsioManager.Instance.ShowControlPanel(inputName, hwnd);
                }
                // ドライバーパネルが開けなくても、アプリ全体は落とさず続ける
                catch (Exception) { }
            }
        }

        /// <summary>
        /// マイク往復遅延の計測ダイアログを開いて、決まったミリ秒を マイク取り込みの調整 に写す
        /// </summary>
        async void MicOffsetMeasureButton_Click(object sender, RoutedEventArgs e)
        {
            // オーディオ入出力が動いていないと測れない
            if (!AudioEngine.Instance.CanMeasureMicLatency)
            {
                // Any failure to show the notice is ignored. The method returns either way, so the
                // measurement dialog never opens while audio is not running.
                try
                {
                    var d = new ContentDialog
                    {
                        XamlRoot = Content.XamlRoot,
                        Title = "計測できません",
                        Content = "オーディオ入出力が起動していません。"
                            + "先に適用ボタンを押してモニター音声を起動してください。",
                        CloseButtonText = "OK",
                    };
                    await DialogHost.ShowAsync(d);
                }
                catch { }
                return;
            }
            try
            {
                var dlg = new LSSS_MicLatencyDialog { XamlRoot = Content.XamlRoot };
                // The value is copied only when the dialog closes with the primary button and
                // MeasuredMs is zero or more. A negative result leaves the box unchanged.
                if (await DialogHost.ShowAsync(dlg) == ContentDialogResult.Primary && dlg.MeasuredMs >= 0)
                {
                    MicOffsetMsBox.Value = dlg.MeasuredMs;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// (フォルダー参照) 録音の置き場所を フォルダーを選ぶダイアログで選ぶ
        /// </summary>
        async void BrowseRecordingFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // FolderPicker needs at least one file type filter or picking throws, so "*" is
                // supplied.
                var picker = new FolderPicker { FileTypeFilter = { "*" } };
                var hwnd = WindowNative.GetWindowHandle(this);
                // A WinUI desktop window must hand its window handle to the picker before the
                // picker can show.
                InitializeWithWindow.Initialize(picker, hwnd);
                StorageFolder folder = await PickerHost.TryPickSingleFolderAsync(picker, Content.XamlRoot, nameof(BrowseRecordingFolder_Click));
                // A null folder means nothing was chosen, and the text box is left unchanged.
                if (folder != null)
                {
                    RecordingFolderBox.Text = folder.Path;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged. Any other exception is logged and also shown to the
                // user as an error toast.
                AppLog.Info("Setting", "browse recording folder failed (canceled)");
            }
            catch (Exception ex)
            {
                AppLog.Error("Setting", "browse recording folder failed", ex);
                Toast.Show("フォルダーを選べませんでした: " + ex.Message, ToastLevel.Error, this, 4200);
            }
        }

        /// <summary>
        /// (フォルダー開くボタン) いま きめた録音の置き場を 開いて見せる
        /// </summary>
        void OpenRecordingFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Whitespace-only text is treated the same as empty and falls back to the default
                // folder below.
                var folder = RecordingFolderBox.Text?.Trim();
                if (string.IsNullOrEmpty(folder))
                {
                    // 未指定なら 既定の置き場を開く
                    folder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                        "SYNCUESONG_REC");
                }
                // Creates the folder if missing and does nothing if it exists, so opening it in
                // the shell does not fail on a fresh setup.
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo
                {
                    FileName = folder,
                    // パスをシェルで開く（Windows の「フォルダーを開く」と同じ振る舞い）
                    UseShellExecute = true,
                });
            }
            catch (Exception) { }
        }

        // 再起動が必要な設定が変わったとき。
        // 再起動の注意書きと 適用ボタンの状態を 付け直す
        void OnRestartRelevantChanged(object sender, RoutedEventArgs args)
        {
            // Three overloads with different event signatures let one shared routine be wired to
            // toggles, combo boxes and NumberBoxes.
            OnRestartRelevantChangedCore();
        }

        void OnRestartRelevantChanged(object sender, SelectionChangedEventArgs args)
        {
            OnRestartRelevantChangedCore();
        }

        void OnRestartRelevantChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            OnRestartRelevantChangedCore();
        }

        void OnRestartRelevantChangedCore()
        {
            // During loading, neither the notice nor the apply button is touched.
            if (isLoading) return;
            UpdateRestartNotice();
            UpdateApplyButtonState();
        }

        void OnWasapiAutoBufferChanged(object sender, RoutedEventArgs args)
        {
            if (isLoading) return;
            // 自動が選ばれたら 既定の提案値を入れる
            if (WasapiAutoBufferCheck.IsChecked == true)
            {
                WasapiBufferMsBox.Value = 50;
                WasapiAppBufferMsBox.Value = 20;
            }
            UpdateWasapiChildEnabled();
            ApplyImmediate();
            UpdateRestartNotice();
            UpdateApplyButtonState();
        }

        void OnForceIPv4Toggled(object sender, RoutedEventArgs args)
        {
            if (isLoading) return;
            // Saved directly; this setting does not go through ApplyImmediate or the restart
            // notice.
            appSetting.networkSettingSetting.forceIPv4 = ForceIPv4Toggle.IsOn;
            appSetting.Save();
        }

        void OnImmediateNumberChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        {
            // This handler and the other OnImmediate* adapters below differ only in event
            // signature, and each of them forwards to ApplyImmediate.
            ApplyImmediate();
        }

        void OnImmediateToggled(object sender, RoutedEventArgs args)
        {
            ApplyImmediate();
        }

        /// <summary>
        /// 音切れ修復のスイッチが切り替わったら、グラフ側の修復スイッチも合わせる
        /// </summary>
        void OnUnderrunRepairToggledForGraph(object sender, RoutedEventArgs args)
        {
            // Only the graph's repair switch is synced here; nothing is applied from this handler.
            SyncPlcLatencyGraphRepairSwitch();
        }

        void OnImmediateSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            ApplyImmediate();
        }

        void OnImmediateCheckChanged(object sender, RoutedEventArgs args)
        {
            ApplyImmediate();
        }

        void OnImmediateTextChanged(object sender, TextChangedEventArgs args)
        {
            ApplyImmediate();
        }

        /// <summary>
        /// 自動最適化 (遅れ吸収) が切り替わったら、その下にぶら下がる枠の表示を付け替える
        /// </summary>
        void OnAutoTuneCheckChanged(object sender, RoutedEventArgs args)
        {
            if (isLoading) return;
            // Visibility is updated before applying, then the auto-tune settings are pushed to
            // connected peers.
            UpdateBufferControlsEnabledState();
            ApplyImmediate();
            // つないでいる相手にも 自動最適化の設定を渡す
            PushAutoTuneToNativePeers();
        }

        /// <summary>
        /// 自動最適化の設定が変わったとき: つないでいる peer へ設定を渡し直す。
        /// </summary>
        static void PushAutoTuneToNativePeers()
        {
            var client = SessionManager.Instance.Client;
            // With no session client there are no peers, and nothing is sent.
            if (client == null) return;
            ChannelStripSettings.ApplyToConnectedPeers(client.GetNativePeerKeys());
        }

        void UpdateBufferControlsEnabledState()
        {
            // The three auto-tune elements share one visibility value. Preset buttons and the
            // warning note are refreshed as well, because the note depends on auto mode.
            var autoMode = AutoTuneJitterToggle.IsChecked == true;
            var visilibityValue = autoMode ? Visibility.Visible : Visibility.Collapsed;
            AutoTuneSliderGrid.Visibility = visilibityValue;
            AutoTuneRateLabel.Visibility = visilibityValue;
            AutoTuneGuardPanel.Visibility = visilibityValue;
            RefreshBufferPresetButtons();
            UpdateWarnLateAutoTuneNote();
        }

        // 受信の警告のしきい値 (AppSetting.SessionSetting) を 入力欄に写す
        void LoadWarnThresholdBoxes(AppSetting.SessionSetting s)
        {
            // Copies the four thresholds from the given settings object. The reset label is built
            // from fixed pairs passed to Describe, not from s.
            WarnLatePerSecBox.Value = s.warnLatePerSec;
            WarnLatePercentBox.Value = s.warnLatePercent;
            WarnLossPerSecBox.Value = s.warnLossPerSec;
            WarnLossPercentBox.Value = s.warnLossPercent;
            WarnThresholdsResetText.Text =
                "初期値に戻す (遅延 " + ReceiveWarnThresholds.Describe(2.0, 2.0)
                + "、欠け "
                + ReceiveWarnThresholds.Describe(1.0, 0.5) + ")";
            UpdateWarnLateAutoTuneNote();
        }

        /// <summary>
        /// 自動最適化が ON で 実際に効くしきい値が上がる時は、その旨の但し書きを出す。
        /// </summary>
        void UpdateWarnLateAutoTuneNote()
        {
            // Returns when the note element is null, so callers do not have to check.
            if (WarnLateAutoTuneNote == null) return;
            // 入力欄にまだ値が無い時は、保存されている値を使う
            var p = double.IsNaN(WarnLatePerSecBox.Value) ? appSetting.sessionSetting.warnLatePerSec : WarnLatePerSecBox.Value;
            var autoMode = AutoTuneJitterToggle.IsChecked == true;
            var ratePerSec = AutoTuneTargetUnderrunRateSlider.Value;
            // The note is shown only when auto mode makes the effective late threshold higher than
            // the entered one.
            if (ReceiveWarnThresholds.EffectiveLatePerSec(p, autoMode, ratePerSec) > p)
            {
                WarnLateAutoTuneNote.Text =
                    $"自動最適化が ON の間は、回数は「音切れを許す回数」(いま 1 秒に {ratePerSec:0.0} 回) より下では警告しません。";
                WarnLateAutoTuneNote.Visibility = Visibility.Visible;
            }
            else
            {
                WarnLateAutoTuneNote.Visibility = Visibility.Collapsed;
            }
        }

        void WarnThresholdsResetButton_Click(object sender, RoutedEventArgs e)
        {
            // A freshly constructed SessionSetting supplies the field defaults.
            var d = new AppSetting.SessionSetting();
            var prev = isLoading;
            // isLoading is raised while the boxes are filled so their change handlers return
            // early. The previous value is restored rather than forced to false, so a reset during
            // a load leaves the load state intact. One ApplyImmediate follows.
            isLoading = true;
            try
            {
                LoadWarnThresholdBoxes(d);
            }
            finally
            {
                isLoading = prev;
            }
            ApplyImmediate();
        }

        void OnAutoTuneRateSliderChanged(object sender, RangeBaseValueChangedEventArgs args)
        {
            // ラベルと 但し書きは、読み込み中でも最新にする
            UpdateAutoTuneRateLabel();
            UpdateWarnLateAutoTuneNote();
            if (isLoading) return;
            ApplyImmediate();
            // つないでいる相手にも 自動最適化の設定を渡す
            PushAutoTuneToNativePeers();
        }

        /// <summary>
        /// 自動最適化スライダー の位置 と 測った値 からラベルを作る
        /// </summary>
        void UpdateAutoTuneRateLabel()
        {
            // The label combines the slider value with the measured underrun rate, headroom and
            // guard fields. A null guard toggle counts as unchecked.
            AutoTuneRateLabel.Text = SettingsValuePolicy.AutoTuneRateLabel(
                AutoTuneTargetUnderrunRateSlider.Value,
                measuredUnderrunRate,
                measuredHeadroomMs,
                measuredGuardMs,
                AutoTuneUseGuardToggle?.IsChecked == true);
        }

        // 戻し方のラジオボタンを モードの値から決める
        void SelectDrainMethodRadio(int mode)
        {
            // Choice 1 selects fast, 2 selects destructive, and any other result selects smooth.
            switch (SettingsValuePolicy.DrainChoiceFromMode(mode))
            {
                case 1:  DrainMethodFastRadio.IsChecked = true; break;
                case 2:  DrainMethodDestructiveRadio.IsChecked = true; break;
                default: DrainMethodSmoothRadio.IsChecked = true; break;
            }
        }

        void OnDrainMethodChanged(object sender, RoutedEventArgs args)
        {
            if (isLoading) return;
            ApplyImmediate();
            PushAutoTuneToNativePeers();
        }

        void OnAutoTuneGuardChanged(object sender, RoutedEventArgs args)
        {
            if (isLoading) return;
            // 止まり値のチェックも 自動最適化の設定なので、つないでいる相手にも渡し直す
            ApplyImmediate();
            PushAutoTuneToNativePeers();
        }

        /// <summary>
        /// 機器のサンプルレート 選択肢を用意して、保存されている値を選ぶ
        /// </summary>
        void LoadDeviceSampleRateBox()
        {
            // Items are added only on the first call. Later calls just reselect the saved rate and
            // refresh the status.
            if (DeviceSampleRateBox.Items.Count == 0)
            {
                foreach (int choice in AsioDeviceRatePolicy.Choices)
                {
                    DeviceSampleRateBox.Items.Add(new ComboBoxItem
                    {
                        Content = AsioDeviceRatePolicy.ChoiceLabel(choice),
                        Tag = choice
                    });
                }
            }
            DeviceSampleRateBox.SelectedIndex =
                AsioDeviceRatePolicy.ChoiceToIndex(appSetting.asioSetting.deviceSampleRate);
            RefreshDeviceSampleRateStatus();
        }

        /// <summary>
        /// ネイティブ音声コアが ASIO で動いている時だけ 「今 使われているレート」 を 出す
        /// </summary>
        void RefreshDeviceSampleRateStatus()
        {
            string text = "";
            // Shown only when a native core exists, runs on ASIO and returns a device rate. In
            // every other case the text is empty and collapsed.
            if (AsioManager.InstanceOrNull?.NativeCore is { IsAsio: true } core
                && core.TryGetDeviceRate(out var r))
            {
                text = "今: " + AsioDeviceRatePolicy.Describe(
                    r.DeviceSampleRate, r.CoreSampleRate, r.Convert != 0, r.LatencyCoreFrames);
            }
            DeviceSampleRateStatusText.Text = text;
            DeviceSampleRateStatusText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// バッファサイズ を ミリ秒の表示と つまみの位置と つまみの見た目にまとめて映す。
        /// </summary>
        void SyncBufferSizeUi(int samples, bool fromSlider)
        {
            // The flag makes BufferSizeSlider_ValueChanged ignore the events raised when Minimum
            // or Value is set below. The finally block clears it even if a step throws.
            isSyncingBufferSize = true;
            try
            {
                displayedBufferSamples = samples;
                double ms = SamplesToMs(samples);
                // When the change came from the slider, its position is left alone and only the
                // label and look are updated.
                if (!fromSlider)
                {
                    // 最小側を 1 ms か 今の値の 小さい方へ合わせる
                    BufferSizeSlider.Minimum = BufferLayoutPolicy.PositionFromMilliseconds(
                        Math.Min(1.0, ms));
                    BufferSizeSlider.Value = BufferLayoutPolicy.PositionFromMilliseconds(ms);
                }
                BufferSizeMsLabel.Text = SettingsValuePolicy.BufferSizeLabel(
                    samples, appSetting.asioSetting.sampleRate, 1.0, 100.0);
                // Always drawn in the non-auto look here.
                SetBufferSliderLook(ms, false);
            }
            finally
            {
                isSyncingBufferSize = false;
            }
        }

        void SetBufferSliderLook(double ms, bool auto)
        {
            string text = BufferAutoPolicy.ThumbText(ms, auto);
            // Each property is written only when it differs, so repeated calls cause no redundant
            // updates.
            if (!string.Equals(BufferSizeSlider.ThumbText, text, StringComparison.Ordinal))
                BufferSizeSlider.ThumbText = text;
            double width = BufferAutoPolicy.ThumbWidth(auto);
            if (BufferSizeSlider.ThumbWidth != width)
                BufferSizeSlider.ThumbWidth = width;
            if (auto)
            {
                // The auto brush is taken from ThemeBrushes.Success on first use and then cached.
                bufferAutoSliderBrush ??= ThemeBrushes.Success;
                if (!ReferenceEquals(BufferSizeSlider.ThumbBrush, bufferAutoSliderBrush))
                {
                    BufferSizeSlider.ThumbBrush = bufferAutoSliderBrush;
                    BufferSizeSlider.Foreground = bufferAutoSliderBrush;
                }
            }
            else if (BufferSizeSlider.ThumbBrush != null)
            {
                // Leaving auto clears the thumb brush and the local Foreground value so the slider
                // falls back to its style.
                BufferSizeSlider.ThumbBrush = null;
                BufferSizeSlider.ClearValue(Control.ForegroundProperty);
            }
        }

        void BufferSizeSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // Ignores loading and the slider's own sync, so only user moves reach this point.
            if (isLoading || isSyncingBufferSize) return;
            // The slider position is converted to milliseconds and then to samples. The UI is
            // synced with fromSlider true, so the slider is not moved back, and the preset is
            // marked as custom before applying.
            int samples = MsToSamples(BufferLayoutPolicy.MillisecondsFromPosition(e.NewValue));
            SyncBufferSizeUi(samples, true);
            SelectCustomBufferPreset();
            ApplyImmediate();
        }
    }
}
