/*
 * Detects rising edges of the offer and receive switches. Observe and ObserveReceive latch a
 * rising edge and report it once, on the first call where the row is idle. NoteDecided drops
 * latched edges that a decision has already handled. The static helpers choose which offer flag
 * applies to a song and which retry reasons a rise may clear. Because this is a mutable struct,
 * its state only advances when the stored instance is called, not a copy of it.
 */
namespace PribeZa;

// BGM 提供 ON と受信 ON の立ち上がりを見張り、空いた状態のときに
// 1 度だけ再送を促す。
internal struct BgmFollowOfferWatch
{
	// 前フレームの提供状態。
	private bool last;

	/// <summary>
	/// Set by an offer rising edge; cleared when reported, when offering turns off, or by
	/// NoteDecided.
	/// </summary>
	private bool pending;

	// 受信側の状態。
	private bool receiveKnown;
	private bool receiveLast;
	private bool receivePending;

	public readonly bool Last => last;

	public readonly bool Pending => pending;

	public readonly bool ReceivePending => receivePending;

	// フレーム毎に呼ぶ。提供の立ち上がり後、空いた状態になったら 1 度だけ true を返す。
	public bool Observe(bool offering, bool rowIdle)
	{
		// last starts false, so the first call with offering true counts as a rise.
		if (offering && !last)
			pending = true;
		else if (!offering)
			pending = false;

		last = offering;

		// A rise seen while the row is busy stays pending until an idle frame, unless offering
		// turns off first.
		if (!pending || !rowIdle)
			return false;

		pending = false;
		return true;
	}

	// 受信 ON の立ち上がりを見る版。初回は値を取るだけ。
	public bool ObserveReceive(bool receiveOn, bool rowIdle)
	{
		// Unlike Observe, a receive switch that is already on at the first call is not treated as
		// a rise.
		if (!receiveKnown)
		{
			receiveKnown = true;
			receiveLast = receiveOn;
			return false;
		}

		if (receiveOn && !receiveLast)
			receivePending = true;
		else if (!receiveOn)
			receivePending = false;

		receiveLast = receiveOn;

		if (!receivePending || !rowIdle)
			return false;

		receivePending = false;
		return true;
	}

	// 判定が済んだら保留を解く。
	public void NoteDecided(bool offering)
	{
		if (offering)
			pending = false;
	}

	public void NoteDecided(bool offering, bool receiveOn)
	{
		if (offering)
			pending = false;

		if (receiveOn)
			receivePending = false;
	}

	// 保持中の曲と最新の曲が同じなら最新の提供状態、違えば保持中の値を使う。
	public static bool OfferFor(byte[]? heldSoundId, byte[] latestSoundId,
		bool latestOffer, bool heldOffer)
	{
		if (heldSoundId == null || !SongIdentity.IdEquals(latestSoundId, heldSoundId))
			return heldOffer;

		return latestOffer;
	}

	// 提供の立ち上がりで解いてよい待ちの理由。
	public static bool ClearsOnOfferRise(string? retryReason) => retryReason switch
	{
		"not-found" => true,
		"transfer-declined:setting-off" => true,
		"transfer-cancelled:setting-off" => true,
		"transfer-declined:not-offered" => true,
		_ => false,
	};

	// 受信 ON の立ち上がりで解いてよい待ちの理由。
	public static bool ClearsOnReceiveOn(string? retryReason)
		=> retryReason is "not-found";

	// どちらかの立ち上がりで待ちを解くか。
	public static bool ClearsWait(string? retryReason,
		bool offerRise, bool receiveRise)
		=> offerRise && ClearsOnOfferRise(retryReason)
		|| receiveRise && ClearsOnReceiveOn(retryReason);
}
