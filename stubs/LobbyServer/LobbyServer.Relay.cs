// The audio relay of the lobby stand-in. The cloud lobby hands both members of a pair the same
// relay (id, address, port); each client then sends "RB,<relay id>,<token>" in plain text to that
// port, gets "RBA,<relay id>" back, and from then on sends every datagram for the other member
// there. Each relay has its own loopback port, since the client tells members apart by the
// address a datagram comes from; everything else from one bound end goes to the other end.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PribeZa.Stubs;

public sealed partial class LobbyServer
{
    private readonly List<Socket> relays = new();

    /// <summary>Opens a relay for one pair of members, as the cloud lobby allocates it; returns its id and port on 127.0.0.1.</summary>
    public (string RelayId, int Port) OpenRelay()
    {
        var relay = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        relay.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        string id = "r" + Guid.NewGuid().ToString("N")[..8];
        lock (gate) relays.Add(relay);
        new Thread(() => RunRelay(relay, id)) { IsBackground = true, Name = "LobbyServer.Relay" }.Start();
        return (id, ((IPEndPoint)relay.LocalEndPoint!).Port);
    }

    private void RunRelay(Socket relay, string id)
    {
        var buffer = new byte[65507];
        var ends = new List<IPEndPoint>(2);
        byte[] ack = Encoding.ASCII.GetBytes("RBA," + id);
        while (!stopped)
        {
            EndPoint fromAny = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try { n = relay.ReceiveFrom(buffer, ref fromAny); }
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

    private void CloseRelays()
    {
        lock (gate)
            foreach (var relay in relays) relay.Close();
    }
}
