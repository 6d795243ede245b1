/*
 * Registers tool entries in a ToolTable for three areas: peer buffer requests in a room, playlist
 * zip export and import, and VST3 insert chains. Each entry pairs a schema object with a handler
 * delegate and a flag, and the flag is true for exactly the tools whose description says they
 * require allowMutations. Handlers read arguments from a JsonElement and throw ArgumentException
 * on missing or invalid input before doing any work, then run their state-touching steps inside
 * RunOnUi lambdas. Playlist handlers alternate RunOnUi steps with PlaylistArchive.RunWorker steps
 * that are awaited synchronously, all inside one PlaylistArchiveService.Enter scope.
 */
using System.Text.Json;
using PribeZa.PluginHost;

namespace PribeZa.Mcp;

public static partial class McpTools
{
    /// <summary>
    /// Adds the six peer-buffer tools. Every handler except list_peer_buffer_requests mutates room
    /// state, and every one of them resolves the room through RequirePeerBufferRoom inside its
    /// RunOnUi lambda.
    /// </summary>
    private static void RegisterPeerBufferTools(ToolTable t)
    {
        // Only userName and maxBufferMs are required. RequestPeerBuffer fills autoTune with true
        // and allowedUnderrunPerSec with the session's autoTuneTargetUnderrunRate when they are
        // absent.
        t.Add(
            new
            {
                name = "request_peer_buffer",
                description = "Ask a member to change how much of MY voice they buffer before playing it (PeerBufferRequest, Doc/peer_buffer_request_spec_2026-09.md). The member's policy decides: ask (notification), auto-accept, or deny. Poll list_peer_buffer_requests for the reply. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        userName = new { type = "string", description = "Member to ask." },
                        maxBufferMs = new { type = "number", description = "Upper bound for their receive buffer of my stream, 0..85 ms." },
                        autoTune = new { type = "boolean", description = "Let their auto-tune trim below the bound when there is headroom. Default true." },
                        allowedUnderrunPerSec = new { type = "number", description = "Allowed underrun rate for their auto-tune, 0..10 events/sec. Default = own autoTuneTargetUnderrunRate." },
                    },
                    required = new[] { "userName", "maxBufferMs" },
                },
            },
            args => RequestPeerBuffer(args),
            true);

        t.Add(
            new
            {
                name = "withdraw_peer_buffer_request",
                description = "Withdraw the PeerBufferRequest sent to a member; they revert to their own settings. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new { userName = new { type = "string" } },
                    required = new[] { "userName" },
                },
            },
            args => WithdrawPeerBufferRequest(args),
            true);

        // The handler checks the test-instance gate before it reads any argument, so the schema
        // alone does not make this tool usable.
        t.Add(
            new
            {
                name = "respond_peer_buffer_request",
                description = "Answer a pending PeerBufferRequest from a member instead of clicking the notification. Restricted to --test-instance. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        userName = new { type = "string", description = "Requester." },
                        accept = new { type = "boolean" },
                        sessionAutoAccept = new { type = "boolean", description = "Also auto-accept further requests from this member for the session. Default false." },
                    },
                    required = new[] { "userName", "accept" },
                },
            },
            args => RespondPeerBufferRequest(args),
            true);

        // Acts on the receiving side, whereas withdraw_peer_buffer_request acts on the sending
        // side of the same request.
        t.Add(
            new
            {
                name = "revert_peer_buffer_request",
                description = "As the receiver, undo an accepted PeerBufferRequest from a member (same as the card menu 'revert'); my own settings apply again and the requester is told. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new { userName = new { type = "string", description = "Requester whose accepted request to undo." } },
                    required = new[] { "userName" },
                },
            },
            args => RevertPeerBufferRequest(args),
            true);

        // Like respond_peer_buffer_request, it is gated on StartupOptions.IsTestInstance in its
        // handler before the arguments are parsed.
        t.Add(
            new
            {
                name = "open_member_adjust_window",
                description = "Open the '{member} との遅延・音質' window for a member (same as clicking the member card's comms status). Restricted to --test-instance. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new { userName = new { type = "string" } },
                    required = new[] { "userName" },
                },
            },
            args => OpenMemberAdjustWindow(args),
            true);

        // This is the only peer-buffer tool registered with false, since it only reads the
        // McpListPeerBufferRequests snapshot.
        t.Add(
            new
            {
                name = "list_peer_buffer_requests",
                description = "PeerBufferRequest states: sent (with UI state text), received, and currently accepted (with the native target frames actually configured).",
                inputSchema = new { type = "object", properties = new { } },
            },
            _ => ListPeerBufferRequests(),
            false);
    }

    /// <summary>
    /// Succeeds only when the main window exists and its current page is an LSSS_Room. A null
    /// MainWindow or any other page throws an ArgumentException whose message starts with the
    /// calling tool's name.
    /// </summary>
    private static LSSS_Room RequirePeerBufferRoom(string tool)
    {
        return App.MainWindow?.CurrentPage is LSSS_Room room
            ? room
            : throw new ArgumentException(tool + " requires the Room page (join a room first).");
    }

    /// <summary>
    /// Arguments are parsed before RunOnUi, so a missing userName or maxBufferMs fails before the
    /// room is looked up. For example, {userName:"A", maxBufferMs:40} sends maxMs 40, autoTune
    /// true, and the session's underrun rate.
    /// </summary>
    private static object RequestPeerBuffer(JsonElement args)
    {
        var user = TryGetString(args, "userName")
            ?? throw new ArgumentException("userName is required.");
        var maxMs = TryGetDouble(args, "maxBufferMs")
            ?? throw new ArgumentException("maxBufferMs is required.");
        var autoTune = TryGetBool(args, "autoTune") ?? true;
        // The fallback rate is read from AppSetting at call time. It is not re-read inside the UI
        // lambda.
        var rate = TryGetDouble(args, "allowedUnderrunPerSec")
            ?? AppSetting.Instance.sessionSetting.autoTuneTargetUnderrunRate;
        return RunOnUi<object>(() =>
        {
            var room = RequirePeerBufferRoom("request_peer_buffer");
            // A false result from SendPeerBufferRequest becomes a "not connected" error. On
            // success the whole request list is returned, so the caller sees the new sent entry
            // and its state together.
            if (!room.SendPeerBufferRequest(user, maxMs, autoTune, rate))
                throw new ArgumentException($"member '{user}' is not connected.");
            return room.McpListPeerBufferRequests();
        });
    }

    private static object WithdrawPeerBufferRequest(JsonElement args)
    {
        var user = TryGetString(args, "userName")
            ?? throw new ArgumentException("userName is required.");
        return RunOnUi<object>(() =>
        {
            var room = RequirePeerBufferRoom("withdraw_peer_buffer_request");
            // A false from WithdrawPeerBufferRequest is not an error here. It comes back as
            // withdrawn=false next to the current state.
            return new { withdrawn = room.WithdrawPeerBufferRequest(user), state = room.McpListPeerBufferRequests() };
        });
    }

    private static object RespondPeerBufferRequest(JsonElement args)
    {
        // Checked first, so on a normal instance even a call with no arguments gets this message
        // rather than a missing-argument one.
        if (!StartupOptions.IsTestInstance)
            throw new ArgumentException("respond_peer_buffer_request is restricted to --test-instance.");
        var user = TryGetString(args, "userName")
            ?? throw new ArgumentException("userName is required.");
        var accept = TryGetBool(args, "accept")
            ?? throw new ArgumentException("accept is required.");
        // Session auto-accept is opt-in. An absent value counts as false, not as the member's
        // previous choice.
        var sessionAuto = TryGetBool(args, "sessionAutoAccept") ?? false;
        return RunOnUi<object>(() =>
        {
            var room = RequirePeerBufferRoom("respond_peer_buffer_request");
            // False means the room found no pending request from that user. The caller gets an
            // error instead of a state list.
            if (!room.McpRespondPeerBufferRequest(user, accept, sessionAuto))
                throw new ArgumentException($"no pending request from '{user}'.");
            return room.McpListPeerBufferRequests();
        });
    }

    private static object RevertPeerBufferRequest(JsonElement args)
    {
        var user = TryGetString(args, "userName")
            ?? throw new ArgumentException("userName is required.");
        return RunOnUi<object>(() =>
        {
            var room = RequirePeerBufferRoom("revert_peer_buffer_request");
            // Mirrors the withdraw handler: reverted=false is reported alongside the state instead
            // of throwing.
            return new { reverted = room.RevertAcceptedPeerBufferRequest(user), state = room.McpListPeerBufferRequests() };
        });
    }

    private static object OpenMemberAdjustWindow(JsonElement args)
    {
        if (!StartupOptions.IsTestInstance)
            throw new ArgumentException("open_member_adjust_window is restricted to --test-instance.");
        var user = TryGetString(args, "userName")
            ?? throw new ArgumentException("userName is required.");
        return RunOnUi<object>(() =>
        {
            // The room lookup and the window opening run in the same UI lambda. The result of
            // OpenPeerAdjustWindowForTest decides success.
            var ok = RequirePeerBufferRoom("open_member_adjust_window")
                .OpenPeerAdjustWindowForTest(user);
            // Because false throws, a returned object always has opened=true.
            if (!ok) throw new ArgumentException($"member '{user}' not found.");
            return new { opened = ok };
        });
    }

    private static object ListPeerBufferRequests()
    {
        // The room is resolved and read in one RunOnUi call, so the snapshot comes from the page
        // that was current at that moment.
        return RunOnUi<object>(() => RequirePeerBufferRoom("list_peer_buffer_requests").McpListPeerBufferRequests());
    }

    /// <summary>
    /// Registers export_playlist and import_playlist, both flagged true. Their schemas come from
    /// the two definition methods below.
    /// </summary>
    private static void RegisterPlaylistArchiveTools(ToolTable t)
    {
        t.Add(
            ExportPlaylistToolDefinition(),
            args => ExportPlaylist(args),
            true);
        t.Add(
            ImportPlaylistToolDefinition(),
            args => ImportPlaylist(args),
            true);
    }

    /// <summary>
    /// Only path is required. An absent playlist reaches CaptureExport as null.
    /// </summary>
    private static object ExportPlaylistToolDefinition() => new
    {
        name = "export_playlist",
        description = "Export a playlist, audio, guide and lyrics to an atomic zip. playlist is an id or name (default: current). Requires allowMutations.",
        inputSchema = new
        {
            type = "object",
            properties = new
            {
                path = new { type = "string" },
                playlist = new { type = "string" }
            },
            required = new[] { "path" }
        }
    };

    /// <summary>
    /// mode and lyrics are declared as enums here, and ImportPlaylist also checks them itself with
    /// exact, case-sensitive comparisons.
    /// </summary>
    private static object ImportPlaylistToolDefinition() => new
    {
        name = "import_playlist",
        description = "Import a playlist zip. overwrite targets the first playlist with the archive name; new creates one. lyrics: replace (backup originals) or keep. Requires allowMutations.",
        inputSchema = new
        {
            type = "object",
            properties = new
            {
                path = new { type = "string" },
                mode = new { type = "string", @enum = new[] { "overwrite", "new" } },
                name = new { type = "string" },
                audio_folder = new { type = "string" },
                lyrics = new { type = "string", @enum = new[] { "replace", "keep" } }
            },
            required = new[] { "path", "mode", "lyrics" }
        }
    };

    /// <summary>
    /// Runs in four steps: it captures on the UI side, builds and writes the zip on a worker,
    /// reports the file, and then records the export folder in the settings. The Enter scope is
    /// disposed only when the method returns, so it covers the final settings save too.
    /// </summary>
    private static object ExportPlaylist(JsonElement args)
    {
        using var _ = PlaylistArchiveService.Enter();
        string path = RequireString(args, "path");
        var captured = RunOnUi(() =>
        {
            // Runs before CaptureExport in the same UI lambda, so the capture sees whatever the
            // current player prepares. It is skipped when no player exists.
            LSSS_Player.Current?.PrepareArchiveCommit();
            return PlaylistArchiveService.CaptureExport(TryGetString(args, "playlist"));
        });
        // GetAwaiter().GetResult() blocks the calling thread until the worker finishes and
        // rethrows the worker's own exception rather than an AggregateException.
        var result = PlaylistArchive.RunWorker(() =>
        {
            var plan = PlaylistArchiveService.BuildExportPlan(captured);
            // No cancellation token is supplied, so the export runs to completion or failure. The
            // warnings it returns are passed through unchanged.
            var warnings = PlaylistArchiveService.ExportTo(plan, path, null, CancellationToken.None);
            // Both the reported path and the byte count are resolved against the process's current
            // directory after ExportTo has returned. For example, a relative "out.zip" is reported
            // as the full path of that file.
            return new
            {
                path = Path.GetFullPath(path),
                playlist = plan.Manifest.Name,
                entries = plan.Manifest.Entries.Count,
                bytes = new FileInfo(path).Length,
                warnings
            };
        }).GetAwaiter().GetResult();
        // Runs only after the worker succeeded, because any exception above leaves the method
        // first. The lambda returns true only to give RunOnUi a value.
        RunOnUi(() =>
        {
            // When the settings failed to load, the folder is not remembered and nothing is saved.
            if (!AppSetting.LastLoadFailed)
            {
                // GetDirectoryName returns null for a root path, which is stored as an empty
                // string.
                AppSetting.Instance.playListSetting.lastExportFolder =
                    System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)) ?? "";
                AppSetting.Instance.Save();
            }
            return true;
        });
        return result;
    }

    /// <summary>
    /// Alternates UI and worker steps: it creates a context on the UI side, reads the preview on a
    /// worker, picks the target on the UI side, extracts on a worker, and commits on the UI side.
    /// All of this happens inside one Enter scope.
    /// </summary>
    private static object ImportPlaylist(JsonElement args)
    {
        using var _ = PlaylistArchiveService.Enter();
        string path = RequireString(args, "path");
        string mode = RequireString(args, "mode");
        string lyrics = RequireString(args, "lyrics");
        // Only the exact lowercase values pass. For example, "Overwrite" fails here even though it
        // means the same mode.
        if (mode is not ("overwrite" or "new")) throw new ArgumentException("mode must be overwrite or new");
        if (lyrics is not ("replace" or "keep")) throw new ArgumentException("lyrics must be replace or keep");
        var context = RunOnUi(() =>
        {
            // A read-only store stops the import before the archive is opened. This throws
            // InvalidOperationException with a Japanese message rather than ArgumentException.
            if (PlaylistStore.Instance.IsReadOnly)
                throw new InvalidOperationException("設定を読み込めなかったため、取り込めません");
            // This context is used only for reading the preview. A second context, tied to the
            // chosen target, is created during selection.
            return PlaylistArchiveService.CreateContext(null);
        });
        // The preview supplies the manifest name that the overwrite lookup and the default name
        // depend on.
        var preview = PlaylistArchive.RunWorker(() => PlaylistArchive.ReadPreview(path, context)).GetAwaiter().GetResult();
        var selection = RunOnUi(() =>
        {
            var store = PlaylistStore.Instance;
            // In overwrite mode the first playlist with the archive's name is taken. Other
            // playlists with the same name are left alone.
            Playlist? target = mode == "overwrite"
                ? store.FindByName(preview.Manifest.Name).FirstOrDefault()
                : null;
            // Overwrite with no name match is rejected, with a message pointing to mode=new. The
            // import never falls back to creating a playlist.
            if (mode == "overwrite" && target == null)
                throw new ArgumentException("同じ名前のプレイリストがありません。mode=new を指定してください");
            // The check runs with the target id, which is null for new. It runs again inside
            // BeginCommit just before the extracted files are committed.
            PlaylistArchiveService.RequireImport(target?.Id);
            // An explicit name wins over the uniquified archive name, and either one is
            // normalized. For example, with no name argument and an archive called "Live",
            // UniquifyName("Live") is normalized and used.
            string name = PlaylistArchive.NormalizeTitle(
                TryGetString(args, "name") ?? store.UniquifyName(preview.Manifest.Name));
            // In overwrite mode the target keeps its own name, so a name argument has no effect
            // there.
            if (target != null) name = target.name;
            // Checked after normalization, so a name that normalizes to nothing is also rejected.
            if (name.Length == 0) throw new ArgumentException("名前が空です");
            // The default folder is derived from the final name, so in overwrite mode it follows
            // the target's name and not the archive's.
            string folder = TryGetString(args, "audio_folder")
                ?? PlaylistArchiveService.DefaultAudioFolder(name);
            // The tuple bundles everything the worker and commit steps need. The context is
            // recreated here with the target, unlike the null-target context used for the preview.
            return (Id: target?.Id, name, folder, context: PlaylistArchiveService.CreateContext(target));
        });
        // Extraction runs on a worker. Its BeginCommit callback returns to the UI side and repeats
        // RequireImport for the selected id before committing.
        var imported = PlaylistArchive.RunWorker(() => PlaylistArchive.Extract(preview, new PlaylistArchiveImportOptions
        {
            AudioFolder = selection.folder,
            ReplaceLyrics = lyrics == "replace",
            BeginCommit = () => RunOnUi(() => { PlaylistArchiveService.RequireImport(selection.Id); return true; })
        }, selection.context)).GetAwaiter().GetResult();
        // Commit runs on the UI side with the name, id and folder fixed during selection, not
        // recomputed from the arguments.
        var playlist = RunOnUi(() =>
            PlaylistArchiveService.Commit(imported, selection.name, selection.Id, selection.folder), 30000);
        // The result combines the committed playlist's id, name and song count with the extraction
        // counters and warnings from the worker step.
        return new
        {
            playlist = playlist.Id,
            name = playlist.name,
            songs = playlist.songs.Count,
            extracted_audio = imported.ExtractedAudio,
            reused_audio = imported.ReusedAudio,
            lyrics_written = imported.WrittenLyrics,
            duplicates_skipped = imported.SkippedDuplicates,
            warnings = imported.Warnings
        };
    }
    /// <summary>
    /// Adds four plugin tools. get_plugin_insert and scan_plugins are flagged false, and
    /// set_plugin_insert and show_plugin_editor are flagged true.
    /// </summary>
    private static void RegisterPluginInsertTools(ToolTable t)
    {
        t.Add(
            new
            {
                name = "get_plugin_insert",
                description = "Third-party VST3 plugins inserted on the own mic (effect window > VST; after the voice changer, before every branch: send / monitor / broadcast / recording) or on an output (output Fx > VST: monitor = after the monitor master strip, send = after the send master strip, broadcast = after the broadcast master strip). Returns the settings (slots, bypass, failPolicy 0 = pass the dry input / 1 = silence when the plugin process is down or late) and the native status (host process running, total latency samples/ms, plugin processing time in the host, blocks that timed out, host restarts, per-slot loaded/error/latency/editor). Native audio path only. State chunks are never returned.",
                inputSchema = new
                {
                    type = "object",
                    properties = new { point = new { type = "string", description = "Insert point: mic (default) | monitor (what you hear, output Fx) | send (what peers get, output Fx) | broadcast (broadcast/recording, output Fx)." } },
                },
            },
            args => GetPluginInsert(args),
            false);
        // Every property is optional. SetPluginInsert applies whichever ones are present, in a
        // fixed order.
        t.Add(
            new
            {
                name = "set_plugin_insert",
                description = "Change the mic VST insert like the effect window does: enabled, failPolicy (0 = dry / 1 = silence), add a plugin from the scan cache (scan_plugins), remove / move / bypass a slot. Loading runs in the background (a few seconds); poll get_plugin_insert. Saved to the settings file. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        point = new { type = "string", description = "Insert point: mic (default) | monitor (what you hear, output Fx) | send (what peers get, output Fx) | broadcast (broadcast/recording, output Fx)." },
                        enabled = new { type = "boolean", description = "Optional." },
                        failPolicy = new { type = "integer", description = "0 = pass the dry input, 1 = silence. Optional." },
                        addModulePath = new { type = "string", description = "Add: .vst3 path as listed by scan_plugins. Needs addClassId." },
                        addClassId = new { type = "string", description = "Add: 32-hex class id as listed by scan_plugins." },
                        removeSlot = new { type = "integer", description = "Remove the slot at this index. Optional." },
                        moveSlot = new { type = "integer", description = "Move this slot... Optional (with moveTo)." },
                        moveTo = new { type = "integer", description = "...to this index." },
                        bypassSlot = new { type = "integer", description = "Slot index to bypass / unbypass. Optional (with bypass)." },
                        bypass = new { type = "boolean", description = "true = bypass bypassSlot." },
                    },
                },
            },
            args => SetPluginInsert(args),
            true);
        // ScanPlugins reads run, force, filter and extraFolder. set_plugin_insert accepts only
        // plugins that are in the scan cache this tool fills.
        t.Add(
            new
            {
                name = "scan_plugins",
                description = "List installed VST3 plugins (C:\\Program Files\\Common Files\\VST3). Each module is opened in a separate CalletroVstHost.exe --scan process (15 s timeout; crashing / hanging modules are reported with an error and skipped). Results are cached by path + timestamp; force = true rescans all. Without run = true only the cache is returned.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        run = new { type = "boolean", description = "true = scan now (may take tens of seconds)." },
                        force = new { type = "boolean", description = "true = ignore the cache." },
                        filter = new { type = "string", description = "Only classes whose name or vendor contains this." },
                        extraFolder = new { type = "string", description = "An extra folder to search besides the standard VST3 folder (e.g. a test build). Optional." },
                    },
                },
            },
            args => ScanPlugins(args),
            false);
        // slot and show are required here, while point defaults to mic through PluginPointArg.
        t.Add(
            new
            {
                name = "show_plugin_editor",
                description = "Open (show = true) or close the editor window of a mic VST slot. The window belongs to CalletroVstHost.exe and is owned by the main window. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        point = new { type = "string", description = "Insert point: mic (default) | monitor (what you hear, output Fx) | send (what peers get, output Fx) | broadcast (broadcast/recording, output Fx)." },
                        slot = new { type = "integer", description = "Slot index." },
                        show = new { type = "boolean", description = "true = open, false = close." },
                    },
                    required = new[] { "slot", "show" }
                },
            },
            args => ShowPluginEditor(args),
            true);
    }

    /// <summary>
    /// Maps the point string to an index: absent, empty or "mic" gives 0, and monitor, send and
    /// broadcast give 1, 2 and 3. The match is case-sensitive, so "Mic" throws.
    /// </summary>
    private static int PluginPointArg(JsonElement args)
    {
        return TryGetString(args, "point") switch
        {
            null or "" or "mic" => 0,
            "monitor" => 1,
            "send" => 2,
            "broadcast" => 3,
            _ => throw new ArgumentException("point must be mic, monitor, send or broadcast"),
        };
    }

    /// <summary>
    /// Combines the saved settings for a point with the live status from
    /// PluginInsertService.For(point). hostReady carries TryGetStatus's result, and status is null
    /// when no status object came back.
    /// </summary>
    private static object PluginInsertResult(int point)
    {
        var s = PluginInsertService.SettingOf(AppSetting.Instance.sessionSetting, point);
        var point0 = PluginInsertService.For(point);
        // st and slots both come from this one call, so the status block and the per-slot list
        // describe the same moment.
        var hasStatus = point0.TryGetStatus(out var st, out var slots);
        return new
        {
            point = PluginInsertService.PointKey(point),
            settings = new
            {
                enabled = s.enabled,
                failPolicy = s.failPolicy,
                slots = s.slots.Select((x, i) => new
                {
                    index = i,
                    name = x.name,
                    vendor = x.vendor,
                    category = x.category,
                    modulePath = x.modulePath,
                    classId = x.classId,
                    bypass = x.bypass,
                }).ToArray(),
            },
            hostReady = hasStatus,
            loading = point0.Loading,
            lastLoadResult = point0.LastLoadResult,
            status = st is null ? null : new
            {
                enabled = st.Enabled,
                failPolicy = st.FailPolicy,
                hostRunning = st.HostRunning,
                chainReady = st.ChainReady,
                gaveUp = st.GaveUp,
                latencySamples = st.LatencySamples,
                latencyMs = PluginInsertPolicy.SamplesToMs(st.LatencySamples),
                latencySeverity = PluginInsertPolicy.ClassifyLatency(st.LatencySamples).ToString(),
                restarts = st.Restarts,
                lastExitCode = $"0x{st.LastExitCode:X8}",
                editorOpenMask = st.EditorOpenMask,
                mxcsrRestored = st.MxcsrRestored,
                failedBlocks = st.FailedBlocks,
                stalled = st.Stalled,
                processedBlocks = st.ProcessedBlocks,
                timeouts = st.Timeouts,
                stalls = st.Stalls,
                notReadyBlocks = st.NotReadyBlocks,
                maxWaitUs = st.MaxWaitNs / 1000.0,
                lastWaitUs = st.LastWaitNs / 1000.0,
                hostLastProcessUs = st.HostLastProcessNs / 1000.0,
                hostMaxProcessUs = st.HostMaxProcessNs / 1000.0,
                lastError = st.LastError,
            },
            slots = slots.Select((x, i) => x is null ? null : new
            {
                index = i,
                name = x.Name,
                loaded = x.Loaded,
                error = x.Error,
                bypass = x.Bypass,
                latencySamples = x.LatencySamples,
                hasEditor = x.HasEditor,
                editorOpen = x.EditorOpen,
            }).ToArray(),
        };
    }

    /// <summary>
    /// The point is parsed first, so an invalid point throws before any status is read.
    /// </summary>
    private static object GetPluginInsert(JsonElement args) => PluginInsertResult(PluginPointArg(args));

    /// <summary>
    /// Applies the changes in this order: enabled, failPolicy, add, remove, move, bypass. Later
    /// indices refer to the list after earlier steps. For example, with [A,B], adding C gives
    /// [A,B,C], removeSlot 0 gives [B,C], and then moveSlot 1 with moveTo 0 gives [C,B].
    /// </summary>
    private static object SetPluginInsert(JsonElement args)
    {
        int point = PluginPointArg(args);
        bool? enabled = TryGetBool(args, "enabled");
        int? failPolicy = TryGetInt(args, "failPolicy");
        string? addPath = TryGetString(args, "addModulePath");
        string? addId = TryGetString(args, "addClassId");
        int? removeSlot = TryGetInt(args, "removeSlot");
        int? moveSlot = TryGetInt(args, "moveSlot");
        int? moveTo = TryGetInt(args, "moveTo");
        int? bypassSlot = TryGetInt(args, "bypassSlot");
        bool? bypass = TryGetBool(args, "bypass");

        // Validated before the UI step, so an out-of-range policy such as 2 changes nothing.
        if (failPolicy is { } fp1 && fp1 != 0 && fp1 != 1)
            throw new ArgumentException("failPolicy must be 0 or 1");
        // Resolve the add entry before touching UI state: BOT must not load an
        // arbitrary DLL path the cache has not scanned.
        Vst3Scanner.Entry? add = null;
        // Giving either field starts the lookup, and both must match the same cached entry,
        // ignoring case. A path with no class id fails unless some entry also has no class id.
        if (addPath != null || addId != null)
        {
            add = Vst3Scanner.CachedEntries().FirstOrDefault(e =>
                string.Equals(e.ModulePath, addPath, StringComparison.OrdinalIgnoreCase)
                && string.Equals(e.ClassId, addId, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("addModulePath + addClassId must match an entry of scan_plugins");
        }
        return RunOnUi<object>(() =>
        {
            // All edits below go through this one setting object for the point, and it is saved
            // once after every step has run.
            var s = PluginInsertService.SettingOf(AppSetting.Instance.sessionSetting, point);
            var stale = new List<string>();
            // An absent enabled or failPolicy leaves the stored value as it is.
            if (enabled is { } en1) s.enabled = en1;
            if (failPolicy is { } fp2) s.failPolicy = fp2;
            if (add != null)
            {
                // Checked before adding, so a chain that already has 8 slots rejects the add.
                if (s.slots.Count >= 8) throw new ArgumentException("8 slots at most");
                // Each added slot gets a fresh state file name, so two copies of the same plugin
                // do not share a state file.
                s.slots.Add(new AppSetting.SessionSetting.PluginSlotSetting
                {
                    modulePath = add.ModulePath,
                    classId = add.ClassId,
                    name = add.Name,
                    vendor = add.Vendor,
                    category = add.Category,
                    stateFile = PluginInsertService.NewStateFileName(),
                });
                // First plugin auto-enables unless the caller said otherwise.
                if (enabled == null && s.slots.Count == 1) s.enabled = true;
            }
            if (removeSlot is { } rm)
            {
                // The index is checked against the list as it stands after any add in the same
                // call.
                if (rm < 0 || rm >= s.slots.Count) throw new ArgumentException("removeSlot out of range");
                // The state file name is kept so the file can be deleted only after the new
                // settings have been saved and pushed.
                stale.Add(s.slots[rm].stateFile);
                s.slots.RemoveAt(rm);
            }
            // Moves only when both moveSlot and moveTo are given. With only one of them the move
            // is skipped silently.
            if (moveSlot is { } mf && moveTo is { } mt)
            {
                // moveTo is checked against the current count, so it can never be one past the
                // end.
                if (mf < 0 || mf >= s.slots.Count || mt < 0 || mt >= s.slots.Count)
                    throw new ArgumentException("moveSlot / moveTo out of range");
                var slot = s.slots[mf];
                // Removal happens before insertion, so moveTo is the final position. With [A,B,C],
                // moving 0 to 2 goes through [B,C] and ends as [B,C,A].
                s.slots.RemoveAt(mf);
                s.slots.Insert(mt, slot);
            }
            // Like move, bypass needs both values, and bypass:false unbypasses the slot.
            if (bypassSlot is { } bs && bypass is { } bp)
            {
                if (bs < 0 || bs >= s.slots.Count) throw new ArgumentException("bypassSlot out of range");
                s.slots[bs].bypass = bp;
            }
            // A failed save is ignored, and the native push and the result still go ahead.
            try { AppSetting.Instance.Save(); } catch { }
            // The push follows the save, so the native side gets the settings as edited in this
            // call.
            AsioManager.TryPushNativeSettings();
            // A removed slot's state file is worthless now; drop it so state dirs
            // don't leak garbage.
            foreach (var f in stale) PluginInsertService.For(point).DeleteStateFile(f, s);
            // The status is read right after the push. Because loading runs in the background,
            // callers poll get_plugin_insert to see slots become loaded.
            return PluginInsertResult(point);
        });
    }

}
