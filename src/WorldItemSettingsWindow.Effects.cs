/*
 * Builds the effect page and the MV-lyrics rows of the item settings window, and keeps their
 * controls in step with the draft item. AddEffectSettings first tears down any grid and timer from
 * an earlier build. It then lays out a pause row, a category box with pinned effects first, a
 * thumbnail grid, and sections for motion, per-effect options and look. Picking an effect rebuilds
 * the per-effect panels, and UpdateEffectControls enables controls from the sync flag and the
 * colour mode. For MV lyrics, an empty effect choice is held in mvEffectChoice and not written to
 * the item, so the item's mask keeps the last non-empty selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using WinRT.Interop;

namespace PribeZa;

internal sealed partial class WorldItemSettingsWindow : Window, IPerWindowPin
{
    /// <summary>
    /// Can run again on the same window, so it first disposes the old grid, stops the old timer and
    /// empties both control lists; otherwise stale controls from the earlier build would keep being
    /// enabled and disabled.
    /// </summary>
    private void AddEffectSettings(WorldEffectItemState item)
    {
        effectGrid?.Dispose();
        effectGrid = null;
        effectPauseTimer?.Stop();
        effectPauseTimer = null;
        effectSyncOnlyControls.Clear();
        effectFixedColorControls.Clear();
        // The flag keeps a second close handler from being added on a rebuild. The handler reads
        // the fields when it runs, so it disposes whichever grid and timer are current at close.
        if (!effectGridCloseHooked)
        {
            effectGridCloseHooked = true;
            WindowEventHooks.AddClosed(this, () =>
            {
                effectGrid?.Dispose();
                effectGrid = null;
                effectPauseTimer?.Stop();
                effectPauseTimer = null;
            });
        }

        // 演出を止める／動かす行。演出の選び方より上に置き、編集の途中で止められるようにする。
        AddEffectPauseBar();

        // 演出のサムネイル一覧。タブを開いたまま演出を次々に試せる。
        StackPanel section = AddSection("演出を選ぶ", null);
        var categories = WorldEffectCatalog.Categories;
        var categoryBox = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // Index 0 is the pinned entry, so the category at list position k sits at box index k + 1.
        categoryBox.Items.Add(PinnedCategoryLabel()); // 先頭はどの分類にも属さないピン留め
        foreach (var category in categories)
        {
            categoryBox.Items.Add(WorldEffectCatalog.CategoryName(category)
                + $"（{WorldEffectCatalog.InCategory(category).Count()} 種）");
        }
        // Set before the SelectionChanged handler is attached below, so this does not call
        // SetEntries. A category at list position 2 gives index 3; a category not in the list
        // gives IndexOf -1, which clamps to 0 and then becomes index 1, the first real category.
        categoryBox.SelectedIndex = 1 + Math.Max(0, IndexOf(categories, item.Info.Category));
        section.Children.Add(categoryBox);

        var grid = new WorldEffectThumbnailGrid();
        // Kept in a field so the next rebuild or the close handler can dispose it.
        effectGrid = grid;
        grid.Sheet.Selected = item.Effect;
        grid.Sheet.ShowPins = true;
        grid.Sheet.SetPinned(PinnedEffects());
        section.Children.Add(grid.Element);
        TextBlock pinHint = EffectNote("ピン留めした演出はまだありません。サムネイルにカーソルを載せ、右上のピンを押すとここに並びます。");
        section.Children.Add(pinHint);
        // Held in a field because UpdateEffectCaption rewrites it whenever the effect changes.
        effectCaption = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.TextSecondary
        };
        section.Children.Add(effectCaption);
        UpdateEffectCaption(item);
        UpdateEffectControls(item);

        categoryBox.SelectionChanged += (_, _) =>
        {
            // Replacing the pinned label can clear the selection (-1); the pin handler restores it.
            if (categoryBox.SelectedIndex < 0) return;
            // Index 0 loads the pinned list, and index k loads categories[k - 1]. ToList hands the
            // grid a fixed list.
            grid.Sheet.SetEntries((
                categoryBox.SelectedIndex == 0
                    ? PinnedEffects()
                    : WorldEffectCatalog.InCategory(categories[categoryBox.SelectedIndex - 1])).ToList());
        };
        // The index is a cell position in the grid's current Entries, so it is resolved against
        // Entries before the pin list changes.
        grid.PinInvoked += index =>
        {
            // Creates the stored effect setting on first use, so pinnedEffects always has an owner
            // to write to.
            var setting = EffectItemSetting();
            // The grid reports a cell index; Toggle gives the new pin list (as in the effect picker).
            setting.pinnedEffects = WorldEffectPins.Toggle(setting.pinnedEffects, grid.Sheet.Entries[index]);
            AppLog.Info("effect.settings", $"pins: {WorldEffectPins.Known(setting.pinnedEffects).Count}");
            AppSetting.RequestSave();
            // Refreshes only the pin markers; the entries shown stay as they are.
            grid.Sheet.SetPinned(PinnedEffects());
            // The pinned label carries a count, so it is replaced in place to stay in step with
            // the pins. Replacing it can clear the selection, so the index is saved and restored.
            int selected = categoryBox.SelectedIndex;
            // Setting SelectedIndex fires SelectionChanged, which reloads the entries for the same
            // index.
            categoryBox.Items[0] = PinnedCategoryLabel();
            categoryBox.SelectedIndex = selected;
        };
        // The effect is set first because the caption, speed, parameter and look panels all read
        // item.Info. Control enablement is updated after the rebuild, and the draft is applied
        // last.
        grid.Invoked += index =>
        {
            item.Effect = grid.Sheet.Entries[index];
            UpdateEffectCaption(item);
            FillEffectSpeed(item);
            FillEffectParameters(item);
            FillEffectLook(item);
            UpdateEffectControls(item);
            ApplyDraftImmediately();
        };

        StackPanel motion = AddSection("動き", null);
        // Turning sync on or off re-enables the sync-only controls at once and applies the draft.
        AddToggle("BGMに同期する", item.SyncToBgm,
            value => { item.SyncToBgm = value; UpdateEffectControls(item); ApplyDraftImmediately(); }, motion);
        motion.Children.Add(EffectNote(
            "ON: BGM が流れている間だけ表示し、曲の拍（BPM）に合わせて動かします。曲が止まると消えます。\n" +
            "OFF: 曲に関係なく、いつも一定の速さで流します（背景の星空や天候に）。"));

        // An empty host that FillEffectSpeed fills; it is cleared and refilled whenever the effect
        // changes.
        effectSpeedPanel = new StackPanel { Spacing = 8 };
        motion.Children.Add(effectSpeedPanel);
        FillEffectSpeed(item);
        // Controls in this list are enabled only while SyncToBgm is on.
        effectSyncOnlyControls.Add(
            AddSlider("拍の頭で強める（BGMに同期するとき）", item.BeatReact * 100, 0, 100,
                v => { item.BeatReact = (float)(v / 100); ApplyDraftImmediately(); }, motion, "%"));
        effectSyncOnlyControls.Add(
            AddToggle("音量に合わせて明滅させる（BGMに同期するとき）", item.VolumeReact, v =>
            {
                item.VolumeReact = v;
                ApplyDraftImmediately();
            }, motion));
        // Each choice index is cast straight to the band enum, so these labels must stay in the
        // enum's numeric order.
        effectSyncOnlyControls.Add(
            AddChoice("明滅で見る帯域", new[]
            {
                WorldMovingLightItemState.BandDisplayName(WorldMovingLightBand.Low),
                WorldMovingLightItemState.BandDisplayName(WorldMovingLightBand.MidLow),
                WorldMovingLightItemState.BandDisplayName(WorldMovingLightBand.MidHigh),
                WorldMovingLightItemState.BandDisplayName(WorldMovingLightBand.High),
                WorldMovingLightItemState.BandDisplayName(WorldMovingLightBand.Full)
            }, (int)item.ReactBand, v =>
            {
                item.ReactBand = (WorldMovingLightBand)v;
                ApplyDraftImmediately();
            }, motion));

        StackPanel options = AddSection("この演出の設定", null);
        effectParameterPanel = new StackPanel { Spacing = 8 };
        options.Children.Add(effectParameterPanel);
        FillEffectParameters(item);

        StackPanel look = AddSection("見た目", null);
        effectLookPanel = new StackPanel { Spacing = 8 };
        look.Children.Add(effectLookPanel);
        FillEffectLook(item);
    }

    /// <summary>
    /// Returns without doing anything until AddEffectSettings has created the host.
    /// </summary>
    private void FillEffectSpeed(WorldEffectItemState item)
    {
        StackPanel host = effectSpeedPanel;
        if (host == null) return;
        host.Children.Clear();
        // NearestSpeed snaps a stored speed that is not in the list onto one that is; if it is
        // still not found, Max turns the -1 into the first entry.
        AddChoice("速さ", WorldEffectItemState.Speeds.Select(WorldEffectItemState.SpeedText).ToArray(),
            Math.Max(0, Array.IndexOf(WorldEffectItemState.Speeds, WorldEffectItemState.NearestSpeed(item.Speed))),
            value =>
            {
                // Clamp keeps an out-of-range choice index inside the Speeds array.
                item.Speed = WorldEffectItemState.Speeds[Math.Clamp(value, 0, WorldEffectItemState.Speeds.Length - 1)];
            }, host);
    }

    /// <summary>色と発光（周りへにじむ光）の行を作る。見た目の行は演出ごとなので演出を
    /// 選び直したら作り直し、演出ごとの記憶から値も戻す（<see cref="FillEffectParameters"/>）。</summary>
    private void FillEffectLook(WorldEffectItemState item)
    {
        StackPanel host = effectLookPanel;
        if (host == null) return;
        host.Children.Clear();
        // Cleared together with the host, so the list holds only the colour controls built below.
        effectFixedColorControls.Clear();
        WorldEffectInfo info = item.Info;
        host.Children.Add(EffectNote("「" + info.DisplayName
            + "」の見た目です。速さ・合成方法・発光も含めて演出ごとに覚えます。"));
        // Blend and bloom are read and written through info, so each effect keeps its own values.
        WorldEffectBlend blend = item.Blend(info);
        // A blend that has no matching choice gives FindIndex -1, which falls back to the first
        // choice.
        AddChoice("合成方法", EffectBlendChoices.Select(choice => choice.Label).ToArray(),
            Math.Max(0, Array.FindIndex(EffectBlendChoices, choice => choice.Blend == blend)), value =>
            {
                item.SetBlend(info, EffectBlendChoices[Math.Clamp(value, 0, EffectBlendChoices.Length - 1)].Blend);
            }, host);
        AddSlider("発光（周りへにじむ光）", item.Bloom(info) * 100, 0, 100,
            value => { item.SetBloom(info, (float)(value / 100)); }, host, "%");
        // 10–300 % maps to 0.1–3.0; a slider value of 150 stores 1.5.
        AddSlider("量", item.Amount * 100, 10, 300, value => { item.Amount = (float)(value / 100); }, host, "%");
        AddSlider("大きさ", item.Size * 100, 25, 300, value => { item.Size = (float)(value / 100); }, host, "%");
        // The slider shows transparency, which is 1 − Opacity: an opacity of 0.8 shows 20. The 95
        // % cap keeps opacity at or above 0.05 through this slider.
        AddSlider("透明度", (1 - item.Opacity) * 100, 0, 95, value => { item.Opacity = 1 - (float)(value / 100); }, host, "%");
        // The array's order sets the choice indexes used for both display and storage.
        WorldEffectColorMode[] modes =
        {
            WorldEffectColorMode.Effect, WorldEffectColorMode.Mood, WorldEffectColorMode.Fixed, WorldEffectColorMode.Rainbow
        };
        // A mode not in the array falls back to index 0, the Effect mode.
        AddChoice("色", modes.Select(WorldEffectItemState.ColorModeDisplayName).ToArray(), Math.Max(0, Array.IndexOf(modes, item.ColorMode)), value =>
        {
            item.ColorMode = modes[Math.Clamp(value, 0, modes.Length - 1)];
            // Changing the mode immediately enables or disables the two fixed colour pickers.
            UpdateEffectControls(item);
        }, host);
        // These pickers are enabled only when ColorMode is Fixed.
        effectFixedColorControls.Add(AddColor("色 1", item.Color1, value =>
        {
            item.Color1 = value;
        }, allowTransparent: false, host));
        effectFixedColorControls.Add(AddColor("色 2", item.Color2, value =>
        {
            item.Color2 = value;
        }, allowTransparent: false, host));
        // Sets the enabled state of the controls just created to match the current mode.
        UpdateEffectControls(item);
    }

    /// <summary>演出を止める／動かす行。</summary>
    private void AddEffectPauseBar()
    {
        // The icon and label are filled in by PauseButton.Refresh, not here.
        var icon = new FontIcon { FontFamily = IconGlyphs.FontFamily, FontSize = UiStyles.Size(TextRole.Body) };
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var button = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { icon, label }
            },
            Padding = new Thickness(18, 8, 22, 8),
            MinWidth = 140
        };
        var status = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrushes.TextSecondary
        };
        // The Auto column fits the button, and the star column gives the status text the rest of
        // the width so it can wrap.
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(status, 1);
        row.Children.Add(button);
        row.Children.Add(status);

        // The row's state and handlers are kept in PauseButton.
        var pause = new PauseButton { owner = this, icon = icon, label = label, status = status, button = button };
        button.Click += pause.OnClick;
        pause.Refresh();
        // Inserted at index 0 so the row sits above every section added after it.
        form.Children.Insert(0, row);

        // Calls pause.OnTick every 500 ms until the next rebuild or the window's close handler
        // stops it.
        effectPauseTimer = DispatcherQueue.CreateTimer();
        effectPauseTimer.Interval = TimeSpan.FromMilliseconds(500);
        effectPauseTimer.Tick += pause.OnTick;
        effectPauseTimer.Start();
    }

    private static AppSetting.EffectItemSetting EffectItemSetting()
    {
        AppSetting setting = AppSetting.Instance;
        // Creates the setting with ??= when it is missing, so callers never get null.
        return setting.effectItemSetting ??= new AppSetting.EffectItemSetting();
    }

    /// <summary>
    /// The pinned view and the count in the pinned label both use this list, so they show the same
    /// number.
    /// </summary>
    private static List<WorldEffectKind> PinnedEffects() => WorldEffectPins.Known(EffectItemSetting().pinnedEffects);

    /// <summary>分類の先頭に並べるピン留めの表示名（ピンの数つき）。</summary>
    private static string PinnedCategoryLabel() => $"ピン留め（{PinnedEffects().Count} 種）";

    /// <summary>
    /// A linear search that returns -1 when the value is absent; the caller clamps that to 0.
    /// </summary>
    private static int IndexOf(IReadOnlyList<WorldEffectCategory> list, WorldEffectCategory value)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] == value) return i;
        }
        return -1;
    }

    private static TextBlock EffectNote(string text)
    {
        TextBlock note = UiStyles.Text(text, TextRole.Caption);
        note.TextWrapping = TextWrapping.Wrap;
        return note;
    }

    private void UpdateEffectCaption(WorldEffectItemState item)
    {
        // Returns without doing anything until AddEffectSettings has created the caption.
        if (effectCaption == null) return;
        WorldEffectInfo info = item.Info;
        effectCaption.Text = $"{info.DisplayName}（{WorldEffectCatalog.CategoryName(info.Category)}）: {info.Description}";
    }

    private void UpdateEffectControls(WorldEffectItemState item)
    {
        // The two lists are refilled on rebuilds, so this touches only the controls that are
        // currently shown.
        foreach (Control control in effectSyncOnlyControls) control.IsEnabled = item.SyncToBgm;
        foreach (Control control in effectFixedColorControls) control.IsEnabled = item.ColorMode == WorldEffectColorMode.Fixed;
    }

    /// <summary>この演出に効く設定を並べる。</summary>
    private void FillEffectParameters(WorldEffectItemState item)
    {
        StackPanel host = effectParameterPanel;
        if (host == null) return;
        host.Children.Clear();
        WorldEffectInfo info = item.Info;
        host.Children.Add(EffectNote("「" + info.DisplayName + "」の設定です。演出ごとに覚えておくので、別の演出に切り替えて戻っても残ります。"));
        foreach (WorldEffectParameter parameter in info.Parameters)
        {
            // Each parameter is stored as a float, whatever kind of control shows it.
            float current = item.Parameter(parameter);
            switch (parameter.Kind)
            {
                case WorldEffectParameterKind.Toggle:
                    // Stored as 1 or 0 and read as on at 0.5 or above, so a stored 0.7 shows as
                    // on.
                    AddToggle(parameter.Label, current >= 0.5f, value =>
                    {
                        item.SetParameter(parameter, value ? 1f : 0f);
                    }, host);
                    break;
                case WorldEffectParameterKind.Choice:
                    // The float is truncated to a choice index, so 2.0 selects the third choice. A
                    // null Choices gives an empty list.
                    AddChoice(parameter.Label, parameter.Choices ?? Array.Empty<string>(), (int)current, value =>
                    {
                        item.SetParameter(parameter, value);
                    }, host);
                    break;
                default:
                    // Uses the parameter's own Min, Max and Suffix; the value is stored without
                    // scaling.
                    AddSlider(parameter.Label, current, parameter.Min, parameter.Max, value =>
                    {
                        item.SetParameter(parameter, (float)value);
                    }, host, parameter.Suffix);
                    break;
            }
        }
        var reset = new Button { Content = "この演出の設定と見た目を既定に戻す", HorizontalAlignment = HorizontalAlignment.Left };
        // Reset also covers speed and look, so all three panels are rebuilt from the reset values.
        // Rebuilding the parameters replaces this button with a new one.
        reset.Click += (_, _) =>
        {
            item.ResetParameters(info);
            FillEffectParameters(item);
            FillEffectSpeed(item);
            FillEffectLook(item);
            UpdateEffectControls(item);
            ApplyDraftImmediately();
        };
        host.Children.Add(reset);
    }

    /// <summary>演出の系統の選び方（曲ごとに自動・系統を固定・そろえない）。</summary>
    private void AddMvFamilyChoice(WorldMvLyricsItemState item, Panel host)
    {
        IReadOnlyList<WorldMvLyricsFamily> families = WorldMvLyricsCatalog.Families;
        // The list is laid out as: index 0 is automatic, indexes 1 to N are the families, and
        // index N + 1 is mixed.
        var names = new List<string> { "曲ごとに自動（1 曲を 1 つの系統で通す）" };
        foreach (WorldMvLyricsFamily family in families)
            names.Add(WorldMvLyricsCatalog.FamilyDisplayName(family)
                + "（" + WorldMvLyricsCatalog.FamilyDescription(family) + "）");
        int mixed = names.Count;
        names.Add("そろえない（行ごとに全部の演出から選ぶ）");
        // With three families and FixedFamily set to families[1], the loop sets selected to 2.
        // With UnifyFamily false and no fixed family, selected is 4, the mixed entry.
        int selected = item.UnifyFamily || item.FixedFamily != WorldMvLyricsFamily.None ? 0 : mixed;
        for (int i = 0; i < families.Count; i++) if (families[i] == item.FixedFamily) selected = i + 1;

        mvFamilyPanel = new StackPanel { Spacing = 4 };
        StackPanel panel = mvFamilyPanel;
        AutomationProperties.SetName(AddChoice("演出の系統", names, selected, index =>
        {
            // The reverse mapping: 1 to N fixes that family, while both 0 and mixed clear it.
            // UnifyFamily is false only for mixed, so automatic is stored as no family with
            // UnifyFamily true.
            item.FixedFamily = index >= 1 && index <= families.Count
                ? families[index - 1] : WorldMvLyricsFamily.None;
            item.UnifyFamily = index != mixed;
        }, panel), "演出の系統");
        panel.Children.Add(MvCaption("系統をそろえると、1 曲の中で作風がばらつきません。書体の自動選択も系統に合わせます\n" +
            "「使う演出」で大きく絞ってある系統（残り 4 種以下）は選ばれません"));
        host.Children.Add(panel);
    }

    /// <summary>おすすめの書体の行。足りない分を取る入り口も置く。</summary>
    private void AddMvRecommendedFonts(WorldMvLyricsItemState item, Panel host)
    {
        mvRecommendedButton = MvRowButton("そろえる…");
        mvRecommendedButton.Click += (_, _) => FetchMvRecommendedFonts(item);
        host.Children.Add(MvActionRow("おすすめの書体", out mvRecommendedState, mvRecommendedButton));
        host.Children.Add(MvCaption("演出の系統ごとに決めてある書体です。"
            + "自動選択は、このうち手元にあるものから曲ごとに選びます"));
        RefreshMvRecommendedFonts();
    }

    /// <summary>おすすめの書体の行（手元に揃っている数と、足りない分を取る入り口）を
    /// 実際に足りない数で作り直す。</summary>
    private void RefreshMvRecommendedFonts()
    {
        // Returns without doing anything until the row exists, because both the status text and
        // the button are needed.
        if (mvRecommendedState == null || mvRecommendedButton == null) return;
        IReadOnlyList<string> recommended = WorldMvLyricsCatalog.AllRecommendedFonts();
        // AppFonts.IsAvailable decides which recommended fonts count as present.
        int available = recommended.Count(AppFonts.IsAvailable);
        string state = available >= recommended.Count
            ? $"{recommended.Count} 種すべて手元にあります"
            : $"{available} / {recommended.Count} 種が手元にあります";
        // The text is written only when it differs from what is shown.
        if (mvRecommendedState.Text != state) mvRecommendedState.Text = state;
        // Enabled only when some fonts are missing and no fetch is running.
        mvRecommendedButton.IsEnabled = available < recommended.Count && !mvRecommendedFetching;
    }

    /// <summary>おすすめの書体を一度にそろえる。</summary>
    private async void FetchMvRecommendedFonts(WorldMvLyricsItemState item)
    {
        // Stops a second fetch from starting. The flag is set before the refresh so the button is
        // disabled during the download.
        if (mvRecommendedFetching) return;
        mvRecommendedFetching = true;
        RefreshMvRecommendedFonts();
        try
        {
            FontDownloadDialog.BatchResult batch = await FontDownloadDialog.EnsureFamiliesAsync(
                Content?.XamlRoot, WorldMvLyricsCatalog.AllRecommendedFonts(),
                "MV 風歌詞のおすすめの書体",
                "演出の系統ごとのおすすめの書体のうち、手元に無い {0} 種を取得しますか。"
                + "取得すると、曲ごとに系統に合う書体へ自動で変わります。");
            await Task.Yield();
            AppLog.Info("font",
                $"MV 風歌詞のおすすめの書体: 手元 {batch.Available.Count} / 断られた {batch.Declined.Count} / "
                + $"失敗 {batch.Failed.Count} / 配布なし {batch.NotDistributed.Count}");
        }
        catch (Exception ex)
        {
            AppLog.Warn("WorldItemSettings", "recommended font download failed", ex);
        }
        finally
        {
            // Cleared in finally so a failed download still re-enables the button.
            mvRecommendedFetching = false;
        }
        // The window may have closed during the await, so the refresh is skipped if it has.
        if (mvSettingsClosed || Content?.XamlRoot == null) return;
        mvFontListGeneration = -1;   // 取り直せたものを一覧に出すため数え直す
        RefreshMvFontSelection(item);
        RefreshMvRecommendedFonts();
    }

    /// <summary>演出か書体の選択が 0 個のまま（選び終わっていない）か。</summary>
    private bool MvSelectionIncomplete => mvEffectChoice is { Count: 0 } || mvFontChoice is { Count: 0 };

    /// <summary>「使う演出」の行。選ぶのは別の窓（<see cref="WorldMvLyricsSelectionWindow"/>）。</summary>
    private void AddMvEffectSelection(WorldMvLyricsItemState item, Panel host)
    {
        mvEffectChoice = null;
        // Taken once per window. If effects were added after the last save it records
        // EffectsKnown; otherwise it records int.MaxValue.
        if (!mvEffectFirstNewTaken)
        {
            mvEffectFirstNewTaken = true;
            mvEffectFirstNew = item.EffectsAddedSinceSaved > 0 ? item.EffectsKnown : int.MaxValue;
        }
        mvSampleText = CurrentMvSample(item);
        host.Children.Add(MvSelectionRow("使う演出", out mvEffectCount, () => OpenMvEffectWindow(null)));
        mvEffectCaption = MvCaption("");
        host.Children.Add(mvEffectCaption);
        // 保存の後に追加された演出の件数と、それだけを見る入り口。
        mvEffectAddedText = MvCaption("");
        mvEffectAddedText.VerticalAlignment = VerticalAlignment.Center;
        mvEffectAddedText.Margin = new Thickness(0);
        var addedOpen = new HyperlinkButton { Content = "見る", Padding = new Thickness(4, 0, 4, 0) };
        addedOpen.Click += (_, _) => OpenMvEffectWindow(WorldMvLyricsSelectionFilter.Added);
        mvEffectAddedPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, -2, 0, 4)
        };
        mvEffectAddedPanel.Children.Add(mvEffectAddedText);
        mvEffectAddedPanel.Children.Add(addedOpen);
        host.Children.Add(mvEffectAddedPanel);
        // Shown in the danger colour as the warning for an empty selection.
        mvEffectEmpty = MvCaption(MvEffectEmptyText);
        mvEffectEmpty.Foreground = ThemeBrushes.Danger;
        host.Children.Add(mvEffectEmpty);
        RefreshMvEffectSelection(item);
    }

    private void OpenMvEffectWindow(WorldMvLyricsSelectionFilter? filter)
    {
        // Does nothing after the settings window closes or when the draft is not an MV-lyrics
        // item.
        if (mvSettingsClosed || draft is not WorldMvLyricsItemState item) return;
        WorldMvLyricsSelectionWindow? window = mvEffectWindow;
        // An open selection window is reused, and its handlers are attached only when it is
        // created.
        if (window == null)
        {
            window = new WorldMvLyricsSelectionWindow(WorldMvLyricsSelectionKind.Effects);
            window.Toggled += index => ToggleMvEffect(item, index);
            window.AllRequested += () => SetMvEffectChoice(item, WorldMvLyricsCatalog.Effects);
            window.NoneRequested += () => SetMvEffectChoice(item, Array.Empty<WorldMvLyricsEffect>());
            // 0 個の状態で窓を閉じさせない。
            window.CloseBlocked = () => mvEffectChoice is { Count: 0 };
            // The closed handler clears mvEffectWindow only if the field still points to this
            // window, so a newer window is not lost.
            WorldMvLyricsSelectionWindow opened = window;
            WindowEventHooks.AddClosed(window, () =>
            {
                if (ReferenceEquals(mvEffectWindow, opened)) mvEffectWindow = null;
            });
            mvEffectWindow = window;
            mvSampleText = CurrentMvSample(item);
            PushMvEffectWindow(item);
            if (!window.HasSavedPosition) window.PlaceBeside(this, mvFontWindow != null);
        }
        // A filter is applied to a reused window too.
        if (filter is { } choice) window.SetFilter(choice);
        window.Activate();
    }

    private void ToggleMvEffect(WorldMvLyricsItemState item, int index)
    {
        IReadOnlyList<WorldMvLyricsEffect> effects = WorldMvLyricsCatalog.Effects;
        // The uint cast rejects negative and too-large indexes in one comparison; -1 becomes
        // 4294967295, which is never below Count.
        if ((uint)index >= (uint)effects.Count) return;
        // Starts from the pending empty set if there is one; otherwise it starts from the effects
        // the item has switched on.
        var next = mvEffectChoice ?? new HashSet<WorldMvLyricsEffect>(effects.Where(item.IsEffectOn));
        // Remove returns false when the effect is absent, and the effect is then added, so one
        // call flips it.
        if (!next.Remove(effects[index])) next.Add(effects[index]);
        SetMvEffectChoice(item, next);
    }

    /// <summary>選択を変える。0 個でなければ <c>item</c> のマスクへすぐ送る。</summary>
    private void SetMvEffectChoice(WorldMvLyricsItemState item, IEnumerable<WorldMvLyricsEffect> effects)
    {
        // Copies the input, so later changes to the caller's collection do not reach
        // mvEffectChoice.
        var next = new HashSet<WorldMvLyricsEffect>(effects);
        if (next.Count == 0)
        {
            // 0 個を正式なマスクにして曲を止めない。途中の選択は画面に残し、正式な
            // マスクは直前の選択のままにする。
            mvEffectChoice = next;
        }
        else
        {
            // A non-empty choice is written to the item at once, and the pending set is dropped.
            mvEffectChoice = null;
            item.SetEffectsOn(next);
            ApplyDraftImmediately();
        }
        // The error text is cleared only when the font choice is not empty either.
        if (!MvSelectionIncomplete) error.Text = "";
        RefreshMvEffectSelection(item);
    }

    /// <summary>
    /// The pending set, when there is one, overrides the item's mask.
    /// </summary>
    private bool IsMvEffectOn(WorldMvLyricsItemState item, WorldMvLyricsEffect effect) => mvEffectChoice?.Contains(effect) ?? item.IsEffectOn(effect);

    private string MvEffectCountText(WorldMvLyricsItemState item)
    {
        // While an empty selection is pending this shows 0, not the item's saved count.
        int selected = mvEffectChoice?.Count ?? WorldMvLyricsCatalog.CountOf(item.EnabledEffectMask);
        return $"{selected} / {WorldMvLyricsCatalog.Effects.Count} 種";
    }
}
