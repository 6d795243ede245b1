/*
 * Builds one animated network pipe from Windows Composition objects: a capsule body, an end cap, a
 * row of dots that travel along it and, in the sparse layout, a strip of per-second history cells.
 * Dot motion and visibility are computed on the compositor by the shared ExpressionCache
 * animations, which read a shared clock property set plus one property set per dot. The C# side
 * only changes scalars in those per-dot sets, through WriteFace. Each scalar has two faces, A and
 * B, and the lap parity picks which one is shown, so values for the next lap can be written to the
 * hidden face without disturbing the visible one. Every object the pipe creates goes into owned
 * and is released by Dispose; Palette brushes and geometries are shared and stay with the palette.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace PribeZa;

/// <summary>
/// 1本のパイプ。粒の動きはCompositionの式で描き、こちらからは式の引数だけを書き換える。
/// </summary>
public sealed partial class NetFlowPipe : INetFlowPipe, IDisposable
{
    /// <summary>1周の長さ(秒)。</summary>
    public const float LapSeconds = 3f;
    /// <summary>
    /// Equals 1 - CrossFadeFraction, the share of the travel that a late dot (Late = 1) reaches by
    /// the end of a lap under the F expression.
    /// </summary>
    public const float LateFactor = 0.82f;

    /// <summary>切替位置を越えた印片が溶けて消えるまでの比。</summary>
    public const float CrossFadeFraction = 0.18f;

    /// <summary>履歴の本数。</summary>
    public const int HistoryCount = 20;

    private readonly NetFlowClock clock;
    private readonly Palette palette;
    /// <summary>
    /// True means dots run left to right and the cap sits at the right end; false mirrors both.
    /// </summary>
    private readonly bool send;
    private readonly int dots;
    /// <summary>
    /// Seconds between neighbouring dots, so the dots are spread evenly over one lap; for example 3
    /// / 10 = 0.3 s.
    /// </summary>
    private readonly float slotSeconds;
    private readonly ContainerVisual root;
    private readonly ShapeVisual visual;
    private readonly ShapeVisual dotShapes;
    private readonly ContainerVisual dotSprites;
    /// <summary>
    /// Read only while a pipe is being constructed, so changing it affects only pipes built
    /// afterwards.
    /// </summary>
    public static bool UseSprites;

    // 始端の印と履歴は式を使わずにこちらから書き換える。
    private readonly CompositionSpriteShape cap;
    /// <summary>
    /// The cap gets its own brush, created from a color value rather than a palette brush, so
    /// Palette.Recolor does not change it; capColorShown records the color it currently shows.
    /// </summary>
    private readonly CompositionColorBrush capBrush;
    /// <summary>
    /// Indexed from the pipe's start end; in sprite mode the visible cells are in historySprites,
    /// and history keeps shape cells that are never added to a visual.
    /// </summary>
    private readonly CompositionSpriteShape[] history;
    private readonly SpriteVisual[] historySprites;
    private readonly CompositionBrush[] historyBrush;
    private readonly Dot[] slots;
    private readonly Random random;

    private bool? calmApplied;
    private Windows.UI.Color capColorShown;

    /// <summary>
    /// Counts every InsertScalar that WriteFace actually performs across all pipes; writes skipped
    /// because the value had not changed are not counted.
    /// </summary>
    public static long Writes;

    /// <summary>
    /// Per-dot state: K is the slot index, and the A/B fields mirror the scalars of the same names
    /// in P.
    /// </summary>
    private sealed class Dot
    {
        public int K;
        public CompositionPropertySet P;
        public CompositionSpriteShape Normal, Late;
        public SpriteVisual NormalSprite, LateSprite;
        // 2面ぶん。表示する面は式の Face で切り替わる。
        public float CutA = 9f, CutB = 9f;
        /// <summary>
        /// These and CutA/CutB mirror what is in P and must start at the values the constructor
        /// inserts (9, 0, 0), because WriteFace skips a write whenever the mirror already matches.
        /// </summary>
        public float LateA, LateB;
        public float AbsA, AbsB;
        public long WrittenLap = long.MinValue;
    }

    /// <summary>存続中に1度だけ解析させる式。粒ごとに式を作らず、1回作った式を使い回す。
    /// 参照(clockとP)はStartAnimationの時点でそのアニメーションへ持たせる。</summary>
    public sealed class ExpressionCache : IDisposable
    {
        public readonly ExpressionAnimation Face;
        public readonly ExpressionAnimation Phase;
        public readonly ExpressionAnimation DotOffset;
        public readonly ExpressionAnimation NormalScale, LateScale;
        public readonly ExpressionAnimation CrossOffset, CrossScale;
        public readonly ExpressionAnimation DotOffset3;
        public readonly ExpressionAnimation NormalOpacity, LateOpacity;
        public readonly ExpressionAnimation CrossOffset3, CrossOpacity;

        /// <summary>
        /// Face is exactly 0 or 1, so A + Face * (B - A) yields A on even laps and B on odd laps.
        /// </summary>
        private const string Cut = "(p.CutA + p.Face * (p.CutB - p.CutA))";
        private const string Late = "(p.LateA + p.Face * (p.LateB - p.LateA))";
        private const string Abs = "(p.AbsA + p.Face * (p.AbsB - p.AbsA))";

        /// <summary>
        /// The invariant culture keeps a dot as the decimal separator inside expression text
        /// whatever the user's locale: 0.18 becomes "0.18" and 3600 becomes "3600".
        /// </summary>
        private static string N(double v) => v.ToString("0.###",
            CultureInfo.InvariantCulture);

        /// <summary>式の中の cut が「いま表示している面の切替位置」と同期して動くので、
        /// 粒の位置も見え方もともに揃う。</summary>
        public ExpressionCache(Compositor c)
        {
            // Subtracting K * S delays each dot by its slot. Adding 3600 keeps T positive during
            // the first seconds so Floor and Mod stay non-negative; 3600 / 3 = 1200 is an even lap
            // count, so the offset never flips Face.
            var T = $"(clock.T - p.K * p.S + {N(3600)})";
            // A late dot moves more slowly: with Ph = 1 and Late = 1, F = 1 - 0.18 = 0.82, so it
            // never reaches the far end.
            var F = $"(p.Ph * (1 - {N(CrossFadeFraction)} * {Late}))";
            // Lap parity for this dot; it flips every 3 s, and at a different moment for each dot
            // because of the K offset in T.
            Face = c.CreateExpressionAnimation(
                $"Mod(Floor({T} / {N(LapSeconds)}), 2)");
            // The fractional part of T / 3, in [0, 1); for example T = 3607.5 gives 1202.5 - 1202
            // = 0.5.
            Phase = c.CreateExpressionAnimation(
                $"({T} - Floor({T} / {N(LapSeconds)}) * {N(LapSeconds)}) / {N(LapSeconds)}");

            // X0 is the start end and Dir is ±1, so F = 0 sits at the start and F = 1 sits Len
            // pixels further along.
            DotOffset = c.CreateExpressionAnimation(
                $"Vector2(p.X0 + p.Dir * {F} * p.Len, p.Y)");

            // 通常の粒は、捨て・遅れ・切替位置の先では消える。
            NormalScale = c.CreateExpressionAnimation(
                $"(({Abs} > 0.5) || ({Late} > 0.5) || ({F} > {Cut})) ? Vector2(0, 0) : Vector2(1, 1)");
            // 遅れた粒は、捨てでなく切替位置の手前にある時だけ出る。
            LateScale = c.CreateExpressionAnimation(
                $"(({Abs} < 0.5) && ({Late} > 0.5) && ({F} <= {Cut})) ? Vector2(1, 1) : Vector2(0, 0)");

            // The loss cross is placed at the cut point, clamped to the far end; with the default
            // Cut of 9 it would sit at the end, but CrossScale keeps it hidden because F < 1 <
            // Cut.
            CrossOffset = c.CreateExpressionAnimation(
                $"Vector2(p.X0 + p.Dir * Min({Cut}, 1) * p.Len, p.Y)");
            // Visible only in the 0.18-wide band of F just past the cut, shrinking linearly: with
            // Cut = 0.5 and F = 0.59, the scale is 1 - 0.09 / 0.18 = 0.5.
            CrossScale = c.CreateExpressionAnimation(
                $"(({Abs} < 0.5) && ({F} > {Cut}) && ({F} < ({Cut} + {N(CrossFadeFraction)}))) " +
                $"? Vector2(1 - ({F} - {Cut}) / {N(CrossFadeFraction)}, 1 - ({F} - {Cut}) / {N(CrossFadeFraction)}) : Vector2(0, 0)");

            // スプライト用。Visualの原点は左上なので p.R だけずらす。
            DotOffset3 = c.CreateExpressionAnimation(
                $"Vector3(p.X0 + p.Dir * {F} * p.Len - p.R, p.Y - p.R, 0)");
            // The opacity forms use the same conditions as the scale forms, for sprite visuals,
            // whose origin is the top-left corner.
            NormalOpacity = c.CreateExpressionAnimation(
                $"(({Abs} > 0.5) || ({Late} > 0.5) || ({F} > {Cut})) ? 0 : 1");
            LateOpacity = c.CreateExpressionAnimation(
                $"(({Abs} < 0.5) && ({Late} > 0.5) && ({F} <= {Cut})) ? 1 : 0");
            // Unlike DotOffset3, this does not subtract R, because the bars are already centred on
            // their container's origin by their own offsets.
            CrossOffset3 = c.CreateExpressionAnimation(
                $"Vector3(p.X0 + p.Dir * Min({Cut}, 1) * p.Len, p.Y, 0)");
            CrossOpacity = c.CreateExpressionAnimation(
                $"(({Abs} < 0.5) && ({F} > {Cut}) && ({F} < ({Cut} + {N(CrossFadeFraction)}))) ? 1 - ({F} - {Cut}) / {N(CrossFadeFraction)} : 0");
        }

        /// <summary>clockとpを参照として持たせてからアニメーションを始める。</summary>
        internal void Start(CompositionObject target, string property,
            ExpressionAnimation e, CompositionPropertySet clockSet, CompositionPropertySet dot)
        {
            // The references are set right before each StartAnimation, because one
            // ExpressionAnimation instance is reused for every dot and pipe, each with a different
            // p.
            e.SetReferenceParameter("clock", clockSet);
            e.SetReferenceParameter("p", dot);
            target.StartAnimation(property, e);
        }

        public void Dispose()
        {
            Face.Dispose(); Phase.Dispose(); DotOffset.Dispose();
            NormalScale.Dispose(); LateScale.Dispose();
            CrossOffset.Dispose(); CrossScale.Dispose();
            DotOffset3.Dispose();
            NormalOpacity.Dispose(); LateOpacity.Dispose();
            CrossOffset3.Dispose(); CrossOpacity.Dispose();
        }
    }

    /// <summary>
    /// Root container that callers place in their tree; it already holds every layer of this pipe.
    /// </summary>
    public Visual Visual => root;

    /// <summary>
    /// Everything this pipe created, disposed in insertion order.
    /// </summary>
    private readonly List<IDisposable> owned = new();

    public bool Active { get; private set; } = true;

    public NetFlowPipe(NetFlowClock clock, Palette palette, float width, bool send, bool dense,
        int seed, ExpressionCache expressions)
    {
        this.clock = clock;
        this.palette = palette;
        this.send = send;
        var c = clock.Compositor;
        random = new Random(seed);

        // The dense layout uses fewer dots, a thinner pipe, no history strip and no loss crosses.
        dots = dense ? 8 : 10;
        slotSeconds = LapSeconds / dots;

        // The sparse layout adds 7 px under the pipe for the history row, which starts at pipe + 3
        // and is 2 px high.
        var pipe = dense ? 4f : 7f;
        var height = dense ? pipe + 2f : pipe + 7f;
        root = c.CreateContainerVisual();
        root.Size = new Vector2(width, height);

        visual = c.CreateShapeVisual();
        visual.Size = new Vector2(width, height);
        // Children are added at the top in order, so the dot layer sits above the pipe and cap
        // layer.
        root.Children.InsertAtTop(visual);

        owned.Add(root);
        owned.Add(visual);

        if (UseSprites)
        {
            dotSprites = c.CreateContainerVisual();
            dotSprites.Size = new Vector2(width, height);
            root.Children.InsertAtTop(dotSprites);
            owned.Add(dotSprites);
        }
        else
        {
            dotShapes = c.CreateShapeVisual();
            dotShapes.Size = new Vector2(width, height);
            root.Children.InsertAtTop(dotShapes);
            owned.Add(dotShapes);
        }

        var radius = dense ? 1.4f : 2.1f;
        // Vertical centre of the body, which is offset 1 px down.
        var dotY = pipe / 2f + 1f;

        // 中身。スプライトのときは塗りだけの矩形を一番下に敷く。
        if (UseSprites)
        {
            // In sprite mode the body is drawn as a plain rectangle at the bottom of the stack,
            // without the stroke or rounding of the shape version.
            var fill = c.CreateSpriteVisual();
            fill.Size = new Vector2(width, pipe);
            fill.Offset = new Vector3(0f, 1f, 0f);
            fill.Brush = palette.Pipe;
            root.Children.InsertAtBottom(fill);
            owned.Add(fill);
        }
        var body = c.CreateRoundedRectangleGeometry();
        body.Size = new Vector2(width, pipe);
        body.Offset = new Vector2(0f, 1f);
        // A corner radius of half the height turns the rectangle into a capsule.
        body.CornerRadius = new Vector2(pipe / 2f, pipe / 2f);
        var pipeShape = c.CreateSpriteShape(body);
        pipeShape.FillBrush = palette.Pipe;
        pipeShape.StrokeBrush = palette.PipeStroke;
        pipeShape.StrokeThickness = 1f;
        // The shape is still created and owned in sprite mode but is never shown.
        if (!UseSprites)
        {
            visual.Shapes.Add(pipeShape);
        }
        owned.Add(body);
        owned.Add(pipeShape);

        var capGeometry = c.CreateRectangleGeometry();
        capGeometry.Size = new Vector2(3f, pipe + 2f);
        // Takes the color from the palette at this moment; later palette changes do not reach
        // capBrush.
        capColorShown = send ? palette.SendDot.Color : palette.RecvDot.Color;
        capBrush = c.CreateColorBrush(capColorShown);
        cap = c.CreateSpriteShape(capGeometry);
        cap.FillBrush = capBrush;
        // A 3 px cap at the end the dots travel toward.
        cap.Offset = new Vector2(send ? width - 3f : 0f, 0f);
        if (UseSprites)
        {
            var capVisual = c.CreateSpriteVisual();
            capVisual.Size = new Vector2(3f, pipe + 2f);
            capVisual.Offset = new Vector3(send ? width - 3f : 0f, 0f, 0f);
            capVisual.Brush = capBrush;
            root.Children.InsertAtTop(capVisual);
            owned.Add(capVisual);
        }
        else
        {
            visual.Shapes.Add(cap);
        }
        owned.Add(capGeometry);
        owned.Add(capBrush);
        owned.Add(cap);

        // Dots travel between the two 3 px cap zones: for width 100 that is 94 px, from x = 3 for
        // send or from x = 97 for receive.
        var startX = send ? 3f : width - 3f;
        var travel = width - 6f;
        var dir = send ? 1f : -1f;

        // 粒ごとに、式で動く部品を作る。
        slots = new Dot[dots];
        // Each slot gets its own property set, but all of them share the expression animations
        // from the cache.
        for (var i = 0; i < dots; i++)
        {
            var slot = new Dot { K = i };
            slot.P = c.CreatePropertySet();
            slot.P.InsertScalar("K", (float)i);
            // A cut of 9 lies beyond any reachable F (F < 1), so a fresh dot is never cut.
            slot.P.InsertScalar("CutA", 9f);
            slot.P.InsertScalar("CutB", 9f);
            slot.P.InsertScalar("LateA", 0f);
            slot.P.InsertScalar("LateB", 0f);
            slot.P.InsertScalar("AbsA", 0f);
            slot.P.InsertScalar("AbsB", 0f);
            slot.P.InsertScalar("X0", startX);
            slot.P.InsertScalar("Dir", dir);
            slot.P.InsertScalar("Len", travel);
            slot.P.InsertScalar("Y", dotY);
            slot.P.InsertScalar("S", slotSeconds);

            // Face and Ph are inserted before they are animated, and the dot expressions read
            // these animated values back from the same set.
            slot.P.InsertScalar("Face", 0f);
            slot.P.InsertScalar("Ph", 0f);
            expressions.Start(slot.P, "Face", expressions.Face, clock.Clock, slot.P);
            expressions.Start(slot.P, "Ph", expressions.Phase, clock.Clock, slot.P);
            // Only DotOffset3 reads R, to shift a sprite's top-left corner so that the dot is
            // centred on its path.
            slot.P.InsertScalar("R", radius);

            if (UseSprites)
            {
                var dotVisual = c.CreateContainerVisual();
                slot.NormalSprite = c.CreateSpriteVisual();
                slot.NormalSprite.Size = new Vector2(radius * 2f, radius * 2f);
                slot.NormalSprite.Brush = send ? palette.SendDot : palette.RecvDot;
                slot.LateSprite = c.CreateSpriteVisual();
                slot.LateSprite.Size = new Vector2(radius * 2f, radius * 2f);
                slot.LateSprite.Brush = palette.Late;
                dotVisual.Children.InsertAtTop(slot.NormalSprite);
                dotVisual.Children.InsertAtTop(slot.LateSprite);
                // The container carries the offset; the normal and late sprites inside it only
                // switch opacity, so at most one of them is visible.
                dotSprites.Children.InsertAtTop(dotVisual);

                owned.Add(slot.P);
                owned.Add(dotVisual);
                owned.Add(slot.NormalSprite);
                owned.Add(slot.LateSprite);

                expressions.Start(dotVisual, "Offset", expressions.DotOffset3, clock.Clock, slot.P);
                expressions.Start(slot.NormalSprite, "Opacity", expressions.NormalOpacity, clock.Clock, slot.P);
                expressions.Start(slot.LateSprite, "Opacity", expressions.LateOpacity, clock.Clock, slot.P);

                // In sprite mode the loss cross is built only in the sparse layout.
                if (!dense)
                {
                    var crossVisual = c.CreateContainerVisual();
                    for (var k = 0; k < 2; k++)
                    {
                        var bar = c.CreateSpriteVisual();
                        bar.Size = new Vector2(5.2f, 1.3f);
                        // Centring each bar on the origin and rotating it about its own centre by
                        // ±45° forms an X centred on the cut point.
                        bar.Offset = new Vector3(-2.6f, -0.65f, 0f);
                        bar.CenterPoint = new Vector3(2.6f, 0.65f, 0f);
                        bar.RotationAngleInDegrees = k == 0 ? 45f : -45f;
                        bar.Brush = palette.Loss;
                        crossVisual.Children.InsertAtTop(bar);
                        owned.Add(bar);
                    }
                    dotSprites.Children.InsertAtTop(crossVisual);
                    owned.Add(crossVisual);
                    expressions.Start(crossVisual, "Offset", expressions.CrossOffset3, clock.Clock, slot.P);
                    expressions.Start(crossVisual, "Opacity", expressions.CrossOpacity, clock.Clock, slot.P);
                }
            }
            else
            {
                // シェイプのときは粒と×印をシェイプで作る。
                var dotHost = c.CreateContainerShape();
                // The shared ellipse geometry is centred at zero, so DotOffset positions the dot's
                // centre directly, with no R shift.
                slot.Normal = c.CreateSpriteShape(palette.Dot);
                slot.Normal.FillBrush = send ? palette.SendDot : palette.RecvDot;
                slot.Late = c.CreateSpriteShape(palette.Dot);
                slot.Late.FillBrush = palette.Late;
                dotHost.Shapes.Add(slot.Normal);
                dotHost.Shapes.Add(slot.Late);
                dotShapes.Shapes.Add(dotHost);

                var crossHost = c.CreateContainerShape();
                var barA = c.CreateSpriteShape(palette.CrossBar);
                barA.FillBrush = palette.Loss;
                barA.RotationAngleInDegrees = 45f;
                var barB = c.CreateSpriteShape(palette.CrossBar);
                barB.FillBrush = palette.Loss;
                barB.RotationAngleInDegrees = -45f;
                crossHost.Shapes.Add(barA);
                crossHost.Shapes.Add(barB);
                // The cross shapes are always created and owned, but they are attached and
                // animated only in the sparse layout.
                if (!dense)
                {
                    dotShapes.Shapes.Add(crossHost);
                }
                owned.Add(slot.P);
                owned.Add(dotHost);
                owned.Add(slot.Normal);
                owned.Add(slot.Late);
                owned.Add(crossHost);
                owned.Add(barA);
                owned.Add(barB);

                expressions.Start(dotHost, "Offset", expressions.DotOffset, clock.Clock, slot.P);
                expressions.Start(slot.Normal, "Scale", expressions.NormalScale, clock.Clock, slot.P);
                expressions.Start(slot.Late, "Scale", expressions.LateScale, clock.Clock, slot.P);
                if (!dense)
                {
                    expressions.Start(crossHost, "Offset", expressions.CrossOffset, clock.Clock, slot.P);
                    expressions.Start(crossHost, "Scale", expressions.CrossScale, clock.Clock, slot.P);
                }
            }

            slots[i] = slot;
        }

        // 履歴。並びだけsendとrecvで異なる。
        history = new CompositionSpriteShape[dense ? 0 : HistoryCount];
        // In the dense layout all three arrays are empty, so loops over the history do nothing.
        historySprites = new SpriteVisual[history.Length];
        historyBrush = new CompositionBrush[history.Length];
        if (!dense)
        {
            var rect = c.CreateRectangleGeometry();
            // With width 200, stepX is 10 and each cell is 9 px wide, leaving a 1 px gap; the 0.5
            // shift centres that gap.
            var stepX = width / HistoryCount;
            rect.Size = new Vector2(System.Math.Max(1f, stepX - 1f), 2f);
            owned.Add(rect);
            for (var i = 0; i < history.Length; i++)
            {
                var cell = c.CreateSpriteShape(rect);
                // Send pipes fill from the left and receive pipes from the right: with width 200,
                // cell 3 sits at x 30.5 or at x 160.5.
                var x = send ? i * stepX : width - (i + 1) * stepX;
                cell.Offset = new Vector2(x + 0.5f, pipe + 3f);
                cell.FillBrush = palette.HistoryNone;
                historyBrush[i] = palette.HistoryNone;
                // The shape cell is still created and kept in history, but in sprite mode only the
                // sprite is placed in the tree.
                if (UseSprites)
                {
                    var sprite = c.CreateSpriteVisual();
                    sprite.Size = new Vector2(System.Math.Max(1f, stepX - 1f), 2f);
                    sprite.Offset = new Vector3(x + 0.5f, pipe + 3f, 0f);
                    sprite.Brush = palette.HistoryNone;
                    root.Children.InsertAtTop(sprite);
                    historySprites[i] = sprite;
                    owned.Add(sprite);
                }
                else
                {
                    visual.Shapes.Add(cell);
                }
                history[i] = cell;
                owned.Add(cell);
            }
        }
    }

    /// <summary>
    /// Writes the values to face A or face B only, leaving the other face as the expressions show
    /// it, and touches each scalar only when its mirror differs.
    /// </summary>
    private static void WriteFace(Dot d, bool faceA, float cut, float late, float abs)
    {
        if (faceA)
        {
            if (d.CutA != cut) { d.CutA = cut; d.P.InsertScalar("CutA", cut); Writes++; }
            if (d.LateA != late) { d.LateA = late; d.P.InsertScalar("LateA", late); Writes++; }
            if (d.AbsA != abs) { d.AbsA = abs; d.P.InsertScalar("AbsA", abs); Writes++; }
        }
        else
        {
            if (d.CutB != cut) { d.CutB = cut; d.P.InsertScalar("CutB", cut); Writes++; }
            if (d.LateB != late) { d.LateB = late; d.P.InsertScalar("LateB", late); Writes++; }
            if (d.AbsB != abs) { d.AbsB = abs; d.P.InsertScalar("AbsB", abs); Writes++; }
        }
    }

    /// <summary>
    /// Maps a rate to a display strength in [0, 0.85]: 0.05 gives 1 - e^-0.7 ≈ 0.50, and any rate
    /// above about 0.136 hits the 0.85 cap.
    /// </summary>
    public static double Amplify(double rate)
    {
        return rate <= 0 ? 0 : Math.Min(0.85, 1.0 - Math.Exp(-14.0 * rate));
    }

    /// <summary>
    /// The list is cleared after disposal, so a second call disposes nothing again; palette objects
    /// are not in the list.
    /// </summary>
    public void Dispose()
    {
        foreach (var d in owned)
        {
            d.Dispose();
        }
        owned.Clear();
    }

    /// <summary>
    /// The explicit interface member forwards to the class's own Update with the same arguments.
    /// </summary>
    void INetFlowPipe.Update(in Second latest, ReadOnlySpan<Second> recent, bool outage, bool calmWhenHealthy)
        => Update(in latest, recent, outage, calmWhenHealthy);

    /// <summary>1秒ぶんの集計。</summary>
    public readonly record struct Second(bool Valid, double LateRate, double LossRate);

    /// <summary>ブラシと図形をパイプ間で使い回すための色の組。</summary>
    public sealed class Palette : IDisposable
    {
        /// <summary>
        /// Shared by every pipe built with this palette. Late and HistoryLate are separate brushes
        /// with the same color, as are Loss and HistoryLoss.
        /// </summary>
        public readonly CompositionColorBrush SendDot, SendDotCalm, RecvDot, RecvDotCalm,
            Late, Loss, Pipe, PipeStroke, HistoryNone, HistoryLate, HistoryLoss, HistoryOutage;
        /// <summary>
        /// Dot radius matches the per-pipe radius for the same dense flag; Center is zero so
        /// offsets place the dot's centre.
        /// </summary>
        internal readonly CompositionEllipseGeometry Dot;
        internal readonly CompositionRectangleGeometry CrossBar;

        /// <summary>The history cell's brush for one second: outage, loss, late, or none.</summary>
        public CompositionColorBrush HistoryBrush(in Second s) =>
            !s.Valid ? HistoryOutage : s.LossRate > 0 ? HistoryLoss : s.LateRate > 0 ? HistoryLate : HistoryNone;
        /// <summary>
        /// Brushes and geometries to release; it does not include roundDevice, which Dispose
        /// handles separately.
        /// </summary>
        private readonly List<IDisposable> owned;

        public Palette(Compositor c, Windows.UI.Color send, Windows.UI.Color recv,
            Windows.UI.Color late, Windows.UI.Color loss, Windows.UI.Color pipe,
            Windows.UI.Color pipeStroke, Windows.UI.Color none, bool dense)
        {
            owned = new();

            // Every brush goes through here so that none can be left out of owned.
            CompositionColorBrush B(Windows.UI.Color col)
            {
                var b = c.CreateColorBrush(col);
                owned.Add(b);
                return b;
            }

            SendDot = B(send);
            // The calm variants keep the hue and scale the existing alpha: an opaque color becomes
            // alpha 102.
            SendDotCalm = B(WithAlpha(send, 0.4f));
            RecvDot = B(recv);
            RecvDotCalm = B(WithAlpha(recv, 0.4f));
            Late = B(late);
            Loss = B(loss);
            Pipe = B(pipe);
            PipeStroke = B(pipeStroke);
            HistoryNone = B(none);
            HistoryLate = B(late);
            HistoryLoss = B(loss);
            // The outage cell uses the loss color at half of its alpha.
            HistoryOutage = B(WithAlpha(loss, 0.5f));

            Dot = c.CreateEllipseGeometry();
            var radius = dense ? 1.4f : 2.1f;
            Dot.Radius = new Vector2(radius, radius);
            Dot.Center = Vector2.Zero;

            // A 5.2 × 1.3 bar centred on the origin, so the ±45° rotations cross at their middle.
            CrossBar = c.CreateRectangleGeometry();
            CrossBar.Size = new Vector2(5.2f, 1.3f);
            CrossBar.Offset = new Vector2(-2.6f, -0.65f);

            owned.Add(Dot);
            owned.Add(CrossBar);
        }

        /// <summary>
        /// Scales the existing alpha, not replacing it: A = 200 with a = 0.5 gives 100.
        /// </summary>
        private static Windows.UI.Color WithAlpha(Windows.UI.Color c, float a) =>
            Windows.UI.Color.FromArgb((byte)Math.Round(c.A * a), c.R, c.G, c.B);

        /// <summary>
        /// Changes colors on the existing brushes in place, so every pipe and mask brush using them
        /// updates without being rebuilt.
        /// </summary>
        public void Recolor(Windows.UI.Color send, Windows.UI.Color recv, Windows.UI.Color late,
            Windows.UI.Color loss, Windows.UI.Color pipe, Windows.UI.Color pipeStroke, Windows.UI.Color none)
        {
            SendDot.Color = send;
            SendDotCalm.Color = WithAlpha(send, 0.4f);
            RecvDot.Color = recv;
            RecvDotCalm.Color = WithAlpha(recv, 0.4f);
            Late.Color = late;
            Loss.Color = loss;
            Pipe.Color = pipe;
            PipeStroke.Color = pipeStroke;
            HistoryNone.Color = none;
            HistoryLate.Color = late;
            HistoryLoss.Color = loss;
            HistoryOutage.Color = WithAlpha(loss, 0.5f);
        }

        /// <summary>
        /// After Dispose, SendRound and the other round brushes stay non-null, so EnableRoundDots
        /// will not rebuild them.
        /// </summary>
        public void Dispose()
        {
            foreach (var o in owned)
            {
                o.Dispose();
            }
            owned.Clear();
            roundDevice?.Dispose();
        }

        /// <summary>
        /// Null until EnableRoundDots runs; they are the send, receive and late colors cut to a
        /// circle.
        /// </summary>
        public CompositionBrush? SendRound, RecvRound, LateRound;
        private CompositionGraphicsDevice? roundDevice;

        /// <summary>粒を丸く抜くマスクブラシを作る。描画装置が入れ替わったら
        /// 型抜きを描き直す。</summary>
        public void EnableRoundDots(Compositor c, float diameter)
        {
            // Runs once per palette: SendRound being set means the masks already exist.
            if (SendRound != null)
            {
                return;
            }
            var device = Microsoft.Graphics.Canvas.UI.Composition.CanvasComposition
                .CreateCompositionGraphicsDevice(c, Microsoft.Graphics.Canvas.CanvasDevice.GetSharedDevice());
            roundDevice = device;
            // Renders the mask at twice the requested diameter: 4.2 gives ceil(8.4) = 9 px.
            var px = (int)Math.Ceiling(diameter * 2);

            var surface = device.CreateDrawingSurface(new Windows.Foundation.Size(px, px),
                Microsoft.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized,
                Microsoft.Graphics.DirectX.DirectXAlphaMode.Premultiplied);

            // Clears the surface to transparent, then fills a white circle that touches all four
            // edges; only the alpha matters, because the surface is used as a mask.
            void Draw()
            {
                using var session = Microsoft.Graphics.Canvas.UI.Composition.CanvasComposition
                    .CreateDrawingSession(surface);
                session.Clear(Microsoft.UI.Colors.Transparent);
                session.FillCircle(px / 2f, px / 2f, px / 2f, Microsoft.UI.Colors.White);
            }
            Draw();

            // 装置が入れ替わってサーフェスが無効になったら引き直す。
            device.RenderingDeviceReplaced += (_, _) =>
            {
                // This runs from an event, so a failed redraw is logged instead of thrown, and the
                // old mask contents stay as they are.
                try
                {
                    Draw();
                }
                catch (Exception ex)
                {
                    AppLog.Warn("NetFlow", "粒の型抜きを描き直せない", ex);
                }
            };

            // Fill stretches the circle to whatever size the masked brush is painted at.
            var mask = c.CreateSurfaceBrush(surface);
            mask.Stretch = CompositionStretch.Fill;

            // Each masked brush draws the palette color through the shared circle mask, so a later
            // Recolor also recolors the round dots.
            CompositionBrush Masked(CompositionColorBrush color)
            {
                var b = c.CreateMaskBrush();
                b.Source = color;
                b.Mask = mask;
                owned.Add(b);
                return b;
            }

            owned.Add(surface);
            owned.Add(mask);
            SendRound = Masked(SendDot);
            RecvRound = Masked(RecvDot);
            LateRound = Masked(Late);
        }
    }
}
