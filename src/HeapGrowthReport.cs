/*
 * Holds the outcome of one heap assessment: whether to warn, the Reason code of the deciding
 * check, and the sizes, MB rates, window length and counts behind it.
 */
namespace PribeZa;

/// <summary>HeapGrowthPolicy.Assess の判定結果。</summary>
public sealed class HeapGrowthReport
{
    public bool Warn { get; set; }
    public double Gen2MB { get; set; }
    public double FirstGen2MB { get; set; }
    public double GrowthMBPerSec { get; set; }
    public double RecentGrowthMBPerSec { get; set; }
    public double FloorGrowthMBPerSec { get; set; }
    public double WindowMinutes { get; set; }
    public int SampleCount { get; set; }
    public long TotalGen2Gcs { get; set; }
    public double MaxGen2PauseMs { get; set; }
    public long UptimeSec { get; set; }
    public string Reason { get; set; } = "";
}
