/*
 * Holds the voice changer settings as a plain value type, together with their defaults and a check
 * for settings that change nothing. Both shifts must be within 0.02 semitones of zero to count as
 * no conversion, so pitch 0.01 with formant -0.02 qualifies but formant 0.03 does not.
 */
namespace PribeZa.VoiceChanger;

/// <summary>ボイスチェンジャーの設定値。</summary>
public struct VoiceChangerParams
{
    /// <summary>これ以下の変化量は無変換とみなす (半音単位)。</summary>
    public const float ConversionEpsilon = 0.02f;
    public const float DefaultEpochVeto = 0.5f;

    public bool Enabled;
    public float PitchSemitones;
    public float FormantSemitones;
    public float PitchSmoothing;
    public float VoiceSensitivity;
    public int ResponseMode;
    public int VoiceRange;
    public int AnalysisBlockSize;
    public bool AperiodicGate;
    public float EpochVeto;

    /// <summary>音程も声質も変えない設定かどうか。</summary>
    public readonly bool HasNoConversion =>
        Math.Abs(PitchSemitones) <= ConversionEpsilon && Math.Abs(FormantSemitones) <= ConversionEpsilon;

    /// <summary>
    /// The defaults leave the changer off, put both sliders at 0.5, set both modes to 1 and use an
    /// analysis block of 128.
    /// </summary>
    public static VoiceChangerParams CreateDefault() => new()
    {
        Enabled = false,
        PitchSemitones = 0f,
        FormantSemitones = 0f,
        PitchSmoothing = 0.5f,
        VoiceSensitivity = 0.5f,
        ResponseMode = 1,
        VoiceRange = 1,
        AnalysisBlockSize = 128,
        AperiodicGate = false,
        EpochVeto = DefaultEpochVeto
    };
}
