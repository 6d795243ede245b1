using MessagePack;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

public class BgmStateMessageTests
{
    [Fact]
    public void StateIsWrittenAsThePositionalArrayAndReadBack()
    {
        var id = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        var sent = new BgmStateMessage
        {
            Rev = 7, State = 1, AudioId = id, SoundId = id.Reverse().ToArray(), Ext = ".mp3",
            ByteSize = 5_000_000, SoundBytes = 4_900_000, Title = "夜明けのうた", DurationFrames = 9_600_000,
            SampleRate = 48000, Speed = 1.25, KeySemitones = -2, VcAmount = 0.5f, SongChannels = 2,
            SegStart = 480_000, FollowAllowed = true, OfferTransfer = true, VoiceLagFrames = 2400, VoiceLagBasis = 1,
            BuildRev = 0x21, BuildInput = 2, MetronomeBpm = 120, MetronomeStartSec = 0.5, MetronomeBeatsPerBar = 3,
            MetronomeVolume = 0.8f, MetronomeAudible = true,
        };
        byte[] wire = MessagePackSerializer.Serialize(sent);

        // The layout the room reads: 45 positions, 30 to 39 left nil, the metronome from 40.
        var reader = new MessagePackReader(wire);
        Assert.Equal(45, reader.ReadArrayHeader());
        for (int i = 0; i < 30; i++) reader.Skip();
        for (int i = 30; i < 40; i++) Assert.True(reader.TryReadNil());
        Assert.Equal(120.0, reader.ReadDouble());

        var back = MessagePackSerializer.Deserialize<BgmStateMessage>(wire);
        Assert.Equal(BgmStateMessage.CurrentVersion, back.Version);
        Assert.Equal(sent.AudioId, back.AudioId);
        Assert.Equal(sent.SoundId, back.SoundId);
        Assert.Equal((sent.Rev, sent.State, sent.Ext, sent.ByteSize, sent.SoundBytes, sent.Title, sent.DurationFrames),
            (back.Rev, back.State, back.Ext, back.ByteSize, back.SoundBytes, back.Title, back.DurationFrames));
        Assert.Equal((sent.Speed, sent.KeySemitones, sent.VcAmount, sent.VcCore, sent.SegStart, sent.VoiceLagFrames, sent.VoiceLagBasis),
            (back.Speed, back.KeySemitones, back.VcAmount, back.VcCore, back.SegStart, back.VoiceLagFrames, back.VoiceLagBasis));
        Assert.Equal((sent.FollowAllowed, sent.OfferTransfer, sent.BuildRev, sent.BuildInput),
            (back.FollowAllowed, back.OfferTransfer, back.BuildRev, back.BuildInput));
        Assert.Equal((sent.MetronomeBpm, sent.MetronomeStartSec, sent.MetronomeBeatsPerBar, sent.MetronomeVolume, sent.MetronomeAudible),
            (back.MetronomeBpm, back.MetronomeStartSec, back.MetronomeBeatsPerBar, back.MetronomeVolume, back.MetronomeAudible));
    }
}
