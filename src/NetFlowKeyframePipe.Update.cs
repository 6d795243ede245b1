namespace PribeZa;

public sealed partial class NetFlowKeyframePipe
{
    private int crossNext;

    /// <summary>
    /// Once a second: each dot whose next lap is not planned yet gets it planned now, with the
    /// chances of the last second (<see cref="NetFlowPipe.Amplify"/>): a lost dot hides at one of
    /// the <see cref="CutBuckets"/> cuts while a cross fades there, a late dot swaps to the late
    /// layer for the lap. The cached one-shot animations start delayed to that lap's start. The
    /// dots fade while in outage, dim while healthy if asked; the history shows the recent seconds.
    /// </summary>
    public void Update(in NetFlowPipe.Second latest, ReadOnlySpan<NetFlowPipe.Second> recent, bool outage, bool calmWhenHealthy)
    {
        double pLoss = latest.Valid ? NetFlowPipe.Amplify(latest.LossRate) : 0;
        double pLate = latest.Valid ? NetFlowPipe.Amplify(latest.LateRate) : 0;
        bool calm = calmWhenHealthy && !outage && latest.Valid && latest.LossRate <= 0 && latest.LateRate <= 0;
        float opacity = outage ? 0f : calm ? 0.4f : 1f;
        if (opacity != layerOpacity)
        {
            layerOpacity = opacity;
            dotsLayer.Opacity = opacity;
        }

        if (!still && !outage)
        {
            double laps = (cache.Since.Elapsed.TotalSeconds - startSeconds) / 3.0;
            foreach (var d in slots)
            {
                double progress = laps + d.Phase;
                long next = (long)Math.Floor(progress) + 1;
                if (d.ScheduledLap == next) continue;
                d.ScheduledLap = next;
                var delay = TimeSpan.FromSeconds(Math.Max(0, (next - progress) * 3.0));
                if (random.NextDouble() < pLoss)
                {
                    int bucket = random.Next(CutBuckets);
                    Start(d.Normal, cache.Lost[bucket], delay);
                    var cross = d.Crosses[crossNext];
                    crossNext = (crossNext + 1) % d.Crosses.Length;
                    float cut = Cache.CutOf(bucket);
                    cross.Offset = new System.Numerics.Vector3(x0 + dir * cut * len, y, 0);
                    Start(cross, cache.Cross[bucket], delay);
                }
                else if (random.NextDouble() < pLate)
                {
                    Start(d.Normal, cache.LateHide, delay);
                    Start(d.Late, cache.LateShow, delay);
                }
            }
        }

        var capColor = outage ? palette.HistoryOutage.Color : send ? palette.SendDot.Color : palette.RecvDot.Color;
        if (capColor != capColorShown)
        {
            capColorShown = capColor;
            capBrush.Color = capColor;
        }

        for (int i = 0; i < history.Length; i++)
        {
            Microsoft.UI.Composition.CompositionBrush brush = palette.HistoryNone;
            if (i < recent.Length)
            {
                var s = recent[recent.Length - 1 - i];
                brush = palette.HistoryBrush(s);
            }
            if (ReferenceEquals(historyBrush[i], brush)) continue;
            historyBrush[i] = brush;
            history[i].FillBrush = brush;
        }
    }

    /// <summary>The delay is read when the animation starts, so one cached animation serves every dot.</summary>
    private static void Start(Microsoft.UI.Composition.Visual target, Microsoft.UI.Composition.ScalarKeyFrameAnimation animation, TimeSpan delay)
    {
        animation.DelayTime = delay;
        target.StartAnimation("Opacity", animation);
        Starts++;
    }
}
