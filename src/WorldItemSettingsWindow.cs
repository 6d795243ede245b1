/*
 * Builds the settings panel for a shared browser item and tears down the window's shared resources
 * when the window closes. AddBrowserSettings adds sections for the home URL, page width and
 * border, allowed domains, operators and group behaviour, and each control sends its change
 * through an apply or edit helper. Switch and operator changes refresh the page or the operator
 * list only when that edit goes through. Permission flags set from outside decide which sections
 * take input, and ApplyBrowserPermissions rebuilds the form so new flags take effect. A one-second
 * repeating timer keeps the address status current until the Closed handler stops it and drops the
 * window's references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace PribeZa;

internal sealed partial class WorldItemSettingsWindow : Window, IPerWindowPin
{
    /// <summary>
    /// Working copy of the item being edited; ItemId at the end of the class reads its id from
    /// here.
    /// </summary>
    private readonly WorldItemState draft;
    private readonly Func<WorldItemState, Task> save;
    private readonly Func<WorldItemState> readLive;
    private readonly Action<Action<WorldItemState>> editRuntime;
    // 曲情報アイテムの更新状況 (保存のたびに作り直す部分とは別に置く)。タイマーは
    // このウィンドウが閉じるまで止めない。閉じたら掃除して参照を切る。
    private TextBlock? liveInfo;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? liveTimer;
    private readonly StackPanel form;
    private readonly TextBlock error;
    /// <summary>
    /// Counter kept alongside applyPending and ApplyDebounceMs for the delayed apply of edits.
    /// </summary>
    private int applyGeneration;
    private readonly Button closeButton;
    private string baselineJson;
    private readonly TextBlock noticeText;
    private readonly Button refreshButton;
    private readonly StackPanel noticePanel;
    internal Func<bool>? SavesAreAuthoritative;
    private TextBlock? mvFontModeCaption;
    private FrameworkElement? mvFontCurrentPanel;
    private TextBlock? mvFontCurrentText;
    private ComboBox? mvEffectCombo;
    // 使える演出の一覧の取得中の文
    private TextBlock? mvEffectModeCaption;
    private const int MvLyricsWindowHeight = 860;
    private const double MvFontRowOneLineMinWidth = 440;
    private const double ResponsiveTwoColumnMinWidth = 420;
    private Action? openCuePalette;
    private Button? mvCueButton;
    private TextBlock? mvCueNote;
    private ComboBox? mvFontCombo;
    private TextBlock? mvFontComboNote;
    private StackPanel? mvSongFontPanel;
    private string? mvSongFontShown;
    // 曲情報アイテムの「もっと見る」(最初はタイトルとアーティストの 2 行だけ)
    private Expander? liveExpander;
    // 人が開いている間は、更新のたびに閉じに戻さない
    private bool liveKeepExpanded;
    // 声の高さ (MIDI 番号) を取る機械
    private VoicePitchDetector? voiceDetector;
    // 声を取る機械へまだ渡せていないぶんの、マイクから受けた音。余りを次に足す
    private float[]? voiceWindow;
    private const double FontSizeSliderSteps = 1000.0;
    private StackPanel? diceShapePanel;
    internal Action? OpenPictureList;
    internal Func<bool>? PreviewPictureTransition;
    // データ保存の遅延適用: 入力ごとの送信を抑える。
    private const int ApplyDebounceMs = 200;
    private bool applyPending;
    private WorldEffectThumbnailGrid? effectGrid;
    private bool effectGridCloseHooked;
    private StackPanel? effectParameterPanel;
    private StackPanel? effectSpeedPanel;
    private StackPanel? effectLookPanel;
    private TextBlock? effectCaption;
    /// <summary>
    /// Controls collected by effect mode, held in lists so they can be switched as a group.
    /// </summary>
    private readonly List<Control> effectSyncOnlyControls;
    private readonly List<Control> effectFixedColorControls;
    private const int EffectWindowWidth = 660;
    private const int EffectWindowHeight = 860;
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? effectPauseTimer;
    private StackPanel? mvFamilyPanel;
    private TextBlock? mvRecommendedState;
    private Button? mvRecommendedButton;
    private bool mvRecommendedFetching;
    private WorldMvLyricsSelectionWindow? mvEffectWindow;
    private WorldMvLyricsSelectionWindow? mvFontWindow;
    // この画面が閉じられた後は、後から入った取得や
    // 一覧の知らせで借りた道具を作り直させない
    private bool mvSettingsClosed;
    private TextBlock? mvEffectCount;
    private TextBlock? mvFontCount;
    private TextBlock? mvEffectCaption;
    // 新しく選んだ演出だけを別にまとめた列
    private StackPanel? mvEffectAddedPanel;
    private TextBlock? mvEffectAddedText;
    // 0 になったとき強い色で出す文
    private TextBlock? mvEffectEmpty;
    private TextBlock? mvFontCaption;
    private TextBlock? mvFontEmpty;
    private HashSet<WorldMvLyricsEffect>? mvEffectChoice;
    private List<string>? mvFontChoice;
    private int mvEffectFirstNew;
    private bool mvEffectFirstNewTaken;
    /// <summary>取得した書体 (ファミリー名, 説明, 無料かどうか)。</summary>
    private IReadOnlyList<(string RequestedFamilyName, string Description, bool LicenseIsFree)>? mvFontList;
    /// <summary>作った枠の印。古い枠が置いた足場を使う場所へ届かないようにする</summary>
    private int mvFontListGeneration;
    private bool mvFontDownloading;
    /// <summary>自分で取得を開始したあと</summary>
    private bool mvFontCatalogRequested;
    /// <summary>出す歌詞。走っているアプリでは今流れている歌詞、無ければ固定している歌詞</summary>
    private string mvSampleText;
    private const float MvFontStillSeconds = 2f;
    /// <summary>
    /// Text shown when no effect is chosen. It tells the user the previous setting stays in use and
    /// the window cannot be closed until at least one is chosen.
    /// </summary>
    private const string MvEffectEmptyText = "使う演出を 1 つ以上選んでください"
        + "（選ぶまでは前の設定のまま使います。このままでは閉じられません）";
    private const string MvFontEmptyText = "使う書体を 1 つ以上選んでください"
        + "（選ぶまでは前の設定のまま使います。このままでは閉じられません）";
    // ルーレット: そのとき入っている名前 (アプリが決める)
    internal Func<IReadOnlyList<string>>? RouletteMemberNames;
    internal Func<IReadOnlyList<string>>? RouletteViewerNames;
    internal Action<IReadOnlyList<string>>? UnskipSetlistSongs;
    /// <summary>
    /// Supplies each member's name and role as a pair.
    /// </summary>
    public Func<IReadOnlyList<(string Name, string Role)>>? BrowserMembers { get; set; }
    /// <summary>
    /// Read only while the operator section is built, where it sets whether the scope choice is
    /// enabled.
    /// </summary>
    public bool BrowserCanEditOperators { get; set; }
    /// <summary>
    /// Read only while the form is built: when false, the page, allowed-pages and group sections
    /// are dimmed and stop taking input.
    /// </summary>
    public bool BrowserCanOperate { get; set; }

    /// <summary>
    /// The permission flags are read only while controls are created, so the form is built again
    /// rather than updated in place; set the flags before calling this.
    /// </summary>
    public void ApplyBrowserPermissions()
    {
        RebuildForm();
    }

    private void AddBrowserSettings(WorldBrowserItemState browser)
    {
        var page = AddSection("ページ");
        page.Children.Add(new TextBlock { Text = "ホームの URL" });
        // Kept in a field so the apply helper can read the typed URL after the form is built.
        homeBox = new TextBox { Text = browser.HomeUrl, PlaceholderText = "https://…", IsSpellCheckEnabled = false,
            HorizontalAlignment = HorizontalAlignment.Stretch };
        var homeApply = new Button { Content = "適用" };
        var homeRow = new Grid { ColumnSpacing = 8 };
        homeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        homeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(homeApply, 1);
        homeRow.Children.Add(homeBox);
        homeRow.Children.Add(homeApply);
        page.Children.Add(homeRow);
        // Starts collapsed with empty text, so it takes no space until the apply helper has
        // something to show.
        homeError = UiStyles.Text("", TextRole.Caption);
        homeError.TextWrapping = TextWrapping.Wrap;
        homeError.Visibility = Visibility.Collapsed;
        page.Children.Add(homeError);
        // The button and Enter in the box both call the same apply path, so either route gives the
        // same checks and result.
        homeApply.Click += (_, _) => ApplyBrowserHome(browser);
        homeBox.KeyDown += (_, key) =>
        {
            if (key.Key == Windows.System.VirtualKey.Enter) ApplyBrowserHome(browser);
        };
        // Status line under the URL row; ApplyAddress fills it right away and again on every timer
        // tick.
        status = UiStyles.Text("", TextRole.Caption);
        status.TextWrapping = TextWrapping.Wrap;
        page.Children.Add(status);
        var note = UiStyles.Text(
            "最初に出すページと、帯の ⌂ で戻るページです。https のページだけ開けます (宅内の機器・"
            + "この PC・ポート番号付きの URL は開けません)。誰かが別のページへ移った後にホームを変"
            + "えても、いま開いているページはそのままです (⌂ で開きます)。"
            + "開いているページは、アイテムを選んだときに上に出る帯の URL 欄やリンクのクリックで、"
            + "全員の画面で変わります。", TextRole.Caption);
        note.TextWrapping = TextWrapping.Wrap;
        page.Children.Add(note);

        var look = AddSection("表示");
        // A saved width that is not in ViewWidths makes IndexOf return -1. Math.Max turns that
        // into 0, so the first width is shown selected instead of an invalid index.
        var widthIndex = Math.Max(0, Array.IndexOf(WorldBrowserItemState.ViewWidths, browser.ViewWidth));
        AddChoice("ページの幅", WorldBrowserItemState.ViewWidths.Select(width => $"{width} px").ToArray(),
            widthIndex, index => ApplyBrowserViewWidth(browser, index), look);
        var widthNote = UiStyles.Text(
            "ページを何 px の幅の画面として表示するか。全員の PC で同じ幅にするので、窓の大きさや表示"
            + "倍率が違っても同じ並びで見えます。狭くすると文字が大きく、広くすると一度にたくさん見"
            + "えます。", TextRole.Caption);
        widthNote.TextWrapping = TextWrapping.Wrap;
        look.Children.Add(widthNote);
        AddBorderAppearance(browser, look);

        var allow = AddSection("開いてよいページ");
        allow.Children.Add(new TextBlock { Text = "許可するドメイン (1 行に 1 つ。空なら制限しない)" });
        domainBox = new TextBox
        {
            Text = string.Join("\r", browser.AllowedDomains),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            MinHeight = 80,
            PlaceholderText = "wikipedia.org\ryoutube.com",
            IsSpellCheckEnabled = false
        };
        allow.Children.Add(domainBox);
        var domainApply = new Button { Content = "適用", Margin = new Thickness(0, 8, 0, 0) };
        // Domains are applied only on the button, not per keystroke, so a half-typed list is never
        // sent.
        domainApply.Click += (_, _) => ApplyBrowserDomains(browser);
        allow.Children.Add(domainApply);
        var domainNote = UiStyles.Text(
            "書いたドメインとその下 (wikipedia.org なら ja.wikipedia.org も) だけを開きます。"
            + "ページに埋め込まれた動画などは対象外です。", TextRole.Caption);
        domainNote.TextWrapping = TextWrapping.Wrap;
        allow.Children.Add(domainNote);
        AddBrowserOperators(browser);

        var everyone = AddSection("全員で見る");
        AddSwitchRow(
            "クリックを全員のページで再現する",
            browser.ReplayClicks,
            value =>
            {
                // The browser reloads only when the edit is accepted; if another item is being
                // edited, nothing changes and no reload happens.
                if (TryApplyWorldItemEdit(
                    item => item.Browser.ReplayClicks = value,
                    "全員ページのクリック", "ほかのアイテムの編集が終わってから")) ReloadBrowser();
            },
            everyone,
            "Cookie の同意の帯を閉じる・開け閉めするなど、ページの中の変化をそろえます。"
            + "スクロールが少しずれていると違う所を押すことがあります "
            + "(押した結果のページの移動は、操作した人のページに合わせます)");
        AddSwitchRow(
            "開いている URL を配信に出す",
            browser.ShowUrl,
            value =>
            {
                // Same pattern as the click switch: the setting and the reload happen together or
                // not at all.
                if (TryApplyWorldItemEdit(
                    item => item.Browser.ShowUrl = value,
                    "全員ページのクリック", "ほかのアイテムの編集が終わってから")) ReloadBrowser();
            },
            everyone, "アイテムの上端に URL の帯を描きます。配信を見ている人にも、どのページかが分かります");

        // Only the page, allowed-pages and group sections are locked here. The 表示 section is left
        // as is, and the operator choice follows BrowserCanEditOperators instead.
        if (!BrowserCanOperate)
        {
            // 表示専用の人は、アイテムを動かせないのと同じ線で送れない。
            page.IsHitTestVisible = false;
            page.Opacity = 0.5;
            allow.IsHitTestVisible = false;
            allow.Opacity = 0.5;
            everyone.IsHitTestVisible = false;
            everyone.Opacity = 0.5;
        }

        form.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Message = "ページはメンバーそれぞれの PC で開きます (ログインしていない状態。音は右クリックの「この PC だけ音を出す」で)。"
                + "開いているページ・戻る・進む・スクロールの位置は全員でそろえます。"
                + "ログインや入力した文字の中身は、それぞれの PC のページにしか入りません。"
        });
        // Called once before the timer starts so the status is filled at once rather than after
        // the first one-second tick.
        ApplyAddress(browser);
        liveTimer = DispatcherQueue.CreateTimer();
        liveTimer.Interval = TimeSpan.FromSeconds(1);
        liveTimer.IsRepeating = true;
        // Repeats every second for as long as the window is open, so the status follows page
        // changes made by anyone.
        liveTimer.Tick += (_, _) => ApplyAddress(browser);
        liveTimer.Start();
        // When the window closes, this handler clears callbacks, stops timers, closes selection
        // windows that are not yet disposed and disposes the microphone. Later callbacks then find
        // nulls instead of live objects.
        WindowEventHooks.AddClosed(this, (_, _) =>
        {
            UnskipSetlistSongs = null;
            PreviewPictureTransition = null;
            effectPauseTimer?.Stop();
            effectPauseTimer = null;
            // IsDisposed is checked first so an already closed child window is not closed a second
            // time.
            if (mvEffectWindow is { IsDisposed: false }) mvEffectWindow.Close();
            if (mvFontWindow is { IsDisposed: false }) mvFontWindow.Close();
            OpenWorldItems = null;
            mvEffectChoice = null;
            mvFontChoice = null;
            // Cleared with the choice lists so font generation records do not outlive the window.
            mvFontGenerations.Clear();
            // The handler removed here is OnLiveTimerTick, but the browser tick above was added as
            // a lambda; stopping the timer ends either tick before its reference is dropped.
            liveTimer?.Stop();
            if (liveTimer is not null) liveTimer.Tick -= OnLiveTimerTick;
            liveTimer = null;
            liveInfo = null;
            microphone?.Dispose();
            microphone = null;
            voiceDetector = null;
        });
    }

    private void AddBrowserOperators(WorldBrowserItemState browser)
    {
        var section = AddSection("操作できる人");
        // Kept in a field so RebuildOperators can refill it after the scope changes.
        operatorPanel = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(12, 4, 0, 0),
        };
        // The option order must match the numeric values of WorldBrowserOperators, because the
        // stored value is cast to the selected index and the chosen index is cast back.
        AddChoice("範囲", new[] { "全員", "オーナーと許可した人", "オーナーだけ" }, (int)browser.Operators,
            index =>
            {
                if (TryApplyWorldItemEdit(
                    item => item.Browser.Operators = (WorldBrowserOperators)index,
                    "ページの操作権", "ほかのアイテムの編集が終わってから")) RebuildOperators();
            }, section).IsEnabled = BrowserCanEditOperators;
        section.Children.Add(operatorPanel);
        // Fills the panel once after it is in the section; a later successful scope change refills
        // it.
        RebuildOperators();
        var note = UiStyles.Text(
            "ページを開く・戻る・スクロール・クリック・ページの設定ができる人です。"
            + "全員の画面と配信に出るものを決められるので、配信で使うときは絞るのがおすすめです。"
            + "変えられるのはルームオーナーだけです。", TextRole.Caption);
        note.TextWrapping = TextWrapping.Wrap;
        section.Children.Add(note);
    }

    private TextBlock? status;
    private TextBlock? homeError;
    private TextBox? homeBox;
    private TextBox? domainBox;
    private StackPanel? operatorPanel;

    /// <summary>
    /// The tooltip describes what the pin button will do next: unpin when pinned, pin when not.
    /// </summary>
    public string PinToolTip(bool pinned) => pinned
        ? "固定を解除 (選んだアイテムに付いて切り替わる窓に戻す)"
        : "このアイテム専用にして最前面に固定 (ほかのアイテムの設定を開いても残る)";

    /// <summary>
    /// Taken from the draft, so it names the item this window was opened for.
    /// </summary>
    internal string ItemId => draft.ItemId;
}
