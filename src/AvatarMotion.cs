/*
 * Turns an audio amplitude into motion for an avatar image. The amplitude is mapped from decibels
 * into 0..1 and smoothed into an envelope with separate attack and release times. Two thresholds
 * plus a hold time decide whether the speaker is talking. Each start of speech starts a single
 * half-sine hop, and the vertical offset adds that hop to a bob scaled by the envelope. Update
 * must be called repeatedly with the measured elapsed time, and every property shows the result of
 * the last call.
 */
using System;

namespace PribeZa;

/// <summary>アバター図の動かし方。</summary>
public struct AvatarMotionParams
{
    /// <summary>この dBFS 以下は無音。</summary>
    public float DbFloor;
    /// <summary>この dBFS で反応の上限に達する</summary>
    public float DbCeil;
    /// <summary>強くなり始めたとき、目標に近づくまでにかかる時間</summary>
    public float AttackMs;
    /// <summary>弱くなったとき、下がりきるまでにかかる時間</summary>
    public float ReleaseMs;
    /// <summary>喋り始めとみなすエンベロープの閾値</summary>
    public float OnThreshold;
    /// <summary>黙ったとみなすエンベロープの閾値</summary>
    public float OffThreshold;
    /// <summary>これだけ下がり続けて初めて黙ったとみなす。</summary>
    public float OffHoldMs;
    /// <summary>喋り始めた瞬間に跳ねる時間。揺れとは別に一度だけ上がる。</summary>
    public float HopMs;
    /// <summary>声の大きさに応じた上下量。画像の高さに対する割合。</summary>
    public float BobAmount;
    /// <summary>
    /// Peak height of the hop at the start of speech, as a fraction of image height, added on top
    /// of the bob.
    /// </summary>
    public float HopAmount;
    /// <summary>黙っている間の不透明度</summary>
    public float DimOpacity;
    /// <summary>
    /// Time for the opacity to travel the full range between 1 and DimOpacity. Zero or less
    /// switches at once.
    /// </summary>
    public float DimFadeMs;
    public static AvatarMotionParams Default => new()
    {
        DbFloor = -50f,
        DbCeil = -10f,
        AttackMs = 25f,
        ReleaseMs = 120f,
        OnThreshold = 0.15f,
        OffThreshold = 0.08f,
        OffHoldMs = 250f,
        HopMs = 240f,
        BobAmount = 0.12f,
        HopAmount = 0.10f,
        DimOpacity = 0.55f,
        DimFadeMs = 150f,
    };
}

/// <summary>
/// 声の大きさから、そのアバター図が上下して見える量を求める。
/// </summary>
public sealed class AvatarMotion
{
    public AvatarMotionParams P;

    /// <summary>
    /// Smoothed loudness in 0..1, driven toward Normalize(level) on each Update.
    /// </summary>
    float env;
    bool speaking;
    /// <summary>
    /// Time spent below OffThreshold while speaking. It is reset whenever the envelope rises again.
    /// </summary>
    float offHoldMs;
    float hopValue;
    /// <summary>
    /// Counts speech starts since construction or Reset.
    /// </summary>
    int hopCount;

    public AvatarMotion() : this(AvatarMotionParams.Default) { }
    public AvatarMotion(AvatarMotionParams p) { P = p; }

    // 跳ねは喋り始めたときだけ 1 回。-1 は動いていないことを表す。
    float hopElapsedMs = -1f;

    public float Envelope => env;
    public bool Speaking => speaking;
    public float HopValue => hopValue;
    public int HopCount => hopCount;

    /// <summary>図の上下する幅。図の高さに対する割合。</summary>
    public float OffsetFraction { get; private set; }
    public float Opacity => opacity;
    float opacity = 1f;

    /// <summary>状態を初期値に戻す。</summary>
    public void Reset()
    {
        env = 0f;
        speaking = false;
        offHoldMs = 0f;
        hopElapsedMs = -1f;
        hopValue = 0f;
        opacity = 1f;
        hopCount = 0;
        OffsetFraction = 0f;
    }

    /// <summary>振幅を dBFS に直し、DbFloor..DbCeil を 0..1 に写す。</summary>
    public float Normalize(float level)
    {
        // Zero, negative and NaN levels give 0, because the negated comparison is false for NaN.
        // With the defaults, level 0.1 is -20 dBFS, so t = (-20+50)/40 = 0.75. Level 1 is 0 dBFS,
        // so t = 1.25, clamped to 1.
        if (!(level > 0f)) return 0f;
        var db = 20f * MathF.Log10(level);
        var t = (db - P.DbFloor) / (P.DbCeil - P.DbFloor);
        return t < 0f ? 0f : t > 1f ? 1f : t;
    }

    /// <summary>
    /// 一回分の時間を進める。<paramref name="level"/> は音声の振幅。
    /// <paramref name="dtMs"/> は前回から実際に経過した時間で、描画間隔が一定とは限らないため
    /// 呼ぶ側が計って渡す。<paramref name="dimWhenSilent"/> なら黙っている間は DimOpacity まで薄くする。
    /// </summary>
    public void Update(float level, float dtMs, bool dimWhenSilent)
    {
        // An elapsed time that is zero or less, or NaN, becomes 0, which freezes the filter and
        // the timers for that call.
        if (!(dtMs > 0f)) dtMs = 0f;
        if (dtMs > 250f) dtMs = 250f; // 間が空いても一段の更新は短く保つ

        var target = Normalize(level);
        float tau = target > env ? P.AttackMs : P.ReleaseMs;
        // One-pole exponential smoothing. With 16 ms elapsed and a 25 ms attack, coeff = 1-e^-0.64
        // ≈ 0.47, so the envelope covers about half the gap in that step.
        float coeff = tau > 0f ? 1f - MathF.Exp(-dtMs / tau) : 1f;
        env += (target - env) * coeff;

        // Starting to speak needs the envelope above OnThreshold. Stopping needs it below
        // OffThreshold for OffHoldMs without a break; any step at or above OffThreshold restarts
        // the hold.
        if (!speaking)
        {
            if (env > P.OnThreshold)
            {
                speaking = true;
                offHoldMs = 0f;
                hopElapsedMs = 0f;
                hopCount++;
            }
        }
        else if (env < P.OffThreshold)
        {
            offHoldMs += dtMs;
            if (offHoldMs >= P.OffHoldMs) speaking = false;
        }
        else
        {
            offHoldMs = 0f;
        }

        // The hop follows sin(π·t/HopMs), rising from 0 to 1 at half of HopMs and back to 0. After
        // HopMs it is set to 0 and stays there until the next start. A start during a hop restarts
        // it from 0.
        if (hopElapsedMs >= 0f)
        {
            hopElapsedMs += dtMs;
            if (hopElapsedMs >= P.HopMs)
            {
                hopElapsedMs = -1f;
                hopValue = 0f;
            }
            else
            {
                hopValue = MathF.Sin(MathF.PI * hopElapsedMs / P.HopMs);
            }
        }

        // With the defaults, env 0.5 at the hop's peak gives 0.12·0.5 + 0.10·1 = 0.16 of the image
        // height.
        OffsetFraction = P.BobAmount * env + P.HopAmount * hopValue;

        float targetOpacity = dimWhenSilent && !speaking ? P.DimOpacity : 1f;
        if (P.DimFadeMs <= 0f)
        {
            opacity = targetOpacity;
            return;
        }
        // The step is scaled by the full fade range. With the defaults that is 0.45 per 150 ms, so
        // 16 ms moves the opacity by 0.048, and the result is clamped so it never passes the
        // target.
        float step = (1f - P.DimOpacity) * dtMs / P.DimFadeMs;
        if (opacity < targetOpacity) opacity = MathF.Min(targetOpacity, opacity + step);
        else if (opacity > targetOpacity) opacity = MathF.Max(targetOpacity, opacity - step);
    }
}
