/*
 * Registers developer MCP tools for stress runs and integration checks against the running app,
 * and implements their handlers. Two registration methods fill a ToolTable with a name, a
 * description, an argument schema and a handler, and flag every tool as mutating. Most stress
 * handlers parse JsonElement arguments with defaults and clamps, snapshot engine, player or native
 * counters, run their load, snapshot again and return anonymous objects of deltas. A delta becomes
 * -1 or null when the reporting path changed or a snapshot failed. The room and settings hooks
 * throw ArgumentException outside a test instance, and every handler blocks its calling thread
 * with Thread.Sleep or GetAwaiter().GetResult().
 */
using System.Text.Json;

namespace PribeZa.Mcp;

public static partial class McpTools
{
    #region Stress / long-run hooks
    // ------------------------------------------------------------------
    // Long-running stress tools.
    // All require allowMutations — they change live app state while they
    // run, so they must never be "safe".
    // ------------------------------------------------------------------

    private static void RegisterStressTools(ToolTable t)
    {
        // The lambda parameter is named `_` but is still the JsonElement of arguments, and it is
        // passed on to StressBgmSeek. The defaults and limits are enforced inside that method, not
        // by the schema.
        t.Add("stress_bgm_seek",
            "Seek the BGM repeatedly and report whether playback survives, the managed fallback gap, and native Program Ring underruns/rejections. Requires allowMutations.",
            Schema(
                ("seeks", "number", "How many seeks (default 10)."),
                ("intervalMs", "number", "Delay between seeks (default 400).")),
            _ => StressBgmSeek(_), mutating: true);

        // The limits in this description (count max 200, total 4096 MB) only document the clamps.
        // The clamps themselves live in StressGc, so editing this text changes nothing at run
        // time.
        t.Add("stress_gc",
            "Induce GC stop-the-world pauses on demand (Doc/native_wasapi_monitor_design_2026-09.md §11.1). " +
            "Holds a live object graph (retainMB, grown by retainStepMB per iteration) to lengthen the pause, " +
            "then forces count blocking collections. Returns measured pause durations (GC.GetTotalPauseDuration " +
            "deltas) and the Monitor=WASAPI dropout deltas (render dry events / capture starvation) for whichever " +
            "path (native / managed) is running, plus the broadcast output dropout deltas (native sink ring " +
            "underruns / managed ASIO callback gaps, Doc/native_asio_broadcast_design_2026-09.md §10.5). Requires allowMutations.",
            Schema(
                ("mode", "string", "gen2 (blocking + compacting, default) or gen0."),
                ("count", "number", "How many forced collections (default 10, max 200)."),
                ("intervalMs", "number", "Delay before each collection (default 500)."),
                ("retainMB", "number", "Live object graph to hold before the first collection, MB (default 0)."),
                ("retainStepMB", "number", "Grow the graph by this much per iteration, MB (default 0). Max total 4096."),
                ("settleMs", "number", "Wait after each collection before reading the dropout counters (default 200).")),
            a => StressGc(a), mutating: true);

        // Action dispatch, argument checks and the onset probe all happen in RunProbe. This entry
        // only forwards the raw argument object.
        t.Add("aux_sound_probe",
            "Native SFX pad / metronome / chime / world SFX and BGM start probe (Doc/native_aux_sound_design_2026-09.md, ABI 55-56). " +
            "action = status | set_enabled {enabled} (runtime trapdoor: false = legacy C# lane path) | load_probe_clip {pad} (1 kHz square 300 ms, not saved to settings) | clear_pad {pad} | " +
            "trigger_pad {pad, threshold, waitMs} | metronome_start {bpm, threshold} | metronome_stop | chime | " +
            "set_world_enabled {enabled} (world SFX trapdoor) | world_enable | world_disable (world SFX without a world window) | " +
            "world_trigger {sound (WorldGameSound index), threshold} | bgm_program_mode {extended} (false = guide / vocal-cancel BGM back on the legacy lane) | " +
            "bgm_play {filePath, guideFilePath, vocalCancel, repeat, threshold} (stop, reopen, press play). " +
            "trigger/metronome/chime/world_trigger/bgm_play arm the native onset probe first and return onsetLatencyMs = trigger -> first sample over threshold (PCM16) in the lane mix (same point for lane and native paths; excludes device output latency). Requires allowMutations.",
            Schema(
                ("action", "string"), ("pad", "number"), ("enabled", "boolean"),
                ("threshold", "number", "PCM16 scale (default 1000)."), ("waitMs", "number", "How long to wait for the onset (default 1000)."),
                ("bpm", "number"), ("sound", "number"), ("extended", "boolean"),
                ("filePath", "string"), ("guideFilePath", "string"), ("vocalCancel", "boolean"), ("repeat", "boolean")),
            a => NativeBridge.NativeAuxSound.RunProbe(a), mutating: true);

        // The reason string is optional. RequestBroadcastReopen supplies a default when it is
        // absent.
        t.Add("request_broadcast_reopen",
            "Test hook: run the native ASIO broadcast auto-reopen path (the same one a driver reset request triggers, " +
            "Doc/native_asio_broadcast_design_2026-09.md §10.4) now. Returns false when the broadcast is not on the native ASIO sink. Requires allowMutations.",
            Schema(("reason", "string")),
            a => RequestBroadcastReopen(a), mutating: true);

        // Strip applies are driven from the handler's own thread in a timed loop. The result
        // reports lane resets and BGM prime counts by source, measured across that window.
        t.Add("stress_strip_apply",
            "Repeatedly apply channel-strip settings (the same path the UI takes when a slider moves) and report BGM lane resets. " +
            "Reproduces the 'BGM cuts while moving effects' defect without a human at the UI. Requires allowMutations.",
            Schema(
                ("seconds", "number", "How long to hammer (default 5)."),
                ("intervalMs", "number", "Delay between applies (default 16).")),
            a => StressStripApply(a), mutating: true);
    }

    /// <summary>
    /// Returns the engine's answer to the recovery request, together with the backend name and
    /// broadcast state. Both are read immediately after the request returns, so they show whatever
    /// the engine reports at that moment.
    /// </summary>
    private static object RequestBroadcastReopen(JsonElement args)
    {
        // A missing or non-string reason falls back to a fixed default label, so the engine always
        // receives a non-null reason.
        var reason = TryGetString(args, "reason") ?? "MCP request_broadcast_reopen (試験)";
        var engine = AudioEngine.Instance;
        return new
        {
            requested = engine.RequestNativeAsioBroadcastRecoveryForTest(reason),
            backend = engine.BroadcastBackendDisplay,
            state = engine.BroadcastState.ToString(),
        };
    }

    /// <summary>
    /// Runs `count` iterations. Each one grows a retained object graph, sleeps, forces one blocking
    /// collection, sleeps again to settle, and records the pause and the dropout counter deltas for
    /// that iteration. Run-wide totals are measured against baselines taken before the first
    /// growth.
    /// </summary>
    private static object StressGc(JsonElement args)
    {
        // Any mode other than gen2 or gen0 returns an error object before any allocation or
        // collection, instead of throwing.
        var mode = (TryGetString(args, "mode") ?? "gen2").Trim().ToLowerInvariant();
        if (mode != "gen2" && mode != "gen0")
            return new { error = "mode は gen2 / gen0 のどちらかです" };
        // Out-of-range counts are pulled to the nearest bound: 500 becomes 200 and 0 becomes 1. At
        // least one iteration therefore always runs.
        var count = Math.Clamp(TryGetInt(args, "count") ?? 10, 1, 200);
        // The interval is kept between 20 ms and 10 s. The sleep at each iteration uses this
        // value.
        var intervalMs = Math.Clamp(TryGetInt(args, "intervalMs") ?? 500, 20, 10000);
        // Clamped because a stray value would exhaust the test process's own
        // memory rather than only perturb the run under test.
        var retainMb = Math.Clamp(TryGetInt(args, "retainMB") ?? 0, 0, GcStressMaxRetainMb);
        // The step is clamped on its own. The running total is capped separately in the loop, so a
        // large step stops growing once the cap is reached.
        var retainStepMb = Math.Clamp(TryGetInt(args, "retainStepMB") ?? 0, 0, GcStressMaxRetainMb);
        // A settle time of 0 skips the post-collection sleep entirely. Dropout counters are then
        // read straight after the collection.
        var settleMs = Math.Clamp(TryGetInt(args, "settleMs") ?? 200, 0, 5000);

        var engine = AudioEngine.Instance;

        // Live graph: survives every forced collection (gen2 included) because
        // it stays reachable, so the walk the collector must do gets real. Held
        // as chunk arrays of small reference-bearing nodes so the graph grows in
        // controlled MB steps rather than one giant spike.
        var retained = new List<GcStressNode[]>();
        // retainedNodes counts nodes across all chunks. tail is the newest node, and each new
        // node's Next points at the previous tail, so every node stays reachable through one long
        // chain.
        long retainedNodes = 0;
        GcStressNode? tail = null;
        // GrowTo only ever adds nodes. A target at or below the current size is a no-op, so the
        // graph never shrinks during the run.
        void GrowTo(long targetMb)
        {
            // Converts MB to a node count: 10 MB is 10,485,760 bytes divided by GcStressNodeBytes.
            // The reported retainedMB reverses this conversion.
            var targetNodes = targetMb * 1024 * 1024 / GcStressNodeBytes;
            while (retainedNodes < targetNodes)
            {
                // Each chunk holds at most GcStressChunkNodes nodes, and the last chunk takes the
                // remainder. The int cast cannot overflow because the value is no larger than that
                // constant.
                var chunkSize = (int)Math.Min(GcStressChunkNodes, targetNodes - retainedNodes);
                var chunk = new GcStressNode[chunkSize];
                for (var i = 0; i < chunkSize; i++)
                {
                    // Pad stores the node's global index. Because `i` restarts in each chunk,
                    // retainedNodes plus `i` keeps the index increasing across chunks.
                    var node = new GcStressNode { Next = tail, Pad = retainedNodes + i };
                    // Every eighth node points Payload at an earlier chunk, chosen by (i>>3) mod
                    // the chunk count, which adds cross-chunk references for the collector to
                    // trace. For example, i=16 with 3 chunks held gives 2, so retained[2]. Nodes
                    // in the first chunk get no Payload.
                    if ((i & 0x7) == 0 && retained.Count > 0)
                        node.Payload = retained[(i >> 3) % retained.Count];
                    chunk[i] = node;
                    tail = node;
                }
                // The chunk is appended only after it is filled. Payload links inside it can
                // therefore only point at chunks created earlier.
                retained.Add(chunk);
                retainedNodes += chunkSize;
            }
        }

        // Baselines are taken before any growth. Run-wide deltas therefore include dropouts during
        // allocation and sleeps, not only during forced collections.
        var dropoutBase = engine.GetMonitorWasapiDropouts();
        var backendBase = engine.GetBroadcastDropouts();
        var pauseBaseTotal = GC.GetTotalPauseDuration();
        var gc0Base = GC.CollectionCount(0);
        var gc1Base = GC.CollectionCount(1);
        var gc2Base = GC.CollectionCount(2);
        var sw = System.Diagnostics.Stopwatch.StartNew();

        var iterations = new List<object>(count);
        double maxPauseMs = 0;
        double sumPauseMs = 0;
        AudioEngine.MonitorWasapiDropouts dropoutFinal;
        AudioEngine.BroadcastDropouts backendFinal;
        // dropoutFinal and backendFinal are assigned after the loop, and the summary compares them
        // with the baselines above.
        for (var i = 0; i < count; i++)
        {
            // Target size is retainMb + retainStepMb × i, capped at the maximum. For example, 100
            // + 50 × 3 gives 250 MB. The long cast keeps the product from overflowing int.
            var targetMb = Math.Min(GcStressMaxRetainMb, retainMb + (long)retainStepMb * i);
            // Allocation while growing can itself trigger collections. Their pause is measured
            // here separately so it does not count toward the forced collection's pause.
            var pauseBeforeGrow = GC.GetTotalPauseDuration();
            GrowTo(targetMb);
            var growPauseMs = (GC.GetTotalPauseDuration() - pauseBeforeGrow).TotalMilliseconds;

            Thread.Sleep(intervalMs);

            // Per-iteration snapshots are taken after the sleep and just before the collection, so
            // the deltas cover the collection plus the settle window.
            var before = engine.GetMonitorWasapiDropouts();
            var backendBefore = engine.GetBroadcastDropouts();
            var pauseBefore = GC.GetTotalPauseDuration();
            var gcTickBefore = System.Diagnostics.Stopwatch.GetTimestamp();
            // gen2 runs a blocking, compacting full collection. gen0 collects only the youngest
            // generation, also blocking.
            if (mode == "gen2")
                GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
            else
                GC.Collect(0, GCCollectionMode.Forced, blocking: true);
            // Converts Stopwatch ticks to milliseconds using Stopwatch.Frequency. This is
            // wall-clock time for the GC.Collect call.
            var gcElapsedMs = (System.Diagnostics.Stopwatch.GetTimestamp() - gcTickBefore) * 1000.0
                              / System.Diagnostics.Stopwatch.Frequency;
            var pauseAfter = GC.GetTotalPauseDuration();
            // The pause GC.GetTotalPauseDuration attributes to this collection
            // — wall-clock GC elapsed is kept alongside it for contrast.
            var pauseMs = (pauseAfter - pauseBefore).TotalMilliseconds;
            // Only the forced collection's pause feeds the max and the average. Growth pauses are
            // reported per iteration only.
            maxPauseMs = Math.Max(maxPauseMs, pauseMs);
            sumPauseMs += pauseMs;

            if (settleMs > 0) Thread.Sleep(settleMs);
            var after = engine.GetMonitorWasapiDropouts();
            var backendAfter = engine.GetBroadcastDropouts();
            // broadcastDropoutDelta is -1 when the broadcast path changed between the two
            // snapshots, because counters from different paths cannot be subtracted.
            iterations.Add(new
            {
                i,
                retainedMB = retainedNodes * GcStressNodeBytes / 1048576.0,
                pauseMs = Math.Round(pauseMs, 2),
                gcElapsedMs = Math.Round(gcElapsedMs, 2),
                growPauseMs = Math.Round(growPauseMs, 2),
                renderDryDelta = after.RenderDryEvents - before.RenderDryEvents,
                captureStarveDelta = after.CaptureStarvations - before.CaptureStarvations,
                broadcastDropoutDelta = backendAfter.Path == backendBefore.Path
                    ? backendAfter.DropoutEvents - backendBefore.DropoutEvents
                    : -1L,
            });
        }
        // Final counters are read after the last settle, so the summary deltas cover the whole
        // run.
        dropoutFinal = engine.GetMonitorWasapiDropouts();
        backendFinal = engine.GetBroadcastDropouts();
        sw.Stop();

        // totalPauseMs also includes growth pauses and any collections the runtime started on its
        // own. gcCountDelta counts every collection; a forced gen2 also raises the gen0 and gen1
        // counts. Monitor and broadcast deltas become -1 when the path at the end differs from the
        // path at the start.
        var result = new
        {
            mode,
            count,
            intervalMs,
            retainMb,
            retainStepMb,
            // Which implementation actually ran (Doc §11.6「経路一致の明示」).
            dropoutPath = dropoutFinal.Path,
            dropoutPathAtStart = dropoutBase.Path,
            backend = engine.MonitorBackendDisplay,
            renderBufferFrames = dropoutFinal.RenderBufferFrames,
            elapsedMs = sw.ElapsedMilliseconds,
            maxPauseMs = Math.Round(maxPauseMs, 2),
            avgPauseMs = iterations.Count > 0 ? Math.Round(sumPauseMs / iterations.Count, 2) : 0,
            totalPauseMs = Math.Round((GC.GetTotalPauseDuration() - pauseBaseTotal).TotalMilliseconds, 2),
            gcCountDelta = new { gen0 = GC.CollectionCount(0) - gc0Base, gen1 = GC.CollectionCount(1) - gc1Base, gen2 = GC.CollectionCount(2) - gc2Base },
            renderDryDelta = dropoutFinal.Path == dropoutBase.Path ? dropoutFinal.RenderDryEvents - dropoutBase.RenderDryEvents : -1L,
            captureStarveDelta = dropoutFinal.Path == dropoutBase.Path ? dropoutFinal.CaptureStarvations - dropoutBase.CaptureStarvations : -1L,
            maxGapMs = Math.Round(dropoutFinal.MaxRenderGapMs, 2),
            broadcast = new
            {
                backend = engine.BroadcastBackendDisplay,
                pathNow = backendFinal.Path,
                pathAtStart = backendBase.Path,
                sink = backendFinal.Sink,
                bufferFrames = backendFinal.BufferFrames,
                dropoutEvents = backendFinal.Path == backendBase.Path ? backendFinal.DropoutEvents - backendBase.DropoutEvents : -1L,
                dropoutFrames = backendFinal.Path == backendBase.Path ? backendFinal.DropoutFrames - backendBase.DropoutFrames : -1L,
                blocks = backendFinal.Path == backendBase.Path ? backendFinal.Blocks - backendBase.Blocks : -1L,
                maxGapMsNow = Math.Round(backendFinal.MaxGapMs, 2),
            },
            iterations,
        };

        // Release the held graph so whatever run comes after starts clean.
        retained.Clear();
        // Both references are dropped so nothing keeps the graph alive. The collection that
        // follows runs after the result is built, so its pause is not in the reported totals.
        tail = null;
        // The clean-up collection is non-blocking, so the handler returns without waiting for the
        // graph to be reclaimed.
        GC.Collect(2, GCCollectionMode.Forced, blocking: false);
        return result;
    }

    /// <summary>
    /// Repeats the master, self, reverb-bus and per-peer strip applies in a loop for `seconds`. It
    /// then reports how many applies ran, whether BGM is still playing, and the BGM lane reset and
    /// prime-by-source deltas over that window.
    /// </summary>
    private static object StressStripApply(JsonElement args)
    {
        // The interval is truncated toward zero by the int cast, so 16.9 becomes 16. When save is
        // true, settings are written once per iteration.
        var seconds = TryGetDouble(args, "seconds") ?? 5.0;
        var intervalMs = (int)(TryGetDouble(args, "intervalMs") ?? 16.0);
        var save = TryGetBool(args, "save") ?? false;
        // A duration outside (0, 60] is reset to the 5-second default, not clamped: 90 becomes 5.
        if (seconds <= 0 || seconds > 60) seconds = 5.0;
        // A negative interval becomes 0, which runs the applies back to back with no sleep.
        if (intervalMs < 0) intervalMs = 0;

        // With no AsioManager instance the count reads as 0, and the reset delta is taken against
        // that.
        var resetsBefore = AsioManager.InstanceOrNull?.BgmLaneResets ?? 0L;
        // The clone keeps the baseline fixed even if PrimeBySource hands back an array that keeps
        // being updated.
        var primeBefore = (long[])BgmPlayer.PrimeBySource.Clone();
        var applies = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            ChannelStripSettings.ApplyMasterStrips(AppSetting.Instance);
            ChannelStripSettings.ApplySelf(AppSetting.Instance);
            ChannelStripSettings.ApplyReverbBuses(AppSetting.Instance);
            // Peers are re-enumerated each iteration, so peers that join or leave during the run
            // are included or dropped.
            var client = SessionManager.Instance.Client;
            if (client != null)
                foreach (var peerKey in client.GetNativePeerKeys())
                    ChannelStripSettings.ApplyToPeer(peerKey);
            if (save)
                AppSetting.Instance.Save();
            applies++;
            if (intervalMs > 0) Thread.Sleep(intervalMs);
        }
        var resetsAfter = AsioManager.InstanceOrNull?.BgmLaneResets ?? 0L;
        var primeAfter = BgmPlayer.PrimeBySource;
        var primeDelta = new Dictionary<string, long>();
        // Names map to counter indices by position. The loop stops at the shorter of the two
        // arrays, so missing counters are simply left out of the result.
        var primeNames = new[] { "route", "songStart", "seek", "reconfigure", "stop", "other" };
        for (var i = 0; i < primeNames.Length && i < primeAfter.Length; i++)
            primeDelta[primeNames[i]] = primeAfter[i] - primeBefore[i];
        return new
        {
            seconds,
            intervalMs,
            applies,
            bgmPlaying = BgmPlayer.Instance.IsPlaying,
            bgmLaneResets = resetsAfter - resetsBefore,
            bgmPrimeDelta = primeDelta,
        };
    }

    /// <summary>
    /// Seeks the playing BGM to pseudo-random positions, then checks that playback still advances.
    /// It reports managed zero-fill, lane reset, prime and native Program Ring deltas against
    /// snapshots taken before the first seek.
    /// </summary>
    private static object StressBgmSeek(JsonElement args)
    {
        // A seek count outside 1..200 falls back to 10. The interval has a 50 ms floor and no
        // ceiling.
        var seeks = (int)(TryGetDouble(args, "seeks") ?? 10.0);
        var intervalMs = (int)(TryGetDouble(args, "intervalMs") ?? 400.0);
        if (seeks < 1 || seeks > 200) seeks = 10;
        if (intervalMs < 50) intervalMs = 50;

        var player = BgmPlayer.Instance;
        // Nothing is seeked when BGM is not playing; the handler returns an error object instead.
        if (!player.IsPlaying)
            return new { error = "BGM が再生されていません" };

        var feedZeroBefore = player.FeedZeroFills;
        var resetsBefore = AsioManager.InstanceOrNull?.BgmLaneResets ?? 0L;
        var asio = AsioManager.InstanceOrNull;
        NativeBridge.NativeAudioCoreInterop.SsAudioDiagnostics nativeBefore = default;
        // nativeReady is false when there is no AsioManager or the diagnostics call fails.
        // nativeBefore then keeps its default value and is never compared.
        var nativeReady = asio?.TryGetNativeBgmProgramDiagnostics(out nativeBefore) ?? false;
        var fallbacksBefore = player.NativeProgramFallbacks;
        var primeBefore = (long[])BgmPlayer.PrimeBySource.Clone();

        var totalMs = player.TotalTime.TotalMilliseconds;
        // The fixed seed gives the same sequence of seek positions on every run for a given track
        // length, so runs can be compared.
        var rng = new Random(12345);
        var performed = 0;
        for (var i = 0; i < seeks; i++)
        {
            // Positions are uniform over the track length in seconds. When the length is unknown
            // (0), the fallback seeks to 0, 1, 2 … seconds by iteration.
            var positionSeconds = totalMs > 0 ? rng.NextDouble() * (totalMs / 1000.0) : i;
            player.SeekSeconds(positionSeconds);
            performed++;
            Thread.Sleep(intervalMs);
        }

        // Liveness check: the decoder must have advanced past the last seek
        // position (i.e. it kept decoding in the background).
        Thread.Sleep(300);
        // posA and posB are sampled 700 ms apart. Playback counts as advancing only if it is still
        // playing and moved more than 0.2 s in that window.
        var posA = player.CurrentTime.TotalSeconds;
        Thread.Sleep(700);
        var posB = player.CurrentTime.TotalSeconds;
        var advancing = player.IsPlaying && Math.Abs(posB - posA) > 0.2;

        var primeAfter = BgmPlayer.PrimeBySource;
        var primeDelta = new Dictionary<string, long>();
        var primeNames = new[] { "route", "songStart", "seek", "reconfigure", "stop", "other" };
        for (var i = 0; i < primeNames.Length && i < primeAfter.Length; i++)
            primeDelta[primeNames[i]] = primeAfter[i] - primeBefore[i];

        NativeBridge.NativeAudioCoreInterop.SsAudioDiagnostics nativeAfter = default;
        var nativeAfterReady = asio?.TryGetNativeBgmProgramDiagnostics(out nativeAfter) ?? false;
        // Native deltas are reported only when both snapshots succeeded; otherwise they are null.
        // Ring fill and capacity need only the final snapshot.
        var compareNative = nativeReady && nativeAfterReady;
        // The same zero-fill delta is returned under two names: feedZeroFillsDelta and
        // managedFallbackGap.
        var feedZeroFillsDelta = player.FeedZeroFills - feedZeroBefore;
        return new
        {
            seeks = performed,
            intervalMs,
            decoderAdvancing = advancing,
            positionDeltaSeconds = Math.Round(posB - posA, 3),
            feedZeroFillsDelta,
            managedFallbackGap = feedZeroFillsDelta,
            bgmLaneResetsDelta = (AsioManager.InstanceOrNull?.BgmLaneResets ?? 0L) - resetsBefore,
            currentState = player.NativeProgramStateName,
            currentGeneration = player.NativeProgramGeneration,
            nativeUnderrunsDelta = compareNative ? nativeAfter.BgmProgramUnderruns - nativeBefore.BgmProgramUnderruns : (long?)null,
            nativeRejectedFramesDelta = compareNative ? nativeAfter.BgmProgramWriteRejectedFrames - nativeBefore.BgmProgramWriteRejectedFrames : (long?)null,
            nativeDiscardsDelta = compareNative ? nativeAfter.BgmProgramDiscardsProcessed - nativeBefore.BgmProgramDiscardsProcessed : (long?)null,
            nativeRingFillFrames = nativeAfterReady ? nativeAfter.BgmProgramRingFillFrames : (int?)null,
            nativeRingCapacityFrames = nativeAfterReady ? nativeAfter.BgmProgramRingCapacityFrames : (int?)null,
            nativeFallbacksDelta = player.NativeProgramFallbacks - fallbacksBefore,
            bgmPrimeDelta = primeDelta,
        };
    }
    #endregion

    #region Integration test room hooks
    /// <summary>
    /// All four tools here act on the cloud room or saved settings. Each handler checks
    /// StartupOptions.IsTestInstance itself before doing anything.
    /// </summary>
    private static void RegisterTestHookTools(ToolTable t)
    {
        t.Add("run_room_access_test",
            "Run owner/plan/SNS/metadata API checks against the current temporary room. Restricted to --test-instance. Requires allowMutations.",
            Schema(), _ => RunRoomAccessTest(), mutating: true);
        t.Add("close_test_room_session",
            "Explicitly close the current temporary room through the production API. Restricted to --test-instance owner. Requires allowMutations.",
            Schema(), _ => CloseTestRoomSession(), mutating: true);
        t.Add("set_test_room_metadata",
            "Update and publish temporary-room message/world metadata for multi-client synchronization tests. Restricted to --test-instance owner. Requires allowMutations.",
            Schema(
                ("message", "string"), ("color", "string"), ("worldId", "string"),
                ("updateWorld", "boolean")),
            args => SetTestRoomMetadata(args), mutating: true);
        t.Add("run_settings_roundtrip_test",
            "Save and reload member-card audio settings in the isolated test config and verify legacy migration. Restricted to --test-instance. Requires allowMutations.",
            Schema(), _ => RunSettingsRoundtripTest(), mutating: true);
    }

    /// <summary>
    /// Calls the room API with the current room id and records whether the persistent and password
    /// changes succeed or are rejected, with status and error code. It then checks that a written
    /// message reads back, and restores the original message.
    /// </summary>
    private static object RunRoomAccessTest()
    {
        if (!StartupOptions.IsTestInstance)
            throw new ArgumentException("run_room_access_test is restricted to --test-instance.");

        var session = SessionManager.Instance;
        var roomId = session.CloudRoom.RoomId;
        if (!session.CloudRoom.IsActive || string.IsNullOrWhiteSpace(roomId))
            throw new ArgumentException("run_room_access_test requires an active cloud room.");

        // This snapshot is taken before any change. It supplies the owner and plan flags for the
        // result and the message to restore at the end.
        var details = session.CloudApi.GetRoomDetailsAsync(roomId).GetAwaiter().GetResult();
        // The value is replaced on success or on CloudApiException. Any other exception propagates
        // out of the handler.
        var persistentResult = "unexpected_success";
        try
        {
            session.CloudApi.SetRoomPersistentAsync(roomId, true).GetAwaiter().GetResult();
            persistentResult = "success";
        }
        catch (CloudApiException ex)
        {
            persistentResult = $"rejected:{ex.StatusCode}:{ex.ErrorCode}";
        }

        var passwordResult = "unexpected_success";
        try
        {
            // The password is cleared with null only after setting it succeeded, so a rejected set
            // leaves nothing to undo.
            session.CloudApi.SetRoomPasswordAsync(roomId, "AutoTest1234").GetAwaiter().GetResult();
            passwordResult = "success";
            session.CloudApi.SetRoomPasswordAsync(roomId, null).GetAwaiter().GetResult();
        }
        catch (CloudApiException ex)
        {
            passwordResult = $"rejected:{ex.StatusCode}:{ex.ErrorCode}";
        }

        // Writes a fixed message and color, reads the details back to compare, then writes the
        // original message and color back.
        session.CloudApi.SetRoomMessageAsync(roomId, "自動結合テスト", "#FF336699").GetAwaiter().GetResult();
        var updated = session.CloudApi.GetRoomDetailsAsync(roomId).GetAwaiter().GetResult();
        session.CloudApi.SetRoomMessageAsync(roomId, details.RoomMessage, details.RoomMessageColor).GetAwaiter().GetResult();
        return new
        {
            roomId,
            owner = details.IsOwner,
            planPersistent = details.CanSetPersistent,
            persistentResult,
            passwordResult,
            messageSynchronized = updated.RoomMessage == "自動結合テスト" && updated.RoomMessageColor == "#FF336699",
            visibility = details.Visibility,
        };
    }

    /// <summary>
    /// Requires an active room owned by this client, then closes the room through the API and
    /// reports the API's Ok flag.
    /// </summary>
    private static object CloseTestRoomSession()
    {
        if (!StartupOptions.IsTestInstance)
            throw new ArgumentException("close_test_room_session is restricted to --test-instance.");
        var session = SessionManager.Instance;
        if (!session.CloudRoom.IsActive || !session.CloudRoom.IsOwner)
            throw new ArgumentException("close_test_room_session requires the active room owner.");
        var roomId = session.CloudRoom.RoomId;
        var result = session.CloudApi.CloseRoomSessionAsync(roomId).GetAwaiter().GetResult();
        return new { roomId, closed = result.Ok };
    }

    /// <summary>
    /// Writes the room message on the server first, then updates local room state, then publishes
    /// metadata. A missing message or color reuses the current room values.
    /// </summary>
    private static object SetTestRoomMetadata(JsonElement args)
    {
        if (!StartupOptions.IsTestInstance)
            throw new ArgumentException("set_test_room_metadata is restricted to --test-instance.");
        var session = SessionManager.Instance;
        if (!session.CloudRoom.IsActive || !session.CloudRoom.IsOwner)
            throw new ArgumentException("set_test_room_metadata requires the active room owner.");
        var message = TryGetString(args, "message") ?? session.CloudRoom.RoomMessage;
        var color = TryGetString(args, "color") ?? session.CloudRoom.RoomMessageColor;
        var worldId = TryGetString(args, "worldId");
        // updateWorld is true only when the argument is explicitly true; a missing value counts as
        // false.
        var updateWorld = TryGetBool(args, "updateWorld") == true;
        session.CloudApi.SetRoomMessageAsync(session.CloudRoom.RoomId, message, color).GetAwaiter().GetResult();
        session.CloudRoom.UpdateRoomMessage(message, color);
        session.CloudRoom.PublishRoomMetadataAsync(worldId, updateWorld).GetAwaiter().GetResult();
        return new { published = true, message, color, worldId, updateWorld };
    }

    /// <summary>
    /// Writes known values into the live session settings and one named peer strip, saves, reloads
    /// from disk, and checks each value within 0.0001. It then builds an unsaved legacy session and
    /// checks that NormalizeMemberCardModes migrates it.
    /// </summary>
    private static object RunSettingsRoundtripTest()
    {
        if (!StartupOptions.IsTestInstance)
            throw new ArgumentException("run_settings_roundtrip_test is restricted to --test-instance.");

        var settings = AppSetting.Instance;
        var session = settings.sessionSetting;
        session.memberIndividualFxEnabled = true;
        session.memberIndividualFxModeInitialized = true;
        session.separateMonitorBroadcastMemberVolume = true;
        session.selfMonitorVolume = 0.61f;
        session.selfBroadcastVolume = 0.37f;
        session.selfBroadcastVolumeInitialized = true;
        // The peer strip is found or created under a fixed name, so repeated runs reuse the same
        // entry.
        var peer = session.GetOrCreatePeerChannelStrip("__automated_roundtrip_peer__");
        peer.volume = 0.44f;
        peer.broadcastVolume = 0.22f;
        peer.broadcastVolumeInitialized = true;
        peer.reverbEnabled = true;
        peer.reverbSend = 0.35f;
        settings.Save();

        // Load returns a new instance read from disk, so the checks compare persisted values
        // rather than the in-memory object.
        var loaded = AppSetting.Load().sessionSetting;
        var peerLoaded = loaded.peerChannelStrips.Find(x => x.userName == "__automated_roundtrip_peer__");
        // splitPersisted is true only if every flag and volume survived the save and load,
        // including the peer lookup.
        var split = loaded.memberIndividualFxEnabled
            && loaded.memberIndividualFxModeInitialized
            && loaded.separateMonitorBroadcastMemberVolume
            && Math.Abs(loaded.selfMonitorVolume - 0.61f) < 0.0001f
            && Math.Abs(loaded.selfBroadcastVolume - 0.37f) < 0.0001f
            && loaded.selfBroadcastVolumeInitialized
            && peerLoaded != null
            && Math.Abs(peerLoaded.volume - 0.44f) < 0.0001f
            && Math.Abs(peerLoaded.broadcastVolume - 0.22f) < 0.0001f
            && peerLoaded.broadcastVolumeInitialized
            && peerLoaded.reverbEnabled
            && Math.Abs(peerLoaded.reverbSend - 0.35f) < 0.0001f;

        // This legacy session lives only in memory and is never saved. It starts with the mode and
        // broadcast-volume flags uninitialized.
        var legacy = new AppSetting.SessionSetting
        {
            memberIndividualFxModeInitialized = false,
            memberIndividualFxEnabled = false,
            selfMonitorVolume = 0.73f,
            selfBroadcastVolume = 0.10f,
            selfBroadcastVolumeInitialized = false,
        };
        legacy.selfMonitorChannelStrip.reverbEnabled = true;
        legacy.selfMonitorChannelStrip.reverbSend = 0.20f;
        var legacyPeer = legacy.GetOrCreatePeerChannelStrip("legacy");
        legacyPeer.volume = 0.48f;
        legacyPeer.broadcastVolume = 0.12f;
        legacyPeer.broadcastVolumeInitialized = false;
        // The checks expect the broadcast volumes to take their monitor values after migration:
        // 0.73 for self and 0.48 for the peer. That way the audible level does not change.
        legacy.NormalizeMemberCardModes();
        var legacyMigrated = legacy.memberIndividualFxModeInitialized
            && legacy.memberIndividualFxEnabled
            && legacy.selfBroadcastVolumeInitialized
            && Math.Abs(legacy.selfBroadcastVolume - 0.73f) < 0.0001f
            && legacyPeer.broadcastVolumeInitialized
            && Math.Abs(legacyPeer.broadcastVolume - 0.48f) < 0.0001f;
        // settingsPath reports which settings directory the round-trip wrote to and read from.
        return new
        {
            splitPersisted = split,
            legacyMigratedWithoutHearingChange = legacyMigrated,
            settingsPath = AppSetting.CurrentSettingDir,
        };
    }
    #endregion
}
