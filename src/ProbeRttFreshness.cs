/*
 * Small helpers for network timing readings. Static checks decide whether a probe round-trip value
 * or a peer's sample-rate status is recent enough to act on, and build warning text for rate
 * mismatches. Two filters take the median of the last few readings and smooth it, rising faster
 * than falling. The static classes keep no state, while each filter instance keeps its own window
 * and takes readings one Push at a time in arrival order.
 */
using System;

namespace PribeZa
{
    /// <summary>
    /// プローブ往復時間（probeRtt）の観測値がまだ使えるか（新しいか）を判定する。
    /// </summary>
    public static class ProbeRttFreshness
    {
        /// <summary>立ち上がり完了とみなす確定更新数。</summary>
        public const int SettledSamples = 5;

        /// <summary>最後の確定更新からこの時間（ms）を過ぎたら古いとみなす。</summary>
        public const long StaleMs = 20_000;

        /// <summary>値が正で、確定更新があり、古くなっていなければ使える。</summary>
        public static bool IsUsable(double probeRttMs, long lastReliableTick, long nowTick)
        {
            if (probeRttMs <= 0) return false;
            // A tick of 0 or less counts as never having had a reliable update.
            if (lastReliableTick <= 0) return false;
            // Strict greater-than: a value exactly 20000 ms old is still usable.
            if (nowTick - lastReliableTick > StaleMs) return false;
            return true;
        }

        /// <summary>
        /// <paramref name="holdWhileSilent"/> の時は古さを問わず最後の値を保持して使う。
        /// それ以外は通常の判定。
        /// </summary>
        public static bool IsUsable(double probeRttMs, long lastReliableTick, long nowTick, bool holdWhileSilent)
        {
            if (!holdWhileSilent) return IsUsable(probeRttMs, lastReliableTick, nowTick);
            if (probeRttMs <= 0) return false;
            if (lastReliableTick <= 0) return false;
            // Only the age check is skipped; a non-positive value or a missing tick still fails.
            return true; // 更新が止まっていても保持する
        }

        /// <summary>確定更新数が <see cref="SettledSamples"/> 以上か。</summary>
        public static bool IsSettled(int reliableSamples) => reliableSamples >= SettledSamples;
    }

    /// <summary>
    /// 自分と相手のサンプルレート違いの判定と表示文言。
    /// </summary>
    public static class SampleRatePolicy
    {
        /// <summary>相手のステータスがこれ（ms）より古ければ判定しない。</summary>
        public const long StatusStaleMs = 30_000;

        /// <summary>カードに出す短い警告。</summary>
        public const string CardLabel = "⚠ サンプルレートが違います";

        /// <summary>両方が正で異なり、ステータスが新しい時だけ true（0 は「届いていない」）。</summary>
        public static bool IsMismatch(int ownRate, int peerRate, long statusAgeMs)
        {
            if (ownRate <= 0 || peerRate <= 0) return false;
            if (ownRate == peerRate) return false;
            // A negative age is rejected along with one older than 30000 ms; exactly 30000 still
            // counts.
            if (statusAgeMs < 0 || statusAgeMs > StatusStaleMs) return false;
            return true;
        }

        /// <summary>Hz → kHz 表示（48000 → 48kHz、44100 → 44.1kHz、0 以下は「不明」）。</summary>
        public static string FormatKHz(int hz)
        {
            if (hz <= 0) return "不明";
            if (hz % 1000 == 0) return (hz / 1000).ToString(System.Globalization.CultureInfo.InvariantCulture) + "kHz";
            // The "0.###" format drops trailing zeros, e.g. 22050 → "22.05kHz".
            return (hz / 1000.0).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "kHz";
        }

        /// <summary>相手と自分のレートを並べた警告文。</summary>
        public static string Warning(int peerRate, int ownRate)
            => $"サンプルレートが違います (相手 {FormatKHz(peerRate)} / 自分 {FormatKHz(ownRate)})。音程と速さがずれます";

        /// <summary>カードのツールチップ＝警告文＋扱いと対処。</summary>
        public static string CardToolTip(int peerRate, int ownRate)
            => Warning(peerRate, ownRate) + "。\nこの人は SYNC で揃える対象から外しています。\nどちらかの設定のサンプルレートを変えて、同じ値にそろえてください。";
    }

    /// <summary>
    /// ネット往復時間の生値を、直近 <see cref="Window"/> 個の中央値で外れ値を除き、
    /// 上がりは速く（<see cref="AttackAlpha"/>）下がりは遅く（<see cref="ReleaseAlpha"/>）平滑化する。
    /// </summary>
    public sealed class NetRttFilter
    {
        public const int Window = 5;
        public const double AttackAlpha = 0.55;
        public const double ReleaseAlpha = 0.2;

        private readonly double[] ring = new double[Window];
        /// <summary>
        /// Index of the next slot to overwrite; it starts at 0, so before the ring wraps the first
        /// count slots are exactly the filled ones.
        /// </summary>
        private int head;
        private int count;
        private double smoothed;
        private bool hasValue;

        public bool HasValue => hasValue;

        /// <summary>
        /// A negative smoothed value is reported as 0 but kept internally, so later pushes continue
        /// from the unclamped state.
        /// </summary>
        public double Value => hasValue ? Math.Max(0.0, smoothed) : 0.0;

        public double Push(double rawNetRttMs)
        {
            // Non-finite readings leave both the ring and the smoothed value untouched.
            if (!double.IsFinite(rawNetRttMs)) return Value;
            ring[head] = rawNetRttMs;
            head = (head + 1) % Window;
            if (count < Window) count++;

            Span<double> span = stackalloc double[Window];
            // Slot order does not matter because the copy is sorted next.
            for (var i = 0; i < count; i++) span[i] = ring[i];
            var filled = span.Slice(0, count);
            System.MemoryExtensions.Sort(filled);
            // count/2 takes the upper middle for an even count: readings 8 and 12 give a median of
            // 12.
            var median = filled[count / 2];

            if (!hasValue)
            {
                smoothed = median;
                hasValue = true;
            }
            else
            {
                var alpha = median >= smoothed ? AttackAlpha : ReleaseAlpha;
                // Example: smoothed 10 and median 20 give 10 + 0.55×10 = 15.5; median 0 gives 10 −
                // 0.2×10 = 8.
                smoothed += alpha * (median - smoothed);
            }
            return Value;
        }
    }

    /// <summary>
    /// 窓幅を指定できる平滑化フィルター（既定の窓幅と係数は <see cref="NetRttFilter"/> と同じ）。
    /// </summary>
    public sealed class DwellFilter
    {
        public const int DefaultWindow = 5;
        public const double AttackAlpha = 0.55;
        public const double ReleaseAlpha = 0.2;

        private readonly double[] ring;
        private int head;
        private int count;

        public DwellFilter(int window = DefaultWindow)
        {
            // A window below 1 is raised to 1.
            ring = new double[Math.Max(1, window)];
        }

        public double Value { get; private set; }

        /// <summary>Median of the window, smoothed as NetRttFilter does; non-finite readings are dropped.</summary>
        public double Push(double rawMs)
        {
            if (!double.IsFinite(rawMs)) return Value;
            ring[head] = rawMs;
            head = (head + 1) % ring.Length;
            if (count < ring.Length) count++;
            var sorted = new double[count];
            Array.Copy(ring, sorted, count);
            Array.Sort(sorted);
            var median = sorted[count / 2];
            // The first reading is taken as-is while Value is still 0; later readings use the same
            // attack and release step as NetRttFilter, but Value is not clamped at 0.
            Value = count == 1 && Value == 0 ? median
                : Value + (median >= Value ? AttackAlpha : ReleaseAlpha) * (median - Value);
            return Value;
        }
    }
}
