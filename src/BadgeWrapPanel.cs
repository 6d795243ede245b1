/*
 * Lays out badge children left to right, wraps them into rows, and shrinks the whole panel when
 * the content is still too wide. MeasureOverride measures each child at unlimited size and stores
 * visible widths, with hidden children counted as 0. It asks MemberBadgePolicy.LayoutRows for a
 * row index per child, sums the row extents, and sets a self scale from
 * MemberBadgePolicy.FitScale. ArrangeOverride reuses the widths, rows and scale from the last
 * measure pass, so a measure pass must run before arrange.
 */
using Microsoft.UI.Xaml.Controls;
using System.Collections.Generic;

namespace PribeZa
{
    /// <summary>
    /// 成员徽标按自然宽度横向排布，超出可用宽度时换行；
    /// 内容仍超宽时整体缩小以适配。
    /// </summary>
    public sealed class BadgeWrapPanel : Panel
    {
        /// <summary>
        /// Indexed like Children and refilled on every measure; a width of 0 marks a child that is
        /// not Visible, and both RowExtent and arrange skip those children.
        /// </summary>
        private readonly List<double> widths = new();
        private int[] rows = System.Array.Empty<int>();
        private int rowCount;
        private double scale = 1.0;
        /// <summary>
        /// Created only the first time the scale drops below 1, then reused for later scale
        /// changes.
        /// </summary>
        private Microsoft.UI.Xaml.Media.ScaleTransform? scaleTransform;
        private bool singleRow;

        /// <summary>适配缩放应用到容器自身的渲染变换。</summary>
        private void ApplyScale(double value)
        {
            // Scale starts at 1.0, so no transform is attached until the content first needs
            // shrinking; the early return skips reassigning RenderTransform when nothing changed.
            if (value == scale) return;
            scale = value;
            if (scale < 1.0)
            {
                scaleTransform ??= new Microsoft.UI.Xaml.Media.ScaleTransform();
                scaleTransform.ScaleX = scale; scaleTransform.ScaleY = scale;
                RenderTransform = scaleTransform;
            }
            else RenderTransform = null;
        }

        /// <summary>true 时采集区 avatar 紧贴左缘；false 为水平居中（默认）。</summary>
        public bool LeftAligned { get; set; }

        /// <summary>true 时 avatar+名字强制同行、不换行；宽度不足时整体缩放。</summary>
        public bool SingleRow
        {
            get => singleRow;
            // Changing this alters the break width passed to LayoutRows, so row assignment must be
            // measured again.
            set { if (singleRow != value) { singleRow = value; InvalidateMeasure(); } }
        }

        protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
        {
            widths.Clear();
            foreach (var child in Children)
            {
                // An unbounded size makes DesiredSize the child's natural width, which the row
                // breaking depends on.
                child.Measure(new Windows.Foundation.Size(double.PositiveInfinity,
                    double.PositiveInfinity));
                widths.Add(child.Visibility == Microsoft.UI.Xaml.Visibility.Visible
                    ? child.DesiredSize.Width : 0);
            }
            // 换行按槽位可用宽；可用宽无效时取设计宽度。
            double breakWidth = double.IsFinite(availableSize.Width) && availableSize.Width > 0
                ? availableSize.Width : 98.0;
            // SingleRow passes infinity as the break width, but FitScale below still receives
            // breakWidth, so scaling can still shrink a single row that is too wide.
            rows = MemberBadgePolicy.LayoutRows(widths,
                SingleRow ? double.PositiveInfinity : breakWidth,
                2.0, out rowCount);

            double contentW = 0, contentH = 0;
            for (int row = 0; row < rowCount; row++)
            {
                RowExtent(row, out double rw, out double rh);
                contentW = System.Math.Max(contentW, rw);
                // Rows are stacked with a 2.0 gap, so two rows 20 high give a content height of
                // 42.
                contentH += rh + (row > 0 ? 2.0 : 0);
            }
            // 自身缩放：宽度不足 → 整体自适应缩小。
            ApplyScale(MemberBadgePolicy.FitScale(contentW, breakWidth));
            // The panel reports its scaled size, so the parent reserves only the shrunk footprint.
            return new Windows.Foundation.Size(contentW * scale, contentH * scale);
        }

        protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
        {
            // If children were added or removed since the last measure, the stored per-child
            // arrays no longer line up, so arrange does nothing.
            if (rows.Length != Children.Count || widths.Count != Children.Count)
                return finalSize;
            // 子元素在缩放前的布局槽里排布，再整体缩放到 finalSize 内。
            double slotW = finalSize.Width / scale;
            double y = 0;
            for (int row = 0; row < rowCount; row++)
            {
                RowExtent(row, out double rw, out double rh);
                // With a 100-wide slot and a 72-wide row, the row starts at 14.
                double startX = LeftAligned ? 0 : (slotW - rw) / 2;   // 行内水平居中
                bool first = true;
                for (int i = 0; i < Children.Count; i++)
                {
                    var child = Children[i];
                    if (rows[i] != row || widths[i] <= 0) continue;
                    if (!first) startX += 2.0;
                    child.Arrange(new Windows.Foundation.Rect(startX, y,
                        child.DesiredSize.Width, rh));
                    startX += child.DesiredSize.Width;
                    first = false;
                }
                y += rh + 2.0;
            }
            // Hidden badges get an empty rect so they keep no position from an earlier layout.
            for (int i = 0; i < Children.Count; i++)   // 隐藏徽标不占位
                if (widths[i] <= 0)
                    Children[i].Arrange(new Windows.Foundation.Rect(0, 0, 0, 0));
            return finalSize;
        }

        /// <summary>
        /// Adds the visible widths in the row plus 2.0 between neighbours, so widths of 30 and 40
        /// give 72, and takes the tallest DesiredSize as the row height.
        /// </summary>
        private void RowExtent(int row, out double width, out double height)
        {
            width = 0; height = 0;
            bool first = true;
            for (int i = 0; i < Children.Count; i++)
            {
                if (rows[i] != row || widths[i] <= 0) continue;
                width += widths[i] + (first ? 0 : 2.0);
                height = System.Math.Max(height, Children[i].DesiredSize.Height);
                first = false;
            }
        }
    }
}
