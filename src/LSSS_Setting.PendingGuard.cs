/*
 * Keeps the settings window from closing while restart-requiring device changes or RTMP input
 * changes are still unapplied, and badges the affected controls. The Closing handler cancels the
 * close and offers three choices: apply and close, discard and close, or stay.
 * pendingCloseConfirmed lets the later Close call go through, and pendingCloseDialogOpen stops
 * dialogs from stacking. UpdatePendingBadges compares the current UI values with the snapshot for
 * each RestartSettingField, and Mark swaps a control's header for a badged one, keeping the
 * original in pendingBadgeOriginalHeaders.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace PribeZa;

public sealed partial class LSSS_Setting
{
    // ---- 適用せず閉じる時の案内 ----

    /// <summary>閉じる前に確認する。適用するまで反映されない機器の変更が残っていたら、
    /// 「戻る / 変更を捨てて閉じる / 適用して閉じる」を選ばせる。OS の X ボタンでも効く。</summary>
    private void AttachPendingCloseGuard()
    {
        // If hooking fails, the window closes without the guard and only a warning is logged.
        try
        {
            var id = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this));
            var appWindow = AppWindow.GetFromWindowId(id);
            appWindow.Closing += OnAppWindowClosingWithPending;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Setting", "pending close guard unavailable", ex);
        }
    }

    private async void OnAppWindowClosingWithPending(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // This flag is set just before Close, so that Close passes through without asking again.
        if (pendingCloseConfirmed) return;
        bool pending;
        try
        {
            // 機器の変更 / RTMP 入力の変更 のどちらかが残っていれば止める。
            var (restart, rtmp) = DetectPendingChanges();
            pending = restart || rtmp;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Setting", "pending detection failed on close", ex);
            // If detection throws, the close goes ahead.
            return;
        }
        if (!pending) return;

        // Cancel has to be set before the first await, because the Closing event has finished by
        // the time the handler resumes.
        args.Cancel = true;
        // The close stays cancelled even when a dialog is already open or there is no XamlRoot to
        // show one in.
        if (pendingCloseDialogOpen || Content?.XamlRoot == null) return;
        pendingCloseDialogOpen = true;
        try
        {
            var dialog = new ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "まだ適用していない変更があります",
                Content = "音声の機器や方式の変更は、「適用」を押すまで効きません。\n"
                          + "「未適用」の印が付いている項目が対象です。\n"
                          + "適用すると、音声をいったん止めて再始動します。",
                PrimaryButtonText = "適用して閉じる",
                SecondaryButtonText = "変更を捨てて閉じる",
                CloseButtonText = "戻る",
                DefaultButton = ContentDialogButton.Primary
            };
            var choice = await DialogHost.ShowAsync(dialog);
            // None means the close button was pressed or the dialog was dismissed.
            if (choice == ContentDialogResult.None) return; // 戻る
            if (choice == ContentDialogResult.Primary)
            {
                // When applying fails, the window stays open.
                if (!await ApplyPendingChangesAsync()) return; // 反映できなかった。閉じない。
            }
            // 「変更を捨てて閉じる」はそのまま閉じる。
            pendingCloseConfirmed = true;
            // Close raises Closing again, and pendingCloseConfirmed makes the handler return at
            // once.
            Close();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Setting", "pending close dialog failed", ex);
        }
        finally
        {
            // Cleared on every path so a later close attempt can show the dialog again.
            pendingCloseDialogOpen = false;
        }
    }

    /// <summary>保存済みの値と比べた変更は、何か操作するたびに付け直す。元に戻したら印は外れる。</summary>
    private void UpdatePendingBadges()
    {
        try
        {
            var current = CurrentUiRestartSettings();
            // Goes through every enum value. If ControlFor throws for an unmapped value, the
            // exception is caught and logged, and the fields after it are left unmarked.
            foreach (var field in Enum.GetValues<RestartSettingField>())
            {
                Mark(ControlFor(field), AudioRestartPolicy.Changed(field, snapshot, current));
            }
            // RTMP input changes are marked separately from the restart fields.
            MarkRtmpPending();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Setting", "pending badge update failed", ex);
        }
    }

    /// <summary>
    /// Every RestartSettingField needs an entry here. An unmapped value throws.
    /// </summary>
    private Control ControlFor(RestartSettingField field) => field switch
    {
        RestartSettingField.AudioInputMode => AudioInputModeComboBox,
        RestartSettingField.UseAsio => UseAsioToggle,
        RestartSettingField.AsioDevice => AsioDeviceComboBox,
        RestartSettingField.SampleRate => DeviceSampleRateBox,
        RestartSettingField.PlayChannels => PlayChannelsBox,
        RestartSettingField.MicChannels => MicChannelsBox,
        RestartSettingField.SendMixerChannels => SendMixerChannelsBox,
        RestartSettingField.InputChannelOffset => InputChannelOffsetBox,
        RestartSettingField.OutputChannelOffset => OutputChannelOffsetBox,
        RestartSettingField.MonitorWasapiCapture => MonitorWasapiCaptureCombo,
        RestartSettingField.MonitorWasapiRender => MonitorWasapiRenderCombo,
        RestartSettingField.MonitorWasapiBufferMs => MonitorWasapiBufferMsBox,
        RestartSettingField.MonitorWasapiExclusive => MonitorWasapiExclusiveToggle,
        RestartSettingField.WasapiAutoBuffer => WasapiAutoBufferCheck,
        RestartSettingField.WasapiEnabled => WasapiEnabledToggle,
        RestartSettingField.WasapiDevice => WasapiDeviceComboBox,
        RestartSettingField.WasapiBufferMs => WasapiBufferMsBox,
        RestartSettingField.WasapiAppBufferMs => WasapiAppBufferMsBox,
        RestartSettingField.BroadcastBackend => BroadcastBackendComboBox,
        RestartSettingField.BroadcastAsioDevice => BroadcastAsioDeviceComboBox,
        _ => throw new ArgumentOutOfRangeException(nameof(field))
    };

    /// <summary>変更された項目に「未適用」の印を付ける。強調は SystemFillColorCautionBrush に任せる。
    /// 元の見出しを覚えておき、外す時はそのまま戻す。印は UIA の Name にも足し、見た目に頼らず伝える。</summary>
    private void Mark(Control control, bool pending)
    {
        // A null control is ignored.
        if (control is null) return;
        var marked = pendingBadgeOriginalHeaders.ContainsKey(control);
        // Whether the dictionary holds the control is the marked state. When the requested state
        // already holds, nothing is rebuilt.
        if (pending == marked) return; // 値を動かしただけで印付きの欄はそのまま

        if (pending)
        {
            var original = ReadHeaderText(control);
            // Controls whose header text is not a plain string, or whose type is not handled, are
            // neither marked nor recorded.
            if (original is null) return;
            pendingBadgeOriginalHeaders[control] = original;
            WriteHeader(control, BuildBadgedHeader(original));
            // Screen readers hear the original text followed by the pending suffix.
            AutomationProperties.SetName(control, original + "（未適用）");
        }
        else
        {
            // Restores the text saved when the control was marked, then drops the entry.
            var original = pendingBadgeOriginalHeaders[control];
            pendingBadgeOriginalHeaders.Remove(control);
            WriteHeader(control, original);
            // Resets the automation name that was set when marking.
            AutomationProperties.SetName(control, "");
        }
    }

    /// <summary>
    /// For a CheckBox the visible label is its Content, not a Header.
    /// </summary>
    private static string? ReadHeaderText(Control control) => control switch
    {
        ComboBox c => c.Header as string,
        NumberBox c => c.Header as string,
        ToggleSwitch c => c.Header as string,
        CheckBox c => c.Content as string,
        _ => null
    };

    private static void WriteHeader(Control control, object header)
    {
        switch (control)
        {
            case ComboBox c: c.Header = header; break;
            case NumberBox c: c.Header = header; break;
            case ToggleSwitch c: c.Header = header; break;
            case CheckBox c: c.Content = header; break;
        }
    }

    private static object BuildBadgedHeader(string original)
    {
        var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new TextBlock { Text = original, VerticalAlignment = VerticalAlignment.Center });
        var badge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 0, 6, 1),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = PendingBadgeText, FontSize = 12 }
        };
        // One themed caution brush colors both the border and the text.
        var caution = ThemeBrushes.Follow("SystemFillColorCautionBrush");
        badge.BorderBrush = caution;
        ((TextBlock)badge.Child).Foreground = caution;
        // The badge gets its own accessible name as well.
        AutomationProperties.SetName(badge, PendingBadgeText);
        row.Children.Add(badge);
        return row;
    }
}
