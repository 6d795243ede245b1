/*
 * Starts an in-process LobbyServer and real RabbitHoleClient instances on loopback, then checks
 * joining, audio exchange, leaving, a lobby-side drop and datagrams from an unknown sender. Member
 * wires each client's callbacks into an event and thread-safe queues before starting Listen and
 * JoinRoom, so no callback runs before its handler is set. The tests then wait on those queues
 * with timeouts, and WaitFor polls any other condition.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using PribeZa;
using PribeZa.Mcp;
using PribeZa.Stubs;
using Xunit;

namespace PribeZa.Tests;

/// <summary>The session job: members meet in a room through the lobby stand-in on loopback.</summary>
public class SessionTests
{
    /// <summary>
    /// Owns one client; Dispose shuts it down, and the using declarations in each test do so in
    /// reverse order.
    /// </summary>
    private sealed class Member : IDisposable
    {
        public readonly RabbitHoleClient Client;
        public readonly ManualResetEventSlim Connected = new();
        public readonly BlockingCollection<(string From, string Text)> Received = new();
        public readonly BlockingCollection<string> Left = new();

        public Member(LobbyServer server, string room, string name)
        {
            Client = new RabbitHoleClient("127.0.0.1", server.Port, 0, "", forceIPv4: true);
            Client.OnConnected = () => Connected.Set();
            Client.OnReceivePlayerBinary = (c, bytes) => Received.Add((c.UserName, Encoding.UTF8.GetString(bytes.Span)));
            Client.OnReceivePlayerLeave = c => Left.Add(c.UserName);
            // The listen task is not awaited; it keeps running until Shutdown.
            _ = Client.Listen();
            Client.JoinRoom(room, name);
        }

        public void Dispose() => Client.Shutdown();
    }

    /// <summary>
    /// Polls every 5 ms for up to three seconds, then asserts once more so a timeout fails with the
    /// condition still false.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(3);
        while (!condition() && DateTime.UtcNow < until) Thread.Sleep(5);
        Assert.True(condition());
    }

    [Fact]
    public void TwoMembersMeetExchangeAudioAndALeaverIsDropped()
    {
        using var server = new LobbyServer();
        using var alice = new Member(server, "room1", "alice");
        using var bob = new Member(server, "room1", "bob");

        Assert.True(alice.Connected.Wait(3000));
        Assert.True(bob.Connected.Wait(3000));
        // Each client's list holds two connections, its own and the other member's.
        WaitFor(() => alice.Client.GetConnections().Length == 2 && bob.Client.GetConnections().Length == 2);
        Assert.Equal("alice", alice.Client.GetMyConnection().UserName);
        var bobSeenByAlice = alice.Client.GetConnectionByName("bob");
        Assert.False(bobSeenByAlice.IsMe);
        Assert.Equal("127.0.0.1", bobSeenByAlice.Address);

        // Audio to everyone one way, and to one member the other way.
        alice.Client.EnqueueSendBinary(ConnectionInfo.ALL, Encoding.UTF8.GetBytes("a-from-alice"));
        // One send goes to ALL and the other to a single connection looked up by name.
        bob.Client.EnqueueSendBinary(bob.Client.GetConnectionByName("alice"), Encoding.UTF8.GetBytes("a-from-bob"));
        Assert.True(bob.Received.TryTake(out var atBob, 2000));
        Assert.Equal(("alice", "a-from-alice"), atBob);
        Assert.True(alice.Received.TryTake(out var atAlice, 2000));
        Assert.Equal(("bob", "a-from-bob"), atAlice);
        Assert.Equal(0, bob.Client.RecvUnknownPeerDropCount);

        alice.Client.LeaveRoom();
        // The leave has 900 ms to be confirmed before bob's side is checked.
        Assert.True(alice.Client.WaitLeaveConfirmed(900));
        Assert.True(bob.Left.TryTake(out var leaver, 2000));
        Assert.Equal("alice", leaver);
        Assert.Null(bob.Client.GetConnectionByName("alice"));
        // After leaving, the leaver's own list is empty too.
        Assert.Empty(alice.Client.GetConnections());
    }

    [Fact]
    public void AMemberTheLobbyDropsIsToldAndNoLongerKeepsTheRoom()
    {
        // The client's log, as the program collects it: each "not in room" the lobby answers is one line.
        var log = new LogRingBuffer(10000);
        // Routes Trace output into the log buffer; it is removed in finally so other tests do not
        // write into it.
        var listener = new DebugTraceListener(log);
        Trace.Listeners.Add(listener);
        try
        {
            using var server = new LobbyServer();
            using var alice = new Member(server, "room3", "alice");
            Assert.True(alice.Connected.Wait(3000));
            var dropped = new ManualResetEventSlim();
            alice.Client.OnDisconnected = () => dropped.Set();
            // The lobby now drops a member between two keepalives; the next keepalive is answered "not in room".
            server.MemberTimeoutMs = 100;
            WaitFor(() => server.MembersOf("room3").Length == 0);
            Assert.True(dropped.Wait(2000));
            Assert.False(alice.Client.IsConnected);
            // Told once, it sends no more keepalives for the room, so no more answers come.
            Thread.Sleep(3 * RabbitHoleClient.KeepAliveMs);
            Assert.Single(log.Snapshot(int.MaxValue, null), e => e.Message.Contains("not in room room3"));
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }
    }

    [Fact]
    public void DatagramsFromStrangersAreDroppedAndCounted()
    {
        using var server = new LobbyServer();
        using var alice = new Member(server, "room2", "alice");
        Assert.True(alice.Connected.Wait(3000));
        // A socket on a loopback ephemeral port that never joined the room.
        using var stranger = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        // The first byte marks the player channel, so the datagram looks like audio from an
        // unknown peer.
        stranger.Send(new byte[] { RabbitHoleClient.ChannelPlayer, (byte)'a' }, 2,
            new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, alice.Client.BoundLocalPort));
        WaitFor(() => alice.Client.RecvUnknownPeerDropCount == 1);
        // The dropped datagram never reaches the receive queue.
        Assert.Equal(0, alice.Received.Count);
    }
}
