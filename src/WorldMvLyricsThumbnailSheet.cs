/*
 * Lays out a grid of fixed-size lyric preview cards and draws them with Win2D, each card a 256×64
 * thumbnail with a label row beneath it. Previews are baked into one shared render-target atlas,
 * at most MaxRendersPerFrame per Draw call. Parallel dirty and rendered flags, indexed by card
 * position, track which atlas cells need baking and which can be shown. Compose then copies each
 * cell from the atlas, but draws the hovered card live so its effect animates. Draw runs
 * BeginFrame, RenderPending and Compose in that order, and setters for text, look, entries or
 * device only mark cells dirty for a later Draw.
 */
using System.Net.Http.Json;
using System.Numerics;
using System.Text.Json.Nodes;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI.Text;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.UI;

namespace PribeZa;

/// <summary>
/// Owns the atlas, the preview renderer and every text format it obtains, so Dispose must be called
/// to release them.
/// </summary>
internal sealed class WorldMvLyricsThumbnailSheet : IDisposable
{
    /// <summary>フレームごとに描き直す最大数。</summary>
    public const int MaxRendersPerFrame = 6;

    /// <summary>なぞり歌詞見本の既定文字列。</summary>
    public const string DefaultSample = "きらめく声が空へ";

    /// <summary>選択チェックボックスを出すか。</summary>
    public bool ShowCheckBoxes { get; set; } = true;

    /// <summary>
    /// One renderer serves both atlas baking and live hover drawing, so its per-frame BeginFrame
    /// and ForgetPreviews calls affect both.
    /// </summary>
    private readonly WorldMvLyricsRenderer renderer = new();
    /// <summary>
    /// Formats this pool evicts are handed to retiredFormats instead of being disposed at once.
    /// </summary>
    private readonly Win2DTextFormatPool labelFormats;
    /// <summary>
    /// Evicted formats wait here until the next BeginFrame or Dispose, so a format fetched earlier
    /// in the current frame stays usable while it is still drawn with.
    /// </summary>
    private readonly List<CanvasTextFormat> retiredFormats = [];
    /// <summary>
    /// The card list and the flag arrays below are parallel: slot i of each describes entries[i],
    /// and SetEntries resizes them together.
    /// </summary>
    private WorldMvLyricsThumbnail[] entries = [];
    private bool[] checkedFlags = [];
    private bool[] selectedFlags = [];
    private bool[] dimmedFlags = [];
    private bool[] pinnedFlags = [];
    private bool[] trashEnabledFlags = [];
    /// <summary>
    /// dirty marks cells that need baking; rendered marks cells whose atlas image may be drawn. A
    /// cell can be both, showing its old image until it is rebaked.
    /// </summary>
    private bool[] dirty = [];
    private bool[] rendered = [];
    /// <summary>
    /// Copy of the caller's look with motion options switched off; passed to every preview draw.
    /// </summary>
    private WorldMvLyricsItemState look = new() { ItemId = "mv-thumbnail-look" };
    /// <summary>
    /// Key of the last applied look, used to skip SetLook calls that change nothing visible.
    /// </summary>
    private string lookKey = "";
    private string text = DefaultSample;
    /// <summary>
    /// -1 means no frame has run yet, so the first font generation seen is only recorded and does
    /// not rebake everything.
    /// </summary>
    private int fontGeneration = -1;
    private int hoverIndex = -1;
    /// <summary>
    /// Must equal the number of true values in dirty; Invalidate, MarkAllDirty, SetEntries and
    /// RenderPending keep it in step.
    /// </summary>
    private int dirtyCount;
    /// <summary>
    /// The atlas is tied to the device and DPI it was made with and holds atlasCapacity cells;
    /// EnsureAtlas rebuilds it when any of these no longer fit.
    /// </summary>
    private CanvasRenderTarget? atlas;
    private CanvasDevice? atlasDevice;
    private float atlasDpi;
    /// <summary>
    /// Only grows, so a shorter card list reuses the existing atlas instead of rebuilding it.
    /// </summary>
    private int atlasCapacity;
    /// <summary>
    /// Set by text or look changes; the renderer's cached previews are dropped at the start of the
    /// next frame, not immediately.
    /// </summary>
    private bool forgetPending;
    private WorldMvLyricsThumbnailPart hoverPart = WorldMvLyricsThumbnailPart.None;
    /// <summary>
    /// Time the current hover began; the live animation measures elapsed time from here.
    /// </summary>
    private long hoverStartMs;
    /// <summary>
    /// Shared by all sheets and resolved once, on first use.
    /// </summary>
    private static string? iconFontFamily;

    public WorldMvLyricsThumbnailSheet()
    {
        // Passing the list's Add as the eviction callback routes every evicted format into
        // deferred disposal.
        labelFormats = new Win2DTextFormatPool(retiredFormats.Add);
    }

    /// <summary>1マス分の固定寸。</summary>
    public const float ThumbWidth = 256f;
    public const float ThumbHeight = 64f;

    /// <summary>見本を描く仮想描画面の寸法。</summary>
    public const float VirtualWidth = 1280f;
    /// <summary>
    /// The virtual surface has the same 4:1 ratio as a thumbnail, so previews shrink uniformly by
    /// 256/1280 = 0.2 on both axes.
    /// </summary>
    public const float VirtualHeight = 320f;
    /// <summary>
    /// Transparent border around each atlas cell that keeps neighbouring cells apart when one cell
    /// is sampled.
    /// </summary>
    private const float AtlasPad = 2f;

    /// <summary>名前の行の高さ。</summary>
    public const float LabelHeight = 22f;
    /// <summary>
    /// Gaps between grid cells; one row step is ThumbHeight + LabelHeight + GapY = 94.
    /// </summary>
    public const float GapX = 10f;
    public const float GapY = 8f;
    private const int AtlasColumns = 8;
    /// <summary>
    /// The beat phase passed to the live preview cycles from 0 to 1 every half second.
    /// </summary>
    private const float HoverBeatSeconds = 0.5f;

    public void Dispose()
    {
        atlas?.Dispose();
        atlas = null;
        renderer.Dispose();
        labelFormats.Clear();
        // Exceptions during disposal are swallowed so one failing format does not stop the rest
        // from being released.
        foreach (var format in retiredFormats) try { format.Dispose(); } catch { }
        retiredFormats.Clear();
    }

    public int Count => entries.Length;

    public IReadOnlyList<WorldMvLyricsThumbnail> Entries => entries;

    public string LabelFontSpec { get; set; } = "Yu Gothic UI";

    public float LabelFontSize { get; set; } = 12;

    public WorldMvLyricsThumbnailPalette Palette { get; set; } = WorldMvLyricsThumbnailPalette.Default;

    public bool ShowPins { get; set; }

    public bool ShowTrash { get; set; }

    public WorldMvLyricsThumbnailPart HoverPart => hoverIndex < 0 ? WorldMvLyricsThumbnailPart.None : hoverPart;

    public string Text => text;

    public int PendingCount => dirtyCount;
    public int HoverIndex => hoverIndex;

    /// <summary>焼き直した回数の累計。</summary>
    public int RenderCount { get; private set; }

    /// <summary>アトラスを作り直した回数。</summary>
    public int AtlasCreateCount { get; private set; }

    public int TextBuildCount => renderer.PreviewBuildCount;
    /// <summary>
    /// True while bake work remains or while a drawable card is hovered, because the hovered card
    /// animates every frame.
    /// </summary>
    public bool NeedsAnotherFrame => dirtyCount > 0 || (hoverIndex >= 0 && hoverIndex < entries.Length && entries[hoverIndex].Drawable);

    public void SetEntries(IReadOnlyList<WorldMvLyricsThumbnail> list)
    {
        // Copies the list, so later changes to the caller's list do not alter the sheet.
        var next = new WorldMvLyricsThumbnail[list.Count];
        for (var i = 0; i < next.Length; i++) next[i] = list[i];
        var keep = new bool[next.Length];
        var kept = new bool[next.Length];
        var pending = 0;
        // Example: old [A, B] with B dirty and new [A, C, B]. Slot 0 keeps A's image and is not
        // dirty; slots 1 and 2 no longer match and are baked, so pending is 2.
        for (var i = 0; i < next.Length; i++)
        {
            // 同じ置き場に同じカードが残れば、焼いた図もそのまま持ち越す。
            var same = i < entries.Length && entries[i] == next[i];
            kept[i] = same && rendered[i];
            // 新しいカードと、焼き直し待ちだったカードは焼く。
            keep[i] = !same || dirty[i];
            if (keep[i]) pending++;
        }
        entries = next;
        dirty = keep;
        rendered = kept;
        dirtyCount = pending;
        // Array.Resize keeps flags by position, not by card, so after a reorder a flag stays with
        // its slot; new slots start false.
        Array.Resize(ref checkedFlags, next.Length);
        Array.Resize(ref selectedFlags, next.Length);
        Array.Resize(ref dimmedFlags, next.Length);
        Array.Resize(ref pinnedFlags, next.Length);
        Array.Resize(ref trashEnabledFlags, next.Length);
        if (hoverIndex >= next.Length) hoverIndex = -1;
    }

    /// <summary>表示する文。図ごとに文を持つカードはそちらが優先される。</summary>
    public void SetText(string value)
    {
        // Blank or whitespace input falls back to DefaultSample, and an unchanged value returns
        // early so nothing is rebaked. Cards with their own text are rebaked too, because
        // MarkAllDirty does not tell them apart.
        var next = string.IsNullOrWhiteSpace(value) ? DefaultSample : value;
        if (string.Equals(next, text, StringComparison.Ordinal)) return;
        text = next;
        forgetPending = true;
        MarkAllDirty();
    }

    /// <summary>図ごとの本文色。渡された WorldMvLyricsItemState のコピーを持つ。</summary>
    public void SetLook(WorldMvLyricsItemState item)
    {
        // LookKeyOf joins font family, weight, style, the four colours, outline flag and
        // thickness, and omission mode with "|". Thickness is formatted with the invariant
        // culture, so the key does not depend on the locale. Only a different key clones and
        // applies the new look.
        var next = LookKeyOf(item);
        if (string.Equals(next, lookKey, StringComparison.Ordinal)) return;
        lookKey = next;
        look = (WorldMvLyricsItemState)item.Clone();
        // 出方と送りは小さな図では読めないので、色とフォントだけを写す。
        look.Effect = WorldMvLyricsEffect.Random;
        look.DynamicInOut = false;
        look.BeatReact = false;
        look.ShowNextLyrics = false;
        forgetPending = true;
        MarkAllDirty();
    }

    /// <summary>見た目の差。色とフォントの並びを文字列にして見る。</summary>
    internal static string LookKeyOf(WorldMvLyricsItemState item) => string.Join("|",
        item.EffectiveFontFamily, (byte)item.FontWeight, (byte)item.FontStyle,
        WorldItemSerializer.ColorText(item.TextColor), WorldItemSerializer.ColorText(item.AccentColor),
        item.OutlineEnabled, item.OutlineThickness.ToString(System.Globalization.CultureInfo.InvariantCulture),
        WorldItemSerializer.ColorText(item.OutlineColor), WorldItemSerializer.ColorText(item.BackgroundColor), (byte)item.Omit);

    /// <summary>
    /// The flag getters treat any out-of-range index, negatives included via the uint cast, as
    /// false, and the setters ignore it.
    /// </summary>
    public bool IsChecked(int index) => (uint)index < checkedFlags.Length && checkedFlags[index];
    public void SetChecked(int index, bool value)
    {
        if ((uint)index < checkedFlags.Length) checkedFlags[index] = value;
    }

    public bool IsSelected(int index) => (uint)index < selectedFlags.Length && selectedFlags[index];
    public void SetSelected(int index, bool value)
    {
        if ((uint)index < selectedFlags.Length) selectedFlags[index] = value;
    }

    public bool IsDimmed(int index) => (uint)index < dimmedFlags.Length && dimmedFlags[index];
    public void SetDimmed(int index, bool value)
    {
        if ((uint)index < dimmedFlags.Length) dimmedFlags[index] = value;
    }

    public bool IsPinned(int index) => (uint)index < pinnedFlags.Length && pinnedFlags[index];
    public void SetPinned(int index, bool value)
    {
        if ((uint)index < pinnedFlags.Length) pinnedFlags[index] = value;
    }

    public bool IsTrashEnabled(int index) => (uint)index < trashEnabledFlags.Length && trashEnabledFlags[index];
    public void SetTrashEnabled(int index, bool value)
    {
        if ((uint)index < trashEnabledFlags.Length) trashEnabledFlags[index] = value;
    }

    /// <summary>
    /// Shorthand that reports the card body as the hovered part.
    /// </summary>
    public void SetHover(int index, long nowMs)
    {
        SetHover(index, WorldMvLyricsThumbnailPart.Thumb, nowMs);
    }

    /// <summary>マウスの乗ったカードと部分。カードが変わったときだけ再生の起点を取り直す。</summary>
    public void SetHover(int index, WorldMvLyricsThumbnailPart part, long nowMs)
    {
        // Indexes past the end count as no hover. The part is updated on every call but the start
        // time only when the card changes, so moving between icons on one card does not restart
        // its animation.
        if (index >= entries.Length) index = -1;
        hoverPart = index < 0 ? WorldMvLyricsThumbnailPart.None : part;
        if (index == hoverIndex) return;
        hoverIndex = index;
        hoverStartMs = nowMs;
    }

    /// <summary>見た目が変わった図を次のフレームで焼き直す。</summary>
    public void Invalidate(int index)
    {
        // An already-dirty cell returns early, so dirtyCount counts each cell once.
        if ((uint)index >= dirty.Length || dirty[index]) return;
        dirty[index] = true;
        dirtyCount++;
    }

    public void MarkAllDirty()
    {
        for (var i = 0; i < dirty.Length; i++) dirty[i] = true;
        dirtyCount = dirty.Length;
    }

    /// <summary>
    /// Fits as many cells as the width allows, with one gap fewer than cells. Width 800 gives
    /// (800+10)/266 = 3 columns, and any width below 256 still gives 1.
    /// </summary>
    public static int ColumnsFor(double width) =>
        Math.Max(1, (int)((Math.Max(0, width) + GapX) / (ThumbWidth + GapX)));

    public double HeightFor(double width)
    {
        if (entries.Length == 0) return 0;
        var columns = ColumnsFor(width);
        // Ceiling division: 7 cards in 3 columns make 3 rows and a height of 3×86 + 2×8 = 274,
        // with no gap after the last row.
        var rows = (entries.Length + columns - 1) / columns;
        return rows * (ThumbHeight + LabelHeight) + (rows - 1) * GapY;
    }

    /// <summary>左上から一行ずつ並ぶ。</summary>
    public static Rect ThumbRect(int index, double width)
    {
        // Returns only the thumbnail area, with the label row below it. Index 4 at 3 columns falls
        // in column 1, row 1, at (266, 94).
        var columns = ColumnsFor(width);
        var column = index % columns;
        var row = index / columns;
        return new Rect(column * (ThumbWidth + GapX), row * (ThumbHeight + LabelHeight + GapY), ThumbWidth, ThumbHeight);
    }

    /// <summary>
    /// Maps a point to the card whose thumbnail or label row contains it. Gaps, points beyond the
    /// column count and empty trailing slots give -1. At width 800, (300, 170) gives column 1 and
    /// row 1, with offsets 34 and 76 inside 256 and 86, hence index 4.
    /// </summary>
    public int HitTest(double width, Windows.Foundation.Point point)
    {
        // Negative coordinates must be rejected first, since the truncating casts would turn small
        // negatives into 0 and land them inside cell 0.
        if (point.X < 0 || point.Y < 0) return -1;
        var columns = ColumnsFor(width);
        var column = (int)(point.X / (ThumbWidth + GapX));
        var row = (int)(point.Y / (ThumbHeight + LabelHeight + GapY));
        if (column >= columns) return -1;
        if (point.X - column * (ThumbWidth + GapX) > ThumbWidth) return -1;
        if (point.Y - row * (ThumbHeight + LabelHeight + GapY) > ThumbHeight + LabelHeight) return -1;
        var index = row * columns + column;
        return index < entries.Length ? index : -1;
    }

    public const float IconBoxSize = 24f;
    private const float IconInset = 4f;
    private const float CheckSize = 14f;

    /// <summary>
    /// Both icons sit at the right edge, inset 4, with the pin at the top and trash at the bottom.
    /// For the card at x 0, each box starts at x 228, at y 4 for the pin and y 36 for trash.
    /// </summary>
    public static Rect IconRect(int index, double width, WorldMvLyricsThumbnailPart part)
    {
        var thumb = ThumbRect(index, width);
        var x = thumb.Right - IconInset - IconBoxSize;
        var y = part == WorldMvLyricsThumbnailPart.Trash
            ? thumb.Bottom - IconInset - IconBoxSize
            : thumb.Y + IconInset;
        return new Rect(x, y, IconBoxSize, IconBoxSize);
    }

    public (int Index, WorldMvLyricsThumbnailPart Part) HitTestPart(double width, Windows.Foundation.Point point)
    {
        // The pin is tested before trash, and icons count only when shown; anything else on the
        // card, its label row included, reports Thumb.
        var index = HitTest(width, point);
        if (index < 0) return (-1, WorldMvLyricsThumbnailPart.None);
        if (ShowPins && Inside(IconRect(index, width, WorldMvLyricsThumbnailPart.Pin), point))
            return (index, WorldMvLyricsThumbnailPart.Pin);
        if (ShowTrash && Inside(IconRect(index, width, WorldMvLyricsThumbnailPart.Trash), point))
            return (index, WorldMvLyricsThumbnailPart.Trash);
        return (index, WorldMvLyricsThumbnailPart.Thumb);
    }

    /// <summary>
    /// Half-open on the right and bottom edges.
    /// </summary>
    private static bool Inside(Rect rect, Windows.Foundation.Point point) =>
        point.X >= rect.X && point.X < rect.X + rect.Width && point.Y >= rect.Y && point.Y < rect.Y + rect.Height;

    private void DrawThumb(CanvasDrawingSession target, CanvasDevice device, in WorldMvLyricsThumbnail entry,
        Rect thumb, float elapsed, float beatPhase, long nowMs)
    {
        target.FillRectangle(thumb, Palette.Stage);
        if (!entry.Drawable)
        {
            // Non-drawable cards show their label centred and 15% larger than the label row, on
            // one line trimmed per character.
            var format = LabelFormat(device, LabelFontSize * 1.15f);
            format.HorizontalAlignment = CanvasHorizontalAlignment.Center;
            format.VerticalAlignment = CanvasVerticalAlignment.Center;
            format.WordWrapping = CanvasWordWrapping.NoWrap;
            format.TrimmingGranularity = CanvasTextTrimmingGranularity.Character;
            target.DrawText(entry.Label, thumb, Palette.Note, format);
            return;
        }
        // Keeps the caller's transform so the scaled one is composed on top of it and restored in
        // finally, even if the renderer throws.
        var transform = target.Transform;
        // 仮想描画面で描いたものを縮めて置く。
        target.Transform = Matrix3x2.CreateScale(ThumbWidth / VirtualWidth, ThumbHeight / VirtualHeight)
            * Matrix3x2.CreateTranslation((float)thumb.X, (float)thumb.Y) * transform;
        try
        {
            // The preview is drawn into the full 1280×320 virtual rectangle, and the transform
            // maps it onto the thumbnail.
            renderer.DrawPreview(target, device, look, entry.FontFamily, TextOf(in entry), entry.Effect,
                new Rect(0, 0, VirtualWidth, VirtualHeight), elapsed, 4, beatPhase, 0, nowMs);
        }
        finally
        {
            target.Transform = transform;
        }
    }

    /// <summary>カードが文を持たないときは共通の見本を出す。</summary>
    private string TextOf(in WorldMvLyricsThumbnail entry) =>
        string.IsNullOrWhiteSpace(entry.Text) ? text : entry.Text;

    public bool Draw(CanvasDrawingSession target, CanvasDevice device, float dpi, double width, long nowMs)
    {
        BeginFrame();
        RenderPending(device, dpi, nowMs);
        Compose(target, device, width, nowMs);
        // The result reflects the state after this frame's baking, so callers schedule another
        // frame only while it is true.
        return NeedsAnotherFrame;
    }

    private void BeginFrame()
    {
        renderer.BeginFrame();
        // Formats evicted during the previous frame are released here, once nothing from that
        // frame can still use them.
        foreach (var format in retiredFormats) try { format.Dispose(); } catch { }
        retiredFormats.Clear();
        var generation = AppFonts.Generation;
        if (fontGeneration != generation)
        {
            // After a font change every cell is rebaked and cached formats are dropped, since both
            // may depend on the installed fonts.
            if (fontGeneration != -1) MarkAllDirty();
            fontGeneration = generation;
            labelFormats.Clear();
        }
        if (forgetPending)
        {
            forgetPending = false;
            renderer.ForgetPreviews();
        }
    }

    internal void RenderPending(CanvasDevice device, float dpi, long nowMs)
    {
        // EnsureAtlas runs even with nothing dirty, so a device, DPI or size change is caught
        // before Compose reads the atlas; a rebuild marks every cell dirty.
        EnsureAtlas(device, dpi);
        if (dirtyCount == 0 || atlas == null) return;
        using var session = atlas.CreateDrawingSession();
        // Scans from the first card and bakes at most MaxRendersPerFrame dirty cells through one
        // drawing session, leaving the rest for later frames. Twenty new cards take four frames.
        for (int done = 0, i = 0; i < entries.Length && done < MaxRendersPerFrame; i++)
        {
            if (!dirty[i]) continue;
            dirty[i] = false;
            dirtyCount--;
            done++;
            RenderCell(session, device, i, nowMs);
            rendered[i] = true;
            RenderCount++;
        }
    }

    private void EnsureAtlas(CanvasDevice device, float dpi)
    {
        // Reuses the atlas while the device, the DPI (within 0.01) and the capacity all still fit.
        if (atlas != null && atlasDevice == device && Math.Abs(atlasDpi - dpi) < 0.01f && atlasCapacity >= entries.Length) return;
        atlas?.Dispose();
        atlas = null;
        // With no cards there is no atlas; RenderPending then returns early and Compose draws
        // nothing.
        if (entries.Length == 0) return;
        // Example: 20 cards give 8 columns and 3 rows of 260×68 slots, an atlas of 2080×204 DIPs,
        // while 5 cards give 5 columns in one row.
        atlasCapacity = Math.Max(entries.Length, atlasCapacity);
        var columns = Math.Min(AtlasColumns, atlasCapacity);
        var rows = (atlasCapacity + columns - 1) / columns;
        atlas = new CanvasRenderTarget(device, columns * (ThumbWidth + AtlasPad * 2), rows * (ThumbHeight + AtlasPad * 2), dpi,
            DirectXPixelFormat.B8G8R8A8UIntNormalized, CanvasAlphaMode.Premultiplied);
        atlasDevice = device;
        atlasDpi = dpi;
        AtlasCreateCount++;
        // Everything in the new atlas is blank, so no cell counts as rendered until it is baked
        // again.
        for (var i = 0; i < rendered.Length; i++) rendered[i] = false;
        MarkAllDirty();
    }

    private Rect AtlasThumb(int index)
    {
        // Uses the same column count as EnsureAtlas, so positions match the atlas layout. Index 9
        // with 8 columns lands in column 1, row 1, at (262, 70).
        var columns = Math.Min(AtlasColumns, Math.Max(1, atlasCapacity));
        var column = index % columns;
        var row = index / columns;
        return new Rect(column * (ThumbWidth + AtlasPad * 2) + AtlasPad, row * (ThumbHeight + AtlasPad * 2) + AtlasPad, ThumbWidth, ThumbHeight);
    }

    private void RenderCell(CanvasDrawingSession session, CanvasDevice device, int index, long nowMs)
    {
        var cell = AtlasThumb(index);
        var padded = new Rect(cell.X - AtlasPad, cell.Y - AtlasPad, cell.Width + AtlasPad * 2, cell.Height + AtlasPad * 2);
        // The Copy blend writes transparent pixels over the whole padded slot, erasing the
        // previous image instead of blending over it; SourceOver is restored before drawing.
        session.Blend = CanvasBlend.Copy;
        session.FillRectangle(padded, Color.FromArgb(0, 0, 0, 0));
        session.Blend = CanvasBlend.SourceOver;
        var entry = entries[index];
        // A baked cell shows a still taken at StillSeconds when the card sets one, and otherwise
        // at a catalog time based on the effect and the text's character count; its beat phase is
        // 0.
        var elapsed = entry.StillSeconds ?? WorldMvLyricsCatalog.PreviewSeconds(entry.Effect, WorldMvLyricsCatalog.CountCharacters(TextOf(in entry)));
        DrawThumb(session, device, in entry, cell, elapsed, 0f, nowMs);
    }

    private void Compose(CanvasDrawingSession target, CanvasDevice device, double width, long nowMs)
    {
        var palette = Palette;
        var format = LabelFormat(device, LabelFontSize);
        format.HorizontalAlignment = CanvasHorizontalAlignment.Left;
        format.VerticalAlignment = CanvasVerticalAlignment.Center;
        format.WordWrapping = CanvasWordWrapping.NoWrap;
        format.TrimmingGranularity = CanvasTextTrimmingGranularity.Character;
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            var thumb = ThumbRect(i, width);
            var opacity = dimmedFlags[i] ? 0.45f : 1f;
            // The hovered drawable card bypasses the atlas and draws live. Other cards use their
            // baked image, or a plain stage fill until baked.
            if (i == hoverIndex && entry.Drawable)
            {
                var loop = HoverLoopSeconds(in entry);
                // Elapsed time wraps at the loop length, and the beat phase wraps each
                // HoverBeatSeconds: at 1.3 s the phase is 2.6 % 1 = 0.6.
                var elapsed = (nowMs - hoverStartMs) / 1000f % loop;
                var beat = elapsed / HoverBeatSeconds % 1f;
                DrawThumb(target, device, in entry, thumb, elapsed, beat, nowMs);
            }
            else if (atlas != null && rendered[i])
            {
                target.DrawImage(atlas, thumb, AtlasThumb(i), opacity);
            }
            else
            {
                target.FillRectangle(thumb, palette.Stage);
            }
            // Selection draws a 3-pixel accent ring outside the thumbnail and takes precedence
            // over the 1-pixel hover outline.
            if (selectedFlags[i])
            {
                target.DrawRectangle(Inflate(thumb, 1.5f), palette.Accent, 3f);
            }
            else if (i == hoverIndex)
            {
                target.DrawRectangle(Inflate(thumb, 0.5f), palette.Stroke, 1f);
            }
            var labelInset = 2f;
            // The check box sits in the label row, 4 below the thumbnail, and pushes the label 20
            // right to clear its width of 14.
            if (ShowCheckBoxes)
            {
                DrawCheckBox(target, new Rect(thumb.X + 1, thumb.Bottom + 4, CheckSize, CheckSize), checkedFlags[i], in palette);
                labelInset = 20f;
            }
            // The note follows two spaces; dimmed and non-drawable cards use the note colour for
            // the whole label.
            var label = entry.Note == null ? entry.Label : entry.Label + "  " + entry.Note;
            var labelRect = new Rect(thumb.X + labelInset, thumb.Bottom, thumb.Width - labelInset - 2, LabelHeight);
            target.DrawText(label, labelRect, dimmedFlags[i] || !entry.Drawable ? palette.Note : palette.Label, format);
            if (ShowPins || ShowTrash) DrawIcons(target, device, i, width, in palette);
        }
    }

    /// <summary>
    /// Picks one of two icon font families by whether the named font file exists in the system
    /// Fonts folder, caching the answer for the process.
    /// </summary>
    private static string IconFontFamily => iconFontFamily ??=
        File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "SegoeIcons.ttf"))
            ? "Segoe Fluent Icons"
            : "Segoe MDL2 Assets";

    private void DrawIcons(CanvasDrawingSession target, CanvasDevice device, int index, double width, in WorldMvLyricsThumbnailPalette palette)
    {
        var hovered = index == hoverIndex;
        var pinned = pinnedFlags[index];
        // The pin shows on hover or while pinned. A pinned pin uses accent colours; otherwise its
        // plate brightens when the pointer is on the pin.
        if (ShowPins && (pinned || hovered))
        {
            var hot = hovered && hoverPart == WorldMvLyricsThumbnailPart.Pin;
            DrawIcon(target, device, IconRect(index, width, WorldMvLyricsThumbnailPart.Pin),
                pinned ? PinnedGlyph : PinGlyph,
                pinned ? palette.Accent : hot ? IconPlateHot : IconPlate,
                pinned ? palette.OnAccent : IconInk, hot);
        }
        // Trash shows only on hover and highlights only when enabled; disabled trash uses the
        // faded ink.
        if (ShowTrash && hovered)
        {
            var enabled = trashEnabledFlags[index];
            var hot = hoverPart == WorldMvLyricsThumbnailPart.Trash && enabled;
            DrawIcon(target, device, IconRect(index, width, WorldMvLyricsThumbnailPart.Trash), TrashGlyph,
                hot ? IconPlateHot : IconPlate, enabled ? IconInk : IconInkDisabled, hot);
        }
    }

    private void DrawIcon(CanvasDrawingSession target, CanvasDevice device, Rect box, string glyph, Color plate, Color ink, bool ring)
    {
        // The circle fills the box, so a 24 box gives radius 12; the ring is inset half a pixel so
        // its 1-pixel stroke stays inside.
        var radius = (float)box.Width / 2f;
        var cx = (float)box.X + radius;
        var cy = (float)box.Y + radius;
        target.FillCircle(cx, cy, radius, plate);
        if (ring) target.DrawCircle(cx, cy, radius - 0.5f, IconInk, 1f);
        // Icon formats come from the same pool as labels, so they follow the same deferred
        // disposal.
        var format = labelFormats.Get(device, IconFontFamily, 13f, FontWeights.Normal, Windows.UI.Text.FontStyle.Normal);
        format.HorizontalAlignment = CanvasHorizontalAlignment.Center;
        format.VerticalAlignment = CanvasVerticalAlignment.Center;
        format.WordWrapping = CanvasWordWrapping.NoWrap;
        target.DrawText(glyph, box, ink, format);
    }

    /// <summary>
    /// The hover loop is the effect's required time for the text plus 1.2 s, clamped to 1.8–4 s: a
    /// required 0.3 s gives 1.8, and 3.5 s gives 4.
    /// </summary>
    private float HoverLoopSeconds(in WorldMvLyricsThumbnail entry) =>
        Math.Clamp(WorldMvLyricsCatalog.RequiredSeconds(entry.Effect, WorldMvLyricsCatalog.CountCharacters(TextOf(in entry))) + 1.2f, 1.8f, 4f);

    private static void DrawCheckBox(CanvasDrawingSession target, Rect box, bool on, in WorldMvLyricsThumbnailPalette palette)
    {
        var x = (float)box.X;
        var y = (float)box.Y;
        // Check-mark points lie on a 16-unit grid scaled to the box; a box of 14 gives a unit of
        // 0.875.
        var unit = (float)box.Width / 16f;
        if (on)
        {
            target.FillRoundedRectangle(box, 3f, 3f, palette.Accent);
            target.DrawLine(x + 3.5f * unit, y + 8.5f * unit, x + 6.5f * unit, y + 11.5f * unit, palette.OnAccent, 2f);
            target.DrawLine(x + 6.5f * unit, y + 11.5f * unit, x + 12.5f * unit, y + 4.5f * unit, palette.OnAccent, 2f);
            return;
        }
        target.DrawRoundedRectangle(box, 3f, 3f, palette.Stroke, 1.2f);
    }

    /// <summary>
    /// Grows the rectangle by amount on every side.
    /// </summary>
    private static Rect Inflate(Rect rect, float amount) =>
        new(rect.X - amount, rect.Y - amount, rect.Width + amount * 2f, rect.Height + amount * 2f);

    private CanvasTextFormat LabelFormat(CanvasDevice device, float size) =>
        labelFormats.Get(device, LabelFontSpec, size, FontWeights.Normal, Windows.UI.Text.FontStyle.Normal);

    /// <summary>
    /// Drops everything tied to the old device; a null atlasDevice makes EnsureAtlas rebuild on the
    /// next Draw, while atlasCapacity is kept.
    /// </summary>
    public void DeviceChanged()
    {
        atlas?.Dispose();
        atlas = null;
        atlasDevice = null;
        for (var i = 0; i < rendered.Length; i++) rendered[i] = false;
        labelFormats.Clear();
        MarkAllDirty();
    }

    internal (byte[] Pixels, int Width, int Height)? ReadThumbPixels(int index, bool withPad = false)
    {
        // Returns null until the cell has been baked into the current atlas.
        if (atlas == null || (uint)index >= rendered.Length || !rendered[index]) return null;
        var cell = AtlasThumb(index);
        if (withPad)
        {
            cell = new Rect(cell.X - AtlasPad, cell.Y - AtlasPad, cell.Width + AtlasPad * 2, cell.Height + AtlasPad * 2);
        }
        // Converts the cell from DIPs to atlas pixels. At 144 DPI (scale 1.5), cell 0 starts at
        // pixel (3, 3) and is 384×96; withPad adds the 2-DIP border.
        var scale = atlasDpi / 96f;
        var left = (int)Math.Round(cell.X * scale);
        var top = (int)Math.Round(cell.Y * scale);
        var pixelWidth = (int)Math.Round(cell.Width * scale);
        var pixelHeight = (int)Math.Round(cell.Height * scale);
        return (atlas.GetPixelBytes(left, top, pixelWidth, pixelHeight), pixelWidth, pixelHeight);
    }

    private static readonly string PinGlyph = '\uE718'.ToString();
    private static readonly string PinnedGlyph = '\uE841'.ToString();
    private static readonly string TrashGlyph = '\uE74D'.ToString();
    /// <summary>
    /// Colours are ARGB; the disabled ink is the normal ink at a lower alpha.
    /// </summary>
    private static readonly Color IconPlate = Color.FromArgb(184, 14, 16, 22);
    private static readonly Color IconPlateHot = Color.FromArgb(240, 52, 58, 76);
    private static readonly Color IconInk = Color.FromArgb(255, 242, 244, 248);
    private static readonly Color IconInkDisabled = Color.FromArgb(102, 242, 244, 248);
}
