/*
 * Static, stateless sizing rules for a room view: member card columns, width, two-row and dense
 * states; output card columns; mic FX strip height and open state; pan visibility; and keyboard
 * moves and row placement in a wrapping grid. ResolveMemberItemWidth builds on
 * ResolveMemberColumnCount, and the width and column count it yields are what
 * ResolveMemberCardTwoRow and ResolveMemberCardDense take.
 */
using System;

namespace PribeZa;

public static class RoomLayoutPolicy {
    public const double MemberCardMinWidth = 530.0;
    public const double MemberCardColumnGap = 4.0;
    public const double SyncCorrectionColumnWidth = 31.0;
    public const double MemberCardOneRowWidth = 630.0;
    public const double MemberCardForcedTwoColumnMinWidth = 340.0;
    public const int MemberCardDenseRowThreshold = 5;
    public const double PanEnabledRequiredWidth = 352.0;
    public const double PanDisabledRequiredWidth = 245.0;
    public const double MinOutputCardWidth = 150.0;
    public const double MicFxStripBodyMinHeight = 96.0;

    public static int ResolveMemberColumnCount(
        double availableWidth,
        double extraCardWidth = 0.0,
        MemberColumnMode mode = MemberColumnMode.Auto)
    {
        // Auto needs two minimum cards plus extra width and one gap, so with no extra width 1064
        // is the cutoff. Two uses the smaller 340 minimum, so 684 is enough. Below either cutoff
        // the result is one column.
        return mode switch {
            MemberColumnMode.One => 1,
            MemberColumnMode.Two => availableWidth >= MemberCardForcedTwoColumnMinWidth * 2.0 + MemberCardColumnGap ? 2 : 1,
            _ => availableWidth >= (MemberCardMinWidth + extraCardWidth) * 2.0 + MemberCardColumnGap ? 2 : 1,
        };
    }

    public static double ResolveMemberItemWidth(
        double availableWidth,
        double extraCardWidth = 0.0,
        MemberColumnMode mode = MemberColumnMode.Auto)
    {
        if (availableWidth <= 0.0) {
            return 0;
        }
        // Two columns share what remains after one gap, so 1200 gives 598 per card.
        return ResolveMemberColumnCount(availableWidth, extraCardWidth, mode) == 2
            ? (availableWidth - MemberCardColumnGap) / 2.0
            : availableWidth;
    }

    public static int ResolveOutputCardColumns(double availableWidth, int cardCount)
    {
        if (cardCount <= 1) {
            return 1;
        }
        if (availableWidth <= 0.0) {
            // With no usable width, every card gets its own column.
            return cardCount;
        }
        // Each card ideally takes its 150 minimum plus 4 on each side. The check then drops 8, so
        // three cards fit in one row from 466; narrower widths fall back to at most two columns.
        double idealWidth = 150.0 + 4.0 + 4.0;
        return availableWidth >= idealWidth * cardCount - 8.0
            ? cardCount
            : Math.Min(2, cardCount);
    }

    public static double ResolveMicFxStripBodyMaxHeight(double roomHeight)
    {
        // The strip may use 36 percent of the room height but never less than 120, so a 500 room
        // gives 180.
        return Math.Max(120.0, roomHeight * 0.36);
    }

    public static double ResolveMicFxStripBodyMaxHeight(
        double roomHeight,
        double bodyHeight,
        double listHeight,
        double reserveHeight)
    {
        double fallbackMax = ResolveMicFxStripBodyMaxHeight(roomHeight);
        // Any missing or negative measurement falls back to the room-based maximum.
        if (bodyHeight <= 0.0 || listHeight < 0.0 || reserveHeight <= 0.0) {
            return fallbackMax;
        }
        double min = Math.Min(MicFxStripBodyMinHeight, fallbackMax);
        // Free space is body plus list minus reserve, kept between 96 and the room maximum: body
        // 100, list 200, reserve 50 and room 500 give 250, clamped to 180.
        return Math.Clamp(bodyHeight + listHeight - reserveHeight, min, fallbackMax);
    }

    public static MemberColumnMode NormalizeColumnMode(int value)
    {
        // Only 1 and 2 are cast to the enum; every other stored value becomes Auto.
        return value is 1 or 2 ? (MemberColumnMode)value : MemberColumnMode.Auto;
    }

    public static bool ResolveMemberCardTwoRow(double itemWidth, double extraCardWidth = 0.0)
    {
        // A width of zero or less is never two-row; otherwise cards narrower than 630 plus extra
        // width wrap.
        return itemWidth > 0.0 && itemWidth < MemberCardOneRowWidth + extraCardWidth;
    }

    public static bool ResolveMemberCardDense(int memberCount, int columns, bool twoRowCard = false)
    {
        if (columns < 1) {
            columns = 1;
        }
        // Ceiling division: 7 members in 2 columns make 4 rows, and two-row cards double that to
        // 8, which is over 5, so the list is dense.
        int rows = (memberCount + columns - 1) / columns;
        int visualRows = rows * (twoRowCard ? 2 : 1);
        return visualRows > MemberCardDenseRowThreshold;
    }

    public static bool ResolveMicFxStripOpen(MicFxStripMode mode, int otherMemberCount, int detailLevel)
    {
        return mode switch {
            MicFxStripMode.Open => true,
            MicFxStripMode.Closed => false,
            _ => detailLevel >= 1 && otherMemberCount == 0,
        };
    }

    public static MicFxStripMode NormalizeMicFxStripMode(int value)
    {
        return value is 1 or 2 ? (MicFxStripMode)value : MicFxStripMode.Auto;
    }

    public static bool ResolvePanHidden(double fxRowWidth, bool reverbEnabled)
    {
        // With reverb the FX row needs 352 to keep pan; without it, 245.
        return fxRowWidth < (reverbEnabled
            ? PanEnabledRequiredWidth
            : PanDisabledRequiredWidth);
    }

    public enum WrapKey {
        Left,
        Right,
        Up,
        Down,
    }

    // 父容器包不下一个 item 时返回 1, 让自然流式排版生效
    public static int ResolveWrapColumns(double availableWidth, double itemWidth)
    {
        if (itemWidth <= 0 || double.IsInfinity(itemWidth)) {
            return 1;
        }
        if (double.IsPositiveInfinity(availableWidth)) {
            return int.MaxValue;
        }
        if (availableWidth <= 0) {
            return 1;
        }
        // The small epsilon keeps exact fits from rounding down, and the count is capped at
        // int.MaxValue.
        double fit = Math.Floor((availableWidth + 1e-6) / itemWidth);
        return fit >= 1 ? fit > int.MaxValue ? int.MaxValue : (int)fit : 1;
    }

    // 根据键方向返回目标线性下标, 不可移动时返回 -1
    public static int ResolveWrapKeyTarget(int index, int count, int columns, WrapKey key)
    {
        if (count <= 0 || index < 0 || index >= count) {
            return -1;
        }
        if (columns < 1) {
            columns = 1;
        }
        // Capping columns at count makes a lone partial row act as one full row.
        if (columns > count) {
            columns = count;
        }
        int col = index % columns;
        switch (key) {
        case WrapKey.Left:
            return col <= 0 ? -1 : index - 1;
        case WrapKey.Right:
            // Right stops at the end of a row or at the last item.
            return col >= columns - 1 || index + 1 >= count ? -1 : index + 1;
        case WrapKey.Up:
            int up = index - columns;
            return up < 0 ? -1 : up;
        case WrapKey.Down:
            // Widening to long avoids overflow when columns is large. With 7 items in 3 columns,
            // index 5 has nothing below it but sits above the last row, so it moves to index 6.
            long down = (long)index + columns;
            if (down < count) {
                return (int)down;
            }
            // 正下方没有 item 且不在最后一行时, 跳到最后一项
            return index / columns < (count - 1) / columns ? count - 1 : -1;
        }
        return -1;
    }

    // 按行排布 item, 写入每项高度与顶部位置, 返回内容总高度
    // firstTail 为首项末尾可扣除的空间, 扣除后的首项高度作为每项的最小高度
    public static double LayoutWrapRows(
        ReadOnlySpan<double> desiredHeights,
        int columns,
        Span<double> heights,
        Span<double> tops,
        double firstTail = 0)
    {
        int count = desiredHeights.Length;
        if (columns < 1) {
            columns = 1;
        }
        double tail = double.IsFinite(firstTail) && firstTail > 0
            ? firstTail
            : 0;
        // The first item minus the tail sets a floor for every item: 80 with a tail of 20 gives
        // 60.
        double firstHeight = count > 0 ? Math.Max(0, desiredHeights[0] - tail) : 0;
        double top = 0;
        for (int start = 0; start < count; start += columns) {
            int end = (int)Math.Min(count, (long)start + columns);
            double rowHeight = 0;
            for (int i = start; i < end; i++) {
                // Non-finite heights count as 0 and are then raised to the floor. Both output
                // spans must hold at least count entries.
                double h = Math.Max(firstHeight, double.IsFinite(desiredHeights[i]) ? desiredHeights[i] : 0);
                heights[i] = h;
                tops[i] = top;
                if (h > rowHeight) {
                    rowHeight = h;
                }
            }
            // Each row advances by its tallest item, so the final top is the total content height.
            top += rowHeight;
            if (end >= count) {
                break;
            }
        }
        return top;
    }
}
