/*
 * Drives the audio code with hand-made input and checks its output sample by sample, all at 48
 * kHz. A scripted capture feeds NativeRecordingWriter, and the mix and per-track WAV files it
 * writes are read back with NAudio and compared with the source floats as round(value × 32767).
 * The other classes drive the click track, the sound pads, the send packetizer, the stamp decoding
 * and the member receive stream directly. Each test builds its own objects, and the recording
 * tests also make a temporary directory that they delete afterwards.
 */
using System.Collections.Concurrent;
using NAudio.Wave;
using PribeZa;
using PribeZa.NativeBridge;
using Xunit;

namespace PribeZa.Tests;

public class AudioJobTests
{
    /// <summary>A capture that hands out prepared blocks, then reports itself stopped and drained.</summary>
    sealed class ScriptedSource : IRecordingSource
    {
        /// <summary>
        /// Each block holds its start position in frames, its frame count, the mask of tracks
        /// present, one identity per track slot, and the samples of each present track one after
        /// another, as the tests build them with Concat.
        /// </summary>
        readonly Queue<(ulong Pos, uint Frames, uint Mask, ulong[] Ids, float[] Data)> blocks = new();
        /// <summary>
        /// Without ids, every slot's identity is zero.
        /// </summary>
        public void Add(ulong pos, uint frames, uint mask, float[] data, ulong[]? ids = null)
            => blocks.Enqueue((pos, frames, mask, ids ?? new ulong[NativeRecordingCapture.TrackCount], data));
        /// <summary>
        /// A non-zero Error is returned only after every queued block has been read, so the writer
        /// still gets the data that came before the failure.
        /// </summary>
        public int Error;
        public unsafe int Read(float[] samples, out NativeRecordingCapture.Block block)
        {
            block = default;
            if (Error != 0 && blocks.Count == 0) return Error;
            // Zero samples with nothing queued, together with GetStatus reporting nothing active,
            // is how the scripted capture ends.
            if (blocks.Count == 0) return 0;
            var b = blocks.Dequeue();
            block.Position = b.Pos; block.Frames = b.Frames; block.Mask = b.Mask;
            for (int i = 0; i < b.Ids.Length; i++) block.Identities[i] = b.Ids[i];
            b.Data.CopyTo(samples, 0);
            // The return value is the number of floats copied into samples.
            return b.Data.Length;
        }
        public NativeRecordingCapture.Status GetStatus() => default;   // not active, nothing queued
        public void Stop() { }
    }

    /// <summary>
    /// amp is the peak value; i / 48000 makes frame i a time in seconds at 48 kHz.
    /// </summary>
    static float[] Sine(int frames, double hz, float amp) =>
        Enumerable.Range(0, frames).Select(i => (float)(amp * Math.Sin(2 * Math.PI * hz * i / 48000))).ToArray();

    /// <summary>
    /// The whole data chunk is read as bytes and reinterpreted as 16-bit samples, so n / 2 is right
    /// only for 16-bit files.
    /// </summary>
    static short[] ReadPcm(string path, out WaveFormat format)
    {
        using var r = new WaveFileReader(path);
        format = r.WaveFormat;
        var bytes = new byte[r.Length];
        int n = r.Read(bytes, 0, bytes.Length);
        var s = new short[n / 2];
        Buffer.BlockCopy(bytes, 0, s, 0, n);
        return s;
    }

    [Fact]
    public void Recording_KnownSignalIsReadBackFromTheTrackFiles()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pribeza-rec-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string mixPath = Path.Combine(dir, "mix.wav");
            var mix = new WaveFileWriter(mixPath, new WaveFormat(48000, 16, 1));
            var src = new ScriptedSource();
            var tone = Sine(480, 1000, 0.5f);
            var mic = Sine(480, 440, 0.25f);
            // Block 1: mix and local mic. Block 2, 480 frames later: mix and member slot 0 only.
            src.Add(0, 480, 0b011, tone.Concat(mic).ToArray());
            // Bit 3 of the second mask is member slot 0, so the identity 7 at index 3 is the
            // generation that names looks up together with slot 0.
            var ids = new ulong[NativeRecordingCapture.TrackCount];
            ids[3] = 7;
            src.Add(480, 480, 0b1001, tone.Concat(tone).ToArray(), ids);
            var names = new ConcurrentDictionary<(int Slot, ulong Generation), string>();
            names[(0, 7)] = "alice";

            // The arguments are the source, the open mix writer, the output directory, the mix
            // path, 48000 Hz, mono, and the track count. A null result means success; otherwise
            // the result is an error text.
            string? error = NativeRecordingWriter.Run(src, mix, dir, mixPath, 48000, 1, NativeRecordingCapture.TrackCount, names);
            // The mix writer is disposed before reading back, so that its header holds the final
            // data length.
            mix.Dispose();

            Assert.Null(error);
            var mixPcm = ReadPcm(mixPath, out var fmt);
            Assert.Equal((48000, 16, 1), (fmt.SampleRate, fmt.BitsPerSample, fmt.Channels));
            // Two blocks of 480 mono frames give 960 samples.
            Assert.Equal(960, mixPcm.Length);
            // The second block carried only the mix and the member, and its mix part is the tone.
            for (int i = 0; i < 480; i++) Assert.Equal((short)MathF.Round(tone[i] * 32767f), mixPcm[480 + i]);

            // The mic stopped after the first block: its file is padded with silence to the end.
            var local = ReadPcm(Path.Combine(dir, "track_local.wav"), out _);
            Assert.Equal(960, local.Length);
            // Frame 100 falls inside the first block, where the mic played.
            Assert.Equal((short)MathF.Round(mic[100] * 32767f), local[100]);
            Assert.All(local.Skip(480), s => Assert.Equal(0, s));

            // The member joined late: silence first, then the signal, under the member's name.
            var alice = ReadPcm(Path.Combine(dir, "track_alice.wav"), out _);
            Assert.Equal(960, alice.Length);
            Assert.All(alice.Take(480), s => Assert.Equal(0, s));
            // The member's samples start at frame 480, so frame 490 holds tone[10].
            Assert.Equal((short)MathF.Round(tone[10] * 32767f), alice[490]);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Recording_ReportsTheCaptureErrorAndClosesTheFiles()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pribeza-rec-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string mixPath = Path.Combine(dir, "mix.wav");
            // The mix is stereo here, so each track frame has two floats.
            using var mix = new WaveFileWriter(mixPath, new WaveFormat(48000, 16, 2));
            var src = new ScriptedSource { Error = -5 };
            // Mask 0b101 has two tracks, each with 4 frames × 2 channels, which is 16 floats. Read
            // returns the error only after this block is consumed.
            src.Add(0, 4, 0b101, new float[16]);
            // The error text includes the capture's code -5.
            Assert.Contains("-5", NativeRecordingWriter.Run(src, mix, dir, mixPath, 48000, 2, NativeRecordingCapture.TrackCount, null));
            // The BGM track was closed by the writer, so it can be opened again.
            using var bgm = new WaveFileReader(Path.Combine(dir, "track_bgm.wav"));
            // SampleCount counts frames, so the 4 frames of the one block were written.
            Assert.Equal(4, bgm.SampleCount);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Recording_RenameTakesItsSidecarAndLeavesTheNumberedTakeBesideIt()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pribeza-rec-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // Two takes with the same base name: the second was numbered apart by MakeUniquePath.
            foreach (var name in new[] { "20240101_120000.wav", "20240101_120000_diag.csv", "20240101_120000_2.wav", "20240101_120000_2_diag.csv" })
                File.WriteAllText(Path.Combine(dir, name), name);

            // Renaming the first take also moves its _diag.csv sidecar, and leaves the _2 take's
            // files alone.
            var renamed = RecordingLocator.Rename(new RecordingEntry(Path.Combine(dir, "20240101_120000.wav"), null), "take");

            Assert.Equal(Path.Combine(dir, "take.wav"), renamed.FilePath);
            // Sorting with the ordinal comparer makes the file order independent of the file
            // system.
            Assert.Equal(new[] { "20240101_120000_2.wav", "20240101_120000_2_diag.csv", "take.wav", "take_diag.csv" },
                Directory.GetFiles(dir).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray());
        }
        finally
        {
            try { Directory.Delete(dir, recursive: true); } catch { }
        }
    }

    [Fact]
    public void Metronome_TicksAtItsTempoWithTheAccentOnTheDownbeat()
    {
        var click = new ClickTrack();
        click.Configure(48000);
        // At 120 beats per minute a beat is 24000 frames at 48 kHz. With 3 beats per bar, the
        // fourth click, at frame 72000, is the downbeat of bar 2.
        click.SetTempo(120, 3);
        click.Start();
        var buf = new float[48000 * 2];          // two seconds, mono
        click.Render(buf, buf.Length, 1);
        // Onsets: a sound after at least 1000 silent frames. A click starts at sin(0) = 0, so its
        // first audible frame is one after the beat.
        var onsets = new List<int>();
        // Starting at 1000 lets a sound in the very first frame count as an onset.
        int quiet = 1000;
        for (int i = 0; i < buf.Length; i++)
        {
            if (buf[i] != 0f) { if (quiet >= 1000) onsets.Add(i - 1); quiet = 0; }
            else quiet++;
        }
        Assert.Equal(new[] { 0, 24000, 48000, 72000 }, onsets);
        Assert.Equal(0, click.CurrentBeat);          // fourth click starts bar 2
        // The downbeat is the 1500 Hz accent, the others 1000 Hz: compare the first zero crossing.
        int FirstCrossing(int from) { for (int i = from + 2; ; i++) if (buf[i - 1] > 0 && buf[i] <= 0) return i - from; }
        // A 1500 Hz wave crosses zero sooner (half period 16 frames) than a 1000 Hz wave (24
        // frames).
        Assert.True(FirstCrossing(0) < FirstCrossing(24000));
        Assert.Equal(FirstCrossing(0), FirstCrossing(72000));

        click.Stop();
        // Only the first 2000 frames are rendered after Stop, and all of them must be silent.
        click.Render(buf, 2000, 1);                 // stopped: no new click
        Assert.All(buf.Take(2000), v => Assert.Equal(0f, v));
        Assert.False(click.IsActive);
    }
}

public class AudioPacketStampTests
{
    static AudioPacket RoundTrip(byte[]? stamp)
    {
        // The buffer holds 480 frames × 2 channels × 2 bytes, with counter 7 and timestamp 123456.
        var sent = new AudioPacket(1, new byte[480 * 2 * 2], 2, 7, 123456) { BgmStamp = stamp };
        byte[] wire = MessagePack.MessagePackSerializer.Serialize(sent);
        // The packet is written with the general MessagePack serializer and read back through
        // AudioPacketMessagePack, so the decoder is tested on real wire bytes.
        return AudioPacketMessagePack.Deserialize(wire);
    }

    [Fact]
    public void ReceivedPacket_CarriesItsSongPositionStampOrMarksItMalformed()
    {
        var v = new BgmStampValue { Pflags = BgmStampFormat.PflagVoiceOnly, Runs = 1 };
        // SongTag is derived from the sound id bytes, and the test needs only that it survives the
        // encoding.
        v.Run0 = new BgmStampRun { Rev = 2, SongTag = BgmStampFormat.SongTagFromSoundId("song-1"u8.ToArray()), SegStart = 96000, Offset = 4800, Gain = 1f };
        var bytes = new byte[BgmStampFormat.HeaderBytes + BgmStampFormat.RunBytes];
        BgmStampFormat.Encode(v, bytes);

        var got = RoundTrip(bytes);
        Assert.Equal((7, (byte)2), (got.Counter, got.Channels));
        Assert.Equal(BgmStampFormat.SourceStamped, got.BgmStampSource);
        // The offset and the segment start come back as encoded.
        Assert.Equal((4800u, 96000u), (got.BgmStampInfo.Run0.Offset, got.BgmStampInfo.Run0.SegStart));

        // A stamp whose run starts past the 480-frame packet does not reject the audio.
        v.Run0.StartFrame = 0;
        v.Runs = 2;
        v.Run1 = new BgmStampRun { StartFrame = 600 };
        var bad = new byte[BgmStampFormat.HeaderBytes + 2 * BgmStampFormat.RunBytes];
        BgmStampFormat.Encode(v, bad);
        got = RoundTrip(bad);
        Assert.Equal(BgmStampFormat.SourceMalformed, got.BgmStampSource);
        // A malformed stamp keeps no runs.
        Assert.Equal(0, got.BgmStampInfo.Runs);
        // The audio is kept whole: 480 × 2 × 2 = 1920 bytes.
        Assert.Equal(480 * 2 * 2, got.DataByteLength);

        // A packet sent without a stamp reports SourceNone, not SourceMalformed.
        Assert.Equal(BgmStampFormat.SourceNone, RoundTrip(null).BgmStampSource);
    }
}

public class SoundPadTests
{
    [Fact]
    public void Pads_OneShotPlaysOnceAndHoldPadLoopsUntilReleasedThenFades()
    {
        var sfx = new SfxPlayer();
        // Every frame is 0.5, so the volume scaling can be read straight off the output.
        var clip = Enumerable.Repeat(0.5f, 100).ToArray();          // 100 mono frames
        Assert.False(sfx.Trigger(0));                                // empty pad
        Assert.True(sfx.LoadPad(0, "a.wav", clip, 1, 48000));
        // The pad at PadIndexZero is the one that loops while held later in this test.
        Assert.True(sfx.LoadPad(SfxPlayer.PadIndexZero, "b.wav", clip, 1, 48000));
        Assert.True(sfx.HasAnySound);
        sfx.SetPadVolume(0, 0.5f);

        var buf = new float[300 * 2];
        Assert.True(sfx.Trigger(0));
        Assert.True(sfx.Render(buf, 300, 2));
        // 0.5 clip × 0.5 pad volume = 0.25, and the mono clip is written to both stereo channels.
        Assert.Equal(0.25f, buf[0]);                                 // pad volume, both channels
        Assert.Equal(0.25f, buf[199]);
        // buf[199] is the right channel of frame 99, and buf[200] is frame 100, just past the
        // 100-frame clip.
        Assert.Equal(0f, buf[200]);                                  // one-shot ended after 100 frames
        // Render returns false when no pad produced sound.
        Assert.False(sfx.Render(buf, 300, 2));

        sfx.Trigger(SfxPlayer.PadIndexZero);
        Assert.True(sfx.IsHeld(SfxPlayer.PadIndexZero));
        sfx.Render(buf, 300, 1);
        Assert.All(buf.Take(300), v => Assert.Equal(0.5f, v));       // loops while held
        sfx.Release(SfxPlayer.PadIndexZero);
        sfx.Render(buf, 600, 1);
        // 0.008 s at 48 kHz is 384 frames. The midpoint, frame 192, must be lower than frame 0 but
        // not yet silent, and frame 385 must be silent.
        int fade = (int)(0.008 * 48000);
        Assert.True(buf[0] > buf[fade / 2] && buf[fade / 2] > 0f);   // release fades out
        Assert.Equal(0f, buf[fade + 1]);
        // Once the fade ends, nothing plays.
        Assert.False(sfx.Render(buf, 10, 1));
    }
}

public class SendPathTests
{
    [Fact]
    public void SendToMembers_SplitsABlockIntoBudgetChunksWithFollowingCounters()
    {
        // Stereo 16-bit: 1200 bytes hold 300 frames (150 with FEC), so 480 frames go as 2 × 240
        // (4 × 120 with FEC).
        Assert.Equal(240, AudioSendPacketizer.GetChunkSamples(480, 2, fecEnabled: false));
        Assert.Equal(120, AudioSendPacketizer.GetChunkSamples(480, 2, fecEnabled: true));
        Assert.Equal(128, AudioSendPacketizer.GetChunkSamples(128, 2, false));

        var pk = new AudioSendPacketizer();
        ushort first = pk.ReserveCounters(2);
        var data = new byte[480 * 2 * 2];
        // Bytes 0–959 are 0 and bytes 960–1919 are 1, so each chunk's first byte shows which half
        // it carries.
        for (int i = 0; i < data.Length; i++) data[i] = (byte)(i / 960);   // chunk 0 bytes 0, chunk 1 bytes 1
        var source = new AudioPacket(1, data, 2, first, 1_000_000) { TxDiscontinuity = true };
        var sent = new List<(ushort Counter, long Timestamp, byte FirstByte, int Length, bool Disc, ushort Block)>();
        pk.Send(source, 240, 48000, false, (p, fec) =>
            sent.Add((p.Counter, p.Timestamp, p.Data[0], p.DataByteLength, p.TxDiscontinuity, p.BlockSamples)));

        Assert.Equal(2, sent.Count);
        // Only the first chunk keeps TxDiscontinuity, and both chunks report the original
        // 480-frame block.
        Assert.Equal((first, 1_000_000L, (byte)0, 960, true, (ushort)480), sent[0]);
        // 240 frames at 48 kHz is 5 ms, and the timestamp rises by 5000 for it, which is 5 ms in
        // microseconds.
        Assert.Equal(((ushort)(first + 1), 1_005_000L, (byte)1, 960, false, (ushort)480), sent[1]);
        // The two reserved counters are used up, so the next reservation starts at first + 2.
        Assert.Equal(first + 2, pk.ReserveCounters(1));

        // A packet within one chunk goes as it is.
        int whole = 0;
        // 100 frames is below the 240-frame chunk, so the callback runs once.
        pk.Send(new AudioPacket(1, new byte[100 * 4], 2, 9, 0), 240, 48000, false, (p, _) => whole++);
        Assert.Equal(1, whole);
    }
}

public class ReceiveStreamTests
{
    static byte[] Sine(int frames, int start)
    {
        var b = new byte[frames * 2];
        for (int i = 0; i < frames; i++)
        {
            // One period is 240 samples, which is 200 Hz at 48 kHz. Offsetting by start keeps the
            // phase continuous across packets.
            short s = (short)(8000 * Math.Sin(2 * Math.PI * (start + i) / 240.0));   // 200 Hz
            b[i * 2] = (byte)s; b[i * 2 + 1] = (byte)(s >> 8);
        }
        return b;
    }

    static AudioStream Fed(bool plc)
    {
        var st = new AudioStream(1) { Name = "peer" };
        st.UseLpcPitchPlc = plc;
        // Four packets of 480 frames each, with counters 0–3, and timestamps 10000 apart (480
        // frames is 10 ms).
        for (int k = 0; k < 4; k++) st.Enqueue(new AudioPacket(1, Sine(480, k * 480), 1, (ushort)k, k * 10000));
        return st;
    }

    [Fact]
    public void MemberStream_PlaysWhatArrivedAndCountsTheGapAfterIt()
    {
        var st = Fed(plc: false);
        var expected = Sine(480, 0);
        var got = st.GetSamplesAsShort(480, 1);
        Assert.Equal(480, got.Length);
        for (int i = 0; i < 480; i++) Assert.Equal(BitConverter.ToInt16(expected, i * 2), got[i]);
        for (int r = 1; r < 4; r++) Assert.Equal(480, st.GetSamplesAsShort(480, 1).Length);
        // With repair off, the gap comes back empty. It is counted as one underrun and no repair.
        Assert.Empty(st.GetSamplesAsShort(480, 1));            // nothing left: silence, counted
        Assert.Equal((1L, 0L), (st.UnderrunCount, st.RepairCount));
    }

    [Fact]
    public void MemberStream_WithRepairFillsTheGapWithTheContinuingWaveThatFadesOut()
    {
        var st = Fed(plc: true);
        for (int r = 0; r < 4; r++) st.GetSamplesAsShort(480, 1);
        var gap = st.GetSamplesAsShort(480, 1);
        Assert.Equal(480, gap.Length);
        Assert.Equal((1L, 1L), (st.UnderrunCount, st.RepairCount));
        // The repair goes on with the 200 Hz wave where the real audio stopped.
        var cont = Sine(480, 4 * 480);
        double dot = 0, a = 0, b = 0;
        for (int i = 0; i < 480; i++) { double x = gap[i], y = BitConverter.ToInt16(cont, i * 2); dot += x * y; a += x * x; b += y * y; }
        // The cosine similarity between the repair and the continued wave must be above 0.95,
        // which checks their shape regardless of level.
        Assert.True(dot / Math.Sqrt(a * b) > 0.95);
        int peak = 8000;
        // Up to 30 more blocks are read, stopping early once a block is empty or silent. The last
        // peak must fall below the original amplitude of 8000.
        for (int r = 0; r < 30 && peak > 0; r++) { var s = st.GetSamplesAsShort(480, 1); peak = s.Length == 0 ? 0 : s.Max(v => Math.Abs((int)v)); }
        Assert.True(peak < 8000);                                  // a long gap fades instead of looping on
    }
}
