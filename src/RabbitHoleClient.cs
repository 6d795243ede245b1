using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa;

/// <summary>
/// The session between members: one UDP socket that talks to the lobby (join / leave / member
/// list / keepalive / diagnostics relay) and straight to every member's published address.
///
/// Every datagram starts with one channel byte: <see cref="ChannelServer"/> is UTF-8 text to and
/// from the lobby (fields split by tab, records by newline), <see cref="ChannelPlayer"/> carries
/// the program's own member packets ('a' audio, 'v', 'w', 'm' ...) unchanged, and
/// <see cref="ChannelEcho"/> is the echo ping between members.
/// </summary>
public sealed partial class RabbitHoleClient
{
    public const byte ChannelServer = 0x01;
    public const byte ChannelPlayer = 0x02;
    public const byte ChannelEcho = 0x03;

    /// <summary>Keepalive period toward the lobby, and the join retry period.</summary>
    public const int KeepAliveMs = 1000;

    /// <summary>With no word from the lobby for this long inside a room, the session is lost.</summary>
    public const int ServerSilenceDisconnectMs = 10000;

    /// <summary>Datagrams waiting to be sent or dispatched beyond this are dropped (and counted).</summary>
    public const int MaxQueueDepth = 1024;

    private const int MaxDatagram = 65507;

    /// <summary>Source of a received datagram in the words ConnectionInfo compares with.</summary>
    public readonly struct PacketSource
    {
        public readonly bool IsV4;
        public readonly uint V4;
        public readonly ulong V6Hi;
        public readonly ulong V6Lo;
        public readonly int Port;

        public PacketSource(bool isV4, uint v4, ulong v6Hi, ulong v6Lo, int port)
        {
            IsV4 = isV4;
            V4 = v4;
            V6Hi = v6Hi;
            V6Lo = v6Lo;
            Port = port;
        }

        public static PacketSource From(IPEndPoint ep)
        {
            if (TryGetIPv4AddressValue(ep.Address, out uint v4))
                return new PacketSource(true, v4, 0, 0, ep.Port);
            TryGetIPv6Words(ep.Address, out ulong hi, out ulong lo);
            return new PacketSource(false, 0, hi, lo, ep.Port);
        }
    }

    private readonly string lobbyAddress;
    private readonly int lobbyPort;
    private readonly string lobbyAddressV6;
    private readonly Socket socket;
    private readonly IPEndPoint lobbyEndPoint;
    private readonly object gate = new();
    private readonly List<ConnectionInfo> connections = new();
    private ConnectionInfo[] snapshot = Array.Empty<ConnectionInfo>();
    private readonly BlockingCollection<SendItem> sendQueue = new(new ConcurrentQueue<SendItem>());
    private readonly BlockingCollection<(ConnectionInfo Conn, byte[] Data, int Length)> recvQueue = new(new ConcurrentQueue<(ConnectionInfo, byte[], int)>());
    private readonly ManualResetEventSlim leaveConfirmed = new(true);
    private readonly CancellationTokenSource stop = new();
    private Task listenTask;
    private Timer timer;
    private string roomName = "";
    private string userName = "";
    private bool joining;
    private bool connected;
    private bool cloudRoom;
    private long lastServerTick;
    private long lastAudioTxTick;
    private volatile bool nativeTxRunning;

    private int sendDropCount;
    private long lastSendDropUnixMs;
    private int recvDropCount;
    private long lastRecvDropUnixMs;
    private int recvUnknownPeerDropCount;
    private long lastRecvUnknownPeerDropUnixMs;
    private int recvServerBinaryDropCount;
    private long lastRecvServerBinaryDropUnixMs;
    private int lastAllSendTargetCount;
    private long lastAllSendElapsedUs;

    private readonly struct SendItem
    {
        public readonly ConnectionInfo Target;
        public readonly byte[] Data;
        public readonly int Length;
        public readonly Action<byte[]> Return;

        public SendItem(ConnectionInfo target, byte[] data, int length, Action<byte[]> ret)
        {
            Target = target;
            Data = data;
            Length = length;
            Return = ret;
        }
    }

    public RabbitHoleClient(string lobbyAddress, int port, int localPort, string lobbyAddressV6, bool forceIPv4)
    {
        this.lobbyAddress = lobbyAddress ?? "";
        lobbyPort = port;
        this.lobbyAddressV6 = lobbyAddressV6 ?? "";
        ForceIPv4Setting = forceIPv4;
        if (!forceIPv4 && Socket.OSSupportsIPv6)
        {
            socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp) { DualMode = true };
            socket.Bind(new IPEndPoint(IPAddress.IPv6Any, localPort));
        }
        else
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Any, localPort));
        }
        IsDualModeSocket = socket.AddressFamily == AddressFamily.InterNetworkV6;
        ConnectionInfo.SendViaDualModeSocket = IsDualModeSocket;
        BoundLocalPort = ((IPEndPoint)socket.LocalEndPoint).Port;
        LocalIPv4Address = DetectLocalIPv4();
        HasLocalIPv6 = !forceIPv4 && DetectHasIPv6();
        lobbyEndPoint = ResolveLobby();
        new Thread(SendLoop) { IsBackground = true, Name = "RabbitHole.Send" }.Start();
        new Thread(DispatchLoop) { IsBackground = true, Name = "RabbitHole.Dispatch" }.Start();
    }

    // ---- settings and state read by the callers ----

    public bool ForceIPv4Setting { get; }
    public bool IsDualModeSocket { get; }
    public int BoundLocalPort { get; }
    public string LocalIPv4Address { get; }
    public bool HasLocalIPv6 { get; }
    public string CurrentRoomNameForTransfer => Volatile.Read(ref roomName);
    public bool IsConnected => Volatile.Read(ref connected);

    /// <summary>Audio went out within the last second, or the native engine sends it.</summary>
    public bool IsAudioTxActive => nativeTxRunning || Environment.TickCount64 - Volatile.Read(ref lastAudioTxTick) < 1000;

    /// <summary>Received audio is dispatched here in managed code: there is no native receiver.</summary>
    public bool IsNativeRecvActive => false;

    public LinkOutageMonitor LinkOutage { get; } = new();
    public ILinkWitnessSource LinkWitnesses { get; set; }

    public Action OnConnected;
    public Action OnDisconnected;
    public Action OnMembersUpdate;
    public Action OnNativePeerIndexChanged;
    public Action<ConnectionInfo> OnReceivePlayerJoin;
    public Action<ConnectionInfo> OnReceivePlayerLeave;
    public Action<ConnectionInfo, ReadOnlyMemory<byte>> OnReceivePlayerBinary;
    public event Action<DiagnosticsRelayMessage> OnReceiveDiagnosticsRelay;

    public int SendQueueDepth => sendQueue.Count;
    public int RecvQueueDepth => recvQueue.Count;
    public int SendDropCount => Volatile.Read(ref sendDropCount);
    public int RecvDropCount => Volatile.Read(ref recvDropCount);
    public int RecvUnknownPeerDropCount => Volatile.Read(ref recvUnknownPeerDropCount);
    public int RecvServerBinaryDropCount => Volatile.Read(ref recvServerBinaryDropCount);
    public long? LastSendDropAgeMs => AgeMs(ref lastSendDropUnixMs);
    public long? LastRecvDropAgeMs => AgeMs(ref lastRecvDropUnixMs);
    public long? LastRecvUnknownPeerDropAgeMs => AgeMs(ref lastRecvUnknownPeerDropUnixMs);
    public long? LastRecvServerBinaryDropAgeMs => AgeMs(ref lastRecvServerBinaryDropUnixMs);

    /// <summary>Pause between the copies of one send to all members (none: sent back to back).</summary>
    public int AllSendPacingUsValue => 0;
    public int LastAllSendTargetCount => Volatile.Read(ref lastAllSendTargetCount);
    public long LastAllSendElapsedUs => Volatile.Read(ref lastAllSendElapsedUs);

    // ---- members ----

    public ConnectionInfo[] GetConnections() => Volatile.Read(ref snapshot);

    public ConnectionInfo[] GetConnectionSnapshot() => Volatile.Read(ref snapshot);

    public ConnectionInfo GetMyConnection()
    {
        foreach (var c in Volatile.Read(ref snapshot))
            if (c.IsMe) return c;
        return null;
    }

    public ConnectionInfo GetConnectionByName(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (var c in Volatile.Read(ref snapshot))
            if (string.Equals(c.UserName, name, StringComparison.Ordinal)) return c;
        return null;
    }

    /// <summary>A member's index among the other members, in member order (the engine's peer slot).</summary>
    public bool TryGetNativePeerIndex(string name, out int index)
    {
        index = -1;
        int i = 0;
        foreach (var c in Volatile.Read(ref snapshot))
        {
            if (c.IsMe) continue;
            if (string.Equals(c.UserName, name, StringComparison.Ordinal)) { index = i; return true; }
            i++;
        }
        return false;
    }

    /// <summary>The member name of the engine's peer slot (the inverse of TryGetNativePeerIndex).</summary>
    public bool TryGetNativePeerKey(int peerIndex, out string key)
    {
        int i = 0;
        foreach (var c in Volatile.Read(ref snapshot))
        {
            if (c.IsMe) continue;
            if (i++ == peerIndex) { key = c.UserName; return true; }
        }
        key = null;
        return false;
    }

    /// <summary>The key the engine knows a peer by: its member name (a user id is mapped to it).</summary>
    public bool TryGetNativePeerKey(string peer, out string key)
    {
        foreach (var c in Volatile.Read(ref snapshot))
        {
            if (c.IsMe) continue;
            if (string.Equals(c.UserName, peer, StringComparison.Ordinal)
                || (c.UserId.Length > 0 && string.Equals(c.UserId, peer, StringComparison.Ordinal)))
            {
                key = c.UserName;
                return true;
            }
        }
        key = null;
        return false;
    }

    public IEnumerable<string> GetNativePeerKeys()
    {
        var keys = new List<string>();
        foreach (var c in Volatile.Read(ref snapshot))
            if (!c.IsMe) keys.Add(c.UserName);
        return keys;
    }

    // ---- lobby ----

    /// <summary>Receives until <see cref="Shutdown"/>; started once, by the login page.</summary>
    public Task Listen()
    {
        lock (gate)
        {
            if (listenTask != null) return listenTask;
            timer = new Timer(_ => OnTimer(), null, KeepAliveMs, KeepAliveMs);
            listenTask = Task.Factory.StartNew(ReceiveLoop, TaskCreationOptions.LongRunning);
            return listenTask;
        }
    }

    public void JoinRoom(string room, string user)
    {
        Volatile.Write(ref roomName, room ?? "");
        Volatile.Write(ref userName, user ?? "");
        Volatile.Write(ref cloudRoom, false);
        LinkOutage.Reset();
        joining = true;
        SendJoin();
    }

    public void LeaveRoom()
    {
        string room = Volatile.Read(ref roomName);
        if (room.Length == 0) return;
        leaveConfirmed.Reset();
        SendServer($"L\t{room}\t{Volatile.Read(ref userName)}");
        joining = false;
        Volatile.Write(ref connected, false);
        // Our own leave is not the others leaving: no leave is announced for them.
        ReplaceMembers(Array.Empty<MemberRecord>(), announce: false);
        Volatile.Write(ref roomName, "");
        LinkOutage.Reset();
    }

    /// <summary>Waits for the lobby to confirm the last leave; true when confirmed (or nothing was left).</summary>
    public bool WaitLeaveConfirmed(int timeoutMs) => leaveConfirmed.Wait(timeoutMs);

    public void SendDiagnosticsRelay(string room, string myName, string targetName, string requestId, string kind, string payload)
        => SendServer(string.Join('\t', "D", room, myName, targetName, requestId, kind, Escape(payload)));

    /// <summary>Stops the loops and closes the socket; the caller already holds the next client.</summary>
    public void Shutdown()
    {
        if (stop.IsCancellationRequested) return;
        if (Volatile.Read(ref roomName).Length > 0) LeaveRoom();
        OnShutdown();
        stop.Cancel();
        timer?.Dispose();
        sendQueue.CompleteAdding();
        recvQueue.CompleteAdding();
        socket.Close();
    }

    private void SendJoin()
        => SendServer($"J\t{Volatile.Read(ref roomName)}\t{Volatile.Read(ref userName)}\t{LocalIPv4Address}\t{BoundLocalPort}");

    private void SendServer(string text)
    {
        if (lobbyEndPoint == null || stop.IsCancellationRequested) return;
        byte[] body = Encoding.UTF8.GetBytes(text);
        byte[] datagram = new byte[body.Length + 1];
        datagram[0] = ChannelServer;
        body.CopyTo(datagram, 1);
        try { socket.CountedSendTo(datagram, 0, datagram.Length, SocketFlags.None, MapForSocket(lobbyEndPoint)); }
        catch (SocketException e) { AppLog.Warn("RabbitHole", "サーバーへ送れませんでした: " + e.SocketErrorCode); }
        catch (ObjectDisposedException) { }
    }

    private void OnTimer()
    {
        long now = Environment.TickCount64;
        string room = Volatile.Read(ref roomName);
        if (room.Length == 0) return;
        bool cloud = Volatile.Read(ref cloudRoom);
        // A room from the cloud member list is kept by the cloud lobby (its own ping/pong), not by the UDP lobby.
        if (!cloud)
        {
            if (joining && !connected) SendJoin();
            else SendServer($"K\t{room}\t{Volatile.Read(ref userName)}");
        }
        if (connected && LobbySilenceEndsSession(cloud, now - Volatile.Read(ref lastServerTick)))
        {
            EndSession("サーバーからの応答が途絶えました");
            return;
        }
        TickLinkOutage(now);
        TickRelays(now);
        TickLanProofs(now);
        OnTick(now);
    }

    /// <summary>The UDP lobby's silence ends the session only in a room it keeps (not one from the cloud member list).</summary>
    public static bool LobbySilenceEndsSession(bool cloudRoom, long silenceMs) => !cloudRoom && silenceMs > ServerSilenceDisconnectMs;

    /// <summary>The session is lost (the room page takes it as being dropped); told once, and the room is no longer kept.</summary>
    private void EndSession(string why)
    {
        if (!Interlocked.Exchange(ref connected, false)) return;
        AppLog.Warn("RabbitHole", why);
        joining = false;
        Volatile.Write(ref roomName, "");
        OnDisconnected?.Invoke();
    }

    // Hooks for the other parts of this class (native send, song transfer, fault tests).
    partial void OnTick(long now);
    partial void OnMembersChanged();
    partial void OnPlayerDatagram(ConnectionInfo conn, byte[] buffer, int length, ref bool handled);
    partial void OnMemberLeft(ConnectionInfo conn);
    partial void OnShutdown();
    partial void FilterSend(ConnectionInfo conn, bool relay, byte kind, ref bool drop);
    partial void FilterReceive(ConnectionInfo conn, bool relay, byte kind, ref bool drop);

    /// <summary>The packet kind ('a' audio, 'f' transfer ...) of a member datagram, or 0.</summary>
    private static byte KindOf(ReadOnlySpan<byte> datagram)
        => datagram.Length > 1 && datagram[0] == ChannelPlayer ? datagram[1] : (byte)0;

    private void TickLinkOutage(long now)
    {
        var me = GetMyConnection();
        var conns = Volatile.Read(ref snapshot);
        var inputs = new LinkOutageMonitor.PeerInput[conns.Length];
        int n = 0;
        foreach (var c in conns)
        {
            if (c.IsMe) continue;
            inputs[n++] = new LinkOutageMonitor.PeerInput(c.UserName, c.LastRecvAnyTick, c.LastRecvAnyTick != 0,
                LanConnectionPolicy.SamePublicAddress(me?.Address, c.Address));
        }
        LinkOutage.Tick(inputs.AsSpan(0, n), now, 0, 0, LinkWitnesses, Volatile.Read(ref lastServerTick));
    }

    // ---- receive ----

    private void ReceiveLoop()
    {
        byte[] buffer = new byte[MaxDatagram];
        var any = IsDualModeSocket ? new IPEndPoint(IPAddress.IPv6Any, 0) : new IPEndPoint(IPAddress.Any, 0);
        var from = new SocketAddress(socket.AddressFamily);
        while (!stop.IsCancellationRequested)
        {
            int length;
            try { length = socket.CountedReceiveFrom(buffer, SocketFlags.None, from); }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset || e.SocketErrorCode == SocketError.MessageSize) { continue; }
            catch (SocketException) { if (stop.IsCancellationRequested) break; continue; }
            catch (ObjectDisposedException) { break; }
            if (length < 1) continue;
            var ep = Normalize((IPEndPoint)any.Create(from));
            try { OnDatagram(ep, buffer, length); }
            catch (Exception e) { AppLog.Warn("RabbitHole", "受信の処理に失敗しました: " + e.Message); }
        }
    }

    private void OnDatagram(IPEndPoint from, byte[] buffer, int length)
    {
        long now = Environment.TickCount64;
        bool fromServer = lobbyEndPoint != null && from.Port == lobbyEndPoint.Port && from.Address.Equals(Normalize(lobbyEndPoint).Address);
        if (fromServer)
        {
            Volatile.Write(ref lastServerTick, now);
            if (buffer[0] == ChannelServer)
                OnServerText(Encoding.UTF8.GetString(buffer, 1, length - 1));
            else
                NoteDrop(ref recvServerBinaryDropCount, ref lastRecvServerBinaryDropUnixMs);
            return;
        }
        var ps = PacketSource.From(from);
        if (TryHandleLanProof(in ps, buffer, length, now)) return;
        ConnectionInfo conn = null;
        int match = ConnectionInfo.MatchNone;
        foreach (var c in Volatile.Read(ref snapshot))
        {
            if (c.IsMe) continue;
            match = c.MatchSource(in ps);
            if (match != ConnectionInfo.MatchNone) { conn = c; break; }
        }
        if (conn == null)
        {
            NoteDrop(ref recvUnknownPeerDropCount, ref lastRecvUnknownPeerDropUnixMs);
            return;
        }
        bool dropped = false;
        FilterReceive(conn, match == ConnectionInfo.MatchRelay, KindOf(buffer.AsSpan(0, length)), ref dropped);
        if (dropped) return;
        conn.NoteReceive(match, ps.IsV4, now);
        conn.Update();
        if (match == ConnectionInfo.MatchRelay && conn.Relay == ConnectionInfo.RelayPhase.Binding)
        {
            // The relay answers the bind with "RBA,<relay id>" in plain text.
            if (RelayPolicy.TryParseBindAck(Encoding.ASCII.GetString(buffer, 0, Math.Min(length, 64)), out string relayId)
                && relayId == conn.RelayId)
            {
                conn.ActivateRelay(now);
                conn.NoteRelayServerReply(now);
                AppLog.Info("Relay", $"{conn.UserName} への中継がつながりました ({conn.RelayReason})");
            }
            return;
        }
        switch (buffer[0])
        {
            case ChannelPlayer:
                bool handled = false;
                OnPlayerDatagram(conn, buffer, length, ref handled);
                if (handled) return;
                if (recvQueue.Count >= MaxQueueDepth)
                {
                    NoteDrop(ref recvDropCount, ref lastRecvDropUnixMs);
                    return;
                }
                byte[] copy = new byte[length - 1];
                Buffer.BlockCopy(buffer, 1, copy, 0, copy.Length);
                recvQueue.Add((conn, copy, copy.Length));
                break;
            case ChannelEcho:
                OnEcho(conn, buffer, length);
                break;
        }
    }

    private void DispatchLoop()
    {
        try
        {
            foreach (var (conn, data, length) in recvQueue.GetConsumingEnumerable())
            {
                try { OnReceivePlayerBinary?.Invoke(conn, new ReadOnlyMemory<byte>(data, 0, length)); }
                catch (Exception e) { AppLog.Warn("RabbitHole", "受信パケットの処理に失敗しました: " + e.Message); }
            }
        }
        catch (ObjectDisposedException) { }
    }

    private readonly record struct MemberRecord(string Name, string Address, int Port, string LocalAddress,
        int LocalPort, int Index, string UserId, string AddressV6, int PortV6, PeerNatMapping Nat,
        string LanKey = "", string PeerKey = "");

    /// <summary>
    /// Lobby text: "M\troom\n" then one member a line (name, address, port, local address, local
    /// port, index); "l\troom" confirms a leave; "D\t..." is a diagnostics relay; "E\tmessage" an error, which ends the session.
    /// </summary>
    private void OnServerText(string text)
    {
        string[] lines = text.Split('\n');
        string[] head = lines[0].Split('\t');
        switch (head[0])
        {
            case "M":
                if (head.Length < 2 || head[1] != Volatile.Read(ref roomName)) return;
                var members = new List<MemberRecord>();
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] f = lines[i].Split('\t');
                    if (f.Length < 6) continue;
                    members.Add(new MemberRecord(f[0], f[1], ParseInt(f[2]), f[3], ParseInt(f[4]), ParseInt(f[5]),
                        "", "", 0, PeerNatMapping.Unknown));
                }
                ApplyMembers(members.ToArray());
                break;
            case "l":
                leaveConfirmed.Set();
                break;
            case "D":
                if (head.Length < 7) return;
                OnReceiveDiagnosticsRelay?.Invoke(new DiagnosticsRelayMessage
                {
                    RoomName = head[1],
                    Source = head[2],
                    Target = head[3],
                    RequestId = head[4],
                    Kind = head[5],
                    Payload = Unescape(head[6]),
                });
                break;
            case "E":
                AppLog.Warn("RabbitHole", "サーバー: " + (head.Length > 1 ? head[1] : ""));
                if (!Volatile.Read(ref cloudRoom)) EndSession("サーバーに部屋から外されました");
                break;
        }
    }

    private void ApplyMembers(MemberRecord[] members)
    {
        string me = Volatile.Read(ref userName);
        bool hasMe = Array.Exists(members, m => m.Name == me);
        if (!hasMe)
        {
            EndSession("メンバー一覧から外れました");
            return;
        }
        bool first = !connected;
        ReplaceMembers(members, announce: !first);
        if (first)
        {
            joining = false;
            Volatile.Write(ref connected, true);
            OnConnected?.Invoke();
        }
    }

    /// <summary>
    /// Keeps the ConnectionInfo of a member that stays (its counters and route state go on), adds
    /// the new ones and drops those gone. Join and leave are announced except on the first list.
    /// </summary>
    private void ReplaceMembers(MemberRecord[] members, bool announce)
    {
        var joined = new List<ConnectionInfo>();
        var left = new List<ConnectionInfo>();
        string room = Volatile.Read(ref roomName);
        string me = Volatile.Read(ref userName);
        lock (gate)
        {
            var keep = new List<ConnectionInfo>();
            foreach (var m in members)
            {
                var c = connections.Find(x => x.UserName == m.Name);
                if (c == null)
                {
                    c = new ConnectionInfo(room, m.Name);
                    if (m.Name != me) joined.Add(c);
                }
                c.IsMe = m.Name == me;
                c.Address = m.Address ?? "";
                c.Port = m.Port;
                c.LocalAddress = m.LocalAddress ?? "";
                c.LocalPort = m.LocalPort;
                c.AddressV6 = m.AddressV6 ?? "";
                c.PortV6 = m.PortV6;
                c.MemberIndex = m.Index;
                c.NatV4 = m.Nat;
                if (m.UserId.Length > 0) c.UserId = m.UserId;
                // Song transfer needs the member's transfer peer before anything is sent either way.
                if (!c.IsMe) c.EnsureTransferPeer(this);
                c.SetPeerBeaconKey(m.PeerKey);
                c.RefreshEndPoints();
                keep.Add(c);
            }
            foreach (var c in connections)
                if (!keep.Contains(c) && !c.IsMe) left.Add(c);
            connections.Clear();
            connections.AddRange(keep);
            var self = connections.Find(x => x.IsMe);
            foreach (var c in connections)
            {
                if (c.IsMe) continue;
                c.LocalEndPointTrusted = self != null && LanConnectionPolicy.SamePublicAddress(self.Address, c.Address);
                // The LAN path is proven with the room's key before anything goes to the LAN address.
                string lanKey = Array.Find(members, m => m.Name == c.UserName).LanKey ?? "";
                c.ConfigureLanProof(lanKey, self?.MemberIndex ?? 0, c.MemberIndex, self?.Address ?? "",
                    c.LocalEndPointTrusted && lanKey.Length > 0);
            }
            Volatile.Write(ref snapshot, connections.ToArray());
        }
        if (announce)
        {
            foreach (var c in joined) OnReceivePlayerJoin?.Invoke(c);
            foreach (var c in left)
            {
                OnMemberLeft(c);
                OnReceivePlayerLeave?.Invoke(c);
            }
        }
        if (joined.Count > 0 || left.Count > 0)
        {
            OnMembersChanged();
            OnNativePeerIndexChanged?.Invoke();
        }
        OnMembersUpdate?.Invoke();
    }

    // ---- send ----

    public void EnqueueSendBinary(ConnectionInfo conn, byte[] data)
        => Enqueue(new SendItem(conn, data, data.Length, null));

    /// <summary>The rented array goes back to the shared pool once sent.</summary>
    public void EnqueueSendBinaryPooled(ConnectionInfo conn, byte[] rented, int length)
        => Enqueue(new SendItem(conn, rented, length, static b => ArrayPool<byte>.Shared.Return(b)));

    /// <summary>The buffer is handed back through <paramref name="returnAction"/> once sent (or dropped).</summary>
    public void EnqueueSendBinaryReusable(ConnectionInfo conn, byte[] data, int length, Action<byte[]> returnAction)
        => Enqueue(new SendItem(conn, data, length, returnAction));

    private void Enqueue(in SendItem item)
    {
        if (sendQueue.IsAddingCompleted || sendQueue.Count >= MaxQueueDepth)
        {
            NoteDrop(ref sendDropCount, ref lastSendDropUnixMs);
            item.Return?.Invoke(item.Data);
            return;
        }
        try { sendQueue.Add(item); }
        catch (InvalidOperationException) { item.Return?.Invoke(item.Data); }
    }

    private void SendLoop()
    {
        byte[] datagram = new byte[MaxDatagram];
        try
        {
            foreach (var item in sendQueue.GetConsumingEnumerable())
            {
                try
                {
                    int length = Math.Min(item.Length, MaxDatagram - 1);
                    datagram[0] = ChannelPlayer;
                    Buffer.BlockCopy(item.Data, 0, datagram, 1, length);
                    var span = new ReadOnlySpan<byte>(datagram, 0, length + 1);
                    if (ReferenceEquals(item.Target, ConnectionInfo.ALL))
                    {
                        long start = Stopwatch.GetTimestamp();
                        int targets = 0;
                        foreach (var c in Volatile.Read(ref snapshot))
                        {
                            if (c.IsMe) continue;
                            SendTo(c, span);
                            targets++;
                        }
                        Volatile.Write(ref lastAllSendTargetCount, targets);
                        Volatile.Write(ref lastAllSendElapsedUs, (long)Stopwatch.GetElapsedTime(start).TotalMicroseconds);
                        if (targets > 0 && length > 0 && item.Data[0] == (byte)'a')
                            Volatile.Write(ref lastAudioTxTick, Environment.TickCount64);
                    }
                    else if (item.Target != null)
                    {
                        SendTo(item.Target, span);
                    }
                }
                finally
                {
                    item.Return?.Invoke(item.Data);
                }
            }
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// An active relay carries everything; otherwise IPv4 goes where the v4 plan points (LAN,
    /// public or observed, with the secondary copy while the plan asks for it), and a member
    /// with only IPv6 is sent to over IPv6.
    /// </summary>
    private void SendTo(ConnectionInfo c, ReadOnlySpan<byte> datagram)
    {
        long now = Environment.TickCount64;
        var relay = c.RelaySendAddress;
        bool drop = false;
        FilterSend(c, relay != null, KindOf(datagram), ref drop);
        if (drop) return;
        if (relay != null)
        {
            TrySend(c, datagram, relay, false, now);
            return;
        }
        var plan = c.DecideV4Plan(now);
        var primary = V4Address(c, plan.Primary);
        if (primary != null)
        {
            TrySend(c, datagram, primary, false, now);
            var secondary = V4Address(c, plan.Secondary);
            if (secondary != null && (plan.SecondaryEveryPacket || c.ShouldSendAlt(now)))
                TrySend(c, datagram, secondary, false, now);
            return;
        }
        var v6 = IsDualModeSocket ? c.V6SendAddress : null;
        if (v6 != null) TrySend(c, datagram, v6, true, now);
    }

    private static SocketAddress V4Address(ConnectionInfo c, V4Target target) => target switch
    {
        V4Target.Local => c.LocalSocketAddress,
        V4Target.Public => c.RemoteSocketAddress,
        V4Target.Observed => c.ObservedSocketAddress,
        _ => null,
    };

    private void TrySend(ConnectionInfo c, ReadOnlySpan<byte> datagram, SocketAddress to, bool v6, long now)
    {
        try { socket.CountedSendTo(datagram, SocketFlags.None, to); }
        catch (SocketException e)
        {
            int count = c.NoteSendFailure(v6, e, now);
            if (ShouldLogRepeated(ref count, out _))
                AppLog.Warn("RabbitHole", $"{c.UserName} へ送れませんでした ({e.SocketErrorCode}, {count} 回目)");
        }
        catch (ObjectDisposedException) { }
    }

    // ---- echo ping ----

    /// <summary>
    /// Sends one echo ping ('q' + send time in Stopwatch ticks) to a member or to all; the member
    /// answers 'r' with the same time, and the round trip lands in <see cref="ConnectionInfo.PingTime"/>.
    /// </summary>
    public Task SendPlayerEchoPing(ConnectionInfo target)
    {
        byte[] ping = new byte[10];
        ping[0] = ChannelEcho;
        ping[1] = (byte)'q';
        BitConverter.TryWriteBytes(ping.AsSpan(2), Stopwatch.GetTimestamp());
        foreach (var c in Volatile.Read(ref snapshot))
        {
            if (c.IsMe) continue;
            if (!ReferenceEquals(target, ConnectionInfo.ALL) && !ReferenceEquals(target, c)) continue;
            SendTo(c, ping);
        }
        return Task.CompletedTask;
    }

    private void OnEcho(ConnectionInfo conn, byte[] buffer, int length)
    {
        if (length < 10) return;
        if (buffer[1] == (byte)'q')
        {
            byte[] reply = new byte[10];
            Buffer.BlockCopy(buffer, 0, reply, 0, 10);
            reply[1] = (byte)'r';
            SendTo(conn, reply);
        }
        else if (buffer[1] == (byte)'r')
        {
            long sent = BitConverter.ToInt64(buffer, 2);
            conn.PingTime = Stopwatch.GetElapsedTime(sent).TotalSeconds; // seconds, as the readers take it
            conn.PingUpdatedAtTick = Environment.TickCount64;
        }
    }

    // ---- relay (allocated by the cloud lobby) ----

    /// <summary>The lobby offers relays for members a direct path cannot reach.</summary>
    public bool ServerRelayEnabled { get; set; }
    public Func<string, string, Task> RelayRequestSink { get; set; }
    public Func<string, Task> RelayReleaseSink { get; set; }

    /// <summary>In a cloud room: how long our oldest unanswered ping to the cloud lobby has waited (ms; 0 none) at a tick.</summary>
    public Func<long, long> CloudPingWaitMs { get; set; }

    /// <summary>Binds the member to its relay: the bind goes out now, and the first datagram back from the relay makes it active.</summary>
    public void ApplyRelayAllocation(string peer, string relayId, string v4, string v6, int port, string token)
    {
        var c = FindByUser(peer);
        if (c == null) return;
        string host = IsDualModeSocket && !string.IsNullOrEmpty(v6) && HasLocalIPv6 ? v6 : v4;
        if (!IPAddress.TryParse(host ?? "", out var ip) || port <= 0) return;
        long now = Environment.TickCount64;
        c.BeginRelayBind(relayId, token, new IPEndPoint(ip, port), now);
        SendRelayBind(c, now);
        AppLog.Info("Relay", $"{c.UserName} への中継を割り当てられました ({ip}:{port})");
    }

    /// <summary>The bind ("RB,relay id,token") goes to the relay as plain text, as the relay reads it.</summary>
    private void SendRelayBind(ConnectionInfo c, long now)
    {
        var bind = c.RelayBindAddress;
        var payload = c.RelayBindPayload;
        if (bind == null || payload == null) return;
        TrySend(c, payload, bind, UdpSocketTraffic.IsWireV6(c.RelayEndPoint), now);
        c.RelayLastBindTick = now;
    }

    /// <summary>
    /// Per member, once a second: ask the lobby for a relay when the direct path is predicted
    /// impossible or has failed (RelayPolicy), give up on a request or bind that gets no answer,
    /// and repeat the bind while it is pending.
    /// </summary>
    private void TickRelays(long now)
    {
        var sink = RelayRequestSink;
        if (!ServerRelayEnabled || sink == null) return;
        var me = GetMyConnection();
        if (me == null) return;
        bool cloud = Volatile.Read(ref cloudRoom);
        bool ownLinkAlive = OwnLinkAlive(LinkOutage.Snapshot.SelfActive, cloud, now - Volatile.Read(ref lastServerTick),
            cloud ? CloudPingWaitMs?.Invoke(now) ?? long.MaxValue : 0);
        foreach (var c in Volatile.Read(ref snapshot))
        {
            if (c.IsMe) continue;
            string peer = c.UserId.Length > 0 ? c.UserId : c.UserName;
            c.NoteRelayInputs(now);
            switch (c.Relay)
            {
                case ConnectionInfo.RelayPhase.None:
                    if (now < c.RelayNextRequestTick) break;
                    // The debug setting "relay from the start" asks as soon as the connection is old enough.
                    string reason = RelayPolicy.ShouldForce(AppSetting.Instance.debugSetting.forceRelay, now - c.CreatedTick, ownLinkAlive)
                        ? RelayPolicy.ReasonForced : null;
                    if (reason == null && !c.RelayPredictionChecked && now - c.RelayInputsChangedTick >= RelayPolicy.PredictStableMs)
                    {
                        c.RelayPredictionChecked = true;
                        if (RelayPolicy.PredictUnreachable(me.Address.Length > 0, me.AddressV6.Length > 0, me.NatV4,
                                c.Address.Length > 0, c.AddressV6.Length > 0, c.NatV4))
                            reason = RelayPolicy.ReasonPredicted;
                    }
                    reason ??= RelayPolicy.ShouldRequest(now - c.CreatedTick, AgeOf(c.LastRecvAnyTick, now), ownLinkAlive,
                        c.ForwardUnconfirmedCount, AgeOf(c.LastForwardProgressTick, now), IsAudioTxActive, c.Sweep.Active);
                    if (reason == null) break;
                    c.MarkRelayRequested(reason, now);
                    AppLog.Info("Relay", $"{c.UserName} への中継を頼みます ({reason})");
                    sink(peer, reason).Forget("RabbitHole.RelayRequest");
                    break;
                case ConnectionInfo.RelayPhase.Requested:
                    if (now - c.RelayRequestTick >= RelayPolicy.RequestTimeoutMs)
                        c.ClearRelay(now, failed: true);
                    break;
                case ConnectionInfo.RelayPhase.Binding:
                    if (now - c.RelayBindStartTick >= RelayPolicy.BindGiveUpMs)
                    {
                        c.ClearRelay(now, failed: true);
                        RelayReleaseSink?.Invoke(peer).Forget("RabbitHole.RelayRelease");
                    }
                    else if (now - c.RelayLastBindTick >= RelayPolicy.BindRetryMs)
                        SendRelayBind(c, now);
                    break;
            }
        }
    }

    /// <summary>Sends each LAN probe that is due (plain "LP1,Q,..." text) to the member's LAN address, and notes lapsed proofs.</summary>
    private void TickLanProofs(long now)
    {
        foreach (var c in Volatile.Read(ref snapshot))
        {
            if (c.IsMe || !c.LocalEndPointTrusted || c.LocalSocketAddress == null) continue;
            if (c.LanProof.Expire(now))
                AppLog.Info("Route", $"{c.UserName} との LAN 経路の確認が切れました");
            string probe = c.LanProof.CreateProbe(now);
            if (probe != null) TrySend(c, Encoding.ASCII.GetBytes(probe), c.LocalSocketAddress, false, now);
        }
    }

    /// <summary>A LAN probe or reply from a member's LAN address (not yet a trusted source): answered and/or taken as proof.</summary>
    private bool TryHandleLanProof(in PacketSource ps, byte[] buffer, int length, long now)
    {
        if (length < 4 || buffer[0] != (byte)'L' || buffer[1] != (byte)'P' || buffer[2] != (byte)'1' || buffer[3] != (byte)',')
            return false;
        foreach (var c in Volatile.Read(ref snapshot))
        {
            if (c.IsMe || !c.MatchesLanCandidate(in ps)) continue;
            string text = Encoding.ASCII.GetString(buffer, 0, Math.Min(length, 200));
            if (c.LanProof.Receive(text, sourceMatches: true, now, out string reply, out bool newlyVerified))
            {
                if (reply != null && c.LocalSocketAddress != null)
                    TrySend(c, Encoding.ASCII.GetBytes(reply), c.LocalSocketAddress, false, now);
                if (newlyVerified) AppLog.Info("Route", $"{c.UserName} との LAN 経路を確認しました");
            }
            break;
        }
        return true;
    }

    /// <summary>
    /// Our own link, for the relay decisions: no outage of ours, and the lobby answers. In a room from the cloud
    /// member list no ping of ours to the cloud lobby has waited <see cref="RelayPolicy.ReflectorAliveMs"/> for
    /// its pong; in a UDP lobby room the UDP lobby was heard within twice <see cref="RelayPolicy.OtherPeerAliveMs"/>.
    /// </summary>
    public static bool OwnLinkAlive(bool selfOutage, bool cloudRoom, long lobbySilenceMs, long cloudPingWaitMs)
        => !selfOutage && (cloudRoom ? cloudPingWaitMs < RelayPolicy.ReflectorAliveMs : lobbySilenceMs < RelayPolicy.OtherPeerAliveMs * 2);

    private static long? AgeOf(long tick, long now) => tick == 0 ? null : Math.Max(0, now - tick);

    public void ApplyRelayDenied(string peer, string reason)
    {
        var c = FindByUser(peer);
        if (c == null) return;
        c.ClearRelay(Environment.TickCount64, failed: true);
        AppLog.Info("Relay", $"{c.UserName} への中継は使えませんでした ({reason})");
    }

    public void ApplyRelayClosed(string peer, string reason)
    {
        var c = FindByUser(peer);
        if (c == null) return;
        c.ClearRelay(Environment.TickCount64, failed: false);
        AppLog.Info("Relay", $"{c.UserName} への中継を閉じました ({reason})");
    }

    public void ClearAllRelays(string reason)
    {
        long now = Environment.TickCount64;
        foreach (var c in Volatile.Read(ref snapshot))
            if (c.Relay != ConnectionInfo.RelayPhase.None) c.ClearRelay(now, failed: false);
        AppLog.Info("Relay", "中継をすべて閉じました: " + reason);
    }

    private ConnectionInfo FindByUser(string peer)
    {
        foreach (var c in Volatile.Read(ref snapshot))
            if (!c.IsMe && (c.UserId == peer || c.UserName == peer)) return c;
        return null;
    }

    // ---- cloud lobby (WebSocket member list, UDP reflector) ----

    private IPEndPoint reflector;
    private Timer reflectionTimer;

    public bool CloudReflectorHasV6 { get; private set; }

    /// <summary>A member whose right to the room was revoked stops being sent to at once.</summary>
    public void NoteMemberRevoked(string userId)
    {
        lock (gate)
        {
            var c = connections.Find(x => !x.IsMe && x.UserId == userId);
            if (c == null) return;
            connections.Remove(c);
            Volatile.Write(ref snapshot, connections.ToArray());
        }
        OnMembersUpdate?.Invoke();
    }

    /// <summary>The cloud lobby's member list replaces the UDP lobby's; the generation is logged only.</summary>
    public void ApplyCloudMembers(string room, string myUserId, RabbitHoleV2Client.MemberInfo[] members, long generation)
    {
        Volatile.Write(ref roomName, room ?? "");
        Volatile.Write(ref cloudRoom, true);
        var records = new List<MemberRecord>();
        string me = null;
        foreach (var m in members)
        {
            if (m.UserId == myUserId) me = m.Name;
            records.Add(new MemberRecord(m.Name, m.V4, m.V4Port, m.LocalV4, m.LocalPortV4, m.MemberIndex,
                m.UserId, m.V6, m.V6Port, m.NatV4, m.LanProofKey, m.PeerKey));
        }
        if (me != null) Volatile.Write(ref userName, me);
        if (records.Count == 0)
        {
            Volatile.Write(ref connected, false);
            // Our own leave is not the others leaving (as in LeaveRoom): no leave is announced for them.
            ReplaceMembers(Array.Empty<MemberRecord>(), announce: false);
            return;
        }
        Volatile.Write(ref lastServerTick, Environment.TickCount64);
        ApplyMembers(records.ToArray());
    }

    public bool ConfigureCloudReflector(string host, int port)
    {
        try
        {
            var addresses = Dns.GetHostAddresses(host ?? "");
            var v4 = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork);
            CloudReflectorHasV6 = Array.Exists(addresses, a => a.AddressFamily == AddressFamily.InterNetworkV6);
            if (v4 == null || port <= 0) return false;
            reflector = new IPEndPoint(v4, port);
            return true;
        }
        catch (SocketException) { return false; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>Sends the room's UDP token to the reflector (and its NAT probe ports) every second, so the lobby learns our public address.</summary>
    public void StartCloudReflection(string token, int[] natProbePorts)
    {
        StopCloudReflection();
        var target = reflector;
        if (target == null) return;
        byte[] body = Encoding.UTF8.GetBytes("T\t" + token);
        byte[] datagram = new byte[body.Length + 1];
        datagram[0] = ChannelServer;
        body.CopyTo(datagram, 1);
        reflectionTimer = new Timer(_ =>
        {
            try
            {
                socket.CountedSendTo(datagram, 0, datagram.Length, SocketFlags.None, MapForSocket(target));
                foreach (int p in natProbePorts ?? Array.Empty<int>())
                    socket.CountedSendTo(datagram, 0, datagram.Length, SocketFlags.None, MapForSocket(new IPEndPoint(target.Address, p)));
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }, null, 0, KeepAliveMs);
    }

    /// <summary>Slow mode once every member is reachable: one reflection every 5 seconds.</summary>
    public void SetCloudReflectionSlowMode(bool slow)
        => reflectionTimer?.Change(slow ? 5000 : KeepAliveMs, slow ? 5000 : KeepAliveMs);

    public void StopCloudReflection()
    {
        reflectionTimer?.Dispose();
        reflectionTimer = null;
    }

    // ---- shared helpers (also used by ConnectionInfo) ----

    /// <summary>IPv4 (or IPv4-mapped IPv6) address as a host-order number, a.b.c.d = a&lt;&lt;24 | b&lt;&lt;16 | c&lt;&lt;8 | d.</summary>
    public static bool TryGetIPv4AddressValue(IPAddress address, out uint value)
    {
        value = 0;
        if (address == null) return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        Span<byte> b = stackalloc byte[4];
        address.TryWriteBytes(b, out _);
        value = (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        return true;
    }

    /// <summary>A (non-mapped) IPv6 address as two big-endian 64-bit words.</summary>
    public static bool TryGetIPv6Words(IPAddress address, out ulong hi, out ulong lo)
    {
        hi = lo = 0;
        if (address == null || address.AddressFamily != AddressFamily.InterNetworkV6 || address.IsIPv4MappedToIPv6) return false;
        Span<byte> b = stackalloc byte[16];
        address.TryWriteBytes(b, out _);
        hi = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(b);
        lo = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(b.Slice(8));
        return true;
    }

    public static IPEndPoint CreateEndPointFromSource(in PacketSource ps)
    {
        if (ps.IsV4)
            return new IPEndPoint(new IPAddress(new[] { (byte)(ps.V4 >> 24), (byte)(ps.V4 >> 16), (byte)(ps.V4 >> 8), (byte)ps.V4 }), ps.Port);
        byte[] b = new byte[16];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(b, ps.V6Hi);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(b.AsSpan(8), ps.V6Lo);
        return new IPEndPoint(new IPAddress(b), ps.Port);
    }

    /// <summary>Counts one more occurrence; true for the 1st, 10th, 100th ... so a repeating error logs ever more rarely.</summary>
    public static bool ShouldLogRepeated(ref int counter, out int count)
    {
        count = Interlocked.Increment(ref counter);
        int n = count;
        while (n >= 10 && n % 10 == 0) n /= 10;
        return n == 1;
    }

    /// <summary>Bytes sent and received on every UDP socket of the program.</summary>
    public static void ReadTrafficTotals(out long sentBytes, out long receivedBytes)
    {
        var t = UdpSocketTraffic.Read();
        sentBytes = t.SentBytes;
        receivedBytes = t.ReceivedBytes;
    }

    private IPEndPoint ResolveLobby()
    {
        string host = !ForceIPv4Setting && IsDualModeSocket && HasLocalIPv6 && lobbyAddressV6.Length > 0 ? lobbyAddressV6 : lobbyAddress;
        if (host.Length == 0 || lobbyPort <= 0) return null;
        if (IPAddress.TryParse(host, out var ip)) return new IPEndPoint(ip, lobbyPort);
        try
        {
            foreach (var a in Dns.GetHostAddresses(host))
                if (a.AddressFamily == AddressFamily.InterNetwork || IsDualModeSocket) return new IPEndPoint(a, lobbyPort);
        }
        catch (SocketException e) { AppLog.Warn("RabbitHole", $"サーバー {host} が見つかりません: {e.SocketErrorCode}"); }
        return null;
    }

    private EndPoint MapForSocket(IPEndPoint ep)
        => IsDualModeSocket && ep.AddressFamily == AddressFamily.InterNetwork ? new IPEndPoint(ep.Address.MapToIPv6(), ep.Port) : ep;

    private static IPEndPoint Normalize(IPEndPoint ep)
        => ep.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(ep.Address.MapToIPv4(), ep.Port) : ep;

    private static string DetectLocalIPv4()
    {
        try
        {
            // The IPv4 address of the first interface that is up and has a gateway.
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                var props = ni.GetIPProperties();
                if (props.GatewayAddresses.Count == 0) continue;
                foreach (var u in props.UnicastAddresses)
                    if (u.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(u.Address))
                        return u.Address.ToString();
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException) { }
        return IPAddress.Loopback.ToString();
    }

    private static bool DetectHasIPv6()
    {
        try
        {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                foreach (var u in ni.GetIPProperties().UnicastAddresses)
                    if (u.Address.AddressFamily == AddressFamily.InterNetworkV6 && !u.Address.IsIPv6LinkLocal && !IPAddress.IsLoopback(u.Address))
                        return true;
        }
        catch (System.Net.NetworkInformation.NetworkInformationException) { }
        return false;
    }

    private static void NoteDrop(ref int counter, ref long atUnixMs)
    {
        Interlocked.Increment(ref counter);
        Volatile.Write(ref atUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    private static long? AgeMs(ref long atUnixMs)
    {
        long at = Volatile.Read(ref atUnixMs);
        return at <= 0 ? null : Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - at);
    }

    private static int ParseInt(string s) => int.TryParse(s, out int v) ? v : 0;

    private static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n");

    private static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                char n = s[++i];
                sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n);
            }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }
}
