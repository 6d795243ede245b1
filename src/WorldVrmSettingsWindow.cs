/*
 * Collects the avatar settings into tabbed pages and keeps the controls in step with the values
 * held by WorldVrmTrial and WorldVrmMotionHub. LoadFromSettings fills every control from those
 * values with the loading flag raised, so the change handlers do nothing while values are set from
 * code. After that, each toggle, slider or selection handler calls Apply, which writes back every
 * setting and then calls the changed callback. The static tables pair labels with enum values, and
 * combo indexes map through them in both directions. The per-model penetration rows are built at
 * run time and write their own values directly, while Apply only refreshes whether they are
 * enabled.
 */
#pragma warning disable CS1591

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace PribeZa;

/// <summary>
/// VRM に関する全部の設定を、ここ1か所にまとめる。
/// 開いたまま触れば、そのたびに反映される。
/// </summary>
internal sealed partial class WorldVrmSettingsWindow : Window
{
    /// <summary>
    /// Called after settings are written, both from Apply and from the per-model penetration
    /// handlers.
    /// </summary>
    readonly Action changed;
    /// <summary>
    /// OnVmcClick calls this toggle, then sets the checkbox from vmcRunning so it shows the
    /// reported state rather than the clicked state.
    /// </summary>
    readonly Action toggleVmc;
    readonly Func<bool> vmcRunning;
    /// <summary>
    /// Apply reads only keysScreen, so keysAvatar matters only as the other choice in the pair.
    /// </summary>
    readonly RadioButton keysScreen, keysAvatar;
    /// <summary>
    /// Apply reads only mouseRelative, and UpdateLabels enables the speed slider only when it is
    /// checked.
    /// </summary>
    readonly RadioButton mouseAbsolute, mouseRelative;
    /// <summary>
    /// The slider works in percent, and the stored factor is value / 100, so 150 becomes 1.5f.
    /// </summary>
    readonly Slider speed;
    readonly TextBlock speedLabel;
    readonly Slider lookYaw, lookPitch;
    readonly TextBlock lookYawLabel, lookPitchLabel;
    readonly Slider bodyAngleResponse, bodyAngleMax, bodyMoveResponse, bodyMoveMax;
    readonly TextBlock bodyAngleResponseLabel, bodyAngleMaxLabel;
    readonly TextBlock bodyMoveResponseLabel, bodyMoveMaxLabel;
    readonly Slider selfSmooth, remoteSmooth;
    readonly TextBlock selfSmoothLabel, remoteSmoothLabel;
    /// <summary>
    /// SelectedIndex maps into Grips for both grip combos, and into IdlePoses, MotionStyles,
    /// LookModes and Framings for the rest, in that order.
    /// </summary>
    readonly ComboBox handGrip, handGripBoth, idlePose, motionStyle, lookMode, framing;
    readonly CheckBox hideCursor, allowGrab, singMic, talkGesture, lookOutsideWindow, outline, springs, penetration;
    readonly CheckBox vmc;
    /// <summary>
    /// idleSetPanel is visible only while the idle menu is on Selected, and penetrationModels is
    /// rebuilt by BuildPenetrationModels.
    /// </summary>
    readonly StackPanel idleSetPanel, penetrationModels;
    /// <summary>
    /// idlePoseChecks[i] stands for WorldVrmIdlePoses.SelectablePoses[i], and idleFidgetChecks[i]
    /// stands for FidgetBit(i).
    /// </summary>
    readonly CheckBox[] idlePoseChecks, idleFidgetChecks;
    /// <summary>
    /// While this is true, Apply and the per-model handlers return at once, so values set from code
    /// are not written back half-finished.
    /// </summary>
    bool loading;

    /// <summary>
    /// A tag that callers outside the class can pass to ShowTab.
    /// </summary>
    public const string IdleTab = "Idle";
    const double RailWidth = 168;
    const double RailItemHeight = 34;

    /// <summary>
    /// Menu items carry Tag strings that match the keys of pages, and pageHost holds every page
    /// stacked, with only one visible at a time.
    /// </summary>
    readonly NavigationView nav;
    readonly Grid pageHost;
    readonly Dictionary<string, FrameworkElement> pages;
    /// <summary>
    /// Tabs are kept in registration order, and ShowTab falls back to tabs[0].
    /// </summary>
    readonly List<(string Tag, string Label)> tabs;

    // 値と並び順は初期化コードの ComboBox と 1対1 でつながる。
    static readonly WorldVrmMotionStyle[] MotionStyles = Enum.GetValues<WorldVrmMotionStyle>();

    /// <summary>メニューの行。<c>null</c> は区切り線。</summary>
    internal static readonly WorldVrmIdlePose?[] IdlePoses = BuildIdlePoseItems();

    /// <summary>
    /// The rows are added to each per-model combo in this order, so the combo index is the array
    /// index.
    /// </summary>
    static readonly (string Label, WorldVrmPenetration Level)[] PenetrationLevels =
    [
        ("標準 (骨と布の形の両方)", WorldVrmPenetration.Standard),
        ("弱め (骨だけ。布は伸ばさない)", WorldVrmPenetration.Weak),
        ("OFF (モデルの設定のまま)", WorldVrmPenetration.Off),
    ];

    static readonly (string Label, WorldVrmGrip Grip)[] Grips =
    [
        ("手首", WorldVrmGrip.Wrist),
        ("手のひら", WorldVrmGrip.Palm),
        ("指先", WorldVrmGrip.Fingertip),
    ];

    static readonly (string Label, WorldVrmLookMode Mode)[] LookModes =
    [
        ("自動 (話している人・カーソル・カメラ)", WorldVrmLookMode.Auto),
        ("マウスカーソル", WorldVrmLookMode.Cursor),
        ("カメラ (正面)", WorldVrmLookMode.Camera),
        ("話している人", WorldVrmLookMode.Speaker),
    ];

    static readonly (string Label, WorldVrmFraming Framing)[] Framings =
    [
        ("全身", WorldVrmFraming.FullBody),
        ("膝上", WorldVrmFraming.KneeUp),
        ("バストアップ", WorldVrmFraming.BustUp),
    ];

    /// <summary>アイドルモーションのメニューを作る。</summary>
    internal static void FillIdlePoseItems(ComboBox combo)
    {
        // Each entry adds exactly one item, separators included, so the combo index equals the
        // index into IdlePoses that LoadFromSettings, UpdateLabels and Apply rely on.
        foreach (WorldVrmIdlePose? pose in IdlePoses)
        {
            if (pose is not WorldVrmIdlePose p)
            {
                combo.Items.Add(IdlePoseSeparator());
                continue;
            }

            var item = new ComboBoxItem { Content = WorldVrmIdlePoses.Label(p) };
            if (p == WorldVrmIdlePose.Auto)
            {
                // いちばん上は太字にして「系統」ではないと見せる
                item.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
            }
            combo.Items.Add(item);
        }
    }

    /// <summary>
    /// Builds Auto and Selected, then a separator, then the remaining enum values in declaration
    /// order, so values Auto, Selected, A, B give [Auto, Selected, null, A, B].
    /// </summary>
    static WorldVrmIdlePose?[] BuildIdlePoseItems()
    {
        var list = new List<WorldVrmIdlePose?> { WorldVrmIdlePose.Auto, WorldVrmIdlePose.Selected, null };
        foreach (WorldVrmIdlePose pose in Enum.GetValues<WorldVrmIdlePose>())
        {
            if (pose == WorldVrmIdlePose.Auto || pose == WorldVrmIdlePose.Selected)
            {
                continue;
            }
            list.Add(pose);
        }
        return list.ToArray();
    }

    /// <summary>
    /// The item is disabled, not a tab stop and not hit-testable, so neither pointer nor keyboard
    /// can choose it, but it still takes up an index.
    /// </summary>
    static ComboBoxItem IdlePoseSeparator()
    {
        // 線だけで、選べない行
        return new ComboBoxItem
        {
            IsEnabled = false,
            IsTabStop = false,
            IsHitTestVisible = false,
            MinHeight = 0,
            Padding = new Thickness(0, 4, 0, 4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = new Border
            {
                Height = 1,
                Background = ThemeBrushes.Follow("DividerStrokeColorDefaultBrush"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            },
        };
    }

    /// <summary>
    /// Creates the page collapsed, registers it under its tag and appends the tab, so the order of
    /// calls sets the tab order, and returns the inner panel for content.
    /// </summary>
    StackPanel Page(string tag, string label)
    {
        var page = new StackPanel { Spacing = 8 };
        var scroll = new ScrollViewer { Content = page, Padding = new Thickness(0, 0, 16, 0), Visibility = Visibility.Collapsed };
        pages[tag] = scroll;
        pageHost.Children.Add(scroll);
        tabs.Add((tag, label));
        return page;
    }

    /// <summary>一覧で選ばれている分類のタグ。</summary>
    public string CurrentTab { get; private set; }

    /// <summary>
    /// An unknown tag falls back to the first registered tab, which needs at least one page to
    /// exist.
    /// </summary>
    public void ShowTab(string tag)
    {
        if (!pages.ContainsKey(tag))
        {
            tag = tabs[0].Tag;
        }
        foreach (object? item in nav.MenuItems)
        {
            if (item is NavigationViewItem node && node.Tag as string == tag && !ReferenceEquals(nav.SelectedItem, node))
            {
                nav.SelectedItem = node; // SelectedItem の変更で ShowPageOnly が動く
            }
        }
        // Called even when no menu item changed, because the event does not fire if the node was
        // already selected.
        ShowPageOnly(tag);
    }

    /// <summary>
    /// Shows the page for the tag and collapses the rest; a tag with no page collapses every page
    /// but still becomes CurrentTab.
    /// </summary>
    void ShowPageOnly(string tag)
    {
        foreach (KeyValuePair<string, FrameworkElement> page in pages)
        {
            page.Value.Visibility = page.Key == tag ? Visibility.Visible : Visibility.Collapsed;
        }
        CurrentTab = tag;
    }

    static TextBlock Header(string text)
    {
        TextBlock block = UiStyles.Apply(new TextBlock { Text = text }, TextRole.SectionHeader);
        block.Margin = new Thickness(0, 12, 0, 0);
        return block;
    }

    static TextBlock Caption(string text)
    {
        TextBlock block = UiStyles.Apply(new TextBlock { Text = text }, TextRole.Caption);
        block.TextWrapping = TextWrapping.Wrap;
        return block;
    }

    /// <summary>
    /// Control values set here may raise change events, so loading keeps Apply from firing for each
    /// one.
    /// </summary>
    public void LoadFromSettings()
    {
        loading = true;
        keysScreen.IsChecked = WorldVrmTrial.HandKeysMatchScreen;
        keysAvatar.IsChecked = !WorldVrmTrial.HandKeysMatchScreen;
        mouseAbsolute.IsChecked = !WorldVrmTrial.HandMouseRelative;
        mouseRelative.IsChecked = WorldVrmTrial.HandMouseRelative;
        // A stored factor of 1.25 shows as 125.
        speed.Value = Math.Round(WorldVrmTrial.HandMouseSpeed * 100);
        // A value missing from the table gives -1, which Math.Max turns into the first row.
        handGrip.SelectedIndex = Math.Max(0, Array.FindIndex(Grips, x => x.Grip == WorldVrmTrial.HandGrip));
        handGripBoth.SelectedIndex = Math.Max(0, Array.FindIndex(Grips, x => x.Grip == WorldVrmTrial.HandGripBoth));
        hideCursor.IsChecked = WorldVrmTrial.HideCursorWhileHand;
        allowGrab.IsChecked = !WorldVrmMotionHub.LocalNoGrab;
        // If the stored pose is not found, index 0, which is Auto, is shown.
        idlePose.SelectedIndex = Math.Max(0, Array.IndexOf(IdlePoses, WorldVrmMotionHub.LocalIdlePose));
        motionStyle.SelectedIndex = Math.Max(0, Array.IndexOf(MotionStyles, WorldVrmMotionHub.LocalMotionStyle));
        singMic.IsChecked = WorldVrmMotionHub.LocalSingMic;
        talkGesture.IsChecked = WorldVrmMotionHub.LocalTalkGesture;
        SetIdleChecks(WorldVrmMotionHub.LocalIdleSet);
        (int yaw, int pitch) = WorldVrmMotionHub.LocalLookLimits;
        lookYaw.Value = yaw;
        lookPitch.Value = pitch;
        SetBodyFollowSliders(WorldVrmMotionHub.LocalBodyFollow);
        selfSmooth.Value = WorldVrmMotionHub.SelfDelayMs;
        remoteSmooth.Value = WorldVrmMotionHub.RemoteDelayMs;
        lookMode.SelectedIndex = Math.Max(0, Array.FindIndex(LookModes, x => x.Mode == WorldVrmTrial.LookMode));
        lookOutsideWindow.IsChecked = WorldVrmTrial.LookOutsideWindow;
        framing.SelectedIndex = Math.Max(0, Array.FindIndex(Framings, x => x.Framing == WorldVrmTrial.Framing));
        outline.IsChecked = WorldVrmTrial.ForceOutline;
        springs.IsChecked = WorldVrmTrial.Springs;
        penetration.IsChecked = WorldVrmTrial.Penetration;
        // Rows are rebuilt here so the model list and per-model values match the current state.
        BuildPenetrationModels();
        vmc.IsChecked = vmcRunning();
        loading = false;
        // Runs after loading is cleared, refreshing the labels and enabled states once for the
        // loaded values.
        UpdateLabels();
    }

    /// <summary>
    /// With no models, the panel stays empty with no caption. Otherwise models are sorted by title
    /// in the current culture, and each gets a panel of [row(name, combo), skirt checkbox], the
    /// layout that Apply looks for.
    /// </summary>
    void BuildPenetrationModels()
    {
        penetrationModels.Children.Clear();
        List<WorldVrmPenetrationModel> models = WorldVrmTrial.PenetrationModels();
        if (models.Count == 0)
        {
            return;
        }

        penetrationModels.Children.Add(Caption("モデルごとの強さ (この PC の画面だけ。誰が着ていても効きます)"));
        models.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.CurrentCulture));
        foreach ((string modelKey, string title, WorldVrmPenetration level, bool follow, int skirtOffset) in models)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var name = new TextBlock
            {
                Text = title.Length > 0 ? title : modelKey,
                VerticalAlignment = VerticalAlignment.Center,
                MinWidth = 160,
                MaxWidth = 200,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            ToolTipService.SetToolTip(name, modelKey);
            row.Children.Add(name);
            var choice = new ComboBox { MinWidth = 220 };
            foreach (var (label, _) in PenetrationLevels)
            {
                choice.Items.Add(label);
            }
            choice.SelectedIndex = Math.Max(0, Array.FindIndex(PenetrationLevels, x => x.Level == level));
            // Writes this one model's level straight away and notifies, without going through
            // Apply.
            choice.SelectionChanged += (_, _) =>
            {
                if (loading || choice.SelectedIndex < 0)
                {
                    return;
                }
                WorldVrmTrial.SetPenetrationLevel(modelKey, PenetrationLevels[choice.SelectedIndex].Level);
                changed();
            };
            // Follows the penetration checkbox at build time, and Apply re-syncs it when that
            // checkbox changes.
            choice.IsEnabled = penetration.IsChecked == true;
            row.Children.Add(choice);

            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(row);

            // The skirt offset is kept in Tag so Apply can decide later whether to enable the box,
            // and an offset of 0 keeps it disabled.
            var skirtFollow = new CheckBox { Content = "スカートを脚に付いていかせる", IsChecked = follow, Tag = skirtOffset, Margin = new Thickness(16, 0, 0, 0) };
            ToolTipService.SetToolTip(skirtFollow, skirtOffset == 0 ? "このモデルのスカートは最初から脚に付いて動くか、腰からぶら下がるスカートがありません" : "脚を上げたり開いたりしたとき、スカートを少し脚の向きへ回します");
            skirtFollow.Click += (_, _) =>
            {
                if (loading)
                {
                    return;
                }
                WorldVrmTrial.SetSkirtFollow(modelKey, skirtFollow.IsChecked == true);
                changed();
            };
            skirtFollow.IsEnabled = penetration.IsChecked == true && skirtOffset != 0;
            panel.Children.Add(skirtFollow);
            penetrationModels.Children.Add(panel);
        }
    }

    /// <summary>
    /// Checks each box whose bit is set in the set.
    /// </summary>
    void SetIdleChecks(uint set)
    {
        for (int i = 0; i < idlePoseChecks.Length; i++)
        {
            idlePoseChecks[i].IsChecked = (set & WorldVrmIdlePoses.PoseBit(WorldVrmIdlePoses.SelectablePoses[i])) != 0;
        }
        for (int i = 0; i < idleFidgetChecks.Length; i++)
        {
            idleFidgetChecks[i].IsChecked = (set & WorldVrmIdlePoses.FidgetBit(i)) != 0;
        }
    }

    /// <summary>チェックの状態から一式のビットを作る。</summary>
    uint IdleChecksSet()
    {
        // Bit 0x8000 is always part of the result, whatever the checks say.
        uint set = 0x8000u;
        for (int i = 0; i < idlePoseChecks.Length; i++)
        {
            if (idlePoseChecks[i].IsChecked == true)
            {
                set |= WorldVrmIdlePoses.PoseBit(WorldVrmIdlePoses.SelectablePoses[i]);
            }
        }
        for (int i = 0; i < idleFidgetChecks.Length; i++)
        {
            if (idleFidgetChecks[i].IsChecked == true)
            {
                set |= WorldVrmIdlePoses.FidgetBit(i);
            }
        }
        return set;
    }

    void SetBodyFollowSliders(AvatarBodyFollow follow)
    {
        bodyAngleResponse.Value = follow.AngleResponse;
        bodyAngleMax.Value = follow.AngleMax;
        bodyMoveResponse.Value = follow.MoveResponse;
        bodyMoveMax.Value = follow.MoveMax;
    }

    /// <summary>
    /// Rebuilds the label text from the current control values and updates which controls are
    /// visible or enabled. The bounds check keeps index -1 from reaching IdlePoses.
    /// </summary>
    void UpdateLabels()
    {
        AvatarBodyFollow fb = AvatarBodyFollow.Default;
        bodyAngleResponseLabel.Text = $"角度の反応度: {bodyAngleResponse.Value:0}% (既定 {fb.AngleResponse}%)";
        bodyAngleMaxLabel.Text = $"角度の最大: {bodyAngleMax.Value:0}° (既定 {fb.AngleMax}°)";
        bodyMoveResponseLabel.Text = $"移動量の反応度: {bodyMoveResponse.Value:0}% (既定 {fb.MoveResponse}%)";
        bodyMoveMaxLabel.Text = $"移動量の最大: 身長の {bodyMoveMax.Value:0}% (既定 {fb.MoveMax}%)";
        speedLabel.Text = $"相対位置の速さ: {speed.Value:0}%";
        idleSetPanel.Visibility = idlePose.SelectedIndex >= 0 && idlePose.SelectedIndex < IdlePoses.Length && IdlePoses[idlePose.SelectedIndex] == WorldVrmIdlePose.Selected
            ? Visibility.Visible : Visibility.Collapsed;
        speed.IsEnabled = mouseRelative.IsChecked == true;
        lookYawLabel.Text = $"左右の角度: {lookYaw.Value:0}° (既定 35°)";
        lookPitchLabel.Text = $"上下の角度: {lookPitch.Value:0}° (既定 18°)";
        selfSmoothLabel.Text = $"自分のアバター: {selfSmooth.Value:0}ms (既定 0ms = 遅らせない)";
        remoteSmoothLabel.Text = $"相手のアバター: {remoteSmooth.Value:0}ms (既定 100ms。小さいとカクつきます)";
    }

    /// <summary>
    /// Writes every setting on every call, whichever control changed. Combo-backed values are
    /// skipped while their index is -1, and the hub setters receive the current
    /// Environment.TickCount64.
    /// </summary>
    void Apply()
    {
        if (loading)
        {
            return;
        }
        WorldVrmTrial.HandKeysMatchScreen = keysScreen.IsChecked == true;
        WorldVrmTrial.HandMouseRelative = mouseRelative.IsChecked == true;
        // A slider value of 100 stores 1.0f.
        WorldVrmTrial.HandMouseSpeed = (float)(speed.Value / 100.0);
        if (handGrip.SelectedIndex >= 0)
        {
            WorldVrmTrial.HandGrip = Grips[handGrip.SelectedIndex].Grip;
        }
        if (handGripBoth.SelectedIndex >= 0)
        {
            WorldVrmTrial.HandGripBoth = Grips[handGripBoth.SelectedIndex].Grip;
        }
        WorldVrmTrial.HideCursorWhileHand = hideCursor.IsChecked == true;
        WorldVrmMotionHub.SetLocalNoGrab(allowGrab.IsChecked != true, Environment.TickCount64);
        WorldVrmMotionHub.SetLocalIdleSet(IdleChecksSet(), Environment.TickCount64);
        // The type pattern leaves out separator entries, which are null.
        if (idlePose.SelectedIndex >= 0 && idlePose.SelectedIndex < IdlePoses.Length && IdlePoses[idlePose.SelectedIndex] is WorldVrmIdlePose ip)
        {
            WorldVrmMotionHub.SetLocalIdlePose(ip, Environment.TickCount64);
        }
        if (motionStyle.SelectedIndex >= 0)
        {
            WorldVrmMotionHub.SetLocalMotionStyle(MotionStyles[motionStyle.SelectedIndex], Environment.TickCount64);
        }
        WorldVrmMotionHub.LocalSingMic = singMic.IsChecked == true;
        WorldVrmMotionHub.LocalTalkGesture = talkGesture.IsChecked == true;
        // The cast to int truncates, so 35.9 becomes 35.
        WorldVrmMotionHub.SetLocalLookLimits((int)lookYaw.Value, (int)lookPitch.Value, Environment.TickCount64);
        WorldVrmMotionHub.SetLocalBodyFollow(AvatarBodyFollow.Clamped((int)bodyAngleResponse.Value, (int)bodyAngleMax.Value, (int)bodyMoveResponse.Value, (int)bodyMoveMax.Value), Environment.TickCount64);
        WorldVrmMotionHub.SetDisplayDelays((int)selfSmooth.Value, (int)remoteSmooth.Value);
        if (lookMode.SelectedIndex >= 0)
        {
            WorldVrmTrial.LookMode = LookModes[lookMode.SelectedIndex].Mode;
        }
        WorldVrmTrial.LookOutsideWindow = lookOutsideWindow.IsChecked == true;
        if (framing.SelectedIndex >= 0)
        {
            WorldVrmTrial.Framing = Framings[framing.SelectedIndex].Framing;
        }
        WorldVrmTrial.ForceOutline = outline.IsChecked == true;
        WorldVrmTrial.Springs = springs.IsChecked == true;
        WorldVrmTrial.Penetration = penetration.IsChecked == true;
        // Only panels matching the layout from BuildPenetrationModels are touched, so the caption
        // TextBlock is skipped.
        foreach (UIElement element in penetrationModels.Children)
        {
            if (element is not StackPanel panel || panel.Children.Count <= 1
                || panel.Children[0] is not StackPanel row || row.Children.Count <= 1
                || row.Children[1] is not ComboBox choice || panel.Children[1] is not CheckBox skirtFollow)
            {
                continue;
            }
            choice.IsEnabled = WorldVrmTrial.Penetration;
            // A Tag of 0 keeps the skirt box disabled even when penetration is on.
            skirtFollow.IsEnabled = WorldVrmTrial.Penetration && !(skirtFollow.Tag is int o && o == 0);
        }
        // Labels are refreshed before changed() so the window shows the new values when listeners
        // run.
        UpdateLabels();
        changed();
    }

    /// <summary>
    /// Sets every control under loading, writes the per-model defaults straight to WorldVrmTrial
    /// and rebuilds the rows, then clears loading and calls Apply once to store everything and
    /// notify.
    /// </summary>
    void ResetToDefaults()
    {
        loading = true;
        keysScreen.IsChecked = true;
        mouseAbsolute.IsChecked = true;
        speed.Value = 100;
        // In Grips, Palm is index 1 and Fingertip is index 2.
        handGrip.SelectedIndex = Array.FindIndex(Grips, x => x.Grip == WorldVrmGrip.Palm);
        handGripBoth.SelectedIndex = Array.FindIndex(Grips, x => x.Grip == WorldVrmGrip.Fingertip);
        hideCursor.IsChecked = true;
        allowGrab.IsChecked = true;
        idlePose.SelectedIndex = Array.IndexOf(IdlePoses, WorldVrmIdlePose.Auto);
        motionStyle.SelectedIndex = Array.IndexOf(MotionStyles, WorldVrmMotionStyle.Neutral);
        singMic.IsChecked = false;
        talkGesture.IsChecked = true;
        SetIdleChecks(WorldVrmIdlePoses.DefaultSet);
        lookYaw.Value = 35;
        lookPitch.Value = 18;
        SetBodyFollowSliders(AvatarBodyFollow.Default);
        selfSmooth.Value = 0;
        remoteSmooth.Value = 100;
        // Index 0 is Auto in LookModes and FullBody in Framings.
        lookMode.SelectedIndex = 0;
        lookOutsideWindow.IsChecked = true;
        framing.SelectedIndex = 0;
        outline.IsChecked = false;
        springs.IsChecked = true;
        penetration.IsChecked = true;
        foreach (WorldVrmPenetrationModel model in WorldVrmTrial.PenetrationModels())
        {
            WorldVrmTrial.SetPenetrationLevel(model.Key, WorldVrmPenetration.Standard);
            WorldVrmTrial.SetSkirtFollow(model.Key, false);
        }
        BuildPenetrationModels();
        loading = false;
        Apply();
    }

    void OnResetClick(object sender, RoutedEventArgs e)
    {
        ResetToDefaults();
    }

    /// <summary>
    /// Selections whose tag is not a string are ignored.
    /// </summary>
    void OnNavSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs e)
    {
        if (e.SelectedItem is NavigationViewItem item && item.Tag is string tag)
        {
            ShowPageOnly(tag);
        }
    }

    /// <summary>
    /// Like the slider and selection handlers, this does nothing while loading is set, because
    /// Apply checks the flag.
    /// </summary>
    void OnToggleChanged(object sender, RoutedEventArgs e)
    {
        Apply();
    }

    void OnSliderChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        Apply();
    }

    void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        Apply();
    }

    /// <summary>
    /// The checkbox is set from vmcRunning after the toggle, so a start that does not take leaves
    /// it unchecked.
    /// </summary>
    void OnVmcClick(object sender, RoutedEventArgs e)
    {
        toggleVmc();
        vmc.IsChecked = vmcRunning();
    }
}
