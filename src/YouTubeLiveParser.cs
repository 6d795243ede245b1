using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PribeZa;

/// <summary>A read of YouTube that failed, with the reason the gate's failure callback hears.</summary>
internal sealed class YouTubeLiveException(YouTubeLiveFailure failure, string message) : Exception(message)
{
    public YouTubeLiveFailure Failure { get; } = failure;
}

/// <summary>Checks on values read from YouTube live chat data, and the reading of its pages and JSON.</summary>
internal static class YouTubeLiveParser
{
    /// <summary>True for an https address on one of YouTube's avatar image hosts.</summary>
    public static bool IsIconUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.Host is "yt3.ggpht.com" or "yt4.ggpht.com" or "yt3.googleusercontent.com" or "lh3.googleusercontent.com";

    /// <summary>
    /// The live chat page (live_chat?v=): the client version from ytcfg, and from ytInitialData the
    /// view selector's top and all continuations and the messages already shown, or the notice
    /// that stands in the chat's place when it is turned off.
    /// </summary>
    public static YouTubeChatPage ReadChatPage(string html)
    {
        var data = PageObject(html, "ytInitialData") ?? throw new YouTubeLiveException(YouTubeLiveFailure.NoInitialData, "チャットのページが読めません");
        var version = Regex.Match(html, "\"INNERTUBE_CLIENT_VERSION\":\"([^\"]+)\"").Groups[1].Value;
        var chat = data["contents"]?["liveChatRenderer"] ?? data["continuationContents"]?["liveChatContinuation"];
        if (chat == null)
        {
            var disabled = YouTubeChatMessage.ExtractRuns(data["contents"]?["messageRenderer"]?["text"]);
            return disabled.Length > 0
                ? new YouTubeChatPage { ClientVersion = version, DisabledMessage = disabled }
                : throw new YouTubeLiveException(YouTubeLiveFailure.NoChatRenderer, "チャットがありません");
        }
        var views = chat["header"]?["liveChatHeaderRenderer"]?["viewSelector"]?["sortFilterSubMenuRenderer"]?["subMenuItems"]?.AsArray();
        string Reload(int i) => views?.Count > i ? Str(views[i]?["continuation"]?["reloadContinuationData"]?["continuation"]) : "";
        var page = new YouTubeChatPage
        {
            ClientVersion = version,
            TopContinuation = Reload(0) is { Length: > 0 } top ? top : Continuation(chat["continuations"]).Token,
            AllContinuation = Reload(1),
        };
        if (!page.HasChat) throw new YouTubeLiveException(YouTubeLiveFailure.NoContinuation, "チャットの続きがありません");
        ReadActions(chat["actions"], page.InitialMessages, null, null);
        return page;
    }

    /// <summary>One get_live_chat answer; without a continuation the chat has ended.</summary>
    public static YouTubeChatPoll ReadPoll(JsonNode? data)
    {
        var poll = new YouTubeChatPoll();
        var chat = data?["continuationContents"]?["liveChatContinuation"];
        if (chat == null) return poll;
        (poll.NextContinuation, poll.TimeoutMs) = Continuation(chat["continuations"]);
        ReadActions(chat["actions"], poll.Messages, poll.RemovedIds, poll.RemovedAuthors);
        return poll;
    }

    /// <summary>
    /// A watch page (or a channel's /live page): the video from ytInitialPlayerResponse, and from
    /// ytInitialData its live viewers, likes and the channel's subscribers. A channel page with no
    /// video is a channel that is not live (empty video id).
    /// </summary>
    public static (string VideoId, YouTubeVideoInfo Info) ReadWatchPage(string html, bool channel)
    {
        var details = PageObject(html, "ytInitialPlayerResponse")?["videoDetails"];
        var data = PageObject(html, "ytInitialData");
        var videoId = Str(details?["videoId"]);
        if (videoId.Length == 0)
        {
            var title = Str(data?["metadata"]?["channelMetadataRenderer"]?["title"]);
            return channel && title.Length > 0 ? ("", new YouTubeVideoInfo { ChannelName = title })
                : throw new YouTubeLiveException(channel ? YouTubeLiveFailure.NoChannelInfo : YouTubeLiveFailure.NoVideoInfo, "動画の情報が読めません");
        }
        var live = details?["isLive"] is JsonValue flag && flag.GetValue<bool>();
        var views = Find(data, "videoViewCountRenderer");
        return (videoId, new YouTubeVideoInfo
        {
            IsLive = live,
            Viewers = live ? Count(Str(views?["originalViewCount"])) ?? Count(YouTubeChatMessage.ExtractRuns(views?["viewCount"])) : null,
            Likes = Count(Str(Find(data, "likeCountIfIndifferentNumber"))),
            Title = Str(details?["title"]),
            ChannelName = Str(details?["author"]),
            ChannelId = Str(details?["channelId"]),
            Subscribers = Count(YouTubeChatMessage.ExtractRuns(Find(data, "subscriberCountText"))),
        });
    }

    /// <summary>The channel's name from a browse answer for its id.</summary>
    public static string ReadChannelName(JsonNode? data) =>
        Str(data?["metadata"]?["channelMetadataRenderer"]?["title"]) is { Length: > 0 } name ? name
            : throw new YouTubeLiveException(YouTubeLiveFailure.NoChannelInfo, "チャンネルの名前が読めません");

    /// <summary>The signed-in account's name from an account_menu answer; empty when it has none.</summary>
    public static string ReadAccountName(JsonNode? data) =>
        YouTubeChatMessage.ExtractRuns(Find(data, "activeAccountHeaderRenderer")?["accountName"]);

    /// <summary>A shown count: "1,234", "1.2K", "チャンネル登録者数 1.23万人"; null when there is no number.</summary>
    public static long? Count(string text)
    {
        var m = Regex.Match(text, @"(\d[\d,]*(?:\.\d+)?)([KMB万億](?![A-Za-z]))?");
        if (!m.Success || !double.TryParse(m.Groups[1].Value.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return null;
        return (long)Math.Round(n * m.Groups[2].Value switch { "K" => 1e3, "M" => 1e6, "B" => 1e9, "万" => 1e4, "億" => 1e8, _ => 1 });
    }

    public static string Str(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    /// <summary>The object a page's script assigns to name (var name = {...} or window["name"] = {...}).</summary>
    private static JsonNode? PageObject(string html, string name)
    {
        var m = Regex.Match(html, @"(?:var\s+|window\[[""'])" + name + @"(?:[""']\])?\s*=\s*\{");
        if (!m.Success) return null;
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(html[(m.Index + m.Length - 1)..]));
        try { return JsonNode.Parse(ref reader); }
        catch (JsonException) { throw new YouTubeLiveException(YouTubeLiveFailure.BadJson, "ページの JSON が読めません"); }
    }

    /// <summary>The first property named key anywhere under node.</summary>
    private static JsonNode? Find(JsonNode? node, string key)
    {
        if (node is JsonObject o)
            foreach (var (k, v) in o)
                if ((k == key ? v : Find(v, key)) is { } hit) return hit;
        if (node is JsonArray a)
            foreach (var v in a)
                if (Find(v, key) is { } hit) return hit;
        return null;
    }

    /// <summary>The first continuation (invalidation, timed, reload or replay) and the wait it asks for.</summary>
    private static (string Token, int TimeoutMs) Continuation(JsonNode? continuations)
    {
        var data = continuations is JsonArray { Count: > 0 } list && list[0] is JsonObject first && first.Count > 0 ? first.First().Value : null;
        return (Str(data?["continuation"]), data?["timeoutMs"] is JsonValue t ? t.GetValue<int>() : 0);
    }

    /// <summary>
    /// Added chat items become messages; deletions go the way YouTube's reducers split them: one
    /// message (markChatItemAsDeleted, removeChatItem) or all of an author's (…ByAuthor).
    /// </summary>
    private static void ReadActions(JsonNode? actions, List<YouTubeChatMessage> messages, List<string>? removedIds, List<string>? removedAuthors)
    {
        foreach (var action in actions as JsonArray ?? [])
        {
            if (action?["addChatItemAction"]?["item"] is JsonObject { Count: > 0 } item && Message(item.First().Key, item.First().Value) is { } message)
                messages.Add(message);
            if (Str(action?["markChatItemAsDeletedAction"]?["targetItemId"] ?? action?["removeChatItemAction"]?["targetItemId"]) is { Length: > 0 } id)
                removedIds?.Add(id);
            if (Str(action?["markChatItemsByAuthorAsDeletedAction"]?["externalChannelId"] ?? action?["removeChatItemByAuthorAction"]?["externalChannelId"]) is { Length: > 0 } channel)
                removedAuthors?.Add(channel);
        }
    }

    private static YouTubeChatMessage? Message(string renderer, JsonNode? r)
    {
        YouTubeChatKind? kind = renderer switch
        {
            "liveChatTextMessageRenderer" => YouTubeChatKind.Text,
            "liveChatPaidMessageRenderer" => YouTubeChatKind.SuperChat,
            "liveChatPaidStickerRenderer" => YouTubeChatKind.SuperSticker,
            "liveChatMembershipItemRenderer" => YouTubeChatKind.Membership,
            "liveChatSponsorshipsGiftPurchaseAnnouncementRenderer" => YouTubeChatKind.Gift,
            _ => null,
        };
        if (kind == null || Str(r?["id"]) is not { Length: > 0 } id) return null;
        // A gift names its giver in its header.
        var author = r?["header"]?["liveChatSponsorshipsHeaderRenderer"] ?? r;
        var roles = YouTubeChatRoles.None;
        foreach (var badge in author?["authorBadges"] as JsonArray ?? [])
        {
            var b = badge?["liveChatAuthorBadgeRenderer"];
            roles |= b?["customThumbnail"] != null ? YouTubeChatRoles.Member : Str(b?["icon"]?["iconType"]) switch
            {
                "OWNER" => YouTubeChatRoles.Owner,
                "MODERATOR" => YouTubeChatRoles.Moderator,
                "VERIFIED" => YouTubeChatRoles.Verified,
                _ => YouTubeChatRoles.None,
            };
        }
        var photos = author?["authorPhoto"]?["thumbnails"] as JsonArray;
        var accent = r?["bodyBackgroundColor"] ?? r?["backgroundColor"];
        return new YouTubeChatMessage
        {
            Id = id,
            Kind = kind.Value,
            Roles = roles,
            Author = YouTubeChatMessage.ExtractRuns(author?["authorName"]),
            AuthorChannelId = Str(r?["authorExternalChannelId"]),
            AuthorPhotoUrl = photos?.Count > 0 ? Str(photos[^1]?["url"]) : "",
            Text = YouTubeChatMessage.ExtractRuns(r?["message"] ?? r?["headerSubtext"] ?? author?["primaryText"]),
            Amount = YouTubeChatMessage.ExtractRuns(r?["purchaseAmountText"]),
            TimestampUsec = long.TryParse(Str(r?["timestampUsec"]), out var usec) ? usec : 0,
            AccentArgb = accent is JsonValue argb ? unchecked((uint)argb.GetValue<long>()) | 0xFF000000 : 0,
        };
    }
}
