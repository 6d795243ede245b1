/*
 * Holds body measurements taken from a model as an immutable record struct. The ratio properties
 * (heads tall, arm and leg to height) are computed from the stored lengths each time they are
 * read. When a part could not be found, its Known flag says so and its position is left at zero,
 * so check the flag before using a position. ToString puts these values into one log line.
 */
using System.Numerics;

namespace PribeZa;

/// <summary>モデルから抜いたからだの寸法を束ねたもの。<para/>
/// 抜け落ちたものは拾えたかどうかの印で示し、位置は0のまま返る。</para></summary>
internal readonly record struct WorldVrmBodyProfile
{
    public float Height { get; init; }          // 全身の背たけ
    public float HeadHeight { get; init; }      // 頭の丈

    /// <summary>頭何個分の背たけか。頭の丈が0.0001f以下なら0を返す。</summary>
    public float HeadsTall => HeadHeight > 0.0001f ? Height / HeadHeight : 0f;

    public float UpperArm { get; init; }        // 上腕
    public float Forearm { get; init; }         // 前腕
    /// <summary>
    /// The sum of the two arm segments: with an upper arm of 0.25 and a forearm of 0.22, this gives
    /// 0.47.
    /// </summary>
    public float ArmLength => UpperArm + Forearm;
    public float Thigh { get; init; }           // 大腿
    public float Shank { get; init; }           // 脛
    /// <summary>
    /// With Height 1.6, a thigh of 0.4 and a shank of 0.38 make 0.78, so LegToHeight is 0.4875.
    /// </summary>
    public float LegLength => Thigh + Shank;

    // 横の寸法
    public float ShoulderWidth { get; init; }   // 両肩の座標の隔たり
    /// <summary>
    /// In ToString, this width and the other two are divided by Height only when Height is above 0.
    /// </summary>
    public float HipWidth { get; init; }        // 両腿の付け根の隔たり
    public float StanceWidth { get; init; }     // 両足先の隔たり

    public float ArmRestDown { get; init; }     // 腕の下がりの角度（度）
    /// <summary>
    /// A zero Mouth or Eyes value is also what an unfound face gives, so read this flag before
    /// trusting either position.
    /// </summary>
    public bool FaceKnown { get; init; }        // 顔の部位がひとつでも拾えたか。拾えないときは口も目も0のまま返る
    public Vector3 Mouth { get; init; }         // 口の位置
    public Vector3 Eyes { get; init; }          // 両目の中心の位置
    public float EyeHalfSpan { get; init; }     // 両目の隔たりの半分
    public bool SurfaceKnown { get; init; }     // 顔の面の節が拾えたか
    public Vector3 MouthSurface { get; init; }  // 口の前にある顔の面の位置
    public Vector3 ChinSurface { get; init; }   // 顎の位置
    public Vector3 CheekLeft { get; init; }     // 頬骨の節（左）
    public Vector3 CheekRight { get; init; }    // 頬骨の節（右）
    public Vector3 CheekLowLeft { get; init; }  // 頬骨から下った輪郭の節（左）
    public Vector3 CheekLowRight { get; init; } // 頬骨から下った輪郭の節（右）
    public Vector3 EarLeft { get; init; }       // 耳のつけ根の節（左）
    public Vector3 EarRight { get; init; }      // 耳のつけ根の節（右）
    public Vector3 HeadTop { get; init; }       // 頭のてっぺんの位置
    public bool HeadTopKnown { get; init; }     // 頭のてっぺんが拾えたか
    /// <summary>
    /// When this is false, WaistLeft and WaistRight stay at zero.
    /// </summary>
    public bool WaistKnown { get; init; }       // 腰が拾えたか
    public Vector3 WaistLeft { get; init; }     // 腰の左の座標
    public Vector3 WaistRight { get; init; }    // 腰の右の座標

    /// <summary>背たけに対する腕の長さの比。背たけが0.0001f以下なら0を返す。</summary>
    public float ArmToHeight => Height > 0.0001f ? ArmLength / Height : 0f;
    /// <summary>
    /// Uses the same 0.0001f guard as ArmToHeight, so a zero or tiny height gives 0 instead of a
    /// huge ratio.
    /// </summary>
    public float LegToHeight => Height > 0.0001f ? LegLength / Height : 0f;

    /// <summary>記録で残す一行。</summary>
    public override string ToString()
    => $"身長 {Height:F3} 頭身 {HeadsTall:F1} 腕/身長 {ArmToHeight:F3} (上腕 {UpperArm:F3} 前腕 {Forearm:F3}) 脚/身長 {LegToHeight:F3} 肩幅/身長 {(Height > 0 ? ShoulderWidth / Height : 0):F3} " +
       $"腰幅/身長 {(Height > 0 ? HipWidth / Height : 0):F3} 立ち幅/身長 {(Height > 0 ? StanceWidth / Height : 0):F3} 腕の下がり {ArmRestDown:F0}° 顔 {(FaceKnown ? $"口 ({Mouth.X:F3},{Mouth.Y:F3},{Mouth.Z:F3}) 目 ({Eyes.X:F3},{Eyes.Y:F3},{Eyes.Z:F3})" : "測れない")}";
}
