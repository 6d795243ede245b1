/*
 * Draws a set of per-glyph lyric entrance effects for music-video playback with Win2D; each effect
 * method takes a drawing session, the laid-out text and the current scene. Each effect gets its
 * timing from the catalog and asks, for every glyph, how long it has been since that glyph's
 * staggered start. It turns that time into a position, scale, rotation, opacity and colour, which
 * it hands to DrawGlyphAt. Lines, beams, confetti or paper backs are drawn before or after the
 * glyphs to set the layering. Random choices are keyed by the scene seed and an index rather than
 * by time. Methods that change d.Transform save it first and restore it before drawing glyphs
 * through DrawGlyphAt.
 */
using System;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Windows.Foundation;

// MV 再生時の歌詞演出を Win2D で描くレンダラー。
namespace PribeZa {
    internal sealed partial class WorldMvLyricsRenderer : IDisposable {
        // 文字下の心拍線を左から引き、通過した文字を持ち上げる。
        private void HeartbeatLine(CanvasDrawingSession d, MvText t, in MvScene s) {
            MvGlyph[] glyphs = t.Glyphs;
            int count = glyphs.Length;
            WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.HeartbeatLine);
            float size = s.FontSize;
            float amplitude = size * 0.42f;
            // head is a position counted in glyph indices, since DrawHeartbeatRow compares it with
            // row index ranges; past count + 1 every row is fully drawn and the line switches to
            // its beat-driven look.
            float head = HeartbeatHead(in s, in timing);
            bool finished = head > count + 1;
            float pulse = BeatPulseOf(in s, 3f);
            // Once finished, the line's alpha pulses between 0.75 and 1.0 with the beat, and its
            // width grows up to 1.5 times; e.g. size 40 gives max(2, 1.6) = 2 px, or 3 px at full
            // pulse.
            Windows.UI.Color lineColor = Alpha(s.Accent, (finished ? 0.75f + 0.25f * pulse : 0.95f) * s.Fade);
            float lineWidth = Math.Max(2f, size * 0.04f) * (finished ? 1f + 0.5f * pulse : 1f);

            // 行ごとに線を引く。
            int first = 0;
            // Splits the glyph array into rows by extending last while the next glyph shares the
            // first glyph's row; e.g. rows [0,0,0,1,1] give ranges 0..2 and 3..4. This relies on
            // glyphs of one row being contiguous.
            while (first < count) {
                int last = first;
                while (last + 1 < count && glyphs[last + 1].Row == glyphs[first].Row) {
                    last++;
                }
                DrawHeartbeatRow(d, in s, glyphs, first, last, head, amplitude, lineColor, lineWidth);
                first = last + 1;
            }

            // Glyphs are drawn after all rows so that they sit on top of the line.
            for (int i = 0; i < count; i++) {
                ref MvGlyph glyph = ref glyphs[i];
                float since = SinceStart(in s, i, in timing);
                if (since < 0f) {
                    continue;
                }
                float progress = Clamp01(since / timing.Span);
                // The lift follows sin(pi * progress), which peaks at mid-span and returns to
                // rest; e.g. size 40 at progress 0.5 rises 12 px. After 0.6 s the beat pulse adds
                // up to 3.5% of the size upward.
                float y = CenterY(in s, in glyph) - MathF.Sin(MathF.PI * progress) * size * 0.3f - (since > 0.6f ? pulse * size * 0.035f : 0f);
                // Opacity ramps in over the first 0.06 s after the glyph's start.
                DrawGlyphAt(d, in glyph, in s, CenterX(in s, in glyph), y, 1f, 1f, 0f, s.Fade * Clamp01(since / 0.06f), Land(in s, since, timing.Span, s.Text), -1f);
            }
        }

        /// <summary>
        /// Draws one row's heartbeat trace, cut off where the head has reached, and puts a glowing
        /// dot at the tip while the trace is still growing.
        /// </summary>
        private void DrawHeartbeatRow(CanvasDrawingSession d, in MvScene s, MvGlyph[] glyphs, int first, int last, float head, float amplitude, Windows.UI.Color color, float width) {
            float size = s.FontSize;
            // A row begins one index early: with head between first - 1 and first, the tip travels
            // from the row's left padding to the first glyph's centre.
            if (head < first - 1) {
                return;
            }
            // The baseline lies 0.62 font sizes below the first glyph's centre, and the trace
            // extends 0.6 font sizes past both ends of the row.
            float baseY = CenterY(in s, in glyphs[first]) + size * 0.62f;
            float left = s.OriginX + glyphs[first].X - size * 0.6f;
            float right = s.OriginX + glyphs[last].X + glyphs[last].Width + size * 0.6f;

            // 線の先端がいまどこまで届いているか。
            float reach;
            // Worked cases for row 0..4: head 5 or more reaches right; head -0.5 reaches halfway
            // from left to glyph 0's centre; head 2.25 reaches a quarter of the way from glyph 2's
            // centre to glyph 3's.
            if (head >= last + 1) {
                reach = right;
            } else if (head < first) {
                reach = left + (CenterX(in s, in glyphs[first]) - left) * (head - first + 1f);
            } else {
                // Here first <= head < last + 1, so index is always within the row; the last glyph
                // interpolates toward the right end instead of a next glyph.
                int index = (int)MathF.Floor(head);
                float fraction = head - index;
                float from = CenterX(in s, in glyphs[index]);
                float to = index < last ? CenterX(in s, in glyphs[index + 1]) : right;
                reach = from + (to - from) * fraction;
            }

            float penX = left;
            float penY = baseY;
            bool cut = false;
            for (int i = first; i <= last && !cut; i++) {
                float cx = CenterX(in s, in glyphs[i]);
                // HeartbeatShape is read as interleaved pairs: x is scaled by glyph width around
                // the glyph centre, and y is scaled by amplitude upward from the baseline.
                for (int k = 0; k < HeartbeatShape.Length; k += 2) {
                    float x = cx + HeartbeatShape[k] * glyphs[i].Width;
                    float y = baseY - HeartbeatShape[k + 1] * amplitude;
                    // The first segment that crosses reach is cut, and drawing stops. The pen is
                    // left at the cut point, which the tip dot uses.
                    if (!SegmentUpTo(d, ref penX, ref penY, x, y, reach, color, width)) {
                        cut = true;
                        break;
                    }
                }
            }
            // The closing flat segment back to the baseline at the right end is drawn only if no
            // earlier segment was cut.
            if (!cut) {
                SegmentUpTo(d, ref penX, ref penY, right, baseY, reach, color, width);
            }

            // 引き途中なら先端に光点を置く。
            if (reach < right) {
                d.FillCircle(penX, penY, size * 0.13f, Alpha(s.Accent, 0.25f * s.Fade));
                d.FillCircle(penX, penY, size * 0.055f, Alpha(White, s.Fade));
            }
        }

        // (px, py) から (x, y) へ線を引く。reach を越える分は切り、切ったら false を返す。
        private bool SegmentUpTo(CanvasDrawingSession d, ref float px, ref float py, float x, float y, float reach, Windows.UI.Color color, float width) {
            // An end point at or before reach is drawn in full, and the pen advances to it.
            if (x <= reach) {
                Line(d, px, py, x, y, color, width, true);
                px = x;
                py = y;
                return true;
            }
            // Otherwise the segment is cut at x = reach by linear interpolation; e.g. pen (100,
            // 50), target (140, 30), reach 120 gives ratio 0.5 and an end at (120, 40). Clamp01
            // keeps the end point on the segment.
            float ratio = x > px ? (reach - px) / (x - px) : 0f;
            float reachY = py + (y - py) * Clamp01(ratio);
            Line(d, px, py, reach, reachY, color, width, true);
            px = reach;
            py = reachY;
            return false;
        }

        // 上端から光の柱が降り、着地した文字が輪を広げる。
        private void LightPillar(CanvasDrawingSession d, MvText t, in MvScene s) {
            // Only the top edge of the area is used: every beam starts there.
            var (_, top, _, _) = AreaOf(in s);
            WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.LightPillar);
            float size = s.FontSize;
            Windows.UI.Color beamColor = Blend(s.Accent, White, 0.45f);
            Windows.UI.Color flashColor = Blend(s.Accent, White, 0.7f);
            for (int i = 0; i < t.Glyphs.Length; i++) {
                ref MvGlyph glyph = ref t.Glyphs[i];
                float since = SinceStart(in s, i, in timing);
                float cx = CenterX(in s, in glyph);
                float cy = CenterY(in s, in glyph);
                // A beam is visible from 0.1 s before the glyph's start until 0.55 s after it.
                if (since > -0.1f && since < 0.55f) {
                    // The beam's bottom descends with ease-out from the area top to just below the
                    // glyph (cy + 0.45 size) during the first 0.14 s of the window; e.g. since =
                    // -0.03 gives input 0.5.
                    float bottom = top + (cy + size * 0.45f - top) * EaseOut(Clamp01((since + 0.1f) / 0.14f));
                    // Full strength before the glyph starts, then a linear fade to zero at 0.55 s;
                    // the beam also narrows to 55% of its start width.
                    float strength = (since < 0f ? 1f : 1f - Clamp01(since / 0.55f)) * s.Fade;
                    float beamWidth = glyph.Width * 0.8f * (1f - 0.45f * Clamp01(since / 0.55f));
                    // The beam is split into 12 bands whose weight grows as ((k+1)/12)^1.6, from
                    // about 0.02 at the top to 1 at the bottom, so it brightens downward. The
                    // extra 0.5 px of height overlaps bands to hide seams.
                    float band = (bottom - top) / 12f;
                    for (int k = 0; k < 12; k++) {
                        float weight = MathF.Pow((k + 1) / 12f, 1.6f);
                        d.FillRectangle(cx - beamWidth / 2f, top + band * k, beamWidth, band + 0.5f, Alpha(beamColor, 0.16f * weight * strength));
                        d.FillRectangle(cx - beamWidth * 0.3f, top + band * k, beamWidth * 0.6f, band + 0.5f, Alpha(beamColor, 0.2f * weight * strength));
                    }
                    // A thin white core runs the full height of the beam.
                    d.FillRectangle(cx - beamWidth * 0.08f, top, beamWidth * 0.16f, bottom - top, Alpha(White, 0.6f * strength));
                    if (since >= 0f) {
                        // The landing ring is a flattened ellipse (height 0.2 of width) under the
                        // glyph. Over 0.5 s it grows from 0.3 to 1.1 glyph widths while fading
                        // out.
                        float ring = Clamp01(since / 0.5f);
                        float radius = glyph.Width * (0.3f + 0.8f * EaseOut(ring));
                        d.DrawEllipse(cx, cy + size * 0.5f, radius, radius * 0.2f, Alpha(s.Accent, (1f - ring) * s.Fade), Math.Max(1.5f, size * 0.02f));
                    }
                }
                if (since < 0f) {
                    continue;
                }
                // Scale settles from 1.06 to 1.0 over the timing span, and colour blends from the
                // flash colour toward the text colour over 0.45 s.
                float scale = 1.06f - 0.06f * EaseOut(Clamp01(since / timing.Span));
                DrawGlyphAt(d, in glyph, in s, cx, cy, scale, scale, 0f, s.Fade * Clamp01(since / 0.07f), Blend(flashColor, s.Text, since / 0.45f), -1f);
            }
        }

        // 上端から糸で吊られた文字が揺れながら下りてくる。
        private void Hanging(CanvasDrawingSession d, MvText t, in MvScene s) {
            var (_, top, _, _) = AreaOf(in s);
            WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Hanging);
            float size = s.FontSize;
            Windows.UI.Color cordColor = Alpha(s.Text, 0.55f * s.Fade);
            Windows.UI.Color pinColor = Alpha(s.Accent, s.Fade);
            // 1 周目で糸、2 周目で文字を描く。
            for (int pass = 0; pass < 2; pass++) {
                for (int i = 0; i < t.Glyphs.Length; i++) {
                    ref MvGlyph glyph = ref t.Glyphs[i];
                    float since = SinceStart(in s, i, in timing);
                    float progress = Clamp01(since / timing.Span);
                    if (progress <= 0f) {
                        continue;
                    }
                    float glyphTop = CenterY(in s, in glyph) - size * 0.5f;
                    // Cord length is the distance from just above the area top to the glyph top,
                    // at least 0.2 font sizes, scaled by the eased progress so the glyph lowers
                    // into place.
                    float length = Math.Max(size * 0.2f, glyphTop - top + size * 0.05f) * EaseOutBack(progress);
                    // swing, in radians, has a per-glyph random amplitude centred on zero (0.55
                    // times Rand minus one half). It decays with a 0.9 s time constant while
                    // oscillating at 5.2 rad/s. A 0.03 rad idle sway on scene time is added,
                    // phase-shifted per glyph so neighbours differ.
                    float swing = (Rand(s.Seed, i * 9) - 0.5f) * 0.55f * MathF.Exp(-since / 0.9f) * MathF.Cos(since * 5.2f) + 0.03f * MathF.Sin(s.Elapsed * 1.6f + i * 1.3f);
                    float anchorX = CenterX(in s, in glyph);
                    float anchorY = top - size * 0.05f;
                    // The cord end is the anchor plus (sin, cos) times length, so zero swing hangs
                    // straight down in y-down canvas space.
                    float sin = MathF.Sin(swing);
                    float cos = MathF.Cos(swing);
                    if (pass == 0) {
                        Line(d, anchorX, anchorY, anchorX + sin * length, anchorY + cos * length, cordColor, Math.Max(1f, size * 0.012f), false);
                        d.FillCircle(anchorX + sin * length, anchorY + cos * length, size * 0.025f, pinColor);
                    } else {
                        // The glyph centre sits half a font size further along the cord, so its
                        // top meets the pin. It is rotated by the negated swing angle and fades in
                        // over the first quarter of progress.
                        DrawGlyphAt(d, in glyph, in s, anchorX + sin * (length + size * 0.5f), anchorY + cos * (length + size * 0.5f), 1f, 1f, -swing, s.Fade * Clamp01(progress * 4f), Land(in s, since, timing.Span, s.Text), -1f);
                    }
                }
            }
        }

        // 風の筋とともに文字が右から舞い込んでくる。
        private void WindFlutter(CanvasDrawingSession d, MvText t, in MvScene s) {
            MvGlyph[] glyphs = t.Glyphs;
            var (left, top, width, height) = AreaOf(in s);
            WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.WindFlutter);
            float size = s.FontSize;
            // settled is when the last glyph finishes entering; calm ramps from 0 to 1 over the
            // following 0.4 s, and the streaks disappear once it reaches 1.
            float settled = ElementStart(in s, glyphs.Length - 1, in timing) + timing.Span;
            float calm = Clamp01((s.Elapsed - settled) / 0.4f);
            if (calm < 1f) {
                Windows.UI.Color streakColor = Alpha(White, 0.22f * (1f - calm) * s.Fade);
                for (int k = 0; k < 14; k++) {
                    float y = top + Rand(s.Seed, k * 7 + 1) * height;
                    float length = size * (1.2f + Rand(s.Seed, k * 7 + 2) * 2.4f);
                    float speed = width * (1.4f + Rand(s.Seed, k * 7 + 3) * 0.8f);
                    // Each streak moves left at its own speed, with a random phase, and wraps with
                    // a period of width * 1.6 + length. E.g. width 1000 and length 60 give a 1660
                    // px period, so x spans from 30 px right of the right edge back about 1630 px.
                    float x = left + width - (s.Elapsed * speed + Rand(s.Seed, k * 7 + 4) * width * 2f) % (width * 1.6f + length) + length * 0.5f;
                    Line(d, x, y, x + length, y, streakColor, Math.Max(1f, size * 0.012f), false);
                }
            }
            for (int i = 0; i < glyphs.Length; i++) {
                ref MvGlyph glyph = ref glyphs[i];
                float since = SinceStart(in s, i, in timing);
                float progress = Clamp01(since / timing.Span);
                if (progress <= 0f) {
                    continue;
                }
                float eased = EaseOut(progress);
                // The glyph starts displaced to the right by 0.55 to 0.9 area widths (for Rand in
                // 0..1) and vertically by up to ±0.35 of the height plus a sine wobble. All
                // offsets scale by 1 - eased, reaching zero on arrival.
                float dx = (1f - eased) * (width * 0.55f + Rand(s.Seed, i * 3) * width * 0.35f);
                float dy = (1f - eased) * (Rand(s.Seed, i * 3 + 1) - 0.5f) * height * 0.7f + MathF.Sin(progress * 9f + i) * size * 0.22f * (1f - eased);
                // The horizontal scale tumbles with |cos| while blending toward 1 as eased^2
                // grows. The 0.15 floor keeps the glyph from collapsing to a line.
                float flip = Math.Max(0.15f, MathF.Abs(MathF.Cos(progress * 7f + i)) * (1f - eased * eased) + eased * eased);
                DrawGlyphAt(d, in glyph, in s, CenterX(in s, in glyph) + dx, CenterY(in s, in glyph) + dy, flip, 1f, MathF.Sin(progress * 11f + i * 2) * 0.8f * (1f - eased), s.Fade * Clamp01(progress * 3f), Land(in s, since, timing.Span, s.Text), -1f);
            }
        }

        // 落ちてきた文字が着地でつぶれ、ぷるぷると揺れて戻る。
        private void Jelly(CanvasDrawingSession d, MvText t, in MvScene s) {
            WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Jelly);
            float size = s.FontSize;
            // The beat pulse is scaled to at most a 6% squash, applied only to glyphs that have
            // settled.
            float squash = BeatPulseOf(in s, 4f) * 0.06f;
            for (int i = 0; i < t.Glyphs.Length; i++) {
                ref MvGlyph glyph = ref t.Glyphs[i];
                float since = SinceStart(in s, i, in timing);
                if (since < 0f) {
                    continue;
                }
                float cx = CenterX(in s, in glyph);
                float cy = CenterY(in s, in glyph);
                float floor = cy + size * 0.42f;
                float scaleX, scaleY;
                float drop = 0f;
                // During the first 0.12 s the glyph falls from 0.55 font sizes above, easing in,
                // stretched to 1.18 tall and 0.86 wide.
                if (since < 0.12f) {
                    float fall = since / 0.12f;
                    drop = -size * 0.55f * (1f - fall * fall);
                    scaleY = 1.18f;
                    scaleX = 0.86f;
                } else {
                    float after = since - 0.12f;
                    // A damped cosine with a 0.18 s period and a 0.17 s decay constant. At
                    // landing, wobble = 1 gives scaleY 0.7 and scaleX about 1.43, roughly keeping
                    // area constant.
                    float wobble = MathF.Exp(-after / 0.17f) * MathF.Cos(2f * MathF.PI * after / 0.18f);
                    scaleY = 1f - 0.3f * wobble;
                    scaleX = 1f / Math.Max(0.55f, scaleY);
                }
                if (since > 0.6f) {
                    scaleY *= 1f - squash;
                    scaleX *= 1f + squash;
                }
                // y = floor - (floor - cy) * scaleY keeps the glyph's bottom on the floor; e.g.
                // size 40 and scaleY 0.7 move the centre 5.04 px lower.
                DrawGlyphAt(d, in glyph, in s, cx, floor - (floor - cy) * scaleY + drop, scaleX, scaleY, 0f, s.Fade * Clamp01(since / 0.05f), Land(in s, since, timing.Span, s.Text), -1f);
            }
        }

        // 寝かせた文字がドミノのように順に起き上がる。
        private void Domino(CanvasDrawingSession d, MvText t, in MvScene s) {
            WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Domino);
            float size = s.FontSize;
            // The waiting marks fade in over the first 0.15 s of the scene.
            float markAlpha = 0.55f * s.Fade * Clamp01(s.Elapsed / 0.15f);
            for (int i = 0; i < t.Glyphs.Length; i++) {
                ref MvGlyph glyph = ref t.Glyphs[i];
                float since = SinceStart(in s, i, in timing);
                // The pivot is the glyph's bottom-left corner: 6% of the width in from its left
                // edge and 0.42 font sizes below its centre.
                float pivotX = s.OriginX + glyph.X + glyph.Width * 0.06f;
                float pivotY = CenterY(in s, in glyph) + size * 0.42f;
                // A glyph that has not started yet shows only a thin accent bar lying where it
                // will stand.
                if (since < 0f) {
                    d.FillRectangle(pivotX, pivotY - size * 0.035f, glyph.Width * 0.88f, size * 0.035f, Alpha(s.Accent, markAlpha));
                    continue;
                }
                float progress = Clamp01(since / timing.Span);
                // The angle goes from pi/2 (lying down) to 0 (upright) with the eased progress.
                float angle = MathF.PI / 2f * (1f - EaseOutBack(progress));
                // The pivot-to-centre offset is rotated by angle; at angle 0 the centre lands at X
                // + 0.5 width, back on the glyph's own centre.
                float offsetX = glyph.Width * 0.44f;
                float offsetY = -(pivotY - CenterY(in s, in glyph));
                float cos = MathF.Cos(angle);
                float sin = MathF.Sin(angle);
                DrawGlyphAt(d, in glyph, in s, pivotX + offsetX * cos - offsetY * sin, pivotY + offsetX * sin + offsetY * cos, 1f, 1f, angle, s.Fade * Clamp01(progress * 5f), Land(in s, since, timing.Span, s.Text), -1f);
            }
        }

        // スロットのリールが回って正しい文字で止まる。
        private void SlotReel(CanvasDrawingSession d, MvText t, in MvScene s) {
            MvGlyph[] glyphs = t.Glyphs;
            int count = glyphs.Length;
            WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.SlotReel);
            float size = s.FontSize;
            Windows.UI.Color windowColor = Alpha(PanelColor, 0.72f * s.Fade * Clamp01(s.Elapsed / 0.12f));
            Windows.UI.Color shadeColor = Alpha(Black, 0.45f * s.Fade);
            for (int i = 0; i < count; i++) {
                ref MvGlyph glyph = ref glyphs[i];
                float cx = CenterX(in s, in glyph);
                float cy = CenterY(in s, in glyph);
                // Each reel window is at least 0.6 font sizes wide and 86% of the row height,
                // centred on its glyph.
                float w = Math.Max(glyph.Width, size * 0.6f);
                float h = t.RowHeight * 0.86f;
                float left = cx - w / 2f;
                float top = cy - h / 2f;
                float start = ElementStart(in s, i, in timing);
                d.FillRoundedRectangle(left, top, w, h, size * 0.08f, size * 0.08f, windowColor);
                // Once the reel's stop time has passed, only the static glyph is drawn, and no
                // clipping is needed.
                if (s.Elapsed >= start + timing.Span) {
                    DrawGlyphAt(d, in glyph, in s, cx, cy, 0.84f, 0.84f, 0f, s.Fade, Land(in s, s.Elapsed - start, timing.Span, s.Text), s.OutlineWidth * 0.6f);
                    continue;
                }
                // reel is an offset in slot heights. Before the start it counts down from 14 *
                // start toward 0 with ease-out (e.g. start 0.5 gives 7 slots at time 0). After the
                // start it makes a small sine dip of -0.14 slots over the span as a settling
                // bounce.
                float reel = s.Elapsed < start ? 14f * start * (1f - EaseOut(s.Elapsed / start)) : -0.14f * MathF.Sin(MathF.PI * Clamp01((s.Elapsed - start) / timing.Span));
                // Only faces slot and slot + 1 can overlap the window, so only those two are
                // drawn.
                int slot = (int)MathF.Floor(reel);
                // Ghost copies at ±14% of the height give a motion blur until 0.12 s before the
                // reel stops.
                bool blurred = s.Elapsed < start - 0.12f;
                Windows.UI.Color reelColor = s.Elapsed < start ? ReelColor : s.Accent;
                // Drawing inside the using block is limited to the window rectangle, and the clip
                // ends when it is disposed.
                using (WorldRectClip clip = clipper.Begin(d, new Rect(left, top, w, h))) {
                    for (int k = slot; k <= slot + 1; k++) {
                        int shown = i;
                        // Face 0 is always the correct glyph. Other faces show a hashed glyph from
                        // the same text, bumped to the next index if it matches the correct one,
                        // so the real glyph appears only on face 0 when the text has more than one
                        // glyph.
                        if (k != 0) {
                            shown = (int)(WorldMvLyricsCatalog.Hash(s.Seed, i * 31 + k + 1000) % (uint)count);
                            if (shown == i && count > 1) {
                                shown = (shown + 1) % count;
                            }
                        }
                        // Face k is centred at cy + (reel - k) * h, so reel 0 puts face 0 exactly
                        // in the window.
                        float y = cy + (reel - k) * h;
                        if (blurred) {
                            DrawGlyphAt(d, in glyphs[shown], in s, cx, y - h * 0.14f, 0.84f, 0.84f, 0f, 0.25f * s.Fade, reelColor, 0f);
                            DrawGlyphAt(d, in glyphs[shown], in s, cx, y + h * 0.14f, 0.84f, 0.84f, 0f, 0.25f * s.Fade, reelColor, 0f);
                        }
                        DrawGlyphAt(d, in glyphs[shown], in s, cx, y, 0.84f, 0.84f, 0f, s.Fade, reelColor, s.OutlineWidth * 0.6f);
                    }
                    // Dark bands over the top and bottom 16% of the window suggest the drum's
                    // curvature.
                    d.FillRectangle(left, top, w, h * 0.16f, shadeColor);
                    d.FillRectangle(left, top + h * 0.84f, w, h * 0.16f, shadeColor);
                }
            }
        }

        // 文字が弾けて紙吹雪を飛ばす。
        private void Confetti(CanvasDrawingSession d, MvText t, in MvScene s) {
            WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Confetti);
            float size = s.FontSize;
            // Each confetti piece's transform is composed onto the saved one, which is restored
            // before the glyphs are drawn.
            Matrix3x2 saved = d.Transform;
            for (int i = 0; i < t.Glyphs.Length; i++) {
                ref MvGlyph glyph = ref t.Glyphs[i];
                float since = SinceStart(in s, i, in timing);
                // Pieces live for 1.5 s after the glyph starts; they fade in over 0.04 s and out
                // over the last 0.5 s.
                if (since < 0f || since > 1.5f) {
                    continue;
                }
                float originX = CenterX(in s, in glyph);
                float originY = CenterY(in s, in glyph) - size * 0.3f;
                float alpha = (1f - Clamp01((since - 1f) / 0.5f)) * Clamp01(since / 0.04f) * s.Fade;
                for (int k = 0; k < 7; k++) {
                    float spread = Rand(s.Seed, i * 29 + k * 3);
                    float power = Rand(s.Seed, i * 29 + k * 3 + 1);
                    float spin = Rand(s.Seed, i * 29 + k * 3 + 2);
                    // Launch angles are centred straight up (-pi/2 in y-down space) and spread
                    // ±1.1 rad.
                    float angle = -MathF.PI / 2f + (spread - 0.5f) * 2.2f;
                    float speed = size * (4f + power * 5.5f);
                    // A cosine used as the y scale mimics a flat piece flipping. Near-zero values
                    // are skipped so no degenerate transform is used.
                    float flip = MathF.Cos(since * (9f + power * 8f));
                    if (MathF.Abs(flip) < 0.02f) {
                        continue;
                    }
                    // The order is scale, then spin, then translate, then the saved transform.
                    // Position is a projectile: 0.75 * cos * speed * t horizontally, sin * speed *
                    // t plus 6.5 * size * t^2 of gravity vertically.
                    d.Transform = Matrix3x2.CreateScale(1f, flip) * Matrix3x2.CreateRotation(angle + since * (5f + spin * 7f)) * Matrix3x2.CreateTranslation(originX + MathF.Cos(angle) * speed * since * 0.75f, originY + MathF.Sin(angle) * speed * since + size * 6.5f * since * since) * saved;
                    d.FillRectangle(-size * 0.06f, -size * 0.035f, size * 0.12f, size * 0.07f, Alpha(ConfettiColor(in s, (i + k) % 5), alpha));
                }
            }
            d.Transform = saved;
            for (int i = 0; i < t.Glyphs.Length; i++) {
                ref MvGlyph glyph = ref t.Glyphs[i];
                float since = SinceStart(in s, i, in timing);
                float progress = Clamp01(since / timing.Span);
                if (progress <= 0f) {
                    continue;
                }
                // Scale grows from 0.3 to full size with the eased progress, and opacity reaches 1
                // by a third of the span.
                float scale = 0.3f + 0.7f * EaseOutBack(progress);
                DrawGlyphAt(d, in glyph, in s, CenterX(in s, in glyph), CenterY(in s, in glyph), scale, scale, 0f, s.Fade * Clamp01(progress * 3f), Land(in s, since, timing.Span, s.Text), -1f);
            }
        }

        /// <summary>
        /// Maps palette indices 0 to 4 to colours; any other index also falls to green. The caller
        /// passes values modulo 5.
        /// </summary>
        private static Windows.UI.Color ConfettiColor(in MvScene s, int index) {
            switch (index) {
            case 0:
                return s.Accent;
            case 1:
                return PinkColor;
            case 2:
                return YellowColor;
            case 3:
                return White;
            default:
                return GreenColor;
            }
        }

        // 文字がきらめきとともに現れ、その後もときどき星が瞬く。
        private void Sparkle(CanvasDrawingSession d, MvText t, in MvScene s) {
            MvGlyph[] glyphs = t.Glyphs;
            int count = glyphs.Length;
            WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Sparkle);
            float size = s.FontSize;
            for (int i = 0; i < count; i++) {
                ref MvGlyph glyph = ref glyphs[i];
                float since = SinceStart(in s, i, in timing);
                float progress = Clamp01(since / timing.Span);
                if (progress <= 0f) {
                    continue;
                }
                float scale = 0.94f + 0.06f * EaseOut(progress);
                // Glyph colour blends from the accent toward the text colour starting 0.1 s after
                // the glyph's start.
                DrawGlyphAt(d, in glyph, in s, CenterX(in s, in glyph), CenterY(in s, in glyph), scale, scale, 0f, EaseOut(progress) * s.Fade, Blend(s.Accent, s.Text, (since - 0.1f) / 0.5f), -1f);
            }
            for (int i = 0; i < count; i++) {
                ref MvGlyph glyph = ref glyphs[i];
                float since = SinceStart(in s, i, in timing);
                // Three sparkles per glyph, each delayed by up to 0.25 s and living 0.6 s. Size
                // follows sin(pi * life), growing then shrinking, and rotation advances with life.
                for (int k = 0; k < 3; k++) {
                    int key = i * 17 + k;
                    float life = (since - Rand(s.Seed, key) * 0.25f) / 0.6f;
                    if (life <= 0f || life >= 1f) {
                        continue;
                    }
                    SparkleAt(d, CenterX(in s, in glyph) + (Rand(s.Seed, key + 5) - 0.5f) * glyph.Width * 1.3f, CenterY(in s, in glyph) + (Rand(s.Seed, key + 9) - 0.5f) * size, size * 0.2f * (0.6f + Rand(s.Seed, key + 13) * 0.7f) * MathF.Sin(MathF.PI * life), life * 1.4f, in s);
                }
            }
            // Ambient twinkles split time into 0.45 s cycles, and each cycle picks two glyphs by
            // hashing the cycle number; e.g. Elapsed 1.0 gives cycle 2 and phase about 0.22.
            int cycle = (int)(s.Elapsed / 0.45f);
            float phase = Frac(s.Elapsed / 0.45f);
            for (int k = 0; k < 2; k++) {
                int target = (int)(WorldMvLyricsCatalog.Hash(s.Seed, cycle * 7 + k) % (uint)count);
                // Glyphs still within 0.6 s of their start are skipped so ambient twinkles don't
                // overlap their entrance sparkles.
                if (SinceStart(in s, target, in timing) < 0.6f) {
                    continue;
                }
                ref MvGlyph glyph = ref glyphs[target];
                SparkleAt(d, CenterX(in s, in glyph) + (Rand(s.Seed, cycle * 7 + k + 50) - 0.5f) * glyph.Width, CenterY(in s, in glyph) + (Rand(s.Seed, cycle * 7 + k + 60) - 0.5f) * size * 0.8f, size * 0.16f * MathF.Sin(MathF.PI * phase), phase, in s);
            }
        }

        /// <summary>
        /// Draws a star in the accent colour with a smaller white star (55% size) on top at the
        /// same rotation.
        /// </summary>
        private void SparkleAt(CanvasDrawingSession d, float x, float y, float size, float rotation, in MvScene s) {
            FillStar(d, x, y, size, rotation, Alpha(s.Accent, 0.8f * s.Fade));
            FillStar(d, x, y, size * 0.55f, rotation, Alpha(White, s.Fade));
        }

        // 文字の輪郭が波紋のように広がり、拍ごとにもう一度響く。
        private void OutlineEcho(CanvasDrawingSession d, MvText t, in MvScene s) {
            WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.OutlineEcho);
            float size = s.FontSize;
            // A negative BeatPhase means no beat is known, so a one-second cycle from the scene
            // time is used instead.
            float beat = s.BeatPhase >= 0f ? s.BeatPhase : Frac(s.Elapsed);
            float strokeWidth = Math.Max(1.5f, size * 0.025f);
            for (int i = 0; i < t.Glyphs.Length; i++) {
                ref MvGlyph glyph = ref t.Glyphs[i];
                float since = SinceStart(in s, i, in timing);
                if (since < 0f) {
                    continue;
                }
                float cx = CenterX(in s, in glyph);
                float cy = CenterY(in s, in glyph);
                for (int k = 0; k < 3; k++) {
                    // Three outline rings staggered by 0.08 s, each growing to 1.75 times over
                    // 0.55 s while fading; rings outside the open range 0..1 are not drawn.
                    float ring = Clamp01((since - k * 0.08f) / 0.55f);
                    if (ring > 0f && ring < 1f) {
                        StrokeGlyphAt(d, in glyph, in s, cx, cy, 1f + 0.75f * EaseOut(ring), Alpha(s.Accent, (1f - ring) * 0.85f * s.Fade), strokeWidth, RoundStroke);
                    }
                }
                // After 0.8 s, during the first 60% of each beat, a fainter echo outline grows to
                // 1.35 times.
                if (since > 0.8f && beat < 0.6f) {
                    StrokeGlyphAt(d, in glyph, in s, cx, cy, 1f + 0.35f * EaseOut(beat / 0.6f), Alpha(s.Accent, (1f - beat / 0.6f) * 0.35f * s.Fade), strokeWidth, RoundStroke);
                }
                float progress = Clamp01(since / timing.Span);
                // The filled glyph scales from 0.8 to 1 and is fully opaque by half the span.
                float scale = 0.8f + 0.2f * EaseOutBack(progress);
                DrawGlyphAt(d, in glyph, in s, cx, cy, scale, scale, 0f, s.Fade * Clamp01(progress * 2f), Land(in s, since, timing.Span, s.Text), -1f);
            }
        }

        // 切り抜き文字のように、色紙に載った文字が傾いて貼られる。
        private void Ransom(CanvasDrawingSession d, MvText t, in MvScene s) {
            WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.Ransom);
            float size = s.FontSize;
            Matrix3x2 saved = d.Transform;
            for (int i = 0; i < t.Glyphs.Length; i++) {
                ref MvGlyph glyph = ref t.Glyphs[i];
                float progress = Clamp01(SinceStart(in s, i, in timing) / timing.Span);
                if (progress <= 0f) {
                    continue;
                }
                Windows.UI.Color paper;
                // The paper colour is picked from five by a per-glyph hash, and the ink switches
                // to a dark colour on papers with luminance above 0.55.
                switch (WorldMvLyricsCatalog.Hash(s.Seed, i * 11 + 5) % 5u) {
                case 0:
                    paper = PaperColor;
                    break;
                case 1:
                    paper = s.Accent;
                    break;
                case 2:
                    paper = DarkPaperColor;
                    break;
                case 3:
                    paper = YellowColor;
                    break;
                default:
                    paper = PinkColor;
                    break;
                }
                Windows.UI.Color ink = Luminance(paper) > 0.55f ? DarkInk : White;
                // With Rand in 0..1, each cutout is 0.88 to 1.12 times its base size and tilted
                // within ±0.12 rad.
                float cut = 0.88f + Rand(s.Seed, i * 11 + 6) * 0.24f;
                float tilt = (Rand(s.Seed, i * 11 + 7) - 0.5f) * 0.24f;
                float eased = EaseOut(progress);
                float zoom = 1f + 0.45f * (1f - eased);
                // It enters 1.45 times larger with an extra 0.5 rad of rotation, alternating
                // direction by index parity, and settles to its tilt and size.
                float angle = tilt + (1f - eased) * 0.5f * (i % 2 == 1 ? 1 : -1);
                float alpha = s.Fade * Clamp01(progress * 3f);
                float cx = CenterX(in s, in glyph);
                float cy = CenterY(in s, in glyph) + (Rand(s.Seed, i * 11 + 8) - 0.5f) * size * 0.14f;
                float w = (glyph.Width + size * 0.14f) * cut;
                float h = size * 1.08f * cut;
                // The shadow and paper are drawn in local space centred on the glyph. The
                // transform is restored before DrawGlyphAt, which receives the same angle and a
                // matching scale itself.
                d.Transform = Matrix3x2.CreateScale(zoom) * Matrix3x2.CreateRotation(angle) * Matrix3x2.CreateTranslation(cx, cy) * saved;
                d.FillRectangle(-w / 2f + size * 0.05f, -h / 2f + size * 0.06f, w, h, Alpha(Black, 0.4f * alpha));
                d.FillRectangle(-w / 2f, -h / 2f, w, h, Alpha(paper, alpha));
                d.Transform = saved;
                float glyphScale = cut * 0.86f * zoom;
                DrawGlyphAt(d, in glyph, in s, cx, cy, glyphScale, glyphScale, angle, alpha, ink, 0f);
            }
        }

        // フレーズ単位で拍に合わせて叩きつけるように出す。
        private void BeatChop(CanvasDrawingSession d, MvText t, in MvScene s) {
            MvGlyph[] glyphs = t.Glyphs;
            int count = glyphs.Length;
            float size = s.FontSize;
            // phrases holds each phrase's first glyph index, and PhraseEnd gives its last.
            int[] phrases = PhrasesOf(t, 4);
            int phraseCount = phrases.Length;
            float interval = 0.4f;
            float offset = 0f;
            // The beat is halved until it is at most 0.45 s; e.g. 1.2 s becomes 0.6 and then 0.3.
            if (s.BeatSeconds > 0f) {
                interval = s.BeatSeconds;
                while (interval > 0.45f) {
                    interval /= 2f;
                }
                // phase is where the scene start falls within a subdivided beat. offset is the
                // time to the next subdivision, so phrase starts land on beats. Past 60% of an
                // interval it moves one interval earlier, and Math.Max then clamps that start to
                // zero.
                float phase = Frac(Frac(s.BeatPhase - s.Elapsed / s.BeatSeconds + 100f) * s.BeatSeconds / interval);
                offset = phase > 0f ? (1f - phase) * interval : 0f;
                if (offset > interval * 0.6f) {
                    offset -= interval;
                }
            }
            // If there are more phrases than the limit, the interval shrinks so all phrases arrive
            // within limit intervals; e.g. limit 8 with 12 phrases gives 8/12 of the interval.
            int limit = WorldMvLyricsCatalog.BeatChopPhraseLimit(count);
            if (phraseCount > limit) {
                interval *= (float)limit / phraseCount;
            }
            // current is the latest phrase whose start time has passed, or -1 if none has.
            int current = -1;
            for (int p = 0; p < phraseCount; p++) {
                if (s.Elapsed >= Math.Max(0f, offset + p * interval)) {
                    current = p;
                }
            }
            float currentStart = current >= 0 ? Math.Max(0f, offset + current * interval) : 0f;
            for (int p = 0; p < phraseCount; p++) {
                float since = s.Elapsed - Math.Max(0f, offset + p * interval);
                if (since < 0f) {
                    continue;
                }
                int first = phrases[p];
                int last = PhraseEnd(phrases, p, count);
                var (left, top, width, height) = BoundsOf(in s, t, first, last);
                float midX = left + width / 2f;
                float midY = top + height / 2f;
                // Each phrase slams in from 1.35 times to normal size over 0.12 s, scaled about
                // the centre of its bounds.
                float scale = 1.35f - 0.35f * EaseOut(Clamp01(since / 0.12f));
                // Earlier phrases dim to 55% for 0.15 s after a new phrase lands.
                float dim = p < current && s.Elapsed - currentStart < 0.15f ? 0.55f : 1f;
                float flash = 1f - Clamp01(since / 0.14f);
                // An accent block behind the phrase fades over 0.14 s while its padding grows
                // outward.
                if (flash > 0f) {
                    float pad = size * (0.08f + 0.22f * (1f - flash));
                    d.FillRectangle(left - pad, top + t.RowHeight * 0.12f - pad * 0.5f, width + pad * 2f, height - t.RowHeight * 0.24f + pad, Alpha(s.Accent, 0.5f * flash * s.Fade));
                }
                for (int k = first; k <= last; k++) {
                    ref MvGlyph glyph = ref glyphs[k];
                    DrawGlyphAt(d, in glyph, in s, midX + (CenterX(in s, in glyph) - midX) * scale, midY + (CenterY(in s, in glyph) - midY) * scale, scale, scale, 0f, s.Fade * Clamp01(since / 0.05f) * dim, Land(in s, since, 0.12f, s.Text), -1f);
                }
            }
        }

        private void PageTurn(CanvasDrawingSession d, MvText t, in MvScene s) {
            // The page progress eases from 0 to 1 over the catalog's minimum duration for this
            // effect, with zero for the last argument.
            Page(d, t, in s, EaseOut(Clamp01(s.Elapsed / WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.PageTurn).Minimum)), 0f);
        }

        private void PageTurnExit(CanvasDrawingSession d, MvText previous, in MvScene s) {
            // The exit lasts 0.42 s: the page value falls as 1 - progress^2 while the last
            // argument grows to 0.1 font sizes, and nothing is drawn once it completes.
            float progress = Clamp01(s.Elapsed / 0.42f);
            if (progress < 1f) {
                Page(d, previous, in s, 1f - progress * progress, s.FontSize * 0.1f * progress);
            }
        }
    }
}
