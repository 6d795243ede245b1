// Stand-in for YouTube (www.youtube.com), which can't be reached here. Loopback only, plain HTTP.
// One live video, in YouTube's own page and JSON shapes, for what YouTubeLiveHub reads: the live
// chat page (live_chat?v=: client version, the top/all continuations, recent messages), the
// continuation chain (youtubei/v1/live_chat/get_live_chat: messages added and removed since the
// continuation's stamp; no further continuation once the live is over), the watch page (also the
// channel's /live page) with the live viewers, likes and subscribers, channel names
// (youtubei/v1/browse) and the account menu for a request signed with the account's SAPISID
// (youtubei/v1/account/account_menu). Messages are kept in memory, added by a test or typed on the
// command line (Program.cs).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PribeZa.Stubs;

public sealed class YouTubeStandIn : IDisposable
{
    private sealed class Entry
    {
        public long Stamp;
        public long RemovedStamp;
        public string Id = "";
        public JsonObject Item = new();
    }

    private readonly HttpListener listener = new();
    private readonly object gate = new();
    private readonly List<Entry> chat = new();
    private long lastStamp;

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    public string VideoId { get; }
    public string Handle { get; set; } = "standin";
    public string ChannelId { get; } = ChannelIdOf("standin");
    public string Title { get; set; } = "スタンドインの配信";
    public string ChannelName { get; set; } = "スタンドイン";
    public string ClientVersion { get; set; } = "2.20250101.00.00";
    public long Viewers { get; set; } = 1234;
    public long Likes { get; set; } = 56;
    public long Subscribers { get; set; } = 7890;
    /// <summary>False once the live is over: the chain gives no further continuation.</summary>
    public bool Live { get; set; } = true;
    /// <summary>The wait each chat answer asks for before the next poll.</summary>
    public int TimeoutMs { get; set; } = 1000;
    /// <summary>Non-zero: every request is answered with this status.</summary>
    public int FailWith { get; set; }
    /// <summary>The signed-in account's SAPISID cookie and name.</summary>
    public string Sapisid { get; set; } = "";
    public string AccountName { get; set; } = "";
    /// <summary>Channel id → name of everyone who wrote.</summary>
    public Dictionary<string, string> Channels { get; } = new();
    /// <summary>get_live_chat requests answered.</summary>
    public int Polls { get; private set; }

    public YouTubeStandIn(string videoId = "standInLive", int port = 0)
    {
        VideoId = videoId;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        listener.Prefixes.Add(BaseUrl + "/");
        listener.Start();
        _ = LoopAsync();
    }

    public void Dispose()
    {
        try { listener.Stop(); listener.Close(); } catch { }
    }

    /// <summary>A chat message; withoutName leaves the author's name out, as YouTube sometimes does. Returns its id.</summary>
    public string AddMessage(string author, string text, bool withoutName = false)
    {
        lock (gate)
        {
            var entry = new Entry { Stamp = NextStamp(), Id = $"standin-{chat.Count + 1}" };
            var channel = ChannelIdOf(author);
            Channels[channel] = author;
            var renderer = new JsonObject
            {
                ["id"] = entry.Id,
                ["timestampUsec"] = entry.Stamp.ToString(CultureInfo.InvariantCulture),
                ["message"] = new JsonObject { ["runs"] = new JsonArray(new JsonObject { ["text"] = text }) },
                ["authorPhoto"] = new JsonObject { ["thumbnails"] = new JsonArray(new JsonObject { ["url"] = "https://yt4.ggpht.com/" + channel + "=s64", ["width"] = 64, ["height"] = 64 }) },
                ["authorExternalChannelId"] = channel,
            };
            if (!withoutName) renderer["authorName"] = new JsonObject { ["simpleText"] = author };
            entry.Item = new JsonObject { ["liveChatTextMessageRenderer"] = renderer };
            chat.Add(entry);
            return entry.Id;
        }
    }

    /// <summary>A moderator deletes the message: the chain tells it as markChatItemAsDeletedAction.</summary>
    public void RemoveMessage(string id)
    {
        lock (gate)
            foreach (var entry in chat.Where(e => e.Id == id && e.RemovedStamp == 0)) entry.RemovedStamp = NextStamp();
    }

    private long NextStamp() => lastStamp = Math.Max(lastStamp + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000);

    private static string ChannelIdOf(string name) =>
        "UC" + Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(name))).Replace('+', '-').Replace('/', '_')[..22];

    private static string Q(string text) => JsonValue.Create(text).ToJsonString();

    private async Task LoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }
            try
            {
                var body = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
                var (status, type, text) = FailWith != 0 ? (FailWith, "text/plain", "") : Answer(ctx.Request, body);
                var bytes = Encoding.UTF8.GetBytes(text);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = bytes.Length;
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
            catch { try { ctx.Response.Abort(); } catch { } }
        }
    }

    private (int Status, string Type, string Text) Answer(HttpListenerRequest req, string body)
    {
        const string Html = "text/html; charset=utf-8", Json = "application/json; charset=utf-8";
        var path = req.Url!.AbsolutePath;
        var v = req.QueryString["v"];
        var asked = body.Length > 0 ? JsonNode.Parse(body) : null;
        lock (gate)
        {
            if (path == "/live_chat" && v == VideoId) return (200, Html, ChatPage());
            if (path == "/watch" && v == VideoId) return (200, Html, WatchPage());
            if (path == $"/@{Handle}/live" || path == $"/channel/{ChannelId}/live")
                return (200, Html, Live ? WatchPage() : $"<script>var ytInitialData = {{\"metadata\":{{\"channelMetadataRenderer\":{{\"title\":{Q(ChannelName)}}}}}}};</script>");
            if (path == "/youtubei/v1/live_chat/get_live_chat" && long.TryParse((string?)asked?["continuation"], out var since))
                return (200, Json, Poll(since).ToJsonString());
            if (path == "/youtubei/v1/browse" && Channels.TryGetValue((string?)asked?["browseId"] ?? "", out var name))
                return (200, Json, $"{{\"metadata\":{{\"channelMetadataRenderer\":{{\"title\":{Q(name)}}}}}}}");
            if (path == "/youtubei/v1/account/account_menu")
                return Signed(req)
                    ? (200, Json, $"{{\"actions\":[{{\"openPopupAction\":{{\"popup\":{{\"multiPageMenuRenderer\":{{\"header\":{{\"activeAccountHeaderRenderer\":{{\"accountName\":{{\"simpleText\":{Q(AccountName)}}}}}}}}}}}}}}}]}}")
                    : (401, Json, "{}");
        }
        return (404, "text/plain", "");
    }

    /// <summary>
    /// A continuation carries the stamp of the newest item handed out with it; the next answer
    /// gives every item stamped at or after it, so one answer overlaps the last by that item.
    /// </summary>
    private static string Token(long stamp) => stamp.ToString(CultureInfo.InvariantCulture);

    private JsonObject Continuations(long stamp) => new()
    {
        ["continuations"] = new JsonArray(new JsonObject
        {
            ["invalidationContinuationData"] = new JsonObject { ["continuation"] = Token(stamp), ["timeoutMs"] = TimeoutMs },
        }),
    };

    private static JsonObject Added(Entry e) => new() { ["addChatItemAction"] = new JsonObject { ["item"] = e.Item.DeepClone() } };

    private string ChatPage()
    {
        var newest = chat.Count == 0 ? 0 : chat.Max(e => Math.Max(e.Stamp, e.RemovedStamp));
        var renderer = Continuations(newest);
        renderer["actions"] = new JsonArray(chat.Where(e => e.RemovedStamp == 0).TakeLast(50).Select(e => (JsonNode)Added(e)).ToArray());
        var views = new JsonArray(new[] { "上位のチャット", "チャット" }.Select(title => (JsonNode)new JsonObject
        {
            ["title"] = title,
            ["continuation"] = new JsonObject { ["reloadContinuationData"] = new JsonObject { ["continuation"] = Token(newest) } },
        }).ToArray());
        renderer["header"] = new JsonObject { ["liveChatHeaderRenderer"] = new JsonObject { ["viewSelector"] = new JsonObject { ["sortFilterSubMenuRenderer"] = new JsonObject { ["subMenuItems"] = views } } } };
        var data = new JsonObject { ["contents"] = new JsonObject { ["liveChatRenderer"] = renderer } };
        return $"<!DOCTYPE html><html><body><script>ytcfg.set({{\"INNERTUBE_CLIENT_VERSION\":{Q(ClientVersion)}}});</script>"
            + $"<script>window[\"ytInitialData\"] = {data.ToJsonString()};</script></body></html>";
    }

    private JsonObject Poll(long since)
    {
        Polls++;
        var actions = new JsonArray();
        var next = since;
        foreach (var e in chat)
        {
            if (e.RemovedStamp == 0 && e.Stamp >= since) actions.Add(Added(e));
            if (e.RemovedStamp > 0 && e.RemovedStamp >= since)
                actions.Add(new JsonObject { ["markChatItemAsDeletedAction"] = new JsonObject { ["targetItemId"] = e.Id } });
            next = Math.Max(next, Math.Max(e.Stamp, e.RemovedStamp));
        }
        var chatContinuation = Live ? Continuations(next) : new JsonObject();
        chatContinuation["actions"] = actions;
        return new JsonObject { ["continuationContents"] = new JsonObject { ["liveChatContinuation"] = chatContinuation } };
    }

    private string WatchPage()
    {
        string Shown(long n) => n.ToString("#,0", CultureInfo.InvariantCulture);
        var live = Live ? "true" : "false";
        return """
            <!DOCTYPE html><html><body>
            <script>var ytInitialPlayerResponse = {"videoDetails":{"videoId":VIDEO,"title":TITLE,"author":AUTHOR,"channelId":CHANNEL,"isLive":LIVE}};</script>
            <script>var ytInitialData = {"contents":{"twoColumnWatchNextResults":{"results":{"results":{"contents":[
            {"videoPrimaryInfoRenderer":{"viewCount":{"videoViewCountRenderer":{"viewCount":{"runs":[{"text":"SHOWNVIEWERS"},{"text":" 人が視聴中"}]},"isLive":LIVE,"originalViewCount":"VIEWERS"}},
             "videoActions":{"menuRenderer":{"topLevelButtons":[{"segmentedLikeDislikeButtonViewModel":{"likeCountEntity":{"likeCountIfIndifferentNumber":"LIKES"}}}]}}}},
            {"videoSecondaryInfoRenderer":{"owner":{"videoOwnerRenderer":{"subscriberCountText":{"simpleText":"チャンネル登録者数 SUBSCRIBERS人"}}}}}]}}}}};</script>
            </body></html>
            """.Replace("LIVE", live).Replace("SHOWNVIEWERS", Shown(Viewers)).Replace("VIEWERS", Viewers.ToString(CultureInfo.InvariantCulture))
            .Replace("LIKES", Likes.ToString(CultureInfo.InvariantCulture)).Replace("SUBSCRIBERS", Shown(Subscribers))
            // The names last, so nothing in them is taken for a placeholder.
            .Replace("VIDEO", Q(VideoId)).Replace("CHANNEL", Q(ChannelId)).Replace("AUTHOR", Q(ChannelName)).Replace("TITLE", Q(Title));
    }

    /// <summary>Signed as YouTube checks it: the SAPISID cookie, and SAPISIDHASH = SHA-1 of "time SAPISID origin".</summary>
    private bool Signed(HttpListenerRequest req)
    {
        var cookies = (req.Headers["Cookie"] ?? "").Split("; ");
        var m = Regex.Match(req.Headers["Authorization"] ?? "", @"^SAPISIDHASH (\d+)_([0-9a-f]{40})");
        if (Sapisid.Length == 0 || !cookies.Contains("SAPISID=" + Sapisid) || !m.Success) return false;
        var hash = SHA1.HashData(Encoding.UTF8.GetBytes($"{m.Groups[1].Value} {Sapisid} {req.Headers["Origin"]}"));
        return m.Groups[2].Value == Convert.ToHexString(hash).ToLowerInvariant();
    }
}
