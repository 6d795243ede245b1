/*
 * Holds the app's shared type sizes, spacing and corner radii, and applies a text role to a
 * TextBlock by preferring a named Style from application resources and falling back to the
 * matching font size.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

internal static class UiStyles
{
    public const double PageTitleSize = 20;
    public const double SectionHeaderSize = 16;
    public const double BodySize = 14;
    public const double CaptionSize = 12;
    public const double MicroSize = 11;
    public const double IconSize = 16;
    public const double IconLargeSize = 20;

    public const double SpacingXSmall = 4;
    public const double SpacingSmall = 8;
    public const double SpacingMedium = 12;
    public const double SpacingLarge = 16;
    public const double SpacingXLarge = 24;

    public const double ControlRadius = 4;
    public const double OverlayRadius = 8;

    public static CornerRadius ControlCorner => new(ControlRadius);
    public static CornerRadius OverlayCorner => new(OverlayRadius);
    public static Thickness WindowPadding => new(16);

    /// <summary>
    /// Any role not listed here, Body included, maps to the body style key, and Size below uses the
    /// same default.
    /// </summary>
    public static string StyleKey(TextRole role) => role switch
    {
        TextRole.PageTitle => "PageTitleTextStyle",
        TextRole.SectionHeader => "SectionHeaderTextStyle",
        TextRole.Caption => "CaptionTextStyle",
        TextRole.Micro => "MicroTextStyle",
        _ => "BodyTextStyle",
    };

    public static double Size(TextRole role) => role switch
    {
        TextRole.PageTitle => PageTitleSize,
        TextRole.SectionHeader => SectionHeaderSize,
        TextRole.Caption => CaptionSize,
        TextRole.Micro => MicroSize,
        _ => BodySize,
    };

    public static TextBlock Apply(TextBlock text, TextRole role)
    {
        // When there is no current Application, the key is missing or the resource is not a Style,
        // only FontSize is set, so weight and other style setters are not applied in that case.
        if (Application.Current?.Resources.TryGetValue(StyleKey(role), out var value) == true && value is Style style)
            text.Style = style;
        else
            text.FontSize = Size(role);
        return text;
    }

    /// <summary>
    /// Returns the same TextBlock, so calls can be chained.
    /// </summary>
    public static TextBlock WithRole(this TextBlock text, TextRole role) => Apply(text, role);
    public static TextBlock Text(string text, TextRole role) => Apply(new TextBlock { Text = text }, role);
}
