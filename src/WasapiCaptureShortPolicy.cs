/*
 * Checks whether a capture stream delivers fewer frames than its consumer reads. Evaluate makes a
 * single judgement from cumulative counters. CaptureShortWatch is fed repeated snapshots of the
 * same counters, keeps the last six, and fires once with a message when the recent window crosses
 * the fallback thresholds. CaptureShortDialogRetry spaces out repeated attempts to show a dialog
 * with doubling delays, and NativeReturnPromptPolicy decides whether a prompt should still be
 * asked.
 */
using System;

namespace PribeZa
{
    public static class WasapiCaptureShortPolicy
    {
        public const double WarnDeliveredRatio = 0.95;
        public const long WarnMinUnderruns = 10;
        public const double WarnUnderrunsPerSec = 0.1;
        public const double MinJudgeSeconds = 5.0;

        public const long WatchWarmupMs = 3000;
        public const int WatchWindowSamples = 5;
        public const double FallbackDeliveredRatio = 0.9;
        public const long FallbackUnderrunsInWindow = 10;
        public const long FallbackUnderrunAfterMs = 10000;

        public const string FallbackMarker = "入力デバイスの音が欠け";
        public const string RecordingStoppedNotice = "互換経路 (C#) へ切り替えるために録音を止めました。";
        public const string TestDialogEnvVar = "SYNCUE_TEST_CAPTURE_SHORT_DIALOG";

        public readonly record struct Verdict(bool Short, double DeliveredRatio, double Seconds, double UnderrunsPerSec);

        /// <summary>
        /// Seconds are consumed frames divided by the sample rate, using 48000 when the rate is not
        /// positive. Runs shorter than 5 seconds are never short and report a ratio of 1.0.
        /// Example: 480000 consumed frames at 48000 Hz is 10 s, and 12 underruns gives 1.2 per
        /// second, which meets both underrun limits, so Short is true even when the ratio is 1.0.
        /// </summary>
        public static Verdict Evaluate(long capturedFrames, long consumedFrames, long underruns, int sampleRate)
        {
            int sr = sampleRate > 0 ? sampleRate : 48000;
            double seconds = (double)consumedFrames / sr;
            if (consumedFrames <= 0 || seconds < MinJudgeSeconds)
            {
                return new Verdict(false, 1.0, seconds, 0.0);
            }
            double ratio = (double)capturedFrames / consumedFrames;
            double underrunsPerSec = underruns / seconds;
            bool shortened = ratio < WarnDeliveredRatio
                || (underruns >= WarnMinUnderruns && underrunsPerSec >= WarnUnderrunsPerSec);
            return new Verdict(shortened, ratio, seconds, underrunsPerSec);
        }
    }

    public sealed class CaptureShortDialogRetry
    {
        public const long FirstRetryMs = 30000;
        public const long MaxRetryMs = 5 * 60000;

        private long nextTryTick;

        public int Failures { get; private set; }

        public bool CanTry(long nowMs) => nowMs >= nextTryTick;

        public long NoteNotShown(long nowMs)
        {
            Failures++;
            // The delay doubles from 30 s with each failure (30, 60, 120, 240 s) and is then
            // capped at 300 s. Clamping the shift at 10 keeps the value from overflowing before
            // the cap applies.
            long backoff = Math.Min(FirstRetryMs << Math.Min(Failures - 1, 10), MaxRetryMs);
            nextTryTick = nowMs + backoff;
            return backoff;
        }

        /// <summary>
        /// Setting the next time to 0 makes CanTry true again for any non-negative time.
        /// </summary>
        public void NoteShown()
        {
            Failures = 0;
            nextTryTick = 0;
        }
    }

    public static class NativeReturnPromptPolicy
    {
        public const int CurrentPrompt = 1;
        public const string TestEnvVar = "SYNCUE_TEST_NATIVE_RETURN_PROMPT";

        /// <summary>
        /// Asks only when the two native paths are not both already on, native is available, and
        /// the stored prompt number is below CurrentPrompt. A test instance also needs testEnabled.
        /// </summary>
        public static bool ShouldAsk(bool useNativeAudioCore, bool useNativeWasapiMonitor, bool nativeAvailable,
                                     int askedPrompt, bool isTestInstance, bool testEnabled)
        {
            if (useNativeAudioCore && useNativeWasapiMonitor)
            {
                return false;
            }
            if (!nativeAvailable)
            {
                return false;
            }
            if (askedPrompt >= CurrentPrompt)
            {
                return false;
            }
            return !isTestInstance || testEnabled;
        }
    }

    public sealed class CaptureShortWatch
    {
        /// <summary>
        /// These are parallel ring buffers of six snapshots. head is the next slot to write, and
        /// count is how many slots hold valid data.
        /// </summary>
        private readonly long[] tick = new long[6];
        private readonly long[] captured = new long[6];
        private readonly long[] consumed = new long[6];
        private readonly long[] underruns = new long[6];
        private long startTick = -1;
        private int count;
        private int head;
        private bool fired;

        public void Reset()
        {
            count = 0;
            head = 0;
            startTick = -1;
            fired = false;
        }

        public bool Feed(long nowMs, long capturedFrames, long consumedFrames, long underrunCount, int sampleRate, out string reason)
        {
            reason = "";
            if (fired)
            {
                return false;
            }

            // The first call records the start time. Calls within 3000 ms of it are ignored and
            // are not stored.
            if (startTick < 0)
            {
                startTick = nowMs;
            }
            if (nowMs - startTick < WasapiCaptureShortPolicy.WatchWarmupMs)
            {
                return false;
            }

            int size = tick.Length;
            if (count > 0)
            {
                int last = (head - 1 + size) % size;
                // A counter that went backwards means the counters restarted, so older snapshots
                // are dropped and the window refills starting from this one.
                if (capturedFrames < captured[last] || consumedFrames < consumed[last] || underrunCount < underruns[last])
                {
                    count = 0;
                }
            }

            tick[head] = nowMs;
            captured[head] = capturedFrames;
            consumed[head] = consumedFrames;
            underruns[head] = underrunCount;
            head = (head + 1) % size;
            if (count < size)
            {
                count++;
            }
            if (count < size)
            {
                return false;
            }

            // Once the buffer is full, head points at the oldest slot, because it is the next one
            // to be overwritten.
            int oldest = head;
            int newest = (head - 1 + size) % size;
            long dCaptured = captured[newest] - captured[oldest];
            long dConsumed = consumed[newest] - consumed[oldest];
            long dUnderruns = underruns[newest] - underruns[oldest];
            long dTicks = tick[newest] - tick[oldest];

            int rate = sampleRate > 0 ? sampleRate : 48000;
            // At least 4 seconds of consumed frames must fall inside the window before it is
            // judged, for example 192000 frames at 48000 Hz.
            if (dConsumed < (long)rate * 4)
            {
                return false;
            }

            // Example: 170000 captured against 192000 consumed gives about 0.885, which is below
            // 0.9, so the watch fires and reports about 89% over the window length.
            double ratio = (double)dCaptured / dConsumed;
            if (ratio < WasapiCaptureShortPolicy.FallbackDeliveredRatio)
            {
                reason = $"入力デバイスから届く音が、必要な量の {ratio * 100:F0}% しかありません (直近 {dTicks / 1000.0:F0} 秒)";
                fired = true;
                return true;
            }

            // The underrun check applies only from 10 s after the start and needs at least 10
            // underruns within the window. After either check fires, fired blocks all further
            // checks until Reset.
            if (nowMs - startTick >= WasapiCaptureShortPolicy.FallbackUnderrunAfterMs
                && dUnderruns >= WasapiCaptureShortPolicy.FallbackUnderrunsInWindow)
            {
                reason = $"入力の溜めが直近 {dTicks / 1000.0:F0} 秒で {dUnderruns} 回尽きました (届く間隔が不揃いで、溜める量を上げても足りません)";
                fired = true;
                return true;
            }

            return false;
        }
    }
}
