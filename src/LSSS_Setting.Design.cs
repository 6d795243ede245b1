/*
 * Holds the design tab, the display mode icon switch, PLC waveform drawing and text formatting for
 * the settings window. Controls are often filled from code while a guard flag (isLoading,
 * themeRadiosUpdating or fontRowsUpdating) is set, and every change handler here checks its flag
 * first, so filling a control never writes back to settings. Font rows are built from
 * AppFonts.Roles and kept in fontRoleRows by role, so RefreshFontRoleChoices and
 * OnFontSizesChanged can refill them later. Loading the font catalog disables its refresh button,
 * then rebuilds the font choices and the library list.
 */
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

// The settings page's design tab (theme, fonts), the system tab's display mode icon switch, the PLC
// waveform drawing and the page's text formats.
public sealed partial class LSSS_Setting
{
    // ---- x:Bind, role state ----

    /// <summary>The x:Bind object the XAML compiler would generate; this page's view has no x:Bind.</summary>
    private interface IGeneratedBindings { void StopTracking(); }
    /// <summary>
    /// Always null, so a null-conditional call such as Bindings?.StopTracking() does nothing.
    /// </summary>
    private IGeneratedBindings? Bindings => null;

    // AudioEngine.RoleStateChanged hands over the role and its state; the page refreshes all roles.
    private void OnRoleStateChanged(AudioRoleId role, AudioBackendState state) => OnRoleStateChanged();

    // ---- text formats ----

    /// <summary>A measured length in ms; negative means not measured.</summary>
    private static string FormatMs(double ms) => ms >= 0 ? $"{ms:0.#}ms" : "未取得";

    /// <summary>
    /// Divides by 1024 × 1024, so 3,145,728 bytes shows as "3.0 MB".
    /// </summary>
    private static string FormatMb(long bytes) => $"{bytes / 1_048_576.0:0.0} MB";

    /// <summary>
    /// A zero count shows "なし" whatever the byte total; (2, 1,572,864) shows "2 件 / 1.5 MB".
    /// </summary>
    private static string FormatResourceSize((int Count, long Bytes) usage)
        => usage.Count == 0 ? "なし" : $"{usage.Count} 件 / {FormatMb(usage.Bytes)}";

    /// <summary>The C# broadcast path holds received packets for the saved receive target.</summary>
    private string FormatConfiguredMinAudioSendBuffer() => FormatMs(appSetting.BroadcastPacketHoldMs());

    /// <summary>A repair count; thousands show as "k", an unavailable role as a dash.</summary>
    private static void ShowKhz(TextBlock target, long? count)
    {
        // 999 shows "999", 1000 shows "1.0k" and 12,345 shows "12.3k". Negative counts fall into
        // the first numeric arm and show as plain numbers.
        target.Text = count switch
        {
            null => "—",
            < 1000 => count.Value.ToString(),
            _ => $"{count.Value / 1000.0:0.0}k",
        };
    }

    // ---- PLC waveform ----

    private void PlcWaveform_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        // The monitor canvas draws waveform 0 and any other canvas draws waveform 1, so
        // plcWaveforms needs at least two entries.
        var route = ReferenceEquals(sender, this.plcMonitorWaveformCanvas) ? 0 : 1;
        var c = ChartPalette.Current;
        var colors = new PlcWaveformColors(c.Background, c.Grid, c.Axis, c.Text, c.TextMuted,
            c.Series1, c.Series2, c.Series3, c.Bad);
        // The control's current ActualWidth and ActualHeight are passed on each draw, so the
        // waveform follows layout changes.
        PlcWaveformRenderer.Draw(args.DrawingSession, (float)sender.ActualWidth, (float)sender.ActualHeight,
            this.plcWaveforms[route], colors);
    }

    // ---- system tab ----

    private void DisplayModeIconToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // Setting IsOn from code also raises Toggled. This guard stops a load from saving the
        // value it has just read.
        if (isLoading) return;
        appSetting.uiSetting.showDisplayModeIcon = DisplayModeIconToggle.IsOn;
        appSetting.Save();
        // A room page is told only when it is the page currently shown.
        if (App.MainWindow?.CurrentPage is LSSS_Room room)
            room.ApplyDisplayModeIconSetting();
    }

    /// <summary>The room turned the icon off from its own menu: show the saved value.</summary>
    internal void RefreshDisplayModeIconToggle()
    {
        // The earlier isLoading value is restored rather than set to false, so a call made during
        // loading does not end loading mode early.
        var loading = isLoading;
        isLoading = true;
        try { DisplayModeIconToggle.IsOn = appSetting.uiSetting.showDisplayModeIcon; }
        finally { isLoading = loading; }
    }

    // ---- design tab: theme ----

    private bool themeRadiosUpdating;

    private void UpdateThemeRadios()
    {
        // Each IsChecked assignment below raises Checked. The flag makes ThemeRadio_Checked ignore
        // those events, so AppTheme.Set is not called again.
        themeRadiosUpdating = true;
        try
        {
            var mode = AppTheme.Mode;
            ThemeLightRadio.IsChecked = mode == AppThemeMode.Light;
            ThemeDarkRadio.IsChecked = mode == AppThemeMode.Dark;
            ThemeAutoRadio.IsChecked = mode == AppThemeMode.Auto;
        }
        finally { themeRadiosUpdating = false; }
    }

    private void ThemeRadio_Checked(object sender, RoutedEventArgs e)
    {
        // Any sender that is neither the light radio nor the dark radio maps to Auto.
        if (isLoading || themeRadiosUpdating) return;
        AppTheme.Set(ReferenceEquals(sender, ThemeLightRadio) ? AppThemeMode.Light
            : ReferenceEquals(sender, ThemeDarkRadio) ? AppThemeMode.Dark
            : AppThemeMode.Auto);
    }

    // ---- design tab: fonts ----

    private readonly Dictionary<FontRole, (ComboBox Family, NumberBox Size)> fontRoleRows = new();
    /// <summary>
    /// Set while code fills the family lists and size boxes, so their handlers skip AppFonts.Set
    /// and AppFonts.SetSize.
    /// </summary>
    private bool fontRowsUpdating;

    /// <summary>One row per font role: the family to use and, where the role has a range, its size.</summary>
    private void BuildFontRoleRows()
    {
        // Both collections are cleared, so a second build replaces the rows instead of adding
        // more.
        FontRoleHost.Children.Clear();
        fontRoleRows.Clear();
        foreach (var info in AppFonts.Roles)
        {
            var role = info.Role;
            var combo = new ComboBox { Header = info.Title, MinWidth = 260 };
            ToolTipService.SetToolTip(combo, info.Description);
            var size = new NumberBox { Header = "サイズ (px)", SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
            // A role with no size range gets a hidden size box. OnFontSizesChanged fills only
            // visible boxes.
            if (FontSizePolicy.RangeOf(role) is { } range) { size.Minimum = range.Min; size.Maximum = range.Max; }
            else size.Visibility = Visibility.Collapsed;
            combo.SelectionChanged += (_, _) =>
            {
                // The default entry carries Tag "", so choosing it passes an empty family.
                if (!fontRowsUpdating && combo.SelectedItem is ComboBoxItem { Tag: string family }) AppFonts.Set(role, family);
            };
            size.ValueChanged += (_, a) =>
            {
                // A cleared NumberBox reports NaN and is skipped. Other values are truncated, so
                // 13.7 becomes 13.
                if (!fontRowsUpdating && !double.IsNaN(a.NewValue)) AppFonts.SetSize(role, (int)a.NewValue);
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(combo);
            row.Children.Add(size);
            FontRoleHost.Children.Add(row);
            fontRoleRows[role] = (combo, size);
        }
        RefreshFontRoleChoices();
        OnFontSizesChanged();
    }

    /// <summary>Fills each role's list: its default, the Windows fonts and the downloaded fonts.</summary>
    private void RefreshFontRoleChoices()
    {
        // Empty names and duplicates are dropped. Windows families come first, in the order they
        // are first seen.
        var families = AppFonts.WindowsFamilies.Concat(FontLibrary.All().Select(f => f.Family))
            .Where(f => f.Length > 0).Distinct().ToList();
        fontRowsUpdating = true;
        try
        {
            foreach (var (role, row) in fontRoleRows)
            {
                var chosen = appSetting.uiSetting.fonts.Get(role);
                row.Family.Items.Clear();
                row.Family.Items.Add(new ComboBoxItem { Content = $"既定 ({AppFonts.Info(role).DefaultFamily})", Tag = "" });
                foreach (var family in families)
                    row.Family.Items.Add(new ComboBoxItem { Content = family, Tag = family });
                // A saved family that is no longer listed gets its own entry, and an empty choice
                // matches the default entry's "" tag. Either way First below finds a match.
                if (chosen.Length > 0 && !families.Contains(chosen))
                    row.Family.Items.Add(new ComboBoxItem { Content = chosen, Tag = chosen });
                row.Family.SelectedItem = row.Family.Items.Cast<ComboBoxItem>().First(i => (string)i.Tag == chosen);
            }
        }
        finally { fontRowsUpdating = false; }
    }

    /// <summary>Lists the downloaded fonts and what the catalog still offers.</summary>
    private void RefreshFontLibraryList()
    {
        var installed = FontLibrary.All();
        FontLibraryHost.Children.Clear();
        foreach (var font in installed)
            FontLibraryHost.Children.Add(new TextBlock { Text = $"{font.DisplayName} ({font.Family})　{FormatMb(font.TotalBytes)}" });
        var catalog = FontCatalog.Current;
        // Counts catalog fonts whose id and revision are not installed. With no catalog the count
        // is 0, and the summary leaves out the missing part.
        var missing = catalog?.Fonts.Count(f => !FontLibrary.IsInstalled(f.Id, f.Revision)) ?? 0;
        FontLibrarySummaryText.Text = $"取得済み {installed.Count} 種類 / {FormatMb(installed.Sum(f => f.TotalBytes))}"
            + (catalog is null ? "" : $"　未取得 {missing} 種類");
    }

    private void OnFontSizesChanged()
    {
        // When called off the UI thread, the method queues itself on the dispatcher and returns.
        if (!DispatcherQueue.HasThreadAccess) { DispatcherQueue.TryEnqueue(OnFontSizesChanged); return; }
        fontRowsUpdating = true;
        try
        {
            foreach (var (role, row) in fontRoleRows)
                if (row.Size.Visibility == Visibility.Visible) row.Size.Value = AppFonts.SizeOf(role);
        }
        finally { fontRowsUpdating = false; }
    }

    private async Task LoadFontCatalogAsync()
    {
        // The click handler checks this flag to ignore clicks during a load. The finally block
        // clears it even if LoadAsync throws.
        fontCatalogLoading = true;
        FontCatalogRefreshButton.IsEnabled = false;
        FontStatusText.Text = "配布フォントの一覧を取得しています…";
        try
        {
            var catalog = await FontCatalog.LoadAsync();
            FontStatusText.Text = catalog is null
                ? "配布フォントの一覧を取得できませんでした (通信を確認してください)"
                : $"配布フォント {catalog.Fonts.Count} 種類";
        }
        finally
        {
            fontCatalogLoading = false;
            FontCatalogRefreshButton.IsEnabled = true;
        }
        // Reached only if the load did not throw. A null catalog still refreshes both lists.
        RefreshFontRoleChoices();
        RefreshFontLibraryList();
    }

    private void FontCatalogRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // A click during a running load is ignored.
        if (!fontCatalogLoading) LoadFontCatalogAsync().Forget("LSSS_Setting.LoadFontCatalog");
    }
}
