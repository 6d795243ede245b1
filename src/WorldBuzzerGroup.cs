using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// A group's buzzers and the single-winner rule among them.
///
/// Given two simultaneous presses the one with the lower serial wins; later presses
/// are dropped.
/// </summary>
// WorldBuzzerPressResult is built from WorldEnums.cs (same values).

internal static class WorldBuzzerGroup
{
    /// <summary>Who holds the winning press, or null if nobody has pressed yet.</summary>
    public static WorldBuzzerItemState? Winner(List<WorldItemState> items)
    {
        WorldBuzzerItemState? winner = null;
        foreach (var item in items)
        {
            if (item is not WorldBuzzerItemState buzzer || !buzzer.IsPressed) continue;
            // Lower serial wins, so if two peers both report a press, every client picks the same
            // winner.
            if (winner is null || buzzer.PressSerial < winner.PressSerial) winner = buzzer;
        }
        return winner;
    }

    /// <summary>True when someone else's press decided the group already.</summary>
    public static bool IsLockedOut(WorldBuzzerItemState target, List<WorldItemState> items)
    {
        // The pressed buzzer itself is never locked out, even though it has already decided the
        // group.
        if (target.IsPressed) return false;
        foreach (var item in items)
        {
            if (item is WorldBuzzerItemState buzzer && !ReferenceEquals(buzzer, target) && buzzer.IsPressed) return true;
        }
        return false;
    }

    public static int NextSerial(List<WorldItemState> items)
    {
        var high = 0;
        foreach (var item in items)
        {
            if (item is WorldBuzzerItemState buzzer) high = Math.Max(high, buzzer.PressSerial);
        }
        // Wraps back to 1 instead of overflowing near int.MaxValue. A wrapped serial sorts before
        // older ones in Winner.
        return high < int.MaxValue - 1 ? high + 1 : 1;
    }

    public static WorldBuzzerPressResult TryPress(List<WorldItemState> items, WorldBuzzerItemState target, string userId, string name)
    {
        // Any existing press decides the group, so a second press is refused even on a different
        // buzzer.
        if (Winner(items) is not null) return WorldBuzzerPressResult.AlreadyDecided;
        target.MarkPressed(userId, name, NextSerial(items));
        return WorldBuzzerPressResult.Pressed;
    }

    /// <summary>Clears every press. The buzzers themselves stay available.</summary>
    public static List<WorldBuzzerItemState> Reset(List<WorldItemState> items)
    {
        var cleared = new List<WorldBuzzerItemState>();
        foreach (var item in items)
        {
            if (item is WorldBuzzerItemState buzzer && buzzer.IsPressed)
            {
                buzzer.Clear();
                cleared.Add(buzzer);
            }
        }
        // Only the buzzers that were actually pressed are returned, so callers can sync just
        // those.
        return cleared;
    }
}
