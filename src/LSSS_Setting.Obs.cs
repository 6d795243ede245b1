/*
 * Ties the OBS direct-send receiver name box to the settings. LoadObsSettings fills the box and
 * records a normalized snapshot, ObsPendingChanged compares the normalized box text with that
 * snapshot, and SaveObsSettings writes the value back and sets rtmpChangedOnLastSave when the
 * stored value changes. Each text edit updates the pending mark and shows either a validation
 * warning or the install and plugin state. UpdateObsPanel runs a one-second timer that refreshes
 * the live status while the panel is visible.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using WinRT.Interop;

namespace PribeZa;

public sealed partial class LSSS_Setting
{
    // OBS 直送の受け口名。
    private void LoadObsSettings()
    {
        var raw = ObsDirectPolicy.NormalizeChannel(appSetting.broadcastAudioSetting.Obs.channel);
        // The normalized default "SyncueSong" is shown as an empty box, so an empty box and the
        // default mean the same value.
        ObsChannelBox.Text = raw == "SyncueSong" ? "" : raw;
        // The snapshot is stored normalized so comparisons with UiObsChannel don't flag
        // differences that normalization removes.
        snapObsChannel = raw;
    }

    /// <summary>UI の受け口名。空や不正な値は保存時と同じく SyncueSong 扱い。</summary>
    private string UiObsChannel() =>
        ObsDirectPolicy.NormalizeChannel(ObsChannelBox.Text);

    private bool ObsPendingChanged() => UiObsChannel() != snapObsChannel;

    private void SaveObsSettings()
    {
        var obs = appSetting.broadcastAudioSetting.Obs;
        var prev = ObsDirectPolicy.NormalizeChannel(obs.channel);
        obs.channel = UiObsChannel();
        // Both sides are normalized, so a stored value that differs only in form is not counted as
        // a change.
        if (prev != obs.channel) rtmpChangedOnLastSave = true;
    }

    private void SnapshotObsSettings()
    {
        snapObsChannel = ObsDirectPolicy.NormalizeChannel(appSetting.broadcastAudioSetting.Obs.channel);
    }

    private void ObsChannelBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Setting Text from code also raises TextChanged, so edits made during loading are
        // ignored.
        if (isLoading) return;
        var raw = ObsChannelBox.Text.Trim();
        Mark(ObsChannelBox, ObsPendingChanged());
        // The warning appears only for non-empty invalid text, because empty text means the
        // default.
        ObsSetupStatusText.Text = raw.Length > 0 && !ObsDirectPolicy.IsValidChannel(raw)
            ? "受け口の名前に使えない文字があります。英数字と _ - だけにしてください (このままでは SyncueSong に戻します)"
            : ObsSetupText();
        UpdateRestartNotice();
        UpdateApplyButtonState();
    }

    private static string ObsSetupText()
    {
        // Searches for the install on every call, which happens on each text change and each panel
        // update.
        var install = ObsStudioLocator.FindObs();
        return ObsDirectPolicy.ObsLine(install.Found, install.Version, install.Running)
            + " / " + ObsDirectPolicy.PluginLine(ObsStudioLocator.PluginState());
    }

    private void ObsGuideButton_Click(object sender, RoutedEventArgs e)
    {
        ObsSetupWizardWindow.Open();
    }

    /// <summary>OBS 直送に切り替えた時、ガイドが済んでいないかプラグインが最新でなければガイドを開く。</summary>
    private void OpenObsGuideIfNeeded(string backend)
    {
        // Only the "OBS" backend can open the guide.
        if (backend != "OBS") return;
        var healthy = appSetting.broadcastAudioSetting.Obs.guideCompleted
                      && ObsStudioLocator.PluginState() == ObsDirectPolicy.PluginState.Current;
        if (!healthy) ObsSetupWizardWindow.Open();
    }

    private void UpdateObsPanel()
    {
        if (BroadcastObsPanel.Visibility != Visibility.Visible)
        {
            obsStatusTimer?.Stop();
            return;
        }
        ObsSetupStatusText.Text = ObsSetupText();
        UpdateObsStatusLine();

        // The timer is created once and reused. Start is called on every visible update.
        if (obsStatusTimer == null)
        {
            obsStatusTimer = DispatcherQueue.CreateTimer();
            obsStatusTimer.Interval = TimeSpan.FromSeconds(1);
            // 1 秒ごとに状態を引き直す。
            obsStatusTimer.Tick += (_, _) =>
            {
                // Stops polling once the panel is hidden or detached from the visual tree
                // (XamlRoot is null).
                if (BroadcastObsPanel.Visibility != Visibility.Visible || BroadcastObsPanel.XamlRoot == null)
                {
                    obsStatusTimer?.Stop();
                    return;
                }
                UpdateObsStatusLine();
            };
        }
        obsStatusTimer.Start();
    }

    private void UpdateObsStatusLine()
    {
        var status = AudioEngine.Instance.GetObsStatus();
        // When direct send is not selected, shows a hint until the user applies the change.
        ObsStatusText.Text = status.Selected
            ? ObsDirectPolicy.StatusLine(status.Running, status.Receiving, status.ReaderSeen,
                status.ReaderLatencyMs, status.ReaderDropFrames, appSetting.asioSetting.sampleRate)
            : "「適用」すると、ルームにいる間 OBS へ送ります";
    }
}
