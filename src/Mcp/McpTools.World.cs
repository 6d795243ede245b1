/*
 * Implements MCP test hooks for the world feature: JSON tool descriptors plus dispatchers for
 * world_test, world_mv_cue and world_vrm_avatar, and registrations that pair each descriptor with
 * its handler. Each dispatcher reads a required action string from the JSON arguments and checks
 * and defaults the other arguments before running the real work inside RunOnUi. That work goes
 * through shared UI singletons such as WorldWindow.Current, RoomStatusBar.Instance,
 * WorldBrowsers.Current and WorldVrmTrial. Each handler returns an anonymous object as the tool
 * result. Bad input raises ArgumentException, and a missing window is reported either as an
 * ok=false / "ng" result or as InvalidOperationException, depending on the branch. BrowserForTest
 * shares one field, lastPageScrollForTest, between its scrollpos and status ops.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace PribeZa.Mcp;

public static partial class McpTools
{
    // ===== world_test =====
    // Test hook for the world owner-absence flow (Doc/world_owner_absence_2026-10.md).
    // It lets a test create a room on one client, load a world, then close the owner
    // client (the owner is unavailable) and continue with a successor.
    // open: open the room's world window (the same path as the menu);
    // create_world: owner — create a cloud world and load it (needs an SNS user);
    // add_item: add an item to the world (kind = storage name);
    // close_x: the title-bar ×; end_for_all: the menu item, no confirmation (the title-bar ×
    // no longer asks: closing only hides it).
    static object WorldTestToolDefinition() =>
        new
        {
            name = "world_test",
            description =
                "Test hook for the world owner-absence flow (Doc/world_owner_absence_2026-10.md). " +
                "action: open (open the room's world window like the menu) | " +
                "create_world (owner: create a cloud world named `name` and load it; the API requires an SNS user. `canvas` picks the screen shape: landscape (default) | portrait | square | WxH, Doc/world_canvas_size_study_2026-11.md) | " +
                "add_item (add an item of `kind`, default clock, at the scene centre) | " +
                "close_x (post WM_CLOSE to the world window = the title-bar ×; the owner only hides) | " +
                "end_for_all (the 'end the world for everyone' menu without the confirmation) | " +
                "setlist (setlist item `itemId`: op clear/skip/unskip like the right-click menu, no confirmation) | " +
                "item_settings (select `itemId` and open its settings window) | " +
                "font_prompt (ask to download the font family `value` like a scene font that is missing: the confirmation with download / download all / cancel. Doc/font_delivery_spec_2026-08.md §7.1) | " +
                "settings_windows (open item settings windows in opening order with their pin; op pin/unpin with `itemId` = the title-bar pin. §11.9) | " +
                "browser (browser item `itemId` on this PC: op status|navigate(url)|click|wheel(x,y 0-1, delta)|back|forward|reload|home|consent(value allow/deny)). | " +
                "voice_reaction (own avatar's reaction to sound, `value` level/none/onset/shake: same path as the menu, saved on this PC) | " +
                "roulette (roulette item `itemId`: op spin = the same path as a double-click (ignored while spinning), op reset = the context menu's result reset (only when stopped with a result), op status = sequence, spinning, result, angle) | " +
                "buzzer (buzzer item `itemId`: op press = the same path as a click (a request to the controller unless this PC is the controller), op reset = the right-click reset of the whole group, op status = winner and each button's pressed/lockedOut) | " +
                "status (sync: controller, participants, ownerAbsent, adopting, revision; window: hiddenForOwner, itemIds — works without a window). " +
                "Restricted to --test-instance. Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    action = new { type = "string", @enum = new[] { "status", "open", "create_world", "add_item", "close_x", "end_for_all", "setlist", "item_settings", "settings_windows", "font_prompt", "browser", "voice_reaction", "roulette", "buzzer" } },
                    name = new { type = "string", description = "create_world: world name (default 'absence test')." },
                    canvas = new { type = "string", description = "create_world: landscape | portrait | square | WxH (e.g. 1080x1350, inside the canvas rules)." },
                    kind = new { type = "string", description = "add_item: item kind storage name (default clock)." },
                    itemId = new { type = "string", description = "setlist / item_settings: target item id." },
                    op = new { type = "string", description = "setlist: clear | skip | unskip (Doc/world_setlist_spec_2026-10.md §4. No confirmation dialog)." },
                    title = new { type = "string", description = "setlist: song title for skip/unskip (skip defaults to the playing song)." },
                    url = new { type = "string", description = "browser navigate: the URL (checked like the URL bar)." },
                    value = new { type = "string", description = "browser consent: allow | deny (this PC only, not saved). voice_reaction: level | none | onset | shake." },
                    x = new { type = "number", description = "browser click/wheel: 0-1 across the item." },
                    y = new { type = "number", description = "browser click/wheel: 0-1 down the item." },
                    delta = new { type = "integer", description = "browser wheel: mouse wheel delta (-120 = one notch down)." },
                },
                required = new[] { "action" },
            },
        };

    /// <summary>
    /// Dispatches world_test on its action string. Most branches read and validate their own
    /// arguments before calling RunOnUi, so a missing itemId, op or value throws ArgumentException
    /// and leaves the window untouched. The UI work then runs inside the RunOnUi lambda and hands
    /// back an anonymous object. Branches that need the world window report a soft failure ("ng …"
    /// or ok=false) when WorldWindow.Current is null, instead of throwing. The exceptions are
    /// add_item, which opens the window first, and browser, which throws.
    /// </summary>
    static object WorldTest(JsonElement args)
    {
        // Like room_test, the
        // world hooks only take effect on --test-instance environments.
        if (!StartupOptions.IsTestInstance)
        {
            // The gate uses ArgumentException, the same type as a bad argument, so the caller sees
            // it as an argument error with this message.
            throw new ArgumentException("world_test is restricted to --test-instance.");
        }
        // action has no default: when TryGetString yields null the call fails before any UI work
        // is scheduled.
        var action = TryGetString(args, "action") ?? throw new ArgumentException("action is required.");
        switch (action)
        {
            // Each RoomStatusBar read falls back (null controller, empty participants, false
            // flags, zero width), so status still answers before the status bar instance exists.
            case "status":
                // Works without a window: the owner/adoption state is the room's, and
                // hides only set the window's flag (still true after the X).
                return RunOnUi(() => new
                {
                    controller = RoomStatusBar.Instance?.CurrentController,
                    participants = RoomStatusBar.Instance?.ParticipantClientIds ?? [],
                    ownerAbsent = RoomStatusBar.Instance?.OwnerAbsent ?? false,
                    adopting = RoomStatusBar.Instance?.Adopting ?? false,
                    renamingParticipantInput = RoomStatusBar.Instance?.RenamingParticipantInput ?? false,
                    participantInputWidth = RoomStatusBar.Instance?.CurrentParticipantInputWidth ?? 0,
                    // null while no world exists yet (a fresh room's host starts with
                    // the empty world's visible state and relies on this to push it).
                    revision = RoomHub.WorldStateRevision,
                    hiddenForOwner = WorldWindow.HiddenForOwner,
                    itemIds = WorldWindow.Current?.ItemIdsForTest ?? [],
                }, 5000);
            // Returns ok=true once OpenOrShow has returned on the UI thread; it does not report
            // whether the window was created or only surfaced.
            case "open":
                // The menu path, but it surfaces the window (OpenOrShow may create it).
                return RunOnUi(() => { WorldWindow.OpenOrShow(); return new { ok = true, }; }, 5000);
            // The value is parsed before RunOnUi, so an unknown or missing value throws and the
            // saved preference is left as it was.
            case "voice_reaction":
            {
                if (!WorldAvatarVoiceReactionRules.TryParse(
                        TryGetString(args, "value"), out var reaction))
                {
                    throw new ArgumentException("value must be level, none, onset or shake.");
                }
                return RunOnUi(() =>
                {
                    // The preference is written on the UI thread, and the reply echoes the parsed
                    // enum name rather than the raw text.
                    WorldAvatarVoiceReactionPreference.Set(reaction);
                    return (object)new { reaction = reaction.ToString() };
                }, 5000);
            }
            // create_world waits longer than the other branches: RunOnUi only starts the async
            // create-and-load, and the task it hands back is waited on here.
            case "create_world":
            {
                // Without a name the world is called "absence test"; the same string is echoed in
                // the reply.
                var name = TryGetString(args, "name") ?? "absence test";
                // Doc/world_canvas_size_study_2026-11.md: optional screen shape.
                var canvas = ParseCanvasArgument(TryGetString(args, "canvas"));
                // The lambda returns the Task from CreateAndLoadCloudWorldForTestAsync, so done is
                // that task, not a finished result.
                var done = RunOnUi(() => ItemSettingsWindow.CreateAndLoadCloudWorldForTestAsync(name, canvas), 5000);
                // Wait returns false after 30 s and this throws TimeoutException; nothing here
                // cancels the task, which keeps running.
                if (!done.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("create_world did not finish in 30 s.");
                // GetAwaiter().GetResult() rethrows a failure from the create/load task as its own
                // exception rather than wrapped in AggregateException.
                done.GetAwaiter().GetResult();
                // The reply reports the requested name; it is not read back from the loaded world.
                return new { worldName = name };
            }
            case "add_item":
            {
                // kind defaults to "clock"; the text is checked against the catalog off the UI
                // thread so an unknown kind fails before the window opens.
                var kindText = TryGetString(args, "kind") ?? "clock";
                if (!WorldItemCatalog.TryParseStorageName(kindText, out var kind))
                {
                    throw new ArgumentException($"unknown item kind '{kindText}'.");
                }
                return RunOnUi(() =>
                {
                    // Opening first lets add_item work when no world window exists yet.
                    WorldWindow.OpenOrShow();
                    var window = WorldWindow.Current;
                    // The null check still guards the case where OpenOrShow leaves no current
                    // window.
                    if (window is null) throw new InvalidOperationException("world window unavailable");
                    var item = window.AddItemForTest(kind);
                    // The (object) cast fixes the lambda's return type; itemId is null when
                    // AddItemForTest returns no item, and kind echoes the caller's text as given.
                    return (object)new { itemId = item?.ItemId, kind = kindText };
                }, 5000);
            }
            case "close_x":
                // The world_size_and_close_redo_2026-09.md X path: WM_CLOSE → OnClosing
                // → the owner confirmation. HwndFromWindow resolves any detached
                // world window, recorded by handle.
                return RunOnUi(() =>
                {
                    var window = WorldWindow.Current;
                    // The cast on this first return makes the lambda return object, so the later
                    // anonymous objects of a different shape still fit.
                    if (window is null) return (object)new { ok = false, message = "world window is not open" };
                    // HwndFromWindow gives the native handle; a Value of 0 means there is none,
                    // and posting to it is skipped.
                    var hwnd = WindowFocusGuard.HwndFromWindow(window);
                    if (hwnd.Value == 0) return new { ok = false, message = "world window has no native handle" };
                    // PostMessage only queues WM_CLOSE and returns, so ok=true means the message
                    // was posted, not that the window has closed or hidden by then.
                    PInvoke.PostMessage(hwnd, PInvoke.WM_CLOSE, default, default);
                    return new { ok = true };
                }, 5000);
            case "end_for_all":
            {
                // The control's Click path runs ConfirmEndWorldForEveryone — a
                // ContentDialog that blocks an automated trigger until someone
                // answers it — so this hook ends the world straight away.
                return RunOnUi<object>(() =>
                {
                    var window = WorldWindow.Current;
                    // With no window there is nothing to end, so this is reported as a non-error
                    // result with ended=false.
                    if (window is null) return new { result = "ok: window not open", ended = false };
                    // The test method reports failure as a value; rethrowing it here makes the
                    // failure reach the caller as that exception rather than as a result.
                    var (result, ended, failure) = window.EndWorldForEveryoneNowForTest();
                    if (failure is not null) throw failure;
                    return new { result, ended };
                }, 5000);
            }
            case "setlist":
            {
                // Both itemId and op are required and checked before RunOnUi; only title has a
                // default.
                var targetItemId = TryGetString(args, "itemId") ?? throw new ArgumentException("itemId is required.");
                var op = TryGetString(args, "op") ?? throw new ArgumentException("op is required.");
                // An absent title becomes an empty string; SetlistOpForTest decides what empty
                // means for each op.
                var title = TryGetString(args, "title") ?? "";
                return RunOnUi(() =>
                {
                    var window = WorldWindow.Current;
                    if (window is null) return (object)new { ok = false, message = "world window is not open" };
                    // The setlist method's own result object is returned as is, so its shape is
                    // whatever SetlistOpForTest builds.
                    return window.SetlistOpForTest(targetItemId, op, title);
                }, 5000);
            }
            case "item_settings":
            {
                // itemId is required; the "ng" prefix in results marks a soft failure, as in the
                // other item branches.
                var targetItemId = TryGetString(args, "itemId") ?? throw new ArgumentException("itemId is required.");
                return RunOnUi<object>(() =>
                {
                    var window = WorldWindow.Current;
                    if (window is null) return new { result = "ng world window not open" };
                    // ShowItemSettingsForTest both selects the item and opens its settings window;
                    // its result object is passed through.
                    return window.ShowItemSettingsForTest(targetItemId);
                }, 5000);
            }
            case "font_prompt":
            {
                // The family name comes from value and is required.
                var family = TryGetString(args, "value") ?? throw new ArgumentException("value (font family) is required.");
                // The window is checked and used inside one UI lambda; the result string from
                // ShowSceneFontPromptForTest is wrapped under result.
                return RunOnUi(() => WorldWindow.Current is null
                    ? (object)new { result = "ng world window not open" }
                    : new { result = WorldWindow.Current.ShowSceneFontPromptForTest(family) }, 5000);
            }
            case "settings_windows":
            {
                // op defaults to "status" and itemId to empty; both are handed to
                // ItemSettingsWindow.HandleTestCommand without checking WorldWindow.Current here.
                var op = TryGetString(args, "op") ?? "status";
                var itemId = TryGetString(args, "itemId") ?? "";
                // The command's return value is wrapped under result, whatever its type.
                return RunOnUi(() => new { result = ItemSettingsWindow.HandleTestCommand(op, itemId) }, 5000);
            }
            case "browser":
                // All of BrowserForTest runs on the UI thread, so its exceptions (no browsers,
                // unknown op) surface through RunOnUi like the other branches' errors.
                return RunOnUi<object>(() => BrowserForTest(args), 5000);
            case "roulette":
            {
                // itemId is required while op defaults to "status".
                var itemId = TryGetString(args, "itemId") ?? throw new ArgumentException("itemId is required.");
                var op = TryGetString(args, "op") ?? "status";
                return RunOnUi(() =>
                {
                    // The `is not { } view` pattern covers both a missing window and a window
                    // without a roulette for that id, giving one soft failure.
                    if (WorldWindow.Current?.RouletteForItemForTest(itemId) is not { } view)
                    {
                        return (object)new { result = "ng the window has no roulette item." };
                    }
                    // A running rotation animation means "still spinning": both spin and reset are
                    // refused while it runs, matching the double-click being ignored mid-spin.
                    var result = op switch
                    {
                        "spin" when view.RotationForTest.IsAnimating => "ng spinning.",
                        "spin" => view.SpinFromDoubleClickForTest() ? "ok" : "ng cannot spin.",
                        "reset" when view.RotationForTest.IsAnimating => "ng spinning.",
                        "reset" => view.ResetResultFromContextMenuForTest() ? "ok" : "ng nothing to reset.",
                        "status" => "status",
                        _ => throw new ArgumentException($"unknown roulette op '{op}'."),
                    };
                    // The same state block is returned for every op. It is read after the op has
                    // run, so it shows the state the op left behind.
                    return (object)new
                    {
                        result,
                        sequence = view.ResultSequenceForTest,
                        spinning = view.RotationForTest.IsAnimating,
                        resultText = view.ResultTextForTest,
                        angle = view.DisplayedAngleForTest,
                    };
                }, 5000);
            }
            case "buzzer":
            {
                // Same argument rules as roulette: itemId required, op defaults to "status".
                var itemId = TryGetString(args, "itemId") ?? throw new ArgumentException("itemId is required.");
                var op = TryGetString(args, "op") ?? "status";
                return RunOnUi(() =>
                {
                    // A missing window and a window with no buzzer for this id give the same soft
                    // failure.
                    if (WorldWindow.Current?.BuzzerForItemForTest(itemId) is not { } view)
                    {
                        return (object)new { result = "ng the window has no buzzer item." };
                    }
                    // There is no animation guard here: whether press or reset succeeds is decided
                    // only by the bool each view method returns.
                    var result = op switch
                    {
                        "press" => view.PressFromClickForTest() ? "ok" : "ng cannot press.",
                        "reset" => view.ResetFromContextMenuForTest() ? "ok" : "ng cannot reset.",
                        "status" => "status",
                        _ => throw new ArgumentException($"unknown buzzer op '{op}'."),
                    };
                    // winner, pressed and lockedOut are read after the op, so a successful press
                    // is reflected in the same reply.
                    return (object)new
                    {
                        result,
                        winner = view.WinnerKeyForTest,
                        pressed = view.PressedKeysForTest,
                        lockedOut = view.LockedOutKeysForTest,
                    };
                }, 5000);
            }
            case "youtube":
            {
                // Doc/world_link_youtube_spec_2026-10.md §7: one link, two PCs,
                // so the delivery desktop-test reads the other machine's state
                // over MCP instead of seeing it on its screen.
                var itemId = TryGetString(args, "itemId") ?? "";
                // itemId is optional here: an empty string is passed to YouTubeForItemForTest when
                // absent, and op defaults to "status".
                var op = TryGetString(args, "op") ?? "status";
                // value carries the URL for play and is empty when absent.
                var value = TryGetString(args, "value") ?? "";
                // Like the other item branches, the item lookup and the op both run inside one UI
                // lambda.
                return RunOnUi(() =>
                {
                    if (WorldWindow.Current?.YouTubeForItemForTest(itemId) is not { } host)
                    {
                        return (object)new { result = "ng the window has no monitor item." };
                    }
                    // play starts at seconds, or 0 when absent; a false return is reported as an
                    // invalid URL.
                    var result = op switch
                    {
                        "play" => host.PlayForTest(value, TryGetDouble(args, "seconds") ?? 0) ? "ok" : "ng invalid url.",
                        // The shared-seconds recovery (§5.10) keeps the video
                        // playing at once — the time jump must not pause it.
                        "recover_restart" => host.RecoverRestartForTest() ? "ok" : "ng not playing.",
                        "status" => "status",
                        _ => throw new ArgumentException($"unknown youtube op '{op}'."),
                    };
                    // The state block is read after the op, so a successful play or restart shows
                    // in the same reply.
                    return (object)new
                    {
                        result,
                        videoId = host.VideoIdForTest,
                        position = host.PositionSeconds ?? 0,
                        ownerMuted = host.OwnerMutedForTest,
                        // The last position sent to the WebView (§5.16): a
                        // one-time child jump turns it into event-driven resume.
                        reportedPosition = host.ReportedPositionForTest,
                        reportedPlaying = host.ReportedPlayingForTest,
                        // The host's glyph/tooltip and the join button's state
                        // (§5.15.5.1: shown while joined elsewhere).
                        stateGlyph = host.StateGlyphForTest,
                        stateTooltip = host.StateTooltipForTest,
                        joinVisible = host.JoinButtonVisibleForTest,
                        joinEnabled = host.JoinButtonEnabledForTest,
                    };
                }, 5000);
            }
            default:
                // Any action not handled above, including one not listed in the schema enum, ends
                // here.
                throw new ArgumentException($"unknown action '{action}'.");
        }
    }

    /// <summary>
    /// Handles the browser op on the UI thread. consent, audible and testpage change shared browser
    /// settings and return at once without resolving an item. Every other op resolves the item's
    /// host via HostOf(itemId), acts on it, and falls through to one shared status report. host may
    /// be null: click still goes through the ClickInput delegate, wheel and scrollpos just break,
    /// and text and key become no-ops.
    /// </summary>
    static object BrowserForTest(JsonElement args)
    {
        // Doc/world_browser_spec_2026-10.md §13.
        var browsers = WorldBrowsers.Current
            ?? throw new InvalidOperationException("the world window is not open.");
        // op defaults to "status", which only reports.
        var op = TryGetString(args, "op") ?? "status";
        if (op == "consent")
        {
            // consent defaults to "allow"; the text is stored as given with no check against
            // allow/deny here.
            browsers.Consent = TryGetString(args, "value") ?? "allow";
            return new { consent = browsers.Consent };
        }
        if (op == "audible")
        {
            // Doc/world_browser_audio_2026-11.md §2/§3: the shared switch.
            browsers.Audible = TryGetString(args, "value") is "true" or "1";
            return new { audible = browsers.Audible };
        }
        if (op == "testpage")
        {
            // Doc/world_browser_audio_2026-11.md §4: the local audio test page.
            // The value is the page text; empty = none.
            var text = TryGetString(args, "value") ?? "";
            // Non-empty text installs a test page as a fixed URL paired with that text; empty text
            // sets null and removes it.
            WorldBrowserHost.TestPage = text.Length == 0
                ? null
                : ("https://browser.test/", text);
            // on reports whether a test page is now set, derived from the text length, not read
            // back.
            return new { on = text.Length > 0 };
        }
        // An absent itemId becomes empty; HostOf and StatusOf then get that empty id.
        var itemId = TryGetString(args, "itemId") ?? "";
        var host = browsers.HostOf(itemId);
        // input is echoed in the reply and stays empty for ops that do not navigate.
        var input = "";
        // x and y default to 0.5, the middle of the item on the 0-1 scale used by click and wheel.
        var x = TryGetDouble(args, "x") ?? 0.5;
        var y = TryGetDouble(args, "y") ?? 0.5;
        switch (op)
        {
            case "navigate":
                // Each navigation op passes its own verb ("nav", "back", "fwd", "reload", "home")
                // to Navigate; only "nav" carries a URL, and the returned string becomes input.
                input = Navigate("nav", TryGetString(args, "url") ?? "");
                break;
            case "back": input = Navigate("back", ""); break;
            case "forward": input = Navigate("fwd", ""); break;
            case "reload": input = Navigate("reload", ""); break;
            case "home": input = Navigate("home", ""); break;
            case "click":
                // Click goes through the ClickInput delegate with the item id, not through the
                // host, so it is attempted even when HostOf found nothing; with no delegate set it
                // does nothing.
                browsers.ClickInput?.Invoke(itemId, x, y);
                break;
            case "wheel":
                if (host is null) break;
                // The wheel delta defaults to -120 when not given; without a host the op is
                // skipped silently.
                host.Wheel(TryGetInt(args, "delta") ?? -120, x, y);
                break;
            case "text":
                // Text and key are sent only when a host exists; otherwise the op silently does
                // nothing and status is still returned.
                host?.SendText(TryGetString(args, "value") ?? "");
                break;
            case "configure":
                // value = "key=value;..." (ids=a,b;ops=31;locked=true|false...)
                // — edits the authoritative state so a new browser's
                // configuration can be tested without the dialog.
                var spec = TryGetString(args, "value") ?? "";
                // The edit runs only if EditConfigurationForTest is set; the callback receives a
                // draft whose fields are set from the spec below.
                browsers.EditConfigurationForTest?.Invoke(itemId, draft =>
                {
                    // Pairs are split on ';' with empty pieces dropped, so a trailing ';' is
                    // harmless.
                    foreach (var part in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // The split is at the first '=' only, so a value may itself contain '='. A
                        // part with no '=' (eq = -1) or an empty key (eq = 0) is skipped.
                        var eq = part.IndexOf('=');
                        if (eq <= 0) continue;
                        var k = part[..eq];
                        var v = part[(eq + 1)..];
                        // Unknown keys are ignored. Example: "ids=a,b;locked=true;foo=1" sets
                        // OperatorIds to ["a","b"] and IsLocked to true, and drops foo.
                        switch (k)
                        {
                            // int.Parse throws on a non-number, and the integer is cast straight
                            // to WorldBrowserOperators without checking it names a defined value.
                            case "ops": draft.Operators = (WorldBrowserOperators)int.Parse(v); break;
                            case "ids": draft.OperatorIds = v.Split(',', StringSplitOptions.RemoveEmptyEntries); break;
                            // The boolean keys compare ordinally with "true", so "True" or "1"
                            // both give false.
                            case "clicks": draft.ReplayClicks = v == "true"; break;
                            case "showUrl": draft.ShowUrl = v == "true"; break;
                            case "locked": draft.IsLocked = v == "true"; break;
                            // home stores the text as the home URL without any check here.
                            case "home": draft.HomeUrl = v; break;
                        }
                    }
                });
                break;
            case "scrollpos":
                // Read asynchronously; a later status call reports the value.
                if (host is null) break;
                // The read is started and not awaited. The continuation is scheduled on the
                // synchronization context current on this UI call and stores the result in
                // lastPageScrollForTest. A failed or cancelled read stores an empty string. This
                // call's own reply still carries the previous value.
                host.ReadPageScrollForTestAsync().ContinueWith(task =>
                {
                    var result = task.IsCompletedSuccessfully ? task.Result : "";
                    lastPageScrollForTest = result;
                    return result;
                }, TaskScheduler.FromCurrentSynchronizationContext());
                break;
            case "key":
                // key defaults to "Enter" when value is absent.
                host?.SendKey(TryGetString(args, "value") ?? "Enter");
                break;
            case "status": break;
            default:
                // An unknown op throws after the host lookup but before any status is read.
                throw new ArgumentException($"unknown browser op '{op}'.");
        }
        // Status is read after the op in the same UI turn, so a navigation only asked for above
        // may not show in this reply yet.
        var status = browsers.StatusOf(itemId);
        return new
        {
            op,
            input,
            state = status.State.ToString(),
            status.Url,
            status.Detail,
            consent = browsers.Consent,
            // The host's own view (the real navigation surface).
            hasHost = host is not null,
            hostUrl = host?.CurrentUrl ?? "",
            hostTitle = host?.Title ?? "",
            hostViewSize = host is null ? "" : $"{host.ViewWidth}x{host.ViewHeight}",
            hostFrames = host?.FramesArrived ?? 0,
            audible = browsers.Audible,
            pageScroll = lastPageScrollForTest,
            snapshotSource = browsers.SnapshotSource?.Invoke(itemId),
        };
    }

    // landscape | portrait | square | WxH (checked against the canvas rules); null when not given.
    static WorldCanvasSize? ParseCanvasArgument(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        // Trimming and lower-casing make the names and the separator case-insensitive: " Portrait
        // " gives Portrait, and "1080X1350" becomes "1080x1350".
        var text = value.Trim().ToLowerInvariant();
        switch (text)
        {
            case "landscape": return WorldCanvasSize.Landscape;
            case "portrait": return WorldCanvasSize.Portrait;
            case "square": return WorldCanvasSize.Square;
        }
        // A size must split into exactly two parts: "1080x1350" gives width 1080 and height 1350.
        // "1080x" fails the second parse, and "1x2x3" has three parts; both throw.
        var parts = text.Split('x');
        if (parts.Length == 2
            && int.TryParse(parts[0], out var width)
            && int.TryParse(parts[1], out var height)
            && WorldCanvasRules.IsAcceptableCanvas(width, height))
        {
            return new WorldCanvasSize(width, height);
        }
        // The message quotes the caller's original value, not the trimmed and lower-cased text.
        throw new ArgumentException("canvas must be landscape, portrait, square or WxH inside the rules: " + value);
    }

    // ===== world_mv_cue =====
    // Test hook for MV lyrics staging (Doc/lyrics_staging_spec_2026-10.md §7).
    // status: cue / next line / effect for the current line per MV item, palette state;
    // line: simulate the controller's WorldLineMessage (which MV items follow it);
    // cue: send a cue the same way the palette does (effect = storage name, font = family).
    static void RegisterWorldMvCueTools(ToolTable t)
    {
        // Pairs the descriptor with its handler; mutation: true flags the tool as mutating, which
        // its description ties to allowMutations.
        t.Add(
            WorldMvCueToolDefinition(),
            args => WorldMvCue(args),
            mutation: true);
    }

    static object WorldMvCueToolDefinition() =>
        new
        {
            name = "world_mv_cue",
            description =
                "Test hook for MV lyrics live cues (Doc/lyrics_staging_spec_2026-10.md §7). Targets the open world window (the room's world, or a detached one from open_app_window kind:world). " +
                "action: status (cue / next line / effect for the current line per MV item, palette state) | " +
                "add_item (place an MV lyrics item) | " +
                "line (simulate the controller's pushed line: line, next, ordinal, nextOrdinal, lineSeconds, nextSeconds) | " +
                "cue (send a cue the same way as the palette: effect = storage name, font = family; ordinal defaults to the next line; \"auto\" for effect or font = 「ここからおまかせ」, §7.7) | " +
                "reset (send \"auto\" for both effect and font = the palette's [おまかせに戻す]; later lines stop continuing the previous cue) | " +
                "cancel | open (open the palette) | close | " +
                "record_new / record_overwrite / record_stop (§7.6 recording: write the lines with a live cue into a new pattern copied from the active one, or into the active pattern; same as the lyrics window's [● 記録]). " +
                "Status shows each item's cue continuation (hold: fx / fxOrd / font / fontOrd, §7.7.3); get_world_status.mvStaging.items[].line shows the deciding source including the continuation. " +
                "Restricted to --test-instance. Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    action = new { type = "string", @enum = new[] { "status", "add_item", "line", "cue", "reset", "cancel", "open", "close", "record_new", "record_overwrite", "record_stop" } },
                    itemId = new { type = "string", description = "MV lyrics item id (default: the selected / largest one)." },
                    line = new { type = "string", description = "line: current line text." },
                    next = new { type = "string", description = "line: next line text (40 chars are kept)." },
                    ordinal = new { type = "integer", description = "line: current line ordinal / cue: target line ordinal." },
                    nextOrdinal = new { type = "integer", description = "line: next line ordinal (default ordinal + 1)." },
                    lineSeconds = new { type = "number", description = "line: seconds the current line stays (default 3)." },
                    nextSeconds = new { type = "number", description = "line: seconds the next line stays (default 3)." },
                    effect = new { type = "string", description = "cue: effect storage name (e.g. band_cut), or \"auto\" (ここからおまかせ)." },
                    font = new { type = "string", description = "cue: font family, or \"auto\" (ここからおまかせ)." },
                },
                required = new[] { "action" },
            },
        };

    /// <summary>
    /// Runs every action inside a single UI lambda. It first ensures a world window exists
    /// (OpenOrShow), then resolves the target MV item, then dispatches on action. The item is
    /// resolved for every action, so status, line, cue and the palette ops all act on the same
    /// ResolveMvStagingItem choice.
    /// </summary>
    static object WorldMvCue(JsonElement args)
    {
        // Only the test-instance gate and the action read happen off the UI thread; all other
        // argument parsing happens inside the lambda.
        if (!StartupOptions.IsTestInstance)
        {
            throw new ArgumentException("world_mv_cue is restricted to --test-instance.");
        }
        var action = TryGetString(args, "action") ?? throw new ArgumentException("action is required.");
        return RunOnUi(() =>
        {
            // OpenOrShow creates the window when there is none; a detached one
            // from open_app_window kind:world is used as is — WorldWindow.Current
            // prefers it (Doc/app_window_api_spec_2026-09.md §4.3).
            WorldWindow.OpenOrShow();
            // A window that still is not current after OpenOrShow is a hard error for this tool.
            var window = WorldWindow.Current ?? throw new InvalidOperationException("world window unavailable");
            if (action == "add_item")
            {
                // The item is added through the menu path before ResolveMvStagingItem runs, so
                // that call already sees the new item.
                window.AddItemFromMenu("mv_lyrics");
            }
            // itemId is null when absent, leaving the choice of item to ResolveMvStagingItem.
            var item0 = ResolveMvStagingItem(window, TryGetString(args, "itemId"));
            switch (action)
            {
                case "status":
                    return (object)item0.MvStagingStatusForTest();
                case "line":
                    // Ordinals are taken only when the property is a JSON number; any other kind
                    // or a missing property passes null. The line texts default to empty strings.
                    item0.ApplyMvStagingLineQueryForTest(
                        args.TryGetProperty("ordinal", out var lo) && lo.ValueKind == JsonValueKind.Number ? lo.GetInt64() : null,
                        TryGetString(args, "line") ?? "",
                        TryGetString(args, "next") ?? "",
                        args.TryGetProperty("nextOrdinal", out var n2) && n2.ValueKind == JsonValueKind.Number ? n2.GetInt64() : null,
                        true,
                        TryGetDouble(args, "lineSeconds") ?? 3,
                        TryGetDouble(args, "nextSeconds") ?? 3);
                    // The reply is the status read right after the line was applied.
                    return item0.MvStagingStatusForTest();
                case "cue":
                {
                    // "auto" = the palette's ここからおまかせ; ordinal defaults to
                    // the next line (the line in progress does not count, §7.7.4).
                    var effectText = TryGetString(args, "effect");
                    var fontText = TryGetString(args, "font");
                    // Absent text gives null. Exactly "auto" maps to Auto. Anything else goes
                    // through Enum.Parse with case ignored, which throws ArgumentException for a
                    // name that is not in the enum.
                    WorldMvCueEffect? effect = effectText is null ? null : effectText == "auto" ? WorldMvCueEffect.Auto : Enum.Parse<WorldMvCueEffect>(effectText, true);
                    WorldMvCueFont? font = fontText is null ? null : fontText == "auto" ? WorldMvCueFont.Auto : Enum.Parse<WorldMvCueFont>(fontText, true);
                    // Without a numeric ordinal the cue targets the line after the current one:
                    // current ordinal 7 gives 8.
                    var ordinal = args.TryGetProperty("ordinal", out var co) && co.ValueKind == JsonValueKind.Number
                        ? co.GetInt64()
                        : item0.MvCurrentOrdinalForTest + 1;
                    // Not waited: the request goes up to the controller, which
                    // must be awake to answer (a GET must not hang on its wake).
                    _ = item0.SendMvStagingSetAndRebroadcastForTest((cueOrdinal: ordinal, requestedEffect: effect, requestedFont: font));
                    return (object)new { ok = true };
                }
                case "reset":
                    // reset is a cue of Auto for both effect and font aimed at the next line, with
                    // no ordinal argument read.
                    _ = item0.SendMvStagingSetAndRebroadcastForTest((cueOrdinal: item0.MvCurrentOrdinalForTest + 1, requestedEffect: WorldMvCueEffect.Auto, requestedFont: WorldMvCueFont.Auto));
                    return (object)new { ok = true };
                case "cancel":
                    item0.MvPaletteCancelForTest();
                    return (object)new { ok = true };
                case "open":
                    item0.MvPaletteOpenForTest();
                    // After the open animation (150 ms) and the autofocus.
                    return Task.Delay(220).ContinueWith(_ => (object)item0.MvPaletteStateForTest(), TaskScheduler.FromCurrentSynchronizationContext());
                case "close":
                    item0.MvPaletteCloseForTest();
                    return (object)new { ok = true };
                default:
                    // action[7..] strips the seven-character "record_" prefix, so "record_new"
                    // gives "new". An unrecognised suffix such as record_x maps to "unknown",
                    // which the outer switch reports as ok=false.
                    if (action.StartsWith("record_", StringComparison.Ordinal))
                    {
                        // Without a lyrics host the recording uses a freshly constructed
                        // WorldMvLyricsScroll.
                        var scroll = item0.MvLyricsHostForTest?.CurrentScroll
                            ?? new WorldMvLyricsScroll();
                        // beatsShown is counted before the recording call and beatsPlanned after
                        // it, so the two can differ when recording changes the plan.
                        var beats = item0.MvLyricsPlanForTest?.Beats.Count ?? 0;
                        // The recording methods return strings. "new", "overwrite" and "stopped"
                        // are success; any other string is passed back as the result with
                        // ok=false.
                        return (action[7..] switch
                        {
                            "new" => item0.RecordMvCuesNewCopyForTest(scroll),
                            "overwrite" => item0.RecordMvCuesOverwriteForTest(scroll),
                            "stop" => item0.StopMvCueRecordingForTest(),
                            _ => "unknown",
                        }) switch
                        {
                            "new" => (object)new { ok = true, result = "started a new copy", beatsShown = beats, beatsPlanned = item0.MvLyricsPlanForTest?.Beats.Count ?? 0 },
                            "overwrite" => new { ok = true, result = "recording started (overwriting the active pattern)", beatsShown = beats, beatsPlanned = item0.MvLyricsPlanForTest?.Beats.Count ?? 0 },
                            "stopped" => new { ok = true, result = "recording finished" },
                            var other => new { ok = false, result = other },
                        };
                    }
                    // Actions not matched above, including any non-record action missing from the
                    // cases, throw inside the UI lambda.
                    throw new ArgumentException($"unknown action '{action}'.");
            }
        }, 5000);
    }

    // ===== world_vrm_avatar =====
    // Trial: VRM items give this client its own avatar drawn inside the world
    // (Doc/world_vrm_trial_spec_2026-09.md): set assigns a VRM file to a
    // participant (path must exist), clear restores the figure, status lists the
    // assignments and each avatar's render state.
    static void RegisterWorldVrmTools(ToolTable t)
    {
        // Same registration pattern as the MV cue tool: descriptor, handler and the mutation flag.
        t.Add(
            WorldVrmToolDefinition(),
            args => WorldVrm(args),
            mutation: true);
    }

    /// <summary>
    /// Builds the world_vrm_avatar descriptor; besides action, the optional flags apply to the
    /// trial settings on any call.
    /// </summary>
    static object WorldVrmToolDefinition() =>
        new
        {
            name = "world_vrm_avatar",
            description =
                "Trial: draw an avatar in the world from a VRM file (local view only; not saved, not synced). " +
                "action: status (assignments, per-avatar load/render status, avatars in the open world) | " +
                "set (`path` = .vrm file; `userId` defaults to your own avatar) | " +
                "clear (`userId` defaults to yours) | " +
                "share (test-instance: upload `path` as your shared VRM without the license dialog, plus its figure) | " +
                "unshare (stop sharing: switch to a figure without a VRM) | " +
                "library (avatar library items with vrmId) | " +
                "switch (`figureId`: switch the active figure like the settings tab; a VRM-linked figure turns its VRM on) | " +
                "figure (render `path` (.vrm) to a figure PNG and add it to the avatar library as the active figure; returns error or null) | " +
                "capture (write the last program frame — the same image as Spout / F12 — to `path` as PNG). " +
                "Requires allowMutations.",
            inputSchema = new
            {
                type = "object",
                properties = new
                {
                    action = new { type = "string", @enum = new[] { "status", "set", "clear", "share", "unshare", "library", "switch", "figure", "capture" } },
                    path = new { type = "string", description = "set: VRM file path. capture: PNG output path." },
                    userId = new { type = "string", description = "set / clear: target avatar (default: yours)." },
                    figureId = new { type = "string", description = "switch: avatar library figure id (from action library)." },
                    forceOutline = new { type = "boolean", description = "set / status: add an outline to models whose MToon has none, overriding outline width mode None (default false)." },
                    springs = new { type = "boolean", description = "set / status: run spring bones (generated from the bone tree when the file has none; default true)." },
                    penetration = new { type = "boolean", description = "set / status: keep hair / skirts from sinking into the body (bone push + vertex push, Doc/world_vrm_penetration_study_2026-11.md; default true)." },
                    penetrationModel = new { type = "string", description = "with penetrationLevel: the model key (sha256 of a shared VRM, or a local file path) — see status.trial.penetrationByModel." },
                    penetrationLevel = new { type = "string", @enum = new[] { "Standard", "Weak", "Off" }, description = "per-model strength for penetrationModel (Weak = bone push only)." },
                    penetrationSkirtFollow = new { type = "boolean", description = "with penetrationModel: let the skirt follow the thighs (default false; no effect when status.trial.penetrationByModel[].skirtRoots is 0)." },
                    lookMode = new { type = "string", @enum = new[] { "Auto", "Cursor", "Camera", "Speaker" }, description = "where the VRM looks (Doc/world_vrm_avatar_liveliness_spec_2026-10.md §3.2)." },
                    lookOutsideWindow = new { type = "boolean", description = "the gaze also follows the mouse cursor moving outside the world window (default true)." },
                    framing = new { type = "string", @enum = new[] { "FullBody", "KneeUp", "BustUp" }, description = "camera framing (§5)." },
                },
                required = new[] { "action" },
            },
        };

    /// <summary>
    /// Applies the optional trial settings first, for every action including status, and does so on
    /// the calling thread rather than inside RunOnUi. A status call with springs=false therefore
    /// changes the setting and then reports it. Only share carries a test-instance gate.
    /// </summary>
    static object WorldVrm(JsonElement args)
    {
        var action = TryGetString(args, "action") ?? throw new ArgumentException("action is required.");
        // Each boolean is applied only when present, so omitted flags keep their current values.
        if (TryGetBool(args, "forceOutline") is { } outline)
        {
            WorldVrmTrial.ForceOutline = outline;
        }
        if (TryGetBool(args, "springs") is { } springs)
        {
            WorldVrmTrial.Springs = springs;
        }
        if (TryGetBool(args, "penetration") is { } penetration)
        {
            WorldVrmTrial.Penetration = penetration;
        }
        // The diagnostic
        // panel's per-model controls, exercised through MCP.
        if (TryGetString(args, "penetrationLevel") is { } level)
        {
            // The model key is resolved before the level is checked, so a missing penetrationModel
            // throws before an unknown level does.
            var target = WorldVrmTrial.ModelKey(
                TryGetString(args, "penetrationModel")
                ?? throw new ArgumentException("penetrationModel is required with penetrationLevel."));
            // Levels parse with case ignored, so "weak" matches Weak; an unparsable level throws
            // and nothing is set.
            if (!Enum.TryParse<WorldVrmPenetration>(level, true, out var parsed))
            {
                throw new ArgumentException($"unknown penetrationLevel '{level}'.");
            }
            WorldVrmTrial.SetPenetrationLevel(target, parsed);
        }
        if (TryGetBool(args, "penetrationSkirtFollow") is { } skirtFollow)
        {
            // Skirt follow needs its own penetrationModel and may be set with or without
            // penetrationLevel in the same call.
            WorldVrmTrial.SetSkirtFollow(
                WorldVrmTrial.ModelKey(
                    TryGetString(args, "penetrationModel")
                    ?? throw new ArgumentException("penetrationModel is required with penetrationSkirtFollow.")),
                skirtFollow);
        }
        // Doc/world_vrm_avatar_liveliness_spec_2026-10.md §3.2: the trial
        // parameters (gaze reaction source, outside the window or not).
        if (TryGetBool(args, "lookOutsideWindow") is { } outside)
        {
            WorldVrmTrial.LookOutsideWindow = outside;
        }
        if (TryGetString(args, "lookMode") is { } lookMode)
        {
            // lookMode and framing parse with case ignored; an unknown name throws before the
            // action runs. Settings applied earlier in this call stay applied.
            if (!Enum.TryParse<WorldVrmLookMode>(lookMode, true, out var parsed))
            {
                throw new ArgumentException($"unknown lookMode '{lookMode}'.");
            }
            WorldVrmTrial.LookMode = parsed;
        }
        if (TryGetString(args, "framing") is { } framing)
        {
            if (!Enum.TryParse<WorldVrmFraming>(framing, true, out var parsed))
            {
                throw new ArgumentException($"unknown framing '{framing}'.");
            }
            WorldVrmTrial.Framing = parsed;
        }
        switch (action)
        {
            case "status":
                // Doc/world_vrm_trial_spec_2026-09.md §4: which VRMs were
                // rejected at sign-in and why, and the world window's per-item
                // holds — both read through the open window (null without one).
                return RunOnUi(() => new
                {
                    assignments = WorldVrmTrial.AssignmentsForTest(),
                    models = WorldVrmTrial.ModelStatuses()
                        .Select(m => new
                        {
                            sha256 = m.Sha256,
                            userId = m.UserId,
                            figureId = m.FigureId,
                            status = m.Status,
                            reason = m.Reason,
                            fileSize = m.FileSize,
                            renderedAt = m.RenderedAt,
                        }),
                    gazeReaction = WorldVrmAvatar.GazeReactionForTest,
                    trial = new
                    {
                        lookOutsideWindow = WorldVrmTrial.LookOutsideWindow,
                        lookMode = WorldVrmTrial.LookMode.ToString(),
                        framing = WorldVrmTrial.Framing.ToString(),
                        // What the diagnostic panel shows (/status mirror).
                        springs = WorldVrmTrial.Springs,
                        penetration = WorldVrmTrial.Penetration,
                        penetrationByModel = WorldVrmTrial.PenetrationByModel()
                            .Select(r => new
                            {
                                model = r.Model,
                                triangles = r.Triangles,
                                skirtFollow = r.SkirtFollow,
                                skirtRoots = r.SkirtRoots,
                            }),
                    },
                    window = WorldWindow.Current?.VrmTrialStatusForTest(),
                }, 5000);
            case "set":
            case "clear":
            {
                // Doc/world_vrm_trial_spec_2026-09.md §4.1: an invalid path is an
                // ArgumentException — argument errors reach the caller as -32602
                // with the message, not as INTERNAL_ERROR.
                var path = action == "set"
                    ? TryGetString(args, "path") ?? throw new ArgumentException("path is required.")
                    : "";
                // The file check runs before any UI work, so a missing file is an argument error
                // and no assignment changes.
                if (path.Length > 0 && !File.Exists(path))
                {
                    throw new ArgumentException($"file not found: {path}");
                }
                return RunOnUi(() =>
                {
                    // userId falls back to the signed-in room user; with no room it is empty and
                    // the call fails.
                    var userId = TryGetString(args, "userId") ?? App.Room?.MyUserId ?? "";
                    if (userId.Length == 0)
                    {
                        throw new InvalidOperationException("not in a room.");
                    }
                    if (path.Length > 0)
                    {
                        // Assigns the VRM and then hooks figure events so the assignment is not
                        // hidden by a figure without a VRM.
                        WorldVrmTrial.SetAssignment(userId, path);
                        // World_vrm_figure_spec_2026-09.md §3.2/§3.3: a loaded
                        // VRM is the user's avatar — a current figure with no
                        // VRM (the built-in, or one already rendered) no longer
                        // shows it. Three layers so neither ordering of figure
                        // and vrm sets leaves the override stuck:
                        // 1. a library switch turns its figure's VRM on at once;
                        // 2. this VRM's own figure render turns VRM off when it
                        //    lands while its figure is active;
                        // 3. render completion (WorldVrmTrial.Notify) re-applies
                        //    the current state.
                        LocalAvatarJpeg.OnCurrentCleared += ForceVrm;
                        // ForceVrm is attached to both cleared events and detaches itself from
                        // both before acting, so whichever fires first turns the current figure's
                        // VRM on once.
                        LocalAvatarJpeg.CurrentCleared += ForceVrm;
                        // SelfVrm stays attached to both changed events and reapplies the self
                        // assignment on each change.
                        LocalAvatarJpeg.CurrentChanged += SelfVrm;
                        AvatarLibrary.CurrentChanged += SelfVrm;

                        void ForceVrm()
                        {
                            LocalAvatarJpeg.OnCurrentCleared -= ForceVrm;
                            LocalAvatarJpeg.CurrentCleared -= ForceVrm;
                            AvatarLibrary.SetCurrentVrmEnabledForTest(true);
                        }
                        void SelfVrm()
                        {
                            WorldVrmTrial.ApplyForSelf();
                            // When the current figure image is gone, ForceVrm is detached and the
                            // current figure's VRM is switched off instead.
                            if (LocalAvatarJpeg.Current is null)
                            {
                                LocalAvatarJpeg.OnCurrentCleared -= ForceVrm;
                                LocalAvatarJpeg.CurrentCleared -= ForceVrm;
                                AvatarLibrary.SetCurrentVrmEnabledForTest(false);
                            }
                        }
                    }
                    else
                    {
                        // An empty path means clear, which removes the user's assignment.
                        WorldVrmTrial.Clear(userId);
                    }
                    // ok=true is returned once the handlers are attached; the VRM loads
                    // afterwards.
                    return new { ok = true };
                }, 5000);
            }
            case "share":
            {
                // test-instance only: upload a local .vrm as this user's shared
                // VRM without the license dialog.
                if (!StartupOptions.IsTestInstance)
                {
                    // share is the only VRM action gated to the test instance.
                    throw new ArgumentException("share is restricted to --test-instance.");
                }
                var path = TryGetString(args, "path") ?? throw new ArgumentException("path is required.");
                // RunOnUi returns the upload task; up to 120 s are allowed before a
                // TimeoutException.
                var done = RunOnUi(() => ProfilePage.UploadSharedVrmForTest(path), 5000);
                if (!done.Wait(TimeSpan.FromSeconds(120))) throw new TimeoutException("share did not finish in 120 s.");
                // done.Result rethrows a failed upload wrapped in AggregateException, and
                // otherwise reports the task's result under result.
                return new { result = done.Result };
            }
            case "unshare":
            {
                // Stop sharing: switch to a figure without a VRM.
                var done = RunOnUi(ProfilePage.UnshareVrmForTest, 5000);
                if (!done.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("unshare did not finish in 30 s.");
                return new { result = done.Result };
            }
            case "library":
                // isCurrent is worked out per item by comparing its id with CurrentFigureId, and
                // hasPng says whether a figure image path is set.
                return RunOnUi(() => new
                {
                    current = AvatarLibrary.CurrentFigureId,
                    items = AvatarLibrary.Items
                        .Select(i => new
                        {
                            id = i.Id,
                            name = i.Name,
                            isCurrent = i.Id == AvatarLibrary.CurrentFigureId,
                            hasPng = i.FigurePngPath is not null,
                            vrmId = i.VrmId,
                            vrmEnabled = i.VrmEnabled,
                        }),
                }, 5000);
            case "switch":
            {
                // World_vrm_figure_spec_2026-09.md §3.4: switch the active figure
                // exactly as the settings dialog's click does; a linked VRM turns
                // on too.
                var figureId = TryGetString(args, "figureId") ?? throw new ArgumentException("figureId is required.");
                // Same wait pattern as unshare: the UI call returns a task that must finish within
                // 30 s.
                var done = RunOnUi(() => ProfilePage.SelectLibraryItemForTest(figureId), 5000);
                if (!done.Wait(TimeSpan.FromSeconds(30))) throw new TimeoutException("switch did not finish in 30 s.");
                return new { result = done.Result };
            }
            case "figure":
            {
                // Render the given .vrm and set it as the active figure via the
                // same user-settings path as the settings dialog's figure tab
                // (World_vrm_figure_spec_2026-09.md §6).
                var path = TryGetString(args, "path") ?? throw new ArgumentException("path is required.");
                // The task result is reported as is under result.
                var done = RunOnUi(() => ProfilePage.AddLocalVrmAsFigureForTest(path), 5000);
                // 60 s, not 30: the VRM model has to load before it renders.
                if (!done.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("figure did not finish in 60 s.");
                return new { result = done.Result };
            }
            case "capture":
            {
                // World_vrm_2_spec_2026-09.md §5: the same program frame as
                // Spout / F12, written as PNG.
                var path = TryGetString(args, "path") ?? throw new ArgumentException("path is required.");
                // The capture task's result is reported under error, and a 15 s wait bounds the
                // write.
                var done = RunOnUi(() => ScreenCapture.SaveProgramFrame(path), 5000);
                if (!done.Wait(TimeSpan.FromSeconds(15))) throw new TimeoutException("capture did not finish in 15 s.");
                return new { error = done.Result };
            }
            default:
                // An unknown action throws only after the trial settings above have already been
                // applied.
                throw new ArgumentException($"unknown action '{action}'.");
        }
    }

    // ===== world_vrm_motion =====
    // Idle motion library (archive/world_vrm_motion_library_2026-09.md):
    // import copies the file, preview_add plays it on the window's avatar,
    // action_set remaps the five actions, rename/delete manage clips.
    static void RegisterWorldVrmMotionTools(ToolTable t)
    {
        // Registers the VRM motion tool in the same way, with the mutation flag set.
        t.Add(
            WorldVrmMotionToolDefinition(),
            args => WorldVrmMotion(args),
            mutation: true);
    }
}
