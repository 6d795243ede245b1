/*
 * Holds a binned min/max summary of a stereo waveform around a repaired range, checks that it is
 * consistent, and merges bins to fit a display width. Each bin covers BinFrames frames from Start,
 * and Part maps its Flags bits to a waveform part. A separate gate lets a poll succeed at most
 * once per 1000 ticks.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;

namespace PribeZa;

/// <summary>
/// Per-bin minimum and maximum for each channel, plus flag bits that are ORed together when bins
/// merge.
/// </summary>
internal readonly record struct PlcWaveformBin(float MinLeft, float MaxLeft, float MinRight, float MaxRight, uint Flags);

internal sealed record PlcWaveformDisplay(
    long Start,
    long End,
    long RepairStart,
    long RepairEnd,
    int SampleRate,
    int BinFrames,
    PlcWaveformBin[] Bins)
{
    internal bool IsValid =>
        Start >= 0 &&
        End > Start &&
        RepairStart >= Start &&
        RepairEnd > RepairStart &&
        RepairEnd <= End &&
        SampleRate > 0 &&
        BinFrames > 0 &&
        Bins.Length > 0 &&
        Bins.Length <= 2048 &&
        ((End - Start - 1) / BinFrames + 1) == Bins.Length &&
        Array.TrueForAll(Bins, b =>
            float.IsFinite(b.MinLeft) && float.IsFinite(b.MaxLeft) &&
            float.IsFinite(b.MinRight) && float.IsFinite(b.MaxRight) &&
            b.MinLeft <= b.MaxLeft && b.MinRight <= b.MaxRight);

    internal double Fraction(long frame) => Math.Clamp((double)(frame - Start) / (End - Start), 0, 1);
    /// <summary>
    /// Milliseconds from the start of the repair, negative for frames before it.
    /// </summary>
    internal double Milliseconds(long frame) => (frame - RepairStart) * 1000d / SampleRate;
    internal double RepairMilliseconds => Milliseconds(RepairEnd);
    internal bool Repaired => Bins.Any(b => (b.Flags & 2) != 0);

    /// <summary>表示幅（DIP）に対してビンを統合した複製。幅に収まる場合はそのまま返す。</summary>
    internal PlcWaveformDisplay ForWidth(double width)
    {
        // Bins of one frame are returned unmerged whatever the width.
        if (BinFrames == 1 || !double.IsFinite(width) || width <= 0) return this;
        int axisCeil = (int)Math.Clamp(Math.Floor(width), 1, 2048);
        // f is the merge factor that brings the bin count within the width: 2048 bins at width
        // 500.7 give axisCeil 500, f = 5 and 410 output bins.
        int f = (Bins.Length + axisCeil - 1) / axisCeil;
        // Caps f so BinFrames * f stays within int; the checked multiply below throws if it would
        // not.
        f = Math.Min(f, int.MaxValue / BinFrames);
        if (f <= 1) return this;
        var binsOut = new PlcWaveformBin[(Bins.Length + f - 1) / f];
        for (int k = 0; k < binsOut.Length; k++)
        {
            var acc = Bins[k * f];
            for (int j = k * f + 1; j < Math.Min(Bins.Length, (k + 1) * f); j++)
            {
                var b = Bins[j];
                // Flags are ORed so that a flag set in any merged bin still marks the result.
                acc = acc with { MinLeft = Math.Min(acc.MinLeft, b.MinLeft), MaxLeft = Math.Max(acc.MaxLeft, b.MaxLeft),
                    MinRight = Math.Min(acc.MinRight, b.MinRight), MaxRight = Math.Max(acc.MaxRight, b.MaxRight), Flags = acc.Flags | b.Flags };
            }
            binsOut[k] = acc;
        }
        return this with { BinFrames = checked(BinFrames * f), Bins = binsOut };
    }

    internal float Peak
    {
        get
        {
            // Starting at 1 keeps the peak from going below 1, even for a silent waveform.
            float peak = 1f;
            foreach (var bin in Bins)
                peak = Math.Max(peak, Math.Max(Math.Max(Math.Abs(bin.MinLeft), Math.Abs(bin.MaxLeft)),
                    Math.Max(Math.Abs(bin.MinRight), Math.Abs(bin.MaxRight))));
            return peak;
        }
    }

    /// <summary>
    /// Bit 2 takes precedence over bit 4, then 8, then 1; a bin with none of these is Received.
    /// </summary>
    internal static PlcWaveformPart Part(uint flags) => (flags & 2) != 0 ? PlcWaveformPart.Reconstructed : (flags & 4) != 0 ? PlcWaveformPart.Recovery : (flags & 8) != 0 ? PlcWaveformPart.Splice : (flags & 1) != 0 ? PlcWaveformPart.Missing : PlcWaveformPart.Received;
}

/// <summary>波形の更新を 1000 tick に 1 回へ間引くゲート。</summary>
internal sealed class PlcWaveformUpdateGate
{
    /// <summary>
    /// MinValue lets the first poll after construction or Reset succeed.
    /// </summary>
    private long nextTick = long.MinValue;

    internal bool TryPoll(long nowTick)
    {
        if (nowTick < nextTick) return false;
        // A successful poll blocks further polls until 1000 ticks later.
        nextTick = nowTick + 1000;
        return true;
    }

    internal void Reset() => nextTick = long.MinValue;
}
