/*
 * Checks the network rules the session depends on by calling them with explicit ticks and values,
 * never sockets or clocks. LAN path validation pairs two validators on a shared random 32-byte key
 * and passes signed probe and reply strings between them. LinkOutageMonitor is ticked with
 * synthetic receive times, and a dictionary-backed witness source answers its questions about what
 * other peers hear. The remaining tests feed hand-picked numbers into the route, IPv4 target,
 * member quality, capacity and relay policies and check the decisions, counters and message
 * strings that come back.
 */
using System.Security.Cryptography;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

/// <summary>The rules the session rests on: LAN path validation, link outage, route and link quality.</summary>
public class NetTests
{
    /// <summary>
    /// Mirror images: a is index 1 talking to 2, and b is index 2 talking to 1, on the same key.
    /// </summary>
    private static (LanPathValidation a, LanPathValidation b) PairedValidators(string key)
    {
        var a = new LanPathValidation();
        var b = new LanPathValidation();
        // Configure returns true when it changes the setup; the first call always does here.
        Assert.True(a.Configure(key, 1, 2, "lan", true));
        Assert.True(b.Configure(key, 2, 1, "lan", true));
        return (a, b);
    }

    [Fact]
    public void LanPathIsVerifiedByASignedProbeAndReplyAndLapsesAfterTheLease()
    {
        // A fresh random 32-byte key, Base64-encoded, which is the length validation requires.
        string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var (a, b) = PairedValidators(key);
        long now = 100_000;

        string probe = a.CreateProbe(now);
        Assert.NotNull(probe);
        // b answers a's probe with a reply string; a probe with a matching source is accepted.
        Assert.True(b.Receive(probe, sourceMatches: true, now, out string reply, out _));
        Assert.NotNull(reply);
        Assert.True(a.Receive(reply, sourceMatches: true, now + 5, out _, out bool newlyVerified));
        // The first valid reply reports the path as newly verified.
        Assert.True(newlyVerified);
        Assert.Equal("verified", a.Status(now + 5));

        // The reply is spent: replaying it does not renew the lease.
        Assert.False(a.Receive(reply, true, now + 6, out _, out _));
        // The lease runs from verification at now + 5, so exactly LeaseMs later it is no longer
        // verified…
        Assert.False(a.IsVerified(now + 5 + LanPathValidation.LeaseMs));
        // …and Expire returns true for that lapse.
        Assert.True(a.Expire(now + 5 + LanPathValidation.LeaseMs));
        Assert.Equal("expired", a.Status(now + 5 + LanPathValidation.LeaseMs));
    }

    [Fact]
    public void LanPathRejectsWrongSourceForeignKeyReflectionAndTampering()
    {
        string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var (a, b) = PairedValidators(key);
        long now = 50_000;
        string probe = a.CreateProbe(now);

        // A probe whose source does not match is refused outright.
        Assert.False(b.Receive(probe, sourceMatches: false, now, out _, out _));
        // Our own probe reflected back is not addressed to us.
        Assert.False(a.Receive(probe, true, now, out _, out _));
        // One changed hex digit of the nonce breaks the MAC.
        var parts = probe.Split(',');
        // Field 4 of the comma-separated probe is the nonce, and its first hex digit is swapped
        // between A and B.
        parts[4] = (parts[4][0] == 'A' ? 'B' : 'A') + parts[4][1..];
        Assert.False(b.Receive(string.Join(',', parts), true, now, out _, out _));

        var stranger = new LanPathValidation();
        stranger.Configure(Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), 2, 1, "lan", true);
        // A validator on another random key refuses a's probe.
        Assert.False(stranger.Receive(probe, true, now, out _, out _));

        // A key that is not 32 bytes, or the same index on both sides, leaves validation off.
        var off = new LanPathValidation();
        // A 16-byte key leaves validation unavailable, so no probe can be made.
        off.Configure(Convert.ToBase64String(new byte[16]), 1, 2, "lan", true);
        Assert.Equal("unavailable", off.Status(now));
        Assert.Null(off.CreateProbe(now));
        // Configure reports the change, but index 3 on both sides still produces no probe.
        Assert.True(off.Configure(key, 3, 3, "lan", true));
        Assert.Null(off.CreateProbe(now));
        // Configuring the same values again changes nothing.
        Assert.False(off.Configure(key, 3, 3, "lan", true));
    }

    [Fact]
    public void LanBadgeNeedsSamePublicAddressAndRecentLanReceive()
    {
        // The all-zero address and the empty string never count as a shared public address.
        Assert.False(LanConnectionPolicy.SamePublicAddress("0.0.0.0", "0.0.0.0"));
        Assert.False(LanConnectionPolicy.SamePublicAddress("", ""));
        Assert.True(LanConnectionPolicy.SamePublicAddress("203.0.113.5", "203.0.113.5"));

        // A LAN receive 1000 ms ago, well after the join grace, earns Connected.
        Assert.Equal(LanConnectionState.Connected,
            LanConnectionPolicy.Evaluate(false, true, true, false, 60_000, 1_000, null, null));
        // LAN chosen but nothing over it lately, nothing elsewhere either, after the join grace.
        Assert.Equal(LanConnectionState.Unconfirmed,
            LanConnectionPolicy.Evaluate(false, true, true, false, 60_000, 20_000, null, null));
        // Within the join grace, or heard over v4, it is not called unconfirmed.
        Assert.Equal(LanConnectionState.None,
            LanConnectionPolicy.Evaluate(false, true, true, false, 5_000, null, null, null));
        // Heard over v4 2000 ms ago, with LAN chosen but not heard.
        Assert.Equal(LanConnectionState.None,
            LanConnectionPolicy.Evaluate(false, true, false, false, 60_000, null, 2_000, null));
        // Another public address is never LAN.
        Assert.Equal(LanConnectionState.None,
            LanConnectionPolicy.Evaluate(false, false, true, false, 60_000, 1_000, null, null));
    }

    /// <summary>
    /// Stub witness source. Reports are keyed by (reporter, target) and hold the silence length
    /// with the tick the report arrived.
    /// </summary>
    private sealed class Witnesses : ILinkWitnessSource
    {
        public readonly Dictionary<(string, string), (int SilentMs, long At)> Reports = new();

        public bool TryGetWitness(string reporter, string target, out int silentMs, out long receivedAtTick)
        {
            if (Reports.TryGetValue((reporter, target), out var r)) { silentMs = r.SilentMs; receivedAtTick = r.At; return true; }
            // Unknown pairs answer false with -1 and 0.
            silentMs = -1;
            receivedAtTick = 0;
            return false;
        }
    }

    [Fact]
    public void EveryoneFallingSilentTogetherIsOurOwnOutage()
    {
        var monitor = new LinkOutageMonitor();
        long t0 = 1_000_000;
        // A and B are both active peers; only their last-receive ticks vary.
        LinkOutageMonitor.PeerInput[] Inputs(long lastA, long lastB) =>
            [new("A", lastA, true, false), new("B", lastB, true, false)];

        // Ticks every 500 ms for 3 s; A's receives stop at t0 and B's at t0 + 200.
        for (long now = t0; now <= t0 + 3000; now += 500)
            monitor.Tick(Inputs(Math.Min(now, t0), Math.Min(now, t0 + 200)), now, 0, 0, null);

        Assert.True(monitor.Snapshot.SelfActive);
        // The self outage is dated from t0 + 200, when the last peer fell silent.
        Assert.Equal(t0 + 200, monitor.Snapshot.SelfSinceTick);
        // Every silent peer is attributed to the self outage, not to its own line.
        Assert.All(monitor.Snapshot.Peers, p => Assert.True(p.PartOfSelf));

        // Both are heard again: one self episode, none for the peers.
        monitor.Tick(Inputs(t0 + 3400, t0 + 3400), t0 + 3500, 0, 0, null);
        // Hearing both again ends the outage and records exactly one episode.
        Assert.False(monitor.Snapshot.SelfActive);
        var episode = Assert.Single(monitor.Snapshot.Episodes);
        Assert.Equal(LinkOutageVerdict.Self, episode.Verdict);
    }

    [Fact]
    public void APeerOthersStillHearIsAPathOutageAndOneOthersLostIsTheirLine()
    {
        var witnesses = new Witnesses();
        var monitor = new LinkOutageMonitor();
        long t0 = 2_000_000;
        // A goes silent at t0; B and C keep arriving.
        for (long now = t0; now <= t0 + 2000; now += 500)
        {
            witnesses.Reports[("B", "A")] = (0, now);      // B still hears A
            witnesses.Reports[("C", "A")] = (1500, now);   // C lost A too
            // Every tick lists A with its last receive at t0 while B and C move with now.
            monitor.Tick([new("A", t0, true, false), new("B", now, true, false), new("C", now, true, false)],
                now, 0, 0, witnesses);
        }
        Assert.True(monitor.Snapshot.TryGetPeer("A", out var view));
        // B still hears A, so A's outage is on the path between us and A.
        Assert.Equal(LinkOutageVerdict.PeerPath, view.Verdict);
        // Because B and C are still heard, it is not a self outage.
        Assert.False(monitor.Snapshot.SelfActive);

        // Without anyone still hearing A, the lost report puts it on A's line.
        Assert.Equal(LinkOutageVerdict.PeerLine, LinkOutagePolicy.DecidePeer(1, 0));
        // With no reports either way and our link alive after the silence, the fault is put on the
        // peer's side.
        Assert.Equal(LinkOutageVerdict.PeerSide, LinkOutagePolicy.DecidePeer(0, 0, selfAliveAfterSilence: true));
        // A witness on our own line cannot speak for a peer on another line.
        Assert.False(LinkOutagePolicy.CanWitness(witnessSharesMyLine: true, targetSharesMyLine: false));
        // A report older than 3 s says nothing.
        Assert.Equal(LinkWitnessSays.None, LinkOutagePolicy.JudgeWitness(2000, 10_000, 5_000, 13_001));
    }

    [Fact]
    public void RouteStaysOnALiveFamilyAndAvoidsASuspectOne()
    {
        // Family codes: 0 means nothing chosen, 4 is IPv4 and 6 is IPv6.
        const int none = 0, v4 = 4, v6 = 6;
        long now = 500_000;
        // Both alive: stay where we are.
        Assert.Equal(v4, PeerRoutePolicy.Decide(v4, now, now - 60_000, now - 100, now - 100, 1000, 3000, none, 0, 0));
        // Nothing chosen yet: v6 first.
        Assert.Equal(v6, PeerRoutePolicy.Decide(none, now, now - 60_000, now - 100, now - 100, 1000, 3000, none, 0, 0));
        // v6 suspect: v4 while the mark lasts.
        Assert.Equal(v4, PeerRoutePolicy.Decide(v6, now, now - 60_000, now - 100, now - 100, 1000, 3000, v6, now + 1, 0));
        // Nothing heard after the hold: send to every candidate.
        Assert.Equal(none, PeerRoutePolicy.Decide(v4, now, now - 60_000, now - 5000, 0, 1000, 3000, none, 0, 0));

        // Forward confirmation judges only a peer that reports what it receives.
        long window = ForwardConfirmPolicy.ThresholdMs(0);
        // A peer that reports reception and has confirmed nothing for a whole window is
        // unconfirmed.
        Assert.True(ForwardConfirmPolicy.IsUnconfirmed(now, now - window, 0, now - window, true, window));
        // A peer that does not report reception is never judged.
        Assert.False(ForwardConfirmPolicy.IsUnconfirmed(now, now - window, 0, now - window, false, window));
        // A confirmation 10 ms ago clears the flag.
        Assert.False(ForwardConfirmPolicy.IsUnconfirmed(now, now - window, now - 10, now - window, true, window));
        // The window grows when the argument is 1 instead of 0.
        Assert.True(ForwardConfirmPolicy.ThresholdMs(1) > window);
    }

    [Fact]
    public void V4PlanDoublesOntoTheWanAddressUntilLanIsHeard()
    {
        long now = 900_000;
        // LAN has not been heard yet (tick 0): send to Local and also to Public on every packet.
        var unproven = V4TargetPolicy.Decide(true, true, true, false, now, 0, now - 100, 0, 1000);
        Assert.Equal(new V4SendPlan(V4Target.Local, V4Target.Public, true), unproven);
        // Native sends go to Public while LAN is unproven.
        Assert.Equal(V4Target.Public, V4TargetPolicy.ForNative(in unproven, now));

        // LAN heard 100 ms ago: Local alone, with no doubling.
        var lanHeard = V4TargetPolicy.Decide(true, true, true, false, now, now - 100, now - 100, 0, 1000);
        Assert.Equal(V4Target.Local, lanHeard.Primary);
        Assert.False(lanHeard.SecondaryEveryPacket);

        // Without LAN, an observed address that is heard beats a silent public one.
        var observed = V4TargetPolicy.Decide(false, false, true, true, now, 0, now - 5000, now - 100, 1000);
        // With no LAN, the observed address heard 100 ms ago wins over a public one silent for
        // 5000 ms.
        Assert.Equal(V4Target.Observed, observed.Primary);
    }

    [Fact]
    public void MemberLinkStatusReportsLossAndLatenessAgainstTheThresholds()
    {
        var tolerance = MemberNetQualityPolicy.ToleranceFor(false, 1, 0.5, 2, 2);
        // 5 s, 1000 packets arrived, 20 skipped of which 5 came late (reordered).
        var lossy = MemberNetQualityPolicy.Compute(
            new MemberNetQualityPolicy.Counters(0, 0, 0, 0, 0, true),
            new MemberNetQualityPolicy.Counters(1000, 20, 5, 0, 0, true), 5);
        // Expected = 1000 arrived + 20 skipped − 5 late = 1015. The late packets were counted as
        // skipped and then arrived.
        Assert.Equal(1015, lossy.Expected);
        // 20 skipped − 5 late = 15 never arrived.
        Assert.Equal(15, lossy.NotArrived);
        Assert.Equal(5, lossy.Late);
        var clean = MemberNetQualityPolicy.Compute(
            new MemberNetQualityPolicy.Counters(0, 0, 0, 0, 0, true),
            new MemberNetQualityPolicy.Counters(1000, 0, 0, 0, 0, true), 5);

        // Clean in the tx direction and lossy in rx gives NotArrived, flagged for Rx only.
        var status = MemberNetStatusPolicy.Evaluate(in clean, in tolerance, in lossy, in tolerance, 20, 20);
        Assert.Equal(MemberNetStatusPolicy.Kind.NotArrived, status.Kind);
        Assert.False(status.Tx);
        Assert.True(status.Rx);

        // A stale sample counts as no measurement; both stale means waiting.
        lossy.LatestSampleAgeMs = MemberNetStatusPolicy.StaleMs + 1;
        // A copy of the clean counters with an aged-out sample.
        var stale = clean;
        stale.LatestSampleAgeMs = MemberNetStatusPolicy.StaleMs + 1;
        Assert.Equal(MemberNetStatusPolicy.Kind.Waiting,
            MemberNetStatusPolicy.Evaluate(in stale, in tolerance, in lossy, in tolerance, 20, 20).Kind);
        // Clean both ways but slow: lag.
        Assert.Equal(MemberNetStatusPolicy.Kind.Lag,
            MemberNetStatusPolicy.Evaluate(in clean, in tolerance, in clean, in tolerance, 130, 10).Kind);
    }

    [Fact]
    public void UpstreamEstimateGrowsWithPeersAndCapsTheRoom()
    {
        // The estimate for one peer at 48 kHz is the baseline: four peers cost exactly four times
        // as much, and the true flag costs more.
        double one = UpstreamWarningPolicy.Estimate(1, 48000, 1, false);
        Assert.Equal(one * 4, UpstreamWarningPolicy.Estimate(4, 48000, 1, false), 6);
        Assert.True(UpstreamWarningPolicy.Estimate(1, 48000, 1, true) > one);
        // The note stays empty at 8 members and names MaxAudioMembers at 50.
        Assert.Equal("", RoomCapacityText.EffectiveLimitNote(8));
        Assert.Contains(PeerCapacity.MaxAudioMembers.ToString(), RoomCapacityText.EffectiveLimitNote(50));
        // 100 is classified over capacity against MaxAudioMembers.
        Assert.Equal(PeerCapacity.UpstreamLevel.OverCapacity, PeerCapacity.Classify(100, PeerCapacity.MaxAudioMembers));
    }

    [Fact]
    public void RelayIsPredictedOnlyForTwoHardIPv4OnlyEnds()
    {
        var edm = PeerNatMapping.From("edm", 0, 0);
        var mape = PeerNatMapping.From("MapE", 0, 4096);
        var easy = PeerNatMapping.From("eim", 0, 0);
        // Two IPv4-only ends with hard mappings on both sides ("edm" and "MapE") are predicted
        // unreachable; an "eim" end is not.
        Assert.True(RelayPolicy.PredictUnreachable(true, false, edm, true, false, mape));
        Assert.False(RelayPolicy.PredictUnreachable(true, false, edm, true, false, easy));
        // A shared IPv6 path is taken as reachable; no shared family never is.
        Assert.False(RelayPolicy.PredictUnreachable(true, true, edm, true, true, edm));
        // Ends sharing no address family are always predicted unreachable.
        Assert.True(RelayPolicy.PredictUnreachable(false, true, easy, true, false, easy));
        // Unknown families on either side: no prediction.
        Assert.False(RelayPolicy.PredictUnreachable(false, false, edm, true, false, edm));
    }

    [Fact]
    public void RelayIsRequestedForSilenceOnlyWhileOurOwnLinkLives()
    {
        // MinConnectionAgeMs is the youngest a connection can be and still request a relay.
        long old = RelayPolicy.MinConnectionAgeMs;
        // One ms younger gets no request.
        Assert.Null(RelayPolicy.ShouldRequest(old - 1, null, true, 5, null, true, false));
        // At that age, with nothing received, the no-receive reason is given.
        Assert.Equal(RelayPolicy.ReasonNoReceive, RelayPolicy.ShouldRequest(old, null, true, 0, null, false, false));
        // This combination yields no request even at full age.
        Assert.Null(RelayPolicy.ShouldRequest(old, RelayPolicy.NoReceiveMs, false, 0, null, false, false));
        // Unconfirmed for UnconfirmedMs produces the unconfirmed reason, but only with the sixth
        // argument true.
        Assert.Equal(RelayPolicy.ReasonUnconfirmed,
            RelayPolicy.ShouldRequest(old, 100, true, 2, RelayPolicy.UnconfirmedMs, true, false));
        Assert.Null(RelayPolicy.ShouldRequest(old, 100, true, 2, RelayPolicy.UnconfirmedMs, false, false));
        // A MAP-E sweep goes first.
        Assert.Null(RelayPolicy.ShouldRequest(old, null, true, 0, null, false, sweepFirst: true));
        // Failed requests back off from 30 s, doubling, up to 10 min.
        Assert.Equal(30_000, RelayPolicy.RetryDelayMs(1));
        Assert.Equal(60_000, RelayPolicy.RetryDelayMs(2));
        // Forty failures return exactly MaxRetryMs: the doubling is capped, not overflowed.
        Assert.Equal(RelayPolicy.MaxRetryMs, RelayPolicy.RetryDelayMs(40));
    }

    [Fact]
    public void QuietCloudRoomIsNotLostToTheUdpLobbysSilence()
    {
        long quiet = RabbitHoleClient.ServerSilenceDisconnectMs + 2_000;
        // UDP lobby silence ends the session only when it exceeds the limit; exactly at the limit
        // it does not.
        Assert.True(RabbitHoleClient.LobbySilenceEndsSession(cloudRoom: false, quiet));
        Assert.False(RabbitHoleClient.LobbySilenceEndsSession(cloudRoom: false, RabbitHoleClient.ServerSilenceDisconnectMs));
        // A cloud room is never ended by UDP lobby silence.
        Assert.False(RabbitHoleClient.LobbySilenceEndsSession(cloudRoom: true, quiet));
    }

    [Fact]
    public void OwnLinkInACloudRoomIsJudgedByTheCloudLobbysPingPong()
    {
        long quiet = 12_000; // no word from the UDP lobby, no member change
        // In a cloud room the link lives while the cloud ping wait is below ReflectorAliveMs,
        // however long the UDP lobby is quiet.
        Assert.True(RabbitHoleClient.OwnLinkAlive(false, cloudRoom: true, quiet, cloudPingWaitMs: 0));
        Assert.True(RabbitHoleClient.OwnLinkAlive(false, cloudRoom: true, quiet, RelayPolicy.ReflectorAliveMs - 1));
        // It dies once the wait reaches ReflectorAliveMs.
        Assert.False(RabbitHoleClient.OwnLinkAlive(false, cloudRoom: true, 0, RelayPolicy.ReflectorAliveMs));
        // The first argument set to true marks the link dead whatever the other arguments say.
        Assert.False(RabbitHoleClient.OwnLinkAlive(true, cloudRoom: true, 0, 0));
        // A UDP lobby room goes by the UDP lobby.
        Assert.False(RabbitHoleClient.OwnLinkAlive(false, cloudRoom: false, quiet, 0));
        // A UDP lobby room goes by its own silence: 1000 ms passes whatever the cloud ping wait
        // is.
        Assert.True(RabbitHoleClient.OwnLinkAlive(false, cloudRoom: false, 1_000, long.MaxValue));
    }

    [Fact]
    public void RelayGoesBackToDirectOnlyOnAFullWindowOfAnsweredProbes()
    {
        var window = new RelayProbeWindow();
        // UpgradeWindow probes are sent, probe i at tick 1000 + i.
        for (int i = 0; i < RelayPolicy.UpgradeWindow; i++) window.Sent(i, 1000 + i);
        // The first UpgradeMinAnswered probes are answered, each 40 ms after it was sent.
        for (int i = 0; i < RelayPolicy.UpgradeMinAnswered; i++) Assert.True(window.Answered(i, 1000 + i, 1040 + i));
        // A second answer to probe 0 is refused.
        Assert.False(window.Answered(0, 1000, 1100));
        // MatureMs + 20 after the first send, every probe has matured.
        var (matured, answered) = window.Tally(1000 + RelayProbeWindow.MatureMs + 20);
        Assert.Equal((RelayPolicy.UpgradeWindow, RelayPolicy.UpgradeMinAnswered), (matured, answered));
        // Every answer took 40 ms, so the median is 40.
        Assert.Equal(40, window.MedianRttMs());

        long relayAge = RelayPolicy.UpgradeMinRelayMs;
        // With the minimum relay age, 42 against 38 allows the upgrade, while 50 against 38 does
        // not.
        Assert.True(RelayPolicy.CanUpgrade(relayAge, answered, matured, 42, 38, 0, 0));
        Assert.False(RelayPolicy.CanUpgrade(relayAge, answered, matured, 50, 38, 0, 0));
        // A relay 1 ms too young, one answer short, or MaxUpgradeFailures with a long.MaxValue
        // tick each blocks the upgrade.
        Assert.False(RelayPolicy.CanUpgrade(relayAge - 1, answered, matured, 30, 38, 0, 0));
        Assert.False(RelayPolicy.CanUpgrade(relayAge, answered - 1, matured, 30, 38, 0, 0));
        Assert.False(RelayPolicy.CanUpgrade(relayAge, answered, matured, 30, 38, RelayPolicy.MaxUpgradeFailures, long.MaxValue));
    }

    [Fact]
    public void RelayBindAndProbeMessagesRoundTrip()
    {
        // A bind message is "RB", the relay id and the token, joined by commas.
        Assert.Equal("RB,r1,tok", RelayPolicy.BuildBind("r1", "tok"));
        Assert.True(RelayPolicy.TryParseBindAck("RBA,r1", out var id));
        Assert.Equal("r1", id);
        // A bind ack must have exactly two fields, so an extra field is refused.
        Assert.False(RelayPolicy.TryParseBindAck("RBA,r1,x", out _));
        // A built probe yields an answer, and the answer parses back to the same path, sequence
        // and send tick.
        Assert.True(RelayPolicy.TryBuildProbeAnswer(RelayPolicy.BuildProbe(RelayPolicy.PathV4, 7, 123), out var answer));
        Assert.True(RelayPolicy.TryParseProbeAnswer(answer, out int path, out int seq, out long sent));
        Assert.Equal((RelayPolicy.PathV4, 7, 123L), (path, seq, sent));
        // A plain "P,…" string is not accepted as a probe to answer.
        Assert.False(RelayPolicy.TryBuildProbeAnswer("P,1,5,7,123", out _));
    }
}
