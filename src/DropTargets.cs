using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

/// <summary>
/// Makes the drop areas of a window take drags: an element with AllowDrop only gets drag events
/// where it is hit-testable, so one without a background gets a transparent one. The pass is
/// noted in the drag-and-drop diagnostics.
/// </summary>
internal static class DropTargets
{
    public static void EnableAll(DependencyObject root, string area)
    {
        int targets = 0, painted = 0;
        Walk(root, ref targets, ref painted);
        DragDropDiagnostics.Record($"drop-targets area={area} targets={targets} painted={painted}");
    }

    private static void Walk(DependencyObject node, ref int targets, ref int painted)
    {
        if (node is UIElement { AllowDrop: true })
        {
            targets++;
            var clear = new SolidColorBrush(Colors.Transparent);
            switch (node)
            {
                case Panel p when p.Background == null: p.Background = clear; painted++; break;
                case Border b when b.Background == null: b.Background = clear; painted++; break;
                case Control c when c.Background == null: c.Background = clear; painted++; break;
            }
        }
        int n = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < n; i++) Walk(VisualTreeHelper.GetChild(node, i), ref targets, ref painted);
    }
}
