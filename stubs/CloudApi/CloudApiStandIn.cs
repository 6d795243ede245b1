// Stand-in for the cloud API that CloudApiClient talks to (cloudSetting.apiBaseUrl), which can't
// be had here. Loopback only, plain HTTP. It hands out guest sessions (a JWT and a refresh token; to an
// account to be deleted only when asked to restore it), renews them, revokes them on logout, answers the
// app version check and takes telemetry batches.
// Tokens are plain counters: nothing is signed.
// Rooms (in memory, CloudApiStandIn.Rooms.cs): create, join, list, details and world over HTTP, and the
// lobby WebSocket (wssUrl = WsUrl) that RabbitHoleV2Client speaks: join/joined, members, ping/pong, leave,
// with the UDP reflector on 127.0.0.1 that the members' token datagrams go to.
// Worlds, the world activation check, diagnostics uploads and the font files: CloudApiStandIn.Worlds.cs.
// The room owner's menu, invites, solo rooms and search: CloudApiStandIn.RoomOwner.cs. Sign-in with an
// account, the profile, account deletion and diagnostics replies: CloudApiStandIn.Account.cs. Avatar
// figures, VRMs, world pictures, thumbnails, backgrounds and feature gates: CloudApiStandIn.Assets.cs.
// Only JSON bodies are parsed; a route may answer bytes (fileAnswer) or a redirect (redirectTo).
// Program.cs runs it by itself, with the operator's diagnostics replies typed on the command line.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace PribeZa.Stubs;

public sealed partial class CloudApiStandIn : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly object gate = new();
    private int issued;

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}/";
    /// <summary>JWTs the stand-in accepts now.</summary>
    public HashSet<string> ValidJwts { get; } = new();
    /// <summary>Refresh tokens not yet used or revoked.</summary>
    public HashSet<string> ValidRefreshTokens { get; } = new();
    /// <summary>"METHOD path" of every request, in order.</summary>
    public List<string> Requests { get; } = new();
    /// <summary>Telemetry batches received (anonymous or not).</summary>
    public List<string> TelemetryBatches { get; } = new();
    /// <summary>The next this many requests are answered 429 with Retry-After: 1.</summary>
    public int RateLimitNext { get; set; }
    public string LatestVersion { get; set; } = "1.0.0";
    /// <summary>What the version check says: a newer version, and the installer it names (null: none).</summary>
    public bool UpdateAvailable { get; set; }
    public JsonObject? Installer { get; set; }

    // The request being served (set under gate): its headers, query and raw body, for the routes that
    // take bytes. A route that answers a file or a redirect sets fileAnswer or redirectTo.
    private HttpListenerRequest request = null!;
    private byte[] requestBytes = [];
    private (byte[] Bytes, string Type)? fileAnswer;
    private string? redirectTo;

    public CloudApiStandIn(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        _ = LoopAsync();
        _ = ReflectAsync();
    }

    public void Dispose()
    {
        try { listener.Stop(); listener.Close(); } catch { }
        relays.Dispose();
        reflector.Dispose();
    }

    private async Task LoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }
            try { await ServeAsync(ctx); }
            catch { try { ctx.Response.Abort(); } catch { } }
        }
    }

    private async Task ServeAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = req.Url!.AbsolutePath.TrimStart('/');
        if (path == "ws" && req.IsWebSocketRequest) { _ = RunSocketAsync(ctx); return; }
        if (req.HttpMethod == "GET" && path.StartsWith("fonts/")) { ServeFontFile(ctx, path["fonts/".Length..]); return; }
        // The client gzips bodies of 4 KiB and more.
        Stream input = req.Headers["Content-Encoding"] == "gzip" ? new GZipStream(req.InputStream, CompressionMode.Decompress) : req.InputStream;
        var raw = new MemoryStream();
        await input.CopyToAsync(raw);
        // Uploads (PNG, VRM) carry their bytes with their own type; only JSON bodies are parsed.
        bool isJson = req.ContentType is not { } type || type.Contains("json");
        string body = isJson ? Encoding.UTF8.GetString(raw.ToArray()) : "";
        string? bearer = req.Headers["Authorization"] is { } a && a.StartsWith("Bearer ") ? a[7..] : null;
        int status = 200;
        JsonNode? answer;
        lock (gate)
        {
            request = req;
            requestBytes = raw.ToArray();
            fileAnswer = null;
            redirectTo = null;
            Requests.Add(req.HttpMethod + " " + path);
            if (RateLimitNext > 0)
            {
                RateLimitNext--;
                ctx.Response.AddHeader("Retry-After", "1");
                Write(ctx, 429, new JsonObject { ["error"] = "rate_limited", ["message"] = "Too many requests" });
                return;
            }
            var json = body.Length > 0 ? JsonNode.Parse(body) as JsonObject : null;
            switch (path)
            {
                case "api/auth/guest":
                    // A user id as the client reads one: "user_" and 16 hex digits (WorldVrmShare takes no other).
                    string guest = "user_" + ((uint)((string?)json?["install_id"] ?? "").GetHashCode()).ToString("x16");
                    if (RefusedUnlessRestored(AccountOf(guest), json) is { } deleted) { (status, answer) = deleted; break; }
                    answer = Issue(guest);
                    break;
                case "api/refresh":
                    string? rt = (string?)json?["refresh_token"];
                    if (rt != null && ValidRefreshTokens.Remove(rt)) answer = Issue(rt.Split(':')[0]);
                    else { status = 401; answer = new JsonObject { ["error"] = "invalid_refresh_token", ["message"] = "refresh token rejected" }; }
                    break;
                case "api/auth/logout":
                    ValidRefreshTokens.Remove((string?)json?["refresh_token"] ?? "");
                    answer = new JsonObject();
                    break;
                case "api/app/version":
                    if (bearer is null || !ValidJwts.Contains(bearer)) { status = 401; answer = new JsonObject { ["error"] = "unauthorized" }; break; }
                    answer = new JsonObject
                    {
                        ["latest_version"] = LatestVersion,
                        ["update_available"] = UpdateAvailable,
                        ["installer"] = Installer?.DeepClone(),
                        ["update_required"] = false,
                        ["channel"] = req.QueryString["channel"],
                        ["stable_latest_version"] = LatestVersion,
                    };
                    break;
                case "api/events":
                    if (bearer is null || !ValidJwts.Contains(bearer)) { status = 401; answer = new JsonObject { ["error"] = "unauthorized" }; break; }
                    TelemetryBatches.Add(body);
                    answer = new JsonObject();
                    break;
                case "api/events/anon":
                    TelemetryBatches.Add(body);
                    answer = new JsonObject();
                    break;
                case var _ when path.StartsWith("api/rooms/"):
                    if (bearer is null || !ValidJwts.Contains(bearer) || !jwtUsers.TryGetValue(bearer, out var user)) { status = 401; answer = new JsonObject { ["error"] = "unauthorized" }; break; }
                    (status, answer) = ServeRoom(req.HttpMethod, path["api/rooms/".Length..], json, user);
                    break;
                default:
                    (status, answer) = ServeMore(req.HttpMethod, path, json,
                        bearer != null && ValidJwts.Contains(bearer) && jwtUsers.TryGetValue(bearer, out var signedIn) ? signedIn : null);
                    break;
            }
            if (redirectTo != null)
            {
                ctx.Response.Redirect(redirectTo);
                ctx.Response.Close();
                return;
            }
            if (fileAnswer is { } file && status == 200)
            {
                ctx.Response.ContentType = file.Type;
                ctx.Response.ContentLength64 = file.Bytes.Length;
                ctx.Response.OutputStream.Write(file.Bytes);
                ctx.Response.Close();
                return;
            }
        }
        Write(ctx, status, answer);
    }

    // A session for userId: a fresh JWT and refresh token ("<user>:<n>").
    private JsonObject Issue(string userId)
    {
        issued++;
        string jwt = $"jwt-{userId}-{issued}";
        string refresh = $"{userId}:{issued}";
        ValidJwts.Add(jwt);
        jwtUsers[jwt] = userId;
        ValidRefreshTokens.Add(refresh);
        return WithProfile(userId, new JsonObject
        {
            ["user_id"] = userId,
            ["display_name"] = "Guest " + userId[^4..], // each guest its own name: the lobby tells members apart by name
            ["plan"] = "free",
            ["auth_type"] = "guest",
            ["jwt"] = jwt,
            ["refresh_token"] = refresh,
            ["expires_in"] = 900,
        });
    }

    private static void Write(HttpListenerContext ctx, int status, JsonNode? json)
    {
        var bytes = Encoding.UTF8.GetBytes(json?.ToJsonString() ?? "{}");
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }
}
