/*
 * Draws a sync-monitor waveform view onto a WinUI Canvas by reusing child elements cached in the
 * canvas Tag. RenderWaveformCanvas is the entry point. It lays out grid lines and the NOW
 * (playhead) and target-delay lines, then splits the width into a current window left of the
 * playhead and a queued window right of it. Both sample ranges are rasterised into one
 * WriteableBitmap, and event and peak markers are positioned last. Line and label pools grow on
 * demand and are trimmed each frame by collapsing unused slots. The lower helpers find peaks in
 * snapshots, map sample indices to frames and ages, and match one lane's peak to a reference
 * lane's peak.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;

namespace PribeZa
{
    public sealed partial class LSSS_SyncMonitor : Window
    {
        /// <summary>
        /// Meant to be called repeatedly: GetWaveformCanvasState returns the cached elements, so
        /// each call only moves, recolours and shows or hides them. Pool slots left over from a
        /// previous frame are collapsed through the Hide* calls.
        /// </summary>
        private static void RenderWaveformCanvas(
            Microsoft.UI.Xaml.Controls.Canvas canvas, AudioStream.SyncMonitorWaveformSnapshot snapshot, AudioStream.SyncMonitorWaveformSnapshot queuedSnapshot,
            double targetMs, int sr, double windowMs,
            bool hasSignal, WaveformPeak peak, WaveformPeak? referencePeak, WaveformPeak? expectedPeak,
            bool showEvents, bool showPeakMarkers, bool drawWaveform)
        {
            // The size is reset on every call so the canvas keeps matching the fixed bitmap
            // dimensions that DrawWaveformToPixels writes into.
            canvas.Width = WaveformCanvasWidth;
            canvas.Height = WaveformCanvasHeight;

            WaveformCanvasState state = GetWaveformCanvasState(canvas);

            // 「波形表示OFF」は前回もOFFだったときは何もしない（LastDrawWaveform が null のときは通る）。
            // OFFに切り替わった直後に一度だけ波形・目盛・マーカーを隠す
            if (!drawWaveform)
            {
                if (state.LastDrawWaveform == false)
                {
                    return;
                }
                state.LastDrawWaveform = false;

                state.MidLine.Visibility = Visibility.Collapsed;
                state.PlayheadLine.Visibility = Visibility.Collapsed;
                state.TargetLine.Visibility = Visibility.Collapsed;
                state.WaveImage.Visibility = Visibility.Collapsed;
                state.WaitingText.Text = "波形表示OFF";
                state.WaitingText.Visibility = Visibility.Visible;
                // A start index of 0 collapses every pooled line and label without removing it, so
                // they can be reused when drawing is switched back on.
                HideLines(state.GridLines, 0);
                HideTextBlocks(state.GridLabels, 0);
                HideLines(state.EventLines, 0);
                HideTextBlocks(state.EventLabels, 0);
                HideLines(state.PeakLines, 0);
                HideTextBlocks(state.PeakLabels, 0);
                return;
            }

            // Recording true here lets the next OFF call run the hide path exactly once.
            state.LastDrawWaveform = true;
            // Restores the text that the OFF path replaced with its own message.
            state.WaitingText.Text = "waiting for output...";
            UpdateGridLines(canvas, state, windowMs, showPeakMarkers);

            double queueViewMs = GetQueueViewMs(windowMs);
            // Worked example: if GetQueueViewMs gives 100 ms of a 400 ms window, the playhead sits
            // at 0.75 of the canvas width.
            double playheadX = GetPlayheadX(windowMs);
            // This uses the same pixels-per-ms scale as the grid lines, so target delay, queue
            // length and event ages all line up with the labelled milliseconds.
            double pxPerMs = WaveformCanvasWidth / windowMs;
            UpdateVerticalLine(state.PlayheadLine, playheadX, ChartRole.Marker, 1.5, 0.85, true);

            // A target of 0.05 ms or less counts as none, and the target line is hidden.
            bool showTargetLine = targetMs > 0.05;
            // 目標遅延線は NOW 線（playheadX）から targetMs 分だけ右に置く
            double targetLineX = showTargetLine ? Math.Min(playheadX + targetMs * pxPerMs, 758.0) : 0;
            UpdateVerticalLine(state.TargetLine, targetLineX, ChartRole.Marker, 1.5, 0.6, showTargetLine);

            // This is the span to the left of the playhead. Only this much of the current snapshot
            // is drawn there.
            double currentWindowMs = windowMs - queueViewMs;
            int currentTake = 0;
            int currentStart = 0;
            if (snapshot.SampleCount > 0)
            {
                // sr and the duration are both floored at 1, which avoids dividing by zero on an
                // empty frame span or an unknown rate.
                double snapshotDurationMs = Math.Max(1, (snapshot.EndFrame - snapshot.StartFrame) * 1000.0 / Math.Max(1, sr));
                double currentSpeed = Math.Min(1, currentWindowMs / snapshotDurationMs);
                // Example: a snapshot spanning 600 ms with 1200 samples and currentWindowMs of 300
                // gives speed 0.5, take 600 and start 600, so only the newest half is drawn. At
                // least one sample is taken, and never more than SampleCount.
                currentTake = Math.Max(1, (int)Math.Round(snapshot.SampleCount * currentSpeed));
                currentTake = Math.Min(currentTake, snapshot.SampleCount);
                currentStart = snapshot.SampleCount - currentTake;
            }

            // 待ちキュー側は queueViewMs を上限に、その時間分のサンプルだけを描く
            int queuedTake = 0;
            double queueSnapshotSegmentMs = 0;
            if (queuedSnapshot.SampleCount > 0)
            {
                double queuedSnapshotDurationMs = (queuedSnapshot.EndFrame - queuedSnapshot.StartFrame) * 1000.0 / Math.Max(1, sr);
                if (queuedSnapshotDurationMs > 0)
                {
                    // The queue is drawn only as wide as it actually lasts. Example: a 50 ms queue
                    // with queueViewMs 100 gives a 50 ms segment, takes every queued sample and
                    // covers only 50 ms of pixels right of the playhead.
                    queueSnapshotSegmentMs = Math.Min(queuedSnapshotDurationMs, queueViewMs);
                    queuedTake = Math.Max(1, (int)Math.Round(queuedSnapshot.SampleCount * (queueSnapshotSegmentMs / queuedSnapshotDurationMs)));
                    queuedTake = Math.Min(queuedTake, queuedSnapshot.SampleCount);
                }
            }

            // One peak across both visible ranges sets a shared vertical scale, so the current and
            // queued halves are comparable.
            int maxPeakAbs = Math.Max(ScanPeakAbs(snapshot.Samples, currentStart, currentTake), ScanPeakAbs(queuedSnapshot.Samples, 0, queuedTake));
            // A peak below 32 is treated as no signal even if hasSignal is true.
            bool hasWaveformSignal = hasSignal && maxPeakAbs >= 32;
            // With signal, the wave is auto-scaled with a floor of 512. Example: peak 4000 fills
            // the height, while peak 200 uses 512 so quiet audio is not blown up. Without signal,
            // the full 16-bit range 32768 keeps noise flat.
            double amplitudeDenominator = hasWaveformSignal ? Math.Max(512, maxPeakAbs) : 32768;
            Windows.UI.Color waveformColor = hasWaveformSignal ? ChartPalette.Current.Series1 : ChartPalette.Current.Grid;

            // 波形は WriteableBitmap に CPU 側で描き、Image 1枚で表示する。
            // 現在窓は左端から NOW 線まで、待ちキュー窓は NOW 線から右に描く
            bool hasCurrentWave = currentTake > 0;
            // Queue segments of 0.05 ms or less are not drawn.
            bool hasQueueWave = queuedTake > 0 && queueSnapshotSegmentMs > 0.05;
            if (hasCurrentWave || hasQueueWave)
            {
                // The pixel array is reused between frames, so it is zeroed first. All-zero BGRA
                // bytes are fully transparent, which keeps the grid visible behind the wave.
                Array.Clear(state.WavePixels, 0, state.WavePixels.Length);
                double waveAlpha = hasWaveformSignal ? 0.92 : 0.62;
                if (hasCurrentWave)
                {
                    DrawWaveformToPixels(state.WavePixels, snapshot.Samples, currentStart, currentTake, 0, playheadX, amplitudeDenominator, waveformColor, waveAlpha);
                }
                if (hasQueueWave)
                {
                    // Queued audio uses a fixed 0.35 opacity so it reads as dimmer than the
                    // current window.
                    DrawWaveformToPixels(state.WavePixels, queuedSnapshot.Samples, 0, queuedTake, playheadX, playheadX + queueSnapshotSegmentMs * pxPerMs, amplitudeDenominator, waveformColor, 0.35);
                }

                // The stream persists in the state and the previous Write left it at the end, so
                // it must be rewound before copying. Invalidate then makes the bitmap show the new
                // pixels.
                state.WavePixelStream.Seek(0, System.IO.SeekOrigin.Begin);
                state.WavePixelStream.Write(state.WavePixels, 0, state.WavePixels.Length);
                state.WaveBitmap.Invalidate();
                state.WaveImage.Visibility = Visibility.Visible;
            }
            else
            {
                state.WaveImage.Visibility = Visibility.Collapsed;
            }
            // The waiting text only appears when neither range produced any sample to draw.
            state.WaitingText.Visibility = (currentTake > 0 || queuedTake > 0) ? Visibility.Collapsed : Visibility.Visible;

            if (showEvents && snapshot.SampleCount > 0)
            {
                UpdateEventMarkers(canvas, state, snapshot, sr, windowMs, playheadX);
            }
            else
            {
                HideLines(state.EventLines, 0);
                HideTextBlocks(state.EventLabels, 0);
            }

            // Markers take pool slots in the order E, P, R. Any slots beyond the count used here
            // are collapsed below, which also clears all of them when markers are off.
            int peakMarkerCount = 0;
            if (showPeakMarkers && snapshot.SampleCount > 0)
            {
                if (expectedPeak is { Found: true })
                {
                    UpdatePeakMarker(canvas, state, peakMarkerCount++, expectedPeak.Value, ChartRole.Series3, "E", windowMs, 0.62);
                }
                if (peak.Found)
                {
                    UpdatePeakMarker(canvas, state, peakMarkerCount++, peak, ChartRole.Bad, "P", windowMs, 0.9);
                }
                if (referencePeak is { Found: true })
                {
                    UpdatePeakMarker(canvas, state, peakMarkerCount++, referencePeak.Value, ChartRole.Series5, "R", windowMs, 0.45);
                }
            }
            HideLines(state.PeakLines, peakMarkerCount);
            HideTextBlocks(state.PeakLabels, peakMarkerCount);
        }

        private static double GetQueueViewMs(double windowMs)
        {
            // The queue view is a fraction of the window, capped at MaxQueueViewMs.
            return Math.Min(MaxQueueViewMs, windowMs * QueueViewFraction);
        }

        private static double GetPlayheadX(double windowMs)
        {
            // The playhead sits where the queue view begins, measured from the right edge.
            return WaveformCanvasWidth * (1.0 - GetQueueViewMs(windowMs) / windowMs);
        }

        private static int ScanPeakAbs(short[] samples, int start, int count)
        {
            // start and count are clamped to the array bounds, so an empty range returns 0. Each
            // sample is widened to int before Math.Abs, so -32768 yields 32768 instead of
            // overflowing short.
            int maxAbs = 0;
            int end = Math.Min(samples.Length, start + count);
            for (int i = Math.Max(0, start); i < end; i++)
            {
                int value = Math.Abs((int)samples[i]);
                if (value > maxAbs)
                {
                    maxAbs = value;
                }
            }
            return maxAbs;
        }

        private static WaveformCanvasState GetWaveformCanvasState(Canvas canvas)
        {
            // The Tag caches the state, so elements are built only once per canvas. The first call
            // clears any existing children.
            if (canvas.Tag is WaveformCanvasState state)
            {
                return state;
            }

            canvas.Children.Clear();
            const int Width = (int)WaveformCanvasWidth;
            const int Height = (int)WaveformCanvasHeight;
            // A WriteableBitmap stores 4 bytes per pixel in BGRA order, which is why WavePixels is
            // Width*Height*4.
            var bitmap = new Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap(Width, Height);
            var image = new Image { Width = WaveformCanvasWidth, Height = WaveformCanvasHeight, Source = bitmap, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill, IsHitTestVisible = false };
            state = new WaveformCanvasState
            {
                MidLine = CreateReusableLine(ChartRole.Grid, 1, 0.35),
                PlayheadLine = CreateReusableLine(ChartRole.Marker, 1.5, 0.85),
                TargetLine = CreateReusableLine(ChartRole.Marker, 1.5, 0.6),
                WaveImage = image,
                WaveBitmap = bitmap,
                WavePixels = new byte[Width * Height * 4],
                WavePixelStream = bitmap.PixelBuffer.AsStream(),
                WaitingText = CreateMutedText("waiting for output...")
            };
            // The dash pattern of 4 on and 3 off tells the target line apart from the solid
            // playhead line.
            state.TargetLine.StrokeDashArray = new Microsoft.UI.Xaml.Media.DoubleCollection { 4, 3 };
            // Child order sets the z-order: the mid line under the wave image, then the playhead
            // and target lines above it. Pooled grid, event and peak elements are added later, so
            // they stack on top.
            canvas.Children.Add(state.MidLine);
            canvas.Children.Add(state.WaveImage);
            canvas.Children.Add(state.PlayheadLine);
            canvas.Children.Add(state.TargetLine);   // 目標遅延線
            Canvas.SetLeft(state.WaitingText, 8);
            Canvas.SetTop(state.WaitingText, 20);
            canvas.Children.Add(state.WaitingText);
            canvas.Tag = state;
            return state;
        }

        private static Microsoft.UI.Xaml.Shapes.Line CreateReusableLine(ChartRole color, double thickness, double opacity)
        {
            // Lines start collapsed, and UpdateVerticalLine sets their position, style and
            // visibility.
            return new Microsoft.UI.Xaml.Shapes.Line
            {
                Stroke = GetWaveformBrush(color),
                StrokeThickness = thickness,
                Opacity = opacity,
                Visibility = Visibility.Collapsed
            };
        }

        private static Microsoft.UI.Xaml.Media.SolidColorBrush GetWaveformBrush(ChartRole color) => ChartPalette.Brush(color);

        private static void UpdateGridLines(Canvas canvas, WaveformCanvasState state, double windowMs, bool showLabeledGridLines)
        {
            // Example: for windowMs 400 with labels on, minor lines fall every 50 ms and major
            // ones every 100 ms. That gives 9 lines, with labels at 0, 100, 200, 300 and 400. With
            // labels off, minor lines fall every 100 ms instead.
            int minorStepMs = showLabeledGridLines
                ? windowMs <= 250 ? 25 : windowMs <= 500 ? 50 : 100
                : (windowMs <= 250 ? 50 : 100);
            int majorStepMs = windowMs <= 250 ? 50 : windowMs <= 500 ? 100 : 250;
            int lineIndex = 0;
            int labelIndex = 0;
            for (int ms = 0; ms <= (int)windowMs; ms += minorStepMs)
            {
                double x = ms / windowMs * WaveformCanvasWidth;
                // A major line is drawn thicker and more opaque than a minor one, whether or not
                // labels are shown.
                bool showLabel = ms % majorStepMs == 0;
                UpdateVerticalLine(GetReusableLine(canvas, state.GridLines, lineIndex++), x, ChartRole.Grid, showLabel ? 1 : 0.5, showLabel ? 0.38 : 0.22, true);
                if (showLabel && showLabeledGridLines)
                {
                    TextBlock label = GetReusableTextBlock(canvas, state.GridLabels, labelIndex++, 9);
                    label.Text = $"{ms}";
                    // Clearing the local foreground lets the label use the inherited colour
                    // instead of any brush set on it before.
                    label.ClearValue(TextBlock.ForegroundProperty);
                    label.Opacity = 0.55;
                    label.Visibility = Visibility.Visible;
                    // Clamping x keeps the rightmost label from running off the canvas.
                    Canvas.SetLeft(label, Math.Min(x + 2, WaveformCanvasWidth - 24));
                    Canvas.SetTop(label, 45);
                }
            }
            // Lines and labels beyond this frame's count are collapsed, for example when a wider
            // step leaves fewer lines than the last frame.
            HideLines(state.GridLines, lineIndex);
            HideTextBlocks(state.GridLabels, labelIndex);

            const double FixedMargin = 28;
            // The mid line sits at a fixed y of 29 whatever the canvas height is.
            const double WaveCenter = FixedMargin + 1; // 波形中心ライン位置
            double midY = WaveCenter;
            state.MidLine.X1 = 0;
            state.MidLine.X2 = WaveformCanvasWidth;
            state.MidLine.Y1 = midY;
            state.MidLine.Y2 = midY;
            state.MidLine.Visibility = Visibility.Visible;
        }

        private static Microsoft.UI.Xaml.Shapes.Line GetReusableLine(Canvas canvas, List<Microsoft.UI.Xaml.Shapes.Line> lines, int index)
        {
            // The pool grows until the index is valid, and each new line is added to the canvas. A
            // new line is created with grid styling, which UpdateVerticalLine then overwrites.
            while (lines.Count <= index)
            {
                var line = CreateReusableLine(ChartRole.Grid, 1, 0.35);
                lines.Add(line);
                canvas.Children.Add(line);
            }
            return lines[index];
        }

        private static TextBlock GetReusableTextBlock(Canvas canvas, List<TextBlock> labels, int index, double fontSize)
        {
            while (labels.Count <= index)
            {
                // fontSize applies only when a TextBlock is created, so a reused label keeps the
                // size it was made with.
                var label = new TextBlock { FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"), FontSize = fontSize, Visibility = Visibility.Collapsed };
                labels.Add(label);
                canvas.Children.Add(label);
            }
            return labels[index];
        }

        private static void UpdateVerticalLine(
            Microsoft.UI.Xaml.Shapes.Line line,
            double x,
            ChartRole color,
            double thickness,
            double opacity,
            bool visible)
        {
            // When hidden, the line is only collapsed. Its old coordinates and style stay until
            // the next visible update.
            if (!visible)
            {
                line.Visibility = Visibility.Collapsed;
                return;
            }

            line.X1 = x;
            line.X2 = x;
            line.Y1 = 0;
            line.Y2 = WaveformCanvasHeight;
            line.Stroke = GetWaveformBrush(color);
            line.StrokeThickness = thickness;
            line.Opacity = opacity;
            line.Visibility = Visibility.Visible;
        }

        private static void HideLines(List<Microsoft.UI.Xaml.Shapes.Line> lines, int start)
        {
            // The pool never shrinks; entries from start onward are just collapsed.
            for (int i = start; i < lines.Count; i++)
            {
                lines[i].Visibility = Visibility.Collapsed;
            }
        }

        private static void HideTextBlocks(List<TextBlock> labels, int start)
        {
            for (int i = start; i < labels.Count; i++)
            {
                labels[i].Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Each pixel column draws the min-to-max range of the samples that fall into it, which is
        /// the usual way to decimate a waveform.
        /// </summary>
        private static void DrawWaveformToPixels(byte[] pixels, short[] waveform, int start, int take, double fromX, double toX, double amplitudeDenominator, Windows.UI.Color color, double opacity)
        {
            const int W = (int)WaveformCanvasWidth;
            const int H = (int)WaveformCanvasHeight;
            const int Stride = W * 4;
            int fromPx = Math.Clamp((int)Math.Round(fromX), 0, W);
            int toPx = Math.Clamp((int)Math.Round(toX), 0, W);
            int width = toPx - fromPx;
            if (width <= 0 || take <= 0)
            {
                return;
            }

            // Colours are premultiplied by alpha, as the BGRA bitmap expects. Example: opacity
            // 0.35 gives alpha 89, so a red of 200 becomes 69.
            byte alpha = (byte)Math.Clamp(opacity * 255.0, 0, 255);
            byte b = (byte)(color.B * alpha / 255);
            byte g = (byte)(color.G * alpha / 255);
            byte r = (byte)(color.R * alpha / 255);
            double center = H / 2.0;
            // The amplitude leaves a 6-pixel margin at the top and bottom.
            double amp = (H / 2.0) - 6;
            int startClamped = start;
            int endExclusive = Math.Min(waveform.Length, startClamped + take);

            for (int px = 0; px < width; px++)
            {
                // Samples are split evenly across the columns. Example: take 600 over width 300
                // gives 2 samples per column.
                int minIndex = startClamped + (int)((long)px * take / width);
                int maxIndex = startClamped + (int)((long)(px + 1) * take / width);
                // When take is smaller than the width, a column would get no samples, so it takes
                // one. Neighbouring columns then repeat a sample.
                if (maxIndex <= minIndex)
                {
                    maxIndex = minIndex + 1;
                }
                if (maxIndex > endExclusive)
                {
                    maxIndex = endExclusive;
                }
                // This stops once the available samples run out, even if some columns remain.
                if (minIndex >= endExclusive)
                {
                    break;
                }

                // min and max start at 0, so every column's bar reaches the centre. A column of
                // only positive samples still draws down to the centre.
                short min = 0, max = 0;
                for (int i = minIndex; i < maxIndex; i++)
                {
                    short value = waveform[i];
                    if (value < min)
                    {
                        min = value;
                    }
                    if (value > max)
                    {
                        max = value;
                    }
                }
                // Positive peaks map upward. Example: max equal to amplitudeDenominator gives y0 =
                // center - amp, which is 6.
                int y0 = (int)(center - (max / amplitudeDenominator) * amp);
                int y1 = (int)(center - (min / amplitudeDenominator) * amp);
                if (y0 < 0) y0 = 0;
                if (y1 > H - 1) y1 = H - 1;
                // This guarantees y0 <= y1 after clamping, so each column draws at least one
                // pixel.
                if (y0 > y1) y0 = y1;

                int columnX = fromPx + px;
                for (int y = y0; y <= y1; y++)
                {
                    // The offset into the row-major BGRA buffer is the row times the stride plus
                    // the column times 4.
                    int i = y * Stride + columnX * 4;
                    pixels[i] = b;
                    pixels[i + 1] = g;
                    pixels[i + 2] = r;
                    pixels[i + 3] = alpha;
                }
            }
        }

        private static void UpdateEventMarkers(Canvas canvas, WaveformCanvasState state, AudioStream.SyncMonitorWaveformSnapshot snapshot, int sr, double windowMs, double playheadX)
        {
            // With no events, no samples or an unknown rate, every event marker is hidden and
            // nothing else is computed.
            if (snapshot.Events.Count == 0 || snapshot.SampleCount == 0 || sr <= 0)
            {
                HideLines(state.EventLines, 0);
                HideTextBlocks(state.EventLabels, 0);
                return;
            }

            long startFrame = snapshot.StartFrame;
            long endFrame = snapshot.EndFrame;
            double pxPerMs = WaveformCanvasWidth / windowMs;
            int markerCount = 0;

            foreach (var evt in snapshot.Events)
            {
                // Events are kept only when their frame lies in the snapshot's inclusive frame
                // range.
                if (evt.Frame < startFrame || evt.Frame > endFrame) continue;
                // The age is measured back from the snapshot's last frame. Example: an event 4800
                // frames before EndFrame at sr 48000 is 100 ms old and sits 100*pxPerMs left of
                // the playhead.
                double ageMs = (endFrame - evt.Frame) * 1000.0 / sr;
                double x = playheadX - ageMs * pxPerMs;
                // Events too old to fit left of x=0 are skipped and use no pool slot.
                if (x < 0) continue;

                var color = EventColor(evt.Kind);
                UpdateVerticalLine(GetReusableLine(canvas, state.EventLines, markerCount), x, color, 1, 0.7, true);

                var label = GetReusableTextBlock(canvas, state.EventLabels, markerCount, 9);
                label.Text = EventLabel(evt.Kind);
                label.Foreground = GetWaveformBrush(color);
                label.Opacity = 0.86;
                label.Visibility = Visibility.Visible;
                Canvas.SetLeft(label, Math.Min(Math.Max(0, x + 2), WaveformCanvasWidth - 18));
                Canvas.SetTop(label, 33);
                // ラベルにイベントの Context をツールチップとして付ける
                Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(label, evt.Context);
                markerCount++;
            }
            HideLines(state.EventLines, markerCount);
            HideTextBlocks(state.EventLabels, markerCount);
        }

        private static ChartRole EventColor(string kind) => kind switch
        {
            "underrun" => ChartRole.Series4,
            "holdoff" => ChartRole.Series5,
            "buffering" => ChartRole.Series6,
            "overrun" => ChartRole.Warn,
            "pop" => ChartRole.Bad,
            "gap" => ChartRole.Series2,
            _ => ChartRole.Text
        };

        // イベント種別を1文字のラベル（U/H/B/O/!/G/E）で示す
        private static string EventLabel(string kind) => kind switch
        {
            "underrun" => "U",
            "holdoff" => "H",
            "buffering" => "B",
            "overrun" => "O",
            "pop" => "!",
            "gap" => "G",
            _ => "E"
        };

        private static void UpdatePeakMarker(Canvas canvas, WaveformCanvasState state, int index, WaveformPeak peak, ChartRole color, string labelText, double windowMs, double opacity = 0.9)
        {
            // A missing peak leaves its slot untouched, though the caller only passes found peaks.
            if (!peak.Found)
            {
                return;
            }
            // The marker is placed left of the playhead by the peak's age and clamped to the
            // canvas.
            double x = Math.Clamp(GetPlayheadX(windowMs) - peak.AgeMs / windowMs * WaveformCanvasWidth, 0, WaveformCanvasWidth);
            UpdateVerticalLine(GetReusableLine(canvas, state.PeakLines, index), x, color, 1.4, opacity, true);
            var label = GetReusableTextBlock(canvas, state.PeakLabels, index, 10);
            label.Text = labelText;
            label.Foreground = GetWaveformBrush(color);
            label.Opacity = opacity;
            label.Visibility = Visibility.Visible;
            Canvas.SetLeft(label, Math.Min(x + 3, WaveformCanvasWidth - 12));
            Canvas.SetTop(label, 2);
        }

        private static double SamplesToX(int samples, int sr, double windowMs)
        {
            // A non-positive sample count or rate maps to x=0. Example: 4800 samples at 48000 in a
            // 400 ms window is 100 ms, a quarter of the width.
            if (sr <= 0 || samples <= 0)
            {
                return 0;
            }
            return samples * 1000.0 / sr / windowMs * WaveformCanvasWidth;
        }

        private static double SamplesToMs(int samples, int sr)
        {
            if (sr <= 0)
            {
                return 0;
            }
            // Negative sample counts are allowed here and give negative ms, which
            // SelectPeakForReference relies on for delay differences.
            return samples * 1000.0 / sr;
        }

        private static WaveformPeak SelectPeakForReference(WaveformLaneModel model, WaveformLaneModel referenceModel)
        {
            // With no reference, or a reference without a found peak, the lane's own peak is used.
            if (referenceModel?.Peak.Found != true)
            {
                return model.Peak;
            }
            if (model.Id == referenceModel.Id)
            {
                return referenceModel.Peak;
            }
            if (model.Peaks.Count == 0)
            {
                return new WaveformPeak(false, 0, 0, 0, 0, 0);
            }

            // The reference peak is shifted by the difference in total delay. Example: a lane
            // delayed 960 samples more at 48000 Hz is 20 ms later, so a reference age of 100 ms
            // gives an expected age of 80 ms.
            double expectedAgeError = SamplesToMs(model.TotalDelaySamples - referenceModel.TotalDelaySamples, model.SampleRate);
            double expectedAgeMs = referenceModel.Peak.AgeMs - expectedAgeError;
            if (expectedAgeMs < 0 || expectedAgeMs > model.WindowMs)
            {
                // A not-found result still carries expectedAgeMs in its age slot.
                return new WaveformPeak(false, 0, 0, 0, expectedAgeMs, 0);
            }

            WaveformPeak nearest = model.Peaks[0];
            double nearestDistance = Math.Abs(nearest.AgeMs - expectedAgeMs);
            // This is a linear nearest-by-age search. A tie keeps the earlier peak in the list.
            foreach (WaveformPeak peak in model.Peaks)
            {
                double distance = Math.Abs(peak.AgeMs - expectedAgeMs);
                if (distance < nearestDistance)
                {
                    nearest = peak;
                    nearestDistance = distance;
                }
            }

            // The tolerance is 35% of the window, clamped to 25–120 ms. Example: windows of 50,
            // 200 and 1000 ms give 25, 70 and 120 ms.
            double toleranceMs = Math.Max(25, Math.Min(120, model.WindowMs * 0.35));
            return nearestDistance <= toleranceMs ? nearest : new WaveformPeak(false, 0, 0, 0, expectedAgeMs, 0);
        }

        private static WaveformPeak BuildExpectedPeak(WaveformPeak referencePeak, double expectedDeltaMs, double windowMs)
        {
            // The expected peak is the reference peak moved by the expected delta. It has no index
            // or frame and copies the reference's AbsSample.
            double ageMs = referencePeak.AgeMs - expectedDeltaMs;
            if (ageMs < 0 || ageMs > windowMs)
            {
                return new WaveformPeak(false, 0, 0, 0, ageMs, referencePeak.AbsSample);
            }

            // Here x is measured from the right edge of the canvas, not from the playhead.
            double x = (1.0 - ageMs / windowMs) * WaveformCanvasWidth;
            return new WaveformPeak(true, 0, 0, x, ageMs, referencePeak.AbsSample);
        }

        private static IReadOnlyList<WaveformPeak> DetectPeaks(AudioStream.SyncMonitorWaveformSnapshot snapshot, int sr, double windowMs, PeakDetectionOptions options)
        {
            // Any mode other than ClickTrain yields at most one peak, or an empty array when none
            // is found.
            if (options.Mode != PeakDetectionMode.ClickTrain)
            {
                WaveformPeak peak = DetectMaxPeak(snapshot, sr, windowMs);
                return peak.Found ? new[] { peak } : Array.Empty<WaveformPeak>();
            }

            return DetectClickTrainPeaks(snapshot, sr, windowMs, options);
        }

        private static WaveformPeak PickPrimaryPeak(IReadOnlyList<WaveformPeak> peaks)
        {
            // This returns the last peak in the list, or a not-found peak when the list is empty.
            return peaks.Count <= 0 ? new WaveformPeak(false, 0, 0, 0, 0, 0) : peaks[^1];
        }

        private static WaveformPeak DetectMaxPeak(short[] waveform, long endFrame, int sr, double windowMs)
        {
            // Only the newest windowMs of samples are scanned. Example: sr 48000 with 250 ms scans
            // the last 12000 samples, or fewer if the array is shorter.
            int count = Math.Max(1, (int)Math.Round(sr * windowMs / 1000.0));
            int start = Math.Min(waveform.Length, count);
            if (start <= 0 || sr <= 0)
            {
                return new WaveformPeak(false, 0, 0, 0, 0, 0);
            }
            int offset = waveform.Length - start;

            int maxAbs = 0;
            int maxIndex = -1;
            for (int i = offset; i < waveform.Length; i++)
            {
                int abs = Math.Abs((int)waveform[i]);
                if (abs > maxAbs)
                {
                    maxAbs = abs;
                    maxIndex = i;
                }
            }

            // Peaks below 32 count as silence, the same threshold the renderer uses.
            if (maxIndex < 0 || maxAbs < 32)
            {
                return new WaveformPeak(false, 0, 0, 0, 0, maxAbs);
            }

            int relativeIndex = maxIndex - offset;
            // The oldest scanned sample maps to x=0 and the newest to the full width.
            double x = start <= 1 ? WaveformCanvasWidth : relativeIndex * WaveformCanvasWidth / (start - 1);
            double ageMs = (start - 1 - relativeIndex) * 1000.0 / sr;
            // Example: start 12000 with relativeIndex 11999 gives age 0 and frame endFrame-1.
            long frame = endFrame - start + relativeIndex;
            return new WaveformPeak(true, relativeIndex, frame, x, ageMs, maxAbs);
        }

        private static WaveformPeak DetectMaxPeak(AudioStream.SyncMonitorWaveformSnapshot snapshot, int sr, double windowMs)
        {
            // The snapshot may hold fewer samples than frames, so age and frame come from the
            // index-step helpers instead of the sample rate alone.
            short[] waveform = snapshot.Samples;
            int sampleCount = snapshot.SampleCount;
            if (sampleCount <= 0 || sr <= 0)
            {
                return new WaveformPeak(false, 0, 0, 0, 0, 0);
            }

            int maxAbs = 0;
            int maxIndex = -1;
            for (int i = 0; i < sampleCount; i++)
            {
                int abs = Math.Abs((int)waveform[i]);
                if (abs > maxAbs)
                {
                    maxAbs = abs;
                    maxIndex = i;
                }
            }

            if (maxIndex < 0 || maxAbs < 32)
            {
                return new WaveformPeak(false, 0, 0, 0, 0, maxAbs);
            }

            double x = sampleCount <= 1 ? WaveformCanvasWidth : maxIndex * WaveformCanvasWidth / (sampleCount - 1);
            double ageMs = SnapshotIndexAgeMs(snapshot, maxIndex, sr);
            long frame = SnapshotIndexFrame(snapshot, maxIndex);
            return new WaveformPeak(true, maxIndex, frame, x, ageMs, maxAbs);
        }

        // スナップショットの1サンプルあたりのフレーム数（最小1）
        private static double SnapshotIndexStep(AudioStream.SyncMonitorWaveformSnapshot snapshot)
        {
            // Example: a span of 4801 frames over 1201 samples gives 4800/1200 = 4 frames per
            // index. A single sample gives a step of 1.
            int sampleCount = snapshot.SampleCount;
            long durationSpan = Math.Max(1, snapshot.EndFrame - snapshot.StartFrame);
            return sampleCount > 1 ? Math.Max(1.0, (double)(durationSpan - 1) / (sampleCount - 1)) : 1.0;
        }

        private static long SnapshotIndexFrame(AudioStream.SyncMonitorWaveformSnapshot snapshot, int index)
        {
            double step = SnapshotIndexStep(snapshot);
            // Index 0 maps to StartFrame. With a step of 4, index 1200 maps to StartFrame+4800.
            return snapshot.StartFrame + (long)Math.Round(index * step);
        }

        private static double SnapshotIndexAgeMs(AudioStream.SyncMonitorWaveformSnapshot snapshot, int index, int sr)
        {
            if (sr <= 0)
            {
                return 0;
            }
            int sampleCount = snapshot.SampleCount;
            double step = SnapshotIndexStep(snapshot);
            // The age counts back from the last index, which is 0 ms. Example: 1201 samples with a
            // step of 4 at sr 48000 give index 0 an age of 100 ms, and indices past the end clamp
            // to 0.
            return Math.Max(0, sampleCount - 1 - index) * step * 1000.0 / sr;
        }
    }
}
