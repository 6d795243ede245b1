namespace PribeZa;

/// <summary>
/// Broadcast save result for the B1 backend switch: which backend panels
/// (ASIO device / shared WASAPI buffers / RTMP relay) the settings page
/// shows. Pure projection of the saved backend kind. OBS is intentionally
/// shown as its own chooser save with no panel.
/// </summary>
public readonly record struct BroadcastBackendPanels(
    bool AsioDevice, bool WasapiBuffers, bool Rtmp, bool Obs = false);
