/*
 * Holds one bar of a millisecond-interval histogram: its bounds, midpoint, sample count, share and
 * burst flag.
 */
namespace PribeZa;

public sealed class AsioIntervalHistogramBar
{
    public double LoMs { get; set; }

    public double HiMs { get; set; }

    public double CenterMs => (LoMs + HiMs) / 2.0;

    public long Count { get; set; }

    public double SharePercent { get; set; }

    public bool IsBurstRegion { get; set; }
}
