// The audio relay of the lobby stand-ins (LobbyServer, and CloudApiStandIn, which compiles this file
// too). The cloud lobby hands both members of a pair the same relay (id, address, port); each client
// then sends "RB,<relay id>,<token>" in plain text to that port, gets "RBA,<relay id>" back, and from
// then on sends every datagram for the other member there. Each relay has its own loopback port,
// since the client tells members apart by the address a datagram comes from; everything else from
// one bound end goes to the other end.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PribeZa.Stubs;

internal sealed class AudioRelays : IDisposable
{
    private readonly Dictionary<string, Socket> relays = new();

    /// <summary>Opens a relay for one pair of members; returns its id and port on 127.0.0.1.</summary>
    public (string RelayId, int Port) Open()
    {
        var relay = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        relay.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        string id = "r" + Guid.NewGuid().ToString("N")[..8];
        lock (relays) relays.Add(id, relay);
        new Thread(() => Run(relay, id)) { IsBackground = true, Name = "LobbyServer.Relay" }.Start();
        return (id, ((IPEndPoint)relay.LocalEndPoint!).Port);
    }

    /// <summary>Closes one relay (its id from <see cref="Open"/>).</summary>
    public void Close(string relayId)
    {
        lock (relays)
            if (relays.Remove(relayId, out var relay)) relay.Close();
    }

    private static void Run(Socket relay, string id)
    {
        var buffer = new byte[65507];
        var ends = new List<IPEndPoint>(2);
        byte[] ack = Encoding.ASCII.GetBytes("RBA," + id);
        while (true)
        {
            EndPoint fromAny = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try { n = relay.ReceiveFrom(buffer, ref fromAny); }
            catch (SocketException) when (relay.SafeHandle.IsClosed) { break; }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { break; }
            var from = (IPEndPoint)fromAny;
            try
            {
                if (n < 64 && Encoding.ASCII.GetString(buffer, 0, n).Split(',') is { Length: 3 } bind && bind[0] == "RB")
                {
                    if (bind[1] != id) continue;
                    if (!ends.Contains(from) && ends.Count < 2) ends.Add(from);
                    if (ends.Contains(from)) relay.SendTo(ack, from);
                    continue;
                }
                if (ends.Count == 2 && ends.IndexOf(from) is int at && at >= 0)
                    relay.SendTo(buffer, 0, n, SocketFlags.None, ends[1 - at]);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { break; }
        }
    }

    public void Dispose()
    {
        lock (relays)
        {
            foreach (var relay in relays.Values) relay.Close();
            relays.Clear();
        }
    }
}
