using System;
using System.Numerics;

namespace PribeZa;

/// <summary>
/// The world VRM baseball bat: a baked procedural mesh, its radius lookup and its texture.
/// </summary>
internal static class WorldVrmProps
{
    public const float BatArmLengths = 1.45f;
    public const float BatLowGrip = 0.085f;

    public const float BatHandSpacing = 0.15f;

    public const float BatGripRadius = 0.0145f;

    /// <summary>
    /// The grip tape's span along the bat, as a fraction of its length.
    /// </summary>
    private const float TapeFrom = 0.035f;
    private const float TapeTo = 0.32f;
    private const int Around = 24;

    /// <summary>
    /// The bat's profile from the knob (0) to the barrel end (1): height along the bat
    /// and radius. A knob, a long cylindrical handle, a widening taper to the barrel,
    /// then a rounded barrel end.
    /// </summary>
    private static readonly (float Y, float R)[] BatProfile =
    [
        (0, 0), (.002f, .012f), (.006f, .019f), (.012f, .0215f), (.022f, .0215f),
        (.032f, .018f), (.045f, .0145f), (.300f, .0145f), (.400f, .017f),
        (.500f, .022f), (.600f, .029f), (.700f, .035f), (.780f, .0385f), (.970f, .0395f),
        (.985f, .037f), (.994f, .031f), (.999f, .020f), (1, 0)
    ];

    /// <summary>The bat mesh. Positions and normals interleaved, and a cylindrical unwrap.</summary>
    public static (float[] XYZ, Vector2[] UV, uint[] Indices) BatMesh()
    {
        // Each ring repeats its first vertex at j = Around, so the seam can carry u = 0 and u = 1
        // without texture wrapping back across the bat.
        int ringsCount = BatProfile.Length, vertsPerRing = Around + 1;
        var v = new float[ringsCount * vertsPerRing * 6];
        var uv = new Vector2[ringsCount * vertsPerRing];
        for (int i = 0; i < ringsCount; i++)
        {
            var a = BatProfile[Math.Max(i - 1, 0)];
            var b = BatProfile[Math.Min(i + 1, ringsCount - 1)];
            // Normal comes from the central difference between the neighbouring profile points,
            // clamped at the ends. The (dy, -dr) direction is perpendicular to the profile slope,
            // so where radius grows with height the normal tilts downward.
            float drdy = b.Y - a.Y, len = MathF.Sqrt(drdy * drdy + (b.R - a.R) * (b.R - a.R));
            // A zero-length span falls back to a straight up normal, which avoids dividing by
            // zero.
            float sideR = len > 0 ? drdy / len : 0, sideY = len > 0 ? -(b.R - a.R) / len : 1;
            float y = BatProfile[i].Y, r = BatProfile[i].R;
            for (int j = 0; j < vertsPerRing; j++)
            {
                float angle = j / (float)Around * MathF.PI * 2f, ca = MathF.Cos(angle), sa = MathF.Sin(angle);
                int o = (i * vertsPerRing + j) * 6;
                v[o] = r * ca;
                v[o + 1] = y;
                v[o + 2] = r * sa;
                var n = Vector3.Normalize(new Vector3(sideR * ca, sideY, sideR * sa));
                v[o + 3] = n.X;
                v[o + 4] = n.Y;
                v[o + 5] = n.Z;
                // V is the profile height, so the texture's v matches the same 0 to 1 span as
                // BatRadiusAt and TapeFrom/TapeTo.
                uv[i * vertsPerRing + j] = new Vector2(j / (float)Around, y);
            }
        }
        var indices = new uint[(ringsCount - 1) * Around * 6];
        int f = 0;
        for (int i = 0; i < ringsCount - 1; i++)
            for (int j = 0; j < Around; j++)
            {
                // Quad between ring i and ring i+1: p and q lie on the lower ring, s and t on the
                // upper one. The two triangles share the q to s diagonal.
                uint p = (uint)(i * vertsPerRing + j), q = p + 1, s = p + (uint)vertsPerRing, t = s + 1;
                indices[f++] = p;
                indices[f++] = s;
                indices[f++] = q;
                indices[f++] = q;
                indices[f++] = s;
                indices[f++] = t;
            }
        return (v, uv, indices);
    }

    /// <summary>The bat radius at height y along it (0 at the knob, 1 at the barrel end).</summary>
    public static float BatRadiusAt(float y)
    {
        // Both ends have zero radius in the profile, and anything outside the bat is treated the
        // same.
        if (y <= 0f || y >= 1f) return 0;
        for (int i = 1; i < BatProfile.Length; i++)
        {
            if (y > BatProfile[i].Y) continue;
            var a = BatProfile[i - 1];
            var b = BatProfile[i];
            // Linear interpolation between profile points, for example y = 0.35 gives 0.0145 +
            // 0.0025 * 0.5 = 0.01575. A non-increasing height step returns the upper point's
            // radius instead of dividing by zero.
            return b.Y <= a.Y ? b.R : a.R + (b.R - a.R) * (y - a.Y) / (b.Y - a.Y);
        }
        return 0;
    }

    /// <summary>
    /// Baked wood, 64x256 BGRA, with dark striped grip tape between
    /// <c>TapeFrom</c> and <c>TapeTo</c> of the length.
    /// </summary>
    public static (byte[] Pixels, int W, int H) BatTexture()
    {
        const int w = 64, h = 256;
        var bgra = new byte[w * h * 4];
        for (int iy = 0; iy < h; iy++)
        {
            // Texel centres are sampled, so the row v values run from 0.5/256 to 255.5/256 and
            // never reach 0 or 1.
            float v = (iy + .5f) / h;
            for (int ix = 0; ix < w; ix++)
            {
                float u = (ix + .5f) / w;
                Vector3 c;
                if (v >= TapeFrom && v <= TapeTo)
                    c = Frac(u * 1 + v * 46) < .12f
                        ? new Vector3(.24f, .23f, .25f) : new Vector3(.11f, .105f, .115f);
                else
                {
                    float figure = .5f + .5f * MathF.Sin((u * 9 + .35f * MathF.Sin(v * 21 + u * 5)) * MathF.PI * 2);
                    float noise = .5f + .5f * MathF.Sin((u * 31 + v * 3) * MathF.PI * 2);
                    c = Vector3.Lerp(new Vector3(.93f, .8f, .6f), new Vector3(.8f, .63f, .42f), .55f * figure * figure + .15f * noise);
                    // Two thin dark rings on the barrel at 62% and 66% of the length.
                    if (MathF.Abs(v - .62f) < .004f || MathF.Abs(v - .66f) < .004f) c *= .55f;
                    if (v > .985f || v < TapeFrom) c *= .85f;
                }
                int o = (iy * w + ix) * 4;
                // Channels are written in B, G, R order to match BGRA.
                bgra[o] = ToByte(c.Z);
                bgra[o + 1] = ToByte(c.Y);
                bgra[o + 2] = ToByte(c.X);
                bgra[o + 3] = 255;
            }
        }
        return (bgra, w, h);
    }

    private static float Frac(float x) => x - MathF.Floor(x);
    private static byte ToByte(float x) => (byte)Math.Clamp((int)MathF.Round(x * 255), 0, 255);
}
