/*
 * Fills the settings window's controls from the saved appSetting values and the running
 * AudioEngine, then wires the change handlers. LoadSettings first copies values into the controls,
 * clamping or mapping some through SettingsValuePolicy. Next it enumerates WASAPI devices and
 * fills the monitor and broadcast device combos so that neither side offers the device the other
 * side is using. It then records a snapshot of the restart-relevant values as shown, and only
 * after that attaches the handlers for restart-relevant and immediately applied changes. A failure
 * is recorded and rethrown, and isLoading is cleared either way.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using NAudio.Wave;
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using static PribeZa.AudioEngine;
using static PribeZa.AppSetting;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using WaveFormat = NAudio.Wave.WaveFormat;

namespace PribeZa
{
    // XAML コードビハインド
    public sealed partial class LSSS_Setting : Window
    {
        /// <summary>
        /// Order matters: values are assigned before any handler below is attached, so loading does
        /// not run the handlers this method wires. The device combos must be filled before the
        /// snapshot, because the snapshot reads their selected IDs.
        /// </summary>
        private void LoadSettings()
        {
            // Any exception is recorded and rethrown, and isLoading is cleared in the finally
            // block whether loading succeeds or fails.
            try
            {
                // The input mode comes from the backend the running AudioEngine is using, not from
                // a persisted field.
                AudioInputModeComboBox.SelectedIndex = SettingsValuePolicy.AudioInputModeIndex(AudioEngine.Instance.MonitorBackendKind);
                UseAsioToggle.IsOn = appSetting.asioSetting.useAsio;
                LoadDeviceSampleRateBox();
                PlayChannelsBox.SelectedIndex = SettingsValuePolicy.ChannelsToIndex(appSetting.asioSetting.playChannels);
                MicChannelsBox.SelectedIndex = SettingsValuePolicy.ChannelsToIndex(appSetting.asioSetting.micChannels);
                SendMixerChannelsBox.SelectedIndex = SettingsValuePolicy.ChannelsToIndex(appSetting.asioSetting.sendMixerChannels);
                InputChannelOffsetBox.Value = appSetting.asioSetting.inputChannelOffset;
                OutputChannelOffsetBox.Value = appSetting.asioSetting.outputChannelOffset;
                // The stored VST return buffer is clamped by SettingsValuePolicy before it reaches
                // the slider, so an out-of-range saved value shows as the nearest allowed one.
                VstReturnBufferSlider.Value = SettingsValuePolicy.ClampVstReturnBufferMs(appSetting.sessionSetting.vstReturnBufferMs);
                // Refreshes the label only after the slider holds its loaded value, so the text
                // matches it.
                UpdateVstReturnBufferLabel();
                // The setting is stored in samples, but the box shows milliseconds through
                // SamplesToMs.
                MaxBufferSizeBox.Value = SamplesToMs(appSetting.sessionSetting.maxBufferSize);
                // The box range (20 to 500) is set before Value is assigned, with the persisted
                // value passed along; the value itself is then clamped by SettingsValuePolicy.
                SetBufferRange(BroadcastReceiveBufferMsBox, 20, 500, appSetting.sessionSetting.broadcastReceiveBufferMs);
                BroadcastReceiveBufferMsBox.Value = SettingsValuePolicy.ClampBroadcastReceiveBufferMs(appSetting.sessionSetting.broadcastReceiveBufferMs);
                int bs = appSetting.sessionSetting.jitterBufferSize;
                // Loads the jitter buffer size into its controls through the shared sync helper
                // instead of setting a control directly.
                SyncBufferSizeUi(bs, false);
                AutoTuneJitterToggle.IsChecked = appSetting.sessionSetting.autoTuneJitter;
                AutoTuneTargetUnderrunRateSlider.Value = SettingsValuePolicy.ClampAutoTuneTargetRate(appSetting.sessionSetting.autoTuneTargetUnderrunRate);
                UpdateAutoTuneRateLabel();
                // Runs after the auto-tune toggle, target rate and jitter size have been filled,
                // so the enabled state is computed from the loaded values.
                UpdateBufferControlsEnabledState();
                LoadWarnThresholdBoxes(appSetting.sessionSetting);
                UnderrunRepairToggle.IsOn = appSetting.sessionSetting.underrunRepair;
                AutoTuneUseGuardToggle.IsChecked = appSetting.sessionSetting.autoTuneUseGuard;
                // The drain mode comes from ResolvedDrainMode() and not from a raw field, and the
                // result selects one of the three drain radios.
                SelectDrainMethodRadio(appSetting.sessionSetting.ResolvedDrainMode());
                MinimumPeerAsioBufferCheck.IsChecked = appSetting.sessionSetting.minimumPeerAsioBuffer;
                // Only policy value 1 selects Deny; 0 and any other value fall back to Ask.
                if (appSetting.sessionSetting.peerBufferRequestPolicy == 1)
                    PeerBufferRequestDenyRadio.IsChecked = true;
                else
                    PeerBufferRequestAskRadio.IsChecked = true;
                PeerBufferAutoAcceptSyncRefCheck.IsChecked = appSetting.sessionSetting.peerBufferRequestAutoAcceptFromSyncReference;
                PeerBufferAutoAcceptOwnerCheck.IsChecked = appSetting.sessionSetting.peerBufferRequestAutoAcceptFromOwner;
                // Runs after both auto-accept checkboxes are set.
                RefreshAcceptedPeerBufferRequests();
                ForceIPv4Toggle.IsOn = appSetting.networkSettingSetting.forceIPv4;
                FecEnabledToggle.IsOn = appSetting.sessionSetting.fecEnabled;
                LoadBgmFollowUi();
                LoadAppAudioUi();
                MicOffsetMsBox.Value = appSetting.sessionSetting.micOffsetMs;
                SpeakerListeningToggle.IsOn = appSetting.sessionSetting.speakerListening;
                // Normalizes the WASAPI buffer fields in appSetting before they are read into the
                // controls below, so the boxes show the normalized values.
                appSetting.NormalizeWasapiBufferSettings();
                WasapiEnabledToggle.IsOn = appSetting.wasapiSetting.enabled;
                WasapiAutoBufferCheck.IsChecked = appSetting.wasapiSetting.autoBuffer;
                // Each WASAPI box gets its range (10 to 100 for the device buffer, 20 to 100 for
                // the app buffer) before its Value is set.
                SetBufferRange(WasapiBufferMsBox, 10, 100, appSetting.wasapiSetting.bufferMs);
                WasapiBufferMsBox.Value = appSetting.wasapiSetting.bufferMs;
                SetBufferRange(WasapiAppBufferMsBox, 20, 100, appSetting.wasapiSetting.appBufferMs);
                WasapiAppBufferMsBox.Value = appSetting.wasapiSetting.appBufferMs;
                // プロセス優先度
                string priorityPersisted = appSetting.sessionSetting.processPriority ?? "High";
                // A null saved priority becomes "High". IndexOf gives -1 when the string is not
                // among the combo items, and ProcessPriorityIndex turns that result into the index
                // to select.
                int priorityFallback = ProcessPriorityCombo.Items.IndexOf(priorityPersisted);
                ProcessPriorityCombo.SelectedIndex = SettingsValuePolicy.ProcessPriorityIndex(priorityFallback);
                RecordingFolderBox.Text = appSetting.recordingSetting.folderPath;
                MultiTrackRecordingCheck.IsChecked = appSetting.recordingSetting.multiTrack;
                RecDiagnosticsCheck.IsChecked = appSetting.recordingSetting.writeDiagnosticsSidecar;
                // A null source is treated as "Auto". The loop matches it against each item's Tag
                // string, and with no match srcIdx stays 0, so an unknown value such as "Foo"
                // selects the first item.
                string source = appSetting.recordingSetting.source ?? "Auto";
                int srcIdx = 0;
                for (int i = 0; i < RecordingSourceCombo.Items.Count; i++)
                {
                    if (RecordingSourceCombo.Items[i] is ComboBoxItem ci && ci.Tag as string == source) { srcIdx = i; break; }
                }
                RecordingSourceCombo.SelectedIndex = srcIdx;
                // A null prefix is shown as an empty text box.
                RecFileNamePrefixBox.Text       = appSetting.recordingSetting.fileNamePrefix ?? "";
                RecIncludeSourceCheck.IsChecked = appSetting.recordingSetting.fileNameIncludeSource;
                RecIncludeRoomCheck.IsChecked   = appSetting.recordingSetting.fileNameIncludeRoom;
                RecIncludeSongCheck.IsChecked   = appSetting.recordingSetting.fileNameIncludeSong;
                // The format combos are populated before the preview is built, so the preview can
                // read their selections.
                PopulateRecordingFormatCombos();
                UpdateRecFileNamePreview();

                // 更新チャンネル
                LoadUpdateChannelUi();

                LoadUsageStatsUi();

                // MCP サーバ
                McpEnabledToggle.IsOn = appSetting.mcpSetting.enabled;
                // Port and permission toggles are loaded before UpdateMcpStatusText, so the status
                // text reflects them.
                McpPortBox.Value = appSetting.mcpSetting.port;
                McpAllowMutationsToggle.IsOn = appSetting.mcpSetting.allowMutations;
                McpAllowRemoteDiagnosticsToggle.IsOn = appSetting.mcpSetting.allowRemoteDiagnostics;
                UpdateMcpStatusText();

                JoinChimeToggle.IsOn = appSetting.chimeSetting.joinEnabled;
                LeaveChimeToggle.IsOn = appSetting.chimeSetting.leaveEnabled;
                GroupWindowActivationToggle.IsOn = appSetting.uiSetting.groupWindowActivation;
                VrCursorBridgeToggle.IsOn = appSetting.uiSetting.vrCursorBridge;
                DisplayModeIconToggle.IsOn = appSetting.uiSetting.showDisplayModeIcon;
                // Only the exact, case-sensitive string "RoomList" selects the room list radio;
                // null and every other value select My Room.
                if (appSetting.uiSetting.startupAction == "RoomList")
                    StartupRoomListRadio.IsChecked = true;
                else
                    StartupMyRoomRadio.IsChecked = true;
                RoomMenuBarCombo.SelectedIndex = SettingsValuePolicy.RoomMenuBarIndex(appSetting.uiSetting.roomMenuBar);
                AvatarDimToggle.IsOn = appSetting.uiSetting.avatarOverlay.dimWhenSilent;
                AvatarNameLabelToggle.IsOn = appSetting.uiSetting.avatarOverlay.showNameLabel;
                DebugModeToggle.IsOn = appSetting.debugSetting.enabled;
                NativeAudioCoreToggle.IsOn = appSetting.asioSetting.useNativeAudioCore;
                ForceRelayToggle.IsOn = appSetting.debugSetting.forceRelay;

                // Runs after the input mode and the ASIO toggle are loaded, since both are already
                // set above.
                UpdateUseAsioToggleVisibility();

                // モニターバックエンド（入出力デバイス）
                var mon = appSetting.monitorAudioSetting.wasapi;
                // The monitor WASAPI buffer box gets its 10 to 100 range before its value, like
                // the other buffer boxes.
                SetBufferRange(MonitorWasapiBufferMsBox, 10, 100, mon.bufferMs);
                MonitorWasapiBufferMsBox.Value = mon.bufferMs;
                MonitorWasapiExclusiveToggle.IsOn = mon.exclusiveMode;

                // 配信バックエンド
                var bcast = appSetting.broadcastAudioSetting;
                // The backend combo is set here so GetSelectedBroadcastBackend below reads the
                // loaded backend.
                BroadcastBackendComboBox.SelectedIndex = BroadcastBackendIndex(bcast.backend);
                // A null broadcast ASIO device name becomes an empty string, which is later passed
                // both as the exclusion and to the broadcast ASIO combo.
                string bcastAsioDevPersist = bcast.asio.deviceName ?? "";
                LoadRtmpSettings();
                LoadObsSettings();
                UpdateBroadcastBackendPanelVisibility();

                // Device lists are enumerated once per load. The broadcast render list is the same
                // list object as the monitor render list.
                monitorWasapiCaptureDevices = AudioDeviceEnumerator.GetWasapiCaptureDevices();
                monitorWasapiRenderDevices = AudioDeviceEnumerator.GetWasapiRenderDevices();
                // 配信の WASAPI 出力は同じ出力機器一覧を再利用
                broadcastWasapiRenderDevices = monitorWasapiRenderDevices;

                // Marks that the device combos are being rebuilt while they are repopulated; the
                // finally below clears the flag even if a populate call throws.
                isRebuildingDeviceCombos = true;
                try
                {
                    // Both modes are read from the combos filled above, not from appSetting.
                    string monInputMode = GetSelectedAudioInputMode();
                    string broadcastBackendMode = GetSelectedBroadcastBackend();
                    // The broadcast WASAPI device to exclude is its saved ID, or, when that is
                    // null or empty, the ID found by looking up the saved WASAPI device name in
                    // the render list.
                    string broadcastWasapiSelectId = !string.IsNullOrEmpty(bcast.wasapi.renderDeviceId)
                        ? bcast.wasapi.renderDeviceId
                        : AudioDeviceExclusionUi.FindIdByName(broadcastWasapiRenderDevices, appSetting.wasapiSetting.deviceName);

                    // ASIO: 配信backend=ASIO のときは配信側で選択中の機器を除外
                    AudioDeviceExclusionUi.PopulateAsioCombo(
                        AsioDeviceComboBox,
                        broadcastBackendMode == "ASIO" ? bcastAsioDevPersist : null,
                        "配信で使用中",
                        appSetting.asioSetting.asioDeviceName);

                    // モニター: 入力→出力
                    AudioDeviceExclusionUi.PopulateWasapiCombo(
                        MonitorWasapiCaptureCombo, monitorWasapiCaptureDevices,
                        excludeId: null, excludeLabel: "",
                        selectId: mon.captureDeviceId, selectName: mon.captureDeviceName,
                        includeDefaultEntry: true);

                    // The monitor render combo excludes the broadcast device only when broadcast
                    // uses WASAPI, and it is filled before the broadcast combo because that one
                    // reads its selection.
                    AudioDeviceExclusionUi.PopulateWasapiCombo(
                        MonitorWasapiRenderCombo, monitorWasapiRenderDevices,
                        excludeId: broadcastBackendMode == "WASAPI" ? broadcastWasapiSelectId : null,
                        excludeLabel: "配信で使用中",
                        selectId: mon.renderDeviceId, selectName: mon.renderDeviceName,
                        includeDefaultEntry: true);

                    // 配信WASAPI出力: モニターで使用中の機器を除外し、同じ機器かもしれないものを示す
                    string monRenderSelectedId = AudioDeviceExclusionUi.SelectedWasapiDevice(MonitorWasapiRenderCombo).Item1;
                    // The monitor's ASIO device name is used only by the caution check below,
                    // which labels broadcast outputs that LikelySameHardware flags as possibly the
                    // same hardware.
                    string monAsioNameForExclude = MonitorAsioDeviceForSameHardware();
                    // The broadcast WASAPI combo excludes the device the monitor render combo
                    // actually selected, and only when the monitor input mode is WASAPI. Its
                    // selection is by saved ID, falling back to the saved device name.
                    AudioDeviceExclusionUi.PopulateWasapiCombo(
                        WasapiDeviceComboBox, broadcastWasapiRenderDevices,
                        excludeId: monInputMode == "WASAPI" ? monRenderSelectedId : null,
                        excludeLabel: "モニターで使用中",
                        selectId: bcast.wasapi.renderDeviceId,
                        selectName: appSetting.wasapiSetting.deviceName,
                        includeDefaultEntry: true,
                        caution: name => BroadcastSameHardwareGuide.LikelySameHardware(monAsioNameForExclude, name),
                        cautionLabel: "モニターと同じ機器かも");

                    // The broadcast ASIO combo receives the persisted name, with null already
                    // turned into an empty string.
                    PopulateBroadcastAsioDeviceCombo(bcastAsioDevPersist);
                }
                finally
                {
                    // Cleared in finally so a failed rebuild does not leave the flag set.
                    isRebuildingDeviceCombos = false;
                }
                // Runs after the flag is cleared and all device combos hold their selections.
                UpdateBroadcastSameHardwareWarning();

                // 再起動要否スナップショット（現在の保存値で初期化）
                var asioSetting = appSetting.asioSetting;
                // The snapshot takes device IDs from the populated combos rather than from
                // appSetting, so it matches what is on screen. The sample rate goes through
                // ChoiceToIndex and IndexToChoice, so it is stored in the same form the rate combo
                // would produce.
                snapshot = new AudioRestartSettings(
                    GetSelectedAudioInputMode(),
                    asioSetting.useAsio,
                    asioSetting.asioDeviceName ?? "",
                    AsioDeviceRatePolicy.IndexToChoice(AsioDeviceRatePolicy.ChoiceToIndex(asioSetting.deviceSampleRate)),
                    asioSetting.playChannels,
                    asioSetting.micChannels,
                    asioSetting.sendMixerChannels,
                    asioSetting.inputChannelOffset,
                    asioSetting.outputChannelOffset,
                    AudioDeviceExclusionUi.SelectedWasapiDevice(MonitorWasapiCaptureCombo).Item1,
                    AudioDeviceExclusionUi.SelectedWasapiDevice(MonitorWasapiRenderCombo).Item1,
                    mon.bufferMs,
                    mon.exclusiveMode,
                    appSetting.wasapiSetting.autoBuffer,
                    appSetting.wasapiSetting.enabled,
                    AudioDeviceExclusionUi.SelectedWasapiDevice(WasapiDeviceComboBox).Item1,
                    appSetting.wasapiSetting.bufferMs,
                    appSetting.wasapiSetting.appBufferMs,
                    NormalizedBroadcastBackend(bcast.backend),
                    bcastAsioDevPersist);

                // 変更イベント
                AudioInputModeComboBox.SelectionChanged += OnAudioInputModeChanged;
                // All restart-relevant controls share OnRestartRelevantChanged.
                UseAsioToggle.Toggled += OnRestartRelevantChanged;
                // The ASIO device, rate, channel and offset controls join the restart-relevant
                // group here.
                AsioDeviceComboBox.SelectionChanged += OnRestartRelevantChanged;
                DeviceSampleRateBox.SelectionChanged += OnRestartRelevantChanged;
                PlayChannelsBox.SelectionChanged += OnRestartRelevantChanged;
                MicChannelsBox.SelectionChanged += OnRestartRelevantChanged;
                SendMixerChannelsBox.SelectionChanged += OnRestartRelevantChanged;
                InputChannelOffsetBox.ValueChanged += OnRestartRelevantChanged;
                OutputChannelOffsetBox.ValueChanged += OnRestartRelevantChanged;
                // The WASAPI enable, device and buffer controls join the restart-relevant group as
                // well.
                WasapiEnabledToggle.Toggled += OnRestartRelevantChanged;
                WasapiDeviceComboBox.SelectionChanged += OnRestartRelevantChanged;
                WasapiBufferMsBox.ValueChanged += OnRestartRelevantChanged;
                MonitorWasapiBufferMsBox.ValueChanged += OnRestartRelevantChanged;
                MonitorWasapiExclusiveToggle.Toggled += OnRestartRelevantChanged;
                // モニター／配信間で機器選択が変わったとき
                MonitorWasapiRenderCombo.SelectionChanged += (_, _) => OnCrossDeviceSelectionChanged(true);
                // The argument is true for the monitor render combo and false for both broadcast
                // combos.
                BroadcastAsioDeviceComboBox.SelectionChanged += (_, _) => OnCrossDeviceSelectionChanged(false);
                // WasapiDeviceComboBox ends up with three SelectionChanged handlers:
                // restart-relevant, cross-device, and the same-hardware warning.
                WasapiDeviceComboBox.SelectionChanged += (_, _) => OnCrossDeviceSelectionChanged(false);
                // 同一機器かも の警告は配信 WASAPI 出力の変更で更新
                WasapiDeviceComboBox.SelectionChanged += (_, _) => UpdateBroadcastSameHardwareWarning();
                // Checked and Unchecked both go to one handler, so either direction of the
                // checkbox is seen.
                WasapiAutoBufferCheck.Checked += OnWasapiAutoBufferChanged;
                WasapiAutoBufferCheck.Unchecked += OnWasapiAutoBufferChanged;
                WasapiEnabledToggle.Toggled += (_, _) => UpdateWasapiChildEnabled();
                // These updates set the initial enabled and visible states once, since the
                // handlers above react only to later changes.
                UpdateWasapiChildEnabled();
                UpdateAudioInputModeChildEnabled();
                UpdateAsioControlPanelButton();

                // 即反映（再起動不要）設定
                MaxBufferSizeBox.ValueChanged += OnImmediateNumberChanged;
                // Jitter buffer and VST slider changes go to their own handlers rather than the
                // shared immediate-change ones.
                BufferSizeSlider.ValueChanged += BufferSizeSlider_ValueChanged;
                VstReturnBufferSlider.ValueChanged += OnVstReturnBufferSliderChanged;
                // These two subscriptions are removed again below, so in the end the toggle only
                // calls OnAutoTuneCheckChanged.
                AutoTuneJitterToggle.Checked += OnImmediateCheckChanged;
                AutoTuneJitterToggle.Unchecked += OnImmediateCheckChanged;
                AutoTuneTargetUnderrunRateSlider.ValueChanged += OnAutoTuneRateSliderChanged;
                WarnLatePerSecBox.ValueChanged += OnImmediateNumberChanged;
                WarnLatePercentBox.ValueChanged += OnImmediateNumberChanged;
                WarnLossPerSecBox.ValueChanged += OnImmediateNumberChanged;
                WarnLossPercentBox.ValueChanged += OnImmediateNumberChanged;
                FecEnabledToggle.Toggled += OnImmediateToggled;
                ForceIPv4Toggle.Toggled += OnForceIPv4Toggled;
                MicOffsetMsBox.ValueChanged += OnImmediateNumberChanged;
                SpeakerListeningToggle.Toggled += OnImmediateToggled;
                // The app buffer box sits among the immediate settings but is wired to the
                // restart-relevant handler.
                WasapiAppBufferMsBox.ValueChanged += OnRestartRelevantChanged;
                BroadcastReceiveBufferMsBox.ValueChanged += OnImmediateNumberChanged;
                UnderrunRepairToggle.Toggled += OnImmediateToggled;
                // The toggle has two handlers: one applies the setting and one is for the graph.
                UnderrunRepairToggle.Toggled += OnUnderrunRepairToggledForGraph;
                // Only Checked is wired for the radios: checking one radio unchecks the others, so
                // each change raises one Checked event.
                DrainMethodSmoothRadio.Checked += OnDrainMethodChanged;
                DrainMethodFastRadio.Checked += OnDrainMethodChanged;
                DrainMethodDestructiveRadio.Checked += OnDrainMethodChanged;
                // Unchecked for this toggle is wired further down, so both directions reach
                // OnAutoTuneGuardChanged.
                AutoTuneUseGuardToggle.Checked += OnAutoTuneGuardChanged;
                PeerBufferRequestAskRadio.Checked += OnImmediateCheckChanged;
                PeerBufferRequestDenyRadio.Checked += OnImmediateCheckChanged;
                PeerBufferAutoAcceptSyncRefCheck.Checked += OnImmediateCheckChanged;
                PeerBufferAutoAcceptSyncRefCheck.Unchecked += OnImmediateCheckChanged;
                PeerBufferAutoAcceptOwnerCheck.Checked += OnImmediateCheckChanged;
                PeerBufferAutoAcceptOwnerCheck.Unchecked += OnImmediateCheckChanged;
                AutoTuneUseGuardToggle.Unchecked += OnAutoTuneGuardChanged;
                MinimumPeerAsioBufferCheck.Checked += OnImmediateCheckChanged;
                MinimumPeerAsioBufferCheck.Unchecked += OnImmediateCheckChanged;
                // AutoTuneJitterToggle は専用ハンドラに差し替える
                AutoTuneJitterToggle.Checked -= OnImmediateCheckChanged;
                AutoTuneJitterToggle.Unchecked -= OnImmediateCheckChanged;
                AutoTuneJitterToggle.Checked += OnAutoTuneCheckChanged;
                AutoTuneJitterToggle.Unchecked += OnAutoTuneCheckChanged;
                // Priority and recording source both use the shared selection handler.
                ProcessPriorityCombo.SelectionChanged += OnImmediateSelectionChanged;
                RecordingSourceCombo.SelectionChanged += OnImmediateSelectionChanged;
                MultiTrackRecordingCheck.Checked += OnImmediateCheckChanged;
                MultiTrackRecordingCheck.Unchecked += OnImmediateCheckChanged;
                RecDiagnosticsCheck.Checked += OnImmediateCheckChanged;
                RecDiagnosticsCheck.Unchecked += OnImmediateCheckChanged;
                // The folder text uses the shared text handler, while the naming controls below go
                // to OnRecordingNamingChanged.
                RecordingFolderBox.TextChanged += OnImmediateTextChanged;
                RecFileNamePrefixBox.TextChanged += (_, _) => OnRecordingNamingChanged();
                RecDateFormatCombo.SelectionChanged += (_, _) => OnRecordingNamingChanged();
                RecIncludeSourceCheck.Checked   += (_, _) => OnRecordingNamingChanged();
                RecIncludeSourceCheck.Unchecked += (_, _) => OnRecordingNamingChanged();
                RecIncludeRoomCheck.Checked     += (_, _) => OnRecordingNamingChanged();
                RecIncludeRoomCheck.Unchecked   += (_, _) => OnRecordingNamingChanged();
                RecIncludeSongCheck.Checked     += (_, _) => OnRecordingNamingChanged();
                RecIncludeSongCheck.Unchecked   += (_, _) => OnRecordingNamingChanged();
                // A file format change has its own handler; a bitrate change is treated as a
                // naming change.
                RecFileFormatCombo.SelectionChanged += (_, _) => OnRecFileFormatChanged();
                RecBitrateCombo.SelectionChanged += (_, _) => OnRecordingNamingChanged();

                // MCP サーバ
                McpEnabledToggle.Toggled += OnMcpChanged;
                // The port box raises ValueChanged, so it needs the numeric variant of the MCP
                // handler.
                McpPortBox.ValueChanged += OnMcpChangedNum;
                McpAllowMutationsToggle.Toggled += OnMcpChanged;
                McpAllowRemoteDiagnosticsToggle.Toggled += OnMcpChanged;

                // Both chime toggles share one handler.
                JoinChimeToggle.Toggled += OnChimeToggled;
                LeaveChimeToggle.Toggled += OnChimeToggled;
                GroupWindowActivationToggle.Toggled += OnGroupWindowActivationToggled;
                VrCursorBridgeToggle.Toggled += OnVrCursorBridgeToggled;
                AvatarDimToggle.Toggled += OnAvatarDimToggled;
                AvatarNameLabelToggle.Toggled += OnAvatarNameLabelToggled;
                DebugModeToggle.Toggled += OnDebugModeToggled;
                NativeAudioCoreToggle.Toggled += OnNativeAudioCoreToggled;
                ForceRelayToggle.Toggled += OnForceRelayToggled;

                // Runs last, once the snapshot and all handlers are in place, to set the initial
                // restart notice and Apply button state.
                UpdateRestartNotice();
                UpdateApplyButtonState();
            }
            catch (Exception ex)
            {
                // The failure is recorded before the rethrow; throw; keeps the original stack
                // trace for the caller.
                SettingsWindowDiagnostics.Record("load-settings-failed", "", ex);
                throw;
            }
            finally { isLoading = false; }
        }
    }
}
