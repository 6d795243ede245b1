/*
 * Runs the receiving side of a piece-based song transfer. Requests, cancels, Offers and ACKs go
 * out through the link. Incoming pieces arrive on the inbound piece queue and are batched into a
 * staging buffer. The batch is written to a store part, and the part is verified when every piece
 * has arrived. All shared state sits behind one lock, which callers hold only briefly.
 * ServiceWriter does the disk writes, Dispose calls and verification outside that lock. It then
 * re-checks, under the lock, that the same transfer is still active before it records the result.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;

namespace PribeZa;

/// <summary>
/// DTSW 受信状態機械 (受信側統括者)。
/// スレッド境界:
///  - `gate` … 全状態変更。UI / Worker / ControlListener / 自 Tick / Writer が触る。呼出側は **短く**、
///    ソケット送信 (TrySend=O(1) 非ブロック) と staging へのコピーだけ。ディスク書込みと検証は gate の外。
///  - 受信 piece は InboundStore.PieceQueue を経て Writer (<see cref="ServiceWriter"/>) が書き込む (唯一のディスク書込み)。
/// </summary>
public sealed class SongTransferReceiver
{
    /// <summary>
    /// Upper bound of one staging batch. The file offset of a piece is its index times 1100, so
    /// with full pieces 59 fit (64,900 bytes) and a 60th would need 66,000, which forces a write
    /// first.
    /// </summary>
    private const int StagingBytes = 65536;

    private readonly ISongTransferLink link;
    private readonly ISongTransferPartStore store;
    private readonly SongTransferOptions opt;
    private readonly SongTransferInbound inbound;

    // ---- 以下すべて gate 配下 ----
    private readonly object gate = new();
    /// <summary>
    /// Wants not yet finished, in request order. FinishWant removes an entry, so a finished Want
    /// stays here only until it is closed.
    /// </summary>
    private readonly List<SongTransferWant> wants = new();
    /// <summary>
    /// The single transfer in progress; at most one Want is requested or received at a time.
    /// </summary>
    private SongTransferReceive? active;
    /// <summary>
    /// Increasing counter that gives each new Want its tie-break order within a slot.
    /// </summary>
    private int wantOrder;

    /// <summary>
    /// Bitmap of pieces already committed to disk for the active transfer, indexed by piece number.
    /// It is allocated once for the largest piece count and cleared per transfer.
    /// </summary>
    private ulong[] received = null!;
    /// <summary>
    /// Contiguous run of pieces waiting to be written: stagingLen bytes starting at file offset
    /// stagingOffset, covering pieces stagingFirst .. stagingFirst+stagingCount-1.
    /// </summary>
    private byte[] staging = null!;
    private int stagingLen;
    private long stagingOffset;
    private uint stagingFirst;
    private uint stagingCount;
    /// <summary>
    /// Transfer the staged bytes belong to. The writer commits a batch only if this still matches
    /// the active transfer after the disk write.
    /// </summary>
    private SongTransferReceive? stagingOwner;

    // ---- セッション/Room ----
    private string? roomKey;
    /// <summary>
    /// Time the room was left. 0 means currently in a room, and 1 stands in for a real time of 0 so
    /// that the sentinel stays unambiguous.
    /// </summary>
    private long leftRoomAtUs;
    /// <summary>
    /// Latest Offer per peer, replaced wholesale by each Offer message.
    /// </summary>
    private readonly Dictionary<SongTransferPeer, OfferSeen> offersSeen = new();

    // ---- 残留 / 再送 ----
    private readonly List<Repeat> repeats = new();
    /// <summary>
    /// Parts taken off a transfer that still need Dispose; ReleaseRetired drains them outside the
    /// lock.
    /// </summary>
    private readonly List<ISongTransferPart> retired = new();
    /// <summary>
    /// (peer key, audio id) pairs whose data failed the format or id check. StartNext refuses a
    /// matching Want until a different room is entered.
    /// </summary>
    private readonly HashSet<(string peerKey, SongId256 audioId)> verifyFailed = new();
    /// <summary>
    /// Partial-download bitmaps kept per audio id, used as Have ranges when the same audio is
    /// requested again.
    /// </summary>
    private readonly Dictionary<SongId256, ReceivePartial> partials = new();
    /// <summary>
    /// Last closed statuses for GetStatus, capped at 32 with the oldest dropped first.
    /// </summary>
    private readonly List<SongTransferReceiveStatus> recentClosed = new();

    // ---- UI イベント (全件を cursor で読む) ----
#pragma warning disable CS1591
    public const int EventRingSize = 64;
#pragma warning restore CS1591
    /// <summary>
    /// Serial of the newest event; 0 means none yet. Event n lives in slot n &amp; 63, so the ring
    /// size must stay a power of two.
    /// </summary>
    private long eventSerial;
    private readonly SongTransferReceiveEvent[] events = new SongTransferReceiveEvent[EventRingSize];

    // ---- カウンタ ----
    private long acksSent, duplicates, stalePieces, verifyRuns, formatRejects;
    /// <summary>
    /// Volatile because the property may be set from any thread without taking the lock; SendAck
    /// reads it for XFlags.
    /// </summary>
    private volatile bool audioTrouble;

    /// <summary>
    /// Queue index dequeued but not yet staged because it needed a flush first. It is retried ahead
    /// of the queue on the next round, so the piece is not lost.
    /// </summary>
    private int heldIdx = -1;

    // ---- 呼出側/Writer スレッド専用スクラッチ (gate 配下のみで使う) ----
    private readonly byte[] ctrlBuf = new byte[1200], ackBuf = new byte[100], bitmapBuf = new byte[64];
    /// <summary>
    /// At most 16 Have ranges go into a Request; further ranges of a partial are not sent.
    /// </summary>
    private readonly SongTransferRange[] haveBuf = new SongTransferRange[16];
    /// <summary>
    /// Scratch for Offer parsing, sized to match OfferSeen.Entries, since the Offer handler copies
    /// entries by the parsed count.
    /// </summary>
    private readonly SongTransferOfferEntry[] offerBuf = new SongTransferOfferEntry[4];

    internal SongTransferReceiver(ISongTransferLink link, ISongTransferPartStore store,
        SongTransferOptions opt, SongTransferInbound inbound)
    {
        this.link = link;
        this.store = store;
        this.opt = opt;
        this.inbound = inbound;
    }

    // ==================== UI / Room 側 API (どのスレッドからでも) ====================

    public SongTransferWant Want(SongTransferPeer peer, in SongTransferPartInfo info, long nowUs)
    {
        lock (gate)
        {
            // Reuses an unfinished Want for the same peer object and audio id, so repeated calls
            // do not queue duplicates. Peers are compared by reference, not by key.
            foreach (var w in wants)
                if (ReferenceEquals(w.Peer, peer) && w.AudioId == info.AudioId && !w.IsFinished)
                    return w;
            var want = new SongTransferWant(peer, in info, ++wantOrder) { State = SongTransferReceiveState.Pending };
            wants.Add(want);
            return want;
        }
    }

    /// <summary>
    /// 明示の取り下げ。受信中 (active) なら sender へ NotWanted の Cancel を送り、受信済み分は残留に積む。
    /// それ以外は無送信で Cancelled に閉じる。Verifying と終了済みは何もしない (最終結果で閉じる)。
    /// </summary>
    public void Unwant(SongTransferWant want, long nowUs)
    {
        lock (gate)
        {
            // A Verifying transfer is left alone; the verify result in ServiceWriter closes it.
            if (want.IsFinished || want.State == SongTransferReceiveState.Verifying)
                return;
            // Only the active transfer has a sender to notify; StopActive queues a NotWanted
            // Cancel and keeps any received pieces as a partial.
            if (active != null && ReferenceEquals(active.Want, want))
                StopActive(nowUs, SongTransferReason.NotWanted, SongTransferReceiveState.Cancelled, "cancelled");
            else
                FinishWant(want, SongTransferReceiveState.Cancelled, "cancelled", nowUs);
            // FinishWant already removes the Want from the list; this covers nothing else.
            wants.Remove(want);
        }
    }

    /// <summary>
    /// Room 入室通知。別の Room なら verifyFailed を消す。
    /// 同じ Room なら残留を再開候補へ戻し (退室後 <see cref="SongTransferOptions.SessionResumeMs"/> 以内のものだけ)、他は捨てる。
    /// </summary>
    public void NoteEnteredRoom(string newRoomKey, long nowUs)
    {
        lock (gate)
        {
            // Room keys compare ordinally. Before the first entry roomKey is null, so the first
            // room never counts as the same room.
            bool sameRoom = roomKey != null && string.Equals(roomKey, newRoomKey, StringComparison.Ordinal);
            // Entering a different room forgets verify failures, letting the same audio be tried
            // again there.
            if (!sameRoom)
                verifyFailed.Clear();

            List<SongId256>? expired = null;
            foreach (var kv in partials)
            {
                var p = kv.Value;
                // In the same room, a partial survives if it was never marked as left or if it is
                // still inside the resume window. For example, with SessionResumeMs 30000, one
                // left 20 s ago is kept and reset to 0, while one left 40 s ago is dropped. In a
                // different room every partial is dropped.
                if (sameRoom && (p.LeftRoomAtUs == 0 ||
                    nowUs - p.LeftRoomAtUs < opt.SessionResumeMs * 1000L))
                {
                    p.LeftRoomAtUs = 0; // 再入室
                    continue;
                }
                (expired ??= new List<SongId256>()).Add(kv.Key);
            }
            if (expired != null)
                foreach (var id in expired)
                    partials.Remove(id);

            roomKey = newRoomKey;
            leftRoomAtUs = 0;
        }
    }

    /// <summary>退室通知 (Worker が呼ぶ)。active は Left の Cancel を送って残留に積み、他の Want は Cancelled。</summary>
    public void NoteLeftRoom(long nowUs)
    {
        lock (gate)
        {
            // Stores 1 instead of 0 so that a real leave at time 0 still reads as 'left'.
            leftRoomAtUs = nowUs == 0 ? 1 : nowUs;
            if (active != null && active.Want.State != SongTransferReceiveState.Verifying)
                StopActive(nowUs, SongTransferReason.Left, SongTransferReceiveState.Cancelled, "left");
            // Walks backwards because FinishWant removes entries from wants during the loop.
            // Verifying Wants are skipped so that their verify result can still close them.
            for (int i = wants.Count - 1; i >= 0; i--)
            {
                var w = wants[i];
                if (!w.IsFinished && w.State != SongTransferReceiveState.Verifying)
                    FinishWant(w, SongTransferReceiveState.Cancelled, "left", nowUs);
            }
            // Starts the resume window for partials recorded while in the room. Partials saved by
            // StopActive above already carry this time through SavePartial.
            wants.RemoveAll(w => w.IsFinished);

            // 残留の猶予をこの時刻から数える。
            foreach (var p in partials.Values)
                if (p.LeftRoomAtUs == 0) p.LeftRoomAtUs = leftRoomAtUs;
        }
    }

    /// <summary>切断通知 (Worker)。その peer の Offer を捨てる。</summary>
    public void ForgetPeer(SongTransferPeer peer)
    {
        // Offers are keyed by peer object; a reconnecting peer starts with no Offer until it sends
        // a new one.
        lock (gate) offersSeen.Remove(peer);
    }

    /// <summary>verifyFailed にその (sender, audioId) が残っているか (UI が Want に failed を出す時の説明用)。</summary>
    public bool IsVerifyFailed(SongTransferPeer peer, in SongId256 audioId)
    {
        // Matches on the peer key string, not the peer object, so it still applies after
        // reconnection.
        lock (gate) return verifyFailed.Contains((peer.Key, audioId));
    }

    /// <summary>再開用残留の有無。</summary>
    public bool TryGetPartial(in SongId256 audioId, out uint pieces)
    {
        lock (gate)
        {
            if (partials.TryGetValue(audioId, out var p)) { pieces = p.Pieces; return true; }
            pieces = 0; return false;
        }
    }

    /// <summary>最新の Offer エントリ。</summary>
    public bool TryGetOffer(SongTransferPeer peer, SongTransferSlot slot, out SongTransferOfferEntry entry)
    {
        lock (gate)
        {
            // Searches only the first Count entries of the peer's last Offer; stale slots beyond
            // Count are ignored.
            if (offersSeen.TryGetValue(peer, out var seen))
                for (int i = 0; i < seen.Count; i++)
                    if (seen.Entries[i].Slot == slot)
                    {
                        entry = seen.Entries[i];
                        return true;
                    }
            entry = default;
            return false;
        }
    }

    /// <summary>受信・再送・未解放 Part のどれかが残っているか。</summary>
    public bool HasActive
    {
        // True also while Cancel/Done repeats are still scheduled or parts still await Dispose, so
        // the caller keeps ticking until these drain.
        get { lock (gate) return active != null || repeats.Count > 0 || retired.Count > 0; }
    }

    /// <summary>受信転送中か (Requesting/Queued は含めない)。</summary>
    public bool IsReceiving
    {
        // Requires a transfer id, which is set only once the first Reply is accepted, and the
        // Receiving state.
        get { lock (gate) return active is { TransferId: not 0 } a && a.Want.State == SongTransferReceiveState.Receiving; }
    }

    /// <summary>ローカル音声 I/O 異常。次の ACK の XFlags に立てる。</summary>
    public bool AudioTrouble { get => audioTrouble; set => audioTrouble = value; }

    /// <summary>カウンタ。</summary>
    public (long acksSent, long duplicates, long stalePieces, long verifyRuns, long formatRejects) Counters
    {
        get { lock (gate) return (acksSent, duplicates, stalePieces, verifyRuns, formatRejects); }
    }

    /// <summary>
    /// 内部状態スナップショット。active は現在の Want、closed は最近閉じた Completed / Failed / Cancelled 最大 32 件。
    /// </summary>
    public void GetStatus(List<SongTransferReceiveStatus> active, List<SongTransferReceiveStatus>? closed = null)
    {
        lock (gate)
        {
            // Appends to the caller's lists without clearing them.
            foreach (var w in wants)
                active.Add(Snapshot(w));
            if (closed != null) closed.AddRange(recentClosed);
        }
    }

    /// <summary>最新のイベント番号。</summary>
    public long EventSerial => Volatile.Read(ref eventSerial);

    /// <summary>cursor より後のイベントを eventSerial まで追加する。リングから溢れて読めなかった件数を返す。</summary>
    public int ReadEvents(ref long cursor, List<SongTransferReceiveEvent> dst)
    {
        lock (gate)
        {
            // Example: eventSerial 100 and cursor 10. The oldest kept event is 37, so 26 events
            // (11..36) are reported as skipped, 37..100 are appended, and cursor becomes 100.
            long hi = eventSerial;
            long next = cursor + 1;
            long first = Math.Max(1L, hi - EventRingSize + 1L);
            int skipped = 0;
            if (next < first)
            {
                skipped = (int)Math.Min(int.MaxValue, first - next);
                next = first;
            }
            for (long p = next; p <= hi; p++)
                dst.Add(events[p & (EventRingSize - 1)]);
            // Cursor never moves backwards, so a caller holding a cursor newer than eventSerial
            // gets nothing and keeps its value.
            if (hi > cursor) cursor = hi;
            return skipped;
        }
    }

    // ==================== ControlListener スレッドから (hold 短) ====================

    internal void HandleControl(SongTransferPeer peer, in SongTransferHeader h, ReadOnlySpan<byte> d,
        long rxUs, long nowUs)
    {
        lock (gate)
        {
            // Each parser must succeed for its case to run; malformed messages and other kinds
            // fall through to default and are ignored.
            switch (h.Kind)
            {
                case SongTransferKind.Reply:
                    if (SongTransferWire.TryReadReply(d, out var r))
                        HandleReply(peer, in r, nowUs);
                    break;
                case SongTransferKind.Cancel when SongTransferWire.TryReadCancelOrDone(d, out _, out var c):
                    HandleSenderCancel(peer, in c, nowUs); // FileChanged なら残留も捨てる
                    break;
                case SongTransferKind.Offer when SongTransferWire.TryReadOffer(d, out var rev, offerBuf, out var count):
                    // The entries are copied out of the shared offerBuf because the next Offer
                    // overwrites it.
                    if (!offersSeen.TryGetValue(peer, out var seen))
                        offersSeen[peer] = seen = new OfferSeen();
                    seen.Rev = rev;
                    seen.Count = count;
                    seen.AtUs = nowUs;
                    for (int i = 0; i < count; i++)
                        seen.Entries[i] = offerBuf[i];
                    break;
                default:
                    break;
            }
        }
    }

    // ==================== Worker の tick から ====================

    public void Tick(long nowUs)
    {
        lock (gate)
        {
            // Repeats go out first so that Cancels queued by earlier calls keep their schedule
            // even when nothing else happens this tick.
            SendRepeats(nowUs);
            ExpirePartials(nowUs);
            // A new transfer starts only when none is active, which keeps at most one request
            // outstanding.
            if (active == null)
                StartNext(nowUs);

            var a = active;
            if (a is null) return;

            // Have 無しの再要求が未応答なら再送する
            if (a.ResetPending && nowUs - a.LastReqUs >= opt.RequestResendMs * 1000L)
                SendRequest(a, nowUs);

            // Timeouts in ms from the options are converted to µs by ×1000, matching the nowUs
            // clock.
            switch (a.Want.State)
            {
                case SongTransferReceiveState.Requesting:
                    // Requesting fails once RequestTimeoutMs has passed since the first Request,
                    // whatever the resends. Before that it resends every RequestResendMs.
                    if (nowUs - a.FirstReqUs >= opt.RequestTimeoutMs * 1000L)
                        Fail(a, nowUs, "transfer-unreachable", SongTransferReason.None, sendCancel: true, cancelReason: SongTransferReason.NotWanted);
                    else if (nowUs - a.LastReqUs >= opt.RequestResendMs * 1000L)
                        SendRequest(a, nowUs);
                    break;
                case SongTransferReceiveState.Queued:
                    // Queued waits RequestTimeoutMs plus one poll interval without any Reply
                    // before failing, and meanwhile polls with a Request every QueuedPollMs.
                    if (nowUs - a.LastReplyUs >= opt.RequestTimeoutMs * 1000L + opt.QueuedPollMs * 1000L)
                        Fail(a, nowUs, "transfer-unreachable", SongTransferReason.None, sendCancel: true, cancelReason: SongTransferReason.NotWanted);
                    else if (nowUs - a.LastReqUs >= opt.QueuedPollMs * 1000L)
                        SendRequest(a, nowUs);
                    break;
                case SongTransferReceiveState.Receiving:
                    // Receiving fails on idle: no piece has been staged and no non-Queued Reply
                    // has arrived for ReceiveIdleTimeoutMs. The received pieces are kept as a
                    // partial.
                    if (nowUs - a.LastActivityUs >= opt.ReceiveIdleTimeoutMs * 1000L)
                        StopActive(nowUs, SongTransferReason.None, SongTransferReceiveState.Failed,
                            "transfer-interrupted");
                    break;
            }
        }
    }

    /// <summary>
    /// Picks the next Pending Want by lowest slot, then earliest Order, and starts its Request. The
    /// loop repeats because each rejected pick is closed and removed by FinishWant, exposing the
    /// next candidate.
    /// </summary>
    private void StartNext(long nowUs)
    {
        // Pending の Want を slot の小さい順、同一 slot は先に Want した順で選ぶ。
        SongTransferWant? pick;
        while (true)
        {
            pick = null;
            foreach (var w in wants)
            {
                if (w.State != SongTransferReceiveState.Pending) continue;
                if (pick == null || w.Slot < pick.Slot ||
                    (w.Slot == pick.Slot && w.Order < pick.Order))
                    pick = w;
            }
            if (pick == null) return;

            // Rejections are checked in this order: peer without transfer support, earlier verify
            // failure for this peer and audio, then a size above 1 GiB (1L << 30 bytes).
            if (!pick.Peer.SupportsTransfer)
                FinishWant(pick, SongTransferReceiveState.Failed, "transfer-capability", nowUs);
            else if (verifyFailed.Contains((pick.Peer.Key, pick.AudioId)))
                FinishWant(pick, SongTransferReceiveState.Failed, "verify-failed", nowUs);
            else if (pick.Info.ByteSize > (1L << 30))
                FinishWant(pick, SongTransferReceiveState.Failed, "too-large", nowUs);
            else
                break;
        }

        // LastReplyUs starts at now so that the Queued timeout counts from the start, not from
        // time 0.
        var t = new SongTransferReceive(pick, NewReqId()) { FirstReqUs = nowUs, LastReplyUs = nowUs };
        var info = pick.Info;
        // Have ranges are offered only when a partial of the same byte size exists and the Want
        // has both an extension and a non-zero SoundId. The store must also agree the part can
        // resume.
        t.SendHave = partials.TryGetValue(pick.AudioId, out var p)
            && p.ByteSize == info.ByteSize && !string.IsNullOrEmpty(info.Ext)
            && !info.SoundId.IsZero && store.CanResume(in info);

        pick.State = SongTransferReceiveState.Requesting;
        pick.Error = null;
        // StartUs is kept across restarts of the same Want; 1 stands in for a time of 0 so the
        // field reads as set.
        if (pick.StartUs == 0) pick.StartUs = nowUs == 0 ? 1 : nowUs;
        active = t;
        SendRequest(t, nowUs);
    }

    /// <summary>
    /// Closes a Want. The Closed event and the recentClosed entry are produced once per Want,
    /// guarded by ClosedNotified, even if it is finished again.
    /// </summary>
    private void FinishWant(SongTransferWant w, SongTransferReceiveState state, string? error, long nowUs)
    {
        w.Error = error;
        w.State = state;
        wants.Remove(w);
        if (!w.ClosedNotified)
        {
            w.ClosedNotified = true;
            w.EndUs = nowUs == 0 ? 1 : nowUs;
            var st = Snapshot(w);
            // Keeps at most 32 closed statuses by dropping the oldest before adding.
            if (recentClosed.Count >= 32) recentClosed.RemoveAt(0);
            recentClosed.Add(st);
            PushEvent(SongTransferEventKind.Closed, in st);
        }
    }

    private void PushEvent(SongTransferEventKind kind, in SongTransferReceiveStatus st)
    {
        // The slot is filled before the new serial is published with Volatile.Write, so a reader
        // of EventSerial never sees a serial whose slot is still unwritten.
        long serial = eventSerial + 1;
        events[serial & (EventRingSize - 1)] = new SongTransferReceiveEvent(serial, kind, st,
            "置き場:" + st.AudioIdShort + st.Ext);
        Volatile.Write(ref eventSerial, serial);
    }

    /// <summary>
    /// Copies the Want's fields into a status record; the audio id is shortened to 8 hex
    /// characters.
    /// </summary>
    private static SongTransferReceiveStatus Snapshot(SongTransferWant w)
    {
        var info = w.Info;
        return new SongTransferReceiveStatus(w.Peer.Key, w.TransferId, w.AudioId.ShortHex(8), w.Slot, w.State,
            w.Error, info.Ext ?? "", info.ByteSize, w.PieceCount, w.PiecesReceived, w.Resumed,
            w.ResumedPieces, w.VerifyResult, w.QueuePos, w.StartUs, w.EndUs);
    }

    /// <summary>
    /// Draws random 32-bit request ids and never returns 0.
    /// </summary>
    private static uint NewReqId()
    {
        Span<byte> b = stackalloc byte[4];
        uint v;
        do
        {
            RandomNumberGenerator.Fill(b);
            v = BinaryPrimitives.ReadUInt32LittleEndian(b);
        } while (v == 0);
        return v;
    }

    /// <summary>Request を組んで送る (残留があれば Have を付ける)。</summary>
    private void SendRequest(SongTransferReceive t, long nowUs)
    {
        var info = t.Want.Info;
        int haveCount = 0;
        // Have ranges are attached only while SendHave is set and the partial still matches the
        // byte size. Otherwise the Request carries an empty Have list.
        if (t.SendHave && partials.TryGetValue(info.AudioId, out var p) && p.ByteSize == info.ByteSize)
        {
            haveCount = Math.Min(p.Ranges.Count, haveBuf.Length);
            for (int i = 0; i < haveCount; i++)
                haveBuf[i] = p.Ranges[i];
        }
        // A non-positive length means nothing was encoded, and the send is skipped.
        int n = SongTransferWire.WriteRequest(ctrlBuf, 1, t.TransferId, t.ReqId,
            info.Slot, in info.AudioId, info.ByteSize, 1100, haveBuf.AsSpan(0, haveCount));
        if (n > 0)
            link.TrySend(t.Peer, ctrlBuf.AsSpan(0, n));
        // LastReqUs advances even when nothing was sent, so resend timing does not speed up after
        // a failed encode.
        t.LastReqUs = nowUs;
    }

    /// <summary>
    /// Applies a sender Reply to the active transfer. The first accepted Reply opens the store part
    /// and seeds the bitmap from any partial. Later Replies may switch the transfer id, and the
    /// Reply result sets Queued or Receiving.
    /// </summary>
    private void HandleReply(SongTransferPeer peer, in SongTransferReply r, long nowUs)
    {
        var a = active;
        // Replies are matched on the same peer object, the current request id and the audio id. A
        // Reply to an older request id, for example after a Have-less re-request, is ignored.
        if (a is null || !ReferenceEquals(a.Peer, peer) || a.ReqId != r.ReqId || r.AudioId != a.Want.AudioId)
            return;
        if (a.Want.State is not (SongTransferReceiveState.Requesting or SongTransferReceiveState.Queued or
            SongTransferReceiveState.Receiving))
            return;
        a.LastReplyUs = nowUs;
        var want = a.Want;

        // A Declined Reply closes the Want with the sender's reason and sends nothing back.
        // FileChanged also drops the partial and discards the store data.
        if (r.Result == SongTransferReplyResult.Declined)
        {
            want.DeclineReason = r.Reason;
            if (r.Reason == SongTransferReason.FileChanged)
                DropPartial(want.AudioId, discardStore: true); // sender が version を捨てた音声の残留は意味が無い
            Fail(a, nowUs, "transfer-declined:" + ReasonName(r.Reason), r.Reason,
                sendCancel: false); // Declined の相手に Cancel は不要
            return;
        }

        // Transfer id 0 means no Reply has been accepted yet, so this Reply fixes size, piece
        // count and extension.
        if (a.TransferId == 0) // 初回 Reply
        {
            var pi = want.Info;
            // A mismatch is cancelled with the tid from this Reply, because the active transfer
            // has not adopted one yet.
            if (r.ByteSize != pi.ByteSize ||
                (long)r.PieceCount != SongTransferProtocol.PieceCountFor(pi.ByteSize) ||
                (!string.IsNullOrEmpty(pi.Ext) && !string.Equals(r.Ext, pi.Ext, StringComparison.Ordinal)))
            {
                Fail(a, nowUs, "transfer-mismatch", SongTransferReason.None, sendCancel: true,
                    cancelTid: r.TransferId, cancelReason: SongTransferReason.NotWanted);
                return;
            }
            // Missing SoundId or extension is taken from the Reply before the part is opened, so
            // the store sees complete info.
            if (string.IsNullOrEmpty(pi.Ext) || pi.SoundId.IsZero)
            {
                // 欠けている SoundId / Ext を Reply から補う
                var adopted = new SongTransferPartInfo(pi.AudioId, pi.SoundId.IsZero ? r.SoundId : pi.SoundId,
                    string.IsNullOrEmpty(pi.Ext) ? r.Ext : pi.Ext,
                    pi.ByteSize, pi.SoundBytes, pi.Retention, pi.Slot);
                pi = adopted;
                want.Info = pi;
            }

            var begin = store.BeginPart(in pi, out var part, out var fail);
            // The store already holds the complete file. The sender is told NotWanted and the Want
            // completes without a transfer or part.
            if (begin == SongTransferBeginStatus.AlreadyComplete)
            {
                // 既に揃っている: 転送は不要なので NotWanted で取り消す。
                QueueRepeat(peer, SongTransferKind.Cancel, r.TransferId, (byte)SongTransferReason.NotWanted,
                    want.AudioId, nowUs);
                active = null;
                FinishWant(want, SongTransferReceiveState.Completed, null, nowUs);
                return;
            }
            // Any status other than Started or Resumed, or a missing part, fails the Want.
            // Rejected and IoError send a Disk Cancel; the other statuses send NotWanted.
            if (part == null || begin is not (SongTransferBeginStatus.Started or SongTransferBeginStatus.Resumed))
            {
                string error;
                switch (begin)
                {
                    case SongTransferBeginStatus.Rejected: error = fail ?? "disk-full"; break;
                    case SongTransferBeginStatus.Busy: error = "store-busy"; break;
                    case SongTransferBeginStatus.Invalid: error = "transfer-mismatch"; break;
                    default: error = "disk"; break;
                }
                part?.Dispose();
                Fail(a, nowUs, error, SongTransferReason.None, sendCancel: true, cancelTid: r.TransferId,
                    cancelReason: begin == SongTransferBeginStatus.Rejected || begin == SongTransferBeginStatus.IoError
                        ? SongTransferReason.Disk : SongTransferReason.NotWanted);
                return;
            }

            // Pool, bitmap and staging are allocated lazily on the first accepted transfer.
            EnsureBuffers();
            a.TransferId = r.TransferId;
            // The sender's version is capped at 1.
            a.Version = Math.Min(r.Version, (byte)1);
            a.PieceCount = r.PieceCount;
            a.ByteSize = r.ByteSize;
            a.Part = part;
            // Clears the shared bitmap for this transfer's piece count before any resume bits are
            // set.
            SongTransferBits.Clear(received, a.PieceCount);
            a.ReceivedCount = 0;
            a.Cum = 0;
            a.High = 0;
            // Resume example: partial ranges (0,5) and (7,3) give 8 received pieces and High 10,
            // then Cum stops at 5 because piece 5 is missing. Ranges are clipped to PieceCount.
            if (partials.TryGetValue(want.AudioId, out var p) && part.Resumed && p.PieceCount == a.PieceCount)
            {
                foreach (var rg in p.Ranges)
                {
                    uint end = (uint)Math.Min((ulong)rg.Start + rg.Count, a.PieceCount);
                    for (uint piece = rg.Start; piece < end; piece++)
                        if (SongTransferBits.Set(received, piece))
                            a.ReceivedCount++;
                    if (end > a.High) a.High = end;
                }
                while (a.Cum < a.PieceCount && SongTransferBits.Get(received, a.Cum))
                    a.Cum++;
                want.Resumed = true;
                want.ResumedPieces = a.ReceivedCount;
            }
            // The partial is consumed whether or not it was used; SavePartial rebuilds one if this
            // transfer stops early.
            partials.Remove(want.AudioId);
            want.PieceCount = a.PieceCount;
            want.PiecesReceived = a.ReceivedCount;
            want.TransferId = a.TransferId;
            a.LastActivityUs = nowUs;
            a.Accepting = true;
            // Registration lets inbound pieces be tagged with this transfer, and the writer
            // accepts only pieces tagged with the active transfer.
            inbound.Register(a);
            var startSt = Snapshot(want);
            PushEvent(SongTransferEventKind.Started, in startSt);

            // Have が採用されなかったら Have 無しで要求し直す
            if (a.SendHave && !part.Resumed)
            {
                // The store did not resume, so the Have ranges are stale. A new request id is
                // drawn so that Replies to the Have request are ignored, and ResetPending makes
                // Tick resend until a Reply arrives.
                a.SendHave = false;
                a.ResetPending = true;
                a.ReqId = NewReqId();
                SendRequest(a, nowUs);
            }
        }
        else
        {
            // 新 tId の Reply。フィールドが変わっていれば Mismatch 終了。
            if (r.TransferId != a.TransferId)
            {
                // A different tid with the same size and piece count is accepted as a restart of
                // the same data. The bitmap is kept, and only sequence and ACK bookkeeping is
                // reset.
                if (r.ByteSize != a.ByteSize || r.PieceCount != a.PieceCount)
                {
                    Fail(a, nowUs, "transfer-mismatch", SongTransferReason.None, sendCancel: true,
                        cancelTid: r.TransferId, cancelReason: SongTransferReason.NotWanted);
                    return;
                }
                // Unregisters and registers again so that inbound tagging uses the new id.
                inbound.Unregister(a);
                a.TransferId = r.TransferId;
                a.Version = Math.Min(r.Version, (byte)1);
                a.HasSeq = false;
                a.MaxSeq = 0;
                a.MaxSeqEcho = 0;
                a.MaxSeqRxUs = 0;
                a.GapPending = false;
                a.PiecesSinceAck = 0;
                a.FirstUnackedRxUs = 0;
                a.LastAckSentUs = 0;
                want.TransferId = a.TransferId;
                a.Accepting = true;
                inbound.Register(a);
            }
            // Any Reply for the current request satisfies the pending Have-less re-request.
            a.ResetPending = false;
        }

        if (r.Result == SongTransferReplyResult.Queued)
        {
            // A Queued Reply never moves a transfer that is already Receiving back to Queued.
            if (want.State != SongTransferReceiveState.Receiving)
            {
                want.State = SongTransferReceiveState.Queued;
                want.QueuePos = r.QueuePos;
            }
        }
        else
        {
            // A Reply that is not Queued counts as activity and starts or keeps the Receiving
            // state.
            a.LastActivityUs = nowUs;
            want.State = SongTransferReceiveState.Receiving;
            want.QueuePos = 0;
        }
        // 次の Writer ラウンドで即 ACK
        a.AckNow = true;
        inbound.WriterSignal?.Set();
    }

    /// <summary>
    /// Handles a Cancel from the sender for the active transfer. Only FileChanged also discards the
    /// partial and store data; other reasons keep received pieces for resuming.
    /// </summary>
    private void HandleSenderCancel(SongTransferPeer peer, in SongTransferCancel c, long nowUs)
    {
        var a = active;
        if (a is null || !ReferenceEquals(a.Peer, peer) || c.AudioId != a.Want.AudioId)
            return;
        // A tid of 0 on either side matches any transfer, which covers a Cancel arriving before
        // the first Reply.
        if (a.TransferId != 0 && c.TransferId != 0 && c.TransferId != a.TransferId)
            return;
        if (a.Want.State == SongTransferReceiveState.Verifying)
            return; // verify 中は最終結果に任せる
        var reason = (SongTransferReason)c.Code;
        bool keepPartial = reason != SongTransferReason.FileChanged;
        StopActive(nowUs, SongTransferReason.None, SongTransferReceiveState.Failed,
            "transfer-cancelled:" + ReasonName(reason), keepPartial: keepPartial);
        // StopActive may just have saved a partial; this removes it again and discards the store
        // data.
        if (!keepPartial)
            DropPartial(a.Want.AudioId, discardStore: true);
    }

    /// <summary>active を state で閉じ、Receive を終わらせる (残留は任意)。</summary>
    private void StopActive(long nowUs, SongTransferReason sendReason, SongTransferReceiveState state, string error,
        bool keepPartial = true)
    {
        var a = active;
        if (a is null) return;
        // A Cancel is sent only for a real reason; None means the sender already knows or the
        // failure is local.
        if (sendReason != SongTransferReason.None)
            QueueRepeat(a.Peer, SongTransferKind.Cancel, a.TransferId, (byte)sendReason, a.Want.AudioId, nowUs);
        // Before the first Reply there is no registration, bitmap content or part to clean up.
        if (a.TransferId != 0)
        {
            inbound.Unregister(a);
            if (keepPartial && a.ReceivedCount > 0)
                    SavePartial(a);
            RetirePart(a);
        }
        // Active is cleared before FinishWant, so the next Tick can start another Want.
        active = null;
        FinishWant(a.Want, state, error, nowUs);
    }

    /// <summary>
    /// Closes a transfer as Failed. It can cancel a tid other than the adopted one, for a Reply
    /// that was refused before adoption. Active is cleared only if it is this transfer.
    /// </summary>
    private void Fail(SongTransferReceive t, long nowUs, string error, SongTransferReason declined,
        bool sendCancel, uint cancelTid = 0,
        SongTransferReason cancelReason = SongTransferReason.NotWanted, bool keepPartial = true)
    {
        // The Cancel goes through the repeat schedule, not a single send.
        if (sendCancel)
            QueueRepeat(t.Peer, SongTransferKind.Cancel, cancelTid != 0 ? cancelTid : t.TransferId,
                (byte)cancelReason, t.Want.AudioId, nowUs);
        if (t.TransferId != 0)
        {
            inbound.Unregister(t);
            if (keepPartial && t.ReceivedCount > 0)
                SavePartial(t);
            RetirePart(t);
        }
        // Fail can run on a transfer that is no longer active (for example during verify
        // handling), so active is left untouched then.
        if (ReferenceEquals(active, t))
            active = null;
        FinishWant(t.Want, SongTransferReceiveState.Failed, error, nowUs);
    }

    /// <summary>Part を retired へ回す (ここでは待たない)。Dispose は Writer が行う。</summary>
    private void RetirePart(SongTransferReceive t)
    {
        // Nothing to retire before a part was opened, or after verify has taken it.
        if (t.Part == null) return;
        retired.Add(t.Part);
        // The transfer drops its reference, so the writer's re-check after a disk write sees a
        // different part and skips committing.
        t.Part = null!;
        inbound.WriterSignal?.Set(); // Writer が Dispose する (ここでは待たない)
    }

    /// <summary>retired の Part を gate の外で Dispose する。Dispose 完了 = ファイルが閉じた合図。</summary>
    internal void ReleaseRetired()
    {
        // Takes one part at a time under the lock and disposes it outside, so a slow close never
        // holds the lock. An exception from Dispose does not stop the loop.
        while (true)
        {
            ISongTransferPart part;
            lock (gate)
            {
                int n = retired.Count;
                if (n == 0) return;
                part = retired[n - 1];
                retired.RemoveAt(n - 1);
            }
            try { part.Dispose(); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Run-length encodes the bitmap into ranges. Example: set bits 0..4 and 7..9 become (0,5) and
    /// (7,3). Any existing partial for the audio is replaced.
    /// </summary>
    private void SavePartial(SongTransferReceive t)
    {
        var ranges = new List<SongTransferRange>();
        uint i = 0;
        while (i < t.PieceCount)
        {
            while (i < t.PieceCount && !SongTransferBits.Get(received, i)) i++;
            if (i >= t.PieceCount) break;
            uint start = i;
            while (i < t.PieceCount && SongTransferBits.Get(received, i)) i++;
            ranges.Add(new SongTransferRange(start, i - start));
        }
        // LeftRoomAtUs copies the current room state, so a partial saved after leaving starts its
        // resume window at the leave time.
        partials[t.Want.AudioId] = new ReceivePartial
        {
            Ranges = ranges, PieceCount = t.PieceCount, ByteSize = t.ByteSize, Pieces = t.ReceivedCount,
            LeftRoomAtUs = leftRoomAtUs,
        };
    }

    /// <summary>
    /// Forgets the partial; with discardStore the store is also told to drop its data for the audio
    /// id.
    /// </summary>
    private void DropPartial(in SongId256 audioId, bool discardStore)
    {
        partials.Remove(audioId);
        if (discardStore)
            store.Discard(in audioId);
    }

    private void ExpirePartials(long nowUs)
    {
        if (partials.Count == 0) return;
        List<SongId256>? expired = null;
        foreach (var kv in partials)
        {
            var p = kv.Value;
            // Only partials marked as left expire, once SessionResumeMs has passed since the
            // leave. Partials saved while in a room never expire here.
            if (p.LeftRoomAtUs != 0 && nowUs - p.LeftRoomAtUs >= opt.SessionResumeMs * 1000L)
                (expired ??= new List<SongId256>()).Add(kv.Key);
        }
        if (expired != null)
            foreach (var id in expired)
                partials.Remove(id);
    }

    private void QueueRepeat(SongTransferPeer peer, SongTransferKind kind, uint tid, byte code,
        in SongId256 audioId, long nowUs)
    {
        // Example: with a schedule of 0, 200 and 600 ms, the first send happens at once through
        // SendRepeats, and the remaining two follow from later ticks.
        repeats.Add(new Repeat { Peer = peer, Kind = kind, TransferId = tid, Code = code, AudioId = audioId, StartUs = nowUs });
        SendRepeats(nowUs); // schedule の 0ms 分を即送出
    }

    /// <summary>
    /// Sends every schedule step that is due for each repeat. Several steps may go out in one call
    /// after a long gap between ticks. An entry is removed once all its steps are sent.
    /// </summary>
    private void SendRepeats(long nowUs)
    {
        int[] sched = opt.RepeatScheduleMs;
        for (int i = repeats.Count - 1; i >= 0; i--)
        {
            var r = repeats[i];
            // Repeat is a struct, so the increment is written back to the list below.
            while (r.Sent < sched.Length && nowUs - r.StartUs >= sched[r.Sent] * 1000L)
            {
                int n = r.Kind == SongTransferKind.Cancel
                    ? SongTransferWire.WriteCancel(ctrlBuf, r.TransferId, (SongTransferReason)r.Code, in r.AudioId)
                    : SongTransferWire.WriteDone(ctrlBuf, r.TransferId, (SongTransferDoneResult)r.Code, in r.AudioId);
                link.TrySend(r.Peer, ctrlBuf.AsSpan(0, n));
                r.Sent++;
            }
            // Entries are removed while iterating backwards, keeping the remaining indices valid.
            if (r.Sent >= sched.Length) repeats.RemoveAt(i);
            else repeats[i] = r;
        }
    }

    private void EnsureBuffers()
    {
        inbound.EnsurePool();
        // Sized for the protocol's maximum piece count, so every transfer fits without
        // reallocating.
        received ??= new ulong[SongTransferBits.WordsFor(SongTransferProtocol.MaxPieceCount)];
        staging ??= new byte[StagingBytes];
    }

    // ==================== 受信 Worker のループから (Writer も内包) ====================

    /// <summary>
    /// Writer 1 ラウンド (受信 Worker のループから呼ぶ)。ディスク書込みと検証は gate の外で行う。
    /// PieceQueue の piece を staging に集めて書き込み、書き込むものが無くなったら封印判定 / ACK を行う。
    /// 戻り値 = 次の sleepMs (検証を走らせた時は 0)。
    /// </summary>
    public int ServiceWriter(long nowUs)
    {
        // Declared outside the loop because only the last round's values for verify, sleep and
        // released decide what happens after the loop.
        SongTransferReceive? verifyTarget;
        int sleepMs;
        bool released;
        // Each round either issues one disk write and loops, or does the seal, ACK or verify
        // decision and leaves the loop.
        while (true) // 書き込むものが無くなるまで回す
        {
        // Disposes parts retired by the previous round or by other threads before taking the lock.
        ReleaseRetired();

        SongTransferReceive? ioTarget = null;
        ISongTransferPart? ioPart = null;
        long ioOffset = 0;
        int ioLen = 0;
        verifyTarget = null;
        // Default sleep when no transfer is receiving; lowered to 5 ms while one is Receiving or
        // Queued.
        sleepMs = 1000;
        released = false;

        lock (gate)
        {
            var a = active;
            // Only a transfer with an id, a part, accepting and not finishing can receive staged
            // data.
            bool live = IsLive(a);
            // ---- (staging の掃除) ----
            if (stagingLen > 0 && (!live || !ReferenceEquals(stagingOwner, a)))
                DropStaging();

            // ---- (1) Queue fill ----
            var pool = inbound.Pool;
            var queue = inbound.PieceQueue;
            var meta = inbound.Meta;
            if (pool != null && queue != null && meta != null)
            {
                // Fills staging until it is full, the queue is empty or a piece needs a flush
                // first.
                while (stagingLen < StagingBytes)
                {
                    int idx;
                    // The held index takes priority over the queue, which keeps piece order after
                    // a flush.
                    if (heldIdx >= 0) { idx = heldIdx; heldIdx = -1; }
                    else if (!queue.TryDequeue(out idx)) break;

                    ref var m = ref meta[idx];
                    // Pieces from another or an ended transfer are returned to the pool and
                    // counted as stale.
                    if (!live || !ReferenceEquals(m.Transfer, a))
                    {
                        // stale (転送交代/破棄された世代) は捨てる。
                        m.Transfer = null;
                        pool.Return(idx);
                        stalePieces++;
                        continue;
                    }
                    var buf = pool.Buffer(idx);
                    // Each outcome except NeedWrite returns the buffer to the pool. For Staged
                    // pieces the bytes are already copied into staging.
                    var st = StagePiece(a!, ref m, buf, nowUs);
                    switch (st)
                    {
                        case StageResult.NeedWrite:
                            heldIdx = idx; // staging を書き出した後の周回で処理する
                            break;
                        case StageResult.Duplicate:
                            m.Transfer = null;
                            pool.Return(idx);
                            break;
                        case StageResult.FormatRejected:
                            m.Transfer = null;
                            pool.Return(idx);
                            // A bad file head fails and clears the transfer, so the rest of this
                            // fill treats pieces as stale.
                            RejectFormat(a!, nowUs);
                            live = false;
                            break;
                        default:
                            m.Transfer = null;
                            pool.Return(idx);
                            break;
                    }
                    // Stops filling so that the current staging is written before the held piece
                    // is tried again.
                    if (st == StageResult.NeedWrite)
                        break;
                }
            }

            // ---- (2) staging の書込み依頼 ----
            if (live && stagingLen > 0)
            {
                // Captures the write parameters under the lock; the write itself runs after the
                // lock is released.
                ioTarget = a;
                ioPart = a!.Part;
                ioOffset = stagingOffset;
                ioLen = stagingLen;
            }
            else
            {
                // ---- (3) 封印判定 / ACK / verify 起動 ----
                if (live)
                {
                    var state = a!.Want.State;
                    if (state is SongTransferReceiveState.Receiving or SongTransferReceiveState.Queued)
                    {
                        // Every piece is on disk. The final ACK goes out, registration ends so no
                        // more pieces are accepted, and the transfer moves to Verifying.
                        if (a.ReceivedCount >= a.PieceCount && a.PieceCount > 0)
                        {
                            SendAck(a, nowUs); // 終了 ACK
                            a.Finishing = true;
                            inbound.Unregister(a);
                            a.Want.State = SongTransferReceiveState.Verifying;
                            verifyTarget = a;
                        }
                        else if (state == SongTransferReceiveState.Receiving && AckDue(a, nowUs))
                        {
                            // Between full batches, ACKs go out only while Receiving and only when
                            // AckDue says so.
                            SendAck(a, nowUs);
                        }
                    }
                }
                if (verifyTarget == null)
                {
                    var t = active;
                    // Short sleep while data may still arrive, so queued pieces are drained
                    // quickly.
                    if (t is { TransferId: not 0 } && t.Want.State is SongTransferReceiveState.Receiving or SongTransferReceiveState.Queued)
                        sleepMs = 5;
                    // Records whether parts were retired during this round so they can be disposed
                    // before returning.
                    released = retired.Count > 0;
                }
            }
        }

        // No write was issued this round, so the loop ends.
        if (ioPart is null)
            break;

        // ---- ディスク (ワーカーだけが触る: gate の外) ----
        bool ok;
        try
        {
            // A write that throws counts the same as one that returns false.
            ok = ioPart.TryWrite(ioOffset, staging.AsSpan(0, ioLen));
        }
        catch (Exception)
        {
            ok = false;
        }
        lock (gate)
        {
            // Commits only if the transfer, its part and the staging owner are all unchanged while
            // the lock was released. Otherwise the written bytes are not marked received.
            if (ReferenceEquals(active, ioTarget) && ReferenceEquals(ioTarget!.Part, ioPart) &&
                ReferenceEquals(stagingOwner, ioTarget))
            {
                if (ok)
                {
                    // Committing marks the pieces received; an ACK may follow right away, but the
                    // final ACK is left to the seal step.
                    CommitStaging(ioTarget);
                    if (ioTarget.Want.State == SongTransferReceiveState.Receiving &&
                        ioTarget.ReceivedCount < ioTarget.PieceCount && AckDue(ioTarget, nowUs))
                        SendAck(ioTarget, nowUs);
                }
                else
                {
                    // A failed write ends the transfer with a Disk Cancel and keeps no partial.
                    DropStaging();
                    Fail(ioTarget, nowUs, "disk", SongTransferReason.None, sendCancel: true,
                        cancelReason: SongTransferReason.Disk, keepPartial: false);
                }
            }
            // Staging is always emptied after a write attempt, so the next round starts a fresh
            // batch.
            DropStaging();
        }
        } // while

        // Without a verify target the method returns the chosen sleep, after disposing any parts
        // retired this round.
        if (verifyTarget == null)
        {
            if (released)
                ReleaseRetired();
            return sleepMs;
        }

        SongTransferVerifyResult result;
        try
        {
            // Verification runs outside the lock; it may take long, and no new pieces can arrive
            // because the transfer was unregistered.
            result = verifyTarget.Part!.FinishAndVerify(CancellationToken.None);
        }
        catch (Exception)
        {
            result = SongTransferVerifyResult.IoError;
            try { verifyTarget.Part?.Dispose(); } catch (Exception) { }
        }
        lock (gate)
        {
            // Each verify result closes the Want, clears the transfer's part and sends a Done with
            // a matching code.
            verifyRuns++;
            var w = verifyTarget.Want;
            w.VerifyResult = result;
            verifyTarget.Part = null!; // verify の中で Dispose 済み
            SongTransferDoneResult code;
            switch (result)
            {
                case SongTransferVerifyResult.Ok:
                    code = SongTransferDoneResult.Verified;
                    w.PiecesReceived = verifyTarget.PieceCount;
                    FinishWant(w, SongTransferReceiveState.Completed, null, nowUs);
                    break;
                case SongTransferVerifyResult.Incomplete:
                case SongTransferVerifyResult.Cancelled:
                case SongTransferVerifyResult.IoError:
                    code = SongTransferDoneResult.WriteFailed;
                    FinishWant(w, SongTransferReceiveState.Failed, "disk", nowUs);
                    break;
                case SongTransferVerifyResult.FormatMismatch:
                    code = SongTransferDoneResult.FormatMismatch;
                    formatRejects++;
                    // Format and id failures are remembered per peer key and audio, so StartNext
                    // refuses the same source until a different room is entered.
                    verifyFailed.Add((verifyTarget.Peer.Key, w.AudioId));
                    FinishWant(w, SongTransferReceiveState.Failed, "format-mismatch", nowUs);
                    break;
                default: // Mismatch
                    code = SongTransferDoneResult.IdMismatch;
                    verifyFailed.Add((verifyTarget.Peer.Key, w.AudioId));
                    FinishWant(w, SongTransferReceiveState.Failed, "verify-failed", nowUs);
                    break;
            }
            // The Done code is queued through the repeat schedule, so it is resent as the schedule
            // defines.
            partials.Remove(w.AudioId); // どの結果でも旧残留は捨てる
            if (ReferenceEquals(active, verifyTarget))
                active = null;
            QueueRepeat(verifyTarget.Peer, SongTransferKind.Done, verifyTarget.TransferId, (byte)code, w.AudioId, nowUs);
        }
        // Returns 0 so the caller runs another round at once after a verify.
        return 0;
    }

    /// <summary>
    /// True only when the transfer has an id and a part, is accepting, and is not finishing.
    /// </summary>
    private static bool IsLive(SongTransferReceive? t) =>
        t is { TransferId: not 0, Part: not null } && t.Accepting && !t.Finishing;

    /// <summary>1 個のバッファを判定→staging 追加 (Writer スレッド, gate 配下)。</summary>
    private StageResult StagePiece(SongTransferReceive t, ref SongTransferInbound.PieceMeta m, Span<byte> buffer, long nowUs)
    {
        // A piece counts as duplicate if it lies in the current staging run or is already set in
        // the committed bitmap.
        bool contained = (stagingLen > 0 && m.Piece >= stagingFirst && m.Piece - stagingFirst < stagingCount)
            || SongTransferBits.Get(received, m.Piece);
        // A new piece must extend the staging run exactly and fit. Example: with staging first 10
        // and count 3, only piece 13 can join; piece 20 returns NeedWrite so the run is flushed
        // first.
        if (!contained && stagingLen > 0 && (m.Piece != stagingFirst + stagingCount || stagingLen + m.Length > StagingBytes))
            return StageResult.NeedWrite; // 連続しない / 溢れる piece は staging を書き出してから

        // Any accepted or duplicate piece counts as activity for the idle timeout, and the first
        // piece turns a Queued transfer into Receiving.
        t.LastActivityUs = nowUs;
        if (t.Want.State == SongTransferReceiveState.Queued)
        {
            t.Want.State = SongTransferReceiveState.Receiving;
            t.Want.QueuePos = 0;
        }

        // ---- 統計 (seq の欠番を数える) ----
        if (!t.HasSeq)
        {
            // The first sequence number only sets the baseline; loss is counted from the second
            // onwards.
            t.HasSeq = true;
            t.MaxSeq = m.Seq;
            t.MaxSeqEcho = m.SendTime;
            t.MaxSeqRxUs = m.RxUs;
        }
        else if (m.Seq > t.MaxSeq)
        {
            // Example: MaxSeq 5 and a new seq 9 add a loss of 3. A seq at or below MaxSeq is taken
            // as reordered and leaves the counters alone.
            uint gap = m.Seq - t.MaxSeq - 1;
            if (gap > 0)
            {
                t.LossSeq += gap;
                t.GapPending = true; // 次の ACK が gap 機会で返る
            }
            t.MaxSeq = m.Seq;
            t.MaxSeqEcho = m.SendTime;
            t.MaxSeqRxUs = m.RxUs;
        }
        // Duplicates also count toward the next ACK, since they came from the sender too.
        t.PiecesSinceAck++;
        // 0 marks 'no unacked piece', so a receive time of 0 is stored as 1.
        if (t.FirstUnackedRxUs == 0) t.FirstUnackedRxUs = m.RxUs == 0 ? 1 : m.RxUs;

        if (contained)
        {
            t.Duplicates++;
            duplicates++;
            return StageResult.Duplicate;
        }

        // ---- HEAD 判定 (piece 0 の先頭で形式を検査する) ----
        if (m.Piece == 0 && !t.HeadChecked)
        {
            // The head is checked once, on the first piece 0 seen, against the Want's extension.
            t.HeadChecked = true;
            if (SharedAudioFormatSniff.CheckHead(t.Want.Info.Ext, buffer[..m.Length]) == SharedAudioSniff.Mismatch)
                return StageResult.FormatRejected;
        }

        // ---- staging へ連結 ----
        if (stagingLen == 0)
        {
            // The first staged piece fixes the file offset (piece index × 1100) and the owning
            // transfer of this run.
            stagingOffset = m.Piece * 1100L;
            stagingFirst = m.Piece;
            stagingCount = 0;
            stagingOwner = t;
        }
        // The bytes are copied, so the pool buffer can be returned right after staging.
        buffer[..m.Length].CopyTo(staging.AsSpan(stagingLen));
        stagingLen += m.Length;
        stagingCount++;
        return StageResult.Staged;
    }

    /// <summary>
    /// Called only after the staging run is on disk. It sets the run's bits, counting only newly
    /// set ones, then advances High and the cumulative point Cum.
    /// </summary>
    private void CommitStaging(SongTransferReceive t)
    {
        uint end = stagingFirst + stagingCount;
        for (uint piece = stagingFirst; piece < end; piece++)
            if (SongTransferBits.Set(received, piece))
                t.ReceivedCount++;
        if (end > t.High)
            t.High = end;
        // Cum is the first missing piece; it advances past every contiguous received piece.
        while (t.Cum < t.PieceCount && SongTransferBits.Get(received, t.Cum))
            t.Cum++;
        t.Want.PiecesReceived = t.ReceivedCount;
        DropStaging();
    }

    /// <summary>
    /// Resets only the lengths and owner; the buffer contents are overwritten by the next run.
    /// </summary>
    private void DropStaging()
    {
        stagingLen = 0;
        stagingCount = 0;
        stagingOwner = null;
    }

    /// <summary>
    /// Outcome of staging one piece: copied, already held, needs a flush first, or failed the head
    /// check.
    /// </summary>
    private enum StageResult : byte { Staged, Duplicate, NeedWrite, FormatRejected }

    /// <summary>
    /// Handles a file head that does not match the expected format. It marks the source as
    /// verify-failed, fails with a Failed Cancel and discards both the partial and the store data.
    /// </summary>
    private void RejectFormat(SongTransferReceive t, long nowUs)
    {
        formatRejects++;
        t.Want.VerifyResult = SongTransferVerifyResult.FormatMismatch;
        verifyFailed.Add((t.Peer.Key, t.Want.AudioId));
        DropStaging();
        Fail(t, nowUs, "format-mismatch", SongTransferReason.None, sendCancel: true,
            cancelReason: SongTransferReason.Failed, keepPartial: false);
        DropPartial(t.Want.AudioId, discardStore: true);
    }

    /// <summary>受信中の転送に即 ACK を送る。</summary>
    internal void SendAckNow(long nowUs)
    {
        lock (gate)
        {
            var a = active;
            // Sends only once a transfer id and a part exist, meaning the first Reply has been
            // accepted.
            if (a is { TransferId: not 0 } ok && ok.Part != null)
                SendAck(ok, nowUs);
        }
    }

    /// <summary>
    /// ACK 送出条件: AckNow / 未 ACK piece ≥ AckEveryPieces / 最初の未 ACK 受信から AckDelayMs /
    /// gap (前回の gap ACK から AckGapMinMs) / 最後の ACK 送信から AckIdleMs。
    /// </summary>
    private bool AckDue(SongTransferReceive t, long nowUs)
    {
        // The conditions are checked in order, and any one true condition makes an ACK due.
        if (t.AckNow) return true;
        if (t.PiecesSinceAck >= opt.AckEveryPieces) return true;
        if (t.PiecesSinceAck > 0 && nowUs - t.FirstUnackedRxUs >= opt.AckDelayMs * 1000L) return true;
        if (t.GapPending && nowUs - t.LastGapAckUs >= opt.AckGapMinMs * 1000L) return true;
        // Idle fallback: an ACK is sent at least every AckIdleMs even when nothing new has
        // arrived.
        return nowUs - t.LastAckSentUs >= opt.AckIdleMs * 1000L;
    }

    private void SendAck(SongTransferReceive t, long nowUs)
    {
        var pool = inbound.Pool;
        // The window starts as the free pool buffers and is clamped to 0..512 below.
        int win = pool.FreeCount;
        ushort flags = 0;
        var q = inbound.PieceQueue;
        // Example: pool of 256 with 130 queued means 260 ≥ 256, so flag 2 is set and a free count
        // of 100 becomes a window of 50.
        if (q != null && q.ApproxCount * 2 >= pool.Count) { flags |= 2; win /= 2; } // 受信キューの予約不足
        if (audioTrouble) flags |= 1; // ローカル音声異常

        // AckDelayUs is the time since the highest seq arrived, clamped to the uint range and 0
        // before any seq is seen.
        var ack = new SongTransferAck
        {
            TransferId = t.TransferId,
            AckSeq = t.MaxSeq,
            EchoTimeUs = t.MaxSeqEcho,
            AckDelayUs = t.HasSeq
                ? (uint)Math.Clamp(nowUs - t.MaxSeqRxUs, 0L, uint.MaxValue)
                : 0u,
            CumPiece = t.Cum,
            HighPiece = t.High,
            LossSeq = t.LossSeq,
            Window = (ushort)Math.Clamp(win, 0, 512),
            XFlags = flags,
        };
        // bitmap: 幅 512 piece。bit0 = Cum から。
        var received = this.received;
        // Eight 64-bit words give a 512-piece bitmap that starts at Cum, so bit 0 is piece Cum.
        // Reads past PieceCount are bounded by the piece count passed in.
        for (int i = 0; i < 8; i++)
        {
            ulong v = SongTransferBits.Read64(received, t.Cum + (uint)(i * 64), t.PieceCount);
            BinaryPrimitives.WriteUInt64LittleEndian(bitmapBuf.AsSpan(i * 8), v);
        }
        int n = SongTransferWire.WriteAck(ackBuf, in ack, bitmapBuf);
        if (n > 0)
        {
            link.TrySend(t.Peer, ackBuf.AsSpan(0, n));
            acksSent++;
        }
        // Counters reset even if the ACK could not be encoded, so the next ACK waits for new
        // conditions.
        t.LastAckSentUs = nowUs;
        t.AckNow = false;
        t.PiecesSinceAck = 0;
        t.FirstUnackedRxUs = 0;
        if (t.GapPending)
        {
            t.GapPending = false;
            t.LastGapAckUs = nowUs;
        }
    }

    /// <summary>
    /// Maps reason codes to the text used in error strings; any other value gives "unknown".
    /// </summary>
    internal static string ReasonName(SongTransferReason r) => r switch
    {
        SongTransferReason.NotOffered => "not-offered",
        SongTransferReason.SettingOff => "setting-off",
        SongTransferReason.CapabilityMissing => "capability-missing",
        SongTransferReason.FileChanged => "file-changed",
        SongTransferReason.TooLarge => "too-large",
        SongTransferReason.Busy => "busy",
        SongTransferReason.RateLimited => "rate-limited",
        SongTransferReason.NotWanted => "not-wanted",
        SongTransferReason.Left => "left",
        SongTransferReason.Disk => "disk",
        SongTransferReason.Failed => "failed",
        _ => "unknown",
    };

    // ==================== 内部型 ====================

    /// <summary>中断転送の残留 (再開時に Request の Have として送る)。</summary>
    private sealed class ReceivePartial
    {
        /// <summary>
        /// Run-length ranges of received pieces, in ascending order as SavePartial builds them.
        /// </summary>
        public List<SongTransferRange> Ranges = new();
        public uint PieceCount;
        public long ByteSize;
        public uint Pieces;
        /// <summary>0 = いま参加中。非 0 = 猶予起点。</summary>
        public long LeftRoomAtUs;
    }

    /// <summary>sender ごとの最新 Offer。</summary>
    private sealed class OfferSeen
    {
        public uint Rev;
        public int Count;
        public long AtUs;
        /// <summary>
        /// Fixed at four entries, matching offerBuf; Count says how many are current.
        /// </summary>
        public readonly SongTransferOfferEntry[] Entries = new SongTransferOfferEntry[4];
    }

    /// <summary>
    /// A Cancel or Done message resent on the options' schedule. Sent is the number of schedule
    /// steps already sent, counted from StartUs.
    /// </summary>
    private struct Repeat
    {
        public SongTransferPeer Peer;
        public SongTransferKind Kind; // Cancel or Done
        public uint TransferId;
        public byte Code;             // SongTransferReason / SongTransferDoneResult
        public SongId256 AudioId;
        public long StartUs;
        public int Sent;
    }
}
