/*
 * Turns backend kinds and stored device settings into display strings for the monitor-output and
 * broadcast role cards, without touching any controls. MonitorDeviceName and BroadcastDeviceName
 * pick the stored name for a role. FormatBackendLabel, BackendKindLabel and DeviceLabel turn a
 * kind plus that name into heading text, substituting a placeholder when the name is empty.
 */
namespace PribeZa;

internal static class AudioRoleUiText
/*
 * 目的:   入出力の役割カード (モニター出力 / 配信入力) の見出し文・行見出しの文言を UI から切り離す (純粋ロジック)
 * 方針:   文言を生成するだけで UI コントロールは触らない — 設定から値を受け取り、表示用の文字列を返す。
 *         DeviceLabel は「装置の素名」 — Asio / Wasapi / Rtmp / Obs のときだけ入り、それ以外は ""。
 */
{
    /// <summary>
    /// VstBridge ignores the name, Obs shows the bare name, and any unlisted kind falls to
    /// "TestPump"; for example, Asio with "" gives "ASIO: 未選択".
    /// </summary>
    public static string FormatBackendLabel(AudioBackendKind kind, string deviceName)
    {
        return kind switch
        {
            AudioBackendKind.Asio => deviceName.Length > 0 ? $"ASIO: {deviceName}" : "ASIO: 未選択",
            AudioBackendKind.Wasapi => deviceName.Length > 0 ? $"WASAPI: {deviceName}" : "WASAPI: 既定デバイス",
            AudioBackendKind.VstBridge => "VST / DAW Bridge",
            AudioBackendKind.Rtmp => deviceName.Length > 0 ? $"ネット配信: {deviceName}" : "ネット配信: 未設定",
            AudioBackendKind.Obs => deviceName.Length > 0 ? deviceName : "OBS (プラグイン)",
            _ => "TestPump",
        };
    }

    /// <summary>
    /// backend の種類だけの見出し (「ASIO」「WASAPI」等)
    /// </summary>
    public static string BackendKindLabel(AudioBackendKind kind)
    {
        return kind switch
        {
            AudioBackendKind.Asio => "ASIO",
            AudioBackendKind.Wasapi => "WASAPI",
            AudioBackendKind.VstBridge => "VST / DAW Bridge",
            AudioBackendKind.Rtmp => "ネット配信 (RTMP)",
            AudioBackendKind.Obs => "OBS に直接",
            _ => "TestPump",
        };
    }

    /// <summary>
    /// deviceName must not be null because Length is read. VstBridge and the default arm return "",
    /// so only Asio, Wasapi, Rtmp and Obs get a label.
    /// </summary>
    public static string DeviceLabel(AudioBackendKind kind, string deviceName)
    {
        return kind switch
        {
            AudioBackendKind.Asio => deviceName.Length > 0 ? deviceName : "未選択",
            AudioBackendKind.Wasapi => deviceName.Length > 0 ? deviceName : "既定デバイス",
            AudioBackendKind.Rtmp => deviceName.Length > 0 ? deviceName : "未設定",
            AudioBackendKind.Obs => deviceName.Length > 0 ? deviceName : "OBS (プラグイン)",
            _ => "",
        };
    }

    /// <summary>
    /// モニター役の「選択済み」デバイス名 (AppSetting.asioSetting.asioDeviceName / monitorAudioSetting.wasapi.
    /// renderDeviceName)。無ければ空
    /// </summary>
    public static string MonitorDeviceName(AppSetting s, AudioBackendKind kind) => kind switch
    {
        AudioBackendKind.Asio => s.asioSetting.asioDeviceName ?? "",
        AudioBackendKind.Wasapi => s.monitorAudioSetting.wasapi.renderDeviceName ?? "",
        _ => "",
    };

    /// <summary>
    /// 配信役の「選択済み」デバイス名。Rtmp の行は URL をそのまま出さず宛先の表示名 (RtmpDestinationPolicy.Describe) にする
    /// </summary>
    public static string BroadcastDeviceName(AppSetting s, AudioBackendKind kind) => kind switch
    {
        AudioBackendKind.Asio => s.broadcastAudioSetting.asio.deviceName ?? "",
        AudioBackendKind.Rtmp => string.IsNullOrWhiteSpace(s.broadcastAudioSetting.Rtmp.url) ? ""
            : RtmpDestinationPolicy.Describe(s.broadcastAudioSetting.Rtmp.service, s.broadcastAudioSetting.Rtmp.url),
        AudioBackendKind.Obs => ObsDirectPolicy.Describe(s.broadcastAudioSetting.Obs.channel),
        _ => s.wasapiSetting.deviceName ?? "",
    };
}
