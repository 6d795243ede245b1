namespace PribeZa;

/// <summary>
/// The pure rules behind a cue on a lyric line: which effects a line may be shown with,
/// how long an effect takes to settle, and how cue names are compared.
/// </summary>
internal static class WorldMvLyricsCueRules
{
    /// <summary>
    /// Repeat guard: a second press of the same control closer than this is dropped, so a
    /// double tap chooses once.
    /// </summary>
    public const long RepeatGuardMs = 150;

    /// <summary>
    /// How long after its cue is sent the sender waits for it to show before counting it
    /// as not reflected.
    /// </summary>
    public const long ReflectTimeoutMs = 1_000;

    /// <summary>
    /// After this long without a confirmation a pending cue is sent again, exactly once.
    /// </summary>
    public const long ResendAfterMs = 400;

    /// <summary>Seconds a hurried flip is shortened by.</summary>
    public const double HurrySeconds = 0.5;

    /// <summary>
    /// The longest a cue's user name may be.
    /// </summary>
    public const int MaxUserNameCharacters = 20;

    /// <summary>
    /// The longest a user id may be, the same bound the id's shape uses.
    /// </summary>
    public const int MaxUserIdCharacters = 64;

    /// <summary>
    /// True for an effect the catalog marks as vertical.
    /// </summary>
    public static bool IsVertical(WorldMvLyricsEffect effect) =>
        WorldMvLyricsCatalog.IsVerticalEffect(effect);

    /// <summary>
    /// The item's enabled effects split against the available time into what fits and what
    /// would be too short; vertical effects are left out unless the line allows them. Both
    /// lists follow <see cref="WorldMvLyricsCatalog.Effects"/>.
    /// </summary>
    public static void SplitEffects(
        WorldMvLyricsItemState item,
        double availableSeconds,
        int characterCount,
        bool verticalFriendly,
        List<WorldMvLyricsEffect> fitting,
        List<WorldMvLyricsEffect> tooShort
    )
    {
        // Both lists are cleared first, so the caller can reuse them across passes without stale
        // entries.
        fitting.Clear();
        tooShort.Clear();
        foreach (var effect in WorldMvLyricsCatalog.Effects)
        {
            if (!item.IsEffectOn(effect))
            {
                continue;
            }
            if (!verticalFriendly && IsVertical(effect))
            {
                continue;
            }
            // The boundary counts as fitting: an effect needing exactly the available seconds goes
            // in the fitting list.
            if (WorldMvLyricsCatalog.RequiredSeconds(effect, characterCount) <= availableSeconds)
            {
                fitting.Add(effect);
            }
            else
            {
                tooShort.Add(effect);
            }
        }
    }

    /// <summary>
    /// Seconds an effect needs to be done, plus a short pause, clamped to 1.2..3.3 seconds.
    /// </summary>
    public static float SettledSeconds(WorldMvLyricsEffect effect, int characterCount) =>
        Math.Clamp(WorldMvLyricsCatalog.RequiredSeconds(effect, characterCount) + 0.3f, 1.2f, 3.3f);

    /// <summary>
    /// A free-text name trimmed and cut to at most <paramref name="maxCharacters"/> UTF-16
    /// code units without splitting a surrogate pair; "" for none usable.
    /// </summary>
    internal static string ClampText(string? value, int maxCharacters)
    {
        // Null, empty and whitespace-only input all give "", so callers never see null.
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }
        var trimmed = value.Trim();
        if (trimmed.Length <= maxCharacters)
        {
            return trimmed;
        }
        var cut = maxCharacters;
        // If the last kept unit is a high surrogate, its low half would be cut off, so one more
        // unit is dropped; with a max of 20 the result then has 19 units.
        if (char.IsHighSurrogate(trimmed[cut - 1]))
        {
            cut--;
        }
        return trimmed[..cut];
    }

    /// <summary>
    /// True when two cue fonts are the same font: trimmed, ordinal-ignore-case.
    /// </summary>
    internal static bool SameFont(string? left, string? right) =>
        string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
}
