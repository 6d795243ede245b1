/*
 * Sorts each incoming song-transfer datagram on the network thread and hands it to the thread that
 * handles it, without doing that work itself. A piece is checked against the one registered
 * receive, copied into a pooled buffer, described in the Meta slot with the same index and queued
 * by that index for the writer. Acks and every other valid kind are copied whole into one of two
 * bounded rings that the pacer and control threads drain. Each hand-off sets the matching signal,
 * and each rejection only raises a counter that Counters reads atomically.
 */
using System.Threading;

namespace PribeZa;

/// <summary>Counts of what the inbound side of song transfer saw, for diagnostics.</summary>
public readonly record struct SongTransferInboundCounters(
    long Datagrams, long Pieces, long PiecesQueued, long Unsolicited, long OutOfRange, long BadLength,
    long PoolEmpty, long TooLarge, long Malformed, long BadVersion, long UnknownKind,
    long AcksQueued, long AckRingFull, long ControlQueued, long ControlRingFull);

/// <summary>
/// One receive in progress (the receiver's state for the want it is fetching). Owned by the
/// receiver's gate; the inbound side reads only Peer, TransferId, PieceCount, ByteSize and Accepting.
/// </summary>
public sealed class SongTransferReceive
{
    internal SongTransferReceive(SongTransferWant want, uint reqId)
    {
        Want = want;
        ReqId = reqId;
    }

    public SongTransferWant Want { get; }
    public SongTransferPeer Peer => Want.Peer;
    internal uint ReqId;
    /// <summary>
    /// Volatile because the network thread compares it against each piece while another thread may
    /// change it.
    /// </summary>
    internal volatile uint TransferId;
    internal byte Version;
    internal uint PieceCount;
    internal long ByteSize;
    internal ISongTransferPart? Part;
    internal uint ReceivedCount, Cum, High;
    internal bool HasSeq;
    internal uint MaxSeq, MaxSeqEcho, LossSeq;
    internal long MaxSeqRxUs;
    internal bool GapPending, AckNow, HeadChecked, ResetPending, SendHave;
    /// <summary>
    /// Read by the network thread without a lock; a piece is taken only while Accepting is true and
    /// Finishing is false.
    /// </summary>
    internal volatile bool Accepting, Finishing;
    internal long LastGapAckUs, FirstUnackedRxUs, LastAckSentUs;
    internal int PiecesSinceAck;
    internal long Duplicates;
    internal long FirstReqUs, LastReqUs, LastReplyUs, LastActivityUs;
}

/// <summary>
/// Takes in song-transfer datagrams from the network thread: pieces of the registered receive go
/// into pooled buffers and the piece queue for the receiver's writer; acks and control messages go
/// into small rings that the pacer and the control thread drain.
/// </summary>
public sealed class SongTransferInbound
{
    public delegate void RingHandler<T>(T state, SongTransferPeer peer, ReadOnlySpan<byte> datagram, long rxUs);

    /// <summary>Where a queued piece came from and what it holds.</summary>
    public struct PieceMeta
    {
        public SongTransferReceive? Transfer;
        public uint Piece;
        public uint Seq;
        public uint SendTime;
        public long RxUs;
        public int Length;
    }

    private readonly SongTransferOptions opt;
    private readonly object poolGate = new();
    private readonly Ring acks, control;
    private SongTransferReceive? registered;
    private long datagrams, pieces, piecesQueued, unsolicited, outOfRange, badLength, poolEmpty,
        tooLarge, malformed, badVersion, unknownKind, acksQueued, ackRingFull, controlQueued, controlRingFull;

    internal SongTransferInbound(SongTransferOptions opt)
    {
        this.opt = opt;
        acks = new Ring(opt.ControlRingSize);
        control = new Ring(opt.ControlRingSize);
    }

    internal AutoResetEvent? PacerSignal { get; set; }
    internal AutoResetEvent? WriterSignal { get; set; }
    internal AutoResetEvent? ControlSignal { get; set; }
    internal SongTransferBufferPool? Pool { get; private set; }
    internal SongTransferIndexQueue? PieceQueue { get; private set; }
    internal PieceMeta[]? Meta { get; private set; }
    internal bool HasPendingAcks => acks.Count > 0;

    /// <summary>
    /// Interlocked.Read keeps each 64-bit count whole even where a long is not read atomically; the
    /// counts are read one by one, so they need not agree with each other.
    /// </summary>
    public SongTransferInboundCounters Counters => new(
        Interlocked.Read(ref datagrams), Interlocked.Read(ref pieces), Interlocked.Read(ref piecesQueued),
        Interlocked.Read(ref unsolicited), Interlocked.Read(ref outOfRange), Interlocked.Read(ref badLength),
        Interlocked.Read(ref poolEmpty), Interlocked.Read(ref tooLarge), Interlocked.Read(ref malformed),
        Interlocked.Read(ref badVersion), Interlocked.Read(ref unknownKind), Interlocked.Read(ref acksQueued),
        Interlocked.Read(ref ackRingFull), Interlocked.Read(ref controlQueued), Interlocked.Read(ref controlRingFull));

    /// <summary>Makes the piece buffers once, at the pool size the options give.</summary>
    internal void EnsurePool()
    {
        // The lock makes concurrent first calls build a single pool; later calls return at once.
        lock (poolGate)
        {
            if (Pool != null) return;
            // The index queue gets the smallest power of two not below PoolPieces (100 gives 128),
            // so it can hold every buffer index at once.
            int capacity = 1;
            while (capacity < opt.PoolPieces) capacity <<= 1;
            Meta = new PieceMeta[opt.PoolPieces];
            PieceQueue = new SongTransferIndexQueue(capacity);
            Pool = new SongTransferBufferPool(opt.PoolPieces, SongTransferProtocol.PieceSize);
        }
    }

    /// <summary>Pieces are taken in only for the one registered receive.</summary>
    internal void Register(SongTransferReceive r) => Volatile.Write(ref registered, r);

    /// <summary>
    /// Clears the slot only if r is still the registered receive, so a stale unregister does not
    /// drop a newer one.
    /// </summary>
    internal void Unregister(SongTransferReceive r) => Interlocked.CompareExchange(ref registered, null, r);

    public void OnDatagram(SongTransferPeer peer, ReadOnlySpan<byte> d, long rxUs)
    {
        Interlocked.Increment(ref datagrams);
        // A header that fails to parse is counted by its cause and dropped.
        var parsed = SongTransferWire.ReadHeader(d, out var h);
        switch (parsed)
        {
            case SongTransferParseResult.Ok: break;
            case SongTransferParseResult.TooLarge: Interlocked.Increment(ref tooLarge); return;
            case SongTransferParseResult.BadVersion: Interlocked.Increment(ref badVersion); return;
            case SongTransferParseResult.UnknownKind: Interlocked.Increment(ref unknownKind); return;
            default: Interlocked.Increment(ref malformed); return;
        }
        if (h.Kind == SongTransferKind.Piece) { OnPiece(peer, d, rxUs); return; }
        if (h.Kind == SongTransferKind.Ack)
        {
            if (acks.TryAdd(peer, d, rxUs)) { Interlocked.Increment(ref acksQueued); PacerSignal?.Set(); }
            else Interlocked.Increment(ref ackRingFull);
            return;
        }
        // Every other valid kind goes to the control ring.
        if (control.TryAdd(peer, d, rxUs)) { Interlocked.Increment(ref controlQueued); ControlSignal?.Set(); }
        else Interlocked.Increment(ref controlRingFull);
    }

    private void OnPiece(SongTransferPeer peer, ReadOnlySpan<byte> d, long rxUs)
    {
        Interlocked.Increment(ref pieces);
        if (!SongTransferWire.TryReadPiece(d, out var p, out var data)) { Interlocked.Increment(ref malformed); return; }
        // Read once, so all checks and the queued metadata refer to the same receive even if
        // another thread registers a new one in the meantime.
        var r = Volatile.Read(ref registered);
        if (r is null || !r.Accepting || r.Finishing || !ReferenceEquals(r.Peer, peer) || r.TransferId != p.TransferId)
        {
            Interlocked.Increment(ref unsolicited);
            return;
        }
        if (p.PieceIndex >= r.PieceCount) { Interlocked.Increment(ref outOfRange); return; }
        // The payload must hold at least the length PieceLength gives for this index; extra bytes
        // are not copied.
        int len = SongTransferProtocol.PieceLength(r.ByteSize, r.PieceCount, p.PieceIndex);
        if (data.Length < len) { Interlocked.Increment(ref badLength); return; }
        // Copied into locals because EnsurePool may not have run yet; without a pool the piece is
        // counted as poolEmpty.
        var pool = Pool;
        var queue = PieceQueue;
        var meta = Meta;
        if (pool is null || queue is null || meta is null || !pool.TryTake(out int idx))
        {
            Interlocked.Increment(ref poolEmpty);
            return;
        }
        data[..len].CopyTo(pool.Buffer(idx));
        // The metadata sits at the buffer's own index, so the writer finds both from one queued
        // index.
        meta[idx] = new PieceMeta { Transfer = r, Piece = p.PieceIndex, Seq = p.SendSeq, SendTime = p.SendTimeUs, RxUs = rxUs, Length = len };
        if (!queue.TryEnqueue(idx))
        {
            // A full queue undoes the take: the slot is cleared, the buffer is returned and the
            // drop is counted under poolEmpty.
            meta[idx].Transfer = null;
            pool.Return(idx);
            Interlocked.Increment(ref poolEmpty);
            return;
        }
        Interlocked.Increment(ref piecesQueued);
        WriterSignal?.Set();
    }

    internal void DrainControl<T>(T state, RingHandler<T> handler) => control.Drain(state, handler);

    internal void DrainAcks<T>(T state, RingHandler<T> handler) => acks.Drain(state, handler);

    /// <summary>A bounded queue of copied datagrams.</summary>
    private sealed class Ring
    {
        private readonly Queue<(SongTransferPeer Peer, byte[] Data, long RxUs)> items = new();
        private readonly int capacity;
        /// <summary>
        /// At least one entry, so a zero or negative option still lets datagrams through.
        /// </summary>
        public Ring(int capacity) { this.capacity = Math.Max(1, capacity); }
        public int Count { get { lock (items) return items.Count; } }

        public bool TryAdd(SongTransferPeer peer, ReadOnlySpan<byte> d, long rxUs)
        {
            lock (items)
            {
                if (items.Count >= capacity) return false;
                // Copied because the span cannot be kept past this call.
                items.Enqueue((peer, d.ToArray(), rxUs));
                return true;
            }
        }

        public void Drain<T>(T state, RingHandler<T> handler)
        {
            while (true)
            {
                (SongTransferPeer Peer, byte[] Data, long RxUs) item;
                lock (items)
                {
                    if (items.Count == 0) return;
                    item = items.Dequeue();
                }
                // The handler runs outside the lock so the network thread can keep adding while it
                // works; items added in the meantime are drained in the same call.
                handler(state, item.Peer, item.Data, item.RxUs);
            }
        }
    }
}
