/*
 * Shows the images held by one world picture frame and passes every user action to the four
 * callbacks given at construction; it never edits the entries itself. The owner pushes the current
 * entries through Refresh, which clears and rebuilds all rows. Each row's show and delete buttons
 * report that row's object id. A row drag reorders the ListView in place and then queues reordered
 * with the id and its index. Files dropped anywhere on the window are filtered to supported images
 * and passed to filesDropped. The flags dragging and updatingItems keep a rebuild and a drag from
 * acting on each other.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using WinRT.Interop;

namespace PribeZa;

/// <summary>
/// ワールドピクチャーの額が持つ画像の一覧。
/// ドラッグで並べ替え、各行の「表示」でワールド上の絵を切り替え、
/// Windowへ直接ドロップすると額へ追加（それまで表示していた絵のまま）。
/// </summary>
internal sealed class WorldPictureListWindow : Window
{
    /// <summary>
    /// Apart from the ListView moving a dragged row, the rows change only when Refresh is called.
    /// </summary>
    private readonly Action<string> removeRequested;
    private readonly Action<string, int> reordered;
    private readonly Action<string> showRequested;
    private readonly Action<IReadOnlyList<StorageFile>> filesDropped;
    private readonly ListView list;
    private readonly TextBlock empty;

    /// <summary>置き換え再描画の最中に立つ（再構築が並び替えイベントを発生させないため）。</summary>
    private bool updatingItems;

    /// <summary>行のドラッグ中は外からの再描画を止める（ドラッグ中の作り直しを避ける）。</summary>
    private bool dragging;

    public WorldPictureListWindow(Action<string> removeRequested, Action<string, int> reordered,
        Action<string> showRequested, Action<IReadOnlyList<StorageFile>> filesDropped)
    {
        this.removeRequested = removeRequested;
        this.reordered = reordered;
        this.showRequested = showRequested;
        this.filesDropped = filesDropped;
        Title = "ピクチャーの中身";

        list = new ListView
        {
            SelectionMode = ListViewSelectionMode.None,
            CanDragItems = true,
            CanReorderItems = true,
            AllowDrop = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // This flag is cleared in OnDragItemsCompleted. While it is set, Refresh returns early, so
        // the items are not rebuilt under an active reorder.
        list.DragItemsStarting += (_, _) => dragging = true;
        list.DragItemsCompleted += OnDragItemsCompleted;

        empty = new TextBlock
        {
            Text = "画像がありません。ここへ画像をドロップすると入ります。",
            Foreground = ThemeBrushes.TextSecondary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        };

        // Drop is enabled on the root grid, not just the list, so files can land anywhere in the
        // window. Row 0 holds the instructions, row 1 the empty message, and row 2 the list, which
        // fills the remaining height.
        var root = new Grid { Padding = UiStyles.WindowPadding, AllowDrop = true };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(new TextBlock
        {
            Text = "額に入っている画像です。上下にドラッグで並べ替え、「表示」でワールドに出す絵を切り替えます。画像をドロップすると追加できます（追加しても表示中の絵は変わりません）。",
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.TextSecondary,
            Margin = new Thickness(0, 0, 0, 12),
        });
        Grid.SetRow(empty, 1);
        root.Children.Add(empty);
        Grid.SetRow(list, 2);
        root.Children.Add(list);
        root.DragOver += OnDragOver;
        root.Drop += OnDrop;
        Content = root;

        // The AppWindow is reached through the native window handle. It is sized in DIPs and kept
        // out of the task switchers.
        var window = AppWindow.GetFromWindowId(
            Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)));
        WindowDpi.ResizeDips(window, 560, 660);
        window.IsShownInSwitchers = false;
        WindowGroup.Register(this);
    }

    /// <summary>一覧を作り直す。ドラッグ中なら作り直さない。</summary>
    public void Refresh(IReadOnlyList<WorldPictureListEntry> entries, string currentObjectId)
    {
        // A Refresh skipped here is not queued. The rows stay as the drag left them until the next
        // Refresh call.
        if (dragging)
        {
            return;
        }
        // The flag makes OnDragItemsCompleted ignore any completion seen during the clear-and-add.
        // The finally block lowers it even if building a row throws.
        updatingItems = true;
        try
        {
            list.Items.Clear();
            foreach (var entry in entries)
            {
                // Only the row whose ObjectId equals currentObjectId is marked current. If none
                // matches, no row is.
                list.Items.Add(CreateRow(entry, entry.ObjectId == currentObjectId));
            }
        }
        finally
        {
            updatingItems = false;
        }
        empty.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private FrameworkElement CreateRow(WorldPictureListEntry entry, bool isCurrent)
    {
        // OnDragItemsCompleted reads Tag back to identify the dragged row, so it must stay the
        // string object id.
        var row = new Grid
        {
            ColumnSpacing = 8,
            Tag = entry.ObjectId,
            Padding = new Thickness(0, 4, 0, 4),
        };
        // The columns are thumbnail, name (which takes the spare width), show button and delete
        // button.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(CreateThumbnail(entry));

        var label = new TextBlock
        {
            Text = entry.Name,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Current takes precedence over load failure, which takes precedence over uploading. For
        // example, an entry that is both current and uploading shows 表示中.
        var status = UiStyles.WithRole(new TextBlock
        {
            Text = isCurrent ? "表示中" : entry.LoadFailed ? "取得できません" : entry.IsUploading ? "送信中" : "",
        }, TextRole.Caption);
        var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(label);
        name.Children.Add(status);
        Grid.SetColumn(name, 1);
        row.Children.Add(name);

        // Disabled on the current row, so showRequested is only raised for other entries.
        var show = new Button { Content = "表示", IsEnabled = !isCurrent };
        // The lambda captures entry, so the click reports the id this row was built with, even
        // after later Refreshes.
        show.Click += (_, _) => showRequested(entry.ObjectId);
        Grid.SetColumn(show, 2);
        row.Children.Add(show);

        var remove = new Button { Content = "削除" };
        remove.Click += (_, _) => removeRequested(entry.ObjectId);
        Grid.SetColumn(remove, 3);
        row.Children.Add(remove);

        return row;
    }

    private static FrameworkElement CreateThumbnail(WorldPictureListEntry entry)
    {
        // The placeholder is used when the path is empty, the file is missing, or building the
        // image throws, for example when new Uri rejects a relative path.
        if (entry.ThumbnailPath.Length > 0 && File.Exists(entry.ThumbnailPath))
        {
            try
            {
                return new Image
                {
                    Width = 96,
                    Height = 64,
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                    Source = new BitmapImage(new Uri(entry.ThumbnailPath)),
                };
            }
            catch
            {
            }
        }
        // Same 96 by 64 size as the image, so rows with and without thumbnails line up.
        return new Border
        {
            Width = 96,
            Height = 64,
            Background = ThemeBrushes.Follow("ControlFillColorSecondaryBrush"),
            Child = new TextBlock
            {
                Text = "▧",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    private void OnDragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        // Cleared before the checks below, so Refresh works again even when this drop is ignored.
        dragging = false;
        if (updatingItems || args.Items.Count == 0
            || args.Items[0] is not FrameworkElement { Tag: string objectId })
        {
            return;
        }
        // The position comes from the list's current item order. A negative result means the row
        // is no longer in the list, and nothing is reported.
        var index = list.Items.IndexOf(args.Items[0]);
        if (index < 0)
        {
            return;
        }
        // 並べ替えのコレクション操作が終わってから伝える
        DispatcherQueue.TryEnqueue(() => reordered(objectId, index));
    }

    /// <summary>
    /// Only drags carrying storage items are accepted, as a copy with a caption. Any other drag is
    /// left unhandled.
    /// </summary>
    private static void OnDragOver(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            return;
        }
        e.AcceptedOperation = DataPackageOperation.Copy;
        e.DragUIOverride.Caption = "額へ追加";
        e.Handled = true;
    }

    /// <summary>
    /// An async void event handler. The deferral keeps the drop operation open across the await.
    /// </summary>
    private async void OnDrop(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            return;
        }
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            // OfType discards non-file items such as folders, then IsSupported filters the files.
            // The callback fires only if at least one file remains.
            var files = items.OfType<StorageFile>().Where(WorldImageIntake.IsSupported).ToList();
            if (files.Count > 0)
            {
                filesDropped(files);
            }
        }
        catch
        {
            // 渡す側が取れなかっただけなので無視する
        }
        finally
        {
            // Completed in finally, so the drop operation ends even when reading the items fails.
            deferral.Complete();
        }
    }
}
