namespace PribeZa;

/// <summary>
/// One run of a song position stamp: from <see cref="StartFrame"/> of its packet on, the audio is
/// song <see cref="SongTag"/> (BgmState rev <see cref="Rev"/>) at segment <see cref="SegStart"/>
/// plus <see cref="Offset"/> frames, at <see cref="Gain"/>.
/// </summary>
internal struct BgmStampRun
{
    public byte Rflags;
    public byte Rev;
    public ushort StartFrame;
    public uint SongTag;
    public uint SegStart;
    public uint Offset;
    public float Gain;
}

/// <summary>
/// The song position stamp carried by an audio packet (audio Key 15): packet flags and up to two
/// runs (a song change or segment jump inside one packet gives the second run).
/// </summary>
internal struct BgmStampValue
{
    public const int MaxRuns = 2;

    public byte Pflags;
    public byte Runs;
    public BgmStampRun Run0;
    public BgmStampRun Run1;

    public readonly BgmStampRun this[int index] => index == 0 ? Run0 : Run1;
}

/// <summary>
/// A planned program mark for the native BGM program write: at <see cref="FrameInWrite"/> of the
/// written frames, segment <see cref="SegStart"/> plus <see cref="Offset"/> begins (BgmState rev
/// <see cref="Rev"/>). Filled by the program mark writer, read by the native bridge.
/// </summary>
internal struct BgmProgramMarkPlan
{
    public int FrameInWrite;
    public int Kind;
    public uint SegStart;
    public uint Offset;
    public uint Rev;
}
