/*
 * Draws the clock, timer, text, BPM, lyrics and layout-text world items, plus placeholders for
 * assets that are not ready, onto a Win2D drawing session. Text goes through cached layouts
 * fetched by TextLayoutKey from GetFittedSingleLineTextLayout or GetWrappedTextLayout and is
 * painted by DrawFontTextLayout. Much of it is laid out at a fixed size and scaled by
 * DrawScaledTextLayout, so a size change only alters the transform. State shared across frames
 * includes per-item glyph metrics in clockGlyphMetrics, the held layout sizes in layoutTextHolds,
 * and the set of items already reported in reportedExtremeTextBlocks. Layout text passes through
 * HoldLayoutText before being wrapped, shrunk, left to overflow or scrolled.
 */
namespace PribeZa;

using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.UI;

internal sealed partial class WorldSceneRenderer
{
    /// <summary>
    /// Draws a dark red box with an outline and a cross for an item that failed. Width and height
    /// are raised to at least 1, so an item with zero size still leaves a visible mark.
    /// </summary>
    private static void DrawFailedItemPlaceholder(CanvasDrawingSession drawing, WorldItemState item)
    {
        Rect rect = new(item.X, item.Y, Math.Max(1.0, item.Width), Math.Max(1.0, item.Height));
        drawing.FillRectangle(rect, Color.FromArgb(216, 36, 24, 32));
        drawing.DrawRectangle(rect, Color.FromArgb(255, 255, 114, 114), 3f);
        drawing.DrawLine((float)rect.Left, (float)rect.Top, (float)rect.Right, (float)rect.Bottom, Color.FromArgb(192, 255, 114, 114), 3f);
        drawing.DrawLine((float)rect.Right, (float)rect.Top, (float)rect.Left, (float)rect.Bottom, Color.FromArgb(192, 255, 114, 114), 3f);
    }

    /// <summary>
    /// Ready assets draw nothing. Every other state that is not Failed is drawn as loading. The
    /// corner radius is 12% of the shorter side, capped at 24; a 100x50 rect gets a radius of 6.
    /// </summary>
    internal void DrawAssetPlaceholder(CanvasDrawingSession drawing, Rect rect, WorldAssetState state)
    {
        if (state == WorldAssetState.Ready) return;
        bool failed = state == WorldAssetState.Failed;
        float radius = (float)Math.Min(24.0, Math.Min(rect.Width, rect.Height) * 0.12);
        drawing.FillRoundedRectangle(rect, radius, radius, failed ? Color.FromArgb(184, 42, 24, 30) : Color.FromArgb(156, 24, 28, 36));
        drawing.DrawRoundedRectangle(rect, radius, radius, failed ? Color.FromArgb(224, 255, 138, 138) : Color.FromArgb(144, 200, 206, 220), 2f);
        // The long label is used only when the rect is at least 120 wide and 60 tall; smaller
        // rects get a single-character mark.
        string text = rect.Width >= 120.0 && rect.Height >= 60.0
            ? (failed ? "! 素材を読み込めません" : "よみこみ中…")
            : (failed ? "!" : "…");
        // The text band is 36 tall, centred vertically and inset by 6 on each side. A rect 14 or
        // less wide leaves no room, and the method returns without text.
        Rect content = new(rect.X + 6.0, rect.Y + rect.Height / 2.0 - 18.0, rect.Width - 12.0, 36.0);
        if (content.Width <= 2.0 || content.Height <= 2.0) return;
        // The key packs the integer size as width*4096+height, so a 200x80 rect gives 819280. Each
        // placeholder size therefore asks for its own layout.
        CanvasTextLayout layout = GetFittedSingleLineTextLayout(
            drawing, new TextLayoutKey(failed ? "asset-placeholder-err" : "asset-placeholder-load", "", (int)rect.Width * 4096 + (int)rect.Height),
            text, content, AppFonts.FamilyOf(FontRole.WorldText), 22f, WorldItemFontWeight.Regular, WorldItemFontStyle.Normal);
        drawing.DrawTextLayout(layout, (float)content.X, (float)content.Y, failed
            ? Color.FromArgb(255, 255, 210, 210)
            : Color.FromArgb(255, 220, 228, 240));
    }

    /// <summary>
    /// A digital clock is a rounded panel with the formatted time fitted inside it. An analog clock
    /// is a round face with 12 ticks and hour, minute and optional second hands, all driven by the
    /// local time at the moment of drawing.
    /// </summary>
    private void DrawClock(CanvasDrawingSession drawing, WorldClockItemState clock)
    {
        Rect bounds = new(clock.X, clock.Y, clock.Width, clock.Height);
        if (!clock.IsAnalog)
        {
            float radius = (float)Math.Min(24.0, bounds.Height * 0.15);
            drawing.FillRoundedRectangle(bounds, radius, radius, ToColor(clock.FaceColor));
            DateTime now = DateTime.Now;
            // "tt" is the AM/PM designator, and formatting with CurrentCulture makes it follow the
            // user's locale.
            string format = clock.Is24Hour
                ? (clock.ShowSeconds ? "HH:mm:ss" : "HH:mm")
                : (clock.ShowSeconds ? "hh:mm:ss tt" : "hh:mm tt");
            string value = now.ToString(format, CultureInfo.CurrentCulture);
            Rect content = new(bounds.X + 10.0, bounds.Y + 6.0, Math.Max(1.0, bounds.Width - 20.0), Math.Max(1.0, bounds.Height - 12.0));
            DrawDigitalClockText(drawing, clock, value, content);
            return;
        }
        float cx = (float)(clock.X + clock.Width / 2.0);
        float cy = (float)(clock.Y + clock.Height / 2.0);
        // The face radius is half the shorter side minus 7, never below 20. A 200x160 clock gets
        // 73.
        float faceRadius = (float)Math.Max(20.0, Math.Min(clock.Width, clock.Height) / 2.0 - 7.0);
        drawing.FillEllipse(cx, cy, faceRadius, faceRadius, ToColor(clock.FaceColor));
        drawing.DrawEllipse(cx, cy, faceRadius, faceRadius, ToColor(clock.HandColor), Math.Max(1f, clock.HandThickness * 0.55f));
        for (int i = 0; i < 12; i++)
        {
            // The angle starts at -π/2, so i = 0 sits at 12 o'clock. Every third tick (12, 3, 6,
            // 9) starts further in, at 0.82 of the radius instead of 0.88, so it draws longer.
            float angle = i / 12f * MathF.PI * 2f - MathF.PI / 2f;
            float inner = faceRadius * (i % 3 == 0 ? 0.82f : 0.88f);
            drawing.DrawLine(
                cx + MathF.Cos(angle) * inner, cy + MathF.Sin(angle) * inner,
                cx + MathF.Cos(angle) * faceRadius * 0.95f, cy + MathF.Sin(angle) * faceRadius * 0.95f,
                ToColor(clock.HandColor), Math.Max(1f, clock.HandThickness * 0.65f));
        }
        DateTime time = DateTime.Now;
        // The minutes include the fractional seconds, and the hour hand folds them in as well, so
        // both hands move smoothly. At 3:30:00 the hour cycle is (3 + 30/60)/12 ≈ 0.292.
        float minuteCycle = time.Minute + time.Second / 60f;
        DrawClockHand(drawing, cx, cy, faceRadius * 0.54f, ((time.Hour % 12) + minuteCycle / 60f) / 12f, clock.HandThickness * 1.25f, clock.HandColor);
        DrawClockHand(drawing, cx, cy, faceRadius * 0.76f, minuteCycle / 60f, clock.HandThickness, clock.HandColor);
        // The second hand uses a fixed red colour instead of HandColor. It adds milliseconds so it
        // sweeps rather than ticks.
        if (clock.ShowSeconds) DrawClockHand(drawing, cx, cy, faceRadius * 0.82f, (time.Second + time.Millisecond / 1000f) / 60f, Math.Max(1f, clock.HandThickness * 0.45f), new WorldColor(255, 232, 61, 72));
        drawing.FillEllipse(cx, cy, Math.Max(3f, clock.HandThickness), Math.Max(3f, clock.HandThickness), ToColor(clock.HandColor));
    }

    /// <summary>
    /// Builds one string per character of ClockGlyphChars in the same order, so index i names the
    /// same glyph in both arrays.
    /// </summary>
    private static string[] BuildClockGlyphStrings()
    {
        string[] strings = new string[ClockGlyphChars.Length];
        for (int i = 0; i < strings.Length; i++) strings[i] = ClockGlyphChars[i].ToString();
        return strings;
    }

    /// <summary>
    /// Draws the time one glyph at a time. Each glyph is measured once at 64 px inside a 1024x256
    /// box, and its metrics are cached per item, font family, weight and style. The whole string is
    /// then scaled to fit the content rect and centred in it.
    /// </summary>
    private void DrawDigitalClockText(CanvasDrawingSession drawing, WorldClockItemState clock, string value, Rect content)
    {
        Rect glyphBounds = new(0, 0, 1024, 256);
        var metricKey = (clock.ItemId, clock.FontFamily, clock.FontWeight, clock.FontStyle);
        // A new metrics array is all zero. A slot with width 0 means that glyph has not been
        // measured yet.
        if (!clockGlyphMetrics.TryGetValue(metricKey, out var metrics))
        {
            metrics = new Rect[ClockGlyphChars.Length];
            clockGlyphMetrics[metricKey] = metrics;
        }
        // clockGlyphIndices is a scratch list shared across calls. It is cleared first so it holds
        // only the glyphs of this value.
        clockGlyphIndices.Clear();
        double width = 0; double height = 64.0;
        foreach (char ch in value)
        {
            // A character missing from ClockGlyphChars is drawn as the last glyph in the table.
            int i = ClockGlyphChars.IndexOf(ch); if (i < 0) i = ClockGlyphChars.Length - 1;
            if (metrics[i].Width <= 0)
            {
                Rect ink = ClockGlyphLayout(drawing, clock, i, 64f, glyphBounds).LayoutBounds;
                // The advance is at least 12.8, or 21.76 for a space, so narrow or inkless glyphs
                // still take up room. The height is never below 64.
                double advance = Math.Max(ch == ' ' ? 21.76 : 12.8, ink.Width);
                metrics[i] = new Rect(0, 0, advance, Math.Max(64.0, ink.Height));
            }
            clockGlyphIndices.Add(i);
            width += metrics[i].Width;
            height = Math.Max(height, metrics[i].Height);
        }
        // Every advance is at least 12.8 and the height starts at 64, so this return only happens
        // for an empty value.
        if (width <= 0 || height <= 0) return;
        // The cap of 2.34375 keeps the 64 px glyphs from growing past 150 px. For example, with a
        // 300x100 content rect and a 200x64 string, the scale is min(1.5, 1.5625) = 1.5.
        float scale = (float)Math.Min(2.34375, Math.Min(content.Width / width, content.Height / height));
        scale = Math.Clamp(scale, 0.05f, 8f);
        double x = content.X + (content.Width - width * scale) / 2.0;
        double y = content.Y + (content.Height - height * scale) / 2.0;
        Color color = ToColor(clock.TextColor);
        for (int n = 0; n < clockGlyphIndices.Count; n++)
        {
            int i = clockGlyphIndices[n];
            // The same key and parameters as the measuring call are used here, so drawing reuses
            // the measured layout for each glyph.
            CanvasTextLayout layout = ClockGlyphLayout(drawing, clock, i, 64f, glyphBounds);
            DrawScaledTextLayout(drawing, layout, scale, x, y, color, clock);
            x += metrics[i].Width * scale;
        }
    }

    private CanvasTextLayout ClockGlyphLayout(CanvasDrawingSession drawing, WorldClockItemState clock, int index, float fontSize, Rect bounds)
    {
        return GetWrappedTextLayout(drawing, new TextLayoutKey("clock-glyph", clock.ItemId, index), ClockGlyphStrings[index], bounds, clock.FontFamily, fontSize, clock.FontWeight, clock.FontStyle,
            CanvasWordWrapping.NoWrap, CanvasHorizontalAlignment.Left, CanvasVerticalAlignment.Top, false);
    }

    /// <summary>
    /// A cycle of 0 to 1 is one full turn, starting at 12 o'clock and turning clockwise because
    /// screen y points down. A cycle of 0.25 gives angle 0, which points right at 3 o'clock.
    /// </summary>
    private static void DrawClockHand(CanvasDrawingSession drawing, float cx, float cy, float length, float cycle, float width, WorldColor color)
    {
        float angle = cycle * MathF.PI * 2f - MathF.PI / 2f;
        drawing.DrawLine(cx, cy, cx + MathF.Cos(angle) * length, cy + MathF.Sin(angle) * length, ToColor(color), width);
    }

    /// <summary>
    /// The caller supplies the already formatted value. The starting font size is half the height,
    /// clamped to 24–128, and is fitted to a single line inside the padded content rect.
    /// </summary>
    private void DrawTimer(CanvasDrawingSession drawing, WorldTimerItemState timer, string value)
    {
        Rect bounds = new(timer.X, timer.Y, timer.Width, timer.Height);
        drawing.FillRoundedRectangle(bounds, 18f, 18f, ToColor(timer.BackgroundColor));
        Rect content = new(bounds.X + 12.0, bounds.Y + 6.0, Math.Max(1.0, bounds.Width - 24.0), Math.Max(1.0, bounds.Height - 12.0));
        CanvasTextLayout layout = GetFittedSingleLineTextLayout(
            drawing, new TextLayoutKey("timer", timer.ItemId, 0),
            value, content, timer.FontFamily, (float)Math.Clamp(bounds.Height * 0.5, 24.0, 128.0), timer.FontWeight, timer.FontStyle);
        DrawFontTextLayout(
            drawing, layout, (float)content.X, (float)content.Y,
            ToColor(timer.TextColor), timer);
    }

    /// <summary>
    /// The background is always filled, even when the value is blank. Padding is 8% of each side,
    /// capped at 16 horizontally and 8 vertically. Callers may override both colours.
    /// </summary>
    private void DrawTextItem(CanvasDrawingSession drawing, WorldTextItemState item, string value, float heightFactor,
        Color? textColor = null, Color? backgroundColor = null)
    {
        Rect bounds = new(item.X, item.Y, item.Width, item.Height);
        drawing.FillRoundedRectangle(bounds, 16f, 16f, backgroundColor ?? ToColor(item.BackgroundColor));
        if (string.IsNullOrWhiteSpace(value)) return;
        double padX = Math.Min(16.0, bounds.Width * 0.08);
        double padY = Math.Min(8.0, bounds.Height * 0.08);
        Rect content = new(bounds.X + padX, bounds.Y + padY, Math.Max(1.0, bounds.Width - padX * 2), Math.Max(1.0, bounds.Height - padY * 2));
        // For example, a height of 100 with a factor of 0.42 gives a size of 42; the result is
        // kept within 18–94.
        float fontSize = (float)Math.Clamp(bounds.Height * heightFactor, 18.0, 94.0);
        CanvasTextLayout layout = GetFittedSingleLineTextLayout(
            drawing, new TextLayoutKey("title", item.ItemId, 0),
            value, content, item.FontFamily, fontSize, item.FontWeight, item.FontStyle);
        Rect visualInk = OffsetInk(GetTextInk(layout), content.X, content.Y, 1.0);
        // BeginTextClip is called only when NeedsTextClip returns true. The using ends that clip
        // when the method returns, after the text is drawn.
        using var clip = NeedsTextClip(drawing, bounds, visualInk, item)
            ? BeginTextClip(drawing, bounds)
            : default;
        DrawFontTextLayout(
            drawing, layout, (float)content.X, (float)content.Y,
            textColor ?? ToColor(item.TextColor), item);
    }

    /// <summary>
    /// Formats the tempo text from the shared WorldBeatClock and draws it as a text item. While
    /// flashing is on and a beat phase is available, the text and background colours are pulled
    /// toward their flash colours.
    /// </summary>
    private void DrawBpm(CanvasDrawingSession drawing, WorldBpmItemState item, long unixNowMs)
    {
        string value = WorldBpmItemState.DisplayValue(
            WorldBeatClock.Bpm,
            WorldBeatClock.IsPlaying,
            WorldBeatClock.HasTempo,
            item.ShowLabel);
        Color textColor = ToColor(item.TextColor);
        Color backgroundColor = ToColor(item.BackgroundColor);
        if ((item.BeatFlash || item.BackgroundFlash) &&
            WorldBeatClock.TryCyclePhase(unixNowMs, 1f, out float beat))
        {
            // (1 − phase)^4 gives a sharp flash that fades fast. A phase of 0 gives 1, a phase of
            // 0.5 gives 0.0625, and a phase near 1 gives nearly 0.
            float amount = MathF.Pow(1f - beat, 4f);
            if (item.BeatFlash) textColor = BlendColor(textColor, ToColor(item.FlashColor), amount);
            if (item.BackgroundFlash) backgroundColor = BlendColor(backgroundColor, ToColor(item.BackgroundFlashColor), amount);
        }
        DrawTextItem(drawing, item, value, 0.42f, textColor, backgroundColor);
    }

    /// <summary>
    /// Interpolates each channel linearly. The clamp keeps results within 0–255, and the byte cast
    /// truncates, so blending R 0 toward 255 at 0.5 gives 127.
    /// </summary>
    private static Color BlendColor(Color from, Color to, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        return Color.FromArgb(
            (byte)(from.A + (to.A - from.A) * amount),
            (byte)(from.R + (to.R - from.R) * amount),
            (byte)(from.G + (to.G - from.G) * amount),
            (byte)(from.B + (to.B - from.B) * amount));
    }

    private void DrawLyrics(CanvasDrawingSession drawing, WorldLyricsItemState item, WorldDynamicItemContext context)
    {
        Rect bounds = new(item.X, item.Y, item.Width, item.Height);
        drawing.FillRoundedRectangle(bounds, 18f, 18f, ToColor(item.BackgroundColor));
        // Only the background shows while playback is not active.
        if (!context.PlaybackActive) return;
        // When the next line is shown, the current line gets the top 62% of the height and the
        // next line gets the rest.
        double currentHeight = item.ShowNextLyrics ? bounds.Height * 0.62 : bounds.Height;
        string current = context.CurrentLyrics;
        if (!string.IsNullOrEmpty(current))
        {
            Rect currentRect = new(bounds.X + 20.0, bounds.Y + 12.0, Math.Max(1.0, bounds.Width - 40.0), Math.Max(1.0, currentHeight - 16.0));
            var layout = GetWrappedTextLayout(drawing, new TextLayoutKey("lyrics-current", item.ItemId, 0), current,
                currentRect, item.FontFamily, (float)Math.Clamp(bounds.Height * 0.20, 20.0, 70.0), item.FontWeight, item.FontStyle, CanvasWordWrapping.Wrap, CanvasHorizontalAlignment.Center, CanvasVerticalAlignment.Center);
            DrawFontTextLayout(drawing, layout, (float)currentRect.X, (float)currentRect.Y, ToColor(item.TextColor), item);
        }
        if (!item.ShowNextLyrics) return;
        string next = context.NextLyrics;
        // The countdown is prefixed with two spaces. Trimming means an empty next line leaves just
        // the countdown.
        if (!string.IsNullOrWhiteSpace(context.NextCountdown)) next = (context.NextCountdown + "  " + next).Trim();
        if (string.IsNullOrWhiteSpace(next)) return;
        Rect nextRect = new(bounds.X + 26.0, bounds.Y + currentHeight, Math.Max(1.0, bounds.Width - 52.0), Math.Max(1.0, bounds.Height - currentHeight - 10.0));
        var nextLayout = GetWrappedTextLayout(drawing, new TextLayoutKey("lyrics-next", item.ItemId, 0), next,
            nextRect, item.FontFamily, (float)Math.Clamp(bounds.Height * 0.11, 14.0, 42.0), item.FontWeight, item.FontStyle, CanvasWordWrapping.Wrap, CanvasHorizontalAlignment.Center, CanvasVerticalAlignment.Center);
        // The alpha of the next line is capped at 216 so it draws no more opaque than that, below
        // the current line.
        DrawFontTextLayout(drawing, nextLayout, (float)nextRect.X, (float)nextRect.Y,
            Color.FromArgb((byte)Math.Min(216, (int)item.TextColor.A), item.TextColor.R, item.TextColor.G, item.TextColor.B), item);
    }

    /// <summary>
    /// Chooses the font size and alignment, then either scrolls the text on one row or wraps it.
    /// Wrapping uses a size held by HoldLayoutText, scaled to the current size. Overflow mode may
    /// run past the content rect; the other modes clip when needed.
    /// </summary>
    private void DrawLayoutText(CanvasDrawingSession drawing, WorldLayoutTextItemState item, string displayText, long unixNowMs)
    {
        Rect bounds = new(item.X, item.Y, item.Width, item.Height);
        drawing.FillRoundedRectangle(bounds, 16f, 16f, ToColor(item.BackgroundColor));
        if (string.IsNullOrEmpty(displayText)) return;
        Rect content = new(bounds.X + 18.0, bounds.Y + 12.0, Math.Max(1.0, bounds.Width - 36.0), Math.Max(1.0, bounds.Height - 24.0));
        // Auto size is 32% of the height, clamped to 16–120. A manual FontSize is clamped to
        // 8–512.
        float fontSize = item.AutoFontSize
            ? (float)Math.Clamp(bounds.Height * 0.32, 16.0, 120.0)
            : Math.Clamp(item.FontSize, 8f, 512f);
        CanvasHorizontalAlignment horizontal = item.HorizontalAlignment switch
        {
            WorldItemTextHorizontalAlignment.Left => CanvasHorizontalAlignment.Left,
            WorldItemTextHorizontalAlignment.Right => CanvasHorizontalAlignment.Right,
            _ => CanvasHorizontalAlignment.Center
        };
        CanvasVerticalAlignment vertical = item.VerticalAlignment switch
        {
            WorldItemTextVerticalAlignment.Top => CanvasVerticalAlignment.Top,
            WorldItemTextVerticalAlignment.Bottom => CanvasVerticalAlignment.Bottom,
            _ => CanvasVerticalAlignment.Center
        };
        // Shrink overflow always wins over scrolling.
        if (item.ScrollEnabled && item.Overflow != WorldItemTextOverflow.Shrink)
        {
            DrawScrollingLayoutText(drawing, item, displayText, content, fontSize, horizontal, vertical, unixNowMs);
            return;
        }
        var heldLayout = HoldLayoutText(item.ItemId, fontSize, content.Width, content.Height, unixNowMs);
        // The layout is built at the held font size and scaled to the current one. With a held
        // size of 40 and a current size of 48, text draws at 1.2x until the hold rebuilds.
        float sceneScale = Math.Clamp(fontSize / heldLayout.FontSize, 0.05f, 8f);
        bool shrink = item.AutoFontSize || item.Overflow == WorldItemTextOverflow.Shrink;
        if (item.Overflow == WorldItemTextOverflow.Overflow && !shrink)
        {
            // The layout box is 8192 tall and top-aligned, and the text is limited to about three
            // scene heights. The vertical position is then computed from the scaled ink rather
            // than by the layout.
            Rect visibleRect = new(0, 0, heldLayout.Width, 8192.0);
            string wrapped = WorldTextSafety.LimitLayoutTextBlock(displayText, heldLayout.Width, sceneCanvas.SceneHeight * 3.0, heldLayout.FontSize, item.VerticalAlignment);
            var visibleLayout = GetWrappedTextLayout(drawing, new TextLayoutKey("layout-text", item.ItemId, 0), wrapped,
                visibleRect, item.FontFamily, heldLayout.FontSize, item.FontWeight, item.FontStyle, CanvasWordWrapping.Wrap, horizontal, CanvasVerticalAlignment.Top);
            Rect inkOfVisible = GetTextInk(visibleLayout);
            Rect scaledInkOfVisible = new(inkOfVisible.X * sceneScale, inkOfVisible.Y * sceneScale, inkOfVisible.Width * sceneScale, inkOfVisible.Height * sceneScale);
            double visibleOriginY = VerticalTextOrigin(content, scaledInkOfVisible, item.VerticalAlignment);
            // The origin is kept within a band about one scene height around the content rect, so
            // the drawn block stays near the item.
            visibleOriginY = Math.Clamp(visibleOriginY,
                Math.Min(-sceneCanvas.SceneHeight, content.Y - sceneCanvas.SceneHeight),
                Math.Max(sceneCanvas.SceneHeight * 2.0, content.Bottom + sceneCanvas.SceneHeight));
            ReportExtremeTextBlock(item, wrapped, content, fontSize, visibleLayout, visibleOriginY);
            DrawScaledTextLayout(drawing, visibleLayout, sceneScale, content.X, visibleOriginY, ToColor(item.TextColor), item);
            return;
        }
        Rect layoutRect = new(0, 0, heldLayout.Width, heldLayout.Height);
        // Shrink mode passes the full text, because the layout is asked to shrink it. Otherwise
        // the text is cut to about six box heights, or one scene height if that is larger.
        string displayTextForLayout = shrink ? displayText : WorldTextSafety.LimitLayoutTextBlock(displayText, heldLayout.Width, Math.Max(heldLayout.Height * 6.0, sceneCanvas.SceneHeight), heldLayout.FontSize, item.VerticalAlignment);
        var layout = GetWrappedTextLayout(drawing, new TextLayoutKey("layout-text", item.ItemId, 0), displayTextForLayout,
            layoutRect, item.FontFamily, heldLayout.FontSize, item.FontWeight, item.FontStyle, CanvasWordWrapping.Wrap, horizontal, vertical, shrink);
        ReportExtremeTextBlock(item, displayTextForLayout, content, fontSize, layout, content.Y);
        Rect ink = OffsetInk(GetTextInk(layout), content.X, content.Y, sceneScale);
        using var clip = NeedsTextClip(drawing, content, ink, item)
            ? BeginTextClip(drawing, content)
            : default;
        DrawScaledTextLayout(drawing, layout, sceneScale, content.X, content.Y, ToColor(item.TextColor), item);
    }

    // Size changes settle before the layout is rebuilt; a large stretch against
    // the built size rebuilds at once.
    private (float FontSize, double Width, double Height) HoldLayoutText(string itemId, float fontSize, double width, double height, long nowMs)
    {
        // A size counts as stretched when either value is about zero or their ratio goes past
        // LayoutTextMaxStretch in either direction.
        bool Stretched(double built, double now) =>
            built <= 0.01 || now <= 0.01 || now / built > LayoutTextMaxStretch || now / built < 1.0 / LayoutTextMaxStretch;
        // Sets both the built and the requested sizes and restarts the timer, so a rebuilt hold
        // starts out unchanged.
        void Rebuild(WorldSceneRenderer.LayoutTextHold hold, float f, double w, double h, long t)
        {
            hold.FontSize = f; hold.Width = w; hold.Height = h;
            hold.RequestedFontSize = f; hold.RequestedWidth = w; hold.RequestedHeight = h;
            hold.ChangedAtMs = t;
        }
        // A missing hold, or one with no font size, is built at once at the requested size.
        if (!layoutTextHolds.TryGetValue(itemId, out var hold) || hold.FontSize <= 0f)
        {
            hold = new WorldSceneRenderer.LayoutTextHold();
            layoutTextHolds[itemId] = hold;
            Rebuild(hold, fontSize, width, height, nowMs);
            return (hold.FontSize, hold.Width, hold.Height);
        }
        // The comparison is against the last requested size, not the built one. A resize that
        // changes every frame keeps resetting ChangedAtMs, and the built size stays put.
        bool unchanged = Math.Abs(hold.RequestedFontSize - fontSize) < 0.01 &&
                         Math.Abs(hold.RequestedWidth - width) < 0.01 &&
                         Math.Abs(hold.RequestedHeight - height) < 0.01;
        if (!unchanged)
        {
            hold.RequestedFontSize = fontSize;
            hold.RequestedWidth = width;
            hold.RequestedHeight = height;
            hold.ChangedAtMs = nowMs;
        }
        // A rebuild waits until the same request has arrived again at least LayoutTextSettleMs
        // after it first appeared.
        bool settled = unchanged && nowMs - hold.ChangedAtMs >= LayoutTextSettleMs;
        bool stretched = Stretched(hold.FontSize, fontSize) ||
                         Stretched(hold.Width, width) ||
                         Stretched(hold.Height, height);
        if (settled || stretched) Rebuild(hold, fontSize, width, height, nowMs);
        return (hold.FontSize, hold.Width, hold.Height);
    }

    /// <summary>
    /// Records a diagnostic when a layout block is far outside its box. That means ink taller than
    /// 8x the content or 2x the scene, ink Y beyond one scene height, or an origin moved more than
    /// one scene height from the content top.
    /// </summary>
    private void ReportExtremeTextBlock(WorldLayoutTextItemState item, string displayText, Windows.Foundation.Rect contentBounds, float fontSize, Microsoft.Graphics.Canvas.Text.CanvasTextLayout layout, double originY)
    {
        const double HardCases = 8.0, HardScene = 2.0;
        Rect ink = GetTextInk(layout);
        if (!(ink.Height > Math.Max(contentBounds.Height * HardCases, sceneCanvas.SceneHeight * HardScene) ||
            Math.Abs(ink.Y) > sceneCanvas.SceneHeight ||
            Math.Abs(originY - contentBounds.Y) > sceneCanvas.SceneHeight))
        {
            // Dropping the item once it is back within range lets a later extreme case be recorded
            // again.
            reportedExtremeTextBlocks.Remove(item.ItemId);
            return;
        }
        // HashSet.Add returns false for an item already reported, so each extreme episode is
        // recorded once.
        if (!reportedExtremeTextBlocks.Add(item.ItemId)) return;
        const string label = "text-bounds-warning";
        RenderDiagnostics.Record(
            label,
            "文字の描画範囲が大きい状態です（クラッシュを示す記録ではありません）: item=" + item.ItemId + " " +
            "overflow=" + item.Overflow + " valign=" + item.VerticalAlignment + " scroll=" + item.ScrollEnabled + " " +
            "rect=" + item.Width.ToString("0") + "x" + item.Height.ToString("0") + " box=" + contentBounds.Width.ToString("0") + "x" + contentBounds.Height.ToString("0") + " " +
            "font=" + fontSize.ToString("0.0") + " chars=" + displayText.Length + " " +
            "ink=(" + ink.X.ToString("0") + "," + ink.Y.ToString("0") + ") " + ink.Width.ToString("0") + "x" + ink.Height.ToString("0") + " originY=" + originY.ToString("0") + " " +
            "outline=" + (item.OutlineEnabled ? item.OutlineThickness.ToString("0.0", CultureInfo.InvariantCulture) : "off") + " drawTop=" + (originY + ink.Y).ToString("0") + " drawBottom=" + (originY + ink.Y + ink.Height).ToString("0"));
    }

    private void DrawScrollingLayoutText(CanvasDrawingSession drawing, WorldLayoutTextItemState item, string displayText, Rect contentBounds, float fontSize, CanvasHorizontalAlignment horizontal, CanvasVerticalAlignment vertical, long unixNowMs)
    {
        // Line breaks become ideographic spaces so the text scrolls as one row.
        string fixedText = displayText
            .Replace("\r\n", "\u3000", StringComparison.Ordinal)
            .Replace('\r', '\u3000')
            .Replace('\n', '\u3000');
        // The row box allows 128 per character and at least 8 characters, plus 2 extra. Ten
        // characters give 12*128 = 1536, and the width is capped at 65536.
        double rowWidth = 64f * Math.Max(8, fixedText.Length + 2) * 2.0;
        Rect rowRect = new(0, 0, Math.Min(65536.0, rowWidth), 192.0);
        var rowLayout = GetWrappedTextLayout(drawing, new TextLayoutKey("layout-text-scroll", item.ItemId, 0), fixedText, rowRect,
            item.FontFamily, 64f, item.FontWeight, item.FontStyle, CanvasWordWrapping.NoWrap, CanvasHorizontalAlignment.Left, CanvasVerticalAlignment.Top, false);
        // The row is always laid out at 64 px, and the item's font size becomes a scale factor. A
        // font size of 32 gives 0.5.
        float scrollScale = Math.Clamp(fontSize / 64f, 0.05f, 8f);
        Rect rowInk = GetTextInk(rowLayout);
        Rect scaledRowInk = new(rowInk.X * scrollScale, rowInk.Y * scrollScale, rowInk.Width * scrollScale, rowInk.Height * scrollScale);
        double rowY = VerticalTextOrigin(contentBounds, scaledRowInk, item.VerticalAlignment);
        Color color = ToColor(item.TextColor);
        // A row that fits is placed once by its ink edge according to the horizontal alignment. It
        // does not move, and it is clipped only if needed.
        if (scaledRowInk.Width <= contentBounds.Width)
        {
            double referenceX = item.HorizontalAlignment switch
            {
                WorldItemTextHorizontalAlignment.Left => contentBounds.X,
                WorldItemTextHorizontalAlignment.Right => contentBounds.Right - scaledRowInk.Width,
                _ => contentBounds.X + (contentBounds.Width - scaledRowInk.Width) / 2.0
            };
            // Subtracting the scaled ink X puts the visible ink, not the layout origin, on the
            // reference point.
            Rect drawnInk = OffsetInk(rowInk, referenceX - scaledRowInk.X, rowY, scrollScale);
            using var clip = NeedsTextClip(drawing, contentBounds, drawnInk, item)
                ? BeginTextClip(drawing, contentBounds)
                : default;
            DrawScaledTextLayout(drawing, rowLayout, scrollScale, referenceX - scaledRowInk.X, rowY, color, item);
            return;
        }

        // An overflowing row is always clipped to the content rect. Copies are tiled one block
        // apart, where a block is the ink width plus a gap of at least 48 or 2.2x the font size.
        using var strip = BeginTextClip(drawing, contentBounds);
        double gap = Math.Max(48.0, fontSize * 2.2);
        double block = Math.Max(1.0, scaledRowInk.Width + gap);
        // The offset is time in seconds times ScrollSpeed, wrapped by the block width. At 100 per
        // second with a block of 500, 12.3 s gives 1230 % 500 = 230.
        double phase = unixNowMs / 1000.0 * item.ScrollSpeed % block;
        double startX = contentBounds.X - phase;
        // Copies are drawn from the phase-shifted start until they pass the right edge, so the
        // strip stays filled while it moves.
        for (double x = startX; x < contentBounds.Right; x += block)
            DrawScaledTextLayout(drawing, rowLayout, scrollScale, x - scaledRowInk.X, rowY, color, item);
    }

    private void DrawScaledTextLayout(CanvasDrawingSession drawing, CanvasTextLayout layout, float scale, double x, double y, Color color, WorldFontItemState item)
    {
        Matrix3x2 old = drawing.Transform;
        // The matrix scales first, then translates, then applies the existing transform. The
        // layout origin lands at (x, y) in the current space, and the text is enlarged by scale.
        drawing.Transform = Matrix3x2.CreateScale(scale) * Matrix3x2.CreateTranslation((float)x, (float)y) * old;
        try
        {
            // Outline thickness is divided by the scale so it keeps its set width after scaling.
            // The 0.05 floor avoids dividing by zero.
            DrawFontTextLayout(drawing, layout, 0f, 0f, color, item, item.OutlineThickness / Math.Max(0.05f, scale));
        }
        finally { drawing.Transform = old; }
    }
}
