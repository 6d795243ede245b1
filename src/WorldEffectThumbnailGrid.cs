using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;

namespace PribeZa;

/// <summary>
/// Effects picker. Each cell shows the runtime effect renderer's 960x540 scene scaled into the
/// thumbnail; still frames are cached in one GPU atlas that Compose blits, and the hovered cell plays live.
/// </summary>
internal sealed class WorldEffectThumbnailGrid : IDisposable
{
    private const double MinHeight = 126;

    private readonly CanvasControl canvas;
    private CanvasDevice? device;
    private bool disposed;
    private int reportedDrawFailures;
    private double lastWidth = -1;

    public WorldEffectThumbnailSheet Sheet { get; } = new();

    public WorldEffectThumbnailGrid()
    {
        canvas = new CanvasControl { HorizontalAlignment = HorizontalAlignment.Stretch, Height = MinHeight, Tag = this };
        Sheet.LabelFontSpec = AppFonts.Win2DFamily(FontRole.UiText, 400);
        Sheet.LabelFontSize = 12f;
        Sheet.Palette = ThemePalette();
        canvas.CreateResources += OnCreateResources;
        canvas.Draw += OnDraw;
        canvas.PointerMoved += OnPointerMoved;
        canvas.PointerExited += OnPointerExited;
        canvas.PointerCanceled += OnPointerExited;
        canvas.Tapped += OnTapped;
        // The lambda is static and reaches the grid through Tag, so the handler captures nothing;
        // Dispose clears Tag, after which a late size change does nothing.
        canvas.SizeChanged += static (sender, e) => ((sender as FrameworkElement)?.Tag as WorldEffectThumbnailGrid)?.OnWidthChanged(e.NewSize.Width);
        WorldItemAssets.Changed += OnAssetsChanged;
    }

    /// <summary>
    /// Asset changes may arrive off the UI thread, so the work is queued onto the canvas dispatcher
    /// and checked against disposal when it runs.
    /// </summary>
    private void OnAssetsChanged() => canvas.DispatcherQueue?.TryEnqueue(() => { if (!disposed) { Sheet.SpritesChanged(); canvas.Invalidate(); } });

    public FrameworkElement Element => canvas;

    public event Action<int>? Invoked;

    public event Action<int>? PinInvoked;

    public void Refresh()
    {
        if (disposed)
            return;
        // Forgetting the last width makes the next call recompute the height even when the width
        // has not changed.
        lastWidth = -1;
        OnWidthChanged(canvas.ActualWidth);
        canvas.Invalidate();
    }

    /// <summary>
    /// Theme colors for labels, accent and strokes; the stage keeps the default palette's fixed color.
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

    private static Windows.UI.Color? ThemeColor(string key)
        => (AppTheme.Brush(key) as Microsoft.UI.Xaml.Media.SolidColorBrush)?.Color;

    private void OnWidthChanged(double width)
    {
        // Width changes under half a pixel are ignored, so layout rounding cannot loop resizing
        // the control.
        if (disposed || width <= 0 || Math.Abs(width - lastWidth) < 0.5)
            return;
        lastWidth = width;
        // The height never drops below MinHeight, even with no entries, where HeightFor returns 0.
        var height = Math.Max(MinHeight, Sheet.HeightFor(width));
        if (Math.Abs(canvas.Height - height) >= 0.5)
            canvas.Height = height;
        canvas.Invalidate();
    }

    private void OnCreateResources(CanvasControl sender, CanvasCreateResourcesEventArgs args)
    {
        using var uiNoPump = UiNoPumpWait.Enter();
        device = sender.Device;
        // A new device invalidates the atlas, cached text formats and sprites; the sheet rebuilds
        // them on the next draw.
        Sheet.DeviceChanged();
    }

    private void OnDraw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        if (disposed || device is null)
            return;
        using var uiNoPump = UiNoPumpWait.Enter();
        var repaint = false;
        try
        {
            // Draw returns whether anything is still pending or animating, which decides whether
            // another frame is requested.
            repaint = Sheet.Draw(args.DrawingSession, device, sender.Dpi, sender.ActualWidth, Environment.TickCount64);
        }
        catch (Exception ex) when (device.IsDeviceLost(ex.HResult))
        {
            // A lost device is left to CanvasControl, which raises CreateResources with a new one.
            throw;
        }
        catch (Exception ex)
        {
            // Only the first draw failure is logged, so a failure that repeats every frame does
            // not flood the log.
            if (reportedDrawFailures++ == 0)
                AppLog.Warn("EffectThumbnails", "draw failed", ex);
        }
        if (repaint)
            sender.Invalidate();
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (disposed)
            return;
        var pointer = e.GetCurrentPoint(canvas).Position;
        var (index, onPin) = Sheet.HitTestPin(canvas.ActualWidth, pointer);
        // A move within the same cell and the same pin state changes nothing, so no redraw is
        // requested.
        if (index == Sheet.HoverIndex && onPin == Sheet.HoverOnPin)
            return;
        // SetHover restarts the live preview clock only when the index actually changes.
        Sheet.SetHover(index, Environment.TickCount64);
        Sheet.HoverOnPin = onPin;
        canvas.Invalidate();
    }

    private void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (disposed || Sheet.HoverIndex < 0)
            return;
        Sheet.SetHover(-1, Environment.TickCount64);
        Sheet.HoverOnPin = false;
        canvas.Invalidate();
    }

    private void OnTapped(object sender, TappedRoutedEventArgs e)
    {
        if (disposed)
            return;
        var (index, onPin) = Sheet.HitTestPin(canvas.ActualWidth, e.GetPosition(canvas));
        if (index < 0)
            return;
        e.Handled = true;
        // Touch cannot hover, so an unpinned cell shows no pin there and a tap on its corner selects the cell.
        var touch = e.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Touch;
        // The cell must exist, since HitTestPin only returns indices below Entries.Count.
        if (onPin && touch && !Sheet.IsPinned(Sheet.Entries[index]))
            onPin = false;
        if (onPin)
            PinInvoked?.Invoke(index);
        else
            Invoked?.Invoke(index);
        canvas.Invalidate();
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        WorldItemAssets.Changed -= OnAssetsChanged;
        canvas.CreateResources -= OnCreateResources;
        canvas.Draw -= OnDraw;
        canvas.PointerMoved -= OnPointerMoved;
        canvas.PointerExited -= OnPointerExited;
        canvas.PointerCanceled -= OnPointerExited;
        canvas.Tapped -= OnTapped;
        // Clearing Tag detaches the static size handler from this instance.
        canvas.Tag = null;
        try
        {
            canvas.RemoveFromVisualTree();
        }
        catch (Exception ex)
        {
            AppLog.Warn("EffectThumbnails", "remove from visual tree failed", ex);
        }

        // The sheet is disposed after the canvas is out of the tree, so no draw can run against
        // freed resources.
        Sheet.Dispose();
        device = null;
    }
}

/// <summary>
/// The gallery model behind <see cref="WorldEffectThumbnailGrid"/>. One still frame per effect kind
/// is rendered into a GPU atlas, at most <see cref="MaxRendersPerFrame"/> cells a pass, and a cell
/// only counts as rendered when none of its sprites were refused during the draw.
/// </summary>
internal sealed class WorldEffectThumbnailSheet : IDisposable
{
    public const float ThumbWidth = 184f;
    public const float ThumbHeight = 104f;
    public const float LabelHeight = 22f;
    public const float GapX = 10f;
    public const float GapY = 8f;
    public const float Pad = 3f;

    /// <summary>
    /// The virtual scene size the renderer draws into; each cell scales it down to the thumbnail.
    /// </summary>
    public const float VirtualWidth = 960f;
    public const float VirtualHeight = 540f;

    /// <summary>
    /// How many pending atlas cells one pass renders.
    /// </summary>
    public const int MaxRendersPerFrame = 8;

    /// <summary>
    /// Margin around each atlas cell, so a scene drawing slightly past its cell does not bleed into a neighbour.
    /// </summary>
    private const float AtlasPad = 2f;

    /// <summary>
    /// The atlas has a fixed 8 columns, independent of the grid width on screen.
    /// </summary>
    private const int AtlasColumns = 8;

    /// <summary>
    /// The beat at which a cell's still frame is captured.
    /// </summary>
    public const double StillBeats = 41.3;

    /// <summary>
    /// The still beat per effect; a few effects use their own beat so the frame catches them mid-flash.
    /// </summary>
    public static double StillBeatsFor(WorldEffectKind effect) => effect switch
    {
        WorldEffectKind.Strobe or WorldEffectKind.Thunder => 40.06,
        WorldEffectKind.Explosions => 40.35,
        WorldEffectKind.Meteor => 41.9,
        _ => StillBeats,
    };

    private readonly Win2DTextFormatPool labelFormats;
    private readonly WorldEffectRenderer renderer = new();
    private readonly List<Microsoft.Graphics.Canvas.Text.CanvasTextFormat> retiredFormats = new();
    private readonly WorldEffectItemState look = new() { ItemId = "effect-thumbnail" };

    private readonly bool[] rendered = new bool[WorldEffectCatalog.Count];
    /// <summary>
    /// Every kind starts pending; pending counts the false entries of rendered and must be reset
    /// with it.
    /// </summary>
    private int pending = WorldEffectCatalog.Count;

    private CanvasRenderTarget? atlas;
    private CanvasDevice? atlasDevice;
    private float atlasDpi;
    private WorldEffectKind[] entries = Array.Empty<WorldEffectKind>();
    private int hoverIndex = -1;
    private long hoverStartMs;
    private int fontGeneration = -1;
    private long frame;
    private bool hoverOnPin;
    private readonly HashSet<WorldEffectKind> pinned = new();

    private WorldAssetCache? spriteCache;
    private CanvasDevice? spriteDevice;
    private Task<int>? spriteLoad;
    private bool spritesUsable;
    private readonly HashSet<string> loadedSprites = new(StringComparer.Ordinal);
    private int spriteRequest;
    private int spriteRequestLoaded;

    private static readonly string PinGlyph = "\uE718";
    private static readonly string PinnedGlyph = "\uE841";
    private static readonly Windows.UI.Color PinPlate = Windows.UI.Color.FromArgb(184, 14, 16, 22);
    private static readonly Windows.UI.Color PinPlateHot = Windows.UI.Color.FromArgb(240, 52, 58, 76);
    private static readonly Windows.UI.Color PinInk = Windows.UI.Color.FromArgb(255, 242, 244, 248);

    public WorldEffectThumbnailSheet()
    {
        // Formats evicted from the pool are not disposed at once but collected and disposed at the
        // start of the next pass.
        labelFormats = new Win2DTextFormatPool(format => retiredFormats.Add(format));
        look.Opacity = 1f;
        // A fixed look shared by all cells, so thumbnails differ only by effect kind.
        look.Size = 1.7f;
        look.Amount = 1.3f;
    }

    public Func<string, string> SpritePathOf { get; set; } = WorldItemAssets.PathOf;

    public string LabelFontSpec { get; set; } = "Yu Gothic UI";

    public float LabelFontSize { get; set; } = 12f;

    public WorldMvLyricsThumbnailPalette Palette { get; set; } = WorldMvLyricsThumbnailPalette.Default;

    /// <summary>
    /// Whether no sprite load is pending: true once a sprite cache exists, or when there is no sprite loader.
    /// </summary>
    public bool SpritesSettled => spriteLoad == null && (spriteCache != null || SpritePathOf == null);

    public void SpritesChanged() => spriteRequest++;

    public WorldEffectKind Selected { get; set; }

    public IReadOnlyList<WorldEffectKind> Entries => entries;

    public int HoverIndex => hoverIndex;

    public long RenderCount { get; private set; }

    public bool NeedsAnotherFrame
    {
        get
        {
            if (pending > 0 || (hoverIndex >= 0 && hoverIndex < entries.Length))
                return true;
            // While a sprite load runs, frames keep coming so its completion is seen; afterwards
            // only an unserved sprite change asks for another.
            return spriteLoad == null ? spriteCache != null && spriteRequest != spriteRequestLoaded : true;
        }
    }

    public void SetEntries(IReadOnlyList<WorldEffectKind> list)
    {
        entries = list.ToArray();
        // A hover index past the new list is dropped so no cell draws live against the wrong
        // entry.
        if (hoverIndex >= entries.Length)
            hoverIndex = -1;
    }

    public void SetHover(int index, long nowMs)
    {
        if (index == hoverIndex)
            return;
        hoverIndex = index;
        hoverStartMs = nowMs;
    }

    /// <summary>
    /// Whether cells draw and hit-test a pin toggle.
    /// </summary>
    public bool ShowPins { get; set; }

    /// <summary>
    /// Replaces the set of pinned effects.
    /// </summary>
    public void SetPinned(IEnumerable<WorldEffectKind> kinds)
    {
        pinned.Clear();
        foreach (var kind in kinds)
            pinned.Add(kind);
    }

    public bool IsPinned(WorldEffectKind kind) => pinned.Contains(kind);

    /// <summary>Whether the pointer is over the hovered cell's pin, as opposed to the cell itself.</summary>
    public bool HoverOnPin
    {
        get => hoverOnPin;
        set => hoverOnPin = value;
    }

    // The pin sits on its own translucent plate so it stays readable over light and dark scenes alike.
    public const float PinBoxSize = 26f;
    private const float PinInset = 4f;
    private static string? pinFontFamily;

    /// <summary>
    /// In logical pixels, inset from the cell's top-right corner.
    /// </summary>
    public static Windows.Foundation.Rect PinRect(int index, double width)
    {
        var rect = ThumbRect(index, width);
        return new Windows.Foundation.Rect(
            rect.Right - PinInset - PinBoxSize,
            rect.Y + PinInset,
            PinBoxSize,
            PinBoxSize);
    }

    /// <summary>
    /// The cell under the pointer and whether the pointer is over its pin area; with pins hidden it never is.
    /// </summary>
    public (int Index, bool OnPin) HitTestPin(double width, Windows.Foundation.Point point)
    {
        var index = HitTest(width, point);
        if (index < 0 || !ShowPins)
            return (index, false);
        var rect = PinRect(index, width);
        var onPin = point.X >= rect.X && point.X < rect.Right && point.Y >= rect.Y && point.Y < rect.Bottom;
        return (index, onPin);
    }

    /// <summary>
    /// Resolved once per process; the Fluent icon font is used when its file exists, the MDL2 font
    /// otherwise.
    /// </summary>
    private static string PinFontFamily
        => pinFontFamily ??= File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "SegoeIcons.ttf"))
            ? "Segoe Fluent Icons"
            : "Segoe MDL2 Assets";

    private void DrawPin(CanvasDrawingSession target, CanvasDevice device, int index, double width, WorldEffectKind effect)
    {
        var isPinned = pinned.Contains(effect);
        var isHovered = index == hoverIndex;
        // An unpinned cell shows its pin only while hovered, which is why touch cannot see it.
        if (!ShowPins || (!isPinned && !isHovered))
            return;
        var rect = PinRect(index, width);
        var radius = (float)rect.Width / 2f;
        var cx = (float)rect.X + radius;
        var cy = (float)rect.Y + radius;
        // A pinned plate takes the accent; with the pointer over the pin the plate brightens and gets a ring.
        var pointerOnPin = isHovered && hoverOnPin;
        target.FillCircle(cx, cy, radius, isPinned ? Palette.Accent : pointerOnPin ? PinPlateHot : PinPlate);
        if (pointerOnPin)
            target.DrawCircle(cx, cy, radius - 0.5f, PinInk, 1f);
        var format = labelFormats.Get(device, PinFontFamily, 14f, Microsoft.UI.Text.FontWeights.Normal, Windows.UI.Text.FontStyle.Normal);
        format.HorizontalAlignment = Microsoft.Graphics.Canvas.Text.CanvasHorizontalAlignment.Center;
        format.VerticalAlignment = Microsoft.Graphics.Canvas.Text.CanvasVerticalAlignment.Center;
        format.WordWrapping = Microsoft.Graphics.Canvas.Text.CanvasWordWrapping.NoWrap;
        target.DrawText(
            isPinned ? PinnedGlyph : PinGlyph,
            rect,
            isPinned ? Palette.OnAccent : PinInk,
            format);
    }

    /// <summary>
    /// Each column takes ThumbWidth plus a gap, and the last column needs no trailing gap, hence
    /// the added GapX. Example: width 400 gives (394 + 10) / 194 = 2 columns. Never fewer than one.
    /// </summary>
    public static int ColumnsFor(double width) => Math.Max(1, (int)((Math.Max(0, width - Pad * 2) + GapX) / (ThumbWidth + GapX)));

    public double HeightFor(double width)
    {
        if (entries.Length == 0)
            return 0;
        var columns = ColumnsFor(width);
        var rows = (entries.Length + columns - 1) / columns;
        // Example: 5 entries in 2 columns give 3 rows, 3 * 126 + 2 * 8 + 6 = 400.
        return rows * (ThumbHeight + LabelHeight) + (rows - 1) * GapY + Pad * 2;
    }

    public static Windows.Foundation.Rect ThumbRect(int index, double width)
    {
        var columns = ColumnsFor(width);
        return new Windows.Foundation.Rect(
            Pad + index % columns * (ThumbWidth + GapX),
            Pad + index / columns * (ThumbHeight + LabelHeight + GapY),
            ThumbWidth,
            ThumbHeight);
    }

    public int HitTest(double width, Windows.Foundation.Point point)
    {
        point = new Windows.Foundation.Point(point.X - Pad, point.Y - Pad);
        if (point.X < 0 || point.Y < 0)
            return -1;
        var columns = ColumnsFor(width);
        // Column and row come from the cell pitch; the two checks below reject points landing in
        // the gaps.
        var column = (int)(point.X / (ThumbWidth + GapX));
        var row = (int)(point.Y / (ThumbHeight + LabelHeight + GapY));
        if (column >= columns)
            return -1;
        if (point.X - column * (ThumbWidth + GapX) > ThumbWidth)
            return -1;
        // The label strip under the thumbnail counts as part of the cell.
        if (point.Y - row * (ThumbHeight + LabelHeight + GapY) > ThumbHeight + LabelHeight)
            return -1;
        var index = row * columns + column;
        return index < entries.Length ? index : -1;
    }

    /// <summary>
    /// One pass of the gallery: pending cells are rendered into the atlas in a session of their own
    /// first, then the cells, labels and pins are composed onto the target.
    /// </summary>
    public bool Draw(CanvasDrawingSession target, CanvasDevice device, float dpi, double width, long nowMs)
    {
        // The order matters: sprites settle before atlas cells render, and the atlas is filled in
        // its own session before Compose samples it.
        BeginFrame();
        EnsureSprites(device);
        RenderPending(device, dpi);
        Compose(target, device, width, nowMs);
        return NeedsAnotherFrame;
    }

    /// <summary>
    /// Once per pass: disposes the text formats retired since the last pass and drops cached
    /// formats when the font generation changed.
    /// </summary>
    private void BeginFrame()
    {
        // The frame counter is passed to the renderer with each preview.
        ++frame;
        foreach (var retired in retiredFormats)
            try
            {
                retired.Dispose();
            }
            catch
            {
                // Disposal is best-effort; the rest still dispose.
            }
        retiredFormats.Clear();

        var generation = AppFonts.Generation;
        if (fontGeneration != generation)
        {
            fontGeneration = generation;
            labelFormats.Clear();
        }
    }

    /// <summary>
    /// Renders at most <see cref="MaxRendersPerFrame"/> pending cells into the atlas, listed entries first.
    /// </summary>
    internal void RenderPending(CanvasDevice device, float dpi)
    {
        EnsureAtlas(device, dpi);
        // EnsureAtlas may have just reset every cell to pending, so it runs before this check.
        if (pending == 0 || atlas == null)
            return;
        var done = 0;
        // The atlas session is closed before Compose draws from the atlas on the target.
        using (var drawing = atlas.CreateDrawingSession())
        {
            foreach (var effect in entries)
            {
                if (done >= MaxRendersPerFrame)
                    break;
                if (!rendered[(int)effect])
                {
                    RenderCell(drawing, effect);
                    done++;
                }
            }
            // Kinds not in the list render after it, within the same budget.
            for (var kind = 0; kind < rendered.Length && done < MaxRendersPerFrame; kind++)
                if (!rendered[kind])
                {
                    RenderCell(drawing, (WorldEffectKind)kind);
                    done++;
                }
        }
    }

    /// <summary>
    /// One atlas cell, captured at its still beat. The cell is only marked rendered when no sprite
    /// was refused during the draw, so a cell missing sprites is tried again on a later pass.
    /// </summary>
    private void RenderCell(CanvasDrawingSession drawing, WorldEffectKind effect)
    {
        var thumb = AtlasThumb((int)effect);
        // Copy clears the cell and its margin to transparent, so the scene's own coverage is the cell's alpha.
        drawing.Blend = Microsoft.Graphics.Canvas.CanvasBlend.Copy;
        drawing.FillRectangle(
            new Windows.Foundation.Rect(
                thumb.X - AtlasPad,
                thumb.Y - AtlasPad,
                thumb.Width + AtlasPad * 2,
                thumb.Height + AtlasPad * 2),
            Windows.UI.Color.FromArgb(0, 0, 0, 0));
        drawing.Blend = Microsoft.Graphics.Canvas.CanvasBlend.SourceOver;

        // The refused count is compared around the draw, not reset, so only refusals during this
        // cell count.
        var refused = renderer.Sprites.RefusedCount;
        DrawThumb(drawing, effect, thumb, StillBeatsFor(effect), 0f);
        // RenderCount rises on every attempt, including ones that will be retried.
        RenderCount++;
        if (renderer.Sprites.RefusedCount != refused)
            return;
        rendered[(int)effect] = true;
        pending--;
    }

    private void DrawThumb(CanvasDrawingSession drawing, WorldEffectKind effect, Windows.Foundation.Rect thumb, double beats, float pulse, bool allowBloom = true)
    {
        // The stage fill goes down first, so transparent parts of the scene show the stage color.
        drawing.FillRectangle(thumb, Palette.Stage);
        var previous = drawing.Transform;
        // The scene is scaled from 960x540 into the cell, then moved to the cell, then composed
        // with the caller's transform. Example: 184/960 ≈ 0.19 across, 104/540 ≈ 0.19 down.
        drawing.Transform = System.Numerics.Matrix3x2.CreateScale((float)(thumb.Width / VirtualWidth), (float)(thumb.Height / VirtualHeight))
            * System.Numerics.Matrix3x2.CreateTranslation((float)thumb.X, (float)thumb.Y) * previous;
        try
        {
            renderer.DrawPreview(
                drawing,
                look,
                effect,
                new Windows.Foundation.Rect(0, 0, VirtualWidth, VirtualHeight),
                beats,
                pulse,
                24301,
                spriteDevice,
                spritesUsable ? spriteCache : null,
                frame,
                allowBloom);
        }
        finally
        {
            drawing.Transform = previous;
        }
    }

    private void EnsureAtlas(CanvasDevice device, float dpi)
    {
        // The atlas is rebuilt only for a different device or a DPI change of at least 0.01.
        if (atlas != null && ReferenceEquals(atlasDevice, device) && Math.Abs(atlasDpi - dpi) < 0.01f)
            return;
        atlas?.Dispose();
        // Example: with 20 kinds, (20 + 7) / 8 = 3 atlas rows.
        var rows = (WorldEffectCatalog.Count + AtlasColumns - 1) / AtlasColumns;
        atlas = new CanvasRenderTarget(
            device,
            AtlasColumns * (ThumbWidth + AtlasPad * 2),
            rows * (ThumbHeight + AtlasPad * 2),
            dpi,
            Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
            Microsoft.Graphics.Canvas.CanvasAlphaMode.Premultiplied);
        atlasDevice = device;
        atlasDpi = dpi;
        // A new atlas starts blank, so every cell becomes pending again.
        Array.Clear(rendered);
        pending = rendered.Length;
        renderer.ResetForNewDevice();
    }

    private static Windows.Foundation.Rect AtlasThumb(int index)
        => new(
            index % AtlasColumns * (ThumbWidth + AtlasPad * 2) + AtlasPad,
            index / AtlasColumns * (ThumbHeight + AtlasPad * 2) + AtlasPad,
            ThumbWidth,
            ThumbHeight);

    private void Compose(CanvasDrawingSession target, CanvasDevice device, double width, long nowMs)
    {
        var palette = Palette;
        var format = labelFormats.Get(device, LabelFontSpec, LabelFontSize, Microsoft.UI.Text.FontWeights.Normal, Windows.UI.Text.FontStyle.Normal);
        format.HorizontalAlignment = Microsoft.Graphics.Canvas.Text.CanvasHorizontalAlignment.Left;
        format.VerticalAlignment = Microsoft.Graphics.Canvas.Text.CanvasVerticalAlignment.Center;
        format.WordWrapping = Microsoft.Graphics.Canvas.Text.CanvasWordWrapping.NoWrap;
        format.TrimmingGranularity = Microsoft.Graphics.Canvas.Text.CanvasTextTrimmingGranularity.Character;

        for (var index = 0; index < entries.Length; index++)
        {
            var effect = entries[index];
            var thumb = ThumbRect(index, width);

            // The hovered cell plays live, like hovering a video thumbnail, without bloom.
            if (index == hoverIndex)
                DrawThumb(target, effect, thumb, StillBeatsFor(effect) + (nowMs - hoverStartMs) / 500.0, 0f, allowBloom: false);
            else if (atlas != null && rendered[(int)effect])
                target.DrawImage(atlas, thumb, new Windows.Foundation.Rect(AtlasThumb((int)effect).X, AtlasThumb((int)effect).Y, ThumbWidth, ThumbHeight));
            else
                target.FillRectangle(thumb, palette.Stage);

            // Selection takes precedence over the hover outline.
            if (effect == Selected)
                target.DrawRectangle(Inflate(thumb, 1.5f), palette.Accent, 3f);
            else if (index == hoverIndex)
                target.DrawRectangle(Inflate(thumb, 0.5f), palette.Stroke, 1f);

            var label = new Windows.Foundation.Rect(thumb.X + 2, thumb.Bottom, thumb.Width - 4, LabelHeight);
            target.DrawText(WorldEffectCatalog.Info(effect).DisplayName, label, effect == Selected ? palette.Accent : palette.Label, format);
            DrawPin(target, device, index, width, effect);
        }
    }

    private static Windows.Foundation.Rect Inflate(Windows.Foundation.Rect rect, float amount)
        => new(rect.X - amount, rect.Y - amount, rect.Width + amount * 2, rect.Height + amount * 2);

    /// <summary>
    /// Completes a finished sprite load, recreates the cache when the device changes, and starts
    /// a new load when the sprite set has changed since the last one.
    /// </summary>
    private void EnsureSprites(CanvasDevice device)
    {
        var load = spriteLoad;
        if (load is { IsCompleted: true })
        {
            spritesUsable = true;
            // Any finished load, even failed or empty, makes the cache usable; only one that
            // loaded sprites forces a full re-render.
            if (spriteLoad!.Status == TaskStatus.RanToCompletion && spriteLoad.Result > 0)
            {
                // New sprites arrived, so every cell is rendered again with them.
                Array.Clear(rendered);
                pending = rendered.Length;
            }

            spriteLoad = null;
        }

        if (SpritePathOf == null)
            return;

        // A cache belongs to one device, so a device change drops it and starts a fresh load.
        if (spriteCache == null || !ReferenceEquals(spriteDevice, device))
        {
            ReleaseSprites();
            spriteCache = new WorldAssetCache();
            spriteCache.SetDevice(device);
            spriteDevice = device;
            renderer.Sprites.PathOf = SpritePathOf;
            // The request is recorded as served before the load starts, so a change during the
            // load triggers another one afterward.
            spriteRequestLoaded = spriteRequest;
            spriteLoad = LoadSpritesAsync(spriteCache, SpritePathOf, loadedSprites);
        }
        else if (spriteLoad == null && spriteRequestLoaded != spriteRequest)
        {
            spriteRequestLoaded = spriteRequest;
            renderer.Sprites.PathOf = SpritePathOf;
            spriteLoad = LoadSpritesAsync(spriteCache, SpritePathOf, loadedSprites);
        }
    }

    /// <summary>
    /// Loads every sprite in <see cref="WorldEffectSpriteIds.All"/> not loaded yet and returns how many
    /// loaded. An id that yields no bitmap is not remembered, so a later load tries it again.
    /// </summary>
    internal static async Task<int> LoadSpritesAsync(WorldAssetCache cache, Func<string, string> pathOf, HashSet<string> loadedIds)
    {
        var loaded = 0;
        foreach (var id in WorldEffectSpriteIds.All)
        {
            if (loadedIds.Contains(id))
                continue;
            var path = pathOf(id);
            // An id mapped to an empty path is skipped and retried by the next load.
            if (path.Length == 0)
                continue;
            try
            {
                if (await cache.LoadAsync(path, CancellationToken.None) == null)
                    continue;
                loadedIds.Add(id);
                loaded++;
            }
            catch (Exception ex)
            {
                AppLog.Warn("EffectThumbnails", "sprite " + id + " could not be loaded", ex);
            }
        }

        return loaded;
    }

    /// <summary>
    /// The sprite load in flight, or a completed task when there is none.
    /// </summary>
    internal Task WaitForSpritesAsync() => spriteLoad ?? Task.CompletedTask;

    private void ReleaseSprites()
    {
        spriteCache?.Dispose();
        spriteCache = null;
        spriteDevice = null;
        // An abandoned load is only forgotten, not awaited or cancelled.
        spriteLoad = null;
        spritesUsable = false;
        // Forgetting loaded ids makes the next cache load every sprite again.
        loadedSprites.Clear();
    }

    public void DeviceChanged()
    {
        atlas?.Dispose();
        // Clearing the atlas device forces EnsureAtlas to rebuild on the next draw.
        atlas = null;
        atlasDevice = null;
        labelFormats.Clear();
        ReleaseSprites();
    }

    public void Dispose()
    {
        atlas?.Dispose();
        atlas = null;
        ReleaseSprites();
        renderer.Dispose();
        labelFormats.Clear();
        // Formats retired by Clear above are disposed here, since no further pass will do it.
        foreach (var retired in retiredFormats)
            try
            {
                retired.Dispose();
            }
            catch
            {
                // Disposal is best-effort; the rest still dispose.
            }

        retiredFormats.Clear();
    }
}
