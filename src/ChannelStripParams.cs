/*
 * Holds one channel strip's settings: pan, high-pass filter, four-band EQ, noise gate, compressor,
 * de-esser, peak limiter, enhancer and delay. Each section has an enable switch and default
 * values. IsNeutral reports whether the strip is off, or has pan, filter and EQ gains at zero and
 * every section switched off. Neutral is a shared instance with the strip disabled.
 */
namespace PribeZa;

/// <summary>
/// チャンネルストリップ（EQ・ダイナミクス・エフェクト）のパラメータ。
/// </summary>
public sealed class ChannelStripParams
{
    /// <summary>
    /// Every property is init-only and can be set only in an object initializer, so an instance
    /// cannot change once built.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public float Pan { get; init; }                  // -1..1

    /// <summary>
    /// Any value of 0 or below turns the filter off, and IsNeutral tests HpfHz &lt;= 0 in the same
    /// way.
    /// </summary>
    public float HpfHz { get; init; }                // 0 で無効
    public float LowGainDb { get; init; }
    /// <summary>
    /// The EQ frequencies and Q values have defaults but are not part of the IsNeutral check, which
    /// looks only at the gains.
    /// </summary>
    public float LowFreqHz { get; init; } = 150f;
    public float Mid1GainDb { get; init; }
    public float Mid1FreqHz { get; init; } = 400f;
    public float Mid1Q { get; init; } = 1f;
    public float Mid2GainDb { get; init; }
    public float Mid2FreqHz { get; init; } = 3000f;
    public float Mid2Q { get; init; } = 1f;
    public float HighGainDb { get; init; }
    public float HighFreqHz { get; init; } = 6000f;

    // ノイズゲート
    public bool GateEnabled { get; init; }
    public float GateThresholdDb { get; init; } = -45f;
    public float GateRangeDb { get; init; } = 40f;
    public float GateAttackMs { get; init; } = 2f;
    public float GateHoldMs { get; init; } = 60f;
    public float GateReleaseMs { get; init; } = 150f;
    public float GateHysteresisDb { get; init; } = 3f;

    // コンプ
    public bool CompEnabled { get; init; }
    public float CompThresholdDb { get; init; } = -18f;
    public float CompRatio { get; init; } = 3f;
    public float CompAttackMs { get; init; } = 10f;
    public float CompReleaseMs { get; init; } = 120f;
    public float CompKneeDb { get; init; } = 6f;
    public float CompMakeupDb { get; init; }

    // ディエッサー
    public bool DeEsserEnabled { get; init; }
    public float DeEsserFreqHz { get; init; } = 5000f;
    public float DeEsserThresholdDb { get; init; } = -45f;
    public float DeEsserRatio { get; init; } = 6f;
    public float DeEsserAttackMs { get; init; } = 1f;
    public float DeEsserReleaseMs { get; init; } = 60f;
    public float DeEsserRangeDb { get; init; } = 12f;
    public bool DeEsserListen { get; init; }

    // ピークリミッター
    public bool LimiterEnabled { get; init; }
    public float LimiterCeilingDb { get; init; } = -0.3f;
    public float LimiterAttackMs { get; init; } = 1f;
    public float LimiterReleaseMs { get; init; } = 80f;

    // エンハンサー
    public bool EnhancerEnabled { get; init; }
    public float EnhancerFreqHz { get; init; } = 3000f;
    public float EnhancerAmount { get; init; } = 0.25f;
    public float EnhancerCharacter { get; init; } = 0.3f;
    public bool EnhancerListen { get; init; }

    // ディレイ
    public bool DelayEnabled { get; init; }
    public float DelayTimeMs { get; init; } = 250f;
    public float DelayFeedback { get; init; } = 0.3f;
    public float DelayMix { get; init; } = 0.25f;
    public float DelayLowCutHz { get; init; } = 150f;
    public float DelayHighCutHz { get; init; } = 6000f;
    public bool DelayPingPong { get; init; }

    public bool IsNeutral
    {
        get
        {
            // A disabled strip counts as neutral whatever its other values are.
            if (!Enabled) return true;
            // Uses exact float equality, so a gain of 0.01 dB is enough to make the strip
            // non-neutral. The listen switches, makeup gain and delay timing are not checked.
            return Pan == 0f && HpfHz <= 0f
                && LowGainDb == 0f && Mid1GainDb == 0f && Mid2GainDb == 0f && HighGainDb == 0f
                && !CompEnabled && !GateEnabled && !LimiterEnabled
                && !DeEsserEnabled && !EnhancerEnabled && !DelayEnabled;
        }
    }

    /// <summary>
    /// 無効化された（何も処理しない）設定。
    /// </summary>
    public static readonly ChannelStripParams Neutral = new()
    {
        Enabled = false,
    };
}
