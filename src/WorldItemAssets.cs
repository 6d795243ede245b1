/*
 * Keeps a process-wide cache of downloaded world item assets keyed by id, spread over three
 * dictionaries: ReadyPaths for files on disk, InFlight for running downloads and Failures for
 * failed attempts. An id's state is read from whichever dictionary holds it. EnsureAsync filters
 * the requested ids, fetches the catalog, adopts files already on disk, then starts or joins one
 * download per id. DownloadAsync records the outcome, clears the in-flight entry and raises
 * Changed. Failures gate retries through a backoff table, and non-quiet failures are queued once
 * per id for TryTakeFailureReport. The same file also holds the item catalog window, whose cards
 * add an item by double-click or by drag.
 */
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

/// <summary>Downloaded item PNG cache and observable readiness.</summary>
internal static class WorldItemAssets
{
    // id -> local path. Only proven files appear here.
    private static readonly ConcurrentDictionary<string, string> ReadyPaths =
        new(StringComparer.Ordinal);
    /// <summary>
    /// At most one download task per id; EnsureAsync joins an existing task instead of starting a
    /// second download.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task> InFlight =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Attempt count and time of the last failure per id, read by ShouldRetry to space out retries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Failure> Failures =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Wait before retrying, indexed by attempts minus one and capped at the last entry, so the
    /// fourth and later failures wait 180 seconds.
    /// </summary>
    private static readonly long[] RetryBackoffMs = { 5000L, 20000L, 60000L, 180000L };

    /// <summary>Raised when a cache entry changes.</summary>
    public static event Action? Changed;

    /// <summary>Local path only when the complete file is proven present.</summary>
    public static string PathOf(string id)
        => ReadyPaths.TryGetValue(id, out string? v) ? v : "";

    public static WorldAssetState StateOf(string id)
    {
        // Checked in this order, so an id that failed before and is downloading again reports
        // Loading, not Failed.
        if (ReadyPaths.ContainsKey(id)) return WorldAssetState.Ready;
        if (InFlight.ContainsKey(id)) return WorldAssetState.Loading;
        return Failures.ContainsKey(id) ? WorldAssetState.Failed : WorldAssetState.Unknown;
    }

    /// <summary>Ready only when every declared image face is ready.</summary>
    public static WorldAssetState StateForImages(WorldItemKind kind)
        => StateForImages(WorldAssetIds.ImagesFor(kind));

    public static WorldAssetState StateForImages(IReadOnlyList<string> ids)
    {
        // An empty id list counts as Ready, since there is nothing to wait for.
        if (ids.Count == 0) return WorldAssetState.Ready;
        if (ids.All(id => ReadyPaths.ContainsKey(id))) return WorldAssetState.Ready;
        // One failed id makes the whole set Failed, even if others are still loading; otherwise
        // the result is Loading, including for ids nothing is fetching.
        if (ids.Any(id => Failures.ContainsKey(id))) return WorldAssetState.Failed;
        return WorldAssetState.Loading;
    }

    /// <summary>Use an existing manifest cache only, without downloading.</summary>
    public static void InitializeAtStartup()
    {
        WorldAssetCatalog? catalog = WorldAssetCatalog.LoadCachedOnly();
        if (catalog != null) AdoptExistingFiles(catalog);
    }

    /// <summary>Download missing ids, deduplicated and serialized per id.</summary>
    public static async Task EnsureAsync(IEnumerable<string> ids,
        CancellationToken ct = default, bool quiet = false)
    {
        long now = Environment.TickCount64;
        // Ids still inside their backoff window are skipped, so a call right after a failure may
        // return without doing any work.
        string[] wanted = ids.Distinct(StringComparer.Ordinal)
            .Where(id => !ReadyPaths.ContainsKey(id) && ShouldRetry(id, now)).ToArray();
        if (wanted.Length == 0) return;

        WorldAssetCatalog? catalog = await WorldAssetCatalog.EnsureAsync(ct).ConfigureAwait(false);
        if (catalog == null)
        {
            // In quiet mode a missing catalog records no failure, so the next call can try again
            // at once.
            if (quiet) return;
            foreach (string id in wanted) MarkFailed(id, "素材の一覧を取得できませんでした");
            RaiseChanged();
            return;
        }
        // Files already on disk may satisfy some wanted ids here, which is why each id is checked
        // again in the loop below.
        AdoptExistingFiles(catalog);

        var tasks = new List<Task>();
        foreach (string id in wanted)
        {
            if (ReadyPaths.ContainsKey(id)) continue;
            WorldAssetCatalog.Entry? entry = catalog.Find(id);
            if (entry == null)
            {
                if (!quiet) MarkFailed(id, "配布されていない素材です");
                continue;
            }
            Task task = InFlight.GetOrAdd(id, _ => DownloadAsync(catalog, entry, ct, quiet));
            // If DownloadAsync finished synchronously, its finally ran before GetOrAdd stored the
            // task, so that finished task is removed here; the key/value overload removes it only
            // if it is still the stored entry.
            if (task.IsCompleted) InFlight.TryRemove(new KeyValuePair<string, Task>(id, task));
            tasks.Add(task);
        }
        // DownloadAsync catches every exception itself, so a failed download is recorded as a
        // failure rather than thrown out of this await.
        if (tasks.Count > 0) await Task.WhenAll(tasks).ConfigureAwait(false);
        RaiseChanged();
    }

    private static async Task DownloadAsync(WorldAssetCatalog catalog,
        WorldAssetCatalog.Entry entry, CancellationToken ct, bool quiet)
    {
        try
        {
            WorldAssetDownloader.Result r = await WorldAssetDownloader
                .DownloadAsync(catalog, entry, ct).ConfigureAwait(false);
            if (r.Ok)
            {
                // Success clears the failure record, which resets the backoff; the id stays in
                // ReportedFailures, so a later failure is not queued again until ResetFailures or
                // Forget.
                ReadyPaths[entry.Id] = r.Path;
                Failures.TryRemove(entry.Id, out _);
            }
            else MarkFailed(entry.Id, r.Error, quiet);
        }
        catch (Exception ex) { MarkFailed(entry.Id, ex.Message, quiet); }
        finally { InFlight.TryRemove(entry.Id, out _); RaiseChanged(); }
    }

    private static void MarkFailed(string id, string reason, bool quiet = false)
    {
        // The first failure creates a record with Attempts 1; later failures update the same
        // record in place, restamping the time and incrementing the count.
        Failures.AddOrUpdate(id,
            _ => new Failure { AtMs = Environment.TickCount64, Attempts = 1 },
            (_, existing) => { existing.AtMs = Environment.TickCount64; existing.Attempts++; return existing; });
        // Quiet failures count toward backoff but are only logged, never queued for reporting.
        if (quiet)
        {
            AppLog.Info("WorldAssets", $"optional asset not available: {id} ({reason})");
            return;
        }
        // ReportedFailures makes each id queue at most one report until the failure state is
        // cleared.
        if (ReportedFailures.TryAdd(id, 0)) PendingReports.Enqueue((id, reason));
    }

    /// <summary>
    /// Takes one queued report per call, so callers loop until it returns false; when the queue is
    /// empty both out values are empty strings.
    /// </summary>
    public static bool TryTakeFailureReport(out string id, out string reason)
    {
        if (PendingReports.TryDequeue(out (string Id, string Reason) item))
        {
            id = item.Id;
            reason = item.Reason;
            return true;
        }
        id = reason = "";
        return false;
    }

    /// <summary>Clear failure state so failed ids are retried next time.</summary>
    public static void ResetFailures()
    {
        // ReadyPaths and InFlight are left untouched and Changed is not raised.
        Failures.Clear();
        ReportedFailures.Clear();
        while (PendingReports.TryDequeue(out _)) { }
    }

    private static void AdoptExistingFiles(WorldAssetCatalog catalog)
    {
        foreach (WorldAssetCatalog.Entry entry in catalog.Assets)
        {
            if (ReadyPaths.ContainsKey(entry.Id)) continue;
            // Sound entries and item entries are cached in separate directories, chosen by
            // entry.IsSound.
            string folder = entry.IsSound ? WorldCloudAssetStore.SoundDirectory : WorldCloudAssetStore.ItemDirectory;
            string path = Path.Combine(folder, entry.CacheFileName);
            // Only file existence is checked; a file at the expected cache name counts as ready
            // without being opened.
            if (File.Exists(path)) ReadyPaths[entry.Id] = path;
        }
    }

    /// <summary>Delete cached item/SE files that the current manifest no longer
    /// publishes. Every file this keeps is a manifest entry; everything else is
    /// unreferenced. Skipped when there is no catalog or it is empty so a run
    /// without a manifest never wipes a previously-good cache.</summary>
    public static void CleanupStaleFiles()
    {
        WorldAssetCatalog? catalog = WorldAssetCatalog.Current;
        if (catalog == null || catalog.Assets.Count == 0) return;
        // The keep set mixes item and sound names and is matched ignoring case, so a file survives
        // in either directory if any entry uses its name.
        HashSet<string> keep = catalog.Assets.Select(a => a.CacheFileName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string dir in new[] { WorldCloudAssetStore.ItemDirectory, WorldCloudAssetStore.SoundDirectory })
        {
            if (!Directory.Exists(dir)) continue;
            foreach (string path in Directory.EnumerateFiles(dir))
            {
                string name = Path.GetFileName(path);
                if (keep.Contains(name)) continue;
                try { File.Delete(path); }
                catch (Exception) { /* best effort */ }
            }
        }
    }

    /// <summary>Drop all known paths and failure state.</summary>
    public static void Forget()
    {
        // Files on disk stay, and downloads still in flight will add their paths again when they
        // finish.
        ReadyPaths.Clear();
        Failures.Clear();
        ReportedFailures.Clear();
        while (PendingReports.TryDequeue(out _)) { }
        RaiseChanged();
    }

    private static void RaiseChanged()
    {
        // A subscriber exception is swallowed so that cache bookkeeping such as DownloadAsync's
        // finally is never interrupted.
        try { Changed?.Invoke(); } catch (Exception) { /* wake hint only */ }
    }

    /// <summary>
    /// A mutable class, so the AddOrUpdate update delegate can change the stored record in place.
    /// </summary>
    private sealed class Failure
    {
        public required long AtMs { get; set; }
        public required int Attempts { get; set; }
    }
    private static bool ShouldRetry(string id, long nowMs)
    {
        if (!Failures.TryGetValue(id, out Failure? failed)) return true;
        // Example: with Attempts 2, idx is 1 and the wait is 20000 ms; with Attempts 9, idx is
        // capped at 3 and the wait is 180000 ms.
        int idx = Math.Min(failed.Attempts - 1, RetryBackoffMs.Length - 1);
        return nowMs - failed.AtMs >= RetryBackoffMs[Math.Max(0, idx)];
    }
    private static readonly ConcurrentQueue<(string Id, string Reason)> PendingReports = new();
    private static readonly ConcurrentDictionary<string, byte> ReportedFailures = new(StringComparer.Ordinal);
}

/// <summary>Catalog window for adding world objects, grouped by catalog category.</summary>
internal sealed class WorldItemCatalogWindow : Window
{
    /// <summary>
    /// Invoked with the item kind when a card is double-tapped.
    /// </summary>
    private readonly Action<WorldItemKind> addAtCenter;

    public WorldItemCatalogWindow(Action<WorldItemKind> addAtCenter)
    {
        this.addAtCenter = addAtCenter;
        Title = "アイテム追加";
        WindowGroup.Register(this);
        StackPanel content = new() { Spacing = 8 };
        foreach (WorldItemCategory category in WorldItemCatalog.Categories)
        {
            content.Children.Add(UiStyles.WithRole(
                new TextBlock { Text = $"【{category.Name}】", Margin = new Thickness(4, content.Children.Count == 0 ? 0 : 12, 0, 0) },
                TextRole.SectionHeader));
            // Each cell is 170×132, just enough for a 160×122 card plus its 4-pixel margin on
            // every side.
            VariableSizedWrapGrid wrap = new()
            {
                Orientation = Orientation.Horizontal,
                ItemWidth = 170,
                ItemHeight = 132,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            foreach (WorldItemKind kind in category.Items)
                wrap.Children.Add(CreateCard(kind));
            content.Children.Add(wrap);
        }
        TextBlock hint = new()
        {
            Text = "ダブルクリックで中央に配置／カードをワールドへドラッグ",
            Margin = new Thickness(0, 0, 0, 16),
            Foreground = ThemeBrushes.TextSecondary
        };
        ScrollViewer scroll = new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid root = new() { Padding = new Thickness(16) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(hint);
        root.Children.Add(scroll);
        Content = root;
        // The hint stays in row 0 by default, and the scroll view takes the star row below it.
        Grid.SetRow(scroll, 1);
        Resize(860, 760);
    }

    private Microsoft.UI.Xaml.UIElement CreateCard(WorldItemKind kind)
    {
        StackPanel stack = new() { Spacing = 4 };
        stack.Children.Add(new TextBlock
        {
            Text = WorldItemCatalog.Glyph(kind),
            FontSize = 34,
            IsTextScaleFactorEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = ThemeBrushes.Follow("AccentTextFillColorPrimaryBrush")
        });
        stack.Children.Add(new TextBlock
        {
            Text = WorldItemCatalog.DisplayName(kind),
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            IsTextScaleFactorEnabled = false
        });
        stack.Children.Add(UiStyles.WithRole(new TextBlock
        {
            Text = WorldItemCatalog.Description(kind),
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 2,
            IsTextScaleFactorEnabled = false
        }, TextRole.Micro));
        Border card = new()
        {
            Width = 160,
            Height = 122,
            Margin = new Thickness(4),
            Style = (Style)Application.Current.Resources["SettingsCardStyle"],
            Padding = new Thickness(8),
            Child = stack,
            CanDrag = true,
            Tag = kind
        };
        ToolTipService.SetToolTip(card, $"{WorldItemCatalog.DisplayName(kind)}{Environment.NewLine}{WorldItemCatalog.Description(kind)}");
        card.DoubleTapped += Card_DoubleTapped;
        card.DragStarting += Card_DragStarting;
        return card;
    }

    private void Card_DoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        if (sender is Border { Tag: WorldItemKind kind }) addAtCenter(kind);
        // Marked handled whether or not a kind was found, so the double-tap does not route on to
        // parent elements.
        e.Handled = true;
    }

    private void Card_DragStarting(Microsoft.UI.Xaml.UIElement sender, DragStartingEventArgs args)
    {
        if (sender is not Border { Tag: WorldItemKind kind }) return;
        args.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        // The drag payload is plain text: a fixed prefix followed by the enum name of the kind,
        // which the drop target is expected to read.
        args.Data.SetText("syncuesong-world-item:" + kind.ToString());
    }

    private void Resize(int width, int height)
    {
        // Any exception while resizing is swallowed, leaving the window at its default size.
        try { WindowDpi.ResizeDips(AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(this))), width, height); }
        catch { }
    }
}
