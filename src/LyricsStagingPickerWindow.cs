/*
 * Shows lyric effects or fonts as thumbnail tiles drawn with the selected line's text, in a recent
 * list of up to eight and a full list, and passes the pressed value to the host. The constructor
 * builds the layout, places the window beside the owner and calls Rebuild. SetTarget later swaps
 * the target and rebuilds the same window. RebuildCore fills the tile lists together with parallel
 * value lists, and ChooseAt looks up the pressed tile's number in those lists. Unless the per-kind
 * pin setting keeps the window open, a choice closes it; closing stores its size and offset from
 * the owner so the next open can restore them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;
using Windows.System;

namespace PribeZa;

/// <summary>演出・書体を選ぶウィンドウ。最近選んだ 8 件と残りすべてを、歌詞の見栄えで見せて選ばせます。
/// 1 つ選ぶごとに閉じ、ピン留め中は開いたままにします。</summary>
internal sealed class LyricsStagingPickerWindow : Window, ITitleBarPinProvider
{
    /* 窓の寸法はオーナーの DPI を基準にした dip で持つ。 */
    private const int DefaultWidthDips = 590;
    /// <summary>
    /// Used only when there is no owner window; with an owner, the first height comes from the
    /// owner's height and MinHeightDips.
    /// </summary>
    private const int DefaultHeightDips = 680;
    /// <summary>
    /// Lower bound on the first height beside an owner. At scale 1.5 with a 600 px owner, max(630,
    /// 600) gives 630 px.
    /// </summary>
    private const int MinHeightDips = 420;
    private const int CascadeDips = 32;        // もう一方の窓があるとき、ずらす分

    /// <summary>
    /// Selects between the effect and font versions of the lists, titles, comparers and stored
    /// placement.
    /// </summary>
    private readonly LyricsStagingPickerKind kind;
    private readonly LyricsStagingPickerHost host;
    /// <summary>
    /// Replaced by SetTarget; RebuildCore reads it once into a local.
    /// </summary>
    private LyricsStagingPickerTarget target;

    private readonly TextBlock captionText;
    private readonly TextBlock noteText;
    private readonly TextBlock recentHeader;
    private readonly TextBlock allHeader;
    private readonly WorldMvLyricsThumbnailGrid recentGrid;
    private readonly WorldMvLyricsThumbnailGrid allGrid;
    // グリッドの各ボタンに対応する値。押された番号からここで引く
    private readonly List<string> recentValues;
    /// <summary>
    /// Index 0 holds null and index 1 holds "auto", matching the two special tiles. Later values
    /// line up with the tiles in order.
    /// </summary>
    private readonly List<string> allValues;
    private FontIcon pinGlyph;
    private Button pinButton;
    /// <summary>
    /// Set once in OnClosed; SetTarget, ChooseAt and the queued close all check it so they do
    /// nothing after close.
    /// </summary>
    private bool closed;

    /// <summary>指定を消して前の指定のままにする項目の見出し。</summary>
    internal const string KeepLabel = "（前の指定のまま）";

    public LyricsStagingPickerWindow(LyricsStagingPickerKind kind, LyricsStagingPickerHost host, LyricsStagingPickerTarget target)
    {
        captionText = UiStyles.Text("", TextRole.Body);
        noteText = UiStyles.Text("", TextRole.Caption);
        recentHeader = UiStyles.Text("最近選んだもの", TextRole.SectionHeader);
        allHeader = UiStyles.Text("", TextRole.SectionHeader);
        recentGrid = new WorldMvLyricsThumbnailGrid();
        allGrid = new WorldMvLyricsThumbnailGrid();
        recentValues = [];
        allValues = [];
        this.kind = kind;
        this.host = host;
        this.target = target;
        this.Title = kind == LyricsStagingPickerKind.Effect ? "演出を選ぶ" : "書体を選ぶ";
        WindowGroup.Register(this);
        recentGrid.Sheet.ShowCheckBoxes = false;
        allGrid.Sheet.ShowCheckBoxes = false;
        // The grid reports the tile index, which ChooseAt maps through the value list rebuilt
        // alongside that grid's entries.
        recentGrid.Invoked += i => ChooseAt(recentValues, i);
        allGrid.Invoked += i => ChooseAt(allValues, i);

        captionText.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        captionText.TextWrapping = TextWrapping.Wrap;
        captionText.MaxLines = 2;
        captionText.TextTrimming = TextTrimming.CharacterEllipsis;
        noteText.TextWrapping = TextWrapping.Wrap;
        recentHeader.Margin = new Thickness(0, 4, 0, 0);
        allHeader.Margin = new Thickness(0, 8, 0, 0);

        var header = new StackPanel { Spacing = 4, Padding = new Thickness(16, 8, 16, 8) };
        header.Children.Add(captionText);
        header.Children.Add(noteText);

        var content = new StackPanel { Spacing = 8, Padding = new Thickness(16, 0, 16, 16) };
        content.Children.Add(recentHeader);
        content.Children.Add(recentGrid.Element);
        content.Children.Add(allHeader);
        content.Children.Add(allGrid.Element);
        var scroller = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        var rootGrid = new Grid();
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        rootGrid.Children.Add(header);
        Grid.SetRow(scroller, 1);
        rootGrid.Children.Add(scroller);

        AutomationProperties.SetName(recentGrid.Element, "最近選んだもの");
        AutomationProperties.SetName(allGrid.Element, kind == LyricsStagingPickerKind.Effect ? "すべての演出" : "すべての書体");

        // Escape closes the window, and Ctrl+Z forwards to the host's undo so undo works while
        // this window has focus.
        var escape = new KeyboardAccelerator { Key = VirtualKey.Escape };
        escape.Invoked += (_, args) => { args.Handled = true; Close(); };
        rootGrid.KeyboardAccelerators.Add(escape);
        var undo = new KeyboardAccelerator { Key = VirtualKey.Z, Modifiers = VirtualKeyModifiers.Control };
        undo.Invoked += (_, args) => { args.Handled = true; host.Undo(); };
        rootGrid.KeyboardAccelerators.Add(undo);

        Content = rootGrid;
        // Runs before the first Rebuild, so the window is sized and placed before its tiles are
        // filled.
        PlaceBesideOwner();
        WindowEventHooks.AddClosed(this, (_, _) => OnClosed());
        AppTheme.Changed += OnThemeChanged;
        Rebuild();
    }

    public LyricsStagingPickerKind Kind => kind;

    /// <summary>
    /// Read from the per-kind stored placement, so the pin state is shared by every window of the
    /// same kind and persists through settings.
    /// </summary>
    public bool KeepOpen => Placement.keepOpen;

    /// <summary>設定に無ければ作って持たせる。</summary>
    private static AppSetting.LyricsStagingPickerSetting Settings =>
        AppSetting.Instance.lyricsStagingPicker ??= new AppSetting.LyricsStagingPickerSetting();

    /// <summary>
    /// Effect and font windows keep separate placement records, each created on first access.
    /// </summary>
    private AppSetting.LyricsStagingPickerSetting.PickerWindow Placement =>
        kind == LyricsStagingPickerKind.Effect ? (Settings.effectWindow ??= new AppSetting.LyricsStagingPickerSetting.PickerWindow())
                                               : (Settings.fontWindow ??= new AppSetting.LyricsStagingPickerSetting.PickerWindow());

    /// <summary>歌詞ウィンドウで選んだ行が変わったとき、窓を開き直さずに中身だけ作り直す。</summary>
    public void SetTarget(LyricsStagingPickerTarget next)
    {
        // A closed window ignores new targets, so a late selection change does not rebuild
        // disposed grids.
        if (closed) return;
        target = next;
        Rebuild();
    }

    /// <summary>一覧を作り直す。失敗しても窓は残し、記録だけ残す。</summary>
    private void Rebuild()
    {
        // Any failure is logged and the window stays open showing whatever it showed before.
        try { RebuildCore(); }
        catch (Exception ex) { AppLog.Warn("Lyrics", "演出・書体を選ぶ窓の中身を作れませんでした", ex); }
    }

    private void RebuildCore()
    {
        // Taken once so the whole rebuild uses one target, even if SetTarget replaces the field
        // meanwhile.
        var t = target;
        // 行が空なら見本の文言で見せる
        var sample = string.IsNullOrWhiteSpace(t.SampleText) ? "きらめく声が空へ" : t.SampleText;
        var recent = new List<WorldMvLyricsThumbnail>();
        var all = new List<WorldMvLyricsThumbnail>();
        // Cleared together with the new tile lists so that value indexes keep matching tile
        // indexes.
        recentValues.Clear();
        allValues.Clear();

        if (kind == LyricsStagingPickerKind.Effect)
        {
            // Effect names compare case-sensitively; the same comparer is chosen again when the
            // selection is looked up.
            var comparer = StringComparer.Ordinal;
            // Computed once from the sample and shared by every effect tile, which uses it to add
            // its notes.
            var verticalFriendly = WorldMvLyricsCatalog.IsVerticalFriendly(sample);
            var characters = WorldMvLyricsCatalog.CountCharacters(sample);
            AddSpecialEntries(all, allValues);
            foreach (var effect in WorldMvLyricsCatalog.Effects)
            {
                all.Add(EffectEntry(effect, t.SampleFont, verticalFriendly, characters, t.AvailableSeconds));
                allValues.Add(WorldMvLyricsCatalog.StorageName(effect));
            }
            // Stored recent names are cleaned and limited to 8 before any tile is built.
            foreach (var name in LyricsStagingPickerRules.CleanRecent(Settings.recentEffects, comparer, 8))
            {
                var effect = WorldMvLyricsCatalog.Parse(name, WorldMvLyricsEffect.Random);
                // Parse returns the given default Random for names it does not recognize, so those
                // names are skipped, along with Random itself.
                if (effect == WorldMvLyricsEffect.Random) continue;
                recent.Add(EffectEntry(effect, t.SampleFont, verticalFriendly, characters, t.AvailableSeconds));
                recentValues.Add(WorldMvLyricsCatalog.StorageName(effect));
            }
            // The count covers catalog effects only, not the two special tiles.
            allHeader.Text = $"すべての演出 ({WorldMvLyricsCatalog.Effects.Count})";
        }
        else
        {
            // Font names match regardless of case, so a stored name that differs only in case
            // still finds its font.
            var comparer = StringComparer.OrdinalIgnoreCase;
            var fonts = host.Fonts();
            AddSpecialEntries(all, allValues);
            foreach (var (name, display, available) in fonts)
            {
                all.Add(FontEntry(name, display, available));
                allValues.Add(name);
            }
            // Taken before the possible extra current-font tile, so the header counts only fonts
            // the host listed.
            var installed = fonts.Count;
            // 一覧から消えた書体でも、今使われていれば印を付けて残す
            if (t.Uniform && t.Current is { } current && IndexOf(allValues, current, comparer) < 0 && WorldMvLyricsStyleRules.FontAllowed(current))
            {
                all.Add(FontEntry(current, current, AppFonts.IsAvailable(current), "一覧に無い書体"));
                allValues.Add(current);
            }
            foreach (var name in LyricsStagingPickerRules.CleanRecent(Settings.recentFonts, comparer, 8))
            {
                // 使えない書体名は最近の一覧に出さない
                if (!WorldMvLyricsStyleRules.FontAllowed(name)) continue;
                // A recent font already in the full list reuses that tile and its stored spelling;
                // otherwise a new tile is built from the recent name.
                var indexInAll = IndexOf(allValues, name, comparer);
                recent.Add(indexInAll > 0 ? all[indexInAll] : FontEntry(name, name, AppFonts.IsAvailable(name)));
                recentValues.Add(indexInAll > 0 ? allValues[indexInAll] : name);
            }
            allHeader.Text = $"すべての書体 ({installed})";
        }

        // When the target reports a reason it cannot be changed, every tile is dimmed, and
        // ChooseAt ignores presses.
        var outside = t.Unavailable is not null;
        // IndexOf treats null as equal to null. So with Uniform and a null Current, index 0, the
        // keep-previous tile, is selected. Mixed lines (not Uniform) select nothing.
        var selected = t.Uniform ? IndexOf(allValues, t.Current, kind == LyricsStagingPickerKind.Effect ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase) : -1;
        // The null check keeps a null Current from selecting anything in the recent grid.
        var selectedRecent = t.Uniform && t.Current is not null
            ? IndexOf(recentValues, t.Current, kind == LyricsStagingPickerKind.Effect ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase) : -1;
        Apply(recentGrid, sample, recent, selectedRecent, enabled: !outside);
        Apply(allGrid, sample, all, selected, enabled: !outside);
        // The recent header and grid are hidden when no recent value survived cleaning. Visibility
        // is written only when it changes.
        var visible = recent.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (recentHeader.Visibility != visible) recentHeader.Visibility = visible;
        if (recentGrid.Element.Visibility != visible) recentGrid.Element.Visibility = visible;
        SetText(captionText, t.Caption);
        RefreshNote();
    }

    /// <summary>
    /// Both kinds start their full list with these two tiles: null clears the line's own setting,
    /// and "auto" stops carrying the previous setting forward.
    /// </summary>
    private static void AddSpecialEntries(List<WorldMvLyricsThumbnail> entries, List<string> values)
    {
        entries.Add(new WorldMvLyricsThumbnail(WorldMvLyricsEffect.Random, null, KeepLabel, null, false, "指定を消す", null));
        values.Add(null);
        entries.Add(new WorldMvLyricsThumbnail(WorldMvLyricsEffect.Random, null, "ここからおまかせ", null, false, "前の指定を続けない", null));
        values.Add("auto");
    }

    private void Apply(WorldMvLyricsThumbnailGrid grid, string sample, List<WorldMvLyricsThumbnail> entries, int selected, bool enabled)
    {
        var sheet = grid.Sheet;
        sheet.SetLook(host.Look);
        sheet.SetText(sample);
        sheet.SetEntries(entries);
        // Every tile gets its selected and dimmed state set, so flags from an earlier rebuild do
        // not carry over.
        for (var i = 0; i < entries.Count; i++)
        {
            sheet.SetSelected(i, i == selected);
            sheet.SetDimmed(i, !enabled);
        }
        grid.Refresh();
    }

    /// <summary>縦書きにできない行や、時間が足りず出し切れない演出には、選ぶ前から理由を添える。</summary>
    private static WorldMvLyricsThumbnail EffectEntry(WorldMvLyricsEffect effect, string font, bool verticalFriendly, int characters, double available)
    {
        // A vertical-writing effect on a line that cannot be vertical gets the vertical note. The
        // time check only runs when that does not apply.
        var needs = WorldMvLyricsStyleRules.IsVertical(effect) && !verticalFriendly;
        // The time check compares the catalog's required seconds for this character count with the
        // seconds the line has.
        var note = needs ? "縦書きにできない行"
            : WorldMvLyricsCatalog.RequiredSeconds(effect, characters) > available ? "短くて出し切れない" : null;
        return new WorldMvLyricsThumbnail(effect, font, WorldMvLyricsCatalog.DisplayName(effect), needs ? "きらめく声が空へ" : null, true, note, null);
    }

    private static WorldMvLyricsThumbnail FontEntry(string family, string display, bool available, string note = null) =>
        new(WorldMvLyricsEffect.Random, family, display, null, available, available ? note : "未取得 ↓", 2f);

    /// <summary>値の位置を返す。null 同士は一致とみなし、無ければ -1。比べ方は呼ぶ側が決める (演出は Ordinal、書体は OrdinalIgnoreCase)。</summary>
    private static int IndexOf(List<string> values, string value, StringComparer comparer)
    {
        for (var i = 0; i < values.Count; i++)
            if (values[i] == value || values[i] is not null && value is not null && comparer.Equals(values[i], value)) return i;
        return -1;
    }

    private void RefreshNote()
    {
        // A reason the target cannot be changed takes priority over the pin hint.
        var text = target.Unavailable ?? (KeepOpen
            ? "ピン留め中: 選んでも閉じません。歌詞ウィンドウで行を選び直すと、その行の指定を変えられます"
            : "選ぶとこの窓を閉じます (タイトルバーのピンで開いたままにできます)。複数の行を選んでから選ぶとまとめて変えます");
        SetText(noteText, text);
    }

    /// <summary>押された番号の値を選ぶ。ピン留めしていなければ、そのあと窓を閉じてオーナーを前へ出す。</summary>
    private void ChooseAt(List<string> values, int index)
    {
        // Casting to uint makes a negative index huge, so one comparison rejects both negative and
        // too-large indexes; for example, -1 becomes 4294967295.
        if (closed || (uint)index >= (uint)values.Count) return;
        if (target.Unavailable is not null) return;
        var value = values[index];
        // Read before the host call, so whether to close depends on the pin state at the moment of
        // the press.
        var close = !KeepOpen;
        try { host.Choose(kind, value); }
        catch (Exception ex) { AppLog.Warn("Lyrics", "演出・書体を書けませんでした", ex); return; }
        if (!close) return;
        // Closing is queued so it runs after the grid's Invoked handler returns. The window may
        // have closed by then, hence the check.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (closed) return;
            Close();
            host.ActivateOwner();
        });
    }

    private static void SetText(TextBlock block, string text) { if (block.Text != text) block.Text = text; }

    /// <summary>タイトルバーに置くピンボタンを作る。ピン留め中は選んでも窓を閉じない。</summary>
    public Button CreateTitleBarPin(double barHeight)
    {
        pinGlyph = new FontIcon { FontFamily = IconGlyphs.FontFamily, FontSize = UiStyles.Size(TextRole.Body) };
        pinButton = new Button
        {
            Content = pinGlyph,
            Width = 40,
            Height = barHeight,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            VerticalAlignment = VerticalAlignment.Top,
        };
        // Toggles the stored per-kind flag, requests a settings save, and then updates the glyph,
        // tooltip and note to match.
        pinButton.Click += (_, _) => { Placement.keepOpen = !Placement.keepOpen; AppSetting.RequestSave(); UpdatePin(); RefreshNote(); };
        UpdatePin();
        return pinButton;
    }

    private void UpdatePin()
    {
        // UpdatePin can also run on a theme change, before the title bar pin has been created.
        if (pinGlyph is null || pinButton is null) return;
        var pinned = KeepOpen;
        pinGlyph.Glyph = pinned ? "\uE841" : "\uE718";
        // While pinned, the accent brush is used when the theme supplies it. Otherwise the
        // foreground is cleared back to the default.
        if (pinned && AppTheme.Brush("AccentTextFillColorPrimaryBrush") is { } bright) pinGlyph.Foreground = bright;
        else pinGlyph.ClearValue(IconElement.ForegroundProperty);
        var label = pinned ? "ピン留めを外す (選んだら閉じます)" : "ピン留め (選んでも閉じずに開いたままにします)";
        ToolTipService.SetToolTip(pinButton, label);
        AutomationProperties.SetName(pinButton, label);
    }

    /// <summary>テーマが変わったらピンの色を当て直す。</summary>
    private void OnThemeChanged() => UpdatePin();

    private void PlaceBesideOwner()
    {
        try
        {
            var ownerWindow = host.Owner();
            // Without an owner, the window is only resized to the default dips and keeps its
            // system position.
            if (ownerWindow is null) { WindowDpi.ResizeDips(AppWindow, DefaultWidthDips, DefaultHeightDips); return; }
            var scale = WindowDpi.ScaleFor(ownerWindow);
            // The owner's scale expressed as DPI, for example 1.25 becomes 120. Saved sizes and
            // offsets are rescaled from their stored DPI to this value.
            var scaleDpi = (int)Math.Round(scale * 96);
            var owner = new PickerRect(ownerWindow.Position.X, ownerWindow.Position.Y, ownerWindow.Size.Width, ownerWindow.Size.Height);
            var work = WorkAreaOf(DisplayArea.GetFromWindowId(ownerWindow.Id, DisplayAreaFallback.Nearest));
            var save = Placement;
            // A saved width is rescaled to the owner's current DPI. Otherwise 590 dips are used,
            // which gives 885 px at scale 1.5.
            var width = save.placed && save.width > 0 ? LyricsStagingPickerRules.Rescale(save.width, save.dpi, scaleDpi) : (int)Math.Round(DefaultWidthDips * scale);
            var height = save.placed && save.height > 0 ? LyricsStagingPickerRules.Rescale(save.height, save.dpi, scaleDpi) : Math.Max((int)Math.Round(MinHeightDips * scale), owner.Height);
            // Computed first as the fallback position in case the saved offset cannot be used.
            var placed = LyricsStagingPickerRules.Beside(owner, width, height, work);
            if (save.placed)
            {
                var saved = new PickerOffset(save.rightSide, LyricsStagingPickerRules.Rescale(save.gap, save.dpi, scaleDpi),
                    LyricsStagingPickerRules.Rescale(save.dy, save.dpi, scaleDpi));
                var restored = LyricsStagingPickerRules.FromOffset(owner, saved, width, height);
                var restoredWork = WorkAreaOf(DisplayArea.GetFromRect(new RectInt32(restored.X, restored.Y, restored.Width, restored.Height), DisplayAreaFallback.Nearest));
                // The saved offset is used only if it still places the window attached to the
                // owner and passes MostlyInside with a 0.8 threshold on the display it lands on.
                // The result is then clamped, and that display's work area is used for cascading.
                if (LyricsStagingPickerRules.IsAttached(owner, saved, width, height) && LyricsStagingPickerRules.MostlyInside(restored, restoredWork, 0.8))
                { placed = LyricsStagingPickerRules.Clamp(restored, restoredWork); work = restoredWork; }
            }
            // もう一方の窓と重ならないようにずらす
            if (host.Sibling(kind) is { } sibling)
            {
                var siblingRect = new PickerRect(sibling.Position.X, sibling.Position.Y, sibling.Size.Width, sibling.Size.Height);
                // Shifts by 32 dips scaled to pixels, so the effect and font windows can be open
                // together without one covering the other.
                placed = LyricsStagingPickerRules.Cascade(placed, siblingRect, (int)Math.Round(CascadeDips * scale), work);
            }
            AppWindow.MoveAndResize(new RectInt32(placed.X, placed.Y, placed.Width, placed.Height));
        }
        catch (Exception ex) { AppLog.Warn("Lyrics", "演出・書体を選ぶ窓を歌詞ウィンドウの隣に置けませんでした", ex); }
    }

    private static PickerRect WorkAreaOf(DisplayArea area)
    {
        // Without a display area, a fixed rectangle at the origin is used.
        if (area is null) return new PickerRect(0, 0, 1920, 1080);
        var w = area.WorkArea;
        return new PickerRect(w.X, w.Y, w.Width, w.Height);
    }

    /// <summary>オーナーからの位置と窓の寸法を覚えて、次に開いたとき同じ所に置く。最大化・最小化中の値は覚えない。</summary>
    private void SavePlacement()
    {
        try
        {
            // Maximized or minimized sizes are not stored; only the Restored state is saved.
            if (AppWindow.Presenter is OverlappedPresenter mine && mine.State != OverlappedPresenterState.Restored) return;
            var ownerWindow = host.Owner();
            if (ownerWindow is null) return;
            // A minimized owner's rectangle would give an offset that is not useful later, so
            // nothing is saved.
            if (ownerWindow.Presenter is OverlappedPresenter ownerPresenter && ownerPresenter.State == OverlappedPresenterState.Minimized) return;
            var size = AppWindow.Size;
            if (size.Width <= 0 || size.Height <= 0 || ownerWindow.Size.Width <= 0) return;
            var position = AppWindow.Position;
            var offset = LyricsStagingPickerRules.OffsetOf(
                new PickerRect(ownerWindow.Position.X, ownerWindow.Position.Y, ownerWindow.Size.Width, ownerWindow.Size.Height),
                new PickerRect(position.X, position.Y, size.Width, size.Height));
            var setting = Placement;
            setting.placed = true;
            setting.rightSide = offset.RightSide;
            setting.gap = offset.Gap;
            setting.dy = offset.Dy;
            setting.width = size.Width;
            setting.height = size.Height;
            // Stored with the pixel values so PlaceBesideOwner can rescale them if the owner later
            // sits at a different scale.
            setting.dpi = (int)Math.Round(WindowDpi.ScaleFor(ownerWindow) * 96);
            AppSetting.RequestSave();
        }
        catch (Exception ex) { AppLog.Warn("Lyrics", "演出・書体を選ぶ窓の位置を覚えられませんでした", ex); }
    }

    private void OnClosed()
    {
        // The flag makes repeat close notifications do nothing, so placement is saved and the host
        // is told only once.
        if (closed) return;
        closed = true;
        // Runs before the grids are disposed, while AppWindow still reports this window's size and
        // position.
        SavePlacement();
        // AppTheme.Changed is a type-level event; unsubscribing stops it from calling UpdatePin on
        // this closed window.
        AppTheme.Changed -= OnThemeChanged;
        recentGrid.Dispose();
        allGrid.Dispose();
        host.Closed(this);
    }
}
