using PribeZa;
using Xunit;

namespace PribeZa.Tests;

[Collection("AppSetting")]
public class SongsJobTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "songs-jobs-" + Guid.NewGuid().ToString("N"));

    public SongsJobTests() => AppSetting.SetSettingDirOverride(Path.Combine(dir, "settings"));

    public void Dispose()
    {
        AppSetting.SetSettingDirOverride("");
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }

    [Fact]
    public void PlaylistArchivedToAZipIsImportedWithItsAudioSettingsAndLyrics()
    {
        string music = Path.Combine(dir, "music"), lyrics = Path.Combine(dir, "lyrics");
        Directory.CreateDirectory(music);
        Directory.CreateDirectory(lyrics);
        string a = Path.Combine(music, "a.wav"), b = Path.Combine(music, "b.mp3");
        byte[] aBytes = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray(), bBytes = [9, 8, 7, 6];
        File.WriteAllBytes(a, aBytes);
        File.WriteAllBytes(b, bBytes);
        File.WriteAllText(LyricsKeys.FilePath(lyrics, "a", LyricsKeys.TextExtension), "[00:01.00]ラララ");

        // Export, as the player page's export does: the store's snapshot, the plan, the zip.
        var store = PlaylistStore.CreateIsolated();
        var list = store.Create("ライブ");
        store.SetCurrent(list.Id);
        store.SetCurrentSongs([a, b, "dummy:MC"]);
        store.SetSongRepeat(list.Id, a, true, 0.6f);
        store.SetPlannedSec(list.Id, "dummy:MC", 90);
        var entries = PlaylistStore.ToArchive(store.GetSnapshot(list.Id));
        var plan = PlaylistArchiveService.BuildExportPlan((list.name, entries, lyrics));
        Assert.Equal(2, plan.AudioCount);
        string zip = Path.Combine(dir, "ライブ.zip");
        Assert.Empty(PlaylistArchiveService.ExportTo(plan, zip, null, CancellationToken.None));

        // Import on another machine: preview, extract into the folder, create the playlist.
        string folder = Path.Combine(dir, "imported"), lyrics2 = Path.Combine(dir, "lyrics2");
        var context = new PlaylistArchiveContext { LyricsDirectory = lyrics2 };
        var preview = PlaylistArchiveService.Preview(zip, context);
        Assert.Equal((2, 2), (preview.AudioCount, preview.UnresolvedCount));
        var result = PlaylistArchive.Extract(preview, new PlaylistArchiveImportOptions { AudioFolder = folder }, context);
        Assert.Equal((2, 1), (result.ExtractedAudio, result.WrittenLyrics));
        var imported = PlaylistStore.CreateIsolated().CreateFrom("ライブ", result.Entries);

        string a2 = Path.Combine(folder, "a.wav"), b2 = Path.Combine(folder, "b.mp3");
        Assert.Equal([a2, b2, "dummy:MC"], imported.songs);
        Assert.Equal(aBytes, File.ReadAllBytes(a2));
        Assert.Equal(bBytes, File.ReadAllBytes(b2));
        var reloaded = PlaylistStore.CreateIsolated();
        Assert.Equal((0.6f, true), reloaded.GetSongSettings(imported.Id, a2));
        Assert.Equal(90, reloaded.GetPlannedSec(imported.Id, "dummy:MC"));
        Assert.Equal("[00:01.00]ラララ", File.ReadAllText(LyricsKeys.FilePath(lyrics2, "a", LyricsKeys.TextExtension)));

        // A second import of the same archive into the same folder reuses the files on hand.
        var again = PlaylistArchive.Extract(PlaylistArchiveService.Preview(zip, context),
            new PlaylistArchiveImportOptions { AudioFolder = folder }, context);
        Assert.Equal((0, 2, 1), (again.ExtractedAudio, again.ReusedAudio, again.SkippedDuplicates));
    }
}
