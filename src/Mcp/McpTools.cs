/*
 * Exposes the app's audio features as MCP tools: each registration hands a ToolTable a descriptor
 * (name, description, JSON-schema inputSchema), a handler that receives the call's JsonElement
 * arguments, and a flag that is true for exactly the tools whose descriptions say they require
 * allowMutations. Read tools such as get_app_audio and list_audio_apps project live snapshots and
 * settings into anonymous objects whose property names become the JSON keys. Mutating tools such
 * as set_app_audio parse and validate every argument first, then change settings inside RunOnUi,
 * save them and ask the audio side to re-apply. The Win32 declarations cover top-level window
 * enumeration and style, class, title and cloak queries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using Windows.Foundation;
using System.Security.Cryptography;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using PribeZa.NativeBridge;

namespace PribeZa.Mcp;

public static partial class McpTools
{
    /// <summary>
    /// Constants for the GC stress code, kept together so every use shares one value; the names
    /// give their units (bytes per node, nodes per chunk, megabytes).
    /// </summary>
    private const int GcStressNodeBytes = 40;
    private const int GcStressChunkNodes = 65536;
    private const int GcStressMaxRetainMb = 4096;

    private static int probeSenderMatched;
    private static int probeSenderOther;

    /// <summary>
    /// GW_OWNER is the GetWindow command for a window's owner. GWL_STYLE and GWL_EXSTYLE are
    /// GetWindowLongPtrW indices. The WS_EX_* values are bit masks tested against the extended
    /// style. DWMWA_CLOAKED is the DwmGetWindowAttribute index whose int result is nonzero when the
    /// window is cloaked.
    /// </summary>
    private const int GW_OWNER = 4;
    private const int GWL_STYLE = -16;
    private const int GWL_EXSTYLE = -20;
    private const long WS_EX_TOPMOST = 0x8L;
    private const long WS_EX_TOOLWINDOW = 0x80L;
    private const long WS_EX_APPWINDOW = 0x40000L;
    private const long WS_EX_NOACTIVATE = 0x8000000L;
    private const int DWMWA_CLOAKED = 14;

    /// <summary>
    /// EnumWindows calls the callback once for each top-level window; the enumeration stops early
    /// if the callback returns false, and lParam is passed through unchanged.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, nint lParam);

    /// <summary>
    /// The return value is the id of the thread that created the window; the owning process id
    /// comes back through the out parameter.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    /// <summary>
    /// With GW_OWNER this returns the owner window handle, or zero for an unowned window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, int command);

    /// <summary>
    /// The result is pointer-sized, so extended-style bits are compared as long masks, such as
    /// WS_EX_NOACTIVATE (0x8000000).
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetWindowLongPtrW(nint hwnd, int index);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);

    /// <summary>
    /// Copies at most max - 1 characters plus a terminator into the StringBuilder and returns the
    /// count copied, or 0 on failure, so the builder needs at least max capacity.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameW(nint hwnd, StringBuilder name, int max);

    /// <summary>
    /// Same buffer contract as GetClassNameW; a window with no title returns 0 and leaves the
    /// builder empty.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(nint hwnd, StringBuilder text, int max);

    /// <summary>
    /// Returns an HRESULT rather than a bool; for DWMWA_CLOAKED the size argument must be
    /// sizeof(int), which is 4.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    /// <summary>
    /// Registers the three app-audio tools: two read tools with empty schemas, whose handlers
    /// ignore the argument, and set_app_audio, which is flagged as mutating.
    /// </summary>
    private static void RegisterAppAudioTools(ToolTable t)
    {
        t.Add(new
        {
            name = "get_app_audio",
            description = "Other apps' audio capture (room > アプリの音): settings, why it is unavailable, "
                + "and the native process-loopback status per source (state, activate/initialize "
                + "HRESULT, packets, peak dBFS, clock FIFO fill / underruns / slips) and the loop "
                + "watch (correlation of captured audio with the peers' voice SyncueSong plays, 0-1; "
                + "above 0.8 for 3 s stops sending to peers). Native audio path only. Reading "
                + "resets the peak.",
            inputSchema = new { type = "object", properties = new { } },
        }, _ => GetAppAudio(), false);

        t.Add(new
        {
            name = "list_audio_apps",
            description = "Apps that currently have an audio session on any render device "
                + "(grouped by executable; SyncueSong and its child processes are excluded). "
                + "exeName is what set_app_audio apps takes. warning = the app may play the "
                + "peers' voice back (OBS monitoring, Voicemeeter) or carry another call "
                + "(Discord, Zoom).",
            inputSchema = new { type = "object", properties = new { } },
        }, _ => ListAudioApps(), false);

        // None of the properties is listed as required, so an empty arguments object is valid: it
        // changes no field but still runs normalisation, the loop-stop clear, the save and the
        // apply request.
        t.Add(new
        {
            name = "set_app_audio",
            description = "Change other apps' audio capture (same as the room's アプリの音 and the monitor "
                + "settings tab). Mixed into the voice packets like BGM (wire format unchanged), so "
                + "peers hear it; also to the broadcast and optionally your own monitor. Saved to the "
                + "settings file. Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    enabled = new { type = "boolean", description = "true = capture. Optional." },
                    mode = new { type = "string", description = "\"apps\" = only the chosen apps (default), \"allExceptSelf\" = everything except SyncueSong (also notification sounds and other calls). Optional." },
                    apps = new { type = "array", items = new { type = "string" }, description = "Executable names without .exe (e.g. [\"chrome\"]), up to 4. Replaces the list. Optional." },
                    volume = new { type = "number", description = "Linear gain 0-4 (+12 dB; 1 = as captured). Optional." },
                    toPeers = new { type = "boolean", description = "Send to peers. Optional." },
                    toBroadcast = new { type = "boolean", description = "Send to the broadcast. Optional." },
                    toMonitor = new { type = "boolean", description = "Play in your own monitor (the app is usually already audible directly). Optional." },
                    allModePeersConfirmed = new { type = "boolean", description = "allExceptSelf only: the user confirmed that everything reaches the peers. Without it the peers get nothing in that mode. Optional." },
                },
            },
        }, args => SetAppAudio(args), true);
    }

    /// <summary>
    /// Reads the capture snapshot first and then the live settings object without going through
    /// RunOnUi, so the two halves of the answer come from two separate reads.
    /// </summary>
    private static object GetAppAudio()
    {
        var snap = AppAudioCapture.Read();
        var s = AppSetting.Instance.appAudioSetting;
        // Floats are rounded for display: loopCorrelation to 3 places (0.83456 becomes 0.835) and
        // peak dB to 1 place (-23.47 becomes -23.5). Any source kind other than ExcludeSelf is
        // reported as "include". Any run state not matched explicitly falls to "idle". The
        // HRESULTs print as 8 hex digits, so a failing code keeps its full 32-bit pattern, for
        // example 0x80070005. apps.ToArray copies the list so serialisation never walks the live
        // settings list.
        return new
        {
            settings = new
            {
                enabled = s.enabled,
                mode = s.mode,
                apps = s.apps.ToArray(),
                volume = s.volume,
                toPeers = s.toPeers,
                toBroadcast = s.toBroadcast,
                toMonitor = s.toMonitor,
                allModePeersConfirmed = s.allModePeersConfirmed,
            },
            nativeReady = snap.NativeReady,
            unavailable = snap.Unavailable,
            peersSuppressedForAll = snap.PeersSuppressedForAll,
            loopStopped = snap.LoopStopped,
            loopCorrelation = Math.Round(snap.LoopCorrelation, 3),
            loopLagMs = snap.LoopLagMs,
            lastStartResultHr = NativeAppAudio.LastStartResult,
            peakDb = Math.Round(snap.PeakDb, 1),
            sources = snap.Sources.Select(x => new
            {
                app = x.App,
                kind = x.Kind == AppAudioCapture.SourceKind.ExcludeSelf ? "excludeSelf" : "include",
                processId = x.ProcessId,
                state = x.State switch
                {
                    AppAudioCapture.SourceRunState.Running => "running",
                    AppAudioCapture.SourceRunState.Starting => "starting",
                    AppAudioCapture.SourceRunState.Failed => "failed",
                    AppAudioCapture.SourceRunState.NoProcess => "noProcess",
                    _ => "idle",
                },
                activateHr = $"0x{x.ActivateHr:X8}",
                initializeHr = $"0x{x.InitializeHr:X8}",
                active = x.Active,
                peakDb = Math.Round(x.PeakDb, 1),
                packets = x.Packets,
                fifoFill = x.FifoFill,
                fifoTarget = x.FifoTarget,
                fifoUnderruns = x.FifoUnderruns,
                slipDrops = x.SlipDrops,
                slipInserts = x.SlipInserts,
            }).ToArray(),
        };
    }

    /// <summary>
    /// Flattens each entry from AppAudioProcesses.ListAudioApps into the tool's camelCase shape;
    /// ToArray materialises the list now, while the handler runs, rather than during serialisation.
    /// </summary>
    private static object ListAudioApps()
    {
        return new
        {
            apps = AppAudioProcesses.ListAudioApps().Select(a => new
            {
                exeName = a.ExeName,
                title = a.Title,
                active = a.Active,
                rootProcessId = a.RootProcessId,
                warning = a.Warning,
            }).ToArray(),
        };
    }

    /// <summary>
    /// Works in two phases: everything is parsed and validated on the calling thread and throws
    /// ArgumentException before any setting is touched, so a rejected call changes nothing; only
    /// then are the settings mutated inside RunOnUi.
    /// </summary>
    private static object SetAppAudio(JsonElement args)
    {
        // Each helper yields null when the value is not usable, and null means "leave this setting
        // as it is" in the UI-thread block below.
        var enabled = TryGetBool(args, "enabled");
        var mode = TryGetString(args, "mode");
        var volume = TryGetDouble(args, "volume");
        var toPeers = TryGetBool(args, "toPeers");
        var toBroadcast = TryGetBool(args, "toBroadcast");
        var toMonitor = TryGetBool(args, "toMonitor");
        var confirmed = TryGetBool(args, "allModePeersConfirmed");

        // Null here means "apps not supplied, keep the list"; an explicit [] yields an empty list
        // that replaces the saved one.
        List<string> apps = null;
        // The ValueKind check comes first because JsonElement.TryGetProperty throws
        // InvalidOperationException on anything that is not an object, for example arguments that
        // are absent or undefined.
        if (args.ValueKind == JsonValueKind.Object
            && args.TryGetProperty("apps", out var arr))
        {
            if (arr.ValueKind != JsonValueKind.Array)
                throw new ArgumentException("apps must be an array of executable names");
            // Non-string entries are dropped silently: ["chrome", 5, "obs64"] becomes ["chrome",
            // "obs64"]. Duplicates are kept as given.
            apps = arr.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString() ?? "")
                .ToList();
            // The limit is checked after filtering, so ["a","b","c","d",1] passes with four names,
            // while five strings are rejected.
            if (apps.Count > 4)
                throw new ArgumentException("apps: up to 4");
        }

        // Comparison is exact and case-sensitive, so "Apps" or "all" is rejected; an omitted mode
        // skips the check.
        if (mode != null && mode != "apps" && mode != "allExceptSelf")
            throw new ArgumentException("mode must be \"apps\" or \"allExceptSelf\"");
        // double.IsFinite rejects NaN and ±Infinity, which the range comparisons alone would let
        // NaN through. Bounds are inclusive: 4 (about +12.04 dB) is accepted and 4.01 is not.
        if (volume is { } v && (!double.IsFinite(v) || v < 0 || v > 4))
            throw new ArgumentException("volume must be 0-4");

        // The closure captures only the already-validated locals, so no JSON is read inside it;
        // 5000 is passed to RunOnUi along with it.
        return RunOnUi<object>(() =>
        {
            // s is the shared settings instance itself, so each assignment below edits it in place
            // and is visible to every other reader at once.
            var s = AppSetting.Instance.appAudioSetting;
            // Only supplied fields are assigned; omitted ones keep their current values.
            if (enabled != null) s.enabled = enabled.Value;
            if (mode != null)
            {
                // ALLに切り替えたら、確認済みフラグを戻す（別の台詞で確認し直す）。
                if (mode == "allExceptSelf" && s.mode != mode)
                    s.allModePeersConfirmed = false;
                // Setting the mode that is already active leaves allModePeersConfirmed alone, so a
                // repeated allExceptSelf call does not cancel an earlier confirmation.
                s.mode = mode;
            }
            // The list object replaces the old one wholesale; names are not merged with the
            // previous selection.
            if (apps != null) s.apps = apps;
            // Narrowed to float for storage; the validated range 0-4 fits without loss of
            // magnitude.
            if (volume is { } vv) s.volume = (float)vv;
            if (toPeers != null) s.toPeers = toPeers.Value;
            if (toBroadcast != null) s.toBroadcast = toBroadcast.Value;
            if (toMonitor != null) s.toMonitor = toMonitor.Value;
            // The confirmation is applied after the mode, so {mode:"allExceptSelf",
            // allModePeersConfirmed:true} in one call ends confirmed, while switching the mode
            // alone ends unconfirmed.
            if (confirmed != null) s.allModePeersConfirmed = confirmed.Value;
            // Normalize runs once, after all assignments, so it sees the combined new state rather
            // than each field in isolation.
            AppAudioCapture.Normalize(s);
            // Called on every successful call, even one that changed no field, so any
            // set_app_audio call also clears the loop-watch stop.
            AppAudioCapture.ClearLoopStop();
            // A failed save is swallowed: the in-memory change and the apply request below still
            // go ahead, and the caller sees success.
            try { AppSetting.Instance.Save(); } catch { }
            // The apply is only requested here; the method returns before the capture reopens,
            // which is why the reply points to get_app_audio.
            AppAudioCapture.RequestApply();
            // The echoed settings are read back after Normalize, so they can differ from what was
            // requested; they show what was actually stored.
            return new
            {
                settings = new
                {
                    enabled = s.enabled,
                    mode = s.mode,
                    apps = s.apps.ToArray(),
                    volume = s.volume,
                    toPeers = s.toPeers,
                    toBroadcast = s.toBroadcast,
                    toMonitor = s.toMonitor,
                    allModePeersConfirmed = s.allModePeersConfirmed,
                },
                note = "applied in the background (opening the capture takes a few ms to "
                    + "seconds); call get_app_audio to see the result",
            };
        }, 5000);
    }

    /// <summary>
    /// Registers the audio-settings tools. The descriptors only declare shapes and text: the
    /// schemas carry ranges such as 0..500 or 0.0..2.0 inside descriptions, with no minimum or
    /// maximum keywords, so clients do not enforce them and range checks fall to the handlers.
    /// </summary>
    private static void RegisterAudioSettingTools(ToolTable t)
    {
        // muted is optional, so one mutating tool both reads and writes the card state; it is
        // still flagged as mutating even when called only to read.
        t.Add(new
        {
            name = "set_broadcast_mute",
            description = "Mute/unmute the broadcast output like the room's broadcast card button (O key). Muting keeps the device open and sends silence; broadcast-role recording keeps real audio. Omit muted to only read the card state. Requires Room page and allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    muted = new { type = "boolean", description = "true = mute, false = unmute. Omit to read state only." },
                },
            },
        }, args => SetBroadcastMute(args), true);

        t.Add(new
        {
            name = "get_audio_config",
            description = "Current ASIO and WASAPI configuration.",
            inputSchema = new { type = "object", properties = new { } },
        }, _ => GetAudioConfig(), false);

        // The three repair-count tools pass straight through to LocalDiagnosticsCollector and take
        // no arguments; the reset shares its display baseline with the settings UI, as the
        // descriptions state.
        t.Add(new
        {
            name = "get_audio_repair_counts",
            description = "Applied native audio repair episodes, Top-level Monitor/Broadcast preserve cumulative legacy counts; Display contains the resettable values shown in settings. Monitor and broadcast each report late (unavailable at playback deadline), loss (known sequence gap), drop (explicit discard splice), and total. A continuous gap counts once; late versus permanent loss cannot be proven at its deadline. Drop smoothing remains active with PLC off. Null means stopped, managed, or an older DLL without the optional API. Resets with peer connection/audio restart.",
            inputSchema = new { type = "object", properties = new { } },
        }, _ => LocalDiagnosticsCollector.CollectAudioRepairCounts(), false);

        t.Add(new
        {
            name = "get_audio_repair_details",
            description = "Native PLC implementation outcomes for monitor and broadcast, from the same statistics service as settings. Counts.Display and SinceReset are display-baseline deltas. Active fields are instantaneous; max-gap and max-analysis values are audio-core lifetime maxima. Filled means prediction/bridge or known-silent continuation was applied, not perceptual success or exact reconstruction. Unfilled reasons include no history, deferred analysis, decay, or prediction failure; PLC off and Follow suppression are excluded coverage. Completed classifications exclude interrupted episodes. An old DLL may not provide details; a busy native snapshot preserves the previous complete values (DetailsFresh=false).",
            inputSchema = new { type = "object", properties = new { } },
        }, _ => LocalDiagnosticsCollector.CollectAudioRepairDetails(), false);

        t.Add(new
        {
            name = "reset_audio_repair_counts",
            description = "Reset the shared UI/MCP display baseline for both monitor and broadcast repair counts and cumulative details. Does not stop audio, clear queues, reset prediction history, or change settings. Active state and clearly labeled audio-core lifetime maxima retain their scope. Top-level legacy cumulative counts remain unchanged; Counts.Display is reset. Requires allowMutations.",
            inputSchema = new { type = "object", properties = new { } },
        }, _ => LocalDiagnosticsCollector.ResetAudioRepairDisplay(), true);

        t.Add(new
        {
            name = "get_vst_bridge_status",
            description = "Get VST bridge service/session status and shared-memory ring counters.",
            inputSchema = new { type = "object", properties = new { } },
        }, _ => GetVstBridgeStatus(), false);

        // Only streamName is required; every tuning field is optional, and '*' together with mixer
        // '*' selects every stream in all three mixers.
        t.Add(new
        {
            name = "adjust_jitter_buffer",
            description = "Tune per-stream jitter buffer parameters of the C# pipeline at runtime. Targets the playback mixer. Use to search for optimal AdaptiveMultiplier etc. without restart. Peers heard through the native core are NOT affected (their ring is configured from the session settings); such rows carry nativeRouted=true and the result has a warning. Does not lift the managed light mode. Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    streamName = new { type = "string", description = "Target stream name, or '*' for all streams in the playback mixer." },
                    adaptive = new { type = "boolean", description = "Enable/disable AdaptiveJitter. Optional." },
                    multiplier = new { type = "number", description = "Factor applied to measured jitter (default 3.0). Lower = less latency, more underruns. Optional." },
                    minFloor = new { type = "integer", description = "Floor for adaptive jitter buffer (samples). Optional." },
                    halfLifeSec = new { type = "number", description = "Half-life (seconds) for the maxJitter peak decay (default 1.0). Smaller = buffer shrinks faster after a spike. Optional." },
                    peakWeight = new { type = "number", description = "Weight applied to maxJitter in the target formula (default 0.5). Lower = less peak-conservatism, lower latency but higher underrun risk. Optional." },
                    fixedSamples = new { type = "integer", description = "Fixed jitter buffer size (samples). Only applies when adaptive=false. Optional." },
                    autoTune = new { type = "boolean", description = "Enable AutoTune (AIMD): adds runtime margin on top of adaptive target to hit the target underrun rate. Requires adaptive=true to take effect. Optional." },
                    targetUnderrunRate = new { type = "number", description = "Target underrun rate (events/sec) the AutoTune controller will aim for. Lower = safer (bigger buffer), higher = lower latency. Default 0.1. Optional." },
                    audioRepair = new { type = "boolean", description = "Enable AudioRepair (LPC + pitch synth) to fill underrun gaps with synthesized audio instead of silence. Strongly recommended for audio quality. Optional." },
                    extremeLowLatency = new { type = "boolean", description = "Enable extreme low-latency soft-drain (drains buffer to req*3). Forces AutoTune extra to 0 (mutually exclusive). Optional." },
                    mixer = new { type = "string", description = "Which mixer to target: 'playback' (default, used by both ASIO and VST mode for the user's playback path), 'wasapi' (WASAPI output for OBS), 'send' (send/mic), or '*' for all three. Optional." },
                    resetCounters = new { type = "boolean", description = "Reset underrun/overrun/seq counters so the next observation reflects the new setting. Optional, default false." },
                },
                required = new[] { "streamName" },
            },
        }, args => AdjustJitterBuffer(args), true);

        // micOffsetMs is an integer in the schema, so a fractional value from a client does not
        // match the declared type.
        t.Add(new
        {
            name = "set_mic_offset",
            description = "Set sessionSetting.micOffsetMs at runtime (same as the main window NumberBox). "
                + "Useful to verify that delay updates propagate to streams. Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    micOffsetMs = new { type = "integer", description = "New micOffset in milliseconds (0..500)." },
                },
                required = new[] { "micOffsetMs" },
            },
        }, args => SetMicOffset(args), true);

        // This is a read tool that takes an argument, the spectrum flag; the first spectrum read
        // only arms the capture, so a client has to poll twice.
        t.Add(new
        {
            name = "get_mic_noise_suppressor",
            description = "Mic noise suppressor (effect window > ノイズ除去): settings and the native core's live status "
                + "(estimated noise floor dBFS, current reduction dB, learning, processing time vs block budget). "
                + "Native audio path only; nativeAvailable=false means no native core is running.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    spectrum = new
                    {
                        type = "boolean",
                        description = "true = also return the values behind the effect window's graph "
                            + "(64 log-spaced bands, 60 Hz to 20 kHz, about 50 ms averages, a full-scale sine reads 0 dB, silence -200 dB). "
                            + "Reading arms the capture for 2 seconds, so the first call answers spectrumValid=false: call again a moment later.",
                    },
                },
            },
        }, args => GetMicNoiseSuppressor(args), false);

        // All three fields are optional, and relearn is an action rather than a stored setting.
        t.Add(new
        {
            name = "set_mic_noise_suppressor",
            description = "Turn the mic noise suppressor on/off, pick its strength, or ask it to relearn the noise "
                + "(same as the effect window). Applies to send / monitor / broadcast / recording at once "
                + "(before the voice changer). Saved to the settings file. Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    enabled = new { type = "boolean", description = "true = on, false = off. Optional." },
                    level = new { type = "integer", description = "0 = weak (6 dB), 1 = medium (12 dB), 2 = strong (20 dB). Optional." },
                    relearn = new { type = "boolean", description = "true = relearn the noise now (0.1 s; keep quiet while it listens). Optional." },
                },
            },
        }, args => SetMicNoiseSuppressor(args), true);

        // The handler ignores its argument, so any properties a client sends are dropped.
        t.Add(new
        {
            name = "get_mic_eq_spectrum",
            description = "The live mic spectrum drawn behind the EQ curve of the effect window (自分のマイク > EQ; "
                + "Doc/mic_fx_polish_2026-11.md §3): before the EQ "
                + "(after the voice changer / noise suppressor, channels averaged, mic volume not applied) and "
                + "after the EQ (the same sound through the send-side strip's EQ only; gate/compressor/etc. are left out). "
                + "96 log-spaced bands, 20 Hz to 20 kHz, 4096-point Hann, a full-scale sine reads 0 dB, silence -200 dB. "
                + "Native audio path only. Reading arms the capture for 2 seconds, so the first call answers valid=false: call again a moment later.",
            inputSchema = new { type = "object", properties = new { } },
        }, args => GetMicEqSpectrum(), false);

        // lookaheadMs is a JSON number rather than an integer, so fractional milliseconds are
        // allowed before rounding up to whole ASIO blocks.
        t.Add(new
        {
            name = "set_bgm_lookahead",
            description = "Set asioSetting.nativeBgmLookaheadMs at runtime (no UI for this setting). Measurement jig: "
                + "changing it WITHOUT stopping playback makes only the BGM's content step in time, while "
                + "sfx/metronome do not - which separates a real delay difference from the arbitrary phase "
                + "between two independent generators. Takes effect within a block (lane + delay line are "
                + "re-primed). Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    lookaheadMs = new
                    {
                        type = "number",
                        description = "New BGM lane lookahead in milliseconds (0..300). "
                            + "Rounded up to a whole ASIO block; the applied amount is returned as effectiveFrames.",
                    },
                },
                required = new[] { "lookaheadMs" },
            },
        }, args => SetBgmLookahead(args), true);

        t.Add(new
        {
            name = "set_asio_sync_delay",
            description = "Enable or disable sessionSetting.asioSyncDelay at runtime. When false, "
                + "the ASIO mixer does NOT apply syncDelay / micOffset / peerExtra (ASIO is "
                + "kept latency-free). Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    enabled = new { type = "boolean", description = "true to apply SYNC delay to ASIO, false to keep ASIO latency-free." },
                },
                required = new[] { "enabled" },
            },
        }, args => SetAsioSyncDelay(args), true);

        // No field is required: omitting peerName clears the peer, and broadcastSync can be sent
        // on its own to change only the broadcast SYNC.
        t.Add(new
        {
            name = "set_sync_target",
            description = "Set or clear the SYNC reference peer. Pass a member name to use that peer "
                + "(turns the SYNC feature on, manual mode), \"auto\" to follow whoever is "
                + "playing BGM (feature on, auto mode), \"off\" to turn the SYNC feature off "
                + "(Tools > SYNC > 使わない), \"self_mic\" / \"self_bgm\" to take yourself as "
                + "the reference (自分の声 / 自分のBGMを基準にする, feature on, manual mode), or "
                + "empty string / omit to clear the peer. broadcastSync toggles whether the "
                + "broadcast output applies SYNC (the card SYNC button semantics). Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    peerName = new { type = "string", description = "Peer user name, \"auto\" (BGM player follows), \"off\" (feature off), \"self_mic\" / \"self_bgm\" (yourself), or empty string to clear the peer." },
                    broadcastSync = new { type = "boolean", description = "Optional. Apply SYNC to the broadcast output (wasapiSyncDelay)." },
                },
            },
        }, args => SetSyncTarget(args), true);

        t.Add(new
        {
            name = "get_my_audio_settings",
            description = "Get current self-side audio toggles (sendVoice/localPlayback), mic mute/volume, and recording state.",
            inputSchema = new { type = "object", properties = new { } },
        }, _ => GetMyAudioSettings(), false);

        // Like set_app_audio, only the fields that are present are meant to change, so
        // {"micMuted":true} leaves sendVoice and the volume untouched.
        t.Add(new
        {
            name = "set_send_options",
            description = "Toggle self-side audio send options. All fields optional; only present fields "
                + "are changed. Mirrors the Room top-bar checkboxes and mic mute/volume slider. Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    sendVoice = new { type = "boolean", description = "Send mic to peers." },
                    localPlayback = new { type = "boolean", description = "Play own mic locally." },
                    micMuted = new { type = "boolean", description = "Mute the SendAudioMixer 'mic' stream." },
                    micVolume = new { type = "number", description = "Volume for SendAudioMixer 'mic' stream (0.0..2.0)." },
                },
            },
        }, args => SetSendOptions(args), true);

        // Both fields are required, so a call must state the mute direction explicitly instead of
        // toggling it.
        t.Add(new
        {
            name = "set_member_mute",
            description = "Mute/unmute the playback stream of a specific peer (equivalent to the speaker "
                + "icon in the Room member list). Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    memberName = new { type = "string", description = "Peer user name." },
                    muted = new { type = "boolean" },
                },
                required = new[] { "memberName", "muted" },
            },
        }, args => SetMemberMute(args), true);

        // volume is linear, where 1.0 means 100% and 2.0 about +6 dB.
        t.Add(new
        {
            name = "set_member_volume",
            description = "Set the playback volume for a specific peer (0.0..2.0). Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    memberName = new { type = "string" },
                    volume = new { type = "number", description = "0.0..2.0 (1.0 = 100%)." },
                },
                required = new[] { "memberName", "volume" },
            },
        }, args => SetMemberVolume(args), true);

        // @enum is needed because enum is a C# keyword; the @ is not part of the member name, so
        // the schema is serialised with an "enum" key listing the three choices.
        t.Add(new
        {
            name = "press_member_sync_button",
            description = "Press the SYNC button on a member card (broadcast-output SYNC reference; "
                + "pressing a lit one turns SYNC off for everyone). userName may be my own "
                + "name for the self card. An unlit self card only opens a popup (returns "
                + "menu=true): pass selfChoice 'mic' / 'bgm' / 'auto' to pick that item "
                + "(own mic / own BGM / whoever plays BGM), omit it to change nothing. "
                + "Lit buttons are in get_room_status.syncButtonsLit / syncButtonBlinking. "
                + "Restricted to --test-instance. Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    userName = new { type = "string" },
                    selfChoice = new { type = "string", @enum = new[] { "mic", "bgm", "auto" } },
                },
                required = new[] { "userName" },
            },
        }, args => PressMemberSyncButton(args), true);

        // Only memberName is required; the description's order linked → monitor → broadcast
        // matters because monitor and broadcast need linked=false, so one call can unlink and then
        // set both levels. 3.98 linear is about +12.0 dB.
        t.Add(new
        {
            name = "set_member_bgm_volume",
            description = "Set a peer member card's 'BGM音量' (BGM follow §15.8.6) on an isolated "
                + "automated-test instance, through the same path as the UI (the member card view model's "
                + "SetBgmVolumeLinkedFromUser / the fader handlers → ChannelStripSettings.CommitPeerChange: "
                + "saved to the member's strip, applied to the monitor f_R gain and the broadcast mixer). "
                + "Applied in order linked → monitor → broadcast. linked = 'ボイスに連動' (false starts from "
                + "the current voice volumes); monitor / broadcast = linear 0..3.98 (+12 dB) and need "
                + "linked=false "
                + "(broadcast also needs the broadcast to split R's BGM, or set_room_layout_test "
                + "bgmVolumeTest). Returns the card state (linked, monitor, broadcast, "
                + "broadcastEditable, broadcastSplit, sectionShown) and the saved settings. Requires "
                + "allowMutations and --test-instance.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    memberName = new { type = "string", description = "Peer user name (not yourself)." },
                    linked = new { type = "boolean" },
                    monitor = new { type = "number", description = "BGM monitor volume, linear 0..3.98 (1.0 = 0 dB)." },
                    broadcast = new { type = "number", description = "BGM broadcast/recording volume, linear 0..3.98." },
                },
                required = new[] { "memberName" },
            },
        }, args => SetMemberBgmVolume(args), true);
    }
}
