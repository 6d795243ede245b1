/*
 * Holds short samples in a fixed ring so audio pushed now can be popped later, with a chosen
 * amount held back as delay. write is the next free slot and count the number of filled slots, and
 * TryPop finds the oldest slot from these two values.
 */
using System;

namespace PribeZa;

/// <summary>固定長リングによるブロック遅延。容量を超えた分は古い方から上書きされる。</summary>
internal sealed class BlockDelayLine
{
    short[] ring = Array.Empty<short>();
    int write;
    int count;

    public int Count => count;

    public void Reset()
    {
        write = 0;
        count = 0;
    }

    /// <summary>容量が足りなければ確保し直して空にする。確保し直したら true。</summary>
    public bool EnsureCapacity(int floats)
    {
        if (ring.Length >= floats) return false;
        // Growing the ring discards any queued samples, so a true result means the stream restarts
        // empty.
        ring = new short[floats];
        Reset();
        return true;
    }

    public void Push(short[] src, int n)
    {
        if (ring.Length == 0 || n <= 0) return;
        if (n > ring.Length) n = ring.Length;
        int copied = 0;
        while (copied < n)
        {
            int chunk = Math.Min(n - copied, ring.Length - write);
            Array.Copy(src, copied, ring, write, chunk);
            write = (write + chunk) % ring.Length;
            copied += chunk;
        }
        count += copied;
        if (count > ring.Length) count = ring.Length;
    }

    /// <summary><paramref name="keepFloats"/> を残したうえで <paramref name="n"/> 個取り出せるときだけ取り出す。</summary>
    public bool TryPop(short[] dest, int n, int keepFloats)
    {
        if (ring.Length == 0 || n <= 0) return false;
        if (count < keepFloats + n) return false;
        // The oldest sample sits count slots behind write. For example, capacity 8, write 2 and
        // count 5 give -3, which wraps to 5.
        int read = write - count;
        while (read < 0) read += ring.Length;
        int copied = 0;
        while (copied < n)
        {
            int chunk = Math.Min(n - copied, ring.Length - read);
            Array.Copy(ring, read, dest, copied, chunk);
            read = (read + chunk) % ring.Length;
            copied += chunk;
        }
        count -= copied;
        return true;
    }
}
