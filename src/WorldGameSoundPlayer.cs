/*
 * Keeps a bank of short mono clips, each taken from a supplied file sample or synthesised, plus
 * seven pitch-shifted copies of the Knock3 clip, and mixes them into an interleaved output buffer.
 * Configure builds a new immutable bank and publishes it whole. Trigger calls only bump atomic
 * counters and return. On each RenderAdditive call, the audio side drains those counters into a
 * fixed pool of 24 voices, sums every active voice into the buffer, and synthesises an optional
 * pitch track sample by sample. Stop requests reach the render side through generation counters,
 * and triggers are ignored until the first Configure.
 */
namespace PribeZa;

/// <summary>Short synthesised or file-backed sounds for world games.</summary>
internal sealed class WorldGameSoundPlayer
{
    /// <summary>
    /// Clip indices put every enum sound first, then the seven Knock3 variants; TryGetClip and
    /// Knock3VariantClipIndex use the same layout.
    /// </summary>
    internal static readonly int ClipCount = Enum.GetValues<WorldGameSound>().Length + RandomPitchVariantCount;
    internal const int MaxVoices = 24;

    /// <summary>
    /// Variant 0 maps to the first index after the last enum sound, and variant 6 to the last clip
    /// index.
    /// </summary>
    internal static int Knock3VariantClipIndex(int variant) => Enum.GetValues<WorldGameSound>().Length + variant;

    /// <summary>
    /// Rebuilds the bank for a sample rate; a non-empty entry in fileSamples, at a sound's enum
    /// index, replaces that sound's synthesised version.
    /// </summary>
    internal void Configure(int sampleRate, IReadOnlyList<float[]>? fileSamples = null)
    {
        // A rate of 4000 becomes 8000 and 250000 becomes 192000, so synthesis never runs with an
        // extreme rate.
        var clamped = Math.Clamp(sampleRate, 8000, 192000);
        var current = Volatile.Read(ref bank);
        // Old synthesised data can be reused only when the rate is unchanged, because synthesised
        // clips are built for one rate.
        var reusable = current != null && current.SampleRate == clamped;
        var sounds = new float[pendingTriggers.Length][];
        var synthesized = new bool[pendingTriggers.Length];
        foreach (var sound in Enum.GetValues<WorldGameSound>()) {
            var index = (int)sound;
            // A null list, an index past the list's end, or a null or empty entry all fall back to
            // synthesis.
            float[]? fileSample = fileSamples != null && index < fileSamples.Count ? fileSamples[index] : null;
            if (fileSample != null && fileSample.Length > 0) {
                sounds[index] = fileSample;
            } else {
                // Only a clip the old bank synthesised is reused, so a sound that came from a file
                // and has now lost its file is rebuilt.
                sounds[index] = reusable && current!.Synthesized[index] ? current.Sounds[index] : BuildSound(sound, clamped);
                synthesized[index] = true;
            }
        }

        var knock3 = (int)WorldGameSound.Knock3;
        float[][] knock3Variants;
        // Uses reference equality: the variants are kept only when Knock3 is the very same array,
        // meaning it was reused rather than rebuilt or newly supplied.
        if (reusable && current!.Sounds[knock3] == sounds[knock3]) {
            knock3Variants = current.Knock3PitchVariants;
        } else {
            knock3Variants = new float[RandomPitchVariantCount][];
            for (var variant = 0; variant < knock3Variants.Length; variant++) {
                // Variants 0 to 6 give shifts of -3 to +3 semitones; variant 0 uses a rate of
                // 2^(-3/12), about 0.841, so the copy is longer and lower.
                var semitones = variant - 3.0;
                knock3Variants[variant] = ResampleForPitch(sounds[knock3], Math.Pow(2, semitones / 12.0));
            }
        }

        // The bank is replaced as one object, so a render pass always sees sounds, variants and
        // rate that belong together.
        Volatile.Write(ref bank, new SoundBank(clamped, sounds, knock3Variants, synthesized));
        BankChanged?.Invoke();
    }

    internal bool TryGetClip(int clipIndex, out float[] samples, out int sampleRate)
    {
        samples = [];
        sampleRate = 0;
        var current = Volatile.Read(ref bank);
        if (current == null || clipIndex < 0) {
            return false;
        }
        // Indices below the sound count are plain sounds; the next seven indices are the Knock3
        // variants.
        var soundCount = current.Sounds.Length;
        if (clipIndex < soundCount) {
            samples = current.Sounds[clipIndex];
        } else if (clipIndex - soundCount < current.Knock3PitchVariants.Length) {
            samples = current.Knock3PitchVariants[clipIndex - soundCount];
        } else {
            return false;
        }
        sampleRate = current.SampleRate;
        // A clip that exists but is empty still reports failure.
        return samples.Length != 0;
    }

    /// <summary>
    /// True while a requested track waits for the render side, or while that side is still sounding
    /// a track, including its fade-out.
    /// </summary>
    internal bool IsPitchActive => Volatile.Read(ref pendingPitchTrack) != null || Volatile.Read(ref pitchSounding);

    internal void Trigger(WorldGameSound sound)
    {
        var index = (int)sound;
        // The uint cast also rejects negative indices; before the first Configure, triggers are
        // dropped.
        if ((uint)index >= (uint)pendingTriggers.Length || Volatile.Read(ref bank) == null) {
            return;
        }
        // Only counts the request; the next render pass starts the voice.
        Interlocked.Increment(ref pendingTriggers[index]);
        // Raised on the caller's thread, after the request is queued.
        ClipTriggered?.Invoke(index);
    }

    /// <summary>Requests a knocking sound at one of seven pitches, a semitone apart.</summary>
    internal void TriggerKnock3RandomPitch()
    {
        if (Volatile.Read(ref bank) == null) { return; }
        // Next(7) returns 0 to 6, which picks one of the seven variants.
        var variant = Random.Shared.Next(RandomPitchVariantCount);
        Interlocked.Increment(ref pendingKnock3PitchTriggers[variant]);
        ClipTriggered?.Invoke(Knock3VariantClipIndex(variant));
    }

    /// <summary>Starts a mono pitch track; the phase is kept continuous between adjacent notes.</summary>
    internal void PlayPitch(WorldPitchTrack track)
    {
        // Empty tracks are ignored and raise no event.
        if (track.Frequencies.Length == 0 || Volatile.Read(ref bank) == null) { return; }
        PitchPlayed?.Invoke(track);
        // Replaces any request the render side has not yet taken, so only the latest track plays.
        Interlocked.Exchange(ref pendingPitchTrack, track);
    }

    internal void StopPitch()
    {
        // Dropping the pending track stops a queued track from starting later.
        Interlocked.Exchange(ref pendingPitchTrack, null);
        // The render side compares this counter with its own copy and drops the current track when
        // they differ.
        Interlocked.Increment(ref pitchStopGeneration);
        PitchStopped?.Invoke();
    }

    internal bool TryGetPitchPlayback(out WorldPitchTrack? track, out long positionFrames)
    {
        track = Volatile.Read(ref pendingPitchTrack);
        positionFrames = 0;
        // A track still waiting to start is reported at position 0.
        if (track != null) { return true; }
        if (!Volatile.Read(ref pitchSounding)) { return false; }
        track = Volatile.Read(ref pitchTrack);
        if (track == null) { return false; }
        // The position counts output frames since the track started, at the bank's sample rate.
        positionFrames = (long)Volatile.Read(ref pitchPositionSamples);
        return true;
    }

    internal void StopAll()
    {
        // Pending counts are zeroed before the generation bump, so queued triggers do not start
        // after the voices are cleared.
        StopPitch();
        for (var index = 0; index < pendingTriggers.Length; index++) { Interlocked.Exchange(ref pendingTriggers[index], 0); }
        for (var index = 0; index < pendingKnock3PitchTriggers.Length; index++) { Interlocked.Exchange(ref pendingKnock3PitchTriggers[index], 0); }
        Interlocked.Increment(ref stopGeneration);
        StoppedAll?.Invoke();
    }

    /// <summary>Adds a mono sound into a slice of an interleaved WASAPI output buffer.</summary>
    internal bool RenderAdditive(float[] dest, int frames, int outChannels) =>
        RenderAdditive(dest, frames, outChannels, true, true);

    /// <summary>
    /// Adds into dest without clearing it, pitch track first and then clips; returns whether
    /// anything was written, and returns false for bad sizes.
    /// </summary>
    internal bool RenderAdditive(float[] dest, int frames, int outChannels, bool includeClips, bool includePitch)
    {
        if (dest == null || frames <= 0 || outChannels <= 0 || frames * outChannels > dest.Length) { return false; }
        var touched = false;
        if (includePitch) { touched = RenderPitchAdditive(dest, frames, outChannels) || touched; }
        if (!includeClips) { return touched; }

        var generation = Volatile.Read(ref stopGeneration);
        // Voices are changed only in this method, so a stop is applied here by clearing the whole
        // pool.
        if (generation != renderedStopGeneration) {
            Array.Clear(voices);
            renderedStopGeneration = generation;
        }
        StartPendingVoices();

        for (var v = 0; v < voices.Length; v++) {
            // An empty slot has null samples and is skipped.
            if (voices[v].Samples is not { } source) { continue; }
            var position = voices[v].Position;
            // With 480 frames requested, a 1000-sample clip at position 800 plays 200 frames and
            // then frees its voice.
            var count = Math.Min(frames, source.Length - position);
            if (count <= 0) {
                voices[v] = default;
                continue;
            }
            touched = true;
            var gain = voices[v].Gain;
            for (var frame = 0; frame < count; frame++) {
                var sample = source[position + frame] * gain;
                var offset = frame * outChannels;
                for (var channel = 0; channel < outChannels; channel++) { dest[offset + channel] += sample; }
            }
            position += count;
            if (position >= source.Length) { voices[v] = default; }
            else { voices[v].Position = position; }
        }
        return touched;
    }

    /// <summary>Synthesises the pitch track one sample at a time with a running phase,
    /// so the pitch changes between notes without jumps in the waveform.</summary>
    private bool RenderPitchAdditive(float[] dest, int frames, int outChannels)
    {
        var pitchGeneration = Volatile.Read(ref pitchStopGeneration);
        // Applies a StopPitch by silencing at once, with no fade.
        if (pitchGeneration != renderedPitchStopGeneration) {
            renderedPitchStopGeneration = pitchGeneration;
            pitchTrack = null;
            pitchEnvelope = 0;
        }
        // Taking the request atomically means it starts exactly once, from sample 0 and phase 0.
        var requestedPitch = Interlocked.Exchange(ref pendingPitchTrack, null);
        if (requestedPitch != null) {
            pitchTrack = requestedPitch;
            pitchPositionSamples = 0;
            pitchPhase = 0;
            pitchEnvelope = 0;
        }
        var track = pitchTrack;
        var sampleRate = Volatile.Read(ref bank)?.SampleRate ?? 0;
        // With no track or no bank, the track is marked as not sounding, so IsPitchActive can turn
        // false.
        if (track == null || sampleRate <= 0) {
            if (pitchSounding) { Volatile.Write(ref pitchSounding, false); }
            return false;
        }
        if (!pitchSounding) { Volatile.Write(ref pitchSounding, true); }

        // At 48000 Hz with a 10 ms interval, each frequency point lasts 480 samples; the floor of
        // 1 stops a zero interval from dividing by zero.
        var samplesPerPoint = Math.Max(1.0, sampleRate * track.IntervalMs / 1000.0);
        // At 48000 Hz the factor is 1000/(8*48000), about 0.0026 per sample; the clamp keeps it
        // between 0.0005 and 1 for any rate.
        var envelopeAlpha = Math.Clamp(1000f / (PitchEnvelopeMs * sampleRate), 0.0005f, 1f);
        var realWaveStep = Math.Tau / sampleRate;

        for (var frame = 0; frame < frames; frame++) {
            var pointIndex = (int)(pitchPositionSamples / samplesPerPoint);
            // After the last point, the last frequency is held while the envelope fades; the track
            // ends only once the envelope is near zero.
            if (pointIndex >= track.Frequencies.Length) {
                if (pitchEnvelope <= 0.0005f) {
                    pitchTrack = null;
                    break;
                }
                pointIndex = track.Frequencies.Length - 1;
            }
            // A frequency of 0 or less is a rest: the envelope fades to zero and the phase holds
            // still.
            var frequency = pointIndex >= 0 ? track.Frequencies[pointIndex] : 0;
            // The envelope follows its target over about 8 ms, so notes start and end without clicks.
            var audible = frequency > 0 && pointIndex < track.Frequencies.Length &&
                          pitchPositionSamples < track.Frequencies.Length * samplesPerPoint;
            var targetEnvelope = audible ? track.Amplitude : 0;
            pitchEnvelope += (targetEnvelope - pitchEnvelope) * envelopeAlpha;
            if (audible) {
                // The phase moves only while audible, so a note after a rest starts from the held
                // phase.
                pitchPhase += frequency * realWaveStep;
                // Wraps at most once per sample, which keeps the phase small enough for float
                // precision.
                if (pitchPhase > Math.Tau) { pitchPhase -= Math.Tau; }
            }
            if (pitchEnvelope > 0.0005f) {
                var sample = MathF.Sin((float)pitchPhase) * pitchEnvelope;
                var offset = frame * outChannels;
                for (var channel = 0; channel < outChannels; channel++) { dest[offset + channel] += sample; }
            }
            pitchPositionSamples++;
        }
        // Returns true whenever a track was present at the start, even if it ended during this
        // buffer.
        return true;
    }

    private void StartPendingVoices()
    {
        var current = Volatile.Read(ref bank);
        if (current == null) { return; }
        // Volume is read once here, so changing it affects only voices started later, never
        // playing voices or the pitch track.
        var gain = Volume;
        for (var sound = 0; sound < pendingTriggers.Length; sound++) {
            // Exchanging with 0 takes the count atomically, so a trigger arriving meanwhile is
            // kept for the next pass.
            var count = Interlocked.Exchange(ref pendingTriggers[sound], 0);
            // More than 24 starts would only replace each other in the pool.
            count = Math.Min(count, MaxVoices);
            while (count-- > 0) { StartVoice(current.Sounds[sound], gain); }
        }

        for (var variant = 0; variant < pendingKnock3PitchTriggers.Length; variant++) {
            var count = Math.Min(Interlocked.Exchange(ref pendingKnock3PitchTriggers[variant], 0), MaxVoices);
            while (count-- > 0) { StartVoice(current.Knock3PitchVariants[variant], gain); }
        }
    }

    private void StartVoice(float[] samples, float gain)
    {
        var target = -1;
        var oldest = long.MaxValue;
        for (var v = 0; v < voices.Length; v++) {
            // Prefers the first free slot; otherwise the voice with the lowest sequence, the one
            // started earliest, is replaced.
            if (voices[v].Samples == null) { target = v; break; }
            if (voices[v].Sequence < oldest) { oldest = voices[v].Sequence; target = v; }
        }
        // Stays -1 only when the pool has no slots.
        if (target < 0) { return; }
        voices[target] = new Voice { Samples = samples, Position = 0, Sequence = ++voiceSequence, Gain = gain };
    }

    private static float[] BuildSound(WorldGameSound sound, int sampleRate)
    {
        if (sound == WorldGameSound.BuzzerCorrect) { return BuildChime(sampleRate); }
        if (sound == WorldGameSound.BuzzerWrong) { return BuildBuzz(sampleRate); }
        // Each tone is (frequency in Hz, seconds, volume), and the tones play one after another.
        Tone[] tones = sound switch {
            WorldGameSound.Start => [new(523.25, 0.09, 0.22), new(783.99, 0.13, 0.24)],
            WorldGameSound.BlockBroken => [new(920, 0.055, 0.19)],
            WorldGameSound.PaddleReflected => [new(330, 0.045, 0.18), new(440, 0.045, 0.16)],
            WorldGameSound.PongHit => [new(240, 0.035, 0.2), new(360, 0.035, 0.17)],
            WorldGameSound.PongGoal => [new(659.25, 0.08, 0.2), new(987.77, 0.16, 0.23)],
            WorldGameSound.Cheers => [new(1540, 0.028, 0.18), new(2130, 0.045, 0.17), new(1760, 0.09, 0.13)],
            WorldGameSound.Gulp => [new(185, 0.06, 0.14), new(145, 0.07, 0.16), new(112, 0.09, 0.15), new(82, 0.11, 0.12)],
            WorldGameSound.Pour => [new(220, 0.10, 0.10), new(260, 0.12, 0.11), new(300, 0.14, 0.12), new(340, 0.16, 0.10)],
            WorldGameSound.BoardMove => [new(610, 0.045, 0.13)],
            WorldGameSound.GameOver => [new(392, 0.13, 0.20), new(329.63, 0.13, 0.20), new(261.63, 0.24, 0.22)],
            WorldGameSound.DiceRoll => [new(220, 0.035, 0.16), new(310, 0.035, 0.14), new(180, 0.045, 0.15)],
            WorldGameSound.Whistle => [new(1568, 0.10, 0.18), new(2093, 0.18, 0.20)],
            WorldGameSound.Click => [new(1320, 0.045, 0.17)],
            WorldGameSound.Knock1 or WorldGameSound.Knock2 or WorldGameSound.Knock3 or WorldGameSound.Knock4 => [new(280, 0.055, 0.20)],
            WorldGameSound.Alarm1 => [new(880, 0.16, 0.18), new(660, 0.16, 0.18)],
            WorldGameSound.Alarm2 => [new(740, 0.13, 0.18), new(980, 0.13, 0.18)],
            WorldGameSound.Alarm3 => [new(1046.50, 0.18, 0.18), new(783.99, 0.18, 0.18)],
            WorldGameSound.Explosion => [new(92, 0.20, 0.24), new(54, 0.34, 0.22)],
            WorldGameSound.RouletteTick => [new(1975.53, 0.04, 0.16)],
            // The metronome's off-beat tick.
            WorldGameSound.Tank => [new(1046.50, 0.035, 0.16)],
            WorldGameSound.Fanfare or WorldGameSound.FanfareAlt => [new(523.25, 0.12, 0.20), new(659.25, 0.12, 0.20), new(783.99, 0.14, 0.22), new(1046.50, 0.28, 0.24)],
            _ => [new(523.25, 0.12, 0.20), new(659.25, 0.12, 0.20), new(783.99, 0.14, 0.22), new(1046.50, 0.28, 0.24)]
        };
        var total = 0;
        // At 48000 Hz, Start is 0.09*48000 + 0.13*48000 = 4320 + 6240 = 10560 samples; each tone
        // has at least one sample.
        foreach (var tone in tones) { total += Math.Max(1, (int)(tone.Seconds * sampleRate)); }
        var samples = new float[total];
        var offset = 0;
        foreach (var tone in tones) {
            var count = Math.Max(1, (int)(tone.Seconds * sampleRate));
            for (var i = 0; i < count; i++) {
                var t = i / (double)count;
                // The sin(pi t) term is zero at both ends, so tones start and stop without clicks;
                // the (1-t)^0.35 factor makes the tail decay earlier.
                var envelope = Math.Sin(Math.PI * t) * Math.Pow(1 - t, 0.35);
                var partial = Math.Sin(i * Math.Tau * tone.Frequency / sampleRate);
                // Adds the second harmonic at 0.18 of the fundamental's level.
                var second = Math.Sin(i * Math.Tau * tone.Frequency * 2 / sampleRate) * 0.18;
                samples[offset++] = (float)((partial + second) * envelope * tone.Volume);
            }
        }
        return samples;
    }

    /// <summary>Linearly resamples a mono clip by the given rate.</summary>
    private static float[] ResampleForPitch(float[] input, double rate)
    {
        // Empty input or a bad rate returns the input array itself, not a copy.
        if (input.Length == 0 || !double.IsFinite(rate) || rate <= 0) { return input; }
        // 1000 samples at rate 2^(3/12), about 1.189, gives ceil(840.9) = 841 samples.
        var outputLength = Math.Max(1, (int)Math.Ceiling(input.Length / rate));
        var output = new float[outputLength];
        for (var i = 0; i < outputLength; i++) {
            var source = i * rate;
            // Both neighbours are clamped to the last sample, so reads near the end stay inside
            // the array.
            var left = Math.Min((int)source, input.Length - 1);
            var right = Math.Min(left + 1, input.Length - 1);
            var fraction = (float)(source - left);
            output[i] = input[left] + (input[right] - input[left]) * fraction;
        }
        return output;
    }

    /// <summary>Low-passed pair of detuned sawtooths for a wrong answer.</summary>
    private static float[] BuildBuzz(int sampleRate)
    {
        // Half a second of audio; the duration is rounded down to whole samples.
        var samples = new float[(int)(0.50 * sampleRate)];
        var attack = 0.01 * sampleRate;
        var release = 0.06 * sampleRate;
        var filtered = 0.0;
        // Coefficient for a one-pole low-pass filter at about 1200 Hz.
        var alpha = 1 - Math.Exp(-Math.Tau * 1200 / sampleRate);
        for (var i = 0; i < samples.Length; i++) {
            var seconds = i / (double)sampleRate;
            // Saws at 150 and 156 Hz beat against each other six times a second.
            var raw = Saw(seconds * 150) + 0.8 * Saw(seconds * 156);
            filtered += (raw - filtered) * alpha;
            // Linear 10 ms fade-in and 60 ms fade-out.
            var envelope = Math.Min(1, i / attack) * Math.Min(1, (samples.Length - i) / release);
            samples[i] = (float)(filtered * 0.55 * envelope * 0.07);
        }
        return samples;
    }

    /// <summary>Two decaying bell notes for a correct answer.</summary>
    private static float[] BuildChime(int sampleRate)
    {
        // The second bell starts at 0.28 s and lasts 1.12 s, so it ends exactly at 1.40 s.
        var samples = new float[(int)(1.40 * sampleRate)];
        AddBell(samples, sampleRate, 0, 0.6, 1318.51, 0.22, 0.20); // E6
        AddBell(samples, sampleRate, 0.28, 1.12, 1046.50, 0.24, 0.42); // C6
        return samples;
    }

    private static void AddBell(float[] output, int sampleRate, double startSeconds, double seconds, double frequency, double volume, double decaySeconds)
    {
        var offset = (int)(startSeconds * sampleRate);
        // Clamps the note so it never writes past the end of the buffer.
        var count = Math.Min(output.Length - offset, (int)(seconds * sampleRate));
        var attack = 0.004 * sampleRate;
        var release = 0.03 * sampleRate;
        for (var i = 0; i < count; i++) {
            var elapsed = i / (double)sampleRate;
            var envelope = Math.Min(1, i / attack) *
                           Math.Exp(-elapsed / decaySeconds) *
                           Math.Min(1, (count - i) / release);
            var angle = i * Math.Tau * frequency / sampleRate;
            // The second and third harmonics fade within about 80 ms and 50 ms, leaving a purer
            // tone.
            var tone = Math.Sin(angle) + 0.30 * Math.Sin(angle * 2) * Math.Exp(-elapsed / 0.08) +
                       0.12 * Math.Sin(angle * 3) * Math.Exp(-elapsed / 0.05);
            output[offset + i] += (float)(tone * envelope * volume);
        }
    }

    /// <summary>
    /// Ranges from -1 up to 1; 0.25 cycles gives 0.5, and 0.75 gives 2*(0.75-1) = -0.5.
    /// </summary>
    private static double Saw(double cycles) => 2 * (cycles - Math.Floor(cycles + 0.5));

    internal float Volume
    {
        get => Volatile.Read(ref volume);
        // NaN or infinity becomes 1; other values are clamped to 0 to 1.
        set => Volatile.Write(ref volume, float.IsFinite(value) ? Math.Clamp(value, 0, 1) : 1);
    }

    /// <summary>
    /// Returns 0 until Configure has run.
    /// </summary>
    internal int SampleRate => Volatile.Read(ref bank)?.SampleRate ?? 0;

    private float volume = 1;
    private SoundBank? bank;
    /// <summary>
    /// Increases with every voice start; used to find the earliest voice when the pool is full.
    /// </summary>
    private long voiceSequence;
    /// <summary>
    /// Bumped by StopAll; the render side copies it into renderedStopGeneration once it has cleared
    /// the voices.
    /// </summary>
    private int stopGeneration;
    private int renderedStopGeneration;
    private WorldPitchTrack? pendingPitchTrack;
    private int pitchStopGeneration;
    private int renderedPitchStopGeneration;
    private WorldPitchTrack? pitchTrack;
    /// <summary>
    /// Counts samples since the track started; a double so the division by samplesPerPoint in the
    /// render loop needs no conversion.
    /// </summary>
    private double pitchPositionSamples;
    private double pitchPhase;
    private float pitchEnvelope;
    /// <summary>
    /// Written only by the render side and read by IsPitchActive and TryGetPitchPlayback.
    /// </summary>
    private bool pitchSounding;
    private const int RandomPitchVariantCount = 7;
    private const float PitchEnvelopeMs = 8f;

    /// <summary>
    /// Invoked synchronously on whichever thread made the call.
    /// </summary>
    internal Action<int>? ClipTriggered;
    internal Action? StoppedAll, BankChanged;
    internal Action<WorldPitchTrack>? PitchPlayed;
    internal Action? PitchStopped;

    private readonly record struct Tone(double Frequency, double Seconds, double Volume);

    private sealed record SoundBank(int SampleRate, float[][] Sounds, float[][] Knock3PitchVariants, bool[] Synthesized);

    /// <summary>
    /// Position is the next sample to play; null Samples marks a free slot.
    /// </summary>
    private struct Voice
    {
        public float[]? Samples;
        public int Position;
        public long Sequence;
        public float Gain;
    }

    /// <summary>
    /// One counter per enum sound, indexed by its integer value, incremented by Trigger and drained
    /// each render pass.
    /// </summary>
    private readonly int[] pendingTriggers = new int[Enum.GetValues<WorldGameSound>().Length];
    private readonly int[] pendingKnock3PitchTriggers = new int[RandomPitchVariantCount];
    private readonly Voice[] voices = new Voice[MaxVoices];
}
