using System.Collections.Concurrent;
using PribeZa;
using PribeZa.Stubs;
using Xunit;

namespace PribeZa.Tests;

/// <summary>The session job as the program joins it: the start options point the settings at the lobby,
/// SessionManager builds its client from them, the client meets another member, stays in the quiet room and is rebuilt on the IPv4 setting.</summary>
[Collection("AppSetting")]
public class NetJobTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-net-" + Guid.NewGuid().ToString("N"));

    public NetJobTests() => Directory.CreateDirectory(dir);

    public void Dispose()
    {
        AppSetting.SetSettingDirOverride(null);
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    private static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(3);
        while (!condition() && DateTime.UtcNow < until) Thread.Sleep(5);
        Assert.True(condition());
    }

    [Fact]
    public void SessionClientFollowsTheServerOptionMeetsAMemberStaysInAQuietRoomAndLeavesWhenRebuilt()
    {
        using var server = new LobbyServer();
        StartupOptions.ApplyFromCommandLine(new[]
        {
            "PribeZa.exe", "--config-dir", dir, "--server", "127.0.0.1", "--server-port", server.Port.ToString(),
        });
        var net = AppSetting.Instance.networkSettingSetting;
        AppSetting.Instance.cloudSetting.apiBaseUrl = "http://127.0.0.1:9/";
        var session = SessionManager.Instance;

        // The client is (re)built from the settings the options wrote; an unchanged setting keeps it.
        net.forceIPv4 = !session.Client.ForceIPv4Setting;
        Assert.True(session.EnsureClientMode());
        Assert.False(session.EnsureClientMode());
        var mine = session.Client;
        Assert.Same(session.PeerMeshStore, mine.LinkWitnesses);

        var other = new RabbitHoleClient("127.0.0.1", server.Port, 0, "", net.forceIPv4);
        var left = new BlockingCollection<string>();
        other.OnReceivePlayerLeave = c => left.Add(c.UserName);
        try
        {
            _ = mine.Listen();
            _ = other.Listen();
            mine.JoinRoom("room-s", "alice");
            other.JoinRoom("room-s", "bob");
            WaitFor(() => mine.GetConnections().Length == 2 && other.GetConnections().Length == 2);
            Assert.Equal(new[] { "alice", "bob" }, server.MembersOf("room-s").Order());
            Assert.False(mine.GetConnectionByName("bob").IsMe);

            // A room where nothing changes outlasts the lobby silence limit: the lobby answers every keepalive.
            Thread.Sleep(RabbitHoleClient.ServerSilenceDisconnectMs + 2 * RabbitHoleClient.KeepAliveMs);
            Assert.True(mine.IsConnected && other.IsConnected);
            Assert.Equal(2, mine.GetConnections().Length);

            // Changing the IPv4 setting replaces the client: the old one leaves the room and the others drop it.
            net.forceIPv4 = !net.forceIPv4;
            Assert.True(session.EnsureClientMode());
            Assert.NotSame(mine, session.Client);
            Assert.Equal(net.forceIPv4, session.Client.ForceIPv4Setting);
            Assert.True(left.TryTake(out var leaver, 2000));
            Assert.Equal("alice", leaver);
            Assert.Null(other.GetConnectionByName("alice"));
            Assert.Equal(new[] { "bob" }, server.MembersOf("room-s"));
        }
        finally
        {
            other.Shutdown();
        }
    }

    [Fact]
    public async Task ConnectFallsThroughADeadAddressToALiveOneAndReportsTheFirstRealError()
    {
        var live = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        live.Start();
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        int livePort = ((System.Net.IPEndPoint)live.LocalEndpoint).Port;
        int closedPort = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        try
        {
            // The IPv6 address is tried first (nothing listens there), the IPv4 one a stagger later wins.
            var both = new[] { System.Net.IPAddress.Loopback, System.Net.IPAddress.IPv6Loopback };
            Assert.Equal(new[] { System.Net.IPAddress.IPv6Loopback, System.Net.IPAddress.Loopback },
                HappyEyeballsConnector.InterleaveByFamily(both));
            await using (var stream = await HappyEyeballsConnector.ConnectAsync("local", livePort, both, CancellationToken.None))
                Assert.True(stream.CanWrite);

            // Every address refused: the error of the first one is thrown, an empty answer is HostNotFound.
            var refused = await Assert.ThrowsAsync<System.Net.Sockets.SocketException>(async () =>
                await HappyEyeballsConnector.ConnectAsync("local", closedPort, new[] { System.Net.IPAddress.Loopback }, CancellationToken.None));
            Assert.Equal(System.Net.Sockets.SocketError.ConnectionRefused, refused.SocketErrorCode);
            var none = await Assert.ThrowsAsync<System.Net.Sockets.SocketException>(async () =>
                await HappyEyeballsConnector.ConnectAsync("local", livePort, Array.Empty<System.Net.IPAddress>(), CancellationToken.None));
            Assert.Equal(System.Net.Sockets.SocketError.HostNotFound, none.SocketErrorCode);
        }
        finally
        {
            live.Stop();
        }
    }

    [Fact]
    public void CloudMemberListMeetsTheMembersAnnouncesALeaverButNotOurOwnLeave()
    {
        var alice = new RabbitHoleClient("", 0, 0, "", forceIPv4: true);
        var bob = new RabbitHoleClient("", 0, 0, "", forceIPv4: true);
        var atBob = new BlockingCollection<string>();
        var leftAtBob = new BlockingCollection<string>();
        bob.OnReceivePlayerBinary = (c, bytes) => atBob.Add(c.UserName + ":" + System.Text.Encoding.UTF8.GetString(bytes.Span));
        bob.OnReceivePlayerLeave = c => leftAtBob.Add(c.UserName);
        try
        {
            _ = alice.Listen();
            _ = bob.Listen();
            RabbitHoleV2Client.MemberInfo Member(string id, string name, int port, int index)
                => new() { UserId = id, Name = name, V4 = "127.0.0.1", V4Port = port, MemberIndex = index };
            var all = new[]
            {
                Member("u1", "alice", alice.BoundLocalPort, 1), Member("u2", "bob", bob.BoundLocalPort, 2),
                Member("u3", "carol", 9, 3),
            };
            alice.ApplyCloudMembers("room-c", "u1", all, 1);
            bob.ApplyCloudMembers("room-c", "u2", all, 1);
            Assert.Equal("bob", bob.GetMyConnection().UserName);
            Assert.Equal(3, alice.GetConnections().Length);

            alice.EnqueueSendBinary(alice.GetConnectionByName("bob"), System.Text.Encoding.UTF8.GetBytes("a-hello"));
            Assert.True(atBob.TryTake(out var got, 2000));
            Assert.Equal("alice:a-hello", got);

            // A member gone from the next list is announced; our own leave (an empty list) is not the others leaving.
            bob.ApplyCloudMembers("room-c", "u2", all[..2], 2);
            Assert.True(leftAtBob.TryTake(out var leaver, 1000));
            Assert.Equal("carol", leaver);
            bob.ApplyCloudMembers("room-c", "u2", Array.Empty<RabbitHoleV2Client.MemberInfo>(), 3);
            Assert.Empty(bob.GetConnections());
            Assert.Empty(leftAtBob);
        }
        finally
        {
            alice.Shutdown();
            bob.Shutdown();
        }
    }
}
