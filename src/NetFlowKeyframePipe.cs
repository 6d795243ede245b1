using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using PribeZa;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Windows.UI;

namespace PribeZa;

/// The flow as a keyframe animation: one looping offset animation shared
/// by every dot, each dot started at its own phase. One per direction plus
/// the static shape (pipe body, capped end, 20 history bars).
public sealed partial class NetFlowKeyframePipe : INetFlowPipe, IDisposable
{
    public static long Starts;

    /// A lost dot stops where it is hidden, so the cross starts then.
    /// Four buckets keep each animation static.
    public const int CutBuckets = 4;
    public sealed class Cache : IDisposable
    {
        public readonly Compositor Compositor;
        public readonly ScalarKeyFrameAnimation[] Lost =
            new ScalarKeyFrameAnimation[4];
        public readonly ScalarKeyFrameAnimation[] Cross =
            new ScalarKeyFrameAnimation[4];
        public readonly ScalarKeyFrameAnimation LateHide;
        public readonly ScalarKeyFrameAnimation LateShow;
        public readonly Stopwatch Since;
        private readonly List<IDisposable> owned;
        public static float CutOf(int bucket) =>
            0.35f + 0.1f * bucket;
        public Cache(Compositor c)
        {
            Compositor = c;
            Since = Stopwatch.StartNew();
            owned = new List<IDisposable>();
            var linear = c.CreateLinearEasingFunction();
            owned.Add(linear);

            // One-shot linear key animations, three seconds each.
            ScalarKeyFrameAnimation Make((float, float)[] keys)
            {
                var a = c.CreateScalarKeyFrameAnimation();
                foreach (var (at, v) in keys)
                    a.InsertKeyFrame(at, v, linear);
                a.Duration = TimeSpan.FromSeconds(3);
                // Plays once per start. Its three seconds match one lap of the motion loop, so the
                // key positions are fractions of a lap.
                a.IterationBehavior = AnimationIterationBehavior.Count;
                a.IterationCount = 1;
                // The first key value applies as soon as the animation is started, even during a
                // delay, so the dot does not flash its old opacity.
                a.DelayBehavior = AnimationDelayBehavior.SetInitialValueAfterDelay;
                owned.Add(a);
                return a;
            }
            for (int b = 0; b < CutBuckets; b++)
            {
                // The dot hides at its cut and shows again at the repeat.
                var cut = CutOf(b);
                Lost[b] = Make([
                    (0f, 1), (cut, 1), (cut + 0.002f, 0), (0.998f, 0), (1, 1)]);
                var span = 0.18f;
                Cross[b] = Make([
                    (0f, 0), (cut, 0), (cut + 0.002f, 1),
                    (Math.Min(0.997f, cut + span), 0), (1, 0)]);
            }
            // Late mark: hidden until the dot is nearly there, then swapped.
            LateHide = Make([(0f, 0), (0.998f, 0), (1, 1)]);
            // LateHide and LateShow are mirror images, so the layers that receive them swap at the
            // lap end.
            LateShow = Make([(0f, 1), (0.998f, 1), (1, 0)]);
        }
        public void Dispose()
        {
            foreach (var o in owned) o.Dispose();
            owned.Clear();
        }
    }
    public Visual Visual => root;
    public bool Active { get; private set; } = true;

    private readonly Cache cache;
    private readonly NetFlowPipe.Palette palette;
    private readonly bool send, still;
    private readonly int dots;
    private readonly double startSeconds;
    private readonly ContainerVisual root, dotsLayer;
    private readonly ShapeVisual statics;
    private readonly CompositionColorBrush capBrush;
    private Color capColorShown;
    private readonly CompositionSpriteShape[] history;
    private readonly CompositionBrush[] historyBrush;
    private readonly Dot[] slots;
    private readonly List<IDisposable> owned = [];
    private readonly Random random;
    private readonly float x0, len, dir, y, radius;
    private float layerOpacity = 1;

    private sealed class Dot
    {
        public SpriteVisual Normal = null!;
        public SpriteVisual Late = null!;
        public ContainerVisual[] Crosses = new ContainerVisual[2];
        public float Phase;
        public long ScheduledLap = long.MinValue;
    }
    public NetFlowKeyframePipe(
        Cache cache, NetFlowPipe.Palette palette, float width,
        bool send, bool dense, bool still, int seed)
    {
        this.cache = cache;
        this.palette = palette;
        this.send = send;
        this.still = still;
        var c = cache.Compositor;
        random = new Random(seed);
        // Dense pipes use fewer dots; unlike the conveyor pipe, there is no extra slot beyond the
        // mouth.
        dots = dense ? 8 : 10;
        // Dense: thinner pipe, smaller dots, no loss chrome.
        var pipeHeight = dense ? 4f : 7f;
        var height = dense ? pipeHeight + 2 : pipeHeight + 7;   // dots ride the pipe's middle
        radius = dense ? 1.4f : 2.1f;
        y = pipeHeight / 2 + 1;
        x0 = send ? 3 : width - 3;
        len = width - 6;
        dir = send ? 1 : -1;
        root = c.CreateContainerVisual();
        root.Size = new Vector2(width, height);

        // Static drawables: the pipe and cap shapes, and the 20
        // live-history bars.
        statics = c.CreateShapeVisual();
        statics.Size = root.Size;
        root.Children.InsertAtTop(statics);
        dotsLayer = c.CreateContainerVisual();
        dotsLayer.Size = root.Size;
        root.Children.InsertAtTop(dotsLayer);
        owned.Add(root);
        owned.Add(statics);
        owned.Add(dotsLayer);

        // The pipe body, drawn once instead of once per dot.
        var bodyGeometry = c.CreateRoundedRectangleGeometry();
        bodyGeometry.Size = new Vector2(width, pipeHeight);
        bodyGeometry.Offset = new Vector2(0, 1);
        bodyGeometry.CornerRadius = new Vector2(pipeHeight / 2, pipeHeight / 2);
        var body = c.CreateSpriteShape(bodyGeometry);
        body.FillBrush = palette.Pipe;
        body.StrokeBrush = palette.PipeStroke;
        body.StrokeThickness = 1;
        statics.Shapes.Add(body);

        // Capped end at the right edge for the sender, left edge for the
        // receiver.
        var capGeometry = c.CreateRectangleGeometry();
        capGeometry.Size = new Vector2(3, pipeHeight + 2);
        capColorShown = send ? palette.SendDot.Color : palette.RecvDot.Color;
        capBrush = c.CreateColorBrush(capColorShown);
        var cap = c.CreateSpriteShape(capGeometry);
        cap.FillBrush = capBrush;
        cap.Offset = new Vector2(send ? width - 3 : 0, 0);
        statics.Shapes.Add(cap);
        owned.Add(bodyGeometry);
        owned.Add(body);
        owned.Add(capGeometry);
        owned.Add(capBrush);
        owned.Add(cap);

        // One loop, many targets: the keyframes are independent of the
        // dot, so a dot is just animation progress.
        var motion = c.CreateVector3KeyFrameAnimation();
        var linearE = c.CreateLinearEasingFunction();
        motion.InsertKeyFrame(0f, new Vector3(x0 - radius, y - radius, 0), linearE);
        // A full lap moves dir * len, from the recording end to the mouth, in three seconds.
        motion.InsertKeyFrame(1f, new Vector3(x0 + dir * len - radius, y - radius, 0), linearE);
        motion.Duration = TimeSpan.FromSeconds(3);
        motion.IterationBehavior = AnimationIterationBehavior.Forever;
        owned.Add(motion);
        owned.Add(linearE);
        // The shared stopwatch gives every pipe on this cache one common timebase for lap
        // arithmetic.
        startSeconds = cache.Since.Elapsed.TotalSeconds;
        slots = new Dot[dots];
        for (int i = 0; i < dots; i++)
        {
            // The phases are evenly spread, so ten dots are 0.1 of a lap, or 0.3 seconds, apart.
            var slot = new Dot { Phase = (float)i / dots };

            // Two layers: the normal dot, and a late dot over it that
            // starts hidden.
            var root2 = c.CreateContainerVisual();
            slot.Normal = c.CreateSpriteVisual();
            slot.Normal.Size = new Vector2(radius * 2, radius * 2);
            slot.Normal.Brush = send ? palette.SendDot : palette.RecvDot;
            slot.Late = c.CreateSpriteVisual();
            slot.Late.Size = slot.Normal.Size;
            slot.Late.Brush = palette.Late;
            slot.Late.Opacity = 0;
            root2.Children.InsertAtTop(slot.Normal);
            root2.Children.InsertAtTop(slot.Late);
            dotsLayer.Children.InsertAtTop(root2);
            owned.Add(root2);
            owned.Add(slot.Normal);
            owned.Add(slot.Late);

            // Two crosses per dot, each two rotated bars, hidden until a
            // loss.
            for (int x = 0; x < 2; x++)
            {
                var holder = c.CreateContainerVisual();
                holder.Opacity = 0;
                for (int k = 0; k < 2; k++)
                {
                    var bar = c.CreateSpriteVisual();
                    bar.Size = new Vector2(5.2f, 1.3f);
                    // Centres the bar on the holder origin so both rotated bars cross at one
                    // point.
                    bar.Offset = new Vector3(-2.6f, -0.65f, 0);
                    bar.CenterPoint = new Vector3(2.6f, 0.65f, 0);
                    bar.RotationAngleInDegrees = k == 0 ? 45 : -45;
                    bar.Brush = palette.Loss;
                    holder.Children.InsertAtTop(bar);
                    owned.Add(bar);
                }

                // Dense pipes keep the crosses out of the tree.
                if (!dense)
                    dotsLayer.Children.InsertAtTop(holder);
                slot.Crosses[x] = holder;
                owned.Add(holder);
            }
            if (still)
            {
                // The dots hold still at their phases.
                root2.Offset = new Vector3(
                    x0 + dir * slot.Phase * len - radius, y - radius, 0);
            }
            else
            {
                root2.StartAnimation("Offset", motion);
                // Seeking the controller spreads the dots along the pipe from one shared
                // animation; without it every dot would start at the recording end.
                using (var controller = root2.TryGetAnimationController("Offset"))
                    if (controller is not null) controller.Progress = slot.Phase;
            }
            slots[i] = slot;
        }

        // History: 20 equal cells, 1 s each.
        history = new CompositionSpriteShape[dense ? 0 : 20];
        historyBrush = new CompositionBrush[history.Length];
        if (!dense)
        {
            var cellGeometry = c.CreateRectangleGeometry();
            var cell = width / history.Length;
            cellGeometry.Size = new Vector2(Math.Max(1, cell - 1), 2);
            owned.Add(cellGeometry);
            for (int i = 0; i < history.Length; i++)
            {
                var s = c.CreateSpriteShape(cellGeometry);
                // The receiver mirrors cell order, so index 0 sits at the right-hand mouth side.
                var off = send ? i * cell : width - ((i + 1) * cell);
                s.Offset = new Vector2(off + 0.5f, pipeHeight + 3);
                s.FillBrush = palette.HistoryNone;
                historyBrush[i] = palette.HistoryNone;
                statics.Shapes.Add(s);
                history[i] = s;
                owned.Add(s);
            }
        }
    }

    public void Dispose()
    {
        foreach (var o in owned) o.Dispose();
        owned.Clear();
    }

    void INetFlowPipe.Update(in NetFlowPipe.Second latest, ReadOnlySpan<NetFlowPipe.Second> recent, bool outage, bool calmWhenHealthy)
    {
        Update(in latest, recent, outage, calmWhenHealthy);
    }
}
