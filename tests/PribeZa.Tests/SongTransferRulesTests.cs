/*
 * Tests the song transfer rate controller and the transfer request queue. The rate tests give a
 * fake audio source hand-set transmit and reception figures, call Sample, and then read lane rates
 * and guard counts. The queue tests join endpoints through an in-memory link, where each peer's
 * Owner holds the route its datagrams take. They drive every endpoint in rounds of Tick, PumpPacer
 * and ServiceWriter until the requests finish or ten seconds pass, then check the receive states
 * and the receivers' stores.
 */
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

public class SongTransferRateRulesTests
{
    /// <summary>
    /// Hands back whatever the test put in its public fields. ReadPeerVoice reports no peer voices
    /// but still passes NowMs out as the clock. ReadLocalReception yields Rx and returns HasRx, so
    /// reception figures count only when HasRx is set.
    /// </summary>
    private sealed class FakeSource : ISongTransferAudioSource
    {
        public SongTransferTxSample Tx;
        public SongTransferReception Rx;
        public bool HasRx;
        public long NowMs;
        public bool ReceiveTimeAtSocket => true;
        public void ReadTx(out SongTransferTxSample tx) => tx = Tx;
        public int ReadPeerVoice(Span<SongTransferPeerVoice> dst, out long nowMs) { nowMs = NowMs; return 0; }
        public bool ReadLocalReception(out SongTransferReception rx) { rx = Rx; return HasRx; }
    }

    private static readonly SongTransferPeer Peer = new("peer");

    [Fact]
    public void FixedModeSendsTheFixedRateAndAdaptiveLanesStartAtTheStartRate()
    {
        // Built with two lanes and a fixed rate of 1,000,000 bps; in Fixed mode the test expects
        // lane 0 to read exactly that rate.
        var c = new SongTransferRateController(null, lanes: 2, fixedBps: 1_000_000) { Mode = SongTransferRateMode.Fixed };
        Assert.Equal(1_000_000, c.GetRateBps(0, 1));

        c.Mode = SongTransferRateMode.Adaptive;
        // Only lane 0 is started, so once Adaptive is set lane 0 reads StartBps and the unstarted
        // lane 1 reads FloorBps.
        c.OnStart(0, Peer, SongTransferSlot.Current, 10);
        Assert.Equal(SongTransferRateController.StartBps, c.GetRateBps(0, 10));
        Assert.Equal(SongTransferRateController.FloorBps, c.GetRateBps(1, 10));
    }

    [Fact]
    public void BackedUpSendQueueHoldsEveryLaneForTheQueueHold()
    {
        // A send queue depth of 100 in a window with serial 1 is the backed-up queue the
        // controller should react to.
        var src = new FakeSource { Tx = { SendQueueDepth = 100, WindowSerial = 1 } };
        var c = new SongTransferRateController(src) { Mode = SongTransferRateMode.Adaptive };
        c.OnStart(0, Peer, SongTransferSlot.Current, 1_000);
        // The sample at 1,000 µs sees the deep queue: the rate is 0 at 1,001 µs and one SendQueue
        // guard fire is counted.
        c.Sample(1_000, receiving: false);

        Assert.Equal(0, c.GetRateBps(0, 1_001));
        Assert.Equal(1, c.GuardCount(SongTransferGuard.SendQueue));
        // The hold runs from the 1,000 µs sample, so a read at 1,000 + QueueHoldUs + 1 is just
        // past it and must be above 0 again.
        Assert.True(c.GetRateBps(0, 1_000 + SongTransferRateController.QueueHoldUs + 1) > 0);
    }

    [Fact]
    public void AudioThreadGapWellOverItsNormalLevelHalvesTheRate()
    {
        var src = new FakeSource();
        var c = new SongTransferRateController(src) { Mode = SongTransferRateMode.Adaptive };
        // Ten idle windows 100 ms apart, each with a new serial, starting at 1 s on the
        // microsecond clock.
        long now = 1_000_000;
        // Idle windows teach the normal level: 1 ms wake gaps at a 1 ms audio period.
        for (ulong w = 1; w <= 10; w++, now += 100_000)
        {
            src.Tx = new SongTransferTxSample { WindowSerial = w, RecentMaxWakeGapUs = 1_000, RecentMaxSendUs = 100, NominalPeriodUs = 1_000 };
            c.Sample(now, receiving: false);
        }
        // The lane starts only after the normal level is learned, so `before` is the rate taken
        // ahead of any gap.
        c.OnStart(0, Peer, SongTransferSlot.Current, now);
        long before = c.GetRateBps(0, now);
        // A 50,000 µs wake gap is fifty times the learned 1,000 µs. The test expects one TxGap
        // fire, counted as severe, and a lower rate after it.
        src.Tx = new SongTransferTxSample { WindowSerial = 11, RecentMaxWakeGapUs = 50_000, RecentMaxSendUs = 100, NominalPeriodUs = 1_000 };
        c.Sample(now + 1, receiving: false);

        Assert.Equal(1, c.GuardCount(SongTransferGuard.TxGap));
        Assert.Equal(1, c.TxGuardStatus.SevereFires);
        Assert.True(c.GetRateBps(0, now + 2) < before);
    }

    [Fact]
    public void LossRisingWhileReceivingIsReceiverAudioTrouble()
    {
        var src = new FakeSource { HasRx = true };
        var c = new SongTransferRateController(src) { Mode = SongTransferRateMode.Adaptive };
        // Step moves the millisecond clock on by 200 ms and adds to the cumulative received and
        // lost counts. It passes ms * 1000 to Sample because Sample takes microseconds.
        long ms = 10_000, rx = 0, lost = 0;
        void Step(bool receiving, long addRx, long addLost)
        {
            ms += 200; rx += addRx; lost += addLost;
            src.NowMs = ms;
            src.Rx = new SongTransferReception { SampleMs = ms, RxPackets = rx, Lost = lost };
            c.Sample(ms * 1000, receiving);
        }
        // Ten lossless steps of 100 packets while not receiving, then one receiving step that is
        // still lossless, give no receiver trouble.
        for (int i = 0; i < 10; i++) Step(false, 100, 0);
        Step(true, 100, 0);
        Assert.False(c.ReceiverAudioTrouble);
        // Each step now adds 80 received and 20 lost packets while receiving, a loss that was
        // absent before receiving began.
        for (int i = 0; i < 10; i++) Step(true, 80, 20);
        Assert.True(c.ReceiverAudioTrouble);
        // Loss that was there before receiving began is the baseline, not trouble.
        var steady = new SongTransferRateController(src) { Mode = SongTransferRateMode.Adaptive };
        // Step captures c, so reassigning it sends later Step calls to the fresh controller. The
        // clock and the cumulative counts carry on from where they stopped.
        c = steady;
        // The same 80/20 split runs before receiving begins, so the controller learns it as the
        // baseline.
        for (int i = 0; i < 10; i++) Step(false, 80, 20);
        for (int i = 0; i < 10; i++) Step(true, 80, 20);
        Assert.False(c.ReceiverAudioTrouble);
    }
}

public class SongTransferQueueRulesTests
{
    /// <summary>
    /// Keeps the store's key bytes as they are, by copying them both ways.
    /// </summary>
    private sealed class PlainKeyProtector : ISharedAudioKeyProtector
    {
        public byte[] Protect(byte[] plain) => (byte[])plain.Clone();
        public byte[] Unprotect(byte[] protectedBytes) => (byte[])protectedBytes.Clone();
    }

    /// <summary>Where a peer's datagrams go: its endpoint, and the peer it knows the sender as.</summary>
    private sealed class Route
    {
        public SongTransferEndpoint To = null!;
        public SongTransferPeer AsSeen = null!;
    }

    /// <summary>Delivers at once along the route in Peer.Owner.</summary>
    private sealed class MemoryLink : ISongTransferLink
    {
        /// <summary>
        /// Delivers at once: the target endpoint's OnDatagram runs inside TrySend with the sender
        /// as that endpoint knows it. A peer with no Route owner gets NoTarget.
        /// </summary>
        public SongTransferSendResult TrySend(SongTransferPeer peer, ReadOnlySpan<byte> datagram)
        {
            if (peer.Owner is not Route r) return SongTransferSendResult.NoTarget;
            r.To.OnDatagram(r.AsSeen, datagram, SongTransferClock.NowUs);
            return SongTransferSendResult.Sent;
        }
    }

    /// <summary>Two peers that know each other: x as y sees it, and y as x sees it.</summary>
    private static (SongTransferPeer XForY, SongTransferPeer YForX) Pair(string x, Member mx, string y, Member my)
    {
        // toX carries datagrams into x's endpoint. The peers are made first and AsSeen is filled
        // in afterwards, because each route needs the other peer object.
        var toX = new Route { To = mx.Endpoint };
        var toY = new Route { To = my.Endpoint };
        // xForY is the peer y holds for x. Sending to it goes through toX, and x sees the datagram
        // as coming from yForX.
        var xForY = new SongTransferPeer(x, toX) { SupportsTransfer = true };
        var yForX = new SongTransferPeer(y, toY) { SupportsTransfer = true };
        toX.AsSeen = yForX;
        toY.AsSeen = xForY;
        return (xForY, yForX);
    }

    private sealed class Member
    {
        public SongTransferEndpoint Endpoint = null!;
        public SharedAudioStore Store = null!;
    }

    private static Member NewMember(string dir, SongTransferOptions opt)
    {
        // Each member's store reports ample free space and is initialized and put in a room before
        // its endpoint is built. The endpoint sends at a fixed 100,000,000 bps.
        var store = new SharedAudioStore(new SharedAudioStoreOptions
        {
            Directory = dir, KeyProtector = new PlainKeyProtector(), FreeSpaceProbe = _ => long.MaxValue / 2,
        });
        store.Initialize();
        store.EnterRoom("room");
        return new Member
        {
            Store = store,
            Endpoint = new SongTransferEndpoint(new MemoryLink(), new SongTransferStoreAdapter(store), opt, new FixedSongTransferRate(100_000_000)),
        };
    }

    /// <summary>
    /// All members work on the same timestamp in each round, then the optional hook runs and the
    /// loop sleeps 1 ms. Run itself asserts nothing, so callers check their outcome after a
    /// timeout.
    /// </summary>
    private static void Run(IEnumerable<Member> members, Func<bool> done, Action? eachRound = null)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < until)
        {
            long now = SongTransferClock.NowUs;
            foreach (var m in members)
            {
                m.Endpoint.Tick(now);
                m.Endpoint.PumpPacer(now);
                m.Endpoint.ServiceWriter(now);
            }
            eachRound?.Invoke();
            Thread.Sleep(1);
        }
    }

    [Fact]
    public void SecondRequestWaitsInTheQueueUntilTheOnlyLaneFreesThenBothComplete()
    {
        string root = Path.Combine(Path.GetTempPath(), "songs-queue-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // With one lane, A can serve only one receiver at a time, so the second request has to
            // wait.
            var opt = new SongTransferOptions { MaxLanes = 1, AckDelayMs = 2 };
            string song = Path.Combine(root, "song.wav");
            // 400,000 seeded random bytes are written as 44.1 kHz, 16-bit stereo WAV data, making
            // a file large enough to keep the lane busy for a while.
            var data = new byte[400_000];
            new Random(3).NextBytes(data);
            using (var w = new NAudio.Wave.WaveFileWriter(song, new NAudio.Wave.WaveFormat(44100, 16, 2)))
                w.Write(data, 0, data.Length);
            var offer = SongTransferOffer.FromFile(SongTransferSlot.Current, song)!;

            var a = NewMember(Path.Combine(root, "a"), opt);
            var b = NewMember(Path.Combine(root, "b"), opt);
            var c = NewMember(Path.Combine(root, "c"), opt);
            // Pair returns first the peer for x as y sees it, so aForB is A as B's receiver knows
            // it.
            var (aForB, _) = Pair("A", a, "B", b);
            var (aForC, _) = Pair("A", a, "C", c);

            long now = SongTransferClock.NowUs;
            a.Endpoint.Sender.SetEnabled(true, now);
            a.Endpoint.Sender.SetOffers([offer], now);
            var e = offer.Entry;
            // The request describes the offered entry with a retention of 0.
            var info = new SongTransferPartInfo(e.AudioId, e.SoundId, e.Ext, e.ByteSize, e.SoundBytes, 0, e.Slot);
            var wantB = b.Endpoint.Receiver.Want(aForB, in info, now);
            var wantC = c.Endpoint.Receiver.Want(aForC, in info, now);
            bool sawQueued = false;
            // The hook checks every round and |= keeps the flag once set. It records whether C was
            // ever queued at position 1 while B was receiving.
            Run([a, b, c], () => wantB.IsFinished && wantC.IsFinished,
                () => sawQueued |= wantC.State == SongTransferReceiveState.Queued && wantC.QueuePos == 1
                    && wantB.State == SongTransferReceiveState.Receiving);

            Assert.True(sawQueued);
            Assert.Equal(SongTransferReceiveState.Completed, wantB.State);
            Assert.Equal(SongTransferReceiveState.Completed, wantC.State);
            // Both stores are looked up by the hex of the audio id.
            string id = SharedAudioIds.ToHex(e.AudioId.ToArray());
            Assert.True(b.Store.IsUsable(id));
            Assert.True(c.Store.IsUsable(id));
        }
        finally
        {
            // Only an IOException from cleanup is swallowed; any other exception still fails the
            // test.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void RequestForASongNotOfferedIsDeclined()
    {
        string root = Path.Combine(Path.GetTempPath(), "songs-decline-" + Guid.NewGuid().ToString("N"));
        try
        {
            var opt = new SongTransferOptions();
            var a = NewMember(Path.Combine(root, "a"), opt);
            var b = NewMember(Path.Combine(root, "b"), opt);
            var (aForB, _) = Pair("A", a, "B", b);
            long now = SongTransferClock.NowUs;
            a.Endpoint.Sender.SetEnabled(true, now);
            // A 32-byte id with only its first byte set, used for both the audio and the sound id.
            // A has set no offers, so the request ends Failed with NotOffered.
            var id = new byte[32];
            id[0] = 1;
            var info = new SongTransferPartInfo(SongId256.FromBytes(id), SongId256.FromBytes(id), ".wav", 1000, 900, 0, SongTransferSlot.Current);
            var want = b.Endpoint.Receiver.Want(aForB, in info, now);
            Run([a, b], () => want.IsFinished);

            Assert.Equal(SongTransferReceiveState.Failed, want.State);
            Assert.Equal(SongTransferReason.NotOffered, want.DeclineReason);
        }
        finally
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
