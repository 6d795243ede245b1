/*
 * Cuts a BGRA image, treated as premultiplied, to the circle inscribed in its shorter side, and
 * can lay a solid color beneath that circle. Both public methods check the buffer size and throw
 * ArgumentException on a bad image. They use the same center, radius and per-pixel coverage, so
 * their soft edges line up.
 */
namespace PribeZa;

/// <summary>丸い図を画像として出すときの手入れ。円の外側を透明にし、円の内側に背景色を敷く。
/// 画素は BGRA で、アルファを掛け込んだ形として扱う。</summary>
public static class FigureComposer
{
    /// 画素の中心から円の縁までの距離で、その画素が円に覆われる割合（0〜1）を求める。
    private static float Coverage(int x, int y, float cx, float cy, float r)
    {
        float dx = x + 0.5f - cx;
        float dy = y + 0.5f - cy;
        float d = MathF.Sqrt((dx * dx) + (dy * dy));
        // Coverage ramps over one pixel around the radius. With r 50, a pixel center 50 away gets
        // 0.5, one 49.5 away or closer gets 1, and one 50.5 away or farther gets 0.
        float inside = r + 0.5f - d;
        return inside <= 0f ? 0f : (inside >= 1f ? 1f : inside);
    }

    /// 円で切る。円の直径は短い辺。円の外は透明にし、縁の画素は覆う割合で薄める。
    /// 円の内側に収まる画素には手を触れない。
    public static void ClipToCircle(byte[] bgra, int width, int height)
    {
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4)
        {
            throw new ArgumentException("bad image");
        }
        float cx = width / 2f;
        float cy = height / 2f;
        // The circle is centered on the image with a radius of half the shorter side, so on a 200
        // by 100 image it spans the middle 100 columns.
        float r = Math.Min(width, height) / 2f;
        for (int Y = 0; Y < height; Y++)
        {
            int row = Y * width * 4;
            for (int X = 0; X < width; X++)
            {
                float coverage = Coverage(X, Y, cx, cy, r);
                if (coverage >= 1f)
                {
                    continue;
                }
                int o = row + (X * 4);
                if (coverage <= 0f)
                {
                    bgra[o + 3] = bgra[o + 2] = bgra[o + 1] = bgra[o] = 0;
                    continue;
                }
                // All four channels, alpha included, are scaled by coverage, which keeps a
                // premultiplied pixel valid.
                bgra[o + 0] = (byte)((bgra[o + 0] * coverage) + 0.5f);
                bgra[o + 1] = (byte)((bgra[o + 1] * coverage) + 0.5f);
                bgra[o + 2] = (byte)((bgra[o + 2] * coverage) + 0.5f);
                bgra[o + 3] = (byte)((bgra[o + 3] * coverage) + 0.5f);
            }
        }
    }

    /// 後ろに色を敷く。rgb は 0xRRGGBB。円の内側にだけ、まだ透けている分だけ色を足すので、
    /// 不透明な画素は変わらない。
    public static void UnderlayCircle(byte[] bgra, int width, int height, uint rgb)
    {
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4)
        {
            throw new ArgumentException("bad image");
        }
        float cx = width / 2f;
        float cy = height / 2f;
        float r = Math.Min(width, height) / 2f;
        float underR = (rgb >> 16) & 0xFF;
        float underG = (rgb >> 8) & 0xFF;
        float underB = rgb & 0xFF;
        for (int Y = 0; Y < height; Y++)
        {
            int row = Y * width * 4;
            for (int X = 0; X < width; X++)
            {
                float coverage = Coverage(X, Y, cx, cy, r);
                if (coverage <= 0f)
                {
                    continue;
                }
                int o = row + (X * 4);
                // visible is the share of the pixel that is still transparent. An opaque pixel
                // gets 0 and is left unchanged.
                float visible = (255 - bgra[o + 3]) / 255f;
                float draw = coverage * visible;
                // Color is added only in the uncovered share, like placing the color behind the
                // image. A fully transparent pixel well inside the circle becomes exactly the
                // underlay color at full alpha.
                bgra[o + 0] = ClampByte(bgra[o + 0] + (underB * draw));
                bgra[o + 1] = ClampByte(bgra[o + 1] + (underG * draw));
                bgra[o + 2] = ClampByte(bgra[o + 2] + (underR * draw));
                bgra[o + 3] = ClampByte(bgra[o + 3] + (255f * draw));
            }
        }
    }

    private static byte ClampByte(float v)
    {
        if (v <= 0)
        {
            return 0;
        }
        // Rounds to the nearest value and clamps it to 0..255.
        return v >= 255f ? (byte)255 : (byte)(v + 0.5f);
    }
}
