/*
 * Checks free space and readable data in a ring buffer addressed by write and read positions that
 * only increase; their difference is the fill level.
 */
using System;

namespace PribeZa
{
    /// <summary>書き込み位置と読み出し位置で管理するリングバッファの空き・残量を判定する。</summary>
    internal static class SideRingCursor
    {
        public static bool CanWrite(long writePos, long readPos, int incoming, int capacity)
        {
            if (incoming <= 0 || capacity <= 0) return false;
            if (incoming > capacity) return false;
            // With capacity 1024, writePos 1000 and readPos 200, 800 slots are used, so 224 more
            // fit but 225 do not.
            return writePos - readPos + incoming <= capacity;
        }

        public static int ReadableCount(long writePos, long readPos, int wanted, int scratchLimit)
        {
            long available = writePos - readPos;
            if (available <= 0 || wanted <= 0 || scratchLimit <= 0) return 0;
            // The result is the smallest of the available, wanted and scratch-limit counts; for
            // example 500, 256 and 128 give 128.
            return (int)Math.Min(available, Math.Min(wanted, scratchLimit));
        }
    }
}
