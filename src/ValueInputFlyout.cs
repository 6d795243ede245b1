/*
 * Builds a small numeric-entry flyout above an anchor element, plus a transparent frame that makes
 * value previews clickable. The caller supplies parsing and committing. Input is parsed on OK or
 * Enter; a null result shows an inline error and keeps the flyout open, and a parsed value is
 * committed before the flyout closes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

internal static class ValueInputFlyout
{
    // 数値プレビュークリックの直接入力フライアウト
    public static void Show(FrameworkElement anchor, string? hint, string initial, Func<string, double?> parse, Action<double> commit)
    {
        var input = new TextBox { Text = initial, Width = 110, TextAlignment = TextAlignment.Right };
        var error = new TextBlock { FontSize = 11, Foreground = ThemeBrushes.Danger, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        var ok = new Button { Content = "OK", MinWidth = 64 };
        Flyout? flyout = null;
        // flyout is assigned before ShowAt, and Commit runs only from the flyout's own controls,
        // so it finds flyout already set.
        void Commit()
        {
            var value = parse(input.Text ?? "");
            if (value == null) { error.Text = "数値を入力してください。"; error.Visibility = Visibility.Visible; input.SelectAll(); return; }
            commit(value.Value);
            flyout!.Hide();
        }
        ok.Click += (_, _) => Commit();
        // Marking Enter as handled stops the key from being processed further once the value is
        // committed.
        input.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter) { e.Handled = true; Commit(); } };
        var panel = new StackPanel { Spacing = 6, MinWidth = 110 };
        panel.Children.Add(new TextBlock { Text = hint, FontSize = 11, Opacity = 0.7 });
        panel.Children.Add(input);
        panel.Children.Add(error);
        panel.Children.Add(ok);
        flyout = new Flyout { Content = panel, Placement = FlyoutPlacementMode.Top };
        // 開いたら入力欄へフォーカスして文字を全選択して置く。
        flyout.Opened += (_, _) => { input.Focus(FocusState.Programmatic); input.SelectAll(); };
        flyout.ShowAt(anchor);
    }

    // 数値プレビューを直接入力させず、クリック可能な枠で包む。
    public static Border WrapAsClickable(TextBlock valueText, string toolTip)
    {
        // A transparent brush, rather than no background, lets the whole padded frame receive
        // pointer input; no click handler is attached here.
        var border = new Border { Child = valueText, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), CornerRadius = UiStyles.ControlCorner, Padding = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center };
        ToolTipService.SetToolTip(border, toolTip);
        return border;
    }
}
