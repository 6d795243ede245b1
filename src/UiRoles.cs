/*
 * Declares role enums for chart drawing and font use, with each member numbered explicitly from
 * zero.
 */
#nullable enable

namespace PribeZa;

internal enum ChartRole
{
    Background = 0,
    Grid = 1,
    Axis = 2,
    Text = 3,
    TextMuted = 4,
    /// <summary>
    /// The six series roles run from 5 to 10 in order.
    /// </summary>
    Series1 = 5,
    Series2 = 6,
    Series3 = 7,
    Series4 = 8,
    Series5 = 9,
    Series6 = 10,
    Good = 11,
    Warn = 12,
    Bad = 13,
    Marker = 14,
    Caution = 15,
}

internal enum FontRole
{
    UiHeading = 0,
    UiText = 1,
    SongTitle = 2,
    Lyrics = 3,
    MemberName = 4,
    Clock = 5,
    WorldText = 6,
    Monospace = 7,
}
