/*
 * Works out microphone latency by playing test pulses and finding them in the captured audio.
 * Callers pick a Stage from Stages and build its samples with PulseSampleAt. They derive
 * thresholds from ambient noise with NoiseLevelFromBinPeaks, DetectionThreshold and RiseThreshold,
 * then feed per-frame above/rising flags into an OnsetGate to find each pulse's onset. After each
 * pulse, AfterPulse decides whether to pulse again, switch to a louder stage or stop. The
 * collected latencies go to Summarize, and FailReason and Describe turn that Summary into a reason
 * code and user-facing text. OnsetGate and ToneBandFilter carry per-measurement state that the
 * caller owns and resets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PribeZa;

/// <summary>
/// マイク遅延測定の計算のすべて。
/// 計測音の段階、検出基準、結果の集計と説明文をこの型に集める。
/// </summary>
public static class MicLatencyPolicy
{
    /// <summary>これを超える値は「無効」。</summary>
    public const int MaximumMs = 500;

    /// <summary>遅延が大きい人への保存前の確認をここから出す。</summary>
    public const int WarningThresholdMs = 100;

    /// <summary>
    /// Pulses per stage. AfterPulse finishes once this many have been attempted, and uses it to
    /// tell whether MinAcceptedPulses can still be reached.
    /// </summary>
    public const int PulseCount = 5;

    /// <summary>採用できる最低回数。これに届かなければ失敗・未記録。</summary>
    public const int MinAcceptedPulses = 3;

    /// <summary>検出基準 = 環境音の (MarginDb) dB 上。</summary>
    public const double DetectionMarginDb = 20;
    /// <summary>
    /// Floor used by the two-argument DetectionThreshold overload; stages pass their own
    /// MinThreshold instead.
    /// </summary>
    public const int MinDetectionThreshold = 100;
    /// <summary>
    /// Cap on the detection threshold in 16-bit amplitude units. Hitting it sets noiseTooLoud.
    /// </summary>
    public const int MaxDetectionThreshold = 8192;

    /// <summary>外れ値除去の幅の下限 [ms]。</summary>
    public const double OutlierFloorMs = 3.0;

    /// <summary>この spread を超えると「安定しています」は出さない。</summary>
    public const double StableSpreadMs = 2.0;

    /// <summary>この spread を超えると「再計測をおすすめ」を出す。</summary>
    public const double UnstableSpreadMs = 6.0;

    /// <summary>採用できる上限の spread。これを超えたら失敗・未記録。</summary>
    public const double MaxAcceptableSpreadMs = 25.0;

    /// <summary>ピー音の周波数 [Hz]。</summary>
    public const double ToneHz = 1000;

    /// <summary>ピー音用バンドパスの Q。</summary>
    public const double ToneBandQ = 2;

    /// <summary>ピー音の末尾をフェードアウトさせる長さ [ms]。</summary>
    public const int ToneFadeOutMs = 5;

    public const int NativeToneRingMs = 100;

    public const double ConfirmGapMs = 1.5;

    public const double RiseGapMs = 3.0;

    public const double MaxStepLoudnessDb = 4.5;

    /// <summary>立ち上がり判定の基準 = 環境音の (RiseNoiseMarginDb) dB 上。</summary>
    public const double RiseNoiseMarginDb = 3.0;

    /// <summary>
    /// Abort codes, in the same lowercase form as the codes FailReason derives itself. FailReason
    /// returns any abort reason unchanged.
    /// </summary>
    public const string ReasonNoOutput = "no_output";
    public const string ReasonTimeout = "timeout";

    /// <summary>
    /// Tells how latency positions were obtained. MethodId maps it to a short id, and Describe
    /// picks its explanation line from it.
    /// </summary>
    public enum Method
    {
        SampleExact,
        SampleBlockEstimate,
        Clock,
    }

    /// <summary>
    /// Result of AfterPulse.
    /// </summary>
    public enum NextStep
    {
        Pulse,
        Escalate,
        Finish
    }

    public enum PulseWave
    {
        /// <summary>1 ms ごとに並ぶクリック列。</summary>
        Clicks,
        /// <summary>
        /// 1 kHz のサイン波。末尾はフェードアウトさせる。
        /// 絞り込みには <see cref="ToneBandFilter"/> を使う。
        /// </summary>
        Tone,
    }

    /// <summary>計測音の 1 段階。</summary>
    public readonly record struct Stage(
        string Name,
        PulseWave Wave,
        int Amplitude,
        int ClickWidthUs,
        int DurationMs,
        double MarginDb,
        int MinThreshold,
        int ConfirmMs,
        double OnsetRatio,
        bool BandPass,
        double PrecisionMs);

    /// <summary>計測の集計結果。</summary>
    public readonly record struct Summary(
        bool Success,
        double MedianMs,
        double SpreadMs,
        int Attempted,
        int Detected,
        int Accepted,
        int Rejected);

    /// <summary>
    /// 検出基準を超えた時刻を候補にし、途切れが続けば候補を捨てる。
    /// 候補より前から続く立ち上がりがあれば、その始まりを音の始まりとする。
    /// </summary>
    public struct OnsetGate
    {
        /// <summary>
        /// First frame of the current run of above-threshold frames, or -1 when there is no
        /// candidate.
        /// </summary>
        public long Candidate;
        /// <summary>
        /// Last frame that was above threshold. It drives both gap expiry and the confirmation
        /// length.
        /// </summary>
        long lastAbove;
        /// <summary>
        /// Start of the current run of rising-or-above frames.
        /// </summary>
        long riseStart;
        long lastRise;

        /// <summary>
        /// A default OnsetGate has every field at 0, which reads as a candidate at frame 0, so Step
        /// would never report a new one; call Reset before the first Step.
        /// </summary>
        public void Reset()
        {
            Candidate = -1;
            lastAbove = -1;
            riseStart = -1;
            lastRise = -1;
        }

        /// <summary>1 フレーム進める。新しい候補ができたときだけ true。</summary>
        public bool Step(bool above, bool rising, long frame, long gapFrames, long riseGapFrames)
        {
            // An above frame also counts as rising, so threshold crossings extend the rise run
            // too.
            if (rising || above)
            {
                // With riseGapFrames 3 and lastRise at 100, a rising frame at 103 continues the
                // run, while one at 105 (gap 5) starts a new run at 105.
                if (riseStart < 0 || frame - lastRise > riseGapFrames)
                {
                    riseStart = frame;
                }
                lastRise = frame;
            }
            if (above)
            {
                lastAbove = frame;
                // Only the first above frame of a run becomes the candidate, so Step returns true
                // once per candidate.
                if (Candidate < 0)
                {
                    Candidate = frame;
                    return true;
                }
            }
            else if (Candidate >= 0 && frame - lastAbove > gapFrames)
            {
                // With gapFrames 10 and lastAbove at 200, the candidate survives through frame 210
                // and is dropped at 211; the next above frame then starts a fresh candidate.
                Candidate = -1;
            }
            return false;
        }

        /// <summary>
        /// Candidate 1000 with lastAbove 1004 gives 4, so confirmFrames 5 is not yet met;
        /// confirmFrames 0 confirms as soon as a candidate exists.
        /// </summary>
        public readonly bool IsConfirmed(long confirmFrames)
            => Candidate >= 0 && lastAbove - Candidate >= confirmFrames;

        /// <summary>
        /// If rising frames ran without a break from 995 and the candidate is at 1000, the onset is
        /// 995. A riseStart after the candidate means the rise run restarted later, so the
        /// candidate itself is used.
        /// </summary>
        public readonly long Onset
        {
            get
            {
                if (Candidate < 0)
                {
                    return -1;
                }
                if (riseStart < 0 || riseStart > Candidate)
                {
                    return Candidate;
                }
                return riseStart;
            }
        }
    }

    /// <summary>
    /// ピー音 (<see cref="ToneHz"/>) の周波数だけを通す、チャネルごとのバンドパス。
    /// </summary>
    public sealed class ToneBandFilter
    {
        /// <summary>
        /// Channels outside 0..7 are not filtered and yield 0.
        /// </summary>
        public const int MaxChannels = 8;

        readonly BiquadState[] states = new BiquadState[MaxChannels];
        BiquadCoeffs coeffs = BiquadCoeffs.Identity;
        int sampleRate;

        /// <summary>
        /// Returns without change for a non-positive or unchanged rate, so calling it per buffer
        /// keeps filter history. A new rate recomputes the coefficients and clears every channel.
        /// Until the first valid call, coeffs stay at BiquadCoeffs.Identity.
        /// </summary>
        public void Configure(int sampleRate)
        {
            if (sampleRate <= 0 || sampleRate == this.sampleRate)
            {
                return;
            }
            this.sampleRate = sampleRate;
            coeffs = BiquadCoeffs.BandPass(ToneHz, ToneBandQ, sampleRate);
            Reset();
        }

        public void Reset()
        {
            for (int i = 0; i < states.Length; i++)
            {
                states[i].Reset();
            }
        }

        /// <summary>
        /// The unsigned cast turns a negative channel into a huge value, so one comparison rejects
        /// both negatives and channels of 8 or more.
        /// </summary>
        public float Process(int channel, float x)
            => (uint)channel < MaxChannels ? states[channel].Process(x, coeffs) : 0f;

        public void FlushDenormals()
        {
            for (int i = 0; i < states.Length; i++)
            {
                states[i].FlushDenormals();
            }
        }
    }

    /// <summary>
    /// 既定の 8 段階 (標準のクリック → 最も大きいクリック → 小さめのピー音 → ピー音 → 大きいピー音)。
    /// クリックは振幅とクリック幅で、ピー音は振幅と鳴動時間で大きさを上げ、
    /// ピー音は段が上がるごとに MarginDb を下げる。
    /// </summary>
    public static readonly Stage[] Stages =
    {
        new Stage("標準のクリック", PulseWave.Clicks, 16384, 0, 30, 20, 100, 0, 1.0, false, 0),
        new Stage("少し大きいクリック", PulseWave.Clicks, 23197, 0, 30, 20, 100, 0, 0.5, false, 0.1),
        new Stage("大きいクリック", PulseWave.Clicks, 32767, 0, 30, 20, 100, 0, 0.5, false, 0.1),
        new Stage("もっと大きいクリック", PulseWave.Clicks, 32767, 40, 30, 20, 100, 0, 0.5, false, 0.1),
        new Stage("最も大きいクリック", PulseWave.Clicks, 32767, 80, 30, 20, 100, 0, 0.5, false, 0.1),
        new Stage("小さめのピー音", PulseWave.Tone, 16384, 0, 40, 12, 50, 5, 0.5, true, 2),
        new Stage("ピー音", PulseWave.Tone, 23197, 0, 50, 9, 40, 8, 0.5, true, 2),
        new Stage("大きいピー音", PulseWave.Tone, 32767, 0, 60, 6, 30, 10, 0.5, true, 3),
    };

    /// <summary>
    /// Matched as case-insensitive substrings by HeadsetStreamingDeviceName.
    /// </summary>
    static readonly string[] HeadsetStreamingDeviceMarkers =
    {
        "Virtual Desktop",
        "Oculus Virtual Audio",
        "Meta Quest",
        "Steam Streaming",
        "ALVR",
    };

    public static int Clamp(int milliseconds)
        => Math.Clamp(milliseconds, 0, MaximumMs);

    /// <summary>
    /// Inclusive: exactly 100 ms already warns.
    /// </summary>
    public static bool NeedsWarning(int milliseconds)
        => milliseconds >= WarningThresholdMs;

    /// <summary>記録する値 [ms]。無効なら -1。</summary>
    public static int MeasurementResult(double milliseconds)
    {
        // !(x >= 0) also rejects NaN. The range check uses the rounded value, so 500.4 passes and
        // records 500, while 500.6 rounds to 501 and gives -1.
        if (!double.IsFinite(milliseconds) || !(milliseconds >= 0) || !(Math.Round(milliseconds) <= MaximumMs))
        {
            return -1;
        }
        return Clamp((int)Math.Round(milliseconds));
    }

    /// <summary>最終段より前で、取りこぼしがあり検出ゼロか採用数に届かなくなったら次段へ上げる。
    /// 最終段では採用数に届かなくなった時点で終える。</summary>
    public static NextStep AfterPulse(int stageIndex, int attempted, int detected)
    {
        // Pulses that produced no detection so far. With PulseCount 5 and MinAcceptedPulses 3,
        // three misses make success impossible.
        int missed = attempted - detected;
        bool noMoreSuccess = PulseCount - missed < MinAcceptedPulses;
        // Stage 0, attempted 1, detected 0 escalates at once. Attempted 2, detected 1 keeps
        // pulsing, because 4 possible hits still reach 3. On the last stage there is nowhere to
        // escalate, so it falls through to Finish.
        if (stageIndex < Stages.Length - 1 && missed > 0 && (detected == 0 || noMoreSuccess))
        {
            return NextStep.Escalate;
        }
        if (attempted >= PulseCount || noMoreSuccess)
        {
            return NextStep.Finish;
        }
        return NextStep.Pulse;
    }

    /// <summary>区間ごとのピーク値の 90 パーセンタイルを環境音の大きさとする。</summary>
    public static int NoiseLevelFromBinPeaks(IReadOnlyList<int> binPeaks)
    {
        // No bins gives 0, which makes DetectionThreshold return its floor.
        if (binPeaks is null || binPeaks.Count == 0)
        {
            return 0;
        }
        int[] sorted = new int[binPeaks.Count];
        for (int i = 0; i < sorted.Length; i++)
        {
            // Negative peaks count as 0.
            sorted[i] = Math.Max(0, binPeaks[i]);
        }
        Array.Sort(sorted);
        const double pct = 0.9;
        // For 10 bins, ceil(9) - 1 = 8, the 9th smallest value; for 1 bin the index is 0.
        int idx = (int)Math.Ceiling(sorted.Length * pct) - 1;
        return sorted[Math.Clamp(idx, 0, sorted.Length - 1)];
    }

    /// <summary>
    /// Default margin of 20 dB, a factor of 10.
    /// </summary>
    public static int DetectionThreshold(int noiseLevel, out bool noiseTooLoud)
        => DetectionThreshold(noiseLevel, DetectionMarginDb, MinDetectionThreshold, out noiseTooLoud);

    /// <summary>マージン / 床付きの検出基準。上限超過は上限へ丸め、
    /// <paramref name="noiseTooLoud"/> で呼び元へ渡す。</summary>
    public static int DetectionThreshold(int noiseLevel, double marginDb, int minThreshold, out bool noiseTooLoud)
    {
        // Noise 50 at 20 dB gives 500; noise 5 gives 50 and is raised to 100; noise 1000 gives
        // 10000, which is capped at 8192 with noiseTooLoud set.
        double detectionBase = Math.Pow(10.0, marginDb / 20.0);
        double threshold = Math.Max(0, noiseLevel) * detectionBase;
        // Set from the unclamped value, before the floor and cap are applied.
        noiseTooLoud = threshold > MaxDetectionThreshold;
        if (threshold < minThreshold)
        {
            return minThreshold;
        }
        if (threshold > MaxDetectionThreshold)
        {
            return MaxDetectionThreshold;
        }
        return (int)Math.Round(threshold);
    }

    /// <summary>立ち上がりとみなす振幅。検出基準の OnsetRatio 倍と環境音の
    /// <see cref="RiseNoiseMarginDb"/> dB 上の大きい方で、1 〜 検出基準に収める。</summary>
    public static int RiseThreshold(int threshold, int noiseLevel, in Stage stage)
    {
        // Threshold 500 with OnsetRatio 0.5 gives 250; noise 50 at 3 dB gives about 70.6, so 250
        // wins. The clamp keeps the result between 1 and the detection threshold. A ratio of 1.0
        // (stage 0) makes it equal the detection threshold.
        double onset = threshold * Math.Clamp(stage.OnsetRatio, 0.0, 1.0);
        double noiseFloor = Math.Max(0, noiseLevel) * Math.Pow(10.0, RiseNoiseMarginDb / 20.0);
        return (int)Math.Round(Math.Clamp(Math.Max(onset, noiseFloor), 1.0, Math.Max(1, threshold)));
    }

    /// <summary>パルス 1 回分のエネルギー (フルスケール基準の dB)。</summary>
    public static double PulseEnergyDb(in Stage stage, int sampleRate)
    {
        // Sums squared normalized samples without averaging, so longer or wider pulses score
        // higher. At 48 kHz, stage 0 is 30 clicks of about 0.5 full scale: energy about 7.5, about
        // 8.75 dB. Silence bottoms out at -120 dB.
        int frameCount = PulseFrameCount(stage, sampleRate);
        double energy = 0;
        for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
        {
            double normalized = PulseSampleAt(stage, frameIndex, sampleRate) / (double)short.MaxValue;
            energy += normalized * normalized;
        }
        return 10.0 * Math.Log10(Math.Max(energy, 1e-12));
    }

    /// <summary>
    /// Integer truncation, e.g. 44100 * 30 / 1000 = 1323. Never below 1.
    /// </summary>
    public static int PulseFrameCount(in Stage stage, int sampleRate)
        => Math.Max(1, sampleRate * stage.DurationMs / 1000);

    /// <summary>
    /// Lets a buffer hold any stage's pulse; at 48 kHz the 60 ms stage gives 2880.
    /// </summary>
    public static int MaxPulseFrameCount(int sampleRate)
    {
        int max = 1;
        foreach (Stage stage in Stages)
        {
            max = Math.Max(max, PulseFrameCount(stage, sampleRate));
        }
        return max;
    }

    /// <summary>パルスの <paramref name="frameIndex"/> 番目のサンプル値 (16 ビットのスケール)。</summary>
    public static float PulseSampleAt(in Stage stage, int frameIndex, int sampleRate)
    {
        // A non-positive rate yields silence.
        if (sampleRate <= 0)
        {
            return 0f;
        }
        int frameCount = PulseFrameCount(stage, sampleRate);
        // The unsigned cast rejects negative indices and indices past the end in one check.
        if ((uint)frameIndex >= (uint)frameCount)
        {
            return 0f;
        }
        if (stage.Wave == PulseWave.Clicks)
        {
            // One click per millisecond. Width 0 means a single sample; otherwise microseconds
            // become frames, so at 48 kHz 40 µs gives 2 frames and 80 µs gives 4, never more than
            // the period.
            int period = Math.Max(1, sampleRate / 1000);
            int width = stage.ClickWidthUs <= 0
                ? 1
                : Math.Clamp((int)Math.Round(sampleRate * stage.ClickWidthUs / 1e6), 1, period);
            // Clicks are one-sided: full amplitude inside the width, 0 elsewhere.
            if (frameIndex % period >= width)
            {
                return 0f;
            }
            return stage.Amplitude;
        }
        // Cosine starts at its peak, so frame 0 is already at full amplitude.
        double value = Math.Cos(2.0 * Math.PI * ToneHz * frameIndex / sampleRate);
        // At 48 kHz the fade spans 240 frames, and the final frame is scaled by 1/240.
        int fadeFrames = Math.Max(1, sampleRate * ToneFadeOutMs / 1000);
        int remaining = frameCount - frameIndex;
        if (remaining < fadeFrames)
        {
            value *= (double)remaining / fadeFrames;
        }
        return (float)(stage.Amplitude * value);
    }

    /// <summary>
    /// 有効な値の中央値から MAD を使って外れ値を除き、残りの中央値と幅で結果を決める。
    /// </summary>
    public static Summary Summarize(IReadOnlyList<double> latenciesMs, int attempted)
    {
        // Only finite, non-negative latencies count as detected. attempted comes from the caller
        // and is independent of the list length.
        var valid = new List<double>();
        if (latenciesMs is not null)
        {
            foreach (double ms in latenciesMs)
            {
                if (double.IsFinite(ms) && ms >= 0)
                {
                    valid.Add(ms);
                }
            }
        }
        int detected = valid.Count;
        if (detected == 0)
        {
            return new Summary(false, double.NaN, double.NaN, attempted, 0, 0, 0);
        }
        double median = Median(valid);
        var deviations = new List<double>(valid.Count);
        foreach (double ms in valid)
        {
            deviations.Add(Math.Abs(ms - median));
        }
        // For 10, 11, 12, 30 the median is 11.5 and the deviations' median is 1.0, giving a limit
        // of max(3, 4.4478) = 4.4478. The 30 is rejected, and 10, 11, 12 give median 11 and spread
        // 2.
        double mad = Median(deviations);
        // MAD を標準偏差へ換算 (×1.4826) した 3 倍。
        double limit = Math.Max(OutlierFloorMs, 4.4478 * mad);
        var accepted = new List<double>(valid.Count);
        foreach (double ms in valid)
        {
            if (Math.Abs(ms - median) <= limit)
            {
                accepted.Add(ms);
            }
        }
        int rejected = detected - accepted.Count;
        if (accepted.Count == 0)
        {
            return new Summary(false, double.NaN, double.NaN, attempted, detected, 0, rejected);
        }
        double acceptedMedian = Median(accepted);
        double min = double.MaxValue;
        double max = double.MinValue;
        foreach (double ms in accepted)
        {
            if (ms < min)
            {
                min = ms;
            }
            if (ms > max)
            {
                max = ms;
            }
        }
        double spread = max - min;
        // The required count shrinks when fewer pulses were attempted: attempted 2 needs 2, and
        // attempted 0 needs 1. The median must also be a recordable value.
        bool success = accepted.Count >= Math.Min(MinAcceptedPulses, Math.Max(1, attempted))
            && spread <= MaxAcceptableSpreadMs
            && MeasurementResult(acceptedMedian) >= 0;
        return new Summary(success, acceptedMedian, spread, attempted, detected, accepted.Count, rejected);
    }

    /// <summary>
    /// Any value other than the two sample methods maps to "clock".
    /// </summary>
    public static string MethodId(Method method) => method switch
    {
        Method.SampleExact => "exact",
        Method.SampleBlockEstimate => "block",
        _ => "clock",
    };

    /// <summary>失敗の理由。成功なら null。</summary>
    public static string? FailReason(Summary s, string? abortReason = null)
    {
        // Checks run in order and the first match wins; an abort reason overrides every derived
        // reason.
        if (s.Success)
        {
            return null;
        }
        if (abortReason is not null)
        {
            return abortReason;
        }
        if (s.Detected == 0)
        {
            return "no_detect";
        }
        if (s.Accepted < MinAcceptedPulses)
        {
            return "few";
        }
        if (s.SpreadMs > MaxAcceptableSpreadMs)
        {
            return "spread";
        }
        return "over_max";
    }

    /// <summary>
    /// Callers must pass a non-empty list; every caller here returns early on empty. An even count
    /// averages the two middle values.
    /// </summary>
    static double Median(List<double> values)
    {
        double[] sorted = values.ToArray();
        Array.Sort(sorted);
        int count = sorted.Length;
        if (count % 2 == 1)
        {
            return sorted[count / 2];
        }
        return (sorted[count / 2 - 1] + sorted[count / 2]) / 2.0;
    }

    /// <summary>計測結果の説明文 (1 行ずつ改行で区切る)。</summary>
    public static string Describe(Summary s, Method method, double blockUncertaintyMs, bool noiseTooLoud, int stageIndex = 0, int totalPulses = 0)
    {
        // Invariant culture keeps the decimal separator a dot.
        CultureInfo inv = CultureInfo.InvariantCulture;
        var lines = new List<string>();
        // Stage 0 or an out-of-range index counts as not escalated.
        bool escalated = stageIndex > 0 && stageIndex < Stages.Length;
        if (s.Detected == 0)
        {
            // The Math.Max means a default totalPulses of 0 falls back to Attempted.
            lines.Add(escalated
                ? $"音を {stageIndex + 1} 段階まで大きく・聞き取りやすくして {Math.Max(totalPulses, s.Attempted)} 回鳴らしましたが、" + "マイクが一度も音を拾えませんでした。"
                : $"{s.Attempted} 回鳴らしましたが、マイクが一度も音を拾えませんでした。");
        }
        else
        {
            string spread = s.SpreadMs.ToString("0.0", inv);
            // No suffix with one or fewer accepted values. The 2 ms and 6 ms limits are inclusive.
            string stability = s.Accepted <= 1
                ? ""
                : s.SpreadMs <= StableSpreadMs
                    ? "（安定しています）"
                    : s.SpreadMs <= UnstableSpreadMs
                        ? "（やや揺れています）"
                        : "（ばらつきが大きいので、再計測をおすすめします）";
            lines.Add($"{s.Attempted} 回中 {s.Detected} 回検出、採用 {s.Accepted} 回。ばらつき {spread} ms{stability}");
            if (s.Rejected > 0)
            {
                lines.Add($"大きく外れた {s.Rejected} 回は除外しました。");
            }
            // Only the few-values and spread failures get a line here; a median outside the range
            // adds nothing.
            if (!s.Success && s.Accepted < MinAcceptedPulses)
            {
                lines.Add($"揃った値が {MinAcceptedPulses} 回に届かなかったため、結果にしていません。");
            }
            else if (!s.Success && s.SpreadMs > MaxAcceptableSpreadMs)
            {
                lines.Add("ばらつきが " + MaxAcceptableSpreadMs.ToString("0", inv) + " ms を超えたため、結果にしていません。");
            }
            if (escalated)
            {
                Stage stage = Stages[stageIndex];
                lines.Add("最初の計測音ではマイクが拾いきれなかったため、聞き取りやすい音に切り替えて測りました"
                    + $" (段階 {stageIndex + 1}/{Stages.Length}「{stage.Name}」)。");
                // Among Stages only the tone stages (2, 2 and 3 ms) reach 1.0, so click stages add
                // no precision line.
                if (stage.PrecisionMs >= 1.0)
                {
                    lines.Add("この段階は検出しやすさを優先しているため、±" + stage.PrecisionMs.ToString("0", inv) + " ms 程度の誤差を含みます。");
                }
            }
        }
        // The method line is added even when nothing was detected.
        switch (method)
        {
            case Method.SampleExact:
                lines.Add("入出力のサンプル位置で計測しました。");
                break;
            case Method.SampleBlockEstimate:
                lines.Add("サンプル位置で計測しました (ネイティブ経路のため、最大 ±" + blockUncertaintyMs.ToString("0.0", inv) + " ms の誤差を含みます)。");
                break;
            default:
                lines.Add("この経路ではサンプル位置が取れないため、従来どおり時刻で計測しました (バッファの長さぶんの誤差を含みます)。");
                break;
        }
        if (noiseTooLoud)
        {
            lines.Add("周囲の音が大きいため、検出の基準を上限に抑えました。静かな状態で測ると正確になります。");
        }
        // Lines are joined with "\n" and there is no trailing newline.
        return string.Join("\n", lines);
    }

    /// <summary>入力か出力が VR ヘッドセットへ音を送る仮想デバイスなら、その名前。違えば null。</summary>
    public static string? HeadsetStreamingDeviceName(string? captureName, string? renderName)
    {
        // The capture name is checked first, so it wins when both names match. The trimmed device
        // name is returned, not the marker.
        foreach (string? name in new[] { captureName, renderName })
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }
            foreach (string marker in HeadsetStreamingDeviceMarkers)
            {
                if (name.Contains(marker, StringComparison.OrdinalIgnoreCase))
                {
                    return name.Trim();
                }
            }
        }
        return null;
    }

    /// <summary>
    /// deviceName is inserted as given.
    /// </summary>
    public static string HeadsetStreamingNotice(string deviceName)
        => "「" + deviceName + "」は VR ヘッドセットへ音を送る仮想デバイスです。計測音がヘッドセットのマイクでエコー除去されて届かず、自動では測れないことがあります。";

    public static string HeadsetStreamingFailureAdvice(string deviceName)
        => "「" + deviceName + "」経由では、計測音がヘッドセットのマイクでエコー除去されるため自動で測れません。相手の声や BGM に合わせて歌いながら、マイク遅延の値を手で少しずつ調整してください (ルーム画面の自分の「マイク遅延」の数字を押すと、手で入力できます)。";
}
