/*
 * Plain data holder for a playlist cursor and playback state, with public fields and no behaviour;
 * PlaylistId, PlaylistName and Path start empty, Index starts at -1 and NextPlayablePath starts
 * null.
 */
namespace PribeZa
{
    public sealed class BgmCursorSnapshot
    {
        public int Total;
        public bool IsDummy;
        public bool IsLooping;
        public int PlannedSec;
        public bool HasPrev;
        public bool HasNext;
        public bool SequentialPlay;
        public bool McActive;
        public bool McRunning;
        public int McRemainingMs;
        public int EntryRemainingMs;
        public int RemainingSec;
        public int TotalSec;
        public int ManualCount;
        public string NextPlayablePath;
        public string PlaylistId = "";
        public string PlaylistName = "";
        public int Index = -1;
        public string Path = "";
    }
}
