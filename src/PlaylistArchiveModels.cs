/*
 * Plain data types for a playlist archive, serialized with System.Text.Json: a manifest holds one
 * entry per row, and each entry points to optional audio, guide, lyrics, metronome and playback
 * details. Properties marked JsonIgnore hold local-only values and are never written to or read
 * from the JSON. The context and options types carry callbacks and folders into export and import.
 * The plan, preview and result types report counts, conflicts and warnings from each stage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.UI.Dispatching;

namespace PribeZa;

/// <summary>
/// Property initializers run before deserialization, so a manifest missing Format, Version or Name
/// keeps these defaults rather than null.
/// </summary>
public sealed class PlaylistArchiveManifest
{
    public string Format { get; set; } = "syncuesong-playlist";
    public int Version { get; set; } = 1;
    public string AppVersion { get; set; } = "";
    /// <summary>
    /// Set when the object is constructed; a deserialized value overwrites it.
    /// </summary>
    public DateTimeOffset ExportedAt { get; set; } = DateTimeOffset.Now;
    public string Name { get; set; } = "";
    public List<PlaylistArchiveEntry> Entries { get; set; } = new();
}

public sealed class PlaylistArchiveEntry
{
    public string? FileName { get; set; }
    public string? Name { get; set; }
    public PlaylistArchiveAudio? Audio { get; set; }
    public string? Title { get; set; }
    public PlaylistArchiveSettings? Settings { get; set; }
    public int PlannedSec { get; set; }
    public PlaylistArchiveGuide? Guide { get; set; }
    public PlaylistArchiveSource? Source { get; set; }
    public PlaylistArchiveSpeedKey? SpeedKey { get; set; }
    public PlaylistArchiveLyrics? Lyrics { get; set; }
    public string? StagingPattern { get; set; }
    public PlaylistArchiveMetronome? Metronome { get; set; }
    public string? RowColor { get; set; }
    /// <summary>
    /// Nullable, so an absent start time stays distinct from zero.
    /// </summary>
    public int? StartMs { get; set; }

    /// <summary>
    /// Not stored in the archive, so after import it is 0 until set in code.
    /// </summary>
    [JsonIgnore]
    public double LyricsOffsetSeconds { get; set; }

    /// <summary>
    /// Defaults to "song" when the JSON omits it.
    /// </summary>
    public string Kind { get; set; } = "song";

    [JsonIgnore]
    public string LocalPath { get; set; } = "";

    [JsonIgnore]
    public string LyricsSourceKey { get; set; } = "";
}

public sealed class PlaylistArchiveAudio
{
    public long Size { get; set; }
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

public sealed class PlaylistArchiveSettings
{
    public bool Repeat { get; set; }
    /// <summary>
    /// A missing Volume in the JSON yields 0.8, not 0.
    /// </summary>
    public float Volume { get; set; } = 0.8f;
}

public sealed class PlaylistArchiveGuide
{
    public PlaylistArchiveAudio? Audio { get; set; }
    public double OffsetSec { get; set; }
    public string FileName { get; set; } = "";

    [JsonIgnore]
    public string LocalPath { get; set; } = "";
}

public sealed class PlaylistArchiveSource
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
}

public sealed class PlaylistArchiveSpeedKey
{
    public int KeySemitones { get; set; }
    public int SpeedPercent { get; set; } = 100;
}

public sealed class PlaylistArchiveMetronome
{
    public bool Enabled { get; set; }
    public double Bpm { get; set; }
    public double StartSec { get; set; }
    public int AnalyzerRev { get; set; }

    /// <summary>
    /// Returns null for a null input, so an entry without a metronome serializes no metronome
    /// object.
    /// </summary>
    public static PlaylistArchiveMetronome? From(SongMetronome? metronome)
    {
        if (metronome == null) return null;
        return new PlaylistArchiveMetronome
        {
            Enabled = metronome.enabled,
            Bpm = metronome.bpm,
            StartSec = metronome.startSec,
            BeatsPerBar = metronome.beatsPerBar,
            Volume = metronome.volume,
            SelfOnly = metronome.selfOnly,
            AnalyzerRev = metronome.analyzerRev,
            Edited = string.IsNullOrEmpty(metronome.edited)
                ? new List<string>()
                : new List<string>(metronome.edited.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        };
    }

    public SongMetronome ToSong()
    {
        var song = new SongMetronome
        {
            enabled = Enabled,
            bpm = Bpm,
            startSec = StartSec,
            beatsPerBar = BeatsPerBar,
            volume = Volume,
            selfOnly = SelfOnly,
            analyzerRev = AnalyzerRev
        };
        // Guards against Edited being null after deserializing an explicit JSON null.
        foreach (string field in Edited ?? new List<string>())
        {
            // Only these three names reach MarkEdited; any other value, such as "volume", is
            // silently dropped, so ["bpm","volume"] marks only bpm.
            if (field is "bpm" or "start" or "meter")
                song.MarkEdited(field);
        }
        // The Normalized() result is returned, not the object built above.
        return song.Normalized();
    }

    /// <summary>
    /// These properties are declared after the methods but are still part of the serialized shape,
    /// and their defaults (4 beats, 0.8 volume, SelfOnly true) fill in when the JSON omits them.
    /// </summary>
    public int BeatsPerBar { get; set; } = 4;
    public float Volume { get; set; } = 0.8f;
    public bool SelfOnly { get; set; } = true;
    public List<string> Edited { get; set; } = new();
}

public sealed class PlaylistArchiveLyrics
{
    public string? Karaoke { get; set; }
    public string? Staging { get; set; }
    public string Key { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class PlaylistArchiveContext
{
    /// <summary>
    /// Every callback is optional and init-only, so callers must check each for null before
    /// invoking it.
    /// </summary>
    public Func<string, bool>? IsLyricsEditing { get; init; }
    public Func<string, string>? ResolveLyricsKey { get; init; }
    public Func<string, double>? LyricsOffset { get; init; }
    public Func<string, double, string>? ShiftLyrics { get; init; }
    public Action<string>? DetachLyricsLink { get; init; }
    public string LyricsDirectory { get; init; } = "";
    /// <summary>
    /// Defaults to an empty array, so enumerating it never needs a null check.
    /// </summary>
    public IReadOnlyList<string> ExistingAudioPaths { get; init; } = Array.Empty<string>();
}

public sealed class PlaylistArchiveImportOptions
{
    public Action? BeginCommit { get; init; }
    public string AudioFolder { get; init; } = "";
    /// <summary>
    /// True unless the caller opts out.
    /// </summary>
    public bool ReplaceLyrics { get; init; } = true;
}

public sealed class PlaylistArchiveExportPlan
{
    internal Func<string, double, string>? ShiftLyrics { get; init; }
    public long AudioBytes { get; internal set; }
    /// <summary>
    /// Counts distinct keys in AudioSources, not entries, so two entries sharing one audio path
    /// count once.
    /// </summary>
    public int AudioCount => AudioSources.Count;
    public PlaylistArchiveManifest Manifest { get; init; } = new();
    /// <summary>
    /// Keys compare case-insensitively, so paths differing only in letter case collapse into a
    /// single source.
    /// </summary>
    internal Dictionary<string, string> AudioSources { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Uses the same case-insensitive key rule as AudioSources.
    /// </summary>
    internal Dictionary<string, (string, double)> TextSources { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Warnings { get; } = new();
}

public sealed class PlaylistArchivePreview
{
    public long AudioBytes { get; internal set; }
    public long ExtractBytes { get; internal set; }
    public int AudioCount { get; internal set; }
    /// <summary>Audio files with no same file on hand, which import has to extract.</summary>
    public int UnresolvedCount { get; internal set; }
    /// <summary>The largest of those files.</summary>
    public long MaxReferencedAudioBytes { get; internal set; }
    public string ZipPath { get; init; } = "";
    public PlaylistArchiveManifest Manifest { get; init; } = new();
    internal string ManifestHash { get; init; } = "";
    public List<string> LyricsConflicts { get; } = new();
    public List<string> Warnings { get; } = new();
}

public sealed class PlaylistArchiveImportResult
{
    public int ReusedAudio { get; internal set; }
    public int ExtractedAudio { get; internal set; }
    public int WrittenLyrics { get; internal set; }
    public int SkippedDuplicates { get; internal set; }
    public List<PlaylistArchiveEntry> Entries { get; } = new();
    public List<string> CreatedFiles { get; } = new();
    public List<string> Warnings { get; } = new();
}
