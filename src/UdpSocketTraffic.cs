/*
 * Counts UDP traffic for the whole process: each Counted method forwards to the matching Socket
 * send or receive call, then adds the returned byte count and one datagram to static totals, with
 * a separate datagram count for IPv6 on the wire. The counters change only through Interlocked, so
 * sockets on several threads can update them, and Read copies them into a Totals value.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PribeZa;

/// <summary>
/// Process-wide socket byte and datagram counters, updated by extension
/// methods that wrap the UDP send and receive calls.
/// </summary>
public static class UdpSocketTraffic
{
    private static long sentBytes;
    private static long sentDatagrams;
    private static long sentDatagramsV6;
    private static long receivedBytes;
    private static long receivedDatagrams;
    private static long receivedDatagramsV6;

    public readonly struct Totals
    {
        public Totals(long sentBytes, long sentDatagrams, long sentDatagramsV6, long receivedBytes, long receivedDatagrams, long receivedDatagramsV6)
        {
            SentBytes = sentBytes; SentDatagrams = sentDatagrams; SentDatagramsV6 = sentDatagramsV6;
            ReceivedBytes = receivedBytes; ReceivedDatagrams = receivedDatagrams; ReceivedDatagramsV6 = receivedDatagramsV6;
        }

        public long SentBytes { get; }
        public long SentDatagrams { get; }
        public long SentDatagramsV6 { get; }
        public long ReceivedBytes { get; }
        public long ReceivedDatagrams { get; }
        public long ReceivedDatagramsV6 { get; }
    }

    public static Totals Read()
    {
        // Each counter is read atomically, but the six are not one snapshot: a send between reads
        // can show its bytes without its datagram.
        return new Totals(
            Interlocked.Read(ref sentBytes), Interlocked.Read(ref sentDatagrams), Interlocked.Read(ref sentDatagramsV6),
            Interlocked.Read(ref receivedBytes), Interlocked.Read(ref receivedDatagrams), Interlocked.Read(ref receivedDatagramsV6));
    }

    public static int CountedSendTo(this Socket socket, ReadOnlySpan<byte> buffer, SocketFlags flags, SocketAddress to)
    {
        // If the socket call throws, nothing is counted and the exception propagates.
        var sent = socket.SendTo(buffer, flags, to);
        NoteSent(sent, IsWireV6(to));
        return sent;
    }

    public static int CountedSendTo(this Socket socket, ReadOnlySpan<byte> buffer, SocketFlags flags, EndPoint to)
    {
        var sent = socket.SendTo(buffer, flags, to);
        NoteSent(sent, IsWireV6(to));
        return sent;
    }

    public static int CountedSendTo(this Socket socket, byte[] buffer, int offset, int size, SocketFlags flags, EndPoint to)
    {
        var sent = socket.SendTo(buffer, offset, size, flags, to);
        NoteSent(sent, IsWireV6(to));
        return sent;
    }

    public static int CountedReceiveFrom(this Socket socket, Span<byte> buffer, SocketFlags flags, SocketAddress from)
    {
        var received = socket.ReceiveFrom(buffer, flags, from);
        NoteReceived(received, IsWireV6(from));
        return received;
    }

    private static void NoteSent(int bytes, bool v6)
    {
        // A zero-byte datagram still counts as one datagram; only negative results are skipped.
        if (bytes < 0) return;
        Interlocked.Add(ref sentBytes, bytes);
        Interlocked.Increment(ref sentDatagrams);
        if (v6) Interlocked.Increment(ref sentDatagramsV6);
    }

    private static void NoteReceived(int bytes, bool v6)
    {
        if (bytes < 0) return;
        Interlocked.Add(ref receivedBytes, bytes);
        Interlocked.Increment(ref receivedDatagrams);
        if (v6) Interlocked.Increment(ref receivedDatagramsV6);
    }

    // v6 is the family of the address on the WIRE, not the socket's AF_INET6.
    // A dual-stack socket writes IPv4 datagrams as ::ffff:a.b.c.d, and those
    // count as IPv4.

    public static bool IsWireV6(SocketAddress address)
    {
        if (address.Family != AddressFamily.InterNetworkV6 || address.Size < 24) return false;
        for (var i = 8; i < 18; i++) if (address[i] != 0) return true;
        return address[18] != 0xFF || address[19] != 0xFF;
    }

    public static bool IsWireV6(EndPoint endPoint)
    {
        // Endpoints that are not IPEndPoint count as IPv4.
        return endPoint is IPEndPoint ip
            && ip.AddressFamily == AddressFamily.InterNetworkV6
            && !ip.Address.IsIPv4MappedToIPv6;
    }
}
