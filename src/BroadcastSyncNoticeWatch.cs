/*
 * Debounces the misaligned flag: Update returns true only after misalignment has lasted
 * SustainMilliseconds without a break and the notice has not been dismissed. Dismiss suppresses
 * the notice until Reset, and Restart restarts the count.
 */
namespace PribeZa;

/// <summary>
/// <see cref="BroadcastSyncNoticePolicy"/> の継続判定。一時的な崩れで出さないよう、
/// 条件を定められた時間だけ持続したときに初めて出し、一度消したら Reset まで出さない。
/// </summary>
public sealed class BroadcastSyncNoticeWatch
{
    private long? misalignedSince;

    public bool Dismissed { get; private set; }

    /// <summary>現在値を渡し、出してよいときだけ true を返す。崩れが解けたら記録を捨てる。</summary>
    public bool Update(bool misaligned, long nowMs)
    {
        // Any non-misaligned update clears the start time but leaves Dismissed set.
        if (!misaligned)
        {
            misalignedSince = null;
            return false;
        }

        // The start is recorded even while dismissed, so after Reset the notice can fire at once.
        // Example: start 5000 ms, then Update at 15000 returns true.
        misalignedSince ??= nowMs;
        if (Dismissed) return false;
        return nowMs - misalignedSince.Value >= BroadcastSyncNoticePolicy.SustainMilliseconds;
    }

    public void Dismiss() => Dismissed = true;

    /// <summary>崩れの継続をこの時刻から数え直す。</summary>
    public void Restart(long nowMs) => misalignedSince = nowMs;

    /// <summary>記録と消した状態を捨て、再び出してよい状態に戻す。</summary>
    public void Reset()
    {
        misalignedSince = null;
        Dismissed = false;
    }
}
