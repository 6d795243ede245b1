namespace PribeZa;

/// <summary>
/// A player's request that the room names them as this item's recorder, or that nobody
/// is, carried as runtime state.
/// </summary>
internal readonly record struct WorldMvLyricsRecordRequest(string UserId)
{
    /// <summary>The patch's action tag. One per request; the id field says which.</summary>
    public const string Action = "rec";

    /// <summary>True when this claims the mark for <see cref="UserId"/>; false releases it.</summary>
    public bool On => !string.IsNullOrEmpty(UserId);

    /// <summary>The request as the item's runtime-state patch's json.</summary>
    public string ToJson() =>
        WorldItemSerializer.SerializeRuntimeState(new WorldItemRuntimeState { RecordingUserId = UserId ?? "" });

    /// <summary>
    /// Parses a request from the patch's json. An absent id, or one that is present but not
    /// an id shape, is rejected; an empty one is a release.
    /// </summary>
    public static bool TryParse(string? json, out WorldMvLyricsRecordRequest request)
    {
        // The release form is the fallback value here, so a caller that ignores a false return
        // would read it as a release.
        request = new WorldMvLyricsRecordRequest("");
        // A null id means the field was absent, which is rejected; only an empty string counts as
        // a release.
        if (!WorldItemSerializer.TryReadRuntimeState(json, out var runtime) || runtime?.RecordingUserId is not { } id)
        {
            return false;
        }
        // allowEmpty lets an empty id through as a release; every other id must still pass the
        // length, whitespace and control-character checks.
        if (!WorldMvLyricsRecordRules.IsUserIdShape(id, allowEmpty: true))
        {
            return false;
        }
        request = new WorldMvLyricsRecordRequest(id);
        return true;
    }
}

/// <summary>
/// The recorder claim's rules.
/// </summary>
internal static class WorldMvLyricsRecordRules
{
    /// <summary>
    /// How often a client resends an unanswered recorder claim or release.
    /// </summary>
    public const long ResendMs = 3_000;

    /// <summary>How often a client re-reads the item's state.</summary>
    public const long ObserveIntervalMs = 200;

    /// <summary>
    /// A user id's shape: empty (a release, when allowed) or at most 64 characters of text
    /// without surrounding whitespace or control characters.
    /// </summary>
    public static bool IsUserIdShape(string? value, bool allowEmpty = false)
    {
        // Null is never a valid shape, even with allowEmpty; only a non-null empty string passes.
        if (string.IsNullOrEmpty(value))
        {
            return allowEmpty && value is not null;
        }
        const int MaxCharacters = 64;
        // A value with leading or trailing whitespace is rejected instead of being trimmed, so "
        // ab" and "ab" are never both accepted as ids.
        if (value.Length > MaxCharacters || value.Trim().Length != value.Length)
        {
            return false;
        }
        foreach (var c in value)
        {
            if (char.IsControl(c))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// What <paramref name="line"/> shows right now: the effect and font names of the cue
    /// the item holds for it, or <c>null</c> on both when the line has no ordinal or no cue.
    /// </summary>
    public static (string? EffectName, string? FontFamily) LiveParts(
        WorldMvLyricsItemState item,
        in WorldMvLyricsLineInput line
    )
    {
        // A negative ordinal marks a line with none, so the item is not asked about it at all.
        var cue = line.Ordinal >= 0 ? item.CueFor(line.Ordinal) : null;
        if (cue is null)
        {
            return (null, null);
        }
        return (cue.EffectName, cue.FontFamily);
    }
}
