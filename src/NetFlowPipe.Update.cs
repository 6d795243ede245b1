using Microsoft.UI.Composition;

namespace PribeZa;

public sealed partial class NetFlowPipe
{
    /// <summary>
    /// Once a second: every dot gets its next lap written on the face that is not showing
    /// (lost: a cut where it stops; late: drawn late; outage: absent), with chances from the
    /// last second's rates (<see cref="Amplify"/>); the cap and dots go calm while healthy if
    /// asked, and the history cells show the recent seconds, newest at the cap.
    /// </summary>
    public void Update(in Second latest, ReadOnlySpan<Second> recent, bool outage, bool calmWhenHealthy)
    {
        double pLoss = latest.Valid ? Amplify(latest.LossRate) : 0;
        double pLate = latest.Valid ? Amplify(latest.LateRate) : 0;
        double now = clock.Now;
        foreach (var d in slots)
        {
            double t = now - d.K * slotSeconds + 3600;
            long lap = (long)Math.Floor(t / LapSeconds);
            long next = lap + 1;
            if (d.WrittenLap == next) continue;
            d.WrittenLap = next;
            bool faceA = next % 2 == 0;
            float abs = outage ? 1f : 0f;
            float cut = !outage && random.NextDouble() < pLoss ? (float)(0.35 + 0.3 * random.NextDouble()) : 9f;
            float late = !outage && cut > 1f && random.NextDouble() < pLate ? 1f : 0f;
            WriteFace(d, faceA, cut, late, abs);
        }

        bool calm = calmWhenHealthy && !outage && latest.Valid && latest.LossRate <= 0 && latest.LateRate <= 0;
        if (calmApplied != calm)
        {
            calmApplied = calm;
            var dotBrush = send ? (calm ? palette.SendDotCalm : palette.SendDot) : (calm ? palette.RecvDotCalm : palette.RecvDot);
            foreach (var d in slots)
            {
                if (d.Normal != null) d.Normal.FillBrush = dotBrush;
                if (d.NormalSprite != null) d.NormalSprite.Brush = dotBrush;
                Writes++;
            }
        }
        var capColor = outage ? palette.HistoryOutage.Color
            : calm ? (send ? palette.SendDotCalm.Color : palette.RecvDotCalm.Color)
            : (send ? palette.SendDot.Color : palette.RecvDot.Color);
        if (capColor != capColorShown)
        {
            capColorShown = capColor;
            capBrush.Color = capColor;
            Writes++;
        }

        for (int i = 0; i < history.Length; i++)
        {
            CompositionBrush brush = palette.HistoryNone;
            if (i < recent.Length)
            {
                var s = recent[recent.Length - 1 - i];
                brush = palette.HistoryBrush(s);
            }
            if (ReferenceEquals(historyBrush[i], brush)) continue;
            historyBrush[i] = brush;
            history[i].FillBrush = brush;
            if (historySprites[i] != null) historySprites[i].Brush = brush;
        }
    }
}
