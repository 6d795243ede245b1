using System.Diagnostics;

namespace PribeZa.Mcp;

/// <summary>
/// TraceListener that routes trace output into the log ring.
/// Write fragments without a trailing newline are accumulated until WriteLine completes the line.
/// </summary>
public class DebugTraceListener(LogRingBuffer ring) : TraceListener
{
    private string lineBuffer = "";

    /// <summary>
    /// Not synchronized; concurrent writes may interleave fragments.
    /// </summary>
    public override void Write(string? message)
    {
        if (string.IsNullOrEmpty(message)) return;
        lineBuffer += message;
    }

    public override void WriteLine(string? message)
    {
        string line = lineBuffer + message;
        lineBuffer = "";
        // Empty lines are dropped rather than appended to the ring.
        if (line.Length > 0) ring.Append(line);
    }
}
