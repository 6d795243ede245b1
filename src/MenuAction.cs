using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>One entry of a menu, optionally with a submenu, thumbnail, check state or accent.</summary>
internal readonly record struct MenuAction(
    string Text,
    bool IsEnabled,
    Action Invoke = null!, // headers and submenus carry no action of their own
    bool IsSeparatorBefore = false,
    IReadOnlyList<MenuAction>? Children = null,
    string? ThumbnailPath = null,
    string? Glyph = null,
    Action<bool>? HoverChanged = null,
    bool IsHeader = false,
    MenuCheck Check = MenuCheck.None,
    MenuAccent Accent = MenuAccent.None,
    Action<int, int>? ContextInvoke = null,
    bool ShowsInHostWindow = false)
{
    /// <summary>
    /// Only the Locked accent has a colour; every other accent yields null.
    /// </summary>
    public (byte R, byte G, byte B)? AccentColor =>
        Accent == MenuAccent.Locked ? ((byte)46, (byte)139, (byte)245) : null;

    /// <summary>
    /// Unchecked items get an ideographic space so their text stays aligned with checked ones; None
    /// adds nothing.
    /// </summary>
    public string CheckMark => Check switch
    {
        MenuCheck.On or MenuCheck.RadioOn => "✓ ",
        MenuCheck.Off or MenuCheck.RadioOff => "\u3000",
        _ => "",
    };
}
