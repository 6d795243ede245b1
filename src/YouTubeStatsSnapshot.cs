/*
 * Holds one read-only view of a live stream's counters and feed status. The properties are
 * init-only, so each change needs a new instance, and Empty serves as the shared starting value.
 */
namespace PribeZa;

// 直播現況的不可變快照：按讚數 / 訂閱數 / 觀眾數等隨時會變的數值與連線狀態。
internal sealed class YouTubeStatsSnapshot
{
    /// <summary>預設值：狀態為 Empty。</summary>
    public static readonly YouTubeStatsSnapshot Empty = new() { Status = YouTubeFeedStatus.Empty };

    /// <summary>連線狀態。</summary>
    public YouTubeFeedStatus Status { get; init; }

    /// <summary>正在抽哪一場直播；空字串 = 沒有。</summary>
    public string VideoId { get; init; } = "";

    /// <summary>狀態提示文字。</summary>
    public string StatusText { get; init; } = "";

    /// <summary>
    /// Like the other text fields, this defaults to an empty string rather than null, so readers
    /// can check Length without a null test.
    /// </summary>
    public string Title { get; init; } = "";

    public string ChannelName { get; init; } = "";

    public string ChannelId { get; init; } = "";

    /// <summary>按讚數；null = 無資料。</summary>
    public long? Likes { get; init; }

    /// <summary>訂閱數；null = 無資料。</summary>
    public long? Subscribers { get; init; }

    /// <summary>訂閱數是否為精確值。</summary>
    public bool SubscribersExact { get; init; }

    /// <summary>訂閱數精確度的說明文字。</summary>
    public string ExactNote { get; init; } = "";

    /// <summary>觀眾人數；null = 無資料。</summary>
    public long? Viewers { get; init; }

    /// <summary>是否已登入。</summary>
    public bool SignedIn { get; init; }
}
