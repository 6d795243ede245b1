/*
 * Shows an owned popup with a 0–100 slider for the world sound-effect volume. Each moved value
 * goes to a caller callback, and a closed callback runs once at the end. Construction, DPI-aware
 * placement and the close routes (Escape or Enter, deactivation after first activation, the
 * window's close hook) follow the same flow as the generic slider popup. A muted flag only changes
 * the note text, and it is cleared by the first slider move.
 */
using System;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;

namespace PribeZa;

/// <summary>ワールド編集パネルから開く親付きの効果音音量ポップアップ。</summary>
internal sealed class WorldSoundVolumePopup
{
    /// <summary>
    /// Size in 96-DPI units, scaled to pixels in ShowAt.
    /// </summary>
    private const int LogicalWidth = 320;
    private const int LogicalHeight = 104;
    private readonly WorldOwnedPopup window;
    private readonly nint ownerHwnd;
    private readonly Slider slider;
    private readonly TextBlock valueText = new();
    private readonly TextBlock note = new() { TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly Action<int> changed;
    private readonly Action closed;
    /// <summary>
    /// Starts from the caller's muted state and is cleared by any slider move; it only selects
    /// which note text is shown.
    /// </summary>
    private bool muted;
    private bool activatedOnce;
    /// <summary>
    /// Guards Close against running twice and makes slider events ignored once closing has started.
    /// </summary>
    private bool closing;

    public WorldSoundVolumePopup(
        nint ownerHwnd,
        int percent,
        bool muted,
        Action<int> changed,
        Action closed)
    {
        this.ownerHwnd = ownerHwnd;
        this.changed = changed;
        this.closed = closed;
        this.muted = muted;

        var labelRow = new Grid { ColumnSpacing = 12 };
        labelRow.ColumnDefinitions.Add(
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        labelRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        labelRow.Children.Add(new TextBlock
        {
            Text = "ワールドの効果音の音量",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            IsTextScaleFactorEnabled = false,
        });
        valueText.IsTextScaleFactorEnabled = false;
        Grid.SetColumn(valueText, 1);
        labelRow.Children.Add(valueText);

        slider = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            StepFrequency = 1,
            SmallChange = 1,
            LargeChange = 10,
        };
        // Clamped to 0–100; for example, a caller value of 120 starts the slider at 100.
        slider.Value = Math.Clamp(percent, 0, 100);
        slider.ValueChanged += OnSliderChanged;
        SliderValueEntry.AttachPercent(
            slider,
            "ワールドの効果音の音量",
            sliderStep: 1,
            entryStep: 1);
        note.IsTextScaleFactorEnabled = false;
        note.Foreground = ThemeBrushes.TextSecondary;
        note.FontSize = 12;

        var card = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = UiStyles.OverlayCorner,
            Style = ThemeBrushes.Style("PopupCardBorderStyle"),
            Child = new StackPanel
            {
                Spacing = 2,
                Children = { labelRow, slider, note },
            },
        };
        card.KeyDown += OnKeyDown;
        slider.Loaded += (_, _) => slider.Focus(FocusState.Programmatic);
        // Sets the percentage label and the muted or normal note before the window is created.
        ShowValue();

        window = new WorldOwnedPopup(ownerHwnd, card, true);
        WindowEventHooks.AddActivated(window, OnActivated);
        WindowEventHooks.AddClosed(window, () => Close());
    }

    /// <summary>画面座標の指定位置へ、作業領域に収めて表示する。</summary>
    public void ShowAt(int screenX, int screenY)
    {
        uint rawDpi = NativeMethods.GetDpiForWindow(ownerHwnd);
        // A zero DPI reading falls back to 96; for example, 120 DPI gives scale 1.25 and a 400×130
        // pixel window.
        float scale = (rawDpi == 0 ? 96 : rawDpi) / 96f;
        int width = (int)Math.Ceiling(LogicalWidth * scale);
        int height = (int)Math.Ceiling(LogicalHeight * scale);
        RectInt32 work = DisplayArea
            .GetFromPoint(new PointInt32(screenX, screenY), DisplayAreaFallback.Nearest)
            .WorkArea;
        // Math.Max keeps the bound at or above the work-area origin, so an oversized popup sits at
        // the left or top edge instead of Math.Clamp receiving a maximum below its minimum.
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
        // Set before window.Close, so a close hook that calls back in returns at once.
        closing = true;

        try
        {
            window.Close();
        }
        catch
        {
            // 親ウィンドウ終了との競合は無視する。
        }
        // Activation goes back to the owner, then the caller is told; no value is passed because
        // every change was already sent.
        WorldOwnedPopup.Activate(ownerHwnd);
        closed();
    }

    private void OnSliderChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (closing)
        {
            return;
        }
        // Uses the event's new value, clamped and rounded. Math.Round rounds halves to even, so
        // 42.5 becomes 42 and 43.5 becomes 44.
        int value = (int)Math.Round(Math.Clamp(e.NewValue, 0, 100));
        // Any move unmutes, so the note is updated before the callback runs.
        muted = false;
        ShowValue();
        try
        {
            changed(value);
        }
        catch (Exception ex)
        {
            // A failing callback is logged and swallowed, so the slider stays usable.
            AppLog.Warn("WorldSound", "volume change failed", ex);
        }
    }

    private void ShowValue()
    {
        // Reads the slider itself rather than an event argument, so this also works during
        // construction.
        valueText.Text = $"{Math.Round(slider.Value):0}%";
        note.Text = muted
            ? "ミュート中です。動かすと解除します"
            : "アイテムの効果音。この PC だけの設定です";
    }

    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState == WindowActivationState.Deactivated)
        {
            if (!activatedOnce)
            {
                // A deactivation before the popup has ever been active is ignored, so the popup is
                // not closed while it is still coming up.
                return;
            }
            // 同じクリックのActivateが完了してから閉じる。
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
        // Only Escape and Enter act here; other keys pass through unhandled.
        if (e.Key is not (Windows.System.VirtualKey.Escape or Windows.System.VirtualKey.Enter))
        {
            return;
        }
        e.Handled = true;
        var queue = window.DispatcherQueue;
        // Queued like the deactivation path; closes directly if there is no queue or the queue
        // refuses the item.
        if (queue is null || !queue.TryEnqueue(Close))
        {
            Close();
        }
    }
}
