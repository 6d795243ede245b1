namespace PribeZa;

// Static single slot for the resolved FX/font map, same shape as LyricsPreviewState: read off
// the UI thread (drawing loop, re-lay and scene-init handlers), written only on the UI thread,
// swapped atomically by reference. Generation increments whenever a different instance is set;
// setting the instance already held changes nothing (docs/edit-sync.md §11.2).
internal static class LyricsStagingState
{
    private static LyricsStagingMap current;
    private static int generation;

    public static LyricsStagingMap Current => Volatile.Read(ref current);
    public static int Generation => Volatile.Read(ref generation);
    public static event Action Changed;

    public static void Set(LyricsStagingMap map)
    {
        // Exchange and the comparison happen together as one step, so setting the same instance
        // twice leaves the generation unchanged and raises no event.
        if (Interlocked.Exchange(ref current, map) == map) return;
        Interlocked.Increment(ref generation);
        // Changed runs on the thread that called Set, after the new map and generation are
        // visible.
        Changed?.Invoke();
    }
}
