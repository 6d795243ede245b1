/*
 * Alignment and spacing choices for arranging items, plus a fixed 1920 × 1080 stage size.
 */
namespace PribeZa;

internal enum WorldLayoutAlignment
{
    Left = 0,
    HorizontalCenter = 1,
    Right = 2,
    Top = 3,
    VerticalCenter = 4,
    Bottom = 5,
}

internal enum WorldLayoutDistribution
{
    HorizontalSpacing = 0,
    VerticalSpacing = 1,
}

internal static class WorldLegacyStage
{
    public const double Width = 1920.0;
    public const double Height = 1080.0;
}
