/*
 * Lets the user pick the effect and typeface for the next lyrics line of one MV-lyrics item, and
 * sends that choice as a cue request through the host. A 100 ms timer calls Refresh. Refresh reads
 * the item list, the next line and its remaining time, the item's cue and the planned automatic
 * style. It then updates the info rows, status line, animated preview and both thumbnail grids,
 * and rebuilds a grid only when its key record changes. Thumbnail, cancel and reset clicks go
 * through Send, which records the request in the tracker, submits it and refreshes at once. Pin
 * toggles are saved to the local palette setting, and trash clicks change the item's settings and
 * can be undone once within 20 seconds.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using WinRT.Interop;

namespace PribeZa;

// 共有パレット
//   次の行の演出と書体を選び、ホストを通じて送る窓です。選んだものはワールドを開いている全員に効きます。
//   送れる側（アイテム設定を変えられる側）は、ごみ箱でアイテムの使う演出・書体から外せます。
//   100 ms ごとに次の行と残り時間を読み直し、33 ms ごとに動きのプレビューを描き直します。
//   並べ方（左右／上下）とピン留めはこの PC に覚えます。
internal sealed class WorldMvLyricsCueWindow : Window
{
    /// <summary>
    /// Timer period for Refresh, so the remaining-seconds figure, shown with one decimal, moves in
    /// roughly 0.1 s steps.
    /// </summary>
    const int RefreshIntervalMs = 100;
    const int PreviewFrameMs = 33;      // プレビューの再描画間隔（約 30fps・演出が動いているとき）
    const double PreviewHeight = 112;   // 動きのプレビューの高さ
    /// <summary>
    /// StatusText shows a tracker reply while TickCount64 minus tracker.LastFeedbackAtMs is below
    /// this. UndoTrash also reuses it to shorten the trash row's 20 s lifetime to this span.
    /// </summary>
    const long FeedbackShowMs = 3000;   // 返事（間に合わない・反映されない・横取りされた）を見せる時間

    /// <summary>
    /// Supplies the item list, submission, user names and optional delegates (Configure, IsLocked,
    /// IsBroadcastMode, LocalRecording). Every call site treats a missing delegate as false or
    /// absent.
    /// </summary>
    readonly WorldMvLyricsCueHost host;
    /// <summary>
    /// Can name an item that is no longer listed. UpdatePicker then replaces it with the first
    /// listed id, and FindItem falls back to the first item.
    /// </summary>
    string itemId;   // 対象のアイテム（一覧で選び替えられる）
    /// <summary>
    /// Compares each refresh's item cue with the last sent request. It yields the feedback kinds
    /// used by StatusText and, through TakeResend, requests to submit again.
    /// </summary>
    readonly WorldMvLyricsCueTracker tracker = new();
    /// <summary>
    /// Loaded from the palette setting in the constructor. Its Version is part of both grid keys,
    /// so toggling a pin forces both lists to be rearranged.
    /// </summary>
    readonly WorldMvLyricsPins pins = new();

    // 並べ方（左右／上下）。選び替えたものはこの PC に覚えます（パレット設定）。
    WorldMvLyricsPaletteLayout layout;
    /// <summary>
    /// Used for the initial size in side layout and as the minimum width ApplyLayout grows to when
    /// switching to side. The stacked layout starts at 900 DIPs wide.
    /// </summary>
    const int SideLayoutWidth = 1220;        // 左右並べの既定の窓の幅
    const double SideFontColumnWidth = 320;  // 左右並べの書体の列の幅
    const double InfoLabelWidth = 76;        // 情報の行の見出し列の幅（どの行でも同じ幅にします）

    // 見た目。中身は外から来るので作り直さず、値を差し替えます。
    readonly ComboBox itemPicker = new() { MinWidth = 220, Visibility = Visibility.Collapsed };
    readonly ToggleButton stackedButton = new() { Content = "上下" };
    readonly ToggleButton sideButton = new() { Content = "左右" };
    /// <summary>
    /// Win2D canvas for the live preview. OnPreviewDraw draws into it using the device captured in
    /// OnPreviewCreateResources.
    /// </summary>
    readonly Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl previewCanvas = new() { Height = PreviewHeight, HorizontalAlignment = HorizontalAlignment.Stretch };
    readonly WorldMvLyricsCuePreview preview = new();
    Microsoft.Graphics.Canvas.CanvasDevice previewDevice;   // 描画に使う装置（CreateResources で受け取ります）
    /// <summary>
    /// Incremented on every draw failure that is not a lost device. Only the step from zero logs,
    /// so later failures stay silent for the life of the window.
    /// </summary>
    int previewDrawFailures;   // 描画失敗の数（記録が溢れないよう最初の 1 回だけ記録します）
    readonly TextBlock remainingCaption = UiStyles.Text("あと", TextRole.Caption);
    readonly TextBlock remainingValue = new() { FontSize = 40, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
    readonly TextBlock remainingUnit = UiStyles.Text("秒", TextRole.Body);
    readonly TextBlock nextText = UiStyles.Text("", TextRole.Body);
    readonly TextBlock planText = UiStyles.Text("", TextRole.Body);
    readonly TextBlock chosenText = UiStyles.Text("", TextRole.Body);
    readonly Run chosenMain = new(), chosenWho = new();
    string shownChosen = "\0";   // 選んだものの行の既知（初回は必ず書くよう、出てこない値にしておきます）
    readonly Button cancelButton = new() { Content = "取り消し", IsEnabled = false };
    readonly ToggleButton resetButton = new() { Content = "おまかせに戻す", IsEnabled = false };
    /// <summary>
    /// Null until the first UpdateResetButton call, so that call always installs a tooltip
    /// whichever state it finds.
    /// </summary>
    bool? resetShown;   // 「おまかせに戻す」のツールチップの既知
    /// <summary>
    /// Written by Send and read back only by CaptureStatus.
    /// </summary>
    string lastSentJson = "";      // 最後に送った指示
    readonly TextBlock recordingText = UiStyles.Text("", TextRole.Body);   // 記録中の注記
    string recordingTip = "";   // 記録中の注記のツールチップの既知
    /// <summary>
    /// statusHint is hidden by UpdateStatusHint whenever the status text or the trash row is
    /// visible, so only one of the three explanations shows at a time.
    /// </summary>
    readonly TextBlock statusText = UiStyles.Text("", TextRole.Body), statusHint = UiStyles.Text("押すとすぐ次の行に効きます（もう一度押すと取り消し）。ワールドを開いている全員が選べ、あとから選んだものが勝ちます", TextRole.Caption);
    readonly TextBlock trashText = UiStyles.Text("", TextRole.Body);
    readonly HyperlinkButton undoTrashButton = new() { Content = "元に戻す", Padding = new Thickness(4, 0, 4, 0) };
    readonly StackPanel trashRow = new() { Orientation = Orientation.Horizontal, Spacing = 4, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Created in BuildContent. SetRow and SetChosen skip the row visibility while these are still
    /// null.
    /// </summary>
    Grid nextRow, planRow, chosenRow;   // 空のときは見出しごと畳む
    readonly TextBlock effectHeader = UiStyles.Text("演出", TextRole.SectionHeader), effectNote = UiStyles.Text("", TextRole.Caption), fontHeader = UiStyles.Text("書体", TextRole.SectionHeader), fontHeaderNote = UiStyles.Text("", TextRole.Caption);
    /// <summary>
    /// Collapsed at start. UpdateFontGrid does not rebuild the font thumbnails while collapsed, and
    /// the Expanding handler marks them stale and refreshes.
    /// </summary>
    readonly Expander fontExpander = new() { IsExpanded = false, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    // 演出の列と書体の列（左右でも上下でも 1 回だけ作り、入れ物へ移すだけ）
    readonly StackPanel effectBlock = new() { Spacing = 8 };
    readonly StackPanel fontBlock = new() { Spacing = 8 };
    /// <summary>
    /// Row 2 of the root grid. ApplyLayout clears its children and columns and refills them for the
    /// chosen layout.
    /// </summary>
    readonly Grid listHost = new();
    readonly WorldMvLyricsThumbnailGrid effectGrid = new();
    readonly WorldMvLyricsThumbnailGrid fontGrid = new();

    DispatcherQueueTimer timer;
    DispatcherQueueTimer previewTimer;
    /// <summary>
    /// Set by the Closed handler. Refresh, the preview tick and OnPreviewDraw return early once it
    /// is true, so a tick already queued does nothing.
    /// </summary>
    bool closed;
    /// <summary>
    /// Parallel to itemPicker.ItemsSource: combo index i stands for pickerIds[i], which is how the
    /// SelectionChanged handler maps a selection back to an item id.
    /// </summary>
    readonly List<string> pickerIds = new();

    /// <summary>
    /// Checked by reference first and then by ordinal content in UpdateText, so unchanged lyrics do
    /// not recompute the omitted text and counts.
    /// </summary>
    string lastRaw;                  // 最後に読んだ歌詞
    WorldMvLyricsOmit lastOmit;      // 最後に読んだ省き方
    string displayText = "";         // 省く版
    int characterCount;
    /// <summary>
    /// Computed from displayText, or from the sample text when that is empty. It feeds the plan,
    /// the effect split and the effect key.
    /// </summary>
    bool verticalFriendly = true;

    /// <summary>
    /// fitting and tooShort are refilled by SplitEffects on every refresh. shownEffects and
    /// shownTooShort hold the pinned-first order that grid indexes map to, and change only when the
    /// effect key changes.
    /// </summary>
    readonly List<WorldMvLyricsEffect> fitting = new(), tooShort = new(), shownEffects = new();
    readonly List<bool> shownTooShort = new();
    /// <summary>
    /// Compared by record value equality with a freshly built EffectKey on every refresh. Any
    /// differing field rebuilds the effect thumbnails and marks the font grid stale.
    /// </summary>
    EffectKey lastEffectKey;         // 演出の一覧の作り直し判定

    FontKey lastFontKey;             // 書体の一覧の作り直し判定
    /// <summary>
    /// Set by an effect-grid rebuild, by refreshing while the expander is closed, and by the
    /// Expanding handler. Cleared only when the font thumbnails are actually rebuilt.
    /// </summary>
    bool fontGridStale = true;       // 書体の一覧を次に開いたとき作り直す印
    /// <summary>
    /// Cached result of FontCandidates. It is reused until the item's font array reference, the
    /// AppFonts generation or the catalog presence changes.
    /// </summary>
    IReadOnlyList<(string Family, string Status, bool Available)> fontList = Array.Empty<(string, string, bool)>();
    /// <summary>
    /// Pin-arranged copy of the candidates. Font grid indexes, selection sync, click and tooltip
    /// handlers all index into this list.
    /// </summary>
    IReadOnlyList<(string Family, string Status, bool Available)> shownFonts = Array.Empty<(string, string, bool)>();
    /// <summary>
    /// Empty means FontCandidates has not computed a list yet, and its cache check refuses to
    /// return fontList then. The string is also part of FontKey.
    /// </summary>
    string fontListKey = "";         // 書体の候補の判定（FontsOn と AppFonts の世代・FontCatalog の有無）
    IReadOnlyList<string> fontListSource;   // 上の判定が見ている配列（参照で比べます）
    /// <summary>
    /// -1 marks that no AppFonts generation has been read yet.
    /// </summary>
    int fontListGeneration = -1;
    bool fontListCatalog;            // 判定が見た FontCatalog.Current != null
    /// <summary>
    /// Makes sure FontCatalog.LoadAsync is started at most once per window.
    /// </summary>
    bool catalogRequested;

    // ごみ箱を使えない理由
    WorldMvLyricsTrashBlock effectTrashBlock, fontTrashBlock;
    /// <summary>
    /// Reset to false when a grid is rebuilt, so the trash enable state is applied again to the new
    /// entries even if the block reason did not change.
    /// </summary>
    bool effectTrashBlockShown, fontTrashBlockShown;   // ごみ箱の状態を一覧へ反映したか
    /// <summary>
    /// Remembers whether the warning brush is on remainingValue, so Foreground is touched only when
    /// the under-0.5-second state flips.
    /// </summary>
    bool hurryShown;   // 残り 0.5 秒未満の表示の既知
    /// <summary>
    /// Holds one undo record. A second trash replaces it, so only the latest removal can be
    /// restored.
    /// </summary>
    WorldMvLyricsTrashUndo lastTrash;   // 消した候補を戻す記録（1 つだけ）
    /// <summary>
    /// TickCount64 milliseconds of the last trash or trash message. UpdateTrashRow hides the row 20
    /// 000 ms after this.
    /// </summary>
    long lastTrashAtMs;

    /// <summary>
    /// Item found by the last Refresh. Click handlers act on this snapshot rather than looking the
    /// item up again.
    /// </summary>
    WorldMvLyricsItemState currentItem;
    /// <summary>
    /// Every send path returns early while this is negative.
    /// </summary>
    int nextOrdinal = -1;            // 表示している次の行（無いときは -1）
    /// <summary>
    /// Recomputed on each refresh that has an item, with the ordinal clamped to 0, so it holds a
    /// value even when there is no next line. The plan row is hidden in that case.
    /// </summary>
    WorldMvLyricsPlan plan;          // 「おまかせ」が今選んでいるもの（予定）

    /// <summary>
    /// Reported by CaptureStatus. It is false whenever the preview shows a message or the planned
    /// style.
    /// </summary>
    bool previewLive;              // プレビューが選んだものを映しているか（予定なら false）
    WorldMvLyricsCueWindow.LookFields lastPreviewLook;     // プレビューに最後に合わせた見た目
    bool previewLookSet;       // 上が一度でも合わされたか

    /// <summary>
    /// Reads the palette setting, builds the UI, sets the window size, hooks close cleanup,
    /// refreshes once and only then starts the two timers.
    /// </summary>
    public WorldMvLyricsCueWindow(WorldMvLyricsCueHost host, string itemId)
    {
        this.host = host;
        this.itemId = itemId;
        Title = "次の行の演出";
        WindowGroup.Register(this);
        // PaletteSetting creates the setting object on first use, so pins.Load and ParseLayout
        // receive a non-null object.
        var setting = PaletteSetting();
        pins.Load(setting.pinnedEffects, setting.pinnedFonts);
        layout = WorldMvLyricsPaletteRules.ParseLayout(setting.layout);

        // 送る側かどうかは作った時点の状態から取る
        bool send = host.Configure != null;

        // 一覧は左右でも上下でも同じ部品を使います（このパレットには複数選択がありません）
        effectGrid.Sheet.ShowCheckBoxes = false;
        fontGrid.Sheet.ShowCheckBoxes = false;
        // ピン留めはだれでも、ごみ箱は送る側だけ
        effectGrid.Sheet.ShowPins = true;
        fontGrid.Sheet.ShowPins = true;
        effectGrid.Sheet.ShowTrash = send;
        fontGrid.Sheet.ShowTrash = send;

        // Both grids report a thumbnail index. It refers to shownEffects or shownFonts as arranged
        // at the last rebuild.
        effectGrid.Invoked += OnEffectInvoked;
        fontGrid.Invoked += OnFontInvoked;
        // ピン留めは選んではいない。ごみ箱はアイテム設定の「使う演出・書体」を変えます
        effectGrid.PartInvoked += OnEffectPartInvoked;
        fontGrid.PartInvoked += OnFontPartInvoked;
        effectGrid.PartToolTip = EffectPartToolTip;
        fontGrid.PartToolTip = FontPartToolTip;
        cancelButton.Click += (_, _) => SendCancel();
        resetButton.Click += (_, _) => SendReset();
        undoTrashButton.Click += (_, _) => UndoTrash();
        // Also fires when UpdatePicker sets SelectedIndex itself. The id comparison stops that
        // from starting a nested Refresh for the item already shown. The uint cast turns -1 into a
        // huge value, so "no selection" fails the range test.
        itemPicker.SelectionChanged += (_, _) =>
        {
            int index = itemPicker.SelectedIndex;
            if ((uint)index < (uint)pickerIds.Count && pickerIds[index] != this.itemId)
            {
                this.itemId = pickerIds[index];
                Refresh();
            }
        };
        stackedButton.Click += (_, _) => SetLayout(WorldMvLyricsPaletteLayout.Stacked);
        sideButton.Click += (_, _) => SetLayout(WorldMvLyricsPaletteLayout.Side);
        ToolTipService.SetToolTip(stackedButton, "演出の下に書体を並べる（この PC に覚えます）");
        ToolTipService.SetToolTip(sideButton, "演出と書体を左右に並べる（この PC に覚えます）");

        previewCanvas.CreateResources += OnPreviewCreateResources;
        previewCanvas.Draw += OnPreviewDraw;
        // プレビューの見出しの文字は常に通常の太さで見せます
        preview.LabelFontSpec = AppFonts.Win2DFamily(FontRole.UiText, 400);
        preview.LabelFontSize = 12f;
        // Sharing the effect sheet's palette gives the preview the same colors as the thumbnails.
        preview.Palette = effectGrid.Sheet.Palette;   // 一覧と同じ色に通す

        // Must run before ApplyLayout, which moves the blocks BuildContent fills, and before
        // Refresh, which writes into the rows BuildContent creates.
        Content = BuildContent();
        // Passes false because the lines below set the window size directly.
        ApplyLayout(resizeWindow: false);
        // 左右並べは横に広い窓で始めます
        try
        {
            // Goes from the window handle to its WindowId and then to the AppWindow. Any failure
            // in this chain leaves the default size, since the catch is empty.
            var window = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)));
            // Side layout starts at 1220×900 DIPs and stacked layout at 900×900.
            WindowDpi.ResizeDips(window, layout == WorldMvLyricsPaletteLayout.Side ? SideLayoutWidth : 900, 900);
        }
        catch { }

        // On close the timers are stopped and dropped before the grids and the preview are
        // disposed. A tick already queued then sees the closed flag and does nothing.
        WindowEventHooks.AddClosed(this, (_, _) =>
        {
            closed = true;
            timer?.Stop();
            timer = null;
            previewTimer?.Stop();
            previewTimer = null;
            effectGrid.Dispose();
            fontGrid.Dispose();
            DisposePreview();
        });

        // まず一度読んでから数える（作った直後に「—」が見えないように）
        Refresh();
        // Created from this window's DispatcherQueue, so each Refresh tick runs on the UI thread.
        timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(RefreshIntervalMs);
        timer.IsRepeating = true;
        timer.Tick += (_, _) => Refresh();
        timer.Start();

        // プレビューの再描画（演出が動いているあいだだけ描き直す・文字の表示は上の 100 ms のタイマーで足ります）
        previewTimer = DispatcherQueue.CreateTimer();
        previewTimer.Interval = TimeSpan.FromMilliseconds(PreviewFrameMs);
        previewTimer.IsRepeating = true;
        // Invalidates only while preview.IsAnimating. Static frames are redrawn only when
        // UpdatePreview or OnPreviewCreateResources changes something.
        previewTimer.Tick += (_, _) =>
        {
            if (!closed && preview.IsAnimating)
                previewCanvas.Invalidate();
        };
        previewTimer.Start();
    }

    /// <summary>
    /// Creates the palette setting inside the shared AppSetting instance on first use (??=), so
    /// later RequestSave calls persist the layout and pins written into it.
    /// </summary>
    static AppSetting.MvLyricsPaletteSetting PaletteSetting()
    {
        var setting = AppSetting.Instance;
        return setting.mvLyricsPaletteSetting ??= new AppSetting.MvLyricsPaletteSetting();
    }

    /// <summary>対象のアイテムを切り替える。</summary>
    internal void SelectItem(string id)
    {
        // Ignores null, empty or unchanged ids. Otherwise it refreshes at once instead of waiting
        // up to 100 ms, and UpdatePicker moves the combo selection to match.
        if (string.IsNullOrEmpty(id) || id == itemId)
            return;
        itemId = id;
        Refresh();
    }

    // ---- レイアウト -------------------------------------------------

    UIElement BuildContent()
    {
        // Builds the window tree once. The header row holds the title, recording badge, item
        // picker and layout buttons. The card holds the preview, remaining time, info rows and
        // status. listHost is left for ApplyLayout.
        var title = UiStyles.Text("次の行の演出", TextRole.PageTitle);
        title.VerticalAlignment = VerticalAlignment.Center;
        // 記録中の注記
        recordingText.Foreground = ThemeBrushes.Danger;
        recordingText.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        recordingText.VerticalAlignment = VerticalAlignment.Center;
        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { title, recordingText }
        };
        // 並べ方の選択
        var layoutRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        var layoutLabel = UiStyles.Text("並べ方", TextRole.Caption);
        layoutLabel.VerticalAlignment = VerticalAlignment.Center;
        layoutLabel.Margin = new Thickness(0, 0, 4, 0);
        layoutRow.Children.Add(layoutLabel);
        layoutRow.Children.Add(stackedButton);
        layoutRow.Children.Add(sideButton);
        // 対象のアイテム
        itemPicker.VerticalAlignment = VerticalAlignment.Center;
        // Star column for the title, then auto-sized columns for the item picker and the layout
        // buttons, which stay at their natural width on the right.
        var headerRow = new Grid { ColumnSpacing = 12 };
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerRow.Children.Add(header);   // 列 0
        Grid.SetColumn(itemPicker, 1);
        headerRow.Children.Add(itemPicker);
        Grid.SetColumn(layoutRow, 2);
        headerRow.Children.Add(layoutRow);

        // 残り
        remainingCaption.HorizontalAlignment = HorizontalAlignment.Center;
        remainingUnit.VerticalAlignment = VerticalAlignment.Bottom;
        remainingUnit.Margin = new Thickness(2, 0, 0, 6);
        var remaining = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { remainingValue, remainingUnit }
        };
        // MinWidth equals the preview height, so the remaining-time box is never narrower than the
        // preview is tall.
        var remainingBox = new StackPanel
        {
            Spacing = 0,
            MinWidth = PreviewHeight,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { remainingCaption, remaining }
        };

        // 左のプレビュー・右の残量
        var liveRow = new Grid { ColumnSpacing = 12 };
        liveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        liveRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        liveRow.Children.Add(previewCanvas);          // 列 0
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(remainingBox, 1);
        liveRow.Children.Add(remainingBox);

        nextText.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        nextText.TextWrapping = TextWrapping.Wrap;
        planText.TextWrapping = TextWrapping.Wrap;
        chosenText.TextWrapping = TextWrapping.Wrap;
        // chosenWho is a second Run inside chosenText, so the chooser's name wraps together with
        // the chosen text but in smaller, secondary-colored type.
        chosenWho.Foreground = ThemeBrushes.TextSecondary;
        chosenWho.FontSize = 12;

        chosenText.Inlines.Add(chosenMain);
        chosenText.Inlines.Add(chosenWho);

        // 情報は 1 行に一つの用だけを入れます
        //   次の行／予定／選んだもの（選んだものの行に「おまかせに戻す」「取り消し」）
        //   その下： 状態（間に合わない・送っています など）
        nextRow = InfoRow("次の行", nextText);
        planRow = InfoRow("予定", planText);
        var resetSlot = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children = { resetButton, cancelButton }
        };
        chosenRow = InfoRow("選んだもの", chosenText, resetSlot);
        var info = new StackPanel
        {
            Spacing = 4,
            Children = { nextRow, planRow, chosenRow }
        };

        statusText.Foreground = ThemeBrushes.Warning;
        statusText.TextWrapping = TextWrapping.Wrap;
        trashText.VerticalAlignment = VerticalAlignment.Center;
        trashText.TextWrapping = TextWrapping.Wrap;
        undoTrashButton.VerticalAlignment = VerticalAlignment.Center;
        trashRow.Children.Add(trashText);
        trashRow.Children.Add(undoTrashButton);
        statusHint.TextWrapping = TextWrapping.Wrap;
        statusHint.VerticalAlignment = VerticalAlignment.Center;
        var repeatLine = new StackPanel
        {
            MinHeight = 2 * 11.2,
            Spacing = 4,
            Children = { statusHint, statusText, trashRow }
        };

        var card = new Border
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SettingsCardStyle"],
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Spacing = 8,
                Children = { liveRow, info, repeatLine }
            }
        };

        // 演出の列・書体の列を作る（並べ方で入れ物を移し替えます）
        var effectTop = new Grid();
        effectTop.Children.Add(effectHeader);
        // Fixed explanatory caption. effectNote, added after it, carries the per-line notes that
        // UpdateEffectGrid writes.
        var note = UiStyles.Text("カーソルを載せると動きます。右上のピンでこの PC の一覧の上に出し、右下のごみ箱でアイテムの使う演出から外します（全員に効きます）", TextRole.Caption);
        note.TextWrapping = TextWrapping.Wrap;
        effectNote.TextWrapping = TextWrapping.Wrap;
        effectBlock.Children.Add(effectTop);
        effectBlock.Children.Add(note);
        effectBlock.Children.Add(effectNote);
        effectBlock.Children.Add(effectGrid.Element);

        fontExpander.Header = new StackPanel { Children = { fontHeader, fontHeaderNote } };
        var fontHint = UiStyles.Text("書体は選んだ（無ければ予定の）演出の出揃った姿で並べます", TextRole.Caption);
        fontHint.TextWrapping = TextWrapping.Wrap;
        fontExpander.Content = new StackPanel
        {
            Spacing = 8,
            Children = { fontHint, fontGrid.Element }
        };
        // Marks the font list stale and refreshes right away, so opening the expander builds
        // thumbnails for the current line rather than waiting for the next tick.
        fontExpander.Expanding += (_, _) =>
        {
            fontGridStale = true;   // 畳んでいるあいだに変わったものを開いたときに反映する
            Refresh();
        };
        fontBlock.Children.Add(fontExpander);

        // Two auto rows and one star row. listHost in the star row takes all remaining height,
        // which lets its ScrollViewers scroll.
        var root = new Grid
        {
            Padding = UiStyles.WindowPadding,
            RowSpacing = 12
        };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(headerRow);   // 行 0（見出しと並べ方の選択）
        Grid.SetRow(card, 1);
        root.Children.Add(card);
        Grid.SetRow(listHost, 2);
        root.Children.Add(listHost);    // 行 2（並べ方で列の数を変えます）
        return root;
    }

    /// <summary>
    /// 情報の行（見出し・値・ボタンの 3 区画）。見出し列はどの行でも同じ幅にします。
    /// </summary>
    static Grid InfoRow(string label, TextBlock value, FrameworkElement trailing = null)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(InfoLabelWidth) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var labelText = UiStyles.Text(label, TextRole.Caption);
        labelText.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(labelText);   // 列 0
        value.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        if (trailing != null)
        {
            trailing.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(trailing, 2);
            row.Children.Add(trailing);
        }
        return row;
    }

    /// <summary>
    /// Saves and relayouts only when the layout actually changes. Clicking the already active
    /// button only re-syncs the toggles, because a ToggleButton flips its own IsChecked on click
    /// and would otherwise show as unchecked.
    /// </summary>
    void SetLayout(WorldMvLyricsPaletteLayout next)
    {
        if (next != layout)
        {
            layout = next;
            PaletteSetting().layout = WorldMvLyricsPaletteRules.LayoutName(next);
            AppSetting.RequestSave();
            ApplyLayout(resizeWindow: true);
        }
        else
        {
            SyncLayoutButtons();
        }
    }

    void SyncLayoutButtons()
    {
        stackedButton.IsChecked = layout == WorldMvLyricsPaletteLayout.Stacked;
        sideButton.IsChecked = layout == WorldMvLyricsPaletteLayout.Side;
    }

    /// <summary>並べ方で列・行を入れ替える（列は一度だけ作った部品を移すだけで、中身は残ります）。</summary>
    void ApplyLayout(bool resizeWindow)
    {
        SyncLayoutButtons();
        // A UIElement can have only one parent, so both blocks are detached from their old
        // ScrollViewer or StackPanel before being added elsewhere.
        Detach(effectBlock);
        Detach(fontBlock);
        listHost.Children.Clear();
        listHost.ColumnDefinitions.Clear();

        if (layout == WorldMvLyricsPaletteLayout.Side)
        {
            // 左右（既定）：左に演出の一覧、右に書体の列
            listHost.ColumnSpacing = 16;
            // In side layout the effect column takes the rest of the width but never less than 280
            // DIPs. The font column is fixed at SideFontColumnWidth (320 DIPs).
            listHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 280 });
            listHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SideFontColumnWidth) });
            var effectScroll = ListScroller(effectBlock);
            var fontScroll = ListScroller(fontBlock);
            Grid.SetColumn(fontScroll, 1);
            listHost.Children.Add(effectScroll);   // 列 0
            listHost.Children.Add(fontScroll);      // 列 1
        }
        else
        {
            // 上下：演出の下に書体の一覧
            listHost.ColumnSpacing = 0;
            var stack = new StackPanel { Spacing = 16 };
            stack.Children.Add(effectBlock);
            stack.Children.Add(fontBlock);
            listHost.Children.Add(ListScroller(stack));
        }

        // Both grids are asked to refresh after being moved, because their available width has
        // just changed.
        effectGrid.Refresh();
        fontGrid.Refresh();

        // 左右へ切り替えたとき、既定の幅より狭い窓なら既定の幅まで広げます（狭める側へは戻しません）。
        if (resizeWindow && layout == WorldMvLyricsPaletteLayout.Side)
        {
            try
            {
                var window = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)));
                double scale = WindowDpi.ScaleFor(window);
                int widthDip = (int)Math.Round(window.Size.Width / scale);
                int heightDip = (int)Math.Round(window.Size.Height / scale);
                if (widthDip < SideLayoutWidth)
                    WindowDpi.ResizeDips(window, SideLayoutWidth, heightDip);
            }
            catch { }
        }
    }

    /// <summary>
    /// Vertical scroll is automatic and horizontal scroll disabled, so the thumbnail grids lay out
    /// to the column width. A 12 DIP right padding separates content from the scroll bar.
    /// </summary>
    static ScrollViewer ListScroller(UIElement content) => new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(0, 0, 12, 0),
        Content = content
    };

    /// <summary>部品を現在の入れ物から外す（Panel と ScrollViewer の両方から外れる版）。</summary>
    static void Detach(FrameworkElement element)
    {
        if (element.Parent is Panel panel)
            panel.Children.Remove(element);
        else if (element.Parent is ScrollViewer scroller)
            scroller.Content = null;
    }

    // ---- 読み直し --------------------------------------------------

    internal void Refresh()
    {
        if (closed)
            return;

        try
        {
            RefreshCore();
        }
        catch (Exception ex)
        {
            AppLog.Warn("MvLyricsCue", "palette refresh failed", ex);
        }
    }

    /// <summary>
    /// The order matters. UpdatePicker can replace itemId before FindItem uses it. UpdateText sets
    /// characterCount and verticalFriendly before the plan and grids read them. The tracker
    /// observes before StatusText reads its feedback. UpdateStatusHint runs after the status text
    /// and trash row are set.
    /// </summary>
    void RefreshCore()
    {
        var items = host.Items();
        UpdatePicker(items);
        WorldMvLyricsItemState item = FindItem(items);
        currentItem = item;
        // TickCount64 times the local feedback and trash intervals, while the Unix clock below is
        // compared with timestamps captured elsewhere.
        long nowMs = Environment.TickCount64;
        UpdateTrashRow(nowMs);

        // With no items every info row, the status and the preview are cleared. The grids are not
        // touched and keep their last contents.
        if (item == null)
        {
            nextOrdinal = -1;
            SetRow(nextRow, nextText, "MV 風歌詞アイテムがありません");
            SetRemaining(double.NaN);
            SetRow(planRow, planText, "");
            SetText(statusText, "");
            SetChosen("", "");
            UpdateRecording(null);
            cancelButton.IsEnabled = false;
            UpdateResetButton(null, hasNext: false);
            UpdatePreview(null, -1, 0, hasNext: false);
            UpdateStatusHint();
            return;
        }

        var unixNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var (currentOrdinal, orderedOrdinal, rawText, until, orderedAvailable, noNextReason) = ReadLines(item, unixNow);
        nextOrdinal = orderedOrdinal;
        UpdateText(item, rawText);
        // When the next line's length is unknown or zero, the plan, preview and effect split
        // assume 4 seconds. An available length of 0 becomes 4.0, while 2.3 stays 2.3.
        double availableOrFour = orderedAvailable > 0 ? orderedAvailable : 4.0;
        // Math.Max clamps ordinal -1 to 0, so planning always gets a valid line index.
        plan = item.PlannedStyleFor(Math.Max(0, orderedOrdinal), availableOrFour, characterCount, WorldBeatClock.Mood, verticalFriendly);
        var cue = orderedOrdinal >= 0 ? item.CueFor(orderedOrdinal) : null;

        // A resend is submitted straight to the host rather than through Send, so the tracker is
        // not re-armed and no nested Refresh starts.
        var feedback = tracker.Observe(item.Cue, currentOrdinal, nowMs);
        var resend = tracker.TakeResend(nowMs);
        if (resend is WorldMvLyricsCueRequest retried)
            host.Submit(item, retried);

        // 次の行の中身・残り
        string nextLine = orderedOrdinal < 0 ? "（ありません）"
            : displayText.Length == 0 ? "（文字が届いていません）"
            : displayText.Replace('\n', '／');

        SetRow(nextRow, nextText, nextLine);
        // NaN makes SetRemaining show a dash instead of a number.
        SetRemaining(orderedOrdinal < 0 ? double.NaN : until);

        SetRow(planRow, planText, orderedOrdinal < 0 ? ""
            : $"{WorldMvLyricsCatalog.DisplayName(plan.Effect)} / {plan.FontFamily}（{plan.EffectReason}・{plan.FontReason}）");
        SetChosen(
            orderedOrdinal < 0 ? "" : WorldMvLyricsPaletteRules.ChosenText(cue),
            cue == null || orderedOrdinal < 0 ? "" : NameOf(cue) + "さんが選びました");
        // Writes IsEnabled only when it differs, as the other per-tick updates do.
        if (cancelButton.IsEnabled != (cue != null))
            cancelButton.IsEnabled = cue != null;
        UpdateResetButton(cue, hasNext: orderedOrdinal >= 0);
        UpdateRecording(item);
        SetText(statusText, StatusText(orderedOrdinal, until, noNextReason, feedback, nowMs));
        UpdateStatusHint();

        UpdatePreview(item, orderedOrdinal, availableOrFour, hasNext: orderedOrdinal >= 0);

        UpdateEffectGrid(item, availableOrFour, cue);
        UpdateFontGrid(item, cue);
    }

    /// <summary>現在の行・次の行・次の行までの秒数・次の行の長さを読む（再生中なら再生の状態から、そうでなければアイテムの同期した値から）。</summary>
    static (int CurrentOrdinal, int NextOrdinal, string LyricsLineText, double SecondsUntilNextLine, double NextLineAvailableSeconds, NoNextReason Reason) ReadLines(WorldMvLyricsItemState item, long unixNowMs)
    {
        var context = WorldDynamicItemContext.Capture();
        if (context.PlaybackActive &&
            (context.CurrentLineOrdinal >= 0 || context.UpcomingLineOrdinal >= 0))
        {
            // Adds the time since the context was captured, but at most 0.5 s. With
            // PlaybackSeconds 30.0 captured 200 ms ago and the next line at 31.5, 1.3 s remain. If
            // the capture is 2 s old, only 0.5 is added and 1.0 s remain.
            double estimatedPlayback =
                context.PlaybackSeconds + Math.Clamp((unixNowMs - context.CapturedUnixMs) / 1000.0, 0, 0.5);
            double secondsUntilNextLine = double.IsNaN(context.UpcomingLineStart) ? double.NaN
                : context.UpcomingLineStart - estimatedPlayback;
            double available = context.UpcomingLineOrdinal < 0 ? 0
                : WorldMvLyricsCatalog.AvailableSeconds(context.UpcomingLineStart, context.UpcomingLineEnd);
            // A next line gives None. Without one, a NaN start for the current line gives Untimed
            // and any other value gives LastLine.
            NoNextReason reason = context.UpcomingLineOrdinal >= 0 ? NoNextReason.None
                : double.IsNaN(context.CurrentLineStart) ? NoNextReason.Untimed : NoNextReason.LastLine;
            return (context.CurrentLineOrdinal, context.UpcomingLineOrdinal,
                context.UpcomingLyrics, secondsUntilNextLine, available, reason);
        }

        int current = item.SyncedLineOrdinal;
        // Counts down from the synced seconds by the time since they were seen. 3.0 s seen 1200 ms
        // ago gives 1.8. If either value is zero or missing the result is NaN, which shows as a
        // dash.
        double secondsUntil = item.SyncedLineSeconds > 0 && item.SyncedLineSeenAtMs > 0
            ? item.SyncedLineSeconds - (unixNowMs - item.SyncedLineSeenAtMs) / 1000.0
            : double.NaN;
        // In the fallback path NoLyrics is chosen only when the synced current line is empty.
        // Untimed cannot come from here.
        var reasonFallback =
            item.SyncedNextLineOrdinal >= 0 ? NoNextReason.None
            : item.SyncedLine.Length == 0 ? NoNextReason.NoLyrics : NoNextReason.LastLine;
        return (current, item.SyncedNextLineOrdinal, item.SyncedNextLine, secondsUntil, item.SyncedNextLineSeconds, reasonFallback);
    }

    /// <summary>
    /// Two cache levels. The same string reference with the same omit setting returns at once.
    /// Equal content in a new string only stores the new reference, so the next tick takes the
    /// faster path. Anything else recomputes the omitted text and its counts.
    /// </summary>
    void UpdateText(WorldMvLyricsItemState item, string raw)
    {
        var omit = item.Omit;
        if (ReferenceEquals(raw, lastRaw) && omit == lastOmit)
            return;
        // 参照が違っても内容が同じなら省く版を引き直さない
        if (string.Equals(raw, lastRaw, StringComparison.Ordinal) && omit == lastOmit)
        {
            lastRaw = raw;
            return;
        }

        lastRaw = raw;
        lastOmit = omit;
        displayText = string.IsNullOrWhiteSpace(raw) ? "" : WorldMvLyricsCatalog.OmitText(raw, omit).Trim();
        // The character count and vertical check use a fixed sample text when the line is empty,
        // so planning and the effect split get non-empty input. displayText itself stays empty.
        string body = displayText.Length == 0 ? "きらめく声が空へ" : displayText;
        characterCount = WorldMvLyricsCatalog.CountCharacters(body);
        verticalFriendly = WorldMvLyricsCatalog.IsVerticalFriendly(body);
    }

    /// <summary>
    /// Remembers the last text written to each block. SetText skips identical text, so per-tick
    /// refreshes do not rewrite unchanged TextBlocks.
    /// </summary>
    readonly Dictionary<TextBlock, string> shownTexts = new();   // 文の既知（同じ文なら書き直しません）

    /// <summary>文を差し替え、空なら畳みます。</summary>
    void SetText(TextBlock block, string value)
    {
        if (shownTexts.TryGetValue(block, out string known) && string.Equals(known, value, StringComparison.Ordinal))
            return;
        shownTexts[block] = value;
        block.Text = value;
        block.Visibility = value.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>情報の行は、空の文を見せないので、見出しごと畳みます。</summary>
    void SetRow(Grid row, TextBlock block, string value)
    {
        SetText(block, value);
        if (row == null)
            return;
        var visibility = value.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (row.Visibility != visibility)
            row.Visibility = visibility;
    }

    /// <summary>
    /// Reads the visibility that SetText and UpdateTrashRow have just set, so it must run after
    /// them in the same refresh.
    /// </summary>
    void UpdateStatusHint()
    {
        // 状態の文かごみ箱の行が出ているときは説明を隠します
        var visibility = statusText.Visibility == Visibility.Visible
            || trashRow.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        if (statusHint.Visibility != visibility)
            statusHint.Visibility = visibility;
    }

    /// <summary>選んだものの行（中身と選んだ人）を合わせ、中身が無ければ行ごと畳みます。</summary>
    void SetChosen(string main, string who)
    {
        string key = main + "\n" + who;
        if (string.Equals(key, shownChosen, StringComparison.Ordinal))
            return;
        shownChosen = key;
        chosenMain.Text = main;
        chosenWho.Text = who.Length == 0 ? "" : "　" + who;
        if (chosenRow != null)
            chosenRow.Visibility = main.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>「おまかせに戻す」：次の行があるときだけ押せ、次の行がおまかせに戻す指示なら押した姿にします。</summary>
    void UpdateResetButton(WorldMvLyricsCue cue, bool hasNext)
    {
        bool keep = hasNext && WorldMvLyricsPaletteRules.IsResetCue(cue);
        if (resetButton.IsEnabled != hasNext)
            resetButton.IsEnabled = hasNext;
        if (resetButton.IsChecked != keep)
            resetButton.IsChecked = keep;
        if (resetShown == keep)
            return;
        resetShown = keep;
        ToolTipService.SetToolTip(resetButton, keep
            ? "おまかせに戻すのを取り消します（次の行は前の指定のまま・予定に戻ります）"
            : "次の行を、演出・書体ともおまかせに戻します（前に選んだ演出・書体を続けません。もう一度押すと取り消し）");
    }

    /// <summary>
    /// NaN or negative values show a dash and hide the unit. 0.42 shows "0.4" in the warning brush,
    /// and 1.0 shows in the default foreground restored by ClearValue.
    /// </summary>
    void SetRemaining(double until)
    {
        bool known = !double.IsNaN(until) && until >= 0;
        SetText(remainingValue, known ? $"{until:0.0}" : "—");
        SetText(remainingUnit, known ? "秒" : "");
        bool hurry = known && until < 0.5;
        if (hurry == hurryShown)
            return;
        hurryShown = hurry;
        if (hurry)
            remainingValue.Foreground = ThemeBrushes.Warning;
        else
            remainingValue.ClearValue(TextBlock.ForegroundProperty);
    }

    /// <summary>状態の文。返事は受けてから数秒だけ見せる。</summary>
    string StatusText(int ordinal, double until, NoNextReason reason, WorldMvLyricsCueFeedback feedback, long tick)
    {
        if (ordinal < 0)
            return reason switch
            {
                NoNextReason.Untimed => "次の行がありません（時刻の無い歌詞では、次の行の演出は選べません）",
                NoNextReason.NoLyrics => "次の行がありません（曲が鳴っていないか、歌詞が届いていません）",
                _ => "次の行がありません"
            };
        if (feedback == WorldMvLyricsCueFeedback.Waiting)
            return "送っています…";
        if (tick - tracker.LastFeedbackAtMs < FeedbackShowMs)
        {
            switch (tracker.LastFeedback)
            {
                case WorldMvLyricsCueFeedback.Late: return "間に合いませんでした（指定した行が先に終わりました）";
                case WorldMvLyricsCueFeedback.NotReflected: return "反映されませんでした（確定役が歌詞を受けていない・確定役の版が古い・届かなかった のどれかです）";
                case WorldMvLyricsCueFeedback.Overridden: return "ほかの人があとから選びました";
            }
        }

        if (!double.IsNaN(until) && until >= 0 && until < 0.5)
            return "間に合わないかもしれません";
        return "";
    }

    /// <summary>
    /// 記録中の曲では、選んだ演出・書体が演出パターンに書かれることを知らせる（ほかの人の記録ならその人の名前を添えます）。
    /// </summary>
    void UpdateRecording(WorldMvLyricsItemState item)
    {
        // Recording counts when the item names a recorder or the local recording delegate returns
        // true. The tooltip says "you" only when recording locally and the recorder id is empty or
        // equals the local user id; otherwise it names the recorder.
        string by = item?.RecordingBy ?? "";
        bool hereStill = item != null && host.LocalRecording?.Invoke() == true;
        bool recording = by.Length > 0 || hereStill;
        SetText(recordingText, recording ? "● 記録中" : "");
        string tip = !recording ? ""
            : hereStill && (by.Length == 0 || by == host.LocalUserId())
                ? "あなたが記録しています。選んだ演出・書体は、この曲の演出パターンに書かれます"
                : RecorderName(by) + "さんが記録しています。選んだ演出・書体は、この曲の演出パターンに書かれます";
        if (tip == recordingTip)
            return;
        recordingTip = tip;
        ToolTipService.SetToolTip(recordingText, tip.Length == 0 ? null : tip);
    }

    /// <summary>
    /// An empty id skips the host lookup. Both an empty id and an unknown name fall back to a
    /// generic placeholder.
    /// </summary>
    string RecorderName(string userId)
    {
        string name = userId.Length == 0 ? "" : host.NameOf(userId);
        return name.Length > 0 ? name : "だれか";
    }

    /// <summary>
    /// Prefers the name carried on the cue and only then asks the host by user id, with the same
    /// placeholder fallback.
    /// </summary>
    string NameOf(WorldMvLyricsCue cue)
    {
        if (cue.UserName.Length > 0)
            return cue.UserName;
        string name = host.NameOf(cue.UserId);
        return name.Length > 0 ? name : "だれか";
    }

    // ---- アイテムの選択 ---------------------------------------------

    /// <summary>候補が変わったときだけ一覧を組み立て直す。</summary>
    void UpdatePicker(IReadOnlyList<WorldMvLyricsItemState> items)
    {
        bool same = items.Count == pickerIds.Count;
        for (int i = 0; same && i < items.Count; i++)
            same = items[i].ItemId == pickerIds[i];
        if (!same)
        {
            pickerIds.Clear();
            var names = new List<string>(items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                pickerIds.Add(items[i].ItemId);
                names.Add($"{WorldItemCatalog.DisplayName(items[i])} {i + 1}（{items[i].Width:0}×{items[i].Height:0}）");
            }
            itemPicker.ItemsSource = names;
            itemPicker.Visibility = items.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        // If the current id is missing, the first item is selected and itemId is overwritten.
        // Setting SelectedIndex raises SelectionChanged, but the handler then sees the same id and
        // does not refresh again.
        int selected = itemId == null ? -1 : pickerIds.IndexOf(itemId);
        if (selected < 0 && pickerIds.Count > 0)
        {
            selected = 0;
            itemId = pickerIds[0];
        }
        if (itemPicker.SelectedIndex != selected)
            itemPicker.SelectedIndex = selected;
    }

    /// <summary>
    /// Returns the item matching itemId, else the first item, else null when the list is empty.
    /// </summary>
    WorldMvLyricsItemState FindItem(IReadOnlyList<WorldMvLyricsItemState> items)
    {
        foreach (var item in items)
        {
            if (item.ItemId == itemId)
                return item;
        }

        return items.Count > 0 ? items[0] : null;
    }

    // ---- プレビュー ------------------------------------------------

    /// <summary>
    /// プレビュー：次の行に選ばれたもの（無ければおまかせの予定）を映す。入力が変わったときだけ描き直します。
    /// </summary>
    void UpdatePreview(WorldMvLyricsItemState item, int ordinal, double available, bool hasNext)
    {
        long nowMs = Environment.TickCount64;
        // No item, no next line, or no text: the preview shows a message with empty text and the
        // Fade effect, and the tag is cleared.
        if (item == null || !hasNext || displayText.Length == 0)
        {
            preview.Message = item == null ? "MV 風歌詞アイテムがありません"
                : !hasNext ? "次の行はありません" : "次の行の文字が届いていません";
            preview.Tag = "";
            previewLive = false;
            if (preview.Set("", WorldMvLyricsEffect.Fade, null, 0, nowMs))
                previewCanvas.Invalidate();
            return;
        }
        bool lookChanged = false;
        var look = LookKey(item);
        if (!previewLookSet || look != lastPreviewLook)
        {
            previewLookSet = true;
            lastPreviewLook = look;
            lookChanged = preview.SetLook(item);
        }
        var (effect, font, live) = item.ShownStyleFor(ordinal, available, characterCount, WorldBeatClock.Mood, verticalFriendly);
        // A font that is not available locally is passed as null, so the preview does not draw in
        // a missing face.
        string shownFont = font is { Length: > 0 } && AppFonts.IsAvailable(font) ? font : null;
        previewLive = live;
        preview.Tag = WorldMvLyricsPaletteRules.IsResetCue(item.CueFor(ordinal)) ? "おまかせに戻す" : live ? "選んだもの" : "予定";
        // The non-short-circuit | makes preview.Set run even when the look already changed. With
        // || a look change would skip updating the text and effect on that tick.
        if (lookChanged
            | preview.Set(displayText, effect, shownFont, available, nowMs))
            previewCanvas.Invalidate();
    }

    // ---- プレビューの描画資源 -------------------------------------------

    void OnPreviewCreateResources(Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl sender, Microsoft.Graphics.Canvas.UI.CanvasCreateResourcesEventArgs args)
    {
        using var uiNoPumpWait = UiNoPumpWait.Enter();
        previewDevice = sender.Device;
        preview.DeviceChanged();
    }

    void OnPreviewDraw(Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl sender, Microsoft.Graphics.Canvas.UI.Xaml.CanvasDrawEventArgs args)
    {
        // The device is copied to a local first, so a DisposePreview running during the draw does
        // not swap it mid-call. A null device means resources were never created or already
        // released.
        var device = previewDevice;
        if (closed || device == null)
            return;
        using var uiNoPumpWait = UiNoPumpWait.Enter();
        try
        {
            preview.Draw(args.DrawingSession, device, new Windows.Foundation.Rect(0, 0, sender.ActualWidth, sender.ActualHeight), Environment.TickCount64);
        }
        catch (Exception ex) when (device.IsDeviceLost(ex.HResult))
        {
            throw;   // 装置の抜けは CanvasControl の作り直しに任せます
        }
        catch (Exception ex)
        {
            if (previewDrawFailures++ == 0)
                AppLog.Warn("MvLyricsCue", "preview draw failed", ex);
        }
    }

    /// <summary>
    /// Unhooks both canvas events before disposing the preview, so no later CreateResources or Draw
    /// reaches a disposed object. A failure to detach from the visual tree is logged and cleanup
    /// continues.
    /// </summary>
    void DisposePreview()
    {
        previewCanvas.CreateResources -= OnPreviewCreateResources;
        previewCanvas.Draw -= OnPreviewDraw;
        try { previewCanvas.RemoveFromVisualTree(); }
        catch (Exception ex) { AppLog.Warn("MvLyricsCue", "remove preview from visual tree failed", ex); }
        preview.Dispose();
        previewDevice = null;
    }

    // ---- 演出の一覧 -------------------------------------------------

    /// <summary>演出の一覧を合わせる（候補や見た目が変わらなければ組み直さず、選択とごみ箱の状態だけ合わせます）。</summary>
    void UpdateEffectGrid(WorldMvLyricsItemState item, double available, WorldMvLyricsCue cue)
    {
        var grid = effectGrid.Sheet;
        WorldMvLyricsCueRules.SplitEffects(item, available, characterCount, verticalFriendly, fitting, tooShort);
        // 選んだ書体が使えるなら、演出の一覧もその書体で描く
        string chosenFont = WorldMvLyricsPaletteRules.ChosenFontFamily(cue);
        string shownFontFamily = chosenFont != null && AppFonts.IsAvailable(chosenFont) ? chosenFont : null;
        // Changing the item, text, enabled-effect mask, split counts, vertical suitability, chosen
        // font, look or pin version rebuilds the list. A rebuild also marks the font grid stale.
        var key = new EffectKey(item.ItemId, displayText, item.EnabledEffectMask, fitting.Count, tooShort.Count, verticalFriendly, shownFontFamily, LookKey(item), pins.Version);
        bool changed = false;
        if (key != lastEffectKey)
        {
            lastEffectKey = key;
            fontGridStale = true;   // 書体の一覧も作り直す
            grid.SetLook(item);
            grid.SetText(displayText.Length == 0 ? "きらめく声が空へ" : displayText);
            // Orders the split effects with pinned ones first and fills shownEffects and the
            // parallel shownTooShort flags that the loops below index.
            WorldMvLyricsPaletteRules.ArrangeEffects(fitting, tooShort, pins, shownEffects, shownTooShort);
            var entries = new List<WorldMvLyricsThumbnail>(shownEffects.Count);
            for (int i = 0; i < shownEffects.Count; i++)
            {
                var effect = shownEffects[i];
                entries.Add(new WorldMvLyricsThumbnail(effect, shownFontFamily, WorldMvLyricsCatalog.DisplayName(effect),
                    null, true, shownTooShort[i] ? "短くて出し切れない" : null, null));
            }
            grid.SetEntries(entries);
            for (int i = 0; i < shownEffects.Count; i++)
            {
                grid.SetDimmed(i, shownTooShort[i]);
                grid.SetPinned(i, pins.IsPinned(shownEffects[i]));
            }
            int pinned = WorldMvLyricsPaletteRules.CountPinned(shownEffects, pins);
            effectHeader.Text = $"演出（{shownEffects.Count}）" + (pinned > 0 ? $"　ピン留め {pinned}" : "");
            // Concatenates up to three notes: how many effects cannot finish in this line, that
            // vertical layouts are left out, and that the item restricts its effects. An empty
            // result collapses the note.
            SetText(effectNote, (tooShort.Count > 0 ? $"{tooShort.Count} 種はこの行の長さでは出し切れません（薄く出します。選べます）。" : "")
                + (verticalFriendly ? "" : "英数字や記号が混ざる行なので縦書きは出していません。")
                + (item.RestrictsEffects ? "アイテムの「使う演出」の中から選べます。" : ""));
            effectTrashBlockShown = false;   // 一覧を組み直したらごみ箱の状態も合わせ直す
            changed = true;
        }

        // Selection is synced on every refresh, not only after rebuilds, because the cue can
        // change without the key changing. A null cue selects nothing.
        for (int i = 0; i < shownEffects.Count; i++)
        {
            bool selected = cue?.Effect == shownEffects[i];
            if (grid.IsSelected(i) != selected)
            {
                grid.SetSelected(i, selected);
                changed = true;
            }
        }
        // Passes the item's count of enabled known effects as the remaining-candidate count. The
        // enable state is pushed to every thumbnail only when the block reason changes or after a
        // rebuild.
        var block = TrashBlock(item, item.EnabledKnownEffectCount);
        if (!effectTrashBlockShown || block != effectTrashBlock)
        {
            effectTrashBlock = block;
            effectTrashBlockShown = true;
            for (int i = 0; i < shownEffects.Count; i++)
                grid.SetTrashEnabled(i, block == WorldMvLyricsTrashBlock.None);
            changed = true;
        }

        if (changed)
            effectGrid.Refresh();
    }

    /// <summary>
    /// The header count and pinned count are updated even while the expander is closed. Selection
    /// and trash state are synced only when it is open.
    /// </summary>
    void UpdateFontGrid(WorldMvLyricsItemState item, WorldMvLyricsCue cue)
    {
        var grid = fontGrid.Sheet;
        var candidates = FontCandidates(item);
        int pinnedFonts = 0;
        foreach (var candidate in candidates)
        {
            if (pins.IsFontPinned(candidate.Family))
                pinnedFonts++;
        }
        SetText(fontHeader, $"書体（{candidates.Count}）" + (pinnedFonts > 0 ? $"　ピン留め {pinnedFonts}" : ""));
        SetText(fontHeaderNote, WorldMvLyricsPaletteRules.ChosenFontNote(cue));

        // 開いていないあいだは作り直しません
        if (!fontExpander.IsExpanded)
        {
            fontGridStale = true;
            return;
        }

        // 書体の一覧は選んだ（無ければ予定の）演出の出揃った姿で並べる
        var seen = cue?.Effect ?? plan.Effect;
        var key = new FontKey(item.ItemId, displayText, fontListKey, seen, LookKey(item), pins.Version);
        bool changed = false;
        if (key != lastFontKey || fontGridStale)
        {
            // 演出の一覧の描きかけが済んでから作り直す
            if (effectGrid.Sheet.PendingCount == 0)
            {
                lastFontKey = key;
                fontGridStale = false;
                grid.SetLook(item);
                grid.SetText(displayText.Length == 0 ? "きらめく声が空へ" : displayText);
                float seconds = WorldMvLyricsCueRules.SettledSeconds(seen, characterCount);
                shownFonts = WorldMvLyricsPaletteRules.ArrangeFonts(candidates, c => c.Family, pins);
                var entries = new List<WorldMvLyricsThumbnail>(shownFonts.Count);
                foreach (var (family, status, available) in shownFonts)
                    entries.Add(new WorldMvLyricsThumbnail(seen, family, status, null, available, available ? null : "未取得", seconds));
                grid.SetEntries(entries);
                for (int i = 0; i < shownFonts.Count; i++)
                    grid.SetPinned(i, pins.IsFontPinned(shownFonts[i].Family));
                fontTrashBlockShown = false;   // 一覧を組み直したらごみ箱の状態も合わせ直す
                changed = true;
            }
        }

        // Bounded by both the grid count and shownFonts, because a deferred rebuild can leave the
        // sheet and shownFonts at different lengths.
        for (int i = 0; i < grid.Count && i < shownFonts.Count; i++)
        {
            bool selected = WorldMvLyricsCueRules.SameFont(cue?.FontFamily, shownFonts[i].Family);
            if (grid.IsSelected(i) != selected)
            {
                grid.SetSelected(i, selected);
                changed = true;
            }
        }
        // For fonts the remaining-candidate count is the number of shown families.
        var block = TrashBlock(item, shownFonts.Count);
        if (!fontTrashBlockShown || block != fontTrashBlock)
        {
            fontTrashBlock = block;
            fontTrashBlockShown = true;
            for (int i = 0; i < grid.Count; i++)
                grid.SetTrashEnabled(i, block == WorldMvLyricsTrashBlock.None);
            changed = true;
        }
        if (changed)
            fontGrid.Refresh();
    }

    // ---- ごみ箱・ピン留め -----------------------------------------------

    /// <summary>
    /// ごみ箱を使えない理由（拍手の声部・ロック中・残る候補の数）。
    /// </summary>
    WorldMvLyricsTrashBlock TrashBlock(WorldMvLyricsItemState item, int remaining) =>
        WorldMvLyricsPaletteRules.TrashBlockFor(
            host.IsBroadcastMode?.Invoke() == true, host.IsLocked?.Invoke(item) == true, remaining);

    /// <summary>
    /// 書体の一覧の候補。アイテムの書体の配列（参照で比べます）・AppFonts の世代・FontCatalog の有無が変わらなければ前の結果を返します。
    /// </summary>
    IReadOnlyList<(string Family, string Status, bool Available)> FontCandidates(WorldMvLyricsItemState item)
    {
        int catalogGeneration = AppFonts.Generation;
        bool catalogKnown = FontCatalog.Current != null;
        if (ReferenceEquals(item.FontsOn, fontListSource)
            && catalogGeneration == fontListGeneration
            && catalogKnown == fontListCatalog
            && fontListKey.Length > 0)
            return fontList;

        fontListSource = item.FontsOn;
        fontListGeneration = catalogGeneration;
        fontListCatalog = catalogKnown;
        // Example keys: generation 5 with the catalog loaded and fonts A and B gives "5|1|A\nB". A
        // null font array gives "5|1|*".
        fontListKey = $"{catalogGeneration}|{(catalogKnown ? 1 : 0)}|"
            + (item.FontsOn == null ? "*" : string.Join("\n", item.FontsOn));
        // A restricted item lists only its allowed families, labelled with their own names and
        // flagged by local availability. A null allowed list becomes empty.
        if (item.RestrictsFonts)
        {
            // アイテムの「使う書体」だけを並べる
            var listed = item.AllowedFontsOn() ?? Array.Empty<string>();
            var restricted = new List<(string Family, string Status, bool Available)>(listed.Count);
            foreach (string family in listed)
                restricted.Add((family, family, AppFonts.IsAvailable(family)));
            fontList = restricted;
        }
        else
        {
            fontList = WorldMvLyricsFontPicker.ListForSettings();
            // 書体の一覧をまだ取っていなければ、裏で一度だけ取る
            if (FontCatalog.Current == null && !catalogRequested)
            {
                catalogRequested = true;
                // Starts the catalog load on the thread pool without awaiting it. Once
                // FontCatalog.Current is set, the catalog flag differs and the next refresh
                // recomputes the candidates.
                TaskExtensions.Forget(System.Threading.Tasks.Task.Run(() => FontCatalog.LoadAsync()), "WorldMvLyricsCue.LoadFontCatalog");
            }
        }
        return fontList;
    }

    /// <summary>
    /// Collects every item setting that changes how text looks, including the omit setting, so any
    /// change to them rebuilds the preview look and both grids.
    /// </summary>
    static LookFields LookKey(WorldMvLyricsItemState item) => new(
        item.EffectiveFontFamily, item.FontWeight, item.FontStyle, item.TextColor, item.AccentColor,
        item.OutlineEnabled, item.OutlineThickness, item.OutlineColor, item.BackgroundColor,
        item.Omit);

    // ---- 指示を送る ------------------------------------------------

    void OnEffectInvoked(int index)
    {
        var item = currentItem;
        if (item == null || nextOrdinal < 0 || (uint)index >= (uint)shownEffects.Count)
            return;
        var cue = item.CueFor(nextOrdinal);
        var effect = shownEffects[index];
        // 選んでいる演出をもう一度押すと演出の指定を外す
        string effectName = cue?.Effect == effect ? null : WorldMvLyricsCatalog.StorageName(effect);
        Send(item, new WorldMvLyricsCueRequest(nextOrdinal, effectName, cue?.FontFamily));
    }

    /// <summary>
    /// Works like the effect click for typefaces, comparing with SameFont. Clicking the chosen
    /// family clears the font and keeps the cue's effect name.
    /// </summary>
    void OnFontInvoked(int index)
    {
        var item = currentItem;
        if (item == null || nextOrdinal < 0 || (uint)index >= (uint)shownFonts.Count)
            return;
        var cue = item.CueFor(nextOrdinal);
        string family = shownFonts[index].Family;
        string fontFamily = WorldMvLyricsCueRules.SameFont(cue?.FontFamily, family) ? null : family;
        Send(item, new WorldMvLyricsCueRequest(nextOrdinal, cue?.EffectName, fontFamily));
    }

    /// <summary>
    /// Sends null for both effect and font for the next line, which is the request the cancel
    /// button stands for.
    /// </summary>
    void SendCancel()
    {
        var item = currentItem;
        if (item == null || nextOrdinal < 0)
            return;
        Send(item, new WorldMvLyricsCueRequest(nextOrdinal, null, null));
    }

    /// <summary>
    /// The ToggleButton has already flipped itself on click, so IsChecked is first reset to match
    /// the current cue. ResetToggle then builds the request, and Refresh sets the final state once
    /// the cue changes.
    /// </summary>
    void SendReset()
    {
        // 押した姿は今の指示に合わせ直す（送ったあとは Refresh が合わせます）
        var item = currentItem;
        var cue = item != null && nextOrdinal >= 0 ? item.CueFor(nextOrdinal) : null;
        resetButton.IsChecked = nextOrdinal >= 0 && WorldMvLyricsPaletteRules.IsResetCue(cue);
        if (item == null || nextOrdinal < 0)
            return;
        Send(item, WorldMvLyricsPaletteRules.ResetToggle(cue, nextOrdinal));
    }

    /// <summary>
    /// The cue seen before submitting is passed to the tracker together with the request and local
    /// user id, giving it the baseline for later feedback. The immediate Refresh shows the waiting
    /// state without waiting for the next tick.
    /// </summary>
    void Send(WorldMvLyricsItemState item, WorldMvLyricsCueRequest request)
    {
        lastSentJson = request.ToJson();
        tracker.Sent(request, host.LocalUserId(), item.Cue, Environment.TickCount64);
        host.Submit(item, request);
        Refresh();
    }

    // ---- ピン留め・ごみ箱 -------------------------------------------

    void OnEffectPartInvoked(int index, WorldMvLyricsThumbnailPart part)
    {
        if ((uint)index >= (uint)shownEffects.Count)
            return;
        var effect = shownEffects[index];
        if (part == WorldMvLyricsThumbnailPart.Pin)
        {
            pins.ToggleEffect(effect);
            SavePins();
            Refresh();
            return;
        }

        // ごみ箱は送る側で、外してよいときだけ、アイテム設定への変更として送る
        var item = currentItem;
        if (part != WorldMvLyricsThumbnailPart.Trash || item == null || host.Configure == null)
            return;
        if (TrashBlock(item, item.EnabledKnownEffectCount) != WorldMvLyricsTrashBlock.None)
            return;
        WorldMvLyricsTrashUndo undo = null;
        // Configure receives a callback that removes the effect on its target and records the
        // undo. The callback returns true only when a removal happened. The trash row is shown
        // only when Configure reports success and an undo record was produced.
        bool sent = host.Configure(item, target =>
            (undo = target.RemoveEffectForPalette(effect)) != null);
        if (sent && undo != null)
        {
            ShowTrashed(undo);
            Refresh();
        }
    }

    /// <summary>
    /// Same flow as the effect parts, for typefaces.
    /// </summary>
    void OnFontPartInvoked(int index, WorldMvLyricsThumbnailPart part)
    {
        if ((uint)index >= (uint)shownFonts.Count)
            return;
        string family = shownFonts[index].Family;
        if (part == WorldMvLyricsThumbnailPart.Pin)
        {
            pins.ToggleFont(family);
            SavePins();
            Refresh();
            return;
        }

        var item = currentItem;
        if (part != WorldMvLyricsThumbnailPart.Trash || item == null || host.Configure == null)
            return;
        if (TrashBlock(item, shownFonts.Count) != WorldMvLyricsTrashBlock.None)
            return;
        // Collects the family names of every current candidate, from fontList rather than the
        // pin-ordered copy, and passes them to the removal together with the clicked family.
        var listed = new List<string>(fontList.Count);   // 今の候補の書体名
        foreach (var candidate in fontList)
            listed.Add(candidate.Family);
        WorldMvLyricsTrashUndo undo = null;
        bool sent = host.Configure(item, target =>
            (undo = target.RemoveFontForPalette(family, listed)) != null);
        if (sent && undo != null)
        {
            ShowTrashed(undo);
            Refresh();
        }
    }

    /// <summary>
    /// Out-of-range indexes give no tooltip. The pin part gets a tooltip for its pinned state, and
    /// any other part gets the trash tooltip for the cached block reason. The false argument marks
    /// the effect list.
    /// </summary>
    string EffectPartToolTip(int index, WorldMvLyricsThumbnailPart part)
    {
        if ((uint)index >= (uint)shownEffects.Count)
            return null;
        if (part == WorldMvLyricsThumbnailPart.Pin)
            return WorldMvLyricsPaletteRules.PinToolTip(pins.IsPinned(shownEffects[index]), false);
        else
            return WorldMvLyricsPaletteRules.TrashToolTip(effectTrashBlock, false);
    }

    string FontPartToolTip(int index, WorldMvLyricsThumbnailPart part)
    {
        if ((uint)index >= (uint)shownFonts.Count)
            return null;
        if (part == WorldMvLyricsThumbnailPart.Pin)
            return WorldMvLyricsPaletteRules.PinToolTip(pins.IsFontPinned(shownFonts[index].Family), true);
        else
            return WorldMvLyricsPaletteRules.TrashToolTip(fontTrashBlock, true);
    }

    /// <summary>
    /// Copies the pin lists into new lists in the palette setting and asks for a save. The lists
    /// are saved on this PC only, not sent to the host.
    /// </summary>
    void SavePins()
    {
        var setting = PaletteSetting();
        setting.pinnedEffects = new List<string>(pins.Effects);
        setting.pinnedFonts = new List<string>(pins.Fonts);
        AppSetting.RequestSave();
    }

    /// <summary>
    /// Stores the undo record, starts the 20-second window and shows the message with the undo
    /// button. The Refresh that follows hides the hint line.
    /// </summary>
    void ShowTrashed(WorldMvLyricsTrashUndo undo)
    {
        lastTrash = undo;
        lastTrashAtMs = Environment.TickCount64;
        trashText.Text = WorldMvLyricsPaletteRules.TrashedMessage(undo.Font, undo.DisplayName);
        undoTrashButton.Visibility = Visibility.Visible;
        trashRow.Visibility = Visibility.Visible;
    }

    /// <summary>消してから 20 秒たったら、戻す記録を畳む。</summary>
    void UpdateTrashRow(long tick)
    {
        if (trashRow.Visibility != Visibility.Visible)
            return;
        if (tick - lastTrashAtMs < 20 * 1000)
            return;
        trashRow.Visibility = Visibility.Collapsed;
        lastTrash = null;
    }

    /// <summary>
    /// Looks up the item by the id stored in the undo record, which can differ from the item now
    /// selected, using a fresh host list.
    /// </summary>
    void UndoTrash()
    {
        var undo = lastTrash;
        if (undo == null || host.Configure == null)
            return;

        // 消したアイテムを探す
        WorldMvLyricsItemState item = null;
        foreach (var candidate in host.Items())
        {
            if (candidate.ItemId == undo.ItemId)
                item = candidate;
        }
        // If the item is gone, the message changes, the undo button is hidden and the record is
        // dropped. The row then expires on the normal 20-second timer.
        if (item == null)
        {
            trashText.Text = "アイテムが無くなったので戻せませんでした";
            undoTrashButton.Visibility = Visibility.Collapsed;
            lastTrash = null;
            return;
        }
        // 戻すときもロック中・拍手の声部では変えられません
        var block = TrashBlock(item, 2);
        // When blocked, the undo record and button are kept and the block reason is shown, and the
        // row's lifetime restarts.
        if (block != WorldMvLyricsTrashBlock.None)
        {
            trashText.Text = WorldMvLyricsPaletteRules.TrashToolTip(block, undo.Font);
            lastTrashAtMs = Environment.TickCount64;   // 文を見せる期限を延ばす
            return;
        }
        // The result of Configure is not checked here. The record is cleared and the restore
        // message shown either way.
        host.Configure(item, target => target.UndoPaletteTrash(undo));
        lastTrash = null;
        trashText.Text = undo.Font ? "「" + undo.DisplayName + "」を使う書体に戻しました" : "「" + undo.DisplayName + "」を使う演出に戻しました";
        undoTrashButton.Visibility = Visibility.Collapsed;
        // Moves the timestamp back so the 20-second rule hides the row after FeedbackShowMs. At
        // tick 50000 this gives 33000, so the row is hidden once the tick reaches 53000.
        lastTrashAtMs = Environment.TickCount64 - 20 * 1000 + FeedbackShowMs;   // 戻した知らせは返事と同じ時間だけ見せる
        Refresh();
    }

    /// <summary>
    /// 今の状態を取り出す（一覧の名前は先頭 8 つまで）。
    /// </summary>
    internal object CaptureStatus()
    {
        var shownEffectNames = new List<string>(Math.Min(8, shownEffects.Count));
        for (int i = 0; i < shownEffects.Count && i < 8; i++)
            shownEffectNames.Add(WorldMvLyricsCatalog.StorageName(shownEffects[i]));
        var shownFontNames = new List<string>(Math.Min(8, shownFonts.Count));
        for (int i = 0; i < shownFonts.Count && i < 8; i++)
            shownFontNames.Add(shownFonts[i].Family);

        return new
        {
            itemId,
            nextOrdinal,
            displayText,
            characterCount,
            verticalFriendly,
            plan = new
            {
                effect = plan.Effect.ToString(),
                reason = plan.EffectReason,
                font = plan.FontFamily,
                fontReason = plan.FontReason,
            },
            effects = shownEffects.Count,
            tooShort = tooShort.Count,
            fonts = fontList.Count,
            effectGridPending = effectGrid.Sheet.PendingCount,
            fontGridPending = fontGrid.Sheet.PendingCount,
            effectGridRenders = effectGrid.Sheet.RenderCount,
            fontGridRenders = fontGrid.Sheet.RenderCount,
            status = statusText.Text,
            remaining = remainingValue.Text,
            chosenMain = chosenMain.Text,
            chosenWho = ((string)chosenWho.Text ?? "").TrimStart('　'),
            reset = new
            {
                selected = resetButton.IsChecked == true,
                enabled = resetButton.IsEnabled
            },
            lastSentJson,
            recording = recordingText.Text,
            recordingTip,
            lastFeedback = tracker.LastFeedback.ToString(),
            layout = WorldMvLyricsPaletteRules.LayoutName(layout),
            fontOpen = fontExpander.IsExpanded,
            pins = pins.Effects,
            fontPins = pins.Fonts,
            shownEffectNames,
            shownFontNames,
            preview = new
            {
                text = preview.Text,
                effect = preview.Effect.ToString(),
                font = preview.FontFamily,
                tag = preview.Tag,
                live = previewLive,
                animating = preview.IsAnimating,
                frames = preview.FrameCount,
                textBuilds = preview.TextBuildCount
            },
            trash = new
            {
                senderShown = host.Configure != null,
                effectTrashBlock = effectTrashBlock.ToString(),
                fontTrashBlock = fontTrashBlock.ToString(),
                statusLine = trashRow.Visibility == Visibility.Visible ? trashText.Text : "",
                canUndo = lastTrash != null
            },
            pointed = new
            {
                effectHover = effectGrid.Sheet.HoverIndex,
                effectHoverPart = effectGrid.Sheet.HoverPart.ToString(),
                fontHover = fontGrid.Sheet.HoverIndex,
                fontHoverPart = fontGrid.Sheet.HoverPart.ToString()
            }
        };
    }

    /// <summary>比較に使う見た目の材料（アイテムの見た目の設定）。</summary>
    readonly record struct LookFields(
        string Font, WorldItemFontWeight Weight, WorldItemFontStyle Style,
        WorldColor Text, WorldColor Accent, bool Outline, float Thickness, WorldColor OutlineColor, WorldColor Background,
        WorldMvLyricsOmit Omit);

    /// <summary>
    /// Record value equality compares every field. The mask is the item's enabled-effect mask, and
    /// Pins is the pin version.
    /// </summary>
    readonly record struct EffectKey(string ItemId, string Text, UInt128 Mask, int FittingCount, int ShortCount, bool Vertical, string Font, LookFields Look, int Pins);

    /// <summary>
    /// Compared with lastFontKey in UpdateFontGrid. Effect is the chosen or planned effect the font
    /// thumbnails are drawn with.
    /// </summary>
    readonly record struct FontKey(string ItemId, string Text, string FontList, WorldMvLyricsEffect Effect, LookFields Look, int Pins);

    /// <summary>次の行が無い理由。</summary>
    enum NoNextReason : byte
    {
        /// <summary>
        /// A next line exists.
        /// </summary>
        None,
        /// <summary>
        /// There is no next line: the current line has a start time during playback, or synced
        /// lyrics are present.
        /// </summary>
        LastLine,
        /// <summary>
        /// During playback there is no next line and the current line has no start time.
        /// </summary>
        Untimed,
        /// <summary>
        /// The synced current line is empty when no playback context is active.
        /// </summary>
        NoLyrics
    }
}
