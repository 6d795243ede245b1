/*
 * Export and import share one zip layout: uncompressed audio entries under audio/, and
 * manifest.json written last, carrying each file's SHA-256 and the lyrics inline. BuildExportPlan
 * records the rows, packs each audio file once and picks lyrics files; Export streams the audio,
 * then fills hashes and lyrics into the manifest before serialising it. ReadPreview counts and
 * sizes what must be extracted. Extract rejects the archive if the manifest's hash changed since
 * that preview, reuses matching local files, writes the rest through .tmp files, and writes lyrics
 * last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa;

/// <summary>
/// The playlist archive: one zip holding manifest.json (the rows, with the lyrics inline) and
/// the audio files under audio/. Export packs a plan built from a playlist; import previews an
/// archive, then extracts its audio into a folder and writes its lyrics.
/// </summary>
internal static class PlaylistArchive
{
    public const string ManifestName = "manifest.json";
    const string AudioDir = "audio/";
    /// <summary>
    /// ReadManifest refuses any manifest whose format differs from this string or whose version is
    /// above MaxVersion.
    /// </summary>
    const string FormatName = "syncuesong-playlist";
    const int MaxVersion = 1;

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Runs archive work off the UI thread.</summary>
    public static Task<T> RunWorker<T>(Func<T> work) =>
        Task.Factory.StartNew(work, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    /// <summary>The lyrics key of a row: the song file's name without extension (an MC row's name).</summary>
    public static string SongKey(PlaylistArchiveEntry entry) =>
        LyricsManager.MakeSongKey(!string.IsNullOrEmpty(entry.LocalPath) ? entry.LocalPath : entry.FileName ?? entry.Name ?? "");

    /// <summary>A playlist name as a folder/file name: forbidden characters become '_'.</summary>
    public static string SafeFolderName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each forbidden character is replaced one for one and trailing dots are dropped: "a/b."
        // becomes "a_b", and a name of only spaces or dots falls back to Playlist.
        var chars = (name ?? "").Trim().Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray();
        var safe = new string(chars).Trim().TrimEnd('.');
        return safe.Length == 0 ? "Playlist" : safe;
    }

    /// <summary>A typed playlist title, trimmed and cut to the store's length.</summary>
    public static string NormalizeTitle(string title) => PlaylistStore.NormalizeSongTitle(title ?? "").Trim();

    /// <summary>Free bytes on the drive of the folder.</summary>
    public static long AvailableBytes(string folder) =>
        new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!).AvailableFreeSpace;

    // ---- export ----

    public static PlaylistArchiveExportPlan BuildExportPlan(string name, List<PlaylistArchiveEntry> entries,
        string lyricsDirectory, Func<string, double, string> shiftLyrics)
    {
        var plan = new PlaylistArchiveExportPlan { ShiftLyrics = shiftLyrics, Manifest = new PlaylistArchiveManifest { Name = name } };
        // Keyed case-insensitively by local path, so a file used by several rows, or as both song
        // and guide, is packed once and all those rows share one PlaylistArchiveAudio.
        var byLocal = new Dictionary<string, PlaylistArchiveAudio>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            plan.Manifest.Entries.Add(entry);
            // Only song rows pack their own audio; a guide and lyrics are picked up for a row of
            // any kind.
            if (entry.Kind == "song" && !string.IsNullOrEmpty(entry.LocalPath))
                entry.Audio = AddAudio(plan, entry.LocalPath, byLocal);
            if (entry.Guide != null && !string.IsNullOrEmpty(entry.Guide.LocalPath))
                entry.Guide.Audio = AddAudio(plan, entry.Guide.LocalPath, byLocal);
            var songKey = SongKey(entry);
            // Lyrics may be read from another key (LyricsSourceKey), but they are stored under
            // this row's own song key, so import writes them back for this song.
            var lyricsKey = string.IsNullOrEmpty(entry.LyricsSourceKey) ? songKey : entry.LyricsSourceKey;
            var text = LyricsKeys.FilePath(lyricsDirectory, lyricsKey, LyricsKeys.TextExtension);
            if (songKey.Length > 0 && File.Exists(text))
            {
                entry.Lyrics = new PlaylistArchiveLyrics { Key = songKey };
                // Only the path and offset are kept; the text is read and shifted in Export. Rows
                // sharing a song key share one source, and the later row's offset wins.
                plan.TextSources[songKey] = (text, entry.LyricsOffsetSeconds);
            }
        }
        return plan;
    }

    static PlaylistArchiveAudio? AddAudio(PlaylistArchiveExportPlan plan, string localPath, Dictionary<string, PlaylistArchiveAudio> byLocal)
    {
        // A repeated path returns the earlier record, so its size is added to AudioBytes once.
        if (byLocal.TryGetValue(localPath, out var known)) return known;
        if (!File.Exists(localPath))
        {
            // A missing file leaves the row's Audio null and only adds a warning.
            plan.Warnings.Add("見つからない音源: " + Path.GetFileName(localPath));
            return null;
        }
        var size = new FileInfo(localPath).Length;
        var zipPath = AudioDir + Path.GetFileName(localPath);
        // Same names from different folders are numbered: a second song.mp3 is stored as
        // audio/song (2).mp3.
        for (int n = 2; plan.AudioSources.ContainsKey(zipPath); n++)
            zipPath = AudioDir + Path.GetFileNameWithoutExtension(localPath) + $" ({n})" + Path.GetExtension(localPath);
        plan.AudioSources[zipPath] = localPath;
        plan.AudioBytes += size;
        return byLocal[localPath] = new PlaylistArchiveAudio { Path = zipPath, Size = size };
    }

    /// <summary>Writes the archive: the audio (hashing it as it goes), then the manifest with the lyrics.</summary>
    public static IReadOnlyList<string> Export(PlaylistArchiveExportPlan plan, Stream stream, IProgress<long>? progress,
        CancellationToken token)
    {
        // Starts from the plan's warnings, so missing-audio notes from BuildExportPlan are
        // returned together with lyrics read failures.
        var warnings = new List<string>(plan.Warnings);
        var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        long done = 0;
        // leaveOpen keeps the caller's stream usable after the central directory is written when
        // this block ends.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            var buffer = new byte[81920];
            foreach (var (zipPath, localPath) in plan.AudioSources)
            {
                token.ThrowIfCancellationRequested();
                using var src = File.OpenRead(localPath);
                // Audio is stored without compression, and progress counts source bytes, the same
                // unit as plan.AudioBytes.
                using var dst = zip.CreateEntry(zipPath, CompressionLevel.NoCompression).Open();
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                int read;
                while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    dst.Write(buffer, 0, read);
                    sha.AppendData(buffer, 0, read);
                    done += read;
                    progress?.Report(done);
                }
                // Hex is lowercased here; FindExisting and Extract compare hashes ignoring case.
                hashes[zipPath] = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
            }
            // The manifest is filled only after the loop above because it needs the hashes
            // computed there.
            foreach (var entry in plan.Manifest.Entries)
            {
                if (entry.Audio != null && hashes.TryGetValue(entry.Audio.Path, out var h)) entry.Audio.Sha256 = h;
                if (entry.Guide?.Audio != null && hashes.TryGetValue(entry.Guide.Audio.Path, out var g)) entry.Guide.Audio.Sha256 = g;
                if (entry.Lyrics == null || !plan.TextSources.TryGetValue(entry.Lyrics.Key, out var source)) continue;
                try
                {
                    var text = File.ReadAllText(source.Item1);
                    entry.Lyrics.Text = plan.ShiftLyrics != null ? plan.ShiftLyrics(text, source.Item2) : text;
                    var dir = Path.GetDirectoryName(source.Item1) ?? "";
                    // The key is cut back out of the text file's name, so the karaoke and staging
                    // files are looked up beside it under the same key.
                    var key = Path.GetFileName(source.Item1)[..^LyricsKeys.TextExtension.Length];
                    var karaoke = LyricsKeys.FilePath(dir, key, LyricsKeys.KaraokeExtension);
                    var staging = LyricsKeys.FilePath(dir, key, LyricsKeys.StagingExtension);
                    if (File.Exists(karaoke)) entry.Lyrics.Karaoke = File.ReadAllText(karaoke);
                    if (File.Exists(staging)) entry.Lyrics.Staging = File.ReadAllText(staging);
                }
                catch (IOException ex)
                {
                    // If any of the three reads fails, the row's lyrics are dropped entirely
                    // rather than exported in part.
                    warnings.Add("歌詞を読めない (" + entry.Lyrics.Key + "): " + ex.Message);
                    entry.Lyrics = null;
                }
            }
            // Written last so that the hashes and lyrics set above are in it.
            using var manifest = zip.CreateEntry(ManifestName, CompressionLevel.Optimal).Open();
            JsonSerializer.Serialize(manifest, plan.Manifest, Json);
        }
        return warnings;
    }

    // ---- import ----

    static PlaylistArchiveManifest ReadManifest(ZipArchive zip, out string hash)
    {
        var entry = zip.GetEntry(ManifestName) ?? throw new InvalidDataException("プレイリストの書庫ではありません (" + ManifestName + " がない)");
        byte[] bytes;
        using (var s = entry.Open())
        using (var ms = new MemoryStream())
        {
            s.CopyTo(ms);
            bytes = ms.ToArray();
        }
        // The hash of the raw manifest bytes lets Extract detect that the archive changed after
        // ReadPreview; both calls produce the same uppercase hex.
        hash = Convert.ToHexString(SHA256.HashData(bytes));
        var manifest = JsonSerializer.Deserialize<PlaylistArchiveManifest>(bytes)
            ?? throw new InvalidDataException("書庫の目録を読めません");
        if (manifest.Format != FormatName) throw new InvalidDataException("プレイリストの書庫ではありません");
        if (manifest.Version > MaxVersion) throw new InvalidDataException("新しい版の書庫です。アプリを更新してください");
        // A manifest without an entries array becomes an empty list rather than null.
        manifest.Entries ??= new();
        foreach (var e in manifest.Entries)
            e.LocalPath = e.Kind == "mc" ? "dummy:" + (e.Name ?? "") : e.FileName ?? "";
        return manifest;
    }

    /// <summary>The distinct audio files the rows refer to (songs and guides).</summary>
    static IEnumerable<PlaylistArchiveAudio> ReferencedAudio(PlaylistArchiveManifest m) =>
        m.Entries.SelectMany(e => new[] { e.Audio, e.Guide?.Audio })
            .Where(a => a != null && !string.IsNullOrEmpty(a.Path))
            .GroupBy(a => a!.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()!);

    /// <summary>A file already on hand with the same name and size, if any.</summary>
    static string? FindExisting(PlaylistArchiveAudio audio, PlaylistArchiveContext context, string? folder)
    {
        var name = Path.GetFileName(audio.Path);
        // A candidate must match on file name and exact size; when the archive has a hash the
        // whole file is also hashed, so same-sized but different content is not reused.
        var candidates = context.ExistingAudioPaths.Where(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
        // ReadPreview passes no folder; Extract adds the destination folder as one more candidate.
        if (folder != null) candidates = candidates.Append(Path.Combine(folder, name));
        foreach (var p in candidates)
        {
            if (File.Exists(p) && new FileInfo(p).Length == audio.Size
                && (string.IsNullOrEmpty(audio.Sha256) || string.Equals(HashFile(p), audio.Sha256, StringComparison.OrdinalIgnoreCase)))
                return p;
        }
        return null;
    }

    static string HashFile(string path)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    public static PlaylistArchivePreview ReadPreview(string path, PlaylistArchiveContext context)
    {
        using var zip = ZipFile.OpenRead(path);
        var manifest = ReadManifest(zip, out var hash);
        var preview = new PlaylistArchivePreview { ZipPath = path, Manifest = manifest, ManifestHash = hash };
        // Each referenced file is counted once. AudioBytes totals all audio present in the
        // archive, while ExtractBytes and MaxReferencedAudioBytes cover only files with no local
        // match.
        foreach (var audio in ReferencedAudio(manifest))
        {
            var entry = zip.GetEntry(audio.Path);
            if (entry == null)
            {
                preview.Warnings.Add("書庫に音源がない: " + Path.GetFileName(audio.Path));
                continue;
            }
            preview.AudioCount++;
            preview.AudioBytes += entry.Length;
            if (FindExisting(audio, context, null) != null) continue;
            preview.UnresolvedCount++;
            preview.ExtractBytes += entry.Length;
            preview.MaxReferencedAudioBytes = Math.Max(preview.MaxReferencedAudioBytes, entry.Length);
        }
        foreach (var e in manifest.Entries.Where(e => e.Lyrics?.Text is { Length: > 0 }))
        {
            var key = SongKey(e);
            var local = LyricsKeys.FilePath(context.LyricsDirectory, context.ResolveLyricsKey?.Invoke(key) ?? key, LyricsKeys.TextExtension);
            // Only a local text under the resolved key whose content differs counts as a conflict;
            // identical text is not listed.
            if (File.Exists(local) && File.ReadAllText(local) != e.Lyrics!.Text) preview.LyricsConflicts.Add(key);
        }
        return preview;
    }

    public static PlaylistArchiveImportResult Extract(PlaylistArchivePreview preview, PlaylistArchiveImportOptions options,
        PlaylistArchiveContext context, IProgress<long>? progress = null, CancellationToken token = default)
    {
        var result = new PlaylistArchiveImportResult();
        using var zip = ZipFile.OpenRead(preview.ZipPath);
        var manifest = ReadManifest(zip, out var hash);
        // Ties this call to the manifest that was previewed; a swapped file throws before anything
        // is written.
        if (hash != preview.ManifestHash) throw new InvalidDataException("確認のあとで書庫が変わりました");
        var folder = Path.GetFullPath(options.AudioFolder);
        LibraryPathSafety.RejectReparseAncestors(folder);
        Directory.CreateDirectory(folder);
        var local = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        long done = 0;
        foreach (var audio in ReferencedAudio(manifest))
        {
            token.ThrowIfCancellationRequested();
            var zipEntry = zip.GetEntry(audio.Path);
            // Audio absent from the zip, already warned about in the preview, is skipped; its rows
            // fall back to a path below.
            if (zipEntry == null) continue;
            var existing = FindExisting(audio, context, folder);
            if (existing != null)
            {
                local[audio.Path] = existing;
                result.ReusedAudio++;
                continue;
            }
            // UniquePath numbers the name, so an unrelated file that already has it is not
            // overwritten.
            var dest = UniquePath(folder, Path.GetFileName(audio.Path));
            // Writing to .tmp and moving only after the hash matches keeps a partial or corrupt
            // file from ever sitting under the final name.
            var tmp = dest + ".tmp";
            try
            {
                using (var src = zipEntry.Open())
                using (var dst = File.Create(tmp))
                using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        dst.Write(buffer, 0, read);
                        sha.AppendData(buffer, 0, read);
                        done += read;
                        progress?.Report(done);
                    }
                    var got = Convert.ToHexString(sha.GetHashAndReset());
                    if (!string.IsNullOrEmpty(audio.Sha256) && !string.Equals(got, audio.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("音源が壊れています: " + Path.GetFileName(audio.Path));
                }
                File.Move(tmp, dest);
            }
            catch (InvalidDataException ex)
            {
                File.Delete(tmp);
                result.Warnings.Add(ex.Message);
                continue;
            }
            catch
            {
                File.Delete(tmp);
                throw;
            }
            local[audio.Path] = dest;
            result.CreatedFiles.Add(dest);
            result.ExtractedAudio++;
        }
        foreach (var e in manifest.Entries)
        {
            if (e.Kind != "mc")
                e.LocalPath = e.Audio != null && local.TryGetValue(e.Audio.Path, out var p) ? p : Path.Combine(folder, e.FileName ?? "");
            if (e.Guide != null)
                e.Guide.LocalPath = e.Guide.Audio != null && local.TryGetValue(e.Guide.Audio.Path, out var g) ? g : "";
            result.Entries.Add(e);
        }
        token.ThrowIfCancellationRequested();
        // Lyrics are written only after the last cancellation check and BeginCommit, so a
        // cancelled import writes no lyrics.
        options.BeginCommit?.Invoke();
        foreach (var e in result.Entries.Where(e => e.Lyrics?.Text is { Length: > 0 }))
            WriteLyrics(e, options, context, result);
        return result;
    }

    static string UniquePath(string folder, string fileName)
    {
        var path = Path.Combine(folder, fileName);
        // With song.mp3 taken the result is song (2).mp3, then song (3).mp3.
        for (int n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, Path.GetFileNameWithoutExtension(fileName) + $" ({n})" + Path.GetExtension(fileName));
        return path;
    }

    /// <summary>
    /// Writes a row's lyrics under its song key. A different local text is kept when asked, or
    /// else set aside as .bak first; a song whose lyrics are open in the editor is left alone.
    /// </summary>
    static void WriteLyrics(PlaylistArchiveEntry e, PlaylistArchiveImportOptions options, PlaylistArchiveContext context,
        PlaylistArchiveImportResult result)
    {
        var key = SongKey(e);
        // Nothing is written without a song key or a lyrics folder.
        if (key.Length == 0 || context.LyricsDirectory.Length == 0) return;
        var lyrics = e.Lyrics!;
        var text = LyricsKeys.FilePath(context.LyricsDirectory, key, LyricsKeys.TextExtension);
        try
        {
            if (File.Exists(text))
            {
                // Identical text counts as a duplicate. Different text is left unless
                // ReplaceLyrics is set, and even then not while the editor has this key open.
                if (File.ReadAllText(text) == lyrics.Text) { result.SkippedDuplicates++; return; }
                if (!options.ReplaceLyrics) return;
                if (context.IsLyricsEditing?.Invoke(key) == true)
                {
                    result.Warnings.Add("編集中の歌詞は置き換えませんでした: " + key);
                    return;
                }
                // The .bak is overwritten each time, so it keeps only the text most recently
                // replaced.
                File.Copy(text, text + ".bak", overwrite: true);
            }
            Directory.CreateDirectory(context.LyricsDirectory);
            WriteNew(text, lyrics.Text, result);
            if (lyrics.Karaoke != null) WriteNew(LyricsKeys.FilePath(context.LyricsDirectory, key, LyricsKeys.KaraokeExtension), lyrics.Karaoke, result);
            if (lyrics.Staging != null) WriteNew(LyricsKeys.FilePath(context.LyricsDirectory, key, LyricsKeys.StagingExtension), lyrics.Staging, result);
            // The song now has its own lyrics, so a link to other lyrics is removed.
            if (!string.Equals(context.ResolveLyricsKey?.Invoke(key) ?? key, key, StringComparison.OrdinalIgnoreCase))
                context.DetachLyricsLink?.Invoke(key);
            // Counted only when the main text and any karaoke and staging files were written
            // without an IOException.
            result.WrittenLyrics++;
        }
        catch (IOException ex)
        {
            result.Warnings.Add("歌詞を書けませんでした (" + key + "): " + ex.Message);
        }
    }

    static void WriteNew(string path, string content, PlaylistArchiveImportResult result)
    {
        // CreatedFiles lists only files that did not exist before, so it never names a lyrics file
        // that was replaced.
        bool existed = File.Exists(path);
        // UTF-8 without a byte-order mark.
        File.WriteAllText(path, content, new UTF8Encoding(false));
        if (!existed) result.CreatedFiles.Add(path);
    }
}
