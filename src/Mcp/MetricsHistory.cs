/*
 * Keeps a five-minute, once-per-second history of audio and network metrics, keyed by metric name
 * and stream name, and serves it back to callers. Start arms a one-second timer whose callback,
 * Sample, polls the session's playback and broadcast mixers and its remote connections. Sample
 * turns cumulative counters into per-tick deltas and writes each value through Record into a
 * fixed-size ring. Query and Clear read or drop one series under the same lock that Record takes.
 * An interlocked flag makes a tick that fires while the previous one is still running return at
 * once.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.System;
using WinRT.Interop;
using Windows.Graphics.Capture;
namespace PribeZa.Mcp
{
    public static partial class McpTools
    {
        /// <summary>
        /// Has the shape of the Win32 EnumWindows callback: a window handle plus the caller's
        /// lParam, returning true to continue.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
    }

    public class MetricsHistory
    {
        /// <summary>
        /// Created on first access.
        /// </summary>
        public static MetricsHistory Instance => instance ??= new MetricsHistory();
        static MetricsHistory? instance;

        readonly record struct CounterKey(string Metric, string Mixer, string Stream);
        readonly object lockObj = new();
        readonly Dictionary<string, Dictionary<string, Ring>> series = [];
        /// <summary>
        /// Remembers, per stream name, whether the last underrun reading came from the native or
        /// the managed source, and its cumulative value, so that SourcedDelta can tell when the
        /// source has switched.
        /// </summary>
        readonly Dictionary<string, (bool Native, long Cum)> lastUnderrun = [];
        readonly Dictionary<CounterKey, long> lastCounter = [];
        /// <summary>
        /// One slot per second gives 300 slots, or five minutes of history per series.
        /// </summary>
        const int RetentionSec = 300;
        /// <summary>
        /// 0 while idle and 1 while a Sample call is in progress.
        /// </summary>
        int sampleRunning;
        Timer? timer;
        class Ring
        {
            public readonly MetricSample[] Buf = new MetricSample[RetentionSec];
            /// <summary>
            /// Head is the next slot to write and Count stops at Buf.Length, so once the ring is
            /// full each Add overwrites the oldest sample.
            /// </summary>
            public int Head, Count;

            public void Add(long tMs, double value)
            {
                Buf[Head] = new MetricSample { TMs = tMs, Value = value };
                Head = (Head + 1) % Buf.Length;
                if (Count < Buf.Length) Count++;
            }

            public List<MetricSample> Snapshot(long sinceMs)
            {
                var result = new List<MetricSample>();
                // Finds the oldest sample; for example Head=5 and Count=5 give 0, and a full ring
                // with Head=2 gives 2.
                int start = (Head - Count + Buf.Length) % Buf.Length;
                for (int i = 0; i < Count; i++)
                {
                    var sample = Buf[(start + i) % Buf.Length];
                    // Filters by timestamp, not by count, and keeps the oldest-to-newest order.
                    if (sample.TMs >= sinceMs) result.Add(sample);
                }
                return result;
            }
        }

        public void Start()
        {
            // Repeated calls do nothing while a timer exists; the first tick comes after one
            // second.
            if (timer != null) return;
            timer = new Timer(_ => Sample(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }

        public void Stop() { timer?.Dispose(); timer = null; }

        readonly List<KeyValuePair<string, AudioStream>> playbackStreamsScratch = [];
        readonly List<KeyValuePair<string, AudioStream>> wasapiStreamsScratch = [];

        void Sample()
        {
            // If a previous tick still holds the flag, this tick is dropped rather than queued.
            if (Interlocked.Exchange(ref sampleRunning, 1) != 0) return;
            long allocationStart = AllocationDiagnostics.GetThreadAllocatedBytes();
            try
            {
                var sm = SessionManager.Instance;
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                NativePlcSource.ApplyCapture();
                NativePlcSource.PollEvents();
                NativeWaveformSource.ApplyCapture();
                var playbackMixer = sm.PlaybackAudioMixer;
                int sr = AudioMixer.SampleRate;

                sm.SendAudioMixer?.SweepStaleStreams();
                playbackMixer?.SweepStaleStreams();
                sm.BroadcastMixer?.SweepStaleStreams();

                if (playbackMixer != null)
                {
                    playbackMixer.CopyAllStreamsWithName(playbackStreamsScratch);
                    bool lightDemand = ManagedPeerDemand.LightActive;
                    foreach (var kv in playbackStreamsScratch)
                    {
                        string name = kv.Key;
                        var stats = kv.Value;
                        // While light demand is active, only native peer stats are used; a stream
                        // whose frozen read fails gets no samples this tick, and continue skips
                        // the managed metrics below.
                        if (lightDemand)
                        {
                            if (NativePeerStats.TryReadWhenFrozen(
                                    name, out var npq))
                            {
                                Record("queueDepth", name, nowMs, npq.RingFillFrames);
                                Record("underrun", name, nowMs,
                                    SourcedDelta(name, true, npq.UnderrunEvents));
                                // Converts samples to milliseconds, for example 480 samples at
                                // 48000 Hz gives 10 ms; the sr > 0 check avoids dividing by zero.
                                if (sr > 0) Record("delayMs", name, nowMs,
                                    stats.DelaySamples * 1000.0 / sr);
                                if (sm.Client is { } plcRelay &&
                                    plcRelay.TryGetNativePeerIndex(name, out int plcIdx) &&
                                    AsioManager.InstanceOrNull is { } plcAsio &&
                                    plcAsio.TryGetNativePeerArrivalJitterMs(
                                        plcIdx, out double arrJit))
                                    Record("arrivalJitter", name, nowMs, arrJit);
                            }
                            continue;
                        }
                        Record("jitter", name, nowMs, stats.SmoothedJitterMs);
                        Record("queueDepth", name, nowMs, stats.GetAllSampleCount());
                        if (sr > 0) Record("delayMs", name, nowMs, stats.DelaySamples * 1000.0 / sr);
                        Record("underrun", name, nowMs, SourcedDelta(name, false, stats.UnderrunCount));
                        Record("pop", name, nowMs, Delta("pop", "playback", name, stats.StreamPopCount));
                    }
                }

                // The broadcast mixer is not sampled at all under light demand.
                var bm = ManagedPeerDemand.LightActive ? null : sm.BroadcastMixer;
                if (bm != null)
                {
                    bm.CopyAllStreamsWithName(wasapiStreamsScratch);
                    foreach (var kv in wasapiStreamsScratch)
                    {
                        string name = kv.Key;
                        var stats = kv.Value;
                        Record("wasapiQueueDepth", name, nowMs, stats.GetAllSampleCount());
                        Record("wasapiPop", name, nowMs, Delta("pop", "wasapi", name, stats.StreamPopCount));
                        Record("wasapiLowWater", name, nowMs, Delta("lowWater", "wasapi", name, stats.LowWaterTripCount));
                        Record("wasapiUnderrun", name, nowMs, Delta("underrun", "wasapi", name, stats.UnderrunCount));
                    }
                }

                // Session-wide values use the empty string as their stream name.
                Record("peakRttMs", "", nowMs, sm.PeakRoundTripMs);

                try
                {
                    // The inner catch keeps a failure while enumerating connections from reaching
                    // the outer catch; metrics already recorded this tick are kept.
                    foreach (var c in sm.Client.GetConnections())
                        if (!c.IsMe)
                        {
                            if (c.ProbeRttMs > 0) Record("probeRttMs", c.UserName ?? "", nowMs, c.ProbeRttMs);
                            if (c.ForwardLatencyMs > 0) Record("forwardMs", c.UserName ?? "", nowMs, c.ForwardLatencyMs);
                            if (c.BackwardLatencyMs > 0) Record("backwardMs", c.UserName ?? "", nowMs, c.BackwardLatencyMs);
                            if (c.NetRttMs > 0) Record("netRttMs", c.UserName ?? "", nowMs, c.NetRttMs);
                            // The remote and local rates are computed over the last ten seconds.
                            const long rateWindowMs = 10000;
                            var rs = c.GetRemoteRate(nowMs, rateWindowMs);
                            if (rs.Valid) { Record("remoteUnderrunRate", c.UserName ?? "", nowMs, rs.UnderrunRate); Record("remoteLossRate", c.UserName ?? "", nowMs, rs.SeqSkipRate); }
                            var ls = c.GetLocalRate(nowMs, rateWindowMs);
                            if (ls.Valid) { Record("localUnderrunRate", c.UserName ?? "", nowMs, ls.UnderrunRate); Record("localLossRate", c.UserName ?? "", nowMs, ls.SeqSkipRate); }
                        }
                }
                catch { }
            }
            catch (Exception) { }
            finally
            {
                AllocationDiagnostics.Record(AllocationDiagnostics.MetricsHistorySample, allocationStart);
                // The flag is cleared last, so the next tick can run only after the allocation
                // figure is recorded.
                Volatile.Write(ref sampleRunning, 0);
            }
        }

        void Record(string metric, string streamName, long tMs, double value)
        {
            lock (lockObj)
            {
                // Series and rings are created lazily on the first value for a metric and stream
                // pair.
                if (!series.TryGetValue(metric, out var byStream)) { byStream = []; series[metric] = byStream; }
                if (!byStream.TryGetValue(streamName, out var ring)) { ring = new Ring(); byStream[streamName] = ring; }
                ring.Add(tMs, value);
            }
        }

        public List<MetricSample> Query(string metric, string streamName, int windowSec)
        {
            // A windowSec of 60 gives since = now - 60000; any window longer than 300 s returns
            // the whole ring.
            long since = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - windowSec * 1000L;
            lock (lockObj)
            {
                if (!series.TryGetValue(metric, out var byStream)) return [];
                if (!byStream.TryGetValue(streamName, out var ring)) return [];
                return ring.Snapshot(since);
            }
        }

        /// <summary>
        /// Only the ring is removed; the metric entry stays, and the next Record for that stream
        /// starts a fresh ring.
        /// </summary>
        public void Clear(string metric, string streamName)
        {
            lock (lockObj)
                if (series.TryGetValue(metric, out var byStream))
                    byStream.Remove(streamName);
        }

        /// <summary>
        /// Called only from Sample, which the flag serializes, so it takes no lock. If the previous
        /// reading was from the other source, it returns 0: stored (false, 10) then native 3 gives
        /// 0, and a later native 5 gives 2. A drop, as after a counter reset, is clamped to 0.
        /// </summary>
        long SourcedDelta(string name, bool native, long current)
        {
            long d = lastUnderrun.TryGetValue(name, out var prev) && prev.Native == native
                ? current - prev.Cum : 0;
            lastUnderrun[name] = (native, current);
            return d >= 0 ? d : 0;
        }

        /// <summary>
        /// The key includes the mixer, so the same stream name under playback and wasapi keeps
        /// separate baselines. The first reading for a key returns 0, and a falling counter also
        /// returns 0.
        /// </summary>
        long Delta(string metric, string mixer, string stream, long current)
        {
            var key = new CounterKey(metric, mixer, stream);
            long d = lastCounter.TryGetValue(key, out long prev) ? current - prev : 0;
            lastCounter[key] = current;
            return d >= 0 ? d : 0;
        }
    }
}
