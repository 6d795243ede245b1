using System;

namespace PribeZa;

/// <summary>Why the follower declined separated transfer setup; the first failing
/// prerequisite in declaration order.</summary>
internal enum BgmFollowSeparateBlocker : byte
{
    None,
    SettingOff,
    NativeUnsupported,
    LocalPath,
    NotAddingBack,
    LegacySender,
    NoOutputSlot,
}

/// <summary>Separate-transfer setup decision. Requested = every prerequisite holds.
/// Known is false for the default value, so an unevaluated decision is distinguishable
/// from an evaluated one.</summary>
internal readonly struct BgmFollowSeparateDecision
{
    public readonly bool Requested;
    public readonly bool Intended;
    public readonly BgmFollowSeparateBlocker Blocker;
    public readonly double VoiceLagMs;
    public readonly BgmFollowVoiceLagSource LagSource;
    public readonly byte DeclaredBasis;

    public BgmFollowSeparateDecision(bool requested, BgmFollowSeparateBlocker blocker,
        double voiceLagMs, BgmFollowVoiceLagSource lagSource, byte declaredBasis,
        bool intended = false)
    {
        Requested = requested;
        Blocker = blocker;
        VoiceLagMs = voiceLagMs;
        LagSource = lagSource;
        DeclaredBasis = declaredBasis;
        // A requested decision is always intended.
        Intended = intended || requested;
    }

    /// <summary>
    /// All-default fields give None with Requested false, so default(BgmFollowSeparateDecision)
    /// reports Known as false.
    /// </summary>
    public bool Known => Blocker != BgmFollowSeparateBlocker.None || Requested;
}

/// <summary>Native configuration of the separated follow stage. Flags: <c>8</c> enabled,
/// <c>16</c> apply now.</summary>
internal readonly struct BgmFollowSeparateConfig : IEquatable<BgmFollowSeparateConfig>
{
    /// <summary>
    /// Disabled: no flags, slot -1 and unit gain.
    /// </summary>
    public static readonly BgmFollowSeparateConfig None = new(0, -1, 0, 0, 1f);

    public readonly uint Flags;
    public readonly int OutputSlot;
    public readonly int LagMonitorFrames;
    public readonly int LagBroadcastFrames;
    public readonly float Gain;

    public BgmFollowSeparateConfig(uint flags, int outputSlot, int lagMonitorFrames, int lagBroadcastFrames, float gain)
    {
        Flags = flags;
        OutputSlot = outputSlot;
        LagMonitorFrames = lagMonitorFrames;
        LagBroadcastFrames = lagBroadcastFrames;
        Gain = gain;
    }

    public bool Equals(BgmFollowSeparateConfig o) => Flags == o.Flags && OutputSlot == o.OutputSlot
        && LagMonitorFrames == o.LagMonitorFrames && LagBroadcastFrames == o.LagBroadcastFrames
        && Gain.Equals(o.Gain);

    public override bool Equals(object? obj) => obj is BgmFollowSeparateConfig config && Equals(config);

    public override int GetHashCode() => HashCode.Combine(Flags, OutputSlot, LagMonitorFrames,
        LagBroadcastFrames, Gain);
}

/// <summary>Pure policy for separated BGM follow: setup decision, delivery gains, lag
/// limits and packing of the decision for diagnostics.</summary>
internal static class BgmFollowSeparatePolicy
{
    public static readonly BgmFollowSeparateDecision None =
        new(false, BgmFollowSeparateBlocker.None, -1, BgmFollowVoiceLagSource.None, 0);

    public const float MaxBgmRatio = 2f;
    public const float MaxFollowGain = 8f;
    /// <summary>Margin in ms added to the ready hold.</summary>
    public const int ReadyHoldMarginMs = 60;

    /// <summary>
    /// Layout of Pack: bit 0 valid, bit 1 requested, bits 2..3 lag source, bits 4..7 blocker, bits
    /// 8..9 basis, bit 10 intended, and bits 11 and up hold the lag in microseconds plus 1.
    /// </summary>
    private const int IntendedBit = 1 << 10;
    private const int LagShift = 11;
    /// <summary>
    /// 550 ms is 550000 µs; with the +1 offset the value fits in the 21 bits above bit 10, and the
    /// &gt;&gt;&gt; in Unpack keeps the top bit from sign-extending.
    /// </summary>
    private const int MaxLagMicros = 1048574;

    /// <summary>Measured -> declared -> unknown. A measured value must lie in 0..550 ms. A
    /// declared lag below 0.5 ms gives way to the peer's mic offset when that lies in
    /// 1..550 ms. Declared bases above 2 are reported as 0.</summary>
    public static double ResolveVoiceLag(BgmStateMessage? state, double measuredLagMs,
        out BgmFollowVoiceLagSource source, out byte declaredBasis, int peerMicOffsetMs = -1)
    {
        declaredBasis = state?.VoiceLagBasis is { } basis && basis <= 2 ? basis : (byte)0;
        // A measured lag outside 0..550, including the default -1, falls through to the declared
        // lag.
        if (measuredLagMs is >= 0 and <= 550)
        {
            source = BgmFollowVoiceLagSource.Measured;
            return measuredLagMs;
        }
        if (state is not null && BgmStateProtocol.TryGetDeclaredVoiceLagMs(state, out var declared))
        {
            if (declared < 0.5 && peerMicOffsetMs is > 0 and <= 550)
            {
                source = BgmFollowVoiceLagSource.MicOffset;
                return peerMicOffsetMs;
            }
            source = BgmFollowVoiceLagSource.Declared;
            return declared;
        }
        source = BgmFollowVoiceLagSource.None;
        return -1;
    }

    /// <summary>Full setup decision: the first failing prerequisite names the blocker; the
    /// voice lag and the intent are resolved alongside.</summary>
    public static BgmFollowSeparateDecision Decide(bool settingOn, bool nativeAnnouncesSeparate,
        BgmFollowLocalPath localPath, bool addBackConfigured, bool buildMode, BgmStateMessage? state,
        double measuredLagMs = -1, bool hasOutputSlot = true, bool songUnavailable = false,
        int peerMicOffsetMs = -1)
    {
        var lag = ResolveVoiceLag(state, measuredLagMs, out var source, out var basis, peerMicOffsetMs);
        // The checks run in the order the blocker enum is declared, so the first failing
        // prerequisite is the one reported.
        var blocker = !settingOn ? BgmFollowSeparateBlocker.SettingOff
            : !nativeAnnouncesSeparate ? BgmFollowSeparateBlocker.NativeUnsupported
            : localPath != BgmFollowLocalPath.Native ? BgmFollowSeparateBlocker.LocalPath
            : !addBackConfigured ? BgmFollowSeparateBlocker.NotAddingBack
            : !buildMode ? BgmFollowSeparateBlocker.LegacySender
            : !hasOutputSlot ? BgmFollowSeparateBlocker.NoOutputSlot
            : BgmFollowSeparateBlocker.None;
        var intended = Intends(settingOn, nativeAnnouncesSeparate, localPath, state, songUnavailable);
        return new BgmFollowSeparateDecision(blocker == BgmFollowSeparateBlocker.None, blocker, lag, source, basis, intended);
    }

    /// <summary>Whether separation is intended for the settled state, independent of voice-lag
    /// timing, add-back and output slot availability.</summary>
    public static bool Intends(bool settingOn, bool nativeAnnouncesSeparate,
        BgmFollowLocalPath localPath, BgmStateMessage? state, bool songUnavailable)
        => settingOn && nativeAnnouncesSeparate && localPath == BgmFollowLocalPath.Native
        && state is { BuildRev: not null } && BgmStateProtocol.AnswersFollowRequests(state)
        && !songUnavailable;

    /// <summary>Whether the native path should publish a dedicated follow output slot.</summary>
    public static bool WantsOutputSlot(bool settingOn, bool nativeAnnouncesSeparate,
        BgmFollowLocalPath localPath, bool activeStage) =>
        settingOn && nativeAnnouncesSeparate && localPath == BgmFollowLocalPath.Native && activeStage;

    /// <summary>
    /// A non-finite ratio counts as neutral 1, not 0. Example: a ratio of 3 clamps to 2.
    /// </summary>
    public static float ClampRatio(float ratio) => float.IsFinite(ratio) ? Math.Clamp(ratio, 0f, MaxBgmRatio) : 1f;

    /// <summary>Delivery gain for a follower: member volume times the clamped ratio, capped at
    /// MaxFollowGain; muted or non-positive volume gives 0.</summary>
    public static float FollowGain(float memberVolume, bool muted, float ratio)
    {
        if (muted || !float.IsFinite(memberVolume) || memberVolume <= 0f) return 0f;
        var g = memberVolume * ClampRatio(ratio);
        // Example: a volume of 5 with a ratio of 2 gives 10, which is capped at 8.
        return g > MaxFollowGain ? MaxFollowGain : g;
    }

    /// <summary>Incoming BGM volume: the voice volume while linked or when the BGM volume is
    /// not finite, otherwise the BGM volume.</summary>
    public static float BgmVolume(bool linked, float voiceVolume, float bgmVolume)
        => linked || !float.IsFinite(bgmVolume) ? voiceVolume : bgmVolume;
    public static float BgmVolumeFromStream(float voiceVolume, float streamBgmVolume)
        => BgmVolume(float.IsNaN(streamBgmVolume), voiceVolume, streamBgmVolume);

    /// <summary>Outbound BGM broadcast gain, clamped to 0..8. Returns false while linked so the
    /// caller knows not to touch the slot.</summary>
    public static bool TryBroadcastBgmGain(bool linked, bool muted, float bgmBroadcastVolume, out float gain)
    {
        if (linked) { gain = 1f; return false; }
        gain = muted || !float.IsFinite(bgmBroadcastVolume) || bgmBroadcastVolume <= 0f
            ? 0f
            : bgmBroadcastVolume > MaxFollowGain ? MaxFollowGain : bgmBroadcastVolume;
        return true;
    }

    /// <summary>Meter value of one BGM delivery: raw x volume x clamped ratio, capped at 1.0;
    /// non-positive or non-finite input reports 0.</summary>
    public static float BgmMeter(float raw, float volume, float ratio)
    {
        if (!float.IsFinite(raw) || raw <= 0f || !float.IsFinite(volume) || volume <= 0f) return 0f;
        var v = raw * volume * ClampRatio(ratio);
        return v > 1f ? 1f : v;
    }

    /// <summary>
    /// The result is the smaller of the two lags, with negative values taken as 0.
    /// </summary>
    public static int BroadcastLagWithinPushedS(int appliedLagSamples, int pushedLagSamples)
    {
        var applied = appliedLagSamples > 0 ? appliedLagSamples : 0;
        var pushed = pushedLagSamples > 0 ? pushedLagSamples : 0;
        return applied < pushed ? applied : pushed;
    }

    /// <summary>550 ms in frames at the host rate (48 kHz when unknown); lags are capped here.</summary>
    public static int MaxLagFrames(int hostRate) => (int)((hostRate > 0 ? hostRate : 48000) * 550L / 1000L);

    public static int LagFrames(int appliedLagSamples, int hostRate)
        => appliedLagSamples <= 0 ? 0 : Math.Min(appliedLagSamples, MaxLagFrames(hostRate));

    public static BgmFollowSeparateConfig Compose(bool requested, bool addBack, int outputSlot,
        int monitorLagSamples, int broadcastLagSamples, bool broadcastSupported,
        float memberVolume, bool muted, float ratio, int hostRate, bool applyNow)
    {
        // Only slots 0 and 1 exist; any other slot yields None rather than a disabled config on
        // that slot.
        if (outputSlot is < 0 or >= 2) return BgmFollowSeparateConfig.None;
        var on = requested && addBack;
        return new BgmFollowSeparateConfig(
            (uint)((on ? 1 << 3 : 0) | (applyNow ? 1 << 4 : 0)),
            on ? outputSlot : -1,
            on ? LagFrames(monitorLagSamples, hostRate) : 0,
            on && broadcastSupported ? LagFrames(broadcastLagSamples, hostRate) : 0,
            FollowGain(memberVolume, muted, ratio));
    }

    /// <summary>How long a confirmed transfer holds: the largest of the given lags in ms,
    /// rounded up, plus the ready-hold margin; 0 when there is no lag or no host rate.</summary>
    public static long ReadyHoldMs(int lagTakenFrames, int lagLineFrames, int lagNextFrames, int hostRate)
    {
        var window = Math.Max(0, Math.Max(lagTakenFrames, Math.Max(lagLineFrames, lagNextFrames)));
        if (window == 0 || hostRate <= 0) return 0;
        // The division rounds up. Example: 1000 frames at 48000 Hz is 20.83 ms, which becomes 21
        // ms; adding the 60 ms margin gives 81 ms.
        return (window * 1000L + hostRate - 1L) / hostRate + ReadyHoldMarginMs;
    }

    public static int Pack(in BgmFollowSeparateDecision d)
    {
        var lag = 0;
        if (d.VoiceLagMs is >= 0 and <= 550)
            lag = 1 + (int)Math.Min(Math.Round(d.VoiceLagMs * 1000d, MidpointRounding.AwayFromZero), MaxLagMicros);
        return 1 | (d.Requested ? 1 << 1 : 0)
            | ((byte)d.LagSource & 3) << 2
            | ((byte)d.Blocker & 15) << 4
            | (d.DeclaredBasis & 3) << 8
            | (d.Intended ? IntendedBit : 0)
            | lag << LagShift;
    }

    public static BgmFollowSeparateDecision Unpack(int packed)
    {
        // Bit 0 is always set by Pack, so a 0 input decodes to None.
        if ((packed & 1) == 0) return None;
        var lag = packed >>> LagShift;
        double voice = lag == 0 ? -1 : (lag - 1) / 1000d;
        return new BgmFollowSeparateDecision((packed & 2) != 0, (BgmFollowSeparateBlocker)((packed >> 4) & 15), voice,
            (BgmFollowVoiceLagSource)((packed >> 2) & 3), (byte)((packed >> 8) & 3), (packed & IntendedBit) != 0);
    }

    public static string BlockerName(BgmFollowSeparateBlocker blocker) => blocker switch
    {
        BgmFollowSeparateBlocker.None => "requested",
        BgmFollowSeparateBlocker.SettingOff => "setting-off",
        BgmFollowSeparateBlocker.NativeUnsupported => "native-unsupported",
        BgmFollowSeparateBlocker.LocalPath => "local-path",
        BgmFollowSeparateBlocker.NotAddingBack => "not-adding-back",
        BgmFollowSeparateBlocker.LegacySender => "legacy-sender",
        BgmFollowSeparateBlocker.NoOutputSlot => "no-output-slot",
        _ => "unknown",
    };

    public static string LagSourceName(BgmFollowVoiceLagSource source) => source switch
    {
        BgmFollowVoiceLagSource.Declared => "declared",
        BgmFollowVoiceLagSource.Measured => "measured",
        BgmFollowVoiceLagSource.MicOffset => "mic-offset",
        _ => "none",
    };
}
