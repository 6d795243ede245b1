/*
 * Wraps a Slider in the Pan dependency property and keeps the two in step both ways. Setting Pan
 * in code moves the slider without raising PanChangedByUser. Dragging, keys or a double tap write
 * Pan and then raise that event. The label in the auto-width left column shows FormatPan of the
 * clamped value.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace PribeZa;

/// <summary>
/// パン（-1 = 左 〜 1 = 右）を操作するバー。ダブルクリックで中央へ戻す。
/// </summary>
public sealed class PanBar : UserControl
{
    public static readonly DependencyProperty PanProperty = DependencyProperty.Register(
        nameof(Pan), typeof(double), typeof(PanBar), new PropertyMetadata(0.0, OnPanPropertyChanged));

    /// <summary>Raised only for changes made on the slider, not for values set in code.</summary>
    public event EventHandler<double>? PanChangedByUser;

    private readonly Slider slider;
    private readonly TextBlock valueText;
    /// <summary>
    /// True only while OnPanPropertyChanged moves the slider, so the ValueChanged that follows is
    /// not taken as a user change.
    /// </summary>
    private bool suppressSliderEvent;

    public double Pan
    {
        get => (double)GetValue(PanProperty);
        set => SetValue(PanProperty, value);
    }

    /// <summary>"中央" at the centre, otherwise the side and percent, e.g. "L50" or "R30".</summary>
    public static string FormatPan(double pan)
    {
        // Rounding to whole percent makes -0.004 show as 中央 and 0.5 as R50; values beyond ±1 show
        // as L100 or R100.
        var percent = (int)Math.Round(Math.Clamp(pan, -1.0, 1.0) * 100);
        return percent == 0 ? "中央" : percent < 0 ? $"L{-percent}" : $"R{percent}";
    }

    public PanBar()
    {
        slider = new Slider
        {
            Minimum = -1.0,
            Maximum = 1.0,
            StepFrequency = 0.01,
            SmallChange = 0.01,
            LargeChange = 0.1,
            IsThumbToolTipEnabled = false,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(2, 0, 2, 0),
        };
        slider.Resources["SliderHorizontalHeight"] = 28.0;
        AutomationProperties.SetName(slider, "パン");
        ToolTipService.SetToolTip(slider, "左右の定位。ダブルクリックで中央に戻します。");
        slider.ValueChanged += OnSliderValueChanged;
        // Setting Value goes through OnSliderValueChanged, so a double tap updates Pan and raises
        // the event just as a drag does.
        slider.DoubleTapped += (_, e) =>
        {
            slider.Value = 0;
            e.Handled = true;
        };

        valueText = new TextBlock
        {
            Text = FormatPan(0),
            FontSize = 11,
            MinWidth = 34,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(slider, 1);
        grid.Children.Add(valueText);
        grid.Children.Add(slider);
        Content = grid;
    }

    private static void OnPanPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var bar = (PanBar)d;
        var pan = Math.Clamp((double)e.NewValue, -1.0, 1.0);
        bar.valueText.Text = FormatPan(pan);
        // When the slider already holds the value, as when OnSliderValueChanged has just set Pan,
        // it is left alone, which stops a round trip back into the slider.
        if (Math.Abs(bar.slider.Value - pan) < 0.0001) return;
        bar.suppressSliderEvent = true;
        try { bar.slider.Value = pan; }
        finally { bar.suppressSliderEvent = false; }
    }

    private void OnSliderValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (suppressSliderEvent) return;
        var pan = Math.Clamp(e.NewValue, -1.0, 1.0);
        // Setting Pan runs OnPanPropertyChanged, which updates the label and then returns early
        // because the slider already holds this value.
        Pan = pan;
        PanChangedByUser?.Invoke(this, pan);
    }
}
