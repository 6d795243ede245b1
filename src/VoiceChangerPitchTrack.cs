/*
 * Describes one 16-byte pitch slot and decodes it, with bit masks for its Flags and Decision bytes
 * and values for Origin. Derived properties read those bytes to tell voiced pitch and correction
 * path. A separate record holds track-wide counts and positions.
 */
using System;

namespace PribeZa;

// Per-slot correction path (VoiceChangerPath, declared in Enums.cs). Off means no correction,
// Psola means the correction is pitch-synchronous, Consonant is any other active correction.

readonly record struct VoiceChangerPitchSlot(
    float PitchHz,
    float CmndfDepth,
    float MarkScore,
    byte Activity,
    byte Origin,
    byte Flags,
    byte Decision)
{
    public const int Bytes = 16;
    public const byte FlagFresh = 1 << 0;
    public const byte FlagUnsupported = 1 << 1;
    public const byte FlagAnalysed = 1 << 2;
    public const byte FlagStateValid = 1 << 7;

    public const byte DecisionActive = 1 << 0;
    public const byte DecisionPitchSync = 1 << 1;
    public const byte DecisionPitchless = 1 << 2;
    public const byte DecisionAltAsNoise = 1 << 3;
    public const byte DecisionMarksPeriodic = 1 << 4;
    public const byte DecisionTracking = 1 << 5;
    public const byte DecisionAperiodicState = 1 << 6;
    public const byte DecisionLegacyAperiodic = 1 << 7;

    public const byte OriginNone = 0;
    public const byte OriginThreshold = 1;
    public const byte OriginFallback = 2;
    public const byte OriginStale = 3;

    public bool HasState => (Flags & FlagStateValid) != 0;

    public bool IsVoiced => Activity == 2;
    /// <summary>
    /// A pitch counts only when Activity is 2 and the value is a positive finite number; zero, NaN
    /// or infinity still yield false even when voiced.
    /// </summary>
    public bool HasPitch => IsVoiced && PitchHz > 0 && float.IsFinite(PitchHz);

    public bool Has(byte decision) => (Decision & decision) != 0;

    /// <summary>
    /// The path is Off unless the state-valid flag and the active decision bit are both set; then
    /// the pitch-sync bit picks Psola, and otherwise it is Consonant.
    /// </summary>
    public VoiceChangerPath Path => HasState && Has(DecisionActive)
        ? Has(DecisionPitchSync) ? VoiceChangerPath.Psola : VoiceChangerPath.Consonant
        : VoiceChangerPath.Off;

    /// <summary>
    /// The input needs at least Bytes bytes: three floats at offsets 0, 4 and 8 in the machine's
    /// byte order, then Activity, Origin, Flags and Decision at 12 to 15.
    /// </summary>
    public static VoiceChangerPitchSlot Read(ReadOnlySpan<byte> b) => new(
        BitConverter.ToSingle(b.Slice(0, 4)),
        BitConverter.ToSingle(b.Slice(4, 4)),
        BitConverter.ToSingle(b.Slice(8, 4)),
        b[12], b[13], b[14], b[15]);
}

readonly record struct VoiceChangerPitchTrackInfo(
    int Slots,
    int SlotFrames,
    int SampleRate,
    bool StateAvailable,
    long EndFrame,
    uint Epoch);
