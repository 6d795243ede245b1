/*
 * Presents audio-role problems and ways to recover from them. A notice dialog for the monitor or
 * broadcast role separates readable reasons from exception lines and offers a restart or the
 * settings window. A capture-short dialog asks whether to switch the monitor to the managed path,
 * and when it cannot be shown, a retry backoff is recorded. RTMP reminders prompt the user to
 * start sending. captureShortDialogShowing is set before the capture dialog task starts and
 * cleared in its finally, so only one such dialog is in flight, and the enter-reminder flag stays
 * set until ResetRtmpReminders clears it.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

public sealed partial class LSSS_Room
{
    /// <summary>
    /// モニター音声・配信音声の通知ダイアログの本体。
    /// isFault のときは「再起動を試す」を出す。原因を本文に置き、
    /// 機械向けの行は折りたたみに。
    /// </summary>
    private async System.Threading.Tasks.Task ShowRoleNoticeDialogCoreAsync(
        string title, string message, AudioRoleId role, bool isFault)
    {
        var parts = SplitRoleErrorMessage(message);
        string reasonText = parts.Reason;
        string technicalText = parts.Technical;

        var panel = new StackPanel { Spacing = 10, MaxWidth = 480 };
        // An empty reason falls back to a fixed sentence so the dialog body is never blank.
        panel.Children.Add(new TextBlock
        {
            Text = reasonText.Length > 0 ? reasonText : "原因ははっきりしません。",
            TextWrapping = TextWrapping.Wrap,
        });
        if (isFault)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "「再起動を試す」で音声をもう一度始めます。\n" +
                       "直らないときは「設定を開く」で機器を選び直してください。",
                TextWrapping = TextWrapping.Wrap,
            });
        }

        // Technical lines go into an Expander with selectable text so they can be copied; with
        // none, no Expander is added.
        if (technicalText.Length > 0)
        {
            var bodyText = new TextBlock
            {
                Text = technicalText,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                Style = Application.Current.Resources.TryGetValue("CaptionTextBlockStyle", out var captionStyle)
                    ? captionStyle as Style : null,
            };
            panel.Children.Add(new Expander
            {
                Header = "詳しい情報 (サポートへ伝えるとき用)",
                Content = bodyText,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            });
        }

        // The ScrollViewer caps the height at 420 so long messages scroll. When isFault is false
        // the primary text is empty, which hides that button, and Close becomes the default.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new ScrollViewer { Content = panel, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = isFault ? "再起動を試す" : "",
            SecondaryButtonText = "設定を開く",
            CloseButtonText = "閉じる",
            DefaultButton = isFault ? ContentDialogButton.Primary : ContentDialogButton.Close,
            XamlRoot = XamlRoot,
        };

        var result = await DialogHost.ShowAsync(dialog);
        // Primary restarts the role; Secondary opens the Monitor settings tab for the monitor role
        // and the Broadcast tab for any other role.
        if (result == ContentDialogResult.Primary)
            await RestartRoleFromNoticeAsync(role);
        else if (result == ContentDialogResult.Secondary)
            OpenSettingWindow(role == AudioRoleId.Monitor ? SettingTab.Monitor : SettingTab.Broadcast);
    }

    /// <summary>
    /// マイクの音が途切れているとき、互換経路への切り替えを確認するダイアログを出す。
    /// </summary>
    private void ShowCaptureShortDialogIfPending()
    {
        if (captureShortDialogShowing) return;
        // On a test instance the dialog is skipped unless the environment variable is exactly "1".
        if (StartupOptions.IsTestInstance
            && Environment.GetEnvironmentVariable("CALLETRO_TEST_CAPTURE_SHORT_DIALOG") != "1")
            return;
        string? why = AudioEngine.Instance.MonitorCaptureShortPendingReason;
        // Without a pending reason there is nothing to ask, and without a XamlRoot the dialog has
        // nowhere to show.
        if (why == null || XamlRoot == null) return;

        // 表示できなかったあとは captureShortRetry の休止時間を待つ。
        if (!captureShortRetry.CanTry(Environment.TickCount64)) return;

        // Set before launching so repeat calls return at the first check until the task's finally
        // clears it.
        captureShortDialogShowing = true;
        TaskExtensions.Forget(ShowCaptureShortDialogAsync(why), "LSSS_Room.ShowCaptureShortDialog");
    }

    private async System.Threading.Tasks.Task ShowCaptureShortDialogAsync(string why)
    {
        try
        {
            var engine = AudioEngine.Instance;
            // The warning about recording stopping is appended only while recording.
            string atRisk = PlaybackRecorder.Instance.IsRecording
                ? "\n\n切り替えると録音は止まります。"
                : "";

            var panel = new ContentDialog
            {
                Title = "マイクの音が途切れています",
                Content = new TextBlock
                {
                    Text = why +
                        "\n\n互換経路 (C#) に切り替えると直ることがありますが、" +
                        "\nほかの音が途切れやすくなり、遅延も増えます。" +
                        "\n切り替えなければ、今のまま続けます。" + atRisk,
                    TextWrapping = TextWrapping.Wrap,
                MaxWidth = 480,
                },
                PrimaryButtonText = "切り替える",
                CloseButtonText = "このまま",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot,
            };

            var pending = DialogHost.Show(panel);
            var result = await pending.Result;
            // If the dialog was not actually shown, the backoff is recorded and neither engine
            // method is called. The logged delay is in whole seconds, so 4500 ms is logged as 4s.
            if (pending.Outcome != DialogHost.ShowOutcome.Shown)
            {
                // 出せなかったことを記録し、次に試すまでの間隔を得る。
                long delayMs = captureShortRetry.NoteNotShown(Environment.TickCount64);
                AppLog.Info("Room",
                    $"capture short dialog not shown ({pending.Outcome}" +
                    (pending.Failure != null ? ": " + pending.Failure : "") +
                    $"); retry in {delayMs / 1000}s (failures={captureShortRetry.Failures})");
                return;
            }

            // Recorded as shown before acting on the answer.
            captureShortRetry.NoteShown();

            // Only Primary switches to the managed path; Close or any other result keeps the
            // native one.
            if (result == ContentDialogResult.Primary)
                engine.SwitchMonitorToManagedForCaptureShort();
            else
                engine.KeepMonitorNativeForCaptureShort();
        }
        catch (Exception ex)
        {
            // An exception counts as not shown, so the same backoff applies.
            captureShortRetry.NoteNotShown(Environment.TickCount64);
            AppLog.Warn("Room", "capture short dialog failed", ex);
        }
        finally
        {
            captureShortDialogShowing = false;
        }
    }

    /// <summary>
    /// 例外の行（`型名: 本文`）を詳細へ、それ以外の行を原因へ分ける。
    /// </summary>
    private static (string Reason, string Technical) SplitRoleErrorMessage(string message)
    {
        var reason = new List<string>();
        var technical = new List<string>();
        // A null message is treated as empty, and CRLF is normalized so that splitting on '\n'
        // leaves no stray '\r'.
        string[] lines = (message ?? "").Replace("\r\n", "\n").Split('\n');
        foreach (string raw in lines)
        {
            string line = raw.TrimEnd();
            if (ExceptionLinePattern.IsMatch(line)) technical.Add(line);
            else reason.Add(line);
        }
        // Example: "Device busy\nIOException: access denied" gives reason "Device busy" and
        // technical "IOException: access denied" when the pattern matches that line; Trim drops
        // blank edge lines, and a null message gives two empty strings.
        return (string.Join("\n", reason).Trim(), string.Join("\n", technical).Trim());
    }

    /// <summary>
    /// 通知ダイアログから音声を再起動する。再起動できないときは理由を出す。
    /// </summary>
    private async System.Threading.Tasks.Task RestartRoleFromNoticeAsync(AudioRoleId role)
    {
        var engine = AudioEngine.Instance;
        // If the engine refuses, its reason is shown (empty when null) and nothing is stopped.
        if (!engine.CanRestartRoles(out string? why))
        {
            await ShowRoleRestartResultAsync("再起動できません", why ?? "");
            return;
        }
        try
        {
            // The monitor is restarted only for the monitor role and before the broadcast; the
            // broadcast is stopped for either role and started again only while it is enabled in
            // settings.
            if (role == AudioRoleId.Monitor)
            {
                engine.StopMonitor();
                StartAsio();
            }
            engine.StopBroadcast();
            if (appSetting.wasapiSetting.enabled)
                engine.StartBroadcast(true);
        }
        catch (Exception ex)
        {
            // 再起動できないうちに黙ると、直ったように見えないまま正常のログが並ぶ
            AppLog.Warn("Room", "role restart from notice failed", ex);
            // The exception message is appended so the user sees why the restart failed.
            await ShowRoleRestartResultAsync(
                "再起動できませんでした",
                "「設定を開く」から機器を選び直してください。\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// 通知操作からの再起動結果を出す。
    /// </summary>
    private async System.Threading.Tasks.Task ShowRoleRestartResultAsync(string title, string message)
    {
        // Failures of the result dialog are only logged, so the awaiting caller is not
        // interrupted.
        try
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                CloseButtonText = "閉じる",
                XamlRoot = XamlRoot,
            };
            await DialogHost.ShowAsync(dialog);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Room", "role restart result dialog failed", ex);
        }
    }

    /// <summary>
    /// True only when broadcast is enabled in settings and the engine's broadcast backend is RTMP.
    /// </summary>
    private bool IsBroadcastRtmp
        => appSetting.wasapiSetting.enabled
        && AudioEngine.Instance.BroadcastBackendKind == AudioBackendKind.Rtmp;

    /// <summary>
    /// 送信リマインドをもう一度出せる状態に戻す。
    /// </summary>
    private void ResetRtmpReminders()
    {
        rtmpEnterReminderShown = false;
        rtmpBgmReminderShown = false;
        // Takes the current BGM playing state as the new baseline.
        lastBgmPlayingForRtmp = BgmPlayer.IsAnyPlaying;
    }

    /// <summary>
    /// 入室から少し待って、まだ送信していなければ1回だけ案内する。
    /// </summary>
    private void ShowRtmpEnterReminderSoon()
    {
        if (rtmpEnterReminderShown) return;
        // A one-shot three-second timer that also stops itself in its tick.
        var timer = base.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(3);
        timer.IsRepeating = false;
        timer.Tick += (t, _) =>
        {
            t.Stop();
            // The flag is checked again at the tick because a reminder may have been shown during
            // the wait; it is set only when a reminder was actually shown, so a suppressed one
            // leaves later calls free to try.
            if (!rtmpEnterReminderShown
                && ShowRtmpNotSendingReminder(bgm: false))
                rtmpEnterReminderShown = true;
        };
        timer.Start();
    }

    /// <summary>
    /// RTMPサーバーへまだ送っていないときの案内（リマインド方式）。
    /// </summary>
    private bool ShowRtmpNotSendingReminder(bool bgm)
    {
        // Returns false with no toast once room teardown has begun, when the broadcast is not
        // RTMP, or after publishing was requested.
        if (roomTeardownStarted || !IsBroadcastRtmp || AudioEngine.Instance.RtmpPublishRequested)
            return false;
        string service = RtmpDestinationPolicy.ServiceLabel(
            appSetting.broadcastAudioSetting.Rtmp.service);
        // The bgm flag picks the wording, and the toast's action starts publishing without
        // awaiting it.
        Toast.ShowWithAction(bgm
                ? "BGM はまだ " + service + " に流れていません"
                : service + " へはまだ送っていません",
            "送信を始める", () => TaskExtensions.Forget(StartRtmpPublishFromUiAsync(), "LSSS_Room.RtmpReminder"),
            ToastLevel.Info, App.MainWindow, 12000);
        return true;
    }
}
