using System.Security.Principal;

namespace PribeZa;

/// <summary>
/// Whether this process runs elevated, and its integrity level. An elevated window does not take
/// drops from Explorer (which runs at medium integrity): Windows blocks them (UIPI).
/// </summary>
internal static class ElevationInfo
{
    public static bool IsElevated { get; } = Environment.IsPrivilegedProcess;

    /// <summary>"Low", "Medium", "High", "System", or "" when it can't be read.</summary>
    public static string IntegrityLevel { get; } = ReadIntegrityLevel();

    public static bool BlocksDragDropFromExplorer => IntegrityLevel is "High" or "System";

    private static string ReadIntegrityLevel()
    {
        if (!OperatingSystem.IsWindows()) return "";
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // The token's mandatory label is one of the groups: S-1-16-<level>.
            foreach (var group in identity.Groups ?? [])
            {
                string sid = group.Value;
                if (!sid.StartsWith("S-1-16-", StringComparison.Ordinal)) continue;
                return int.TryParse(sid.AsSpan(7), out int rid) ? rid switch
                {
                    < 0x2000 => "Low",
                    < 0x3000 => "Medium",
                    < 0x4000 => "High",
                    _ => "System",
                } : "";
            }
        }
        catch (Exception) { }
        return "";
    }
}
