namespace PribeZa;

/// <summary>
/// Whether reading YouTube live chat is switched on, as the cloud's app features say (with the
/// poll interval, client version and notice that go with it). Until the cloud has answered, or
/// when it cannot be reached, the feature stays on.
/// </summary>
internal static class YouTubeLiveGate
{
    internal sealed record Settings(bool Enabled, int MinIntervalMs, string ClientVersion, string Message);

    private static Settings current = new(true, 0, "", "");
    private static Action<YouTubeLiveFailure>? failureReported;

    public static bool Enabled => current.Enabled;
    public static int MinIntervalMs => current.MinIntervalMs;
    public static string ClientVersion => current.ClientVersion;
    public static string Message => current.Message;

    /// <summary>Tells whoever Configure named that reading YouTube failed, and why.</summary>
    public static void ReportFailure(YouTubeLiveFailure failure) => failureReported?.Invoke(failure);

    /// <summary>Sets where the settings come from and who hears of chat failures, and reads the settings once.</summary>
    public static void Configure(Func<CancellationToken, Task<Settings>> fetch, Action<YouTubeLiveFailure> onFailure)
    {
        failureReported = onFailure;
        TaskExtensions.Forget(ReadAsync(fetch), "YouTubeLiveGate.Read");
    }

    private static async Task ReadAsync(Func<CancellationToken, Task<Settings>> fetch)
    {
        try { current = await fetch(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception e) { AppLog.Warn("YouTube", "live settings could not be read: " + e.Message); }
    }
}
