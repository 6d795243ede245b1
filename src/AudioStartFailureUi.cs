/*
 * Shows the dialog for an audio start failure after entering a room. It returns the user's choice
 * so the caller can act on it, and it never navigates by itself. ShowStartFailedAsync picks the
 * wording by backend and by whether a NativeAudioStartException sits anywhere in the
 * inner-exception chain. Before the dialog opens, TrackStartFailed records the failure to
 * telemetry. ShowAsync then builds the panel and maps the button pressed to an
 * AudioStartFailureChoice. For an ASIO failure given a WASAPI label, the primary button offers the
 * switch, and SwitchMonitorToWasapi is the separate step that persists it.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.ApplicationModel.DataTransfer;

namespace PribeZa;

/// <summary>
/// 入室後の音声機器開始失敗を、画面遷移ではなくダイアログ内で完結させる共通 UI。
/// </summary>
internal static class AudioStartFailureUi
{
    /// <summary>
    /// Wording for when no WASAPI button is offered, so it points the user to the settings screen
    /// instead.
    /// </summary>
    private const string WasapiAlternative =
        "ASIO 対応の機器が無い・うまく動かない場合は、設定で方式を「WASAPI」(Windows 標準) に切り替えると、"
        + "PC のマイクやスピーカーで参加できます。";

    /// <summary>
    /// Quotes the same label that ShowAsync puts on the primary button, so the text and the button
    /// name match.
    /// </summary>
    private static string WasapiButtonAlternative(string label) =>
        $"ASIO 対応の機器が無い・うまく動かない場合は、「{label}」を押すと、"
        + "Windows 標準の方式 (WASAPI) に切り替えて PC のマイクやスピーカーで参加できます。"
        + "ASIO へは設定画面でいつでも戻せます。";

    /// <summary>
    /// 機器未選択を、他の起動失敗と同じ共通ダイアログで案内する。
    /// 自動で設定画面へ飛ぶと、入室操作の途中に急に画面が切り替わるため、ここに案内を集める。
    /// </summary>
    public static Task<bool> ShowAsioDeviceNotSelectedAsync(XamlRoot root)
    {
        // Logs and records telemetry here because this path does not go through TrackStartFailed.
        AppLog.Warn("AudioStart", "ASIO selected but no ASIO device configured");
        Telemetry.ErrorShown("asio_not_selected");
        // With a null detail no expander appears, and with no WASAPI label the primary button
        // reads 設定を開く.
        return ShowSettingsChoiceAsync(root, "asio_not_selected",
            "音声機器が選ばれていません",
            "演奏に使う ASIO 機器がまだ選ばれていません。設定画面で機器を選んでください。\n\n" +
            WasapiAlternative,
            null);
    }

    /// <summary>「設定を開く / 閉じる」だけの共通ダイアログ。設定を開くを選んだときだけ true を返す。</summary>
    private static async Task<bool> ShowSettingsChoiceAsync(
        XamlRoot root, string telemetryId, string title, string message, string? detail)
    {
        // offerUpdate is false, so no update bar appears and Update can never be returned here.
        var choice = await ShowAsync(root, telemetryId, title, message, detail, null, offerUpdate: false);
        return choice == AudioStartFailureChoice.OpenSettings;
    }

    public static Task<AudioStartFailureChoice> ShowStartFailedAsync(
        XamlRoot root,
        AudioBackendKind kind,
        Exception error,
        string? title = null,
        string? wasapiLabel = null)
    {
        AppLog.Warn("AudioStart", $"monitor start failed (backend={kind})", error);
        // The label is dropped for non-ASIO backends, so a WASAPI failure never offers switching
        // to WASAPI.
        var wasapi = kind == AudioBackendKind.Asio ? wasapiLabel : null;

        // Native 例外はそのまま診断の本体。フォールバック文は出さない。
        var native = FindNative(error);
        if (native != null)
        {
            // TrackStartFailed is still called for telemetry, but its text is ignored because
            // native.Detail is already the detail shown.
            var tid = TrackStartFailed(kind, error, out _);
            var msg = NativeAudioFailureAdvice.Message(native);
            if (wasapi != null) msg += "\n\n" + WasapiButtonAlternative(wasapi);
            return ShowAsync(root, tid, title ?? NativeAudioFailureAdvice.Title(native), msg,
                native.Detail, wasapi, offerUpdate: true);
        }

        // For non-native failures, nativeText comes from the diagnostics AsioManager keeps, if an
        // instance exists.
        var telemetryKind = TrackStartFailed(kind, error, out var nativeText);
        var settings = AppSetting.Instance;
        string message;
        string text;
        if (kind == AudioBackendKind.Wasapi)
        {
            var device = settings.monitorAudioSetting.wasapi;
            // A blank name means the system default device, so the wording says default microphone
            // rather than an empty quote.
            var captureName = string.IsNullOrWhiteSpace(device.captureDeviceName)
                ? "既定のマイク" : $"マイク「{device.captureDeviceName}」";
            var renderName = string.IsNullOrWhiteSpace(device.renderDeviceName)
                ? "既定のスピーカー" : $"スピーカー「{device.renderDeviceName}」";
            message = $"Windows 標準の方式 (WASAPI) で、{captureName} と {renderName} を開けませんでした。\n\n"
                + "機器が接続されているか、Windows のサウンド設定で無効になっていないかを確かめてください。"
                + "設定画面で別の機器を選ぶこともできます。";
            // The engine's last monitor error is preferred, and the exception message is used only
            // when it is null.
            text = AudioEngine.Instance.MonitorLastError ?? error.Message;
        }
        else
        {
            var deviceName = settings.asioSetting.asioDeviceName;
            var niceName = string.IsNullOrWhiteSpace(deviceName)
                ? "ASIO 機器を開けませんでした。"
                : $"ASIO 機器「{deviceName}」を開けませんでした。";
            message = niceName + "\n\n"
                + "別のアプリ (DAW など) がこの機器を使っていないか、サンプルレートの設定を確かめてください。\n\n"
                + (wasapi != null ? WasapiButtonAlternative(wasapi) : WasapiAlternative);
            // A formatting failure must not prevent the dialog, so it falls back to the plain
            // exception message.
            try
            {
                text = AsioManager.FormatStartError(error);
            }
            catch (Exception ex)
            {
                AppLog.Warn("AudioStart", "FormatStartError failed", ex);
                text = error.Message;
            }
        }

        // The `?? ""` guards against a null text before trimming, and the native diagnostic is
        // appended after a blank line.
        if (!string.IsNullOrWhiteSpace(nativeText))
        {
            // 経路ラベルなし (断定しない)。
            text = (text ?? "").TrimEnd() + "\n\nネイティブ経路: " + nativeText;
        }

        return ShowAsync(root, telemetryKind, title ?? "音声機器を開始できません",
            message, text, wasapi, offerUpdate: true);
    }

    /// <summary>モニター方式を WASAPI に切り替えて保存する。</summary>
    internal static void SwitchMonitorToWasapi()
    {
        var settings = AppSetting.Instance;
        AppLog.Info("AudioStart", "switching monitor to WASAPI from the start failure dialog "
            + $"(was {settings.monitorAudioSetting.backend})");
        // Both the input mode and the monitor backend are set, then saved together.
        settings.asioSetting.audioInputMode = "WASAPI";
        settings.monitorAudioSetting.backend = "WASAPI";
        settings.Save();
    }

    /// <summary>起動失敗の測定と文面を一か所で決める。</summary>
    internal static string TrackStartFailed(AudioBackendKind kind, Exception error, out string? nativeText)
    {
        var native = FindNative(error);
        if (native != null)
        {
            // Native 例外はそのまま出す(フォールバック文・未収集を出さない)。
            var id = NativeAudioFailureAdvice.TelemetryId(native);
            Telemetry.ErrorShown(id, AudioStartErrorCode.FromNativeText(native.Detail) ?? native.Code);
            nativeText = native.Detail;
            return id;
        }

        nativeText = NativeFailureText(kind, out var code);
        // Each backend gets its own telemetry id, e.g. Asio gives audio_start_failed_asio and an
        // unknown kind gives audio_start_failed.
        var telemetryKind = kind == AudioBackendKind.Wasapi
            ? "audio_start_failed_wasapi"
            : kind == AudioBackendKind.Asio ? "audio_start_failed_asio" : "audio_start_failed";
        Telemetry.ErrorShown(telemetryKind, AudioStartErrorCode.FromException(error), code);
        return telemetryKind;
    }

    private static NativeAudioStartException? FindNative(Exception error)
    {
        // Walks the InnerException chain and returns the first match, so an
        // InvalidOperationException wrapping a native exception still yields the native one.
        for (var ex = error; ex != null; ex = ex.InnerException)
        {
            if (ex is NativeAudioStartException native) return native;
        }
        return null;
    }

    /// <summary>
    /// ネイティブ診断を取得する。ASIO のモニター停止理由、WASAPI の起動失敗文。
    /// </summary>
    private static string? NativeFailureText(AudioBackendKind kind, out string? managedCode)
    {
        // Without an AsioManager instance there is neither text nor code.
        managedCode = null;
        var asio = AsioManager.InstanceOrNull;
        if (asio == null) return null;

        if (kind == AudioBackendKind.Asio)
        {
            var code = asio.AsioMonitorManagedCode;
            // Only the start_failed code carries native text; any other code is reported as the
            // managed code with no text.
            if (code != "start_failed")
            {
                managedCode = code;
                return null;
            }
            var text = asio.NativeStartFailure;
            // If the native text yields no code, start_failed is kept so telemetry still has one.
            managedCode = AudioStartErrorCode.FromNativeText(text) ?? "start_failed";
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        if (kind == AudioBackendKind.Wasapi)
        {
            // If the native WASAPI monitor would not be tried, its skip code is reported and any
            // stale native text is not shown.
            if (!AudioEngine.ShouldTryNativeWasapiMonitor(out _, out var skipCode))
            {
                managedCode = skipCode;
                return null;
            }
            var text = asio.NativeWasapiStartFailure;
            // Unlike the ASIO branch there is no fallback, so the code may stay null.
            managedCode = AudioStartErrorCode.FromNativeText(text);
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }

        return null;
    }

    private static async Task<AudioStartFailureChoice> ShowAsync(
        XamlRoot root,
        string telemetryId,
        string title,
        string message,
        string? detail,
        string? wasapiLabel,
        bool offerUpdate)
    {
        var panel = new StackPanel { Spacing = 12, MaxWidth = 520 };
        panel.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap
        });

        // 更新は最優先の行動にしない。起動失敗の主導線は設定・ASIO→WASAPI。
        var choice = AudioStartFailureChoice.Close;
        // Captured by the update button's handler, and assigned only once the dialog exists, hence
        // the null-conditional Hide.
        ContentDialog? shown = null;
        var update = offerUpdate ? AppUpdateNotice.Result : null;
        // The update bar appears only when updating is possible here, either by auto-update or by
        // a download link.
        if (update != null && (AppUpdateNotice.CanAutoUpdate(update) || !string.IsNullOrEmpty(update.DownloadUrl)))
        {
            var updateAction = new Button { Content = AppUpdateNotice.BuildActionLabel(update) };
            // Pressing it records Update and closes the dialog; the choice is checked after the
            // dialog returns.
            updateAction.Click += (_, _) =>
            {
                choice = AudioStartFailureChoice.Update;
                shown?.Hide();
            };
            // The bar cannot be closed, and it shows Error severity when the update is mandatory.
            var infoBar = new InfoBar
            {
                Title = $"新しいバージョン v{update.LatestVersion} があります",
                Message = "更新すると直ることがあります。",
                Severity = update.UpdateRequired ? InfoBarSeverity.Error : InfoBarSeverity.Informational,
                IsOpen = true,
                IsClosable = false,
                ActionButton = updateAction
            };
            AppUpdateNotice.ApplyNoticeStyle(infoBar);
            panel.Children.Add(infoBar);
        }

        // Detail goes in a collapsed expander with selectable text, capped at 220 height so long
        // diagnostics scroll.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            panel.Children.Add(new Expander
            {
                Header = "詳しい情報",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = new ScrollViewer
                {
                    MaxHeight = 220,
                    Content = new TextBlock
                    {
                        Text = detail.Trim(),
                        TextWrapping = TextWrapping.Wrap,
                        IsTextSelectionEnabled = true,
                        Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"]
                    }
                }
            });
        }

        // With a WASAPI label the switch becomes the primary action and 設定を開く moves to the
        // secondary button.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = panel,
            PrimaryButtonText = wasapiLabel ?? "設定を開く",
            CloseButtonText = "閉じる",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root
        };
        if (wasapiLabel != null) dialog.SecondaryButtonText = "設定を開く";
        shown = dialog;

        try
        {
            var result = await DialogHost.ShowAsync(dialog, telemetryId);
            // Hide ends the dialog without a button result, so the recorded Update choice must win
            // over the result mapping.
            if (choice == AudioStartFailureChoice.Update) return choice;
            // Primary means UseWasapi only when a label was given, otherwise OpenSettings;
            // dismissal maps to Close.
            return result switch
            {
                ContentDialogResult.Primary => wasapiLabel != null
                    ? AudioStartFailureChoice.UseWasapi
                    : AudioStartFailureChoice.OpenSettings,
                ContentDialogResult.Secondary => AudioStartFailureChoice.OpenSettings,
                _ => AudioStartFailureChoice.Close
            };
        }
        catch (Exception ex)
        {
            // Any failure to show is logged and treated as Close, so callers never see an
            // exception from the dialog.
            AppLog.Warn("AudioStart", "failure dialog could not be shown", ex);
            return AudioStartFailureChoice.Close;
        }
    }
}
