/*
 * Passes per-source app capture settings to the native core. StageLocked copies eight volume and
 * flag slots into the mix struct. StartLocked copies eight (kind, process id) pairs into the
 * config, starts capture, stores the result and then advances startGeneration.
 */
namespace PribeZa.NativeBridge;

internal static partial class NativeAppAudio
{
    /// <summary>Hands the core the per-source volumes and destinations; caller holds gate.</summary>
    private static unsafe void StageLocked(NativeAudioCoreBridge c)
    {
        var mix = new NativeAudioCoreInterop.SsAudioAppCaptureMix
        {
            Size = (uint)sizeof(NativeAudioCoreInterop.SsAudioAppCaptureMix),
            Version = NativeAudioCoreInterop.AbiVersion,
        };
        // volumes and flags must hold at least eight entries, one per capture slot.
        for (var i = 0; i < 8; ++i)
        {
            mix.Volume[i] = volumes[i];
            mix.Flags[i] = flags[i];
        }
        // A missing export is swallowed, so staging on a core without it does nothing.
        try { NativeAudioCoreInterop.ss_audio_app_capture_stage(c.Handle, &mix); } catch (EntryPointNotFoundException) { }
    }

    /// <summary>(Re)starts capture of the current sources (kind, process id); caller holds gate.</summary>
    private static unsafe void StartLocked(NativeAudioCoreBridge c)
    {
        var config = new NativeAudioCoreInterop.SsAudioAppCaptureConfig
        {
            Size = (uint)sizeof(NativeAudioCoreInterop.SsAudioAppCaptureConfig),
            Version = NativeAudioCoreInterop.AbiVersion,
        };
        for (var i = 0; i < 8; ++i)
        {
            // Sources is a flat list of pairs: slot i uses entry 2i for the kind and 2i+1 for the
            // process id, so slot 3 fills entries 6 and 7.
            config.Sources[i * 2] = kinds[i];
            config.Sources[i * 2 + 1] = (int)pids[i];
        }
        int result;
        try { result = NativeAudioCoreInterop.ss_audio_app_capture_start(c.Handle, &config); }
        catch (EntryPointNotFoundException) { result = -1; }
        Volatile.Write(ref lastStartResult, result);
        // lastStartResult is written before startGeneration moves, so each new generation already
        // has its result stored.
        Interlocked.Increment(ref startGeneration);
    }
}
