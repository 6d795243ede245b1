/*
 * Shows a small owned popup window holding a labelled integer slider. It reports each value change
 * to a caller callback and reports the final value once when it closes. The constructor builds the
 * card and wires the slider, key and window hooks. ShowAt then sizes the window for the owner's
 * DPI and places it inside the work area. Closing can start from Escape or Enter, from losing
 * activation after having been active, or from the window's own close hook; all three routes meet
 * in Close, whose flag lets it run only once.
 */
using System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;

namespace PribeZa;

/// <summary>ワールド編集パネルから開く低頻度なスライダー用の親付きポップアップ。</summary>
internal sealed class WorldSliderPopup
{
    /// <summary>
    /// Size in 96-DPI units; ShowAt scales it to physical pixels.
    /// </summary>
    private const int LogicalWidth = 320;
    private const int LogicalHeight = 104;
    private readonly WorldOwnedPopup window;
    private readonly IntPtr ownerHwnd;
    private readonly Slider slider;
    private readonly TextBlock valueText = new();
    private readonly int minimum;
    private readonly int maximum;
    private readonly Action<int> changed;
    private readonly Action<int> closed;
    /// <summary>
    /// Set by the first activation that is not a deactivation, so a deactivation arriving before
    /// the popup has ever been active does not close it.
    /// </summary>
    private bool activatedOnce;
    /// <summary>
    /// Set on entry to Close; it stops a second close and drops slider events raised while the
    /// window is being torn down.
    /// </summary>
    private bool closing;

    public WorldSliderPopup(
        IntPtr ownerHwnd,
        string title,
        string note,
        int minimum,
        int maximum,
        int step,
        int value,
        Action<int> changed,
        Action<int> closed)
    {
        this.ownerHwnd = ownerHwnd;
        this.minimum = minimum;
        this.maximum = maximum;
        this.changed = changed;
        this.closed = closed;

        var labelRow = new Grid { ColumnSpacing = 12 };
        labelRow.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        labelRow.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsTextScaleFactorEnabled = false,
        });
        valueText.IsTextScaleFactorEnabled = false;
        Grid.SetColumn(valueText, 1);
        labelRow.Children.Add(valueText);

        slider = new Slider
        {
            Minimum = minimum,
            Maximum = maximum,
            StepFrequency = step,
            SmallChange = step,
            LargeChange = step * 4,
        };
        // Clamped so an out-of-range caller value still lands on a slider end; for example, 150
        // with range 0–100 starts at 100.
        slider.Value = Math.Clamp(value, minimum, maximum);
        slider.ValueChanged += OnSliderChanged;

        var content = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = UiStyles.OverlayCorner,
            Child = new StackPanel
            {
                Spacing = 2,
                Children =
                {
                    labelRow,
                    slider,
                    new TextBlock
                    {
                        Text = note,
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        IsTextScaleFactorEnabled = false,
                        Foreground = ThemeBrushes.TextSecondary,
                        FontSize = 12,
                    },
                },
            },
        };
        var cardStyle = ThemeBrushes.Style("PopupCardBorderStyle");
        if (cardStyle is not null)
        {
            content.Style = cardStyle;
        }
        else
        {
            // ワールド編集UIで使われている同じテーマ資源へ追従する。
            content.Background = ThemeBrushes.Follow("SolidBackgroundFillColorBaseBrush");
            content.BorderBrush = ThemeBrushes.Follow("CardStrokeColorDefaultBrush");
            content.BorderThickness = new Thickness(1);
        }
        content.KeyDown += OnKeyDown;
        // Focus is requested once the slider is loaded, so keyboard input goes to it as soon as
        // the popup appears.
        slider.Loaded += (_, _) => slider.Focus(FocusState.Programmatic);
        // Fills the value label before any change event has fired.
        ShowValue();

        window = new WorldOwnedPopup(ownerHwnd, content, true);
        WindowEventHooks.AddActivated(window, OnActivated);
        WindowEventHooks.AddClosed(window, () => Close());
    }

    public void ShowAt(int screenX, int screenY)
    {
        uint rawDpi = NativeMethods.GetDpiForWindow(ownerHwnd);
        // A zero DPI reading is treated as 96; for example, 144 DPI gives scale 1.5 and a 480×156
        // pixel window.
        float scale = (rawDpi == 0 ? 96 : rawDpi) / 96f;
        int width = (int)Math.Ceiling(LogicalWidth * scale);
        int height = (int)Math.Ceiling(LogicalHeight * scale);
        RectInt32 work = DisplayArea
            .GetFromPoint(new PointInt32(screenX, screenY), DisplayAreaFallback.Nearest)
            .WorkArea;
        // Math.Max keeps the upper bound at or above the work-area origin. A popup wider or taller
        // than the work area is therefore pinned to the left or top edge, and Math.Clamp never
        // gets a maximum below its minimum.
        int x = Math.Clamp(screenX, work.X, Math.Max(work.X, work.X + work.Width - width));
        int y = Math.Clamp(screenY, work.Y, Math.Max(work.Y, work.Y + work.Height - height));
        window.MoveAndResize(new RectInt32(x, y, width, height));
        window.Activate();
    }

    public void Close()
    {
        if (closing)
        {
            return;
        }
        closing = true;
        // Read before the window closes, so the closed callback receives the slider's last value.
        int finalValue = CurrentValue;
        try
        {
            window.Close();
        }
        catch
        {
            // 二重クローズは無視する。
        }
        // Hands activation back to the owner window once the popup is gone.
        WorldOwnedPopup.Activate(ownerHwnd);
        closed(finalValue);
    }

    /// <summary>
    /// Clamps and then rounds the slider's double; for example, 37.6 becomes 38.
    /// </summary>
    private int CurrentValue => (int)Math.Round(Math.Clamp(slider.Value, minimum, maximum));

    private void OnSliderChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (closing)
        {
            return;
        }
        ShowValue();
        try
        {
            // A failing callback is logged and swallowed, so the slider keeps working.
            changed(CurrentValue);
        }
        catch (Exception ex)
        {
            AppLog.Warn("WorldSlider", "value change failed", ex);
        }
    }

    private void ShowValue()
    {
        // Always formatted as a percentage, whatever range the caller configured.
        valueText.Text = $"{CurrentValue}%";
    }

    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            if (!activatedOnce)
            {
                return;
            }
            // Closing is queued on the window's dispatcher so the activation work in progress
            // finishes first. If there is no queue, or enqueuing fails, the popup closes at once.
            var queue = window.DispatcherQueue;
            if (queue is null || !queue.TryEnqueue(Close))
            {
                Close();
            }
            return;
        }
        activatedOnce = true;
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape and Enter both close the popup, keeping whatever value has already gone through
        // the changed callback. Marking the key handled stops it from reaching other handlers.
        if (e.Key is Windows.System.VirtualKey.Escape or Windows.System.VirtualKey.Enter)
        {
            e.Handled = true;
            var queue = window.DispatcherQueue;
            if (queue is null || !queue.TryEnqueue(Close))
            {
                Close();
            }
        }
    }
}
