/*
 * Draws a horizontal −60..0 dB meter: tick lines, a fill whose width follows the current level, a
 * two-pixel threshold marker and a numeric readout, all placed by absolute Canvas coordinates
 * derived from the host's actual size. Any change to ThresholdDb, LevelDb or IsOpen calls Redraw,
 * and a host size change re-places the ticks before redrawing. Pointer handlers turn a press, and
 * any move while a press is held, into a whole-dB threshold. Each such change is written back to
 * ThresholdDb and then announced to listeners.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace PribeZa;

/// <summary>
/// ゲート画面の横バー。−60..0 dB の目盛りの上に、現在音量を塗りで、しきい値を縦の目盛り線（マーカー）で示す。
/// 塗りの色はゲートが開いていれば緑、閉じていれば黄になる。
///
/// しきい値マーカーは押してドラッグできる。離すだけではなく、指を置いた時点でその位置の値（1 dB 単位）に
/// なる。ドラッグ中は値が変わるたびに ThresholdChangedByUser が飛ぶ。
///
/// 要素は Canvas＋絶対座標配置（SetLeft/SetTop）で置き、SizeChanged で並べ直す。
/// </summary>
public sealed class GateBar : UserControl
{
    /// <summary>
    /// All three properties share OnVisualPropertyChanged, so setting any of them from code redraws
    /// the bar at once.
    /// </summary>
    public static readonly DependencyProperty ThresholdDbProperty =
        DependencyProperty.Register(nameof(ThresholdDb), typeof(double), typeof(GateBar),
            new PropertyMetadata(-45.0, OnVisualPropertyChanged));

    /// <summary>
    /// The default of −120 lies below MinDb, so DbToNorm clamps it to 0 and the fill starts with
    /// zero width.
    /// </summary>
    public static readonly DependencyProperty LevelDbProperty =
        DependencyProperty.Register(nameof(LevelDb), typeof(double), typeof(GateBar),
            new PropertyMetadata(-120.0, OnVisualPropertyChanged));

    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(GateBar),
            new PropertyMetadata(true, OnVisualPropertyChanged));

    /// <summary>
    /// Both the pixel mapping and the pointer-to-dB mapping clamp to this 60 dB span.
    /// </summary>
    private const double MinDb = -60;
    private const double MaxDb = 0;

    /// <summary>
    /// Static, so it is shared by every GateBar: after the first reported Redraw failure, later
    /// failures in any instance are swallowed without a report.
    /// </summary>
    private static bool reportedRedrawFailure;

    /// <summary>
    /// Each access calls ThemeBrushes.Follow again instead of keeping a brush in a field.
    /// </summary>
    private static SolidColorBrush SurfaceBrush => ThemeBrushes.Follow("MeterBackgroundBrush");
    private static SolidColorBrush OpenBrush => ThemeBrushes.Follow("MeterGreenBrush");
    private static SolidColorBrush ClosedBrush => ThemeBrushes.Follow("MeterYellowBrush");
    private static SolidColorBrush MarkerBrush => ThemeBrushes.Follow("MeterPeakBrush");
    private static SolidColorBrush TextBrush => ThemeBrushes.Follow("MeterTextBrush");
    private static SolidColorBrush TickBrush => ThemeBrushes.Follow("MeterTickBrush");

    public double ThresholdDb
    {
        get => (double)GetValue(ThresholdDbProperty);
        set => SetValue(ThresholdDbProperty, value);
    }

    public double LevelDb
    {
        get => (double)GetValue(LevelDbProperty);
        set => SetValue(LevelDbProperty, value);
    }

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    private readonly Border host;
    private readonly Canvas canvas;
    private readonly Rectangle[] ticks = new Rectangle[5]; // −50, −40, −30, −20, −10 dB
    private readonly Rectangle levelFill;
    private readonly Rectangle marker;
    private readonly TextBlock valueText;
    /// <summary>
    /// Starts as NaN, which compares unequal to every value, so the first Redraw always sets the
    /// text.
    /// </summary>
    private double shownThresholdDb = double.NaN;
    /// <summary>
    /// True from a press until release, capture loss or cancel; OnPointerMoved ignores moves while
    /// it is false.
    /// </summary>
    private bool dragging;

    /// <summary>しきい値がユーザー操作で変わったとき（ドラッグ中の各点を含む）。引数は新しいしきい値（dB）。ThresholdDb はこの時点で更新済み。</summary>
    public event EventHandler<double>? ThresholdChangedByUser;

    public GateBar()
    {
        // Sizes start at zero and are set only in Redraw, once the host has a real size.
        levelFill = new Rectangle { Fill = OpenBrush, Height = 0, Width = 0 };
        marker = new Rectangle { Fill = MarkerBrush, Width = 2, Height = 0 };
        valueText = new TextBlock
        {
            FontSize = 11,
            Foreground = TextBrush,
            IsHitTestVisible = false,
        };
        canvas = new Canvas();
        // Ticks are added first and the fill, marker and text after them: Canvas draws later
        // children on top, so the fill covers the ticks while the marker and number stay visible
        // over the fill.
        for (int i = 0; i < ticks.Length; i++)
        {
            ticks[i] = new Rectangle { Width = 1, Height = 0, Fill = TickBrush };
            canvas.Children.Add(ticks[i]);
        }

        canvas.Children.Add(levelFill);
        canvas.Children.Add(marker);
        canvas.Children.Add(valueText);
        host = new Border
        {
            Background = SurfaceBrush,
            CornerRadius = new CornerRadius(4),
            Height = 26,
            Child = canvas
        };

        // A width change moves every position, so ticks and the dynamic parts are both recomputed;
        // property changes only call Redraw, which never moves the ticks.
        host.SizeChanged += (_, _) =>
        {
            LayoutTicks();
            Redraw();
        };
        host.PointerPressed += OnPointerPressed;
        host.PointerMoved += OnPointerMoved;
        host.PointerReleased += OnPointerReleased;
        // A drag can end without PointerReleased; clearing the flag here keeps later moves from
        // changing the threshold.
        host.PointerCaptureLost += (_, _) => dragging = false;
        host.PointerCanceled += (_, _) => dragging = false;
        ToolTipService.SetToolTip(host, "バーをドラッグしてしきい値を決めます。緑 = 音が通っている / 黄 = ゲートが働いている");
        Content = host;
    }

    /// <summary>
    /// The cast holds because the callback is registered only on GateBar properties.
    /// </summary>
    private static void OnVisualPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        try
        {
            ((GateBar)d).Redraw();
        }
        catch (Exception ex)
        {
            if (reportedRedrawFailure)
            {
                return;
            }
            reportedRedrawFailure = true;
            CrashReport.Write("GateBar.Redraw", ex, null);
        }
    }

    /// <summary>
    /// Example: −45 dB gives (−45 + 60) / 60 = 0.25; with a width of 400 the marker's left edge is
    /// 100 − 1 = 99, which centres the 2-pixel marker on the value.
    /// </summary>
    private static double DbToNorm(double db) => Math.Clamp((db - MinDb) / (MaxDb - MinDb), 0.0, 1.0);
    /// <summary>
    /// Positions left or right of the bar clamp to −60 or 0 dB.
    /// </summary>
    private static double NormToDb(double norm) => MinDb + Math.Clamp(norm, 0.0, 1.0) * (MaxDb - MinDb);

    private void LayoutTicks()
    {
        // Before the first layout ActualWidth and ActualHeight are 0, so nothing is placed until
        // the host has a real size.
        double w = host.ActualWidth;
        double h = host.ActualHeight;
        if (w <= 1 || h <= 1)
        {
            return;
        }

        for (int i = 0; i < ticks.Length; i++)
        {
            // i = 0..4 gives −50, −40, −30, −20 and −10 dB; at a width of 600 the −50 dB tick sits
            // at 100 px.
            double db = -50 + i * 10;
            ticks[i].Height = h;
            Canvas.SetLeft(ticks[i], DbToNorm(db) * w);
            Canvas.SetTop(ticks[i], 0.0);
        }
    }

    private void Redraw()
    {
        double w = host.ActualWidth;
        double h = host.ActualHeight;
        if (w <= 1 || h <= 1)
        {
            return;
        }

        levelFill.Height = h;
        levelFill.Width = DbToNorm(LevelDb) * w;
        levelFill.Fill = IsOpen ? OpenBrush : ClosedBrush;
        Canvas.SetLeft(levelFill, 0.0);
        Canvas.SetTop(levelFill, 0.0);

        marker.Height = h;
        Canvas.SetLeft(marker, (DbToNorm(ThresholdDb) * w) - 1.0);
        Canvas.SetTop(marker, 0.0);

        // 値が変わったときだけ文字列を作り直す。1 フレームに何度も通る経路なので毎回やるのは無駄
        if (ThresholdDb != shownThresholdDb)
        {
            shownThresholdDb = ThresholdDb;
            valueText.Text = $"{ThresholdDb:0} dB";
        }

        // 数値はバーの右端寄り、縦中央に置く。
        Canvas.SetLeft(valueText, Math.Max(2, w - 52));
        // The readout's left edge is 52 px from the right edge, but never less than 2 px on a
        // narrow bar; with the fixed host height of 26, its top is (26 − 15) / 2 = 5.5.
        Canvas.SetTop(valueText, ((h - 15) / 2));
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        dragging = true;
        // With the pointer captured, moves and the release still reach the host after the pointer
        // leaves the bar.
        host.CapturePointer(e.Pointer);
        // A press alone already sets the threshold at that position, before any move.
        SetThresholdFromPointer(e);
        e.Handled = true;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!dragging)
        {
            return;
        }

        SetThresholdFromPointer(e);
        e.Handled = true;
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!dragging)
        {
            return;
        }

        dragging = false;
        host.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void SetThresholdFromPointer(PointerRoutedEventArgs e)
    {
        double w = host.ActualWidth;
        if (w <= 1)
        {
            return;
        }

        double px = e.GetCurrentPoint(host).Position.X;
        // Example: x = 300 on a 400-px bar gives 0.75, so −60 + 0.75 × 60 = −15 dB; rounding keeps
        // the value in whole dB.
        double db = Math.Round(NormToDb(px / w));
        // Moves that stay within the same whole dB value neither rewrite the property nor raise
        // the event.
        if (Math.Abs(db - ThresholdDb) < 0.01)
        {
            return;
        }

        // The property is set first, which redraws through the callback, so handlers of the event
        // read the new ThresholdDb.
        ThresholdDb = db;
        ThresholdChangedByUser?.Invoke(this, db);
    }
}
