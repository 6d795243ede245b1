namespace PribeZa;

// WorldItemListEntry itself is built from WorldItemListEntry.cs (the order its callers use).
/// <summary>ワールドに置けるアイテムの種類を、分類ごとにまとめたもの。</summary>
internal sealed record WorldItemCategory(string Name, IReadOnlyList<WorldItemKind> Items);
