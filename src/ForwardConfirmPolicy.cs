namespace PribeZa;

/// <summary>
/// Whether the peer confirms that our audio arrives on the current route: its reported receive
/// count must grow within a window once we have been sending there.
/// </summary>
public static class ForwardConfirmPolicy
{
    /// <summary>First window after some progress was seen on this connection.</summary>
    public const long BaseThresholdMs = 4000;

    /// <summary>First window while the peer has never confirmed anything (it may be slow to start reporting).</summary>
    public const long NoProgressThresholdMs = 8000;

    public const long MaxThresholdMs = 32000;

    /// <summary>The window doubles with each failure in a row, up to 32 s.</summary>
    public static long ThresholdMs(int streak, bool hadProgress = true)
    {
        long baseMs = hadProgress ? BaseThresholdMs : NoProgressThresholdMs;
        return Math.Min(MaxThresholdMs, baseMs << Math.Clamp(streak, 0, 4));
    }

    /// <summary>
    /// Unconfirmed when the peer reports what it receives, we have sent audio on this route for at
    /// least the window, and no progress came within the window. A peer that reports nothing is
    /// never judged.
    /// </summary>
    public static bool IsUnconfirmed(long now, long routeSinceTick, long lastProgressTick,
        long audioTxSinceTick, bool peerReportsRx, long thresholdMs)
    {
        if (!peerReportsRx || routeSinceTick == 0 || audioTxSinceTick == 0) return false;
        long sendingSince = Math.Max(routeSinceTick, audioTxSinceTick);
        if (now - sendingSince < thresholdMs) return false;
        return lastProgressTick == 0 || now - lastProgressTick >= thresholdMs;
    }
}
