/*
 * Nested helper classes of the item settings window, each holding the controls and the item state
 * for one editor section and exposing the handlers that section's controls call. Most edits write
 * straight into the draft item state and then call owner.ApplyDraftImmediately so the change shows
 * at once; some small setters (colours, toggles) only change the draft and leave applying to
 * whoever calls them. Work that finishes after an await, such as the font catalog load, is posted
 * back through owner.DispatcherQueue before it touches any control. The fields default to null!,
 * so each helper must have them assigned before any handler runs. Timers owned by the window
 * (effectPauseTimer, liveTimer) are stopped and cleared here when their grid or the window goes
 * away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Windows.System;

namespace PribeZa;

sealed partial class WorldItemSettingsWindow : Window, IPerWindowPin
{
    /// <summary>Font picker whose list is filled once the font catalog has loaded.</summary>
    private sealed partial class FontPicker
    {
        /// <summary>
        /// Waits for the shared font catalog, then posts the fill to the window's dispatcher queue
        /// so the combo is only touched on the UI thread, whichever thread the await resumes on.
        /// </summary>
        internal async Task LoadFontsAsync()
        {
            await FontCatalog.LoadAsync(default);
            owner.DispatcherQueue.TryEnqueue(() =>
            {
                // A combo with no XamlRoot is no longer in a live XAML tree, so filling it would
                // be wasted work.
                if (combo.XamlRoot is null)
                {
                    return;
                }

                // The list is filled before selecting, so the current font has an item to select.
                FillFonts();
                SelectCurrentFont();
            });
        }
    }

    /// <summary>Dice colour presets and the two colour pickers.</summary>
    private sealed class DicePresets
    {
        public WorldDiceItemState dice = null!;
        public WorldDiceColors[] presets = null!;
        public WorldItemSettingsWindow owner = null!;

        /// <summary>
        /// Both body and ink must match, each compared through WorldDiceItemState.Rgb, so alpha
        /// plays no part in whether a preset counts as chosen.
        /// </summary>
        internal bool IsPreset(WorldDiceColors preset)
            => WorldDiceItemState.Rgb(dice.BodyColor) == preset.Body && WorldDiceItemState.Rgb(dice.InkColor) == preset.Ink;

        internal void ApplyPreset(int index)
        {
            // Indexes at or past the end of presets are ignored.
            if (index >= presets.Length)
            {
                return;
            }

            dice.BodyColor = WorldDiceItemState.Opaque(presets[index].Body);
            dice.InkColor = WorldDiceItemState.Opaque(presets[index].Ink);
            // The rebuild is queued rather than run inline, so the form is rebuilt only after the
            // current handler has returned.
            owner.DispatcherQueue.TryEnqueue(owner.RebuildForm);
        }

        internal void SetBody(WorldColor value)
        {
            // Alpha is forced to 255, so transparency picked in the colour picker never reaches
            // the dice.
            value = value with { A = 255 };
            dice.BodyColor = value;
        }

        internal void SetInk(WorldColor value)
        {
            value = value with { A = 255 };
            dice.InkColor = value;
        }
    }

    /// <summary>A slider with a rounded value label beside it.</summary>
    private sealed class SliderBinding
    {
        public TextBlock valueText = null!;
        public string suffix = "";
        public double minimum;
        public double maximum;
        public Action<double> changed = null!;
        public WorldItemSettingsWindow owner = null!;

        internal void ShowValue(double value)
        {
            // Math.Round rounds halves to even, so 48.5 shows as "48" and 49.5 as "50" before the
            // suffix is added.
            valueText.Text = $"{Math.Round(value):0}{suffix}";
        }

        internal void OnValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            // The new value is clamped before it is shown and passed on; with minimum 0 and
            // maximum 100, a value of 120 is shown and stored as 100.
            var value = Math.Clamp(e.NewValue, minimum, maximum);
            ShowValue(value);
            changed(value);
            owner.ApplyDraftImmediately();
        }
    }

    /// <summary>Hour, minute and second boxes edited as one duration in seconds.</summary>
    private sealed class DurationEditor
    {
        /// <summary>
        /// While filling is true, Commit does nothing, so setting the three boxes from code does
        /// not push a half-updated duration after each box.
        /// </summary>
        public bool filling;
        public NumberBox hour = null!;
        public NumberBox minute = null!;
        public NumberBox second = null!;
        public Action<long> changed = null!;
        public long minimumSeconds;
        public long maximumSeconds;
        public WorldItemSettingsWindow owner = null!;
        public StackPanel row = null!;

        internal void Commit()
        {
            if (filling)
            {
                return;
            }

            // Fractions are folded in before the cast truncates, so hour 1, minute 2, second 3
            // gives 3723, and minute 0.5 alone gives 30; the total is then clamped to the allowed
            // range.
            var seconds = (long)(ReadNumber(hour) * 3600d + ReadNumber(minute) * 60d + ReadNumber(second));
            changed(Math.Clamp(seconds, minimumSeconds, maximumSeconds));
            owner.ApplyDraftImmediately();
        }

        internal NumberBox AddBox(string header, double value, double maximum)
        {
            var box = new NumberBox
            {
                Header = header,
                Value = value,
                Minimum = 0d,
                Maximum = maximum,
                Width = 116d,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            };
            // An emptied NumberBox reports NaN; such changes are skipped so clearing a box does
            // not commit.
            box.ValueChanged += (_, e) =>
            {
                if (!double.IsNaN(e.NewValue))
                {
                    Commit();
                }
            };
            // Boxes are appended to the row in call order, so the order of AddBox calls sets the
            // layout.
            row.Children.Add(box);
            return box;
        }
    }

    /// <summary>The effect grid with its category list, pins and reaction options.</summary>
    private sealed class EffectPicker
    {
        public WorldItemSettingsWindow owner = null!;
        public ComboBox categoryBox = null!;
        public IReadOnlyList<WorldEffectCategory> categories = null!;
        public TextBlock pinHint = null!;
        public WorldEffectItemState item = null!;

        /// <summary>
        /// Clearing both window fields makes ShowCategory, TogglePin and SelectEffect return early
        /// until a new grid is set.
        /// </summary>
        internal void DisposeGrid()
        {
            owner.effectGrid?.Dispose();
            owner.effectGrid = null;
            owner.effectPauseTimer?.Stop();
            owner.effectPauseTimer = null;
        }

        internal void ShowCategory()
        {
            if (categoryBox.SelectedIndex < 0 || owner.effectGrid == null)
            {
                return;
            }

            // Index 0 of the combo is the pinned list; any other index n shows categories[n - 1],
            // so index 3 shows categories[2].
            bool pinnedCategory = categoryBox.SelectedIndex == 0;
            List<WorldEffectKind> entries = pinnedCategory
                ? PinnedEffects()
                : WorldEffectCatalog.InCategory(categories[categoryBox.SelectedIndex - 1]).ToList();
            owner.effectGrid.Sheet.SetEntries(entries);
            // Only the pinned category with no pins swaps the grid for the hint; an empty regular
            // category still shows the grid.
            bool noPins = pinnedCategory && entries.Count == 0;
            pinHint.Visibility = noPins ? Visibility.Visible : Visibility.Collapsed;
            owner.effectGrid.Element.Visibility = noPins ? Visibility.Collapsed : Visibility.Visible;
            owner.effectGrid.Refresh();
        }

        internal void OnCategoryChanged(object sender, SelectionChangedEventArgs e) => ShowCategory();

        internal void TogglePin(int index)
        {
            if (owner.effectGrid == null || index < 0 || index >= owner.effectGrid.Sheet.Entries.Count)
            {
                return;
            }

            // Pins live in the app settings rather than on the item, so a save is requested after
            // each toggle.
            var setting = EffectItemSetting();
            setting.pinnedEffects = WorldEffectPins.Toggle(setting.pinnedEffects, owner.effectGrid.Sheet.Entries[index]);
            AppSetting.RequestSave();
            owner.effectGrid.Sheet.SetPinned(PinnedEffects());
            int selected = categoryBox.SelectedIndex;
            // Replacing item 0 can disturb the combo's selection, so the index is saved before and
            // set again after.
            categoryBox.Items[0] = PinnedCategoryLabel();
            categoryBox.SelectedIndex = selected;
            // Showing the category again rereads the pins, so an unpinned effect leaves the pinned
            // view at once.
            ShowCategory();
        }

        internal void SelectEffect(int index)
        {
            if (owner.effectGrid == null || index < 0 || index >= owner.effectGrid.Sheet.Entries.Count)
            {
                return;
            }

            var effect = owner.effectGrid.Sheet.Entries[index];
            // Picking the already selected effect does nothing, so its parameters and controls are
            // not refilled.
            if (effect == item.Effect)
            {
                return;
            }

            // When SelectEffect returns false, a note is added to the caption after it is
            // refreshed.
            bool remembered = item.SelectEffect(effect);
            // Choosing Tarai also calls Shoot on the live runtime item with the current Unix time
            // in milliseconds.
            if (effect == WorldEffectKind.Tarai)
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                owner.EditRuntime(live => (live as WorldEffectItemState)?.Shoot(now));
            }

            owner.effectGrid.Sheet.Selected = effect;
            owner.effectGrid.Refresh();
            owner.UpdateEffectCaption(item);
            if (!remembered && owner.effectCaption != null)
            {
                owner.effectCaption.Text += "\n前の演出の見た目は、覚えられる量を超えたので覚えませんでした。使わない演出を既定に戻すと空きます。";
            }

            // After the selection changes, the parameter, speed and look controls are refilled
            // before their enabled state is updated and the draft applied.
            owner.FillEffectParameters(item);
            owner.FillEffectSpeed(item);
            owner.FillEffectLook(item);
            owner.UpdateEffectControls(item);
            owner.ApplyDraftImmediately();
        }

        internal void SetSyncToBgm(bool value)
        {
            item.SyncToBgm = value;
            // UpdateEffectControls runs again because other controls depend on SyncToBgm; the
            // draft is not applied here.
            owner.UpdateEffectControls(item);
        }

        /// <summary>
        /// The slider's percent becomes a fraction, so 75 stores 0.75f.
        /// </summary>
        internal void SetBeatReact(double value) => item.BeatReact = (float)(value / 100d);

        internal void SetVolumeReact(bool value) => item.VolumeReact = value;

        /// <summary>
        /// The index is cast straight to the enum, so the list's order must match the enum's
        /// values.
        /// </summary>
        internal void SetReactBand(int value) => item.ReactBand = (WorldMovingLightBand)value;
    }

    /// <summary>The browser item's home page, allowed domains, options and load status.</summary>
    private sealed class BrowserSection
    {
        public TextBox homeBox = null!;
        public WorldBrowserItemState browser = null!;
        public TextBlock homeError = null!;
        public WorldItemSettingsWindow owner = null!;
        public TextBox domainBox = null!;
        public TextBlock status = null!;

        internal void CommitHome()
        {
            string url = homeBox.Text.Trim();
            // An empty address is accepted and clears the home page; anything else must normalize
            // against the allowed domains, and on failure the error is shown while the box keeps
            // what was typed and the draft is left unchanged.
            if (url.Length > 0 && !WorldBrowserUrlPolicy.TryNormalize(url, browser.AllowedDomains, out url, out var error))
            {
                homeError.Text = "開けません: " + error;
                homeError.Visibility = Visibility.Visible;
                return;
            }

            homeError.Visibility = Visibility.Collapsed;
            // The normalized address is written back so the box shows what was stored.
            homeBox.Text = url;
            browser.HomeUrl = url;
            owner.ApplyDraftImmediately();
        }

        internal void OnHomeCommit(object sender, RoutedEventArgs e) => CommitHome();

        internal void OnHomeKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key != VirtualKey.Enter)
            {
                return;
            }

            e.Handled = true;
            CommitHome();
        }

        /// <summary>
        /// The value is an index into ViewWidths, not a width itself.
        /// </summary>
        internal void SetViewWidth(int value) => browser.ViewWidth = WorldBrowserItemState.ViewWidths[value];

        internal void OnDomainsCommit(object sender, RoutedEventArgs e)
        {
            // Entries split on CR, LF, comma or space with empties dropped, so "a.com,
            // b.com\nc.com" gives three domains, then the box is rewritten with one per line.
            browser.AllowedDomains = domainBox.Text.Split(['\r', '\n', ',', ' '], StringSplitOptions.RemoveEmptyEntries);
            domainBox.Text = string.Join("\r", browser.AllowedDomains);
            owner.ApplyDraftImmediately();
        }

        internal void SetReplayClicks(bool value) => browser.ReplayClicks = value;

        internal void SetShowUrl(bool value) => browser.ShowUrl = value;

        internal void ShowStatus()
        {
            // With no current browser host, the status falls back to Unknown.
            var current = WorldBrowsers.Current?.StatusOf(browser.ItemId) ?? WorldBrowserStatus.Unknown;
            status.Text = current.State switch
            {
                WorldBrowserState.Unknown => "ワールドに表示されると開きます",
                WorldBrowserState.Ready => "表示中: " + current.Url,
                _ => current.Describe(),
            };
        }

        internal void OnStatusTick(DispatcherQueueTimer timer, object e) => ShowStatus();

        /// <summary>
        /// Stopping the timer on close keeps its ticks from updating controls of a closed window.
        /// </summary>
        internal void OnWindowClosed(object sender, WindowEventArgs e)
        {
            owner.liveTimer?.Stop();
            owner.liveTimer = null;
        }
    }

    /// <summary>The pause/resume button of an effect item, following the live state.</summary>
    private sealed class PauseButton
    {
        public WorldItemSettingsWindow owner = null!;
        public bool shown;
        public bool shownPaused;
        public FontIcon icon = null!;
        public TextBlock label = null!;
        public TextBlock status = null!;
        public Button button = null!;

        internal void Refresh()
        {
            // The live runtime item is preferred, the draft is the fallback, and with neither the
            // button shows as running.
            var effect = owner.readLive?.Invoke() as WorldEffectItemState ?? owner.draft as WorldEffectItemState;
            bool paused = effect?.IsPaused ?? false;
            // Timer ticks call this often, so controls are only restyled on the first call or when
            // the paused state has changed.
            if (shown && paused == shownPaused)
            {
                return;
            }

            shown = true;
            shownPaused = paused;
            icon.Glyph = paused ? "\uE768" : "\uE769";
            label.Text = paused ? "再開" : "一時停止";
            status.Text = paused
                ? "一時停止中 — 演出は止まっています (アイテムは置いたまま)"
                : "流れています — 止めると、出ている粒は消えるまで描き、新しい粒は出しません";
            // Paused uses the default button style; running uses the accent style only if that
            // resource exists, otherwise the style is left as it was.
            if (paused)
            {
                button.Style = null;
                return;
            }

            if (Application.Current.Resources.TryGetValue("AccentButtonStyle", out var resource) && resource is Style accent)
            {
                button.Style = accent;
            }
        }

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            // The timestamp is taken once before the runtime edit, so pause and resume both use
            // the moment of the click.
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            owner.EditRuntime(live =>
            {
                if (live is not WorldEffectItemState effect)
                {
                    return;
                }

                if (effect.IsPaused)
                {
                    effect.Resume(now);
                    return;
                }

                effect.Pause(now);
            });
            // Refreshing right away makes the button follow the click without waiting for the next
            // tick.
            Refresh();
        }

        internal void OnTick(DispatcherQueueTimer timer, object e) => Refresh();
    }

    /// <summary>The browser item's operator choice and its member list.</summary>
    private sealed class OperatorPanel
    {
        public StackPanel members = null!;
        public WorldBrowserItemState browser = null!;
        public WorldItemSettingsWindow owner = null!;

        internal void UpdateMemberPanel()
        {
            members.Children.Clear();
            // The list is cleared first so repeated calls do not stack checkboxes, and it is only
            // shown for OwnerAndAllowed.
            members.Visibility = browser.Operators == WorldBrowserOperators.OwnerAndAllowed ? Visibility.Visible : Visibility.Collapsed;
            if (members.Visibility != Visibility.Visible)
            {
                return;
            }

            var present = owner.BrowserMembers?.Invoke() ?? Array.Empty<(string, string)>();
            var shown = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (id, name) in present)
            {
                shown.Add(id);
                members.Children.Add(MemberCheck(name, id));
            }

            // A saved operator who has left or is offline is still listed, never silently dropped.
            foreach (var id in browser.OperatorIds)
            {
                if (!shown.Contains(id))
                {
                    members.Children.Add(MemberCheck($"{id} (いまはいません)", id));
                }
            }

            // With no present members and no saved operators, a caption takes the place of an
            // empty list.
            if (members.Children.Count == 0)
            {
                members.Children.Add(UiStyles.Text("ワールドにほかのメンバーがいません", TextRole.Caption));
            }
        }

        /// <summary>One checkbox naming one user, checked when that user is an
        /// operator; toggling edits the whole list rather than this one name.</summary>
        internal CheckBox MemberCheck(string label, string userId)
        {
            var check = new CheckBox
            {
                Content = label,
                IsChecked = browser.OperatorIds.Contains(userId),
                IsEnabled = owner.BrowserCanEditOperators,
            };
            check.Click += (_, _) =>
            {
                // The id is removed and added back only when checked, so it appears at most once
                // from this box; unchecking a in [a, b] gives [b], checking it again gives [b, a].
                var list = browser.OperatorIds.ToList();
                list.Remove(userId);
                if (check.IsChecked == true)
                {
                    list.Add(userId);
                }

                browser.OperatorIds = list;
                owner.ApplyDraftImmediately();
            };
            return check;
        }

        internal void SetOperators(int value)
        {
            // The index is cast straight to the enum, so the option order must match its values.
            browser.Operators = (WorldBrowserOperators)value;
            UpdateMemberPanel();
        }
    }

    /// <summary>The MV lyrics item's font choice.</summary>
    private sealed class MvFontSection
    {
        public WorldItemSettingsWindow owner = null!;
        public WorldMvLyricsItemState item = null!;

        internal void ToggleFont(int index) => owner.ToggleMvFont(item, index);

        /// <summary>
        /// Item1 of each font entry is its name, so every listed font becomes chosen.
        /// </summary>
        internal void SelectAll() => owner.SetMvFontChoice(item, owner.MvFontList().Select(font => font.Item1).ToList());

        internal void SelectNone() => owner.SetMvFontChoice(item, new List<string>());

        /// <summary>
        /// Only an empty list counts as none; a null choice does not.
        /// </summary>
        internal bool IsNoneSelected() => owner.mvFontChoice is { Count: 0 };

        internal async Task ReloadFontsAsync()
        {
            await FontCatalog.LoadAsync(default);
            owner.DispatcherQueue.TryEnqueue(OnFontsLoaded);
        }

        internal void OnFontsLoaded()
        {
            // Nothing is refreshed once the settings are closed or the draft is no longer a lyrics
            // item.
            if (owner.mvSettingsClosed || owner.draft is not WorldMvLyricsItemState lyrics)
            {
                return;
            }

            owner.mvFontListGeneration = -1;
            owner.RefreshMvFontSelection(lyrics);
        }

        internal void ForgetFontWindow(WorldMvLyricsSelectionWindow opened)
        {
            // The reference is cleared only when it still points at the window that closed, so a
            // newer window stays tracked.
            if (owner.mvFontWindow == opened)
            {
                owner.mvFontWindow = null;
            }
        }
    }

    /// <summary>The roulette item's label mode, cell count, custom labels and colours.</summary>
    private sealed class RouletteSection
    {
        public WorldRouletteItemState roulette = null!;
        public NumberBox? count;
        public StackPanel? customPanel;
        public TextBlock? modeNote;
        public List<(WorldRouletteLabelMode Mode, Button Button)> modeButtons = null!;
        public WorldItemSettingsWindow owner = null!;
        public TextBox custom = null!;
        public TextBlock customNote = null!;

        internal void UpdateMode()
        {
            // Each optional control is null-checked because a section may be built without it;
            // every mode button is restyled with the active one marked.
            var mode = roulette.LabelMode;
            if (count != null)
            {
                count.IsEnabled = WorldRouletteItemState.UsesCellCount(mode);
            }

            if (customPanel != null)
            {
                customPanel.Visibility = mode == WorldRouletteLabelMode.Custom ? Visibility.Visible : Visibility.Collapsed;
            }

            if (modeNote != null)
            {
                modeNote.Text = ModeNote(roulette);
            }

            foreach (var (buttonMode, button) in modeButtons)
            {
                StyleRouletteModeButton(button, buttonMode, buttonMode == mode);
            }
        }

        internal void SetCellCount(double value)
        {
            // The cast truncates, so 7.9 becomes 7 cells.
            roulette.CellCount = (int)value;
            if (modeNote != null)
            {
                modeNote.Text = ModeNote(roulette);
            }
        }

        internal void OnCustomChanged(object sender, TextChangedEventArgs e)
        {
            // Each text change is applied at once, keystroke by keystroke.
            roulette.SetCustomText(custom.Text);
            customNote.Text = CustomNote(roulette);
            owner.ApplyDraftImmediately();
        }

        internal void SetColorA(WorldColor value)
        {
            // Alpha is forced to 255, so both roulette colours stay opaque.
            value = value with { A = 255 };
            roulette.ColorA = value;
        }

        internal void SetColorB(WorldColor value)
        {
            value = value with { A = 255 };
            roulette.ColorB = value;
        }

        internal void SetAutoInk(bool value) => roulette.AutoInk = value;

        internal void OnModeClick(WorldRouletteLabelMode mode)
        {
            // Members and Viewers refetch names on every click, so clicking the active mode again
            // refreshes its labels and only stops early when nothing changed; a missing name
            // source counts as no names.
            if (mode is WorldRouletteLabelMode.Members or WorldRouletteLabelMode.Viewers)
            {
                var names = mode == WorldRouletteLabelMode.Members
                    ? owner.RouletteMemberNames?.Invoke()
                    : owner.RouletteViewerNames?.Invoke();
                bool changed = roulette.SetMemberLabels(names ?? Array.Empty<string>());
                if (roulette.LabelMode == mode && !changed)
                {
                    return;
                }
            }
            else if (roulette.LabelMode == mode)
            {
                return;
            }

            roulette.LabelMode = mode;
            UpdateMode();
            owner.ApplyDraftImmediately();
        }
    }

    /// <summary>The list of skipped setlist songs and its remove button.</summary>
    private sealed partial class SkippedSongsList
    {
        public Button remove = null!;
        public ListView view = null!;
        public WorldItemSettingsWindow owner = null!;
        public int shownSequence;
        public int shownEntries;
        public TextBlock summary = null!;
        public TextBlock empty = null!;

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Remove is enabled only with a selection and an unskip callback to call.
            remove.IsEnabled = view.SelectedItems.Count > 0 && owner.UnskipSetlistSongs != null;
        }
    }
}
