/*
 * Coordinates exporting a playlist to an archive file and importing one back, wrapping the
 * PlaylistArchive calls with app state: the playlist store, per-song speed and key settings,
 * lyrics links and dispatch to the UI thread. A caller first takes the lease from Enter. For
 * export it then runs CaptureExport, BuildExportPlan and ExportTo in that order. For import it
 * runs CreateContext, Preview, Import and Commit, and Import's commit step rechecks RequireImport
 * on the UI thread. The busy flag, shared by Enter, IsBusy and Lease, is the only state the class
 * holds itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.UI.Dispatching;

namespace PribeZa;

internal static class PlaylistArchiveService
{
    /// <summary>
    /// 0 when idle and 1 while a lease is held; it is written only through Interlocked.
    /// </summary>
    private static int busy;

    public static bool IsBusy => Volatile.Read(ref busy) != 0;

    public static IDisposable Enter()
    {
        // CompareExchange moves busy from 0 to 1 atomically, so a second concurrent Enter sees 1
        // and throws instead of starting another export or import; disposing the returned Lease
        // sets it back to 0.
        if (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
            throw new InvalidOperationException("プレイリストの書き出し・取り込みが進行中です");
        return new Lease();
    }

    public static (string Name, List<PlaylistArchiveEntry> Entries, string LyricsDirectory) CaptureExport(string? selector)
    {
        PlaylistStore store = PlaylistStore.Instance;
        if (!store.CanExport)
            throw new InvalidOperationException("プレイリストを書き出せません");
        // A non-empty selector is tried first as a snapshot key and then as a name, taking the
        // first name match; a null or empty selector asks GetSnapshot(null).
        Playlist? playlist = !string.IsNullOrEmpty(selector)
            ? store.GetSnapshot(selector) ?? store.FindByName(selector).FirstOrDefault()
            : store.GetSnapshot(null);
        if (playlist == null)
            throw new ArgumentException("プレイリストが見つかりません");
        // The callback looks up the saved speed and key for each song path; a song with no saved
        // entry gets null.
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
        // Each entry is updated in place with its resolved lyrics key and offset before the plan
        // is built, so the plan reads those values.
        foreach (PlaylistArchiveEntry entry in snapshot.Entries)
        {
            LyricsResolution resolution = links.Resolve(PlaylistArchive.SongKey(entry));
            entry.LyricsSourceKey = resolution.LyricsKey;
            entry.LyricsOffsetSeconds = resolution.OffsetSeconds;
        }
        PlaylistArchiveExportPlan plan = PlaylistArchive.BuildExportPlan(snapshot.Name, snapshot.Entries, snapshot.LyricsDirectory,
            LyricsTimeline.ShiftTimestamps);
        // An assembly with no version gives an empty string.
        plan.Manifest.AppVersion = typeof(App).Assembly.GetName().Version?.ToString() ?? "";
        return plan;
    }

    public static IReadOnlyList<string> ExportTo(PlaylistArchiveExportPlan plan, string path, IProgress<long>? progress,
        CancellationToken token)
    {
        path = Path.GetFullPath(path);
        // Rejects a target that, after full-path normalization and ignoring case, equals any audio
        // or lyrics source, or whose name plus ".tmp" equals a source.
        if (plan.AudioSources.Values.Concat(plan.TextSources.Values.Select(s => s.Item1)).Any(p =>
                string.Equals(Path.GetFullPath(p), path, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetFullPath(p), path + ".tmp", StringComparison.OrdinalIgnoreCase)))
            throw new IOException("音源・歌詞のファイルと同じ場所には書き出せません");
        LibraryPathSafety.RejectReparseAncestors(path);
        LibraryPathSafety.RejectReparseAncestors(path + ".tmp");
        // warnings starts empty and is replaced by the Export result inside the write callback; if
        // Export throws, the exception leaves ExportTo.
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
        // For an overwrite, this gathers the target's songs minus "dummy:" entries plus each entry
        // plan's guidePath, then drops empty values and case-insensitive duplicates. For example,
        // songs a.wav, dummy:1 and A.WAV with guide g.wav give a.wav and g.wav.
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
                // The link file and its .tmp and .bak names are checked before removal; a failed
                // TryRemoveLink surfaces as an IOException carrying its error text.
                LibraryPathSafety.RejectReparseAncestors(links.FilePath);
                LibraryPathSafety.RejectReparseAncestors(links.FilePath + ".tmp");
                LibraryPathSafety.RejectReparseAncestors(links.FilePath + ".bak");
                if (!links.TryRemoveLink(key, out string error))
                    throw new IOException(error);
            }
        };
    }

    public static string DefaultAudioFolder(string name)
    {
        string root = AppSetting.Instance.playListSetting.importAudioRoot;
        // A blank import root falls back to a Playlists folder under the resolved recording
        // folder.
        if (string.IsNullOrWhiteSpace(root))
            root = Path.Combine(RecordingFileNameBuilder.ResolveFolder(AppSetting.Instance.recordingSetting.folderPath), "Playlists");
        return Path.Combine(root, PlaylistArchive.SafeFolderName(name));
    }

    /// <summary>A folder the user picked, as the root under which the playlist gets its own folder.</summary>
    public static string SanitizeFolderPath(string name, string folder) =>
        Path.Combine(Path.GetFullPath(folder), PlaylistArchive.SafeFolderName(name));

    public static PlaylistArchivePreview Preview(string path, PlaylistArchiveContext context) =>
        PlaylistArchive.ReadPreview(path, context);

    /// <summary>Extracts the archive into the folder; commit runs (on the UI thread) before lyrics are written.</summary>
    public static PlaylistArchiveImportResult Import(string path, string? overwriteId, string folder, bool replaceLyrics,
        IProgress<long>? progress, CancellationToken token, Action commit, PlaylistArchiveContext context)
    {
        // The archive is read again here rather than reusing an earlier Preview result.
        var preview = PlaylistArchive.ReadPreview(path, context);
        return PlaylistArchive.Extract(preview, new PlaylistArchiveImportOptions
        {
            AudioFolder = folder,
            ReplaceLyrics = replaceLyrics,
            BeginCommit = () =>
            {
                // The store conditions are rechecked on the UI thread before the caller's commit
                // runs; if the overwrite target is gone or the limit is reached, the exception
                // leaves BeginCommit and commit is not called.
                OnUi(() => { RequireImport(overwriteId); return true; });
                commit();
            },
        }, context, progress, token);
    }

    /// <summary>
    /// Throws when the store is read-only, when a new playlist would exceed the limit, or when the
    /// overwrite target no longer exists; Commit calls it again.
    /// </summary>
    public static void RequireImport(string? overwriteId)
    {
        PlaylistStore store = PlaylistStore.Instance;
        if (store.IsReadOnly)
            throw new InvalidOperationException("設定を読み込めなかったため、プレイリストを取り込めません");
        if (overwriteId == null && !store.CanCreateMore)
            throw new InvalidOperationException("プレイリスト数の上限に達しています");
        if (overwriteId != null && store.GetSnapshot(overwriteId) == null)
            throw new InvalidOperationException("上書き先が削除されました");
    }

    public static Playlist Commit(PlaylistArchiveImportResult result, string name, string? overwriteId, string folder)
    {
        RequireImport(overwriteId);
        PlaylistStore store = PlaylistStore.Instance;
        LSSS_Player.Current?.PrepareArchiveCommit();
        Playlist playlist = overwriteId == null
            ? store.CreateFrom(name, result.Entries)
            : store.ReplaceContents(overwriteId, result.Entries);
        AppSetting.PlayListSetting settings = AppSetting.Instance.playListSetting;
        // A song gets settings only when it has a speed and key and no existing entry, so existing
        // entries are kept. When Settings is null, the volume is 0.8 and repeat is false.
        foreach (PlaylistArchiveEntry entry in result.Entries.Where(r => r.Kind == "song" && r.SpeedKey != null))
        {
            if (settings.GetSongEntry(entry.LocalPath) == null)
                settings.SetSongSettings(entry.LocalPath, entry.Settings?.Volume ?? 0.8f, entry.Settings?.Repeat ?? false,
                    entry.SpeedKey!.SpeedPercent, entry.SpeedKey.KeySemitones);
        }
        // Stores the parent of the chosen folder as the next import root, trimming a trailing
        // separator first so that C:\Music\Live\ yields C:\Music rather than C:\Music\Live.
        settings.importAudioRoot = Path.GetDirectoryName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)) ?? "";
        store.SetCurrent(playlist.Id);
        // A failed settings save becomes a warning; the playlist change made above is kept.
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
        // Throws when no main dispatcher exists; otherwise UiInvoke.Run receives an enqueue
        // function and whether the current thread already has UI access.
        DispatcherQueue dispatcher = App.MainDispatcherQueue ?? throw new InvalidOperationException("UI dispatcher not available");
        return PribeZa.Mcp.UiInvoke.Run(run => dispatcher.TryEnqueue(() => run()), dispatcher.HasThreadAccess, action, 10000);
    }

    private sealed class Lease : IDisposable
    {
        /// <summary>
        /// Clears the busy flag so the next Enter can succeed.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref busy, 0);
    }
}

// PlaylistRelinkCandidate: built from PlaylistRelink.cs.
