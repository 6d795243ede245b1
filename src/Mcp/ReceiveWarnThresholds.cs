/*
 * Decides when loss and late-audio rates warrant a warning, and proposes looser limits. Each
 * warning has a per-second limit and a percent limit. Passing either one warns, and a limit of 0
 * or less turns that side off. Relax lifts limits to 1.5 times the observed values, rounded up by
 * RoundUp, and Describe renders a pair of limits as text.
 */
using System.Globalization;

namespace PribeZa.Mcp;

/// <summary>
/// 「受信警告のしきい値」の判定。
/// </summary>
public static class ReceiveWarnThresholds
{
    /// <summary>
    /// Percent limits are on a 0–100 scale, while Exceeds and Relax take observed fractions on 0–1
    /// and multiply by 100.
    /// </summary>
    public const double DefaultLossPerSec = 1.0;
    public const double DefaultLossPercent = 0.5;
    public const double DefaultLatePerSec = 2.0;
    public const double DefaultLatePercent = 2.0;

    /// <summary>しきい値をゆるめるときに観測値へ掛ける余裕 (1.5 倍)。</summary>
    public const double RelaxMargin = 1.5;

    /// <summary>回数か割合のどちらかがしきい値を超えたら true。しきい値が 0 の側では警告しない。</summary>
    public static bool Exceeds(double perSec, double fraction, double perSecLimit, double percentLimit)
        => (perSecLimit > 0 && perSec > perSecLimit)
           || (percentLimit > 0 && fraction * 100.0 > percentLimit);

    /// <summary>受信バッファの自動調整中は、目標値が設定値より大きければ目標値を使う。<paramref name="configured"/> が 0 なら回数では警告しない。</summary>
    public static double EffectiveLatePerSec(double configured, bool autoTune, double autoTuneTargetPerSec)
        => !(configured > 0) || !autoTune || !(autoTuneTargetPerSec > configured)
            ? configured
            : autoTuneTargetPerSec;

    /// <summary>
    /// しきい値を人が読む文にする。どちらも 0 なら「警告しない」。
    /// </summary>
    public static string Describe(double perSecLimit, double percentLimit)
    {
        // Num drops trailing zeros below 10 and rounds to a whole number from 10 up. For example,
        // (1, 0.5) gives "1 秒に 1 回か 0.5%".
        var parts = new List<string>(2);
        if (perSecLimit > 0) parts.Add("1 秒に " + Num(perSecLimit) + " 回");
        if (percentLimit > 0) parts.Add(Num(percentLimit) + "%");
        return parts.Count == 0 ? "警告しない" : string.Join("か ", parts);
    }

    /// <summary>観測値に余裕を掛けた値まで、しきい値をゆるめる案。0 のしきい値はそのまま。</summary>
    public static (double perSec, double percent) Relax(double perSecLimit, double percentLimit, double observedPerSec, double observedFraction)
    {
        // Limits never drop. For example, a limit of 1 with 2.3 observed gives 2.3 × 1.5 = 3.45,
        // which rounds up to 3.5. A fraction of 0.004 gives 0.6. Rounding to 6 digits inside
        // RoundUp keeps float noise like 6.0000000001 from stepping up a further tenth.
        double perSec = perSecLimit > 0 ? Math.Max(perSecLimit, RoundUp(observedPerSec * RelaxMargin)) : perSecLimit;
        double percent = percentLimit > 0 ? Math.Max(percentLimit, RoundUp(observedFraction * 100 * RelaxMargin)) : percentLimit;
        return (perSec, percent);
    }

    /// <summary>値を切り上げて丸める。0 以下や無限大は 0。</summary>
    public static double RoundUp(double v) => !(v > 0) || double.IsInfinity(v)
        ? 0
        : v >= 10
            ? Math.Ceiling(Math.Round(v, 6)) // 10 以上は整数へ切り上げ
            : Math.Ceiling(Math.Round(v * 10, 6)) / 10; // 小さい値は小数 1 桁へ切り上げ

    private static string Num(double v)
        => v.ToString(v < 10 ? "0.##" : "0", CultureInfo.InvariantCulture);
}

/// <summary>
/// A mutable holder for one observed rate with its kind and member. The string properties start
/// empty instead of null.
/// </summary>
public sealed class ReceiveWarnObservation
{
    public double PerSec { get; set; }
    public double Fraction { get; set; }
    public string Kind { get; set; } = "";
    public string Member { get; set; } = "";
}
