namespace PribeZa;

using System.Diagnostics;
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.Effects;
using Windows.Foundation;
using Windows.UI;

internal sealed partial class WorldSceneRenderer : IDisposable
{
    private void RenderVrmFrame(CanvasDevice device, WorldSceneModel model, long nowMs)
    {
        var clockMs = WorldVrmClock.NowMs(nowMs);
        // From here on nowMs follows the avatar clock, not the caller's value, so motion, look and
        // diagnostics agree on one time base; voiceNowMs below stays on wall-clock Unix time for
        // voice and beat state.
        nowMs = (long)clockMs;
        // The host's canvas is gone (renderer device loss rebuilds it):
        // retained buffers must not outlive their device.
        if (vrmGpu is not null && vrmGpu.CanvasDevice != device)
        {
            // Slots are kept so their assets and per-user state survive; only GPU-bound instances
            // are dropped and rebuilt against the new device.
            DisposeVrm(keepSlots: true);
        }
        if (vrmGpu is null)
        {
            // Creation already failed on this device, so it is not retried every frame; a new
            // device after device loss clears this by no longer matching.
            if (ReferenceEquals(vrmGpuFailedDevice, device))
            {
                return;
            }
            try
            {
                vrmGpu = new WorldVrmGpu(device);
            }
            catch (Exception ex)
            {
                // Remembered per device so the next frame returns at once instead of throwing
                // again.
                vrmGpuFailedDevice = device;
                RenderDiagnostics.Record("vrm-gpu-failed", ex.Message);
                return;
            }
        }

        var voiceNowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // Simulation pass (spring physics, nodding, mesh skin, vertex push,
        // follow) for every stage, each at its own size this frame.
        foreach (var (slot, entry) in vrmFrame)
        {
            // Cleared first so a slot that throws part-way is never drawn with a half-built input
            // from this frame.
            slot.Prepared = false;
            try
            {
                // The instance is built lazily and reused across frames; FailVrmSlot nulls it so a
                // failed model is rebuilt from its asset on a later frame.
                slot.Instance ??= new WorldVrmInstance(vrmGpu!, slot.Asset);
                WorldVrmTrial.NoteModel(slot.Path, slot.Instance.Title, slot.Instance.SkirtFollowRoots);
                var penetration = WorldVrmTrial.PenetrationFor(slot.Path);
                var displayWidth = VrmDisplayPixels(entry.Width * displayScale);
                var displayHeight = VrmDisplayPixels(entry.Height * displayScale);
                slot.Instance.PenetrationGuard = penetration != WorldVrmPenetration.Off;
                // Vertex push only runs in Soft mode and at 100 or more display pixels tall; below
                // that its cost buys nothing visible.
                slot.Instance.PenetrationVertexPush = penetration is WorldVrmPenetration.Standard && displayHeight >= 100;
                slot.Instance.PenetrationSkirtFollow = WorldVrmTrial.SkirtFollowFor(slot.Path);
                var (surfaceWidth, surfaceHeight) = WorldVrmInstance.FitSurface(displayWidth, displayHeight, MaxVrmSurfaceSide);
                // The mic level is clamped to 0..1 and mapped over a -60 dB to 0 dB bar, so
                // anything at or below -60 dB reads as 0 and full scale as 1.
                var mic = (float)MeterMath.LinearToBarNormalized(Math.Clamp(entry.MicLevel, 0f, 1f), -60d, 0d);
                if (entry.IsSelf && vrmLook.TryTakePause(entry.UserId, nowMs))
                {
                    slot.Instance.NoteSpeechPause(clockMs / 1000d);
                }
                // NaN marks no beat phase this frame; the pose input receives it as is rather than
                // a made-up phase.
                var phase = WorldBeatClock.TryCyclePhase(voiceNowMs, 4f, out var cyclePhase) ? cyclePhase : float.NaN;
                var groove = dynamicItemContext.PlaybackActive && entry.Groove != WorldAvatarGroove.None;
                var display = WorldAvatarDisplayRules.Resolve(entry, voiceNowMs, dynamicItemContext.PlaybackActive);
                // Offset of the displayed position from the item's own position, in item sizes,
                // with Y flipped so up is positive; Math.Max(1, ...) keeps a zero-sized item from
                // dividing by zero. For example, displayed 20 px right of a 200 px wide item gives
                // X = 0.1.
                var motion = new Vector2(
                    (float)((display.X - entry.X) / Math.Max(1, entry.Width)),
                    (float)(-(display.Y - entry.Y) / Math.Max(1, entry.Height)));
                var look = VrmLookTarget(model, entry, display, nowMs, voiceNowMs);
                var movesBody = WorldVrmMotionHub.Fill(entry.UserId, nowMs, voiceNowMs, slot.Overlay);
                slot.DisplayX = display.X;
                slot.DisplayY = display.Y;
                slot.DisplayWidth = entry.Width;
                slot.DisplayHeight = entry.Height;
                var follow = WorldVrmMotionHub.BodyFollow(entry.UserId);
                // Motions that can throw the body out of the item's own
                // rectangle need surface headroom, or Fill clamps them
                // against the edge: bigger-than-default body follow because
                // the transform can find no centre at all, a bigger gesture
                // once a model rests, and a wave that covers its own bone's
                // cycle in a bigger arc.
                slot.Reach |= slot.Overlay.MovesBody
                    || follow.LargerThanDefault
                    || slot.Instance.IdleRaisesArms;
                var (bigGestures, bigMeans) = WorldVrmMotionHub.LookScales(entry.UserId);
                var input = new WorldVrmPoseInput(
                    clockMs / 1000d,
                    mic,
                    groove,
                    (int)WorldAvatarVoiceMotion.SeedOf(entry.UserId),
                    motion,
                    WorldVrmTrial.ForceOutline,
                    WorldVrmTrial.Springs,
                    look.HasValue,
                    look ?? default,
                    WorldVrmTrial.Framing,
                    slot.Reach,
                    bigGestures,
                    bigMeans,
                    follow,
                    dynamicItemContext.PlaybackActive,
                    WorldAvatarMotionAmount.Scale(entry.GrooveAmount),
                    movesBody ? slot.Overlay : null,
                    WorldVrmMotionHub.IdlePose(entry.UserId, out var idleStart),
                    idleStart,
                    !entry.IsSelf && WorldVrmMotionHub.TryIdleFollow(entry.UserId, nowMs, out var idleFollow) ? idleFollow : null,
                    !entry.IsSelf && WorldVrmMotionHub.TryLivelyFollow(entry.UserId, nowMs, out var livelyFollow) ? livelyFollow : null,
                    WorldVrmMotionHub.MotionStyle(entry.UserId),
                    phase,
                    entry.IsSelf && entry.LocomotionWeight <= 0f,
                    !entry.IsSelf && WorldVrmMotionHub.TryTalkFollow(entry.UserId, nowMs, out var talkFollow) ? talkFollow : null,
                    entry.IsSelf && WorldVrmMotionHub.LocalSingMic,
                    !entry.IsSelf || WorldVrmMotionHub.LocalTalkGesture,
                    new WorldVrmLocomotionInput(
                        true,
                        entry.X + (entry.Width / 2d),
                        entry.Y + entry.Height,
                        entry.Height,
                        double.IsFinite(entry.LocomotionJumpElapsed),
                        entry.LocomotionJumpElapsed,
                        entry.LocomotionWeight,
                        entry.LocomotionFast));
                // Draw reads SpeechPauses and the hand state after this
                // pass: both hold the moment a model looks away, and a
                // frame later the timing is gone.
                slot.Instance.PrepareSurface(displayWidth, displayHeight, in input, MaxVrmSurfaceSide);
                // Inputs and sizes are parked on the slot so the draw pass, under the device lock,
                // renders exactly what this pass prepared.
                slot.PendingInput = input;
                slot.PendingDisplayWidth = displayWidth;
                slot.PendingDisplayHeight = displayHeight;
                slot.PendingWidth = surfaceWidth;
                slot.PendingHeight = surfaceHeight;
                slot.PendingMoving = movesBody;
                slot.Prepared = true;
            }
            // Each stage stands alone: one that falls over (a model without
            // the VRMC_springBone extension, say) must not take the others
            // down with it or spin every frame behind the catch.
            catch (Exception ex) when (!device.IsDeviceLost(ex.HResult))
            {
                FailVrmSlot(slot, entry, ex);
            }
        }

        // Drawing happens after every slot is simulated, so the canvas lock is taken once per
        // frame, not once per avatar.
        DrawPreparedVrm(device, clockMs, nowMs);
        foreach (var (slot, entry) in vrmFrame)
        {
            // Draw failures are only recorded inside the lock; the slot is torn down here, after
            // the lock is released.
            if (slot.DrawFailure is { } drawFailure)
            {
                FailVrmSlot(slot, entry, drawFailure);
            }
        }
    }

    private void DrawPreparedVrm(CanvasDevice device, double clockMs, long nowMs)
    {
        // One lock for all slots; anything that disposes device resources is kept out of this
        // scope.
        using var canvasLock = device.Lock();
        foreach (var (slot, entry) in vrmFrame)
        {
            slot.DrawFailure = null;
            // Slots that failed or were skipped in the simulation pass are left unrendered and so
            // report no model this frame.
            if (!slot.Prepared || slot.Instance is null)
            {
                continue;
            }
            // A slot whose render fails is degraded instead of unwinding out
            // of the frame: it reports no model drawn and the failure is
            // surfaced in its status.
            try
            {
                var input = slot.PendingInput;
                var width = slot.PendingWidth;
                var height = slot.PendingHeight;
                var moving = slot.PendingMoving;
                slot.Instance.Render(slot.PendingDisplayWidth, slot.PendingDisplayHeight, in input, MaxVrmSurfaceSide);
                slot.RenderedThisFrame = true;
                if (WorldVrmMotionRecorder.Active)
                {
                    WorldVrmMotionRecorder.NoteAvatar(
                        entry.UserId,
                        entry.IsSelf,
                        slot.Path,
                        slot.Instance.Title,
                        in input,
                        moving ? slot.Overlay : null,
                        slot.Instance,
                        slot.DisplayX,
                        slot.DisplayY,
                        entry.Width,
                        entry.Height,
                        width,
                        height,
                        clockMs,
                        WorldVrmMotionRecorder.Input.QpcMs);
                }
                // The local avatar's idle, talk and lively cues as actually shown are fed back to
                // the motion hub, presumably so other state can follow what was drawn; seconds are
                // converted to whole milliseconds.
                if (entry.IsSelf && slot.Instance.TryIdleShown(out var localIdlePose, out var localIdleOrdinal, out var localCueStart, out var localCueReached))
                {
                    WorldVrmMotionHub.SetLocalIdleNow(localIdlePose, localIdleOrdinal, (long)Math.Round(localCueStart * 1000d), (long)Math.Round(localCueReached * 1000d), nowMs);
                }
                if (entry.IsSelf && slot.Instance.TryTalkShown(out var localTalkSide, out var localTalkOrdinal, out var localTalkStart, out var localTalkReached))
                {
                    WorldVrmMotionHub.SetLocalTalk(localTalkSide, localTalkOrdinal, localTalkStart, localTalkReached, nowMs);
                }
                if (entry.IsSelf && slot.Instance.TryLivelyShown(out var localIdleQuirk, out var localIdleQuirkStart, out var localIdleQuirkRight, out var localIdleQuirkMix, out var localIdleQuirkReach))
                {
                    WorldVrmMotionHub.SetLocalLively(localIdleQuirk, localIdleQuirkStart, localIdleQuirkRight, localIdleQuirkMix, localIdleQuirkReach, nowMs);
                }
                // Once-a-second diagnostics: cost, and how the model is behaving.
                if (nowMs - slot.ReportedAtMs > 1000)
                {
                    slot.ReportedAtMs = nowMs;
                    var ms = slot.Instance.LastRenderTicks * 1000d / Stopwatch.Frequency;
                    WorldVrmTrial.ReportStatus(entry.UserId, $"ok '{slot.Instance.Title}' {width}x{height} {ms:F2}ms/frame {slot.Instance.SpringSummary} outline={WorldVrmTrial.ForceOutline}");
                }
            }
            catch (Exception ex) when (!device.IsDeviceLost(ex.HResult))
            {
                slot.RenderedThisFrame = false;
                slot.DrawFailure = ex;
            }
        }
    }

    private static void FailVrmSlot(VrmSlot slot, WorldAvatarState avatar, Exception ex)
    {
        // The slot stays in the map with its error so status can show it; only the instance is
        // disposed.
        slot.Prepared = false;
        slot.Error = ex.Message;
        slot.Instance?.Dispose();
        slot.Instance = null;
        RenderDiagnostics.Record("vrm-render-failed", ex.Message);
        WorldVrmTrial.ReportStatus(avatar.UserId, "error " + ex.Message);
    }

    // The rendered surface of an avatar's model with the margins it extends
    // past the item rectangle.
    private bool TryGetVrmSurface(
        WorldAvatarState avatar,
        out CanvasBitmap? bitmap,
        out double padLeft,
        out double padTop,
        out double padRight,
        out double padBottom)
    {
        bitmap = null;
        padLeft = padTop = padRight = padBottom = 0;
        // Only a model drawn this frame counts, so a slot whose render failed is treated as having
        // no surface.
        if (vrmSlots.Count == 0 || !vrmSlots.TryGetValue(avatar.UserId, out var slot) || !slot.RenderedThisFrame || slot.Instance?.Surface is not { } surface)
        {
            return false;
        }
        bitmap = surface;
        padLeft = slot.Instance.PadLeft;
        padTop = slot.Instance.PadTop;
        padRight = slot.Instance.PadRight;
        padBottom = slot.Instance.PadBottom;
        return true;
    }

    // The body of the live model, for walking; Picture when no model was
    // drawn this frame.
    public bool TryVrmLocomotionBody(string userId, out WorldLocomotionBody body)
    {
        body = WorldLocomotionBody.Picture;
        return vrmSlots.TryGetValue(userId, out var slot)
            && slot.Instance is { } instance
            && slot.RenderedThisFrame
            && (body = instance.LocomotionBody).IsValid;
    }

    public bool IsVrmAvatar(string userId) =>
        vrmSlots.TryGetValue(userId, out var slot) && slot.Instance is not null && slot.RenderedThisFrame;

    // Whether a normalized item coordinate lands on the body, not on the
    // transparent margin around it.
    public bool VrmPixelVisible(string userId, double normalizedX, double normalizedY)
    {
        if (!vrmSlots.TryGetValue(userId, out var slot) || slot.Instance is not { Surface: { } surface } instance)
        {
            return false;
        }
        // The surface's own frame is the item's with its margins added and
        // scaled off.
        var surfaceX = (normalizedX + instance.PadLeft) / (1f + instance.PadLeft + instance.PadRight);
        var surfaceY = (normalizedY + instance.PadTop) / (1f + instance.PadTop + instance.PadBottom);
        // Points outside the padded surface cannot be on the body.
        if (surfaceX is < 0 or >= 1 || surfaceY is < 0 or >= 1)
        {
            return false;
        }
        try
        {
            var pixelX = Math.Clamp((int)(surfaceX * surface.SizeInPixels.Width), 0, (int)surface.SizeInPixels.Width - 1);
            var pixelY = Math.Clamp((int)(surfaceY * surface.SizeInPixels.Height), 0, (int)surface.SizeInPixels.Height - 1);
            var pixel = surface.GetPixelColors(pixelX, pixelY, 1, 1);
            // Alpha above 8 out of 255 counts as body, so nearly transparent edge pixels are
            // treated as margin.
            return pixel.Length == 1 && pixel[0].A > 8;
        }
        catch (Exception)
        {
            // A surface that cannot be read back falls back to a plain rectangle test: any point
            // inside the item counts as visible.
            return normalizedX is >= 0 and < 1 && normalizedY is >= 0 and < 1;
        }
    }

    // A world-pixel point inside the avatar's item rectangle mapped into the
    // model's surface frame, then into the model, so the visual hand follows
    // a drag inside the model.
    public bool TryVrmHandTarget(string userId, bool right, Vector2 worldPoint, float depth, out Vector3 target)
    {
        target = default;
        if (!vrmSlots.TryGetValue(userId, out var slot) || slot.Instance is not { } instance || slot.DisplayWidth <= 0)
        {
            return false;
        }
        // World pixels to fractions of the slot's display rectangle, recorded during the last
        // simulation pass, so these track the displayed position, not entry.X/Y.
        var surfaceX = (float)((worldPoint.X - slot.DisplayX) / slot.DisplayWidth);
        var surfaceY = (float)((worldPoint.Y - slot.DisplayY) / slot.DisplayHeight);
        return instance.TryHandTargetFromScreen(right, new Vector2(surfaceX, surfaceY), depth, out target);
    }

    public bool TryClampToVrmHandReach(string userId, bool right, ref Vector2 worldPoint)
    {
        if (!vrmSlots.TryGetValue(userId, out var slot) || slot.Instance is not { } instance || slot.DisplayWidth <= 0)
        {
            return false;
        }
        var surface = new Vector2(
            (float)((worldPoint.X - slot.DisplayX) / slot.DisplayWidth),
            (float)((worldPoint.Y - slot.DisplayY) / slot.DisplayHeight));
        if (!instance.TryClampToHandReach(right, ref surface))
        {
            return false;
        }
        // The clamped fraction is mapped back to world pixels with the same rectangle, so the
        // round trip is the inverse of the mapping above.
        worldPoint = new Vector2(
            (float)(slot.DisplayX + (surface.X * slot.DisplayWidth)),
            (float)(slot.DisplayY + (surface.Y * slot.DisplayHeight)));
        return true;
    }

    // One step from an edge point to a raw point: world points in, mapped
    // to surface fractions for the model, and the result and past-the-edge
    // state out.
    public bool TryStepVrmHandReach(
        string userId,
        bool right,
        Vector2 edge,
        Vector2 raw,
        Vector2 lastRaw,
        bool wasOutside,
        float pull,
        out Vector2 point,
        out bool outside)
    {
        point = raw;
        outside = false;
        if (!vrmSlots.TryGetValue(userId, out var slot) || slot.Instance is not { } instance || slot.DisplayWidth <= 0)
        {
            return false;
        }
        Vector2 ToFrame(Vector2 p) => new(
            (float)((p.X - slot.DisplayX) / slot.DisplayWidth),
            (float)((p.Y - slot.DisplayY) / slot.DisplayHeight));
        if (!instance.TryStepHandReach(right, ToFrame(edge), ToFrame(raw), ToFrame(lastRaw), wasOutside, pull, out var framePoint, out outside))
        {
            return false;
        }
        point = new Vector2(
            (float)(slot.DisplayX + (framePoint.X * slot.DisplayWidth)),
            (float)(slot.DisplayY + (framePoint.Y * slot.DisplayHeight)));
        return true;
    }

    // This frame's hand position as a world-pixel point — the same position
    // TryVrmHandTarget aims at.
    public bool TryVrmHandPoint(string userId, bool right, out Vector2 worldPoint)
    {
        worldPoint = default;
        if (!vrmSlots.TryGetValue(userId, out var slot) || slot.Instance is not { } instance || slot.DisplayWidth <= 0)
        {
            return false;
        }
        var surface = instance.BoneOnScreen(right ? WorldVrmBone.RightHand : WorldVrmBone.LeftHand);
        // A bone that did not project onto the screen gives non-finite values; those are rejected
        // rather than returned as a point.
        if (!float.IsFinite(surface.X) || !float.IsFinite(surface.Y))
        {
            return false;
        }
        // Back through the same fractions TryVrmHandTarget forward-resolves.
        worldPoint = new Vector2(
            (float)(slot.DisplayX + (surface.X * slot.DisplayWidth)),
            (float)(slot.DisplayY + (surface.Y * slot.DisplayHeight)));
        return true;
    }

    public bool TryVrmWristAxes(string userId, bool right, out Vector3 twist, out Vector3 bend, out Vector3 swing)
    {
        twist = bend = swing = default;
        return vrmSlots.TryGetValue(userId, out var slot)
            && slot.Instance is { } instance
            && instance.TryWristAxesOnScreen(right, out twist, out bend, out swing);
    }

    public bool TryVrmWristFrame(string userId, bool right, out WorldVrmWristFrame frame)
    {
        frame = default;
        return vrmSlots.TryGetValue(userId, out var slot)
            && slot.Instance is { } instance
            && instance.TryWristFrameOnScreen(right, out frame);
    }

    // The model's slot plus its live instance, or false when the slot is
    // gone, has no instance or has no display size.
    private bool TryVrmSlot(string userId, out VrmSlot slot, out WorldVrmInstance instance)
    {
        // Only assigned meaningfully when true is returned; callers must not use instance on
        // false.
        instance = null!;
        if (!vrmSlots.TryGetValue(userId, out slot) || slot.Instance is not { } found || slot.DisplayWidth <= 0)
        {
            return false;
        }
        instance = found;
        return true;
    }

    /// <summary>
    /// Assumes DisplayWidth is positive; callers go through TryVrmSlot first, which checks that.
    /// </summary>
    private static Vector2 WorldToFrame(VrmSlot slot, Vector2 world) => new(
        (float)((world.X - slot.DisplayX) / slot.DisplayWidth),
        (float)((world.Y - slot.DisplayY) / slot.DisplayHeight));

    public bool TryVrmGripOffset(string userId, bool right, WorldVrmGrip grip, WorldVrmHandShape shape, out Vector2 offset)
    {
        offset = default;
        if (!TryVrmSlot(userId, out var slot, out var instance) || !instance.TryGripOffsetOnScreen(right, grip, shape, out var surface))
        {
            return false;
        }
        // The surface-fraction offset scaled by the item's current world size.
        offset = new Vector2((float)(surface.X * slot.DisplayWidth), (float)(surface.Y * slot.DisplayHeight));
        return true;
    }

    public bool TryVrmFingertip(string userId, bool right, out Vector2 tip, out Vector2 direction)
    {
        tip = direction = default;
        if (!TryVrmSlot(userId, out var slot, out var instance)
            || !instance.TryFingertipOnScreen(right, out var surface, out direction))
        {
            return false;
        }
        tip = new Vector2(
            (float)(slot.DisplayX + (surface.X * slot.DisplayWidth)),
            (float)(slot.DisplayY + (surface.Y * slot.DisplayHeight)));
        return true;
    }

    public bool TryPickVrmHand(string userId, Vector2 world, out bool right)
    {
        right = false;
        return TryVrmSlot(userId, out var slot, out var instance) && instance.TryPickHand(WorldToFrame(slot, world), out right);
    }

    public bool TryPickVrmHandGrab(string userId, Vector2 world, out int node, out float depth, out float distance)
    {
        node = -1;
        depth = 0;
        distance = float.MaxValue;
        return TryVrmSlot(userId, out var slot, out var instance)
            && instance.TryPickHandGrab(WorldToFrame(slot, world), out node, out depth, out distance);
    }

    public bool TryPickVrmGrab(string userId, Vector2 world, bool springsOnly, out int node, out float depth, bool headToo = false)
    {
        node = -1;
        depth = 0;
        return TryVrmSlot(userId, out var slot, out var instance)
            && instance.TryPickGrab(WorldToFrame(slot, world), springsOnly, out node, out depth, headToo);
    }

    // A world point converted into model space at the grabbed bone's depth, so
    // a dragged node follows the pointer.
    public bool TryVrmGrabPosition(string userId, Vector2 world, float depth, out Vector3 position)
    {
        position = default;
        return TryVrmSlot(userId, out var slot, out var instance)
            && instance.TryScreenToModel(WorldToFrame(slot, world), depth, out position);
    }

    public bool IsVrmHeadNode(string userId, int node) =>
        TryVrmSlot(userId, out _, out var instance) && instance.IsHeadNode(node);

    public string? VrmHeadDragDebugForTest(string userId) =>
        TryVrmSlot(userId, out _, out var instance) ? instance.HeadDragDebugForTest() : null;

    public bool TryPickVrmHead(string userId, Vector2 world, out int node, out float depth)
    {
        node = -1;
        depth = 0;
        return TryVrmSlot(userId, out var slot, out var instance) && instance.TryPickHead(WorldToFrame(slot, world), out node, out depth);
    }

    public bool TryVrmNodePosition(string userId, int node, out Vector3 position)
    {
        position = default;
        return TryVrmSlot(userId, out _, out var instance) && instance.TryNodePosition(node, out position);
    }

    // Where the head top sits as a fraction of the avatar's item height,
    // clamped to [-0.25, 1].
    private bool TryGetVrmHeadTop(string userId, out float fraction)
    {
        fraction = 0;
        if (vrmSlots.Count == 0 || !vrmSlots.TryGetValue(userId, out var slot) || !slot.RenderedThisFrame || slot.Instance is not { } instance)
        {
            return false;
        }
        var headFraction = instance.HeadTopOnScreen.Y;
        if (!float.IsFinite(headFraction))
        {
            return false;
        }
        // Negative values mean the head top is above the item; the floor of -0.25 keeps a stray
        // projection from pulling layout far off.
        fraction = Math.Clamp(headFraction, -0.25f, 1f);
        return true;
    }

    private void DisposeVrm(bool keepSlots = false)
    {
        foreach (var slot in vrmSlots.Values)
        {
            slot.Instance?.Dispose();
            slot.Instance = null;
        }
        // keepSlots is used on device loss so slot state outlives the rebuilt GPU objects.
        if (!keepSlots)
        {
            vrmSlots.Clear();
        }
        vrmGpu?.Dispose();
        vrmGpu = null;
    }

    // Re-wraps a YouTube item's cached snapshot into this item's own options (the
    // snapshot cache is shared across items), rewrapping only when the options
    // or snapshot changed. Each wrap is the item's channel-name part plus its shape
    // part; the allow filter drops messages hidden by the item's options.
    private YouTubeChatLines YouTubeLinesFor(WorldYouTubeChatItemState item, YouTubeChatSnapshot snapshot)
    {
        if (!youTubeChatLines.TryGetValue(item.ItemId, out var lines))
        {
            // The line cache is simply cleared at 64 items rather than evicted one by one; a
            // cleared item just rewraps on its next frame.
            if (youTubeChatLines.Count >= 64)
            {
                youTubeChatLines.Clear();
            }
            youTubeChatLines[item.ItemId] = lines = new YouTubeChatLines();
        }
        // Snapshot identity and option revision are the only change checks; a new snapshot object
        // always forces a rewrap.
        if (ReferenceEquals(lines.Snapshot, snapshot) && lines.Revision == item.Options.Revision)
        {
            return lines;
        }
        lines.Snapshot = snapshot;
        lines.Revision = item.Options.Revision;
        lines.Lines.Clear();
        foreach (var message in snapshot.Messages)
        {
            if (!item.Options.Allows(message))
            {
                continue;
            }
            var shape = item.Options.ShapeParts(message, out var name);
            // Messages with neither name nor shape would produce an empty line and are skipped.
            if (shape.Length is 0 && name.Length is 0)
            {
                continue;
            }
            // The two spaces separate the name from the message text; with no name the shape
            // stands alone.
            lines.Lines.Add((message, name, shape, name.Length > 0 ? $"{name}  {shape}" : shape));
        }
        return lines;
    }

    // Per-layout memo of the measured layout height.
    private double YouTubeLayoutHeight(CanvasTextLayout layout)
    {
        if (youTubeLayoutHeights.TryGetValue(layout, out var cached))
        {
            return cached;
        }
        // Past 4000 entries the memo is dropped wholesale to bound memory.
        if (youTubeLayoutHeights.Count > 4000)
        {
            youTubeLayoutHeights.Clear();
        }
        double height;
        // A layout whose bounds cannot be read is stored as zero height, so it is not retried each
        // frame.
        try { height = layout.LayoutBounds.Height; }
        catch { height = 0; }
        youTubeLayoutHeights[layout] = height;
        return height;
    }

    // Avatar pictures by url, decoded lazily on first sight.
    private CanvasBitmap? YouTubeIcon(string url)
    {
        if (url.Length == 0 || textLayoutDevice is null) return null;
        // Bitmaps belong to one device; on a device change every cached icon is retired and the
        // cache restarts on the new device.
        if (!ReferenceEquals(youTubeIconDevice, textLayoutDevice))
        {
            foreach (var oldIcon in youTubeIcons.Values) Retire(oldIcon);
            youTubeIcons.Clear();
            youTubeIconDevice = textLayoutDevice;
        }
        if (youTubeIcons.TryGetValue(url, out var already)) return already;
        // Drawing one is cheap; CreateFromBytes for a brand-new icon is the
        // hitch, so only a couple start per frame.
        if (youTubeLayoutsThisFrame >= 2) return null;
        // Null while not seen yet: the fetch happens once and paints on a later frame.
        if (YouTubeIconCache.TryGetPixels(url) is not { } data) return null;
        // At capacity the whole icon cache is retired and cleared; icons are simply recreated when
        // seen again.
        if (youTubeIcons.Count >= MaxYouTubeIcons)
        {
            foreach (var old in youTubeIcons.Values) Retire(old);
            youTubeIcons.Clear();
        }
        // The cached pixels are taken as 64 by 64 BGRA, 4 bytes per pixel; data of any other size
        // would not match this call.
        var bitmap = CanvasBitmap.CreateFromBytes(textLayoutDevice, data, 64, 64, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized);
        youTubeIcons[url] = bitmap;
        // Counts toward the two-per-frame limit checked above.
        youTubeLayoutsThisFrame++;
        return bitmap;
    }
}
