/*
 * Keeps a per-stream log of buffer state around reads. StartRecording gives a stream a fixed-size
 * ring and raises its flag. Append stamps each entry with the time since the latest start and adds
 * it to the ring, and Snapshot copies the ring out oldest first. A global anyRecording flag lets
 * Append return after one volatile read when nothing is recording. A log survives StopRecording
 * and is discarded only by Clear or by the next StartRecording of the same stream.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PribeZa;

/// <summary>
/// bufferLimit 乖離調査用の、バックグラウンドスレッド安全なイベントログ。
///
/// ・Read の直前／直後のバッファ状態をストリームごとに記録する。
/// ・記録は個別に開始／停止できる（停止しているストリームは Append が即座に
///   戻るので、通常運用時のコストは僅かなメモリリードのみ）。
/// ・開始時に指定した上限に達すると、そのストリームの記録を自動停止して
///   OnAutoStop を呼ぶ。
/// </summary>
public sealed class BufferOpLog
{
    /// <summary>1 ストリームあたりの既定記録上限</summary>
    public const int DefaultMaxEntries = 100;

    /// <summary>
    /// 1 ストリームあたりの記録上限の上限値（記録用バッファは固定確保なので、
    /// 過大な確保を防ぐ）。
    /// </summary>
    public const int MaxAllowedEntries = 200_000;

    private static BufferOpLog? instance;
    /// <summary>
    /// The instance is created on first access, but the constructor is public, so other instances
    /// can also exist.
    /// </summary>
    public static BufferOpLog Instance => instance ??= new BufferOpLog();

    /// <summary>
    /// ストリーム上限に達して記録を自動停止した直後に呼ばれる。
    /// </summary>
    public event System.Action? OnAutoStop;

    public struct BufferOpEntry
    {
        public long ElapsedTicks;        // 記録開始からの経過
        public string Context;           // 呼び出し元の記述
        public int SampleCountBefore;     // Read 直前のバッファ内サンプル数
        public int SampleCountAfter;      // Read 直後のバッファ内サンプル数
        public int RequestSamples;       // Read が要求したサンプル数
        public int FilledSamples;        // 出力バッファを埋めたサンプル数
        public int UnderrunSamples;      // 未読で 0 埋めした量
        public int DropSamples;          // 読み捨てた量
        public int JitterBufferSamples;   // 蓄積量
        public int AdaptiveTargetSamples; // 目標受信量
        public int DelaySamples;
        public int MaxBufferSamples;      // 受信器の上限
        public double SmoothedJitterMs;
        public double MaxJitterMs;
        public int SkipSamplesDebt;
        public int XfadeRemaining;
        public bool IsBuffering;
        public bool JustRepaired;
        public int PacketsInQueue;
    }

    /// <summary>
    /// Both dictionaries are keyed by stream name, and a flag of 1 means recording while 0 means
    /// stopped.
    /// </summary>
    private readonly ConcurrentDictionary<string, Ring> rings = new();
    private readonly ConcurrentDictionary<string, int> recordingFlags = new();
    /// <summary>
    /// Holds 1 while any flag is 1, and is recomputed by RefreshAnyRecordingFlag after every stop.
    /// </summary>
    private int anyRecording;
    /// <summary>
    /// These three fields are shared by all streams, so each StartRecording resets the time origin,
    /// the limit and the entry count for every stream being recorded.
    /// </summary>
    private int currentMaxEntries = 100;
    private long recordingStartTicks;
    private int currentEntryCount;

    private sealed class Ring
    {
        public readonly object Lock = new();
        public BufferOpEntry[] Buf;
        public int Head;   // 次に書き込む位置
        public int Count;  // 書き込み済み件数

        public Ring(int capacity) => Buf = new BufferOpEntry[capacity];

        public void Add(in BufferOpEntry e)
        {
            lock (Lock)
            {
                Buf[Head] = e;
                Head = (Head + 1) % Buf.Length;
                if (Count < Buf.Length) Count++;
            }
        }

        public BufferOpEntry[] Snapshot()
        {
            lock (Lock)
            {
                var result = new BufferOpEntry[Count];
                // Index of the oldest entry: with capacity 4 after 6 adds, Head is 2 and Count is
                // 4, so start is (2-4+4)%4 = 2 and slots are read in the order 2,3,0,1.
                int start = (Head - Count + Buf.Length) % Buf.Length;
                for (int i = 0; i < Count; i++)
                    result[i] = Buf[(start + i) % Buf.Length];
                return result;
            }
        }

        public void Clear()
        {
            lock (Lock)
            {
                // Only the indices are reset, so old entries stay in the array until overwritten
                // but Snapshot no longer returns them.
                Head = 0;
                Count = 0;
            }
        }
    }

    /// <summary>
    /// The stopwatch is static and starts when the type loads, so every instance measures
    /// ElapsedTicks against the same time base.
    /// </summary>
    private static readonly Stopwatch sw = Stopwatch.StartNew();

    public BufferOpLog()
    {
    }

    /// <summary>mixerId があれば "mixerId:streamName" の形の記録キーを作る</summary>
    public static string MakeKey(string mixerId, string streamName)
    {
        // A null, empty or whitespace mixerId gives the stream name alone, with null becoming "".
        // Otherwise "m1" and "mic" give "m1:mic".
        if (string.IsNullOrWhiteSpace(mixerId)) return streamName ?? "";
        return mixerId + ":" + streamName;
    }

    /// <summary>
    /// streamName 用の記録バッファを新しく用意して記録を開始する。件数は 0 から数え直す。
    /// </summary>
    public void StartRecording(string streamName, int maxEntries)
    {
        if (string.IsNullOrEmpty(streamName)) return;
        // Clamps the limit to 1..MaxAllowedEntries, so 0 becomes 1 and 500,000 becomes 200,000.
        int cap = Math.Min(Math.Max(maxEntries, 1), MaxAllowedEntries);
        // A new ring replaces any earlier one for this stream and discards its log.
        rings[streamName] = new Ring(cap);
        recordingStartTicks = sw.ElapsedTicks;
        currentMaxEntries = cap;
        currentEntryCount = 0;
        // The flag is raised last, so Append takes entries for this stream only after the ring and
        // counters are in place.
        recordingFlags[streamName] = 1;
        Volatile.Write(ref anyRecording, 1);
    }

    /// <summary>
    /// streamName の記録を停止する（記録済みログは残す）。
    /// </summary>
    public void StopRecording(string streamName)
    {
        if (string.IsNullOrEmpty(streamName)) return;
        // Writes 0 even for a stream never started, then rescans so that anyRecording drops to 0
        // once no stream is recording.
        recordingFlags[streamName] = 0;
        RefreshAnyRecordingFlag();
    }

    /// <summary>streamName の記録済みログをクリアする</summary>
    public void Clear(string streamName)
    {
        if (rings.TryGetValue(streamName, out var ring)) ring.Clear();
    }

    /// <summary>streamName を記録中かどうか</summary>
    public bool IsRecording(string streamName)
    {
        if (Volatile.Read(in anyRecording) == 0) return false;
        return recordingFlags.TryGetValue(streamName, out var f) && f == 1;
    }

    private void RefreshAnyRecordingFlag()
    {
        foreach (var kv in recordingFlags)
        {
            if (kv.Value == 1) { Volatile.Write(ref anyRecording, 1); return; }
        }
        Volatile.Write(ref anyRecording, 0);
    }


    /// <summary>一エントリを streamName の記録に追記する</summary>
    public void Append(string streamName, in BufferOpEntry entry)
    {
        if (!IsRecording(streamName)) return;
        // Time is measured from the most recent StartRecording of any stream.
        long t = sw.ElapsedTicks - recordingStartTicks;
        if (rings.TryGetValue(streamName, out var ring))
        {
            // entry is a readonly in parameter, so a copy is made in order to set ElapsedTicks.
            var e = entry;
            e.ElapsedTicks = t;
            ring.Add(in e);
        }
        // 記録件数の上限に達した時点で記録を停止する。
        if (Interlocked.Increment(ref currentEntryCount) >= currentMaxEntries
            && recordingFlags.TryUpdate(streamName, 0, 1))
        {
            // This point is reached when the shared count reaches the limit and TryUpdate swaps
            // this stream's flag from 1 to 0. With a limit of 100, the 100th Append gets here.
            // Only one thread can win the swap, so OnAutoStop fires once per stop.
            RefreshAnyRecordingFlag();
            try { OnAutoStop?.Invoke(); } catch { /* UI コールバック例外を記録地点へ返さない */ }
        }
    }

    /// <summary>streamName の記録を時系列順のスナップショットで返す（ロック保護コピー）</summary>
    public BufferOpEntry[] Snapshot(string streamName)
    {
        // An unknown stream yields an empty array rather than null.
        if (rings.TryGetValue(streamName, out var ring))
            return ring.Snapshot();
        return Array.Empty<BufferOpEntry>();
    }

    /// <summary>Stopwatch 刻みカウントを秒へ変換する</summary>
    public static double TicksToSeconds(long ticks)
        => ticks / (double)Stopwatch.Frequency;

    /// <summary>Stopwatch 刻みカウントを ms へ変換する</summary>
    public static double TicksToMs(long ticks)
        => ticks * 1000.0 / Stopwatch.Frequency;
}
