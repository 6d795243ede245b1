/*
 * Routes the monitor and broadcast roles to backends chosen from the settings and tracks each
 * role's state, last error and last warning. StartMonitor and StartBroadcast pick a backend and
 * record its native or managed route, then call Start, which under the gate lock stops the old
 * backend and moves the state through Starting to Running, or back to Stopped on failure. Backends
 * report faults and warnings through the Notify methods, and RoleStateChanged and RoleWarning fire
 * on each change. A capture-short watch and a VST fallback flag steer later monitor starts to the
 * managed route, and an RTMP publish request outlives restarts of the sink.
 */
#nullable enable
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>Who asked the RTMP sink to publish.</summary>
internal enum RtmpPublishInitiator { Manual, Auto }

/// <summary>
/// The two audio roles (monitor output, broadcast output): picks the backend each role's setting
/// names, starts and stops it, and keeps its state, last error and last warning for the UI,
/// the diagnostics and the telemetry. The backends do the audio; this only routes.
/// </summary>
public sealed partial class AudioEngine
{
    /// <summary>
    /// Single shared instance, created when the type is first used.
    /// </summary>
    public static AudioEngine Instance { get; } = new();

    /// <summary>
    /// Path of the last monitor start: Native, Managed, or ManagedFallback after the native attempt
    /// failed or was ruled out while running; None until a start sets it. MonitorVstRoute reuses
    /// this type.
    /// </summary>
    public enum WasapiMonitorRoute { None, Native, Managed, ManagedFallback }
    /// <summary>
    /// StartBroadcast assigns only Native, ManagedFallback or None, and only ASIO broadcast starts
    /// get anything but None.
    /// </summary>
    public enum AsioBroadcastRoute { None, Native, Managed, ManagedFallback }

    /// <summary>
    /// Built by GetMonitorWasapiDropouts; Path is "native", "managed" or "none", and
    /// RenderDryEvents carries the backend's Xruns count.
    /// </summary>
    public readonly record struct MonitorWasapiDropouts(string Path, long RenderDryEvents, long CaptureStarvations,
        double MaxRenderGapMs, int RenderBufferFrames);
    /// <summary>
    /// Built by GetBroadcastDropouts; Path is "managed", "native" or "none", and Sink names the
    /// output the native path feeds: "asio", "rtmp", "obs" or "wasapi".
    /// </summary>
    public readonly record struct BroadcastDropouts(string Path, string Sink, long DropoutEvents, long DropoutFrames,
        double MaxGapMs, int BufferFrames, long Blocks);
    /// <summary>
    /// Built by GetObsStatus; Receiving is true only when a reader has been seen and its age is
    /// under 1000 ms, and ReaderLatencyMs is converted from the native microseconds.
    /// </summary>
    public readonly record struct ObsStatus(bool Selected, bool Running, bool Receiving, bool ReaderSeen, int ReaderAgeMs,
        double ReaderLatencyMs, long ReaderFrames, long ReaderDropFrames, long ReaderResyncs, uint ReaderVersion,
        long FramesWritten, long ClockResyncs, int MaxTickGapUs, string Channel);
    /// <summary>
    /// The defaults let GetRtmpStatus return just the request, the running flag and Off when the
    /// sink has no diagnostics.
    /// </summary>
    internal readonly record struct RtmpStatus(bool PublishRequested, bool SinkRunning, RtmpPublishState State,
        RtmpErrorKind LastError = default, string ServerMessage = "", string ServerHost = "", long PublishingMs = 0,
        int NextRetryMs = 0, long ConnectAttempts = 0, long PublishCount = 0, long Reconnects = 0, long QueueDropEvents = 0,
        long QueueDropFrames = 0, long ClockResyncs = 0, int QueueDepthMs = 0, int AacBitrate = 0, bool BlackVideo = false);

    /// <summary>
    /// Mutable record for one role. Start, StopCore and StartFailed change it under gate; Backend
    /// is null whenever the role is stopped or its start failed, while a fault keeps it.
    /// </summary>
    private sealed class Role(AudioRoleId id)
    {
        public readonly AudioRoleId Id = id;
        public IAudioBackend? Backend;
        public AudioBackendState State;
        public string? LastError;
        public string? LastWarning;
    }

    /// <summary>
    /// Serializes starts, stops and fault-driven state changes so a stop cannot interleave with a
    /// start on either role. RoleStateChanged handlers run while it is held; the public property
    /// reads take no lock.
    /// </summary>
    private readonly object gate = new();
    private readonly SessionCaptureSink captureSink = new();   // one capture counter across restarts
    private readonly Role monitor = new(AudioRoleId.Monitor);
    private readonly Role broadcast = new(AudioRoleId.Broadcast);
    /// <summary>
    /// Shared empty status returned while a role has no backend, so MonitorStatus and
    /// BroadcastStatus never yield null.
    /// </summary>
    private static readonly BackendStatus idleStatus = new();

    /// <summary>(role, new state) after every change of a role's state.</summary>
    public event Action<AudioRoleId, AudioBackendState>? RoleStateChanged;
    /// <summary>(role, warning text) when a running backend reports trouble it recovered from.</summary>
    public event Action<AudioRoleId, string>? RoleWarning;

    public AudioBackendState MonitorState => monitor.State;
    public AudioBackendState BroadcastState => broadcast.State;
    public BackendStatus MonitorStatus => monitor.Backend?.Status ?? idleStatus;
    public BackendStatus BroadcastStatus => broadcast.Backend?.Status ?? idleStatus;
    public string? MonitorLastError => monitor.LastError;
    public string? BroadcastLastError => broadcast.LastError;
    public string? MonitorLastWarning => monitor.LastWarning;
    public string? BroadcastLastWarning => broadcast.LastWarning;
    /// <summary>
    /// Asks the backend itself, so it can be false while BroadcastState still says Running, for
    /// instance after the backend stopped on its own.
    /// </summary>
    public bool IsBroadcastRunning => broadcast.Backend?.IsRunning == true;
    /// <summary>
    /// Kept so restarts the engine makes by itself (render-source rebind, recovery hooks) repeat
    /// the same inBackground flag as the last start.
    /// </summary>
    public bool LastBroadcastStartInBackground { get; private set; }

    /// <summary>
    /// A running backend's own Kind wins; without one the kind is predicted from the setting, so
    /// the UI can show the choice before any start.
    /// </summary>
    public AudioBackendKind MonitorBackendKind => monitor.Backend?.Kind ?? KindOf(AppSetting.Instance.ResolvedMonitorBackend);
    public AudioBackendKind BroadcastBackendKind =>
        broadcast.Backend?.Kind ?? BroadcastBackendKindOf(AppSetting.Instance.ResolvedBroadcastBackend);
    /// <summary>
    /// The native suffix appears for the native WASAPI and the native VST monitor backends; for
    /// example the VstBridge kind on NativeVstMonitorBackend shows "VST (native)".
    /// </summary>
    public string MonitorBackendDisplay => DisplayOf(MonitorBackendKind, IsMonitorNativeWasapi || monitor.Backend is NativeVstMonitorBackend);
    public string BroadcastBackendDisplay => DisplayOf(BroadcastBackendKind, UsingNativeBroadcastMixer);

    public bool IsMonitorVst => monitor.Backend is VstBridgeBackend or NativeVstMonitorBackend;
    public bool IsMonitorNativeWasapi => monitor.Backend is NativeWasapiMonitorBackend;
    /// <summary>
    /// True only for a WasapiBackend that is an ASIO sink and renders natively; a managed ASIO
    /// render or any other sink gives false.
    /// </summary>
    public bool IsBroadcastNativeAsio => broadcast.Backend is WasapiBackend { IsAsioSink: true, UsingNativeRender: true };
    public bool UsingNativeBroadcastMixer => (broadcast.Backend as WasapiBackend)?.UsingNativeMixer == true;
    /// <summary>The managed broadcast mixer is fed unless the native mixer renders the broadcast itself.</summary>
    public bool ShouldFeedManagedBroadcastMixer => !UsingNativeBroadcastMixer;
    /// <summary>
    /// Needs a Running monitor on a non-VST backend; either VST backend, native or managed, rules
    /// it out.
    /// </summary>
    public bool CanMeasureMicLatency => monitor.State == AudioBackendState.Running && !IsMonitorVst;
    /// <summary>
    /// Only these two backend types expose a wave provider; any other backend, or none, gives null.
    /// </summary>
    public MyWaveProvider? BroadcastWaveProvider => broadcast.Backend switch
    {
        WasapiBackend w => w.WaveProvider,
        AsioRenderBackend a => a.WaveProvider,
        _ => null,
    };
    internal object? NativeBroadcastWaveformSource => (broadcast.Backend as WasapiBackend)?.NativeMixerRender;

    /// <summary>
    /// StartMonitor sets the route and reason pairs; a reason is an AudioRouteReason code, or on
    /// the capture-short route the text built in SwitchMonitorToManagedForCaptureShort.
    /// </summary>
    public WasapiMonitorRoute MonitorWasapiRoute { get; private set; }
    public string? MonitorWasapiManagedReason { get; private set; }
    public WasapiMonitorRoute MonitorVstRoute { get; private set; }
    public string? MonitorVstManagedReason { get; private set; }
    public AsioBroadcastRoute BroadcastAsioRoute { get; private set; }
    public string? BroadcastAsioManagedReason { get; private set; }
    /// <summary>
    /// Set by the capture-short watch and cleared when the user answers, either by switching or by
    /// keeping native.
    /// </summary>
    public string? MonitorCaptureShortPendingReason { get; private set; }
    /// <summary>
    /// While true, StartMonitor skips both the native WASAPI and the native VST route, until
    /// AllowNativeAfterCaptureShort clears it.
    /// </summary>
    public bool MonitorOnManagedForCaptureShort { get; private set; }
    private readonly CaptureShortWatch captureShortWatch = new();
    private string? captureShortReason;   // the managed reason while on the C# route for a short capture

    // Recovery counters (the watch that reopens a faulted backend counts here).
    public int NativeWasapiReopenCount { get; private set; }
    public int NativeWasapiReopenFallbackCount { get; private set; }
    public int NativeWasapiReopenFailureCount { get; private set; }
    public string? NativeWasapiLastRecovery { get; private set; }
    public int NativeAsioBroadcastReopenCount { get; private set; }
    public int NativeAsioBroadcastReopenFallbackCount { get; private set; }
    public int NativeAsioBroadcastReopenFailureCount { get; private set; }
    public string? NativeAsioBroadcastLastRecovery { get; private set; }
    /// <summary>
    /// RequestRtmpBroadcastRecoveryForTest counts its reopen successes and failures here, with the
    /// reason of the last attempt.
    /// </summary>
    public int RtmpBroadcastReopenCount { get; private set; }
    public int RtmpBroadcastReopenFailureCount { get; private set; }
    public string? RtmpBroadcastLastRecovery { get; private set; }
    public bool MonitorRecoveryRetrying { get; private set; }
    public int MonitorRecoveryRetries { get; private set; }
    public long MonitorRecoveryNextRetryInMs { get; private set; }
    public string? MonitorRecoveryReason { get; private set; }
    public string? MonitorRecoveryLastError { get; private set; }
    public int MonitorRecoveryCount { get; private set; }
    public bool MonitorNativeReturnWaiting { get; private set; }
    public int MonitorNativeReturnAttempts { get; private set; }
    public int MonitorNativeReturnCount { get; private set; }
    public long MonitorNativeReturnNextInMs { get; private set; }
    public string? MonitorNativeReturnLastError { get; private set; }

    /// <summary>
    /// Kept across sink restarts: StartBroadcast re-sends it to a freshly started RTMP sink.
    /// </summary>
    public bool RtmpPublishRequested { get; private set; }
    private RtmpPublishSession? rtmpSession;   // from the publish request until it is withdrawn

    /// <summary>
    /// Trims and upper-cases before matching, so " rtmp " gives Rtmp; null, empty or any unknown
    /// name falls to Wasapi.
    /// </summary>
    public static AudioBackendKind BroadcastBackendKindOf(string? backend) => (backend ?? "").Trim().ToUpperInvariant() switch
    {
        "ASIO" => AudioBackendKind.Asio,
        "RTMP" => AudioBackendKind.Rtmp,
        "OBS" => AudioBackendKind.Obs,
        _ => AudioBackendKind.Wasapi,
    };

    /// <summary>
    /// Same normalisation for monitor names; "VST" maps to VstBridge, and RTMP or OBS names, which
    /// are not monitor kinds, fall to Wasapi.
    /// </summary>
    private static AudioBackendKind KindOf(string? backend) => (backend ?? "").Trim().ToUpperInvariant() switch
    {
        "ASIO" => AudioBackendKind.Asio,
        "VST" => AudioBackendKind.VstBridge,
        "TESTPUMP" => AudioBackendKind.TestPump,
        _ => AudioBackendKind.Wasapi,
    };

    /// <summary>
    /// The native flag changes only the ASIO, WASAPI and VST labels; the other kinds ignore it, and
    /// an unlisted kind shows its enum name.
    /// </summary>
    private static string DisplayOf(AudioBackendKind kind, bool native) => kind switch
    {
        AudioBackendKind.Asio => native ? "ASIO (native)" : "ASIO",
        AudioBackendKind.Wasapi => native ? "WASAPI (native)" : "WASAPI",
        AudioBackendKind.VstBridge => native ? "VST (native)" : "VST",
        AudioBackendKind.TestPump => "TestPump",
        AudioBackendKind.Rtmp => "RTMP",
        AudioBackendKind.Obs => "OBS",
        _ => kind.ToString(),
    };

    /// <summary>The native WASAPI monitor is tried unless the setting turns it, or the native audio core, off.</summary>
    public static bool ShouldTryNativeWasapiMonitor(out string reason) => ShouldTryNativeWasapiMonitor(out reason, out _);

    /// <summary>
    /// Checks run in order and the first one that fails decides: any non-empty value of the
    /// force-fail environment variable, then the core switch, then the monitor switch. Every
    /// refusal carries the SettingOff code; success leaves both outputs empty.
    /// </summary>
    public static bool ShouldTryNativeWasapiMonitor(out string reason, out string code)
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(NativeWasapiMonitorBackend.ForceFailEnv)))
        {
            reason = "native WASAPI forced off by environment";
            code = AudioRouteReason.SettingOff;
            return false;
        }
        if (!AppSetting.Instance.asioSetting.useNativeAudioCore)
        {
            reason = "ネイティブ音声コアが OFF (useNativeAudioCore=false)";
            code = AudioRouteReason.SettingOff;
            return false;
        }
        if (!AppSetting.Instance.asioSetting.useNativeWasapiMonitor)
        {
            reason = "ネイティブ WASAPI モニターが OFF (useNativeWasapiMonitor=false)";
            code = AudioRouteReason.SettingOff;
            return false;
        }
        reason = "";
        code = "";
        return true;
    }

    /// <summary>
    /// Only the force-fail environment variable is checked; an empty reason means the native VST
    /// monitor may be tried.
    /// </summary>
    public static bool ShouldTryNativeVstMonitor(out string reason)
    {
        reason = string.IsNullOrEmpty(Environment.GetEnvironmentVariable(NativeVstMonitorBackend.ForceFailEnv))
            ? "" : "native VST forced off by environment";
        return reason.Length == 0;
    }

    /// <summary>Roles can be restarted only when neither is between start and stop.</summary>
    public bool CanRestartRoles(out string reason)
    {
        // Reads both states without the lock, so the answer is a snapshot; Faulted and Running
        // both allow a restart.
        if (monitor.State is AudioBackendState.Starting or AudioBackendState.Stopping ||
            broadcast.State is AudioBackendState.Starting or AudioBackendState.Stopping)
        {
            reason = "audio output is starting or stopping";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>
    /// Picks the monitor backend from the setting, records its route and reason, then starts it.
    /// Only a native WASAPI attempt that throws gets a retry on the managed backend; exceptions
    /// from any other route, and from that retry, reach the caller.
    /// </summary>
    public bool StartMonitor()
    {
        var setting = AppSetting.Instance;
        var kind = KindOf(setting.ResolvedMonitorBackend);
        IAudioBackend backend;
        // Both routes are reset so a route from an earlier start of another kind does not linger.
        MonitorWasapiRoute = WasapiMonitorRoute.None;
        MonitorVstRoute = WasapiMonitorRoute.None;
        monitor.LastWarning = null;   // a warning belongs to the start that raised it
        // Counting starts afresh with each new backend, so counters from the previous backend are
        // not mixed in.
        captureShortWatch.Reset();
        switch (kind)
        {
            case AudioBackendKind.Asio: backend = new AsioBackend(); break;
            case AudioBackendKind.TestPump: backend = new TestPumpBackend(); break;
            case AudioBackendKind.VstBridge:
                // Native VST needs the environment check to pass and neither the capture-short
                // route nor the VST fallback to be set. Example: after RequestVstManagedFallback,
                // nativeVst is false, the reason becomes the stored code (or Other), the route
                // ManagedFallback and the backend VstBridgeBackend; with capture-short set, the
                // reason is CaptureShort instead.
                bool nativeVst = ShouldTryNativeVstMonitor(out string vstReason) && !MonitorOnManagedForCaptureShort && !vstManagedFallback;
                if (vstManagedFallback) vstReason = vstFallbackCode ?? AudioRouteReason.Other;
                MonitorVstManagedReason = nativeVst ? null : (MonitorOnManagedForCaptureShort ? AudioRouteReason.CaptureShort : vstReason);
                MonitorVstRoute = nativeVst ? WasapiMonitorRoute.Native : vstManagedFallback ? WasapiMonitorRoute.ManagedFallback : WasapiMonitorRoute.Managed;
                backend = nativeVst ? new NativeVstMonitorBackend() : new VstBridgeBackend();
                break;
            default:
                // The reason stored here is the code, not the text; on the capture-short route the
                // stored reason is captureShortReason instead.
                bool nativeWasapi = ShouldTryNativeWasapiMonitor(out _, out string code) && !MonitorOnManagedForCaptureShort;
                MonitorWasapiManagedReason = nativeWasapi ? null : (MonitorOnManagedForCaptureShort ? captureShortReason : code);
                MonitorWasapiRoute = nativeWasapi ? WasapiMonitorRoute.Native : WasapiMonitorRoute.Managed;
                backend = nativeWasapi ? new NativeWasapiMonitorBackend() : new WasapiMonitorBackend();
                break;
        }
        // The session may not exist yet, so RenderSource can be null.
        var session = SessionManager.InstanceOrNull;
        var ctx = new AudioBackendStartContext
        {
            Role = AudioRoleId.Monitor,
            RenderSource = session?.PlaybackAudioMixer,
            CaptureSink = captureSink,
        };
        // The filter is evaluated while the route still reads Native. Start has already left the
        // role Stopped with LastError set before rethrowing; the second Start then finds no
        // backend to stop and clears LastError.
        try { return Start(monitor, backend, ctx); }
        catch (Exception ex) when (MonitorWasapiRoute == WasapiMonitorRoute.Native)
        {
            // A native WASAPI start that fails falls back to the C# route; its reason stays as the warning.
            MonitorWasapiRoute = WasapiMonitorRoute.ManagedFallback;
            // Tells apart a native core that could not be loaded from a core that loaded but whose
            // start failed.
            MonitorWasapiManagedReason = NativeAudioCoreBridge.IsAvailable ? AudioRouteReason.StartFailed : AudioRouteReason.CoreLoadFailed;
            Warn(monitor, ex.Message);
            return Start(monitor, new WasapiMonitorBackend(), ctx);
        }
    }

    /// <summary>Starts the broadcast output the setting names. inBackground: started by the room, not by the user.</summary>
    public bool StartBroadcast(bool inBackground = false)
    {
        // Recorded before the start, so a start that throws still leaves the flag for later
        // restarts.
        LastBroadcastStartInBackground = inBackground;
        var kind = BroadcastBackendKindOf(AppSetting.Instance.ResolvedBroadcastBackend);
        // Every broadcast kind runs on WasapiBackend, configured as an ASIO, RTMP or OBS sink,
        // with plain WASAPI as the default.
        IAudioBackend backend = kind switch
        {
            AudioBackendKind.Asio => new WasapiBackend(asioSink: true),
            AudioBackendKind.Rtmp => WasapiBackend.ForRtmp(),
            AudioBackendKind.Obs => WasapiBackend.ForObs(),
            _ => new WasapiBackend(),
        };
        BroadcastAsioRoute = AsioBroadcastRoute.None;   // a start that throws leaves no route
        BroadcastAsioManagedReason = null;
        // If Start throws, the routes stay None and the code below, including the RTMP steps, is
        // skipped.
        bool ok = Start(broadcast, backend, new AudioBackendStartContext
        {
            Role = AudioRoleId.Broadcast,
            RenderSource = SessionManager.InstanceOrNull?.BroadcastMixer,
        });
        // Runs after every start that returns, successful or not.
        rtmpSession?.SinkRestarted();
        if (kind == AudioBackendKind.Asio)
        {
            // Example for ASIO: started with the native mixer gives Native; started without it
            // gives ManagedFallback with the backend's reason code; a failed start gives None.
            BroadcastAsioRoute = ok && UsingNativeBroadcastMixer ? AsioBroadcastRoute.Native
                : ok ? AsioBroadcastRoute.ManagedFallback : AsioBroadcastRoute.None;
            BroadcastAsioManagedReason = BroadcastAsioRoute == AsioBroadcastRoute.ManagedFallback
                ? (backend as WasapiBackend)?.ManagedMixerReasonCode() : null;
        }
        else
        {
            BroadcastAsioRoute = AsioBroadcastRoute.None;
            BroadcastAsioManagedReason = null;
        }
        // A new RTMP sink is handed the standing publish request; SetRtmpPublish also opens a
        // publish session if none is open.
        if (ok && kind == AudioBackendKind.Rtmp && RtmpPublishRequested)
            SetRtmpPublish(true);
        return ok;
    }

    /// <summary>
    /// The old backend is stopped under the same lock before the new one is assigned, so a role
    /// never holds two backends. A thrown start and a start failure the backend kept both end with
    /// the role Stopped, Backend null and LastError set.
    /// </summary>
    private bool Start(Role role, IAudioBackend backend, AudioBackendStartContext ctx)
    {
        lock (gate)
        {
            StopCore(role);
            role.Backend = backend;
            role.LastError = null;
            SetState(role, AudioBackendState.Starting);
            try
            {
                backend.Start(ctx);
            }
            catch (Exception ex)
            {
                // Recorded before rethrowing, so the role is already Stopped with the message when
                // the caller sees the exception.
                StartFailed(role, ex.Message);
                throw;   // the callers show the start failure (AudioStartFailureUi)
            }
            // The WASAPI broadcast keeps its own start failure instead of throwing it.
            if ((backend as WasapiBackend)?.LastStartFailure is { } failure)
            {
                // This failure returns false rather than throwing, so callers must check the
                // result.
                StartFailed(role, failure.Message);
                return false;
            }
            SetState(role, AudioBackendState.Running);
            return true;
        }
    }

    /// <summary>
    /// The state goes from Starting straight to Stopped, never through Running. LastError stays
    /// until the next Start or ClearLastStartError.
    /// </summary>
    private void StartFailed(Role role, string message)
    {
        role.LastError = message;
        role.Backend = null;
        AppLog.Warn("Audio", $"AudioEngine: {role.Id} start failed: {message}");
        SetState(role, AudioBackendState.Stopped);
    }

    public void StopMonitor()
    {
        lock (gate) StopCore(monitor);
    }

    public void StopBroadcast()
    {
        lock (gate) StopCore(broadcast);
    }

    /// <summary>Stops both roles.</summary>
    public void EnsureStopped()
    {
        lock (gate)
        {
            StopCore(broadcast);
            StopCore(monitor);
        }
    }

    public void ClearLastStartError()
    {
        monitor.LastError = null;
        broadcast.LastError = null;
    }

    /// <summary>
    /// Callers hold gate. Does nothing without a backend; an exception from Stop is logged and
    /// swallowed, so the role still ends Stopped with Backend cleared.
    /// </summary>
    private void StopCore(Role role)
    {
        var backend = role.Backend;
        if (backend == null) return;
        SetState(role, AudioBackendState.Stopping);
        try { backend.Stop(); }
        catch (Exception ex) { AppLog.Warn("Audio", $"AudioEngine: {role.Id} stop failed: {ex.Message}"); }
        role.Backend = null;
        SetState(role, AudioBackendState.Stopped);
    }

    /// <summary>
    /// Assigning the current state again raises no event; a second Faulted, for example, fires
    /// nothing.
    /// </summary>
    private void SetState(Role role, AudioBackendState state)
    {
        if (role.State == state) return;
        role.State = state;
        RoleStateChanged?.Invoke(role.Id, state);
    }

    /// <summary>A broadcast backend failed on its own thread: the role is faulted and keeps the reason.</summary>
    public void NotifyBroadcastFault(string reason)
    {
        // The backend is kept, so a later stop or restart still stops it; CanRestartRoles allows a
        // restart from Faulted.
        lock (gate)
        {
            broadcast.LastError = reason;
            SetState(broadcast, AudioBackendState.Faulted);
        }
    }

    public void NotifyBroadcastWarning(string warning) => Warn(broadcast, warning);

    public void NotifyMonitorWarning(string warning) => Warn(monitor, warning);

    /// <summary>
    /// Takes no lock; a newer warning replaces the older one. For the monitor, StartMonitor clears
    /// it at each start.
    /// </summary>
    private void Warn(Role role, string warning)
    {
        role.LastWarning = warning;
        RoleWarning?.Invoke(role.Id, warning);
    }

    /// <summary>The route each role takes and why, as the telemetry and the quality window record them.</summary>
    internal void GetTelemetryRoutes(out AudioRoute monitorRoute, out string monitorReason,
        out AudioRoute broadcastRoute, out string broadcastReason)
    {
        // Native when either native monitor backend runs. Otherwise any non-empty managed reason,
        // a setting-off code included, reports ManagedFallback, and Managed only when both reasons
        // are null or empty.
        monitorRoute = monitor.Backend == null ? AudioRoute.None
            : IsMonitorNativeWasapi || monitor.Backend is NativeVstMonitorBackend ? AudioRoute.Native
            : (MonitorWasapiManagedReason ?? MonitorVstManagedReason) is { Length: > 0 } ? AudioRoute.ManagedFallback
            : AudioRoute.Managed;
        // While the capture-short flag is set, the reason is the CaptureShort code rather than the
        // stored text.
        monitorReason = MonitorOnManagedForCaptureShort ? AudioRouteReason.CaptureShort : MonitorWasapiManagedReason ?? MonitorVstManagedReason ?? "";
        broadcastRoute = broadcast.Backend == null ? AudioRoute.None
            : UsingNativeBroadcastMixer ? AudioRoute.Native
            : BroadcastAsioRoute == AsioBroadcastRoute.ManagedFallback ? AudioRoute.ManagedFallback
            : AudioRoute.Managed;
        // Only an ASIO broadcast start records a reason, so other sinks report an empty one.
        broadcastReason = BroadcastAsioManagedReason ?? "";
    }

    /// <summary>The native mixer of the broadcast picks up changed strip settings.</summary>
    public void RefreshNativeBroadcastMixerSettings() => (broadcast.Backend as WasapiBackend)?.RefreshNativeBroadcastSettings();

    /// <summary>
    /// Restarts only a broadcast that has a backend, so the new start picks up the session's
    /// current BroadcastMixer; a failure stays in the role.
    /// </summary>
    public void RebindBroadcastRenderSource()
    {
        if (broadcast.Backend != null) RestartQuietly(() => StartBroadcast(LastBroadcastStartInBackground));
    }

    /// <summary>A restart the engine makes by itself: a failure stays in the role (state, last error) and is not thrown.</summary>
    private static bool RestartQuietly(Func<bool> start)
    {
        // Every exception is dropped; the error is already in the role, since Start records it
        // before rethrowing.
        try { return start(); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// These forward to the WasapiBackend and do nothing when the broadcast runs on anything else
    /// or is stopped.
    /// </summary>
    internal void DetachNativeBroadcastMixerBeforeMonitorStop() => (broadcast.Backend as WasapiBackend)?.DetachNativeMixerBeforeMonitorStop();
    internal void TryAttachNativeBroadcastMixerToCurrentMonitor() => (broadcast.Backend as WasapiBackend)?.TryAttachNativeMixerToCurrentMonitor();
    internal void SuspendNativeBroadcastMixerForSyncTest() => (broadcast.Backend as WasapiBackend)?.SuspendNativeMixerForSyncTest();
    internal void ResumeNativeBroadcastMixerAfterSyncTest() => (broadcast.Backend as WasapiBackend)?.ResumeNativeMixerAfterSyncTest();

    /// <summary>
    /// False when no WasapiBackend runs the broadcast, as well as when it refuses.
    /// </summary>
    internal bool SetBroadcastWaveformCapture(bool enabled) => (broadcast.Backend as WasapiBackend)?.SetWaveformCapture(enabled) == true;

    /// <summary>
    /// info stays default when no WasapiBackend runs the broadcast.
    /// </summary>
    internal bool TryReadBroadcastWaveform(int track, int windowFrames, long endFrame, bool resetLevel, short[] dest,
        int destCapacity, NativeAudioCoreInterop.SsAudioWaveformEvent[] events, out NativeAudioCoreInterop.SsAudioWaveformInfo info)
    {
        info = default;
        return broadcast.Backend is WasapiBackend w && w.TryReadWaveform(track, windowFrames, endFrame, resetLevel, dest, destCapacity, events, out info);
    }

    internal bool TryGetBroadcastNativeRenderDiagnostics(out NativeAudioCoreInterop.SsWasapiRenderDiagnostics diagnostics)
    {
        diagnostics = default;
        return broadcast.Backend is WasapiBackend w && w.TryGetNativeDiagnostics(out diagnostics);
    }

    internal bool TryGetRtmpDiagnostics(out NativeAudioCoreInterop.SsRtmpSinkDiagnostics diagnostics)
    {
        diagnostics = default;
        return broadcast.Backend is WasapiBackend w && w.TryGetRtmpDiagnostics(out diagnostics);
    }

    internal bool TryGetMonitorVstBridgeDiagnostics(out NativeAudioCoreInterop.SsVstBridgeDiagnostics diagnostics)
    {
        diagnostics = default;
        return monitor.Backend is NativeVstMonitorBackend v && v.TryGetDiagnostics(out diagnostics);
    }

    internal bool TryGetMonitorWasapiDuplexDiagnostics(out NativeAudioCoreInterop.SsWasapiDuplexDiagnostics diagnostics)
    {
        diagnostics = default;
        return monitor.Backend is NativeWasapiMonitorBackend n && n.TryGetDuplexDiagnostics(out diagnostics);
    }

    /// <summary>
    /// Selected comes from the setting, so it can be true with nothing running. Without an OBS sink
    /// or its diagnostics, everything else is zero except the channel. Example: ReaderSeen 1 with
    /// ReaderAgeMs 250 gives Receiving true; at 1500 it gives false.
    /// </summary>
    internal unsafe ObsStatus GetObsStatus()
    {
        bool selected = BroadcastBackendKindOf(AppSetting.Instance.ResolvedBroadcastBackend) == AudioBackendKind.Obs;
        string channel = ObsDirectPolicy.NormalizeChannel(AppSetting.Instance.broadcastAudioSetting.Obs.channel);
        if (broadcast.Backend is not WasapiBackend { IsObsSink: true } w || !w.TryGetObsDiagnostics(out var d))
            return new ObsStatus(selected, false, false, false, 0, 0, 0, 0, 0, 0, 0, 0, 0, channel);
        bool seen = d.ReaderSeen != 0;
        return new ObsStatus(selected, d.Running != 0, seen && d.ReaderAgeMs < 1000, seen, d.ReaderAgeMs,
            d.ReaderLatencyUs / 1000.0, d.ReaderFrames, d.ReaderDropFrames, d.ReaderResyncs, d.ReaderVersion,
            d.FramesWritten, d.ClockResyncs, d.MaxTickGapUs, channel);
    }

    /// <summary>
    /// Also samples the open publish session as a side effect. Host and message are read from the
    /// native fixed buffers up to MsgLen bytes; State and LastError are cast from native numbers,
    /// and BlackVideo means VideoMode 1.
    /// </summary>
    internal unsafe RtmpStatus GetRtmpStatus()
    {
        bool running = broadcast.Backend is WasapiBackend { IsRtmpSink: true } w && w.IsRunning;
        if (!TryGetRtmpDiagnostics(out var d))
            return new RtmpStatus(RtmpPublishRequested, running, RtmpPublishState.Off);
        string host = NativeAudioCoreInterop.ReadUtf8(d.ServerHost, NativeAudioCoreInterop.MsgLen);
        string msg = NativeAudioCoreInterop.ReadUtf8(d.LastServerMessage, NativeAudioCoreInterop.MsgLen);
        rtmpSession?.Sample(running, d.PublishingMs, d.Reconnects, d.QueueDropFrames, AppSetting.Instance.asioSetting.sampleRate);
        return new RtmpStatus(RtmpPublishRequested, running, (RtmpPublishState)d.State,
            (RtmpErrorKind)d.LastErrorKind, msg, host, d.PublishingMs, d.NextRetryMs, d.ConnectAttempts, d.PublishCount,
            d.Reconnects, d.QueueDropEvents, d.QueueDropFrames, d.ClockResyncs, d.QueueDepthMs, d.AacBitrate, d.VideoMode == 1);
    }

    /// <summary>Asks the RTMP sink to publish or stop; the request is kept for a sink started later.</summary>
    public bool SetRtmpPublish(bool enabled)
    {
        // The flag is set first so it holds even when no RTMP sink runs now. The status taken next
        // gives a newly opened session its starting Reconnects and QueueDropFrames, so earlier
        // counts are not charged to it; on disable it samples the session before End, and only
        // when End returns true is the session dropped and telemetry sent. Returns whether a
        // running RTMP sink took the request.
        RtmpPublishRequested = enabled;
        var status = GetRtmpStatus();   // samples the open session one last time
        var rtmp = AppSetting.Instance.broadcastAudioSetting.Rtmp;
        if (enabled)
            rtmpSession ??= new RtmpPublishSession(rtmp.service, RtmpDestinationPolicy.NormalizeAacBitrate(rtmp.aacBitrate),
                RtmpDestinationPolicy.ResolveBlackVideo(rtmp.service, rtmp.blackVideo), status.Reconnects, status.QueueDropFrames);
        else if (rtmpSession is { } ended && ended.End())
        {
            rtmpSession = null;
            Telemetry.TrackRtmpPublish(ended, status.State == RtmpPublishState.Failed ? "failed" : "stopped",
                RtmpDestinationPolicy.ErrorName(status.LastError));
        }
        return broadcast.Backend is WasapiBackend { IsRtmpSink: true } w && w.SetRtmpPublish(enabled);
    }

    /// <summary>Publishes now when the RTMP sink runs; false when there is none to publish on.</summary>
    internal bool RequestRtmpPublish(RtmpPublishInitiator initiator)
    {
        // Needs a running RTMP sink; otherwise nothing is stored and false is returned.
        if (broadcast.Backend is not WasapiBackend { IsRtmpSink: true, IsRunning: true }) return false;
        AppLog.Info("Audio", $"AudioEngine: RTMP publish requested ({initiator})");
        return SetRtmpPublish(true);
    }

    /// <summary>Entering a room: publishing starts with the broadcast when the RTMP setting says so.</summary>
    public void BeginRtmpPublishForRoom() => RtmpPublishRequested = AppSetting.Instance.broadcastAudioSetting.Rtmp.autoPublish;

    /// <summary>Leaving a room always stops publishing.</summary>
    public void EndRtmpPublishForRoom() => SetRtmpPublish(false);

    /// <summary>Test hook: reopen the RTMP sink as the fault watch would.</summary>
    internal bool RequestRtmpBroadcastRecoveryForTest(string reason)
    {
        // Only when the broadcast is an RTMP sink; each reopen attempt counts as a success or a
        // failure and records the reason.
        if (broadcast.Backend is not WasapiBackend { IsRtmpSink: true }) return false;
        bool ok = RestartQuietly(() => StartBroadcast(LastBroadcastStartInBackground));
        if (ok) RtmpBroadcastReopenCount++; else RtmpBroadcastReopenFailureCount++;
        RtmpBroadcastLastRecovery = reason;
        return ok;
    }

    /// <summary>Test hook: reopen the native ASIO broadcast sink as the fault watch would.</summary>
    internal bool RequestNativeAsioBroadcastRecoveryForTest(string reason)
    {
        // A failed restart counts as a failure, a restart still on native ASIO as a reopen, and
        // one that came back on the managed mixer as a fallback.
        if (!IsBroadcastNativeAsio) return false;
        bool ok = RestartQuietly(() => StartBroadcast(LastBroadcastStartInBackground));
        if (!ok) NativeAsioBroadcastReopenFailureCount++;
        else if (IsBroadcastNativeAsio) NativeAsioBroadcastReopenCount++;
        else NativeAsioBroadcastReopenFallbackCount++;
        NativeAsioBroadcastLastRecovery = reason;
        return ok;
    }

    /// <summary>
    /// Only the two WASAPI monitor backends report; the capture and gap fields are filled with
    /// zero.
    /// </summary>
    public MonitorWasapiDropouts GetMonitorWasapiDropouts()
    {
        if (monitor.Backend is not WasapiMonitorBackend and not NativeWasapiMonitorBackend)
            return new MonitorWasapiDropouts("none", 0, 0, 0, 0);
        var s = MonitorStatus;
        return new MonitorWasapiDropouts(IsMonitorNativeWasapi ? "native" : "managed", s.Xruns, 0, 0, s.RenderQuantumFrames);
    }

    /// <summary>
    /// Cases are tried in order; a WasapiBackend without native diagnostics falls through to
    /// "none".
    /// </summary>
    public BroadcastDropouts GetBroadcastDropouts()
    {
        switch (broadcast.Backend)
        {
            case AsioRenderBackend { Dropouts: { } c } a:
                return new BroadcastDropouts("managed", "asio", c.DropoutEvents, 0, 0, a.BufferFrames, c.Blocks);
            case WasapiBackend w when w.TryGetNativeDiagnostics(out var d):
                return new BroadcastDropouts("native", w.IsAsioSink ? "asio" : w.IsRtmpSink ? "rtmp" : w.IsObsSink ? "obs" : "wasapi",
                    d.UnderrunEvents, d.UnderrunFrames, 0, w.Status.RenderQuantumFrames, 0);
            default:
                return new BroadcastDropouts("none", "", 0, 0, 0, 0, 0);
        }
    }

    /// <summary>
    /// Only the broadcast role on a WasapiBackend can record natively; every other case gives null.
    /// </summary>
    internal NativeRecordingCapture? StartNativeRecording(AudioRoleId role, int sampleRate, int channels, bool playbackCapture)
        => role == AudioRoleId.Broadcast && broadcast.Backend is WasapiBackend w
            ? w.StartNativeRecording(sampleRate, channels, playbackCapture) : null;

    /// <summary>Waits until the native ASIO broadcast sink has let go of the driver.</summary>
    public bool WaitForNativeAsioBroadcastRelease(TimeSpan timeout)
    {
        // Polls every 20 ms. Returns true at once when the broadcast is not native ASIO; StopCore
        // clearing the backend also ends the loop, since the check then fails. Returns false at
        // the deadline.
        var until = DateTime.UtcNow + timeout;
        while (IsBroadcastNativeAsio && broadcast.State != AudioBackendState.Stopped)
        {
            if (DateTime.UtcNow >= until) return false;
            Thread.Sleep(20);
        }
        return true;
    }

    /// <summary>A monitor left running while its backend stopped is marked faulted.</summary>
    public void CheckMonitorAlive()
    {
        // The check runs without the lock and only the state change takes it, so the state can
        // move in between.
        if (monitor.State == AudioBackendState.Running && monitor.Backend?.IsRunning == false)
        {
            lock (gate) SetState(monitor, AudioBackendState.Faulted);
        }
    }

    /// <summary>Room status tick: while the monitor runs on the native WASAPI route, its duplex counters feed the capture-short watch.</summary>
    public void WatchMonitorCaptureShort()
    {
        // Only the native WASAPI monitor yields duplex diagnostics, so other monitors feed
        // nothing.
        if (TryGetMonitorWasapiDuplexDiagnostics(out var d)) FeedCaptureShortWatch(Environment.TickCount64, d);
    }

    /// <summary>Captured against consumed (blocks × block size) frames and underruns; a short capture is left for the room to ask about.</summary>
    internal void FeedCaptureShortWatch(long nowMs, in NativeAudioCoreInterop.SsWasapiDuplexDiagnostics d)
    {
        // Consumed frames are blocks times block size, for example 100 blocks of 480 frames give
        // 48 000 frames, compared with CaptureFrames. A reported reason replaces any earlier
        // pending one.
        if (captureShortWatch.Feed(nowMs, d.CaptureFrames, d.Blocks * d.FramesPerBlock, d.CaptureUnderruns, AudioMixer.SampleRate, out string reason))
            MonitorCaptureShortPendingReason = reason;
    }

    /// <summary>The native monitor reported a short capture: the user chose the managed route; a running recording stops first.</summary>
    public void SwitchMonitorToManagedForCaptureShort()
    {
        // Built from the policy's fallback marker plus the pending reason when there is one;
        // StartMonitor stores it as MonitorWasapiManagedReason while the flag is set.
        captureShortReason = WasapiCaptureShortPolicy.FallbackMarker + "ていました"
            + (MonitorCaptureShortPendingReason is { } why ? ": " + why : "");
        MonitorCaptureShortPendingReason = null;
        MonitorOnManagedForCaptureShort = true;
        // Remembered so the notice is raised only when this switch actually stopped a recording;
        // it is raised in finally, so it appears even if StartMonitor throws.
        bool stoppedRecording = PlaybackRecorder.Instance.IsRecording;
        if (stoppedRecording) RecordingController.Stop();
        // The notice is the new start's warning, raised once the start has cleared the last one.
        try { StartMonitor(); }
        finally { if (stoppedRecording) Warn(monitor, WasapiCaptureShortPolicy.RecordingStoppedNotice); }
    }

    /// <summary>
    /// Once set, every later VST monitor start takes the managed route, and vstFallbackCode becomes
    /// its reason; nothing here clears it.
    /// </summary>
    private bool vstManagedFallback;
    private string? vstFallbackCode;

    /// <summary>
    /// The native VST monitor can't take the DAW's audio: restart the monitor on the managed VST
    /// route and keep it there for this run.
    /// </summary>
    internal void RequestVstManagedFallback(string code, string detail)
    {
        // Repeated requests are ignored, so the first code and detail win.
        if (vstManagedFallback) return;
        vstManagedFallback = true;
        // When the native VST backend is running, the restart and then the warning are queued to a
        // pool thread; otherwise only the warning is raised, and the next start takes the managed
        // route.
        vstFallbackCode = code;
        // The detail is the restart's warning, raised once the restart has cleared the last one.
        if (monitor.Backend is NativeVstMonitorBackend)
            ThreadPool.QueueUserWorkItem(_ => { RestartQuietly(StartMonitor); Warn(monitor, detail); });
        else Warn(monitor, detail);
    }

    /// <summary>
    /// Only drops the pending question; the watch keeps being fed and can raise it again.
    /// </summary>
    public void KeepMonitorNativeForCaptureShort() => MonitorCaptureShortPendingReason = null;

    /// <summary>Settings: leave the managed route taken for a short capture and try native again.</summary>
    public void AllowNativeAfterCaptureShort()
    {
        // Does nothing unless the monitor is on the capture-short route. The restart happens only
        // when a monitor is running; otherwise the next StartMonitor tries native.
        if (!MonitorOnManagedForCaptureShort) return;
        MonitorOnManagedForCaptureShort = false;
        if (monitor.Backend != null) RestartQuietly(StartMonitor);
    }
}
