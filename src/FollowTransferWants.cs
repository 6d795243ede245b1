/*
 * Tracks requests to receive audio parts from peers and moves each one through the states Asked,
 * Receiving, RetryWait, Completed or Failed. Callers register requests with Ask and peer state
 * with NotePeer and SetWantNext, then call Pump periodically with a receiver and store. Pump
 * snapshots the requests and due peers under the lock, then steps each request outside the lock,
 * because the receiver and store calls run unlocked and the shared state is re-checked afterwards.
 * Requests that no longer match a peer's current sound or its next offer are dropped after a grace
 * period. The activity flag lets Pump and ReleaseAll return at once when there is nothing to do.
 */
namespace PribeZa;

internal sealed class FollowTransferWants
{
	/// <summary>
	/// An ask that matches neither its peer's current sound nor the peer's next offer is removed,
	/// or unwanted if still running, once it has stayed that way this long.
	/// </summary>
	public const int OrphanGraceMs = 3000;
	/// <summary>
	/// Minimum gap between two receiver polls for a peer's next-slot offer.
	/// </summary>
	public const int NextOfferCheckMs = 1000;

	private readonly object sync = new();

	private readonly List<AskEntry> asks = new();
	private readonly Dictionary<string, PeerRec> peers = new(StringComparer.Ordinal);
	/// <summary>
	/// Peer and id pairs whose transfer finally failed with "verify-failed" or "format-mismatch";
	/// cleared when the store's room key changes.
	/// </summary>
	private readonly HashSet<(string peer, SongId256 id)> verifyFailed = new();
	/// <summary>
	/// Maps an error string to Drop, Retry or another class that Fail treats as final.
	/// </summary>
	private readonly Func<string, FollowFailureClass> classify;

	private string lastRoomKey;
	/// <summary>
	/// Set by ReleaseAll and cleared by the next Pump; while it is set, Ask does not clear
	/// UnwantRequested, so a re-ask cannot cancel a pending release.
	/// </summary>
	private bool releaseAllPending;
	/// <summary>
	/// 1 means there may be work, 0 means idle; only Pump resets it, and only when no asks and no
	/// WantNext remain. It uses Volatile access so the fast paths can read it without the lock.
	/// </summary>
	private int activity;
	private long unwantsSent, retries, finals, drops, completions;
	private long lastPumpMs;

	/// <summary>
	/// Reusable snapshot lists that Pump fills under the lock and walks outside it.
	/// </summary>
	private readonly List<AskEntry> work = new();
	private readonly List<PeerRec> peerWork = new();

	public FollowTransferWants(Func<string, FollowFailureClass> classify = null)
	{
		this.classify = classify ?? FollowTransferPolicy.ClassifyFailure;
	}

	public int Count
	{
		get { lock (sync) return asks.Count; }
	}

	public (long unwants, long retries, long finals, long drops, long completions) Counters
	{
		get { lock (sync) return (unwantsSent, retries, finals, drops, completions); }
	}

	/// <summary>
	/// Creates the peer record even when peer is null. Without hasState, only the Peer reference is
	/// refreshed; a changed current sound sets activity so the next Pump re-checks orphans.
	/// </summary>
	public void NotePeer(string peerKey, SongTransferPeer peer, byte[] currentSoundId, bool hasState)
	{
		lock (sync)
		{
			if (!peers.TryGetValue(peerKey, out var rec))
			{
				rec = new PeerRec(peerKey);
				peers[peerKey] = rec;
			}
			if (peer != null) rec.Peer = peer;
			if (!hasState) return;
			var sid = SongId256.FromBytes(currentSoundId);
			if (!rec.HasCurrent || rec.CurrentSound != sid)
			{
				rec.HasCurrent = true;
				rec.CurrentSound = sid;
				Volatile.Write(ref activity, 1);
			}
		}
	}

	/// <summary>
	/// Flags the peer's asks for unwanting instead of removing them, so the next Step can still
	/// call Unwant on running transfers.
	/// </summary>
	public void PeerLeft(string peerKey)
	{
		lock (sync)
		{
			peers.Remove(peerKey);
			foreach (var a in asks)
			if (string.Equals(a.PeerKey, peerKey, StringComparison.Ordinal))
				a.UnwantRequested = true;
			Volatile.Write(ref activity, 1);
		}
	}

	/// <summary>
	/// Clears every WantNext but keeps any cached next offer.
	/// </summary>
	public void ReleaseAll()
	{
		if (Volatile.Read(ref activity) == 0) return;
		lock (sync)
		{
			if (asks.Count == 0 && !AnyWantNextLocked()) return;
			releaseAllPending = true;
			foreach (var a in asks) a.UnwantRequested = true;
			foreach (var p in peers.Values) p.WantNext = false;
			Volatile.Write(ref activity, 1);
		}
	}

	/// <summary>
	/// A second ask for the same peer and id updates the existing entry and resets its orphan timer
	/// instead of adding a duplicate.
	/// </summary>
	public void Ask(SongTransferPeer peer, string peerKey, in SongTransferPartInfo info, long nowMs)
	{
		lock (sync)
		{
			var existing = FindLocked(peerKey, info.AudioId);
			if (existing != null)
			{
				existing.Peer = peer;
				if (existing.UnwantRequested && !releaseAllPending) existing.UnwantRequested = false;
				existing.OrphanSinceMs = 0;
				return;
			}
			asks.Add(new AskEntry(peerKey, peer, in info));
			Volatile.Write(ref activity, 1);
		}
	}

	public bool TryView(string peerKey, in SongId256 audioId, out FollowTransferView view)
	{
		lock (sync)
		{
			var a = FindLocked(peerKey, audioId);
			if (a == null)
			{
				view = default;
				return false;
			}
			view = ViewLocked(a, lastPumpMs);
			return true;
		}
	}

	/// <summary>
	/// Picks the active ask with the lowest slot; unwanted and finished asks are skipped.
	/// </summary>
	public bool TryViewForPeer(string peerKey, out FollowTransferView view)
	{
		lock (sync)
		{
			AskEntry best = null;
			foreach (var a in asks)
			{
				if (!string.Equals(a.PeerKey, peerKey, StringComparison.Ordinal)) continue;
				if (a.UnwantRequested) continue;
				var s = a.State;
				if (s != FollowTransferState.Asked && s != FollowTransferState.Receiving
					&& s != FollowTransferState.RetryWait) continue;
				if (best == null || a.Info.Slot < best.Info.Slot) best = a;
			}
			if (best == null)
			{
				view = default;
				return false;
			}
			view = ViewLocked(best, lastPumpMs);
			return true;
		}
	}

	/// <summary>
	/// Only Completed or Failed entries can be removed here; active ones return false.
	/// </summary>
	public bool Consume(string peerKey, in SongId256 audioId)
	{
		lock (sync)
		{
			var a = FindLocked(peerKey, audioId);
			if (a == null || (a.State != FollowTransferState.Completed && a.State != FollowTransferState.Failed))
				return false;
			asks.Remove(a);
			return true;
		}
	}

	public bool IsKnownVerifyFailed(string peerKey, in SongId256 audioId)
	{
		lock (sync)
		{
			return verifyFailed.Contains((peerKey, audioId));
		}
	}

	/// <summary>
	/// Turning want off for an unknown peer does nothing. Turning it on sets NextCheckAtMs to 0, so
	/// the next Pump polls at once.
	/// </summary>
	public void SetWantNext(string peerKey, SongTransferPeer peer, bool want)
	{
		lock (sync)
		{
			if (!peers.TryGetValue(peerKey, out var rec))
			{
				if (!want) return;
				rec = new PeerRec(peerKey);
				peers[peerKey] = rec;
			}
			if (peer != null) rec.Peer = peer;
			if (rec.WantNext == want) return;
			rec.WantNext = want;
			if (want)
			{
				rec.NextCheckAtMs = 0;
				Volatile.Write(ref activity, 1);
			}
		}
	}

	public bool TryGetNextOffer(string peerKey, out SongTransferOfferEntry entry)
	{
		lock (sync)
		{
			if (peers.TryGetValue(peerKey, out var rec) && rec.HasNextOffer)
			{
				entry = rec.NextOffer;
				return true;
			}
			entry = default;
			return false;
		}
	}

	/// <summary>
	/// Ids already in dst are not added again, so dst can collect ids from several sources.
	/// </summary>
	public void CollectKeepIds(List<string> dst)
	{
		lock (sync)
		{
			foreach (var a in asks)
			if (a.State != FollowTransferState.Failed && !dst.Contains(a.AudioIdHex))
				dst.Add(a.AudioIdHex);
		}
	}

	/// <summary>
	/// ReleaseAll runs before the idle check, so turning settings off still leads to one Pump that
	/// unwants everything.
	/// </summary>
	public void Pump(SongTransferReceiver rx, SharedAudioStore store,
		Func<string, bool> keep, bool settingsOn, long nowMs, long nowUs)
	{
		if (!settingsOn) ReleaseAll();
		if (Volatile.Read(ref activity) == 0) return;
		var room = store?.CurrentRoomKey;
		lock (sync)
		{
			lastPumpMs = nowMs;
			if (!string.Equals(room, lastRoomKey, StringComparison.Ordinal))
			{
				// The failure set is kept when the first room is recorded and cleared on each
				// later change.
				if (lastRoomKey != null) verifyFailed.Clear();
				lastRoomKey = room;
			}
			MarkOrphansLocked(nowMs);
			work.Clear();
			work.AddRange(asks);
			peerWork.Clear();
			foreach (var p in peers.Values)
			{
				// Subtraction keeps the due check correct across wrap. Example: NextCheckAtMs 5000
				// skips at 4500, polls at 5000 and schedules the next poll at 6000.
				if (!p.WantNext || p.Peer == null || nowMs - p.NextCheckAtMs < 0) continue;
				p.NextCheckAtMs = nowMs + NextOfferCheckMs;
				peerWork.Add(p);
			}
			releaseAllPending = false;
		}

		foreach (var a in work) Step(a, rx, store, keep, nowMs, nowUs);

		foreach (var p in peerWork)
		{
			var peer = p.Peer;
			// The receiver call runs outside the lock; the cached offer is replaced only when the
			// audio id differs, or cleared when no offer is returned.
			var have = rx.TryGetOffer(peer, SongTransferSlot.Next, out var next);
			lock (sync)
			{
				if (have && (!p.HasNextOffer || p.NextOffer.AudioId != next.AudioId))
				{
					p.NextOffer = next;
					p.HasNextOffer = true;
				}
				else if (!have && p.HasNextOffer)
				{
					p.HasNextOffer = false;
				}
			}
		}

		lock (sync)
		{
			work.Clear();
			peerWork.Clear();
			if (asks.Count == 0 && !AnyWantNextLocked())
				Volatile.Write(ref activity, 0);
		}
	}

	/// <summary>
	/// Copies the fields under the lock; the entry may already have been removed by Consume or a
	/// drop, so that is checked first.
	/// </summary>
	private void Step(AskEntry a, SongTransferReceiver rx, SharedAudioStore store,
		Func<string, bool> keep, long nowMs, long nowUs)
	{
		bool unwant;
		FollowTransferState state;
		SongTransferWant want;
		lock (sync)
		{
			if (!asks.Contains(a)) return;
			unwant = a.UnwantRequested;
			state = a.State;
			want = a.Want;
		}

		if (unwant)
		{
			if (want != null && !want.IsFinished)
			{
				// A want that is still verifying is left alone; the entry stays flagged and is
				// tried again on a later Pump.
				if (want.State == SongTransferReceiveState.Verifying) return;
				rx.Unwant(want, nowUs);
				lock (sync) unwantsSent++;
			}
			lock (sync) asks.Remove(a);
			return;
		}

		switch (state)
		{
			case FollowTransferState.Asked:
				StartWant(a, rx, store, keep, nowMs, nowUs);
				break;

			case FollowTransferState.RetryWait:
				long retryAt;
				lock (sync) retryAt = a.RetryAtMs;
				if (nowMs - retryAt >= 0) StartWant(a, rx, store, keep, nowMs, nowUs);
				break;

			case FollowTransferState.Receiving:
				// Receiving without a want returns to Asked, so the next Pump starts a new want.
				if (want == null)
				{
					lock (sync) a.State = FollowTransferState.Asked;
					break;
				}
				var ws = want.State;
				if (ws == SongTransferReceiveState.Completed)
				{
					lock (sync) { a.State = FollowTransferState.Completed; completions++; }
				}
				else if (ws is SongTransferReceiveState.Failed or SongTransferReceiveState.Cancelled)
				{
					var err = want.Error;
					// A failed or cancelled want with no error yet is left as it is until a later
					// Pump.
					if (err == null) break;
					Fail(a, err, want.PiecesReceived, nowMs);
				}
				break;
		}
	}

	/// <summary>
	/// Checks run in this order: a known verify failure, a file the store can already use
	/// (completed without a transfer), then store admission, and only then rx.Want.
	/// </summary>
	private void StartWant(AskEntry a, SongTransferReceiver rx, SharedAudioStore store,
		Func<string, bool> keep, long nowMs, long nowUs)
	{
		SongTransferPeer peer;
		SongTransferPartInfo info;
		string id;
		lock (sync) { peer = a.Peer; info = a.Info; id = a.AudioIdHex; }

		if (rx.IsVerifyFailed(peer, info.AudioId))
		{
			Fail(a, "verify-failed", 0, nowMs);
			return;
		}
		if (store != null)
		{
			if (store.IsUsable(id))
			{
				lock (sync) { a.State = FollowTransferState.Completed; completions++; }
				return;
			}
			// Retention 1 maps to Keep; any other value maps to Session.
			var ret = info.Retention == 1
				? SharedAudioRetention.Keep : SharedAudioRetention.Session;
			var adm = store.CheckCanReceive(info.ByteSize, ret, id, keep);
			if (adm != SharedAudioAdmit.Ok)
			{
				Fail(a, AdmitName(adm), 0, nowMs);
				return;
			}
		}

		var w = rx.Want(peer, in info, nowUs);
		lock (sync)
		{
			a.Want = w;
			a.State = FollowTransferState.Receiving;
			a.Error = null;
		}
	}

	/// <summary>
	/// Classifies outside the lock. For a Retry, new progress resets the count. Example: a failure
	/// at 10 pieces after 0 sets Retries to 0, then 1; further failures with no new pieces count up
	/// to 4, and the next one becomes final.
	/// </summary>
	private void Fail(AskEntry a, string error, uint pieces, long nowMs)
	{
		var cls = classify(error);
		lock (sync)
		{
			a.Want = null;
			a.Error = error;
			if (cls == FollowFailureClass.Drop)
			{
				asks.Remove(a);
				drops++;
				return;
			}
			if (cls == FollowFailureClass.Retry)
			{
				if (pieces > a.PiecesAtFailure) a.Retries = 0;
				a.PiecesAtFailure = Math.Max(a.PiecesAtFailure, pieces);
				if (a.Retries < 4)
				{
					a.Retries++;
					a.RetryAtMs = nowMs + FollowTransferPolicy.RetryDelayMs(a.Retries);
					a.State = FollowTransferState.RetryWait;
					retries++;
					return;
				}
			}
			a.State = FollowTransferState.Failed;
			finals++;
			if (error == "verify-failed" || error == "format-mismatch")
				verifyFailed.Add((a.PeerKey, a.Info.AudioId));
		}
	}

	/// <summary>
	/// Walks backwards because finished entries are removed by index. Asks whose peer has no record
	/// or no current sound are not touched.
	/// </summary>
	private void MarkOrphansLocked(long nowMs)
	{
		for (int i = asks.Count - 1; i >= 0; i--)
		{
			var a = asks[i];
			if (a.UnwantRequested) continue;
			if (!peers.TryGetValue(a.PeerKey, out var p) || !p.HasCurrent) continue;
			bool isSoundPart = a.Info.SoundId == p.CurrentSound;
			bool isNext = p.HasNextOffer && p.NextOffer.AudioId == a.Info.AudioId;
			if (isSoundPart || isNext)
			{
				a.OrphanSinceMs = 0;
				continue;
			}
			if (a.OrphanSinceMs == 0)
			{
				// 0 means "not orphaned", so a start time of 0 is stored as 1. Example: orphaned
				// at 10000, kept at 12999, removed or unwanted at 13000.
				a.OrphanSinceMs = nowMs == 0 ? 1 : nowMs;
				continue;
			}
			if (nowMs - a.OrphanSinceMs < OrphanGraceMs) continue;
			bool done = a.State == FollowTransferState.Completed
				|| a.State == FollowTransferState.Failed;
			if (done) asks.RemoveAt(i);
			else a.UnwantRequested = true;
		}
	}

	private bool AnyWantNextLocked()
	{
		foreach (var p in peers.Values) if (p.WantNext) return true;
		return false;
	}

	private AskEntry FindLocked(string peerKey, in SongId256 audioId)
	{
		foreach (var a in asks)
		if (a.Info.AudioId == audioId && string.Equals(a.PeerKey, peerKey, StringComparison.Ordinal))
			return a;
		return null;
	}

	/// <summary>
	/// Without a want, the progress comes from PiecesAtFailure and the piece count from the byte
	/// size. Completed shows full progress, and a retry delay is never negative.
	/// </summary>
	private static FollowTransferView ViewLocked(AskEntry a, long nowMs)
	{
		var w = a.Want;
		var ws = w?.State ?? SongTransferReceiveState.Pending;
		uint pr = w?.PiecesReceived ?? a.PiecesAtFailure;
		uint pc = w?.PieceCount ?? 0;
		if (pc == 0) pc = (uint)SongTransferProtocol.PieceCountFor(a.Info.ByteSize);
		if (a.State == FollowTransferState.Completed) pr = pc;
		long retryMs = a.State == FollowTransferState.RetryWait
			? Math.Max(0, a.RetryAtMs - nowMs) : 0;
		return new FollowTransferView(
			a.State, a.Info.Slot, ws, pr, pc, w?.QueuePos ?? 0,
			a.Error, a.Retries, retryMs, w?.Resumed ?? false);
	}

	/// <summary>
	/// These strings are what classify receives; StoreFull and DiskFull share one name.
	/// </summary>
	internal static string AdmitName(SharedAudioAdmit a) => a switch
	{
		SharedAudioAdmit.TooLarge => "too-large",
		SharedAudioAdmit.DiskFull => "disk-full",
		SharedAudioAdmit.StoreFull => "disk-full",
		SharedAudioAdmit.NotInRoom => "not-in-room",
		SharedAudioAdmit.Closed => "store-closed",
		_ => "store-rejected",
	};

	/// <summary>
	/// Mutable state for one ask; fields are read and written under sync.
	/// </summary>
	private sealed class AskEntry
	{
		public readonly string PeerKey;
		public SongTransferPeer Peer;
		public SongTransferPartInfo Info;
		public readonly string AudioIdHex;
		public FollowTransferState State = FollowTransferState.Asked;
		public SongTransferWant Want;
		public string Error;
		public int Retries;
		public long RetryAtMs;
		public uint PiecesAtFailure;
		public bool UnwantRequested;
		public long OrphanSinceMs;

		public AskEntry(string peerKey, SongTransferPeer peer, in SongTransferPartInfo info)
		{
			PeerKey = peerKey;
			Peer = peer;
			Info = info;
			// The string form of the id, computed once and used for store lookups and
			// CollectKeepIds.
			AudioIdHex = info.AudioId.ToString();
		}
	}

	private sealed class PeerRec
	{
		public readonly string Key;
		public SongTransferPeer Peer;
		public bool HasCurrent;
		public SongId256 CurrentSound;
		public bool WantNext;
		public long NextCheckAtMs;
		public bool HasNextOffer;
		public SongTransferOfferEntry NextOffer;

		public PeerRec(string key) => Key = key;
	}
}
