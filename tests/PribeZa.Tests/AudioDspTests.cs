/*
 * Runs the DSP building blocks on synthetic input and checks what can be measured from their
 * output: length and pitch for the speed/pitch processor, the ceiling for the limiter, decay for
 * the reverb, and waveform continuation for the gap repair. The BGM stamp checks encode two runs,
 * then trace frame positions through locating, trimming the front and deriving the previous
 * packet's stamp. SineSource feeds a finite sine, ReadAll drains a processor, and Crossings counts
 * cycles so frequencies can be compared.
 */
using NAudio.Wave;
using PribeZa;
using Xunit;

namespace PribeZa.Tests;

public class AudioDspTests
{
    /// <summary>
    /// A 0.5-amplitude sine at 48 kHz with the same sample on every channel, which stops after
    /// totalFrames frames.
    /// </summary>
    sealed class SineSource : ISampleProvider
    {
        readonly double hz; readonly int channels; long frame; readonly long totalFrames;
        public SineSource(double hz, int channels, long totalFrames) { this.hz = hz; this.channels = channels; this.totalFrames = totalFrames; }
        public WaveFormat WaveFormat => WaveFormat.CreateIeeeFloatWaveFormat(48000, channels);
        public int Read(float[] buffer, int offset, int count)
        {
            // Only whole frames are written, limited by both the request and the frames left; once
            // the source is exhausted this returns 0.
            int frames = (int)Math.Min(count / channels, totalFrames - frame);
            for (int i = 0; i < frames; i++, frame++)
                for (int c = 0; c < channels; c++)
                    buffer[offset + i * channels + c] = (float)(0.5 * Math.Sin(2 * Math.PI * hz * frame / 48000));
            return frames * channels;
        }
    }

    /// <summary>
    /// Keeps reading 1024-sample blocks until the processor returns 0 and returns the total number
    /// of samples collected.
    /// </summary>
    static int ReadAll(BgmSpeedPitchProcessor p, ISampleProvider src, List<float> into)
    {
        var buf = new float[1024];
        int n;
        while ((n = p.Read(src, buf, 0, buf.Length)) > 0) into.AddRange(buf.AsSpan(0, n).ToArray());
        return into.Count;
    }

    /// <summary>
    /// Counts negative-to-nonnegative steps, one per sine cycle; for example, 12000 samples is 0.25
    /// s at 48 kHz, so 440 Hz gives about 110 crossings.
    /// </summary>
    static int Crossings(List<float> s, int from, int to)
    {
        int n = 0;
        for (int i = from + 1; i < to; i++) if (s[i - 1] < 0 && s[i] >= 0) n++;
        return n;
    }

    [Fact]
    public void SpeedPitch_SpeedChangesLengthAndKeyChangesFrequency()
    {
        var bypass = new BgmSpeedPitchProcessor();
        bypass.Configure(48000, 1);
        bypass.SetParameters(1.0, 0);
        // Speed 1.0 with no key shift is bypass, and the output is exactly the 48000 input
        // samples.
        Assert.True(bypass.IsBypass);
        var same = new List<float>();
        Assert.Equal(48000, ReadAll(bypass, new SineSource(440, 1, 48000), same));

        var fast = new BgmSpeedPitchProcessor();
        fast.Configure(48000, 1);
        fast.SetParameters(2.0, 0);
        Assert.False(fast.IsBypass);
        var half = new List<float>();
        int n = ReadAll(fast, new SineSource(440, 1, 48000), half);
        // Double speed roughly halves 48000 samples to about 24000.
        Assert.InRange(n, 22000, 26000);
        // Same pitch: about 440 cycles per second of output.
        Assert.InRange(Crossings(half, 2000, 14000), 100, 120);

        var up = new BgmSpeedPitchProcessor();
        up.Configure(48000, 1);
        // Twelve semitones up doubles 440 Hz to 880 Hz, so 0.25 s should give about 220 crossings.
        up.SetParameters(1.0, 12);
        var octave = new List<float>();
        n = ReadAll(up, new SineSource(440, 1, 48000), octave);
        Assert.InRange(n, 20000, 48000);
        Assert.InRange(Crossings(octave, 2000, 14000), 210, 230);
    }

    [Fact]
    public void SpeedPitch_KeepsItsTailWhenTheSourceEndsAndCopiesState()
    {
        var p = new BgmSpeedPitchProcessor();
        p.Configure(48000, 2);
        p.SetParameters(1.5, -2);
        var buf = new float[4096];
        // While the source has data the full request is filled, and the processor still holds
        // source frames it has not yet output.
        Assert.Equal(4096, p.Read(new SineSource(220, 2, 48000), buf, 0, 4096));
        Assert.True(p.BufferedSourceFrames > 0);
        var copy = new BgmSpeedPitchProcessor();
        // The copy must carry over the buffered source frames.
        copy.CopyFrom(p);
        Assert.Equal(p.BufferedSourceFrames, copy.BufferedSourceFrames);
        // An empty source ends the read without losing what is held.
        double held = p.BufferedSourceFrames;
        p.Read(new SineSource(220, 2, 0), buf, 0, 4096);
        // A read from an empty source may use up held frames but never adds any.
        Assert.True(p.BufferedSourceFrames <= held);
        p.Reset();
        Assert.Equal(0, p.BufferedSourceFrames);
    }

    [Fact]
    public void MasterLimiter_HoldsTheCeilingOnlyWhileEnabled()
    {
        // A new limiter is disabled and passes samples through unchanged.
        var lim = new MasterLimiter(48000);
        var block = new float[960];
        // Samples are on a 16-bit scale; peaks of 60000 are well above 32767.
        for (int i = 0; i < block.Length; i++) block[i] = (float)(60000 * Math.Sin(i * 0.05));
        var copy = (float[])block.Clone();
        // The 960 values are passed as 480 and 2, which multiply back to 960.
        lim.Process(copy, 480, 2);
        Assert.Equal(block, copy);                 // off: untouched
        Assert.Equal(0f, lim.LastReductionDb);

        lim.Configure(true, -6f, 1f, 80f);
        lim.Process(block, 480, 2);
        // 10^(-6/20) × 32767 is about 16423; the extra 0.5 allows for rounding.
        float ceiling = MathF.Pow(10f, -6f / 20f) * 32767f;
        Assert.All(block, v => Assert.True(MathF.Abs(v) <= ceiling + 0.5f));
        // A 60000 peak against a ceiling of about 16423 needs about 11.3 dB of reduction.
        Assert.True(lim.LastReductionDb > 6f);
        // The input peak relative to 32767 is about +5.3 dB.
        Assert.True(lim.LastInputPeakDb > 0f);

        var pcm = new short[4];
        lim.ConvertToPcm16(new[] { 40000.7f, -40000f, -1.4f, 1.6f }, pcm, 4);
        // Conversion clamps to the short range and rounds to the nearest value: 40000.7 gives
        // 32767, -40000 gives -32768, -1.4 gives -1 and 1.6 gives 2.
        Assert.Equal(new short[] { 32767, -32768, -1, 2 }, pcm);
    }

    [Fact]
    public void PlateReverb_RingsAfterAnImpulseAndResetSilencesIt()
    {
        var rv = new PlateReverb(48000);
        rv.SetDecaySeconds(1.5f); rv.SetDamping(0.3f); rv.SetBandwidth(0.9f); rv.SetPreDelayMs(10f);
        // One impulse followed by 1 s of silence; the energy of the first quarter second is
        // compared with that of the last quarter second.
        rv.ProcessFrame(10000f, out _, out _);
        double early = 0, late = 0;
        for (int i = 0; i < 48000; i++)
        {
            rv.ProcessFrame(0f, out float l, out float r);
            if (i < 12000) early += l * l + r * r; else if (i >= 36000) late += l * l + r * r;
        }
        Assert.True(early > 0);
        Assert.True(late < early);
        rv.Reset();
        rv.ProcessFrame(0f, out float l2, out float r2);
        // After Reset, silence in gives exact zeros out, so no tail survives.
        Assert.Equal(0f, l2); Assert.Equal(0f, r2);
        // Starting from 0.25 and advancing 12000 frames at 48000 Hz (a quarter second) lands on
        // 0.5.
        Assert.Equal(0.5, PlateReverb.AdvanceModulationPhase(0.25, 12000, 48000), 6);
    }

    [Fact]
    public void AudioRepair_ContinuesThePitchPeriodAndFadesOut()
    {
        var repair = new AudioRepair(1, 48000);
        var hist = new short[2400];
        // 2400 samples is 50 ms, or ten periods of 240 samples.
        for (int i = 0; i < hist.Length; i++) hist[i] = (short)(8000 * Math.Sin(2 * Math.PI * i / 240.0)); // 200 Hz
        repair.FeedHistory(hist);
        var gap = new short[480];
        repair.Synthesize(gap, 480);
        // The gap goes on with the same waveform: one period later it repeats.
        for (int i = 0; i < 240; i++) Assert.InRange(gap[i] - hist[hist.Length - 240 + i], -2, 2);
        // 48000 / 5 is 9600 samples (200 ms) more; by the end of this stretch the fade must have
        // reached silence.
        var tail = new short[48000 / 5];
        repair.Synthesize(tail, tail.Length);
        Assert.All(tail.AsSpan(tail.Length - 100).ToArray(), s => Assert.Equal(0, s));
        Assert.Equal(64, repair.SynthesizeForCrossfade(new short[64], 64));
        repair.EndCrossfade();
        repair.Reset();
        // After Reset there is no history, so the crossfade synthesis produces nothing.
        Assert.Equal(0, repair.SynthesizeForCrossfade(new short[64], 64));
    }

    [Fact]
    public void BgmStamp_DecodesLocatesCutsAndDerives()
    {
        var v = new BgmStampValue { Pflags = 1, Runs = 2 };
        v.Run0 = new BgmStampRun { Rev = 3, StartFrame = 0, SongTag = 0xabc, SegStart = 96000, Offset = 1000, Gain = 1f };
        v.Run1 = new BgmStampRun { Rev = 4, StartFrame = 200, SongTag = 0xdef, SegStart = 0, Offset = 0, Gain = 0.5f };
        var bytes = new byte[42];
        int len = BgmStampFormat.Encode(v, bytes);
        // Two runs encode to 42 bytes, and only the full 42 bytes decode.
        Assert.Equal(42, len);
        Assert.True(BgmStampFormat.TryDecode(bytes, 480, out var d));
        Assert.Equal(0xdefu, d.Run1.SongTag);
        Assert.False(BgmStampFormat.TryDecode(bytes.AsSpan(0, 41), 480, out _));   // cut short
        // Run1 starts at frame 200, which lies beyond a 100-frame packet.
        Assert.False(BgmStampFormat.TryDecode(bytes, 100, out _));                   // run past the packet

        Assert.True(BgmStampFormat.TryLocate(d, 50, out var run, out long songStart, out long songFrame));
        // Frame 50 lies in Run0: songStart = 1000 + 50 = 1050 and songFrame = 96000 + 1050 =
        // 97050.
        Assert.Equal((0xabcu, 1050L, 97050L), (run.SongTag, songStart, songFrame));
        Assert.True(BgmStampFormat.TryLocate(d, 250, out run, out songStart, out _));
        // Frame 250 lies in Run1, which starts at 200, so songStart = 0 + 50.
        Assert.Equal((0xdefu, 50L), (run.SongTag, songStart));
        Assert.False(BgmStampFormat.TryLocate(BgmStampFormat.Unknown, 0, out _, out _, out _));

        var cut = BgmStampFormat.DropFront(d, 100);
        // Dropping 100 frames keeps both runs: Run0's offset becomes 1000 + 100 = 1100, and Run1
        // now starts at 200 - 100 = 100.
        Assert.Equal((2, 1100u, (ushort)100), (cut.Runs, cut.Run0.Offset, cut.Run1.StartFrame));
        cut = BgmStampFormat.DropFront(d, 300);
        // Dropping 300 frames passes Run1's start, so only Run1 remains, with offset 0 + (300 -
        // 200) = 100.
        Assert.Equal((1, 0xdefu, 100u), (cut.Runs, cut.Run0.SongTag, cut.Run0.Offset));

        Assert.Equal(BgmStampFormat.SourceFecDerived, BgmStampFormat.DeriveFecPrev(d, BgmStampFormat.SourceStamped, 480, out var prev));
        // Going one 480-frame packet back gives Run0's offset 1000 - 480 = 520.
        Assert.Equal(520u, prev.Run0.Offset);
        // Going 2000 frames back would pass Run0's offset of 1000, so the stamp cannot be derived.
        Assert.Equal(BgmStampFormat.SourceFecUnderivable, BgmStampFormat.DeriveFecPrev(d, BgmStampFormat.SourceStamped, 2000, out _));
        Assert.Equal(BgmStampFormat.SourceNone, BgmStampFormat.DeriveFecPrev(d, BgmStampFormat.SourceNone, 480, out _));
    }
}
