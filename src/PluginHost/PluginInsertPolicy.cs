/*
 * Converts a plugin's latency in samples to milliseconds at a fixed 48 kHz rate, sorts it into
 * four levels against two thresholds, and turns the level into the Japanese label the user sees.
 * It also joins insert slots into one comparable text signature, rejects instrument plugins by
 * their pipe-separated category string, guesses whether a plugin is a voice changer, and formats
 * processing time against the time one audio block lasts. Every member is static and keeps no
 * state.
 */
using System.Runtime.InteropServices;
using PribeZa.NativeBridge;


namespace PribeZa.PluginHost;

/// <summary>
/// 外部プラグインを差し込むときの判定と表示文言。
/// </summary>
internal static class PluginInsertPolicy
{
    // 想定するサンプリング周波数 (48 kHz)。
    public const int SampleRate = 48000;
    /// <summary>
    /// Latency at or above this many milliseconds is labeled Caution, which at 48 kHz is 240
    /// samples.
    /// </summary>
    public const double CautionMs = 5.0;
    /// <summary>
    /// Latency at or above this is labeled DuetUnfit, which at 48 kHz is 960 samples.
    /// </summary>
    public const double DuetUnfitMs = 20.0;

    /// <summary>
    /// Zero or negative counts give 0 ms rather than a negative time, and 480 samples gives 480 *
    /// 1000 / 48000 = 10 ms.
    /// </summary>
    public static double SamplesToMs(int samples) =>
        samples > 0 ? samples * 1000.0 / SampleRate : 0;

    public static LatencyLevel ClassifyLatency(int samples)
    {
        var ms = SamplesToMs(samples);
        // Non-positive counts are None before any threshold is checked. 240 samples is exactly 5.0
        // ms and so Caution, while 239 samples is about 4.98 ms and so Ok.
        if (samples <= 0) return LatencyLevel.None;
        if (ms >= DuetUnfitMs) return LatencyLevel.DuetUnfit;
        if (ms >= CautionMs) return LatencyLevel.Caution;
        return LatencyLevel.Ok;
    }

    public static string LatencyText(int samples)
    {
        var ms = SamplesToMs(samples);
        // The text rounds to one decimal, but the level uses the unrounded value, so 239 samples
        // reads 5.0 ms yet gets the Ok wording.
        return ClassifyLatency(samples) switch
        {
            LatencyLevel.None => "追加の遅延なし",
            LatencyLevel.Ok => $"追加の遅延 {ms:0.0} ms",
            LatencyLevel.Caution => $"追加の遅延 {ms:0.0} ms (相手に届く声と自分の耳がその分遅れます)",
            _ => $"追加の遅延 {ms:0.0} ms — デュエットには向きません (相手に届く声と自分の耳がその分遅れます)"
        };
    }

    public enum LatencyLevel
    {
        None,
        Ok,
        Caution,
        DuetUnfit
    }

    /// <summary>
    /// 差し込んだものの構成を1つの文字列に並べる。
    /// </summary>
    public static string ChainSignature(IEnumerable<(string File, string ParamsBase64, string StateName)> slots) =>
        string.Join("\n", slots.Select(s => s.File + "\t" + s.ParamsBase64 + "\t" + s.StateName));

    /// <summary>差し込める種類かどうか。楽器は差し込まない。</summary>
    public static bool IsInsertableCategory(string? subCategories)
    {
        if (string.IsNullOrEmpty(subCategories)) return true;
        // Only a whole segment equal to Instrument, ignoring case, rejects the plugin:
        // "Fx|Instrument" is rejected, but "Fx|Instruments" passes.
        if (subCategories.Split('|').Any(p => p.Equals("Instrument", StringComparison.OrdinalIgnoreCase))) return false;
        return true;
    }

    /// <summary>名前と種類からボイスチェンジャーらしいかを見る。</summary>
    public static bool LooksLikeVoiceChanger(string? name, string? subCategories)
    {
        var n = name ?? "";
        // One match is enough: Pitch Shift anywhere in the category in any case, voice in the name
        // in any case, or either Japanese word, which is compared with the default Contains.
        return (subCategories ?? "").Contains("Pitch Shift", StringComparison.OrdinalIgnoreCase)
            || n.Contains("voice", StringComparison.OrdinalIgnoreCase)
            || n.Contains("ボイス")
            || n.Contains("ボイチェン");
    }

    /// <summary>処理時間の表示。ブロック長がわかれば予算も添える。</summary>
    public static string ProcessTimeText(long lastNs, long maxNs, int blockFrames)
    {
        // The text is empty only when both timings are non-positive.
        if (lastNs <= 0 && maxNs <= 0) return "";
        var text = $"処理 {lastNs / 1000.0:0} µs (最大 {maxNs / 1000.0:0} µs)";
        if (blockFrames > 0)
        {
            // The budget is the real time one block covers at 48 kHz, so 480 frames gives 10000
            // µs.
            var budgetUs = blockFrames * 1_000_000.0 / SampleRate;
            text += $" / 予算 {budgetUs:0} µs";
        }
        return text;
    }
}
