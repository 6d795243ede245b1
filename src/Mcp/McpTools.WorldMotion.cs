namespace PribeZa.Mcp;

// The world tools: the VRM motion tool and the
// world test tool. They call request classes and world-window hooks of another design (see McpTools.World.cs);
// with McpTools.World.cs they stay out of the build.
public static partial class McpTools
{
    /// <summary>World VRM motion. One tool so the agent sees the whole surface: clips, hand control (screen brush or 3D), facial expressions, the
    /// gaze/hand settings, and the explicit VMC capture lifecycle.</summary>
    private static object WorldVrmMotionToolDefinition() => new
    {
        name = "world_vrm_motion",
        description = "VRM avatar motion (emotes / hand control / VMC capture), synced to the room over 'm' packets. action: status (motion state of "
            + "every avatar, VMC receiver) | clips (built-in emote list) | emote (`clip` id: play on your own VRM; same as the emote panel, also "
            + "sends the 2D fallback emote to old versions) | emote_stop | hand (`side` left/right, `mode` active/held/none, either `worldX`+`worldY` "
            + "(world point to reach, like Z/C + mouse, `depth` 0-1) or `x`,`y`,`z` (from the shoulder in arm lengths: out, up, forward), `shape`, "
            + "`palmFlipped` (test only: flip the palm direction that follows the hand position; the middle-click flip was withdrawn), "
            + "`wristTwist` / `wristBend` / `wristSwing` (degrees: twist about the forearm, bend toward the palm, swing of the fingertips within the "
            + "palm plane; Shift + drag sets them from the camera view)) | hand_drive (`key` z/c, `pointers` [[x,y],...] world points: same path as "
            + "holding the key and moving the mouse, honours the settings; `release`) | face (`face` name: set your own VRM face directly; or "
            + "`number` 0-9 with `worldX`+`worldY`: same path as pressing that point and the number key) | settings (get, or set any of "
            + "`handKeysMatchScreen`, `handMouseRelative`, `handMouseSpeed`, `lookYawDegrees`, `lookPitchDegrees`, `framing`, `selfSmoothMs`, "
            + "`remoteSmoothMs`, `handGrip`, `handGripBoth` (Wrist/Palm/Fingertip), `hideCursor`, `allowGrab`, `idlePose` "
            + "(Auto/Classic/HandsFront/HandsBehind/HandOnHip/ArmsCrossed/HoldArm/Relaxed/CoverMouth/Selected), `idleSelected` (what Selected uses: "
            + "comma-separated pose names and fidget ids idle_hair_tuck/idle_stretch/idle_fingers/idle_look_around/idle_neck_roll, \"none\" for "
            + "nothing, \"\" for the auto set), `guide` (show the press guides), "
            + "`open` (show the settings window), `tab` (with open: Hands/Idle/Look/Smooth/Drawing/External)) | grab (`target` user id, default "
            + "yourself; `pointers` [[x,y],...] world points: first one picks what to hold, the rest pull it, within the reach of your hand `side`; "
            + "`release`) | emote_panel (open the right-click emote panel for yourself, centred on the world) | turn (`degrees`: turn your own VRM "
            + "about the vertical axis, + faces screen right; `easeMs` 0 = at once, 1000 = like releasing the drag. Without `degrees` returns the "
            + "current turn) | log (`log` start/stop/status: record each drawn frame's mouse/keys/grab, the VRM pose input and bone positions to "
            + "vrm_motion_logs/*.csv, same as the avatar menu) | walk (walk your own avatar like W/A/S/D + Space, VRM or picture: `keys` any of "
            + "\"wasd\" plus \"shift\" for the fast walk, held until the next walk call; `jump` true presses Space once; `release` lets go of every "
            + "key. Returns each avatar's foot, lift, walk weight and whether a remote one follows Move) | walk_status (the same report without "
            + "pressing) | vmc_start (`port`, default 39539; listens on 127.0.0.1) | vmc_stop | block (`value` true/false: the world owner's 'do not "
            + "receive VRM motion', sent with the settings). Requires allowMutations.",
        inputSchema = new
        {
            type = "object",
            properties = new
            {
                action = new { type = "string", @enum = new[] { "status", "clips", "emote", "emote_stop", "hand", "hand_drive", "face", "settings", "grab", "log", "emote_panel", "turn", "walk", "walk_status", "vmc_start", "vmc_stop", "block" } },
                keys = new { type = "string", description = "walk: keys held (any of w/a/s/d, plus shift)." },
                jump = new { type = "boolean", description = "walk: press Space once." },
                log = new { type = "string", @enum = new[] { "start", "stop", "status" }, description = "log: record every drawn frame's input and VRM pose to a CSV (analyse with VrmRenderTest --motion-log)." },
                clip = new { type = "string", description = "emote: clip id (see action clips)." },
                side = new { type = "string", @enum = new[] { "left", "right" } },
                mode = new { type = "string", @enum = new[] { "active", "held", "none" } },
                worldX = new { type = "number" },
                worldY = new { type = "number" },
                depth = new { type = "number", description = "hand: how far in front of the body (0-1, default 0.6)." },
                // 3D hand path (relative to the shoulder, in arm lengths): out, up, and forward. Used when worldX/worldY aren't given.
                x = new { type = "number" },
                y = new { type = "number" },
                z = new { type = "number" },
                shape = new { type = "string", @enum = System.Enum.GetNames<WorldVrmHandShape>() },
                face = new { type = "string", @enum = System.Enum.GetNames<WorldVrmFace>() },
                degrees = new { type = "number", description = "turn: body turn in degrees (-180..180)." },
                easeMs = new { type = "integer", description = "turn: ease time in ms (0 = at once)." },
                number = new { type = "integer" },
                port = new { type = "integer" },
                // hand_drive: a pointer path as [[x,y],...] world points for the key at `key`.
                key = new { type = "string", @enum = new[] { "z", "c" } },
                pointers = new { type = "array", items = new { type = "array", items = new { type = "number" } } },
                release = new { type = "boolean" },
                head = new { type = "boolean", description = "grab: begin like a plain press on your own head (head pick, springs not checked first)." },
                palmFlipped = new { type = "boolean" },
                wristTwist = new { type = "number" },
                wristBend = new { type = "number" },
                wristSwing = new { type = "number" },
                handKeysMatchScreen = new { type = "boolean" },
                handMouseRelative = new { type = "boolean" },
                handMouseSpeed = new { type = "number" },
                lookYawDegrees = new { type = "integer" },
                lookPitchDegrees = new { type = "integer" },
                bodyAngleResponse = new { type = "integer" },
                bodyAngleMax = new { type = "integer" },
                bodyMoveResponse = new { type = "integer" },
                bodyMoveMax = new { type = "integer" },
                selfSmoothMs = new { type = "integer" },
                remoteSmoothMs = new { type = "integer" },
                handGrip = new { type = "string", @enum = System.Enum.GetNames<WorldVrmGrip>() },
                handGripBoth = new { type = "string", @enum = System.Enum.GetNames<WorldVrmGrip>() },
                hideCursor = new { type = "boolean" },
                allowGrab = new { type = "boolean" },
                idlePose = new { type = "string", @enum = System.Enum.GetNames<WorldVrmIdlePose>() },
                idleSelected = new { type = "string" },
                motionStyle = new { type = "string", @enum = System.Enum.GetNames<WorldVrmMotionStyle>(), description = "settings: motion style broadcast to the room (Neutral/Elegant/Cool/Cute)." },
                singMic = new { type = "boolean", description = "settings: hold one hand as a microphone while singing during a song." },
                talkGesture = new { type = "boolean", description = "settings: raise one hand and gesture on stressed syllables while talking." },
                guide = new { type = "boolean" },
                target = new { type = "string", description = "grab: user id of the avatar to hold (default yourself)." },
                framing = new { type = "string", @enum = System.Enum.GetNames<WorldVrmFraming>() },
                open = new { type = "boolean" },
                tab = new { type = "string", @enum = new[] { "Hands", "Idle", "Look", "Smooth", "Drawing", "External" }, description = "settings with open: the tab to show (default: keep / first)." },
                value = new { type = "boolean" },
            },
            required = new[] { "action" },
        },
    };

    /// <summary>
    /// Dispatches one world_vrm_motion call by its action. Missing action, unknown action, or a
    /// missing required argument throws ArgumentException before anything changes. Calls that touch
    /// the world window go through RunOnUi, while hub-only calls such as emote_stop, face by name,
    /// turn, vmc_start and vmc_stop run on the calling thread.
    /// </summary>
    private static object WorldVrmMotion(System.Text.Json.JsonElement args)
    {
        var action = TryGetString(args, "action") ?? throw new System.ArgumentException("action is required.");
        // One timestamp is read per call and passed to every hub method, so all changes made by a
        // single settings call carry the same time.
        var now = System.Environment.TickCount64;
        switch (action)
        {
            case "status":
                return new { motion = WorldVrmMotionHub.Describe(now), vmc = VmcReceiver.Current?.Describe(now), bpm = new { playing = WorldBeatClock.IsPlaying, bpm = WorldBeatClock.Bpm } };
            case "clips":
                // A FallbackEmote of 0 is reported as null rather than cast to EmoteKind, so the
                // caller can tell apart clips with no 2D fallback.
                return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(WorldVrmClips.All, c => new { id = c.Id, number = c.Number, label = c.Label, durationSeconds = c.Duration, loop = c.Loop, beatsPerCycle = c.BeatsPerCycle, fallbackEmote = c.FallbackEmote == 0 ? null : ((EmoteKind)c.FallbackEmote).ToString() }));
            case "emote":
                {
                    McpTools.EmoteRequest emote = new McpTools.EmoteRequest();
                    var name = TryGetString(args, "clip") ?? throw new System.ArgumentException("clip is required.");
                    // The clip is resolved before switching to the UI thread, so an unknown id
                    // fails without touching the window.
                    emote.clip = WorldVrmClips.Find(name) ?? throw new System.ArgumentException($"unknown clip '{name}'.");
                    return RunOnUi<object?>(emote.Run);
                }
            case "emote_stop":
                WorldVrmMotionHub.StopLocalClip(now);
                return new { ok = true };
            case "hand":
                {
                    McpTools.HandRequest hand = new McpTools.HandRequest();
                    // Anything other than exactly "left", including a missing side, selects the
                    // right hand (1).
                    hand.side = TryGetString(args, "side") == "left" ? 0 : 1;
                    // Mode maps to held = 2, none = 0, and active or anything else = 1, so an
                    // unrecognised mode keeps the hand active.
                    hand.mode = TryGetString(args, "mode") switch { "held" => 2, "none" => 0, _ => 1 };
                    var shapeArg = TryGetString(args, "shape");
                    // An unknown or missing shape falls back to Open instead of throwing.
                    hand.shape = shapeArg is not null && System.Enum.TryParse<WorldVrmHandShape>(shapeArg, ignoreCase: true, out var s) ? s : WorldVrmHandShape.Open;
                    hand.worldX = TryGetDouble(args, "worldX");
                    hand.worldY = TryGetDouble(args, "worldY");
                    // The 3D target is always filled with its defaults (0.3 out, 0.4 up, 0.3
                    // forward in arm lengths), even when worldX/worldY are given and take
                    // priority.
                    hand.target = new System.Numerics.Vector3(
                        (float)(TryGetDouble(args, "x") ?? 0.3),
                        (float)(TryGetDouble(args, "y") ?? 0.4),
                        (float)(TryGetDouble(args, "z") ?? 0.3));
                    hand.depth = (float)(TryGetDouble(args, "depth") ?? 0.6);
                    hand.palmFlipped = TryGetBool(args, "palmFlipped") ?? false;
                    hand.wristTwist = (float)(TryGetDouble(args, "wristTwist") ?? 0);
                    hand.wristBend = (float)(TryGetDouble(args, "wristBend") ?? 0);
                    hand.wristSwing = (float)(TryGetDouble(args, "wristSwing") ?? 0);
                    return RunOnUi<object?>(hand.Run);
                }
            case "hand_drive":
                {
                    // Same path as holding the key and moving the mouse; pass `release` at the end to let the hand go.
                    McpTools.HandDriveRequest drive = new McpTools.HandDriveRequest();
                    // Only "c" selects C; a missing or other key drives Z.
                    drive.key = TryGetString(args, "key") == "c" ? Windows.System.VirtualKey.C : Windows.System.VirtualKey.Z;
                    // Each pointer must be an array of at least two numbers. A shorter entry or a
                    // non-number fails in JsonElement indexing or GetSingle rather than being
                    // skipped. A missing pointers property gives an empty path.
                    drive.pointers = args.TryGetProperty("pointers", out var pointerArray) ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(pointerArray.EnumerateArray(), p => new System.Numerics.Vector2(p[0].GetSingle(), p[1].GetSingle()))) : [];
                    drive.release = TryGetBool(args, "release") ?? false;
                    return RunOnUi<object?>(drive.Run);
                }
            case "face":
                {
                    var faceName = TryGetString(args, "face");
                    if (faceName is not null)
                    {
                        if (!System.Enum.TryParse<WorldVrmFace>(faceName, ignoreCase: true, out var face))
                        {
                            throw new System.ArgumentException($"unknown face '{faceName}'.");
                        }
                        WorldVrmMotionHub.SetLocalFace(face, now);
                        return new { face = WorldVrmMotionHub.LocalFace.ToString(), line = WorldVrmMotionHub.Describe(now) };
                    }
                    // Same path as pressing that point and the number key.
                    McpTools.FaceRequest faceRequest = new McpTools.FaceRequest();
                    // The number arrives as a JSON number and is truncated toward zero, so 3.9
                    // becomes face key 3.
                    faceRequest.number = (int)(TryGetDouble(args, "number") ?? throw new System.ArgumentException("face or number is required."));
                    faceRequest.x = TryGetDouble(args, "worldX") ?? throw new System.ArgumentException("worldX is required.");
                    faceRequest.y = TryGetDouble(args, "worldY") ?? throw new System.ArgumentException("worldY is required.");
                    return RunOnUi<object?>(faceRequest.Run);
                }
            case "walk":
                // Walk your own avatar the way W/A/S/D walks it: the keys are held until the next call, so press with keys, then release.
                {
                    McpTools.WalkRequest walk = new McpTools.WalkRequest();
                    // A missing keys string becomes empty, which holds no walk keys.
                    walk.keys = TryGetString(args, "keys") ?? "";
                    walk.jump = TryGetBool(args, "jump") ?? false;
                    walk.release = TryGetBool(args, "release") ?? false;
                    return RunOnUi<object?>(walk.Run);
                }
            case "walk_status":
                // The same report as walk, returned without pressing keys.
                return RunOnUi<object?>(() => WorldController.Instance.WindowForTest.LocomotionStatusForTest());
            case "turn":
                {
                    // Without degrees this is a read-only query of the current turn.
                    if (TryGetDouble(args, "degrees") is { } deg)
                    {
                        // easeMs defaults to 0, which turns at once.
                        WorldVrmMotionHub.SetLocalTurn((float)deg, now, (int)(TryGetDouble(args, "easeMs") ?? 0));
                    }
                    return new { turn = WorldVrmMotionHub.LocalTurnDegrees(now), line = WorldVrmMotionHub.Describe(now) };
                }
            case "settings":
            {
                McpTools.GuideRequest guideRequest = new McpTools.GuideRequest();
                if (TryGetBool(args, "handKeysMatchScreen") is { } kms)
                {
                    WorldVrmTrial.HandKeysMatchScreen = kms;
                }
                if (TryGetBool(args, "handMouseRelative") is { } mrl)
                {
                    WorldVrmTrial.HandMouseRelative = mrl;
                }
                if (TryGetDouble(args, "handMouseSpeed") is { } spd)
                {
                    WorldVrmTrial.HandMouseSpeed = (float)spd;
                }
                if (TryGetString(args, "framing") is { } frm && System.Enum.TryParse<WorldVrmFraming>(frm, ignoreCase: true, out WorldVrmFraming parsedFraming))
                {
                    WorldVrmTrial.Framing = parsedFraming;
                }
                // Look limits are always written back. Any value left out is replaced by its
                // current value, so a settings call that gives neither yaw nor pitch re-sends the
                // same limits.
                var (currentYaw, currentPitch) = WorldVrmMotionHub.LocalLookLimits;
                int yaw = (int)(TryGetDouble(args, "lookYawDegrees") ?? currentYaw);
                int pitch = (int)(TryGetDouble(args, "lookPitchDegrees") ?? currentPitch);
                WorldVrmMotionHub.SetLocalLookLimits(yaw, pitch, now);
                AvatarBodyFollow follow = WorldVrmMotionHub.LocalBodyFollow;
                // The four body-follow values are merged with the current ones and passed through
                // AvatarBodyFollow.Clamped. The stored result is read back afterwards, so the
                // reply shows the clamped values and not the requested ones.
                int angleResponse = (int)(TryGetDouble(args, "bodyAngleResponse") ?? follow.AngleResponse);
                int angleMax = (int)(TryGetDouble(args, "bodyAngleMax") ?? follow.AngleMax);
                int moveResponse = (int)(TryGetDouble(args, "bodyMoveResponse") ?? follow.MoveResponse);
                int moveMax = (int)(TryGetDouble(args, "bodyMoveMax") ?? follow.MoveMax);
                WorldVrmMotionHub.SetLocalBodyFollow(AvatarBodyFollow.Clamped(angleResponse, angleMax, moveResponse, moveMax), now);
                follow = WorldVrmMotionHub.LocalBodyFollow;
                // Smoothing delays are rewritten on every settings call, with the current values
                // filling any that were left out.
                int selfDelay = (int)(TryGetDouble(args, "selfSmoothMs") ?? WorldVrmMotionHub.SelfDelayMs);
                int remoteDelay = (int)(TryGetDouble(args, "remoteSmoothMs") ?? WorldVrmMotionHub.RemoteDelayMs);
                WorldVrmMotionHub.SetDisplayDelays(selfDelay, remoteDelay);
                // Unknown enum names are ignored silently here, as they are for framing,
                // handGripBoth, idlePose and motionStyle. An invalid value leaves the setting
                // unchanged and does not raise an error.
                if (TryGetString(args, "handGrip") is { } grip && System.Enum.TryParse<WorldVrmGrip>(grip, ignoreCase: true, out WorldVrmGrip parsed))
                {
                    WorldVrmTrial.HandGrip = parsed;
                }
                if (TryGetString(args, "handGripBoth") is { } gripBoth && System.Enum.TryParse<WorldVrmGrip>(gripBoth, ignoreCase: true, out WorldVrmGrip parsedBoth))
                {
                    WorldVrmTrial.HandGripBoth = parsedBoth;
                }
                if (TryGetBool(args, "hideCursor") is { } hide)
                {
                    WorldVrmTrial.HideCursorWhileHand = hide;
                }
                if (TryGetBool(args, "allowGrab") is { } allow)
                {
                    // LocalNoGrab is the inverse of allowGrab.
                    WorldVrmMotionHub.SetLocalNoGrab(!allow, now);
                }
                // idleSelected is applied before idlePose, so a single call that sets both stores
                // the set before the pose that uses it.
                if (TryGetString(args, "idleSelected") is { } idleSelArg)
                {
                    // "none" (after trimming) stores the fixed set value 32768u. Any other text,
                    // including an empty string, is passed to SetFromText.
                    WorldVrmMotionHub.SetLocalIdleSet(idleSelArg.Trim() == "none" ? 32768u : WorldVrmIdlePoses.SetFromText(idleSelArg), now);
                }
                if (TryGetString(args, "idlePose") is { } idle && System.Enum.TryParse<WorldVrmIdlePose>(idle, ignoreCase: true, out WorldVrmIdlePose parsedIdle))
                {
                    WorldVrmMotionHub.SetLocalIdlePose(parsedIdle, now);
                }
                if (TryGetBool(args, "singMic") is { } sm)
                {
                    WorldVrmMotionHub.LocalSingMic = sm;
                }
                if (TryGetBool(args, "talkGesture") is { } tg)
                {
                    WorldVrmMotionHub.LocalTalkGesture = tg;
                }
                if (TryGetString(args, "motionStyle") is { } styleArg && System.Enum.TryParse<WorldVrmMotionStyle>(styleArg, ignoreCase: true, out WorldVrmMotionStyle parsedStyle))
                {
                    WorldVrmMotionHub.SetLocalMotionStyle(parsedStyle, now);
                }
                // The guide change goes through the UI thread. The settings written above are
                // applied directly on the calling thread.
                if (TryGetBool(args, "guide") is { } guide)
                {
                    guideRequest.guide = guide;
                    RunOnUi<object?>(guideRequest.Run);
                }
                string? opened = null;
                // Only open = true opens the window. A tab given without open is ignored.
                if (TryGetBool(args, "open") is { } openIt && openIt)
                {
                    opened = RunOnUi<string?>(() => WorldController.Instance.WindowForTest.OpenVrmSettingsForTest(TryGetString(args, "tab")));
                }
                // The reply is built from the stored state after every write, so it shows what
                // actually took effect, including clamped and ignored values.
                return new
                {
                    values = WorldVrmTrial.Snapshot(),
                    lookLimits = new { yawDegrees = WorldVrmMotionHub.LocalLookLimits.Item1, pitchDegrees = WorldVrmMotionHub.LocalLookLimits.Item2 },
                    bodyFollow = new { angleResponse = follow.AngleResponse, angleMax = follow.AngleMax, moveResponse = follow.MoveResponse, moveMax = follow.MoveMax },
                    smoothing = new { selfMs = WorldVrmMotionHub.SelfDelayMs, remoteMs = WorldVrmMotionHub.RemoteDelayMs },
                    handGrip = new { single = WorldVrmTrial.HandGrip.ToString(), both = WorldVrmTrial.HandGripBoth.ToString() },
                    hideCursor = WorldVrmTrial.HideCursorWhileHand,
                    allowGrab = !WorldVrmMotionHub.LocalNoGrab,
                    idlePose = WorldVrmMotionHub.LocalIdlePose.ToString(),
                    idleSelected = WorldVrmIdlePoses.SetToText(WorldVrmMotionHub.LocalIdleSet),
                    motionStyle = WorldVrmMotionHub.LocalMotionStyle.ToString(),
                    singMic = WorldVrmMotionHub.LocalSingMic,
                    talkGesture = WorldVrmMotionHub.LocalTalkGesture,
                    opened,
                };
            }
            case "grab":
                {
                    // Press a point on an avatar with the given hand (left/right) and pull it within the hand's reach.
                    McpTools.GrabRequest grab = new McpTools.GrabRequest();
                    grab.grabPointers = args.TryGetProperty("pointers", out var points) ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(points.EnumerateArray(), p => new System.Numerics.Vector2(p[0].GetSingle(), p[1].GetSingle()))) : [];
                    grab.grabTarget = TryGetString(args, "target");
                    grab.grabRelease = TryGetBool(args, "release") ?? false;
                    // Unlike hand, a missing or unrecognised side stays null here instead of
                    // defaulting to the right hand.
                    grab.grabHand = TryGetString(args, "side") switch { "left" => 0, "right" => 1, null => null, _ => null };
                    grab.grabHead = TryGetBool(args, "head") ?? false;
                    return RunOnUi<object?>(grab.Run);
                }
            case "emote_panel":
                return RunOnUi<object?>(() => new { opened = WorldController.Instance.WindowForTest.OpenSelfEmotePickerForTest() });
            case "log":
                {
                    McpTools.LogRequest logRequest = new McpTools.LogRequest();
                    // A missing log sub-action reports status and does not start or stop logging.
                    logRequest.logAction = TryGetString(args, "log") ?? "status";
                    return RunOnUi<object?>(logRequest.Run);
                }
            case "vmc_start":
                // The port is truncated to int; a missing port uses 39539.
                var port = TryGetDouble(args, "port") ?? 39539;
                // Start reports failure through ok and error instead of throwing. vmc describes
                // whichever receiver is current after the attempt.
                return new { ok = VmcReceiver.Start((int)port, out var error), error, vmc = VmcReceiver.Current?.Describe(now) };
            case "vmc_stop":
                VmcReceiver.Stop();
                return new { ok = true };
            case "block":
                // The world owner's "do not receive VRM motion": sent to everyone with the settings.
                McpTools.BlockRequest block = new McpTools.BlockRequest();
                // Value is required so that block is never toggled by a call that leaves it out.
                block.value = TryGetBool(args, "value") ?? throw new System.ArgumentException("value is required.");
                return RunOnUi<object?>(block.Run);
            default:
                throw new System.ArgumentException($"unknown action '{action}'.");
        }
    }

    private static void RegisterWorldAbsenceTools(ToolTable t)
    {
        t.Add(WorldTestToolDefinition(), args => WorldTest(args), mutation: true);
    }
}
