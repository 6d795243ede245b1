/*
 * Records 16-bit PCM into a WAV file through one shared instance, with a writer thread that fills
 * the file in the background. StartCore runs under stateLock and creates the WAV writer and, in
 * managed mode, an unmanaged ring buffer; then it starts WriterLoop. In managed mode, callers pass
 * audio to WriteSamples, which copies bytes into the ring, and WriterLoop drains the ring into the
 * WAV. In native mode, no ring is allocated and WriterLoop hands the writer to
 * NativeRecordingCapture.Run. Stop undoes this in a fixed order: it rejects new writes, waits for
 * copies in progress, signals and joins the thread, then disposes the writer and frees the ring.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wave;
using PribeZa.NativeBridge;

namespace PribeZa
{
    /*
     * 演奏録音コアクラス。
     * シングルトンで、後から録音が必要になっても共通して使えるようにしている。
     * 書き込み先(Writer)は交換式。Start すると WAV が指定フォルダに作られ、
     * 以降どこからでも WriteSamples(byte[], offset, count) でPCMを渡せば追記される。
     * Stop で書き込みを閉じてヘッダを確定する。
     */
    public class PlaybackRecorder
    {
        /// <summary>
        /// Created on the first read of Instance and kept for the life of the process.
        /// </summary>
        private static PlaybackRecorder instance;
        public static PlaybackRecorder Instance
        {
            get { return instance ?? (instance = new PlaybackRecorder()); }
        }

        /// <summary>
        /// Start, StartCore and Stop take this lock, so a recording's start and stop cannot
        /// interleave.
        /// </summary>
        private readonly object stateLock = new object();
        /// <summary>
        /// Set only when stopping, to wake a WriterLoop that is waiting for data.
        /// </summary>
        private readonly AutoResetEvent dataAvailable = new AutoResetEvent(false);
        private readonly System.Diagnostics.Stopwatch elapsed = new System.Diagnostics.Stopwatch();
        private WaveFileWriter writer;
        private NativeRecordingCapture nativeCapture;
        private Thread writerThread;
        /// <summary>
        /// The ring's positions are running byte totals that never wrap: the slot is position %
        /// ringCapacity, and writePosition - readPosition is the number of queued bytes.
        /// </summary>
        private IntPtr ringBuffer;
        private int ringCapacity;
        private long writePosition;
        private long readPosition;
        /// <summary>
        /// True only while a managed recording takes input; native recordings leave it false.
        /// </summary>
        private volatile bool acceptingWrites;
        private volatile bool stopRequested;
        /// <summary>
        /// The number of WriteSamples calls in progress; stopping spins until it reaches zero
        /// before the ring can be freed.
        /// </summary>
        private int activeProducers;
        /// <summary>
        /// A 0/1 flag that lets one producer copy at a time; a concurrent caller drops its data
        /// instead of waiting.
        /// </summary>
        private int producerGate;
        private long droppedBytes;

        private PlaybackRecorder()
        {
        }

        public bool IsRecording
        {
            get { return writer != null; }
        }
        public bool IsNativeRecording
        {
            get { return IsRecording && nativeCapture != null; }
        }
        public bool IsNativeMultiTrack
        {
            get { return IsNativeRecording && nativeCapture.MultiTrack; }
        }
        public string LastError { get; private set; }
        public long NativeDroppedFrames
        {
            get
            {
                NativeRecordingCapture capture = nativeCapture;
                // The field is read once into a local, so the null check and GetStatus use the
                // same object.
                return capture == null ? 0 : (long)capture.GetStatus().Dropped;
            }
        }
        public object BufferDiagnostics
        {
            get
            {
                NativeRecordingCapture capture = nativeCapture;
                // With no capture, a default Status reports zero for every counter.
                NativeRecordingCapture.Status status = capture == null ? new NativeRecordingCapture.Status() : capture.GetStatus();
                bool native = capture != null;
                ulong produced = status.Produced;
                ulong queued = status.Queued;
                uint capacity = status.Capacity;
                ulong highWater = status.HighWater;
                ulong dropped = status.Dropped;
                // An error the recorder recorded itself is preferred over the capture's own error.
                string error = LastError ?? (capture == null ? null : capture.Error);
                return new { native, produced, queued, capacity, highWater, dropped, error };
            }
        }
        internal bool StartManaged(string folder, int sampleRate, int channels, string baseName, bool multi)
        {
            lock (stateLock)
            {
                if (IsRecording)
                {
                    return false;
                }
                // Clearing the capture makes the session managed, so a ring buffer is allocated
                // and WriteSamples is accepted.
                nativeCapture = null;
                return Start(folder, sampleRate, channels, baseName, multi, "_session");
            }
        }

        internal bool StartNative(string folder, int sampleRate, int channels, string baseName, bool multi, NativeRecordingCapture capture, string sessionFolderSuffix = "_session")
        {
            lock (stateLock)
            {
                // The capture is disposed both here and on a failed start, so the recorder owns it
                // in every outcome.
                if (IsRecording)
                {
                    capture.Dispose();
                    return false;
                }
                nativeCapture = capture;
                if (StartCore(folder, sampleRate, channels, baseName, multi, sessionFolderSuffix))
                {
                    return true;
                }
                capture.Dispose();
                return false;
            }
        }

        /// <summary>
        /// 取りこぼしたPCMのバイト数。
        /// Native録音中は Native writer の落としたフレーム数からバイト数に換算する。
        /// </summary>
        public long DroppedBytes
        {
            get
            {
                if (nativeCapture == null)
                {
                    return Interlocked.Read(ref droppedBytes);
                }
                NativeRecordingCapture.Status status = nativeCapture.GetStatus();
                // Dropped frames times channels times 2 bytes per 16-bit sample; for example, 100
                // stereo frames give 400 bytes.
                return (long)status.Dropped * status.Channels * 2L;
            }
        }

        /// <summary>現在の書き出しファイルパス</summary>
        public string CurrentFilePath { get; private set; }
        /// <summary>現在の演奏Session(Lossless)フォルダパス</summary>
        public string CurrentSessionFolder { get; private set; }

        /// <summary>録音済み時間</summary>
        public TimeSpan Elapsed
        {
            // Wall-clock time since the start, not a count of written samples.
            get { return writer == null ? TimeSpan.Zero : elapsed.Elapsed; }
        }

        /// <summary>
        /// 録音開始。folderPath のフォルダに baseName名.wav を作る。
        /// すでに録音中なら false。
        /// sampleRate / channels も指定CaptureのPCMフォーマットに合わせる。
        /// createSessionFolder: true なら baseName 名のフォルダを作り mix.wav にする
        /// 設定で有効なら録音の安定確認用に diag.csv も書き出す。
        /// </summary>
        public bool Start(string folderPath, int sampleRate, int channels, string baseName, bool createSessionFolder = false, string sessionFolderSuffix = "_session")
        {
            lock (stateLock)
            {
                if (IsRecording)
                {
                    return false;
                }
                nativeCapture = null;
                return StartCore(folderPath, sampleRate, channels, baseName, createSessionFolder, sessionFolderSuffix);
            }
        }

        private bool StartCore(string folderPath, int sampleRate, int channels, string baseName, bool createSessionFolder = false, string sessionFolderSuffix = "_session")
        {
            lock (stateLock)
            {
                // acceptingWrites is checked too, so a start is refused while producers may still
                // be active.
                if (writer != null || acceptingWrites)
                {
                    return false;
                }
                try
                {
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }
                    if (string.IsNullOrWhiteSpace(baseName))
                    {
                        // With no usable name, the local start time is used as the base name.
                        baseName = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    }

                    string fileName;
                    string sessionFolder = null;
                    if (createSessionFolder)
                    {
                        sessionFolder = RecordingFileNameBuilder.MakeUniquePath(Path.Combine(folderPath, baseName + sessionFolderSuffix));
                        Directory.CreateDirectory(sessionFolder);
                        fileName = Path.Combine(sessionFolder, "mix.wav");
                    }
                    else
                    {
                        fileName = RecordingFileNameBuilder.MakeUniquePath(Path.Combine(folderPath, baseName + ".wav"));
                    }
                    // The sample size is always 16 bits, whatever the caller's source provides.
                    writer = new WaveFileWriter(fileName, new WaveFormat(sampleRate, 16, channels));
                    // Four seconds of audio, at least 1 MiB; for example, 96000 Hz stereo gives
                    // 96000*2*2*4 = 1,536,000 bytes, while 48000 Hz stereo (768,000) uses
                    // 1,048,576. An overflow throws and lands in the catch below.
                    ringCapacity = nativeCapture == null
                        ? Math.Max(1048576, checked(sampleRate * Math.Max(1, channels) * 2 * 4))
                        : 0;
                    ringBuffer = ringCapacity == 0 ? IntPtr.Zero : Marshal.AllocHGlobal(ringCapacity);
                    writePosition = 0;
                    readPosition = 0;
                    Interlocked.Exchange(ref droppedBytes, 0);
                    stopRequested = false;
                    // A native capture writes on its own, so WriteSamples stays closed in that
                    // mode.
                    acceptingWrites = nativeCapture == null;
                    LastError = null;
                    CurrentFilePath = fileName;
                    CurrentSessionFolder = sessionFolder;
                    elapsed.Restart();
                    // The thread starts only after the writer, ring, positions and paths are set,
                    // since WriterLoop reads all of them.
                    writerThread = new Thread(WriterLoop) {
                        IsBackground = true,
                        Name = "PlaybackRecorder Writer",
                        Priority = ThreadPriority.BelowNormal
                    };
                    writerThread.Start();
                    if (AppSetting.Instance.recordingSetting.writeDiagnosticsSidecar)
                    {
                        string diagPath = sessionFolder != null
                            ? Path.Combine(sessionFolder, "diag.csv")
                            : Path.Combine(Path.GetDirectoryName(fileName) ?? folderPath, Path.GetFileNameWithoutExtension(fileName) + "_diag.csv");
                        RecordingDiagnosticsLogger.Instance.Start(diagPath);
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // Rolls back a partial start in the same order Stop uses, so no thread, file
                    // handle or ring survives a failed start.
                    LastError = ex.Message;
                    nativeCapture?.Stop();
                    acceptingWrites = false;
                    SpinWait wait = new SpinWait();
                    while (Volatile.Read(ref activeProducers) != 0)
                    {
                        wait.SpinOnce();
                    }
                    stopRequested = true;
                    dataAvailable.Set();
                    // The failure may come before the thread was created or started, so it is only
                    // joined if it is running.
                    if (writerThread != null && writerThread.IsAlive)
                    {
                        writerThread.Join();
                    }
                    writerThread = null;
                    try { if (writer != null) writer.Dispose(); } catch { }
                    writer = null;
                    if (ringBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ringBuffer);
                        ringBuffer = IntPtr.Zero;
                    }
                    CurrentFilePath = null;
                    CurrentSessionFolder = null;
                    elapsed.Reset();
                    return false;
                }
            }
        }

        /// <summary>
        /// 録音停止。WAVヘッダを確定させて閉じる。
        /// 再生デバイスが閉じられた後でも、最後の演奏バッファだけはWAVに残す。
        /// </summary>
        public void Stop()
        {
            lock (stateLock)
            {
                if (writer == null)
                {
                    return;
                }
                // Stopping the native capture first lets its Run call return, so the Join below
                // can finish.
                nativeCapture?.Stop();
                RecordingDiagnosticsLogger.Instance.Stop();
                // New writes are rejected before the wait, so the producer count can only fall
                // toward zero.
                acceptingWrites = false;
                SpinWait wait = new SpinWait();
                while (Volatile.Read(ref activeProducers) != 0)
                {
                    wait.SpinOnce();
                }
                // Set after producers finish, so the writer loop's final drain sees every byte
                // they committed.
                stopRequested = true;
                dataAvailable.Set();
                if (writerThread != null)
                {
                    // The join must finish before the writer is disposed and the ring freed,
                    // because the thread uses both.
                    writerThread.Join();
                }
                writerThread = null;
                nativeCapture?.Dispose();
                try
                {
                    writer.Dispose();
                }
                catch (Exception ex)
                {
                    // An earlier error, such as one from the writer thread, is kept instead of the
                    // dispose error.
                    if (LastError == null)
                    {
                        LastError = ex.Message;
                    }
                }
                writer = null;
                if (ringBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ringBuffer);
                    ringBuffer = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// PCMを書き込む。録音中でなければ何もしない。
        /// 録音や出力側から呼ばれても譁網音にならないよう、
        /// 可能な限りロックを短くして何度も書き込む前提で書く。
        /// </summary>
        public void WriteSamples(byte[] data, int offset, int count)
        {
            // A fast exit with no interlocked work when not recording or when there is nothing to
            // write.
            if (!acceptingWrites || count <= 0)
            {
                return;
            }
            // The counter goes up before acceptingWrites is checked again, so Stop's spin either
            // waits for this call or this call sees the flag cleared and leaves.
            Interlocked.Increment(ref activeProducers);
            try
            {
                if (!acceptingWrites)
                {
                    return;
                }
                // The Exchange returns 1 if another producer holds the gate; this chunk is then
                // counted as dropped.
                if (Interlocked.Exchange(ref producerGate, 1) != 0)
                {
                    Interlocked.Add(ref droppedBytes, count);
                    return;
                }
                try
                {
                    long write = Volatile.Read(ref writePosition);
                    long read = Volatile.Read(ref readPosition);
                    // The whole chunk is dropped if it does not fit in the free space; it is never
                    // written in part.
                    if (count > ringCapacity - (write - read))
                    {
                        Interlocked.Add(ref droppedBytes, count);
                        return;
                    }
                    // The copy splits at the ring's end; with a capacity of 1,048,576, write =
                    // 1,048,000 and count = 1000, 576 bytes go at the end and 424 at the start.
                    int start = (int)(write % ringCapacity);
                    int first = Math.Min(count, ringCapacity - start);
                    Marshal.Copy(data, offset, IntPtr.Add(ringBuffer, start), first);
                    if (first < count)
                    {
                        Marshal.Copy(data, offset + first, ringBuffer, count - first);
                    }
                    // The position is published only after the copy, so the reader never reads
                    // bytes that have not been filled.
                    Volatile.Write(ref writePosition, write + count);
                }
                finally
                {
                    Volatile.Write(ref producerGate, 0);
                }
            }
            finally
            {
                Interlocked.Decrement(ref activeProducers);
            }
        }

        private void WriterLoop()
        {
            // In native mode, Run does all the writing on this thread, and the loop returns once
            // Run ends.
            if (nativeCapture != null)
            {
                try
                {
                    nativeCapture.Run(writer, CurrentSessionFolder, CurrentFilePath);
                    LastError = nativeCapture.Error;
                }
                catch (Exception ex)
                {
                    LastError = ex.Message;
                    nativeCapture.Stop();
                }
                return;
            }
            byte[] buffer = new byte[64 * 1024];
            try
            {
                // Keeps running after a stop request until every queued byte has reached the file.
                while (!stopRequested || Volatile.Read(ref readPosition) < Volatile.Read(ref writePosition))
                {
                    long read = Volatile.Read(ref readPosition);
                    long write = Volatile.Read(ref writePosition);
                    // Reads at most 64 KiB per pass, limited by the bytes currently queued.
                    int count = (int)Math.Min(buffer.Length, write - read);
                    if (count <= 0)
                    {
                        // The wait is limited to 10 ms, because producers never set the event and
                        // the loop polls the positions instead.
                        dataAvailable.WaitOne(10);
                        continue;
                    }
                    int start = (int)(read % ringCapacity);
                    int first = Math.Min(count, ringCapacity - start);
                    Marshal.Copy(IntPtr.Add(ringBuffer, start), buffer, 0, first);
                    if (first < count)
                    {
                        Marshal.Copy(ringBuffer, buffer, first, count - first);
                    }
                    if (writer != null)
                    {
                        writer.Write(buffer, 0, count);
                    }
                    // The read position moves forward only after the write, so producers cannot
                    // overwrite bytes that have not been saved.
                    Volatile.Write(ref readPosition, read + count);
                }
            }
            catch (Exception ex)
            {
                // After a write failure, further WriteSamples calls are turned away, and Stop
                // still joins and cleans up.
                acceptingWrites = false;
                LastError = ex.Message;
            }
        }
    }
}
