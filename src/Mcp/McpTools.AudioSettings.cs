/*
 * Builds diagnostic snapshots of the audio setup and its runtime timing, and applies audio setting
 * changes that arrive as tool calls with JSON arguments. The read methods pull from the
 * AppSetting, AsioManager, AudioEngine and SessionManager singletons. They return anonymous
 * objects, and nested helpers fill in sub-objects such as broadcast delay, read statistics and
 * noise suppressor state. The write methods check their arguments and throw ArgumentException on
 * bad input, then update settings or live streams. Most of them then call
 * AppSetting.Instance.Save() inside a try that swallows any exception. Work that touches pages or
 * persisted UI-bound state is passed to RunOnUi with a 5000 timeout argument.
 */
using System;
using System.Text.Json;
using System.Threading.Channels;

namespace PribeZa.Mcp;

public static partial class McpTools
{
    /// <summary>
    /// Collects one nested snapshot with six groups: asio, rtmpConfig, sessionSetting, wasapi,
    /// sessionRouting and volumes. Each value is a separate property read or call on the settings
    /// and managers, made in the order written, so the snapshot is not one atomic read.
    /// </summary>
    private static object GetAudioConfig()
    {
        var s = AppSetting.Instance;
        var mgr = AsioManager.Instance;
        // A null input mode is reported as "ASIO" rather than null.
        var mode = s.asioSetting.audioInputMode ?? "ASIO";
        var device = s.asioSetting.asioDeviceName;
        var asioBufferSamples = mgr.ObservedAsioBufferSamples;
        var asioBufferMs = mgr.ObservedAsioBufferMs;
        var cbIntervalMs = mgr.ObservedAsioCallbackIntervalMs;
        var cbIntervalMaxMs = mgr.ObservedAsioCallbackMaxIntervalMs;
        var cbProcessingMs = mgr.ObservedAsioCallbackProcessingMs;
        var cbProcessingMaxMs = mgr.ObservedAsioCallbackProcessingMaxMs;
        var cbDeadlineMiss = mgr.ObservedAsioCallbackDeadlineMissCount;
        // The 10 and 60 passed to the window-stat queries feed the Last10s and Last60s fields
        // below, the same pairing used for input and playback processing.
        var cbWindow10 = mgr.GetAsioCallbackWindowStats(10);
        var cbWindow60 = mgr.GetAsioCallbackWindowStats(60);
        var inputMs = mgr.ObservedAsioInputProcessingMs;
        var inputMaxMs = mgr.ObservedAsioInputProcessingMaxMs;
        var inputMiss = mgr.ObservedAsioInputDeadlineMissCount;
        var inputWindow10 = mgr.GetAsioInputProcessingWindowStats(10);
        var inputWindow60 = mgr.GetAsioInputProcessingWindowStats(60);
        var playbackMs = mgr.ObservedAsioPlaybackProcessingMs;
        var playbackMaxMs = mgr.ObservedAsioPlaybackProcessingMaxMs;
        var playbackMiss = mgr.ObservedAsioPlaybackDeadlineMissCount;
        var playbackWindow10 = mgr.GetAsioPlaybackProcessingWindowStats(10);
        var playbackWindow60 = mgr.GetAsioPlaybackProcessingWindowStats(60);
        var phaseBreakdown = mgr.GetAsioCallbackPhaseBreakdown();
        // Both event queries get the same argument of 100. The WASAPI low-water and delay-step
        // events come from static AudioStream methods rather than from the manager.
        var cbMissEvents = mgr.GetAsioDeadlineMissEvents(100);
        var cbIntervalOverEvents = mgr.GetAsioIntervalOverEvents(100);
        var wasapiLowWaterEvents = AudioStream.GetWasapiLowWaterEvents();
        var delayStepEvents = AudioStream.GetDelayStepEvents();
        var useAsio = s.asioSetting.useAsio;
        var sampleRate = s.asioSetting.sampleRate;
        var deviceSampleRate = s.asioSetting.deviceSampleRate;
        var allowRateConvert = s.asioSetting.allowDeviceRateConversion;
        var nativeCore = mgr.NativeCore;
        NativeBridge.NativeAudioCoreInterop.SsAudioDeviceRateInfo nrr;
        // The property pattern rejects a null native core and a non-ASIO core before
        // TryGetDeviceRate is called. The device rate is reported only when that call succeeds,
        // otherwise nativeDeviceRate stays null.
        var nativeDeviceRate = nativeCore is { IsAsio: true } && nativeCore.TryGetDeviceRate(out nrr)
            ? NativeDeviceRateDiagnostics.From(nrr)
            : null;
        var playChannels = s.asioSetting.playChannels;
        var micChannels = s.asioSetting.micChannels;
        var sendMixerChannels = s.asioSetting.sendMixerChannels;
        var inputChannelOffset = s.asioSetting.inputChannelOffset;
        var outputChannelOffset = s.asioSetting.outputChannelOffset;
        var asio = new
        {
            mode,
            device,
            asioBufferSamples,
            asioBufferMs,
            asioCallbackIntervalMs = cbIntervalMs,
            asioCallbackIntervalMaxMs = cbIntervalMaxMs,
            asioCallbackProcessingMs = cbProcessingMs,
            asioCallbackProcessingMaxMs = cbProcessingMaxMs,
            asioCallbackDeadlineMissCount = cbDeadlineMiss,
            // Recent windows, alongside the all-time maxima above.
            asioCallbackProcessingLast10s = cbWindow10,
            asioCallbackProcessingLast60s = cbWindow60,
            asioInputProcessingMs = inputMs,
            asioInputProcessingMaxMs = inputMaxMs,
            asioInputDeadlineMissCount = inputMiss,
            asioInputProcessingLast10s = inputWindow10,
            asioInputProcessingLast60s = inputWindow60,
            asioPlaybackProcessingMs = playbackMs,
            asioPlaybackProcessingMaxMs = playbackMaxMs,
            asioPlaybackDeadlineMissCount = playbackMiss,
            asioPlaybackProcessingLast10s = playbackWindow10,
            asioPlaybackProcessingLast60s = playbackWindow60,
            asioCallbackPhaseBreakdown = phaseBreakdown,
            asioCallbackDeadlineMissEvents = cbMissEvents,
            asioIntervalOverEvents = cbIntervalOverEvents,
            wasapiLowWaterEvents,
            delayStepEvents,
            useAsio,
            sampleRate,
            deviceSampleRate,
            allowDeviceRateConversion = allowRateConvert,
            // Actual ASIO device rate reported by the native core (the setting above is only config).
            nativeDeviceRate,
            playChannels,
            micChannels,
            sendMixerChannels,
            inputChannelOffset,
            outputChannelOffset,
        };
        var rtmpConfig = RtmpConfigSummary();
        // Each buffer size is given as the stored sample count and also converted to milliseconds
        // through SamplesToMs, so a reader sees both units side by side.
        var sessionSetting = new
        {
            jitterBufferSize = s.sessionSetting.jitterBufferSize,
            jitterBufferMs = (double?)SamplesToMs(s.sessionSetting.jitterBufferSize),
            maxBufferSize = s.sessionSetting.maxBufferSize,
            maxBufferMs = (double?)SamplesToMs(s.sessionSetting.maxBufferSize),
            adaptiveJitter = s.sessionSetting.adaptiveJitter,
            adaptiveMinSamples = s.sessionSetting.adaptiveMinSamples,
            adaptiveMinMs = (double?)SamplesToMs(s.sessionSetting.adaptiveMinSamples),
            adaptiveMultiplier = s.sessionSetting.adaptiveMultiplier,
            maxJitterWeight = s.sessionSetting.maxJitterWeight,
            autoTuneJitter = s.sessionSetting.autoTuneJitter,
            autoTuneTargetUnderrunRate = s.sessionSetting.autoTuneTargetUnderrunRate,
            plcEnabled = s.sessionSetting.plcEnabled,
            underrunRepair = s.sessionSetting.underrunRepair,
            aggressiveDrain = s.sessionSetting.aggressiveDrain,
            minimumPeerAsioBuffer = s.sessionSetting.minimumPeerAsioBuffer,
            asioSyncDelay = s.sessionSetting.asioSyncDelay,
        };
        // Broadcast tap + burst-scheduled WASAPI return diagnostics.
        object broadcastLocalDelay = BuildBroadcastLocalDelay();
        // Both broadcast diagnostics are built before the nested block, and may be null:
        // BuildWasapiReadStats returns null when no broadcast provider exists.
        object wasapiReadStats = BuildWasapiReadStats();
        {
            // BroadcastStatus is read four times through AudioEngine.Instance, one read per field,
            // so the queue frame counts can come from different moments.
            var broadcastConfig = new
            {
                enabled = s.wasapiSetting.enabled,
                masterMuted = s.outputSetting.wasapiMasterMuted,
                deviceName = s.wasapiSetting.deviceName,
                bufferMs = s.wasapiSetting.bufferMs,
                appBufferMs = s.wasapiSetting.appBufferMs,
                eventDriven = AudioEngine.Instance.BroadcastStatus.EventDriven,
                captureRate = AudioEngine.Instance.BroadcastStatus.Native,
                queueCurrentFrames = AudioEngine.Instance.BroadcastStatus.QueueCurrentFrames,
                queueTargetFrames = AudioEngine.Instance.BroadcastStatus.QueueTargetFrames,
                localDelay = broadcastLocalDelay,
                readStats = wasapiReadStats,
                // Recent render bursts.
                renderBursts = MyWaveProvider.GetRenderBurstEvents(),
            };
            // Routing flags are copied straight from sessionSetting, so they show the saved
            // configuration, not the live mic stream state.
            var sessionRouting = new
            {
                isSendVoice = s.sessionSetting.isSendVoice,
                isLocalPlayback = s.sessionSetting.isLocalPlayback,
                selfMonitorVolume = s.sessionSetting.selfMonitorVolume,
                selfBroadcastVolume = s.sessionSetting.selfBroadcastVolume,
                selfMonitorMuted = s.sessionSetting.selfMonitorMuted,
                fecEnabled = s.sessionSetting.fecEnabled,
                processPriority = s.sessionSetting.processPriority,
            };
            var volumes = new
            {
                asioMasterVolume = s.outputSetting.asioMasterVolume,
                asioMasterDb = LinearToDbOrNull(s.outputSetting.asioMasterVolume),
                wasapiMasterVolume = s.outputSetting.wasapiMasterVolume,
                wasapiMasterDb = LinearToDbOrNull(s.outputSetting.wasapiMasterVolume),
            };
            // The broadcast configuration is published under the key wasapi, and each group is
            // nested under its own key in the result.
            return new
            {
                asio,
                rtmpConfig,
                sessionSetting,
                wasapi = broadcastConfig,
                sessionRouting,
                volumes,
            };
        }
    }

    /// <summary>
    /// Local delay staged for the broadcast output, in samples and in milliseconds.
    /// </summary>
    private static object BuildBroadcastLocalDelay()
    {
        // The tuple's first two values are sample counts even though the element names end in Ms.
        // They are output as samples and turned into milliseconds below. For example, 4800 samples
        // at 48000 Hz gives 4800 * 1000 / 48000 = 100.0 ms. A negative count or a sample rate of
        // zero or less yields -1.0.
        var (delayedMs, flatMs, delayedOrigin) = WasapiBackend.StagedLocalDelay;
        var sampleRate = AppSetting.Instance.asioSetting.sampleRate;
        return new
        {
            delayedSamples = delayedMs,
            flatSamples = flatMs,
            staged = delayedOrigin,
            delayedMs = delayedMs >= 0 && sampleRate > 0 ? Math.Round(delayedMs * 1000.0 / sampleRate, 2) : -1.0,
            flatMs = flatMs >= 0 && sampleRate > 0 ? Math.Round(flatMs * 1000.0 / sampleRate, 2) : -1.0,
            jitterHalfLifeSec = AppSetting.Instance.sessionSetting.broadcastReceiveBufferMs,
        };
    }

    /// <summary>
    /// Callback/request timing of the broadcast WASAPI output provider.
    /// </summary>
    private static object BuildWasapiReadStats()
    {
        // When the broadcast wave provider is absent the method returns null, which the snapshot
        // reports as a null readStats.
        var st = AudioEngine.Instance.BroadcastWaveProvider;
        if (st == null)
            return null;
        // The provider keeps its timing in microseconds. For example, an expected period of 10667
        // µs is reported as 10.667 ms.
        double Ms(double us) => us / 1000.0;
        return new
        {
            readCount = st.ReadIntervalCount,
            totalSamples = st.TotalRequestedSamples,
            expectedPeriodMs = Ms(st.ExpectedPeriodUs),
            intervalMaxMs = Ms(st.MaxIntervalUs),
            intervalMax10sMs = Ms(st.GetRecentMaxIntervalUs(10)),
            intervalMax60sMs = Ms(st.GetRecentMaxIntervalUs(60)),
            over1_5x = st.IntervalOver1_5xCount,
            over2x = st.IntervalOver2xCount,
            lastOver2xMs = Ms(st.LastOver2xIntervalUs),
            lastOver2xAgeMs = st.LastOver2xAgeMs,
            maxRequestSamples = st.MaxRequestSamples,
            maxConsumed100msSamples = st.MaxConsumed100msSamples,
            maxConsumed100ms60sSamples = st.GetRecentMaxConsumed100ms(60),
            burst = FormatReadSizeStats(st.GetReadSizeStats(10)),
            burst60s = FormatReadSizeStats(st.GetReadSizeStats(60)),
        };
    }

    /// <summary>
    /// Reduces read-size stats to rounded figures. cv is the coefficient of variation in percent: a
    /// mean of 480 samples with a deviation of 24 gives 24 / 480 * 100 = 5.0. A mean of zero or
    /// less reports 0.0 instead of dividing by zero, and range is max minus min.
    /// </summary>
    private static object FormatReadSizeStats(MyWaveProvider.ReadSizeStats st) => new
    {
        n = st.Count,
        mean = Math.Round(st.Mean, 1),
        sd = Math.Round(st.StdDev, 1),
        cv = st.Mean > 0 ? Math.Round(st.StdDev / st.Mean * 100.0, 1) : 0.0,
        min = st.Min,
        max = st.Max,
        range = st.Max - st.Min,
    };

    private static object GetVstBridgeStatus()
    {
        // Passes the current local time to the diagnostics builder, which produces the whole
        // result.
        return LocalDiagnosticsCollector.BuildVstBridge(DateTimeOffset.Now);
    }

    private static object GetMyAudioSettings()
    {
        var s = AppSetting.Instance;
        var ss = s.sessionSetting;
        var mgr = SessionManager.Instance;
        // Either the send mixer or its "mic" stream can be missing. In that case micVolume is
        // reported as 1 while micMuted still comes from the manager.
        var mic = mgr.SendAudioMixer?.GetStream("mic");
        var micVolume = mic?.Volume ?? 1f;

        return new
        {
            sendVoice = ss.isSendVoice,
            localPlayback = ss.isLocalPlayback,
            micMuted = mgr.MicMuted,
            micVolume,
            micOffsetMs = ss.micOffsetMs,
            asioSyncDelay = ss.asioSyncDelay,
            syncTargetName = mgr.SyncTargetName,
        };
    }

    /// <summary>
    /// Parses every optional jitter argument, checks the ranges and picks the mixers and streams.
    /// It then writes only the supplied fields onto each live AudioStream and reports each stream's
    /// state as read back. Nothing here touches sessionSetting or calls Save, so the changes last
    /// only as long as those stream objects do.
    /// </summary>
    private static object AdjustJitterBuffer(JsonElement args)
    {
        var streamName = RequireString(args, "streamName");
        var adaptive = TryGetBool(args, "adaptive");
        var adaptiveMultiplier = TryGetDouble(args, "adaptiveMultiplier");
        var adaptiveMinSamples = TryGetInt(args, "adaptiveMinSamples");
        var maxJitterHalfLifeSec = TryGetDouble(args, "maxJitterHalfLifeSec");
        var maxJitterWeight = TryGetDouble(args, "maxJitterWeight");
        var jitterBufferSamples = TryGetInt(args, "jitterBufferSamples");
        var autoTuneEnabled = TryGetBool(args, "autoTuneEnabled");
        var autoTuneTargetUnderrunRate = TryGetDouble(args, "autoTuneTargetUnderrunRate");
        var underrunRepair = TryGetBool(args, "underrunRepair");
        // plcEnabled is retired; a request to enable it is rejected.
        if (TryGetBool(args, "plcEnabled") == true)
            throw new ArgumentException("plcEnabled is retired and cannot be enabled. Use underrunRepair for PLC.");
        var aggressiveDrain = TryGetBool(args, "aggressiveDrain");
        // An omitted mixer means the playback mixer, and an omitted resetStats means no counter
        // reset.
        var mixerName = TryGetString(args, "mixer") ?? "playback";
        var resetStats = TryGetBool(args, "resetStats") ?? false;

        // Every range is inclusive and checked before any stream is touched. For example, an
        // adaptiveMultiplier of 0.5 passes, 0.49 throws, and an omitted argument skips its check.
        if (adaptiveMultiplier != null && (adaptiveMultiplier < 0.5 || adaptiveMultiplier > 10.0))
            throw new ArgumentException("adaptiveMultiplier must be in [0.5, 10.0]");
        if (adaptiveMinSamples != null && (adaptiveMinSamples < 0 || adaptiveMinSamples > 48000))
            throw new ArgumentException("adaptiveMinSamples must be in [0, 48000]");
        if (maxJitterHalfLifeSec != null && (maxJitterHalfLifeSec < 0.05 || maxJitterHalfLifeSec > 60.0))
            throw new ArgumentException("maxJitterHalfLifeSec must be in [0.05, 60.0]");
        if (maxJitterWeight != null && (maxJitterWeight < 0.0 || maxJitterWeight > 2.0))
            throw new ArgumentException("maxJitterWeight must be in [0.0, 2.0]");
        if (jitterBufferSamples != null && (jitterBufferSamples < 0 || jitterBufferSamples > 48000))
            throw new ArgumentException("jitterBufferSamples must be in [0, 48000]");
        if (autoTuneTargetUnderrunRate != null && (autoTuneTargetUnderrunRate < 0.0 || autoTuneTargetUnderrunRate > 10.0))
            throw new ArgumentException("autoTuneTargetUnderrunRate must be in [0.0, 10.0]");

        var mgr = SessionManager.Instance;
        // Mixers whose streams are modified, selected with mixer.
        var targets = new System.Collections.Generic.List<AudioMixer>();
        // "*" collects whichever of the three mixers currently exist and silently skips absent
        // ones. A single named mixer that is absent leaves the list empty.
        switch (mixerName)
        {
            case "playback":
                if (mgr.PlaybackAudioMixer != null) targets.Add(mgr.PlaybackAudioMixer);
                break;
            case "wasapi":
                if (mgr.BroadcastMixer != null) targets.Add(mgr.BroadcastMixer);
                break;
            case "send":
                if (mgr.SendAudioMixer != null) targets.Add(mgr.SendAudioMixer);
                break;
            case "*":
                if (mgr.PlaybackAudioMixer != null) targets.Add(mgr.PlaybackAudioMixer);
                if (mgr.BroadcastMixer != null) targets.Add(mgr.BroadcastMixer);
                if (mgr.SendAudioMixer != null) targets.Add(mgr.SendAudioMixer);
                break;
            default:
                throw new ArgumentException($"Invalid mixer: {mixerName} (expected 'playback'|'wasapi'|'send'|'*')");
        }
        // Reached with an empty list when the chosen mixer is absent, or with "*" when all three
        // are absent.
        if (targets.Count == 0)
            throw new InvalidOperationException($"Mixer '{mixerName}' is not active.");

        // Resolve streams to modify — exact name, or all if "*".
        var resolved = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, AudioStream>>();
        // A named stream missing from some of the target mixers is skipped there. With mixer "*"
        // the same name found in two mixers is added twice, and each entry is changed and reported
        // separately.
        foreach (var mx in targets)
        {
            if (streamName == "*")
            {
                foreach (var kvp in mx.GetAllStreamsWithName())
                    resolved.Add(kvp);
            }
            else
            {
                var s = mx.GetStream(streamName);
                if (s != null)
                    resolved.Add(new System.Collections.Generic.KeyValuePair<string, AudioStream>(streamName, s));
            }
        }
        // Throws only when no target mixer holds the stream, so with "*" one match anywhere is
        // enough.
        if (resolved.Count == 0)
            throw new ArgumentException($"Stream not found: {streamName} in mixer '{mixerName}'");

        var results = new System.Collections.Generic.List<object>();
        // Number of playback streams that are heard through the native core while it plays the room audio.
        int nativeAffected = 0;
        var peer = mgr.Client;
        foreach (var kvp in resolved)
        {
            var jbStream = kvp.Value;
            // A stream counts as heard through the native core only when all of these hold: it is
            // the very object the playback mixer holds under that name, the client maps the name
            // to a native peer index, and native monitor BGM is active. A same-named stream in the
            // send or broadcast mixer fails the reference check, and because of short-circuiting
            // the peer lookup is skipped for it.
            bool nativeAffectedHere = ReferenceEquals(mgr.PlaybackAudioMixer?.GetStream(kvp.Key), jbStream)
                && peer != null && peer.TryGetNativePeerIndex(kvp.Key, out var nativeIdx)
                && AsioManager.InstanceOrNull?.IsNativeMonitorBgmActive == true;
            if (nativeAffectedHere) nativeAffected++;
            // AdaptiveJitter is written before the fixed-size check below. A call that sends
            // adaptive=false together with jitterBufferSamples therefore applies the size, while
            // adaptive=true in the same call drops it.
            if (adaptive != null) jbStream.AdaptiveJitter = adaptive.Value;
            if (adaptiveMultiplier != null) jbStream.AdaptiveMultiplier = (float)adaptiveMultiplier.Value;
            if (adaptiveMinSamples != null) jbStream.AdaptiveMinSamples = adaptiveMinSamples.Value;
            if (maxJitterHalfLifeSec != null) jbStream.MaxJitterHalfLifeSec = maxJitterHalfLifeSec.Value;
            if (maxJitterWeight != null) jbStream.MaxJitterWeight = maxJitterWeight.Value;
            // A fixed jitter buffer size applies only while adaptive jitter is off.
            if (jitterBufferSamples != null && !jbStream.AdaptiveJitter)
                jbStream.JitterBufferSamples = jitterBufferSamples.Value;
            if (autoTuneEnabled != null) jbStream.AutoTuneEnabled = autoTuneEnabled.Value;
            if (autoTuneTargetUnderrunRate != null)
                jbStream.AutoTuneTargetUnderrunRate = autoTuneTargetUnderrunRate.Value;
            // The underrunRepair argument drives UseLpcPitchPlc. The retired plcEnabled flag is
            // only read back into the report.
            if (underrunRepair != null) jbStream.UseLpcPitchPlc = underrunRepair.Value;
            if (aggressiveDrain != null) jbStream.AggressiveDrain = aggressiveDrain.Value;

            // resetStats=true: reset accumulated underrun/overrun counters after the attribute writes above (for verifying just this change in isolation).
            if (resetStats)
            {
                // Runs after every write above, so the counters restart from the newly applied
                // settings.
                jbStream.ResetStats();
                // Rebase the native counter baseline too.
                if (nativeAffectedHere && NativePeerStats.TryReadEar(kvp.Key, out _, out var nRst))
                {
                    var nc = NativePeerStats.Baseline;
                    nc.Set(kvp.Key, NativePeerStats.Counters(in nRst), Environment.TickCount64);
                }
            }

            // Every field is read back from the stream rather than echoed from the arguments. An
            // ignored jitterBufferSamples, for example, shows as the unchanged value.
            results.Add(new
            {
                streamName = kvp.Key,
                nativeCoreAffected = nativeAffectedHere,
                adaptiveJitter = jbStream.AdaptiveJitter,
                adaptiveMultiplier = jbStream.AdaptiveMultiplier,
                adaptiveMinSamples = jbStream.AdaptiveMinSamples,
                maxJitterHalfLifeSec = jbStream.MaxJitterHalfLifeSec,
                maxJitterWeight = jbStream.MaxJitterWeight,
                jitterBufferSamples = jbStream.JitterBufferSamples,
                autoTuneEnabled = jbStream.AutoTuneEnabled,
                autoTuneTargetUnderrunRate = jbStream.AutoTuneTargetUnderrunRate,
                autoTuneExtraSamples = jbStream.AutoTuneExtraSamples,
                useLpcPitchPlc = jbStream.UseLpcPitchPlc,
                plcEnabled = jbStream.PlcEnabled,
                aggressiveDrain = jbStream.AggressiveDrain,
                underrunCount = jbStream.UnderrunCount,
                overrunCount = jbStream.OverrunCount,
            });
        }

        // The note is built only when at least one resolved stream was native-affected. Otherwise
        // it is null.
        var note = nativeAffected > 0
            ? $"{nativeAffected} stream(s) are heard through the native core; this only changed the C# copy. " +
              "Change the native ring with the session settings (jitter buffer / auto tune / peer buffer override) instead."
            : null;

        return new { streams = results.ToArray(), note };
    }

    private static object SetMicOffset(JsonElement args)
    {
        // micOffsetMs is required and must lie in 0 to 500 inclusive. The new value stays in
        // memory even if Save throws, because that exception is swallowed.
        int? offset = TryGetInt(args, "micOffsetMs");
        if (offset == null) throw new ArgumentException("Missing int parameter: micOffsetMs");
        // Mic channel delay offset (ms).
        var v = offset.Value;
        if (v < 0 || v > 500)
            throw new ArgumentException("micOffsetMs must be in [0, 500]");
        var prev = AppSetting.Instance.sessionSetting.micOffsetMs;
        AppSetting.Instance.sessionSetting.micOffsetMs = v;
        try { AppSetting.Instance.Save(); } catch { }
        return new { previousMs = prev, newMs = v };
    }

    // ---------------- Noise suppressor (mic) ----------------

    private static object SetMicNoiseSuppressor(JsonElement args)
    {
        // strength must be 0, 1 or 2 and is checked on the calling thread, before any work is
        // queued to the UI. An omitted relearn means no relearn.
        var enabled = TryGetBool(args, "enabled");
        var strength = TryGetInt(args, "strength");
        var relearn = TryGetBool(args, "relearn") ?? false;
        if (strength != null && (strength.Value < 0 || strength.Value > 2))
            throw new ArgumentException("strength must be 0 (weak), 1 (medium) or 2 (strong)");

        // Persisted-settings and UI updates belong to the UI thread.
        return RunOnUi(() =>
        {
            var ns = AppSetting.Instance.sessionSetting.micNoiseSuppressor;
            // changed becomes true only when a supplied value differs from the stored one.
            // Resending the current settings therefore neither saves nor pushes native settings.
            var changed = false;
            if (enabled != null)
            {
                bool val = enabled.Value;
                if (val != ns.enabled) { ns.enabled = val; changed = true; }
            }
            if (strength != null)
            {
                int val = strength.Value;
                if (val != ns.strength) { ns.strength = val; changed = true; }
            }
            // After a real change the method saves, pushes settings to the native core, and
            // refreshes the self strip only when the room page is showing.
            if (changed)
            {
                try { AppSetting.Instance.Save(); } catch { }
                AsioManager.TryPushNativeSettings();
                (App.MainWindow?.CurrentPage as LSSS_Room)?.RefreshSelfStripUi();
            }
            // A relearn is requested regardless of whether anything changed, and is skipped
            // silently when there is no manager or native core.
            if (relearn)
                AsioManager.InstanceOrNull?.NativeCore?.RelearnNoiseSuppressor();

            // The diagnostics are built after the writes, so result reflects the new enabled and
            // strength values.
            var d = LocalDiagnosticsCollector.BuildNoiseSuppressor(ns);
            return new
            {
                changed,
                relearnRequested = relearn,
                result = NoiseSuppressorResult(d),
            };
        }, 5000);
    }

    private static object GetMicNoiseSuppressor(JsonElement args)
    {
        var d = LocalDiagnosticsCollector.BuildNoiseSuppressor(AppSetting.Instance.sessionSetting.micNoiseSuppressor);
        var result = NoiseSuppressorResult(d);
        // Without spectrum=true the plain result object is returned. With it, that object is
        // nested under result beside the spectrum arrays, so the response shape depends on the
        // flag.
        if (TryGetBool(args, "spectrum") != true) return result;
        // Four 64-bin buffers are filled by the native read. When the read fails, or no native
        // core exists, every array is returned empty and spectrumAvailable is false. The mask
        // buffer is published as gain.
        const int bins = 64;
        var input = new float[bins];
        var output = new float[bins];
        var noise = new float[bins];
        var mask = new float[bins];
        var native = AsioManager.InstanceOrNull?.NativeCore;
        var ok = native != null && native.TryReadNoiseSpectrum(input, output, noise, mask, out _);
        return new
        {
            result,
            spectrumAvailable = ok,
            inputDb = ok ? input : Array.Empty<float>(),
            outputDb = ok ? output : Array.Empty<float>(),
            noiseDb = ok ? noise : Array.Empty<float>(),
            gain = ok ? mask : Array.Empty<float>(),
        };
    }

    // Mic EQ spectrum read from the native core; empty arrays when it is not available.
    private static object GetMicEqSpectrum()
    {
        // Uses three 96-bin buffers. inputDsp is true whenever a native core exists, even if the
        // spectrum read fails, and seen is forced to 0 unless the read succeeded.
        const int windowBins = 96;
        var bands = new float[windowBins];
        var pre = new float[windowBins];
        var post = new float[windowBins];
        var native = AsioManager.InstanceOrNull?.NativeCore;
        uint seen = 0;
        var ok = native != null && native.TryReadMicEqSpectrum(bands, pre, post, out seen);
        return new
        {
            inputDsp = native != null,
            available = ok,
            seen = ok ? seen : 0u,
            bands = ok ? bands : Array.Empty<float>(),
            preGainDb = ok ? pre : Array.Empty<float>(),
            postGainDb = ok ? post : Array.Empty<float>(),
        };
    }

    /// <summary>
    /// Maps diagnostics fields one to one into the JSON shape shared by the get and set noise
    /// suppressor tools.
    /// </summary>
    private static object NoiseSuppressorResult(MicNoiseSuppressorDiagnostics d) => new
    {
        enabled = d.EnabledInSettings,
        strength = d.Strength,
        reductionDb = d.ReductionDb,
        nativeAvailable = d.NativeAvailable,
        prepared = d.Prepared,
        processing = d.Processing,
        learning = d.Learning,
        noiseFloorDb = d.NoiseFloorDb,
        appliedReductionDb = d.AppliedReductionDb,
        channels = d.Channels,
        processedBlocks = d.ProcessedBlocks,
        maxProcessMs = d.MaxProcessMs,
        lastProcessMs = d.LastProcessMs,
        budgetMs = d.BudgetMs,
        relearnCount = d.RelearnCount,
    };

    private static object SetAsioSyncDelay(JsonElement args)
    {
        // enabled is required, and the stored flag is overwritten even when the value is
        // unchanged.
        bool? on = TryGetBool(args, "enabled");
        if (on == null)
            throw new ArgumentException("Missing bool parameter: enabled");
        var v = on.Value;
        var prev = AppSetting.Instance.sessionSetting.asioSyncDelay;
        AppSetting.Instance.sessionSetting.asioSyncDelay = v;
        try { AppSetting.Instance.Save(); } catch { }
        return new { previous = prev, value = v };
    }

    // Playback (BGM) look-ahead in milliseconds. The setting is saved; lookaheadFrames reports the
    // depth currently in effect.
    private static object SetBgmLookahead(JsonElement args)
    {
        // lookaheadMs is required and must lie in 0 to 300 inclusive. lookaheadFrames falls back
        // to 0 when no AsioManager exists.
        var value = TryGetDouble(args, "lookaheadMs");
        if (value == null)
            throw new ArgumentException("Missing number parameter: lookaheadMs");
        var v = value.Value;
        if (v < 0 || v > 300)
            throw new ArgumentException("lookaheadMs must be in [0, 300]");
        var prev = AppSetting.Instance.asioSetting.nativeBgmLookaheadMs;
        AppSetting.Instance.asioSetting.nativeBgmLookaheadMs = v;
        try { AppSetting.Instance.Save(); } catch { }
        var manager = AsioManager.InstanceOrNull;
        return new { previous = prev, value = v, lookaheadFrames = manager?.NativeBgmLookaheadFrames ?? 0 };
    }

    /// <summary>
    /// Sets the sync reference from a target keyword or member name. The keywords off, auto,
    /// self_mic and self_bgm are compared ignoring case, and any other non-empty string is looked
    /// up as a member name.
    /// </summary>
    private static object SetSyncTarget(JsonElement args)
    {
        // The page refresh belongs to the UI thread, so it is wrapped with RunOnUi.
        var target = TryGetString(args, "target");          // Empty string / "off" / nickname / "auto" / "self_mic" | "self_bgm"
        bool? sync = TryGetBool(args, "broadcastSync");     // optional

        var s = AppSetting.Instance.sessionSetting;
        var prevTarget = SessionManager.Instance.SyncTargetName;

        // "off" only clears syncFeatureEnabled and leaves the reference mode, peer name and
        // SyncTargetName as they were.
        if (string.Equals(target, "off", StringComparison.OrdinalIgnoreCase))
        {
            s.syncFeatureEnabled = false;
        }
        else
        {
            // "auto" switches on auto BGM reference without touching syncReferenceMode or the
            // stored peer name.
            if (string.Equals(target, "auto", StringComparison.OrdinalIgnoreCase))
            {
                s.syncFeatureEnabled = true;
                s.syncAutoBgmReference = true;
            }
            else if (string.Equals(target, "self_mic", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(target, "self_bgm", StringComparison.OrdinalIgnoreCase))
            {
                s.syncFeatureEnabled = true;
                s.syncAutoBgmReference = false;
                s.syncReferenceMode = string.Equals(target, "self_mic", StringComparison.OrdinalIgnoreCase) ? "SelfMic" : "SelfBgm";
                s.syncReferencePeerName = "";
                SessionManager.Instance.SyncTargetName = null;
            }
            else if (string.IsNullOrEmpty(target))
            {
                // An empty or missing target clears auto BGM and the peer reference but leaves
                // syncFeatureEnabled and syncReferenceMode unchanged.
                s.syncAutoBgmReference = false;
                s.syncReferencePeerName = "";
                SessionManager.Instance.SyncTargetName = null;
            }
            else
            {
                // The member lookup runs before any field is written, so an unknown name throws
                // with the settings untouched.
                var user = SessionManager.Instance.Client.GetConnectionByName(target)
                    ?? throw new ArgumentException($"Member not found: {target}");
                s.syncFeatureEnabled = true;
                s.syncAutoBgmReference = false;
                s.syncReferenceMode = "Peer";
                s.syncReferencePeerName = target;
                SessionManager.Instance.SyncTargetName = target;
            }
        }
        // broadcastSync applies independently of the target, including together with "off".
        if (sync != null) s.wasapiSyncDelay = sync.Value;

        try { AppSetting.Instance.Save(); } catch { }
        // The UI refresh runs after the save, and its return value is ignored; only the settings
        // object feeds the response.
        RunOnUi(() =>
        {
            if (App.MainWindow?.CurrentPage is LSSS_Room page)
            {
                page.RefreshSyncFeatureUi();
                page.RefreshSyncDelayNow();
            }
            return true;
        }, 5000);

        // syncTargetName echoes the requested string as given, so "auto" or "off" appear
        // literally. It is null only for an empty or missing target.
        return new
        {
            previous = prevTarget,
            syncTargetName = string.IsNullOrEmpty(target) ? null : target,
            syncFeatureEnabled   = s.syncFeatureEnabled,
            syncAutoBgmReference = s.syncAutoBgmReference,
            syncReferenceMode    = s.syncReferenceMode,
            broadcastSync        = s.wasapiSyncDelay,
        };
    }

    /// <summary>
    /// Presses the member sync button for one member once and reports the resulting sync state. Test instance only.
    /// selfChoice: "mic" | "bgm" | "auto"; omitted or empty means a plain button press.
    /// </summary>
    private static object PressMemberSyncButton(JsonElement args)
    {
        // The test-instance check comes before argument parsing, so on a normal instance even bad
        // arguments report only the restriction.
        if (!StartupOptions.IsTestInstance)
            throw new ArgumentException("press_member_sync_button is restricted to --test-instance.");
        var user = TryGetString(args, "userName") ?? throw new ArgumentException("userName is required.");
        // These values are matched case-sensitively, unlike the keywords of SetSyncTarget. Any
        // other non-empty string throws.
        SyncSelfChoice? selfChoice = TryGetString(args, "selfChoice") switch
        {
            null or "" => null,
            "mic" => SyncSelfChoice.SelfMic,
            "bgm" => SyncSelfChoice.SelfBgm,
            "auto" => SyncSelfChoice.AutoBgm,
            var other => throw new ArgumentException($"selfChoice must be mic / bgm / auto (got '{other}')."),
        };
        return RunOnUi(() =>
        {
            // The press and every read of the resulting state happen inside one UI-thread call, so
            // the reported lit and blink members match the press. An unknown member throws from
            // inside that call.
            var (found, consumed) = RequirePeerBufferRoom("press_member_sync_button").PressMemberSyncButtonForTest(user, selfChoice);
            if (!found) throw new ArgumentException($"member '{user}' not found.");
            var s = AppSetting.Instance.sessionSetting;
            return new
            {
                consumedAsSelfChoice = consumed,
                litMembers = LSSS_Room.CurrentSyncLitMembers,
                blinkMember = LSSS_Room.CurrentSyncBlinkMember,
                syncReferenceMode = s.syncReferenceMode,
                syncReferencePeerName = s.syncReferencePeerName,
                syncAutoBgmReference = s.syncAutoBgmReference,
                broadcastSync = s.wasapiSyncDelay,
            };
        }, 5000);
    }

    private static object SetSendOptions(JsonElement args)
    {
        // All four arguments are optional. micVolume must lie in 0.0 to 2.0 inclusive and is
        // checked before anything is written.
        var sendVoice = TryGetBool(args, "sendVoice");
        var localPlay = TryGetBool(args, "localPlayback");
        var micMuted = TryGetBool(args, "micMuted");
        var micVolume = TryGetDouble(args, "micVolume");

        if (micVolume != null && (micVolume < 0.0 || micVolume > 2.0))
            throw new ArgumentException("micVolume must be in [0.0, 2.0]");

        // Only sendVoice and localPlayback are stored in sessionSetting. Mute and volume are
        // written to the live mic stream instead.
        var ss = AppSetting.Instance.sessionSetting;
        if (sendVoice != null) ss.isSendVoice = sendVoice.Value;
        if (localPlay != null) ss.isLocalPlayback = localPlay.Value;

        // Mute and volume of the mic stream on the send mixer.
        var micStream = SessionManager.Instance.SendAudioMixer?.GetStream("mic");
        if (micStream != null)
        {
            if (micMuted != null) micStream.IsMuted = micMuted.Value;
            if (micVolume != null) micStream.Volume = (float)micVolume.Value;
        }
        // The global mic mute is set even when no mic stream exists.
        var mgr = SessionManager.Instance;
        // The manager-wide mute is written after the stream mute, so both agree whenever a mic
        // stream exists.
        if (micMuted != null) mgr.MicMuted = micMuted.Value;

        try { AppSetting.Instance.Save(); } catch { }

        // Returns the same view as the read tool, so the caller sees the state after the writes.
        // With no mic stream the reported micVolume is 1 whatever was requested.
        return GetMyAudioSettings();
    }
}
