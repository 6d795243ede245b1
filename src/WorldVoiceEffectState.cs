namespace PribeZa;

/// <summary>
/// One voice effect on a seat: which voice effect, and for how long. <see cref="Variation"/>
/// decorrelates concurrent effects as the emote one does.
/// </summary>
internal sealed class WorldVoiceEffectState
{
    public required string TargetKey { get; init; }

    public required WorldVoiceEffectKind Kind { get; init; }

    /// <summary>
    /// Milliseconds since the room's monotonic base, like <see cref="WorldEmoteState.StartMs"/>.
    /// </summary>
    public required long StartMs { get; init; }

    public required int DurationMs { get; init; }

    public required float Variation { get; init; }
}
