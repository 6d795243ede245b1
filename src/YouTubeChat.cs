using System.Text.Json;
using System.Text.Json.Nodes;

namespace PribeZa;

/// <summary>
/// One chat row as the renderer wants it: who, what, when, style. Money decoding,
/// timestamps, and emoji-runs-vs-image-runs all happen before this so the WebView2
/// page (and the SyncPlayer live chat) only has to draw boxes.
/// </summary>
internal sealed class YouTubeChatMessage
{
    /// <summary>Chat-item id — unique per message, and the dedup key across the replay/poll overlap.</summary>
    public required string Id { get; init; }
    /// <summary>
    /// Settable after construction, unlike the other author fields, so the name can be replaced on
    /// an existing row.
    /// </summary>
    public string Author { get; set; } = "";
    public string AuthorChannelId { get; init; } = "";
    public string AuthorPhotoUrl { get; init; } = "";
    /// <summary>Body with unknown runs already collapsed to their plain text (see <see cref="ExtractRuns"/>).</summary>
    public string Text { get; init; } = "";
    /// <summary>"" for an ordinary message, otherwise the money figure exactly as YouTube formats it ("¥1,500").</summary>
    public string Amount { get; init; } = "";
    /// <summary>
    /// Microseconds, so divide by 1000 for milliseconds: 1700000000000000 becomes 1700000000000.
    /// </summary>
    public long TimestampUsec { get; init; }
    public YouTubeChatKind Kind { get; init; }
    public YouTubeChatRoles Roles { get; init; }
    /// <summary>Card accent (alpha forced opaque), 0 = renderer default; YouTube sends SIGNED values here.</summary>
    public uint AccentArgb { get; init; }
    /// <summary>Monotonic client-side stamp — what catchUpMs filters on, since the host clock has no say in it.</summary>
    public long Seq { get; set; }
    /// <summary>
    /// Local receive time in milliseconds; Seq, not this, is what ordering and catch-up rely on.
    /// </summary>
    public long ReceivedMs { get; set; }

    /// <summary>
    /// A YouTube text (simpleText, or runs) as plain text: a standard emoji run is its character,
    /// a channel's own emoji its first shortcut (":_name:").
    /// </summary>
    internal static string ExtractRuns(JsonNode? text)
    {
        if (text?["simpleText"] is { } simple) return YouTubeLiveParser.Str(simple);
        var plain = new System.Text.StringBuilder();
        foreach (var run in text?["runs"] as JsonArray ?? [])
        {
            var emoji = run?["emoji"];
            plain.Append(emoji == null ? YouTubeLiveParser.Str(run?["text"])
                : emoji["isCustomEmoji"] is JsonValue custom && custom.GetValue<bool>() ? YouTubeLiveParser.Str(emoji["shortcuts"]?[0])
                : YouTubeLiveParser.Str(emoji["emojiId"]));
        }
        return plain.ToString();
    }
}

internal sealed class YouTubeChatPage
{
    public string ClientVersion { get; init; } = "";
    public string TopContinuation { get; init; } = "";
    public string AllContinuation { get; init; } = "";
    public List<YouTubeChatMessage> InitialMessages { get; } = new();
    public string DisabledMessage { get; init; } = "";
    /// <summary>
    /// Chat exists when at least one continuation is non-empty; an empty page with a
    /// DisabledMessage has neither.
    /// </summary>
    public bool HasChat => TopContinuation.Length > 0 || AllContinuation.Length > 0;
}

internal sealed class YouTubeChatPoll
{
    /// <summary>
    /// Delay in milliseconds that the next poll waits for, as returned with this page.
    /// </summary>
    public int TimeoutMs { get; set; }
    public List<YouTubeChatMessage> Messages { get; } = new();
    /// <summary>Deletions use the same two addon lists YouTube reads, split the same way its reducers split them.</summary>
    public List<string> RemovedIds { get; } = new();
    /// <summary>
    /// Authors whose every message is removed, kept apart from single-message ids in RemovedIds.
    /// </summary>
    public List<string> RemovedAuthors { get; } = new();
    public string NextContinuation { get; set; } = "";
    /// <summary>
    /// An empty NextContinuation means the stream gave no further page, so polling stops here.
    /// </summary>
    public bool Ended => NextContinuation.Length == 0;
}

/// <summary>
/// Not <see cref="YouTubeChannel"/>, which means "/channel/&lt;id&gt;" here and so cannot name
/// a HANDLE: that aside is youtube.com/@name, the only URL the incognito probe can even
/// load — a brand account only has one when its handle was settled.
/// </summary>
internal sealed record YouTubeAccountChannel(string Handle, string PageId, bool Selected);

/// <summary>
/// Enough to chat under and know what we're looking at: whether it's on the air, the live
/// viewer count for a header and the "n 人が見ています" line. Null means YouTube didn't show it.
/// </summary>
internal sealed class YouTubeVideoInfo
{
    public bool IsLive { get; init; }
    /// <summary>
    /// Null when the count was not shown, which differs from a shown count of zero.
    /// </summary>
    public long? Viewers { get; init; }
    public long? Likes { get; init; }
    public string Title { get; init; } = "";
    public string ChannelName { get; init; } = "";
    /// <summary>Needed for subscribing, which goes through the page's own script and needs the real UC id rather than the @handle the URL is built from.</summary>
    public string ChannelId { get; init; } = "";
    public long? Subscribers { get; init; }
}
