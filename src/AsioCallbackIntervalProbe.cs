/*
 * Collects callback intervals from the audio thread into one preallocated int array and hands a
 * copy to the main thread for analysis. Start resets the write position and timestamps, and Record
 * claims slots with an atomic increment. Record stops recording by itself once the array is full,
 * and Stop freezes the end time. SampleCount, ElapsedMs and Copy only read this shared state.
 */
using System;
using System.Threading;

namespace PribeZa;

/// <summary>
/// ASIO のコールバック間隔の計測サンプルを受けるプロセス内シンク。
///
/// 書き込み側 (オーディオコールバックスレッド) は <see cref="Record"/> 1 つだけを呼び、
/// アロケーションと同期を一切行わない。値の取り出しだけメインスレッドから行う。
/// </summary>
public static class AsioCallbackIntervalProbe
{
    /// <summary>
    /// 記録できるサンプル数の上限。
    /// 容量を超えたときは計測を止める。
    /// </summary>
    public const int Capacity = 120000;

    private static int[] samples;          // 起動中に 1 回だけ確保する（GC を出さない）
    /// <summary>
    /// Can pass Capacity, because every overflowing Record still increments it; SampleCount clamps
    /// it.
    /// </summary>
    private static int writeIndex;          // Interlocked で進める
    private static volatile bool active;
    private static long startedUs;
    private static long stoppedUs;          // 計測終了後に空白まで計測時間に混ざらないよう固定する

    public static bool IsActive => active;
    public static int SampleCount => Math.Min(Volatile.Read(ref writeIndex), Capacity);
    public static double ElapsedMs
    {
        get
        {
            long s = Volatile.Read(ref startedUs);
            // Zero means Start has never been called.
            if (s == 0) return 0;
            // While recording, time runs up to now; after stopping, it runs up to the frozen stop
            // time.
            long e = active ? AudioPacket.NowUs : Volatile.Read(ref stoppedUs);
            return Math.Max(0, e - s) / 1000.0;
        }
    }

    /// <summary>計測を開始する。配列は初回だけ確保し、以降は使い回す。</summary>
    public static void Start()
    {
        samples ??= new int[Capacity];
        // Old values remain in the array, but resetting the index means only new writes are
        // counted or copied.
        Volatile.Write(ref writeIndex, 0);
        Volatile.Write(ref stoppedUs, 0);
        Volatile.Write(ref startedUs, AudioPacket.NowUs);
        // active is written last, as a volatile write, so a Record that sees it true also sees the
        // reset index and start time.
        active = true;
    }

    public static void Stop()
    {
        if (!active) return; // 計測中でなければ何もしない
        active = false;
        Volatile.Write(ref stoppedUs, AudioPacket.NowUs);
    }

    /// <summary>オーディオコールバックから呼ばれる。割り当ても同期もしない。</summary>
    public static void Record(long intervalUs)
    {
        if (!active) return;
        var arr = samples;
        if (arr == null) return;
        // Interlocked gives each caller its own slot even if two callbacks overlap.
        int idx = Interlocked.Increment(ref writeIndex) - 1;
        if (idx >= arr.Length)
        {
            // 容量を超えた分は取りこぼし、計測を止める。
            active = false;
            Volatile.Write(ref stoppedUs, AudioPacket.NowUs);
            return;
        }
        // Clamped to 0..int.MaxValue so that negative or huge intervals fit the int array.
        arr[idx] = intervalUs <= 0 ? 0 : intervalUs > int.MaxValue ? int.MaxValue : (int)intervalUs;
    }

    /// <summary>
    /// 記録済みのサンプルを先頭からコピーして返す。
    /// 解析側では破壊的に並べ替えるので、保存済みの配列を直接渡さない。
    /// 戻り値はコピーした件数。
    /// </summary>
    public static int Copy(int[] dest)
    {
        var arr = samples;
        if (arr == null || dest == null) return 0;
        // Copies no more than what was recorded, what the store holds and what dest can take.
        int n = Math.Min(SampleCount, Math.Min(arr.Length, dest.Length));
        Array.Copy(arr, dest, n);
        return n;
    }
}
