/*
 * Handles the local user's VRM hand, grab and face-expression input, the guides that go with it,
 * and the motion log. Z/C key-downs press a hand; each frame UpdateVrmHands steps every held hand
 * toward the pointer, or turns its wrist while Shift or the right button is held, and sends the
 * result to WorldVrmMotionHub with SetLocalHand and SetLocalWrist. A key-up holds the hand in
 * place (mode 2) or withdraws it (mode 0). The vrmHand*, vrmWrist*, vrmReach* and vrmGrip* arrays
 * are indexed by side (0 left, 1 right). Internal *ForTest methods drive the same steps directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Web;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.UI;
using Microsoft.UI.Input;
using System.Threading.Channels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using NAudio.Wave;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI.Core;
using Microsoft.Web.WebView2.Core;
using WinRT;

namespace PribeZa;

public sealed partial class LSSS_World : Window
{
    // 左ボタンを押している間、つかんだものをポインター(手を出していればその手の点)へ引く。
    // 左ボタンを離したか、つかめなくなったら手を離す。
    private void UpdateVrmGrab()
    {
        // A grab started by DriveVrmGrabForTest is moved only by that method. Without this return,
        // the check below would end it at once, because the real left button is not held.
        if (!vrmGrabActive || vrmGrabForTest)
        {
            return;
        }
        // GetAsyncKeyState returns a short whose high (sign) bit marks a held key, so a
        // non-negative value means the left button is up. The grab also ends as soon as the hub
        // says the target can no longer be grabbed.
        if (GetAsyncKeyState(VkLeftButton) >= 0 || !WorldVrmMotionHub.CanGrab(vrmGrabTarget))
        {
            EndVrmGrab();
            return;
        }
        // While hands are out, the grab follows whichever hand keys are held right now. When no
        // hand is out, vrmGrabHand keeps its last values.
        if (VrmHandActive)
        {
            vrmGrabHand[0] = vrmHandKeyDown[0];
            vrmGrabHand[1] = vrmHandKeyDown[1];
        }
        var pointer = WorldVrmTrial.DesktopPointer.Position;
        // In relative mode the grab is pulled to the hand point instead of the raw pointer. Side 0
        // is checked before side 1, so when both hands qualify the right hand's point wins.
        if (WorldVrmTrial.HandMouseRelative)
        {
            for (int side = 0; side < 2; side++)
            {
                if (vrmGrabHand[side] && vrmHandPointStarted[side])
                {
                    pointer = vrmHandPoint[side];
                }
            }
        }
        StepVrmGrab(pointer);
    }

    // 手を離した。掴んでいたものは置いたままにする。
    private void EndVrmGrab()
    {
        // Both flags are cleared here, so this also ends a grab started by the test driver.
        vrmGrabActive = false;
        vrmGrabForTest = false;
        WorldVrmMotionHub.ClearLocalGrab();
    }

    // 回帰テスト用: 与えた点の列で VRM をつかんで引き、つかんだ結果を返す。
    // head なら自分の頭を拾って引く。hand はつかんでいる手(0 = 左、1 = 右)。
    internal object DriveVrmGrabForTest(string target, System.Numerics.Vector2[] pointers, bool release, int? hand, bool head = false)
    {
        // A new grab starts only when none is active and at least one point is given. If an
        // earlier call left a grab active (release false), these points continue that grab. An
        // empty target means the local user.
        if (!vrmGrabActive && pointers.Length > 0)
        {
            var user = string.IsNullOrEmpty(target) ? LocalWorldUserId() : target;
            // Head mode only accepts the local user's own avatar: it picks the head node under the
            // first point, then begins a returning grab on it. If picking or beginning fails,
            // nothing is stepped and grabbed=false is returned.
            if (!(head
                    ? user == LocalWorldUserId() && renderer.TryPickVrmHead(user, pointers[0], out var headNode, out var headDepth)
                    && BeginVrmGrabReturning(user, headNode, headDepth, pointers[0])
                    : TryBeginVrmGrab(user, pointers[0])))
            {
                return new
                {
                    grabbed = false,
                    target = user
                };
            }
            // Marks the grab as test-driven so UpdateVrmGrab neither steps it nor ends it between
            // calls.
            vrmGrabForTest = true;
        }
        // Overrides which hand holds the grab. A value other than 0 or 1 clears both sides.
        if (hand is { } side0)
        {
            vrmGrabHand[0] = side0 == 0;
            vrmGrabHand[1] = side0 == 1;
        }
        // Every point, including the one used to start the grab, is stepped in order. When no grab
        // is active, for example when the array is empty and no earlier grab exists, nothing
        // moves.
        foreach (var pointer in pointers)
        {
            if (vrmGrabActive)
            {
                StepVrmGrab(pointer);
            }
        }
        // The result is read before any release, so it reports the grab's state and not the
        // cleared one.
        var result = new
        {
            grabbed = vrmGrabActive,
            target = vrmGrabTarget,
            node = vrmGrabNode,
            depth = vrmGrabDepth,
            point = new float[] { vrmGrabLastPoint.X, vrmGrabLastPoint.Y },
            head = renderer.VrmHeadDragDebugForTest(vrmGrabTarget)
        };
        if (release)
        {
            EndVrmGrab();
        }
        return result;
    }

    // 手を出したら、手の印をしばらく出す。ポインターが動いたら消す。
    private void NoteVrmHandPressForGuide()
    {
        // The deadline and the pointer position at the press are read back in TickVrmGuides, which
        // hides the hand guide on timeout or once the pointer moves far enough.
        vrmHandGuideUntilMs = Environment.TickCount64 + VrmHandGuideMs;
        vrmHandGuidePointer = WorldVrmTrial.DesktopPointer.Position;
    }

    // 手の印に出す、その手を動かすキーの名前(Z か C)。
    private static string VrmHandKeyLabel(int side)
    {
        bool screen = WorldVrmTrial.HandKeysMatchScreen;
        // The label is "Z" when Z maps to this side, otherwise "C". Example: with
        // HandKeysMatchScreen on, Z maps to side 1, so side 1 shows "Z" and side 0 shows "C".
        return VrmHandSideForKey(VirtualKey.Z, screen) == side ? "Z" : "C";
    }

    // カーソルの横の案内と手の印を毎コマ直す。
    // 自分の顔を押さえているときは表情の案内を、手を出した直後は手の形の案内を出す。
    private void TickVrmGuides(long now)
    {
        if (VrmCursorGuide == null)
        {
            return;
        }
        var pointer = WorldVrmTrial.DesktopPointer.Position;
        // The face guide shows when the test flag forces it. Otherwise all of these must hold: the
        // left press landed on the own avatar, no hand is out, the own head is not being dragged,
        // the own avatar is VRM, and the left button is still down (a negative value means the
        // high bit is set).
        var grabbable = VrmGuideForTest
            || vrmFacePressed && !VrmHandActive && !VrmSelfHeadDragging()
                && SelfIsVrm() && GetAsyncKeyState(VkLeftButton) < 0;
        // 手を引っ込めたか、時間が過ぎたか、ポインターが動いたら手の案内を消す。
        if (vrmHandGuideUntilMs != 0
            && (!VrmHandActive || now >= vrmHandGuideUntilMs
                || Vector2.Distance(pointer, vrmHandGuidePointer) >= VrmHandGuideMoveWorld))
        {
            // Zeroing the deadline also empties the hand note chosen below, from this frame on.
            vrmHandGuideUntilMs = 0;
        }
        // The face note wins over the hand note when both apply.
        var talkNote = grabbable ? "数字キーで表情変更"
            : vrmHandGuideUntilMs != 0 ? "数字キーで手の形を変更・Shift か右ボタンを押しながら動かすと手首を回す"
            : "";
        var viewport = CurrentViewport();
        // With no note, or no usable viewport, the cursor guide and both hand-key labels are all
        // hidden.
        if (talkNote.Length == 0 || !viewport.IsUsable)
        {
            VrmCursorGuide.Visibility = Visibility.Collapsed;
            VrmHandGuideLeft.Visibility = Visibility.Collapsed;
            VrmHandGuideRight.Visibility = Visibility.Collapsed;
            return;
        }
        // Converts the pointer's world position to client coordinates. The guide is placed 14 and
        // 18 pixels right of and below the pointer.
        var world = viewport.WorldToClient(new WorldPoint(pointer.X, pointer.Y));
        // Text is reassigned only when it changes, so an unchanged note is not set again each
        // frame.
        if (VrmCursorGuideText.Text != talkNote)
        {
            VrmCursorGuideText.Text = talkNote;
        }
        VrmCursorGuide.Visibility = Visibility.Visible;
        PlaceInCanvas(VrmCursorGuide, world.X + 14, world.Y + 18);
        // The hand-key labels reuse the face-guide condition as their show flag, so they appear
        // only while the face guide itself is shown.
        PlaceVrmHandGuide(VrmHandGuideLeft, VrmHandGuideLeftText, side: 0, grabbable, viewport);
        PlaceVrmHandGuide(VrmHandGuideRight, VrmHandGuideRightText, side: 1, grabbable, viewport);
    }

    // 指先の近くに、その手を動かすキーの印を出す。
    private void PlaceVrmHandGuide(
        FrameworkElement panel,
        TextBlock label,
        int side,
        bool show,
        WorldViewport viewport)
    {
        // The label is hidden when not shown, or when the renderer has no fingertip for this side
        // of the local avatar.
        if (!show || !renderer.TryVrmFingertip(LocalWorldUserId(), side == 1, out var fingertip, out var outward))
        {
            panel.Visibility = Visibility.Collapsed;
            return;
        }
        var note = VrmHandKeyLabel(side) + "キーで移動";
        if (label.Text != note)
        {
            label.Text = note;
        }
        panel.Visibility = Visibility.Visible;
        var world = viewport.WorldToClient(new WorldPoint(fingertip.X, fingertip.Y));
        // 指の先から外側へ少し離して出す。
        double left = world.X + outward.X * 12 - (outward.X < 0 ? panel.ActualWidth : 0);
        double top = world.Y + outward.Y * 12 - (outward.Y < 0 ? panel.ActualHeight : 0);
        PlaceInCanvas(panel, left, top);
    }

    // 印を SceneCanvas からはみ出さないように置く。
    private void PlaceInCanvas(FrameworkElement panel, double left, double top)
    {
        // Keeps a 4-pixel margin on every side. Math.Max keeps the upper bound at least 4, because
        // Math.Clamp throws when min exceeds max. A panel wider than the canvas is therefore
        // pinned at 4.
        Canvas.SetLeft(panel, Math.Clamp(left, 4, Math.Max(4, SceneCanvas.ActualWidth - panel.ActualWidth - 4)));
        Canvas.SetTop(panel, Math.Clamp(top, 4, Math.Max(4, SceneCanvas.ActualHeight - panel.ActualHeight - 4)));
    }

    // Shift を押しているか。手を出しているかつかんでいる間は右ボタンも Shift とみなす。
    private bool VrmShiftHeld()
    {
        if ((GetAsyncKeyState(VkShift) & 0x8000) != 0)
        {
            return true;
        }
        // Since && binds tighter than ||, this returns false when neither a hand nor a grab is
        // active, or when the right button is up. Otherwise the right button stands in for Shift,
        // and that use is remembered.
        if (!VrmHandActive && !vrmGrabActive || (GetAsyncKeyState(VkRightButton) & 0x8000) == 0)
        {
            return false;
        }
        vrmRightUsedAsShift = true;
        return true;
    }

    // 右ボタンを Shift の代わりに使ったあと、離してからしばらくは
    // その右ボタンを Shift として使ったものと覚えておく。
    private void TickVrmRightButton(long now)
    {
        // While the right button is down, the release timer is reset, and the use is remembered
        // whenever a hand or grab is active.
        if ((GetAsyncKeyState(VkRightButton) & 0x8000) != 0)
        {
            vrmRightUpSinceMs = 0;
            if (VrmHandActive || vrmGrabActive)
            {
                vrmRightUsedAsShift = true;
            }
            return;
        }
        if (!vrmRightUsedAsShift)
        {
            return;
        }
        // The first tick after release stores the release time. The flag is cleared on the first
        // tick more than 500 ms later. Example: released at 1000, cleared at the first tick after
        // 1500.
        if (vrmRightUpSinceMs == 0)
        {
            vrmRightUpSinceMs = now;
            return;
        }
        if (now - vrmRightUpSinceMs > 500)
        {
            vrmRightUsedAsShift = false;
        }
    }

    /// <summary>
    /// Returns true, and clears the flag, when the right button recently stood in for Shift, or
    /// when a hand or grab is active right now. It returns false only when none of these hold.
    /// </summary>
    private bool ConsumeVrmRightAsShift()
    {
        if (!vrmRightUsedAsShift && !VrmHandActive && !vrmGrabActive)
        {
            return false;
        }
        vrmRightUsedAsShift = false;
        return true;
    }

    // 手を出している間と自分の頭を引いている間は、設定に従ってカーソルを隠す。
    private void TickVrmCursor()
    {
        // The right-button bookkeeping advances at the same rate as this cursor tick.
        TickVrmRightButton(Environment.TickCount64);
        // The cursor is hidden only when the HideCursorWhileHand setting is on.
        SetVrmCursorHidden((VrmHandActive || VrmSelfHeadDragging()) && WorldVrmTrial.HideCursorWhileHand);
    }

    // 今、自分の頭をつかんで引いている。
    private bool VrmSelfHeadDragging()
    {
        // Test grabs never count. An empty target is rejected so that it cannot match an empty
        // local id.
        return vrmGrabActive && !vrmGrabForTest
            && vrmGrabTarget.Length > 0
            && vrmGrabTarget == LocalWorldUserId()
            && renderer.IsVrmHeadNode(vrmGrabTarget, vrmGrabNode);
    }

    // カーソルを隠す・出す。切り替えたら自分のカーソルの見え方も送り直す。
    private void SetVrmCursorHidden(bool hidden)
    {
        // ShowCursor is called only on a change, so each hide is paired with a single show.
        if (vrmCursorHidden == hidden)
        {
            return;
        }
        vrmCursorHidden = hidden;
        ShowCursor(!hidden);
        var self = LocalWorldUserId();
        // The local cursor preview is resent only when the local id is known, cursor sharing is
        // enabled, and the local cursor already has a position.
        if (self.Length == 0 || !AppSetting.Instance.worldClientSetting.mouseCursorVisible)
        {
            return;
        }
        if (!scene.MouseCursors.TryGetValue(self, out var state) || !state.HasPosition)
        {
            return;
        }
        state.IsVisible = !hidden;
        SubmitMouseCursorPreview(state);
    }

    private WorldVrmPalm VrmHandPalm(int side)
    {
        return vrmHandPalmFlipped[side] ? WorldVrmPalm.AutoFlipped : WorldVrmPalm.Auto;
    }

    internal bool IsVrmAvatar(string userKey)
    {
        return renderer.IsVrmAvatar(userKey);
    }

    // どちらかの手を出している。
    private bool VrmHandActive => vrmHandKeyDown[0] || vrmHandKeyDown[1];

    // 自分のアバターを VRM で描いている。
    private bool SelfIsVrm()
    {
        // An empty local id is never treated as a VRM avatar.
        var userId = LocalWorldUserId();
        return userId.Length > 0 && renderer.IsVrmAvatar(userId);
    }

    // Z と C をどちらの手(0 = 左、1 = 右)に当てるか。手のキーでなければ -1。
    internal static int VrmHandSideForKey(VirtualKey key, bool matchScreen)
    {
        // Normally Z is the left hand and C the right. With matchScreen the two keys swap, so each
        // key matches the hand on its own screen side.
        return key switch
        {
            VirtualKey.Z => matchScreen ? 1 : 0,
            VirtualKey.C => matchScreen ? 0 : 1,
            _ => -1
        };
    }

    // 手のキーで手を出し、手を出している間は数字キーで手の形を変える。
    // 手を出していないときは Esc で置いた手を引き、数字キーで表情を変える。
    private bool TryHandleVrmHandKeyDown(KeyRoutedEventArgs e)
    {
        // Keys typed into text inputs are left to those controls.
        if (e.OriginalSource is TextBox or PasswordBox or RichEditBox or AutoSuggestBox)
        {
            return false;
        }
        // Ctrl or Alt (VirtualKey.Menu) combinations pass through untouched.
        if (IsKeyDown(VirtualKey.Control) || IsKeyDown(VirtualKey.Menu))
        {
            return false;
        }
        var side = VrmHandSideForKey(e.Key, WorldVrmTrial.HandKeysMatchScreen);
        // Hand keys are taken only when the own avatar is VRM. From here on the key is marked
        // handled even when nothing changes, so it does not reach other handlers.
        if (side >= 0)
        {
            if (!SelfIsVrm())
            {
                return false;
            }
            e.Handled = true;
            // Auto-repeats and a side that is already down are swallowed, so a repeat never resets
            // the hand's state.
            if (e.KeyStatus.WasKeyDown || vrmHandKeyDown[side])
            {
                return true;
            }
            if (WorldVrmMotionHub.Blocked)
            {
                ShowWorldToast("ワールドのオーナーが VRM の動きを止めています", ToastLevel.Info);
                return true;
            }
            // PressVrmHand resets this side's state, and UpdateVrmHands then moves the hand to the
            // pointer right away.
            PressVrmHand(side, e.Key);
            UpdateVrmHands();
            return true;
        }
        // With no hand out, Esc is handled only when it actually withdrew a held hand. Every other
        // key goes to the face-number path.
        if (!VrmHandActive)
        {
            if (e.Key == VirtualKey.Escape && ReleaseHeldVrmHands())
            {
                e.Handled = true;
                return true;
            }
            return TryHandleVrmFaceKey(e);
        }
        // With a hand out, a number key that has no shape falls through unhandled. A mapped shape
        // is applied to every hand currently held down.
        if (WorldVrmHandKeys.ShapeForNumberKey(NumberOfKey(e.Key)) is not { } shape)
        {
            return false;
        }
        e.Handled = true;
        for (int hand = 0; hand < 2; hand++)
        {
            if (vrmHandKeyDown[hand])
            {
                vrmHandShape[hand] = shape;
            }
        }
        UpdateVrmHands();
        return true;
    }

    // 数字キー(テンキーを含む)の番号。数字キーでなければ -1。
    private static int NumberOfKey(VirtualKey key)
    {
        // The keypad range is checked first. Subtracting the enum bases gives 0–9, for example
        // NumberPad7 gives 7.
        if (key >= VirtualKey.NumberPad0 && key <= VirtualKey.NumberPad9)
        {
            return key - VirtualKey.NumberPad0;
        }
        if (key >= VirtualKey.Number0 && key <= VirtualKey.Number9)
        {
            return key - VirtualKey.Number0;
        }
        return -1;
    }

    // 左ボタンを押した点が、表示している自分のアバターの上かを覚える。
    // 上なら、押している間は数字キーで表情を変えられる。
    private void NoteVrmFacePress(WorldPoint world)
    {
        // Cleared first, so a press made while a hand is out, or that misses the avatar, drops any
        // earlier face press.
        vrmFacePressed = false;
        if (VrmHandActive || !SelfIsVrm())
        {
            return;
        }
        var userId = LocalWorldUserId();
        // The current Unix time and playback state are passed on to the displayed-pixel hit test.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var playing = WorldPlaybackSource.Resolve(BgmPlayer.Instance, LyricsManager.Instance).Playing;
        // Only the first avatar with the local user's id is tested.
        foreach (var avatar in scene.Avatars)
        {
            if (avatar.UserId != userId)
            {
                continue;
            }
            vrmFacePressed = AvatarDisplayedPixelContains(avatar, world, now, playing);
            break;
        }
    }

    private bool TryHandleVrmFaceKey(KeyRoutedEventArgs e)
    {
        var number = NumberOfKey(e.Key);
        // A face change needs a number key, a recorded face press, and the left button still held
        // right now.
        if (number < 0 || !vrmFacePressed || (GetAsyncKeyState(VkLeftButton) & 0x8000) == 0)
        {
            return false;
        }
        // 未割り当ての番号でもキーは捨てる(無割り当ての番号では何も変わらず)。
        e.Handled = true;
        // Auto-repeat is swallowed, so each key press changes the face once.
        if (e.KeyStatus.WasKeyDown)
        {
            return true;
        }
        ApplyVrmFaceNumber(number);
        return true;
    }

    private void ApplyVrmFaceNumber(int number)
    {
        // Numbers without a face do nothing. The lookup runs before the Blocked check, so an
        // unmapped number never shows the toast.
        if (WorldVrmFaces.ForNumberKey(number) is not { } face)
        {
            return;
        }
        if (WorldVrmMotionHub.Blocked)
        {
            ShowWorldToast("ワールドのオーナーが VRM の動きを止めています", ToastLevel.Info);
            return;
        }
        WorldVrmMotionHub.SetLocalFace(face, Environment.TickCount64);
    }

    // 回帰テスト用: 指定した点を押して数字キーの表情を当てる。
    internal object PressVrmFaceForTest(double worldX, double worldY, int number)
    {
        // Runs the same hit test as a real press. The number is applied only if the press hit, and
        // the flag is cleared afterwards so that live input is not left in face mode.
        NoteVrmFacePress(new WorldPoint(worldX, worldY));
        var pressed = vrmFacePressed;
        if (pressed)
        {
            ApplyVrmFaceNumber(number);
        }
        vrmFacePressed = false;
        return new
        {
            pressed,
            face = WorldVrmMotionHub.LocalFace.ToString(),
            blocked = WorldVrmMotionHub.Blocked
        };
    }

    private void RootGrid_KeyUp(object sender, KeyRoutedEventArgs e)
    {
        if (TryHandleLocomotionKeyUp(e))
        {
            e.Handled = true;
        }
        // For each side whose key went up, the hand is held in place if Shift (or the right
        // button, as Shift) is held at that moment, and withdrawn otherwise.
        for (int side = 0; side < 2; side++)
        {
            if (!vrmHandKeyDown[side] || vrmHandKey[side] != e.Key)
            {
                continue;
            }
            e.Handled = true;
            ReleaseVrmHand(side, VrmShiftHeld());
        }
    }

    // 手を出した: 押下と手首の状態をそろえ、手首をまっすぐへ戻す。
    private void PressVrmHand(int side, VirtualKey key)
    {
        vrmHandKeyDown[side] = true;
        vrmHandKey[side] = key;
        // Clearing these flags makes the next step start fresh: relative mode re-seeds from the
        // current hand position, vrmReachAtMs 0 makes the reach step start with no elapsed time,
        // and vrmGripKnown false restarts the grip damper.
        vrmHandPointStarted[side] = false;
        vrmHandPalmFlipped[side] = false;
        vrmWristTwist[side] = vrmWristBend[side] = vrmWristSwing[side] = 0f;
        vrmWristTurning[side] = false;
        vrmWristDrift[side] = default;
        vrmGripKnown[side] = false;
        vrmReachAtMs[side] = 0;
        vrmReachOutside[side] = false;
        // The wrist is sent straight (twist and bend 0) together with the press.
        WorldVrmMotionHub.SetLocalWrist(side, 0f, 0f, Environment.TickCount64);
        NoteVrmHandPressForGuide();
    }

    // 手のキーを離した。hold なら手をその場に置いておき(2)、そうでなければ引く(0)。
    private void ReleaseVrmHand(int side, bool hold)
    {
        vrmHandKeyDown[side] = false;
        var shape = vrmHandShape[side];
        // The last target, shape and palm are sent along with the mode, so a held hand stays where
        // it was last aimed.
        WorldVrmMotionHub.SetLocalHand(
            side,
            hold ? (byte)2 : (byte)0,
            vrmHandTarget[side],
            shape,
            VrmHandPalm(side),
            Environment.TickCount64);
    }

    // 置いたままの手を引く。引いた手があれば true。
    private bool ReleaseHeldVrmHands()
    {
        var released = false;
        for (int side = 0; side < 2; side++)
        {
            // Only hands held in place (mode 2) are withdrawn. A default target and the Auto palm
            // are sent with mode 0.
            if (WorldVrmMotionHub.LocalHandMode(side) == 2)
            {
                WorldVrmMotionHub.SetLocalHand(side, 0, default, vrmHandShape[side], WorldVrmPalm.Auto, Environment.TickCount64);
                released = true;
            }
        }
        return released;
    }

    // 手を出している間はホイールで手の奥行きを変える。
    private bool TryHandleVrmHandWheel(int delta)
    {
        if (!VrmHandActive)
        {
            return false;
        }
        // Each wheel event moves the depth by 0.1 according to the delta's sign only, whatever its
        // size, clamped to 0–1. Example: 0.95 plus one notch gives 1.
        vrmHandDepth = Math.Clamp(vrmHandDepth + Math.Sign(delta) * 0.1f, 0f, 1f);
        UpdateVrmHands();
        return true;
    }

    // 出している手をポインターへ動かす。キーが離れていたら手を離す。
    private void UpdateVrmHands()
    {
        if (!VrmHandActive)
        {
            return;
        }
        var pointer = WorldVrmTrial.DesktopPointer.Position;
        // One timestamp from WorldVrmClock is shared by both sides for this frame.
        var now = (long)WorldVrmClock.NowMs(Environment.TickCount64);
        for (int side = 0; side < 2; side++)
        {
            if (!vrmHandKeyDown[side])
            {
                continue;
            }
            // The key is polled directly, so a hand is released even if no KeyUp event arrived for
            // it.
            if ((GetAsyncKeyState((int)vrmHandKey[side]) & 0x8000) == 0)
            {
                ReleaseVrmHand(side, VrmShiftHeld());
                continue;
            }
            StepVrmHand(side, pointer, now);
        }
    }

    // 1 コマ分、手を動かす。Shift(か右ボタン)を押している間はポインターの動きで
    // 手首を回し、それ以外は手をポインターの指す所へ寄せる。
    private void StepVrmHand(int side, Vector2 pointer, long now)
    {
        var userId = LocalWorldUserId();
        var isRight = side == 1;
        var shape = vrmHandShape[side];
        if (VrmShiftHeld())
        {
            // On the first frame of a turn the pointer baseline is set and the drag state reset,
            // so the first step is zero.
            if (!vrmWristTurning[side])
            {
                vrmWristTurning[side] = true;
                vrmWristLastPointer[side] = pointer;
                vrmWristDrag[side] = default;
            }
            var step = pointer - vrmWristLastPointer[side];
            vrmWristLastPointer[side] = pointer;
            // 手首を回している間に動いた分は、手の位置には足さずに覚えておく。
            vrmWristDrift[side] += step;
            // Keeps the relative-mode baseline current, so the hand does not jump when the turn
            // ends.
            vrmHandLastPointer[side] = pointer;
            // Without a wrist frame the angles stay as they were, but they are still sent below.
            if (renderer.TryVrmWristFrame(userId, isRight, out var wristFrame))
            {
                WorldVrmWristDrag.Drag(
                    in wristFrame,
                    step,
                    ref vrmWristDrag[side],
                    ref vrmWristTwist[side],
                    ref vrmWristBend[side],
                    ref vrmWristSwing[side]);
            }
            WorldVrmMotionHub.SetLocalWrist(side, vrmWristTwist[side], vrmWristBend[side], now, vrmWristSwing[side]);
            // まだ手を動かし始めておらず、手も出ていなければ、手の位置は送らない。
            if (WorldVrmMotionHub.LocalHandMode(side) == 0 && !vrmHandPointStarted[side])
            {
                return;
            }
            // The hand keeps its last target (mode 1) while the wrist turns, so only the wrist
            // moves.
            WorldVrmMotionHub.SetLocalHand(side, 1, vrmHandTarget[side], shape, VrmHandPalm(side), now);
            return;
        }
        vrmWristTurning[side] = false;
        // 両手を出しているときと片手のときで掴み方を分ける。
        var grip = vrmHandKeyDown[0] && vrmHandKeyDown[1] ? WorldVrmTrial.HandGripBoth : WorldVrmTrial.HandGrip;
        // The offset's success flag is not checked, and nowGrip is passed to the damper either
        // way.
        renderer.TryVrmGripOffset(userId, isRight, grip, shape, out var nowGrip);
        var displayedGrip = DampVrmGripOffset(side, nowGrip, pointer, grip, now);
        Vector2 desiredGrip;
        if (WorldVrmTrial.HandMouseRelative)
        {
            // 出し始めは今の手の位置から始め、ポインターが動いた量だけ手の届く範囲の中で動かす。
            if (!vrmHandPointStarted[side])
            {
                // If the renderer has no hand point yet, the hand starts at the pointer itself.
                vrmHandPoint[side] = renderer.TryVrmHandPoint(userId, isRight, out var point)
                    ? point + displayedGrip
                    : pointer;
                vrmHandLastPointer[side] = pointer;
                vrmHandPointStarted[side] = true;
            }
            // Pointer movement is scaled by HandMouseSpeed. Example: speed 2 and a pointer move of
            // (3,0) moves the hand point by (6,0).
            vrmHandPoint[side] += (pointer - vrmHandLastPointer[side]) * WorldVrmTrial.HandMouseSpeed;
            vrmHandLastPointer[side] = pointer;
            desiredGrip = vrmHandPoint[side] - displayedGrip;
            // The clamped grip is written back into the hand point, so pushing beyond the reach
            // does not build up, and moving back takes effect at once.
            renderer.TryClampToVrmHandReach(userId, isRight, ref desiredGrip);
            vrmHandPoint[side] = desiredGrip + displayedGrip;
        }
        else
        {
            // In absolute mode the drift built up while turning the wrist is subtracted, so
            // turning never drags the hand.
            desiredGrip = pointer - vrmWristDrift[side] - displayedGrip;
            // The elapsed time is capped at 0.25 s. arrive is 1 - exp(-t / VrmReachPullSeconds): 0
            // on the first frame or with no gap, and larger after longer gaps.
            var elapsedSeconds = vrmReachAtMs[side] == 0
                ? 0f
                : Math.Clamp((now - vrmReachAtMs[side]) / 1000f, 0f, 0.25f);
            var arrive = 1f - MathF.Exp(-elapsedSeconds / VrmReachPullSeconds);
            // Leaving the reach only counts as a continuing state if the last frame was recent.
            // After a gap longer than 250 ms it starts fresh.
            var armWentOut = vrmReachAtMs[side] != 0
                && now - vrmReachAtMs[side] <= 250L
                && vrmReachOutside[side];
            // If the reach step fails, the raw grip is used and the outside flag keeps its
            // previous value.
            if (renderer.TryStepVrmHandReach(userId, isRight, vrmReachEdge[side], desiredGrip, vrmReachLastRaw[side], armWentOut, arrive, out var next, out var nowOutside))
            {
                desiredGrip = next;
                vrmReachOutside[side] = nowOutside;
            }
            // Both the stepped result and the raw, unclamped grip are kept as inputs for the next
            // frame's reach step.
            vrmReachEdge[side] = desiredGrip;
            vrmReachLastRaw[side] = pointer - vrmWristDrift[side] - displayedGrip;
            vrmReachAtMs[side] = now;
        }
        // The 2-D grip point and the wheel depth become a 3-D target. On failure the previous
        // target is kept.
        if (renderer.TryVrmHandTarget(userId, isRight, desiredGrip, vrmHandDepth, out var target))
        {
            vrmHandTarget[side] = target;
        }
        // 目標が取れず、手もまだ出ていなければ送らない。
        else if (WorldVrmMotionHub.LocalHandMode(side) == 0)
        {
            return;
        }
        WorldVrmMotionHub.SetLocalHand(side, 1, vrmHandTarget[side], shape, VrmHandPalm(side), now);
    }

    // 掴む位置のずれを急に変えずになだらかに寄せる。掴み方が変わったときや
    // しばらく間が空いたときは、今のずれからそのまま始め直す。
    private Vector2 DampVrmGripOffset(int side, Vector2 now, Vector2 pointer, WorldVrmGrip grip, long nowMs)
    {
        // Example: last step at 1000 and now 1300 gives sinceLastMs 300, which is over 250, so the
        // damper restarts.
        var sinceLastMs = nowMs - vrmGripAtMs[side];
        // The damper starts over, with no smoothing, when this side has no known grip, when the
        // grip kind changed, or when the last step is older than 250 ms. This
        // stops a stale offset being eased toward after a pause.
        var released = !vrmGripKnown[side] || grip != vrmGripKind[side] || sinceLastMs > 250L;
        if (released)
        {
            vrmGripKnown[side] = true;
            vrmGripKind[side] = grip;
            vrmGripAtMs[side] = nowMs;
            vrmGripSinceMs[side] = nowMs;
            vrmGripShown[side] = now;
            vrmGripPointer[side] = pointer;
            return now;
        }
        vrmGripAtMs[side] = nowMs;
        // The damper receives the shown offset, the new raw offset, the pointer's movement since
        // the last step, the seconds since the restart and the seconds since the last step.
        vrmGripShown[side] = WorldVrmGripDamper.Step(
            vrmGripShown[side],
            now,
            Vector2.Distance(pointer, vrmGripPointer[side]),
            (nowMs - vrmGripSinceMs[side]) / 1000f,
            sinceLastMs / 1000f);
        vrmGripPointer[side] = pointer;
        return vrmGripShown[side];
    }

    // 回帰テスト用: 手のキーを押したことにして、点の列で手を動かし、手の点と目標を返す。
    internal object DriveVrmHandForTest(
        VirtualKey key,
        Vector2[] pointers,
        bool release)
    {
        // Keys other than the two hand keys return an error object.
        var side = VrmHandSideForKey(key, WorldVrmTrial.HandKeysMatchScreen);
        if (side < 0)
        {
            return new { error = "key は z か c" };
        }
        // The hand is pressed only if it is not already down, so consecutive calls continue the
        // same state.
        if (!vrmHandKeyDown[side])
        {
            PressVrmHand(side, key);
        }
        // Every point shares one timestamp. In absolute mode, after the first step the reach sees
        // zero elapsed time (arrive 0), and the damper sees a gap of 0 s.
        var now = Environment.TickCount64;
        foreach (var pointer in pointers)
        {
            StepVrmHand(side, pointer, now);
        }
        var point = vrmHandPoint[side];
        var target = vrmHandTarget[side];
        // Key-down is always cleared, so UpdateVrmHands will not poll the key. The withdraw is
        // sent only when release is true.
        vrmHandKeyDown[side] = false;
        if (release)
        {
            ReleaseVrmHand(side, false);
        }
        return new
        {
            hand = side == 0 ? "left" : "right",
            point = new[] { point.X, point.Y },
            target = new[] { target.X, target.Y, target.Z }
        };
    }

    // 回帰テスト用: 手の状態を直接決める。ワールド座標を渡したときは、その点から目標を求める。
    internal object SetVrmHandForTest(
        int side,
        byte mode,
        Vector3 target,
        double? worldX,
        double? worldY,
        float depth,
        WorldVrmHandShape shape,
        bool palmFlipped = false,
        float wristTwist = 0f,
        float wristBend = 0f,
        float wristSwing = 0f)
    {
        var userId = LocalWorldUserId();
        // The target is picked from world coordinates only when both are given, and the out
        // argument then overwrites the target parameter.
        var picked = worldX is { } x && worldY is { } y
            && renderer.TryVrmHandTarget(userId, side == 1, new Vector2((float)x, (float)y), depth, out target);
        // The error appears only when worldX is given and picking failed, which includes a missing
        // worldY. A worldY given alone is ignored.
        if (worldX is { } && !picked)
        {
            return new { error = "自分のアバターを VRM で描いていないか、まだ 1 コマも描いていません" };
        }
        vrmHandShape[side] = shape;
        vrmHandTarget[side] = target;
        vrmHandPalmFlipped[side] = palmFlipped;
        vrmWristTwist[side] = wristTwist;
        vrmWristBend[side] = wristBend;
        vrmWristSwing[side] = wristSwing;
        WorldVrmMotionHub.SetLocalWrist(side, wristTwist, wristBend, Environment.TickCount64, wristSwing);
        WorldVrmMotionHub.SetLocalHand(side, mode, target, shape, VrmHandPalm(side), Environment.TickCount64);
        return new
        {
            hand = side == 0 ? "left" : "right",
            mode,
            target = new[] { target.X, target.Y, target.Z },
            shape = shape.ToString(),
            palm = VrmHandPalm(side).ToString()
        };
    }

    // キーの状態を読む – 窓にフォーカスがあるときだけ有効。
    private static bool IsKeyDown(VirtualKey key)
    {
        // Checks the Down flag of the thread's key state.
        return ((InputKeyboardSource.GetKeyStateForCurrentThread(key) & CoreVirtualKeyStates.Down) != 0);
    }

    // VRM の動きの記録を書き出すフォルダ。
    internal static string VrmMotionLogDirectory =>
        Path.Combine(AppSetting.CurrentSettingDir, "vrm_motion_logs");

    // 動きの記録を始める。記録の頭には今の設定を書いておく。
    internal string StartVrmMotionLog()
    {
        // The settings are written at the head of the log. Numbers are formatted with the
        // invariant culture so that they read the same on any locale.
        var settings = new List<(string, string)>
        {
            ("app", SafeAppVersion()),
            ("handKeysMatchScreen", WorldVrmTrial.HandKeysMatchScreen ? "1" : "0"),
            ("handMouseRelative", WorldVrmTrial.HandMouseRelative ? "1" : "0"),
            ("handMouseSpeed", WorldVrmTrial.HandMouseSpeed.ToString(CultureInfo.InvariantCulture)),
            ("handGrip", WorldVrmTrial.HandGrip.ToString()),
            ("handGripBoth", WorldVrmTrial.HandGripBoth.ToString()),
            ("remoteSmoothMs", WorldVrmMotionHub.RemoteDelayMs.ToString(CultureInfo.InvariantCulture)),
            ("timer", "tickMs = 姿勢に渡した時刻 (Environment.TickCount64)、qpcMs = 描き始めた本当の時刻 (Stopwatch)"),
        };
        // The returned value is logged and passed back to the caller.
        var started = WorldVrmMotionRecorder.Start(VrmMotionLogDirectory, settings, Environment.TickCount64);
        AppLog.Info("VRM", "motion log started: " + started);
        return started;
    }

    internal string StopVrmMotionLog()
    {
        var stopped = WorldVrmMotionRecorder.Stop();
        // The stop is logged only when Stop returned a path.
        if (stopped is not null)
        {
            AppLog.Info("VRM", $"motion log stopped: {stopped} ({WorldVrmMotionRecorder.Frames} frames)");
        }
        return stopped;
    }

    private static string SafeAppVersion()
    {
        // A failure to read the version is recorded as "?".
        try { return LSSS_Login.GetAppVersion(); } catch { return "?"; }
    }

    // 動きの記録を始める・止める。
    private void ToggleVrmMotionLog()
    {
        if (WorldVrmMotionRecorder.Active)
        {
            var path = StopVrmMotionLog();
            if (path is not null)
            {
                ShowWorldToast($"動きの記録を保存しました ({WorldVrmMotionRecorder.Frames} コマ): {path}", ToastLevel.Success);
            }
        }
        else
        {
            // Starting can throw; the exception becomes a warning toast instead of propagating.
            try
            {
                StartVrmMotionLog();
                ShowWorldToast("動きの記録を始めました。カクっとしたら、すぐもう一度メニューから止めてください (10 分で自動で止まります)", ToastLevel.Info);
            }
            catch (Exception e)
            {
                ShowWorldToast("動きの記録を始められませんでした: " + e.Message, ToastLevel.Warning);
            }
        }
    }

    // 1 コマごとに入力の状態を記録へ渡す。
    private void RecordVrmMotionInput(long now)
    {
        if (!WorldVrmMotionRecorder.Active)
        {
            return;
        }
        // Read before BeginFrame, so that an automatic stop inside this frame can be told apart
        // from an earlier one.
        var heldReason = WorldVrmMotionRecorder.StoppedReason;
        var input = WorldVrmMotionRecorder.Input;
        input.TickMs = now;
        // Stopwatch ticks are converted to milliseconds for the high-resolution time.
        input.QpcMs = Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
        var pointer = WorldVrmTrial.DesktopPointer.Position;
        input.PointerX = pointer.X;
        input.PointerY = pointer.Y;
        input.LeftButton = (GetAsyncKeyState(VkLeftButton) & 0x8000) != 0;
        input.RightButton = (GetAsyncKeyState(VkRightButton) & 0x8000) != 0;
        input.Shift = (GetAsyncKeyState(VkShift) & 0x8000) != 0;
        input.HandDepth = vrmHandDepth;
        for (int side = 0; side < 2; side++)
        {
            input.HandKey[side] = vrmHandKeyDown[side];
            input.HandMode[side] = WorldVrmMotionHub.LocalHandMode(side);
            input.HandTarget[side] = vrmHandTarget[side];
            input.WristTwist[side] = vrmWristTwist[side];
            input.WristBend[side] = vrmWristBend[side];
            input.WristSwing[side] = vrmWristSwing[side];
            input.ReachOutside[side] = vrmReachOutside[side];
        }
        input.Grab = vrmGrabActive;
        // Avatar and node are -1 while nothing is grabbed.
        input.GrabAvatar = vrmGrabActive ? WorldVrmMotionRecorder.IndexOf(vrmGrabTarget) : -1;
        input.GrabNode = vrmGrabActive ? vrmGrabNode : -1;
        input.GrabPointX = vrmGrabLastPoint.X;
        input.GrabPointY = vrmGrabLastPoint.Y;
        // The head-lock flag is recorded as Shift or the right button being held during a grab.
        input.GrabLockHead = vrmGrabActive && (input.Shift || input.RightButton);
        WorldVrmMotionRecorder.BeginFrame(now);
        // このコマで記録が自動で止まったら知らせる。
        if (!WorldVrmMotionRecorder.Active && heldReason is null
            && WorldVrmMotionRecorder.StoppedReason is { } stopped)
        {
            ShowWorldToast("動きの記録を止めました (" + stopped + "): " + WorldVrmMotionRecorder.FilePath, ToastLevel.Info);
        }
    }

    // 回帰テスト用に記録の開始・停止・状態を返す。
    internal object VrmMotionLogForTest(string action)
    {
        // "start" and "stop" act on the log, and any other action only reports its status.
        switch (action)
        {
            case "start":
                return new { active = true, path = StartVrmMotionLog() };
            case "stop":
            {
                var path = StopVrmMotionLog();
                return new { active = false, path, frames = WorldVrmMotionRecorder.Frames };
            }
            default:
                return new
                {
                    active = WorldVrmMotionRecorder.Active,
                    path = WorldVrmMotionRecorder.FilePath,
                    frames = WorldVrmMotionRecorder.Frames,
                    stoppedReason = WorldVrmMotionRecorder.StoppedReason,
                    directory = VrmMotionLogDirectory
                };
        }
    }
}
