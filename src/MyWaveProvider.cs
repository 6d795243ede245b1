/*
 * Supplies one playback device with audio: each Read pulls interleaved PCM16 from the current
 * AudioMixer into a reusable scratch buffer, applies the role's master volume and the monitor-only
 * test signals, converts the result to the device format (float32, packed 24-bit, 32-bit or
 * PCM16), and pads whatever is left of the request with silence. Around that path it gathers
 * diagnostics. On WASAPI, call intervals and request sizes go into 120 one-second bucket rings and
 * a 64-entry ring of recent requests, and burst episodes are written into a static ring that all
 * instances share. On ASIO, each stage's timing is reported to AsioManager. The public Get*
 * methods read those rings back for display, and all of this state is updated inside Read without
 * locks.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace PribeZa
{
    /// <summary>
    /// WasapiOut / ASIO 向けの WaveProvider。AudioMixer から PCM16 を引き、
    /// 出力形式へ変換して指定バイト数で返す。
    /// WaveFormat は AudioMixer のターゲットを返す。
    /// </summary>
    public class MyWaveProvider : IWaveProvider
    {
        /// <summary>
        /// Read dereferences this once per call. SetRenderMixer can replace it between calls, so
        /// one callback always mixes from a single mixer.
        /// </summary>
        private AudioMixer audioMixer;
        /// <summary>
        /// The device format. Its SampleRate, Channels and BitsPerSample drive every frame and
        /// period calculation, and the constructor uses it once to choose the conversion path.
        /// </summary>
        private WaveFormat waveFormat;

        /// <summary>
        /// StatReadCount and StatReadBytes are plain public counters bumped once per Read.
        /// StatReadBytes adds the full count returned, padding included.
        /// </summary>
        public int StatReadCount = 0;
        public int StatReadBytes = 0;
        /// <summary>
        /// Absolute PCM16 peak of the most recent Read's mix, taken after master volume and the
        /// monitor test signals and before format conversion. It is recomputed from zero on every
        /// call.
        /// </summary>
        public int StatMaxVol = 0;
        /// <summary>
        /// Read only ever sets this to true, when StatMaxVol first exceeds StatPeakThreshold, and
        /// it stamps StatPeakTime at that moment. It never sets it back to false.
        /// </summary>
        public bool StatIsPeak = false;
        public DateTime StatPeakTime;
        public AudioRoleId Role;
        public AudioBackendKind BackendKind;
        /// <summary>
        /// When true, Read passes the requested frame count to BgmPlayer before mixing, so the BGM
        /// advances in step with this device's consumption.
        /// </summary>
        public bool DrivesBgmClock = false;

        // --- Read() 呼び出し間隔 (WASAPI コールバック間隔の近似) ---
        // 間隔だけでなく期待周期の 1.5x/2.0x 超過回数も残す。
        private long lastReadTimestamp = 0;
        /// <summary>
        /// Duration of the previous request at the device sample rate. The gap before the next Read
        /// is judged against it, because a callback that asked for 10 ms of audio should be
        /// followed by another roughly 10 ms later.
        /// </summary>
        private int lastExpectedPeriodUs = 0;
        /// <summary>
        /// Counts only WASAPI reads where both the sample rate and the requested frame count are
        /// positive.
        /// </summary>
        public long TotalRequestedSamples { get; private set; } = 0;
        public long ReadIntervalCount { get; private set; } = 0;
        public long MaxIntervalUs { get; private set; } = 0;
        public long IntervalOver1_5xCount { get; private set; } = 0;
        public long IntervalOver2xCount { get; private set; } = 0;
        public long LastOver2xIntervalUs { get; private set; } = 0;

        /// <summary>直近 2x 超過からの経過 ms (未発生なら -1)。</summary>
        public long LastOver2xAgeMs
        {
            get
            {
                // A zero timestamp means no interval has exceeded twice the expected period yet.
                if (lastOver2xTimestamp <= 0)
                    return -1;
                return (Stopwatch.GetTimestamp() - lastOver2xTimestamp) * 1000 / Stopwatch.Frequency;
            }
        }

        /// <summary>直近の Read (=1 コールバック) から期待される周期 us (= 要求サンプル×1,000,000/SR)。</summary>
        public int ExpectedPeriodUs => lastExpectedPeriodUs;

        // --- HW 由来ドライ検出 ---
        //   共有: 要求サンプル数がバッファフレーム数以上なら HW 供給不足とみなす
        //   排他: Read 間隔が期待周期×2 超ならドライとみなす
        public int DryDetectBufferFrames = 0;
        /// <summary>
        /// Selects the dry test in DetectRenderDry: false compares request size with the buffer,
        /// true compares the interval with twice the previous expected period.
        /// </summary>
        public bool DryDetectExclusive = false;
        public long RenderDryEvents = 0;

        /// <summary>
        /// Works from the previous timestamp and expected period, which Read captures before
        /// RecordReadInterval overwrites them. Example, shared mode with a 480-frame buffer: a
        /// 480-frame request counts as dry. Exclusive mode with a 10000 us expected period: a 25000
        /// us gap counts as dry.
        /// </summary>
        private void DetectRenderDry(long prevReadTicks, int prevExpectedUs, long nowTicks, int requestSamples)
        {
            // Detection stays off until a positive buffer size is set. The first Read after start
            // is skipped because there is no earlier timestamp to compare.
            if (DryDetectBufferFrames <= 0 || prevReadTicks == 0)
                return;
            bool dry;
            if (!DryDetectExclusive)
                dry = requestSamples >= DryDetectBufferFrames;
            else
            {
                // Stopwatch ticks are converted to microseconds by multiplying first and then
                // dividing by Frequency, which keeps sub-tick precision.
                long intervalUs = (nowTicks - prevReadTicks) * 1_000_000L / Stopwatch.Frequency;
                dry = prevExpectedUs > 0 && intervalUs > prevExpectedUs * 2L;
            }
            if (dry)
                RenderDryEvents++;
        }
        /// <summary>
        /// All-time maximum request in frames. It is never reset, unlike the windowed values read
        /// through GetRecentMaxConsumed100ms.
        /// </summary>
        public int MaxRequestSamples { get; private set; } = 0;
        // 要求サンプルの直近 100 ms スライディング最大値（<= 消費の担保）
        public int MaxConsumed100msSamples { get; private set; } = 0;

        private long lastOver2xTimestamp = 0;

        // 1 秒バケット × 120 のリングで、窓内の最大間隔・100 ms 消費合計を集計する。
        private const int IntervalBucketCount = 120;
        /// <summary>
        /// Each ring slot is indexed by the absolute second mod 120 and stores which second it
        /// holds. A slot left over from 120 s earlier is therefore reset rather than merged into
        /// the new second.
        /// </summary>
        private readonly long[] bucketSecond = new long[IntervalBucketCount];
        private readonly long[] bucketMaxUs = new long[IntervalBucketCount];
        private const int ConsumeRingSize = 64;
        /// <summary>
        /// The 64 most recent WASAPI requests, written round-robin at consumeHead. The 100 ms sum
        /// can only count requests still present in this ring.
        /// </summary>
        private readonly long[] consumeTicks = new long[ConsumeRingSize];
        private readonly int[] consumeSamples = new int[ConsumeRingSize];
        private int consumeHead = 0;
        /// <summary>
        /// Per-second maximum of the 100 ms consumption sum, indexed like bucketSecond.
        /// </summary>
        private readonly long[] cBucketSecond = new long[IntervalBucketCount];
        private readonly int[] cBucketMax = new int[IntervalBucketCount];

        // --- Read() 要求サイズ統計 (1秒バケットの平均 ±1SD 表示用) ---
        private readonly long[] sizeBucketSecond = new long[IntervalBucketCount];
        private readonly int[] sizeBucketCount = new int[IntervalBucketCount];
        private readonly long[] sizeBucketSum = new long[IntervalBucketCount];
        private readonly long[] sizeBucketSumSq = new long[IntervalBucketCount];
        private readonly int[] sizeBucketMin = new int[IntervalBucketCount];
        private readonly int[] sizeBucketMax = new int[IntervalBucketCount];

        // 消費 burst の区間を固定長リングに記録する（診断表示用）
        private const int RenderBurstEventCapacity = 64;
        /// <summary>
        /// Static, so bursts from every MyWaveProvider instance land in one shared 64-slot ring.
        /// The episode fields below are shared across instances as well.
        /// </summary>
        private static readonly RenderBurstSlot[] renderBurstSlots = CreateRenderBurstSlots();
        private static long renderBurstTotalCount = 0;
        /// <summary>
        /// Zero means no burst episode is open. A nonzero value is the Stopwatch tick of the first
        /// read that crossed the threshold.
        /// </summary>
        private static long burstEpisodeStartTick = 0;
        private static long burstEpisodeStartUnixMs = 0;
        private static int burstPeakConsumed = 0;
        private static int burstPeakRequest = 0;

        private sealed class RenderBurstSlot
        {
            public long Sequence;
            public long UnixMs;
            public double DurationMs;
            public int PeakConsumed100msSamples;
            public int PeakRequestSamples;
        }

        private static RenderBurstSlot[] CreateRenderBurstSlots()
        {
            var slots = new RenderBurstSlot[RenderBurstEventCapacity];
            for (int i = 0; i < slots.Length; i++)
                slots[i] = new RenderBurstSlot();
            return slots;
        }

        /// <summary>
        /// Each event claims a unique sequence number from Interlocked.Increment, and the slot is
        /// (seq - 1) mod 64, so event 65 overwrites event 1. Sequence is zeroed before the fields
        /// are written and set to seq afterwards, which lets a reader detect a slot that is being
        /// rewritten.
        /// </summary>
        private static void RecordRenderBurstEvent(long unixMs, double durationMs, int peakConsumed, int peakRequest)
        {
            long seq = Interlocked.Increment(ref renderBurstTotalCount);
            RenderBurstSlot slot = renderBurstSlots[(int)((seq - 1) % RenderBurstEventCapacity)];
            Volatile.Write(ref slot.Sequence, 0L);
            slot.UnixMs = unixMs;
            slot.DurationMs = durationMs;
            slot.PeakConsumed100msSamples = peakConsumed;
            slot.PeakRequestSamples = peakRequest;
            Volatile.Write(ref slot.Sequence, seq);
        }

        /// <summary>記録済みの burst 区間（新しい順、最大 64 件）。</summary>
        public static List<WasapiRenderBurstEventDiagnostics> GetRenderBurstEvents()
        {
            var events = new List<WasapiRenderBurstEventDiagnostics>();
            long total = Interlocked.Read(ref renderBurstTotalCount);
            // Only the last 64 sequence numbers can still be in the ring. Example: total 70 gives
            // sequences 70 down to 7, and total 3 gives 3 down to 1.
            long oldest = Math.Max(1L, total - RenderBurstEventCapacity + 1);
            for (long seq = total; seq >= oldest; seq--)
            {
                RenderBurstSlot slot = renderBurstSlots[(int)((seq - 1) % RenderBurstEventCapacity)];
                // A mismatch here means the slot is mid-write or already holds a newer event, so
                // it is skipped.
                if (Volatile.Read(ref slot.Sequence) != seq)
                    continue;
                long unixMs = slot.UnixMs;
                double durationMs = slot.DurationMs;
                int peakConsumed = slot.PeakConsumed100msSamples;
                int peakRequest = slot.PeakRequestSamples;
                // The second check confirms the slot was not rewritten while its fields were being
                // copied. If it was, the copy may mix two events and is dropped.
                if (Volatile.Read(ref slot.Sequence) != seq)
                    continue;
                events.Add(new WasapiRenderBurstEventDiagnostics
                {
                    UnixMs = unixMs,
                    DurationMs = durationMs,
                    PeakConsumed100msSamples = peakConsumed,
                    PeakRequestSamples = peakRequest
                });
            }
            return events;
        }

        /// <summary>Read() 要求サイズの窓集計 (平均 ±1SD)。</summary>
        public readonly struct ReadSizeStats
        {
            public ReadSizeStats(long count, double mean, double stdDev, int min, int max)
            {
                Count = count;
                Mean = mean;
                StdDev = stdDev;
                Min = min;
                Max = max;
            }

            public long Count { get; }
            public double Mean { get; }
            public double StdDev { get; }
            public int Min { get; }
            public int Max { get; }
        }

        // Read 間隔・要求サンプルを記録する
        private void RecordReadInterval(long nowTicks, int requestSamples)
        {
            // Copies the previous timestamp and period before overwriting them. The interval has
            // to be measured against the previous call's expectation.
            long prev = lastReadTimestamp;
            int prevExpected = lastExpectedPeriodUs;
            lastReadTimestamp = nowTicks;
            int sampleRate = waveFormat.SampleRate;
            // The timestamp is already stored at this point, so an invalid request still becomes
            // the reference for the next interval.
            if (sampleRate <= 0 || requestSamples <= 0)
                return;
            TotalRequestedSamples += requestSamples;
            // Example: 480 frames at 48000 Hz gives 480 × 1,000,000 / 48000 = 10000 us.
            int expected = (int)(requestSamples * 1_000_000L / sampleRate);
            lastExpectedPeriodUs = expected;
            RecordReadSize(nowTicks, requestSamples);
            // On the first call there is nothing to measure against, so only the request size is
            // recorded.
            if (prev == 0 || prevExpected <= 0)
                return;

            long intervalUs = (nowTicks - prev) * 1_000_000L / Stopwatch.Frequency;
            ReadIntervalCount++;
            if (intervalUs > MaxIntervalUs)
                MaxIntervalUs = intervalUs;

            long limit = prevExpected;
            // Example: an expected period of 10000 us gives limits of 15000 us (1.5x) and 20000 us
            // (2x). A 22000 us gap increments both counters.
            if (intervalUs > limit * 3 / 2)
                IntervalOver1_5xCount++;
            if (intervalUs > limit * 2)
            {
                IntervalOver2xCount++;
                LastOver2xIntervalUs = intervalUs;
                lastOver2xTimestamp = nowTicks;
                // ログ量を抑えるため、最初の 10 件と以降 100 件ごとだけ出す。
                if (IntervalOver2xCount <= 10 || IntervalOver2xCount % 100 == 0)
                    Trace.WriteLine($"[WasapiRender/{Role}] read interval {intervalUs / 1000.0:F1}ms " +
                                    $"(expected {limit / 1000.0:F1}ms, #{IntervalOver2xCount})");
            }

            // Whole seconds on the Stopwatch timeline. The same nowIdx addresses the interval
            // buckets and the consumption buckets below.
            long nowSec = nowTicks / Stopwatch.Frequency;
            int nowIdx = (int)(nowSec % IntervalBucketCount);
            if (bucketSecond[nowIdx] != nowSec)
            {
                bucketSecond[nowIdx] = nowSec;
                bucketMaxUs[nowIdx] = 0;
            }
            if (intervalUs > bucketMaxUs[nowIdx])
                bucketMaxUs[nowIdx] = intervalUs;

            // 要求サンプル: 最大と 100 ms リング記録
            if (requestSamples > MaxRequestSamples)
                MaxRequestSamples = requestSamples;
            consumeTicks[consumeHead] = nowTicks;
            consumeSamples[consumeHead] = requestSamples;
            consumeHead = (consumeHead + 1) % ConsumeRingSize;
            // Reads whose tick is at or after this cutoff, one tenth of a second back, count
            // toward the 100 ms sum. The current request was written just above, so it is always
            // included.
            long cutoff = nowTicks - Stopwatch.Frequency / 10;
            int curSum = 0;
            for (int i = 0; i < ConsumeRingSize; i++)
                if (consumeTicks[i] >= cutoff)
                    curSum += consumeSamples[i];
            if (curSum > MaxConsumed100msSamples)
                MaxConsumed100msSamples = curSum;
            if (cBucketSecond[nowIdx] != nowSec)
            {
                cBucketSecond[nowIdx] = nowSec;
                cBucketMax[nowIdx] = 0;
            }
            if (curSum > cBucketMax[nowIdx])
                cBucketMax[nowIdx] = curSum;

            // 100 ms 窓の要求合計が 150 ms 分を超える burst は連続区間ごとに 1 回だけ記録
            int burstPeak = sampleRate * 3 / 20;
            if (curSum > burstPeak)
            {
                // The first over-threshold read opens the episode and resets the peaks. Later
                // over-threshold reads only raise the peaks.
                if (burstEpisodeStartTick == 0)
                {
                    burstEpisodeStartTick = nowTicks;
                    burstEpisodeStartUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    burstPeakConsumed = 0;
                    burstPeakRequest = 0;
                }
                if (curSum > burstPeakConsumed)
                    burstPeakConsumed = curSum;
                if (requestSamples > burstPeakRequest)
                    burstPeakRequest = requestSamples;
            }
            else if (burstEpisodeStartTick != 0)
            {
                // The episode is recorded only when a read falls back to or below the threshold.
                // Its duration runs from the first over-threshold read to that read, and an
                // episode still open is not visible to GetRenderBurstEvents.
                double durationMs = (nowTicks - burstEpisodeStartTick) * 1000.0 / Stopwatch.Frequency;
                RecordRenderBurstEvent(
                    burstEpisodeStartUnixMs,
                    durationMs,
                    burstPeakConsumed,
                    burstPeakRequest);
                burstEpisodeStartTick = 0;
            }
        }

        /// <summary>
        /// Keeps the count, sum and sum of squares per second so GetReadSizeStats can derive the
        /// mean and standard deviation over any window without storing individual requests.
        /// </summary>
        private void RecordReadSize(long nowTicks, int requestSamples)
        {
            long nowSec = nowTicks / Stopwatch.Frequency;
            int nowIdx = (int)(nowSec % IntervalBucketCount);
            if (sizeBucketSecond[nowIdx] != nowSec)
            {
                sizeBucketSecond[nowIdx] = nowSec;
                sizeBucketCount[nowIdx] = 0;
                sizeBucketSum[nowIdx] = 0;
                sizeBucketSumSq[nowIdx] = 0;
                // A fresh second seeds min and max with its first request, so they never start at
                // zero.
                sizeBucketMin[nowIdx] = requestSamples;
                sizeBucketMax[nowIdx] = requestSamples;
            }
            sizeBucketCount[nowIdx]++;
            sizeBucketSum[nowIdx] += requestSamples;
            // The square is taken in long because frames × frames can exceed int at large request
            // sizes.
            sizeBucketSumSq[nowIdx] += (long)requestSamples * requestSamples;
            if (requestSamples < sizeBucketMin[nowIdx])
                sizeBucketMin[nowIdx] = requestSamples;
            if (requestSamples > sizeBucketMax[nowIdx])
                sizeBucketMax[nowIdx] = requestSamples;
        }

        public ReadSizeStats GetReadSizeStats(int windowSec)
        {
            long nowSec = Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            // windowSec is clamped to 1..120 and includes the current, partial second. Example:
            // window 5 at second 1000 covers seconds 996 through 1000.
            long lo = nowSec - Math.Clamp(windowSec, 1, IntervalBucketCount) + 1;
            long n = 0, sSum = 0, sSq = 0;
            int min = int.MaxValue, max = 0;
            for (int i = 0; i < IntervalBucketCount; i++)
            {
                long s = sizeBucketSecond[i];
                if (s < lo || s > nowSec)
                    continue;
                int c = sizeBucketCount[i];
                if (c == 0)
                    continue;
                n += c;
                sSum += sizeBucketSum[i];
                sSq += sizeBucketSumSq[i];
                if (sizeBucketMin[i] < min) min = sizeBucketMin[i];
                if (sizeBucketMax[i] > max) max = sizeBucketMax[i];
            }
            if (n == 0)
                return new ReadSizeStats(0, 0.0, 0.0, 0, 0);
            double mean = (double)sSum / n;
            // Variance is computed as E[x²] − mean². Example: requests of 480 and 520 give mean
            // 500 and E[x²] 250400, so the variance is 400 and the SD is 20. Rounding can make the
            // difference slightly negative, hence the clamp.
            double var = (double)sSq / n - mean * mean;
            if (var < 0) var = 0;
            return new ReadSizeStats(n, mean, Math.Sqrt(var), min, max);
        }

        /// <summary>直近 windowSec 秒内の「100 ms 滑動窓合計の最大値」（サンプル数、0 なら窓内未記録）。</summary>
        public int GetRecentMaxConsumed100ms(int windowSec)
        {
            long nowSec = Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            // Same window rule as GetReadSizeStats. Buckets outside it are ignored even if they
            // hold larger values from an earlier pass around the ring.
            long lo = nowSec - Math.Clamp(windowSec, 1, IntervalBucketCount) + 1;
            int max = 0;
            for (int i = 0; i < IntervalBucketCount; i++)
            {
                if (cBucketSecond[i] >= lo && cBucketSecond[i] <= nowSec && cBucketMax[i] > max)
                    max = cBucketMax[i];
            }
            return max;
        }

        /// <summary>直近 windowSec 秒内の最大 Read 間隔 (us、0 なら窓内未記録)。</summary>
        public long GetRecentMaxIntervalUs(int windowSec)
        {
            long nowSec = Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            long lo = nowSec - Math.Clamp(windowSec, 1, IntervalBucketCount) + 1;
            long max = 0;
            for (int i = 0; i < IntervalBucketCount; i++)
            {
                if (bucketSecond[i] >= lo && bucketSecond[i] <= nowSec && bucketMaxUs[i] > max)
                    max = bucketMaxUs[i];
            }
            return max;
        }

        /// <summary>
        /// Compared against StatMaxVol, so it is in PCM16 amplitude units (0..32767).
        /// </summary>
        public int StatPeakThreshold = 1000;

        /// <summary>
        /// Scratch buffer for the mixer's PCM16 output. It is only ever grown, by
        /// EnsureMixedByteBuffer, and is reused across calls.
        /// </summary>
        private byte[] mixedByteBuffer = Array.Empty<byte>();
        private readonly RenderSampleKind renderSampleKind;

        public MyWaveProvider(AudioMixer audioMixer, WaveFormat waveFormat)
        {
            this.audioMixer = audioMixer;
            this.waveFormat = waveFormat;
            renderSampleKind = ResolveRenderSampleKind(waveFormat);
        }

        public WaveFormat WaveFormat => waveFormat;

        public bool IsRenderingFrom(AudioMixer mixer) => ReferenceEquals(audioMixer, mixer);

        public void SetRenderMixer(AudioMixer mixer)
        {
            if (mixer == null) throw new ArgumentNullException(nameof(mixer));
            // Volatile.Write publishes the new reference to the audio thread. The next Read picks
            // it up.
            Volatile.Write(ref audioMixer, mixer);
        }

        private static RenderSampleKind ResolveRenderSampleKind(WaveFormat fmt)
        {
            // Float is detected either from the plain encoding tag or from the extensible
            // subformat GUID, because WASAPI formats usually arrive as WaveFormatExtensible.
            if (fmt.Encoding == WaveFormatEncoding.IeeeFloat ||
                (fmt is WaveFormatExtensible ext && ext.SubFormat == WasapiAudioSubtypes.IeeeFloat))
            {
                return RenderSampleKind.Float32;
            }

            // Any bit depth other than 24 or 32 takes the PCM16 path, which copies mixer bytes
            // directly.
            return fmt.BitsPerSample switch
            {
                24 => RenderSampleKind.Pcm24,
                32 => RenderSampleKind.Pcm32,
                _ => RenderSampleKind.Pcm16
            };
        }

        // WASAPI スレッドから MMCSS "Pro Audio" を有効化済みか（初回コールバック後）
        private bool renderMmcssAttempted = false;

        /// <summary>
        /// Always fills exactly count bytes: it records timing, feeds the BGM, mixes, applies
        /// volume and test signals, converts, hands the mix to the recorder, applies the broadcast
        /// mute, feeds the sync test and updates the peak stats. Allocation diagnostics bracket
        /// each stage.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            // Baseline for the whole call. The finally block records the total against it even if
            // a stage throws.
            long alloc0 = AllocationDiagnostics.GetThreadAllocatedBytes();
            long routerNs = 0;
            try
            {
            long procStart = Stopwatch.GetTimestamp();
            bool asioTiming = BackendKind == AudioBackendKind.Asio;
            AsioManager asioMgr = asioTiming ? AsioManager.Instance : null;

            // True when the device takes 32-bit float samples.
            bool gc = renderSampleKind == RenderSampleKind.Float32;
            // Bytes per frame across all channels, so requestSamples0 counts frames. Example:
            // float stereo has 8 bytes per frame, so a count of 3840 means 480 frames.
            int bytesPerSample0 = (waveFormat.BitsPerSample / 8) * waveFormat.Channels;
            int requestSamples0 = count / bytesPerSample0;

            // --- Windows 側の Read() 間隔・要求サンプルを記録 ---
            // WASAPI はこの呼び出しと同一スレッドで動くため、Pro Audio MMCSS で優先度を上げる。
            if (BackendKind == AudioBackendKind.Wasapi)
            {
                // The first WASAPI Read on an instance enters the Pro Audio thread class. The flag
                // is set before the call, so the attempt is made only once.
                if (!renderMmcssAttempted)
                {
                    renderMmcssAttempted = true;
                    ProAudioThread.Enter("WasapiRender");
                }

                // Captured before RecordReadInterval overwrites them, because DetectRenderDry
                // needs the previous call's values.
                long prevReadTicks = lastReadTimestamp;
                int prevExpected = lastExpectedPeriodUs;
                RecordReadInterval(procStart, requestSamples0);
                // HW 由来ドライ検出
                DetectRenderDry(prevReadTicks, prevExpected, procStart, requestSamples0);
            }
            AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderSetupGap, alloc0);

            // BGM クロック駆動: DrivesBgmClock の出力だけが要求サンプル数を BGM へ供給する
            if (DrivesBgmClock)
            {
                long bgmAlloc = AllocationDiagnostics.GetThreadAllocatedBytes();
                long bgmStart = Stopwatch.GetTimestamp();
                // Runs before the mixer read, so BGM audio for this many frames can be available
                // to the mix in the same callback.
                BgmPlayer.Instance.FeedSamples(requestSamples0, AsioManager.Instance.CurrentFeedFrame);
                AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderBgmFeed, bgmAlloc);
                if (asioTiming)
                {
                    long bgmAlloc50 = AllocationDiagnostics.GetThreadAllocatedBytes();
                    asioMgr.RecordPlaybackBgmFeedProcessing(bgmStart, Stopwatch.GetTimestamp(), requestSamples0);
                    AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderPlaybackStats, bgmAlloc50);
                }
            }

            long mixAlloc = AllocationDiagnostics.GetThreadAllocatedBytes();
            int requestSamples = requestSamples0;
            // The mixer always produces PCM16 regardless of device format. Example: 480 stereo
            // frames need 480 × 2 × 2 = 1920 bytes.
            int internalBytes = requestSamples * waveFormat.Channels * 2; // mixer は常に PCM16
            EnsureMixedByteBuffer(internalBytes);
            AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderBufferGap, mixAlloc);

            long mixerStart = Stopwatch.GetTimestamp();
            long mixerAlloc = AllocationDiagnostics.GetThreadAllocatedBytes();
            AsioGcSnapshot mixerGc = asioTiming ? asioMgr.CaptureGcSnapshot() : default;
            // mixedBytes can be smaller than the scratch buffer. Every later stage limits itself
            // to mixedBytes, apart from the sync test call.
            int mixedBytes = audioMixer.ReadSamplesAsByteInto(requestSamples, mixedByteBuffer);
            AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderMixerRead, mixerAlloc);
            if (asioTiming)
            {
                long mixerAlloc50 = AllocationDiagnostics.GetThreadAllocatedBytes();
                asioMgr.RecordPlaybackMixerReadProcessing(mixerStart, Stopwatch.GetTimestamp(), requestSamples, mixerGc);
                AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderPlaybackStats, mixerAlloc50);
            }

            long masterStart = Stopwatch.GetTimestamp();
            long masterAlloc = AllocationDiagnostics.GetThreadAllocatedBytes();

            // 放送出力ミュート: 録音経路はミュートで止めず、
            // 放送出力だけ最後に無音化する。
            bool broadcastMuted = Role == AudioRoleId.Broadcast &&
                                  AppSetting.Instance.outputSetting.wasapiMasterMuted;
            // Uses the pre-mute volume. For the broadcast role that value comes from
            // BroadcastOutputPolicy.RecordingGain rather than from the mute flag directly.
            ApplyMasterVolume(mixedByteBuffer, mixedBytes, GetMasterVolumeBeforeMute(Role));
            AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderMasterVolume, masterAlloc);

            // マイク遅延計測のテストパルスは、モニター出力のミックスにだけ載せる。
            if (Role == AudioRoleId.Monitor)
            {
                MicLatencyMeasurement.MixPulseInto(mixedByteBuffer, mixedBytes, waveFormat.Channels);
            }

            // エコーバックテスト: 有効時だけモニター出力へ PCM16 のまま足す。
            if (Role == AudioRoleId.Monitor && EchoReturn.IsActive)
            {
                EchoReturn.PumpManaged(mixedByteBuffer, mixedBytes, waveFormat.Channels);
            }

            if (asioTiming)
            {
                long masterAlloc50 = AllocationDiagnostics.GetThreadAllocatedBytes();
                asioMgr.RecordPlaybackMasterVolumeProcessing(masterStart, Stopwatch.GetTimestamp(), requestSamples);
                AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderPlaybackStats, masterAlloc50);
            }

            long convertStart = Stopwatch.GetTimestamp();
            long convertAlloc = AllocationDiagnostics.GetThreadAllocatedBytes();

            // Float path: each PCM16 sample is divided by 32768, so −32768 maps to −1.0 and 32767
            // to just under 1.0. The float bits are written little-endian.
            if (gc)
            {
                int srcSamples = mixedBytes / 2;
                int dstSamples = count / 4;
                // Converts only as many samples as both sides hold. Any device bytes left over are
                // zeroed below, so a short mix becomes trailing silence.
                int n = Math.Min(srcSamples, dstSamples);
                for (int j = 0; j < n; j++)
                {
                    short v = (short)(mixedByteBuffer[j * 2] | (mixedByteBuffer[j * 2 + 1] << 8));
                    float f = v / 32768.0f;
                    int dst = offset + j * 4;
                    uint bits = (uint)BitConverter.SingleToInt32Bits(f);
                    buffer[dst + 0] = (byte)bits;
                    buffer[dst + 1] = (byte)(bits >> 8);
                    buffer[dst + 2] = (byte)(bits >> 16);
                    buffer[dst + 3] = (byte)(bits >> 24);
                }
                int written = n * 4;
                if (written < count)
                    Array.Clear(buffer, offset + written, count - written);
            }
            else if (renderSampleKind == RenderSampleKind.Pcm24)
            {
                // 24-bit は little-endian packed 3 bytes。mixer から返る
                // PCM16 interleaved を上位 2 バイトへ載せる。
                int srcSamples = mixedBytes / 2;
                int dstSamples = count / 3;
                int n = Math.Min(srcSamples, dstSamples);
                // 24-bit path: the PCM16 bytes fill the top two bytes and the low byte is zero,
                // which equals shifting left by 8. Example: 0x1234 is written as 00 34 12.
                for (int j = 0; j < n; j++)
                {
                    int dst = offset + j * 3;
                    buffer[dst + 0] = 0;
                    buffer[dst + 1] = mixedByteBuffer[j * 2];
                    buffer[dst + 2] = mixedByteBuffer[j * 2 + 1];
                }
                int written = n * 3;
                if (written < count)
                    Array.Clear(buffer, offset + written, count - written);
            }
            else if (renderSampleKind == RenderSampleKind.Pcm32)
            {
                int srcSamples = mixedBytes / 2;
                int dstSamples = count / 4;
                int n = Math.Min(srcSamples, dstSamples);
                // 32-bit path: the two low bytes are zero, which equals shifting the PCM16 value
                // left by 16.
                for (int j = 0; j < n; j++)
                {
                    int dst = offset + j * 4;
                    buffer[dst + 0] = 0;
                    buffer[dst + 1] = 0;
                    buffer[dst + 2] = mixedByteBuffer[j * 2];
                    buffer[dst + 3] = mixedByteBuffer[j * 2 + 1];
                }
                int written = n * 4;
                if (written < count)
                    Array.Clear(buffer, offset + written, count - written);
            }
            else
            {
                // PCM16 device: the bytes are copied as they are, capped at count.
                int copyBytes = Math.Min(mixedBytes, count);
                Buffer.BlockCopy(mixedByteBuffer, 0, buffer, offset, copyBytes);
                if (copyBytes < count)
                    Array.Clear(buffer, offset + copyBytes, count - copyBytes);
            }

            AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderConvert, convertAlloc);
            if (asioTiming)
            {
                long convertAlloc50 = AllocationDiagnostics.GetThreadAllocatedBytes();
                asioMgr.RecordPlaybackConvertProcessing(convertStart, Stopwatch.GetTimestamp(), requestSamples);
                AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderPlaybackStats, convertAlloc50);
            }

            long recorderAlloc = AllocationDiagnostics.GetThreadAllocatedBytes();
            bool recorderEnabled = SessionManager.IsActiveRecordingRole(Role);
            AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderRecordingSource, recorderAlloc);
            if (recorderEnabled)
            {
                long recorderStart = Stopwatch.GetTimestamp();
                long recorderWriteAlloc = AllocationDiagnostics.GetThreadAllocatedBytes();
                // The recorder receives the PCM16 mix after volume and the monitor test signals
                // but before the broadcast mute, not the converted device bytes.
                PlaybackRecorder.Instance.WriteSamples(mixedByteBuffer, 0, mixedBytes);
                AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderRecorder, recorderWriteAlloc);
                if (asioTiming)
                {
                    long recorderAlloc50 = AllocationDiagnostics.GetThreadAllocatedBytes();
                    asioMgr.RecordPlaybackRecorderWriteProcessing(recorderStart, Stopwatch.GetTimestamp(), requestSamples);
                    AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderPlaybackStats, recorderAlloc50);
                }
            }

            // 放送ミュート: 録音経路は上でミュート前に取得済み。
            // 放送だけ無音化してから返す。
            if (broadcastMuted)
                Array.Clear(buffer, offset, count);

            if (Role == AudioRoleId.Monitor)
            {
                long syncStart = Stopwatch.GetTimestamp();
                long syncAlloc = AllocationDiagnostics.GetThreadAllocatedBytes();
                // The sync test sees the monitor mix in PCM16 form, independent of the device
                // format.
                SyncTestController.Instance.OnAsioMixOutputSamples(mixedByteBuffer, waveFormat.Channels);
                AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderSyncTest, syncAlloc);
                if (asioTiming)
                {
                    long syncAlloc50 = AllocationDiagnostics.GetThreadAllocatedBytes();
                    asioMgr.RecordPlaybackSyncTestProcessing(syncStart, Stopwatch.GetTimestamp(), requestSamples);
                    AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderPlaybackStats, syncAlloc50);
                }
            }

            StatReadCount++;
            StatReadBytes += count;

            long peakStart = Stopwatch.GetTimestamp();
            long peakAlloc = AllocationDiagnostics.GetThreadAllocatedBytes();

            // Peak over the PCM16 mix. short.MinValue is mapped to 32767 because Math.Abs throws
            // OverflowException for it.
            StatMaxVol = 0;
            for (int i = 0; i + 1 < mixedBytes; i += 2)
            {
                short v = (short)(mixedByteBuffer[i] | (mixedByteBuffer[i + 1] << 8));
                int abs = v == short.MinValue ? short.MaxValue : Math.Abs(v);
                if (abs > StatMaxVol) StatMaxVol = abs;
            }
            AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderPeak, peakAlloc);
            if (asioTiming)
            {
                long peakAlloc50 = AllocationDiagnostics.GetThreadAllocatedBytes();
                asioMgr.RecordPlaybackPeakProcessing(peakStart, Stopwatch.GetTimestamp(), requestSamples);
                AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderPlaybackStats, peakAlloc50);
            }

            if (StatIsPeak == false && StatMaxVol > StatPeakThreshold)
            {
                long peakFlagAlloc = AllocationDiagnostics.GetThreadAllocatedBytes();
                StatIsPeak = true;
                StatPeakTime = DateTime.Now;
                AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderStatsGap, peakFlagAlloc);
            }

            if (asioTiming)
            {
                long asioPhaseAlloc = AllocationDiagnostics.GetThreadAllocatedBytes();
                asioMgr.RecordAsioPlaybackProcessing(procStart, requestSamples);
                AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderPhaseStats, asioPhaseAlloc);
            }

            // Stays zero if a stage throws before this point, so the final-gap record is skipped
            // and only the read total is written.
            routerNs = AllocationDiagnostics.GetThreadAllocatedBytes();

            // Reports the full request even when the mixer returned less, because the shortfall
            // has already been padded with silence.
            return count; // WasapiOut に返す量は count に合わせる
            }
            finally
            {
                if (routerNs != 0)
                    AllocationDiagnostics.Record(AllocationDiagnostics.WaveProviderFinalGap, routerNs);
                AllocationDiagnostics.Record(
                    AllocationDiagnostics.WaveProviderReadTotal,
                    alloc0);
            }
        }

        /// <summary>
        /// Reallocates only when a request needs more bytes than any earlier one, so steady-state
        /// callbacks allocate nothing here.
        /// </summary>
        private void EnsureMixedByteBuffer(int byteCount)
        {
            if (mixedByteBuffer.Length < byteCount)
                mixedByteBuffer = new byte[byteCount];
        }

        /// <summary>
        /// The broadcast role defers to BroadcastOutputPolicy.RecordingGain with the WASAPI volume
        /// and mute. Every other role uses the ASIO master volume, or 0 when that is muted.
        /// </summary>
        public static float GetMasterVolumeBeforeMute(AudioRoleId role)
        {
            AppSetting appSetting = AppSetting.Instance;
            if (role == AudioRoleId.Broadcast)
                return BroadcastOutputPolicy.RecordingGain(
                    appSetting.outputSetting.wasapiMasterVolume,
                    appSetting.outputSetting.wasapiMasterMuted);
            return appSetting.outputSetting.asioMasterMuted ? 0.0f : appSetting.outputSetting.asioMasterVolume;
        }

        /// <summary>現在の出力音量（ミュート時 0）。</summary>
        public static float GetMasterOutputVolume(AudioRoleId role)
        {
            AppSetting appSetting = AppSetting.Instance;
            if (role == AudioRoleId.Broadcast)
                return appSetting.outputSetting.wasapiMasterMuted
                     ? 0.0f
                     : appSetting.outputSetting.wasapiMasterVolume;
            return appSetting.outputSetting.asioMasterMuted ? 0.0f : appSetting.outputSetting.asioMasterVolume;
        }

        /// <summary>Int16 PCM を出力音量へ掛ける（+6 dB で頭打ち）。</summary>
        public static void ApplyMasterVolume(byte[] pcm16Bytes, float volume)
            => ApplyMasterVolume(pcm16Bytes, pcm16Bytes.Length, volume);

        /// <summary>バッファが要求長より長い場合があるため、先頭 byteCount バイトだけを処理する。</summary>
        public static void ApplyMasterVolume(byte[] pcm16Bytes, int byteCount, float volume)
        {
            if (pcm16Bytes.Length == 0)
                return;

            byteCount = Math.Min(byteCount, pcm16Bytes.Length);
            if (byteCount <= 0)
                return;

            // Volumes above +6 dB are reduced to that linear gain before scaling.
            float maxLinear = (float)MeterMath.DbToLinear(6.0);
            if (volume > maxLinear)
                volume = maxLinear;

            // Zero or negative volume silences the range directly instead of multiplying.
            if (volume <= 0f)
            {
                Array.Clear(pcm16Bytes, 0, byteCount);
                return;
            }

            // Near-unity volume leaves the data unchanged, which skips the per-sample loop.
            if (Math.Abs(volume - 1f) < 0.0001f)
                return;

            // The loop stops at the last complete sample, so an odd trailing byte is left as it
            // is.
            for (int i = 0; i + 1 < byteCount; i += 2)
            {
                short sample = (short)(pcm16Bytes[i] | (pcm16Bytes[i + 1] << 8));
                int scaled = (int)MathF.Round(sample * volume);
                if (scaled > short.MaxValue)
                    scaled = short.MaxValue;
                else if (scaled < short.MinValue)
                    scaled = short.MinValue;
                pcm16Bytes[i] = (byte)(scaled & 0xff);
                pcm16Bytes[i + 1] = (byte)((scaled >> 8) & 0xff);
            }
        }

        /// <summary>
        /// Resolved once in the constructor from the device format. Read branches on it to pick the
        /// conversion loop.
        /// </summary>
        private enum RenderSampleKind
        {
            Pcm16,
            Float32,
            Pcm24,
            Pcm32
        }
    }

    /// <summary>WASAPI 出力の消費 burst 区間 1 件分の診断値。</summary>
    public sealed class WasapiRenderBurstEventDiagnostics
    {
        /// <summary>
        /// Wall-clock start of the episode in Unix milliseconds, taken when the threshold was first
        /// crossed.
        /// </summary>
        public long UnixMs { get; set; }
        public double DurationMs { get; set; }
        public int PeakConsumed100msSamples { get; set; }
        public int PeakRequestSamples { get; set; }
    }
}
