/*
 * Scene summaries come in through the refresh callback and are sorted against the saved id order.
 * Rebuild then makes one row per scene, with a select button, up and down buttons, and a thumbnail
 * that loads in the background. Rebuild runs again after every refresh, every reorder, and at the
 * start and end of each switch, so the enabled state of the buttons follows the worlds array and
 * the switching flag. The closed flag stops async continuations from touching the UI once the
 * window has gone. Only one switch runs at a time.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace PribeZa;

/// <summary>
/// The world owner's scene list: each saved scene with its thumbnail; a click switches to it with the
/// chosen transition, and the arrows change the order, which is saved at once.
/// </summary>
internal sealed class WorldSceneSwitcherWindow : Window
{
    private readonly Func<Task<CloudApiClient.WorldSummary[]>> refresh;
    private readonly Func<CloudApiClient.WorldSummary, WorldSceneSwitchOptions, Task> switchScene;
    private readonly Func<CloudApiClient.WorldSummary, Task<string?>> loadThumbnail;
    private readonly Func<string> currentWorldId;
    private readonly Func<IReadOnlyList<string>> loadOrder;
    private readonly Action<IReadOnlyList<string>> saveOrder;
    private readonly StackPanel rows = new() { Spacing = 6 };
    private readonly ComboBox transition = new() { MinWidth = 150 };
    private readonly TextBlock status = new();
    private CloudApiClient.WorldSummary[] worlds = [];
    /// <summary>
    /// True while a switchScene call is awaited; Rebuild reads it to disable every select button,
    /// and SwitchAsync returns at once while it is set.
    /// </summary>
    private bool switching;
    /// <summary>
    /// Set by the closed hook and never cleared; each continuation after an await checks it before
    /// writing to status or images.
    /// </summary>
    private bool closed;

    public WorldSceneSwitcherWindow(
        Func<Task<CloudApiClient.WorldSummary[]>> refresh,
        Func<CloudApiClient.WorldSummary, WorldSceneSwitchOptions, Task> switchScene,
        Func<CloudApiClient.WorldSummary, Task<string?>> loadThumbnail,
        Func<string> currentWorldId,
        Func<IReadOnlyList<string>> loadOrder,
        Action<IReadOnlyList<string>> saveOrder)
    {
        this.refresh = refresh;
        this.switchScene = switchScene;
        this.loadThumbnail = loadThumbnail;
        this.currentWorldId = currentWorldId;
        this.loadOrder = loadOrder;
        this.saveOrder = saveOrder;
        Title = "シーン切替";
        foreach (WorldVisualTransitionChoice choice in WorldVisualTransitions.All)
            transition.Items.Add(new ComboBoxItem { Content = choice.DisplayName, Tag = choice.Value });
        // FindIndex gives -1 when CrossFade is not among the choices, and Math.Max turns that into
        // index 0.
        transition.SelectedIndex = Math.Max(0, WorldVisualTransitions.All.ToList().FindIndex(x => x.Value == WorldVisualTransition.CrossFade));
        var refreshButton = new Button { Content = "シーン一覧を更新" };
        refreshButton.Click += async (_, _) => await RefreshAsync();
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        controls.Children.Add(new TextBlock { Text = "切替:", VerticalAlignment = VerticalAlignment.Center });
        controls.Children.Add(transition);
        controls.Children.Add(refreshButton);
        var content = new Grid { Padding = new Thickness(16), RowSpacing = 8 };
        content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        content.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        content.RowDefinitions.Add(new() { Height = GridLength.Auto });
        content.Children.Add(controls);
        var scroller = new ScrollViewer { Content = rows };
        Grid.SetRow(scroller, 1);
        content.Children.Add(scroller);
        Grid.SetRow(status, 2);
        content.Children.Add(status);
        Content = content;
        WindowEventHooks.AddClosed(this, (_, _) => closed = true);
    }

    public async Task RefreshAsync()
    {
        if (closed) return;
        status.Text = "シーン一覧を取得しています...";
        try
        {
            var items = await refresh();
            // The window may have closed while refresh was pending; returning here leaves the
            // controls untouched.
            if (closed) return;
            // loadOrder is read on every refresh, so an order saved by Move also applies to newly
            // fetched lists.
            worlds = Order(items, loadOrder());
            Rebuild();
            status.Text = worlds.Length == 0 ? "保存済みシーンはありません。" : $"{worlds.Length} シーン";
        }
        catch (Exception ex)
        {
            // A failure anywhere in the try, including Order or Rebuild, shows its message here
            // instead of escaping the click handler.
            if (!closed) status.Text = "シーン一覧を取得できませんでした: " + ex.Message;
        }
    }

    // Scenes named in the saved order come first, in that order; the rest follow as listed.
    private static CloudApiClient.WorldSummary[] Order(IEnumerable<CloudApiClient.WorldSummary> items, IReadOnlyList<string> order)
    {
        var ids = order.ToList();
        // Sort key: a saved id gets its position in the order, and an unknown one gets ids.Count
        // plus its listed index. For example, order [b, a] and items [a, c, b] give the keys a=1,
        // c=3, b=0, so the result is b, a, c.
        return [.. items.Select((world, index) => (world, index))
            .OrderBy(x => ids.IndexOf(x.world.Id) is var at && at >= 0 ? at : ids.Count + x.index)
            .Select(x => x.world)];
    }

    private void Rebuild()
    {
        rows.Children.Clear();
        var currentId = currentWorldId();
        for (var index = 0; index < worlds.Length; index++)
        {
            var world = worlds[index];
            // A per-row copy of the loop index, so each up and down handler moves its own row and
            // not the loop's final value.
            var at = index;
            // The current id is read once per rebuild and compared ordinally; the matching row
            // gets the dot prefix.
            var current = string.Equals(world.Id, currentId, StringComparison.Ordinal);
            var thumbnail = new Image { Width = 96, Height = 54 };
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            label.Children.Add(thumbnail);
            label.Children.Add(new TextBlock
            {
                Text = (current ? "● " : "") + WorldItemRules.DisplayText(world.Name),
                VerticalAlignment = VerticalAlignment.Center,
            });
            var select = new Button { Content = label, IsEnabled = !switching, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            select.Click += async (_, _) => await SwitchAsync(world);
            var up = new Button { Content = "↑", IsEnabled = at > 0 };
            up.Click += (_, _) => Move(at, -1);
            var down = new Button { Content = "↓", IsEnabled = at < worlds.Length - 1 };
            down.Click += (_, _) => Move(at, 1);
            var row = new Grid { ColumnSpacing = 4 };
            row.ColumnDefinitions.Add(new());
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            row.Children.Add(select);
            Grid.SetColumn(up, 1);
            row.Children.Add(up);
            Grid.SetColumn(down, 2);
            row.Children.Add(down);
            rows.Children.Add(row);
            // Each row starts its load without awaiting it, so the rows appear before any
            // thumbnail arrives.
            TaskExtensions.Forget(LoadThumbnailAsync(world, thumbnail), "WorldSceneSwitcherWindow.LoadThumbnail");
        }
    }

    private async Task LoadThumbnailAsync(CloudApiClient.WorldSummary world, Image target)
    {
        var path = await loadThumbnail(world);
        // A null or empty path leaves the image blank; otherwise the path must be valid as an
        // absolute Uri.
        if (closed || string.IsNullOrEmpty(path)) return;
        target.Source = new BitmapImage(new Uri(path));
    }

    private void Move(int index, int step)
    {
        // A neighbour outside the list is ignored, which matches the disabled arrow on the first
        // and last rows.
        var other = index + step;
        if (other < 0 || other >= worlds.Length) return;
        (worlds[index], worlds[other]) = (worlds[other], worlds[index]);
        // The whole id list is saved after each swap, so the next refresh sorts every listed scene
        // by it.
        saveOrder([.. worlds.Select(world => world.Id)]);
        Rebuild();
    }

    private async Task SwitchAsync(CloudApiClient.WorldSummary world)
    {
        if (switching) return;
        // Clicking the current scene only reports it, with no switch and no rebuild.
        if (string.Equals(world.Id, currentWorldId(), StringComparison.Ordinal))
        {
            status.Text = "「" + WorldItemRules.DisplayText(world.Name) + "」は現在のシーンです";
            return;
        }
        switching = true;
        status.Text = "「" + WorldItemRules.DisplayText(world.Name) + "」を準備しています...";
        // Rebuild now so every select button shows as disabled while the switch is pending.
        Rebuild();
        try
        {
            // CrossFade is used when the selection is missing or not a transition. The 0.6 seconds
            // become zero in EffectiveDurationSeconds for a cut.
            var chosen = transition.SelectedItem is ComboBoxItem { Tag: WorldVisualTransition value } ? value : WorldVisualTransition.CrossFade;
            await switchScene(world, new WorldSceneSwitchOptions(chosen, 0.6));
            if (!closed) status.Text = "「" + WorldItemRules.DisplayText(world.Name) + "」へ切り替えました";
        }
        catch (Exception ex)
        {
            if (!closed) status.Text = "切り替えできませんでした: " + ex.Message;
        }
        finally
        {
            // Resetting in finally re-enables the buttons even after a failed switch, and the
            // closing Rebuild moves the current-scene dot.
            switching = false;
            if (!closed) Rebuild();
        }
    }
}
