/*
 * Builds a grid of emote buttons, one per EmoteKind value, filled row by row in seven columns. A
 * click sends that emote through the send callback. When a pin callback is given, holding a button
 * for 550 ms pins the emote instead, and the click that follows is swallowed. EmotePickerLayout
 * picks the host's height from the natural height, a remembered DIP height and the room available,
 * and decides which height is worth remembering.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

internal static class EmotePickerLayout
{
    /// <summary>
    /// The saved height, converted to pixels and raised to minimum, is used only if it is smaller
    /// than natural, and the result never exceeds available or natural. For example, natural 300,
    /// minimum 120, available 200 and 100 DIP at scale 1.5 give 150; with only 100 available the
    /// result is 100.
    /// </summary>
    public static int ChooseHeight(int natural, int minimum, int available, double savedDip, float scale)
    {
        int desired = natural;
        if (savedDip > 0) desired = Math.Min(desired, Math.Max(minimum, (int)Math.Round(savedDip * scale)));
        // A small display may have less room than the normally compact minimum.
        return Math.Max(Math.Min(desired, available), Math.Min(Math.Min(minimum, natural), available));
    }

    /// <summary>
    /// A height within one pixel of natural counts as automatic and is stored as 0, which
    /// ChooseHeight ignores. Otherwise 150 pixels at scale 1.5 is stored as 100 DIP.
    /// </summary>
    public static double HeightToRemember(int height, int natural, float scale)
    {
        // Keep automatic sizing at the natural height;
        // store a resolution-independent DIP only for a deliberate resize.
        return height >= natural - 1 ? 0 : height / scale;
    }
}

internal sealed class EmotePickerPanel
{
    private const int Columns = 7, ButtonSize = 52, Spacing = 6, Padding = 4, LongPressMs = 550;
    private readonly DispatcherQueue dispatcherQueue;
    private readonly Action<EmoteKind> send;
    private readonly Action<EmoteKind>? pin;
    private DispatcherQueueTimer? longPressTimer;
    /// <summary>
    /// pressedButton is the button whose long press is pending; suppressClickButton is the one
    /// whose next Click is swallowed after a pin.
    /// </summary>
    private Button? pressedButton, suppressClickButton;
    public Grid Root { get; } = new Grid { Padding = new Thickness(Padding), ColumnSpacing = Spacing, RowSpacing = Spacing };
    /// <summary>
    /// Seven 52-pixel columns, six 6-pixel gaps and 4 pixels of padding on each side give 408.
    /// </summary>
    public double DesiredWidth => Columns * ButtonSize + (Columns - 1) * Spacing + Padding * 2;
    public double DesiredHeight
    {
        // Rows round up, so 10 kinds fill 2 rows.
        get { int rows = (Enum.GetValues<EmoteKind>().Length + Columns - 1) / Columns;
              return rows * ButtonSize + (rows - 1) * Spacing + Padding * 2; }
    }
    public EmotePickerPanel(DispatcherQueue dispatcherQueue, Action<EmoteKind> send, Action<EmoteKind>? pin)
    {
        this.dispatcherQueue = dispatcherQueue;
        this.send = send;
        this.pin = pin;
        for (int i = 0; i < Columns; i++)
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var kinds = Enum.GetValues<EmoteKind>();
        int rows = (kinds.Length + Columns - 1) / Columns;
        for (int i = 0; i < rows; i++) Root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < kinds.Length; i++)
        {
            var kind = kinds[i];
            var button = CreateButton(kind);
            Grid.SetColumn(button, i % Columns);
            Grid.SetRow(button, i / Columns);
            Root.Children.Add(button);
        }
    }

    private Button CreateButton(EmoteKind kind)
    {
        var button = new Button { Width = ButtonSize, Height = ButtonSize, Padding = new Thickness(2) };
        button.Content = new Image
        {
            Width = 44,
            Height = 44,
            Source = EmoteAssetStore.GetWinUiImage(kind),
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        ToolTipService.SetToolTip(button, pin is null
            ? EmoteCatalog.Label(kind)
            : EmoteCatalog.Label(kind) + "\n長押しで固定");
        if (pin is not null)
        {
            // Passing true makes these handlers run even for pointer events the button has already
            // marked handled, which a Button does for presses.
            button.AddHandler(UIElement.PointerPressedEvent,
                new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => StartLongPress(button, kind)),
                true);
            button.AddHandler(UIElement.PointerReleasedEvent,
                new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => StopLongPress()),
                true);
            button.AddHandler(UIElement.PointerCanceledEvent,
                new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => StopLongPress()),
                true);
            button.AddHandler(UIElement.PointerCaptureLostEvent,
                new Microsoft.UI.Xaml.Input.PointerEventHandler((_, _) => StopLongPress()),
                true);
        }
        button.Click += (_, _) =>
        {
            // The first click after a pin is dropped, so releasing the button does not also send
            // the emote.
            if (ReferenceEquals(suppressClickButton, button))
            {
                suppressClickButton = null;
                return;
            }
            send(kind);
        };
        return button;
    }

    private void StartLongPress(Button button, EmoteKind kind)
    {
        // A new press cancels any pending press and clears a leftover suppression.
        StopLongPress();
        suppressClickButton = null;
        pressedButton = button;
        var timer = dispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(LongPressMs);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // A tick for a press that was released or replaced does nothing.
            if (!ReferenceEquals(pressedButton, button)) return;
            longPressTimer = null;
            pressedButton = null;
            suppressClickButton = button;
            pin?.Invoke(kind);
        };
        longPressTimer = timer;
        timer.Start();
    }

    /// <summary>
    /// Leaves suppressClickButton set, so the Click after releasing a pinned button is still
    /// swallowed.
    /// </summary>
    public void StopLongPress()
    {
        longPressTimer?.Stop();
        longPressTimer = null;
        pressedButton = null;
    }
}
