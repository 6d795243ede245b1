/*
 * Settings and result containers for mic auto setup. MicAutoSetupValues holds every stage's
 * settings as public fields. ToStripParams clamps those fields into ChannelStripParams for
 * rendering, and CopyStage defines which fields belong to each stage, which both Merge and
 * StageEquals rely on. MicAutoSetupRecording keeps per-step audio buffers indexed by the step
 * enum. The remaining classes collect one run's per-stage changes, measurements and verification
 * into MicAutoSetupResult.
 */
using System;
using System.Collections.Generic;

namespace PribeZa;

// MicAutoSetupStyle, MicAutoSetupStep and MicAutoSetupStage are declared in Enums.cs.

/// <summary>
/// 自動セットアップで調整する各段の設定値。
/// </summary>
public sealed class MicAutoSetupValues
{
    /// <summary>マイクの入力音量（既定 1）。</summary>
    public float micVolume = 1f;
    /// <summary>ノイズ除去の強さ（0/1/2）。</summary>
    public int nsStrength = 1;
    public bool nsEnabled;

    /// <summary>
    /// EQ is the only stage enabled by default; noise suppression, gate, enhancer, de-esser, comp
    /// and limiter all start off.
    /// </summary>
    public bool eqEnabled = true;
    /// <summary>
    /// In ToStripParams, 0 or below turns the high-pass off and positive values are clamped to
    /// 20..400 Hz, so 10 becomes 20.
    /// </summary>
    public float hpfHz;
    public float lowGainDb;
    public float lowFreqHz = 150f;
    public float mid1GainDb;
    public float mid1FreqHz = 400f;
    public float mid1Q = 1f;
    public float mid2GainDb;
    public float mid2FreqHz = 3000f;
    public float mid2Q = 1f;
    public float highGainDb;
    public float highFreqHz = 6000f;

    public bool gateEnabled;
    public float gateThresholdDb = -45f;
    public float gateRangeDb = 40f;
    public float gateAttackMs = 2f;
    public float gateHoldMs = 60f;
    public float gateReleaseMs = 150f;
    public float gateHysteresisDb = 3f;

    public bool enhancerEnabled;
    public float enhancerFreqHz = 3000f;
    public float enhancerAmount = 0.25f;
    public float enhancerCharacter = 0.3f;

    public bool deEsserEnabled;
    public float deEsserFreqHz = 5000f;
    public float deEsserThresholdDb = -45f;
    public float deEsserRatio = 6f;
    public float deEsserAttackMs = 1f;
    public float deEsserReleaseMs = 60f;
    public float deEsserRangeDb = 12f;

    public bool compEnabled;
    public float compThresholdDb = -18f;
    public float compRatio = 3f;
    public float compAttackMs = 10f;
    public float compReleaseMs = 120f;
    public float compKneeDb = 6f;
    public float compMakeupDb;

    public bool limiterEnabled;
    public float limiterCeilingDb = -0.3f;
    public float limiterAttackMs = 1f;
    public float limiterReleaseMs = 80f;

    /// <summary>
    /// Noise-reduction depth in dB for each nsStrength, indexed 0 to 2.
    /// </summary>
    public static readonly float[] NsStrengthReductionDb = { 6f, 12f, 20f };

    /// <summary>
    /// Out-of-range strengths use the nearest entry: 5 gives 20 dB and -1 gives 6 dB.
    /// </summary>
    public static float NsReductionDb(int strength) =>
        NsStrengthReductionDb[Math.Clamp(strength, 0, NsStrengthReductionDb.Length - 1)];

    /// <summary>
    /// 適用順。
    /// </summary>
    public static readonly MicAutoSetupStage[] AllStages =
    {
        MicAutoSetupStage.MicVolume,
        MicAutoSetupStage.NoiseSuppressor,
        MicAutoSetupStage.Eq,
        MicAutoSetupStage.Gate,
        MicAutoSetupStage.Enhancer,
        MicAutoSetupStage.DeEsser,
        MicAutoSetupStage.Comp,
        MicAutoSetupStage.Limiter,
    };

    /// <summary>
    /// Every instance field is a value type, so the shallow MemberwiseClone already yields an
    /// independent copy.
    /// </summary>
    public MicAutoSetupValues Clone() => (MicAutoSetupValues)MemberwiseClone();

    /// <summary>チャンネルストリップ用パラメータへ変換する（段ごとに有効にするかを選べる）。</summary>
    public ChannelStripParams ToStripParams(bool gate = true, bool comp = true,
        bool limiter = true, bool deEsser = true, bool enhancer = true)
    {
        // EQ gains are limited to ±12 dB, so 15 becomes 12.
        static float ClampGain(float db) => Math.Clamp(db, -12f, 12f);
        // When eqEnabled is false, the high-pass and all four gains become 0, but the frequencies
        // and Q values are still clamped and passed on.
        bool eq = eqEnabled;
        // Each stage's switch is the AND of its argument and its stored flag, so a caller can
        // force stages off for a test render without touching the settings. Every numeric value is
        // clamped to a fixed range; compRatio 50, for example, becomes 20.
        return new ChannelStripParams
        {
            Enabled = true,
            Pan = 0f,
            HpfHz = !eq || hpfHz <= 0f ? 0f : Math.Clamp(hpfHz, 20f, 400f),
            LowGainDb = eq ? ClampGain(lowGainDb) : 0f,
            LowFreqHz = Math.Clamp(lowFreqHz, 40f, 600f),
            Mid1GainDb = eq ? ClampGain(mid1GainDb) : 0f,
            Mid1FreqHz = Math.Clamp(mid1FreqHz, 100f, 4000f),
            Mid1Q = Math.Clamp(mid1Q, 0.3f, 8f),
            Mid2GainDb = eq ? ClampGain(mid2GainDb) : 0f,
            Mid2FreqHz = Math.Clamp(mid2FreqHz, 500f, 12000f),
            Mid2Q = Math.Clamp(mid2Q, 0.3f, 8f),
            HighGainDb = eq ? ClampGain(highGainDb) : 0f,
            HighFreqHz = Math.Clamp(highFreqHz, 1500f, 16000f),
            GateEnabled = gate && gateEnabled,
            GateThresholdDb = Math.Clamp(gateThresholdDb, -80f, 0f),
            GateRangeDb = Math.Clamp(gateRangeDb, 0f, 80f),
            GateAttackMs = Math.Clamp(gateAttackMs, 0.1f, 50f),
            GateHoldMs = Math.Clamp(gateHoldMs, 0f, 500f),
            GateReleaseMs = Math.Clamp(gateReleaseMs, 5f, 1000f),
            GateHysteresisDb = Math.Clamp(gateHysteresisDb, 0f, 12f),
            DeEsserEnabled = deEsser && deEsserEnabled,
            DeEsserFreqHz = Math.Clamp(deEsserFreqHz, 2000f, 12000f),
            DeEsserThresholdDb = Math.Clamp(deEsserThresholdDb, -60f, 0f),
            DeEsserRatio = Math.Clamp(deEsserRatio, 1f, 20f),
            DeEsserAttackMs = Math.Clamp(deEsserAttackMs, 0.1f, 50f),
            DeEsserReleaseMs = Math.Clamp(deEsserReleaseMs, 5f, 500f),
            DeEsserRangeDb = Math.Clamp(deEsserRangeDb, 0f, 30f),
            LimiterEnabled = limiter && limiterEnabled,
            LimiterCeilingDb = Math.Clamp(limiterCeilingDb, -12f, 0f),
            LimiterAttackMs = Math.Clamp(limiterAttackMs, 0.05f, 20f),
            LimiterReleaseMs = Math.Clamp(limiterReleaseMs, 5f, 1000f),
            CompEnabled = comp && compEnabled,
            CompThresholdDb = Math.Clamp(compThresholdDb, -60f, 0f),
            CompRatio = Math.Clamp(compRatio, 1f, 20f),
            CompAttackMs = Math.Clamp(compAttackMs, 0.1f, 200f),
            CompReleaseMs = Math.Clamp(compReleaseMs, 5f, 2000f),
            CompKneeDb = Math.Clamp(compKneeDb, 0f, 24f),
            CompMakeupDb = Math.Clamp(compMakeupDb, -12f, 24f),
            EnhancerEnabled = enhancer && enhancerEnabled,
            EnhancerFreqHz = Math.Clamp(enhancerFreqHz, 1000f, 8000f),
            EnhancerAmount = Math.Clamp(enhancerAmount, 0f, 1f),
            EnhancerCharacter = Math.Clamp(enhancerCharacter, 0f, 1f),
            // マイク音声への意図しない遅延はつけない
            DelayEnabled = false,
        };
    }

    /// <summary>チェックを外した段を「変更前」、選んでチェックした段を「変更後」で合成する。</summary>
    public static MicAutoSetupValues Merge(MicAutoSetupValues before, MicAutoSetupValues after,
        ICollection<MicAutoSetupStage> adopted)
    {
        // Starts from a copy of before, so neither input is modified. An empty adopted set returns
        // a plain copy of before, and a duplicated stage is simply copied twice.
        var merged = before.Clone();
        foreach (var stage in adopted)
        {
            CopyStage(after, merged, stage);
        }
        return merged;
    }

    public static void CopyStage(MicAutoSetupValues from, MicAutoSetupValues to, MicAutoSetupStage stage)
    {
        // Each case lists exactly the fields of one stage. A field added to MicAutoSetupValues
        // must also be added here, or Merge will not carry it and StageEquals will not compare it.
        // A stage value without a case copies nothing.
        switch (stage)
        {
            case MicAutoSetupStage.MicVolume:
                to.micVolume = from.micVolume;
                break;
            case MicAutoSetupStage.NoiseSuppressor:
                to.nsEnabled = from.nsEnabled;
                to.nsStrength = from.nsStrength;
                break;
            case MicAutoSetupStage.Eq:
                to.eqEnabled = from.eqEnabled;
                to.hpfHz = from.hpfHz;
                to.lowGainDb = from.lowGainDb;
                to.lowFreqHz = from.lowFreqHz;
                to.mid1GainDb = from.mid1GainDb;
                to.mid1FreqHz = from.mid1FreqHz;
                to.mid1Q = from.mid1Q;
                to.mid2GainDb = from.mid2GainDb;
                to.mid2FreqHz = from.mid2FreqHz;
                to.mid2Q = from.mid2Q;
                to.highGainDb = from.highGainDb;
                to.highFreqHz = from.highFreqHz;
                break;
            case MicAutoSetupStage.Gate:
                to.gateEnabled = from.gateEnabled;
                to.gateThresholdDb = from.gateThresholdDb;
                to.gateRangeDb = from.gateRangeDb;
                to.gateAttackMs = from.gateAttackMs;
                to.gateHoldMs = from.gateHoldMs;
                to.gateReleaseMs = from.gateReleaseMs;
                to.gateHysteresisDb = from.gateHysteresisDb;
                break;
            case MicAutoSetupStage.Enhancer:
                to.enhancerEnabled = from.enhancerEnabled;
                to.enhancerFreqHz = from.enhancerFreqHz;
                to.enhancerAmount = from.enhancerAmount;
                to.enhancerCharacter = from.enhancerCharacter;
                break;
            case MicAutoSetupStage.DeEsser:
                to.deEsserEnabled = from.deEsserEnabled;
                to.deEsserFreqHz = from.deEsserFreqHz;
                to.deEsserThresholdDb = from.deEsserThresholdDb;
                to.deEsserRatio = from.deEsserRatio;
                to.deEsserAttackMs = from.deEsserAttackMs;
                to.deEsserReleaseMs = from.deEsserReleaseMs;
                to.deEsserRangeDb = from.deEsserRangeDb;
                break;
            case MicAutoSetupStage.Comp:
                to.compEnabled = from.compEnabled;
                to.compThresholdDb = from.compThresholdDb;
                to.compRatio = from.compRatio;
                to.compAttackMs = from.compAttackMs;
                to.compReleaseMs = from.compReleaseMs;
                to.compKneeDb = from.compKneeDb;
                to.compMakeupDb = from.compMakeupDb;
                break;
            case MicAutoSetupStage.Limiter:
                to.limiterEnabled = from.limiterEnabled;
                to.limiterCeilingDb = from.limiterCeilingDb;
                to.limiterAttackMs = from.limiterAttackMs;
                to.limiterReleaseMs = from.limiterReleaseMs;
                break;
        }
    }

    /// <summary>
    /// 2 つの設定値で、指定した段のフィールド（有効・無効フラグと数値）が全部等しいか。
    /// float は 0.01 以内の差を等しいとみなす。
    /// </summary>
    public static bool StageEquals(MicAutoSetupValues a, MicAutoSetupValues b, MicAutoSetupStage stage)
    {
        // Copying only the stage's fields into two default instances leaves every other field
        // equal, so the loop over all fields below effectively compares just that stage.
        var ca = new MicAutoSetupValues();
        var cb = new MicAutoSetupValues();
        CopyStage(a, ca, stage);
        CopyStage(b, cb, stage);
        // GetFields() returns the public fields, static ones included; a static field reads the
        // same value from both objects, so it always matches.
        foreach (var field in typeof(MicAutoSetupValues).GetFields())
        {
            var va = field.GetValue(ca);
            var vb = field.GetValue(cb);
            if (va is float fa && vb is float fb)
            {
                // Floats within 0.01 are equal, so a ratio of 3.004 matches 3.0 but 3.02 does not.
                // Ints and bools go through Equals and must match exactly.
                if (Math.Abs(fa - fb) > 0.01f) return false;
            }
            else if (!Equals(va, vb)) return false;
        }
        return true;
    }

    /// <summary>段の表示名。</summary>
    public static string StageLabel(MicAutoSetupStage stage) => stage switch
    {
        MicAutoSetupStage.MicVolume => "マイク音量",
        MicAutoSetupStage.NoiseSuppressor => "ノイズ除去",
        MicAutoSetupStage.Eq => "EQ",
        MicAutoSetupStage.Gate => "ゲート",
        MicAutoSetupStage.Enhancer => "エンハンサー",
        MicAutoSetupStage.DeEsser => "ディエッサー",
        MicAutoSetupStage.Comp => "コンプ",
        MicAutoSetupStage.Limiter => "リミッター",
        _ => stage.ToString(),
    };

    /// <summary>スタイルの表示名「自然 / くっきり / 配信向け」。</summary>
    public static string StyleLabel(MicAutoSetupStyle style) => style switch
    {
        MicAutoSetupStyle.Clear => "くっきり",
        MicAutoSetupStyle.Broadcast => "配信向け",
        _ => "自然",
    };
}

/// <summary>
/// 計測ステップごとの dry / tap の録音バッファ。
/// </summary>
public sealed class MicAutoSetupRecording
{
    /// <summary>
    /// The defaults, 48000 Hz and 480-frame blocks, make a block 10 ms long.
    /// </summary>
    public int SampleRate = 48000;
    /// <summary>記録時点の入力経路チャンネル数。2=ステレオ経路。</summary>
    public int Channels = 1;
    public int BlockFrames = 480;
    /// <summary>
    /// One slot per MicAutoSetupStep, so (int)step must be 0 to 3; DryFrames and TapFrames share
    /// the same indexing.
    /// </summary>
    public readonly float[][] Dry = new float[4][];
    public readonly float[][] Tap = new float[4][];
    public readonly int[] DryFrames = new int[4];
    public readonly int[] TapFrames = new int[4];
    /// <summary>tap 側録音時のノイズ除去の状態。</summary>
    public bool TapNsKnown;
    public bool TapNsEnabled;
    public int TapNsStrength = 1;

    /// <summary>
    /// Stores the arrays by reference, replacing any earlier recording for that step. The frame
    /// counts are kept separately from the array lengths.
    /// </summary>
    public void Set(MicAutoSetupStep step, float[] dry, int dryFrames, float[] tap, int tapFrames)
    {
        Dry[(int)step] = dry;
        DryFrames[(int)step] = dryFrames;
        Tap[(int)step] = tap;
        TapFrames[(int)step] = tapFrames;
    }

    /// <summary>
    /// A step counts as recorded only when both buffers exist and both frame counts are positive.
    /// </summary>
    public bool Has(MicAutoSetupStep step) =>
        Dry[(int)step] != null && Tap[(int)step] != null &&
        DryFrames[(int)step] > 0 && TapFrames[(int)step] > 0;
}

/// <summary>段ごとの変更内容。</summary>
public sealed class MicAutoSetupChange
{
    /// <summary>
    /// Init-only properties fix a change record once it is built.
    /// </summary>
    public MicAutoSetupStage Stage { get; init; }
    public bool Changed { get; init; }
    public string BeforeText { get; init; } = "";
    public string AfterText { get; init; } = "";
    /// <summary>
    /// 変更の理由。
    /// </summary>
    public string Reason { get; init; } = "";
}

/// <summary>計測で得た値。</summary>
public sealed class MicAutoSetupMetrics
{
    /// <summary>
    /// Doubles start as NaN, so an unmeasured value stays distinguishable from a measured 0; counts
    /// and durations start at 0.
    /// </summary>
    public double NoiseFloorDryDb { get; set; } = double.NaN;
    public double NoiseFloorTapDb { get; set; } = double.NaN;
    public double NoisePeakTapDb { get; set; } = double.NaN;
    public double LowRumbleDb { get; set; } = double.NaN;
    public double VoiceLowBandDb { get; set; } = double.NaN;
    public double L10 { get; set; } = double.NaN;
    public double L50 { get; set; } = double.NaN;
    public double L95 { get; set; } = double.NaN;
    public double DynamicRangeDb { get; set; } = double.NaN;
    public double F0LowHz { get; set; } = double.NaN;
    public double SibilanceDb { get; set; } = double.NaN;
    public double SibilanceHz { get; set; } = double.NaN;
    public int SibilantFrames { get; set; }
    public double SpeechVoicedSec { get; set; }
    public double SingVoicedSec { get; set; }
    public int KeyClickRuns { get; set; }
    /// <summary>ノイズ除去による声の減衰量。</summary>
    public double NsVoiceLossDb { get; set; } = double.NaN;
    public double OutputNoiseWithoutNsDb { get; set; } = double.NaN;
    public double SpectrumErrorBeforeDb { get; set; } = double.NaN;
    public double SpectrumErrorAfterDb { get; set; } = double.NaN;
}

/// <summary>確定前の検証結果。</summary>
public sealed class MicAutoSetupVerify
{
    /// <summary>
    /// Levels start as NaN until set. Failed cannot be replaced, but entries can be added to its
    /// list.
    /// </summary>
    public double OutputL50Db { get; set; } = double.NaN;
    public double TargetL50Db { get; set; } = double.NaN;
    public double OutputNoiseDb { get; set; } = double.NaN;
    public double GateChopRatio { get; set; }
    public double CompAvgGrDb { get; set; }
    public double CompMaxGrDb { get; set; }
    public double LimiterActiveRatio { get; set; }
    public List<string> Failed { get; } = new();
    public int Iterations { get; set; }
}

/// <summary>自動セットアップ 1 回の結果。</summary>
public sealed class MicAutoSetupResult
{
    /// <summary>
    /// Style and Before are fixed at creation, while After can be replaced. Metrics, Verify,
    /// Changes and Warnings are created empty with the result and are filled in place.
    /// </summary>
    public MicAutoSetupStyle Style { get; init; }
    public MicAutoSetupValues Before { get; init; } = new();
    public MicAutoSetupValues After { get; set; } = new();
    public MicAutoSetupMetrics Metrics { get; } = new();
    public MicAutoSetupVerify Verify { get; } = new();
    public List<MicAutoSetupChange> Changes { get; } = new();
    public List<string> Warnings { get; } = new();
    public bool Aborted { get; set; }
    public string AbortReason { get; set; } = "";
    public bool NsLossUnchecked { get; set; }
}
