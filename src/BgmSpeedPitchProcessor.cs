using NAudio.Wave;

namespace PribeZa;

/// <summary>
/// BGM playback speed and key change. Overlap-add time stretch: Hann grains of about 40 ms at 50%
/// overlap; each output hop advances the source by hop × speed frames, and each grain reads the
/// source resampled by the pitch ratio 2^(semitones/12). Speed 1 and key 0 pass the source through.
/// When <see cref="NativeFactory"/> gives an engine, the work goes to the native core instead.
/// </summary>
internal sealed class BgmSpeedPitchProcessor
{
    /// <summary>The native speed/pitch engine (the native audio core), same calls as this class.</summary>
    internal interface INativeEngine
    {
        void Configure(int sampleRate, int channels);
        void SetParameters(double speed, int semitones);
        void Reset();
        void CopyFrom(INativeEngine other);
        double BufferedSourceFrames { get; }
        bool IsBypass { get; }
        int Read(ISampleProvider source, float[] buffer, int offset, int count);
    }

    /// <summary>Creates the native engine; null keeps the managed implementation.</summary>
    internal static Func<INativeEngine>? NativeFactory;

    private static INativeEngine? CreateNative()
    {
        var factory = NativeFactory;
        if (factory == null) return null;
        // A failing factory falls back to the managed implementation.
        try { return factory(); }
        catch (Exception) { return null; }
    }

    private readonly INativeEngine? native = CreateNative();

    private int sampleRate = 48000;
    private int channels = 2;
    private double speed = 1.0;
    private int semitones;
    private double pitch = 1.0;

    private int grain;          // frames per grain
    private int hop;            // output frames per hop (grain / 2)
    private float[] window = Array.Empty<float>();

    private float[] input = Array.Empty<float>();   // interleaved source frames
    private int inputFrames;
    private double inputPos;                         // next grain start, in frames of input

    private float[] ola = Array.Empty<float>();      // overlap-add accumulator, grain frames
    private float[] output = Array.Empty<float>();   // finished output frames waiting to be read
    private int outputStart, outputFrames;

    public BgmSpeedPitchProcessor() => Configure(48000, 2);

    public bool IsBypass => native?.IsBypass ?? (speed == 1.0 && semitones == 0);

    /// <summary>Source frames read but not yet heard (input held plus queued output in source time).</summary>
    public double BufferedSourceFrames
        => native?.BufferedSourceFrames ?? Math.Max(0, inputFrames - inputPos) + outputFrames * speed;

    public void Configure(int sampleRate, int channels)
    {
        native?.Configure(sampleRate, channels);
        this.sampleRate = sampleRate > 0 ? sampleRate : 48000;
        this.channels = Math.Max(1, channels);
        grain = Math.Max(64, (this.sampleRate / 25) & ~1);
        hop = grain / 2;
        window = new float[grain];
        for (int i = 0; i < grain; i++)
            window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / grain));
        ola = new float[grain * this.channels];
        Reset();
    }

    public void SetParameters(double speed, int semitones)
    {
        native?.SetParameters(speed, semitones);
        this.speed = speed > 0 ? speed : 1.0;
        this.semitones = semitones;
        pitch = Math.Pow(2.0, semitones / 12.0);
    }

    public void Reset()
    {
        native?.Reset();
        inputFrames = 0;
        inputPos = 0;
        outputStart = outputFrames = 0;
        Array.Clear(ola);
    }

    /// <summary>Takes over another processor's settings and running state.</summary>
    public void CopyFrom(BgmSpeedPitchProcessor other)
    {
        if (native != null && other.native != null) native.CopyFrom(other.native);
        sampleRate = other.sampleRate; channels = other.channels;
        speed = other.speed; semitones = other.semitones; pitch = other.pitch;
        grain = other.grain; hop = other.hop;
        window = (float[])other.window.Clone();
        input = (float[])other.input.Clone(); inputFrames = other.inputFrames; inputPos = other.inputPos;
        ola = (float[])other.ola.Clone();
        output = (float[])other.output.Clone(); outputStart = other.outputStart; outputFrames = other.outputFrames;
    }

    /// <summary>
    /// Reads up to <paramref name="count"/> floats. Returns 0 only when the source gives nothing
    /// and nothing is queued; the held tail stays for the next read (a rewound source joins on).
    /// </summary>
    public int Read(ISampleProvider source, float[] buffer, int offset, int count)
    {
        if (native != null) return native.Read(source, buffer, offset, count);
        int done = DrainOutput(buffer, offset, count);
        if (IsBypass)
        {
            // Input held from before the switch to bypass is played out first, as is.
            int held = (inputFrames - (int)inputPos) * channels;
            if (held > 0 && done < count)
            {
                int n = Math.Min(held, (count - done) / channels * channels);
                Array.Copy(input, (int)inputPos * channels, buffer, offset + done, n);
                inputPos += n / channels;
                done += n;
                if (inputPos >= inputFrames) { inputFrames = 0; inputPos = 0; }
            }
            if (done < count) done += source.Read(buffer, offset + done, count - done);
            return done;
        }
        while (done < count)
        {
            if (!ProduceHop(source)) break;
            done += DrainOutput(buffer, offset + done, count - done);
        }
        return done;
    }

    private int DrainOutput(float[] buffer, int offset, int count)
    {
        int frames = Math.Min(outputFrames, count / channels);
        if (frames <= 0) return 0;
        Array.Copy(output, outputStart * channels, buffer, offset, frames * channels);
        outputStart += frames;
        outputFrames -= frames;
        if (outputFrames == 0) outputStart = 0;
        return frames * channels;
    }

    /// <summary>Adds one grain and moves one hop of finished frames to the output queue.</summary>
    private bool ProduceHop(ISampleProvider source)
    {
        int needFrames = (int)Math.Ceiling(inputPos + grain * pitch) + 2;
        if (!FillInput(source, needFrames)) return false;

        for (int j = 0; j < grain; j++)
        {
            double pos = inputPos + j * pitch;
            int i0 = (int)pos;
            float f = (float)(pos - i0);
            float w = window[j];
            for (int c = 0; c < channels; c++)
            {
                float a = input[i0 * channels + c], b = input[(i0 + 1) * channels + c];
                ola[j * channels + c] += w * (a + (b - a) * f);
            }
        }

        EnsureCapacity(ref output, (outputStart + outputFrames + hop) * channels);
        Array.Copy(ola, 0, output, (outputStart + outputFrames) * channels, hop * channels);
        outputFrames += hop;
        Array.Copy(ola, hop * channels, ola, 0, (grain - hop) * channels);
        Array.Clear(ola, (grain - hop) * channels, hop * channels);

        inputPos += hop * speed;
        int drop = (int)inputPos;
        if (drop > 0)
        {
            Array.Copy(input, drop * channels, input, 0, (inputFrames - drop) * channels);
            inputFrames -= drop;
            inputPos -= drop;
        }
        return true;
    }

    private bool FillInput(ISampleProvider source, int needFrames)
    {
        EnsureCapacity(ref input, needFrames * channels);
        while (inputFrames < needFrames)
        {
            int want = (needFrames - inputFrames) * channels;
            int got = source.Read(input, inputFrames * channels, want);
            if (got <= 0) return false;
            inputFrames += got / channels;
        }
        return true;
    }

    private static void EnsureCapacity(ref float[] array, int length)
    {
        if (array.Length < length) Array.Resize(ref array, Math.Max(length, array.Length * 2));
    }
}
