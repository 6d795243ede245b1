/*
 * Derives avatar scale and walking speed from body measurements, and splits a jump into crouch,
 * air and land phases by elapsed time. For Picture, Speed gives about 1.44 m/s walking and 2.74
 * m/s running.
 */
namespace PribeZa;

// BACKGROUND: ワールドのアバターの体格と歩く速さ
//
// WHY: 枠の高さと脚の長さ（メートル）から、描画の縮尺と歩く/走る速さを決める。
internal readonly record struct WorldLocomotionBody(double FrameMeters, double LegMeters)
{
    /// <summary>
    /// Rejects NaN, infinities and implausibly small sizes.
    /// </summary>
    public bool IsValid => double.IsFinite(FrameMeters) && FrameMeters > 0.05
        && double.IsFinite(LegMeters) && LegMeters > 0.02;

    // 1メートルあたりの描画上の長さ（枠の高さを体格の高さで割る）
    public double WorldPerMeter(double rectHeight) => rectHeight / FrameMeters;

    // 脚の長さから決める速さ sqrt(k·g·L)（走るときは k を大きくする）
    public double Speed(bool fast) => Math.Sqrt((fast ? 0.9 : 0.25) * 9.81 * LegMeters);

    // 一枚絵のアバターの体格
    public static readonly WorldLocomotionBody Picture = new(1.6, 0.8480000000000001);
}

// BACKGROUND: ジャンプの時間割（かがむ→空中→着地）
internal static class WorldJumpTimeline
{
    public const double CrouchSeconds = 0.12;
    public const double AirSeconds = 0.55;
    public const double LandSeconds = 0.18;
    public const double TotalSeconds = CrouchSeconds + AirSeconds + LandSeconds;  // 0.85
    public const double HeightRatio = 0.25;

    // airborne 区間 = t∈[0.12, 0.67)
    public static WorldJumpPhase PhaseAt(double elapsed, out double progress)
    {
        progress = 0;
        // Negative, non-finite or too-late times give None with progress 0.
        if (!double.IsFinite(elapsed) || elapsed < 0 || elapsed >= TotalSeconds)
            return WorldJumpPhase.None;

        if (elapsed < CrouchSeconds)
        {
            progress = elapsed / CrouchSeconds;
            return WorldJumpPhase.Crouch;
        }
        elapsed -= CrouchSeconds;
        if (elapsed < AirSeconds)
        {
            progress = elapsed / AirSeconds;
            return WorldJumpPhase.Air;
        }
        // Example: elapsed 0.7 leaves 0.58 after the crouch, which is past 0.55, so the phase is
        // Land with progress 0.03/0.18 ≈ 0.17.
        progress = (elapsed - AirSeconds) / LandSeconds;
        return WorldJumpPhase.Land;
    }

    // 空中では p(1-p) の放物線で持ち上げる（頂点 0.25）。空中以外は 0。
    public static double LiftFraction(double elapsed)
    {
        var phase = PhaseAt(elapsed, out var p);
        // Peaks at 0.25 when p is 0.5, which is at elapsed 0.395.
        return phase == WorldJumpPhase.Air ? p * (1 - p) : 0;
    }

    public static bool Airborne(double elapsed) =>
        PhaseAt(elapsed, out _) == WorldJumpPhase.Air;
}
