namespace PribeZa;

/// <summary>
/// How the lyrics lift their own measurement backdrop, as a pure function
/// of time - a glide, not a switch. Tracking a level toward play (up) or
/// pause (down) at a constant rate passes through every level in between,
/// so the panel rides up and down with the music.
/// </summary>
internal static class WorldMvLyricsBackdrop
{
    /// <summary>
    /// The whole glide, from fully down to fully up: a soft fade, not a
    /// quick swap.
    /// </summary>
    public const double FadeSeconds = 5.0;

    /// <summary>Largest single step, so a stall cannot land it whole.</summary>
    public const double MaxStepSeconds = 0.25;

    /// <summary>
    /// One step toward the target level, as a monotone time function: a
    /// playing level is nondecreasing and a paused one nonincreasing for any
    /// frame-time sequence.
    /// </summary>
    public static double Step(double level, bool playing, double elapsedSeconds)
    {
        if (!double.IsFinite(level)) level = 0.0;
        // Non-finite frame time counts as no time, and a negative one is clamped to zero, so a bad
        // clock cannot move the level backward.
        double dt = double.IsFinite(elapsedSeconds)
            ? Math.Clamp(elapsedSeconds, 0.0, MaxStepSeconds)
            : 0.0;
        // At the full 0.25 s step the level moves 0.05, so a full glide takes at least twenty
        // steps.
        return Math.Clamp(
            level + (playing ? 1.0 : -1.0) * dt / FadeSeconds,
            0.0,
            1.0);
    }

    /// <summary>
    /// The glide level mapped to panel opacity with smoothstep, so the lift
    /// and the drop ease in and out.
    /// </summary>
    public static float Opacity(double level)
    {
        double finite = double.IsFinite(level) ? level : 0.0;
        double t = Math.Clamp(finite, 0.0, 1.0);
        // Smoothstep has zero slope at both ends: level 0.5 gives 0.5, level 0.25 gives about
        // 0.156.
        return (float)(t * t * (3.0 - 2.0 * t));
    }
}
