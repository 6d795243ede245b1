/*
 * Packs a microphone output level and status flags into a two-byte payload and unpacks it again,
 * and keeps a fixed-size ring of timestamped levels that can be looked up by time. The level byte
 * maps -60 to 0 dBFS linearly onto 0 to 255, where 0 also covers silence and anything below the
 * floor. Encode always sets the world-reporting bit, so a receiver can tell whether the world-open
 * bit carries meaning. MicLevelHistory stands apart from the codec: Push records samples and
 * SampleAt walks from newest to oldest.
 */
using System;

namespace PribeZa
{
    // マイクレベルの2バイトペイロード。1バイト目=出力dBFS(-60dB床で8bit量子化)、2バイト目=状態フラグ。
    public static class MicLevelProtocol
    {
        public const int PayloadBytes = 2;
        public const byte FlagNotSending = 0x1;
        public const byte FlagBgmPlaying = 0x2;
        public const byte FlagReportsWorld = 0x4;
        public const byte FlagWorldOpen = 0x8;
        public const double FloorDb = -60.0;

        public static byte LevelToByte(float linear)
        {
            // Written as !(linear > 0) so that zero, negative values and NaN all fall through to
            // 0.
            if (!(linear > 0f)) return 0;
            var db = 20.0 * Math.Log10(linear);
            if (db <= FloorDb) return 0;
            if (db >= 0.0) return 255;
            // Example: linear 0.1 gives -20 dB, and (-20 + 60) / 60 * 255 = 170.
            return (byte)Math.Round((db - FloorDb) / -FloorDb * 255.0);
        }

        public static float ByteToLevel(byte value)
        {
            if (value == 0) return 0f;
            // This inverts LevelToByte. Byte 170 gives 170/255*60 - 60 = -20 dB, which is linear
            // 0.1, so the round trip only loses rounding of about 0.12 dB per step.
            var db = value / 255.0 * -FloorDb + FloorDb;
            return (float)Math.Pow(10.0, db / 20.0);
        }

        public static void Encode(Span<byte> dest, float level, bool notSending, bool bgmPlaying, bool worldOpen)
        {
            if (dest.Length < PayloadBytes) throw new ArgumentException("payload too small", nameof(dest));
            // While not sending, the level byte is forced to 0 whatever the measured level is.
            dest[0] = notSending ? (byte)0 : LevelToByte(level);
            var flags = FlagReportsWorld;
            if (notSending) flags |= FlagNotSending;
            if (bgmPlaying) flags |= FlagBgmPlaying;
            if (worldOpen) flags |= FlagWorldOpen;
            dest[1] = flags;
        }

        public static bool TryDecode(ReadOnlySpan<byte> src, out float level, out byte flags)
        {
            level = 0f; flags = 0;
            // A short payload returns false, and the outputs keep the zeros set just above.
            if (src.Length < PayloadBytes) return false;
            level = ByteToLevel(src[0]);
            flags = src[1];
            // The decoder zeroes the level whenever NotSending is set, even if the level byte is
            // nonzero.
            if ((flags & FlagNotSending) != 0) level = 0f;
            return true;
        }

        // bit2(ワールド報告対応)が立っていて bit3(ワールドを開いている)が立っていない場合だけ、ワールド外と確定する。
        // bit2 のない形式からはワールドの状態を判断しない。
        public static bool IsKnownOutsideWorld(byte flags) => (flags & FlagReportsWorld) != 0 && (flags & FlagWorldOpen) == 0;
    }

    // 送った出力レベルを時刻付きで記録するリングバッファ。時刻で過去のレベルを引ける。
    public sealed class MicLevelHistory
    {
        public const int Capacity = 64;

        /// <summary>
        /// ticks and levels are parallel arrays that share a slot index. head is the next slot to
        /// write.
        /// </summary>
        private readonly long[] ticks = new long[Capacity];
        private readonly float[] levels = new float[Capacity];
        private int head;
        private int count;
        /// <summary>
        /// MinValue marks an empty history. HasRecent checks count first, so nowMs - lastTick is
        /// never computed while empty.
        /// </summary>
        private long lastTick = long.MinValue;

        public int Count => count;
        public long LastTickMs => lastTick;

        public void Push(long tickMs, float level)
        {
            ticks[head] = tickMs;
            levels[head] = level;
            // Once 64 samples are stored, each Push overwrites the oldest slot, and count stays at
            // Capacity.
            head = (head + 1) % Capacity;
            if (count < Capacity) count++;
            lastTick = tickMs;
        }

        public bool HasRecent(long nowMs, int windowMs)
            => count > 0 && nowMs - lastTick <= windowMs;

        // tickMs 時点以前の最新サンプル。なければ最古のサンプルを返す。
        public float SampleAt(long tickMs)
        {
            if (count == 0) return 0f;
            int idx = head - 1;
            var fallback = 0f;
            for (int i = 0; i < count; i++)
            {
                if (idx < 0) idx += Capacity;
                // Returns the most recently pushed sample whose tick is not later than tickMs.
                // fallback ends up holding the oldest retained level when every tick is later.
                if (ticks[idx] <= tickMs) return levels[idx];
                fallback = levels[idx];
                idx--;
            }
            return fallback;
        }

        public void Clear()
        {
            // The arrays are not cleared, because count alone decides which slots are read.
            head = 0;
            count = 0;
            lastTick = long.MinValue;
        }
    }
}
