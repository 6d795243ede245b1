/*
 * Sets the viewing flag before loading and clears it in finally, so it is reset even when the
 * fetch or the dialog throws. After the dialog closes, it gathers the operator messages that have
 * no ReadAt and sends their ids to the server; the local unread state is cleared only once that
 * call succeeds, and a failure is logged and leaves the messages unread.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

// 運営からの返信を読むダイアログ。開いている間は知らせを出さず、閉じたら運営の未読を既読にする。
internal static class DiagReplyUi
{
    public static async Task ShowAsync(XamlRoot xamlRoot)
    {
        DiagReplyInbox.SetViewing(true);
        try
        {
            var result = await DiagReplyInbox.RefreshAsync();
            var list = new StackPanel { Spacing = 12 };
            // A null result means the refresh failed, which gets its own text rather than the
            // empty-list text.
            if (result is null || result.Threads.Length == 0)
                list.Children.Add(new TextBlock { Text = result is null ? "返信を読み込めませんでした。" : "返信はまだありません。", TextWrapping = TextWrapping.Wrap });
            // A null result counts as no threads, so the loop is skipped.
            foreach (var thread in result?.Threads ?? [])
            {
                list.Children.Add(new TextBlock
                {
                    Text = $"問い合わせ {thread.DiagId}  {thread.Report.CreatedAt}",
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                });
                if (!string.IsNullOrEmpty(thread.Report.Comment))
                    list.Children.Add(new TextBlock { Text = thread.Report.Comment, TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
                foreach (var m in thread.Messages)
                {
                    string who = m.Author == "operator" ? "運営" : "あなた";
                    list.Children.Add(new TextBlock { Text = $"{who} ({m.SentAt}): {m.Body}", TextWrapping = TextWrapping.Wrap });
                }
            }
            var dialog = new ContentDialog
            {
                Title = "問い合わせへの返信",
                Content = new ScrollViewer { Content = list, MaxHeight = 480 },
                CloseButtonText = "閉じる",
                XamlRoot = xamlRoot,
            };
            await dialog.ShowAsync();

            // The ids come from the data loaded before the dialog opened, so messages that arrive
            // while it is open stay unread.
            var unreadIds = (result?.Threads ?? [])
                .SelectMany(t => t.Messages)
                .Where(m => m.Author == "operator" && m.ReadAt is null)
                .Select(m => m.Id)
                .ToList();
            // When nothing is unread, no server call is made.
            if (unreadIds.Count > 0)
            {
                try
                {
                    await SessionManager.Instance.CloudApi.MarkDiagRepliesReadAsync(unreadIds);
                    // This runs only after the server accepted the ids.
                    DiagReplyInbox.MarkAllRead();
                }
                catch (Exception ex) { AppLog.Warn("DiagReply", "mark read failed", ex); }
            }
        }
        finally
        {
            DiagReplyInbox.SetViewing(false);
        }
    }
}
