/*
 * Lock-free building blocks for transfer buffering: a bounded multi-producer, multi-consumer int
 * queue, a pool that hands out fixed-size slices of one shared byte array by index, and bit
 * operations on ulong bitmaps. The pool keeps its free buffer numbers in the queue. An index is
 * taken with TryTake, used through Buffer and handed back with Return. Each queue cell carries a
 * sequence number that shows whether it is free or filled for the current lap, so both producers
 * and consumers advance with a single compare-exchange.
 */
using System.Runtime.InteropServices;

namespace PribeZa;

/// <summary>固定容量（2 のべき）のロックフリー MPMC 整数キュー。</summary>
internal sealed class SongTransferIndexQueue
{
    /// <summary>
    /// Sequence equals pos while the cell is free for the producer at position pos, and pos + 1
    /// once it is filled for the consumer of that position.
    /// </summary>
    private struct Cell { public int Sequence; public int Value; }

    [StructLayout(LayoutKind.Explicit, Size = 128)]
    private struct PaddedInt
    {
        /// <summary>
        /// Offset 64 in a 128-byte struct keeps each counter at least 64 bytes away from the other
        /// counter and from neighbouring fields.
        /// </summary>
        [FieldOffset(64)] public int Value;
    }

    private readonly Cell[] cells;
    private readonly int mask;
    // 偽共有を避けるため、位置カウンタはパディングして別々に置く
    private PaddedInt enqueuePos;
    private PaddedInt dequeuePos;

    /// <summary>容量は 2 以上の 2 のべき。</summary>
    public SongTransferIndexQueue(int capacityPowerOfTwo)
    {
        // Only powers of two share no bits with themselves minus one (8 & 7 = 0, but 6 & 5 = 4),
        // which lets pos & mask stand in for a modulo.
        if (capacityPowerOfTwo < 2 || (capacityPowerOfTwo & (capacityPowerOfTwo - 1)) != 0)
            throw new ArgumentOutOfRangeException(nameof(capacityPowerOfTwo), "2 の冪");
        cells = new Cell[capacityPowerOfTwo];
        mask = capacityPowerOfTwo - 1;
        // Cell i starts with Sequence i, free for the producer that claims position i in the first
        // lap.
        for (int i = 0; i < cells.Length; i++)
            cells[i].Sequence = i;
    }

    public int Capacity => cells.Length;
    /// <summary>
    /// The two counters are read separately, so their difference can be stale or briefly out of
    /// range; clamping keeps it between 0 and Capacity.
    /// </summary>
    public int ApproxCount
        => Math.Clamp(Volatile.Read(in enqueuePos.Value) - Volatile.Read(in dequeuePos.Value), 0, cells.Length);

    /// <summary>満杯なら false。</summary>
    public bool TryEnqueue(int value)
    {
        int pos = Volatile.Read(in enqueuePos.Value);
        while (true)
        {
            ref var cell = ref cells[pos & mask];
            // Zero means the cell is free for pos. Negative means it still holds an item from the
            // previous lap, so the queue is full. Positive means other producers have moved past
            // pos, so the counter is reread.
            int seq = Volatile.Read(in cell.Sequence) - pos;
            if (seq == 0)
            {
                // A lost race returns the winner's position, and the loop retries from there.
                int prev = Interlocked.CompareExchange(ref enqueuePos.Value, pos + 1, pos);
                if (prev == pos)
                {
                    // The value is stored before Sequence is published as pos + 1, so a consumer
                    // that sees the new sequence also sees the value.
                    cell.Value = value;
                    Volatile.Write(ref cell.Sequence, pos + 1);
                    return true;
                }
                pos = prev;
            }
            else if (seq < 0) return false;  // 満杯
            else pos = Volatile.Read(in enqueuePos.Value);
        }
    }

    /// <summary>空なら false。</summary>
    public bool TryDequeue(out int value)
    {
        int pos = Volatile.Read(in dequeuePos.Value);
        while (true)
        {
            ref var cell = ref cells[pos & mask];
            // A filled cell has Sequence pos + 1, so zero means ready to take, negative means
            // nothing is queued at this position yet, and positive means other consumers moved
            // ahead.
            int seq = Volatile.Read(in cell.Sequence) - (pos + 1);
            if (seq == 0)
            {
                int prev = Interlocked.CompareExchange(ref dequeuePos.Value, pos + 1, pos);
                if (prev == pos)
                {
                    value = cell.Value;
                    // Setting pos + capacity hands the cell to the producer one lap later. With
                    // capacity 4, the cell read at position 0 gets 4, which the producer at
                    // position 4 sees as seq 0.
                    Volatile.Write(ref cell.Sequence, pos + mask + 1);
                    return true;
                }
                pos = prev;
            }
            else if (seq < 0) { value = 0; return false; }   // 空
            else pos = Volatile.Read(in dequeuePos.Value);
        }
    }
}

/// <summary>一つの配列から切り出した固定長バッファのプール。空き番号はロックフリーキューで管理する。</summary>
internal sealed class SongTransferBufferPool
{
    private readonly byte[] storage;
    private readonly SongTransferIndexQueue free;
    /// <summary>
    /// Adjusted after a take and before a return, so FreeCount can briefly differ from what the
    /// queue holds.
    /// </summary>
    private int freeCount;

    /// <summary>count は 2 のべき。</summary>
    public SongTransferBufferPool(int count, int bufferBytes)
    {
        Count = count;
        BufferBytes = bufferBytes;
        storage = new byte[count * bufferBytes];
        free = new SongTransferIndexQueue(count);
        // The queue has exactly count cells, so all count initial indices fit.
        for (int i = 0; i < count; i++) free.TryEnqueue(i);
        freeCount = count;
    }

    public int Count { get; }
    public int BufferBytes { get; }
    public int FreeCount => Volatile.Read(in freeCount);

    public bool TryTake(out int index)
    {
        if (!free.TryDequeue(out index)) return false;
        _ = Interlocked.Decrement(ref freeCount);
        return true;
    }

    public void Return(int index)
    {
        _ = Interlocked.Increment(ref freeCount);
        free.TryEnqueue(index);
    }

    /// <summary>index 番目のバッファ。</summary>
    public Span<byte> Buffer(int index) => storage.AsSpan(index * BufferBytes, BufferBytes);
}

/// <summary>ulong 配列で表すビットマップの操作。</summary>
internal static class SongTransferBits
{
    /// <summary>
    /// Rounds up to whole 64-bit words: 130 bits need 3 words.
    /// </summary>
    public static int WordsFor(uint bits) => (int)((bits + 63) / 64);

    /// <summary>
    /// Bit i is in word i / 64 (i &gt;&gt;&gt; 6), at bit position i % 64.
    /// </summary>
    public static bool Get(ulong[] bm, uint i)
        => (bm[i >>> 6] & (1UL << (int)(i & 63))) != 0;

    /// <summary>ビットを立てる。既に立っていれば false。</summary>
    public static bool Set(ulong[] bm, uint i)
    {
        ref var w = ref bm[i >>> 6];
        ulong mask = 1UL << (int)(i & 63);
        if ((w & mask) != 0) return false;
        w |= mask;
        return true;
    }

    /// <summary>
    /// Only the words that cover the first bits are zeroed, capped at the array length; later words
    /// keep their contents.
    /// </summary>
    public static void Clear(ulong[] bm, uint bits) => Array.Clear(bm, 0, Math.Min(bm.Length, WordsFor(bits)));

    /// <summary>start から最大 64 ビットを読む。bitsLimit 以降のビットはゼロにする。</summary>
    public static ulong Read64(ulong[] bm, uint start, uint bitsLimit)
    {
        // Result bit k is bitmap bit start + k. For example, start 70 with bitsLimit 100 shifts
        // word 1 right by 6, fills the top 6 bits from word 2 and keeps the low 30 bits.
        if (start >= bitsLimit) return 0;
        int word = (int)(start >>> 6), shift = (int)(start & 63);
        ulong v = bm[word] >> shift;
        // Skipped when shift is 0, because C# takes a ulong shift count modulo 64 and would OR in
        // the whole next word; also skipped at the last word.
        if (shift != 0 && word + 1 < bm.Length) v |= bm[word + 1] << (64 - shift);
        uint avail = bitsLimit - start;
        if (avail < 64) v &= (1UL << (int)avail) - 1;
        return v;
    }
}
