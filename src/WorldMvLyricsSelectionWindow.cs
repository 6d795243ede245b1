using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>
/// The window where an MV lyrics item's effects (or fonts) are switched on and off, in its plainest
/// form: a filter, "all" / "none" buttons and a check box per entry. It only reports what was
/// clicked; the settings window owns the choice and pushes the entries back with SetItems.
/// </summary>
internal sealed class WorldMvLyricsSelectionWindow : Window
{
    private readonly StackPanel list = new() { Spacing = 2 };
    private readonly ComboBox filterBox = new();
    private IReadOnlyList<(string Name, bool On, bool Added)> items = Array.Empty<(string, bool, bool)>();
    private WorldMvLyricsSelectionFilter filter = WorldMvLyricsSelectionFilter.All;
    private bool pushing;

    /// <summary>An entry's check box was clicked (its index in the items).</summary>
    public event Action<int>? Toggled;
    public event Action? AllRequested;
    public event Action? NoneRequested;

    /// <summary>While this answers true the window does not close (nothing chosen).</summary>
    public Func<bool>? CloseBlocked { get; set; }

    /// <summary>Whether the window was placed already (then it stays where it is).</summary>
    public bool HasSavedPosition { get; private set; }

    public bool IsDisposed { get; private set; }

    public WorldMvLyricsSelectionWindow(WorldMvLyricsSelectionKind kind)
    {
        Title = kind == WorldMvLyricsSelectionKind.Effects ? "使う演出" : "使う書体";
        foreach (var name in new[] { "すべて", "使う", "使わない", "追加されたもの" }) filterBox.Items.Add(name);
        filterBox.SelectedIndex = 0;
        filterBox.SelectionChanged += (_, _) =>
        {
            if (filterBox.SelectedIndex >= 0) SetFilter((WorldMvLyricsSelectionFilter)filterBox.SelectedIndex);
        };
        var all = new Button { Content = "すべて使う" };
        all.Click += (_, _) => AllRequested?.Invoke();
        var none = new Button { Content = "すべて外す" };
        none.Click += (_, _) => NoneRequested?.Invoke();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        bar.Children.Add(filterBox);
        bar.Children.Add(all);
        bar.Children.Add(none);
        var root = new Grid { Padding = new Thickness(12), RowSpacing = 8 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(bar);
        var scroll = new ScrollViewer { Content = list };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        Content = root;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(360, 560));
        AppWindow.Closing += (_, e) =>
        {
            if (CloseBlocked?.Invoke() == true) e.Cancel = true;
        };
        Closed += (_, _) => IsDisposed = true;
    }

    /// <summary>The entries (name, whether on, whether added since the item was saved), in order.</summary>
    public void SetItems(IReadOnlyList<(string Name, bool On, bool Added)> entries)
    {
        items = entries;
        Rebuild();
    }

    public void SetFilter(WorldMvLyricsSelectionFilter next)
    {
        filter = next;
        if (filterBox.SelectedIndex != (int)next) filterBox.SelectedIndex = (int)next;
        Rebuild();
    }

    /// <summary>Puts the window to the right of owner (lower down when another is there already).</summary>
    public void PlaceBeside(Window owner, bool shifted)
    {
        var at = owner.AppWindow.Position;
        var size = owner.AppWindow.Size;
        AppWindow.Move(new Windows.Graphics.PointInt32(at.X + size.Width, at.Y + (shifted ? 80 : 0)));
        HasSavedPosition = true;
    }

    private void Rebuild()
    {
        pushing = true;
        list.Children.Clear();
        for (int i = 0; i < items.Count; i++)
        {
            var (name, on, added) = items[i];
            bool shown = filter switch
            {
                WorldMvLyricsSelectionFilter.On => on,
                WorldMvLyricsSelectionFilter.Off => !on,
                WorldMvLyricsSelectionFilter.Added => added,
                _ => true,
            };
            if (!shown) continue;
            int index = i;
            var box = new CheckBox { Content = added ? name + " (新)" : name, IsChecked = on };
            box.Click += (_, _) => { if (!pushing) Toggled?.Invoke(index); };
            list.Children.Add(box);
        }
        pushing = false;
    }
}
