using System;
using System.Collections.Generic;
using System.Numerics;
using PribeZa;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Windows.UI;

namespace PribeZa;

/// The flow redone as a belt moving under a fixed mouth, one set of gears
/// per direction: nothing enters or leaves the visible part, ticks drop
/// away rather than walking off the end, and the arrow body is one static
/// drawable shared by both directions.
public sealed partial class NetFlowConveyorPipe : INetFlowPipe, IDisposable
{
    /// Round dots where the path has it; on by default.
    public static bool RoundDots = true;

    private readonly NetFlowPipe.Palette palette;

    private CompositionBrush NormalBrush
    {
        get
        {
            // Prefers the round-dot brush for this direction, and falls back to the plain dot
            // brush when the round one is null, which it is unless round dots have been enabled on
            // the palette.
            return (send ? palette.SendRound : palette.RecvRound)                    ?? (send ? palette.SendDot : palette.RecvDot);
        }
    }

    private CompositionBrush LateBrush
    {
        get
        {
            // Same fallback for late dots: the round late brush if the palette built one,
            // otherwise the plain late brush.
            return palette.LateRound ?? palette.Late;
        }
    }
    private readonly bool send, dense;
    private readonly int dots;
    private readonly float spacing, x0, dir, y, radius, len;
    private readonly ContainerVisual root, layer, dotsLayer;

    /// What a slot displays: a normal dot, a late dot, a lost dot (which
    /// has stopped in the pipe and is fading out midway), or nothing at
    /// all (a gap, the tail, or a slot beyond the visible mouth).
    private readonly SpriteVisual[] slotSprites;
    /// <summary>
    /// Indexed by slot, where slot 0 is the newest second entering at the recording end and slot
    /// dots is the oldest, one spacing beyond the mouth.
    /// </summary>
    private readonly Fate[] fate;

    // Where a lost dot stops, per slot: fixed when the slot is filled, so
    // it never moves and never resamples the rate.
    private readonly float[] cut;

    // What each slot currently shows, so we only touch sprites that changed.
    private readonly Fate[] shown;

    /// What a slot displays. A lost dot is drawn as a normal dot until it
    /// reaches its cut, then hidden while a marker fades out over it.
    public enum Fate : byte
    { Normal, Late, Lost, Hidden, Absent }
    public Visual Visual
    {
        get
        {
            return root;
        }
    }
    /// <summary>
    /// Always true here; nothing in this class clears it.
    /// </summary>
    public bool Active { get; private set; } = true;

    // Lost markers (faint diamonds fading out), live history, cap.
    private readonly SpriteVisual[] crosses;
    private readonly float[] crossLife;
    private readonly CompositionColorBrush capBrush;
    private Color capColorShown;
    private readonly SpriteVisual[] history;
    private readonly CompositionBrush[] historyBrush;
    private readonly Random random;
    private double pLoss, pLate;
    private bool outage;
    private bool moving = true;
    private float layerOpacity = 1;
    private int crossNext;
    private readonly List<IDisposable> owned = [];

    /// Sprite writes excluding history bars, for the cheapness counter.
    public static long Writes;

    /// When set, a pipe that is not moving skips its per-second shift.
    public static bool FreezeHealthy;
    public sealed class Phase : IDisposable
    {
        public readonly Microsoft.UI.Composition.CompositionPropertySet Set;
        public readonly Microsoft.UI.Composition.ExpressionAnimation Move;
        public Phase(Microsoft.UI.Composition.Compositor c)
        {
            Set = c.CreatePropertySet();
            Set.InsertScalar("S", 0);
            // Shared by every conveyor pipe on the same phase: only S changes per second, and each
            // pipe binds its own Dir and Spacing through the "p" reference. With S = 0.5, Dir = -1
            // and Spacing = 20 the belt sits at x = -10.
            Move = c.CreateExpressionAnimation("Vector3(p.Dir * phase.S * p.Spacing, 0, 0)");
        }
        public void Dispose()
        {
            Move.Dispose();
            Set.Dispose();
        }
    }

    private readonly ExpressionAnimation move;
    private readonly CompositionPropertySet moveParams, phaseSet;

    public NetFlowConveyorPipe(
        Compositor c, Phase phase, NetFlowPipe.Palette palette,
        float width, bool send, bool dense, int seed)
    {
        this.palette = palette;
        this.send = send;
        this.dense = dense;
        // Done before any sprite is created, so the NormalBrush and LateBrush reads below already
        // see the round brushes.
        if (RoundDots) palette.EnableRoundDots(c, dense ? 2.8f : 4.2f);
        random = new Random(seed);
        dots = 10;
        var pipeHeight = dense ? 4f : 7f;
        var height = dense ? pipeHeight + 2 : pipeHeight + 7;
        radius = dense ? 1.4f : 2.1f;
        y = pipeHeight / 2 + 1;
        len = width - 6;
        // Example: width 206 gives len 200 and spacing 20, so ten gaps span the visible mouth.
        spacing = len / dots;
        dir = send ? 1 : -1;
        x0 = send ? 3 : width - 3;
        root = c.CreateContainerVisual();
        root.Size = new Vector2(width, height);
        owned.Add(root);
        var pipeSprite = c.CreateSpriteVisual();
        pipeSprite.Size = new Vector2(width, pipeHeight);
        pipeSprite.Offset = new Vector3(0, 1, 0);
        pipeSprite.Brush = palette.Pipe;   // the arrow bodies share one drawable
        root.Children.InsertAtTop(pipeSprite);
        owned.Add(pipeSprite);

        // The mouth: content outside it never shows.
        layer = c.CreateContainerVisual();
        layer.Size = new Vector2(len, height);
        layer.Offset = new Vector3(3, 0, 0);
        var clip = c.CreateInsetClip(0, 0, 0, 0);
        layer.Clip = clip;
        root.Children.InsertAtTop(layer);
        owned.Add(layer);
        owned.Add(clip);

        // Dots ride the belt: state moves with the content, nothing is
        // removed at an edge. One spacing of headroom ahead of the mouth
        // gives a lost dot somewhere to stop without overlapping the dot
        // following it; it is clipped away like the rest else.
        dotsLayer = c.CreateContainerVisual();
        // Wider than the mouth by one spacing so the eleventh slot has room and stays inside the
        // layer.
        dotsLayer.Size = new Vector2(len + spacing, height);
        layer.Children.InsertAtTop(dotsLayer);
        owned.Add(dotsLayer);
        var p = c.CreatePropertySet();
        p.InsertScalar("Dir", dir);
        p.InsertScalar("Spacing", spacing);
        owned.Add(p);
        move = phase.Move;
        moveParams = p;
        phaseSet = phase.Set;
        // The Move animation is shared, so these reference parameters are overwritten by each new
        // pipe. Each StartAnimation call captures them at that moment, which is why this pipe
        // starts its animation right after binding its own set.
        phase.Move.SetReferenceParameter("phase", phase.Set);
        phase.Move.SetReferenceParameter("p", p);
        dotsLayer.StartAnimation("Offset", phase.Move);

        // One sprite per content slot, slot s is the s-th content dot:
        // seconds ahead for the sender, behind for the receiver.
        int n = dots + 1;
        slotSprites = new SpriteVisual[n];
        fate = new Fate[n];
        cut = new float[n];
        shown = new Fate[n];
        for (int i = 0; i < n; i++)
        {
            var s = c.CreateSpriteVisual();
            s.Size = new Vector2(radius * 2, radius * 2);
            var x = send ? i * spacing : len - i * spacing;
            s.Offset = new Vector3(x - radius, y - radius, 0);
            s.Brush = NormalBrush;
            dotsLayer.Children.InsertAtTop(s);
            slotSprites[i] = s;
            owned.Add(s);
        }

        // Two diamonds where a loss happens; they fade out in place, where
        // the dot actually stops.
        crosses = new SpriteVisual[dense ? 0 : 2];
        crossLife = new float[crosses.Length];
        for (int i = 0; i < crosses.Length; i++)
        {
            var cross = c.CreateSpriteVisual();
            cross.Size = new Vector2(4.4f, 4.4f);
            cross.Brush = palette.Loss;
            cross.Opacity = 0;
            cross.CenterPoint = new Vector3(2.2f, 2.2f, 0);
            cross.RotationAngleInDegrees = 45;
            root.Children.InsertAtTop(cross);
            crosses[i] = cross;
            owned.Add(cross);
        }

        // Cap at the mouth: right edge for the sender, left for the receiver.
        capColorShown = send ? palette.SendDot.Color : palette.RecvDot.Color;
        capBrush = c.CreateColorBrush(capColorShown);
        var cap = c.CreateSpriteVisual();
        cap.Size = new Vector2(3, pipeHeight + 2);
        cap.Offset = new Vector3(send ? width - 3 : 0, 0, 0);
        cap.Brush = capBrush;
        root.Children.InsertAtTop(cap);
        owned.Add(capBrush);
        owned.Add(cap);

        // History: 20 one second cells under the pipe.
        history = new SpriteVisual[dense ? 0 : 20];
        historyBrush = new CompositionBrush[history.Length];
        var cell = width / 20;
        for (int i = 0; i < history.Length; i++)
        {
            var b = c.CreateSpriteVisual();
            // Leaves a one-pixel gap between cells, but never makes a cell narrower than one
            // pixel.
            b.Size = new Vector2(Math.Max(1, cell - 1), 2);
            var x = i * cell;
            b.Offset = new Vector3(x + 0.5f, pipeHeight + 3, 0);
            b.Brush = palette.HistoryNone;
            historyBrush[i] = palette.HistoryNone;
            root.Children.InsertAtTop(b);
            history[i] = b;
            owned.Add(b);
        }
    }

    void INetFlowPipe.Update(in NetFlowPipe.Second latest, ReadOnlySpan<NetFlowPipe.Second> recent, bool outage, bool calmWhenHealthy)
    {
        Update(in latest, recent, outage, calmWhenHealthy);
    }

    /// Called once per second: feed the belt and the fates entering at the
    /// recording end. A lost dot is drawn as a normal dot until it reaches
    /// its cut, then hidden while a marker fades out over it; a real gap
    /// slot has nothing there to fade.
    public void Shift()
    {
        // Skip every dot write while frozen and not moving.
        if (FreezeHealthy && !moving) return;
        // Walks from the end backwards so each slot copies its predecessor before that predecessor
        // is overwritten. The oldest slot's fate falls off the end.
        for (int i = fate.Length - 1; i > 0; i--)
        {
            fate[i] = fate[i - 1];
            cut[i] = cut[i - 1];
        }
        if (outage)
        {
            fate[0] = Fate.Absent;
        }
        else if (random.NextDouble() < pLoss)
        {
            fate[0] = Fate.Lost;
            // The cut is the belt fraction, between 0.35 and 0.65, at which the lost dot stops. It
            // travels with the slot, so its value is never drawn again.
            cut[0] = (float)(0.35 + 0.3 * random.NextDouble());
        }
        else fate[0] = random.NextDouble() < pLate
            ? Fate.Late : Fate.Normal;
        for (int i = 0; i < fate.Length; i++)
        {
            if (fate[i] == Fate.Lost &&
                (float)i / dots >= cut[i])
            {
                fate[i] = Fate.Hidden;
                PlaceCross(i);
            }
            // Only changed slots are written, which keeps Writes low when the belt is quiet.
            if (fate[i] != shown[i]) Apply(i);
        }

        // Lost markers fade here (the expression never sees opacity).
        for (int i = 0; i < crosses.Length; i++)
        {
            if (crossLife[i] <= 0) continue;
            // Three steps from full opacity take the life to 0.66, then 0.32, then -0.02, so a
            // marker is gone after about three seconds.
            crossLife[i] -= 0.34f;
            crosses[i].Opacity = Math.Max(0, crossLife[i]);
            Writes++;
        }
    }

    /// The marker of a dot lost at its slot.
    private void PlaceCross(int slot)
    {
        if (crosses.Length == 0) return;
        // Round-robin over the two markers: a third loss reuses the oldest one even if it is still
        // fading.
        var d = crosses[crossNext];
        crossNext = (crossNext + 1) % crosses.Length;
        float phase = (float)slot / dots;
        // Positioned in root coordinates, not on the moving belt, so the marker stays where the
        // dot stopped while the belt moves on. The 2.2 shift centres the 4.4-pixel diamond.
        d.Offset = new Vector3(x0 + dir * phase * len - 2.2f, y - 2.2f, 0);
        d.Opacity = 1;
        // Finds d's own index, which is the value crossNext had before it advanced.
        crossLife[Array.IndexOf(crosses, d)] = 1;
        Writes += 2;
    }

    private void Apply(int i)
    {
        shown[i] = fate[i];
        var s = slotSprites[i];
        switch (fate[i])
        {
            case Fate.Normal:
                s.Brush = NormalBrush;
                s.Opacity = 1;
                break;
            case Fate.Lost:
                s.Brush = NormalBrush;
                s.Opacity = 1;           // shown as normal until its cut
                break;
            case Fate.Late:
                s.Brush = LateBrush;
                s.Opacity = 1;
                break;
            // Hidden and Absent both leave the brush untouched and only clear opacity, so a later
            // state must set the brush again, as the cases above do.
            default:
                s.Opacity = 0;
                break;
        }

        // Sprite state writes, excluding history bars.
        Writes += 2;
    }

    public void Dispose()
    {
        // Pipe-created objects only; the shared Phase and palette brushes are not in the list and
        // are left to their owners.
        foreach (var o in owned) o.Dispose();
        owned.Clear();
    }
}
