namespace PribeZa;

/// <summary>
/// The font sizes a user may set per role: each sizable role's range and default. A stored 0 means
/// "not set" (the default applies); roles without a range have no size of their own (0).
/// </summary>
internal static class FontSizePolicy
{
    /// <summary>Mouse wheel delta of one notch; one notch changes the size by 1 px.</summary>
    public const int WheelNotch = 120;

    public static (int Min, int Max)? RangeOf(FontRole role) => role switch
    {
        FontRole.UiText => (10, 24),
        FontRole.SongTitle => (10, 40),
        FontRole.Lyrics => (12, 72),
        FontRole.MemberName => (10, 32),
        FontRole.Clock => (12, 96),
        _ => null,
    };

    public static int Default(FontRole role) => role switch
    {
        FontRole.UiText => 14,
        FontRole.SongTitle => 16,
        FontRole.Lyrics => 28,
        FontRole.MemberName => 14,
        FontRole.Clock => 32,
        _ => 0,
    };

    /// <summary>The size in use: the stored one within range, else the default; 0 for a role without sizes.</summary>
    public static int Resolve(FontRole role, int stored)
    {
        if (RangeOf(role) is not { } range) return 0;
        return stored <= 0 ? Default(role) : Math.Clamp(stored, range.Min, range.Max);
    }

    /// <summary>The value to store for px: clamped to the range, 0 when it is the default.</summary>
    public static int ToStored(FontRole role, int px)
    {
        if (RangeOf(role) is not { } range) return 0;
        var size = px <= 0 ? Default(role) : Math.Clamp(px, range.Min, range.Max);
        return size == Default(role) ? 0 : size;
    }

    /// <summary>The size after a wheel turn of delta (accumulated), and the part too small for a whole step.</summary>
    public static (int Size, int Pending) ApplyWheel(FontRole role, int current, int delta)
    {
        int steps = delta / WheelNotch;
        int pending = delta - steps * WheelNotch;
        if (RangeOf(role) is not { } range) return (current, 0);
        return (Math.Clamp(current + steps, range.Min, range.Max), pending);
    }
}
