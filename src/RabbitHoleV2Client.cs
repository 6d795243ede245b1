/*
 * Keeps one WebSocket session with the room server. ConnectAsync connects, sends a join message,
 * then starts a receive loop and a ping loop in the background, and both stop through the shared
 * cancellation source. Each complete inbound JSON message is routed by its "type" field to one of
 * the public callbacks. All sends go through one semaphore. The end of the session is reported
 * once through OnClosed. The reason is "leave" if LeaveAsync ran, otherwise a forced-out or
 * auth-failure error code if one arrived, otherwise how the receive loop ended.
 */
using System;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa;

/// <summary>
/// Rabbit Hole サーバーのクライアント。
/// JSON プロトコル: join → joined/members。relay_request / relay_release で中継を頼む。
/// </summary>
public class RabbitHoleV2Client : IDisposable
{
    /// <summary>
    /// Built from each "joined" message; any field missing or of the wrong JSON kind stays "", 0 or
    /// an empty array.
    /// </summary>
    public class JoinedInfo
    {
        public string RoomId = "";
        public string RoomName = "";
        public int MemberIndex;
        public string Role = "";
        public int MaxMembers;
        public string AudioQuality = "";
        public string UdpToken = "";
        public int UdpPort;
        public int[] NatProbePorts = Array.Empty<int>();
        public bool Relay;
    }
    /// <summary>
    /// One is built per element of a "members" array, with the same defaults for missing fields as
    /// JoinedInfo.
    /// </summary>
    public class MemberInfo
    {
        public string UserId = "";
        public string Name = "";
        public string Avatar = "";
        public string Figure = "";
        public int MemberIndex;
        public string Role = "";
        public string V4 = "";
        public int V4Port;
        public string V6 = "";
        public int V6Port;
        /// <summary>相手の LAN IP。</summary>
        public string LocalV4 = "";
        public int LocalPortV4;
        /// <summary>
        /// System.Text.Json leaves this out when a MemberInfo is serialized, though HandleMessage
        /// still fills it from the incoming message.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string LanProofKey = "";
        public string PeerKey = "";
        /// <summary>相手が名乗った NAT マッピング。</summary>
        public PeerNatMapping NatV4 = PeerNatMapping.Unknown;
        public bool Relay;
    }
    public class RelayInfo
    {
        public string Peer = "";
        public int Port;
        public string RelayId = "";
        public string V4 = "";
        public string V6 = "";
        public string Token = "";
    }
    /// <summary>
    /// The colour default only holds for instances built elsewhere; HandleMessage sets it to ""
    /// when the message has no string "room_message_color".
    /// </summary>
    public class RoomMetadataInfo
    {
        public string Visibility = "";
        public bool HasPassword;
        public string RoomMessage = "";
        public string RoomMessageColor = "#FF2D5F8B";
        public string? WorldId;
        public bool WorldChanged;
    }

    /// <summary>
    /// Apart from OnClosed, these run on the background receive loop, one message at a time; a
    /// throwing handler only costs that one message.
    /// </summary>
    public Action<JoinedInfo>? OnJoined;
    public Action<MemberInfo[], bool>? OnMembers;
    public Action<string>? OnMemberRevoked;
    public Action<string, string, string>? OnChat;
    public Action<string, string>? OnServerError;
    public Action<string>? OnClosed;
    public Action<double>? OnPongRtt;
    public Action<string, string, string, string>? OnDiag;
    public Action<RoomMetadataInfo>? OnRoomMetadata;
    public Action<RelayInfo>? OnRelay;
    public Action<string, string>? OnRelayDenied;
    public Action<string, string>? OnRelayClosed;

    public JoinedInfo? Joined { get; private set; }
    /// <summary>
    /// Turns false as soon as NotifyClosed has run, even while the socket itself still reports
    /// Open.
    /// </summary>
    public bool IsOpen => !closed && ws.State == WebSocketState.Open;

    private const int PingIntervalMs = 30000;
    private const int InboundSilenceTimeoutMs = 90000;
    private const int ReceiveBufferInitialBytes = 65536;
    private const int ReceiveBufferMaxBytes = 1048576;

    /// <summary>
    /// Set after every complete inbound message, including empty or discarded ones; the ping loop
    /// reads it to detect a dead connection.
    /// </summary>
    private DateTime LastInboundUtc = DateTime.UtcNow;
    /// <summary>When our oldest unanswered ping went out, and when the last pong came (Environment.TickCount64).</summary>
    private long pingSentTick, pongTick;

    /// <summary>How long our oldest unanswered ping has waited for its pong (0: none waits).</summary>
    public long PingWaitMs(long now)
    {
        // Example: a ping stamped at tick 1000, last pong at tick 500, now 4000 gives 3000; once a
        // pong comes after the ping, pongTick >= sent and the result is 0. The caller must pass
        // Environment.TickCount64.
        long sent = Volatile.Read(ref pingSentTick);
        return sent > Volatile.Read(ref pongTick) ? now - sent : 0;
    }

    private readonly ClientWebSocket ws = new();
    /// <summary>
    /// Serializes SendAsync calls, because the ping loop and callers' sends can overlap and
    /// ClientWebSocket allows only one send in progress at a time.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private readonly CancellationTokenSource cts = new();
    /// <summary>
    /// Reused across messages and grown by doubling up to ReceiveBufferMaxBytes. It never shrinks
    /// back.
    /// </summary>
    private byte[] recvBuffer = new byte[ReceiveBufferInitialBytes];
    private volatile bool closed;
    /// <summary>
    /// Lets the close reason stay "leave" even though the abort in LeaveAsync makes the receive
    /// loop end with an error.
    /// </summary>
    private bool leaveSent;
    private volatile string? closeDescription;
    private int messageErrorCount;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, // 日本語をエスケープしない
    };

    /// <summary>
    /// The caller's token covers only the connect and the join send. The two loops run on the
    /// client's own token and are not awaited, so only Dispose stops them.
    /// </summary>
    public async Task ConnectAsync(string wssUrl, string roomToken, string displayName,
        string localV4, int localPortV4, CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, cts.Token);
        await ws.ConnectAsync(new Uri(wssUrl), linked.Token).ConfigureAwait(false);
        await SendJsonAsync(new { type = "join", room_token = roomToken, display_name = displayName,
                                  local_v4 = localV4, local_port_v4 = localPortV4,
                                  version = 1, want_nat = 1 }, linked.Token).ConfigureAwait(false);
        // The loops start only after join is sent, so the server's "joined" reply is read by the
        // receive loop.
        Task.Run(() => ReceiveLoopAsync(cts.Token)).Forget("RabbitHoleV2Client.ReceiveLoop");
        Task.Run(() => PingLoopAsync(cts.Token)).Forget("RabbitHoleV2Client.PingLoop");
    }

    public Task SendChatAsync(string text, CancellationToken ct = default)
        => SendJsonAsync(new { type = "chat", text }, ct);

    public Task SendRoomMetadataAsync(string visibility, bool hasPassword,
        string roomMessage, string roomMessageColor, string? worldId, bool worldChanged,
        CancellationToken ct = default)
        => SendJsonAsync(new
        {
            type = "room_metadata",
            visibility,
            has_password = hasPassword,
            room_message = roomMessage,
            room_message_color = roomMessageColor,
            world_id = worldId,
            world_changed = worldChanged,
        }, ct);

    public Task SendDiagAsync(string targetUserId, string requestId, string kind, string payload, CancellationToken ct = default)
        => SendJsonAsync(new { type = "diag", target_user_id = targetUserId, request_id = requestId, kind, payload }, ct);

    public Task SendRelayRequestAsync(string peerUserId, string reason, CancellationToken ct = default)
        => SendJsonAsync(new { type = "relay_request", peer_user_id = peerUserId, reason }, ct);

    public Task SendRelayReleaseAsync(string peerUserId, CancellationToken ct = default)
        => SendJsonAsync(new { type = "relay_release", peer_user_id = peerUserId }, ct);

    public async Task LeaveAsync()
    {
        if (closed) return;
        // Set before the send so that, if the receive loop ends first, it still reports "leave".
        leaveSent = true;
        try
        {
            await SendJsonAsync(new { type = "leave" }, cts.Token).ConfigureAwait(false);
            ws.Abort(); // サーバー側が切ることもあるので、自分からも abort して receive loop を畳む
        }
        catch (Exception ex) { AppLog.Warn("RabbitHoleV2", "LeaveAsync", ex); }
        // Runs even when the send or abort threw. A later NotifyClosed from the receive loop does
        // nothing because the flag is already set.
        NotifyClosed("leave");
    }

    private async Task SendJsonAsync(object message, CancellationToken ct)
    {
        // Serialization happens outside the lock, so a slow serialize does not hold up other
        // senders.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(message, JsonOpts);
        await sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // A message sent while the socket is not open is dropped without an error.
            if (ws.State != WebSocketState.Open) return;
            await ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally { sendLock.Release(); }
    }

    private async Task PingLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                await Task.Delay(PingIntervalMs, ct).ConfigureAwait(false);
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Stamps a new send time only when the previous ping has been answered (sent <=
                // pong), so pingSentTick always marks the oldest unanswered ping.
                if (Volatile.Read(ref pingSentTick) <= Volatile.Read(ref pongTick))
                    Volatile.Write(ref pingSentTick, Environment.TickCount64);
                await SendJsonAsync(new { type = "ping", ts = nowMs }, ct).ConfigureAwait(false);

                // ネット瞬断で TCP half-open のまま残ると、Receive がいつまでも戻らない。
                // 何も受けずに一定時間経ったら死んでるとみなして abort → receive 側が抜けて閉じる。
                var silence = DateTime.UtcNow - LastInboundUtc;
                if (silence > TimeSpan.FromMilliseconds(InboundSilenceTimeoutMs))
                {
                    AppLog.Warn("RabbitHoleV2", $"サーバーから {silence.TotalSeconds:F0} 秒何も届かないので張り直します");
                    // Aborting makes the pending ReceiveAsync fail, so the receive loop exits and
                    // reports the close.
                    ws.Abort();
                    break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppLog.Warn("RabbitHoleV2", "ping loop", ex); }
    }

    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        string closeReason = "closed";
        try
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                var frame = await ReceiveFullAsync(ct).ConfigureAwait(false);
                // A null frame means the server sent Close; its description, if any, becomes the
                // reason.
                if (frame is null) { closeReason = string.IsNullOrEmpty(closeDescription) ? "closed" : closeDescription!; break; }
                LastInboundUtc = DateTime.UtcNow;
                // An empty frame is either an empty message or one dropped as oversized by
                // ReceiveFullAsync, and neither is parsed.
                if (frame.Value.Length == 0) continue;
                try
                {
                    HandleMessage(frame.Value.Span);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // メッセージ 1 通の処理失敗で room 全体を潰さない
                    if (++messageErrorCount <= 5 || messageErrorCount % 100 == 0)
                        AppLog.Warn("RabbitHoleV2", $"受信メッセージの処理で例外 ({messageErrorCount} 回目)。この 1 通は捨てます", ex);
                }
            }
        }
        catch (OperationCanceledException) { closeReason = "canceled"; }
        catch (WebSocketException ex) { AppLog.Warn("RabbitHoleV2", "receive", ex); closeReason = "connection_lost"; }
        catch (Exception ex) { AppLog.Error("RabbitHoleV2", "receive loop error", ex); closeReason = "error"; }
        // The order gives "leave" first, then a forced-out code, then an auth-failure code, and
        // only then the loop's own reason.
        NotifyClosed(leaveSent ? "leave" : forcedOutReason ?? authFailureReason ?? closeReason);
    }

    /// <summary>
    /// 1 メッセージ (複数フレームに分かれることがある) を buffer に読み込む。
    /// 上限 1 MiB を超えたらメッセージの終わりまで読み捨てる (巨大 JSON フレームをバッファ倍増で積まない)。
    /// Close ならフレーム列を打ち切る (closeDescription にサーバーの理由が入る)。
    /// </summary>
    private async Task<ReadOnlyMemory<byte>?> ReceiveFullAsync(CancellationToken ct)
    {
        int offset = 0;
        bool discarding = false;
        while (true)
        {
            // With the buffer full, it grows 64 KiB → 128 → 256 → 512 KiB → 1 MiB. A message still
            // unfinished at 1 MiB is read on into the same buffer from offset 0 and thrown away.
            if (offset >= recvBuffer.Length)
            {
                if (recvBuffer.Length >= ReceiveBufferMaxBytes)
                {
                    if (!discarding) Trace.WriteLine($"[RabbitHoleV2] 受信メッセージが上限 {ReceiveBufferMaxBytes} を超えたので捨てます");
                    discarding = true;
                    offset = 0;
                }
                else
                {
                    Array.Resize(ref recvBuffer, Math.Min(recvBuffer.Length * 2, ReceiveBufferMaxBytes));
                }
            }
            var result = await ws.ReceiveAsync(new ArraySegment<byte>(recvBuffer, offset, recvBuffer.Length - offset), ct).ConfigureAwait(false);
            // A Close received partway through a message also ends it, and the partial bytes are
            // dropped.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                closeDescription = result.CloseStatusDescription;
                return null;
            }
            offset += result.Count;
            if (result.EndOfMessage)
                return discarding ? ReadOnlyMemory<byte>.Empty : new ReadOnlyMemory<byte>(recvBuffer, 0, offset);
        }
    }

    private void HandleMessage(ReadOnlySpan<byte> utf8)
    {
        // The bytes are copied into an array for JsonDocument.Parse. Invalid JSON throws here and
        // is counted by the receive loop as one failed message.
        using var doc = JsonDocument.Parse(utf8.ToArray());
        var root = doc.RootElement;
        // TryGetProperty throws if the root is not a JSON object, so such a message fails as a
        // whole. A missing "type" yields "", which matches no case, and so do unknown types; both
        // are ignored.
        string type = GetString(root, "type");
        switch (type)
        {
            case "joined":
                // Each "joined" message replaces Joined completely.
                Joined = new JoinedInfo
                {
                    RoomId = GetString(root, "room_id"),
                    RoomName = GetString(root, "room_name"),
                    MemberIndex = GetInt(root, "member_index"),
                    Role = GetString(root, "role"),
                    MaxMembers = GetInt(root, "max_members"),
                    AudioQuality = GetString(root, "audio_quality"),
                    UdpToken = GetString(root, "udp_token"),
                    UdpPort = GetInt(root, "udp_port"),
                    NatProbePorts = GetPorts(root, "nat_probe_ports"),
                    Relay = GetInt(root, "relay") == 1,
                };
                OnJoined?.Invoke(Joined);
                break;
            case "members":
                if (root.TryGetProperty("members", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    // The array is sized up front. An element that is not an object makes
                    // GetString throw, which drops the whole "members" message.
                    var members = new MemberInfo[arr.GetArrayLength()];
                    int i = 0;
                    foreach (var m in arr.EnumerateArray())
                    {
                        members[i++] = new MemberInfo
                        {
                            UserId = GetString(m, "user_id"),
                            Name = GetString(m, "name"),
                            Avatar = GetString(m, "avatar"),
                            Figure = GetString(m, "figure"),
                            MemberIndex = GetInt(m, "member_index"),
                            Role = GetString(m, "role"),
                            V4 = GetString(m, "v4"),
                            V4Port = GetInt(m, "v4_port"),
                            V6 = GetString(m, "v6"),
                            V6Port = GetInt(m, "v6_port"),
                            LocalV4 = GetString(m, "local_v4"),
                            LocalPortV4 = GetInt(m, "local_port_v4"),
                            LanProofKey = GetString(m, "lan_proof_key"),
                            PeerKey = GetString(m, "peer_key"),
                            NatV4 = PeerNatMapping.From(GetString(m, "nat_v4"), GetInt(m, "nat_v4_stride"), GetInt(m, "nat_v4_block")),
                            Relay = GetInt(m, "relay") == 1,
                        };
                    }
                    // Only a JSON true counts; false, a string or a missing field all give false.
                    bool waiting = root.TryGetProperty("waiting", out var w) && w.ValueKind == JsonValueKind.True;
                    OnMembers?.Invoke(members, waiting);
                }
                break;
            case "member_revoked":
                OnMemberRevoked?.Invoke(GetString(root, "user_id"));
                break;
            case "chat":
                OnChat?.Invoke(GetString(root, "user_id"), GetString(root, "name"), GetString(root, "text"));
                break;
            case "diag":
                OnDiag?.Invoke(GetString(root, "from"), GetString(root, "request_id"),
                    GetString(root, "kind"), GetString(root, "payload"));
                break;
            case "room_metadata":
                OnRoomMetadata?.Invoke(new RoomMetadataInfo
                {
                    Visibility = GetString(root, "visibility"),
                    HasPassword = root.TryGetProperty("has_password", out var hasPassword)
                        && hasPassword.ValueKind == JsonValueKind.True,
                    RoomMessage = GetString(root, "room_message"),
                    RoomMessageColor = GetString(root, "room_message_color"),
                    WorldId = root.TryGetProperty("world_id", out var worldId)
                        && worldId.ValueKind == JsonValueKind.String
                            ? worldId.GetString()
                            : null,
                    WorldChanged = root.TryGetProperty("world_changed", out var worldChanged)
                        && worldChanged.ValueKind == JsonValueKind.True,
                });
                break;
            case "relay":
                OnRelay?.Invoke(new RelayInfo
                {
                    Peer = GetString(root, "peer"),
                    RelayId = GetString(root, "relay_id"),
                    V4 = GetString(root, "v4"),
                    V6 = GetString(root, "v6"),
                    Port = GetInt(root, "port"),
                    Token = GetString(root, "token"),
                });
                break;
            case "relay_denied":
                OnRelayDenied?.Invoke(GetString(root, "peer"), GetString(root, "reason"));
                break;
            case "relay_closed":
                OnRelayClosed?.Invoke(GetString(root, "peer"), GetString(root, "reason"));
                break;
            case "pong":
                {
                    // Any pong, even one without a usable ts, marks pings as answered and sets
                    // PingWaitMs back to 0.
                    Volatile.Write(ref pongTick, Environment.TickCount64);
                    long sentMs = GetLong(root, "ts");
                    if (sentMs > 0)
                    {
                        // ts is the wall-clock time this client put in the ping, so sent 1000 and
                        // now 1045 gives 45 ms. A negative value after a clock change is dropped.
                        long rttMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - sentMs;
                        if (rttMs >= 0) OnPongRtt?.Invoke(rttMs);
                    }
                }
                break;
            case "error":
                {
                    string code = GetString(root, "code");
                    string message = GetString(root, "message");
                    AppLog.Warn("RabbitHoleV2", $"サーバーからのエラー: {code} {message}");
                    OnServerError?.Invoke(code, message);
                    // BAN/kicked/room_closed と認証失敗だけ abort する。それ以外のエラーでは abort しない。
                    if (IsForcedOutCode(code)) { forcedOutReason = code; ws.Abort(); }
                    else if (IsAuthFailureCode(code)) { authFailureReason = code; ws.Abort(); }
                }
                break;
        }
    }

    private volatile string? forcedOutReason;
    private volatile string? authFailureReason;

    /// <summary>
    /// Only these three codes count as forced out; other error codes keep the connection.
    /// </summary>
    internal static bool IsForcedOutCode(string code) => code == "banned" || code == "kicked" || code == "room_closed";

    internal static bool IsAuthFailureCode(string code) => code == "invalid_token" || code == "token_expired" || code == "unauthorized";

    private void NotifyClosed(string reason)
    {
        // The first reason wins; later calls from the receive loop, LeaveAsync or Dispose are
        // ignored.
        if (closed) return;
        closed = true;
        OnClosed?.Invoke(reason);
    }

    // ---- JSON 読み取りヘルパ ----
    private static string GetString(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
    /// <summary>
    /// GetInt32 and GetInt64 throw for numbers that are not whole or do not fit the type (for
    /// example 1.5), and that fails the whole message.
    /// </summary>
    private static int GetInt(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
    private static long GetLong(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
    private static int[] GetPorts(JsonElement e, string name)
    {
        // Invalid entries are skipped rather than failing the message: [443, 0, 70000, "x", 8080]
        // gives [443, 8080].
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array) return Array.Empty<int>();
        var list = new System.Collections.Generic.List<int>();
        foreach (var p in v.EnumerateArray())
            if (p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out int port) && port > 0 && port <= 65535)
                list.Add(port);
        return list.ToArray();
    }

    public void Dispose()
    {
        // The close is reported before cancelling, so a receive loop ended by the cancel finds
        // closed already set and cannot report again.
        NotifyClosed(leaveSent ? "leave" : "disposed");
        cts.Cancel();
        cts.Dispose();
        ws.Dispose();
        sendLock.Dispose();
    }
}
