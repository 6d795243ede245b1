namespace PribeZa;

/// <summary>
/// What the cue palette (WorldMvLyricsCueWindow) needs from the world that opens it: the MV lyrics
/// items, sending a cue, changing an item's settings (null for a member who can't send), and who is who.
/// </summary>
internal sealed class WorldMvLyricsCueHost
{
    public required Func<IReadOnlyList<WorldMvLyricsItemState>> Items { get; init; }
    public required Action<WorldMvLyricsItemState, WorldMvLyricsCueRequest> Submit { get; init; }
    /// <summary>Applies a change to the item and sends it; false when it was refused. Null when this member can't change items.</summary>
    public Func<WorldMvLyricsItemState, Func<WorldMvLyricsItemState, bool>, bool>? Configure { get; init; }
    public required Func<string> LocalUserId { get; init; }
    /// <summary>The display name of a member, or "" when unknown.</summary>
    public required Func<string, string> NameOf { get; init; }
    /// <summary>This PC is recording live cues into the staging pattern.</summary>
    public Func<bool>? LocalRecording { get; init; }
    public Func<bool>? IsBroadcastMode { get; init; }
    public Func<WorldMvLyricsItemState, bool>? IsLocked { get; init; }
}

/// <summary>The effects and fonts pinned to the front of the cue palette on this PC.</summary>
internal sealed class WorldMvLyricsPins
{
    private readonly List<string> effects = new();
    private readonly List<string> fonts = new();

    public IReadOnlyList<string> Effects => effects;
    public IReadOnlyList<string> Fonts => fonts;
    /// <summary>Goes up on every change, so lists built from the pins can tell they are stale.</summary>
    public int Version { get; private set; }

    public void Load(IEnumerable<string>? effectNames, IEnumerable<string>? fontNames)
    {
        effects.Clear();
        fonts.Clear();
        foreach (var name in effectNames ?? Array.Empty<string>())
        {
            // Unknown effect names are dropped; names are kept once.
            var effect = WorldMvLyricsCatalog.Parse(name, WorldMvLyricsEffect.Random);
            if (effect != WorldMvLyricsEffect.Random && !IsPinned(effect)) effects.Add(WorldMvLyricsCatalog.StorageName(effect));
        }
        foreach (var name in fontNames ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(name) && !IsFontPinned(name)) fonts.Add(name.Trim());
        }
        Version++;
    }

    public bool IsPinned(WorldMvLyricsEffect effect) => effects.Contains(WorldMvLyricsCatalog.StorageName(effect), StringComparer.Ordinal);

    public bool IsFontPinned(string? family) => family != null && fonts.Exists(f => WorldMvLyricsCueRules.SameFont(f, family));

    public void ToggleEffect(WorldMvLyricsEffect effect)
    {
        var name = WorldMvLyricsCatalog.StorageName(effect);
        if (!effects.Remove(name)) effects.Add(name);
        Version++;
    }

    public void ToggleFont(string family)
    {
        if (fonts.RemoveAll(f => WorldMvLyricsCueRules.SameFont(f, family)) == 0) fonts.Add(family);
        Version++;
    }
}
