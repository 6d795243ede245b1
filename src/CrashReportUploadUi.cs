/*
 * Decides whether to offer the previous run's crash report and runs the preview-then-upload
 * dialogs for it. CheckPendingAsync sets the shared pending flag once. ShouldShowNotice combines
 * that flag with the dismissed and reviewing flags. ReviewAndUploadAsync opens a preview dialog
 * whose three buttons decide whether the report is uploaded, marked processed, or kept for the
 * next launch. A failed upload leaves both the stored report and the pending flag in place.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>
/// 前回起動の異常終了レポート (<see cref="CrashReport"/>) を、利用者の同意を得てサーバーへ送る機能。<br/>
/// 注意表示の判定と、レビュー → 送信のダイアログを持つ。
/// </summary>
public static class CrashReportUploadUi {
    /// <summary>注意表示の標題文字列。</summary>
    public const string NoticeTitle = "前回、SyncueSong が予期せず終了しました";
    /// <summary>注意表示の本文文字列。</summary>
    public const string NoticeMessage = "原因の調査のため、エラー情報を送っていただけると助かります。";
    /// <summary>レビュー → 送信ダイアログを開く動作の語句。</summary>
    public const string NoticeActionText = "内容を見て送る";

    /// <summary>
    /// Holds the first task started by CheckPendingAsync and returns it to every later caller, so
    /// the store is read at most once per process.
    /// </summary>
    static Task<bool>? checkTask;
    /// <summary>
    /// Set by the check. It is cleared when the report turns out empty, is uploaded or is declined;
    /// a failed upload leaves it true.
    /// </summary>
    static bool pending;
    // 注意表示は一プロセス一回だけ出す。
    static bool dismissedThisProcess;
    // 注意表示 → 動作が二度積まれても確認ダイアログは一つだけ開く
    static bool reviewing;

    /// <summary>
    /// 未送信のレポートが待っているか。<br/>
    /// <b><see cref="CheckPendingAsync"/> が終わったあと</b>にだけ読む — それまでは常に偽になる。
    /// </summary>
    public static bool HasPendingReport => pending;

    /// <summary>注意表示を今出すか。</summary>
    public static bool ShouldShowNotice => pending && !dismissedThisProcess && !reviewing;

    /// <summary>
    /// テスト用インスタンスで環境変数が立っているときだけ注意表示を試す合図。
    /// </summary>
    public static bool TestNoticeEnabled =>
        StartupOptions.IsTestInstance
        && System.Environment.GetEnvironmentVariable("SYNCUE_TEST_CRASH_NOTICE") == "1";

    /// <summary>
    /// 保存所を読み、注意表示を出すか決める (一度。二度目以降は同じ結果)。
    /// </summary>
    /// <remarks>
    /// 重ねて呼ばれても読み込みは一度だけで、同じタスクを返す。
    /// </remarks>
    public static Task<bool> CheckPendingAsync() => checkTask ??= CheckPendingCoreAsync();

    /// <summary>
    /// Waits up to three seconds for the previous-session check, then counts only non-whitespace
    /// report text as pending. An exception leaves pending as it was, false unless already set, and
    /// the task completes normally instead of faulting.
    /// </summary>
    static async Task<bool> CheckPendingCoreAsync() {
        try {
            // 前回セッションの異常終了判定が進んでいる最中ならそれを待つ
            await PreviousSessionCrash.WaitAsync(TimeSpan.FromSeconds(3));
            // 空の中身は数えない
            pending = !string.IsNullOrWhiteSpace(CrashReport.TryGetPendingReport());
            if (pending) AppLog.Info("CrashUpload", "previous crash record is pending; showing the notice");
        } catch (Exception) { /* 保存所が読めないなら出さない */ }
        // Returns the field, so the task's result is fixed at the end of this check and later
        // changes to pending do not alter it.
        return pending;
    }

    /// <summary>注意表示を一度閉じる。次起動まで戻さない — 勝手に出すと毎回の開始が埋もれる。</summary>
    public static void DismissNotice() {
        dismissedThisProcess = true;
        AppLog.Info("CrashUpload", "crash notice dismissed for this session");
    }

    /// <summary>
    /// レビュー → 送信。確認ダイアログは送信内容のプレビューを出す (送信内容は必ず前に見える)。
    /// 「送信しない」を押したらレポートを処理済みにする。
    /// </summary>
    public static async Task ReviewAndUploadAsync(XamlRoot xamlRoot) {
        // Stops a second call while the dialog is open; finally clears the flag on every exit,
        // including the early return for an empty payload.
        if (reviewing) return;
        reviewing = true;
        try {
            // Re-reads the store instead of reusing the check's result, so a report that is now
            // empty just clears pending and opens no dialog.
            var payload = CrashReport.TryGetPendingReport();
            if (string.IsNullOrWhiteSpace(payload)) { pending = false; return; }

            // The dialog helper builds commentBox and hands it back through out; its text is read
            // only after the dialog has closed.
            var result = await ShowConfirmDialogAsync(xamlRoot, payload, out var commentBox);
            // Primary is the send button and Secondary the decline button; the later button, ×, or
            // Esc give None, which falls to the last branch.
            if (result == ContentDialogResult.Primary) {
                // 成功した時だけ印す。送信に失敗した時はレポートを残す — 通信が戻った次の起動の出番がなくならない
                if (await UploadAsync(xamlRoot, payload, commentBox.Text)) pending = false;
            } else if (result == ContentDialogResult.Secondary) {
                // Declining marks the report processed, so it is not offered again on the next
                // launch.
                CrashReport.MarkProcessed();
                pending = false;
            } else {
                // 閉じた (×/Esc)。今起動はもう出さないが、レポートは残すので次起動でまた聞く
                dismissedThisProcess = true;
            }
        } catch (Exception) {
            // ダイアログの生成に失敗した等 — 何もせず終わる
        } finally {
            reviewing = false;
        }
    }

    /// <summary>
    /// Not async because C# forbids out parameters on async methods, so it returns the show task
    /// directly. The preview is read-only, does not wrap and has automatic scroll bars, so long
    /// lines scroll sideways instead of reflowing.
    /// </summary>
    static Task<ContentDialogResult> ShowConfirmDialogAsync(XamlRoot xamlRoot, string payload, out TextBox commentBox) {
        commentBox = new TextBox {
            Header = "何が起きたか (任意、500 文字まで)",
            PlaceholderText = "例: BGM を再生した直後に落ちた",
            MaxLength = 500,
            AcceptsReturn = true,
            Height = 72,
            TextWrapping = TextWrapping.Wrap,
        };
        var preview = new TextBox {
            Text = payload,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            Height = 180,
            FontFamily = AppFonts.XamlFontFamily(FontRole.Monospace),
            FontSize = 11,
        };
        ScrollViewer.SetHorizontalScrollBarVisibility(preview, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(preview, ScrollBarVisibility.Auto);
        var copyButton = new Button { Content = "内容をコピー" };
        // The handler captures payload and the button itself. After copying it relabels the
        // button, and repeated clicks show the same label.
        copyButton.Click += (_, _) => {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(payload);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            copyButton.Content = "コピーしました";
        };

        var body = new StackPanel { Spacing = 10, MinWidth = 460 };
        body.Children.Add(new TextBlock {
            Text =
                "前回、SyncueSong が予期せず終了しました。\n" +
                "原因調査のため、下記のエラー情報をサーバーへ送信できます。\n" +
                "Windows のユーザー名・PC 名は伏せ字にしてあり、ルーム名やメンバー名は含まれません。",
            TextWrapping = TextWrapping.Wrap,
        });
        // N0 adds group separators for the current culture, so a 12345-character payload is shown
        // as 12,345.
        body.Children.Add(new TextBlock { Text = $"送信内容 ({payload.Length:N0} 文字)", Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"] });
        body.Children.Add(preview);
        body.Children.Add(copyButton);
        body.Children.Add(commentBox);

        // The body sits in a ScrollViewer capped at a height of 460, and Primary is the default
        // button, so Enter sends.
        var dialog = new ContentDialog {
            Title = "エラー情報の送信",
            Content = new ScrollViewer { Content = body, MaxHeight = 460 },
            PrimaryButtonText = "送信する",
            SecondaryButtonText = "送信しない",
            CloseButtonText = "あとで",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        return DialogHost.ShowAsync(dialog);
    }

    // 送信中表示は出しっぱなしにしない — 呼び出しを抜けるときに必ず閉じる。
    static async Task<bool> UploadAsync(XamlRoot xamlRoot, string payload, string comment) {
        // Shows a progress dialog with no buttons, uploads, then shows either the receipt or an
        // error; true means the server accepted the report. The progress dialog is closed before
        // the next dialog opens because WinUI shows one ContentDialog at a time.
        var progressBody = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };
        progressBody.Children.Add(new ProgressRing { IsActive = true, Width = 36, Height = 36 });
        progressBody.Children.Add(new TextBlock { Text = "エラー情報を送信しています..." });
        var progressDialog = new ContentDialog { Title = "送信中", Content = progressBody, XamlRoot = xamlRoot };
        var progress = DialogHost.Show(progressDialog);
        try {
            // Builds the short comment from the prefix, the summary, and the user's trimmed text
            // on a new line, cut to 500 characters. Example: prefix 8 + summary 480 + newline 1 +
            // comment 30 = 519, cut to 500, so the user's text loses its last 19 characters.
            var combined = "[crash] " + CrashReport.SummarizeForComment(payload);
            if (!string.IsNullOrWhiteSpace(comment)) combined += "\n" + comment.Trim();
            if (combined.Length > 500) combined = combined[..500];

            var store = SessionManager.Instance;
            // A room id is sent only while the cloud room is active, otherwise null.
            var roomId = store.CloudRoom.IsActive ? store.CloudRoom.RoomId : null;
            var result = await store.CloudApi.UploadDiagnosticsAsync(payload, roomId, combined);
            // The report is marked processed only after the upload call returns, so an exception
            // thrown by the upload keeps it for the next launch.
            CrashReport.MarkProcessed();

            progress.Close();

            await ShowDoneDialogAsync(xamlRoot, result.Id);

            return true;
        } catch (CloudApiException ex) {
            progress.Close();
            // The too_large code gets its own message; any other API error is described by the
            // shared helper.
            var message = ex.ErrorCode == "too_large"
                ? "エラー情報が大きすぎるため送信できませんでした。"
                : CloudAccountUi.DescribeApiError(ex);
            await CloudAccountUi.ShowErrorDialogAsync(xamlRoot, "送信できませんでした", message);
            return false;
        } catch (Exception ex) {
            progress.Close();
            // Other failures show the raw exception message. Returning false keeps pending set in
            // the caller.
            await CloudAccountUi.ShowErrorDialogAsync(xamlRoot, "送信できませんでした", ex.Message);
            return false;
        }
    }

    static async Task ShowDoneDialogAsync(XamlRoot xamlRoot, string diagId) {
        // Read-only, so the id can still be selected and copied by hand.
        var idBox = new TextBox {
            Header = "受付 ID",
            Text = diagId,
            IsReadOnly = true,
        };
        var copyButton = new Button { Content = "ID をコピー" };
        copyButton.Click += (_, _) => {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(diagId);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            copyButton.Content = "コピーしました";
        };

        var body = new StackPanel { Spacing = 10, MinWidth = 360 };
        body.Children.Add(new TextBlock {
            Text =
                "送信が完了しました。ご協力ありがとうございます。\n" +
                "サポートへ問い合わせる際は、この受付 ID をお伝えください。\n" +
                "内容によっては運営から返信します。返信はアプリのお知らせに届きます (アカウントが変わると届かないので、そのときは support@help.example へ受付番号を添えてお送りください)。",
            TextWrapping = TextWrapping.Wrap,
        });
        body.Children.Add(idBox);
        body.Children.Add(copyButton);

        var done = new ContentDialog {
            Title = "送信完了",
            Content = body,
            CloseButtonText = "閉じる",
            XamlRoot = xamlRoot,
        };
        await DialogHost.ShowAsync(done);
    }
}
