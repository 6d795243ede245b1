namespace PribeZa;

/// <summary>
/// Drawing events worth knowing when the picture goes wrong (a GPU path given up, a world shown or
/// hidden, an avatar applied): written to the app log with a "Render" tag, at most once a second
/// per kind so a per-frame failure does not flood it.
/// </summary>
internal static class RenderDiagnostics
{
    private static readonly Dictionary<string, long> lastWritten = new(StringComparer.Ordinal);

    public static void Record(string kind, string detail = "")
    {
        long now = Environment.TickCount64;
        lock (lastWritten)
        {
            if (lastWritten.TryGetValue(kind, out long last) && now - last < 1000) return;
            lastWritten[kind] = now;
        }
        AppLog.Info("Render", detail.Length == 0 ? kind : kind + ": " + detail);
    }
}
