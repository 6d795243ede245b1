/*
 * Registers and implements diagnostic tools for the app's tool table: UI tools that show toasts
 * and read or drive the world status, avatar overlay and Room-page layout; a probe that measures
 * whether closed windows get garbage-collected; and tools that list, pin and open top-level
 * windows. Each Register method adds anonymous-object entries (name, description, JSON input
 * schema) paired with a handler lambda, and marks state-changing ones with mutation: true.
 * Handlers read arguments from a JsonElement through the TryGet helpers, mostly do their window
 * and page work inside RunOnUi, and return anonymous objects as results. Argument errors are
 * reported by throwing ArgumentException or InvalidOperationException. The window-leak probe
 * shares a set of probe-window identity hashes and two counters with the sender-check handlers.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace PribeZa.Mcp;

public static partial class McpTools
{
    /// <summary>
    /// Adds the toast, world-status, avatar-overlay and Room-layout tools; the read-only entries
    /// take `_` and ignore their arguments.
    /// </summary>
    private static void RegisterUiTools(ToolTable t)
    {
        // mutation: true marks the entries whose descriptions say they require allowMutations.
        t.Add(new
            {
                name = "show_toast",
                description = "Show a non-blocking toast notification (the shared in-app notice). For checking how a notice looks without reproducing the failure. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        message = new { type = "string" },
                        level = new { type = "string", description = "info (default) / warning / error / success." },
                        durationMs = new { type = "integer", description = "1200-20000 (default 4200)." },
                        actionLabel = new { type = "string", description = "Optional. Adds an action button (like the undo toast). Pressing it only logs and closes the toast." },
                    },
                    required = new[] { "message" },
                },
            },
            args => ShowToast(args), mutation: true);
        // Read-only, so it has no mutation flag and an empty properties schema.
        t.Add(new
            {
                name = "get_world_status",
                description = "World window state: world id, controller/owner role, cloud save state and why saving is blocked.",
                inputSchema = new { type = "object", properties = new { } },
            },
            _ => GetWorldStatus());
        t.Add(new
            {
                name = "get_avatar_overlay",
                description = "Get the avatar overlay state (Doc/avatar_overlay_spec_2026-08.md): enabled flag, display options, and per-member entries (figure URL, window rect, envelope/speaking/offset, playout delay, whether the level falls back to received audio because the peer sends no MicLevel).",
                inputSchema = new { type = "object", properties = new { } },
            },
            _ => GetAvatarOverlay());
        // Every property is optional, so callers can change one setting without touching the
        // others.
        t.Add(new
            {
                name = "set_avatar_overlay",
                description = "Control the avatar overlay from outside (mirrors Tools > Avatar display and the account-tab toggles). testMicLevel (0..1, or null to clear) substitutes the local mic peak for both the own avatar and the MicLevel packets sent to peers — for TestPump instances without a microphone. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        enabled = new { type = "boolean", description = "Optional. Show (true) or hide (false) all avatar windows. Requires the Room page." },
                        dimWhenSilent = new { type = "boolean", description = "Optional. Dim avatars while not speaking." },
                        showNameLabel = new { type = "boolean", description = "Optional. Show the member name under each avatar." },
                        testMicLevel = new { type = "number", description = "Optional. Fake local mic peak 0..1 (null clears). Applies to own avatar and outgoing MicLevel packets." },
                    },
                },
            },
            args => SetAvatarOverlay(args), mutation: true);
        t.Add(new
            {
                name = "get_room_layout",
                description = "Capture current Room-page element rectangles for automated responsive-layout checks.",
                inputSchema = new { type = "object", properties = new { } },
            },
            _ => GetRoomLayout());
        // The four size and mode fields are required in the schema and are also checked again in
        // the handler.
        t.Add(new
            {
                name = "set_room_layout_test",
                description = "Resize the main window and set member-card Fx/separate-volume display modes for an isolated automated-test instance. Optional badgeTest: 'all' forces every avatar badge on every card (owner / interface ASIO-WASAPI-VST cycling / IPv6 / BGM / mute / Wi-Fi) plus the song-transfer badge and the local-copy BGM notice above the volume meter (BGM follow §15.8.4) to check the 2-row wrap; 'interface' forces only the interface badge; 'off' returns to the real state. Optional bgmVolumeTest: true shows the 'BGM音量' section (BGM volume fader + meter + 'ボイスに連動' checkbox, BGM follow §15.8.6) under every peer card even without a real separate-stream follow (fixed test meter levels), false returns to the real state; the member list then grows only those cards (MemberWrapPanel). Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        width = new { type = "integer" },
                        height = new { type = "integer" },
                        individualFx = new { type = "boolean" },
                        separateVolume = new { type = "boolean" },
                        badgeTest = new { type = "string", @enum = new[] { "off", "all", "interface" } },
                        bgmVolumeTest = new { type = "boolean" },
                    },
                    required = new[] { "width", "height", "individualFx", "separateVolume" },
                },
            },
            args => SetRoomLayoutTest(args), mutation: true);
    }

    /// <summary>
    /// Validates the message, maps the level name, then shows either a plain toast or one with an
    /// action button, and echoes back the values it used.
    /// </summary>
    private static object ShowToast(JsonElement args)
    {
        // A missing message becomes "" so a missing message and a blank one fail the same
        // whitespace check below.
        var message = TryGetString(args, "message") ?? "";
        if (string.IsNullOrWhiteSpace(message)) throw new ArgumentException("message is required.");
        // Matching is case-insensitive and accepts the aliases "warn" and "ok"; any other text,
        // including typos, falls back to Info, e.g. "OK" becomes Success and "notice" becomes
        // Info.
        var level = (TryGetString(args, "level") ?? "info").ToLowerInvariant() switch
        {
            "error" => ToastLevel.Error,
            "warning" or "warn" => ToastLevel.Warning,
            "success" or "ok" => ToastLevel.Success,
            _ => ToastLevel.Info,
        };
        // Only the default of 4200 is applied here; the value is passed to Toast as given, without
        // any range check in this method.
        var durationMs = TryGetInt(args, "durationMs") ?? 4200;
        var actionLabel = TryGetString(args, "actionLabel");
        // A whitespace-only label counts as absent, so the toast is shown without a button.
        if (!string.IsNullOrWhiteSpace(actionLabel))
        {
            // The button callback only writes a log entry.
            Toast.ShowWithAction(message, actionLabel!, () => AppLog.Info("Toast", "show_toast action pressed: " + actionLabel), level, null, durationMs);
        }
        else
        {
            Toast.Show(message, level, null, durationMs);
        }
        // The level is reported in its normalized form, so an input of "warn" comes back as
        // "warning".
        return new { ok = true, level = level.ToString().ToLowerInvariant(), durationMs, actionLabel };
    }

    /// <summary>
    /// A null status is replaced by { open = false } so the caller always gets an object.
    /// </summary>
    private static object GetWorldStatus()
        => WorldController.Instance.CaptureWorldStatus() ?? new { open = false };

    private static object GetAvatarOverlay()
        => RunOnUi(() => AvatarOverlayController.Instance.GetSnapshot());

    /// <summary>
    /// Parses every argument before entering RunOnUi, applies only the settings that were supplied,
    /// and returns the overlay snapshot taken after the changes.
    /// </summary>
    private static object SetAvatarOverlay(JsonElement args)
    {
        // Presence is checked separately from value so that an explicit testMicLevel: null clears
        // the override, while leaving the key out keeps the current override. A non-object
        // argument counts as absent.
        var hasTestLevel = args.ValueKind == JsonValueKind.Object && args.TryGetProperty("testMicLevel", out _);
        var enabled = TryGetBool(args, "enabled");
        var dim = TryGetBool(args, "dimWhenSilent");
        var label = TryGetBool(args, "showNameLabel");
        // When the key is present but does not yield a double, testLevel stays null and the
        // override below is cleared.
        double? testLevel = hasTestLevel ? TryGetDouble(args, "testMicLevel") : null;
        return RunOnUi(() =>
        {
            if (enabled.HasValue) AvatarOverlayController.Instance.SetEnabled(enabled.Value);
            if (dim.HasValue) AvatarOverlayController.Instance.SetDimWhenSilent(dim.Value);
            if (label.HasValue) AvatarOverlayController.Instance.SetShowNameLabel(label.Value);
            // The override is static on AvatarOverlayController, not on Instance, and is narrowed
            // from double to float.
            if (hasTestLevel) AvatarOverlayController.TestMicLevelOverride = (float?)testLevel;
            return AvatarOverlayController.Instance.GetSnapshot();
        });
    }

    /// <summary>
    /// Fails with ArgumentException unless the main window's current page is the Room page.
    /// </summary>
    private static object GetRoomLayout()
        => RunOnUi<object>(() =>
        {
            // A null MainWindow also fails this pattern test, so the null case gets the same
            // error.
            if (App.MainWindow?.CurrentPage is not LSSS_Room room) throw new ArgumentException("get_room_layout requires Room page.");
            return room.CaptureAutomatedLayoutSnapshot();
        }, 5000);

    /// <summary>
    /// The guards run in a fixed order: test instance first, then Room page, then required
    /// arguments. This means the first failing precondition decides which error the caller sees.
    /// </summary>
    private static object SetRoomLayoutTest(JsonElement args)
        => RunOnUi<object>(() =>
        {
            if (!StartupOptions.IsTestInstance) throw new ArgumentException("set_room_layout_test is restricted to --test-instance.");
            if (App.MainWindow?.CurrentPage is not LSSS_Room room) throw new ArgumentException("set_room_layout_test requires Room page.");
            // TryGetInt returning null, for a missing or non-integer value, turns into a
            // required-argument error.
            var width = TryGetInt(args, "width") ?? throw new ArgumentException("width is required.");
            var height = TryGetInt(args, "height") ?? throw new ArgumentException("height is required.");
            var individualFx = TryGetBool(args, "individualFx") ?? throw new ArgumentException("individualFx is required.");
            var separateVolume = TryGetBool(args, "separateVolume") ?? throw new ArgumentException("separateVolume is required.");
            // The window is resized before the layout modes are applied, so the card modes take
            // effect at the new size.
            App.MainWindow.ResizeForAutomatedTest(width, height);
            room.ApplyAutomatedLayoutTestMode(individualFx, separateVolume);
            var badgeTest = TryGetString(args, "badgeTest");
            // A missing badgeTest leaves the badge test state unchanged; any supplied string is
            // passed on without checking it against the schema enum here.
            if (badgeTest != null) room.SetBadgeLayoutTest(badgeTest);
            var bgmVolumeTest = TryGetBool(args, "bgmVolumeTest");
            // An omitted or non-boolean bgmVolumeTest leaves the BGM volume test state as it is.
            if (bgmVolumeTest is bool bv) room.SetBgmVolumeLayoutTest(bv);
            // bgmVolumeTest is read back from the room, so the result shows the state actually in
            // effect even when the argument was omitted.
            return new { ok = true, width, height, individualFx, separateVolume, badgeTest, bgmVolumeTest = room.BgmVolumeLayoutTest };
        }, 5000);

    /// <summary>
    /// Adds the single window-leak probe tool.
    /// </summary>
    private static void RegisterWindowLeakProbeTools(ToolTable t)
    {
        t.Add(new
            {
                name = "probe_window_leak",
                description = "Open windows, close them, force GC and report how many survive (Doc/window_leak_gen2_2026-10.md). Either window (credits|setting|debug|toast|world_item_settings: the real window classes; world_item_settings places clocks in the open world and pins each settings window) or attach (bare windows with a comma list of none|group|theme|titlebar|pointer|pin|placement|closed-lambda|activated-lambda|sizechanged-lambda|content-lambda|closed-sender|activated-sender|appwindow-closing|hook-closed|hook-activated|hook-sizechanged). Restricted to --test-instance. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        window = new { type = "string" },
                        attach = new { type = "string" },
                        count = new { type = "number", description = "Windows to open (default 3, max 20)." },
                        clearContentOnClose = new { type = "boolean", description = "Set Content = null in Closed (without capturing the window)." },
                    },
                },
            },
            args => ProbeWindowLeak(args), mutation: true);
    }

    /// <summary>
    /// Opens count windows, closes them, then samples six times how many are still alive after
    /// forced collections, and reports those counts along with the sender-check counters.
    /// </summary>
    private static object ProbeWindowLeak(JsonElement args)
    {
        // The test-instance guard runs before any argument is read.
        if (!StartupOptions.IsTestInstance) throw new ArgumentException("probe_window_leak is restricted to --test-instance.");
        var attach = TryGetString(args, "attach") ?? "none";
        // The count is clamped into 1..20: 50 becomes 20, 0 or a negative value becomes 1, and a
        // missing value becomes 3.
        var count = Math.Clamp(TryGetInt(args, "count") ?? 3, 1, 20);
        var clearContent = TryGetBool(args, "clearContentOnClose") ?? false;
        // "group, theme" splits into ["group", "theme"]; empty entries from stray commas are
        // dropped and whitespace is trimmed.
        var steps = attach.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // When window is given it takes precedence and the attach steps are ignored.
        var real = TryGetString(args, "window");

        // Only WeakReferences leave this lambda, so the probe itself does not keep the windows
        // alive; any survivor is held by something else.
        var weak = RunOnUi(() =>
        {
            var refs = new List<WeakReference>();
            for (var i = 0; i < count; ++i)
                refs.Add(new WeakReference(real == null ? CreateProbeWindow(steps, clearContent) : CreateRealWindow(real)));
            return refs;
        }, timeoutMs: 15000);
        // Waits before closing so that work queued by opening the windows runs while they are
        // still open.
        Thread.Sleep(800); // let activation fixes and queued events run
        // Closes the windows through the weak targets; a window that has already been collected is
        // null and is skipped.
        RunOnUi(() => { foreach (var r in weak) (r.Target as Window)?.Close(); return 0; }, timeoutMs: 15000);
        var series = new int[6];
        // Sample i is taken after (i + 1) × 300 ms, so the six samples span about 0.3 to 1.8 s
        // after the close.
        for (var i = 0; i < series.Length; ++i)
        {
            Thread.Sleep(300);
            // The collect, wait for finalizers and collect sequence also reclaims objects that
            // only become unreachable once finalizers have run.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            series[i] = weak.Count(r => r.IsAlive);
        }
        // survived is the last sample; the full series shows whether survivors are being released
        // late or not at all.
        return new
        {
            window = real,
            attach = real == null ? attach : null,
            count,
            clearContentOnClose = clearContent,
            survived = series[^1],
            seriesAfterClosePlus0_5s = series,
            closedSenderMatched = Volatile.Read(ref probeSenderMatched),
            closedSenderOther = Volatile.Read(ref probeSenderOther),
        };
    }

    /// <summary>
    /// Builds a bare window with a small panel, adds each requested attachment or handler, records
    /// its identity, and activates it.
    /// </summary>
    private static Window CreateProbeWindow(string[] steps, bool clearContent)
    {
        var w = new Window { Title = "[TEST] window leak probe" };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "window leak probe" });
        panel.Children.Add(new Button { Content = "button" });
        w.Content = panel;
        // Steps are applied in the given order. The *-lambda and hook-* steps register handlers
        // whose closures capture w, so the window references itself through its own events. The
        // *-sender steps use the sender instead of capturing w.
        foreach (var step in steps)
        {
            switch (step)
            {
                case "none": break;
                case "group": WindowGroup.Register(w); break;
                case "theme": AppTheme.Attach(w); break;
                case "titlebar": WindowTitleBar.Attach(w); break;
                case "pointer": PointerJumpProbe.Attach(w); break;
                case "pin": WindowPin.Attach(w); break;
                case "placement": new AppSetting.WindowPlacement().AttachTo(w, 320, 200, false); break;
                case "closed-lambda": w.Closed += (_, _) => GC.KeepAlive(w); break;
                case "activated-lambda": w.Activated += (_, _) => GC.KeepAlive(w); break;
                case "sizechanged-lambda": w.SizeChanged += (_, _) => GC.KeepAlive(w); break;
                case "content-lambda": panel.Loaded += (_, _) => GC.KeepAlive(w); break;
                case "closed-sender": w.Closed += (s, _) => NoteProbeSender(s); break;
                case "activated-sender": w.Activated += (s, _) => NoteProbeSender(s); break;
                case "appwindow-closing": w.AppWindow.Closing += (_, _) => GC.KeepAlive(w); break;
                case "hook-closed": WindowEventHooks.AddClosed(w, (_, _) => GC.KeepAlive(w)); break;
                case "hook-activated": WindowEventHooks.AddActivated(w, (_, _) => GC.KeepAlive(w)); break;
                case "hook-sizechanged": WindowEventHooks.AddSizeChanged(w, (_, _) => GC.KeepAlive(w)); break;
                // An unknown step throws partway through, after the window has been created but
                // before it is recorded or activated.
                default: throw new ArgumentException("unknown attach step '" + step + "'.");
            }
        }
        // The handler is static and uses the sender, so clearing Content does not capture the
        // window.
        if (clearContent) w.Closed += static (sender, _) => { if (sender is Window wnd) wnd.Content = null; };

        // Stores the identity hash, not an overridable GetHashCode, so that NoteProbeSender can
        // recognise these windows without holding references to them. The lock guards against
        // concurrent access by NoteProbeSender.
        lock (probeWindowIds) probeWindowIds.Add(RuntimeHelpers.GetHashCode(w));
        w.Activate();
        return w;
    }

    /// <summary>The real window classes, for reproductions that need the actual per-window machinery.</summary>
    private static Window CreateRealWindow(string kind)
    {
        Window w;
        switch (kind)
        {
            case "credits": w = new LSSS_Credits(); break;
            case "debug": w = new LSSS_Debug(); break;
            // Only one settings window is allowed, so an open one (Instance not null) is an error
            // and is not reused.
            case "setting":
                if (LSSS_Setting.Instance != null) throw new InvalidOperationException("close the open settings window first.");
                w = new LSSS_Setting();
                break;
            // Created as persistent with a duration of 0 and not activated below, so showing it is
            // left to the toast itself.
            case "toast":
                var toast = ToastWindow.Create("window leak probe", ToastLevel.Info, null, 0, persistent: true);
                if (toast == null) throw new InvalidOperationException("toast was not created.");
                w = toast;
                break;
            // Adds a clock item to the open world and opens its settings window, then pins that
            // window and returns early, skipping the Activate at the end.
            case "world_item_settings":
                var itemId = WorldController.Instance.AddItemForTest(WorldItemKind.Clock);
                // A false result is reported as an error; the message suggests broadcast mode as a
                // possible cause.
                if (!WorldController.Instance.OpenItemSettingsForTest(itemId))
                    throw new InvalidOperationException("the item settings window did not open (broadcast mode?).");
                w = WorldController.Instance.WindowForTest.ItemSettingsWindowObjectForTest(itemId)
                    ?? throw new InvalidOperationException("the item settings window is missing.");
                WindowPin.SetPinned(w, true, null);
                return w;
            default: throw new ArgumentException("unknown window '" + kind + "'.");
        }
        // Every kind except toast, and except world_item_settings which returned earlier, is
        // activated here.
        if (kind != "toast") w.Activate();
        return w;
    }

    /// <summary>
    /// Counts a probe event's sender as matched when its identity hash was recorded by
    /// CreateProbeWindow, or as other when it was not.
    /// </summary>
    private static void NoteProbeSender(object sender)
    {
        var matched = false;
        // The set is read under the same lock used for writes, and the counters are updated with
        // Interlocked because handlers may run concurrently with the result being read.
        lock (probeWindowIds) matched = probeWindowIds.Contains(RuntimeHelpers.GetHashCode(sender));
        if (matched) Interlocked.Increment(ref probeSenderMatched);
        else Interlocked.Increment(ref probeSenderOther);
    }

    /// <summary>
    /// Adds the list, VR cursor, pin and open tools; only list_app_windows and get_vr_cursor_bridge
    /// lack the mutation flag.
    /// </summary>
    private static void RegisterWindowTools(ToolTable t)
    {
        t.Add(new
            {
                name = "list_app_windows",
                description = "List this app's top-level windows: hwnd, WinUI window type, title, owner, ex-style, visible, topmost, cloaked, pinned, and whether Alt+Tab / taskbar-style window lists (XSOverlay etc.) would pick it (Doc/window_pin_spec_2026-09.md §3.3).",
                inputSchema = new { type = "object", properties = new { } },
            },
            _ => ListAppWindows());
        // reset defaults to false, so reading the diagnostics does not clear them unless asked.
        t.Add(new
            {
                name = "get_vr_cursor_bridge",
                description = "VR (XSOverlay) cursor re-injection diagnostics (VrCursorBridge, Doc/xsoverlay_vr_input_2026-10.md §3.3): active / XSOverlay running, decision counts (Seen / JustInjected / NotOwnWindow / NotForeground / Grace / Injected), recent decisions with the window under the cursor and the foreground window, and per window how far the XSOverlay-driven cursor reached (reachX / reachY as 0..1 of the window; sweeping the laser to the edges should give ~0..1). reset=true clears the diagnostics after reading.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        reset = new { type = "boolean" },
                    },
                },
            },
            args => VrCursorBridge.Snapshot(TryGetBool(args, "reset") ?? false));
        // The window argument is matched against WindowPin.KeyOf, such as a class name.
        t.Add(new
            {
                name = "set_window_pin",
                description = "Pin (always-on-top + detach from the window group) or unpin open windows of a type (class name, e.g. LSSS_Credits / MainWindow). refresh: none|switchers|reshow (how to make the shell notice). Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        window = new { type = "string" },
                        pinned = new { type = "boolean" },
                        refresh = new { type = "string", @enum = new[] { "none", "switchers", "reshow" } },
                    },
                    required = new[] { "window", "pinned" },
                },
            },
            args => SetWindowPin(args), mutation: true);
        // Extra properties (step, target, peerName, staging, tab, edit, volumeVertical) apply only
        // to the kinds named in their descriptions.
        t.Add(new
            {
                name = "open_app_window",
                description = "Open an auxiliary window for window-management tests. kind: credits|debug|setting|quick_panel|world|channel_strip|lyrics|player|statistics|sync_monitor|metronome|sfx_pad|obs_guide (player = the BGM player window, volumeVertical switches the volume slider orientation and saves it; world = a bare world window not connected to the room or cloud, with two placeholder avatars; channel_strip = the effects window, target self_monitor|self|monitor_master|peer (peer needs peerName); statistics = a member's communication analyzer window (needs peerName); lyrics = the lyrics window showing the currently loaded song). Restricted to --test-instance. Requires allowMutations.",
                inputSchema = new
                {
                    type = "object",
                    properties = new
                    {
                        kind = new { type = "string", @enum = new[] { "credits", "debug", "setting", "quick_panel", "world", "channel_strip", "lyrics", "player", "statistics", "sync_monitor", "metronome", "sfx_pad", "obs_guide" } },
                        step = new { type = "number", description = "obs_guide: the wizard step to show (0 = 調べる … 4 = 確かめる)." },
                        target = new { type = "string", @enum = new[] { "self_monitor", "self", "monitor_master", "peer" } },
                        peerName = new { type = "string", description = "channel_strip with target=peer: the member's stream name (the peer's member effects window). statistics: the member whose communication analyzer window to open." },
                        staging = new { type = "boolean", description = "lyrics: open the staging (per-line effect/font pattern) view." },
                        tab = new { type = "string", description = "setting: tab to show (SettingTab name, e.g. Avatar). Optional." },
                        edit = new { type = "boolean", description = "lyrics: enter edit mode and open the timing ribbon with the estimated-timing (karaoke data) list." },
                        volumeVertical = new { type = "boolean", description = "player: true = vertical volume slider (left edge), false = horizontal (default). Saved to uiSetting.playerVolumeVertical." },
                    },
                    required = new[] { "kind" },
                },
            },
            args => OpenAppWindow(args), mutation: true);
    }

    private static object ListAppWindows()
        => RunOnUi(() => SnapshotAppWindows());

    /// <summary>
    /// Walks every top-level window with EnumWindows, keeps those owned by this process, and builds
    /// one record per window with style flags and a taskbar-style "managed" verdict.
    /// </summary>
    private static List<object> SnapshotAppWindows()
    {
        var self = (uint)Environment.ProcessId;
        // Looked up by hwnd to find the WinUI Window object, if any, behind each native window.
        var registered = WindowPin.Windows;
        var result = new List<object>();

        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            // Windows of other processes are skipped; returning true keeps the enumeration going.
            if (pid != self) return true;

            var visible = IsWindowVisible(hwnd);
            registered.TryGetValue(hwnd, out var w);
            // Invisible windows are still listed when WindowPin knows them, so hidden app windows
            // stay visible to the caller.
            if (!visible && w == null) return true; // invisible internal windows

            // Class names and titles longer than the buffers (256 and 512 characters) are
            // truncated.
            var cls = new StringBuilder(256);
            GetClassNameW(hwnd, cls, cls.Capacity);
            var title = new StringBuilder(512);
            GetWindowTextW(hwnd, title, title.Capacity);

            var owner = GetWindow(hwnd, GW_OWNER);
            var exStyle = GetWindowLongPtrW(hwnd, GWL_EXSTYLE).ToInt64();
            // The window counts as cloaked only when the DWM call succeeds (returns 0) and reports
            // a nonzero value; a failed call counts as not cloaked.
            var cloaked = DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out var cloakedValue, sizeof(int)) == 0 && cloakedValue != 0;
            var topMost = (exStyle & WS_EX_TOPMOST) != 0;
            // Follows the classic taskbar rule. The window must be visible, not cloaked and not
            // WS_EX_NOACTIVATE, and must either carry WS_EX_APPWINDOW or be unowned and not a tool
            // window. For example, an owned window is excluded unless it has APPWINDOW, and an
            // unowned tool window is excluded.
            var managed = visible
                && !cloaked
                && (exStyle & WS_EX_NOACTIVATE) == 0
                && ((exStyle & WS_EX_APPWINDOW) != 0
                    || (owner == IntPtr.Zero && (exStyle & WS_EX_TOOLWINDOW) == 0));
            bool? shownInSwitchers = null;
            // Stays null for windows not registered with WindowPin, and also when reading the
            // property throws.
            try { shownInSwitchers = w?.AppWindow.IsShownInSwitchers; } catch { }

            result.Add(new
            {
                hwnd = $"0x{hwnd.ToInt64():X}",
                key = w != null ? WindowPin.KeyOf(w) : null,
                className = cls.ToString(),
                title = title.ToString(),
                owner = owner == IntPtr.Zero ? null : $"0x{owner.ToInt64():X}",
                exStyle = $"0x{exStyle:X8}",
                visible,
                cloaked,
                topMost,
                toolWindow = (exStyle & WS_EX_TOOLWINDOW) != 0,
                appWindow = (exStyle & WS_EX_APPWINDOW) != 0,
                shownInSwitchers,
                pinned = WindowPin.IsPinned(hwnd),
                managed,
            });
            // Returning true asks EnumWindows to continue to the next window.
            return true;
        }, IntPtr.Zero);
        return result;
    }

    /// <summary>
    /// Validates the arguments outside RunOnUi, then pins or unpins every registered window whose
    /// key equals the given type, and returns how many matched plus a fresh window list.
    /// </summary>
    private static object SetWindowPin(JsonElement args)
    {
        var type = TryGetString(args, "window") ?? throw new ArgumentException("window is required.");
        var pinned = TryGetBool(args, "pinned") ?? throw new ArgumentException("pinned is required.");
        var refreshName = TryGetString(args, "refresh") ?? "";
        // An omitted refresh becomes null, which is passed to SetPinned as is; an unknown name is
        // rejected before any window is touched.
        WindowPin.Refresh? refresh = refreshName switch
        {
            "" => null,
            "none" => WindowPin.Refresh.None,
            "switchers" => WindowPin.Refresh.Switchers,
            "reshow" => WindowPin.Refresh.Reshow,
            _ => throw new ArgumentException("unknown refresh '" + refreshName + "'."),
        };

        return RunOnUi(() =>
        {
            var applied = 0;
            // Iterates a copy of the registered windows, so that changes SetPinned makes to
            // WindowPin.Windows cannot disturb the loop.
            foreach (var w in new List<Window>(WindowPin.Windows.Values))
            {
                // The comparison is exact and case-sensitive, so "lsss_credits" matches nothing.
                if (WindowPin.KeyOf(w) != type) continue;
                WindowPin.SetPinned(w, pinned, refresh);
                applied++;
            }
            // No match is an error rather than a no-op, so a mistyped type is reported.
            if (applied == 0) throw new ArgumentException("no open window of type '" + type + "'.");
            return new { applied, windows = SnapshotAppWindows() };
        }, timeoutMs: 5000);
    }

    /// <summary>
    /// Opens one window of the requested kind and returns the kind together with a window snapshot
    /// taken after the open.
    /// </summary>
    private static object OpenAppWindow(JsonElement args)
    {
        // The test-instance guard runs before kind is checked.
        if (!StartupOptions.IsTestInstance) throw new ArgumentException("open_app_window is restricted to --test-instance.");
        var kind = TryGetString(args, "kind") ?? throw new ArgumentException("kind is required.");
        return RunOnUi(() =>
        {
            switch (kind)
            {
                case "credits":
                    new LSSS_Credits().Activate();
                    break;
                case "world":
                    // A bare world with placeholder avatars (GLB 1/2): no room, no roster, no client connection.
                    WorldController.Instance.OpenTestWorld();
                    break;
                case "debug":
                    new LSSS_Debug().Activate();
                    break;
                case "setting":
                    if (LSSS_Setting.Instance != null) throw new InvalidOperationException("close the open settings window first.");
                    // The tab is optional; when given it is parsed case-insensitively, so "avatar"
                    // selects SettingTab.Avatar, and an unknown name throws before any window
                    // opens.
                    SettingTab? tabArg = null;
                    var tabName = TryGetString(args, "tab");
                    if (!string.IsNullOrEmpty(tabName))
                    {
                        if (!Enum.TryParse<SettingTab>(tabName, true, out var parsedTab))
                            throw new ArgumentException("unknown tab '" + tabName + "'.");
                        tabArg = parsedTab;
                    }
                    new LSSS_Setting(tabArg).Activate();
                    break;
                case "quick_panel":
                    QuickControlPanelWindow.ShowOrActivate();
                    break;
                case "channel_strip":
                    // target: self_monitor | self | monitor_master | peer (+ peerName = stream name).
                    var target = TryGetString(args, "target") ?? "self_monitor";
                    // For every target except peer, the strip name stays "".
                    string stripName = "";
                    ChannelStripWindow.StripTarget stripTarget;
                    switch (target)
                    {
                        case "self_monitor": stripTarget = ChannelStripWindow.StripTarget.SelfMonitor; break;
                        case "self": stripTarget = ChannelStripWindow.StripTarget.Self; break;
                        case "monitor_master": stripTarget = ChannelStripWindow.StripTarget.MonitorMaster; break;
                        case "peer":
                            stripName = TryGetString(args, "peerName") ?? throw new ArgumentException("peerName is required for target=peer.");
                            // The member must be in the room, because its strip is built from its stream.
                            if (!IsRoomMember(stripName))
                                throw new ArgumentException("member '" + stripName + "' is not in the room.");
                            stripTarget = ChannelStripWindow.StripTarget.Peer;
                            break;
                        default: throw new ArgumentException("unknown target '" + target + "'.");
                    }
                    new ChannelStripWindow(stripName, null, stripTarget).Activate();
                    break;
                case "lyrics":
                    // Staging test: enter edit mode + ribbon before activation (no async work triggered).
                    var staging = TryGetBool(args, "staging") ?? false;
                    // edit defaults to the staging value, so staging alone also enters edit mode
                    // and opens the ribbon.
                    var editMode = TryGetBool(args, "edit") ?? staging;
                    // WantsRibbon is set in the initializer, before Activate runs.
                    new LSSS_Lyrics(staging, editMode: editMode) { WantsRibbon = editMode }.Activate();
                    break;
                case "player":
                    new LSSS_Player().Activate();
                    break;
                case "metronome":
                    // Test instance only: a level simulation (steady high, so the per-channel clip indicators
                    // light), an epoch cycle (MATCH / FEW / LOST / ERROR with TTL expiry) and the fixed-mode
                    // preview inside the 'narrow' window. A fixed-mode preview window combines fix with expand
                    // (showing both parts), or with fixRight additionally selects the 'all' group (below).
                    var isFixed = TryGetBool(args, "fix") ?? false;
                    // fixRight is honoured only when fix is true.
                    var fixRight = isFixed && (TryGetBool(args, "fixRight") ?? false);
                    new LSSS_Metronome().Activate();
                    if (isFixed && fixRight)
                    {
                        // 'all' group selected on the right side (6-preview: 0) so its initial 7 beats show.
                        var groupBox = FindWithTag<ComboBox>(App.MainWindow?.Content, m => ReferenceEquals(m.Tag, "group")) ?? throw new InvalidOperationException("fix selection combo not found.");
                        groupBox.SelectedIndex = 0;
                    }
                    break;
                case "sync_monitor":
                    // peerName is required here, but unlike statistics it is not checked against
                    // the room members.
                    var peerNameSync = TryGetString(args, "peerName") ?? throw new ArgumentException("peerName is required for sync_monitor (member stream name).");
                    new LSSS_SyncMonitor(peerNameSync).Activate();
                    break;
                case "statistics":
                    var peerNameStats = TryGetString(args, "peerName") ?? throw new ArgumentException("peerName is required for statistics (member stream name).");
                    // As with the peer channel strip, the member must currently be in the room.
                    if (!IsRoomMember(peerNameStats))
                        throw new ArgumentException("member '" + peerNameStats + "' is not in the room.");
                    new LSSS_Stastics(peerNameStats).Activate();
                    break;
                case "sfx_pad":
                    new LSSS_SfxPad().Activate();
                    break;
                case "obs_guide":
                    // Opened through the wizard's own Open method; the step argument is not read
                    // in this handler.
                    ObsSetupWizardWindow.Open();
                    break;
                default:
                    throw new ArgumentException("unknown kind '" + kind + "'.");
            }
            // The snapshot is taken after the window was created, so the new window appears in the
            // result if it is a visible or registered top-level window.
            return new { opened = kind, windows = SnapshotAppWindows() };
        }, timeoutMs: 5000);
    }
}
