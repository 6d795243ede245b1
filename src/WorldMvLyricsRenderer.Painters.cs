using System;
using Microsoft.Graphics.Canvas;
using Windows.UI;

namespace PribeZa;

// Painters the effect dispatch calls, built from the renderer's own helpers: each glyph enters at
// its stagger time, then the line holds.
internal sealed partial class WorldMvLyricsRenderer
{
    /// <summary>弧: the glyphs rise onto an arc bowed above the block, each popping in at its turn.</summary>
    void ArcPath(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] chars = t.Glyphs;
        int n = chars.Length;
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.ArcPath);
        float mid = s.OriginX + s.BlockWidth / 2f, half = MathF.Max(1f, s.BlockWidth / 2f);
        float bow = s.FontSize * 0.6f;
        for (int i = 0; i < n; i++)
        {
            float p = Clamp01(SinceStart(in s, i, in timing) / timing.Span);
            if (p <= 0f) continue;
            float cx = CenterX(in s, in chars[i]), u = (cx - mid) / half;
            float cy = CenterY(in s, in chars[i]) - bow * (1f - u * u);
            float pop = EaseOutBack(p);
            DrawGlyphAt(d, in chars[i], in s, cx, cy + (1f - pop) * s.FontSize * 0.5f, pop, pop, u * 0.35f, s.Fade * p, s.Text);
        }
    }

    /// <summary>縦中横: the line stands as one column down the block's centre, glyphs dropping in in order.</summary>
    void TateYoko(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] chars = t.Glyphs;
        int n = chars.Length;
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.TateYoko);
        float step = s.FontSize * 1.05f;
        float cx = s.OriginX + s.BlockWidth / 2f;
        float top = s.OriginY + s.BlockHeight / 2f - step * (n - 1) / 2f;
        for (int i = 0; i < n; i++)
        {
            float p = Clamp01(SinceStart(in s, i, in timing) / timing.Span);
            if (p <= 0f) continue;
            float e = EaseOut(p);
            DrawGlyphAt(d, in chars[i], in s, cx, top + step * i - (1f - e) * step * 0.4f, 1f, 1f, 0f, s.Fade * p, s.Text);
        }
    }

    /// <summary>線たどり: a line runs from glyph to glyph, each glyph showing as the line reaches it.</summary>
    void LineRoute(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] chars = t.Glyphs;
        int n = chars.Length;
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.LineRoute);
        float width = MathF.Max(1.5f, s.FontSize * 0.04f);
        Color ink = Alpha(s.Accent, 0.8f * s.Fade);
        for (int i = 0; i < n; i++)
        {
            float p = Clamp01(SinceStart(in s, i, in timing) / timing.Span);
            if (p <= 0f) break;
            float cx = CenterX(in s, in chars[i]), cy = CenterY(in s, in chars[i]);
            float under = cy + chars[i].Height * 0.55f;
            if (i > 0)
            {
                float px = CenterX(in s, in chars[i - 1]), py = CenterY(in s, in chars[i - 1]) + chars[i - 1].Height * 0.55f;
                Line(d, px, py, px + (cx - px) * p, py + (under - py) * p, ink, width, round: true);
            }
            DrawGlyphAt(d, in chars[i], in s, cx, cy, 1f, 1f, 0f, s.Fade * p, s.Text);
        }
    }

    /// <summary>打ち消し: the line is written out, then a hand-drawn stroke crosses it out.</summary>
    void StrikeOut(CanvasDrawingSession d, MvText t, in MvScene s)
    {
        MvGlyph[] chars = t.Glyphs;
        int n = chars.Length;
        WorldMvLyricsTiming timing = WorldMvLyricsCatalog.Timing(WorldMvLyricsEffect.StrikeOut);
        for (int i = 0; i < n; i++)
        {
            float p = Clamp01(SinceStart(in s, i, in timing) / timing.Span);
            if (p > 0f) DrawGlyphAt(d, in chars[i], in s, CenterX(in s, in chars[i]), CenterY(in s, in chars[i]), 1f, 1f, 0f, s.Fade * p, s.Text);
        }
        float strike = EaseOut(Clamp01((SinceStart(in s, n - 1, in timing) - timing.Span) / 0.35f));
        if (strike <= 0f) return;
        var (x, y, w, h) = BoundsOf(in s, t, 0, n - 1);
        float tilt = (Rand(s.Seed, 7) - 0.5f) * h * 0.3f;
        Line(d, x - s.FontSize * 0.1f, y + h * 0.55f + tilt, x - s.FontSize * 0.1f + (w + s.FontSize * 0.2f) * strike, y + h * 0.55f - tilt * (2f * strike - 1f),
            Alpha(s.Accent, s.Fade), MathF.Max(2f, s.FontSize * 0.08f), round: true);
    }
}
