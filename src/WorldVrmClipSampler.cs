/*
 * Samples keyframed animation tracks at a time t. Vector tracks use cubic Hermite interpolation
 * and wrap across the clip end when looping. Float tracks ease between keys with smoothstep, and
 * hand-shape tracks step to the latest key reached. Keys are scanned in array order, so each track
 * is expected to be sorted by ascending T. Non-looping tracks hold their first and last values
 * outside the key range.
 */
using System;
using System.Numerics;

namespace PribeZa;

/// <summary>Pure motion sampler; loop semantics apply only to looping clips.</summary>
internal static class WorldVrmClipSampler
{
    public static Vector3 Sample(
        (float T, Vector3 Value)[] keys, float t, bool loop, float duration)
    {
        var c = keys.Length;
        if (c == 0) return default;
        if (c == 1) return keys[0].Value;
        int a;
        float t0, t1;
        if (loop && duration > 0)
        {
            // Wraps t into [0, duration); C# % keeps the sign of t, so -0.25 with duration 1
            // becomes 0.75.
            t %= duration; if (t < 0) t += duration;
            if (t < keys[0].T || t >= keys[c-1].T)
            {
                // The wrap segment runs from the last key to the first key shifted by one
                // duration. With keys at 0.2 and 0.8, duration 1 and t 0.1, t becomes 1.1 and u =
                // 0.3/0.4 = 0.75.
                a = c - 1; t0 = keys[c-1].T; t1 = keys[0].T + duration; if (t < keys[0].T) t += duration;
                return Segment(keys, a, 0, t, t0, t1, loop);
            }
        }
        else
        {
            if (t <= keys[0].T) return keys[0].Value;
            if (t >= keys[c-1].T) return keys[c-1].Value;
        }
        // The search stops at c-2, so a+1 is always a valid index.
        a = 0;
        while (a < c - 2 && t >= keys[a+1].T) a++;
        t0 = keys[a].T; t1 = keys[a+1].T;
        return Segment(keys, a, a + 1, t, t0, t1, loop);
    }

    private static Vector3 Segment(
        (float T, Vector3 Value)[] keys, int i, int j, float t, float t0, float t1, bool loop)
    {
        var a = keys[i].Value; var b = keys[j].Value;
        var prev = Neighbor(keys, i - 1, loop, a);
        var next = Neighbor(keys, j + 1, loop, b);
        // A zero or negative span gives u = 0, which returns the start key.
        var u = t1 > t0 ? Math.Clamp((t - t0) / (t1 - t0), 0, 1f) : 0f;

        if (NoHoldKeysForTest)
            return CatmullRom(prev, a, b, next, u);

        // A tangent is zero when a neighbour coincides with its key, so repeated keys hold still.
        // Past a non-looping end, Neighbor returns the endpoint itself, which flattens the curve
        // there.
        var n = Tangent(prev, a, b);
        var nx = Tangent(a, b, next);
        var u2 = u * u; var u3 = u2 * u;
        return (2f*u3-3f*u2+1f)*a + (u3-2f*u2+u)*n + (-2f*u3+3f*u2)*b + (u3-u2)*nx;
    }

    private static Vector3 Tangent(Vector3 previous, Vector3 key, Vector3 next)
        => Vector3.DistanceSquared(previous, key) < 1e-12f || Vector3.DistanceSquared(key, next) < 1e-12f
            ? Vector3.Zero : (next - previous) * .5f;

    internal static bool NoHoldKeysForTest { get; set; }

    public static float Sample(
        (float T, float Value)[] keys, float t, bool loop, float duration)
    {
        var c = keys.Length;
        if (c == 0) return 0f;
        if (c == 1) return keys[0].Value;
        if (loop && duration > 0) { t %= duration; if (t < 0) t += duration; }
        if (t <= keys[0].T)
            return loop ? Lerp(keys[c - 1], keys[0], t + duration - keys[c - 1].T, duration)
                        : keys[0].Value;
        if (t >= keys[c - 1].T)
            return loop ? Lerp(keys[c - 1], keys[0], t - keys[c - 1].T, duration) : keys[c - 1].Value;
        for (var i = 0; i < c - 1; i++)
        {
            if (t < keys[i + 1].T)
            {
                var u = keys[i + 1].T - keys[i].T;
                var x = u > 0 ? (t - keys[i].T) / u : 0f;
                return keys[i].Value + (keys[i + 1].Value - keys[i].Value) * Smooth(x);
            }
        }
        return keys[c - 1].Value;
    }

    public static WorldVrmHandShape Shape(
        (float T, WorldVrmHandShape Value)[] keys, float t)
    {
        // Step function: before the first key it returns the first value, and an empty track
        // yields Relaxed.
        var v = keys.Length > 0 ? keys[0].Value : WorldVrmHandShape.Relaxed;
        foreach (var k in keys) if (t >= k.T) v = k.Value;
        return v;
    }

    private static float Lerp(
        (float T, float Value) a, (float T, float Value) b, float elapsed, float duration)
    {
        // Span of the wrap segment, from the last key to the first key of the next cycle.
        var u = b.T + duration - a.T;
        var p = u > 0 ? Math.Clamp(elapsed / u, 0, 1f) : 0f;
        return a.Value + (b.Value - a.Value) * Smooth(p);
    }

    /// <summary>
    /// Smoothstep easing maps 0, 0.5 and 1 to 0, 0.5 and 1, with zero slope at both ends.
    /// </summary>
    private static float Smooth(float x) => x * x * (3 - 2 * x);

    private static Vector3 Neighbor(
        (float T, Vector3 Value)[] keys, int index, bool loop, Vector3 fallback)
    {
        var c = keys.Length;
        if (index >= 0 && index < c) return keys[index].Value;
        if (!loop) return fallback;
        // The double modulo maps -1 to c-1 and c to 0.
        return keys[(index % c + c) % c].Value;
    }

    private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float u)
    {
        var u2 = u * u; var u3 = u2 * u;
        return .5f * (2*p1 + (p2 - p0)*u + (2*p0 - 5*p1 + 4*p2 - p3)*u2 + (3*p1 - p0 - 3*p2 + p3)*u3);
    }
}
