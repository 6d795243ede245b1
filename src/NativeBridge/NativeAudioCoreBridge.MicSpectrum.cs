using static PribeZa.NativeBridge.NativeAudioCoreInterop;

namespace PribeZa.NativeBridge;

// The mic views' reads from the native core: the noise suppressor's spectrum, the mic EQ's
// spectrum before and after, and the voice changer's scope. Each copies the bands into the
// caller's arrays (as many as both hold) and returns false when the core is closed or too old.
internal sealed partial class NativeAudioCoreBridge
{
    private static unsafe void CopyBands(float* source, int bands, float[] dest)
    {
        int n = Math.Min(bands, dest.Length);
        for (int i = 0; i < n; i++) dest[i] = source[i];
    }

    /// <summary>True only for a valid spectrum; <paramref name="sequence"/> advances with each new one.</summary>
    internal unsafe bool TryReadNoiseSpectrum(float[] centerHz, float[] inputDb, float[] outputDb, float[] noiseDb, out uint sequence)
    {
        sequence = 0;
        if (handle == IntPtr.Zero) return false;
        var s = default(SsAudioNoiseSuppressorSpectrum);
        s.Size = (uint)sizeof(SsAudioNoiseSuppressorSpectrum);
        s.Version = AbiVersion;
        try
        {
            if (ss_audio_read_noise_suppressor_spectrum(handle, &s) != 0) return false;
        }
        catch (EntryPointNotFoundException) { return false; }
        sequence = s.Sequence;
        if (s.Valid == 0) return false;
        int bands = Math.Clamp(s.Bands, 0, NoiseSpectrumBands);
        CopyBands(s.CenterHz, bands, centerHz);
        CopyBands(s.InputDb, bands, inputDb);
        CopyBands(s.OutputDb, bands, outputDb);
        CopyBands(s.NoiseDb, bands, noiseDb);
        return true;
    }

    /// <summary>True only for a valid spectrum; <paramref name="sequence"/> advances with each new one.</summary>
    internal unsafe bool TryReadMicEqSpectrum(float[] centerHz, float[] preDb, float[] postDb, out uint sequence)
    {
        sequence = 0;
        if (handle == IntPtr.Zero) return false;
        var s = default(SsAudioMicEqSpectrum);
        s.Size = (uint)sizeof(SsAudioMicEqSpectrum);
        s.Version = AbiVersion;
        try
        {
            if (ss_audio_read_mic_eq_spectrum(handle, &s) != 0) return false;
        }
        catch (EntryPointNotFoundException) { return false; }
        sequence = s.Sequence;
        if (s.Valid == 0) return false;
        int bands = Math.Clamp(s.Bands, 0, MicEqSpectrumBands);
        CopyBands(s.CenterHz, bands, centerHz);
        CopyBands(s.PreDb, bands, preDb);
        CopyBands(s.PostDb, bands, postDb);
        return true;
    }

    /// <summary>
    /// True when the core answers (the scope is supported); <paramref name="hasFrame"/> says whether
    /// it holds a frame, whose bands and status are then copied.
    /// </summary>
    internal unsafe bool TryReadVoiceChangerScope(float[] centerHz, float[] inputDb, float[] outputDb,
        out VoiceChangerScopeStatus status, out uint sequence, out bool hasFrame)
    {
        status = default;
        sequence = 0;
        hasFrame = false;
        if (handle == IntPtr.Zero) return false;
        var s = default(SsAudioVoiceChangerScope);
        s.Size = (uint)sizeof(SsAudioVoiceChangerScope);
        s.Version = AbiVersion;
        try
        {
            if (ss_audio_read_voice_changer_scope(handle, &s) != 0) return false;
        }
        catch (EntryPointNotFoundException) { return false; }
        sequence = s.Sequence;
        status = new VoiceChangerScopeStatus(s.Activity, s.PitchHz, s.LatencyFrames, s.SampleRate, s.InputRmsDb, s.OutputRmsDb);
        hasFrame = s.Valid != 0;
        if (hasFrame)
        {
            int bands = Math.Clamp(s.Bands, 0, VoiceChangerScopeBands);
            CopyBands(s.CenterHz, bands, centerHz);
            CopyBands(s.InputDb, bands, inputDb);
            CopyBands(s.OutputDb, bands, outputDb);
        }
        return true;
    }
}
