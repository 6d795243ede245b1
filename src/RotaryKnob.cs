/*
 * Implements a WinUI rotary knob as a RangeBase control. The constructor takes its template from
 * application resources, and OnApplyTemplate binds the named parts, builds the two arc geometries
 * and pushes size, text, brush and enabled state into them. Every input path (pointer drag, wheel,
 * arrow and page keys, double-tap) goes through SetUserValue, which clamps and snaps before
 * writing Value. Changes to Value, Minimum or Maximum then call UpdateDial to re-aim the pointer
 * and the value arc. Part fields stay null until the template is applied, so each Apply method
 * skips the missing parts, and setters are safe to call earlier.
 */
using System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace PribeZa;

/// <summary>
/// RotaryKnob draws a 270-degree sweep from the lower left through the top to the lower
/// right. Dragging up or right raises the value (Ctrl for fine control), the wheel and
/// arrow keys step it, and double-click returns it to <see cref="ResetValue"/>. It exposes
/// a RangeBase contract so value clamping, stepping, and automation behave like a slider.
/// </summary>
public sealed class RotaryKnob : RangeBase
{
    /// <summary>
    /// Angles are in degrees with 0 pointing straight up and positive turning clockwise, matching
    /// PointAt, so -135 is lower left and StartAngle + SweepAngle = 135 is lower right.
    /// </summary>
    private const double StartAngle = -135;
    private const double SweepAngle = 270;
    private const double ArcThickness = 4;
    /// <summary>The pointer travel, in pixels, that spans the whole range at normal drag speed.</summary>
    private const double DragPixelsFullRange = 200;
    private const double FineDragFactor = 0.2;

    private Grid root;
    private Grid dial;
    private Path trackArc;
    private Path valueArc;
    private Ellipse faceShadow;
    private Ellipse face;
    private Ellipse hoverRing;
    private Grid pointerHost;
    private RotateTransform pointerRotation;
    private Rectangle pointerMark;
    private TextBlock valueText;
    private TextBlock unitText;
    private TextBlock labelText;
    private PathFigure trackFigure;
    private ArcSegment trackSegment;
    private PathFigure valueFigure;
    private ArcSegment valueSegment;

    /// <summary>
    /// dragStart and dragStartValue anchor a drag: each move recomputes the value from this anchor
    /// instead of adding up per-move deltas, so rounding from Step snapping never builds up.
    /// </summary>
    private bool dragging;
    private bool dragFine;
    private Point dragStart;
    private double dragStartValue;

    private Brush arcBrush;
    private Brush labelBrush;
    private double knobSize = 56;
    private string label = "";
    private string valueDisplay = "";
    private string unitDisplay = "";

    /// <summary>
    /// The "zero" of the value scale: the arc fills from this position toward the value.
    /// NaN (the default) fills from the range minimum, which reads as a plain progress arc.
    /// Pointer and numeric readout always show the value itself.
    /// </summary>
    public double Origin { get; set; } = double.NaN;

    /// <summary>
    /// The value a double-click returns the knob to.
    /// NaN (the default) disables double-click reset.
    /// </summary>
    public double ResetValue { get; set; } = double.NaN;

    public RotaryKnob()
    {
        // If the resource is missing or is not a ControlTemplate, no template is set, the parts
        // stay null and the knob draws nothing of its own.
        if (Application.Current?.Resources.TryGetValue("RotaryKnobTemplate", out var tpl) == true &&
            tpl is ControlTemplate template)
        {
            Template = template;
        }

        IsTabStop = true;
        UseSystemFocusVisuals = true;
        FocusVisualMargin = new Thickness(-2);
        ValueChanged += (_, _) => UpdateDial();
        // Changing the range moves the pointer even when Value itself is unchanged, so these
        // callbacks redraw as well.
        RegisterPropertyChangedCallback(MinimumProperty, (_, _) => UpdateDial());
        RegisterPropertyChangedCallback(MaximumProperty, (_, _) => UpdateDial());
        IsEnabledChanged += (_, _) => ApplyEnabled();
    }

    /// <summary>Outer diameter of the control, label excluded.</summary>
    public double KnobSize
    {
        get => knobSize;
        set { knobSize = value; ApplySize(); }
    }

    /// <summary>Margin between the outer arc and the knob face; smaller on small knobs.</summary>
    private double FaceInset => knobSize >= 52 ? 8 : 6;

    /// <summary>Caption of the knob, e.g. "BASS".</summary>
    public string Label
    {
        get => label;
        set
        {
            label = value ?? "";
            if (labelText != null) labelText.Text = label;
            // The caption doubles as the accessible name that screen readers announce for the
            // knob.
            AutomationProperties.SetName(this, label);
        }
    }

    /// <summary>Centred numeric readout, e.g. "5".</summary>
    public string ValueDisplay
    {
        get => valueDisplay;
        set { valueDisplay = value ?? ""; ApplyTexts(); }
    }

    /// <summary>Unit under the readout, e.g. "dB"; empty hides it.</summary>
    public string UnitDisplay
    {
        get => unitDisplay;
        set { unitDisplay = value ?? ""; ApplyTexts(); }
    }

    /// <summary>
    /// Value quantum, in range units. Wheel, arrow keys, and drag all land on multiples
    /// of this (0 = continuous).
    /// </summary>
    public double Step { get; set; }

    /// <summary>The filled portion of the arc; defaults to the active accent.</summary>
    public Brush ArcBrush
    {
        get => arcBrush;
        set { arcBrush = value; ApplyBrushes(); }
    }

    /// <summary>Caption colour; null keeps the template's colour.</summary>
    public Brush LabelBrush
    {
        get => labelBrush;
        set { labelBrush = value; ApplyBrushes(); }
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        root = GetTemplateChild("KnobRoot") as Grid;
        dial = GetTemplateChild("Dial") as Grid;
        trackArc = GetTemplateChild("TrackArc") as Path;
        valueArc = GetTemplateChild("ValueArc") as Path;
        faceShadow = GetTemplateChild("FaceShadow") as Ellipse;
        face = GetTemplateChild("Face") as Ellipse;
        hoverRing = GetTemplateChild("HoverRing") as Ellipse;
        pointerHost = GetTemplateChild("PointerHost") as Grid;
        pointerRotation = GetTemplateChild("PointerRotation") as RotateTransform;
        pointerMark = GetTemplateChild("PointerMark") as Rectangle;
        valueText = GetTemplateChild("ValueText") as TextBlock;
        unitText = GetTemplateChild("UnitText") as TextBlock;
        labelText = GetTemplateChild("LabelText") as TextBlock;

        // Both arcs are built once here and re-aimed in code.
        trackSegment = new ArcSegment { IsLargeArc = true, SweepDirection = SweepDirection.Clockwise };
        trackFigure = new PathFigure { IsClosed = false, IsFilled = false };
        trackFigure.Segments.Add(trackSegment);
        if (trackArc != null)
        {
            trackArc.Data = new PathGeometry { Figures = { trackFigure } };
        }

        valueSegment = new ArcSegment();
        valueFigure = new PathFigure { IsClosed = false, IsFilled = false };
        valueFigure.Segments.Add(valueSegment);
        if (valueArc != null)
        {
            valueArc.Data = new PathGeometry { Figures = { valueFigure } };
        }

        if (labelText != null) labelText.Text = label;

        // These run after the parts are found so that properties set before the template was
        // applied take effect now.
        ApplySize();
        ApplyTexts();
        ApplyBrushes();
        ApplyEnabled();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new RotaryKnobAutomationPeer(this);

    // ---------------------------------------------------------- pointer interaction

    protected override void OnPointerPressed(PointerRoutedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!IsEnabled) return;

        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed) return;

        // Taking focus here lets the wheel and keys act on the knob right after it is clicked.
        Focus(FocusState.Pointer);
        // If capture fails no drag starts, but the press is still marked handled.
        if (CapturePointer(e.Pointer))
        {
            dragging = true;
            dragFine = (e.KeyModifiers & Windows.System.VirtualKeyModifiers.Control) != 0;
            dragStart = point.Position;
            dragStartValue = Value;
        }
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerRoutedEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!dragging) return;

        var position = e.GetCurrentPoint(this).Position;
        var fine = (e.KeyModifiers & Windows.System.VirtualKeyModifiers.Control) != 0;
        if (fine != dragFine)
        {
            // Re-anchor when the speed changes so the value does not jump.
            dragFine = fine;
            dragStart = position;
            dragStartValue = Value;
        }

        // Up or right increases; left or down decreases.
        var delta = (dragStart.Y - position.Y) + (position.X - dragStart.X);
        // Example: with a range of 0 to 10 each pixel is 10 / 200 = 0.05 units, so a 40 px move up
        // gives delta 40 and the value rises by 2. With Ctrl held each pixel is 0.01 units.
        var unitsPerPixel = (Maximum - Minimum) / DragPixelsFullRange * (fine ? FineDragFactor : 1);
        SetUserValue(dragStartValue + delta * unitsPerPixel);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerRoutedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!dragging) return;
        dragging = false;
        ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    /// <summary>
    /// Capture can be taken away by the system, for example when the window loses it. Clearing the
    /// flag stops later moves from dragging without a press.
    /// </summary>
    protected override void OnPointerCaptureLost(PointerRoutedEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        dragging = false;
    }

    protected override void OnPointerEntered(PointerRoutedEventArgs e)
    {
        base.OnPointerEntered(e);
        if (hoverRing != null && IsEnabled) hoverRing.Opacity = 1;
    }

    protected override void OnPointerExited(PointerRoutedEventArgs e)
    {
        base.OnPointerExited(e);
        if (hoverRing != null) hoverRing.Opacity = 0;
    }

    protected override void OnDoubleTapped(DoubleTappedRoutedEventArgs e)
    {
        base.OnDoubleTapped(e);
        if (!IsEnabled || double.IsNaN(ResetValue)) return;
        // The first press of a double-tap has already started a drag. Ending it here stops the
        // next move from pulling the value away from the reset value.
        dragging = false;
        ReleasePointerCaptures();
        SetUserValue(ResetValue);
        e.Handled = true;
    }

    protected override void OnPointerWheelChanged(PointerRoutedEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // The wheel only acts on a focused knob, so scrolling a page over an unfocused knob does
        // not change it.
        if (!IsEnabled || FocusState == FocusState.Unfocused) return;

        var delta = e.GetCurrentPoint(this).Properties.MouseWheelDelta;
        if (delta == 0) return;

        var fine = (e.KeyModifiers & Windows.System.VirtualKeyModifiers.Control) != 0;
        // Wheel deltas come in units of 120 per notch. One notch up with SmallChange 1 adds 1, and
        // a high-resolution wheel reporting 30 adds 0.25.
        SetUserValue(Value + (delta / 120.0) * (fine ? FineStep() : SmallChange));
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyRoutedEventArgs e)
    {
        base.OnKeyDown(e);
        if (!IsEnabled) return;

        // The Control key state is read from the keyboard itself rather than from the event
        // arguments.
        var fine = (InputKeyboardSource
            .GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
            & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        var step = fine ? FineStep() : SmallChange;

        double? next = e.Key switch
        {
            Windows.System.VirtualKey.Up or Windows.System.VirtualKey.Right => Value + step,
            Windows.System.VirtualKey.Down or Windows.System.VirtualKey.Left => Value - step,
            Windows.System.VirtualKey.PageUp => Value + LargeChange,
            Windows.System.VirtualKey.PageDown => Value - LargeChange,
            Windows.System.VirtualKey.Home => Minimum,
            Windows.System.VirtualKey.End => Maximum,
            _ => null,
        };
        // Other keys are left unhandled so they can still move focus or reach parent handlers.
        if (next == null) return;

        SetUserValue(next.Value);
        e.Handled = true;
    }

    /// <summary>
    /// When Step is 0 the fine step is a fifth of SmallChange. Otherwise it is Step, since anything
    /// smaller would snap back.
    /// </summary>
    private double FineStep() => Step > 0 ? Step : SmallChange * FineDragFactor;

    private void SetUserValue(double value)
    {
        var clamped = Math.Clamp(value, Minimum, Maximum);
        if (Step > 0)
        {
            // Snapping counts whole steps from Minimum and then clamps again, because rounding can
            // overshoot. With Minimum 0, Maximum 1 and Step 0.6, a value of 1 rounds to 2 steps,
            // or 1.2, and is clamped back to 1. With Step 0.5, a value of 3.3 becomes 3.5.
            clamped = Math.Clamp(Minimum + Math.Round((clamped - Minimum) / Step) * Step,
                                 Minimum, Maximum);
        }
        // Skipping changes below 1e-9 avoids raising ValueChanged and redrawing when a drag lands
        // on the same snapped value.
        if (Math.Abs(clamped - Value) > 1e-9)
        {
            Value = clamped;
        }
    }

    // ----------------------------------------------------------------- presentation

    private void ApplySize()
    {
        if (dial == null) return;
        var inset = FaceInset;
        dial.Width = knobSize;
        dial.Height = knobSize;
        if (face != null) face.Margin = new Thickness(inset);
        if (hoverRing != null) hoverRing.Margin = new Thickness(inset);
        if (pointerHost != null) pointerHost.Margin = new Thickness(inset);
        // The shadow sits slightly lower than the face.
        if (faceShadow != null) faceShadow.Margin = new Thickness(inset,
            inset + 1.5, inset, inset - 1.5);
        if (trackFigure != null && trackSegment != null)
        {
            // Subtracting ArcThickness leaves half of it between the arc path and the dial edge.
            // At size 56 the radius is 26 around a centre of 28.
            var sweep = knobSize - ArcThickness;
            var radius = sweep / 2;
            trackFigure.StartPoint = PointAt(StartAngle, radius, knobSize);
            trackSegment.Point = PointAt(StartAngle + SweepAngle, radius, knobSize);
            trackSegment.Size = new Size(radius, radius);
        }
        // The value arc uses the same radius, so it must be rebuilt whenever the size changes.
        UpdateDial();
    }

    private void ApplyTexts()
    {
        if (valueText != null) valueText.Text = valueDisplay;
        if (unitText != null)
        {
            unitText.Text = unitDisplay;
            unitText.Visibility = unitDisplay.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        // Screen readers get the readout text, plus the unit when there is one, as help text, for
        // example "5 dB".
        AutomationProperties.SetHelpText(
            this, unitDisplay.Length > 0 ? $"{valueDisplay} {unitDisplay}" : valueDisplay);
    }

    private void ApplyBrushes()
    {
        var accent = arcBrush ?? ThemeBrushes.Follow("AccentFillColorDefaultBrush");
        if (valueArc != null) valueArc.Stroke = accent;
        if (pointerMark != null) pointerMark.Fill = accent;
        // A null label brush keeps whatever the template declared.
        if (labelText != null && labelBrush != null) labelText.Foreground = labelBrush;
    }

    private void ApplyEnabled()
    {
        if (root != null) root.Opacity = IsEnabled ? 1 : 0.45;
        if (!IsEnabled && hoverRing != null) hoverRing.Opacity = 0;
    }

    private void UpdateDial()
    {
        if (valueFigure == null || valueSegment == null || valueArc == null || pointerRotation == null) return;

        // A fraction outside 0 to 1 is clamped, so an Origin beyond the range pins to an end of
        // the sweep.
        double AngleOf(double v) =>
            StartAngle + SweepAngle * Math.Clamp((v - Minimum) / (Maximum - Minimum), 0, 1);

        var range = Maximum - Minimum;
        // An empty or inverted range would divide by zero in AngleOf, so the dial is left as it
        // was.
        if (range <= 0) return;

        var valueAngle = AngleOf(Value);
        pointerRotation.Angle = valueAngle;

        var originAngle = AngleOf(double.IsNaN(Origin) ? Minimum : Origin);
        // Example: range -12 to 12 with Origin 0 puts the origin at angle 0, the top. A value of 6
        // sits at 67.5, giving a clockwise sweep, and -6 sits at -67.5, giving a counterclockwise
        // one.
        var sweep = valueAngle - originAngle;
        // An arc under half a degree would be close to zero length, so the fill is hidden rather
        // than drawn as a dot.
        if (Math.Abs(sweep) < 0.5)
        {
            valueArc.Visibility = Visibility.Collapsed;
            return;
        }

        var size = knobSize;
        var radius = (size - ArcThickness) / 2;
        valueFigure.StartPoint = PointAt(originAngle, radius, size);
        valueSegment.Point = PointAt(valueAngle, radius, size);
        valueSegment.Size = new Size(radius, radius);
        // An ArcSegment is ambiguous between its two endpoints, so a sweep over 180 degrees must
        // request the large arc.
        valueSegment.IsLargeArc = Math.Abs(sweep) > 180;
        valueSegment.SweepDirection = sweep > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise;
        valueArc.Visibility = Visibility.Visible;
    }

    private static Point PointAt(double degrees, double radius, double size)
    {
        var radians = degrees * Math.PI / 180;
        var center = size / 2;
        // Sine goes to x and negative cosine to y because screen y grows downward. At size 56,
        // radius 26 and -135 degrees this gives about (9.6, 46.4).
        return new Point(center + radius * Math.Sin(radians), center - radius * Math.Cos(radians));
    }

    /// <summary>
    /// Builds on the range value support of RangeBaseAutomationPeer, and reports itself to
    /// assistive tools as a Slider with its own class name.
    /// </summary>
    private sealed class RotaryKnobAutomationPeer : RangeBaseAutomationPeer
    {
        public RotaryKnobAutomationPeer(RotaryKnob owner) : base(owner) { }

        protected override string GetClassNameCore() => "RotaryKnob";

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Slider;
    }
}
