/*
 * Estimates how many seconds of recording the free storage still allows, and turns that into a
 * warning. Before recording, the rate comes from the 16-bit WAV size; after at least
 * MinMeasureWindowSeconds, a measured rate can be used, and WriteBytesPerSecond keeps the larger
 * of that and a floor. RemainingSeconds also counts the extra bytes that the mix's post-processing
 * will need, scaled by PostProcessFactor. ShouldWarn, FormatWarning and WarningMinuteKey all apply
 * the same one-hour threshold and the same minute rounding.
 */
namespace PribeZa;

using System;

/// <summary>
/// 録音の残り容量表示まわりの判断。実測・見積り・警告の境目をここにまとめる。
/// </summary>
public static class RecordingStoragePolicy
{
    /// <summary>警告を出す、残り時間の境目（秒）。</summary>
    public const double WarningThresholdSeconds = 3600;

    /// <summary>実測を採ってよいまでの秒数。短すぎる窓の実測は使わない。</summary>
    public const double MinMeasureWindowSeconds = 4;

    /// <summary>16ビットWAVのバイト数／秒。</summary>
    public static double WavBytesPerSecond(int sampleRate, int channels) =>
        (double)Math.Max(0, sampleRate) * Math.Max(1, channels) * 2;

    /// <summary>
    /// WAVに重なる後処理の増えるぶんの係数。
    /// 復元の速度が1以外なら加え、WAV以外の形式ならビットレートとWAVの比を加える。
    /// </summary>
    public static double PostProcessFactor(string? format, int bitrateKbps, double restoreSpeed, int sampleRate, int channels)
    {
        var f = 0d;
        // A speed within 0.0001 of 1 adds nothing, and so does a speed that is zero, negative or
        // NaN; a speed of 1.5 adds 1.5.
        if (Math.Abs(restoreSpeed - 1) > 0.0001 && restoreSpeed > 0 && !double.IsNaN(restoreSpeed))
            f += restoreSpeed;
        if (!string.IsNullOrEmpty(format) && !string.Equals(format, "WAV", StringComparison.OrdinalIgnoreCase))
        {
            var wavRate = WavBytesPerSecond(sampleRate, channels);
            // Adds the ratio of compressed bytes to WAV bytes, with the bitrate raised to at least
            // 32 kbps: 128 kbps at 48000 Hz stereo gives 16000 / 192000 ≈ 0.083.
            if (wavRate > 0) f += Math.Max(32, bitrateKbps) * 1000d / 8 / wavRate;
        }
        return f;
    }

    /// <summary>録音開始時点からの実測のバイト/秒。窓が短すぎるなら <c>null</c>。</summary>
    public static double? MeasuredBytesPerSecond(long bytesAtStart, long bytesNow, double windowSeconds)
    {
        // A window shorter than 4 s, a NaN window and a shrinking byte count all give null instead
        // of a rate.
        if (windowSeconds < MinMeasureWindowSeconds || double.IsNaN(windowSeconds)) return null;
        var delta = bytesNow - bytesAtStart;
        if (delta < 0) return null;
        return delta / windowSeconds;
    }

    /// <summary>実測と下限のうち大きいほうを書き込みの速さとする。</summary>
    public static double WriteBytesPerSecond(double? measured, double floorBytesPerSecond) =>
        Math.Max(measured ?? 0, Math.Max(0, floorBytesPerSecond));

    /// <summary>
    /// 残りのストレージで録音できる秒数。速さが求まらなければ <c>null</c>。
    /// ミックスの後処理で要るぶんを空き容量から先に差し引く。
    /// </summary>
    public static double? RemainingSeconds(long freeBytes, double writeBytesPerSecond, double mixBytesPerSecond, double postProcessFactor, long mixBytesSoFar)
    {
        // With write 192000, mix 192000 and factor 0.083, the rate is 208000; a NaN or zero rate
        // fails the check below and yields null.
        var rate = writeBytesPerSecond + Math.Max(0, mixBytesPerSecond) * Math.Max(0, postProcessFactor);
        if (!(rate > 0)) return null;
        var adjustedFree = freeBytes - Math.Max(0L, mixBytesSoFar) * Math.Max(0, postProcessFactor);
        // Space already owed to the mix's post-processing is taken off first, and a negative
        // result is clamped, so the remaining time becomes 0.
        return Math.Max(0, adjustedFree) / rate;
    }

    /// <summary>
    /// 録音を始める前に見積もった書き込みの速さ（バイト/秒）。
    /// マルチトラックならトラック数ぶんを加える。
    /// </summary>
    public static double EstimatedBytesPerSecondBeforeStart(int sampleRate, int channels, bool multiTrack, int expectedTrackCount)
    {
        var wavBytes = WavBytesPerSecond(sampleRate, channels);
        if (!multiTrack) return wavBytes;
        // Counts one WAV stream plus one per expected track: 48000 Hz stereo with 3 tracks gives
        // 192000 × 4 = 768000.
        return wavBytes * (1 + Math.Max(0, expectedTrackCount));
    }

    /// <summary>残り時間が警告の境目を下回っているか（境目はここだけが持つ）。</summary>
    public static bool ShouldWarn(double? remainingSeconds) =>
        remainingSeconds is { } s && s < WarningThresholdSeconds;

    /// <summary>警告の文言。境目を下回っていなければ <c>null</c>。</summary>
    public static string? FormatWarning(double? remainingSeconds)
    {
        if (!ShouldWarn(remainingSeconds)) return null;
        // 3599 s gives 59 minutes, while 59 s gives 0, which picks the under-one-minute text.
        var minutes = (int)Math.Floor(remainingSeconds!.Value / 60);
        return minutes >= 1
            ? $"保存先のストレージ容量があと{minutes}分しかありません"
            : "保存先のストレージ容量があと1分未満しかありません";
    }

    /// <summary>警告を出し直すときに見る分の値。<see cref="FormatWarning"/> と同じ式を持つので取り違えない。</summary>
    public static int WarningMinuteKey(double? remainingSeconds) =>
        ShouldWarn(remainingSeconds) ? Math.Max(0, (int)Math.Floor(remainingSeconds!.Value / 60)) : -1;
}
