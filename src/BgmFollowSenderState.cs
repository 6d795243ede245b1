namespace PribeZa;

internal struct BgmFollowSenderSnapshot
{
    public bool Loaded;
    public bool Playing;
    public bool Paused;
    public bool Fading;
    public double Speed;
    public int Key;
    public float VcAmount;
    public float VcFundamental;
    public float VcCore;
    public float VcPresence;
    public float VcSide;
    public int SongChannels;
    public int ProgramChannels;
    public int SendChannels;
    public int SampleRate;
    public long TotalFrames;
    public long SegStart;
    public bool FollowAllowed;
    public bool OfferTransfer;
    public uint BuildRev;
    public long BuildChainStart;
    public int BuildLap;
    public byte BuildInput;
    /// <summary>Sender voice lag in ms; sent as a scalar only when VoiceLagBasis is 1.
    /// VoiceLagBasis 0 means no lag is published.</summary>
    public int VoiceLagMs;
    public byte VoiceLagBasis;
    /// <summary>Metronome facts; MetroAudible is true only while the metronome is
    /// audible to followers.</summary>
    public bool MetroAudible;
    public double MetroBpm;
    public double MetroStartSec;
    public int MetroBeatsPerBar;
    public float MetroVolume;

    /// <summary>
    /// Exact equality on every field, including floats, so any change at all counts as a new state;
    /// NaN fields never compare equal.
    /// </summary>
    public readonly bool SameAs(in BgmFollowSenderSnapshot o) =>
        Loaded == o.Loaded && Playing == o.Playing && Paused == o.Paused && Fading == o.Fading &&
        Speed == o.Speed && Key == o.Key && VcAmount == o.VcAmount && VcFundamental == o.VcFundamental &&
        VcCore == o.VcCore && VcPresence == o.VcPresence && VcSide == o.VcSide &&
        SongChannels == o.SongChannels && ProgramChannels == o.ProgramChannels && SendChannels == o.SendChannels &&
        SampleRate == o.SampleRate && TotalFrames == o.TotalFrames && SegStart == o.SegStart &&
        FollowAllowed == o.FollowAllowed && OfferTransfer == o.OfferTransfer &&
        BuildRev == o.BuildRev && BuildChainStart == o.BuildChainStart &&
        BuildLap == o.BuildLap && BuildInput == o.BuildInput &&
        VoiceLagMs == o.VoiceLagMs && VoiceLagBasis == o.VoiceLagBasis &&
        MetroAudible == o.MetroAudible && MetroBpm == o.MetroBpm &&
        MetroStartSec == o.MetroStartSec && MetroBeatsPerBar == o.MetroBeatsPerBar &&
        MetroVolume == o.MetroVolume;
}

/// <summary>Pure BGM-follow sender message construction: when nothing is loaded only the
/// follow flags are sent; otherwise the effective playback state, song identity and
/// settings are mapped, with the voice lag carried by its declared basis.</summary>
internal static class BgmFollowSenderState
{
    public static BgmStateMessage BuildMessage(in BgmFollowSenderSnapshot s, SongIdentityRecord? id, string title, string path)
    {
        if (!s.Loaded)
        {
            // Not loaded: neutral state, no session.
            return new BgmStateMessage { State = 0, FollowAllowed = s.FollowAllowed, OfferTransfer = s.OfferTransfer };
        }
        // While playing, fading takes precedence over plain playing; when not playing, paused
        // takes precedence over stopped.
        var observed = s.Playing ? s.Fading ? BgmPlaybackState.FadingOut : BgmPlaybackState.Playing :
            s.Paused ? BgmPlaybackState.Paused : BgmPlaybackState.Stopped;
        int? lagFrames = null;
        byte? lagBasis = null;
        if (s.VoiceLagBasis != 0)
        {
            lagBasis = s.VoiceLagBasis;
            // Only an applied (basis 1) lag is sent as a scalar; other bases are sent alone.
            if (s.VoiceLagBasis == 1) lagFrames = BgmStateProtocol.VoiceLagFramesFromMs(s.VoiceLagMs, s.SampleRate);
        }
        return new BgmStateMessage
        {
            State = (byte)observed,
            AudioId = id?.AudioId,
            SoundId = id?.SoundId,
            Ext = id?.Ext ?? SongIdentity.NormalizeExtension(path),
            ByteSize = id?.FileLength,
            SoundBytes = id?.SoundBytes,
            Title = title,
            DurationFrames = s.TotalFrames > 0 ? s.TotalFrames : null,
            SampleRate = s.SampleRate > 0 ? s.SampleRate : null,
            Speed = s.Speed,
            KeySemitones = s.Key,
            VcAmount = s.VcAmount,
            VcFundamental = s.VcFundamental,
            VcCore = s.VcCore,
            VcPresence = s.VcPresence,
            VcSide = s.VcSide,
            SongChannels = s.SongChannels > 0 ? s.SongChannels : null,
            ProgramChannels = s.ProgramChannels > 0 ? s.ProgramChannels : null,
            SendChannels = s.SendChannels > 0 ? s.SendChannels : null,
            SegStart = s.SegStart,
            FollowAllowed = s.FollowAllowed,
            OfferTransfer = s.OfferTransfer,
            VoiceLagFrames = lagFrames,
            VoiceLagBasis = lagBasis,
            BuildRev = s.BuildRev,
            BuildChainStart = s.BuildChainStart,
            BuildLap = s.BuildLap,
            BuildInput = s.BuildInput,
            // Metronome fields are omitted (not false) while the metronome is silent.
            MetronomeAudible = s.MetroAudible ? true : (bool?)null,
            MetronomeBpm = s.MetroAudible ? s.MetroBpm : null,
            MetronomeStartSec = s.MetroAudible ? s.MetroStartSec : null,
            MetronomeBeatsPerBar = s.MetroAudible ? s.MetroBeatsPerBar : null,
            MetronomeVolume = s.MetroAudible ? s.MetroVolume : null,
        };
    }
}
