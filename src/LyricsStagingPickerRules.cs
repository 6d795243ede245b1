#nullable enable

using System;
using System.Collections.Generic;

namespace PribeZa;

// Pure tray picker decisions the program calls, so the incremental handoff and every geometry case are evaluated deterministically without
// frames or pointers.

internal readonly record struct PickerOffset(bool RightSide, int Gap, int Dy);

internal static class LyricsStagingPickerRules
{
    public const int MaxRecent = 8;

    // A window counts when mostly inside its screen; a picker counts as attached while enough of it overlaps its owner vertically.
    public const double VisibleRatio = 0.8;
    public const int MinVerticalOverlap = 48;

    public static List<string> PushRecent(IEnumerable<string> current, string value, StringComparer comparer,
        int max = MaxRecent)
    {
        // The newest value goes first; blanks and entries that repeat an earlier one under the comparer drop out.

        var result = new List<string>(Math.Max(0, max));
        // A non-positive cap yields an empty list and drops even the new value, since nothing may
        // exceed the cap.
        if (max <= 0)
        {
            return result;
        }
        if (!String.IsNullOrWhiteSpace(value))
        {
            // The value is stored trimmed, so " Arial " and "Arial" count as the same entry under
            // later comparisons.
            result.Add(value.Trim());
        }
        // Existing entries follow the new one, so an earlier copy of the new value is dropped as a
        // duplicate and the value moves to the front; ["A","B"] pushed with "B" gives ["B","A"].
        AppendClean(result, current, comparer, max);
        return result;
    }

    public static List<string> CleanRecent(IEnumerable<string> current, StringComparer comparer,
        int max = MaxRecent)
    {
        var result = new List<string>(Math.Max(0, max));
        AppendClean(result, current, comparer, max);
        return result;
    }

    private static void AppendClean(List<string> result, IEnumerable<string> source, StringComparer comparer, int max)
    {
        if (source is null)
        {
            return;
        }
        foreach (var item in source)
        {
            // Checked before each item, so a source longer than max stops once the list is full
            // and later items are never examined.
            if (result.Count >= max)
            {
                return;
            }
            if (String.IsNullOrWhiteSpace(item))
            {
                continue;
            }
            var name = item.Trim();
            var duplicate = false;
            // Linear scan keeps the first-seen spelling under the comparer; with at most MaxRecent
            // entries the quadratic cost stays small.
            foreach (var earlier in result)
            {
                if (comparer.Equals(earlier, name))
                {
                    duplicate = true;
                    break;
                }
            }
            if (!duplicate)
            {
                result.Add(name);
            }
        }
    }

    public static (bool Same, string? Value) Common(IEnumerable<string?> values, StringComparer comparer)
    {
        // A multi-selection gets its current choice only when every selected line agrees, compared the same way the menu compares, so one
        // differing line shows no checkmark rather than the first line's.

        var any = false;
        string? common = null;
        foreach (var raw in values)
        {
            // Blank and null lines both count as "no choice", so a blank line agrees with an unset
            // line but with no named one.
            var value = String.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
            if (!any)
            {
                any = true;
                common = value;
            }
            else if (value is null ? common is not null : common is null || !comparer.Equals(value, common))
            {
                return (false, null);
            }
        }
        // An empty selection reports Same false, so the menu shows no checkmark rather than
        // treating nothing as agreement.
        return any ? (true, common) : (false, null);
    }

    public static string? DisplayFont(string? lineFont, string? patternFont, string? songFont,
        Func<string, bool> allowed, Func<string, bool> available)
    {
        // The preview is the face the captions render in, so it walks the same line, pattern, song order and requires the
        // renderer allowance. A hidden or locally unavailable value stays unset instead of faking a captions preview.

        static string? Member(string? family, Func<string, bool> allow)
        {
            return !String.IsNullOrWhiteSpace(family) && allow(family.Trim()) ? family.Trim() : null;
        }

        // The first allowed value wins even when it is not available; a lower level is never tried
        // as a fallback for an unavailable font.
        var font = Member(lineFont, allowed) ?? Member(patternFont, allowed) ?? Member(songFont, allowed);
        return font is not null && available(font) ? font : null;
    }

    public static PickerRect Beside(PickerRect owner, int width, int height, PickerRect work)
    {
        // Parked right when the window fits, else left: the panel stops covering the thing being acted on.
        var w = Math.Clamp(width, 1, Math.Max(1, work.Width));
        var h = Math.Clamp(height, 1, Math.Max(1, work.Height));
        // The upper bound is kept at least work.Y so a window as tall as the work area pins to its
        // top instead of inverting the clamp range.
        var y = Math.Clamp(owner.Y, work.Y, Math.Max(work.Y, work.Bottom - h));
        if (owner.Right + w <= work.Right)
        {
            return new PickerRect(Math.Max(work.X, owner.Right), y, w, h);
        }
        if (owner.X - w >= work.X)
        {
            return new PickerRect(Math.Min(work.Right - w, owner.X - w), y, w, h);
        }
        // Neither side fits: the window goes to the edge of the wider remainder.
        var right = work.Right - owner.Right;
        var left = owner.X - work.X;
        // Ties go to the right edge.
        return new PickerRect(right >= left ? work.Right - w : work.X, y, w, h);
    }

    public static PickerRect FromOffset(PickerRect owner, PickerOffset offset, int width, int height)
    {
        // The gap is measured outward from the chosen side of the owner, and the vertical offset from the owner's top.
        return offset.RightSide
            ? new PickerRect(owner.Right + offset.Gap, owner.Y + offset.Dy, width, height)
            : new PickerRect(owner.X - offset.Gap - width, owner.Y + offset.Dy, width, height);
    }

    public static PickerOffset OffsetOf(PickerRect owner, PickerRect window)
    {
        // The side is whichever side of the owner's centre the window's centre lies on; the gap is measured outward from that side
        // and the vertical offset from the owner's top.
        return window.X * 2L + window.Width < owner.X * 2L + owner.Width
            ? new PickerOffset(false, owner.X - window.Right, window.Y - owner.Y)
            : new PickerOffset(true, window.X - owner.Right, window.Y - owner.Y);
    }

    public static bool IsAttached(PickerRect owner, PickerOffset offset, int width, int height)
    {
        // Attached while the gap reaches at most half the owner's width inward and the window's width outward, and the window still
        // overlaps the owner vertically by more than MinVerticalOverlap.
        return offset.Gap >= -owner.Width / 2 && offset.Gap <= Math.Max(0, width)
               && offset.Dy > MinVerticalOverlap - height && offset.Dy < owner.Height - MinVerticalOverlap;
    }

    public static bool MostlyInside(PickerRect window, PickerRect work, double ratio = VisibleRatio)
    {
        if (window.Width <= 0 || window.Height <= 0)
        {
            return false;
        }
        // Subtractions are widened to long so far-off coordinates cannot overflow; a window off
        // the work area gives zero overlap, not a negative one.
        var x = Math.Max(0L, Math.Min(window.Right, work.Right) - (long)Math.Max(window.X, work.X));
        var y = Math.Max(0L, Math.Min(window.Bottom, work.Bottom) - (long)Math.Max(window.Y, work.Y));
        return x * y >= ratio * window.Width * window.Height;
    }

    public static PickerRect Cascade(PickerRect rect, PickerRect? other, int step, PickerRect work)
    {
        // A window that would open almost exactly over one already visible is staggered by one step. Moving toward the
        // work area's interior keeps a picker opened from the bottom edge where it can be seen and dragged rather than pinned against
        // the edge by `Clamp`.

        if (other is not { } existing || Math.Abs(rect.X - existing.X) >= step / 2 || Math.Abs(rect.Y - existing.Y) >= step / 2)
        {
            return rect;
        }
        // Each axis steps forward when the window still fits past the existing one, otherwise
        // backward toward the interior.
        var dx = existing.X + step + rect.Width <= work.Right ? step : -step;
        var dy = existing.Y + step + rect.Height <= work.Bottom ? step : -step;
        return Clamp(new PickerRect(existing.X + dx, existing.Y + dy, rect.Width, rect.Height), work);
    }

    public static PickerRect Clamp(PickerRect window, PickerRect work)
    {
        var (x, y, width, height) = WindowPlacementBounds.Clamp(window.X, window.Y, window.Width, window.Height,
            work.X, work.Y, Math.Max(1, work.Width), Math.Max(1, work.Height));
        return new PickerRect(x, y, width, height);
    }

    public static int Rescale(int value, int savedDpi, int nowDpi)
    {
        // An implausibly low DPI on either side is never used as a scale factor; the value is then kept unchanged.
        return savedDpi < 48 || nowDpi < 48 || savedDpi == nowDpi
            ? value
            : (int)Math.Round(value * (double)nowDpi / savedDpi);
    }
}
