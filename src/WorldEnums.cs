/*
 * Byte-backed enums for middle-button routing, item text font and alignment, image flipping and
 * browser item states, plus the result of a buzzer press.
 */
using MessagePack;
using Microsoft.Web.WebView2.Core;

namespace PribeZa;

/// <summary>
/// Values are written as two-bit masks, but the enum has no Flags attribute and no member equals
/// Item | ViewPan (3).
/// </summary>
internal enum WorldMiddlePressRoute : byte
{
    None = 0b00,
    Item = 0b01,
    ViewPan = 0b10,
}

internal enum WorldItemFontWeight : byte
{
    Regular = 0,
    SemiBold = 1,
    Bold = 2,
}

internal enum WorldItemFontStyle : byte
{
    Normal = 0,
    Italic = 1,
}

internal enum WorldItemTextHorizontalAlignment : byte
{
    Left = 0,
    Center = 1,
    Right = 2,
}

internal enum WorldItemTextVerticalAlignment : byte
{
    Top = 0,
    Center = 1,
    Bottom = 2,
}

internal enum WorldItemTextOverflow : byte
{
    Overflow = 0,
    Clip = 1,
    Shrink = 2,
}

/// <summary>
/// Flags: Horizontal | Vertical gives 3, both flips at once.
/// </summary>
[Flags]
internal enum WorldFlip : byte
{
    None = 0,
    Horizontal = 1 << 0,
    Vertical = 1 << 1,
}

internal enum WorldBrowserState : byte
{
    Unknown = 0,
    NoPage = 1,
    Starting = 2,
    Loading = 3,
    Ready = 4,
    Blocked = 5,
    Failed = 6,
    Unavailable = 7,
    ConsentNeeded = 8,
    Declined = 9,
    TooMany = 10,
    Crashed = 11,
}

internal enum WorldBuzzerPressResult
{
    Pressed = 0,
    AlreadyDecided = 1,
}
