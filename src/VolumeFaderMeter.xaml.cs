/*
 * Drives a volume strip: a level meter with a peak-hold tick and dB readout, plus a slider fader
 * bound to a linear Volume. It can also show a right-channel lane (stereo) or a separate secondary
 * lane with its own meter, fader and dB text (dual). Each Level, LevelR or SecondaryLevel setter
 * updates that lane's peak-hold state, then redraws the mask scale, tick margin and text. Volume
 * and the slider are synced both ways, and suppressFaderEvent keeps programmatic slider moves from
 * being reported as user changes. Drawing reads ActualWidth/ActualHeight, so it is redone on
 * SizeChanged and whenever orientation or stereo layout changes.
 */
using System;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Automation;

namespace PribeZa;

public sealed partial class VolumeFaderMeter : UserControl
{
    /// <summary>
    /// Before the first layout pass the container sizes are zero, so the meter and tick drawing
    /// called here return early and are redone by the SizeChanged handlers; the dB text does not
    /// depend on size and is written now.
    /// </summary>
    public VolumeFaderMeter()
    {
        this.InitializeComponent();
        UpdateMeterVisual();
        UpdateDbText();
        BuildTicks();
    }

    /// <summary>
    /// Evaluated on every read, so each BuildTicks pass asks ThemeBrushes.Follow for the brush
    /// again instead of caching one.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.SolidColorBrush TickBrush
        => ThemeBrushes.Follow("TextFillColorSecondaryBrush");

    /// <summary>
    /// One stopwatch is shared by every instance; only differences between its readings are used,
    /// so the shared start time does not affect any lane.
    /// </summary>
    private readonly static System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();

    /// <summary>
    /// A new peak is held for 1.5 s and then falls at 24 dB per second; for example, with updates
    /// 50 ms apart the held peak drops 1.2 dB per update once the hold has expired.
    /// </summary>
    private const double PeakHoldDurationMs = 1500.0;
    private const double PeakHoldFallDbPerSec = 24.0;

    /// <summary>
    /// Hold-expiry and last-update times in stopwatch milliseconds, one pair per lane; the R pair
    /// is declared below.
    /// </summary>
    private double peakHoldUntilMs;
    private double secondaryPeakHoldUntilMs;
    private double lastUpdateMs;
    private double secondaryLastUpdateMs;

    private double peakHoldUntilMsR;
    private double lastUpdateMsR;

    /// <summary>
    /// Raised only from the slider's ValueChanged when it is not suppressed, carrying the new
    /// linear volume.
    /// </summary>
    public event EventHandler<double>? VolumeChangedByUser;
    public event EventHandler<double>? SecondaryVolumeChangedByUser;

    /// <summary>
    /// Set while code writes a slider value so that neither ValueChanged handler writes the volume
    /// back or raises a user event; both faders share this one flag.
    /// </summary>
    private bool suppressFaderEvent;
    /// <summary>
    /// Negative infinity means no peak is held, and the matching tick is collapsed.
    /// </summary>
    private double peakHoldDb = double.NegativeInfinity;
    private double secondaryPeakHoldDb = double.NegativeInfinity;

    private double peakHoldDbR = double.NegativeInfinity;

    private double level;
    public double Level
    {
        get => level;
        set
        {
            // Equal values return early so no peak update or redraw happens; Equals also treats
            // NaN as equal to NaN, so repeated NaN is skipped too.
            if (value.Equals(level)) return;
            level = value;
            OnLevelChanged(value);
        }
    }

    private double levelR;

    /// <summary>
    /// Right-channel level; its peak hold is updated on every change, but it is drawn only while
    /// ShowsStereo is true.
    /// </summary>
    public double LevelR
    {
        get => levelR;
        set
        {
            if (value.Equals(levelR)) return;
            levelR = value;
            OnLevelRChanged(value);
        }
    }

    public static readonly DependencyProperty IsStereoProperty =
        DependencyProperty.Register(nameof(IsStereo), typeof(bool), typeof(VolumeFaderMeter),
            new PropertyMetadata(false, OnIsStereoChanged));

    /// <summary>
    /// Starts as NaN, which compares unequal to every key, so the first UpdateDbText call always
    /// writes the text.
    /// </summary>
    private double lastDbTextKey = double.NaN;

    public bool IsStereo
    {
        get => (bool)GetValue(IsStereoProperty);
        set => SetValue(IsStereoProperty, value);
    }

    /// <summary>
    /// Dual mode takes precedence: the right lane shows only when stereo is on and dual is off.
    /// </summary>
    private bool ShowsStereo => IsStereo && !IsDual;

    /// <summary>
    /// Linear volume, default 1.0; changes move the slider through SyncFaderFromVolume.
    /// </summary>
    public static readonly DependencyProperty VolumeProperty =
        DependencyProperty.Register(nameof(Volume), typeof(double), typeof(VolumeFaderMeter),
            new PropertyMetadata(1.0, OnVolumeChanged));

    public double Volume
    {
        get => (double)GetValue(VolumeProperty);
        set => SetValue(VolumeProperty, value);
    }

    private double secondaryLevel;
    public double SecondaryLevel
    {
        get => secondaryLevel;
        set
        {
            if (value.Equals(secondaryLevel)) return;
            secondaryLevel = value;
            OnSecondaryLevelChanged(value);
        }
    }

    public static readonly DependencyProperty SecondaryVolumeProperty =
        DependencyProperty.Register(nameof(SecondaryVolume), typeof(double), typeof(VolumeFaderMeter),
            new PropertyMetadata(1.0, OnSecondaryVolumeChanged));

    public double SecondaryVolume
    {
        get => (double)GetValue(SecondaryVolumeProperty);
        set => SetValue(SecondaryVolumeProperty, value);
    }

    public static readonly DependencyProperty IsDualProperty =
        DependencyProperty.Register(nameof(IsDual), typeof(bool), typeof(VolumeFaderMeter),
            new PropertyMetadata(false, OnIsDualChanged));

    public static readonly DependencyProperty IsSecondaryEnabledProperty =
        DependencyProperty.Register(nameof(IsSecondaryEnabled), typeof(bool), typeof(VolumeFaderMeter),
            new PropertyMetadata(true, OnIsSecondaryEnabledChanged));

    public static readonly DependencyProperty SecondaryToolTipProperty =
        DependencyProperty.Register(nameof(SecondaryToolTip), typeof(object), typeof(VolumeFaderMeter),
            new PropertyMetadata(null, OnSecondaryToolTipChanged));

    public bool IsDual
    {
        get => (bool)GetValue(IsDualProperty);
        set => SetValue(IsDualProperty, value);
    }

    public bool IsSecondaryEnabled
    {
        get => (bool)GetValue(IsSecondaryEnabledProperty);
        set => SetValue(IsSecondaryEnabledProperty, value);
    }

    public object? SecondaryToolTip
    {
        get => GetValue(SecondaryToolTipProperty);
        set => SetValue(SecondaryToolTipProperty, value);
    }

    /// <summary>
    /// Enables or disables only the secondary slider; the secondary meter keeps updating.
    /// </summary>
    private static void OnIsSecondaryEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var vf = (VolumeFaderMeter)d;
        vf.SecondaryFader.IsEnabled = (bool)e.NewValue;
    }

    private static void OnSecondaryToolTipChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var vf = (VolumeFaderMeter)d;
        // The same tooltip object is applied to both the secondary meter border and the secondary
        // fader.
        ToolTipService.SetToolTip(vf.SecondaryMeterBorder, e.NewValue);
        ToolTipService.SetToolTip(vf.SecondaryFader, e.NewValue);
    }

    /// <summary>
    /// Besides the fader, this also sets the tick canvas visibility, so ShowFader and ShowTicks
    /// both control TickCanvas and whichever changes last wins.
    /// </summary>
    public static readonly DependencyProperty ShowFaderProperty =
        DependencyProperty.Register(nameof(ShowFader), typeof(bool), typeof(VolumeFaderMeter),
            new PropertyMetadata(true, OnShowFaderChanged));

    public static readonly DependencyProperty ShowTicksProperty =
        DependencyProperty.Register(nameof(ShowTicks), typeof(bool), typeof(VolumeFaderMeter),
            new PropertyMetadata(true, (d, e) =>
            {
                var vf = (VolumeFaderMeter)d;
                vf.TickCanvas.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
            }));

    public static readonly DependencyProperty ShowDbTextProperty =
        DependencyProperty.Register(nameof(ShowDbText), typeof(bool), typeof(VolumeFaderMeter),
            new PropertyMetadata(true, OnShowDbTextChanged));

    public bool ShowFader
    {
        get => (bool)GetValue(ShowFaderProperty);
        set => SetValue(ShowFaderProperty, value);
    }

    public bool ShowTicks
    {
        get => (bool)GetValue(ShowTicksProperty);
        set => SetValue(ShowTicksProperty, value);
    }

    public bool ShowDbText
    {
        get => (bool)GetValue(ShowDbTextProperty);
        set => SetValue(ShowDbTextProperty, value);
    }

    /// <summary>
    /// Meter thickness: used as the height when horizontal and as the width when vertical.
    /// </summary>
    public static readonly DependencyProperty MeterHeightProperty =
        DependencyProperty.Register(nameof(MeterHeight), typeof(double), typeof(VolumeFaderMeter),
            new PropertyMetadata(14.0, OnMeterHeightChanged));

    public double MeterHeight
    {
        get => (double)GetValue(MeterHeightProperty);
        set => SetValue(MeterHeightProperty, value);
    }

    public static readonly DependencyProperty IsVerticalProperty =
        DependencyProperty.Register(nameof(IsVertical), typeof(bool), typeof(VolumeFaderMeter),
            new PropertyMetadata(false, OnIsVerticalChanged));

    public bool IsVertical
    {
        get => (bool)GetValue(IsVerticalProperty);
        set => SetValue(IsVerticalProperty, value);
    }

    /// <summary>
    /// Peak hold: a level at or above the held peak, or any level when none is held, becomes the
    /// new peak and restarts the 1.5 s hold. Otherwise, once the hold has expired, the peak falls
    /// by 24 dB/s times the time since the previous update. For example, a peak of -6 dB set at t=0
    /// ms and an update at 1600 ms following one at 1550 ms gives -6 - 24*0.05 = -7.2 dB. The fall
    /// advances only when updates arrive, and Math.Max clamps a negative interval to zero.
    /// </summary>
    private void OnLevelChanged(double newLevel)
    {
        double nowMs = sw.Elapsed.TotalMilliseconds;
        double dtSec = Math.Max(0.0, (nowMs - lastUpdateMs) / 1000.0);
        lastUpdateMs = nowMs;

        double db = MeterMath.LinearToDb(newLevel);


        if (db >= peakHoldDb || double.IsNegativeInfinity(peakHoldDb))
        {
            peakHoldDb = db;
            peakHoldUntilMs = nowMs + PeakHoldDurationMs;
        }
        else if (nowMs > peakHoldUntilMs && !double.IsNegativeInfinity(peakHoldDb))
        {
            peakHoldDb -= PeakHoldFallDbPerSec * dtSec;
            // Once the falling peak passes -60 dB, the bottom of the bar range, it is cleared so
            // the tick is hidden instead of drawn off the scale.
            if (peakHoldDb < -60.0) peakHoldDb = double.NegativeInfinity;
        }

        UpdateMeterVisual();
        UpdateDbText();
    }

    /// <summary>
    /// Same peak-hold rules as the primary lane, applied to the right channel with its own timing
    /// fields.
    /// </summary>
    private void OnLevelRChanged(double newLevel)
    {
        double nowMs = sw.Elapsed.TotalMilliseconds;
        double dtSec = Math.Max(0.0, (nowMs - lastUpdateMsR) / 1000.0);
        lastUpdateMsR = nowMs;

        double db = MeterMath.LinearToDb(newLevel);

        if (db >= peakHoldDbR || double.IsNegativeInfinity(peakHoldDbR))
        {
            peakHoldDbR = db;
            peakHoldUntilMsR = nowMs + PeakHoldDurationMs;
        }
        else if (nowMs > peakHoldUntilMsR && !double.IsNegativeInfinity(peakHoldDbR))
        {
            peakHoldDbR -= PeakHoldFallDbPerSec * dtSec;
            if (peakHoldDbR < -60.0) peakHoldDbR = double.NegativeInfinity;
        }

        // The right peak keeps being tracked when stereo is hidden, but nothing is drawn;
        // ApplyStereoLayout clears it when stereo is off.
        if (!ShowsStereo) return;

        UpdateMeterVisualR();
        UpdateDbText();
    }

    private static void OnIsStereoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((VolumeFaderMeter)d).ApplyStereoLayout();
    }

    /// <summary>
    /// Shows or hides the right-channel lane. Horizontal meters stack the lanes in grid rows and
    /// vertical meters place them in columns, each with a 1 px gap and a star-sized right lane; the
    /// unused axis gets zero sizes. It returns while MeterContainer is not yet connected.
    /// </summary>
    private void ApplyStereoLayout()
    {
        if (MeterContainer == null) return;

        bool stereo = ShowsStereo;
        bool vertical = IsVertical;

        MeterRowGap.Height = new GridLength(stereo && !vertical ? 1 : 0);
        MeterRowR.Height = stereo && !vertical ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        MeterColGap.Width = new GridLength(stereo && vertical ? 1 : 0);
        MeterColR.Width = stereo && vertical ? new GridLength(1, GridUnitType.Star) : new GridLength(0);

        Microsoft.UI.Xaml.Visibility spacingVis = stereo ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        StereoGap.Visibility = spacingVis;
        MeterMaskR.Visibility = spacingVis;
        // Clearing the right peak when leaving stereo stops a stale tick from reappearing when
        // stereo is turned on again.
        if (!stereo)
        {
            PeakHoldTickR.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            peakHoldDbR = double.NegativeInfinity;
        }

        // Redraws all three outputs because the lane sizes just changed and the dB text switches
        // between Level and the louder of Level and LevelR.
        UpdateMeterVisual();
        UpdateMeterVisualR();
        UpdateDbText();
    }

    private static void OnVolumeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var vf = (VolumeFaderMeter)d;
        vf.SyncFaderFromVolume((double)e.NewValue);
    }

    /// <summary>
    /// Same peak-hold rules as the primary lane, with the secondary lane's own hold and timing
    /// fields.
    /// </summary>
    private void OnSecondaryLevelChanged(double newLevel)
    {
        double nowMs = sw.Elapsed.TotalMilliseconds;
        double dtSec = Math.Max(0.0, (nowMs - secondaryLastUpdateMs) / 1000.0);
        secondaryLastUpdateMs = nowMs;

        double db = MeterMath.LinearToDb(newLevel);

        if (db >= secondaryPeakHoldDb || double.IsNegativeInfinity(secondaryPeakHoldDb))
        {
            secondaryPeakHoldDb = db;
            secondaryPeakHoldUntilMs = nowMs + PeakHoldDurationMs;
        }
        else if (nowMs > secondaryPeakHoldUntilMs && !double.IsNegativeInfinity(secondaryPeakHoldDb))
        {
            secondaryPeakHoldDb -= PeakHoldFallDbPerSec * dtSec;
            if (secondaryPeakHoldDb < -60.0) secondaryPeakHoldDb = double.NegativeInfinity;
        }

        UpdateSecondaryMeterVisual();
        UpdateSecondaryDbText();
    }

    private static void OnSecondaryVolumeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var vf = (VolumeFaderMeter)d;
        vf.SyncSecondaryFaderFromVolume((double)e.NewValue);
    }

    /// <summary>
    /// Dual shows the secondary meter and lane label, and shows the secondary fader only if
    /// ShowFader is also true. It then reapplies the stereo layout because ShowsStereo depends on
    /// IsDual.
    /// </summary>
    private static void OnIsDualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var vf = (VolumeFaderMeter)d;
        var dual = (bool)e.NewValue;
        vf.SecondaryMeterBorder.Visibility = dual ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        vf.SecondaryFader.Visibility = (dual && vf.ShowFader) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        vf.PrimaryLaneLabel.Visibility = dual ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        vf.ApplyStereoLayout();
    }

    /// <summary>
    /// Copies the control's automation name onto the slider when one is set, and exposes the volume
    /// as formatted dB help text for screen readers.
    /// </summary>
    private void UpdateFaderAutomation(double linear)
    {
        if (Fader is null) return;

        var parentName = AutomationProperties.GetName(this);
        if (!string.IsNullOrEmpty(parentName))
            AutomationProperties.SetName(Fader, parentName);

        AutomationProperties.SetHelpText(Fader, MeterMath.FormatDb(MeterMath.LinearToDb(linear)));
    }

    /// <summary>
    /// Moves the slider to match a new Volume. A position already within 0.0001 is left alone,
    /// which ends the loop when the slider itself set Volume. Otherwise the flag stops
    /// Fader_ValueChanged from writing Volume back and raising VolumeChangedByUser, and the finally
    /// block clears the flag even if the assignment throws.
    /// </summary>
    private void SyncFaderFromVolume(double linear)
    {
        UpdateFaderAutomation(linear);

        if (Fader is null) return;
        double faderPos = MeterMath.LinearToFaderPosition(linear);
        if (Math.Abs(((Slider)Fader).Value - faderPos) < 0.0001) return;

        suppressFaderEvent = true;
        try { ((Slider)Fader).Value = faderPos; }
        finally { suppressFaderEvent = false; }
    }

    private static void OnShowFaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var vf = (VolumeFaderMeter)d;
        bool showFader = (bool)e.NewValue;
        vf.Fader.Visibility = showFader ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        vf.SecondaryFader.Visibility = (showFader && vf.IsDual) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        vf.TickCanvas.Visibility = showFader ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    /// <summary>
    /// The primary text goes through ApplyDbTextVisibility because which block shows depends on
    /// orientation; the secondary text has one block and is set directly.
    /// </summary>
    private static void OnShowDbTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var vf = (VolumeFaderMeter)d;
        vf.ApplyDbTextVisibility();
        vf.SecondaryDbText.Visibility = (bool)e.NewValue ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    private static void OnMeterHeightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var vf = (VolumeFaderMeter)d;
        vf.ApplyMeterThickness();
    }

    /// <summary>
    /// NaN leaves the other dimension to auto-size, so each meter stretches along its length and is
    /// fixed only in thickness.
    /// </summary>
    private void ApplyMeterThickness()
    {
        double thickness = MeterHeight;
        bool vertical = IsVertical;

        foreach (Microsoft.UI.Xaml.FrameworkElement element in new[] { MeterBorder, SecondaryMeterBorder })
        {
            element.Height = vertical ? double.NaN : thickness;
            element.Width = vertical ? thickness : double.NaN;
        }
    }

    private static void OnIsVerticalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((VolumeFaderMeter)d).ApplyOrientation();
    }

    private const double VerticalTickWidth = 26.0;
    private const double VerticalFaderMinHeight = 120.0;

    /// <summary>
    /// Reconfigures the layout for the orientation. Vertical mode puts meters side by side in
    /// columns with 11 px top and bottom margins, and makes gradients run bottom to top. Masks
    /// scale about the top edge when vertical and the right edge when horizontal, so a mask
    /// fraction of 0.25 covers the top or right quarter, the unlit end. Peak ticks become 2 px
    /// lines: bottom-aligned bars placed by a bottom margin when vertical, left-aligned bars placed
    /// by a left margin when horizontal.
    /// </summary>
    private void ApplyOrientation()
    {
        bool v = IsVertical;
        var star = new GridLength(1, GridUnitType.Star);
        var zero = new GridLength(0);

        LayoutRow0.Height = v ? star : GridLength.Auto;
        LayoutCol0.Width = v ? GridLength.Auto : star;
        LayoutCol1.Width = v ? GridLength.Auto : zero;
        LayoutCol2.Width = v ? GridLength.Auto : zero;

        MeterStack.Orientation = v ? Orientation.Horizontal : Orientation.Vertical;
        MeterStack.Margin = v ? new Thickness(0, 11, 0, 11) : new Thickness(0);

        ApplyMeterThickness();

        foreach (var brush in new[] { MeterGradient, SecondaryMeterGradient })
        {
            brush.StartPoint = v ? new Point(0, 1) : new Point(0, 0);
            brush.EndPoint = v ? new Point(0, 0) : new Point(1, 0);
        }

        foreach (var rect in new[] { MeterMask, MeterMaskR, SecondaryMeterMask })
        {
            var rectElement = (FrameworkElement)rect;
            rect.RenderTransformOrigin = v ? new Point(0, 0) : new Point(1, 0);
            rectElement.HorizontalAlignment = HorizontalAlignment.Stretch;
            rectElement.VerticalAlignment = VerticalAlignment.Stretch;
            rectElement.Width = double.NaN;
            rectElement.Height = double.NaN;
        }

        foreach (var tick in new[] { PeakHoldTick, PeakHoldTickR, SecondaryPeakHoldTick })
        {
            var tickElement = (FrameworkElement)tick;
            tickElement.Width = v ? double.NaN : 2;
            tickElement.Height = v ? 2 : double.NaN;
            tickElement.HorizontalAlignment = v ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
            tickElement.VerticalAlignment = v ? VerticalAlignment.Bottom : VerticalAlignment.Stretch;
            tickElement.Margin = new Thickness(0);
        }

        // Horizontal places the gap and right lane in rows 1 and 2 of column 0; vertical moves
        // them to columns 1 and 2 of row 0, matching the row and column sizes set in
        // ApplyStereoLayout.
        Grid.SetRow(StereoGap, v ? 0 : 1);
        Grid.SetColumn(StereoGap, v ? 1 : 0);
        Grid.SetRow(MeterMaskR, v ? 0 : 2);
        Grid.SetColumn(MeterMaskR, v ? 2 : 0);
        Grid.SetRow(PeakHoldTickR, v ? 0 : 2);
        Grid.SetColumn(PeakHoldTickR, v ? 2 : 0);

        Grid.SetRow(Fader, v ? 0 : 1);
        Grid.SetColumn(Fader, v ? 1 : 0);
        Fader.Orientation = v ? Orientation.Vertical : Orientation.Horizontal;
        ((FrameworkElement)Fader).MinHeight = v ? VerticalFaderMinHeight : 0;
        ((FrameworkElement)Fader).HorizontalAlignment = v ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        ((FrameworkElement)Fader).VerticalAlignment = v ? VerticalAlignment.Stretch : VerticalAlignment.Center;

        Grid.SetRow(TickCanvas, v ? 0 : 2);
        Grid.SetColumn(TickCanvas, v ? 2 : 0);
        TickCanvas.Height = v ? double.NaN : 11.0;
        TickCanvas.Width = v ? VerticalTickWidth : double.NaN;

        // Text visibility is set before ApplyStereoLayout, so its UpdateDbText call writes into
        // the block that is now visible; ticks are rebuilt last for the new canvas shape.
        ApplyDbTextVisibility();
        ApplyStereoLayout();
        BuildTicks();
    }

    /// <summary>
    /// Only one of the horizontal and vertical primary dB blocks is visible at a time; the vertical
    /// host follows its text block.
    /// </summary>
    private void ApplyDbTextVisibility()
    {
        bool show = ShowDbText;
        DbText.Visibility = (show && !IsVertical)
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
        VerticalDbText.Visibility = (show && IsVertical)
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
        VerticalDbHost.Visibility = VerticalDbText.Visibility;
    }

    /// <summary>
    /// Draws the primary meter. The level is clamped to 0..1 and mapped to a 0..1 bar fraction over
    /// the -60..0 dB range, and the mask is scaled to hide the remaining 1 - fill. The peak tick is
    /// offset by span * peakNorm - 1 so the 2 px tick is centred on the peak; for example, a 200 px
    /// span with peakNorm 0.5 gives an offset of 99.
    /// </summary>
    private void UpdateMeterVisual()
    {
        if (MeterContainer == null) return;

        bool v = IsVertical;
        double span = v ? MeterContainer.ActualHeight : MeterContainer.ActualWidth;
        if (span <= 0) return;

        double lvl = Level;
        if (lvl < 0.0) lvl = 0.0;
        if (lvl > 1.0) lvl = 1.0;

        double normFill = MeterMath.LinearToBarNormalized(lvl, -60.0, 0.0);
        SetMaskFraction(MeterMaskScale, 1.0 - normFill, v);

        if (double.IsNegativeInfinity(peakHoldDb))
        {
            PeakHoldTick.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        else
        {
            double peakNorm = MeterMath.DbToBarNormalized(peakHoldDb, -60.0, 0.0);
            PeakHoldTick.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            ((FrameworkElement)PeakHoldTick).Margin = PeakTickMargin(span * peakNorm - 1, v);
        }
    }

    /// <summary>
    /// Same drawing as the primary lane for the right channel, skipped while the right lane is
    /// hidden.
    /// </summary>
    private void UpdateMeterVisualR()
    {
        if (MeterContainer == null || !ShowsStereo) return;

        bool v = IsVertical;
        double span = v ? MeterContainer.ActualHeight : MeterContainer.ActualWidth;
        if (span <= 0) return;

        double lvl = Math.Clamp(LevelR, 0.0, 1.0);
        double normFill = MeterMath.LinearToBarNormalized(lvl, -60.0, 0.0);
        SetMaskFraction(MeterMaskRScale, 1.0 - normFill, v);

        if (double.IsNegativeInfinity(peakHoldDbR))
        {
            PeakHoldTickR.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            return;
        }

        double peakNorm = MeterMath.DbToBarNormalized(peakHoldDbR, -60.0, 0.0);
        PeakHoldTickR.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        ((FrameworkElement)PeakHoldTickR).Margin = PeakTickMargin(span * peakNorm - 1, v);
    }

    /// <summary>
    /// Scales only the axis along the meter's length, leaving the mask at full thickness.
    /// </summary>
    private static void SetMaskFraction(ScaleTransform scale, double fraction, bool vertical)
    {
        scale.ScaleX = vertical ? 1.0 : fraction;
        scale.ScaleY = vertical ? fraction : 1.0;
    }

    private static Thickness PeakTickMargin(double offset, bool vertical)
        => vertical ? new Thickness(0, 0, 0, offset) : new Thickness(offset, 0, 0, 0);

    /// <summary>
    /// Shows the louder channel in stereo. The key is dB rounded to tenths, so -12.34 dB gives -123
    /// and changes that round to the same key do not rewrite the text. Non-finite dB maps to a
    /// single negative-infinity key. An orientation change forces a write because the target text
    /// block switches.
    /// </summary>
    private void UpdateDbText()
    {
        if (DbText == null) return;

        double db = MeterMath.LinearToDb(ShowsStereo ? Math.Max(Level, LevelR) : Level);
        double key = double.IsFinite(db) ? Math.Round(db * 10) : double.NegativeInfinity;
        if (key == lastDbTextKey && IsVertical == lastDbTextVertical) return;
        lastDbTextKey = key;
        lastDbTextVertical = IsVertical;

        var target = IsVertical ? VerticalDbText : DbText;
        target.Text = MeterMath.FormatDb(db);
    }

    private bool lastDbTextVertical;

    /// <summary>
    /// Same drawing rules as the primary lane, applied to the secondary meter.
    /// </summary>
    private void UpdateSecondaryMeterVisual()
    {
        if (SecondaryMeterContainer == null) return;
        bool v = IsVertical;
        double widthPx = v ? SecondaryMeterContainer.ActualHeight : SecondaryMeterContainer.ActualWidth;
        if (widthPx <= 0) return;

        double lvl = SecondaryLevel;
        if (lvl < 0.0) lvl = 0.0;
        if (lvl > 1.0) lvl = 1.0;

        double normFill = MeterMath.LinearToBarNormalized(lvl, -60.0, 0.0);
        // The secondary lane follows the control's orientation and uses the container length.
        SetMaskFraction(SecondaryMeterMaskScale, 1.0 - normFill, v);

        if (double.IsNegativeInfinity(secondaryPeakHoldDb))
        {
            SecondaryPeakHoldTick.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
        else
        {
            double peakNorm = MeterMath.DbToBarNormalized(secondaryPeakHoldDb, -60.0, 0.0);
            double px = widthPx * peakNorm - 1;
            SecondaryPeakHoldTick.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            ((FrameworkElement)SecondaryPeakHoldTick).Margin = PeakTickMargin(px, v);
        }
    }

    /// <summary>
    /// Rewritten on every secondary level change, with no caching of the last value.
    /// </summary>
    private void UpdateSecondaryDbText()
    {
        if (SecondaryDbText != null)
            SecondaryDbText.Text = MeterMath.FormatDb(MeterMath.LinearToDb(SecondaryLevel));
    }

    /// <summary>
    /// Both primary lanes share MeterContainer's size, so both are redrawn after it is resized.
    /// </summary>
    private void MeterContainer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateMeterVisual();
        UpdateMeterVisualR();
    }

    private void SecondaryMeterContainer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateSecondaryMeterVisual();
    }

    /// <summary>
    /// A user slider move is converted to linear and written to Volume. The resulting
    /// OnVolumeChanged finds the slider already in place and only refreshes the automation help
    /// text. The event is raised only here, never for programmatic moves.
    /// </summary>
    private void Fader_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (suppressFaderEvent) return;
        double linear = MeterMath.FaderPositionToLinear(e.NewValue);
        Volume = linear;
        VolumeChangedByUser?.Invoke(this, linear);
    }

    /// <summary>
    /// Resets the slider to the 0 dB position; because the flag is not set, the change flows
    /// through Fader_ValueChanged and counts as a user change if the value moves. Marking the event
    /// handled stops it from bubbling further.
    /// </summary>
    private void Fader_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        Fader.Value = MeterMath.DbToFaderPosition(0.0);
        e.Handled = true;
    }

    /// <summary>
    /// Same echo guard as SyncFaderFromVolume, but it sets no automation properties on the
    /// secondary fader.
    /// </summary>
    private void SyncSecondaryFaderFromVolume(double linear)
    {
        if (SecondaryFader is null) return;
        double faderPos = MeterMath.LinearToFaderPosition(linear);
        if (Math.Abs(SecondaryFader.Value - faderPos) < 0.0001) return;

        suppressFaderEvent = true;
        try { SecondaryFader.Value = faderPos; }
        finally { suppressFaderEvent = false; }
    }

    private void SecondaryFader_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (suppressFaderEvent) return;
        double linear = MeterMath.FaderPositionToLinear(e.NewValue);
        SecondaryVolume = linear;
        SecondaryVolumeChangedByUser?.Invoke(this, linear);
    }

    private void SecondaryFader_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        SecondaryFader.Value = MeterMath.DbToFaderPosition(0.0);
        e.Handled = true;
    }

    /// <summary>
    /// Tick positions depend on the canvas length, so they are rebuilt after every resize.
    /// </summary>
    private void TickCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        BuildTicks();
    }

    /// <summary>
    /// Clears and rebuilds the scale on each call. In horizontal mode the canvas width is used as
    /// the track length, with 32 px reserved at each end. For example, a 264 px width gives a 200
    /// px track, so a tick at fader position 0.5 sits at x = 32 + 100 = 132. Each tick is centred
    /// on x, and its label is measured so it can be centred too, then placed 4 px down.
    /// </summary>
    private void BuildTicks()
    {
        if (TickCanvas == null) return;
        TickCanvas.Children.Clear();

        if (IsVertical)
        {
            BuildVerticalTicks();
            return;
        }

        double height = TickCanvas.ActualWidth;
        if (height <= 0) return;

        double rowHeight = 11.0;
        double leading = 32.0;
        double capLength = Math.Max(1.0, height - leading * 2.0);

        foreach (var (db, label, major) in MeterMath.FaderTicks)
        {
            double pos = MeterMath.DbToFaderPosition(db);
            double cx = leading + pos * capLength;

            var tick = new Rectangle
            {
                Width = major ? 2 : 1,
                Height = major ? 4 : 3,
                Fill = TickBrush,
                Opacity = major ? 0.8 : 0.4
            };
            Canvas.SetLeft(tick, cx - tick.Width / 2);
            Canvas.SetTop(tick, 0);
            TickCanvas.Children.Add(tick);

            var tb = new TextBlock
            {
                Text = label,
                FontSize = major ? 9 : 8,
                FontWeight = major ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                Opacity = major ? 0.85 : 0.5
            };
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double tw = tb.DesiredSize.Width;
            Canvas.SetLeft(tb, cx - tw / 2);
            Canvas.SetTop(tb, rowHeight - 7);
            TickCanvas.Children.Add(tb);
        }
    }

    /// <summary>
    /// Vertical scale: 11 px is reserved at the top and bottom, and the position is inverted so
    /// full scale sits at the top. For example, a 222 px height gives a 200 px track, so position
    /// 0.75 lands at y = 11 + 0.25 * 200 = 61. Ticks start at the left edge, and labels start 6 px
    /// in, vertically centred on the tick.
    /// </summary>
    private void BuildVerticalTicks()
    {
        double height = TickCanvas.ActualHeight;
        if (height <= 0) return;

        double capLength = Math.Max(1.0, height - 22.0);

        foreach (var (db, label, major) in MeterMath.FaderTicks)
        {
            double pos = MeterMath.DbToFaderPosition(db);
            double cy = 11.0 + (1.0 - pos) * capLength;

            var tick = new Rectangle
            {
                Width = major ? 4 : 3,
                Height = major ? 2 : 1,
                Fill = TickBrush,
                Opacity = major ? 0.8 : 0.4
            };
            Canvas.SetLeft(tick, 0);
            Canvas.SetTop(tick, cy - tick.Height / 2);
            TickCanvas.Children.Add(tick);

            var tb = new TextBlock
            {
                Text = label,
                FontSize = major ? 9 : 8,
                FontWeight = major ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                Opacity = major ? 0.85 : 0.5
            };
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(tb, 6);
            Canvas.SetTop(tb, cy - tb.DesiredSize.Height / 2);
            TickCanvas.Children.Add(tb);
        }
    }
}
