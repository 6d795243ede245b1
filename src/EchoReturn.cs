using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>
/// Echo return for delay measurement: while on, what this member hears is sent back to the others
/// in place of the mic (the send lane belongs to the echo). In stereo the echo crosses over: the
/// other side is played back on the return channel (<see cref="ReturnChannel"/>), the other channel is silent.
/// </summary>
public static class EchoReturn
{
    public enum SourceKind { NativeTap, ManagedMonitor, ManagedShadow }

    public const string StreamName = "echo-return";
    private static float gain = 1f;
    private static long framesEchoed;
    private static float[] tapBuffer = Array.Empty<float>();
    private static float[] laneBuffer = Array.Empty<float>();

    public static bool IsActive { get; private set; }
    public static EchoChannelSwap.Target ReturnChannel { get; set; } = EchoChannelSwap.Target.Right;
    private static int ReturnIndex => ReturnChannel == EchoChannelSwap.Target.Left ? 0 : 1;
    public static SourceKind Source { get; private set; }
    public static long FramesEchoed => Interlocked.Read(ref framesEchoed);

    public static void Start(float returnGain)
    {
        gain = returnGain;
        Interlocked.Exchange(ref framesEchoed, 0);
        IsActive = true;
    }

    public static void Stop() => IsActive = false;

    /// <summary>Managed path: the monitor mix just played (16-bit PCM bytes) goes to the send mixer.</summary>
    public static void PumpManaged(byte[] playback, int length, int channels)
    {
        if (!IsActive || channels <= 0) return;
        Source = SourceKind.ManagedMonitor;
        int frames = length / (channels * 2);
        var pcm = new byte[frames * channels * 2];
        int returnIndex = ReturnIndex;
        for (int f = 0; f < frames; f++)
            for (int c = 0; c < channels; c++)
            {
                int from = (f * channels + (channels == 2 ? 1 - c : c)) * 2;
                int v = channels == 2 && c != returnIndex ? 0
                    : (int)Math.Clamp((short)(playback[from] | (playback[from + 1] << 8)) * gain, short.MinValue, short.MaxValue);
                int at = (f * channels + c) * 2;
                pcm[at] = (byte)v;
                pcm[at + 1] = (byte)(v >> 8);
            }
        SessionManager.Instance.SendAudioMixer?.AddSamples(StreamName, pcm, channels);
        Interlocked.Add(ref framesEchoed, frames);
    }

    /// <summary>Native path: the core's monitor tap is written, swapped, to the send lane (2).</summary>
    internal static void PumpNative(AsioManager asio, NativeAudioCoreBridge core, int frames, int tapChannels, int txChannels)
    {
        if (!IsActive || frames <= 0 || txChannels <= 0) return;
        if (tapChannels <= 0)
        {
            Source = SourceKind.ManagedShadow;
            return;
        }
        Source = SourceKind.NativeTap;
        if (tapBuffer.Length < frames * tapChannels) tapBuffer = new float[frames * tapChannels];
        if (laneBuffer.Length < frames * txChannels) laneBuffer = new float[frames * txChannels];
        int got = core.ReadMonitorTap(tapBuffer, frames);
        if (got <= 0) return;
        int returnIndex = ReturnIndex;
        for (int f = 0; f < got; f++)
            for (int c = 0; c < txChannels; c++)
            {
                int from = tapChannels == 2 && txChannels == 2 ? 1 - c : Math.Min(c, tapChannels - 1);
                laneBuffer[f * txChannels + c] = tapChannels == 2 && txChannels == 2 && c != returnIndex ? 0f
                    : tapBuffer[f * tapChannels + from] * gain;
            }
        core.WriteLane(2, laneBuffer, got);
        Interlocked.Add(ref framesEchoed, got);
    }
}
