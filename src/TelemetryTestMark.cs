/*
 * Data is marked as test data when either test flag is set or the monitor backend is TestPump, in
 * any letter case.
 */
namespace PribeZa;

/// <summary>試験用の状態で送るデータには印を付け、実データと混ぜない</summary>
internal static class TelemetryTestMark
{
    public static bool ShouldMark(bool testInstance, bool separateSettingDir, string? monitorBackend)
        => testInstance | separateSettingDir ||
            string.Equals(monitorBackend, "TestPump", StringComparison.OrdinalIgnoreCase);
}
