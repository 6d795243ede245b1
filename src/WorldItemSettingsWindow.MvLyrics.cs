using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

// The item settings window's MV lyrics effect and font selection and its rows, with the window's
// constructor and closing, and the browser and roulette pages.
internal sealed partial class WorldItemSettingsWindow
{
    /// <summary>Opens the world's item list (set by the world page).</summary>
    internal Action? OpenWorldItems;
    /// <summary>Which font list a font request was made for, by family; cleared on close.</summary>
    private readonly Dictionary<string, int> mvFontGenerations = new();
    /// <summary>The microphone this window borrowed for the voice meter, if any.</summary>
    private IDisposable? microphone;

    /// <summary>
    /// The settings window of one world item. It edits a copy (the draft) and saves it through
    /// <paramref name="save"/>; <paramref name="readLive"/> reads the running item and
    /// <paramref name="editRuntime"/> changes it (counts, pauses, reloads) outside the draft.
    /// </summary>
    public WorldItemSettingsWindow(WorldItemState item, Func<WorldItemState, Task> save,
        Func<WorldItemState> readLive, Action<Action<WorldItemState>> editRuntime)
    {
        draft = item.Clone();
        this.save = save;
        this.readLive = readLive;
        this.editRuntime = editRuntime;
        baselineJson = WorldItemSerializer.SerializeConfiguration(draft);
        effectSyncOnlyControls = new();
        effectFixedColorControls = new();
        mvSampleText = "";
        Title = WorldItemCatalog.DisplayName(draft.Kind) + " の設定";
        error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ThemeBrushes.Follow("SystemFillColorCriticalBrush") };
        closeButton = new Button { Content = "閉じる", HorizontalAlignment = HorizontalAlignment.Right };
        closeButton.Click += OnCloseClick;
        noticeText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        refreshButton = new Button { Content = "表示を更新", Visibility = Visibility.Collapsed };
        refreshButton.Click += OnRebuildRequested;
        noticePanel = new StackPanel { Spacing = 4, Visibility = Visibility.Collapsed };
        noticePanel.Children.Add(noticeText);
        noticePanel.Children.Add(refreshButton);
        form = new StackPanel { Spacing = 8 };
        var root = new StackPanel { Padding = UiStyles.WindowPadding, Spacing = 8 };
        root.Children.Add(noticePanel);
        root.Children.Add(form);
        Content = new ScrollViewer { Content = root };
        // RebuildForm builds the form and puts the error text and close button under it.
        RebuildForm();
        Closed += OnClosedFlushPendingApply;
        Closed += OnClosedCloseSelectionWindows;
        Closed += (_, _) => mvSettingsClosed = true;
        Resize(draft is WorldEffectItemState ? EffectWindowWidth : 520,
            draft switch { WorldEffectItemState => EffectWindowHeight, WorldMvLyricsItemState => MvLyricsWindowHeight, _ => 720 });
        WindowGroup.Register(this);
    }

    /// <summary>Closes, unless an MV lyrics item has no effect or no font chosen (it could not be drawn).</summary>
    private void TryClose()
    {
        if (MvSelectionIncomplete)
        {
            error.Text = mvEffectChoice is { Count: 0 } ? MvEffectEmptyText : MvFontEmptyText;
            return;
        }
        Close();
    }

    private void CloseMvSelectionWindows()
    {
        if (mvEffectWindow is { IsDisposed: false }) mvEffectWindow.Close();
        if (mvFontWindow is { IsDisposed: false }) mvFontWindow.Close();
    }

    private void RefreshForm() => RebuildForm();

    /// <summary>The largest timer value the hour, minute and second boxes can hold (99:59:59).</summary>
    private const long MaxTimerSeconds = 99 * 3600 + 59 * 60 + 59;

    private static double ReadNumber(NumberBox box) => NumberBoxValueOrZero(box);

    private void OnLiveTimerTick(DispatcherQueueTimer sender, object args) => RefreshLiveInfo();

    // ----- the browser page (the work is done by BrowserSection / OperatorPanel) -----

    /// <summary>What an edit of the browser item sees: the browser state in the draft.</summary>
    private sealed record BrowserItemEdit(WorldBrowserItemState Browser);

    private BrowserSection BrowserPage(WorldBrowserItemState browser) => new()
    {
        owner = this, browser = browser, homeBox = homeBox!, homeError = homeError!, domainBox = domainBox!, status = status!,
    };

    private void ApplyBrowserHome(WorldBrowserItemState browser) => BrowserPage(browser).CommitHome();

    private void ApplyBrowserViewWidth(WorldBrowserItemState browser, int index)
    {
        BrowserPage(browser).SetViewWidth(index);
        ApplyDraftImmediately();
    }

    private void ApplyBrowserDomains(WorldBrowserItemState browser) => BrowserPage(browser).OnDomainsCommit(this, null!);

    private void ApplyAddress(WorldBrowserItemState browser) => BrowserPage(browser).ShowStatus();

    private void RebuildOperators()
    {
        if (draft is WorldBrowserItemState browser && operatorPanel != null)
            new OperatorPanel { owner = this, browser = browser, members = operatorPanel }.UpdateMemberPanel();
    }

    /// <summary>
    /// Applies an edit of the browser item to the draft and saves it. Returns false (with the
    /// reason shown) when the edit could not be made.
    /// </summary>
    private bool TryApplyWorldItemEdit(Action<BrowserItemEdit> edit, string what, string retryHint)
    {
        if (draft is not WorldBrowserItemState browser) return false;
        error.Text = "";
        try { edit(new BrowserItemEdit(browser)); }
        catch (Exception ex)
        {
            error.Text = $"{what}を変えられませんでした（{retryHint}もう一度）: {ex.Message}";
            return false;
        }
        ApplyDraftImmediately();
        return true;
    }

    /// <summary>Asks every member's page to load again (the hosts reload when the sequence moves).</summary>
    private void ReloadBrowser() => EditRuntime(live => { if (live is WorldBrowserItemState b) b.ReloadSequence++; });

    // ----- the roulette page (the handlers are in RouletteSection) -----

    private void AddRouletteSettings(WorldRouletteItemState roulette)
    {
        var page = new RouletteSection { owner = this, roulette = roulette, modeButtons = new() };
        var section = AddSection("マスの中身");
        var modes = new (WorldRouletteLabelMode Mode, string Label)[]
        {
            (WorldRouletteLabelMode.Number, "数字"), (WorldRouletteLabelMode.Alphabet, "アルファベット"),
            (WorldRouletteLabelMode.Prefecture, "都道府県"), (WorldRouletteLabelMode.BloodType, "血液型"),
            (WorldRouletteLabelMode.Animal, "動物"), (WorldRouletteLabelMode.Zodiac, "星座"), (WorldRouletteLabelMode.Eto, "干支"),
            (WorldRouletteLabelMode.Members, "ルームの人"), (WorldRouletteLabelMode.Viewers, "配信の視聴者"),
            (WorldRouletteLabelMode.Custom, "自分で書く"),
        };
        var buttons = new VariableSizedWrapGrid { Orientation = Orientation.Horizontal };
        foreach (var (mode, label) in modes)
        {
            var button = new Button { Content = label, Margin = new Thickness(0, 0, 6, 6) };
            button.Click += (_, _) => page.OnModeClick(mode);
            page.modeButtons.Add((mode, button));
            buttons.Children.Add(button);
        }
        section.Children.Add(buttons);
        page.modeNote = UiStyles.Text("", TextRole.Caption);
        page.modeNote.TextWrapping = TextWrapping.Wrap;
        section.Children.Add(page.modeNote);
        page.count = AddNumber("マスの数", roulette.CellCount, WorldRouletteItemState.MinCells, WorldRouletteItemState.MaxCells, page.SetCellCount, section);
        page.customPanel = new StackPanel { Spacing = 4 };
        page.custom = new TextBox { Text = string.Join("\r", roulette.CustomLabels), AcceptsReturn = true, MinHeight = 120 };
        page.customNote = UiStyles.Text(CustomNote(roulette), TextRole.Caption);
        page.customNote.TextWrapping = TextWrapping.Wrap;
        page.custom.TextChanged += page.OnCustomChanged;
        page.customPanel.Children.Add(page.custom);
        page.customPanel.Children.Add(page.customNote);
        section.Children.Add(page.customPanel);
        var look = AddSection("色");
        AddColor("色 A", roulette.ColorA, page.SetColorA, false, look);
        AddColor("色 B", roulette.ColorB, page.SetColorB, false, look);
        AddToggle("文字の色を自動で選ぶ", roulette.AutoInk, page.SetAutoInk, look);
        page.UpdateMode();
    }

    // ----- the MV lyrics effect selection -----

    /// <summary>The lyric line the effects are shown with: the playing line, else the line last sent.</summary>
    private static string CurrentMvSample(WorldMvLyricsItemState item)
    {
        var log = WorldDynamicItemContext.Capture();
        var raw = log is { PlaybackActive: true } && !string.IsNullOrWhiteSpace(log.CurrentLyrics) ? log.CurrentLyrics : item.SyncedLine;
        return string.IsNullOrWhiteSpace(raw) ? "" : item.DisplayLine(raw);
    }

    /// <summary>Sends the effect list (name, on, added since the save) to the open selection window.</summary>
    private void PushMvEffectWindow(WorldMvLyricsItemState item)
    {
        if (mvEffectWindow is not { IsDisposed: false } window) return;
        var effects = WorldMvLyricsCatalog.Effects;
        window.SetItems(effects.Select((effect, index) =>
            (WorldMvLyricsCatalog.DisplayName(effect), IsMvEffectOn(item, effect), index >= mvEffectFirstNew)).ToList());
    }

    /// <summary>Shows the chosen effects' count, the ones added since the save and the empty warning.</summary>
    private void RefreshMvEffectSelection(WorldMvLyricsItemState item)
    {
        if (mvEffectCount != null) mvEffectCount.Text = MvEffectCountText(item);
        var effects = WorldMvLyricsCatalog.Effects;
        if (mvEffectCaption != null)
        {
            var on = effects.Where(effect => IsMvEffectOn(item, effect)).Select(WorldMvLyricsCatalog.DisplayName).ToList();
            mvEffectCaption.Text = string.Join("・", on.Take(8)) + (on.Count > 8 ? $" ほか {on.Count - 8} 種" : "");
        }
        int added = Math.Max(0, effects.Count - Math.Min(mvEffectFirstNew, effects.Count));
        if (mvEffectAddedText != null) mvEffectAddedText.Text = $"保存の後に追加された演出: {added} 種";
        if (mvEffectAddedPanel != null) mvEffectAddedPanel.Visibility = added > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (mvEffectEmpty != null) mvEffectEmpty.Visibility = mvEffectChoice is { Count: 0 } ? Visibility.Visible : Visibility.Collapsed;
        PushMvEffectWindow(item);
    }

    /// <summary>Keeps the sample line current while a song plays, and the open effect window with it.</summary>
    private void RefreshMvThumbnails()
    {
        if (draft is not WorldMvLyricsItemState item) return;
        var sample = CurrentMvSample(item);
        if (sample == mvSampleText) return;
        mvSampleText = sample;
        PushMvEffectWindow(item);
    }

    /// <summary>Applies a song-font edit to the MV lyrics draft, saves it and redraws the song font rows.</summary>
    private void ApplyMvSong(Action<WorldMvLyricsItemState> edit)
    {
        if (draft is not WorldMvLyricsItemState item) return;
        error.Text = "";
        try { edit(item); }
        catch (Exception ex) { error.Text = ex.Message; return; }
        ApplyDraftImmediately();
        mvSongFontShown = null;
        RefreshMvSongFont();
    }

    /// <summary>
    /// Echoes whether the item follows the song to the running item at once, so it takes (or
    /// leaves) the song's staging without waiting for the save.
    /// </summary>
    private void EchoFollowSongToStaging(WorldMvLyricsItemState item) =>
        EditRuntime(live => { if (live is WorldMvLyricsItemState mv) mv.FollowSong = item.FollowSong; });

    // ----- the MV lyrics font selection (the same shape as the effect selection) -----

    /// <summary>The catalogue's fonts (family, description, whether free to use), built once per catalogue load.</summary>
    private IReadOnlyList<(string RequestedFamilyName, string Description, bool LicenseIsFree)> MvFontList()
    {
        if (mvFontList != null && mvFontListGeneration >= 0) return mvFontList;
        var fonts = FontCatalog.Current?.Fonts ?? new List<FontCatalog.Entry>();
        mvFontList = fonts.Where(font => font.Family.Length > 0)
            .Select(font => (font.Family, font.DisplayName.Length > 0 ? font.DisplayName : font.Family,
                font.License.StartsWith("OFL", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        mvFontListGeneration = Math.Max(0, mvFontListGeneration) + 1;
        return mvFontList;
    }

    private bool IsMvFontOn(WorldMvLyricsItemState item, string family) =>
        mvFontChoice?.Contains(family, StringComparer.OrdinalIgnoreCase) ?? item.IsFontOn(family);

    /// <summary>The "使う書体" row, its caption and the empty warning; choosing is in its own window.</summary>
    private void AddMvFontSelection(WorldMvLyricsItemState item, Panel host)
    {
        mvFontChoice = null;
        host.Children.Add(MvSelectionRow("使う書体", out mvFontCount, OpenMvFontWindow));
        mvFontCaption = MvCaption("");
        host.Children.Add(mvFontCaption);
        mvFontEmpty = MvCaption(MvFontEmptyText);
        mvFontEmpty.Foreground = ThemeBrushes.Danger;
        host.Children.Add(mvFontEmpty);
        if (FontCatalog.Current == null && !mvFontCatalogRequested)
        {
            mvFontCatalogRequested = true;
            new MvFontSection { owner = this, item = item }.ReloadFontsAsync().Forget("WorldItemSettings.LoadMvFonts");
        }
        RefreshMvFontSelection(item);
    }

    private void OpenMvFontWindow()
    {
        if (mvSettingsClosed || draft is not WorldMvLyricsItemState item) return;
        var window = mvFontWindow;
        if (window == null)
        {
            var section = new MvFontSection { owner = this, item = item };
            window = new WorldMvLyricsSelectionWindow(WorldMvLyricsSelectionKind.Fonts);
            window.Toggled += section.ToggleFont;
            window.AllRequested += section.SelectAll;
            window.NoneRequested += section.SelectNone;
            window.CloseBlocked = section.IsNoneSelected;
            var opened = window;
            WindowEventHooks.AddClosed(window, () => section.ForgetFontWindow(opened));
            mvFontWindow = window;
            PushMvFontWindow(item);
            if (!window.HasSavedPosition) window.PlaceBeside(this, mvEffectWindow != null);
        }
        window.Activate();
    }

    private void ToggleMvFont(WorldMvLyricsItemState item, int index)
    {
        var fonts = MvFontList();
        if ((uint)index >= (uint)fonts.Count) return;
        var next = mvFontChoice ?? fonts.Select(font => font.RequestedFamilyName).Where(family => item.IsFontOn(family)).ToList();
        var family = fonts[index].RequestedFamilyName;
        if (next.RemoveAll(name => string.Equals(name, family, StringComparison.OrdinalIgnoreCase)) == 0) next.Add(family);
        SetMvFontChoice(item, next);
    }

    /// <summary>Changes the choice; a non-empty one goes to the item at once (an empty one stays on screen only).</summary>
    private void SetMvFontChoice(WorldMvLyricsItemState item, List<string> families)
    {
        if (families.Count == 0) mvFontChoice = families;
        else
        {
            mvFontChoice = null;
            item.SetFontsOn(families, MvFontList().Select(font => font.RequestedFamilyName).ToList());
            ApplyDraftImmediately();
        }
        if (!MvSelectionIncomplete) error.Text = "";
        RefreshMvFontSelection(item);
    }

    private void PushMvFontWindow(WorldMvLyricsItemState item)
    {
        if (mvFontWindow is not { IsDisposed: false } window) return;
        window.SetItems(MvFontList().Select(font => (font.Description, IsMvFontOn(item, font.RequestedFamilyName), false)).ToList());
    }

    private void RefreshMvFontSelection(WorldMvLyricsItemState item)
    {
        var fonts = MvFontList();
        int on = fonts.Count(font => IsMvFontOn(item, font.RequestedFamilyName));
        if (mvFontCount != null) mvFontCount.Text = fonts.Count == 0 ? (mvFontDownloading ? "取得中…" : "一覧がありません") : $"{on} / {fonts.Count} 書体";
        if (mvFontCaption != null) mvFontCaption.Text = item.RestrictsFonts ? "" : "すべての書体を使います";
        if (mvFontEmpty != null) mvFontEmpty.Visibility = mvFontChoice is { Count: 0 } ? Visibility.Visible : Visibility.Collapsed;
        PushMvFontWindow(item);
    }

    /// <summary>The fields and fill steps of FontPicker (its loading step is in WorldItemSettingsWindow.Editors.cs).</summary>
    private sealed partial class FontPicker
    {
        public WorldItemSettingsWindow owner = null!;
        public ComboBox combo = null!;
        public string current = "";

        internal void FillFonts()
        {
            combo.Items.Clear();
            foreach (var font in FontCatalog.Current?.Fonts ?? new List<FontCatalog.Entry>()) combo.Items.Add(font.Family);
        }

        internal void SelectCurrentFont() => combo.SelectedIndex = Math.Max(0, combo.Items.IndexOf(current));
    }

    // ----- rows of the MV lyrics settings -----

    private static TextBlock MvCaption(string text)
    {
        var caption = UiStyles.Text(text, TextRole.Caption);
        caption.TextWrapping = TextWrapping.Wrap;
        return caption;
    }

    private static Button MvRowButton(string text) => new() { Content = text, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>A title with a hint under it on the left and a button on the right.</summary>
    private static Grid MvActionRow(string title, out TextBlock hint, Button button)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title });
        hint = MvCaption("");
        text.Children.Add(hint);
        row.Children.Add(text);
        Grid.SetColumn(button, 1);
        row.Children.Add(button);
        return row;
    }

    /// <summary>A row of the song font panel: what it shows, and the button that changes it.</summary>
    private void MvInfoRow(string title, string value, Button button)
    {
        mvSongFontPanel!.Children.Add(MvActionRow(title, out var hint, button));
        hint.Text = value;
    }

    /// <summary>A row that counts what is chosen and opens the chooser.</summary>
    private static Grid MvSelectionRow(string title, out TextBlock count, Action open)
    {
        var button = MvRowButton("選ぶ…");
        button.Click += (_, _) => open();
        return MvActionRow(title, out count, button);
    }

    private void MvAlert(string title, string message) =>
        DialogHost.ShowAsync(new ContentDialog
        {
            XamlRoot = Content?.XamlRoot, Title = title, Content = message, CloseButtonText = "OK",
        }).Forget("WorldItemSettings.MvAlert");
}
