/*
 * Pure timing rules that decide whether silence from peers is this side's outage or the peer's.
 * Ticks are in milliseconds, and 0 means no record.
 */
using System;

namespace PribeZa;

/// <summary>
/// 受信の途絶が自分側か相手側かを切り分けるための時間の決まりと判定。
/// </summary>
public static class LinkOutagePolicy
{
    /// <summary>この時間受信が無ければ静止とみなす。</summary>
    public const int SilentMs = 1_500;
    /// <summary>静止の始まりがこの幅に収まる相手を、同時に途絶えたとみなす。</summary>
    public const int OnsetSpreadMs = 1_000;
    /// <summary>最後の受信からこの範囲内に自分側の証拠があれば、自分側の途絶とみなす。</summary>
    public const int EvidenceWindowMs = 3_000;
    public const int PostSelfGraceMs = 3_000;
    /// <summary>証言を新しいとみなす時間、失ったとみなす静止、聞こえていたとみなす差。</summary>
    public const int WitnessFreshMs = 3_000, WitnessSilentMs = 1_000, WitnessHeardMarginMs = 500;
    public const int StallGuardGapMs = 1_000;
    public const int StallHoldMs = 1_000;
    public const int SendFailureQuietMs = 10_000;
    public const long UnstableWindowMs = 900_000;  // 15 分
    /// <summary>この件数以上で不安定とみなす。</summary>
    public const int UnstableCount = 2;
    public const int RecentShowMs = 30_000;
    public const int MaxEpisodes = 64;
    /// <summary>相手の最後の受信より後に、自分がサーバーとやり取りできていたとみなす差。</summary>
    public const int SelfAliveMarginMs = 500;

    /// <summary>
    /// A peer never heard from (tick 0) is never silent.
    /// </summary>
    public static bool IsSilent(long lastRecvTick, long now) => lastRecvTick != 0 && now - lastRecvTick >= SilentMs;

    /// <summary>
    /// 全員が静止しているとき、自分側の途絶か。静止の始まりが揃った相手が 2 件以上あるか、
    /// 最後の受信の近くに自分側の証拠があれば true。
    /// </summary>
    public static bool IsSelfOutage(ReadOnlySpan<long> lastRecvTicks, long now, long lastEvidenceTick)
    {
        if (lastRecvTicks.Length == 0) return false;
        long latest = 0;
        foreach (var tick in lastRecvTicks)
        {
            // Any peer still heard, or never heard from, rules out a self outage.
            if (!IsSilent(tick, now)) return false;
            if (tick > latest) latest = tick;
        }
        int winning = 0;
        foreach (var tick in lastRecvTicks)
            if (latest - tick <= OnsetSpreadMs) winning++;
        if (winning >= 2) return true;
        // Evidence counts if it falls no more than 3 s before the latest last receive, or at any
        // time after it.
        if (lastEvidenceTick != 0 && lastEvidenceTick >= latest - EvidenceWindowMs)
            return true;
        return false;
    }

    /// <summary>
    /// 受け取った証言 1 件を評価する。古い証言や負の値は None。
    /// </summary>
    public static LinkWitnessSays JudgeWitness(int silentMs, long receivedAtTick, long myLastRecvOfTarget, long now)
    {
        if (silentMs < 0) return LinkWitnessSays.None;
        if (now - receivedAtTick > WitnessFreshMs) return LinkWitnessSays.None;
        // receivedAtTick - silentMs estimates when the witness last heard the target. For example,
        // a report received at 20000 with silentMs 800 means the target was heard at 19200. If our
        // own last receive was 18500, that is 700 ms later, so the result is Heard.
        if (receivedAtTick - silentMs - myLastRecvOfTarget >= WitnessHeardMarginMs) return LinkWitnessSays.Heard;
        return silentMs >= WitnessSilentMs ? LinkWitnessSays.Lost : LinkWitnessSays.None;
    }

    /// <summary>
    /// 相手の途絶の判定。聞こえている証人がいれば経路、失った証人がいれば回線、
    /// どちらもいなければ自分の生存の有無で分ける。
    /// </summary>
    public static LinkOutageVerdict DecidePeer(int lostWitnesses, int heardWitnesses, bool selfAliveAfterSilence = false)
    => heardWitnesses > 0 ? LinkOutageVerdict.PeerPath
       : lostWitnesses <= 0 ? (selfAliveAfterSilence ? LinkOutageVerdict.PeerSide : LinkOutageVerdict.PeerUnknown)
       : LinkOutageVerdict.PeerLine;

    /// <summary>
    /// 相手の最後の受信より十分後に、サーバーとのやり取りがあったか。
    /// </summary>
    public static bool SelfAliveAfter(long serverContactTick, long peerLastRecvTick)
    {
        if (serverContactTick == 0 || peerLastRecvTick == 0) return false;  // 記録がない
        return serverContactTick - peerLastRecvTick >= SelfAliveMarginMs;
    }

    /// <summary>
    /// 証言を使えるか。相手が自分と同じ回線にいるか、証人が自分と別の回線にいるとき。
    /// </summary>
    public static bool CanWitness(bool witnessSharesMyLine, bool targetSharesMyLine) => targetSharesMyLine || !witnessSharesMyLine;

    /// <summary>窓内の件数が不安定とみなす件数に達したか。</summary>
    public static bool IsUnstable(int countInWindow) => countInWindow >= UnstableCount;

    /// <summary>
    /// ミリ秒を四捨五入した秒にする (最小 1)。
    /// </summary>
    public static int Seconds(long ms) => (int)Math.Max(1, Math.Round(ms / 1000.0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// ミリ秒を切り捨てた秒にする (最小 1)。
    /// </summary>
    public static int ElapsedSeconds(long ms) => (int)Math.Max(1, ms / 1000);
}
