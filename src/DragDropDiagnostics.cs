namespace PribeZa;

/// <summary>One drag-and-drop diagnostic line (Unix ms, text without file names or paths).</summary>
internal readonly record struct DragDropDiagnosticEntry(long TimestampMs, string Message);

/// <summary>
/// The last 128 drag-and-drop events of this process, for the room's diagnosis export, and one
/// line each in the app log.
/// </summary>
internal static class DragDropDiagnostics
{
    private const int Capacity = 128;
    private static readonly Queue<DragDropDiagnosticEntry> entries = new();
    private static readonly object gate = new();

    public static void Record(string message)
    {
        AppLog.Info("DragDrop", message);
        lock (gate)
        {
            if (entries.Count == Capacity) entries.Dequeue();
            entries.Enqueue(new DragDropDiagnosticEntry(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), message));
        }
    }

    public static IReadOnlyList<DragDropDiagnosticEntry> Snapshot()
    {
        lock (gate) return entries.ToArray();
    }
}
