/*
 * Converts finished WAV recordings to MP3, M4A or WMA through Media Foundation, one at a time on a
 * single background thread that the first job starts. EnqueueFromSettings reads the format and
 * bitrate when the job is queued, raises the pending counter and adds the job. Run takes jobs in
 * order and lowers the counter after each one, whether it succeeded or failed. WaitForAll polls
 * that counter. A WAV is deleted only once a non-empty converted file exists.
 */
using System.Collections.Concurrent;
using System.IO;
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace PribeZa
{
    /// <summary>
    /// 録り終えた WAV を設定のファイル形式 (MP3 / M4A / WMA) へ変換する待ち行列。
    /// 1 本ずつ裏で変換し、できたら WAV を消す。失敗したら WAV をそのまま残し、理由を RecentError に置く。
    /// </summary>
    public sealed class RecordingEncoder
    {
        public static RecordingEncoder Instance { get; } = new RecordingEncoder();

        private readonly BlockingCollection<(string Path, string Format, int BitrateKbps)> queue = new();
        private readonly object gate = new object();
        private Thread? worker;
        private int pending;

        private RecordingEncoder()
        {
        }

        /// <summary>変換待ちと変換中の本数。</summary>
        public int PendingCount => Volatile.Read(ref pending);

        /// <summary>直近の変換の失敗理由。次の変換が成功すると null に戻る。</summary>
        public string? RecentError { get; private set; }

        /// <summary>設定のファイル形式が WAV 以外なら、その形式への変換を予約する。</summary>
        public void EnqueueFromSettings(string? wavPath)
        {
            if (string.IsNullOrEmpty(wavPath) || !File.Exists(wavPath)) return;
            var s = AppSetting.Instance.recordingSetting;
            string format = (s.fileFormat ?? "wav").Trim().ToUpperInvariant();
            // Any other format, including "wav" or an unknown name, queues nothing and keeps the
            // WAV.
            if (format is not ("MP3" or "M4A" or "WMA")) return;
            // The counter rises before Add, so WaitForAll cannot see zero while a job is queued
            // but not yet taken.
            Interlocked.Increment(ref pending);
            // A bitrate of 0 or less falls back to 192 kbps.
            queue.Add((wavPath, format, s.encodeBitrateKbps > 0 ? s.encodeBitrateKbps : 192));
            lock (gate)
            {
                // The lock lets only one worker be created. The field is never cleared, so that
                // thread keeps waiting on the queue for later jobs.
                if (worker == null)
                {
                    worker = new Thread(Run) { IsBackground = true, Name = "RecordingEncoder", Priority = ThreadPriority.BelowNormal };
                    worker.Start();
                }
            }
        }

        /// <summary>予約済みの変換が終わるまで、最長 timeout 待つ。終わっていれば true。</summary>
        public bool WaitForAll(TimeSpan timeout)
        {
            // This polls every 50 ms. With a zero timeout, it returns false at once if anything is
            // pending.
            var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
            while (PendingCount > 0)
            {
                if (Environment.TickCount64 >= deadline) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        private void Run()
        {
            foreach (var job in queue.GetConsumingEnumerable())
            {
                try
                {
                    Encode(job.Path, job.Format, job.BitrateKbps);
                    // A success clears the previous job's error.
                    RecentError = null;
                }
                catch (Exception ex)
                {
                    RecentError = ex.Message;
                    AppLog.Warn("Recording", "録音の変換に失敗したので WAV のまま残します: " + job.Path, ex);
                }
                finally
                {
                    // The decrement sits in finally so a failed job still counts as finished for
                    // WaitForAll.
                    Interlocked.Decrement(ref pending);
                }
            }
        }

        private static void Encode(string wavPath, string format, int bitrateKbps)
        {
            string extension = format switch { "MP3" => ".mp3", "M4A" => ".m4a", _ => ".wma" };
            string target = RecordingFileNameBuilder.MakeUniquePath(Path.ChangeExtension(wavPath, extension));
            // Kilobits become bits per second: 192 becomes 192000.
            int bitrate = bitrateKbps * 1000;
            MediaFoundationApi.Startup();
            using (var reader = new WaveFileReader(wavPath))
            {
                switch (format)
                {
                    case "MP3": MediaFoundationEncoder.EncodeToMp3(reader, target, bitrate); break;
                    case "M4A": MediaFoundationEncoder.EncodeToAac(reader, target, bitrate); break;
                    default: MediaFoundationEncoder.EncodeToWma(reader, target, bitrate); break;
                }
            }
            // The WAV goes only once the converted file is there.
            if (File.Exists(target) && new FileInfo(target).Length > 0)
                File.Delete(wavPath);
        }
    }
}
