/*
 * Estimates the upload bitrate for sending audio to each remote peer, and decides with hysteresis
 * whether a warning shows. Between the 3600 and 4000 kbps thresholds the current state is kept.
 * Static helpers format the rate and build the warning title, detail and suggested actions.
 * UpstreamWarningLatch keeps the on/off state under a lock and feeds it back into NextWarnState on
 * each update.
 */
using System.Globalization;
using MessagePack;

namespace PribeZa;

public static class UpstreamWarningPolicy
{
    /// この値を超えたら警告を出す (4Mbps)
    public const double ShowKbps = 4000;

    /// この値を下回ったら警告を消す (3.6Mbps)
    public const double HideKbps = 3600;

    /// 音声ブロックの既定の長さ (ms)
    public const int EstimateBlockMs = 10;

    /// 上りの見積り (kbps) を返す
    public static double Estimate(int remotePeers, int sampleRate, int sendChannels,
        bool fecEnabled)
    {
        // A missing rate gives 0 kbps, which NextWarnState always treats as no warning.
        if (sampleRate <= 0) return 0;
        // Any channel count is reduced to mono or stereo for the estimate.
        var channels = sendChannels >= 2 ? 2 : 1;
        // The block length in samples comes from the rate, so 48000 Hz × 10 ms / 1000 gives 480
        // samples.
        return PeerCapacity.EstimateUpstreamKbps(remotePeers, sampleRate, channels,
            sampleRate * EstimateBlockMs / 1000, fecEnabled);
    }

    /// 警告の表示状態を次の状態にする (ヒステリシス)。kbps が 2 つのしきい値のあいだは変えない
    public static bool NextWarnState(bool currentlyWarning, double kbps)
    {
        if (!double.IsFinite(kbps) || kbps <= 0) return false;
        // From off, 3800 stays off and 4100 turns on. From on, 3700 stays on and 3500 turns off.
        return currentlyWarning ? kbps >= HideKbps : kbps > ShowKbps;
    }

    public static string FormatRate(double kbps)
    {
        if (!double.IsFinite(kbps) || kbps < 0) kbps = 0;
        // For example, 4200 gives "4.2Mbps" and 850.4 gives "850kbps", using the invariant culture
        // so the decimal point never changes.
        return kbps >= 1000
            ? (kbps / 1000).ToString("0.0", CultureInfo.InvariantCulture) + "Mbps"
            : Math.Round(kbps).ToString("0", CultureInfo.InvariantCulture) + "kbps";
    }

    public static string Title(double kbps)
        => $"上りの通信量が多くなっています (約 {FormatRate(kbps)})";

    public static string Detail(double kbps, int remotePeers, int sendChannels,
        bool fecEnabled)
    {
        var ch = sendChannels >= 2 ? "ステレオ" : "モノラル";
        var fec = fecEnabled ? "オン" : "オフ";
        return $"相手 {remotePeers} 人それぞれへ同じ音声を送るため、上りは人数に比例して増えます。" +
               $"いまの設定 (送信 {ch}・FEC {fec}) で" +
               $"約 {FormatRate(kbps)} の見積りです。回線によっては音が途切れます。";
    }

    /// 上りを下げる操作を案内する
    public static string SuggestedAction(bool fecEnabled, int sendChannels)
    {
        var options = new List<string>(3);
        if (fecEnabled) options.Add("FEC をオフにする (設定 → ネットワーク・同期 →「パケットロス補償 (FEC)」)");
        if (sendChannels >= 2) options.Add("送信をモノラルにする (メニュー → 音声 →「送信チャンネル」)");
        options.Add("人数を減らす");
        var joined = string.Join("、", options);
        // When only the last option is left, the ending changes from "try one of these" to a
        // single suggestion.
        return "音が途切れるときは、" + joined +
               (options.Count > 1 ? "、のどれかを試してください。" : "ことを検討してください。");
    }

    /// 上限人数を超えた状態の見出し
    public static string OverCapacityTitle(int remotePeers)
        => $"相手が {remotePeers} 人います。音が繋がるのは 16 人までです";
}

/// 警告の表示状態を保持する。判定 (UpstreamWarningPolicy) と画面を分ける
public sealed class UpstreamWarningLatch
{
    public static UpstreamWarningLatch Shared { get; } = new();

    private readonly object gate = new();
    private bool warning;

    /// <summary>
    /// Reads under the same lock as Update, so the value is never read halfway through an update.
    /// </summary>
    public bool IsWarning { get { lock (gate) return warning; } }

    /// 新しい見積り (kbps) を渡して、現在の表示状態を返す
    public bool Update(double kbps, int remotePeers)
    {
        lock (gate)
        {
            // 相手が居ないときは送る相手も居ないので警告の対象外
            warning = remotePeers > 0 && UpstreamWarningPolicy.NextWarnState(warning, kbps);
            return warning;
        }
    }

    public void Reset() { lock (gate) warning = false; }
}
