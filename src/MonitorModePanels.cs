namespace PribeZa;

/// <summary>
/// Monitor オーディオ source ごとのセクション表示責務（ADR 0025）。
/// Settings パネルは Monitor 再生経路の設定を描く（MonitorAudioController と同じ「選択した文脈」を読む）。
/// </summary>
public readonly record struct MonitorModePanels(
    bool Asio,
    bool VstReturnBuffer,
    bool Wasapi,
    bool UseAsioToggleEnabled);
