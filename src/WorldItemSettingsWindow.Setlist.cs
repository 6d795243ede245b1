/*
 * Builds the parts of the item settings form for setlist, Spout input and YouTube chat items,
 * along with the caption and button-style helpers used by the roulette mode picker. Each Add
 * method appends sections and controls to the form and wires each control's change handler to
 * write straight into the item state object it was given. Handlers written here call
 * ApplyDraftImmediately after writing, so edits show at once, and YouTube chat options also call
 * Touch on the options object. The setlist and Spout builders each create a one-second repeating
 * dispatcher timer, keep it in liveTimer, and use it to refresh live status text while the window
 * is open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;
using MessagePack;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using WinRT.Interop;
namespace PribeZa {
internal sealed partial class WorldItemSettingsWindow : Window, IPerWindowPin {
    /// <summary>
    /// Custom mode uses theme-following brushes from the AltChoice resource keys, with a 2px border
    /// when selected and 1px otherwise. Every other mode gets the app's AccentButtonStyle when
    /// selected. Both paths set SemiBold text for the selected button.
    /// </summary>
    private static void StyleRouletteModeButton(Button button, WorldRouletteLabelMode mode, bool selected) {
        if (mode == WorldRouletteLabelMode.Custom) {
            button.Background = ThemeBrushes.Follow(selected ? "AltChoiceSelectedBackgroundBrush" : "AltChoiceBackgroundBrush");
            button.BorderBrush = ThemeBrushes.Follow("AltChoiceBorderBrush");
            button.BorderThickness = new Thickness(selected ? 2.0 : 1.0);
            if (selected) {
                button.Foreground = ThemeBrushes.Follow("AltChoiceSelectedForegroundBrush");
            } else {
                // ClearValue is used instead of assigning a brush, so a deselected button falls
                // back to whatever foreground its style or theme supplies.
                button.ClearValue(Control.ForegroundProperty);
            }
            button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
            return;
        }
        // If the accent style is missing, or is not a Style, a selected button gets a null Style
        // and so looks the same as an unselected one.
        button.Style = selected && Application.Current.Resources.TryGetValue("AccentButtonStyle", out object? style) && style is Style accent ? accent : null;
        button.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
    }

    /// <summary>
    /// Picks the caption shown under the roulette mode buttons. Members and Viewers build their
    /// text from live names, and any mode not listed falls to the one-label-per-line hint. Alphabet
    /// shows its last label with AlphabetLabel(Cells - 1), passing a zero-based index; with 5 cells
    /// it passes 4.
    /// </summary>
    private static string ModeNote(WorldRouletteItemState roulette) => roulette.LabelMode switch {
        WorldRouletteLabelMode.Number => $"{roulette.Cells} マス：1〜{roulette.Cells}（下の「マスの数」で 2〜50）",
        WorldRouletteLabelMode.Alphabet => $"{roulette.Cells} マス：A〜{WorldRouletteItemState.AlphabetLabel(roulette.Cells - 1)}（下の「マスの数」で 2〜50）",
        WorldRouletteLabelMode.Prefecture => $"{roulette.Cells} マス：北海道〜沖縄県",
        WorldRouletteLabelMode.BloodType => $"{roulette.Cells} マス：{string.Join("・", WorldRouletteItemState.BloodTypeLabels)}",
        WorldRouletteLabelMode.Animal => $"{roulette.Cells} マス：{string.Join("・", WorldRouletteItemState.AnimalLabels)}",
        WorldRouletteLabelMode.Zodiac => $"{roulette.Cells} マス：{string.Join("・", WorldRouletteItemState.ZodiacLabels)}",
        WorldRouletteLabelMode.Eto => $"{roulette.Cells} マス：{string.Join("・", WorldRouletteItemState.EtoLabels)}",
        WorldRouletteLabelMode.Members => MembersNote(roulette),
        WorldRouletteLabelMode.Viewers => ViewersNote(roulette),
        WorldRouletteLabelMode.Listed => $"{roulette.Cells} マス：新しい版で選んだ中身です（この版ではほかの中身へ選び直せます）",
        _ => "下の欄に 1 行に 1 つずつ書きます",
    };

    /// <summary>
    /// Joins the current member labels with a middle dot. With fewer than two names it adds the
    /// note that missing cells stay blank. With one name "A" and 2 cells the text reads "2
    /// マス：A（足りないマスは空欄）。…".
    /// </summary>
    private static string MembersNote(WorldRouletteItemState roulette) {
        IReadOnlyList<string> names = roulette.MemberLabels;
        string who = names.Count == 0 ? "（まだ誰もいません）" : string.Join("・", names);
        string gap = names.Count < 2 ? $"（足りないマスは空欄）" : "";
        return $"{roulette.Cells} マス：{who}{gap}。回すたびに、そのときルームにいる人で作り直します";
    }

    /// <summary>
    /// Has the same shape as MembersNote and also reads MemberLabels, but explains that the names
    /// come from commenters on the world's YouTube stream.
    /// </summary>
    private static string ViewersNote(WorldRouletteItemState roulette) {
        IReadOnlyList<string> names = roulette.MemberLabels;
        string who = names.Count == 0 ? "（まだコメントがありません）" : string.Join("・", names);
        string gap = names.Count < 2 ? $"（足りないマスは空欄）" : "";
        return $"{roulette.Cells} マス：{who}{gap}。ワールド設定の YouTube の配信でコメントしてくれた人です。回すたびに、" +
            $"確定役の PC が読んだコメントの人で作り直します（50 人より多ければその中から選びます）";
    }

    /// <summary>
    /// The cell count follows the number of custom labels. With two or more labels it reports that
    /// number; with 0 or 1 it reports the line count and says 2 cells are used, so 1 line gives
    /// "いまは 1 行なので 2 マス".
    /// </summary>
    private static string CustomNote(WorldRouletteItemState roulette) {
        int lines = roulette.CustomLabels.Count;
        string count = lines >= 2
            ? $"いまは {lines} マス"
            : $"いまは {lines} 行なので 2 マス（足りないマスは空欄）";
        return $"行の数がマスの数になります（2〜50 行、" +
            $"1 行 30 文字まで。空行は飛ばします）。{count}";
    }

    /// <summary>
    /// The caption added first starts empty and is later passed to AddSetlistSkippedSongs as its
    /// summary, which fills it in. The list and font sections come next, then the background and
    /// border controls with a null host, then the skipped-songs section.
    /// </summary>
    private void AddSetlistSettings(WorldSetlistItemState setlist) {
        TextBlock note = UiStyles.Text("", TextRole.Caption);
        note.TextWrapping = TextWrapping.Wrap;
        form.Children.Add(note);

        StackPanel lines = AddSection("一覧", null);
        AddSetlistTitle(setlist, lines);
        // Choice index 0 means reuse the existing title, so only index 0 sets ReuseRepeatedSongs
        // to true.
        AddChoice("同じ曲がもう一度再生されたとき", ["すでにある曲名を使う", "新しい曲名として追加する"], setlist.ReuseRepeatedSongs ? 0 : 1,
            value => setlist.ReuseRepeatedSongs = value == 0, lines);
        CheckBox autoScroll = new() {
            Content = "曲数が多いとき自動で上下スクロールさせて全体をみせる",
            IsChecked = setlist.AutoScrollTour,
        };
        // This checkbox is built by hand rather than through AddToggle, so it stores the value and
        // applies the draft in its own Click handler.
        autoScroll.Click += (_, _) => {
            setlist.AutoScrollTour = autoScroll.IsChecked == true;
            ApplyDraftImmediately();
        };
        lines.Children.Add(autoScroll);
        TextBlock tourNote = UiStyles.Text("オフのときは、枠に入らない分は再生中の曲が見える位置で止めます。", TextRole.Caption);
        tourNote.TextWrapping = TextWrapping.Wrap;
        lines.Children.Add(tourNote);
        AddToggle("再生中に BGM に合わせて枠を明滅させる", setlist.BorderBeatFlash, value => setlist.BorderBeatFlash = value, lines);
        AddColor("再生中の曲の色", setlist.HighlightColor, value => setlist.HighlightColor = value, allowTransparent: true, lines);
        AddNumber("スクロール速度（px/秒。長い曲名と、枠に入らない一覧の流れ）", setlist.ScrollSpeed,
            10d, 1000.0, value => setlist.ScrollSpeed = (float)value, lines,
            1d);
        // The alignment enum's byte value is used as the choice index, so the three labels must
        // stay in the enum's order.
        AddChoice("左右の配置", ["左寄せ", "中央", "右寄せ"], (byte)setlist.HorizontalAlignment,
            value => setlist.HorizontalAlignment = (WorldItemTextHorizontalAlignment)(byte)value, lines);

        StackPanel typeface = AddSection("フォント", null);
        AddFont(typeface, setlist.FontFamily, setlist.FontWeight, setlist.FontStyle,
            value => setlist.FontFamily = value, value => setlist.FontWeight = value, value => setlist.FontStyle = value);
        AddNumber("フォントサイズ（px）", setlist.FontSize, 8d, 200d,
            value => setlist.FontSize = (float)value, typeface, 1d);
        AddColor("文字の色", setlist.TextColor, value => setlist.TextColor = value, allowTransparent: true, typeface);
        // Both references are declared before the toggle so its callback can capture them. The
        // null checks cover any call made before they are assigned, and the enabled state they
        // start with is set from outline.IsOn once both exist.
        NumberBox? outlineThickness = null;
        Button? outlineColor = null;
        ToggleSwitch outline = AddToggle("縁取りを表示", setlist.OutlineEnabled, value => {
            setlist.OutlineEnabled = value;
            if (outlineThickness != null) outlineThickness.IsEnabled = value;
            if (outlineColor != null) outlineColor.IsEnabled = value;
        }, typeface);
        outlineThickness = AddNumber("縁取りの太さ", setlist.OutlineThickness,
            0.5, 16d, value => setlist.OutlineThickness = (float)value, typeface,
            1d);
        outlineColor = AddColor("縁取りの色", setlist.OutlineColor, value => setlist.OutlineColor = value, allowTransparent: true, typeface);
        outlineThickness.IsEnabled = outline.IsOn;
        outlineColor.IsEnabled = outline.IsOn;

        AddColor("背景色（タイトルの文字色にも使う）", setlist.BackgroundColor, value => setlist.BackgroundColor = value,
            allowTransparent: true, null);
        AddColor("枠線の色・透明度（タイトル帯の色にも使う）", setlist.BorderColor, value => setlist.BorderColor = value,
            allowTransparent: true, null);
        AddNumber("枠線の太さ", setlist.BorderThickness, 0.5, 32d,
            value => setlist.BorderThickness = (float)value, null, 1d);
        AddToggle("枠線を表示", setlist.BorderEnabled, value => setlist.BorderEnabled = value, null);
        // Added after the border controls, so the skipped-songs section comes last in the form,
        // ahead of the info bar.
        AddSetlistSkippedSongs(note);

        form.Children.Add(new InfoBar {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Message = "BGM で再生した曲が 2 秒鳴ると一覧の下へ足されます。同じ曲を続けて再生しても 1 回だけ並びます。" +
                "間に別の曲を挟んだときの扱いは「同じ曲がもう一度再生されたとき」で選べます。" +
                "一覧のクリアと「この曲はセットリストに載せない」は右クリックメニューから行えます (配信モード中も使えます)。",
        });
    }

    /// <summary>
    /// Each edit passes through WorldSetlistItemState.TitleText before being stored, and MaxLength
    /// caps the input at 64 characters. The comment on the field says an empty title hides the
    /// title band.
    /// </summary>
    private void AddSetlistTitle(WorldSetlistItemState setlist, Panel host) {
        TextBox text = new() {
            Header = "セットリスト枠のタイトル（空欄でタイトルを表示しない）",
            MaxLength = 64,
            Text = setlist.Title,
            PlaceholderText = "セットリスト",
        };
        text.TextChanged += (_, _) => {
            setlist.Title = WorldSetlistItemState.TitleText(text.Text);
            ApplyDraftImmediately();
        };
        host.Children.Add(text);
    }

    /// <summary>
    /// The remove button starts disabled; SkippedSongsList's selection handler owns it after that.
    /// shownSequence and shownEntries start at -1 before the first Refresh.
    /// </summary>
    private void AddSetlistSkippedSongs(TextBlock summary) {
        StackPanel lines = (StackPanel)AddSection("セットリストに載せない曲", null);
        TextBlock empty = UiStyles.Text("ありません。BGM の再生中に右クリック「この曲はセットリストに載せない」で足せます。", TextRole.Caption);
        empty.TextWrapping = TextWrapping.Wrap;
        ListView view = new() { SelectionMode = ListViewSelectionMode.Multiple, MaxHeight = 220 };
        Button remove = new() { Content = "選んだ曲を外す", IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left };
        lines.Children.Add(empty);
        lines.Children.Add(view);
        lines.Children.Add(remove);

        // The list's state and handlers are kept in SkippedSongsList; it reads the setlist item
        // (the running one first) once a second.
        var list = new SkippedSongsList { owner = this, remove = remove, view = view, summary = summary, empty = empty, shownSequence = -1, shownEntries = -1 };
        view.SelectionChanged += list.OnSelectionChanged;
        remove.Click += list.RemoveSelected;
        list.Refresh();
        // The timer is stored in liveTimer and ticks once a second into the list. The window's
        // Closed event is routed to the list as well.
        liveTimer = DispatcherQueue.CreateTimer();
        liveTimer.Interval = TimeSpan.FromSeconds(1);
        liveTimer.IsRepeating = true;
        liveTimer.Tick += list.OnTimerTick;
        liveTimer.Start();
        Closed += list.OnClosed;
    }

    /// <summary>
    /// Combo index 0 is the "no sender chosen" entry, and the sender at names[i] sits at combo
    /// index i + 1. The filling flag makes SelectionChanged ignore the changes refreshNow causes
    /// while it rebuilds the items, so repopulating the list never overwrites SenderName.
    /// </summary>
    private void AddSpoutInputSettings(WorldSpoutInputItemState spout) {
        StackPanel source = (StackPanel)AddSection("送信元", null);
        source.Children.Add(new TextBlock { Text = "Spout の名前" });
        ComboBox combo = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        Button refresh = new() { Content = "一覧を更新" };
        Grid row = new() { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(refresh, 1);
        row.Children.Add(combo);
        row.Children.Add(refresh);
        source.Children.Add(row);
        List<string> names = new();
        bool filling = false;
        // Starts as null! because the refresh click handler and show() capture it before it is
        // created. The first refreshNow runs with filling set, so show() cannot run until status
        // is assigned.
        TextBlock status = null!;
        combo.SelectionChanged += (_, _) => {
            if (filling) return;
            spout.SenderName = combo.SelectedIndex == 0 ? "" : names[combo.SelectedIndex - 1];
            ApplyDraftImmediately();
            show();
        };
        void refreshNow() {
            // Lists senders while excluding this world's own Spout output name, or excluding an
            // empty name when no current input exists.
            names = WorldSpoutInputs.ListSelectableSenders(WorldSpoutInputs.Current?.OwnOutputName ?? "").Select(s => s.Name).ToList();
            filling = true;
            combo.Items.Clear();
            combo.Items.Add("（指定なし: 一つだけのとき、それを受ける）");
            foreach (string name in names) combo.Items.Add(name);
            // A saved name that is no longer listed gives IndexOf -1, which plus 1 selects entry 0
            // without clearing SenderName, because filling is still true.
            combo.SelectedIndex = spout.SenderName.Length == 0 ? 0 : Math.Max(names.IndexOf(spout.SenderName) + 1, 0);
            filling = false;
        }
        // The "none found" message written here is replaced within a second, because each timer
        // tick calls show() and rewrites status.
        refresh.Click += (_, _) => {
            refreshNow();
            status.Text = names.Count == 0 ? "送信している Spout が見つかりません（送信元のアプリを起動してください）" : "";
        };
        refreshNow();
        status = UiStyles.Text("", TextRole.Caption);
        status.TextWrapping = TextWrapping.Wrap;
        source.Children.Add(status);
        TextBlock note = UiStyles.Text("この PC で動いている Spout の送信元から選びます。指定なしは一覧の先頭を使います。このワールドの Spout 出力は一覧に出しません。", TextRole.Caption);
        note.TextWrapping = TextWrapping.Wrap;
        source.Children.Add(note);

        StackPanel image = AddSection("映像", null);
        AddChoice("透明の扱い", ["ストレート（ふつうの Spout の送信元）", "乗算済み（SyncueSong のワールド出力など）", "透明を使わない（不透明として描く）"],
            (byte)spout.AlphaMode, value => spout.AlphaMode = (WorldSpoutAlphaMode)(byte)value, image);
        TextBlock alpha = UiStyles.Text("透けるところの縁が暗く見えるときは「乗算済み」、送信元は動いているのに何も映らないときは「透明を使わない」を試してください。", TextRole.Caption);
        alpha.TextWrapping = TextWrapping.Wrap;
        image.Children.Add(alpha);
        AddChoice("フィット方法", ["内側にフィット（余白ができる）", "外側にフィット（はみ出しを切る）", "枠に合わせて引き伸ばす"],
            (byte)spout.Fit, value => spout.Fit = (WorldSpoutFit)(byte)value, image);
        AddBorderAppearance(spout, image);
        form.Children.Add(new InfoBar {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Informational,
            Message = "映像はこの PC で受けて描くだけで、メンバーには送りません。メンバーの画面には、それぞれの PC の Spout が映ります。",
        });
        // An empty SenderName shows the "unspecified" text. Otherwise the text depends on whether
        // StatusOf for this item reports Receiving. When no current input exists the comparison is
        // false, so it shows "not found".
        void show() {
            status.Text = spout.SenderName.Length == 0
                ? "この PC に送っている送信元 (一つになっているなら、それを受けます)"
                : WorldSpoutInputs.Current?.StatusOf(spout.ItemId).State == WorldSpoutInputState.Receiving
                    ? "受けています"
                    : "見つかりません。送信元側のアプリが動いているか確かめてください";
        }
        show();
        // This assigns liveTimer again, now for the Spout status refresh.
        liveTimer = DispatcherQueue.CreateTimer();
        liveTimer.Interval = TimeSpan.FromSeconds(1);
        liveTimer.IsRepeating = true;
        liveTimer.Tick += (_, _) => show();
        liveTimer.Start();
        WindowEventHooks.AddClosed(this, (_, _) => combo.SelectionChanged -= null!);
    }

    /// <summary>
    /// The per-item URL from an earlier version is shown only when non-empty. Clearing it calls
    /// changed(""), updates the message, and disables the button so it is used once. The caller's
    /// caption is added last.
    /// </summary>
    private void AddYouTubeSource(string current, Action<string> changed, string caption) {
        StackPanel source = (StackPanel)AddSection("YouTube (試験的実装)", null);
        TextBlock note = UiStyles.Text("読む配信 (配信のページかチャンネルの URL) は、ワールド設定の「YouTube」で入れます。ワールドの YouTube のアイテムはみな同じ配信を読みます。", TextRole.Caption);
        note.TextWrapping = TextWrapping.Wrap;
        source.Children.Add(note);
        if (current.Length > 0) {
            TextBlock legacy = UiStyles.Text("このアイテムには前の版で入れた URL があります: " + current + "\nワールド設定に URL が無いあいだは、これを読みます。", TextRole.Caption);
            legacy.TextWrapping = TextWrapping.Wrap;
            Button clear = new() { Content = "このアイテムの URL を消す" };
            clear.Click += (_, _) => {
                changed("");
                ApplyDraftImmediately();
                legacy.Text = "このアイテムの URL を消しました。ワールド設定の URL を読みます。";
                clear.IsEnabled = false;
            };
            source.Children.Add(legacy);
            source.Children.Add(clear);
        }
        TextBlock wording = UiStyles.Text(caption, TextRole.Caption);
        wording.TextWrapping = TextWrapping.Wrap;
        source.Children.Add(wording);
    }

    /// <summary>
    /// Every setter here is followed by options.Touch(). View choice index 1 maps to All and any
    /// other index to Top, while Audience takes the choice index directly as its byte value. When
    /// includeNames is false, the name toggle is left out.
    /// </summary>
    private void AddYouTubeChatOptions(YouTubeChatOptions options, bool includeNames = true) {
        StackPanel sample = (StackPanel)AddSection("出すコメント", null);
        AddChoice("読むチャット", ["トップチャット (YouTube が荒らし・重複を間引いたもの)", "すべてのチャット"],
            (byte)options.View, value => {
                options.View = value == 1 ? YouTubeChatView.All : YouTubeChatView.Top;
                options.Touch();
            }, sample);
        if (includeNames) {
            AddToggle("名前を出す", options.ShowNames, value => {
                options.ShowNames = value;
                options.Touch();
            }, sample);
        }
        AddToggle("スーパーチャット・ステッカーを出す", options.ShowSuperChats, value => {
            options.ShowSuperChats = value;
            options.Touch();
        }, sample);
        AddToggle("メンバー加入を出す", options.ShowMemberships, value => {
            options.ShowMemberships = value;
            options.Touch();
        }, sample);
        AddChoice("出す人", ["全員", "メンバーとモデレーター", "モデレーターと配信者"],
            (byte)options.Audience, value => {
                options.Audience = (YouTubeChatAudience)(byte)value;
                options.Touch();
            }, sample);
        AddToggle("URL を含むコメントを出さない", options.HideUrls, value => {
            options.HideUrls = value;
            options.Touch();
        }, sample);
        AddNumber("1 つのコメントの文字数の上限", options.MaxChars, 10, 400, value => {
            // The number box value is rounded to the nearest whole number before storing, so 12.6
            // becomes 13.
            options.MaxChars = (int)Math.Round(value);
            options.Touch();
        }, sample, 1d);
        TextBox ng = new() {
            Header = "出さない言葉 (1 行に 1 つ。名前に含まれても出しません)",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 80,
            MaxHeight = 200,
            MaxLength = 2000,
        };
        // NG words are stored with \n line breaks and shown with the platform newline. On each
        // edit, CRLF and then any lone CR become \n, so "a\r\nb\rc" is stored as "a\nb\nc".
        ng.Text = options.NgWords.Replace("\n", Environment.NewLine, StringComparison.Ordinal);
        ng.TextChanged += (_, _) => {
            options.NgWords = ng.Text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
            ApplyDraftImmediately();
        };
        sample.Children.Add(ng);
    }

    /// <summary>
    /// Source edits write Options.Source and call Touch. Names are configured through
    /// AddYouTubeNameStyle, so the options block is built without its name toggle. Expiry seconds
    /// range from 3 to 3600 in steps of 5 and are rounded to whole seconds.
    /// </summary>
    private void AddYouTubeChatSettings(WorldYouTubeChatItemState chat) {
        AddYouTubeSource(chat.Options.Source, value => {
            chat.Options.Source = value;
            chat.Options.Touch();
        }, "コメントはこの PC が YouTube の画面と同じ口から読みます (10 秒おき)。ログインはしません");
        AddYouTubeChatOptions(chat.Options, includeNames: false);
        AddYouTubeNameStyle(chat);

        StackPanel style = AddSection("表示", null);
        AddNumber("文字の大きさ", chat.FontSize, 10d, 96d,
            value => chat.FontSize = (float)value, style, 1d);
        AddYouTubeHeader(style, chat.ShowHeader, value => chat.ShowHeader = value, chat.HeaderText, value => chat.HeaderText = value,
            "YouTube チャット", "配信の状態を添える (読み込み中・配信していません など)",
            chat.HeaderStatus, value => chat.HeaderStatus = value);
        AddToggle("チャットを隠す (全員の画面で)", chat.Hidden, value => chat.Hidden = value, style);
        AddToggle("時間が経ったコメントを消す", chat.ExpireEnabled, value => chat.ExpireEnabled = value, style);
        AddNumber("消すまでの秒", chat.ExpireSeconds, 3d, 3600d,
            value => chat.ExpireSeconds = (int)Math.Round(value), style, 5d);
        AddTextAppearance(chat);
    }

    /// <summary>
    /// The label box and the extra toggle are declared before the main toggle so its callback can
    /// enable or disable them. Both also start enabled only when show is true, so they follow the
    /// main switch from the start.
    /// </summary>
    private void AddYouTubeHeader(StackPanel host, bool show, Action<bool> showChanged, string text, Action<string> textChanged,
        string defaultText, string extraLabel, bool extra, Action<bool> extraChanged) {
        TextBox? label = null;
        ToggleSwitch? extraToggle = null;
        AddToggle("上に見出しを出す", show, value => {
            showChanged(value);
            if (label != null) label.IsEnabled = value;
            if (extraToggle != null) extraToggle.IsEnabled = value;
        }, host);
        label = new() {
            Header = "見出しの文字 (空なら「" + defaultText + "」)",
            PlaceholderText = defaultText,
            Text = text,
            MaxLength = 40,
            IsEnabled = show,
        };
        // Sends the raw text to the caller, and the placeholder shows defaultText while the box is
        // empty.
        label.TextChanged += (_, _) => {
            textChanged(label.Text);
            ApplyDraftImmediately();
        };
        host.Children.Add(label);
        extraToggle = AddToggle(extraLabel, extra, extraChanged, host);
        extraToggle.IsEnabled = show;
    }
}
}
