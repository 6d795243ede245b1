/*
 * Builds a panel of avatar buttons from AvatarLibrary.Items and rebuilds it whenever the library
 * raises Changed, until the panel is unloaded. Each button shows a thumbnail or an initial, and
 * the active avatar gets a thicker blue border and a tooltip suffix. A click calls SwitchAsync,
 * which asks the library to switch and then notifies world registration. AvatarMenuItem is a
 * separate plain data type for a menu tree of items, separators and submenus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace PribeZa;

// アプリ内アバター切替ストリップ。ライブラリの全アバターを1行7つ(7つ超は
// 2行目へ折り返す)のグリッドで表示する。
// 列幅は中身任せ(Auto)で、固定サイズのボタンを間隔"だけ"空けて詰めて並べる。
//
// DesiredHeight にはストリップ自身の内側余白(上下各4)とキャプションの高さも
// 含めてある。
internal sealed class AvatarSwitchStrip
{
    private const int Columns = 7;
    private const int ButtonSize = 52;
    private const int Spacing = 6;
    private const int Padding = 4;
    private const int CaptionHeight = 18;

    private readonly Grid grid;
    /// <summary>
    /// Set once in the constructor from the item count at that moment, and reused by later
    /// rebuilds, so the grid and DesiredHeight keep their first size.
    /// </summary>
    private readonly int rows;

    public FrameworkElement Root { get; }

    /// <summary>
    /// With 2 rows this is 18 + 2*52 + 1*6 + 4*2 = 136.
    /// </summary>
    public double DesiredHeight =>
        CaptionHeight + rows * ButtonSize + (rows - 1) * Spacing + Padding * 2;

    // 外枠(StackPanel)の外寸 = 内側総和 + Padding(StackPanel の Padding: 上下左右各 4)。
    public static double WidthFor() => Columns * ButtonSize + (Columns - 1) * Spacing + Padding * 2;

    public AvatarSwitchStrip()
    {
        var items = AvatarLibrary.Items;
        // Ceiling division with a floor of one row: 9 items give (9+6)/7 = 2 rows, and an empty
        // library still gets 1 row.
        rows = Math.Max(1, (items.Count + Columns - 1) / Columns);

        grid = new Grid { ColumnSpacing = Spacing, RowSpacing = Spacing };
        for (int c = 0; c < Columns; c++)
        {
            // Auto columns around fixed 52-wide buttons make the grid 7*52 + 6*6 = 400 wide, or
            // 408 with padding, which is what WidthFor returns.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }
        for (int i = 0; i < rows; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        var caption = new TextBlock
        {
            Text = "アバター切替",
            FontSize = 12,
            Height = CaptionHeight,
            Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0xC8, 0xC8, 0xC8)),
        };
        var stack = new StackPanel { Padding = new Thickness(Padding), Spacing = 0 };
        stack.Children.Add(caption);
        stack.Children.Add(grid);
        Root = stack;

        Build(items);
        AvatarLibrary.Changed += OnLibraryChanged;
        // Detaching on Unloaded stops the library's event from calling Build on a strip that has
        // left the visual tree.
        stack.Unloaded += (_, _) => AvatarLibrary.Changed -= OnLibraryChanged;
    }

    private void OnLibraryChanged() => Build(AvatarLibrary.Items);

    private void Build(IReadOnlyList<AvatarLibraryItem> items)
    {
        // Clearing first makes each rebuild replace every button instead of appending to the old
        // ones.
        grid.Children.Clear();
        // Items beyond the fixed capacity are not shown: with 2 rows, a library that grows to 15
        // items shows only the first 14.
        int total = Math.Min(items.Count, rows * Columns);
        for (int i = 0; i < total; i++)
        {
            var button = CreateButton(items[i]);
            // Row-major placement: index 8 lands in column 1 of row 1.
            Grid.SetColumn(button, i % Columns);
            Grid.SetRow(button, i / Columns);
            grid.Children.Add(button);
        }
    }

    private static Button CreateButton(AvatarLibraryItem item)
    {
        var button = new Button
        {
            Width = ButtonSize,
            Height = ButtonSize,
            Padding = new Thickness(2),
            CornerRadius = UiStyles.ControlCorner,
            BorderThickness = new Thickness(item.IsActive ? 2 : 1),
            BorderBrush = item.IsActive
                ? new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0x4C, 0xC2, 0xFF))
                : new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(64, 255, 255, 255)),
            Content = CreateThumbnail(item),
        };
        ToolTipService.SetToolTip(button, item.IsActive ? $"{item.Name} (使用中)" : item.Name);
        // Copying the Id into a local ties the click to the item as it was when this button was
        // built.
        string id = item.Id;
        // The returned message is not used here; the task goes to Forget with a label.
        button.Click += (_, _) => SwitchAsync(id).Forget("AvatarSwitchStrip.Switch");
        return button;
    }

    internal static async Task<string> SwitchAsync(string id)
    {
        try
        {
            string message = await AvatarLibrary.SwitchToAsync(id, default(CancellationToken));
            // Runs only after SwitchToAsync returns; if the switch throws, this notification is
            // skipped.
            WorldVrmRegistration.NotifySelfChanged();
            return message;
        }
        catch (OperationCanceledException)
        {
            return "アバターの切り替えを取りやめました";
        }
        catch (Exception e)
        {
            // Any other failure is logged and turned into a message carrying the exception text,
            // so callers get a string instead of an exception.
            AppLog.Error("Avatar", "switch avatar failed", e);
            return "アバターを切り替えられませんでした: " + e.Message;
        }
    }

    internal static FrameworkElement CreateThumbnail(AvatarLibraryItem item, int size = 44)
    {
        try
        {
            if (File.Exists(item.Path))
            {
                // Decodes at twice the display width, 88 pixels for the default size of 44.
                var bitmap = new BitmapImage { DecodePixelWidth = size * 2, UriSource = new Uri(item.Path) };
                return new Image
                {
                    Width = size,
                    Height = size,
                    Source = bitmap,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
            }
        }
        catch (Exception)
        {
        }

        // Also reached when the file is missing or the try block throws. It shows the name's first
        // character at half the size (22 for 44), or "?" for an empty name.
        return new TextBlock
        {
            Text = item.Name.Length > 0 ? item.Name.Substring(0, 1) : "?",
            FontSize = size / 2.0,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
}

// アバター切替メニューの項目。区切り線・サブメニューも表せる最小表現。
internal sealed class AvatarMenuItem
{
    public int Id;
    public string Text = "";
    public bool Checked;
    public bool Enabled = true;
    public bool Separator;
    /// <summary>
    /// Null for plain items and separators; Sub sets it and leaves Id at 0.
    /// </summary>
    public List<AvatarMenuItem>? Children;

    public static AvatarMenuItem Sep() => new() { Separator = true };

    public static AvatarMenuItem Item(int id, string text, bool isChecked = false, bool enabled = true) =>
        new() { Id = id, Text = text, Checked = isChecked, Enabled = enabled };

    public static AvatarMenuItem Sub(string text, List<AvatarMenuItem> children) =>
        new() { Text = text, Children = children };
}
