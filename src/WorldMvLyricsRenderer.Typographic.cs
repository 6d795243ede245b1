/*
 * Draws typographic lyric effects. Each method paints one frame at time s.Elapsed from the
 * laid-out glyphs in t and the scene values in s. Most effects split the glyphs into phrases with
 * PhrasesOf and find each phrase's last glyph with PhraseEnd. A phrase starts either at an
 * ElementStart time or at a share of the hold time. Every glyph is drawn through DrawGlyphAt or a
 * stroke variant, at a position mapped from its layout centre. The methods here store no state
 * between frames; Sticker and Breath replace d.Transform and restore the saved one before
 * returning.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;

namespace PribeZa;
internal sealed partial class WorldMvLyricsRenderer : IDisposable
{
  // Big Crop: phrases are revealed one at a time, scaled up to fill the screen, then the
  // whole block settles in the middle between two sliding rules.
  void BigCrop(CanvasDrawingSession d, MvText t, in MvScene s)
  {
    var glyphs = t.Glyphs; int count = glyphs.Length;
    float fontSize = s.FontSize;
    var (x, y, width, height) = AreaOf(s);
    float budget = HoldOf(s);
    // Reserved for the settle phase. Only budget minus crossfade is shared out among the phrase
    // reveals.
    float crossfade = Clr(budget * 0.34f, 0.5f, 1.1f);
    float centreX = x + width / 2, centreY = y + height / 2;
    float focusX = s.OriginX + s.BlockWidth / 2, focusY = s.OriginY + s.BlockHeight / 2;

    // Too little time per phrase: fall back to single glyphs.
    var starts = PhrasesOf(t, 3);
    // For example, if 2.4 s remain and there are 10 three-glyph phrases, each gets 0.24 s. That is
    // under 0.3, so the phrases are rebuilt one glyph each.
    if ((budget - crossfade) / starts.Length < 0.3f)
      starts = PhrasesOf(t, 1);
    int phraseCount = starts.Length;
    // Each phrase gets at most 1.2 s. With 2.4 s and 3 phrases, chipSpan is 0.8 and revealEnd is
    // 2.4.
    float chipSpan = float.Min(1.2f, (budget - crossfade) / phraseCount);
    // If even single glyphs get under 0.3 s each, revealEnd is 0 and the method goes straight to
    // the settled block.
    float revealEnd = chipSpan >= 0.3f ? chipSpan * phraseCount : 0;

    if (s.Elapsed < revealEnd)
    {
      // The index is capped at the last phrase, so rounding near revealEnd cannot read past
      // starts.
      int index = Math.Min(phraseCount - 1, (int)(s.Elapsed / chipSpan));
      float life = s.Elapsed - index * chipSpan, progress = life / chipSpan;
      int first = starts[index], last = PhraseEnd(starts, index, count);
      var (boundsX, boundsY, boundsWidth, boundsHeight) = BoundsOf(s, t, first, last);
      // Scale the phrase to fill the area's height: a phrase wider than the area pans across
      // it, a narrower one stays centred with a slight drift.
      float scale = height * 1.12f / (fontSize * 0.86f);
      // When overflow is positive, the pan runs from x + 0.04·width until the block's right edge
      // sits at x + 0.96·width.
      float blockWidth = boundsWidth * scale, overflow = blockWidth - width * 0.92f;
      // A narrower phrase drifts sideways by 0.175·fontSize either side of centre as progress goes
      // from 0 to 1.
      float originX = overflow > 0 ? x + width * 0.04f - overflow * EaseInOut(progress) : centreX - blockWidth / 2 + (0.5f - progress) * fontSize * 0.35f;
      // Punch in as each phrase lands, easing back to the plain scale.
      float punch = 1 + 0.1f * (1 - EaseExpo(life / 0.14f));
      // Alternate phrases take the accent colour.
      var accent = index % 2 == 1 ? s.Accent : s.Text;
      for (int i = first; i <= last; i++)
      {
        ref readonly var g = ref glyphs[i];
        // Glyph offsets are measured from the phrase's bounds and enlarged by scale. Vertically
        // the phrase centre is placed on the area's centre.
        float gx = originX + (CenterX(s, g) - boundsX) * scale;
        float gy = centreY + (CenterY(s, g) - boundsY - boundsHeight / 2) * scale;
        // The punch enlarges both position and size about the screen centre. The stroke width is
        // divided by scale.
        DrawGlyphAt(d, g, s, centreX + (gx - centreX) * punch, centreY + (gy - centreY) * punch, scale * punch, scale * punch, 0, s.Fade, accent, stroke: s.OutlineWidth * 1.6f / scale);
      }
      return;
    }

    // Time left after the reveal. It can be the whole budget when revealEnd is 0.
    float duration = budget - revealEnd;
    float settled = s.Elapsed - revealEnd;
    float held = EaseExpo(settled / 0.45f);
    // The divisor is at least 0.1, so a zero duration cannot divide by zero. Glow grows from 0.9
    // towards 0.927 across the settle.
    float glow = 0.9f * (1 + 0.03f * Clamp01(settled / Math.Max(0.1f, duration)));
    // The gain starts at 2.4·glow after a reveal, or 1.5·glow without one, and falls to glow as
    // held rises.
    float scaledGain = glow * (1 + ((revealEnd > 0 ? 2.4f : 1.5f) - 1) * (1 - held));
    float rule = Math.Max(4, fontSize * 0.075f), bowShift = s.BlockWidth * glow * EaseExpo((settled - 0.1f) / 0.4f);
    // After a reveal, the term inside Clamp01 is already 1 at settled 0, so the block shows at
    // once. Without a reveal it fades in over 0.04 s.
    float barOffset = s.BlockHeight * glow / 2 + rule * 0.9f, fade = s.Fade * Clamp01(settled / 0.04f + (revealEnd > 0 ? 1 : 0));
    for (int index = 0; index < phraseCount; index++)
    {
      int first = starts[index], last = PhraseEnd(starts, index, count);
      var accent = index % 2 == 1 ? s.Accent : s.Text;
      for (int i = first; i <= last; i++)
      {
        ref readonly var g = ref glyphs[i];
        DrawGlyphAt(d, g, s, centreX + (CenterX(s, g) - focusX) * scaledGain, centreY + (CenterY(s, g) - focusY) * scaledGain,
          scaledGain, scaledGain, 0, fade, accent, stroke: s.OutlineWidth * (0.5f + 0.5f / scaledGain));
      }
    }
    // The top rule is in the text colour and grows rightward from the block's left edge. It is
    // placed just above the scaled block.
    FillRect(d, centreX - s.BlockWidth * glow / 2, centreY - barOffset - rule / 2, bowShift, rule, Alpha(s.Text, s.Fade));
    // The bottom rule is in the accent colour and grows leftward from the right edge, mirroring
    // the top one.
    FillRect(d, centreX + s.BlockWidth * glow / 2 - bowShift, centreY + barOffset - rule / 2, bowShift, rule, Alpha(s.Accent, s.Fade));
  }

  // Repeat Rows: outlined copies of the block slide in above and below while the phrases
  // pop in at the centre.
  void RepeatRows(CanvasDrawingSession d, MvText t, in MvScene s)
  {
    var glyphs = t.Glyphs; int count = glyphs.Length;
    float fontSize = s.FontSize;
    var (x, y, width, height) = AreaOf(s);
    var timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.RepeatRows);
    float centreX = x + width / 2, centreY = y + height / 2;
    float focusX = s.OriginX + s.BlockWidth / 2, focusY = s.OriginY + s.BlockHeight / 2;
    // The block is never drawn above 0.84 scale, and never above 70% of the area's height.
    float printScale = Math.Min(0.84f, height * 0.7f / s.BlockHeight);
    float bob = BeatPulseOf(s, 3f);
    // This is the vertical spacing of the copies: one scaled block height plus 2%.
    float fit = s.BlockHeight * printScale * 1.02f;
    // band pushes the copies apart sideways as s.Sing grows. rule is the outline width of the
    // copies.
    float band = fontSize * 0.5f * s.Sing, rule = Math.Max(1.5f, fontSize * 0.022f);
    float wipe = EaseExpo((s.Elapsed - 0.08f) / 0.5f);
    var mono = Alpha(s.Accent, 0.55f * s.Fade * wipe);
    // The copies are skipped while their alpha is zero, before the wipe begins.
    if (mono.A > 0)
      for (int side = -1; side <= 1; side += 2)
      {
        // side -1 draws the upper copy shifted left and side +1 the lower copy shifted right. Each
        // slides in from 0.6 of the area's width towards its band offset.
        float wipeX = side * ((1 - wipe) * width * 0.6f + band);
        for (int i = 0; i < count; i++)
        {
          ref readonly var g = ref glyphs[i];
          StrokeGlyphAt(d, g, s, centreX + (CenterX(s, g) - focusX) * printScale + wipeX,
            centreY + side * fit + (CenterY(s, g) - focusY) * printScale, printScale, mono, rule);
        }
      }

    var starts = PhrasesOf(t, 3);
    for (int index = 0; index < starts.Length; index++)
    {
      int first = starts[index], last = PhraseEnd(starts, index, count);
      // Each phrase waits for the ElementStart of its first glyph.
      float life = s.Elapsed - ElementStart(s, first, timing);
      if (life < 0) continue;
      // A phrase lands at 1.28 times printScale and eases to printScale. After 0.3 s of life it
      // adds a beat bob of up to 2%.
      float blow = printScale * (1 + 0.28f * (1 - EaseExpo(life / 0.2f)) + 0.02f * bob * Clamp01((life - 0.3f) * 4));
      for (int i = first; i <= last; i++)
      {
        ref readonly var g = ref glyphs[i];
        DrawGlyphAt(d, g, s, centreX + (CenterX(s, g) - focusX) * blow, centreY + (CenterY(s, g) - focusY) * blow,
          blow, blow, 0, s.Fade * Clamp01(life / 0.04f), Land(s, life, 0.15f, s.Text), s.OutlineWidth * (0.5f + 0.5f / printScale));
      }
    }
  }

  // Tall Stretch: each phrase lands stretched tall, springing into place and pulsing on the
  // beat, while tall bars hold the block in.
  void TallStretch(CanvasDrawingSession d, MvText t, in MvScene s)
  {
    var glyphs = t.Glyphs; int count = glyphs.Length;
    float fontSize = s.FontSize;
    var (x, y, width, height) = AreaOf(s);
    var timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.TallStretch);
    float centreX = x + width / 2, centreY = y + height / 2;
    float focusX = s.OriginX + s.BlockWidth / 2, focusY = s.OriginY + s.BlockHeight / 2;
    float bob = BeatPulseOf(s, 3f);
    // Vertical stretch factor that fills 96% of the area's height, passed through Clr with bounds
    // 1 and 2.1.
    float height0 = Clr(height * 0.96f / s.BlockHeight, 1, 2.1f);
    var starts = PhrasesOf(t, 3);
    for (int index = 0; index < starts.Length; index++)
    {
      int first = starts[index], last = PhraseEnd(starts, index, count);
      // A phrase is skipped until its first glyph's start time.
      float life = s.Elapsed - ElementStart(s, first, timing);
      if (life < 0) continue;
      // The height starts at 2.3 times height0 and springs back to height0. After 0.4 s it pulses
      // up to 3% on the beat.
      float stretch = height0 * (1 + 1.3f * (1 - Spring(life / 0.42f))) * (1 + 0.03f * bob * Clamp01((life - 0.4f) * 4));
      // The width grows from 0.86 × 0.55 ≈ 0.47 to 0.86 while the height falls, so the glyph lands
      // tall and thin.
      float widen = 0.86f * (1 - 0.45f * (1 - EaseExpo(life / 0.3f)));
      for (int i = first; i <= last; i++)
      {
        ref readonly var g = ref glyphs[i];
        // Positions use the same 0.86 horizontal and height0 vertical factors as the glyph sizes,
        // so spacing matches the stretched shapes.
        DrawGlyphAt(d, g, s, centreX + (CenterX(s, g) - focusX) * 0.86f, centreY + (CenterY(s, g) - focusY) * height0,
          widen, stretch, 0, s.Fade * Clamp01(life / 0.05f), Land(s, life, 0.15f, s.Text), stroke: -1);
      }
    }
    // travel is half the stretched block height, so each bar ends spanning the whole block after
    // about 0.3 s.
    float barHeight = Math.Max(3, fontSize * 0.04f), travel = s.BlockHeight * height0 * 0.5f * EaseExpo(s.Elapsed / 0.3f);
    // The bars sit 0.22·fontSize outside the compressed block's half width.
    float barX = s.BlockWidth * 0.86f / 2 + fontSize * 0.22f;
    var bars = Alpha(s.Accent, s.Fade);
    FillRect(d, centreX - barX - barHeight / 2, centreY - travel, barHeight, travel * 2, bars);
    FillRect(d, centreX + barX - barHeight / 2, centreY - travel, barHeight, travel * 2, bars);
  }

  // Sticker: each phrase is a rounded sheet with a drop shadow that springs on at a slight
  // tilt, in alternating colours, the sheets stacked with a small sideways offset.
  void Sticker(CanvasDrawingSession d, MvText t, in MvScene s)
  {
    var glyphs = t.Glyphs; int count = glyphs.Length;
    // lift is the sideways step between stacked sheets.
    float fontSize = s.FontSize, lift = fontSize * 0.2f, rowH = t.RowHeight;
    var (_, _, width, height) = AreaOf(s);
    var timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Sticker);
    var starts = PhrasesOf(t, 4);
    int n = starts.Length;
    var ink = InkOf(s);
    float beat = BeatPulseOf(s, 3f);
    // Shrink the stack, never enlarge it, so every offset sheet fits inside the area.
    float s0 = Math.Min(1, Math.Min(width * 0.96f / (s.BlockWidth + lift * (n - 1) + fontSize * 0.5f),
      height * 0.96f / (s.BlockHeight + fontSize * 0.3f)));
    var original = d.Transform;
    // Every sheet transform is composed before this scale, so the whole stack shrinks about the
    // block's centre.
    var about = FitAround(s.OriginX + s.BlockWidth / 2, s.OriginY + s.BlockHeight / 2, s0) * original;
    float sheetH = rowH * 0.84f, sheetR = fontSize * 0.16f;
    for (int index = 0; index < n; index++)
    {
      int first = starts[index], last = PhraseEnd(starts, index, count);
      float life = s.Elapsed - ElementStart(s, first, timing);
      if (life < 0) continue;
      var (bX, bY, bW, bH) = BoundsOf(s, t, first, last);
      float blockX = bX + bW / 2, blockY = bY + bH / 2;
      // Each sheet springs in, its tilt settling onto a seeded angle, then bobs on the beat.
      var spring = Spring(life / 0.4f);
      float pop = (1 + 0.7f * (1 - spring)) * (1 + 0.025f * beat * Clamp01((life - 0.4f) * 4));
      float side = index % 2 == 1 ? 1 : -1;
      // The seeded tilt spans ±0.07 radians plus 0.03 toward the phrase's side. An extra 0.2 turns
      // it further while the spring is unsettled.
      float angle = (Rand(s.Seed, index * 5 + 1) - 0.5f) * 0.14f + side * 0.03f + (1 - spring) * 0.2f * side;
      float fade = s.Fade * Clamp01(life / 0.05f);
      float bevelW = bW + fontSize * 0.34f;
      // The sheet is scaled, then turned, then moved to its block centre. There it is staggered by
      // lift about the middle: with n = 4 the offsets are -1.5, -0.5, 0.5 and 1.5 lifts.
      d.Transform = Matrix3x2.CreateScale(pop) * Matrix3x2.CreateRotation(angle)
        * Matrix3x2.CreateTranslation(blockX + (index - (n - 1) / 2f) * lift, blockY + side * fontSize * 0.05f) * about;
      // Shadow first, then the sheet itself.
      FillRound(d, -bevelW / 2 + fontSize * 0.06f, -sheetH / 2 + fontSize * 0.07f,
        bevelW, sheetH, sheetR, Alpha(s.Outline, 0.9f * fade));
      // Sheet colours alternate between text and accent, and the glyphs on them use ink.
      FillRound(d, -bevelW / 2, -sheetH / 2, bevelW, sheetH, sheetR,
        Alpha(index % 2 == 1 ? s.Accent : s.Text, fade));
      for (int i = first; i <= last; i++)
      {
        ref readonly var g = ref glyphs[i];
        // Glyphs are drawn relative to the block centre, so the sheet transform places and tilts
        // them with their sheet.
        DrawGlyphAt(d, g, s, CenterX(s, g) - blockX, CenterY(s, g) - blockY, 1, 1, 0, fade, ink, stroke: 0);
      }
    }
    // Puts back the caller's transform, which every later draw depends on.
    d.Transform = original;
  }

  // Misprint: each phrase prints with two offset colour passes that close in over its first
  // frames while its scale jolts, the glyphs jitter six times a second, and registration
  // marks sit in two corners of the block.
  void Misprint(CanvasDrawingSession d, MvText t, in MvScene s)
  {
    var glyphs = t.Glyphs; int count = glyphs.Length;
    float fontSize = s.FontSize;
    var timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Misprint);
    var starts = PhrasesOf(t, 3);
    // The seed changes six times a second, so all jitter below jumps together and holds still in
    // between.
    int glitch = s.Seed + (int)MathF.Floor(s.Elapsed * 6);
    for (int index = 0; index < starts.Length; index++)
    {
      int first = starts[index], last = PhraseEnd(starts, index, count);
      float life = s.Elapsed - ElementStart(s, first, timing);
      if (life < 0) continue;
      // tick counts twelfth-second frames from the phrase's start.
      int tick = (int)(life * 12);
      // The scale jolts over the first three frames, then holds.
      float lag = tick switch { 0 => 0.84f, 1 => 1.1f, 2 => 0.97f, _ => 1 };
      // The colour passes close from 0.16 to 0.036 fontSize over the first four frames, then stay
      // 0.036 apart.
      float offset = fontSize * (tick < 1 ? 0.16f : tick < 2 ? 0.1f : tick < 4 ? 0.06f : 0.036f);
      var (plateX, plateY, plateWidth, plateHeight) = BoundsOf(s, t, first, last);
      float plateCenterX = plateX + plateWidth / 2, plateCenterY = plateY + plateHeight / 2;
      for (int i = first; i <= last; i++)
      {
        ref readonly var g = ref glyphs[i];
        // Each glyph uses keys i·3, i·3+1 and i·3+2, so its x, y and spin jitter are drawn
        // separately.
        float burinX = plateCenterX + (CenterX(s, g) - plateCenterX) * lag + (Rand(glitch, i * 3) - 0.5f) * fontSize * 0.014f;
        float burinY = plateCenterY + (CenterY(s, g) - plateCenterY) * lag + (Rand(glitch, i * 3 + 1) - 0.5f) * fontSize * 0.014f;
        float burinSpin = (Rand(glitch, i * 3 + 2) - 0.5f) * 0.024f;
        // The accent pass is shifted down-left, the pink pass up-right, and the text pass is drawn
        // on top.
        DrawGlyphAt(d, g, s, burinX - offset, burinY + offset * 0.6f, lag, lag, burinSpin, 0.9f * s.Fade, s.Accent, stroke: 0);
        DrawGlyphAt(d, g, s, burinX + offset, burinY - offset * 0.6f, lag, lag, burinSpin, 0.9f * s.Fade, MisprintPink, stroke: 0);
        DrawGlyphAt(d, g, s, burinX, burinY, lag, lag, burinSpin, s.Fade, s.Text, stroke: -1);
      }
    }
    // Registration marks — a circle and a cross — at the block's top-left and bottom-right.
    float aura = s.Fade * Clamp01(s.Elapsed * 12) * 0.8f;
    // span is the half-length of each cross arm. The circle radius is 0.6 of it.
    float strokeWidth = Math.Max(2, fontSize * 0.02f), span = fontSize * 0.11f;
    for (int corner = 0; corner < 2; corner++)
    {
      var ink = Alpha(corner == 1 ? MisprintPink : s.Accent, aura);
      // Skipped while the marks have no alpha.
      if (ink.A == 0) continue;
      // Corner 0 sits left of the block's top and corner 1 right of its bottom. Each gets seeded
      // sideways jitter scaled by 2.
      float cx = (corner == 0 ? s.OriginX - fontSize * 0.22f : s.OriginX + s.BlockWidth + fontSize * 0.22f) + (Rand(glitch, 90 + corner) - 0.5f) * 2;
      float cy = corner == 0 ? s.OriginY + fontSize * 0.02f : s.OriginY + s.BlockHeight - fontSize * 0.02f;
      d.DrawCircle(cx, cy, span * 0.6f, ink, strokeWidth);
      Line(d, cx - span, cy, cx + span, cy, ink, strokeWidth, round: false);
      Line(d, cx, cy - span, cx, cy + span, ink, strokeWidth, round: false);
    }
  }

  // Boil: every glyph jitters, re-seeded six times a second, with an accent outline that shows
  // just before the fill steps in, and a zigzag underline is drawn under each row as it is sung.
  void Boil(CanvasDrawingSession d, MvText t, in MvScene s)
  {
    var glyphs = t.Glyphs; int count = glyphs.Length;
    float fontSize = s.FontSize, rowH = t.RowHeight;
    var timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Boil);
    var starts = PhrasesOf(t, 3);
    // Shared jitter seed for both the glyphs and the underline, re-rolled six times a second.
    int boil = s.Seed + (int)MathF.Floor(s.Elapsed * 6);
    float weight = Math.Max(1.5f, fontSize * 0.02f);
    for (int index = 0; index < starts.Length; index++)
    {
      int first = starts[index], last = PhraseEnd(starts, index, count);
      float life = s.Elapsed - ElementStart(s, first, timing);
      // Phrases appear 0.12 s before their start, so the outline can show ahead of the fill.
      if (life < -0.12f) continue;
      int pattern = life < 0 ? -1 : (int)(life * 12);
      // Before the start the fill is hidden. It then shows at 0.35 and 0.7 alpha for one twelfth
      // of a second each, then at full.
      float visible = pattern < 0 ? 0 : pattern switch { 0 => 0.35f, 1 => 0.7f, _ => 1 };
      // The outline fades in over 0.08 s, beginning 0.12 s before the phrase starts.
      var split = Alpha(s.Accent, 0.6f * s.Fade * Clamp01((life + 0.12f) / 0.08f));
      for (int i = first; i <= last; i++)
      {
        ref readonly var g = ref glyphs[i];
        float centreX = CenterX(s, g) + (Rand(boil, i * 5) - 0.5f) * fontSize * 0.02f;
        float centreY = CenterY(s, g) + (Rand(boil, i * 5 + 1) - 0.5f) * fontSize * 0.02f;
        float spin = (Rand(boil, i * 5 + 2) - 0.5f) * 0.03f;
        // The outline gets its own extra offset, a 1.03 scale and 1.5 times the spin, so it never
        // sits exactly under the fill.
        StrokeGlyphTurned(d, g, s, centreX + (Rand(boil, i * 5 + 3) - 0.5f) * fontSize * 0.035f, centreY + (Rand(boil, i * 5 + 4) - 0.5f) * fontSize * 0.035f, 1.03f, spin * 1.5f, split, weight);
        if (visible > 0) DrawGlyphAt(d, g, s, centreX, centreY, 1, 1, spin, s.Fade * visible, s.Text, stroke: -1);
      }
    }
    // A zigzag underline draws across each row with the singing progress.
    var rows = RowsOf(t);
    var chalk = Alpha(s.Accent, 0.9f * s.Fade);
    float brush = Math.Max(2.5f, fontSize * 0.035f), squirm = fontSize * 0.045f;
    // rows holds one more entry than there are rows: row r covers glyphs rows[r] to rows[r+1] - 1.
    for (int row = 0; row + 1 < rows.Length; row++)
    {
      int first = rows[row], last = rows[row + 1] - 1;
      if (last < first) continue;
      // The bracket stops where the glyphs stop — an empty row (a blank line) has no
      // glyph line to squirm under, and must not draw one stretched across the band.
      float left = s.OriginX + glyphs[first].X, right = s.OriginX + glyphs[last].X + glyphs[last].Width;
      float baseline = s.OriginY + (row + 1) * rowH - fontSize * 0.03f;
      // One zig per 0.3·fontSize, with at least 6 steps.
      int steps = Math.Max(6, (int)MathF.Round((right - left) / (fontSize * 0.3f)));
      // The line is complete once s.Sing reaches about 0.87. For example, with 10 steps and Sing
      // 0.5, alive is 5.75, so steps 0 to 5 are drawn and the last one at 0.75 length.
      float alive = Clamp01(s.Sing * 1.15f) * steps;
      float lastY = Zig(boil, 0, baseline, squirm, fontSize);
      for (int step = 0; step < steps && step < alive; step++)
      {
        float part = MathF.Min(1, alive - step);
        float x0 = left + (right - left) * step / steps;
        float y0 = Zig(boil, step + 1, baseline, squirm, fontSize);
        // Round caps are used only when the chalk is nearly opaque.
        Line(d, x0, lastY, x0 + (right - left) / steps * part, lastY + (y0 - lastY) * part, chalk, brush, round: chalk.A >= 240);
        lastY = y0;
      }
    }
  }

  // Alternates above and below the baseline, with a little seeded jitter per boil frame.
  static float Zig(int boil, int index, float y, float amp, float fontSize) =>
    y + (index % 2 == 1 ? 1 : -1) * amp
      + (Rand(boil, (200 + index) * 5) - 0.5f) * fontSize * 0.02f;

  /// <summary>
  /// Reveals the block behind a scan line that sweeps from top to bottom. Above the line are filled
  /// glyphs; below it, accent outlines remain until the sweep ends.
  /// </summary>
  void ScanReveal(CanvasDrawingSession d, MvText t, in MvScene s)
  {
    var glyphs = t.Glyphs; int count = glyphs.Length;
    float fontSize = s.FontSize;
    var (x, _, width, _) = AreaOf(s);
    float topY = s.OriginY - fontSize * 0.04f, bottomY = s.OriginY + s.BlockHeight + fontSize * 0.04f;
    // Sweep time grows with glyph count: 10 glyphs give 0.44 s, and 23 or more reach the 0.72 s
    // cap.
    float sweepTime = 0.22f + Math.Min(0.5f, count * 0.022f);
    float progress = Clamp01(s.Elapsed / sweepTime), scanlineY = topY + (bottomY - topY) * progress;
    float sweepX = s.OriginX - fontSize * 0.3f, sweepRange = s.BlockWidth + fontSize * 0.6f;
    if (progress < 1)
    {
      var wire = Alpha(s.Accent, 0.45f * s.Fade);
      // The outline pass is clipped to everything below the scan line. The using scope ends the
      // clip before the fill pass begins.
      using var wiring = clipper.Begin(d, new Rect(x, scanlineY, width, bottomY - scanlineY + fontSize));
      for (int i = 0; i < count; i++)
      {
        ref readonly var g = ref glyphs[i];
        StrokeGlyphAt(d, g, s, CenterX(s, g), CenterY(s, g), 1, wire, 1.5f);
      }
    }
    if (scanlineY > topY - fontSize)
    {
      // The fill pass is clipped to everything above the scan line, starting one fontSize above
      // the block.
      using var revealing = clipper.Begin(d, new Rect(x, topY - fontSize, width, scanlineY - topY + fontSize));
      for (int i = 0; i < count; i++)
      {
        ref readonly var g = ref glyphs[i];
        // over reaches 1 once the line is half a fontSize below the glyph's middle. The glyph's
        // colour then goes from accent to text.
        float over = (scanlineY - (s.OriginY + g.Y + g.Height * 0.5f)) / (fontSize * 0.5f);
        DrawGlyphAt(d, g, s, CenterX(s, g), CenterY(s, g), 1, 1, 0, s.Fade, progress < 1 ? Blend(s.Accent, s.Text, Clamp01(over)) : s.Text, stroke: -1);
      }
      var scanlines = Alpha(s.Outline, 0.3f * (1 - Clamp01((s.Elapsed - sweepTime) / 0.45f)) * s.Fade);
      if (scanlines.A > 0) for (float rasterY = topY; rasterY < scanlineY; rasterY += 6) d.FillRectangle(s.OriginX, rasterY, s.BlockWidth, 2, scanlines);
    }
    if (progress < 1)
    {
      // A faint band trails just above the scan line, with a 3 px solid line on the line itself.
      FillRect(d, sweepX, scanlineY - fontSize * 0.14f, sweepRange, fontSize * 0.14f, Alpha(s.Accent, 0.16f * s.Fade));
      FillRect(d, sweepX, scanlineY - 1.5f, sweepRange, 3, Alpha(s.Accent, s.Fade));
    }
    float corner = fontSize * 0.16f;
    var marks = Alpha(s.Accent, 0.8f * s.Fade * Clamp01(s.Elapsed / 0.1f));
    // Eight short strokes form corner brackets on the sweep's span, fading in over 0.1 s.
    Line(d, sweepX, topY, sweepX + corner, topY, marks, 2, false);
    Line(d, sweepX, topY, sweepX, topY + corner, marks, 2, false);
    Line(d, sweepX + sweepRange, topY, sweepX + sweepRange - corner, topY, marks, 2, false);
    Line(d, sweepX + sweepRange, topY, sweepX + sweepRange, topY + corner, marks, 2, false);
    Line(d, sweepX, bottomY, sweepX + corner, bottomY, marks, 2, false);
    Line(d, sweepX, bottomY, sweepX, bottomY - corner, marks, 2, false);
    Line(d, sweepX + sweepRange, bottomY, sweepX + sweepRange - corner, bottomY, marks, 2, false);
    Line(d, sweepX + sweepRange, bottomY, sweepX + sweepRange, bottomY - corner, marks, 2, false);
    FillRect(d, s.OriginX, bottomY + fontSize * 0.07f, s.BlockWidth, 2, Alpha(s.Text, 0.25f * s.Fade));
    // The bar under the faint track fills across the block with s.Sing.
    FillRect(d, s.OriginX, bottomY + fontSize * 0.07f - 1, s.BlockWidth * s.Sing, 4, Alpha(s.Accent, 0.9f * s.Fade));
  }

  /// <summary>
  /// Each glyph eases inward from a wider, lower spot. While it moves it is flanked by two faint
  /// copies. The whole block breathes with s.Sing.
  /// </summary>
  void Breath(CanvasDrawingSession d, MvText t, in MvScene s)
  {
    var glyphs = t.Glyphs; int count = glyphs.Length;
    float fontSize = s.FontSize;
    var timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Breath);
    float focusX = s.OriginX + s.BlockWidth / 2, focusY = s.OriginY + s.BlockHeight / 2;
    var originalTransform = d.Transform;
    // The block is shrunk to 0.9 about its centre and grows to 0.9405 as s.Sing reaches 1. The
    // side rules use this transform too.
    d.Transform = FitAround(focusX, focusY, 0.9f * (1 + 0.045f * s.Sing)) * originalTransform;
    for (int i = 0; i < count; i++)
    {
      ref readonly var g = ref glyphs[i];
      // t2 is the glyph's progress through its own span, measured from its start. Glyphs with no
      // progress yet are skipped.
      float t2 = Clamp01(SinceStart(s, i, timing) / timing.Span);
      if (t2 <= 0) continue;
      float e = EaseOut(t2);
      // A glyph starts 1.2 times as far from the centre horizontally and 0.07·fontSize lower, then
      // converges.
      float dx = focusX + (CenterX(s, g) - focusX) * (1 + 0.2f * (1 - e));
      float dy = CenterY(s, g) + (1 - e) * fontSize * 0.07f;
      // Full opacity comes at t2 ≈ 0.59, before the glyph settles.
      float a = s.Fade * Clamp01(t2 * 1.7f);
      if (t2 < 1)
      {
        // The two copies close in on the glyph as it settles and stop being drawn at t2 = 1.
        float spread = (1 - e) * fontSize * 0.13f;
        DrawGlyphAt(d, g, s, dx - spread, dy, 1, 1, 0, a * 0.22f, s.Text, stroke: 0);
        DrawGlyphAt(d, g, s, dx + spread, dy, 1, 1, 0, a * 0.22f, s.Text, stroke: 0);
      }
      DrawGlyphAt(d, g, s, dx, dy, 1, 1, 0, a, s.Text, stroke: s.OutlineWidth * 0.6f);
    }
    // Thin rules grow outward from both sides of the block.
    float barLength = EaseExpo((s.Elapsed - 0.25f) / 1.4f) * fontSize * 1.1f;
    float gap = fontSize * 0.4f;
    var tape = Alpha(s.Text, 0.55f * s.Fade);
    Line(d, s.OriginX - gap - barLength, focusY, s.OriginX - gap, focusY, tape, 1.5f, false);
    Line(d, s.OriginX + s.BlockWidth + gap, focusY, s.OriginX + s.BlockWidth + gap + barLength, focusY, tape, 1.5f, false);
    // Restores the caller's transform.
    d.Transform = originalTransform;
  }

  // Cinema Caption: the phrases drop softly into a centred title card between two
  // full-width rules, with an accent tag at the card's left.
  void CinemaCaption(CanvasDrawingSession d, MvText t, in MvScene s)
  {
    var glyphs = t.Glyphs; int count = glyphs.Length;
    float fontSize = s.FontSize;
    var (x, y, width, height) = AreaOf(s);
    var timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.CinemaCaption);
    var starts = PhrasesOf(t, 3);
    float centreX = x + width / 2, centreY = y + height / 2;
    float focusX = s.OriginX + s.BlockWidth / 2, focusY = s.OriginY + s.BlockHeight / 2;
    float ease = EaseExpo(s.Elapsed / 0.6f);
    // The card is never larger than 0.78 scale or 62% of the area's height. It swells up to 3.5%
    // more with s.Sing.
    float titleScale = Math.Min(0.78f, height * 0.62f / s.BlockHeight) * (1 + 0.035f * s.Sing);
    float baseline = centreY + height * 0.05f;
    float barTop = y + height * 0.09f, barBottom = y + height * 0.91f, reach = width * 0.96f;
    var rule = Alpha(s.Text, 0.45f * s.Fade);
    // The top rule wipes in from the left and the bottom rule from the right, both over about 0.6
    // s.
    Line(d, centreX - reach / 2, barTop, centreX - reach / 2 + reach * ease, barTop, rule, 1.5f, round: false);
    Line(d, centreX + reach / 2 - reach * ease, barBottom, centreX + reach / 2, barBottom, rule, 1.5f, round: false);
    for (int index = 0; index < starts.Length; index++)
    {
      int first = starts[index], last = PhraseEnd(starts, index, count);
      float life = s.Elapsed - ElementStart(s, first, timing);
      if (life < 0) continue;
      float drop = EaseOut(life / 0.7f);
      // A phrase fades in over 0.45 s and settles over 0.7 s. It starts 0.1·fontSize below its
      // place and moves up to it.
      float fade = s.Fade * Clamp01(life / 0.45f);
      for (int i = first; i <= last; i++)
      {
        ref readonly var g = ref glyphs[i];
        DrawGlyphAt(d, g, s, centreX + (CenterX(s, g) - focusX) * titleScale, baseline + (CenterY(s, g) - focusY) * titleScale + (1 - drop) * fontSize * 0.1f,
          titleScale, titleScale, 0, fade, s.Text, stroke: s.OutlineWidth * 0.7f);
      }
    }
    // The tag grows to 70% of the scaled block height, starting at 0.1 s. It sits 0.22·fontSize
    // left of the scaled block.
    float tagHeight = s.BlockHeight * titleScale * 0.7f * EaseExpo((s.Elapsed - 0.1f) / 0.6f);
    FillRect(d, centreX - s.BlockWidth * titleScale / 2 - fontSize * 0.22f, baseline - tagHeight / 2,
      Math.Max(2, fontSize * 0.02f), tagHeight, Alpha(s.Accent, s.Fade));
  }

  // Sing Pop: the phrase waits dimmed; each glyph pops up and lights as it is sung, an
  // underline runs along its row up to the current glyph, and with timed lyrics a dot hops
  // on to the next glyph.
  void SingPop(CanvasDrawingSession d, MvText t, in MvScene s)
  {
    var glyphs = t.Glyphs; int count = glyphs.Length;
    float fontSize = s.FontSize, rowH = t.RowHeight;
    var starts = PhrasesOf(t, 4);
    int phraseCount = starts.Length;
    // The dimmed preview fades in over the first 0.2 s.
    float preview = EaseOut(Clamp01(s.Elapsed / 0.2f));
    var cold = Blend(s.Text, s.Outline, 0.55f);
    float hold = HoldOf(s);
    // With timed lyrics, glyph starts come from s.ElementStarts. Otherwise they are spread across
    // the hold.
    bool timed = IsTimed(s, count);
    int current = -1;
    float currentStart = 0;
    for (int index = 0; index < phraseCount; index++)
    {
      int first = starts[index], last = PhraseEnd(starts, index, count);
      for (int i = first; i <= last; i++)
      {
        ref readonly var g = ref glyphs[i];
        // Without timing, phrases share 72% of the hold after a 0.12 s lead, and glyphs within a
        // phrase step 0.03 s apart. For example, hold 5 with 4 phrases puts phrase 2's third glyph
        // at 0.12 + 1.8 + 0.06 = 1.98 s.
        float start = timed ? s.ElementStarts[i] : 0.12f + hold * 0.72f * index / phraseCount + (i - first) * 0.03f;
        float life = s.Elapsed - start;
        if (life < 0)
        {
          DrawGlyphAt(d, g, s, CenterX(s, g), CenterY(s, g), 1, 1, 0, 0.7f * preview * s.Fade, cold, stroke: s.OutlineWidth * 0.6f);
          continue;
        }
        // current ends as the highest-index glyph that has started, and its start time is kept for
        // the underline and dot.
        current = i; currentStart = start;
        float pop = 1 + 0.2f * (1 - Spring(life / 0.32f));
        DrawGlyphAt(d, g, s, CenterX(s, g), CenterY(s, g) - fontSize * 0.05f * (1 - EaseExpo(life / 0.3f)),
          pop, pop, 0, s.Fade, Land(s, life, 0.14f, s.Text), stroke: -1);
      }
    }
    // Nothing has been sung yet, so there is no underline or dot.
    if (current < 0) return;
    ref readonly var sung = ref glyphs[current];
    float since = s.Elapsed - currentStart;
    var rows = RowsOf(t);
    // If the glyph's row is out of range, the underline starts from glyph 0.
    int rowStart = sung.Row >= 0 && sung.Row < rows.Length - 1 ? rows[sung.Row] : 0;
    float left = s.OriginX + glyphs[rowStart].X;
    // The underline reaches across the current glyph over 0.15 s.
    float right = s.OriginX + sung.X + sung.Width * Clamp01(since / 0.15f);
    FillRect(d, left, s.OriginY + sung.Y + rowH * 0.97f, right - left, Math.Max(3, fontSize * 0.05f), Alpha(s.Accent, 0.9f * s.Fade));
    // On the last glyph, the dot stays for only 0.4 s after it starts.
    if (timed && (current < count - 1 || since < 0.4f))
    {
      // The dot hops to the next glyph only if it is on the same row. Otherwise it stays over the
      // current glyph.
      float targetX = current < count - 1 && glyphs[current + 1].Row == sung.Row ? CenterX(s, glyphs[current + 1]) : CenterX(s, sung);
      float nextStart = current < count - 1 ? s.ElementStarts[current + 1] : currentStart + 0.3f;
      // The hop lasts until the next glyph's start, and never less than 0.05 s.
      float hop = Clamp01(since / MathF.Max(0.05f, nextStart - currentStart));
      // Its height follows a sine arch that peaks 0.18·fontSize up halfway through the hop.
      FillDisc(d, CenterX(s, sung) + (targetX - CenterX(s, sung)) * hop,
        s.OriginY + sung.Y + rowH * 0.06f - MathF.Sin(hop * MathF.PI) * fontSize * 0.18f, fontSize * 0.06f, Alpha(s.Accent, s.Fade));
    }
  }
}
