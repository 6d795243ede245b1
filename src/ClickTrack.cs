namespace PribeZa;

/// <summary>
/// Synthesised metronome click with a local phase accumulator.
///
/// The beat grid is computed from a frame counter that restarts from a click
/// whenever the tempo, the sample rate or the running state is reset.
/// </summary>
public sealed class ClickTrack
{
    public const int MinBpm = 30;
    public const int MaxBpm = 300;
    public const int MinBeatsPerBar = 1;
    public const int MaxBeatsPerBar = 8;

    private const double ClickSeconds = 0.030;
    private const double DecayTau = 0.008;
    private const double AccentHz = 1500.0;
    private const double NormalHz = 1000.0;

    private int sampleRate = 48000;
    private int bpm = 120;
    private int beatsPerBar = 4;
    private volatile float volume = 0.8f;

    private volatile bool running;
    private long framePos;
    private long beatCounter;
    private int beatInBar;

    private int voiceRemaining;
    private int voiceLength;
    private double voicePhase;
    private double voicePhaseStep;
    private int resetPending;

    public int Bpm => Volatile.Read(in bpm);
    public int BeatsPerBar => Volatile.Read(in beatsPerBar);
    public bool IsRunning => running;
    public float Volume { get => volume; set => volume = Math.Clamp(value, 0f, 1f); }
    public int CurrentBeat => Volatile.Read(in beatInBar);

    /// <summary>Render-thread snapshot. Unlike public IsRunning, this stays true
    /// until a Stop-time release tail has been fully consumed by Render.</summary>
    public bool IsActive => running || Volatile.Read(in voiceRemaining) > 0;

    /// <summary>Fires on the caller's thread from Start, Stop and SetTempo.</summary>
    public Action<bool>? StateChanged;

    public void Configure(int sampleRate)
    {
        // Unchanged or non-positive rates are ignored so the beat grid is not restarted
        // needlessly.
        if (sampleRate <= 0 || Volatile.Read(in this.sampleRate) == sampleRate) return;
        Volatile.Write(ref this.sampleRate, sampleRate);
        Volatile.Write(ref resetPending, 1);
    }

    public void SetTempo(int bpm, int beatsPerBar)
    {
        Volatile.Write(ref this.bpm, Math.Clamp(bpm, MinBpm, MaxBpm));
        Volatile.Write(ref this.beatsPerBar, Math.Clamp(beatsPerBar, MinBeatsPerBar, MaxBeatsPerBar));
        Volatile.Write(ref resetPending, 1);
        StateChanged?.Invoke(running);
    }

    public void Start()
    {
        // Start the grid from a click instead of carrying a phase from a
        // previous run.
        Volatile.Write(ref resetPending, 1);
        running = true;
        StateChanged?.Invoke(true);
    }

    public static int ClickFrames(int sampleRate) =>
        Math.Max(1, (int)(ClickSeconds * sampleRate));

    public static float[] RenderClickClip(bool accent, int sampleRate)
    {
        var clip = new ClickTrack { Volume = 1f };
        clip.Configure(sampleRate);
        int frames = ClickFrames(sampleRate);
        // A one-beat bar makes the first click accented; a two-beat bar makes the second click
        // unaccented.
        clip.SetTempo(MaxBpm, accent ? 1 : 2);
        clip.Start();

        // The unaccented click is the second beat of a two-beat bar, so one
        // beat at MaxBpm is rendered and discarded before it.
        int preGap = accent ? 0 : (int)Math.Round(sampleRate * 60.0 / MaxBpm);
        // Scratch buffer for the discarded lead-in, rendered in chunks no longer than one click;
        // at 48000 Hz the gap is 9600 frames.
        var pre = new float[Math.Max(frames, 1)];
        while (preGap > 0)
        {
            int n = Math.Min(preGap, pre.Length);
            clip.Render(pre, n, 1);
            preGap -= n;
        }

        var data = new float[frames];
        clip.Render(data, frames, 1);
        return data;
    }

    public void Stop()
    {
        running = false;
        StateChanged?.Invoke(false);
    }

    /// <summary>Render `frames` interleaved frames of `outChannels` channels
    /// into `dest` (caller owns buffer). Overwrites — does not add — so stale
    /// device-buffer content can never leak into the output.</summary>
    public void Render(float[] dest, int frames, int outChannels)
    {
        if (dest == null || frames <= 0 || outChannels <= 0) return;
        int needed = frames * outChannels;
        if (needed > dest.Length) return;
        Array.Clear(dest, 0, needed);

        // Running is read once per block, so a Stop stops scheduling new clicks while a click
        // already sounding still plays out its full length.
        bool active = running;
        if (!active && voiceRemaining <= 0) return;

        int sr = Volatile.Read(ref sampleRate);
        int bpmNow = Volatile.Read(ref bpm);
        int bars = Volatile.Read(ref beatsPerBar);
        float vol = volume;
        // The reset is taken by exchange, so a request posted by Configure, SetTempo or Start
        // during this block is kept for the next one.
        if (Interlocked.Exchange(ref resetPending, 0) != 0)
        {
            framePos = 0;
            beatCounter = 0;
            Volatile.Write(ref beatInBar, 0);
        }

        // Beat boundaries are rounded from beatCounter * framesPerBeat rather than accumulated, so
        // rounding never drifts; at 48000 Hz and 120 BPM a beat is exactly 24000 frames.
        double framesPerBeat = sr * 60.0 / Math.Max(1, bpmNow);
        for (int f = 0; f < frames; f++)
        {
            if (active)
            {
                long nextBoundary = (long)Math.Round(beatCounter * framesPerBeat);
                if (framePos >= nextBoundary)
                {
                    // beatCounter is zeroed on every reset, so the first beat after a tempo change
                    // or a Start is always the accented bar downbeat.
                    int beatPos = (int)(beatCounter % Math.Max(1, bars));
                    StartVoice(beatPos == 0, sr);
                    Volatile.Write(ref beatInBar, beatPos);
                    beatCounter++;
                }
                framePos++;
            }

            if (voiceRemaining <= 0) continue;

            // Exponential decay with an 8 ms time constant; by the end of a 30 ms click the
            // envelope is about exp(-3.75), roughly 0.024.
            float env = (float)Math.Exp(-((double)(voiceLength - voiceRemaining) / sr) / DecayTau);
            float s = (float)Math.Sin(voicePhase) * env * vol;
            voicePhase += voicePhaseStep;
            if (voicePhase > Math.PI * 2.0)
                voicePhase -= Math.PI * 2.0;
            voiceRemaining--;
            int baseIdx = f * outChannels;
            for (int ch = 0; ch < outChannels; ch++)
                dest[baseIdx + ch] = s;
        }
    }

    private void StartVoice(bool accent, int sampleRate)
    {
        // Same length as ClickFrames, so a clip holds exactly one whole click.
        voiceLength = Math.Max(1, (int)(ClickSeconds * sampleRate));
        voiceRemaining = voiceLength;
        voicePhase = 0.0;
        // Phase step in radians per frame; 1000 Hz at 48000 Hz is about 0.131.
        voicePhaseStep = Math.PI * 2.0 * (accent ? AccentHz : NormalHz) / sampleRate;
    }
}
