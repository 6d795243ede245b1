namespace PribeZa;

/// <summary>
/// Whether the sender's voice lag (mic offset plus voice changer latency, which the sync applies to
/// the sender's own monitoring) is something a follower should apply too: only when the sender
/// hears its own voice through the synced self monitor. The basis sent in the BGM state
/// (<see cref="BgmStateMessage.VoiceLagBasis"/>): 0 none, 1 applied (the lag goes with it),
/// 2 not applied (sent alone).
/// </summary>
internal static class SyncPremisePolicy
{
    public enum Reason : byte
    {
        Unknown = 0,
        SelfMonitorHeard = 1,
        SelfMonitorMuted = 2,
        SelfMonitorSilent = 3,
        SpeakerListening = 4,
    }

    public static Reason Evaluate(bool selfMonitorMuted, float selfMonitorVolume, bool speakerListening)
    {
        if (speakerListening) return Reason.SpeakerListening;
        if (selfMonitorMuted) return Reason.SelfMonitorMuted;
        if (!(selfMonitorVolume > 0)) return Reason.SelfMonitorSilent;
        return Reason.SelfMonitorHeard;
    }

    public static byte Basis(Reason premise) => premise switch
    {
        Reason.Unknown => 0,
        Reason.SelfMonitorHeard => 1,
        _ => 2,
    };

    /// <summary>The voice lag in ms from the mic offset and the stream delay (samples); -1 when the rate is unknown.</summary>
    public static int VoiceLagMs(int micOffsetSamples, int streamDelaySamples, int sampleRate) =>
        sampleRate <= 0 ? -1 : (int)Math.Round((micOffsetSamples + (long)streamDelaySamples) * 1000.0 / sampleRate);

    public static string? BasisName(byte? basis) => basis switch
    {
        null => null,
        0 => "none",
        1 => "applied",
        2 => "not-applied",
        _ => $"unknown({basis})",
    };

    public static string ReasonName(Reason reason) => reason switch
    {
        Reason.SelfMonitorHeard => "self-monitor-heard",
        Reason.SelfMonitorMuted => "self-monitor-muted",
        Reason.SelfMonitorSilent => "self-monitor-silent",
        Reason.SpeakerListening => "speaker-listening",
        _ => "unknown",
    };
}
