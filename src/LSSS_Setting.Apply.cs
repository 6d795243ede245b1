/*
 * Writes the settings window's control values back into appSetting and keeps the screen, the
 * running audio and the saved file in step. Light changes such as buffer sizes, warning
 * thresholds, FEC, recording naming, chimes, UI options and MCP are stored and saved at once, and
 * most of them are also pushed into live objects. Device changes that need an audio restart are
 * compared against the snapshot field and only committed through the apply button. The isLoading
 * flag stops handlers from writing back while controls are filled in code. The
 * isRebuildingDeviceCombos flag keeps the monitor-side and broadcast-side device lists from
 * rebuilding each other in a loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PribeZa.Mcp;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Navigation;

namespace PribeZa
{
    public sealed partial class LSSS_Setting : Window
    {
        // ── [即時] スライダー移動時に小処理（表示・イベント）を即適用 ───────────────
        // 重い処理（デバイス再起動・ASIO再初期化）は Save⇄Restart が担う。
        private void ApplyImmediate()
        {
            // isLoading is raised while controls are filled programmatically, as in
            // SyncBufferControlsFromSettings, so value-change events fired during that fill return
            // here instead of saving half-loaded values.
            if (isLoading) return;
            try
            {
                // Every session field below is written through s; nothing reaches disk until
                // appSetting.Save at the end of the try block.
                var s = appSetting.sessionSetting;
                // バッファ量・Auto tune スライダーは即適用（再起動不要）
                if (!double.IsNaN(BroadcastReceiveBufferMsBox.Value))
                    s.broadcastReceiveBufferMs = SettingsValuePolicy.ClampBroadcastReceiveBufferMs((int)BroadcastReceiveBufferMsBox.Value);
                // Runs right after the broadcast receive buffer is stored, so the refresh happens
                // with the newly clamped value already in the settings.
                AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
                // A cleared NumberBox reports NaN, and in that case the stored maxBufferSize is
                // kept; otherwise the millisecond value is converted to samples.
                if (!double.IsNaN(MaxBufferSizeBox.Value)) s.maxBufferSize = MsToSamples(MaxBufferSizeBox.Value);
                // Negative displayed sizes are floored to 0, for example -5 becomes 0.
                // adaptiveMinSamples is then set to the same value, so the adaptive floor always
                // equals the chosen jitter buffer.
                s.jitterBufferSize = Math.Max(0, displayedBufferSamples);
                s.adaptiveMinSamples = s.jitterBufferSize;
                s.autoTuneJitter = AutoTuneJitterToggle.IsChecked == true;
                s.autoTuneTargetUnderrunRate = SettingsValuePolicy.ClampAutoTuneTargetRate(
                    AutoTuneTargetUnderrunRateSlider.Value);
                // Each warning threshold policy call takes both the box value and the currently
                // stored value, and its result replaces the stored one. The late and loss
                // thresholds each go through the same pair of per-second and percent policies.
                s.warnLatePerSec = SettingsValuePolicy.WarnPerSecToSave(
                    WarnLatePerSecBox.Value, s.warnLatePerSec);
                s.warnLatePercent = SettingsValuePolicy.WarnPercentToSave(
                    WarnLatePercentBox.Value, s.warnLatePercent);
                s.warnLossPerSec = SettingsValuePolicy.WarnPerSecToSave(
                    WarnLossPerSecBox.Value, s.warnLossPerSec);
                s.warnLossPercent = SettingsValuePolicy.WarnPercentToSave(
                    WarnLossPercentBox.Value, s.warnLossPercent);
                // Called after the late-warning thresholds are stored, so the note reflects the
                // new values.
                UpdateWarnLateAutoTuneNote();
                // The two drain radios below feed DrainModeFromChoice, which returns both
                // drainMode and aggressiveDrain together so the two fields are always set as a
                // pair.
                s.underrunRepair = UnderrunRepairToggle.IsOn;
                (s.drainMode, s.aggressiveDrain) = SettingsValuePolicy.DrainModeFromChoice(
                    DrainMethodDestructiveRadio.IsChecked == true,
                    DrainMethodFastRadio.IsChecked == true);
                // Unlike the other checkboxes, which treat a null IsChecked as false through ==
                // true, a null state here counts as enabled.
                s.autoTuneUseGuard = AutoTuneUseGuardToggle.IsChecked ?? true;
                s.minimumPeerAsioBuffer = MinimumPeerAsioBufferCheck.IsChecked == true;
                // The request policy is stored as an int: 1 when the deny radio is checked,
                // otherwise 0.
                s.peerBufferRequestPolicy = PeerBufferRequestDenyRadio.IsChecked == true ? 1 : 0;
                s.peerBufferRequestAutoAcceptFromSyncReference = PeerBufferAutoAcceptSyncRefCheck.IsChecked == true;
                s.peerBufferRequestAutoAcceptFromOwner = PeerBufferAutoAcceptOwnerCheck.IsChecked == true;
                // FEC。値が変わったときだけ送信側を選び直す。
                {
                    // The old value is captured before it is overwritten, so the native transmit
                    // path is reselected only when FEC actually flips, not on every slider move.
                    bool prev = s.fecEnabled;
                    s.fecEnabled = FecEnabledToggle.IsOn;
                    if (prev != s.fecEnabled)
                        AsioManager.TryReselectNativeTxCanonical("FEC 設定の変更");
                }
                // NaN from an empty box leaves micOffsetMs unchanged; otherwise the value goes
                // through MicLatencyPolicy.Clamp.
                if (!double.IsNaN(MicOffsetMsBox.Value)) s.micOffsetMs = MicLatencyPolicy.Clamp((int)MicOffsetMsBox.Value);
                s.speakerListening = SpeakerListeningToggle.IsOn;
                s.vstReturnBufferMs = SettingsValuePolicy.ClampVstReturnBufferMs(VstReturnBufferSlider.Value);
                // The null-conditional call skips the native push when no AsioManager instance
                // exists; the clamped value stays stored either way.
                AsioManager.InstanceOrNull?.ApplyNativeVstReturnBuffer();
                // A selected item that is not a string, or no selection, keeps the previous
                // priority. The value is applied to the process later through
                // App.ApplyProcessPriority.
                s.processPriority = ProcessPriorityCombo.SelectedItem as string ?? s.processPriority;

                // Null text is stored as an empty string, so folderPath and fileNamePrefix are
                // never null after this point.
                appSetting.recordingSetting.folderPath = RecordingFolderBox.Text ?? "";
                appSetting.recordingSetting.multiTrack = MultiTrackRecordingCheck.IsChecked == true;
                appSetting.recordingSetting.writeDiagnosticsSidecar = RecDiagnosticsCheck.IsChecked == true;
                // The recording source comes from the selected item's Tag and falls back to "Auto"
                // when there is no item or no string tag.
                appSetting.recordingSetting.source = (RecordingSourceCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Auto";
                appSetting.recordingSetting.fileNamePrefix = RecFileNamePrefixBox.Text ?? "";
                // The date format is overwritten only when the selected item carries a string Tag;
                // otherwise the stored format is left alone.
                if ((RecDateFormatCombo.SelectedItem as ComboBoxItem)?.Tag is string fmt)
                    appSetting.recordingSetting.fileNameDateFormat = fmt;
                appSetting.recordingSetting.fileNameIncludeSource = RecIncludeSourceCheck.IsChecked == true;
                appSetting.recordingSetting.fileNameIncludeRoom = RecIncludeRoomCheck.IsChecked == true;
                appSetting.recordingSetting.fileNameIncludeSong = RecIncludeSongCheck.IsChecked == true;
                if ((RecFileFormatCombo.SelectedItem as ComboBoxItem)?.Tag is string recFmt)
                    appSetting.recordingSetting.fileFormat = recFmt;
                // When the bitrate combo was emptied and collapsed for a format without options,
                // SelectedItem is null and encodeBitrateKbps keeps its old value. A tag that fails
                // int.TryParse is also ignored.
                if ((RecBitrateCombo.SelectedItem as ComboBoxItem)?.Tag is string recBr
                    && int.TryParse(recBr, out int recBrKbps))
                    appSetting.recordingSetting.encodeBitrateKbps = recBrKbps;

                // Save comes last in this sequence, so an exception in any earlier step is logged
                // and the file is not written, even though the in-memory fields were already
                // changed.
                App.ApplyProcessPriority();
                ApplyBuffersToMixers();
                RefreshBufferPresetButtons();
                appSetting.Save();
            }
            catch (Exception ex) { AppLog.Warn("Setting", "ApplyImmediate failed", ex); }
        }

        /// <summary>
        /// Fills the date-format, file-format and bitrate combos from SettingsValuePolicy lists and
        /// selects the entries matching the stored recordingSetting.
        /// </summary>
        private void PopulateRecordingFormatCombos()
        {
            var r = appSetting.recordingSetting;

            RecDateFormatCombo.Items.Clear();
            // A single timestamp is taken, so every date-format sample in the list renders the
            // same moment.
            DateTime date = DateTime.Now;
            foreach (string fmt in SettingsValuePolicy.RecordingDateFormats)
            {
                // Content shows the format applied to that sample date, while Tag keeps the raw
                // format string that ApplyImmediate reads back into fileNameDateFormat.
                var item = new ComboBoxItem
                {
                    Content = date.ToString(fmt),
                    Tag = fmt,
                };
                RecDateFormatCombo.Items.Add(item);
            }
            RecDateFormatCombo.SelectedIndex = SettingsValuePolicy.RecordingDateFormatIndex(r.fileNameDateFormat);

            RecFileFormatCombo.Items.Clear();
            foreach (var (tag, label) in SettingsValuePolicy.RecordingFileFormats)
            {
                var item = new ComboBoxItem { Content = label, Tag = tag };
                RecFileFormatCombo.Items.Add(item);
            }
            // An unknown stored format gives a negative index; the first entry is then selected
            // and the bitrate list is built for "WAV".
            int fmtIdx = SettingsValuePolicy.RecordingFileFormatIndex(r.fileFormat);
            RecFileFormatCombo.SelectedIndex = fmtIdx >= 0 ? fmtIdx : 0;

            PopulateRecBitrateCombo(fmtIdx >= 0 ? SettingsValuePolicy.RecordingFileFormats[fmtIdx].Item1 : "WAV",
                r.encodeBitrateKbps);
        }

        /// <summary>
        /// Rebuilds the bitrate list for a given file format. When the format has no bitrate
        /// options, the combo is emptied and collapsed, which leaves the stored bitrate untouched
        /// on the next apply.
        /// </summary>
        private void PopulateRecBitrateCombo(string format, int currentKbps)
        {
            var options = SettingsValuePolicy.RecordingBitrateOptions(format);
            RecBitrateCombo.Items.Clear();
            if (options.Length == 0)
            {
                RecBitrateCombo.Visibility = Visibility.Collapsed;
                return;
            }
            RecBitrateCombo.Visibility = Visibility.Visible;
            foreach (int kb in options)
            {
                // The Tag holds the kbps number as text; ApplyImmediate parses it back with
                // int.TryParse.
                var item = new ComboBoxItem { Content = $"{kb} kbps", Tag = kb.ToString() };
                RecBitrateCombo.Items.Add(item);
            }
            // The selection index comes from NearestBitrateIndex over the option list and the
            // stored rate, so a stored rate missing from the list still maps onto some entry.
            RecBitrateCombo.SelectedIndex = SettingsValuePolicy.NearestBitrateIndex(options, currentKbps);
        }

        private void OnRecordingNamingChanged()
        {
            if (isLoading) return;
            // ApplyImmediate must run first, because the preview reads from
            // appSetting.recordingSetting rather than from the controls.
            ApplyImmediate();
            UpdateRecFileNamePreview();
        }

        private void OnRecFileFormatChanged()
        {
            if (isLoading) return;
            string tag = (RecFileFormatCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "WAV";
            // The bitrate list is rebuilt for the new format before ApplyImmediate, so the bitrate
            // saved in the next step is read from the new list. The stored rate is passed in to
            // choose the starting entry.
            PopulateRecBitrateCombo(tag, appSetting.recordingSetting.encodeBitrateKbps);
            ApplyImmediate();
            UpdateRecFileNamePreview();
        }

        private void UpdateRecFileNamePreview()
        {
            var r = appSetting.recordingSetting;
            // The builder output and the extension for the stored fileFormat are joined, so the
            // preview only changes after the settings have been applied.
            string preview = RecordingFileNameBuilder.BuildPreview(r, DateTime.Now);
            RecFileNamePreviewText.Text = $"プレビュー: {preview}{SettingsValuePolicy.RecordingExtension(r.fileFormat)}";
        }

        // ── バッファ プリセット ─────────────────────────────────────────────────

        private void BufferPresetA_Click(object sender, RoutedEventArgs e) => ApplyBufferPreset(AppSetting.AudioPreset.A);
        private void BufferPresetB_Click(object sender, RoutedEventArgs e) => ApplyBufferPreset(AppSetting.AudioPreset.B);
        private void BufferPresetC_Click(object sender, RoutedEventArgs e) => ApplyBufferPreset(AppSetting.AudioPreset.C);
        private void BufferPresetD_Click(object sender, RoutedEventArgs e) => ApplyBufferPreset(AppSetting.AudioPreset.D);

        /// <summary>
        /// Loads a preset into sessionSetting, using the current sample rate, then refreshes the
        /// controls, the mixers and the file. Any exception is swallowed without a log entry.
        /// </summary>
        private void ApplyBufferPreset(AppSetting.AudioPreset mode)
        {
            try
            {
                AppSetting.ApplyAudioPreset(appSetting.sessionSetting, mode, appSetting.asioSetting.sampleRate);
                // プリセットで値を持ち直したので、ユーザー変更の復帰元を失効させる
                appSetting.sessionSetting.DropStaleBufferPresetBackup();
                // The sync runs with isLoading raised, so the control value changes it causes do
                // not re-enter ApplyImmediate.
                SyncBufferControlsFromSettings();
                ApplyBuffersToMixers();
                appSetting.Save();
            }
            catch (Exception) { }
        }

        /// <summary>設定ファイルから値を更新したあと画面のみ同期する。</summary>
        internal void ReloadBufferControlsFromSettings()
        {
            // A thin wrapper for outside callers that logs failures instead of letting them
            // propagate.
            try { SyncBufferControlsFromSettings(); }
            catch (Exception ex) { AppLog.Warn("Setting", "buffer controls reload failed", ex); }
        }

        private void SyncBufferControlsFromSettings()
        {
            // The previous flag is kept and restored in finally, so a call made while loading is
            // already in progress does not clear isLoading early. An exception inside the block
            // also cannot leave the flag stuck.
            bool wasLoading = isLoading;
            isLoading = true;
            try
            {
                var s = appSetting.sessionSetting;
                // maxBufferSize is stored in samples and converted back to milliseconds for the
                // box, the reverse of MsToSamples in ApplyImmediate.
                MaxBufferSizeBox.Value = SamplesToMs(s.maxBufferSize);
                SyncBufferSizeUi(s.jitterBufferSize, false);
                AutoTuneJitterToggle.IsChecked = s.autoTuneJitter;
                AutoTuneTargetUnderrunRateSlider.Value = s.autoTuneTargetUnderrunRate;
                UnderrunRepairToggle.IsOn = s.underrunRepair;

                MinimumPeerAsioBufferCheck.IsChecked = s.minimumPeerAsioBuffer;
                FecEnabledToggle.IsOn = s.fecEnabled;
                // The radios are chosen from one resolved mode rather than from the separate
                // drainMode and aggressiveDrain fields.
                SelectDrainMethodRadio(s.ResolvedDrainMode());
                AutoTuneUseGuardToggle.IsChecked = s.autoTuneUseGuard;
                LoadWarnThresholdBoxes(s);
            }
            finally { isLoading = wasLoading; }

            // These label and enabled-state updates run after isLoading is restored.
            UpdateAutoTuneRateLabel();
            UpdateBufferControlsEnabledState();
        }

        // ── 効果音 ─────────────────────────────────────────────────────────────

        private void OnChimeToggled(object sender, RoutedEventArgs args)
        {
            if (isLoading) return;
            try
            {
                // Both toggles are read on every call, so this one handler serves the join and
                // leave switches alike.
                appSetting.chimeSetting.joinEnabled = JoinChimeToggle.IsOn;
                appSetting.chimeSetting.leaveEnabled = LeaveChimeToggle.IsOn;
                appSetting.Save();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The preview is requested with ignoreSetting set to true.
        /// </summary>
        private void JoinChimePreviewButton_Click(object sender, RoutedEventArgs e)
            => AuxSoundEngine.PlayChime(ChimeKind.MemberJoin, ignoreSetting: true);

        private void LeaveChimePreviewButton_Click(object sender, RoutedEventArgs e)
            => AuxSoundEngine.PlayChime(ChimeKind.MemberLeave, ignoreSetting: true);

        // ── Extra 設定 ─────────────────────────────────────────────────────────

        /// <summary>Duetto 設定 Extra - [Window]アクティベート同期を永続化して全ウィンドウへ即適用する。</summary>
        private void OnGroupWindowActivationToggled(object sender, RoutedEventArgs args)
        {
            if (isLoading) return;
            try
            {
                // The flag is saved before it is applied to all windows, so a failure while
                // applying still leaves the new choice persisted.
                bool enabled = GroupWindowActivationToggle.IsOn;
                appSetting.uiSetting.groupWindowActivation = enabled;
                appSetting.Save();
                WindowGroup.ApplyToAll(enabled);
            }
            catch (Exception) { }
        }

        private void OnVrCursorBridgeToggled(object sender, RoutedEventArgs args)
        {
            if (isLoading) return;
            try
            {
                appSetting.uiSetting.vrCursorBridge = VrCursorBridgeToggle.IsOn;
                appSetting.Save();
            }
            catch (Exception) { }
        }

        /// <summary>ルーム メニューバー表示モード（常に/入室中のみ/なし）を永続化し、開き中のルームへ即適用する。</summary>
        private void OnRoomMenuBarChanged(object sender, SelectionChangedEventArgs args)
        {
            if (isLoading) return;
            try
            {
                // The mode comes from the selected item's Tag and defaults to "Always".
                string mode = (RoomMenuBarCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "Always";
                appSetting.uiSetting.roomMenuBar = mode;
                appSetting.Save();
                // Only a room page currently shown in the main window is updated now; in every
                // other case the saved mode is simply stored.
                if (App.MainWindow?.CurrentPage is LSSS_Room room)
                    room.ApplyRoomMenuBarSetting();
            }
            catch (Exception) { }
        }

        private void ResetWindowLayoutButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The count returned by the reset is turned into the status message; on any
                // exception a fixed failure text is shown instead.
                int removed = AppSetting.WindowPlacement.ResetAllToDefaults();
                ResetWindowLayoutStatusText.Text = SettingsValuePolicy.ResetWindowLayoutMessage(removed);
            }
            catch (Exception) { ResetWindowLayoutStatusText.Text = "初期化できませんでした。"; }
        }

        /// <summary>起動直後の最初の画面を永続化する（端末単位・次回起動から有効）。</summary>
        private void OnStartupActionChanged(object sender, RoutedEventArgs args)
        {
            if (isLoading) return;
            try
            {
                // The stored startup action is derived only from whether the room-list radio is
                // checked.
                appSetting.uiSetting.startupAction = SettingsValuePolicy.StartupAction(
                    StartupRoomListRadio.IsChecked == true);
                appSetting.Save();
            }
            catch (Exception) { }
        }

        // ── DebugMode ──────────────────────────────────────────────────────────

        private void OnDebugModeToggled(object sender, RoutedEventArgs args)
        {
            if (isLoading) return;
            try
            {
                appSetting.debugSetting.enabled = DebugModeToggle.IsOn;
                appSetting.Save();
                // Runs after the debug flag is saved, since the ASIO toggle's visibility is
                // refreshed afterwards.
                UpdateUseAsioToggleVisibility();
            }
            catch (Exception) { }
        }

        // ── MCP 設定 ───────────────────────────────────────────────────────────

        /// <summary>MCP 設定の変更時は MCP サーバーを再起動する。</summary>
        private void OnMcpChanged(object sender, RoutedEventArgs args) => ApplyMcpImmediate();
        /// <summary>
        /// The NumberBox event has its own signature, so it gets a separate handler that leads to
        /// the same method.
        /// </summary>
        private void OnMcpChangedNum(NumberBox sender, NumberBoxValueChangedEventArgs args) => ApplyMcpImmediate();

        /// <summary>
        /// Every MCP change stops the server and calls StartIfEnabled, even when the value is
        /// unchanged, so a disabled setting leaves the server stopped. The port is clamped, and a
        /// cleared port box keeps the old port.
        /// </summary>
        private void ApplyMcpImmediate()
        {
            if (isLoading) return;
            try
            {
                appSetting.mcpSetting.enabled = McpEnabledToggle.IsOn;
                if (!double.IsNaN(McpPortBox.Value)) appSetting.mcpSetting.port = SettingsValuePolicy.ClampMcpPort((int)McpPortBox.Value);
                appSetting.mcpSetting.allowMutations = McpAllowMutationsToggle.IsOn;
                appSetting.mcpSetting.allowRemoteDiagnostics = McpAllowRemoteDiagnosticsToggle.IsOn;
                PribeZa.Mcp.McpServer.Instance.Stop();
                PribeZa.Mcp.McpServer.Instance.StartIfEnabled();
                UpdateMcpStatusText();
                // Save follows the restart, so an exception from Stop or StartIfEnabled skips
                // persisting, although the in-memory MCP fields have already been changed.
                appSetting.Save();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// バッファ関連設定を各セッションのミキサーに反映する。
        /// 再起動は不要。
        /// </summary>
        private void ApplyBuffersToMixers()
        {
            // Hands the whole appSetting to SessionManager, which applies it to the mixers of
            // every session.
            SessionManager.Instance.ApplyAudioMixerSettings(appSetting);
        }

        private void UpdateApplyButtonState()
        {
            // Compares the snapshot taken at the last apply with the current UI values, together
            // with the RTMP change flag.
            var (monitorRestart, broadcastRestart) = DetectPendingChanges();

            // 再起動を伴う変更がある場合に適用ボタンを表示する
            bool isPending = monitorRestart || broadcastRestart;
            ApplyButton.IsEnabled = isPending;
            ApplyButton.Visibility = isPending ? Visibility.Visible : Visibility.Collapsed;

            // セクションボタンに pending バッジを重ねる
            UpdatePendingBadges();
        }

        /// <summary>現在の UI 値から再起動判定用の設定を組み立てる。</summary>
        private AudioRestartSettings CurrentUiRestartSettings() => new(
            GetSelectedAudioInputMode(),
            UseAsioToggle.IsOn,
            AudioDeviceExclusionUi.SelectedTag(AsioDeviceComboBox),
            AsioDeviceRatePolicy.IndexToChoice(DeviceSampleRateBox.SelectedIndex),
            SettingsValuePolicy.IndexToChannels(PlayChannelsBox.SelectedIndex),
            SettingsValuePolicy.IndexToChannels(MicChannelsBox.SelectedIndex),
            SettingsValuePolicy.IndexToChannels(SendMixerChannelsBox.SelectedIndex),
            (int)InputChannelOffsetBox.Value,
            (int)OutputChannelOffsetBox.Value,
            AudioDeviceExclusionUi.SelectedWasapiDevice(MonitorWasapiCaptureCombo).Item1,
            AudioDeviceExclusionUi.SelectedWasapiDevice(MonitorWasapiRenderCombo).Item1,
            (int)MonitorWasapiBufferMsBox.Value,
            MonitorWasapiExclusiveToggle.IsOn,
            WasapiAutoBufferCheck.IsChecked == true,
            WasapiEnabledToggle.IsOn,
            AudioDeviceExclusionUi.SelectedWasapiDevice(WasapiDeviceComboBox).Item1,
            (int)WasapiBufferMsBox.Value,
            (int)WasapiAppBufferMsBox.Value,
            GetSelectedBroadcastBackend(),
            GetSelectedBroadcastAsioDevice());

        /// <summary>
        /// Builds the saved values in the same argument order as CurrentUiRestartSettings so the
        /// two can be compared. Null strings become the same defaults the UI getters fall back to,
        /// such as "ASIO", "WASAPI" or "". The sample rate goes through ChoiceToIndex and then
        /// IndexToChoice, so it is normalized the same way the UI value read from SelectedIndex is.
        /// </summary>
        private AudioRestartSettings SavedRestartSettings()
        {
            var asio = appSetting.asioSetting;
            var wasapi = appSetting.wasapiSetting;
            var monW = appSetting.monitorAudioSetting.wasapi;
            var bcastA = appSetting.broadcastAudioSetting;
            return new AudioRestartSettings(
                asio.audioInputMode ?? "ASIO",
                asio.useAsio,
                asio.asioDeviceName ?? "",
                AsioDeviceRatePolicy.IndexToChoice(AsioDeviceRatePolicy.ChoiceToIndex(asio.deviceSampleRate)),
                asio.playChannels,
                asio.micChannels,
                asio.sendMixerChannels,
                asio.inputChannelOffset,
                asio.outputChannelOffset,
                monW.captureDeviceId ?? "",
                monW.renderDeviceId ?? "",
                monW.bufferMs,
                monW.exclusiveMode,
                wasapi.autoBuffer,
                wasapi.enabled,
                bcastA.wasapi.renderDeviceId ?? "",
                wasapi.bufferMs,
                wasapi.appBufferMs,
                bcastA.backend ?? "WASAPI",
                bcastA.asio.deviceName ?? "");
        }

        /// <summary>
        /// Yields separate flags for the monitor and broadcast sides; either one being true makes
        /// the apply button visible.
        /// </summary>
        private (bool monitorRestart, bool broadcastRestart) DetectPendingChanges()
            => AudioRestartPolicy.Pending(snapshot, CurrentUiRestartSettings(), RtmpPendingChanged());

        private void UpdateRestartNotice()
        {
            var (mon, bcast) = DetectPendingChanges();
            RestartNotice.Text = AudioRestartPolicy.RestartNotice(mon, bcast);
        }

        /// <summary>
        /// Any exception is logged here, because this async void handler gives it nowhere else to
        /// go.
        /// </summary>
        private async void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            try { await ApplyPendingChangesAsync(); }
            catch (Exception ex) { AppLog.Warn("Setting", "apply failed", ex); }
        }

        private async Task<bool> ApplyPendingChangesAsync()
        {
            // Nothing is saved when a restart is needed but CanRestartRoles refuses; the user only
            // sees the reason in a dialog and the method returns false.
            var (monDetected, broadcastDetected) = DetectPendingChanges();

            if (monDetected || broadcastDetected)
            {
                // 再起動できない状態なら、通告だけ出して適用を保留する
                if (!AudioEngine.Instance.CanRestartRoles(out string reason))
                {
                    try
                    {
                        var dlg = new ContentDialog
                        {
                            Title = "設定を適用できません",
                            Content = $"{reason}\n(音声デバイスの再起動を伴う変更のため)",
                            CloseButtonText = "OK",
                            XamlRoot = Content.XamlRoot,
                        };
                        // A failure to show the dialog is ignored and the method still returns
                        // false.
                        await DialogHost.ShowAsync(dlg, null);
                    }
                    catch (Exception) { }
                    return false;
                }
            }

            // 再起動に使う値はここで UI の最新値として保存してから再起動する。
            SaveRestartRelevantSettings();

            // After saving, the old snapshot is compared with the freshly saved settings plus the
            // RTMP flag recorded at save time. This decides which restarts to request.
            var (monitorRestart, broadcastRestart) = AudioRestartPolicy.RestartAfterApply(
                snapshot, SavedRestartSettings(), rtmpChangedOnLastSave);

            // Subscribers receive the restart flags; with no subscriber the null-conditional call
            // does nothing. This also happens when nothing changed.
            OnApplied?.Invoke(new ChangeSummary
            {
                MonitorRestartRequired = monitorRestart,
                BroadcastRestartRequired = broadcastRestart,
            });

            // 現在値を新しいスナップショットにする
            snapshot = SavedRestartSettings();
            // The RTMP snapshot and flag are reset together with the audio snapshot, so the next
            // comparison starts from the values just applied.
            SnapshotRtmpSettings();
            rtmpChangedOnLastSave = false;

            // With the snapshot now equal to the saved values, the notice and button show pending
            // only for UI values that still differ.
            UpdateRestartNotice();
            UpdateApplyButtonState();
            return true;
        }


        /// <summary>
        /// Creates the folder first so the shell open cannot fail on a missing directory;
        /// UseShellExecute is needed to open a folder path.
        /// </summary>
        private void OpenSettingFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string path = AppSetting.CurrentSettingDir;
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception) { }
        }

        // ── 配信WASAPI/ASIO 切替 ───────────────────────────────────────────────

        private string GetSelectedBroadcastBackend()
            => (BroadcastBackendComboBox.SelectedItem as ComboBoxItem)?.Tag as string
               ?? "WASAPI";

        /// <summary>
        /// Returns an empty string when no broadcast ASIO device is selected.
        /// </summary>
        private string GetSelectedBroadcastAsioDevice()
            => (BroadcastAsioDeviceComboBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

        /// <summary>
        /// Lists ASIO devices for broadcast and reselects the given name, or the current selection
        /// when no name is given. The monitor's device is labelled as in use only while the monitor
        /// input mode is ASIO, using the saved device name when the monitor combo has no selection.
        /// </summary>
        private void PopulateBroadcastAsioDeviceCombo(string selectDeviceName = null)
        {
            string target = selectDeviceName ?? GetSelectedBroadcastAsioDevice();
            string monAsio = AudioDeviceExclusionUi.SelectedTag(AsioDeviceComboBox);
            if (string.IsNullOrEmpty(monAsio))
                monAsio = appSetting.asioSetting.asioDeviceName ?? "";
            bool monitorAsioActive = GetSelectedAudioInputMode() == "ASIO";
            AudioDeviceExclusionUi.PopulateAsioCombo(
                BroadcastAsioDeviceComboBox,
                monitorAsioActive ? monAsio : null,
                "モニターで使用中",
                target);
        }

        /// <summary>
        /// Rebuilding a combo can change its selection. The flag makes any nested call return until
        /// the rebuild finishes, and finally clears it even on failure.
        /// </summary>
        private void OnCrossDeviceSelectionChanged(bool monitorSideChanged)
        {
            if (isLoading || isRebuildingDeviceCombos) return;
            isRebuildingDeviceCombos = true;
            try
            {
                // A monitor-side change rebuilds the broadcast lists and a broadcast-side change
                // rebuilds the monitor lists, so each side marks what the other is using.
                if (monitorSideChanged) RebuildBroadcastSideDeviceCombos();
                else RebuildMonitorSideDeviceCombos();
            }
            finally { isRebuildingDeviceCombos = false; }
        }

        /// <summary>
        /// Current selections are read before repopulating so they can be reselected. The broadcast
        /// ASIO device is marked only when the backend is "ASIO", and the broadcast WASAPI device
        /// only when it is "WASAPI".
        /// </summary>
        private void RebuildMonitorSideDeviceCombos()
        {
            string bcastBackend = GetSelectedBroadcastBackend();
            string bcastAsio = GetSelectedBroadcastAsioDevice();
            string bcastWasapi = AudioDeviceExclusionUi.SelectedWasapiDevice(WasapiDeviceComboBox).Item1;
            var (monPbId, monPbName) = AudioDeviceExclusionUi.SelectedWasapiDevice(MonitorWasapiRenderCombo);

            AudioDeviceExclusionUi.PopulateAsioCombo(
                AsioDeviceComboBox,
                bcastBackend == "ASIO" ? bcastAsio : null,
                "配信で使用中",
                AudioDeviceExclusionUi.SelectedTag(AsioDeviceComboBox));
            AudioDeviceExclusionUi.PopulateWasapiCombo(
                MonitorWasapiRenderCombo,
                monitorWasapiRenderDevices,
                bcastBackend == "WASAPI" ? bcastWasapi : null,
                "配信で使用中",
                monPbId,
                monPbName);
        }

        /// <summary>
        /// The monitor playback device is marked as in use only in WASAPI input mode. Broadcast
        /// WASAPI entries that LikelySameHardware matches against the monitor ASIO name get a
        /// caution label.
        /// </summary>
        private void RebuildBroadcastSideDeviceCombos()
        {
            string monInputMode = GetSelectedAudioInputMode();
            string monPbWasapi = AudioDeviceExclusionUi.SelectedWasapiDevice(MonitorWasapiRenderCombo).Item1;
            var (bcastWasapiId, bcastWasapiName) = AudioDeviceExclusionUi.SelectedWasapiDevice(WasapiDeviceComboBox);

            PopulateBroadcastAsioDeviceCombo();
            string monAsio = MonitorAsioDeviceForSameHardware();
            AudioDeviceExclusionUi.PopulateWasapiCombo(
                WasapiDeviceComboBox,
                broadcastWasapiRenderDevices,
                monInputMode == "WASAPI" ? monPbWasapi : null,
                "モニターで使用中",
                bcastWasapiId,
                bcastWasapiName,
                caution: name => BroadcastSameHardwareGuide.LikelySameHardware(monAsio, name),
                cautionLabel: "モニターと同じ機器かも");

            // The warning is refreshed after the broadcast list is rebuilt, so it reads the final
            // selection.
            UpdateBroadcastSameHardwareWarning();
        }

        /// <summary>
        /// Returns "" unless the monitor uses ASIO; otherwise returns the selected device, or the
        /// saved name when nothing is selected.
        /// </summary>
        private string MonitorAsioDeviceForSameHardware()
        {
            if (GetSelectedAudioInputMode() != "ASIO")
                return "";
            string selected = AudioDeviceExclusionUi.SelectedTag(AsioDeviceComboBox);
            return string.IsNullOrEmpty(selected)
                ? (appSetting.asioSetting.asioDeviceName ?? "")
                : selected;
        }

        private void UpdateBroadcastSameHardwareWarning()
        {
            // Returns early when the warning text control is null.
            if (BroadcastSameHardwareText == null) return;
            var (broadcastDeviceId, broadcastDeviceName) = AudioDeviceExclusionUi.SelectedWasapiDevice(WasapiDeviceComboBox);
            string monAsio = MonitorAsioDeviceForSameHardware();
            // The warning needs a non-empty broadcast device id as well as a likely hardware
            // match; in every other case the text is cleared and collapsed.
            bool likely = !string.IsNullOrEmpty(broadcastDeviceId)
                          && BroadcastSameHardwareGuide.LikelySameHardware(monAsio, broadcastDeviceName);
            BroadcastSameHardwareText.Text = likely
                ? BroadcastSameHardwareGuide.WarningMessage(broadcastDeviceName, monAsio)
                : "";
            BroadcastSameHardwareText.Visibility = likely ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
