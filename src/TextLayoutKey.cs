namespace PribeZa;

/// <summary>
/// テキストレイアウトのキャッシュのキー (範囲・識別子・番号)。
/// </summary>
internal readonly record struct TextLayoutKey(string Scope, string Id, int Index = 0);
