/*
 * Regroups a panel's children into cards. Each child accepted by isHeader starts a new StackPanel
 * inside a Border styled with SettingsCardStyle, and later children join that card until the next
 * header. Children before the first header stay on the page itself. Each card's Border copies its
 * header's visibility now and on every later change.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

internal static class SectionCardLayout
{
    public static void Apply(Panel page, Func<UIElement, bool> isHeader, double spacing = 12)
    {
        var cardStyle = (Style)Application.Current.Resources["SettingsCardStyle"];
        // Children are copied out and cleared first, because an element cannot be added to a new
        // parent while it is still in the page.
        var children = page.Children.ToArray();
        page.Children.Clear();

        StackPanel? card = null;
        foreach (var child in children)
        {
            if (isHeader(child))
            {
                if (child is FrameworkElement fe) fe.Margin = new Thickness(0);
                card = new StackPanel { Spacing = spacing };
                var border = new Border { Style = cardStyle, Child = card, Visibility = child.Visibility };
                child.RegisterPropertyChangedCallback(UIElement.VisibilityProperty,
                    (sender, _) => border.Visibility = ((UIElement)sender).Visibility);
                card.Children.Add(child);
                page.Children.Add(border);
            }
            else if (card is not null)
            {
                card.Children.Add(child);
            }
            else
            {
                page.Children.Add(child);
            }
        }
    }

    public static bool IsSubtitleHeader(UIElement element) =>
        element is TextBlock tb &&
        Application.Current.Resources.TryGetValue("SubtitleTextBlockStyle", out var style) &&
        ReferenceEquals(tb.Style, style);
}
