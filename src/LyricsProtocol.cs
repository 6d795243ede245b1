using System.Buffers.Binary;
using System.Text;

namespace PribeZa;

/// <summary>
/// Chunking of lyrics, karaoke and staging bodies into control packets between members.
/// Each chunk: song hash (u32 LE), message id (u16 LE), chunk index (u8), chunk count (u8), payload.
/// The receiver's <see cref="Reassembler"/> joins the chunks of one message per stream.
/// </summary>
internal static class LyricsProtocol
{
    public const int HeaderSize = 8;
    public const int MaxChunks = 255;

    /// <summary>Bytes of a framed control packet besides the chunk and the control data (frame byte, MessagePack fields).</summary>
    public const int PacketOverhead = 64;

    internal readonly record struct ChunkHeader(uint SongHash, ushort MessageId, byte Index, byte Count);

    private static int nextMessageId = Environment.TickCount;

    /// <summary>Payload bytes per chunk that keep one framed packet within budget bytes.</summary>
    public static int ComputeChunkPayloadSize(byte[]? controlData, int budget) =>
        Math.Max(1, budget - PacketOverhead - HeaderSize - (controlData?.Length ?? 0));

    /// <summary>FNV-1a 32-bit of the song key, case-insensitive (the song names a member sees may differ in case).</summary>
    public static uint ComputeSongHash(string? songKey)
    {
        uint hash = 2166136261;
        foreach (var b in Encoding.UTF8.GetBytes((songKey ?? "").ToLowerInvariant()))
        {
            hash ^= b;
            hash *= 16777619;
        }
        return hash;
    }

    public static List<byte[]> Pack(uint songHash, string text, int payloadSize) =>
        PackBytes(songHash, Encoding.UTF8.GetBytes(text ?? ""), payloadSize);

    /// <summary>Splits body into chunks. Throws InvalidOperationException past 255 chunks.</summary>
    public static List<byte[]> PackBytes(uint songHash, byte[] body, int payloadSize)
    {
        if (payloadSize <= 0) throw new ArgumentOutOfRangeException(nameof(payloadSize));
        int count = Math.Max(1, (body.Length + payloadSize - 1) / payloadSize);
        if (count > MaxChunks)
            throw new InvalidOperationException($"{body.Length} バイトは {count} chunk になり、上限 {MaxChunks} chunk を超えます");
        var messageId = (ushort)Interlocked.Increment(ref nextMessageId);
        var chunks = new List<byte[]>(count);
        for (int i = 0; i < count; i++)
        {
            int offset = i * payloadSize;
            int length = Math.Min(payloadSize, body.Length - offset);
            var chunk = new byte[HeaderSize + length];
            BinaryPrimitives.WriteUInt32LittleEndian(chunk, songHash);
            BinaryPrimitives.WriteUInt16LittleEndian(chunk.AsSpan(4), messageId);
            chunk[6] = (byte)i;
            chunk[7] = (byte)count;
            Array.Copy(body, offset, chunk, HeaderSize, length);
            chunks.Add(chunk);
        }
        return chunks;
    }

    public static bool TryParseHeader(byte[]? data, out ChunkHeader header)
    {
        header = default;
        if (data == null || data.Length < HeaderSize || data[7] == 0 || data[6] >= data[7]) return false;
        header = new ChunkHeader(BinaryPrimitives.ReadUInt32LittleEndian(data),
            BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4)), data[6], data[7]);
        return true;
    }

    /// <summary>Joins chunks per stream. A new message on a stream drops the unfinished one.</summary>
    internal sealed class Reassembler
    {
        private sealed class Pending
        {
            public uint SongHash;
            public ushort MessageId;
            public byte[]?[] Parts = Array.Empty<byte[]?>();
            public int Received;
        }

        private readonly Dictionary<string, Pending> streams = new(StringComparer.Ordinal);
        private readonly object gate = new();

        /// <summary>The whole text once the last chunk arrives, else null.</summary>
        public string? Feed(byte[] data, string streamId)
        {
            var body = FeedBytes(data, streamId);
            return body == null ? null : Encoding.UTF8.GetString(body);
        }

        /// <summary>The whole body once the last chunk arrives, else null.</summary>
        public byte[]? FeedBytes(byte[] data, string streamId)
        {
            if (!TryParseHeader(data, out var header)) return null;
            lock (gate)
            {
                if (!streams.TryGetValue(streamId, out var p) || p.MessageId != header.MessageId
                    || p.SongHash != header.SongHash || p.Parts.Length != header.Count)
                {
                    p = new Pending { SongHash = header.SongHash, MessageId = header.MessageId, Parts = new byte[]?[header.Count] };
                    streams[streamId] = p;
                }
                if (p.Parts[header.Index] == null)
                {
                    p.Parts[header.Index] = data.AsSpan(HeaderSize).ToArray();
                    p.Received++;
                }
                if (p.Received < p.Parts.Length) return null;
                streams.Remove(streamId);
                var body = new byte[p.Parts.Sum(x => x!.Length)];
                int offset = 0;
                foreach (var part in p.Parts)
                {
                    part!.CopyTo(body, offset);
                    offset += part.Length;
                }
                return body;
            }
        }
    }
}
