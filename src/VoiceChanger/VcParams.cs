/*
 * Holds the voice changer's pitch, formant, smoothing, sensitivity, response-mode and voice-range
 * settings as one value type.
 */
namespace PribeZa.VoiceChanger
{
    internal struct VcParams
    {
        public float PitchSemitones;
        public float FormantSemitones;
        public float PitchSmoothing;
        public float VoiceSensitivity;
        public int ResponseMode;
        public int VoiceRange;

        /// <summary>
        /// Defaults put pitch and formant at 0, smoothing and sensitivity at 0.5, and both modes at
        /// 1.
        /// </summary>
        public static VcParams CreateDefault() => new()
        {
            PitchSemitones = 0f,
            FormantSemitones = 0f,
            PitchSmoothing = 0.5f,
            VoiceSensitivity = 0.5f,
            ResponseMode = 1,
            VoiceRange = 1,
        };
    }
}
