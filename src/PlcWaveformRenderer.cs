/*
 * Draws a two-channel waveform around an audio gap into a Win2D drawing session. Draw sets fixed
 * margins and asks the display data for a copy reduced to the plot width. It shades the gap, then
 * draws per-bin marks in a left and a right lane, colored by each bin's part, and finishes with
 * the millisecond labels along the bottom. DrawGapLabels puts the gap captions in the top strip,
 * to the right of the peak note, which Draw must measure first.
 */
namespace PribeZa;

internal readonly record struct PlcWaveformColors(
    Windows.UI.Color Background,
    Windows.UI.Color Grid,
    Windows.UI.Color Axis,
    Windows.UI.Color Text,
    Windows.UI.Color TextMuted,
    Windows.UI.Color Received,
    Windows.UI.Color Recovery,
    Windows.UI.Color Repaired,
    Windows.UI.Color Missing);

internal static class PlcWaveformRenderer {
    internal static void Draw(Microsoft.Graphics.Canvas.CanvasDrawingSession ds,
        float width, float height, PlcWaveformDisplay data, in PlcWaveformColors colors) {
        ds.Clear(colors.Background);
        if (data == null || width < 180f) {
            return;
        }
        const float pad = 32f, right = 10f, top = 34f, bottom = 25f;
        var pw = width - pad - right;
        // Scales data.Fraction(frame) by the plot width and adds the left margin; at width 400, pw
        // is 358, so a fraction of 0.5 lands at x = 211.
        float X(long frame) => pad + (float)data.Fraction(frame) * pw;
        // Each channel gets half the height between the top and bottom strips; at height 200 a
        // lane is (200 − 34 − 25) / 2 = 70.5 px.
        float lane = (height - top - bottom) / 2f;

        // Resolution-independent rendering: draw every retained sample once there is
        // room for individual marks and one enclosing range per horizontal pixel otherwise.
        data = data.ForWidth(pw);
        // X reads the variable data, so after the reassignment above it maps frames against the
        // reduced copy.
        var g0 = X(data.RepairStart);
        var g1 = X(data.RepairEnd);
        var gapColor = data.Repaired ? colors.Repaired : colors.Missing;
        gapColor.A = 0x18;
        ds.FillRectangle(g0, top, g1 - g0, height - top - bottom, gapColor);
        ds.DrawLine(g0, top, g0, height - bottom, colors.Axis);
        ds.DrawLine(g1, top, g1, height - bottom, colors.Axis);
        using var format = new Microsoft.Graphics.Canvas.Text.CanvasTextFormat { FontSize = 10f, FontFamily = "Yu Gothic UI" };
        // Dividing the peak by 32768 gives it as a fraction of full scale; the longer note is used
        // only from 420 px wide.
        var note = width >= 420f ? $"±{data.Peak / 32768f:0.####} FS（表示区間で拡大）" : $"±{data.Peak / 32768f:0.####} FS";
        ds.DrawText(note, pad, 2f, colors.TextMuted, format);
        float noteRight;
        // The 1000 px layout box lets the width be the note's natural width; the gap labels start
        // 12 px right of where it ends.
        using (var noteLayout = new Microsoft.Graphics.Canvas.Text.CanvasTextLayout(ds, note, format, 1000f, 20f)) {
            noteRight = pad + (float)noteLayout.LayoutBounds.Width;
        }
        // 狭い枠でも値の説明を削らず、欠落範囲の中心へ短く置く。
        DrawGapLabels(ds, colors, data.Repaired, g0, g1, noteRight + 12f, width - right);
        var peak = data.Peak;
        for (var channel = 0; channel < 2; channel++) {
            var centerY = top + lane * (channel + 0.5f);
            // A value equal to the peak sits 43% of the lane from the centre line; with a 70.5 px
            // lane that is about 30.3 px.
            var scale = lane * 0.43f / peak;
            ds.DrawLine(pad, centerY, width - right, centerY, colors.Grid);
            ds.DrawText(channel == 0 ? "L" : "R", 7f, centerY - 7f, colors.Text, format);
            System.Numerics.Vector2? prev = null;
            for (var i = 0; i < data.Bins.Length; i++) {
                var bin = data.Bins[i];
                var min = channel == 0 ? bin.MinLeft : bin.MinRight;
                var max = channel == 0 ? bin.MaxLeft : bin.MaxRight;
                var x = X(data.Start + (long)i * data.BinFrames);
                var color = PlcWaveformDisplay.Part(bin.Flags) switch {
                    PlcWaveformPart.Reconstructed => colors.Repaired,
                    PlcWaveformPart.Recovery => colors.Recovery,
                    PlcWaveformPart.Missing => colors.Missing,
                    PlcWaveformPart.Splice => colors.Recovery,
                    _ => colors.Received
                };
                var point = new System.Numerics.Vector2(x, centerY - max * scale);
                // In single-sample mode the first sample has no predecessor, so it falls through
                // and is drawn as a rectangle mark.
                if (data.BinFrames == 1 && prev.HasValue) {
                    // Individual-sample mode connects consecutive samples into a continuous path.
                    ds.DrawLine(prev.Value, point, color, 1.3f);
                } else {
                    // The right edge is capped at data.End so the last partial bin stays inside
                    // the plot; width and height are floored at 1 px so flat bins stay visible.
                    var x2 = X(Math.Min(data.End, data.Start + ((long)i + 1) * data.BinFrames));
                    ds.FillRectangle(x, centerY - max * scale, Math.Max(1f, x2 - x),
                        Math.Max(1f, (max - min) * scale), color);
                }
                prev = point;
            }
        }
        ds.DrawText($"{data.Milliseconds(data.Start):0.##} ms", pad, height - 18f, colors.TextMuted, format);
        ds.DrawText("0", g0 - 3f, height - 18f, colors.TextMuted, format);
        var repairText = $"{data.RepairMilliseconds:0.##} ms";
        float repairWidth;
        using (var repairLayout = new Microsoft.Graphics.Canvas.Text.CanvasTextLayout(ds, repairText, format, 1000f, 20f)) {
            repairWidth = (float)repairLayout.LayoutBounds.Width;
        }
        var endText = $"{data.Milliseconds(data.End):0.##} ms";
        float endWidth;
        using (var endLayout = new Microsoft.Graphics.Canvas.Text.CanvasTextLayout(ds, endText, format, 1000f, 20f)) {
            endWidth = (float)endLayout.LayoutBounds.Width;
        }
        // Keep the repair-length label right of the gap start and clear of the
        // right-aligned end label in the bottom strip.
        var repairLeft = Math.Clamp(g1 - repairWidth / 2f,
            g0 + 12f, Math.Max(g0 + 12f, width - right - endWidth - 8f - repairWidth));
        ds.DrawText(repairText, repairLeft, height - 18f, colors.Text, format);
        // Switched only after all other texts are drawn, because format is shared and they expect
        // left alignment.
        format.HorizontalAlignment = Microsoft.Graphics.Canvas.Text.CanvasHorizontalAlignment.Right;
        ds.DrawText(endText, new Windows.Foundation.Rect(pad, height - 18f, pw, 17f), colors.TextMuted, format);
    }

    private static void DrawGapLabels(Microsoft.Graphics.Canvas.CanvasDrawingSession ds,
        in PlcWaveformColors colors, bool repaired, float gapLeft, float gapRight,
        float minLeft, float plotRight) {
        using var format = new Microsoft.Graphics.Canvas.Text.CanvasTextFormat {
            FontSize = 11f,
            FontFamily = "Yu Gothic UI",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        };

        // Centres a caption over the gap and clamps it between minLeft and the plot's right edge;
        // when the text is too wide, Math.Max lets minLeft win and the caption may run past
        // plotRight.
        void Label(string s, float y, Windows.UI.Color color) {
            using var layout = new Microsoft.Graphics.Canvas.Text.CanvasTextLayout(ds, s, format, 400f, 20f);
            var w = (float)layout.LayoutBounds.Width;
            var center = (gapLeft + gapRight) / 2f;
            var x = Math.Clamp(center - w / 2f, minLeft, Math.Max(minLeft, plotRight - w));
            ds.DrawTextLayout(layout, x, y, color);
        }

        var gapColor = colors.Missing;
        var repairColor = colors.Repaired;
        // The missing-part caption is always drawn; the repaired caption goes 15 px lower only
        // when the gap was repaired.
        Label("音声欠落部分", 1f, gapColor);
        if (repaired) {
            Label("補正済み", 16f, repairColor);
        }
    }
}
