/*
 * Row-color rules that work without UI types. Stored values are normalized to upper-case #RRGGBB,
 * and anything malformed counts as no color. The palette maps hex values to labels, and missing
 * rows are dimmed differently depending on whether they are colored. Blending, sRGB luminance and
 * contrast ratio help check that text stays readable on a swatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PribeZa;

/// <summary>
/// 曲ごとの行の色（CGW-2）。色は #RRGGBB に正規化して扱い、パレットの表示ラベルとは切り離す。
/// 形の違う値は色なしとして扱う。
/// </summary>
public static class PlaylistRowColor
{
    // 見つからない行の不透明度（色なしの行／色つきの行）。
    public const double MissingOpacityPlain = 0.40;
    public const double MissingOpacityColored = 0.50;

    /// <summary>行の不透明度。見つかる行は 1.0。</summary>
    public static double MissingOpacity(bool missing, bool colored)
        => !missing ? 1.0 : (colored ? MissingOpacityColored : MissingOpacityPlain);

    /// <summary>行の地を塗るか（ハイコントラストのときは塗らない）。</summary>
    public static bool PaintsBackground(string value, bool highContrast)
        => !highContrast && HasColor(value);

    // 既定のパレット 8 色。
    public static readonly IReadOnlyList<PlaylistRowColorSwatch> Palette = new[]
    {
        new PlaylistRowColorSwatch("ピンク", "#FAD4DC"),
        new PlaylistRowColorSwatch("ピーチ", "#FDDCC4"),
        new PlaylistRowColorSwatch("レモン", "#FBF0B4"),
        new PlaylistRowColorSwatch("若草", "#DCEFC4"),
        new PlaylistRowColorSwatch("ミント", "#C8EDDF"),
        new PlaylistRowColorSwatch("水色", "#CDE6F7"),
        new PlaylistRowColorSwatch("ラベンダー", "#DDD5F3"),
        new PlaylistRowColorSwatch("ライラック", "#F1D5EC"),
    };

    /// <summary>
    /// #RRGGBB（大文字）に正規化する。先頭の # は省略できる。形が違えば空文字列。
    /// </summary>
    public static string Normalize(string value)
    {
        // For example, " a1b2c3 " becomes #A1B2C3. "#12345" or "GG0000" returns "", which HasColor
        // and TryGetRgb treat as no color.
        if (String.IsNullOrWhiteSpace(value)) return "";
        string sub = value.Trim();
        if (sub.Length > 0 && sub[0] == '#') sub = sub.Substring(1);
        if (sub.Length != 6) return "";
        foreach (var c in sub)
            if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f') && !(c >= 'A' && c <= 'F'))
                return "";
        return "#" + sub.ToUpperInvariant();
    }

    public static bool HasColor(string value) => Normalize(value).Length > 0;

    public static bool TryGetRgb(string value, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        string n = Normalize(value);
        if (n.Length == 0) return false;
        // This runs after Normalize has succeeded, so each two-digit hex pair is known to be valid
        // and the parse cannot fail.
        r = byte.Parse(n.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        g = byte.Parse(n.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        b = byte.Parse(n.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// パレットにある色ならその表示ラベル、なければ null。
    /// </summary>
    public static string NameOf(string value)
    {
        string n = Normalize(value);
        foreach (var s in Palette)
            if (s.Hex == n) return s.Name;
        return null;
    }

    // --- 見た目の計算（成分は 0-255 の RGB）。

    public static (double R, double G, double B) Over((double R, double G, double B) fg, double alpha,
        (double R, double G, double B) bg)
        => (alpha * fg.R + (1 - alpha) * bg.R,
            alpha * fg.G + (1 - alpha) * bg.G,
            alpha * fg.B + (1 - alpha) * bg.B);

    /// <summary>
    /// sRGB の相対輝度。
    /// </summary>
    public static double RelativeLuminance((double R, double G, double B) c)
    {
        static double Lin(double v)
        {
            v /= 255.0;
            // This is the standard sRGB linearization: a small channel value is scaled linearly,
            // and larger values use the 2.4 power curve.
            return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
    }

    public static double ContrastRatio((double R, double G, double B) a, (double R, double G, double B) b)
    {
        double la = RelativeLuminance(a), lb = RelativeLuminance(b);
        // The lighter luminance always goes on top, so argument order does not matter. The result
        // runs from 1, for the same color, to 21, for black against white: 1.05 / 0.05.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }
}

/// <summary>パレットの一色（表示ラベルと #RRGGBB）。</summary>
public readonly record struct PlaylistRowColorSwatch(string Name, string Hex);
