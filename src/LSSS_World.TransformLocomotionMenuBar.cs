/*
 * Serves the world window in three areas: a numeric position and size dialog for one selected
 * image or item, keyboard walking and jumping of the local avatar plus walking display for remote
 * avatars, and the native menu bar. Key-down handlers set claimed direction bits and a one-shot
 * jump flag. TickLocomotion re-polls which claimed keys are still held, steps the locomotion
 * model, writes the new rect into the scene and submits throttled previews and committed
 * operations. Remote avatars are placed from sampled foot positions. ApplyLocomotionDisplay turns
 * velocities into the animation weight and step phase used for both. Menus come from per-menu
 * factories that read the current mode and ownership.
 */
#pragma warning disable IDE0060, RCS1163, RCS1170
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Vortice.Direct3D11;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.FileProperties;
using System.Threading.Tasks;

namespace PribeZa;

public sealed partial class LSSS_World
{
    /// <summary>
    /// Opens the transform dialog only in editing mode, for exactly one unlocked selected object
    /// that still has a rect in the scene; every other case returns silently.
    /// </summary>
    private void OpenSelectedTransformWindow()
    {
        if (!RequireEditingMode("位置とサイズの変更"))
        {
            return;
        }

        IReadOnlyList<WorldObjectRef> selectedReferences = SelectedStackedReferences();
        if (selectedReferences.Count != 1 || IsLocked(selectedReferences[0]))
        {
            return;
        }

        WorldObjectRef reference = selectedReferences[0];
        if (!scene.TryGetRect(reference, out WorldRect rect))
        {
            return;
        }
        // An open dialog is only brought forward. It keeps the reference it was created with, so
        // selecting another object does not retarget it.
        if (transformWindow is not null)
        {
            transformWindow.Activate();
            return;
        }

        string name;
        bool uniformResize;
        // Images always resize with a fixed aspect ratio; items do so only when they do not allow
        // free resize.
        if (reference.Kind == WorldObjectKind.Image)
        {
            WorldImageState? image = scene.Images.Find(candidate => candidate.ObjectId == reference.Id);
            if (image is null)
            {
                return;
            }
            name = SelectImageName(image);
            uniformResize = true;
        }
        else
        {
            WorldItemState? item = scene.Items.Find(candidate => candidate.ItemId == reference.Id);
            if (item is null)
            {
                return;
            }
            name = WorldItemCatalog.DisplayName(item);
            uniformResize = !item.AllowsFreeResize;
        }

        // The target may be null, in which case the dialog starts with rotation 0 and no flip.
        IWorldStackedObject? target = scene.FindStacked(reference);
        // The callback captures this reference, so later edits in the dialog keep applying to the
        // same object whatever is selected afterwards.
        WorldTransformWindow window = new(
            name, rect, uniformResize,
            target?.Rotation ?? 0, target?.Flip ?? WorldFlip.None,
            WorldEditCommands.CanRotate(target), WorldEditCommands.CanFlip(target),
            next => ApplyNumericTransformAsync(reference, next), PlacementArea);
        // The field is cleared only if it still points at this dialog, so a late close event
        // cannot wipe a newer dialog.
        WindowEventHooks.AddClosed(window, (_, _) =>
        {
            if (ReferenceEquals(transformWindow, window))
            {
                transformWindow = null;
            }
        });
        transformWindow = window;
        window.Activate();
    }

    /// <summary>
    /// Called from the dialog while it is open, so the mode, the lock and the object's existence
    /// are checked again here; each failure throws with a message instead of applying. The work is
    /// synchronous and the returned task is always already completed.
    /// </summary>
    private Task ApplyNumericTransformAsync(WorldObjectRef reference, WorldTransformInput next)
    {
        if (isBroadcastMode)
        {
            throw new InvalidOperationException("配信モード中は位置とサイズを変更できません。");
        }
        if (IsLocked(reference))
        {
            throw new InvalidOperationException("ロック中の項目は変更できません。");
        }
        if (!scene.TryGetRect(reference, out _))
        {
            throw new InvalidOperationException("対象がワールドから削除されています。");
        }

        WorldSyncOperation? operation = WorldEditCommands.ApplyNumericTransform(
            scene, reference, next.Rect, next.Rotation, next.Flip, PlacementArea);
        // A null operation means nothing needs to change, so nothing is submitted, marked dirty or
        // redrawn.
        if (operation is null)
        {
            return Task.CompletedTask;
        }

        WorldController.Instance.SubmitCommittedOperation(operation);
        MarkCloudDirty("ApplyNumericTransformAsync");
        RefreshSelectionOverlay();
        RefreshItemListWindow("ApplyNumericTransformAsync");
        RefreshImageListWindow();
        SceneCanvas?.Invalidate();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Close failures are swallowed and the field is cleared either way. The Closed hook's
    /// reference check makes the extra clear harmless.
    /// </summary>
    private void CloseTransformWindow()
    {
        try
        {
            transformWindow?.Close();
        }
        catch
        {
            // 破棄済み・未生成のウィンドウの Close 失敗は致命的でない。
        }
        transformWindow = null;
    }

    /// <summary>
    /// Only W, A, S and D map to directions; every other key, arrows included, yields None.
    /// </summary>
    private static WorldLocomotionKeys LocomotionKeyOf(Windows.System.VirtualKey key) =>
        key switch
        {
            Windows.System.VirtualKey.W => WorldLocomotionKeys.Up,
            Windows.System.VirtualKey.S => WorldLocomotionKeys.Down,
            Windows.System.VirtualKey.A => WorldLocomotionKeys.Left,
            Windows.System.VirtualKey.D => WorldLocomotionKeys.Right,
            _ => WorldLocomotionKeys.None,
        };

    /// <summary>テキスト入力へ打っている最中はアバターを歩かせない。</summary>
    private bool LocomotionFocusAllows(object? source, bool space)
    {
        bool TextEntry(object? value) => value is TextBox or PasswordBox or RichEditBox or AutoSuggestBox;
        if (TextEntry(source))
        {
            return false;
        }
        // The focused element is checked as well as the event source, because the key may be
        // routed from an element other than the text box that has focus.
        object? focused = null;
        try
        {
            XamlRoot? root = RootGrid.XamlRoot;
            if (root is not null)
            {
                focused = Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(root);
            }
        }
        catch (Exception)
        {
            // 取れないときは、Source での判定だけに任せる。
        }
        if (TextEntry(focused))
        {
            return false;
        }
        // Space はボタンへのフォーカスで押すと補助操作になる。キャンバス上の
        // フォーカスと Space だけはジャンプに使ってよい。
        return !space || focused is null || ReferenceEquals(focused, SceneCanvas) || ReferenceEquals(focused, RootGrid);
    }

    /// <summary>
    /// Sets self as soon as a shown local avatar is found, even when a later check refuses
    /// movement. TickSelfLocomotion relies on this to halt that avatar rather than skip it.
    /// </summary>
    private bool CanLocomoteSelf(out WorldAvatarState? self)
    {
        self = null;
        if (closed || isBroadcastMode)
        {
            return false;
        }
        // Test keys bypass the KeyboardWalk setting, so DriveLocomotionForTest works with keyboard
        // walking turned off.
        if (!scene.Settings.KeyboardWalk && locomotionTestKeys == WorldLocomotionKeys.None)
        {
            return false;
        }
        WorldAvatarState? avatar = scene.Avatars.Find(x => x.IsSelf);
        if (avatar is null || !scene.IsAvatarShown(avatar))
        {
            return false;
        }
        self = avatar;
        // Refuses while the user is dragging their own avatar, so the drag and walking do not both
        // move it.
        if (manipulating && activeObject.Kind == WorldObjectKind.Avatar && activeObject.Id == avatar.UserId)
        {
            return false;
        }
        if (vrmTurning)
        {
            return false;
        }
        if (WorldVrmMotionHub.IsGrabbedByOthers(avatar.UserId, Environment.TickCount64))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Claims a key only if it is Space or WASD, no Ctrl, Alt or Windows key is held, focus allows
    /// it and the avatar can move. Otherwise it returns false and leaves the event unhandled.
    /// </summary>
    private bool TryHandleLocomotionKeyDown(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        bool space = e.Key == Windows.System.VirtualKey.Space;
        WorldLocomotionKeys key = LocomotionKeyOf(e.Key);
        if (!space && key == WorldLocomotionKeys.None)
        {
            return false;
        }
        // Ctrl/Alt を伴う押下はショートカットに明け渡す。
        if (IsKeyDown(Windows.System.VirtualKey.Control)
            || IsKeyDown(Windows.System.VirtualKey.Menu)
            || IsKeyDown(Windows.System.VirtualKey.LeftWindows)
            || IsKeyDown(Windows.System.VirtualKey.RightWindows))
        {
            return false;
        }
        if (!LocomotionFocusAllows(e.OriginalSource, space))
        {
            return false;
        }
        if (!CanLocomoteSelf(out _))
        {
            return false;
        }
        e.Handled = true;
        if (space)
        {
            // Auto-repeat is ignored, so holding Space gives one jump per physical press.
            if (!e.KeyStatus.WasKeyDown)
            {
                locomotionJumpPressed = true;
            }
        }
        else
        {
            // Bits only accumulate here; they are removed on key-up or when HeldLocomotionKeys
            // finds the key no longer held.
            locomotionKeys |= key;
        }
        return true;
    }

    /// <summary>
    /// Returns true only for a direction key that was claimed on key-down. A Space release is
    /// claimed while locomotion is still active.
    /// </summary>
    private bool TryHandleLocomotionKeyUp(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        WorldLocomotionKeys key = LocomotionKeyOf(e.Key);
        if (key == WorldLocomotionKeys.None)
        {
            return e.Key == Windows.System.VirtualKey.Space && !locomotion.Idle;
        }
        bool consumed = (locomotionKeys & key) != 0;
        locomotionKeys &= ~key;
        return consumed;
    }

    /// <summary>
    /// Polls the physical key state so a key-up missed after focus moves cannot leave the avatar
    /// walking. It returns None whenever this window is not in the foreground. Only keys already
    /// claimed on key-down count, so W typed into a text box never starts a walk.
    /// </summary>
    private WorldLocomotionKeys HeldLocomotionKeys()
    {
        // Zero means the window handle has not been fetched yet; it is fetched once and cached.
        if (locomotionHwnd == 0)
        {
            locomotionHwnd = WindowNative.GetWindowHandle(this);
        }
        if (GetForegroundWindow() != locomotionHwnd)
        {
            return WorldLocomotionKeys.None;
        }

        WorldLocomotionKeys keys = WorldLocomotionKeys.None;
        void Check(WorldLocomotionKeys key, Windows.System.VirtualKey virtualKey)
        {
            // A negative GetAsyncKeyState result means the high bit is set, i.e. the key is down
            // right now.
            if ((locomotionKeys & key) != 0 && GetAsyncKeyState((int)virtualKey) < 0)
            {
                keys |= key;
            }
        }
        Check(WorldLocomotionKeys.Up, Windows.System.VirtualKey.W);
        Check(WorldLocomotionKeys.Down, Windows.System.VirtualKey.S);
        Check(WorldLocomotionKeys.Left, Windows.System.VirtualKey.A);
        Check(WorldLocomotionKeys.Right, Windows.System.VirtualKey.D);
        // Shift adds Fast only when at least one direction is held.
        if (keys != WorldLocomotionKeys.None && GetAsyncKeyState((int)Windows.System.VirtualKey.Shift) < 0)
        {
            keys |= WorldLocomotionKeys.Fast;
        }
        return keys;
    }

    private void TickLocomotion()
    {
        long ticks = Stopwatch.GetTimestamp();
        double now = (double)ticks / Stopwatch.Frequency;
        // dt is 0 on the first tick. Later it is the elapsed time in seconds, e.g. a tick
        // difference of 166,667 at a frequency of 10,000,000 gives dt ≈ 0.0167.
        double dt = locomotionLastTicks == 0 ? 0 : (double)(ticks - locomotionLastTicks) / Stopwatch.Frequency;
        locomotionLastTicks = ticks;
        // A separate millisecond clock is used for hub timestamps and preview throttling, while
        // now and dt drive the step model.
        long nowMs = Environment.TickCount64;
        TickSelfLocomotion(now, dt, nowMs);
        TickRemoteLocomotion(nowMs, dt);
    }

    private void TickSelfLocomotion(double now, double dt, long nowMs)
    {
        // When movement is refused, keys and the pending jump are dropped. With no shown avatar
        // the tick ends. Otherwise Halt runs once per refusal period, guarded by locomotionHalted,
        // and the step below still runs with no input so any motion in flight can settle and
        // commit.
        bool canMove = CanLocomoteSelf(out WorldAvatarState? self);
        if (!canMove)
        {
            locomotionKeys = WorldLocomotionKeys.None;
            locomotionJumpPressed = false;
            if (self is null)
            {
                return;
            }
            if (!locomotion.Idle && !locomotionHalted)
            {
                locomotion.Halt(now);
            }
            locomotionHalted = true;
        }
        else
        {
            locomotionHalted = false;
        }

        // Reconciles claimed keys with the physical state. Fast is stripped before storing because
        // Shift is never claimed as a key of its own.
        WorldLocomotionKeys held = locomotionKeys != WorldLocomotionKeys.None ? HeldLocomotionKeys() : WorldLocomotionKeys.None;
        locomotionKeys = held & ~WorldLocomotionKeys.Fast;
        WorldLocomotionKeys input = canMove ? held | locomotionTestKeys : WorldLocomotionKeys.None;
        bool jump = canMove && locomotionJumpPressed;
        // The jump flag is consumed every tick, so a press made while movement is refused is not
        // replayed later.
        locomotionJumpPressed = false;
        // Leaves early only when fully at rest: no input or jump, idle, nothing uncommitted, no
        // facing-driven turn, nothing being sent and no active display. self is non-null here
        // because the refused-with-no-avatar case already returned.
        if (input == WorldLocomotionKeys.None && !jump && locomotion.Idle && !locomotion.MovedSinceCommit
            && !locomotionLastStep.FacingDriven && !WorldAvatarLocomotionHub.LocalSending && !self!.LocomotionActive)
        {
            return;
        }

        WorldObjectRef reference = new(WorldObjectKind.Avatar, self!.UserId);
        if (!scene.TryGetRect(reference, out WorldRect rect))
        {
            return;
        }

        bool vrm = renderer.IsVrmAvatar(self.UserId);
        WorldLocomotionBody body = vrm && renderer.TryVrmLocomotionBody(self.UserId, out WorldLocomotionBody vrmBody)
            ? vrmBody
            : WorldLocomotionBody.Picture;
        float turn = vrm ? WorldVrmMotionHub.LocalTurnDegrees(nowMs) : 0f;
        bool wasMoving = locomotionLastStep.Moving;
        WorldLocomotionStep step = locomotion.Step(
            now, dt, input, jump, rect, body, locomotionGround.ForHeight(rect.Height, StageCanvas), turn);
        locomotionLastStep = step;
        // On the transition from standing to moving, the local VRM clip is stopped.
        if (vrm && step.Moving && !wasMoving)
        {
            WorldVrmMotionHub.StopLocalClip(nowMs);
        }

        if (step.Rect != rect)
        {
            scene.SetRect(reference, step.Rect);
            // Previews are throttled to at least 50 ms apart; if PreviewIntervalMs returned 33,
            // the 50 ms floor would apply.
            if (nowMs - locomotionLastPreviewMs >= Math.Max(50, WorldSettingsRules.PreviewIntervalMs(scene.Settings.SyncFps))
                && TryBuildTransformOperation(reference, out WorldSyncOperation preview))
            {
                locomotionLastPreviewMs = nowMs;
                WorldController.Instance.SubmitPreview(preview);
            }
        }
        // Commits only when the step reports one is due; previews alone do not mark the cloud copy
        // dirty.
        if (step.CommitDue && TryBuildTransformOperation(reference, out WorldSyncOperation committed))
        {
            WorldController.Instance.SubmitCommittedOperation(committed);
            MarkCloudDirty("TickSelfLocomotion");
        }

        if (vrm && !WorldVrmMotionHub.Blocked)
        {
            // A new turn is sent only when the wrapped difference from the last sent facing
            // exceeds 0.05. NaN means nothing has been sent yet, so the first facing-driven step
            // always sends.
            if (step.FacingDriven
                && (float.IsNaN(locomotionSentTurn) || Math.Abs(WorldAvatarLocomotion.Wrap(step.Facing - locomotionSentTurn)) > 0.05))
            {
                locomotionSentTurn = (float)step.Facing;
                WorldVrmMotionHub.SetLocalTurn(locomotionSentTurn, nowMs, 0);
            }
            if (step.FaceFrontDue)
            {
                // Resetting to NaN makes the next facing-driven step send its turn again after the
                // avatar has faced front.
                locomotionSentTurn = float.NaN;
                WorldVrmMotionHub.SetLocalTurn(0f, nowMs, 1000);
            }
        }

        // Broadcasts the foot point, the bottom centre of the rect. Receivers rebuild the rect
        // from it with their own size.
        WorldPoint foot = new(step.Rect.X + step.Rect.Width / 2, step.Rect.Y + step.Rect.Height);
        WorldAvatarLocomotionHub.SetLocal(in step, foot, nowMs);
        ApplyLocomotionDisplay(self, vrm, body, step.VelocityX, step.VelocityY, step.JumpElapsed, step.Lift, step.Fast, dt);
    }

    private void TickRemoteLocomotion(long nowMs, double dt)
    {
        foreach (WorldAvatarState avatar in scene.Avatars)
        {
            if (avatar.IsSelf)
            {
                continue;
            }

            // With no sample, the display is cleared once: Remove returns true only the first
            // time, and LocomotionActive covers avatars that were never in the driven set.
            if (!WorldAvatarLocomotionHub.TrySample(avatar.UserId, nowMs, out WorldRemoteLocomotion sample, out bool ended))
            {
                if (locomotionRemoteDriven.Remove(avatar.UserId) || avatar.LocomotionActive)
                {
                    ClearLocomotionDisplay(avatar);
                }
                continue;
            }

            locomotionRemoteDriven.Add(avatar.UserId);
            WorldObjectRef reference = new(WorldObjectKind.Avatar, avatar.UserId);
            // Keeps the current size and puts the foot at the sampled point. E.g. foot (500, 800)
            // with a 100×200 rect gives a rect at (450, 600). Non-finite samples leave the rect
            // alone.
            if (scene.TryGetRect(reference, out WorldRect rect) && double.IsFinite(sample.FootX) && double.IsFinite(sample.FootY))
            {
                WorldRect next = new(sample.FootX - rect.Width / 2, sample.FootY - rect.Height, rect.Width, rect.Height);
                if (next != rect)
                {
                    scene.SetRect(reference, next);
                }
            }

            bool vrm = renderer.IsVrmAvatar(avatar.UserId);
            WorldLocomotionBody body = vrm && renderer.TryVrmLocomotionBody(avatar.UserId, out WorldLocomotionBody vrmBody)
                ? vrmBody
                : WorldLocomotionBody.Picture;
            // Lift is the ground lift plus, during a jump, the timeline's lift fraction scaled by
            // the avatar's height.
            double lift = sample.GroundLift
                + (double.IsFinite(sample.JumpElapsed) ? WorldJumpTimeline.LiftFraction(sample.JumpElapsed) * avatar.Height : 0);
            // When the remote motion ends, the avatar leaves the driven set and gets zero velocity
            // and no jump. Its weight then blends down and its phase resets, while the ground lift
            // is kept.
            if (ended)
            {
                locomotionRemoteDriven.Remove(avatar.UserId);
                ApplyLocomotionDisplay(avatar, vrm, body, 0, 0, double.NaN, sample.GroundLift, false, dt);
            }
            else
            {
                ApplyLocomotionDisplay(avatar, vrm, body, sample.VelocityX, sample.VelocityY, sample.JumpElapsed, lift, sample.Fast, dt);
            }
        }
    }

    /// <summary>
    /// Shared by local and remote avatars. Velocities are converted with the body's world-per-meter
    /// scale for the avatar's height, floored at 1, and vertical world units count double. The
    /// weight moves toward 1 above a speed of 0.05, otherwise toward 0, at a rate that covers the
    /// full range in 0.2 s; e.g. dt 0.05 gives a blend of 0.25 per tick.
    /// </summary>
    private static void ApplyLocomotionDisplay(
        WorldAvatarState avatar, bool vrm, WorldLocomotionBody body,
        double vx, double vy, double jumpElapsed, double lift, bool fast, double dt)
    {
        double worldPerMeter = body.WorldPerMeter(Math.Max(1, avatar.Height));
        double metersX = vx / worldPerMeter;
        double metersY = vy / (worldPerMeter * 0.5);
        double speed = Math.Sqrt(metersX * metersX + metersY * metersY);
        float targetWeight = speed > 0.05 ? 1f : 0f;
        float blend = (float)Math.Clamp(dt / 0.2, 0, 1);
        avatar.LocomotionWeight = targetWeight > avatar.LocomotionWeight
            ? Math.Min(targetWeight, avatar.LocomotionWeight + blend)
            : Math.Max(targetWeight, avatar.LocomotionWeight - blend);
        // Tiny residues snap to exactly 0, so the phase reset below can trigger.
        if (avatar.LocomotionWeight < 0.001f)
        {
            avatar.LocomotionWeight = 0f;
        }

        double walkSpeed = body.Speed(false);
        // Stride is 0.82 × leg length when walking or 1.15 × when fast, scaled by the square root
        // of the clamped speed ratio. At exactly walking speed the ratio is 1, so stride = 0.82 ×
        // LegMeters. Fast speed is divided by 1.9 first, and the clamp keeps the factor between
        // 0.5 and about 1.41.
        double stride = (fast ? 1.15f : 0.82f) * body.LegMeters
            * Math.Sqrt(Math.Clamp(speed / Math.Max(walkSpeed, 0.001) / (fast ? 1.9 : 1), 0.25, 2));
        // Phase advances by distance over stride only on the ground; it is frozen in the air and
        // reset only once the weight has fully faded.
        if (speed > 0.01 && (!double.IsFinite(jumpElapsed) || !WorldJumpTimeline.Airborne(jumpElapsed)))
        {
            avatar.LocomotionStepPhase += speed * dt / stride;
        }
        else if (avatar.LocomotionWeight <= 0f)
        {
            avatar.LocomotionStepPhase = 0;
        }

        avatar.LocomotionVelocityX = vx;
        avatar.LocomotionVelocityY = vy;
        avatar.LocomotionJumpElapsed = jumpElapsed;
        // A non-finite lift is stored as 0.
        avatar.LocomotionLift = double.IsFinite(lift) ? lift : 0;
        avatar.LocomotionVrm = vrm;
        avatar.LocomotionFast = fast;
    }

    /// <summary>
    /// Returns the avatar's display fields to rest; LocomotionVrm is left as it was.
    /// </summary>
    private static void ClearLocomotionDisplay(WorldAvatarState avatar)
    {
        avatar.LocomotionWeight = 0f;
        avatar.LocomotionVelocityX = avatar.LocomotionVelocityY = 0;
        avatar.LocomotionJumpElapsed = double.NaN;
        avatar.LocomotionLift = 0;
        avatar.LocomotionStepPhase = 0;
        avatar.LocomotionFast = false;
    }

    /// <summary>
    /// True when an incoming avatar transform would fight locomotion: for self while locomotion is
    /// active or sending, and for others while they are in the remotely driven set.
    /// </summary>
    private bool LocomotionOwnsAvatarTransform(WorldSyncOperation operation)
    {
        if (operation.Kind != WorldSyncOperationKind.AvatarTransform)
        {
            return false;
        }
        WorldAvatarState? avatar = scene.Avatars.Find(x => x.UserId == operation.TargetUserId);
        if (avatar is null)
        {
            return false;
        }
        if (avatar.IsSelf)
        {
            return !locomotion.Idle || WorldAvatarLocomotionHub.LocalSending;
        }
        return locomotionRemoteDriven.Contains(avatar.UserId);
    }

    /// <summary>
    /// Applies only the size from an operation to a remote avatar and keeps its foot position, the
    /// bottom centre. Self, non-positive sizes and height changes under 0.5 are ignored. Avatars
    /// with an asset are first fitted to their source aspect.
    /// </summary>
    private void ApplyLocomotionSizeOnly(WorldSyncOperation operation)
    {
        WorldAvatarState? avatar = scene.Avatars.Find(x => x.UserId == operation.TargetUserId);
        if (avatar is null || avatar.IsSelf || operation.Height <= 0 || operation.Width <= 0)
        {
            return;
        }

        WorldObjectRef reference = new(WorldObjectKind.Avatar, avatar.UserId);
        if (!scene.TryGetRect(reference, out WorldRect rect) || Math.Abs(rect.Height - operation.Height) < 0.5)
        {
            return;
        }

        WorldRect source = new(0, 0, operation.Width, operation.Height);
        if (!string.IsNullOrEmpty(avatar.AssetKey))
        {
            source = WorldAvatarPlacement.FitToSourceAspect(
                source, avatar.SourceWidth, avatar.SourceHeight, StageCanvas);
        }

        double centerX = rect.X + rect.Width / 2;
        double footY = rect.Y + rect.Height;
        scene.SetRect(reference, new WorldRect(
            centerX - source.Width / 2,
            footY - source.Height,
            source.Width,
            source.Height));
    }

    /// <summary>
    /// Sets test keys from the characters w, s, a, d and f, or none when releasing; the word shift
    /// also adds Fast. They stay in effect until the next call, and the jump is queued only if the
    /// avatar can move now.
    /// </summary>
    internal object DriveLocomotionForTest(string keys, bool jump, bool release)
    {
        WorldLocomotionKeys now = WorldLocomotionKeys.None;
        if (!release)
        {
            string text = (keys ?? "").ToLowerInvariant();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                WorldLocomotionKeys key =
                    c == 'w' ? WorldLocomotionKeys.Up :
                    c == 's' ? WorldLocomotionKeys.Down :
                    c == 'a' ? WorldLocomotionKeys.Left :
                    c == 'd' ? WorldLocomotionKeys.Right :
                    c == 'f' ? WorldLocomotionKeys.Fast :
                    WorldLocomotionKeys.None;
                now |= key;
            }
        }
        if ((keys ?? "").Contains("shift", StringComparison.OrdinalIgnoreCase) && !release)
        {
            now |= WorldLocomotionKeys.Fast;
        }
        locomotionTestKeys = now;
        bool canRun = CanLocomoteSelf(out WorldAvatarState? self);
        if (jump && canRun)
        {
            locomotionJumpPressed = true;
        }
        return LocomotionStatusForTest(canRun, self);
    }

    internal object LocomotionStatusForTest()
    {
        bool can = CanLocomoteSelf(out WorldAvatarState? self);
        return LocomotionStatusForTest(can, self);
    }

    /// <summary>
    /// Builds an anonymous snapshot with rounded values; each avatar's x and y are its foot point,
    /// the bottom centre of its rect.
    /// </summary>
    private object LocomotionStatusForTest(bool can, WorldAvatarState? self)
    {
        WorldLocomotionStep step = locomotionLastStep;
        List<object> avatars = [];
        foreach (WorldAvatarState item in scene.Avatars)
        {
            avatars.Add(new
            {
                user_id = item.UserId,
                is_self = item.IsSelf,
                x = System.Math.Round(item.X + item.Width / 2d, 1),
                y = System.Math.Round(item.Y + item.Height, 1),
                height = System.Math.Round(item.Height, 1),
                weight = System.Math.Round(item.LocomotionWeight, 3),
                lift = System.Math.Round(item.LocomotionLift, 1),
                jump = double.IsFinite(item.LocomotionJumpElapsed) ? (double?)System.Math.Round(item.LocomotionJumpElapsed, 3) : null,
                velocity_x = System.Math.Round(item.LocomotionVelocityX, 1),
                velocity_y = System.Math.Round(item.LocomotionVelocityY, 1),
                phase = System.Math.Round(item.LocomotionStepPhase, 2),
                vrm = item.LocomotionVrm,
                remote = locomotionRemoteDriven.Contains(item.UserId),
                turn = item.IsSelf ? (double?)System.Math.Round(WorldVrmMotionHub.LocalTurnDegrees(Environment.TickCount64), 1) : null,
            });
        }
        return new
        {
            can_move = can,
            keys = (locomotionKeys | locomotionTestKeys).ToString(),
            moving = step.Moving,
            facing = System.Math.Round(step.Facing, 1),
            sending = WorldAvatarLocomotionHub.LocalSending,
            avatars,
        };
    }

    /// <summary>
    /// On failure the menu bar stays null and a crash report is written. Later calls go through ?.,
    /// so the window still works without a menu.
    /// </summary>
    private void CreateMenuBar()
    {
        try
        {
            nint hwnd = WindowNative.GetWindowHandle(this);
            menuBar = new NativeMenuBar(hwnd);
            BuildMenuBar();
            UpdatePinButton(pinned: false);
            WindowPin.Changed += OnWindowPinChanged;
            // The pin handler is removed when the window closes, so the subscription does not
            // outlive it.
            WindowEventHooks.AddClosed(this, () => WindowPin.Changed -= OnWindowPinChanged);
        }
        catch (Exception ex)
        {
            menuBar = null;
            CrashReport.Write("LSSS_World.CreateMenuBar", ex, null);
        }
    }

    /// <summary>
    /// Menus appear in this order; each entry pairs a caption with its access key and the factory
    /// that builds its items.
    /// </summary>
    private void BuildMenuBar() =>
        menuBar?.Build(
        [
            ("SyncueSong(&Y)", BuildRoomMenuMirror),
            ("ワールド(&W)", BuildWorldMenu),
            ("配信(&B)", BuildBroadcastMenu),
            ("編集(&E)", BuildEditMenu),
            ("選択(&S)", BuildSelectMenu),
            ("アイテム操作(&O)", BuildOperationMenu),
            ("アイテム追加(&I)", BuildInsertMenu),
            ("表示(&V)", BuildViewMenu),
            ("サウンド(&U)", BuildSoundMenu),
            ("アバター(&A)", BuildAvatarMenu),
            ("ヘルプ(&H)", BuildHelpMenu),
        ]);

    private void UpdatePinButton(bool pinned) => menuBar?.SetTrailingButton(new NativeMenuBar.TrailingButton(
        pinned ? "ピン留め中(&P)" : "ピン留め(&P)",
        pinned ? "\uE841" : "\uE718",
        pinned,
        "メニューバーのピン",
        TogglePin));

    /// <summary>
    /// Pin changes for other windows are ignored.
    /// </summary>
    private void OnWindowPinChanged(Microsoft.UI.Xaml.Window changed, bool pinned)
    {
        if (ReferenceEquals(changed, this))
        {
            UpdatePinButton(pinned);
        }
    }

    /// <summary>
    /// The toggle is queued on the UI dispatcher instead of running inside the menu callback.
    /// </summary>
    private void TogglePin() =>
        uiQueue.TryEnqueue(() => WindowPin.SetPinned(this, !WindowPin.IsPinned(this)));

    /// <summary>
    /// Owner-only entries are also disabled in broadcast mode. Settings stays open to everyone but
    /// is labelled as details for non-owners. Save is enabled only when CloudSaveBlockReason
    /// returns an empty string.
    /// </summary>
    private IReadOnlyList<MenuAction> BuildWorldMenu()
    {
        bool owner = WorldController.Instance.IsLocalRoomOwner;
        bool editable = !isBroadcastMode;
        return new List<MenuAction>
        {
            new("ワールド選択...", owner && editable, OpenLibraryWindow),
            new("新規作成...", owner && editable, OpenCreateWindow),
            new(owner ? "ワールド設定..." : "ワールド詳細...", editable, OpenSettingsWindow),
            new("背景変更...", owner && editable, OpenBackgroundPicker),
            new("いますぐ保存\tCtrl+S", CloudSaveBlockReason().Length == 0, SaveNow),
            new("ワールドを終了 (全員)...", WorldController.Instance.CanEndWorldForAll,
                () => uiQueue.TryEnqueue(() => ConfirmEndWorldForAllAsync().Forget("LSSS_World.EndWorldForAll"))),
            new("閉じる", true, () =>
                uiQueue.TryEnqueue(CloseFromUser)),
        };
    }

    /// <summary>
    /// Every owner-gated entry uses world ownership, unlike the world menu's room ownership. The
    /// screenshot needs an existing program scene target.
    /// </summary>
    private IReadOnlyList<MenuAction> BuildBroadcastMenu()
    {
        bool owner = WorldController.Instance.IsLocalWorldOwner;
        return new List<MenuAction>
        {
            new("配信パネル表示", owner, OpenBroadcastPanelWindow),
            new("シーンの順番変更...", owner, OpenSceneSwitcherWindow),
            new("スクリーンショット\tF12", latestProgramSceneTarget is not null, SaveWorldScreenshot),
            new("スクリーンショットのフォルダを開く", true, OpenScreenshotFolder),
            new("配信モード", owner, ToggleBroadcastMode,
                Check: isBroadcastMode ? MenuCheck.On : MenuCheck.Off),
            new("VRM の動きを受けない", owner, ToggleBlockVrmMotion,
                Check: WorldVrmMotionHub.Blocked ? MenuCheck.On : MenuCheck.Off),
            new("Spout 出力", true, ToggleSpoutOutput,
                Check: AppSetting.Instance.worldClientSetting.spoutOutputEnabled ? MenuCheck.On : MenuCheck.Off),
        };
    }
}
