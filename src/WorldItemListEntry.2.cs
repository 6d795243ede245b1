using SharedKit;

namespace PribeZa;

/// <summary>ワールドに置かれているオブジェクト（工作物と画像）を一覧表示用に整えたもの。</summary>
internal sealed record WorldItemListEntry(WorldObjectRef Reference, string KindLabel, string Name, string Glyph, string ThumbnailPath, bool IsVisible, string GroupName, bool IsLocked);
/// <summary>ワールドに置けるアイテムの種類を、分類ごとにまとめたもの。</summary>
internal sealed record WorldItemCategory(string Name, IReadOnlyList<WorldItemKind> Items);
