/*
 * Exercises the microphone side of the program. ChannelStrip gets synthetic tones at 16-bit sample
 * scale in floats, fed through Run in fixed blocks and measured by the RMS level of their settled
 * tail. The other classes cover the effect preset store and its JSON import and export, the pitch
 * painter's RGBA output, the auto-setup planner on generated takes, and the latency policy on a
 * simulated loop-back signal. Sine, Run and TailDb are shared only by the strip tests and all
 * assume the Rate constant of their class.
 */
using PribeZa;
using PribeZa.EffectPresets;
using Xunit;

namespace PribeZa.Tests;

public class MicChannelStripTests
{
    /// <summary>
    /// All strip helpers and assertions use this rate, so Rate / 4 is the last 250 ms and Rate is
    /// one second of audio.
    /// </summary>
    const int Rate = 48000;
    /// <summary>
    /// 480 frames is 10 ms at 48 kHz, and 48000 frames split into exactly 100 blocks.
    /// </summary>
    const int Block = 480;

    // Mono sine at the given dBFS, 16-bit scale as the strip receives it.
    static float[] Sine(double hz, double dbfs, int frames)
    {
        // Peak amplitude from dBFS: -20 dBFS gives 32767 × 0.1 ≈ 3277. TailDb's √2 factor turns
        // this peak back into the same dBFS reading.
        var a = 32767.0 * Math.Pow(10, dbfs / 20);
        var x = new float[frames];
        // Phase advances by 2π·hz/Rate per frame, so 1000 Hz completes one cycle every 48 frames.
        for (int i = 0; i < frames; i++) x[i] = (float)(a * Math.Sin(2 * Math.PI * hz * i / Rate));
        return x;
    }

    // Runs the signal block by block and returns the output.
    static float[] Run(ChannelStrip strip, float[] input, int channels = 1)
    {
        // Works on a clone so a caller's input array, reused or compared later, is never changed.
        var output = (float[])input.Clone();
        var block = new float[Block * channels];
        // Only whole blocks are processed. Any shorter remainder at the end stays as an
        // unprocessed copy of the input. Every caller here passes a length that is a multiple of
        // Block × channels.
        for (int start = 0; start + Block * channels <= output.Length; start += Block * channels)
        {
            Array.Copy(output, start, block, 0, block.Length);
            // The strip processes the interleaved block in place, so it is copied back into the
            // output after the call.
            strip.Process(block, Block, channels);
            Array.Copy(block, 0, output, start, block.Length);
        }
        return output;
    }

    // RMS in dBFS of the last `frames` samples (the settled part).
    static double TailDb(float[] x, int frames, int channels = 1, int channel = 0)
    {
        double sum = 0; int n = 0;
        // Walks the last `frames` frames and reads one channel out of interleaved data at index i
        // × channels + channel.
        for (int i = x.Length / channels - frames; i < x.Length / channels; i++) { double v = x[i * channels + channel]; sum += v * v; n++; }
        // Multiplying RMS by √2 reports a sine by its peak, so a full-scale sine reads 0 dB. The
        // 1e-12 keeps Log10 off zero, so digital silence reads about -240 dB.
        return 20 * Math.Log10(Math.Sqrt(sum / n) * Math.Sqrt(2) / 32767 + 1e-12);
    }

    [Fact]
    public void GeneratedSignalComesOutGatedEqualisedAndCompressedAsSet()
    {
        // Gate: a -55 dBFS tone under a -40 dB threshold falls by the 30 dB range.
        var gate = new ChannelStrip();
        // Hold 0 and a 20 ms release let the gate close well before the measured last quarter
        // second.
        gate.SetParams(new ChannelStripParams { GateEnabled = true, GateThresholdDb = -40, GateRangeDb = 30, GateHoldMs = 0, GateReleaseMs = 20 });
        // -55 dBFS minus the 30 dB range gives -85 dBFS, within 1 dB.
        Assert.Equal(-85, TailDb(Run(gate, Sine(1000, -55, Rate)), Rate / 4), 1.0);
        Assert.False(gate.LastGateOpen);

        // EQ: +6 dB on the mid band at the tone's frequency; the high-pass takes a 50 Hz hum down.
        var eq = new ChannelStrip();
        // Only the mid band and the 300 Hz high-pass differ from the defaults.
        eq.SetParams(new ChannelStripParams { Mid1GainDb = 6, Mid1FreqHz = 1000, Mid1Q = 1, HpfHz = 300 });
        // A -20 dBFS tone at the band's centre gains 6 dB: -14 dBFS within 0.5 dB.
        Assert.Equal(-14, TailDb(Run(eq, Sine(1000, -20, Rate)), Rate / 4), 0.5);
        // Clears filter state left by the 1 kHz run so it cannot leak into the hum measurement.
        eq.Reset();
        // 50 Hz is well under the 300 Hz high-pass. It must drop more than 25 dB from its -20 dBFS
        // input.
        Assert.True(TailDb(Run(eq, Sine(50, -20, Rate)), Rate / 4) < -45);

        // Compressor: -6 dBFS over a -20 dB threshold at 4:1 with a hard knee gives -16.5 dBFS.
        var comp = new ChannelStrip();
        // The 1 ms attack and 50 ms release settle long before the measured tail.
        comp.SetParams(new ChannelStripParams { CompEnabled = true, CompThresholdDb = -20, CompRatio = 4, CompKneeDb = 0, CompAttackMs = 1, CompReleaseMs = 50 });
        // -6 dBFS is 14 dB over -20. At 4:1 only 3.5 dB of that remains, so the output is -20 +
        // 3.5 = -16.5 dBFS.
        Assert.Equal(-16.5, TailDb(Run(comp, Sine(1000, -6, Rate)), Rate / 4), 0.7);
        // The reduction is 14 - 3.5 = 10.5 dB, checked within ±1 dB.
        Assert.InRange(comp.LastGainReductionDb, 9.5, 11.5);
    }

    [Fact]
    public void DeEsserTakesDownTheSibilantBandAndLeavesTheVoiceBand()
    {
        // The threshold is far below both test tones, so the 12 dB range, not the 20:1 ratio, sets
        // how much comes off.
        var p = new ChannelStripParams { DeEsserEnabled = true, DeEsserFreqHz = 5000, DeEsserThresholdDb = -40, DeEsserRatio = 20, DeEsserRangeDb = 12 };
        var hiss = new ChannelStrip();
        hiss.SetParams(p);
        // 12 kHz lies in the sibilant band above 5 kHz. -10 dBFS less about 12 dB lands near -22
        // dBFS.
        Assert.InRange(TailDb(Run(hiss, Sine(12000, -10, Rate)), Rate / 4), -23.5, -20.5);
        // The reported reduction reaches the range but never exceeds it (12.01 allows rounding).
        Assert.InRange(hiss.LastDeEsserReductionDb, 11, 12.01);
        var voice = new ChannelStrip();
        voice.SetParams(p);
        // A 300 Hz voice tone under the same settings leaves at -10 dBFS within 0.3 dB.
        Assert.Equal(-10, TailDb(Run(voice, Sine(300, -10, Rate)), Rate / 4), 0.3);
    }

    [Fact]
    public void NeutralSettingsLeaveTheSignalUntouched()
    {
        var strip = new ChannelStrip();
        strip.SetParams(ChannelStripParams.Neutral);
        var block = Sine(1000, -20, Block);
        var copy = (float[])block.Clone();
        // With neutral parameters Process reports false and leaves the block bit-for-bit equal to
        // its copy.
        Assert.False(strip.Process(block, Block, 1));
        Assert.Equal(copy, block);
        Assert.False(strip.IsActive);
    }

    [Fact]
    public void TurningTheStripOffFadesBackToTheDrySignal()
    {
        var strip = new ChannelStrip();
        strip.SetParams(new ChannelStripParams { LowGainDb = 12, LowFreqHz = 400 });
        // Ten blocks (100 ms) make the strip active before it is switched off.
        Run(strip, Sine(100, -20, Rate / 10));
        // Null parameters switch the strip off.
        strip.SetParams(null);
        // The block after switching off still runs, crossfading to dry; the one after is skipped.
        Assert.True(strip.IsActive);
        // The first block after switching off still returns true, because it carries the crossfade
        // to dry.
        Assert.True(strip.Process(Sine(100, -20, Block), Block, 1));
        // IsActive drops only once that crossfade block has run.
        Assert.False(strip.IsActive);
        // The block after that is skipped entirely and returns false.
        Assert.False(strip.Process(Sine(100, -20, Block), Block, 1));
    }

    [Fact]
    public void HardPanLeftSilencesTheRightChannel()
    {
        var mono = Sine(1000, -20, Rate / 2);
        var stereo = new float[mono.Length * 2];
        // The same mono sample goes to both interleaved slots, so both channels start identical.
        for (int i = 0; i < mono.Length; i++) stereo[2 * i] = stereo[2 * i + 1] = mono[i];
        var strip = new ChannelStrip();
        strip.SetParams(new ChannelStripParams { Pan = -1 });
        var output = Run(strip, stereo, 2);
        // Channel 1 (right) must be below -100 dBFS, effectively silent.
        Assert.True(TailDb(output, Rate / 4, 2, 1) < -100);
        // The left channel rises by 3.01 dB, a factor of √2 in amplitude, over its -20 dBFS input.
        Assert.Equal(-20 + 3.01, TailDb(output, Rate / 4, 2, 0), 0.2);
    }

    [Fact]
    public void LimiterHoldsALoudToneUnderItsCeiling()
    {
        var strip = new ChannelStrip();
        // The tone is already -3 dBFS, above the -6 dB ceiling, before the +12 dB band adds more.
        strip.SetParams(new ChannelStripParams { LowGainDb = 12, LowFreqHz = 2000, LimiterEnabled = true, LimiterCeilingDb = -6 });
        var output = Run(strip, Sine(200, -3, Rate / 2));
        // The ceiling in sample units: 32767 × 10^(-6/20) ≈ 16422.
        var ceiling = 32767 * Math.Pow(10, -6 / 20.0);
        // The first 250 ms are skipped so only the settled part counts. One unit of slack allows
        // float rounding.
        Assert.True(output.Skip(Rate / 4).Max(v => Math.Abs(v)) <= ceiling + 1);
    }

    [Fact]
    public void EchoRepeatsAClickAfterTheDelayTime()
    {
        var strip = new ChannelStrip();
        // Zero feedback gives one repeat. Cuts at 20 Hz and 20 kHz leave the click's band open.
        strip.SetParams(new ChannelStripParams { DelayEnabled = true, DelayTimeMs = 100, DelayFeedback = 0, DelayMix = 1, DelayLowCutHz = 20, DelayHighCutHz = 20000 });
        // One block of silence lets the echo engage and the mix ramp in before the click.
        var input = new float[Rate / 2];
        // The click sits at sample 960, the start of the third block.
        input[Block * 2] = 20000;
        var output = Run(strip, input);
        // A 100 ms delay is 4800 samples, so the echo is expected at 960 + 4800 = 5760.
        int echoAt = Block * 2 + Rate / 10;
        // With a mix of 1 the dry click still passes at more than 15000 of its 20000.
        Assert.True(Math.Abs(output[Block * 2]) > 15000);
        // The echo peak is searched within ±20 samples of the expected position.
        float near = output.Skip(echoAt - 20).Take(40).Max(Math.Abs);
        // From 100 samples after the click to 100 before the echo, the output must stay quiet.
        float before = output.Skip(Block * 2 + 100).Take(Rate / 10 - 200).Max(Math.Abs);
        Assert.True(near > 5000, $"echo peak {near}");
        Assert.True(before < 1000, $"between {before}");
    }
}

public class MicEffectPresetTests
{
    /// <summary>
    /// Only the Comp kind reports a built-in name ("Vocal"); every other kind has none.
    /// </summary>
    static EffectPresetStore NewStore(List<UserEffectPreset> list)
        => new(list, kind => kind == EffectPresetKind.Comp ? new[] { "Vocal" } : Array.Empty<string>());

    [Fact]
    public void PresetSavedExportedAndImportedLoadsTheSame()
    {
        var store = NewStore(new List<UserEffectPreset>());
        var values = new Dictionary<string, float> { ["threshold_db"] = -24, ["ratio"] = 3.5f, ["attack_ms"] = 5, ["release_ms"] = 150, ["knee_db"] = 4, ["makeup_db"] = 2 };
        // Save trims the name and returns the stored form, "Soft".
        Assert.Equal("Soft", store.Save(EffectPresetKind.Comp, " Soft ", values, out _));
        // Exports every Comp preset in the store, each as a name and its value map.
        var json = EffectPresetFile.Export(EffectPresetKind.Comp, store.Names(EffectPresetKind.Comp).Select(n => (n, store.Values(EffectPresetKind.Comp, n))));

        var other = NewStore(new List<UserEffectPreset>());
        var result = EffectPresetFile.Import(EffectPresetKind.Comp, json);
        Assert.True(result.Ok);
        // A fresh store takes the imported entries, returns the added names and sets `over` to 0
        // here.
        var added = other.AddImported(EffectPresetKind.Comp, result.Entries, out var over);
        Assert.Equal(new[] { "Soft" }, added);
        Assert.Equal(0, over);
        // The values survive the round trip unchanged, key for key.
        Assert.Equal(values, other.Values(EffectPresetKind.Comp, "Soft"));
    }

    [Fact]
    public void ImportRefusesAnotherKindAndBrokenFiles()
    {
        // The cast gives the tuple the value type Export expects.
        var eq = EffectPresetFile.Export(EffectPresetKind.Eq, new[] { ("Bright", (IReadOnlyDictionary<string, float>?)new Dictionary<string, float> { ["high_gain_db"] = 3 }) });
        var wrongKind = EffectPresetFile.Import(EffectPresetKind.Reverb, eq);
        Assert.False(wrongKind.Ok);
        // The error for the mismatch mentions the kind the file actually holds, "EQ".
        Assert.Contains("EQ", wrongKind.Error);
        // Unparsable JSON, a top-level array, and a numeric format without a version are all
        // refused.
        Assert.False(EffectPresetFile.Import(EffectPresetKind.Eq, "{ not json").Ok);
        Assert.False(EffectPresetFile.Import(EffectPresetKind.Eq, "[1,2]").Ok);
        Assert.False(EffectPresetFile.Import(EffectPresetKind.Eq, "{\"format\":3,\"kind\":\"eq\",\"presets\":[]}").Ok);
    }

    [Fact]
    public void ImportClampsValuesDropsUnknownKeysAndSkipsEmptyPresets()
    {
        // A well-formed delay file: one preset with out-of-range and unknown keys, and one with
        // only an unknown key.
        const string json = """
            {"format":"pribeza-effect-presets","version":1,"kind":"delay","presets":[
              {"name":"Far","values":{"time_ms":5000,"feedback":0.5,"ping_pong":0.7,"colour":3}},
              {"name":"Empty","values":{"colour":1}}]}
            """;
        var result = EffectPresetFile.Import(EffectPresetKind.Delay, json);
        Assert.True(result.Ok);
        var far = Assert.Single(result.Entries);
        // time_ms 5000 comes back as 2000, and ping_pong 0.7 comes back as 1.
        Assert.Equal(2000f, far.Values["time_ms"]);
        Assert.Equal(1f, far.Values["ping_pong"]);
        // The unknown "colour" key is dropped.
        Assert.False(far.Values.ContainsKey("colour"));
        // "Empty" has no known keys left after filtering, so it is listed as skipped rather than
        // imported.
        Assert.Equal(new[] { "Empty" }, result.Skipped);
    }

    [Fact]
    public void StoreRejectsBuiltInNamesAndNumbersImportedClashes()
    {
        var store = NewStore(new List<UserEffectPreset>());
        var v = new Dictionary<string, float> { ["ratio"] = 2 };
        // A name equal to a built-in is refused: Save returns null and fills `error`.
        Assert.Null(store.Save(EffectPresetKind.Comp, "Vocal", v, out var error));
        Assert.Contains("組み込み", error);
        store.Save(EffectPresetKind.Comp, "Mine", v, out _);
        // One import clashes with a saved user preset and the other with a built-in name.
        var added = store.AddImported(EffectPresetKind.Comp, new[] { new EffectPresetFile.Entry("Mine", v), new EffectPresetFile.Entry("Vocal", v) }, out _);
        // Both clashes are kept under a " (2)" suffix instead of being overwritten or dropped.
        Assert.Equal(new[] { "Mine (2)", "Vocal (2)" }, added);
    }
}

public class MicVoiceChangerPitchTests
{
    /// <summary>
    /// Seven colours, passed to Paint in this order.
    /// </summary>
    static readonly VoiceChangerPitchColors Colors = new(
        new(10, 10, 10), new(0, 200, 0), new(200, 200, 0), new(200, 0, 0), new(90, 90, 90), new(0, 0, 200), new(200, 0, 200));

    /// <summary>
    /// A slot carrying the valid and analysed flags and the active and pitch-sync decisions, with
    /// only the frequency varying.
    /// </summary>
    static VoiceChangerPitchSlot Voiced(float hz) => new(hz, 0.02f, 0f, 2, 1,
        VoiceChangerPitchSlot.FlagStateValid | VoiceChangerPitchSlot.FlagAnalysed,
        VoiceChangerPitchSlot.DecisionActive | VoiceChangerPitchSlot.DecisionPitchSync);

    /// <summary>
    /// Pixels are 4 bytes each, and byte 3 of a pixel is its alpha.
    /// </summary>
    static int Alpha(byte[] px, int width, int x, int y) => px[(y * width + x) * 4 + 3];

    [Fact]
    public void PitchTrackIsDrawnAtTheRowOfItsPitch()
    {
        const int W = 500, H = 120;
        var painter = new VoiceChangerPitchPainter();
        painter.Update(Enumerable.Repeat(Voiced(220f), 50).ToArray());
        var px = new byte[W * H * 4];
        // Paints into a 500 × 120 RGBA buffer that starts fully transparent (all zeros).
        painter.Paint(px, W, H, Colors, 1f);

        // The pitch rows run from 0 to H - 6 = 114, and YOfHz gives a fraction of that.
        int bottom = H - 5 - 1;
        int y220 = (int)(VoiceChangerPitchPainter.YOfHz(220) * bottom);
        int y110 = (int)(VoiceChangerPitchPainter.YOfHz(110) * bottom);
        // The newest slot is at the right edge: opaque at the 220 Hz row, transparent an octave
        // lower.
        Assert.Equal(255, Alpha(px, W, W - 1, y220));
        Assert.Equal(0, Alpha(px, W, W - 1, y110));
        // Only the newest 50 slots are drawn, right-aligned: the left side carries no trace.
        Assert.Equal(0, Alpha(px, W, 10, y220));
        // A well-periodic detected pitch is rated good.
        Assert.True(painter.ConfidenceAt(painter.Count - 1) > 0.9f);
    }

    [Fact]
    public void TrackLongerThanTheViewKeepsItsNewestSlots()
    {
        var painter = new VoiceChangerPitchPainter();
        var track = Enumerable.Range(0, VoiceChangerPitchPainter.VisibleSlots + 20)
            .Select(i => i < 20 ? new VoiceChangerPitchSlot(0, 1, 0, 0, 0, VoiceChangerPitchSlot.FlagStateValid, 0) : Voiced(330f)).ToArray();
        // The first 20 slots are zero-frequency and carry only the valid flag; the rest are voiced
        // at 330 Hz.
        painter.Update(track);
        // Only VisibleSlots are kept, so the 20 oldest slots are dropped.
        Assert.Equal(VoiceChangerPitchPainter.VisibleSlots, painter.Count);
        // Confidence at the oldest kept slot is never negative.
        Assert.True(painter.ConfidenceAt(0) >= 0);
    }
}

public class MicAutoSetupTests
{
    // A low rate keeps the planner's repeated renders of the takes quick.
    const int Rate = 16000;

    // A take: a 220 Hz voice in syllables at the given dBFS over a -75 dBFS noise floor.
    static float[] Take(double voiceDbfs, double seconds, bool voiced, int seed)
    {
        // A fixed seed makes every take, and so every plan, repeatable.
        var rnd = new Random(seed);
        int n = (int)(seconds * Rate);
        var x = new float[n];
        // The √2 factor makes the 220 Hz component's RMS equal voiceDbfs while a syllable is at
        // its peak.
        double a = 32767 * Math.Pow(10, voiceDbfs / 20) * Math.Sqrt(2);
        // Uniform noise in [-1, 1] has an RMS of 1/√3, so multiplying by √3 puts the noise RMS at
        // -75 dBFS.
        double noise = 32767 * Math.Pow(10, -75 / 20.0) * Math.Sqrt(3);
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            // A half-wave rectified 2.5 Hz sine: 200 ms of voice, then 200 ms of quiet. Unvoiced
            // takes hold only noise.
            double syllable = voiced ? Math.Max(0, Math.Sin(2 * Math.PI * 2.5 * t)) : 0;
            double v = a * syllable * (Math.Sin(2 * Math.PI * 220 * t) + 0.3 * Math.Sin(2 * Math.PI * 440 * t));
            x[i] = (float)(v + noise * (rnd.NextDouble() * 2 - 1));
        }
        return x;
    }

    static MicAutoSetupResult PlanFor(double voiceDbfs)
    {
        // 160 frames is 10 ms at 16 kHz.
        var rec = new MicAutoSetupRecording { SampleRate = Rate, BlockFrames = 160 };
        // The same take goes into both buffer slots of each step.
        void Step(MicAutoSetupStep step, float[] x) => rec.Set(step, x, x.Length, x, x.Length);
        Step(MicAutoSetupStep.Silence, Take(0, 1, false, 1));
        Step(MicAutoSetupStep.Speech, Take(voiceDbfs, 1.2, true, 2));
        // The sung take is 3 dB louder than the spoken one.
        Step(MicAutoSetupStep.Sing, Take(voiceDbfs + 3, 1.2, true, 3));
        return MicAutoSetupPlanner.Plan(rec, new MicAutoSetupValues(), MicAutoSetupStyle.Natural, null);
    }

    [Fact]
    public void PlannerLiftsAQuietTakeAndLeavesALoudOneAtUnity()
    {
        var quiet = PlanFor(-50);
        Assert.False(quiet.Aborted, quiet.AbortReason);
        // A -50 dBFS voice gets more than 1.5× volume…
        Assert.True(quiet.After.micVolume > 1.5f, $"quiet volume {quiet.After.micVolume}");
        // …but never more than +12 dB, about 3.98×.
        Assert.True(quiet.After.micVolume <= (float)Math.Pow(10, 12 / 20.0) + 1e-4f);

        var loud = PlanFor(-15);
        Assert.False(loud.Aborted, loud.AbortReason);
        // A -15 dBFS voice keeps unity volume within three decimals.
        Assert.Equal(1f, loud.After.micVolume, 3);
    }

    [Fact]
    public void PlannerAbortsOnAClippedOrMissingTake()
    {
        var rec = new MicAutoSetupRecording { SampleRate = Rate, BlockFrames = 160 };
        var clipped = Take(-10, 2, true, 4);
        // Ten full-scale samples make the take clipped.
        for (int i = 1000; i < 1010; i++) clipped[i] = 32767;
        var silence = Take(0, 2, false, 5);
        rec.Set(MicAutoSetupStep.Silence, silence, silence.Length, silence, silence.Length);
        rec.Set(MicAutoSetupStep.Speech, clipped, clipped.Length, clipped, clipped.Length);
        // With only silence and a clipped speech take, planning aborts.
        Assert.True(MicAutoSetupPlanner.Plan(rec, new MicAutoSetupValues(), MicAutoSetupStyle.Natural, null).Aborted);
        rec.Set(MicAutoSetupStep.Sing, clipped, clipped.Length, clipped, clipped.Length);
        var r = MicAutoSetupPlanner.Plan(rec, new MicAutoSetupValues(), MicAutoSetupStyle.Natural, null);
        Assert.True(r.Aborted);
        // Once the sung take is present as well, the abort reason is the description of the
        // Clipped issue.
        Assert.Equal(MicAutoSetupPlanner.DescribeIssue(MicAutoSetupStepIssue.Clipped), r.AbortReason);
    }
}

public class MicLatencyTests
{
    const int Rate = 48000;

    // Follows one pulse of a stage through a loop-back signal the way the measurement does: the
    // noise bins set the thresholds, then the onset gate listens from the emit frame on.
    static double MeasureMs(MicLatencyPolicy.Stage stage, int delayFrames, double pathGain, int noiseAmplitude)
    {
        var rnd = new Random(7);
        // 300 ms of noise (14400 frames) sets the thresholds, and the pulse is emitted 10 ms
        // later, at frame 14880.
        int noiseFrames = Rate * 300 / 1000, emitAt = noiseFrames + Rate / 100;
        // The buffer extends 200 ms past the delayed pulse so a late onset can still be confirmed.
        var signal = new float[emitAt + delayFrames + Rate / 5];
        for (int i = 0; i < signal.Length; i++) signal[i] = (float)(noiseAmplitude * (rnd.NextDouble() * 2 - 1));
        // The pulse is added on top of the noise at emitAt + delay, scaled by the path gain.
        for (int i = 0; i < MicLatencyPolicy.PulseFrameCount(stage, Rate); i++)
            signal[emitAt + delayFrames + i] += (float)(pathGain * MicLatencyPolicy.PulseSampleAt(stage, i, Rate));

        // One filter instance follows the whole signal in order. Level runs it on every sample
        // even when the stage reads the raw level.
        var filter = new MicLatencyPolicy.ToneBandFilter();
        filter.Configure(Rate);
        int Level(int i)
        {
            float band = Math.Abs(filter.Process(0, signal[i]));
            return stage.BandPass ? (int)band : (int)Math.Abs(signal[i]);
        }

        var bins = new List<int>();
        // Bins are 1 ms (48 frames) each, and each bin contributes its peak level.
        for (int start = 0; start < noiseFrames; start += Rate / 1000)
        {
            int peak = 0;
            for (int i = start; i < start + Rate / 1000; i++) peak = Math.Max(peak, Level(i));
            bins.Add(peak);
        }
        int noise = MicLatencyPolicy.NoiseLevelFromBinPeaks(bins);
        int threshold = MicLatencyPolicy.DetectionThreshold(noise, stage.MarginDb, stage.MinThreshold, out _);
        // The rise threshold is derived from the detection threshold and the noise level for this
        // stage.
        int rise = MicLatencyPolicy.RiseThreshold(threshold, noise, stage);

        var gate = new MicLatencyPolicy.OnsetGate();
        gate.Reset();
        // Samples between the noise section and the emit frame still go through the filter so its
        // state stays continuous.
        for (int i = noiseFrames; i < emitAt; i++) Level(i);
        for (int i = emitAt; i < signal.Length; i++)
        {
            int level = Level(i);
            gate.Step(level >= threshold, level >= rise, i, 72, 144);
            // Confirmation needs ConfirmMs worth of frames; 10 ms would be 480. The onset is then
            // converted from frames to ms relative to the emit frame.
            if (gate.IsConfirmed(Rate * stage.ConfirmMs / 1000))
                return (gate.Onset - emitAt) * 1000.0 / Rate;
        }
        // NaN when no onset was confirmed before the buffer ended.
        return double.NaN;
    }

    [Fact]
    public void MeasurementFindsTheDelayPutIntoALoopBackSignal()
    {
        var click = MicLatencyPolicy.Stages[0];
        // 1800 frames is 37.5 ms. The click stage must recover it within 1 ms at half gain over
        // ±60 noise.
        Assert.Equal(37.5, MeasureMs(click, Rate * 375 / 10000, 0.5, 60), 1);
        var tone = MicLatencyPolicy.Stages[6];
        // 5760 frames is 120 ms. The tone stage must recover it within its own PrecisionMs.
        Assert.Equal(120, MeasureMs(tone, Rate * 120 / 1000, 0.2, 200), tone.PrecisionMs);
    }

    [Fact]
    public void LoudNoiseCapsTheThresholdAndSaysSo()
    {
        // Noise at 2000 pins the threshold to the maximum and sets tooLoud; noise at 3 falls back
        // to the minimum without it.
        Assert.Equal(MicLatencyPolicy.MaxDetectionThreshold, MicLatencyPolicy.DetectionThreshold(2000, out bool tooLoud));
        Assert.True(tooLoud);
        Assert.Equal(MicLatencyPolicy.MinDetectionThreshold, MicLatencyPolicy.DetectionThreshold(3, out tooLoud));
        Assert.False(tooLoud);
    }

    [Fact]
    public void MissedPulsesEscalateToALouderStageAndTheLastStageFinishes()
    {
        // From stage 0, one case stays on pulses and another escalates. The last stage finishes
        // instead of escalating.
        Assert.Equal(MicLatencyPolicy.NextStep.Pulse, MicLatencyPolicy.AfterPulse(0, 2, 2));
        Assert.Equal(MicLatencyPolicy.NextStep.Escalate, MicLatencyPolicy.AfterPulse(0, 1, 0));
        Assert.Equal(MicLatencyPolicy.NextStep.Finish, MicLatencyPolicy.AfterPulse(MicLatencyPolicy.Stages.Length - 1, 3, 0));
        // A NaN measurement maps to -1, and 500.4 ms is reported as 500.
        Assert.Equal(-1, MicLatencyPolicy.MeasurementResult(double.NaN));
        Assert.Equal(500, MicLatencyPolicy.MeasurementResult(500.4));
    }
}
