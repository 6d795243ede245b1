/*
 * Covers the room's own logic with xUnit facts, each building its own objects with nothing shared
 * between tests. The sync-test analyzer reads WAV click trains written into a temporary folder.
 * SyncAlignment and AutoSyncReferenceLatch are driven by hand, frame by frame or with explicit
 * millisecond times. ReceiveGapWatch and the stall and quality windows are stepped in BeginTick,
 * observe, EndTick order, with a fake clock so time moves only when the test adds to it. The last
 * groups check correction tool-tip text and the leave and forced-out rules.
 */
using NAudio.Wave;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

/// <summary>The room's jobs and rules: the sync test's delay measurement, sync alignment, automatic
/// sync reference, and the receive-gap warning.</summary>
public class RoomTests
{
    // ---- the sync test measures delay ----

    private static void WriteClickTrain(string path, int sampleRate, int offsetFrames, int periodFrames, int pulses)
    {
        // Writes 16-bit mono PCM: offsetFrames of silence, then each pulse is 20 samples at 20000
        // followed by silence up to the next period, so pulse p starts at offsetFrames + p *
        // periodFrames.
        using var writer = new WaveFileWriter(path, new WaveFormat(sampleRate, 16, 1));
        // Sized so the last pulse's 20 samples fit as long as periodFrames is at least 20, e.g.
        // 4800 + 9600 * 10 = 100800 frames; with zero pulses the file holds only the leading
        // silence.
        var samples = new short[offsetFrames + periodFrames * pulses];
        for (int p = 0; p < pulses; p++)
            for (int i = 0; i < 20; i++)
                samples[offsetFrames + p * periodFrames + i] = 20000;
        // Two bytes per short sample, copied raw into the byte buffer the writer takes.
        var bytes = new byte[samples.Length * 2];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        writer.Write(bytes, 0, bytes.Length);
    }

    [Fact]
    public void SyncTestAnalyzerFindsTheDelayPutIntoAPeerTrack()
    {
        // A GUID in "N" form gives each run its own folder, and the finally block removes it even
        // when an assertion fails.
        string dir = Path.Combine(Path.GetTempPath(), "room-synctest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            const int rate = 48000;
            // 200 ms clicks; the peer's track arrives 37 ms (1776 frames) later.
            WriteClickTrain(Path.Combine(dir, "track_local.wav"), rate, 4800, 9600, 10);
            // At 48 kHz one millisecond is 48 frames, so the extra 1776 frames are exactly 37 ms;
            // the 9600-frame period is 200 ms.
            WriteClickTrain(Path.Combine(dir, "track_peer.wav"), rate, 4800 + 1776, 9600, 10);

            // The 200 matches the 200 ms click period; the silent-recording test below calls
            // Analyze without it.
            var report = SyncTestAnalyzer.Analyze(dir, 200);

            Assert.True(report.Success);
            // Streams are keyed by file name without the .wav extension.
            Assert.Equal(10, report.Streams["track_local"].PeakCount);
            Assert.Equal(200, report.Streams["track_local"].MeanPeriodMs, 3);
            var pair = Assert.Single(report.Alignments);
            Assert.Equal("track_peer", pair.StreamB);
            // Every pulse in the peer file is shifted by the same 1776 frames, so all 10 pairs
            // match with a 37 ms mean and zero spread.
            Assert.Equal(10, pair.MatchedPairs);
            Assert.Equal(37, pair.MeanDeltaMs, 3);
            Assert.Equal(0, pair.StdDeltaMs, 3);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void SyncTestAnalyzerSaysWhenTheRecordingsAreSilent()
    {
        string dir = Path.Combine(Path.GetTempPath(), "room-synctest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // Zero pulses leaves 4800 frames of silence and nothing to detect.
            WriteClickTrain(Path.Combine(dir, "track_local.wav"), 48000, 4800, 9600, 0);
            var report = SyncTestAnalyzer.Analyze(dir);
            Assert.False(report.Success);
            Assert.Contains("silent", report.Message);
            Assert.Empty(report.Alignments);
        }
        finally { Directory.Delete(dir, true); }
    }

    // ---- sync alignment ----

    [Fact]
    public void BroadcastIsHeldToTheSlowestAlignablePeerAndExcludedPeersAreCounted()
    {
        // Each frame is BeginFrame, then AddPeer and field setting for every peer, then Compute,
        // after which the state and per-peer results are read.
        var sync = new SyncAlignment();
        sync.BeginFrame();
        var slow = sync.AddPeer("slow");
        // RTT plus the peer's mic offset gives the 110 ms arrival.
        slow.ProbeRttMs = 100; slow.PeerMicOffsetMs = 10;      // arrives at 110
        var fast = sync.AddPeer("fast");
        fast.ProbeRttMs = 60;                                   // arrives at 60
        var far = sync.AddPeer("far");
        // Set up to be left out of alignment while its manual correction still applies.
        far.ProbeRttMs = 2000; far.ManualCorrectionMs = 15;     // beyond 1500 ms
        // Given no RTT, this peer is expected to count as unmeasured.
        var unmeasured = sync.AddPeer("unmeasured");
        var otherRate = sync.AddPeer("otherRate");
        // A measured RTT of 50 does not help here: the rate mismatch alone keeps it out and is
        // counted.
        otherRate.ProbeRttMs = 50; otherRate.RateMismatch = true;

        // Own BGM is the reference and the own mic adds 20 ms; only broadcast is switched on.
        sync.Compute(new SyncAlignment.Options(SyncReferenceKind.SelfBgm, ownMicOffsetMs: 20,
            broadcastEnabled: true, monitorEnabled: false, MonitorSyncMode.Off, useClockModel: true));

        Assert.Equal(SyncAlignmentState.Aligned, sync.State);
        Assert.Equal(SyncArrivalSource.Direct, slow.Source);
        Assert.Equal(110, slow.ArrivalMs);
        // The slowest alignable peer is "slow" at 110 ms, not "far" at 2000, because excluded
        // peers do not set the hold.
        Assert.Same(slow, sync.BroadcastSlowestPeer);
        Assert.Equal(90, sync.BroadcastSyncDelayMs);   // 110 less the own 20 ms mic
        Assert.Equal(30, fast.BroadcastExtraMs);        // 110 - 60 - 20
        Assert.True(fast.BroadcastAligned);
        Assert.False(far.BroadcastAligned);
        Assert.Equal(15, far.BroadcastExtraMs);          // manual correction only
        // Each exclusion reason has its own count: one too far, one unmeasured, one rate mismatch.
        Assert.Equal(1, sync.TooFarCount);
        Assert.Equal(1, sync.UnmeasuredCount);
        Assert.Equal(1, sync.RateMismatchCount);
        Assert.Equal(SyncArrivalSource.Unmeasured, unmeasured.Source);
    }

    [Fact]
    public void APeerReferenceThatCannotAnchorLeavesOnlyManualCorrections()
    {
        var sync = new SyncAlignment();
        // Options are positional: peer reference, own mic 0, broadcast and monitor on, full
        // monitor sync, clock model on.
        var options = new SyncAlignment.Options(SyncReferenceKind.Peer, 0, true, true, MonitorSyncMode.Full, true);

        sync.BeginFrame();
        var reference = sync.AddPeer("ref");
        reference.IsReference = true;                    // no RTT yet
        sync.AddPeer("other").ProbeRttMs = 80;
        sync.Compute(options);
        // Although "other" is measured, a reference without RTT anchors nothing, so the broadcast
        // delay stays 0.
        Assert.Equal(SyncAlignmentState.ReferenceUnmeasured, sync.State);
        Assert.Equal(0, sync.BroadcastSyncDelayMs);

        // Each frame is built from scratch; the slot for "ref" is reused through AddPeer.
        sync.BeginFrame();
        reference = sync.AddPeer("ref");
        reference.IsReference = true;
        reference.ProbeRttMs = 40;
        reference.RateMismatch = true;
        sync.Compute(options);
        // A reference with an RTT but a rate mismatch is excluded rather than unmeasured.
        Assert.Equal(SyncAlignmentState.ReferenceExcluded, sync.State);

        sync.BeginFrame();
        // No reference kind and no peers added in this frame gives the inactive state.
        sync.Compute(new SyncAlignment.Options(SyncReferenceKind.None, 0, true, true, MonitorSyncMode.Full, true));
        Assert.Equal(SyncAlignmentState.Inactive, sync.State);
    }

    [Fact]
    public void AReusedPeerSlotStartsFromItsSentinels()
    {
        var sync = new SyncAlignment();
        sync.BeginFrame();
        var first = sync.AddPeer("a");
        first.RefToPeerOneWayMs = 30;
        first.ReportedOffsetMs = 12;
        first.VoiceLagMs = 5;
        // A new frame hands back the same slot object, renamed, with the one-way, reported-offset
        // and voice-lag fields back at -1, and PeerCount counts only this frame's one peer.
        sync.BeginFrame();
        var again = sync.AddPeer("b");
        Assert.Same(first, again);
        Assert.Equal("b", again.UserName);
        Assert.Equal(-1, again.RefToPeerOneWayMs);
        Assert.Equal(-1, again.ReportedOffsetMs);
        Assert.Equal(-1, again.VoiceLagMs);
        Assert.Equal(1, sync.PeerCount);
    }

    [Fact]
    public void BroadcastDelaysCountOnlyWhatApplies()
    {
        // The third argument switches the ingress term off entirely: 40 when on, 0 when off, for
        // the same inputs.
        Assert.Equal(40, SyncAlignment.BroadcastIngressDelay(-5, 40, true));
        Assert.Equal(0, SyncAlignment.BroadcastIngressDelay(-5, 40, false));
        // The expectations fit the first value being added only when the third argument is
        // nonzero: 10 with 0, and 30 + 10 = 40 with 2.
        Assert.Equal(10, SyncAlignment.BroadcastLocalDelay(30, 10, 0));
        Assert.Equal(40, SyncAlignment.BroadcastLocalDelay(30, 10, 2));
        // Both expectations fit max(10, 120 − third): 120 − 30 = 90, while 120 − 200 is negative
        // and gives 10.
        Assert.Equal(90, SyncAlignment.AppAudioBroadcastAlignment(10, 120, 30));
        Assert.Equal(10, SyncAlignment.AppAudioBroadcastAlignment(10, 120, 200));
    }

    // ---- automatic sync reference ----

    private static readonly string[] None = [];

    [Fact]
    public void AutoReferenceFollowsWhoPlaysAndHoldsForTheNextSong()
    {
        // Update takes the own-BGM flag, the members present, those playing, whether recording,
        // and the time in ms, and returns the reference as a kind and a name.
        var latch = new AutoSyncReferenceLatch();
        string[] room = ["aki", "ben"];

        // At time 0 aki is the only one playing, so aki becomes the reference with status Playing.
        Assert.Equal(("Peer", "aki"), latch.Update(false, room, ["aki"], false, 0));
        Assert.Equal(AutoSyncStatus.Playing, latch.Status);

        // aki stops and ben starts: aki is held while waiting for the next song.
        Assert.Equal(("Peer", "aki"), latch.Update(false, room, ["ben"], false, 1000));
        Assert.Equal(AutoSyncStatus.Holding, latch.Status);
        // Still holding at 5999, one millisecond before the switch.
        Assert.Equal(("Peer", "aki"), latch.Update(false, room, ["ben"], false, 5999));

        // After the hold, the one playing takes over.
        Assert.Equal(("Peer", "ben"), latch.Update(false, room, ["ben"], false, 6000));
        Assert.Equal(AutoSyncStatus.Playing, latch.Status);

        // The own BGM is a candidate too.
        latch.Reset();
        // After Reset the own-BGM flag wins over ben, who is playing, and the name is empty.
        Assert.Equal(("SelfBgm", ""), latch.Update(true, room, ["ben"], false, 7000));
    }

    [Fact]
    public void AutoReferenceDoesNotMoveWhileRecordingUnlessResetNow()
    {
        var latch = new AutoSyncReferenceLatch();
        string[] room = ["aki", "ben"];
        latch.Update(false, room, ["aki"], false, 0);

        // Recording keeps aki even though only ben plays; HeldCandidate shows who would take over.
        Assert.Equal(("Peer", "aki"), latch.Update(false, room, ["ben"], true, 100));
        Assert.Equal(AutoSyncStatus.Recording, latch.Status);
        Assert.Equal(("Peer", "ben"), latch.HeldCandidate);

        // An immediate reset lets the very next Update switch despite recording.
        latch.Reset(immediate: true);
        Assert.Equal(("Peer", "ben"), latch.Update(false, room, ["ben"], true, 200));
        Assert.Equal(AutoSyncStatus.Playing, latch.Status);
        // Only that one Update: recording holds again afterwards.
        Assert.Equal(("Peer", "ben"), latch.Update(false, room, ["aki"], true, 300));
        Assert.Equal(AutoSyncStatus.Recording, latch.Status);
    }

    [Fact]
    public void AutoReferenceThatLeftStaysUntilItReturnsOrAnotherSongStarts()
    {
        var latch = new AutoSyncReferenceLatch();
        latch.Update(false, ["aki", "ben"], ["aki"], false, 0);

        // aki is gone from the member list and nobody plays, so aki is kept and the status says
        // departed.
        Assert.Equal(("Peer", "aki"), latch.Update(false, ["ben"], None, false, 100));
        Assert.Equal(AutoSyncStatus.Departed, latch.Status);
        // ben starting to play replaces the departed reference at once, with no hold.
        Assert.Equal(("Peer", "ben"), latch.Update(false, ["ben"], ["ben"], false, 200));
    }

    // ---- receive gaps ----

    private sealed class Clock { public long Ms; }

    [Fact]
    public void ReceiveGapShowsOnEnoughGapsOverEnoughPacketsAndHidesBelowTheLowerLine()
    {
        var clock = new Clock();
        // The watch reads time through the lambda, so it sees only what the test adds to the
        // clock.
        var watch = new ReceiveGapWatch(() => clock.Ms);
        var peer = new object();
        long rx = 0, gaps = 0;
        // ObservePeer takes running totals, not per-tick deltas, so the helper adds to rx and gaps
        // and advances the clock one second before each tick.
        ReceiveGapVerdict Tick(long packets, long newGaps)
        {
            clock.Ms += 1000;
            rx += packets; gaps += newGaps;
            watch.BeginTick();
            // The third argument stays 0 on every tick, so the watch sees one continuous stream.
            watch.ObservePeer(peer, "aki", 0, rx, gaps);
            return watch.EndTick();
        }

        Tick(0, 0);                                        // baseline
        Assert.False(Tick(1000, 40).Show);                 // 4% but under 3000 packets
        Assert.False(Tick(1000, 40).Show);
        // Three ticks give 3000 packets and 120 gaps; the expected rate divides gaps by packets
        // plus gaps, 120 / 3120 ≈ 3.85%.
        var shown = Tick(1000, 40);                        // 3120 packets, 120 gaps
        Assert.True(shown.Show);
        // No single peer set this off, since there is only one.
        Assert.False(shown.ByWorstPeer);
        Assert.Equal(120.0 / 3120, shown.Rate, 6);

        // A whole minute of clean audio pushes the gaps out of the window.
        ReceiveGapVerdict v = default;
        // Sixty one-second ticks of 1000 packets and no gaps each.
        for (int i = 0; i < 60; i++) v = Tick(1000, 0);
        Assert.False(v.Show);
    }

    [Fact]
    public void ReceiveGapNamesTheOnePeerThatRaisedIt()
    {
        var clock = new Clock();
        var watch = new ReceiveGapWatch(() => clock.Ms);
        // The first tick with zero totals for both peers is the baseline the next deltas are taken
        // from.
        object good = new(), bad = new();
        watch.BeginTick();
        watch.ObservePeer(good, "good", 0, 0, 0);
        watch.ObservePeer(bad, "bad", 0, 0, 0);
        watch.EndTick();

        clock.Ms += 1000;
        watch.BeginTick();
        watch.ObservePeer(good, "good", 0, 40000, 0);
        // 300 gaps over 3000 + 300 gives 9.1% for this peer, while overall it is 300 / 43300 ≈
        // 0.69%, under the show rate, so only the worst-peer path can raise the warning.
        watch.ObservePeer(bad, "bad", 0, 3000, 300);       // 9% of its audio
        var v = watch.EndTick();

        Assert.True(v.Show);
        Assert.True(v.ByWorstPeer);
        Assert.Equal("bad", v.WorstPeerName);
        Assert.Equal(300.0 / 3300, v.WorstPeerRate, 6);
        Assert.True(v.Rate < ReceiveGapWarningPolicy.ShowRate);
        // The message built from the verdict is expected to name the peer behind it.
        Assert.Contains("bad さんから届いた音", ReceiveGapWarningPolicy.Describe(v, ReceiveGapSuggestion.Auto, 10, false, 40).Message);
    }

    [Fact]
    public void ReceiveGapCountsAfreshWhenAPeersStreamStartsAgain()
    {
        var clock = new Clock();
        var watch = new ReceiveGapWatch(() => clock.Ms);
        var peer = new object();
        watch.BeginTick();
        // This tick sets the baseline at 50000 packets and 10 gaps.
        watch.ObservePeer(peer, "aki", 0, 50000, 10);
        watch.EndTick();

        // A new source with totals from zero is a new baseline, not a jump of gaps.
        clock.Ms += 1000;
        watch.BeginTick();
        // The third argument changes to 1001 and both totals restart low; the jump to 5000 gaps is
        // taken as a new baseline, so the rate reads 0.
        watch.ObservePeer(peer, "aki", 1001, 100, 5000);
        var v = watch.EndTick();
        Assert.False(v.Show);
        Assert.Equal(0, v.Rate);

        clock.Ms += 1000;
        watch.BeginTick();
        // From the 100 and 5000 baseline: 3000 more packets and 150 more gaps, 150 / 3150 ≈ 4.8%
        // over more than 3000 packets, so it shows.
        watch.ObservePeer(peer, "aki", 1001, 3100, 5150);   // 150 gaps over 3150
        Assert.True(watch.EndTick().Show);
    }

    // ---- audio stall telemetry ----

    [Fact]
    public void AudioStallsCountAPeerWhosePacketsStopUnlessItsVoiceIsOffAndADeviceWhoseCallbacksStop()
    {
        var window = new AudioStallWindow();
        var peer = new object();
        // Each tick counts as 0.5 s through EndTick, so eight ticks make the 4.0 s window.
        void Tick(long rx, bool voiceOff, long callbacks)
        {
            window.BeginTick();
            window.ObservePeer(peer, true, 3, rx, voiceOff);
            window.ObserveDevice(true, callbacks);
            window.EndTick(0.5);
        }

        Tick(100, false, 10);
        Tick(150, false, 20);
        // rx did not change from 150, so this tick counts 0.5 s of peer stall.
        Tick(150, false, 30);      // packets stop: 0.5 s
        Tick(150, false, 40);      // 1.0 s
        Tick(200, false, 50);      // back
        // rx stays at 200 but the voice-off flag keeps this tick from counting, while callbacks
        // still move from 50 to 60.
        Tick(200, true, 60);       // voice off on purpose: no stall
        // Callbacks stay at 60, the first 0.5 s of device stall; the next tick adds another 0.5 s
        // and the window ends with the stall still open.
        Tick(250, false, 60);      // device stops
        Tick(300, false, 60);      // still stopped at the end

        // The expected totals: one peer stall of 1.0 s and one device stall of 1.0 s still open at
        // the end, so 2 stalls and 2.0 s overall with 1.0 s at the end.
        Assert.True(window.TryTake(out var s));
        Assert.Equal(4.0, s.DurationSec);
        Assert.Equal(1, s.Peers);
        Assert.Equal(1, s.PeerCount);
        Assert.Equal(1.0, s.PeerSec);
        Assert.Equal(1.0, s.PeerMaxSec);
        Assert.Equal(1, s.DevCount);
        Assert.Equal(1.0, s.DevSec);
        Assert.Equal(1.0, s.DevEndSec);
        Assert.Equal(2, s.AllCount);
        Assert.Equal(2.0, s.AllSec);
        Assert.Equal(1.0, s.AllEndSec);

        // Taking starts a new, empty window.
        Assert.False(window.TryTake(out _));
    }

    [Fact]
    public void AudioQualityCountsTheGapsOfATickInWhichNoPacketArrivedOnEitherLeg()
    {
        var window = new AudioQualityWindow();
        var peer = new object();
        // Restart with no device counters sets an empty starting point before the first tick.
        window.Restart(AudioDeviceCounters.None);
        void Tick(long rx, long gaps)
        {
            window.BeginTick();
            // The same packet and gap totals are passed for both legs, so the receive and transmit
            // results should agree.
            window.ObservePeer(peer, true, 1, rx, gaps, 0, true, rx, gaps, 0, 20);
            window.EndTick(15);
        }

        Tick(1000, 0);      // baseline
        // Packets stay at 1000 while gaps rise by 50: a tick where nothing arrived.
        Tick(1000, 50);     // packets stop while the gaps go on
        Tick(2000, 50);

        Assert.True(window.TryTakeWindow(AudioDeviceCounters.None, out var s));
        // 50 gaps per 1000 packets is 500 per 10000; the denominator is packets alone here, since
        // 50 / 1050 would give 476.
        Assert.Equal(500, s.RxGapP10k);     // 50 gaps over 1000 packets
        Assert.Equal(500, s.TxGapP10k);
    }

    // ---- the correction window says why a member is delayed ----

    [Fact]
    public void CorrectionToolTipSplitsThePeersDelayIntoTheTargetItIsAlignedToAndItsOwnVoice()
    {
        // At 48 kHz: peer mic 0.5 ms, 12.5 ms extra of which 2 ms manual; aligned to aki (12 ms, 1 ms of it aki's mic).
        var b = SyncCorrectionBreakdown.ForPeer(24, 0, 600, 96, 0)
            with { ReferenceKind = SyncReferenceKind.Peer, ReferenceName = "aki" };
        // At 48 samples per ms: 576 is 12 ms, 24 is 0.5 ms, 48 is 1 ms, 600 is 12.5 ms and 96 is 2
        // ms.
        b = b.WithBasis(576, 24, "aki", 48, "ben");
        // Target = 576 − 48 + 96 = 624 samples, i.e. 12 − 1 + 2 = 13 ms.
        Assert.Equal(624, b.TargetSamples);

        // The applied 624 equals the target, so no switching note is added; with 480 applied the
        // text ends with the pending-switch note.
        string text = SyncCorrectionToolTipText.Build(624, b, 48000);
        Assert.Equal(
            "【音をそろえるため 13ms遅らせて再生します（配信・録音出力）】\n"
            + "内訳：そろえる先12ms − この人の声1ms（akiに合わせる）＋手動補正2ms\n"
            + "そろえる先：akiの声（ネット遅延11ms＋相手のマイク1ms）\n"
            + "この人の声：ネット遅延0.5ms＋相手のマイク0.5ms",
            text);

        // While the applied delay still differs from the breakdown, the tip says it is switching.
        Assert.EndsWith("（内訳の合計 13ms へ切り替え待ち）", SyncCorrectionToolTipText.Build(480, b, 48000));
    }

    [Fact]
    public void CorrectionToolTipWithoutBasisListsTheTermsAndSaysWhenNothingIsDelayed()
    {
        // 480 samples is 10 ms, less the 96-sample (2 ms) common term, which gives the 8 ms in the
        // heading.
        var self = SyncCorrectionBreakdown.ForSelf(480, 0, 96) with { ReferenceKind = SyncReferenceKind.SelfMic };
        Assert.Equal(
            "【音をそろえるため 8ms遅らせて再生します（配信・録音出力）】\n内訳：ネット遅延10ms（自分の声が基準）−全員共通2ms",
            SyncCorrectionToolTipText.Build(self.TargetSamples, self, 48000));

        // All zero terms produce only the no-correction heading.
        var nothing = SyncCorrectionBreakdown.ForSelf(0, 0, 0);
        Assert.Equal("【遅延補正なし（配信・録音出力）】", SyncCorrectionToolTipText.Build(0, nothing, 48000));
        // A reference still being measured is labelled by its name plus the measuring text.
        var waiting = SyncCorrectionBreakdown.ForPeer(0, 0, 0, 0, 0) with { ReferenceWaiting = true, ReferenceName = "aki" };
        Assert.Equal("akiを計測中", SyncCorrectionToolTipText.ReferenceLabel(waiting));
    }

    // ---- leaving and being put out of the room ----

    [Fact]
    public void LeavingAsksFirstWhenOthersAreThereOrRecordingOrReconnecting()
    {
        // With no one else, no recording and no reconnect there is nothing to confirm and the body
        // is empty; the reconnect flag alone is enough to ask.
        Assert.False(RoomScreenPolicy.LeaveNeedsConfirmation(0, false, false));
        Assert.Equal("", RoomScreenPolicy.LeaveConfirmBody(0, false, false));
        Assert.True(RoomScreenPolicy.LeaveNeedsConfirmation(0, false, true));
        // With all three reasons, the body starts with the reconnect sentence and ends with the
        // others-and-recording sentence.
        Assert.StartsWith("いまサーバーとの接続を自動でつなぎ直しています。",
            RoomScreenPolicy.LeaveConfirmBody(2, true, true));
        Assert.EndsWith("ほかに 2 人が参加していて、録音中です。\n抜けると録音も止まります。",
            RoomScreenPolicy.LeaveConfirmBody(2, true, true));

        // Closing the room oneself gives no notice; others see it closed; a ban or kick is a forced-out notice.
        Assert.Equal(ForcedOutKind.None, RoomScreenPolicy.ForcedOutNotice("room_closed", true).Kind);
        Assert.Equal("room_closed_self", RoomScreenPolicy.ForcedOutVia("room_closed", true));
        Assert.Equal(ForcedOutKind.RoomClosed, RoomScreenPolicy.ForcedOutNotice("room_closed", false).Kind);
        Assert.Equal(ForcedOutKind.Banned, RoomScreenPolicy.ForcedOutNotice("banned", false).Kind);
        // Any reason other than room_closed and banned falls back to kicked.
        Assert.Equal(ForcedOutKind.Kicked, RoomScreenPolicy.ForcedOutNotice("something_else", false).Kind);
        Assert.False(RoomScreenPolicy.NotifiesSessionEnded(false, "leave"));
        Assert.Equal("session_ended_other", RoomScreenPolicy.SessionEndedTelemetryCode("boom"));
    }
}
