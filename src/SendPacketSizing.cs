/*
 * Holds the sizing rules for audio send chunks. The byte budget, 1200 or 600 with FEC, divided by
 * two bytes per channel per frame, gives the most frames a chunk may hold. The chosen chunk must
 * divide the block evenly, and a debug setting can force a size.
 */
namespace PribeZa;

// How the audio send path (AsioManager, AudioSendPacketizer) sizes its packets.

internal static class SendPacketSizing
{
    /// <summary>送信用データペイロードの目標最大バイト数。</summary>
    public const int PayloadBudgetBytes = 1200;

    /// <summary>送信用データペイロードの最大バイト数。</summary>
    public const int MaxCombinedPayloadBytes = 1200;

    /// <summary>The largest UDP payload that an Ethernet MTU of 1500 carries without IP fragmentation (1500 - 20 - 8).</summary>
    public const int MaxDatagramWithoutFragmentation = 1472;

    /// <summary>送信チャンクの最小値（フレーム数）。<see cref="NativeTxCanonicalFrames"/> 参照。</summary>
    public const int NativeTxCanonicalMin = 32;

    /// <summary>送信チャンクの最大値（フレーム数）。</summary>
    public const int NativeTxCanonicalMax = 256;

    /// <summary>FEC 有効時は予算を半分にする。</summary>
    public static int EffectiveBudgetBytes(bool fecEnabled) => fecEnabled ? 600 : PayloadBudgetBytes;

    /// <summary>素 PCM 経路で送信キューへ enqueue するチャンクの 1 ch あたりフレーム数を返す。
    /// ペイロード予算を超える場合は、予算内で割り切れるできるだけ大きなチャンクへ分割する。</summary>
    public static int GetChunkSamples(int blockSamples, int channels, bool fecEnabled)
    {
        if (blockSamples <= 0 || channels <= 0)
            return blockSamples;
        // デバッグ用の固定チャンク指定。
        var forced = AppSetting.Instance.debugSetting.forceSendChunkSamples;
        // The forced size applies here only when it divides the block.
        if (forced > 0 && forced <= blockSamples && blockSamples % forced == 0)
            return forced;
        var bytesPerFrame = channels * 2; // 素 PCM Int16 前提
        var maxByBudget = EffectiveBudgetBytes(fecEnabled) / bytesPerFrame;
        if (maxByBudget <= 0)
            return blockSamples;
        // For stereo without FEC, 1200 / 4 = 300 frames, so a 256-frame block is sent whole.
        if (blockSamples <= maxByBudget)
            return blockSamples;

        // ペイロード予算以下で、かつできるだけ大きな「ブロック」要素を選ぶ。
        var minByChunkSize = Math.Max(1, maxByBudget / 2);
        // The search goes down only to half the budget. A stereo 480-frame block with a budget of
        // 300 returns 240. With no divisor in range, the whole block is returned even though it
        // exceeds the budget.
        for (var chunk = maxByBudget; chunk >= minByChunkSize; chunk--)
        {
            if (blockSamples % chunk == 0)
                return chunk;
        }

        return blockSamples;
    }

    /// <summary>ブロックを割り切る、予算内かつ 32..256 に収まる最大の送信フレーム数を返す。</summary>
    public static int NativeTxCanonicalFrames(int blockFrames, int channels, bool fecEnabled)
    {
        if (blockFrames <= 0 || channels <= 0)
            return NativeTxCanonicalMin;
        var forced = AppSetting.Instance.debugSetting.forceSendChunkSamples;
        // Unlike GetChunkSamples, a forced value inside 32..256 is used even when it does not
        // divide the block.
        if (forced >= NativeTxCanonicalMin && forced <= NativeTxCanonicalMax)
            return forced;
        var maxByBudget = EffectiveBudgetBytes(fecEnabled) / (channels * 2);
        // A stereo 512-frame block with FEC has a budget of 600 / 4 = 150, so the search starts at
        // 150 and returns 128.
        var start = Math.Min(Math.Min(NativeTxCanonicalMax, maxByBudget), blockFrames);
        for (var frames = start; frames >= NativeTxCanonicalMin; frames--)
        {
            if (blockFrames % frames == 0)
                return frames;
        }

        // Blocks under 32 frames, or with no divisor from 32 up to the start, get 32.
        return NativeTxCanonicalMin;
    }

    public static bool ExceedsBudget(int payloadBytes) => payloadBytes > PayloadBudgetBytes;
}
