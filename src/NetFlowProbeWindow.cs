/*
 * Shows a test window of peer cards in a two-column grid, each card driven by two simulated link
 * directions, send and receive. A one-second timer advances every simulation, passes the newest
 * second and recent history to the card's two pipes, and rewrites status and latency text only
 * when they change. Pipes are built lazily when each card's host loads, with the renderer picked
 * by the static Renderer. When DriveHz is positive, a second timer advances clocks or conveyor
 * steps by hand. Static counters gather timing for both timers, and closing the window stops the
 * timers and disposes every pipe and shared composition object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Windows.UI;
using System.Numerics;
using WinRT.Interop;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

/// <summary>通信状態フローの試作窓。参加者カードを並べ、各カードに送る管と受ける管を一本ずつ
/// 表示する。詰めたカード（dense）も出せるので、カードの密度を見比べられる。</summary>
internal sealed class NetFlowProbeWindow : Window
{
    /// <summary>
    /// Set at the end of the constructor and cleared on close only if it still points at this
    /// window, so a newer window stays registered.
    /// </summary>
    public static NetFlowProbeWindow? Open { get; private set; }
    public string Mode { get; }
    public int Peers { get; }
    public bool Dense { get; }
    /// <summary>
    /// Grows by two as each card's pipe host loads, so it can lag behind the card count.
    /// </summary>
    public int PipeCount => pipes.Count;

    /// <summary>管の描き方（expr／keyframe／conveyor）。</summary>
    public static string Renderer = "expr";

    private readonly List<Card> cards = new();
    private readonly List<INetFlowPipe> pipes = new();
    private NetFlowKeyframePipe.Cache? keyframes;
    private NetFlowConveyorPipe.Phase? conveyorPhase;
    /// <summary>
    /// -1 means no conveyor step has been seen yet, so the first drive records a step without
    /// shifting.
    /// </summary>
    private long conveyorStep = -1;

    /// <summary>描画ドライブの頻度。0 より大きいと、時計をタイマーで手動で進める。</summary>
    public static int DriveHz = 0;
    /// <summary>試験（FREEZE）：カードごとに専用の時計を持たせ、動いている管の時計だけを進める。</summary>
    public static bool FreezeHealthy = false;
    /// <summary>描画ドライブの回数と所要時間の合計。</summary>
    public static long DriveCount, DriveTicks;

    private DispatcherQueueTimer? driver;
    private readonly Stopwatch driveWatch = Stopwatch.StartNew();
    /// <summary>
    /// Zero marks the first drive, whose delta is then 0.
    /// </summary>
    private double lastDrive = 0;

    /// <summary>Tick の回数、所要時間の合計と最大。</summary>
    public static long TickCount, TickTicks, TickMaxTicks;

    private readonly DispatcherQueueTimer timer;
    private NetFlowClock? clock;
    private NetFlowPipe.Palette? palette;
    private NetFlowPipe.ExpressionCache? expressions;
    /// <summary>
    /// calm is passed to every pipe update; still stops the clock, steps it once per second, and
    /// freezes the conveyor phase at 0.
    /// </summary>
    private readonly bool calm, still;
    /// <summary>
    /// Counts Tick calls; the first Tick sees 1.
    /// </summary>
    private long second;
    /// <summary>
    /// Size example: with 7 normal peers the height is ceil(7/2)=4 rows of 72, plus 90, giving 378;
    /// 32 normal peers would need 1242 and are capped at 900.
    /// </summary>
    public NetFlowProbeWindow(int peers, bool dense, string mode, bool calm = false, bool still = false)
    {
        this.calm = calm; this.still = still;
        // For example, 0 peers becomes 1 and 50 becomes 32.
        Peers = Math.Clamp(peers, 1, 32);
        Dense = dense;
        // Any mode other than "empty" becomes "flow"; in "empty" mode no pipes are ever attached.
        Mode = mode == "empty" ? "empty" : "flow";
        Title = $"通信状態フローの試作 ({Peers} 人・{(dense ? "詰めた" : "ふつうの")}カード・{Mode})";

        var panel = new VariableSizedWrapGrid
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            ItemWidth = 236,
            ItemHeight = (dense ? 30 : 62) + 10,
            MaximumRowsOrColumns = 2,
        };
        Content = new ScrollViewer { Content = panel, Padding = new Microsoft.UI.Xaml.Thickness(12) };

        // 状態を順に割り当てる（途切れる参加者を必ず含める）。
        string[] states = { "ok", "late", "ok", "loss", "lag", "ok", "both", "oneway",
                            "ok", "outage", "ok", "late", "ok", "ok", "loss", "ok" };
        for (var i = 0; i < Peers; i++)
        {
            // The 16 states repeat, so "outage" at index 9 goes to Peer10 and, with 26 or more
            // peers, Peer26.
            var state = states[i % states.Length];
            // Fixed seeds, 100+i for send and 900+i for receive, make each peer's simulated values
            // repeat from run to run.
            var card = new Card
            {
                Name = $"Peer{i + 1:00}",
                Tx = SimDirection.For(state, true, 100 + i),
                Rx = SimDirection.For(state, false, 900 + i),
                OutagePhase = state == "outage" ? 1 : 0,
            };
            panel.Children.Add(BuildCard(card, dense));
            cards.Add(card);
        }

        WindowEventHooks.AddClosed(this, (_, _) => Shutdown());
        // 2 列ぶんの幅で、表示倍率つき（DIP）で置く。高さは 900 で止める。
        WindowDpi.ResizeDips(AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this))),
            532,
            (int)Math.Min(900, Math.Ceiling(Peers / 2.0) * ((dense ? 30 : 62) + 10) + 90));
        WindowGroup.Register(this);

        timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += (_, _) => Tick();
        // The timer is started before Open is set, at the end of construction.
        timer.Start();
        Open = this;
    }

    /// <summary>
    /// The card must already be in cards when its host loads, because AttachPipes takes the card's
    /// index from that list.
    /// </summary>
    private FrameworkElement BuildCard(Card card, bool dense)
    {
        var nameText = new TextBlock { Text = card.Name, Width = 90, VerticalAlignment = VerticalAlignment.Center };
        card.Status = UiStyles.Apply(new TextBlock { Text = "計測待ち", HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center }, TextRole.Micro);
        card.TxLatency = UiStyles.Apply(new TextBlock { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right }, TextRole.Caption);
        card.RxLatency = UiStyles.Apply(new TextBlock { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right }, TextRole.Caption);

        // 管の置き場は状態行の下に置く。ふつうの形では遅延の列を同じ行の右に重ねる。
        var pipeWidth = dense ? 120f : 88f;
        // The host height, 14 or 44, matches the composition container built for it in
        // AttachPipes.
        var pipeHost = new Border { Width = pipeWidth, Height = dense ? 14 : 44, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left };
        // 管の置き場は左に寄せる。
        var grid = new Grid { Width = 128 };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(card.Status);
        Grid.SetRow(pipeHost, 1);
        grid.Children.Add(pipeHost);
        // Dense cards still create both latency text blocks, and Tick still writes them, but they
        // are not placed in the tree.
        if (!dense)
        {
            var foot = new StackPanel
            {
                Spacing = 12, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Right,
                Margin = new Microsoft.UI.Xaml.Thickness(0, 3, 0, 0),
            };
            foot.Children.Add(card.TxLatency); foot.Children.Add(card.RxLatency);
            Grid.SetRow(foot, 1);
            grid.Children.Add(foot);
        }

        var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(nameText); row.Children.Add(grid);
        if (Mode == "flow")
        {
            // Loaded can fire again when the element re-enters the tree; AttachPipes returns early
            // once pipes exist. A failure is shown on the card, and only the first message is kept
            // in AttachError.
            pipeHost.Loaded += (_, _) => { try { AttachPipes(card, pipeHost, pipeWidth, dense); } catch (Exception e)
                            { AppLog.Warn("NetFlowProbe", "管を組めない", e); card.Status.Text = "組めない: " + e.GetType().Name; AttachError ??= e.Message; } };
        }
        return new Border { Child = row, Padding = new Microsoft.UI.Xaml.Thickness(4), CornerRadius = UiStyles.ControlCorner,
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1), BorderBrush = ThemeBrushes.TextSecondary };
    }

    /// <summary>管を組めなかった最初の理由。</summary>
    public static string? AttachError;

    private void AttachPipes(Card card, Border host, float width, bool dense)
    {
        // Guards against a second Loaded building a second pair of pipes.
        if (card.TxPipe != null) return;
        var compositor = ElementCompositionPreview.GetElementVisual(host).Compositor!;
        // Conveyor pipes only move when Drive shifts them, so this renderer needs a drive rate.
        if (Renderer == "conveyor" && DriveHz <= 0) DriveHz = 30;
        // The clock, palette and renderer caches are created on the first attach and shared by
        // every card in this window.
        clock ??= new NetFlowClock(compositor, DriveHz > 0); // ドライブ時は時計を手で進める
        if (DriveHz > 0 && driver == null)
        {
            driver = DispatcherQueue.CreateTimer();
            // For example, 30 Hz gives an interval of about 33.3 ms.
            driver.Interval = TimeSpan.FromMilliseconds(1000.0 / DriveHz);
            driver.Tick += (_, _) => Drive();
            driver.Start();
        }
        if (still) clock.Stop();
        palette ??= new NetFlowPipe.Palette(compositor,
            ThemeBrushes.Follow("NetSendBrush").Color, ThemeBrushes.Follow("NetReceiveBrush").Color,
            ThemeBrushes.Warning.Color, ThemeBrushes.Danger.Color,
            Color.FromArgb(0x12, 0, 0, 0), Color.FromArgb(0x47, 0, 0, 0), Color.FromArgb(0x2E, 0, 0, 0), dense);

        var container = compositor.CreateContainerVisual();
        container.Size = new Vector2(width, dense ? 14 : 44);

        // Each card gets two 1-based pipe numbers: card 0 gets 1 and 2, and card 3 gets 7 and 8.
        var idx = cards.IndexOf(card) * 2;
        if (Renderer == "conveyor")
        {
            conveyorPhase ??= new NetFlowConveyorPipe.Phase(compositor);
            card.TxPipe = new NetFlowConveyorPipe(compositor, conveyorPhase, palette, width, true, dense, idx + 1);
            card.RxPipe = new NetFlowConveyorPipe(compositor, conveyorPhase, palette, width, false, dense, idx + 2);
        }
        else if (Renderer == "keyframe")
        {
            keyframes ??= new NetFlowKeyframePipe.Cache(compositor);
            card.TxPipe = new NetFlowKeyframePipe(keyframes, palette, width, true, dense, still, idx + 1);
            card.RxPipe = new NetFlowKeyframePipe(keyframes, palette, width, false, dense, still, idx + 2);
        }
        else
        {
            expressions ??= new NetFlowPipe.ExpressionCache(compositor);
            // Per-card clocks need hand driving, so FreezeHealthy has no effect unless DriveHz is
            // positive; otherwise both pipes share the window clock.
            if (FreezeHealthy && DriveHz > 0)
            {
                card.TxClock = new NetFlowClock(compositor, true); card.RxClock = new NetFlowClock(compositor, true);
            }
            card.TxPipe = new NetFlowPipe(card.TxClock ?? clock, palette, width, true, dense, idx + 1, expressions);
            card.RxPipe = new NetFlowPipe(card.RxClock ?? clock, palette, width, false, dense, idx + 2, expressions);
        }
        // The receive pipe sits below the send pipe, 8 down on dense cards and 22 down on normal
        // ones.
        card.RxPipe.Visual.Offset = new Vector3(0, dense ? 8 : 22, 0);
        container.Children.InsertAtTop(card.TxPipe.Visual);
        // Inserted after the send pipe, the receive pipe is drawn on top where the two overlap.
        container.Children.InsertAtTop(card.RxPipe.Visual);
        ElementCompositionPreview.SetElementChildVisual(host, container);
        pipes.Add(card.TxPipe); pipes.Add(card.RxPipe);
    }

    private void Tick()
    {
        var t0 = Stopwatch.GetTimestamp();
        second++;
        if (still) clock?.Step(second);
        foreach (var card in cards)
        {
            // outage の参加者は 18 秒ごとに 10 秒途切れる。
            var out_ = card.OutagePhase > 0 && (second + card.Name.Length) % 18 >= 8;
            // Both directions keep advancing during an outage, so their history keeps moving while
            // they are marked invalid.
            card.Tx.Advance(out_); card.Rx.Advance(out_);
            card.TxPipe?.Update(card.Tx.Latest, card.Tx.Recent, out_, calm);
            card.RxPipe?.Update(card.Rx.Latest, card.Rx.Recent, out_, calm);
            // 状態は 5 秒窓の損失／遅着と遅延から決め、変わったときだけ書き換える。
            var ge = MemberNetQualityPolicy.ToleranceFor(true, 1d, 0.5, 2d, 2d);
            var uw = card.Tx.Window5s(); var dw = card.Rx.Window5s();
            // Latency is passed as -1 while the peer is cut off.
            var next = MemberNetStatusPolicy.Evaluate(uw, ge, dw, ge,
                out_ ? -1 : card.Tx.LatencyMs, out_ ? -1 : card.Rx.LatencyMs);
            // ShownSet forces the first write, because the default Status could already equal the
            // first result.
            if (!card.ShownSet || next != card.Shown) { card.Shown = next; card.ShownSet = true;
                    card.Status.Text = out_ ? "途切れ中" : MemberNetStatusPolicy.ChooseText(next); }
            // Latency starts at int.MinValue in Card, so the first tick always writes it; -1 shows
            // as a dash.
            var txLatency = out_ ? -1 : card.Tx.LatencyMs;
            var rxLatency = out_ ? -1 : card.Rx.LatencyMs;
            if (txLatency != card.TxLatencyShown) { card.TxLatencyShown = txLatency;
                card.TxLatency.Text = txLatency >= 0 ? txLatency + "ms" : "–"; }
            if (rxLatency != card.RxLatencyShown) { card.RxLatencyShown = rxLatency;
                card.RxLatency.Text = rxLatency >= 0 ? rxLatency + "ms" : "–"; }
        }
        var e = Stopwatch.GetTimestamp() - t0;
        Interlocked.Increment(ref TickCount); Interlocked.Add(ref TickTicks, e);
        long initial, seen;
        // Retries only while this tick is longer than the stored maximum and another thread
        // changed that maximum between the read and the swap.
        do { initial = Volatile.Read(ref TickMaxTicks); seen = initial; } while (initial < e && Interlocked.CompareExchange(ref TickMaxTicks, e, seen) != seen);
    }

    /// <summary>描画ドライブ：コンベアは粒の段を送り、ほかは時計を経過秒だけ進める。</summary>
    private void Drive()
    {
        var t0 = Stopwatch.GetTimestamp();
        var now = driveWatch.Elapsed.TotalSeconds;
        // The first drive uses a delta of 0, so clocks do not jump by the time since the stopwatch
        // started.
        var delta = lastDrive == 0 ? 0 : now - lastDrive;
        lastDrive = now;
        if (Renderer == "conveyor")
        {
            // One conveyor step lasts 0.3 s on normal cards and 0.375 s on dense ones; for
            // example, at 1.0 s the phase is 3.33, the step is 3 and S is 0.33.
            double period = 3f / (Dense ? 8 : 10);
            var phase = still ? 0 : now / period;
            // When still is set, the step stays the same and the phase is 0, so nothing shifts.
            var step = still ? conveyorStep : (long)Math.Floor(phase);
            if (conveyorStep >= 0 && step > conveyorStep)
            {
                // A stalled timer catches up by at most 3 shifts; if 5 steps have passed, only 3
                // are applied.
                var shifts = (int)Math.Min(3, step - conveyorStep);
                foreach (var card in cards)
                {
                    for (var k = 0; k < shifts; k++)
                    {
                        (card.TxPipe as NetFlowConveyorPipe)?.Shift();
                        (card.RxPipe as NetFlowConveyorPipe)?.Shift();
                    }
                }
            }
            conveyorStep = step;
            // Only the fractional part of the phase goes to the shared "S" scalar.
            conveyorPhase?.Set.InsertScalar("S", (float)(phase - Math.Floor(phase)));
        }
        else if (FreezeHealthy)
        {
            // Only clocks of pipes reporting Active move. The window clock is left alone, and
            // cards without their own clocks do not move.
            foreach (var card in cards)
            {
                if (card.TxPipe is { Active: true }) card.TxClock?.Advance(delta);
                if (card.RxPipe is { Active: true }) card.RxClock?.Advance(delta);
            }
        }
        else
        {
            // The shared clock moves by real elapsed time, not by a fixed amount per tick.
            clock?.Advance(delta);
        }
        Interlocked.Increment(ref DriveCount);
        Interlocked.Add(ref DriveTicks, Stopwatch.GetTimestamp() - t0);
    }

    private void Shutdown()
    {
        // Timers stop first so that no Tick or Drive runs against the objects disposed below.
        timer.Stop();
        driver?.Stop();
        foreach (var card in cards) { card.TxClock?.Dispose(); card.RxClock?.Dispose(); }
        foreach (var pipe in pipes) pipe.Dispose();
        pipes.Clear();
        expressions?.Dispose();
        keyframes?.Dispose(); conveyorPhase?.Dispose();
        palette?.Dispose(); clock?.Dispose();
        if (Open == this) Open = null;
    }

    private sealed class Card
    {
        public SimDirection Tx = null!;
        public SimDirection Rx = null!;
        public INetFlowPipe? TxPipe;
        public INetFlowPipe? RxPipe;
        public NetFlowClock? TxClock;
        public NetFlowClock? RxClock;
        public TextBlock Status = null!;
        public TextBlock TxLatency = null!;
        public TextBlock RxLatency = null!;
        public MemberNetStatusPolicy.Status Shown;
        public bool ShownSet;
        public int OutagePhase;
        public string Name = "";
        /// <summary>
        /// int.MinValue can never equal a shown latency, which is -1 or higher, so it forces the
        /// first write.
        /// </summary>
        public int TxLatencyShown = int.MinValue;
        public int RxLatencyShown = int.MinValue;
    }

    /// <summary>一方向の擬似計測。秒ごとに損失率・遅着率と遅延を作り、直近 20 秒を持つ。</summary>
    private sealed class SimDirection
    {
        private readonly Random r;
        /// <summary>
        /// lat is the mean latency in ms, and jit is both the random spread around it and the extra
        /// delay added on a late second.
        /// </summary>
        private readonly double lat, jit;
        /// <summary>
        /// Each tuple holds a base chance, then the low and high bounds of a rate; u supplies the
        /// second value of each Second and l the third.
        /// </summary>
        private readonly (double L, double lo, double hi)? u, l;
        /// <summary>
        /// Starts with 20 valid, clean seconds, so the 5-second window has data from the first
        /// tick.
        /// </summary>
        private static NetFlowPipe.Second[] FilledRing()
        {
            var seconds = new NetFlowPipe.Second[20];
            for (var i = 0; i < seconds.Length; i++) seconds[i] = new NetFlowPipe.Second(true, 0, 0);
            return seconds;
        }
        private readonly NetFlowPipe.Second[] ring = FilledRing();
        private double prevU, prevL;

        public NetFlowPipe.Second Latest { get; private set; }
        public int LatencyMs { get; private set; }
        /// <summary>
        /// Oldest second first; the span reads the live array, which the next Advance shifts.
        /// </summary>
        public ReadOnlySpan<NetFlowPipe.Second> Recent => ring;

        private SimDirection(int seed, double lat, double jit,
            (double, double, double)? u, (double, double, double)? l)
        {
            r = new Random(seed); this.lat = lat; this.jit = jit; this.u = u; this.l = l;
        }

        /// <summary>
        /// Pairs not listed, including "outage" and a receiving "oneway", fall back to a healthy
        /// link; outages come from OutagePhase instead.
        /// </summary>
        public static SimDirection For(string state, bool send, int seed) => (state, send) switch
        {
            ("ok", _) => new SimDirection(seed, send ? 36 : 33, 3, null, null),
            ("late", false) => new SimDirection(seed, 52, 14, (0.45, 0.008, 0.07), null),
            ("late", true) => new SimDirection(seed, 36, 3, null, null),
            ("loss", false) => new SimDirection(seed, 34, 3, null, (0.5, 0.006, 0.06)),
            ("loss", true) => new SimDirection(seed, 36, 3, null, null),
            ("lag", _) => new SimDirection(seed, send ? 172 : 164, 3, null, null),
            ("both", false) => new SimDirection(seed, 55, 12, (0.40, 0.010, 0.06), (0.45, 0.006, 0.05)),
            ("both", true) => new SimDirection(seed, 40, 3, (0.15, 0.004, 0.02), null),
            ("oneway", true) => new SimDirection(seed, 61, 16, (0.40, 0.010, 0.06), (0.40, 0.008, 0.05)),
            _ => new SimDirection(seed, send ? 36 : 33, 3, null, null),
        };

        /// <summary>悪い秒は続きやすい（前の秒が悪いと次の秒も悪くなりやすい）。</summary>
        public void Advance(bool outage)
        {
            var newU = VideoMetric(u, prevU);
            var newL = VideoMetric(l, prevL);
            prevU = newU; prevL = newL;
            // An outage second is invalid and zeroed, but prevU and prevL keep the simulated
            // values, so streaks carry through.
            Latest = new NetFlowPipe.Second(!outage, outage ? 0 : newU, outage ? 0 : newL);
            // Shifts every entry one slot toward the front, dropping the oldest, so the newest
            // sits last.
            Array.Copy(ring, 1, ring, 0, ring.Length - 1);
            ring[^1] = Latest;
            // For lat 52 and jit 14, the value falls between 38 and 66, plus 14 more when the
            // second is late, up to 80.
            LatencyMs = (int)Math.Round(lat + jit * (r.NextDouble() - 0.5) * 2 + (newU > 0 ? jit : 0));
        }

        public MemberNetQualityPolicy.Split Window5s()
        {
            double loss = 0, late = 0; var n = 0;
            // Each valid second counts as 375 units; five valid seconds with a rate of 0.04 give
            // 75 of 1875.
            for (var i = ring.Length - 5; i < ring.Length; i++)
                if (ring[i].Valid) { n++; loss += ring[i].LossRate * 375; late += ring[i].LateRate * 375; }
            // Five outage seconds in a row leave nothing valid, and a default Split is returned.
            if (n == 0) return default;
            return new MemberNetQualityPolicy.Split(true, n, 375L * n,
                (long)Math.Round(loss), (long)Math.Round(late));
        }

        private double VideoMetric((double L, double lo, double hi)? spec, double prev)
        {
            if (!spec.HasValue) return 0;
            var (l, lo, hi) = spec.Value;
            // A bad previous second raises the chance by 0.25, capped at 0.8; for example, a base
            // of 0.45 becomes 0.70.
            var chance = prev > 0 ? Math.Min(0.8, l + 0.25) : l;
            // Multiplying two uniform draws skews the rate toward lo, so high values are rare.
            return r.NextDouble() < chance ? lo + (hi - lo) * r.NextDouble() * r.NextDouble() : 0;
        }
    }
}
