/*
 * Holds the timing limits, decision rules and text message formats for moving a peer connection
 * from a direct path to a server relay and back. The reason strings returned by ShouldRequest are
 * among those BadgeTooltip and QuickRetryAfterBindFailure branch on. CanUpgrade, UpgradeNow and
 * VerifyUpgrade are the checks for returning to direct; they take probe counts and median
 * round-trip times of the kind RelayProbeWindow produces. Bind and probe messages are
 * comma-separated with a kind tag first, and a probe answer echoes the probe fields under a
 * different tag.
 */
using Microsoft.UI.Xaml;
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT;
using WinRT.Interop;

namespace PribeZa;

public static class RelayPolicy
{
    /// <summary>
    /// Values ending in Ms are milliseconds; the others are counts, a version or path codes.
    /// </summary>
    public const long MinConnectionAgeMs = 15_000;
    public const long NoReceiveMs = 10_000;
    public const long UnconfirmedMs = 15_000;
    public const long OtherPeerAliveMs = 3_000;
    public const long ReflectorAliveMs = 25_000;
    public const long RequestTimeoutMs = 10_000;
    public const long FirstRetryMs = 30_000;
    public const long MaxRetryMs = 10 * 60 * 1_000;
    public const long PredictStableMs = 3_000;
    public const long BindRetryMs = 1_000;
    public const long BindGiveUpMs = 15_000;
    public const long QuickBindRetryMs = 2_000;
    public const int MaxQuickBindRetries = 20;
    public const long RebindIntervalMs = 15_000;
    public const long ProbeIntervalMs = 1_000;
    public const long UpgradeMinRelayMs = 30_000;
    public const int UpgradeWindow = 10;
    public const int UpgradeMinAnswered = 8;
    public const int UpgradeRttSlackMs = 5;
    public const int UpgradeImmediateRttDiffMs = 20;
    public const long UpgradeQuietWaitMs = 120_000;
    public const long UpgradeVerifyMs = 5_000;
    public const long FirstUpgradeRetryMs = 10 * 60 * 1_000;
    public const int MaxUpgradeFailures = 1;
    public const long PeerRejectWindowMs = 15_000;
    public const int MaxProbeAnswersPerSecond = 5;

    /// <summary>
    /// Reasons are compared as exact strings by BadgeTooltip and QuickRetryAfterBindFailure.
    /// </summary>
    public const string ReasonPredicted = "predicted";
    public const string ReasonNoReceive = "no_receive";
    public const string ReasonUnconfirmed = "unconfirmed";
    public const string ReasonUpgradeFailed = "upgrade_failed";
    public const string ReasonForced = "forced";
    public const string ReasonPeer = "peer";
    public const long ForceStartMs = 2_000;

    public const string BindKind = "RB";
    public const string BindAckKind = "RBA";
    public const string ProbeKind = "P";
    public const string ProbeAnswerKind = "PA";
    public const int ProbeVersion = 1;
    public const int PathRelay = 0;
    public const int PathV4 = 4;
    public const int PathV6 = 6;

    /// <summary>強制はトンネルを張る前でも成立するが、起動直後は送信が直接回線へ流れるため、
    /// 受信確認で必ず戻らないまま固定されないよう、自分の回線が生きたあとだけ要求する。</summary>
    public static bool ShouldForce(bool forced, long connectionAgeMs, bool selfReflected)
        => forced && connectionAgeMs >= ForceStartMs && selfReflected;

    /// <summary>
    /// An unrecognised reason gets a generic cause, and only the forced reason says the connection
    /// will not return to direct.
    /// </summary>
    public static string BadgeTooltip(string reason)
    {
        var cause = reason switch
        {
            ReasonPredicted => "回線の組み合わせから、直接はつながらないと分かったため",
            ReasonNoReceive => "直接では相手から何も届かなくなったため",
            ReasonUnconfirmed => "直接ではこちらの音が届いた確かめが取れなかったため",
            ReasonUpgradeFailed => "直接に戻すと音声が届かなかったため",
            ReasonPeer => "相手の側で直接では届かなかったため",
            ReasonForced => "デバッグの「最初から中継する」が有効なため",
            _ => "直接では届かなかったため"
        };
        var restore = reason == ReasonForced
            ? "この設定の間は直接へ戻りません。"
            : "直接の経路が通るようになれば自動で戻ります。";
        return $"この相手とはサーバーを経由して通信しています ({cause})。{restore}サーバーを通るぶん、遅れが少し増えることがあります。";
    }

    /// <summary>
    /// Doubles from 30 s per failure and caps at 10 minutes: 1 failure gives 30,000, 2 give 60,000,
    /// 5 give 480,000, and 6 would give 960,000 but return 600,000. Zero or negative failures mean
    /// no delay.
    /// </summary>
    public static long RetryDelayMs(int failures) => failures <= 0
        ? 0
        : Math.Min(FirstRetryMs << Math.Min(failures - 1, UpgradeWindow), MaxRetryMs);

    /// <summary>
    /// Only reasons caused by the direct path itself qualify; forced, peer and unknown reasons
    /// never get a quick retry, and at most 20 quick retries are allowed.
    /// </summary>
    public static bool QuickRetryAfterBindFailure(string reason, int quickRetriesUsed)
    {
        var directReason = reason == ReasonPredicted || reason == ReasonNoReceive
            || reason == ReasonUnconfirmed || reason == ReasonUpgradeFailed;
        return directReason && quickRetriesUsed < MaxQuickBindRetries;
    }

    /// <summary>
    /// Starts at 10 minutes and doubles per further failure, with the shift capped at 4: 1 failure
    /// gives 600,000, 3 give 2,400,000, and 5 or more give 9,600,000.
    /// </summary>
    public static long UpgradeRetryDelayMs(int failures) => failures <= 0
        ? 0
        : FirstUpgradeRetryMs << Math.Min(failures - 1, 4);

    /// <summary>
    /// Returns false when either side reports no address family, since nothing can be predicted
    /// then. No shared family means unreachable; a shared IPv6 path is assumed reachable; with IPv4
    /// alone, both NATs must be hard. Self v4 and v6 with peer v4 only, self edm and peer not hard,
    /// gives false.
    /// </summary>
    public static bool PredictUnreachable(bool selfV4, bool selfV6, PeerNatMapping selfNat,
        bool peerV4, bool peerV6, PeerNatMapping peerNat)
    {
        if (!selfV4 && !selfV6 || !peerV4 && !peerV6) return false;
        var v4 = selfV4 && peerV4;
        var v6 = selfV6 && peerV6;
        if (!v4 && !v6) return true;
        if (v6) return false;
        return IsHard(selfNat) && IsHard(peerNat);
    }

    /// <summary>
    /// A mapping counts as hard when its Kind is exactly "edm" or IsMapE is set.
    /// </summary>
    private static bool IsHard(PeerNatMapping nat) => nat.Kind == "edm" || nat.IsMapE;

    /// <summary>
    /// Returns a reason or null. Nothing is requested in the first 15 s or while sweepFirst is set.
    /// Silence for 10 s, or never having received, gives no_receive only while the own link is
    /// alive, and this check wins. Otherwise, sending audio with at least two unconfirmed forwards
    /// and no forward progress for 15 s, or none ever, gives unconfirmed.
    /// </summary>
    public static string? ShouldRequest(long connectionAgeMs, long? lastRecvAnyAgeMs, bool ownLinkAlive,
        int forwardUnconfirmedCount, long? forwardProgressAgeMs, bool audioTxActive, bool sweepFirst)
    {
        if (connectionAgeMs < MinConnectionAgeMs || sweepFirst) return null;
        if ((lastRecvAnyAgeMs is null || lastRecvAnyAgeMs.Value >= NoReceiveMs) && ownLinkAlive)
            return ReasonNoReceive;
        if (audioTxActive && forwardUnconfirmedCount >= 2
            && (forwardProgressAgeMs is null || forwardProgressAgeMs.Value >= UnconfirmedMs))
            return ReasonUnconfirmed;
        return null;
    }

    /// <summary>
    /// Checks in order: relay in use at least 30 s, fewer failures than the maximum, the retry
    /// delay elapsed, at least 10 matured and 8 answered direct probes, both RTTs known, and direct
    /// no more than 5 ms slower. Direct 42 ms against relay 38 ms passes, since 42 ≤ 43.
    /// </summary>
    public static bool CanUpgrade(long relayAgeMs, int directAnswered, int directMatured, int? directRttMs,
        int? relayRttMs, int upgradeFailures, long sinceLastUpgradeFailureMs)
    {
        if (relayAgeMs < UpgradeMinRelayMs) return false;
        if (upgradeFailures >= MaxUpgradeFailures) return false;
        if (upgradeFailures > 0 && sinceLastUpgradeFailureMs < UpgradeRetryDelayMs(upgradeFailures)) return false;
        if (directMatured < UpgradeWindow || directAnswered < UpgradeMinAnswered) return false;
        if (directRttMs is not { } direct || relayRttMs is not { } relay) return false;
        return direct <= relay + UpgradeRttSlackMs;
    }

    /// <summary>こちらが要求していないのに、自分の昇格から一定時間内に届いたものなら true。</summary>
    public static bool PeerRejectedUpgrade(long? sinceOwnUpgradeMs, bool requestedByUs)
        => !requestedByUs && sinceOwnUpgradeMs is { } elapsed && elapsed >= 0 && elapsed <= PeerRejectWindowMs;

    /// <summary>
    /// Switches at once when the RTTs differ by under 20 ms, when no audio is being sent, or after
    /// waiting 2 minutes. Direct 30 ms against relay 60 ms while sending keeps waiting.
    /// </summary>
    public static bool UpgradeNow(int directRttMs, int relayRttMs, bool audioTxActive, long waitingMs)
        => Math.Abs(relayRttMs - directRttMs) < UpgradeImmediateRttDiffMs
            || !audioTxActive || waitingMs >= UpgradeQuietWaitMs;

    /// <summary>切替を検証してよい段階か。戻す帯域が足りなくて送信が断続しているあいだは
    /// 前進の証拠が出ないため、待つ時間と送信の有無で他の不通と切り分けて判定する。
    /// <paramref name="failed"/> は前進の証拠が出ないまま経路を戻した事実を返す。</summary>
    public static bool VerifyUpgrade(long sinceUpgradeMs, long upgradeTick, long lastForwardProgressTick,
        bool audioTxActive, bool peerReportsRx, out bool failed)
    {
        // Returns true when verification is finished and false to check again later; failed is set
        // only on the final branch.
        failed = false;
        // Without the peer reporting reception there is nothing to verify, so verification
        // finishes without failure.
        if (!peerReportsRx) return true;
        // Any forward progress after the upgrade tick confirms the direct path.
        if (lastForwardProgressTick > upgradeTick) return true;
        if (sinceUpgradeMs < UpgradeVerifyMs) return false;
        // After 5 s with no audio being sent, missing progress is not counted as failure.
        if (!audioTxActive) return true;
        failed = true;
        return true;
    }

    public static string BuildBind(string relayId, string token) => $"{BindKind},{relayId},{token}";

    /// <summary>
    /// Accepts only "RBA," followed by a non-empty id without commas, within 64 characters in
    /// total: "RBA,abc" yields abc, while "RBA," or "RBA,a,b" fail.
    /// </summary>
    public static bool TryParseBindAck(string message, out string relayId)
    {
        relayId = "";
        if (!message.StartsWith(BindAckKind + ",", StringComparison.Ordinal) || message.Length > 64) return false;
        relayId = message[(BindAckKind.Length + 1)..];
        return relayId.Length > 0 && relayId.IndexOf(',') < 0;
    }

    /// <summary>
    /// Produces, for example, "P,1,4,7,1000" for path 4, sequence 7 and tick 1000, with invariant
    /// number formatting.
    /// </summary>
    public static string BuildProbe(int path, int seq, long sentTick)
        => FormattableString.Invariant($"{ProbeKind},{ProbeVersion},{path},{seq},{sentTick}");

    /// <summary>
    /// These are prefix checks only; full field validation happens through TryParseFields.
    /// </summary>
    public static bool LooksLikeProbe(string message) => message.StartsWith(ProbeKind + ",", StringComparison.Ordinal);

    public static bool LooksLikeProbeAnswer(string message) => message.StartsWith(ProbeAnswerKind + ",", StringComparison.Ordinal);

    /// <summary>
    /// Validates the probe, then swaps the leading P for PA and keeps every following character, so
    /// "P,1,4,7,1000" becomes "PA,1,4,7,1000" and the sender can match sequence and tick.
    /// </summary>
    public static bool TryBuildProbeAnswer(string probe, out string answer)
    {
        answer = "";
        if (probe.Length > 64 || !TryParseFields(probe, ProbeKind, out _, out _, out _)) return false;
        answer = ProbeAnswerKind + probe[ProbeKind.Length..];
        return true;
    }

    public static bool TryParseProbeAnswer(string message, out int path, out int seq, out long sentTick)
        => TryParseFields(message, ProbeAnswerKind, out path, out seq, out sentTick);

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators. Fields beyond the fifth are ignored,
    /// any version at or above 1 is accepted, and the path must be 0, 4 or 6.
    /// </summary>
    private static bool TryParseFields(string message, string kind, out int path, out int seq, out long sentTick)
    {
        path = 0;
        seq = 0;
        sentTick = 0;
        var parts = message.Split(',');
        if (parts.Length < 5 || parts[0] != kind) return false;
        if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var version) || version < ProbeVersion) return false;
        if (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out path)) return false;
        if (path != PathRelay && path != PathV4 && path != PathV6) return false;
        return int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out seq)
            && long.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out sentTick);
    }
}

/// <summary>直近10件の試験の送信と返信を固定長・無アロケーションで記録し、
/// 返信数と往復時間の中央値を求める窓。</summary>
public sealed class RelayProbeWindow
{
    /// <summary>
    /// An unanswered probe older than this counts as matured, and so as lost, in Tally.
    /// </summary>
    public const long MatureMs = 2_000;
    /// <summary>
    /// Parallel ring buffers of ten slots; next is the slot to overwrite and count is the number of
    /// slots filled so far.
    /// </summary>
    private readonly int[] seqs = new int[10];
    private readonly long[] sentTicks = new long[10];
    private readonly int[] rtts = new int[10];
    private int count;
    private int next;

    /// <summary>
    /// Overwrites the oldest slot once ten probes exist; an RTT of -1 marks a probe as awaiting an
    /// answer.
    /// </summary>
    public void Sent(int seq, long now)
    {
        seqs[next] = seq;
        sentTicks[next] = now;
        rtts[next] = -1;
        next = (next + 1) % seqs.Length;
        if (count < seqs.Length) count++;
    }

    /// <summary>
    /// Matches both sequence and send tick, so an answer for a probe that was already overwritten
    /// is rejected and a repeated answer for an answered slot is ignored. The RTT is now minus
    /// sentTick, clamped to 0..int.MaxValue.
    /// </summary>
    public bool Answered(int seq, long sentTick, long now)
    {
        for (int i = 0; i < count; i++)
        {
            if (seqs[i] != seq || sentTicks[i] != sentTick || rtts[i] >= 0) continue;
            rtts[i] = (int)Math.Clamp(now - sentTick, 0, int.MaxValue);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only resets the counters; old slot contents stay in place but are ignored, because every
    /// loop stops at count.
    /// </summary>
    public void Clear()
    {
        count = 0;
        next = 0;
    }

    /// <summary>
    /// Answered probes count as matured at once, unanswered ones only after 2 s. Probes sent at 0
    /// (answered), 100 and 1,900 (unanswered), with now at 2,200, give matured 2 and answered 1.
    /// </summary>
    public (int Matured, int Answered) Tally(long now)
    {
        var matured = 0;
        var answered = 0;
        for (int i = 0; i < count; i++)
        {
            if (rtts[i] >= 0)
            {
                matured++;
                answered++;
            }
            else if (now - sentTicks[i] >= MatureMs)
            {
                matured++;
            }
        }
        return (matured, answered);
    }

    /// <summary>
    /// Sorts the answered RTTs on the stack and takes index n/2, the upper middle for an even
    /// count: 10, 20, 30, 40 gives 30. Returns null when nothing was answered.
    /// </summary>
    public int? MedianRttMs()
    {
        Span<int> sampled = stackalloc int[10];
        int n = 0;
        for (int i = 0; i < count; i++)
            if (rtts[i] >= 0) sampled[n++] = rtts[i];
        if (n == 0) return null;
        var sorted = sampled[..n];
        sorted.Sort();
        return sorted[n / 2];
    }
}
