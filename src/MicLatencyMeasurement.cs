/*
 * Measures how long a test signal takes to travel from an output point back to the microphone
 * input. Start resets the results and enters a 300 ms noise phase. Each microphone block passed to
 * FeedScopeSamples then advances a per-frame state machine: Noise sets the thresholds, WaitEmit
 * raises a send request, Listening runs an onset gate, and Cooldown waits for quiet before the
 * policy repeats the pulse, moves up a stage or finishes. EmitPulseIfRequested consumes the
 * request on the output side and either pushes a native tone or arms MixPulseInto to add the pulse
 * to PCM. All mutable state is guarded by sync, and a 1000-bin peak ring for the scope runs
 * alongside.
 */
using System;
using System.Diagnostics;
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>
/// マイク遅延を計測します。環境雑音を 300ms 測ってから計測信号を送出し、その信号がマイク入力に
/// 戻るまでの時間を検出します。今の段で検出できなければ計測信号の段を上げます。
/// 判定基準・段階表・計算の扱いは <see cref="MicLatencyPolicy"/> に集めています。
///
/// <see cref="MixPulseInto"/> は PCM 送出点で計測信号を重畳し、<see cref="FeedScopeSamples(short[], int, int, int)"/>
/// はマイク入力の標本を受け取ります。波形観測 ON か計測中にだけ標本を処理します。
/// </summary>
public static class MicLatencyMeasurement
{
    /// <summary>
    /// Start enters Noise. Noise and Cooldown move to WaitEmit. EmitPulseIfRequested moves WaitEmit
    /// to Listening. FinalizeLocked and Stop return to Idle.
    /// </summary>
    private enum Phase { Idle, Noise, WaitEmit, Listening, Cooldown }

    /// <summary>
    /// Guards every mutable static field shared by the input feed, the output-side emit and mix
    /// calls, and the public query methods.
    /// </summary>
    private static readonly object sync = new();

    /// <summary>
    /// Read without the lock for quick early returns in the feed, emit and inspect paths, each of
    /// which checks it again under sync.
    /// </summary>
    public static bool IsActive { get; private set; }

    /// <summary>計測信号の送出予約が一度以上消費されたか。送出パスが計測信号を試みた事実です。</summary>
    public static bool PulseEmitted { get; private set; }
    /// <summary>
    /// Set only by FinalizeLocked, and true only when the policy summary reports success; Stop
    /// leaves it unchanged.
    /// </summary>
    public static bool Detected { get; private set; }
    /// <summary>
    /// Set by FinalizeLocked but not by Stop, so an aborted run through Stop never reports
    /// finished.
    /// </summary>
    public static bool IsFinished { get; private set; }

    /// <summary>波形観測中と計測中は自分のモニター音を抑えます。</summary>
    public static bool SuppressSelfMonitor => scopeEnabled || IsActive;
    /// <summary>
    /// Median of the accepted latencies on success, otherwise 0.
    /// </summary>
    public static double MeasuredMs { get; private set; }

    /// <summary>直近に定まった計測の結論。</summary>
    public static MicLatencyPolicy.Summary LastSummary { get; private set; }

    /// <summary>計測された遅延の測定法。</summary>
    public static MicLatencyPolicy.Method ResultMethod { get; private set; } = MicLatencyPolicy.Method.Clock;
    /// <summary>
    /// Largest per-pulse uncertainty among the pulses accepted in the final stage.
    /// </summary>
    public static double BlockUncertaintyMs { get; private set; }

    public static bool NoiseTooLoud { get; private set; }
    /// <summary>
    /// Counts pulses across all stages and is not reset on escalation, unlike StagePulsesAttempted.
    /// </summary>
    public static int PulsesAttempted { get; private set; }

    /// <summary>今の段で送出した回数。段が上がるたびに 0 へ戻す。</summary>
    public static int StagePulsesAttempted { get; private set; }
    public static int StageIndex { get; private set; }
    /// <summary>
    /// Stays -1 until the noise window completes; BandNoiseLevel follows the same rule.
    /// </summary>
    public static int NoiseLevel { get; private set; } = -1;
    public static int BandNoiseLevel { get; private set; } = -1;
    public static int DetectionThreshold { get; private set; }
    public static string? FailReason { get; private set; }

    /// <summary>
    /// Keeps the last positive rate given by a feed and is used for every ms-to-frame conversion.
    /// </summary>
    private static int inputSampleRate = 48000;

    // 環境雑音の 1ms ごとのピークを保持する。
    private static readonly int[] noiseBins = new int[308];
    /// <summary>
    /// Bins beyond the array length are dropped; the spare slots past 300 absorb the rounding of
    /// samplesPerBin.
    /// </summary>
    private static readonly int[] bandNoiseBins = new int[308];
    private static int noiseBinCount;
    private static int noiseBinPeak;
    private static int bandNoiseBinPeak;
    /// <summary>
    /// Counts frames in the current noise bin; the bin closes when this reaches samplesPerBin.
    /// </summary>
    private static int noiseBinCounter;
    private static int noiseLevel;
    private static int bandNoiseLevel;

    private static Phase phase = Phase.Idle;
    /// <summary>
    /// Absolute frame count since startup, advanced per block and never reset, so every frame
    /// position such as emitFrame, phaseStartFrame and onset uses this numbering.
    /// </summary>
    private static long inputFrames;
    /// <summary>
    /// Size of the last fed block, used for the emission block start and the native onset estimate.
    /// </summary>
    private static int lastBlockFrames;
    /// <summary>
    /// Incremented per fed block; MixPulseInto compares it with emitSeq to confirm that no input
    /// block arrived since emission.
    /// </summary>
    private static long feedSeq;
    private static long phaseStartFrame;
    /// <summary>
    /// Stopwatch timestamp taken at Start for the 90 s overall timeout in InspectMic.
    /// </summary>
    private static long measureStartTicks;

    /// <summary>
    /// The gate compares level against threshold for sustain and against riseThreshold for rise;
    /// EnterStageLocked recomputes both before any Listening phase.
    /// </summary>
    private static int threshold = 100;
    private static int riseThreshold = 100;
    private static MicLatencyPolicy.Stage stage = MicLatencyPolicy.Stages[0];
    /// <summary>
    /// Configured per block only while measuring; when only the scope is on, band stays 0.
    /// </summary>
    private static readonly MicLatencyPolicy.ToneBandFilter bandFilter = new();

    // 受理器の状態の本体は MicLatencyPolicy.OnsetGate にある。
    private static long confirmFrames;               // 確認: 計測信号群の継続時間
    /// <summary>
    /// Gap tolerances for the gate, set to 1.5 ms and 3 ms; at 48 kHz these are 72 and 144 frames.
    /// </summary>
    private static long confirmGapFrames;
    private static long riseGapFrames;
    private static MicLatencyPolicy.OnsetGate gate;
    /// <summary>
    /// Latency computed at the frame where gate.Step returned true; it is later moved back to the
    /// onset.
    /// </summary>
    private static double candidateMs;
    /// <summary>
    /// Holds at most five accepted latencies per stage; further results are dropped, and the count
    /// is reset on each stage entry.
    /// </summary>
    private static readonly double[] latencies = new double[5];
    private static int latencyCount;
    /// <summary>
    /// Keeps the highest Method value seen among accepted pulses, compared by enum order.
    /// </summary>
    private static MicLatencyPolicy.Method worstMethod;
    private static double worstUncertaintyMs;

    private static long sendTicks;
    /// <summary>
    /// Set by EnterWaitEmitLocked and consumed by EmitPulseIfRequested.
    /// </summary>
    private static bool pulsePending;
    /// <summary>
    /// inputFrames at emission, which is the end of the last fed block; Listening ignores frames
    /// before it.
    /// </summary>
    private static long emitFrame;
    private static long emitBlockStart;
    private static long emitSeq;
    private static int emitThreadId;
    /// <summary>
    /// True only with an ASIO monitor and no active native monitor; MixPulseInto needs it before it
    /// can mark the result SampleExact.
    /// </summary>
    private static bool emitAllowsExact;
    /// <summary>
    /// NaN means no sample position is known, so LatencyMsLocked falls back to the clock method.
    /// </summary>
    private static double onsetFrame = double.NaN;
    private static MicLatencyPolicy.Method pulseMethod;
    private static double pulseUncertaintyMs;

    // 静寂判定: 計測信号が消えた後の残響でクールダウンが伸びないように、
    // threshold を下回る連続区間がこれに届いたらクールダウンを切り上げる。
    private const int DetectionGuardMs = 2;
    private const int NoiseWindowMs = 300;
    private const int ListenWindowMs = 750;
    private const int CooldownMs = 300;
    /// <summary>
    /// quietRun counts frames, so at 48 kHz this needs 1440 consecutive frames below threshold.
    /// </summary>
    private const int QuietRunMs = 30;
    /// <summary>
    /// Caps the cooldown at 300 + 1000 = 1300 ms after entry, even if the input never goes quiet.
    /// </summary>
    private const int CooldownMaxExtraMs = 1000;
    private const int EmitWaitMaxMs = 1500;
    private const int OverallTimeoutMs = 90_000;
    /// <summary>
    /// Counts only after the first 300 ms of cooldown, and drops back to 0 on any frame at or above
    /// threshold.
    /// </summary>
    private static int quietRun;

    /// <summary>
    /// Captured at Start from the monitor backend; it feeds emitAllowsExact for each pulse.
    /// </summary>
    private static bool managedAsioCandidate;

    /// <summary>波形観測で保持する本数。1 本の長さは <see cref="ScopeBinMs"/> ms です。</summary>
    public const int ScopeBins = 1000;
    public const int ScopeBinMs = 1;
    /// <summary>
    /// Ring of per-bin peaks; a bin spans rate/1000 frames after integer division, about 1 ms.
    /// </summary>
    private static readonly short[] scope = new short[ScopeBins];
    private static int scopeWritePos;            // 次に書く位置 = 最も古い位置
    private static int scopeSampleCounter;
    private static short scopeBinPeak;
    /// <summary>
    /// Ring indexes of the pulse and detection markers, or -1 when there is none.
    /// </summary>
    private static int scopePulseBin = -1;
    private static int scopeDetectBin = -1;
    private static long scopeTotalBins;          // 積算済み本数 (古さの判定に使う)
    /// <summary>
    /// Value of scopeTotalBins when each marker was set, used to expire the marker once its bin has
    /// been overwritten.
    /// </summary>
    private static long scopePulseBinSetAt = -1L;
    private static long scopeDetectBinSetAt = -1L;
    private static bool scopeEnabled;

    /// <summary>
    /// Resets the results and starts the noise phase. inputFrames and the scope ring contents are
    /// kept.
    /// </summary>
    public static void Start()
    {
        // モニターの経路はロックの外で判定する。
        bool asio = false;

        try
        {
            // On failure asio stays false, so no pulse in this run can be marked SampleExact.
            asio = AudioEngine.Instance.MonitorBackendKind == AudioBackendKind.Asio;
        }
        catch (Exception e)
        {
            AppLog.Warn("MicLatency", "モニターの経路を判定できませんでした (時刻方式で測ります)", e);
        }

        lock (sync)
        {
            managedAsioCandidate = asio;
            IsActive = true;
            IsFinished = false;
            pulsePending = false;
            PulseEmitted = false;
            Detected = false;
            MeasuredMs = 0;
            LastSummary = default;
            ResultMethod = MicLatencyPolicy.Method.SampleExact;
            BlockUncertaintyMs = 0;
            NoiseTooLoud = false;
            PulsesAttempted = 0;
            DetectionThreshold = 0;
            injectArmed = 0;          // 前回の計測が打ち切られても計測信号が漏れないように
            injectPos = 0;

            phase = Phase.Noise;
            // The noise window counts from the next fed frame.
            phaseStartFrame = inputFrames;
            measureStartTicks = Stopwatch.GetTimestamp();
            noiseBinCount = 0;
            noiseBinPeak = 0;
            bandNoiseBinPeak = 0;
            noiseBinCounter = 0;
            noiseLevel = 0;
            bandNoiseLevel = 0;
            NoiseLevel = -1;
            BandNoiseLevel = -1;
            // 直前の計測の失敗原因が次の計測へ残らないように。
            FailReason = null;

            StageIndex = 0;
            StagePulsesAttempted = 0;
            stage = MicLatencyPolicy.Stages[0];
            // 段 0 の設定は環境雑音が未知の間の既定値。環境雑音に基づく設定は EnterStageLocked で行う。
            threshold = 100;
            gate.Reset();

            // Uses the last known rate; BeginBlockLocked reconfigures the filter with each block's
            // rate.
            bandFilter.Configure(inputSampleRate);
            bandFilter.Reset();
            latencyCount = 0;
            worstMethod = MicLatencyPolicy.Method.SampleExact;
            worstUncertaintyMs = 0;
            onsetFrame = double.NaN;

            // Only the scope markers are cleared; the waveform history stays.
            scopePulseBin = -1;
            scopeDetectBin = -1;
            scopePulseBinSetAt = -1;
            scopeDetectBinSetAt = -1;
        }
    }

    /// <summary>
    /// 波形観測を ON にします。
    /// </summary>
    public static void EnableScope()
    {
        lock (sync)
        {
            // Clears the history so the display starts empty, with no markers and the bin count at
            // zero.
            Array.Clear(scope, 0, scope.Length);
            scopeWritePos = 0;
            scopeSampleCounter = 0;
            scopeBinPeak = 0;
            scopePulseBin = -1;
            scopeDetectBin = -1;
            scopeTotalBins = 0;
            scopePulseBinSetAt = -1;
            scopeDetectBinSetAt = -1;
            scopeEnabled = true;
        }

        // Called after the lock is released, with scopeEnabled already set, so SuppressSelfMonitor
        // already reports true.
        AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
    }

    /// <summary>波形観測を OFF にします。</summary>
    public static void DisableScope()
    {
        lock (sync)
        {
            scopeEnabled = false;
        }
        // Same refresh as in EnableScope, made after scopeEnabled is cleared.
        AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
    }

    /// <summary>
    /// マイク入力の 16 ビット標本をブロック単位で受け取ります。
    /// 波形観測が有効な場合と計測中だけ処理し、それ以外では即座に戻ります。
    /// </summary>
    public static void FeedScopeSamples(short[] samples, int sampleCount, int channels, int sampleRate)
    {
        // Unlocked fast path; the check is repeated under sync because Stop or FinalizeLocked may
        // run in between.
        if (!scopeEnabled && !IsActive) return;
        if (samples is null || channels <= 0 || sampleCount <= 0) return;

        long nowTicks = Stopwatch.GetTimestamp();
        lock (sync)
        {
            if (!scopeEnabled && !IsActive) return;

            // sampleCount is treated as frames of interleaved samples, limited by the array; 480
            // stereo frames need 960 shorts.
            int frameCount = Math.Min(sampleCount, samples.Length / channels);
            // Advances inputFrames before the loop, so blockStart is the absolute index of the
            // block's first frame.
            bool wantBand = BeginBlockLocked(frameCount, sampleRate);
            // 48 kHz gives 48 frames per bin; 44.1 kHz gives 44.
            int samplesPerBin = Math.Max(1, inputSampleRate / 1000);
            long blockStart = inputFrames - frameCount;
            for (int f = 0; f < frameCount; f++)
            {
                int abs = 0;
                float band = 0;
                int baseIndex = f * channels;
                for (int ch = 0; ch < channels; ch++)
                {
                    short s = samples[baseIndex + ch];
                    // Math.Abs would overflow on short.MinValue, so it is mapped to 32767.
                    int v = s == short.MinValue ? 32767 : Math.Abs((int)s);
                    if (v > abs) abs = v;
                    if (wantBand)
                    {
                        // Each channel is filtered separately, and the frame keeps the largest
                        // filtered magnitude.
                        float b = Math.Abs(bandFilter.Process(ch, s));
                        if (b > band) band = b;
                    }
                }
                ProcessFrameLocked(abs, (int)band, blockStart + f, samplesPerBin, nowTicks);
            }
            // Called once per block after all frames are filtered.
            if (wantBand) bandFilter.FlushDenormals();
        }
    }

    /// <summary>
    /// マイク入力の float 標本をブロック単位で受け取ります
    /// (<see cref="FeedScopeSamples(short[], int, int, int)"/> と同じ扱い)。
    /// </summary>
    public static void FeedScopeSamples(float[] samples, int frameCount, int channels, int sampleRate)
    {
        if (!scopeEnabled && !IsActive) return;
        if (samples is null || channels <= 0 || frameCount <= 0) return;

        long nowTicks = Stopwatch.GetTimestamp();
        lock (sync)
        {
            if (!scopeEnabled && !IsActive) return;

            int frames = Math.Min(frameCount, samples.Length / channels);
            bool wantBand = BeginBlockLocked(frames, sampleRate);
            int samplesPerBin = Math.Max(1, inputSampleRate / 1000);
            long blockStart = inputFrames - frames;
            for (int f = 0; f < frames; f++)
            {
                float abs = 0;
                float band = 0;
                int baseIndex = f * channels;
                for (int ch = 0; ch < channels; ch++)
                {
                    float s = samples[baseIndex + ch];
                    float a = Math.Abs(s);
                    if (a > abs) abs = a;
                    if (wantBand)
                    {
                        // Scaling to the 16-bit range lets the thresholds and noise levels match
                        // the short path.
                        float b = Math.Abs(bandFilter.Process(ch, s * 32767f));
                        if (b > band) band = b;
                    }
                }
                // 範囲外の値を 16 ビット観測値の上限へ揃える。
                if (abs > 1f) abs = 1f;
                if (band > 32767f) band = 32767f;
                // Clamped float peaks map to 0..32767; 0.5 becomes 16383.
                ProcessFrameLocked((int)(abs * 32767f), (int)band, blockStart + f, samplesPerBin, nowTicks);
            }
            if (wantBand) bandFilter.FlushDenormals();
        }
    }

    /// <summary>
    /// ブロックを取り込む。inputFrames はブロック末尾の絶対標本番号。
    /// band-pass の使用可否を返す。
    /// </summary>
    private static bool BeginBlockLocked(int frames, int sampleRate)
    {
        // A non-positive rate keeps the previous one.
        if (sampleRate > 0) inputSampleRate = sampleRate;
        lastBlockFrames = frames;
        inputFrames += frames;
        feedSeq++;
        // Band-pass is used only while measuring.
        if (!IsActive) return false;
        bandFilter.Configure(inputSampleRate);
        return true;
    }

    /// <summary>
    /// 1 標本を処理します。abs は全チャンネルの絶対値の最大。band は帯域通過後の
    /// 絶対値最大で、band-pass 未使用時は 0。計測の本体は
    /// <see cref="StepMeasurementLocked"/>。
    /// </summary>
    private static void ProcessFrameLocked(int abs, int band, long frameIndex, int samplesPerBin, long nowTicks)
    {
        if (scopeEnabled)
            AccumulateScopeSampleLocked(abs, samplesPerBin);

        if (IsActive)
            StepMeasurementLocked(abs, band, frameIndex, samplesPerBin, nowTicks);
    }

    private static long MsToFrames(int ms) => (long)ms * inputSampleRate / 1000;

    /// <summary>計測の段階を 1 標本ぶん進める。</summary>
    private static void StepMeasurementLocked(int abs, int band, long frameIndex, int samplesPerBin, long nowTicks)
    {
        // Noise records both signals, but Listening and Cooldown compare only the one the stage
        // selects.
        int level = stage.BandPass ? band : abs;

        switch (phase)
        {
            case Phase.Noise:
                // 環境雑音を 1ms ごとのピークとして採る。
                if (abs > noiseBinPeak) noiseBinPeak = abs;
                if (band > bandNoiseBinPeak) bandNoiseBinPeak = band;
                if (++noiseBinCounter >= samplesPerBin)
                {
                    // A full bin is stored only while there is room.
                    if (noiseBinCount < noiseBins.Length)
                    {
                        noiseBins[noiseBinCount] = noiseBinPeak;
                        bandNoiseBins[noiseBinCount] = bandNoiseBinPeak;
                        noiseBinCount++;
                    }
                    noiseBinPeak = 0;
                    bandNoiseBinPeak = 0;
                    noiseBinCounter = 0;
                }
                // At 48 kHz the window ends 14400 frames after the phase start.
                if (frameIndex - phaseStartFrame >= MsToFrames(NoiseWindowMs))
                {
                    noiseLevel = MicLatencyPolicy.NoiseLevelFromBinPeaks(
                        new ArraySegment<int>(noiseBins, 0, noiseBinCount));
                    bandNoiseLevel = MicLatencyPolicy.NoiseLevelFromBinPeaks(
                        new ArraySegment<int>(bandNoiseBins, 0, noiseBinCount));
                    NoiseLevel = noiseLevel;
                    BandNoiseLevel = bandNoiseLevel;
                    // Stage 0 thresholds now come from the measured noise, and then the first
                    // pulse is requested.
                    EnterStageLocked(0);
                    EnterWaitEmitLocked(frameIndex);
                }
                break;

            case Phase.WaitEmit:
                // 送出パスが拾わなければ測れない。出力経路が動いていないときに永久に待たない。
                if (frameIndex - phaseStartFrame > MsToFrames(EmitWaitMaxMs))
                {
                    AppLog.Warn("MicLatency", "計測音の送出予約が消費されませんでした (出力経路が動いていない可能性)");
                    FinalizeLocked("no_output");
                }
                break;

            case Phase.Listening:
                // 送出より前の標本は計測信号ではないので見ない。
                if (frameIndex >= emitFrame)
                {
                    // When Step returns true, the latency at this frame becomes candidateMs.
                    if (gate.Step(level >= threshold, level >= riseThreshold,
                                  frameIndex, confirmGapFrames, riseGapFrames))
                    {
                        candidateMs = LatencyMsLocked(frameIndex, nowTicks);
                        if (candidateMs < DetectionGuardMs) gate.Reset();
                    }

                    if (gate.IsConfirmed(confirmFrames))
                    {
                        long onset = gate.Onset;
                        // Moves the latency back from the candidate to the onset: a candidate of
                        // 20.0 ms with the onset 96 frames earlier at 48 kHz gives 20.0 - 2.0 =
                        // 18.0 ms.
                        double latency = candidateMs - (gate.Candidate - onset) * 1000.0 / inputSampleRate;
                        if (latency < DetectionGuardMs)
                        {
                            // オンセットへ戻すと短すぎる場合は候補位置の値を使う。
                            latency = candidateMs;
                            onset = gate.Candidate;
                        }
                        if (latencyCount < latencies.Length) latencies[latencyCount++] = latency;

                        // Records the least precise method and the largest uncertainty among the
                        // accepted pulses of this stage.
                        if (pulseMethod > worstMethod) worstMethod = pulseMethod;
                        if (pulseUncertaintyMs > worstUncertaintyMs) worstUncertaintyMs = pulseUncertaintyMs;

                        if (scopeEnabled)
                        {
                            // Converts the distance since onset into bins back from the write
                            // position, clamped to 999; 480 frames at 48 per bin is 10 bins back.
                            int bin = (int)Math.Min(ScopeBins - 1, (frameIndex - onset) / samplesPerBin);
                            scopeDetectBin = (scopeWritePos - bin + ScopeBins) % ScopeBins;
                            // The set-at count is aligned to that older bin so it expires when
                            // that bin is overwritten.
                            scopeDetectBinSetAt = Math.Max(0, scopeTotalBins - bin);
                        }
                        EnterCooldownLocked(frameIndex);
                    }
                    else if (frameIndex - emitFrame > MsToFrames(ListenWindowMs) + confirmFrames)
                    {
                        // 今の段では取れなかった。
                        EnterCooldownLocked(frameIndex);
                    }
                }
                break;

            case Phase.Cooldown:
                {
                    long since = frameIndex - phaseStartFrame;
                    // The first 300 ms ignore the input entirely; quietness is judged only after
                    // that.
                    if (since >= MsToFrames(CooldownMs))
                    {
                        quietRun = level < threshold ? quietRun + 1 : 0;
                        if (quietRun >= MsToFrames(QuietRunMs)
                            || since >= MsToFrames(CooldownMs + CooldownMaxExtraMs))
                        {
                            // Escalate moves to the next stage with fresh thresholds and counts,
                            // Finish summarises, and any other result sends another pulse at the
                            // same stage.
                            switch (MicLatencyPolicy.AfterPulse(StageIndex, StagePulsesAttempted, latencyCount))
                            {
                                case MicLatencyPolicy.NextStep.Escalate:
                                    EnterStageLocked(StageIndex + 1);
                                    EnterWaitEmitLocked(frameIndex);
                                    break;
                                case MicLatencyPolicy.NextStep.Finish:
                                    FinalizeLocked();
                                    break;
                                default:
                                    EnterWaitEmitLocked(frameIndex);
                                    break;
                            }
                        }
                    }
                }
                break;
        }
    }

    private static void EnterStageLocked(int index)
    {
        // The clamp keeps an escalation past the last stage on the last stage.
        StageIndex = Math.Clamp(index, 0, MicLatencyPolicy.Stages.Length - 1);
        stage = MicLatencyPolicy.Stages[StageIndex];
        // The threshold is based on the noise of the signal this stage actually compares, band or
        // broadband.
        int envNoise = stage.BandPass ? bandNoiseLevel : noiseLevel;
        threshold = MicLatencyPolicy.DetectionThreshold(envNoise, stage.MarginDb, stage.MinThreshold, out bool tooLoud);
        riseThreshold = MicLatencyPolicy.RiseThreshold(threshold, envNoise, stage);
        NoiseTooLoud = tooLoud;
        DetectionThreshold = threshold;
        confirmFrames = MsToFrames(stage.ConfirmMs);
        // Rounded and at least 1; at 44.1 kHz these are 66 and 132 frames.
        confirmGapFrames = Math.Max(1, (long)Math.Round(1.5 * inputSampleRate / 1000.0));
        riseGapFrames = Math.Max(1, (long)Math.Round(3.0 * inputSampleRate / 1000.0));
        StagePulsesAttempted = 0;
        // These per-stage resets mean FinalizeLocked summarises only the current stage's pulses.
        latencyCount = 0;
        worstMethod = MicLatencyPolicy.Method.SampleExact;
        worstUncertaintyMs = 0;
        gate.Reset();
    }

    /// <summary>
    /// 検出フレームの遅延 (ms)。送出点の標本位置が分かっていればそこからの標本差で、
    /// 分からなければ送出時刻からの経過時間から未処理の標本ぶんを引いて求める。
    /// </summary>
    private static double LatencyMsLocked(long frameIndex, long nowTicks)
    {
        // Sample path: frame 10480 with onsetFrame 10000 at 48 kHz gives 10 ms.
        if (!double.IsNaN(onsetFrame))
            return (frameIndex - onsetFrame) * 1000.0 / inputSampleRate;

        // Clock path: nowTicks was taken when the block arrived, so the frames after frameIndex
        // are subtracted. 25 ms elapsed with 240 frames left at 48 kHz gives 25 - 5 = 20 ms.
        double clockLatency = (nowTicks - sendTicks) * 1000.0 / Stopwatch.Frequency;
        double blocks = (inputFrames - 1 - frameIndex) * 1000.0 / inputSampleRate;
        return clockLatency - blocks;
    }

    private static void EnterWaitEmitLocked(long frameIndex)
    {
        phase = Phase.WaitEmit;
        phaseStartFrame = frameIndex;
        // The output path picks this up on its next EmitPulseIfRequested call.
        pulsePending = true;
    }

    private static void EnterCooldownLocked(long frameIndex)
    {
        phase = Phase.Cooldown;
        phaseStartFrame = frameIndex;
        quietRun = 0;
    }

    private static void FinalizeLocked(string? abortReason = null)
    {
        double[] sorted = new double[latencyCount];
        Array.Copy(latencies, sorted, latencyCount);
        // The copy holds exactly latencyCount values, and the attempt count covers only the
        // current stage.
        MicLatencyPolicy.Summary summary = MicLatencyPolicy.Summarize(sorted, StagePulsesAttempted);

        LastSummary = summary;
        // abortReason is "no_output" or "timeout" for aborts and null after a normal finish.
        FailReason = MicLatencyPolicy.FailReason(summary, abortReason);
        // With no accepted pulse, the method reported is Clock.
        ResultMethod = latencyCount > 0 ? worstMethod : MicLatencyPolicy.Method.Clock;
        BlockUncertaintyMs = worstUncertaintyMs;
        MeasuredMs = summary.Success ? summary.MedianMs : 0;
        Detected = summary.Success;
        IsFinished = true;
        IsActive = false;
        pulsePending = false;
        // Disarms any injection still in progress, so MixPulseInto stops adding the pulse.
        injectArmed = 0;
        phase = Phase.Idle;

        // Logged only when the run went past stage 0.
        if (StageIndex > 0)
            AppLog.Info(
                "MicLatency",
                $"計測音の段を上げて計測しました: 段階 {StageIndex + 1}/{MicLatencyPolicy.Stages.Length} " +
                $"success={summary.Success} median={summary.MedianMs:F1}ms accepted={summary.Accepted}/{summary.Attempted} " +
                $"pulses={PulsesAttempted} noise={noiseLevel} band={bandNoiseLevel} threshold={threshold}");
    }

    /// <summary>
    /// 計測の結論を説明文として返す。
    /// </summary>
    public static string DescribeResult()
    {
        lock (sync)
        {
            // Read under sync so the fields come from a single finalised run.
            return MicLatencyPolicy.Describe(
                LastSummary, ResultMethod, BlockUncertaintyMs, NoiseTooLoud, StageIndex, PulsesAttempted);
        }
    }

    private static void AccumulateScopeSampleLocked(int abs, int samplesPerBin)
    {
        // The peak is clamped to short range before it is stored.
        if (abs > scopeBinPeak) scopeBinPeak = (short)Math.Min(abs, 32767);
        if (++scopeSampleCounter < samplesPerBin) return;

        scope[scopeWritePos] = scopeBinPeak;
        scopeWritePos = (scopeWritePos + 1) % ScopeBins;
        scopeTotalBins++;
        scopeBinPeak = 0;
        scopeSampleCounter = 0;

        // 古くなった印を落とす。落とさないと、上書きされた位置に古い印が残って見える。
        if (scopePulseBinSetAt >= 0 && scopeTotalBins - scopePulseBinSetAt >= ScopeBins)
        {
            scopePulseBin = -1;
            scopePulseBinSetAt = -1;
        }
        if (scopeDetectBinSetAt >= 0 && scopeTotalBins - scopeDetectBinSetAt >= ScopeBins)
        {
            scopeDetectBin = -1;
            scopeDetectBinSetAt = -1;
        }
    }

    /// <summary>
    /// 波形観測の表示用のスナップショットを返します。長さ <see cref="ScopeBins"/> の配列で
    /// 並びは古い順、印はその配列への添字です。印がないときは -1。
    /// </summary>
    public static (short[], int, int) GetScopeSnapshot()
    {
        lock (sync)
        {
            var arr = new short[ScopeBins];
            // Starting at the write position puts the oldest bin first.
            for (int i = 0; i < ScopeBins; i++)
                arr[i] = scope[(scopeWritePos + i) % ScopeBins];

            // Markers are converted to snapshot indexes: pulse bin 250 with write position 300
            // gives (250 - 300 + 1000) % 1000 = 950.
            int pulseIdx = scopePulseBin < 0 ? -1 : (scopePulseBin - scopeWritePos + ScopeBins) % ScopeBins;
            int detectIdx = scopeDetectBin < 0 ? -1 : (scopeDetectBin - scopeWritePos + ScopeBins) % ScopeBins;
            return (arr, pulseIdx, detectIdx);
        }
    }

    /// <summary>
    /// Ends the run without setting the results or IsFinished.
    /// </summary>
    public static void Stop()
    {
        lock (sync)
        {
            IsActive = false;
            pulsePending = false;
            phase = Phase.Idle;
            // 重畳途中の計測信号を次の計測へ持ち越さない。
            injectArmed = 0;
        }
    }

    /// <summary>
    /// 送出予約があれば計測信号を送出します。ネイティブ経路へ送れないときは
    /// <see cref="MixPulseInto"/> が送出点の標本へ重畳します。
    /// </summary>
    public static bool EmitPulseIfRequested(int channels, int sampleRate)
    {
        // Unlocked check, repeated under sync because the state may change before the lock is
        // taken.
        if (!IsActive || !pulsePending) return false;

        bool nativeMonitorActive = AsioManager.InstanceOrNull?.IsNativeMonitorActive ?? false;
        long sendNumber;
        int sendBlockFrames;
        MicLatencyPolicy.Stage stageSnapshot;

        lock (sync)
        {
            if (!IsActive || !pulsePending) return false;  // 送出点とのレースを直す。
            // Consumes the request. sendNumber identifies this pulse for the refinement after the
            // native push.
            pulsePending = false;
            PulseEmitted = true;
            PulsesAttempted++;
            StagePulsesAttempted++;
            sendNumber = PulsesAttempted;
            stageSnapshot = stage;

            // 直前の値が次の計測信号へ残らないように。
            gate.Reset();

            // 送出時刻と、送出点のブロック位置を記録する。
            sendTicks = Stopwatch.GetTimestamp();
            emitFrame = inputFrames;
            // Start of the last fed block; MixPulseInto uses it as the exact onset.
            emitBlockStart = inputFrames - lastBlockFrames;
            emitSeq = feedSeq;
            emitThreadId = Environment.CurrentManagedThreadId;
            emitAllowsExact = managedAsioCandidate && !nativeMonitorActive;
            // Each pulse starts on the Clock method until a later step refines it.
            onsetFrame = double.NaN;
            pulseMethod = MicLatencyPolicy.Method.Clock;
            pulseUncertaintyMs = 0;
            sendBlockFrames = lastBlockFrames;

            phase = Phase.Listening;
            phaseStartFrame = inputFrames;
            if (scopeEnabled)
            {
                scopePulseBin = scopeWritePos;
                scopePulseBinSetAt = scopeTotalBins;
            }
        }

        // The stage is passed as a snapshot taken under the lock.
        if (AsioManager.TryPushNativeMeasurementTone(in stageSnapshot, sampleRate))
        {
            // ネイティブ側の未読キャプチャぶん検出側の標本は遅れて届く。
            // 未読数が読めないときは不確かさを広げる。
            int backlog = ReadNativeCaptureBacklog();
            lock (sync)
            {
                // Refines only if the same pulse is still listening; otherwise the estimate is
                // discarded.
                if (IsActive && phase == Phase.Listening
                    && PulsesAttempted == sendNumber && sendBlockFrames > 0)
                {
                    // The onset is placed mid-block, shifted by the native backlog: emitFrame
                    // 96000, backlog 240 and a 480-frame block give 96000 + 240 - 240 = 96000.
                    // With 480 frames at 48 kHz the uncertainty is 5 ms when the backlog is known
                    // and 15 ms when it is not.
                    onsetFrame = emitFrame + Math.Max(0, backlog) - sendBlockFrames / 2.0;
                    pulseMethod = MicLatencyPolicy.Method.SampleBlockEstimate;
                    pulseUncertaintyMs = (backlog >= 0 ? 0.5 : 1.5) * sendBlockFrames * 1000.0 / Math.Max(1, inputSampleRate);
                }
            }
            return true;
        }

        lock (sync)
        {
            // ネイティブ経路へ計測信号を送れないときは、送出点の標本へ重畳する (MixPulseInto)。
            injectPos = 0;
            injectStage = stageSnapshot;
            injectFrames = MicLatencyPolicy.PulseFrameCount(in stageSnapshot, sampleRate);
            injectSampleRate = sampleRate;
            injectArmed = 1;              // 準備が済んでから最後に立てる。
        }
        return true;
    }

    /// <summary>
    /// Returns the native capture fill in frames (0 or more), or -1 when there is no core or the
    /// read fails.
    /// </summary>
    private static int ReadNativeCaptureBacklog()
    {
        try
        {
            NativeAudioCoreBridge? core = AsioManager.InstanceOrNull?.NativeCore;
            if (core != null && core.TryGetDiagnostics(out NativeAudioCoreInterop.SsAudioDiagnostics diagnostics))
                return Math.Max(0, diagnostics.CaptureFillFrames);
        }
        catch (Exception e)
        {
            AppLog.Warn("MicLatency", "ネイティブのキャプチャ未読数を読めませんでした", e);
        }
        return -1;
    }

    /// <summary>
    /// 送出点の 16 ビット PCM へ計測信号を重畳します。
    /// </summary>
    public static void MixPulseInto(byte[] pcm16, int byteCount, int channels)
    {
        // 重畳の予約がない時はロックを取らずに即帰す。
        if (injectArmed == 0) return;
        // The lock-free test of the volatile flag keeps calls cheap when nothing is armed.
        if (pcm16 is null || channels <= 0) return;

        lock (sync)
        {
            if (injectArmed == 0) return;

            // Whole frames in the buffer at 2 bytes per sample per channel; 3840 bytes of stereo
            // is 960 frames.
            int n = Math.Min(byteCount, pcm16.Length) / (2 * channels);

            // 送出と同じスレッド・同じブロックで重畳を始めたなら、計測信号の先頭は
            // 送出時のブロック先頭標本と一致する。
            if (injectPos == 0 && n > 0 && IsActive && phase == Phase.Listening && emitAllowsExact
                && Environment.CurrentManagedThreadId == emitThreadId && feedSeq == emitSeq)
            {
                onsetFrame = emitBlockStart;
                pulseMethod = MicLatencyPolicy.Method.SampleExact;
                pulseUncertaintyMs = 0;
            }

            int i = 0;
            while (i < n && injectPos < injectFrames)
            {
                // Pulse frames that round to 0 leave the PCM untouched but still advance
                // injectPos.
                int v = (int)MathF.Round(MicLatencyPolicy.PulseSampleAt(in injectStage, injectPos, injectSampleRate));
                if (v != 0)
                {
                    int baseIndex = i * channels * 2;
                    for (int ch = 0; ch < channels; ch++)
                    {
                        int p = baseIndex + ch * 2;
                        // Little-endian decode; the short cast restores the sign.
                        int s = (short)(pcm16[p] | (pcm16[p + 1] << 8));
                        s += v;
                        // The sum is clamped to 16-bit range before it is written back.
                        if (s > 32767) s = 32767;
                        else if (s < -32768) s = -32768;
                        pcm16[p]     = (byte)(s & 0xFF);
                        pcm16[p + 1] = (byte)((s >> 8) & 0xFF);
                    }
                }
                i++;
                injectPos++;
            }
            // injectPos persists, so a pulse longer than one buffer continues in the next call.
            if (injectPos >= injectFrames) injectArmed = 0;
        }
    }

    /// <summary>
    /// 計測が全体の制限時間を超えていたら打ち切ります。
    /// </summary>
    public static void InspectMic(int waveMax)
    {
        if (!IsActive) return;

        lock (sync)
        {
            if (!IsActive) return;
            double elapsedMs = (Stopwatch.GetTimestamp() - measureStartTicks) * 1000.0 / Stopwatch.Frequency;
            if (elapsedMs > OverallTimeoutMs)
            {
                AppLog.Warn("MicLatency", $"計測が {OverallTimeoutMs}ms で終わらなかったので打ち切りました (phase={phase})");
                FinalizeLocked("timeout");
            }
        }
    }

    // 送出点で重畳する計測信号の状態。
    private static volatile int injectArmed;
    private static int injectPos;
    private static int injectFrames;
    private static int injectSampleRate;
    private static MicLatencyPolicy.Stage injectStage = MicLatencyPolicy.Stages[0];
}
