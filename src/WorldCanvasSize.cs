/*
 * Holds a canvas size in pixels where a zero or negative side means unset, and every derived value
 * (scene size, center, short side, equality, hash and text) reads the resolved size, so an unset
 * size behaves exactly like the 1920×1080 landscape preset.
 */
namespace PribeZa;

/// <summary>
/// ワールドを書くキャンバスの寸法 (px)。比率は 16:9 / 9:16 / 1:1 を選べる。
/// 寸法が無指定 (0) のときは横の標準 <see cref="Landscape"/> として扱う。
/// 等しさは実際に使う寸法 (<see cref="SceneWidth"/>・<see cref="SceneHeight"/>) で比べる。
/// </summary>
internal readonly record struct WorldCanvasSize(int Width, int Height)
{
    /// <summary>16:9 横の標準。1920×1080。</summary>
    public static readonly WorldCanvasSize Landscape = new(1920, 1080);

    /// <summary>9:16 縦長。</summary>
    public static readonly WorldCanvasSize Portrait = new(1080, 1920);

    /// <summary>1:1。</summary>
    public static readonly WorldCanvasSize Square = new(1080, 1080);

    /// <summary>0 は「無指定」。<see cref="Resolved"/> などでは 16:9 の横として扱う。</summary>
    public bool IsSet => Width > 0 && Height > 0;
    /// <summary>
    /// When either side is not positive this returns the landscape preset rather than a copy of
    /// itself; e.g. (0, 500) resolves to 1920×1080.
    /// </summary>
    public WorldCanvasSize Resolved => IsSet ? this : Landscape;
    public double SceneWidth => IsSet ? Width : Landscape.Width;
    public double SceneHeight => IsSet ? Height : Landscape.Height;
    public double CenterX => SceneWidth / 2.0;
    public double CenterY => SceneHeight / 2.0;

    /// <summary>短辺。</summary>
    public double ShortSide => Math.Min(SceneWidth, SceneHeight);

    public bool IsLandscape => SceneWidth == Landscape.Width && SceneHeight == Landscape.Height;

    /// <summary>
    /// Equality compares resolved sizes, so default and Landscape are equal, and GetHashCode
    /// combines the same values to stay consistent with it.
    /// </summary>
    public bool Equals(WorldCanvasSize other) =>
        SceneWidth == other.SceneWidth && SceneHeight == other.SceneHeight;

    public override int GetHashCode() => HashCode.Combine(SceneWidth, SceneHeight);

    public override string ToString() => $"{SceneWidth:0}×{SceneHeight:0}";
}
