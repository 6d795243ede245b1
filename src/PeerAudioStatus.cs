/*
 * Holds one peer's audio and network state as a MessagePack object whose integer keys fix the wire
 * layout, while ReceivedTick stays local. After decoding, IsValid checks the ranges. Describe
 * builds a three-line Japanese summary from the stored byte codes for input mode and network kind
 * and from a message age.
 */
namespace PribeZa;

// A peer's audio status, carried by audio packets (AudioPacket) and the session.

[MessagePack.MessagePackObject]
public sealed class PeerAudioStatus
{
    [MessagePack.Key(0)] public long Sequence { get; set; }
    [MessagePack.Key(1)] public byte InputMode { get; set; }
    [MessagePack.Key(2)] public bool Running { get; set; }
    [MessagePack.Key(3)] public bool MicMuted { get; set; }
    [MessagePack.Key(4)] public bool MicSendEnabled { get; set; }
    [MessagePack.Key(5)] public bool ReverbEnabled { get; set; }
    [MessagePack.Key(6)] public float ReverbSend { get; set; }
    [MessagePack.Key(7)] public int SampleRate { get; set; }
    [MessagePack.Key(8)] public int CaptureBlockSamples { get; set; }

    // ---- 通信環境 ----

    /// <summary><see cref="NetworkKind"/> の数値。未知値は Unknown に丸める。</summary>
    [MessagePack.Key(9)] public byte NetKind { get; set; }

    /// <summary>0〜100 の無線信号品質。有線・未計測は -1。</summary>
    [MessagePack.Key(10)] public sbyte WifiSignalPercent { get; set; } = -1;

    /// <summary>受信側が設定する受信時刻（シリアライズしない）。</summary>
    [MessagePack.IgnoreMember]
    public long ReceivedTick { get; set; }

    /// <summary>
    /// Bytes above 4 map to Unknown instead of being cast to an undefined enum member.
    /// </summary>
    public NetworkKind NetworkKindOf()
        => NetKind <= 4 ? (NetworkKind)NetKind : NetworkKind.Unknown;

    /// <summary>無線信号品質（0〜100）。無線以外・未計測は -1。</summary>
    public int WifiSignalOf()
        => NetworkKindOf() == NetworkKind.Wifi && WifiSignalPercent is >= 0 and <= 100
            ? WifiSignalPercent : -1;

    /// <summary>
    /// VST and VSTBRIDGE share code 3; null or any other string gives 0, which Describe shows as
    /// 不明.
    /// </summary>
    public static byte EncodeMode(string? mode) => (mode?.ToUpperInvariant()) switch
    {
        "ASIO" => 1,
        "WASAPI" => 2,
        "VST" => 3,
        "VSTBRIDGE" => 3,
        _ => 0
    };

    public bool IsValid()
    {
        // Sequence must be positive, so a default zero fails; NaN or infinite ReverbSend fails
        // IsFinite before the 0–1 range is tested, and the block size must fit a ushort.
        return Sequence > 0
            && InputMode <= 3
            && float.IsFinite(ReverbSend)
            && ReverbSend is >= 0f and <= 1f
            && SampleRate is >= 0 and <= 768000
            && CaptureBlockSamples is >= 0 and <= ushort.MaxValue;
    }

    public string Describe(long? ageMs)
    {
        string mode = InputMode switch
        {
            1 => "ASIO",
            2 => "WASAPI",
            3 => "VST",
            _ => "不明"
        };
        // For example, ageMs 6200 gives 6.2秒前の通知 and, being over 5000, also gets the
        // stalled-update note; a null age means the local peer's own values.
        string age = ageMs is null ? "自分の現在値" : $"{ageMs.Value / 1000.0:F1}秒前の通知";
        if (ageMs is > 5000) age += "・更新途絶（最後の状態）";
        // 処理ブロックはサンプル数のまま示し、ms へ換算しない
        string block = CaptureBlockSamples > 0 ? $"{CaptureBlockSamples}サンプル" : "未計測";
        NetworkKind kind = NetworkKindOf();
        int wifi = WifiSignalOf();
        string network = kind == NetworkKind.Wifi
            ? (wifi >= 0 ? $"Wi-Fi（電波 {wifi}%）" : "Wi-Fi（電波 不明）")
            : NetworkConnectionClassifier.Label(kind);
        return $"入力={mode}（{(Running ? "稼働中" : "停止中")}）、マイクミュート={(MicMuted ? "ON" : "OFF")}、マイク送信={(MicSendEnabled ? "ON" : "OFF")}\n"
             + $"送信マイクリバーブ={(ReverbEnabled ? "ON" : "OFF")}（送り {ReverbSend:P0}）、"
             + $"サンプルレート={SampleRate}Hz、処理ブロック={block}、回線={network}\n{age}";
    }
}
