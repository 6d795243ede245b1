/*
 * Draws a latency line graph from a PlcLatencyHistory into a Win2D drawing session, with the
 * newest time at the right edge and the history's window spanning the plot width. Each Draw paints
 * back to front: background, translucent unrepaired spans, grid, axes and labels, then one
 * polyline per series. The only state kept between calls is two lazily created text formats and
 * the label strings cached for the last axis top, shared by all callers because the class is
 * static.
 */
using System.Runtime.CompilerServices;
using Windows.Foundation;
using Windows.UI;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;

namespace PribeZa;

/// <summary>遅延グラフの配色。</summary>
internal sealed record PlcLatencyGraphColors(
    Windows.UI.Color Background, Windows.UI.Color Grid, Windows.UI.Color Axis,
    Windows.UI.Color Text, Windows.UI.Color TextMuted, Windows.UI.Color[] Series, Windows.UI.Color Resolving);

/// <summary>到着遅延の折線グラフの描画。<see cref="PlcLatencyHistory"/> を読むだけの薄い層で、状態はラベル文字列のキャッシュのみ。</summary>
internal static class PlcLatencyGraphRenderer
{
    /// <summary>
    /// Margins around the plot area in DIPs; the left one leaves room for the right-aligned y-axis
    /// labels and the bottom one for the time labels under the axis.
    /// </summary>
    internal const float Left = 48f;
    internal const float Right = 10f;
    internal const float Top = 40f;
    internal const float Bottom = 20f;
    /// <summary>
    /// Multiplies the Resolving color's alpha for unrepaired spans, so a fully opaque color becomes
    /// alpha 51.
    /// </summary>
    internal const float UnrepairedAlpha = 0.2f;
    /// <summary>未復旧帯が潰れて見えなくならないための最小幅（DIP）。</summary>
    internal const float UnrepairedMinWidth = 3f;
    private const float LabelSize = 11f;

    private static CanvasTextFormat? labelFormat;
    private static CanvasTextFormat? labelRightFormat;
    /// <summary>
    /// Axis top the cached label strings were built for; they are rebuilt whenever a new axis top
    /// differs, so the -1 start value makes the first call build them.
    /// </summary>
    private static double labelTop = -1d;
    private static string labelTopText = "";
    private static string labelMidText = "";

    /// <summary>1 DIP 線をピクセルの中央に寄せる。</summary>
    private static float Snap(float v) => MathF.Floor(v) + 0.5f;

    /// <summary>到着遅延の折線を描く。表示期間は <paramref name="history"/> の窓幅、右端が <paramref name="nowMs"/>。</summary>
    internal static void Draw(CanvasDrawingSession ds, float width, float height, PlcLatencyHistory history, long nowMs, PlcLatencyGraphColors colors)
    {
        ds.Clear(colors.Background);
        // Below this size the margins and labels don't fit, so only the background is painted.
        if (width < 120f || height < 100f) return;
        labelFormat ??= new CanvasTextFormat { FontSize = LabelSize, FontFamily = "Yu Gothic UI" };
        labelRightFormat ??= new CanvasTextFormat { FontSize = LabelSize, FontFamily = "Yu Gothic UI", HorizontalAlignment = CanvasHorizontalAlignment.Right };
        float plotW = width - Left - Right;
        float plotH = height - Top - Bottom;
        float plotBottom = Top + plotH;
        float plotRight = Left + plotW;
        long window = history.WindowMs;

        // The axis top comes from the maximum in the window, or from 0 when the history reports
        // none, and the same value scales every series point below.
        double axisTop = PlcLatencyHistory.AxisTop(history.TryMax(nowMs, out var max, out _) ? max : 0);
        if (axisTop != labelTop) // 軸の上限が変わった時だけラベル文字列を作り直す
        {
            labelTop = axisTop;
            labelTopText = $"{axisTop:0} ms";
            labelMidText = $"{axisTop / 2:0}";
        }
        // 未復旧帯を半透明で先に塗り、線より奥に置く
        var unrepaired = colors.Resolving with { A = (byte)(colors.Resolving.A * UnrepairedAlpha) };
        int unrepairedCount = history.UnrepairedSpanCount;
        for (int i = 0; i < unrepairedCount; i++)
        {
            var span = history.UnrepairedSpan(i);
            float x0 = Left + (float)PlcLatencyHistory.XFraction(span.From, nowMs, window) * plotW;
            float x1 = Left + (float)PlcLatencyHistory.XFraction(span.To, nowMs, window) * plotW;
            // A span narrower than the minimum is widened leftward from its end, e.g. x0 = 100 and
            // x1 = 101 become x0 = 98; if the clamp then leaves it empty, nothing is filled.
            if (x1 - x0 < UnrepairedMinWidth) x0 = x1 - UnrepairedMinWidth; // 左に伸ばす
            x0 = MathF.Max(x0, Left); x1 = MathF.Min(x1, plotRight); // 展開しても窓の左端を割って塗らない
            if (x1 > x0) ds.FillRectangle(x0, Top, x1 - x0, plotH, unrepaired);
        }
        var grid = colors.Grid with { A = (byte)(colors.Grid.A * 0.55f) }; // 後景は折線を主役にするため薄く
        float midY = Snap(Top + plotH / 2f), topY = Snap(Top), bottomY = Snap(plotBottom), leftX = Snap(Left);
        ds.DrawLine(Left, topY, plotRight, topY, grid, 1f);
        ds.DrawLine(Left, midY, plotRight, midY, grid, 1f);
        // 1 秒ごとの縦格子
        for (long t = nowMs - nowMs % 1000; t > nowMs - window; t -= 1000)
        {
            // Ticks start at nowMs rounded down to a whole second and step back while inside the
            // window: nowMs = 12345 and window = 5000 give ticks from 12000 down to 8000.
            float x = Snap(Left + (float)PlcLatencyHistory.XFraction(t, nowMs, window) * plotW);
            // A tick at or left of the y axis is skipped so it doesn't draw over the axis line.
            if (x > leftX) ds.DrawLine(x, Top, x, plotBottom, grid, 1f);
        }
        ds.DrawLine(Left, bottomY, plotRight, bottomY, colors.Axis, 1f);
        ds.DrawLine(leftX, Top, leftX, plotBottom, colors.Axis, 1f);
        ds.DrawText(labelTopText, new Rect(0, Top - 7f, Left - 5f, 15f), colors.TextMuted, labelRightFormat);
        ds.DrawText(labelMidText, new Rect(0, Top + plotH / 2f - 8f, Left - 5f, 15f), colors.TextMuted, labelRightFormat);
        ds.DrawText("0", new Rect(0, plotBottom - 9f, Left - 5f, 15f), colors.TextMuted, labelRightFormat);
        ds.DrawText("5 秒前", Left, plotBottom + 3f, colors.TextMuted, labelFormat);
        ds.DrawText("今", new Rect(Left, plotBottom + 3f, plotW, 15f), colors.TextMuted, labelRightFormat);
        // With no series colors nothing more is drawn, which also keeps the modulo below from
        // dividing by zero.
        if (colors.Series.Length == 0) return;
        var all = history.All;
        for (int s = 0; s < all.Count; s++)
        {
            var series = all[s];
            var color = colors.Series[s % colors.Series.Length];
            bool havePrev = false;
            float prevX = 0, prevY = 0;
            for (int i = 0; i < series.Count; i++)
            {
                var pt = series[i];
                float xf = (float)PlcLatencyHistory.XFraction(pt.At, nowMs, window);
                float x = Left + xf * plotW;
                // The latency is scaled against axisTop and clamped, so values above the top sit
                // on the top edge.
                float y = plotBottom - plotH * (float)System.Math.Clamp(pt.Ms / axisTop, 0, 1);
                // A segment needs a previous point in the same run (no BreakBefore) and a current
                // point right of the plot's left edge.
                if (havePrev && !pt.BreakBefore && x > Left)
                {
                    // 窓の左端からはみ出す前点は左端まで線形補間で寄せる
                    float drawPrevX = prevX, drawPrevY = prevY;
                    if (drawPrevX < Left)
                    {
                        // Example: Left = 48, prevX = 40 and x = 60 give t = 0.4, so the start
                        // moves to x 48 and 40% of the way toward y.
                        float t = (Left - drawPrevX) / (x - drawPrevX);
                        drawPrevY += (y - drawPrevY) * t;
                        drawPrevX = Left;
                    }
                    if (pt.Resolving) // 復旧中の区間は太い線で区別する
                        ds.DrawLine(drawPrevX, drawPrevY, MathF.Min(x, plotRight), y, colors.Resolving, 2.2f);
                    else
                        ds.DrawLine(drawPrevX, drawPrevY, MathF.Min(x, plotRight), y, color, 1.6f);
                }
                else if (x >= Left && (i + 1 == series.Count || series[i + 1].BreakBefore))
                {
                    // 前後とつながらない孤立点は円で描く
                    ds.FillCircle(MathF.Min(x, plotRight), y, pt.Resolving ? 2.2f : 1.6f, pt.Resolving ? colors.Resolving : color);
                }
                // The previous point is kept even when it lies left of the plot, so the next
                // segment can be clipped by interpolation.
                prevX = x; prevY = y; havePrev = true;
            }
        }
    }
}
