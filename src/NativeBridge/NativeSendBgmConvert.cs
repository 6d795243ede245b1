/*
 * Turns interleaved signed 16-bit little-endian PCM into interleaved floats on the same
 * short-sample scale, applying volume and remapping channels frame by frame. Convert reads only
 * its arguments and writes only dst. It returns 0 without writing when an input is missing or dst
 * is too short.
 */
namespace PribeZa.NativeBridge;

/// s16le の音源 PCM（任意チャンネル数）を送信用の float サンプルへ変換する純粋変換。
/// 音量積・チャンネル調整（単一→複数は複製／それ以外は対応チャンネルの平均）・
/// クリップ無し。戻りはフレーム数。
internal static class NativeSendBgmConvert
{
    public static int Convert(byte[] pcm, int byteCount, int srcChannels, int dstChannels,
        float volume, float[] dst)
    {
        if (pcm is null || dst is null || srcChannels <= 0 || dstChannels <= 0)
            return 0;

        // Only whole frames count. A byteCount of 1001 in stereo gives 1001 / 4 = 250 frames, and
        // the trailing byte is ignored. byteCount is also capped at the array length.
        int frames = Math.Min(byteCount, pcm.Length) / (2 * srcChannels);
        if (frames <= 0)
            return 0;
        if (dst.Length < frames * dstChannels)
            return 0;

        for (int f = 0; f < frames; f++)
        {
            int srcBase = f * srcChannels * 2;
            int dstBase = f * dstChannels;
            if (srcChannels == dstChannels)
            {
                for (int c = 0; c < dstChannels; c++)
                {
                    int i = srcBase + c * 2;
                    dst[dstBase + c] = (short)(pcm[i] | (pcm[i + 1] << 8)) * volume;
                }
            }
            else if (srcChannels == 1)
            {
                float v = (short)(pcm[srcBase] | (pcm[srcBase + 1] << 8)) * volume;
                for (int c = 0; c < dstChannels; c++)
                    dst[dstBase + c] = v;
            }
            else
            {
                for (int c = 0; c < dstChannels; c++)
                {
                    float sum = 0.0f;
                    int count = 0;
                    // Source channels are dealt round-robin. Going from 6 to 2 averages channels
                    // 0, 2, 4 into output 0 and 1, 3, 5 into output 1. Going from 2 to 4 fills
                    // outputs 2 and 3 with 0, since no source channel maps to them.
                    for (int ch = c; ch < srcChannels; ch += dstChannels)
                    {
                        int i = srcBase + ch * 2;
                        sum += (short)(pcm[i] | (pcm[i + 1] << 8));
                        count++;
                    }
                    dst[dstBase + c] = count > 0 ? (sum / count) * volume : 0.0f;
                }
            }
        }
        return frames;
    }
}
