using System.Net;
using System.Net.Sockets;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

public class SongTransferTests
{
    /// <summary>Test key protection: the key bytes as they are (DPAPI is Windows only).</summary>
    private sealed class PlainKeyProtector : ISharedAudioKeyProtector
    {
        public byte[] Protect(byte[] plain) => (byte[])plain.Clone();
        public byte[] Unprotect(byte[] protectedBytes) => (byte[])protectedBytes.Clone();
    }

    /// <summary>One endpoint's UDP socket on loopback; the peer's address rides in Peer.Owner.</summary>
    private sealed class UdpLink : ISongTransferLink, IDisposable
    {
        public readonly UdpClient Udp = new(new IPEndPoint(IPAddress.Loopback, 0));
        public IPEndPoint Local => (IPEndPoint)Udp.Client.LocalEndPoint!;

        public SongTransferSendResult TrySend(SongTransferPeer peer, ReadOnlySpan<byte> datagram)
        {
            if (peer.Owner is not IPEndPoint to) return SongTransferSendResult.NoTarget;
            try { Udp.Send(datagram, to); return SongTransferSendResult.Sent; }
            catch (SocketException) { return SongTransferSendResult.Failed; }
        }

        public void Listen(SongTransferEndpoint endpoint, SongTransferPeer from, CancellationToken ct) =>
            new Thread(() =>
            {
                var any = new IPEndPoint(IPAddress.Any, 0);
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        byte[] d = Udp.Receive(ref any);
                        endpoint.OnDatagram(from, d, SongTransferClock.NowUs);
                    }
                    catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                }
            }) { IsBackground = true }.Start();

        public void Dispose() => Udp.Dispose();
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

    [Fact]
    public void SongSentOverLoopbackLandsWholeInTheSharedAudioStore()
    {
        string root = Path.Combine(Path.GetTempPath(), "songs-transfer-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        using var cts = new CancellationTokenSource();
        using var linkA = new UdpLink();
        using var linkB = new UdpLink();
        try
        {
            string song = Path.Combine(root, "song.wav");
            byte[] bytes = WavBytes(300_000, 7);
            File.WriteAllBytes(song, bytes);
            var offer = SongTransferOffer.FromFile(SongTransferSlot.Current, song)!;
            Assert.NotNull(offer);

            var storeA = NewStore(Path.Combine(root, "a"));
            var storeB = NewStore(Path.Combine(root, "b"));
            storeB.Initialize();
            storeB.EnterRoom("room-1");
            var opt = new SongTransferOptions { AckDelayMs = 2 };
            var a = new SongTransferEndpoint(linkA, new SongTransferStoreAdapter(storeA), opt, new FixedSongTransferRate(40_000_000));
            var b = new SongTransferEndpoint(linkB, new SongTransferStoreAdapter(storeB), opt, new FixedSongTransferRate(40_000_000));
            var bAsSeenByA = new SongTransferPeer("B", linkB.Local) { SupportsTransfer = true };
            var aAsSeenByB = new SongTransferPeer("A", linkA.Local) { SupportsTransfer = true };
            linkA.Listen(a, bAsSeenByA, cts.Token);
            linkB.Listen(b, aAsSeenByB, cts.Token);

            long now = SongTransferClock.NowUs;
            a.Sender.SetEnabled(true, now);
            a.Sender.SetOffers([offer], now);
            a.Sender.SetOfferRecipients([bAsSeenByA]);
            b.Receiver.NoteEnteredRoom("room-1", now);
            var e = offer.Entry;
            var info = new SongTransferPartInfo(e.AudioId, e.SoundId, e.Ext, e.ByteSize, e.SoundBytes, 0, e.Slot);
            var want = b.Receiver.Want(aAsSeenByB, in info, now);

            // Each endpoint runs on its transfer threads, as the program runs it.
            using (var runA = new SongTransferRuntime(a, () => SongTransferClock.NowUs, 30000, 2000))
            using (var runB = new SongTransferRuntime(b, () => SongTransferClock.NowUs, 30000, 2000))
            {
                runA.Start();
                runB.Start();
                var until = DateTime.UtcNow.AddSeconds(10);
                while (!want.IsFinished && DateTime.UtcNow < until) Thread.Sleep(5);
            }

            Assert.Equal(SongTransferReceiveState.Completed, want.State);
            string id = SharedAudioIds.ToHex(e.AudioId.ToArray());
            Assert.True(storeB.IsUsable(id));
            Assert.True(storeB.TryFindUsable(e.SoundId.ToString(), out var found));
            Assert.Equal(id, found!.AudioIdHex);
            // Stored encrypted, read back the same.
            Assert.NotEqual(bytes, File.ReadAllBytes(Path.Combine(root, "b", id + SharedAudioStore.DataExtension))[SharedAudioHeader.Size..]);
            using var plain = storeB.OpenPlain(id);
            var back = new MemoryStream();
            plain.CopyTo(back);
            Assert.Equal(bytes, back.ToArray());
        }
        finally
        {
            cts.Cancel();
            linkA.Dispose();
            linkB.Dispose();
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
