// The cloud API stand-in's rooms: kept in memory, created and joined over HTTP (each join hands out a
// room token), and met in over the lobby WebSocket, which answers "join" with "joined", sends every
// member the room's "members" list whenever it changes, answers "ping" with "pong" and drops a member
// on "leave" or when the socket closes. A room goes away when its last member leaves, unless it is
// persistent (CloudApiStandIn.RoomOwner.cs). "relay_request"
// opens one audio relay (AudioRelays) for the pair and sends "relay" to both members; "relay_release"
// closes it and sends both "relay_closed". "diag" goes on to the member it names. The UDP reflector
// (127.0.0.1, "udp_port" in "joined") takes the client's token datagrams (the channel byte 0x01, then
// "T\t" and the member's "udp_token"): a member's address is their source, and until the first arrives
// the one it connected from with the port it named in "join".
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace PribeZa.Stubs;

public sealed partial class CloudApiStandIn
{
    private sealed partial class Room
    {
        public required string Id, Name, OwnerId;
        public string? Password, WorldId;
        public bool IsPrivate;
        public int NextIndex = 1;
        public readonly List<Member> Members = new();
        public readonly Dictionary<string, (string RelayId, int Port)> Relays = new();
    }

    private sealed class Member
    {
        public required string UserId, Name, V4, LocalV4;
        public int Index, Port, LocalPort;
        public readonly string UdpToken = "udp-" + Guid.NewGuid().ToString("N");
        public required WebSocket Socket;
        public readonly SemaphoreSlim SendLock = new(1, 1);
    }

    private const int MaxMembers = 8;
    private readonly Dictionary<string, string> jwtUsers = new();
    private readonly Dictionary<string, Room> rooms = new();
    private readonly Dictionary<string, (string RoomId, string UserId)> roomTokens = new();
    private readonly AudioRelays relays = new();
    private readonly UdpClient reflector = new(new IPEndPoint(IPAddress.Loopback, 0));

    /// <summary>Where each user's token datagrams last came from, as the UDP reflector saw them.</summary>
    public ConcurrentDictionary<string, IPEndPoint> ReflectedFrom { get; } = new();

    /// <summary>The lobby WebSocket (cloudSetting.wssUrl).</summary>
    public string WsUrl => $"ws://127.0.0.1:{Port}/ws";

    // Under gate. path is what follows "api/rooms/".
    private (int, JsonNode?) ServeRoom(string method, string path, JsonObject? json, string user)
    {
        if (ServeOwner(method, path, json, user) is { } owned) return owned;
        if (method == "GET" && path == "list")
        {
            var list = new JsonArray();
            foreach (var r in rooms.Values)
                if (!r.IsPrivate || r.OwnerId == user) list.Add(Info(r, user));
            return (200, new JsonObject { ["rooms"] = list });
        }
        if (method == "POST" && path == "create")
        {
            var room = new Room
            {
                Id = "room-" + (rooms.Count + 1) + "-" + Guid.NewGuid().ToString("N")[..6],
                Name = (string?)json?["name"] ?? "",
                OwnerId = user,
                Password = (string?)json?["password"],
                IsPrivate = (bool?)json?["is_private"] ?? false,
            };
            rooms[room.Id] = room;
            return (200, Token(room, user));
        }
        if (method == "POST" && path == "join")
        {
            if (!rooms.TryGetValue((string?)json?["room_id"] ?? "", out var room))
                return (404, new JsonObject { ["error"] = "room_not_found", ["message"] = "room not found" });
            if (room.Password != null && room.Password != (string?)json?["password"])
                return (403, new JsonObject { ["error"] = "wrong_password", ["message"] = "wrong password" });
            if (room.Members.Count >= MaxMembers)
                return (409, new JsonObject { ["error"] = "room_full", ["message"] = "room is full" });
            return (200, Token(room, user));
        }
        var parts = path.Split('/');
        if (parts.Length == 2 && parts[1] == "world" && rooms.TryGetValue(Uri.UnescapeDataString(parts[0]), out var rw))
            return RoomWorld(method, rw, json, user);
        if (method == "GET" && parts.Length == 2 && rooms.TryGetValue(Uri.UnescapeDataString(parts[0]), out var r2))
        {
            if (parts[1] == "details")
            {
                var d = Info(r2, user);
                d["is_owner"] = r2.OwnerId == user;
                d["is_my_room"] = r2.OwnerId == user;
                return (200, d);
            }
        }
        return (404, new JsonObject { ["error"] = "not_found" });
    }

    private JsonObject Info(Room r, string user) => Owned(r, user, new()
    {
        ["room_id"] = r.Id,
        ["name"] = r.Name,
        ["member_count"] = r.Members.Count,
        ["max_members"] = MaxMembers,
        ["is_private"] = r.IsPrivate,
        ["has_password"] = r.Password != null,
        ["is_mine"] = r.OwnerId == user,
        ["visibility"] = r.IsPrivate ? "private" : "public",
    });

    private JsonObject Token(Room r, string user)
    {
        string token = "rt-" + Guid.NewGuid().ToString("N");
        roomTokens[token] = (r.Id, user);
        var t = Info(r, user);
        t["owner_id"] = r.OwnerId;
        t["role"] = r.OwnerId == user ? "owner" : "member";
        t["room_token"] = token;
        return t;
    }

    private async Task RunSocketAsync(HttpListenerContext ctx)
    {
        WebSocket socket;
        try { socket = (await ctx.AcceptWebSocketAsync(null)).WebSocket; }
        catch { return; }
        string from = ctx.Request.RemoteEndPoint.Address.ToString();
        Room? room = null;
        Member? me = null;
        var buffer = new byte[65536];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                int n = 0;
                WebSocketReceiveResult got;
                do
                {
                    got = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, n, buffer.Length - n), CancellationToken.None);
                    n += got.Count;
                } while (!got.EndOfMessage && n < buffer.Length);
                if (got.MessageType == WebSocketMessageType.Close) break;
                var msg = JsonNode.Parse(Encoding.UTF8.GetString(buffer, 0, n)) as JsonObject;
                switch ((string?)msg?["type"])
                {
                    case "join" when me == null:
                        JsonObject joined;
                        lock (gate)
                        {
                            if (!roomTokens.Remove((string?)msg!["room_token"] ?? "", out var entry) || !rooms.TryGetValue(entry.RoomId, out room))
                            {
                                joined = new JsonObject { ["type"] = "error", ["code"] = "invalid_token", ["message"] = "room token rejected" };
                            }
                            else
                            {
                                me = new Member
                                {
                                    UserId = entry.UserId,
                                    Name = (string?)msg["display_name"] ?? "",
                                    V4 = from,
                                    Port = (int?)msg["local_port_v4"] ?? 0,
                                    LocalV4 = (string?)msg["local_v4"] ?? "",
                                    LocalPort = (int?)msg["local_port_v4"] ?? 0,
                                    Index = room.NextIndex++,
                                    Socket = socket,
                                };
                                room.Members.Add(me);
                                joined = new JsonObject
                                {
                                    ["type"] = "joined",
                                    ["room_id"] = room.Id,
                                    ["room_name"] = room.Name,
                                    ["member_index"] = me.Index,
                                    ["role"] = room.OwnerId == me.UserId ? "owner" : "member",
                                    ["max_members"] = MaxMembers,
                                    ["udp_token"] = me.UdpToken,
                                    ["udp_port"] = ((IPEndPoint)reflector.Client.LocalEndPoint!).Port,
                                    ["relay"] = 1,
                                };
                            }
                        }
                        await SendAsync(socket, me?.SendLock, joined);
                        if (me == null) return;
                        await SendMembersAsync(room!);
                        break;
                    case "ping":
                        await SendAsync(socket, me?.SendLock, new JsonObject { ["type"] = "pong", ["ts"] = msg!["ts"]?.DeepClone() });
                        break;
                    case "relay_request" when me != null:
                    case "relay_release" when me != null:
                        await RelayAsync(room!, me, (string)msg!["type"]! == "relay_request", (string?)msg["peer_user_id"] ?? "");
                        break;
                    case "diag" when me != null:
                        await DiagAsync(room!, me, msg!);
                        break;
                    case "room_metadata" when me != null:
                        await MetadataAsync(room!, me, msg!);
                        break;
                    case "leave":
                        return;
                }
            }
        }
        catch { }
        finally
        {
            if (room != null && me != null)
            {
                bool empty;
                lock (gate)
                {
                    room.Members.Remove(me);
                    foreach (var pair in room.Relays.Where(p => p.Key.Split('+').Contains(me.UserId)).ToArray())
                        if (room.Relays.Remove(pair.Key)) relays.Close(pair.Value.RelayId);
                    empty = room.Members.Count == 0;
                    if (empty && !room.Persistent) rooms.Remove(room.Id);
                }
                if (!empty) await SendMembersAsync(room);
            }
            try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "leave", CancellationToken.None); } catch { }
            socket.Dispose();
        }
    }

    // A token datagram from a new source moves its member there, and the room hears the members list again.
    private async Task ReflectAsync()
    {
        while (true)
        {
            UdpReceiveResult got;
            try { got = await reflector.ReceiveAsync(); }
            catch { return; }
            var (bytes, from) = (got.Buffer, got.RemoteEndPoint);
            if (bytes.Length < 3 || bytes[0] != 0x01 || bytes[1] != 'T' || bytes[2] != '\t') continue;
            string token = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3), v4 = from.Address.ToString();
            Room? moved = null;
            lock (gate)
            {
                foreach (var room in rooms.Values)
                    if (room.Members.Find(m => m.UdpToken == token) is { } m)
                    {
                        ReflectedFrom[m.UserId] = from;
                        if (m.V4 != v4 || m.Port != from.Port) (m.V4, m.Port, moved) = (v4, from.Port, room);
                    }
            }
            if (moved != null) await SendMembersAsync(moved);
        }
    }

    // One relay per pair of members, asked for by either of them: both get "relay" (or "relay_closed").
    private async Task RelayAsync(Room room, Member me, bool open, string peerId)
    {
        Member? peer;
        (string RelayId, int Port) relay = default;
        lock (gate)
        {
            peer = room.Members.Find(m => m.UserId == peerId && m != me);
            string pair = string.Join("+", new[] { me.UserId, peerId }.Order());
            if (peer != null && open && !room.Relays.TryGetValue(pair, out relay))
                room.Relays[pair] = relay = relays.Open();
            else if (!open && room.Relays.Remove(pair, out relay))
                relays.Close(relay.RelayId);
        }
        if (peer == null)
        {
            await SendAsync(me.Socket, me.SendLock, new JsonObject { ["type"] = open ? "relay_denied" : "relay_closed", ["peer"] = peerId, ["reason"] = "no_peer" });
            return;
        }
        foreach (var (to, other) in new[] { (me, peer), (peer, me) })
            await SendAsync(to.Socket, to.SendLock, open
                ? new JsonObject { ["type"] = "relay", ["peer"] = other.UserId, ["relay_id"] = relay.RelayId, ["v4"] = "127.0.0.1", ["v6"] = "", ["port"] = relay.Port, ["token"] = "" }
                : new JsonObject { ["type"] = "relay_closed", ["peer"] = other.UserId, ["reason"] = "released" });
    }

    private async Task SendMembersAsync(Room room)
    {
        Member[] members;
        JsonObject msg;
        lock (gate)
        {
            members = room.Members.ToArray();
            var list = new JsonArray();
            foreach (var m in members)
                list.Add(new JsonObject
                {
                    ["user_id"] = m.UserId,
                    ["name"] = m.Name,
                    ["member_index"] = m.Index,
                    ["role"] = room.OwnerId == m.UserId ? "owner" : "member",
                    ["v4"] = m.V4,
                    ["v4_port"] = m.Port,
                    ["local_v4"] = m.LocalV4,
                    ["local_port_v4"] = m.LocalPort,
                });
            msg = new JsonObject { ["type"] = "members", ["members"] = list };
        }
        foreach (var m in members) await SendAsync(m.Socket, m.SendLock, msg);
    }

    private static async Task SendAsync(WebSocket socket, SemaphoreSlim? sendLock, JsonNode message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        if (sendLock != null) await sendLock.WaitAsync();
        try { if (socket.State == WebSocketState.Open) await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { }
        finally { sendLock?.Release(); }
    }
}
