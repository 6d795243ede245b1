/*
 * Plain value types for a world's layout: an ARGB colour with black and fully transparent presets,
 * the background settings with a dark default, and a groove pose whose Rest value moves and
 * reshapes nothing.
 */
namespace PribeZa;

/// <summary>
/// 配置バンドルに持つ色。送受信が自前の値でしか扱わないので、自前の型を持つ。
/// </summary>
internal readonly record struct WorldColor(byte A, byte R, byte G, byte B)
{
    public static WorldColor Black => new(255, 0, 0, 0);
    public static WorldColor Transparent => new(0, 0, 0, 0);
}

/// <summary>
/// 部屋の背景を出す方法と中身。送受信が、読んだ場面を上書きするときに使う元のままの値。
/// </summary>
internal sealed class WorldBackgroundState
{
    public WorldBackgroundMode Mode { get; set; }
    public WorldColor Color { get; set; } = new WorldColor(255, 18, 22, 32);
    public string AssetKey { get; set; } = "";
    public string BackgroundId { get; set; } = "";
    public string AssetReference { get; set; } = "";
    public string DisplayName { get; set; } = "ダーク";
}

/// <summary>
/// 猫の絵を出す前に足す、声のリズムに合わせた動き。猫の動かし方の形を保つため別の型で置く。
/// </summary>
internal readonly record struct WorldAvatarGroovePose(
    double OffsetX, double OffsetY, float TiltDegrees, float SkewDegrees,
    float ScaleX, float ScaleY)
{
    public static readonly WorldAvatarGroovePose Rest = new(0, 0, 0, 0, 1, 1);
    /// <summary>
    /// Only tilt, skew and scale count; a pose that merely shifts by OffsetX or OffsetY is not a
    /// deformation.
    /// </summary>
    public bool Deforms => TiltDegrees != 0 || SkewDegrees != 0 || ScaleX != 1 || ScaleY != 1;
}
