/*
 * Builds the MV lyrics part of the world item settings window as four sections: look, effects,
 * lyrics content and live. Each control writes its value straight into the WorldMvLyricsItemState
 * it is given, and most then call ApplyDraftImmediately, so a change shows without a separate save
 * step. The auto/manual switches show or hide the manual pickers and rewrite their captions
 * through RefreshMvEffectMode and RefreshMvFontState. Those methods read window fields such as
 * mvFontCombo and mvEffectCombo, which the builders assign, and they do nothing for a field that
 * is still null. Two-column grids keep their current column count in the Grid's Tag and lay
 * themselves out again on SizeChanged.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.System;

namespace PribeZa;

// MV lyrics の表示・再生の設定画面。色・太さ・書体は歌詞ウィンドウとは別にこのワールド
// のローカル状態として持つ。
internal sealed partial class WorldItemSettingsWindow : Window, IPerWindowPin
{
    /// <summary>
    /// The sections are added in this order, top to bottom. The look section comes first and
    /// assigns the font fields, which later refreshes such as the FollowSong handler depend on.
    /// </summary>
    private void AddMvLyricsSettings(WorldMvLyricsItemState mvLyrics)
    {
        AddMvLookSection(mvLyrics);

        var effects = AddSection("演出", null);
        AddMvEffectChoice(mvLyrics, effects);
        AddSwitchRow("入りと出をダイナミックにする", mvLyrics.DynamicInOut,
            value => mvLyrics.DynamicInOut = value, effects,
            "枠の外から入って外へ抜けます");
        AddSwitchRow("拍に合わせて脈動・明滅させる", mvLyrics.BeatReact,
            value => mvLyrics.BeatReact = value, effects);

        var content = AddSection("歌詞", null);
        AddSwitchRow("次に歌う歌詞とカウントダウンを表示", mvLyrics.ShowNextLyrics,
            value => mvLyrics.ShowNextLyrics = value, content);
        AddSwitchRow("曲の演出パターンに従う", mvLyrics.FollowSong,
            value =>
            {
                // FollowSong decides whether the song file's font counts, so the font state is
                // refreshed first. mvSongFontShown is then cleared so that RefreshMvSongFont
                // fetches the current song's font again. AddSwitchRow calls ApplyDraftImmediately
                // after this lambda returns.
                mvLyrics.FollowSong = value;
                RefreshMvFontState();
                mvSongFontShown = null;
                RefreshMvSongFont();
            }, content,
            "歌詞ウィンドウの「演出」で曲に付けた指定（行ごとの演出・書体・おまかせの候補）を優先します。切るとこのワールドの設定だけで見せます（ライブ指定は切っても効きます）");
        content.Children.Add(new TextBlock
        {
            Text = "歌詞から外して描く文字",
            Margin = new Thickness(0, 4, 0, 0),
        });
        // lastSpans is true here: with three checks in two columns, the third sits alone in the
        // second row and spans both columns.
        AddResponsiveColumns(content, true,
            MvCheck("絵文字", mvLyrics.OmitEmoji, value => mvLyrics.OmitEmoji = value),
            MvCheck("矢印（→ ⇒ -> など）", mvLyrics.OmitArrows, value => mvLyrics.OmitArrows = value),
            MvCheck("カッコ内（() [] 【】 など。「」は残す）", mvLyrics.OmitBrackets,
                value => mvLyrics.OmitBrackets = value));

        // The panel returned by AddSection becomes the host for the cue palette row. The live
        // panel follows directly below it.
        AddMvCuePaletteButton(AddSection("ライブ", null));
        AddMvLiveInfo();
    }

    // 見た目の設定は歌詞ウィンドウの「演出」パネルと同じ内容をワールドごとに持つ。
    private void AddMvLookSection(WorldMvLyricsItemState item)
    {
        var look = AddSection("表示", null);
        AddMvFontFrame(item, look);
        AddResponsiveColumns(look,
            MvColorCell("文字の色", item.TextColor, c => item.TextColor = c),
            MvColorCell("アクセント色（塗り・発光・帯）", item.AccentColor, c => item.AccentColor = c),
            MvColorCell("背景色", item.BackgroundColor, c => item.BackgroundColor = c));
        var thicknessLabel = new TextBlock { Text = "太さ" };
        var thickness = new NumberBox
        {
            Value = item.OutlineThickness,
            Minimum = 0.5,
            Maximum = 16,
            SmallChange = 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
        };
        // A NumberBox reports NaN when its text is cleared. Skipping that case keeps the last
        // valid thickness in the state.
        thickness.ValueChanged += (_, args) =>
        {
            if (!double.IsNaN(args.NewValue))
            {
                item.OutlineThickness = (float)args.NewValue;
                ApplyDraftImmediately();
            }
        };
        var thicknessCell = new StackPanel
        {
            Spacing = 4,
            Children = { thicknessLabel, thickness },
        };
        // The outline color cell is dimmed and made unclickable through IsHitTestVisible, not
        // IsEnabled. The thickness box, by contrast, is disabled directly and its label is only
        // dimmed.
        var outlineColorCell = MvColorCell("縁取りの色", item.OutlineColor,
            c => item.OutlineColor = c);

        // 太さと縁取りの色は縁取りが有効なときだけ操作できる。
        void RefreshOutlineState(bool enabled)
        {
            double opacity = enabled ? 1 : 0.5;
            thicknessLabel.Opacity = opacity;
            thickness.IsEnabled = enabled;
            outlineColorCell.Opacity = opacity;
            outlineColorCell.IsHitTestVisible = enabled;
        }

        // The switch handler updates the state first and then the dependent cells. AddSwitchRow
        // applies the draft after that.
        AddSwitchRow("縁取り", item.OutlineEnabled, value =>
        {
            item.OutlineEnabled = value;
            RefreshOutlineState(value);
        }, look);
        AddResponsiveColumns(look, thicknessCell, outlineColorCell);
        // This sets the initial enabled look from the saved value. The switch handler only runs on
        // later toggles.
        RefreshOutlineState(item.OutlineEnabled);

        var backdropColorCell = MvColorCell("曲の間の背景色（透明度が上げきったときの濃さ）",
            item.SongBackdropColor, c => item.SongBackdropColor = c);

        // 背景の色は曲の間だけ背景を出すときだけ操作できる。
        void RefreshBackdropState(bool enabled)
        {
            backdropColorCell.Opacity = enabled ? 1 : 0.5;
            backdropColorCell.IsHitTestVisible = enabled;
        }

        AddSwitchRow("曲の間だけ背景を表示", item.SongBackdrop, value =>
            {
                item.SongBackdrop = value;
                RefreshBackdropState(value);
            }, look,
            "曲が始まるまでは出さず、始まったら約 5 秒で背景色の濃さまで上げ、終わったら約 5 秒で消します。曲中に歌詞を読みやすくします");
        // The backdrop color cell is added at full width under its switch, outside any two-column
        // grid.
        look.Children.Add(backdropColorCell);
        // This is the initial state for the backdrop cell, for the same reason as the outline cell
        // above.
        RefreshBackdropState(item.SongBackdrop);
        look.Children.Add(MvCheck("最前面（アバターよりも手前に表示）", item.FrontOfAvatars,
            value => item.FrontOfAvatars = value));
    }

    // 書体は歌詞ウィンドウと同じ 1 段に収める。曲ごとの指定（歌詞データ・この曲の
    // フォント）があるときはその書体を見せる。
    private void AddMvFontFrame(WorldMvLyricsItemState item, Panel host)
    {
        var section = AddMvSubSection("書体", host);
        // The switch is on for manual, so it starts at !AutoFont and the callback stores the
        // inverse back.
        AddMvModeSwitch(section, "書体の選び方", !item.AutoFont, manual =>
        {
            item.AutoFont = !manual;
            RefreshMvFontSelection(item);
            // どちらに変わってもいまの曲の書体を取り直す。
            mvSongFontShown = null;
            RefreshMvSongFont();
        });
        // The caption starts empty. RefreshMvFontState fills it at the end of this method and
        // again on each mode change.
        mvFontModeCaption = MvCaption("");
        section.Children.Add(mvFontModeCaption);

        // Column 0 is a star column shared by the font combo and the current-font panel, and only
        // one of the two is visible at a time. Columns 1 and 2 size to the weight and style
        // toggles.
        var panel = new Grid { ColumnSpacing = 8 };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mvFontCombo = AddFontFamilyPicker(panel, item.FontFamily, value => item.FontFamily = value, false);
        var (weightToggle, styleToggle) = CreateFontStyleToggles(
            item.FontWeight, item.FontStyle,
            value => item.FontWeight = value,
            value => item.FontStyle = value);
        Grid.SetColumn(weightToggle, 1);
        Grid.SetColumn(styleToggle, 2);
        panel.Children.Add(weightToggle);
        panel.Children.Add(styleToggle);

        // 自動のときに見せる、いま曲に付けている書体。
        var currentPanel = new Grid
        {
            ColumnSpacing = 12,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 32,
        };
        currentPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        currentPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        currentPanel.Children.Add(new TextBlock
        {
            Text = "いまの書体",
            VerticalAlignment = VerticalAlignment.Center,
        });
        mvFontCurrentText = UiStyles.Text("", TextRole.Body);
        mvFontCurrentText.Foreground = ThemeBrushes.TextSecondary;
        mvFontCurrentText.VerticalAlignment = VerticalAlignment.Center;
        mvFontCurrentText.TextWrapping = TextWrapping.NoWrap;
        mvFontCurrentText.TextTrimming = TextTrimming.CharacterEllipsis;
        Grid.SetColumn(mvFontCurrentText, 1);
        currentPanel.Children.Add(mvFontCurrentText);
        mvFontCurrentPanel = currentPanel;
        panel.Children.Add(currentPanel);
        // The current-font panel's width is capped so that a long font name trims with an ellipsis
        // instead of pushing into the toggles. For example, a 400-wide grid with two 40-wide
        // toggles gives 400 - 40 - 40 - 24 = 296, and the cap never goes below 0.
        panel.SizeChanged += (sender, _) =>
        {
            if (sender is not Grid grid) return;
            mvFontCurrentPanel!.MaxWidth = Math.Max(0, grid.ActualWidth - weightToggle.ActualWidth - styleToggle.ActualWidth - 24);
        };
        section.Children.Add(panel);
        mvFontComboNote = MvCaption("");
        section.Children.Add(mvFontComboNote);
        AddMvFontSelection(item, section);
        AddMvRecommendedFonts(item, section);
        AddMvSongFont(section);

        // This runs once all font controls exist, so the first refresh can set visibility, texts
        // and the note together.
        RefreshMvFontState();
    }

    private void AddMvEffectChoice(WorldMvLyricsItemState item, Panel host)
    {
        var section = AddMvSubSection("出す演出", host);
        // Switching to auto resets Effect to Random and moves the combo to its first entry. The
        // combo is null-checked because it is assigned only after this switch is built.
        AddMvModeSwitch(section, "演出の選び方", !item.AutoStyle, manual =>
        {
            item.AutoStyle = !manual;
            if (!manual)
            {
                item.Effect = WorldMvLyricsEffect.Random;
                if (mvEffectCombo is not null)
                    mvEffectCombo.SelectedIndex = 0;
            }
            RefreshMvEffectMode(item);
            RefreshMvEffectSelection(item);
        });
        mvEffectModeCaption = MvCaption("");
        section.Children.Add(mvEffectModeCaption);
        mvEffectCombo = AddMvEffect(item, section);
        AddMvFamilyChoice(item, section);
        AddMvEffectSelection(item, section);
        AddSwitchRow("行のつなぎ", item.LineTransitions,
            value => item.LineTransitions = value, section,
            "行が変わるとき、前の行を演出の系統ごとの出方で出します（切ると、前の行はその場で消えます）");
        AddSwitchRow("カメラと保持の動き", item.CameraMotion,
            value => item.CameraMotion = value, section,
            "行の頭で寄って入り、出ている間もゆっくり動きます。動き方は演出の系統で、強さは曲調で決まります（切ると、枠の中で止まったまま出ます）");
        // This is the initial visibility and caption for the saved mode.
        RefreshMvEffectMode(item);
    }

    /// <summary>
    /// Manual mode shows the effect combo and hides the family panel, and auto mode does the
    /// reverse. Null checks let this run before either control exists.
    /// </summary>
    private void RefreshMvEffectMode(WorldMvLyricsItemState item)
    {
        bool manual = !item.AutoStyle;
        if (mvEffectCombo is not null)
            mvEffectCombo.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        if (mvFamilyPanel is not null)
            mvFamilyPanel.Visibility = manual ? Visibility.Collapsed : Visibility.Visible;
        if (mvEffectModeCaption is not null)
        {
            mvEffectModeCaption.Text = manual
                ? "選んだ演出を使います（ランダムなら「使う演出」から行ごとに選びます）\nライブ指定と曲の演出パターンが優先です"
                : "曲調（テンポ・音圧・明るさ）に合う系統を曲ごとに決め、その系統の演出を「使う演出」から行ごとに選びます\nライブ指定と曲の演出パターンが優先です";
        }
    }

    /// <summary>
    /// The shown font follows a fixed priority. A lyrics-data font comes first, and it counts only
    /// while FollowSong is on. The per-song fixed font comes second, and item.FontFamily last. The
    /// combo is disabled whenever either song font is set, even in manual mode.
    /// </summary>
    private void RefreshMvFontState()
    {
        // 書体の見本と選択肢。指示（歌詞データの書体・この曲のフォント）の優先は
        // いつも同じ順に持つ。
        if (mvFontCombo is null || draft is not WorldMvLyricsItemState item) return;
        bool manual = !item.AutoFont;
        string? songFont = item.FollowSong ? CurrentSongFileFont() : null;
        string? fixedFont = item.SongFontFor(CurrentMvSongKey());
        mvFontCombo.Visibility = manual ? Visibility.Visible : Visibility.Collapsed;
        if (mvFontCurrentPanel is not null)
            mvFontCurrentPanel.Visibility = manual ? Visibility.Collapsed : Visibility.Visible;
        mvFontCombo.IsEnabled = songFont is null && fixedFont is null;

        if (mvFontCurrentText is not null)
        {
            string currentText = songFont is not null
                ? FontLabel(songFont) + "（歌詞データ）"
                : fixedFont is not null
                    ? FontLabel(fixedFont) + "（この曲のフォント）"
                    : FontLabel(item.FontFamily) + "（曲に合わせて選択）";
            // Texts are assigned only when they differ, so repeated refreshes leave unchanged text
            // alone.
            if (mvFontCurrentText.Text != currentText) mvFontCurrentText.Text = currentText;
        }

        if (mvFontModeCaption is not null)
        {
            string modeText = manual
                ? "選んだ書体を使います\nライブ指定と、曲ごとに決めた書体（歌詞データ・この曲のフォント）が優先です"
                : "演出の系統に合う書体を「使う書体」から曲ごとに選びます（配信モード中は変えません）\nライブ指定と、曲ごとに決めた書体（歌詞データ・この曲のフォント）が優先です";
            if (mvFontModeCaption.Text != modeText) mvFontModeCaption.Text = modeText;
        }

        // The note appears only in manual mode with a song override, explaining why the combo is
        // disabled. Otherwise it is empty and collapsed.
        if (mvFontComboNote is null) return;
        string note = manual
            ? songFont is not null
                ? "いまの曲は歌詞データで書体が決まっています（下の「この曲のフォント」か、歌詞ウィンドウの「演出」で外せます）"
                : fixedFont is not null
                    ? "いまの曲は「この曲のフォント」で書体を固定しています（下で解除できます）"
                    : ""
            : "";
        if (mvFontComboNote.Text != note) mvFontComboNote.Text = note;
        mvFontComboNote.Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // 自動 / 手動の切り替えスイッチ（オフ = 自動、オン = 手動）。両脇のラベルを押しても
    // 切り替わる。
    private void AddMvModeSwitch(Panel host, string name, bool manual, Action<bool> manualChanged)
    {
        var autoLabel = new TextBlock
        {
            Text = "自動選択",
            VerticalAlignment = VerticalAlignment.Center,
        };
        var manualLabel = new TextBlock
        {
            Text = "手動選択",
            VerticalAlignment = VerticalAlignment.Center,
        };
        var toggle = new ToggleSwitch
        {
            IsOn = manual,
            OnContent = "",
            OffContent = "",
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, -12, 0),
        };

        // The inactive label is dimmed to 0.55. Because the toggle has empty content, its
        // automation name carries the mode, e.g. the name plus "：手動選択" while on.
        void RefreshState()
        {
            autoLabel.Opacity = toggle.IsOn ? 0.55 : 1;
            manualLabel.Opacity = toggle.IsOn ? 1 : 0.55;
            AutomationProperties.SetName(toggle,
                name + "：" + (toggle.IsOn ? manualLabel.Text : autoLabel.Text));
        }

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { autoLabel, toggle, manualLabel },
        };
        // Tapping a label sets IsOn directly, so the same Toggled handler runs as for the switch
        // itself.
        autoLabel.Tapped += (_, _) => toggle.IsOn = false;
        manualLabel.Tapped += (_, _) => toggle.IsOn = true;
        toggle.Toggled += (_, _) =>
        {
            RefreshState();
            manualChanged(toggle.IsOn);
        };
        // This sets the label opacities and the automation name before the row is shown.
        RefreshState();
        host.Children.Add(row);
    }

    /// <summary>
    /// The section is wrapped in a Border with the shared SettingsCardStyle resource. The inner
    /// StackPanel is returned so callers add their rows below the title inside the card.
    /// </summary>
    private static StackPanel AddMvSubSection(string header, Panel host)
    {
        var section = new StackPanel { Spacing = 8 };
        var title = UiStyles.Text(header, TextRole.Body);
        title.FontWeight = FontWeights.SemiBold;
        section.Children.Add(title);
        host.Children.Add(new Border
        {
            Style = (Style)Application.Current.Resources["SettingsCardStyle"],
            Padding = new Thickness(12),
            Child = section,
        });
        return section;
    }

    private StackPanel MvColorCell(string label, WorldColor current, Action<WorldColor> changed)
    {
        var cell = new StackPanel { Spacing = 4 };
        AddColor(label, current, changed, true, cell);
        return cell;
    }

    private CheckBox MvCheck(string label, bool current, Action<bool> changed)
    {
        var check = new CheckBox
        {
            Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap },
            IsChecked = current,
        };
        AutomationProperties.SetName(check, label);
        // Click is handled rather than Checked, so only user clicks write the state. A null
        // IsChecked is stored as false.
        check.Click += (_, _) =>
        {
            changed(check.IsChecked ?? false);
            ApplyDraftImmediately();
        };
        return check;
    }

    /// <summary>
    /// This is a label, an optional caption and a right-aligned switch. The caller's callback runs
    /// before ApplyDraftImmediately, so the draft already holds the new value when it is applied.
    /// </summary>
    private ToggleSwitch AddSwitchRow(string label, bool current, Action<bool> changed, Panel host,
        string? caption = null)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
        if (caption is not null)
        {
            var captionText = UiStyles.Text(caption, TextRole.Caption);
            captionText.TextWrapping = TextWrapping.Wrap;
            texts.Children.Add(captionText);
        }
        row.Children.Add(texts);
        var toggle = new ToggleSwitch
        {
            IsOn = current,
            OnContent = "",
            OffContent = "",
            MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, -12, 0),
        };
        // The switch has empty On/Off content, so the label is given to it as its automation name.
        AutomationProperties.SetName(toggle, label);
        toggle.Toggled += (_, _) =>
        {
            changed(toggle.IsOn);
            ApplyDraftImmediately();
        };
        Grid.SetColumn(toggle, 1);
        row.Children.Add(toggle);
        host.Children.Add(row);
        return toggle;
    }

    private static Grid AddResponsiveColumns(Panel host, params FrameworkElement[] cells) =>
        AddResponsiveColumns(host, false, cells);

    // 幅が足りるときは 2 列、狭いときは 1 列に並べる。
    private static Grid AddResponsiveColumns(Panel host, bool lastSpans, params FrameworkElement[] cells)
    {
        var grid = new Grid
        {
            ColumnSpacing = 12,
            RowSpacing = 8,
            Tag = new ResponsiveColumns(0, lastSpans),
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var cell in cells)
            grid.Children.Add(cell);
        LayoutResponsiveColumns(grid, 2);
        grid.SizeChanged += (sender, e) =>
        {
            if (sender is Grid g)
                LayoutResponsiveColumns(g, e.NewSize.Width >= ResponsiveTwoColumnMinWidth ? 2 : 1);
        };
        host.Children.Add(grid);
        return grid;
    }

    private static void LayoutResponsiveColumns(Grid grid, int columns)
    {
        // The grid is left untouched when the column count has not changed, or when its Tag is not
        // a ResponsiveColumns record.
        if (grid.Tag is not ResponsiveColumns layout || layout.Columns == columns)
            return;
        // The record is replaced with a copy holding the new count. LastSpans carries over from
        // the previous record.
        grid.Tag = layout with { Columns = columns };
        int count = grid.Children.Count;
        // This is the ceiling of count / columns: 3 cells in 2 columns need 2 rows, and in 1
        // column they need 3.
        int rows = (count + columns - 1) / columns;
        grid.RowDefinitions.Clear();
        for (int row = 0; row < rows; row++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // In one-column mode, column 1 is shrunk to zero width and the spacing removed, so column
        // 0 takes the full width.
        grid.ColumnDefinitions[1].Width = columns == 2
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        grid.ColumnSpacing = columns == 2 ? 12 : 0;
        for (int i = 0; i < count; i++)
        {
            var cell = (FrameworkElement)grid.Children[i];
            Grid.SetRow(cell, i / columns);
            Grid.SetColumn(cell, i % columns);
            // With 3 cells in 2 columns, cell 2 lands at row 1, column 0 and is alone there. With
            // LastSpans it spans both columns.
            bool aloneInLastRow = columns == 2 && i == count - 1 && i % 2 == 0;
            Grid.SetColumnSpan(cell, layout.LastSpans && aloneInLastRow ? 2 : 1);
        }
    }

    private void AddMvLiveInfo() => AddLivePanel(true);

    // ───── パレットのカード ─────

    internal Action? OpenCuePalette
    { get => openCuePalette; set { openCuePalette = value; RefreshMvCueButton(); } }

    private void AddMvCuePaletteButton(Panel host)
    {
        mvCueButton = MvRowButton("開く");
        AutomationProperties.SetName(mvCueButton, "次の行の演出パネルを開く");
        // The error text is cleared on each click. An exception from the opener is shown there
        // with its message instead of propagating, and a null opener does nothing.
        mvCueButton.Click += (_, _) =>
        {
            error.Text = "";
            try { openCuePalette?.Invoke(); }
            catch (Exception ex) { error.Text = "次の行の演出パネルを開けませんでした: " + ex.Message; }
        };
        // MvActionRow hands back its hint TextBlock, which is filled with the keyboard hint.
        host.Children.Add(MvActionRow("次の行の演出パネル", out var hint, mvCueButton));
        hint.Text = "F9 でも開けます";
        // The note caption starts empty and is stored in mvCueNote. RefreshMvCueButton then sets
        // the initial button state.
        host.Children.Add(mvCueNote = MvCaption(""));
        RefreshMvCueButton();
    }
}
