namespace PribeZa;

/// <summary>
/// One adjustable setting of a world effect. FullKey ("storage.key") is where an item stores its
/// value; the catalogue fills it in.
/// </summary>
internal sealed record WorldEffectParameter(
    string Key,
    string Label,
    WorldEffectParameterKind Kind,
    float Default,
    float Min,
    float Max,
    string[]? Choices,
    string Suffix = "")
{
    public string FullKey { get; init; } = Key;

    /// <summary>Keeps a stored value inside the range; a choice snaps to a whole index.</summary>
    public float Clamp(float value)
    {
        if (!float.IsFinite(value)) return Default;
        value = Math.Clamp(value, Min, Max);
        return Kind == WorldEffectParameterKind.Number ? value : MathF.Round(value);
    }
}
