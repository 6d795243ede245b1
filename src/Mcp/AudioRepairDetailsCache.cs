namespace PribeZa.Mcp;

/// <summary>A failed current-core fetch keeps the last details; replacement or reset clears it.</summary>
internal sealed class AudioRepairDetailsCache
{
    private object? core;
    private AudioRepairRawDetails? cached;
    public AudioRepairRawDetails? Select(object? identity, AudioRepairRawDetails? fresh, bool reset)
    {
        // Identity is compared by reference; any change of core discards cached details.
        if (core != identity) { core = identity; cached = null; }
        // A null fetch keeps the last details unless reset is set, which stores the null.
        if (reset || fresh is not null) cached = fresh;
        return cached;
    }
}
