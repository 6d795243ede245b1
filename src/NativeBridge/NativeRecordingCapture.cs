/*
 * Owns one native recording capture handle, started from either an audio-core handle or a WASAPI
 * render handle, and gives it to the writer through IRecordingSource. The constructor starts the
 * capture and throws if the core returns a nonzero status or a null handle. A lock serializes
 * status reads, stop and dispose. Dispose stops the capture, keeps its last statistics in
 * finalStatus and destroys the handle, so GetStatus still answers afterwards. Run passes this
 * object to NativeRecordingWriter, which drains the capture until it has stopped, and stores the
 * returned error in Error.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using NAudio.Wave;

namespace PribeZa.NativeBridge;

internal sealed class NativeRecordingCapture : IDisposable, IRecordingSource
{
    /// <summary>
    /// Sizes the Identities array and sets the track limit that the writer clamps to; the writer's
    /// Mask bit test needs this value to stay below 32.
    /// </summary>
    internal const int TrackCount = 23;
    /// <summary>
    /// Largest block in frames; the writer sizes its sample, PCM and silence buffers from this
    /// value.
    /// </summary>
    internal const int MaxFrames = 4096;

    private readonly object gate = new();
    private IntPtr handle;
    private readonly int sampleRate;
    private readonly int channels;
    private readonly int tracks;
    private Status finalStatus;
    private readonly ConcurrentDictionary<(int Slot, ulong Generation), string>? peerNames;

    /// <summary>
    /// Header that the native read fills in, so its field order and types must match the core's
    /// layout; the struct size is sent with each read.
    /// </summary>
    internal unsafe struct Block
    {
        public ulong Position;
        public uint Frames;
        public uint Mask;
        public fixed ulong Identities[TrackCount];
    }

    internal struct Status
    {
        public ulong Produced;
        public ulong Dropped;
        public ulong Queued;
        public ulong HighWater;
        public uint Capacity;
        public uint Channels;
        public uint Tracks;
        public uint Active;
    }

    internal NativeRecordingCapture(IntPtr owner, bool wasapi, int sampleRate, int channels, bool multi, ConcurrentDictionary<(int Slot, ulong Generation), string>? peerNames = null)
    {
        this.peerNames = peerNames;
        this.sampleRate = sampleRate;
        this.channels = channels;
        // A multi-track capture carries all 23 tracks, and any other capture carries only the mix.
        tracks = multi ? TrackCount : 1;
        int st = wasapi
            ? ss_recording_start_wasapi_render(owner, sampleRate, channels, multi ? 1 : 0, out handle)
            : ss_recording_start_audio(owner, sampleRate, channels, multi ? 1 : 0, out handle);
        if (st != 0 || handle == IntPtr.Zero)
            throw new InvalidOperationException($"ネイティブ録音バッファを開始できません ({st})。音声形式と空きメモリを確認してください。");
    }

    public bool MultiTrack => tracks > 1;
    public string? Error { get; private set; }

    [DllImport("SyncueAudioCore.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ss_recording_start_audio(
        IntPtr audioHandle, int sampleRate, int channels, int multi, out IntPtr capture);
    [DllImport("SyncueAudioCore.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern int ss_recording_start_wasapi_render(
        IntPtr renderHandle, int sampleRate, int channels, int multi, out IntPtr capture);
    [DllImport("SyncueAudioCore.dll", CallingConvention = CallingConvention.Cdecl)]
    private static unsafe extern int ss_recording_read(
        IntPtr capture, float* dest, int capacity, Block* block, uint blockSize);
    [DllImport("SyncueAudioCore.dll", CallingConvention = CallingConvention.Cdecl)]
    private static unsafe extern int ss_recording_stats(IntPtr capture, Status* stats, uint size);
    [DllImport("SyncueAudioCore.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ss_recording_stop(IntPtr capture);
    [DllImport("SyncueAudioCore.dll", CallingConvention = CallingConvention.Cdecl)]
    private static extern void ss_recording_destroy(IntPtr capture);

    internal unsafe Status GetStatus()
    {
        lock (gate)
        {
            // After Dispose, returns the snapshot taken at disposal instead of calling into a
            // destroyed handle.
            if (handle == IntPtr.Zero) return finalStatus;
            Status s;
            int st = ss_recording_stats(handle, &s, (uint)sizeof(Status));
            if (st != 0) throw new InvalidOperationException($"録音状態の取得に失敗 ({st})");
            return s;
        }
    }

    internal void Stop()
    { lock (gate) if (handle != IntPtr.Zero) ss_recording_stop(handle); }

    public void Dispose()
    {
        lock (gate)
        {
            if (handle == IntPtr.Zero) return;
            ss_recording_stop(handle);
            // Monitor locks are reentrant, so this nested GetStatus call takes the lock again on
            // the same thread. It reads the statistics after the stop and before destroy, while
            // the handle is still valid.
            finalStatus = GetStatus();
            ss_recording_destroy(handle);
            handle = IntPtr.Zero;
        }
    }

    unsafe int IRecordingSource.Read(float[] samples, out Block block)
    {
        Block b;
        int n;
        // Passes the full array length as the capacity. The writer treats a negative result as an
        // error, zero as nothing available yet, and a positive result as the number of floats
        // delivered.
        fixed (float* p = samples) n = ss_recording_read(handle, p, samples.Length, &b, (uint)sizeof(Block));
        block = b;
        return n;
    }
    Status IRecordingSource.GetStatus() => GetStatus();
    void IRecordingSource.Stop() => Stop();

    /// <summary>
    /// Blocks until the writer has drained the capture, then keeps the writer's error, or null on
    /// success, in Error.
    /// </summary>
    internal void Run(WaveFileWriter mix, string sessionFolder, string mixPath)
        => Error = NativeRecordingWriter.Run(this, mix, sessionFolder, mixPath, sampleRate, channels, tracks, peerNames);
}
