/*
 * Turns one buffer-operation log entry into the text cells and brush of one display row. Numbers
 * use the invariant culture, so decimals always use a point. Zero underrun, drop, debt and
 * crossfade counts become empty strings, as do false flags, so only notable cells show text.
 */
using System.Globalization;
using Microsoft.UI.Xaml.Media;

namespace PribeZa;

/// <summary>バッファー操作ログ 1 行分の表示用モデル。</summary>
public sealed class BopRowVm
{
    public static BopRowVm From(in BufferOpLog.BufferOpEntry e, Brush brush)
    {
        var inv = CultureInfo.InvariantCulture;
        // Elapsed ticks become milliseconds with two decimals; for example, 1.5 is shown as
        // 1.50ms.
        double elapsedMs = BufferOpLog.TicksToMs(e.ElapsedTicks);
        return new BopRowVm
        {
            Elapsed = elapsedMs.ToString("F2", inv) + "ms",
            Ctx = e.Context,
            Before = e.SampleCountBefore.ToString(inv),
            After = e.SampleCountAfter.ToString(inv),
            Req = e.RequestSamples.ToString(inv),
            Fill = e.FilledSamples.ToString(inv),
            UR = e.UnderrunSamples > 0 ? e.UnderrunSamples.ToString(inv) : "",
            Drop = e.DropSamples > 0 ? e.DropSamples.ToString(inv) : "",
            Jb = e.JitterBufferSamples.ToString(inv),
            Tgt = e.AdaptiveTargetSamples.ToString(inv),
            Dly = e.DelaySamples.ToString(inv),
            MaxBuf = e.MaxBufferSamples.ToString(inv),
            SmJ = e.SmoothedJitterMs.ToString("F2", inv),
            MxJ = e.MaxJitterMs.ToString("F2", inv),
            Debt = e.SkipSamplesDebt > 0 ? e.SkipSamplesDebt.ToString(inv) : "",
            Xf = e.XfadeRemaining > 0 ? e.XfadeRemaining.ToString(inv) : "",
            Buf = e.IsBuffering ? "B" : "",
            Rep = e.JustRepaired ? "R" : "",
            Q = e.PacketsInQueue.ToString(inv),
            RowBrush = brush,
        };
    }

    public string Elapsed { get; set; } = "";
    public string Ctx { get; set; } = "";
    public string Before { get; set; } = "";
    public string After { get; set; } = "";
    public string Req { get; set; } = "";
    public string Fill { get; set; } = "";
    public string UR { get; set; } = "";
    public string Drop { get; set; } = "";
    public string Jb { get; set; } = "";
    public string Tgt { get; set; } = "";
    public string Dly { get; set; } = "";
    public string MaxBuf { get; set; } = "";
    public string SmJ { get; set; } = "";
    public string MxJ { get; set; } = "";
    public string Debt { get; set; } = "";
    public string Xf { get; set; } = "";
    public string Buf { get; set; } = "";
    public string Rep { get; set; } = "";
    public string Q { get; set; } = "";
    /// <summary>
    /// A row created without From starts with empty cells and the muted text brush.
    /// </summary>
    public Brush RowBrush { get; set; } = ChartPalette.InstrumentBrush(ChartRole.TextMuted);
}
