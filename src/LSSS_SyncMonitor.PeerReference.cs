namespace PribeZa;

public sealed partial class LSSS_SyncMonitor
{
    /// <summary>
    /// Opens the monitor with the given member's stream (its monitor lane, "ASIO:" + stream name) as
    /// the waveform reference; while that lane is absent the reference combo falls back as usual.
    /// </summary>
    public LSSS_SyncMonitor(string peerName) : this() => waveformReferenceId = "ASIO:" + peerName;
}
