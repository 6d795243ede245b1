/*
 * Tracks which owner holds each of two output slots. Acquire reuses the owner's slot, or else
 * takes one that is both empty and not retiring. Release empties the slot and, if given a native
 * peer index, marks it retiring so that Acquire skips it. The caller must keep calling
 * UpdateRetiring to end the retirement once native no longer holds the index or RetireTimeoutMs
 * has passed. Reset clears the slots but keeps the counters.
 */
namespace PribeZa;

// 出力スロットの持ち主を管理する。解放後は native が使い終えるか
// タイムアウトするまで、スロットを退却中として空けない。
internal sealed class BgmFollowOutputSlots<TOwner> where TOwner : class
{
	public const int Count = 2;

	// 退却中のスロットを強制的に空けるまでの時間。
	public const int RetireTimeoutMs = 3000;

	private long acquires;
	private long releases;
	private long retiredByNative;
	private long retiredByTimeout;
	private long denied;

	/// <summary>
	/// Owners are compared by reference, and null means the slot is empty.
	/// </summary>
	private readonly TOwner[] owners = new TOwner[Count];

	// 退却中の native peer_index（-1 = 退却中でない）と開始時刻。
	private readonly int[] retiringIndex = new int[Count];
	private readonly long[] retiringSince = new long[Count];

	public BgmFollowOutputSlots()
	{
		for (int slot = 0; slot < Count; slot++)
			retiringIndex[slot] = -1;
	}

	// 見つからなければ -1。
	public int SlotOf(TOwner owner)
	{
		// A null owner matches the first empty slot.
		for (int slot = 0; slot < Count; slot++)
			if (owners[slot] == null ? owner == null : ReferenceEquals(owners[slot], owner))
				return slot;

		return -1;
	}

	// オーナーに既にスロットがあればそれを返す。無ければ、持ち主が無く
	// 退却中でもないスロットに載せる。埋まっていれば -1。
	public int Acquire(TOwner owner)
	{
		int existing = SlotOf(owner);
		if (existing >= 0)
			return existing;

		for (int slot = 0; slot < Count; slot++)
		{
			if (owners[slot] == null && retiringIndex[slot] < 0)
			{
				owners[slot] = owner;
				acquires++;
				return slot;
			}
		}

		// Only refusals are counted here. An owner that already holds a slot and calls Acquire
		// again is counted neither here nor in acquires.
		denied++;
		return -1;
	}

	// nativePeerIndex は Stop に渡した peer_index（<0 なら退却を待たず即時に空ける）。
	public void Release(TOwner owner, int nativePeerIndex, long nowMs)
	{
		// Releasing an owner that holds no slot does nothing and is not counted.
		int slot = SlotOf(owner);
		if (slot < 0)
			return;

		owners[slot] = null!;
		releases++;
		// With a negative index the slot is free at once; otherwise it waits in retirement.
		if (nativePeerIndex >= 0)
		{
			retiringIndex[slot] = nativePeerIndex;
			retiringSince[slot] = nowMs;
		}
	}

	// スロットが退却中なら true と、待っている native peer_index を返す。
	public bool IsRetiring(int slot, out int nativePeerIndex)
	{
		// The uint cast also sends negative slot numbers to the out-of-range branch.
		nativePeerIndex = (uint)slot < Count ? retiringIndex[slot] : -1;
		return nativePeerIndex >= 0;
	}

	// native が解放したか、RetireTimeoutMs を過ぎたら退却を終える。
	public void UpdateRetiring(int slot, bool nativeHolds, long nowMs)
	{
		if ((uint)slot >= Count || retiringIndex[slot] < 0)
			return;

		// For example, if a slot was released at 1000 ms and native still holds the index, a call
		// at 3999 keeps it retiring, and a call at 4000 frees the slot and counts a timeout.
		if (!nativeHolds)
			retiredByNative++;
		else if (nowMs - retiringSince[slot] >= RetireTimeoutMs)
			retiredByTimeout++;
		else
			return;

		retiringIndex[slot] = -1;
		retiringSince[slot] = 0;
	}

	// 持ち主と退却状態を消す。カウンタは残す。
	public void Reset()
	{
		for (int slot = 0; slot < Count; slot++)
		{
			owners[slot] = null!;
			retiringIndex[slot] = -1;
			retiringSince[slot] = 0;
		}
	}

	public TOwner? OwnerOf(int slot) => (uint)slot < Count ? owners[slot] : null;

	// 退却に入ってからの経過 ms。退却中でなければ -1。
	public long RetiringAgeMs(int slot, long nowMs)
		=> (uint)slot >= Count || retiringIndex[slot] < 0 ? -1
		: nowMs - retiringSince[slot];

	public BgmFollowOutputSlotCounters GetCounters() =>
		new(acquires, releases, retiredByNative, retiredByTimeout, denied);
}

internal readonly record struct BgmFollowOutputSlotCounters(
	long Acquires, long Releases,
	long RetiredByNative, long RetiredByTimeout, long Denied);
