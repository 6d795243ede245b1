/*
 * Builds the input controls of a world item's settings form; most of them write each edit into the
 * draft through a callback and then call ApplyDraftImmediately, which waits out a debounce before
 * saving a clone. applyGeneration and applyPending are shared by ApplyDraftImmediately and
 * FlushPendingApply, so only the last edit in a burst is saved and an unsent edit can still be
 * pushed out. OnConfigurationChanged merges configuration arriving from other members with the
 * draft, using baselineJson as the common ancestor. It then either rebuilds the form at once or
 * shows a notice with a refresh button, depending on where focus is.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Windows.UI;
using NamedColor = Windows.UI.Color;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media.Animation;
using WinRT.Interop;

namespace PribeZa;

internal sealed partial class WorldItemSettingsWindow : Window, IPerWindowPin {
    /// <summary>
    /// The toggles are returned and not added to any panel, so the caller places them. Each click
    /// reads the new IsChecked, maps it to the enum (unchecked gives Regular or Normal), reports it
    /// and schedules a save.
    /// </summary>
    private (ToggleButton Bold, ToggleButton Italic) CreateFontStyleToggles(
        WorldItemFontWeight weight, WorldItemFontStyle style,
        Action<WorldItemFontWeight> weightChanged, Action<WorldItemFontStyle> styleChanged) {
        var bold = new ToggleButton { Content = "ボールド", IsChecked = weight is WorldItemFontWeight.Bold };
        var italic = new ToggleButton { Content = "イタリック", IsChecked = style == WorldItemFontStyle.Italic };
        bold.Click += (_, _) => {
            weightChanged(bold.IsChecked == true ? WorldItemFontWeight.Bold : WorldItemFontWeight.Regular);
            ApplyDraftImmediately();
        };
        italic.Click += (_, _) => {
            styleChanged(italic.IsChecked == true ? WorldItemFontStyle.Italic : WorldItemFontStyle.Normal);
            ApplyDraftImmediately();
        };
        return (bold, italic);
    }

    private void AddText(string label, string current, int maxLength, Action<string> changed) {
        // Lone CR and CRLF are first folded to LF and then every LF becomes Environment.NewLine,
        // so "a\r\nb\rc" ends up with the same separator between all three parts.
        string normalized = current.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", Environment.NewLine);
        var text = new TextBox {
            Header = label, MaxLength = maxLength, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 100, MaxHeight = 260, VerticalContentAlignment = VerticalAlignment.Top
        };
        ScrollViewer.SetVerticalScrollBarVisibility(text, ScrollBarVisibility.Auto);
        // The text is assigned before the TextChanged handler below is attached.
        text.Text = normalized;
        // The raw text goes through WorldItemRules.UserText with an empty fallback before it
        // reaches the callback.
        text.TextChanged += (_, _) => { changed(WorldItemRules.UserText(text.Text, "")); ApplyDraftImmediately(); };
        form.Children.Add(text);
    }

    /// <summary>
    /// Unlike AddText, this box takes no returns and never calls ApplyDraftImmediately, so the
    /// callback alone decides what happens to the value.
    /// </summary>
    private void AddRuntimeText(string label, string current, int maxLength, Action<string> changed) {
        var text = new TextBox { Header = label, MaxLength = maxLength, Text = current, TextWrapping = TextWrapping.Wrap };
        text.TextChanged += (_, _) => changed(WorldItemRules.UserText(text.Text, ""));
        form.Children.Add(text);
    }

    private ComboBox AddFontFamilyPicker(
        Panel host, string selected, Action<string> familyChanged, bool withLabel = true) {
        if (withLabel) host.Children.Add(new TextBlock { Text = "書体" });
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // A family that fails IsSafeFamilyName is replaced by a fixed default; an accepted one is
        // trimmed.
        string current = AppFonts.IsSafeFamilyName(selected) ? selected.Trim() : "LINE Seed JP";
        // Clearing Items and setting SelectedIndex inside Rebuild raise SelectionChanged, so this
        // flag makes the handler ignore those changes.
        bool applying = true;
        const string PurgedSuffix = "（なし）";

        void Rebuild() {
            applying = true;
            combo.Items.Clear();
            // The bundled family always comes first with a label suffix, and the catalog loop
            // skips it so it is not listed twice.
            combo.Items.Add($"{AppFonts.BundledFamily}（標準）");
            // While the catalog is not loaded yet, this is empty and the list holds only the
            // bundled entry and possibly the current value.
            string[] families = FontCatalog.Current?.Fonts.Select(font => font.Family).ToArray() ?? [];
            for (int i = 0; i < families.Length; i++) {
                if (families[i] == AppFonts.BundledFamily) continue;
                combo.Items.Add(families[i]);
            }
            // PC に入っていない書体でも読み込み済みなら表示できるので、現在値が一覧に無ければ足す
            if (!AppFonts.IsAvailable(current) && current != AppFonts.BundledFamily) {
                long id = ParticipantColors.Fnv1a(current);
                bool already = false;
                for (int i = 0; i < combo.Items.Count; i++) if (IdOf(combo.Items[i]?.ToString()) == id) { already = true; break; }
                if (!already) combo.Items.Add($"{current}{PurgedSuffix}");
            }
            // Selection falls back to index 0. For example, when current is the bundled family,
            // item 0 carries its label suffix and the catalog copy was skipped, so no id matches
            // and index 0 (the bundled entry) is chosen anyway.
            int index = 0;
            for (int i = 0; i < combo.Items.Count; i++) if (IdOf(combo.Items[i]?.ToString()) == ParticipantColors.Fnv1a(current)) { index = i; break; }
            combo.SelectedIndex = index;
            applying = false;
        }

        // Items are compared by the Fnv1a hash of the name with the marker text and PurgedSuffix
        // removed, so "X" and "X" plus PurgedSuffix get the same id.
        static long IdOf(string? item) {
            string text = (item ?? "").Replace("  ①貼付中", "").Trim();
            if (text.EndsWith(PurgedSuffix, StringComparison.Ordinal)) text = text[..^PurgedSuffix.Length];
            return ParticipantColors.Fnv1a(text);
        }

        Rebuild();
        combo.SelectionChanged += (_, _) => {
            if (applying || combo.SelectedIndex < 0) return;
            // 表示名に載せた目印を除いた書体名を渡す
            string chosen = (combo.SelectedItem?.ToString() ?? "").Replace("  ①貼付中", "").Trim();
            if (chosen.EndsWith(PurgedSuffix, StringComparison.Ordinal)) chosen = chosen[..^PurgedSuffix.Length];
            if (chosen == $"{AppFonts.BundledFamily}（標準）") chosen = AppFonts.BundledFamily;
            // Keeping current updated means a later Rebuild preselects the family the user just
            // chose.
            current = chosen;
            familyChanged(chosen);
            ApplyDraftImmediately();
        };
        host.Children.Add(combo);

        // When no catalog exists, loading runs on the thread pool without being awaited; failures
        // are logged, never thrown to the caller.
        if (FontCatalog.Current == null)
            Task.Run(() => {
                try { FontCatalog.LoadAsync().GetAwaiter().GetResult(); }
                catch (Exception ex) { AppLog.Warn("WorldItemSettings", "font catalog load failed", ex); }
            }).Forget("WorldItemSettings.LoadFontCatalog");
        return combo;
    }

    private void AddDiceColors(WorldDiceItemState dice) {
        WorldDiceColors[] presets = WorldDicePalette.Presets;
        // A preset matches when its background equals the body color and its ink, made opaque,
        // equals the ink color.
        int matched = Array.FindIndex(presets, preset =>
            preset.Background.Equals(dice.BodyColor) && WorldDiceItemState.Opaque(preset.Ink).Equals(dice.InkColor));
        var labels = presets.Select(preset => preset.Label).ToList();
        // With no match, an extra label is appended and selected. For example, with four presets
        // the extra entry is index 4, and choosing it fails the bounds check below and changes
        // nothing.
        if (matched < 0) {
            labels.Add("（下で選んだ色）");
            matched = labels.Count - 1;
        }
        AddChoice("色の組み合わせ", labels, matched, selected => {
            if (selected >= 0 && selected < presets.Length) {
                dice.BodyColor = presets[selected].Background;
                dice.InkColor = WorldDiceItemState.Opaque(presets[selected].Ink);
            }
        });
        AddColor("本体の色", dice.BodyColor, value => dice.BodyColor = value, false);
        AddColor("数字の色", dice.InkColor, value => dice.InkColor = value, false);
    }

    private ComboBox AddChoice(
        string label, IReadOnlyList<string> values, int selected, Action<int> changed, Panel? host = null) {
        Panel target = host ?? form;
        target.Children.Add(new TextBlock { Text = label });
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (string value in values) combo.Items.Add(value);
        // Out-of-range input is clamped, so with three values a selected of 7 becomes 2 and -1
        // becomes 0.
        combo.SelectedIndex = Math.Clamp(selected, 0, Math.Max(0, values.Count - 1));
        // The handler is attached after SelectedIndex is set, and an index of -1 is never
        // reported.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedIndex >= 0) { changed(combo.SelectedIndex); ApplyDraftImmediately(); } };
        target.Children.Add(combo);
        return combo;
    }

    private Slider AddSlider(
        string label, double current, double minimum, double maximum, Action<double> changed, Panel host, string suffix = "") {
        var box = new StackPanel { Spacing = 4 };
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock { Text = label });
        var valueText = new TextBlock { Foreground = ThemeBrushes.TextSecondary };
        Grid.SetColumn(valueText, 1);
        row.Children.Add(valueText);
        var slider = new Slider {
            Minimum = minimum, Maximum = maximum, Value = Math.Clamp(current, minimum, maximum),
            StepFrequency = 1, SmallChange = 1, LargeChange = 10
        };
        // With the "%" suffix the value is treated as a fraction, so 0.35 shows as "35%". Any
        // other suffix is appended to the rounded integer, and Trim drops the trailing space when
        // the suffix is empty.
        void Refresh(double value) => valueText.Text = suffix == "%" ? ((int)Math.Round(value * 100)) + "%" : ((int)Math.Round(value) + suffix).Trim();
        Refresh(slider.Value);
        slider.ValueChanged += (_, e) => { Refresh(e.NewValue); changed(e.NewValue); ApplyDraftImmediately(); };
        box.Children.Add(row); box.Children.Add(slider);
        host.Children.Add(box);
        return slider;
    }

    private ToggleSwitch AddToggle(string label, bool current, Action<bool> changed, Panel? host = null) {
        var toggle = new ToggleSwitch { Header = label, IsOn = current };
        toggle.Toggled += (_, _) => { changed(toggle.IsOn); ApplyDraftImmediately(); };
        (host ?? form).Children.Add(toggle);
        return toggle;
    }

    private NumberBox AddNumber(
        string label, double current, double minimum, double maximum, Action<double> changed,
        Panel? host = null, double smallChange = 1) {
        var box = new NumberBox {
            Header = label, Value = current, Minimum = minimum, Maximum = maximum, SmallChange = smallChange,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact
        };
        box.ValueChanged += (_, e) => {
            // NumberBox reports NaN when its text is cleared; that case is skipped so the draft
            // keeps its last number.
            if (double.IsNaN(e.NewValue)) return;
            // The value is clamped again, so the callback always receives a number between minimum
            // and maximum.
            changed(Math.Clamp(e.NewValue, minimum, maximum));
            ApplyDraftImmediately();
        };
        (host ?? form).Children.Add(box);
        return box;
    }

    private void AddPreviewPictureTransition() {
        var button = new Button { Content = "次の画像でトランジションを確認", HorizontalAlignment = HorizontalAlignment.Left };
        // The button stays disabled while the clone is saved and awaited, so the preview sees the
        // current draft. Any result other than true, including a null handler, shows the message.
        button.Click += async (_, _) => {
            button.IsEnabled = false;
            error.Text = "";
            try {
                await save(draft.Clone());
                if (PreviewPictureTransition?.Invoke() != true)
                    error.Text = "トランジションの確認には、ピクチャーへ画像を2枚以上追加してください。";
            } catch (Exception ex) { error.Text = ex.Message; }
            finally { button.IsEnabled = true; }
        };
        form.Children.Add(button);
    }

    private void AddOpenPictureList() {
        var button = new Button { Content = "画像の一覧・追加...", HorizontalAlignment = HorizontalAlignment.Left };
        // Nothing happens when OpenPictureList has no handler.
        button.Click += (_, _) => OpenPictureList?.Invoke();
        form.Children.Add(button);
    }

    /// <summary>
    /// Runtime edits go through the editRuntime callback instead of the draft and skip the
    /// debounced save; a thrown message is shown in the error text.
    /// </summary>
    private void EditRuntime(Action<WorldItemState> edit) {
        if (editRuntime == null) return;
        error.Text = "";
        try { editRuntime(edit); }
        catch (Exception ex) { error.Text = ex.Message; }
    }

    private void FillDurationFields(
        Panel host, string label, long seconds, WorldTimerFormat format,
        long minimumSeconds, long maximumSeconds, Action<long> changed) {
        // The host is cleared first, so calling this again replaces the earlier fields instead of
        // adding more.
        host.Children.Clear();
        host.Children.Add(new TextBlock { Text = label });
        seconds = Math.Clamp(seconds, minimumSeconds, maximumSeconds);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        host.Children.Add(row);
        NumberBox? hour = null, minute = null, second = null;
        // Setting each box's initial value must not save, so Apply returns while filling is true.
        bool filling = true;

        void Apply() {
            if (filling) return;
            int hours = (int)(hour?.Value ?? 0);
            int minutes = (int)(minute?.Value ?? 0);
            int seconds = (int)(second?.Value ?? 0);
            // The fields are recombined by format; for example, 1 h, 2 min and 3 s give 3723 under
            // HourMinuteSecond.
            long total = format switch {
                WorldTimerFormat.HourMinuteSecond => hours * 3600L + minutes * 60L + seconds,
                WorldTimerFormat.MinuteSecond => minutes * 60L + seconds,
                _ => seconds
            };
            // The total is clamped, so the callback always gets a value between minimumSeconds and
            // maximumSeconds.
            changed(Math.Clamp(total, minimumSeconds, maximumSeconds));
            ApplyDraftImmediately();
        }

        NumberBox Add(string unit, long value, double max) {
            var box = AddNumber(unit, value, 0, max, _ => Apply(), row, 1);
            box.Width = 92;
            return box;
        }

        // 3723 seconds splits into 1, 2 and 3. The hour cap uses integer division, so a maximum of
        // 86399 allows at most 23 hours.
        if (format == WorldTimerFormat.HourMinuteSecond) {
            hour = Add("時", seconds / 3600, maximumSeconds / 3600);
            minute = Add("分", seconds / 60 % 60, 59);
            second = Add("秒", seconds % 60, 59);
        } else if (format == WorldTimerFormat.Second) {
            second = Add("秒", seconds, maximumSeconds);
        } else {
            // Here minutes are unbounded up to maximumSeconds / 60, while seconds stay between 0
            // and 59.
            minute = Add("分", seconds / 60, maximumSeconds / 60);
            second = Add("秒", seconds % 60, 59);
        }
        filling = false;
    }

    private Button AddColor(string label, WorldColor current, Action<WorldColor> changed, bool allowTransparent = false, Panel? host = null) {
        var valueText = new TextBlock { Text = WorldItemSerializer.ColorText(current), VerticalAlignment = VerticalAlignment.Center };
        var swatch = new Border {
            Width = 34, Height = 22, CornerRadius = UiStyles.ControlCorner, BorderBrush = ThemeBrushes.Follow("ControlStrongStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1), Background = new SolidColorBrush(NamedColor.FromArgb(current.A, current.R, current.G, current.B))
        };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(swatch);
        content.Children.Add(valueText);
        var button = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        // Alpha can be edited only when allowTransparent is set; otherwise the picker hides its
        // alpha slider.
        var picker = new ColorPicker {
            Color = NamedColor.FromArgb(current.A, current.R, current.G, current.B), IsAlphaEnabled = allowTransparent,
            IsColorSpectrumVisible = true, IsColorPreviewVisible = true, IsColorSliderVisible = true,
            IsAlphaSliderVisible = allowTransparent, IsMoreButtonVisible = true, MinWidth = 360
        };
        // Each picker change updates the draft through the callback, refreshes the swatch and the
        // text on the button, and schedules a save.
        picker.ColorChanged += (_, e) => {
            var selected = new WorldColor(e.NewColor.A, e.NewColor.R, e.NewColor.G, e.NewColor.B);
            changed(selected);
            swatch.Background = new SolidColorBrush(e.NewColor);
            valueText.Text = WorldItemSerializer.ColorText(selected);
            ApplyDraftImmediately();
        };
        button.Flyout = new Flyout { Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.Right, Content = picker };
        Panel target = host ?? form;
        target.Children.Add(new TextBlock { Text = label });
        target.Children.Add(button);
        return button;
    }

    private async void ApplyDraftImmediately() {
        // Each call takes a new generation and waits, and only the call still holding the latest
        // generation saves. For example, edits numbered 5, 6 and 7 in quick succession leave 5 and
        // 6 returning after their delay, and only 7 saves.
        int generation = ++applyGeneration;
        applyPending = true;
        try { await Task.Delay(ApplyDebounceMs); } catch (Exception) { return; }
        if (generation != applyGeneration) return;     // 入力が続いている
        // The flag is cleared before saving, so FlushPendingApply will not send the same draft
        // again.
        applyPending = false;
        error.Text = "";
        try {
            // A clone is sent so edits made during the await do not alter what was saved.
            var sent = draft.Clone();
            await save(sent);
            AdvanceBaselineIfAuthoritative(sent);
        } catch (Exception ex) { error.Text = ex.Message; }
    }

    private void AdvanceBaselineIfAuthoritative(WorldItemState sent) {
        try {
            // The baseline is set from the sent clone, not the live draft, which may have changed
            // meanwhile; it moves only when SavesAreAuthoritative returns true.
            if (SavesAreAuthoritative?.Invoke() == true) baselineJson = WorldItemSerializer.SerializeConfiguration(sent);
        } catch (Exception ex) { AppLog.Warn("WorldItemSettings", "baseline update failed", ex); }
    }

    // 他のメンバーからの設定変更を、この窓で編集中の値と結合して取り込む。
    internal void OnConfigurationChanged(string configurationJson, bool ownEcho) {
        try {
            // An echo of this window's own save only becomes the new baseline, and the draft is
            // left as it is.
            if (ownEcho) { baselineJson = configurationJson; return; }   // この窓の保存が戻っただけ
            // A setlist change that touches content only is copied straight into the draft, with
            // no three-way merge.
            if (draft is WorldSetlistItemState set
                && WorldSetlistItemState.IsContentOnlyChange(baselineJson, configurationJson)) {
                var fresh = JsonSerializer.Deserialize<WorldItemConfiguration>(configurationJson);
                if (fresh != null) set.ApplyContent(fresh);
                baselineJson = configurationJson;
                return;
            }
            string typed = WorldItemSerializer.SerializeConfiguration(draft);
            // Three-way merge: the baseline is the common ancestor, typed is the local draft and
            // configurationJson is the remote side. The baseline advances to the remote value
            // before the result is checked.
            var result = WorldItemConfigurationMerge.Merge(baselineJson, typed, configurationJson);
            baselineJson = configurationJson;
            // With nothing taken from the remote and no conflicts, the draft needs no change.
            if (!result.TookRemote && result.Conflicts.Count == 0) return;
            if (result.TookRemote && !WorldItemSerializer.TryApplyConfiguration(draft, result.MergedJson)) {
                AppLog.Warn("WorldItemSettings", $"merged configuration could not be applied ({draft.Kind})");
                return;
            }
            string notice = result.Conflicts.Count > 0
                ? "他のメンバーも同じ項目を変更しました (" + string.Join("・", result.Conflicts) + ")。この窓の値を優先します"
                : "他のメンバーの変更を取り込みました";
            // After merging, if the draft still differs from the remote value, it is saved again
            // so other members receive the local values.
            if (!WorldItemConfigurationMerge.AreEquivalent(
                WorldItemSerializer.SerializeConfiguration(draft), configurationJson)) ApplyDraftImmediately();
            // The form is rebuilt only when focus allows; otherwise the notice asks for a manual
            // refresh and shows the refresh button only if remote values were taken.
            if (result.TookRemote && CanRebuildNow()) { RebuildForm(); ShowNotice(notice, false); }
            else ShowNotice(result.TookRemote ? notice + "。「表示を更新」で最新の値を表示します" : notice, result.TookRemote);
        } catch (Exception ex) { AppLog.Warn("WorldItemSettings", "remote configuration merge failed", ex); }
    }

    private void ShowNotice(string message, bool needsRefresh) {
        noticeText.Text = message;
        refreshButton.Visibility = needsRefresh ? Visibility.Visible : Visibility.Collapsed;
        noticePanel.Visibility = Visibility.Visible;
    }

    private bool CanRebuildNow() {
        try {
            XamlRoot? root = Content?.XamlRoot;
            if (root == null) return false;
            object? focused = FocusManager.GetFocusedElement(root);
            // Rebuilding clears form.Children, so it is allowed only when nothing is focused or a
            // Button holds focus. A missing XamlRoot or a failed check returns false.
            return focused == null || focused is Button;
        } catch (Exception ex) { AppLog.Warn("WorldItemSettings", "focus check failed", ex); return false; }
    }

    private void RebuildForm() {
        try {
            liveTimer?.Stop();
            liveTimer = null;
            liveInfo = null;
            // The expander's open state is kept before the live controls are released.
            liveKeepExpanded = liveExpander?.IsExpanded ?? false;
            liveExpander = null;
            form.Children.Clear();
            BuildForm();
            // Clearing the children also removed the error text and the close button, so they are
            // added back after BuildForm.
            form.Children.Add(error);
            form.Children.Add(closeButton);
            refreshButton.Visibility = Visibility.Collapsed;
            // A notice that is already shown stays visible; the panel collapses only when its text
            // is empty.
            if (noticeText.Text.Length == 0) noticePanel.Visibility = Visibility.Collapsed;
        } catch (Exception ex) {
            AppLog.Warn("WorldItemSettings", "form rebuild failed", ex);
            error.Text = "表示を更新できませんでした: " + ex.Message;
        }
    }

    private void FlushPendingApply() {
        if (!applyPending) return;
        applyPending = false;
        // Bumping the generation makes any ApplyDraftImmediately call still waiting give up, so
        // the flushed save is the only one sent.
        applyGeneration++;
        try { save(draft.Clone()).Forget("WorldItemSettings.FlushPendingApply"); }
        catch (Exception ex) { AppLog.Warn("WorldItemSettings", "flush on close failed", ex); }
    }

    private void Resize(int width, int height) {
        try {
            nint hwnd = WindowNative.GetWindowHandle(this);
            AppWindow? appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(hwnd));
            // The size is given in DIPs and converted by WindowDpi; any failure is ignored and the
            // window keeps its size.
            WindowDpi.ResizeDips(appWindow, width, height);
        } catch { }
    }
}
