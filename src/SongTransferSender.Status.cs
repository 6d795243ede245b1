namespace PribeZa;

// The sender's status for the diagnostics (the MCP song transfer status): live and recently
// finished transfers, the offers, cumulative counters and a summary. Counted from the sender's
// own Started / Closed events.
public sealed partial class SongTransferSender
{
    private const int FinishedKeep = 16;
    private readonly List<SongTransferSendStatus> finished = new();
    private long startedCount, completedCount, cancelledCount, failedCount, closedPieces, closedRetransmits;

    private void CountEvent(SongTransferEventKind kind, Tx t)
    {
        if (kind == SongTransferEventKind.Started) { startedCount++; return; }
        if (kind != SongTransferEventKind.Closed) return;
        switch (t.Outcome)
        {
            case SongTransferOutcome.Done: completedCount++; break;
            case SongTransferOutcome.Cancelled: cancelledCount++; break;
            default: failedCount++; break;
        }
        closedPieces += t.PiecesSent;
        closedRetransmits += t.Retransmits;
        if (finished.Count == FinishedKeep) finished.RemoveAt(0);
        finished.Add(Status(t));
    }

    /// <summary>Fills the live transfers (queued ones with their queue position) and the recently finished ones.</summary>
    public void GetStatus(List<SongTransferSendStatus> live, List<SongTransferSendStatus> done)
    {
        lock (gate)
        {
            int concurrent = transfers.Count(x => x.Lane >= 0);
            foreach (var t in transfers)
                live.Add(Status(t) with { QueuePos = t.Lane >= 0 ? 0 : QueuePosition(t), Concurrent = concurrent });
            done.AddRange(finished);
        }
    }

    public void GetOffers(List<(SongTransferSlot Slot, string AudioId, string Ext, long ByteSize)> dst)
    {
        lock (gate)
        {
            foreach (var o in offers)
                dst.Add((o.Entry.Slot, o.AudioId.ShortHex(8), o.Entry.Ext, o.Entry.ByteSize));
        }
    }

    /// <summary>(started, completed, cancelled, failed, pieces sent, retransmits) since the sender was made.</summary>
    public (long Started, long Completed, long Cancelled, long Failed, long Pieces, long Retransmits) Counters
    {
        get
        {
            lock (gate)
            {
                return (startedCount, completedCount, cancelledCount, failedCount,
                    closedPieces + transfers.Sum(t => t.PiecesSent), closedRetransmits + transfers.Sum(t => t.Retransmits));
            }
        }
    }

    /// <summary>
    /// Who the offers go to, the peers that finished a transfer, and whether an offer switched off
    /// is still being withdrawn (its empty offer burst not yet all sent).
    /// </summary>
    public (string[] Recipients, string[] DonePeers, bool Withdrawing) GetOfferAudience(long nowUs)
    {
        lock (gate)
        {
            var recipientKeys = recipients.Select(p => p.Key).ToArray();
            var donePeers = finished.Where(f => f.Outcome == SongTransferOutcome.Done).Select(f => f.Peer).Distinct().ToArray();
            bool withdrawing = (!enabled || offers.Count == 0) && offerBurstSent < opt.OfferBurstMs.Length && recipients.Count > 0;
            return (recipientKeys, donePeers, withdrawing);
        }
    }

    public void GetSendSummary(out SongTransferSendSummary summary)
    {
        lock (gate)
        {
            long remaining = 0, acked = 0;
            foreach (var t in transfers)
            {
                long got = Math.Min(t.ByteSize, (long)t.AckedCount * SongTransferProtocol.PieceSize);
                acked += got;
                remaining += t.ByteSize - got;
            }
            summary = new SongTransferSendSummary(
                transfers.Select(t => t.Peer).Distinct().Count(),
                transfers.Count(t => t.State == SongTransferSendState.Sending),
                transfers.Count(t => t.Lane < 0),
                transfers.Count(t => t.State == SongTransferSendState.Stalled),
                remaining,
                transfers.Any(t => string.Equals(t.Offer.Entry.Ext, ".wav", StringComparison.OrdinalIgnoreCase)),
                acked);
        }
    }

    /// <summary>Memory the live transfers hold for their per-piece send times and ack bits.</summary>
    public long LaneAllocationBytes
    {
        get { lock (gate) return transfers.Sum(t => t.SentUs.LongLength * sizeof(long) + SongTransferBits.WordsFor(t.PieceCount) * sizeof(ulong)); }
    }

    /// <summary>This sender sends no separate keepalives: its offers repeat every OfferIntervalMs instead.</summary>
    public long KeepalivesSent => 0;
}
