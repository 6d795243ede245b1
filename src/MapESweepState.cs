namespace PribeZa;

/// <summary>
/// Port sweep toward a peer behind MAP-E: its NAT maps our datagrams to some port of its
/// assigned port block, so we send to each candidate port until one answers.
/// </summary>
public sealed class MapESweepState
{
    private int sweepCount;
    private int foundPort;
    private int active;

    public int SweepCount => Volatile.Read(ref sweepCount);
    public int FoundPort => Volatile.Read(ref foundPort);
    public bool Active => Volatile.Read(ref active) != 0;

    public void Begin()
    {
        Interlocked.Increment(ref sweepCount);
        Volatile.Write(ref active, 1);
    }

    public void Found(int port)
    {
        Volatile.Write(ref foundPort, port);
        Volatile.Write(ref active, 0);
    }

    public void End() => Volatile.Write(ref active, 0);
}

public static class MapESweepPolicy
{
    /// <summary>Contiguous ports in one MAP-E range (PSID offset 4, 16 ports each).</summary>
    public const int RangeSize = 16;

    /// <summary>Ranges a MAP-E port set spans: one per 4096 ports from 4096 to 65535.</summary>
    public const int Ranges = 15;

    public const int CandidateCount = RangeSize * Ranges;

    /// <summary>
    /// The i-th candidate port of the set whose first port is blockStart: range i / 16 (from
    /// 4096 up), the PSID bits of blockStart, and port i % 16 within the range.
    /// </summary>
    public static int CandidatePort(int blockStart, int i)
        => ((i / RangeSize % Ranges + 1) << 12) | (blockStart & 0x0FF0) | (i % RangeSize);
}
