namespace PribeZa.Mcp;

/// <summary>One PLC (packet loss concealment) event of a receive stream, managed or native.</summary>
public sealed class PlcEventEntry
{
    public long TMs;
    public string StreamName = "";
    public string Type = "";
    public int JunctionIndex;
    public string Source = "";
    /// <summary>-1 when the source does not report a frame count.</summary>
    public int Frames = -1;
}

/// <summary>
/// The last 2048 PLC events for the MCP tool diag_get_plc_events. Start hooks the managed streams'
/// event callback; the native events are pushed by NativePlcSource when it polls them.
/// </summary>
public sealed class PlcEventBuffer
{
    private static PlcEventBuffer? instance;
    public static PlcEventBuffer Instance => instance ??= new PlcEventBuffer(2048);

    private readonly PlcEventEntry[] buffer;
    private int head;
    private int count;
    private readonly object lockObj = new();

    public PlcEventBuffer(int capacity) => buffer = new PlcEventEntry[capacity];

    public void Start() =>
        AudioStream.OnPlcEvent = (streamName, type, junction) =>
            Push(new PlcEventEntry
            {
                TMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                StreamName = streamName, Type = type, JunctionIndex = junction, Source = "managed",
            });

    public void PushNative(long tMs, string streamName, string type, int junctionIndex, int frames) =>
        Push(new PlcEventEntry { TMs = tMs, StreamName = streamName, Type = type, JunctionIndex = junctionIndex, Source = "native", Frames = frames });

    private void Push(PlcEventEntry entry)
    {
        lock (lockObj)
        {
            buffer[head] = entry;
            head = (head + 1) % buffer.Length;
            if (count < buffer.Length) count++;
        }
    }

    /// <summary>Oldest first, filtered, then cut to the newest <paramref name="limit"/>.</summary>
    public List<PlcEventEntry> Snapshot(int limit, long? sinceMs, string? streamName, string? type, string? source)
    {
        var result = new List<PlcEventEntry>();
        lock (lockObj)
        {
            int start = (head - count + buffer.Length) % buffer.Length;
            for (int i = 0; i < count; i++)
            {
                var e = buffer[(start + i) % buffer.Length];
                if (sinceMs.HasValue && e.TMs < sinceMs.Value) continue;
                if (streamName != null && e.StreamName != streamName) continue;
                if (type != null && e.Type != type) continue;
                if (source != null && e.Source != source) continue;
                result.Add(e);
            }
        }
        if (result.Count > limit) result.RemoveRange(0, result.Count - limit);
        return result;
    }
}
