/*
 * Builds the microphone effects strip for the call panel and keeps it in step with the current
 * microphone settings. BuildSections defines each effect through read and write accessors on the
 * app settings. BuildCell turns each effect into a cell with a name button, an optional switch and
 * optional knobs. Knob, switch and strength changes write to the settings and go through Commit.
 * RefreshFromSettings pushes settings back to the controls, with the applying and committing flags
 * keeping those two paths from feeding each other. LayoutCells wraps the cells into rows for the
 * current width and open state, and SnapToRowEdge trims the scroll height to row boundaries.
 */
namespace PribeZa;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;

/// <summary>
/// 画面の通話パネルに置く マイクFx の帯。裏で積んでいる設定を、そこで直に
/// さわれるようにします。項目は一行の帯に並び、それぞれ名前・スイッチ・つまみを持ちます。
///
/// 通話パネルが狭いときは、項目を折り返して複数行に並べ直します。
/// </summary>
public sealed class RoomMicFxStrip : UserControl
{
    /// <summary>
    /// Filled once by BuildSections, in display order. The order is also the left-to-right order
    /// that LayoutCells and BalancedRows keep when splitting cells into rows.
    /// </summary>
    private readonly List<Section> sections = new();

    /// <summary>
    /// Outer grid whose rows LayoutCells rebuilds, one per-row Grid each. Its RowSpacing is the gap
    /// SnapToRowEdge adds between row heights.
    /// </summary>
    private readonly Grid grid = new() { ColumnSpacing = 4, RowSpacing = 4 };
    private readonly Button openButton = new() { MinHeight = 0, Padding = new Thickness(6, 2, 6, 2) };
    private readonly BitmapIcon expandIcon = PanelIcon("icon_panel_expand.png");
    private readonly BitmapIcon collapseIcon = PanelIcon("icon_panel_collapse.png");
    /// <summary>
    /// Drives UpdateReductions ten times a second. It only runs between Loaded and Unloaded.
    /// </summary>
    private readonly DispatcherTimer meterTimer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly ScrollViewer cellScroller;
    private readonly Border cellFade;

    /// <summary>
    /// 開いた状態で項目帯が表示の高さを超え、行の途中で切れているか。
    /// </summary>
    private bool cutMidRow;

    private bool isOpen;
    /// <summary>
    /// True while RefreshFromSettings is moving knobs, so that ValueChanged updates the readout but
    /// does not write the value back or commit.
    /// </summary>
    private bool applying;
    /// <summary>
    /// True while Commit runs. If RefreshFromSettings is reached in that window, it still updates
    /// switches and opacity but leaves knob positions alone.
    /// </summary>
    private bool committing;

    /// <summary>
    /// 直近に LayoutCells で組んだ開閉と行割りのキー。変わったときだけ並べ直します。
    /// </summary>
    private string laidOutKey;

    /// <summary>
    /// 各行の項目を並べる Grid。
    /// </summary>
    private readonly List<Grid> rowGrids = new();

    public RoomMicFxStrip()
    {
        // Must run before the cells are built, because BuildCell and the loop below walk the
        // filled sections list.
        BuildSections();

        var title = UiStyles.Text("マイクFx", TextRole.Body);
        title.FontFamily = (FontFamily)Application.Current.Resources["AppFontFamilyBold"];
        title.VerticalAlignment = VerticalAlignment.Center;

        var note = UiStyles.Text(
            "相手に届く音・モニター・配信・録音に掛かります", TextRole.Caption);
        note.VerticalAlignment = VerticalAlignment.Center;
        note.TextWrapping = TextWrapping.NoWrap;
        note.TextTrimming = TextTrimming.CharacterEllipsis;
        var auto = SmallButton(
            "おまかせ調整", "黙る・話す・歌うを測って決めます");
        // The "AutoSetup" key and null (whole window) are the only two requests raised from the
        // header. Name buttons raise the section's own Tag.
        auto.Click += (_, _) => WindowRequested?.Invoke("AutoSetup");
        var all = SmallButton("別の窓で開く", "すべての項目を出すマイクFx の窓を開きます");
        all.Click += (_, _) => WindowRequested?.Invoke(null);

        // The user toggle is also reported through OpenChangedByUser. Calls to SetOpen from
        // outside do not raise that event.
        openButton.Click += (_, _) =>
        {
            SetOpen(!isOpen);
            OpenChangedByUser?.Invoke(isOpen);
        };

        var header = new Grid { ColumnSpacing = 8 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(note, 1);
        var headerTrailing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
        };
        headerTrailing.Children.Add(auto);
        headerTrailing.Children.Add(all);
        headerTrailing.Children.Add(openButton);
        Grid.SetColumn(headerTrailing, 2);
        header.Children.Add(title);
        header.Children.Add(note);
        header.Children.Add(headerTrailing);

        // Cells are first added straight to the grid. The first LayoutCells call clears the grid
        // and moves every cell into a per-row Grid.
        foreach (var section in sections)
        {
            BuildCell(section);
            grid.Children.Add(section.Cell);
        }

        // 高さが足りないときは縦にだけスクロールします。
        cellScroller = new ScrollViewer();
        // Horizontal scrolling is off, so width overflow is handled only by LayoutCells wrapping,
        // never by scrolling sideways.
        cellScroller.Content = grid;
        cellScroller.HorizontalScrollMode = ScrollMode.Disabled;
        cellScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        cellScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        // 下に続きがあることを示すぼかし。
        cellFade = new Border { Style = StyleOf("MicFxStripFadeBorderStyle"), Visibility = Visibility.Collapsed };
        // Scrolling or resizing can change whether there is still content below, so the fade is
        // re-checked on both.
        cellScroller.ViewChanged += (_, _) => UpdateCellFade();
        cellScroller.SizeChanged += (_, _) => UpdateCellFade();
        var cellArea = new Grid();
        cellArea.Children.Add(cellScroller);
        cellArea.Children.Add(cellFade);

        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(header);
        body.Children.Add(cellArea);

        Content = new Border { Style = StyleOf("MicFxStripCardBorderStyle"), Child = body };

        // 幅が変わるたびに折り返して並べ直します。
        grid.SizeChanged += (_, e) => LayoutCells(e.NewSize.Width);

        // 表示している間だけ、抑えている量を定期的に読みます。
        meterTimer.Tick += (_, _) =>
        {
            // Any exception from reading the reduction levels is swallowed, so one failed read
            // does not stop later ticks.
            try { UpdateReductions(); } catch (Exception) { }
        };
        Loaded += (_, _) => meterTimer.Start();
        Unloaded += (_, _) => meterTimer.Stop();

        // isOpen starts false, so the strip starts closed. ApplyOpenState needs the cells from
        // BuildCell, and RefreshFromSettings then loads the current values into switches and
        // knobs.
        ApplyOpenState();
        RefreshFromSettings();
    }

    /// <summary>
    /// 別の窓で開くよう求めたとき。項目のキー、または null で全体を開きます。
    /// </summary>
    public event Action<string?>? WindowRequested;

    /// <summary>
    /// 利用者が開閉ボタンで帯を開閉したときの通知。
    /// </summary>
    public event Action<bool>? OpenChangedByUser;

    /// <summary>
    /// マイクFxの項目1つ。名称・スイッチ・つまみを持つ。
    /// </summary>
    private sealed class Section
    {
        /// <summary>
        /// Key passed to WindowRequested by the name button. Commit and RefreshFromSettings also
        /// compare it against "NoiseSuppressor" and "Pan".
        /// </summary>
        public required string Tag;
        public required string Name;
        /// <summary>現在のオン・オフ (設定値)。</summary>
        public required Func<bool> IsOn;

        /// <summary>オン・オフを設定する。null ならスイッチを出しません。</summary>
        public Action<bool>? SetOn;

        /// <summary>つまみの項目たち(詳細表示で並ぶ順)</summary>
        public required Param[] Params;

        /// <summary>いまどれだけ抑えているか (dB) を読み出す。</summary>
        public Func<(float comp, float deEss, float limiter), float>? Reduction;
        /// <summary>
        /// These control references are set by BuildCell. Spacer and SummaryText are only created
        /// for sections without a switch (Pan), and Switch only for sections with one. Null checks
        /// elsewhere rely on that split.
        /// </summary>
        public Border Cell = null!;
        public Border Spacer = null!;
        public TextBlock SummaryText = null!;
        public MiniSwitch? Switch;
        public StackPanel ParamPanel = null!;
        public TextBlock? ReductionText;
        public TextBlock NameText = null!;
        public ToggleButton[]? Strength;
        /// <summary>
        /// -1 cannot equal a value snapped to 0.5 dB steps, so the first UpdateReductions pass
        /// always writes the text.
        /// </summary>
        public float LastReduction = -1f;
    }

    /// <summary>つまみを同じ大きさの升目に並べるパネル。</summary>
    private sealed class EvenKnobPanel : Panel
    {
        /// <summary>
        /// Gap between columns and between rows of knobs. ArrangeOverride uses the cell sizes and
        /// column count from the most recent MeasureOverride.
        /// </summary>
        private const double Spacing = 2;
        private const double RowSpacing = 4;
        private int columns = 1;
        private double cellWidth;
        private double cellHeight;

        /// <summary>
        /// Every knob gets the size of the largest visible child, so all knobs line up in an even
        /// grid.
        /// </summary>
        protected override Size MeasureOverride(Size available)
        {
            cellWidth = 0;
            cellHeight = 0;
            var visible = 0;
            foreach (var child in Children)
            {
                // Children are measured unconstrained, and collapsed children are measured too but
                // do not count toward the cell size or the visible count.
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                if (child.Visibility != Visibility.Visible)
                {
                    continue;
                }
                visible++;
                cellWidth = Math.Max(cellWidth, child.DesiredSize.Width);
                cellHeight = Math.Max(cellHeight, child.DesiredSize.Height);
            }
            if (visible == 0)
            {
                return new Size(0, 0);
            }
            // Number of cells that fit, counting a gap between each. Example: width 100, cells 44
            // wide: (100+2)/(44+2) = 2.2, giving 2. An unbounded width puts everything on one row.
            var fit = double.IsInfinity(available.Width)
                ? visible
                : Math.Max(1, (int)((available.Width + Spacing) / (cellWidth + Spacing)));
            // 一行に収まらなければ、なるべく二行に均等に分けます。
            var halves = (visible + 1) / 2;
            // Columns pick all visible knobs if they fit, else half rounded up if that fits, else
            // whatever fits. Example: 5 knobs with room for 4 gives 3 columns (rows of 3 and 2)
            // rather than 4 and 1.
            columns = fit >= visible ? visible : fit >= halves ? halves : fit;
            // Ceiling division. Example: 5 knobs in 3 columns gives 2 rows.
            var rows = (visible + columns - 1) / columns;
            return new Size(
                columns * cellWidth + (columns - 1) * Spacing,
                rows * cellHeight + (rows - 1) * RowSpacing);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var index = 0;
            foreach (var child in Children)
            {
                if (child.Visibility != Visibility.Visible)
                {
                    // Hidden children are given an empty rect and do not use up a slot, so visible
                    // knobs stay packed in order.
                    child.Arrange(new Rect(0, 0, 0, 0));
                    continue;
                }
                // Fills row by row: with 3 columns, visible index 4 lands at column 1, row 1.
                var column = index % columns;
                var row = index / columns;
                child.Arrange(new Rect(
                    column * (cellWidth + Spacing),
                    row * (cellHeight + RowSpacing),
                    cellWidth,
                    cellHeight));
                index++;
            }
            return finalSize;
        }
    }

    /// <summary>
    /// 1 つのつまみの設定。設定値に触れるのは
    /// <see cref="Get"/> / <see cref="Set"/> だけ。
    /// </summary>
    private sealed record Param(
        string Label,
        double Min,
        double Max,
        bool IsLog,
        Func<double> Get,
        Action<double> Set,
        Func<double, string> Format)
    {
        /// <summary>EQ のバンド番号。-1 なら色分けしません。</summary>
        public int Band { get; init; } = -1;

        /// <summary>初期値。指定がない場合は既定の設定値から決まる。</summary>
        public double? Reset { get; init; }

        /// <summary>このつまみの操作子。</summary>
        public RotaryKnob? Knob;
    }

    /// <summary>ノイズ除去の強さボタンの幅。</summary>
    private const double StrengthButtonWidth = 26;
    /// <summary>
    /// Knob diameter, which is also the knob's minimum width.
    /// </summary>
    private const double KnobSize = 44;
    private const double CellSpacing = 4;
    /// <summary>
    /// Upper limit on how far LayoutCells widens cells beyond their natural width in a left-aligned
    /// open row (1.25 means up to 25% wider).
    /// </summary>
    private const double MaxCellStretch = 1.25;

    /// <summary>
    /// Static flag set only around the Get call in BuildParamKnob, so Strip() hands back default
    /// values while a knob's reset point is being read.
    /// </summary>
    private static bool probingDefaults;

    /// <summary>
    /// A default channel strip built on first use and then reused. Its values act as the reset
    /// points for knobs without an explicit Reset.
    /// </summary>
    private static readonly Lazy<AppSetting.SessionSetting.PeerChannelStrip> defaultStrip
        = new(() => new AppSetting.SessionSetting.PeerChannelStrip());

    /// <summary>自分のマイクの設定。既定値を調べている間は既定の設定を返します。</summary>
    private static AppSetting.SessionSetting.PeerChannelStrip Strip()
    {
        // Outside probing, every read and write goes to the live microphone strip in
        // AppSetting.Instance at call time, never to a cached copy.
        if (!probingDefaults)
        {
            return AppSetting.Instance.sessionSetting.micChannelStrip;
        }
        return defaultStrip.Value;
    }

    private static AppSetting.SessionSetting.NoiseSuppressorSetting Ns()
    {
        return AppSetting.Instance.sessionSetting.micNoiseSuppressor;
    }

    // ---- 各項目の並び ------------------------------------------------------

    private void BuildSections()
    {
        // Shared ±12 dB range for the four EQ band gains.
        var gainMin = -12f;
        var gainMax = 12f;

        // Has no knobs. BuildCell gives this section the strength buttons instead, and its
        // settings come from Ns(), not Strip().
        sections.Add(new Section
        {
            Tag = "NoiseSuppressor",
            Name = "ノイズ除去",
            IsOn = () => Ns().enabled,
            SetOn = on => Ns().enabled = on,
            Params = Array.Empty<Param>(),
        });

        // Band numbers 1 to 4 make BuildParamKnob color these knobs with the matching EQ band
        // colors.
        sections.Add(new Section
        {
            Tag = "EQ",
            Name = "EQ",
            IsOn = () => Strip().eqEnabled,
            SetOn = on => Strip().eqEnabled = on,
            Params = new[]
            {
                new Param("低域", gainMin, gainMax, false,
                    () => Strip().lowGainDb,
                    v => Strip().lowGainDb = (float)v, GainText) { Band = 1 },
                new Param("中域 1", gainMin, gainMax, false,
                    () => Strip().mid1GainDb,
                    v => Strip().mid1GainDb = (float)v, GainText) { Band = 2 },
                new Param("中域 2", gainMin, gainMax, false,
                    () => Strip().mid2GainDb,
                    v => Strip().mid2GainDb = (float)v, GainText) { Band = 3 },
                new Param("高域", gainMin, gainMax, false,
                    () => Strip().highGainDb,
                    v => Strip().highGainDb = (float)v, GainText) { Band = 4 },
            },
        });

        // ゲート(しきい値を下回る音を抑えて残響や雑音を減らす)
        sections.Add(new Section
        {
            Tag = "Gate",
            Name = "ゲート",
            IsOn = () => Strip().gateEnabled,
            SetOn = on => Strip().gateEnabled = on,
            Params = new[]
            {
                new Param("しきい値", -60, 0, false,
                    () => Strip().gateThresholdDb,
                    v => Strip().gateThresholdDb = (float)v, DbCeilText),
                new Param("減衰量", 0, 80, false,
                    () => Strip().gateRangeDb,
                    v => Strip().gateRangeDb = (float)v, v => $"{v:0} dB"),
            },
        });

        sections.Add(new Section
        {
            Tag = "Enhancer",
            Name = "エンハンサー",
            IsOn = () => Strip().enhancerEnabled,
            SetOn = on => Strip().enhancerEnabled = on,
            Params = new[]
            {
                new Param("帯域", 1000, 8000, true,
                    () => Strip().enhancerFreqHz,
                    v => Strip().enhancerFreqHz = (float)v, v => $"{v:0} Hz"),
                new Param("量", 0, 1, false,
                    () => Strip().enhancerAmount,
                    v => Strip().enhancerAmount = (float)v, PercentText),
            },
        });

        // ディエッサー(歯擦音を抑える)。
        sections.Add(new Section
        {
            Tag = "DeEss",
            Name = "ディエッサー",
            IsOn = () => Strip().deEsserEnabled,
            SetOn = on => Strip().deEsserEnabled = on,
            Reduction = r => r.deEss,
            Params = new[]
            {
                new Param("しきい値", -60, 0, false,
                    () => Strip().deEsserThresholdDb,
                    v => Strip().deEsserThresholdDb = (float)v, DbCeilText),
                new Param("上限", 0, 30, false,
                    () => Strip().deEsserRangeDb,
                    v => Strip().deEsserRangeDb = (float)v, DbCeilText),
            },
        });

        sections.Add(new Section
        {
            Tag = "Comp",
            Name = "コンプ",
            IsOn = () => Strip().compEnabled,
            SetOn = on => Strip().compEnabled = on,
            Reduction = r => r.comp,
            Params = new[]
            {
                new Param("しきい値", -60, 0, false,
                    () => Strip().compThresholdDb,
                    v => Strip().compThresholdDb = (float)v, DbCeilText),
                new Param("レシオ", 1, 20, true,
                    () => Strip().compRatio,
                    v => Strip().compRatio = (float)v, v => $"{v:0.0} :1"),
                new Param("メイク", -12, 24, false,
                    () => Strip().compMakeupDb,
                    v => Strip().compMakeupDb = (float)v, GainText),
            },
        });

        sections.Add(new Section
        {
            Tag = "Delay",
            Name = "ディレイ",
            IsOn = () => Strip().delayEnabled,
            SetOn = on => Strip().delayEnabled = on,
            Params = new[]
            {
                new Param("時間", 20, 2000, true,
                    () => Strip().delayTimeMs,
                    v => Strip().delayTimeMs = (float)v, v => $"{v:0} ms"),
                new Param("返りの量", 0, 1, false,
                    () => Strip().delayMix,
                    v => Strip().delayMix = (float)v, PercentText),
            },
        });

        sections.Add(new Section
        {
            Tag = "Limiter",
            Name = "リミッター",
            IsOn = () => Strip().limiterEnabled,
            SetOn = on => Strip().limiterEnabled = on,
            Reduction = r => r.limiter,
            Params = new[]
            {
                new Param("天井", -12, 0, false,
                    () => Strip().limiterCeilingDb,
                    v => Strip().limiterCeilingDb = (float)v, v => $"{v:0.0} dBFS"),
            },
        });

        // The amount knob reads and writes a session-level value instead of a Strip() field, and
        // clamps writes to 0..1.
        sections.Add(new Section
        {
            Tag = "Reverb",
            Name = "リバーブ",
            IsOn = () => Strip().reverbEnabled,
            SetOn = on => Strip().reverbEnabled = on,
            Params = new[]
            {
                new Param("響きの量", 0, 1, false,
                    () => AppSetting.Instance.sessionSetting.micReverbSendToMonitor,
                    v => AppSetting.Instance.sessionSetting.micReverbSendToMonitor = (float)Math.Clamp(v, 0, 1),
                    PercentText)
                {
                    // An explicit reset point, so BuildParamKnob does not probe defaults for this
                    // knob.
                    Reset = 0.5,
                },
            },
        });

        // Has no SetOn, so no switch is shown. It counts as on when |pan| exceeds 0.001. Example
        // format: -0.3 shows as "L30", and anything within ±0.005 shows as centered.
        sections.Add(new Section
        {
            Tag = "Pan",
            Name = "パン",
            IsOn = () => Math.Abs(Strip().pan) > 0.001f,
            Params = new[]
            {
                new Param("定位", -1, 1, false,
                    () => Strip().pan,
                    v => Strip().pan = (float)v,
                    v => Math.Abs(v) < 0.005 ? "中央" : v < 0 ? $"L{-v * 100:0}" : $"R{v * 100:0}"),
            },
        });
    }

    // ---- 項目のセル --------------------------------------------------------

    private void BuildCell(Section section)
    {
        // 項目名。押すとその項目の窓を開きます。
        var name = new TextBlock { Text = section.Name, Style = StyleOf("MicFxStripNameTextStyle") };
        // Kept so ApplyOpenState can swap the name's style and SnapToRowEdge can read its height.
        section.NameText = name;
        var nameButton = new Button
        {
            Content = name,
            Style = StyleOf("MicFxStripPlainButtonStyle"),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        ToolTipService.SetToolTip(nameButton, $"{section.Name}のすべての項目を窓で開きます");

        // Asks for a window showing just this section, identified by its Tag.
        nameButton.Click += (_, _) => WindowRequested?.Invoke(section.Tag);
        // ポインターが乗っている間だけ下線を引きます。
        nameButton.PointerEntered += (_, _) => name.TextDecorations = Windows.UI.Text.TextDecorations.Underline;
        nameButton.PointerExited += (_, _) => name.TextDecorations = Windows.UI.Text.TextDecorations.None;
        nameButton.PointerCaptureLost += (_, _) => name.TextDecorations = Windows.UI.Text.TextDecorations.None;

        // 見出し行: スイッチ・名前・右端の表示。
        var header = new Grid { ColumnSpacing = 2 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        FrameworkElement headerTrailing;
        // Sections with a setter get a MiniSwitch in column 0. The others (only Pan here) get a
        // spacer there and a summary text in column 2.
        if (section.SetOn is { } setOn)
        {
            var onOff = new MiniSwitch(section.Name);
            onOff.Click += (_, _) =>
            {
                // Flips the current setting instead of trusting the switch's own state. Commit
                // runs before RefreshFromSettings, so committing is already false and the refresh
                // can move knobs as well.
                setOn(!section.IsOn());
                Commit(section);
                RefreshFromSettings();
            };
            section.Switch = onOff;
            headerTrailing = onOff;
        }
        else
        {
            // スイッチのない項目は、スイッチの代わりに空きを置きます。
            section.Spacer = new Border();
            headerTrailing = section.Spacer;
            // 既定値から離れているとき畳みでも把握できるように添えて出す。
            section.SummaryText = UiStyles.Text("", TextRole.Micro);
            section.SummaryText.TextWrapping = TextWrapping.NoWrap;
            section.SummaryText.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(section.SummaryText, 2);
            header.Children.Add(section.SummaryText);
        }

        Grid.SetColumn(nameButton, 1);
        header.Children.Add(headerTrailing);
        header.Children.Add(nameButton);

        // Only DeEss, Comp and Limiter have a Reduction selector, so only they get a live readout.
        // It also sits in column 2.
        if (section.Reduction is not null)
        {
            section.ReductionText = UiStyles.Text("", TextRole.Micro);
            section.ReductionText.TextWrapping = TextWrapping.NoWrap;
            section.ReductionText.VerticalAlignment = VerticalAlignment.Center;
            ToolTipService.SetToolTip(section.ReductionText, "今どれだけ抑えているか (dB)");
            Grid.SetColumn(section.ReductionText, 2);
            header.Children.Add(section.ReductionText);
        }

        section.ParamPanel = new StackPanel { Spacing = 0 };

        // ノイズ除去は強さの切り替えを並べます。
        if (section.Tag == "NoiseSuppressor")
        {
            section.ParamPanel.Children.Add(BuildStrengthRow(section));
        }

        // Knob panel for sections with parameters. Param order sets the knob order.
        if (section.Params.Length > 0)
        {
            var knobs = new EvenKnobPanel();

            foreach (var param in section.Params)
            {
                knobs.Children.Add(BuildParamKnob(section, param));
            }

            section.ParamPanel.Children.Add(knobs);
        }

        var body = new StackPanel { Spacing = 2 };
        body.Children.Add(header);
        body.Children.Add(section.ParamPanel);

        section.Cell = new Border
        {
            Style = StyleOf("MicFxStripCellBorderStyle"),
            Child = body,
        };
    }

    /// <summary>
    /// ノイズ除去の強さ (弱・中・強) を選ぶボタンの行。
    /// </summary>
    private FrameworkElement BuildStrengthRow(Section section)
    {
        // The button index is the stored strength value: 0, 1 and 2 in this label order.
        string[] labels = { "弱", "中", "強" };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Margin = new Thickness(0, 2, 0, 0),
        };
        section.Strength = new ToggleButton[labels.Length];
        for (var i = 0; i < labels.Length; i++)
        {
            // A per-iteration copy, so each click handler stores its own index and not the final
            // loop value.
            var index = i;
            var button = new ToggleButton
            {
                Content = UiStyles.Text(labels[i], TextRole.Micro),
                MinHeight = 0,
                MinWidth = 0,
                Width = StrengthButtonWidth,
                Height = 60,
                Padding = new Thickness(0),
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            AutomationProperties.SetName(button, "ノイズ除去 " + labels[i]);
            // Writes the strength and commits. The RefreshFromSettings that follows then checks
            // only the matching button, undoing the automatic toggle on the other buttons.
            button.Click += (_, _) =>
            {
                var setting = Ns();
                setting.strength = index;
                Commit(section);
                RefreshFromSettings();
            };
            row.Children.Add(button);
            section.Strength[i] = button;
        }
        return row;
    }

    /// <summary>
    /// つまみ 1 個を作ります。位置は 0〜1000 で、値とは <see cref="ToSlider"/> /
    /// <see cref="FromSlider"/> で変換します。
    /// </summary>
    private FrameworkElement BuildParamKnob(Section section, Param p)
    {
        // The knob's reset point is the explicit Reset value if there is one. Otherwise it is the
        // value Get returns while probingDefaults makes Strip() return defaults.
        var reset = p.Reset;
        if (!reset.HasValue)
        {
            // The finally clears the flag even if Get throws, and a throw leaves the reset point
            // as NaN (no reset position).
            probingDefaults = true;
            try { reset = p.Get(); } catch { reset = double.NaN; }
            finally { probingDefaults = false; }
        }

        // Knobs always run on a 0..1000 position scale. Origin marks the zero point only for
        // linear ranges that cross zero: EQ ±12 gives 500, and makeup -12..24 gives about 333.
        var knob = new RotaryKnob
        {
            Minimum = 0,
            Maximum = 1000,
            Step = 1,
            SmallChange = 20,
            LargeChange = 100,
            KnobSize = KnobSize,
            MinWidth = KnobSize,
            Label = p.Label,
            Origin = p.IsLog || p.Min >= 0 || p.Max <= 0
                ? double.NaN : ToSlider(p, 0),
            ResetValue = double.IsNaN(reset.Value) ? double.NaN : ToSlider(p, reset.Value),
        };
        // 帯域つまみは EQ のバンドと同じ色にします。
        if (p.Band >= 0)
        {
            knob.ArcBrush = ChannelStripWindow.BandHandleBrush(p.Band);
            knob.LabelBrush = ChannelStripWindow.BandHeaderBrush(p.Band);
        }
        AutomationProperties.SetName(knob, $"{section.Name} {p.Label}");
        ToolTipService.SetToolTip(
            knob,
            $"{section.Name}の{p.Label}。" +
            "上か右へドラッグで回します (Shift で細かく)。ダブルクリックで初期値、右クリックで数値を入力します。");
        p.Knob = knob;

        // The position is turned back into a value and shown every time. Only user-driven changes
        // reach Set and Commit.
        knob.ValueChanged += (_, e) =>
        {
            var value = FromSlider(p, e.NewValue);
            // 設定を反映しているときも表示は更新します。
            ShowKnobValue(p, value);
            if (applying)
            {
                return;
            }
            p.Set(value);
            Commit(section);
        };

        // 右クリックで数値を入力します。
        knob.RightTapped += (_, e) =>
        {
            e.Handled = true;
            // The flyout shows the formatted range and the current value. Setting knob.Value goes
            // through ToSlider's clamping and then ValueChanged, which stores and commits the
            // result.
            ValueInputFlyout.Show(knob,
                $"{section.Name}の{p.Label}: {p.Format(p.Min)} 〜 {p.Format(p.Max)}",
                p.Format(p.Get()),
                text => ChannelStripWindow.ParseKnobInput(text, p.Min, p.Max),
                value => knob.Value = ToSlider(p, value)
            );
        };
        return knob;
    }

    /// <summary>
    /// Returns when there is no knob. Otherwise KnobTexts splits the formatted text into a number
    /// and a unit for the knob's two displays.
    /// </summary>
    private static void ShowKnobValue(Param p, double value)
    {
        if (p.Knob is null)
        {
            return;
        }
        var (number, unit) = ChannelStripWindow.KnobTexts(p.Format(value));
        p.Knob.ValueDisplay = number;
        p.Knob.UnitDisplay = unit;
    }

    /// <summary>値をつまみの位置 (0〜1000) に変換します。</summary>
    private static double ToSlider(Param p, double value)
    {
        // Values outside the range are clamped first, so a position is always within 0..1000.
        var clamped = Math.Clamp(value, p.Min, p.Max);
        // Log ranges need Min > 0, which holds for every log Param here. Example: delay 200 ms on
        // 20..2000 gives log(10)/log(100) = 0.5, so position 500. Gate -30 dB on -60..0 gives 500
        // linearly.
        var position = p.IsLog
            ? Math.Log(clamped / p.Min) / Math.Log(p.Max / p.Min)
            : (clamped - p.Min) / (p.Max - p.Min);
        return position * 1000;
    }

    /// <summary>つまみの位置 (0〜1000) から値を求めます。</summary>
    private static double FromSlider(Param p, double position)
    {
        // Inverse of ToSlider. Example: delay at position 250 gives 20 × 100^0.25 ≈ 63.2 ms, and
        // EQ at position 750 gives +6 dB.
        var ratio = Math.Clamp(position / 1000, 0, 1);
        return p.IsLog
            ? p.Min * Math.Pow(p.Max / p.Min, ratio)
            : p.Min + (p.Max - p.Min) * ratio;
    }

    /// <summary>
    /// 項目の設定を変えたあとの保存と反映。
    /// </summary>
    private void Commit(Section section)
    {
        // The flag is cleared in finally, which also covers the early return and any exception.
        committing = true;
        try
        {
            // Noise suppressor settings are saved and pushed directly, then the room's own strip
            // UI and any open strip windows for the self target are refreshed. Every other section
            // goes through ChannelStripSettings.CommitSelfChange.
            if (section.Tag == "NoiseSuppressor")
            {
                AppSetting.RequestSave();
                AsioManager.TryPushNativeSettings();

                if (App.MainWindow?.CurrentPage is LSSS_Room room)
                {
                    room.RefreshSelfStripUi();
                }
                ChannelStripWindow.RefreshOpenWindows(
                    ChannelStripWindow.StripTarget.Self,
                    null);
                return;
            }
            ChannelStripSettings.CommitSelfChange();
        }
        finally
        {
            committing = false;
        }
    }

    // ---- 表示 --------------------------------------------------------------

    /// <summary>設定値を表示に反映します。</summary>
    public void RefreshFromSettings()
    {
        // This first pass always runs, even during Commit: switch states, Pan's summary and the
        // dimming of sections that are off.
        foreach (var section in sections)
        {
            var isOn = section.IsOn();
            section.Switch?.SetOn(isOn);

            if (section.SummaryText is not null)
            {
                // Only Pan has SummaryText. It shows its formatted value when off-center and the
                // centered label otherwise, in accent color only when off-center.
                section.SummaryText.Text = isOn ? section.Params[0].Format(section.Params[0].Get()) : "中央";
                section.SummaryText.Foreground = isOn ? ThemeBrushes.Follow("AccentTextFillColorPrimaryBrush") : ThemeBrushes.TextSecondary;
            }

            // Pan is never dimmed, because being "off" for Pan only means its value is centered.
            var enabled = isOn || section.Tag == "Pan";
            section.ParamPanel.Opacity = enabled ? 1 : 0.5;
            section.NameText.Opacity = enabled ? 1 : 0.6;
        }

        if (committing)
        {
            return;
        }

        // The flag is cleared in finally, so a throwing Get cannot leave later knob changes stuck
        // without commits.
        applying = true;
        try
        {
            foreach (var section in sections)
            {
                foreach (var param in section.Params)
                {
                    var value = param.Get();
                    var position = ToSlider(param, value);
                    // ほぼ同じ位置なら動かしません。
                    if (Math.Abs(param.Knob!.Value - position) > 0.5)
                    {
                        // Positions within half a step are left alone, so rounding alone does not
                        // fire ValueChanged. The readout is still refreshed below.
                        param.Knob.Value = position;
                    }
                    ShowKnobValue(param, value);
                }
                // Only the noise suppressor section has strength buttons.
                if (section.Strength is not null)
                {
                    var current = Ns().strength;
                    for (var i = 0; i < section.Strength.Length; i++)
                    {
                        section.Strength[i].IsChecked = current == i;
                    }
                }
            }
        }
        finally
        {
            applying = false;
        }
    }

    /// <summary>
    /// いま抑えている量 (dB) を項目ごとに表示します。オフの項目は 0 として扱います。
    /// </summary>
    private void UpdateReductions()
    {
        // Reads the compressor, de-esser and limiter reduction once per tick, and each section
        // picks its own value from it.
        var reductions = ChannelStripWindow.ReadMicReductionDb();
        foreach (var section in sections)
        {
            if (section.Reduction is null || section.ReductionText is null)
            {
                continue;
            }
            // Sections that are off show nothing, even if the reader still reports some reduction.
            var raw = section.IsOn() ? section.Reduction(reductions) : 0f;
            var snapped = MathF.Round(raw * 2) / 2; // 0.5dB 刻みにして、細かい揺れで書き換えないようにします
            // Unchanged values skip the text write. Example: raw 3.3 dB becomes Round(6.6)/2 =
            // 3.5.
            if (snapped == section.LastReduction)
            {
                continue;
            }
            section.LastReduction = snapped;
            // Positive values show with a leading minus sign. Zero or negative values clear the
            // text.
            section.ReductionText.Text = snapped > 0 ? $"−{snapped:0.0}" : "";
        }
    }

    /// <summary>
    /// 項目帯の高さの上限を決めます。開いているときは行の切れ目に合わせます。
    /// </summary>
    /// <returns>上限が変わったか</returns>
    public bool SetMaxBodyHeight(double height)
    {
        // Snapping also sets cutMidRow, which the fade check just below relies on.
        height = SnapToRowEdge(height);

        UpdateCellFade();
        // Changes under 1 pixel are ignored and reported as no change, so callers do not redo
        // layout for them.
        if (Math.Abs(cellScroller.MaxHeight - height) < 1)
        {
            return false;
        }
        cellScroller.MaxHeight = height;
        return true;
    }

    /// <summary>
    /// 高さを、収まる行の下端か、次の行の名前が見えるところまでに合わせます。
    /// </summary>
    private double SnapToRowEdge(double height)
    {
        // Rows only have ActualHeight after a layout pass. Before that rows[0] is 0 and the raw
        // height is used.
        var rows = grid.RowDefinitions;

        // Any open strip taller than the limit starts out counted as cut mid-row. Only a
        // successful snap below clears that.
        cutMidRow = isOpen
            && grid.ActualHeight > height;

        if (!isOpen || rows.Count < 2 || grid.ActualHeight <= height || rows[0].ActualHeight <= 0)
        {
            return height;
        }
        // 行の上端から名前の下までの高さ。
        var section = sections[0];
        // Height from a row's top to just below its names, taken from the first cell's padding and
        // name plus 4. Every row is assumed to start the same way.
        var frame = section.Cell.Padding.Top
            + section.NameText.ActualHeight
            + 4;
        var best = -1.0;
        double top = 0;
        // Walks the rows from the top and keeps the last edge that fits, which is the largest.
        // Example: rows 80 and 80, spacing 4, frame 20, limit 120: bottom 80 fits, then 84+20 =
        // 104 fits, 164 does not, so the limit becomes 104.
        for (int row = 0; row < rows.Count; row++)
        {
            if (row > 0 && top + frame <= height)
            {
                best = top + frame;
            }
            var bottom = top + rows[row].ActualHeight;
            if (bottom <= height)
            {
                best = bottom;
            }
            top = bottom + grid.RowSpacing;
        }
        // A snapped edge ends at a clean boundary, so the fade is not needed. If the first row
        // alone is taller than the limit, nothing fits, and the raw height is kept with the fade
        // allowed.
        if (best > 0)
        {
            cutMidRow = false;
        }
        return best > 0 ? best : height;
    }

    /// <summary>
    /// 行の途中で切れていて、下に続きがあるときだけぼかしを出します。
    /// </summary>
    private void UpdateCellFade()
    {
        // Shown only when content is cut mid-row, can scroll, and is not yet scrolled to the
        // bottom, all within a 0.5 pixel tolerance.
        var faded = cutMidRow
            && cellScroller.ScrollableHeight > 0.5
            && cellScroller.VerticalOffset < cellScroller.ScrollableHeight - 0.5;
        var visibility = faded ? Visibility.Visible : Visibility.Collapsed;
        if (cellFade.Visibility != visibility)
        {
            cellFade.Visibility = visibility;
        }
    }

    /// <summary>いま項目帯が占めている高さ。</summary>
    public double BodyHeight => cellScroller.ActualHeight;

    /// <summary>
    /// 帯を開閉します。
    /// </summary>
    public void SetOpen(bool open)
    {
        // laidOutKey is null until the first LayoutCells call, so calls before that always apply
        // the state, even when it is unchanged.
        if (isOpen == open && laidOutKey is not null)
        {
            return;
        }
        isOpen = open;
        ApplyOpenState();
        // With no width yet, layout waits for the grid's SizeChanged, which calls LayoutCells with
        // the real width.
        if (grid.ActualWidth > 0)
        {
            LayoutCells(grid.ActualWidth);
        }
    }

    private void ApplyOpenState()
    {
        // Closed shows the expand icon and open shows the collapse icon. The tooltip and
        // automation name follow the same state.
        openButton.Content = isOpen ? collapseIcon : expandIcon;
        var openTip = isOpen ? "マイクFx を閉じる" : "マイクFx を開く";
        ToolTipService.SetToolTip(openButton, openTip);
        AutomationProperties.SetName(openButton, openTip);

        var visibility = isOpen ? Visibility.Visible : Visibility.Collapsed;
        foreach (var section in sections)
        {
            section.ParamPanel.Visibility = visibility;
            section.NameText.Style = StyleOf(
                isOpen ? "MicFxStripNameTextStyle" : "MicFxStripValueTextStyle");
            // Closed cells get a smaller padding and hide their knobs. SnapToRowEdge reads this
            // padding when it computes the name band.
            section.Cell.Padding = isOpen
                ? new Thickness(4, 3, 4, 3)
                : new Thickness(3, 2, 3, 2);
            section.Switch?.SetCompact(!isOpen);
            if (section.Spacer is not null)
            {
                // The spacer width changes with the open state, just like the switch's compact
                // mode set above.
                section.Spacer.Width = isOpen ? 29.5 : 23;
            }
            if (section.SummaryText is not null)
            {
                // 要約は閉じているときだけ出します。
                section.SummaryText.Visibility = isOpen ? Visibility.Collapsed : Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// 項目を折り返して幅に収めます。
    /// </summary>
    private void LayoutCells(double width)
    {
        const double spacing = 4;

        // 各項目の自然な幅を測ります。
        var natural = new double[sections.Count];
        // Each cell's unconstrained width, measured in its current open or closed form. Both the
        // row split and the column widths use it.
        for (int i = 0; i < sections.Count; i++)
        {
            sections[i].Cell.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            natural[i] = sections[i].Cell.DesiredSize.Width;
        }
        List<int> rows;
        // Open layout balances rows for the width. Closed layout uses fixed group sizes.
        if (isOpen)
        {
            rows = BalancedRows(natural, width);
        }
        else
        {
            // 閉じているときは、全項目を一行か 5 個ずつで並べ、どちらも収まらなければ 3 個ずつにします。
            var columns = 3;
            // Tries all sections on one row, then groups of 5, and falls back to 3. Example: the
            // 10 sections fit neither way, so rows start at 0, 3, 6 and 9, and the last row holds
            // one cell.
            foreach (var candidate in new[] { sections.Count, 5 })
            {
                var fits = true;
                for (int start = 0; start < sections.Count && fits; start += candidate)
                {
                    double rowWidth = 0;
                    for (var i = start; i < Math.Min(start + candidate, sections.Count); i++)
                    {
                        rowWidth += natural[i] + (i > start ? spacing : 0);
                    }
                    fits = width >= rowWidth;
                }
                if (fits)
                {
                    columns = candidate;
                    break;
                }
            }
            // Rows are stored as the index of each row's first section. A row ends where the next
            // one starts, or at the end of the list.
            rows = new List<int> { 0 };
            for (int i = columns; i < sections.Count; i += columns)
            {
                rows.Add(i);
            }
        }

        // 開閉か行割りが変わったときだけ並べ直します。
        var key = (isOpen ? "o" : "c") + string.Join(",", rows);
        // The key records open state plus row starts, e.g. "o0,4,7". If only the width changed,
        // the existing row grids are kept and only column widths are updated below.
        if (key != laidOutKey)
        {
            laidOutKey = key;
            // Cells are removed from their old row grids before being added to new ones, because a
            // XAML element can have only one parent.
            foreach (var earlierRow in rowGrids)
            {
                earlierRow.Children.Clear();
            }
            rowGrids.Clear();
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            for (int row = 0; row < rows.Count; row++)
            {
                // Row boundaries come from consecutive entries in rows. The last row runs to the
                // final section.
                var end = row + 1 < rows.Count ? rows[row + 1] : sections.Count;
                var rowGrid = new Grid { ColumnSpacing = spacing, HorizontalAlignment = HorizontalAlignment.Left };
                for (int i = rows[row]; i < end; i++)
                {
                    rowGrid.ColumnDefinitions.Add(new ColumnDefinition());
                    Grid.SetColumn(sections[i].Cell, i - rows[row]);
                    rowGrid.Children.Add(sections[i].Cell);
                }
                Grid.SetRow(rowGrid, row);
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.Children.Add(rowGrid);
                rowGrids.Add(rowGrid);
            }
        }

        // 各行の列幅を今の幅に合わせます。
        for (int row = 0; row < rowGrids.Count; row++)
        {
            // rows and rowGrids line up index for index, because both come from the same key.
            var firstColumn = rows[row];
            var columns = rowGrids[row].ColumnDefinitions;
            double used = 0;
            for (int i = 0; i < columns.Count; i++)
            {
                used += natural[firstColumn + i];
            }
            // Width left for the cells after the gaps between columns.
            var available = width - spacing * (columns.Count - 1);
            // Closed rows always fill the width. Open rows fill only when their natural widths
            // overflow.
            var fill = !isOpen || used > available;

            // 閉じているとき、または収まらないときは幅いっぱいに広げ、そうでなければ
            // 少しだけ広げて左に寄せます。
            rowGrids[row].HorizontalAlignment = fill ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            // Widening is capped at MaxCellStretch and at the free space. Example: 300 used with
            // 450 available gives min(1.25, 1.5) = 1.25, and with 330 available gives 1.1.
            var maxStretch = Math.Min(MaxCellStretch, available / Math.Max(1, used));
            for (int i = 0; i < columns.Count; i++)
            {
                // Fill rows share the width by star weights equal to natural widths (at least 1).
                // Other rows get fixed widths, floored so rounding cannot push them past the
                // space.
                columns[i].Width = fill
                    ? new GridLength(Math.Max(1, natural[firstColumn + i]), GridUnitType.Star)
                    : new GridLength(Math.Floor(natural[firstColumn + i] * maxStretch));
            }
        }
    }

    /// <summary>
    /// 順序を変えずに項目を行に分けます。詰めて並べたときと同じ行数のまま、
    /// いちばん広い行が最も狭くなる分け方を探します。
    /// </summary>
    private static List<int> BalancedRows(double[] natural, double width)
    {
        // CellSpacing matches the 4 pixel gap LayoutCells uses, so the widths tested here match
        // the real rows.
        var n = natural.Length;
        // from から to の手前までを並べた幅。
        double RowWidth(int from, int to)
        {
            double total = 0;
            for (var i = from; i < to; i++)
            {
                total += natural[i] + (i > from ? CellSpacing : 0);
            }
            return total;
        }

        // Greedy pass: each row takes cells until the next would overflow. Its row count is the
        // target for the balanced search.
        var cache = new[] { 0 };
        var start = 0;
        // Starting at 1 keeps the first cell on row 0 even when it alone is wider than the width.
        for (int i = 1; i < n; i++)
        {
            if (RowWidth(start, i + 1) > width)
            {
                cache = cache.Append(i).ToArray();
                start = i;
            }
        }

        // Everything fits on one row, so there is nothing to balance.
        var rows = cache.Length;
        if (rows == 1)
        {
            return cache.ToList();
        }

        List<int>? best = null;
        var bestMax = double.MaxValue;
        var breaks = new List<int> { 0 };

        // 切れ目を順に試し、いちばん広い行の幅が最小になる分け方を探します。
        void Search(int from, int rowsLeft, double maxSoFar)
        {
            // Cuts off any branch whose widest row already matches or exceeds the best split
            // found.
            if (maxSoFar >= bestMax)
            {
                return;                 // これまでの最良より良くならない
            }

            // The last row takes all remaining cells, and the split is rejected if that row
            // overflows.
            if (rowsLeft == 1)
            {
                var last = RowWidth(from, n);
                if (last > width)
                {
                    return;
                }
                var worst = Math.Max(maxSoFar, last);
                if (worst < bestMax)
                {
                    bestMax = worst;
                    best = new List<int>(breaks);
                }
                return;
            }

            // Each later row must get at least one cell, which limits how far this row can extend.
            var mustLeave = rowsLeft - 1;
            for (int end = from + 1; end <= n - mustLeave; end++)
            {
                var width1 = RowWidth(from, end);
                // Widths only grow as cells are added, so once a row overflows, longer rows are
                // skipped too. Example: five 100-wide cells at width 320: greedy gives rows
                // starting at 0 and 3, and the search finds 0 and 2, with widest row 308.
                if (width1 > width)
                {
                    break;              // これ以上足しても収まらない
                }
                breaks.Add(end);
                Search(end, rowsLeft - 1, Math.Max(maxSoFar, width1));
                breaks.RemoveAt(breaks.Count - 1);
            }
        }

        Search(0, rows, 0);
        // If no split with the greedy row count fits, for example because one cell is wider than
        // the width, the greedy split is returned.
        return best ?? cache.ToList();
    }

    private static BitmapIcon PanelIcon(string file) => new()
    {
        UriSource = new Uri("ms-appx:///Resource/Icons/" + file),
        ShowAsMonochrome = true,
        Width = 18,
        Height = 18,
    };

    private static Button SmallButton(string text, string tip)
    {
        var button = new Button
        {
            Content = text,
            MinHeight = 0,
            Padding = new Thickness(8, 2, 8, 2),
        };
        ToolTipService.SetToolTip(button, tip);
        return button;
    }

    /// <summary>
    /// Assumes the key exists in the application resources as a Style.
    /// </summary>
    private static Style StyleOf(string key) => (Style)Application.Current.Resources[key];
    /// <summary>
    /// Signed format with one decimal, e.g. 3 gives "+3.0 dB", -3 gives "-3.0 dB" and 0 gives "0.0
    /// dB".
    /// </summary>
    private static string GainText(double value) => $"{value:+0.0;-0.0;0.0} dB";
    private static string DbCeilText(double value) => $"{value:0} dB";
    /// <summary>
    /// Turns a 0..1 fraction into a whole percentage, e.g. 0.5 gives "50%".
    /// </summary>
    private static string PercentText(double value) => $"{value * 100:0}%";
}
