/*
 * Feeds the session's local playback flag and the current mic-latency and DAW dry-voice states
 * into SelfOutputRouting.MonitorOn.
 */
namespace PribeZa;

/// <summary>「スピーカー再生」を鳴らすかの判断だけを 1 か所にまとめる。</summary>
/// <remarks>
/// 止めるのは、スピーカー再生が切られている時・マイク遅延の計測中・DAW の戻りが自分の声を含む時。
/// </remarks>
internal static class SelfMonitorGate
{
    public static bool IsOn(AppSetting.SessionSetting s) =>
        SelfOutputRouting.MonitorOn(s.isLocalPlayback, MicLatencyMeasurement.SuppressSelfMonitor,
            VstBridge.VstBridgeService.DawReturnCarriesDryVoiceNow);
}
