using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace PribeZa;

/// <summary>Per-channel processing strip: HPF + four-band EQ, gate, compressor, de-esser,
/// high enhancer, echo and limiter.</summary>
public sealed partial class ChannelStrip
{
    public const int MaxChannels = 8;

    private const int BandCount = 5; // HPF, Low, Mid1, Mid2, High (enhancer is a separate stage)

    // Parameter indices (smoothed float[] mirrors of ChannelStripParams fields).
    private const int PHpfHz = 0, PLowDb = 1, PLowHz = 2, PMid1Db = 3, PMid1Hz = 4, PMid1Q = 5;
    private const int PMid2Db = 6, PMid2Hz = 7, PMid2Q = 8, PHighDb = 9, PHighHz = 10;
    private const int ParamCount = 11;

    // HPF turns off to Identity below this (mirrors the UI 'Off' step).
    private const float HpfOffThresholdHz = 15f;

    // Butterworth Q for the DeEsser crossover (-3 dB split at fc, complementary sum)
    private const double ButterworthQ = 0.7071067811865476;

    private ChannelStripParams? parameters;

    public float LastGateLevelDb => lastGateLevelDb;
    public bool LastGateOpen => lastGateOpen;
    public float LastDeEsserReductionDb => lastDeEsserReductionDb;

    public MasterLimiter Limiter => limiter;

    /// <summary>Gain reduction (dB, >= 0) applied in the last block.</summary>
    public float LastGainReductionDb => lastGainReductionDb;

    /// <summary>Latest compressor detector level in dB (−120 while idle).</summary>
    public float LastDetectorDb => lastDetectorDb;

    /// <summary>True while the echo is running (enabled, or still ringing out its tail).</summary>
    public bool DelayRunning => delayRunning;

    /// <summary>Host sample rate (read by Enhancer/Delay Configure). Setting a new rate
    /// forces a coefficient recompute.</summary>
    public int SampleRate
    {
        get => sampleRate;
        set
        {
            // Non-positive rates are ignored so coefficient maths never divides by zero. Setting
            // the same rate again does not force a rebuild.
            if (value > 0 && value != sampleRate)
            {
                sampleRate = value;
                coeffDirty = true;
            }
        }
    }

    /// <summary>Peak magnitude of the last output buffer (mono and per-channel for meters).
    /// Written by the render thread, read by the UI thread; stale reads are tolerable.</summary>
    public float LastPeak => lastPeak;
    public float LastPeakL => lastPeakL;
    public float LastPeakR => lastPeakR;

    // DSP state — render-thread-only after allocation.

    private readonly BiquadCoeffs[] coeffs = new BiquadCoeffs[BandCount];
    /// <summary>
    /// Indexed per band and per channel, so each channel keeps its own filter history.
    /// </summary>
    private readonly BiquadState[] states = new BiquadState[BandCount * MaxChannels];
    private readonly float[] smoothed = new float[ParamCount];
    private readonly float[] targets = new float[ParamCount];
    private readonly float[] computed = new float[ParamCount];

    private bool coeffDirty = true;
    private bool smoothInitialized;
    private float mix;
    private float panL = 1f;
    private float panR = 1f;
    private int sampleRate = 48000;

    private volatile float lastPeak;
    private volatile float lastPeakL;
    private volatile float lastPeakR;

    // Gate state.
    private bool gateOpen;
    private float gateEnv;
    private int gateHoldRemaining;
    private bool gateActive;
    private float gateOpenLin;
    private float gateCloseLin;
    private float gateRangeLin;
    private int gateHoldSamples;
    private float gateGain = 1f;
    private float gateAttackCoef = 1f;
    private float gateReleaseCoef = 1f;
    private float gateEnvReleaseCoef = 1f;
    private volatile float lastGateLevelDb = -120f;
    private volatile bool lastGateOpen = true;

    // De-esser state.
    private bool deEssActive;
    private float deEssEnv;
    private float deEssSlope;
    private float deEssThresholdLin;
    private bool deEssListen;
    private volatile float lastDeEsserReductionDb;
    /// <summary>
    /// Sized at twice MaxChannels.
    /// </summary>
    private readonly BiquadState[] deEssLowStates = new BiquadState[MaxChannels * 2];
    private readonly BiquadState[] deEssHighStates = new BiquadState[MaxChannels * 2];
    private BiquadCoeffs deEssLowCoeffs = BiquadCoeffs.Identity;
    private BiquadCoeffs deEssHighCoeffs = BiquadCoeffs.Identity;
    private float deEssAttackCoef = 1f;
    private float deEssReleaseCoef = 1f;
    private float deEssThresholdDb = -30f;
    private float deEssRangeDb = 12f;
    private float deEssFreq = -1f;
    private int deEssCoeffSampleRate;

    private float[] wetScratch = Array.Empty<float>();
    private float[] dryScratch = Array.Empty<float>();

    // Limiter state.
    private bool limiterActive;
    private readonly MasterLimiter limiter = new MasterLimiter(48000);

    // Compressor state.
    private float compEnv;
    private bool compActive;
    private float compSlope;
    private float compKneeStartLin;
    private volatile float lastGainReductionDb;
    private float compAttackCoef = 1f;
    private float compReleaseCoef = 1f;
    private float compThresholdDb = -18f;
    private float compKneeDb = 6f;
    private float compMakeupLin = 1f;
    private volatile float lastDetectorDb = -120f;

    // Enhancer state.
    private const float EnhancerEnvReleaseMs = 25f;
    private const float EnhancerEnvFloor = 1f;
    private const float EnhancerAntiAliasRatio = 0.2f;
    private int enhCoeffSampleRate;
    private bool enhWant;
    private bool enhRunning;
    private bool enhListen;
    private float enhGain;
    private float enhCharacter;
    private float enhTargetGain;
    private float enhTargetCharacter;
    private readonly BiquadState[] enhHpStates = new BiquadState[MaxChannels];
    private readonly BiquadState[] enhLpStates = new BiquadState[MaxChannels];
    private readonly BiquadState[] enhPostStates = new BiquadState[MaxChannels];
    private readonly float[] enhEnv = new float[MaxChannels];
    private BiquadCoeffs enhHpCoeffs = BiquadCoeffs.Identity;
    private BiquadCoeffs enhLpCoeffs = BiquadCoeffs.Identity;
    private float enhFreq = -1f;
    private float enhEnvReleaseCoef = 1f;

    // Echo state.
    public const float MaxDelayMs = 2000f;
    private const float DelayFadeMs = 20f;
    private const float DelayTailMaxSec = 10f;
    private const float DelayTailFadeSec = 0.3f;
    private float[]? delayBuffer;
    private float[]? delayBufInUse;
    private int delayCapFrames;
    private int delayWrite;
    private int delayValid;
    private bool delayRunning;
    private bool delayInputOn;
    private int delayTailRemaining;
    private int delayGapFrames;
    private int delayCur;
    private int delayPrev;
    private int delayTarget;
    private int delayFadeRemaining;
    private int delayFadeFrames = 1;
    private float delayWet;
    private float delayFb;
    private float delayIn;
    private float delayTargetWet;
    private float delayTargetFb;
    private float delayTargetIn;
    private float delayTailWet;
    private bool delayPingPong;
    private int delayCoeffSampleRate;
    private BiquadCoeffs delayLcCoeffs = BiquadCoeffs.Identity;
    private BiquadCoeffs delayHcCoeffs = BiquadCoeffs.Identity;
    private float delayLcFreq = -1f;
    private float delayHcFreq = -1f;
    private readonly BiquadState[] delayLcStates = new BiquadState[MaxChannels];
    private readonly BiquadState[] delayHcStates = new BiquadState[MaxChannels];

    public ChannelStrip()
    {
        for (int b = 0; b < BandCount; b++)
            coeffs[b] = BiquadCoeffs.Identity;
        SetDefaults(smoothed);
        // computed starts equal to smoothed, so defaults alone never mark the coefficients dirty.
        // coeffDirty starts true anyway.
        SetDefaults(computed);
    }

    private static void SetDefaults(float[] a)
    {
        a[PHpfHz] = 0f;
        a[PLowDb] = 0f;
        a[PLowHz] = 150f;
        a[PMid1Db] = 0f;
        a[PMid1Hz] = 400f;
        a[PMid1Q] = 1f;
        a[PMid2Db] = 0f;
        a[PMid2Hz] = 3000f;
        a[PMid2Q] = 1f;
        a[PHighDb] = 0f;
        a[PHighHz] = 6000f;
    }

    // ===== Configuration =====

    /// <summary>Publish a new configuration. Lock-free ref swap; the render thread
    /// retargets on its next block. Pass null or a neutral value
    /// (HPF off, all bands 0 dB, gate/compressor/echo off, de-esser ratio 0, breath
    /// suppression 0, enhancer amount 0 and limiter off) for unity bypass.</summary>
    public void SetParams(ChannelStripParams? p)
    {
        // Pre-allocate the delay buffer here (UI thread) when the delay is being enabled, so
        // the render thread never allocates. The buffer is then kept for later sample-rate use.
        if (p != null && p.Enabled && p.DelayEnabled)
            EnsureDelayBuffer();
        // This write comes after EnsureDelayBuffer, so any params that enable the delay are only
        // visible once their ring exists.
        Volatile.Write(ref parameters, p);
    }

    public ChannelStripParams? GetParams() => Volatile.Read(ref parameters);

    private void EnsureDelayBuffer()
    {
        // The floor of 8000 Hz sizes a usable ring even if the rate reads low when this runs.
        int capFrames = DelayCapacityFrames(Math.Max(sampleRate, 8000));
        var cur = Volatile.Read(ref delayBuffer);
        // A larger ring left over from a higher rate is reused. The render thread picks up a new
        // array only when the reference changes.
        if (cur != null && cur.Length >= capFrames * DelayBufferChannels) return;
        // A fresh array is published rather than resized in place, so the render thread never sees
        // a partly sized ring. UpdateDelayCoeffs treats the new reference as empty history.
        Volatile.Write(ref delayBuffer, new float[capFrames * DelayBufferChannels]);
    }

    /// <summary>Ring capacity for the maximum delay plus a little headroom.</summary>
    private static int DelayCapacityFrames(int sr) => (int)Math.Round(MaxDelayMs * 0.001 * sr) + 4;

    // ===== Process API =====

    /// <summary>True iff Process would do real work (call site uses this to skip when off).</summary>
    public bool IsActive
    {
        get
        {
            var p = Volatile.Read(ref parameters);
            return (p != null && !p.IsNeutral) || mix > 0f || delayRunning;
        }
    }

    /// <summary>Inform the strip that <paramref name="frames"/> were dropped from the stream.
    /// Render thread only — no-op while the delay is idle.</summary>
    public void NotifyGap(int frames)
    {
        // Gaps only matter for echo history, so they are not counted while the echo is idle.
        if (delayRunning && frames > 0) delayGapFrames += frames;
    }

    /// <summary>Flush filter and dynamics states and retarget cleanly.</summary>
    public void Reset()
    {
        for (int i = 0; i < states.Length; i++)
            states[i].Reset();
        mix = 0f;
        panL = panR = 1f;
        lastPeak = lastPeakL = lastPeakR = 0f;
        compEnv = 0f;
        lastGainReductionDb = 0f;
        gateEnv = 0f;
        gateGain = 1f;
        deEssEnv = 0f;
        lastDeEsserReductionDb = 0f;
        // Both de-esser arrays have the same length, so one loop resets them together.
        for (int i = 0; i < deEssLowStates.Length; i++) { deEssLowStates[i].Reset(); deEssHighStates[i].Reset(); }
        gateOpen = true;
        gateHoldRemaining = 0;
        lastGateLevelDb = -120f;
        lastGateOpen = true;
        limiter.Reset();
        StopEnhancer();
        StopDelay();
        // Cleared so the next block snaps parameters instead of gliding from the reset values.
        smoothInitialized = false;
        coeffDirty = true;
    }

    /// <summary>
    /// Process block of Int16 PCM in place. Returns true if processed, false if skipped
    /// (caller MUST NOT advance its fractional phase; identical fail-closed rules).
    ///
    /// The buffer is skipped under the same conditions for which <see cref="IsActive"/> returns false.
    /// </summary>
    public bool Process(short[] buffer, int frames, int channels)
    {
        if (!ProcessToFloat(buffer, frames, channels)) return false;
        // The float result lives in the shared scratch array. It is only valid until the next call
        // that uses it.
        WriteToPcm16(LastFloatResult, buffer, frames * channels);
        return true;
    }

    /// <summary>Process Int16 PCM and leave Float32 output in <see cref="LastFloatResult"/>.</summary>
    public bool ProcessToFloat(short[] input, int frames, int channels)
    {
        if (input == null) return false;
        if (!ShouldProcess(frames, channels, input.Length, out var p, out bool wantActive)) return false;

        int count = frames * channels;
        var dry = EnsureDryScratch(count);
        // Samples stay at 16-bit scale (±32768), not normalised, so the PCM-scale thresholds apply
        // directly.
        for (int i = 0; i < count; i++) dry[i] = input[i];
        ProcessCore(dry, frames, channels, p, wantActive);
        return true;
    }

    /// <summary>Process Float32 in place. Prefer this native-float overload; it performs no PCM round trip.</summary>
    public bool Process(float[] buffer, int frames, int channels)
    {
        if (buffer == null) return false;
        if (!ShouldProcess(frames, channels, buffer.Length, out var p, out bool wantActive)) return false;
        ProcessCore(buffer, frames, channels, p, wantActive);
        return true;
    }

    private bool ShouldProcess(int frames, int channels, int bufferLength, out ChannelStripParams? p, out bool wantActive)
    {
        p = Volatile.Read(ref parameters);
        // A running echo tail keeps processing after params turn neutral. mix above 0 does the
        // same.
        wantActive = (p != null && !p.IsNeutral) || delayRunning;
        if (!wantActive && mix <= 0f)
            return false;
        // More than MaxChannels channels would index past the per-channel state arrays, so such
        // buffers are skipped.
        if (frames <= 0 || channels <= 0 || channels > MaxChannels || bufferLength < frames * channels)
            return false;
        return true;
    }

    /// <summary>Last Float32 result for the Int16 compatibility overload.</summary>
    public float[] LastFloatResult => dryScratch;

    /// <summary>Write Float32 samples back to PCM Int16 with clipping.</summary>
    public static void WriteToPcm16(float[] source, short[] destination, int count)
    {
        // Count is limited to both arrays, and the cast truncates toward zero after clamping to
        // the 16-bit range.
        int safe = Math.Min(count, Math.Min(source.Length, destination.Length));
        for (int i = 0; i < safe; i++)
        {
            float v = source[i];
            if (v > 32767f) v = 32767f;
            else if (v < -32768f) v = -32768f;
            destination[i] = (short)v;
        }
    }

    // ===== Gate =====

    private void UpdateGateCoeffs(ChannelStripParams? p)
    {
        gateActive = p != null && p.Enabled && p.GateEnabled;
        if (!gateActive)
        {
            gateEnv = 0f;
            gateGain = 1f;
            gateOpen = true;
            gateHoldRemaining = 0;
            return;
        }

        float sr = sampleRate;
        float th = Math.Clamp(p!.GateThresholdDb, -80f, 0f);
        float hyst = Math.Clamp(p.GateHysteresisDb, 0f, 12f);
        // Thresholds are kept at 16-bit PCM scale because samples reach the strip at that scale.
        // At -40 dBFS the gate opens at 0.01 × 32767 ≈ 328, and with 6 dB hysteresis it closes
        // near 164.
        gateOpenLin = MathF.Pow(10f, th / 20f) * 32767f;            // dBFS -> PCM-float-scale magnitude
        gateCloseLin = MathF.Pow(10f, (th - hyst) / 20f) * 32767f;
        gateRangeLin = MathF.Pow(10f, -Math.Clamp(p.GateRangeDb, 0f, 80f) / 20f);

        float attMs = Math.Clamp(p.GateAttackMs, 0.1f, 50f);
        float relMs = Math.Clamp(p.GateReleaseMs, 5f, 1000f);
        // One-pole coefficient for time constant τ. A 10 ms attack at 48 kHz gives 480 samples, so
        // the coefficient is 1 - e^(-1/480) ≈ 0.00208.
        gateAttackCoef = 1f - MathF.Exp(-1f / (attMs * 0.001f * sr));
        gateReleaseCoef = 1f - MathF.Exp(-1f / (relMs * 0.001f * sr));

        // Detector must be faster than either gain time constant so it tracks every transient.
        gateEnvReleaseCoef = 1f - MathF.Exp(-1f / (0.01f * sr)); // ~10 ms detector release

        float holdMs = Math.Clamp(p.GateHoldMs, 0f, 500f);
        // Hold is counted in samples. 100 ms at 48 kHz is 4800.
        gateHoldSamples = (int)(holdMs * 0.001f * sr);
    }

    /// <summary>Envelope-follower the detector, update the hysteretic open/close state, and
    /// return this sample's gate gain (lin 0..1) with independent attack/release.</summary>
    private float ComputeGateGain(float det)
    {
        // The detector rises instantly and only its release is smoothed. This way a peak above the
        // open threshold is never missed.
        gateEnv = det > gateEnv ? det : gateEnv + (det - gateEnv) * gateEnvReleaseCoef;
        if (gateEnv >= gateOpenLin)
        {
            gateOpen = true;
            gateHoldRemaining = gateHoldSamples;
        }
        else if (gateOpen && gateEnv < gateCloseLin)
        {
            // Hold only counts down while the envelope is below the close threshold. Between close
            // and open, the gate stays open without using up hold.
            if (gateHoldRemaining > 0) gateHoldRemaining--;
            else gateOpen = false;
        }

        // A closed gate attenuates to the range floor, not to silence. A range of 0 dB makes
        // closing inaudible.
        float target = gateOpen ? 1f : gateRangeLin;
        if (target > gateGain) gateGain += (target - gateGain) * gateAttackCoef;
        else gateGain += (target - gateGain) * gateReleaseCoef;
        return gateGain;
    }

    // ===== Compressor =====

    private void UpdateCompressorCoeffs(ChannelStripParams? p)
    {
        // A ratio of 1 or less would give slope 0, which means no reduction, so the stage is
        // skipped.
        compActive = p != null && p.Enabled && p.CompEnabled && p.CompRatio > 1.0001f;
        if (!compActive)
        {
            // The envelope is flushed on disable so a later enable starts from silence.
            compEnv = 0f; // Flush so re-enabling can't pump from a stale envelope.
            return;
        }

        float sr = sampleRate;
        float attMs = Math.Clamp(p!.CompAttackMs, 0.1f, 200f);
        float relMs = Math.Clamp(p.CompReleaseMs, 5f, 2000f);
        compAttackCoef = 1f - MathF.Exp(-1f / (attMs * 0.001f * sr));
        compReleaseCoef = 1f - MathF.Exp(-1f / (relMs * 0.001f * sr));

        compThresholdDb = Math.Clamp(p.CompThresholdDb, -60f, 0f);
        float ratio = Math.Clamp(p.CompRatio, 1f, 20f);
        compSlope = 1f - 1f / ratio;

        compKneeDb = Math.Clamp(p.CompKneeDb, 0f, 24f);
        compMakeupLin = MathF.Pow(10f, Math.Clamp(p.CompMakeupDb, -12f, 24f) / 20f);

        // Knee entry threshold cached in detector linear domain (avoids a per-sample
        // log just to decide whether the static curve should run at all).
        float kneeStartDb = compThresholdDb - compKneeDb * 0.5f;
        // Example: threshold -18 dB with a 6 dB knee puts knee entry at -21 dBFS, about 0.0891 ×
        // 32767 ≈ 2920.
        compKneeStartLin = MathF.Pow(10f, kneeStartDb / 20f) * 32767f;
    }

    /// <summary>Detector-linear (0..32767 scale) in, per-sample gain out (from smoothed GR).</summary>
    private float ComputeCompressorGain(float det, ref float maxGrDb)
    {
        // Branching envelope follower on the |x| detector; progresses toward level.
        compEnv = det > compEnv
            ? compEnv + (det - compEnv) * compAttackCoef
            : compEnv + (det - compEnv) * compReleaseCoef;

        // Below the knee entry no reduction and no pow/log: fast path.
        if (compEnv <= compKneeStartLin) return compMakeupLin;

        // The 1e-12 keeps Log10 finite when the envelope is 0. The envelope is divided back from
        // PCM scale to dBFS here.
        float levelDb = 20f * MathF.Log10(compEnv * (1f / 32767f) + 1e-12f);
        float overDb = levelDb - compThresholdDb;
        float reductionDb = StaticReductionDb(overDb, compSlope, compKneeDb);
        if (reductionDb > maxGrDb) maxGrDb = reductionDb;

        float gain = compMakeupLin * MathF.Pow(10f, -reductionDb * 0.05f);
        return gain;
    }

    /// <summary>Static-curve gain reduction in dB (>= 0) for an over-threshold amount.
    /// Public for tests.</summary>
    public static float StaticReductionDb(float overDb, float slope, float kneeDb)
    {
        float half = kneeDb * 0.5f;
        if (kneeDb > 0f && overDb < half)
        {
            if (overDb <= -half) return 0f; // Below knee bottom: no reduction.
            float u = overDb + half;
            // The knee is a quadratic that meets the straight segment smoothly. For ratio 4 (slope
            // 0.75) with a 6 dB knee: at threshold u = 3, giving 0.75·9/12 = 0.5625 dB. At the top
            // of the knee u = 6, giving 2.25 dB, which equals 3 × 0.75.
            return slope * u * u / (2f * kneeDb); // Quadratic interpolation.
        }
        // With knee 0 the curve is a hard knee. A negative overshoot always means no reduction.
        if (overDb <= 0f) return 0f; // At/below threshold: no reduction.
        return overDb * slope;
    }

    private float[] EnsureScratch(int length)
    {
        if (wetScratch.Length < length)
            wetScratch = new float[length];
        return wetScratch;
    }

    // ===== De-esser =====

    private void UpdateDeEsserCoeffs(ChannelStripParams? p)
    {
        // Listen keeps the de-esser running even at ratio 1, so the split band can still be
        // monitored.
        deEssActive = p != null && p.Enabled && p.DeEsserEnabled && (p.DeEsserRatio > 1.0001f || p.DeEsserListen);
        deEssListen = p != null && p.DeEsserListen;
        if (!deEssActive)
        {
            deEssEnv = 0f;
            return;
        }

        float sr = sampleRate;
        float freq = Math.Clamp(p!.DeEsserFreqHz, 2000f, 12000f);
        // Crossover filters are only rebuilt when the frequency moves by more than 0.5 Hz or the
        // sample rate changes.
        if (Math.Abs(freq - deEssFreq) > 0.5f || deEssCoeffSampleRate != sampleRate)
        {
            deEssLowCoeffs = BiquadCoeffs.LowPass(freq, ButterworthQ, sr);
            deEssHighCoeffs = BiquadCoeffs.HighPass(freq, ButterworthQ, sr);
            deEssFreq = freq;
            deEssCoeffSampleRate = sampleRate;
        }

        deEssThresholdDb = Math.Clamp(p.DeEsserThresholdDb, -60f, 0f);
        deEssThresholdLin = MathF.Pow(10f, deEssThresholdDb / 20f) * 32767f;
        deEssSlope = 1f - 1f / Math.Clamp(p.DeEsserRatio, 1f, 20f);
        deEssRangeDb = Math.Clamp(p.DeEsserRangeDb, 0f, 30f);

        float attMs = Math.Clamp(p.DeEsserAttackMs, 0.1f, 50f);
        float relMs = Math.Clamp(p.DeEsserReleaseMs, 5f, 500f);
        deEssAttackCoef = 1f - MathF.Exp(-1f / (attMs * 0.001f * sr));
        deEssReleaseCoef = 1f - MathF.Exp(-1f / (relMs * 0.001f * sr));
    }

    /// <summary>Detector-linear in, per-sample gain out, with the same pow-skip guard as the
    /// compressor (static curve with a 3 dB knee, capped at the range).</summary>
    private float ComputeDeEsserGain(float det, ref float maxGrDb)
    {
        deEssEnv = det > deEssEnv
            ? deEssEnv + (det - deEssEnv) * deEssAttackCoef
            : deEssEnv + (det - deEssEnv) * deEssReleaseCoef;
        if (deEssEnv <= deEssThresholdLin) return 1f;

        float overDb = 20f * MathF.Log10(deEssEnv * (1f / 32767f) + 1e-12f) - deEssThresholdDb;
        // The knee is fixed at 3 dB, and the result is then capped at the range. With range 0, the
        // de-esser never reduces.
        float grDb = StaticReductionDb(overDb, deEssSlope, 3f);
        if (grDb > deEssRangeDb) grDb = deEssRangeDb;
        if (grDb > maxGrDb) maxGrDb = grDb;
        return MathF.Pow(10f, -grDb * 0.05f);
    }

    // ===== Enhancer =====

    private void UpdateEnhancerCoeffs(ChannelStripParams? p)
    {
        enhWant = p != null && p.Enabled && p.EnhancerEnabled;
        if (!enhWant && !enhRunning)
            return; // The exciter stays the exact no-op pipe until engaged.

        if (!enhRunning)
        {
            // StopEnhancer also clears enhRunning, so enhRunning has to be set again after it.
            StopEnhancer(); // Flush any stale band/engine state before engaging.
            enhCharacter = Math.Clamp(p!.EnhancerCharacter, 0f, 1f); // Snap (no brightness ramp).
            enhRunning = true;
        }

        float sr = sampleRate;
        // While releasing, the old frequency is kept so the tail keeps its filters and is not
        // rebuilt from a disabled params object.
        float freq = enhWant ? Math.Clamp(p!.EnhancerFreqHz, 1000f, 8000f) : enhFreq;
        if (Math.Abs(freq - enhFreq) > 0.5f || enhCoeffSampleRate != sampleRate)
        {
            enhHpCoeffs = BiquadCoeffs.HighPass(freq, ButterworthQ, sr);
            // Synthesis band-limit: LP ratio keeps saturation under the stream's Nyquist.
            enhLpCoeffs = BiquadCoeffs.LowPass(sr * EnhancerAntiAliasRatio, ButterworthQ, sr);
            enhEnvReleaseCoef = 1f - MathF.Exp(-1f / (EnhancerEnvReleaseMs * 0.001f * sr));
            enhFreq = freq;
            enhCoeffSampleRate = sampleRate;
        }

        enhListen = enhWant && p!.EnhancerListen;
        enhTargetGain = enhWant ? Math.Clamp(p!.EnhancerAmount, 0f, 1f) : 0f;
        enhTargetCharacter = enhWant ? Math.Clamp(p!.EnhancerCharacter, 0f, 1f) : enhCharacter;
    }

    /// <summary>Per-block finalization for the exciter states.</summary>
    private void FinishEnhancerBlock(int channels)
    {
        if (!enhRunning) return;
        enhGain = enhTargetGain;
        enhCharacter = enhTargetCharacter;
        for (int c = 0; c < channels; c++)
        {
            enhHpStates[c].FlushDenormals();
            enhLpStates[c].FlushDenormals();
            enhPostStates[c].FlushDenormals();
            // Envelopes below 1e-20 are zeroed so silence does not decay into subnormal values.
            if (enhEnv[c] < 1e-20f) enhEnv[c] = 0f;
        }
        // Tail ended (enabled off + amount settled): release the engine states so the
        // buffer goes back to being a decoupled no-op pipe until re-engaged.
        if (!enhWant && enhGain <= 0f) StopEnhancer();
    }

    private void StopEnhancer()
    {
        enhRunning = false;
        enhListen = false;
        enhGain = 0f;
        enhTargetGain = 0f;
        for (int i = 0; i < MaxChannels; i++)
        {
            enhHpStates[i].Reset();
            enhLpStates[i].Reset();
            enhPostStates[i].Reset();
            enhEnv[i] = 0f;
        }
    }

    // ===== Echo =====

    private const int DelayBufferChannels = 2; // Fixed dual-channel ring.

    private int DelayFramesFor(float ms, int sr)
    {
        // The tap is clamped to 20..2000 ms and rounded to the nearest frame. 250 ms at 48 kHz
        // gives 12000.5, which becomes 12000 frames.
        int f = (int)(Math.Clamp(ms, 20f, MaxDelayMs) * 0.001f * sr + 0.5f);
        // With capacity 96004 at 48 kHz, the longest tap is 96002 frames. This keeps the read
        // index from landing on the slot being written this frame.
        int maxTap = delayCapFrames - 2; // Leave fade + step headroom in the ring.
        if (f > maxTap) f = maxTap;
        // If the ring is tiny, maxTap can fall below 1, and a tap of 0 would read the slot about
        // to be overwritten.
        if (f < 1) f = 1;
        return f;
    }

    private static int DelayTailFrames(int delayFrames, float feedback, int sr)
    {
        int steps = feedback <= 0.01f ? 1
            : (int)MathF.Ceiling(MathF.Log(0.0001f) / MathF.Log(feedback));
        // One extra period is added for the first, undecayed tap, and long keeps the product from
        // overflowing. A 500 ms tap at 48 kHz is 24000 frames × 15 = 360000 frames (7.5 s). That
        // is under the 10 s cap of 480000 frames, so it is kept.
        long t = (long)delayFrames * (steps + 1);
        long cap = (long)(DelayTailMaxSec * sr);
        return (int)(t < cap ? t : cap);
    }

    private void UpdateDelayCoeffs(ChannelStripParams? p, int frames, int channels)
    {
        bool want = p != null && p.Enabled && p.DelayEnabled;
        var buf = Volatile.Read(ref delayBuffer);
        // A reference change means a different ring. Its contents are not trusted, so write
        // position and valid history restart from zero.
        if (buf != delayBufInUse)
        {
            delayBufInUse = buf; // Fresh ring (or none): start clean from empty history.
            delayCapFrames = buf != null ? buf.Length / DelayBufferChannels : 0;
            delayWrite = 0;
            delayValid = 0;
        }

        // A long dropout invalidates history for retained feedback, but must not interrupt a running echo.
        if (delayGapFrames > 0)
        {
            // Gaps of more than half a second (24000 frames at 48 kHz) break the feedback history.
            // Shorter gaps keep it, because the ring is still roughly continuous.
            if (delayGapFrames > sampleRate / 2)
            {
                delayValid = 0;
                if (!want) StopDelay();
            }
            delayGapFrames = 0;
        }

        // The ring is interleaved for two channels, so streams with more than two channels run
        // with no echo at all.
        if (buf == null || channels > DelayBufferChannels || delayCapFrames <= 8)
        {
            if (delayRunning) StopDelay(); // No usable delay history: stay a true no-op.
            return;
        }
        if (!want && !delayRunning) return;

        int sr = sampleRate;
        if (!delayRunning)
        {
            // Delay turned on: flush the filter history and snap to the target time for a clean entry.
            StopDelay();
            delayRunning = true;
            delayFb = Math.Clamp(p!.DelayFeedback, 0f, 0.9f);
            // On entry the current, previous and target taps are all equal, so the first frames do
            // not start a crossfade from a stale tap.
            delayCur = delayPrev = delayTarget = DelayFramesFor(p.DelayTimeMs, sr);
        }

        bool rateChanged = delayCoeffSampleRate != sr;
        if (rateChanged)
            delayFadeFrames = Math.Max(16, (int)(sr * DelayFadeMs * 0.001f)); // 20 ms crossfade.

        // Damping filter coeffs (recomputed on rate or cutoff change).
        if (want)
        {
            float lcHz = Math.Clamp(p!.DelayLowCutHz, 20f, 1000f);
            float hcHz = Math.Clamp(p.DelayHighCutHz, 1000f, 20000f);
            if (rateChanged || Math.Abs(lcHz - delayLcFreq) > 0.5f)
            {
                delayLcCoeffs = BiquadCoeffs.HighPass(lcHz, ButterworthQ, sr);
                delayLcFreq = lcHz;
            }
            if (rateChanged || Math.Abs(hcHz - delayHcFreq) > 0.5f)
            {
                delayHcCoeffs = BiquadCoeffs.LowPass(hcHz, ButterworthQ, sr);
                delayHcFreq = hcHz;
            }
        }
        delayCoeffSampleRate = sr;

        if (want)
        {
            delayInputOn = true;
            delayTailRemaining = 0; // Live again: cancel any fade-out in progress.
            delayTarget = DelayFramesFor(p!.DelayTimeMs, sr);
            delayTargetFb = Math.Clamp(p.DelayFeedback, 0f, 0.9f);
            delayTargetWet = Math.Clamp(p.DelayMix, 0f, 1f);
            delayTargetIn = 1f;
            // Ping-pong reads wet[b + 1] and ys[1], so it is only allowed when there are exactly
            // two channels.
            delayPingPong = p.DelayPingPong && channels == DelayBufferChannels; // Stereo only.
            return;
        }

        // Disabled: stop feeding the line but let the tail run (it decays naturally via fb).
        if (delayInputOn)
        {
            delayInputOn = false;
            // The tail length is taken once, at the moment input stops. Later feedback changes do
            // not stretch it.
            delayTailRemaining = DelayTailFrames(delayCur, delayFb, sr);
            delayTailWet = delayTargetWet; // Capture the live wet so the ramp below starts from it.
        }
        delayTargetIn = 0f;
        // Feedback is frozen during the tail so the decay estimate from DelayTailFrames still
        // holds.
        delayTargetFb = delayFb; // Hold feedback.
        // At 48 kHz the ramp is 14400 frames. The wet level stays at its captured value until
        // fewer than that many tail frames remain, then falls linearly to 0.
        int xfade = Math.Max(1, (int)(DelayTailFadeSec * sr)); // ~0.3 s ramp to dry.
        int left = delayTailRemaining - frames;
        // The ramp is measured at the end of this block (left), because targets are applied in
        // FinishDelayBlock once the block is done.
        float ramp = left <= 0 ? 0f : Math.Min(1f, left / (float)xfade);
        delayTargetWet = delayTailWet * ramp; // Recomputed each block, so re-enable tracks the live ramp smoothly.
    }

    /// <summary>Crossfade-retargeting read + damped-feedback input write for one frame.</summary>
    private void DelayFrame(float[] wet, int b, int channels, float[] buf,
        float dw, float dfb, float din, Span<float> ys)
    {
        // Retarget: outgoing read becomes prev, incoming becomes cur, ramp once.
        if (delayFadeRemaining <= 0 && delayCur != delayTarget)
        {
            delayPrev = delayCur;
            delayCur = delayTarget;
            delayFadeRemaining = delayFadeFrames;
        }

        int cap = delayCapFrames;
        int rIdx = delayWrite - delayCur;
        if (rIdx < 0) rIdx += cap;
        // Taps longer than the history written since the ring was reset read as silence, not as
        // old or uninitialised contents.
        bool curValid = delayCur <= delayValid;

        if (delayFadeRemaining > 0)
        {
            // The fade runs from 0 on the first frame up to (n-1)/n on the last one. With 960 fade
            // frames, frame 1 is fully the old tap, and after that the new tap is used alone.
            float fade = 1f - (float)delayFadeRemaining / delayFadeFrames;
            int pIdx = delayWrite - delayPrev;
            if (pIdx < 0) pIdx += cap;
            bool prevValid = delayPrev <= delayValid;
            for (int c = 0; c < channels; c++)
            {
                float oldV = prevValid ? buf[pIdx * DelayBufferChannels + c] : 0f;
                float newV = curValid ? buf[rIdx * DelayBufferChannels + c] : 0f;
                ys[c] = oldV + (newV - oldV) * fade; // Transient dip/bump is the accepted price of finding the new time.
            }
            delayFadeRemaining--;
        }
        else
        {
            for (int c = 0; c < channels; c++)
                ys[c] = curValid ? buf[rIdx * DelayBufferChannels + c] : 0f;
        }

        for (int c = 0; c < channels; c++)
        {
            float t = delayLcStates[c].Process(ys[c], delayLcCoeffs);
            ys[c] = delayHcStates[c].Process(t, delayHcCoeffs);
        }

        // Frame slots are interleaved with stride DelayBufferChannels whatever the stream's
        // channel count. A mono stream only uses slot 0 of each frame.
        int wBase = delayWrite * DelayBufferChannels;
        if (delayPingPong)
        {
            // Ping-pong: the mono sum feeds the left line and the damped feedback
            // crosses between channels.
            float src = (wet[b] + wet[b + 1]) * 0.5f * din;
            // The input feeds only the left line, and each side's feedback comes from the other
            // side's damped output. This is what alternates the repeats between left and right.
            buf[wBase]     = FlushTiny(src + dfb * ys[1]);
            buf[wBase + 1] = FlushTiny(dfb * ys[0]);
        }
        else
        {
            for (int c = 0; c < channels; c++)
                buf[wBase + c] = FlushTiny(wet[b + c] * din + dfb * ys[c]);
        }

        // The delayed signal is added after the write, so this frame's echo output is not fed back
        // into the line twice.
        for (int c = 0; c < channels; c++)
            wet[b + c] += dw * ys[c];

        // The write position wraps at capacity. Read indexes use the same modulus.
        if (++delayWrite >= cap) delayWrite = 0;
        // delayValid stops at the capacity. After one full lap the whole ring counts as valid
        // history.
        if (delayValid < cap) delayValid++;
    }

    /// <summary>Flush near-zero values so the feedback recirculation never drifts into subnormals.</summary>
    private static float FlushTiny(float v) => v > -1e-15f && v < 1e-15f ? 0f : v;

    /// <summary>Per-block finalize: apply wet/fb targets at block end, flush the damping
    /// states and stop a finished tail.</summary>
    private void FinishDelayBlock(int frames, int channels)
    {
        if (!delayRunning) return;
        delayWet = delayTargetWet;
        delayFb = delayTargetFb;
        delayIn = delayTargetIn;
        for (int c = 0; c < channels; c++)
        {
            delayLcStates[c].FlushDenormals();
            delayHcStates[c].FlushDenormals();
        }
        // Tail frames are only counted down once input is off. While the echo is live,
        // delayTailRemaining stays 0.
        if (!delayInputOn)
        {
            delayTailRemaining -= frames;
            if (delayTailRemaining <= 0) StopDelay();
        }
    }

    private void StopDelay()
    {
        delayRunning = false;
        delayInputOn = false;
        delayValid = 0;
        delayTailRemaining = 0;
        delayGapFrames = 0;
        delayFadeRemaining = 0;
        delayWet = delayFb = delayIn = 0f;
        delayTargetWet = delayTargetFb = delayTargetIn = 0f;
        for (int c = 0; c < MaxChannels; c++)
        {
            delayLcStates[c].Reset();
            delayHcStates[c].Reset();
        }
    }

    // ===== Limiter =====

    private void UpdateLimiterCoeffs(ChannelStripParams? p)
    {
        limiterActive = p != null && p.Enabled && p.LimiterEnabled;
        limiter.SetSampleRate(sampleRate);
        limiter.Configure(limiterActive,
            p?.LimiterCeilingDb ?? -0.3f, p?.LimiterAttackMs ?? 1f, p?.LimiterReleaseMs ?? 80f);
    }

    private float[] EnsureDryScratch(int length)
    {
        if (dryScratch.Length < length)
            dryScratch = new float[length];
        return dryScratch;
    }

    // ===== Internals =====

    private static void ComputePanGains(float pan, int channels, out float l, out float r)
    {
        // Mono or multichannel streams, and a centred pan, skip the trigonometry and stay at
        // unity.
        if (channels != 2 || pan == 0f)
        {
            l = r = 1f;
            return;
        }
        if (pan < -1f) pan = -1f; else if (pan > 1f) pan = 1f;
        // This is a constant-power pan law with l² + r² = 2. At centre (theta = π/4), l = r = 1,
        // which is unity. At pan -1, l = √2 ≈ 1.414 and r = 0.
        double theta = (pan + 1.0) * (Math.PI / 4.0);
        l = (float)(Math.Sqrt(2.0) * Math.Cos(theta));
        r = (float)(Math.Sqrt(2.0) * Math.Sin(theta));
    }

    private void UpdateSmoothedParams(ChannelStripParams? p, int frames)
    {
        SetDefaults(targets);
        if (p != null && p.Enabled)
        {
            targets[PHpfHz] = p.HpfHz;
            targets[PLowDb] = p.LowGainDb;
            targets[PLowHz] = p.LowFreqHz;
            targets[PMid1Db] = p.Mid1GainDb;
            targets[PMid1Hz] = p.Mid1FreqHz;
            targets[PMid1Q] = p.Mid1Q;
            targets[PMid2Db] = p.Mid2GainDb;
            targets[PMid2Hz] = p.Mid2FreqHz;
            targets[PMid2Q] = p.Mid2Q;
            targets[PHighDb] = p.HighGainDb;
            targets[PHighHz] = p.HighFreqHz;
        }

        // 20 ms in samples: 960 at 48 kHz. A 480-frame block moves each parameter halfway to its
        // target, and any block of 960 frames or more snaps straight to it.
        float tau = sampleRate * 0.02f;
        float alpha = frames / tau;
        if (alpha > 1f) alpha = 1f;
        if (!smoothInitialized)
        {
            alpha = 1f; // First block after power-on/reset: snap.
            smoothInitialized = true;
        }
        for (int i = 0; i < ParamCount; i++)
        {
            smoothed[i] += (targets[i] - smoothed[i]) * alpha;
            float err = smoothed[i] - targets[i];
            if (err < 0f) err = -err;
            // Values within 0.0001 of the target are snapped onto it, so the approach ends and
            // stops marking coefficients dirty.
            if (err < 0.0001f) smoothed[i] = targets[i];

            float deltaFromUsed = smoothed[i] - computed[i];
            if (deltaFromUsed < 0f) deltaFromUsed = -deltaFromUsed;
            // Coefficients are compared with the values they were last built from. Tiny drifts do
            // not trigger a rebuild on every block.
            if (deltaFromUsed > 0.0001f)
                coeffDirty = true;
        }
    }

    private void RecomputeCoeffs()
    {
        double sr = sampleRate;
        // Below 15 Hz the band becomes a pass-through instead of an extreme high-pass.
        coeffs[0] = smoothed[PHpfHz] >= HpfOffThresholdHz
            ? BiquadCoeffs.HighPass(smoothed[PHpfHz], ButterworthQ, sr)
            : BiquadCoeffs.Identity;
        coeffs[1] = BiquadCoeffs.LowShelf(smoothed[PLowHz], smoothed[PLowDb], sr);
        coeffs[2] = BiquadCoeffs.Peaking(smoothed[PMid1Hz], smoothed[PMid1Q], smoothed[PMid1Db], sr);
        coeffs[3] = BiquadCoeffs.Peaking(smoothed[PMid2Hz], smoothed[PMid2Q], smoothed[PMid2Db], sr);
        coeffs[4] = BiquadCoeffs.HighShelf(smoothed[PHighHz], smoothed[PHighDb], sr);
        // Records the exact inputs of these coefficients for the dirty check in
        // UpdateSmoothedParams.
        Array.Copy(smoothed, computed, ParamCount);
    }

    // ===== Curve math helper (tests) =====

    /// <summary>Build the five-band coefficient array from params at the given sample rate
    /// (UI live-curve helper; allocation-free when reusing the same array instance).</summary>
    public static void BuildCoeffs(ChannelStripParams p, double sampleRate, BiquadCoeffs[] dest)
    {
        if (dest == null || dest.Length < BandCount) throw new ArgumentException(nameof(dest));
        // Uses the same Off rule as RecomputeCoeffs, so the drawn curve matches what is heard. The
        // params are used unsmoothed.
        dest[0] = p.HpfHz >= HpfOffThresholdHz
            ? BiquadCoeffs.HighPass(p.HpfHz, ButterworthQ, sampleRate)
            : BiquadCoeffs.Identity;
        dest[1] = BiquadCoeffs.LowShelf(p.LowFreqHz, p.LowGainDb, sampleRate);
        dest[2] = BiquadCoeffs.Peaking(p.Mid1FreqHz, p.Mid1Q, p.Mid1GainDb, sampleRate);
        dest[3] = BiquadCoeffs.Peaking(p.Mid2FreqHz, p.Mid2Q, p.Mid2GainDb, sampleRate);
        dest[4] = BiquadCoeffs.HighShelf(p.HighFreqHz, p.HighGainDb, sampleRate);
    }

    /// <summary>dB response of the SERIAL COMPOSITE (sum of per-band dB = cascade product).</summary>
    public static double MagnitudeDbAt(BiquadCoeffs[] bands, double freqHz, double sampleRate)
    {
        double db = 0;
        // Summing dB equals multiplying the magnitudes of the cascaded bands. Extra array entries
        // beyond the band count are ignored.
        for (int b = 0; b < bands.Length && b < BandCount; b++)
            db += bands[b].MagnitudeDb(freqHz, sampleRate);
        return db;
    }

    /// <summary>Number of filter bands in the serial cascade (fixed at <c>5</c>).</summary>
    public static int Bands => BandCount;
}
