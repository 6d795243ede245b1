namespace PribeZa;

/// <summary>
/// One emote on a seat: from which participant to which, and for how long.
/// </summary>
internal sealed class WorldEmoteState
{
    public required string SourceKey { get; init; }

    public required string TargetKey { get; init; }

    public required EmoteKind Kind { get; init; }

    /// <summary>
    /// Milliseconds since the room's monotonic base.
    /// </summary>
    public required long StartMs { get; init; }

    public required int DurationMs { get; init; }

    /// <summary>
    /// A fixed 0..1 per emote, so several playing at once still drift and tumble apart.
    /// </summary>
    public required float Variation { get; init; }

    public required bool Self { get; init; }
}

/// <summary>
/// One glyph of an emote's burst, described by its start, velocity and gravity so its position
/// follows from elapsed time.
/// </summary>
internal sealed class WorldItemBurstParticleState
{
    public required EmoteKind Kind { get; init; }

    /// <summary>Offset from the emote's source in virtual pixels.</summary>
    public required float StartX { get; init; }

    public required float StartY { get; init; }

    public required float VelocityX { get; init; }

    public required float VelocityY { get; init; }

    public required float Gravity { get; init; }

    public required float RotationDegrees { get; init; }

    public required float SpinDegreesPerSecond { get; init; }

    public required float Scale { get; init; }

    public required long StartMs { get; init; }

    public required int DurationMs { get; init; }
}
