/*
 * Keeps a CSV sidecar beside a recording. Start opens the file, writes the header and starts a
 * one-second timer whose rows carry the UTC time, elapsed seconds and the recorder's drop
 * counters. Stop writes a closing row and tears everything down. The timer, Start and Stop all
 * work under one lock.
 */
using System.Globalization;

namespace PribeZa
{
    /// <summary>
    /// 録音の安定確認用サイドカー (diag.csv)。録音中 1 秒ごとに経過時間と取りこぼしを 1 行書く。
    /// </summary>
    public sealed class RecordingDiagnosticsLogger
    {
        public static RecordingDiagnosticsLogger Instance { get; } = new RecordingDiagnosticsLogger();

        private const int IntervalMs = 1000;
        private readonly object gate = new object();
        private StreamWriter? writer;
        private Timer? timer;

        public void Start(string path)
        {
            lock (gate)
            {
                // A second Start first closes the earlier file and timer, so only one timer
                // writes; append: false overwrites an existing file.
                StopCore();
                try
                {
                    writer = new StreamWriter(path, append: false) { AutoFlush = true };
                    writer.WriteLine("utc,elapsed_s,dropped_bytes,native_dropped_frames");
                    timer = new Timer(_ => WriteRow(), null, IntervalMs, IntervalMs);
                }
                catch (Exception ex)
                {
                    // The sidecar is optional; the recording goes on without it.
                    AppLog.Warn("Recording", "diag.csv を開けません", ex);
                    StopCore();
                }
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                // A last row records the figures at the moment the take ends.
                if (writer != null) WriteRowLocked();
                StopCore();
            }
        }

        private void WriteRow()
        {
            lock (gate)
            {
                // A tick already in flight when Stop or a failure cleared the writer finds null
                // here, since disposing a Timer does not wait for running callbacks.
                if (writer != null) WriteRowLocked();
            }
        }

        private void WriteRowLocked()
        {
            var rec = PlaybackRecorder.Instance;
            try
            {
                // Invariant culture keeps "." as the decimal mark, so 12.345 never becomes 12,345
                // and splits a CSV column.
                writer.WriteLine(string.Join(",",
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    rec.Elapsed.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture),
                    rec.DroppedBytes.ToString(CultureInfo.InvariantCulture),
                    rec.NativeDroppedFrames.ToString(CultureInfo.InvariantCulture)));
            }
            catch (Exception ex)
            {
                AppLog.Warn("Recording", "diag.csv に書けません", ex);
                // After a write failure, later ticks and Stop find the writer null and write
                // nothing.
                StopCore();
            }
        }

        private void StopCore()
        {
            timer?.Dispose();
            timer = null;
            // A dispose error is swallowed so both fields are still cleared.
            try { writer?.Dispose(); } catch { }
            writer = null;
        }
    }
}
