using System.Buffers.Binary;
using System.Text;

namespace PribeZa;

/// <summary>
/// Wire form and rules of the song position stamp (audio Key 15). Layout, little endian:
/// pflags (1), run count (1, 0..2), then per run 20 bytes: rflags (1), rev (1), start frame in the
/// packet (2), songTag (4), segStart (4), offset (4), gain (float, 4). A second run starts after
/// the first. Sources: 0 none, 1 stamped, 2 derived for an FEC-recovered packet, 3 malformed,
/// 4 recovered packet whose stamp could not be derived.
/// </summary>
internal static class BgmStampFormat
{
    public const byte SourceNone = 0;
    public const byte SourceStamped = 1;
    public const byte SourceFecDerived = 2;
    public const byte SourceMalformed = 3;
    public const byte SourceFecUnderivable = 4;

    public const int HeaderBytes = 2;
    public const int RunBytes = 20;

    /// <summary>Packet flag: the packet carries the voice only (BGM follows locally).</summary>
    public const byte PflagVoiceOnly = 1;
    public const byte PflagPaused = 2;

    /// <summary>A stamp that says nothing: no runs.</summary>
    public static readonly BgmStampValue Unknown = default;

    public static bool TryDecode(ReadOnlySpan<byte> data, int packetFrames, out BgmStampValue value)
    {
        value = default;
        if (data.Length < HeaderBytes) return false;
        byte runs = data[1];
        if (runs > BgmStampValue.MaxRuns || data.Length != HeaderBytes + runs * RunBytes) return false;
        value.Pflags = data[0];
        value.Runs = runs;
        int prevStart = -1;
        for (int i = 0; i < runs; i++)
        {
            var s = data.Slice(HeaderBytes + i * RunBytes, RunBytes);
            var run = new BgmStampRun
            {
                Rflags = s[0],
                Rev = s[1],
                StartFrame = BinaryPrimitives.ReadUInt16LittleEndian(s.Slice(2)),
                SongTag = BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(4)),
                SegStart = BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(8)),
                Offset = BinaryPrimitives.ReadUInt32LittleEndian(s.Slice(12)),
                Gain = BinaryPrimitives.ReadSingleLittleEndian(s.Slice(16)),
            };
            // Runs must start inside the packet, in order; the first at frame 0.
            if (i == 0 ? run.StartFrame != 0 : run.StartFrame <= prevStart) return false;
            if (packetFrames > 0 && run.StartFrame >= packetFrames) return false;
            if (!float.IsFinite(run.Gain)) return false;
            prevStart = run.StartFrame;
            if (i == 0) value.Run0 = run; else value.Run1 = run;
        }
        return true;
    }

    public static int Encode(in BgmStampValue value, Span<byte> dest)
    {
        int runs = Math.Min((int)value.Runs, BgmStampValue.MaxRuns);
        int len = HeaderBytes + runs * RunBytes;
        dest[0] = value.Pflags;
        dest[1] = (byte)runs;
        for (int i = 0; i < runs; i++)
        {
            var run = value[i];
            var s = dest.Slice(HeaderBytes + i * RunBytes, RunBytes);
            s[0] = run.Rflags;
            s[1] = run.Rev;
            BinaryPrimitives.WriteUInt16LittleEndian(s.Slice(2), run.StartFrame);
            BinaryPrimitives.WriteUInt32LittleEndian(s.Slice(4), run.SongTag);
            BinaryPrimitives.WriteUInt32LittleEndian(s.Slice(8), run.SegStart);
            BinaryPrimitives.WriteUInt32LittleEndian(s.Slice(12), run.Offset);
            BinaryPrimitives.WriteSingleLittleEndian(s.Slice(16), run.Gain);
        }
        return len;
    }

    /// <summary>
    /// Finds the run that holds <paramref name="frameInPacket"/>: songStart is the offset into the
    /// segment at that frame, songFrame the song position (segStart + songStart).
    /// </summary>
    public static bool TryLocate(in BgmStampValue value, int frameInPacket, out BgmStampRun run,
        out long songStart, out long songFrame)
    {
        run = default; songStart = 0; songFrame = 0;
        if (value.Runs == 0 || frameInPacket < 0) return false;
        run = value.Runs > 1 && frameInPacket >= value.Run1.StartFrame ? value.Run1 : value.Run0;
        songStart = run.Offset + (long)(frameInPacket - run.StartFrame);
        songFrame = run.SegStart + songStart;
        return true;
    }

    /// <summary>The stamp of the same packet with its first <paramref name="drop"/> frames cut off.</summary>
    public static BgmStampValue DropFront(in BgmStampValue value, int drop)
    {
        if (drop <= 0 || value.Runs == 0) return value;
        var v = value;
        if (v.Runs > 1 && drop >= v.Run1.StartFrame)
        {
            v.Run0 = v.Run1;
            v.Run1 = default;
            v.Runs = 1;
        }
        else if (v.Runs > 1)
        {
            v.Run1.StartFrame = (ushort)(v.Run1.StartFrame - drop);
        }
        v.Run0.Offset = ClampU32(v.Run0.Offset + (long)(drop - v.Run0.StartFrame));
        v.Run0.StartFrame = 0;
        return v;
    }

    /// <summary>
    /// Derives the stamp of a packet recovered by FEC that played the <paramref name="frames"/>
    /// frames before the carrier: the carrier's first run, moved back. It cannot be derived when
    /// the carrier has no stamp or its run begins inside that earlier packet.
    /// </summary>
    public static byte DeriveFecPrev(in BgmStampValue carrier, byte carrierSource, int frames, out BgmStampValue derived)
    {
        derived = Unknown;
        if (carrierSource == SourceNone) return SourceNone;
        if (carrierSource != SourceStamped || carrier.Runs == 0 || frames <= 0 || carrier.Run0.Offset < (uint)frames)
            return SourceFecUnderivable;
        derived.Pflags = carrier.Pflags;
        derived.Runs = 1;
        derived.Run0 = carrier.Run0;
        derived.Run0.StartFrame = 0;
        derived.Run0.Offset = carrier.Run0.Offset - (uint)frames;
        return SourceFecDerived;
    }

    /// <summary>32-bit tag of a song id (FNV-1a over its bytes); 0 for none.</summary>
    public static uint SongTagFromSoundId(byte[]? soundId)
    {
        if (soundId == null || soundId.Length == 0) return 0u;
        uint h = 2166136261u;
        foreach (byte b in soundId)
            h = (h ^ b) * 16777619u;
        return h == 0 ? 1u : h;
    }

    /// <summary>The same tag from the sound id in hex (SongIdentity.ToHex).</summary>
    public static uint SongTagFromSoundId(string? soundIdHex) =>
        string.IsNullOrEmpty(soundIdHex) ? 0u : SongTagFromSoundId(Convert.FromHexString(soundIdHex));

    public static uint ClampU32(long value) => value <= 0 ? 0u : value >= uint.MaxValue ? uint.MaxValue : (uint)value;

    public static string SourceName(byte source) => source switch
    {
        SourceNone => "none",
        SourceStamped => "stamped",
        SourceFecDerived => "fecDerived",
        SourceMalformed => "malformed",
        SourceFecUnderivable => "fecUnderivable",
        _ => $"unknown({source})",
    };

    public static string DescribePflags(byte pflags)
    {
        if (pflags == 0) return "";
        var parts = new List<string>();
        if ((pflags & PflagVoiceOnly) != 0) parts.Add("voiceOnly");
        if ((pflags & PflagPaused) != 0) parts.Add("paused");
        for (int bit = 2; bit < 8; bit++)
            if ((pflags & (1 << bit)) != 0) parts.Add($"bit{bit}");
        return string.Join(",", parts);
    }
}
