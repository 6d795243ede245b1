using System.Diagnostics;
using System.IO;

namespace PribeZa;

/// <summary>
/// The song library: the files in the search folders (the Music folder and its subfolders, and the
/// folders of the playlist songs, or the folders the user listed), and finding among them the file
/// that is a given song again, by its SoundId (<see cref="SongIdentityCache"/>).
/// </summary>
internal sealed class SongLibraryIndex
{
    /// <summary>Files looked at in one search at most.</summary>
    public const int MaxFiles = 50_000;

    private static readonly Lazy<SongLibraryIndex> instance = new(() => new SongLibraryIndex(
        SongIdentityCache.Instance, () => SearchRoots(AppSetting.Instance.bgmFollowSetting?.searchFolders)));

    private readonly SongIdentityCache identity;
    private readonly Func<IReadOnlyList<SongSearchRoot>> roots;
    private readonly object sync = new();
    private readonly Dictionary<string, long> entries = new(StringComparer.OrdinalIgnoreCase);
    private SongLibrarySearchStats? lastSearch;
    private int searchCount;

    internal SongLibraryIndex(SongIdentityCache identity, Func<IReadOnlyList<SongSearchRoot>> roots)
    {
        this.identity = identity;
        this.roots = roots;
    }

    public static SongLibraryIndex Instance => instance.Value;

    /// <summary>Files seen in the search folders so far.</summary>
    public int EntryCount { get { lock (sync) return entries.Count; } }
    public int SearchCount => Volatile.Read(ref searchCount);
    public SongLibrarySearchStats? LastSearch { get { lock (sync) return lastSearch; } }

    /// <summary>The folders of the songs in the playlists.</summary>
    public IReadOnlyList<string> GetOpenedFolders()
    {
        var folders = new List<string>();
        foreach (var p in PlaylistStore.Instance.Playlists)
            foreach (var song in p.songs)
            {
                string? dir = Path.GetDirectoryName(song);
                if (!string.IsNullOrEmpty(dir) && !folders.Any(f => SongSearchFolderList.SameFolder(f, dir)))
                    folders.Add(dir);
            }
        return folders;
    }

    /// <summary>The search folders when the user listed none: the Music folder with its subfolders,
    /// then the playlist songs' folders alone.</summary>
    public static List<SongSearchRoot> BuildDefaultSearchRoots(List<SongSearchFolderSource>? sources = null)
    {
        var list = new List<SongSearchRoot>();
        string music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        if (!string.IsNullOrEmpty(music))
        {
            list.Add(new SongSearchRoot(music, true));
            sources?.Add(SongSearchFolderSource.Music);
        }
        foreach (string dir in Instance.GetOpenedFolders())
        {
            if (list.Any(r => SongSearchFolderList.SameFolder(r.Path, dir))) continue;
            list.Add(new SongSearchRoot(dir, false));
            sources?.Add(SongSearchFolderSource.PlaylistSong);
        }
        return list;
    }

    /// <summary>The folders a search walks: the listed ones with the defaults, or the defaults.</summary>
    internal static IReadOnlyList<SongSearchRoot> SearchRoots(IReadOnlyList<string>? configured)
    {
        var defaults = BuildDefaultSearchRoots();
        return SongSearchFolderList.HasConfigured(configured)
            ? SongSearchFolderList.Compose(configured!, defaults)
            : defaults;
    }

    /// <summary>
    /// Finds the file with this SoundId: files with the extension and at least soundBytes long,
    /// those whose identity is known first, then the others hashed one by one. Null when none.
    /// </summary>
    public Task<SongLibraryMatch?> FindBySoundIdAsync(byte[] soundId, long soundBytes, string ext, CancellationToken ct = default)
        => Task.Run(async () =>
        {
            var sw = Stopwatch.StartNew();
            var stats = new SongLibrarySearchStats { SoundIdShort = SongIdentity.ShortHex(soundId), Ext = ext ?? "", SoundBytes = soundBytes };
            Interlocked.Increment(ref searchCount);
            var candidates = new List<string>();
            try
            {
                Walk(roots(), ext ?? "", soundBytes, candidates, stats, ct);
                SongLibraryMatch? found = null;
                var unknown = new List<string>();
                foreach (var path in candidates)
                {
                    if (identity.TryGetFresh(path, out var known))
                    {
                        if (SongIdentity.IdEquals(known.SoundId, soundId)) { found = new SongLibraryMatch(path, known); break; }
                    }
                    else unknown.Add(path);
                }
                for (int i = 0; found == null && i < unknown.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var rec = await identity.GetOrComputeAsync(unknown[i], false, ct).ConfigureAwait(false);
                    stats.Hashed++;
                    if (rec == null) stats.Unreadable++;
                    else if (SongIdentity.IdEquals(rec.SoundId, soundId)) found = new SongLibraryMatch(unknown[i], rec);
                }
                stats.Found = found != null;
                return found;
            }
            catch (OperationCanceledException)
            {
                stats.Cancelled = true;
                throw;
            }
            finally
            {
                stats.ElapsedMs = sw.Elapsed.TotalMilliseconds;
                lock (sync) lastSearch = stats;
            }
        }, ct);

    private void Walk(IReadOnlyList<SongSearchRoot> searchRoots, string ext, long soundBytes, List<string> candidates,
        SongLibrarySearchStats stats, CancellationToken ct)
    {
        var pending = new Stack<(string Dir, bool Recursive)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = searchRoots.Count - 1; i >= 0; i--) pending.Push((searchRoots[i].Path, searchRoots[i].Recursive));
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (dir, recursive) = pending.Pop();
            if (!seen.Add(SongSearchFolderList.RootKey(dir))) continue;
            stats.Directories++;
            try
            {
                foreach (var info in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                {
                    if (stats.Visited >= MaxFiles) { stats.LimitReached = true; return; }
                    stats.Visited++;
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0) { stats.LinksSkipped++; continue; }
                    if (info is DirectoryInfo sub)
                    {
                        if (recursive) pending.Push((sub.FullName, true));
                        continue;
                    }
                    var file = (FileInfo)info;
                    stats.Enumerated++;
                    lock (sync) entries[file.FullName] = file.Length;
                    if (!string.Equals(file.Extension, ext, StringComparison.OrdinalIgnoreCase) || file.Length < soundBytes)
                    {
                        stats.Skipped++;
                        continue;
                    }
                    stats.Located++;
                    candidates.Add(file.FullName);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                stats.Unreadable++;
            }
        }
    }
}
