/*
 * Timing and angles for a roulette wheel split into equal cells. TotalTurn picks how far to spin
 * so the final angle lands in the result cell, and TurnAt maps elapsed milliseconds to the angle
 * turned so far over an accelerate, cruise and slow-down curve. IndexAt reads the cell an angle
 * points at, and the crossing helpers compare TurnAt positions to count or time the cell borders
 * passed.
 */
using System;

namespace PribeZa;

/// <summary>
/// 回るあたりルーレットの動きを決める数字。
/// </summary>
internal static class WorldRouletteMotion
{
    public const long AccelMs = 400;
    public const long CruiseMs = 2600;
    public const long DecelMs = 8000;
    public const long TotalMs = AccelMs + CruiseMs + DecelMs;
    public const long TickWindowMs = 4000;
    public const long ResultPopMs = 400;
    public const int BaseTurns = 10;
    public const int MaxExtraTurns = 3;
    public const double MinOffset = 0.2;
    public const double MaxOffset = 0.8;
    public const long StartCueGraceMs = 600;
    public const long FanfareGraceMs = 1000;
    public const long MaxCueGapMs = 500;
    public const long MinTickGapMs = 50;
    /// <summary>
    /// Distance in units of cruise speed: 0.2 while accelerating, 2.6 while cruising and 4 over an
    /// 8 s linear slowdown, so total turn divided by this is the cruise speed.
    /// </summary>
    private const double DistanceSeconds = 6.800000000000001;

    public static double CellDegrees(int cells) => 360.0 / Math.Max(1, cells);

    /// <summary>
    /// 角度を 0 以上 360 未満に寄せる。
    /// </summary>
    public static double Normalize(double degrees)
    {
        var value = degrees % 360;
        return value < 0 ? value + 360 : value;
    }

    /// <summary>
    /// 止まるまでの総回転量。回転数を足しても結果と止まる場所は変えない。
    /// </summary>
    public static double TotalTurn(int cells, int result, double offset,
                                   double from, int extraTurns = 0)
    {
        // Example: 12 cells, result 3, offset 0.5, from 0 gives target −105°, normalized to 255,
        // so with no extra turns the total is 3600 + 255 = 3855; IndexAt then takes
        // Normalize(−3855) = 105, which is cell 3.
        var target = -(result + offset) * CellDegrees(cells);
        return 360.0 * (BaseTurns + Math.Clamp(extraTurns, 0, MaxExtraTurns))
               + Normalize(target - from);
    }

    /// <summary>
    /// 経過時間から回転角を返す。加速 0.4 秒、等速 2.6 秒、減速 8 秒で止まる。
    /// </summary>
    public static double TurnAt(double elapsedMs, double totalTurn)
    {
        var speed = totalTurn / DistanceSeconds;
        var t = elapsedMs / 1000.0;
        if (t <= 0) return 0;
        // Dividing by 0.8 makes the speed reach exactly `speed` at 0.4 s, with distance 0.2 ×
        // speed.
        if (t < 0.4) return speed * t * t / 0.8;
        if (t < 3.0) return speed * (0.2 + (t - 0.4));
        if (t < 11.0)
        {
            var u = t - 0.4 - 2.6;
            // Speed falls linearly to zero over u from 0 to 8 s, and at u = 8 the distance is 2.8
            // + 4 = 6.8, so the curve meets totalTurn without a jump at 11 s.
            return speed * (2.8000000000000003 + u - u * u / 16.0);
        }
        return totalTurn;
    }

    public static int IndexAt(double angle, int cells)
    {
        cells = Math.Max(1, cells);
        // Angles grow forward while cells are read backwards, so the angle is negated before
        // dividing; the clamp keeps the index within range.
        var index = (int)Math.Floor(Normalize(-angle) / CellDegrees(cells));
        return Math.Clamp(index, 0, cells - 1);
    }

    /// <summary>
    /// 2 つの時刻の間に、回転で通るマスの境目がいくつあるかを返す。
    /// </summary>
    public static int CountBoundaryCrossings(double fromMs, double toMs, double from,
                                             double totalTurn, int cells)
    {
        if (toMs <= fromMs) return 0;
        var per = CellDegrees(cells);
        var a = from + TurnAt(fromMs, totalTurn);
        var b = from + TurnAt(toMs, totalTurn);
        // Counts multiples of the cell width in (a, b]; for example, 30° cells from 25° to 95°
        // give 3 − 0 = 3.
        return (int)(Math.Floor(b / per) - Math.Floor(a / per));
    }

    /// <summary>
    /// 減速している時刻の範囲で、回転で通るマスの境目がいつなのかを順に返す。
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<double> BoundaryCrossingTimes(
        double fromMs, double toMs, double from, double totalTurn, int cells)
    {
        var times = new System.Collections.Generic.List<double>();
        if (toMs <= fromMs) return times;
        var decelStart = AccelMs + CruiseMs;
        if (fromMs < decelStart)
            throw new ArgumentOutOfRangeException(nameof(fromMs), "減速中だけを数える");
        var speed = totalTurn / DistanceSeconds;
        var per = CellDegrees(cells);
        var a = from + TurnAt(fromMs, totalTurn);
        var b = from + TurnAt(toMs, totalTurn);
        var half = speed * 2.8000000000000003;
        for (var k = Math.Floor(a / per) + 1; k <= Math.Floor(b / per); k++)
        {
            var angle = k * per - from - half;
            // Solving angle = speed·(u − u²/16) for u gives u = 8(1 − √(1 − angle/(4·speed))); a
            // negative root term means this border lies past the stopping point, and so do all
            // later ones.
            var inside = 1.0 - 2.0 * angle / (speed * 8.0);
            if (inside < 0) break;
            var elapsed = 8.0 * (1.0 - Math.Sqrt(inside));
            times.Add(decelStart + elapsed * 1000.0);
        }
        return times;
    }
}
