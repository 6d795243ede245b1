// Stand-in (stubs/): the native voice changer library that VcNative binds to (VcNative.Dll), which is not
// in the tree and which no registry serves. VoiceChangerCore calls these in its place when the library
// cannot be loaded.
using System.Numerics;
using System.Runtime.InteropServices;
using NAudio.Dsp;

namespace PribeZa.VoiceChanger;

/// <summary>
/// The native core's calls that VoiceChangerCore makes, done in managed code with the same names and
/// return codes as <see cref="VcNative"/>. The pitch moves through NAudio's <see cref="SmbPitchShifter"/>
/// (a phase vocoder); the pitch readout and the activity come from the program's own
/// <see cref="VoicePitchDetector"/> run on the input low-passed (NAudio's <see cref="BiQuadFilter"/>)
/// and taken down to its 16 kHz; the latency is the
/// shifter's FFT frame less one hop. The formant shift in <see cref="VcParams"/> is not done, nor
/// are dry suppression, the aperiodic gate, the epoch veto and the analysis block size, whose calls
/// VoiceChangerCore skips here: it names them through <see cref="Unavailable"/>. The tracking tunings
/// in <see cref="VcParams"/> (smoothing, sensitivity, response, range) do not steer the shifter.
/// </summary>
internal static class VcManaged
{
    internal const string Unavailable = "声質・乾いた音の抑制・息と子音の補い・噛みつきの抑え";

    // Four overlapping frames per FFT frame, the least the shifter's author gives for moderate shifts.
    private const int Osamp = 4;
    // A block under this RMS counts as silence (0); louder without a pitch as unvoiced (1).
    private const float ActivityFloor = 0.0005f;
    // Below the detector's Nyquist, so what is taken down to its rate does not fold back onto the pitch.
    private const float LowPassHz = VoicePitchDetector.SampleRate / 4f;

    private sealed class Core
    {
        public SmbPitchShifter Shifter = new();
        public BiQuadFilter? LowPass;
        public readonly VoicePitchDetector Detector = new();
        public readonly float[] Ring = new float[VoicePitchDetector.WindowSamples];
        public readonly float[] Window = new float[VoicePitchDetector.WindowSamples];
        public long Written;
        public double Phase;
        public double Sum;
        public int SumCount;
        public float SampleRate;
        public int MaxBlock;
        public int Fft;
        public VcParams Pending = VcParams.CreateDefault();
        public float Factor = 1f;
        public int Activity;
        public float PitchHz;
    }

    private static Core Of(nint handle) => (Core)GCHandle.FromIntPtr(handle).Target!;

    internal static nint vc_create() => GCHandle.ToIntPtr(GCHandle.Alloc(new Core()));

    internal static void vc_destroy(nint handle) => GCHandle.FromIntPtr(handle).Free();

    internal static int vc_prepare(nint handle, double sampleRate, int maxBlockSize)
    {
        if (handle == 0) return VcNative.ErrNullHandle;
        Core c = Of(handle);
        c.SampleRate = (float)sampleRate;
        c.MaxBlock = maxBlockSize;
        // The frame covers at least 1/24 s, so its bins are no wider than 24 Hz: 2048 at 44.1 and
        // 48 kHz, 4096 at 96 kHz.
        c.Fft = (int)BitOperations.RoundUpToPowerOf2((uint)Math.Max(256, sampleRate / 24));
        vc_reset(handle);
        return VcNative.Ok;
    }

    internal static void vc_reset(nint handle)
    {
        Core c = Of(handle);
        c.Shifter = new SmbPitchShifter();
        c.LowPass = c.SampleRate > 0 ? BiQuadFilter.LowPassFilter(c.SampleRate, LowPassHz, 0.7071f) : null;
        Array.Clear(c.Ring);
        c.Written = 0;
        c.Phase = c.Sum = 0;
        c.SumCount = 0;
        c.Activity = 0;
        c.PitchHz = 0f;
    }

    internal static void vc_set_params(nint handle, ref VcParams parameters) => Of(handle).Pending = parameters;

    internal static void vc_apply_params(nint handle)
    {
        Core c = Of(handle);
        c.Factor = MathF.Pow(2f, Math.Clamp(c.Pending.PitchSemitones, -12f, 12f) / 12f);
    }

    internal static int vc_latency_samples(nint handle)
    {
        Core c = Of(handle);
        return c.Fft - c.Fft / Osamp;
    }

    internal static int vc_process(nint handle, float[] io, int numSamples)
    {
        if (handle == 0) return VcNative.ErrNullHandle;
        Core c = Of(handle);
        if (c.Fft == 0) return VcNative.ErrNotPrepared;
        if (numSamples > c.MaxBlock) return VcNative.ErrBlockTooLong;
        Track(c, io, numSamples);
        c.Shifter.PitchShift(c.Factor, numSamples, c.Fft, Osamp, c.SampleRate, io);
        return VcNative.Ok;
    }

    internal static int vc_last_activity(nint handle) => Of(handle).Activity;

    internal static float vc_last_pitch_hz(nint handle) => Of(handle).PitchHz;

    /// <summary>
    /// Low-passes and averages the input down to the detector's rate into a ring of one window, then
    /// reads the pitch of the newest window once the ring has filled.
    /// </summary>
    private static void Track(Core c, float[] io, int count)
    {
        int size = c.Ring.Length;
        double step = VoicePitchDetector.SampleRate / (double)c.SampleRate;
        double squares = 0;
        for (int i = 0; i < count; i++)
        {
            squares += io[i] * io[i];
            c.Sum += c.LowPass!.Transform(io[i]);
            c.SumCount++;
            c.Phase += step;
            if (c.Phase < 1) continue;
            c.Phase -= 1;
            c.Ring[(int)(c.Written++ % size)] = (float)(c.Sum / c.SumCount);
            c.Sum = 0;
            c.SumCount = 0;
        }

        float hz = 0f;
        if (c.Written >= size)
        {
            for (int k = 0; k < size; k++)
                c.Window[k] = c.Ring[(int)((c.Written + k) % size)];
            c.Detector.TryDetect(c.Window, out hz, out _);
        }
        c.PitchHz = hz;
        c.Activity = hz > 0f ? 2 : Math.Sqrt(squares / count) > ActivityFloor ? 1 : 0;
    }
}
