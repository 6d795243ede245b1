/*
 * Holds the shared, lock-guarded state that links app audio capture to a native audio core. Attach
 * checks struct sizes and probes the status entry point before it adopts a core, then calls
 * StageLocked and StartLocked. SetSources and SetMix keep eight fixed slots and act on the core
 * only when values change. The gate lock serializes configuration and the core's lifetime.
 * statusGate guards only the status core, so TryReadStatus can poll without waiting on gate. When
 * both locks are held, gate is taken first.
 */
using System;
using System.Threading;

namespace PribeZa.NativeBridge;

internal static partial class NativeAppAudio
{
    private static readonly object gate = new();
    private static readonly object statusGate = new();
    /// <summary>
    /// Eight slots per array, indexed together: kind and process id per source, plus volume and
    /// destination flags.
    /// </summary>
    private static readonly int[] kinds = new int[8];
    private static readonly uint[] pids = new uint[8];
    private static readonly float[] volumes = new float[8];
    private static readonly uint[] flags = new uint[8];
    private static NativeAudioCoreBridge? core;
    private static NativeAudioCoreBridge? statusCore;
    private static bool entryMissing;
    private static int lastStartResult = 0;
    private static int startGeneration;

    /// <summary>
    /// Each interop struct must be exactly this many bytes; if any differs, Attach refuses the
    /// core.
    /// </summary>
    internal static unsafe bool LayoutOk => sizeof(NativeAudioCoreInterop.SsAudioAppCaptureConfig) == 72 &&
        sizeof(NativeAudioCoreInterop.SsAudioAppCaptureMix) == 72 &&
        sizeof(NativeAudioCoreInterop.SsAudioAppSourceStatus) == 160 &&
        sizeof(NativeAudioCoreInterop.SsAudioAppCaptureStatus) == 1320;
    internal static bool Attached { get { lock (statusGate) return statusCore != null; } }
    internal static bool EntryMissing => Volatile.Read(ref entryMissing);
    internal static int LastStartResult => Volatile.Read(ref lastStartResult);
    internal static int StartGeneration => Volatile.Read(ref startGeneration);

    internal static void Attach(NativeAudioCoreBridge? c)
    {
        if (c == null) return;
        if (!LayoutOk) { AsioManager.NativeTrace("アプリの音: 構造体の大きさがネイティブと合わないので使わない"); return; }
        lock (gate)
        {
            // The status call doubles as a probe: failure marks the entry as missing and leaves
            // any previous core in place.
            if (!TryStatusLocked(c, out _)) { Volatile.Write(ref entryMissing, true); AsioManager.NativeTrace("アプリの音: コアに入口が無いので使えない"); return; }
            Volatile.Write(ref entryMissing, false);
            core = c;
            lock (statusGate) statusCore = c;
            StageLocked(c); StartLocked(c);
        }
        AppAudioCapture.EnsureStarted();
    }

    internal static void Detach(NativeAudioCoreBridge? c)
    {
        lock (gate)
        {
            // A null argument detaches whatever core is attached; a different instance is ignored.
            if (core == null || (c != null && !ReferenceEquals(core, c))) return;
            lock (statusGate) statusCore = null;
            // statusCore is cleared before stopping, so status readers stop using the core first.
            try { NativeAudioCoreInterop.ss_audio_app_capture_stop(core.Handle); } catch (EntryPointNotFoundException) { }
            core = null;
        }
    }

    internal static bool SetSources(ReadOnlySpan<(int kind, uint processId)> sources)
    {
        lock (gate)
        {
            var changed = false;
            for (var i = 0; i < 8; ++i)
            {
                // Slots past the input are reset to zero and entries beyond eight are ignored.
                var kind = i < sources.Length ? sources[i].kind : 0;
                var processId = i < sources.Length ? sources[i].processId : 0;
                if (kinds[i] != kind || pids[i] != processId) changed = true;
                kinds[i] = kind;
                pids[i] = processId;
            }
            if (!changed) return false;
            // A restart happens only on an actual change and only while a core is attached; the
            // return value still reports the change.
            if (core != null) StartLocked(core);
            return true;
        }
    }

    internal static void SetMix(ReadOnlySpan<float> volume, ReadOnlySpan<uint> destinations)
    {
        lock (gate)
        {
            var changed = false;
            for (var i = 0; i < 8; ++i)
            {
                var value = i < volume.Length ? volume[i] : 0f;
                var dest = i < destinations.Length ? destinations[i] : 0;
                if (volumes[i] != value || flags[i] != dest) changed = true;
                volumes[i] = value;
                flags[i] = dest;
            }
            // Mix changes only call StageLocked, never StartLocked.
            if (changed && core != null) StageLocked(core);
        }
    }

    internal static bool TryReadStatus(out NativeAudioCoreInterop.SsAudioAppCaptureStatus status)
    {
        lock (statusGate)
        {
            if (statusCore == null) { status = default; return false; }
            return TryStatusLocked(statusCore, out status);
        }
    }

    private static unsafe bool TryStatusLocked(NativeAudioCoreBridge c, out NativeAudioCoreInterop.SsAudioAppCaptureStatus status)
    {
        status = default;
        if (c.Handle == IntPtr.Zero) return false;
        // Size and Version are filled in before the call; success means the native call returned
        // 0, and a missing export counts as failure.
        status.Size = (uint)sizeof(NativeAudioCoreInterop.SsAudioAppCaptureStatus);
        status.Version = NativeAudioCoreInterop.AbiVersion;
        fixed (NativeAudioCoreInterop.SsAudioAppCaptureStatus* p = &status)
        {
            try { return NativeAudioCoreInterop.ss_audio_app_capture_status(c.Handle, p) == 0; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }
}
