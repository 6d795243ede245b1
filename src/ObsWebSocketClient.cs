/*
 * Drives a local OBS Studio over the obs-websocket v5 JSON protocol. ConnectAsync opens the
 * socket, reads Hello (op 0), answers with Identify (op 1) and waits for Identified (op 2) before
 * it starts a background receive loop. After that, RequestAsync sends op 6 requests tagged with a
 * counter-based id and parks a completion source in the pending map. The loop matches op 7
 * responses to those sources by id and raises op 5 events through EventReceived. ConnectAsync must
 * succeed before any request, and DisposeAsync stops everything by cancelling the shared lifetime
 * token.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa;

/// <summary>
/// OBS Studio の WebSocket サーバー (obs-websocket v5) に外から
/// つなぎ、リクエストを送って OBS を操作するクライアント。
/// obs-websocket の JSON プロトコルを直接話す。
/// </summary>
internal sealed class ObsWebSocketClient : IAsyncDisposable
{
    /// <summary>
    /// One socket is shared by the handshake, every send and the receive loop; once ConnectAsync
    /// succeeds, only the loop reads from it.
    /// </summary>
    private readonly ClientWebSocket socket = new();
    /// <summary>
    /// Maps each outstanding request id to the completion source its caller awaits; the loop
    /// removes entries as replies arrive, and RequestAsync removes its own entry when it ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> pending = new();
    /// <summary>
    /// Cancelled only by DisposeAsync; its token bounds the handshake, every send and the receive
    /// loop.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Stays null unless the handshake succeeds, so after a failed connect DisposeAsync has no loop
    /// to await.
    /// </summary>
    private Task? receiveLoop;
    /// <summary>
    /// Interlocked increments give concurrent requests distinct ids: "s1", then "s2", and so on.
    /// </summary>
    private int nextId;

    /// <summary>OBS が通知した obs-websocket 本体の版 (例 "5.6.1")。</summary>
    public string ObsWebSocketVersion { get; private set; } = "";
    public bool Connected => socket.State == WebSocketState.Open;

    /// <summary>OBS から届いたイベント (op 5 の d)。</summary>
    public event Action<JsonObject?>? EventReceived;

    /// <summary>OBS の認証の計算 — "Hello" の salt と challenge からわたしたちの印を作る
    /// (obs-websocket プロトコル §認証: secret = base64(sha256(password + salt)),
    /// auth = base64(sha256(secret + challenge)))。</summary>
    public static string ComputeAuthentication(string password, string salt, string challenge)
    {
        // The intermediate digest is combined with the challenge as base64 text, not as raw bytes.
        var secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge)));
    }

    /// <summary>OBS へつなぎ、挨拶 (Hello) ・認証の返事 (Identify) を済ませる。</summary>
    public async Task<(ConnectFailure Failure, string Detail)> ConnectAsync(
        int port, string password, TimeSpan timeout,
        int eventSubscriptions = 0)
    {
        // Linking to the lifetime token lets disposal abort a handshake in progress, and
        // CancelAfter puts one deadline over the connect, both reads and the send.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        cts.CancelAfter(timeout);
        try
        {
            try
            {
                // Only the loopback address is dialled; the caller chooses just the port.
                await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return (ConnectFailure.Timeout, "OBS が応えません (時間切れ)");
            }
            catch (Exception ex) when (ex is WebSocketException or IOException or HttpRequestException)
            {
                // OBS が動いていないか、そこがわの WebSocket の本体が閉じていれば、
                // 接続が断られる (WebSocketException) か、入口の応えの流れが閉じている (IOException)。
                return (ConnectFailure.Refused, $"127.0.0.1:{port} につながりません (OBS が起動していないか、WebSocket サーバーが無効です)");
            }

            // The first message must be Hello with op 0. A close or unparsable frame yields null,
            // which also fails this check.
            var hello = await ReceiveJsonAsync(cts.Token).ConfigureAwait(false);
            if (hello?["op"]?.GetValue<int>() != 0)
                return (ConnectFailure.Protocol, "OBS の WebSocket の応えが読めません");
            var helloData = hello["d"] as JsonObject;
            ObsWebSocketVersion = (string?)helloData?["obsWebSocketVersion"] ?? "";

            // eventSubscriptions is a bit mask passed straight through; the default 0 asks for no
            // events.
            var identify = new JsonObject
            {
                ["rpcVersion"] = 1,
                ["eventSubscriptions"] = eventSubscriptions
            };
            // Hello carries an authentication object only when the server requires a password;
            // without it, Identify is sent with no authentication field.
            if (helloData?["authentication"] is JsonObject auth)
            {
                // The socket is closed here rather than sending Identify, so the caller can ask
                // the user for a password instead of the server rejecting a blank one.
                if (string.IsNullOrEmpty(password))
                {
                    await CloseQuietlyAsync().ConfigureAwait(false);
                    return (ConnectFailure.AuthRequired, "OBS の WebSocket にパスワードが設定されています");
                }
                // Missing salt or challenge fields fall back to empty strings so a hash is still
                // computed, and the server then judges it.
                identify["authentication"] = ComputeAuthentication(
                    password, (string?)auth["salt"] ?? "", (string?)auth["challenge"] ?? "");
            }
            await SendJsonAsync(new JsonObject { ["op"] = 1, ["d"] = identify }, cts.Token)
                .ConfigureAwait(false);

            // A rejected password shows up as the server closing the socket, which
            // ReceiveJsonAsync turns into null rather than an exception.
            var identified = await ReceiveJsonAsync(cts.Token).ConfigureAwait(false);
            if (identified is null)
            {
                // パスワードが合わないと OBS はこちらの受け取りを 4009 で閉じる
                return socket.CloseStatus == (WebSocketCloseStatus)4009
                    ? (ConnectFailure.AuthFailed, "OBS の WebSocket のパスワードが違います")
                    : (ConnectFailure.Protocol, "OBS の WebSocket が接続を閉じました");
            }
            if (identified["op"]?.GetValue<int>() != 2)
                return (ConnectFailure.Protocol, "OBS の WebSocket の応えが読めません");

            // The loop starts only after Identified, so the handshake reads above never compete
            // with it for the socket.
            receiveLoop = Task.Run(ReceiveLoopAsync);
            return (ConnectFailure.None, "");
        }
        catch (OperationCanceledException)
        {
            // Catches the deadline or disposal firing during the Hello, Identify or Identified
            // steps.
            return (ConnectFailure.Timeout, "OBS が応えません (時間切れ)");
        }
        catch (WebSocketException)
        {
            // Applies the same 4009 check when the close surfaces as an exception during a send or
            // receive instead of as a Close frame.
            return socket.CloseStatus == (WebSocketCloseStatus)4009
                ? (ConnectFailure.AuthFailed, "OBS の WebSocket のパスワードが違います")
                : (ConnectFailure.Protocol, "OBS の WebSocket が接続を閉じました");
        }
    }

    /// <summary>リクエストを送り、OBS の応えを受け取る。</summary>
    public async Task<JsonObject> RequestAsync(string requestType, JsonObject? requestData = null, TimeSpan? timeout = null)
    {
        var id = "s" + Interlocked.Increment(ref nextId);
        // Continuations run asynchronously, so completing this from the receive loop does not run
        // the caller's code on the loop and stall further reads.
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registering before the send means a reply that arrives at once still finds its entry.
        pending[id] = tcs;
        try
        {
            var d = new JsonObject { ["requestType"] = requestType, ["requestId"] = id };
            if (requestData is not null) d["requestData"] = requestData;

            // A connection the receive loop has already dropped fails the send at once, with the
            // same error as the requests it failed.
            try
            {
                // Only the lifetime token applies to the send, so the per-request timeout below
                // does not cover it.
                await SendJsonAsync(new JsonObject { ["op"] = 6, ["d"] = d }, lifetime.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
            {
                throw new IOException("OBS との接続が切れました", ex);
            }

            // The timeout, 5 seconds by default, starts once the send has finished. Because both
            // paths use Try methods, whichever of the timeout or the loop's reply comes first
            // decides the result.
            using var wait = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(5));
            using var reg = wait.Token.Register(() => tcs.TrySetException(
                new TimeoutException(requestType + " の応えがありません")));
            // Completes with the op 7 payload, or fails with an IOException when the loop ends or
            // a TimeoutException from the registration above.
            var response = await tcs.Task.ConfigureAwait(false);

            var status = response["requestStatus"] as JsonObject;
            // A missing status or result counts as failure, and a missing code becomes 0 in the
            // exception.
            if (!((bool?)status?["result"] ?? false))
                throw new ObsRequestException(requestType, (int?)status?["code"] ?? 0, (string?)status?["comment"]);
            // A request with no responseData still returns an empty object, so callers can index
            // into it without null checks.
            return response["responseData"] as JsonObject ?? new JsonObject();
        }
        finally
        {
            // Runs on success, failure and timeout alike, so the loop ignores a late reply for
            // this id.
            pending.TryRemove(id, out _);
        }
    }

    /// <summary>
    /// Its message joins the request type and the status code, and adds " — comment" only when OBS
    /// sent a comment.
    /// </summary>
    public sealed class ObsRequestException(string requestType, int code, string? comment)
        : Exception($"{requestType} の応えが {code}{(comment is null ? "" : " — " + comment)}")
    {
        public int Code { get; } = code;
    }

    /// <summary>OBS 本体の版。</summary>
    public async Task<string> GetObsVersionAsync()
        => (string?)(await RequestAsync("GetVersion").ConfigureAwait(false))["obsVersion"] ?? "";

    /// <summary>OBS がその入力の種類を持っているか。</summary>
    public async Task<bool> HasInputKindAsync(string kind)
    {
        // unversioned asks for kind names without a version suffix, so kind must be given in that
        // form for the exact comparison below to match.
        var data = await RequestAsync("GetInputKindList",
            new JsonObject { ["unversioned"] = true }).ConfigureAwait(false);
        if (data["inputKinds"] is JsonArray kinds)
            foreach (var k in kinds)
                if ((string?)k == kind) return true;
        return false;
    }

    /// <summary>いま OBS が出力中のシーンの名前。</summary>
    public async Task<string> GetCurrentProgramSceneAsync()
    {
        var data = await RequestAsync("GetCurrentProgramScene").ConfigureAwait(false);
        // Tries sceneName first, then currentProgramSceneName, and returns empty when neither is
        // present.
        return (string?)data["sceneName"] ?? (string?)data["currentProgramSceneName"] ?? "";
    }

    /// <summary>OBS の入力 (名前の一覧)。<paramref name="kind"/> を渡すとその種類だけに絞る。</summary>
    public async Task<List<string>> GetInputNamesAsync(string? kind)
    {
        // A null kind sends no requestData, which asks for every input.
        var data = await RequestAsync("GetInputList",
            kind is null ? null : new JsonObject { ["inputKind"] = kind }).ConfigureAwait(false);
        var names = new List<string>();
        if (data["inputs"] is JsonArray arr)
            foreach (var it in arr)
            {
                var n = (string?)it?["inputName"];
                // Inputs with a missing or empty name are skipped.
                if (n is { Length: > 0 }) names.Add(n!);
            }
        return names;
    }

    /// <summary>シーンに並ぶソースの名前の一覧。</summary>
    public async Task<List<string>> GetSceneSourceNamesAsync(string sceneName)
    {
        var data = await RequestAsync("GetSceneItemList",
            new JsonObject { ["sceneName"] = sceneName }).ConfigureAwait(false);
        var names = new List<string>();
        if (data["sceneItems"] is JsonArray arr)
            foreach (var it in arr)
            {
                var n = (string?)it?["sourceName"];
                if (n is { Length: > 0 }) names.Add(n!);
            }
        return names;
    }

    /// <summary>入力を作り、シーンに並べる。</summary>
    public async Task<JsonObject> CreateInputAsync(string sceneName, string inputName, string kind,
        JsonObject? settings)
        => await RequestAsync("CreateInput", new JsonObject
        {
            ["sceneName"] = sceneName, ["inputName"] = inputName, ["inputKind"] = kind,
            ["inputSettings"] = settings, ["sceneItemEnabled"] = true
        }).ConfigureAwait(false);

    /// <summary>
    /// Places a source that already exists into a scene as a new, visible item.
    /// </summary>
    public async Task<JsonObject> CreateSceneItemAsync(string sceneName, string sourceName)
        => await RequestAsync("CreateSceneItem", new JsonObject
        {
            ["sceneName"] = sceneName, ["sourceName"] = sourceName, ["sceneItemEnabled"] = true
        }).ConfigureAwait(false);

    /// <summary>いま出力中のシーンへの追加の段取りを決める:
    /// その種類のソースがシーンに既に並んでいれば AlreadyInScene、
    /// OBS にあれば AddExisting、どちらでもなければ空いた名前で CreateNew。</summary>
    public async Task<AddPlan> PlanAddToCurrentSceneAsync(string kind, string defaultName)
    {
        var scene = await GetCurrentProgramSceneAsync().ConfigureAwait(false);
        var ours = await GetInputNamesAsync(kind).ConfigureAwait(false);
        var inScene = await GetSceneSourceNamesAsync(scene).ConfigureAwait(false);
        // The first input of this kind that is already in the scene wins, in the order OBS listed
        // the inputs.
        foreach (var o in ours)
            if (inScene.Contains(o)) return new AddPlan(AddKind.AlreadyInScene, scene, o);
        // Otherwise the first listed input of the kind is reused rather than created again.
        if (ours.Count > 0) return new AddPlan(AddKind.AddExisting, scene, ours[0]);
        var names = await GetInputNamesAsync(null).ConfigureAwait(false);
        var name = defaultName;
        // Tries defaultName, then "defaultName 2" up to "defaultName 99"; with "Chat" and "Chat 2"
        // taken, the result is "Chat 3". The loop stops at i = 100, leaving "defaultName 99" in
        // that case.
        for (var i = 2; names.Contains(name) && i < 100; i++) name = $"{defaultName} {i}";
        return new AddPlan(AddKind.CreateNew, scene, name);
    }

    /// <summary>
    /// Carries out a plan from PlanAddToCurrentSceneAsync. AlreadyInScene does nothing, and
    /// settings are used only for CreateNew.
    /// </summary>
    public async Task ApplyAddAsync(AddPlan plan, string kind, JsonObject settings)
    {
        switch (plan.Kind)
        {
            case AddKind.AddExisting:
                await CreateSceneItemAsync(plan.Scene, plan.SourceName).ConfigureAwait(false);
                break;
            case AddKind.CreateNew:
                await CreateInputAsync(plan.Scene, plan.SourceName, kind, settings).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>OBS の既定の音の入力と、その音を消しているか。</summary>
    public async Task<List<(string Name, bool Muted)>> GetDesktopAudioAsync()
    {
        // The desktop1 and desktop2 slots hold input names; an empty or missing name means the
        // slot is unset and is skipped.
        var specials = await RequestAsync("GetSpecialInputs").ConfigureAwait(false);
        var result = new List<(string, bool)>();
        foreach (var key in new[] { "desktop1", "desktop2" })
        {
            var name = (string?)specials[key];
            if (string.IsNullOrEmpty(name)) continue;
            var muted = false;
            // A failed mute query is swallowed and the input is reported as unmuted, so one bad
            // input does not fail the whole list.
            try
            {
                var m = await RequestAsync("GetInputMute", new JsonObject { ["inputName"] = name }).ConfigureAwait(false);
                muted = (bool?)m["inputMuted"] ?? false;
            }
            catch (ObsRequestException) { }
            result.Add((name, muted));
        }
        return result;
    }

    private async Task SendJsonAsync(JsonObject message, CancellationToken token)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        await socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, token).ConfigureAwait(false);
    }

    /// <summary>1 メッセージを最後まで受け取り JSON にする。切断なら null。
    /// 断片で届くときは EndOfMessage まで編む。</summary>
    private async Task<JsonObject?> ReceiveJsonAsync(CancellationToken token)
    {
        // A 16 KiB buffer is reused for each fragment, and fragments collect in the stream until
        // EndOfMessage; a 40 KiB message therefore takes at least three reads.
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
            // A Close frame yields null at once and drops any fragments already collected.
            if (result.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        try
        {
            // Valid JSON that is not an object also comes back as null through the as cast.
            return JsonNode.Parse(ms.ToArray()) as JsonObject;
        }
        catch (JsonException ex)
        {
            // A parse error is reported as null, the same as a close, so the loop stops on it and
            // the handshake reports it as a protocol failure.
            return null;
        }
    }

    private async Task ReceiveLoopAsync()
    {
        try
        {
            // Stops on disposal, a close, a socket state change or any read exception; every one
            // of these falls through to the teardown below.
            while (!lifetime.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                var message = await ReceiveJsonAsync(lifetime.Token).ConfigureAwait(false);
                if (message is null) break;
                // Handlers run on the loop's thread. An exception from a handler is discarded so
                // it cannot end the loop.
                if ((int?)message["op"] == 5 && message["d"] is JsonObject evt)
                {
                    try { EventReceived?.Invoke(evt); }
                    catch (Exception) { }
                    continue;
                }
                // An id that is no longer in the map, such as one that already timed out, is
                // dropped.
                if ((int?)message["op"] == 7 && message["d"] is JsonObject resp
                    && (string?)resp["requestId"] is { } rid
                    && pending.TryRemove(rid, out var tcs))
                    tcs.TrySetResult(resp);
            }
        }
        catch (Exception)
        {
        }
        // Aborting leaves the socket unusable, so a later send fails and RequestAsync maps that
        // failure to an IOException.
        socket.Abort();
        // Each request still waiting fails at once instead of sitting until its own timeout.
        foreach (var kv in pending)
            kv.Value.TrySetException(new IOException("OBS との接続が切れました"));
    }

    /// <summary>
    /// Sends a normal close only while the socket is open and ignores any error, because it runs
    /// both on the auth-required path and during disposal.
    /// </summary>
    private async Task CloseQuietlyAsync()
    {
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None)
                    .ConfigureAwait(false);
        }
        catch { }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first interrupts the loop's pending read and any handshake in progress before
        // the close.
        lifetime.Cancel();
        await CloseQuietlyAsync().ConfigureAwait(false);
        if (receiveLoop is not null)
        {
            // Awaiting the loop lets it finish failing pending requests before the socket and
            // token source are disposed; its exceptions are ignored.
            try { await receiveLoop.ConfigureAwait(false); } catch { }
        }
        socket.Dispose();
        lifetime.Dispose();
    }

    public enum AddKind { AlreadyInScene, AddExisting, CreateNew }
    /// <summary>
    /// Scene is the program scene at planning time. SourceName is the existing source for the first
    /// two kinds and the chosen new name for CreateNew.
    /// </summary>
    public sealed record AddPlan(AddKind Kind, string Scene, string SourceName);

    /// <summary>
    /// With None, the detail string that comes back with it is empty.
    /// </summary>
    public enum ConnectFailure { None, Refused, AuthRequired, AuthFailed, Protocol, Timeout }
}
