// Stand-in for the lobby server of the session (RabbitHoleClient): a small UDP server on
// loopback that joins members to rooms, hands every member the list of the room (with the
// address it saw them from, and again to a member in answer to its keepalive), confirms
// leaves, drops members that go silent, and relays diagnostics messages to the member they
// name. Text messages after the channel byte 0x01, fields split by tab, records by newline.
// The audio relay is AudioRelays (AudioRelays.cs).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PribeZa.Stubs;

public sealed partial class LobbyServer : IDisposable
{
    private const byte ChannelServer = 0x01;

    private sealed class Member
    {
        public string Name = "";
        public IPEndPoint EndPoint = new(IPAddress.Loopback, 0);
        public string LocalAddress = "";
        public int LocalPort;
        public int Index;
        public long LastSeenTick;
    }

    private readonly Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly Dictionary<string, List<Member>> rooms = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> nextIndex = new(StringComparer.Ordinal);
    private readonly object gate = new();
    private readonly Thread thread;
    private readonly Timer sweep;
    private volatile bool stopped;
    private readonly AudioRelays relays = new();

    /// <summary>A member not heard from for this long is dropped.</summary>
    public int MemberTimeoutMs { get; set; } = 5000;

    public int Port { get; }

    /// <summary>Listens on 127.0.0.1:port (0 picks a free port, see <see cref="Port"/>).</summary>
    public LobbyServer(int port = 0)
    {
        socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
        Port = ((IPEndPoint)socket.LocalEndPoint!).Port;
        thread = new Thread(Run) { IsBackground = true, Name = "LobbyServer" };
        thread.Start();
        sweep = new Timer(_ => DropSilent(), null, 500, 500);
    }

    public string[] MembersOf(string room)
    {
        lock (gate)
            return rooms.TryGetValue(room, out var list) ? list.Select(m => m.Name).ToArray() : Array.Empty<string>();
    }

    private void Run()
    {
        var buffer = new byte[65507];
        while (!stopped)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try { n = socket.ReceiveFrom(buffer, ref from); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { break; }
            if (n < 2 || buffer[0] != ChannelServer) continue;
            Handle((IPEndPoint)from, Encoding.UTF8.GetString(buffer, 1, n - 1).Split('\t'));
        }
    }

    private void Handle(IPEndPoint from, string[] f)
    {
        if (f.Length < 3) return;
        string room = f[1], name = f[2];
        lock (gate)
        {
            if (!rooms.TryGetValue(room, out var list)) rooms[room] = list = new List<Member>();
            var member = list.Find(m => m.Name == name);
            switch (f[0])
            {
                case "J":
                    if (member == null)
                    {
                        nextIndex.TryGetValue(room, out int index);
                        nextIndex[room] = index + 1;
                        member = new Member { Name = name, Index = index };
                        list.Add(member);
                    }
                    member.EndPoint = from;
                    member.LocalAddress = f.Length > 3 ? f[3] : "";
                    member.LocalPort = f.Length > 4 && int.TryParse(f[4], out int lp) ? lp : 0;
                    member.LastSeenTick = Environment.TickCount64;
                    SendMembers(room, list);
                    break;
                case "K":
                    if (member == null) { Send(from, "E\tnot in room " + room); break; }
                    member.LastSeenTick = Environment.TickCount64;
                    SendMembers(room, list, member);
                    break;
                case "L":
                    Send(from, "l\t" + room);
                    if (member != null)
                    {
                        list.Remove(member);
                        SendMembers(room, list);
                    }
                    break;
                case "D":
                    // D room from target requestId kind payload: forwarded as it came.
                    if (f.Length >= 7 && list.Find(m => m.Name == f[3]) is { } target)
                        Send(target.EndPoint, string.Join('\t', f));
                    break;
            }
        }
    }

    private void DropSilent()
    {
        long now = Environment.TickCount64;
        lock (gate)
        {
            foreach (var (room, list) in rooms)
                if (list.RemoveAll(m => now - m.LastSeenTick > MemberTimeoutMs) > 0)
                    SendMembers(room, list);
        }
    }

    private void SendMembers(string room, List<Member> list, Member? only = null)
    {
        var sb = new StringBuilder("M\t").Append(room);
        foreach (var m in list)
            sb.Append('\n').Append(m.Name).Append('\t').Append(m.EndPoint.Address).Append('\t').Append(m.EndPoint.Port)
              .Append('\t').Append(m.LocalAddress).Append('\t').Append(m.LocalPort).Append('\t').Append(m.Index);
        string text = sb.ToString();
        foreach (var m in list)
            if (only == null || m == only) Send(m.EndPoint, text);
    }

    private void Send(IPEndPoint to, string text)
    {
        byte[] body = Encoding.UTF8.GetBytes(text);
        var datagram = new byte[body.Length + 1];
        datagram[0] = ChannelServer;
        body.CopyTo(datagram, 1);
        try { socket.SendTo(datagram, to); }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Opens a relay for one pair of members, as the cloud lobby allocates it; returns its id and port on 127.0.0.1.</summary>
    public (string RelayId, int Port) OpenRelay() => relays.Open();

    public void Dispose()
    {
        stopped = true;
        sweep.Dispose();
        socket.Close();
        relays.Dispose();
    }
}
