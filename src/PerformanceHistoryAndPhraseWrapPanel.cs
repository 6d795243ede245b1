/*
 * Collects a process health sample every 30 seconds into a bounded in-memory history and a
 * rotating TSV file, and separately provides a panel that lays children out in wrapped lines.
 * Drawing code reports frame timings through RecordWorldDraw, and a one-second dispatcher timer
 * tracks UI-thread stalls. Sample reads those accumulators under Gate, turns them into one
 * tab-separated row, then resets them so each row covers one interval. AppendMarkdown renders the
 * retained rows and the latest save or error status for a report. PhraseWrapPanel records each
 * child's line index in MeasureOverride, and ArrangeOverride replays those indices, so arrange
 * depends on a preceding measure.
 */
using Microsoft.UI.Xaml;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace PribeZa;

internal static class PerformanceHistory
{
    private const int Capacity = 1440; // 30秒 x 12時間
    /// <summary>
    /// Once the file reaches this size it is moved to a .previous file before the next append.
    /// </summary>
    private const long MaxFileBytes = 1024 * 1024;
    /// <summary>
    /// Gate guards Rows, the UI-gap and draw accumulators, and the error and success status,
    /// because these are written from the UI timer, the drawing caller and the sampling thread.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Queue<string> Rows = new();
    private static Timer? timer;
    private static Microsoft.UI.Dispatching.DispatcherQueueTimer? uiTimer;
    private static long lastUiTick;
    private static long maxUiGap;
    /// <summary>
    /// Draw counters accumulate between samples and are zeroed after each row is built; itemCount
    /// and spout keep only the most recent draw.
    /// </summary>
    private static long frames, drawTicks, maxDrawTicks;
    private static int itemCount; private static bool spout;
    /// <summary>
    /// Zero means there was no previous sample, which makes the first row's interval 0 and its CPU
    /// column '-'.
    /// </summary>
    private static long previousTimestamp;
    private static double previousCpuMs;
    private static readonly BroadcastDropoutWatch DropoutWatch = new();
    /// <summary>
    /// Set to 1 while a sample runs, so an overlapping timer callback returns at once instead of
    /// running concurrently.
    /// </summary>
    private static int sampling;
    private static string? lastError;
    private static DateTimeOffset? lastErrorAt, lastSuccessAt, recoveredAt;
    /// <summary>
    /// True after a failed sample until the next full success, which then records recoveredAt.
    /// </summary>
    private static bool hasPendingError;
    private const string Header = "time\tprocessId\tuptimeSec\tintervalSec\tcpuPctMachine\tworkingSetMiB\tprivateMiB\tmanagedMiB\theapAfterGcMiB\tfragmentedMiB\tallocatedMiBCumulative\tgen0Cumulative\tgen1Cumulative\tgen2Cumulative\thandles\tuiGapMaxMs\tuiPendingMs\tworldDrawCallsPerSec\tworldDrawAvgMs\tworldDrawMaxMs\tworldItemsLastDraw\tspoutLastDraw\tbgmPlaying\tbgmProgramUnderrunCumulative\tpumpLateCumulative\twasapiUnderrunCumulative\twasapiMissingFramesCumulative\tsourceUnderrunCumulative";

    /// <summary>
    /// The nth failed rotation attempt sleeps n times this value before retrying.
    /// </summary>
    internal static int RotateRetryDelayMs = 50;
    private const int RotateAttempts = 4;

    /// <summary>
    /// A second call does nothing once the sampling timer exists. The UI timer runs on the
    /// dispatcher, so the largest gap between its one-second ticks grows when the UI thread is
    /// blocked. The sampling timer fires immediately and then every 30 seconds on a thread-pool
    /// thread.
    /// </summary>
    internal static void Start(Microsoft.UI.Dispatching.DispatcherQueue dispatcher)
    {
        if (timer is not null) return;
        lastUiTick = Stopwatch.GetTimestamp();
        uiTimer = dispatcher.CreateTimer();
        uiTimer.Interval = TimeSpan.FromSeconds(1);
        uiTimer.Tick += (_, _) =>
        {
            long now = Stopwatch.GetTimestamp();
            lock (Gate) { maxUiGap = Math.Max(maxUiGap, now - lastUiTick); lastUiTick = now; }
        };
        uiTimer.Start();
        timer = new Timer(_ => Sample(), null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Accumulates per-draw CPU time in Stopwatch ticks; the frame count, total and maximum later
    /// become calls per second and average and maximum milliseconds.
    /// </summary>
    internal static void RecordWorldDraw(long elapsedTicks, int items, bool spoutEnabled)
    {
        lock (Gate)
        {
            frames++; drawTicks += elapsedTicks; maxDrawTicks = Math.Max(maxDrawTicks, elapsedTicks);
            itemCount = items; spout = spoutEnabled;
        }
    }

    private static void Sample()
    {
        // Atomically claims the sampling flag; if another sample holds it, this call is skipped
        // rather than queued.
        if (Interlocked.Exchange(ref sampling, 1) != 0) return;
        // The stage label prefixes any error message, telling whether collection or saving failed.
        var stage = "収集";
        try
        {
            using var process = Process.GetCurrentProcess();
            var now = Stopwatch.GetTimestamp();
            var cpuTime = process.TotalProcessorTime;
            var cpuMs = cpuTime.TotalMilliseconds;
            var wall = previousTimestamp == 0 ? 0 : (now - previousTimestamp) / (double)Stopwatch.Frequency;
            // Process CPU milliseconds divided by wall milliseconds times logical processors, as a
            // percentage: 12,000 ms over a 30 s interval on 4 processors gives 12000 / (30 × 10 ×
            // 4) = 10%. The value is clamped to 0–100 and is null on the first sample.
            double? cpu = wall <= 0 ? null : Math.Clamp((cpuMs - previousCpuMs) / (wall * 10 * Environment.ProcessorCount), 0, 100);
            previousTimestamp = now; previousCpuMs = cpuMs;
            var gc = GC.GetGCMemoryInfo();
            // When native diagnostics are unavailable, the dropout watch is not fed and the three
            // native columns print '-'.
            var nativeDiagnostics = AudioEngine.Instance.TryGetBroadcastNativeRenderDiagnostics(out var nativeEvents);
            string? underrun = nativeDiagnostics
                ? DropoutWatch.Observe(nativeEvents.UnderrunEvents, nativeEvents.UnderrunFrames,
                    nativeEvents.SourceUnderrunEvents, nativeEvents.MaxMixerGapUs, nativeEvents.MaxWakeGapUs, wall)
                : null;
            if (underrun is not null)
                AppLog.Warn("Broadcast", underrun);
            var asio = AsioManager.InstanceOrNull;
            long? bgm = asio?.NativeCore is { } nativeCore && nativeCore.TryGetDiagnostics(out var diagnostics)
                ? diagnostics.BgmProgramUnderruns : null;
            string row;
            lock (Gate)
            {
                // Milliseconds per Stopwatch tick, used to convert the UI-gap and draw-time tick
                // counts.
                var ms = 1000.0 / Stopwatch.Frequency;
                // Column order must match Header. uiPendingMs is the time since the last UI tick,
                // which exceeds a second only while the UI thread is stalled; draw columns print
                // '-' when no draw happened in the interval.
                var fields = new object?[]
                {
                    DateTimeOffset.Now.ToString("O"), Environment.ProcessId,
                    F((DateTime.Now - process.StartTime).TotalSeconds), F(wall), F(cpu),
                    MiB(process.WorkingSet64), MiB(process.PrivateMemorySize64), MiB(GC.GetTotalMemory(false)),
                    MiB(gc.HeapSizeBytes), MiB(gc.FragmentedBytes), MiB(GC.GetTotalAllocatedBytes(false)),
                    GC.CollectionCount(0), GC.CollectionCount(1), GC.CollectionCount(2), process.HandleCount,
                    F(maxUiGap * ms), F(Math.Max(0, now - lastUiTick) * ms),
                    F(wall <= 0 ? null : frames / wall), F(frames <= 0 ? null : drawTicks * ms / frames),
                    F(frames <= 0 ? null : maxDrawTicks * ms),
                    frames > 0 ? itemCount : "-", frames > 0 ? (spout ? "1" : "0") : "-", BgmPlayer.IsAnyPlaying ? "1" : "0",
                    bgm?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-",
                    asio?.PumpLateBlocks.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-",
                    nativeDiagnostics ? nativeEvents.UnderrunEvents : "-",
                    nativeDiagnostics ? nativeEvents.UnderrunFrames : "-",
                    nativeDiagnostics ? nativeEvents.SourceUnderrunEvents : "-"
                };
                row = string.Join('\t', fields);
                // Keeps at most Capacity rows by dropping the oldest before adding.
                if (Rows.Count == Capacity) Rows.Dequeue();
                Rows.Enqueue(row);
                // Resetting here makes the next row describe only the following interval;
                // cumulative columns such as GC counts are not reset.
                maxUiGap = frames = drawTicks = maxDrawTicks = 0;
            }
            stage = "保存";
            // Written outside the lock, so file I/O and rotation retries do not block draw
            // reporting or the UI timer.
            AppendFile(row);
            lock (Gate)
            {
                lastSuccessAt = DateTimeOffset.Now;
                if (hasPendingError) recoveredAt = lastSuccessAt;
                hasPendingError = false;
            }
        }
        catch (Exception ex)
        {
            lock (Gate)
            {
                // Line breaks are flattened so the message fits on one report line.
                lastError = $"{stage}: {ex.GetType().Name} (0x{ex.HResult:X8}) — {ex.Message.Replace('\r', ' ').Replace('\n', ' ')}";
                lastErrorAt = DateTimeOffset.Now;
                recoveredAt = null;
                hasPendingError = true;
            }
        }
        finally { Volatile.Write(ref sampling, 0); }
    }

    /// <summary>
    /// Two decimals in invariant culture keep '.' as the decimal point; null becomes '-'.
    /// </summary>
    private static string F(double? value) => value?.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) ?? "-";
    private static string MiB(long bytes) => F(bytes / 1048576.0);

    private static void AppendFile(string row)
    {
        var dir = AppSetting.CurrentSettingDir;
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "performance-history.tsv");
        // Rotation happens before appending, so the current file can exceed 1 MiB by at most one
        // row.
        if (File.Exists(path) && new FileInfo(path).Length >= MaxFileBytes)
            RotateWithRetry(path, path + ".previous");
        // The header is written at the top of every new or empty file, including right after
        // rotation.
        var isNew = !File.Exists(path) || new FileInfo(path).Length == 0;
        // Uses UTF-8 without a byte-order mark and '\n' line endings.
        File.AppendAllText(path, (isNew ? Header + "\n" : "") + row + "\n", new UTF8Encoding(false));
    }

    /// <summary>
    /// Tries up to four moves, sleeping 50, 100 and 150 ms between them with the default delay. On
    /// the fourth IO or access failure the exception filters are false, so the exception reaches
    /// Sample and is recorded as a save error.
    /// </summary>
    private static void RotateWithRetry(string path, string previous)
    {
        for (var attempt = 1; ; attempt++)
        {
            try { File.Move(path, previous, overwrite: true); break; }
            catch (IOException) when (attempt < RotateAttempts) { Thread.Sleep(RotateRetryDelayMs * attempt); }
            catch (UnauthorizedAccessException) when (attempt < RotateAttempts) { Thread.Sleep(RotateRetryDelayMs * attempt); }
        }
    }

    /// <summary>
    /// Holds Gate for the whole write, so the status lines and rows come from one consistent
    /// moment.
    /// </summary>
    internal static void AppendMarkdown(StringBuilder sb)
    {
        lock (Gate)
        {
            sb.AppendLine("## 長時間負荷履歴（このPC・今回の起動・直近12時間）");
            sb.AppendLine();
            sb.AppendLine("30秒間隔。CPUは全論理CPU合計を100%とする区間平均。UIは1秒タイマーの実際の間隔と未応答時間。ワールドは描画呼び出し数/秒とCPU側描画時間（GPU時間・表示FPSではない）。描画なしは -。GC・音声不足は累積値の差で区間の増加を確認。カウンタ減少は再初期化。heap/fragmentedは最後のGC時点。ファイル名・曲名・画像内容は記録しません。");
            // The status text chooses among three cases in order: a pending error, no success yet,
            // otherwise normal.
            sb.AppendLine($"記録数: {Rows.Count} / {Capacity}。収集・保存状態: {(hasPendingError ? "エラー発生後、成功を未確認" : lastSuccessAt is null ? "初回保存待ち" : "正常")}");
            if (lastSuccessAt is { } success)
                sb.AppendLine($"最終保存成功: {success:yyyy-MM-dd HH:mm:ss zzz}");
            if (lastErrorAt is { } error)
            {
                sb.AppendLine($"最終エラー: {error:yyyy-MM-dd HH:mm:ss zzz} {lastError}");
                // The recovery line appears only when an error was followed by a successful
                // sample.
                if (recoveredAt is { } recovery) sb.AppendLine($"復旧確認: {recovery:yyyy-MM-dd HH:mm:ss zzz} (収集・保存に成功)");
            }
            sb.AppendLine();
            sb.AppendLine("```tsv");
            sb.AppendLine(Header);
            foreach (var row in Rows) sb.AppendLine(row);
            sb.AppendLine("```");
            sb.AppendLine();
        }
    }
}

/// <summary>
/// Lays children left to right and starts a new line when the next child would exceed the available
/// width.
/// </summary>
public sealed class PhraseWrapPanel : Microsoft.UI.Xaml.Controls.Panel
{
    // 要素ごとの折り返し行。表示されない要素は -1 とする。
    private readonly List<int> lines = new();
    /// <summary>
    /// Number of lines found by the last measure; arrange iterates this many lines.
    /// </summary>
    private int lineCount;

    protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size availableSize)
    {
        // With an infinite available width no child ever wraps, and everything lands on one line.
        var maxWidth = availableSize.Width;
        lines.Clear();
        lineCount = 0;
        double lineWidth = 0, lineHeight = 0, totalWidth = 0, totalHeight = 0;
        int current = -1;
        foreach (var child in Children)
        {
            if (child.Visibility != Microsoft.UI.Xaml.Visibility.Visible)
            {
                // Hidden children are measured at zero and marked -1 so that arrange can collapse
                // them.
                child.Measure(new Windows.Foundation.Size(0, 0));
                lines.Add(-1);
                continue;
            }
            // 無制限で測る。
            child.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            var size = child.DesiredSize;
            // A child wider than the panel is remeasured with the panel width, so its desired
            // width can shrink toward that width.
            if (size.Width > maxWidth)
            {
                child.Measure(new Windows.Foundation.Size(maxWidth, double.PositiveInfinity));
                size = child.DesiredSize;
            }
            if (current < 0 || lineWidth + size.Width > maxWidth)
            {
                // Closing a line adds its height to the total and widens the total to the widest
                // line.
                if (current >= 0) { totalWidth = Math.Max(totalWidth, lineWidth); totalHeight += lineHeight; }
                current++;
                lineWidth = 0;
                lineHeight = 0;
            }
            lines.Add(current);
            lineWidth += size.Width;
            lineHeight = Math.Max(lineHeight, size.Height);
        }
        // Closes the last open line; with no visible children the result is 0 by 0.
        if (current >= 0) { totalWidth = Math.Max(totalWidth, lineWidth); totalHeight += lineHeight; }
        lineCount = current + 1;
        return new Windows.Foundation.Size(totalWidth, totalHeight);
    }

    protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size finalSize)
    {
        // If the child collection changed since the last measure, the indices no longer line up,
        // so arrangement is skipped until the next measure.
        if (lines.Count != Children.Count) return finalSize;
        double y = 0;
        for (int line = 0; line < lineCount; line++)
        {
            // Each line's height is recomputed from desired sizes, and every child in the line is
            // stretched to that height.
            double lineHeight = 0;
            for (int i = 0; i < Children.Count; i++)
                if (lines[i] == line) lineHeight = Math.Max(lineHeight, Children[i].DesiredSize.Height);
            double x = 0;
            for (int i = 0; i < Children.Count; i++)
            {
                if (lines[i] != line) continue;
                var child = Children[i];
                child.Arrange(new Windows.Foundation.Rect(x, y, child.DesiredSize.Width, lineHeight));
                x += child.DesiredSize.Width;
            }
            y += lineHeight;
        }
        for (int i = 0; i < Children.Count; i++)
            if (lines[i] < 0) Children[i].Arrange(new Windows.Foundation.Rect(0, 0, 0, 0));
        return finalSize;
    }
}
