using MessagePack;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

public class BgmFollowRequestTests
{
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
        Assert.True(rider.TryNext(0, out _));
        Assert.False(rider.TryNext(2000, out _));
        Assert.Equal("gave-up", rider.Outcome);

        rider.Start(5000, null, 0);
        Assert.True(rider.TryNext(5000, out var request));
        rider.OnReply(new BgmFollowReplyMessage { RequestId = request.RequestId, RequestKind = request.Kind,
            Result = (byte)BgmFollowReplyResult.Declined, Reason = (byte)BgmFollowReason.SongChanged }, 5010);
        Assert.Equal(BgmFollowRequesterPhase.Idle, rider.Phase);
        Assert.Equal("declined: song-changed", rider.Outcome);
        Assert.False(BgmFollowRequestProtocol.TryDecodeReply(new byte[] { 0x92, 0x01, 0x00 }, out _));
    }
}
