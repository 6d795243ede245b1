using System.Collections.Concurrent;
using System.Text;
using PribeZa;
using PribeZa.Stubs;
using Xunit;

namespace PribeZa.Tests;

/// <summary>The relay job: with the debug setting "relay from the start" on, two members ask the lobby for a
/// relay, bind to it, and their audio passes through the lobby stand-in's relay while the direct path is cut.</summary>
[Collection("AppSetting")]
public class RelayJobTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-relay-" + Guid.NewGuid().ToString("N"));

    public RelayJobTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        AppSetting.SetSettingDirOverride(null);
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    private static void WaitFor(Func<bool> condition, int seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until) Thread.Sleep(5);
        Assert.True(condition());
    }

    [Fact]
    public void ForcedRelayCarriesAudioBothWaysThroughTheLobby()
    {
        AppSetting.SetSettingDirOverride(dir);
        AppSetting.Instance.debugSetting.forceRelay = true;
        using var server = new LobbyServer();
        var clients = new Dictionary<string, RabbitHoleClient>();
        var received = new BlockingCollection<(string At, string From, string Text)>();
        var opened = new HashSet<string>();
        foreach (var name in new[] { "alice", "bob" })
        {
            var client = new RabbitHoleClient("127.0.0.1", server.Port, 0, "", forceIPv4: true);
            client.OnReceivePlayerBinary = (c, bytes) => received.Add((name, c.UserName, Encoding.UTF8.GetString(bytes.Span)));
            // As the cloud lobby does (CloudRoomSession): a relay request opens one relay for the pair and
            // hands it to both members.
            client.ServerRelayEnabled = true;
            client.RelayRequestSink = (peer, reason) =>
            {
                lock (opened)
                    if (opened.Add(string.Join("+", new[] { name, peer }.Order())))
                    {
                        var (relayId, port) = server.OpenRelay();
                        clients[name].ApplyRelayAllocation(peer, relayId, "127.0.0.1", "", port, "");
                        clients[peer].ApplyRelayAllocation(name, relayId, "127.0.0.1", "", port, "");
                    }
                return Task.CompletedTask;
            };
            clients[name] = client;
        }
        try
        {
            foreach (var (name, client) in clients)
            {
                _ = client.Listen();
                client.JoinRoom("relay-room", name);
            }
            var alice = clients["alice"];
            var bob = clients["bob"];
            WaitFor(() => alice.GetConnectionByName("bob")?.IsRelayed == true && bob.GetConnectionByName("alice")?.IsRelayed == true, 6);
            // Whichever side asks first is relayed as forced; the other may take the pair's relay as the peer's.
            Assert.Contains(RelayPolicy.ReasonForced, new[] { alice.GetConnectionByName("bob").RelayReason, bob.GetConnectionByName("alice").RelayReason });

            // The direct path is cut both ways; only the relay carries the audio now.
            alice.SetTestBlackhole(5000, "", dropTx: true, dropRecv: true, directOnly: true);
            bob.SetTestBlackhole(5000, "", dropTx: true, dropRecv: true, directOnly: true);
            alice.EnqueueSendBinary(alice.GetConnectionByName("bob"), Encoding.UTF8.GetBytes("a-from-alice"));
            bob.EnqueueSendBinary(bob.GetConnectionByName("alice"), Encoding.UTF8.GetBytes("a-from-bob"));
            var got = new[] { received.Take(new CancellationTokenSource(2000).Token), received.Take(new CancellationTokenSource(2000).Token) };
            Assert.Contains(("bob", "alice", "a-from-alice"), got);
            Assert.Contains(("alice", "bob", "a-from-bob"), got);
        }
        finally
        {
            foreach (var client in clients.Values) client.Shutdown();
        }
    }
}
