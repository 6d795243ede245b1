using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa
{
    public sealed partial class LSSS_Setting : Window
    {
        /// <summary>
        /// Decide which Playback + Recording panels are visible for the
        /// currently selected broadcast backend.
        /// </summary>
        private void UpdateBroadcastBackendPanelVisibility()
        {
            // The policy decides which panels belong to a backend; each flag maps to one panel
            // being shown or collapsed, so several panels can be visible together.
            var broadcastPanels = SettingsValuePolicy.BroadcastBackendPanels(GetSelectedBroadcastBackend());
            BroadcastAsioDeviceComboBox.Visibility = broadcastPanels.AsioDevice ? Visibility.Visible : Visibility.Collapsed;
            BroadcastWasapiPanel.Visibility = broadcastPanels.WasapiBuffers ? Visibility.Visible : Visibility.Collapsed;
            BroadcastRtmpPanel.Visibility = broadcastPanels.Rtmp ? Visibility.Visible : Visibility.Collapsed;
            BroadcastObsPanel.Visibility = broadcastPanels.Obs ? Visibility.Visible : Visibility.Collapsed;
            // Switching backends does not fire the events that the panel's own
            // controls would, so re-run the validators and section refresher here
            // to keep the freshly shown panel in sync.
            UpdateRtmpValidation();
            // Refreshed after the visibility changes so that it works against the panel state just
            // set.
            UpdateObsPanel();
        }


        /// <summary>
        /// When the broadcast backend changes we have to:
        ///  (1) flip panel visibility, and
        ///  (2) explicitly rebuild the broadcast-side and monitor-side device
        ///      ComboBoxes for the newly selected backend.
        ///
        /// The rebuild is guarded by isRebuildingDeviceCombos so that the
        /// selection events raised while refilling the ComboBoxes do not
        /// start another rebuild.
        /// </summary>
        private void BroadcastBackendComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateBroadcastBackendPanelVisibility();
            if (!isLoading)
            {
                // Skipped during loading so that restoring the saved backend does not open the
                // guide.
                OpenObsGuideIfNeeded(GetSelectedBroadcastBackend());
            }

            // isLoading keeps the rebuild from running while the window is populating its
            // controls; isRebuildingDeviceCombos stops the selection events raised by the refilled
            // ComboBoxes from re-entering this block.
            if (!isLoading && !isRebuildingDeviceCombos)
            {
                isRebuildingDeviceCombos = true;
                try
                {
                    RebuildBroadcastSideDeviceCombos();
                    RebuildMonitorSideDeviceCombos();
                }
                finally
                {
                    // Reset in finally so that an exception during one rebuild does not leave
                    // every later backend change skipped.
                    isRebuildingDeviceCombos = false;
                }
            }
            // These run on every path, including loading and a nested call, so the notice and
            // Apply button always reflect the current selection.
            UpdateRestartNotice();
            UpdateApplyButtonState();
        }


        /// <summary>
        /// ASIO combo selection change. Refreshes the control-panel button
        /// and hands the change on to the output-side cross-device handling.
        /// </summary>
        private void AsioDeviceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateAsioControlPanelButton();
            // Only the output side is passed here.
            OnCrossDeviceSelectionChanged(true);
        }


        /// <summary>
        /// Show the control-panel button only when the selected device
        /// offers an in-app control panel.
        /// </summary>
        private void UpdateAsioControlPanelButton()
        {
            AsioControlPanelButton.Visibility = AudioDeviceEnumerator.HasInAppControlPanel(AudioDeviceExclusionUi.SelectedTag(AsioDeviceComboBox))
                ? Visibility.Visible
                : Visibility.Collapsed;
        }


        /// <summary>
        /// Shared handler for broadcast settings whose change should
        /// trigger the restart-notice / Apply-button update.
        /// </summary>
        private void BroadcastSettingChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateRestartNotice();
            UpdateApplyButtonState();
        }


        /// <summary>
        /// Write the current UI state into appSetting and save it.
        /// </summary>
        private void SaveRestartRelevantSettings()
        {
            // asioSetting is used as a direct reference, so the assignments below change
            // appSetting itself.
            var asioSetting = appSetting.asioSetting;
            asioSetting.audioInputMode = GetSelectedAudioInputMode();
            asioSetting.useAsio = UseAsioToggle.IsOn;
            asioSetting.asioDeviceName = AudioDeviceExclusionUi.SelectedTag(AsioDeviceComboBox);
            asioSetting.deviceSampleRate = AsioDeviceRatePolicy.IndexToChoice(DeviceSampleRateBox.SelectedIndex);
            asioSetting.playChannels = SettingsValuePolicy.IndexToChannels(PlayChannelsBox.SelectedIndex);
            asioSetting.micChannels = SettingsValuePolicy.IndexToChannels(MicChannelsBox.SelectedIndex);
            asioSetting.sendMixerChannels = SettingsValuePolicy.IndexToChannels(SendMixerChannelsBox.SelectedIndex);

            // A NumberBox reports NaN when it is empty or its text does not parse; in that case
            // the previously saved offset is kept instead of casting NaN to int.
            if (!double.IsNaN(InputChannelOffsetBox.Value))
            {
                asioSetting.inputChannelOffset = (int)InputChannelOffsetBox.Value;
            }
            if (!double.IsNaN(OutputChannelOffsetBox.Value))
            {
                asioSetting.outputChannelOffset = (int)OutputChannelOffsetBox.Value;
            }

            // ── モニター側 WASAPI（capture + render デバイス + 詳細パネル） ──
            appSetting.monitorAudioSetting.backend = GetSelectedAudioInputMode();
            // mw and bw are aliases used to shorten the writes into appSetting's monitor and
            // broadcast WASAPI sections.
            var mw = appSetting.monitorAudioSetting.wasapi;
            (mw.captureDeviceId, mw.captureDeviceName) = AudioDeviceExclusionUi.SelectedWasapiDevice(MonitorWasapiCaptureCombo);
            (mw.renderDeviceId, mw.renderDeviceName) = AudioDeviceExclusionUi.SelectedWasapiDevice(MonitorWasapiRenderCombo);
            // Empty or unparsable boxes keep the stored buffer; a typed value is clamped to the
            // driver range before it is saved.
            if (!double.IsNaN(MonitorWasapiBufferMsBox.Value))
            {
                mw.bufferMs = SettingsValuePolicy.ClampWasapiDriverBufferMs((int)MonitorWasapiBufferMsBox.Value);
            }
            mw.exclusiveMode = MonitorWasapiExclusiveToggle.IsOn;

            // ── 放送側 wasapiSetting（master toggle + 出力先 Render デバイス） ──
            // wasapiMasterMuted is a runtime safety mute, separate from the
            // user's enabled preference; its new value depends on how the
            // enabled switch changed.
            appSetting.outputSetting.wasapiMasterMuted = BroadcastOutputPolicy.MutedAfterEnableChange(
                appSetting.wasapiSetting.enabled,
                WasapiEnabledToggle.IsOn,
                appSetting.outputSetting.wasapiMasterMuted);
            // Written only after MutedAfterEnableChange has read the old enabled value; swapping
            // these lines would pass the new value as both before and after.
            appSetting.wasapiSetting.enabled = WasapiEnabledToggle.IsOn;
            var bw = appSetting.broadcastAudioSetting.wasapi;
            (bw.renderDeviceId, bw.renderDeviceName) = AudioDeviceExclusionUi.SelectedWasapiDevice(WasapiDeviceComboBox);
            // Mirror legacy compat fields so code paths not yet migrated to the
            // per-role WasapiParams still pick up the latest user choice.
            appSetting.wasapiSetting.deviceName = bw.renderDeviceName;

            // IsChecked is a nullable bool; the indeterminate state counts as manual.
            appSetting.wasapiSetting.autoBuffer = WasapiAutoBufferCheck.IsChecked ?? false;
            if (appSetting.wasapiSetting.autoBuffer)
            {
                // Auto mode: store the default buffer values instead of the
                // values in the disabled driver/app boxes.
                appSetting.ApplyWasapiAutoBufferDefaults();
            }
            else
            {
                // Manual mode: each box that holds a number is clamped to its own range, the
                // driver buffer and the app buffer using different limits.
                if (!double.IsNaN(WasapiBufferMsBox.Value))
                {
                    appSetting.wasapiSetting.bufferMs = SettingsValuePolicy.ClampWasapiDriverBufferMs((int)WasapiBufferMsBox.Value);
                }
                if (!double.IsNaN(WasapiAppBufferMsBox.Value))
                {
                    appSetting.wasapiSetting.appBufferMs = SettingsValuePolicy.ClampWasapiAppBufferMs((int)WasapiAppBufferMsBox.Value);
                }
            }

            appSetting.broadcastAudioSetting.backend = GetSelectedBroadcastBackend();
            appSetting.broadcastAudioSetting.asio.deviceName = GetSelectedBroadcastAsioDevice();

            SaveRtmpSettings();
            SaveObsSettings();
            // Save runs last, after the RTMP and OBS sections have also written their values, so
            // all changes are persisted together.
            appSetting.Save();
        }
    }
}
