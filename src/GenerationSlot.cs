/*
 * Hands a single reference-type value from producers to a consumer, with every value tagged by a
 * generation number. Advance starts a new generation and drops any held value. TryPublish stores a
 * value only while its generation is still current. TryTake empties the slot and returns the value
 * only if it belongs to the current generation.
 */
using System.Threading;

namespace PribeZa;

/// <summary>
/// 世代つきの単一スロット。投入側は Advance で世代をもらい、その世代で TryPublish する。
/// 受け取り側は TryTake で値を取り出す。古い世代の値があとから来ても Generation が進んで
/// いるので受け取られない。Generation を読むだけなら呼び出し側のロックは要らない
/// （Interlocked.Read）。値は Box ごと CAS／Exchange で受け渡す。
/// </summary>
internal sealed class GenerationSlot<T> where T : class
{
    private sealed class Box
    {
        public readonly long Generation;
        public readonly T Value;

        public Box(long generation, T value)
        {
            Generation = generation;
            Value = value;
        }
    }

    private long generation;
    private Box? box;

    public long Generation
    {
        get => Interlocked.Read(ref this.generation);
    }

    /// <summary>世代を進め、置かれていた値を捨てて新しい世代を返す。</summary>
    public long Advance()
    {
        long next = Interlocked.Increment(ref this.generation);
        // Clears the box after the increment, so a value of the previous generation cannot be
        // taken.
        Interlocked.Exchange(ref this.box, null);
        return next;
    }

    public bool TryPublish(long gen, T value)
    {
        Box next = new(gen, value);

        while (true)
        {
            // If another publisher swaps the box between this read and the compare-exchange, the
            // exchange fails and the loop retries; the last successful publish of a generation
            // replaces earlier ones.
            Box? current = Volatile.Read(ref this.box);
            if (gen != Interlocked.Read(ref this.generation))
            {
                // 公開中に世代が進んでいたら値を置かない
                return false;
            }

            if (ReferenceEquals(Interlocked.CompareExchange(ref this.box, next, current), current))
            {
                return true;
            }
        }
    }

    public bool TryTake(out T? value)
    {
        Box? current = Interlocked.Exchange(ref this.box, null);
        // The Exchange removes even a stale box, so a value that lost a race with Advance is
        // dropped rather than returned later.
        if (current is not null && current.Generation == Interlocked.Read(ref this.generation))
        {
            value = current.Value;
            return true;
        }

        value = null;
        return false;
    }
}
