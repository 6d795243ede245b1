/*
 * Polls the server for operator replies to the user's diagnostics reports and keeps the
 * unread-notice state that the UI reads. The shared fields are read and written under one lock,
 * because refreshes can finish on thread-pool threads from both the timer and direct calls. Start
 * arms the timer and performs the first fetch. RefreshAsync updates the state, while
 * DismissNotice, MarkAllRead and SetViewing change what the notice shows.
 */
namespace PribeZa;

// 問い合わせへの運営からの返信の照会・知らせ表示。
// 照会は起動時と 30 分ごとに行う。状態は gate の内側で読み書きする。
internal static class DiagReplyInbox {
    public static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(30);
    static readonly object gate = new();
    static readonly DiagReplyNoticeState state = new();
    static System.Threading.Timer? timer;
    static DateTime lastFetchedUtc;
    static string lastError = "";
    static bool viewing;

    // 閲覧中は知らせを出さない。
    public static bool ShouldShowNotice { get { lock (gate) return state.ShouldShow && !viewing; } }
    public static int UnreadCount { get { lock (gate) return state.UnreadCount; } }
    public static string NoticeMessage {
        get { lock (gate) return DiagReplyNoticeState.NoticeMessage(state.UnreadCount, state.NewestUnreadDiagId); }
    }
    public static bool IsViewing { get { lock (gate) return viewing; } }

    // 30 分ごとの照会タイマーを始め、最初の照会はすぐ行う。
    public static Task Start() {
        lock (gate) {
            // Created only once, but each Start call still refreshes. The due time equals the
            // period, so the first timer fetch comes 30 minutes later; the immediate fetch is the
            // direct call below.
            timer ??= new System.Threading.Timer(_ => TaskExtensions.Forget(RefreshAsync(), "DiagReplyInbox.Poll"), null, PollInterval, PollInterval);
        }
        return RefreshAsync();
    }

    // 返信を照会する。未ログインなら状態を消して null を返す。失敗時も null を返す。
    public static async Task<CloudApiClient.DiagReplyInboxResult?> RefreshAsync(CancellationToken ct = default) {
        var api = SessionManager.Instance.CloudApi;
        // Without a verified session and token the state is cleared, so a signed-out user sees no
        // notice.
        if (!api.HasVerifiedSession || string.IsNullOrEmpty(api.Store.Jwt)) {
            lock (gate) {
                state.Clear();
            }
            return null;
        }
        // Captured before the await so that an account switch during the request can be detected.
        var userId = api.Store.UserId;
        try {
            // SentAt is compared as an ordinal string, so the newest message is picked only when
            // every timestamp shares one sortable format.
            var result = await api.GetDiagRepliesAsync(ct).ConfigureAwait(false);
            // 運営からの未読メッセージのうち最新のもの
            var unread = result.Threads.SelectMany(t => t.Messages.Select(m => (t, m)))
                .Where(x => x.m.Author == "operator" && x.m.ReadAt is null)
                .OrderByDescending(x => x.m.SentAt, StringComparer.Ordinal)
                .FirstOrDefault();
            lock (gate) {
                // 照会中にアカウントが変わっていたら結果を反映しない
                if (api.Store.UserId == userId) {
                    // When no unread operator message exists, the default tuple has null t and m,
                    // so both ids passed on are null. A discarded result for a switched account
                    // still updates the fetch time below.
                    state.Apply(userId, result.UnreadCount, unread.m?.Id, unread.t?.DiagId);
                }
                lastFetchedUtc = DateTime.UtcNow;
                lastError = "";
            }
            if (result.UnreadCount is > 0)
                AppLog.Info("DiagReply", $"unread replies: {result.UnreadCount}");
            return result;
        } catch (Exception ex) {
            // Only the exception type name is kept for the snapshot; the full exception goes to
            // the log.
            lock (gate) { lastError = ex.GetType().Name; }
            AppLog.Warn("DiagReply", "fetch failed", ex);
            return null;
        }
    }

    public static void DismissNotice() { lock (gate) state.Dismiss(); }
    public static void SetViewing(bool value) { lock (gate) viewing = value; }
    public static void MarkAllRead() { lock (gate) state.MarkAllRead(); }

    // 診断用の状態スナップショット
    public static object Capture() {
        lock (gate) {
            // A snapshot built under the lock. lastFetchedUtc is null before the first successful
            // fetch and is otherwise round-trip ISO 8601 text.
            return new {
                started = timer is not null,
                state.UnreadCount,
                state.NewestUnreadDiagId,
                noticeShown = state.ShouldShow && !viewing,
                viewing,
                lastFetchedUtc = lastFetchedUtc == default ? null : lastFetchedUtc.ToString("o"),
                lastError,
            };
        }
    }
}
