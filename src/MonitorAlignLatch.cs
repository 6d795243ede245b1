/*
 * Holds a delay value steady instead of following every live reading. Update runs once per tick
 * and, from the reference, the peer count, the activity flags and the live value, decides whether
 * to restart the settle wait, latch, freeze, snap or creep toward the live value. RelatchNow only
 * clears the latch and sets a flag; the relatch itself happens in the next Update.
 */
namespace PribeZa;

/// <summary>
/// モニター（自分の声）の整列遅延をラッチする。
///
/// 実測値は細かく揺れ続けるので、そのまま追うと再生位置が前後して文頭が二重に聞こえる。
/// そこで一度確定した値に張り付き、次の契機でだけ取り直す：
/// ・参照（種別・相手）の交代。
/// ・参加者数の変化（通話音の本線が流れている間は保留し、止まった時に 1 度だけ）。
/// ・<see cref="RelatchNow"/> による明示の申し込み（収まり待ちを飛ばす）。
/// ・静かになった時（isQuiet）はその時点の値に合わせ直す。
///
/// 帯（<see cref="BandMs"/>）内のゆらぎは追わない。帯を <see cref="OutOfBandHoldMs"/> 以上
/// 外れ続けた時だけ、<see cref="RampMsPerSec"/> の速さで少しずつ寄せる。
/// 一度も値の無い時は渡された値をそのまま使う。
/// </summary>
public sealed class MonitorAlignLatch
{
    /// <summary>これ以内のずれは追わない帯（ms）。</summary>
    public const double BandMs = 15.0;
    /// <summary>帯を外れ続けた時に寄せる速さ（ms/s）。</summary>
    public const double RampMsPerSec = 1.0;
    /// <summary>帯を外れてから寄せ始めるまでの保留時間（ms）。</summary>
    public const long OutOfBandHoldMs = 3000;
    /// <summary>ラッチ前の収まり待ち（ms）。</summary>
    public const long SettleMs = 2000;
    /// <summary>収まり待ちの上限（計測が揃わなくてもこの時間でラッチする）。</summary>
    public const long MaxSettleWaitMs = 10000;

    private SyncReferenceKind kind;
    private string peer = "";
    /// <summary>
    /// Starts at -1 so the first Update with a non-negative count resets even when kind and peer
    /// match their defaults.
    /// </summary>
    private int peerCount = -1;
    private long? settleSince;
    private long? outOfBandSince;
    private long lastTick;
    private bool hasLastTick;
    private bool relatchRequested;

    /// <summary>いま確定値に張り付いているか。</summary>
    public bool Latched { get; private set; }

    /// <summary>参加者数の変化による取り直しを、通話音の本線が止まるまで保留しているか。</summary>
    public bool MembershipResetDeferred { get; private set; }

    /// <summary>latch 中は確定値に、それ以外は渡した値にする。</summary>
    public double Applied(double liveMs) => Latched ? LatchMs : liveMs;

    /// <summary>
    /// 取り直しを申し込む。次の <see cref="Update"/> で収まり待ちを飛ばしてラッチし直す。
    /// </summary>
    public void RelatchNow()
    {
        Latched = false;
        LatchMs = -1.0;
        outOfBandSince = null;
        relatchRequested = true;
    }

    /// <summary>
    /// 1 ティック分の状態を更新する。
    /// </summary>
    public void Update(SyncReferenceKind kind, string? peer, int peerCount, bool takeActive, bool measurementsSettled,
                       double liveMs, long nowMs, System.Func<bool>? isQuiet)
    {
        peer ??= "";
        if (kind != this.kind || !string.Equals(peer, this.peer, System.StringComparison.Ordinal))
        {
            // 参照の交代：張り付きを解いて決め直す
            this.kind = kind;
            this.peer = peer;
            this.peerCount = peerCount;
            MembershipResetDeferred = false;
            ResetLatch();
        }
        else if (peerCount != this.peerCount || MembershipResetDeferred)
        {
            // While deferred, this branch is entered every tick even if the count has gone back to
            // its old value, so the single reset still happens once takeActive goes false.
            if (takeActive && Latched)
            {
                // 通話音の本線が流れている間は取り直さず、止まった時に 1 度だけ取り直す。
                MembershipResetDeferred = true;
            }
            else
            {
                this.peerCount = peerCount;
                MembershipResetDeferred = false;
                ResetLatch();
            }
        }

        // settleSince is backdated by MaxSettleWaitMs, so settleElapsed below is exactly 10000 and
        // passes both the SettleMs and the upper-limit checks: the value latches this tick even
        // when measurementsSettled is false.
        if (relatchRequested)
        {
            relatchRequested = false;
            this.peerCount = peerCount;
            MembershipResetDeferred = false;
            Latched = false;
            // 明示の取り直しは収まり待ちを済んだ扱いにして、このティックでラッチする
            settleSince = nowMs - MaxSettleWaitMs;
        }

        // The first tick and a clock that goes backwards both give 0, and a long gap is capped at
        // 1000 ms, so one tick moves the latch by at most 1 ms.
        var dtMs = hasLastTick ? System.Math.Clamp(nowMs - lastTick, 0L, 1000L) : 0L;
        lastTick = nowMs;
        hasLastTick = true;

        if (!Latched)
        {
            // 収まり待ち
            var since = settleSince ??= nowMs;
            // Example: unlatched at t=0 and measurements settled at t=2500 latches at 2500; if
            // they never settle, it latches at 10000.
            var settleElapsed =nowMs - since;
            if (settleElapsed >= SettleMs)
            {
                // 計測が揃ったら（または上限を過ぎたら）その時の値で確定する
                if (measurementsSettled || settleElapsed >= MaxSettleWaitMs)
                {
                    LatchMs = liveMs;
                    Latched = true;
                    outOfBandSince = null;
                }
            }
            return;
        }

        // 通話音の本線が流れている間は動かさない
        if (takeActive)
        {
            // Clearing the timer makes the 3000 ms hold start over after the main line stops.
            outOfBandSince = null;
            return;
        }

        var diff = liveMs - LatchMs;

        // 静かになった時に値を取り直す
        if (isQuiet != null && isQuiet())
        {
            // The snap ignores both the band and the hold.
            LatchMs = liveMs;
            outOfBandSince = null;
            return;
        }

        if (System.Math.Abs(diff) <= BandMs)
        {
            outOfBandSince = null;
            return; // 帯内のゆらぎには反応しない
        }

        // The timer is kept while the value stays out of band, so after the hold every later tick
        // ramps.
        var since2 = outOfBandSince ??= nowMs;
        if (nowMs - since2 < OutOfBandHoldMs)
            return; // 帯を外れてから保留時間が過ぎるまでは寄せない

        // 帯を外れ続けている：少しずつ寄せる
        var maxStep = RampMsPerSec * dtMs / 1000.0;
        // Example: a 100 ms tick allows a 0.1 ms step; Min keeps the step from crossing the live
        // value.
        LatchMs += System.Math.Sign(diff) * System.Math.Min(maxStep, System.Math.Abs(diff));
    }

    private void ResetLatch()
    {
        Latched = false;
        LatchMs = -1.0;
        settleSince = null;
        outOfBandSince = null;
    }

    /// <summary>現在ラッチした値を返す（未ラッチなら -1。診断表示用）。</summary>
    public double LatchMs { get; private set; } = -1.0;
}
