namespace PribeZa;

/// <summary>
/// What removing one effect (or font, when Font) from an MV lyrics item's palette changed, so the
/// card can put it back: the item, the removed name and how it is shown, and the item's saved set
/// (with its known effect count) before and after.
/// </summary>
internal sealed record WorldMvLyricsTrashUndo(
    string ItemId,
    bool Font,
    string Name,
    string DisplayName,
    IReadOnlyList<string>? Before,
    int BeforeKnown,
    IReadOnlyList<string>? After,
    int AfterKnown);
