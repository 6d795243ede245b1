/*
 * Turns raw callback intervals in microseconds into a summary object: raw statistics, a mode
 * histogram, per-delivery statistics, a stability score, a burst verdict, suggested buffer sizes
 * and display text. Analyze is the only entry point. It fills the numeric fields first and then
 * calls the private builders, which read those fields back from the result, so the order of those
 * calls matters. Any interval shorter than a quarter of the reference period is folded into the
 * delivery before it. A driver that hands over several blocks at once is then measured by its
 * delivery rhythm rather than by its near-zero gaps.
 */
using System;
using System.Collections.Generic;

namespace PribeZa;

/// <summary>
/// ASIO コールバック間隔の計測結果をそのまま生値で出していたものを、意味のある形に
/// 要約する。算出は純粋計算に切り出してあり、実機なしで回帰テストできる。
///
/// なぜ「生の最大値・最小値・平均」だけでは不十分か。コールバック間隔の分布は、
/// 健全なデバイスでも「0.4 ms」「5.2 ms」のような複数の山を持つ双峰・三峰の分布になる。
/// これは急いで音を出して、余った時間に遊んでいるだけで、「安定ならサウンドストリームは
/// 一定の時間か、もっと短い時間なのが時々」という状態である。最小 0.360 ms に飛びつくと
/// 別のものを見てしまう。
///
/// 本当に安定かどうかは、山が幾つあるかではなく「配信の周期がどれだけばらつくか」で
/// 決まる。この型は、近接した連続コールバックを 1 回の配信としてまとめてから統計を
/// 取るので、「1 ブロックずつ真っ直ぐ届いている」状態と「複数ブロックを束ねて届けて
/// いる」状態を取り違えない。
/// </summary>
public sealed class AsioCallbackIntervalAnalysis
{
    /// <summary>ヒストグラムに出す棒の本数。<see cref="AsioCallbackIntervalHistogram.Draw"/> の
    /// 固定配列サイズと揃えてある。</summary>
    private const int DisplayBins = 64;

    /// <summary>
    /// 前の配信からの経過がこの比率より短いコールバックを「束ねて送られてきたもの」とみなす。
    /// 正常に 1 ブロックずつ届いている限り間隔はほぼ周期になり、この値を
    /// 十分に超える (周期の 4 分の 1)。束ねられたブロック群の間隔はミリ秒未満でここに入る。
    /// </summary>
    private const double BurstRatio = 0.25;

    /// <summary>一つの配信が「まとめて届く」と判断できる上限のブロック数。</summary>
    private const int MaxBurstCallbacks = 8;

    public int SampleCount { get; set; }
    public double SpanSec { get; set; }

    /// <summary>指定されたバッファサイズ [サンプル]。</summary>
    public int NominalBufferSamples { get; set; }
    public int SampleRate { get; set; }
    /// <summary>バッファサイズから理論的に求まるコールバック周期 [ms]。</summary>
    public double NominalPeriodMs { get; set; }

    // ---- 生のコールバック間隔 (参考) ----
    public double MinMs { get; set; }
    public double MaxMs { get; set; }
    public double AvgMs { get; set; }
    public double MedianMs { get; set; }
    /// <summary>
    /// Nearest-rank value taken from the sorted array by Percentile, with no interpolation.
    /// </summary>
    public double P99Ms { get; set; }
    /// <summary>最も件数の多いビンに実際に入った間隔の平均。</summary>
    public double ModeMs { get; set; }
    public double ModeBinWidthMs { get; set; }
    /// <summary>
    /// Percentage of all intervals that landed in the mode bin.
    /// </summary>
    public double ModeSharePercent { get; set; }

    // ---- まとめ配信を 1 回と数えた「配信」の統計 ----
    public int ServiceCount { get; set; }
    /// <summary>平均リズム周期 [ms]。安定性はこの値の揺れで測る。</summary>
    public double ServicePeriodMs { get; set; }
    /// <summary>
    /// Population standard deviation of the delivery intervals, divided by n rather than n−1.
    /// </summary>
    public double ServiceStdDevMs { get; set; }
    /// <summary>変動係数 (標準偏差 ÷ 平均)。配信周期に対する相対的な揺れ。</summary>
    public double ServiceCv { get; set; }
    public double ServiceMinMs { get; set; }
    public double ServiceMaxMs { get; set; }
    /// <summary>
    /// Computed as (count + 1) divided by the number of delivery starts. Treated only as a
    /// tendency, as the comment in Analyze says.
    /// </summary>
    public double AvgBlocksPerService { get; set; }
    /// <summary>配信周期の 2 倍を超えた飛びの回数。これが多いと実際に音が途切れる。</summary>
    public int StallCount { get; set; }
    public double StallMaxMs { get; set; }
    /// <summary>配信が複数ブロックをまとめた形で到着している。</summary>
    public bool IsBurstDelivery { get; set; }
    /// <summary>間隔がほぼ 0 (周期の 25 % 未満) のコールバックの割合。</summary>
    public double NearZeroSharePercent { get; set; }
    /// <summary>
    /// Share of intervals between 0.3 and 0.8 of the period. A low value next to a high near-zero
    /// share points to bursts rather than jitter.
    /// </summary>
    public double MidSharePercent { get; set; }

    /// <summary>
    /// 実効的なバッファ長 (サンプル換算)。配信周期をサンプル数に換算した値。
    /// ドライバがまとめて配信するとき、設定したバッファ長より大きくなる。
    /// </summary>
    public double EffectiveBufferSamples { get; set; }

    // ---- 総合評価 ----
    public int StabilityScore { get; set; }
    public string StabilityLabel { get; set; } = "";
    public string Diagnosis { get; set; } = "";
    /// <summary>画面に出す短いバッジ文 (◯ / △ / 判定できず)。</summary>
    public string BurstBadge { get; set; } = "";
    /// <summary>バッジの隣に出す補足 (数値を含む 1 行)。</summary>
    public string BurstSummary { get; set; } = "";
    /// <summary>長文の説明。通常表示では省略し、開いて読むテキストに入れる。</summary>
    public string BurstVerdict { get; set; } = "";
    /// <summary>良いか悪いかの 3 段階 (グラフの色分けに使う)。</summary>
    public AsioIntervalVerdict Verdict { get; set; }
    /// <summary>
    /// このドライバが観測する配信周期に対して噛み合うバッファサイズの候補 (小さい順に最大 2 件)。
    /// 変更後に「ほぼ安定ですね」と言って終わるのではなく、ここから次の試行を取れる。
    /// </summary>
    public IReadOnlyList<int> SuggestedBufferSamples { get; set; } = Array.Empty<int>();
    public AsioIntervalHistogramBar[] Histogram { get; set; } = Array.Empty<AsioIntervalHistogramBar>();

    /// <summary>
    /// 配信周期の測定で噛み合いやすいバッファサイズ。
    /// 配信周期はバッファサイズの整数倍になる (周期 2.667 ms = 128 サンプル = 64 × 2 など)
    /// ので、その中から実用的な値だけを返す。いずれも 8 の整数倍になっている。
    /// </summary>
    private static readonly int[] CandidateBufferSamples =
        { 32, 48, 64, 96, 128, 160, 192, 224, 256, 384, 448, 512, 768, 1024 };

    /// <summary>
    /// Reads only the first count entries of intervalsUs and leaves that array in arrival order;
    /// count must not exceed its length. When bufferSamples or sampleRate is not positive,
    /// NominalPeriodMs is 0 and the median interval becomes the reference period.
    /// </summary>
    public static AsioCallbackIntervalAnalysis Analyze(int[] intervalsUs, int count,
        int bufferSamples, int sampleRate, double spanMs)
    {
        var result = new AsioCallbackIntervalAnalysis
        {
            SampleCount = count,
            SpanSec = spanMs / 1000.0,
            NominalBufferSamples = bufferSamples,
            SampleRate = sampleRate,
            NominalPeriodMs = bufferSamples > 0 && sampleRate > 0 ? bufferSamples * 1000.0 / sampleRate : 0,
        };
        // With no samples only the label and message are set; every statistic stays 0 and Verdict
        // keeps its default.
        if (count <= 0)
        {
            result.StabilityLabel = "計測なし";
            result.Diagnosis = "コールバックが 1 回も観測できませんでした。";
            return result;
        }

        // ---------- 生の間隔 (具体的な数値として読んだときに誤解が出ない指標) ----------
        var sorted = new int[count];
        // Sorting a copy keeps intervalsUs in arrival order, which the delivery grouping below
        // depends on.
        Array.Copy(intervalsUs, sorted, count);
        Array.Sort(sorted);
        // Summed in a long so that many large intervals cannot overflow an int.
        long sumUs = 0;
        for (int i = 0; i < count; i++) sumUs += sorted[i];
        result.MinMs = sorted[0] / 1000.0;
        result.MaxMs = sorted[count - 1] / 1000.0;
        result.AvgMs = sumUs / 1000.0 / count;
        result.MedianMs = Percentile(sorted, 0.5) / 1000.0;
        result.P99Ms = Percentile(sorted, 0.99) / 1000.0;

        // Reference period in µs, e.g. 128 samples at 48000 Hz gives 2666.7 µs. Math.Max(1, …)
        // keeps it positive when the median is 0, because later code divides by it.
        double periodUs = result.NominalPeriodMs > 0 ? result.NominalPeriodMs * 1000.0 : Math.Max(1, result.MedianMs * 1000.0);

        // 最頻値を求めるビンは周期の 1/100 (最低 5 µs) の幅で、周期の 3 倍か
        // 99.5 パーセンタイルの大きいほうまでを覆う。本数が多すぎるときは幅を広げる。
        double binUs = Math.Max(5, periodUs / 100.0);
        double rangeUs = Math.Max(periodUs * 3, Percentile(sorted, 0.995));
        // Example: a 2666.7 µs period gives 26.67 µs bins over at least 8000 µs, which is 300
        // bins.
        int bins = (int)Math.Ceiling(rangeUs / binUs);
        // An extreme outlier can stretch the range. The cap bounds the array, and the width grows
        // so that the same range is still covered.
        if (bins > 20000)
        {
            bins = 20000;
            binUs = rangeUs / bins;
        }
        bins = Math.Max(1, bins);
        var histogram = new int[bins];
        for (int i = 0; i < count; i++)
        {
            int b = (int)(sorted[i] / binUs);
            // Intervals beyond the range are not counted in this histogram.
            if (b >= 0 && b < bins) histogram[b]++;
        }
        int modeBin = 0;
        // Strict greater-than keeps the lowest bin when counts tie.
        for (int i = 1; i < histogram.Length; i++) if (histogram[i] > histogram[modeBin]) modeBin = i;
        double modeLo = modeBin * binUs;
        double modeHi = (modeBin + 1) * binUs;
        // 最頻値は「binの中央」ではなく、そこに実際に届いた間隔の平均にする。
        // 山が複数のビンにまたがっていても、実際の届き方に近い値になる。
        double sum = 0;
        int inMode = 0;
        for (int i = 0; i < count; i++)
        {
            double v = sorted[i];
            if (v < modeLo) continue;
            // sorted is ascending, so the scan can stop at the first value past the bin.
            if (v >= modeHi) break;
            sum += v;
            inMode++;
        }
        // The bin centre is used only when no interval actually lies inside the mode bin.
        result.ModeMs = (inMode > 0 ? sum / inMode : (modeLo + modeHi) / 2) / 1000.0;
        result.ModeBinWidthMs = binUs / 1000.0;
        result.ModeSharePercent = (double)histogram[modeBin] * 100 / count;

        // ---------- 配信単位に直す ----------
        double burstLimitUs = periodUs * BurstRatio;
        long nearZero = 0, mid = 0;
        for (int i = 0; i < count; i++)
        {
            // Below 0.25 of the period counts as near-zero, and 0.3 to 0.8 counts as mid. Ratios
            // from 0.25 to 0.3, and above 0.8, are counted in neither.
            double ratio = intervalsUs[i] / periodUs;
            if (ratio < BurstRatio) nearZero++;
            else if (ratio >= 0.3 && ratio <= 0.8) mid++;
        }
        result.NearZeroSharePercent = nearZero * 100.0 / count;
        result.MidSharePercent = mid * 100.0 / count;

        // 配信と配信の距離。同じ山陰にいるコールバックを 1 回と数える。
        var serviceIntervals = new List<double>(count);
        // burstBlocks counts callbacks in the current delivery, and burstSum holds the short gaps
        // since that delivery began. blocksPerService counts delivery starts, starting from 1.
        int burstBlocks = 1; double burstSum = 0; bool anyService = false;
        int blocksPerService = 1;
        for (int i = 0; i < count; i++)
        {
            double v = intervalsUs[i];
            // A short gap joins the current delivery until it holds MaxBurstCallbacks callbacks.
            // After that, even a short gap starts a new delivery.
            if (v < burstLimitUs && burstBlocks < MaxBurstCallbacks)
            {
                burstSum += v;
                burstBlocks++;
            }
            else
            {
                // A long gap starts a new delivery, and its distance from the previous start is
                // the short gaps in between plus this gap. Example with a 667 µs limit: 2600, 100,
                // 100, 2600 yields one service interval of 2800 µs. The first start has no
                // predecessor, so nothing is added for it.
                if (anyService) serviceIntervals.Add(burstSum + v);
                anyService = true;
                blocksPerService++;
                burstSum = 0;
                burstBlocks = 1;
            }
        }

        int serviceCount = serviceIntervals.Count;
        result.ServiceCount = serviceCount;
        // With fewer than two delivery starts every service field stays 0. Scoring and text then
        // report too few samples.
        if (serviceCount > 0)
        {
            double svSum = 0, svMin = double.MaxValue, svMax = 0;
            for (int i = 0; i < serviceCount; i++)
            {
                double v = serviceIntervals[i];
                svSum += v;
                if (v < svMin) svMin = v;
                if (v > svMax) svMax = v;
            }
            double svAvg = svSum / serviceCount;
            double variance = 0;
            for (int i = 0; i < serviceCount; i++)
            {
                double diff = serviceIntervals[i] - svAvg;
                variance += diff * diff;
            }
            double sd = Math.Sqrt(variance / serviceCount);
            result.ServicePeriodMs = svAvg / 1000.0;
            result.ServiceStdDevMs = sd / 1000.0;
            result.ServiceCv = svAvg > 0 ? sd / svAvg : 0;
            result.ServiceMinMs = svMin / 1000.0;
            result.ServiceMaxMs = svMax / 1000.0;

            // 配信 1 回あたり何ブロック入っているか。極端なイベントも巻き込むので
            // 「まとめて届く傾向」の指標として見るだけにする。
            result.AvgBlocksPerService = (double)(count + 1) / Math.Max(1, blocksPerService);

            // A delivery gap longer than twice the mean delivery period counts as a stall. For
            // example, a 2.667 ms mean makes anything over 5.333 ms a stall.
            double stallLimit = svAvg * 2;
            int stall = 0; double worst = 0;
            for (int i = 0; i < serviceCount; i++)
            {
                double v = serviceIntervals[i];
                if (v <= stallLimit) continue;
                stall++;
                if (v > worst) worst = v;
            }
            result.StallCount = stall;
            result.StallMaxMs = worst / 1000.0;
        }

        // All three conditions must hold: at least 10 % near-zero intervals, under 5 % mid
        // intervals, and at least 1.2 blocks per delivery.
        result.IsBurstDelivery = result.NearZeroSharePercent >= 10
                                 && result.MidSharePercent < 5
                                 && result.AvgBlocksPerService >= 1.2;

        // 「バッファを n サンプルにしました、結果はこうです」が次のステップになるように、
        // 観測した配信周期に噛み合うバッファサイズを候補として出す。整数倍になるもの。
        if (sampleRate > 0) result.EffectiveBufferSamples = result.ServicePeriodMs * sampleRate / 1000.0;
        // Buffer sizes are suggested only for burst delivery; otherwise the list stays empty.
        if (result.IsBurstDelivery) result.SuggestedBufferSamples = SuggestBufferSizes(result.ServicePeriodMs, sampleRate, bufferSamples);

        (result.StabilityScore, result.StabilityLabel) = ScoreStability(result);
        // P99 is converted back to µs to set the display range.
        result.Histogram = BuildHistogram(sorted, count, periodUs, result.P99Ms * 1000);
        (result.Verdict, result.BurstBadge, result.BurstSummary) = BuildBurstHeadline(result);
        result.BurstVerdict = BuildBurstVerdict(result);
        result.Diagnosis = BuildDiagnosis(result);
        return result;
    }

    /// <summary>
    /// The index is p·(n−1) rounded. For example, with 5 values p = 0.5 picks index 2, and p = 0.99
    /// picks index 4 (3.96 rounded).
    /// </summary>
    private static double Percentile(int[] sortedUs, double p)
    {
        if (sortedUs.Length == 0) return 0;
        int idx = (int)Math.Round(p * (sortedUs.Length - 1));
        return sortedUs[Math.Clamp(idx, 0, sortedUs.Length - 1)];
    }

    /// <summary>
    /// 安定度 (0-100)。配信周期の変動係数を主な軸にし、周期の 2 倍以上の飛び (ストール)
    /// があれば減点する。「ドライバの配信が一貫しているか」を直接見ている。
    /// </summary>
    private static (int score, string label) ScoreStability(AsioCallbackIntervalAnalysis r)
    {
        // Fewer than 8 delivery intervals give score 0 with its own label. The headline and
        // diagnosis use the same threshold.
        if (r.ServiceCount < 8) return (0, "サンプル不足");

        double cv = r.ServiceCv;
        // Piecewise linear in CV: 0 → 100, 0.02 → 92, 0.05 → 80, 0.15 → 55, 0.35 → 25, and 1.0 or
        // more → 0. Example: CV 0.035 lies halfway between 0.02 and 0.05, giving 86.
        double score = cv <= 0.02 ? Lerp(100, 92, cv / 0.02)
                     : cv <= 0.05 ? Lerp(92, 80, (cv - 0.02) / 0.03)
                     : cv <= 0.15 ? Lerp(80, 55, (cv - 0.05) / 0.10)
                     : cv <= 0.35 ? Lerp(55, 25, (cv - 0.15) / 0.20)
                     :              Lerp(25, 0, Math.Min(1, (cv - 0.35) / 0.65));

        double stallRatio = (double)r.StallCount / Math.Max(1, r.ServiceCount);
        // Each 1 % of deliveries that stall costs 4 points, up to 40. For example, 2 stalls in 200
        // deliveries cost 4.
        double stallPenalty = Math.Min(40, stallRatio * 400);
        score -= stallPenalty;
        // Any stall caps the score at 89, so it can never reach the top band, which starts at 90.
        if (r.StallCount > 0) score = Math.Min(score, 89);
        int s = (int)Math.Round(Math.Clamp(score, 0, 100));
        string label = s >= 90 ? "非常に安定" : s >= 75 ? "安定" : s >= 55 ? "ややばらつく" : s >= 30 ? "ばらつきが大きい" : "不安定";
        return (s, label);
    }

    /// <summary>
    /// t is clamped to 0..1, so a CV past a segment's end stays at that end's value.
    /// </summary>
    private static double Lerp(double a, double b, double t) => a + (b - a) * Math.Clamp(t, 0, 1);

    /// <summary>
    /// 観測した配信周期に噛み合うバッファサイズ。配信周期はバッファサイズの整数倍で刻まれる
    /// (64 の場合 2.667 ms = 64 × 2) ので、それに一致する候補を返す。
    /// </summary>
    private static IReadOnlyList<int> SuggestBufferSizes(double servicePeriodMs, int sampleRate, int currentSamples)
    {
        // Walks the candidates in ascending order and keeps the first two that pass three tests. A
        // candidate must be larger than the current size, at least 98 % of the delivery period,
        // and within 6 % of a whole multiple of it. Example at 48000 Hz, 2.667 ms deliveries,
        // current 64: 96 (2.0 ms) is too short and 128 is 1.0×. Then 160, 192 and 224 miss by more
        // than 6 %, and 256 is 2.0×, so the result is 128 and 256.
        if (servicePeriodMs <= 0 || sampleRate <= 0) return Array.Empty<int>();
        var result = new List<int>(2);
        foreach (var candidate in CandidateBufferSamples)
        {
            if (candidate <= currentSamples) continue; // 今より小さくても意味がない
            double candidatePeriodMs = candidate * 1000.0 / sampleRate;
            // 配信より短いバッファにすると配信と噛み合わず、間に合わない
            if (candidatePeriodMs < servicePeriodMs * 0.98) continue;
            double multiple = candidatePeriodMs / servicePeriodMs;
            // 整数倍に近いか。
            double target = Math.Round(multiple);
            // target is at least 1 here, because the 98 % check makes multiple at least 0.98.
            if (Math.Abs(multiple - target) / target > 0.06) continue;
            result.Add(candidate);
            if (result.Count >= 2) break;
        }
        return result;
    }

    /// <summary>ヒストグラムを固定の 64 本に整える。描画側の <see cref="AsioCallbackIntervalHistogram"/> の
    /// 固定配列と件数を合わせている。</summary>
    private static AsioIntervalHistogramBar[] BuildHistogram(int[] sortedUs, int count, double periodUs, double p99Us)
    {
        // The display range covers 2.5 periods or 5 % past P99, whichever is larger, cut into 64
        // equal bars. For example, a 2666.7 µs period with a small P99 gives 6666.7 µs and 104.2
        // µs bars.
        double maxUs = Math.Max(periodUs * 2.5, p99Us * 1.05);
        if (maxUs <= 0) maxUs = Math.Max(1, sortedUs[count - 1]);
        double binUs = maxUs / DisplayBins;
        var counts = new long[DisplayBins];
        for (int i = 0; i < count; i++)
        {
            int b = (int)(sortedUs[i] / binUs);
            // Unlike the mode histogram, intervals past the range are piled into the last bar
            // rather than dropped.
            if (b >= DisplayBins) b = DisplayBins - 1;
            if (b < 0) b = 0;
            counts[b]++;
        }
        var result = new AsioIntervalHistogramBar[DisplayBins];
        for (int b = 0; b < DisplayBins; b++)
        {
            double loUs = b * binUs, hiUs = (b + 1) * binUs;
            result[b] = new AsioIntervalHistogramBar
            {
                LoMs = loUs / 1000.0,
                HiMs = hiUs / 1000.0,
                Count = counts[b],
                SharePercent = counts[b] * 100.0 / count,
                IsBurstRegion = (loUs + hiUs) / 2 < periodUs * BurstRatio,
            };
        }
        return result;
    }

    /// <summary>一目で分かる 3 段階の判定 (◯ / △ / 判定できず)。</summary>
    private static (AsioIntervalVerdict verdict, string badge, string summary) BuildBurstHeadline(AsioCallbackIntervalAnalysis r)
    {
        // Checks run from no data, to too few deliveries, to one block per delivery, to batched
        // delivery.
        if (r.SampleCount <= 0) return (AsioIntervalVerdict.None, "", "");
        if (r.ServiceCount < 8)
            return (AsioIntervalVerdict.Undecided, "判定できず",
                "サンプルが足りません。計測時間を延ばすか、オーディオが動いている状態で計測してください。");
        if (!r.IsBurstDelivery)
        {
            string expected = r.NominalPeriodMs > 0
                ? $"{r.NominalPeriodMs:0.00} ms ごとに 1 ブロックずつ届いています"
                : "1 回のコールバックにつき 1 ブロックが届いています";
            return (AsioIntervalVerdict.AsSpecified, "◯ 設定どおり",
                $"{expected} (平均 {r.AvgBlocksPerService:0.00} ブロック/回)。");
        }
        string nominal = r.NominalPeriodMs > 0
            ? $"指定 {r.NominalPeriodMs:0.00} ms に対し、" : "";
        return (AsioIntervalVerdict.Batched, "△ まとめて届く",
            $"{nominal}実際は {r.ServicePeriodMs:0.00} ms ごとに平均 " +
            $"{r.AvgBlocksPerService:0.00} ブロックまとめて届いています。");
    }

    /// <summary>こうなる背景事情を説明する 2 つ目の見出し文。数値はバッジのよこに出ている。</summary>
    private static string BuildBurstVerdict(AsioCallbackIntervalAnalysis r)
    {
        // Returns empty in the same cases where the headline reports no data or undecided.
        if (r.SampleCount <= 0 || r.ServiceCount < 8) return "";
        if (!r.IsBurstDelivery)
            return $"間隔の分布に「ほぼ 0」の群 ({r.NearZeroSharePercent:0.0}%) がなく、山は周期のまわりに 1 つだけです。" +
                   $"ドライバは 1 ブロックずつ配っていて、指定したバッファサイズがそのまま実効周期になっています。";

        var sb = new System.Text.StringBuilder();
        sb.Append($"間隔の分布が「ほぼ 0」({r.NearZeroSharePercent:0.0}%) と「周期の 2 倍前後」の二つの山に分かれています。")
          .Append($"中間 (周期の 0.3〜0.8 倍) が {r.MidSharePercent:0.0}% しかないので、ジッタが大きいのではなく、")
          .Append($"ドライバが複数ブロックをまとめて配っていると判定できます。");
        if (r.NominalBufferSamples > 0 && r.NominalPeriodMs > 0)
        {
            // Ratio of the measured delivery period to the nominal one. The Max keeps the divisor
            // away from zero.
            sb.Append($" 実効周期は指定の {r.ServicePeriodMs / Math.Max(0.0001, r.NominalPeriodMs):0.0} 倍");
            if (r.EffectiveBufferSamples > 0) sb.Append($" (約 {r.EffectiveBufferSamples:0} サンプル相当)");
            sb.Append($"で、{r.NominalBufferSamples} サンプルを指定しても低遅延にはなっていません。");
        }
        // 「period ≒ バッファサイズ × n」の整数倍関係を、測定された値から説明する。
        double ratio = r.ServicePeriodMs / 1.0;
        // The delivery period is compared with the nearest whole number of milliseconds. The
        // sentence is added when it is within 0.15 ms and at least 1, so 2.05 ms qualifies and
        // 2.667 ms does not.
        if (Math.Abs(ratio - Math.Round(ratio)) < 0.15 && Math.Round(ratio) >= 1)
            sb.Append($" 実効周期が 1 ms の約 {Math.Round(ratio):0} 倍なので、USB のポーリング間隔で駆動されている典型です。");
        // Added only when the nominal period is known and the mode falls inside the burst region.
        if (r.NominalPeriodMs > 0 && r.ModeMs < r.NominalPeriodMs * BurstRatio)
            sb.Append($" 下の最頻値が {r.ModeMs:0.000} ms と極端に短いのはまとめて届いた 2 発目以降の間隔で、")
              .Append("実際に音が届く周期ではありません。");
        if (r.SuggestedBufferSamples.Count > 0)
        {
            var labels = new List<string>();
            foreach (int sample in r.SuggestedBufferSamples)
                labels.Add(r.SampleRate > 0 ? $"{sample} サンプル ({sample * 1000.0 / r.SampleRate:0.00} ms)" : $"{sample} サンプル");
            sb.Append($" バッファを {string.Join(" か ", labels)} にすると配信の刻みと噛み合い、無駄な待ちと取りこぼしが減ります。");
        }
        else
        {
            sb.Append(" バッファを実効周期の整数倍にあたるサイズへ上げると、配信の刻みと噛み合います。");
        }
        return sb.ToString();
    }

    /// <summary>
    /// 診断文。配信単位に数えても山が 2 つある場合でも、山の数だけで「不安定」と断じない。
    /// 配信の周期のばらつきと、周期の 2 倍を超える飛びで判断する。
    /// </summary>
    private static string BuildDiagnosis(AsioCallbackIntervalAnalysis r)
    {
        // Same guards and messages as the empty case in Analyze and the headline's
        // too-few-deliveries case.
        if (r.SampleCount <= 0) return "コールバックが 1 回も観測できませんでした。";
        if (r.ServiceCount < 8) return "サンプルが足りません。計測時間を延ばすか、オーディオが動いている状態で計測してください。";

        var sb = new System.Text.StringBuilder();
        string scope = r.IsBurstDelivery ? "まとめ配信を 1 回と数えた配信リズム" : "コールバックの間隔";
        sb.Append($"{scope}は {r.ServicePeriodMs:0.000} ms を中心に ±{r.ServiceStdDevMs:0.000} ms ")
          .Append($"(周期比 {r.ServiceCv * 100:0.0}%) のばらつきです。");
        // Bands match the thresholds used for the stability label.
        sb.Append(r.StabilityScore switch
        {
            >= 90 => " ドライバの配信は非常に規則正しく、締切に対する余裕も安定して確保できています。",
            >= 75 => " 実用上は問題のない範囲です。まれに間隔が伸びますが、バッファで吸収できる大きさです。",
            >= 55 => " ばらつきがやや大きめです。バッファを小さくしていると、負荷が上がったときに取りこぼしが出やすくなります。",
            >= 30 => " ばらつきが大きく、コールバックの到着が読みにくい状態です。バッファサイズを 1 段上げるか、他のアプリの負荷を下げてください。",
            _ => " 間隔が安定していません。このままでは音切れが起きやすい状態です。バッファサイズを上げる、電源プランを高パフォーマンスにする、USB ハブを介さず直結する、といった対処を試してください。",
        });

        if (r.StallCount > 0)
        {
            // Percentage of deliveries that stalled. The extra advice appears from 0.1 %, i.e. one
            // stall in 1000 deliveries.
            double stallRate = (double)r.StallCount * 100 / Math.Max(1, r.ServiceCount);
            sb.Append($" 周期の 2 倍を超える飛び (ストール) が {r.StallCount} 回 ({stallRate:0.00}%)、最大 {r.StallMaxMs:0.0} ms ありました。")
              .Append("これは実際に音が途切れうる大きさです。");
            if (stallRate >= 0.1) sb.Append(" 他アプリの負荷・省電力設定・USB の共有を疑ってください。");
        }
        else sb.Append(" 周期の 2 倍を超える飛びはありませんでした。");

        return sb.ToString();
    }
}
