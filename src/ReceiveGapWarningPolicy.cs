/*
 * Decides which fix to suggest when a custom receive buffer is letting incoming audio arrive too
 * late, and builds the Japanese text for the warning bar. Suggest picks between auto-tuning and
 * preset A, or nothing, and Describe turns a verdict and that choice into a title, message and
 * button label. Constants give the show and hide rates, the window length and the minimum packet
 * counts.
 */
using System;

namespace PribeZa;

/// <summary>受信欠損 (相手の音が間に合わず抜ける) を「設定を変えてください」と知らせる条件と、
/// そのバーに出す文。端末に依存しない部分をここに置く。</summary>
public static class ReceiveGapWarningPolicy
{
    /// <summary>比率を測る窓 (秒)。</summary>
    public const int WindowSeconds = 60;

    /// <summary>全体の欠損率がこれ以上で立てる。</summary>
    public const double ShowRate = 0.03;

    /// <summary>名指しで伝える線。全体で届く音の 3% を下回っていても、届いていない相手が
    /// いれば黙らない。</summary>
    public const double ShowWorstPeerRate = 0.08;

    /// <summary>立てるのとは別の線で静める。</summary>
    public const double HideRate = 0.01;
    public const double HideWorstPeerRate = 0.03;

    /// <summary>立てるのに要る最少の窓包。</summary>
    public const long MinWindowPackets = 3000;
    public const long MinWorstPeerPackets = 3000;

    /// <summary>出す提案。カスタムでないか、バッファがプリセット A 以上なら None。</summary>
    public static ReceiveGapSuggestion Suggest(bool isCustom, int bufferSamples,
        bool autoTune, int autoCeilingSamples, int presetASamples)
    {
        // Example: a custom buffer of 960 with ceiling 960 gives Auto when autoTune is on. With
        // autoTune off it falls through to the preset A comparison.
        if (!isCustom) return ReceiveGapSuggestion.None;
        // 自動調整中は天井と同じ値でも、まだ届く余地があるとみなして提案する。
        if (bufferSamples < autoCeilingSamples || (autoTune && bufferSamples <= autoCeilingSamples))
            return ReceiveGapSuggestion.Auto;
        if (bufferSamples < presetASamples || (autoTune && bufferSamples <= presetASamples))
            return ReceiveGapSuggestion.PresetA;
        return ReceiveGapSuggestion.None;
    }

    public readonly record struct Notice(string Title, string Message, string ActionText);

    /// <summary>バーの文。</summary>
    public static Notice Describe(ReceiveGapVerdict v, ReceiveGapSuggestion suggestion,
        double bufferMs, bool autoTune, double presetMs)
    {
        // Any suggestion other than PresetA, None included, is worded as preset B.
        string p = suggestion == ReceiveGapSuggestion.PresetA ? "A" : "B";
        string whose = v.ByWorstPeer && !string.IsNullOrEmpty(v.WorstPeerName)
            ? $"{v.WorstPeerName} さんから届いた音"
            : "相手から届いた音";
        // The named peer's rate is shown only for a worst-peer verdict, so the percentage matches
        // whose audio the text names.
        double rate = v.ByWorstPeer ? v.WorstPeerRate : v.Rate;
        string buf = $"{bufferMs:0.#} ms" + (autoTune ? "・自動調整" : "");
        return new Notice(
            "相手の音が途切れています",
            $"直近 1 分で、{whose}の {FormatPercent(rate)} が間に合っていません。"
                + $"カスタムの受信バッファ ({buf}) では足りないようです。"
                + (suggestion == ReceiveGapSuggestion.Auto
                    ? $"\n「オート」にすると、足りない相手にだけ自動で増やします (最大 {presetMs:0} ms)。"
                      + "ほかの相手の遅れは増えません。"
                    : $"\nプリセット {p} ({presetMs:0} ms) にすると、遅れは少し増えますが途切れにくくなります。"),
            suggestion == ReceiveGapSuggestion.Auto ? "オートにする" : $"プリセット {p} にする");
    }

    /// <summary>パーセントの表示。小さい値で 0% にならないよう小数第 1 位まで出す。</summary>
    public static string FormatPercent(double rate)
    {
        double pct = rate * 100.0;
        // Below 1% one decimal is kept, so 0.004 gives "0.4%", while 0.0349 is rounded to "3%".
        return pct < 1.0 ? $"{pct:0.#}%" : $"{Math.Round(pct):0}%";
    }
}
