/*
 * Holds back each ready build until it has been present on consecutive Filter calls for holdMs. Up
 * to six builds are tracked, each with its first-seen time, in parallel arrays. Each call first
 * drops the tracked builds that are missing from the input, then registers newcomers at nowMs and
 * compacts the builds that pass to the front of the span.
 */
namespace PribeZa;

/// <summary>
/// 準備の済んだビルドを、続けて見えてから α ms 経つまで保留するフィルタ。
/// 初めて見た時刻を覚え、見えなくなった分は名簿から落とす。
/// </summary>
internal sealed class BgmFollowReadyHold
{
    /// <summary>
    /// Entries from 0 to count-1 are valid, and a build's index matches across keys, since and
    /// seen.
    /// </summary>
    readonly BgmFollowReadyBuild[] keys = new BgmFollowReadyBuild[6];
    readonly long[] since = new long[6];
    readonly bool[] seen = new bool[6];
    int count;

    /// <summary>直近の<see cref="Filter"/>で保留した数。</summary>
    public int LastHeld { get; private set; }

    /// <summary>直近の<see cref="Filter"/>で使った α（ms）。</summary>
    public long LastHoldMs { get; private set; }

    /// <summary>保留が出た<see cref="Filter"/>呼び出しの累計。</summary>
    long heldTicks;
    public long HeldTicks => heldTicks;

    /// <summary>
    /// <paramref name="builds"/> のうち α を過ぎた分を前へ詰め、その数を返す。
    /// </summary>
    public int Filter(Span<BgmFollowReadyBuild> builds, long nowMs, long holdMs)
    {
        // まず名簿から今回見えなかった分を消す
        Array.Clear(seen, 0, count);
        for (int i = 0; i < builds.Length; i++)
        {
            int k = IndexOf(builds[i]);
            if (k >= 0) seen[k] = true;
        }
        int w = 0;
        for (int i = 0; i < count; i++)
        {
            if (!seen[i]) continue;
            if (w != i) { keys[w] = keys[i]; since[w] = since[i]; }
            w++;
        }
        count = w;

        // 通す分は左へ詰める
        int o = 0, held = 0;
        for (int i = 0; i < builds.Length; i++)
        {
            var b = builds[i];
            int k = IndexOf(b);
            // When all six slots are full, a new build keeps k = -1 and stays held unless holdMs
            // <= 0.
            if (k < 0 && count < keys.Length)
            {
                k = count++;                  // 初見は今を開始にして、α経つまで出さない
                keys[k] = b; since[k] = nowMs;
            }
            // Example: a build first seen at 1000 with holdMs 300 is held at 1200 and passes at
            // 1300.
            bool go = holdMs <= 0 || (k >= 0 && nowMs - since[k] >= holdMs);
            if (go) builds[o++] = b; else held++;
        }
        LastHeld = held;
        LastHoldMs = holdMs;
        if (held > 0) heldTicks++;
        return o;
    }

    /// <summary>名簿を捨てる。開始時刻を残さない。</summary>
    public void Clear()
    {
        // LastHoldMs and HeldTicks are kept. Stale slots beyond count are never read.
        count = 0;
        LastHeld = 0;
    }

    int IndexOf(in BgmFollowReadyBuild b)
    {
        for (int i = 0; i < count; i++) if (keys[i] == b) return i;
        return -1;
    }
}
