namespace PribeZa;

/// <summary>
/// Where the BGM the player reads stands in its segment: the segment's start frame in the song,
/// the frames read since (<see cref="Offset"/>) and the build rev they were made with. A play-wrap
/// (repeat) starts a new segment at the top of the song.
/// </summary>
internal struct BgmSegmentCursor
{
    public long SegStart { get; private set; }
    public long Offset { get; private set; }
    public uint Rev { get; private set; }

    /// <summary>A new segment from segStart (a play start or a seek), made by build.</summary>
    public void Begin(long segStart, uint build)
    {
        SegStart = segStart;
        Offset = 0;
        Rev = build;
    }

    /// <summary>
    /// Counts the frames delivered; when the song wrapped at wrapFrame inside them, the segment
    /// restarts at frame 0 and only the frames past the wrap count. revAfter is the build in force
    /// after the read.
    /// </summary>
    public void Advance(int deliveredFrames, int wrapFrame, uint revAfter)
    {
        if (wrapFrame >= 0)
        {
            SegStart = 0;
            Offset = deliveredFrames - wrapFrame;
        }
        else Offset += deliveredFrames;
        Rev = revAfter;
    }
}
