using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

/// <summary>
/// 絵文字の代わりに使う記号 (Segoe Fluent Icons / Segoe MDL2 Assets のコードポイント)。
///
/// 絵文字はテーマ色に追随しないので、アプリ内の記号はこのフォントのグリフに替えて、
/// テーマ色に追随させる。
/// </summary>
internal static class IconGlyphs
{
    /// <summary>
    /// The comment characters next to each glyph describe the look only; the glyph itself renders
    /// in the symbol font.
    /// </summary>
    public const string ChevronDown = "\uE70D";   // ▾  折りたたみ・もっと見る
    public const string ChevronRight = "\uE76C";  // ▸  折りたたみ (閉)
    public const string More = "\uE712";          // ⋯  その他・並び替え
    public const string Pin = "\uE718";           // 📌  ピン留め (未)
    public const string PinnedFill = "\uE841";    // ★   ピン留め済
    public const string CheckMark = "\uE73E";     // ✓  チェック
    public const string Microphone = "\uE720";    // 🎤  入力デバイス
    public const string Volume = "\uE767";        // 🔊  出力
    public const string Headphone = "\uE7F6";     // 🎧  モニタリング
    public const string Mute = "\uE74F";          // 🔇  ミュート
    public const string Record = "\uE7C8";        // ●  録音中
    public const string Stop = "\uE71A";          // ⏹  停止
    public const string Play = "\uE768";          // ▶  再生
    public const string Pause = "\uE769";         // ⏸  一時停止
    public const string Previous = "\uE892";      // ⏮  前曲
    public const string Next = "\uE893";          // ⏭  次曲
    public const string Equalizer = "\uE9E9";     // 🎚  イコライザー

    /// <summary>
    /// 記号フォント ファミリ。アプリ資源 SymbolThemeFontFamily を引き、
    /// 無ければ Segoe Fluent Icons,Segoe MDL2 Assets を使う。
    /// </summary>
    private static FontFamily? fontFamily;
    /// <summary>
    /// The result is cached after the first access, so a resource added later is not picked up, and
    /// a call before Application exists caches the fallback.
    /// </summary>
    public static FontFamily FontFamily =>
        fontFamily ??= Application.Current?.Resources.TryGetValue("SymbolThemeFontFamily", out object? f) == true
            && f is FontFamily ff
            ? ff
            : new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets");

    /// <summary>
    /// 記号フォントの名前の並び (先頭から探す)。
    /// Windows 11 → 10 の順に引く。
    /// </summary>
    public static readonly string[] GdiFontFaces =
        ["Segoe Fluent Icons", "Segoe MDL2 Assets"];
}
