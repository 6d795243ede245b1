/*
 * Shows a window listing the PNG images placed in the world, one row per item with a visibility
 * checkbox, a thumbnail and a name. The constructor builds a fixed layout: a hint line above a
 * scrollable stack. Refresh rebuilds that stack each time it is called. Ticking or clearing a box
 * reports the item's object id and its new checked state through the callback passed to the
 * constructor.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;

namespace PribeZa;

// World object visibility only.
internal sealed class WorldImageListWindow : Window
{
    /// <summary>
    /// Called with (ObjectId, isChecked) whenever the user clicks a row's checkbox; the window only
    /// reports the change and keeps no visibility state itself.
    /// </summary>
    private readonly Action<string, bool> visibilityChanged;
    /// <summary>
    /// Row container that Refresh clears and refills; it sits inside the ScrollViewer in the second
    /// grid row.
    /// </summary>
    private readonly StackPanel list = new() { Spacing = 8 };

    public WorldImageListWindow(Action<string, bool> visibilityChanged)
    {
        this.visibilityChanged = visibilityChanged;
        Title = "ワールドの画像一覧";
        Grid root = new() { Padding = UiStyles.WindowPadding };
        // The auto row holds the hint text and the remaining row gives the scrolling list all
        // leftover height.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(new TextBlock
        {
            Text = "チェックを外すと、ワールドとSpout出力の両方で非表示になります。",
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.TextSecondary,
            Margin = new Thickness(0, 0, 0, 12)
        });
        ScrollViewer scroll = new() { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        Content = root;

        // The window size is set through its AppWindow, which is looked up from the native window
        // handle.
        AppWindow appWindow = AppWindow.GetFromWindowId(
            Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)));
        WindowDpi.ResizeDips(appWindow, 520, 620);
        // Keeps this tool window out of Alt+Tab and the taskbar.
        appWindow.IsShownInSwitchers = false;
        WindowGroup.Register(this);
    }

    public void Refresh(IReadOnlyList<WorldImageListItem> images)
    {
        // Rebuilds from scratch, so earlier rows and their click handlers are dropped before the
        // new list is drawn.
        list.Children.Clear();
        // An empty list shows a single centered placeholder message instead of rows.
        if (images.Count == 0)
        {
            list.Children.Add(new TextBlock
            {
                Text = "配置されているPNG画像はありません。",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 48, 0, 0),
                Foreground = ThemeBrushes.TextSecondary
            });
            return;
        }
        foreach (WorldImageListItem item in images)
        {
            Image thumbnail = new()
            {
                Width = 96,
                Height = 64,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform
            };
            // AssetKey is treated as an absolute local file path, and a thumbnail is attempted
            // only when that file exists.
            if (!string.IsNullOrWhiteSpace(item.AssetKey) && File.Exists(item.AssetKey))
            {
                // If building the Uri or bitmap throws, the row keeps an empty image but is still
                // listed.
                try { thumbnail.Source = new BitmapImage(new Uri(item.AssetKey, UriKind.Absolute)); }
                catch { }
            }
            CheckBox check = new() { IsChecked = item.IsVisible, VerticalAlignment = VerticalAlignment.Center };
            // Click fires only on user interaction, so setting IsChecked above does not echo a
            // change back to the callback.
            check.Click += (_, _) => visibilityChanged(item.ObjectId, check.IsChecked == true);
            Grid row = new()
            {
                ColumnSpacing = 12,
                Padding = new Thickness(8),
                Background = ThemeBrushes.Follow("CardBackgroundFillColorDefaultBrush")
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Columns are checkbox (auto), thumbnail (auto) and a star column that lets the label
            // wrap.
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(check);
            Grid.SetColumn(thumbnail, 1);
            row.Children.Add(thumbnail);
            TextBlock label = new()
            {
                Text = string.IsNullOrWhiteSpace(item.FileName) ? item.ObjectId : item.FileName,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(label, 2);
            row.Children.Add(label);
            list.Children.Add(row);
        }
    }
}

/// <summary>Immutable row data for the world image list.</summary>
internal readonly record struct WorldImageListItem(string ObjectId, string FileName, string AssetKey, bool IsVisible);
