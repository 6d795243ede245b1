/*
 * Draws three kinds of world items through a Win2D drawing session: a spinning roulette wheel with
 * labels and a result card, a scrolling setlist with a pulsing highlighted entry, and filled or
 * outlined shapes. Roulette wedge and needle geometry is cached per item id in rouletteCache and
 * rebuilt only when the cell count or the half-pixel-snapped radius changes. Every lookup stamps
 * the entry with textLayoutFrame, so TrimRouletteCache can retire entries left unused for over 900
 * frames. Roulette drawing composes its rotations on top of the caller's transform and restores it
 * afterwards. Setlist scroll and marquee timing persist between frames in setlistMotions, updated
 * by SetlistMotionFor before the offsets are computed.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI;
using WinRT;

namespace PribeZa;

internal sealed partial class WorldSceneRenderer : IDisposable
{
  /// <summary>
  /// Paints the background, rim, wedges, separators, labels, hub and needle, in that order, so each
  /// layer covers the one before it. When the wheel has spun and 11000 ms or more have passed, it
  /// also marks the wedge under the needle and draws the result card.
  /// </summary>
  private void DrawRoulette(CanvasDrawingSession drawing, WorldRouletteItemState roulette, long unixNowMs)
  {
    var rect = new Rect(roulette.X, roulette.Y, roulette.Width, roulette.Height);
    if (roulette.BackgroundColor.A > 0)
    {
      drawing.FillRoundedRectangle(rect, 18, 18, ToColor(roulette.BackgroundColor));
    }
    var diameter = Math.Min(rect.Width, rect.Height);
    var radiusF = (float)((diameter / 2.0) * RouletteRadiusRatio);
    // Wheels whose radius is under 4 are skipped, with only the background drawn.
    if (radiusF < 4)
    {
      return;
    }
    // The wheel centre sits 4% of the diameter below the rectangle's middle.
    var center = new Vector2((float)(rect.X + rect.Width / 2.0), (float)(rect.Y + rect.Height / 2.0 + diameter * 0.04));
    var cells = roulette.Cells;
    var cellDegrees = WorldRouletteMotion.CellDegrees(cells);
    var angle = roulette.AngleAt(unixNowMs);
    var elapsedMs = roulette.ElapsedMs(unixNowMs);
    var resultShowing = roulette.HasSpun && elapsedMs >= 11000L;
    // -1 matches no index, so the glow and outline steps below are skipped until a result shows.
    var winningIndex = resultShowing ? roulette.IndexUnderNeedle(unixNowMs) : -1;
    // Geometry is fetched before any transform change. It is built with its tip at the origin and
    // the wedge starting at 12 o'clock.
    var resources = RouletteResourcesOf(drawing, roulette.ItemId, cells, radiusF);

    // Saved so every step can compose onto the caller's transform, and the finally block can put
    // it back even if a draw call throws.
    var old = drawing.Transform;
    try
    {
      drawing.FillCircle(center, radiusF * 1.06f, RouletteRimColor);
      drawing.DrawCircle(center, radiusF * 1.045f, RouletteRimHighlight, MathF.Max(1f, radiusF * 0.012f));

      for (var index = 0; index < cells; index++)
      {
        // One cached wedge is reused for every cell by rotating it to angle + index * cellDegrees
        // about the centre. Because the rotation matrix is left of the translation, the wedge
        // rotates about its own origin before it moves to the centre.
        drawing.Transform = Rotation(angle + index * cellDegrees, center) * old;
        drawing.FillGeometry(resources.Wedge, ToColor(roulette.CellColor(index)));
        if (index == winningIndex)
        {
          // The glow is painted over the cell colour, so the cell stays visible beneath it.
          drawing.FillGeometry(resources.Wedge, RouletteWinGlow);
        }
      }

      // The separators are computed in absolute coordinates, so the wedge rotation must be cleared
      // first.
      drawing.Transform = old;
      var sepWidth = Math.Clamp(radiusF * 0.008f, 1f, 3f);
      for (var index = 0; index < cells; index++)
      {
        // Angles are measured clockwise from 12 o'clock, because x uses sin and y subtracts cos.
        // This matches the wedge's first edge. For example, 90° gives the point (center.X + r,
        // center.Y).
        var a = (angle + index * cellDegrees) * (Math.PI / 180.0);
        var p2 = new Vector2(
          center.X + (float)(Math.Sin(a) * radiusF),
          center.Y - (float)(Math.Cos(a) * radiusF));
        drawing.DrawLine(center, p2, RouletteSeparatorColor, sepWidth);
      }
      if (winningIndex >= 0)
      {
        // Outlines the winning wedge in the needle colour, on top of the separators.
        drawing.Transform = Rotation(angle + winningIndex * cellDegrees, center) * old;
        drawing.DrawGeometry(resources.Wedge, RouletteNeedleColor, MathF.Max(2f, radiusF * 0.02f));
        drawing.Transform = old;
      }

      DrawRouletteLabels(drawing, roulette, center, radiusF, angle, cellDegrees, old);

      drawing.FillCircle(center, radiusF * 0.13f, RouletteHubColor);
      drawing.FillCircle(center, radiusF * 0.07f, RouletteRimHighlight);

      // The needle's tip points downward, and it is moved to the top of the wheel (center.Y -
      // radius). That top point is the fixed position the wedges rotate past.
      drawing.Transform = Matrix3x2.CreateTranslation(center.X, center.Y - radiusF) * old;
      drawing.FillGeometry(resources.Needle, RouletteNeedleColor);
      drawing.DrawGeometry(resources.Needle, RouletteNeedleEdge, MathF.Max(1.5f, radiusF * 0.012f));
      drawing.Transform = old;

      if (resultShowing)
      {
        DrawRouletteResult(drawing, roulette, center, radiusF, elapsedMs - 11000L, unixNowMs, old);
      }
    }
    finally
    {
      drawing.Transform = old;
    }
  }

  /// <summary>
  /// The degrees are first passed through WorldRouletteMotion.Normalize and converted to radians.
  /// Rotation about the origin is then followed by translation to center, so geometry drawn around
  /// (0,0) ends up rotated about the wheel centre.
  /// </summary>
  private static Matrix3x2 Rotation(double degrees, Vector2 center) =>
    Matrix3x2.CreateRotation((float)(WorldRouletteMotion.Normalize(degrees) * (Math.PI / 180.0))) *
    Matrix3x2.CreateTranslation(center);

  /// <summary>
  /// Sizes one text box for all labels, then places each label at the middle angle of its wedge.
  /// Labels are radial (turned to run along the radius) for word modes or more than 16 cells;
  /// otherwise they stay upright.
  /// </summary>
  private void DrawRouletteLabels(CanvasDrawingSession drawing, WorldRouletteItemState roulette, Vector2 center, float radius, double angle, double cellDegrees, Matrix3x2 old)
  {
    var labels = roulette.Labels;
    var longLabels = WorldRouletteItemState.HasLongLabels(roulette.LabelMode);
    var wordLabels = WorldRouletteItemState.HasWordLabels(roulette.LabelMode);
    var radial = wordLabels || roulette.Cells > 16;
    var cellRadians = cellDegrees * (Math.PI / 180.0);
    // Longer label kinds sit nearer the hub, where there is more room along the radius.
    var labelRadius = radius * (longLabels ? 0.6f : wordLabels ? 0.68f : radial ? 0.72f : 0.74f);
    float boxWidth;
    float boxHeight;
    if (radial)
    {
      boxWidth = radius * (longLabels ? 0.62f : wordLabels ? 0.5f : 0.34f);
      // In radial mode the box height runs across the wedge, so it is set by the arc length at
      // labelRadius. The angle is capped at 90°, and the height is clamped between 4 and 0.3 *
      // radius.
      boxHeight = (float)Math.Clamp(labelRadius * Math.Min(cellRadians, Math.PI / 2.0) * 0.82, 4.0, Math.Max(4.0, radius * 0.3));
    }
    else
    {
      // In upright mode the arc length sets the width instead. For example, with radius 100, 45°
      // cells and no word labels, labelRadius is 74. The width is 74 * 0.785 * 0.9 ≈ 52.3, which
      // is within [4, 60], and the height is 24.
      boxWidth = (float)Math.Clamp(labelRadius * Math.Min(cellRadians, Math.PI / 2.0) * 0.9, 4.0, Math.Max(4.0, radius * 0.6));
      boxHeight = Math.Max(4f, radius * 0.24f);
    }
    var fontSize = Math.Max(4f, Math.Min(boxHeight * 0.82f, radius * (wordLabels ? 0.16f : 0.22f)));
    if (!radial)
    {
      // Continuing that example, the font size is min(24 * 0.82, 22) ≈ 19.7. The width cap of 52.3
      // * 0.8 ≈ 41.8 leaves it unchanged.
      fontSize = Math.Max(4f, Math.Min(fontSize, boxWidth * 0.8f));
    }
    var box = new Rect(0, 0, boxWidth, boxHeight);
    for (var index = 0; index < labels.Count; index++)
    {
      var label = labels[index];
      // Empty labels get neither a layout nor a draw call, but their cells keep their positions.
      if (label.Length == 0)
      {
        continue;
      }
      var layout = GetFittedSingleLineTextLayout(drawing, new TextLayoutKey("roulette", roulette.ItemId, index), label, box, roulette.FontFamily, fontSize, roulette.FontWeight, roulette.FontStyle);
      // The + 0.5 centres the label in its wedge rather than on the leading separator.
      var labelAngle = angle + (index + 0.5) * cellDegrees;
      var placement = radial
        ? Matrix3x2.CreateRotation(-MathF.PI / 2f) * Matrix3x2.CreateTranslation(0f, -labelRadius)
        : Matrix3x2.CreateTranslation(0f, -labelRadius);
      // Reading left to right: the box is centred on the origin, moved out to labelRadius above it
      // (turned -90° first when radial), rotated to the wedge's middle angle about the centre,
      // then placed under the caller's transform.
      drawing.Transform = Matrix3x2.CreateTranslation(-boxWidth / 2f, -boxHeight / 2f) * placement * Rotation(labelAngle, center) * old;
      DrawFontTextLayout(drawing, layout, 0f, 0f, ToColor(roulette.InkColor(index)), roulette);
    }
    drawing.Transform = old;
  }

  /// <summary>
  /// Draws the result card centred on the hub. It pops in over 400 ms after the stop, then holds at
  /// full size.
  /// </summary>
  private void DrawRouletteResult(CanvasDrawingSession drawing, WorldRouletteItemState roulette, Vector2 center, float radius, long sinceStopMs, long unixNowMs, Matrix3x2 old)
  {
    // A null result is treated as empty, and nothing is drawn for it.
    var label = roulette.ResultLabel(unixNowMs) ?? "";
    if (label.Length == 0)
    {
      return;
    }
    var progress = Math.Clamp(sinceStopMs / 400.0, 0.0, 1.0);
    // This easing curve runs from 0 at progress 0 to 1 at progress 1 and overshoots in between. At
    // progress 0.8 it is 1 - 0.0216 + 0.0681 ≈ 1.047, so the scale goes 0.55 → about 1.02 → 1.0.
    var eased = 1.0 + 2.70158 * Math.Pow(progress - 1.0, 3.0) + 1.70158 * Math.Pow(progress - 1.0, 2.0);
    var scale = (float)(0.55 + 0.45 * eased);
    var boxWidth = radius * 1.12f;
    var boxHeight = radius * 0.42f;
    var box = new Rect(-boxWidth / 2f, -boxHeight / 2f, boxWidth, boxHeight);
    drawing.Transform = Matrix3x2.CreateScale(scale) * Matrix3x2.CreateTranslation(center) * old;
    var corner = boxHeight * 0.3f;
    // A translucent black copy offset by (3, 5) acts as a drop shadow beneath the card.
    drawing.FillRoundedRectangle(new Rect(box.X + 3, box.Y + 5, box.Width, box.Height), corner, corner, Color.FromArgb(96, 0, 0, 0));
    drawing.FillRoundedRectangle(box, corner, corner, ToColor(roulette.ColorA));
    drawing.DrawRoundedRectangle(box, corner, corner, ToColor(roulette.ColorB), Math.Max(2f, radius * 0.03f));
    var textBox = new Rect(0, 0, boxWidth * RouletteRadiusRatio, boxHeight * 0.84);
    var layout = GetFittedSingleLineTextLayout(drawing, new TextLayoutKey("roulette-result", roulette.ItemId, 0), label, textBox, roulette.FontFamily, (float)(boxHeight * 0.7), roulette.FontWeight, roulette.FontStyle);
    // The text box is centred on the origin and then gets the same scale and centre translation as
    // the card, so the text grows with it.
    drawing.Transform = Matrix3x2.CreateTranslation((float)(-textBox.Width / 2.0), (float)(-textBox.Height / 2.0)) * Matrix3x2.CreateScale(scale) * Matrix3x2.CreateTranslation(center) * old;
    DrawFontTextLayout(drawing, layout, 0f, 0f, ToColor(roulette.AutoInk ? roulette.ColorB : roulette.TextColor), roulette);
    drawing.Transform = old;
  }

  /// <summary>
  /// Returns this item's cached geometry, creating the entry on first use. Entries are keyed by
  /// item id only, so one item's cell count and radius decide whether the cached shapes are reused.
  /// </summary>
  private RouletteResources RouletteResourcesOf(CanvasDrawingSession drawing, string itemId, int cells, float radius)
  {
    if (!rouletteCache.TryGetValue(itemId, out var resources))
    {
      resources = new RouletteResources();
      rouletteCache[itemId] = resources;
    }
    // Stamped on every call, including cache hits, so TrimRouletteCache sees the item as in use.
    resources.LastUsedFrame = textLayoutFrame;
    // Rounds to the nearest 0.5 so tiny size changes reuse the geometry. For example, 100.3 →
    // Round(200.6) = 201 → 100.5.
    var snappedRadius = MathF.Round(radius * 2f) / 2f;
    if (resources.Wedge != null && resources.Cells == cells && resources.Radius == snappedRadius)
    {
      return resources;
    }
    var creator = ShapeResourceCreator(drawing);
    // Old shapes are handed to RetireShape before being replaced, rather than dropped.
    if (resources.Wedge != null)
    {
      RetireShape(resources.Wedge);
    }
    if (resources.Needle != null)
    {
      RetireShape(resources.Needle);
    }
    resources.Wedge = CreateRouletteWedge(creator, cells, snappedRadius);
    resources.Needle = CreateRouletteNeedle(creator, snappedRadius);
    resources.Cells = cells;
    resources.Radius = snappedRadius;
    rouletteGeometryCreateCount += 2;
    return resources;
  }

  private static CanvasGeometry CreateRouletteWedge(ICanvasResourceCreator creator, int cells, float radius)
  {
    // Builds a pie slice from the origin: up to (0, -radius), then clockwise along the arc by one
    // cell's sweep. A large arc is used when the sweep exceeds 180°.
    var sweep = WorldRouletteMotion.CellDegrees(cells) * (Math.PI / 180.0);
    using var builder = new CanvasPathBuilder(creator);
    builder.BeginFigure(0f, 0f);
    builder.AddLine(0f, -radius);
    builder.AddArc(
      new Vector2((float)(Math.Sin(sweep) * radius), (float)(-Math.Cos(sweep) * radius)),
      radius,
      radius,
      0f,
      CanvasSweepDirection.Clockwise,
      sweep > Math.PI ? CanvasArcSize.Large : CanvasArcSize.Small);
    builder.EndFigure(CanvasFigureLoop.Closed);
    return CanvasGeometry.CreatePath(builder);
  }

  private static CanvasGeometry CreateRouletteNeedle(ICanvasResourceCreator creator, float radius)
  {
    // A triangle with a flat edge 0.12 * radius above the origin and its tip 0.16 * radius below.
    // Its width is 0.2 * radius.
    var halfWidth = radius * 0.1f;
    using var builder = new CanvasPathBuilder(creator);
    builder.BeginFigure(-halfWidth, -radius * 0.12f);
    builder.AddLine(halfWidth, -radius * 0.12f);
    builder.AddLine(0f, radius * 0.16f);
    builder.EndFigure(CanvasFigureLoop.Closed);
    return CanvasGeometry.CreatePath(builder);
  }

  private void TrimRouletteCache()
  {
    if (rouletteCache.Count == 0)
    {
      return;
    }
    List<string>? stale = null;
    foreach (var (itemId, resources) in rouletteCache)
    {
      // Entries untouched for more than 900 frames are retired. Their ids are collected and
      // removed after the loop, so the dictionary is not changed while it is being enumerated.
      if (textLayoutFrame - resources.LastUsedFrame > 900)
      {
        RetireRouletteResources(resources);
        (stale ??= new List<string>()).Add(itemId);
      }
    }
    if (stale == null)
    {
      return;
    }
    foreach (var itemId in stale)
    {
      rouletteCache.Remove(itemId);
    }
  }

  private void ClearRouletteCache()
  {
    foreach (var resources in rouletteCache.Values)
    {
      RetireRouletteResources(resources);
    }
    rouletteCache.Clear();
  }

  /// <summary>
  /// Setting both fields to null makes the next RouletteResourcesOf call rebuild the shapes,
  /// because that call checks Wedge for null.
  /// </summary>
  private void RetireRouletteResources(RouletteResources resources)
  {
    if (resources.Wedge != null)
    {
      RetireShape(resources.Wedge);
    }
    if (resources.Needle != null)
    {
      RetireShape(resources.Needle);
    }
    resources.Wedge = null;
    resources.Needle = null;
  }

  /// <summary>
  /// Returns the per-item scroll state. When the entry count, anchor or tour setting changes, it
  /// resets the scroll timer, starting from the currently shown offset.
  /// </summary>
  private SetlistMotionState SetlistMotionFor(WorldSetlistItemState item, int highlight, long nowMs)
  {
    if (!setlistMotions.TryGetValue(item.ItemId, out var motion))
    {
      // At 256 tracked items, the whole map is cleared rather than evicting a single entry.
      if (setlistMotions.Count >= 256)
      {
        setlistMotions.Clear();
      }
      setlistMotions[item.ItemId] = motion = new SetlistMotionState();
    }
    var count = item.Entries.Count;
    // The anchor is the highlighted index if there is one. Otherwise the previous anchor is kept
    // while the count is unchanged and the anchor is in range; if not, the last entry is used.
    var anchor = highlight >= 0
      ? highlight
      : motion.Count == count && motion.Anchor >= 0 && motion.Anchor < count ? motion.Anchor : count - 1;
    if (motion.Count != count || motion.Anchor != anchor || motion.Tour != item.AutoScrollTour)
    {
      motion.Count = count;
      motion.Anchor = anchor;
      motion.Tour = item.AutoScrollTour;
      motion.AnchorChangedMs = nowMs;
      // Starting from ShownOffset lets the scroll continue from where it visibly was, instead of
      // jumping.
      motion.FromOffset = motion.ShownOffset;
    }
    var current = highlight >= 0 ? item.Entries[highlight] : "";
    // A change in the highlighted text restarts CurrentSinceMs, which times the marquee in
    // DrawSetlistCurrent.
    if (!string.Equals(motion.Current, current, StringComparison.Ordinal))
    {
      motion.Current = current;
      motion.CurrentSinceMs = nowMs;
    }
    return motion;
  }

  private void DrawSetlist(CanvasDrawingSession drawing, WorldSetlistItemState item, long unixNowMs)
  {
    var rect = new Rect(item.X, item.Y, item.Width, item.Height);
    var corner = (float)Math.Clamp(Math.Min(rect.Width, rect.Height) * 0.08, 4.0, 20.0);
    drawing.FillRoundedRectangle(rect, corner, corner, ToColor(item.BackgroundColor));
    // Uses the beat clock's phase when one is available, and a time-based fallback phase
    // otherwise.
    var wave = WorldSetlistMotion.BeatWave(WorldBeatClock.TryBeatPhase(unixNowMs, out var beatPhase) ? beatPhase : WorldSetlistMotion.FallbackPhase(unixNowMs));
    // The border pulses only when beat flash is enabled and playback is active. Otherwise it stays
    // at full alpha.
    var borderAlpha = item.BorderBeatFlash && item.PlaybackActive ? wave : 1f;
    var fontSize = Math.Clamp(item.FontSize, 8f, 200f);
    var padX = Math.Min(16.0, rect.Width * 0.06);
    var padY = Math.Min(10.0, rect.Height * 0.04);
    double lineHeight = fontSize * 1.4f;
    var layoutWidth = HoldLayoutText(item.ItemId, fontSize, Math.Max(1.0, rect.Width - padX * 2.0), lineHeight, unixNowMs).Item2;
    var top = rect.Y;
    if (item.HasTitle)
    {
      var titleHeight = Math.Min(rect.Height, fontSize * 1.5 + 4.0);
      var titleBand = new Rect(rect.X, rect.Y, rect.Width, titleHeight);
      // The title band is drawn by filling the whole rounded rectangle clipped to the band, so the
      // band keeps the top rounded corners.
      using (BeginTextClip(drawing, titleBand))
      {
        drawing.FillRoundedRectangle(rect, corner, corner, Fade(ToColor(item.BorderColor), borderAlpha));
      }
      var titleRect = new Rect(rect.X + padX, rect.Y, Math.Max(1.0, rect.Width - padX * 2.0), titleHeight);
      var titleLayout = GetTrimmedSingleLineTextLayout(drawing, new TextLayoutKey("setlist-title", item.ItemId, 0), item.Title, new Rect(0, 0, layoutWidth, titleHeight), item.FontFamily, fontSize, item.FontWeight, item.FontStyle, CanvasHorizontalAlignment.Center);
      // The title is drawn in the background colour at full alpha, on top of the border-coloured
      // band.
      var titleColor = Color.FromArgb(255, item.BackgroundColor.R, item.BackgroundColor.G, item.BackgroundColor.B);
      var titleInk = OffsetInk(GetTextInk(titleLayout), titleRect.X, titleRect.Y, 1.0);
      using (NeedsTextClip(drawing, titleRect, titleInk, item) ? BeginTextClip(drawing, titleRect) : default)
      {
        drawing.DrawTextLayout(titleLayout, (float)titleRect.X, (float)titleRect.Y, titleColor);
      }
      top += titleHeight;
    }
    var list = new Rect(rect.X + padX, top + padY, Math.Max(0.0, rect.Width - padX * 2.0), Math.Max(0.0, rect.Bottom - top - padY * 2.0));
    var count = item.Entries.Count;
    var highlight = item.HighlightIndex;
    var motion = SetlistMotionFor(item, highlight, unixNowMs);
    if (count > 0 && list.Width >= 1 && list.Height >= 1)
    {
      // Positive when the entries are taller than the list area. For example, 10 lines of 28 in a
      // height of 200 give an overflow of 80.
      var overflow = count * lineHeight - list.Height;
      var anchorOffset = WorldSetlistMotion.AnchorOffset(motion.Anchor, lineHeight, list.Height, overflow);
      var offset = WorldSetlistMotion.ScrollOffset(
        double.IsNaN(motion.FromOffset) ? anchorOffset : motion.FromOffset,
        anchorOffset,
        overflow,
        item.ScrollSpeed,
        (unixNowMs - motion.AnchorChangedMs) / 1000.0,
        item.AutoScrollTour);
      motion.ShownOffset = offset;
      using (overflow > 0 ? BeginTextClip(drawing, list) : default)
      {
        // Only lines that intersect the visible window are drawn. With an offset of 50, a line
        // height of 28 and a list height of 100, first = 1 and last = min(count - 1, 6).
        var first = Math.Max(0, (int)Math.Floor(offset / lineHeight));
        var last = Math.Min(count - 1, (int)Math.Ceiling((offset + list.Height) / lineHeight));
        for (var index = first; index <= last; index++)
        {
          var lineTop = list.Y + index * lineHeight - offset;
          var line = new Rect(list.X, lineTop, list.Width, lineHeight);
          if (index == highlight)
          {
            DrawSetlistCurrent(drawing, item, line, layoutWidth, fontSize, wave, (unixNowMs - motion.CurrentSinceMs) / 1000.0);
          }
          else
          {
            DrawSetlistLine(drawing, item, index, line, layoutWidth, fontSize, ToColor(item.TextColor));
          }
        }
      }
    }
    if (item.BorderEnabled && item.BorderThickness > 0f && item.BorderColor.A > 0)
    {
      drawing.DrawRoundedRectangle(rect, corner, corner, Fade(ToColor(item.BorderColor), borderAlpha), item.BorderThickness);
    }
  }

  private void DrawSetlistLine(CanvasDrawingSession drawing, WorldSetlistItemState item, int index, Rect line, double layoutWidth, float fontSize, Color color)
  {
    var layout = GetTrimmedSingleLineTextLayout(drawing, new TextLayoutKey("setlist-line", item.ItemId, index), item.Entries[index], new Rect(0, 0, layoutWidth, line.Height), item.FontFamily, fontSize, item.FontWeight, item.FontStyle, SetlistAlignment(item));
    var ink = OffsetInk(GetTextInk(layout), line.X, line.Y, 1.0);
    // Clipped only when NeedsTextClip agrees and the ink actually extends past the line's right
    // edge.
    using (NeedsTextClip(drawing, line, ink, item) && ink.Right > line.Right ? BeginTextClip(drawing, line) : default)
    {
      DrawFontTextLayout(drawing, layout, (float)line.X, (float)line.Y, color, item);
    }
  }

  /// <summary>
  /// Draws the highlighted entry on a beat-faded band. If its unwrapped width fits, it goes through
  /// DrawSetlistLine; otherwise it scrolls as a looping marquee.
  /// </summary>
  private void DrawSetlistCurrent(CanvasDrawingSession drawing, WorldSetlistItemState item, Rect line, double layoutWidth, float fontSize, float wave, double secondsSinceStart)
  {
    var highlightColor = ToColor(item.HighlightColor);
    var band = new Rect(line.X - 6, line.Y + 2, line.Width + 12, Math.Max(1.0, line.Height - 4));
    drawing.FillRoundedRectangle(band, 6f, 6f, Fade(highlightColor, 0.25f * wave));
    var textColor = Fade(highlightColor, wave);
    var text = item.Entries[item.HighlightIndex];
    // The measuring width is generous enough that NoWrap layout is not squeezed, and it is capped
    // at 65536.
    var measureWidth = Math.Min(65536.0, fontSize * Math.Max(8, text.Length + 2) * 2.0);
    var layout = GetWrappedTextLayout(drawing, new TextLayoutKey("setlist-current", item.ItemId, 0), text, new Rect(0, 0, measureWidth, line.Height), item.FontFamily, fontSize, item.FontWeight, item.FontStyle, CanvasWordWrapping.NoWrap, CanvasHorizontalAlignment.Left, CanvasVerticalAlignment.Center, false);
    var ink = GetTextInk(layout);
    // Written as a negated comparison, so a NaN ink width also takes the plain path.
    if (!(ink.Width > line.Width))
    {
      DrawSetlistLine(drawing, item, item.HighlightIndex, line, layoutWidth, fontSize, textColor);
      return;
    }
    using (BeginTextClip(drawing, line))
    {
      var gap = Math.Max(48.0, fontSize * 2.2);
      var marquee = WorldSetlistMotion.MarqueeOffset(ink.Width, gap, item.ScrollSpeed, secondsSinceStart);
      var x = line.X - ink.X - marquee;
      DrawFontTextLayout(drawing, layout, (float)x, (float)line.Y, textColor, item);
      // A second copy is drawn one gap after the first once the first copy's end plus the gap is
      // inside the line, so the loop shows no empty stretch.
      if (x + ink.X + ink.Width + gap < line.Right)
      {
        DrawFontTextLayout(drawing, layout, (float)(x + ink.Width + gap), (float)line.Y, textColor, item);
      }
    }
  }

  private static CanvasHorizontalAlignment SetlistAlignment(WorldSetlistItemState item) => item.HorizontalAlignment switch
  {
    WorldItemTextHorizontalAlignment.Center => CanvasHorizontalAlignment.Center,
    WorldItemTextHorizontalAlignment.Right => CanvasHorizontalAlignment.Right,
    _ => CanvasHorizontalAlignment.Left,
  };

  /// <summary>
  /// Scales only the alpha, with amount clamped to [0, 1]. For example, A = 200 with amount 0.25
  /// gives 50.
  /// </summary>
  private static Color Fade(Color color, float amount) =>
    Color.FromArgb(
      (byte)Math.Clamp((int)Math.Round((double)(color.A * Math.Clamp(amount, 0f, 1f))), 0, 255),
      color.R,
      color.G,
      color.B);

  private void DrawShape(CanvasDrawingSession drawing, WorldShapeItemState shape)
  {
    var rect = new Rect(shape.X, shape.Y, shape.Width, shape.Height);
    var resources = ShapeItemResourcesOf(shape);
    if (shape.Shape == WorldShapeKind.Line)
    {
      DrawShapeLine(drawing, resources, shape, rect);
      return;
    }
    // Border thickness counts only when the border is enabled and has a visible colour.
    var border = shape.BorderEnabled && shape.BorderColor.A > 0 ? shape.BorderThickness : 0f;
    var inset = border / 2f;
    // Insetting by half the stroke keeps a centred stroke inside the item's rectangle. Each side
    // is at least 1.
    var inner = new Rect(rect.X + inset, rect.Y + inset, Math.Max(1.0, rect.Width - border), Math.Max(1.0, rect.Height - border));
    var geometry = ShapeItemGeometry(drawing, resources, shape, inner);
    FillShapeGeometry(drawing, resources, geometry, shape, rect);
    if (border > 0f)
    {
      drawing.DrawGeometry(geometry, ToColor(shape.BorderColor), border);
    }
  }

  private static CanvasGeometry CreateShapeGeometry(ICanvasResourceCreator drawing, WorldShapeItemState shape, Rect rect)
  {
    var x = (float)rect.X;
    var y = (float)rect.Y;
    var width = (float)rect.Width;
    var height = (float)rect.Height;
    switch (shape.Shape)
    {
    case WorldShapeKind.RoundedRectangle:
      // Corner radius is capped at half the shorter side.
      var cornerRadius = Math.Min(shape.CornerRadius, Math.Min(width, height) / 2f);
      return CanvasGeometry.CreateRoundedRectangle(drawing, x, y, width, height, cornerRadius, cornerRadius);
    case WorldShapeKind.Rectangle:
      return CanvasGeometry.CreateRectangle(drawing, x, y, width, height);
    case WorldShapeKind.Ellipse:
      return CanvasGeometry.CreateEllipse(drawing, x + width / 2f, y + height / 2f, width / 2f, height / 2f);
    case WorldShapeKind.Trapezoid:
      return CreateTrapezoidGeometry(drawing, shape, x, y, width, height);
    case WorldShapeKind.Parallelogram:
      return CreateParallelogramGeometry(drawing, shape, x, y, width, height);
    case WorldShapeKind.Triangle:
      return CreateTriangleGeometry(drawing, shape, x, y, width, height);
    default:
      return CanvasGeometry.CreateRectangle(drawing, x, y, width, height);
    }
  }

  private static CanvasGeometry CreateTrapezoidGeometry(ICanvasResourceCreator drawing, WorldShapeItemState shape, float x, float y, float width, float height)
  {
    // Each ratio is the fraction of the width kept on that edge, centred. With width 100 and a top
    // ratio of 0.5, the inset is 25, so the top runs from x + 25 to x + 75.
    var topRatio = Math.Clamp(shape.TrapezoidTopRatio, 0.01f, 1f);
    var bottomRatio = Math.Clamp(shape.TrapezoidBottomRatio, 0.01f, 1f);
    var topInset = width * (1f - topRatio) / 2f;
    var bottomInset = width * (1f - bottomRatio) / 2f;
    return CanvasGeometry.CreatePolygon(drawing, new[]
    {
      new Vector2(x + topInset, y),
      new Vector2(x + width - topInset, y),
      new Vector2(x + width - bottomInset, y + height),
      new Vector2(x + bottomInset, y + height),
    });
  }

  private static CanvasGeometry CreateParallelogramGeometry(ICanvasResourceCreator drawing, WorldShapeItemState shape, float x, float y, float width, float height)
  {
    var edgeRatio = Math.Clamp(shape.ParallelogramEdgeRatio, 0.01f, 1f);
    var positive = shape.ParallelogramSlantDirection == WorldShapeSlantDirection.Positive;
    // For LeftRight, the vertical edges are edgeRatio of the height long, and the rest is slant.
    // With height 100 and ratio 0.6, the edge is 60 and the slant 40. The Positive slant shifts
    // the right edge 40 down, so it spans y + 40 to y + 100.
    if (shape.ParallelogramParallelEdges == WorldShapeParallelEdges.LeftRight)
    {
      var edge = height * edgeRatio;
      var slant = height - edge;
      if (!positive)
      {
        return CanvasGeometry.CreatePolygon(drawing, new[]
        {
          new Vector2(x, y + slant),
          new Vector2(x + width, y),
          new Vector2(x + width, y + edge),
          new Vector2(x, y + height),
        });
      }
      return CanvasGeometry.CreatePolygon(drawing, new[]
      {
        new Vector2(x, y),
        new Vector2(x + width, y + slant),
        new Vector2(x + width, y + height),
        new Vector2(x, y + edge),
      });
    }
    // Same scheme across the width. In the Positive case, the top edge sits at the right and the
    // bottom edge at the left.
    var horizontalEdge = width * edgeRatio;
    var horizontalSlant = width - horizontalEdge;
    if (!positive)
    {
      return CanvasGeometry.CreatePolygon(drawing, new[]
      {
        new Vector2(x, y),
        new Vector2(x + horizontalEdge, y),
        new Vector2(x + width, y + height),
        new Vector2(x + horizontalSlant, y + height),
      });
    }
    return CanvasGeometry.CreatePolygon(drawing, new[]
    {
      new Vector2(x + horizontalSlant, y),
      new Vector2(x + width, y),
      new Vector2(x + horizontalEdge, y + height),
      new Vector2(x, y + height),
    });
  }
}
