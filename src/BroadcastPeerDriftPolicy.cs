/*
 * Tracks, for each receiving peer slot, how long that peer's rate correction (in ppm) has stayed
 * at ±LimitPpm, using a clock in whole seconds. A sample is driven as BeginSample(now), then one
 * Observe per peer seen, then EndSample, which stops tracking slots that were not observed with
 * that sample's time. PinnedSeconds and LastRatePpm read the same arrays. Every access goes
 * through Volatile so that a reader on another thread sees whole values. A value of -1 means "no
 * time recorded", both in the long arrays and in currentSec.
 */
using System;
using System.Threading;

namespace PribeZa;

public sealed class BroadcastPeerDriftPolicy
{
    public const int LimitPpm = 1000;
    public const int WarnAfterSeconds = 30;

    private readonly long[] pinnedSinceSec;
    private readonly long[] lastSeenSec;
    private readonly int[] lastRatePpm;
    private long currentSec = -1;

    public BroadcastPeerDriftPolicy(int maxPeers)
    {
        // At least one slot is allocated even when maxPeers is zero or negative. All three arrays
        // share this length, so a bounds check against any one of them covers all three.
        pinnedSinceSec = new long[Math.Max(1, maxPeers)];
        lastSeenSec = new long[pinnedSinceSec.Length];
        lastRatePpm = new int[pinnedSinceSec.Length];
        Reset();
    }

    /// <summary>
    /// Both ends count as pinned: 1000 and -1000 are at the limit, 999 is not.
    /// </summary>
    public static bool IsAtLimit(int ratePpm)
        => ratePpm >= LimitPpm || ratePpm <= -LimitPpm;

    public void Reset()
    {
        for (int i = 0; i < pinnedSinceSec.Length; ++i)
        {
            Volatile.Write(ref pinnedSinceSec[i], -1);
            Volatile.Write(ref lastSeenSec[i], -1);
            Volatile.Write(ref lastRatePpm[i], 0);
        }
        Volatile.Write(ref currentSec, -1L);
    }

    /// <summary>1 回分のサンプルの頭で、観測に使う時刻 (秒) をセットする。
    /// サンプルをまたいだ継続は EndSample が見る lastSeenSec (= currentSec) で判定する。</summary>
    public void BeginSample(long nowSec) => Volatile.Write(ref currentSec, nowSec);

    /// <summary>各受信者の補正量 (ppm) ごとに呼ぶ。</summary>
    public void Observe(int peerIndex, int ratePpm)
    {
        // The unsigned cast rejects negative indexes and indexes past the end in a single
        // comparison.
        if ((uint)peerIndex >= (uint)pinnedSinceSec.Length) return;
        long now = Volatile.Read(in currentSec);
        // Before the first BeginSample, or after Reset, currentSec is -1, so the observation is
        // dropped.
        if (now < 0) return;

        Volatile.Write(ref lastSeenSec[peerIndex], now);
        Volatile.Write(ref lastRatePpm[peerIndex], ratePpm);
        if (IsAtLimit(ratePpm))
        {
            // 上限に張り付き始めた時刻だけを記録し、続いている間は動かさない。
            if (Volatile.Read(in pinnedSinceSec[peerIndex]) < 0)
                Volatile.Write(ref pinnedSinceSec[peerIndex], now);
            return;
        }
        Volatile.Write(ref pinnedSinceSec[peerIndex], -1);
    }

    /// <summary>サンプルのうち、Observe しなかった受信者の追跡を切る。サンプル単位。</summary>
    public void EndSample()
    {
        long now = Volatile.Read(in currentSec);
        for (int i = 0; i < pinnedSinceSec.Length; ++i)
        {
            // A slot whose lastSeenSec differs from now was not observed in this sample. If
            // BeginSample gets the same second twice, an observation from the earlier sample still
            // counts as seen.
            if (Volatile.Read(in lastSeenSec[i]) != now)
            {
                Volatile.Write(ref pinnedSinceSec[i], -1);
                Volatile.Write(ref lastRatePpm[i], 0);
            }
        }
    }

    /// <summary>上限に張り付いている秒数 (atomic)。張り付いていなければ 0。</summary>
    public int PinnedSeconds(int peerIndex)
    {
        if ((uint)peerIndex >= (uint)pinnedSinceSec.Length) return 0;
        long since = Volatile.Read(in pinnedSinceSec[peerIndex]);
        long now = Volatile.Read(in currentSec);
        // now < since happens only if BeginSample was given an earlier time, and it reports 0.
        // Example: pinned since 100 and now 131 gives 31, which ShouldWarn accepts.
        if (since < 0 || now < since) return 0;
        return (int)Math.Min(int.MaxValue, now - since);
    }

    public int LastRatePpm(int peerIndex)
        => (uint)peerIndex >= (uint)lastRatePpm.Length ? 0 : Volatile.Read(in lastRatePpm[peerIndex]);

    public static bool ShouldWarn(int pinnedSeconds) => pinnedSeconds >= WarnAfterSeconds;
}
