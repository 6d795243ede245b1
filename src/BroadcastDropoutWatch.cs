/*
 * Turns cumulative dropout counters into a log message only when new underruns or mixer stalls
 * appeared since the previous Observe. Observe keeps the last values it saw, computes the
 * differences and passes them to PrimaryDropoutText. That text blames the mixer input when stalls
 * occurred and the output side when only underruns did.
 */
using System.Globalization;

namespace PribeZa;

/// <summary>
/// 配信音の脱落（出力の欠け / ミキサーへ届く音の途切れ）の足跡。
///
/// ネイティブ側の累積カウンターを前回値との差分で見て、増えていれば診断ログ向けの文面を返す。
/// </summary>
internal sealed class BroadcastDropoutWatch
{
    long seenUnderrunEvents;
    long seenUnderrunFrames;
    long seenStallEvents;
    int seenMaxMixerGapUs;

    string PrimaryDropoutText(double intervalSec, long events, long frames, long stalls, int mixerGapUs, int wakeGapUs, bool gapInInterval)
    {
        var inv = CultureInfo.InvariantCulture;
        string span = intervalSec > 0 ? "直近 " + intervalSec.ToString("F0", inv) + " 秒で" : "前回の記録から";
        // Microsecond gaps are shown in milliseconds with one decimal; for example, 12345 becomes
        // 12.3ms.
        string gapText = "配信ミキサーの最大の間隔 " + (mixerGapUs / 1000.0).ToString("F1", inv) + "ms"
                       + (gapInInterval ? " (この間に更新)" : " (起動から)");
        string wakeText = "出力スレッドの最大の起床間隔 " + (wakeGapUs / 1000.0).ToString("F1", inv) + "ms (起動から)";
        if (events > 0)
        {
            return "配信・録音の出力が" + span + " " + events.ToString("N0", inv) + " 回・"
                 + frames.ToString("N0", inv) + " frames 欠けました。"
                 + " 配信ミキサーへ届く音 (マイク・BGM・メンバーの声) の途切れ " + stalls.ToString("N0", inv) + " 回 / " + gapText + " / " + wakeText + "。"
                 + (stalls > 0 ? " 配信ミキサーへ届く音 (ASIO 側) が止まったのが原因です。" : " 配信ミキサーへ届く音は途切れていないので、出力側 (WASAPI / ASIO 出口) の遅れが原因です。");
        }
        return "配信ミキサーへ届く音 (マイク・BGM・メンバーの声) が" + span + " " + stalls.ToString("N0", inv) + " 回止まりました (出力リングが空になりうる長さ)。"
             + " 出力の欠けは記録されていません。" + gapText + "。";
    }

    public string? Observe(long underrunEvents, long underrunFrames, long stallEvents, int maxMixerGapUs, int maxWakeGapUs, double intervalSec)
    {
        // If any counter goes backwards, the baseline resets to 0 and the new totals count as this
        // interval's increase. For example, 5 events after a previous 3 give 2, but 1 after 3
        // gives 1.
        if (underrunEvents < seenUnderrunEvents || underrunFrames < seenUnderrunFrames || stallEvents < seenStallEvents || maxMixerGapUs < seenMaxMixerGapUs)
        {
            // 再起動でネイティブ側の累積カウンターは 0 に戻っている
            seenUnderrunEvents = seenUnderrunFrames = seenStallEvents = seenMaxMixerGapUs = 0;
        }
        long events = underrunEvents - seenUnderrunEvents;
        long frames = underrunFrames - seenUnderrunFrames;
        long stalls = stallEvents - seenStallEvents;
        bool gapInInterval = maxMixerGapUs > seenMaxMixerGapUs;
        seenUnderrunEvents = underrunEvents;
        seenUnderrunFrames = underrunFrames;
        seenStallEvents = stallEvents;
        seenMaxMixerGapUs = maxMixerGapUs;
        // Growth in frames or in the mixer gap alone never produces a message.
        if (events <= 0 && stalls <= 0) return null;
        return PrimaryDropoutText(intervalSec, events, frames, stalls, maxMixerGapUs, maxWakeGapUs, gapInInterval);
    }
}
