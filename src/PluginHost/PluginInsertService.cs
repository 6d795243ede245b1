/*
 * Keeps one PluginInsertPoint for each of four fixed insert points (mic, monitor, send, broadcast)
 * and maps each point number to its session setting, a display name and a key. Apply gives each
 * point its own setting, and on the first call it starts a timer that ticks every point once a
 * second. Detach detaches every point and raises Changed. For looks up a point by its number,
 * which works because each constant equals its position in AllPoints.
 */
using System.Linq;
using System.Runtime.InteropServices;
using PribeZa.NativeBridge;


namespace PribeZa.PluginHost;

static class PluginInsertService
{
    public const int PointMic = 0;
    public const int PointMonitorOut = 1;
    public const int PointSendOut = 2;
    public const int PointBroadcastOut = 3;

    public static readonly int[] AllPoints = [PointMic, PointMonitorOut, PointSendOut, PointBroadcastOut];

    static readonly PluginInsertPoint[] points =
        AllPoints.Select(p => new PluginInsertPoint(p)).ToArray();

    public static event Action Changed;
    internal static void RaiseChanged() => Changed?.Invoke();

    /// <summary>
    /// Out-of-range numbers are clamped instead of throwing, so -1 gives the mic point and 9 gives
    /// the broadcast point.
    /// </summary>
    public static PluginInsertPoint For(int point) =>
        points[Math.Clamp(point, 0, points.Length - 1)];

    /// <summary>
    /// Unknown point numbers fall back to the mic setting, the same fallback that PointName and
    /// PointKey use.
    /// </summary>
    public static AppSetting.SessionSetting.PluginInsertSetting SettingOf(
        AppSetting.SessionSetting s, int point) =>
        point switch
        {
            PointMonitorOut => s.monitorOutPluginInsert,
            PointSendOut => s.sendOutPluginInsert,
            PointBroadcastOut => s.broadcastOutPluginInsert,
            _ => s.micPluginInsert
        };

    public static string PointName(int point) => point switch
    {
        PointMonitorOut => "モニター (耳に届く音)",
        PointSendOut => "送信 (相手に届く音)",
        PointBroadcastOut => "配信・録音",
        _ => "自分のマイク"
    };

    public static string PointKey(int point) => point switch
    {
        PointMonitorOut => "monitor",
        PointSendOut => "send",
        PointBroadcastOut => "broadcast",
        _ => "mic"
    };

    public static void Apply(NativeAudioCoreBridge c, AppSetting.SessionSetting s)
    {
        foreach (var p in points) p.Apply(c, SettingOf(s, p.Point));
        // The timer is created only once and later Apply calls reuse it. It first fires after one
        // second, and its callback runs on a thread-pool thread.
        timer ??= new System.Threading.Timer(_ =>
        {
            foreach (var p in points) p.Tick();
        }, null, 1000, 1000);
    }

    public static void Detach(NativeAudioCoreBridge c)
    {
        foreach (var p in points) p.Detach(c);
        RaiseChanged();
    }

    private static System.Threading.Timer timer;
    /// <summary>
    /// A random GUID written as 32 hex digits without hyphens gives a state file name that is very
    /// unlikely to collide.
    /// </summary>
    public static string NewStateFileName() => Guid.NewGuid().ToString("N") + ".vststate";
}
