/*
 * Part of the lyrics window: it builds flyouts that change the lyrics background transparency,
 * text colour and outline, writing each change into the shared `appSetting.uiSetting` object and
 * reapplying the look. It also keeps a temporary display-delay offset in step with an input panel
 * and a reminder banner. It catches window closes and edit cancels while the editor text differs
 * from the original and asks whether to save or discard. Finally it wires karaoke (per-character
 * timing) state into an info/warning line and an editing ribbon, and recounts timing suggestions
 * after a short debounce.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using WinRT.Interop;

namespace PribeZa;

/// <summary>
/// 歌詞ウィンドウ。
/// </summary>
public sealed partial class LSSS_Lyrics : Window
{
    // ──────────── 歌詞の色 ────────────

    private void ShowTransparencyFlyout()
    {
        // The lambdas below capture this settings object and write into it directly, so every
        // change is live before any save happens.
        AppSetting.UiSetting ui = appSetting.uiSetting;

        TextBlock valueText = new()
        {
            MinWidth = 48,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A stored value outside 0–100 is only clamped for display, for example 130 shows as 100;
        // the setting itself is rewritten only once the slider moves.
        Slider slider = new()
        {
            Minimum = 0,
            Maximum = 100,
            StepFrequency = 5,
            SmallChange = 5,
            LargeChange = 10,
            Width = 220,
            Value = Math.Clamp(ui.lyricsBackgroundTransparency, 0, 100)
        };
        AutomationProperties.SetName(slider, "背景透明度");
        valueText.Text = $"{slider.Value:0}%";
        // The handler is attached after the initial value is set, so opening the flyout does not
        // write the setting or reapply the look.
        slider.ValueChanged += (_, e) =>
        {
            // Rounds the slider value to a whole percent, for example 37.6 becomes 38; with a step
            // of 5, values normally snap to multiples of 5 anyway.
            ui.lyricsBackgroundTransparency = (int)Math.Round(e.NewValue);
            valueText.Text = $"{ui.lyricsBackgroundTransparency}%";
            ApplyLyricsAppearance();
        };

        StackPanel panel = new() { Spacing = 6, Width = 300 };
        panel.Children.Add(new TextBlock { Text = "背景透明度", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        StackPanel sliderLine = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        sliderLine.Children.Add(slider);
        sliderLine.Children.Add(valueText);
        panel.Children.Add(sliderLine);
        panel.Children.Add(new TextBlock
        {
            Text = "0% で今までどおり、100% で歌詞の後ろの画面が透けて見えます",
            TextWrapping = TextWrapping.Wrap,
            Style = ThemeBrushes.Style("CaptionTextStyle")
        });

        Flyout flyout = new() { Content = panel };
        // 閉じたときに一度だけ保存する (つまみを動かしている間は何回も保存しない)
        flyout.Closed += (_, _) => appSetting.Save();
        flyout.ShowAt(LinkMenuButton);
    }

    private void ShowTextColorFlyout()
    {
        AppSetting.UiSetting ui = appSetting.uiSetting;

        Flyout flyout = new();

        // Shared by both pickers and both reset buttons: the reset handlers set the picker colour
        // from code, and this flag stops that programmatic change from being saved back as a
        // chosen colour.
        bool armed = true;
        // Starts from the saved text colour when it parses, otherwise from the theme's primary
        // text brush colour.
        ColorPicker textPicker = ColorPickerFor(
            TryParseColor(ui.lyricsTextColor, out Color textCurrent)
                ? textCurrent
                : ThemeBrushes.Follow("TextFillColorPrimaryBrush").Color,
            () => armed,
            c =>
            {
                ui.lyricsTextColor = FormatColor(c);
                ApplyLyricsAppearance();
                appSetting.Save();
            });
        Button resetText = new() { Content = "既定の色に戻す" };
        resetText.Click += (_, _) =>
        {
            // An empty string means "use the default"; TryParseColor returns false for it, so the
            // next flyout starts from the theme colour again.
            ui.lyricsTextColor = "";
            armed = false;
            textPicker.Color = ThemeBrushes.Follow("TextFillColorPrimaryBrush").Color;
            // The flag is re-armed straight away so that later user changes to the picker are
            // saved again.
            armed = true;
            ApplyLyricsAppearance();
            appSetting.Save();
        };

        CheckBox outline = new()
        {
            Content = "縁取り",
            IsChecked = ui.lyricsTextOutline
        };
        TextBlock thicknessText = new()
        {
            MinWidth = 48,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Slider thickness = new()
        {
            Minimum = 0.5,
            Maximum = 4,
            StepFrequency = 0.5,
            SmallChange = 0.5,
            LargeChange = 1,
            Width = 164,
            Value = Math.Clamp(ui.lyricsTextOutlineThickness, 0.5, 4)
        };
        AutomationProperties.SetName(thickness, "縁取りの太さ");
        thicknessText.Text = $"{thickness.Value:0.#} px";
        thickness.ValueChanged += (_, e) =>
        {
            // Unlike the transparency flyout, which saves on close, every thickness step is saved
            // immediately.
            ui.lyricsTextOutlineThickness = e.NewValue;
            thicknessText.Text = $"{ui.lyricsTextOutlineThickness:0.#} px";
            ApplyLyricsAppearance();
            appSetting.Save();
        };
        ColorPicker outlinePicker = ColorPickerFor(
            OutlineColor(ui),
            () => armed,
            c =>
            {
                ui.lyricsTextOutlineColor = FormatColor(c);
                ApplyLyricsAppearance();
                appSetting.Save();
            });
        AutomationProperties.SetName(outlinePicker, "縁取りの色");
        Button resetOutline = new() { Content = "縁の色を既定に戻す" };
        resetOutline.Click += (_, _) =>
        {
            ui.lyricsTextOutlineColor = "";
            armed = false;
            // The picker is set to semi-transparent black (alpha 128) while the stored value stays
            // empty.
            outlinePicker.Color = Color.FromArgb(128, 0, 0, 0);
            armed = true;
            ApplyLyricsAppearance();
            appSetting.Save();
        };
        StackPanel outlinePanel = new() { Spacing = 8 };
        StackPanel thicknessLine = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        thicknessLine.Children.Add(new TextBlock
        {
            Text = "太さ",
            VerticalAlignment = VerticalAlignment.Center
        });
        thicknessLine.Children.Add(thickness);
        thicknessLine.Children.Add(thicknessText);
        outlinePanel.Children.Add(thicknessLine);
        outlinePanel.Children.Add(new TextBlock { Text = "縁の色" });
        outlinePanel.Children.Add(outlinePicker);
        outlinePanel.Children.Add(resetOutline);
        // The initial visibility follows the saved setting; the Checked and Unchecked handlers
        // below keep it in step with the checkbox afterwards.
        outlinePanel.Visibility = ui.lyricsTextOutline ? Visibility.Visible : Visibility.Collapsed;
        outline.Checked += (_, _) =>
        {
            ui.lyricsTextOutline = true;
            ApplyLyricsAppearance();
            appSetting.Save();
            outlinePanel.Visibility = Visibility.Visible;
        };
        outline.Unchecked += (_, _) =>
        {
            ui.lyricsTextOutline = false;
            ApplyLyricsAppearance();
            appSetting.Save();
            outlinePanel.Visibility = Visibility.Collapsed;
        };

        StackPanel textSettings = new() { Spacing = 8, Width = ColorPickerWidth };
        textSettings.Children.Add(new TextBlock { Text = "文字色", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        textSettings.Children.Add(textPicker);
        textSettings.Children.Add(new TextBlock
        {
            Text = "いま歌っている行と選んでいる行は、塗りの上で読めるよう色と縁取りを変えません",
            TextWrapping = TextWrapping.Wrap,
            Style = ThemeBrushes.Style("CaptionTextStyle")
        });
        textSettings.Children.Add(resetText);

        StackPanel outlineChrome = new() { Spacing = 8, Width = ColorPickerWidth };
        outline.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        outlineChrome.Children.Add(outline);
        outlineChrome.Children.Add(outlinePanel);

        StackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = 24 };
        content.Children.Add(textSettings);
        content.Children.Add(outlineChrome);

        flyout.Content = content;
        flyout.ShouldConstrainToRootBounds = false; // 自分でワーク エリアの高さに収めています (下を参照)
        // MaxWidth is fixed at 616 DIP, and MaxHeight is read once, when the flyout is built, from
        // the monitor the window is on at that moment.
        flyout.FlyoutPresenterStyle = new Style(typeof(FlyoutPresenter))
        {
            Setters =
            {
                new Setter(FrameworkElement.MaxHeightProperty, ScreenWorkAreaHeight()),
                new Setter(FrameworkElement.MaxWidthProperty, 616.0)
            }
        };
        // Light reveal is switched on for exactly the time the flyout is open, paired through
        // Opened and Closed.
        flyout.Opened += (_, _) => lyrics.SetLightRevealActive(true);
        flyout.Closed += (_, _) => lyrics.SetLightRevealActive(false);
        flyout.ShowAt(LinkMenuButton);
    }

    /// <summary>
    /// Flyout の <c>MaxHeight</c> に渡す値。この画面が載っているモニターの作業領域
    /// (タスクバーを除いた画面) の高さを DIP に直したもの。
    /// <c>2000</c> はモニター値の取得に失敗したときの最後の安全網です。
    /// </summary>
    private double ScreenWorkAreaHeight()
    {
        try
        {
            // Nearest falls back to the closest monitor when the window is not clearly on one.
            DisplayArea area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest);
            // The work area is in physical pixels, so it is divided by the rasterization scale,
            // which is treated as 1 when the root or its scale is unavailable.
            double scale = Content?.XamlRoot?.RasterizationScale is double s && s > 0 ? s : 1;
            // Example: a 1400 px work area at scale 1.75 gives 800 DIP, minus a 24 DIP margin,
            // which is 776; the result never goes below 240.
            return Math.Max(240, area.WorkArea.Height / scale - 24);
        }
        catch (Exception e)
        {
            AppLog.Warn("Lyrics", "画面の大きさを取れませんでした", e);
            return 2000;
        }
    }

    private static ColorPicker ColorPickerFor(
        Color initial, Func<bool> armed, Action<Color> changed)
    {
        // Alpha editing and hex input are enabled so the full #AARRGGBB value that FormatColor
        // stores can be set.
        ColorPicker picker = new()
        {
            Width = ColorPickerWidth,
            IsAlphaEnabled = true,
            IsAlphaSliderVisible = true,
            IsAlphaTextInputVisible = true,
            IsHexInputVisible = true,
            IsColorChannelTextInputVisible = false,
            IsMoreButtonVisible = false,
            ColorSpectrumShape = ColorSpectrumShape.Box,
            Color = initial
        };
        picker.ColorChanged += (_, e) =>
        {
            // Events are ignored while disarmed, and also whenever the new colour equals the
            // colour the picker was created with.
            if (!armed() || e.NewColor == initial) { return; }
            changed(e.NewColor);
        };
        return picker;
    }

    /// <summary>
    /// Produces uppercase #AARRGGBB; for example, ARGB(128, 0, 0, 0) becomes "#80000000".
    /// </summary>
    private static string FormatColor(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

    /// 保存された文字列から色を取り出す。壊れた値なら false (既定のままにする)
    private static bool TryParseColor(string text, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(text)) { return false; }
        // TrimStart removes every leading '#', not just one.
        string t = text.Trim().TrimStart('#');
        // Six hex digits are treated as opaque RGB, for example "#1A2B3C" becomes "FF1A2B3C".
        if (t.Length == 6) { t = "FF" + t; }
        if (t.Length != 8 || !uint.TryParse(t, NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out uint v)) { return false; }
        // The four bytes are taken from the top down: 0x80000000 gives A=128, R=0, G=0, B=0.
        color = Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }

    /// <summary>歌詞の行メニューに「表示の遅れ補正」を足します</summary>
    private void AddDisplayDelayMenuItem(MenuFlyout flyout)
    {
        // A separator is added only when the menu already has items, so it never sits alone at the
        // top.
        if (flyout.Items.Count > 0)
        {
            flyout.Items.Add(new MenuFlyoutSeparator());
        }

        // The current delay goes into the label only when it is non-zero.
        double now = lyrics.DisplayDelaySeconds;
        MenuFlyoutItem item = new()
        {
            Text = now == 0
                ? "表示の遅れ補正 (一時的)…"
                : $"表示の遅れ補正 (一時的)… [{LyricsTimeline.Format(now)} 秒]"
        };
        ToolTipService.SetToolTip(item, "画面共有などの遅れに合わせて、この PC の歌詞の表示だけを早め / 遅めにします。保存しません");
        item.Click += (_, _) => OpenDisplayDelayPanel();
        flyout.Items.Add(item);
    }

    /// <summary>補正の入力欄を出します</summary>
    private void OpenDisplayDelayPanel()
    {
        // Opening the panel also hides the banner, because UpdateDisplayDelayUi shows the banner
        // only while the panel is closed.
        _displayDelayPanelOpen = true;
        UpdateDisplayDelayUi();
    }

    /// <summary>
    /// Runs when the lyrics side reports a delay change, so the panel and banner follow changes
    /// that were not made here.
    /// </summary>
    private void OnDisplayDelayChanged()
    {
        UpdateDisplayDelayUi();
    }

    /// <summary>
    /// 補正の入力欄と、小さな常時通知を今の値に合わせる。
    /// 通知は「いつまでも補正がかかったまま」を防ぐためのもので、補正しているあいだ
    /// 入力欄を閉じていれば出します。
    /// </summary>
    private void UpdateDisplayDelayUi()
    {
        double seconds = lyrics.DisplayDelaySeconds;
        string text = LyricsTimeline.Format(seconds) + " 秒";
        DisplayDelayValueText.Text = text;

        // 開いているのが見えるときは通知を出しません (同じ値を 2 か所に出さない)
        DisplayDelayPanel.Visibility = _displayDelayPanelOpen ? Visibility.Visible : Visibility.Collapsed;
        // Example: -0.5 s with the panel closed shows the banner with the "earlier" text; 0 s
        // hides the banner whether or not the panel is open.
        bool showBanner = seconds != 0 && !_displayDelayPanelOpen;
        DisplayDelayBanner.Visibility = showBanner ? Visibility.Visible : Visibility.Collapsed;
        if (showBanner)
        {
            DisplayDelayBannerText.Text = seconds < 0
                ? $"表示の遅れ補正 {text} (歌詞を早めに出しています。一時的・この PC だけ)"
                : $"表示の遅れ補正 {text} (歌詞を遅めに出しています。一時的・この PC だけ)";
        }
    }

    /// <summary>補正を動かす。XAML 側の補正欄のボタンから</summary>
    private void DisplayDelayStepButton_Click(object sender, RoutedEventArgs e)
    {
        // Each step button carries its delta as a string Tag; a missing tag, a non-string tag or
        // an unparsable tag is ignored.
        if (sender is not FrameworkElement { Tag: string tag }) { return; }
        // The Tag is parsed with the invariant culture, so a tag like "-0.1" means minus a tenth
        // of a second whatever the OS locale is.
        if (!double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out double delta)) { return; }
        lyrics.SetDisplayDelaySeconds(lyrics.DisplayDelaySeconds + delta);
        UpdateDisplayDelayUi();
    }

    /// <summary>補正を 0 にする</summary>
    private void DisplayDelayResetButton_Click(object sender, RoutedEventArgs e)
    {
        lyrics.SetDisplayDelaySeconds(0);
        UpdateDisplayDelayUi();
    }

    /// <summary>通知の「変更」: 補正欄を開く</summary>
    private void DisplayDelayChangeButton_Click(object sender, RoutedEventArgs e)
    {
        OpenDisplayDelayPanel();
    }

    /// <summary>補正欄を閉じる。補正している最中は通知で知らせます</summary>
    private void DisplayDelayCloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing the panel brings the banner back if the delay is still non-zero.
        _displayDelayPanelOpen = false;
        UpdateDisplayDelayUi();
    }

    // ──────────── 書き換え中に閉じかけたときの確認 ────────────
    // ×・歌詞ボタンの閉じる・編集のキャンセルのどれでも、保存するか捨てるかを 1 回だけ聞く

    /// <summary>
    /// いま本文に書かれているものが、元の本文と違うか
    /// </summary>
    private bool IsEditDirty =>
        _editing && NormalizeNewlines(LyricsEditor.Text ?? "") != _editOriginalText;

    /// <summary>
    /// 画面に出た元の本文を覚える。改行は LF に寄せて比べる
    /// </summary>
    private void RememberEditOriginal(string text)
    {
        _editOriginalText = NormalizeNewlines(text);
    }

    /// <summary>
    /// "\r\n" must be replaced first; otherwise "a\r\nb" would become "a\n\nb" and add a blank
    /// line.
    /// </summary>
    private static string NormalizeNewlines(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>ウィンドウの閉じ操作を捕まえます (歌詞ボタンの閉じる・OS の閉じる・コードからの Close)</summary>
    private void AttachEditCloseGuard()
    {
        try
        {
            // Goes from HWND to WindowId to AppWindow to reach Closing; if that fails, only a
            // warning is logged and the window closes without asking.
            AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)))
                .Closing += OnAppWindowClosing;
        }
        catch (Exception e)
        {
            AppLog.Warn("Lyrics", "close guard unavailable", e);
        }
    }

    private async void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // _closeConfirmed lets the Close() call made below pass through this handler after the
        // user has answered.
        if (_closeConfirmed || !IsEditDirty) { return; }
        // Cancel must be set before the first await: the async void handler returns to the caller
        // at that point, and the close decision is made then.
        args.Cancel = true;
        try
        {
            ContentDialogResult result = await AskSaveOrDiscardAsync();
            // None covers both "back to editing" and a dialog that was not shown, so the window
            // stays open in either case.
            if (result == ContentDialogResult.None) { return; }
            if (result == ContentDialogResult.Primary)
            {
                // Primary saves the raw editor text; Secondary skips saving, which discards the
                // edit.
                lyrics.SaveForSong(LyricsEditor.Text ?? "");
            }

            _closeConfirmed = true;
            // This raises Closing again; the flag set above lets it through instead of asking a
            // second time.
            Close();
        }
        catch (Exception e)
        {
            AppLog.Warn("Lyrics", "close confirmation failed", e);
        }
    }

    /// <summary>
    /// 編集のキャンセル。書き換えていなければ今までどおり閉じ、書いてあれば
    /// 保存するか捨てるかを聞く
    /// </summary>
    private async Task CancelEditWithConfirmAsync()
    {
        // An unchanged edit ends with no dialog, as it did before.
        if (!IsEditDirty)
        {
            ExitEditMode(applyText: false);
            return;
        }

        try
        {
            ContentDialogResult result = await AskSaveOrDiscardAsync();
            if (result == ContentDialogResult.None) { return; } // 書きかけの作業に戻る
            if (result == ContentDialogResult.Primary)
            {
                // 保存してから閉じる
                lyrics.SaveForSong(LyricsEditor.Text ?? "");
                // applyText is true only after saving, so the saved text is what gets shown.
                ExitEditMode(applyText: true);
                return;
            }

            ExitEditMode(applyText: false); // 保存しない = 書き換えた内容を捨てる
        }
        catch (Exception e)
        {
            AppLog.Warn("Lyrics", "cancel confirmation failed", e);
        }
    }

    /// <summary>保存する / 保存しない / 編集に戻る。出しているさなかの 2 回目は出しません</summary>
    private async Task<ContentDialogResult> AskSaveOrDiscardAsync()
    {
        // A second request while the dialog is showing, or a window that has no XamlRoot, returns
        // None, which callers treat as "stay in editing".
        if (_confirmingDiscard || Content?.XamlRoot == null) { return ContentDialogResult.None; }
        _confirmingDiscard = true;
        try
        {
            ContentDialog dialog = new()
            {
                XamlRoot = Content.XamlRoot,
                Title = "歌詞の変更を保存しますか？",
                Content = "保存しないと、いま書き換えた内容は消えます。",
                PrimaryButtonText = "保存する",
                SecondaryButtonText = "保存しない",
                CloseButtonText = "編集に戻る",
                DefaultButton = ContentDialogButton.Primary
            };
            return await DialogHost.ShowAsync(dialog);
        }
        finally
        {
            // Cleared in finally so that a failed dialog does not block every later request.
            _confirmingDiscard = false;
        }
    }

    // ──────────── 文字の時刻 (カラオケ) ────────────

    private void AttachKaraokeUi()
    {
        // The handlers added here are removed in DetachKaraokeUi; the two must be called in pairs,
        // or the handlers would run more than once.
        KaraokeSuggestList.ItemsSource = karaokeSuggestions;
        lyrics.KaraokeUpdated += OnKaraokeUpdated;
        LyricsEditor.TextChanged += OnKaraokeEditorTextChanged;
        lyrics.RefreshKaraokeIfChanged();
    }

    private void DetachKaraokeUi()
    {
        lyrics.KaraokeUpdated -= OnKaraokeUpdated;
        LyricsEditor.TextChanged -= OnKaraokeEditorTextChanged;
        // Stops a pending recount so that it cannot fire after the handlers are detached.
        karaokeRecountTimer?.Stop();
    }

    private void OnKaraokeUpdated()
    {
        UpdateLinkUi();
        UpdateKaraokeRibbon();
    }

    /// <summary>文字の時刻の状態の行と、読めないときの警告を出す</summary>
    private void UpdateKaraokeInfo()
    {
        KaraokeFile file = lyrics.CurrentKaraokeFile;
        KaraokeBinding binding = lyrics.CurrentKaraoke;
        string info = null;
        string warning = null;

        // A null or Missing file leaves both lines empty, Loaded shows info only when a binding
        // exists, and any other state shows a warning with the file's problem text.
        if (file != null && file.State != KaraokeFileState.Missing)
        {
            if (file.State == KaraokeFileState.Loaded)
            {
                if (binding != null)
                {
                    info = $"文字の時刻あり ({binding.TimedSectionCount}/{binding.SectionCount} 行)";
                    ToolTipService.SetToolTip(
                        KaraokeInfoText,
                        Path.GetFileName(file.FilePath) + " の文字の時刻で、ワールドの MV 風歌詞が一文字ずつ歌に合わせて出ます。本文を書き換えて組にならなくなった行は、今までどおり行の中を等分して動きます");
                    KaraokeDocument document = binding.Document;
                    // The duration check runs only when the player holds this window's song,
                    // because the player's total time would be meaningless otherwise.
                    if (IsCurrentSongOnPlayer() &&
                        KaraokeData.IsAudioDurationMismatch(document.AudioDurationMs, bgmPlayer.TotalTime.TotalSeconds))
                    {
                        // AudioDurationMs is in milliseconds and is divided by 1000 to match the
                        // player's seconds.
                        warning =
                            $"文字の時刻のデータは別の音源から作ったものかもしれません (データ {FormatSuggestTime(document.AudioDurationMs.Value / 1000.0)}・" +
                            $"この曲 {FormatSuggestTime(bgmPlayer.TotalTime.TotalSeconds)})。ずれて見えたら作り直してください (データはそのまま使います)";
                    }
                }
            }
            else
            {
                warning = $"文字の時刻のデータ ({Path.GetFileName(file.FilePath)}) を読めないので、今までどおり行単位で動きます ({file.Problem})";
            }
        }

        KaraokeInfoText.Text = info ?? "";
        KaraokeInfoText.Visibility = info != null ? Visibility.Visible : Visibility.Collapsed;
        KaraokeWarningText.Text = warning ?? "";
        KaraokeWarningPanel.Visibility = warning != null ? Visibility.Visible : Visibility.Collapsed;
        // The surrounding panel is visible whenever either the info line or the warning is
        // present.
        KaraokeInfoPanel.Visibility = info != null || warning != null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>編集中で文字の時刻があるときだけ、文字の時刻のリボンを出す</summary>
    private void UpdateKaraokeRibbon()
    {
        // Detects the change from not editing to editing: each new edit starts a fresh session
        // with cleared checks and no note.
        if (_editing && !_karaokeWasEditing)
        {
            lyrics.BeginKaraokeEditSession();
            karaokeChecked.Clear();
            karaokeNote = null;
        }
        // Updated on every call, so the next call can detect the next time editing starts.
        _karaokeWasEditing = _editing;

        // The ribbon needs edit mode, a non-receiver window and a loaded karaoke document;
        // otherwise the suggestion list is closed too.
        bool show = _editing && !lyrics.IsReceiver && lyrics.CurrentKaraokeFile?.Document != null;
        KaraokeRibbonRow.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (!show)
        {
            SetKaraokeSuggestOpen(false);
            return;
        }
        // Suggestions are recounted only while the timing ribbon is visible.
        if (TimingRibbon.Visibility == Visibility.Visible)
        {
            RecountKaraokeSuggestions();
        }
    }

    private void OnKaraokeEditorTextChanged(object sender, TextChangedEventArgs e)
    {
        // 本文が変わるたびに推定タイミングの再集計を 400ms 後へ予約する
        if (!_editing || KaraokeRibbonRow.Visibility != Visibility.Visible)
        {
            return;
        }
        // The timer is created once and is not repeating; later calls reuse it.
        if (karaokeRecountTimer == null)
        {
            karaokeRecountTimer = DispatcherQueue.CreateTimer();
            karaokeRecountTimer.IsRepeating = false;
            karaokeRecountTimer.Interval = TimeSpan.FromMilliseconds(400);
            karaokeRecountTimer.Tick += (_, _) =>
            {
                // Conditions are checked again at tick time, because editing may have ended or the
                // ribbon may have been hidden during the 400 ms wait.
                if (_editing && TimingRibbon.Visibility == Visibility.Visible)
                {
                    RecountKaraokeSuggestions();
                }
            };
        }
        // Stop then Start restarts the countdown, so a burst of typing triggers one recount 400 ms
        // after the last change.
        karaokeRecountTimer.Stop();
        karaokeRecountTimer.Start();
    }

    private void RecountKaraokeSuggestions()
    {
        List<KaraokeSuggestion> suggestions = lyrics.ComputeKaraokeSuggestions(LyricsEditor.Text ?? "");
        // The count in the toggle label is always refreshed; the list itself is filled only while
        // it is open.
        KaraokeSuggestToggle.Content = $"推定タイミング ({suggestions.Count} 件)";
        if (_karaokeSuggestOpen)
        {
            FillKaraokeSuggestions(suggestions);
        }
    }
}
