/*
 * Parses comma-separated relay messages that start with an "X" field into named fields, and
 * reassembles chunked payloads. TryParse treats a message as one chunk of a larger payload when
 * its seventh field is "chunk" followed by an index and a count. Otherwise the message is plain,
 * with everything from the seventh field on as its payload. A DiagnosticsChunkAssembly sized to
 * the chunk count collects chunk payloads by index. BuildPayload joins whatever has arrived so
 * far, so the result is full only once IsComplete is true.
 */
namespace PribeZa;

public sealed class DiagnosticsRelayMessage
{
    public string RoomName { get; set; } = "";
    public string Source { get; set; } = "";
    public string SourceUserId { get; set; } = "";
    public string Target { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Payload { get; set; } = "";
    public bool IsChunk { get; set; }
    public int ChunkIndex { get; set; }
    public int ChunkCount { get; set; }

    public static DiagnosticsRelayMessage? TryParse(string message)
    {
        // Commas inside the payload also split it, so the loops below rejoin the trailing parts;
        // for example "X,r,s,t,q,k,a,b" yields payload "a,b".
        var parts = message.Split(',');
        if (parts.Length < 7 || parts[0] != "X") return null;
        // If any chunk check fails, the message is parsed as plain, and "chunk" then becomes the
        // start of its payload.
        if (parts.Length >= 10 &&
            parts[6].Equals("chunk", StringComparison.Ordinal) &&
            int.TryParse(parts[7], out var chunkIndex) &&
            int.TryParse(parts[8], out var chunkCount))
        {
            // Rejects impossible chunk positions, such as index 3 with count 3.
            if (chunkCount < 1 || chunkIndex < 0 || chunkIndex >= chunkCount) return null;
            var payload = parts[9];
            for (int i = 10; i < parts.Length; i++) payload += "," + parts[i];
            return new DiagnosticsRelayMessage
            {
                RoomName = parts[1],
                Source = parts[2],
                Target = parts[3],
                RequestId = parts[4],
                Kind = parts[5],
                Payload = payload,
                IsChunk = true,
                ChunkIndex = chunkIndex,
                ChunkCount = chunkCount
            };
        }
        var legacyPayload = parts[6];
        for (int i = 7; i < parts.Length; i++) legacyPayload += "," + parts[i];
        return new DiagnosticsRelayMessage
        {
            RoomName = parts[1],
            Source = parts[2],
            Target = parts[3],
            RequestId = parts[4],
            Kind = parts[5],
            Payload = legacyPayload
        };
    }
}

internal sealed class DiagnosticsChunkAssembly
{
    private readonly Dictionary<int, string> chunks = new();
    private int receivedCount;

    public DiagnosticsChunkAssembly(int chunkCount)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(chunkCount);
        ChunkCount = chunkCount;
        CreatedAtUtc = DateTime.UtcNow;
    }

    public int ChunkCount { get; }
    public DateTime CreatedAtUtc { get; }
    /// <summary>
    /// Add counts only distinct in-range indexes, so a repeated chunk cannot complete the assembly
    /// early, and a count of zero is complete at once.
    /// </summary>
    public bool IsComplete => receivedCount == ChunkCount;

    public void Add(int index, string payload)
    {
        if (index < 0 || index >= ChunkCount) return;
        if (payload is null || chunks.ContainsKey(index)) return;
        chunks[index] = payload;
        receivedCount++;
    }

    public string BuildPayload()
    {
        var result = new System.Text.StringBuilder();
        // Ordering by key restores chunk order whatever order the chunks arrived in.
        foreach (var chunk in chunks.OrderBy(pair => pair.Key)) result.Append(chunk.Value);
        return result.ToString();
    }
}
