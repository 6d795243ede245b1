namespace PribeZa;

/// One playlist row as the Prepare layer reads it to collect its files.
///
/// Not anything about upload targets or warnings. Those are decided once by the planner,
/// so collection cannot disagree with staging about what warning level arises.
public readonly struct PlaylistEntrySnapshot
{
    /// <summary>
    /// The last three parameters are optional, so callers written before they existed still compile
    /// and get empty text and a start of zero.
    /// </summary>
    public PlaylistEntrySnapshot(
        string path, // original path; not resolved to point to staged data
        int plannedSec, // planned playing time, in seconds
        bool repeat, // 🔁. False: the song plays through exactly once. 指示書シートA F
        // The item's source: the guide track, played back in sync with the song.
        // Empty when the song has none. 指示書シートA D
        string guidePath,
        // How far the guide starts after the song, in seconds. 指示書シートA E
        double guideOffsetSec,
        string sourceUrl,
        string sourceTitle,
        string songTitle,
        string stagingPattern = "",
        string rowColor = "",
        int startMs = 0)
    {
        // A null row colour or staging pattern becomes empty; every other string is stored exactly
        // as given, null included.
        RowColor = rowColor ?? "";
        StartMs = startMs;
        // The path is kept unresolved so the Prepare layer still sees the original path and not
        // the staged copy.
        Path = path;
        PlannedSec = plannedSec;
        Repeat = repeat;
        GuidePath = guidePath;
        GuideOffsetSec = guideOffsetSec;
        SourceUrl = sourceUrl;
        SourceTitle = sourceTitle;
        SongTitle = songTitle;
        StagingPattern = stagingPattern ?? "";
    }

    public readonly string Path;
    public readonly int PlannedSec;
    public readonly bool Repeat;
    public readonly string GuidePath;
    public readonly double GuideOffsetSec;
    public readonly string SourceUrl;
    public readonly string SourceTitle;
    public readonly string SongTitle;
    public readonly string StagingPattern;
    public readonly string RowColor;
    public readonly int StartMs;
}
