/*
 * Switches the sync monitor window between a waveform view and a network view, keeps the combo box
 * and the saved UI setting in step with that choice, and shows or hides the matching sections.
 * ReadViewModeSelection loads the stored mode and selects the combo item without triggering a
 * save. User selections go through ViewModeCombo_SelectionChanged, which persists the mode and
 * calls ApplyViewMode. Most fields here are shared state for the window's waveform, gauge and
 * network drawing.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Dispatching;

namespace PribeZa {
    public sealed partial class LSSS_SyncMonitor : Window {
        /// <summary>
        /// These strings are compared ordinally against each ComboBoxItem's Tag and against the
        /// stored setting, so they must match both exactly, including case.
        /// </summary>
        private const string ViewModeWaveform = "Waveform";
        private const string ViewModeNetwork = "Network";
        private const double NetworkCanvasMinWidth = 320;
        private const double NetworkPanelMinWidth = 380;
        private const double NetworkCanvasMinHeight = 300;
        private const int NetworkEdgeFresh = 0;
        private const int NetworkEdgeStale = 1;
        private const int NetworkEdgeUnknown = 2;
        /// <summary>
        /// Starts with '*', so it can never equal an id built by PeerNodeId or MicNodeId, which
        /// start with "p" or "m".
        /// </summary>
        private const string SelfNodeId = "*self";
        /// <summary>
        /// Set while code changes ViewModeCombo.SelectedIndex, so the resulting SelectionChanged
        /// event neither saves the setting nor re-applies the view.
        /// </summary>
        private bool updatingViewModeCombo;
        private double networkPxPerMs = 0.30;
        private double networkRenderCenterX;
        private double networkRenderCenterY;
        private bool networkRenderValid;
        private NetworkNode networkDragNode;
        private bool networkSelfIsMaster;
        private double networkTargetPxPerMs = 0.30;
        private double networkTargetCenterX;
        private double networkTargetCenterY;
        private Microsoft.UI.Xaml.Shapes.Line networkScaleBarLine;
        private Microsoft.UI.Xaml.Controls.TextBlock networkScaleBarText;
        private bool lastEchoActiveShown;
        private bool lastEchoSendMutedShown;
        private bool initializingMonitorSyncMode;
        private bool lastShownMonitorLeadVisible;

        private const double DefaultWaveformWindowMs = 500.0;
        private const double WaveformCanvasWidth = 760;
        private const double WaveformCanvasHeight = 58;
        private const double GaugeWidth = 260;
        private const double GaugeHeight = 18;
        private const int GaugeStatHistoryCount = 30;
        private const int DefaultWaveformUpdateHz = 30;
        private const int MaxWaveformSnapshotSamples = 2048;
        private const int NormalWaveformSnapshotSamples = 1920;
        private const double MaxQueueViewMs = 400.0;
        private const double QueueViewFraction = 0.30;
        private const string SyncRefModeSelfMic = "SelfMic";
        private const string SyncRefModeSelfBgm = "SelfBgm";
        private const string SyncRefModePeer = "Peer";

        private DispatcherTimer? updateTimer;
        private long tickCount;
        private string? waveformReferenceId;
        private bool updatingWaveformReferenceCombo;
        private bool updatingPeerCorrectionTable;
        private bool measurementActive;
        private DateTime measurementStartedAt;
        private string measurementReferenceId = "";
        private volatile bool waveformCaptureActive;
        private bool isWindowMinimized;
        private volatile bool isClosed;
        private bool waveformBuildWorkerActive;
        private WaveformBuildRequest? latestWaveformBuildRequest;
        private WaveformFrame? pendingWaveformFrame;
        private System.Runtime.GCLatencyMode? previousGcLatencyMode;
        private bool asioLanesNative;
        private bool wasapiLanesNative;

        private string syncMonitorViewMode = ViewModeWaveform;

        private bool IsNetworkViewMode => syncMonitorViewMode == ViewModeNetwork;

        private static string PeerNodeId(string userName) => "p:" + userName;
        /// <summary>
        /// Takes a node id, not a user name: for peer "x", MicNodeId(PeerNodeId("x")) gives
        /// "m:p:x".
        /// </summary>
        private static string MicNodeId(string ownerNodeId) => "m:" + ownerNodeId;

        private void ReadViewModeSelection() {
            // Any stored value other than exactly "Network", including null or a different case,
            // falls back to Waveform.
            syncMonitorViewMode = string.Equals(AppSetting.Instance.uiSetting.syncMonitorViewMode, ViewModeNetwork, StringComparison.Ordinal)
                ? ViewModeNetwork
                : ViewModeWaveform;

            updatingViewModeCombo = true;
            try {
                // The return on a match still runs the finally block, so the guard flag is always
                // cleared.
                for (int i = 0; i < ViewModeCombo.Items.Count; i++) {
                    if (ViewModeCombo.Items[i] is not ComboBoxItem item) continue;
                    string tag = item.Tag?.ToString() ?? "";
                    if (string.Equals(tag, syncMonitorViewMode, StringComparison.Ordinal)) {
                        ViewModeCombo.SelectedIndex = i;
                        return;
                    }
                }
                // When no item's Tag matches, the first item is selected while the field keeps the
                // mode read above.
                ViewModeCombo.SelectedIndex = 0;
            }
            finally {
                updatingViewModeCombo = false;
            }
        }

        private void ViewModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Ignores selections made by ReadViewModeSelection.
            if (updatingViewModeCombo) return;

            string next;
            // A null selection, an untagged item or any other tag all count as Waveform.
            if (ViewModeCombo.SelectedItem is ComboBoxItem item &&
                string.Equals(item.Tag?.ToString(), ViewModeNetwork, StringComparison.Ordinal)) {
                next = ViewModeNetwork;
            }
            else {
                next = ViewModeWaveform;
            }

            // Re-selecting the current mode neither writes settings nor redoes the layout.
            if (next == syncMonitorViewMode) return;
            syncMonitorViewMode = next;
            AppSetting.Instance.uiSetting.syncMonitorViewMode = next;
            // If Save throws, the new mode is still held in memory and the view is applied anyway.
            try {
                AppSetting.Instance.Save();
            }
            catch (Exception) {
                // persisting is best effort; continue to apply the view
            }
            ApplyViewMode();
        }

        private void ApplyViewMode() {
            bool network = IsNetworkViewMode;
            // The waveform layout needs 940 px of width, against 380 px for the network view.
            RootPanel.MinWidth = network ? NetworkPanelMinWidth : 940;
            NetworkViewHeader.Visibility = network ? Visibility.Visible : Visibility.Collapsed;
            NetworkViewBorder.Visibility = network ? Visibility.Visible : Visibility.Collapsed;
            WaveformSectionHeader.Visibility = network ? Visibility.Collapsed : Visibility.Visible;
            WaveformSectionBorder.Visibility = network ? Visibility.Collapsed : Visibility.Visible;
            // Runs after the visibility switch, when syncMonitorViewMode already holds the new
            // mode.
            UpdateWaveformCaptureState();
            if (network && !isClosed) {
                // populate the freshly shown view immediately rather than waiting for
                // the next timer tick
                UpdateNetworkView(SessionManager.Instance, SessionManager.Instance.Client, AppSetting.Instance);
                // Canvas sizing is queued to the UI dispatcher instead of running inline, so it
                // happens after this method returns.
                DispatcherQueue.TryEnqueue(UpdateNetworkCanvasSize);
            }
        }
    }
}
