namespace PribeZa;

/// <summary>
/// Sync test: plays a click train as BGM on the right channel only (left silent) into the
/// monitor and broadcast mixers, so the measurement can tell BGM from voice.
/// </summary>
public static class TestBgmInjector
{
    public const string StreamName = "test-bgm";
    private static readonly object gate = new();
    private static int periodSamples;
    private static int totalPulses;
    private static double amplitude;
    private static long position;
    private static byte[] buffer = Array.Empty<byte>();

    public static bool IsActive { get; private set; }

    public static void Start(int period, int pulses, double amp)
    {
        lock (gate)
        {
            periodSamples = Math.Max(1, period);
            totalPulses = Math.Max(0, pulses);
            amplitude = Math.Clamp(amp, 0.0, 1.0);
            position = 0;
            IsActive = totalPulses > 0;
        }
    }

    public static void Stop()
    {
        lock (gate) IsActive = false;
    }

    /// <summary>Writes the next <paramref name="samples"/> frames of the click train to the mixers.</summary>
    public static void Tick(int samples, int channels, AudioMixer? monitor, AudioMixer? broadcast)
    {
        lock (gate)
        {
            if (!IsActive || samples <= 0 || channels <= 0) return;
            int bytes = samples * channels * 2;
            buffer = new byte[bytes]; // the mixer keeps the array it is given
            short click = (short)(amplitude * short.MaxValue);
            for (int f = 0; f < samples; f++)
            {
                long pos = position + f;
                // one-sample click at the start of each period, on the last (right) channel
                if (pos % periodSamples == 0 && pos / periodSamples < totalPulses)
                {
                    int at = (f * channels + channels - 1) * 2;
                    buffer[at] = (byte)click;
                    buffer[at + 1] = (byte)(click >> 8);
                }
            }
            position += samples;
            monitor?.AddSamples(StreamName, buffer, channels);
            broadcast?.AddSamples(StreamName, buffer, channels);
            if (position >= (long)periodSamples * totalPulses) IsActive = false;
        }
    }
}
