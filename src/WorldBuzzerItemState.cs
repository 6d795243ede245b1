/*
 * Holds one buzzer's press state: who pressed it, the name shown and the press serial that
 * WorldBuzzerGroup compares to pick the winner. A local press goes through MarkPressed, and
 * replicated state arrives through ApplyRuntimeState. Both stamp PressedSeenLocalMs from Clock
 * only for a new press, and PopProgress uses that stamp to drive a short pop animation.
 */
using System;
using System.Text;

namespace PribeZa;

/// <summary>
/// A World Room buzzer.
///
/// At most one buzzer in a group may be pressed, and resetting keeps it available
/// for the next round.
/// </summary>
internal sealed class WorldBuzzerItemState : WorldTextItemState
{
    public const int MaxNameLength = 24;
    public const int MaxUserIdLength = 64;
    public const long PopMs = 250;

    /// <summary>
    /// Static and assignable; every press timestamp on every instance is read through it.
    /// </summary>
    internal static Func<long> Clock = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public override WorldItemKind Kind => WorldItemKind.Buzzer;
    public override bool AllowsFreeResize => false;

    public string PressedBy { get; private set; } = "";
    public string PressedName { get; private set; } = "";
    public int PressSerial { get; private set; }
    // Instance-local, not an owner timestamp.
    public long PressedSeenLocalMs { get; private set; }
    /// <summary>
    /// Pressed state depends only on a non-empty user id, so an id rejected by CleanUserId counts
    /// as not pressed.
    /// </summary>
    public bool IsPressed => PressedBy.Length > 0;

    public string DisplayName => PressedName.Length > 0 ? PressedName : "？";

    public WorldBuzzerItemState()
    {
        FontFamily = WorldItemRules.RecommendedFont(WorldItemKind.Buzzer);
        FontWeight = WorldItemFontWeight.Bold;
        TextColor = new WorldColor(255, 255, 255, 255);
        OutlineEnabled = true;
        OutlineThickness = 3.0f;
        OutlineColor = new WorldColor(255, 16, 18, 28);
        BackgroundColor = new WorldColor(230, 22, 26, 44);
    }

    public override WorldItemConfiguration CreateConfiguration() => TextConfiguration();

    public override void ApplyConfiguration(WorldItemConfiguration configuration) => ApplyTextConfiguration(configuration);

    internal void MarkPressed(string userId, string name, int serial)
    {
        PressedBy = CleanUserId(userId);
        PressedName = CleanName(name);
        PressSerial = Math.Max(1, serial);
        PressedSeenLocalMs = Clock();
    }

    internal void Clear()
    {
        PressedBy = "";
        PressedName = "";
        // PressSerial is kept, so NextSerial in WorldBuzzerGroup keeps counting above earlier
        // rounds.
        PressedSeenLocalMs = 0;
    }

    public void ClearStored() => Clear();

    public override WorldItemRuntimeState CreateRuntimeState() => new()
    {
        BuzzerSerial = PressSerial,
        BuzzerBy = IsPressed ? PressedBy : null,
        BuzzerName = IsPressed ? PressedName : null
    };

    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        var by = CleanUserId(runtime.BuzzerBy);
        // A missing serial keeps the current one, and a negative serial becomes 0.
        var serial = Math.Max(0, runtime.BuzzerSerial ?? PressSerial);
        if (by.Length == 0)
        {
            Clear();
            PressSerial = serial;
            return;
        }
        // Repeating the same press keeps the old timestamp, so the pop animation is not replayed
        // on each update.
        var newPress = !IsPressed || serial != PressSerial || by != PressedBy;
        PressedBy = by;
        PressedName = CleanName(runtime.BuzzerName);
        PressSerial = Math.Max(1, serial);
        if (newPress) PressedSeenLocalMs = Clock();
    }

    /// <summary>0 -> 1 over one pop when the press is new, otherwise already settled.</summary>
    public double PopProgress(long localNowMs)
    {
        if (!IsPressed || PressedSeenLocalMs <= 0) return 1;
        // For example, 125 ms after the press gives 125 / 250 = 0.5.
        return Math.Clamp((localNowMs - PressedSeenLocalMs) / (double)PopMs, 0, 1);
    }

    public static string CleanName(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (!char.IsControl(ch)) builder.Append(ch);
        }
        var cleaned = builder.ToString().Trim();
        var chars = new System.Globalization.StringInfo(cleaned);
        // Counts text elements, so a name is cut after 24 visible characters without splitting a
        // combined character.
        return chars.LengthInTextElements > MaxNameLength
            ? chars.SubstringByTextElements(0, MaxNameLength)
            : cleaned;
    }

    private static string CleanUserId(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var trimmed = value.Trim();
        // An id that is too long is rejected entirely rather than shortened.
        if (trimmed.Length > MaxUserIdLength) return "";
        foreach (var ch in trimmed)
        {
            if (char.IsControl(ch)) return "";
        }
        return trimmed;
    }
}
