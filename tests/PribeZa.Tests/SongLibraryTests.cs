/*
 * Builds minimal WAV files by hand and checks that SongLibraryIndex finds a recording by its sound
 * id even under another name and tag, and that a second search is served from SongIdentityCache
 * without hashing. The second test drives SongLookupScheduler with a lookup delegate held at a
 * gate, to show that a forced request made while a cancelled search is still running starts a
 * search of its own.
 */
using System.Text;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

public class SongLibraryTests
{
    /// <summary>A 16-bit stereo WAV of the given sound bytes, with an optional LIST (tag) chunk.</summary>
    private static byte[] Wav(byte[] sound, string? tag)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The LIST chunk holds the INFO id, the INAM tag and the tag padded to eight characters.
        byte[] list = tag == null ? [] : Encoding.ASCII.GetBytes("INFOINAM" + tag.PadRight(8));
        // The RIFF size is written as 0 here and patched once the total length is known.
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVE"u8);
        // PCM format 1 with 2 channels at 44100 Hz: byte rate 44100 * 4 and block align 4 for
        // 16-bit stereo.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(44100); w.Write(44100 * 4); w.Write((short)4); w.Write((short)16);
        if (tag != null) { w.Write("LIST"u8); w.Write(list.Length); w.Write(list); }
        w.Write("data"u8); w.Write(sound.Length); w.Write(sound);
        w.Flush();
        var bytes = ms.ToArray();
        // The RIFF size field is the whole file minus its first 8 bytes.
        BitConverter.GetBytes(bytes.Length - 8).CopyTo(bytes, 4);
        return bytes;
    }

    [Fact]
    public void LibraryFindsTheSameRecordingUnderOtherTagsByItsSoundId()
    {
        string root = Path.Combine(Path.GetTempPath(), "songs-library-" + Guid.NewGuid().ToString("N"));
        string music = Path.Combine(root, "music");
        Directory.CreateDirectory(Path.Combine(music, "live"));
        try
        {
            // A fixed seed makes both random bodies the same on every run while differing from
            // each other.
            var rng = new Random(5);
            var sound = new byte[40_000];
            var other = new byte[40_000];
            rng.NextBytes(sound);
            rng.NextBytes(other);
            string original = Path.Combine(root, "original.wav");
            File.WriteAllBytes(original, Wav(sound, null));
            File.WriteAllBytes(Path.Combine(music, "other.wav"), Wav(other, null));
            File.WriteAllBytes(Path.Combine(music, "notes.txt"), [1, 2, 3]);
            string tagged = Path.Combine(music, "live", "renamed.wav");
            // The same sound bytes as original.wav, in a subfolder and with a tag added.
            File.WriteAllBytes(tagged, Wav(sound, "Encore"));

            var id = SongIdentity.Compute(original);
            var taggedId = SongIdentity.Compute(tagged);
            // The tag changes the audio id but leaves the sound id equal.
            Assert.False(SongIdentity.IdEquals(id.AudioId, taggedId.AudioId));
            Assert.True(SongIdentity.IdEquals(id.SoundId, taggedId.SoundId));

            var cache = new SongIdentityCache(Path.Combine(root, "SongIdentityCache.xml"), readOnly: false);
            // A single search root, with true so that the live subfolder is searched as well.
            var library = new SongLibraryIndex(cache, () => [new SongSearchRoot(music, true)]);
            var match = library.FindBySoundIdAsync(id.SoundId, id.Layout.SoundBytes, ".wav").GetAwaiter().GetResult();

            Assert.NotNull(match);
            Assert.Equal(tagged, match!.Path);
            // Three files sit under music, two of them .wav.
            Assert.Equal(3, library.EntryCount);
            Assert.Equal(2, library.LastSearch!.Located);

            // Known again from the cache: the second search hashes nothing.
            int computed = cache.ComputeCount;
            var again = library.FindBySoundIdAsync(id.SoundId, id.Layout.SoundBytes, ".wav").GetAwaiter().GetResult();
            Assert.Equal(tagged, again!.Path);
            Assert.Equal(computed, cache.ComputeCount);
            Assert.Equal(0, library.LastSearch!.Hashed);

            var missing = library.FindBySoundIdAsync(new byte[32], 10, ".wav").GetAwaiter().GetResult();
            Assert.Null(missing);
        }
        finally
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void ExplicitRequestDuringACancelledSearchStartsAFreshOne()
    {
        var gate = new TaskCompletionSource();
        int calls = 0;
        var lookups = new SongLookupScheduler(async (id, bytes, ext, ct) =>
        {
            // The first search runs until the gate opens, then ends as cancelled.
            if (Interlocked.Increment(ref calls) == 1) { await gate.Task; ct.ThrowIfCancellationRequested(); }
            // A null result is what makes the status read as not found below.
            return null!;
        });
        var soundId = new byte[32];
        lookups.SetPeer("peer", soundId, 100, "wav");
        lookups.Pump(autoStart: true);
        lookups.RemovePeer("peer");
        // Removing the peer and pumping without auto-start cancels the running search.
        lookups.Pump(autoStart: false);
        Assert.Equal(1, lookups.CancelCount);

        // The forced request is made while the first search is still held at the gate, which opens
        // only afterwards.
        var request = lookups.Request(soundId, 100, "wav", force: true);
        gate.SetResult();
        Assert.True(request!.Wait(5000));

        // Two starts: the cancelled search and the fresh one started by the request.
        Assert.Equal(2, lookups.StartedCount);
        Assert.True(lookups.TryGetStatus(soundId, 100, "wav", out string status, out _));
        Assert.Equal(SongLookupScheduler.NotFound, status);
    }
}
