/*
 * Maps between client coordinates and a scene space through an offset and one uniform scale, and
 * turns a view state into final viewports and draw transforms. Output fits the canvas scene into
 * the client with WorldViewport.Calculate. Compose then computes the view's viewport in space
 * units and carries it into client units through the frame. WorldOutputView packages the resulting
 * world-to-frame matrix, background rect and stage rect: From works in scene units after clamping
 * the view, and ForWindow works directly in client units. Failures collapse to default or None
 * rather than throwing.
 */
using System;
using System.Numerics;

namespace PribeZa;

/// <summary>
/// 合成済みビューポートが生成するフレーム単位ジオメトリ。
/// 入力とビューを持たず「何を信じて描くか」だけを表す。
/// </summary>
internal readonly record struct WorldViewFrame(
    double X,
    double Y,
    double Scale,
    double SpaceWidth,
    double SpaceHeight)
{
    /// <summary>
    /// ウィンドウ座標を直接描く場合の恒等フレーム。
    /// </summary>
    public static WorldViewFrame Window(double clientWidth, double clientHeight) =>
        new(0, 0, 1, clientWidth, clientHeight);

    /// <summary>
    /// 幅優先フィット済みの論理出力からフレームを作る(横固定)。
    /// </summary>
    [Obsolete("横固定。Output(幅, 高さ, キャンバス) を使う")]
    public static WorldViewFrame Output(double clientWidth, double clientHeight) =>
        Output(clientWidth, clientHeight, WorldCanvasSize.Landscape);

    /// <summary>
    /// キャンバス種別つきの出力フレーム。
    /// </summary>
    public static WorldViewFrame Output(double clientWidth, double clientHeight, WorldCanvasSize canvas)
    {
        var viewport = WorldViewport.Calculate(clientWidth, clientHeight, canvas);
        // A default frame has Scale 0, so callers detect the failure through IsUsable instead of
        // an exception.
        if (!viewport.IsUsable) return default;

        return new WorldViewFrame(
            viewport.OffsetX,
            viewport.OffsetY,
            viewport.Scale,
            canvas.SceneWidth,
            canvas.SceneHeight);
    }

    public bool IsUsable =>
        Scale > 0
        && SpaceWidth > 0
        && SpaceHeight > 0
        && double.IsFinite(X)
        && double.IsFinite(Y)
        && double.IsFinite(Scale);

    /// <summary>
    /// Client-space rectangle of the whole space: with X=100, Scale=0.5 and SpaceWidth=1920 it
    /// starts at 100 and is 960 wide.
    /// </summary>
    public WorldClientRect ClientRect =>
        new(X, Y, SpaceWidth * Scale, SpaceHeight * Scale);

    /// <summary>
    /// Inverse of client = X + space × Scale, so it only makes sense on a usable frame: with X=100
    /// and Scale=0.5, clientX 580 gives 960.
    /// </summary>
    public double ToSpaceX(double clientX) => (clientX - X) / Scale;
    public double ToSpaceY(double clientY) => (clientY - Y) / Scale;

    /// <summary>
    /// Both edges are inclusive, so a point exactly on the right or bottom border counts as inside.
    /// </summary>
    public bool Contains(double clientX, double clientY) =>
        IsUsable
        && clientX >= X
        && clientY >= Y
        && clientX <= X + SpaceWidth * Scale
        && clientY <= Y + SpaceHeight * Scale;

    /// <summary>
    /// このフレームに対して、ビュー状態から最終ビューポートを合成する。
    /// </summary>
    public WorldViewport Compose(
        WorldViewState view,
        WorldViewBounds bounds = default)
    {
        if (!IsUsable) return default;

        // 世界空間(SpaceWidth × SpaceHeight)を基準に合成する。
        var viewport = WorldViewport.Calculate(SpaceWidth, SpaceHeight, view, bounds);
        if (!viewport.IsUsable) return default;

        if (Scale == 1 && X == 0 && Y == 0) return viewport;

        // Carries a space-unit viewport into client units: with frame X=100, Scale=0.5 and a
        // viewport of scale 2 and offset -200, the result has scale 1 and offset 0.
        return new WorldViewport(
            viewport.Scale * Scale,
            X + viewport.OffsetX * Scale,
            Y + viewport.OffsetY * Scale,
            viewport.DisplayWidth * Scale,
            viewport.DisplayHeight * Scale);
    }
}

/// <summary>
/// 背景と世界要素へ共通に渡す出力ビュー。
/// WorldToFrame には全「世界」要素へ同じ値を渡す。
/// </summary>
internal readonly record struct WorldOutputView(
    bool Enabled,
    Matrix3x2 WorldToFrame,
    WorldClientRect BackgroundRect,
    double Scale,
    bool MarginTransparent = false,
    WorldClientRect StageRect = default)
{
    public static readonly WorldOutputView None = new(
        false,
        Matrix3x2.Identity,
        default,
        1d);

    public static WorldOutputView From(
        WorldViewState view,
        in WorldViewSettings settings,
        WorldViewBounds bounds = default)
    {
        var canvas = bounds.Canvas;
        // An identity view needs no transform, so None is returned; the check repeats after
        // clamping because clamping can bring the view back to identity.
        if (view.IsIdentityFor(canvas)) return None;

        var sceneW = canvas.SceneWidth;
        var sceneH = canvas.SceneHeight;
        view = WorldViewZoom.Clamp(view, sceneW, sceneH, bounds);
        if (view.IsIdentityFor(canvas)) return None;
        var viewport = WorldViewport.Calculate(sceneW, sceneH, view, bounds);
        if (!viewport.IsUsable) return None;

        // With System.Numerics row vectors this scales first and then translates, so a scene point
        // p lands at p × Scale + offset; values are narrowed to float.
        var worldToFrame = Matrix3x2.CreateScale((float)viewport.Scale)
            * Matrix3x2.CreateTranslation((float)viewport.OffsetX, (float)viewport.OffsetY);
        return new WorldOutputView(true, worldToFrame,
            WorldViewZoom.BackgroundRect(sceneW, sceneH, view, in settings, bounds),
            viewport.Scale, false, WorldViewZoom.StageRect(in viewport));
    }

    public static WorldOutputView ForWindow(
        WorldViewState view,
        double clientWidth,
        double clientHeight,
        in WorldViewSettings settings,
        WorldViewBounds bounds = default)
    {
        // Unlike From, the view is not clamped, the viewport is computed against the client size,
        // and the margin outside the stage is marked transparent.
        var viewport = WorldViewport.Calculate(clientWidth, clientHeight, view, bounds);
        if (!viewport.IsUsable) return None;

        // 描画側 MatrixTransform は CreateScale * CreateTranslation と同じ順序。
        var frame = Matrix3x2.CreateScale((float)viewport.Scale)
            * Matrix3x2.CreateTranslation((float)viewport.OffsetX, (float)viewport.OffsetY);
        return new WorldOutputView(
            true,
            frame,
            WorldViewZoom.BackgroundRect(clientWidth, clientHeight, view, in settings, bounds),
            viewport.Scale,
            true,
            WorldViewZoom.StageRect(in viewport));
    }
}
