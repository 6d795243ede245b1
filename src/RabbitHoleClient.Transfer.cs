using System.Net;
using System.Net.Sockets;

namespace PribeZa;

/// <summary>
/// Song transfer over the session socket: 'f' datagrams go straight to a member's direct
/// address (never through a relay), and received ones go to the running transfer endpoint
/// with the time they came off the socket.
/// </summary>
public sealed partial class RabbitHoleClient
{
    /// <summary>What song transfer did on this client (the managed path; no native transfer sender here).</summary>
    public readonly record struct SongTransferCounters(
        long BytesSentV4, long BytesSentV6, long DatagramsSentV4, long DatagramsSentV6,
        long SendFailures, int LastSendError, long NoTarget, long Undecided, long Blackholed,
        long StaleClient, long RecvDispatched, long RecvDropped,
        long ManagedBytesSent, long ManagedDatagramsSent, long ManagedDatagramsSentV6,
        long NativeTxMirrorWrites);

    /// <summary>Receive counters of the native receiver (none runs here: see <see cref="IsNativeRecvActive"/>).</summary>
    public readonly record struct NativeRecvStats(ulong TransferPackets, ulong TransferRingDropped);

    private long tBytesV4, tBytesV6, tDatagramsV4, tDatagramsV6, tSendFailures, tNoTarget, tUndecided,
        tBlackholed, tStaleClient, tRecvDispatched, tRecvDropped;
    private int tLastSendError;
    private long followLeaveFadesStarted;

    /// <summary>The transfer endpoint that takes received 'f' datagrams (null: not running).</summary>
    public SongTransferEndpoint SongTransfer { get; set; }

    /// <summary>Test switch: stamp received transfer datagrams when dispatched, not when read off the socket.</summary>
    public bool TransferIgnoreRxQpc { get; set; }

    public bool TransferReceiveTimeAtSocket => !TransferIgnoreRxQpc;
    public string TransferRxClockName => TransferReceiveTimeAtSocket ? "socket" : "dispatch";

    /// <summary>Members that left while we followed their BGM, so its fade began.</summary>
    public long FollowLeaveFadesStarted => Volatile.Read(ref followLeaveFadesStarted);

    public NativeRecvStats? GetNativeRecvStats() => null;

    /// <summary>The transfer counters of this client; the managed values are the sends of every UDP socket (as in <see cref="ReadTransferTxSample"/>).</summary>
    public SongTransferCounters GetSongTransferCounters()
    {
        var totals = UdpSocketTraffic.Read();
        return new(
            Volatile.Read(ref tBytesV4), Volatile.Read(ref tBytesV6), Volatile.Read(ref tDatagramsV4), Volatile.Read(ref tDatagramsV6),
            Volatile.Read(ref tSendFailures), Volatile.Read(ref tLastSendError), Volatile.Read(ref tNoTarget), Volatile.Read(ref tUndecided),
            Volatile.Read(ref tBlackholed), Volatile.Read(ref tStaleClient), Volatile.Read(ref tRecvDispatched), Volatile.Read(ref tRecvDropped),
            totals.SentBytes, totals.SentDatagrams, totals.SentDatagramsV6, 0);
    }

    /// <summary>Sends one transfer datagram to the member's direct target (relay phases and an undecided route hold it back);
    /// a stopped client, or one that did not make the member's transfer peer, is stale and sends nothing.</summary>
    public SongTransferSendResult TrySendTransfer(ConnectionInfo c, ReadOnlySpan<byte> datagram)
    {
        if (stop.IsCancellationRequested || !ReferenceEquals(c.TransferClient, this))
        {
            Interlocked.Increment(ref tStaleClient);
            return SongTransferSendResult.NoTarget;
        }
        long now = Environment.TickCount64;
        var kind = c.TryGetTransferTarget(now, IsDualModeSocket && HasLocalIPv6, out SocketAddress target, out int code);
        c.TransferPeer?.NoteTarget(code);
        if (kind == TransferTargetKind.Undecided) { Interlocked.Increment(ref tUndecided); return SongTransferSendResult.Undecided; }
        if (target == null) { Interlocked.Increment(ref tNoTarget); return SongTransferSendResult.NoTarget; }
        bool drop = false;
        FilterSend(c, relay: false, (byte)'f', ref drop);
        if (drop) { Interlocked.Increment(ref tBlackholed); return SongTransferSendResult.Sent; }
        byte[] buffer = ArrayPoolRent(datagram.Length + 1);
        try
        {
            buffer[0] = ChannelPlayer;
            datagram.CopyTo(buffer.AsSpan(1));
            socket.CountedSendTo(buffer.AsSpan(0, datagram.Length + 1), SocketFlags.None, target);
        }
        catch (SocketException e)
        {
            Interlocked.Increment(ref tSendFailures);
            Volatile.Write(ref tLastSendError, (int)e.SocketErrorCode);
            return SongTransferSendResult.Failed;
        }
        catch (ObjectDisposedException) { return SongTransferSendResult.Failed; }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buffer); }
        bool v6 = kind == TransferTargetKind.V6;
        Interlocked.Add(ref v6 ? ref tBytesV6 : ref tBytesV4, datagram.Length);
        Interlocked.Increment(ref v6 ? ref tDatagramsV6 : ref tDatagramsV4);
        return SongTransferSendResult.Sent;
    }

    private static byte[] ArrayPoolRent(int length) => System.Buffers.ArrayPool<byte>.Shared.Rent(length);

    /// <summary>The managed audio and transfer sends so far, for the transfer's rate control.</summary>
    public void ReadTransferTxSample(out SongTransferTxSample tx)
    {
        var totals = UdpSocketTraffic.Read();
        tx = default;
        tx.NativeRunning = nativeTxRunning;
        tx.ManagedBytesSent = totals.SentBytes;
        tx.ManagedDatagramsSent = totals.SentDatagrams;
        tx.ManagedDatagramsSentV6 = totals.SentDatagramsV6;
        tx.TransferBytesSent = Volatile.Read(ref tBytesV4) + Volatile.Read(ref tBytesV6);
        tx.TransferDatagramsSent = Volatile.Read(ref tDatagramsV4) + Volatile.Read(ref tDatagramsV6);
        tx.TransferDatagramsSentV6 = Volatile.Read(ref tDatagramsV6);
        tx.SendFailures = Volatile.Read(ref tSendFailures);
    }

    /// <summary>How each member receives our voice (its last reported receive counters), one row per member with a transfer peer.</summary>
    public int ReadTransferPeerVoice(Span<SongTransferPeerVoice> dst, out long nowMs)
    {
        nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        int n = 0;
        foreach (var c in Volatile.Read(ref snapshot))
        {
            if (n >= dst.Length) break;
            if (c.IsMe || c.TransferPeer == null || !c.TryReadTransferRemoteStat(out var s)) continue;
            dst[n++] = new SongTransferPeerVoice { Peer = c.TransferPeer, SampleMs = s.TMs, RxPackets = s.RxPackets, Underrun = s.Underrun, SeqSkip = s.SeqSkip };
        }
        return n;
    }

    /// <summary>Our own reception of the members' audio, summed over them; false with no sample yet.</summary>
    public bool ReadTransferLocalReception(out SongTransferReception rx)
    {
        rx = default;
        bool any = false;
        foreach (var c in Volatile.Read(ref snapshot))
        {
            if (c.IsMe || !c.TryReadTransferLocalStat(out var s)) continue;
            any = true;
            rx.SampleMs = Math.Max(rx.SampleMs, s.TMs);
            rx.RxPackets += s.RxPackets;
            rx.Lost += s.SeqSkip;
        }
        return any;
    }

    partial void OnMemberLeft(ConnectionInfo conn)
    {
        if (conn.SupportsBgmFollow) Interlocked.Increment(ref followLeaveFadesStarted);
        if (conn.TransferPeer != null) SongTransfer?.ForgetPeer(conn.TransferPeer);
    }

    partial void OnPlayerDatagram(ConnectionInfo conn, byte[] buffer, int length, ref bool handled)
    {
        if (length < 2 || buffer[1] != (byte)'f') return;
        handled = true;
        var endpoint = SongTransfer;
        if (endpoint == null)
        {
            Interlocked.Increment(ref tRecvDropped);
            return;
        }
        conn.EnsureTransferPeer(this);
        long rxUs = AudioPacket.NowUs;
        endpoint.OnDatagram(conn.TransferPeer, new ReadOnlySpan<byte>(buffer, 1, length - 1), rxUs);
        Interlocked.Increment(ref tRecvDispatched);
    }
}
