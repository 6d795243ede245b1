/*
 * Builds the Japanese advice text shown when this receiver finds audio that never arrived or
 * arrived too late. Amount and Sender carry the measured rates and the sender's state in, and the
 * small formatters turn rates and fractions into short text. NotArrivedAdvice starts with a
 * network remark and then picks one remedy, checked in this order: packets too small, packets too
 * large for FEC, FEC already on, FEC to be turned on. The late-audio helpers suggest larger
 * buffers. AllPeersNotArrivedAdvice blames this PC when several peers lose audio at once. No state
 * is shared between calls.
 */
using System.Globalization;

namespace PribeZa.Mcp;

/// <summary>
/// 受信側が見つけた「届いていない音声」への対処案。対処はどれも「送る側の操作」。
/// </summary>
internal static class ReceiveLossAdvice
{
    public enum FecState { Unknown, On, Off }

    /// <summary>届いていない音・間に合わなかった音の量。<see cref="PerSec"/> は算出できないときは null。</summary>
    public readonly record struct Amount(double? PerSec, double Fraction);

    /// <summary>送る側の状態。</summary>
    public readonly record struct Sender(
        string Name,
        bool IsSelf,
        int PacketFrames,
        int Channels,
        string Mode,
        FecState Fec,
        long FecRecovered,
        double PacketsPerSec,
        string NetKind,
        int WifiSignalPercent);

    /// <summary>
    /// Packet size below which NotArrivedAdvice first asks for a larger buffer, and the size it
    /// then suggests; it is doubled to 256 for mono when packets are too large for FEC.
    /// </summary>
    public const int SmallPacketFrames = 128;
    /// <summary>
    /// One FEC payload holds two packets of 16-bit PCM, so FecMaxFrames gives 1200 / 2 / (2 × 2) =
    /// 150 frames for stereo and 1200 / 2 / 2 = 300 for mono.
    /// </summary>
    public const int FecMaxCombinedPayloadBytes = 1200;

    public const string NotArrivedReceiverNote = "こちらの受信バッファを増やしても、届いていない音は戻りません。";

    /// <summary>割合を百分率の文字列にする。0.1% 未満はそう書く。</summary>
    public static string Pct(double rate) => !(rate > 0)
        ? "0%"
        : rate < 0.001
            ? "0.1% 未満"
            : (rate * 100).ToString("0.0", CultureInfo.InvariantCulture) + "%";

    public static string Rates(Amount notArrived, Amount late)
        => $"届いていない音声: {Describe(notArrived)} / 間に合わなかったと思われる音声: {Describe(late)}";

    /// <summary>回数が分かるときは「1 秒に n 回 (割合)」、分からないときは割合だけ。</summary>
    public static string Describe(Amount a) => a.PerSec is { } r
        ? $"1 秒に {PerSec(r)} ({Pct(a.Fraction)})"
        : Pct(a.Fraction);

    /// <summary>見出しの後ろに付ける値。値は <see cref="Describe"/> と同じ。</summary>
    public static string TitleSuffix(Amount a) => a.PerSec is { } r
        ? $" (1 秒に {PerSec(r)}、{Pct(a.Fraction)})"
        : $" ({Pct(a.Fraction)})";

    /// <summary>
    /// Zero, negative and NaN print "0 回". Rates of 10 and above are rounded to a whole number with
    /// separators, so 1234.6 prints "1,235 回". Rates from 0.1 up to 10 keep one decimal, so 3.14
    /// prints "3.1 回".
    /// </summary>
    public static string PerSec(double perSec) => !(perSec > 0)
        ? "0 回"
        : perSec < 0.1
            ? "0.1 回未満"
            : !(perSec < 10)
                ? Math.Round(perSec).ToString("N0", CultureInfo.InvariantCulture) + " 回"
                : perSec.ToString("0.0", CultureInfo.InvariantCulture) + " 回";

    /// <summary>FEC を付けられる 1 回あたりの最大サンプル数。</summary>
    public static int FecMaxFrames(int channels) => channels <= 0
        ? 0
        : FecMaxCombinedPayloadBytes / 2 / (channels * 2); // 2 パケットぶんを 1 つに入れる・16bit PCM

    public static string NotArrivedAdvice(Sender s)
    {
        string who = s.IsSelf ? "" : $"{s.Name}さん";

        // Ask and they switch the wording between an instruction to this user and a request to
        // relay to the named sender. Every phrase passed to Ask ends in a verb stem that the
        // appended 「てください」 completes.
        string Ask(string doThis) => s.IsSelf ? $"{doThis}てください" : $"{who}に、{doThis}てもらってください";
        string they = s.IsSelf ? "こちらは" : $"{who}は";

        var parts = new List<string>();
        // The network remark is added first and stays in front of whichever remedy follows. A
        // negative signal percent leaves the strength out.
        if (s.NetKind == "wifi")
            parts.Add($"{they} Wi-Fi でつないでいます{(s.WifiSignalPercent >= 0 ? $" (電波 {s.WifiSignalPercent}%)" : "")}。{Ask("有線 LAN でつなぐようにし")}。");
        else if (s.NetKind == "mobile")
            parts.Add($"{they}モバイル回線 (テザリングなど) でつないでいます。{Ask("光回線などの固定回線でつなぐようにし")}。");

        // The buffer phrase is shared by every remedy below. Any mode other than ASIO or VST gets
        // the generic device wording.
        string bufferSetting = s.Mode switch
        {
            "ASIO" => "「設定」→「モニター音声」→「ASIO設定パネル」で ASIO の",
            "VST" => "DAW のオーディオ設定で",
            _ => "音声機器の",
        };

        // 細かく分けて送っているときは、まずそれを案内する
        if (s.PacketFrames is > 0 and < SmallPacketFrames)
        {
            // Packets of 1 to 127 frames return here, before any FEC advice. For example, 64
            // frames at about 750 packets a second asks for 128.
            string rate = s.PacketsPerSec > 0 ? $"、1 秒に約 {s.PacketsPerSec:N0} 個" : "";
            parts.Add(string.Concat($"{Ask($"{bufferSetting}バッファサイズを {SmallPacketFrames} 程度にし")}。" +
                      $"いまは {s.PacketFrames} サンプルずつ{rate}に分けて送っています。",
                "細かく分けるほど数が増え、回線や機器によっては途中で落ちやすくなります。"));
            return string.Join(" ", parts);
        }

        // A channel count of 0 or less uses the mono cap of 300 frames, so this check only fires
        // for packets too large even for mono.
        int fecMax = s.Channels > 0
            ? FecMaxFrames(s.Channels)
            : FecMaxFrames(1); // チャンネル数が分からないときは上限が最も大きいモノラルで数える

        // 送る量が FEC を付けられる大きさを超えているときは、先に小さくしてもらう
        if (s.PacketFrames is > 0 && s.PacketFrames > fecMax)
        {
            // Mono is asked for 256 frames, which fits under its cap of 300. Stereo and unknown
            // counts are asked for 128, which fits under 150. For example, stereo at 256 frames
            // exceeds 150, so the advice asks for 128 and FEC, plus the mono send hint.
            int smaller = s.Channels == 1 ? 2 * SmallPacketFrames : SmallPacketFrames;
            string ch = s.Channels >= 2 ? "ステレオ" : s.Channels == 1 ? "モノラル" : "";
            string cap = ch.Length > 0 ? $"{ch}で {fecMax} サンプルまで" : $"モノラルでも {fecMax} サンプルまで";
            parts.Add(string.Concat($"{they} 1 回に {s.PacketFrames} サンプル{(ch.Length > 0 ? $" ({ch}) " : "")}ずつ送っていて、パケットロス補償 (FEC) を付けられる大きさ" +
                      $" ({cap}) を超えています。{Ask($"{bufferSetting}バッファサイズを {smaller} 程度にしたうえで、「設定」→「ネットワーク」→「パケットロス補償 (FEC)」を ON にし")}。",
                s.Channels >= 2 ? " 声だけなら「設定」→「モニター音声」→「共通オーディオ設定」の「送信チャンネル」をモノラルにしても付けられるようになります。" : ""));
            return string.Join(" ", parts);
        }

        // Only when the channel count is exactly 0: packets above 300 frames already returned
        // above, so the stereo caveat applies to 151 to 300 frames.
        string stereoOffNote = s.Channels == 0 && s.PacketFrames > FecMaxFrames(2) // チャンネル数が分からないときはステレオの上限も案内する
            ? $" ただしステレオで送っていると、1 回 {FecMaxFrames(2)} サンプルを超える大きさ (いまは {s.PacketFrames}) には FEC を付けられません。" +
              $"ON にしても戻らなければ、{bufferSetting}バッファサイズを {SmallPacketFrames} 程度にし{(s.IsSelf ? "てください" : "てもらってください")}。"
            : "";

        // With FEC already on, only a single missing packet in a row can be rebuilt, so the advice
        // turns to the line. The stereo caveat is not added in this branch.
        if (s.Fec == FecState.On)
        {
            string how = s.FecRecovered > 0 ? $" (こちらで戻せた音 {s.FecRecovered:N0} 個)" : "";
            parts.Add($"{they}パケットロス補償 (FEC) をすでに使っていますが{how}、続けて 2 つ以上欠けた音は戻せません。{Ask($"{(s.IsSelf ? "この PC の" : "")}回線 (Wi-Fi・中継機・混み合う時間帯) を確かめ")}。");
            return string.Join(" ", parts);
        }
        // Reached when FEC is Off or Unknown. The note warns that a buffer preset button turns FEC
        // off again, so FEC must be switched on after the preset is chosen.
        parts.Add(
            Ask("「設定」→「ネットワーク」→「パケットロス補償 (FEC)」を ON にし") +
            $"。1 つだけ欠けた音は、受け取った側で元に戻せるようになります ({(s.IsSelf ? "" : $"{who}の")}送る量は約 2 倍になります。通信バッファのプリセットのボタンを押すと OFF に戻るので、プリセットを選んだ後で ON にします)。" +
            stereoOffNote);
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Below 20 ms suggests preset B or A, and 20 to 49 ms suggests A. Zero, negative and 50 ms or
    /// more point to the custom slider. The current value appears only when positive, rounded to
    /// whole milliseconds.
    /// </summary>
    public static string MonitorLateAdvice(double bufferMs)
    {
        string currentPart = bufferMs > 0
            ? "いまの受信バッファは " + bufferMs.ToString("0", CultureInfo.InvariantCulture) + "ms。"
            : "";
        string target = bufferMs > 0 && bufferMs < 20
            ? "プリセットなら B「低遅延で合奏」(20ms) か A「高音質トーク」(50ms) へ"
            : bufferMs > 0 && bufferMs < 50
                ? "プリセットなら A「高音質トーク」(50ms) へ"
                : "「カスタム」でスライダーを右へ";
        return $"「設定」→「通信バッファ・音質」でバッファサイズを大きくしてください ({currentPart}{target})。大きくするほど相手の声が遅れて聞こえます。";
    }

    public static string RemoteLateAdvice(string name)
        => $"{name}さんに「設定」→「通信バッファ・音質」でバッファサイズを大きくしてもらってください (プリセットなら B「低遅延で合奏」か A「高音質トーク」)。";

    /// <summary>
    /// The current value is shown only when positive. Otherwise only the recommended 100 ms
    /// appears.
    /// </summary>
    public static string BroadcastLateAdvice(double bufferMs)
        => "「設定」→「配信・録音出力」→「配信受信バッファ」を大きくしてください" + (bufferMs > 0
            ? " (いま " + bufferMs.ToString("0", CultureInfo.InvariantCulture) + "ms・推奨 100ms)"
            : " (推奨 100ms)") + "。大きくするほど配信の音が遅れます。";

    public static string AllPeersNotArrivedAdvice(int lossyPeers, string netKind, int wifiSignalPercent)
    {
        string network = netKind == "wifi"
            ? " この PC は Wi-Fi でつないでいます" + (wifiSignalPercent >= 0 ? $" (電波 {wifiSignalPercent}%)" : "") + "。有線 LAN でつなぐと直ることが多いです。"
            : netKind == "mobile"
                ? " この PC はモバイル回線 (テザリングなど) でつないでいます。固定回線でつないでください。"
                : "";
        return $"{lossyPeers} 人の声が同じように届いていないので、相手ではなくこの PC の受け取り側" +
               " (回線・Wi-Fi・ルーター・同じ回線での大きなダウンロードや動画) が原因の可能性が高いです。" + network;
    }
}
