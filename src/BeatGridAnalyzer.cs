/*
 * Estimates a beat grid (tempo, time of the first downbeat, and 3 or 4 beats per bar) from mono
 * samples. Append runs each sample through four filter bands and sums their energies over 5 ms
 * hops; FlushHop turns rises in those energies into three onset-strength series plus an RMS
 * series. Append also fills a ring buffer that triggers a chroma frame every ChromaHop samples.
 * Finish sharpens the series and draws tempo candidates from autocorrelation. It fits and scores
 * each candidate, snaps the winner to a round BPM when stability does not suffer, and picks meter
 * and downbeat from chroma changes and bass. The probe methods read the same accumulated series
 * and print text bar graphs.
 */
namespace PribeZa;

/// <summary>帯域別スペクトルフラックスから拍格子（BPM・最初の拍・拍子）を推定する。
/// Append でサンプルを畳み込み、Finish で確定する。</summary>
internal sealed partial class BeatGridAnalyzer
{
    /// <summary>アルゴリズムの版数。</summary>
    public const int Rev = 1;

    /// <summary>BPM 範囲。</summary>
    public const double MinBpm = 50.0, MaxBpm = 220.0;

    /// <summary>フラックスを取るホップ（5 ms）。</summary>
    private const double HopSeconds = 0.005;

    /// <summary>
    /// Must stay a power of two: Append wraps ringPos with the mask FftSize - 1, Fft pairs elements
    /// by bit reversal, and binPitchClass covers the lower 2048 = FftSize / 2 bins.
    /// </summary>
    private const int FftSize = 4096;
    /// <summary>
    /// Samples between chroma frames. At 48 kHz this is about 42.7 ms.
    /// </summary>
    private const int ChromaHop = 2048;
    /// <summary>
    /// Centre of the log-tempo prior in EvaluateGrid. A candidate at 120 BPM gets the full factor 1
    /// there.
    /// </summary>
    private const double PreferredBpm = 120.0;
    /// <summary>
    /// StableStd and StableDrift bound the Stable flag Finish returns. PriorOctaves is the width of
    /// the tempo prior. OnsetLatencySeconds is added to output times and subtracted from probe
    /// inputs.
    /// </summary>
    private const double StableStdSeconds = 0.010, StableDriftSeconds = 0.012,
        PriorOctaves = 1.0, OnsetLatencySeconds = 0.0017;

    /// <summary>
    /// Every frame index used in the analysis counts hops, so the frame rate is sampleRate / hop.
    /// </summary>
    private readonly int sampleRate;
    /// <summary>
    /// Example: at 48 kHz the hop is 240 samples, giving 200 frames per second. At 44.1 kHz, 220.5
    /// rounds to 220 under Math.Round's default to-even rule.
    /// </summary>
    private readonly int hop;
    /// <summary>
    /// Coefficient sets are shared, but each filter in a chain has its own state below, so the two
    /// stages of a band never mix their histories.
    /// </summary>
    private readonly BiquadCoeffs low, midLowHp, midLowLp, midHighHp, midHighLp, highHp;
    private BiquadState lowState, midLowHpState, midLowLpState, midHighHpState, midHighLpState, highState;
    /// <summary>
    /// Per-hop sums of squared samples for the four bands and the unfiltered signal. FlushHop
    /// resets them.
    /// </summary>
    private double acc0, acc1, acc2, acc3, accAll;
    private int accCount;
    /// <summary>
    /// Compressed band levels of the previous hop. While hasPrev is false, the first hop emits zero
    /// onset.
    /// </summary>
    private float prev0, prev1, prev2, prev3;
    private bool hasPrev;
    /// <summary>
    /// Parallel series with one value per hop, so they always share the same Count.
    /// </summary>
    private FloatList onsetAll, onsetLow, onsetBody, rms;
    private readonly float[] ring = new float[FftSize];
    private readonly double[] window = new double[FftSize];
    private readonly double[] fftRe = new double[FftSize], fftIm = new double[FftSize];
    private readonly sbyte[] binPitchClass = new sbyte[2048];
    private int ringPos;
    /// <summary>
    /// Counts every sample appended. It gives the duration and keeps chroma from starting before
    /// the ring is full.
    /// </summary>
    private long samplesSeen;
    private int sinceChroma;
    /// <summary>
    /// chroma holds 12 values per frame and chromaTime one time per frame. AnalyzeMeter compares
    /// those times with seconds.
    /// </summary>
    private FloatList chroma, chromaTime;
    /// <summary>
    /// DP buffers kept between TrackBeats calls and regrown only when too short. Reusing them is
    /// why TrackBeats is an instance method.
    /// </summary>
    private double[] dpScore;
    private int[] dpBack;

    /// <summary>与えたときだけ、候補ごとの当てはめの経過を書く。</summary>
    public System.Text.StringBuilder Trace { get; set; }

    public BeatGridAnalyzer(int sampleRate, long expectedSamples = 0)
    {
        // Rejects a non-positive rate here. The static Analyze checks first and returns a None
        // result instead of letting this throw.
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        this.sampleRate = sampleRate;
        hop = Math.Max(1, (int)Math.Round(sampleRate * HopSeconds));
        low = BiquadCoeffs.LowPass(200, 0.707, sampleRate);
        midLowHp = BiquadCoeffs.HighPass(200, 0.707, sampleRate);
        midLowLp = BiquadCoeffs.LowPass(900, 0.707, sampleRate);
        midHighHp = BiquadCoeffs.HighPass(900, 0.707, sampleRate);
        midHighLp = BiquadCoeffs.LowPass(3500, 0.707, sampleRate);
        highHp = BiquadCoeffs.HighPass(3500, 0.707, sampleRate);
        // Hann window over the full FFT length, starting at zero.
        for (int n = 0; n < FftSize; n++)
            window[n] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * n / FftSize);
        for (int b = 0; b < 2048; b++)
        {
            // Centre frequency of bin b. At 48 kHz each bin spans about 11.7 Hz.
            double f = b * (double)sampleRate / FftSize;
            // Bins below 100 Hz or above 5000 Hz are marked -1 so they belong to no pitch class.
            if (f < 100 || f > 5000) { binPitchClass[b] = -1; continue; }
            // Rounds to the nearest MIDI note and takes it modulo 12, with the double mod keeping
            // the result non-negative. Example: 440 Hz gives note 69, class 9; 261.6 Hz gives note
            // 60, class 0.
            int pc = ((int)Math.Round(69 + 12 * Math.Log2(f / 440.0)) % 12 + 12) % 12;
            binPitchClass[b] = (sbyte)pc;
        }
        // 長さが分かっているときはその分だけ予約する。
        int frames = expectedSamples > 0 ? (int)Math.Min(1073741823, expectedSamples / hop + 16) : FftSize;
        // Capacities follow the expected length plus 16 spare entries. The chroma cap 89478485
        // times 12 is 1073741820, so hops * 12 stays below the frame cap and cannot overflow int.
        int hops = expectedSamples > 0 ? (int)Math.Min(89478485, expectedSamples / ChromaHop + 16) : 1024;
        // These are only starting capacities; FloatList doubles when one runs out.
        onsetAll = new FloatList(frames);
        onsetLow = new FloatList(frames);
        onsetBody = new FloatList(frames);
        rms = new FloatList(frames);
        chroma = new FloatList(hops * 12);
        chromaTime = new FloatList(hops);
    }

    /// <summary>モノのサンプルを畳み込む。分割しても結果は変わらない。</summary>
    public void Append(ReadOnlySpan<float> mono)
    {
        for (int i = 0; i < mono.Length; i++)
        {
            float x = mono[i];
            // Four bands built from the constructor's coefficient sets, with edges at 200, 900 and
            // 3500 Hz. The two middle bands chain one filter into the next.
            float xl = lowState.Process(x, low);
            float xm = midLowLpState.Process(midLowHpState.Process(x, midLowHp), midLowLp);
            float xh = midHighLpState.Process(midHighHpState.Process(x, midHighHp), midHighLp);
            float xt = highState.Process(x, highHp);
            // Energy sums are kept in double so a hop of hundreds of samples loses no precision.
            acc0 += xl * xl; acc1 += xm * xm; acc2 += xh * xh; acc3 += xt * xt; accAll += x * x;
            // When exactly hop samples have been summed, one frame is emitted. Leftover samples at
            // the end never form a frame.
            if (++accCount == hop) FlushHop();
            // The mask wraps ringPos, so the ring always holds the most recent FftSize samples.
            ring[ringPos] = x; ringPos = (ringPos + 1) & (FftSize - 1); samplesSeen++;
            // A chroma frame is computed once ChromaHop samples have passed and the ring has been
            // filled at least once.
            if (++sinceChroma >= ChromaHop && samplesSeen >= FftSize) { sinceChroma = 0; ComputeChroma(); }
        }
    }

    private void FlushHop()
    {
        // Log compression of the hop's RMS. Example: RMS 0.01 gives ln 11 ≈ 2.40, and RMS 0.1
        // gives ln 101 ≈ 4.62. A tenfold level change adds about 2.2 whatever the absolute level.
        float Compress(double sumSquares) =>
            (float)Math.Log(1 + 1000 * Math.Sqrt(sumSquares / hop));
        float f0 = Compress(acc0), f1 = Compress(acc1), f2 = Compress(acc2), f3 = Compress(acc3);
        // Plain RMS of the unfiltered signal. Finish uses it only to find where the music starts.
        float r = (float)Math.Sqrt(accAll / hop);
        float onset = 0, onsetLo = 0, onsetBd = 0;
        // Only rises count; falling levels contribute nothing. The first hop has no predecessor
        // and writes zeros.
        if (hasPrev)
        {
            float d0 = f0 - prev0, d1 = f1 - prev1, d2 = f2 - prev2, d3 = f3 - prev3;
            // The tracking onset weighs the low and top bands fully and the two middle bands at
            // 0.3. The low series keeps only the low band. The body series sums the low and both
            // middle bands at full weight and leaves out the top band.
            if (d0 > 0) { onset += d0; onsetLo = d0; onsetBd += d0; }
            if (d1 > 0) { onset += 0.3f * d1; onsetBd += d1; }
            if (d2 > 0) { onset += 0.3f * d2; onsetBd += d2; }
            if (d3 > 0) onset += d3;
        }
        // Stores the levels so the next hop's differences use them.
        prev0 = f0; prev1 = f1; prev2 = f2; prev3 = f3; hasPrev = true;
        onsetAll.Add(onset); onsetLow.Add(onsetLo); onsetBody.Add(onsetBd); rms.Add(r);
        // Resetting after the four Adds keeps every series one entry longer per hop.
        acc0 = acc1 = acc2 = acc3 = accAll = 0; accCount = 0;
    }

    // ────────────────── 格子の当て方チェック用プローブ ──────────────────

    /// <summary>格子 1 拍の各等分に立つ強い立ち上がりの数を、1 小節ぶんの棒グラフにする。</summary>
    public string ProbePhases(double bpm, double startSec, int beatsPerBar, int binsPerBeat = 8)
    {
        // Uses every frame (from = 0), unlike Finish, which starts at the first loud hop.
        double hz = sampleRate / (double)hop; int total = onsetAll.Count, from = 0;
        var sb = new System.Text.StringBuilder();
        var signals = new (string Name, float[] V)[]
        { ("低中域", onsetBody.Items), ("低域", onsetLow.Items), ("追跡", onsetAll.Items) };
        // Beat period in frames. Example: 120 BPM at 200 frames per second gives 100 frames.
        double period = hz * 60 / bpm;
        // The grid start is shifted back by the onset latency that Finish added to its output, so
        // the probe lines up with the same frames.
        double s0 = (startSec - OnsetLatencySeconds) * hz;
        int slots = binsPerBeat * beatsPerBar;
        sb.AppendLine($"格子 {bpm:F3} BPM 開始 {startSec:F3}s {beatsPerBar} 拍子。1 小節を {slots} に分けた強い立ち上がりの数 (| が拍の頭)");
        foreach (var (name, v) in signals)
        {
            // Each series is sharpened and reduced to its strong peaks the same way Finish does
            // for the body series.
            var peaks = StrongPeaks(Sharpen(v, total, hz), from, total, hz);
            var bins = new int[slots];
            foreach (double p in peaks)
            {
                // Peak offset from the grid start in beats, folded into one bar and kept
                // non-negative. Example: 100-frame period, 4 beats, a peak 650 frames after s0
                // gives 6.5 mod 4 = 2.5 beats.
                double inPeriods = ((p - s0) / period % beatsPerBar + beatsPerBar) % beatsPerBar;
                // Rounds to the nearest slot, and the modulo wraps values rounding up to the bar
                // end back to slot 0. With 8 bins, 2.5 beats goes to slot 20.
                int slot = ((int)Math.Floor(inPeriods * binsPerBeat + 0.5)) % slots;
                bins[slot]++;
            }
            // Starts at 1 so scaling to 40 '#' never divides by zero when no peak was found.
            int maxBin = 1; foreach (int count in bins) maxBin = Math.Max(maxBin, count);
            sb.AppendLine($"  {name} ({peaks.Count} 個)");
            for (int s = 0; s < slots; s++)
            {
                string head = s % binsPerBeat == 0 ? $"|{s / binsPerBeat + 1}" : "  ";
                sb.AppendLine($"    {head} {(double)s / binsPerBeat,5:F3} {new string('#', bins[s] * 40 / maxBin)} {bins[s]}");
            }
        }
        return sb.ToString();
    }

    /// <summary>8 拍ごとに、格子を前後へずらして一番そろう位置を探し、格子とのずれを量る。</summary>
    public string ProbeDrift(double bpm, double startSec)
    {
        double hz = sampleRate / (double)hop;
        int total = onsetAll.Count;
        // Drift is measured on the same sharpened and smoothed tracking onset that the grid
        // refinement uses.
        var s = Smooth(Sharpen(onsetAll.Items, total, hz), total);
        double period = hz * 60 / bpm;
        double phase0 = (startSec - OnsetLatencySeconds) * hz;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"8 拍ごとの区間のずれ (格子 {bpm:F3} BPM 開始 {startSec:F3}s。+ は曲が格子より遅い)");
        double halfFrames = period / 2;
        // Offsets run over plus or minus half a period with at least 16 steps per side and a step
        // of at most 0.25 frame. For a 100-frame period that is 200 steps of 0.25 frame.
        int window = Math.Max(16, (int)Math.Ceiling(halfFrames / (0.25 / 1.0)));
        // The first section starts at the grid start reduced modulo eight beats, but not before
        // frame 2. Each section spans eight beats, and the loop stops when a section would reach
        // total - 2.
        for (double a = Math.Max(2, phase0 - Math.Floor(phase0 / (8 * period)) * 8 * period); a + 8 * period < total - 2; a += 8 * period)
        {
            double b = a + 8 * period, best = double.MinValue, bestOffset = 0, atZero = 0;
            for (int k = -window; k <= window; k++)
            {
                // A positive best offset means the onsets in this section sit later than the grid.
                double offset = halfFrames * k / window;
                double score = GridSum(s, 0, total, phase0 + offset, period, a, b);
                if (k == 0) atZero = score;
                if (score > best) { best = score; bestOffset = offset; }
            }
            double ms = bestOffset / hz * 1000;
            // Each '#' stands for 5 ms. Bars are capped at 40 cells to the right and 20 to the
            // left of the centre mark.
            int cells = (int)Math.Round(ms / 5);
            string bar = cells >= 0
                ? new string(' ', 20) + "|" + new string('#', Math.Min(40, cells))
                : new string(' ', Math.Max(0, 20 + cells)) + new string('#', Math.Min(20, -cells)) + "|";
            sb.AppendLine($"  {a / hz,7:F1}s  {ms,7:F1}ms  強さ {best,6:F1} (0ms で {atZero,6:F1})  {bar}");
        }
        return sb.ToString();
    }

    // ────────────────── 静的入口 ──────────────────
    public static BeatGridResult Analyze(ReadOnlySpan<float> mono, int sampleRate)
    {
        // Checked before constructing, because the constructor would throw on this input.
        if (sampleRate <= 0) return BeatGridResult.None(0, "sampleRate<=0");
        // Passing the length lets the constructor size every series once, so no list has to grow
        // during the single Append.
        var analyzer = new BeatGridAnalyzer(sampleRate, mono.Length);
        analyzer.Append(mono);
        return analyzer.Finish();
    }

    /// <summary>溜めたサンプルから格子を確定する。</summary>
    public BeatGridResult Finish()
    {
        double frameRate = sampleRate / (double)hop;
        int total = onsetAll.Count;
        double durationSeconds = (double)samplesSeen / sampleRate;
        var detail = new System.Text.StringBuilder();
        // At least 10 seconds and 2000 hops are required. At 200 frames per second, 2000 hops is
        // exactly 10 seconds.
        if (durationSeconds < 10 || total < 2000)
            return BeatGridResult.None(durationSeconds, "too short");

        // 無音から始まる曲が多いので、ここからを格子の当てに使う
        var rmsArr = rms.Items;
        // Percentile bins values between 0 and 1. The 75th-percentile RMS stands in for the
        // track's normal loudness.
        double peak = Percentile(rmsArr, total, 0.75);
        if (peak < 1e-4) return BeatGridResult.None(durationSeconds, "silent");
        int from = 0;
        // The analysis starts at the first hop louder than 10% of that level. If none exceeds it,
        // from stays 0.
        for (int f = 0; f < total; f++) if (rmsArr[f] > peak * 0.1) { from = f; break; }

        // Each onset series is sharpened against its local mean and scaled to unit RMS, so the
        // series are comparable.
        var o = Sharpen(onsetAll.Items, total, frameRate);
        var oLo = Sharpen(onsetLow.Items, total, frameRate);
        var oBody = Sharpen(onsetBody.Items, total, frameRate);
        // The smoothed tracking onset is the signal every grid-energy search (GridSum) reads.
        var smooth = Smooth(o, total);
        // Strong peaks come from the body series, which leaves out the top band. Coverage and
        // FlipToOnBeat count hits against them.
        var strongPeaks = StrongPeaks(oBody, from, total, frameRate);

        var tempos = TempoCandidates(o, from, total, frameRate, detail);
        if (tempos.Count == 0) return BeatGridResult.None(durationSeconds, "no tempo candidate " + detail);
        var raw = new List<Candidate>();
        foreach (var t in tempos)
            if (TryFit(o, smooth, oBody, oLo, strongPeaks, from, total, t, frameRate, out var cand)) raw.Add(cand);
        if (raw.Count == 0) return BeatGridResult.None(durationSeconds, "no fit " + detail);

        // 半分・倍の周期も候補に加える
        int rawCount = raw.Count;
        // The bound is fixed at the original count, so alternates appended inside this loop are
        // not expanded again.
        for (int ci = 0; ci < rawCount; ci++)
        {
            var cand = raw[ci];
            // Only candidates whose beats scatter by at most 20 ms (ResidualStd is in frames) get
            // half and double periods.
            if (cand.ResidualStd / frameRate > 0.02) continue;
            foreach (double alt in new[] { 0.5, 2.0 })
            {
                double pAlt = cand.Period * alt, bpmAlt = 60 * frameRate / pAlt;
                if (bpmAlt < MinBpm || bpmAlt > MaxBpm) continue;
                double phAlt = cand.Phase;
                // The alternate starts from the parent's phase and goes through the same refine,
                // flip and stability steps as TryFit. It reuses the parent's inlier ratio and
                // first stable frame.
                RefineGlobal(smooth, from, total, ref phAlt, ref pAlt);
                FlipToOnBeat(smooth, strongPeaks, frameRate, from, total, ref phAlt, ref pAlt);
                LocalStability(smooth, from, total, phAlt, pAlt, cand.FirstStableFrame, out double sStd, out double sDrift);
                if (EvaluateGrid(smooth, oBody, strongPeaks, from, total, phAlt, pAlt, sStd, sDrift,
                        cand.InlierRatio, cand.FirstStableFrame, frameRate, out var alt2))
                {
                    raw.Add(alt2);
                    Trace?.AppendLine($"  {60 * frameRate / cand.Period:F3} の {alt} 倍の周期 → {60 * frameRate / pAlt:F3} (cov {alt2.Coverage:F2} std {sStd / frameRate * 1e3:F1}ms)");
                }
            }
        }
        // Highest score first, so deduplication below keeps the best of any near-equal periods.
        raw.Sort((a, b) => b.Score.CompareTo(a.Score));
        var distinct = new List<Candidate>();
        foreach (var cand in raw)
        {
            bool dup = false;
            foreach (var d in distinct)
                if (Math.Abs(d.Period - cand.Period) / d.Period < 0.0005) { dup = true; break; }
            if (!dup) distinct.Add(cand);
        }
        // raw is non-empty here, so distinct has at least one entry.
        var best = distinct[0];
        foreach (var c in distinct)
            detail.Append($"cand bpm={60 * frameRate / c.Period:F3} score={c.Score:F3} contrast={c.Contrast:F3} " +
                $"off/on={c.OffRatio:F2} cov={c.Coverage:F2} eo={c.EvenOdd:F2} std={c.ResidualStd / frameRate * 1e3:F1}ms inl={c.InlierRatio:F2}; ");
        // Margin of the winner over the runner-up. Example: scores 0.5 and 0.4 give 0.2. A single
        // candidate gives 1.
        double topLead = distinct.Count > 1
            ? Math.Clamp(1 - distinct[1].Score / Math.Max(1e-9, best.Score), 0, 1) : 1;

        // ── 勝ちをスナップ・位相を詰める・小節の頭を見る ──
        double period = best.Period, phase = best.Phase;
        double bpmFit = 60 * frameRate / period, stdFit = best.ResidualStd, driftFit = best.Drift;
        foreach (double factor in new[] { 1.0, 0.5 })
        {
            double snapped = Math.Round(bpmFit / factor) * factor;
            // Factor 1 rounds to a whole BPM and factor 0.5 to a half. A snap further than 0.08
            // BPM, or none at all, is skipped. Example: 127.47 fails at 127 (0.47 away) but is
            // tried at 127.5 (0.03 away).
            if (Math.Abs(snapped - bpmFit) > 0.08 || Math.Abs(snapped - bpmFit) < 1e-9) continue;
            double pSnap = 60 * frameRate / snapped;
            double phSnap = RefinePhase(smooth, from, total, phase, pSnap);
            LocalStability(smooth, from, total, phSnap, pSnap, best.FirstStableFrame, out double sStd, out double sDrift);
            // The snap is taken only if local std grows by at most 1 ms and drift by at most 2 ms,
            // both converted to frames. The first accepted factor ends the loop.
            if (sStd <= best.ResidualStd + 0.001 * frameRate && sDrift <= best.Drift + 0.002 * frameRate)
            {
                detail.Append($"snap {bpmFit:F3}->{snapped} (std {sStd / frameRate * 1e3:F1}ms drift {sDrift / frameRate * 1e3:F1}ms); ");
                period = pSnap; phase = PositiveMod(phSnap, pSnap);
                bpmFit = snapped; stdFit = sStd; driftFit = sDrift;
                break;
            }
            detail.Append($"no snap {bpmFit:F3}->{snapped} (std {sStd / frameRate * 1e3:F1}ms drift {sDrift / frameRate * 1e3:F1}ms); ");
        }

        // Index of the first beat no earlier than a quarter period before max(from,
        // FirstStableFrame). Example: from 400, first stable 350, period 100, phase 30: ceil(345 /
        // 100) = 4, a beat at frame 430.
        long kFirst = (long)Math.Ceiling((Math.Max(from, best.FirstStableFrame) - period / 4 - phase) / period);
        // Index of the last beat at or before the final frame.
        long kLast = (long)Math.Floor((total - 1 - phase) / period);
        int beatCount = (int)kLast - (int)kFirst;
        int meter = 4, downPhase = 0; float meterConf = 0, downConf = 0;
        // Meter needs at least 16 beat steps. Otherwise meter stays 4 and both confidences stay 0.
        if (beatCount >= 16)
            AnalyzeMeter(o, oLo, phase, period, kFirst, beatCount, frameRate, out meter, out downPhase, out meterConf, out downConf, detail);
        else detail.Append("meter: too few beats; ");
        // The loop below moves forward at most meter - 1 beats to the downbeat phase. Example:
        // meter 4 and downPhase 2 give kFirst + 2.
        long firstBeatK = kFirst;
        while (((firstBeatK - kFirst) % meter + meter) % meter != downPhase) firstBeatK++;
        // The latency is added back here, matching its subtraction in the probes.
        double firstBeatTime = (phase + firstBeatK * period) / frameRate + OnsetLatencySeconds;
        // Stable requires both a local std of at most 10 ms and a drift of at most 12 ms.
        bool stable = stdFit / frameRate <= StableStdSeconds && driftFit / frameRate <= StableDriftSeconds;
        return new BeatGridResult(true, bpmFit, firstBeatTime, meter, (float)topLead, downConf, meterConf, stable,
            (float)(stdFit / frameRate * 1e3), (float)(driftFit / frameRate * 1e3), (float)best.InlierRatio,
            from / frameRate, durationSeconds, 1, detail.ToString());
    }

    /// <summary>
    /// Period, Phase, ResidualStd, Drift and FirstStableFrame are in frames. Phase is stored in [0,
    /// Period) by EvaluateGrid.
    /// </summary>
    private readonly record struct Candidate(double Period, double Phase, double Score, double Contrast,
        double ResidualStd, double Drift, double InlierRatio, double FirstStableFrame)
    {
        public double OffRatio { get; init; }
        public double Coverage { get; init; }
        public double EvenOdd { get; init; }
    }

    /// <summary>
    /// The backing array can be longer than Count, so callers pass Count along with Items. The
    /// class fields holding these are not readonly, so Add changes the stored struct; a copied
    /// local would keep its own Count.
    /// </summary>
    private struct FloatList
    {
        public float[] Items; public int Count;
        /// <summary>
        /// The capacity is at least 16, so the doubling in Add never starts from zero.
        /// </summary>
        public FloatList(int capacity) { Items = new float[Math.Max(16, capacity)]; Count = 0; }
        public void Add(float v)
        {
            // Doubles when full, so n Adds cost amortised constant time each.
            if (Count == Items.Length) Array.Resize(ref Items, Items.Length * 2);
            Items[Count++] = v;
        }
    }

    // ─────────────────────────────── 信号処理 ───────────────────────────────

    private static float[] Sharpen(float[] src, int n, double frameRate)
    {
        var result = new float[n];
        // Window radius of a quarter second: 50 frames at 200 frames per second.
        int w = Math.Max(1, (int)(0.25 * frameRate));
        // The running sum s covers frames lo..hi, and both ends only move forward, so the whole
        // pass is linear in n.
        double s = 0; int lo = 0, hi = -1;
        for (int f = 0; f < n; f++)
        {
            int a = Math.Max(0, f - w), b = Math.Min(n - 1, f + w);
            while (hi < b) s += src[++hi];
            while (lo < a) s -= src[lo++];
            // Mean over the clipped window; it has fewer than 2w + 1 frames near either end.
            double baseline = s / (hi - lo + 1);
            double d = src[f] - baseline;
            result[f] = d > 0 ? (float)d : 0;
        }
        double sq = 0;
        for (int f = 0; f < n; f++) sq += result[f] * result[f];
        // Scales to unit RMS over n frames. An all-zero result is left unscaled.
        double rms2 = Math.Sqrt(sq / n);
        if (rms2 > 1e-9) for (int f = 0; f < n; f++) result[f] = (float)(result[f] / rms2);
        return result;
    }

    private static List<double> TempoCandidates(float[] o, int from, int n, double frameRate, System.Text.StringBuilder detail)
    {
        // Lag range in frames for the BPM limits. At 200 frames per second, 220 BPM gives lag 54
        // and 50 BPM gives lag 240.
        int lagMin = (int)Math.Floor(frameRate * 60 / MaxBpm);
        int lagMax = (int)Math.Ceiling(frameRate * 60 / MinBpm);
        int count = n - from;
        // At least four of the longest periods must fit after from. At 200 frames per second that
        // is 960 frames.
        if (count < lagMax * 4) return new List<double>();

        // One slot beyond each end of the range is filled, so the peak test and interpolation
        // below can read ac[lag - 1] and ac[lag + 1].
        var ac = new double[lagMax + 2];
        for (int lag = lagMin - 1; lag <= lagMax + 1; lag++)
        {
            double sum = 0;
            for (int f = from + lag; f < n; f++) sum += o[f] * o[f - lag];
            // Dividing by the number of products (n - from - lag) keeps long lags from scoring
            // lower just for having fewer overlapping frames.
            ac[lag] = sum / (count - lag);
        }
        var raw = new List<(double Lag, double Value)>();
        for (int lag = lagMin; lag <= lagMax; lag++)
        {
            // A peak may equal its left neighbour but must beat its right one. On a two-lag
            // plateau only the right lag is kept.
            if (ac[lag] < ac[lag - 1] || ac[lag] <= ac[lag + 1]) continue;
            double v0 = ac[lag - 1], v1 = ac[lag], v2 = ac[lag + 1];
            double denom = v0 - 2 * v1 + v2;
            // Parabolic interpolation through three points, clamped to half a lag. A flat triple
            // keeps the integer lag.
            double delta = Math.Abs(denom) > 1e-12 ? 0.5 * (v0 - v2) / denom : 0;
            raw.Add((lag + Math.Clamp(delta, -0.5, 0.5), v1));
        }
        // Strongest autocorrelation first, so the top four peaks are taken first.
        raw.Sort((x, y) => y.Value.CompareTo(x.Value));

        var result = new List<double>();
        void AddUnique(double l)
        {
            double bpm = 60 * frameRate / l;
            if (bpm < MinBpm || bpm > MaxBpm) return;
            // Lags within 2% of a kept lag, or outside the BPM range, are dropped.
            foreach (double e in result) if (Math.Abs(e - l) / e < 0.02) return;
            result.Add(l);
        }
        for (int i = 0; i < Math.Min(4, raw.Count); i++) AddUnique(raw[i].Lag);
        if (raw.Count > 0)
        {
            // The strongest peak also proposes its double, half, 3/2 and 2/3 lags. At most 8
            // candidates can result.
            AddUnique(raw[0].Lag * 2); AddUnique(raw[0].Lag / 2);
            AddUnique(raw[0].Lag * 1.5); AddUnique(raw[0].Lag / 1.5);
        }
        detail.Append("lags=");
        foreach (double l in result) detail.Append($"{60 * frameRate / l:F2} ");
        detail.Append("; ");
        return result;
    }

    /// <summary>1 候補を格子に合わせる。失敗なら false。</summary>
    private bool TryFit(float[] o, float[] smooth, float[] body, float[] low, List<double> strongPeaks,
        int from, int n, double period, double frameRate, out Candidate result)
    {
        result = default;
        // Beat times are absolute frame positions. At least 16 are needed to go on.
        var trackedBeats = TrackBeats(o, from, n, period);
        if (trackedBeats.Count < 16) return false;

        var k = new long[trackedBeats.Count];
        k[0] = 0;
        for (int i = 1; i < trackedBeats.Count; i++)
            k[i] = k[i - 1] + Math.Max(1, (long)Math.Round((trackedBeats[i] - trackedBeats[i - 1]) / period));
        var inlier = new bool[trackedBeats.Count];
        Array.Fill(inlier, true);
        double fitPeriod = period, fitPhase = trackedBeats[0];
        // Alternates line fits with outlier rejection. The first two rounds keep the tracker's
        // numbering; from round 2 on, beats are renumbered from the current line and refitted.
        for (int iter = 0; iter < 6; iter++)
        {
            if (!FitLine(trackedBeats, k, inlier, out fitPhase, out fitPeriod)) return false;
            if (iter >= 2)
            {
                for (int i = 0; i < trackedBeats.Count; i++)
                    k[i] = (long)Math.Round((trackedBeats[i] - fitPhase) / fitPeriod);
                if (!FitLine(trackedBeats, k, inlier, out fitPhase, out fitPeriod)) return false;
            }
            var d = new List<double>(trackedBeats.Count);
            for (int i = 0; i < trackedBeats.Count; i++)
                d.Add(Math.Abs(trackedBeats[i] - (fitPhase + k[i] * fitPeriod)));
            var sorted = new List<double>(d); sorted.Sort();
            double medianDev = sorted[sorted.Count / 2];
            // Outlier cut: 4.4478 times the median deviation, at least 8 ms and at most an eighth
            // of a period. Example: 200 frames per second, median 1 frame, period 100: min(12.5,
            // max(4.45, 1.6)) = 4.45 frames.
            double cut = Math.Min(fitPeriod / 8, Math.Max(4.4478 * medianDev, 0.008 * frameRate));
            for (int i = 0; i < trackedBeats.Count; i++) inlier[i] = d[i] <= cut;
        }
        if (!FitLine(trackedBeats, k, inlier, out fitPhase, out fitPeriod)) return false;
        int inlierCount = 0;
        for (int i = 0; i < trackedBeats.Count; i++) if (inlier[i]) inlierCount++;
        // At least 12 inliers must survive the final fit.
        if (inlierCount < 12) return false;
        double firstStable = trackedBeats[0];
        // The first stable beat starts the first run of four consecutive inliers. Without one, the
        // first tracked beat is used.
        for (int i = 0; i + 3 < trackedBeats.Count; i++)
            if (inlier[i] && inlier[i + 1] && inlier[i + 2] && inlier[i + 3]) { firstStable = trackedBeats[i]; break; }

        double trackPhase = fitPhase, trackPeriod = fitPeriod;
        RefineGlobal(smooth, from, n, ref trackPhase, ref trackPeriod);
        FlipToOnBeat(smooth, strongPeaks, frameRate, from, n, ref trackPhase, ref trackPeriod);
        LocalStability(smooth, from, n, trackPhase, trackPeriod, firstStable, out double stdTrack, out double driftTrack);
        double covTrack = Coverage(strongPeaks, trackPhase, trackPeriod, frameRate);

        // The second path keeps the candidate's own period and only searches phase near the fitted
        // one before the same refinement.
        double clusterPeriod = period, clusterPhase = RefinePhase(smooth, from, n, fitPhase, clusterPeriod);
        RefineGlobal(smooth, from, n, ref clusterPhase, ref clusterPeriod);
        FlipToOnBeat(smooth, strongPeaks, frameRate, from, n, ref clusterPhase, ref clusterPeriod);
        LocalStability(smooth, from, n, clusterPhase, clusterPeriod, firstStable, out double stdCluster, out double driftCluster);
        double covCluster = Coverage(strongPeaks, clusterPhase, clusterPeriod, frameRate);

        // 峰が拍の位置に置かれている割合（coverage）に差があればそれで選び、
        // 差がないときだけ、格子の合わせに近いほうにする
        bool useCluster = Math.Abs(covCluster - covTrack) > 0.05 ? covCluster > covTrack
            : stdTrack + driftTrack < stdCluster + driftCluster;
        Trace?.AppendLine($"  候補 {60 * frameRate / period:F3}: 回帰 {60 * frameRate / fitPeriod:F3} → {60 * frameRate / trackPeriod:F3} (cov {covTrack:F2} std {stdTrack / frameRate * 1e3:F1}ms) / " +
            $"候補から → {60 * frameRate / clusterPeriod:F3} (cov {covCluster:F2} std {stdCluster / frameRate * 1e3:F1}ms) → {(useCluster ? "候補から" : "回帰")}");
        if (useCluster) { fitPhase = clusterPhase; fitPeriod = clusterPeriod;
            stdTrack = stdCluster; driftTrack = driftCluster; } else { fitPhase = trackPhase; fitPeriod = trackPeriod; }
        // The inlier ratio is taken from the regression rounds whichever path won.
        return EvaluateGrid(smooth, body, strongPeaks, from, n, fitPhase, fitPeriod, stdTrack, driftTrack,
            (double)inlierCount / trackedBeats.Count, firstStable, frameRate, out result);
    }

    private static bool EvaluateGrid(float[] smooth, float[] body, List<double> strongPeaks,
        int from, int n, double phase, double period, double std, double drift, double inlierRatio,
        double firstStable, double frameRate, out Candidate result)
    {
        result = default;
        double offSum = 0, onSum = 0;
        double offEven = 0, onEven = 0; int gridCount = 0;
        // Index of the first beat at or after from. Each step pairs a beat with the half-beat
        // after it.
        long s = (long)Math.Ceiling((from - phase) / period);
        while (true)
        {
            double off = phase + s * period, on = off + period / 2;
            if (on >= n - 2) break;
            if (off >= from)
            {
                double pOff = PeakNear(body, off, 2);
                offSum += pOff; onSum += PeakNear(body, on, 2);
                // Both sums here hold beat peaks, split by even and odd beat index (the names say
                // off and on). A large imbalance suggests every other beat is missing.
                if ((s & 1) == 0) offEven += pOff; else onEven += pOff;
                gridCount++;
            }
            s++;
        }
        // At least eight beats must fall between from and the end.
        if (gridCount < 8) return false;
        double contrast = (offSum - onSum) / gridCount;
        double periodBpm = 60 * frameRate / period;
        if (periodBpm < MinBpm || periodBpm > MaxBpm) return false;
        // Gaussian in octaves around 120 BPM. Example: 60 or 240 BPM is one octave away, giving
        // exp(-0.5) ≈ 0.61.
        double octaveFit = Math.Exp(-0.5 * Math.Pow(Math.Log2(periodBpm / PreferredBpm) / PriorOctaves, 2));
        double offRatio = offSum > 1e-9 ? onSum / offSum : 1;
        // Strong half-beat peaks suggest the true tempo is double, but this applies only if
        // doubling stays in range. Example: half-beat ratio 0.8 gives 1 - 0.8 × 0.5 = 0.6. The
        // floor is 0.5.
        double obviousness = offRatio > 0.3 && periodBpm * 2 <= MaxBpm ? Math.Max(0.5, 1 - 0.8 * (offRatio - 0.3)) : 1;
        double coverage = Coverage(strongPeaks, phase, period, frameRate);
        double evenOdd = Math.Max(offEven, onEven) > 1e-9 ? Math.Min(offEven, onEven) / Math.Max(offEven, onEven) : 0;
        // Even/odd ratio below 0.5 scales the score down linearly, with a floor of 0.4. Example:
        // 0.25 gives 0.5.
        double alternation = evenOdd < 0.5 ? Math.Max(0.4, evenOdd / 0.5) : 1;
        // Coverage is squared, so peak alignment dominates the other factors. Contrast is stored
        // but does not enter the score.
        double score = coverage * coverage * octaveFit * obviousness * alternation;
        double onBeat = FirstOnGrid(smooth, phase, period, from, n);
        // A measured first on-grid beat replaces the earlier estimate of where stable beats begin.
        if (onBeat >= 0) firstStable = onBeat;
        result = new Candidate(period, PositiveMod(phase, period), score, contrast, std, drift, inlierRatio, firstStable)
        { OffRatio = offRatio, EvenOdd = evenOdd, Coverage = coverage };
        return true;
    }

    private static double PositiveMod(double x, double m) => ((x % m) + m) % m;

    /// <summary>局所最大の峰のうち、強さが上位 30% に入るものの位置。</summary>
    private static List<double> StrongPeaks(float[] s, int from, int n, double frameRate)
    {
        // Local-maximum radius of 50 ms: 10 frames at 200 frames per second.
        int w = Math.Max(1, (int)Math.Round(0.05 * frameRate));
        var peaks = new List<(double Pos, float Val)>();
        for (int f = Math.Max(from, 1); f < n - 1; f++)
        {
            float v = s[f];
            if (v <= 0) continue;
            // A frame is a peak only if nothing within the radius is larger. An equal value
            // earlier in the window also disqualifies it, so each plateau yields its first frame.
            bool isMax = true;
            for (int g = Math.Max(0, f - w); g <= Math.Min(n - 1, f + w) && isMax; g++)
                if (g != f && (s[g] > v || (s[g] == v && g < f))) isMax = false;
            if (isMax) peaks.Add((RefinePeak(s, f), v));
        }
        var result = new List<double>();
        if (peaks.Count == 0) return result;
        var vals = new float[peaks.Count];
        for (int i = 0; i < peaks.Count; i++) vals[i] = peaks[i].Val;
        Array.Sort(vals);
        // The cut is the value at 70% of the sorted peak strengths. Example: 10 peaks use vals[7],
        // keeping the top three plus ties.
        float cut = vals[(int)(vals.Length * 0.7)];
        foreach (var (pos, val) in peaks)
            if (val >= cut) result.Add(pos);
        return result;
    }

    /// <summary>格子のいずれかの拍位置に実際に峰がある最初の位置（いちばん初めの拍の実測）。</summary>
    private static double FirstOnGrid(float[] s, double phase, double period, int from, int n)
    {
        // Beat indices from a quarter period before from (never before frame 2) to the last beat
        // before n - 3.
        long sStart = (long)Math.Ceiling((Math.Max(2, from - period / 4) - phase) / period);
        long sEnd = (long)Math.Floor((n - 3 - phase) / period);
        int count = (int)Math.Max(0, sEnd - sStart + 1);
        if (count < 8) return -1;
        var peak = new double[count];
        for (int i = 0; i < count; i++) peak[i] = PeakNear(s, phase + (sStart + i) * period, 2);
        var sorted = (double[])peak.Clone(); Array.Sort(sorted);
        // Threshold of 30% of the median beat peak. A zero median means no measurement.
        double threshold = sorted[count / 2] * 0.3;
        if (threshold <= 0) return -1;
        // Returns the first beat that is itself above threshold and starts an eight-beat run with
        // at least six beats above it.
        for (int start = 0; start + 8 <= count; start++)
        {
            if (peak[start] <= threshold) continue;
            int onWindow = 0;
            for (int i = start; i < start + 8; i++) if (peak[i] > threshold) onWindow++;
            if (onWindow >= 6) return phase + (sStart + start) * period;
        }
        return -1;
    }

    private static double Coverage(List<double> peaks, double phase, double period, double frameRate)
    {
        if (peaks.Count == 0) return 0;
        // A peak counts as aligned within 25 ms of its nearest grid beat: 5 frames at 200 frames
        // per second.
        double window = 0.025 * frameRate;
        int aligned = 0;
        foreach (double p in peaks)
            if (Math.Abs(p - (phase + Math.Round((p - phase) / period) * period)) <= window) aligned++;
        double raw = (double)aligned / peaks.Count;
        // Removes the share that random peaks would hit by chance. Example: window 5, period 100:
        // chance 0.1, so a raw 0.55 becomes 0.45 / 0.9 = 0.5. The chance is capped at 0.9.
        double chance = Math.Min(0.9, 2 * window / period);
        return Math.Max(0, (raw - chance) / (1 - chance));
    }

    /// <summary>格子上の強さの合計。</summary>
    private static double GridSum(float[] s, int from, int n, double phase, double period,
        double fromT = double.MinValue, double toT = double.MaxValue)
    {
        double total = 0;
        // The end is capped at n - 2 so the interpolation below can read s[i + 1]. The start is
        // never below from, so t is never negative.
        double start = Math.Max(from, fromT), end = Math.Min(n - 2, toT);
        long sStart = (long)Math.Ceiling((start - phase) / period);
        while (true)
        {
            double t = phase + sStart * period;
            if (t > end) break;
            // Linear interpolation between the two frames around a fractional beat time.
            int i = (int)t; double frac = t - i;
            total += s[i] * (1 - frac) + s[i + 1] * frac;
            sStart++;
        }
        return total;
    }

    /// <summary>半拍ずらした格子のほうが拍に合うなら、格子を半拍動かす。</summary>
    private static void FlipToOnBeat(float[] smooth, List<double> strongPeaks, double frameRate,
        int from, int n, ref double phase, ref double period)
    {
        double covOff = Coverage(strongPeaks, phase, period, frameRate);
        double covOn = Coverage(strongPeaks, phase + period / 2, period, frameRate);
        // Coverage decides when it differs by at least 0.03. Otherwise the grid with more smoothed
        // energy on its beats wins.
        bool flip = Math.Abs(covOff - covOn) >= 0.03
            ? covOn > covOff
            : GridSum(smooth, from, n, phase + period / 2, period) > GridSum(smooth, from, n, phase, period);
        if (!flip) return;
        phase = phase + period / 2;
        RefineGlobal(smooth, from, n, ref phase, ref period);
    }

    private static double RefinePhase(float[] s, int from, int n, double phase, double period)
    {
        // The beat nearest the middle of the analysed span is the anchor, so phase is searched
        // where it matters most rather than at frame 0.
        long kMid = (long)Math.Round(((from + n) / 2.0 - phase) / period);
        double tMid = phase + kMid * period;
        double bestT = tMid, bestScore = double.MinValue;
        // Searches plus or minus a quarter period with a step of at most 0.1 frame and at least 16
        // steps per side. A 100-frame period gives 250 steps per side.
        int window = Math.Max(16, (int)Math.Ceiling(period * 0.25 / 0.1));
        for (int k = -window; k <= window; k++)
        {
            double t = tMid + period * 0.25 * k / window;
            double sum = GridSum(s, from, n, t - kMid * period, period);
            if (sum > bestScore) { bestScore = sum; bestT = t; }
        }
        // Converts the best anchor time back to the phase of beat 0.
        return bestT - kMid * period;
    }

    private static float[] Smooth(float[] src, int n)
    {
        var result = new float[n];
        for (int f = 0; f < n; f++)
        {
            // Five-tap kernel 0.06, 0.24, 0.40, 0.24, 0.06, which sums to 1. At the edges the
            // missing taps are dropped without renormalising.
            double smoothed = 0.40 * src[f];
            if (f > 0) smoothed += 0.24 * src[f - 1];
            if (f + 1 < n) smoothed += 0.24 * src[f + 1];
            if (f > 1) smoothed += 0.06 * src[f - 2];
            if (f + 2 < n) smoothed += 0.06 * src[f + 2];
            result[f] = (float)smoothed;
        }
        return result;
    }

    /// <summary>周期・位相を局所的に詰める（拍格子上のエネルギーを最大化する）。</summary>
    private static void RefineGlobal(float[] s, int from, int n, ref double a, ref double p)
    {
        // Section-wise locking first corrects drift over the whole span; the grid search below
        // then polishes the result.
        LockToSections(s, from, n, ref a, ref p);
        // Period changes pivot around the beat nearest the middle, so stretching the grid moves
        // both ends while the middle stays put.
        long kMid = (long)Math.Round(((from + n) / 2.0 - a) / p);
        double tMid = a + kMid * p, bestScore = GridSum(s, from, n, tMid - kMid * p, p);
        const double FineStepLimit = 0.004;
        // The relative period range is at most 0.4% and at most a quarter beat over the whole
        // span. Example: 200 beats gives 0.25 / 200 = 0.00125.
        double stepLimit = Math.Min(FineStepLimit, 0.25 / Math.Max(16.0, (n - from) / p));
        // 範囲と刻みを順に細かくする
        var tries = new (double Range, int Periods, double Offsets, int OffsetTries)[]
        { (stepLimit, 16, 0.12, 24), (stepLimit / 5, 12, 0.03, 16), (stepLimit / 25, 10, 0.006, 12) };
        foreach (var (range, periods, offsets, offsetTries) in tries)
        {
            double pBefore = p, tBefore = tMid;
            for (int k = -periods; k <= periods; k++)
            {
                // Period candidates scale the previous stage's best by up to plus or minus range,
                // in periods steps per side.
                double p2 = pBefore * (1 + range * k / (double)periods);
                for (int t = -offsetTries; t <= offsetTries; t++)
                {
                    // The middle beat shifts by up to offsets times the period: 12%, then 3%, then
                    // 0.6% in successive stages.
                    double tMid2 = tBefore + pBefore * offsets * t / offsetTries;
                    double sum = GridSum(s, from, n, tMid2 - kMid * p2, p2);
                    // Only strict improvements over the running best are kept. The result never
                    // sums less energy than the grid left by LockToSections.
                    if (sum > bestScore) { bestScore = sum; p = p2; tMid = tMid2; }
                }
            }
        }
        a = tMid - kMid * p;
    }

    /// <summary>窓ごとに最良位相の強さが平均からどれだけ抜けているかを両隣と足し、
    /// いちばん拍がはっきりした区間の中心を返す。</summary>
    private static double ClearestSection(float[] s, int from, int n, double a, double p, int windowBeats)
    {
        var centers = new List<double>(); var clarity = new List<double>();
        // Phase is probed over plus or minus a sixth of a period in 25 steps.
        double stepLimit = p / 6;
        for (double begin = from; begin + windowBeats * p < n - 2; begin += windowBeats * p)
        {
            double end = begin + windowBeats * p;
            double best = double.MinValue, sum = 0;
            for (int k = -12; k <= 12; k++)
            {
                double sc = GridSum(s, from, n, a + stepLimit * k / 12.0, p, begin, end);
                best = Math.Max(best, sc); sum += sc;
            }
            // Clarity is how far the best shift stands above the mean of all 25. A window with a
            // sharp beat stands out; a flat one does not.
            centers.Add((begin + end) / 2); clarity.Add(best - sum / 25);
        }
        if (centers.Count == 0) return (from + n) / 2.0;
        int bestIndex = 0; double bestSum = double.MinValue;
        for (int i = 0; i < centers.Count; i++)
        {
            // Neighbouring windows are added, so one isolated clear window loses to a run of clear
            // ones.
            double v = clarity[i] + (i > 0 ? clarity[i - 1] : 0) + (i + 1 < centers.Count ? clarity[i + 1] : 0);
            if (v > bestSum) { bestSum = v; bestIndex = i; }
        }
        return centers[bestIndex];
    }

    /// <summary>いちばん拍がはっきりした区間から範囲を広げながら、窓ごとの位相のずれを重み付きの直線に当て、
    /// 格子の位相と周期をそれに寄せる。</summary>
    private static void LockToSections(float[] s, int from, int n, ref double a, ref double p)
    {
        double clear = ClearestSection(s, from, n, a, p, 16);
        var spots = new List<double>(); var offs = new List<double>(); var tops = new List<double>();
        const int windowBeats = 16;
        // At first only windows within 24 beats of the clearest section are used. halfRange is the
        // distance from that section to the farther end of the span.
        double bestShare = 24 * p; double halfRange = System.Math.Max(clear - from, n - clear);
        for (int pass = 0; pass < 14; pass++)
        {
            spots.Clear(); offs.Clear(); tops.Clear();
            double stepLimit = p / 6;
            // At least 8 steps per side, with steps of at most 0.25 frame over plus or minus a
            // sixth of a period.
            int wide = System.Math.Max(8, (int)System.Math.Ceiling(stepLimit / (0.25 / 1.0)));
            for (double begin = from; begin + windowBeats * p < n - 2; begin += windowBeats * p)
            {
                double end = begin + windowBeats * p;
                // Windows whose centre lies farther than bestShare from the clearest section are
                // skipped in this pass.
                if (System.Math.Abs((begin + end) / 2 - clear) > bestShare) continue;
                double best = double.MinValue, bestStep = 0;
                for (int k = -wide; k <= wide; k++)
                {
                    double step = stepLimit * k / wide;
                    double sc = GridSum(s, from, n, a + step, p, begin, end);
                    if (sc > best) { best = sc; bestStep = step; }
                }
                spots.Add((begin + end) / 2 - clear); offs.Add(bestStep); tops.Add(best);
            }
            // With fewer than three windows no line can be trusted. The range doubles, or the
            // method gives up once it already covers everything.
            if (spots.Count < 3) { if (bestShare >= halfRange) return; bestShare *= 2; continue; }
            var topSort = new List<double>(tops); topSort.Sort();
            // Windows scoring under 30% of the median best score are left out of the line fit.
            double cut = topSort[topSort.Count / 2] * 0.3;
            var ok = new bool[spots.Count];
            for (int i = 0; i < spots.Count; i++) ok[i] = tops[i] >= cut;
            double c0 = 0, c1 = 0;
            for (int round = 0; round < 3; round++)
            {
                if (!WeightedLine(spots, offs, tops, ok, out c0, out c1)) return;
                var resid = new List<double>();
                for (int i = 0; i < spots.Count; i++) if (ok[i]) resid.Add(System.Math.Abs(offs[i] - (c0 + c1 * spots[i])));
                resid.Sort(); double med = resid.Count > 0 ? resid[resid.Count / 2] : 0;
                // Residual cut of 4.4478 times the median, but never below 1 frame, so tight fits
                // do not reject every window.
                double rcut = System.Math.Max(1.0, 4.4478 * med);
                for (int i = 0; i < spots.Count; i++) if (ok[i] && System.Math.Abs(offs[i] - (c0 + c1 * spots[i])) > rcut) ok[i] = false;
            }
            double mid0 = a + System.Math.Round((clear - a) / p) * p;
            double steps = System.Math.Round((clear - a) / p);
            // c1 scales the period, and c0 plus the slope term shifts the beat nearest the
            // clearest section. The phase is then rebuilt from that beat with the new period.
            double p2 = p * (1 + c1), mid2 = mid0 + c0 + c1 * (mid0 - clear);
            a = mid2 - steps * p2; p = p2;
            // Estimated shift at either end of the span caused by the fitted slope, in frames.
            double drift = System.Math.Abs(c1) * (n - from) / 2;
            bool last = bestShare >= halfRange;
            // Stops only after the full range is in use and the last correction was small: under
            // 0.1 frame of shift and 0.2 frame of drift.
            if (last && System.Math.Abs(c0) < 0.1 && drift < 0.2) break;
            // The range keeps doubling, but never past halfRange plus one window.
            if (!last) bestShare = System.Math.Min(bestShare * 2, halfRange + windowBeats * p);
        }
    }

    /// <summary>窓ごとの位相・合いを重み付きの直線に当てたときの c0（mid の位相補正）と c1（周期の倍率）。</summary>
    private static bool WeightedLine(List<double> x, List<double> y, List<double> w, bool[] use, out double c0, out double c1)
    {
        double sw = 0, swx = 0, swy = 0, swxx = 0, swxy = 0;
        for (int i = 0; i < x.Count; i++)
        {
            if (!use[i]) continue;
            // Negative weights are treated as zero.
            double weight = System.Math.Max(0, w[i]);
            sw += weight; swx += weight * x[i]; swy += weight * y[i];
            swxx += weight * x[i] * x[i]; swxy += weight * x[i] * y[i];
        }
        c0 = c1 = 0;
        if (sw <= 1e-12) return false;
        double mx = swx / sw, my = swy / sw, vxx = swxx / sw - mx * mx;
        // When all x values coincide, the fit is a flat line at the weighted mean.
        if (vxx <= 1e-12) { c0 = my; return true; }
        c1 = (swxy / sw - mx * my) / vxx;
        c0 = my - c1 * mx; return true;
    }

    /// <summary>16 拍ごとの窓で最良の位相のずれを求め、その散らばり（std）と、
    /// 3 窓移動平均の振れ幅（drift）を返す。</summary>
    private static void LocalStability(float[] s, int from, int n, double phase, double period, double firstStable,
        out double std, out double drift)
    {
        var mids = new List<double>(); var scores = new List<double>();
        // Windows start at the first stable beat when it lies after from, so an unsteady intro
        // does not count against the grid.
        double baseFrom = System.Math.Max(from, firstStable);
        double stepLimit = period / 6;
        // At least 8 steps per side, with steps of at most 0.25 frame over plus or minus a sixth
        // of a period.
        int wide = System.Math.Max(8, (int)System.Math.Ceiling(stepLimit / (0.25 / 1.0)));
        for (double begin = baseFrom; begin + 16 * period < n - 2; begin += 16 * period)
        {
            double end = begin + 16 * period;
            double best = double.MinValue, bestStep = 0;
            for (int k = -wide; k <= wide; k++)
            {
                double step = stepLimit * k / wide;
                double sc = GridSum(s, from, n, phase + step, period, begin, end);
                if (sc > best) { best = sc; bestStep = step; }
            }
            mids.Add(bestStep); scores.Add(best);
        }
        std = 0; drift = 0;
        if (mids.Count == 0) return;
        var sorted = new List<double>(scores); sorted.Sort();
        // Windows below 30% of the median best score are ignored, as in LockToSections.
        double cut = sorted[sorted.Count / 2] * 0.3;
        double sum = 0; int count = 0;
        var strongMids = new List<double>();
        for (int i = 0; i < mids.Count; i++)
        {
            if (scores[i] < cut) continue;
            sum += mids[i] * mids[i]; count++; strongMids.Add(mids[i]);
        }
        if (count == 0) return;
        // RMS about zero rather than about the mean, so a grid that is constantly early or late
        // also gets a large std.
        std = System.Math.Sqrt(sum / count);
        if (strongMids.Count >= 3)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            // Three-window moving average over the kept offsets. Drift is its range, so steady
            // creep counts and single-window jitter is damped.
            for (int i = 1; i + 1 < strongMids.Count; i++)
            {
                double smoothed = (strongMids[i - 1] + strongMids[i] + strongMids[i + 1]) / 3;
                lo = System.Math.Min(lo, smoothed); hi = System.Math.Max(hi, smoothed);
            }
            drift = hi - lo;
        }
    }

    /// <summary>(k[i], beats[i]) のうち inlier のものを最小二乗で直線に当てる。</summary>
    private static bool FitLine(List<double> beats, long[] k, bool[] inlier, out double a, out double p)
    {
        double swx = 0, swy = 0, swxx = 0, swxy = 0;
        int count = 0;
        for (int i = 0; i < beats.Count; i++)
        {
            if (!inlier[i]) continue;
            double x = k[i], y = beats[i];
            swx += x; swy += y; swxx += x * x; swxy += x * y; count++;
        }
        a = p = 0;
        // At least four points and a non-singular system are required.
        if (count < 4) return false;
        double det = count * swxx - swx * swx;
        if (Math.Abs(det) < 1e-9) return false;
        p = (count * swxy - swx * swy) / det;
        a = (swy - p * swx) / count;
        // A non-positive slope would mean beats go backwards and is reported as failure.
        return p > 0;
    }

    private List<double> TrackBeats(float[] o, int from, int n, double period)
    {
        int N = n - from;
        // N frames starting at from. The buffers are only reallocated when N grows.
        if (dpScore == null || dpScore.Length < N) { dpScore = new double[N]; dpBack = new int[N]; }
        double[] score = dpScore; int[] back = dpBack;
        // Predecessors lie between half and double the period back. Example: period 100 gives lags
        // 50 to 200.
        int lagMin = Math.Max(1, (int)Math.Round(period / 2));
        int lagMax = (int)Math.Round(period * 2);
        var penalty = new double[lagMax + 1];
        for (int lag = lagMin; lag <= lagMax; lag++)
        {
            double v = Math.Log((double)lag / period);
            // Log-squared penalty on the ratio of lag to period. Example: 1.1 × period costs 0.91,
            // and 2 × period costs 48.
            penalty[lag] = -100 * v * v;
        }
        for (int f = 0; f < N; f++)
        {
            double best = 0; int bestLag = -1;
            int lo = f - lagMax, hi = f - lagMin;
            for (int prev = Math.Max(0, lo); prev <= hi; prev++)
            {
                // On the first predecessor bestLag is still -1, so that predecessor is always
                // taken before comparisons start.
                double cand = score[prev] + penalty[f - prev];
                if (bestLag < 0 || cand > best) { best = cand; bestLag = prev; }
            }
            // A chain whose best total is not positive is not extended, so the frame starts fresh
            // with only its own onset.
            score[f] = o[from + f] + (bestLag >= 0 ? Math.Max(0, best) : 0);
            // -1 marks the start of a chain, where backtracking stops.
            back[f] = bestLag >= 0 && best > 0 ? bestLag : -1;
        }
        int end = N - 1; double bestEnd = double.MinValue;
        // The chain ends at the highest cumulative score within the last period of frames.
        for (int f = Math.Max(0, N - (int)Math.Round(period)); f < N; f++)
            if (score[f] > bestEnd) { bestEnd = score[f]; end = f; }
        var result = new List<double>();
        int at = end;
        while (at >= 0)
        {
            // Beat times are made absolute by adding from and refined to sub-frame accuracy.
            result.Add(RefinePeak(o, from + at));
            if (back[at] < 0) break;
            at = back[at];
        }
        result.Reverse();
        return result;
    }

    /// <summary>3 点放物線の補間で峰のフレーム位置を ±0.5 フレームに詰める。</summary>
    private static double RefinePeak(float[] o, int i)
    {
        if (i <= 0 || i >= o.Length - 1) return i;
        double a = o[i - 1], b = o[i], c = o[i + 1];
        double denom = a - 2 * b + c;
        // Only a true local maximum is refined. Example: values 1, 3, 2 give 0.5 × (1 - 2) / (-3)
        // ≈ 0.17, so the peak is at i + 0.17.
        if (b < a || b < c || Math.Abs(denom) < 1e-12) return i;
        return i + Math.Clamp(0.5 * (a - c) / denom, -0.5, 0.5);
    }

    private static double PeakNear(float[] o, double t, int radius)
    {
        // Rounds the time and takes the largest value within the radius. Negative values read as
        // 0.
        int c = (int)Math.Round(t);
        double best = 0;
        for (int f = c - radius; f <= c + radius; f++)
            if (f >= 0 && f < o.Length && o[f] > best) best = o[f];
        return best;
    }

    // ─────────────────────────── 拍子推定 ───────────────────────────

    private void AnalyzeMeter(float[] o, float[] lo, double phase, double period,
        long kFirst, int beatCount, double frameRate,
        out int meter, out int downPhase, out float meterConf, out float downConf,
        System.Text.StringBuilder detail)
    {
        var bass = new double[beatCount];
        var bodyAt = new double[beatCount];
        var chr = new double[beatCount * 12]; // 格子 1 区画ごとのクロマ
        var jump = new double[beatCount];
        // Peaks are searched within an eighth of a period each side: 12 frames for a 100-frame
        // period.
        int half = Math.Max(1, (int)Math.Round(period / 8));
        var ch = chroma.Items; var ct = chromaTime.Items; int ctCount = chromaTime.Count;
        int pos = 0;
        for (int i = 0; i < beatCount; i++)
        {
            double t = phase + (kFirst + i) * period;
            bass[i] = PeakNear(lo, t, half);
            bodyAt[i] = PeakNear(o, t, half);
            // 拍の頭から次の拍までのクロマを平均する
            double onsetSec = (t + OnsetLatencyFrames(frameRate)) / frameRate;
            // Each beat averages the chroma frames timed from the beat (plus onset latency) up to
            // one period later. chromaTime is compared in seconds.
            double barEndSec = onsetSec + period / frameRate;
            while (pos < ctCount && ct[pos] < onsetSec) pos++;
            // pos only moves forward, and beat times only increase, so each beat's search starts
            // where the previous one began.
            int cursor = pos, count = 0;
            while (cursor < ctCount && ct[cursor] < barEndSec)
            {
                for (int pc = 0; pc < 12; pc++) chr[i * 12 + pc] += ch[cursor * 12 + pc];
                cursor++; count++;
            }
            // A beat with no chroma frame keeps a zero vector. Cosine then returns 1, so no jump
            // is recorded there.
            if (count > 0) for (int pc = 0; pc < 12; pc++) chr[i * 12 + pc] /= count;
        }
        // jump[0] stays 0. The scoring loops below start at beat 1.
        for (int i = 1; i < beatCount; i++)
            jump[i] = 1 - Cosine(chr, i - 1, i);
        // Z-scores put the chroma jump and bass peak on one scale before the 0.6 weight is
        // applied.
        ZScore(bass); ZScore(jump); ZScore(bodyAt);

        // 拍のずれ 1〜8 ごとのクロマの平均類似度
        var sym = new double[9];
        // Average chroma similarity between beats 1 to 8 apart. Lags at the bar length should
        // repeat harmony more than others.
        for (int lag = 1; lag <= 8; lag++)
        {
            double sum = 0; int count = 0;
            for (int i = 0; i + lag < beatCount; i++) { sum += Cosine(chr, i, i + lag); count++; }
            sym[lag] = count > 0 ? sum / count : 0;
        }
        double symMean = 0; for (int lag = 1; lag <= 8; lag++) symMean += sym[lag]; symMean /= 8;
        double symStd = 0; for (int lag = 1; lag <= 8; lag++) symStd += (sym[lag] - symMean) * (sym[lag] - symMean);
        // The small constant keeps the division finite when every lag has the same similarity.
        symStd = Math.Sqrt(symStd / 8) + 1e-9;

        double bestMeter = double.MinValue, bestOther = double.MinValue;
        meter = 4; downPhase = 0; downConf = 0;
        var perMeter = new Dictionary<int, (double Score, int Phase, double Confidence)>();
        foreach (int mt in new[] { 3, 4 })
        {
            double meterBest = double.MinValue, meterOther = double.MinValue; int meterPh = 0;
            for (int b = 0; b < mt; b++)
            {
                double subj = 0, out0 = 0; int ns = 0, no = 0;
                for (int i = 1; i < beatCount; i++)
                {
                    double surprise = jump[i] + 0.6 * bass[i];
                    // Phase b collects beats whose index modulo the meter is b. The downbeat phase
                    // should gather the largest chord changes and bass hits.
                    if (i % mt == b) { subj += surprise; ns++; } else { out0 += surprise; no++; }
                }
                double z = (ns > 0 ? subj / ns : 0) - (no > 0 ? out0 / no : 0);
                if (z > meterBest) { meterOther = meterBest; meterBest = z; meterPh = b; }
                else if (z > meterOther) meterOther = z;
            }
            // How much chroma repeats at one and two bars above the average over lags 1 to 8, in
            // units of twice the spread.
            double es = (sym[mt] - symMean + (sym[2 * mt] - symMean)) / (2 * symStd);
            double total = meterBest + 0.5 * es;
            // Relative margin of the best phase over the runner-up. Example: 1.0 and 0.6 give 0.4.
            // A non-positive best gives 0.
            double conf = meterBest > 0 ? Math.Clamp((meterBest - meterOther) / meterBest, 0, 1) : 0;
            perMeter[mt] = (total, meterPh, conf);
            detail.Append($"m{mt}: D={meterBest:F3} ph={meterPh} per={es:F2} total={total:F3}; ");
        }
        var m3 = perMeter[3]; var m4 = perMeter[4];
        // Triple meter must beat 4 by more than 0.1, so ties and close calls go to 4.
        if (m3.Score > m4.Score + 0.1)
        { meter = 3; bestMeter = m3.Score; bestOther = m4.Score; downPhase = m3.Phase; downConf = (float)m3.Confidence; }
        else
        { meter = 4; bestMeter = m4.Score; bestOther = m3.Score; downPhase = m4.Phase; downConf = (float)m4.Confidence; }
        // Margin of the chosen meter over the other, relative to its own magnitude and clamped to
        // [0, 1].
        meterConf = (float)Math.Clamp((bestMeter - bestOther) / (Math.Abs(bestMeter) + 1e-9), 0, 1);
    }

    private static double OnsetLatencyFrames(double frameRate) => OnsetLatencySeconds * frameRate;

    private static double Cosine(double[] v, int a, int b)
    {
        double dot = 0, na = 0, nb = 0;
        for (int i = 0; i < 12; i++)
        {
            double x = v[a * 12 + i], y = v[b * 12 + i];
            dot += x * y; na += x * x; nb += y * y;
        }
        // Treats a zero or near-zero vector as identical to any other, so missing chroma reads as
        // no change.
        if (na <= 1e-12 || nb <= 1e-12) return 1;
        return dot / Math.Sqrt(na * nb);
    }

    private static void ZScore(double[] v)
    {
        double sum = 0; foreach (double x in v) sum += x;
        double mean = sum / v.Length; double sq = 0;
        foreach (double x in v) sq += (x - mean) * (x - mean);
        double std = Math.Sqrt(sq / v.Length);
        // Uses the population standard deviation. A constant input becomes all zeros.
        for (int i = 0; i < v.Length; i++) v[i] = std > 1e-9 ? (v[i] - mean) / std : 0;
    }

    private static double Percentile(float[] v, int n, double q)
    {
        const int Bins = 1024;
        Span<int> hist = stackalloc int[Bins]; hist.Clear();
        // Values are binned on a 0 to 1 scale. Anything outside lands in the first or last bin.
        for (int i = 0; i < n; i++) hist[Math.Clamp((int)(v[i] * (Bins - 1)), 0, Bins - 1)]++;
        int target = (int)(n * q), acc = 0;
        // Returns the centre of the first bin where the cumulative count reaches n × q. Example: n
        // = 4000 and q = 0.75 give a target of 3000.
        for (int b = 0; b < Bins; b++) { acc += hist[b]; if (acc >= target) return (b + 0.5) / (Bins - 1); }
        return 1;
    }

    private static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        // In-place bit-reversal permutation. The length must be a power of two.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        // Butterfly passes for sizes 2, 4, …, n with the forward (negative) exponent and no
        // scaling.
        for (int len = 2; len <= n; len <<= 1)
        {
            double angle = -2 * Math.PI / len;
            double wStepRe = Math.Cos(angle), wStepIm = Math.Sin(angle);
            for (int s = 0; s < n; s += len)
            {
                double wr = 1, wi = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = s + k, b = s + k + len / 2;
                    // Each twiddle comes from the previous one by complex multiplication, so
                    // rounding error builds up along a pass.
                    double xr = re[b] * wr - im[b] * wi, xi = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - xr; im[b] = im[a] - xi;
                    re[a] += xr; im[a] += xi;
                    double next = wr * wStepRe - wi * wStepIm;
                    wi = wr * wStepIm + wi * wStepRe;
                    wr = next;
                }
            }
        }
    }
}
