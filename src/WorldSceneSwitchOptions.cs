namespace PribeZa;

/// <summary>
/// How the next scene switch is shown: the transition and its length. A cut has no length, so its
/// effective duration is zero while the chosen seconds are kept for the next transition.
/// </summary>
internal readonly record struct WorldSceneSwitchOptions(WorldVisualTransition Transition, double DurationSeconds)
{
    /// <summary>A switch with no transition, as used when following the room's scene.</summary>
    public static readonly WorldSceneSwitchOptions Cut = new(WorldVisualTransition.Cut, 0);

    public double EffectiveDurationSeconds =>
        Transition == WorldVisualTransition.Cut || !double.IsFinite(DurationSeconds) ? 0d : Math.Clamp(DurationSeconds, 0.1d, 5d);
}
