/*
 * Computes the time-based motion of the setlist board. BeatWave and FallbackPhase give a
 * brightness pulse per beat, MarqueeOffset scrolls long text sideways, and AnchorOffset with
 * ScrollOffset move the list vertically, optionally on a repeating tour. All functions are pure
 * and take elapsed time from the caller.
 */
namespace PribeZa;

/// <summary>演出板の動きの計算（拍の明滅・横流し・自動スクロール）。</summary>
internal static class WorldSetlistMotion
{
    public const double FallbackBeatMs = 500;
    public const double MarqueeHoldSeconds = 1.5;
    public const double BottomHoldSeconds = 6;
    public const double TopHoldSeconds = 3;
    public const float LineHeightFactor = 1.4f;
    public static float BeatWave(float phase)
    {
        if (!float.IsFinite(phase)) return 1;
        // Ranges from 1 at phase 0 down to 0.5 at phase 0.5. Non-finite phases give full
        // brightness.
        return 0.75f + 0.25f * MathF.Cos(phase * MathF.PI * 2f);
    }
    public static float FallbackPhase(long nowMs)
    {
        // Takes the fractional part of elapsed beats at 500 ms each; 1250 ms gives 2.5 beats and
        // phase 0.5.
        var value = nowMs / FallbackBeatMs;
        return (float)(value - Math.Floor(value));
    }
    public static double MarqueeOffset(double width, double gap, double speed, double seconds)
    {
        if (!(width > 0) || !(speed > 0) || !double.IsFinite(seconds) || seconds < 0) return 0;
        // Each cycle holds at 0 for 1.5 s, then moves at speed until width plus gap has passed.
        // For width 300, gap 60 and speed 120, the cycle is 4.5 s, and at 2.5 s the offset is 120.
        var cycle = (width + gap) / speed;
        var total = MarqueeHoldSeconds + cycle;
        var phase = seconds % total;
        return phase < MarqueeHoldSeconds ? 0 : (phase - MarqueeHoldSeconds) * speed;
    }
    /// <summary>今曲が行の真ん中に来る位置（端では届く所まで）。</summary>
    public static double AnchorOffset(int index, double lineHeight, double viewHeight,
        double overflow)
    {
        // Without overflow the offset is 0. A negative index (no current song) scrolls to the
        // bottom end.
        if (!(overflow > 0) || index < 0) return Math.Max(0, overflow);
        // For index 10, line height 40, view 200 and overflow 500, the offset is 400 + 20 - 100 =
        // 320.
        return Math.Clamp(index * lineHeight + lineHeight / 2 - viewHeight / 2, 0, overflow);
    }
    /// <summary>from から anchor へ向かう途中の現在位置。
    /// ツアーは 今曲 → 上端 → 下端 → 今曲 をひと続きで進め、
    /// 今曲で 6 秒、上下の端で各 3 秒止まる。</summary>
    public static double ScrollOffset(double from, double anchor, double overflow,
        double speed, double seconds, bool tour)
    {
        if (!(overflow > 0)) return 0;
        // Non-finite positions fall back to the anchor, and a non-finite anchor falls back to the
        // bottom end; both are clamped into 0..overflow.
        from = Math.Clamp(double.IsFinite(from) ? from : anchor, 0, overflow);
        anchor = Math.Clamp(double.IsFinite(anchor) ? anchor : overflow, 0, overflow);
        if (!double.IsFinite(seconds) || seconds < 0) return from;
        // A speed of at least 1 keeps the move-time divisions finite.
        speed = Math.Max(1, speed);
        var reposition = seconds;
        var goShow = MoveSeconds(from, anchor, speed);
        if (reposition < goShow) return Lerp(from, anchor, reposition / goShow);
        if (!tour) return anchor;
        var t = reposition - goShow;
        var goBottom = MoveSeconds(anchor, 0, speed);
        var goTop = MoveSeconds(0, overflow, speed);
        var backShow = MoveSeconds(overflow, anchor, speed);
        // The tour repeats every 'whole' seconds, measured after the first move to the anchor
        // ends.
        var whole = BottomHoldSeconds + goBottom + TopHoldSeconds + goTop + TopHoldSeconds + backShow;
        t %= whole;
        if (t < BottomHoldSeconds) return anchor;
        t -= BottomHoldSeconds;
        if (t < goBottom) return Lerp(anchor, 0, t / goBottom);
        t -= goBottom;
        if (t < TopHoldSeconds) return 0;
        t -= TopHoldSeconds;
        if (t < goTop) return Lerp(0, overflow, t / goTop);
        t -= goTop;
        if (t < TopHoldSeconds) return overflow;
        t -= TopHoldSeconds;
        // A zero-length return leg means the anchor is reached at once.
        if (!(backShow > 0)) return anchor;
        return Lerp(overflow, anchor, t / backShow);
    }
    private static double MoveSeconds(double from, double to, double speed)
    {
        var distance = Math.Abs(to - from);
        // Moves under half a unit take no time, and any other move takes at least 0.6 s.
        return distance < 0.5 ? 0 : Math.Max(0.6, distance / speed);
    }
    private static double Lerp(double from, double to, double x) => from + (to - from) * Smooth(x);
    private static double Smooth(double x)
    {
        x = Math.Clamp(x, 0, 1);
        // Smoothstep easing: the motion starts and ends with zero velocity.
        return x * x * (3 - 2 * x);
    }
}
