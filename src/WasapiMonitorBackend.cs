using NAudio.CoreAudioApi;

namespace PribeZa;

/// <summary>Finds the WASAPI endpoint the monitor settings name, by id first and then by name.</summary>
internal static class WasapiMonitorBackend
{
    /// <summary>
    /// Returns the device and how it was found ("id", "name"), or (null, "default") when the
    /// setting is empty or the named device is gone, so the OS default endpoint is used.
    /// </summary>
    public static (MMDevice? Device, string Selection) ResolveDevice(string? deviceId, string? deviceName, DataFlow flow)
    {
        if (string.IsNullOrEmpty(deviceId) && string.IsNullOrEmpty(deviceName)) return (null, "default");
        using var enumerator = new MMDeviceEnumerator();
        foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            if (!string.IsNullOrEmpty(deviceId) && device.ID == deviceId) return (device, "id");
        }
        foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            if (!string.IsNullOrEmpty(deviceName) && device.FriendlyName == deviceName) return (device, "name");
        }
        return (null, "default");
    }
}
