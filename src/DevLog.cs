namespace PribeZa;

/// <summary>The developer log of caught exceptions: written to the app log.</summary>
internal static class DevLog
{
    public static void WriteException(string message, Exception ex) => AppLog.Warn("Dev", message, ex);
}
