// Stand-in for OBS Studio's obs-websocket (protocol v5) server, which can't run here.
// Loopback only. It greets (Hello, with an auth challenge when a password is set), checks the
// Identify, closes with 4009 on a wrong password, and answers the requests the program sends
// from a small in-memory scene: one scene, its inputs and scene items.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PribeZa.Stubs;

public sealed class ObsWebSocketStandIn : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly string? password;
    private readonly object gate = new();
    /// <summary>
    /// The salt and challenge are fixed strings here, the same on every connection, whereas
    /// obs-websocket generates them at random.
    /// </summary>
    private const string Salt = "c2FsdA==";
    private const string Challenge = "Y2hhbGxlbmdl";

    public int Port { get; }
    public string Scene { get; } = "Scene";
    /// <summary>Input name -> kind.</summary>
    public Dictionary<string, string> Inputs { get; } = new();
    /// <summary>Source names in <see cref="Scene"/>, in order.</summary>
    public List<string> SceneItems { get; } = new();
    /// <summary>Input kinds OBS offers (those of loaded plug-ins).</summary>
    public List<string> InputKinds { get; } = new() { "wasapi_input_capture" };
    /// <summary>Request types received, in order.</summary>
    public List<string> Requests { get; } = new();

    public ObsWebSocketStandIn(string? password = null)
    {
        this.password = password;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        _ = AcceptLoopAsync();
    }

    public void Dispose()
    {
        try { listener.Stop(); listener.Close(); } catch { }
    }

    private async Task AcceptLoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch { return; }
            if (!ctx.Request.IsWebSocketRequest) { ctx.Response.StatusCode = 400; ctx.Response.Close(); continue; }
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            _ = ServeAsync(ws);
        }
    }

    private async Task ServeAsync(WebSocket ws)
    {
        try
        {
            var hello = new JsonObject { ["obsWebSocketVersion"] = "5.5.0", ["rpcVersion"] = 1 };
            if (password != null)
                hello["authentication"] = new JsonObject { ["challenge"] = Challenge, ["salt"] = Salt };
            await SendAsync(ws, 0, hello);

            var identify = await ReceiveAsync(ws);
            if ((int?)identify?["op"] != 1) { await ws.CloseAsync(WebSocketCloseStatus.ProtocolError, "", default); return; }
            if (password != null && (string?)identify!["d"]?["authentication"] != Expected(password))
            {
                await ws.CloseAsync((WebSocketCloseStatus)4009, "Authentication failed.", default);
                return;
            }
            await SendAsync(ws, 2, new JsonObject { ["negotiatedRpcVersion"] = 1 });

            while (ws.State == WebSocketState.Open)
            {
                var msg = await ReceiveAsync(ws);
                if (msg is null) break;
                if ((int?)msg["op"] != 6 || msg["d"] is not JsonObject d) continue;
                string type = (string?)d["requestType"] ?? "";
                var data = Answer(type, d["requestData"] as JsonObject);
                await SendAsync(ws, 7, new JsonObject
                {
                    ["requestType"] = type,
                    ["requestId"] = (string?)d["requestId"],
                    ["requestStatus"] = data is null
                        ? new JsonObject { ["result"] = false, ["code"] = 204, ["comment"] = "unknown request" }
                        : new JsonObject { ["result"] = true, ["code"] = 100 },
                    ["responseData"] = data,
                });
            }
        }
        catch (Exception) { }
    }

    private JsonObject? Answer(string type, JsonObject? data)
    {
        lock (gate)
        {
            Requests.Add(type);
            switch (type)
            {
                case "GetVersion":
                    // Only two version fields come back; obs-websocket's GetVersion also lists the
                    // available requests, the supported image formats, the platform and more.
                    return new JsonObject { ["obsVersion"] = "30.2.0", ["obsWebSocketVersion"] = "5.5.0" };
                case "GetInputKindList":
                    return new JsonObject { ["inputKinds"] = new JsonArray(InputKinds.Select(k => (JsonNode?)k).ToArray()) };
                case "GetCurrentProgramScene":
                    return new JsonObject { ["sceneName"] = Scene };
                case "GetInputList":
                {
                    string? kind = (string?)data?["inputKind"];
                    var arr = new JsonArray();
                    foreach (var (name, k) in Inputs)
                        if (kind is null || k == kind) arr.Add(new JsonObject { ["inputName"] = name, ["inputKind"] = k });
                    return new JsonObject { ["inputs"] = arr };
                }
                case "GetSceneItemList":
                {
                    var arr = new JsonArray();
                    foreach (var s in SceneItems) arr.Add(new JsonObject { ["sourceName"] = s });
                    return new JsonObject { ["sceneItems"] = arr };
                }
                case "CreateInput":
                    // The scene named in the request is ignored here, and an input whose name
                    // already exists is overwritten; obs-websocket fails such a request with
                    // ResourceAlreadyExists, and on success it also returns an inputUuid.
                    Inputs[(string)data!["inputName"]!] = (string)data["inputKind"]!;
                    SceneItems.Add((string)data["inputName"]!);
                    return new JsonObject { ["sceneItemId"] = SceneItems.Count };
                case "CreateSceneItem":
                    SceneItems.Add((string)data!["sourceName"]!);
                    return new JsonObject { ["sceneItemId"] = SceneItems.Count };
                default:
                    return null;
            }
        }
    }

    private static string Expected(string password)
    {
        var secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + Salt)));
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + Challenge)));
    }

    private static Task SendAsync(WebSocket ws, int op, JsonObject d) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(new JsonObject { ["op"] = op, ["d"] = d }.ToJsonString()),
            WebSocketMessageType.Text, true, default);

    private static async Task<JsonObject?> ReceiveAsync(WebSocket ws)
    {
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buffer, default);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        return JsonNode.Parse(ms.ToArray()) as JsonObject;
    }
}
