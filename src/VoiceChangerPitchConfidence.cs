/*
 * Turns one pitch slot into a confidence score, then a judgement, a label and a reason, with no
 * state kept. Evaluate returns -2 or -1 as markers when the slot has no state or no pitch, and
 * otherwise a value in [0,1]. Judge maps that number for Label, and Reason puts the same slot and
 * previous pitch into words.
 */
using System;

namespace PribeZa;

/// <summary>
/// ピッチ表示の「確かさ」判定。Confidence が負なら「無し」または「取得できない」、0.4–0.7 は
/// 「やや怪しい」、0.7 以上は「確か」。
/// 純粋（UI に依らない）。
/// </summary>
internal static class VoiceChangerPitchConfidence
{
    /// <summary>
    /// Judge treats both as inclusive lower bounds: 0.7 and up is Good, 0.4 up to 0.7 is Doubtful,
    /// and 0 up to 0.4 is Bad.
    /// </summary>
    public const float GoodAbove = 0.7f;
    public const float BadBelow = 0.4f;

    /// <summary>前のスロットからのジャンプの幅（セミトーン）。これを超えると確かさを下げる。</summary>
    public const float JumpSemitones = 6f;

    /// <summary>
    /// These are values of the slot's Origin; any other value takes the default arm in Evaluate and
    /// scores 0 on the period axis.
    /// </summary>
    private const int OriginDetected = 1;
    private const int OriginEstimated = 2;
    private const int OriginBorrowed = 3;

    private const int FlagStale = 2;
    private const int FlagNotUsable = 4;
    private const int FlagMarkStrong = 16;
    private const int FlagVocalMark = 32;

    /// <summary>
    /// confidence．PitchState が無い世代は pitch の有無だけで -2（有）か -1（無）にする。
    /// HasState の世代では周期の強さとしるしの 2 軸で決める。
    /// </summary>
    public static float Evaluate(in VoiceChangerPitchSlot s, float prevPitchHz)
    {
        if (!s.HasState)
            return s.HasPitch ? -2f : -1f;     // 古い世代（-1=無／-2=有）
        if (!s.HasPitch)
            return -1f;                        // 無しは無しの段（-1）

        // 軸 1: 周期の強さ（Cmndf の深さ）
        float depth = float.IsFinite(s.CmndfDepth) ? s.CmndfDepth : 1f;
        // Example: depth 0.2 gives a detected pitch t = 0.5, so 1 − 0.5 = 0.5, and an estimated
        // one t = 0.25, so 0.5 · (1 − 0.156) ≈ 0.42.
        float cmndf = s.Origin switch
        {
            OriginDetected => 1f - SmoothStep(0.05f, 0.35f, depth),
            OriginEstimated => 0.5f * (1f - SmoothStep(0.10f, 0.50f, depth)),
            _ => 0f,
        };

        // 軸 2: しるし（MarkScore）
        float mark = s.Has(FlagVocalMark)
            ? 0.85f * SmoothStep(0.30f, 0.85f, float.IsFinite(s.MarkScore) ? s.MarkScore : 0f)
            : 0f;

        float c = MathF.Max(cmndf, mark);

        // 今の音の推定でないものはぼんやり止まり（しるしが強ければ 0.6 まで）
        if ((s.Flags & FlagStale) != 0)
            c = MathF.Min(c, s.Has(FlagMarkStrong) ? 0.6f : 0.15f);
        // ピッチを使えない音
        if (s.Has(FlagNotUsable))
            c = MathF.Min(c, 0.15f);

        // 大きなジャンプは外れの徴
        if (prevPitchHz > 0f && MathF.Abs(12f * MathF.Log2(s.PitchHz / prevPitchHz)) > JumpSemitones)
            c = MathF.Min(c, 0.2f);

        return Math.Clamp(c, 0f, 1f);
    }

    public static VoiceChangerPitchJudgement Judge(float confidence)
    {
        // -2 from Evaluate falls in Unknown and -1 in NoPitch; NoPitch has no arm in Label and
        // shows the dash.
        if (confidence <= -1.5f) return VoiceChangerPitchJudgement.Unknown;
        if (confidence < 0f) return VoiceChangerPitchJudgement.NoPitch;
        if (confidence >= GoodAbove) return VoiceChangerPitchJudgement.Good;
        if (confidence >= BadBelow) return VoiceChangerPitchJudgement.Doubtful;
        return VoiceChangerPitchJudgement.Bad;
    }

    /// <summary>判定の語。</summary>
    public static string Label(VoiceChangerPitchJudgement j) => j switch
    {
        VoiceChangerPitchJudgement.Good => "確か",
        VoiceChangerPitchJudgement.Doubtful => "やや怪しい",
        VoiceChangerPitchJudgement.Bad => "怪しい",
        VoiceChangerPitchJudgement.Unknown => "取得できません",
        _ => "—",
    };

    /// <summary>
    /// 判断の理由を言葉で返す。Confidence は数値で出さない。
    /// </summary>
    public static string Reason(in VoiceChangerPitchSlot s, float prevPitchHz)
    {
        // Checks run in order, so only the first matching cause is reported.
        if (!s.HasState || !s.HasPitch) return "";                          // 旧世代には理由を付けない
        if (s.Has(FlagNotUsable)) return "ピッチを使えない";
        if ((s.Flags & FlagStale) != 0) return "今の音の推定でない";
        // Example: 200 Hz then 300 Hz is 12·log2(1.5) ≈ 7.0 semitones, which is over 6; this is
        // the same test that caps Evaluate at 0.2.
        if (prevPitchHz > 0f && MathF.Abs(12f * MathF.Log2(s.PitchHz / prevPitchHz)) > JumpSemitones) return "音程が跳んだ";
        if (s.Origin == OriginBorrowed && !s.Has(FlagVocalMark)) return "推定の使い回し";
        if (s.Origin == OriginBorrowed && s.MarkScore < 0.6f) return "使い回しで周期も弱い";
        if (s.Origin != OriginBorrowed && s.CmndfDepth > 0.35f && s.MarkScore < 0.6f) return "周期が弱い";
        return "";
    }

    /// <summary>平滑ステップ（3x²−2x³ in [0,1]）。</summary>
    private static float SmoothStep(float a, float b, float x)
    {
        // Example: a = 0.05, b = 0.35, x = 0.2 gives t = 0.5 and a result of 0.5; x below a gives
        // 0, and x above b gives 1.
        float t = Math.Clamp((x - a) / (b - a), 0f, 1f);
        return t * t * (3f - 2f * t);
    }
}
