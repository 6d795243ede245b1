using PribeZa;
using Xunit;

namespace PribeZa.Tests;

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
            store.FlushPendingSave();

            var loaded = PlaylistStore.CreateIsolated();
            string id = loaded.FindByName("ライブ 1").Single().Id;
            Assert.Equal([@"C:\Music\a.mp3", @"C:\Music\b.wav", @"C:\Music\c.flac"], loaded.GetSongs(id));
            Assert.Equal((0.5f, true), loaded.GetSongSettings(id, @"C:\Music\b.wav"));
            Assert.Equal(245, loaded.GetPlannedSec(id, @"C:\Music\c.flac"));
        }
        finally
        {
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

            var snapshot = store.CaptureBeforeRemoval(["b"]);
            store.SetCurrentSongs(["a", "c"]);
            store.AddToCurrentIfAbsent("d");
            Assert.Null(store.GetSongSettings(list.Id, "b"));

            Assert.True(store.RestoreRemoval(snapshot));
            Assert.Equal(["a", "b", "c", "d"], store.GetSongs(list.Id));
            Assert.Equal((0.8f, true), store.GetSongSettings(list.Id, "b"));
        }
        finally
        {
            AppSetting.SetSettingDirOverride("");
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }
}
