using Microsoft.UI.Xaml;

namespace PribeZa
{
    public sealed partial class LSSS_Login
    {
        /// <summary>
        /// Signs in at start (and from the retry button): refreshes the stored session or registers
        /// a guest, then finishes the start; an expired Google session or an account scheduled for
        /// deletion gets its own dialog, any other failure shows the retry button.
        /// </summary>
        async Task InitCloudAuthAsync()
        {
            RetryAuthButton.Visibility = Visibility.Collapsed;
            AccountStatusText.Text = "サーバーに接続しています...";
            try
            {
                var auth = await cloudApi.EnsureAuthenticatedAsync();
                await CompleteStartupAuthAsync(auth.AuthType, auth.DisplayName);
            }
            catch (CloudApiException ex) when (ex.ErrorCode == CloudApiClient.SnsReauthRequiredCode)
            {
                await HandleSnsReauthRequiredAsync();
            }
            catch (CloudApiException ex) when (ex.Restorable)
            {
                await HandleRestorableAccountAsync();
            }
            catch (Exception ex)
            {
                AppLog.Warn("Login", "cloud sign-in failed", ex);
                AccountStatusText.Text = ex is CloudApiException api
                    ? "ログインできませんでした: " + DescribeApiError(api)
                    : "サーバーに接続できませんでした";
                RetryAuthButton.Visibility = Visibility.Visible;
                RefreshAccountUi();
            }
        }
    }
}
