using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>
/// 「困ったことを報告する」: ログイン前でも押せる窓。直前の操作
/// (ナビゲーション/ボタン/エラー種別。入力値は含まない) と招待リンクの受け取りの記録
/// (コードは頭 4 文字まで) とコメントを添えて送る。ログイン前は困った場所だけを記録する。
/// </summary>
internal static class StuckReportUi
{
    /// <param name="where">「どこで困っているか」の識別</param>
    public static async System.Threading.Tasks.Task ShowAsync(XamlRoot root, string where)
    {
        var session = SessionManager.Instance;
        // Uploading needs both a verified session and a non-empty JWT; either one missing switches
        // to the record-only path.
        var canUpload = session.CloudApi.HasVerifiedSession && !string.IsNullOrEmpty(session.CloudApi.Store.Jwt);
        var panel = new StackPanel { Spacing = 12, MaxWidth = 480 };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = canUpload
                ? "どこで困ったかを開発者に知らせます。直前の操作の記録 (開いた画面・押したボタン・出たエラーの種類。入力した文字は含みません)、招待リンクの受け取りの記録 (招待コードは頭の 4 文字だけ)、下のコメントを送ります。改善に使い、内容によっては運営からアプリへ返信します。"
                : "どこで困ったかを開発者に知らせます。まだログインしていないので、困った場所だけを記録します。"
        });
        var comment = new TextBox
        {
            Header = "困っていること (任意)",
            PlaceholderText = "例: マイクの音が相手に届いていないようです",
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxLength = 500, MinHeight = 80,
            Visibility = canUpload ? Visibility.Visible : Visibility.Collapsed
        };
        panel.Children.Add(comment);
        var dialog = new ContentDialog { Title = "困ったことを知らせる", Content = panel, PrimaryButtonText = "送る", CloseButtonText = "やめる", DefaultButton = ContentDialogButton.Primary, XamlRoot = root };
        if (await DialogHost.ShowAsync(dialog, "stuck_report") != ContentDialogResult.Primary)
        {
            return;
        }

        // Tracked for both paths, but only after the user pressed the primary button.
        Telemetry.Track(TelemetryEvent.StuckReport, TelemetrySchema.ToId(where));

        // ログインしていないとサーバーに送れないので、ここまでの記録だけ済ませて終わる
        if (!canUpload)
        {
            await ShowResultAsync(root, "記録しました", "困った場所を記録しました。ありがとうございます。");
            return;
        }

        var log = new System.Text.StringBuilder();
        log.AppendLine("stuck report");
        log.AppendLine($"where: {where}");
        log.AppendLine($"version: {CloudApiClient.GetAppVersionForHeader()}");
        log.AppendLine();
        log.AppendLine("-- 直前の操作 (新しいものが下) --");
        log.Append(Telemetry.RecentOperations());
        // The invite section and its heading are added only when ReadRecent returns text, so an
        // empty record leaves no empty section.
        var invite = InviteLinkDiagnostics.ReadRecent(4000);
        if (!string.IsNullOrEmpty(invite))
        {
            log.AppendLine();
            log.AppendLine("-- 招待リンクの記録 (新しいものが下) --");
            log.Append(invite);
        }
        // Null when no cloud room is active, so the report is not tied to a room.
        var roomId = session.CloudRoom.IsActive ? session.CloudRoom.RoomId : null;
        var note = comment.Text.Trim();
        try
        {
            // A blank or whitespace-only comment is replaced by a fixed no-comment marker, and
            // every description starts with "[stuck] "; the returned Id is shown to the user as
            // the receipt number.
            var r = await session.CloudApi.UploadDiagnosticsAsync(log.ToString(), roomId, "[stuck] " + (note.Length > 0 ? note : "(コメントなし)"));
            await ShowResultAsync(root, "送りました", $"ありがとうございます。受付番号: {r.Id}\nお問い合わせのときはこの番号を添えてください。\n内容によっては運営から返信します。返信はアプリのお知らせに届きます (アカウントが変わると届かないので、そのときは support@helpdesk.example へ受付番号を添えてお送りください)。");
        }
        catch (System.Exception ex)
        {
            // The failure is logged and reported in a dialog, not rethrown, so the caller's await
            // always completes normally.
            AppLog.Warn("StuckReport", "upload failed", ex);
            await CloudAccountUi.ShowErrorDialogAsync(root, "送れませんでした", "通信に失敗しました。時間をおいてもう一度お試しください。", "stuck_report_upload_failed");
        }
    }

    private static System.Threading.Tasks.Task ShowResultAsync(XamlRoot root, string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true },
            CloseButtonText = "OK",
            XamlRoot = root
        };
        // The text is selectable so the receipt number can be copied.
        return DialogHost.ShowAsync(dialog, "stuck_report_done");
    }
}
