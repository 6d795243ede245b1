/*
 * Builds the display card for one member's lane in the sync monitor window. It lays out a
 * two-column grid: text readouts and a gauge canvas on the left spanning both rows, the waveform
 * canvas at the top right, and a row with a button and two slider panels beneath the waveform.
 * Many parts start blank, collapsed or unpositioned, and all of them are returned inside a
 * WaveformLaneView so other code can fill in text, place the gauge shapes and draw the waveform.
 * Slider changes reach ApplyLaneCorrSlider and ApplyLaneMicSlider only while the view's
 * UpdatingLaneSliders flag is false, which lets code move a slider without it counting as user
 * input.
 */
global using NAudio.Wave;
using System;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Input;
using Windows.UI;
using Windows.Graphics;
using Windows.ApplicationModel.DataTransfer;

namespace PribeZa;

/// <summary>
/// SYNCモニター (別ウインドウ)。メンバーごとの再生キュー/揺らぎ吸収バッファ/マイク入力 の
/// 波形とゲージを並べて表示し、手動SYNC補正とマイク遅延のスライダーも置く。
/// </summary>
public sealed partial class LSSS_SyncMonitor : Window
{
    /// <summary>
    /// Each call creates a fresh set of controls. The event handlers capture the returned view, so
    /// each lane's sliders act only on their own lane.
    /// </summary>
    private static WaveformLaneView CreateWaveformLaneView()
    {
        // ---- カードの骨組み: [左:テキスト+ゲージ][右:波形//スライダー//操作ボタン] ----
        var root = new Border
        {
            BorderBrush = ThemeBrushes.Follow("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8),
        };
        // The first column is fixed at 280 wide and the second takes the remaining width. Both
        // rows size to their content: row 0 holds the waveform and row 1 holds the controls
        // beneath it.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.ColumnSpacing = 10;
        grid.RowSpacing = 4;

        // ---- 左カラム (テキスト+ゲージ) ----
        var nameText = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 19, TextTrimming = TextTrimming.CharacterEllipsis };
        var totalText = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        var delayWarnText = new TextBlock
        {
            // 合計遅延の超過警告。
            FontFamily = new FontFamily("Consolas"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeBrushes.Danger,
            Visibility = Visibility.Collapsed,
        };
        // The total and its overrun warning share one horizontal panel, so the warning appears
        // directly after the total once it is made visible.
        var totalGroup = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { totalText, delayWarnText } };
        var syncJbufText = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 11, Opacity = 0.78, TextWrapping = TextWrapping.Wrap };
        var queueText = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 14, FontWeight = FontWeights.SemiBold, Opacity = 0.88, TextWrapping = TextWrapping.Wrap };
        var bufferSamplesText = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 11, Opacity = 0.72, TextWrapping = TextWrapping.Wrap };
        var levelText = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 11 };
        var peakText = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 11 };
        var expectedText = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 11 };
        // The three background bands are 12 high and only 0.15 opaque. They have no width or
        // canvas position here and start collapsed, so nothing shows until later code sizes,
        // places and reveals them.
        var gauge_RedBand = new Rectangle
        {
            Height = 12,
            Fill = GetWaveformBrush(ChartRole.Bad),
            Opacity = 0.15,
            Visibility = Visibility.Collapsed,
        };
        var gauge_GreenBand = new Rectangle
        {
            Height = 12,
            Fill = GetWaveformBrush(ChartRole.Good),
            Opacity = 0.15,
            Visibility = Visibility.Collapsed,
        };
        var gauge_YellowBand = new Rectangle
        {
            Height = 12,
            Fill = GetWaveformBrush(ChartRole.Warn),
            Opacity = 0.15,
            Visibility = Visibility.Collapsed,
        };
        // The sync and buffer segments are thin 3-high strips and the current bar is 5 high, so
        // all of them stay readable over the wider bands.
        var gauge_SyncSeg = new Rectangle
        {
            Height = 3,
            Fill = GetWaveformBrush(ChartRole.Series6),
            Opacity = 0.6,
            Visibility = Visibility.Collapsed,
        };
        var gauge_JbufSeg = new Rectangle
        {
            Height = 3,
            Fill = GetWaveformBrush(ChartRole.Series2),
            Opacity = 0.6,
            Visibility = Visibility.Collapsed,
        };
        var gauge_CurrentBar = new Rectangle
        {
            Height = 5,
            Fill = GetWaveformBrush(ChartRole.Series1),
            Opacity = 0.9,
            Visibility = Visibility.Collapsed,
        };
        // The target line and the min and max ticks are built by CreateReusableLine with a chart
        // role and two numeric settings each.
        var gauge_TargetLine = CreateReusableLine(ChartRole.Marker, 1.5, 1.0);
        var gauge_MinTick = CreateReusableLine(ChartRole.Bad, 1.0, 0.8);
        var gauge_MaxTick = CreateReusableLine(ChartRole.Axis, 1.0, 0.5);
        // Children of a Canvas are drawn in collection order, later ones on top. The bands come
        // first, then the segments, the current bar and the lines. Reordering this list changes
        // which shapes cover which.
        var gauge = new Canvas
        {
            Width = GaugeWidth,
            Height = GaugeHeight,
            Margin = new Thickness(0, 2, 0, 2),
            Children =
            {
                gauge_RedBand,
                gauge_GreenBand,
                gauge_YellowBand,
                gauge_SyncSeg,
                gauge_JbufSeg,
                gauge_CurrentBar,
                gauge_TargetLine,
                gauge_MinTick,
                gauge_MaxTick,
            },
        };
        // The left column stacks the readouts top to bottom with the gauge between the queue text
        // and the buffer-sample text.
        var leftCol = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { nameText, totalGroup, syncJbufText, queueText, gauge, bufferSamplesText, levelText, peakText, expectedText },
        };
        // Spanning both rows keeps the left column beside both the waveform and the control row
        // rather than only the waveform.
        Grid.SetColumn(leftCol, 0);
        Grid.SetRowSpan(leftCol, 2);
        grid.Children.Add(leftCol);

        // ---- 中カラム (波形) ----
        var canvas = new Canvas
        {
            Width = WaveformCanvasWidth,
            Height = WaveformCanvasHeight,
            // 背景を明示
            Background = ChartPalette.Brush(ChartRole.Background),
        };
        // The waveform canvas takes column 1 and, with no row set, the default row 0.
        Grid.SetColumn(canvas, 1);
        grid.Children.Add(canvas);

        // ---- 右カラム下段 (ボタン + 補正スライダー) -- 波形の下の行に横並びで置く。
        var syncRefBtn = new Button
        {
            Content = "SYNC基準にする",
            FontSize = 11,
            Padding = new Thickness(8, 2, 8, 3),
            Margin = new Thickness(0, 3, 0, 0),
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left,
        };
        // The handler acts only when the button's Tag is a pair of two strings, passing both to
        // ApplyLaneSyncReference. A null Tag or any other type makes the click do nothing, so the
        // Tag must be assigned elsewhere.
        syncRefBtn.Click += (sndr, _)
            => { if (((Button)sndr).Tag is ValueTuple<string, string> kv) ApplyLaneSyncReference(kv.Item1, kv.Item2); };

        // このメンバーへの手動SYNC補正。
        var corrSlider = new Slider { Minimum = -100, Maximum = 100, StepFrequency = 1, Width = 180, VerticalAlignment = VerticalAlignment.Center };
        // The correction slider runs from -100 to 100 in steps of 1. The double-click reset
        // promised in this tooltip is done by the DoubleTapped handler below.
        ToolTipService.SetToolTip(corrSlider, "このメンバーへの手動SYNC補正。ダブルクリックで0にリセット");
        var corrValueText = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 12, MinWidth = 52, VerticalAlignment = VerticalAlignment.Center };
        var corrWarnText = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed, Foreground = ThemeBrushes.Warning };
        // Both slider panels start collapsed, so other code has to decide when each one is shown.
        var corrPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Visibility = Visibility.Collapsed,
            Children =
            {
                new TextBlock { Text = "手動SYNC補正", FontSize = 11, Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center },
                corrSlider,
                corrValueText,
                corrWarnText,
            },
        };

        // The mic delay range is tied to DefaultWaveformWindowMs, from 0 up to that constant, in
        // steps of 1.
        var micSlider = new Slider { Minimum = 0, Maximum = DefaultWaveformWindowMs, StepFrequency = 1, Width = 180, VerticalAlignment = VerticalAlignment.Center };
        ToolTipService.SetToolTip(micSlider, "自分のマイク入力遅延 (ROOMのマイク遅延と同じ設定)。ダブルクリックで0にリセット");
        var micValueText = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 12, MinWidth = 44, VerticalAlignment = VerticalAlignment.Center };
        var laneMicMeasureBtn = new Button
        {
            Content = "自動計測",
            FontSize = 11,
            Padding = new Thickness(8, 2, 8, 3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The mic panel keeps its automatic-measure button beside the slider. That button is not
        // stored in the view and is reached through the click sender instead.
        var micPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Visibility = Visibility.Collapsed,
            Children =
            {
                new TextBlock { Text = "マイク遅延", FontSize = 11, Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center },
                micSlider,
                micValueText,
                laneMicMeasureBtn,
            },
        };

        // The sync-reference button and both panels sit in one horizontal row in column 1, row 1,
        // under the waveform.
        var rightCol = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { syncRefBtn, corrPanel, micPanel },
        };
        Grid.SetColumn(rightCol, 1);
        Grid.SetRow(rightCol, 1);
        grid.Children.Add(rightCol);

        // The border supplies the card outline and padding around the whole grid.
        root.Child = grid;

        // The view holds a reference to each element that later updates change, including each
        // gauge shape, so they can be reused instead of rebuilt.
        var view = new WaveformLaneView
        {
            Root = root,
            NameText = nameText,
            TotalText = totalText,
            DelayWarnText = delayWarnText,
            SyncJbufText = syncJbufText,
            QueueText = queueText,
            BufferSamplesText = bufferSamplesText,
            LevelText = levelText,
            PeakText = peakText,
            ExpectedText = expectedText,
            SyncRefButton = syncRefBtn,
            CorrPanel = corrPanel,
            CorrSlider = corrSlider,
            CorrValueText = corrValueText,
            CorrWarnText = corrWarnText,
            MicPanel = micPanel,
            MicSlider = micSlider,
            MicValueText = micValueText,
            Canvas = canvas,
            Gauge = gauge,
            GaugeRedBand = gauge_RedBand,
            GaugeGreenBand = gauge_GreenBand,
            GaugeYellowBand = gauge_YellowBand,
            GaugeSyncSeg = gauge_SyncSeg,
            GaugeJbufSeg = gauge_JbufSeg,
            GaugeCurrentBar = gauge_CurrentBar,
            GaugeTargetLine = gauge_TargetLine,
            GaugeMinTick = gauge_MinTick,
            GaugeMaxTick = gauge_MaxTick,
        };

        // ---- スライダーのイベント ----
        corrSlider.ValueChanged += (_, args) =>
        {
            // While the flag is set, a value change was made by code and is ignored, so a
            // programmatic update does not echo back as a new correction.
            if (view.UpdatingLaneSliders) return;
            ApplyLaneCorrSlider(view, args.NewValue);
        };
        corrSlider.DoubleTapped += (_, _) =>
        {
            // The flag stops the ValueChanged handler from applying the reset, and the explicit
            // call below applies it exactly once. That call also applies 0 when the value was
            // already 0, which raises no ValueChanged at all. The finally block clears the flag
            // even if setting Value throws.
            view.UpdatingLaneSliders = true;
            try { corrSlider.Value = 0; } finally { view.UpdatingLaneSliders = false; }
            ApplyLaneCorrSlider(view, 0);
        };
        // This uses the same guard as the correction slider, so code that sets the mic slider
        // under the flag does not re-apply the delay.
        micSlider.ValueChanged += (_, args) =>
        {
            if (view.UpdatingLaneSliders) return;
            ApplyLaneMicSlider(view, args.NewValue);
        };
        // This follows the same pattern as the correction reset: a silent set to 0, then one
        // explicit apply of 0.
        micSlider.DoubleTapped += (_, _) =>
        {
            view.UpdatingLaneSliders = true;
            try { micSlider.Value = 0; } finally { view.UpdatingLaneSliders = false; }
            ApplyLaneMicSlider(view, 0);
        };
        // 各レーンの「自動計測」ボタンでマイク遅延を自動計測する。
        laneMicMeasureBtn.Click += (s, e)
            => MeasureMicOffsetFromLaneAsync((Button)s).Forget("SyncMonitor.MeasureMicOffset");

        // The measure button handler above starts MeasureMicOffsetFromLaneAsync and passes its
        // task to Forget with a label instead of awaiting it, so the click handler returns at
        // once.
        return view;
    }
}
