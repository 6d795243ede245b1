/*
 * A background thread checks every 50 ms whether any consumer still needs the managed per-peer
 * streams. When none does, it stops native ingress from forwarding routed peer audio (light mode);
 * when one appears, it turns forwarding back on. NeedsManaged returns at the first reason to keep
 * full processing. Named observers and time-limited leases are two of those reasons, and ForceFull
 * lets callers leave light mode without waiting for the next pass. Transitions are serialized by a
 * lock, and each transition resets the natively routed peer streams in the mixer. GetSnapshot
 * exposes the counters, the last reason, the lease and the observers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using PribeZa.NativeBridge;

namespace PribeZa
{
    /// <summary>
    /// 相手ストリームの C# 側の処理が今要るかを周期的に判定し、要らなければ
    /// ネイティブからの相手音声の転送を止めて軽量モードへ入る判定部。
    /// </summary>
    public static class ManagedPeerDemand
    {
        /// <summary>判定の周期（ms）。反映まで最大このだけ待たされる</summary>
        private const int EvaluateIntervalMs = 50;

        /// <summary>MCP 越しの観測で取るリースの既定の長さ（ms）</summary>
        public const int DefaultLeaseMs = 60_000;

        /// <summary>
        /// Read without a lock. It is written only inside transitionGate, by EnterLight and
        /// LeaveLight.
        /// </summary>
        private static volatile bool lightActive;
        /// <summary>
        /// Overwritten on every evaluation pass, even without a transition, and by LeaveLight.
        /// </summary>
        private static volatile string reason = "未判定";
        private static long transitions;
        /// <summary>
        /// Unix milliseconds at which light mode began. Zero while in full mode, which GetSnapshot
        /// turns into LightForMs = 0.
        /// </summary>
        private static long lightSinceUnixMs;
        private static long skippedPackets;
        private static long keepAlives;
        /// <summary>
        /// A TickCount64 deadline. The lease holds full mode while the current tick is below it.
        /// RenewLease only ever moves it later.
        /// </summary>
        private static long leaseUntilTick;
        /// <summary>
        /// The total across all observer names. NeedsManaged reads it without taking observerGate.
        /// </summary>
        private static int observerCount;

        private static readonly object observerGate = new();
        /// <summary>
        /// Per-name counts, kept only for the snapshot summary. Names are compared ordinally.
        /// </summary>
        private static readonly Dictionary<string, int> observers =
            new(StringComparer.Ordinal);

        private static Thread? thread;
        private static readonly object threadGate = new();
        private static readonly object transitionGate = new();

        /// <summary>軽量モード中（ネイティブからの相手音声の転送を止めている）</summary>
        public static bool LightActive => lightActive;

        public static string Reason => reason;

        public static void EnsureStarted()
        {
            lock (threadGate)
            {
                // The thread is created at most once. Its loop never exits, and it runs as a
                // background thread at below-normal priority.
                if (thread != null) { return; }
                thread = new Thread(Loop)
                {
                    IsBackground = true,
                    Name = "ManagedPeerDemand",
                    Priority = ThreadPriority.BelowNormal,
                };
                thread.Start();
            }
        }

        /// <summary>次の周期を待たずに全処理へ戻す</summary>
        public static void ForceFull(string why)
        {
            // LeaveLight returns at once when already in full mode. Exceptions are logged rather
            // than passed to the caller.
            try { LeaveLight(why); }
            catch (Exception ex) { AppLog.Warn("ManagedPeerDemand", "全処理へ戻す途中で例外", ex); }
        }

        /// <summary>
        /// 観測者を登録する。使い終わりに Dispose する。
        /// 観測者がいる間は全処理を保つ。
        /// </summary>
        public static IDisposable AcquireObserver(string name)
        {
            lock (observerGate)
            {
                // A missing name reads as 0, so the first acquire stores 1. Two acquires of "Wave"
                // store 2, which the snapshot shows as "Wavex2".
                observers.TryGetValue(name, out int count);
                observers[name] = count + 1;
                Interlocked.Increment(ref observerCount);
            }
            return new ObserverToken(name);
        }

        private sealed class ObserverToken : IDisposable
        {
            private readonly string name;
            private int disposed;

            public ObserverToken(string name) { this.name = name; }

            public void Dispose()
            {
                // The exchange makes only the first Dispose count. Later calls return without
                // decrementing.
                if (Interlocked.Exchange(ref disposed, 1) != 0) { return; }
                lock (observerGate)
                {
                    if (observers.TryGetValue(name, out int count))
                    {
                        // A count of 1 or less removes the name, so the snapshot drops it.
                        if (count <= 1) { observers.Remove(name); }
                        else { observers[name] = count - 1; }
                    }
                    Interlocked.Decrement(ref observerCount);
                }
            }
        }

        /// <summary>
        /// MCP の観測／操作のたび呼ぶ。リースを延ばし、延ばした時か軽量モード中なら全処理へ戻す。
        /// 呼ぶ前に軽量モードだったかを返す。
        /// </summary>
        public static bool RenewLease(int milliseconds = DefaultLeaseMs)
        {
            // The lease is added to the current tick. The compare-exchange loop retries on races
            // and stops early if the stored deadline is already at or past the new one. Example:
            // stored 100000, new 90000 leaves 100000 in place and, unless light mode was active,
            // does not call ForceFull.
            bool wasLight = lightActive;
            long until = Environment.TickCount64 + milliseconds;
            long previous;
            do
            {
                previous = Interlocked.Read(ref leaseUntilTick);
            } while (previous < until && Interlocked.CompareExchange(ref leaseUntilTick, until, previous) != previous);
            // ForceFull runs when the lease was extended or light mode was active. In full mode
            // LeaveLight returns at once.
            if (wasLight || previous < until) { ForceFull("MCP リース"); }
            return wasLight;
        }

        /// <summary>
        /// Tick of the last switch back to full mode, written by LeaveLight. It stays zero until
        /// that first happens.
        /// </summary>
        public static long LastFullResumeTick => Interlocked.Read(ref lastFullResumeTick);
        private static long lastFullResumeTick;

        public static void NoteSkippedPacket() { Interlocked.Increment(ref skippedPackets); }
        public static void NoteKeepAlive() { Interlocked.Increment(ref keepAlives); }

        private static void Loop()
        {
            while (true)
            {
                // An exception during evaluation falls back to full mode, so a failing check never
                // leaves forwarding off.
                try { Evaluate(); }
                catch (Exception ex)
                {
                    AppLog.Warn("ManagedPeerDemand", "判定で例外 (全処理へ戻します)", ex);
                    ForceFull("判定の例外");
                }
                // Refreshed on every pass, whether or not evaluation succeeded.
                CaptureTapDemand.Refresh();
                Thread.Sleep(EvaluateIntervalMs);
            }
        }

        private static void Evaluate()
        {
            // Evaluate only switches when the need and the current mode disagree. Otherwise it
            // just records the reason.
            bool needed = NeedsManaged(out string why);
            reason = why;
            if (needed && lightActive) { LeaveLight(why); }
            else if (!needed && !lightActive) { EnterLight(why); }
        }

        /// <summary>VST 入力モードで VST のステムをミキサーへ流している時は C# の経路が要る</summary>
        internal static bool VstStemsNeedManaged(AppSetting app)
        {
            return app.IsVstAudioInputMode && VstBridge.VstStemTap.Instance.HasMixerLanes;
        }

        /// <summary>false = 軽量モードへ入れる。why に理由を返す</summary>
        internal static bool NeedsManaged(out string why)
        {
            // Every check returns true on the first reason to keep full mode. Light mode is
            // allowed only when all of them pass, and the order only decides which reason is
            // reported.
            AppSetting app = AppSetting.Instance;
            if (app == null || !app.asioSetting.skipManagedPeerDuplicate)
            {
                why = "設定で無効 (skipManagedPeerDuplicate=false)";
                return true;
            }

            AsioManager? manager = AsioManager.InstanceOrNull;
            if (manager == null || !manager.IsNativeMonitorActive)
            {
                why = "ネイティブのモニターではない (C# 経路)";
                return true;
            }
            if (manager.IsTestPumpRunning)
            {
                why = "TestPump 稼働中";
                return true;
            }
            if (!manager.IsNativeMonitorBgmActive)
            {
                why = "HostMix 経路 (ネイティブの相手合成が効いていない)";
                return true;
            }
            if (VstStemsNeedManaged(app))
            {
                why = "VST の BGM・メンバーのステム";
                return true;
            }

            RabbitHoleClient? client = SessionManager.Instance.Client;
            if (client == null || !client.IsNativeRecvActive)
            {
                why = "ネイティブ受信が動いていない";
                return true;
            }

            if (AudioEngine.Instance.ShouldFeedManagedBroadcastMixer)
            {
                why = "C# の配信ミキサーに消費者がいる";
                return true;
            }
            PlaybackRecorder playback = PlaybackRecorder.Instance;
            if (playback.IsRecording && !playback.IsNativeRecording)
            {
                why = "C# の録音中";
                return true;
            }
            // マルチトラック録音は C# で行う
            if (MultiTrackRecorder.Instance.IsRecording)
            {
                why = "C# のマルチトラック録音中";
                return true;
            }
            if (SyncTestController.Instance.NeedsManagedPipeline)
            {
                why = "同期テスト中 (C# の録音)";
                return true;
            }

            if (AudioStream.SyncMonitorWaveformCaptureEnabled)
            {
                why = "SyncMonitor の波形取得中";
                return true;
            }
            if (Volatile.Read(ref observerCount) > 0)
            {
                why = "観測中 (窓が開いている)";
                return true;
            }
            // The lease keeps full mode until its deadline tick passes.
            if (Environment.TickCount64 < Interlocked.Read(ref leaseUntilTick))
            {
                why = "MCP リース中";
                return true;
            }
            why = "省略中 (C# の相手ストリームを使う消費者なし)";
            return false;
        }

        private static void EnterLight(string why)
        {
            lock (transitionGate)
            {
                // The need is checked again under the lock, because ForceFull or a state change
                // can happen between Evaluate and taking the lock.
                if (lightActive) { return; }
                if (NeedsManaged(out _)) { return; }
                // Forwarding is turned off before the flag is set. The matching streams are then
                // reset, so they hold no partly forwarded audio.
                NativePeerIngress.SetForwardRoutedAudio(false);
                lightActive = true;
                ResetNativeRoutedPeerStreams();
                Interlocked.Increment(ref transitions);
                Interlocked.Exchange(ref lightSinceUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                Trace.WriteLine("[ManagedPeerDemand] 軽量モードへ: " + why);
            }
        }

        private static void LeaveLight(string why)
        {
            lock (transitionGate)
            {
                if (!lightActive) { return; }
                // Forwarding is turned back on and the streams are reset before the flag is
                // cleared. The resume tick and the cleared start time mark the switch.
                NativePeerIngress.SetForwardRoutedAudio(true);
                ResetNativeRoutedPeerStreams();
                lightActive = false;
                Interlocked.Exchange(ref lastFullResumeTick, Environment.TickCount64);
                Interlocked.Increment(ref transitions);
                Interlocked.Exchange(ref lightSinceUnixMs, 0);
                reason = why;
                Trace.WriteLine("[ManagedPeerDemand] 全処理へ: " + why);
            }
        }

        /// <summary>
        /// 軽量モードの出入りのたび、ネイティブ受信している相手のストリームを空にする。
        /// </summary>
        private static void ResetNativeRoutedPeerStreams()
        {
            SessionManager manager = SessionManager.Instance;
            AudioMixer? mixer = manager.PlaybackAudioMixer;
            RabbitHoleClient? client = manager.Client;
            if (mixer == null || client == null) { return; }
            // Only streams whose name maps to a native peer index are reset. With no mixer or no
            // client, nothing is reset.
            foreach (var stream in mixer.GetAllStreamsWithName())
            {
                if (client.TryGetNativePeerIndex(stream.Key, out _))
                {
                    stream.Value.ResetForManagedResume();
                }
            }
        }

        public static Snapshot GetSnapshot()
        {
            string observerSummary;
            lock (observerGate)
            {
                var parts = new List<string>(observers.Count);
                foreach (var pair in observers)
                {
                    // Names with a count above 1 get "x" and the count, and all names are joined
                    // with commas.
                    parts.Add(pair.Value > 1 ? $"{pair.Key}x{pair.Value}" : pair.Key);
                }
                observerSummary = string.Join(",", parts);
            }
            long since = Interlocked.Read(ref lightSinceUnixMs);
            // A lease that has already passed gives a negative remainder, which is clamped to 0.
            long lease = Interlocked.Read(ref leaseUntilTick) - Environment.TickCount64;
            return new Snapshot
            {
                Enabled = AppSetting.Instance?.asioSetting.skipManagedPeerDuplicate ?? false,
                LightActive = lightActive,
                Reason = reason,
                Transitions = Interlocked.Read(ref transitions),
                LightForMs = since > 0 ? Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - since) : 0,
                SkippedPackets = Interlocked.Read(ref skippedPackets),
                KeepAlives = Interlocked.Read(ref keepAlives),
                LeaseRemainingMs = Math.Max(0, lease),
                Observers = observerSummary,
                NativeForwardRoutedAudio = NativePeerIngress.ForwardRoutedAudio,
            };
        }

        /// <summary>
        /// A plain value copy for display. Its fields are read one at a time, so together they may
        /// not come from the same instant.
        /// </summary>
        public sealed class Snapshot
        {
            public bool Enabled { get; set; }
            public bool LightActive { get; set; }
            public string Reason { get; set; } = "";
            public long Transitions { get; set; }
            public long LightForMs { get; set; }
            public long SkippedPackets { get; set; }
            public long KeepAlives { get; set; }
            public long LeaseRemainingMs { get; set; }
            public string Observers { get; set; } = "";
            public bool NativeForwardRoutedAudio { get; set; }
        }
    }
}
