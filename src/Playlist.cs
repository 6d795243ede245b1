using System.Collections.Generic;
using System.Xml.Serialization;

namespace PribeZa;

/* A playlist as it is stored in its file */
public class Playlist
{
    /// 1: `songSettings` + `imported` (no `prepared`).
    /// 2: first field becomes `version` (pre-version files had `imported` first).
    /// 3: adds `prepared` (pre-staged songs the item falls back to), keyed by path.
    /// 4: same `path` appears more than once in `songs`/`songSettings` (each is its own
    ///    item; `prepared` then keeps just one pre-staged file per path).
    /// 5: adds `entryPlans` (parallel to `songs`, index-aligned) carrying the per-entry
    ///    attributes that no longer live in the song file.
    public int version = 1;

    /// <summary>
    /// The name is written to the file like the other public fields; only Id is left out.
    /// </summary>
    public string name = "";

    // XML written as an array of file paths. `songSettings` holds the same entries, in the
    // same order and with matching paths; readers match them positionally.
    // Both must be populated by everyone who writes a playlist.
    public List<string> songs = new();
    /// <summary>
    /// A reader pairs songSettings[i] with songs[i], so adding, removing or reordering one list
    /// without the other misaligns volume and repeat for every later entry.
    /// </summary>
    public List<SongEntry> songSettings = new();

    // Per-entry attributes parallel to `songs` (index-aligned). Written as `<EntryPlan>`.
    public List<EntryPlan> entryPlans = new();

    // The folder of its first audio file (where an import put its audio); not written to the file.
    [XmlIgnore]
    public string? defaultAudioFolder => songs.Where(p => !p.StartsWith("dummy:", System.StringComparison.Ordinal))
        .Select(System.IO.Path.GetDirectoryName).FirstOrDefault();

    // Identifies the playlist at run time; not written to the file.
    [XmlIgnore]
    public string Id = "";

    /// <summary>
    /// Since version 4 the same path can appear twice, so an entry is identified by its position
    /// rather than by its path.
    /// </summary>
    public class SongEntry
    {
        // 🔁 (1 曲を永遠に繰り返す、指示書シートA F列). False: the old default.
        public bool repeat = false;
        public string path = "";
        /// <summary>
        /// A new entry plays at 0.8 unless its file gives another volume.
        /// </summary>
        public float volume = 0.8f;
    }

    /// The per-entry attributes that no song file can carry. Parallel to `songs`,
    /// index-aligned, with `path` naming the entry they belong to.
    public class EntryPlan
    {
        /// The planned playing time, in seconds.
        public int plannedSec;
        /// How far the guide's audio starts after the song's, in seconds.
        public double guideOffsetSec;
        /// 🎵 生成 settings, block-accurate audio metronome. `null`: the 付属データ column is
        /// empty; the playlist-wide metronome applies.
        public SongMetronome? metronome;
        /// Where playback of the entry starts, in milliseconds.
        public int startMs;
        /// <summary>
        /// The path repeats songs[i], so a misaligned plan can be spotted by comparing the two.
        /// </summary>
        public string path = "";
        /// The item's source: a second audio file played back in sync with the song. Empty
        /// when the song has none.
        public string guidePath = "";
        public string sourceUrl = "";
        public string sourceTitle = "";
        public string songTitle = "";
        public string stagingPattern = "";
        public string rowColor = "";
    }
}
