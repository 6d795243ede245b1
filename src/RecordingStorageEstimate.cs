namespace PribeZa;

/// <summary>録音保存先の空き容量・最近の実績から録音可能時間を推定する表示用データ。</summary>
public sealed record RecordingStorageEstimate(
    bool Recording,
    string Folder,
    long FreeBytes,
    double WriteBytesPerSecond,
    double PostProcessFactor,
    bool Measured,
    double? RemainingSeconds,
    DateTime CapturedAtUtc);
