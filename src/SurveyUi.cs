/*
 * Runs two one-question experience surveys and sends each answer as a telemetry event, doing
 * nothing while telemetry is disabled. The setup survey is asked once ever, guarded by a persisted
 * flag. The session survey is a three-step flow over static state: OnRoomEntered stores a
 * timestamp, OnRoomLeft marks a survey pending if the stay lasted at least five minutes and the
 * last one was shown over seven days ago, and AskPendingSessionAsync later shows it once;
 * SkipPendingSession cancels it. Both surveys share AskAsync, which returns the chosen option's
 * value or "skip".
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>
/// 体験アンケート: 初期設定ウィザードの後 1 回だけ (「初期設定はわかりやすかったですか？」) と、
/// 5 分以上のセッション終了時に高々 週 1 回
/// (「いまのセッションはうまくいきましたか？」)。統計が無効なら聞かない。
/// </summary>
internal static class SurveyUi
{
    private static readonly TimeSpan MinimumSession = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan SessionSurveyInterval = TimeSpan.FromDays(7);
    /// <summary>
    /// Stopwatch timestamp of the current room entry; 0 means no entry has been recorded or it was
    /// already consumed.
    /// </summary>
    private static long roomEnteredAt;
    private static bool sessionSurveyPending;

    public static async System.Threading.Tasks.Task AskWizardAsync(XamlRoot root)
    {
        var setting = AppSetting.Instance.cloudSetting;
        if (root == null || !Telemetry.IsEnabled || setting.wizardSurveyAsked)
        {
            return;
        }
        // Marked and saved before the dialog opens, so a dismissed or interrupted survey is not
        // asked again; a dismissal is still tracked as "skip".
        setting.wizardSurveyAsked = true;
        AppSetting.Instance.Save();
        var answer = await AskAsync(root, "wizard_ease", "初期設定はわかりやすかったですか？",
            ("easy", "迷わなかった"), ("some", "少し迷った"), ("hard", "とても迷った"));
        Telemetry.Track(TelemetryEvent.SurveyAnswer, "wizard_ease", answer);
    }

    public static void OnRoomEntered() =>
        roomEnteredAt = System.Diagnostics.Stopwatch.GetTimestamp();

    public static void OnRoomLeft()
    {
        if (roomEnteredAt == 0 || !Telemetry.IsEnabled)
        {
            return;
        }
        var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(roomEnteredAt);
        // Reset before the duration checks so a second OnRoomLeft without a new entry cannot mark
        // another survey.
        roomEnteredAt = 0;
        if (elapsed < MinimumSession)
        {
            return;
        }
        // A missing or unparsable timestamp makes TryParse fail, which allows the survey. Example:
        // last shown 3 days ago gives 3 < 7 days, so it is skipped; 8 days ago marks it pending.
        if (System.DateTime.TryParse(AppSetting.Instance.cloudSetting.lastSessionSurveyUtc ?? "",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var last)
            && System.DateTime.UtcNow - last < SessionSurveyInterval)
        {
            return;
        }
        sessionSurveyPending = true;
    }

    /// <summary>5 分以上のセッションでも、保留中のアンケートを省く</summary>
    public static void SkipPendingSession() => sessionSurveyPending = false;

    /// <summary>
    /// 5 分以上のセッションから退室後に保留されたアンケートを 1 回だけ出す。
    /// </summary>
    public static async System.Threading.Tasks.Task AskPendingSessionAsync(XamlRoot root)
    {
        if (!sessionSurveyPending || root == null || !Telemetry.IsEnabled)
        {
            return;
        }
        // Cleared and timestamped when shown, not when answered, so the seven-day interval starts
        // even if the user declines; the "o" round-trip format matches the RoundtripKind parse
        // above.
        sessionSurveyPending = false;
        AppSetting.Instance.cloudSetting.lastSessionSurveyUtc = System.DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        AppSetting.Instance.Save();
        var answer = await AskAsync(root, "session_ok", "いまのセッションはうまくいきましたか？",
            ("good", "うまくいった"), ("minor", "少し問題があった"), ("bad", "うまくいかなかった"));
        Telemetry.Track(TelemetryEvent.SurveyAnswer, "session_ok", answer);
    }

    private static async System.Threading.Tasks.Task<string> AskAsync(
        XamlRoot root, string questionId, string question, params (string Value, string Label)[] options)
    {
        var radios = new RadioButtons();
        // Items are added in option order, so SelectedIndex maps straight back to the options
        // array.
        foreach (var option in options)
        {
            radios.Items.Add(option.Label);
        }
        var panel = new StackPanel { Spacing = 12, MaxWidth = 420 };
        panel.Children.Add(new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(radios);
        panel.Children.Add(new TextBlock
        {
            Text = "答えは使いやすさの改善にだけ使います。設定の「操作の統計を送る」を止めると聞かれなくなります。",
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
            Opacity = 0.7
        });
        var dialog = new ContentDialog
        {
            Title = "ひとことアンケート",
            Content = panel,
            PrimaryButtonText = "送る",
            CloseButtonText = "答えない",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
            XamlRoot = root
        };
        radios.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = radios.SelectedIndex >= 0;
        // Closing the dialog or having no selection yields "skip"; otherwise the Value of the
        // chosen tuple is returned, not its visible label.
        if (await DialogHost.ShowAsync(dialog, "survey_" + questionId) != ContentDialogResult.Primary || radios.SelectedIndex < 0)
        {
            return "skip";
        }
        return options[radios.SelectedIndex].Value;
    }
}
