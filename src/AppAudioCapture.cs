using System.Collections.Generic;
using PribeZa.NativeBridge;
using static PribeZa.NativeBridge.NativeAudioCoreInterop;

namespace PribeZa;

// 他アプリの音 (process-tree loopback) の取り込み側。
internal static partial class AppAudioCapture
{
    public const int MaxApps = 4;
    public const string ModeApps = "apps";
    public const string ModeAllExceptSelf = "allExceptSelf";
    public const float MaxVolume = 4f;

    private static readonly object gate = new();
    /// <summary>
    /// Holds the app name for each native source slot, by slot index. Read copies it together with
    /// sourceCount under gate, so names and count always come from the same moment.
    /// </summary>
    private static readonly string[] sourceApps = new string[8];
    private static System.Threading.Timer timer;
    /// <summary>
    /// Set to 1 while a Pump call is running, so at most one Pump runs at a time.
    /// </summary>
    private static int pumping;
    /// <summary>
    /// Set to 1 by RequestApply. A Pump that is already running sees it and makes another pass
    /// instead of dropping the request.
    /// </summary>
    private static int pendingKick;
    private static int sourceCount;
    private static Snapshot last = Snapshot.Empty;

    public static event System.Action Changed;

    private static AppSetting.AppAudioSetting Setting => AppSetting.Instance.appAudioSetting;

    internal static void EnsureStarted()
    {
        lock (gate)
        {
            // The timer is created only once, because ??= runs under gate. It fires Pump every
            // 1000 ms after a 1000 ms delay, so settings are re-applied even if no request
            // arrives.
            timer ??= new System.Threading.Timer(_ => Pump(), null, 1000, 1000);
        }
        RequestApply();
    }

    internal static void RequestApply()
    {
        // The flag is raised before the task starts. If a pump is already busy, its do-while loop
        // picks up the request even when this task returns at once.
        System.Threading.Interlocked.Exchange(ref pendingKick, 1);
        _ = System.Threading.Tasks.Task.Run(Pump);
    }

    internal static Snapshot Read()
    {
        var s = Setting;
        var ready = NativeAppAudio.Attached;
        var reason = UnavailableReason(ready);
        var sources = new List<SourceState>();
        float maxPeak = 0f;
        if (ready && NativeAppAudio.TryReadStatus(out var st))
        {
            string[] appsCopy;
            int count;
            lock (gate)
            {
                // The array is cloned, and the count is taken inside the same lock, so the native
                // slots below are matched against a consistent set of names.
                appsCopy = (string[])sourceApps.Clone();
                count = sourceCount;
            }
            for (int i = 0; i < count && i < 8; i++)
            {
                var src = st.Source(i);
                // Kind == 0 はエンジン側が誰も描いていない枠なので、見せる意味がない。
                if (src.Kind == 0) continue;
                maxPeak = System.Math.Max(maxPeak, src.Peak);
                sources.Add(new SourceState(appsCopy[i] ?? "", src.Kind, src.ProcessId, src.State,
                    src.ActivateHr, src.InitializeHr, src.Active != 0, ToDb(src.Peak),
                    src.Packets, src.FifoUnderruns, src.SlipDrops, src.SlipInserts,
                    src.FifoFill, src.FifoTarget));
            }
            // A native "unsupported" result only fills the reason when no more specific reason was
            // found first.
            if (st.Supported == 0 && reason.Length == 0)
            {
                reason = "この Windows では他のアプリの音を取り込めません (Windows 10 2004 以降か Windows 11 が要ります)";
            }
        }
        // Any mode other than allExceptSelf, including null or an unknown value, is treated as
        // apps.
        var mode = s.mode == ModeAllExceptSelf ? ModeAllExceptSelf : ModeApps;
        var snapshot = new Snapshot(s.enabled, mode, ready, reason, ClampVolume(s.volume),
            s.toPeers, s.toBroadcast, s.toMonitor,
            mode == ModeAllExceptSelf && s.toPeers && !s.allModePeersConfirmed,
            ToDb(maxPeak), sources, loopStopped, System.Threading.Volatile.Read(ref loopCorrelation), System.Threading.Volatile.Read(ref loopLagMs));
        // The latest snapshot is cached so that Last can return it without querying the native
        // side again.
        lock (gate) last = snapshot;
        return snapshot;
    }

    internal static Snapshot Last { get { lock (gate) return last; } }

    // 使えない理由。AppAudioSource が立てられなかったのか、AppAudioSource は在るのに処理が通らなかったのか、
    // ASIO が動いていないせいなのか、DLL に入っていないせいなのかで、直し方が違うので分けて言う。
    internal static string UnavailableReason(bool nativeReady)
    {
        var asio = AsioManager.InstanceOrNull;
        return AppAudioSettingsPolicy.UnavailableReason(nativeReady, NativeAppAudio.EntryMissing,
            asio?.IsRunning ?? false, asio != null && !asio.IsNativeCoreActive);
    }

    internal static void Normalize(AppSetting.AppAudioSetting s)
    {
        s.apps = AppAudioSettingsPolicy.NormalizeApps(s.apps);
        s.mode = AppAudioSettingsPolicy.NormalizeMode(s.mode);
        s.volume = AppAudioSettingsPolicy.ClampVolume(s.volume);
        s.playLinkKey = AppAudioSettingsPolicy.ResolvePlayLinkKey(s.playLinkKey).Id;
        s.playLinkWindowTitle ??= "";
        // A click point that the policy rejects is reset to the -1, -1 pair, so a half-valid
        // coordinate is never kept.
        if (!AppAudioSettingsPolicy.HasClickPoint(s.playLinkClickX, s.playLinkClickY))
        {
            s.playLinkClickX = -1;
            s.playLinkClickY = -1;
        }
    }

    internal static float ClampVolume(float v) => AppAudioSettingsPolicy.ClampVolume(v);

    // 監視音や計測の最中はエコーを殺すので、他アプリの音の混入度から決める判定を当てにできない。
    // その旨を立てておいて、状態が変わったときに取り込みを見直す。
    internal static void NoteEchoOrMeasuring(bool active)
    {
        // Nothing is re-applied unless the state actually flips, so repeated calls with the same
        // value cost nothing.
        if (echoOrMeasuring == active) return;
        echoOrMeasuring = active;
        RequestApply();
    }

    /// <summary>
    /// For example, peak 0.5 gives 20·log10(0.5) ≈ -6.02 dB. A peak of 1e-6 or below is pinned to
    /// -120 dB, which matches 20·log10(1e-6) and avoids taking Log10 of zero.
    /// </summary>
    private static float ToDb(float peak) => peak <= 1e-6f ? -120f : (float)(20.0 * System.Math.Log10(peak));
    internal const float LoopThreshold = 0.8f;
    internal const int LoopHitsToStop = 3;
    private static int loopHits;
    private static string loopKey = "";
    /// <summary>
    /// Read reads loopStopped, loopCorrelation and loopLagMs without taking gate. That is why these
    /// fields are volatile or are read with Volatile.Read.
    /// </summary>
    private static volatile bool loopStopped;
    private static volatile bool echoOrMeasuring;
    private static float loopCorrelation;
    private static int loopLagMs;

    /// <summary>
    /// Clears the stop flag and resets the hit counter to zero, so counting starts again from
    /// nothing.
    /// </summary>
    internal static void ClearLoopStop() { loopStopped = false; System.Threading.Interlocked.Exchange(ref loopHits, 0); }
    private static void Pump()
    {
        // Exchange returns the old value. A 1 means another Pump owns the loop, and that Pump will
        // honour pendingKick, so this call can leave.
        if (System.Threading.Interlocked.Exchange(ref pumping, 1) == 1) return;
        try
        {
            do
            {
                // The kick is cleared before the pass, not after. A request that arrives during
                // PumpOnce sets it again and forces one more pass.
                System.Threading.Interlocked.Exchange(ref pendingKick, 0);
                PumpOnce();
            } while (System.Threading.Volatile.Read(ref pendingKick) == 1);
        }
        catch (System.Exception ex)
        {
            // An exception ends the loop for this call only. The finally block still releases
            // pumping, so the next timer tick or request can try again.
            AppLog.Warn("AppAudio", "アプリの音の見直しに失敗しました", ex);
        }
        finally
        {
            System.Threading.Volatile.Write(ref pumping, 0);
        }
    }

    internal sealed record Snapshot(bool Enabled, string Mode, bool NativeReady, string Unavailable, float Volume,
        bool ToPeers, bool ToBroadcast, bool ToMonitor, bool PeersSuppressedForAll, float PeakDb,
        IReadOnlyList<SourceState> Sources, bool LoopStopped, float LoopCorrelation, int LoopLagMs)
    {
        /// <summary>
        /// Empty is what Last returns before the first Read. Its Volume of 0.7 and its routing
        /// flags are only these placeholder values, not the saved settings.
        /// </summary>
        public static readonly Snapshot Empty = new(
            Enabled: false, Mode: ModeApps, NativeReady: false, Unavailable: "", Volume: 0.7f,
            ToPeers: true, ToBroadcast: true, ToMonitor: false, PeersSuppressedForAll: false, PeakDb: -120f,
            Sources: System.Array.Empty<SourceState>(),
            LoopStopped: false, LoopCorrelation: 0f, LoopLagMs: 0);
    }

    internal sealed record SourceState(string App, int Kind, uint ProcessId, int State, int ActivateHr,
        int InitializeHr, bool Active, float PeakDb, long Packets, long FifoUnderruns, long SlipDrops,
        long SlipInserts, int FifoFill, int FifoTarget)
    {
        // Run states of the native core (NativeAudioCoreInterop.AppState*).
        public const int Running = SourceRunState.Running, Failed = SourceRunState.Failed, NoProcess = SourceRunState.NoProcess;
    }

    // The native slot kinds and run states that SourceState.Kind and SourceState.State carry.
    internal static class SourceKind
    {
        public const int Include = NativeAudioCoreInterop.AppSourceProcessInclude;
        public const int ExcludeSelf = NativeAudioCoreInterop.AppSourceProcessExclude;
    }

    internal static class SourceRunState
    {
        public const int Idle = NativeAudioCoreInterop.AppStateIdle;
        public const int Starting = NativeAudioCoreInterop.AppStateStarting;
        public const int Running = NativeAudioCoreInterop.AppStateRunning;
        public const int Failed = NativeAudioCoreInterop.AppStateFailed;
        public const int NoProcess = NativeAudioCoreInterop.AppStateNoProcess;
    }
}
