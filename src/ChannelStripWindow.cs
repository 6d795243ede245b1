/*
 * Builds the auto-setup result panels and runs the navigation rail and width-based layout for the
 * channel strip window. BuildReady and BuildFailed add controls to autoSetupBody from a
 * MicAutoSetupStatus, and their buttons and checkboxes send choices to the shared
 * MicAutoSetupController instance before the window reloads controls and badges from settings.
 * CreateNavItem records each rail entry in navSwitches, navValueTexts and navLabels.
 * RefreshNavBadges, ShowPage and ApplyWindowWidth later read those collections. ApplyWindowWidth
 * rearranges the layout only when the width crosses a threshold, tracked in railIsShort,
 * graphsBesideKnobs and bandsInOneRow.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

public sealed partial class ChannelStripWindow : Window
{
    /// <summary>
    /// Adds the result view to autoSetupBody without removing any children already there, in this
    /// order: header, before/after compare toggles, warnings, verification notes, one block per
    /// stage, then the apply and cancel buttons.
    /// </summary>
    private void BuildReady(MicAutoSetupStatus s)
    {
        var panel = autoSetupBody;
        var result = s.Result;
        panel.Children.Add(UiStyles.WithRole(new TextBlock
        {
            Text = "おまかせの結果 (" + MicAutoSetupValues.StyleLabel(result.Style) + ")",
            TextWrapping = TextWrapping.Wrap,
        }, TextRole.SectionHeader));

        // 前/後を切り替えて比べる。答えはまだ保存しない
        var compare = new Grid { ColumnSpacing = 6 };
        // Two equal star columns, so the before and after toggles each take half the row.
        compare.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        compare.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Exactly one toggle starts checked. With PreviewAfter false, "前" is checked and "後" is
        // not.
        var before = new ToggleButton
        {
            Content = "前",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 36,
            IsChecked = !s.PreviewAfter,
        };
        var after = new ToggleButton
        {
            Content = "後 (おまかせ)",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 36,
            IsChecked = s.PreviewAfter,
        };
        // The click handlers only tell the controller which sound to preview. They do not set
        // either toggle's IsChecked.
        before.Click += (_, _) => MicAutoSetupController.Instance.SetPreview(false);
        after.Click += (_, _) => MicAutoSetupController.Instance.SetPreview(true);
        // The after toggle goes to column 1. The before toggle stays in the default column 0.
        Grid.SetColumn(after, 1);
        compare.Children.Add(before);
        compare.Children.Add(after);
        panel.Children.Add(compare);
        panel.Children.Add(Caption("話しながら「前」「後」を切り替えて比べてください。まだ保存していません (相手にも今の音が届きます)。"));

        // One non-closable warning bar per warning string, so it stays visible for as long as the
        // panel exists.
        foreach (var warning in result.Warnings)
        {
            panel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Warning,
                Message = warning,
            });
        }

        // Verification failures use Informational severity, a step below the warnings above.
        foreach (var issue in result.Verify.Failed)
        {
            panel.Children.Add(new InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = InfoBarSeverity.Informational,
                Message = issue,
            });
        }

        // Each change becomes a small stack: a label or checkbox, a value caption, and a reason
        // caption when a reason exists.
        foreach (var change in result.Changes)
        {
            var line = new StackPanel { Spacing = 2 };
            // The initial check state comes from the Adopted set. Stages in HandEdited get a
            // suffix on their label, whether or not they changed.
            var adopted = s.Adopted.Contains(change.Stage);
            var banked = s.HandEdited.Contains(change.Stage) ? " (手で調整しています)" : "";
            // Only changed stages can be adopted or dropped. Unchanged stages get plain text and
            // only their AfterText.
            if (change.Changed)
            {
                var check = new CheckBox
                {
                    Content = MicAutoSetupValues.StageLabel(change.Stage) + banked,
                    IsChecked = adopted,
                };
                // The stage value is read once here, so each pair of handlers sends the stage of
                // its own row.
                var stage = change.Stage;
                // Checking a box calls SetAdopted(stage, true) and unchecking calls
                // SetAdopted(stage, false). Nothing else on the panel is updated here.
                check.Checked += (_, _) => MicAutoSetupController.Instance.SetAdopted(stage, true);
                check.Unchecked += (_, _) => MicAutoSetupController.Instance.SetAdopted(stage, false);
                line.Children.Add(check);
                line.Children.Add(Caption(change.BeforeText + " → " + change.AfterText));
            }
            else
            {
                // そのままの段はチェックを出さない
                line.Children.Add(UiStyles.WithRole(new TextBlock
                {
                    Text = MicAutoSetupValues.StageLabel(change.Stage) + banked + " — 変更なし",
                    TextWrapping = TextWrapping.Wrap,
                }, TextRole.Body));
                line.Children.Add(Caption(change.AfterText));
            }

            // Reason is read with Length, so it is expected to be non-null. An empty string adds
            // no caption.
            if (change.Reason.Length > 0)
            {
                line.Children.Add(Caption(change.Reason));
            }

            panel.Children.Add(line);
        }

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Apply is enabled from the Adopted count at build time. With zero adopted stages it
        // starts disabled, and the checkbox handlers above do not change IsEnabled.
        var apply = new Button { Content = "適用", IsEnabled = s.Adopted.Count > 0 };
        // The `as` cast yields null if the resource is not a Style, which leaves the button with
        // its default look.
        apply.Style = Application.Current.Resources["AccentButtonStyle"] as Style;
        apply.Click += (_, _) =>
        {
            // After Apply, autoSetupRenderedKey is reset to empty. Cancel does not reset it. Both
            // paths then reload the controls and the rail badges from settings.
            MicAutoSetupController.Instance.Apply();
            autoSetupRenderedKey = "";
            // Controls are reloaded before the badges. RefreshNavBadges reads the strip settings
            // directly.
            RefreshControlsFromSettings();
            RefreshNavBadges();
        };
        var cancel = new Button { Content = "やめる (元のまま)" };
        cancel.Click += (_, _) =>
        {
            MicAutoSetupController.Instance.Cancel();
            RefreshControlsFromSettings();
            RefreshNavBadges();
        };
        buttons.Children.Add(apply);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
    }

    /// <summary>
    /// Shows the error text from the status in a non-closable error bar, with retry and close
    /// buttons below it.
    /// </summary>
    private void BuildFailed(MicAutoSetupStatus s)
    {
        var panel = autoSetupBody;
        panel.Children.Add(new InfoBar
        {
            IsOpen = true,
            IsClosable = false,
            Severity = InfoBarSeverity.Error,
            Title = "決められませんでした",
            Message = s.Error,
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var retry = new Button { Content = "もう一度測る" };
        retry.Style = Application.Current.Resources["AccentButtonStyle"] as Style;
        retry.Click += (_, _) =>
        {
            // The failed run is dismissed before the new Start. The retry reuses the failed run's
            // style and the window's autoSetupMuteSend value.
            MicAutoSetupController.Instance.Dismiss();
            // When Start returns false, its out error is passed to ShowAutoSetupError.
            if (!MicAutoSetupController.Instance.Start(s.Style, autoSetupMuteSend, out var e))
            {
                ShowAutoSetupError(e);
            }
        };
        var close = new Button { Content = "閉じる" };
        close.Click += (_, _) => MicAutoSetupController.Instance.Dismiss();
        row.Children.Add(retry);
        row.Children.Add(close);
        panel.Children.Add(row);
    }

    /// <summary>
    /// Shared wrapping caption text used by both builders.
    /// </summary>
    private static TextBlock Caption(string text)
    {
        return UiStyles.WithRole(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, TextRole.Caption);
    }

    /// <summary>
    /// These are expression-bodied properties, so every read calls Follow or InstrumentBrush again
    /// instead of keeping a brush.
    /// </summary>
    private static SolidColorBrush CurveSurfaceBrush => ThemeBrushes.Follow("MeterBackgroundBrush");

    private static SolidColorBrush CurveGridBrush => ThemeBrushes.Follow("MeterGridBrush");

    private static SolidColorBrush CurveZeroBrush => ThemeBrushes.Follow("MeterStrokeBrush");

    private static SolidColorBrush CurveLineBrush => ChartPalette.InstrumentBrush(ChartRole.Text);

    private static SolidColorBrush CurveLabelBrush => ChartPalette.InstrumentBrush(ChartRole.TextMuted);

    /// <summary>
    /// band must be a valid index into BandRoles. The handle and the header use the same role,
    /// through InstrumentBrush and Brush respectively.
    /// </summary>
    internal static SolidColorBrush BandHandleBrush(int band) => ChartPalette.InstrumentBrush(BandRoles[band]);

    internal static SolidColorBrush BandHeaderBrush(int band) => ChartPalette.Brush(BandRoles[band]);

    /// <summary>
    /// isSelf matches only Self. isAnySelf also accepts SelfBroadcastForMonitor. isMaster accepts
    /// the three master targets.
    /// </summary>
    private bool isSelf => target == StripTarget.Self;
    private bool isAnySelf => target == StripTarget.Self
        || target == StripTarget.SelfBroadcastForMonitor;
    private bool isMaster => target == StripTarget.BroadcastMaster
        || target == StripTarget.SendMaster
        || target == StripTarget.MutedMaster;

    /// <summary>
    /// Every target other than BroadcastMaster and SendMaster, including non-master targets, maps
    /// to the Monitor role.
    /// </summary>
    private ChannelStripSettings.StripRole MasterRole => target switch
    {
        StripTarget.BroadcastMaster => ChannelStripSettings.StripRole.Broadcast,
        StripTarget.SendMaster => ChannelStripSettings.StripRole.Send,
        _ => ChannelStripSettings.StripRole.Monitor,
    };

    /// <summary>編集するマスターが、モニターマスターの設定をそのまま使う送りか</summary>
    private bool UsesMonitorMaster()
    {
        // Only the broadcast and send masters can follow the monitor master. Every other target
        // returns false.
        var s = AppSetting.Instance.sessionSetting;
        return target switch
        {
            StripTarget.BroadcastMaster => s.broadcastUsesMonitorMasterStrip,
            StripTarget.SendMaster => s.sendUsesMonitorMasterStrip,
            _ => false,
        };
    }

    private void OnFollowMonitorChanged()
    {
        // Ignored while isApplying is true or before the checkbox exists.
        if (isApplying || followMonitorCheck == null)
        {
            return;
        }

        // IsChecked is nullable, and an indeterminate (null) state counts as off.
        var on = followMonitorCheck.IsChecked == true;
        var s = AppSetting.Instance.sessionSetting;
        // For targets other than the two sending masters no flag is written, but the refresh,
        // commit and menu update below still run.
        if (target == StripTarget.BroadcastMaster)
        {
            s.broadcastUsesMonitorMasterStrip = on;
        }
        else if (target == StripTarget.SendMaster)
        {
            s.sendUsesMonitorMasterStrip = on;
        }

        // Controls are reloaded first so they match the new flag, then the settings are committed,
        // then the main window's menu is updated.
        RefreshControlsFromSettings();
        Commit();
        RefreshOutputEffectMenu();
    }

    /// <summary>放送と送りの両方を、モニターマスターの設定をなぞる形にそろえる</summary>
    private void PushMonitorMasterToAll()
    {
        var s = AppSetting.Instance.sessionSetting;
        // Sets both follow flags. The monitor master's own values are not touched.
        s.broadcastUsesMonitorMasterStrip = true;
        s.sendUsesMonitorMasterStrip = true;
        Commit();
        RefreshOpenWindows();
        RefreshOutputEffectMenu();
    }

    /// <summary>メイン窓のプラグイン挿し口のメニューを更新する</summary>
    private static void RefreshOutputEffectMenu()
    {
        // Does nothing unless the main window's current page is an LSSS_Room.
        if (App.MainWindow?.CurrentPage is LSSS_Room room)
        {
            room.RefreshOutputEffectMenu();
        }
    }

    /// <summary>
    /// Lays out three columns: column 0 holds a mini switch or a blank spacer of the same width,
    /// column 1 the name, and column 2 an optional value text.
    /// </summary>
    private NavigationViewItem CreateNavItem(string label, string tag, string? shortLabel = null)
    {
        var name = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var content = new Grid { ColumnSpacing = 4 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(name, 1);

        // Tags that have a page ToggleSwitch count as effects and get an inline switch.
        var isEffect = PageSwitchOf(tag) != null;
        if (isEffect)
        {
            var toggle = new MiniSwitch(label) { Margin = new Thickness(-8, 0, 0, 0) };
            toggle.SetOn(IsSectionOn(tag));
            // スイッチを押しても開くページは変えない
            toggle.AddHandler(UIElement.TappedEvent, new TappedEventHandler((_, e) =>
            {
                e.Handled = true;
                var sw = PageSwitchOf(tag);
                if (sw != null)
                {
                    sw.IsOn = !sw.IsOn;
                }
            }), true);
            // Both dictionaries are keyed by tag, so a repeated tag replaces the earlier control.
            navSwitches[tag] = toggle;
            content.Children.Add(toggle);
        }
        else
        {
            // スイッチの代わりに同じ幅の空き欄を置く
            content.Children.Add(new Border { Width = NavSwitchSlotWidth, Margin = new Thickness(-8, 0, 0, 0) });
            // AutoSetup gets the spacer but no value text, so it has neither a switch nor a badge.
            if (tag != "AutoSetup")
            {
                var value = UiStyles.WithRole(new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 4, 0),
                }, TextRole.Caption);
                Grid.SetColumn(value, 2);
                content.Children.Add(value);
                // RefreshNavBadges fills every registered value text.
                navValueTexts[tag] = value;
            }
        }
        content.Children.Add(name);
        var item = new NavigationViewItem
        {
            Content = content,
            Tag = tag,
            Height = RailItemHeight,
        };
        AutomationProperties.SetName(item, label);
        // The short label defaults to the full label. When the two are equal, the narrow rail
        // shows no tooltip for that item.
        navLabels.Add((item, name, tag, label, shortLabel ?? label));
        return item;
    }

    /// <summary>ページに対応する有効スイッチ</summary>
    private ToggleSwitch? PageSwitchOf(string tag) => tag switch
    {
        "EQ" => enableSwitch,
        "Gate" => gateSwitch,
        "Enhancer" => enhancerSwitch,
        "DeEss" => deEssSwitch,
        "Comp" => compSwitch,
        "Delay" => delaySwitch,
        "Limiter" => limiterSwitch,
        "Reverb" => reverbSwitch,
        "NoiseSuppressor" => nsSwitch,
        "VoiceChanger" => vcSwitch,
        "PluginInsert" => pluginSwitch,
        _ => null,
    };

    /// <summary>節のスイッチが入っているか</summary>
    private bool IsSectionOn(string tag)
    {
        // Reports only whether the section's switch is on. VoiceChanger and NoiseSuppressor read
        // the session-wide mic settings and count only on the Self strip.
        var s = Strip();
        return tag switch
        {
            "EQ" => s.eqEnabled,
            "Gate" => s.gateEnabled,
            "Enhancer" => s.enhancerEnabled,
            "DeEss" => s.deEsserEnabled,
            "Comp" => s.compEnabled,
            "Delay" => s.delayEnabled,
            "Limiter" => s.limiterEnabled,
            "Reverb" => s.reverbEnabled,
            "VoiceChanger" => isSelf && AppSetting.Instance.sessionSetting.micVoiceChanger.enabled,
            "NoiseSuppressor" => isSelf && AppSetting.Instance.sessionSetting.micNoiseSuppressor.enabled,
            "PluginInsert" => HasPluginInsert && Pi().enabled,
            _ => false,
        };
    }

    /// <summary>節の値そのものが掛かっているか。数値が入っていてもスイッチが切れていれば掛かっていない</summary>
    private bool IsSectionActive(string tag)
    {
        // Stricter than IsSectionOn. A flat EQ curve counts as inactive. Reverb needs a send above
        // 0.0005, or a non-self strip that does not use the room. Pan counts only beyond 0.001, so
        // a pan of 0.0005 reads as centered. The plugin insert also needs at least one slot.
        var s = Strip();
        return tag switch
        {
            "EQ" => s.eqEnabled && !s.IsEqCurveFlat(),
            "Gate" => s.gateEnabled,
            "Enhancer" => s.enhancerEnabled,
            "DeEss" => s.deEsserEnabled,
            "Comp" => s.compEnabled,
            "Delay" => s.delayEnabled,
            "Limiter" => s.limiterEnabled,
            "Reverb" => s.reverbEnabled && (GetReverbSend() > 0.0005 || (!isAnySelf && !s.reverbUseRoom)),
            "Pan" => Math.Abs(s.pan) > 0.001f,
            "VoiceChanger" => isSelf && AppSetting.Instance.sessionSetting.micVoiceChanger.enabled,
            "NoiseSuppressor" => isSelf && AppSetting.Instance.sessionSetting.micNoiseSuppressor.enabled,
            "PluginInsert" => HasPluginInsert && Pi().enabled && Pi().slots.Count > 0,
            _ => false,
        };
    }

    private void RefreshNavBadges()
    {
        // Every value text shows the pan, whatever its tag. For example, with pan 0 the section is
        // inactive and shows "中央" in the secondary brush. A non-zero pan shows the PanBar format
        // in the accent brush.
        foreach (var (tag, text) in navValueTexts)
        {
            var on = IsSectionActive(tag);
            text.Text = on ? PanBar.FormatPan(Strip().pan) : "中央";
            text.Foreground = on
                ? ThemeBrushes.Follow("AccentTextFillColorPrimaryBrush")
                : ThemeBrushes.TextSecondary;
        }
        foreach (var (tag, toggle) in navSwitches)
        {
            toggle.SetOn(IsSectionOn(tag));
        }
        // Screen-reader names add " (有効)" or " (オフ)" for switch items and the current badge text
        // for value items. Other items keep the plain label.
        foreach (var (item, _, tag, label, _) in navLabels)
        {
            var state = navSwitches.ContainsKey(tag) ? " (" + (IsSectionOn(tag) ? "有効" : "オフ") + ")"
                : navValueTexts.TryGetValue(tag, out var value) ? " " + value.Text
                : "";
            AutomationProperties.SetName(item, label + state);
        }
    }

    private void ShowPage(string tag)
    {
        // Only the page whose key equals the tag is shown. An unknown tag collapses every page.
        foreach (var (key, page) in pages)
        {
            page.Visibility = key == tag ? Visibility.Visible : Visibility.Collapsed;
        }

        // The title is hidden on the AutoSetup page. If no nav entry matches the tag, the title
        // keeps its previous text.
        pageTitle.Visibility = tag == "AutoSetup" ? Visibility.Collapsed : Visibility.Visible;
        foreach (var (_, _, itemTag, label, _) in navLabels)
        {
            if (itemTag == tag)
            {
                pageTitle.Text = label;
            }
        }

        // ページを切り替えたら上から読む
        pageScroll?.ChangeView(null, 0, null, disableAnimation: true);
    }

    /// <summary>
    /// 窓の横幅だけで見た目を変える。開いたままドラッグで広げ縮めしても追いつく
    /// </summary>
    private void ApplyWindowWidth(double width)
    {
        // Skipped before navView exists or when the width is zero or negative.
        if (navView == null || width <= 0)
        {
            return;
        }

        // The rail changes only when the width crosses 560. For example, going from 600 to 550
        // switches to the short labels, and going from 550 to 500 changes nothing.
        var shortRail = width < 560;
        if (railIsShort != shortRail)
        {
            railIsShort = shortRail;
            navView.OpenPaneLength = shortRail ? NarrowRailWidth : RailWidth;
            foreach (var (item, name, _, label, shortLabel) in navLabels)
            {
                name.Text = shortRail ? shortLabel : label;
                // The full label appears as a tooltip only on the short rail, and only when it
                // differs from the short label.
                ToolTipService.SetToolTip(item, shortRail && shortLabel != label ? label : null);
            }
            routeLabel.Visibility = shortRail ? Visibility.Collapsed : Visibility.Visible;
        }

        // The page width is what remains after the open rail and the side padding. It decides the
        // two arrangements below, and each one is redone only when its threshold is crossed.
        var pageWidth = width - navView.OpenPaneLength - PageSidePadding;
        var beside = pageWidth >= GraphBesideKnobsWidth;
        if (graphsBesideKnobs != beside)
        {
            graphsBesideKnobs = beside;
            foreach (var (split, graph, knobs) in graphSplits)
            {
                ArrangeGraphAndKnobs(split, graph, knobs, beside);
            }
        }

        var oneRow = pageWidth >= EqBandsOneRowWidth;
        if (bandsInOneRow != oneRow)
        {
            bandsInOneRow = oneRow;
            ArrangeEqBands(oneRow);
        }
    }

    private static void ArrangeGraphAndKnobs(Grid split, FrameworkElement graph, FrameworkElement knobs, bool beside)
    {
        // Side by side, column 0 auto-sizes the graph at SideGraphSize and the knobs fill column
        // 1. Stacked, column 1 collapses to zero and the knobs move to row 1 under the graph.
        split.ColumnDefinitions[0].Width = beside ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        split.ColumnDefinitions[1].Width = beside ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        split.ColumnSpacing = beside ? 12 : 0;
        split.RowSpacing = beside ? 0 : 10;
        // NaN clears the fixed width, so the stacked graph stretches across the star column.
        graph.Width = beside ? SideGraphSize : double.NaN;
        Grid.SetColumn(knobs, beside ? 1 : 0);
        Grid.SetRow(knobs, beside ? 0 : 1);
    }

    private void ArrangeEqBands(bool oneRow)
    {
        // This is ceiling division. For example, 5 cells in 3 columns gives (5 + 2) / 3 = 2 rows,
        // and cell 4 lands at column 1, row 1.
        var columns = oneRow ? eqBandCells.Count : 3;
        eqBandsGrid.ColumnDefinitions.Clear();
        for (var c = 0; c < columns; c++)
        {
            eqBandsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        eqBandsGrid.RowDefinitions.Clear();
        var rows = (eqBandCells.Count + columns - 1) / columns;
        for (var r = 0; r < rows; r++)
        {
            eqBandsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        for (var i = 0; i < eqBandCells.Count; i++)
        {
            Grid.SetColumn(eqBandCells[i], i % columns);
            Grid.SetRow(eqBandCells[i], i / columns);
        }
    }
}
