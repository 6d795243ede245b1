/*
 * Checks PlaylistStore's save and reload, undo of a removal, and relinking of moved files. Each
 * test points the setting folder at a fresh temp directory and builds a store with CreateIsolated.
 * It then creates a list, makes it current, and fills it through SetCurrentSongs. The finally
 * block clears the override and deletes the folder.
 */
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

/// <summary>
/// xUnit runs tests in one collection one after another, so the process-wide setting folder is
/// never switched under a running test.
/// </summary>
[Collection("AppSetting")]
public class PlaylistStoreTests
{
    [Fact]
    public void PlaylistSavedIsLoadedBackWithItsSongsAndSettings()
    {
        string dir = Path.Combine(Path.GetTempPath(), "songs-playlists-" + Guid.NewGuid().ToString("N"));
        AppSetting.SetSettingDirOverride(dir);
        try
        {
            var store = PlaylistStore.CreateIsolated();
            var list = store.Create("ライブ 1");
            store.SetCurrent(list.Id);
            store.SetCurrentSongs([@"C:\Music\a.mp3", @"C:\Music\b.wav", @"C:\Music\c.flac"]);
            store.SetSongRepeat(list.Id, @"C:\Music\b.wav", true, 0.5f);
            store.SetPlannedSec(list.Id, @"C:\Music\c.flac", 245);
            // Flushed before a second isolated store is built, so the reload sees what this one
            // wrote.
            store.FlushPendingSave();

            var loaded = PlaylistStore.CreateIsolated();
            string id = loaded.FindByName("ライブ 1").Single().Id;
            Assert.Equal([@"C:\Music\a.mp3", @"C:\Music\b.wav", @"C:\Music\c.flac"], loaded.GetSongs(id));
            // The tuple holds the 0.5 value first and the repeat flag second, the reverse of
            // SetSongRepeat's argument order.
            Assert.Equal((0.5f, true), loaded.GetSongSettings(id, @"C:\Music\b.wav"));
            Assert.Equal(245, loaded.GetPlannedSec(id, @"C:\Music\c.flac"));
        }
        finally
        {
            // Reset in finally so a failing assert does not leave later tests in the collection
            // pointed at this folder.
            AppSetting.SetSettingDirOverride("");
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void RemovedSongsComeBackInPlaceWithTheirSettingsOnUndo()
    {
        string dir = Path.Combine(Path.GetTempPath(), "songs-playlists-" + Guid.NewGuid().ToString("N"));
        AppSetting.SetSettingDirOverride(dir);
        try
        {
            var store = PlaylistStore.CreateIsolated();
            var list = store.Create("undo");
            store.SetCurrent(list.Id);
            store.SetCurrentSongs(["a", "b", "c"]);
            store.SetSongRepeat(list.Id, "b", true, 0.8f);

            // The snapshot is taken before the removal; once the song is removed, its settings are
            // gone.
            var snapshot = store.CaptureBeforeRemoval(["b"]);
            store.SetCurrentSongs(["a", "c"]);
            store.AddToCurrentIfAbsent("d");
            Assert.Null(store.GetSongSettings(list.Id, "b"));

            Assert.True(store.RestoreRemoval(snapshot));
            // The list was a, c, d; b comes back between a and c, where it was, and d, added
            // later, stays at the end.
            Assert.Equal(["a", "b", "c", "d"], store.GetSongs(list.Id));
            Assert.Equal((0.8f, true), store.GetSongSettings(list.Id, "b"));
        }
        finally
        {
            AppSetting.SetSettingDirOverride("");
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void MovedSongsAreRelinkedByTheFolderOfTheOneFoundAgain()
    {
        string dir = Path.Combine(Path.GetTempPath(), "songs-playlists-" + Guid.NewGuid().ToString("N"));
        AppSetting.SetSettingDirOverride(dir);
        try
        {
            var store = PlaylistStore.CreateIsolated();
            var list = store.Create("relink");
            store.SetCurrent(list.Id);
            // Two songs sit in a WJ subfolder and one sits a level above it; kept lies elsewhere
            // and is still on disk.
            string a = "/old/Songs/WJ/a.mp3", b = "/old/Songs/WJ/b.mp3", c = "/old/Songs/c.mp3", kept = "/here/d.mp3";
            store.SetCurrentSongs([a, b, c, kept]);
            store.SetSongRepeat(list.Id, b, true, 0.7f);
            var onDisk = new HashSet<string> { "/new/Songs 2/WJ/a.mp3", "/new/Songs 2/WJ/b.mp3", "/new/Songs 2/c.mp3", kept };

            // The user finds a.mp3 again under the new folder; the rest follow by the same move.
            var changes = new List<PlaylistRelinkCandidate> { new(a, "/new/Songs 2/WJ/a.mp3") };
            changes.AddRange(PlaylistRelink.FindBatchCandidates(store.GetSongs(list.Id), a, "/new/Songs 2/WJ/a.mp3", onDisk.Contains));
            var applied = store.ReplaceSongPaths(list.Id, changes);

            // Three paths change: a, named by the user, and b and c, found by the same move from
            // /old/Songs to /new/Songs 2; kept is left as it was.
            Assert.Equal(3, applied.Count);
            Assert.Equal(["/new/Songs 2/WJ/a.mp3", "/new/Songs 2/WJ/b.mp3", "/new/Songs 2/c.mp3", kept], store.GetSongs(list.Id));
            Assert.Equal((0.7f, true), store.GetSongSettings(list.Id, "/new/Songs 2/WJ/b.mp3"));
        }
        finally
        {
            AppSetting.SetSettingDirOverride("");
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
