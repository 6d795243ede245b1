/*
 * Turns a Slider into a control whose thumb shows the current value as text, with the thumb's look
 * chosen by ThumbKind. Value changes produce the readout text in UpdateText. OnTextChanged then
 * copies that text into each thumb's Tag and the automation help text. Nothing is applied until
 * OnApplyTemplate has found the thumbs. After that, ApplyThumb sets the thumb templates and sizes
 * and rebuilds the range layer. For the Reverb and Pan kinds, a shape drawn behind the horizontal
 * thumb runs from the origin to the thumb, and UpdateRange moves it after every layout pass.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Numerics;
using Windows.Foundation;
using Thumb = Microsoft.UI.Xaml.Controls.Primitives.Thumb;

namespace PribeZa;

/// <summary>A slider whose thumb *is* the value readout (fader dB, reverb %, pan, or a label) — one widget, no floating text.</summary>
public sealed class ValueThumbSlider : Slider
{
    /// <summary>
    /// Changing the kind resets the track height, refreshes the text, and reapplies the templates,
    /// sizes and range layer.
    /// </summary>
    public static readonly DependencyProperty ThumbKindProperty = DependencyProperty.Register(
        nameof(ThumbKind), typeof(ValueThumbKind), typeof(ValueThumbSlider),
        new PropertyMetadata(ValueThumbKind.Volume, OnKindChanged));

    /// <summary>
    /// Each change is copied to every thumb's Tag and to the automation help text.
    /// </summary>
    public static readonly DependencyProperty ThumbTextProperty = DependencyProperty.Register(
        nameof(ThumbText), typeof(string), typeof(ValueThumbSlider), new PropertyMetadata("", OnTextChanged));

    /// <summary>
    /// The default is NaN, which falls back to LabelThumbWidth; this width is only used by the
    /// Label kind.
    /// </summary>
    public static readonly DependencyProperty ThumbWidthProperty = DependencyProperty.Register(
        nameof(ThumbWidth), typeof(double), typeof(ValueThumbSlider),
        new PropertyMetadata(double.NaN, OnThumbLookChanged));

    /// <summary>
    /// This brush is only applied to Label-kind thumbs.
    /// </summary>
    public static readonly DependencyProperty ThumbBrushProperty = DependencyProperty.Register(
        nameof(ThumbBrush), typeof(Brush), typeof(ValueThumbSlider), new PropertyMetadata(null, OnThumbLookChanged));

    public ValueThumbKind ThumbKind
    {
        get => (ValueThumbKind)GetValue(ThumbKindProperty);
        set => SetValue(ThumbKindProperty, value);
    }

    /// <summary>Binding proxy for the readout-thumb text.</summary>
    public string ThumbText
    {
        get => (string)GetValue(ThumbTextProperty);
        set => SetValue(ThumbTextProperty, value);
    }

    /// <summary>Optional label-thumb width; NaN or non-positive keeps LabelThumbWidth.</summary>
    public double ThumbWidth
    {
        get => (double)GetValue(ThumbWidthProperty);
        set => SetValue(ThumbWidthProperty, value);
    }

    /// <summary>Label-thumb brush; null supplies a transparent background.</summary>
    public Brush ThumbBrush
    {
        get => (Brush)GetValue(ThumbBrushProperty);
        set => SetValue(ThumbBrushProperty, value);
    }

    public const double VolumeThumbWidth = 64;
    public const double LabelThumbWidth = 100;
    public const double ThumbHeight = 22;
    private Thumb? horizontalThumb;
    private Thumb? verticalThumb;
    private Grid? horizontalTrack;
    private Canvas? rangeLayer;
    private FrameworkElement? rangeShape;
    /// <summary>
    /// Caches the last range geometry (left, top, width, kind). The leading NaN never equals
    /// anything under tuple ==, so the next comparison always fails and the geometry is written.
    /// </summary>
    private (double, double, double, ValueThumbKind) lastRange = (double.NaN, 0, 0, ValueThumbKind.Volume);

    public ValueThumbSlider()
    {
        // Reuses the stock Slider style and template, which supplies the HorizontalThumb,
        // VerticalThumb and HorizontalTemplate parts looked up below.
        DefaultStyleKey = typeof(Slider);
        Resources["SliderHorizontalHeight"] = 32d;
        Resources["SliderTrackThemeHeight"] = 6d;
        // The thumb already shows the value, so the tooltip would repeat it.
        IsThumbToolTipEnabled = false;
        // Only the volume kind offers typed dB entry and fine dB stepping.
        SliderValueEntry.Attach(this, () => ThumbKind == ValueThumbKind.Volume ? SliderValueEntry.FaderDbSpec(this) : null);
        // Marking the key handled stops the Slider's own arrow-key step from also applying.
        PreviewKeyDown += (_, e) => { if (ThumbKind == ValueThumbKind.Volume && SliderValueEntry.TryFineStepFaderDb(this, e.Key)) e.Handled = true; };
        ValueChanged += (_, _) => UpdateText();
        // This runs after every layout pass, so UpdateRange relies on lastRange to skip redundant
        // writes.
        LayoutUpdated += (_, _) => UpdateRange();
        // Uses the same dimmed opacity that ConfigureRange gives a new layer while the control is
        // disabled.
        IsEnabledChanged += (_, _) => { if (rangeLayer != null) rangeLayer.Opacity = IsEnabled ? 1d : 0.45; };
        UpdateText();
    }

    protected override void OnApplyTemplate()
    {
        // ApplyTemplate replaces the whole visual tree: detach the range layer from the old horizontal track first so it is rebuilt cleanly.
        if (rangeLayer != null) horizontalTrack?.Children.Remove(rangeLayer);
        base.OnApplyTemplate();
        horizontalThumb = GetTemplateChild("HorizontalThumb") as Thumb;
        horizontalTrack = GetTemplateChild("HorizontalTemplate") as Grid;
        verticalThumb = GetTemplateChild("VerticalThumb") as Thumb;
        // The old layer was already removed above, so ConfigureRange must not try to remove it
        // from the new track.
        rangeLayer = null;
        ApplyThumb();
    }

    private static void OnKindChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var control = (ValueThumbSlider)sender;
        // Volume thumbs get a 32-pixel track area and every other kind gets 28, matching the
        // constructor's default of 32 for Volume.
        control.Resources["SliderHorizontalHeight"] = control.ThumbKind == ValueThumbKind.Volume ? 32d : 28d;
        control.UpdateText();
        control.ApplyThumb();
    }

    private static void OnTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var control = (ValueThumbSlider)sender;
        // The thumb's Tag carries the readout text into the thumb template.
        if (control.horizontalThumb != null) control.horizontalThumb.Tag = args.NewValue;
        if (control.verticalThumb != null) control.verticalThumb.Tag = args.NewValue;
        AutomationProperties.SetHelpText(control, args.NewValue as string ?? "");
    }

    private void ApplyThumb()
    {
        if (horizontalThumb == null) return; // template not applied yet
        ApplyThumbTo(horizontalThumb);
        if (verticalThumb != null) ApplyThumbTo(verticalThumb);
        ConfigureRange();
    }

    private void ApplyThumbTo(Thumb thumb)
    {
        // The resource key is built from the enum name, for example "PanValueThumbTemplate".
        thumb.Template = (ControlTemplate)Application.Current.Resources[$"{ThumbKind}ValueThumbTemplate"];
        // Widths are fixed per kind, and kinds not listed here get 76.
        thumb.Width = ThumbKind switch
        {
            ValueThumbKind.Volume => VolumeThumbWidth,
            ValueThumbKind.Reverb => 46,
            ValueThumbKind.Pan => 54,
            ValueThumbKind.Label => LabelThumbWidth,
            _ => 76
        };
        thumb.Height = ThumbHeight;
        thumb.Tag = ThumbText;
        // A negative margin draws the focus ring outside the thumb's edge.
        thumb.FocusVisualMargin = new Thickness(-3);
        // For the Label kind, this call overrides the width set above with ThumbWidth when that
        // value is valid.
        ApplyThumbLook(thumb);
    }

    private static void OnThumbLookChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var control = (ValueThumbSlider)sender;
        if (control.horizontalThumb != null) control.ApplyThumbLook(control.horizontalThumb);
        if (control.verticalThumb != null) control.ApplyThumbLook(control.verticalThumb);
    }

    private void ApplyThumbLook(Thumb thumb)
    {
        if (ThumbKind != ValueThumbKind.Label) return;
        // For example, a ThumbWidth of 0 or NaN gives 100, and a ThumbWidth of 120 gives 120.
        thumb.Width = double.IsFinite(ThumbWidth) && ThumbWidth > 0 ? ThumbWidth : LabelThumbWidth;
        thumb.Background = ThumbBrush ?? new SolidColorBrush(Colors.Transparent);
    }

    private void ConfigureRange()
    {
        if (rangeLayer != null) horizontalTrack?.Children.Remove(rangeLayer);
        rangeLayer = null; rangeShape = null;
        if (horizontalTrack == null || ThumbKind is not (ValueThumbKind.Reverb or ValueThumbKind.Pan)) return; // only reverb and pan draw a range from their origin
        rangeLayer = new Canvas { IsHitTestVisible = false, Opacity = IsEnabled ? 1d : 0.45 };
        // The layer spans the template grid's cells and sits at z 1, under the thumb at z 2, so
        // the thumb stays drawn on top.
        Grid.SetColumnSpan(rangeLayer, 3); Grid.SetRowSpan(rangeLayer, 3);
        Canvas.SetZIndex(rangeLayer, 1); Canvas.SetZIndex(horizontalThumb, 2);
        var origin = ThemeBrushes.Follow("ControlSolidFillColorDefaultBrush");
        if (ThumbKind == ValueThumbKind.Reverb)
        {
            var pill = new Border { Background = origin, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11) };
            pill.SetBinding(Border.BorderBrushProperty, new Microsoft.UI.Xaml.Data.Binding { Source = this, Path = new PropertyPath(nameof(Foreground)) });
            rangeShape = pill;
        }
        else
        {
            var diamond = new Polygon { Fill = origin, StrokeThickness = 1 };
            diamond.SetBinding(Shape.StrokeProperty, new Microsoft.UI.Xaml.Data.Binding { Source = this, Path = new PropertyPath(nameof(Foreground)) });
            rangeShape = diamond;
        }
        rangeShape.Name = "ValueOriginRange";
        rangeLayer.Children.Add(rangeShape);
        horizontalTrack.Children.Add(rangeLayer);
        // Clears the cache so UpdateRange positions the new shape even if the geometry matches the
        // previous layer's.
        lastRange = (double.NaN, 0, 0, ThumbKind);
        UpdateRange();
    }

    private void UpdateRange()
    {
        if (rangeShape == null || horizontalThumb == null || horizontalTrack == null) return;
        var thumbWidth = horizontalThumb.ActualWidth;
        // This is the distance the thumb's left edge can move across the track.
        var travel = horizontalTrack.ActualWidth - thumbWidth;
        // Bails out before the first measure or when the range is empty, which would otherwise
        // divide by zero.
        if (thumbWidth <= 0 || travel < 0 || Maximum <= Minimum) return;
        var thumbOffset = horizontalThumb.ActualOffset;
        var zero = new Point(thumbOffset.X, thumbOffset.Y);
        var range = Math.Clamp((Value - Minimum) / (Maximum - Minimum), 0, 1);
        // Pan's origin is where 0 falls in the range, and Reverb's origin is the start of the
        // range.
        var origin = ThumbKind == ValueThumbKind.Pan ? Math.Clamp(-Minimum / (Maximum - Minimum), 0, 1) : 0;
        // Example: for Pan with Minimum -1, Maximum 1, Value 0.5 and a travel of 200, range is
        // 0.75 and origin is 0.5. That gives originX = zero.X - 50, so the shape starts 50 pixels
        // left of the thumb, and IsDirectionReversed flips the sign.
        var originX = zero.X + (origin - range) * travel * (IsDirectionReversed ? -1 : 1);
        var x = Math.Min(originX, zero.X);
        // The width adds thumbWidth so the shape reaches under the whole thumb.
        var width = Math.Abs(originX - zero.X) + thumbWidth;
        var state = (x, zero.Y, width, ThumbKind);
        if (state == lastRange) return; // geometry unchanged since the last layout pass
        lastRange = state;
        Canvas.SetLeft(rangeShape, x);
        Canvas.SetTop(rangeShape, zero.Y);
        rangeShape.Width = width;
        rangeShape.Height = horizontalThumb.ActualHeight;
        if (rangeShape is Polygon diamond)
        {
            var height = horizontalThumb.ActualHeight;
            // Pointed ends with flat top and bottom, inset by half the stroke.
            const double gap = 10, end = 0.5;
            // For a width of 80 and a height of 22, the points are (0.5,11), (10,0.5), (70,0.5),
            // (79.5,11), (70,21.5) and (10,21.5).
            diamond.Points = new PointCollection { new(end, height / 2), new(gap, end), new(width - gap, end), new(width - end, height / 2), new(width - gap, height - end), new(gap, height - end) };
        }
    }

    private void UpdateText()
    {
        // Reverb values are clamped to 0–1 and rounded to whole percent, so 0.456 becomes "46%".
        // The Label kind keeps whatever ThumbText was set from outside.
        var next = ThumbKind switch
        {
            ValueThumbKind.Volume => MeterMath.FormatDb(MeterMath.FaderPositionToDb(Value)),
            ValueThumbKind.Reverb => $"{Math.Clamp(Value, 0, 1) * 100:0}%",
            ValueThumbKind.Pan => PanBar.FormatPan(Value),
            _ => ThumbText
        };
        // Only real changes are assigned, so OnTextChanged does not fire when the text is the
        // same.
        if (ThumbText != next) ThumbText = next;
    }
}
