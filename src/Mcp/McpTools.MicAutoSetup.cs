/*
 * Exposes MCP tool handlers for the mic auto-setup flow, a test-only network "flow" probe window
 * with its load measurement, a read-only OBS audio-path diagnosis, and the SFX / metronome / BGM
 * output routes. Arguments are parsed on the calling thread, and anything that touches
 * controllers, windows or pages is run through RunOnUi; handlers return anonymous objects that
 * become the tool's JSON result. The mic auto-setup preview and apply handlers only work once the
 * shared MicAutoSetupController singleton is in its Ready phase, and both report its state through
 * MicAutoSetupStatusResult and ResultJson. The probe handlers share static settings and counters
 * on the probe window and pipe classes, which Measure reads with Interlocked while the UI thread
 * keeps updating them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Diagnostics;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Text;
using Windows.UI.Core.Preview;
using Windows.UI.ViewManagement;
using WinRT.Interop;
using Windows.Media.Playback;
using Windows.Media.Core;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Py = PribeZa;

namespace PribeZa.Mcp;

public static partial class McpTools
{
    /// <summary>
    /// Changes which stages are adopted and whether the preview shows the "after" values, then
    /// returns the full status. Both arguments are optional: an absent "adopt" leaves adoption
    /// untouched and an absent "after" leaves the preview as it is. It throws unless the controller
    /// is in the Ready phase.
    /// </summary>
    static object SetMicAutoSetupPreview(JsonElement args)
    {
        var after = TryGetBool(args, "after");
        // ParseStages runs here, before the UI hop, so a malformed list fails without touching the
        // controller; a missing argument gives null, not an empty set.
        var adopt = TryGetString(args, "adopt") is { } a ? ParseStages(a) : null;
        return RunOnUi<object>(() =>
        {
            var controller = MicAutoSetupController.Instance;
            if (controller.Status.Phase != MicAutoSetupPhase.Ready)
                throw new InvalidOperationException("not Ready (start_mic_auto_setup first)");
            // Every stage in AllStages is set explicitly, so the given list replaces the adopted
            // set rather than adding to it: a stage left out of "adopt" becomes unadopted.
            if (adopt != null)
                foreach (var stage in MicAutoSetupValues.AllStages)
                    controller.SetAdopted(stage, adopt.Contains(stage));
            if (after is { } b) controller.SetPreview(b);
            return MicAutoSetupStatusResult();
        });
    }

    /// <summary>
    /// Applies the planned settings through the controller and returns ok plus the status
    /// afterwards. A missing "stages" argument passes null to Apply, leaving the choice of stages
    /// to the controller; a false return from Apply is reported as not Ready.
    /// </summary>
    static object ApplyMicAutoSetup(JsonElement args)
    {
        var stages = TryGetString(args, "stages");
        var adopted = stages != null ? ParseStages(stages) : null;
        return RunOnUi<object>(() =>
        {
            if (!MicAutoSetupController.Instance.Apply(adopted))
                throw new InvalidOperationException("not Ready (start_mic_auto_setup first)");
            return new
            {
                ok = true,
                status = (object)MicAutoSetupStatusResult()
            };
        });
    }

    /// <summary>
    /// 録音フォルダの WAV を実音チェーンに通して診断する（実機不要・純解析）。read-only。
    /// 現在値は UI スレッドでスナップショットだけ取り、解析・決定は MCP スレッドで行う。
    /// loadAsReady=true（テストインスタンス限定）は、取り込み計画を既存の Ready 画面へ
    /// 読み込む（録音はこのフォルダの参照 WAV を使う）。
    /// </summary>
    static object AnalyzeMicAutoSetup(JsonElement args)
    {
        // The folder is required and must exist; it is checked before any file is opened.
        string folder = TryGetString(args, "folder")
            ?? throw new ArgumentException("Missing string parameter: folder");
        var style = ParseStyle(TryGetString(args, "style"));
        if (!Directory.Exists(folder))
            throw new ArgumentException($"folder not found: {folder}");

        // Builds the recording from one file set per MicAutoSetupStep, named after the lowercased
        // enum name. For a step Settle the code looks for "settle_dry.wav" and "settle_tap.wav",
        // and each of those that is absent falls back to "settle.wav", so one mono file can serve
        // as both signals.
        var rec = new MicAutoSetupRecording();
        foreach (MicAutoSetupStep step in Enum.GetValues<MicAutoSetupStep>())
        {
            string tag = step.ToString().ToLowerInvariant();
            string mono = Path.Combine(folder, tag + ".wav");
            string dry = File.Exists(Path.Combine(folder, tag + "_dry.wav")) ? Path.Combine(folder, tag + "_dry.wav") : mono;
            string tap = File.Exists(Path.Combine(folder, tag + "_tap.wav")) ? Path.Combine(folder, tag + "_tap.wav") : mono;
            if (!File.Exists(dry) || !File.Exists(tap))
            {
                // Settle is the only step allowed to be missing; any other step without files
                // aborts the analysis with an ArgumentException.
                if (step == MicAutoSetupStep.Settle) continue;
                throw new ArgumentException($"missing {tag}.wav (or {tag}_dry.wav / {tag}_tap.wav)");
            }
            // Only the samples and block size are kept from the dry file; its channel count and
            // sample rate are discarded.
            var (d, dryBlock, _, _) = MicAutoSetupController.ReadWav(dry);
            var (w, block, ch, sr) = MicAutoSetupController.ReadWav(tap);
            // These are overwritten on every step, so the format of the last step's tap file is
            // what the recording ends up with.
            rec.SampleRate = sr; rec.Channels = ch;
            // Block size follows the live ASIO buffer when one is available and positive,
            // otherwise 10 ms of audio: at 48000 Hz that is 48000 / 100 = 480 frames.
            rec.BlockFrames = AsioManager.InstanceOrNull?.NativeCore?.FramesPerBuffer is { } fpb && fpb > 0
                ? fpb : sr / 100;
            rec.Set(step, d, dryBlock, w, block);
        }
        // 録音時に効いていた NS の状態（録音所で同時作成した tap_ns.txt。無いときは未知）
        {
            // The file holds a first token "ON" for enabled (anything else reads as disabled) and
            // an optional integer strength. "ON 3" gives enabled, strength 3; "OFF" gives
            // disabled, strength 1; an unparsable second token also falls back to 1.
            string tapNs = Path.Combine(folder, "tap_ns.txt");
            if (File.Exists(tapNs))
            {
                // An empty file splits into a single empty token, so parts[0] always exists and
                // reads as disabled.
                var parts = File.ReadAllText(tapNs).Trim().Split(' ');
                rec.TapNsKnown = true;
                rec.TapNsEnabled = parts[0] == "ON";
                rec.TapNsStrength = parts.Length > 1 && int.TryParse(parts[1], out var s) ? s : 1;
            }
        }

        // The test-instance restriction is checked only after the WAVs have been read, so a bad
        // folder is reported first even on a normal instance.
        bool loadAsReady = TryGetBool(args, "loadAsReady") == true;
        if (loadAsReady && !StartupOptions.IsTestInstance)
            throw new InvalidOperationException("loadAsReady is only available on a --test-instance");
        var live = RunOnUi(() => MicAutoSetupController.ReadCurrent());

        // Planning uses the recording, the live snapshot, the requested style and the native noise
        // suppressor, and runs on this thread, not the UI thread.
        var result = MicAutoSetupPlanner.Plan(
            rec, live, style, MicAutoSetupController.NativeNoiseSuppressor);

        if (loadAsReady)
        {
            // The plan is loaded into the existing controller so the Ready screen shows it; the
            // bool from LoadResultForTest becomes "ok".
            bool loaded = RunOnUi(() => MicAutoSetupController.Instance.LoadResultForTest(result));
            return new { ok = loaded, status = (object)MicAutoSetupStatusResult() };
        }
        // With null adopted / handEdited sets, each change's adopted and handEdited fields come
        // out as null instead of true or false.
        return ResultJson(result, adopted: null, handEdited: null);
    }

    /// <summary>
    /// Combines the controller's live status with the last applied record from the session settings
    /// into one JSON-ready object. The callers in this file invoke it inside RunOnUi. "result" is
    /// null until the controller has a result, and "lastApplied" is null when no apply has been
    /// recorded. stepElapsed is rounded to one decimal, and the stored style integer is cast back
    /// to MicAutoSetupStyle for its name.
    /// </summary>
    static object MicAutoSetupStatusResult()
    {
        var status = MicAutoSetupController.Instance.Status;
        var record = AppSetting.Instance.sessionSetting.micAutoSetup;
        bool available = MicAutoSetupController.IsAvailable(out var reason);
        return new
        {
            available,
            unavailableReason = reason,
            phase = status.Phase.ToString(),
            step = status.Step?.ToString(),
            stepSeconds = status.StepSeconds,
            stepElapsed = Math.Round(status.StepElapsed, 1),
            prompt = status.Prompt,
            issue = status.Issue,
            attempt = status.Attempt,
            style = status.Style.ToString(),
            error = status.Error,
            previewAfter = status.PreviewAfter,
            result = status.Result != null ? ResultJson(status.Result, status.Adopted, status.HandEdited) : null,
            lastApplied = record == null ? null : new
            {
                appliedAt = record.appliedAt,
                style = ((MicAutoSetupStyle)record.style).ToString(),
                skippedStages = record.skippedStages,
                hasBefore = record.before != null
            }
        };
    }

    /// <summary>
    /// Turns a planner result into JSON-ready shape. Passing null for adopted or handEdited yields
    /// null flags, which tells "no adoption state" apart from "not adopted". Metrics go through N
    /// so NaN and infinities become null, and ratios are scaled to percent before rounding: a
    /// GateChopRatio of 0.125 becomes 12.5.
    /// </summary>
    static object ResultJson(MicAutoSetupResult r,
        IReadOnlyCollection<MicAutoSetupStage> adopted, IReadOnlyCollection<MicAutoSetupStage> handEdited)
    {
        // NaN / 無限大は null、それ以外は小数 2 桁
        static double? N(double x) =>
            double.IsNaN(x) || double.IsInfinity(x) ? null : Math.Round(x, 2);

        var m = r.Metrics;
        var v = r.Verify;
        // "after" is built by reflection: every public field of MicAutoSetupValues becomes a key
        // with its value read from r.After. Properties are not included, and a new public field
        // appears in the output without any change here.
        return new
        {
            aborted = r.Aborted,
            abortReason = r.AbortReason,
            style = r.Style.ToString(),
            nsLossUnchecked = r.NsLossUnchecked,
            changes = r.Changes.Select(c => new
            {
                stage = c.Stage.ToString(),
                label = MicAutoSetupValues.StageLabel(c.Stage),
                changed = c.Changed,
                adopted = adopted == null ? (bool?)null : adopted.Contains(c.Stage),
                handEdited = handEdited == null ? (bool?)null : handEdited.Contains(c.Stage),
                before = c.BeforeText,
                after = c.AfterText,
                reason = c.Reason
            }).ToArray(),
            warnings = r.Warnings.ToArray(),
            metrics = new
            {
                noiseFloorDryDb = N(m.NoiseFloorDryDb),
                noiseFloorTapDb = N(m.NoiseFloorTapDb),
                noisePeakTapDb = N(m.NoisePeakTapDb),
                lowRumbleDb = N(m.LowRumbleDb),
                voiceLowBandDb = N(m.VoiceLowBandDb),
                l10 = N(m.L10),
                l50 = N(m.L50),
                l95 = N(m.L95),
                dynamicRangeDb = N(m.DynamicRangeDb),
                f0LowHz = N(m.F0LowHz),
                sibilanceDb = N(m.SibilanceDb),
                sibilanceHz = N(m.SibilanceHz),
                sibilantFrames = m.SibilantFrames,
                speechVoicedSec = N(m.SpeechVoicedSec),
                singVoicedSec = N(m.SingVoicedSec),
                keyClickRuns = m.KeyClickRuns,
                nsVoiceLossDb = N(m.NsVoiceLossDb),
                outputNoiseWithoutNsDb = N(m.OutputNoiseWithoutNsDb),
                spectrumErrorBeforeDb = N(m.SpectrumErrorBeforeDb),
                spectrumErrorAfterDb = N(m.SpectrumErrorAfterDb)
            },
            verify = new
            {
                iterations = v.Iterations,
                gateChopPercent = N(v.GateChopRatio * 100.0),
                compAvgGrDb = N(v.CompAvgGrDb),
                compMaxGrDb = N(v.CompMaxGrDb),
                limiterActivePercent = N(v.LimiterActiveRatio * 100.0),
                outputL50Db = N(v.OutputL50Db),
                targetL50Db = N(v.TargetL50Db),
                outputNoiseDb = N(v.OutputNoiseDb),
                failed = v.Failed.ToArray()
            },
            after = typeof(MicAutoSetupValues).GetFields().ToDictionary(f => f.Name, f => f.GetValue(r.After))
        };
    }

    // ------------------------------------------------------------------
    // net_flow_probe（design_memo §10.4 step 4 の試作・テストインスタンス限定）
    //
    // ダミー端末を差した試作窓を開き、負荷を計測する。
    // UI スレッド側のカウンタは Interlocked 経由で読む。
    // ------------------------------------------------------------------

    static void RegisterNetFlowProbeTools(ToolTable t)
    {
        // Registers the probe tool; inputSchema is a JSON Schema in which only "action" is
        // required, and every other argument has a default applied in NetFlowProbe.
        t.Add(new
        {
            name = "net_flow_probe",
            description = "Prototype window of the member net-status 'flow' (Doc/design/member_net_status_2026-11/design_memo.md §10.4 step 4) with simulated peers, and a load measurement. action=open (peers 1..32 default 16, dense, mode flow|empty, calm default true, still = animations off), measure (seconds 5..120 default 20: WinRT object creations (IncreaseMemoryPressure events), GC counts, allocated bytes, UI tick time, composition writes, process / DWM CPU), close, room_dummies (peers = how many dummy members to add to the room page, to see dense / two-row cards), room_popup (userName: open that member card's net-status popup without moving the mouse). Restricted to --test-instance. Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    action = new
                    {
                        type = "string",
                        @enum = new[] { "open", "measure", "close", "room_dummies", "room_popup" }
                    },
                    userName = new
                    {
                        type = "string",
                        description = "action=room_popup: the member whose card popup to open."
                    },
                    peers = new { type = "number" },
                    dense = new { type = "boolean" },
                    mode = new
                    {
                        type = "string",
                        @enum = new[] { "flow", "empty" }
                    },
                    calm = new { type = "boolean" },
                    still = new { type = "boolean" },
                    sprites = new
                    {
                        type = "boolean",
                        description = "Draw dots as SpriteVisuals instead of ShapeVisual shapes (comparison, renderer=expr)."
                    },
                    renderer = new
                    {
                        type = "string",
                        @enum = new[] { "expr", "keyframe", "conveyor" },
                        description = "expr = per-dot expression animations, keyframe = looping key frames + per-lap opacity key frames, conveyor = one expression per pipe moving fixed slots (UI shifts slot contents; hz default 30)."
                    },
                    hz = new
                    {
                        type = "number",
                        description = "renderer=expr: 0 = compositor-animated clock (display refresh); N = advance the clock from a UI timer N times a second."
                    },
                    round = new
                    {
                        type = "boolean",
                        description = "renderer=conveyor: round dots via a mask brush (default true); false = square sprites."
                    },
                    freezeHealthy = new
                    {
                        type = "boolean",
                        description = "renderer=expr with hz > 0: one clock per pipe, advanced only while the pipe has a problem (healthy pipes stand still)."
                    },
                    seconds = new { type = "number" }
                },
                required = new[] { "action" }
            }
        },
        args => NetFlowProbe(args),
        true);
    }

    /// <summary>
    /// Dispatches the probe actions after refusing any non-test instance. open, close, room_popup
    /// and room_dummies do their work on the UI thread; measure stays on the calling thread and
    /// only snapshots window metadata through RunOnUi. An unknown action throws.
    /// </summary>
    static object NetFlowProbe(JsonElement args)
    {
        if (!StartupOptions.IsTestInstance)
            throw new ArgumentException("net_flow_probe is restricted to --test-instance.");
        string action = TryGetString(args, "action") ?? throw new ArgumentException("action is required.");
        switch (action)
        {
            case "open":
                {
                    // Out-of-range counts are clamped, not rejected: peers 50 becomes 32 and 0
                    // becomes 1; hz is clamped to 0..120 below.
                    int peers = Math.Clamp(TryGetInt(args, "peers") ?? 16, 1, 32);
                    bool dense = TryGetBool(args, "dense") ?? false;
                    string mode = TryGetString(args, "mode") ?? "flow";
                    bool calm = TryGetBool(args, "calm") ?? true;
                    bool still = TryGetBool(args, "still") ?? false;
                    bool sprites = TryGetBool(args, "sprites") ?? false;
                    // Any renderer value other than "keyframe" or "conveyor", including a missing
                    // one, falls back to "expr" without an error.
                    string renderer = TryGetString(args, "renderer") switch
                    {
                        "keyframe" => "keyframe",
                        "conveyor" => "conveyor",
                        _ => "expr"
                    };
                    int hz = Math.Clamp(TryGetInt(args, "hz") ?? 0, 0, 120);
                    bool freeze = TryGetBool(args, "freezeHealthy") ?? false;
                    bool round = TryGetBool(args, "round") ?? true;
                    return RunOnUi(() =>
                    {
                        // An already open probe window is closed first, so at most one window is
                        // left open by this action. The static settings are assigned before the
                        // new window is constructed and stay in effect for later opens until
                        // changed.
                        NetFlowProbeWindow.Open?.Close();
                        NetFlowPipe.UseSprites = sprites;
                        NetFlowProbeWindow.Renderer = renderer;
                        NetFlowProbeWindow.DriveHz = hz;
                        NetFlowProbeWindow.FreezeHealthy = freeze;
                        NetFlowConveyorPipe.RoundDots = round;
                        // The conveyor pipe freezes healthy pipes only when the conveyor renderer
                        // is chosen, while the window's own FreezeHealthy takes the flag for any
                        // renderer.
                        NetFlowConveyorPipe.FreezeHealthy = freeze && renderer == "conveyor";
                        var w = new NetFlowProbeWindow(peers, dense, mode, calm, still);
                        w.Activate();
                        // The response echoes the clamped and normalized values that were actually
                        // used, not the raw arguments.
                        return (object)new
                        {
                            ok = true,
                            peers,
                            dense,
                            mode,
                            calm,
                            still,
                            sprites,
                            renderer,
                            hz,
                            freezeHealthy = freeze
                        };
                    });
                }
            case "close":
                return RunOnUi(() =>
                {
                    // "ok" is false when no probe window was open; closing is then a no-op.
                    bool had = NetFlowProbeWindow.Open != null;
                    NetFlowProbeWindow.Open?.Close();
                    return (object)new { ok = had };
                });
            case "room_popup":
                {
                    string user = TryGetString(args, "userName") ?? throw new ArgumentException("userName is required.");
                    return RunOnUi(() =>
                    {
                        // "ok" is false when there is no main window, the current page is not a
                        // room page, or the room page cannot open the popup for that user.
                        bool ok = App.MainWindow?.CurrentPage is LSSS_Room room && room.OpenNetStatusPopupForTest(user);
                        return (object)new { ok };
                    });
                }
            case "room_dummies":
                {
                    // This action reuses the "peers" argument with its own default of 8, and
                    // reports ok even when the current page is not a room page.
                    int count = Math.Clamp(TryGetInt(args, "peers") ?? 8, 1, 32);
                    return RunOnUi(() =>
                    {
                        (App.MainWindow?.CurrentPage as LSSS_Room)?.AddDummyMembersForTest(count);
                        return (object)new { ok = true };
                    });
                }
            case "measure":
                {
                    // The measurement length is clamped to 5..120 seconds, default 20; the call
                    // blocks this thread for that long plus the 500 ms warm-up.
                    int seconds = Math.Clamp(TryGetInt(args, "seconds") ?? 20, 5, 120);
                    return Measure(seconds);
                }
            default:
                throw new ArgumentException("action must be open|measure|close|room_dummies|room_popup.");
        }
    }

    /// <summary>計測区間の中身。試作窓は開いたまま測る。</summary>
    static object Measure(int seconds)
    {
        // Window metadata is snapshotted on the UI thread; "probe" is null when no window is open,
        // but the measurement still runs.
        var meta = RunOnUi(() =>
        {
            var w = NetFlowProbeWindow.Open;
            return w == null ? null : (object)new
            {
                mode = w.Mode,
                peers = w.Peers,
                dense = w.Dense,
                pipes = w.PipeCount,
                error = NetFlowProbeWindow.AttachError
            };
        });
        // The pressure counter is started here and stopped in the finally block, so it stops even
        // when the measurement throws.
        NetFlowPressureCounter.Start();
        try
        {
            Thread.Sleep(500); // 準備（窓を開いた直後の構築スパイクを計測に入れない）
            // A negative value from Sync is carried through as "unavailable": both pressure fields
            // then report -1 instead of a difference.
            long creationsA = NetFlowPressureCounter.Sync();
            int gc0A = GC.CollectionCount(0);
            int gc1A = GC.CollectionCount(1);
            int gc2A = GC.CollectionCount(2);
            long allocA = GC.GetTotalAllocatedBytes(precise: false);
            long tickTicksA = Interlocked.Read(ref NetFlowProbeWindow.TickTicks);
            long tickCountA = Interlocked.Read(ref NetFlowProbeWindow.TickCount);
            long driveTicksA = Interlocked.Read(ref NetFlowProbeWindow.DriveTicks);
            long driveCountA = Interlocked.Read(ref NetFlowProbeWindow.DriveCount);
            // The maximum tick time is reset at the start so uiTickMaxMs covers only this
            // measurement window.
            Interlocked.Exchange(ref NetFlowProbeWindow.TickMaxTicks, 0L);
            // Composition writes are the sum of three pipe counters (expression writes, key-frame
            // starts and conveyor writes), so the rate is comparable across renderers.
            long transitionsA = Interlocked.Read(ref NetFlowPipe.Writes) + Interlocked.Read(ref NetFlowKeyframePipe.Starts)
                + Interlocked.Read(ref NetFlowConveyorPipe.Writes);
            var proc = Process.GetCurrentProcess();
            var cpuA = proc.TotalProcessorTime;
            var dwmA = DwmCpu();
            var wall = Stopwatch.StartNew();
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            // Rates divide by the measured wall time, not the requested seconds, since the sleep
            // can overrun.
            double span = wall.Elapsed.TotalSeconds;
            long creationsB = NetFlowPressureCounter.Sync();
            // Refresh discards the Process object's cached information before the second CPU
            // reading.
            proc.Refresh();
            var cpuB = proc.TotalProcessorTime;
            var dwmB = DwmCpu();
            long tickTicksB = Interlocked.Read(ref NetFlowProbeWindow.TickTicks);
            long tickCountB = Interlocked.Read(ref NetFlowProbeWindow.TickCount) - tickCountA;
            // Stopwatch ticks are converted to milliseconds with Stopwatch.Frequency: 30000 ticks
            // at 10,000,000 per second is 3 ms, and over 100 UI ticks that averages 0.03 ms; with
            // no ticks the average is 0.
            double tickAvgMs = tickCountB > 0 ? (tickTicksB - tickTicksA) * 1000.0 / Stopwatch.Frequency / tickCountB : 0;
            double tickMaxMs = Interlocked.Read(ref NetFlowProbeWindow.TickMaxTicks) * 1000.0 / Stopwatch.Frequency;
            return (object)new
            {
                probe = meta,
                seconds = Math.Round(span, 2),
                memoryPressureEvents = creationsA < 0 || creationsB < 0 ? -1 : creationsB - creationsA,
                memoryPressurePerSec = creationsA < 0 || creationsB < 0 ? -1 : Math.Round((creationsB - creationsA) / span, 2),
                gen0 = GC.CollectionCount(0) - gc0A,
                gen1 = GC.CollectionCount(1) - gc1A,
                gen2 = GC.CollectionCount(2) - gc2A,
                allocKBPerSec = Math.Round((GC.GetTotalAllocatedBytes(precise: false) - allocA) / 1024.0 / span, 1),
                uiTicks = tickCountB,
                uiTickAvgMs = Math.Round(tickAvgMs, 3),
                uiTickMaxMs = Math.Round(tickMaxMs, 3),
                drivesPerSec = Math.Round((Interlocked.Read(ref NetFlowProbeWindow.DriveCount) - driveCountA) / span, 1),
                driveAvgMs = Math.Round((Interlocked.Read(ref NetFlowProbeWindow.DriveTicks) - driveTicksA) * 1000.0 / Stopwatch.Frequency / span, 3),
                compositionWritesPerSec = Math.Round((Interlocked.Read(ref NetFlowPipe.Writes) + Interlocked.Read(ref NetFlowKeyframePipe.Starts)
                    + Interlocked.Read(ref NetFlowConveyorPipe.Writes) - transitionsA) / span, 1),
                appCpuPercent = Math.Round((cpuB - cpuA).TotalMilliseconds / (span * 1000.0) * 100.0, 2),
                dwmCpuPercent = dwmA is { } a && dwmB is { } b ? Math.Round((b - a).TotalMilliseconds / (span * 1000.0) * 100.0, 2) : (double?)null,
                cores = Environment.ProcessorCount
            };
        }
        finally
        {
            NetFlowPressureCounter.Stop();
        }
    }

    /// <summary>dwm.exe（先頭の 1 本）の CPU 時間。取得できないときは null。</summary>
    static TimeSpan? DwmCpu()
    {
        // Only the first process found is read; every returned Process object is disposed
        // afterwards, and any exception, such as denied access, yields null.
        try
        {
            var ps = Process.GetProcessesByName("dwm");
            if (ps.Length == 0) return null;
            var value = ps[0].TotalProcessorTime;
            foreach (var p in ps) p.Dispose();
            return value;
        }
        catch
        {
            return null;
        }
    }

    // ------------------------------------------------------------------
    // get_obs_status（Doc/obs_direct_audio_spec_2026-11.md・観測）
    //
    // OBS 経路の診断。読み取り（観測）だけ行い、状態は変えない。
    // obs-websocket のパスワード本体は返さない（設定の有無だけ返す）。
    // ------------------------------------------------------------------

    static void RegisterObsTools(ToolTable t)
    {
        // Registers the read-only OBS status tool; it takes no arguments.
        t.Add(new
        {
            name = "get_obs_status",
            description = "OBS direct audio (Doc/obs_direct_audio_spec_2026-11.md): whether the broadcast backend is OBS, the OBS sink state (frames written, plugin heartbeat age, plugin-side latency/drops/resyncs), the installed OBS Studio (version, running), the plugin state (bundled vs installed) and the obs-websocket config (enabled, port, whether a password is set; never the password). Read-only.",
            inputSchema = new { type = "object", properties = new { } }
        },
        _ => GetObsStatus(),
        false);
    }

    /// <summary>
    /// Combines three independent readings: the broadcast sink state from the audio engine, the
    /// installed OBS Studio found by the locator, and the obs-websocket configuration. For the
    /// websocket only the flags are copied, with hasPassword in place of the password. The plugin
    /// state enum is returned by name.
    /// </summary>
    static object GetObsStatus()
    {
        var sink = AudioEngine.Instance.GetObsStatus();
        var install = ObsStudioLocator.FindObs();
        var ws = ObsStudioLocator.ReadWebSocketConfig();
        return new
        {
            selected = sink.Selected,
            channel = sink.Channel,
            sink = new
            {
                running = sink.Running,
                receiving = sink.Receiving,
                readerSeen = sink.ReaderSeen,
                readerAgeMs = sink.ReaderAgeMs,
                readerLatencyMs = Math.Round(sink.ReaderLatencyMs, 2),
                readerFrames = sink.ReaderFrames,
                readerDropFrames = sink.ReaderDropFrames,
                readerResyncs = sink.ReaderResyncs,
                readerVersion = sink.ReaderVersion,
                framesWritten = sink.FramesWritten,
                clockResyncs = sink.ClockResyncs,
                maxTickGapUs = sink.MaxTickGapUs
            },
            install = new
            {
                found = install.Found,
                version = install.Version?.ToString(),
                versionSupported = ObsDirectPolicy.IsSupportedObsVersion(install.Version),
                running = install.Running
            },
            plugin = new
            {
                state = ObsStudioLocator.PluginState().ToString(),
                targetDir = ObsStudioLocator.PluginTargetDir
            },
            websocket = new
            {
                configFound = ws.FileFound,
                enabled = ws.Enabled,
                port = ws.Port,
                authRequired = ws.AuthRequired,
                hasPassword = ws.HasPassword
            },
            setupCompleted = AppSetting.Instance.broadcastAudioSetting.Obs.guideCompleted
        };
    }

    // ------------------------------------------------------------------
    // 音出力ルートのツール（Doc/audio_output_route_spec_2026-11.md）
    //
    // SFX / メトロノーム / BGM の出力ルート（モニター / 配信 / 他メンバーを個別にオン・オフ）。
    // SFX / メトロノームのルートは設定に保存し、BGM のルートは設定に保存しない。
    // ------------------------------------------------------------------

    static void RegisterOutputRouteTools(ToolTable t)
    {
        // Registers the two route tools: a read-only getter and a setter that takes a target plus
        // optional flags.
        t.Add(new
        {
            name = "get_audio_output_routes",
            description = "Audio output routes of the SFX pads (also world SFX / pitch playback), the metronome and the BGM player (Doc/audio_output_route_spec_2026-11.md): monitor = my ears (and the monitor-side recording), broadcast = broadcast output and the broadcast-side recording, others = other room members. The SFX / metronome routes are saved in the settings; the BGM route is not (on at every start).",
            inputSchema = new { type = "object", properties = new { } }
        },
        _ => GetAudioOutputRoutes(),
        false);
        t.Add(new
        {
            name = "set_audio_output_route",
            description = "Set the audio output route of target = sfx | metronome | bgm. monitor / broadcast / others not given keep their value. Same as the '...' > 'Audio output' menu (SFX pad / metronome) and the BGM player's output tab. Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    target = new { type = "string", description = "sfx | metronome | bgm" },
                    monitor = new { type = "boolean" },
                    broadcast = new { type = "boolean" },
                    others = new { type = "boolean" }
                },
                required = new[] { "target" }
            }
        },
        args => SetAudioOutputRoute(args),
        true);
    }

    /// <summary>
    /// Serializes a route as its three flags plus the route's own ToString text.
    /// </summary>
    static object RouteJson(AudioOutputRoute r) =>
        new { monitor = r.Monitor, broadcast = r.Broadcast, others = r.Others, text = r.ToString() };

    /// <summary>
    /// Reports the live routes for all three targets, plus the routes stored in the settings for
    /// SFX and the metronome. BGM has no saved entry because its route is not kept in the settings.
    /// </summary>
    static object GetAudioOutputRoutes()
    {
        var bgm = Py.BgmPlayer.Instance;
        var setting = AppSetting.Instance;
        return new
        {
            sfx = RouteJson(AuxSoundEngine.SfxRoute),
            metronome = RouteJson(AuxSoundEngine.MetronomeRoute),
            bgm = RouteJson(bgm.OutputRoute),
            saved = new
            {
                sfx = RouteJson(new AudioOutputRoute(
                    setting.sfxSetting.outputMonitor, setting.sfxSetting.outputBroadcast, setting.sfxSetting.outputOthers)),
                metronome = RouteJson(new AudioOutputRoute(
                    setting.metronomeSetting.outputMonitor, setting.metronomeSetting.outputBroadcast, setting.metronomeSetting.outputOthers))
            }
        };
    }

    /// <summary>
    /// Updates one target's route and returns the full route snapshot. The target is trimmed and
    /// lowercased, so " SFX " is accepted, while a missing target becomes an empty string and ends
    /// in the ArgumentException below.
    /// </summary>
    static object SetAudioOutputRoute(JsonElement args)
    {
        string target = (TryGetString(args, "target") ?? "").Trim().ToLowerInvariant();
        bool? monitor = TryGetBool(args, "monitor");
        bool? broadcast = TryGetBool(args, "broadcast");
        bool? others = TryGetBool(args, "others");
        // Flags not given keep their current value: with a current route of monitor on, broadcast
        // on, others off, passing only monitor=false gives monitor off, broadcast on, others off.
        AudioOutputRoute Apply(AudioOutputRoute r) => new(
            monitor ?? r.Monitor, broadcast ?? r.Broadcast, others ?? r.Others);
        switch (target)
        {
            case "sfx":
                Py.AuxSoundEngine.SetRoute(metronome: false, Apply(Py.AuxSoundEngine.SfxRoute));
                // Save persists the settings after the SFX route has been applied through the
                // sound engine.
                AppSetting.Instance.Save(); // 設定にも残す
                break;
            case "metronome":
                Py.AuxSoundEngine.SetRoute(metronome: true, Apply(Py.AuxSoundEngine.MetronomeRoute));
                AppSetting.Instance.Save();
                break;
            case "bgm":
                var bgm = Py.BgmPlayer.Instance;
                bgm.OutputRoute = Apply(bgm.OutputRoute); // 設定に書かない仕様
                // The BGM change is only logged, since nothing is written to the settings for it.
                AppLog.Info("Mcp", $"BGM output route = {bgm.OutputRoute}");
                break;
            default:
                throw new ArgumentException("target must be sfx | metronome | bgm");
        }
        // Returning the full snapshot lets the caller see the live routes next to the saved ones
        // after the change.
        return GetAudioOutputRoutes();
    }
}
