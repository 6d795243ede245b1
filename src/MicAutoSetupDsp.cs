/*
 * Pure static helpers that turn interleaved float samples on an int16 scale (full scale 32767)
 * into the measurements and test renders used by mic auto setup. The channel helpers first reduce
 * input to mono or single-channel arrays. FrameRmsDb, FramePeakDb and BandFrameDb then cut those
 * arrays into 10 ms frames. VoicedMask, Select, AverageSpectrum, PitchTrack and PeakFrequency
 * share those frame indices, so their masks must come from the same signal and sample rate.
 * Percentile reduces frame levels to statistics, Fft backs the spectrum routines, and RenderStrip
 * pushes mono audio through a fresh ChannelStrip block by block.
 */
using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// 自動セットアップの計測・DSP補助。WinUI に依存しない純粋関数。
/// </summary>
public static class MicAutoSetupDsp
{
    /// <summary>
    /// 解析フレーム（10ms）のサンプル数。
    /// </summary>
    public static int FrameLength(int sampleRate)
    {
        // Rounds sampleRate / 100, so 48000 gives 480 samples and 44100 gives 441. Rates so low
        // that the result rounds to 0 are raised to 1, which keeps later divisions by the frame
        // length from dividing by zero.
        return Math.Max(1, (int)Math.Round(sampleRate / 100.0));
    }

    /// <summary>ステレオ・マルチチャンネルを平均して混ぜたモノ。</summary>
    public static float[] Mono(float[] interleaved, int frames, int channels)
    {
        var m = new float[Math.Max(0, frames)];
        // Single-channel input is copied directly; if interleaved is shorter than frames, the tail
        // of m stays zero.
        if (channels <= 1)
        {
            Array.Copy(interleaved, m, Math.Min(frames, interleaved.Length));
            return m;
        }
        // Multi-channel input must hold at least frames * channels samples. Each output frame is
        // the plain mean, so stereo L=1000, R=-200 gives 400.
        float inv = 1f / channels;
        for (int f = 0; f < frames; f++)
        {
            float s = 0;
            int b = f * channels;
            for (int c = 0; c < channels; c++)
            {
                s += interleaved[b + c];
            }
            m[f] = s * inv;
        }
        return m;
    }

    /// <summary>指定チャンネルだけ取り出す。</summary>
    public static float[] Channel(float[] interleaved, int frames, int channels, int channel)
    {
        var m = new float[Math.Max(0, frames)];
        // channel must lie in 0..channels-1 and interleaved must hold frames * channels samples;
        // neither is range checked.
        for (int f = 0; f < frames; f++)
        {
            m[f] = interleaved[f * channels + channel];
        }
        return m;
    }

    /// <summary>
    /// Joins the parts end to end, in argument order, into one new array; an empty argument list
    /// gives an empty array.
    /// </summary>
    public static float[] Concat(params float[][] parts)
    {
        int n = 0;
        foreach (var p in parts) n += p.Length;
        var r = new float[n];
        int o = 0;
        foreach (var p in parts)
        {
            Array.Copy(p, 0, r, o, p.Length);
            o += p.Length;
        }
        return r;
    }

    /// <summary>
    /// Returns a new array and leaves x unchanged.
    /// </summary>
    public static float[] Scale(float[] x, float gain)
    {
        var r = new float[x.Length];
        for (int i = 0; i < x.Length; i++)
        {
            r[i] = x[i] * gain;
        }
        return r;
    }

    /// <summary>
    /// dB 値の下限。無音のフレームはこの値に張り付く（-inf にしない）。
    /// </summary>
    public const double FloorDb = -120.0;

    /// <summary>平均二乗値を int16 フルスケール（32767）基準の dBFS にする。</summary>
    public static double PowerToDb(double meanSquare)
    {
        // Zero power, which is digital silence, returns FloorDb directly so Log10 never sees 0.
        if (meanSquare <= 0d) return FloorDb;
        // The reference is 32767 squared, so a mean square of 32767² gives 0 dB and one of 327.67²
        // gives -40 dB; anything below -120 is clamped.
        return Math.Max(FloorDb, 10.0 * Math.Log10(meanSquare / (32767.0 * 32767.0)));
    }

    /// <summary>フレームごとの RMS（dBFS）。</summary>
    public static double[] FrameRmsDb(float[] x, int sampleRate)
    {
        int frame = FrameLength(sampleRate);
        // Only whole frames are measured: 1000 samples at 48 kHz give 2 frames and the last 40
        // samples are ignored. Frame i covers samples i * frame up to i * frame + frame - 1.
        int count = x.Length / frame;
        var db = new double[count];
        for (int i = 0; i < count; i++)
        {
            double sum = 0;
            int start = i * frame;
            for (int j = 0; j < frame; j++)
            {
                double v = x[start + j];
                sum += v * v;
            }
            db[i] = PowerToDb(sum / frame);
        }
        return db;
    }

    /// <summary>フレームごとのピーク（dBFS）。</summary>
    public static double[] FramePeakDb(float[] x, int sampleRate)
    {
        int frame = FrameLength(sampleRate);
        int count = x.Length / frame;
        var db = new double[count];
        for (int i = 0; i < count; i++)
        {
            float peak = 0f;
            int start = i * frame;
            for (int j = 0; j < frame; j++)
            {
                float v = Math.Abs(x[start + j]);
                if (v > peak) peak = v;
            }
            // Peak uses 20·log10 of amplitude, so 32767 gives 0 dB and 3276.7 gives -20 dB; a
            // silent frame gets FloorDb.
            db[i] = peak <= 0f ? FloorDb : Math.Max(FloorDb, 20.0 * Math.Log10(peak / 32767.0));
        }
        return db;
    }

    /// <summary>フレーム dB を前後 windowFrames/2 フレームのパワー平均で均した短時間レベル。</summary>
    public static double[] ShortTermDb(double[] frameDb, int windowFrames = 40)
    {
        // Averaging happens in linear power, not in dB. Each dB value is turned back into power
        // and accumulated in a prefix sum, so every window mean costs two lookups.
        int n = frameDb.Length;
        var prefix = new double[n + 1];
        for (int i = 0; i < n; i++)
        {
            prefix[i + 1] = prefix[i] + Math.Pow(10.0, frameDb[i] / 10.0);
        }
        var result = new double[n];
        int half = windowFrames / 2;
        for (int i = 0; i < n; i++)
        {
            // The window runs from frame i - half to i + half - 1, clipped at both ends. With the
            // default 40 that is 20 frames before i, i itself and 19 after (about 400 ms), and
            // fewer near the edges.
            int lo = Math.Max(0, i - half);
            int hi = Math.Min(n, i + half);
            double mean = (prefix[hi] - prefix[lo]) / Math.Max(1, hi - lo);
            result[i] = mean <= 0d ? FloorDb : Math.Max(FloorDb, 10.0 * Math.Log10(mean));
        }
        return result;
    }

    /// <summary>床 + margin を超えるフレームが minRun 以上続いた区間を有声とするマスク。</summary>
    public static bool[] VoicedMask(double[] frameDb, double floorDb, double marginDb = 12, int minRun = 5)
    {
        int n = frameDb.Length;
        var mask = new bool[n];
        int i = 0;
        while (i < n)
        {
            if (frameDb[i] <= floorDb + marginDb)
            {
                i++;
                continue;
            }
            // A frame counts only when strictly above floorDb + marginDb. With floor -60 and
            // margin 12 the threshold is -48, and a 4-frame (40 ms) run stays false because it is
            // shorter than minRun 5.
            int end = i;
            while (end < n && frameDb[end] > floorDb + marginDb) end++;
            if (end - i >= minRun)
            {
                for (int k = i; k < end; k++) mask[k] = true;
            }
            // Jumping to end examines each run once, keeping the scan linear in n.
            i = end;
        }
        return mask;
    }

    /// <summary>床 + margin を超える区間のうち、maxRun フレーム以下で終わる短い区間の数。</summary>
    public static int ShortBurstCount(double[] frameDb, double floorDb, double marginDb = 10, int maxRun = 4)
    {
        int bursts = 0;
        int i = 0;
        int n = frameDb.Length;
        while (i < n)
        {
            if (frameDb[i] <= floorDb + marginDb)
            {
                i++;
                continue;
            }
            int end = i;
            while (end < n && frameDb[end] > floorDb + marginDb) end++;
            // Runs of at most maxRun frames count as one burst each and longer runs are ignored,
            // the opposite of VoicedMask, which keeps only runs of at least minRun.
            if (end - i <= maxRun) bursts++;
            i = end;
        }
        return bursts;
    }

    public static int Count(bool[] mask)
    {
        int n = 0;
        foreach (var m in mask)
        {
            if (m) n++;
        }
        return n;
    }

    /// <summary>
    /// Keeps the values whose mask entry is true, in order; when the lengths differ, the extra
    /// entries of the longer array are ignored.
    /// </summary>
    public static List<double> Select(double[] values, bool[] mask)
    {
        var r = new List<double>();
        int n = Math.Min(values.Length, mask.Length);
        for (int i = 0; i < n; i++)
        {
            if (mask[i]) r.Add(values[i]);
        }
        return r;
    }

    /// <summary>線形補間のパーセンタイル（p は 0〜100）。空なら NaN。</summary>
    public static double Percentile(IReadOnlyList<double> values, double p)
    {
        if (values.Count == 0) return double.NaN;
        // Values are copied before sorting, so the caller's list keeps its order.
        var sorted = new double[values.Count];
        for (int i = 0; i < sorted.Length; i++) sorted[i] = values[i];
        Array.Sort(sorted);
        // p is clamped, then mapped to a fractional index. For {10, 20, 30, 40} and p = 50, pos =
        // 1.5, so the result is 25, halfway between 20 and 30. A single value returns itself for
        // any p.
        double pos = Math.Clamp(p, 0.0, 100.0) / 100.0 * (sorted.Length - 1);
        int lo = (int)Math.Floor(pos);
        int hi = Math.Min(sorted.Length - 1, lo + 1);
        double t = pos - lo;
        return sorted[lo] * (1.0 - t) + sorted[hi] * t;
    }

    public static double Median(IReadOnlyList<double> values) => Percentile(values, 50);

    /// <summary>チャンネルごとに、level 以上が minRun サンプル続いたクリップの回数。</summary>
    public static int CountClipRuns(float[] interleaved, int frames, int channels,
        float level = 32700f, int minRun = 3)
    {
        int runs = 0;
        for (int c = 0; c < channels; c++)
        {
            int run = 0;
            for (int f = 0; f < frames; f++)
            {
                // Each channel is scanned on its own; run resets at the start of every channel and
                // at any sample below level.
                if (Math.Abs(interleaved[f * channels + c]) >= level)
                {
                    run++;
                    // A run is counted once, when it reaches minRun samples, so a run of 10
                    // clipped samples with minRun 3 adds one, not eight.
                    if (run == minRun) runs++;
                }
                else
                {
                    run = 0;
                }
            }
        }
        return runs;
    }

    /// <summary>
    /// In-place iterative radix-2 forward FFT, with a negative exponent and no 1/n scaling.
    /// re.Length must be a power of two and im must have the same length; on return they hold the
    /// complex spectrum.
    /// </summary>
    public static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        // The first pass reorders elements into bit-reversed index order. j tracks the bit
        // reversal of i by carrying from the top bit down, and the i < j test swaps each pair only
        // once.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1)
            {
                j ^= bit;
            }
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        // Butterfly stages double len from 2 up to n. Within a block the twiddle cr + i·ci starts
        // at 1 and is rotated by wr + i·wi each step, avoiding a Cos/Sin call per butterfly.
        for (int len = 2; len <= n; len <<= 1)
        {
            double ang = -2 * Math.PI / len;
            double wr = Math.Cos(ang), wi = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    double tr = re[b] * cr - im[b] * ci;
                    double ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                    double nr = cr * wr - ci * wi;
                    ci = cr * wi + ci * wr; cr = nr;
                }
            }
        }
    }

    /// <summary>
    /// Returns the smallest power of two not below n: 480 gives 512, and any n of 1 or less gives
    /// 1.
    /// </summary>
    public static int NextPow2(int n)
    {
        int p = 1;
        while (p < n) p <<= 1;
        return p;
    }

    /// <summary>
    /// オーバーラップ 50% の Hann 窓付きスライスの平均パワースペクトル。
    /// mask が与えられた場合は、フレームの過半数が有声のスライスだけを対象にする。
    /// </summary>
    public static double[] AverageSpectrum(float[] x, int sampleRate, bool[]? mask, out int count, int fftSize = 0)
    {
        // The default FFT size is 4096 up to 50 kHz and 8192 above, about 85 ms at 48 kHz. A
        // caller-supplied fftSize must be a power of two because Fft requires it.
        int n = fftSize > 0 ? fftSize : (sampleRate <= 50000 ? 4096 : 8192);
        int hop = n / 2;
        int frame = FrameLength(sampleRate);
        var spec = new double[n / 2 + 1];
        var buf = new double[n]; var im = new double[n];
        var win = new double[n];
        // Periodic Hann window (divided by n, not n - 1). Slices step by hop = n/2, so consecutive
        // slices overlap by half.
        for (int i = 0; i < n; i++) win[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n);
        count = 0;
        for (int start = 0; start + n <= x.Length; start += hop)
        {
            if (mask != null)
            {
                // A slice maps onto mask frames first to last - 1 by integer division. At 48 kHz
                // with n 4096 and frame 480, the slice at start 0 covers frames 0 to 7 and is used
                // only if at least 4 of them are voiced.
                int first = start / frame;
                int last = Math.Min(mask.Length, (start + n) / frame);
                int voiced = 0, slots = 0;
                for (int i = first; i < last; i++) { slots++; if (mask[i]) voiced++; }
                // Slices lying wholly beyond the mask have slots 0 and are skipped.
                if (slots == 0 || voiced * 2 < slots) continue;
            }
            Array.Clear(im, 0, im.Length);
            for (int i = 0; i < n; i++) buf[i] = x[start + i] * win[i];
            Fft(buf, im);
            // Only bins 0 to n/2 are kept, with bin k at k * sampleRate / n Hz. Powers are summed
            // here and divided by count afterwards.
            for (int k = 0; k <= n / 2; k++)
            {
                spec[k] += buf[k] * buf[k] + im[k] * im[k];
            }
            count++;
        }
        // If no slice was usable, count stays 0 and every bin is returned as 0.
        if (count > 0) for (int k = 0; k < spec.Length; k++) spec[k] /= count;
        return spec;
    }

    /// <summary>パワースペクトルの [loHz, hiHz) の合計を dB で返す（直流ビンは除く）。</summary>
    public static double BandPowerDb(double[] spectrum, int sampleRate, double loHz, double hiHz)
    {
        // The FFT size is recovered from the one-sided spectrum length, so 2049 bins give 4096,
        // and each bin is 11.72 Hz wide at 48 kHz.
        int fftSize = (spectrum.Length - 1) * 2;
        double sum = 0;
        for (int k = 1; k < spectrum.Length; k++)
        {
            double f = k * (double)sampleRate / fftSize;
            if (f >= loHz && f < hiHz) sum += spectrum[k];
        }
        // No normalization is applied, so the level depends on the FFT size and window; only a
        // zero sum maps to FloorDb.
        return sum <= 0d ? FloorDb : 10.0 * Math.Log10(sum);
    }

    public static double[] ThirdOctaveDb(double[] spectrum, int sampleRate)
    {
        var to = new double[ThirdOctaveCenters.Length];
        for (int i = 0; i < to.Length; i++)
        {
            // Band edges are center / 2^(1/6) and center · 2^(1/6), one third of an octave apart,
            // so the 1000 Hz band spans about 891 to 1122 Hz.
            double gain = Math.Pow(2, 1.0 / 6);
            to[i] = BandPowerDb(spectrum, sampleRate, ThirdOctaveCenters[i] / gain,
                ThirdOctaveCenters[i] * gain);
        }
        return to;
    }

    /// <summary>
    /// 21 centres from 100 Hz to 10 kHz; their count fixes the length and order of ThirdOctaveDb's
    /// result.
    /// </summary>
    public static readonly double[] ThirdOctaveCenters =
    {
        100, 125, 160, 200, 250, 315, 400, 500, 630, 800,
        1000, 1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300, 8000, 10000
    };

    /// <summary>
    /// 有声フレームの短時間ピッチ追跡（YIN）。約 12kHz へ間引いてから推定する。
    /// </summary>
    public static List<double> PitchTrack(float[] x, int sampleRate, bool[] mask,
        double minHz = 60, double maxHz = 1000)
    {
        var f0s = new List<double>();
        // The decimation factor is the integer sampleRate / 12000. 48 kHz gives 4 and a 12 kHz
        // working rate, 44.1 kHz gives 3 and 14.7 kHz, and rates under 24 kHz are not decimated.
        // Each decimated sample is the mean of dec inputs.
        int dec = Math.Max(1, sampleRate / 12000);
        int rate = sampleRate / dec;
        var dec_ = new double[x.Length / dec];
        for (int i = 0; i < dec_.Length; i++)
        {
            double s = 0;
            for (int j = 0; j < dec; j++) s += x[i * dec + j];
            dec_[i] = s / dec;
        }
        // At 12 kHz this gives a 480-sample (40 ms) window, lags 12 to 200 (1000 Hz down to 60 Hz)
        // and a 240-sample (20 ms) hop.
        int win = (int)Math.Round(0.04 * rate);
        int minLag = Math.Max(2, (int)(rate / maxHz));
        int maxLag = (int)Math.Ceiling(rate / minHz);
        int stride = (int)Math.Round(0.02 * rate);
        int frame = FrameLength(sampleRate);
        var yin = new double[maxLag + 2];
        var cmnd = new double[maxLag + 2];
        // The bound keeps start + j + lag inside dec_ for lags up to maxLag + 1, which the
        // interpolation step may read.
        for (int start = 0; start + win + maxLag + 1 < dec_.Length; start += stride)
        {
            // The window centre is converted back to an original-rate sample and then to a 10 ms
            // frame index, so only windows centred on a voiced frame are analysed.
            int fi = (start + win / 2) * dec / frame;
            if (fi >= mask.Length || !mask[fi]) continue;
            // Difference function: the squared difference between the window and itself shifted by
            // lag.
            for (int lag = 1; lag <= maxLag + 1; lag++)
            {
                double d = 0;
                for (int j = 0; j < win; j++)
                {
                    double diff = dec_[start + j] - dec_[start + j + lag];
                    d += diff * diff;
                }
                yin[lag] = d;
            }
            double running = 0;
            int best = -1;
            cmnd[0] = 1;
            // Cumulative mean normalized difference: each value is divided by the mean of all
            // values up to its lag, so small lags are not favoured. A zero running sum gives 1.
            for (int lag = 1; lag <= maxLag + 1; lag++)
            {
                running += yin[lag];
                cmnd[lag] = running > 0 ? yin[lag] * lag / running : 1;
            }
            // Picks the first lag in range whose normalized value drops below 0.15, then walks
            // down to the bottom of that dip. If no lag qualifies, the window yields no pitch.
            for (int lag = minLag; lag <= maxLag; lag++)
            {
                if (cmnd[lag] < 0.15)
                {
                    while (lag + 1 <= maxLag && cmnd[lag + 1] < cmnd[lag]) lag++;
                    best = lag;
                    break;
                }
            }
            if (best <= 0) continue;
            double v = best;
            // A parabola through the dip and its two neighbours refines the lag to a fraction; a
            // nearly flat curve (den near 0) keeps the integer lag.
            if (best > 1 && best < maxLag + 1)
            {
                double a = cmnd[best - 1], b = cmnd[best], c2 = cmnd[best + 1];
                double den = a - 2 * b + c2;
                if (Math.Abs(den) > 1e-12) v = best + 0.5 * (a - c2) / den;
            }
            // The period in decimated samples becomes Hz, so a lag of 100 at 12 kHz gives 120 Hz.
            // Results outside minHz..maxHz after interpolation are dropped.
            double f0 = rate / v;
            if (f0 >= minHz && f0 <= maxHz) f0s.Add(f0);
        }
        return f0s;
    }

    /// <summary>HPF + LPF で帯域を切り出した信号のフレームごとの RMS（dBFS）。</summary>
    public static double[] BandFrameDb(float[] x, int sampleRate, double loHz, double hiHz)
    {
        // Q 0.70710678 is 1/√2. New filter states per call make the filters start from rest, and
        // the low-pass corner is capped at 45% of the sample rate (21.6 kHz at 48 kHz).
        var hp = BiquadCoeffs.HighPass(loHz, 0.70710678, sampleRate);
        var lp = BiquadCoeffs.LowPass(Math.Min(hiHz, sampleRate * 0.45), 0.70710678, sampleRate);
        var s1 = new BiquadState(); var s2 = new BiquadState();
        var f = new float[x.Length];
        // Samples pass through the high-pass, then the low-pass. The result is framed like
        // FrameRmsDb, so its frame indices line up with the other level arrays.
        for (int i = 0; i < x.Length; i++) f[i] = s2.Process(s1.Process(x[i], hp), lp);
        return FrameRmsDb(f, sampleRate);
    }

    /// <summary>
    /// 指定フレームごとのスペクトルを合算し、[loHz, hiHz] で前後 2 ビンを含むエネルギーが最大の周波数を返す。
    /// 対象フレームがなければ NaN。
    /// </summary>
    public static double PeakFrequency(float[] x, int sampleRate, bool[] frames,
        double loHz, double hiHz)
    {
        int frame = FrameLength(sampleRate);
        // Each 10 ms frame is zero-padded to the next power of two: 480 samples go into a
        // 512-point FFT, about 93.75 Hz per bin at 48 kHz. That is also the resolution of the
        // returned frequency, since no interpolation follows.
        int fftSize = NextPow2(frame);
        var spec = new double[fftSize / 2 + 1];
        var re = new double[fftSize];
        var im = new double[fftSize];
        int cnt = 0;
        for (int i = 0; i < frames.Length; i++)
        {
            if (!frames[i]) continue;
            int start = i * frame;
            // Frames come in order, so the first one that runs past x ends the loop; every later
            // one would too.
            if (start + frame > x.Length) break;
            Array.Clear(re);
            Array.Clear(im);
            for (int k = 0; k < frame; k++)
            {
                // The Hann window spans the frame length, not the padded size, so the padding
                // stays zero.
                re[k] = x[start + k] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * k / frame));
            }
            Fft(re, im);
            for (int k = 0; k <= fftSize / 2; k++)
            {
                spec[k] += re[k] * re[k] + im[k] * im[k];
            }
            cnt++;
        }
        if (cnt == 0) return double.NaN;
        double best = -1, bestF = double.NaN;
        // Bins 0, 1 and the last two are skipped so the five-bin sum stays in range; hiHz is
        // inclusive here. If no bin falls in the range, NaN is returned even when frames were
        // selected.
        for (int k = 2; k < spec.Length - 2; k++)
        {
            double f = k * (double)sampleRate / fftSize;
            if (f < loHz || f > hiHz) continue;
            double e = spec[k - 2] + spec[k - 1] + spec[k] + spec[k + 1] + spec[k + 2];
            if (e > best) { best = e; bestF = f; }
        }
        return bestF;
    }

    /// <summary>
    /// モノ信号をチャンネルストリップにブロック単位で通して返す。
    /// 処理されなかったブロックは原音のまま。
    /// </summary>
    public static float[] RenderStrip(float[] mono, int sampleRate, int blockFrames,
        ChannelStripParams p)
    {
        // A new ChannelStrip is built per call, so no processing state carries over between
        // renders.
        var strip = new ChannelStrip { SampleRate = sampleRate };
        strip.SetParams(p);
        int b = Math.Max(1, blockFrames);
        var tmp = new float[b];
        var outBuf = new float[mono.Length];
        // The signal is processed in blocks of b samples, with the last block possibly shorter.
        // tmp is reused, and only its first n samples are copied out.
        for (int pos = 0; pos < mono.Length; pos += b)
        {
            int n = Math.Min(b, mono.Length - pos);
            Array.Copy(mono, pos, tmp, 0, n);
            // Process works on tmp in place; when it returns false, the untouched input block is
            // used instead.
            if (!strip.Process(tmp, n, 1))
            {
                Array.Copy(mono, pos, outBuf, pos, n);
            }
            else
            {
                Array.Copy(tmp, 0, outBuf, pos, n);
            }
        }
        return outBuf;
    }
}
