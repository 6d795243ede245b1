/*
 * Runs the sending side of song transfer, with nearly all state held under one lock, gate. A
 * request either rejoins the existing transfer for that peer and song, is declined with a reason,
 * or creates a Tx that AssignLanes moves into a free lane by opening the file; transfers without a
 * lane wait in list order. Pump reads and sends pieces per lane within a byte credit drawn from
 * the rate control, HandleAck marks arrivals and queues losses for resend, and Tick sends offers,
 * retimes and expires transfers, then fills freed lanes. Close is the only place a transfer leaves
 * the list, and each start and close is pushed into a fixed event ring that ReadEvents replays by
 * serial.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace PribeZa;

/// <summary>
/// The sending side of song transfer: advertises the offered songs to the recipients, answers
/// requests (accepting up to <see cref="SongTransferOptions.MaxLanes"/> transfers at once and
/// queueing the rest), sends the pieces paced by the rate control, learns from acks what arrived,
/// sends again what was lost, and closes a transfer on the receiver's Done or Cancel.
/// </summary>
public sealed partial class SongTransferSender
{
    /// <summary>
    /// Must stay a power of two, because serials map to slots with serial &amp; (EventRingSize -
    /// 1).
    /// </summary>
    public const int EventRingSize = 64;

    private readonly ISongTransferLink link;
    private readonly ISongTransferRateControl rate;
    private readonly SongTransferOptions opt;
    private readonly object gate = new();
    private readonly List<SongTransferOffer> offers = new();
    private readonly List<SongTransferPeer> recipients = new();
    private readonly List<Tx> transfers = new();
    /// <summary>
    /// Slot i holds the Tx that owns lane i, or null when the lane is free; the index is the lane
    /// number passed to the rate control.
    /// </summary>
    private readonly Tx?[] lanes;
    private readonly SongTransferSendEvent[] events = new SongTransferSendEvent[EventRingSize];
    /// <summary>
    /// One scratch datagram shared by every send; it is only written while gate is held.
    /// </summary>
    private readonly byte[] buf = new byte[SongTransferProtocol.MaxDatagramBytes];
    /// <summary>
    /// Receives the Have ranges parsed from a request; HandleRequest uses only its first HaveCount
    /// entries.
    /// </summary>
    private readonly SongTransferRange[] haveBuf = new SongTransferRange[SongTransferProtocol.MaxHaveRanges];
    private AutoResetEvent? prefetchSignal, pacerSignal;
    private bool enabled;
    /// <summary>
    /// Goes up by one on each offer change and is carried in every offer frame.
    /// </summary>
    private uint offerRev;
    private long offerChangedUs, lastOfferUs;
    /// <summary>
    /// How many steps of the OfferBurstMs schedule have gone out since the last change.
    /// </summary>
    private int offerBurstSent;
    private uint sendSeq;
    private long eventSerial;

    public SongTransferSender(ISongTransferLink link, ISongTransferRateControl rate, SongTransferOptions opt)
    {
        this.link = link;
        this.rate = rate;
        this.opt = opt;
        // At least one lane, even if MaxLanes is zero or negative.
        lanes = new Tx?[Math.Max(1, opt.MaxLanes)];
    }

    public bool Enabled { get { lock (gate) return enabled; } }
    /// <summary>
    /// Readable without the lock, because PushEvent fills the slot first and then publishes the
    /// serial with Volatile.Write.
    /// </summary>
    public long EventSerial => Volatile.Read(ref eventSerial);

    public void SetEnabled(bool on, long nowUs)
    {
        lock (gate)
        {
            // Setting the same value again does not restart the offer burst.
            if (enabled == on) return;
            enabled = on;
            OffersChanged(nowUs);
        }
    }

    public void SetOffers(IReadOnlyList<SongTransferOffer> list, long nowUs)
    {
        lock (gate)
        {
            offers.Clear();
            // Entries past MaxOfferEntries are dropped, and the rest keep their order.
            foreach (var o in list)
                if (offers.Count < SongTransferProtocol.MaxOfferEntries) offers.Add(o);
            OffersChanged(nowUs);
        }
    }

    public void SetOfferRecipients(IEnumerable<SongTransferPeer> peers)
    {
        lock (gate)
        {
            recipients.Clear();
            recipients.AddRange(peers);
            // Restarts the burst so the new set of recipients hears the offers again; the burst is
            // timed from the last offer change, not from now.
            offerBurstSent = 0;
        }
    }

    /// <summary>Leaving the room cancels every transfer and forgets the recipients.</summary>
    public void NoteLeftRoom(long nowUs)
    {
        lock (gate)
        {
            // Walks backwards because Close removes the transfer from the list.
            for (int i = transfers.Count - 1; i >= 0; i--)
                Close(transfers[i], SongTransferOutcome.Cancelled, SongTransferReason.Left, nowUs, sendCancel: true);
            recipients.Clear();
        }
    }

    public void ForgetPeer(SongTransferPeer peer)
    {
        lock (gate)
        {
            // No cancel goes out because the peer is being forgotten; the time comes from the
            // clock, since no nowUs is passed in.
            long now = SongTransferClock.NowUs;
            for (int i = transfers.Count - 1; i >= 0; i--)
                if (ReferenceEquals(transfers[i].Peer, peer))
                    Close(transfers[i], SongTransferOutcome.Cancelled, SongTransferReason.Left, now, sendCancel: false);
            recipients.Remove(peer);
        }
    }

    public bool OwnsTransfer(SongTransferPeer peer, uint transferId, in SongId256 audioId)
    {
        lock (gate) return Find(peer, transferId, audioId) != null;
    }

    internal void AttachSignals(AutoResetEvent prefetch, AutoResetEvent pacer)
    {
        prefetchSignal = prefetch;
        pacerSignal = pacer;
    }

    /// <summary>Pieces are read when they are sent, so there is nothing to read ahead.</summary>
    public int ServicePrefetch() => 0;

    /// <summary>Reads the send events after cursor; returns how many fell out of the ring unread.</summary>
    public int ReadEvents(ref long cursor, List<SongTransferSendEvent> dst)
    {
        // Example: with cursor 10 and serial 100 the ring still holds 37..100, so 26 events are
        // reported as skipped, 64 are added and cursor becomes 100.
        lock (gate)
        {
            long hi = eventSerial;
            long next = cursor + 1;
            long first = Math.Max(1L, hi - EventRingSize + 1L);
            int skipped = 0;
            if (next < first) { skipped = (int)Math.Min(int.MaxValue, first - next); next = first; }
            for (long p = next; p <= hi; p++) dst.Add(events[p & (EventRingSize - 1)]);
            if (hi > cursor) cursor = hi;
            return skipped;
        }
    }

    // ==================== control ====================

    internal void HandleControl(SongTransferPeer peer, in SongTransferHeader h, ReadOnlySpan<byte> d, long rxUs, long nowUs)
    {
        lock (gate)
        {
            switch (h.Kind)
            {
                // The when clauses drop frames that fail to parse, and other kinds fall through
                // without effect.
                case SongTransferKind.Request when SongTransferWire.TryReadRequest(d, out var r, haveBuf):
                    HandleRequest(peer, in r, haveBuf.AsSpan(0, r.HaveCount), nowUs);
                    break;
                case SongTransferKind.Done when SongTransferWire.TryReadCancelOrDone(d, out _, out var done):
                    // A receiver's Done closes the transfer as Done only with the Verified code;
                    // any other code closes it as Failed.
                    if (Find(peer, done.TransferId, done.AudioId) is { } t)
                        Close(t, (SongTransferDoneResult)done.Code == SongTransferDoneResult.Verified
                            ? SongTransferOutcome.Done : SongTransferOutcome.Failed, SongTransferReason.None, nowUs, sendCancel: false);
                    break;
                case SongTransferKind.Cancel when SongTransferWire.TryReadCancelOrDone(d, out _, out var c):
                    if (Find(peer, c.TransferId, c.AudioId) is { } tc)
                        Close(tc, SongTransferOutcome.Cancelled, (SongTransferReason)c.Code, nowUs, sendCancel: false);
                    break;
            }
        }
    }

    private void HandleRequest(SongTransferPeer peer, in SongTransferRequest r, ReadOnlySpan<SongTransferRange> have, long nowUs)
    {
        var audioId = r.AudioId;
        // Transfers are matched by peer and song, so one peer never holds two transfers for the
        // same song.
        var t = transfers.Find(x => ReferenceEquals(x.Peer, peer) && x.AudioId == audioId);
        if (t != null)
        {
            // A repeated request (lost reply, queued poll or a fresh request without Have) gets the
            // same transfer again.
            t.ReqId = r.ReqId;
            t.LastRequestUs = nowUs;
            ApplyHave(t, have);
            Reply(t, nowUs);
            return;
        }
        var decline = SongTransferReason.None;
        SongTransferOffer? offer = null;
        // The checks run in order and the first that fails gives the reason: sender off, song not
        // offered, size or file changed, file too large, or the peer's transfer limit reached.
        if (!enabled) decline = SongTransferReason.SettingOff;
        else if ((offer = offers.Find(o => o.AudioId == audioId)) == null) decline = SongTransferReason.NotOffered;
        else if (offer.Entry.ByteSize != r.ByteSize || !Unchanged(offer)) decline = SongTransferReason.FileChanged;
        else if (offer.Entry.ByteSize > SongTransferProtocol.MaxFileBytes) decline = SongTransferReason.TooLarge;
        else if (transfers.Count(x => ReferenceEquals(x.Peer, peer)) >= opt.MaxTransfersPerPeer) decline = SongTransferReason.Busy;
        if (decline != SongTransferReason.None)
        {
            // A decline carries TransferId 0, which NewTransferId never hands out, and no state is
            // kept for it.
            var no = new SongTransferReply
            {
                Version = SongTransferProtocol.Version, TransferId = 0, ReqId = r.ReqId,
                Result = SongTransferReplyResult.Declined, Reason = decline, AudioId = r.AudioId, Ext = "",
            };
            int n = SongTransferWire.WriteReply(buf, in no);
            if (n > 0) link.TrySend(peer, buf.AsSpan(0, n));
            return;
        }
        // The new transfer is added at the end and so queues behind earlier ones; AssignLanes runs
        // before Reply, so the reply can already say Accepted.
        t = new Tx(peer, offer!, NewTransferId(), r.ReqId, nowUs, opt);
        ApplyHave(t, have);
        transfers.Add(t);
        AssignLanes(nowUs);
        Reply(t, nowUs);
    }

    private static bool Unchanged(SongTransferOffer o)
    {
        // A file counts as unchanged only if its last write time and length still match what the
        // offer recorded; any I/O error counts as changed.
        try { return File.GetLastWriteTimeUtc(o.Path) == o.LastWriteUtc && new FileInfo(o.Path).Length == o.Entry.ByteSize; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }

    private void Reply(Tx t, long nowUs)
    {
        var e = t.Offer.Entry;
        // Accepted once the transfer holds a lane, otherwise Queued with its position; ReqId
        // echoes the latest request.
        var reply = new SongTransferReply
        {
            Version = SongTransferProtocol.Version, TransferId = t.TransferId, ReqId = t.ReqId,
            Result = t.Lane >= 0 ? SongTransferReplyResult.Accepted : SongTransferReplyResult.Queued,
            PieceSize = SongTransferProtocol.PieceSize, PieceCount = t.PieceCount,
            QueuePos = t.Lane >= 0 ? 0u : (uint)QueuePosition(t), ByteSize = e.ByteSize,
            AudioId = e.AudioId, SoundId = e.SoundId, Retention = e.Retention, Encoding = e.Encoding, Ext = e.Ext,
        };
        int n = SongTransferWire.WriteReply(buf, in reply);
        if (n > 0) link.TrySend(t.Peer, buf.AsSpan(0, n));
    }

    private int QueuePosition(Tx t)
    {
        // Gives the one-based position among queued transfers in list order: with transfers [lane,
        // queued A, lane, queued B], B gets 2.
        int pos = 0;
        foreach (var x in transfers)
        {
            if (x.Lane < 0) pos++;
            if (ReferenceEquals(x, t)) break;
        }
        return pos;
    }

    /// <summary>Pieces the receiver says it already holds count as acked.</summary>
    private static void ApplyHave(Tx t, ReadOnlySpan<SongTransferRange> have)
    {
        foreach (var rg in have)
        {
            // The sum is taken in ulong so Start + Count cannot wrap, and is then clipped to
            // PieceCount.
            uint end = (uint)Math.Min((ulong)rg.Start + rg.Count, t.PieceCount);
            for (uint p = rg.Start; p < end; p++) t.MarkAcked(p);
        }
        t.AdvanceCum();
        // Keeps new sending from starting inside the prefix the receiver already holds.
        if (t.NextNew < t.Cum) t.NextNew = t.Cum;
    }

    private void AssignLanes(long nowUs)
    {
        foreach (var t in transfers)
        {
            if (t.Lane >= 0) continue;
            // Stops at the first queued transfer that finds no free lane, so lanes are given out
            // in list order.
            int free = Array.IndexOf(lanes, null);
            if (free < 0) return;
            try
            {
                t.File = File.OpenHandle(t.Offer.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Close removed t from the list this foreach walks, so the loop must not go on;
                // the recursive call starts a fresh pass over the queued transfers that remain.
                Close(t, SongTransferOutcome.Failed, SongTransferReason.FileChanged, nowUs, sendCancel: true);
                AssignLanes(nowUs);
                return;
            }
            lanes[free] = t;
            t.Lane = free;
            t.State = SongTransferSendState.Sending;
            // Stored as 1 when nowUs is 0, so a started transfer never shows a start time of 0.
            t.StartUs = nowUs == 0 ? 1 : nowUs;
            t.LastAckUs = nowUs;
            t.LastPumpUs = nowUs;
            rate.OnStart(free, t.Peer, t.Offer.Entry.Slot, nowUs);
            PushEvent(SongTransferEventKind.Started, t);
            pacerSignal?.Set();
        }
    }

    // ==================== acks ====================

    internal void HandleAck(SongTransferPeer peer, ReadOnlySpan<byte> d, long rxUs)
    {
        // Parsing happens before taking the lock; an ack with no matching transfer in a lane is
        // ignored.
        if (!SongTransferWire.TryReadAck(d, out var a)) return;
        var bitmap = SongTransferWire.AckBitmap(d);
        lock (gate)
        {
            var t = transfers.Find(x => ReferenceEquals(x.Peer, peer) && x.TransferId == a.TransferId && x.Lane >= 0);
            if (t is null) return;
            long nowUs = rxUs;
            // The echoed send time and the ack delay give the round trip (microseconds, wrapping at 2^32).
            uint rttRaw = (uint)nowUs - a.EchoTimeUs - a.AckDelayUs;
            long rtt = a.EchoTimeUs != 0 && rttRaw < 10_000_000 ? rttRaw : -1;
            if (rtt >= 0)
            {
                // Smoothed RTT moves an eighth of the way toward each sample, and the first sample
                // is taken as it is; the RTO is twice the smoothed RTT, clamped to the configured
                // range.
                t.SrttUs = t.SrttUs == 0 ? rtt : (7 * t.SrttUs + rtt) / 8;
                t.RtoUs = Math.Clamp(2 * t.SrttUs, opt.MinRtoMs * 1000L, opt.MaxRtoMs * 1000L);
            }
            uint before = t.AckedCount;
            // Every piece below CumPiece is held by the receiver.
            for (uint p = t.Cum; p < Math.Min(a.CumPiece, t.PieceCount); p++) t.MarkAcked(p);
            for (int i = 0; i < SongTransferProtocol.AckBitmapPieces; i++)
            {
                uint p = a.CumPiece + (uint)i;
                if (p >= t.PieceCount) break;
                // Bit i, found in byte i / 8 with the least significant bit first, stands for
                // piece CumPiece + i.
                if ((bitmap[i >> 3] & (1 << (i & 7))) != 0) t.MarkAcked(p);
            }
            t.AdvanceCum();
            // Pieces below the highest the receiver holds that are still missing after a round trip
            // were lost: send them again.
            long lossAgeUs = Math.Max(t.SrttUs, opt.MinRtoMs * 1000L);
            // Only pieces below HighPiece that were already sent are candidates, and a piece
            // already waiting in Resend is not queued twice.
            for (uint p = t.Cum; p < Math.Min(a.HighPiece, t.NextNew); p++)
                if (!t.IsAcked(p) && t.SentUs[p] != 0 && nowUs - t.SentUs[p] >= lossAgeUs && !t.Resend.Contains(p))
                    t.Resend.Enqueue(p);
            // A zero window in the ack keeps the previous window.
            if (a.Window > 0) t.Window = a.Window;
            t.LastAckUs = nowUs;
            int newly = (int)(t.AckedCount - before);
            var sample = new SongTransferAckSample(nowUs, rtt, t.SrttUs, newly, a.LossSeq, t.PiecesSent, a.XFlags, a.Window, a.AckSeq);
            rate.OnAck(t.Lane, in sample);
            // AllAckedUs is set once, on the first ack that completes the transfer; Tick then
            // waits DoneWaitMs for the receiver's Done.
            if (t.AckedCount >= t.PieceCount && t.State != SongTransferSendState.AllAcked)
            {
                t.State = SongTransferSendState.AllAcked;
                t.AllAckedUs = nowUs;
            }
        }
    }

    // ==================== sending ====================

    /// <summary>Sends the pieces the rate allows now; returns how many went out.</summary>
    public int Pump(long nowUs)
    {
        int total = 0;
        lock (gate)
        {
            foreach (var t in lanes)
            {
                // Only lanes that are sending or stalled are pumped, so an all-acked lane sends
                // nothing more.
                if (t is null || t.State is not (SongTransferSendState.Sending or SongTransferSendState.Stalled)) continue;
                long bps = rate.GetRateBps(t.Lane, nowUs);
                long elapsed = Math.Max(0, nowUs - t.LastPumpUs);
                t.LastPumpUs = nowUs;
                // bps is bits per second and elapsed is microseconds, so credit grows in bytes:
                // 8,000,000 bps over 1,000 µs adds 1,000 bytes. Credit is capped at 64 datagrams
                // so a long pause does not release a large burst.
                t.Credit = Math.Min(t.Credit + bps * elapsed / 8_000_000, 64L * SongTransferProtocol.PieceDatagramBytes);
                // With no rate the credit is dropped, so sending later resumes from zero credit.
                if (bps <= 0) { t.Credit = 0; continue; }
                // The first piece of a transfer may go out before any credit builds up, as long as
                // nothing else went out in this call; credit can then drop below zero.
                while (t.Credit >= SongTransferProtocol.PieceDatagramBytes || total == 0 && t.PiecesSent == 0)
                {
                    if (!NextPiece(t, out uint piece, out bool again)) break;
                    int len = SongTransferProtocol.PieceLength(t.ByteSize, t.PieceCount, piece);
                    var data = buf.AsSpan(SongTransferProtocol.PieceHeaderBytes, len);
                    // A short read means the file no longer holds the offered bytes, so the
                    // transfer is closed.
                    if (RandomAccess.Read(t.File!, data, (long)piece * SongTransferProtocol.PieceSize) != len)
                    {
                        Close(t, SongTransferOutcome.Failed, SongTransferReason.FileChanged, nowUs, sendCancel: true);
                        break;
                    }
                    // The header goes in front of the data already read into buf; the send time is
                    // the low 32 bits of nowUs, which the ack echoes back for the RTT.
                    SongTransferWire.WritePieceHeader(buf, SongTransferProtocol.Version, t.TransferId, again,
                        piece, ++sendSeq, (uint)nowUs);
                    var result = link.TrySend(t.Peer, buf.AsSpan(0, SongTransferProtocol.PieceHeaderBytes + len));
                    rate.OnSendResult(t.Lane, result, nowUs);
                    // Credit is charged for every attempt, whether or not the piece was sent.
                    t.Credit -= SongTransferProtocol.PieceDatagramBytes;
                    switch (result)
                    {
                        case SongTransferSendResult.Sent:
                            t.PiecesSent++;
                            if (again) t.Retransmits++; else t.NewPiecesSent++;
                            // Stored as 1 when nowUs is 0, because 0 marks a piece never sent,
                            // which loss detection skips.
                            t.SentUs[piece] = nowUs == 0 ? 1 : nowUs;
                            total++;
                            break;
                        case SongTransferSendResult.NoTarget: t.NoTarget++; t.Resend.Enqueue(piece); break;
                        case SongTransferSendResult.Undecided: t.Undecided++; t.Resend.Enqueue(piece); break;
                        default: t.SendFailures++; t.Resend.Enqueue(piece); break;
                    }
                    // Any result other than Sent requeues the piece and ends this lane's turn; a
                    // later pump retries it.
                    if (result != SongTransferSendResult.Sent) break;
                }
            }
        }
        return total;
    }

    /// <summary>Lost pieces first, then new ones while the receiver's window has room.</summary>
    private static bool NextPiece(Tx t, out uint piece, out bool again)
    {
        // Resends whose pieces were acked in the meantime are dropped here.
        while (t.Resend.Count > 0)
        {
            piece = t.Resend.Dequeue();
            if (!t.IsAcked(piece)) { again = true; return true; }
        }
        again = false;
        while (t.NextNew < t.PieceCount && t.IsAcked(t.NextNew)) t.NextNew++;
        // New pieces stay within Window of Cum: with Cum 10 and Window 32, pieces up to 41 may be
        // sent.
        if (t.NextNew < t.PieceCount && t.NextNew - t.Cum < (uint)Math.Max(1, t.Window))
        {
            piece = t.NextNew++;
            return true;
        }
        piece = 0;
        return false;
    }

    // ==================== tick ====================

    public void Tick(long nowUs)
    {
        lock (gate)
        {
            SendOffers(nowUs);
            // Reverse order keeps the indexes valid when a close removes the current entry.
            for (int i = transfers.Count - 1; i >= 0; i--)
            {
                var t = transfers[i];
                // Time since the last ack, or since the lane started if no ack came after that.
                long quiet = nowUs - Math.Max(t.LastAckUs, t.StartUs);
                if (t.Lane < 0)
                {
                    // A queued transfer the receiver stopped polling for is dropped.
                    if (nowUs - t.LastRequestUs >= opt.SenderKeepMs * 1000L)
                        Close(t, SongTransferOutcome.Expired, SongTransferReason.None, nowUs, sendCancel: false);
                    continue;
                }
                if (t.State == SongTransferSendState.AllAcked)
                {
                    // Everything arrived: wait a while for the receiver's Done, then count it as done.
                    if (nowUs - t.AllAckedUs >= opt.DoneWaitMs * 1000L)
                        Close(t, SongTransferOutcome.Done, SongTransferReason.None, nowUs, sendCancel: false);
                    continue;
                }
                if (quiet >= opt.SenderKeepMs * 1000L)
                {
                    // A lane silent for SenderKeepMs sends a Cancel, while a queued transfer that
                    // expires does not, since its receiver already stopped polling.
                    Close(t, SongTransferOutcome.Expired, SongTransferReason.None, nowUs, sendCancel: true);
                    continue;
                }
                // Stalled only changes the reported state; Pump still sends for stalled lanes.
                t.State = quiet >= opt.StallMs * 1000L ? SongTransferSendState.Stalled : SongTransferSendState.Sending;
                // No ack for a retransmission timeout: send the unacked pieces again.
                if (quiet >= t.RtoUs && nowUs - t.LastRtoUs >= t.RtoUs && t.NextNew > t.Cum)
                {
                    // Fires at most once per RTO and requeues every unacked piece from Cum up to
                    // NextNew.
                    t.LastRtoUs = nowUs;
                    for (uint p = t.Cum; p < t.NextNew; p++)
                        if (!t.IsAcked(p) && !t.Resend.Contains(p)) t.Resend.Enqueue(p);
                }
            }
            // Lanes freed by the closes above are filled in the same tick.
            AssignLanes(nowUs);
        }
    }

    private void OffersChanged(long nowUs)
    {
        offerRev++;
        offerChangedUs = nowUs;
        offerBurstSent = 0;
    }

    /// <summary>Offers go out in a burst after each change, then every OfferIntervalMs.</summary>
    private void SendOffers(long nowUs)
    {
        if (recipients.Count == 0) return;
        var burst = opt.OfferBurstMs;
        // During the burst, each step is due once nowUs passes that step's offset from the last
        // change; after the burst, offers repeat every OfferIntervalMs only while the sender is
        // enabled and has offers.
        bool due = offerBurstSent < burst.Length
            ? nowUs - offerChangedUs >= burst[offerBurstSent] * 1000L
            : enabled && offers.Count > 0 && nowUs - lastOfferUs >= opt.OfferIntervalMs * 1000L;
        if (!due) return;
        if (offerBurstSent < burst.Length) offerBurstSent++;
        lastOfferUs = nowUs;
        // While the sender is off an empty list is sent, which withdraws the earlier offer.
        int n = WriteOffer(buf, offerRev, enabled ? offers : []);
        foreach (var p in recipients) link.TrySend(p, buf.AsSpan(0, n));
    }

    /// <summary>The offer frame, laid out as <see cref="SongTransferWire.TryReadOffer"/> reads it.</summary>
    internal static int WriteOffer(Span<byte> d, uint rev, IReadOnlyList<SongTransferOffer> list)
    {
        int count = Math.Min(list.Count, SongTransferProtocol.MaxOfferEntries);
        int need = SongTransferProtocol.OfferHeaderBytes + SongTransferProtocol.OfferEntryBytes * count;
        // The span is cut to the exact frame size and zeroed, so any byte not written, such as ext
        // padding and unset header bytes, goes out as 0.
        d = d[..need];
        d.Clear();
        d[0] = SongTransferProtocol.Magic;
        d[1] = SongTransferProtocol.Version;
        d[2] = (byte)SongTransferKind.Offer;
        BinaryPrimitives.WriteUInt32LittleEndian(d[8..], rev);
        d[12] = (byte)count;
        BinaryPrimitives.WriteUInt16LittleEndian(d[14..], SongTransferProtocol.OfferEntryBytes);
        for (int i = 0; i < count; i++)
        {
            var e = list[i].Entry;
            var o = d.Slice(SongTransferProtocol.OfferHeaderBytes + SongTransferProtocol.OfferEntryBytes * i, SongTransferProtocol.OfferEntryBytes);
            o[0] = (byte)e.Slot;
            o[1] = e.Retention;
            o[2] = e.Encoding;
            // An ext that IsValidExt rejects is sent as empty, and each char is written as one
            // byte.
            string ext = SongTransferWire.IsValidExt(e.Ext) ? e.Ext : "";
            o[3] = (byte)ext.Length;
            for (int k = 0; k < ext.Length; k++) o[4 + k] = (byte)ext[k];
            BinaryPrimitives.WriteInt64LittleEndian(o[16..], e.ByteSize);
            BinaryPrimitives.WriteInt64LittleEndian(o[24..], e.SoundBytes);
            e.AudioId.Write(o[32..]);
            e.SoundId.Write(o[64..]);
        }
        return need;
    }

    // ==================== closing and events ====================

    private void Close(Tx t, SongTransferOutcome outcome, SongTransferReason reason, long nowUs, bool sendCancel)
    {
        if (sendCancel)
        {
            // A cancel never carries reason None; it is sent as Failed instead.
            int n = SongTransferWire.WriteCancel(buf, t.TransferId, reason == SongTransferReason.None ? SongTransferReason.Failed : reason, t.AudioId);
            if (n > 0) link.TrySend(t.Peer, buf.AsSpan(0, n));
        }
        transfers.Remove(t);
        // Only a transfer that holds a lane tells the rate control to stop and frees its slot; a
        // queued transfer has neither.
        if (t.Lane >= 0)
        {
            rate.OnStop(t.Lane);
            lanes[t.Lane] = null;
        }
        t.File?.Dispose();
        t.File = null;
        // State and outcome are set before PushEvent, so the Closed event and the counters see the
        // final status.
        t.State = SongTransferSendState.Closed;
        t.Outcome = outcome;
        t.Reason = reason;
        t.EndUs = nowUs == 0 ? 1 : nowUs;
        PushEvent(SongTransferEventKind.Closed, t);
    }

    private void PushEvent(SongTransferEventKind kind, Tx t)
    {
        long serial = eventSerial + 1;
        // The slot is filled before the serial is published, so a reader that sees the new serial
        // finds its event; each slot is reused 64 serials later.
        events[serial & (EventRingSize - 1)] = new SongTransferSendEvent(serial, kind, Status(t),
            Path.GetFileName(t.Offer.Path));
        Volatile.Write(ref eventSerial, serial);
        CountEvent(kind, t);
    }

    private static SongTransferSendStatus Status(Tx t) => new(
        t.Peer.Key, t.TransferId, t.AudioId.ShortHex(8), t.Offer.Entry.Slot, t.State, t.Outcome, t.Reason,
        t.PieceCount, t.Cum, t.PiecesSent, t.NewPiecesSent, t.Retransmits, t.NoTarget, t.Undecided,
        t.SendFailures, t.SrttUs, t.RtoUs, t.Lane, t.Offer.Entry.Ext, t.ByteSize, t.StartUs, t.EndUs);

    private Tx? Find(SongTransferPeer peer, uint transferId, in SongId256 audioId)
    {
        // A transferId of 0 matches any transfer for this peer and song.
        foreach (var t in transfers)
            if (ReferenceEquals(t.Peer, peer) && t.AudioId == audioId && (transferId == 0 || t.TransferId == transferId))
                return t;
        return null;
    }

    private uint NewTransferId()
    {
        Span<byte> b = stackalloc byte[4];
        uint v;
        do
        {
            // Random, never 0 and never equal to a live transfer's id, because 0 is used for
            // declines and as a wildcard in Find.
            RandomNumberGenerator.Fill(b);
            v = BinaryPrimitives.ReadUInt32LittleEndian(b);
        } while (v == 0 || transfers.Exists(t => t.TransferId == v));
        return v;
    }

    /// <summary>One transfer to one peer.</summary>
    private sealed class Tx
    {
        public Tx(SongTransferPeer peer, SongTransferOffer offer, uint transferId, uint reqId, long nowUs, SongTransferOptions opt)
        {
            Peer = peer;
            Offer = offer;
            TransferId = transferId;
            ReqId = reqId;
            ByteSize = offer.Entry.ByteSize;
            PieceCount = (uint)SongTransferProtocol.PieceCountFor(ByteSize);
            acked = new ulong[SongTransferBits.WordsFor(PieceCount)];
            SentUs = new long[PieceCount];
            Window = opt.InitialPeerWindow;
            RtoUs = opt.InitialRtoMs * 1000L;
            LastRequestUs = nowUs;
        }

        /// <summary>
        /// One bit per piece; a set bit is a piece the receiver holds.
        /// </summary>
        private readonly ulong[] acked;
        public readonly SongTransferPeer Peer;
        public readonly SongTransferOffer Offer;
        public readonly uint TransferId;
        public readonly uint PieceCount;
        public readonly long ByteSize;
        /// <summary>
        /// Last send time of each piece in microseconds; 0 means the piece has not been sent yet.
        /// </summary>
        public readonly long[] SentUs;
        public readonly Queue<uint> Resend = new();
        public SongId256 AudioId => Offer.AudioId;
        public uint ReqId;
        public int Lane = -1;
        public SafeFileHandle? File;
        public SongTransferSendState State = SongTransferSendState.Queued;
        public SongTransferOutcome Outcome;
        public SongTransferReason Reason;
        /// <summary>
        /// Cum is the first piece not yet acked, NextNew is the next piece to try as new, and
        /// AckedCount is the number of set ack bits.
        /// </summary>
        public uint Cum, NextNew, AckedCount;
        public int Window;
        /// <summary>
        /// Credit is the byte allowance that Pump spends one datagram at a time.
        /// </summary>
        public long Credit, LastPumpUs, LastAckUs, LastRtoUs, LastRequestUs, AllAckedUs, StartUs, EndUs;
        public long SrttUs, RtoUs;
        public long PiecesSent, NewPiecesSent, Retransmits, NoTarget, Undecided, SendFailures;

        public bool IsAcked(uint p) => SongTransferBits.Get(acked, p);
        /// <summary>
        /// Indexes at or past PieceCount are ignored, and AckedCount grows only when Set returns
        /// true.
        /// </summary>
        public void MarkAcked(uint p) { if (p < PieceCount && SongTransferBits.Set(acked, p)) AckedCount++; }
        public void AdvanceCum() { while (Cum < PieceCount && IsAcked(Cum)) Cum++; }
    }
}
