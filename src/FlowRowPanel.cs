/*
 * Lays out children left to right and wraps them into rows. MeasureOverride measures each child
 * with unlimited height and asks Flow for the size. ArrangeOverride runs the same Flow pass, which
 * places each finished row through ArrangeRow.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace PribeZa;

/// <summary>
/// 子要素を左から順に置いて、<see cref="ColumnSpacing"/>（横の間隔）と
/// <see cref="RowSpacing"/>（縦の間隔）を独立に取る、折り返す横並びパネル。
/// <see cref="StackPanel"/><c> Orientation="Horizontal"</c> は縦の間隔を取れず、
/// <see cref="RelativePanel"/> は横に詰まるときに折り返しを持たない（項目が右へ流れ出す）。
/// </summary>
public sealed class FlowRowPanel : Panel
{
    public double ColumnSpacing { get; set; } = 10;
    public double RowSpacing { get; set; } = 6;

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var child in Children)
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        return Flow(availableSize.Width, arrange: false);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Flow(finalSize.Width, arrange: true);
        return finalSize;
    }

    /// <param name="limit">折り返す幅。<paramref name="arrange"/> なら最終的な幅、測定なら使える幅。</param>
    Size Flow(double limit, bool arrange)
    {
        double x = 0, y = 0, rowHeight = 0;
        double usedWidth = 0;
        int rowStart = 0;
        // Runs one step past the last child; that step only flushes the final row.
        for (int i = 0; i <= Children.Count; i++)
        {
            var last = i == Children.Count;
            var size = last ? default : Children[i].DesiredSize;
            // 非表示の子は折り返しの判定にも行の幅にも数えない。
            var visible = !last && Children[i].Visibility == Visibility.Visible;
            // x > 0 keeps a child wider than limit on its own row instead of opening an empty row
            // before it.
            if (last || (visible && x > 0 && x + size.Width > limit))
            {
                if (arrange) ArrangeRow(rowStart, i, y, rowHeight);
                // x carries one trailing ColumnSpacing, which is removed here. E.g. limit 100,
                // spacing 10, widths 40, 40, 40: x reaches 100, the third child would end at 140
                // and wraps, giving a row width of 90; the last row gives 40, so usedWidth is 90.
                usedWidth = Math.Max(usedWidth, x > 0 ? x - ColumnSpacing : 0);
                if (last) break;
                y += rowHeight + RowSpacing;
                x = 0; rowHeight = 0; rowStart = i;
            }
            if (!visible) continue;
            x += size.Width + ColumnSpacing;
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        return new Size(usedWidth, y + rowHeight);
    }

    void ArrangeRow(int from, int to, double y, double rowHeight)
    {
        double x = 0;
        for (int i = from; i < to; i++)
        {
            var child = Children[i];
            // Hidden children get an empty rect so they take no space.
            if (child.Visibility != Visibility.Visible) { child.Arrange(new Rect()); continue; }
            var size = child.DesiredSize;
            // 行の縦方向で中央に置く。
            child.Arrange(new Rect(x, y + (rowHeight - size.Height) / 2, size.Width, size.Height));
            x += size.Width + ColumnSpacing;
        }
    }
}
