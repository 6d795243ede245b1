namespace PribeZa;

public sealed partial class NetFlowConveyorPipe
{
    /// <summary>
    /// Once a second: take the chances of a lost or late second from the last second
    /// (<see cref="NetFlowPipe.Amplify"/>), feed the belt (<see cref="Shift"/>), dim the dots
    /// and stop the belt while healthy if asked, and show the recent seconds under the pipe,
    /// newest at the recording end.
    /// </summary>
    public void Update(in NetFlowPipe.Second latest, ReadOnlySpan<NetFlowPipe.Second> recent, bool outage, bool calmWhenHealthy)
    {
        this.outage = outage;
        pLoss = latest.Valid ? NetFlowPipe.Amplify(latest.LossRate) : 0;
        pLate = latest.Valid ? NetFlowPipe.Amplify(latest.LateRate) : 0;
        bool calm = calmWhenHealthy && !outage && latest.Valid && latest.LossRate <= 0 && latest.LateRate <= 0;
        moving = !calm;
        float opacity = calm ? 0.4f : 1f;
        if (opacity != layerOpacity)
        {
            layerOpacity = opacity;
            dotsLayer.Opacity = opacity;
            Writes++;
        }
        Shift();

        var capColor = outage ? palette.HistoryOutage.Color : send ? palette.SendDot.Color : palette.RecvDot.Color;
        if (capColor != capColorShown)
        {
            capColorShown = capColor;
            capBrush.Color = capColor;
            Writes++;
        }

        for (int i = 0; i < history.Length; i++)
        {
            int age = send ? i : history.Length - 1 - i;
            Microsoft.UI.Composition.CompositionBrush brush = palette.HistoryNone;
            if (age < recent.Length)
            {
                var s = recent[recent.Length - 1 - age];
                brush = palette.HistoryBrush(s);
            }
            if (ReferenceEquals(historyBrush[i], brush)) continue;
            historyBrush[i] = brush;
            history[i].Brush = brush;
        }
    }
}
