namespace PribeZa;

/// <summary>
/// Plans the position marks sent with each native BGM program write: a mark at the first frame of
/// a write whenever the native side may not know where the program stands (the first write of a
/// program generation, or after a short write), and a mark where the song wraps inside the write.
/// </summary>
internal struct BgmProgramMarkWriter
{
    /// <summary>A mark that places the write's frames in their segment.</summary>
    public const int KindPosition = 0;
    /// <summary>A mark where a new segment (the song's top after a wrap) begins.</summary>
    public const int KindSegmentStart = 1;

    private int anchoredGeneration;
    private bool anchored;

    /// <summary>Fills plans for one write of frames; returns how many marks there are.</summary>
    public int Plan(int generation, int frames, long segStart, long offset, int wrapFrame,
        BgmProgramMarkPlan[] plans, uint rev, uint nextRev)
    {
        int n = 0;
        if (!anchored || anchoredGeneration != generation)
            plans[n++] = new BgmProgramMarkPlan
            {
                FrameInWrite = 0, Kind = KindPosition, SegStart = (uint)segStart, Offset = (uint)offset, Rev = rev,
            };
        if (wrapFrame >= 0 && wrapFrame < frames && n < plans.Length)
            plans[n++] = new BgmProgramMarkPlan
            {
                FrameInWrite = wrapFrame, Kind = KindSegmentStart, SegStart = 0, Offset = 0, Rev = nextRev,
            };
        return n;
    }

    /// <summary>After the write: a whole write leaves the program placed; a short one asks for a
    /// new position mark next time.</summary>
    public void Commit(int generation, int frames, int written, int wrapFrame)
    {
        anchored = written == frames;
        anchoredGeneration = generation;
    }
}
