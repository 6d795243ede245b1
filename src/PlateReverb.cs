namespace PribeZa;

/// <summary>
/// Plate reverb after Dattorro's figure-of-eight tank: pre-delay, input bandwidth filter, four
/// input allpass diffusers, then two cross-fed tank halves with a modulated allpass, damping and
/// decay. Mono in, stereo out, one frame at a time. Delay lengths are the published ones at
/// 29761 Hz, scaled to the running rate.
/// </summary>
public sealed class PlateReverb
{
    private const double ModulationHz = 1.0;
    private const float ModulationDepth = 16f; // samples at 29761 Hz

    private sealed class Line
    {
        public readonly float[] Buf;
        public int Pos;
        public Line(int length) => Buf = new float[Math.Max(1, length)];
        public int Length => Buf.Length;
        /// <summary>Value written <paramref name="delay"/> samples ago (1..Length).</summary>
        public float Tap(int delay)
        {
            int i = Pos - delay;
            if (i < 0) i += Buf.Length;
            return Buf[i];
        }
        public float TapFrac(float delay)
        {
            int d = (int)delay;
            float f = delay - d;
            return Tap(Math.Clamp(d, 1, Buf.Length)) * (1f - f) + Tap(Math.Clamp(d + 1, 1, Buf.Length)) * f;
        }
        public void Push(float v)
        {
            Buf[Pos] = v;
            if (++Pos == Buf.Length) Pos = 0;
        }
        public void Clear() { Array.Clear(Buf); Pos = 0; }
    }

    private readonly Line preDelay;
    private readonly Line[] inputDiffusers = new Line[4];
    private readonly Line modA, modB, delayA1, delayA2, apA, apB, delayB1, delayB2;
    private readonly float scale;
    private int preDelaySamples;
    private float bandwidth = 0.9995f, damping = 0.0005f, decay = 0.5f;
    private float bwState, dampA, dampB;
    private long lastRunSerial = long.MinValue;

    public int SampleRate { get; }

    /// <summary>LFO phase of the tank modulation, in cycles (0..1).</summary>
    public double ModulationPhase { get; set; }

    public PlateReverb(int sampleRate)
    {
        SampleRate = sampleRate > 0 ? sampleRate : 48000;
        scale = SampleRate / 29761f;
        int S(int n) => Math.Max(1, (int)MathF.Round(n * scale));
        preDelay = new Line(S(29761 / 5) + 2); // up to 200 ms
        int[] diff = { 142, 107, 379, 277 };
        for (int i = 0; i < 4; i++) inputDiffusers[i] = new Line(S(diff[i]));
        int modExtra = (int)MathF.Ceiling(ModulationDepth * scale) + 2;
        modA = new Line(S(672) + modExtra);
        delayA1 = new Line(S(4453));
        apA = new Line(S(1800));
        delayA2 = new Line(S(3720));
        modB = new Line(S(908) + modExtra);
        delayB1 = new Line(S(4217));
        apB = new Line(S(2656));
        delayB2 = new Line(S(3163));
        SetDecaySeconds(2f);
    }

    /// <summary>
    /// Marks a run in the mixer read <paramref name="serial"/>. True when the plate did not run in
    /// the read before, so its modulation phase must be taken from the mixer's shared phase.
    /// </summary>
    public bool PrepareRun(long serial)
    {
        bool resync = serial != lastRunSerial + 1;
        lastRunSerial = serial;
        return resync;
    }

    /// <summary>Phase after <paramref name="frames"/> frames at <paramref name="sampleRate"/>.</summary>
    public static double AdvanceModulationPhase(double phase, int frames, int sampleRate)
    {
        if (sampleRate <= 0) return phase;
        double p = phase + frames * ModulationHz / sampleRate;
        return p - Math.Floor(p);
    }

    /// <summary>RT60-like decay time: the tank gain is set so one loop loses its share of 60 dB.</summary>
    public void SetDecaySeconds(float seconds)
    {
        float loopSec = (modA.Length + delayA1.Length + apA.Length + delayA2.Length) / (float)SampleRate;
        float g = seconds > 0f ? MathF.Pow(10f, -3f * loopSec / seconds) : 0f;
        decay = Math.Clamp(g, 0f, 0.97f);
    }

    /// <summary>High damping in the tank, 0 (bright) .. 1 (dark).</summary>
    public void SetDamping(float value) => damping = Math.Clamp(value, 0f, 0.999f);

    /// <summary>Input bandwidth, 0 (dark) .. 1 (full band).</summary>
    public void SetBandwidth(float value) => bandwidth = Math.Clamp(value, 0.001f, 1f);

    public void SetPreDelayMs(float ms)
        => preDelaySamples = Math.Clamp((int)(ms * 0.001f * SampleRate), 0, preDelay.Length - 1);

    public void Reset()
    {
        preDelay.Clear();
        foreach (var l in inputDiffusers) l.Clear();
        modA.Clear(); delayA1.Clear(); apA.Clear(); delayA2.Clear();
        modB.Clear(); delayB1.Clear(); apB.Clear(); delayB2.Clear();
        bwState = dampA = dampB = 0f;
    }

    private static float Allpass(Line line, float input, float g, int delay)
    {
        float d = line.Tap(delay);
        float v = input + g * d;
        line.Push(v);
        return d - g * v;
    }

    private static float AllpassFrac(Line line, float input, float g, float delay)
    {
        float d = line.TapFrac(delay);
        float v = input - g * d;
        line.Push(v);
        return d + g * v;
    }

    public void ProcessFrame(float input, out float left, out float right)
    {
        preDelay.Push(input);
        float x = preDelaySamples > 0 ? preDelay.Tap(preDelaySamples + 1) : input;
        bwState += bandwidth * (x - bwState);
        x = bwState;
        x = Allpass(inputDiffusers[0], x, 0.75f, inputDiffusers[0].Length);
        x = Allpass(inputDiffusers[1], x, 0.75f, inputDiffusers[1].Length);
        x = Allpass(inputDiffusers[2], x, 0.625f, inputDiffusers[2].Length);
        x = Allpass(inputDiffusers[3], x, 0.625f, inputDiffusers[3].Length);

        double phase = ModulationPhase;
        float lfo = (float)Math.Sin(2 * Math.PI * phase);
        ModulationPhase = AdvanceModulationPhase(phase, 1, SampleRate);
        float exc = ModulationDepth * scale;
        float decayDiffusion2 = Math.Clamp(decay + 0.15f, 0.25f, 0.5f);

        float fbA = delayB2.Tap(delayB2.Length) * decay;
        float fbB = delayA2.Tap(delayA2.Length) * decay;

        float a = AllpassFrac(modA, x + fbA, 0.7f, modA.Length - exc - 1 + lfo * exc);
        delayA1.Push(a);
        float ta = delayA1.Tap(delayA1.Length);
        dampA += (1f - damping) * (ta - dampA);
        float a2 = Allpass(apA, dampA * decay, decayDiffusion2, apA.Length);
        delayA2.Push(a2);

        float b = AllpassFrac(modB, x + fbB, 0.7f, modB.Length - exc - 1 - lfo * exc);
        delayB1.Push(b);
        float tb = delayB1.Tap(delayB1.Length);
        dampB += (1f - damping) * (tb - dampB);
        float b2 = Allpass(apB, dampB * decay, decayDiffusion2, apB.Length);
        delayB2.Push(b2);

        int T(int n) => Math.Max(1, (int)(n * scale));
        left = 0.6f * (delayB1.Tap(T(266)) + delayB1.Tap(T(2974)) - apB.Tap(T(1913)) + delayB2.Tap(T(1996))
                     - delayA1.Tap(T(1990)) - apA.Tap(T(187)) - delayA2.Tap(T(1066)));
        right = 0.6f * (delayA1.Tap(T(353)) + delayA1.Tap(T(3627)) - apA.Tap(T(1228)) + delayA2.Tap(T(2673))
                      - delayB1.Tap(T(2111)) - apB.Tap(T(335)) - delayB2.Tap(T(121)));
    }

    /// <summary>Clears denormal-small values left in the filter states.</summary>
    public void FlushDenormals()
    {
        if (MathF.Abs(bwState) < 1e-20f) bwState = 0f;
        if (MathF.Abs(dampA) < 1e-20f) dampA = 0f;
        if (MathF.Abs(dampB) < 1e-20f) dampB = 0f;
    }
}
