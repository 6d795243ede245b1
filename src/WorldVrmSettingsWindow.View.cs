/*
 * Builds the whole settings window in its constructor: each page's controls are created through
 * small helpers that attach one of the shared change handlers, the rail is built from the tabs
 * list, and a reset button goes under it. The order matters. The loading flag is set first. Stored
 * values are loaded only after every control exists, and only then is the first tab shown. Radio
 * and slider events also fire when code sets a value, so those handlers depend on the loading flag
 * while values are loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace PribeZa;

// The settings window's view, built in code: a rail of tabs (Hands, Idle, Look, Smooth, Drawing,
// External) over one page each, and the reset button under them.
internal sealed partial class WorldVrmSettingsWindow
{
    /// <summary>
    /// Indexed by each style's numeric value when the style combo is filled, so every style listed
    /// in MotionStyles needs a label at that position.
    /// </summary>
    static readonly string[] MotionStyleLabels = ["標準", "上品", "クール", "かわいい"];

    /// <param name="changed">Called after every change the window applies.</param>
    /// <param name="toggleVmc">Starts or stops the VMC receiver.</param>
    /// <param name="vmcRunning">Whether the VMC receiver runs.</param>
    public WorldVrmSettingsWindow(Action changed, Action toggleVmc, Func<bool> vmcRunning)
    {
        // Controls raise change events while being built; Apply ignores them until
        // LoadFromSettings has set the stored values.
        loading = true;
        this.changed = changed;
        this.toggleVmc = toggleVmc;
        this.vmcRunning = vmcRunning;
        Title = "VRM アバター設定";
        pages = new Dictionary<string, FrameworkElement>();
        tabs = new List<(string Tag, string Label)>();
        pageHost = new Grid { Padding = new Thickness(16, 8, 0, 8) };

        StackPanel hands = Page("Hands", "手");
        // The shared GroupName makes each pair exclusive: one key side and one mouse mode are
        // checked at a time.
        keysScreen = Radio("画面の左右に合わせる", "keys");
        keysAvatar = Radio("アバターの左右に合わせる", "keys");
        mouseAbsolute = Radio("カーソルの位置に手を置く", "mouse");
        mouseRelative = Radio("動かした分だけ手を動かす", "mouse");
        speedLabel = new TextBlock();
        // Slider range is 25 to 300. NewSlider's step of 1 keeps the value whole.
        speed = NewSlider(25, 300);
        // Both grip combos list the same Grips labels, so a selected index in either maps into the
        // same Grips entries.
        handGrip = Combo(Grips.Select(x => x.Label));
        handGripBoth = Combo(Grips.Select(x => x.Label));
        hideCursor = Check("手を動かしている間はカーソルを隠す");
        allowGrab = Check("ほかの人がこのアバターを掴めるようにする");
        Add(hands, Header("手を動かすキーの左右"), keysScreen, keysAvatar, Header("マウス"), mouseAbsolute, mouseRelative,
            speedLabel, speed, Header("掴む場所"), Caption("片手"), handGrip, Caption("両手"), handGripBoth, hideCursor, allowGrab);

        StackPanel idle = Page(IdleTab, "待機");
        // Built directly rather than through Combo because FillIdlePoseItems supplies the items.
        // It is still wired to the shared selection handler.
        idlePose = new ComboBox { MinWidth = 240 };
        FillIdlePoseItems(idlePose);
        idlePose.SelectionChanged += OnSelectionChanged;
        // One check per selectable pose and per fidget, in the same order as those lists, so check
        // i pairs with entry i.
        idlePoseChecks = WorldVrmIdlePoses.SelectablePoses.Select(p => Check(WorldVrmIdlePoses.Label(p))).ToArray();
        idleFidgetChecks = WorldVrmIdlePoses.Fidgets.Select(f => Check(f.Label)).ToArray();
        idleSetPanel = new StackPanel { Spacing = 4 };
        Add(idleSetPanel, Caption("使う立ち方"));
        Add(idleSetPanel, idlePoseChecks);
        Add(idleSetPanel, Caption("ときどきする仕草"));
        Add(idleSetPanel, idleFidgetChecks);
        motionStyle = Combo(MotionStyles.Select(s => MotionStyleLabels[(int)s]));
        singMic = Check("曲の間、歌うときに片手をマイクにする");
        talkGesture = Check("話すときに手で身振りをする");
        Add(idle, Header("待機の姿勢"), idlePose, idleSetPanel, Header("動きの雰囲気"), motionStyle, singMic, talkGesture);

        StackPanel look = Page("Look", "視線");
        lookMode = Combo(LookModes.Select(x => x.Label));
        lookYawLabel = new TextBlock();
        lookYaw = NewSlider(0, 70);
        lookPitchLabel = new TextBlock();
        lookPitch = NewSlider(0, 40);
        lookOutsideWindow = Check("窓の外のカーソルも見る");
        bodyAngleResponseLabel = new TextBlock();
        // The body-follow sliders run from 0 up to the AvatarBodyFollow maxima, the same limits
        // Update in the motion code scales and clamps against.
        bodyAngleResponse = NewSlider(0, AvatarBodyFollow.MaxResponse);
        bodyAngleMaxLabel = new TextBlock();
        bodyAngleMax = NewSlider(0, AvatarBodyFollow.MaxAngle);
        bodyMoveResponseLabel = new TextBlock();
        bodyMoveResponse = NewSlider(0, AvatarBodyFollow.MaxResponse);
        bodyMoveMaxLabel = new TextBlock();
        bodyMoveMax = NewSlider(0, AvatarBodyFollow.MaxMove);
        Add(look, Header("見る先"), lookMode, lookOutsideWindow, Header("首の向き"), lookYawLabel, lookYaw, lookPitchLabel, lookPitch,
            Header("体の追従"), bodyAngleResponseLabel, bodyAngleResponse, bodyAngleMaxLabel, bodyAngleMax,
            bodyMoveResponseLabel, bodyMoveResponse, bodyMoveMaxLabel, bodyMoveMax);

        StackPanel smooth = Page("Smooth", "なめらかさ");
        selfSmoothLabel = new TextBlock();
        // Separate delays for this member's own avatar and for the others, each capped at the
        // hub's maximum.
        selfSmooth = NewSlider(0, WorldVrmMotionHub.MaxDisplayDelayMs);
        remoteSmoothLabel = new TextBlock();
        remoteSmooth = NewSlider(0, WorldVrmMotionHub.MaxDisplayDelayMs);
        Add(smooth, Header("動きを遅らせてなめらかにする"), selfSmoothLabel, selfSmooth, remoteSmoothLabel, remoteSmooth);

        StackPanel drawing = Page("Drawing", "描画");
        framing = Combo(Framings.Select(x => x.Label));
        outline = Check("輪郭線をいつも描く");
        springs = Check("髪や服を揺らす");
        penetration = Check("体へのめり込みを防ぐ");
        penetrationModels = new StackPanel { Spacing = 8 };
        Add(drawing, Header("映す範囲"), framing, Header("描き方"), outline, springs, penetration, penetrationModels);

        StackPanel external = Page("External", "外部連携");
        // Not made through Check, so its clicks go to OnVmcClick instead of the shared toggle
        // handler.
        vmc = new CheckBox { Content = "VMC (外部のモーションキャプチャ) を受け取る" };
        vmc.Click += OnVmcClick;
        Add(external, Header("VMC"), vmc);

        // The pane stays open at a fixed width, with no settings entry, back button or pane
        // toggle, so it acts as a plain tab rail.
        nav = new NavigationView
        {
            PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
            IsSettingsVisible = false,
            IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
            IsPaneToggleButtonVisible = false,
            OpenPaneLength = RailWidth,
            Content = pageHost,
        };
        // Each rail item's Tag carries the key its tab was listed with in tabs.
        foreach (var (tag, label) in tabs)
            nav.MenuItems.Add(new NavigationViewItem { Content = label, Tag = tag, Height = RailItemHeight });
        nav.SelectionChanged += OnNavSelectionChanged;

        var reset = new Button { Content = "すべて既定に戻す", Margin = new Thickness(16, 8, 16, 12), HorizontalAlignment = HorizontalAlignment.Right };
        reset.Click += OnResetClick;
        // The navigation view fills the first row; the reset button sits in an auto-height row
        // beneath it.
        var root = new Grid { RowDefinitions = { new RowDefinition(), new RowDefinition { Height = GridLength.Auto } } };
        root.Children.Add(nav);
        Grid.SetRow(reset, 1);
        root.Children.Add(reset);
        Content = root;
        AppWindow.Resize(new Windows.Graphics.SizeInt32(760, 680));

        LoadFromSettings();
        // Throws if no tab was listed, since it reads the first entry of tabs.
        ShowTab(tabs[0].Tag);
    }

    static void Add(Panel panel, params UIElement[] children)
    {
        foreach (UIElement child in children) panel.Children.Add(child);
    }

    RadioButton Radio(string text, string group)
    {
        var radio = new RadioButton { Content = text, GroupName = group };
        // Only Checked is handled: a change fires once, for the button that became checked, and it
        // also fires when code checks it.
        radio.Checked += OnToggleChanged;
        return radio;
    }

    CheckBox Check(string text)
    {
        var check = new CheckBox { Content = text };
        // Click fires for user clicks, not when code sets IsChecked.
        check.Click += OnToggleChanged;
        return check;
    }

    Slider NewSlider(double minimum, double maximum)
    {
        // A step of 1 keeps every slider value a whole number.
        var slider = new Slider { Minimum = minimum, Maximum = maximum, StepFrequency = 1, MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Left, Width = 360 };
        slider.ValueChanged += OnSliderChanged;
        return slider;
    }

    ComboBox Combo(IEnumerable<string> labels)
    {
        var combo = new ComboBox { MinWidth = 240 };
        foreach (string label in labels) combo.Items.Add(label);
        combo.SelectionChanged += OnSelectionChanged;
        return combo;
    }
}
