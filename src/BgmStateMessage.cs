/*
 * Declares the BGM state as a MessagePack object serialized by Key index. Each key is a fixed
 * position in the wire array, so changing one moves that value for every reader. The highest key
 * is 44, giving a 45-slot array in which the unused slots 30 to 39 are written as nil.
 */
using MessagePack;

namespace PribeZa;

/// <summary>
/// The BGM state that the player sends to the room (see <see cref="BgmStateProtocol"/>).
/// A positional array: keys 0 to 29, keys 30 to 39 left free (nil), metronome at 40 to 44.
/// </summary>
[MessagePackObject]
public sealed class BgmStateMessage
{
    public const byte CurrentVersion = 2;

    /// <summary>
    /// Defaults to CurrentVersion, so a newly built message reports version 2 unless it is set
    /// otherwise.
    /// </summary>
    [Key(0)] public byte Version { get; set; } = CurrentVersion;
    [Key(1)] public uint Rev { get; set; }
    /// <summary>0 stopped, 1 playing, 2 paused, 3 fading.</summary>
    [Key(2)] public byte State { get; set; }
    [Key(3)] public byte[]? AudioId { get; set; }
    [Key(4)] public byte[]? SoundId { get; set; }
    /// <summary>
    /// Ext and Title start as empty strings, not null, so they are written as strings even when
    /// never set.
    /// </summary>
    [Key(5)] public string Ext { get; set; } = "";
    [Key(6)] public long? ByteSize { get; set; }
    [Key(7)] public long? SoundBytes { get; set; }
    [Key(8)] public string Title { get; set; } = "";
    [Key(9)] public long? DurationFrames { get; set; }
    [Key(10)] public int? SampleRate { get; set; }
    [Key(11)] public double? Speed { get; set; }
    [Key(12)] public int? KeySemitones { get; set; }
    [Key(13)] public float? VcAmount { get; set; }
    [Key(14)] public float? VcFundamental { get; set; }
    [Key(15)] public float? VcCore { get; set; }
    [Key(16)] public float? VcPresence { get; set; }
    [Key(17)] public float? VcSide { get; set; }
    [Key(18)] public int? SongChannels { get; set; }
    [Key(19)] public int? ProgramChannels { get; set; }
    [Key(20)] public int? SendChannels { get; set; }
    [Key(21)] public long? SegStart { get; set; }
    /// <summary>
    /// Non-nullable bools are always written, false by default. The nullable fields, by contrast,
    /// are nil when unset.
    /// </summary>
    [Key(22)] public bool FollowAllowed { get; set; }
    [Key(23)] public bool OfferTransfer { get; set; }
    [Key(24)] public int? VoiceLagFrames { get; set; }
    [Key(25)] public byte? VoiceLagBasis { get; set; }
    [Key(26)] public uint? BuildRev { get; set; }
    [Key(27)] public long? BuildChainStart { get; set; }
    [Key(28)] public int? BuildLap { get; set; }
    [Key(29)] public byte? BuildInput { get; set; }
    [Key(40)] public double? MetronomeBpm { get; set; }
    [Key(41)] public double? MetronomeStartSec { get; set; }
    [Key(42)] public int? MetronomeBeatsPerBar { get; set; }
    [Key(43)] public float? MetronomeVolume { get; set; }
    [Key(44)] public bool? MetronomeAudible { get; set; }
}
