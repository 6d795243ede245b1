namespace PribeZa;

/// <summary>
/// Unread operator replies and whether the notice for them is shown. A dismissed notice comes back
/// only when a newer unread message arrives; another account starts afresh. The caller (DiagReplyInbox)
/// holds the lock.
/// </summary>
internal sealed class DiagReplyNoticeState {
    string? userId;
    string? newestUnreadMessageId;
    string? dismissedMessageId;

    public int UnreadCount { get; private set; }
    public string? NewestUnreadDiagId { get; private set; }
    public bool ShouldShow => UnreadCount > 0 && newestUnreadMessageId != dismissedMessageId;

    public void Apply(string? user, int unreadCount, string? newestMessageId, string? newestDiagId) {
        if (user != userId) {
            userId = user;
            dismissedMessageId = null;
        }
        UnreadCount = Math.Max(0, unreadCount);
        newestUnreadMessageId = newestMessageId;
        NewestUnreadDiagId = newestDiagId;
    }

    public void Clear() {
        userId = null;
        dismissedMessageId = null;
        MarkAllRead();
    }

    public void Dismiss() => dismissedMessageId = newestUnreadMessageId;

    public void MarkAllRead() {
        UnreadCount = 0;
        newestUnreadMessageId = null;
        NewestUnreadDiagId = null;
    }

    public static string NoticeMessage(int unreadCount, string? diagId) =>
        unreadCount <= 0 ? ""
        : string.IsNullOrEmpty(diagId) ? $"運営から返信が {unreadCount} 件届いています。"
        : $"運営から返信が {unreadCount} 件届いています（受付番号 {diagId}）。";

    public static string MenuLabel(int unreadCount) =>
        unreadCount > 0 ? $"運営からの返信 ({unreadCount})..." : "運営からの返信...";
}
