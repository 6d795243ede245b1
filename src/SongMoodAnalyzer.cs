/*
 * Estimates tempo, beat phase, loudness and a rough mood grade from an audio file, and separately
 * builds a band envelope, caching both results per path. AnalyzeFile decodes the file with NAudio
 * and downmixes it to mono. It skips about 12 s of intro, or falls back to the start for short
 * files, and passes at most 40 s to Analyze. Analyze splits the signal into four filtered bands of
 * 10 ms RMS frames and sums their positive rises into an onset curve. EstimateBpm autocorrelates
 * that curve under a tempo prior and then searches for the beat phase. Both caches share one lock
 * and store failed results too, so a path is decoded at most once unless two calls race before
 * either finishes.
 */
using MessagePack;
using NAudio.Wave;
using System.Buffers;
using System.Runtime.InteropServices;

namespace PribeZa;

/// <summary>
/// Offline tempo and tone estimation for imported WAV/MP3/FLAC files. 音源ファイルから
/// テンポ（BPM）とビートの位相、大まかな「曲調」（ゆったり〜激しい）を自動で推定する。
/// DSPで推定できる近似値であり、正確なBPMやビート位置が必要な楽曲では楽譜の明示指定を優先する。
/// </summary>
internal static class SongMoodAnalyzer
{
    /// <summary>
    /// Classify returns Unknown outside this range, and the lag search in EstimateBpm only covers
    /// periods between these two tempos.
    /// </summary>
    public const float MinBpm = 60f;
    public const float MaxBpm = 200f;
    /// <summary>
    /// Every tempo value is quantised to whole frames, so the lag search covers about 30 to 100
    /// frames, that is 200 down to 60 BPM.
    /// </summary>
    private const double FrameSeconds = 0.01;   // 10 ms non-overlapping frames.
    private const double PreferredBpm = 118d;   // Weak tie-breaker at double/half tempo ambiguities.
    private const double SkipSeconds = 12d;     // Skip intros, but not the whole of a short song.
    private const double WindowSeconds = 40d;

    // ファイル解析は「保守的に」：取りこぼし（未判定）は許容するが、誤判定・誤BPMは渡さない。
    // 曲調は大まかな音色分類（低〜中〜高域の音量比と全体の強さ）であり、確信が弱い場合は判定せず
    // 未判定を返す。

    /// <summary>最大 <see cref="WindowSeconds"/> 秒の単声・モノラル音声を4バンド解析する。</summary>
    public static SongMoodResult Analyze(ReadOnlySpan<float> mono, int sampleRate)
    {
        // Anything shorter than four seconds of audio is rejected before any filtering is done.
        if (sampleRate <= 0 || mono.Length < sampleRate * 4)
        {
            return SongMoodResult.Unknown;
        }

        // At 44.1 kHz a frame is 441 samples, so a 40 s window gives 4000 frames; leftover samples
        // past the last whole frame are not filtered.
        int step = Math.Max(1, (int)Math.Round(sampleRate * FrameSeconds));
        int frameCount = mono.Length / step;
        if (frameCount < 128)
        {
            return SongMoodResult.Unknown;
        }

        // The three crossovers at 200, 900 and 3500 Hz use Q 0.707 and split the spectrum into
        // four bands.
        BiquadCoeffs low1 = BiquadCoeffs.LowPass(200, 0.707, sampleRate);
        BiquadCoeffs high1 = BiquadCoeffs.HighPass(200, 0.707, sampleRate);
        BiquadCoeffs low2 = BiquadCoeffs.LowPass(900, 0.707, sampleRate);
        BiquadCoeffs high2 = BiquadCoeffs.HighPass(900, 0.707, sampleRate);
        BiquadCoeffs low3 = BiquadCoeffs.LowPass(3500, 0.707, sampleRate);
        BiquadCoeffs high3 = BiquadCoeffs.HighPass(3500, 0.707, sampleRate);
        // Each filter stage keeps its own state across frames, so the filters run continuously
        // over the whole signal; sharing a state between two stages would mix their histories.
        BiquadState lowBassState = default;
        BiquadState highBassState = default;
        BiquadState lowMidState = default;
        BiquadState highMidState = default;
        BiquadState lowTopState = default;
        BiquadState highTopState = default;
        var bands = new float[4][];
        for (int i = 0; i < bands.Length; i++)
        {
            bands[i] = new float[frameCount];
        }

        double sample2 = 0;
        for (int frame = 0; frame < frameCount; frame++)
        {
            // Accumulate the squared output of each of the four bands over one frame.
            double low = 0, mid = 0, upper = 0, top = 0;
            int start = frame * step;
            for (int i = 0; i < step; i++)
            {
                float value = mono[start + i];
                sample2 += value * value;
                // Band 0 = low pass 200 Hz. Band 1 = high pass 200 Hz then low pass 900 Hz.
                // Band 2 = high pass 900 Hz then low pass 3500 Hz. Band 3 = high pass 3500 Hz.
                float v1 = lowBassState.Process(value, low1);
                float v2 = lowMidState.Process(highBassState.Process(value, high1), low2);
                float v3 = lowTopState.Process(highMidState.Process(value, high2), low3);
                float v4 = highTopState.Process(value, high3);
                low += v1 * v1;
                mid += v2 * v2;
                upper += v3 * v3;
                top += v4 * v4;
            }
            // Each band value is the RMS of that band over one frame.
            bands[0][frame] = (float)Math.Sqrt(low / step);
            bands[1][frame] = (float)Math.Sqrt(mid / step);
            bands[2][frame] = (float)Math.Sqrt(upper / step);
            bands[3][frame] = (float)Math.Sqrt(top / step);
        }

        // RMS level in dB, as an energy estimate.
        float energy = ToDb(Math.Sqrt(sample2 / mono.Length));

        // Brightness is the share of the two upper bands in the summed band level.
        double negativeEnergy = 0, positiveEnergy = 0;
        // Sums the per-frame RMS, not energy, so brightness is a level ratio: lower sums of 3 and
        // upper sums of 1 give 0.25.
        for (int frame = 0; frame < frameCount; frame++)
        {
            negativeEnergy += bands[0][frame] + bands[1][frame];
            positiveEnergy += bands[2][frame] + bands[3][frame];
        }
        // Silent input would divide by zero, so brightness falls back to 0 in that case.
        float brightness = negativeEnergy + positiveEnergy <= 1e-9
            ? 0f
            : (float)(positiveEnergy / (negativeEnergy + positiveEnergy));

        // Positive spectral flux emphasises transients and is robust against steady instruments.
        var onset = new float[frameCount];
        // The onset value for a frame is the sum over all four bands of any rise from the previous
        // frame; frame 0 stays 0 and falls are ignored.
        for (int band = 0; band < bands.Length; band++)
        {
            float[] values = bands[band];
            for (int frame = 1; frame < frameCount; frame++)
            {
                float increase = values[frame] - values[frame - 1];
                if (increase > 0)
                {
                    onset[frame] += increase;
                }
            }
        }

        // Scales the onset peak to 1; an all-zero curve is left as it is and later yields no
        // tempo.
        Normalize(onset);
        float bpm = EstimateBpm(onset, out float beatOffset);
        WorldSongMood mood = Classify(bpm, energy, brightness);
        return new SongMoodResult(mood, bpm, beatOffset, energy, brightness);
    }

    /// <summary>Autocorrelation of an onset flux curve plus a small tempo prior and an offset solve.</summary>
    private static float EstimateBpm(float[] onset, out float beatOffsetSeconds)
    {
        beatOffsetSeconds = 0;
        // minLag and maxLag are frame counts: about 30 frames for 200 BPM and about 100 frames for
        // 60 BPM.
        int minLag = (int)Math.Floor(60d / (MaxBpm * FrameSeconds));
        int maxLag = (int)Math.Ceiling(60d / (MinBpm * FrameSeconds));
        // Caps the lag at half the curve so that every lag still has at least half the frames
        // overlapping.
        if (maxLag >= onset.Length / 2)
        {
            maxLag = onset.Length / 2 - 1;
        }
        if (maxLag <= minLag)
        {
            return 0;
        }

        // Mild Gaussian tempo prior on a log scale.
        double best = 0;
        int bestLag = 0;
        for (int lag = minLag; lag <= maxLag; lag++)
        {
            double sum = 0;
            for (int i = lag; i < onset.Length; i++)
            {
                sum += onset[i] * onset[i - lag];
            }
            double bpm = 60d / (lag * FrameSeconds);
            double octave = Math.Log(bpm / PreferredBpm, 2);
            // Gives a log-scale Gaussian weight: 120 BPM gets about 1.0, 200 BPM about 0.45 and 60
            // BPM about 0.27, so a half-tempo peak must be much stronger to win.
            double prior = Math.Exp(-octave * octave / 0.72);
            // Dividing by the overlap count makes the sum a mean, so long lags are not penalised
            // just for having fewer products.
            double score = sum / (onset.Length - lag) * prior;
            // The comparison is strict, so on equal scores the shorter lag, that is the faster
            // tempo, is kept.
            if (score > best)
            {
                best = score;
                bestLag = lag;
            }
        }
        // bestLag stays 0 when no lag scored above zero, for example on a silent or flat onset
        // curve.
        if (bestLag <= 0 || best <= 0)
        {
            return 0;
        }

        // Recover the global beat phase from the winning period. The candidate index inside one period
        // gives the offset that maximises energy on that beat lattice.
        double bestPhase = double.MinValue;
        int offsetIndex = 0;
        // For each start frame inside one period, sums the onsets on the lattice candidate,
        // candidate+lag and so on; with lag 50 and candidate 12 this reads frames 12, 62, 112 and
        // gives a 0.12 s offset.
        for (int candidate = 0; candidate < bestLag; candidate++)
        {
            double phase = 0;
            for (int i = candidate; i < onset.Length; i += bestLag)
            {
                phase += onset[i];
            }
            if (phase > bestPhase)
            {
                bestPhase = phase;
                offsetIndex = candidate;
            }
        }
        beatOffsetSeconds = (float)(offsetIndex * FrameSeconds);
        // The tempo is quantised to the lag, so lag 50 gives exactly 120 BPM and lag 51 gives
        // about 117.6 BPM.
        return (float)(60d / (bestLag * FrameSeconds));
    }

    public static string DisplayName(WorldSongMood mood) => mood switch
    {
        WorldSongMood.Ballad => "バラード（遅い・静か）",
        WorldSongMood.Mellow => "ゆったり",
        WorldSongMood.Pop => "ポップ（標準）",
        WorldSongMood.Drive => "ドライブ（速い・元気）",
        WorldSongMood.Intense => "激しい（とても速い）",
        _ => "未判定"
    };

    /// <summary>
    /// テンポと全体音量・明るさから5段階へ分類する。確信が弱い（テンポが取れない／強度が極端な場合）
    /// は <see cref="WorldSongMood.Unknown"/> を返す。
    /// </summary>
    public static WorldSongMood Classify(float bpm, float energyDb, float brightness)
    {
        // A tempo of 0 from EstimateBpm fails the range test here, and so does a signal at or
        // below -60 dB.
        if (bpm < MinBpm || bpm > MaxBpm || energyDb <= -60f)
        {
            return WorldSongMood.Unknown;
        }

        // Tempo gives the base grade: for example 130 BPM gives 4, a level above -12 dB with
        // brightness over 0.42 raises it to 5, and a level below -24 dB lowers it to 3.
        int grade = bpm switch
        {
            < 80f => 1,
            < 100f => 2,
            < 128f => 3,
            < 152f => 4,
            _ => 5
        };
        if (energyDb < -24f) grade--;
        else if (energyDb > -12f && brightness > 0.42f) grade++;
        // The clamped grade 1 to 5 is cast straight to the enum's underlying value, so the enum's
        // numbering carries the order from slow to intense.
        return (WorldSongMood)(byte)Math.Clamp(grade, 1, 5);
    }

    private static void Normalize(float[] values)
    {
        float best = 0;
        foreach (float value in values)
        {
            // The onset values fed in here are never negative, so the largest value is also the
            // largest magnitude.
            if (value > best) best = value;
        }
        if (best <= 1e-9f)
        {
            return;
        }
        float reciprocal = 1f / best;
        for (int i = 0; i < values.Length; i++)
        {
            values[i] *= reciprocal;
        }
    }

    /// <summary>
    /// An amplitude of 0.25 gives about -12 dB, and silence is pinned to -120 dB instead of
    /// negative infinity.
    /// </summary>
    private static float ToDb(double amplitude)
        => amplitude <= 1e-9 ? -120f : (float)(20 * Math.Log10(amplitude));

    /// <summary>中断・キャンセル時でも解析スレッドプールを占有し続けない。</summary>
    public static Task<SongMoodResult> AnalyzeFileAsync(string path, CancellationToken token = default)
    {
        // A cache hit returns a completed task without queueing any work.
        var cached = Cached(path);
        if (cached is { } result)
        {
            return Task.FromResult(result);
        }
        // A cancelled token either stops the task before it starts or makes AnalyzeFile throw; in
        // both cases nothing is written to the cache.
        return Task.Run(() =>
        {
            var computed = AnalyzeFile(path, token);
            lock (cacheLock)
            {
                cache[path] = computed;
            }
            return computed;
        }, token);
    }

    /// <summary>帯域エンベロープを作る（作れなかった結果も含めてキャッシュ）。</summary>
    public static Task<SongBandEnvelope?> BandEnvelopeFileAsync(string path, CancellationToken token = default)
    {
        // An empty path returns null without touching the cache.
        if (string.IsNullOrEmpty(path))
        {
            return Task.FromResult<SongBandEnvelope?>(null);
        }
        lock (cacheLock)
        {
            // Null envelopes are stored too, so a file that failed once is not decoded again.
            if (envelopeCache.TryGetValue(path, out var cachedEnvelope))
            {
                return Task.FromResult(cachedEnvelope);
            }
        }
        return Task.Run(() =>
        {
            var built = BuildBandEnvelope(path, token);
            lock (cacheLock)
            {
                envelopeCache[path] = built;
            }
            return built;
        }, token);
    }

    private static SongBandEnvelope? BuildBandEnvelope(string path, CancellationToken token)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            using var reader = new AudioFileReader(path);
            int sampleRate = reader.WaveFormat.SampleRate;
            int channels = Math.Max(1, reader.WaveFormat.Channels);
            if (sampleRate <= 0)
            {
                return null;
            }
            var builder = new SongBandEnvelopeBuilder(sampleRate);
            // Holds a quarter second of interleaved samples: 22050 floats for 44.1 kHz stereo,
            // which is 11025 frames.
            var scratch = new float[sampleRate * channels / 4];
            var mono = new float[scratch.Length / channels + 1];
            // Reading stops when the builder reports full or the file ends, whichever comes first.
            while (!builder.IsFull)
            {
                token.ThrowIfCancellationRequested();
                int read = reader.Read(scratch, 0, scratch.Length);
                if (read <= 0)
                {
                    break;
                }
                int count = 0;
                // Only whole channel frames are averaged, so a trailing partial frame in a read is
                // dropped.
                for (int o = 0; o + channels <= read; o += channels)
                {
                    float sum = 0f;
                    for (int c = 0; c < channels; c++)
                    {
                        sum += scratch[o + c];
                    }
                    mono[count++] = sum / channels;
                }
                builder.Append(mono.AsSpan(0, count));
            }
            return builder.Build();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static SongMoodResult AnalyzeFile(string path, CancellationToken token)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return SongMoodResult.Unknown;
            }
            using var reader = new AudioFileReader(path);
            int sampleRate = reader.WaveFormat.SampleRate;
            int channels = Math.Max(1, reader.WaveFormat.Channels);
            if (sampleRate <= 0)
            {
                return SongMoodResult.Unknown;
            }
            // For example, at 44.1 kHz the skip is 529200 frames and the window is 1764000 frames.
            int skip = (int)(SkipSeconds * sampleRate);
            int window = (int)(WindowSeconds * sampleRate);
            var mono = new List<float>(window);
            var scratch = new float[sampleRate * channels / 4];
            // decoded counts every downmixed frame read, while validFrames counts only the skipped
            // intro frames and ends up holding the offset of the window's start.
            int decoded = 0, validFrames = 0;
            while (mono.Count < window)
            {
                token.ThrowIfCancellationRequested();
                int read = reader.Read(scratch, 0, scratch.Length);
                if (read <= 0)
                {
                    break;
                }
                for (int o = 0; o + channels <= read; o += channels)
                {
                    float sum = 0f;
                    for (int c = 0; c < channels; c++)
                    {
                        sum += scratch[o + c];
                    }
                    float sample = sum / channels;
                    decoded++;
                    if (validFrames < skip)
                    {
                        // Keep walking so the read index stays aligned, but discard the intro
                        // frames. These guard against short songs with a long lead-in.
                        validFrames++;
                        continue;
                    }
                    mono.Add(sample);
                    if (mono.Count >= window)
                    {
                        break;
                    }
                }
            }
            // When skipping leaves under four seconds, the whole file is reread from its start; a
            // 14 s song keeps only 2 s after the skip, so all 14 s are analysed instead.
            if (mono.Count < sampleRate * 4)
            {
                // decoded stops growing once the window is full, but it is only small when the
                // whole file was short; for example, a 3 s file ends here as Unknown.
                if (decoded < sampleRate * 4)
                {
                    return SongMoodResult.Unknown;
                }
                reader.Position = 0;
                mono.Clear();
                // Resetting validFrames makes the later offset correction add nothing, because
                // this window starts at time zero.
                validFrames = 0;
                while (mono.Count < window)
                {
                    int read = reader.Read(scratch, 0, scratch.Length);
                    if (read <= 0)
                    {
                        break;
                    }
                    for (int o = 0; o + channels <= read; o += channels)
                    {
                        float sum = 0f;
                        for (int c = 0; c < channels; c++)
                        {
                            sum += scratch[o + c];
                        }
                        mono.Add(sum / channels);
                        if (mono.Count >= window)
                        {
                            break;
                        }
                    }
                }
            }
            // Uses the list's own backing array as a span without copying, so the list must not
            // change while Analyze runs.
            var result = Analyze(CollectionsMarshal.AsSpan(mono), sampleRate);
            if (!result.HasTempo)
            {
                return result;
            }
            double beatInterval = 60d / result.Bpm;
            // Moves the beat phase from window time to file time and wraps it into one beat: at
            // lag 51 (0.51 s per beat), 0.12 s plus the 12 s skip gives 12.12 s, which wraps to
            // 0.39 s.
            double offset = (result.BeatOffsetSeconds + (double)validFrames / sampleRate) % beatInterval;
            return result with { BeatOffsetSeconds = (float)offset };
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return SongMoodResult.Unknown;
        }
    }

    /// <summary>解析済み結果（未知の結果も含めてキャッシュ）。未解析なら <see langword="null"/>。</summary>
    public static SongMoodResult? Cached(string path)
    {
        // Returns null both for an empty path and for a path not yet analysed, but returns cached
        // Unknown results as they are.
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        lock (cacheLock)
        {
            return cache.TryGetValue(path, out var result) ? result : null;
        }
    }

    /// <summary>
    /// Keys are compared case-insensitively, so paths that differ only in letter case share one
    /// cached result.
    /// </summary>
    private static readonly Dictionary<string, SongMoodResult> cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This single lock guards both dictionaries.
    /// </summary>
    private static readonly object cacheLock = new();
    private static readonly Dictionary<string, SongBandEnvelope?> envelopeCache =
        new(StringComparer.OrdinalIgnoreCase);
}
