/*
 * Shared helpers for how names and icons look on items that implement IYouTubeNameStyle: writing
 * and reading the configuration, deriving sizes, a change key and copying. Sizes follow the font:
 * at font 24 and scale 80, NameSize gives 19.2 and NameBox gives ceil(27.84) = 28. IconSize is
 * then 28 + 30 = 58 with the name above, or round(34.8) = 35 otherwise, and IconGap is 8.4.
 */
namespace PribeZa;

/// <summary>名前とアイコンの見せ方。</summary>
internal static class YouTubeNameStyle
{
    public static readonly WorldColor DefaultColor = new WorldColor(255, 159, 184, 208);
    public const int MinScale = 40;
    public const int MaxScale = 150;

    /// <summary>見せ方を世界の設定へ書き出す。</summary>
    public static void Write(IYouTubeNameStyle style, WorldItemConfiguration c)
    {
        c.YouTubeLayout = (int)style.Layout;
        c.YouTubeIcons = style.ShowIcons;
        c.YouTubeNameScale = style.NameScale;
        c.YouTubeNameColor = WorldItemSerializer.ColorText(style.NameColor);
    }

    /// <summary>世界の設定から読み込む — 欠けているものは今ある値のまま。</summary>
    public static void Read(IYouTubeNameStyle style, WorldItemConfiguration c)
    {
        // Only layout numbers from Inline to NameAbove are accepted; others keep the current
        // layout.
        style.Layout = c.YouTubeLayout is >= (int)YouTubeChatLayout.Inline and <= (int)YouTubeChatLayout.NameAbove
            ? (YouTubeChatLayout)c.YouTubeLayout.Value : style.Layout;
        style.ShowIcons = c.YouTubeIcons ?? style.ShowIcons;
        // For example, 200 becomes 150 and 10 becomes 40.
        style.NameScale = Math.Clamp(c.YouTubeNameScale ?? style.NameScale, MinScale, MaxScale);
        style.NameColor = WorldItemSerializer.ParseColor(c.YouTubeNameColor) ?? style.NameColor;
    }

    /// <summary>名前の大きさ。本文の比(名前の大きさ=本文×NameScale÷100)から決まる。</summary>
    public static float NameSize(IYouTubeNameStyle style, float fontSize)
        => Math.Max(6f, fontSize * style.NameScale / 100f);

    /// <summary>名前が立てる箱の高さ — 文字の器より広めに取る。</summary>
    public static double NameBox(float nameSize) => Math.Ceiling(nameSize * 1.45);

    /// <summary>アイコンの大きさ。名前が上なら名前の器 + 本文の器の高さ、それ以外は本文の器の高さ(12〜160)。</summary>
    public static double IconSize(IYouTubeNameStyle style, float fontSize)
        => style.ShowIcons
            ? Math.Round(Math.Clamp(
                style.Layout == YouTubeChatLayout.NameAbove
                    ? NameBox(NameSize(style, fontSize)) + fontSize * 1.25
                    : fontSize * 1.45, 12, 160))
            : 0;

    /// <summary>アイコンと文字の間 — 本文の大きさの 0.35 倍(下限 4)。</summary>
    public static double IconGap(double iconSize, float fontSize)
        => iconSize > 0 ? Math.Max(4, fontSize * 0.35) : 0;

    /// <summary>見た目を決める値をまとめた印 — これが変わったら字を作り直す。</summary>
    public static int Key(IYouTubeNameStyle style)
        => HashCode.Combine(style.NameScale, style.NameColor.A, style.NameColor.R, style.NameColor.G, style.NameColor.B, style.Layout);

    /// <summary>見せ方の値だけを写す。</summary>
    public static void CopyTo(IYouTubeNameStyle from, IYouTubeNameStyle to)
    {
        to.Layout = from.Layout;
        to.ShowIcons = from.ShowIcons;
        // On the chat item, ShowNames writes into its chat options and raises their revision.
        to.ShowNames = from.ShowNames;
        to.NameScale = from.NameScale;
        to.NameColor = from.NameColor;
    }
}
