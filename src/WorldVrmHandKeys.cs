/*
 * Maps number keys 0 to 8 onto hand shapes; 0 and 7 both give Relaxed, and any other number gives
 * null.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace PribeZa;

/// <summary>数字キー→ハンドサイン。</summary>
internal static class WorldVrmHandKeys
{
    public static WorldVrmHandShape? ShapeForNumberKey(int number) => number switch
    {
        0 => WorldVrmHandShape.Relaxed, 1 => WorldVrmHandShape.Fist, 2 => WorldVrmHandShape.Point,
        3 => WorldVrmHandShape.Two,     4 => WorldVrmHandShape.Three, 5 => WorldVrmHandShape.Four,
        6 => WorldVrmHandShape.Five,    7 => WorldVrmHandShape.Relaxed, 8 => WorldVrmHandShape.Ok, _ => null,
    };
}
