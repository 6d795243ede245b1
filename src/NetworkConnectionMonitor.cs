using System.Net.NetworkInformation;

namespace PribeZa;

/// <summary>The line this machine uses now: kind, Wi-Fi signal where known, and whether it is a
/// virtual adapter (VPN and the like).</summary>
public readonly record struct NetworkConnectionInfo(NetworkKind Kind, int WifiSignalPercent, string? WifiPhyId, bool IsVirtual)
{
    public static readonly NetworkConnectionInfo Unknown = new(NetworkKind.Unknown, -1, null, false);

    /// <summary>One line for diagnostics, e.g. "Wi-Fi 72% 802.11ac (仮想)".</summary>
    public string Describe() => NetworkConnectionClassifier.Label(Kind)
        + (Kind == NetworkKind.Wifi && WifiSignalPercent >= 0 ? $" {WifiSignalPercent}%" : "")
        + (Kind == NetworkKind.Wifi && !string.IsNullOrEmpty(WifiPhyId) ? $" {WifiPhyId}" : "")
        + (IsVirtual ? " (仮想)" : "");
}

public static class NetworkConnectionClassifier
{
    /// <summary>Stable id for telemetry and diagnostics ("wired", "wifi", "mobile", ...).</summary>
    public static string TelemetryId(NetworkKind kind) => kind switch
    {
        NetworkKind.Wired => "wired",
        NetworkKind.Wifi => "wifi",
        NetworkKind.Mobile => "mobile",
        NetworkKind.Other => "other",
        _ => "unknown",
    };

    public static string Label(NetworkKind kind) => kind switch
    {
        NetworkKind.Wired => "有線",
        NetworkKind.Wifi => "Wi-Fi",
        NetworkKind.Mobile => "モバイル",
        NetworkKind.Other => "その他",
        _ => "不明",
    };

    public static NetworkKind KindOf(NetworkInterfaceType type) => type switch
    {
        NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit or NetworkInterfaceType.FastEthernetT
            or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => NetworkKind.Wired,
        NetworkInterfaceType.Wireless80211 => NetworkKind.Wifi,
        NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => NetworkKind.Mobile,
        NetworkInterfaceType.Loopback or NetworkInterfaceType.Unknown => NetworkKind.Unknown,
        _ => NetworkKind.Other,
    };

    /// <summary>Tunnels and adapters whose description names a VPN or a virtual switch.</summary>
    public static bool IsVirtual(NetworkInterfaceType type, string description) =>
        type is NetworkInterfaceType.Tunnel or NetworkInterfaceType.Ppp
        || description.Contains("virtual", StringComparison.OrdinalIgnoreCase)
        || description.Contains("vpn", StringComparison.OrdinalIgnoreCase)
        || description.Contains("tap-", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Follows the interface that carries the default route and tells when its kind changes.</summary>
public static class NetworkConnectionMonitor
{
    private static NetworkConnectionInfo current = NetworkConnectionInfo.Unknown;
    private static int started;

    public static NetworkConnectionInfo Current => current;

    public static event Action<NetworkConnectionInfo>? KindChanged;

    public static void Start()
    {
        if (Interlocked.Exchange(ref started, 1) != 0) return;
        current = Read();
        NetworkChange.NetworkAddressChanged += (_, _) => Refresh();
        NetworkChange.NetworkAvailabilityChanged += (_, _) => Refresh();
    }

    private static void Refresh()
    {
        NetworkConnectionInfo next = Read();
        NetworkConnectionInfo before = current;
        current = next;
        if (next.Kind != before.Kind || next.IsVirtual != before.IsVirtual) KindChanged?.Invoke(next);
    }

    private static NetworkConnectionInfo Read()
    {
        try
        {
            // The first interface that is up and has a gateway carries the traffic.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.GetIPProperties().GatewayAddresses.Count == 0) continue;
                NetworkKind kind = NetworkConnectionClassifier.KindOf(nic.NetworkInterfaceType);
                return new NetworkConnectionInfo(kind, -1, null,
                    NetworkConnectionClassifier.IsVirtual(nic.NetworkInterfaceType, nic.Description));
            }
        }
        catch (NetworkInformationException)
        {
        }
        return NetworkConnectionInfo.Unknown;
    }
}
