/*
 * Displays live audio-stream telemetry in a debug window. A 200 ms DispatcherTimer reads the
 * SessionManager singleton on each tick. It formats network and SYNC-delay headers and one
 * fixed-width text table per mixer: send, ASIO playback and OBS broadcast. It also redraws a PLC
 * before/after waveform on a Canvas. Playback rows for native peers are built from their
 * diagnostics by AppendNativeRow; all other rows read AudioStream properties in BuildStreamTable.
 * The waveform path picks a snapshot, clones it, computes point coordinates on a thread-pool task,
 * then draws on the UI thread. PLC capture is switched on at construction and switched off, with
 * the timer stopped, when the window closes.
 */
using System;
using System.Text;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace PribeZa
{
    /// <summary>
    /// Debug window showing real-time audio stream statistics from SessionManager.
    /// </summary>
    public sealed partial class LSSS_Debug : Window
    {
        /// <summary>
        /// Nullable because OnClosed stops and clears it. The Tick handler never reads this field,
        /// so direct calls to it keep working after close.
        /// </summary>
        private DispatcherTimer? updateTimer;
        /// <summary>
        /// Holds the array instances last drawn. UpdatePlcGraph compares the next snapshot with
        /// these by reference, so only a new array instance triggers a redraw, not changed
        /// contents.
        /// </summary>
        private short[]? lastPlcBefore;
        private short[]? lastPlcAfter;
        /// <summary>
        /// Holds the Tag string of the selected PlcFilterCombo item. It is passed both to
        /// NativePlcSource.SnapshotKindOf and to AudioStream.GetPlcVis to choose which class of PLC
        /// snapshot is shown.
        /// </summary>
        private string plcFilterType = "all"; // "all", "jb-repair", "plc-filter", etc.
        /// <summary>
        /// Acquired as a field initializer, so native PLC capture is held from the moment the
        /// window is constructed. OnClosed disposes this token to release it.
        /// </summary>
        private readonly IDisposable nativePlcCaptureToken = NativePlcSource.AcquireCapture();

        public LSSS_Debug()
        {
            // Must run first because the following lines touch the named XAML elements, such as
            // SendStreamsText.
            this.InitializeComponent();
            Title = "Debug - Audio Streams";

            // Size and position: restore the debug window's remembered placement
            // (default 1120×720).
            AppSetting.Instance.uiSetting.debugWindow.AttachTo(this, 1120, 720, false);

            // Register in our shared ZOrder group so it can stack above the
            // main window when clicked.
            WindowGroup.Register(this);

            // Monospace font for the telemetry tables.
            var mono = AppFonts.XamlFontFamily(FontRole.Monospace, false);
            // A monospace font is required because every table column is aligned by padding with
            // spaces; a proportional font would misalign them.
            SendStreamsText.FontFamily = mono;
            PlaybackStreamsText.FontFamily = mono;
            WasapiStreamsText.FontFamily = mono;

            // Start capturing full PLC snapshots (expensive) while this window is open.
            AudioStream.PlcVisCaptureEnabled = true;

            // Start update timer (every 200ms)
            updateTimer = new DispatcherTimer();
            // At 200 ms the tables and graph refresh about five times a second, on the UI thread
            // that owns the DispatcherTimer.
            updateTimer.Interval = TimeSpan.FromMilliseconds(200);
            updateTimer.Tick += UpdateTimer_Tick;
            updateTimer.Start();

            // Stop timer when window is closed
            WindowEventHooks.AddClosed(this, OnClosed);

            // Initial update
            UpdateTimer_Tick(null, null);
        }

        /// <summary>
        /// Undoes the constructor's side effects. It releases the native capture token, turns
        /// managed PLC snapshot capture off again, and stops and drops the timer so no further
        /// ticks touch the closed window.
        /// </summary>
        private void OnClosed(object sender, WindowEventArgs args)
        {
            nativePlcCaptureToken.Dispose();
            AudioStream.PlcVisCaptureEnabled = false;
            updateTimer?.Stop();
            updateTimer = null;
        }

        /// <summary>
        /// Rebuilds every text block and the graph from scratch. Sender and e are unused, which is
        /// why the constructor and the reset handler can call it with nulls.
        /// </summary>
        private void UpdateTimer_Tick(object? sender, object? e)
        {
            // Fetched once so every table in this tick reads from the same SessionManager
            // instance.
            var sm = SessionManager.Instance;

            // Network telemetry: send/receive queue depths and drop counters,
            // unknown-peer and server-binary drops, and the last all-peers send's
            // pacing, target count and elapsed time.
            RabbitHoleClient c = sm.Client;
            // Values are shown as read at this tick. The Reset button clears only per-stream
            // statistics, so these network counters keep accumulating across resets.
            SendHeaderText.Text =
                $"SendAudioMixer   Net: SendQ={c.SendQueueDepth} Drop={c.SendDropCount}" +
                $" / RecvQ={c.RecvQueueDepth} Drop={c.RecvDropCount} Unknown={c.RecvUnknownPeerDropCount}" +
                $" SrvBin={c.RecvServerBinaryDropCount}" +
                $" SendPace={c.AllSendPacingUsValue}us" +
                $" Targets={c.LastAllSendTargetCount} Elapsed={c.LastAllSendElapsedUs}us";

            // Light mode: the C# streams are frozen at their last values, so say so;
            // native peer rows are rendered from their own diagnostics.
            bool light = ManagedPeerDemand.LightActive;

            // ── Send Streams ──
            SendStreamsText.Text = BuildStreamTable(sm.SendAudioMixer, false);

            // ── Playback Streams (ASIO out) ──
            StringBuilder pb = new StringBuilder();
            // Falls back to 0 when the playback mixer is not created yet, so the header still
            // renders while BuildStreamTable prints "(not initialized)" below it.
            var popCount = sm.PlaybackAudioMixer?.FrameBoundaryPopCount ?? 0;
            pb.Append($"[MIX-POP: {popCount}]");
            // The light-mode notice goes on the same line as the pop counter, before the newline
            // that starts the table.
            if (light) { pb.Append("  (軽量モード中: native の行はネイティブの診断、それ以外の行は最後の値のまま)"); }
            pb.Append('\n');
            // nativePeers is true only for the playback table, so only ASIO-out rows can be
            // replaced by native peer diagnostics.
            pb.Append(BuildStreamTable(sm.PlaybackAudioMixer, nativePeers: true));
            PlaybackStreamsText.Text = pb.ToString();

            // ── Wasapi Streams (remote peers receive) ──
            WasapiStreamsText.Text = (light ? "(軽量モード中: C# のストリームは更新されていません。値は最後のまま)" + "\n" : "")
                                   + BuildStreamTable(sm.BroadcastMixer, false);

            // Update measurement display with SYNC delay values
            int sampleRate = AudioMixer.SampleRate > 0 ? AudioMixer.SampleRate : 48000;
            // A non-positive AudioMixer.SampleRate falls back to 48000 above, so the ms conversion
            // below never divides by zero. For example, 960 samples at 48000 Hz prints "960
            // samples (20.0 ms)".
            int asioTotal = sm.CurrentAsioDelaySamples;       // SYNC語で ASIOに適用された全遅延
            int broadcastSync = sm.CurrentSyncDelaySamples;   // SYNC語でOBSに適用された全遅延
            PlaybackHeaderText.Text = $"PlaybackAudioMixer (ASIO)   SYNC遅延: {asioTotal} samples ({asioTotal * 1000.0 / sampleRate:F1} ms)";
            WasapiHeaderText.Text = $"BroadcastMixer (OBS)   SYNC遅延: {broadcastSync} samples ({broadcastSync * 1000.0 / sampleRate:F1} ms)";

            // ── PLC Waveform Graph ──
            UpdatePlcGraph(sm.PlaybackAudioMixer);
        }

        /// <summary>
        /// Clears per-stream statistics in all three mixers and rebases the counters of native
        /// playback peers. The tick at the end shows the zeroed tables at once, without waiting up
        /// to 200 ms.
        /// </summary>
        private void ResetStatsButton_Click(object sender, RoutedEventArgs e)
        {
            var sm = SessionManager.Instance;
            foreach (var mixer in new[] { sm.SendAudioMixer, sm.PlaybackAudioMixer, sm.BroadcastMixer })
            {
                // A mixer that is not created yet is skipped instead of aborting the rest of the
                // reset.
                if (mixer == null) continue;
                foreach (var kvp in mixer.GetAllStreamsWithName())
                {
                    kvp.Value.ResetStats();
                    // Native peers: move their counter baseline to the current values
                    // so the next displayed row starts from zero.
                    if (ReferenceEquals(mixer, sm.PlaybackAudioMixer) &&
                        Mcp.NativePeerStats.TryReadEar(kvp.Key, out _, out var diag))
                    {
                        // The native counters themselves are not cleared. Instead their current
                        // values are stored as a baseline with the current tick, and
                        // AppendNativeRow later turns new readings into deltas against it. The
                        // ReferenceEquals check limits this to the playback mixer, the only table
                        // that renders native rows.
                        var counters = Mcp.NativePeerStats.Counters(in diag);
                        Mcp.NativePeerStats.Baseline.Set(kvp.Key, in counters, Environment.TickCount64);
                    }
                }
            }
            UpdateTimer_Tick(null, null);
        }

        /// <summary>
        /// Only a selection whose item is a ComboBoxItem with a string Tag changes the filter; any
        /// other selection leaves the current filter in place.
        /// </summary>
        private void PlcFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PlcFilterCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag)
            {
                // Clearing both cached references makes the next UpdatePlcGraph redraw even if the
                // new filter returns the same array instances as before.
                plcFilterType = tag;
                // Force redraw
                lastPlcBefore = null;
                lastPlcAfter = null;
            }
        }

        /// <summary>
        /// Picks one PLC snapshot, with native peers taking precedence, and schedules it for
        /// drawing. It returns without touching the canvas when there is no mixer or no snapshot,
        /// so the previous graph stays on screen.
        /// </summary>
        private void UpdatePlcGraph(AudioMixer? mixer)
        {
            if (mixer == null) return;

            // Collect last PLC vis data from all streams (find first available)
            short[]? before = null, after = null;
            string plcType = "";
            string streamName = "";
            // A junction index of -1 means no marker. It becomes x = -1, which DrawWaveform tests
            // with x >= 0.
            int junctionIdx = -1;
            int junctionIdx2 = -1;

            // Native peers first: the most recently captured snapshot of the requested
            // class wins; otherwise fall back to the first C# stream that has one.
            if (NativePlcSource.TryReadLatestAny(NativePlcSource.SnapshotKindOf(plcFilterType),
                    out var native, out string nativeLabel) && native.HasValue)
            {
                // native is a nullable whose HasValue was checked in the condition above, so
                // reading Value does not throw here.
                var snap = native.Value;
                before = snap.Vis.Before; after = snap.Vis.After;
                plcType = snap.Vis.Type;
                junctionIdx = snap.Vis.JunctionIndex; junctionIdx2 = snap.Vis.JunctionIndex2;
                // The ", native" suffix in the graph title tells native snapshots apart from C#
                // stream names.
                streamName = nativeLabel + ", native";
            }
            else
            {
                // The enumeration order of GetAllStreamsWithName decides which stream wins. The
                // first C# stream whose snapshot has both arrays is taken, and the loop stops
                // there.
                foreach (var kvp in mixer.GetAllStreamsWithName())
                {
                    // Native peers are skipped because their snapshots are read through
                    // NativePlcSource; reaching this branch means none of them matched the filter.
                    if (NativePlcSource.IsNative(kvp.Key)) continue; // shown above
                    // The filter tag is passed on, and a result that is null or lacks either array
                    // is passed over.
                    var vis = kvp.Value.GetPlcVis(plcFilterType);
                    if (vis?.Before != null && vis.After != null)
                    {
                        before = vis.Before;
                        after = vis.After;
                        plcType = vis.Type;
                        junctionIdx = vis.JunctionIndex;
                        junctionIdx2 = vis.JunctionIndex2;
                        streamName = kvp.Key;
                        break;
                    }
                }
            }
            // Both arrays are required; a snapshot with only one side is never drawn.
            if (before == null || after == null) return;

            // Skip redraw if data unchanged
            if (ReferenceEquals(before, lastPlcBefore) && ReferenceEquals(after, lastPlcAfter)) return;
            // Cached before the background work starts, so a tick that arrives while the task runs
            // still sees the same references and skips a duplicate redraw.
            lastPlcBefore = before;
            lastPlcAfter = after;

            PlcGraphTitle.Text = $"PLC Waveform ({plcType}, {streamName})";
            // The 800×150 fallback covers the time before layout, when ActualWidth and
            // ActualHeight are still 0.
            double canvasWidth = PlcCanvas.ActualWidth > 0 ? PlcCanvas.ActualWidth : 800;
            double canvasHeight = PlcCanvas.ActualHeight > 0 ? PlcCanvas.ActualHeight : 150;

            // Coordinate calculation runs off the UI thread; Canvas element creation
            // stays below on the UI thread.
            var beforeCopy = (short[])before.Clone();
            // The arrays are cloned so the background task works on copies that no other code
            // holds. The second junction index and the type are copied into locals for the
            // closure.
            var afterCopy = (short[])after.Clone();
            int capturedJunction2 = junctionIdx2;
            var capturedType = plcType;

            // The task only computes numbers, because XAML elements cannot be created off the UI
            // thread. DispatcherQueue.TryEnqueue then runs DrawWaveform on the window's UI thread.
            System.Threading.Tasks.Task.Run(() =>
            {
                var beforePoints = CalcWaveformPoints(beforeCopy, canvasWidth, canvasHeight);
                var afterPoints = CalcWaveformPoints(afterCopy, canvasWidth, canvasHeight);
                double afterCount = afterCopy.Length;
                // Junction positions use the spacing of the after array. With 401 samples on an
                // 800 px canvas, xScale is 2, so junction index 150 lands at x = 300. Fewer than
                // two samples give a scale of 0, which places any junction at x = 0.
                double xScale = afterCount > 1 ? canvasWidth / (afterCount - 1) : 0;
                double junctionX = junctionIdx >= 0 ? junctionIdx * xScale : -1;
                double junctionX2 = capturedJunction2 >= 0 ? capturedJunction2 * xScale : -1;
                DispatcherQueue.TryEnqueue(() =>
                    DrawWaveform(beforePoints, afterPoints, canvasWidth, canvasHeight, junctionX, junctionX2, capturedType));
            }).Forget("LSSS_Debug.CalcWaveform");
        }

        /// <summary>Background-thread-safe: calculates PLC waveform polyline points.</summary>
        private static System.Collections.Generic.List<Windows.Foundation.Point> CalcWaveformPoints(short[] samples, double width, double height)
        {
            // Uses only its arguments and touches no UI object, which is what lets UpdatePlcGraph
            // run it inside Task.Run.
            var points = new System.Collections.Generic.List<Windows.Foundation.Point>();
            int count = samples.Length;
            // An empty array yields no points; DrawWaveform then skips that polyline, because it
            // needs more than one point.
            if (count == 0) return points;
            double midY = height / 2.0;
            // The full 16-bit range maps to half the height. With height 150, midY is 75 and
            // yScale is 75/32768, so sample 16384 gives y = 75 - 37.5 = 37.5. Positive samples
            // rise on screen because canvas y grows downward.
            double yScale = midY / 32768.0;
            // Math.Max avoids a division by zero for a single sample, which is then placed at x =
            // 0. Otherwise the last sample lands exactly at width.
            double xScale = width / Math.Max(1, count - 1);
            for (int i = 0; i < count; i++)
            {
                double x = i * xScale;
                double y = midY - (samples[i] * yScale);
                points.Add(new Windows.Foundation.Point(x, y));
            }
            return points;
        }

        /// <summary>
        /// Canvas draws later children on top, so the order here sets the layering: tint bands,
        /// zero line, junction markers, the before trace, and finally the after trace uppermost.
        /// </summary>
        private void DrawWaveform(System.Collections.Generic.List<Windows.Foundation.Point> beforePts, System.Collections.Generic.List<Windows.Foundation.Point> afterPts, double width, double height, double junctionX = -1, double junctionX2 = -1, string type = "")
        {
            // Clearing first keeps shapes from earlier snapshots from piling up on the canvas.
            PlcCanvas.Children.Clear();

            // Highlight interpolation region for "late-drop" type
            if (type == "late-drop" && junctionX >= 0)
            {
                // Region before the junction in the grid tint, region after it in the
                // danger tint (added before the lines so they sit underneath them).
                var fillRect = new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Width = junctionX,
                    Height = height,
                    Fill = ChartPalette.InstrumentBrush(ChartRole.Grid),
                    Opacity = 0.16,
                };
                Canvas.SetLeft(fillRect, 0);
                Canvas.SetTop(fillRect, 0);
                PlcCanvas.Children.Add(fillRect);

                // Example: junctionX 300 on an 800 px canvas gives a 300 px grid-tinted band on
                // the left and a 500 px danger band starting at x = 300. Math.Max keeps the width
                // from going negative when the junction lies past the canvas edge.
                var dangerRect = new Microsoft.UI.Xaml.Shapes.Rectangle
                {
                    Width = Math.Max(0, width - junctionX),
                    Height = height,
                    Fill = ChartPalette.InstrumentBrush(ChartRole.Bad),
                    Opacity = 0.20,
                };
                Canvas.SetLeft(dangerRect, junctionX);
                Canvas.SetTop(dangerRect, 0);
                PlcCanvas.Children.Add(dangerRect);
            }

            // Zero line
            var zeroLine = new Microsoft.UI.Xaml.Shapes.Line
            {
                X1 = 0, Y1 = height / 2.0,
                X2 = width, Y2 = height / 2.0,
                Stroke = ChartPalette.InstrumentBrush(ChartRole.Grid),
                StrokeThickness = 0.5,
                Opacity = 0.5
            };
            PlcCanvas.Children.Add(zeroLine);

            // Junction marker line
            if (junctionX >= 0)
            {
                // Late-drop junctions are drawn 3 px thick in a different series color, so they
                // stand out from ordinary 1 px junctions.
                var junctionLine = new Microsoft.UI.Xaml.Shapes.Line
                {
                    X1 = junctionX, Y1 = 0,
                    X2 = junctionX, Y2 = height,
                    Stroke = ChartPalette.InstrumentBrush(type == "late-drop" ? ChartRole.Series5 : ChartRole.Series4),
                    StrokeThickness = type == "late-drop" ? 3 : 1,
                    Opacity = 1.0
                };
                PlcCanvas.Children.Add(junctionLine);

                // Label for late-drop
                if (type == "late-drop")
                {
                    var label = new TextBlock
                    {
                        Text = "◀ DROP ▶",
                        Foreground = ThemeBrushes.Follow("OnDangerForegroundBrush"),
                        FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                        FontSize = 14,
                        Padding = new Thickness(6, 2, 6, 2)
                    };
                    var labelBorder = new Microsoft.UI.Xaml.Controls.Border
                    {
                        Background = ThemeBrushes.Follow("DangerFillBrush"),
                        CornerRadius = UiStyles.ControlCorner,
                        Child = label
                    };
                    // Shifts the label 48 px left of the line and clamps it at the left edge. For
                    // example, junctionX 300 puts it at 252, and junctionX 20 puts it at 0.
                    Canvas.SetLeft(labelBorder, Math.Max(0, junctionX - 48));
                    Canvas.SetTop(labelBorder, 4);
                    PlcCanvas.Children.Add(labelBorder);

                    // Arrow indicator
                    var arrow = new TextBlock
                    {
                        Text = "▼",
                        Foreground = ChartPalette.InstrumentBrush(ChartRole.Series5),
                        FontWeight = Microsoft.UI.Text.FontWeights.Bold,
                        FontSize = 18
                    };
                    // Places the arrow 8 px left of the line and 30 px down, below the label,
                    // pointing at the junction.
                    Canvas.SetLeft(arrow, junctionX - 8);
                    Canvas.SetTop(arrow, 30);
                    PlcCanvas.Children.Add(arrow);
                }
            }

            // Second junction marker (for late-interpolation dual junctions)
            if (junctionX2 >= 0)
            {
                // Drawn for any type whenever a second junction index exists. It is thinner and
                // more transparent than the first marker.
                var junctionLine2 = new Microsoft.UI.Xaml.Shapes.Line
                {
                    X1 = junctionX2, Y1 = 0,
                    X2 = junctionX2, Y2 = height,
                    Stroke = ChartPalette.InstrumentBrush(ChartRole.Series6),
                    StrokeThickness = 1,
                    Opacity = 0.7
                };
                PlcCanvas.Children.Add(junctionLine2);
            }

            // Before waveform (red, thin)
            if (beforePts.Count > 1)
            {
                // The Polyline is filled from the precomputed list, so no coordinate math runs on
                // the UI thread.
                var polyBefore = new Microsoft.UI.Xaml.Shapes.Polyline
                {
                    Stroke = ChartPalette.InstrumentBrush(ChartRole.Bad),
                    StrokeThickness = 1,
                    Opacity = 0.8
                };
                foreach (var pt in beforePts)
                    polyBefore.Points.Add(pt);
                PlcCanvas.Children.Add(polyBefore);
            }

            // After waveform (generated, green, slightly thicker)
            if (afterPts.Count > 1)
            {
                // No Opacity is set, so the after trace is fully opaque. Being thicker and added
                // last, it covers the before trace wherever the two overlap.
                var polyAfter = new Microsoft.UI.Xaml.Shapes.Polyline
                {
                    Stroke = ChartPalette.InstrumentBrush(ChartRole.Good),
                    StrokeThickness = 1.5
                };
                foreach (var pt in afterPts)
                    polyAfter.Points.Add(pt);
                PlcCanvas.Children.Add(polyAfter);
            }
        }

        /// <summary>
        /// Builds one monospace table: a fixed header, a 200-dash rule, then one row per stream in
        /// mixer order. Flags that appear only when nonzero are appended after the last column. The
        /// header widths must match the padding used in the row code and in AppendNativeRow, or the
        /// columns drift.
        /// </summary>
        private static string BuildStreamTable(AudioMixer? mixer, bool nativePeers)
        {
            // A missing mixer yields a placeholder instead of a table.
            if (mixer == null) return "(not initialized)";

            var sb = new StringBuilder();
            sb.Append("Name".PadRight(14));
            sb.Append("Ch ");
            sb.Append("Packets".PadLeft(10));
            sb.Append(" ");
            sb.Append("Buffer(samples/ms/pkts)".PadLeft(27));
            sb.Append(" ");
            sb.Append("Under".PadLeft(15));
            sb.Append(" ");
            sb.Append("Over".PadLeft(15));
            sb.Append(" ");
            sb.Append("Repair".PadLeft(8));
            sb.Append(" ");
            sb.Append("State".PadLeft(6));
            sb.Append(" ");
            sb.Append("Jitter".PadLeft(8));
            sb.Append(" ");
            sb.Append("MaxJit".PadLeft(8));
            sb.Append(" ");
            sb.Append("JitBuf".PadLeft(8));
            sb.Append(" ");
            sb.Append("BufSize".PadLeft(14));
            sb.Append(" ");
            sb.Append("Delay".PadLeft(10));
            sb.Append(" ");
            sb.Append("LastUpdate".PadLeft(12));
            sb.Append(" ");
            sb.Append("TotalBytes".PadLeft(14));
            sb.Append(" ");
            sb.Append("Mute Vol");
            sb.AppendLine();
            sb.AppendLine(new string('-', 200));

            // Both timestamps are taken once, so every row's age is measured against the same
            // instant. C# rows use DateTime.Now; native rows use the tick count.
            var now = DateTime.Now;
            long nowTick = Environment.TickCount64;
            int count = 0;

            foreach (var kvp in mixer.GetAllStreamsWithName())
            {
                count++;
                string name = kvp.Key;
                AudioStream stream = kvp.Value;

                // The row of a native peer is rendered from the peer's diagnostics,
                // counters as deltas since the last reset.
                if (nativePeers && Mcp.NativePeerStats.TryReadEar(name, out int nativeIndex, out var nativeDiag))
                {
                    // A native row writes its whole line, flags included, and then bypasses the C#
                    // column code.
                    AppendNativeRow(sb, name, stream, nativeIndex, nativeDiag, nowTick);
                    continue;
                }

                sb.Append(Truncate(name, 14).PadRight(14));
                sb.Append($"{stream.Channels,2} ");
                long pktRecv = stream.PacketsReceived;
                sb.Append($"{pktRecv,10}");
                sb.Append(" ");
                // Example: 480 queued samples at 48000 Hz in 3 packets print "480s 10.0ms 3p".
                int sr = AudioMixer.SampleRate > 0 ? AudioMixer.SampleRate : 48000;
                int samples = stream.GetAllSampleCount();
                int packets = stream.Count();
                double ms = samples * 1000.0 / sr;
                string bufStr = $"{samples}s {ms:F1}ms {packets}p";
                sb.Append($"{bufStr,27}");
                sb.Append(" ");
                long under = stream.UnderrunCount;
                // Percentages are relative to packets received and are left out when none have
                // arrived, which avoids a division by zero. For example, 5 underruns after 1000
                // packets print "5(0.5%)".
                string underStr = pktRecv > 0 ? $"{under}({under * 100.0 / pktRecv:F1}%)" : $"{under}";
                sb.Append($"{underStr,15}");
                sb.Append(" ");
                long over = stream.OverrunCount;
                string overStr = pktRecv > 0 ? $"{over}({over * 100.0 / pktRecv:F1}%)" : $"{over}";
                sb.Append($"{overStr,15}");
                sb.Append(" ");
                long repair = stream.RepairCount;
                sb.Append($"{repair,8}");
                sb.Append(" ");
                // Shows BUF while the stream is still buffering and PLAY otherwise.
                sb.Append((stream.IsBuffering ? "BUF" : "PLAY").PadLeft(6));
                sb.Append(" ");
                sb.Append($"{stream.SmoothedJitterMs:F1}ms".PadLeft(8));
                sb.Append(" ");
                sb.Append($"{stream.MaxJitterMs:F1}ms".PadLeft(8));
                sb.Append(" ");
                // "(fx)" marks a fixed jitter buffer; when adaptive jitter is on, the current
                // adaptive target is shown instead.
                sb.Append(stream.AdaptiveJitter
                    ? $"{stream.AdaptiveTargetSamples}".PadLeft(8)
                    : $"{stream.JitterBufferSamples}(fx)".PadLeft(8));
                sb.Append(" ");
                // The BufSize column repeats the lower bound from JitBuf, followed by
                // MaxBufferSamples, for example "960~4800".
                int minLimit = stream.AdaptiveJitter ? stream.AdaptiveTargetSamples : stream.JitterBufferSamples;
                string bufLimitStr = $"{minLimit}~{stream.MaxBufferSamples}";
                sb.Append(bufLimitStr.PadLeft(14));
                sb.Append(" ");
                // Zero or negative delay prints "0". Otherwise it prints samples plus rounded ms,
                // for example 2400 at 48000 Hz prints "2400(50ms)".
                string delayStr = stream.DelaySamples > 0
                    ? $"{stream.DelaySamples}({stream.DelaySamples * 1000.0 / sr:F0}ms)"
                    : "0";
                sb.Append(delayStr.PadLeft(10));
                sb.Append(" ");
                // DateTime.MinValue means never updated and prints "-". Ages under 10 s print in
                // ms; longer ones print in seconds with one decimal, so 12345 ms becomes "12.3s".
                // The trailing space makes the seconds form as wide as the ms form.
                string lastUpdateStr = stream.LastUpdateTime == DateTime.MinValue ? "-" :
                    (now - stream.LastUpdateTime).TotalMilliseconds is var elapsed && elapsed < 10000 ? $"{elapsed,8:F0}ms" : $"{(now - stream.LastUpdateTime).TotalMilliseconds / 1000.0,8:F1}s ";
                sb.Append(lastUpdateStr.PadLeft(12));
                sb.Append(" ");
                // FormatBytes picks the unit; see its thresholds below.
                sb.Append($"{FormatBytes(stream.TotalBytesEnqueued),14}");
                sb.Append(" ");
                // Prints "M" in the mute slot when muted and a blank otherwise, then the volume to
                // two decimals.
                sb.Append($"{(stream.IsMuted ? "M" : " ")}   {stream.Volume:F2}");
                // From here on, each flag appears only when its counter is nonzero, or, for Seq,
                // at least 0, so healthy rows stay short.
                if (stream.StreamPopCount > 0)
                    sb.Append($"  Pop:{stream.StreamPopCount}({stream.LastPopEvent})");
                if (stream.LastSeqCounter >= 0)
                    sb.Append($"  Seq:{stream.LastSeqCounter}");
                if (stream.SeqSkipCount > 0 || stream.SeqReorderCount > 0)
                    sb.Append($"  Skip:{stream.SeqSkipCount} Drop:{stream.SeqReorderCount}");
                if (stream.FecRecoveredCount > 0)
                    sb.Append($"  FecRec:{stream.FecRecoveredCount}");
                // PLC auto-suspend: "PlcSusp:N" = number of suspend episodes, with a
                // trailing "*" while the stream is currently suspended.
                if (stream.IsPlcAutoSuspended || stream.PlcAutoSuspendCount > 0)
                    sb.Append($"  PlcSusp:{stream.PlcAutoSuspendCount}{(stream.IsPlcAutoSuspended ? "*" : "")}");
                if (stream.LateDropCount > 0 || stream.SkipSamplesDebt > 0)
                    sb.Append($"  Late:{stream.LateDropCount}(debt={stream.SkipSamplesDebt})");
                if (stream.EnqueueDrainCount > 0 || stream.EnqueueDrainSamples > 0)
                    sb.Append($"  EnqDrain:{stream.EnqueueDrainCount}({stream.EnqueueDrainSamples}smpl)");
                if (stream.SoftDrainCount > 0 || stream.SoftDrainSamples > 0)
                    sb.Append($"  SoftDrain:{stream.SoftDrainCount}({stream.SoftDrainSamples}smpl)");
                sb.AppendLine();
            }

            // count includes native rows too, so "(no streams)" appears only when the mixer has no
            // streams at all.
            if (count == 0)
                sb.AppendLine("(no streams)");

            return sb.ToString();
        }

        /// <summary>One Playback row for a native peer, in the same column layout the
        /// C# rows use: counter columns as deltas since the last reset, the JitterBuffer
        /// column as the peer's effective target, LastUpdate as the age of the last push,
        /// and a trailing native#N marker.</summary>
        private static void AppendNativeRow(StringBuilder sb, string name, AudioStream stream, int peerIndex,
            in NativeBridge.NativeAudioCoreInterop.SsAudioPeerDiagnostics d, long nowTick)
        {
            // Turns the raw counters into deltas against the baseline that the Reset button
            // stored. The current tick is passed along, and the extra output is discarded.
            var counters = Mcp.NativePeerStats.Counters(in d);
            var delta = Mcp.NativePeerStats.Baseline.Apply(name, in counters, nowTick, out _);
            long pktRecv = delta.PacketsReceived;
            // Uses the same 48000 fallback as the C# rows for every ms conversion below.
            int sr = AudioMixer.SampleRate > 0 ? AudioMixer.SampleRate : 48000;

            sb.Append(Truncate(name, 14).PadRight(14));
            sb.Append($"{d.Channels,2} ");
            sb.Append($"{pktRecv,10}");
            sb.Append(" ");
            // Buffer: the ring fill in samples and ms; there is no packet count.
            sb.Append($"{d.RingFillFrames}s {d.RingFillFrames * 1000.0 / sr:F1}ms -p".PadLeft(27));
            sb.Append(" ");
            // Under: underrun events, as a delta since the last reset.
            long under = delta.UnderrunEvents;
            // Follows the same percentage rule as C# rows, but with delta values, so both numbers
            // restart from zero after a reset.
            string underStr = pktRecv > 0 ? $"{under}({under * 100.0 / pktRecv:F1}%)" : $"{under}";
            sb.Append($"{underStr,15}");
            sb.Append(" ");
            // Over: no overrun concept in the ring.
            sb.Append($"{"-",15}");
            sb.Append(" ");
            // Repair: PLC gaps, as a delta since the last reset.
            sb.Append($"{delta.PlcGaps,8}");
            sb.Append(" ");
            // Primed == 0 shows as BUF; any other value shows as PLAY.
            sb.Append((d.Primed == 0 ? "BUF" : "PLAY").PadLeft(6));
            sb.Append(" ");
            // Jitter: the peer's arrival jitter as reported by the ASIO manager.
            var mixerAsio = AsioManager.InstanceOrNull;
            // Jitter appears only when an ASIO manager exists and reports a value for this peer
            // index; otherwise "-" is shown.
            string jitterStr = mixerAsio != null && mixerAsio.TryGetNativePeerArrivalJitterMs(peerIndex, out double jitMs)
                ? $"{jitMs:F1}ms" : "-";
            sb.Append(jitterStr.PadLeft(8));
            sb.Append(" ");
            // The MaxJit column has no native counterpart, so it gets a placeholder.
            sb.Append($"{"-",8}");
            sb.Append(" ");
            // Jitter Buf: the peer's effective target in frames.
            sb.Append($"{d.EffectiveTargetFrames}".PadLeft(8));
            sb.Append(" ");
            // Buffer Size: live target ~ max fill.
            sb.Append($"{d.EffectiveTargetFrames}~{d.MaxFillFrames}".PadLeft(14));
            sb.Append(" ");
            // Delay: the stream's delay (samples + ms at the active rate).
            string delayStr = stream.DelaySamples > 0
                ? $"{stream.DelaySamples}({stream.DelaySamples * 1000.0 / sr:F0}ms)"
                : "0";
            sb.Append(delayStr.PadLeft(10));
            sb.Append(" ");
            // Last Update: how old the last push is (recv age, us -> age ms).
            string lastUpdateStr = d.LastPushRecvAgeUs < 0 ? "-" :
                (d.LastPushRecvAgeUs / 1000.0) is var elapsed && elapsed < 10000
                    ? $"{elapsed,8:F0}ms" : $"{d.LastPushRecvAgeUs / 1000.0 / 1000.0,8:F1}s ";
            // The age is in microseconds, and a negative value prints "-". For example, 4200 us
            // prints "4ms" and 15,000,000 us prints "15.0s", with the same width rule as the C#
            // rows.
            sb.Append(lastUpdateStr.PadLeft(12));
            sb.Append(" ");
            // Total Bytes: not tracked for native peers.
            sb.Append($"{"-",14}");
            sb.Append(" ");
            sb.Append($"{(stream.IsMuted ? "M" : " ")}   {stream.Volume:F2}");
            // The peer index comes from TryReadEar and marks the row as rendered from native
            // diagnostics.
            sb.Append($"  native#{peerIndex}");
            // Anomaly-only flags (delta since the last reset).
            if (delta.SeqSkip > 0 || delta.SeqReorder > 0)
                sb.Append($"  Skip:{delta.SeqSkip} Drop:{delta.SeqReorder}");
            if (delta.FecRecovered > 0)
                sb.Append($"  FecRec:{delta.FecRecovered}");
            if (delta.PlcFrames > 0 || delta.PlcDeferred > 0)
                sb.Append($"  PlcFr:{delta.PlcFrames} Defer:{delta.PlcDeferred}");
            if (delta.Rebuffers > 0)
                sb.Append($"  Rebuf:{delta.Rebuffers}");
            if (delta.DrainedFrames > 0)
                sb.Append($"  Drain:{delta.DrainedFrames}smpl");
            if (delta.DriftSlipsDrop > 0 || delta.DriftSlipsInsert > 0)
                sb.Append($"  Slip:-{delta.DriftSlipsDrop}/+{delta.DriftSlipsInsert}");
            sb.AppendLine();
        }

        /// <summary>
        /// Null or empty names become ""; longer names are cut to max characters with no ellipsis,
        /// to fit the 14-character Name column.
        /// </summary>
        private static string Truncate(string? s, int max) =>
            string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s.Substring(0, max));

        /// <summary>
        /// Uses binary units: 1536 bytes print "1.5 KB", and 5,242,880 bytes print "5.00 MB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{(double)bytes / 1024:F1} KB";
            // 1024*1024*1024 is 1,073,741,824, which still fits in an int, so this constant does
            // not overflow before it is compared with the long.
            if (bytes < 1024 * 1024 * 1024) return $"{(double)bytes / (1024 * 1024):F2} MB";
            return $"{(double)bytes / (1024 * 1024 * 1024):F2} GB";
        }
    }
}
