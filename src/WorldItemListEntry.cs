namespace PribeZa;

/// <summary>
/// One world object, worded for the Decor list: its type, its name, which
/// glyph stands for its kind, its thumbnail, and whether it is visible.
/// </summary>
internal readonly record struct WorldItemListEntry(
    WorldObjectRef Reference,
    string KindLabel,
    string Name,
    string Glyph,
    string ThumbnailPath,
    bool IsVisible,
    bool IsLocked = false,
    string GroupName = "");
