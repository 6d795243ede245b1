/*
 * Shows a one-line message on a rounded coloured background and, when the text is wider than the
 * space, scrolls it right to left with a Composition offset animation. Setting MessageText updates
 * the text, tooltip, automation name and visibility, and then queues a rebuild of the animation.
 * Load, resize and pointer exit also queue that rebuild, while pointer enter stops the running
 * animation. MessageColor sets the background and picks black or white text from the colour's
 * luminance.
 */
using System;
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace PribeZa;

public sealed class RoomMessageBanner : UserControl
{
    readonly Border rootBorder;
    readonly Canvas clipHost;
    readonly TextBlock textBlock;
    /// <summary>
    /// Remembered so PauseAnimation can stop the animation that UpdateAnimation last started.
    /// </summary>
    Visual? animatedVisual;
    string messageText = "";
    /// <summary>
    /// Same colour as the fallback returned by ParseColor.
    /// </summary>
    string colorText = "#FF2D5F8B";

    public RoomMessageBanner()
    {
        MinHeight = 28;
        clipHost = new Canvas
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 20,
        };
        textBlock = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        clipHost.Children.Add(textBlock);
        rootBorder = new Border
        {
            CornerRadius = UiStyles.ControlCorner,
            Padding = new Thickness(8, 4, 8, 4),
            Child = clipHost,
        };
        Content = rootBorder;
        Loaded += (_, _) => QueueAnimationUpdate();
        SizeChanged += (_, _) => QueueAnimationUpdate();
        PointerEntered += (_, _) => PauseAnimation();
        PointerExited += (_, _) => QueueAnimationUpdate();
        // Stays hidden until MessageText receives non-blank text.
        Visibility = Visibility.Collapsed;
    }

    public string MessageText
    {
        get => messageText;
        set
        {
            messageText = value ?? "";
            textBlock.Text = messageText;
            ToolTipService.SetToolTip(rootBorder, messageText);
            AutomationProperties.SetName(rootBorder, messageText);
            Visibility = string.IsNullOrWhiteSpace(messageText)
                ? Visibility.Collapsed
                : Visibility.Visible;
            QueueAnimationUpdate();
        }
    }

    public string MessageColor
    {
        get => colorText;
        set
        {
            colorText = value ?? "#FF2D5F8B";
            var color = ParseColor(colorText);
            rootBorder.Background = new SolidColorBrush(color);
            // Weighted brightness on a 0–255 scale; the default 2D5F8B gives 0.299*45 + 0.587*95 +
            // 0.114*139 ≈ 85, below 160, so its text is white, while pure white gives 255 and
            // black text.
            var luminance = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
            textBlock.Foreground = new SolidColorBrush(
                luminance >= 160 ? Color.FromArgb(255, 0, 0, 0) : Color.FromArgb(255, 255, 255, 255));
        }
    }

    void QueueAnimationUpdate()
    {
        // Nothing is measured while the control is unloaded or hidden, and the rebuild runs on a
        // later dispatcher turn instead of inside the triggering event.
        if (!IsLoaded || Visibility != Visibility.Visible) return;
        DispatcherQueue.TryEnqueue(UpdateAnimation);
    }

    void UpdateAnimation()
    {
        // Width is reset to automatic before an unbounded measure, so DesiredSize is the natural
        // single-line width and not the previously fixed width.
        textBlock.Width = double.NaN;
        textBlock.Measure(new Windows.Foundation.Size(
            double.PositiveInfinity,
            double.PositiveInfinity));
        var textWidth = textBlock.DesiredSize.Width;
        var available = Math.Max(0, ActualWidth - rootBorder.Padding.Left - rootBorder.Padding.Right);
        if (ActualWidth <= 0 || textWidth <= 0) return;
        textBlock.Width = textWidth;
        // The canvas is clipped to its own bounds so text moved outside it is not drawn.
        clipHost.Clip = new RectangleGeometry
        {
            Rect = new Rect(0, 0, clipHost.ActualWidth, clipHost.ActualHeight),
        };
        var visual = ElementCompositionPreview.GetElementVisual(textBlock);
        // Any earlier scroll is stopped and the offset is reset to zero, so text that fits, or
        // that will not animate, sits at the left edge.
        visual.StopAnimation(nameof(Visual.Offset) + "." + nameof(Vector3.X));
        animatedVisual = visual;
        visual.Offset = new System.Numerics.Vector3(0, 0, 0);
        if (textWidth <= available) return;
        // Follows the system animation setting; the overflowing text then stays still and is
        // clipped.
        if (!new UISettings().AnimationsEnabled) return;

        var animation = visual.Compositor.CreateScalarKeyFrameAnimation();
        // The text starts just past the right edge and ends a full text width past the left, at 45
        // px per second clamped to 5–20 s; for example 200 px available and 250 px of text gives
        // 450/45 = 10 s.
        animation.InsertKeyFrame(0, (float)available);
        animation.InsertKeyFrame(1, (float)-textWidth);
        animation.Duration = TimeSpan.FromSeconds(Math.Clamp(
            (available + textWidth) / 45.0,
            5.0,
            20.0));
        animation.IterationBehavior = AnimationIterationBehavior.Forever;
        visual.StartAnimation(nameof(Visual.Offset) + "." + nameof(Vector3.X), animation);
    }

    void PauseAnimation()
    {
        if (animatedVisual is null) return;
        // The offset is read before stopping and written back afterwards; scrolling restarts only
        // when a later update rebuilds the animation.
        var offset = animatedVisual.Offset;
        animatedVisual.StopAnimation(nameof(Visual.Offset) + "." + nameof(Vector3.X));
        animatedVisual.Offset = offset;
    }

    static Color ParseColor(string value)
    {
        try
        {
            // Only eight hex digits in AARRGGBB order, after an optional '#', are parsed;
            // "#FF000000" is opaque black, while a six-digit value or invalid hex falls through to
            // the default.
            var text = value.TrimStart('#');
            if (text.Length == 8)
                return Color.FromArgb(
                    Convert.ToByte(text[..2], 16),
                    Convert.ToByte(text.Substring(2, 2), 16),
                    Convert.ToByte(text.Substring(4, 2), 16),
                    Convert.ToByte(text.Substring(6, 2), 16));
        }
        catch
        {
        }
        return Color.FromArgb(255, 45, 95, 139);
    }
}
