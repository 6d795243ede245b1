using System.Runtime.CompilerServices;

namespace PribeZa.NativeBridge;

/// <summary>
/// BGM 素材 2 路線（モニター / 配信）を 1 本の interleaved 配列に組む純粋処理。
/// ネイティブ再生バッファ（<see cref="NativeBgmSourceLanes.CreateBuffer"/>）へ渡す入力の
/// 組み立てを、バッファ所有の <see cref="NativeBgmSourceLanes"/> から切り出す。
/// 2ch 素材では ch0/1 = モニター路線 L/R、ch2/3 = 配信路線 L/R。副作用を持たない。
/// </summary>
internal static class NativeBgmLaneLayout
{
    /// <summary>出力の素材グループ数（モニター路線/配信路線の 2）。</summary>
    public const int Groups = 2;

    /// <summary>
    /// モニター・配信の各路線の作業配列（frames × channels、interleaved）を、モニター=
    /// ch0..channels-1、配信=ch(channels)..2*channels-1 で 1 本の
    /// interleaved 配列 <paramref name="wide"/>（frames × 2×channels）に組む。
    /// 返り値は組んだ frames（入力が null/空/不足なら 0）。
    /// </summary>
    public static int Interleave(float[] monitor, float[] broadcast, int frames, int channels, float[] wide)
    {
        // Null arrays, or a zero or negative frame or channel count, yield 0 frames and leave the
        // output untouched.
        if (monitor == null || broadcast == null || wide == null || frames <= 0 || channels <= 0) return 0;
        int srcN = frames * channels;
        // Output needs twice the source length. For example, 256 frames of stereo need 512 floats
        // per lane and 1024 in the output.
        if (monitor.Length < srcN || broadcast.Length < srcN || wide.Length < srcN * Groups) return 0;
        for (int f = 0; f < frames; f++)
        {
            int s = f * channels;
            // Each output frame is 2 × channels wide. With stereo, frame 3 starts at 12: monitor
            // goes to 12..13 and broadcast to 14..15.
            int d = f * channels * Groups;
            for (int c = 0; c < channels; c++)
            {
                wide[d + c] = monitor[s + c];
                wide[d + channels + c] = broadcast[s + c];
            }
        }
        return frames;
    }
}
