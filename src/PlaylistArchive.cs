using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.UI.Dispatching;

namespace PribeZa;

public sealed class PlaylistArchiveManifest
{
    public string Format { get; set; } = "syncuesong-playlist";
    public int Version { get; set; } = 1;
    public string AppVersion { get; set; } = "";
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
    public int? StartMs { get; set; }

    [JsonIgnore]
    public double LyricsOffsetSeconds { get; set; }

    /// <summary>
    /// Entries default to "song"; only song entries have their speed/key settings restored on
    /// import.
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
    /// Edited is stored as a comma-separated string on SongMetronome and as a list in the archive;
    /// for example "bpm, start," becomes ["bpm","start"].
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
        // Only the known field names "bpm", "start" and "meter" are restored; anything else from
        // an archive is ignored.
        foreach (string field in Edited ?? new List<string>())
        {
            if (field is "bpm" or "start" or "meter")
                song.MarkEdited(field);
        }
        // Archive values are not trusted as-is; Normalized() is the last step after the fields are
        // set.
        return song.Normalized();
    }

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
    public Func<string, bool>? IsLyricsEditing { get; init; }
    public Func<string, string>? ResolveLyricsKey { get; init; }
    public Func<string, double>? LyricsOffset { get; init; }
    public Func<string, double, string>? ShiftLyrics { get; init; }
    public Action<string>? DetachLyricsLink { get; init; }
    public string LyricsDirectory { get; init; } = "";
    public IReadOnlyList<string> ExistingAudioPaths { get; init; } = Array.Empty<string>();
}

public sealed class PlaylistArchiveImportOptions
{
    public Action? BeginCommit { get; init; }
    public string AudioFolder { get; init; } = "";
    public bool ReplaceLyrics { get; init; } = true;
}

public sealed class PlaylistArchiveExportPlan
{
    internal Func<string, double, string>? ShiftLyrics { get; init; }
    public long AudioBytes { get; internal set; }
    public int AudioCount => AudioSources.Count;
    public PlaylistArchiveManifest Manifest { get; init; } = new();
    /// <summary>
    /// Sources are keyed case-insensitively, so two entries that refer to the same file differing
    /// only in case are packed once.
    /// </summary>
    internal Dictionary<string, string> AudioSources { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal Dictionary<string, (string, double)> TextSources { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Warnings { get; } = new();
}

public sealed class PlaylistArchivePreview
{
    public long AudioBytes { get; internal set; }
    public long ExtractBytes { get; internal set; }
    public int AudioCount { get; internal set; }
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

internal static class PlaylistArchiveService
{
    private static int busy;

    public static bool IsBusy => Volatile.Read(ref busy) != 0;

    public static IDisposable Enter()
    {
        // Only one export or import may run at a time; a second caller gets an exception instead
        // of waiting, and the returned lease clears the flag when disposed.
        if (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
            throw new InvalidOperationException("プレイリストの書き出し・取り込みが進行中です");
        return new Lease();
    }

    public static (string Name, List<PlaylistArchiveEntry> Entries, string LyricsDirectory) CaptureExport(string? selector)
    {
        PlaylistStore store = PlaylistStore.Instance;
        if (!store.CanExport)
            throw new InvalidOperationException("プレイリストを書き出せません");
        // A selector is tried first as a snapshot id and then as a playlist name, taking the first
        // name match; a null or empty selector means the current playlist.
        Playlist? playlist = !string.IsNullOrEmpty(selector)
            ? store.GetSnapshot(selector) ?? store.FindByName(selector).FirstOrDefault()
            : store.GetSnapshot(null);
        if (playlist == null)
            throw new ArgumentException("プレイリストが見つかりません");
        List<PlaylistArchiveEntry> entries = PlaylistStore.ToArchive(playlist, path =>
        {
            var song = AppSetting.Instance.playListSetting.GetSongEntry(path);
            return song != null
                ? new PlaylistArchiveSpeedKey { SpeedPercent = song.speedPercent, KeySemitones = song.keySemitones }
                : null;
        });
        return (playlist.name, entries, Path.Combine(AppSetting.CurrentSettingDir, "Lyrics"));
    }

    public static PlaylistArchiveExportPlan BuildExportPlan((string Name, List<PlaylistArchiveEntry> Entries, string LyricsDirectory) snapshot)
    {
        var links = new LyricsLinkStore(snapshot.LyricsDirectory);
        // The lyrics key and offset are resolved up front and stored on the entries, because both
        // properties are JsonIgnore'd and are only needed while the plan is being built.
        foreach (PlaylistArchiveEntry entry in snapshot.Entries)
        {
            LyricsResolution resolution = links.Resolve(PlaylistArchive.SongKey(entry));
            entry.LyricsSourceKey = resolution.LyricsKey;
            entry.LyricsOffsetSeconds = resolution.OffsetSeconds;
        }
        PlaylistArchiveExportPlan plan = PlaylistArchive.BuildExportPlan(snapshot.Name, snapshot.Entries, snapshot.LyricsDirectory,
            LyricsTimeline.ShiftTimestamps);
        plan.Manifest.AppVersion = typeof(App).Assembly.GetName().Version?.ToString() ?? "";
        return plan;
    }

    public static IReadOnlyList<string> ExportTo(PlaylistArchiveExportPlan plan, string path, IProgress<long>? progress,
        CancellationToken token)
    {
        path = Path.GetFullPath(path);
        // An archive written over one of the files it reads from would corrupt its own input, so
        // every audio and lyrics source is compared against both the target and the ".tmp" file
        // used while writing it.
        if (plan.AudioSources.Values.Concat(plan.TextSources.Values.Select(s => s.Item1)).Any(p =>
                string.Equals(Path.GetFullPath(p), path, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetFullPath(p), path + ".tmp", StringComparison.OrdinalIgnoreCase)))
            throw new IOException("音源・歌詞のファイルと同じ場所には書き出せません");
        // Both the final path and its temporary sibling are checked, since the write touches each
        // of them.
        LibraryPathSafety.RejectReparseAncestors(path);
        LibraryPathSafety.RejectReparseAncestors(path + ".tmp");
        // Assigned inside the write callback; it stays empty if the callback never runs.
        IReadOnlyList<string> warnings = Array.Empty<string>();
        AtomicFile.Write(path, stream =>
        {
            warnings = PlaylistArchive.Export(plan, stream, progress, token);
        }, false);
        return warnings;
    }

    public static PlaylistArchiveContext CreateContext(Playlist? overwrite = null)
    {
        string lyricsDirectory = Path.Combine(AppSetting.CurrentSettingDir, "Lyrics");
        var links = new LyricsLinkStore(lyricsDirectory);
        // Dummy song rows and empty guide paths are excluded, and the paths are deduplicated
        // case-insensitively, leaving the real audio files the overwritten playlist already refers
        // to.
        IReadOnlyList<string> existing = overwrite != null
            ? overwrite.songs.Where(p => !p.StartsWith("dummy:", StringComparison.Ordinal))
                .Concat(overwrite.entryPlans.Select(p => p.guidePath))
                .Where(p => !string.IsNullOrEmpty(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList()
            : Array.Empty<string>();
        return new PlaylistArchiveContext
        {
            LyricsDirectory = lyricsDirectory,
            ExistingAudioPaths = existing,
            ResolveLyricsKey = key => links.Resolve(key).LyricsKey,
            LyricsOffset = key => links.Resolve(key).OffsetSeconds,
            ShiftLyrics = LyricsTimeline.ShiftTimestamps,
            IsLyricsEditing = key => OnUi(() =>
            {
                LyricsManager manager = LyricsManager.Instance;
                return manager.IsEditing && (LyricsKeys.Same(manager.CurrentSongKey, key) ||
                    LyricsKeys.Same(manager.CurrentLyricsKey, links.Resolve(key).LyricsKey));
            }),
            DetachLyricsLink = key =>
            {
                // The link file is rewritten through ".tmp" and ".bak" siblings, so all three
                // paths are checked before anything is removed.
                LibraryPathSafety.RejectReparseAncestors(links.FilePath);
                LibraryPathSafety.RejectReparseAncestors(links.FilePath + ".tmp");
                LibraryPathSafety.RejectReparseAncestors(links.FilePath + ".bak");
                // A failed removal becomes an IOException, so callers handle it like any other
                // file error.
                if (!links.TryRemoveLink(key, out string error))
                    throw new IOException(error);
            }
        };
    }

    public static string DefaultAudioFolder(string name)
    {
        string root = AppSetting.Instance.playListSetting.importAudioRoot;
        // With no import root saved, the recordings folder plus "Playlists" is used, and each
        // playlist gets its own sanitized subfolder.
        if (string.IsNullOrWhiteSpace(root))
            root = Path.Combine(RecordingFileNameBuilder.ResolveFolder(AppSetting.Instance.recordingSetting.folderPath), "Playlists");
        return Path.Combine(root, PlaylistArchive.SafeFolderName(name));
    }

    public static void RequireImport(string? overwriteId)
    {
        PlaylistStore store = PlaylistStore.Instance;
        if (store.IsReadOnly)
            throw new InvalidOperationException("設定を読み込めなかったため、プレイリストを取り込めません");
        // Create and overwrite have different preconditions: creating needs spare capacity, and
        // overwriting needs the target to still exist.
        if (overwriteId == null && !store.CanCreateMore)
            throw new InvalidOperationException("プレイリスト数の上限に達しています");
        if (overwriteId != null && store.GetSnapshot(overwriteId) == null)
            throw new InvalidOperationException("上書き先が削除されました");
    }

    public static Playlist Commit(PlaylistArchiveImportResult result, string name, string? overwriteId, string folder)
    {
        // Checked again at commit time because the store may have changed while the archive was
        // being extracted.
        RequireImport(overwriteId);
        PlaylistStore store = PlaylistStore.Instance;
        // The player is prepared before the store changes and refreshed only afterwards, so it
        // never sees a half-replaced playlist.
        LSSS_Player.Current?.PrepareArchiveCommit();
        Playlist playlist = overwriteId == null
            ? store.CreateFrom(name, result.Entries)
            : store.ReplaceContents(overwriteId, result.Entries);
        AppSetting.PlayListSetting settings = AppSetting.Instance.playListSetting;
        // Per-song speed/key settings come only from song entries that carry them, and they never
        // overwrite settings the user already has for that file. Missing volume and repeat fall
        // back to 0.8 and false.
        foreach (PlaylistArchiveEntry entry in result.Entries.Where(r => r.Kind == "song" && r.SpeedKey != null))
        {
            if (settings.GetSongEntry(entry.LocalPath) == null)
                settings.SetSongSettings(entry.LocalPath, entry.Settings?.Volume ?? 0.8f, entry.Settings?.Repeat ?? false,
                    entry.SpeedKey!.SpeedPercent, entry.SpeedKey.KeySemitones);
        }
        // The parent of the chosen folder is remembered, so the next import proposes a sibling
        // folder, for example "D:\\Music\\Playlists\\A\\" becomes "D:\\Music\\Playlists".
        settings.importAudioRoot = Path.GetDirectoryName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)) ?? "";
        store.SetCurrent(playlist.Id);
        // By this point the playlist itself has already been committed, so a failed settings save
        // is only reported as a warning and not thrown.
        try
        {
            AppSetting.Instance.SaveChecked();
        }
        catch (Exception ex)
        {
            result.Warnings.Add("プレイリストは保存しましたが、速度・キーなどの設定を保存できませんでした: " + ex.Message);
        }
        LSSS_Player.Current?.RefreshAfterArchiveImport(overwriteId, result.Entries);
        return playlist;
    }

    public static T OnUi<T>(Func<T> action)
    {
        DispatcherQueue dispatcher = App.MainDispatcherQueue ?? throw new InvalidOperationException("UI dispatcher not available");
        // Runs directly when already on the UI thread and otherwise queues the call, with a 10000
        // limit passed along.
        return PribeZa.Mcp.UiInvoke.Run(run => dispatcher.TryEnqueue(() => run()), dispatcher.HasThreadAccess, action, 10000);
    }

    private sealed class Lease : IDisposable
    {
        /// <summary>
        /// Resets unconditionally, so disposing the lease twice is harmless, but disposing it
        /// without holding it would free another caller's slot.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref busy, 0);
    }
}

// PlaylistRelinkCandidate: built from PlaylistRelink.cs (the same record stood here too).
