using System.Collections.Concurrent;
using System.Text;
using PribeZa;
using PribeZa.Stubs;
using Xunit;

namespace PribeZa.Tests;

// The lobby job as LSSS_Login runs it: list rooms, create one, join it, meet, leave, through
// CloudApiClient and CloudRoomSession against the cloud API stand-in (HTTP + lobby WebSocket) on loopback.
[Collection("AppSetting")]
public class LobbyJobTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "pribeza-lobby-" + Guid.NewGuid().ToString("N"));
    private readonly CloudApiStandIn server = new();

    public LobbyJobTests()
    {
        Directory.CreateDirectory(dir);
        AppSetting.SetSettingDirOverride(dir);
        var cloud = AppSetting.Instance.cloudSetting;
        cloud.apiBaseUrl = server.BaseUrl;
        cloud.wssUrl = server.WsUrl;
        cloud.udpReflectorHost = "127.0.0.1";
    }

    public void Dispose()
    {
        server.Dispose();
        try { Directory.Delete(dir, recursive: true); } catch { }
    }

    private sealed class Player : IDisposable
    {
        public readonly CloudApiClient Api;
        public readonly RabbitHoleClient Client = new("", 0, 0, "", forceIPv4: true);
        public readonly CloudRoomSession Room;

        public Player(string baseUrl)
        {
            Api = new CloudApiClient(baseUrl, new CloudAuthStore()) { RateLimitDelay = (_, _) => Task.CompletedTask };
            _ = Client.Listen();
            Room = new CloudRoomSession(Api, () => Client);
        }

        public string[] Seen() => Client.GetConnections().Select(c => c.UserId).OrderBy(u => u).ToArray();

        public void Dispose()
        {
            Room.Dispose();
            Client.Shutdown();
        }
    }

    private static void WaitFor(Func<bool> condition, int seconds = 3)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until) Thread.Sleep(5);
        Assert.True(condition());
    }

    [Fact]
    public async Task CreatedRoomIsListedJoinedMembersMeetAndALeaverIsGone()
    {
        using var alice = new Player(server.BaseUrl);
        using var bob = new Player(server.BaseUrl);
        await alice.Api.EnsureAuthenticatedAsync();
        await bob.Api.EnsureAuthenticatedAsync();
        string aliceId = alice.Api.Store.UserId, bobId = bob.Api.Store.UserId;

        var created = await alice.Room.CreateAndEnterAsync("jam", null, isPrivate: false);
        WaitFor(() => alice.Seen().SequenceEqual(new[] { aliceId }));
        Assert.True(alice.Room.IsOwner);

        var listed = Assert.Single(await bob.Api.ListRoomsAsync());
        Assert.Equal((created.RoomId, "jam", 1, false), (listed.RoomId, listed.Name, listed.MemberCount, listed.IsMine));

        bool bobLeft = false;
        bob.Room.OnLeft = (code, _) => bobLeft = code == "leave";
        await bob.Room.JoinAndEnterAsync(listed.RoomId, null);
        var both = new[] { aliceId, bobId }.OrderBy(u => u).ToArray();
        WaitFor(() => alice.Seen().SequenceEqual(both) && bob.Seen().SequenceEqual(both));
        Assert.False(bob.Room.IsOwner);
        Assert.Equal(bob.Client.BoundLocalPort, alice.Client.GetConnections().Single(c => c.UserId == bobId).Port);

        await bob.Room.LeaveAsync();
        Assert.True(bobLeft);
        Assert.Empty(bob.Client.GetConnections());
        WaitFor(() => alice.Seen().SequenceEqual(new[] { aliceId }));

        await alice.Room.LeaveAsync();
        WaitFor(() => bob.Api.ListRoomsAsync().Result.Length == 0);
    }

    [Fact]
    public async Task ForcedRelayIsAllocatedByTheCloudLobbyAndCarriesAudioBothWays()
    {
        AppSetting.Instance.debugSetting.forceRelay = true;
        using var alice = new Player(server.BaseUrl);
        using var bob = new Player(server.BaseUrl);
        var received = new BlockingCollection<(string At, string Text)>();
        alice.Client.OnReceivePlayerBinary = (_, bytes) => received.Add(("alice", Encoding.UTF8.GetString(bytes.Span)));
        bob.Client.OnReceivePlayerBinary = (_, bytes) => received.Add(("bob", Encoding.UTF8.GetString(bytes.Span)));
        await alice.Api.EnsureAuthenticatedAsync();
        await bob.Api.EnsureAuthenticatedAsync();
        var created = await alice.Room.CreateAndEnterAsync("relay", null, isPrivate: false);
        await bob.Room.JoinAndEnterAsync(created.RoomId, null);

        ConnectionInfo Peer(Player p) => p.Client.GetConnections().FirstOrDefault(c => !c.IsMe);
        WaitFor(() => Peer(alice)?.IsRelayed == true && Peer(bob)?.IsRelayed == true, 6);
        // Whichever side asks first is relayed as forced; the other may take the pair's relay as the peer's.
        Assert.Contains(RelayPolicy.ReasonForced, new[] { Peer(alice).RelayReason, Peer(bob).RelayReason });

        // The direct path is cut both ways; only the cloud lobby's relay carries the audio now.
        alice.Client.SetTestBlackhole(5000, "", dropTx: true, dropRecv: true, directOnly: true);
        bob.Client.SetTestBlackhole(5000, "", dropTx: true, dropRecv: true, directOnly: true);
        alice.Client.EnqueueSendBinary(Peer(alice), Encoding.UTF8.GetBytes("a-from-alice"));
        bob.Client.EnqueueSendBinary(Peer(bob), Encoding.UTF8.GetBytes("a-from-bob"));
        var got = new[] { received.Take(new CancellationTokenSource(2000).Token), received.Take(new CancellationTokenSource(2000).Token) };
        Assert.Contains(("bob", "a-from-alice"), got);
        Assert.Contains(("alice", "a-from-bob"), got);
    }
}
