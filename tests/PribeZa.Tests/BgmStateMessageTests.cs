/*
 * Checks BgmStateProtocol's wire form of BgmStateMessage: a datagram wrapping an AudioPacket, the
 * clean-up of title and extension, and out-of-range fields dropped on decode. The second test
 * builds the message from a player snapshot with BgmFollowSenderState. It then reads the raw
 * positional array and decodes it back field by field.
 */
using MessagePack;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

public class BgmStateMessageTests
{
    [Fact]
    public void StateGoesOutInAnAudioPacketDatagramAndOutOfRangeFieldsAreDropped()
    {
        // Each value here is off in some way. The title has padding and a control character, and
        // the extension is upper case. The speed and key are out of range, and 48000 voice-lag
        // frames at 48000 Hz come to 1000 ms.
        var sent = new BgmStateMessage { State = 1, Title = "  a\u0007b  ", Ext = ".MP3", SampleRate = 48000, Speed = 9,
            KeySemitones = 30, VoiceLagFrames = 48000, VoiceLagBasis = 1, FollowAllowed = true };
        byte[] datagram = BgmStateProtocol.BuildDatagram(sent);
        Assert.Equal(97, datagram[0]);
        var packet = MessagePackSerializer.Deserialize<AudioPacket>(datagram.AsMemory(1));
        Assert.Equal(131, packet.Type);
        Assert.True(BgmStateProtocol.TryDecode(packet.Data, out var got));

        Assert.Equal("ab", got!.Title);
        Assert.Equal(".mp3", got.Ext);
        Assert.Null(got.Speed);
        Assert.Null(got.KeySemitones);
        Assert.Null(got.VoiceLagFrames);     // over 550 ms
        Assert.True(BgmStateProtocol.AnswersFollowRequests(got));
        Assert.False(BgmStateProtocol.TryDecode(new byte[] { 0x81, 0x00, 0x00 }, out _));  // a map, not the array
    }

    [Fact]
    public void StateIsWrittenAsThePositionalArrayAndReadBack()
    {
        var id = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        // The identity takes the bytes 0 to 31 and their reverse as its two ids, so the two stay
        // distinguishable through the round trip.
        var song = new SongIdentityRecord(@"C:\Music\夜明けのうた.mp3", 5_000_000, 1, id, id.Reverse().ToArray(), 4_900_000, SongSoundKind.Mp3);
        var playing = new BgmFollowSenderSnapshot
        {
            Loaded = true, Playing = true, Speed = 1.25, Key = -2, VcAmount = 0.5f, SongChannels = 2, ProgramChannels = 2,
            SendChannels = 2, SampleRate = 48000, TotalFrames = 9_600_000, SegStart = 480_000, FollowAllowed = true,
            OfferTransfer = true, BuildRev = 0x21, BuildInput = 2, VoiceLagMs = 50, VoiceLagBasis = 1,
            MetroAudible = true, MetroBpm = 120, MetroStartSec = 0.5, MetroBeatsPerBar = 3, MetroVolume = 0.8f,
        };
        // The state the player sends to the room for the song it plays.
        var sent = BgmFollowSenderState.BuildMessage(in playing, song, "夜明けのうた", song.Path);
        // The extension comes from the path, and the 50 ms voice lag becomes 2400 frames at 48000
        // Hz.
        Assert.Equal(".mp3", sent.Ext);
        Assert.Equal(2400, sent.VoiceLagFrames);
        byte[] wire = BgmStateProtocol.Encode(sent);

        // The layout the room reads: 45 positions, 30 to 39 left nil, the metronome from 40.
        var reader = new MessagePackReader(wire);
        Assert.Equal(45, reader.ReadArrayHeader());
        // Skipping the first 30 entries leaves the reader at position 30, so the nil checks and
        // the 120.0 bpm read land on the exact slots.
        for (int i = 0; i < 30; i++) reader.Skip();
        for (int i = 30; i < 40; i++) Assert.True(reader.TryReadNil());
        Assert.Equal(120.0, reader.ReadDouble());

        // Decoding back must give content equal to what was sent, the current version number, and
        // the same value in each field group compared below.
        Assert.True(BgmStateProtocol.TryDecode(wire, out var back));
        Assert.True(BgmStateProtocol.ContentEquals(sent, back!));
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
