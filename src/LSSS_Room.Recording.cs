/*
 * Drives the room's recording controls. The record toggle starts or stops recording and reports
 * save problems. The overflow menu plays, renames or reveals the latest recording and picks the
 * recording source. Refresh methods repaint the button, the source label, the conversion status
 * and the window title from recorder and settings state. Handlers that change settings save them
 * and then call UpdateRecordInfoUi, which ends by refreshing the conversion status. lastRecording
 * is filled when the overflow menu opens and is read by the play, rename and reveal items, while
 * UpdateRecordButtonUi caches the last state and second so repeated calls only touch the UI when
 * something changed.
 */
using System;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

public sealed partial class LSSS_Room
{
    // ---------- 録音ボタン ----------

    private void HideReconnectBanner()
    {
        // The flag and the timer are reset on every call; only the InfoBar writes below are
        // skipped when it is already closed and collapsed.
        reconnectBannerShowing = false;
        reconnectLeaveRevealTimer?.Stop();
        if (!ReconnectInfoBar.IsOpen && ReconnectInfoBar.Visibility == Visibility.Collapsed) return;
        ReconnectInfoBar.IsOpen = false;
        ReconnectInfoBar.Visibility = Visibility.Collapsed;
    }

    private void ReconnectLeaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled before leaving so a second click while the leave is in progress cannot request
        // it again.
        ReconnectLeaveButton.IsEnabled = false;
        AppLog.Info("Room", "leave requested from reconnect banner");
        LeaveAndNavigateToLogin(false, "reconnect_banner", null);
    }

    private async void RecordButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks raised while the UI is being set up programmatically.
        if (isInitializingUi) return;

        if (PlaybackRecorder.Instance.IsRecording)
        {
            RecordingController.Stop();

            var recorder = PlaybackRecorder.Instance;
            // After stopping, a save error or any dropped native frames triggers a report; when
            // both are present the error text wins, otherwise the dropped count is reported as
            // samples filled with silence.
            if (recorder.LastError != null || recorder.NativeDroppedFrames > 0)
            {
                var dialog = new ContentDialog
                {
                    Title = "録音の保存結果",
                    Content = recorder.LastError != null
                        ? $"保存中にエラーが発生しました。\n{recorder.LastError}\n{recorder.CurrentFilePath}"
                        : $"保存が追いつかなかった区間を無音で補完しました。\n欠落: {recorder.NativeDroppedFrames} サンプル\n{recorder.CurrentFilePath}",
                    CloseButtonText = "閉じる",
                    XamlRoot = XamlRoot,
                };
                await DialogHost.ShowAsync(dialog);
            }
        }
        else
        {
            var started = RecordingController.Start();
            // A failed start with no error text shows nothing; with text, the dialog offers to
            // open the recording tab of the settings window.
            if (!started && RecordingController.LastStartError != null)
            {
                // Failures while showing the dialog are swallowed so the UI refresh below still
                // runs.
                try
                {
                    var dialog = new ContentDialog
                    {
                        Title = "録音を開始できません",
                        Content = RecordingController.LastStartError,
                        PrimaryButtonText = "録音の設定を開く",
                        CloseButtonText = "閉じる",
                        DefaultButton = ContentDialogButton.Primary,
                        XamlRoot = XamlRoot,
                    };
                    var result = await DialogHost.ShowAsync(dialog);
                    if (result == ContentDialogResult.Primary)
                        OpenSettingWindow(SettingTab.Recording);
                }
                catch (Exception)
                {
                }
            }
        }

        // Runs after either branch, so the toggle's checked state, the labels and the storage
        // warning are brought back in line with the recorder even when start failed after the
        // click had already flipped the toggle.
        UpdateRecordButtonUi();
        UpdateRecordInfoUi();
        RefreshStorageWarningNow();
    }

    // ---------- 録音オーバーフロー（ソース・ファイル名） ----------

    private void MultiTrackMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (isInitializingUi) return;
        // The menu item's checked state is stored as the multitrack setting and saved at once.
        appSetting.recordingSetting.multiTrack = MultiTrackMenuItem.IsChecked;
        appSetting.Save();
        UpdateRecordInfoUi();
    }

    private void RecordOverflowFlyout_Opening(object sender, object e)
    {
        // 開いた時点で直前の録音を探し、変換中は名前変更を無効にする
        lastRecording = RecordingLocator.FindLatest();
        // A null result leaves both items disabled; play and rename then return early, and reveal
        // falls back to opening the folder.
        bool exists = lastRecording != null;
        PlayLastRecordingMenuItem.IsEnabled = exists;
        RenameLastRecordingMenuItem.IsEnabled = exists
            && RecordingEncoder.Instance.PendingCount == 0;
    }

    private void PlayLastRecordingMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Uses the entry cached when the menu last opened, not a fresh lookup.
        if (lastRecording == null) return;
        var player = EnsurePlayerWindow();
        player.OpenAndPlayFile(lastRecording.FilePath);
        player.Activate();
    }

    private async void RenameLastRecordingMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Copied into a local so the dialog keeps working on the same entry even if lastRecording
        // is reassigned while this method awaits.
        var entry = lastRecording;
        if (entry == null) return;

        var nameInput = new TextBox
        {
            Text = entry.EditableName,
            AcceptsReturn = false,
        };
        var nameError = new TextBlock
        {
            Foreground = ThemeBrushes.Danger,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        var panel = new StackPanel { Spacing = 8 };
        // Multitrack entries are renamed as their session folder, others as a file whose extension
        // is kept; the caption and the title say which.
        var caption = new TextBlock
        {
            Text = entry.IsMultiTrack
                ? "マルチトラック録音なので、セッションフォルダの名前を変更します。"
                : "拡張子は変わりません。",
            TextWrapping = TextWrapping.Wrap,
        };
        // The caption style is applied only if the app resources hold it as a Style; otherwise the
        // default TextBlock look stays.
        if (Application.Current.Resources.TryGetValue("CaptionTextBlockStyle", out var style)
            && style is Style captionStyle)
            caption.Style = captionStyle;
        panel.Children.Add(caption);
        panel.Children.Add(nameInput);
        panel.Children.Add(nameError);

        var dialog = new ContentDialog
        {
            Title = entry.IsMultiTrack ? "録音したフォルダ名を変更" : "録音したファイル名を変更",
            Content = panel,
            PrimaryButtonText = "変更",
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };

        // Focus and selection wait for Loaded because the box is not in the visual tree until the
        // dialog shows; selecting all lets typing replace the old name.
        nameInput.Loaded += (_, _) =>
        {
            nameInput.Focus(FocusState.Programmatic);
            nameInput.SelectAll();
        };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // ValidateName returns null for an acceptable trimmed name; any message is shown under
            // the box, and args.Cancel keeps the dialog open so the user can correct it.
            string? validation = RecordingLocator.ValidateName(entry, nameInput.Text?.Trim() ?? "");
            if (validation == null) return;
            nameError.Text = validation;
            nameError.Visibility = Visibility.Visible;
            args.Cancel = true;
        };

        var result = await DialogHost.ShowAsync(dialog);
        if (result != ContentDialogResult.Primary) return;

        string name = nameInput.Text?.Trim() ?? "";
        // A name equal to the current one after trimming, e.g. "take1 " against "take1", skips the
        // rename.
        if (name == entry.EditableName) return;

        try
        {
            // On success the cached entry is replaced with the one Rename returns, so later play
            // and reveal use the new path.
            lastRecording = RecordingLocator.Rename(entry, name);
        }
        catch (Exception ex)
        {
            // 再生中などで開かれている。直前の録音は保存済み
            var errorDialog = new ContentDialog
            {
                Title = "名前を変更できませんでした",
                Content = "ファイルが他のアプリで開かれている可能性があります。\n\n" + ex.Message,
                CloseButtonText = "閉じる",
                XamlRoot = XamlRoot,
            };
            await DialogHost.ShowAsync(errorDialog);
        }
    }

    private void OpenRecordingFolderMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Any failure is swallowed, so the item does nothing visible on error.
        try
        {
            // With a known latest recording its file is revealed; otherwise the configured folder
            // is resolved, created if absent, and opened through the shell.
            if (lastRecording != null)
            {
                RecordingLocator.RevealInExplorer(lastRecording.FilePath);
                return;
            }
            string folder = RecordingFileNameBuilder.ResolveFolder(appSetting.recordingSetting.folderPath);
            System.IO.Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }
        catch (Exception)
        {
        }
    }

    // ラジオ: クリックで外れたら付け直し、選択は変えない

    private void RecordSourceAutoMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (isInitializingUi) return;
        // Clicking an already checked radio item unchecks it; it is re-checked and the handler
        // returns without saving, so the source selection never becomes empty.
        if (!RecordSourceAutoMenuItem.IsChecked) { RecordSourceAutoMenuItem.IsChecked = true; return; }
        appSetting.recordingSetting.source = "Auto";
        appSetting.Save();
        UpdateRecordInfoUi();
    }

    private void RecordSourceAsioMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (isInitializingUi) return;
        if (!RecordSourceAsioMenuItem.IsChecked) { RecordSourceAsioMenuItem.IsChecked = true; return; }
        // The item named Asio stores "Monitor" as the source.
        appSetting.recordingSetting.source = "Monitor";
        appSetting.Save();
        UpdateRecordInfoUi();
    }

    private void RecordSourceWasapiMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (isInitializingUi) return;
        if (!RecordSourceWasapiMenuItem.IsChecked) { RecordSourceWasapiMenuItem.IsChecked = true; return; }
        // The item named Wasapi stores "Broadcast" as the source.
        appSetting.recordingSetting.source = "Broadcast";
        appSetting.Save();
        UpdateRecordInfoUi();
    }

    private void UpdateRecordInfoUi()
    {
        // いま録音しているソースを見せる（録音中でなければ、いま選ばれているソース）
        AudioRoleId role = SessionManager.ActiveRecordingRole
            ?? SessionManager.ResolveRecordingRoleForDisplay();
        // Any source other than "Monitor" or "Broadcast" (ignoring case) counts as automatic,
        // including "Auto" or an unrecognized value; for example "broadcast" is manual while
        // "Auto" is automatic.
        bool auto = !string.Equals(appSetting.recordingSetting.source, "Monitor", StringComparison.OrdinalIgnoreCase)
                 && !string.Equals(appSetting.recordingSetting.source, "Broadcast", StringComparison.OrdinalIgnoreCase);
        // Only Broadcast gets the broadcast wording; every other role is shown as monitor audio.
        RecordSourceText.Text = role switch
        {
            AudioRoleId.Broadcast => auto ? "配信・録音音声を録音\n（自動選択）" : "配信・録音音声を録音",
            _ => auto ? "モニター音声を録音\n（自動選択）" : "モニター音声を録音",
        };

        bool mt = appSetting.recordingSetting.multiTrack;
        MultiTrackIndicatorText.Visibility = mt ? Visibility.Visible : Visibility.Collapsed;

        // The flag is raised while IsChecked is set so handlers that check it return early, and
        // the previous value is restored rather than cleared so a call made during initialization
        // leaves initialization marked as in progress.
        bool savedInit = isInitializingUi;
        isInitializingUi = true;
        try
        {
            MultiTrackMenuItem.IsChecked = mt;
            RecordSourceAutoMenuItem.IsChecked = auto;
            RecordSourceAsioMenuItem.IsChecked = !auto && role == AudioRoleId.Monitor;
            RecordSourceWasapiMenuItem.IsChecked = !auto && role == AudioRoleId.Broadcast;
        }
        finally { isInitializingUi = savedInit; }

        UpdateConvertStatusUi();
    }

    private void UpdateConvertStatusUi()
    {
        var encoder = RecordingEncoder.Instance;
        string text;
        bool isError = false;
        // Pending conversions take precedence over a recent error, so the error text appears only
        // once the queue is empty.
        if (encoder.PendingCount > 0)
        {
            text = appSetting.recordingSetting.fileFormat switch
            {
                "MP3" => "MP3 変換中…",
                "M4A" => "M4A 変換中…",
                "WMA" => "WMA 変換中…",
                _ => "変換中…",
            };
        }
        else if (encoder.RecentError != null)
        {
            text = "変換失敗 (WAV保存)";
            isError = true;
        }
        else
        {
            text = "";
        }

        // 触るのは中身が変わったときだけ。
        if (ConvertStatusText.Text == text) return;
        ConvertStatusText.Text = text;
        // An empty string collapses the text block, so the idle state takes no space.
        ConvertStatusText.Visibility = text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        if (isError)
        {
            ConvertStatusText.Foreground = ThemeBrushes.Danger;
            ToolTipService.SetToolTip(ConvertStatusText, RecordingEncoder.Instance.RecentError);
        }
        else
        {
            // ClearValue drops the local brush so the style or theme foreground applies again
            // after an error was shown.
            ConvertStatusText.ClearValue(TextBlock.ForegroundProperty);
            ToolTipService.SetToolTip(ConvertStatusText, null);
        }
    }

    private void UpdateRecordButtonUi()
    {
        bool recording = PlaybackRecorder.Instance.IsRecording;

        // ToggleButton の見た目の状態も録音の状態に合わせる
        if (RecordButton.IsChecked != recording)
            RecordButton.IsChecked = recording;

        // On a start or stop transition the cached seconds are set to -1, so the elapsed text and
        // the blink are redrawn on the very next call.
        if (recording != lastRecordingState)
        {
            lastRecordingState = recording;
            lastRecordElapsedSec = -1;
            lastRecordBlinkSec = -1;
            RecordButtonIcon.Glyph = recording ? "\uE71A" : "\uE7C8";
            var fg = recording ? ThemeBrushes.OnRecordingForeground : ThemeBrushes.Recording;
            RecordButtonIcon.Foreground = fg;
            RecordButtonLabel.Foreground = fg;
            RecordButtonIcon.Opacity = 1d;
            RecordElapsedText.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
            if (!recording)
            {
                RecordButtonLabel.Text = "録音";
                RecordElapsedText.Text = "";
                AutomationProperties.SetName(RecordButton, "録音を開始");
                UpdateRecordingWindowTitleMark(false, TimeSpan.Zero);
            }
        }

        if (!recording)
            return;

        TimeSpan elapsed = PlaybackRecorder.Instance.Elapsed;
        // Example: 3725.4 s truncates to 3725 and is formatted as "1:02:05"; the hours field is
        // not wrapped at 24.
        long sec = (long)elapsed.TotalSeconds;
        if (sec != lastRecordElapsedSec)
        {
            lastRecordElapsedSec = sec;
            string t = $"{(int)elapsed.TotalHours}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
            RecordButtonLabel.Text = "停止 " + t;
            // A save error outranks dropped frames in the elapsed text.
            RecordElapsedText.Text = PlaybackRecorder.Instance.LastError != null
                ? t + " 保存エラー"
                : PlaybackRecorder.Instance.NativeDroppedFrames > 0 ? t + " 録音欠落あり" : t;
            AutomationProperties.SetName(RecordButton, $"録音を停止 ({elapsed.Minutes}分{elapsed.Seconds}秒経過)");

            UpdateRecordingWindowTitleMark(true, elapsed);
        }
        // Opacity toggles once per new whole second, 1 → 0.35 → 1, so the icon blinks while
        // recording.
        if (sec != lastRecordBlinkSec)
        {
            lastRecordBlinkSec = sec;
            RecordButtonIcon.Opacity = RecordButtonIcon.Opacity > 0.6 ? 0.35 : 1d;
        }
    }

    private void UpdateRecordingWindowTitleMark(bool recording, TimeSpan elapsed)
    {
        var win = App.MainWindow;
        if (win == null) return;
        if (!recording)
        {
            // titleShowsRecording keeps the base title from being restored again on every idle
            // refresh; with no main window nothing changes and the flag stays as it is.
            if (!titleShowsRecording) return;
            titleShowsRecording = false;
            win.RestoreBaseTitle();
            return;
        }

        titleShowsRecording = true;
        // Uses the same hours:minutes:seconds format as the button label.
        win.SetTitlePrefix($"● {(int)elapsed.TotalHours}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}  ");
    }
}
