/*
 * Holds, per index, a core that was released while following so that it can keep fading out for
 * HoldMs before being given back. GainForFreed starts a hold or reads an existing one, OnAssigned
 * cancels it when the index is reused, and TryTakeExpired hands back one finished hold per call.
 * There is no locking here.
 */
namespace PribeZa;

/// <summary>解放されたコアの退場フェード台帳。index ごとに保持期限・コア・ゲインを持つ。</summary>
internal sealed class BgmFollowLeaveFades<TCore> where TCore : class
{
    /// <summary>退場フェードの保持時間（ms）。</summary>
    public const int HoldMs = 250;

    private readonly Dictionary<int, (long ExpiresAt, TCore Core, float Gain)> pending = new();

    /// <summary>退場フェードを始めた回数。</summary>
    public long Started { get; private set; }

    public int Count => pending.Count;

    /// <remarks>戻り値=届けるゲイン。0=追加しない。同じコアの未失効エントリは保持中のゲインを返す。</remarks>
    public float GainForFreed(int index, TCore core, long nowTick, float followGain)
    {
        if (core is null) { return 0f; }

        if (pending.TryGetValue(index, out var existing))
        {
            // Another core on that index, or a hold that has already run out, gets 0; the entry
            // neither restarts nor is removed here.
            if (!ReferenceEquals(existing.Core, core) || nowTick - existing.ExpiresAt >= 0)
            {
                return 0f;
            }
            return existing.Gain;
        }

        // Zero, negative, NaN or infinite gain starts no hold. Gain 0.8 at tick 1000 holds until
        // 1250 and returns 0.8.
        if (!(followGain > 0f) || float.IsInfinity(followGain)) { return 0f; } // 追加しない（そのまま消す）
        pending[index] = (nowTick + HoldMs, core, followGain);
        Started++;
        return followGain;
    }

    /// <summary>index が再割り当てされたら保留を捨てる。</summary>
    public void OnAssigned(int index)
    {
        if (pending.Count > 0) { pending.Remove(index); }
    }

    public bool TryTakeExpired(long nowTick, out int index, out TCore core)
    {
        foreach (var kv in pending)
        {
            if (nowTick - kv.Value.ExpiresAt >= 0)
            {
                index = kv.Key;
                core = kv.Value.Core;
                // Returning right after the removal keeps the enumeration from going on after the
                // change, so callers loop to drain every expired entry.
                pending.Remove(index);
                return true;
            }
        }
        index = -1;
        core = default!;
        return false;
    }
}
