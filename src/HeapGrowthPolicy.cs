/*
 * Decides from a history of gen2 heap sizes, taken after gen2 GCs, whether the heap keeps growing,
 * and turns the outcome into notification text. Tracker stores the points in a ring buffer with
 * one point per 15 second bucket. Assess takes the points inside the window and fits least squares
 * slopes over the whole window and over the recent window. It also compares the minimum size in
 * each third of the window. It fills the report step by step, so an early return still carries the
 * numbers computed so far, and Reason names the check that decided. Title, Detail and FormatUptime
 * format a report for display.
 */
namespace PribeZa;

/// <summary>
/// gen2 ヒープが増え続けているかの判定。UI から分けてテストできる純粋ロジック。
///
/// 次の 2 系統がそろったときだけ警告する:
///   - 傾き系 ... ウォームアップを抜いた窓全体と直近窓で、gen2 GC 後サイズの
///                回帰直線の傾きが閾値を超えている
///   - 床系   ... 窓を 3 等分した各区間の最小値 (床) が下がらず、
///                最初から最後の区間まで上がっている
/// </summary>
public static class HeapGrowthPolicy
{
    /// <summary>
    /// MB throughout is 2^20 bytes.
    /// </summary>
    public const double BytesPerMB = 1024.0 * 1024.0;

    /// <summary>通知のタイトル。詳細は Detail。</summary>
    public static string Title(double growthMBPerSec)
        => $"メモリが増え続けています (毎秒約 {growthMBPerSec:0.0}MB)";

    /// <summary>通知の本文。根拠の数字を人に読める形にする。</summary>
    public static string Detail(HeapGrowthReport r)
    {
        // MaxGen2PauseMs stays 0 when Assess returned before reading pauses, or when no pause was
        // above 0, so 0 is shown as unknown.
        string pause = r.MaxGen2PauseMs > 0 ? $"{r.MaxGen2PauseMs:0}ms" : "不明";
        return $"GC のあとも残るメモリ (gen2) が {r.Gen2MB:N0}MB あり、直近 {r.WindowMinutes:0} 分で " +
               $"毎秒約 {r.GrowthMBPerSec:0.00}MB ずつ増えています " +
               $"({r.FirstGen2MB:N0}MB → {r.Gen2MB:N0}MB、gen2 GC {r.SampleCount} 回ぶん)。" +
               $"その間の gen2 GC による停止は最大 {pause}。起動から {FormatUptime(r.UptimeSec)}。" +
               "このまま増えると GC の停止が長くなり、音が途切れるようになります。";
    }

    /// <summary>通知の本文の 2 行目。取れる手立て。</summary>
    public const string SuggestedAction = "アプリを再起動すると一旦戻ります。この診断を送ってください (原因の特定に使います)";

    /// <summary>起動からの経過時間の表示。</summary>
    public static string FormatUptime(long sec)
    {
        // Seconds are dropped: 3725 gives "1 時間 2 分", and 125 gives "2 分".
        if (sec < 0) sec = 0;
        long h = sec / 3600;
        int m = (int)(sec % 3600 / 60);
        return h > 0 ? $"{h} 時間 {m} 分" : $"{m} 分";
    }

    /// <summary>履歴から増加を判定する。Reason に判定の理由を入れる。</summary>
    public static HeapGrowthReport Assess(Tracker t, long nowMs, long processStartMs, Thresholds th)
    {
        var report = new HeapGrowthReport
        {
            UptimeSec = Math.Max(0, (nowMs - processStartMs) / 1000),
            TotalGen2Gcs = t.TotalGen2Gcs,
        };

        // ウォームアップ明け、かつ最長窓の中の点だけを使う。
        long windowStart = Math.Max(processStartMs + th.WarmupMs, nowMs - th.MaxWindowMs);
        int count = t.Count;
        int first = 0;
        while (first < count && t.TimeAt(first) < windowStart) first++;
        int samples = count - first;
        report.SampleCount = samples;
        // The current size comes from the newest point even when it falls before the window.
        if (count > 0) report.Gen2MB = t.Gen2At(count - 1) / BytesPerMB;
        if (samples <= 0)
        {
            // "warmup" while still inside the warmup period; otherwise no gen2 GC landed in the
            // window.
            report.Reason = nowMs - processStartMs < th.WarmupMs ? "warmup" : "no-gen2-gc";
            return report;
        }

        long startMs = t.TimeAt(first);
        long endMs = t.TimeAt(count - 1);
        report.FirstGen2MB = t.Gen2At(first) / BytesPerMB;
        // Measured from the first point to the last point in the window, not from windowStart to
        // now.
        report.WindowMinutes = (endMs - startMs) / 60_000.0;

        double maxPause = 0;
        for (int i = first; i < count; i++)
            maxPause = Math.Max(maxPause, t.PauseAt(i));
        report.MaxGen2PauseMs = maxPause;

        if (samples < th.MinSamples)
        {
            report.Reason = "too-few-gen2-gcs";
            return report;
        }
        if (endMs - startMs < th.MinWindowMs)
        {
            report.Reason = "window-too-short";
            return report;
        }

        // Time is measured in seconds from startMs, so the slope is in bytes per second.
        double slope = Slope(t, first, count, startMs);
        report.GrowthMBPerSec = slope / BytesPerMB;

        // 直近窓: 窓に入る最初の点の 1 つ手前から取る。
        int recentFrom = count - 1;
        // Example: points at 0, 6, 12 and 18 min with a 10 min recent window move recentFrom back
        // to the 12 min point, since 6 is before 18 - 10.
        while (recentFrom > first && t.TimeAt(recentFrom - 1) >= endMs - th.RecentWindowMs)
            recentFrom--;
        // Then one more point back, to 6 min, so the recent slope covers the whole recent window.
        if (recentFrom > first) recentFrom--;
        double recentSlope = count - recentFrom >= 2
            ? Slope(t, recentFrom, count, t.TimeAt(recentFrom))
            : 0;
        report.RecentGrowthMBPerSec = recentSlope / BytesPerMB;

        // 床: 窓を 3 等分し、区間ごとの最小値を取る。
        double span = endMs - startMs;
        // NaN marks a third that has no point yet.
        double floor1 = double.NaN, floor2 = double.NaN, floor3 = double.NaN;
        for (int i = first; i < count; i++)
        {
            // Position runs from 0 for the first point to 1 for the last, so when span is positive
            // floor1 and floor3 each hold at least one point. Example: 12 min into a 30 min window
            // gives 0.4, the middle third.
            double position = (t.TimeAt(i) - startMs) / span;
            double bytes = t.Gen2At(i);
            if (position < 1.0 / 3)
                floor1 = double.IsNaN(floor1) ? bytes : Math.Min(floor1, bytes);
            else if (position < 2.0 / 3)
                floor2 = double.IsNaN(floor2) ? bytes : Math.Min(floor2, bytes);
            else
                floor3 = double.IsNaN(floor3) ? bytes : Math.Min(floor3, bytes);
        }

        // Example: a latest size of 600 MB gives 2% = 12 MB, which is above the 8 MB minimum, so
        // 12 MB is used.
        double tolerance = Math.Max((double)th.FloorToleranceMinBytes, th.FloorToleranceRatio * t.Gen2At(count - 1));
        bool floorNotFalling = true;
        double previous = floor1;
        // An empty middle third is skipped, and the last third is then compared with the first.
        if (!double.IsNaN(floor2))
        {
            if (!double.IsNaN(previous) && floor2 < previous - tolerance) floorNotFalling = false;
            previous = floor2;
        }
        if (!double.IsNaN(floor3) && !double.IsNaN(previous) && floor3 < previous - tolerance)
            floorNotFalling = false;

        // The centres of the first and last thirds lie 2/3 of the span apart, converted to
        // seconds. Example: 400 MB to 460 MB over a 30 min span is 60 MB in 1200 s, or 0.05 MB/s.
        double floorSlope = !double.IsNaN(floor1) && !double.IsNaN(floor3)
            ? (floor3 - floor1) / (span * 2 / 3 / 1000)
            : 0;
        report.FloorGrowthMBPerSec = floorSlope / BytesPerMB;

        // The checks run in this order; the floor and recent slopes need only half the threshold,
        // while the overall slope needs all of it.
        if (slope < th.MinGrowthBytesPerSec)
        {
            report.Reason = "slow";
            return report;
        }
        if (!floorNotFalling || floorSlope < th.MinGrowthBytesPerSec * 0.5)
        {
            report.Reason = "floor-not-rising";
            return report;
        }
        if (recentSlope < th.MinGrowthBytesPerSec * 0.5)
        {
            report.Reason = "not-growing-now";
            return report;
        }
        if (t.Gen2At(count - 1) < th.MinGen2Bytes)
        {
            report.Reason = "below-floor";
            return report;
        }

        report.Warn = true;
        report.Reason = "sustained-growth";
        return report;
    }

    /// <summary>最小二乗の傾き (bytes/s)。2 点未満または時刻が揃っていれば 0。</summary>
    private static double Slope(Tracker t, int from, int to, long t0)
    {
        // A slope needs at least two points.
        int n = to - from;
        if (n < 2) return 0;

        double sumX = 0, sumY = 0;
        for (int i = from; i < to; i++)
        {
            // x is measured in seconds from t0 rather than in absolute epoch milliseconds.
            sumX += (t.TimeAt(i) - t0) / 1000.0;
            sumY += t.Gen2At(i);
        }
        double meanX = sumX / n;
        double meanY = sumY / n;

        double sumXY = 0, sumXX = 0;
        for (int i = from; i < to; i++)
        {
            double dx = (t.TimeAt(i) - t0) / 1000.0 - meanX;
            sumXY += dx * (t.Gen2At(i) - meanY);
            sumXX += dx * dx;
        }
        // sumXX is 0 when every point has the same time.
        return sumXX > 0 ? sumXY / sumXX : 0;
    }

    /// <summary>
    /// gen2 GC 後サイズの履歴。15 秒窓ごとに 1 点を持つリングバッファ。
    /// </summary>
    public sealed class Tracker
    {
        public const int Capacity = 256;
        public const long BucketMs = 15_000;

        public int Count => count;
        /// <summary>Add された gen2 GC の総数 (窓でまとめる前の数)。</summary>
        public long TotalGen2Gcs => totalSamples;

        /// <summary>
        /// Parallel arrays, one slot per bucket, all indexed by the same slot number.
        /// </summary>
        private readonly long[] timeMs = new long[Capacity];
        private readonly long[] gen2Bytes = new long[Capacity];
        /// <summary>その窓の gen2 GC による停止時間の最大。</summary>
        private readonly double[] pauseMs = new double[Capacity];
        /// <summary>
        /// head is the next slot to write; once count reaches Capacity, writing there overwrites
        /// the oldest point.
        /// </summary>
        private int head;
        private int count;
        /// <summary>
        /// The MinValue sentinel, together with the count check, makes the first Add after Clear
        /// always open a new slot.
        /// </summary>
        private long lastBucket = long.MinValue;
        private long totalSamples;

        public void Clear()
        { head = count = 0; lastBucket = long.MinValue; totalSamples = 0; }

        /// <summary>
        /// 同じ 15 秒窓に入った分は新しい方で上書きする
        /// (Capacity 256 で最短でも約 64 分ぶん。totalSamples は上書きでも数える)。
        /// </summary>
        public void Add(long unixMs, long gen2SizeAfterBytes, double gcPauseMs)
        {
            totalSamples++;
            // Example: 30 000 ms and 44 999 ms both fall in bucket 2, so the second one replaces
            // the first.
            long bucket = unixMs / BucketMs;
            if (count > 0 && bucket == lastBucket)
            {
                // The most recently written slot is one before head, wrapping from 0 to 255.
                int last = (head - 1 + Capacity) % Capacity;
                timeMs[last] = unixMs;
                gen2Bytes[last] = gen2SizeAfterBytes;
                // The pause keeps the largest value seen in the bucket, unlike time and size,
                // which keep the latest.
                if (gcPauseMs > pauseMs[last]) pauseMs[last] = gcPauseMs;
                return;
            }
            lastBucket = bucket;
            timeMs[head] = unixMs;
            gen2Bytes[head] = gen2SizeAfterBytes;
            pauseMs[head] = gcPauseMs;
            head = (head + 1) % Capacity;
            if (count < Capacity) count++;
        }

        /// <summary>
        /// Logical index 0 is the oldest point. Example: head 3 with count 256 maps i=0 to slot 3;
        /// adding Capacity keeps the sum from going negative for any i from 0 to count - 1.
        /// </summary>
        internal long TimeAt(int i) => timeMs[(head - count + i + Capacity) % Capacity];
        internal long Gen2At(int i) => gen2Bytes[(head - count + i + Capacity) % Capacity];
        internal double PauseAt(int i) => pauseMs[(head - count + i + Capacity) % Capacity];

        public HeapGrowthReport Assess(long nowUnixMs, long processStartUnixMs, Thresholds? th = null)
            => HeapGrowthPolicy.Assess(this, nowUnixMs, processStartUnixMs, th ?? Thresholds.Default);
    }

    /// <summary>
    /// Values can only be set in an initializer; anything not set keeps its default.
    /// </summary>
    public sealed class Thresholds
    {
        /// <summary>起動直後は「成長」か「起動時の組み立て」か分からないので測らない。</summary>
        public long WarmupMs { get; init; } = 5 * 60_000;
        /// <summary>傾きを取る窓の最短。</summary>
        public long MinWindowMs { get; init; } = 10 * 60_000;
        /// <summary>傾きを取る窓の最長。古い点を混ぜない。</summary>
        public long MaxWindowMs { get; init; } = 60 * 60_000;
        /// <summary>今その瞬間に増えているかを見る窓。成長が終わった後は通知しない。</summary>
        public long RecentWindowMs { get; init; } = 10 * 60_000;
        /// <summary>判定に要る最少の点数 (2 点では傾きが確かめられない)。</summary>
        public int MinSamples { get; init; } = 3;
        /// <summary>gen2 の増加の閾値 (bytes/s)。0.1MB/s = 毎時 360MB。</summary>
        public double MinGrowthBytesPerSec { get; init; } = 0.1 * 1048576;
        /// <summary>gen2 がこれより少なければ通知しない。</summary>
        public long MinGen2Bytes { get; init; } = 300L * 1048576;
        /// <summary>床の下がりとして許す幅 (現在の gen2 に対する割合)。</summary>
        public double FloorToleranceRatio { get; init; } = 0.02;
        /// <summary>床の下がりとして許す幅の最小 (bytes)。</summary>
        public long FloorToleranceMinBytes { get; init; } = 8 * 1048576;

        /// <summary>
        /// The shared instance used when Tracker.Assess gets no thresholds.
        /// </summary>
        public static Thresholds Default { get; } = new();
    }
}
