using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

// Members of the item settings window that its other files call and none declares.
internal sealed partial class WorldItemSettingsWindow
{
    /// <summary>Opens the world's item list (set by the world page).</summary>
    internal Action? OpenWorldItems;
    /// <summary>Which font list a font request was made for, by family; cleared on close.</summary>
    private readonly Dictionary<string, int> mvFontGenerations = new();
    /// <summary>The microphone this window borrowed for the voice meter, if any.</summary>
    private IDisposable? microphone;

    private void RefreshForm() => RebuildForm();

    private static double ReadNumber(NumberBox box) => NumberBoxValueOrZero(box);

    private void OnLiveTimerTick(DispatcherQueueTimer sender, object args) => RefreshLiveInfo();

    /// <summary>The stage's counter is changed on the running item, not in the draft.</summary>
    private void SetCounterCount(double value) =>
        EditRuntime(live => (live as WorldCounterItemState)?.SetCount((int)Math.Round(value)));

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
