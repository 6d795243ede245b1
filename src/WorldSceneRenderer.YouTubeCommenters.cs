/*
 * Draws a list of YouTube commenter names in one of two modes. Credits mode scrolls the names
 * upward through the box as equal-height rows and fades them near the top and bottom edges. Fit
 * mode packs every name into the box at one shared scale and can make single names pulse with a
 * highlight colour. Fit mode caches estimated and measured widths and the computed placements in
 * youTubeCommentersFits, and recomputes the placements only when the measured count or the box
 * size changes. In both modes, any call that creates a new layout adds one to
 * youTubeNameLayoutsThisFrame, detected by comparing textLayoutMissCount before and after the
 * call.
 */
using System.Numerics;

using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;

using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

internal sealed partial class WorldSceneRenderer
{
        /// <summary>
        /// Stacks the names as rows one spacing tall, starting at box.Bottom minus the scroll
        /// offset, and draws only the rows that overlap the box.
        /// </summary>
        private void DrawYouTubeCommentersCredits(
            CanvasDrawingSession drawing,
            WorldYouTubeCommentersItemState item,
            IReadOnlyList<YouTubeCommenter> names, Rect box, float fontSize,
            Color textColor, long unixNowMs)
        {
            var spacing = WorldYouTubeCommentersLayout.CreditsRowHeight(fontSize, item.LineSpacing);
            var contentHeight = names.Count * spacing;
            // The clock starts when this item's names are first shown, not at the broadcast's
            // scheduled start time.
            var shownAt = YouTubeCreditsShownAt(item.ItemId, unixNowMs);
            var elapsedMs = item.CreditsElapsedMs(unixNowMs, shownAt);
            // A null elapsed time means there is nothing to show yet, so nothing is drawn.
            if (elapsedMs is null) return;
            // An image render without a clock yet starts one full pass in, so the names are on screen.
            if (renderingItemImage && shownAt == 0 && elapsedMs == 0)
                elapsedMs = (long)Math.Round(box.Height /
                    Math.Max(1, item.CreditsSpeed) * 1000);
            var offset = WorldYouTubeCommentersLayout.CreditsOffset(
                elapsedMs.Value, item.CreditsSpeed, contentHeight, box.Height);
            // With an offset of 0 the first row starts exactly at the bottom edge, out of sight.
            var firstTop = box.Bottom - offset;
            // Names wholly above the watch region are skipped outright rather than clipped row by row.
            var firstIndex = Math.Max(0,
                (int)Math.Floor((box.Y - firstTop) / spacing));
            // The fade band is 20% of the box height, capped at 1.5 rows. A 300-high box with
            // spacing 30 gives min(60, 45) = 45.
            var fadeBand = Math.Min(box.Height * 0.2, spacing * 1.5);

            // Only the held width is used here; it sets the width of each name's centred layout
            // rect.
            var (fixedFontSize, requiredNameWidth, _) = HoldLayoutText(
                item.ItemId, fontSize, box.Width, spacing, NowMsForHold());
            using var __clip = BeginTextClip(drawing, box);
            for (var i = firstIndex; i < names.Count; i++)
            {
                var top = firstTop + i * spacing;
                // Rows go downward in order, so once one starts at or below the bottom edge, all
                // later rows do too.
                if (top >= box.Bottom) break;
                var key = new TextLayoutKey("yt-cm-credit", names[i].Name, 0);
                // A name refused a layout this frame leaves an empty row; it does not shift the
                // rows after it.
                if (!CanMakeNameLayout(key)) continue;
                var misses = textLayoutMissCount;
                var layout = GetTrimmedSingleLineTextLayout(drawing,
                    key, names[i].Name,
                    new Rect(0, 0, requiredNameWidth, spacing),
                    item.FontFamily, fontSize, item.FontWeight, item.FontStyle,
                    CanvasHorizontalAlignment.Center);
                if (textLayoutMissCount != misses) youTubeNameLayoutsThisFrame++;
                var midY = top + spacing / 2;
                // Alpha is the row centre's distance to the nearer edge divided by the band. A
                // centre 20 inside the edge with a 45 band gives 0.44; a centre at or past the
                // edge gives 0.
                float alpha = fadeBand > 0
                    ? (float)Math.Clamp(Math.Min(midY - box.Y, box.Bottom - midY) / fadeBand, 0, 1)
                    : 1f;
                if (alpha <= 0.01f)
                {
                    continue;
                }
                DrawFontTextLayout(drawing, layout,
                    (float)box.X,
                    (float)top,
                    Fade(textColor, alpha), item);
            }
        }

        /// <summary>
        /// Uses cached widths to place every name once at 48-unit size, then scales the whole set
        /// to the box.
        /// </summary>
        private void DrawYouTubeCommentersFit(
            CanvasDrawingSession drawing,
            WorldYouTubeCommentersItemState item,
            IReadOnlyList<YouTubeCommenter> names, Rect box, Color textColor,
            long unixNowMs)
        {
            if (!youTubeCommentersFits.TryGetValue(item.ItemId, out var fit))
            {
                // At 32 cached items the whole cache is cleared, and every item goes back to
                // estimated widths.
                if (youTubeCommentersFits.Count >= 32)
                    youTubeCommentersFits.Clear();
                youTubeCommentersFits[item.ItemId] = fit = new();
            }
            var fontKey = HashCode.Combine(item.FontFamily, item.FontWeight, item.FontStyle);
            // A font change rebases every measured width, so the cache is keyed on the font spec
            // as well as on the name list.
            if (!ReferenceEquals(fit.Commenters, names) || fit.FontKey != fontKey)
            {
                fit.Commenters = names;
                fit.FontKey = fontKey;
                fit.Widths.Clear();
                fit.IsMeasured.Clear();
                for (var i = 0; i < names.Count; i++)
                {
                    // The estimate is text units times 48, the same size YouTubeFitNameLayout lays
                    // names out at.
                    fit.Widths.Add(WorldYouTubeRain.TextUnits(names[i].Name) * 48d);
                    fit.IsMeasured.Add(false);
                }
                // -1 never equals a real count, so the placements below are always recomputed
                // after a reset.
                fit.Measured = -1;
            }
            // Each name is measured at most once; CanMakeNameLayout caps how many new layouts a frame
            // may shape, so the estimated widths are replaced over a few frames.
            var measured = 0;
            for (var i = 0; i < names.Count; i++)
            {
                if (fit.IsMeasured[i]) { measured++; continue; }
                var key = new TextLayoutKey("yt-cm-fit", names[i].Name, 0);
                if (!CanMakeNameLayout(key)) continue;
                var layout = YouTubeFitNameLayout(drawing, key, names[i].Name, item);
                // Math.Max keeps each width at least 1 even for an empty layout.
                fit.Widths[i] = Math.Max(1, YouTubeLayoutWidth(layout));
                fit.IsMeasured[i] = true;
                measured++;
            }
            if (fit.Measured != measured || fit.BoxWidth != box.Width ||
                fit.BoxHeight != box.Height)
            {
                fit.Measured = measured;
                fit.BoxWidth = box.Width;
                fit.BoxHeight = box.Height;
                // Fit receives the widths, the box size and the placements list, and returns the
                // scale.
                fit.Scale = WorldYouTubeCommentersLayout.Fit(fit.Widths,
                    box.Width, box.Height, fit.Placements);
            }

            var scale = (float)fit.Scale;
            var highlight = ToColor(item.HighlightColor);
            var full = drawing.Transform;
            // With System.Numerics row vectors, scale applies first, then the move to the box,
            // then the existing transform, so placements are given in unscaled 48-unit space.
            var itemTransform = Matrix3x2.CreateScale(scale) *
                Matrix3x2.CreateTranslation((float)box.X, (float)box.Y) * full;
            // The twinkle pivots about the middle of a cell's line height.
            const float cellHeight = 62.4f;
            // The clip is opened before the transform changes, so it is set in the box's own
            // coordinates.
            using var __clip = BeginTextClip(drawing, box);
            drawing.Transform = itemTransform;
            foreach (var placement in fit.Placements)
            {
                // Placements left from a longer list, or for names not yet measured, are skipped.
                if (placement.Index >= names.Count || !fit.IsMeasured[placement.Index]) continue;
                var key = new TextLayoutKey("yt-cm-fit", names[placement.Index].Name, 0);
                var layout = YouTubeFitNameLayout(drawing, key,
                    names[placement.Index].Name, item);
                var glow = item.Twinkle
                    ? WorldYouTubeCommentersLayout.Twinkle(placement.Index, unixNowMs)
                    : 0;
                if (glow > 0.01)
                {
                    // The bounce scales about the cell's own centre.
                    var scaleAt = 1 + 0.12f * (float)glow;
                    var pivotX = (float)(placement.X + fit.Widths[placement.Index] / 2);
                    var pivotY = (float)placement.Y + cellHeight / 2;
                    // Moves the pivot to the origin, scales, moves it back, then applies the item
                    // transform.
                    drawing.Transform =
                        Matrix3x2.CreateTranslation(-pivotX, -pivotY) *
                        Matrix3x2.CreateScale(scaleAt) *
                        Matrix3x2.CreateTranslation(pivotX, pivotY) * itemTransform;
                    DrawFontTextLayout(drawing, layout,
                        (float)placement.X, (float)placement.Y,
                        Lerp(textColor, highlight, (float)glow), item);
                    drawing.Transform = itemTransform;
                }
                else
                {
                    DrawFontTextLayout(drawing, layout,
                        (float)placement.X, (float)placement.Y, textColor, item);
                }
            }
            // The transform is restored here, before the clip is released when the method returns.
            drawing.Transform = full;
        }

        /// <summary>
        /// Lays a name out unwrapped at a fixed 48 size. A 10-character name gets a rect 48 × 14 ×
        /// 1.3 = 873.6 wide, capped at 60000, and 62.4 high.
        /// </summary>
        private CanvasTextLayout YouTubeFitNameLayout(CanvasDrawingSession drawing,
            TextLayoutKey key, string name, WorldYouTubeCommentersItemState item)
        {
            // A newly shaped layout counts toward the frame's name-layout cap.
            var misses = textLayoutMissCount;
            var layout = GetWrappedTextLayout(drawing, key, name,
                new Rect(0, 0,
                    Math.Min(60000d,
                        48f * (name.Length + 4) * 1.3),
                    48 * 1.3),
                item.FontFamily, 48f,
                item.FontWeight, item.FontStyle,
                CanvasWordWrapping.NoWrap, CanvasHorizontalAlignment.Left,
                CanvasVerticalAlignment.Center, false);
            if (textLayoutMissCount != misses) youTubeNameLayoutsThisFrame++;
            return layout;
        }

        /// <summary>
        /// Blends each channel, including alpha, after clamping t to 0 to 1. With R going from 0 to
        /// 255 at t = 0.5, 127.5 rounds to even and gives 128.
        /// </summary>
        private static Color Lerp(Color a, Color b, float t)
        {
            t = Math.Clamp(t, 0f, 1f);
            return Color.FromArgb(
                (byte)Math.Round(a.A + (b.A - a.A) * t),
                (byte)Math.Round(a.R + (b.R - a.R) * t),
                (byte)Math.Round(a.G + (b.G - a.G) * t),
                (byte)Math.Round(a.B + (b.B - a.B) * t));
        }
}
