/*
 * Turns cloud API failures into Japanese user messages and shows the account dialogs built on
 * them. The error and info dialog helpers both end in ShowOkDialogAsync and DialogHost; only the
 * error path reports telemetry first. The Google login and link flows each start with
 * WaitBrowserFlowAsync, which runs the browser OAuth flow behind a cancellable waiting dialog, and
 * then exchange the callback through SessionManager's CloudApi. Some API errors lead from one flow
 * into another: a restorable deleted account retries login with restore, and an already-linked
 * Google account offers a plain login. EnsureSnsAccountAsync and ShowChangeNameDialogAsync build
 * on these helpers for guest-versus-SNS account checks and display-name edits.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>
/// Shared UI helpers for cloud account flows.
/// </summary>
public static class CloudAccountUi
{
    /// <summary>
    /// Maps a cloud API error code to a user-facing message.
    /// </summary>
    public static string DescribeApiError(CloudApiException ex) => ex.ErrorCode switch
    {
        "room_full" => "ルームが満員です。",
        "room_limit_reached" => "現在のプランで同時に作成できるルーム数の上限に達しています。",
        "wrong_password" => "パスワードが違います。",
        "password_rate_limited" => "パスワードの入力失敗が続いたため、一時的に入室を停止しています。10分ほど待ってから再試行してください。",
        "rate_limited" => "操作が集中しているため、サーバーが一時的に受け付けていません。"
                          + DescribeWait(ex.RetryAfterSeconds)
                          + "待ってから、もう一度お試しください。",
        "room_not_found" => "ルームが存在しないか、すでに閉じられています。",
        "banned" => "このルームへの入室が禁止されています。",
        "plan_feature_unavailable" => "この機能は現在のプランでは利用できません。",
        "sns_required" => "この操作には Google 連携が必要です。",
        "invite_invalid" => "この招待リンクは無効か、有効期限が切れています。",
        "not_a_member" => "このルームのメンバーではありません。",
        "name_change_limit" => "ゲストアカウントの名前変更は 1 回までです。",
        "account_deleted" => "このアカウントは削除予定です。",
        "account_disabled" => "このアカウントは利用を停止されています。",
        "sns_already_linked" => "この Google アカウントは既に別のユーザーに紐付けられています。",
        "account_already_linked" => "このアカウントは既に Google と連携しています。",
        "diag_quota_exceeded" => "送信済みの診断が上限に達しているため、これ以上送れません。サポートへお問い合わせください。",
        "sns_reauth_required" => "Google アカウントのログインが切れました。起動画面の「Google でログイン」からログインし直してください。",
        "too_large" or "invalid_dimensions" or "invalid_format" => "画像の形式またはサイズが登録できる範囲を超えています。",
        "guest_not_allowed" => "アバターの登録には Google アカウントの連携が必要です。",
        "avatar_storage_unavailable" => "サーバー側で画像の保存先が使えません。時間をおいて再試行してください。",
        "network_error" => "サーバーに接続できません。ネットワークを確認してください。",
        "timeout" => "サーバーの応答がありません。時間をおいて再試行してください。",
        _ => $"{ex.Message} ({ex.ErrorCode})",
    };

    /// <summary>
    /// Builds the wait phrase placed inside the rate_limited message, rounding up to the next unit.
    /// For example, 90 seconds gives (90 + 59) / 60 = 2 minutes, 3600 gives 1 hour, and 3601 gives
    /// (3601 + 3599) / 3600 = 2 hours. Null, zero or negative values fall back to a vague "a
    /// little" phrase.
    /// </summary>
    public static string DescribeWait(int? seconds)
        => seconds switch
        {
            null or <= 0 => "少し",
            < 60 => $"{seconds} 秒ほど",
            < 3600 => $"{(seconds.Value + 59) / 60} 分ほど",
            _ => $"{(seconds.Value + 3599) / 3600} 時間ほど",
        };

    /// <summary>
    /// Error dialog. Reports ErrorShown before showing: with telemetryCode
    /// when the call site passes one, otherwise derived from the caller's
    /// own source location.
    /// </summary>
    public static async Task ShowErrorDialogAsync(
        XamlRoot xamlRoot, string title, string message,
        string? telemetryCode = null,
        [CallerFilePath] string callerFile = "",
        [CallerMemberName] string callerMember = "")
    {
        // Telemetry is sent before the dialog opens, so it is recorded even if the dialog never
        // closes. An explicit code takes priority over the caller's location.
        if (telemetryCode != null)
            Telemetry.ErrorShown(telemetryCode);
        else
            Telemetry.ErrorShownFrom(callerFile, callerMember);
        // Passes on the caller location captured at this method's call site, so DialogHost sees
        // where the error came from and not this helper.
        await ShowOkDialogAsync(xamlRoot, title, message, telemetryCode, callerFile, callerMember);
    }

    /// <summary>
    /// Informational OK dialog. Reports no ErrorShown; the telemetry id and
    /// the caller's location are only passed on to DialogHost.
    /// </summary>
    public static Task ShowInfoDialogAsync(
        XamlRoot xamlRoot, string title, string message,
        string? telemetryId = null,
        [CallerFilePath] string callerFile = "",
        [CallerMemberName] string callerMember = "")
        => ShowOkDialogAsync(xamlRoot, title, message, telemetryId, callerFile, callerMember);

    /// <summary>
    /// Common path for the error and info dialogs: one OK button and no telemetry of its own.
    /// </summary>
    private static async Task ShowOkDialogAsync(
        XamlRoot xamlRoot, string title, string message,
        string? telemetryCode, string callerFile, string callerMember)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
            XamlRoot = xamlRoot,
        };
        // The telemetry code and caller location go to DialogHost unchanged. Whether it uses them
        // is decided there.
        await DialogHost.ShowAsync(dialog, telemetryCode, callerFile, callerMember);
    }

    /// <summary>
    /// Google SNS login via the system browser. Opens the consent page,
    /// completes the exchange when the callback lands, and (on a restorable
    /// deleted account) offers to restore. Shows its own result/error dialogs.
    /// </summary>
    public static async Task<bool> RunGoogleLoginAsync(XamlRoot xamlRoot, bool restore = false)
    {
        // Null covers cancel, timeout and failure. WaitBrowserFlowAsync has already shown any
        // error that needed reporting, so this method only returns false.
        var callback = await WaitBrowserFlowAsync(xamlRoot, "Google でログイン");
        if (callback == null)
            return false;

        try
        {
            // The restore flag goes with the exchange, so a restore attempt and a normal login
            // follow the same call.
            var result = await SessionManager.Instance.CloudApi.ExchangeSnsAsync(
                callback.Code, callback.CodeVerifier, callback.State, restore);
            await ShowInfoDialogAsync(xamlRoot, restore ? "復旧しました" : "ログインしました",
                (restore ? "アカウントの削除を取り消しました。\n" : "Google アカウントでログインしました。\n")
                + $"表示名: {result.DisplayName}");
            return true;
        }
        catch (CloudApiException ex) when (!restore
            && ex.ErrorCode == "account_deleted" && ex.Restorable)
        {
            // Reached only on a first, non-restore attempt. Accepting reruns the whole browser
            // flow with restore set to true. The exception filter excludes restore attempts, so
            // this recursion happens at most once.
            var dialog = new ContentDialog
            {
                Title = "アカウントの復旧",
                Content = "このアカウントは削除予定になっています。\n"
                          + "削除を取り消して復旧しますか？\n(確認のため、もう一度 Google でログインします)",
                PrimaryButtonText = "復旧する",
                CloseButtonText = "キャンセル",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = xamlRoot,
            };
            var choice = await DialogHost.ShowAsync(dialog);
            if (choice == ContentDialogResult.Primary)
                return await RunGoogleLoginAsync(xamlRoot, restore: true);
            return false;
        }
        catch (CloudApiException ex)
        {
            // Any other API error ends here, including account_deleted when it is not restorable
            // or when the restore attempt itself fails.
            await ShowErrorDialogAsync(xamlRoot, "ログインできませんでした", DescribeApiError(ex));
            return false;
        }
    }

    /// <summary>Links Google to the current guest account (browser flow).</summary>
    public static async Task<bool> RunGoogleLinkAsync(XamlRoot xamlRoot)
    {
        var callback = await WaitBrowserFlowAsync(xamlRoot, "Google アカウントを連携");
        if (callback == null)
            return false;

        try
        {
            // Links the Google login from the callback to the account of the current session.
            await SessionManager.Instance.CloudApi.LinkSnsAsync(
                callback.Code, callback.CodeVerifier, callback.State);
            await ShowInfoDialogAsync(xamlRoot, "連携しました",
                "Google アカウントを連携しました。\n"
                + "名前の変更が無制限になり、アイコンやアバターを設定できるようになります。");
            return true;
        }
        catch (CloudApiException ex) when (ex.StatusCode == 409
            && ex.ErrorCode == "sns_already_linked")
        {
            // Offer to log in with the account that already owns this Google login.
            var dialog = new ContentDialog
            {
                Title = "既に使用されている Google アカウントです",
                Content = "この Google アカウントは既に使用されています。\n"
                          + "そちらのアカウントでログインし直しますか？\n"
                          + "(現在のゲストデータは引き継がれません)",
                PrimaryButtonText = "ログインし直す",
                CloseButtonText = "キャンセル",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = xamlRoot,
            };
            // The default button is Close, so only an explicit choice switches to the login flow.
            // The result of that login is returned as this method's result.
            var choice = await DialogHost.ShowAsync(dialog);
            if (choice == ContentDialogResult.Primary)
                return await RunGoogleLoginAsync(xamlRoot);
            return false;
        }
        catch (CloudApiException ex)
        {
            await ShowErrorDialogAsync(xamlRoot, "連携できませんでした", DescribeApiError(ex));
            return false;
        }
    }

    /// <summary>
    /// Ensures the caller is a Google (SNS) account, offering to link when
    /// it is a guest. Returns whether the caller may proceed.
    /// </summary>
    public static async Task<bool> EnsureSnsAccountAsync(
        XamlRoot xamlRoot, string whatFor, string benefit)
    {
        // Accounts that are already SNS pass straight through without any dialog.
        if (SessionManager.Instance.CloudApi.Store.AuthType == "sns")
            return true;

        var dialog = new ContentDialog
        {
            Title = $"{whatFor}には Google 連携が必要です",
            Content = $"{benefit}\n\nGoogle アカウントを連携すると使えるようになります。\n"
                      + "いまのデータ (表示名・設定) はそのまま引き継がれます。",
            PrimaryButtonText = "Google アカウントを連携",
            CloseButtonText = "あとで",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        var choice = await DialogHost.ShowAsync(dialog);
        if (choice != ContentDialogResult.Primary)
            return false;
        // Both conditions must hold. The store is read again after linking, so a path that ends in
        // a different login still has to leave an SNS session behind.
        return await RunGoogleLinkAsync(xamlRoot)
            && SessionManager.Instance.CloudApi.Store.AuthType == "sns";
    }

    /// <summary>
    /// Opens the browser flow and shows a waiting dialog until the callback
    /// arrives. Returns null on cancel, timeout, or failure (failures other
    /// than explicit cancel show their own error dialog).
    /// </summary>
    private static async Task<CloudOAuthBroker.OAuthCallback?> WaitBrowserFlowAsync(
        XamlRoot xamlRoot, string title)
    {
        // The token is cancelled only when the user closes the waiting dialog first. The source is
        // disposed when this method returns.
        using var cts = new CancellationTokenSource();
        var waitDialog = new ContentDialog
        {
            Title = title,
            Content = new TextBlock
            {
                Text = "ブラウザで Google ログインを完了してください。\n完了するとこの画面は自動的に閉じます。",
                TextWrapping = TextWrapping.Wrap,
            },
            CloseButtonText = "キャンセル",
            XamlRoot = xamlRoot,
        };

        var flowTask = CloudOAuthBroker.Instance.BeginGoogleLoginAsync(
            AppSetting.Instance.cloudSetting.apiBaseUrl, cts.Token);
        // The flow task and the dialog run at the same time. The returned handle exposes the
        // dialog's result task and a way to close the dialog.
        var waitPending = DialogHost.Show(waitDialog);

        // If the flow finishes first (callback/failure), close the wait
        // dialog ourselves; if the user cancels first, abort the flow.
        var first = await Task.WhenAny(flowTask, waitPending.Result);
        // The dialog closed first, which means the user cancelled. The flow is cancelled and then
        // awaited, so its late exception is observed and not left unobserved.
        if (first != flowTask)
        {
            cts.Cancel();
            try
            {
                await flowTask;
            }
            catch (Exception)
            {
                // Flow task may complete with its own exception after cancel.
            }
            return null;
        }
        // The flow finished first, so the waiting dialog is closed from here.
        waitPending.Close();

        try
        {
            // Returns the callback, or rethrows the flow's exception. Only OAuthException is
            // caught below; any other exception goes to the caller.
            return await flowTask;
        }
        catch (CloudOAuthBroker.OAuthException ex)
        {
            // User-initiated cancel / consent denial are not errors to report.
            bool userCanceled = ex.Reason is "canceled" or "access_denied";
            // Reasons "canceled" and "access_denied" return null silently. Every other reason
            // shows its message.
            if (!userCanceled)
                await ShowErrorDialogAsync(xamlRoot, "ログインできませんでした", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 名前変更ダイアログを表示して変更を試みる。ゲストは 1 回
    /// まで (サーバー側で判定)。Google 連携済みはいつでも変更できる。
    /// 呼び出し元は返り値を見て表示を更新する。
    /// </summary>
    public static async Task<bool> ShowChangeNameDialogAsync(XamlRoot xamlRoot)
    {
        var session = SessionManager.Instance;
        var store = session.AuthStore;

        var nameBox = new TextBox
        {
            Text = store.DisplayName,
            MaxLength = 20,
            Header = "新しい名前 (1〜20 文字)",
        };
        var panel = new StackPanel { Spacing = 8, MinWidth = 320 };
        panel.Children.Add(nameBox);
        // Guests see an extra note about the single rename. The server enforces that limit, not
        // this dialog.
        if (store.AuthType == "guest")
        {
            panel.Children.Add(new TextBlock
            {
                Text = "※ ゲストアカウントは名前を 1 回だけ変更できます。",
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionTextBlockStyle"],
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var dialog = new ContentDialog
        {
            Title = "名前の変更",
            Content = panel,
            PrimaryButtonText = "変更",
            CloseButtonText = "キャンセル",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };
        // Any close other than the primary button leaves the name unchanged and returns false.
        if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary)
            return false;

        var newName = nameBox.Text.Trim();
        // The name is checked after trimming, so input made only of spaces becomes length 0 and is
        // rejected. An unchanged name also returns false without calling the server.
        if (newName.Length is < 1 or > 20 || newName == store.DisplayName)
            return false;

        try
        {
            // Success returns true so the caller can refresh what it displays.
            await session.CloudApi.UpdateDisplayNameAsync(newName);
            return true;
        }
        catch (CloudApiException ex)
        {
            // For name_change_limit this shows a longer message than DescribeApiError, adding that
            // linking Google removes the limit. Other errors use the shared mapping.
            var message = ex.ErrorCode == "name_change_limit"
                ? "ゲストアカウントの名前変更は 1 回までです。\nGoogle アカウントを連携すると、いつでも変更できるようになります。"
                : DescribeApiError(ex);
            await ShowErrorDialogAsync(xamlRoot, "名前を変更できませんでした", message);
            return false;
        }
    }
}
