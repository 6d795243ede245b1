/*
 * Tests three things: a playlist's round trip through a zip archive, song storage encrypted under
 * a protected key file, and block-wise seeking in the background music player. Settings go to an
 * override folder under a unique temp directory. Dispose clears that override and deletes the
 * directory.
 */
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so the process-wide settings override
/// is not changed under another test that uses it.
/// </summary>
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
        // The audio files are plain byte runs, not real audio. a holds 5,000 bytes counting 0 to
        // 255 over and over, and b holds four bytes; the test only checks that they come back byte
        // for byte.
        byte[] aBytes = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray(), bBytes = [9, 8, 7, 6];
        File.WriteAllBytes(a, aBytes);
        File.WriteAllBytes(b, bBytes);
        // The lyrics file is keyed "a", like song a, and is expected to reach the second machine's
        // lyrics folder.
        File.WriteAllText(LyricsKeys.FilePath(lyrics, "a", LyricsKeys.TextExtension), "[00:01.00]ラララ");

        // Export, as the player page's export does: the store's snapshot, the plan, the zip.
        var store = PlaylistStore.CreateIsolated();
        var list = store.Create("ライブ");
        store.SetCurrent(list.Id);
        // The "dummy:MC" entry has no file behind it, so the export plan counts 2 audio files
        // among 3 songs.
        store.SetCurrentSongs([a, b, "dummy:MC"]);
        // Song a gets repeat on with 0.6, and the MC entry a planned 90 seconds; both are checked
        // after the import.
        store.SetSongRepeat(list.Id, a, true, 0.6f);
        store.SetPlannedSec(list.Id, "dummy:MC", 90);
        var entries = PlaylistStore.ToArchive(store.GetSnapshot(list.Id));
        var plan = PlaylistArchiveService.BuildExportPlan((list.name, entries, lyrics));
        Assert.Equal(2, plan.AudioCount);
        string zip = Path.Combine(dir, "ライブ.zip");
        // A successful export is expected to return an empty collection.
        Assert.Empty(PlaylistArchiveService.ExportTo(plan, zip, null, CancellationToken.None));

        // Import on another machine: preview, extract into the folder, create the playlist.
        string folder = Path.Combine(dir, "imported"), lyrics2 = Path.Combine(dir, "lyrics2");
        var context = new PlaylistArchiveContext { LyricsDirectory = lyrics2 };
        var preview = PlaylistArchiveService.Preview(zip, context);
        // The preview finds 2 audio files, and 2 of them are unresolved at this point.
        Assert.Equal((2, 2), (preview.AudioCount, preview.UnresolvedCount));
        var result = PlaylistArchive.Extract(preview, new PlaylistArchiveImportOptions { AudioFolder = folder }, context);
        // The extract writes both audio files into the folder and one lyrics file into lyrics2.
        Assert.Equal((2, 1), (result.ExtractedAudio, result.WrittenLyrics));
        var imported = PlaylistStore.CreateIsolated().CreateFrom("ライブ", result.Entries);

        string a2 = Path.Combine(folder, "a.wav"), b2 = Path.Combine(folder, "b.mp3");
        Assert.Equal([a2, b2, "dummy:MC"], imported.songs);
        Assert.Equal(aBytes, File.ReadAllBytes(a2));
        Assert.Equal(bBytes, File.ReadAllBytes(b2));
        // A separately created isolated store reads back the imported playlist's settings, so
        // CreateFrom must have stored them.
        var reloaded = PlaylistStore.CreateIsolated();
        Assert.Equal((0.6f, true), reloaded.GetSongSettings(imported.Id, a2));
        Assert.Equal(90, reloaded.GetPlannedSec(imported.Id, "dummy:MC"));
        Assert.Equal("[00:01.00]ラララ", File.ReadAllText(LyricsKeys.FilePath(lyrics2, "a", LyricsKeys.TextExtension)));

        // A second import of the same archive into the same folder reuses the files on hand.
        var again = PlaylistArchive.Extract(PlaylistArchiveService.Preview(zip, context),
            new PlaylistArchiveImportOptions { AudioFolder = folder }, context);
        // Both files are already in the folder, so the second extract writes none and reuses 2.
        // One entry is skipped as a duplicate.
        Assert.Equal((0, 2, 1), (again.ExtractedAudio, again.ReusedAudio, again.SkippedDuplicates));
    }

    /// <summary>
    /// XOR with the mask both protects and unprotects. A different mask stands for another user
    /// whose key file cannot be unprotected.
    /// </summary>
    private sealed class XorKeyProtector(byte mask) : ISharedAudioKeyProtector
    {
        public byte[] Protect(byte[] plain) => plain.Select(b => (byte)(b ^ mask)).ToArray();
        public byte[] Unprotect(byte[] protectedBytes) => protectedBytes.Select(b => (byte)(b ^ mask)).ToArray();
    }

    private static SharedAudioStore OpenStore(string folder, byte mask)
    {
        var store = new SharedAudioStore(new SharedAudioStoreOptions
        {
            Directory = folder, KeyProtector = new XorKeyProtector(mask), FreeSpaceProbe = _ => long.MaxValue / 2,
        });
        store.Initialize();
        store.EnterRoom("room");
        return store;
    }

    [Fact]
    public void StoredSongIsEncryptedOnDiskAndReadsBackAfterARestartOnlyWithItsKeyFile()
    {
        Directory.CreateDirectory(dir);
        string song = Path.Combine(dir, "song.wav");
        // 4,800 stereo frames make 0.1 s at 48 kHz. Each sample is i * 37 cast to short, so the
        // values wrap.
        var samples = new short[4800 * 2];
        for (int i = 0; i < samples.Length; i++) samples[i] = (short)(i * 37);
        using (var w = new NAudio.Wave.WaveFileWriter(song, new NAudio.Wave.WaveFormat(48000, 16, 2)))
            w.WriteSamples(samples, 0, samples.Length);
        byte[] bytes = File.ReadAllBytes(song);
        var id = SongIdentity.Compute(song);
        string folder = Path.Combine(dir, "store"), audioHex = SongIdentity.ToHex(id.AudioId);

        var store = OpenStore(folder, 0x5A);
        // No key file exists in a fresh folder, so the first open creates one.
        Assert.Equal(SharedAudioKeyState.Created, store.KeyState);
        ISongTransferPartStore parts = new SongTransferStoreAdapter(store);
        var info = new SongTransferPartInfo(SongId256.FromBytes(id.AudioId), SongId256.FromBytes(id.SoundId), ".wav",
            bytes.Length, id.Layout.SoundBytes, 0, SongTransferSlot.Current);
        // The whole file is written as one piece at offset 0.
        Assert.Equal(SongTransferBeginStatus.Started, parts.BeginPart(in info, out var part, out _));
        using (part)
        {
            // ToArray passes a copy, so the in-place encryption leaves `bytes` plain for the
            // comparisons below.
            Assert.True(part.TryWrite(0, bytes.ToArray()));  // the writer encrypts the piece in place
            Assert.Equal(SongTransferVerifyResult.Ok, part.FinishAndVerify(CancellationToken.None));
        }
        // The store is shut down before its data file is read directly.
        store.Shutdown();

        // On disk: the 32-byte header, then the song XORed with the CTR stream, never the plain bytes.
        byte[] onDisk = File.ReadAllBytes(Path.Combine(folder, audioHex + SharedAudioStore.DataExtension));
        // For example, a plain WAV of n bytes is stored as n + 32 bytes.
        Assert.Equal(bytes.Length + 32, onDisk.Length);
        Assert.False(onDisk.AsSpan(32).SequenceEqual(bytes));
        // The stored data must not begin with the WAV "RIFF" tag.
        Assert.False(onDisk.AsSpan(32, 4).SequenceEqual("RIFF"u8));

        // After a restart the key file is loaded and the song reads back the same.
        var reopened = OpenStore(folder, 0x5A);
        Assert.Equal(SharedAudioKeyState.Loaded, reopened.KeyState);
        Assert.True(reopened.IsUsable(audioHex));
        using (var plain = reopened.OpenPlain(audioHex))
        using (var ms = new MemoryStream())
        {
            plain.CopyTo(ms);
            Assert.Equal(bytes, ms.ToArray());
        }
        reopened.Shutdown();

        // A key file this user cannot unprotect is replaced by a new key: the old song is dropped, not offered.
        var otherUser = OpenStore(folder, 0x33);
        Assert.Equal(SharedAudioKeyState.Recreated, otherUser.KeyState);
        // Looking up by the sound id finds nothing, and no data file is left in the folder.
        Assert.False(otherUser.TryFindUsable(SongIdentity.ToHex(id.SoundId), out _));
        Assert.Empty(Directory.GetFiles(folder, "*" + SharedAudioStore.DataExtension));
        otherUser.Shutdown();
    }

    [Fact]
    public void PlayerOpensASongPlaysPausesAndSeeksByTheBlock()
    {
        // 48,000 × 2 × 10 zero samples give ten seconds of silent 48 kHz stereo.
        Directory.CreateDirectory(dir);
        string song = Path.Combine(dir, "ten.wav");
        using (var w = new NAudio.Wave.WaveFileWriter(song, new NAudio.Wave.WaveFormat(48000, 16, 2)))
            w.WriteSamples(new short[48000 * 2 * 10], 0, 48000 * 2 * 10);
        var player = BgmPlayer.Instance;
        try
        {
            player.OpenFile(song, 48000, "ten");
            Assert.Equal(10, player.TotalTime.TotalSeconds, 2);
            player.Play();
            Assert.True(player.IsPlaying);
            player.Pause();
            Assert.False(player.IsPlaying);
            Assert.True(player.IsPaused);

            // Seeking half way lands on a whole frame; past the end is held at the end.
            player.Seek(500);
            // Seek takes per-mille: 500 of 1,000 on a 10 s song lands at 5.0 s.
            Assert.Equal(5.0, player.LastSeekActualSec, 3);
            Assert.Equal(500, player.GetPositionPerMille());
            player.SeekSeconds(99);
            Assert.Equal(10.0, player.LastSeekActualSec, 3);
        }
        finally
        {
            // BgmPlayer.Instance is shared, so it is stopped even when an assertion fails.
            player.Stop();
        }
    }
}
