/*
 * Lays out member cards in equal-width columns that wrap to the available width. MeasureOverride
 * measures each child at the column width and stores its height in reusable arrays. It then asks
 * RoomLayoutPolicy for a column count and for each item's top and row height. ArrangeOverride
 * places children from those arrays, so it depends on a measure pass over the same number of
 * children.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace PribeZa;

/// <summary>参加者リストの並び。欄の数は画面の幅で変わる。</summary>
/// <remarks>
/// <see cref="RoomLayoutPolicy.ResolveWrapColumns"/> で列数を決める。
/// </remarks>
public sealed class MemberWrapPanel : Panel
{
    /// <summary>
    /// The NaN default means no fixed width: one column stretched to the available width.
    /// </summary>
    public static readonly DependencyProperty ItemWidthProperty =
        DependencyProperty.Register(
            nameof(ItemWidth), typeof(double), typeof(MemberWrapPanel),
            new PropertyMetadata(double.NaN, OnItemWidthChanged));

    public double ItemWidth
    {
        get => (double)GetValue(ItemWidthProperty);
        set => SetValue(ItemWidthProperty, value);
    }

    /// <summary>直近の測定で決まった列数。</summary>
    public int Columns => columns;

    private int measuredCount;
    private double[] desired = Array.Empty<double>();
    private double[] heights = Array.Empty<double>();
    private double[] tops = Array.Empty<double>();
    private int columns = 1;
    private double itemWidth;

    /// <summary><c>MemberCard</c> のルート <c>Grid</c> の <c>Tag</c>。
    /// 末尾の高さを数えるときの目印 (<see cref="TailHeightOf"/>)。</summary>
    internal const string CardRootTag = "MemberCardRoot";

    private static void OnItemWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((MemberWrapPanel)d).InvalidateMeasure();

    protected override Size MeasureOverride(Size availableSize)
    {
        int n = Children.Count;
        // The buffers only grow, so later passes with fewer children reuse the larger arrays
        // through spans cut to n.
        if (desired.Length < n)
        {
            desired = new double[n];
            heights = new double[n];
            tops = new double[n];
        }

        double w = ItemWidth;
        // Only a positive finite value counts as fixed; zero, negative, NaN and infinity all fall
        // back to one column.
        bool fixedWidth = w > 0 && double.IsFinite(w);
        if (!fixedWidth)
            w = double.IsFinite(availableSize.Width) && availableSize.Width > 0
                ? availableSize.Width
                : double.PositiveInfinity;

        double natural = 0;
        for (int i = 0; i < n; i++)
        {
            var child = Children[i];
            // Height is unconstrained so each child reports its full natural height.
            child.Measure(new Size(w, double.PositiveInfinity));
            desired[i] = child.DesiredSize.Height;
            natural = Math.Max(natural, child.DesiredSize.Width);
        }

        // Without a finite available width or a fixed item width, the widest child sets the column
        // width.
        if (double.IsInfinity(w)) w = natural;
        itemWidth = w;
        columns = fixedWidth
            ? RoomLayoutPolicy.ResolveWrapColumns(availableSize.Width, w)
            : 1;
        measuredCount = n;

        // The tail height is taken from the first child only and applied to the whole layout.
        double tail = n > 0 ? TailHeightOf(Children[0]) : 0;
        double height = RoomLayoutPolicy.LayoutWrapRows(
            desired.AsSpan(0, n), columns, heights.AsSpan(0, n), tops.AsSpan(0, n), tail);
        // 行の実幅。使う列の分だけにし、使える幅を超えない。
        double lineWidth = n == 0 ? 0 : Math.Min(n, columns) * w;
        if (double.IsFinite(availableSize.Width))
            lineWidth = Math.Min(lineWidth, availableSize.Width);
        return new Size(lineWidth, height);
    }

    /// <summary>カードのルート <c>Grid</c> の 2 番目の子が表示中なら、その高さ。</summary>
    internal static double TailHeightOf(UIElement child)
    {
        // The result is 0 unless the child is a ContentControl whose template root Grid carries
        // CardRootTag and has at least two children, with the second one visible.
        if (child is not ContentControl { ContentTemplateRoot: Grid card })
            return 0;
        if (card.Tag is not string tag || tag != CardRootTag || card.Children.Count < 2)
            return 0;
        var activity = card.Children[1];
        if (activity.Visibility != Visibility.Visible) return 0;
        return Math.Max(0, activity.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        int n = Children.Count;
        // If children changed since the last measure, the stored arrays no longer match, so
        // arranging is skipped until the next measure.
        if (n != measuredCount) return finalSize;
        for (int i = 0; i < n; i++)
        {
            // For example, with 3 columns of 200 px, item 4 lands in column 1 at x = 200, and its
            // y comes from tops.
            double col = (i % columns) * itemWidth;
            Children[i].Arrange(new Rect(col, tops[i], itemWidth, heights[i]));
        }
        return finalSize;
    }
}
