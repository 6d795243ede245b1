/*
 * Estimates where the top of the head sits in a BGRA image by scanning rows from the top, and
 * returns it as a fraction of the height.
 */
namespace PribeZa;

// BACKGROUND: ワールドのアバター画像のアルファから頭頂の高さを測る
//
// WHY: 上から行ごとに見て、不透明な画素が一定数を超えた最初の行を頭頂とし、
//      画像の高さに対する割合（頭頂の行 / 高さ）を返す。
internal static class WorldAvatarHeadTop
{
    public const float Fallback = 0.18f;  // 測れないときの値

    // 横中央の 25–75% を、幅/256 ごとに間引いて見る
    public static float FromBgra(ReadOnlySpan<byte> bgra, int width, int height)
    {
        // Buffers shorter than width*height*4 bytes give Fallback. Example: for width 512 it scans
        // x 128..383 at step 1, which is 256 samples, and needs 7 opaque ones with alpha of at
        // least 128.
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4) return Fallback;
        int from = width / 4, to = Math.Max(from + 1, width - width / 4);
        int step = Math.Max(1, (to - from) / 256), samples = (to - from + step - 1) / step;
        int need = Math.Max(2, samples * 3 / 100);
        for (int y = 0; y < height; y++)
        {
            int row = y * width * 4, hit = 0;
            for (int x = from; x < to; x += step)
                if (bgra[row + x * 4 + 3] >= 128 && ++hit >= need)
                    return y / (float)height;
        }
        return Fallback;
    }
}
