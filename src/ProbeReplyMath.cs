namespace PribeZa;

/// <summary>
/// The probe clock that rides on audio packets: [my send time, echo of the peer's last send
/// time, how long I held that echo] in microseconds. The echo coming back gives the network
/// round trip without either side's dwell.
/// </summary>
public static class ProbeReplyMath
{
    /// <summary>Only my time until a peer time has been received; then the echo and the dwell too.</summary>
    public static long[] BuildClock(long nowUs, long peerOriginUs, long peerReceivedUs)
        => peerOriginUs > 0 && peerReceivedUs > 0
            ? new[] { nowUs, peerOriginUs, Math.Max(0, nowUs - peerReceivedUs) }
            : new[] { nowUs };

    /// <summary>Net round trip in ms from a received clock; false without an echo or when it comes out negative.</summary>
    public static bool TryClockNetRtt(long receiveUs, long[] clock, out double netRttMs, out long echoUs)
    {
        netRttMs = 0;
        echoUs = 0;
        if (clock == null || clock.Length < 3 || clock[1] <= 0 || clock[2] < 0) return false;
        echoUs = clock[1];
        double us = receiveUs - clock[1] - clock[2];
        if (!(us >= 0)) return false;
        netRttMs = us / 1000.0;
        return true;
    }

    /// <summary>The probe round trip the net round trip stands for: both dwells added back (a negative dwell counts as 0).</summary>
    public static double SubstituteRttMs(double netRttMs, double peerDwellMs, double selfDwellMs)
        => netRttMs + Math.Max(0, peerDwellMs) + Math.Max(0, selfDwellMs);

    /// <summary>The alignment delay of a stream in microseconds (e.g. 480 samples at 48 kHz give 10000).</summary>
    public static long AlignDelayUs(int delaySamples, int sampleRate)
        => sampleRate > 0 ? Math.Max(0, delaySamples) * 1_000_000L / sampleRate : 0;

    /// <summary>
    /// The probe reply of a managed stream: the echoed timestamp stays, and the reported delay is
    /// how long the packet sat here plus the stream's alignment delay.
    /// </summary>
    public static void ComputeReply(long timestamp, long dwellUs, long alignedDelayUs, out long replyTimestamp, out long delayUs)
    {
        replyTimestamp = timestamp;
        delayUs = Math.Max(0, dwellUs) + Math.Max(0, alignedDelayUs);
    }
}
