using PribeZa;
using PribeZa.Stubs;
using Xunit;

namespace PribeZa.Tests;

/// <summary>The song transfer job: two members meet through the lobby stand-in, alice offers a song through the
/// program's own SongTransferService and bob asks for it over his session client.</summary>
[Collection("AppSetting")]
public class SongTransferTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "songs-transfer-" + Guid.NewGuid().ToString("N"));

    public SongTransferTests() => Directory.CreateDirectory(root);

    public void Dispose()
    {
        AppSetting.SetSettingDirOverride(null);
        try { Directory.Delete(root, true); } catch (IOException) { }
    }

    /// <summary>Test key protection: the key bytes as they are (DPAPI is Windows only).</summary>
    private sealed class PlainKeyProtector : ISharedAudioKeyProtector
    {
        public byte[] Protect(byte[] plain) => (byte[])plain.Clone();
        public byte[] Unprotect(byte[] protectedBytes) => (byte[])protectedBytes.Clone();
    }

    private static SharedAudioStore NewStore(string dir) => new(new SharedAudioStoreOptions
    {
        Directory = dir,
        KeyProtector = new PlainKeyProtector(),
        FreeSpaceProbe = _ => long.MaxValue / 2,
    });

    private static byte[] WavBytes(int dataBytes, int seed)
    {
        var data = new byte[dataBytes];
        new Random(seed).NextBytes(data);
        using var ms = new MemoryStream();
        using (var w = new NAudio.Wave.WaveFileWriter(ms, new NAudio.Wave.WaveFormat(48000, 16, 2)))
            w.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    private static void WaitFor(Func<bool> condition, int seconds = 3)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until) Thread.Sleep(5);
        Assert.True(condition());
    }

    [Fact]
    public void SongOfferedToAMemberArrivesEqualInTheMembersStore()
    {
        using var server = new LobbyServer();
        AppSetting.SetSettingDirOverride(root);
        var net = AppSetting.Instance.networkSettingSetting;
        net.lobbyAddress = "127.0.0.1";
        net.port = server.Port;
        AppSetting.Instance.cloudSetting.apiBaseUrl = "http://127.0.0.1:9/";
        // The session's client is rebuilt on this lobby (a changed IPv4 setting rebuilds it): it is alice.
        var session = SessionManager.Instance;
        net.forceIPv4 = !session.Client.ForceIPv4Setting;
        session.EnsureClientMode();
        var alice = session.Client;
        var service = SongTransferService.EnsureStarted();

        // Bob's transfer endpoint is built as the service builds its own, over his client and his store.
        var bob = new RabbitHoleClient("127.0.0.1", server.Port, 0, "", net.forceIPv4);
        string roomKey = SharedAudioRoomKey.ForLegacyRoom("room-t");
        var storeB = NewStore(Path.Combine(root, "b"));
        storeB.Initialize();
        storeB.EnterRoom(roomKey);
        var endpointB = new SongTransferEndpoint(new SongTransferService.RabbitHoleLink(() => bob), new SongTransferStoreAdapter(storeB),
            null, new SongTransferRateController(new SongTransferService.RabbitHoleAudioSource(() => bob), SongTransferOptions.Default.MaxLanes, 1_000_000L));
        bob.SongTransfer = endpointB;
        using var runB = new SongTransferRuntime(endpointB, () => AudioPacket.NowUs, 30000, 2000);
        string song = Path.Combine(root, "song.wav");
        byte[] bytes = WavBytes(120_000, 7);
        File.WriteAllBytes(song, bytes);
        var before = UdpSocketTraffic.Read();
        try
        {
            _ = alice.Listen();
            _ = bob.Listen();
            alice.JoinRoom("room-t", "alice");
            bob.JoinRoom("room-t", "bob");
            WaitFor(() => alice.GetConnections().Length == 2 && bob.GetConnections().Length == 2);
            SongTransferService.OnRoomEntered();
            runB.Start();
            endpointB.Receiver.NoteEnteredRoom(roomKey, AudioPacket.NowUs);
            // As the room page does on alice's beacon: bob notes what her client can do.
            var aliceAtBob = bob.GetConnectionByName("alice");
            aliceAtBob.UpdatePeerCapabilities(SongTransferService.ProbeCapabilities);

            var (entry, peers) = service.DebugOffer(song, SongTransferSlot.Current, "bob");
            Assert.Equal(1, peers);
            var peer = aliceAtBob.TransferPeer;
            SongTransferOfferEntry offer = default;
            WaitFor(() => endpointB.Receiver.TryGetOffer(peer, SongTransferSlot.Current, out offer));
            Assert.Equal(entry.AudioId, offer.AudioId);
            var info = new SongTransferPartInfo(offer.AudioId, offer.SoundId, offer.Ext, offer.ByteSize, offer.SoundBytes, offer.Retention, SongTransferSlot.Current);
            var want = endpointB.Receiver.Want(peer, in info, AudioPacket.NowUs);
            WaitFor(() => want.IsFinished, 10);

            Assert.Equal(SongTransferReceiveState.Completed, want.State);
            string id = SharedAudioIds.ToHex(offer.AudioId.ToArray());
            Assert.True(storeB.IsUsable(id));
            using var plain = storeB.OpenPlain(id);
            var back = new MemoryStream();
            plain.CopyTo(back);
            Assert.Equal(bytes, back.ToArray());
            // The managed values are the sockets' sends: since the start, the transfer's and alice's lobby messages besides.
            var sent = alice.GetSongTransferCounters();
            Assert.True(sent.ManagedDatagramsSent > before.SentDatagrams + sent.DatagramsSentV4 + sent.DatagramsSentV6);
            Assert.True(sent.ManagedBytesSent > before.SentBytes + sent.BytesSentV4 + sent.BytesSentV6);
        }
        finally
        {
            service.DebugStopOffer();
            SongTransferService.OnRoomLeft();
            // As the app does when it closes: the transfer threads stop reading SessionManager.
            SongTransferService.ShutdownIfRunning("test end");
            alice.LeaveRoom();
            bob.Shutdown();
        }
    }
}
