using System.Diagnostics;
using PribeZa.VoiceChanger;

namespace PribeZa;

/// <summary>
/// Real-time voice changer for the microphone input. Applying settings is
/// idempotent: unchanged settings are short-circuited. There is no UI here.
/// </summary>
public static class MicVoiceChanger
{
    private static readonly object gate = new();
    private static readonly VoiceChangerCore core = new();

    private static volatile bool enabled;
    private static int preparedSampleRate;
    private static int preparedMaxBlock;
    private static int configuredVoiceRange = 1;

    private static float[] scratch = Array.Empty<float>();

    // Counters. Process times are Stopwatch ticks; the budget is the duration
    // of the processed block at the prepared sample rate.
    private static long processedBlocks;
    private static long failedBlocks;
    private static long silencedBlocks;
    private static long lastProcessTicks;
    private static long maxProcessTicks;
    private static double lastBudgetMs;
    private static long overBudgetBlocks;

    /// <summary>Whether the changer currently transforms audio.</summary>
    public static bool IsActive
    {
        get { lock (gate) return enabled && core.IsPrepared; }
    }

    /// <summary>Whether the changer is enabled by the applied settings.</summary>
    public static bool IsEnabledInSettings => enabled;

    /// <summary>Latency of the conversion stage in samples (0 while idle).</summary>
    public static int LatencySamples
    {
        get { lock (gate) return enabled && core.IsPrepared ? core.LatencySamples : 0; }
    }

    /// <summary>Latency of the conversion stage in milliseconds.</summary>
    public static double LatencyMs
    {
        get
        {
            lock (gate)
                return enabled && core.IsPrepared && preparedSampleRate > 0
                    ? 1000.0 * core.LatencySamples / preparedSampleRate
                    : 0.0;
        }
    }

    /// <summary>False when the core cannot be used; without the native library its managed
    /// stand-in is used, and NativeFailureReason says what that lacks.</summary>
    public static bool NativeUsable => VoiceChangerCore.NativeUsable;
    public static string? NativeFailureReason => VoiceChangerCore.NativeFailureReason;
    public static long ProcessedBlocks => Interlocked.Read(ref processedBlocks);
    public static long FailedBlocks => Interlocked.Read(ref failedBlocks);
    public static long SilencedBlocks => Interlocked.Read(ref silencedBlocks);

    /// <summary>The parameter set last applied.</summary>
    public static float AppliedPitchSemitones
    {
        get { lock (gate) return appliedParams.PitchSemitones; }
    }

    public static float AppliedFormantSemitones
    {
        get { lock (gate) return appliedParams.FormantSemitones; }
    }

    public static float AppliedVoiceSensitivity
    {
        get { lock (gate) return appliedParams.VoiceSensitivity; }
    }

    /// <summary>The applied response-mode profile and the analysis block size.</summary>
    public static int AppliedResponseMode
    {
        get { lock (gate) return appliedParams.ResponseMode; }
    }

    public static int AppliedAnalysisBlockSize
    {
        get { lock (gate) return appliedParams.AnalysisBlockSize; }
    }

    /// <summary>Whether dry suppression is currently on - an enabled
    /// conversion with a nonzero profile. The "none" profile keeps it off, and so does the
    /// managed stand-in, which has no dry suppression.</summary>
    public static bool DrySuppressionActive
    {
        get { lock (gate) return enabled && !appliedParams.HasNoConversion && !VoiceChangerCore.UsesManagedCore; }
    }

    /// <summary>Pitch (Hz) and activity (0 silence, 1 unvoiced, 2 voiced) the core read from the
    /// last processed block; 0 while idle.</summary>
    public static float LastPitchHz
    {
        get { lock (gate) return enabled && core.IsPrepared ? core.LastPitchHz() : 0f; }
    }

    public static int LastActivity
    {
        get { lock (gate) return enabled && core.IsPrepared ? core.LastActivity() : 0; }
    }

    /// <summary>Last / maximum process times (ms), and the audio budget of the
    /// last block in ms.</summary>
    public static double LastProcessMs =>
        1000.0 * Interlocked.Read(ref lastProcessTicks) / Stopwatch.Frequency;

    public static double MaxProcessMs =>
        1000.0 * Interlocked.Read(ref maxProcessTicks) / Stopwatch.Frequency;

    public static double LastBudgetMs => Volatile.Read(ref lastBudgetMs);
    public static long OverBudgetBlocks => Interlocked.Read(ref overBudgetBlocks);

    /// <summary>
    /// Seam for bypassing the changer without losing its prepared state. When
    /// set and it returns true, the process methods leave the block untouched
    /// and return false. Leave it <c>null</c> (the default) to run the changer
    /// continuously.
    /// </summary>
    public static Func<bool>? BypassPredicate;

    /// <summary>Clear the peak and over-budget counters and the gate and
    /// pitch-range statistics (not the block counters).</summary>
    public static void ResetPeakStats()
    {
        Interlocked.Exchange(ref maxProcessTicks, 0);
        Interlocked.Exchange(ref overBudgetBlocks, 0);

        Interlocked.Exchange(ref gateVoiceSamples, 0);
        Interlocked.Exchange(ref gateSilencedSamples, 0);
        Interlocked.Exchange(ref gateSilencedEvents, 0);
        // gateBlockCount is reset without the lock, so the ring index restarts and lag lookups
        // skip until the ring refills.
        Volatile.Write(ref gateBlockCount, 0);

        Interlocked.Exchange(ref pitchObservedBlocks, 0);
        Interlocked.Exchange(ref pitchBelowRangeBlocks, 0);
    }

    /// <summary>
    /// Voice-range fit telemetry. Counts every processed mic block that
    /// produced a pitch estimate, and the subset whose detected pitch fell
    /// below the lower bound of the configured voice range.
    /// </summary>
    public static long PitchObservedBlocks => Interlocked.Read(ref pitchObservedBlocks);
    public static long PitchBelowRangeBlocks => Interlocked.Read(ref pitchBelowRangeBlocks);
    public static double PitchBelowRangeRatio
    {
        get
        {
            long observed = Interlocked.Read(ref pitchObservedBlocks);
            return observed > 0 ? (double)Interlocked.Read(ref pitchBelowRangeBlocks) / observed : 0.0;
        }
    }

    private static void RecordPitchRangeFit()
    {
        float hz = core.LastPitchHz();
        // A non-positive estimate means no pitch was found, and the block is not counted as
        // observed.
        if (hz <= 0f)
            return;

        Interlocked.Increment(ref pitchObservedBlocks);
        // These lower bounds in Hz per effective voice range decide what counts as below range.
        // Any range other than 0 or 2 uses 100 Hz.
        float lowLimit = configuredVoiceRange switch
        {
            0 => 70f,
            2 => 160f,
            _ => 100f,
        };
        if (hz < lowLimit)
            Interlocked.Increment(ref pitchBelowRangeBlocks);
    }

    /// <summary>
    /// Silent-gate statistics. An output block counts toward GateVoiceSamples
    /// (in samples) when the input block it came from clears GateInputFloor;
    /// it counts as silenced when its output RMS falls below GateSilentRatio
    /// of that input. GateSilencedEvents counts distinct silenced runs.
    /// </summary>
    public static long GateVoiceSamples => Interlocked.Read(ref gateVoiceSamples);
    public static long GateSilencedSamples => Interlocked.Read(ref gateSilencedSamples);
    public static long GateSilencedEvents => Interlocked.Read(ref gateSilencedEvents);

    public static double GateSilencedRatio
    {
        get
        {
            long total = Interlocked.Read(ref gateVoiceSamples);
            return total > 0 ? (double)Interlocked.Read(ref gateSilencedSamples) / total : 0.0;
        }
    }

    /// <summary>Voiced duration in seconds (voiced samples divided by the
    /// prepared sample rate).</summary>
    public static double GateVoiceSeconds
    {
        get
        {
            int rate = preparedSampleRate;
            return rate > 0 ? (double)Interlocked.Read(ref gateVoiceSamples) / rate : 0.0;
        }
    }

    // An input block counts as voiced only when its RMS clears this floor.
    // An output block below GateSilentRatio of its input counts as silenced.
    private const float GateInputFloor = 0.0005f;
    private const float GateSilentRatio = 0.02f;

    // Ring of recent input block RMS values, used to match an output block
    // with the input block it was delayed from. Must be a power of two.
    private const int GateRingBlocks = 256;
    private static readonly float[] gateInputRms = new float[GateRingBlocks];
    private static int gateBlockCount;
    private static bool gateWasSilenced;
    private static long gateVoiceSamples;
    private static long gateSilencedSamples;
    private static long gateSilencedEvents;

    private static long pitchObservedBlocks;
    private static long pitchBelowRangeBlocks;

    private static float BlockRms(float[] buffer, int frames)
    {
        double sumSquares = 0;
        for (int i = 0; i < frames; i++)
            sumSquares += (double)buffer[i] * buffer[i];
        // Callers always pass frames > 0. Zero frames would divide by zero and give NaN.
        return (float)Math.Sqrt(sumSquares / frames);
    }

    private static void RecordGateStats(float inputRms, float outputRms, int frames)
    {
        // This runs only while holding gate, so the non-atomic increment and the ring writes do
        // not race with each other.
        int index = gateBlockCount++;
        // The mask equals a modulo only because GateRingBlocks is a power of two. Changing it to
        // another size would mix up slots.
        gateInputRms[index & (GateRingBlocks - 1)] = inputRms;

        // The output block was produced from the input block
        // LatencySamples/frames blocks earlier. When that block is not in
        // the ring, skip it rather than count it.
        int lag = frames > 0 ? core.LatencySamples / frames : 0;
        // Skip when the delayed source block has already been overwritten in the ring or predates
        // the first recorded block. Clearing the run flag makes the next silenced block start a
        // new event. With 480 samples of latency and 128-frame blocks, lag is 3.
        if (lag >= GateRingBlocks || lag > index)
        {
            gateWasSilenced = false;
            return;
        }

        // The masked subtraction stays in range because index - lag is never negative here.
        float source = gateInputRms[(index - lag) & (GateRingBlocks - 1)];
        if (source < GateInputFloor)
        {
            gateWasSilenced = false;
            return;
        }

        Interlocked.Add(ref gateVoiceSamples, frames);
        // A block is silenced when its output is under 2% of the input it came from. For example,
        // input RMS 0.1 and output RMS 0.0015 counts as silenced.
        bool silenced = outputRms < source * GateSilentRatio;
        if (silenced)
        {
            Interlocked.Add(ref gateSilencedSamples, frames);
            // An event is counted only on the transition into silence, so a long silenced run adds
            // many samples but just one event.
            if (!gateWasSilenced)
                Interlocked.Increment(ref gateSilencedEvents);
        }
        gateWasSilenced = silenced;
    }

    /// <summary>Block size below which voice range 0 is not allowed.</summary>
    public const int SmallBlockThreshold = 48;

    private static void RecordProcessTime(long startTicks, int frames)
    {
        long ticks = Stopwatch.GetTimestamp() - startTicks;
        Interlocked.Exchange(ref lastProcessTicks, ticks);
        // The read and exchange are not atomic together, so a concurrent writer could lower the
        // peak slightly.
        if (ticks > Interlocked.Read(ref maxProcessTicks))
            Interlocked.Exchange(ref maxProcessTicks, ticks);

        if (preparedSampleRate > 0)
        {
            // The budget is the block's real-time duration. For example, 480 frames at 48 kHz
            // gives 10 ms.
            double budget = 1000.0 * frames / preparedSampleRate;
            Volatile.Write(ref lastBudgetMs, budget);
            if (1000.0 * ticks / Stopwatch.Frequency > budget)
                Interlocked.Increment(ref overBudgetBlocks);
        }
    }

    /// <summary>Whether a voice range may be used with the given block size:
    /// range 0 requires a block of at least SmallBlockThreshold samples.</summary>
    public static bool IsVoiceRangeAllowed(int voiceRange, int blockSize)
        => blockSize >= SmallBlockThreshold || voiceRange != 0;

    private static VoiceChangerParams appliedParams = VoiceChangerParams.CreateDefault();
    private static int appliedSampleRate;
    private static int appliedMaxBlock;
    private static bool hasApplied;

    private static bool IsSameAsApplied(in VoiceChangerParams setting, int sampleRate, int maxBlockSize)
    {
        if (!hasApplied)
            return false;
        if (appliedSampleRate != sampleRate || appliedMaxBlock != maxBlockSize)
            return false;
        return appliedParams.Enabled == setting.Enabled
            && appliedParams.PitchSemitones == setting.PitchSemitones
            && appliedParams.FormantSemitones == setting.FormantSemitones
            && appliedParams.PitchSmoothing == setting.PitchSmoothing
            && appliedParams.VoiceSensitivity == setting.VoiceSensitivity
            && appliedParams.ResponseMode == setting.ResponseMode
            && appliedParams.VoiceRange == setting.VoiceRange
            && appliedParams.AnalysisBlockSize == setting.AnalysisBlockSize
            && appliedParams.AperiodicGate == setting.AperiodicGate
            && appliedParams.EpochVeto == setting.EpochVeto;
    }

    /// <summary>
    /// Apply the voice changer settings. Disabled = the changer is transparent
    /// (process methods return false); the core is kept prepared for a fast
    /// re-enable. Unchanged settings are short-circuited. Returns false when
    /// the core cannot be prepared (the caller falls back to the unconverted
    /// signal).
    /// </summary>
    public static bool Configure(VoiceChangerParams setting, int sampleRate, int maxBlockSize)
    {
        // This check runs outside the lock, so it reads applied state that may be mid-update. A
        // match returns true without touching the core.
        if (IsSameAsApplied(in setting, sampleRate, maxBlockSize))
            return true;

        lock (gate)
        {
            appliedParams = setting;
            appliedSampleRate = sampleRate;
            appliedMaxBlock = maxBlockSize;
            enabled = setting.Enabled;
            // When disabled, the core is left as it is (possibly still prepared) so a re-enable
            // skips Prepare.
            if (!enabled)
            {
                hasApplied = true;
                return true;
            }

            // Cleared until preparation succeeds, so a failed attempt is never short-circuited as
            // already applied.
            hasApplied = false;
            if (sampleRate <= 0 || maxBlockSize <= 0)
                return false;

            bool mustPrepare = !core.IsPrepared
                || preparedSampleRate != sampleRate
                || preparedMaxBlock != maxBlockSize;
            if (mustPrepare)
            {
                if (!core.Prepare(sampleRate, maxBlockSize))
                {
                    // Zeroing the prepared sizes forces a full Prepare on the next attempt.
                    preparedSampleRate = 0;
                    preparedMaxBlock = 0;
                    return false;
                }
                preparedSampleRate = sampleRate;
                preparedMaxBlock = maxBlockSize;
                EnsureScratch(maxBlockSize);
            }

            int range = setting.VoiceRange;
            // Range 0 is not allowed with small blocks, so it falls back to 2. Both the core and
            // the pitch-range statistics use this effective range.
            if (!IsVoiceRangeAllowed(range, maxBlockSize))
                range = 2;
            configuredVoiceRange = range;
            core.SetDrySuppression(!setting.HasNoConversion);
            core.SetAperiodicGate(setting.AperiodicGate);
            core.SetEpochVeto(setting.EpochVeto);
            core.SetParameters(
                setting.PitchSemitones,
                setting.FormantSemitones,
                setting.PitchSmoothing,
                setting.VoiceSensitivity,
                setting.ResponseMode,
                range,
                setting.AnalysisBlockSize);
            // Reset comes after the parameters are set, so the freshly prepared core starts clean
            // with the new settings.
            if (mustPrepare)
                core.Reset();
            hasApplied = true;
            return true;
        }
    }

    /// <summary>
    /// Re-apply settings at the last applied sample rate and block size. When
    /// none was applied yet, only the enabled flag is taken over.
    /// </summary>
    public static bool ReapplySettings(VoiceChangerParams setting)
    {
        int rate;
        int max;
        lock (gate)
        {
            rate = appliedSampleRate;
            max = appliedMaxBlock;
        }
        AsioManager.TryPushNativeSettings();
        if (rate <= 0 || max <= 0)
        {
            // With no rate or block size recorded yet, only the flag is stored. Returning false
            // reports that nothing was prepared.
            enabled = setting.Enabled;
            return false;
        }
        return Configure(setting, rate, max);
    }

    /// <summary>The voice range in effect (after the small-block fallback).</summary>
    public static int EffectiveVoiceRange
    {
        get { lock (gate) return configuredVoiceRange; }
    }

    /// <summary>Release the core.</summary>
    public static void Shutdown()
    {
        lock (gate)
        {
            enabled = false;
            preparedSampleRate = 0;
            preparedMaxBlock = 0;
            hasApplied = false;
            core.Dispose();
        }
    }

    private static void EnsureScratch(int frames)
    {
        if (scratch.Length < frames)
            scratch = new float[frames];
    }

    // A short (~5 ms) linear fade smooths transitions: a silenced block fades
    // out from the last output sample, and the next processed block fades in.
    private const double FadeSeconds = 0.005;
    private static float lastOutputSample;
    private static int fadeInRemaining;

    private static int FadeSamples()
    {
        int rate = preparedSampleRate > 0 ? preparedSampleRate : 48000;
        // At least one sample avoids a division by zero in the fade-out step. Until prepared,
        // 48000 is assumed.
        return Math.Max(1, (int)(rate * FadeSeconds));
    }

    private static void WriteFadeOutPcm16(byte[] pcm, int frames, int channels)
    {
        int fade = FadeSamples();
        // The step is proportional to the last output, so the ramp reaches zero after FadeSamples
        // frames. At 48 kHz that is 240 frames; frames after that stay at 0.
        float step = lastOutputSample / fade;
        for (int f = 0; f < frames; f++)
        {
            if (lastOutputSample > 0)
                lastOutputSample = Math.Max(0f, lastOutputSample - Math.Abs(step));
            else if (lastOutputSample < 0)
                lastOutputSample = Math.Min(0f, lastOutputSample + Math.Abs(step));
            short value = (short)(Math.Clamp(lastOutputSample, -1f, 1f) * 32767f);
            byte lo = (byte)(value & 0xFF);
            byte hi = (byte)((value >> 8) & 0xFF);
            int offset = f * channels * 2;
            for (int c = 0; c < channels; c++)
            {
                pcm[offset + c * 2] = lo;
                pcm[offset + c * 2 + 1] = hi;
            }
        }

        // The next processed block fades in.
        fadeInRemaining = fade;
    }

    private static void WriteFadeOutFloat(float[] samples, int start, int frames, int channels)
    {
        int fade = FadeSamples();
        float step = Math.Abs(lastOutputSample) / fade;
        for (int f = 0; f < frames; f++)
        {
            if (lastOutputSample > 0)
                lastOutputSample = Math.Max(0f, lastOutputSample - step);
            else if (lastOutputSample < 0)
                lastOutputSample = Math.Min(0f, lastOutputSample + step);
            int offset = start + f * channels;
            for (int c = 0; c < channels; c++)
                samples[offset + c] = lastOutputSample;
        }
        fadeInRemaining = fade;
    }

    private static float ApplyFadeIn(float value, int fadeLength)
    {
        if (fadeInRemaining <= 0)
            return value;
        // Progress ramps from 0 toward 1. With fade 240, the first sample is scaled by 0 and
        // sample k by k/240.
        float progress = 1f - (float)fadeInRemaining / fadeLength;
        fadeInRemaining--;
        return value * progress;
    }

    private static bool ShouldBypass()
    {
        var predicate = BypassPredicate;
        return predicate != null && predicate();
    }

    /// <summary>
    /// Transform one block of 16-bit little-endian interleaved PCM in place.
    /// Returns false (buffer untouched) when the changer cannot process this
    /// block (disabled, bypassed, malformed size).
    /// </summary>
    public static bool ProcessPcm16(byte[] pcm, int frames, int channels)
    {
        if (pcm is null || frames <= 0 || channels <= 0)
            return false;
        if (!enabled)
            return false;
        if (ShouldBypass())
            return false;
        int bytesNeeded = frames * channels * 2;
        if (pcm.Length < bytesNeeded)
            return false;

        // TryEnter keeps the audio thread from blocking while Configure holds the lock. The block
        // is faded out instead and counted as silenced, and true is returned so the caller does
        // not pass the dry signal through.
        if (!Monitor.TryEnter(gate))
        {
            // Reconfiguration in progress: fade this block out.
            WriteFadeOutPcm16(pcm, frames, channels);
            Interlocked.Increment(ref silencedBlocks);
            return true;
        }
        try
        {
            // Re-check under the lock, because Configure may have disabled the changer between the
            // unlocked check and TryEnter.
            if (!enabled)
                return false;
            // An unprepared core, a block larger than the prepared maximum, or a scratch buffer
            // that is too small all mean the block cannot be processed, so it is silenced with a
            // fade rather than left dry.
            if (!core.IsPrepared || frames > core.MaxBlockSize || scratch.Length < frames)
            {
                WriteFadeOutPcm16(pcm, frames, channels);
                Interlocked.Increment(ref silencedBlocks);
                return true;
            }

            // Downmix to mono into the preallocated scratch.
            if (channels == 1)
            {
                for (int i = 0; i < frames; i++)
                {
                    short value = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8));
                    scratch[i] = value * (1f / 32768f);
                }
            }
            else
            {
                float invChannels = 1f / channels;
                for (int i = 0; i < frames; i++)
                {
                    float sum = 0;
                    int baseIndex = i * channels * 2;
                    for (int c = 0; c < channels; c++)
                    {
                        int index = baseIndex + c * 2;
                        short value = (short)(pcm[index] | (pcm[index + 1] << 8));
                        // The int16 value is scaled by 1/32768, giving a range of [-1, 1).
                        sum += value * (1f / 32768f);
                    }
                    scratch[i] = sum * invChannels;
                }
            }

            float inputRms = BlockRms(scratch, frames);

            // Only the core call is timed. Downmix, RMS and write-back time are not included in
            // the budget comparison.
            long t0 = Stopwatch.GetTimestamp();
            bool ok = core.ProcessMono(scratch, frames);
            RecordProcessTime(t0, frames);
            // On failure the block is faded out and counted in failedBlocks, not in
            // silencedBlocks.
            if (!ok)
            {
                WriteFadeOutPcm16(pcm, frames, channels);
                Interlocked.Increment(ref failedBlocks);
                return true;
            }

            // Gate stats use the mono output before the fade-in and clipping are applied.
            RecordGateStats(inputRms, BlockRms(scratch, frames), frames);
            RecordPitchRangeFit();

            int fade = FadeSamples();
            for (int i = 0; i < frames; i++)
            {
                float sample = ApplyFadeIn(scratch[i], fade);
                if (sample > 1f)
                    sample = 1f;
                else if (sample < -1f)
                    sample = -1f;
                // Remembering the last written sample lets a later fade-out start from where the
                // output left off, avoiding a click.
                lastOutputSample = sample;
                // Scaling by 32767 after clamping to [-1, 1] keeps the value within the short
                // range.
                short value = (short)(sample * 32767f);
                byte lo = (byte)(value & 0xFF);
                byte hi = (byte)((value >> 8) & 0xFF);
                int offset = i * channels * 2;
                // The mono result is written to every channel, so a stereo input comes out as
                // identical left and right.
                for (int c = 0; c < channels; c++)
                {
                    pcm[offset + c * 2] = lo;
                    pcm[offset + c * 2 + 1] = hi;
                }
            }

            Interlocked.Increment(ref processedBlocks);
            return true;
        }
        finally
        {
            Monitor.Exit(gate);
        }
    }

    /// <summary>
    /// Transform one block of interleaved float32 samples in place. Returns
    /// false when the changer cannot process this block.
    /// </summary>
    public static bool ProcessFloat(float[] samples, int offsetFrames, int frames, int channels)
    {
        if (samples is null || frames <= 0 || channels <= 0)
            return false;
        if (!enabled)
            return false;
        if (ShouldBypass())
            return false;
        int startSample = offsetFrames * channels;
        int endSample = startSample + frames * channels;
        if (samples.Length < endSample)
            return false;

        if (!Monitor.TryEnter(gate))
        {
            WriteFadeOutFloat(samples, startSample, frames, channels);
            Interlocked.Increment(ref silencedBlocks);
            return true;
        }
        try
        {
            if (!enabled)
                return false;
            if (!core.IsPrepared || frames > core.MaxBlockSize || scratch.Length < frames)
            {
                WriteFadeOutFloat(samples, startSample, frames, channels);
                Interlocked.Increment(ref silencedBlocks);
                return true;
            }

            if (channels == 1)
            {
                // Mono input is copied straight into scratch, with no scaling.
                Array.Copy(samples, startSample, scratch, 0, frames);
            }
            else
            {
                float invChannels = 1f / channels;
                for (int i = 0; i < frames; i++)
                {
                    float sum = 0;
                    int baseIndex = startSample + i * channels;
                    for (int c = 0; c < channels; c++)
                        sum += samples[baseIndex + c];
                    scratch[i] = sum * invChannels;
                }
            }

            float inputRms = BlockRms(scratch, frames);

            long t0 = Stopwatch.GetTimestamp();
            bool ok = core.ProcessMono(scratch, frames);
            RecordProcessTime(t0, frames);
            if (!ok)
            {
                WriteFadeOutFloat(samples, startSample, frames, channels);
                Interlocked.Increment(ref failedBlocks);
                return true;
            }

            RecordGateStats(inputRms, BlockRms(scratch, frames), frames);
            RecordPitchRangeFit();

            int fade = FadeSamples();
            for (int i = 0; i < frames; i++)
            {
                float sample = ApplyFadeIn(scratch[i], fade);
                lastOutputSample = sample;
                int offset = startSample + i * channels;
                for (int c = 0; c < channels; c++)
                    samples[offset + c] = sample;
            }

            Interlocked.Increment(ref processedBlocks);
            return true;
        }
        finally
        {
            Monitor.Exit(gate);
        }
    }
}
