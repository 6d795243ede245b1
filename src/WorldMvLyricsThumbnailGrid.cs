/*
 * Hosts a row of thumbnail cards on a Win2D CanvasControl and hands drawing, layout height and hit
 * testing to a WorldMvLyricsThumbnailSheet. Pointer moves and taps are hit-tested through the
 * sheet and turned into hover state, Pin/Trash tooltips and the Invoked, HoverChanged and
 * PartInvoked events. The sheet holds the hover index and part. This wrapper keeps the device, the
 * last laid-out width and the tooltip text now shown. Draw does nothing until CreateResources has
 * stored a device. Callers use Refresh after changing the sheet's items, and Dispose unhooks every
 * handler before disposing the sheet.
 */
using System;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace PribeZa;

/// <summary>Theme palette slice of one thumbnail card. All Windows UI Colors so it crosses the AppTheme/Win2D boundary without conversion.</summary>
internal readonly record struct WorldMvLyricsThumbnailPalette(
    global::Windows.UI.Color Stage, global::Windows.UI.Color Label, global::Windows.UI.Color Note,
    global::Windows.UI.Color Accent, global::Windows.UI.Color Stroke, global::Windows.UI.Color OnAccent)
{
    /// <summary>Dark-theme default and the fallback for any missing theme key.</summary>
    public static WorldMvLyricsThumbnailPalette Default =>
        new(Color32(27, 31, 42), Color32(232, 234, 240), Color32(154, 162, 180),
            Color32(76, 168, 255), Color32(138, 146, 166), Color32(255, 255, 255));
    /// <summary>
    /// Alpha is fixed at 255, so every default color is fully opaque.
    /// </summary>
    private static global::Windows.UI.Color Color32(byte r, byte g, byte b) => global::Windows.UI.Color.FromArgb(255, r, g, b);
}

/// <summary>One item the host knows about: the visual recipe plus the label and footer note under it.</summary>
internal readonly record struct WorldMvLyricsThumbnail(
    WorldMvLyricsEffect Effect, string FontFamily, string Label,
    string Text = null, bool Drawable = true, string Note = null, float? StillSeconds = null);

internal sealed class WorldMvLyricsThumbnailGrid : IDisposable
{
    /// <summary>
    /// The 86 here is also the minimum height OnWidthChanged will set.
    /// </summary>
    private readonly CanvasControl canvas = new()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Height = 86,
        Tag = null
    };
    /// <summary>
    /// Stays null until CreateResources runs, and OnDraw returns early while it is null.
    /// </summary>
    private CanvasDevice device;
    private bool disposed;
    /// <summary>
    /// Counts failed frames so that only the first failure is logged, not one per frame.
    /// </summary>
    private int reportedDrawFailures;
    /// <summary>
    /// Text of the tooltip now attached to the canvas, or null when none is attached; compared
    /// ordinally to skip redundant updates.
    /// </summary>
    private string shownToolTip;
    private ToolTip partToolTip;

    public WorldMvLyricsThumbnailGrid()
    {
        // The static SizeChanged lambda finds this instance through Tag instead of capturing it;
        // Dispose clears Tag, which makes that lambda a no-op afterwards.
        canvas.Tag = this;
        Sheet.LabelFontSpec = AppFonts.Win2DFamily(FontRole.UiText, 400);
        Sheet.LabelFontSize = 12;
        // The palette is read once here, so later theme changes are not picked up by this
        // instance.
        Sheet.Palette = ThemePalette();
        canvas.CreateResources += OnCreateResources;
        canvas.Draw += OnDraw;
        canvas.PointerMoved += OnPointerMoved;
        canvas.PointerExited += OnPointerExited;
        canvas.PointerCanceled += OnPointerExited;
        canvas.Tapped += OnTapped;
        canvas.SizeChanged += static (sender, e) =>
            ((sender as FrameworkElement)?.Tag as WorldMvLyricsThumbnailGrid)?.OnWidthChanged(e.NewSize.Width);
    }

    public FrameworkElement Element => canvas;
    public WorldMvLyricsThumbnailSheet Sheet { get; } = new();
    public event Action<int> Invoked;
    /// <summary>Fires with the hovered tile, or -1 on pointer exit.</summary>
    public event Action<int> HoverChanged;
    /// <summary>Click on a card's <c>Second</c> or <c>Vocal</c> part. Clicks on any other
    /// part raise <see cref="Invoked"/> instead.</summary>
    public event Action<int, WorldMvLyricsThumbnailPart> PartInvoked;
    /// <summary>Per-part tooltip text for the card at this index, or null for none.
    /// Re-queried on part change, not every pointer move.</summary>
    public Func<int, WorldMvLyricsThumbnailPart, string> PartToolTip { get; set; }

    public void Refresh()
    {
        if (disposed) return;
        // Resetting the sentinel makes OnWidthChanged recompute the height even when the width is
        // unchanged, since new items can change the layout.
        lastWidth = -1;
        OnWidthChanged(canvas.ActualWidth);
        // A tooltip bound to the previous tile must not outlive it: if that
        // tile's part went away on refresh, it would linger on the canvas.
        if (shownToolTip != null || Sheet.HoverPart is WorldMvLyricsThumbnailPart.Pin or WorldMvLyricsThumbnailPart.Trash)
            UpdatePartToolTip(Sheet.HoverIndex, Sheet.HoverPart);
        canvas.Invalidate();
    }

    /// <summary>
    /// -1 ensures the first positive width always differs by at least 0.5 and is applied.
    /// </summary>
    private double lastWidth = -1;
    private void OnWidthChanged(double width)
    {
        // Changes under half a pixel are ignored, e.g. 400 to 400.3 does nothing.
        if (disposed || width <= 0 || Math.Abs(width - lastWidth) < 0.5) return;
        lastWidth = width;
        // For example, if HeightFor returns 40 the canvas stays 86 high; if it returns 180 it
        // grows to 180.
        double height = Math.Max(86, Sheet.HeightFor(width));
        if (Math.Abs(canvas.Height - height) >= 0.5) canvas.Height = height;
        canvas.Invalidate();
    }

    /// <summary>
    /// Stage always comes from the default; each other slot falls back to its default on its own
    /// when its theme key yields no solid color.
    /// </summary>
    private static WorldMvLyricsThumbnailPalette ThemePalette()
    {
        var fallback = WorldMvLyricsThumbnailPalette.Default;
        return new WorldMvLyricsThumbnailPalette(
            fallback.Stage,
            ThemeColor("TextFillColorPrimaryBrush") ?? fallback.Label,
            ThemeColor("TextFillColorSecondaryBrush") ?? fallback.Note,
            ThemeColor("AccentFillColorDefaultBrush") ?? fallback.Accent,
            ThemeColor("ControlStrongStrokeColorDefaultBrush") ?? fallback.Stroke,
            ThemeColor("TextOnAccentFillColorPrimaryBrush") ?? fallback.OnAccent);
    }
    /// <summary>
    /// Null when the brush is not a SolidColorBrush, so gradient or missing brushes fall back.
    /// </summary>
    private static global::Windows.UI.Color? ThemeColor(string key) =>
        (AppTheme.Brush(key) as SolidColorBrush)?.Color;

    private void OnCreateResources(CanvasControl sender, Microsoft.Graphics.Canvas.UI.CanvasCreateResourcesEventArgs args)
    {
        using var _ = UiNoPumpWait.Enter();
        device = sender.Device;
        // Lets the sheet react to the new device before any Draw call uses it.
        Sheet.DeviceChanged();
    }

    private void OnDraw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        if (disposed || device == null) return;
        using var _ = UiNoPumpWait.Enter();
        bool animating = false;
        try
        {
            // The return value says whether the sheet is still animating; TickCount64 is the same
            // clock passed to SetHover.
            animating = Sheet.Draw(args.DrawingSession, device, sender.Dpi, sender.ActualWidth, Environment.TickCount64);
        }
        catch (Exception ex) when (device.IsDeviceLost(ex.HResult))
        {
            // Device-lost errors are rethrown so Win2D's CanvasControl can recreate the device and
            // raise CreateResources again.
            throw;
        }
        catch (Exception ex)
        {
            // Draw runs on the UI thread every frame, so failing silently here is what
            // makes a blank thumbnail tile impossible to diagnose.
            if (reportedDrawFailures++ == 0)
                AppLog.Warn("MvLyricsThumbnails", "draw failed", ex);
        }
        // Requests another frame only while the sheet reports animation, so redraws stop when it
        // settles.
        if (animating) sender.Invalidate();
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (disposed) return;
        var position = e.GetCurrentPoint(canvas).Position;
        var (index, part) = Sheet.HitTestPart(canvas.ActualWidth, position);
        SetHover(index, part);
    }

    private void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (disposed) return;
        SetHover(-1, WorldMvLyricsThumbnailPart.None);
    }

    private void SetHover(int index, WorldMvLyricsThumbnailPart part)
    {
        bool tileChanged = index != Sheet.HoverIndex;
        // Same tile and same part means nothing changed, so no event, tooltip or redraw work is
        // done.
        if (!tileChanged && part == Sheet.HoverPart) return;
        Sheet.SetHover(index, part, Environment.TickCount64);
        // HoverChanged fires only when the tile changes, not when the pointer moves between parts
        // of one tile.
        if (tileChanged) HoverChanged?.Invoke(index);
        UpdatePartToolTip(index, part);
        canvas.Invalidate();
    }

    private void UpdatePartToolTip(int index, WorldMvLyricsThumbnailPart part)
    {
        // Only the Pin and Trash parts carry tooltips, matching the parts that raise
        // PartInvoked.
        string text = part is WorldMvLyricsThumbnailPart.Pin or WorldMvLyricsThumbnailPart.Trash
            ? PartToolTip?.Invoke(index, part)
            : null;
        // Two nulls also match here, so no ToolTip is ever created until some part has text.
        if (string.Equals(text, shownToolTip, StringComparison.Ordinal)) return;
        shownToolTip = text;
        if (text == null)
        {
            // Nothing was ever shown, so there is nothing to close.
            if (partToolTip == null) return;
            partToolTip.IsOpen = false;
            ToolTipService.SetToolTip(canvas, null);
        }
        else
        {
            if (partToolTip == null)
                partToolTip = new ToolTip { Placement = PlacementMode.Mouse };
            partToolTip.Content = text;
            ToolTipService.SetToolTip(canvas, partToolTip);
            // Opening it directly shows the text at once instead of waiting for the usual hover
            // delay.
            partToolTip.IsOpen = true;
        }
    }

    private void OnTapped(object sender, TappedRoutedEventArgs e)
    {
        if (disposed) return;
        var (index, part) = Sheet.HitTestPart(canvas.ActualWidth, e.GetPosition(canvas));
        // Taps that miss every card stay unhandled and keep routing to parent elements.
        if (index < 0) return;
        e.Handled = true;
        bool touch = e.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Touch;
        // Touch taps demote the trash button, and the pin button of an unpinned card, to the body.
        if (part == WorldMvLyricsThumbnailPart.Trash && touch)
            part = WorldMvLyricsThumbnailPart.Thumb;
        // On touch, Pin keeps its meaning only for a card that is already pinned; on an unpinned
        // card it acts as a body tap.
        if (part == WorldMvLyricsThumbnailPart.Pin && touch && !Sheet.IsPinned(index))
            part = WorldMvLyricsThumbnailPart.Thumb;
        if (part is WorldMvLyricsThumbnailPart.Pin or WorldMvLyricsThumbnailPart.Trash)
            PartInvoked?.Invoke(index, part);
        else Invoked?.Invoke(index);
        canvas.Invalidate();
    }

    /// <summary>
    /// Safe to call twice; the disposed flag also makes every handler that may still be queued
    /// return early.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        canvas.CreateResources -= OnCreateResources;
        canvas.Draw -= OnDraw;
        canvas.PointerMoved -= OnPointerMoved;
        canvas.PointerExited -= OnPointerExited;
        canvas.PointerCanceled -= OnPointerExited;
        canvas.Tapped -= OnTapped;
        canvas.Tag = null;
        if (partToolTip != null)
        {
            // Tooltip teardown failures are logged but do not stop the rest of disposal.
            try
            {
                partToolTip.IsOpen = false;
                ToolTipService.SetToolTip(canvas, null);
            }
            catch (Exception ex)
            {
                AppLog.Warn("MvLyricsThumbnails", "close tooltip failed", ex);
            }
            partToolTip = null;
        }
        // Failure here is logged so the sheet is still disposed below.
        try { canvas.RemoveFromVisualTree(); }
        catch (Exception ex) { AppLog.Warn("MvLyricsThumbnails", "remove from visual tree failed", ex); }
        Sheet.Dispose();
        // Cleared last so any OnDraw that still arrives sees a null device and returns.
        device = null;
    }
}
