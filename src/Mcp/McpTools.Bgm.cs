/*
 * Implements MCP tool handlers for member playback levels, test-only room and audio-engine hooks,
 * and BGM playback control, plus the code that registers them in a ToolTable. Each handler reads
 * its JSON arguments through RequireString, TryGetBool, TryGetDouble or TryGetString and validates
 * them. It then applies them to process-wide singletons such as SessionManager, BgmPlayer,
 * AudioEngine, AsioManager and AppSetting, and returns an anonymous object snapshot that the
 * caller serializes. Handlers that touch the Room page or the engine run inside RunOnUi with a
 * bound, while StepBgmPlaylist enqueues onto the UI dispatcher itself and waits. Most BGM
 * mutations end by embedding GetBgmStatus, so the reply shows the state after the change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using PribeZa.NativeBridge;

namespace PribeZa.Mcp;

public static partial class McpTools
{
    /// <summary>
    /// Writes the mute flag to this member's stream in every active playback mixer, creating
    /// missing streams. It then pushes one level to native code. The reply fields are read from the
    /// first stream, which is the PlaybackAudioMixer one when that mixer exists.
    /// </summary>
    private static object SetMemberMute(JsonElement args)
    {
        var name = RequireString(args, "memberName");
        // The null-coalescing throw separates "absent" from false, so muted=false is a valid
        // request and only a missing key fails.
        var muted = TryGetBool(args, "muted") ?? throw new ArgumentException("Missing bool parameter: muted");
        // The list is never empty here, because the resolver throws when no mixer is active, so
        // First() below cannot fail.
        var streams = ResolveOrCreatePeerPlaybackStreams(name);
        foreach (var s in streams) s.IsMuted = muted;
        var first = streams.First();
        // Volume is not changed by this call, so the first stream's current volume is pushed
        // together with the new mute flag.
        AsioManager.TryPushNativePeerLevel(name, first.Volume, muted);
        return new { memberName = name, muted = first.IsMuted, volume = first.Volume, mixerCount = streams.Count };
    }

    /// <summary>
    /// Mirrors SetMemberMute but for volume: every active mixer's stream gets the same level, and
    /// native code receives the requested value with the first stream's mute flag.
    /// </summary>
    private static object SetMemberVolume(JsonElement args)
    {
        var name = RequireString(args, "memberName");
        var vol = TryGetDouble(args, "volume") ?? throw new ArgumentException("Missing number parameter: volume");
        // Inclusive bounds: 0 and 2.0 are accepted, 2.01 or -0.1 throws before any stream is
        // touched.
        if (vol is < 0 or > 2.0) throw new ArgumentException("volume must be in [0.0, 2.0]");
        var streams = ResolveOrCreatePeerPlaybackStreams(name);
        // The double is narrowed to float for the stream, so the returned volume is the float
        // value read back from the stream.
        foreach (var s in streams) s.Volume = (float)vol;
        var first = streams.First();
        // Passes the requested level rather than a stream's value, with mute taken from the first
        // stream so a volume change does not alter native mute.
        AsioManager.TryPushNativePeerLevel(name, (float)vol, first.IsMuted);
        return new { memberName = name, muted = first.IsMuted, volume = first.Volume, mixerCount = streams.Count };
    }

    /// <summary>
    /// Visits PlaybackAudioMixer first and BroadcastMixer second, skipping null ones. For each, it
    /// reuses the stream GetStream returns for this name or adds one with the mixer's channel
    /// count. The result holds one or two entries in that order, which callers rely on when they
    /// read First().
    /// </summary>
    private static List<AudioStream> ResolveOrCreatePeerPlaybackStreams(string memberName)
    {
        // Rejected before any mixer is visited, so an empty name never gets a stream added.
        if (string.IsNullOrEmpty(memberName)) throw new ArgumentException("memberName must not be empty");
        var sm = SessionManager.Instance;
        var streams = new List<AudioStream>();
        foreach (var mixer in new[] { sm.PlaybackAudioMixer, sm.BroadcastMixer })
        {
            if (mixer is null) continue;
            // Looking up before adding means repeated calls reuse the stream GetStream returns
            // instead of adding another one each time.
            streams.Add(mixer.GetStream(memberName) ?? mixer.AddStream(memberName, mixer.Channels));
        }

        // Reached only when both mixers are null; nothing has been changed at that point.
        if (streams.Count == 0) throw new InvalidOperationException("Playback mixers are not active.");
        return streams;
    }

    // Member BGM volume test hook. Goes through
    // RoomMemberViewModel.SetBgmVolumeFromUser/SetBgmBroadcastVolumeFromUser —
    // the same paths the table fader uses — so the broadcast-lane gate is
    // exercised exactly as it behaves in the UI. Refuses outside test
    // instances.
    private static object SetMemberBgmVolume(JsonElement args)
    {
        // The whole body, checks included, runs inside RunOnUi, because it reads the page and
        // calls view-model setters.
        return RunOnUi(() =>
        {
            if (!StartupOptions.IsTestInstance)
                throw new ArgumentException("set_member_bgm_volume is restricted to --test-instance.");
            // The type pattern also fails when MainWindow is null, so a missing window and a
            // different page give the same error.
            if (App.MainWindow?.CurrentPage is not LSSS_Room page)
                throw new ArgumentException("set_member_bgm_volume requires Room page.");
            var name = RequireString(args, "memberName");
            RoomMemberViewModel? peer = null;
            // Takes the first member whose Name equals the argument exactly (ordinal,
            // case-sensitive), skipping the local member and dummy rows, so the hook can only
            // address a real peer.
            foreach (var m in page.Members)
            {
                if (!m.IsSelf && !m.IsDummy && m.Name == name) { peer = m; break; }
            }
            if (peer is null) throw new ArgumentException($"peer member not found: {name}");

            var linked = TryGetBool(args, "linked");
            var monitor = TryGetDouble(args, "monitor");
            var broadcast = TryGetDouble(args, "broadcast");
            // Only supplied values are checked. The negated range test also rejects NaN, because
            // both comparisons are false for NaN.
            foreach (var v in new[] { monitor, broadcast })
                if (v is { } x && !(x >= 0 && x <= MeterMath.MaxFaderLinear))
                    throw new ArgumentException($"monitor / broadcast must be in [0, {MeterMath.MaxFaderLinear:0.###}]");

            // Apply the linked flip BEFORE the values: SetBgmVolumeLinkedFromUser
            // mirrors BgmVolume into both faders when linking ON, which would
            // clobber an unlinked broadcast level set in the same call.
            if (linked is { } lk)
                peer.SetBgmVolumeLinkedFromUser(lk);
            // A false return from the setter becomes an error. Any linked flip above has already
            // been applied by then, so a refused monitor value still leaves the link state
            // changed.
            if (monitor is { } m1 && !peer.SetBgmVolumeFromUser(m1))
                throw new ArgumentException("monitor needs linked=false (the BGM fader is disabled while linked to the voice).");
            // Checked after monitor, so a refused broadcast still leaves an accepted monitor value
            // in place.
            if (broadcast is { } m2 && !peer.SetBgmBroadcastVolumeFromUser(m2))
                throw new ArgumentException("broadcast needs linked=false and a broadcast that splits R's BGM (the broadcast lane is disabled otherwise; set_room_layout_test bgmVolumeTest treats it as split).");

            // The persisted per-peer strip for this member, next to the
            // runtime state, so a divergence between the two shows up here.
            var ch = AppSetting.Instance.sessionSetting.GetPeerChannelStrip(name);
            // Runtime values are rounded to four decimals, e.g. 0.123456 becomes 0.1235. setting
            // is null when GetPeerChannelStrip finds no stored strip for this name.
            return new
            {
                name,
                runtime = new
                {
                    linked = peer.BgmVolumeLinked,
                    monitor = Math.Round(peer.BgmVolume, 4),
                    broadcast = Math.Round(peer.BgmBroadcastVolume, 4),
                    editable = peer.IsBgmVolumeEditable,
                    broadcastEditable = peer.IsBgmBroadcastEditable,
                    broadcastSplit = peer.IsBgmBroadcastSplit,
                    showing = peer.IsBgmVolumeSectionShown,
                },
                setting = ch is null ? null : new
                {
                    linked = ch.bgmVolumeLinked,
                    monitor = Math.Round(ch.bgmVolume, 4),
                    broadcast = Math.Round(ch.bgmBroadcastVolume, 4),
                },
            };
        }, 5000);
    }

    // Role self-mute test hook: drive the Room page's host toggle exactly as
    // a click does. Returns the full broadcast-card snapshot so a spec can
    // assert the card states. `muted` omitted = read the current state only.
    private static object SetBroadcastMute(JsonElement args)
    {
        // Runs on the UI thread through RunOnUi, since it both drives and reads the Room page.
        return RunOnUi(() =>
        {
            if (App.MainWindow?.CurrentPage is not LSSS_Room page)
                throw new ArgumentException("set_broadcast_mute requires Room page.");
            // With muted absent, this block is skipped and the call only reads state; with it
            // present, the wasapiSetting check below can still refuse.
            if (TryGetBool(args, "muted") is { } muted)
            {
                // The toggle is hidden while the broadcast output is unused —
                // refuse the same way rather than flipping a latch the room
                // never shows.
                if (!AppSetting.Instance.wasapiSetting.enabled)
                    throw new ArgumentException("broadcast output is not in use (wasapiSetting.enabled=false).");
                page.SetBroadcastMuted(muted);
            }
            // Returned in both the read-only and the toggling path, so the snapshot always
            // reflects the state after any change.
            return page.CaptureBroadcastCardState();
        }, 5000);
    }

    // ----- audio_switch_test -------------------------------------------------

    private static void RegisterAudioSwitchTestTools(ToolTable t)
    {
        // Registered with the mutation flag, consistent with the definition's "Requires
        // allowMutations".
        t.Add(AudioSwitchTestToolDefinition(), args => AudioSwitchTest(args), mutation: true);
    }

    /// <summary>
    /// Builds the tool descriptor: name, the long description shown to MCP clients, and a JSON
    /// schema where only action is required and the backend and device fields are optional strings.
    /// </summary>
    private static object AudioSwitchTestToolDefinition()
    {
        return new
        {
            name = "audio_switch_test",
            description = "Test hook: reproduce monitor backend switching like the settings window Apply (StopMonitor -> rewrite settings -> StartMonitor) and report the start error. action: status | start (StartMonitor with the current settings) | stop | switch (backend=ASIO|WASAPI|VST; asioDevice, captureName/renderName/captureId/renderId optional) | control_panel (open the ASIO control panel like the settings button) | capture_short_switch / capture_short_keep (answer the capture-short confirmation like the room dialog) | return_native (the settings button that leaves the capture-short C# route). Uses REAL audio devices. Restricted to --test-instance. Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    action = new { type = "string", @enum = new[] { "status", "start", "stop", "switch", "control_panel", "capture_short_switch", "capture_short_keep", "return_native" } },
                    backend = new { type = "string", @enum = new[] { "ASIO", "WASAPI", "VST" } },
                    asioDevice = new { type = "string" },
                    captureName = new { type = "string" },
                    renderName = new { type = "string" },
                    captureId = new { type = "string" },
                    renderId = new { type = "string" },
                },
                required = new[] { "action" },
            },
        };
    }

    // Reproduces the monitor backend switch the settings window performs.
    // Native re-entry behind a switch crashed the process in native code (not
    // catchable), so this hook exists to run against a REAL audio device in a
    // test instance.
    private static object AudioSwitchTest(JsonElement args)
    {
        // Checked on the calling thread before RunOnUi, so a non-test instance is refused without
        // posting any work to the UI.
        if (!StartupOptions.IsTestInstance)
            throw new ArgumentException("audio_switch_test is restricted to --test-instance.");
        // Read outside the UI lambda as well, so a missing action fails before any dispatch.
        var action = TryGetString(args, "action") ?? throw new ArgumentException("action is required.");
        // The bound here is 20000, against 5000 for the other UI hooks above, and real device stop
        // and start run inside it.
        return RunOnUi(() =>
        {
            var engine = AudioEngine.Instance;
            var setting = AppSetting.Instance;
            switch (action)
            {
                case "status":
                    // A pure read: no error text and zero elapsed time.
                    return AudioSwitchStatus(null, 0);

                case "start":
                    // Same relationship the apply sequence has: a failed start
                    // resets the engine to Stopped before the reinstall. Only
                    // start's own error is reported.
                    engine.EnsureStopped();
                    // Clears any earlier start error so the status reflects only this attempt.
                    engine.ClearLastStartError();
                    // StartAndReport times only StartMonitor itself, not the preceding stop.
                    return StartAndReport(engine);

                case "stop":
                    // Stops the monitor and reports the resulting state; StopMonitor's own outcome
                    // is not returned separately.
                    engine.StopMonitor();
                    return AudioSwitchStatus(null, 0);

                case "control_panel":
                {
                    // The settings button: borrow the device from the engine,
                    // open the driver's panel, return it afterwards. The
                    // engine's monitor is stopped first.
                    engine.StopMonitor();
                    // Uses the device name stored in settings, not an argument; pass asioDevice to
                    // a switch first to change it.
                    AsioManager.Instance.ShowControlPanel(setting.asioSetting.asioDeviceName);
                    return AudioSwitchStatus(null, 0);
                }

                case "capture_short_switch":
                    // The two capture-short actions differ only in the switchSilence flag handed
                    // to CaptureShortAnswer.
                    return CaptureShortAnswer(switchSilence: true);

                case "capture_short_keep":
                    return CaptureShortAnswer(switchSilence: false);

                case "switch":
                {
                    // Apply the requested configuration exactly like the
                    // settings window does, then reinstall the way its Apply
                    // does. backend: ASIO | WASAPI | VST (VST_INTERNAL_STUB).
                    var backend = TryGetString(args, "backend")
                        ?? throw new ArgumentException("switch requires backend (ASIO|WASAPI|VST).");
                    // Captured before SetBackend below, so the reply can show the backend both
                    // before and after the switch.
                    var oldBackendKind = setting.monitorAudioSetting.backend;

                    var asioDevice = TryGetString(args, "asioDevice");
                    // An absent or empty asioDevice keeps the stored name; any non-empty value
                    // replaces it.
                    if (!string.IsNullOrEmpty(asioDevice)) setting.asioSetting.asioDeviceName = asioDevice!;
                    var capName = TryGetString(args, "captureName");
                    // A name argument of "" is still written, since only null is skipped.
                    if (capName != null) setting.monitorAudioSetting.wasapi.captureDeviceName = capName;
                    var renName = TryGetString(args, "renderName");
                    if (renName != null) setting.monitorAudioSetting.wasapi.renderDeviceName = renName;
                    var capId = TryGetString(args, "captureId");
                    // captureId and renderId go into the same name fields as captureName and
                    // renderName, and they are written later, so when both are given the id value
                    // is the one kept.
                    if (capId != null) setting.monitorAudioSetting.wasapi.captureDeviceName = capId;
                    var renId = TryGetString(args, "renderId");
                    if (renId != null) setting.monitorAudioSetting.wasapi.renderDeviceName = renId;

                    AudioBackendKind kind;
                    string? instanceName = null;
                    // Matching is case-insensitive, so "wasapi" works. An unknown value throws
                    // after the device fields above are already written to settings. Only ASIO
                    // passes an instance name, the ASIO device name; the other backends pass null.
                    switch (backend.ToUpperInvariant())
                    {
                        case "ASIO":   kind = AudioBackendKind.Asio; instanceName = setting.asioSetting.asioDeviceName; break;
                        case "WASAPI": kind = AudioBackendKind.Wasapi; break;
                        case "VST":    kind = AudioBackendKind.VstBridge; break;
                        default:       throw new ArgumentException($"unknown backend: {backend}");
                    }
                    setting.monitorAudioSetting.SetBackend(kind, instanceName);
                    var newBackendKind = kind.ToString();

                    // The stopwatch spans stop, mixer reapply and start, so reinstallMs covers the
                    // whole Apply-like sequence.
                    var reinstallSw = Stopwatch.StartNew();
                    // The order is stop, then push the rewritten settings into the session mixers,
                    // then start, mirroring the Apply sequence named in the tool description.
                    engine.StopMonitor();
                    SessionManager.Instance.ApplyAudioMixerSettings(setting);
                    bool started;
                    try
                    {
                        started = engine.StartMonitor();
                    }
                    catch (Exception ex)
                    {
                        string hint;
                        // FormatStartError is guarded too. If formatting the hint itself throws,
                        // the plain exception message is used, so the tool still returns a report.
                        try { hint = AsioManager.FormatStartError(ex, instanceName); } catch { hint = ex.Message; }
                        // An exception during start still yields a normal reply with reached=true,
                        // and the error is carried inside status.
                        return new
                        {
                            reached = true,
                            oldBackend = oldBackendKind,
                            newBackend = newBackendKind,
                            reinstallMs = reinstallSw.ElapsedMilliseconds,
                            status = AudioSwitchStatus($"{ex.GetType().Name}: {ex.Message} | {hint}", reinstallSw.ElapsedMilliseconds),
                        };
                    }

                    // On success status is null. A false return produces a status whose error says
                    // so.
                    return new
                    {
                        reached = true,
                        oldBackend = oldBackendKind,
                        newBackend = newBackendKind,
                        reinstallMs = reinstallSw.ElapsedMilliseconds,
                        status = started ? (object?)null : AudioSwitchStatus("StartMonitor returned false", reinstallSw.ElapsedMilliseconds),
                    };
                }

                default:
                    throw new ArgumentException($"unknown action: {action}");
            }
        }, 20000);
    }

    /// <summary>
    /// Times only StartMonitor. A false return and a thrown exception are both turned into a status
    /// object instead of escaping. The exception text combines type name, message and a formatted
    /// hint, with null as the instance name.
    /// </summary>
    private static object StartAndReport(AudioEngine engine)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var ok = engine.StartMonitor();
            return AudioSwitchStatus(ok ? null : "StartMonitor returned false", sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            string hint;
            try { hint = AsioManager.FormatStartError(ex, null); } catch { hint = ex.Message; }
            return AudioSwitchStatus($"{ex.GetType().Name}: {ex.Message} | {hint}", sw.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Reads every field fresh from AudioEngine, AppSetting and AsioManager at call time. Only
    /// error and elapsedMs come from the caller, so any action can reuse it as its reply.
    /// </summary>
    private static object AudioSwitchStatus(string? error, long elapsedMs)
    {
        var engine = AudioEngine.Instance;
        var setting = AppSetting.Instance;
        return new
        {
            error,
            elapsedMs,
            monitorBackendKind = engine.MonitorBackendKind.ToString(),
            monitorState = engine.MonitorState.ToString(),
            monitorLastError = engine.MonitorLastError,
            monitorWasapiRoute = engine.MonitorWasapiRoute.ToString(),
            monitorWasapiManagedReason = engine.MonitorWasapiManagedReason,
            monitorCaptureShortPendingReason = engine.MonitorCaptureShortPendingReason,
            monitorOnManagedForCaptureShort = engine.MonitorOnManagedForCaptureShort,
            monitorLastWarning = engine.MonitorLastWarning,
            settingsMonitorDevice = setting.asioSetting.asioDeviceName,
            settingsCaptureName = setting.monitorAudioSetting.wasapi.captureDeviceName,
            settingsRenderName = setting.monitorAudioSetting.wasapi.renderDeviceName,
            exclusiveMode = setting.monitorAudioSetting.wasapi.exclusiveMode,
            controlPanelDriverHeld = AsioManager.Instance.IsControlPanelDriverHeld,
        };
    }

    // ----- BGM tools ---------------------------------------------------------

    private static void RegisterBgmTools(ToolTable t)
    {
        // Read-only tool: no inputs and mutation=false.
        t.Add(
            new
            {
                name = "get_bgm_status",
                description = "Get current BGM player state: file, playback state, routing toggles, volume, repeat, and position.",
                inputSchema = new { type = "object", properties = new { } },
            },
            _ => GetBgmStatus(),
            mutation: false);

        // The schema lists the optional routing, repeat, volume and guide fields that StartBgm
        // reads; anything omitted keeps the player's current value, except repeat and the
        // vocal-cancel detail settings, which StartBgm reloads from settings.
        t.Add(
            new
            {
                name = "start_bgm",
                description = "Open and play a BGM file. If filePath is omitted, uses AppSetting.playListSetting.lastOpenedFilePath, or the first supported existing item of the current playlist. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        filePath = new { type = "string", description = "Optional audio file path (.wav/.mp3/.flac/.m4a/.wma)." },
                        localPlayback = new { type = "boolean", description = "Legacy: route BGM to my ears AND the broadcast/recording (sets monitorOutput and broadcastOutput together). Optional." },
                        monitorOutput = new { type = "boolean", description = "Route BGM to my ears (monitor). Optional, wins over localPlayback." },
                        broadcastOutput = new { type = "boolean", description = "Route BGM to the broadcast output and the broadcast-side recording. Optional, wins over localPlayback." },
                        sendToOthers = new { type = "boolean", description = "Route BGM to send mixer/peers. Optional." },
                        repeat = new { type = "boolean", description = "Repeat playback. Optional." },
                        volume = new { type = "number", description = "BGM volume 0.0..2.0. Optional." },
                        vocalCancel = new { type = "boolean", description = "Enable/disable vocal cancel. Optional." },
                        guideFilePath = new { type = "string", description = "Optional monitor-only guide track (enables guide mode). Empty string removes the guide. Not saved to settings." },
                    },
                },
            },
            args => StartBgm(args),
            mutation: true);

        // Takes no arguments; StopBgm reports whether playback was running before the stop.
        t.Add(
            new
            {
                name = "stop_bgm",
                description = "Stop BGM playback and rewind to the beginning. Requires allowMutations.",
                inputSchema = new { type = "object", properties = new { } },
            },
            _ => StopBgm(),
            mutation: true);

        // Direction +1 for next; the optional play flag is passed through unchanged to the player.
        t.Add(
            new
            {
                name = "bgm_next",
                description = "Move to the next playlist entry (same as the player's next button). Skips rows whose file is missing; MC/dummy frames are NOT skipped - they are where the setlist waits. Stops at the end (never wraps). Requires the BGM player window to be open and the current song to have been opened from a playlist - see get_bgm_status.playlistCursor. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        play = new
                        {
                            type = "boolean",
                            description = "Force whether the entry we land on starts playing. Omit to follow the current state (playing now -> keep playing; MC/dummy frames always count as playing since they make no sound).",
                        },
                    },
                },
            },
            args => StepBgmPlaylist(+1, args),
            mutation: true);

        // Same handler as bgm_next with direction -1.
        t.Add(
            new
            {
                name = "bgm_prev",
                description = "Move to the previous playlist entry (same as the player's previous button). Always steps one entry back - it does not restart the current song. Same requirements as bgm_next. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        play = new
                        {
                            type = "boolean",
                            description = "Force whether the entry we land on starts playing. Omit to follow the current state.",
                        },
                    },
                },
            },
            args => StepBgmPlaylist(-1, args),
            mutation: true);

        // The handler is passed as a method group because it already takes the JSON argument
        // element. A semitones value is truncated to an integer by the handler.
        t.Add(
            new
            {
                name = "set_bgm_speed_pitch",
                description = "Change BGM speed/key, discard audio prefetched with the old parameters, and wait for the native Program Ring to refill. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        speed = new { type = "number", description = "Playback speed multiplier 0.25..2.0. Optional." },
                        semitones = new { type = "integer", description = "Key shift in semitones -12..12. Optional." },
                    },
                },
            },
            SetBgmSpeedPitch,
            mutation: true);
    }

    /// <summary>
    /// Builds the lyrics and sync part of the BGM status from one WorldPlaybackSource.Resolve
    /// result plus LyricsManager and WorldBeatClock fields. Nullable strings are replaced by "" so
    /// those fields are always strings.
    /// </summary>
    private static object CaptureLyricsSyncStatus()
    {
        var lyrics = LyricsManager.Instance;
        var bgm = BgmPlayer.Instance;
        // One resolved view, so these reports cannot drift from the thing
        // they claim to describe.
        var src = WorldPlaybackSource.Resolve(bgm, lyrics);
        var bgmPlaying = src.Playing;
        var title = src.Title;
        // Rounded to two decimals, e.g. 83.4567 seconds becomes 83.46.
        var bgmSeconds = Math.Round(src.Seconds, 2);
        string follower;
        // Priority order: own playback, then remote lyrics playback while receiving, then the beat
        // clock. A RemoteIsPlaying of null counts as not playing through the ?? false.
        if (bgm.IsPlaying) follower = "self";
        else if (lyrics.IsReceiver && (lyrics.RemoteIsPlaying ?? false)) follower = "lyrics";
        else if (WorldBeatClock.IsPlaying) follower = "beatClock";
        else follower = "none";
        return new
        {
            bgmPlaying,
            bgmTitle = title,
            bgmSeconds,
            follower,
            lyricsIsReceiver = lyrics.IsReceiver,
            lyricsRemotePlaying = lyrics.RemoteIsPlaying,
            lyricsActivePlayback = lyrics.IsActiveRemotePlaying,
            deferredSender = lyrics.DeferredSenderName ?? "",
            syncSourceName = lyrics.SyncSourceName ?? "",
            receivedTrackTitle = lyrics.ReceivedTrackTitle ?? "",
            lyricsVisible = !string.IsNullOrWhiteSpace(lyrics.CurrentText),
            currentSongKey = lyrics.CurrentSongKey ?? "",
            currentLyricsKey = lyrics.CurrentLyricsKey ?? "",
            currentLyricsLinked = lyrics.IsCurrentLyricsLinked,
            // Linked, but the song the link points at is missing.
            linkTargetMissing = lyrics.IsLinkTargetMissing,
            currentLyricsOffsetSeconds = Math.Round(lyrics.CurrentLyricsOffsetSeconds, 3),
            lyricsSeconds = Math.Round(src.LyricsSeconds, 2),
            displayDelaySeconds = Math.Round(lyrics.DisplayDelaySeconds, 3),
            currentLyricsShareCount = lyrics.CurrentLyricsShareCount,
            receivedLyricsOffsetSeconds = Math.Round(lyrics.ReceivedLyricsOffsetSeconds, 3),
            // The disk state of the link file.
            linksFileState = LyricsManager.LinksFileStateName,
            linksFileProblem = LyricsManager.LinksFileProblem ?? "",
            // The proposal currently on offer, "" when there is none.
            proposalInvite = lyrics.CurrentProposal?.Message ?? "",
            stagingCaptureStatus = lyrics.CaptureStagingStatus(),
            stagingCaptureRecordStatus = lyrics.CaptureStagingRecordStatus(),
            stagingKaraokeStatus = lyrics.CaptureKaraokeStatus(),
            beatClockPlayback = WorldBeatClock.IsPlaying,
            currentWorldBeatSongKey = WorldBeatClock.SongKey,
        };
    }

    private static object GetBgmStatus()
    {
        // Collects one reply from BgmPlayer, AppSetting, the player's cursor snapshot and native
        // Program Ring diagnostics, and nests CaptureLyricsSyncStatus inside it.
        var bgm = BgmPlayer.Instance;
        var setting = AppSetting.Instance;
        var cs = LSSS_Player.CursorSnapshot;
        // A cursor can be present but invalid (Index below 0). Then cursorPresent is true while
        // playlistCursor is null, so the two fields together tell "no cursor" from "cursor not on
        // an entry".
        var cursorValid = cs != null && cs.Index >= 0;

        // Program Ring: the BGM the native monitor ring consumes.
        var haveProgram = AsioManager.Instance.TryGetNativeBgmProgramDiagnostics(out var diag);
        // When the diagnostics call fails, the ring fields fall back to 0 or false rather than
        // null. guideDriftMs maps NaN to null. lastSeekErrorMs is (actual - requested) × 1000,
        // e.g. 10.50 s vs 10.48 s gives 20 ms. Headroom divides prefetched floats by channels and
        // subtracts ring fill, e.g. 9600 floats / 2 channels - 1200 = 3600 frames. The
        // PrefetchChannels > 0 check guards that division, and the value is null when the native
        // program is inactive.
        return new
        {
            isPlaying = bgm.IsPlaying,
            file = bgm.FileName,
            title = bgm.SongTitle,
            hasRegisteredTitle = bgm.HasRegisteredSongTitle,
            lastOpenedFilePath = setting.playListSetting.lastOpenedFilePath,
            currentTimeMs = bgm.CurrentTime.TotalMilliseconds,
            totalTimeMs = bgm.TotalTime.TotalMilliseconds,
            positionPerMille = bgm.GetPositionPerMille(),
            sequentialPlay = setting.playListSetting.sequentialPlay,
            // Where the open file sits in the current playlist, WITHOUT
            // opening or seeking anything. present=false means remote navigation
            // is unusable right now, so the runner can tell "skipping isn't on
            // offer" from "skipping changed nothing".
            cursorPresent = cs != null,
            playlistCursor = !cursorValid ? null : new
            {
                playlistId = cs!.PlaylistId,
                playlistName = cs.PlaylistName,
                index = cs.Index,
                total = cs.Total,
                path = cs.Path,
                isDummy = cs.IsDummy,
                isLooping = cs.IsLooping,
                plannedSec = cs.PlannedSec,
                hasPrev = cs.HasPrev,
                hasNext = cs.HasNext,
                entryRemainingMs = cs.EntryRemainingMs,
                remainingSec = cs.RemainingSec,
                totalSec = cs.TotalSec,
                manualCount = cs.ManualCount,
            },
            // Vocal-guide scratch track. `loaded` says the track advertised a
            // guide; `active` says it is audible right now.
            guideLoaded = bgm.IsGuideLoaded,
            guideActive = bgm.GuideActive,
            // BGM absolute input delay: the guide offset, the actual and target
            // delays, the drift signal, the seek/underrun telemetry, and whether
            // the loaded program carries the feature at all.
            programSupported = BgmPlayer.ProgramCarriesGuideAndVocalCancel,
            guideOffsetSeconds = bgm.GuideOffsetSeconds,
            guideFile = bgm.GuideFile,
            guideBufferedMs = bgm.GuideBufferedMs,
            bgmDelayMs = bgm.BgmDelayMs,
            guideDelayMs = bgm.GuideDelayMs,
            bgmDelayTargetMs = bgm.BgmDelayTargetMs,
            guideUnderrunCount = bgm.GuideUnderrunCount,
            guideSkippedFrames = bgm.GuideSkippedFrames,
            guideDriftMs = double.IsNaN(bgm.GuideDriftMs) ? (double?)null : Math.Round(bgm.GuideDriftMs, 1),
            lastSeekRequestedSec = Math.Round(bgm.LastSeekRequestedSec, 4),
            lastSeekActualSec = Math.Round(bgm.LastSeekActualSec, 4),
            lastSeekErrorMs = Math.Round((bgm.LastSeekActualSec - bgm.LastSeekRequestedSec) * 1000.0, 2),
            feedLaneWaitSkips = bgm.FeedLaneWaitSkips,
            feedWarmupSkips = bgm.FeedWarmupSkips,
            feedZeroFills = bgm.FeedZeroFills,
            nativeProgramState = bgm.NativeProgramStateName,
            nativeProgramGeneration = bgm.NativeProgramGeneration,
            programRingFillFrames = haveProgram ? diag.BgmProgramRingFillFrames : 0,
            programRingCapacityFrames = haveProgram ? diag.BgmProgramRingCapacityFrames : 0,
            programRingUnderruns = haveProgram ? diag.BgmProgramUnderruns : 0,
            programFramesWritten = haveProgram ? diag.BgmProgramFramesWritten : 0,
            programFramesConsumed = haveProgram ? diag.BgmProgramFramesConsumed : 0,
            programWriteRejectedFrames = haveProgram ? diag.BgmProgramWriteRejectedFrames : 0,
            programMonitorEnabled = haveProgram && diag.BgmProgramMonitorEnabled != 0,
            programSendEnabled = haveProgram && diag.BgmProgramSendEnabled != 0,
            programWriteCalls = bgm.NativeProgramWriteCalls,
            programFramesFed = bgm.NativeProgramFramesWritten,
            managedOutputFallbacks = bgm.NativeProgramFallbacks,
            lastManagedOutputFallback = bgm.NativeProgramLastFallback,
            // Prefetched frames beyond what the native ring already holds.
            programPrefetchHeadroomFrames = haveProgram && bgm.IsNativeProgramActive && bgm.PrefetchChannels > 0
                ? bgm.PrefetchFillFloats / bgm.PrefetchChannels - diag.BgmProgramRingFillFrames
                : (int?)null,
            // Renderer heartbeat — lets the MCP harness tell a genuine starve
            // from an engine that simply is not rendering.
            tickCalls = bgm.TickCalls,
            tickConsumedFrames = bgm.TickConsumedFrames,
            lyricsStatus = CaptureLyricsSyncStatus(),
            mcActive = cs != null ? cs.McActive : false,
            mcRunning = cs != null ? cs.McRunning : false,
            mcRemainingMs = cs != null ? cs.McRemainingMs : 0,
            volume = bgm.Volume,
            localPlayback = bgm.LocalPlayback,
            monitorOutput = bgm.MonitorOutput,
            broadcastOutput = bgm.BroadcastOutput,
            sendToOthers = bgm.SendToOthers,
            repeat = bgm.Repeat,
            vocalCancelEnabled = bgm.VocalCancelEnabled,
            vocalCancelMode = bgm.VocalCancelMode,
            vocalCancelAmount = bgm.VocalCancelAmount,
        };
    }

    /// <summary>
    /// Resolves and validates the file first, then the volume range, so every early error leaves
    /// the player untouched. It then applies the optional flags and opens the file. After that it
    /// sets the lyrics staging pattern, handles the guide and starts playback. Last, it persists
    /// the path, adds it to the playlist and saves settings.
    /// </summary>
    private static object StartBgm(JsonElement args)
    {
        var setting = AppSetting.Instance;
        var bgm = BgmPlayer.Instance;

        var filePath = TryGetString(args, "filePath");
        // A missing or whitespace-only filePath falls back to the saved last file or the playlist.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            filePath = ResolveConfiguredBgmFilePath(setting);
        }
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("BGM filePath is empty and no existing playlist item was found.");
        }
        // The extension check runs before the existence check, so an unsupported but missing file
        // reports "Unsupported".
        if (!BgmPlayer.IsSupportedAudioFile(filePath))
        {
            throw new ArgumentException($"Unsupported BGM file: {filePath}");
        }
        if (!File.Exists(filePath))
        {
            throw new ArgumentException($"BGM file not found: {filePath}");
        }

        var localPlayback = TryGetBool(args, "localPlayback");
        var monitorOutput = TryGetBool(args, "monitorOutput");
        var broadcastOutput = TryGetBool(args, "broadcastOutput");
        var sendToOthers = TryGetBool(args, "sendToOthers");
        var repeat = TryGetBool(args, "repeat");
        var volume = TryGetDouble(args, "volume");
        var vocalCancel = TryGetBool(args, "vocalCancel");

        // Validated before any setter below runs, so an out-of-range volume such as 2.5 changes
        // nothing.
        if (volume is double v && (v < 0 || v > 2.0))
        {
            throw new ArgumentException("volume must be in [0.0, 2.0]");
        }

        // LocalPlayback is applied first so that explicit monitorOutput and broadcastOutput, set
        // after it, overwrite whatever it set.
        if (localPlayback.HasValue)
            bgm.LocalPlayback = localPlayback.Value;
        if (monitorOutput.HasValue)
            bgm.MonitorOutput = monitorOutput.Value;
        if (broadcastOutput.HasValue)
            bgm.BroadcastOutput = broadcastOutput.Value;
        if (sendToOthers.HasValue)
            bgm.SendToOthers = sendToOthers.Value;
        // A supplied repeat updates both the player and the saved setting. Without it, the player
        // takes the saved setting, so repeat always ends up in step with settings.
        if (repeat.HasValue)
        {
            bgm.Repeat = repeat.Value;
            setting.playListSetting.repeat = repeat.Value;
        }
        else
        {
            bgm.Repeat = setting.playListSetting.repeat;
        }
        if (volume.HasValue)
            bgm.Volume = (float)volume.Value;
        // vocalCancel is persisted along with the player flag; the amount, mode and reverb option
        // below always come from settings.
        if (vocalCancel.HasValue)
        {
            bgm.VocalCancelEnabled = vocalCancel.Value;
            setting.bgmSetting.vocalCancelEnabled = vocalCancel.Value;
        }
        // The stored amount is clamped into 0..1, e.g. 1.4 becomes 1.0 and -0.2 becomes 0.0.
        bgm.VocalCancelAmount = (float)Math.Clamp(setting.bgmSetting.vocalCancelAmount, 0.0, 1.0);
        bgm.VocalCancelMode = NormalizeVocalCancelMode(setting.bgmSetting.vocalCancelMode);
        bgm.VocalCancelReduceReverb = setting.bgmSetting.vocalCancelReduceReverb;

        // Opens at the configured sample rate, with the title the playlist store resolves for this
        // path.
        bgm.OpenFile(filePath, setting.asioSetting.sampleRate,
            PlaylistStore.Instance.ResolveSongTitle(null, filePath));
        // The staging pattern is looked up for this path in the current playlist and handed to
        // LyricsManager before playback starts.
        LyricsManager.Instance.SetSetlistStagingPattern(
            filePath, PlaylistStore.Instance.GetStagingPattern(PlaylistStore.Instance.CurrentId, filePath));
        var guideFilePath = TryGetString(args, "guideFilePath");
        // null leaves any existing guide alone; "" closes it and disables guide monitoring; any
        // other value must name an existing file.
        if (guideFilePath is not null)
        {
            if (guideFilePath.Length == 0)
            {
                bgm.CloseGuide();
                bgm.GuideMonitorEnabled = false;
            }
            else
            {
                if (!File.Exists(guideFilePath))
                    throw new ArgumentException($"guide file not found: {guideFilePath}");
                // Guide monitoring is enabled before OpenGuide. If the open fails, the call throws
                // after the main file is already opened but before Play runs.
                bgm.GuideMonitorEnabled = true;
                if (!bgm.OpenGuide(guideFilePath))
                    throw new ArgumentException($"guide file could not be opened: {guideFilePath}");
            }
        }
        // Playback starts only after the guide handling has finished without an error.
        bgm.Play();

        // Persist as last-used source for next startup.
        setting.playListSetting.lastOpenedFilePath = filePath;

        // A start_bgm song joins the current playlist only if absent.
        PlaylistStore.Instance.AddToCurrentIfAbsent(filePath);

        // Save failures are swallowed, so the call still reports started=true when settings could
        // not be written.
        try { setting.Save(); } catch { }
        return new
        {
            started = true,
            file = filePath,
            status = GetBgmStatus(),
        };
    }

    /// <summary>
    /// Prefers the saved last-opened path. Otherwise it takes the first song of the current
    /// playlist that passes the same support and existence test, and returns null when none does.
    /// </summary>
    private static string? ResolveConfiguredBgmFilePath(AppSetting setting)
    {
        var last = setting.playListSetting.lastOpenedFilePath;
        if (IsExistingSupportedBgmPath(last)) return last;
        // Fallback: first supported and existing entry of the current playlist.
        foreach (var p in PlaylistStore.Instance.Current.songs)
            if (IsExistingSupportedBgmPath(p)) return p;
        return null;
    }

    /// <summary>
    /// Requires non-blank text, a supported audio extension and an existing file, in that order.
    /// </summary>
    private static bool IsExistingSupportedBgmPath(string? path)
    {
        return !string.IsNullOrWhiteSpace(path)
            && BgmPlayer.IsSupportedAudioFile(path)
            && File.Exists(path);
    }

    /// <summary>
    /// Exact, case-sensitive match. Any other value, null included, maps to "Standard", e.g.
    /// "strong" becomes "Standard".
    /// </summary>
    private static string NormalizeVocalCancelMode(string? mode)
    {
        return mode switch
        {
            "Natural" => "Natural",
            "Strong" => "Strong",
            _ => "Standard",
        };
    }

    private static object StopBgm()
    {
        var bgm = BgmPlayer.Instance;
        // Read before Stop so the reply shows whether anything was playing when the call arrived.
        bool wasPlaying = bgm.IsPlaying;
        bgm.Stop();
        return new
        {
            stopped = true,
            wasPlaying,
            status = GetBgmStatus(),
        };
    }

    // Playlist next/back — the SAME semantics as the player's buttons.
    // Dispatched onto the UI thread and waited on, so on return the player
    // has already run its transition.
    private static object StepBgmPlaylist(int direction, JsonElement args)
    {
        // The dispatcher and the player window are looked up on the calling thread, so a closed
        // player fails immediately without any UI work.
        var dq = App.MainDispatcherQueue
            ?? throw new InvalidOperationException("UI dispatcher not available.");
        var player = LSSS_Player.Current
            ?? throw new ArgumentException(
                "BGM player window is not open. Open it from the room screen (B key) first.");
        var play = TryGetBool(args, "play");

        bool moved = false;
        string from = "";
        string to = "";
        Exception? error = null;
        // Set in finally, so the wait below ends whether the step succeeds or throws.
        var done = new ManualResetEventSlim(false);
        // The step runs on the UI thread, and the captured moved/from/to/error locals carry its
        // outcome back to the waiting thread. TryEnqueue's result is not checked; if nothing runs,
        // the wait times out.
        dq.TryEnqueue(() =>
        {
            try
            {
                (moved, from, to) = player.StepPlaylistCursorForMcp(direction, play);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                done.Set();
            }
        });
        // Bounded: a stalled UI thread is a failure the caller must see, not a hang.
        if (!done.Wait(3000))
            throw new TimeoutException("BGM player did not respond within 3s.");
        // An exception from the UI thread is rethrown here, so the MCP caller sees the player's
        // own error rather than a generic one.
        if (error is not null)
            throw error;

        // Status is read after the UI step has completed, so it reflects the entry the player
        // landed on.
        return new
        {
            moved,
            from,
            to,
            status = GetBgmStatus(),
        };
    }

    /// <summary>
    /// Missing arguments keep the current speed or key. changed is computed against the old values
    /// before SetSpeedPitch, with a 1e-9 tolerance on speed. Semitones are truncated toward zero by
    /// the int cast, e.g. 2.9 gives 2 and -2.9 gives -2.
    /// </summary>
    private static object SetBgmSpeedPitch(JsonElement args)
    {
        var bgm = BgmPlayer.Instance;
        var speed = TryGetDouble(args, "speed") ?? bgm.PlaybackSpeed;
        var semitones = (int)(TryGetDouble(args, "semitones") ?? bgm.PitchSemitones);
        // Read before the change so the reply can show whether a new native program generation
        // followed it.
        var generation = bgm.NativeProgramGeneration;
        var changed = Math.Abs(speed - bgm.PlaybackSpeed) >= 0.000000001 || semitones != bgm.PitchSemitones;
        bgm.SetSpeedPitch(speed, semitones);
        // The MCP dispatcher intentionally stays synchronous. Give the
        // native action a bounded chance to complete, then report the
        // observed transition state.
        var sw = Stopwatch.StartNew();
        // Polls every 10 ms for at most 2000 ms, only while playing with a prepared but not yet
        // active native program. When stopped, the loop exits at once and the reply shows the
        // state as is.
        while (bgm.IsPlaying && bgm.IsNativeProgramPrepared && !bgm.IsNativeProgramActive && sw.ElapsedMilliseconds < 2000)
            System.Threading.Thread.Sleep(10);
        NativeAudioCoreInterop.SsAudioDiagnostics diag = default;
        // Uses InstanceOrNull, so without an ASIO manager haveDiag is false and the ring fields
        // come back null instead of 0 as in GetBgmStatus.
        var haveDiag = AsioManager.InstanceOrNull?.TryGetNativeBgmProgramDiagnostics(out diag) ?? false;
        return new
        {
            changed,
            speed = bgm.PlaybackSpeed,
            semitones = bgm.PitchSemitones,
            state = bgm.NativeProgramStateName,
            generationBefore = generation,
            generationAfter = bgm.NativeProgramGeneration,
            transitionMs = sw.ElapsedMilliseconds,
            fillFrames = haveDiag ? diag.BgmProgramRingFillFrames : (int?)null,
            capacityFrames = haveDiag ? diag.BgmProgramRingCapacityFrames : (int?)null,
            underruns = haveDiag ? diag.BgmProgramUnderruns : (long?)null,
            rejectedFrames = haveDiag ? diag.BgmProgramWriteRejectedFrames : (long?)null,
        };
    }

    // ----- BGM follow-mode / membership proof hooks --------------------------
    private static void RegisterBgmFollowTools(ToolTable t)
    {
        // The status tool is registered read-only; the debug request and render tools are flagged
        // as mutations.
        t.Add(BgmFollowStatusToolDefinition(), GetBgmFollowStatus, mutation: false);
        t.Add(BgmFollowDebugRequestToolDefinition(), BgmFollowDebugRequest, mutation: true);
        t.Add(BgmFollowDebugRenderToolDefinition(), BgmFollowDebugRender, mutation: true);
    }
}
