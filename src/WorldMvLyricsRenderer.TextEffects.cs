/*
 * Draws one lyric line as a preview and sends every effect to its drawing routine. DrawPreview
 * clears device-bound state when the canvas device changes, fills an optional rounded background,
 * and takes prepared text from a size-limited cache in ResolvePreview. It then turns elapsed time
 * into an MvScene through SceneFor and draws inside a clip through DrawEffect. Each effect reads
 * the same scene fields: Enter for entry progress from 0 to 1, Fade for exit opacity, Elapsed for
 * looping motion, and OriginX/OriginY as the block's top-left corner, to which each glyph's offset
 * is added. The vertical column layout is computed once and stored back on the MvText.
 */
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

/// <summary>Built-in MV lyric effects.</summary>
internal sealed partial class WorldMvLyricsRenderer : IDisposable
{
    internal void DrawPreview(
        CanvasDrawingSession drawing,
        CanvasDevice device,
        WorldMvLyricsItemState look,
        string? fontFamily,
        string line,
        WorldMvLyricsEffect effect,
        Rect rect,
        float elapsed,
        double lineSeconds,
        float beatPhase,
        float beatSeconds,
        long unixNowMs)
    {
        // Win2D resources belong to the device that created them, so when a different device
        // arrives, cached text, stock shapes and clipper state are all dropped before anything new
        // is built.
        if (!ReferenceEquals(cacheDevice, device))
        {
            DropCache();
            RetireStockShapes();
            cacheDevice = device;
            clipper.ResetForNewDevice();
        }
        // A preview cannot show a random pick, so Random is drawn as Fade.
        if (effect == WorldMvLyricsEffect.Random)
        {
            effect = WorldMvLyricsEffect.Fade;
        }

        if (look.BackgroundColor.A > 0)
        {
            // The corner radius is 6% of the shorter side, clamped to 4..24. A 200x100 rect gives
            // 6, and a 1000x600 rect gives 36, which is clamped to 24.
            float radius = (float)Math.Clamp(Math.Min(rect.Width, rect.Height) * 0.06, 4, 24);
            drawing.FillRoundedRectangle(rect, radius, radius, ToColor(look.BackgroundColor));
        }
        // A blank or whitespace line still leaves the background drawn above.
        string text = Shorten(look.DisplayLine(line));
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        Rect area = EffectArea(rect, 0, effect);
        MvText prepared = ResolvePreview(drawing, look, fontFamily, text, area, unixNowMs);
        // The layout rect keeps the area's origin but uses the prepared text's own area size,
        // which can differ from area.
        Rect layoutArea = new(area.X, area.Y, prepared.AreaWidth, prepared.AreaHeight);
        // The preview uses layout scale 1 and no next-line strip. Negative elapsed time becomes 0,
        // and the line length is clamped to 0.6..10 seconds, so SceneFor never divides by zero.
        var scene = SceneFor(look, prepared, rect, area, layoutArea, 1, 0,
            Math.Max(0, elapsed), Math.Clamp(lineSeconds, 0.6, 10), ToColor(look.OutlineColor),
            PreviewSeed, beatPhase, beatSeconds);
        // Fade reaches 0 from 0.6 s after the hold ends, so a finished line draws nothing.
        if (scene.Fade <= 0)
        {
            return;
        }
        // If drawing throws, every cached preview text is retired before the exception is
        // rethrown, so the next call rebuilds from scratch.
        try
        {
            using var preview = clipper.Begin(drawing, rect);
            DrawEffect(drawing, effect, prepared, scene, null, default);
        }
        catch
        {
            ForgetPreviews();
            throw;
        }
    }

    /// <summary>
    /// Retires each cached preview text before clearing the map, so nothing stays referenced after
    /// removal.
    /// </summary>
    internal void ForgetPreviews()
    {
        foreach (MvText text in previewCache.Values)
        {
            Retire(text);
        }
        previewCache.Clear();
    }

    private MvText ResolvePreview(CanvasDrawingSession drawing, WorldMvLyricsItemState look, string? fontFamily, string text, Rect area, long unixNowMs)
    {
        // A passed family name is mapped through AppFonts with the numeric weight. When it is
        // null, the family comes from the item's own font settings.
        string resolvedFamily = fontFamily is null ? ResolveFontSpec(look) : AppFonts.Win2DFamilyOf(fontFamily, FontWeightValue(look));
        string direction = $"{resolvedFamily}|{(int)look.FontWeight}|{(int)look.FontStyle}";
        // The key is built with the invariant culture so the decimal separator never varies. It
        // rounds the area to two decimals, so a 320.456 wide area and a 320.4561 wide one share
        // the entry "320.46".
        string key = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{direction}|{area.Width:0.##}x{area.Height:0.##}|{text}");
        if (previewCache.TryGetValue(key, out MvText? cached))
        {
            // A hit refreshes TouchedMs, which is what eviction below ranks by.
            cached.TouchedMs = unixNowMs;
            return cached;
        }
        // At capacity, one linear scan finds the entry with the smallest TouchedMs and evicts it.
        // On a tie, the first one met is kept as the candidate.
        if (previewCache.Count >= MaxPreviewTexts)
        {
            string? oldest = null;
            long oldestMs = long.MaxValue;
            foreach (var entry in previewCache)
            {
                if (entry.Value.TouchedMs < oldestMs)
                {
                    oldestMs = entry.Value.TouchedMs;
                    oldest = entry.Key;
                }
            }
            if (oldest != null && previewCache.Remove(oldest, out MvText? retired))
            {
                Retire(retired);
            }
        }
        // Only misses reach Build, so PreviewBuildCount counts cache misses.
        MvText built = Build(drawing, look, text, area, resolvedFamily, direction, 0, unixNowMs);
        PreviewBuildCount++;
        previewCache[key] = built;
        return built;
    }

    /// <summary>
    /// Maps the weight enum to numeric font weights. Any value other than SemiBold or Bold,
    /// including unknown ones, becomes 400.
    /// </summary>
    private static int FontWeightValue(WorldMvLyricsItemState item) => item.FontWeight switch
    {
        WorldItemFontWeight.SemiBold => 600,
        WorldItemFontWeight.Bold => 700,
        _ => 400,
    };

    private void DrawNextLine(
        CanvasDrawingSession drawing,
        WorldMvLyricsItemState item,
        in WorldDynamicItemContext context,
        Rect rect,
        double nextHeight,
        bool local)
    {
        // The local source reads the context's next lyrics and may prefix a countdown. Otherwise
        // the item's synced next line is used.
        string raw = local ? context.NextLyrics : item.SyncedNextLine;
        string line = item.DisplayNextLine(raw);
        if (local && !string.IsNullOrWhiteSpace(context.NextCountdown))
        {
            // Trim removes the two-space gap when the line itself is empty, so a countdown alone
            // still draws.
            line = (context.NextCountdown + "  " + line).Trim();
        }
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        // The next line is flattened to a single row because it sits in a fixed-height strip.
        line = Shorten(line).Replace('\n', ' ');
        string family = NextLineFamily(item, in context, raw, local);
        // The font size is 42% of the strip height, clamped to 12..40. A 60 px strip gives 25.2.
        CanvasTextFormat format = NextLineFormat(drawing, item, (float)Math.Clamp(nextHeight * 0.42, 12, 40), family);
        // The next line is dimmed: text alpha is scaled by 0.62 and outline alpha by 0.7. At alpha
        // 255 this gives 158 and 178, because the byte cast truncates.
        Color textColor = Color.FromArgb((byte)(item.TextColor.A * 0.62), item.TextColor.R, item.TextColor.G, item.TextColor.B);
        Color outline = Color.FromArgb((byte)(item.OutlineColor.A * 0.7), item.OutlineColor.R, item.OutlineColor.G, item.OutlineColor.B);
        // The strip sits on the rect's bottom edge, inset 20 px on each side, and never narrower
        // than 8.
        Rect area = new(rect.X + 20, rect.Y + rect.Height - nextHeight, Math.Max(8, rect.Width - 40), nextHeight);
        // The outline is drawn as a copy shifted 2 px down and right, painted first so the text
        // covers it.
        if (item.OutlineEnabled && item.OutlineThickness > 0)
        {
            Rect shadow = new(area.X + 2, area.Y + 2, area.Width, area.Height);
            drawing.DrawText(line, shadow, outline, format);
        }
        drawing.DrawText(line, area, textColor, format);
    }

    /// <summary>
    /// The three effect groups are tried in order, and the first that returns true has drawn the
    /// line. The switch runs only for effects none of them handled, and any value it does not list
    /// falls to Fade.
    /// </summary>
    private void DrawEffect(CanvasDrawingSession d, WorldMvLyricsEffect effect, MvText t, in MvScene s,
        MvText? previous, in MvScene previousScene)
    {
        if (DrawMotionEffect(d, effect, t, s, previous, previousScene))
        {
            return;
        }
        if (DrawRevampEffect(d, effect, t, in s))
        {
            return;
        }
        if (DrawAddedEffect(d, effect, t, in s, previous, in previousScene))
        {
            return;
        }
        switch (effect)
        {
            case WorldMvLyricsEffect.KaraokeWipe: KaraokeWipe(d, t, s); break;
            case WorldMvLyricsEffect.CharPop: CharPop(d, t, s); break;
            case WorldMvLyricsEffect.Typewriter: Typewriter(d, t, s); break;
            case WorldMvLyricsEffect.SlideUp: SlideUp(d, t, s); break;
            case WorldMvLyricsEffect.SlideSide: SlideSide(d, t, s); break;
            case WorldMvLyricsEffect.ZoomIn: Zoom(d, t, s, 0.28f); break;
            case WorldMvLyricsEffect.ZoomOut: Zoom(d, t, s, 2.3f); break;
            case WorldMvLyricsEffect.SpinIn: SpinIn(d, t, s); break;
            case WorldMvLyricsEffect.Wave: Wave(d, t, s); break;
            case WorldMvLyricsEffect.Bounce: Bounce(d, t, s); break;
            case WorldMvLyricsEffect.Glitch: Glitch(d, t, s); break;
            case WorldMvLyricsEffect.Neon: Neon(d, t, s); break;
            case WorldMvLyricsEffect.OutlineDraw: OutlineDraw(d, t, s); break;
            case WorldMvLyricsEffect.BlurIn: BlurIn(d, t, s); break;
            case WorldMvLyricsEffect.LongShadow: LongShadow(d, t, s); break;
            case WorldMvLyricsEffect.Vertical: VerticalWriting(d, t, s); break;
            case WorldMvLyricsEffect.Mirror: Mirror(d, t, s); break;
            case WorldMvLyricsEffect.BandCut: BandCut(d, t, s); break;
            case WorldMvLyricsEffect.Spotlight: Spotlight(d, t, s); break;
            case WorldMvLyricsEffect.Underline: Underline(d, t, s); break;
            case WorldMvLyricsEffect.DropIn: DropIn(d, t, s); break;
            case WorldMvLyricsEffect.BeatPulse: BeatPulse(d, t, s); break;
            case WorldMvLyricsEffect.TrackingIn: TrackingIn(d, t, s); break;
            case WorldMvLyricsEffect.GradientSweep: GradientSweep(d, t, s); break;
            case WorldMvLyricsEffect.EchoTrail: EchoTrail(d, t, s); break;
            case WorldMvLyricsEffect.Shutter: Shutter(d, t, s); break;
            case WorldMvLyricsEffect.Scatter: Scatter(d, t, s); break;
            case WorldMvLyricsEffect.Flash: Flash(d, t, s); break;
            case WorldMvLyricsEffect.Marquee: Marquee(d, t, s); break;
            case WorldMvLyricsEffect.Invert: Invert(d, t, s); break;
            case WorldMvLyricsEffect.Extrude: Extrude(d, t, s); break;
            default: Fade(d, t, s); break;
        }
    }
    /// <summary>
    /// Entry takes 45% of the line, clamped to 0.25..0.75 s, and the hold lasts min(duration, 8).
    /// For duration 2: enter is 0.75 and hold is 2. At elapsed 0.3, Enter is 0.4 and progress is
    /// 0.15. At 2.3, Fade is 1 - 0.3/0.6 = 0.5. The second value is the room under the area above
    /// the next-line strip and a 20 px margin, divided by layoutScale, which is floored at 0.01.
    /// The origin centres the text block inside layoutArea.
    /// </summary>
    private static MvScene SceneFor(
        WorldMvLyricsItemState item,
        MvText t,
        Rect rect,
        Rect area,
        Rect layoutArea,
        double layoutScale,
        double nextHeight,
        float elapsed,
        double duration,
        Color outline,
        int seed,
        float beatPhase,
        float beatSeconds)
    {
        float enter = (float)Math.Clamp(duration * 0.45, 0.25, 0.75);
        float hold = (float)Math.Min(duration, 8);
        return new(layoutArea, (float)((rect.Height - nextHeight - 20 - area.Height) / Math.Max(0.01, layoutScale)),
            (float)(layoutArea.X + (layoutArea.Width - t.BlockWidth) / 2),
            (float)(layoutArea.Y + (layoutArea.Height - t.BlockHeight) / 2), t.BlockWidth, t.BlockHeight, t.FontSize,
            Math.Clamp(elapsed / enter, 0, 1),
            (float)Math.Clamp(elapsed / duration, 0, 1),
            elapsed <= hold ? 1 : Math.Clamp(1 - (elapsed - hold) / 0.6f, 0, 1), elapsed,
            ToColor(item.TextColor), ToColor(item.AccentColor), outline,
            item.OutlineEnabled ? item.OutlineThickness : 0, seed, beatPhase, beatSeconds) { Hold = hold };
    }

    public int PreviewBuildCount { get; private set; }

    /// <summary>
    /// The whole block eases from scale 1.05 down to 1 around its pivot while opacity follows the
    /// same eased Enter.
    /// </summary>
    private static void Fade(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float k = EaseOut(s.Enter);
        float scale = 1.05f - 0.05f * k;
        Vector2 pivot = BlockPivot(s);
        foreach (MvGlyph g in t.Glyphs)
        {
            DrawGlyph(d, g, s, pivot, 0, 0, scale, 0, s.Fade * k, s.Text);
        }
    }

    /// <summary>
    /// Uses two passes. First the whole line is drawn in a color 45% of the way toward the outline.
    /// Then each row is redrawn in the accent color, clipped to the band width KaraokeBandWidth
    /// gives. Reveal reaches 1 once Enter passes 1/2.4, about 0.42.
    /// </summary>
    private void KaraokeWipe(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float reveal = EaseOut(Math.Min(1, s.Enter * 2.4f));
        Color base2 = Blend(s.Text, s.Outline, 0.45f);
        foreach (MvGlyph g in t.Glyphs)       // full text in the dim color
        {
            DrawGlyph(d, g, s, BlockPivot(s), 0, 0, 1, 0, s.Fade * reveal, base2);
        }
        for (int row = 0; row < t.RowCount; row++)    // accent overlay clipped to progress
        {
            float w = KaraokeBandWidth(t, s, row);
            // A row whose band has no width yet gets no accent clip.
            if (w <= 0)
            {
                continue;
            }
            using var clip = clipper.Begin(d, new Rect(s.OriginX, s.OriginY + row * t.RowHeight, w, t.RowHeight));
            foreach (MvGlyph g in t.Glyphs)
            {
                if (g.Row == row)
                {
                    DrawGlyph(d, g, s, BlockPivot(s), 0, 0, 1, 0, s.Fade * reveal, s.Accent);
                }
            }
        }
    }

    /// <summary>
    /// Each glyph starts at its own staggered time and shrinks from 1.55x to 1x around its own
    /// pivot, following EaseOutBack.
    /// </summary>
    private static void CharPop(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        for (int i = 0; i < t.Glyphs.Length; i++)
        {
            float k = Stagger(s, i, WorldMvLyricsEffect.CharPop);
            if (k <= 0)
            {
                continue;
            }
            float scale = 1 + 0.55f * (1 - EaseOutBack(k));
            DrawGlyph(d, t.Glyphs[i], s, GlyphPivot(s, t.Glyphs[i]), 0, 0, scale, 0, s.Fade * k, s.Text);
        }
    }

    /// <summary>
    /// Draws glyphs 0 through TypewriterShown, then a caret after the last one drawn. If shown is
    /// negative, last stays -1 and no caret appears.
    /// </summary>
    private static void Typewriter(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        int shown = TypewriterShown(s);
        int last = -1;
        for (int i = 0; i < t.Glyphs.Length && i <= shown; i++)
        {
            last = i;
            DrawGlyph(d, t.Glyphs[i], s, GlyphPivot(s, t.Glyphs[i]), 0, 0, 1, 0, s.Fade, s.Text);
        }
        // While typing, the caret is always present. Once the last glyph is out, it is hidden
        // whenever floor(Elapsed*2) is odd, so it blinks every half second.
        if (last >= 0 && (last < t.Glyphs.Length - 1 || (int)(s.Elapsed * 2) % 2 != 1))
        {
            MvGlyph g = t.Glyphs[Math.Clamp(last, 0, t.Glyphs.Length - 1)];
            var caret = new Rect(s.OriginX + g.X + g.Width + 2, s.OriginY + g.Y + g.Height * 0.18,
                Math.Max(3, s.FontSize * 0.07), g.Height * 0.66);
            // The caret's alpha also switches between full and a quarter every third of a second.
            d.FillRectangle(caret, Alpha(s.Accent, s.Fade * ((int)(s.Elapsed * 3) % 2 == 0 ? 1f : 0.25f)));
        }
    }

    private static void SlideUp(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        for (int i = 0; i < t.Glyphs.Length; i++)
        {
            float k = EaseOut(Stagger(s, i, WorldMvLyricsEffect.SlideUp));
            if (k <= 0)
            {
                continue;
            }
            // Each glyph starts 0.85 font sizes below its place and rises as its eased stagger
            // goes from 0 to 1.
            DrawGlyph(d, t.Glyphs[i], s, GlyphPivot(s, t.Glyphs[i]), 0, (1 - k) * s.FontSize * 0.85f, 1, 0, s.Fade * k, s.Text);
        }
    }

    private static void SlideSide(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float k = EaseOut(s.Enter);
        foreach (MvGlyph g in t.Glyphs)
        {
            // The low bit of a seeded hash of the row picks the side, so each row keeps one
            // direction across frames while rows can differ. Its offset starts at 55% of the area
            // width.
            float dir = (WorldMvLyricsCatalog.Hash(s.Seed, g.Row) & 1) == 0 ? -1 : 1;
            DrawGlyph(d, g, s, BlockPivot(s), dir * (1 - k) * (float)s.Area.Width * 0.55f, 0, 1, 0, s.Fade * k, s.Text);
        }
    }

    private static void Zoom(CanvasDrawingSession d, MvText t, in MvScene s, float from)
    {
        // Growing from 0.28 uses EaseOutBack and shrinking from 2.3 uses EaseOut. For ZoomOut at k
        // = 0.5, scale is 2.3 - 1.3 * 0.5 = 1.65. Opacity is full by Enter 0.5.
        float k = from < 1 ? EaseOutBack(s.Enter) : EaseOut(s.Enter);
        float scale = from + (1 - from) * k;
        Vector2 pivot = BlockPivot(s);
        foreach (MvGlyph g in t.Glyphs)
        {
            DrawGlyph(d, g, s, pivot, 0, 0, scale, 0, s.Fade * Math.Min(1, s.Enter * 2), s.Text);
        }
    }

    private static void SpinIn(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        for (int i = 0; i < t.Glyphs.Length; i++)
        {
            float k = EaseOut(Stagger(s, i, WorldMvLyricsEffect.SpinIn));
            if (k <= 0)
            {
                continue;
            }
            // Neighbouring glyphs turn in opposite directions, each starting half a turn away and
            // at 0.35 scale.
            float dir = (i & 1) == 0 ? 1f : -1f;
            DrawGlyph(d, t.Glyphs[i], s, GlyphPivot(s, t.Glyphs[i]), 0, 0, 0.35f + 0.65f * k, dir * (1 - k) * MathF.PI, s.Fade * k, s.Text);
        }
    }

    private static void Wave(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float k = Math.Min(1, s.Enter * 2.2f);
        for (int i = 0; i < t.Glyphs.Length; i++)
        {
            // Each glyph's sine phase lags its neighbour by 0.55 rad, giving a travelling wave of
            // 11% of the font size that keeps looping after entry.
            float local = s.Elapsed * 3.4f - i * 0.55f;
            DrawGlyph(d, t.Glyphs[i], s, GlyphPivot(s, t.Glyphs[i]), 0, MathF.Sin(local) * s.FontSize * 0.11f, 1, 0, s.Fade * k, s.Text);
        }
    }

    private static void Bounce(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        for (int i = 0; i < t.Glyphs.Length; i++)
        {
            float k = Stagger(s, i, WorldMvLyricsEffect.Bounce);
            if (k <= 0)
            {
                continue;
            }
            // The bounce is |cos(2.4πk)| damped by (1 - k). At k = 0 the glyph is lifted 0.75 font
            // sizes and scaled 1.12, and both reach 0 at k = 1. Opacity is full at k = 0.25.
            float bounce = MathF.Abs(MathF.Cos(k * MathF.PI * 2.4f)) * (1 - k);
            DrawGlyph(d, t.Glyphs[i], s, GlyphPivot(s, t.Glyphs[i]), 0, -bounce * s.FontSize * 0.75f,
                1 + bounce * 0.12f, 0, s.Fade * Math.Min(1, k * 4), s.Text);
        }
    }

    private void Glitch(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        // The random offsets change 14 times a second. Strength falls from 1 as Enter grows but
        // never goes below 0.18, so some jitter stays.
        int tick = (int)(s.Elapsed * 14);
        float strength = Math.Max(0.18f, 1 - s.Enter);
        var red = Color.FromArgb((byte)(s.Text.A * 0.55f), 255, 46, 85);
        var cyan = Color.FromArgb((byte)(s.Text.A * 0.55f), 53, 232, 255);
        for (int band = 0; band < 4; band++)
        {
            float shift = (Rand(s.Seed, tick * 31 + band) - 0.5f) * s.FontSize * 0.55f * strength;
            // Four horizontal slices each take their own random shift. Each slice is one pixel
            // taller than a quarter of the block, so neighbours overlap.
            var rect = new Rect(s.Area.X, s.OriginY + s.BlockHeight * band / 4, s.Area.Width, s.BlockHeight / 4f + 1);
            using var clip = clipper.Begin(d, rect);
            foreach (MvGlyph g in t.Glyphs)
            {
                float x = s.OriginX + g.X + shift, y = s.OriginY + g.Y;
                // Red and cyan copies are offset by 5*strength to either side before the main
                // glyph is drawn on top.
                d.FillGeometry(g.Geometry, x - 5 * strength, y, Alpha(red, s.Fade));
                d.FillGeometry(g.Geometry, x + 5 * strength, y, Alpha(cyan, s.Fade));
                DrawGlyphAbsolute(d, g, s, x, y, s.Fade, s.Text);
            }
        }
    }

    private void Neon(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float k = Math.Min(1, s.Enter * 2);
        // The flicker swings between 0.44 and 1.0.
        float flicker = 0.72f + 0.28f * MathF.Sin(s.Elapsed * 4.6f);
        foreach (MvGlyph g in t.Glyphs)
        {
            float x = s.OriginX + g.X, y = s.OriginY + g.Y;
            // Glow strokes are drawn from widest to narrowest, outline width + 22 down to + 5.5,
            // each with alpha 0.14*layer, so the brighter thin strokes land on top before the
            // fill.
            for (int layer = 4; layer >= 1; layer--)
            {
                d.DrawGeometry(g.Geometry, x, y, Alpha(s.Accent, s.Fade * k * flicker * 0.14f * layer),
                    s.OutlineWidth + layer * 5.5f, RoundStroke);
            }
            d.FillGeometry(g.Geometry, x, y, Alpha(s.Text, s.Fade * k));
        }
    }

    private static void OutlineDraw(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float k = Math.Min(1, s.Enter * 2.2f);
        // The accent stroke reaches full at Enter about 0.45. The fill starts at Enter 0.42 and is
        // full by 0.87, so the outline appears before the glyph is filled.
        float fillK = Math.Clamp((s.Enter - 0.42f) / 0.45f, 0, 1);
        foreach (MvGlyph g in t.Glyphs)
        {
            float x = s.OriginX + g.X, y = s.OriginY + g.Y;
            d.DrawGeometry(g.Geometry, x, y, Alpha(s.Accent, s.Fade * k), Math.Max(2.5f, s.OutlineWidth));
            if (fillK > 0)
            {
                d.FillGeometry(g.Geometry, x, y, Alpha(s.Text, s.Fade * fillK));
            }
        }
    }

    private static void BlurIn(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float k = EaseOut(s.Enter);
        // The halo radius starts at 30% of the font size and shrinks to 0. Below half a pixel it
        // is skipped.
        float halo = (1 - k) * s.FontSize * 0.3f;
        foreach (MvGlyph g in t.Glyphs)
        {
            // Soft halo: faint copies on a ring that collapses to the glyph.
            if (halo > 0.5f)
            {
                for (int ring = 0; ring < 8; ring++)
                {
                    // Eight copies at 45° steps, each at 16% alpha, make the soft ring.
                    float a = ring / 8f * MathF.PI * 2;
                    d.FillGeometry(g.Geometry, s.OriginX + g.X + MathF.Cos(a) * halo,
                        s.OriginY + g.Y + MathF.Sin(a) * halo, Alpha(s.Text, s.Fade * 0.16f));
                }
            }
            DrawGlyph(d, g, s, BlockPivot(s), 0, 0, 1, 0, s.Fade * k, s.Text);
        }
    }

    private static void LongShadow(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float k = EaseOut(s.Enter);
        // Up to 18 shadow steps appear as eased Enter grows. They are drawn far to near, so nearer
        // layers cover farther ones.
        int steps = (int)(18 * k);
        Color tone = Blend(s.Accent, s.Outline, 0.55f);
        foreach (MvGlyph g in t.Glyphs)
        {
            for (int step = steps; step >= 1; step--)
            {
                // Step n is offset 2.6n px diagonally with alpha 0.55*(1 - n/20): step 1 gives
                // 0.5225 and step 18 gives 0.055.
                d.FillGeometry(g.Geometry, s.OriginX + g.X + step * 2.6f, s.OriginY + g.Y + step * 2.6f,
                    Alpha(tone, s.Fade * 0.55f * (1 - step / 20f)));
            }
            DrawGlyph(d, g, s, BlockPivot(s), 0, 0, 1, 0, s.Fade * Math.Min(1, s.Enter * 2.5f), s.Text);
        }
    }

    private static void VerticalWriting(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        int n = t.Glyphs.Length;
        if (n == 0)
        {
            return;
        }
        // Columns run right to left. Each glyph takes a square cell, and the glyph is scaled down
        // when the cell is smaller than 1.06 font sizes.
        var (cell, starts) = VerticalColumnsOf(t, s);
        float block = cell;
        float scale = Math.Clamp(cell / (s.FontSize * 1.06f), 0.05f, 1);
        float columnWidth = cell * 1.15f;
        int maxHeight = 1;
        // maxHeight is the glyph count of the longest column, used to centre all columns
        // vertically.
        for (int c = 0; c < starts.Length; c++)
        {
            maxHeight = Math.Max(maxHeight, (c + 1 < starts.Length ? starts[c + 1] : n) - starts[c]);
        }
        float originY = (float)(s.Area.Y + (s.Area.Height - block * maxHeight) / 2);
        int col = 0;
        for (int i = 0; i < n; i++)
        {
            // The column index advances as i reaches the next column's start index.
            while (col + 1 < starts.Length && i >= starts[col + 1])
            {
                col++;
            }
            float k = EaseOut(Stagger(s, i, WorldMvLyricsEffect.Vertical));
            if (k <= 0)
            {
                continue;
            }
            ref MvGlyph g = ref t.Glyphs[i];
            var (gx, gy, rad) = VerticalPlacement(g.Vertical, cell);
            // Each glyph enters half a cell below its slot and rises into place. The catalog's
            // role offsets are added last.
            DrawGlyphAt(d, g, s, (float)s.Area.Right - (col + 0.5f) * columnWidth + gx,
                originY + (i - starts[col]) * block + block / 2 + (1 - k) * block * 0.5f + gy,
                scale, scale, rad, s.Fade * k, s.Text, -1f);
        }
    }

    private static (float Cell, int[] Starts) VerticalColumnsOf(MvText t, in MvScene s)
    {
        // The stored layout is reused only while the area size is exactly the same.
        if (t.VerticalStarts != null && t.VerticalAreaWidth == s.Area.Width && t.VerticalAreaHeight == s.Area.Height)
        {
            return (t.VerticalCell, t.VerticalStarts);
        }
        int n = t.Glyphs.Length;
        // Starts at 1.06 font sizes, but no taller than half the usable height, so at least two
        // rows fit. For height 204 and font 40: cell is 42.4 and there are 4 rows per column.
        float cell = Math.Min(s.FontSize * 1.06f, (float)(s.Area.Height - 4) / 2);
        int[] starts = new int[1];
        int lastHeight = -1;
        // Up to 16 attempts shrink the cell by 12% until the columns, each 1.15 cells wide, fit
        // the width. Column starts are recomputed only when the rows-per-column count changes.
        for (int step = 0; step < 16; step++)
        {
            int possibleHeight = Math.Max(1, (int)((s.Area.Height - 4) / cell));
            if (possibleHeight != lastHeight)
            {
                starts = WorldMvLyricsCatalog.VerticalColumnStarts(t.Text, possibleHeight);
                lastHeight = possibleHeight;
            }
            if (starts.Length * cell * 1.15f <= s.Area.Width - 4)
            {
                break;
            }
            cell *= 0.88f;
        }
        // Column starts at or beyond the glyph count have no glyphs. The list is cut to the count
        // of in-range starts, keeping at least one.
        int fit = 0;
        foreach (int start in starts)
        {
            if (start < n)
            {
                fit++;
            }
        }
        if (fit != starts.Length)
        {
            starts = starts[..Math.Max(1, fit)];
        }
        t.VerticalAreaWidth = s.Area.Width;
        t.VerticalAreaHeight = s.Area.Height;
        t.VerticalCell = cell;
        t.VerticalStarts = starts;
        return (cell, starts);
    }

    private static (float X, float Y, float Rad) VerticalPlacement(WorldMvLyricsCatalog.VerticalRole role, float cell)
    {
        // em recovers the font size from the cell. Rotate turns a glyph a quarter turn, Corner
        // moves it about half an em right and up, and Small shifts it slightly.
        float em = cell / 1.06f;
        return role switch
        {
            WorldMvLyricsCatalog.VerticalRole.Rotate => (0, 0, MathF.PI / 2),
            WorldMvLyricsCatalog.VerticalRole.Corner => (em * 0.55f, -em * 0.5f, 0),
            WorldMvLyricsCatalog.VerticalRole.Small => (em * 0.12f, -em * 0.12f, 0),
            _ => (0, 0, 0),
        };
    }

    private void Mirror(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        float k = EaseOut(s.Enter);
        Vector2 pivot = BlockPivot(s);
        foreach (MvGlyph g in t.Glyphs)
        {
            DrawGlyph(d, g, s, pivot, 0, 0, 1, 0, s.Fade * k, s.Text);
        }
        // The reflection line sits 6% of a font size under the lowest ink. The reflection is at
        // most 0.8 font sizes tall and is cut to the room under the area plus SpaceBelow.
        float originY = s.OriginY + InkBottomOf(t) + s.FontSize * 0.06f;
        float mirrorHeight = s.FontSize * 0.8f;
        float clipHeight = Math.Min(mirrorHeight, (float)(s.Area.Bottom + s.SpaceBelow - originY));
        // Two pixels or less of room means no reflection is drawn.
        if (clipHeight <= 2)
        {
            return;
        }
        // When room is short, the reflection is squashed rather than cut, but never below 30%
        // height.
        float scale = Math.Clamp(clipHeight / mirrorHeight, 0.3f, 1f);
        var clip = clipper.Begin(d, new Rect(s.Area.X, originY, s.Area.Width, clipHeight));
        try
        {
            Matrix3x2 prior = d.Transform;
            // With System.Numerics row vectors the leftmost matrix applies first: move the
            // reflection line to y = 0, flip and scale y, move back, then apply the existing
            // transform.
            d.Transform = Matrix3x2.CreateTranslation(0, -originY) * Matrix3x2.CreateScale(1, -scale) *
                Matrix3x2.CreateTranslation(0, originY) * prior;
            foreach (MvGlyph g in t.Glyphs)
            {
                float drift = MathF.Sin(s.Elapsed * 2.4f + g.X * 0.02f) * 2.5f;
                // The reflection is drawn at 30% alpha, and each glyph sways up to 2.5 px with a
                // phase set by its x.
                d.FillGeometry(g.Geometry, s.OriginX + g.X + drift, s.OriginY + g.Y, Alpha(s.Text, s.Fade * k * 0.3f));
            }
            // The prior transform is restored before the clip is disposed in finally.
            d.Transform = prior;
        }
        finally
        {
            clip.Dispose();
        }
    }
}
