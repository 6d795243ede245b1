/*
 * Shows whether OBS and the bundled plug-in are in place, installs the plug-in by starting this
 * program again elevated, can add the audio source to the current OBS scene, and marks the guide
 * as done. Open creates or reuses the one window in the static field and refreshes its status
 * lines; closing clears the field. Installing waits for the elevated process, turns its exit code
 * into a message, then refreshes.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>
/// The OBS direct-send guide: shows whether OBS and the bundled plug-in are in place, installs the
/// plug-in through an elevated copy of this program (<c>--install-obs-plugin</c>), and records the
/// guide as done. One window at a time.
/// </summary>
internal sealed class ObsSetupWizardWindow : Window
{
    /// <summary>
    /// Cleared by the Closed handler, so Open never reuses a window that has been closed.
    /// </summary>
    private static ObsSetupWizardWindow? current;

    private readonly TextBlock obsText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock pluginText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock messageText = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button installButton = new() { Content = "プラグインを入れる (管理者の許可が要ります)" };

    public static void Open()
    {
        current ??= new ObsSetupWizardWindow();
        // Refreshed on every Open, so the lines show installs made since the window was last
        // shown.
        current.Refresh();
        current.Activate();
    }

    private ObsSetupWizardWindow()
    {
        Title = "OBS 直送のセットアップ";
        var done = new Button { Content = "完了", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        installButton.Click += async (_, _) => await InstallPluginAsync();
        var addSource = new Button { Content = "OBS のシーンに音声ソースを加える (OBS の WebSocket を使います)" };
        // Whatever text ObsSourceSetup returns, success or failure, goes to the message line.
        addSource.Click += async (_, _) => messageText.Text = await ObsSourceSetup.AddToCurrentSceneAsync(
            AppSetting.Instance.broadcastAudioSetting.Obs.channel);
        done.Click += (_, _) =>
        {
            // The flag is saved before the window closes.
            AppSetting.Instance.broadcastAudioSetting.Obs.guideCompleted = true;
            AppSetting.Instance.Save();
            Close();
        };
        var panel = new StackPanel { Spacing = 12, Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = "OBS に音声を直接送るには、OBS 28 以降と、このアプリに同梱の OBS プラグインが必要です。",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(obsText);
        panel.Children.Add(pluginText);
        panel.Children.Add(installButton);
        panel.Children.Add(addSource);
        panel.Children.Add(messageText);
        panel.Children.Add(done);
        Content = new ScrollViewer { Content = panel };
        AppTheme.Attach(this);
        AppWindow.Resize(new Windows.Graphics.SizeInt32(560, 420));
        Closed += (_, _) => current = null;
    }

    private void Refresh()
    {
        var install = ObsStudioLocator.FindObs();
        obsText.Text = ObsDirectPolicy.ObsLine(install.Found, install.Version, install.Running);
        var state = ObsStudioLocator.PluginState();
        pluginText.Text = ObsDirectPolicy.PluginLine(state);
        // Left enabled for Outdated, NotInstalled and BundleMissing; only Current disables it.
        installButton.IsEnabled = state != ObsDirectPolicy.PluginState.Current;
    }

    private async Task InstallPluginAsync()
    {
        var exe = Environment.ProcessPath;
        // With no known path nothing starts, and the button keeps its state.
        if (string.IsNullOrEmpty(exe)) return;
        installButton.IsEnabled = false;
        messageText.Text = "管理者の許可を求めています…";
        try
        {
            // Shell execute with the "runas" verb asks for elevation; the child runs
            // RunElevatedInstall and exits with its code.
            using var process = Process.Start(new ProcessStartInfo(exe, StartupOptions.InstallObsPluginSwitch)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            if (process is null) { messageText.Text = "インストールを始められませんでした。"; return; }
            await process.WaitForExitAsync();
            // Any code other than ExitOk or ExitBundleMissing, such as ExitFailed (1), is shown
            // with its number.
            messageText.Text = process.ExitCode switch
            {
                ObsPluginInstaller.ExitOk => "プラグインを入れました。OBS を起動し直してください。",
                ObsPluginInstaller.ExitBundleMissing => "このインストールには OBS プラグインが同梱されていません。",
                _ => $"入れられませんでした (終了コード {process.ExitCode})。",
            };
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Declining the elevation prompt surfaces as this exception.
            messageText.Text = "管理者の許可が得られなかったため、入れませんでした。";
        }
        finally
        {
            // Runs after success and failure alike, turning the button back on unless the plug-in
            // is now Current.
            Refresh();
        }
    }
}
