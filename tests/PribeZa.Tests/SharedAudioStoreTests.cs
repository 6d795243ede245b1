/*
 * Drives SharedAudioStore through SongTransferStoreAdapter as a receiver would: begin a part for a
 * song's ids, write it in pieces, then finish and verify it against those ids. A key protector
 * that only copies bytes and a free-space probe that always reports plenty keep the store
 * independent of the machine. The first test reads the stored song back through
 * BgmFollowFloatCache and then leaves the room; the second sends bytes that do not hash to their
 * ids and checks rejection outside a room.
 */
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

public class SharedAudioStoreTests
{
    /// <summary>
    /// Hands back copies unchanged, so the store's key is kept as plain bytes in this test.
    /// </summary>
    private sealed class PlainKeyProtector : ISharedAudioKeyProtector
    {
        public byte[] Protect(byte[] plain) => (byte[])plain.Clone();
        public byte[] Unprotect(byte[] protectedBytes) => (byte[])protectedBytes.Clone();
    }

    [Fact]
    public void ReceivedSongIsStoredWholeAndDecodedForFollowingFromTheStore()
    {
        string root = Path.Combine(Path.GetTempPath(), "songs-store-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            // A short 48 kHz stereo WAV, as it would arrive piece by piece.
            var samples = new short[48000 * 2];
            // 96000 samples of a sine tone: one second of 48 kHz stereo.
            for (int i = 0; i < samples.Length; i++) samples[i] = (short)(Math.Sin(i * 0.01) * 12000);
            string song = Path.Combine(root, "song.wav");
            using (var w = new NAudio.Wave.WaveFileWriter(song, new NAudio.Wave.WaveFormat(48000, 16, 2)))
                w.WriteSamples(samples, 0, samples.Length);
            byte[] bytes = File.ReadAllBytes(song);
            // Gives the audio id, the sound id and the sound byte count the part info needs.
            var id = SongIdentity.Compute(song);

            var store = new SharedAudioStore(new SharedAudioStoreOptions
            {
                Directory = Path.Combine(root, "store"), KeyProtector = new PlainKeyProtector(), FreeSpaceProbe = _ => long.MaxValue / 2,
            });
            store.Initialize();
            Assert.Equal(SharedAudioKeyState.Created, store.KeyState);
            store.EnterRoom("room");
            ISongTransferPartStore parts = new SongTransferStoreAdapter(store);
            // The part carries both ids, the extension, the whole file length, the sound byte
            // count, 0 and the current slot.
            var info = new SongTransferPartInfo(SongId256.FromBytes(id.AudioId), SongId256.FromBytes(id.SoundId), ".wav",
                bytes.Length, id.Layout.SoundBytes, 0, SongTransferSlot.Current);
            Assert.Equal(SongTransferBeginStatus.Started, parts.BeginPart(in info, out var part, out _));
            using (part)
            {
                // 1100-byte pieces at explicit offsets; Math.Min shortens the last piece to what
                // is left.
                for (int off = 0; off < bytes.Length; off += 1100)
                    Assert.True(part.TryWrite(off, bytes.AsSpan(off, Math.Min(1100, bytes.Length - off)).ToArray()));
                Assert.Equal(SongTransferVerifyResult.Ok, part.FinishAndVerify(CancellationToken.None));
            }
            // Beginning the same part again finds it already complete.
            Assert.Equal(SongTransferBeginStatus.AlreadyComplete, parts.BeginPart(in info, out _, out _));

            Assert.True(store.TryFindUsable(SongIdentity.ToHex(id.SoundId), out var source));
            // The loader lambda passes the store through to Load, so the cache decodes from the
            // stored data.
            using var cache = new BgmFollowFloatCache(source!, 48000, (src, rate, ct) => BgmFollowFloatCache.Load(src, rate, ct, store));
            Assert.True(cache.WaitReady(10_000), cache.Error);
            using var reader = cache.Opener()!();
            Assert.Equal(48000, reader.LengthFrames);
            var floats = new float[samples.Length];
            // Stereo samples come back as one float each, so the count is 96000 for 48000 frames.
            Assert.Equal(samples.Length, reader.Read(floats, 0, floats.Length));
            // Every 997th sample is compared as short / 32768 to four decimal places.
            for (int i = 0; i < samples.Length; i += 997) Assert.Equal(samples[i] / 32768f, floats[i], 4);

            // Leaving the room starts the grace; a sweep after it removes the session song.
            store.LeaveRoom();
            Assert.False(store.IsUsable(SongIdentity.ToHex(id.AudioId)));
            Assert.Equal(1, store.PendingDeletes);
        }
        finally
        {
            // An IOException while cleaning up is ignored so it cannot fail the test.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void PartThatDoesNotHashToItsIdsIsRejectedAndDeleted()
    {
        string root = Path.Combine(Path.GetTempPath(), "songs-store-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new SharedAudioStore(new SharedAudioStoreOptions
            {
                Directory = root, KeyProtector = new PlainKeyProtector(), FreeSpaceProbe = _ => long.MaxValue / 2,
            });
            store.Initialize();
            store.EnterRoom("room");
            var fake = new byte[32];
            fake[5] = 9;
            // 2000 bytes with RIFF and WAVE markers but nothing that hashes to the given ids.
            var data = new byte[2000];
            "RIFF"u8.CopyTo(data);
            "WAVE"u8.CopyTo(data.AsSpan(8));
            ISongTransferPartStore parts = new SongTransferStoreAdapter(store);
            var info = new SongTransferPartInfo(SongId256.FromBytes(fake), SongId256.FromBytes(fake), ".wav", data.Length, data.Length, 0, SongTransferSlot.Current);
            Assert.Equal(SongTransferBeginStatus.Started, parts.BeginPart(in info, out var part, out _));
            Assert.True(part.TryWrite(0, data));
            // Verification fails on the audio id, and after Dispose no data file is left in the
            // store folder.
            Assert.Equal(SongTransferVerifyResult.AudioIdMismatch, part.FinishAndVerify(CancellationToken.None));
            part.Dispose();
            Assert.Empty(Directory.GetFiles(root, "*" + SharedAudioStore.DataExtension));

            // Not in a room: a session song is not taken in.
            store.LeaveRoom();
            // Outside a room the part is refused before any data, with the reason "not-in-room".
            Assert.Equal(SongTransferBeginStatus.Rejected, parts.BeginPart(in info, out _, out var why));
            Assert.Equal("not-in-room", why);
        }
        finally
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
