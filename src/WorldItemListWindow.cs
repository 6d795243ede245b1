/*
 * A tool window that lists world items and images with the topmost object first, giving each row a
 * visibility checkbox, a right-click menu and drag reordering, and reporting every user action
 * through the six callbacks given to the constructor. Refresh compares incoming entries with
 * lastEntries and then either only reapplies the selection, rewrites the existing rows in place,
 * or rebuilds every row. selectedObject mirrors the world selection, and updatingItems stops
 * programmatic list changes from echoing back to objectSelected. While a drag is running,
 * refreshes are parked in pendingEntries and replayed after the drop has been reported.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;

namespace PribeZa;

/// <summary>ワールドに置かれているオブジェクト（工作物と画像）の一覧。チェックで表示／非表示を切り替える。</summary>
internal sealed class WorldItemListWindow : Window
{
    /// <summary>
    /// Receives the row's object and the checkbox state after the user's click.
    /// </summary>
    private readonly Action<WorldObjectRef, bool> visibilityChanged;
    private readonly Action<WorldObjectRef> objectSelected;
    /// <summary>
    /// Receives the object and a point in screen pixels, converted by ClientPointToScreen.
    /// </summary>
    private readonly Action<WorldObjectRef, int, int> contextMenuRequested;
    /// <summary>
    /// The index is the dropped row's position in the displayed list, where 0 is the top row; it is
    /// not an index into the entries.
    /// </summary>
    private readonly Action<WorldObjectRef, int> reordered;
    private readonly Action addItemRequested;
    private readonly Action addImageRequested;
    private readonly ListView list;
    private readonly nint hwnd;
    /// <summary>
    /// True while code changes Items or SelectedIndex, so OnSelectionChanged ignores the resulting
    /// events.
    /// </summary>
    private bool updatingItems;
    private WorldObjectRef selectedObject = WorldObjectRef.None;
    /// <summary>
    /// Holds only the newest entries received during a drag, because each new call overwrites it;
    /// null means nothing is waiting.
    /// </summary>
    private WorldItemListEntry[] pendingEntries;
    private bool dragging;
    /// <summary>
    /// A copy kept in the caller's bottom-first order, compared by SameEntries and
    /// TryUpdateRowsInPlace.
    /// </summary>
    private WorldItemListEntry[] lastEntries = [];

    public WorldItemListWindow(
        Action<WorldObjectRef, bool> visibilityChanged,
        Action<WorldObjectRef> objectSelected,
        Action<WorldObjectRef, int, int> contextMenuRequested,
        Action<WorldObjectRef, int> reordered,
        Action addItemRequested,
        Action addImageRequested)
    {
        this.visibilityChanged = visibilityChanged;
        this.objectSelected = objectSelected;
        this.contextMenuRequested = contextMenuRequested;
        this.reordered = reordered;
        this.addItemRequested = addItemRequested;
        this.addImageRequested = addImageRequested;

        Title = "ワールドのアイテム・画像一覧";

        // Item clicks are off, so user selection reaches the world only through SelectionChanged.
        list = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            IsItemClickEnabled = false,
            CanDragItems = true,
            CanReorderItems = true,
            AllowDrop = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // 行をリストの横幅いっぱいに伸ばす
        var rowStyle = new Style(typeof(ListViewItem));
        rowStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        list.ItemContainerStyle = rowStyle;
        // Passing true makes the handler run even when a child element has already marked the
        // right tap as handled.
        list.AddHandler(UIElement.RightTappedEvent, new RightTappedEventHandler(OnListRightTapped), true);
        list.SelectionChanged += OnSelectionChanged;
        // Cleared in OnDragItemsCompleted; while it is set, Refresh only stores entries.
        list.DragItemsStarting += (_, __) => dragging = true;
        list.DragItemsCompleted += OnDragItemsCompleted;

        var addItemButton = new Button { Content = "アイテム追加..." };
        addItemButton.Click += (_, __) => addItemRequested();
        var addImageButton = new Button { Content = "画像追加..." };
        addImageButton.Click += (_, __) => addImageRequested();
        var addButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 12)
        };
        addButtons.Children.Add(addItemButton);
        addButtons.Children.Add(addImageButton);

        // Three rows: the help text, the add buttons, and the list, which fills the remaining
        // height.
        var panel = new Grid { Padding = UiStyles.WindowPadding };
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition());
        panel.Children.Add(new TextBlock
        {
            Text = "アイテムと画像を重なり順で並べています。名前を押すとワールドで選択され、上下にドラッグすると重なり順が変わります。右クリックでメニュー、チェックを外すとワールドとSpout出力の両方で非表示になります。",
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.TextSecondary,
            Margin = new Thickness(0, 0, 0, 12)
        });
        Grid.SetRow(addButtons, 1);
        panel.Children.Add(addButtons);
        Grid.SetRow(list, 2);
        panel.Children.Add(list);
        Content = panel;

        // The handle is kept for the DPI lookup and client-to-screen conversion used by the
        // context menu.
        hwnd = WindowNative.GetWindowHandle(this);
        var appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(hwnd));
        WindowDpi.ResizeDips(appWindow, 520, 640);
        appWindow.IsShownInSwitchers = false;
        WindowGroup.Register(this);
    }

    /// <summary>上にあるものが上（リストで上に置く）の順で並べる。非表示でもアイテムと画像は一覧に残す。</summary>
    public void Refresh(IReadOnlyList<WorldItemListEntry> entries)
    {
        // ドラッグ中に一覧を作り直すとドロップが取りこぼされる。
        if (dragging)
        {
            // Copied, so later changes the caller makes to its list do not affect the replay.
            pendingEntries = entries.ToArray();
            return;
        }
        // Identical entries need no row changes, but the selection may still differ from
        // selectedObject.
        if (SameEntries(lastEntries, entries))
        {
            ApplySelection();
            return;
        }
        // 行の並びと表記の元が同じで、チェック状態やロックだけが変わったときは、行を作り替えず書き換える。
        if (TryUpdateRowsInPlace(entries))
        {
            lastEntries = entries.ToArray();
            ApplySelection();
            return;
        }
        // Full rebuild; updatingItems keeps the clearing and re-adding from reporting selection
        // changes.
        lastEntries = entries.ToArray();
        updatingItems = true;
        try
        {
            list.Items.Clear();
            // 一覧は上にあるものを上に並べる。
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                // Entries come bottom-first, so walking from the end puts the topmost object at
                // row 0; for example, entries [A, B, C] give rows C, B, A.
                list.Items.Add(CreateRow(entries[i]));
            }
        }
        finally
        {
            // Reset in finally, so a failure in CreateRow cannot leave selection events
            // suppressed.
            updatingItems = false;
        }
        ApplySelection();
    }

    /// <summary>ワールドでの単一選択に合わせて一覧の選択行を更新する。</summary>
    public void SetSelection(WorldObjectRef reference)
    {
        if (selectedObject == reference)
        {
            return;
        }
        // ApplySelection changes SelectedIndex under updatingItems, so objectSelected is not
        // called back for a selection that came from the world.
        selectedObject = reference;
        ApplySelection();
    }

    /// <summary>一覧の行に出す本文。工作物のグループ所属と、アイテム／画像の表示名と、ロック中のアイコン。</summary>
    private static string RowText(WorldItemListEntry entry)
    {
        string lockGlyph = entry.IsLocked ? "🔐 " : "";
        string name = entry.KindLabel.Length == 0
            ? lockGlyph + entry.Name
            : $"{lockGlyph}{entry.KindLabel}（{entry.Name}）";
        // With group "G", kind label "K", name "N" and a lock, this gives "↳ G / 🔐 K（N）"; without
        // a kind label it gives "↳ G / 🔐 N".
        return entry.GroupName.Length == 0 ? name : "↳ " + entry.GroupName + " / " + name;
    }

    private FrameworkElement CreateRow(WorldItemListEntry entry)
    {
        var check = new CheckBox { IsChecked = entry.IsVisible, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center };
        // Click fires only for user input, so setting IsChecked in TryUpdateRowsInPlace does not
        // call visibilityChanged; the captured reference stays valid because in-place updates
        // require an unchanged Reference.
        check.Click += (_, __) => visibilityChanged(entry.Reference, check.IsChecked == true);
        var text = new TextBlock
        {
            Text = RowText(entry),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Opacity = entry.IsVisible ? 1 : 0.5
        };
        // 背景を透明で塗り、行の空いたところで右クリックしても拾えるようにする。
        // 列の順は、チェック・アイコン・名前、末尾に並べ替えハンドル。
        var row = new Grid { ColumnSpacing = 8, Tag = entry.Reference, Background = new SolidColorBrush(Colors.Transparent) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The icon column is a fixed 36 wide, matching the thumbnail width, so names line up
        // whether or not a row has a thumbnail.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The children order (checkbox at 0, icon at 1, text at 2) is what TryUpdateRowsInPlace
        // relies on.
        row.Children.Add(check);
        var icon = CreateIcon(entry);
        Grid.SetColumn(icon, 1);
        row.Children.Add(icon);
        Grid.SetColumn(text, 2);
        row.Children.Add(text);
        var handle = new TextBlock
        {
            Text = "≡",
            FontSize = 16,
            Foreground = ThemeBrushes.TextSecondary,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(handle, 3);
        row.Children.Add(handle);
        return row;
    }

    private void OnListRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // 押された行（名前やアイコンの上で押されても、その行）のオブジェクトのメニューを呼ぶ。
        if (RowReference(e.OriginalSource as DependencyObject) is not { } reference)
        {
            return;
        }
        // Marking the event handled keeps other right-tap handlers from acting on it.
        e.Handled = true;
        SetSelection(reference);
        // GetPosition(null) is relative to the window content and is measured in DIPs.
        var screen = ClientPointToScreen(e.GetPosition(null));
        // Queued at low priority, so the menu callback runs after this input handler has returned.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => contextMenuRequested(reference, screen.X, screen.Y));
    }

    /// <summary>右クリックを受けた要素を親へ辿り、行のGridに付けた参照を返す。
    /// <see cref="ListViewItem"/>に当たったときはその中身のGridを見る。</summary>
    private WorldObjectRef? RowReference(DependencyObject source)
    {
        // The walk stops at the list itself or at the top of the tree, which returns null for taps
        // outside any row.
        for (var element = source; element is not null && element != (DependencyObject)list; element = VisualTreeHelper.GetParent(element))
        {
            if (element is FrameworkElement { Tag: WorldObjectRef reference })
            {
                return reference;
            }
            // Tapping a container's padding lands on the ListViewItem, whose Content is the tagged
            // row Grid.
            if (element is ListViewItem { Content: FrameworkElement { Tag: WorldObjectRef item } })
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>一覧に出す小さな絵。サムネイルがあればその画像、なければ記号。</summary>
    private static FrameworkElement CreateIcon(WorldItemListEntry entry)
    {
        // An empty path or a missing file falls back to the glyph.
        if (entry.ThumbnailPath.Length > 0 && File.Exists(entry.ThumbnailPath))
        {
            // If building the Uri or the bitmap throws, the catch falls through to the glyph.
            try
            {
                return new Image
                {
                    Width = 36,
                    Height = 24,
                    Stretch = Stretch.Uniform,
                    Source = new BitmapImage(new Uri(entry.ThumbnailPath))
                };
            }
            catch
            {
            }
        }
        return new TextBlock
        {
            Text = entry.Glyph,
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (updatingItems)
        {
            return;
        }
        // A cleared selection gives null and is ignored, so selectedObject keeps its last value.
        var selected = (list.SelectedItem as FrameworkElement)?.Tag as WorldObjectRef?;
        if (selected is not { } reference || selectedObject == reference)
        {
            return;
        }
        selectedObject = reference;
        objectSelected(reference);
    }

    private void OnDragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        dragging = false;
        // With no tagged row to report, only the parked refresh is replayed.
        if (args.Items.Count == 0 || args.Items[0] is not FrameworkElement { Tag: WorldObjectRef reference })
        {
            FlushPendingEntries();
            return;
        }
        // At this point the list has already moved the row, so this is its new position counted
        // from the top.
        int index = list.Items.IndexOf(args.Items[0]);
        if (index < 0)
        {
            FlushPendingEntries();
            return;
        }
        // 並べ替えの処理が一段落してから知らせる。
        DispatcherQueue.TryEnqueue(() =>
        {
            reordered(reference, index);
            FlushPendingEntries();
        });
    }

    private void FlushPendingEntries()
    {
        if (pendingEntries is not { } entries)
        {
            return;
        }
        // Cleared before Refresh, so the same entries are not replayed twice; dragging is false
        // here, so Refresh proceeds normally.
        pendingEntries = null;
        Refresh(entries);
    }

    /// <summary>同じ行を並べたまま、チェックと行の表記だけを書き換える。行数や行の中身が
    /// 変わっているときはfalseを返し、呼び出し側が行の並びを作り直す。</summary>
    private bool TryUpdateRowsInPlace(IReadOnlyList<WorldItemListEntry> next)
    {
        // Both counts are checked because the rows may not match lastEntries after a partial
        // rebuild.
        if (lastEntries.Length != next.Count || list.Items.Count != next.Count)
        {
            return false;
        }
        for (int i = 0; i < next.Count; i++)
        {
            var previous = lastEntries[i];
            var current = next[i];
            // Any difference in reference, name parts, glyph, thumbnail or group forces a rebuild;
            // visibility and lock state are left out because the loop below rewrites them.
            if (previous.Reference != current.Reference || previous.KindLabel != current.KindLabel
                || previous.Name != current.Name || previous.Glyph != current.Glyph
                || previous.ThumbnailPath != current.ThumbnailPath || previous.GroupName != current.GroupName)
            {
                return false;
            }
        }
        for (int i = 0; i < next.Count; i++)
        {
            // The rows are reversed, so entry i sits at row Count-1-i; with three entries, entry 0
            // is row 2.
            if (list.Items[next.Count - 1 - i] is not Grid { Children.Count: >= 3 } row
                || row.Children[0] is not CheckBox check
                || row.Children[2] is not TextBlock text)
            {
                return false;
            }
            check.IsChecked = next[i].IsVisible;
            text.Opacity = next[i].IsVisible ? 1 : 0.5;
            text.Text = RowText(next[i]);
        }
        return true;
    }

    /// <summary>一覧の内容が同じかどうか。行の並び順まで含めて一致を見る。</summary>
    private static bool SameEntries(WorldItemListEntry[] previous, IReadOnlyList<WorldItemListEntry> next)
    {
        if (previous.Length != next.Count)
        {
            return false;
        }
        for (int i = 0; i < previous.Length; i++)
        {
            // Relies on each entry's Equals, so any field it compares, including visibility,
            // counts as a change.
            if (!previous[i].Equals(next[i]))
            {
                return false;
            }
        }
        return true;
    }

    private void ApplySelection()
    {
        // -1 clears the list selection when nothing is selected or the object has no row.
        int index = -1;
        if (!selectedObject.IsNone)
        {
            for (int i = 0; i < list.Items.Count; i++)
            {
                if (list.Items[i] is FrameworkElement { Tag: WorldObjectRef reference } && reference == selectedObject)
                {
                    index = i;
                    break;
                }
            }
        }
        // Skipping an unchanged index avoids raising SelectionChanged.
        if (list.SelectedIndex == index)
        {
            return;
        }
        updatingItems = true;
        try
        {
            list.SelectedIndex = index;
        }
        finally
        {
            updatingItems = false;
        }
    }

    private NativeMethods.NativePoint ClientPointToScreen(Windows.Foundation.Point client)
    {
        // GetDpiForWindow returns 0 on failure, and the 96 fallback then gives a scale of 1.
        uint dpi = NativeMethods.GetDpiForWindow(hwnd);
        if (dpi == 0)
        {
            dpi = 96;
        }
        // For example, at 144 DPI the scale is 1.5, so a client point of (100, 20) DIPs becomes
        // (150, 30) pixels before ClientToScreen adds the client-area origin.
        double scale = dpi / 96.0;
        var point = new NativeMethods.NativePoint
        {
            X = (int)Math.Round(client.X * scale),
            Y = (int)Math.Round(client.Y * scale)
        };
        NativeMethods.ClientToScreen(hwnd, ref point);
        return point;
    }
}
