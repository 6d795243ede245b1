namespace PribeZa;

/// <summary>
/// A player's request to the room to display a cue, carried as one runtime state patch on
/// the lyrics item. Not a full <see cref="WorldItemRuntimeState"/>: it tells the room what
/// to set, so a request carries only the cue fields.
/// </summary>
internal readonly record struct WorldMvLyricsCueRequest(
    int LineOrdinal,
    string? EffectName,
    string? FontFamily
)
{
    /// <summary>The patch's action tag.</summary>
    public const string Action = "cue";

    /// <summary>
    /// The largest line ordinal a request may name. It keeps a relayed request small and
    /// lets a request with a larger ordinal be rejected by its shape.
    /// </summary>
    public const int MaxLineOrdinal = 100_000;

    /// <summary>
    /// True when this is the cancel request: no effect name and no font name.
    /// </summary>
    public bool IsCancel => EffectName is null && FontFamily is null;

    /// <summary>
    /// The request as the item's runtime-state patch: its JSON body. A cancel carries
    /// neither name.
    /// </summary>
    public string ToJson() =>
        WorldItemSerializer.SerializeRuntimeState(
            new WorldItemRuntimeState
            {
                CueLineOrdinal = LineOrdinal,
                CueEffect = EffectName,
                CueFont = FontFamily,
            }
        );

    /// <summary>
    /// Parses a request from a runtime-state patch's json. A missing or out-of-range
    /// ordinal, an effect name that is neither a reset nor a known effect's storage name,
    /// or a font name that is not a font-name shape makes the request invalid.
    /// </summary>
    public static bool TryParse(string? json, out WorldMvLyricsCueRequest request)
    {
        // A failed parse leaves the default request, line 0 with neither name, which reads as a
        // cancel, so callers must check the return value before using it.
        request = default;
        if (
            !WorldItemSerializer.TryReadRuntimeState(json, out var runtime)
            || runtime is null
            || runtime.CueLineOrdinal is not { } ordinal
            || ordinal is < 0 or > MaxLineOrdinal
        )
        {
            // A missing runtime state, a missing ordinal, a negative one or one above 100_000 all
            // reject the whole request.
            return false;
        }
        // A null effect is kept as null rather than rejected, so a request with only a font, or
        // with neither name, still parses.
        var effect = runtime.CueEffect;
        // Parse falls back to Random for an unknown name, so a name that parses to Random is
        // treated as unknown; Random itself can therefore never be requested by name.
        if (
            effect is not null
            && !LyricsStagingNames.IsReset(effect)
            && (
                !WorldMvLyricsCatalog.IsStorageNameShape(effect)
                || WorldMvLyricsCatalog.Parse(effect, WorldMvLyricsEffect.Random)
                    == WorldMvLyricsEffect.Random
            )
        )
        {
            return false;
        }
        // The font name must have a font-name shape; it is kept trimmed.
        var font = runtime.CueFont;
        // Only the font is trimmed; the effect name is stored exactly as received, and the tracker
        // later compares it ordinally.
        if (font is not null)
        {
            if (!WorldMvLyricsItemState.IsFontNameShape(font))
            {
                return false;
            }
            font = font.Trim();
        }
        request = new WorldMvLyricsCueRequest(ordinal, effect, font);
        return true;
    }
}
