/*
 * Fills the SYNC purpose guide panel: the list of peers, the current reference, the status text,
 * the lane states and a description of the recording source. A preview of the chosen action is
 * then recomputed. Expanding the panel or clicking refresh rebuilds everything, and changing the
 * selection or the monitor toggle updates only the preview.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Linq;

namespace PribeZa;

public sealed partial class LSSS_Room : Page
{
    private void SyncPurpose_Expanding(Expander sender, ExpanderExpandingEventArgs e) => RefreshSyncPurpose();

    private void SyncPurposeRefresh_Click(object sender, RoutedEventArgs e) => RefreshSyncPurpose();

    private void SyncPurposeChanged(object sender, SelectionChangedEventArgs e) => UpdateSyncPurposePreview();

    private void SyncPurposeMonitorChanged(object sender, RoutedEventArgs e) => UpdateSyncPurposePreview();

    private void RefreshSyncPurpose()
    {
        if (SyncPurposePeer == null) return;
        string? selected = SyncPurposePeer.SelectedItem as string;
        // The flag blocks UpdateSyncPurposePreview while the item list is replaced and the
        // previous selection is set back.
        loadingSyncGuide = true;
        SyncPurposePeer.ItemsSource = Members.Where(m => !m.IsSelf).Select(m => m.Name).ToArray();
        SyncPurposePeer.SelectedItem = selected;
        loadingSyncGuide = false;
        AppSetting.SessionSetting settings = appSetting.sessionSetting;
        // Resolves from a fresh connection snapshot rather than the cached fields, so the panel
        // reflects the moment of the refresh.
        SyncReference reference = ResolveSyncReference(client.GetConnectionSnapshot(), settings);
        string referenceText = reference.Kind switch
        {
            SyncReferenceKind.SelfBgm => "自分のBGM",
            SyncReferenceKind.SelfMic => "自分のマイク",
            SyncReferenceKind.Peer => reference.PeerName ?? "相手",
            _ => "まだ有効な基準がありません"
        };
        // Each lane shows ON only when the feature is also enabled.
        SyncPurposeCurrent.Text = "確認時刻: " + DateTime.Now.ToString("HH:mm:ss")
            + "\n現在の基準: " + referenceText + "\n"
            + SyncPurposeGuide.Status(settings.syncFeatureEnabled,
                reference.Kind != SyncReferenceKind.None, AudioEngine.Instance.IsBroadcastRunning)
            + "\n現在の適用設定: 配信 "
            + (settings.syncFeatureEnabled && settings.wasapiSyncDelay ? "ON" : "OFF")
            + " / モニター "
            + (settings.syncFeatureEnabled && settings.asioSyncDelay ? "ON" : "OFF");
        // With no active recording role, null is passed. Otherwise the value says whether that
        // role is Broadcast.
        AudioRoleId? roleId = SessionManager.ActiveRecordingRole;
        SyncPurposeRecording.Text = RecordingSourcePolicy.Describe(
            appSetting.recordingSetting.source,
            AudioEngine.Instance.IsBroadcastRunning,
            roleId == null ? null : roleId == AudioRoleId.Broadcast,
            settings.syncFeatureEnabled,
            settings.asioSyncDelay,
            settings.wasapiSyncDelay);
        // Called after loadingSyncGuide is reset, so the preview is not suppressed.
        UpdateSyncPurposePreview();
    }

    private void UpdateSyncPurposePreview()
    {
        // Returns while loading or before any of the controls exist.
        if (loadingSyncGuide || SyncPurposePreview == null || SyncPurposePeer == null || SyncPurposeChoice == null) return;
        // Index 1 is the "myself" choice. It disables the peer list, but the selected peer is
        // still passed.
        bool myselfChoice = SyncPurposeChoice.SelectedIndex == 1;
        SyncPurposePeer.IsEnabled = !myselfChoice;
        SyncPurposePreview.Text = SyncPurposeGuide.Preview(
            myselfChoice, SyncPurposePeer.SelectedItem as string, SyncPurposeMonitor.IsChecked == true);
    }
}
