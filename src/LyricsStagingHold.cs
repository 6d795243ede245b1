#nullable enable

using System;
using System.Collections.Generic;

namespace PribeZa;

// The designation an earlier line holds for later lines, with the index of the line it came from; From is -1 when nothing is held.
internal readonly record struct LyricsStagingHold(string? Value, int From)
{
    /// <summary>
    /// From is -1 so no real line index, which starts at 0, can be mistaken for an empty hold.
    /// </summary>
    public static LyricsStagingHold None => new(null, -1);
    public bool IsReset => LyricsStagingNames.IsReset(Value);
}

// A font or effect designation carries from the line that states it to the silent lines after it, and “reset”
// is the explicit way to release the chosen face back to the shared default instead of falling through it.
internal static class LyricsStagingHoldRules
{
    public static string? EffectDesignation(string? fx)
    {
        // "random" is excluded because it names no fixed effect to carry to later lines.
        return LyricsStagingNames.IsEffectNameShape(fx) && fx != "random" ? fx : null;
    }

    public static string? FontDesignation(string? font)
    {
        return LyricsStagingNames.IsFontNameShape(font) ? font!.Trim() : null;
    }

    // When a later line is silent, whatever earlier line was last said keeps speaking for it. Every line gets an
    // entry, so a row can always ask what would speak for it.
    public static LyricsStagingHold[] Holds(IReadOnlyList<string?> designations)
    {
        var result = new LyricsStagingHold[designations.Count];
        var held = LyricsStagingHold.None;
        for (var index = 0; index < designations.Count; index++)
        {
            // The entry is stored before this line's own value is read, so each line sees only
            // what earlier lines held, never itself.
            result[index] = held;
            var value = designations[index];
            if (value is not null)
            {
                // A reset is held like any value, so lines after it report AfterReset instead of
                // reverting to what came before.
                held = new LyricsStagingHold(value, index);
            }
        }
        return result;
    }

    public static LyricsStagingHoldKind KindOf(string? own, LyricsStagingHold held)
    {
        return own is not null
            ? LyricsStagingNames.IsReset(own) ? LyricsStagingHoldKind.Reset : LyricsStagingHoldKind.Own
            : held.Value is null
                ? LyricsStagingHoldKind.None
                : held.IsReset ? LyricsStagingHoldKind.AfterReset : LyricsStagingHoldKind.Held;
    }

    // An own designation wins when it can be drawn; a reset yields nothing, while an own designation that cannot be drawn
    // lets the held one speak for this line if that one is drawable and not a reset.
    public static string? Effective(string? own, LyricsStagingHold held, Func<string, bool> drawable)
    {
        if (own is not null)
        {
            if (LyricsStagingNames.IsReset(own))
            {
                // A reset on the line itself suppresses any held value, unlike an undrawable own
                // value which falls back.
                return null;
            }
            if (drawable(own))
            {
                return own;
            }
        }
        // A held reset yields nothing; an undrawable held value also yields nothing rather than
        // searching further back.
        return held.Value is { } value && !held.IsReset && drawable(value) ? value : null;
    }
}
