/*
 * Draws an MV-style lyric item onto a Win2D session and animates its characters with one of
 * several effects. BeginFrame disposes resources retired earlier and clears font-dependent caches
 * when AppFonts.Generation changes. Draw then picks live playback lyrics or the stored synced
 * line, resolves a cached text layout, and builds a scene with timing, beat and colour data. It
 * renders the chosen effect inside a clip with the scale, overlay and camera transforms applied.
 * EndFrame disposes whatever was retired during drawing. Per-item state sits in dictionaries keyed
 * by item id, and the per-character helpers turn either uniform stagger or per-element start times
 * into progress values for the effect renderers.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

internal sealed partial class WorldMvLyricsRenderer
{
    /// <summary>
    /// Resolved text per item id; IsElementTimed and GlyphBoxesOf read it outside of Draw.
    /// </summary>
    private readonly Dictionary<string, MvText> cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at -1, so the first BeginFrame clears the caches unless AppFonts.Generation is itself
    /// -1.
    /// </summary>
    private int fontGeneration = -1;
    /// <summary>
    /// Retired texts, layouts and formats wait here until DisposeRetired runs, which BeginFrame and
    /// EndFrame both call.
    /// </summary>
    private readonly List<MvText> retiredTexts = new();
    private readonly List<CanvasTextLayout> retiredLayouts = new();
    private readonly List<CanvasTextFormat> retiredFormats = new();
    private readonly WorldRectClipper clipper = new("mv-lyrics-clip-interop", "MV 風歌詞の切り抜き");
    private readonly Dictionary<string, MvText> previewCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, StagingLatch> stagingLatches = new(StringComparer.Ordinal);
    /// <summary>
    /// Compared case-insensitively, unlike the other maps; BeginFrame clears it whenever the font
    /// generation changes.
    /// </summary>
    private readonly Dictionary<string, bool> fontAvailability = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// On a font change, BeginFrame marks these latches invalid instead of removing them.
    /// </summary>
    private readonly Dictionary<string, NextLineFontLatch> nextLineFonts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, BackdropFade> backdropFades = new(StringComparer.Ordinal);
    private readonly List<CanvasGeometry> retiredShapes = new();

    public WorldMvLyricsRenderer()
    {
        // The pool is given Retire as its callback, so formats it drops join the retirement lists
        // and are not disposed straight away.
        textFormats = new Win2DTextFormatPool(Retire);
    }

    /// <summary>
    /// Incremented only when WithElementTiming rebuilds a text's element start times; it is never
    /// reset here.
    /// </summary>
    public int ElementTimingBuildCount { get; private set; }

    public int LayoutBuildCount { get; private set; }

    internal bool ClipWithLayer
    {
        get => clipper.WithLayer;
        set => clipper.WithLayer = value;
    }

    /// <summary>
    /// frameActive is false while retired resources are disposed and becomes true before the font
    /// check runs.
    /// </summary>
    public void BeginFrame()
    {
        frameActive = false;
        DisposeRetired();
        frameActive = true;
        int generation = AppFonts.Generation;
        if (fontGeneration != generation)
        {
            fontGeneration = generation;
            // A new font generation invalidates layouts, text formats, font availability results
            // and next-line font latches together.
            DropCache();
            ClearTextFormatCache();
            fontAvailability.Clear();
            foreach (NextLineFontLatch latch in nextLineFonts.Values)
                latch.Valid = false;
        }
    }

    public void EndFrame()
    {
        frameActive = false;
        DisposeRetired();
    }

    public void Draw(CanvasDrawingSession drawing, WorldMvLyricsItemState item, in WorldDynamicItemContext context, long unixNowMs)
    {
        Draw(drawing, drawing.Device, item, in context, unixNowMs);
    }

    public void Draw(
        CanvasDrawingSession drawing,
        CanvasDevice device,
        WorldMvLyricsItemState item,
        in WorldDynamicItemContext context,
        long unixNowMs)
    {
        // Win2D resources belong to the device that created them, so a new device drops the cached
        // text and shapes and resets the clipper.
        if (!ReferenceEquals(cacheDevice, device))
        {
            DropCache();
            RetireStockShapes();
            cacheDevice = device;
            clipper.ResetForNewDevice();
        }

        // Width and height are floored at 1, so every later rectangle has a positive size.
        Rect bounds = new(item.X, item.Y, Math.Max(1d, item.Width), Math.Max(1d, item.Height));
        if (item.BackgroundColor.A > 0)
        {
            // The corner radius is 6% of the shorter side, clamped to 4–24; a 200×100 item gets 6
            // and a 1000×600 item gets 24.
            float radius = (float)Math.Clamp(Math.Min(bounds.Width, bounds.Height) * 0.06, 4d, 24d);
            drawing.FillRoundedRectangle(bounds, radius, radius, ToColor(item.BackgroundColor));
        }
        DrawSongBackdrop(drawing, item, bounds, context.PlaybackActive, unixNowMs);
        Purge(unixNowMs);

        // Live lyrics take priority; the synced line is used only when playback gives no non-blank
        // current lyrics.
        bool live = context.PlaybackActive && !string.IsNullOrWhiteSpace(context.CurrentLyrics);
        bool synced = !live && item.SyncedLine.Length > 0;
        if (!live && !synced)
        {
            // With nothing to show, the item's cached state is dropped before returning, and the
            // next-line strip is skipped as well.
            Forget(item.ItemId);
            return;
        }

        // In live mode this extrapolates from the captured playback time by at most 0.5 s. A
        // capture at 12.0 s from 200 ms ago gives 12.2, and one from 900 ms ago gives 12.5. In
        // synced mode it is the seconds since the line was seen, never negative.
        double position = live
            ? context.PlaybackSeconds + Math.Clamp((unixNowMs - context.CapturedUnixMs) / 1000d, 0d, 0.5)
            : Math.Max(0L, unixNowMs - item.SyncedLineSeenAtMs) / 1000d;
        int ordinal = live ? context.CurrentLineOrdinal : item.SyncedLineOrdinal;
        // The next-line strip takes 24% of the item height, and EffectArea subtracts it.
        double nextHeight = item.ShowNextLyrics ? bounds.Height * 0.24 : 0d;
        string line = Shorten(item.DisplayLine(live ? context.CurrentLyrics : item.SyncedLine));
        if (!string.IsNullOrWhiteSpace(line))
        {
            // A synced line with no positive duration is treated as lasting 4 seconds.
            double available = live
                ? WorldMvLyricsCatalog.AvailableSeconds(context.CurrentLineStart, context.CurrentLineEnd)
                : item.SyncedLineSeconds > 0f ? item.SyncedLineSeconds : 4d;
            WorldMvLyricsLineInput input = new(
                ordinal,
                available,
                WorldMvLyricsCatalog.CountCharacters(line),
                WorldMvLyricsCatalog.IsVerticalFriendly(line),
                WorldBeatClock.Mood);
            WorldMvLyricsLineStyle style = StyleFor(item, in input, line, live);
            WorldMvLyricsEffect effect = style.Effect;
            Rect area = EffectArea(bounds, nextHeight, effect);
            MvText text = Resolve(drawing, item, line, area, position, unixNowMs, DrawableFont(item, style.Font));
            double scale = LayoutScale(text, area);
            Rect layoutArea = new(area.X, area.Y, text.AreaWidth, text.AreaHeight);
            // Synced lines measure position from when the line was seen, so their start is 0. Live
            // lines fall back to the text's first-seen time when the start is NaN.
            double lineStart = live
                ? double.IsNaN(context.CurrentLineStart) ? text.FirstSeenSeconds : context.CurrentLineStart
                : 0d;
            // The duration is clamped to 0.6–10 s. A live line with a NaN end gets 6 s, and a
            // synced line of 15 s becomes 10.
            double lineSeconds = Math.Clamp(
                (live ? double.IsNaN(context.CurrentLineEnd) ? lineStart + 6d : context.CurrentLineEnd : lineStart + available) - lineStart,
                0.6,
                10d);
            float elapsed = (float)Math.Max(0d, position - lineStart);
            // beatPhase is -1 when no phase is available, and then beatPeriod is 0; at 120 BPM the
            // period is 0.5 s.
            float beatPhase = WorldBeatClock.TryBeatPhase(unixNowMs, out float phase) ? phase : -1f;
            float beatPeriod = beatPhase >= 0f && WorldBeatClock.Bpm > 0f ? 60f / WorldBeatClock.Bpm : 0f;
            // With BeatReact, the outline colour pulses up to 85% of the way toward the accent.
            // The seed is offset by ordinal × 7919, so each line gets its own random pattern.
            MvScene scene = SceneFor(
                item, text, bounds, area, layoutArea, scale, nextHeight, elapsed, lineSeconds,
                item.BeatReact
                    ? Blend(ToColor(item.OutlineColor), ToColor(item.AccentColor), WorldBeatClock.Pulse(unixNowMs, 2.2f, 1f) * 0.85f)
                    : ToColor(item.OutlineColor),
                item.Seed + ordinal * 7919,
                beatPhase,
                beatPeriod);
            // Replaces the scene with one that carries per-glyph start times when the item's
            // element timing applies to this line.
            scene = WithElementTiming(in scene, item, text, ordinal, lineSeconds, in context, live, lineStart);

            MvText? previous = text.Previous;
            // The previous line is retired 1.12 s into the new line unless the effect keeps it.
            if (previous is not null && elapsed > 1.12f && !WorldMvLyricsCatalog.KeepsPreviousLine(effect))
            {
                text.Previous = null;
                Retire(previous);
                previous = null;
            }
            // The previous line is carried only when it was still more than half visible and the
            // item does not use dynamic in/out.
            bool carryPrevious = previous is not null && !item.DynamicInOut && previous.LastFade > 0.5f;
            // These are stored so that, when the next line arrives, this text can be drawn as its
            // previous line.
            text.LastEffect = effect;
            text.LastFade = scene.Fade;
            text.LastSeed = scene.Seed;
            text.LastScene = scene;
            text.HasLastScene = true;

            if (scene.Fade > 0f)
            {
                try
                {
                    using (clipper.Begin(drawing, bounds))
                    {
                        // The original transform is restored in the finally block, so no scale,
                        // overlay or camera transform leaks past this item.
                        Matrix3x2 transform = drawing.Transform;
                        // When the layout does not fit the area, it is scaled uniformly about the
                        // area centre. For example, a 400-wide layout in a 300-wide area is drawn
                        // at 0.75.
                        if (Math.Abs(scale - 1d) > 0.001)
                        {
                            drawing.Transform =
                                Matrix3x2.CreateTranslation((float)-(layoutArea.X + layoutArea.Width / 2d), (float)-(layoutArea.Y + layoutArea.Height / 2d))
                                * Matrix3x2.CreateScale((float)scale)
                                * Matrix3x2.CreateTranslation((float)(area.X + area.Width / 2d), (float)(area.Y + area.Height / 2d))
                                * transform;
                        }

                        MvScene previousScene = default;
                        if (carryPrevious)
                        {
                            previousScene = PreviousScene(previous!, in scene, elapsed);
                            // If the new effect does not draw the previous line itself, the old
                            // line gets either its own carried exit for 0.62 s or, when
                            // LineTransitions is on, the generic family exit.
                            if (!WorldMvLyricsCatalog.CarriesPreviousLine(effect, previous!.LastEffect))
                            {
                                if (WorldMvLyricsCatalog.HasCarriedExit(previous.LastEffect))
                                {
                                    if (elapsed < 0.62f)
                                        DrawCarriedExit(drawing, previous.LastEffect, previous, in previousScene);
                                }
                                else if (item.LineTransitions)
                                {
                                    DrawFamilyExit(drawing, previous, elapsed, in scene);
                                }
                            }
                        }

                        // The overlay scales and rotates about the area centre and then offsets,
                        // composed on top of the layout scale.
                        MvOverlay overlay = Overlay(item, in scene, elapsed, (float)lineSeconds, unixNowMs);
                        if (!overlay.IsIdentity)
                        {
                            Vector2 center = new((float)(area.X + area.Width / 2d), (float)(area.Y + area.Height / 2d));
                            drawing.Transform = Matrix3x2.CreateTranslation(-center.X, -center.Y)
                                * Matrix3x2.CreateScale(overlay.Scale)
                                * Matrix3x2.CreateRotation(overlay.Rotation)
                                * Matrix3x2.CreateTranslation(center.X + overlay.OffsetX, center.Y + overlay.OffsetY)
                                * drawing.Transform;
                        }
                        // The camera matrix is prepended, so it acts in layout space before the
                        // overlay and the scale.
                        if (item.CameraMotion && TryCameraTransform(effect, text, in scene, WorldBeatClock.Mood, out Matrix3x2 camera))
                            drawing.Transform = camera * drawing.Transform;

                        MvText? carried = carryPrevious ? previous : null;
                        try
                        {
                            // Nearly full opacity draws directly; anything lower goes through a
                            // layer with its opacity floored at 0.
                            if (overlay.Opacity >= 0.999f)
                            {
                                DrawEffect(drawing, effect, text, in scene, carried, in previousScene);
                            }
                            else
                            {
                                using (drawing.CreateLayer(Math.Max(0f, overlay.Opacity)))
                                    DrawEffect(drawing, effect, text, in scene, carried, in previousScene);
                            }
                        }
                        finally
                        {
                            drawing.Transform = transform;
                        }
                    }
                }
                catch
                {
                    // On any drawing failure, the item's cached state is discarded before the
                    // exception is rethrown.
                    Forget(item.ItemId);
                    throw;
                }
            }
        }

        // The next line is drawn outside the clip and transforms, even when the current line
        // shortened to blank.
        if (item.ShowNextLyrics)
            DrawNextLine(drawing, item, in context, bounds, nextHeight, live);
    }

    /// <summary>
    /// Insets 14 px on each side and 10 px top and bottom, with a minimum of 8 in each direction.
    /// Mirror keeps 66% of the remaining height. For example, a height of 200 with a 48 next strip
    /// gives 132, or 87.12 for Mirror.
    /// </summary>
    private static Rect EffectArea(Rect rect, double nextHeight, WorldMvLyricsEffect effect)
    {
        double mirrorShare = effect == WorldMvLyricsEffect.Mirror ? 0.34 : 0d;
        return new Rect(
            rect.X + 14d,
            rect.Y + 10d,
            Math.Max(8d, rect.Width - 28d),
            Math.Max(8d, (rect.Height - nextHeight - 20d) * (1d - mirrorShare)));
    }

    /// <summary>
    /// Fits the layout inside the area uniformly. Area 300×100 with layout 400×80 gives min(0.75,
    /// 1.25) = 0.75, and a zero or negative layout size gives 1.
    /// </summary>
    private static double LayoutScale(MvText text, Rect area)
    {
        if (!(text.AreaWidth <= 0d) && !(text.AreaHeight <= 0d))
            return Math.Min(area.Width / text.AreaWidth, area.Height / text.AreaHeight);
        return 1d;
    }

    /// <summary>
    /// True only when the item's cached text currently has per-element start times.
    /// </summary>
    internal bool IsElementTimed(string itemId) =>
        cache.TryGetValue(itemId, out MvText? text) && text.ElementStarts is not null;

    /// <summary>
    /// Returns glyph rectangles in unscaled layout coordinates, using the same area as Draw, with
    /// the block centred in the layout area. No scale, overlay or camera transform is applied, and
    /// the list is empty when the item has no cached text.
    /// </summary>
    internal IReadOnlyList<Rect> GlyphBoxesOf(WorldMvLyricsItemState item, WorldMvLyricsEffect effect)
    {
        if (!cache.TryGetValue(item.ItemId, out MvText? text))
            return Array.Empty<Rect>();

        Rect bounds = new(item.X, item.Y, Math.Max(1d, item.Width), Math.Max(1d, item.Height));
        Rect area = EffectArea(bounds, item.ShowNextLyrics ? bounds.Height * 0.24 : 0d, effect);
        double left = area.X + (text.AreaWidth - text.BlockWidth) / 2d;
        double top = area.Y + (text.AreaHeight - text.BlockHeight) / 2d;
        List<Rect> boxes = new(text.Glyphs.Length);
        foreach (MvGlyph glyph in text.Glyphs)
            boxes.Add(new Rect(left + glyph.X, top + glyph.Y, glyph.Width, glyph.Height));
        return boxes;
    }

    /// <summary>
    /// Updates the item's element timing from karaoke data in live mode or from the synced line
    /// otherwise. The text's start array is rebuilt only when the timing object, the line ordinal
    /// or the capped duration changes.
    /// </summary>
    private MvScene WithElementTiming(
        in MvScene scene,
        WorldMvLyricsItemState item,
        MvText text,
        int lineOrdinal,
        double duration,
        in WorldDynamicItemContext context,
        bool local,
        double lineStartSeconds)
    {
        if (local)
            item.UpdateElementTimingFromKaraoke(context.CurrentKaraoke, lineStartSeconds, lineOrdinal, text.Text);
        else
            item.UpdateElementTimingFromSynced(lineOrdinal, text.Text);

        WorldMvLyricsElementTiming? timing = item.ElementTiming;
        if (timing is null)
            return scene;

        // The duration used for element timing is capped at 8 s.
        float lineSeconds = (float)Math.Min(duration, 8d);
        if (!ReferenceEquals(text.TimingFrom, timing) || text.TimingOrdinal != lineOrdinal || text.TimingLineSeconds != lineSeconds)
        {
            text.TimingFrom = timing;
            text.TimingOrdinal = lineOrdinal;
            text.TimingLineSeconds = lineSeconds;
            // Null when the timing does not apply to this ordinal, text and glyph count, so the
            // effects fall back to uniform stagger.
            text.ElementStarts = timing.AppliesTo(lineOrdinal, text.Text, text.Glyphs.Length)
                ? WorldMvLyricsCharTiming.Sanitize(timing.Seconds, lineSeconds)
                : null;
            ElementTimingBuildCount++;
        }

        if (text.ElementStarts is null)
            return scene;

        MvScene timed = scene with { ElementStarts = text.ElementStarts, ElementLineSeconds = lineSeconds };
        return timed;
    }

    /// <summary>
    /// Without element starts, glyphs start at Lead plus index × PerCharacter. With Lead 0.1 and
    /// PerCharacter 0.05, glyph 4 starts at 0.3.
    /// </summary>
    private static float ElementStart(in MvScene s, int index, in WorldMvLyricsTiming timing)
    {
        float[]? starts = s.ElementStarts;
        if (starts is null)
            return timing.Lead + index * timing.PerCharacter;
        return WorldMvLyricsCharTiming.StartOf(starts, index, in timing, s.ElementLineSeconds);
    }

    /// <summary>
    /// Gives a glyph's animation progress in 0..1 over the effect's Span, measured from that
    /// glyph's start.
    /// </summary>
    private static float TimedStagger(in MvScene s, int index, WorldMvLyricsEffect effect)
    {
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(effect);
        return Math.Clamp((s.Elapsed - ElementStart(in s, index, in timing)) / timing.Span, 0f, 1f);
    }

    /// <summary>
    /// Time since a glyph's start minus the lead. In the uniform case this reduces to elapsed −
    /// index × PerCharacter.
    /// </summary>
    private static float SinceLeadStart(in MvScene s, int index, in WorldMvLyricsTiming timing)
    {
        if (s.ElementStarts is not null)
            return s.Elapsed - (ElementStart(in s, index, in timing) - timing.Lead);
        return s.Elapsed - index * timing.PerCharacter;
    }

    /// <summary>
    /// In the uniform case, the number of characters shown is elapsed divided by the typewriter
    /// stagger step. For example, 0.5 s at 0.05 s per character shows 10.
    /// </summary>
    private static int TypewriterShown(in MvScene s)
    {
        float[]? starts = s.ElementStarts;
        if (starts is null)
            return (int)(s.Elapsed / WorldMvLyricsCatalog.StaggerTiming(WorldMvLyricsEffect.Typewriter).Item1);
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Typewriter);
        return WorldMvLyricsCharTiming.LastStartedOf(starts, s.Elapsed, in timing, s.ElementLineSeconds);
    }

    private static float KaraokeBandWidth(MvText t, in MvScene s, int row)
    {
        float[]? starts = s.ElementStarts;
        // Uniform case: the row's fill fraction is Sing × RowCount − row, clamped. With Sing 0.6
        // and 2 rows, row 0 is full (1.2 → 1) and row 1 is 20% filled.
        if (starts is null)
            return s.BlockWidth * Math.Clamp(s.Sing * t.RowCount - row, 0f, 1f);

        // Scans the glyphs of this row in order and depends on glyphs being grouped by ascending
        // row. The band ends inside the first glyph that is not fully filled.
        float width = 0f;
        for (int i = 0; i < t.Glyphs.Length; i++)
        {
            ref MvGlyph g = ref t.Glyphs[i];
            if (g.Row < row) continue;
            if (g.Row > row) break;
            float fill = WorldMvLyricsCharTiming.FillOf(starts, i, s.Elapsed, s.ElementLineSeconds);
            if (fill <= 0f)
                return width;
            width = g.X + g.Width * fill;
            if (fill < 1f)
                return width;
        }
        // A row that is completely sung is widened to at least the block width.
        if (!(width > 0f))
            return 0f;
        return Math.Max(width, s.BlockWidth);
    }

    /// <summary>
    /// The uniform head position is counted in characters: (elapsed − Lead) / PerCharacter.
    /// </summary>
    private static float HeartbeatHead(in MvScene s, in WorldMvLyricsTiming timing)
    {
        float[]? starts = s.ElementStarts;
        if (starts is null)
            return (s.Elapsed - timing.Lead) / timing.PerCharacter;
        return WorldMvLyricsCharTiming.HeadOf(starts, s.Elapsed, in timing, s.ElementLineSeconds);
    }

    private static float ConstellationLink(in MvScene s, int index, in WorldMvLyricsTiming timing)
    {
        float[]? starts = s.ElementStarts;
        // Link progress for glyph index runs from the start of glyph index − 1 over one
        // PerCharacter step.
        if (starts is null)
            return Clamp01((s.Elapsed - timing.Lead - (index - 1) * timing.PerCharacter) / timing.PerCharacter);
        return WorldMvLyricsCharTiming.LinkOf(starts, index, s.Elapsed, in timing, s.ElementLineSeconds);
    }

    private static float ScribbleStartOf(in MvScene s, int count, in WorldMvLyricsTiming timing)
    {
        float[]? starts = s.ElementStarts;
        if (starts is null)
            return WorldMvLyricsCatalog.ScribbleStart(count);
        return WorldMvLyricsCharTiming.ScribbleStartOf(starts, in timing, s.ElementLineSeconds);
    }

    /// <summary>
    /// Runs for 0.45 s. Each old glyph rises by 0.4 font sizes and is gone by 0.15 s, while its
    /// dust dots spread outward and fade with the progress.
    /// </summary>
    private void ParticleExit(CanvasDrawingSession d, MvText previous, in MvScene s)
    {
        float progress = Clamp01(s.Elapsed / 0.45f);
        if (progress >= 1f)
            return;

        Color dust = Alpha(Blend(White, s.Accent, 0.3f), 1f - progress);
        for (int i = 0; i < previous.Glyphs.Length; i++)
        {
            ref MvGlyph g = ref previous.Glyphs[i];
            float x = CenterX(in s, in g);
            float y = CenterY(in s, in g) - s.FontSize * 0.4f * progress;
            DrawGlyphAt(d, in g, in s, x, y, 1f, 1f, 0f, 1f - Clamp01(progress * 3f), s.Text, -1f);
            Dots(d, previous, i, in s, x, y, EaseOut(progress) * 0.8f, -progress, dust);
        }
    }

    /// <summary>
    /// offsets holds x,y pairs, and a trailing odd value is ignored. Nothing is drawn when the
    /// colour is fully transparent, and dots are at least 2 px square.
    /// </summary>
    private static void Dots(
        CanvasDrawingSession d,
        MvText t,
        int index,
        in MvScene s,
        float x,
        float y,
        float spread,
        float swirl,
        Color color)
    {
        if (color.A == 0)
            return;

        ReadOnlySpan<float> offsets = ParticlesOf(t, index);
        float size = Math.Max(2f, s.FontSize * 0.035f);
        for (int i = 0; i + 1 < offsets.Length; i += 2)
        {
            int dot = i / 2;
            // Reach and angle come from Rand keyed by the glyph index and dot number. The swirl
            // turns every dot of the glyph by the same angle.
            float reach = Rand(s.Seed, index * 997 + dot);
            float angle = Rand(s.Seed, index * 331 + dot * 7) * MathF.PI * 2f + swirl;
            // The distance runs from 0.5 to 2.9 font sizes, scaled by spread.
            float distance = s.FontSize * (0.5f + reach * 2.4f) * spread;
            d.FillRectangle(
                x + offsets[i] + MathF.Cos(angle) * distance - size / 2f,
                y + offsets[i + 1] + MathF.Sin(angle) * distance - size / 2f,
                size,
                size,
                color);
        }
    }

    private void LineMorph(CanvasDrawingSession d, MvText t, in MvScene s, MvText? previous, in MvScene ps)
    {
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.LineMorph);
        MvGlyph[] glyphs = t.Glyphs;
        // With no previous line, every glyph pops in using the stagger without its lead.
        if (previous is null || previous.Glyphs.Length == 0)
        {
            for (int i = 0; i < glyphs.Length; i++)
            {
                WorldMvLyricsTiming popTiming = timing with { Lead = 0f };
                MorphPop(d, in glyphs[i], in s, SinceStart(in s, i, in popTiming), timing.Span);
            }
            return;
        }

        (int[] sources, bool[] leaving) = MorphOf(t, previous);
        // The morph eases over timing.Minimum seconds. Old glyphs that have no match float up,
        // grow to 1.5× and fade out while it runs.
        float morph = EaseInOut(Clamp01(s.Elapsed / timing.Minimum));
        if (morph < 1f)
        {
            for (int i = 0; i < previous.Glyphs.Length; i++)
            {
                if (!leaving[i]) continue;
                ref MvGlyph old = ref previous.Glyphs[i];
                DrawGlyphAt(d, in old, in ps, CenterX(in ps, in old), CenterY(in ps, in old) - ps.FontSize * 0.3f * morph,
                    1f + 0.5f * morph, 1f + 0.5f * morph, 0f, 1f - morph, ps.Text, -1f);
            }
        }

        for (int i = 0; i < glyphs.Length; i++)
        {
            ref MvGlyph g = ref glyphs[i];
            int source = sources[i];
            // A glyph with no source in the previous line pops in on its normal stagger.
            if (source < 0)
            {
                MorphPop(d, in g, in s, SinceStart(in s, i, in timing), timing.Span);
                continue;
            }

            ref MvGlyph from = ref previous.Glyphs[source];
            float fromX = CenterX(in ps, in from);
            float fromY = CenterY(in ps, in from);
            float toX = CenterX(in s, in g);
            float toY = CenterY(in s, in g);
            // Glyphs that move more than 1 px arc upward, peaking at 0.35 font sizes halfway
            // through the morph.
            float lift = MathF.Abs(fromX - toX) + MathF.Abs(fromY - toY) > 1f
                ? -MathF.Sin(morph * MathF.PI) * s.FontSize * 0.35f
                : 0f;
            // The scale starts from the old size ratio and reaches 1. With an old font size of 40
            // and a new one of 50, it goes 0.8 → 1.
            float scale = ps.FontSize / s.FontSize * (1f - morph) + morph;
            DrawGlyphAt(d, in g, in s, fromX + (toX - fromX) * morph, fromY + (toY - fromY) * morph + lift,
                scale, scale, 0f, s.Fade, s.Text, -1f);
        }
    }

    /// <summary>
    /// Draws nothing before the glyph's start. Its scale eases out with overshoot, and its opacity
    /// reaches full at half the span.
    /// </summary>
    private static void MorphPop(CanvasDrawingSession d, in MvGlyph g, in MvScene s, float since, float span)
    {
        float p = Clamp01(since / span);
        if (p <= 0f)
            return;
        float e = EaseOutBack(p);
        DrawGlyphAt(d, in g, in s, CenterX(in s, in g), CenterY(in s, in g), e, e, 0f,
            s.Fade * Clamp01(p * 2f), Land(in s, since, span, s.Text), -1f);
    }

    private void FlapBoard(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] glyphs = t.Glyphs;
        int count = glyphs.Length;
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.FlapBoard);
        float size = s.FontSize;
        // Tiles fade in over the first 0.15 s of the line.
        float fade = Clamp01(s.Elapsed / 0.15f) * s.Fade;
        for (int i = 0; i < count; i++)
        {
            ref MvGlyph g = ref glyphs[i];
            float x = CenterX(in s, in g);
            float y = CenterY(in s, in g);
            float width = Math.Max(g.Width * 0.94f, size * 0.5f);
            float height = t.RowHeight * 0.9f;
            d.FillRoundedRectangle(x - width / 2f, y - height / 2f, width, height, size * 0.08f, size * 0.08f,
                Alpha(FlapBoardColor, 0.92f * fade));
            d.FillRectangle(x - width / 2f, y - size * 0.012f, width, size * 0.024f, Alpha(FlapSeamColor, fade));

            // settle runs from −0.32 at the glyph's start to 0 when it lands. Before that point,
            // only the blank tile shows.
            float settle = SinceStart(in s, i, in timing) - 0.32f;
            if (settle < -0.32f) continue;

            int shown = i;
            float flip = 1f;
            Color ink;
            if (settle < 0f)
            {
                // While cycling, the shown character changes every 0.08 s, four flips in all. The
                // cosine narrows each flip to zero height at its midpoint.
                float flips = (settle + 0.32f) / 0.08f;
                int step = (int)MathF.Floor(flips);
                // A random glyph of the line is shown. When it lands on the glyph's own index and
                // the line has more than one glyph, the next index is used so the true character
                // is held back.
                shown = (int)(Rand(s.Seed, i * 31 + step) * count) % count;
                if (shown == i && count > 1)
                    shown = (shown + 1) % count;
                flip = MathF.Abs(MathF.Cos((flips - step) * MathF.PI));
                ink = FlapCyclingColor;
            }
            else
            {
                // After landing, the glyph unfolds to full height over 0.1 s with the landing ink.
                if (settle < 0.1f)
                    flip = MathF.Sin(settle / 0.1f * MathF.PI / 2f);
                ink = Land(in s, settle, 0.1f, s.Text);
            }
            DrawGlyphAt(d, in glyphs[shown], in s, x, y, 0.84f, 0.84f * flip, 0f, fade, ink, s.OutlineWidth * 0.5f);
        }
    }

    private void NeonIgnite(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.NeonIgnite);
        float size = s.FontSize;
        // hum is 0.9 + 0.1 × the beat pulse, applied to glyphs that are fully lit.
        float hum = 0.9f + 0.1f * BeatPulseOf(in s, 2f);
        for (int i = 0; i < t.Glyphs.Length; i++)
        {
            ref MvGlyph g = ref t.Glyphs[i];
            float x = CenterX(in s, in g);
            float y = CenterY(in s, in g);
            float since = SinceStart(in s, i, in timing);
            float lit = 0f;
            if (since >= 0f)
            {
                // During the span, each glyph flickers on 55% of the time in 35 ms steps. After
                // the span it stays lit with the hum, with rare 90 ms dips to 0.35.
                lit = since > timing.Span
                    ? hum * (Rand(s.Seed, (int)(s.Elapsed / 0.09f) * 37 + i) > 0.985f ? 0.35f : 1f)
                    : Rand(s.Seed, (int)(since / 0.035f) + i * 9) > 0.45f ? 1f : 0.12f;
            }

            // The unlit tube outline shows while the glyph is dark or dimmed and fades as lit
            // rises.
            if (lit < 1f)
            {
                StrokeGlyphAt(d, in g, in s, x, y, 1f, Alpha(NeonTubeColor, s.Fade * 0.85f * (1f - lit * 0.6f)),
                    Math.Max(1.5f, size * 0.022f), null);
            }
            if (lit <= 0f) continue;

            // Four glow strokes are drawn from widest to narrowest. Each gets alpha 0.13 × ring,
            // so the widest ring is the strongest.
            for (int ring = 4; ring >= 1; ring--)
            {
                StrokeGlyphAt(d, in g, in s, x, y, 1f, Alpha(s.Accent, s.Fade * lit * 0.13f * ring),
                    s.OutlineWidth + ring * size * 0.05f, RoundStroke);
            }
            StrokeGlyphAt(d, in g, in s, x, y, 1f, Alpha(s.Accent, s.Fade * lit), Math.Max(2f, size * 0.03f), RoundStroke);
            // The fill starts at the lit neon colour and blends to the text colour over 0.4 s
            // after the span.
            DrawGlyphAt(d, in g, in s, x, y, 1f, 1f, 0f, s.Fade * lit,
                Blend(NeonLitColor, s.Text, (since - timing.Span) / 0.4f), 0f);
        }
    }

    private void GlitchImpact(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.GlitchImpact);
        float size = s.FontSize;
        for (int i = 0; i < t.Glyphs.Length; i++)
        {
            ref MvGlyph g = ref t.Glyphs[i];
            float since = SinceStart(in s, i, in timing);
            float x = CenterX(in s, in g);
            float y = CenterY(in s, in g);
            // Glyphs that have not started are drawn at 10% opacity.
            if (since < 0f)
            {
                DrawGlyphAt(d, in g, in s, x, y, 1f, 1f, 0f, 0.1f * s.Fade, s.Text, 0f);
                continue;
            }

            // shake falls from 1 to 0 over the span, and then the glyph settles with the landing
            // ink.
            float shake = 1f - Clamp01(since / timing.Span);
            if (shake <= 0f)
            {
                DrawGlyphAt(d, in g, in s, x, y, 1f, 1f, 0f, s.Fade, Land(in s, since, timing.Span, s.Text), -1f);
                continue;
            }

            // Jitter is in −1..1 and is re-rolled every 30 ms per glyph.
            float jitter = (Rand(s.Seed, (int)(since / 0.03f) * 13 + i) - 0.5f) * 2f;
            // Red and cyan copies are added with additive blending, and the previous blend mode is
            // restored afterward.
            CanvasBlend blend = d.Blend;
            d.Blend = CanvasBlend.Add;
            DrawGlyphAt(d, in g, in s, x - size * 0.18f * shake + jitter * size * 0.1f * shake, y, 1f, 1f, 0f,
                s.Fade * 0.9f, GlitchRed, 0f);
            DrawGlyphAt(d, in g, in s, x + size * 0.18f * shake, y + jitter * size * 0.05f * shake, 1f, 1f, 0f,
                s.Fade * 0.9f, GlitchCyan, 0f);
            d.Blend = blend;

            // The glyph is split at a seam 0.1 font sizes above its centre. The two clipped halves
            // slide in opposite directions by the jitter.
            float seam = y - size * 0.1f;
            float top = y - t.RowHeight;
            using (clipper.Begin(d, new Rect(x - size, top, size * 2f, seam - top)))
            {
                DrawGlyphAt(d, in g, in s, x + jitter * size * 0.14f * shake, y, 1f, 1f, 0f,
                    s.Fade, s.Accent, -1f);
            }
            using (clipper.Begin(d, new Rect(x - size, seam, size * 2f, t.RowHeight * 1.5)))
            {
                DrawGlyphAt(d, in g, in s, x - jitter * size * 0.14f * shake, y, 1f, 1f, 0f,
                    s.Fade, s.Accent, -1f);
            }
        }
    }
}
