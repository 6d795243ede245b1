using System.Text;

namespace PribeZa;

/// <summary>
/// Analyzes test WAVs produced by a multi-track-record SyncTest session.
/// For each WAV we extract a mono |sample| envelope, find impulse peaks,
/// and report timing stats per stream. For cross-stream comparison we
/// pair peaks across two streams by nearest neighbor and report alignment.
///
/// All math here is pure and unit-testable; no audio engine state is touched.
/// </summary>
public static class SyncTestAnalyzer
{
    public class StreamReport
    {
        public int PeakCount;
        public double MeanPeriodMs;
        public double StdPeriodMs;
        public int SampleRate;
        public int Channels;
        public long TotalFrames;
        public int MaxAbs;          // max |PCM16| across all frames (raw)
        public int Threshold;       // peak-detection threshold we used
        public string Path = "";
        public List<long> PeakSamples = new();
        public string Note = "";     // diagnostic stage/notes shown in the output window
    }

    public class AlignmentReport
    {
        public int MatchedPairs;
        public double MeanDeltaMs;
        public double StdDeltaMs;
        public double MinDeltaMs;
        public double MaxDeltaMs;
        public bool AnchoredByFirstPeak;   // true when we fell back to anchored matching
        public double CoarseOffsetMs;      // coarse offset applied at fallback
        public string StreamA = "";
        public string StreamB = "";
    }

    /// <summary>
    /// Tracks that share the same source as another track (no information
    /// gain when timed against that source) and are excluded from sync
    /// calibration. Exposed as a constant so the playback path and the
    /// test analyzer stay in lockstep about what counts as a "real" stream.
    /// </summary>
    internal static readonly HashSet<string> NonStreamTracks = new(StringComparer.Ordinal)
    {
        // T1 duplicates the dry source for "let the user hear it" -- skip
        // it in calibration since it mirrors track_local.
        "track_local_dry",
        // Reverb stream is a downstream effect of the same source -- not
        // independent timing information.
        "track_reverb",
    };

    public class Report
    {
        public bool Success;
        public string Message = "";   // human-readable reason when Success == false
        public string SessionFolder = "";
        public Dictionary<string, StreamReport> Streams = new();
        public List<AlignmentReport> Alignments = new();

        public string FormatSummary()
        {
            StringBuilder sb = new();
            if (!Success)
            {
                sb.AppendLine("(no analysis)");
                if (!string.IsNullOrEmpty(Message)) sb.AppendLine(Message);
            }
            if (Streams.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"{"Stream",-22} {"frames",10} {"max",7} {"thr",7} {"peaks",6}  period");
                sb.AppendLine(new string('-', 78));
                foreach (var kv in Streams)
                {
                    var s = kv.Value;
                    // A period needs at least two peaks. Otherwise a dash stands in so the columns
                    // stay aligned.
                    string period = s.PeakCount >= 2
                        ? $"{s.MeanPeriodMs,7:F2}±{s.StdPeriodMs,5:F2}ms"
                        : "    -";
                    sb.AppendLine($"{Truncate(kv.Key, 22),-22} {s.TotalFrames,10} {s.MaxAbs,7} {s.Threshold,7} {s.PeakCount,6}  {period}");
                    if (!string.IsNullOrEmpty(s.Note))
                        sb.AppendLine($"   ! {s.Note}");
                }
            }
            if (Alignments.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Cross-stream alignment  (delta = B's peak time - A's peak time)");
                sb.AppendLine($"{"Pair (A -> B)",-40} {"matches",8} {"mean",10} {"std",10} {"range",18}");
                sb.AppendLine(new string('-', 88));
                foreach (var a in Alignments)
                {
                    string pair = Truncate(a.StreamA, 18) + " -> " + Truncate(a.StreamB, 18);
                    sb.AppendLine($"{Truncate(pair, 40),-40} {a.MatchedPairs,8} {a.MeanDeltaMs,7:F2}ms {a.StdDeltaMs,7:F2}ms [{a.MinDeltaMs,5:F1},{a.MaxDeltaMs,5:F1}]ms");
                    if (a.AnchoredByFirstPeak)
                        sb.AppendLine($"   ! ずれが周期の半分を超えたため先頭パルス同士で対応付けました (粗いずれ {a.CoarseOffsetMs:F1}ms)。" +
                                      "先頭より前に雑音があると誤ります。周期を長くして測り直すと確実です");
                }
            }
            // TrimEnd removes the final newline so callers can append without blank lines.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Cuts names to the column width so long stream names do not shift the table.
        /// </summary>
        private static string Truncate(string s, int max) => s.Length > max ? s[..max] : s;
    }

    public static Report Analyze(string sessionFolder, double expectedPeriodMs = 0)
    {
        Report report = new() { SessionFolder = sessionFolder };
        if (string.IsNullOrEmpty(sessionFolder) || !Directory.Exists(sessionFolder))
        {
            report.Message = $"Session folder not found: {sessionFolder}";
            return report;
        }

        string[] wavFiles = Directory.EnumerateFiles(sessionFolder, "*.wav").ToList().ToArray();
        if (wavFiles.Length == 0)
        {
            report.Message = "No WAV files in session folder.";
            return report;
        }
        foreach (var wavPath in wavFiles)
        {
            try
            {
                StreamReport sr = AnalyzeWav(wavPath, expectedPeriodMs);
                string name = Path.GetFileNameWithoutExtension(wavPath);
                // Keys are file names without extension. Same-named files differing only in
                // extension would overwrite each other, but the *.wav filter makes that unlikely.
                report.Streams[name] = sr;
            }
            catch (Exception ex)
            {
                AppLog.Warn("SyncTest", $"WAV 解析に失敗: {Path.GetFileName(wavPath)}", ex);
                var sr = new StreamReport
                {
                    Path = wavPath,
                    Note = $"read failed: {ex.Message}",
                };
                report.Streams[Path.GetFileNameWithoutExtension(wavPath)] = sr;
            }
        }

        // Decide whether the run actually captured something useful: analysis
        // worked if at least one WAV opened and at least one stream had pulses.
        if (report.Streams.Count == 0)
        {
            report.Message = "All analyses failed. " + report.Message;
            return report;
        }
        // Success needs at least one stream with a peak. Streams that failed to read count as
        // having zero peaks.
        bool anyOk = report.Streams.Any(kv => kv.Value.PeakCount > 0);
        report.Success = anyOk;
        int totalPeaks = report.Streams.Values.Sum(s => s.PeakCount);
        if (anyOk)
        {
            report.Message = $"Analyzed {report.Streams.Count} stream(s), {totalPeaks} peak(s) total.";
            // compute cross-stream alignment (T0 is the input path, not
            // output sync, so it is not compared)
            report.Alignments.AddRange(ComputeAlignments(report.Streams));
        }
        else
        {
            // Distinguish "no signal reached the recorders" (all WAVs silent /
            // tiny) from "signal arrived but below threshold" so the user knows
            // what to fix instead of guessing.
            int maxAbs = report.Streams.Values.Max(s => s.MaxAbs);
            if (maxAbs == 0)
                report.Message = "All recorded WAVs are silent. test signal did not reach the recorders.";
            else
                report.Message = $"No peaks detected. (max |sample| across streams = {maxAbs}; signal too quiet vs threshold)";
        }
        return report;
    }

    internal static List<AlignmentReport> ComputeAlignments(Dictionary<string, StreamReport> streams)
    {
        List<AlignmentReport> alignments = new();
        // For each non-source stream, pair against track_local. This is the
        // "did the playback path keep up with the recording path" measurement
        // -- if it drifts over windows, the catch-up has regressed.
        if (!streams.TryGetValue("track_local", out StreamReport? baseline))
            return alignments;
        if (baseline.PeakCount == 0)
            return alignments;

        foreach (var kv in streams)
        {
            if (kv.Key == "track_local") continue;
            // "track_*": remote streams only. T0 (local mic = system
            // input path) is not part of output sync, so it's excluded;
            // T1 is a duplicate of the dry source.
            if (!kv.Key.StartsWith("track_")) continue;
            if (NonStreamTracks.Contains(kv.Key)) continue;
            StreamReport candidate = kv.Value;
            if (candidate.PeakCount == 0) continue;
            AlignmentReport? a = ComputePair(baseline, candidate,
                "track_local", kv.Key);
            if (a != null) alignments.Add(a);
        }
        return alignments;
    }

    /// <summary>
    /// Pairs each peak of stream A with the nearest peak of stream B and
    /// reports the delta statistics. When the offset between the first
    /// detected pulses exceeds half a period, matching is anchored on the
    /// first pulses of both streams instead.
    /// </summary>
    internal static AlignmentReport? ComputePair(StreamReport a, StreamReport b, string nameA, string nameB)
    {
        // Normalize to a common timebase (ms) via each stream's own sample rate.
        // If either falls back to 48 kHz the conversion is approximate but
        // jitter floor tolerates that.
        int sampleRateA = a.SampleRate > 0 ? a.SampleRate : 48000;
        // If B's rate is unknown it inherits A's rate, which may itself be the 48 kHz fallback.
        int sampleRateB = b.SampleRate > 0 ? b.SampleRate : sampleRateA;
        // Returns null when either stream has no peaks. Returns null also when no peak pairs fall
        // inside the window.
        if (a.PeakSamples.Count == 0 || b.PeakSamples.Count == 0) return null;

        // Matching window: half the shorter observed period (100 ms when no
        // period is known). If the offset between the first peaks exceeds
        // the half-window, nearest-neighbor matching would pair a pulse with
        // the wrong one, so A's peaks are shifted by that coarse offset
        // before matching.
        double halfWindowMs = 100;
        // The shorter of the two periods is used so the window never spans more than one pulse of
        // either stream.
        if (a.MeanPeriodMs > 0 && b.MeanPeriodMs > 0)
            halfWindowMs = Math.Min(a.MeanPeriodMs, b.MeanPeriodMs) / 2;
        else if (a.MeanPeriodMs > 0)
            halfWindowMs = a.MeanPeriodMs / 2;
        else if (b.MeanPeriodMs > 0)
            halfWindowMs = b.MeanPeriodMs / 2;

        double firstAMs = a.PeakSamples[0] * 1000.0 / sampleRateA;
        double firstBMs = b.PeakSamples[0] * 1000.0 / sampleRateB;
        double coarseOffsetMs = firstBMs - firstAMs;
        // Only use the coarse offset as an anchor when it exceeds the
        // matching window.
        bool anchored = Math.Abs(coarseOffsetMs) > halfWindowMs;
        if (!anchored)
        {
            // Treat as no offset; the strict window matches in the original
            // pair-by-pair logic below.
            coarseOffsetMs = 0;
        }

        // Compute peak times in ms-from-start for each stream.
        double[] bTimesMs = new double[b.PeakSamples.Count];
        for (int i = 0; i < bTimesMs.Length; i++)
            bTimesMs[i] = b.PeakSamples[i] * 1000.0 / sampleRateB;

        List<double> deltasMs = new();
        double halfMs = halfWindowMs;
        foreach (long sampleA in a.PeakSamples)
        {
            // When anchored, A's time is shifted by the first-peak offset so that nearest-neighbor
            // search lands on the corresponding B pulse.
            double tA = sampleA * 1000.0 / sampleRateA + coarseOffsetMs;
            int matchIdx = Array.BinarySearch(bTimesMs, tA);
            double tBNearest;
            if (matchIdx >= 0)
                tBNearest = bTimesMs[matchIdx];
            else
            {
                int insertion = ~matchIdx;
                double delta1 = insertion < bTimesMs.Length ? bTimesMs[insertion] : double.MaxValue;
                double delta0 = insertion > 0 ? bTimesMs[insertion - 1] : double.MinValue;
                // The sentinels make a missing side lose the comparison. At the array end delta1
                // is MaxValue, so delta0 is chosen, and at the start the reverse applies. bTimesMs
                // must be ascending for BinarySearch, which DetectPeaks guarantees.
                tBNearest = (Math.Abs(delta1 - tA) < Math.Abs(tA - delta0)) ? delta1 : delta0;
            }
            double dt = tBNearest - tA;
            // Pairs farther apart than the half-window are dropped instead of counted, so
            // unmatched or extra pulses do not skew the stats.
            if (Math.Abs(dt) <= halfMs)
                deltasMs.Add(dt + coarseOffsetMs);
        }

        if (deltasMs.Count == 0) return null;
        double mean = deltasMs.Average();
        double sumSq = deltasMs.Sum(d => (d - mean) * (d - mean));
        double std = Math.Sqrt(sumSq / deltasMs.Count);
        return new AlignmentReport
        {
            StreamA = nameA,
            StreamB = nameB,
            MatchedPairs = deltasMs.Count,
            MeanDeltaMs = mean,
            StdDeltaMs = std,
            MinDeltaMs = deltasMs.Min(),
            MaxDeltaMs = deltasMs.Max(),
            AnchoredByFirstPeak = anchored,
            CoarseOffsetMs = coarseOffsetMs,
        };
    }

    /// <summary>
    /// Opens a PCM16 WAV, mixes all channels to a per-frame mono |max| envelope,
    /// and reports detected impulse peaks. Because the test signals are
    /// gap-separated impulses (pulse train), threshold scaling relative to
    /// the peak value is enough; no periodicity check is needed yet.
    /// </summary>
    private static StreamReport AnalyzeWav(string wavPath, double expectedPeriodMs)
    {
        using NAudio.Wave.WaveFileReader reader = new(wavPath);
        NAudio.Wave.WaveFormat fmt = reader.WaveFormat;
        int channels = Math.Max(1, fmt.Channels);
        int sampleRate = fmt.SampleRate;

        StreamReport report = new()
        {
            Path = wavPath,
            SampleRate = sampleRate,
            Channels = channels,
        };

        long totalFrames = 0;
        // Mono |sample| envelope per frame.
        short[] mono;

        if (fmt.BitsPerSample == 16 && fmt.Encoding == NAudio.Wave.WaveFormatEncoding.Pcm)
        {
            // Frame count comes from the data length in bytes. For stereo PCM16, 192000 bytes
            // gives 48000 frames.
            totalFrames = reader.Length / (channels * 2);
            if (totalFrames <= 0)
            {
                report.Note = $"empty PCM16 ({fmt.Channels}ch @ {fmt.SampleRate}Hz)";
                return report;
            }

            mono = new short[totalFrames];
            int frameBytes = channels * 2;
            // Chunk size is rounded down to a whole number of frames so no frame straddles two
            // reads. With 6 channels (12-byte frames) this gives 4092 bytes.
            byte[] chunk = new byte[4096 - (4096 % frameBytes)];
            // Runs only when a frame is wider than 4096 bytes, so that at least one whole frame
            // fits in a read.
            if (chunk.Length == 0) chunk = new byte[frameBytes * 256];

            long writeIdx = 0;
            int n;
            // The writeIdx bound stops extra bytes past the frame count computed from Length from
            // overrunning mono.
            while ((n = reader.Read(chunk, 0, chunk.Length)) > 0 && writeIdx < totalFrames)
            {
                int framesRead = n / frameBytes;
                for (int f = 0; f < framesRead && writeIdx < totalFrames; f++)
                {
                    int bestAbs = 0;
                    int bestSignedIndex = 0;
                    for (int c = 0; c < channels; c++)
                    {
                        int idx = f * frameBytes + c * 2;
                        short s = (short)(chunk[idx] | (chunk[idx + 1] << 8));
                        // Reading the two bytes little-endian and casting to short restores the
                        // sign. -32768 has no positive short, so its magnitude is taken as 32768
                        // in an int rather than through Math.Abs on a short.
                        int abs = s == -32768 ? 32768 : Math.Abs(s);
                        if (abs > bestAbs)
                        {
                            bestAbs = abs;
                            bestSignedIndex = s;
                        }
                    }
                    // The frame keeps the signed sample of the loudest channel, not a sum, so
                    // mixing channels never clips or cancels. The value is already a short, so the
                    // clamp never changes it.
                    mono[writeIdx++] = (short)Math.Max(-32768, Math.Min(32767, bestSignedIndex));
                }
            }
        }
        else
        {
            // Only PCM16 is supported; other formats are reported with a note.
            report.Note = $"unsupported format: {fmt.Encoding} {fmt.BitsPerSample}bit";
            return report;
        }

        report.TotalFrames = totalFrames;
        DetectPeaks(mono, sampleRate, expectedPeriodMs, report);
        return report;
    }

    /// <summary>
    /// Peak detector: an impulse pulse train is a sequence of |sample| spikes
    /// separated by silence, so threshold-above-envelope plus a minimum gap
    /// (refractory period) is enough to recover one peak_i per impulse.
    /// Threshold adapts to the observed maximum so it stays robust across
    /// quiet and loud test runs.
    /// </summary>
    internal static void DetectPeaks(short[] mono, int sampleRate, double expectedPeriodMs,
                                      StreamReport report)
    {
        int maxAbs = 0;
        for (int i = 0; i < mono.Length; i++)
        {
            int abs = mono[i] == -32768 ? 32768 : Math.Abs(mono[i]);
            if (abs > maxAbs) maxAbs = abs;
        }
        report.MaxAbs = maxAbs;
        if (maxAbs == 0) { report.Threshold = 0; return; }

        // Threshold is a quarter of the loudest sample, but never below 200, so near-silent noise
        // does not produce peaks. With maxAbs 20000 the threshold is 5000.
        int threshold = Math.Max(200, maxAbs / 4);
        report.Threshold = threshold;

        // The floor is 1 ms of frames but never under 24 frames. At 48 kHz this gives 48 frames.
        int minGapFrames = Math.Max(sampleRate / 1000, 24);
        if (expectedPeriodMs > 0 && sampleRate > 0)
        {
            // An expected period widens the gap to half a period. A 500 ms period at 48 kHz gives
            // 12000 frames, so ringing within that span is not counted as a new pulse.
            int hint = (int)(expectedPeriodMs * 0.5 * sampleRate / 1000.0);
            minGapFrames = Math.Max(minGapFrames, hint);
        }

        List<long> peaks = new();
        long lastPeakFrame = 0;
        bool haveAny = false;
        for (long i = 0; i < mono.Length; i++)
        {
            int abs = mono[i] == -32768 ? 32768 : Math.Abs(mono[i]);
            if (abs < threshold) continue;
            // Refractory gap: any sample within minGapFrames of the last accepted peak is skipped,
            // so one impulse yields one peak. Only the first crossing is recorded, so a peak marks
            // the pulse's leading edge, not its maximum.
            if (haveAny && (i - lastPeakFrame) <= minGapFrames) continue;
            peaks.Add(i);
            lastPeakFrame = i;
            haveAny = true;
        }
        report.PeakCount = peaks.Count;
        report.PeakSamples = peaks;

        if (peaks.Count >= 2)
        {
            double[] deltas = new double[peaks.Count - 1];
            for (int i = 1; i < peaks.Count; i++)
                deltas[i - 1] = (peaks[i] - peaks[i - 1]) * 1000.0 / sampleRate;
            double mean = deltas.Average();
            double sumSq = deltas.Sum(d => (d - mean) * (d - mean));
            // This is the population standard deviation (divided by n). With a single interval it
            // is 0.
            double std = Math.Sqrt(sumSq / deltas.Length);
            report.MeanPeriodMs = mean;
            report.StdPeriodMs = std;
        }
    }
}
