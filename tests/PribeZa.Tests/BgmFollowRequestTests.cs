/*
 * Exercises the follow-request exchange and the rules around it. BgmFollowRequester is tested on
 * send, resend, give-up and reply handling over encoded datagrams, and BgmFollowSeparatePolicy on
 * the order of its prerequisites and its voice-lag sources. BgmFollowReceiver is walked from
 * preparing to following, and back out when the song changes. Each requester takes a counter
 * delegate as its id source, so the ids the tests see are predictable.
 */
using MessagePack;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

public class BgmFollowRequestTests
{
    /// <summary>
    /// Skips the datagram's first byte, reads the rest as a MessagePack AudioPacket, and checks its
    /// type before returning the inner payload for the request or reply decoder.
    /// </summary>
    private static ReadOnlyMemory<byte> Payload(byte[] datagram, byte type)
    {
        var packet = MessagePackSerializer.Deserialize<AudioPacket>(datagram.AsMemory(1));
        Assert.Equal(type, packet.Type);
        return packet.Data;
    }

    [Fact]
    public void RiderAsksToFollowAndAnAcceptedReplyOverTheWireStartsFollowing()
    {
        uint id = uint.MaxValue - 1;   // ids wrap past zero
        var rider = new BgmFollowRequester(() => id++);
        var sound = Enumerable.Repeat((byte)7, 32).ToArray();
        rider.Start(0, sound, rev: 3);

        Assert.True(rider.TryNext(0, out var request));
        // The request survives a full round trip: it is built into a datagram, unwrapped by
        // Payload, and decoded with the same kind and sound id the rider was started with.
        Assert.True(BgmFollowRequestProtocol.TryDecodeRequest(
            Payload(BgmFollowRequestProtocol.BuildRequestDatagram(request), BgmFollowRequestProtocol.RequestType), out var got));
        Assert.Equal((byte)BgmFollowRequestKind.Start, got!.Kind);
        Assert.Equal(sound, got.SoundId);

        // Resent while no answer comes; the answer to the first id still counts.
        Assert.True(rider.TryNext(300, out var again));
        Assert.False(BgmFollowRequestProtocol.IsNewer(got.RequestId, again.RequestId));
        var accept = new BgmFollowReplyMessage { RequestId = got.RequestId, RequestKind = got.Kind, Result = (byte)BgmFollowReplyResult.Accepted, GrantMs = 5000 };
        Assert.True(BgmFollowRequestProtocol.TryDecodeReply(
            Payload(BgmFollowRequestProtocol.BuildReplyDatagram(accept), BgmFollowRequestProtocol.ReplyType), out var reply));
        Assert.True(rider.OnReply(reply!, 310));
        Assert.Equal(BgmFollowRequesterPhase.Continuing, rider.Phase);
        Assert.Equal("accepted", rider.Outcome);

        // A reply to an id it never sent is ignored.
        Assert.False(rider.OnReply(new BgmFollowReplyMessage { RequestId = again.RequestId + 10, RequestKind = 1, Result = 2 }, 320));
        Assert.Equal(BgmFollowRequesterPhase.Continuing, rider.Phase);
    }

    [Fact]
    public void UnansweredStartGivesUpAndADeclineSaysWhy()
    {
        uint id = 1;
        var rider = new BgmFollowRequester(() => id++);
        rider.Start(0, null, 0);
        // Started with no sound id and rev 0, the rider sends at 0 ms. By 2000 ms with no reply,
        // TryNext returns false and the outcome reads gave-up.
        Assert.True(rider.TryNext(0, out _));
        Assert.False(rider.TryNext(2000, out _));
        Assert.Equal("gave-up", rider.Outcome);

        // Start works again after giving up. This run is declined, which returns the rider to Idle
        // with the decline reason in its outcome text.
        rider.Start(5000, null, 0);
        Assert.True(rider.TryNext(5000, out var request));
        rider.OnReply(new BgmFollowReplyMessage { RequestId = request.RequestId, RequestKind = request.Kind,
            Result = (byte)BgmFollowReplyResult.Declined, Reason = (byte)BgmFollowReason.SongChanged }, 5010);
        Assert.Equal(BgmFollowRequesterPhase.Idle, rider.Phase);
        Assert.Equal("declined: song-changed", rider.Outcome);
        // 0x92 opens a two-element MessagePack array, which TryDecodeReply rejects instead of
        // reading it as a reply.
        Assert.False(BgmFollowRequestProtocol.TryDecodeReply(new byte[] { 0x92, 0x01, 0x00 }, out _));
    }
}

/// <summary>
/// Decide reports only the first prerequisite that fails. ResolveVoiceLag prefers a measured lag
/// over the declared one, and falls back to the peer's mic offset when the measured value is -1 and
/// the declared frames are 0.
/// </summary>
public class BgmFollowSeparateRulesTests
{
    [Fact]
    public void FirstMissingPrerequisiteBlocksAndTheVoiceLagComesMeasuredThenDeclaredThenFromTheMicOffset()
    {
        // The declared lag is 4800 frames at 48000 Hz, which is 100 ms, the value the passing
        // decision reports.
        var state = new BgmStateMessage { BuildRev = 0x11, FollowAllowed = true, SampleRate = 48000, VoiceLagBasis = 1, VoiceLagFrames = 4800 };

        var ok = BgmFollowSeparatePolicy.Decide(true, true, BgmFollowLocalPath.Native, true, true, state);
        Assert.True(ok.Requested);
        Assert.Equal(100, ok.VoiceLagMs, 3);
        Assert.Equal(BgmFollowVoiceLagSource.Declared, ok.LagSource);

        // The first argument being false is reported as SettingOff, even though the later
        // arguments are false too.
        Assert.Equal(BgmFollowSeparateBlocker.SettingOff,
            BgmFollowSeparatePolicy.Decide(false, false, BgmFollowLocalPath.VstInput, false, false, state).Blocker);
        Assert.Equal(BgmFollowSeparateBlocker.LocalPath,
            BgmFollowSeparatePolicy.Decide(true, true, BgmFollowLocalPath.ManagedMonitor, false, true, state).Blocker);
        Assert.Equal(BgmFollowSeparateBlocker.NoOutputSlot,
            BgmFollowSeparatePolicy.Decide(true, true, BgmFollowLocalPath.Native, true, true, state, hasOutputSlot: false).Blocker);

        // A measured 42 ms wins over the declared 100 ms in the same state; precision 3 compares
        // to three decimal places.
        Assert.Equal(42, BgmFollowSeparatePolicy.ResolveVoiceLag(state, 42, out var measured, out _), 3);
        Assert.Equal(BgmFollowVoiceLagSource.Measured, measured);
        var zero = new BgmStateMessage { SampleRate = 48000, VoiceLagBasis = 1, VoiceLagFrames = 0 };
        Assert.Equal(30, BgmFollowSeparatePolicy.ResolveVoiceLag(zero, -1, out var mic, out _, peerMicOffsetMs: 30), 3);
        Assert.Equal(BgmFollowVoiceLagSource.MicOffset, mic);
    }
}

/// <summary>
/// The observation has matching rates and channel counts on both sides, and a local WAV with the
/// same extension as the remote one.
/// </summary>
public class BgmFollowReceiverTests
{
    [Fact]
    public void MemberWithTheSameWavSkipsMatchingAsksAndFollowsOnAccept()
    {
        uint id = 100;
        var receiver = new BgmFollowReceiver(() => id++);
        var sound = Enumerable.Repeat((byte)3, 32).ToArray();
        var o = new BgmFollowObservation
        {
            FollowEnabled = true, LocalPath = BgmFollowLocalPath.Native, PeerSupportsFollow = true, HasPeerIndex = true,
            HasState = true, SoundId = sound, Rev = 1, AnswersFollowRequests = true, RemoteRate = 48000, LocalRate = 48000,
            Plain = true, ChannelsSupported = true, SongChannels = 2, ProgramChannels = 2, SendChannels = 2,
            StampsSeen = true, StampAgeMs = 20, Prepare = BgmFollowPrepareState.Ready, ArmConfigured = true, AddBackConfigured = true,
            RemoteExt = ".wav", LocalIsFile = true, LocalExt = ".wav",
            LocalWav = new BgmFollowLocalWav(BgmFollowLocalWavState.Read, new BgmFollowWavFormat(1, 2, 48000, 16)),
        };

        receiver.Step(0, in o, slotAvailable: true);
        Assert.Equal(BgmFollowStage.Preparing, receiver.Stage);
        receiver.Step(10, in o, true);
        Assert.Equal(BgmFollowStage.Requesting, receiver.Stage);
        // The second Step counts one skip, in line with the test's name: both sides hold the same
        // .wav.
        Assert.Equal(1, receiver.SameSourceSkips);
        receiver.Step(15, in o, true);   // add-back configured: the start goes out

        // The receiver's Requester is driven directly here. The accept is fed back at 20 ms,
        // before the next Step.
        Assert.True(receiver.Requester.TryNext(15, out var start));
        Assert.Equal((byte)BgmFollowRequestKind.Start, start.Kind);
        receiver.Requester.OnReply(new BgmFollowReplyMessage { RequestId = start.RequestId, RequestKind = start.Kind,
            Result = (byte)BgmFollowReplyResult.Accepted, GrantMs = 5000 }, 20);
        receiver.Step(30, in o, true);
        Assert.Equal(BgmFollowStage.Following, receiver.Stage);

        // The sender changes song: the follow lets go.
        var changed = o;
        changed.SoundId = Enumerable.Repeat((byte)4, 32).ToArray();
        // Only SoundId differs from the observation that was following, and that alone moves the
        // receiver out of Following.
        receiver.Step(40, in changed, true);
        Assert.NotEqual(BgmFollowStage.Following, receiver.Stage);
    }
}
