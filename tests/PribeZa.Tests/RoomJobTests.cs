using PribeZa;
using Xunit;

namespace PribeZa.Tests;

/// <summary>The room's jobs the member cards show and the sync rules beside those in RoomTests:
/// the card's SYNC state, the own traffic rate, and the pairing of a peer's voice lag with its mic offset.</summary>
public class RoomJobTests
{
    // ---- the member card follows the sync state (as LSSS_Room.UpdateMemberSyncButtons hands it to RoomMemberViewModel) ----

    [Fact]
    public void MemberCardSyncButtonLightsBlinksAndActsByTheReference()
    {
        // Applied to broadcast: the reference card lights, the others rest at full.
        Assert.True(SyncCardClickPolicy.IsLit(effectEnabled: true, autoMode: false, matchesReference: true));
        Assert.False(SyncCardClickPolicy.IsLit(true, false, matchesReference: false));
        Assert.Equal(1.0, SyncCardClickPolicy.RestingOpacity(isSynced: false, autoMode: false));

        // Auto mode before the delay is applied: the chosen card blinks instead of lighting, the others rest dimmed.
        Assert.False(SyncCardClickPolicy.IsLit(effectEnabled: false, autoMode: true, matchesReference: true));
        Assert.True(SyncCardClickPolicy.Blinks(false, true, true));
        Assert.False(SyncCardClickPolicy.Blinks(true, true, true));
        Assert.Equal(RoomMemberViewModel.SyncButtonDimOpacity, SyncCardClickPolicy.RestingOpacity(false, true));
        Assert.Equal(1.0, SyncCardClickPolicy.RestingOpacity(true, true));

        // A click: self offers its menu, a lit peer turns sync off, an unlit peer becomes the reference.
        Assert.Equal(SyncCardClickAction.ShowSelfMenu, SyncCardClickPolicy.Decide(isSynced: true, isSelf: true));
        Assert.Equal(SyncCardClickAction.TurnOffAll, SyncCardClickPolicy.Decide(true, false));
        Assert.Equal(SyncCardClickAction.SelectPeer, SyncCardClickPolicy.Decide(false, false));

        // The self menu's check follows the settings.
        Assert.Null(SyncCardClickPolicy.CurrentSelfChoice(featureEnabled: false, true, "SelfMic"));
        Assert.Equal(SyncSelfChoice.AutoBgm, SyncCardClickPolicy.CurrentSelfChoice(true, true, "SelfMic"));
        Assert.Equal(SyncSelfChoice.SelfBgm, SyncCardClickPolicy.CurrentSelfChoice(true, false, "SelfBgm"));
        Assert.Null(SyncCardClickPolicy.CurrentSelfChoice(true, false, "Peer"));
    }

    // ---- the own traffic line (LSSS_Room's status tick hands its byte totals to NetTrafficRate) ----

    [Fact]
    public void TrafficRateStartsUnmeasuredAndRestartsWhenTheCountersDo()
    {
        var rate = new NetTrafficRate();
        const long freq = 1000;
        Assert.Null(rate.Add(10_000, 1_000, freq));                 // first sample
        double? kbps = rate.Add(10_000 + 62_500, 2_000, freq);      // 62,500 bytes in 1 s
        Assert.Equal(500, kbps!.Value, 6);
        Assert.Equal("500kbps", NetTrafficRate.Format(kbps));
        Assert.Null(rate.Add(5_000, 3_000, freq));                  // counters started again
        Assert.Null(rate.Add(6_000, 3_000, freq));                  // no time passed
        Assert.Equal("--", NetTrafficRate.Format(null));
        Assert.Equal("送信オフ", NetTrafficRate.SendText(kbps, sendingVoice: false));
        Assert.Equal("500kbps", NetTrafficRate.SendText(kbps, sendingVoice: true));
    }

    // ---- sync rules: a peer's voice lag is taken with its mic offset ----

    [Fact]
    public void VoiceLagChangeWaitsForItsMicOffsetOrTheWaitToRunOut()
    {
        var pairing = new SyncFollowLag.VoiceLagPairing();
        SyncFollowLag.ResetVoiceLagPairing(ref pairing);

        SyncFollowLag.PairVoiceLag(ref pairing, 30, 100, 0, out double mic, out double lag);
        Assert.Equal((30, 100), (mic, lag));                          // first report taken as is

        SyncFollowLag.PairVoiceLag(ref pairing, 35, 101, 100, out mic, out lag);
        Assert.Equal((35, 100), (mic, lag));                          // same lag within tolerance: offset follows

        SyncFollowLag.PairVoiceLag(ref pairing, 35, 150, 200, out mic, out lag);
        Assert.Equal((35, 100), (mic, lag));                          // lag moved alone: old pair held
        Assert.Equal(1, pairing.HeldTicks);

        SyncFollowLag.PairVoiceLag(ref pairing, 85, 150, 300, out mic, out lag);
        Assert.Equal((85, 150), (mic, lag));                          // offset moved with it: new pair
        Assert.Equal(0, pairing.Expired);

        SyncFollowLag.PairVoiceLag(ref pairing, 85, 200, 1_000, out _, out lag);
        Assert.Equal(150, lag);
        SyncFollowLag.PairVoiceLag(ref pairing, 85, 200, 1_000 + SyncFollowLag.PairWaitMs, out mic, out lag);
        Assert.Equal((85, 200), (mic, lag));                          // wait ran out: lag taken alone
        Assert.Equal(1, pairing.Expired);

        SyncFollowLag.ResetVoiceLagPairing(ref pairing);
        Assert.False(pairing.Valid);
        Assert.Equal(1, pairing.Expired);                             // the count survives a reset
    }

    [Fact]
    public void FollowLagFitsTheRingBesideTheDelay()
    {
        Assert.Equal(30, SyncFollowLag.CapToRing(commandedLag: 50, ringRoom: 100, currentDelay: 70));
        Assert.Equal(0, SyncFollowLag.CapToRing(50, 100, 150));
        Assert.Equal(0, SyncFollowLag.CapToRing(-5, 100, 0));
        Assert.Equal(120, SyncFollowLag.NativeAlignFrames(100, 20));
        Assert.Equal(20, SyncFollowLag.NativeAlignFrames(-3, 20));
        // 1000 frames of jitter in 256-frame device buffers: four buffers; never above one second.
        Assert.Equal(1024, SyncFollowLag.MonitorRingRoomFrames(48000, 1000, 256));
        Assert.Equal(48000, SyncFollowLag.MonitorRingRoomFrames(48000, 60000, 0));
        Assert.Equal(0, SyncFollowLag.MonitorRingRoomFrames(0, 1000, 256));
    }
    // ---- sync rules: when a new reference steps the delay, and when it cannot be chosen ----

    [Fact]
    public void ReferenceChangeStepsUnlessAnAutoSwitchLandsWhileSoundIsPlaying()
    {
        Assert.True(SyncReferencePolicy.ShouldStepOnCorrectionChange(correctionChanged: true, false, autoSwitch: true, quietAutoSwitch: false));
        Assert.False(SyncReferencePolicy.ShouldStepOnCorrectionChange(false, referenceChanged: false, false, false));
        Assert.True(SyncReferencePolicy.ShouldStepOnCorrectionChange(false, true, autoSwitch: false, false));
        Assert.False(SyncReferencePolicy.ShouldStepOnCorrectionChange(false, true, autoSwitch: true, quietAutoSwitch: false));
        Assert.True(SyncReferencePolicy.ShouldStepOnCorrectionChange(false, true, true, quietAutoSwitch: true));

        Assert.Contains("録音中", SyncPurposeGuide.BlockReason(recording: true, selfBgm: true, null, false));
        Assert.Null(SyncPurposeGuide.BlockReason(false, selfBgm: true, null, false));
        Assert.NotNull(SyncPurposeGuide.BlockReason(false, false, "ann", peerPresent: false));   // the peer left
        Assert.NotNull(SyncPurposeGuide.BlockReason(false, false, null, true));
        Assert.Null(SyncPurposeGuide.BlockReason(false, false, "ann", true));
    }
}
