/*
 * Converts float BGM sample blocks into interleaved output at a 16-bit scale of ±32767. Convert
 * maps sourceChannels to outputChannels frame by frame. It copies when the counts are equal, fans
 * out when the source is mono, and otherwise averages the source channels whose index equals c
 * modulo outputChannels. ConvertProgram writes six groups per frame, each outputChannels wide:
 * main, guide and four band groups. It uses Map for channel mapping and VocalCancelCoefficients to
 * weight one set of band values per frame. Both converters reallocate destination only when it is
 * too small and return the frame count; invalid sizes return 0 and leave destination unchanged.
 */
namespace PribeZa;

/// <summary>
/// BGM のメインチャンネル数を出力側のインターリーブ順へ変換する純粋計算。
/// </summary>
internal static class NativeBgmProgramConverter
{
    /// <summary>
    /// Number of groups that ConvertProgram interleaves into each frame.
    /// </summary>
    internal const int Groups = 6;

    /// <summary>
    /// ソースのチャンネル数を出力チャンネル数へ写し、16 ビット基準の値へ変換する。
    /// </summary>
    internal static int Convert(
        float[] source,
        int sourceFloats,
        int sourceChannels,
        int outputChannels,
        ref float[] destination)
    {
        if (source == null || sourceFloats <= 0 || sourceChannels <= 0 || outputChannels <= 0) return 0;
        // A trailing partial frame is dropped. For example, 7 floats at 2 channels gives 3 frames.
        var frames = sourceFloats / sourceChannels;
        var requiredFloats = frames * outputChannels;
        // The buffer only grows. A larger buffer is reused, and its floats beyond requiredFloats
        // are not touched.
        if (destination.Length < requiredFloats) destination = new float[requiredFloats];

        for (var frame = 0; frame < frames; frame++)
        {
            var srcBase = frame * sourceChannels;
            var dstBase = frame * outputChannels;
            if (sourceChannels == outputChannels)
            {
                for (var c = 0; c < outputChannels; c++)
                    destination[dstBase + c] = ToPcm16Scale(source[srcBase + c]);
            }
            else if (sourceChannels == 1)
            {
                var mono = ToPcm16Scale(source[srcBase]);
                for (var c = 0; c < outputChannels; c++) destination[dstBase + c] = mono;
            }
            else
            {
                // Output c averages source channels c, c+out and so on before scaling. Going from
                // 6 channels to 2, output 0 averages sources 0, 2 and 4. Going from 2 channels to
                // 4, outputs 2 and 3 find no source and are written as 0.
                for (var c = 0; c < outputChannels; c++)
                {
                    var sum = 0f;
                    var count = 0;
                    for (var n = c; n < sourceChannels; n += outputChannels)
                    {
                        sum += source[srcBase + n];
                        count++;
                    }
                    destination[dstBase + c] = count > 0 ? ToPcm16Scale(sum / count) : 0f;
                }
            }
        }
        return frames;
    }

    /// <summary>
    /// nativeprogram の計算木。
    /// インターリーブ順は 主 / ガイド / vc_f / vc_c / vc_p / vc_s で、各グループが出力ch 数を持つ。
    /// </summary>
    internal static int ConvertProgram(
        float[] main,
        float[] guide,
        float[] bands,
        int sourceFloats,
        int sourceChannels,
        int outputChannels,
        ref float[] destination)
    {
        // guide and bands may be null, and their groups are then filled with zeros.
        if (main == null || sourceFloats <= 0 || sourceChannels <= 0 || outputChannels <= 0) return 0;

        var frames = sourceFloats / sourceChannels;
        var vcWidth = outputChannels * Groups;
        var requiredFloats = frames * vcWidth;
        if (destination.Length < requiredFloats) destination = new float[requiredFloats];

        for (var frame = 0; frame < frames; frame++)
        {
            var srcBase = frame * sourceChannels;
            // The frame stride is outputChannels times 6. For stereo that is 12 floats: 0-1 main,
            // 2-3 guide, 4-5 vc_f, 6-7 vc_c, 8-9 vc_p and 10-11 vc_s.
            var dstBase = frame * vcWidth;
            for (var c = 0; c < outputChannels; c++)
            {
                destination[dstBase + c] = MainSample(main, srcBase, sourceChannels, outputChannels, c);
                destination[dstBase + outputChannels + c] = guide != null
                    ? ToPcm16Scale(Map(guide, srcBase, sourceChannels, outputChannels, c))
                    : 0;

                // 帯域は 1 フレームにつき 4 つ。vc_f / vc_c / vc_p は mid、vc_s は side の係数を掛ける。
                VocalCancelCoefficients(sourceChannels, outputChannels, c, out var vcF, out var vcS);
                // bands holds four values per frame whatever the channel count, indexed by frame *
                // 4. Unlike main and guide, the band values are scaled without clamping.
                var bandBase = frame * 4;
                destination[dstBase + 2 * outputChannels + c] = bands != null
                    ? bands[bandBase] * vcF * 32767f
                    : 0;
                destination[dstBase + 3 * outputChannels + c] = bands != null
                    ? bands[bandBase + 1] * vcF * 32767f
                    : 0;
                destination[dstBase + 4 * outputChannels + c] = bands != null
                    ? bands[bandBase + 2] * vcF * 32767f
                    : 0;
                destination[dstBase + 5 * outputChannels + c] = bands != null
                    ? bands[bandBase + 3] * vcS * 32767f
                    : 0;
            }
        }
        return frames;
    }

    internal static float MainSample(float[] source, int srcBase, int sourceChannels, int outputChannels, int c)
    {
        return ToPcm16Scale(Map(source, srcBase, sourceChannels, outputChannels, c));
    }

    /// <summary>
    /// Uses the same mapping rules as Convert, but returns the unscaled average.
    /// </summary>
    internal static float Map(float[] source, int srcBase, int sourceChannels, int outputChannels, int c)
    {
        if (sourceChannels == outputChannels)
            return source[srcBase + c];
        if (sourceChannels == 1)
            return source[srcBase];
        var sum = 0f;
        var count = 0;
        for (var n = c; n < sourceChannels; n += outputChannels)
        {
            sum += source[srcBase + n];
            count++;
        }
        if (count <= 0) return 0f;
        return sum / count;
    }

    internal static void VocalCancelCoefficients(
        int sourceChannels, int outputChannels, int c, out float mid, out float side)
    {
        mid = 0f;
        side = 0f;
        // A mono source gives zero coefficients, so all four band groups are silent.
        if (sourceChannels < 2) return;
        if (sourceChannels == outputChannels)
        {
            // 0/1 ch を左右として mid（和）と side（差）を作る。
            mid = c < 2 ? 1f : 0f;
            side = c == 0 ? 1f : c == 1 ? -1f : 0f;
            return;
        }
        // Otherwise the weights of the folded source channels are averaged. Going from 2 channels
        // to 1 gives mid (1+1)/2 = 1 and side (1-1)/2 = 0. Going from 4 channels to 2, c=0 gets
        // mid 0.5 and side 0.5, and c=1 gets mid 0.5 and side -0.5.
        var count = 0;
        for (var n = c; n < sourceChannels; n += outputChannels)
        {
            if (n < 2) mid += 1f;
            if (n == 0) side += 1f;
            else if (n == 1) side -= 1f;
            count++;
        }
        if (count > 0)
        {
            mid /= count;
            side /= count;
        }
    }

    private static float ToPcm16Scale(float value)
    {
        // The input is clamped to [-1, 1] before scaling, so 1.5 becomes 32767 and -0.5 becomes
        // -16383.5.
        value = (float)Math.Clamp(value, -1.0, 1.0);
        return value * 32767f;
    }

    /// <summary>帯域に係数を掛けて 16 ビット基準へ戻す。</summary>
    internal static float VcBand(float band, float coefficient) => band * coefficient * 32767f;

    /// <summary>
    /// 主信号から VC 帯域の寄与を差し引き、±32767 に収める。
    /// amount が 0 以下なら主信号をそのまま返す。
    /// </summary>
    internal static float ComposeMain(
        float main, float vcF, float vcC, float vcP, float vcS,
        float amount, float fundamental, float core, float presence, float side)
    {
        // A NaN amount also fails the > 0 test, so it counts as 0 and main is returned unchanged.
        var amountValid = amount > 0f ? amount : 0f;
        if (!(amountValid > 0)) return main;

        // Example: main 10000, amount 0.5 and a weighted sum of 4000 give 8000. Only this path
        // clamps the result.
        var removed = fundamental * vcF + core * vcC + presence * vcP + side * vcS;
        var value = main - amountValid * removed;
        if (value > 32767f) value = 32767f;
        else if (value < -32767f) value = -32767f;
        return value;
    }
}
