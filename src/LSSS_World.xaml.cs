/*
 * Handles three concerns of the world window: avatar reaction amounts, the owner-only broadcast
 * and VRM-motion switches, and pointer, wheel and key input for browser items placed in the scene.
 * A reaction-amount popup sends preview operations while its slider moves and one committed
 * operation when it closes; your own amounts are saved to AppSetting and, after a sync snapshot,
 * either adopted or published. Browser input is turned into 0–1 coordinates inside the browser's
 * rectangle and passed to that browser's host. Operate mode is held in browserOperateItemId and an
 * active drag in browserDragPointerId, and both steer how pointer and key events are routed.
 * Deferred work goes through uiQueue.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Input;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa;

public sealed partial class LSSS_World : Window
{
    /// <summary>
    /// Prefers the size recorded by the asset store and falls back to the bitmap's pixel size. Each
    /// side is at least 1, so callers can divide by it; a recorded width of 0.4 truncates to 0 and
    /// becomes 1.
    /// </summary>
    private (int Width, int Height) OriginalPixelSize(string key, CanvasBitmap bitmap)
    {
        if (assets.TryGetOriginalSize(key, out var width, out var height))
        {
            return (Math.Max(1, (int)width), Math.Max(1, (int)height));
        }
        return (Math.Max(1, (int)bitmap.SizeInPixels.Width), Math.Max(1, (int)bitmap.SizeInPixels.Height));
    }

    /// <summary>
    /// Case-insensitive search of avatar bodies, avatar cursor icons, the background and images;
    /// returns on the first match.
    /// </summary>
    private bool IsAssetKeyInUse(string key)
    {
        foreach (var avatar in scene.Avatars)
        {
            if (string.Equals(avatar.AssetKey, key, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(avatar.CursorIconKey, key, StringComparison.OrdinalIgnoreCase)) return true;
        }
        if (string.Equals(scene.Background.AssetKey, key, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var image in scene.Images)
        {
            if (string.Equals(image.AssetKey, key, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// An avatar load may be applied only while it is not cancelled, the generation stored for that
    /// user still equals the one captured when it started, and the same avatar object is still in
    /// the scene. Once a later load records a different generation, this returns false for the
    /// earlier one.
    /// </summary>
    private bool IsAvatarLoadCurrent(WorldAvatarState avatar, int generation, CancellationToken cancellationToken)
        => !cancellationToken.IsCancellationRequested &&
           avatarLoadGenerations.TryGetValue(avatar.UserId, out var current) && current == generation &&
           scene.Avatars.Contains(avatar);

    /// <summary>
    /// Loads with the window lifetime token, so closing the window cancels the load; then asks for
    /// a redraw.
    /// </summary>
    private async Task EnsureEmoteAssetAsync(EmoteKind kind)
    {
        await assets.LoadAsync(WorldSceneRenderer.EmotePath(kind), lifetime.Token);
        SceneCanvas?.Invalidate();
    }

    /// <summary>
    /// Captures only the user id, so the popup looks the avatar up again when it opens. The percent
    /// in the label is the value at the moment the menu is built.
    /// </summary>
    private MenuAction AvatarAmountAction(WorldAvatarState avatar, AvatarAmountKind kind)
    {
        var userId = avatar.UserId;
        return new MenuAction(
            $"反応する量（{AmountOf(avatar, kind)}%）",
            true,
            () => OpenAvatarAmountPopup(userId, kind),
            true);
    }

    /// <summary>
    /// Groove maps to GrooveAmount; every other kind maps to VoiceReactionAmount.
    /// </summary>
    private static int AmountOf(WorldAvatarState avatar, AvatarAmountKind kind)
        => kind == AvatarAmountKind.Groove ? avatar.GrooveAmount : avatar.VoiceReactionAmount;

    private void OpenAvatarAmountPopup(string userId, AvatarAmountKind kind)
    {
        // Runs later on the UI queue, so it checks again that the window is open, the avatar still
        // exists and may still be controlled.
        uiQueue.TryEnqueue(() =>
        {
            if (closed) return;
            var avatar = scene.Avatars.Find(x => x.UserId == userId);
            if (avatar is null || !CanControlAvatar(userId)) return;
            try
            {
                // Only one amount popup is kept; any earlier one is closed first.
                avatarAmountPopup?.Close();
                // If the cursor position can't be read, the popup opens at client point (24, 24)
                // converted to screen coordinates.
                if (!NativeMethods.GetCursorPos(out var point))
                {
                    point = ClientPointToScreen(new Windows.Foundation.Point(24, 24));
                }
                var ownerHandle = WinRT.Interop.WindowNative.GetWindowHandle(this);
                var start = AmountOf(avatar, kind);
                var moved = false;
                var heading = kind == AvatarAmountKind.Groove ? "ノリノリ" : "音への反応";
                var title = avatar.IsSelf || avatar.Name.Length == 0
                    ? heading + "の反応する量"
                    : avatar.Name + " の" + heading + "の反応する量";
                // Declared before construction so the closing callback can compare the field with
                // this exact popup.
                WorldSliderPopup? popup = null;
                popup = new WorldSliderPopup(
                    ownerHandle,
                    title,
                    "100% が標準。全員の画面に反映されます",
                    0,
                    200,
                    5,
                    start,
                    percent =>
                    {
                        // Remembers that the slider moved at least once, even if it ends back on
                        // the start value.
                        moved = true;
                        SetAvatarMotionAmount(userId, kind, percent, commit: false);
                    },
                    percent =>
                    {
                        // Clears the field only if it still refers to this popup, so a popup
                        // closing late doesn't drop the reference to a newer one.
                        if (ReferenceEquals(avatarAmountPopup, popup)) avatarAmountPopup = null;
                        // Commits only when something happened. Start 100, dragged to 150 and back
                        // to 100: moved is true, so 100 is committed and the earlier previews are
                        // settled. Opened and closed untouched: nothing is sent.
                        if (moved || percent != start)
                        {
                            SetAvatarMotionAmount(userId, kind, percent, commit: true);
                        }
                    });
                avatarAmountPopup = popup;
                popup.ShowAt(point.X, point.Y);
            }
            catch (Exception exception)
            {
                // A failed open leaves no popup reference behind.
                avatarAmountPopup = null;
                CrashReport.Write("LSSS_World.OpenAvatarAmountPopup", exception, null);
                ShowWorldToast("反応する量の設定を開けませんでした: " + exception.Message, ToastLevel.Error);
            }
        });
    }

    /// <summary>
    /// Clamps, applies locally and redraws, then sends the avatar's motion style: as a preview
    /// while the slider moves, or as a committed operation at the end. Only a commit on your own
    /// avatar is written to settings.
    /// </summary>
    private void SetAvatarMotionAmount(string userId, AvatarAmountKind kind, int percent, bool commit)
    {
        var avatar = scene.Avatars.Find(x => x.UserId == userId);
        if (avatar is null || !CanControlAvatar(userId)) return;
        percent = WorldAvatarMotionAmount.Clamp(percent);
        if (kind == AvatarAmountKind.Groove) avatar.GrooveAmount = percent;
        else avatar.VoiceReactionAmount = percent;
        SceneCanvas?.Invalidate();
        var operation = WorldAvatarGrooveWire.Operation(userId, avatar.MotionStyle);
        if (!commit)
        {
            WorldController.Instance.SubmitPreview(operation);
            return;
        }
        WorldController.Instance.SubmitCommittedOperation(operation);
        if (avatar.IsSelf) RememberOwnMotionAmounts(avatar);
    }

    /// <summary>
    /// Test hook: applies the reaction to your own avatar and returns the reaction's storage name
    /// with the value saved in settings, or an error object when there is no own avatar.
    /// </summary>
    internal object SetOwnVoiceReactionForTest(WorldAvatarVoiceReaction reaction)
    {
        var self = scene.Avatars.Find(x => x.IsSelf);
        if (self is null)
        {
            return new { error = "自分のアバターがありません" };
        }
        SetAvatarVoiceReaction(self.UserId, reaction);
        return new
        {
            reaction = WorldAvatarVoiceReactionRules.StorageName(self.VoiceReaction),
            saved = AppSetting.Instance.worldClientSetting.avatarVoiceReaction,
        };
    }

    /// <summary>
    /// The field is cleared before Close, so the popup's closing callback sees a different
    /// reference and leaves the field alone; it still commits if the slider moved.
    /// </summary>
    private void CloseAvatarAmountPopup()
    {
        var popup = avatarAmountPopup;
        avatarAmountPopup = null;
        popup?.Close();
    }

    /// <summary>自分のアバターの反応の量と音への反応を設定へ保存する。変わっていなければ保存しない。</summary>
    private static void RememberOwnMotionAmounts(WorldAvatarState avatar)
    {
        var setting = AppSetting.Instance.worldClientSetting;
        // The reaction is stored under its storage name, so the comparison below is done on that
        // string.
        var reaction = WorldAvatarVoiceReactionRules.StorageName(avatar.VoiceReaction);
        if (setting.avatarGrooveAmount == avatar.GrooveAmount &&
            setting.avatarVoiceReactionAmount == avatar.VoiceReactionAmount &&
            setting.avatarVoiceReaction == reaction)
        {
            return;
        }
        setting.avatarGrooveAmount = avatar.GrooveAmount;
        setting.avatarVoiceReactionAmount = avatar.VoiceReactionAmount;
        setting.avatarVoiceReaction = reaction;
        AppSetting.Instance.Save();
    }

    /// <summary>保存してある反応の量を自分のアバターへ当て、既定と違うときは全員へ共有する。</summary>
    private void ApplySavedOwnMotionAmounts(WorldAvatarState self)
    {
        var setting = AppSetting.Instance.worldClientSetting;
        // Saved values are clamped before use, so an edited or out-of-range setting can't reach
        // the avatar.
        self.GrooveAmount = WorldAvatarMotionAmount.Clamp(setting.avatarGrooveAmount);
        self.VoiceReactionAmount = WorldAvatarMotionAmount.Clamp(setting.avatarVoiceReactionAmount);
        self.VoiceReaction = WorldAvatarVoiceReactionRules.FromSaved(setting.avatarVoiceReaction);
        // Default values (100, 100, Level) are not broadcast.
        if (self.GrooveAmount == 100 &&
            self.VoiceReactionAmount == 100 &&
            self.VoiceReaction == WorldAvatarVoiceReaction.Level)
        {
            return;
        }
        WorldController.Instance.SubmitCommittedOperation(
            WorldAvatarGrooveWire.Operation(self.UserId, self.MotionStyle));
    }

    /// <summary>ワールドに自分の反応の量がすでに共有されていればそれを保存し、
    /// なければ保存してある値を当てて共有する。</summary>
    private void AdoptOrPublishOwnMotionAmounts(WorldSyncSnapshot snapshot)
    {
        var self = scene.Avatars.Find(x => x.IsSelf);
        if (self is null)
        {
            return;
        }
        // Picks the last valid groove operation in the snapshot that targets your own user id,
        // compared ordinally.
        var current = snapshot.Avatars.LastOrDefault(x =>
            x.Kind == WorldSyncOperationKind.AvatarGroove &&
            string.Equals(x.TargetUserId, self.UserId, StringComparison.Ordinal) &&
            WorldSyncProtocol.ValidateOperation(x));
        // When both amounts can be read, the world already holds your values; your avatar's
        // current values are saved and nothing is published.
        if (current is not null &&
            WorldAvatarGrooveWire.TryReadGrooveAmount(current, out _) &&
            WorldAvatarGrooveWire.TryReadVoiceReactionAmount(current, out _))
        {
            RememberOwnMotionAmounts(self);
            return;
        }
        // Otherwise the saved values are applied and shared unless they are the defaults.
        ApplySavedOwnMotionAmounts(self);
    }

    /// <summary>
    /// Only the world owner may switch. The local state changes before the settings operation is
    /// built, so that operation is built after the new mode is set.
    /// </summary>
    private void ToggleBroadcastMode()
    {
        if (!WorldController.Instance.IsLocalWorldOwner)
        {
            ShowWorldToast("配信モードはワールドのオーナーが切り替えます", ToastLevel.Warning);
            return;
        }
        ApplyBroadcastModeState(!isBroadcastMode);
        WorldController.Instance.SubmitCommittedOperation(BuildSettingsOperation());
    }


    private void ToggleBlockVrmMotion()
    {
        if (!WorldController.Instance.IsLocalWorldOwner)
        {
            ShowWorldToast("VRM の動きを受けるかはワールドのオーナーが切り替えます", ToastLevel.Warning);
            return;
        }
        // Same order as broadcast mode: flip the shared flag, then build and submit the settings
        // operation, then tell the user.
        WorldVrmMotionHub.Blocked = !WorldVrmMotionHub.Blocked;
        WorldController.Instance.SubmitCommittedOperation(BuildSettingsOperation());
        ShowWorldToast(WorldVrmMotionHub.Blocked
            ? "VRM の動き (エモート・手・カメラ) を全員の画面で止めました"
            : "VRM の動きを受けるようにしました", ToastLevel.Info);
    }

    /// <summary>
    /// Test hook: toggles only when the value differs, so repeated calls with the same value send
    /// nothing more; returns false for non-owners.
    /// </summary>
    internal bool SetBlockVrmMotionForTest(bool value)
    {
        if (!WorldController.Instance.IsLocalWorldOwner) return false;
        if (WorldVrmMotionHub.Blocked != value) ToggleBlockVrmMotion();
        return true;
    }

    /// <summary>
    /// Does nothing if the mode is already as requested. Entering broadcast mode cancels any
    /// long-press, manipulation, resize and selection, and releases pointer captures; the editing
    /// windows are closed later through the UI queue. Both directions refresh the overlay, status
    /// and canvas.
    /// </summary>
    private void ApplyBroadcastModeState(bool enabled)
    {
        if (isBroadcastMode == enabled) return;
        isBroadcastMode = enabled;
        broadcastPanelWindow?.SetBroadcastMode(enabled);
        if (enabled)
        {
            StopCheersLongPressTimer();
            manipulating = false;
            productionInteractionOnly = false;
            activeObject = WorldObjectRef.None;
            resizeCorner = WorldResizeCorner.None;
            selection = WorldObjectRef.None;
            // Errors from releasing captures are ignored so the mode change still completes.
            try { SceneCanvas?.ReleasePointerCaptures(); } catch { }
            uiQueue.TryEnqueue(CloseEditingWindowsForBroadcastMode);
        }
        RefreshSelectionOverlay();
        UpdateStatus();
        SceneCanvas?.Invalidate();
    }

    /// <summary>
    /// Each close has its own try, so one failing window doesn't keep the others open.
    /// </summary>
    private void CloseEditingWindowsForBroadcastMode()
    {
        try { backgroundPicker?.Close(); } catch { }
        try { libraryWindow?.Close(); } catch { }
        try { createWindow?.Close(); } catch { }
        try { nameWindow?.Close(); } catch { }
        try { settingsWindow?.Close(); } catch { }
        try { itemCatalogWindow?.Close(); } catch { }
        CloseAllItemSettingsWindows();
        try { pictureListWindow?.Close(); } catch { }
    }

    /// <summary>
    /// Returns true when editing is allowed. In broadcast mode it returns false, with a toast at
    /// most once every 1200 ms: blocked at 0 ms shows it, at 500 ms doesn't, at 1300 ms shows it
    /// again.
    /// </summary>
    private bool RequireEditingMode(string action)
    {
        if (!isBroadcastMode) return true;
        var now = Environment.TickCount64;
        if (now - lastBroadcastModeBlockedMs >= 1200)
        {
            lastBroadcastModeBlockedMs = now;
            ShowWorldToast("配信モード中は" + action + "できません。配信パネルまたは配信メニューから解除できます", ToastLevel.Info);
        }
        return false;
    }

    /// <summary>
    /// Your own avatar is always controllable; other avatars follow the member or owner setting,
    /// depending on whether this client owns the world.
    /// </summary>
    private bool CanControlAvatar(string userId)
    {
        var avatar = scene.Avatars.Find(x => x.UserId == userId);
        if (avatar is null) return false;
        if (avatar.IsSelf) return true;
        if (!WorldController.Instance.IsLocalWorldOwner) return scene.Settings.MembersCanMoveAllAvatars;
        return scene.Settings.OwnerCanMoveAllAvatars;
    }

    /// <summary>
    /// Connects the browser collection to the renderer and to the static WorldBrowsers.Current, and
    /// copies consent (null becomes empty) and audibility from settings. Every event added here is
    /// removed in DetachBrowsers.
    /// </summary>
    private void AttachBrowsers()
    {
        renderer.Browsers = browsers;
        WorldBrowsers.Current = browsers;
        browsers.Consent = AppSetting.Instance.worldClientSetting.browserConsent ?? "";
        browsers.Audible = AppSetting.Instance.worldClientSetting.browserAudible;
        browsers.Changed += OnBrowserChanged;
        browsers.CursorChanged += OnBrowserCursorChanged;
        AttachBrowserSync();
    }

    /// <summary>
    /// Undoes AttachBrowsers in reverse, leaves operate mode, then disposes the browsers and the
    /// hint text resources and nulls them.
    /// </summary>
    private void DetachBrowsers()
    {
        DetachBrowserSync();
        ExitBrowserOperateMode();
        browsers.CursorChanged -= OnBrowserCursorChanged;
        browsers.Changed -= OnBrowserChanged;
        renderer.Browsers = null;
        browsers.Dispose();
        browserHintFormat?.Dispose();
        browserHintStroke?.Dispose();
        browserHintFormat = null;
        browserHintStroke = null;
    }

    /// <summary>
    /// Coalesces: any number of Changed events before the queued callback runs give one overlay
    /// refresh and redraw. The flag is cleared inside the callback so a later change queues again.
    /// </summary>
    private void OnBrowserChanged(string itemId)
    {
        if (browserOverlayQueued) return;
        browserOverlayQueued = true;
        uiQueue.TryEnqueue(() =>
        {
            browserOverlayQueued = false;
            RefreshBrowserOverlay();
            SceneCanvas?.Invalidate();
        });
    }

    /// <summary>ブラウザは重い。置く手前で数え、上限に達していれば知らせて止める。</summary>
    private bool BrowserLimitReached(WorldItemKind kind)
    {
        // Only browsers are limited. With 3 existing browsers a fourth may be placed; with 4 the
        // placement is refused and a toast is shown.
        if (kind != WorldItemKind.Browser) return false;
        var count = 0;
        foreach (var existing in scene.Items)
        {
            if (existing is WorldBrowserItemState) count++;
        }
        if (count < 4) return false;
        ShowWorldToast($"ブラウザは 1 つのワールドに {4} 個までです", ToastLevel.Warning);
        return true;
    }

    /// <summary>ワールド座標を、その小窓の中の 0〜1 へ戻す。回転と反転はここで解く。</summary>
    private static (double X, double Y) BrowserLocal(WorldBrowserItemState browser, WorldPoint world)
    {
        // Undoes rotation and flip, then normalizes. For X 100 and width 200, a local x of 150
        // gives 0.25; points outside are clamped to 0–1, and the width of at least 1 avoids
        // division by zero.
        var bounds = new WorldRect(browser.X, browser.Y, browser.Width, browser.Height);
        var local = WorldObjectTransform.ToLocal(world, bounds, browser.Rotation, browser.Flip);
        return (Math.Clamp((local.X - browser.X) / Math.Max(1, browser.Width), 0, 1),
            Math.Clamp((local.Y - browser.Y) / Math.Max(1, browser.Height), 0, 1));
    }

    private void ClickBrowser(WorldBrowserItemState browser, WorldPoint world)
    {
        var (x, y) = BrowserLocal(browser, world);
        ClickBrowserAt(browser, x, y);
    }

    /// <summary>渡された 0〜1 の位置で押す。ローカルで触ったときも、遠隔から届いたときも同じ経路を通る。</summary>
    private void ClickBrowserAt(WorldBrowserItemState browser, double x, double y)
    {
        // With no host the click is dropped silently; without permission a throttled notice is
        // shown. A click that went through is also shared.
        var host = browsers.HostOf(browser.ItemId);
        if (host is null) return;
        if (!CanOperateBrowser(browser)) { NotifyBrowserNotOperable(); return; }
        host.Click(x, y);
        ShareBrowserClick(browser, x, y);
    }

    /// <summary>操作する権限のない人へ通知する。続けて押されても何度も鳴らさない。</summary>
    private void NotifyBrowserNotOperable()
    {
        var now = Environment.TickCount64;
        // At most one notice every 4000 ms.
        if (now - lastBrowserNotOperableToastMs < 4000) return;
        lastBrowserNotOperableToastMs = now;
        ShowWorldToast("このブラウザを操作できるのは、設定で許可された人だけです", ToastLevel.Info);
    }

    /// <summary>ホイールをその位置のブラウザへ渡す。行き先がブラウザなら true を返す。</summary>
    private bool TryWheelBrowser(WorldObjectRef hit, WorldPoint world, int delta)
    {
        // Returns true whenever a target browser is found, even when the host is missing or the
        // wheel isn't allowed and nothing is forwarded.
        var browser = BrowserForInput(hit, world);
        if (browser is null) return false;
        var host = browsers.HostOf(browser.ItemId);
        if (host is not null && CanOperateBrowser(browser))
        {
            var (x, y) = BrowserLocal(browser, world);
            host.Wheel(delta, x, y);
        }
        return true;
    }

    /// <summary>この入力の行き先になるブラウザ。直接当たった要素がブラウザでなければ、
    /// 最前面にある固定されたブラウザを探す。</summary>
    private WorldBrowserItemState BrowserForInput(WorldObjectRef hit, WorldPoint world)
    {
        if (hit.Kind == WorldObjectKind.Item)
        {
            // A browser hit directly wins over any search by position.
            if (scene.Items.Find(x => x.ItemId == hit.Id) is WorldBrowserItemState direct)
                return direct;
        }
        return LockedBrowserOnTop(world);
    }

    private WorldBrowserItemState LockedBrowserOnTop(WorldPoint world)
    {
        var top = HitTestScene(world, true);
        // Only a locked browser on top counts as the target of a search by position.
        if (top.Kind == WorldObjectKind.Item &&
            scene.Items.Find(x => x.ItemId == top.Id) is WorldBrowserItemState browser &&
            browser.IsLocked)
            return browser;
        return null;
    }

    private void UpdateBrowserHover(Windows.Foundation.Point clientPoint)
    {
        // ボタンを押したままの間は、その押下の行き先は指を離す瞬間まで動かない。
        if (browserDragPointerId is not null) return;
        WorldBrowserItemState browser = null;
        var world = default(WorldPoint);
        // Nothing is hovered while manipulating or when the point can't be converted; world is
        // used below only when a browser was found, and that happens only after a successful
        // conversion.
        if (!manipulating && TryClientToWorld(clientPoint, out world))
            browser = BrowserForInput(HitTestScene(world, false), world);
        var itemId = browser?.ItemId ?? "";
        // The previously hovered host gets Leave when the pointer moves to another browser or off
        // all of them.
        if (hoveredBrowserItemId.Length > 0 && hoveredBrowserItemId != itemId)
            browsers.HostOf(hoveredBrowserItemId)?.Leave();
        hoveredBrowserItemId = itemId;
        if (browser is null)
        {
            SetBrowserCursor(null);
            return;
        }
        var (x, y) = BrowserLocal(browser, world);
        var host = browsers.HostOf(itemId);
        host?.Move(x, y);
        // ポインターの形はブラウザが決める。
        SetBrowserCursor(host);
    }

    /// <summary>
    /// Always resets the cursor, and sends Leave only if something was hovered.
    /// </summary>
    private void LeaveBrowserHover()
    {
        SetBrowserCursor(null);
        if (hoveredBrowserItemId.Length == 0) return;
        browsers.HostOf(hoveredBrowserItemId)?.Leave();
        hoveredBrowserItemId = "";
    }

    private void OnBrowserCursorChanged(string itemId)
    {
        // Cursor changes from browsers that aren't hovered are ignored.
        if (itemId != hoveredBrowserItemId) return;
        SetBrowserCursor(browsers.HostOf(itemId));
    }

    private void SetBrowserCursor(WorldBrowserHost host)
    {
        // A custom cursor is resolved from its handle; other kinds map directly; no host means the
        // arrow.
        var shape = host is null ? InputSystemCursorShape.Arrow
            : host.Cursor == Windows.UI.Core.CoreCursorType.Custom
                ? StandardCursorShape(host.CursorId)
                : BrowserCursorShape(host.Cursor);
        // Skips work when the shape is unchanged or the canvas or property is missing; created
        // cursors are cached per shape.
        if (appliedBrowserCursor == shape || SceneCanvas is null || ProtectedCursorProperty is null) return;
        appliedBrowserCursor = shape;
        try
        {
            if (!browserCursors.TryGetValue(shape, out var cursor))
            {
                cursor = InputSystemCursor.Create(shape);
                browserCursors[shape] = cursor;
            }
            ProtectedCursorProperty.SetValue(SceneCanvas, cursor);
        }
        catch (Exception exception) { AppLog.Info("WorldBrowser", "cursor failed: " + exception.Message); }
    }

    /// <summary>
    /// Kinds not listed fall back to the arrow.
    /// </summary>
    private static InputSystemCursorShape BrowserCursorShape(Windows.UI.Core.CoreCursorType cursor) => cursor switch
    {
        Windows.UI.Core.CoreCursorType.Hand => InputSystemCursorShape.Hand,
        Windows.UI.Core.CoreCursorType.Help => InputSystemCursorShape.Help,
        Windows.UI.Core.CoreCursorType.IBeam => InputSystemCursorShape.IBeam,
        Windows.UI.Core.CoreCursorType.SizeAll => InputSystemCursorShape.SizeAll,
        Windows.UI.Core.CoreCursorType.SizeNortheastSouthwest => InputSystemCursorShape.SizeNortheastSouthwest,
        Windows.UI.Core.CoreCursorType.SizeNorthSouth => InputSystemCursorShape.SizeNorthSouth,
        Windows.UI.Core.CoreCursorType.SizeNorthwestSoutheast => InputSystemCursorShape.SizeNorthwestSoutheast,
        Windows.UI.Core.CoreCursorType.SizeWestEast => InputSystemCursorShape.SizeWestEast,
        Windows.UI.Core.CoreCursorType.UniversalNo => InputSystemCursorShape.UniversalNo,
        Windows.UI.Core.CoreCursorType.UpArrow => InputSystemCursorShape.UpArrow,
        Windows.UI.Core.CoreCursorType.Wait => InputSystemCursorShape.Wait,
        Windows.UI.Core.CoreCursorType.Cross => InputSystemCursorShape.Cross,
        _ => InputSystemCursorShape.Arrow,
    };

    /// <summary>ブラウザが渡したカーソルのハンドルを Windows 標準のカーソルと突き合わせ、表示用の種類へ戻す。
    /// 空か見つからなければ矢印にする。</summary>
    private static InputSystemCursorShape StandardCursorShape(uint handle)
    {
        // A zero handle is the arrow. The table of standard cursor handles is built on the first
        // call and reused; handles are compared as 32-bit values.
        if (handle == 0) return InputSystemCursorShape.Arrow;
        standardCursorHandles ??= StandardCursorIds.Select(entry =>
            ((uint)(nint)LoadCursorW(System.IntPtr.Zero, entry.CursorId), entry.Shape)).ToArray();
        foreach (var (candidate, shape) in standardCursorHandles)
        {
            if (candidate == handle) return shape;
        }
        return InputSystemCursorShape.Arrow;
    }

    /// <summary>
    /// An empty operate id never matches, even for an empty item id.
    /// </summary>
    private bool IsBrowserOperating(string itemId)
        => browserOperateItemId.Length > 0 && browserOperateItemId == itemId;

    /// <summary>ドラッグと文字入力をそのブラウザのページへ渡す操作モードに入る。</summary>
    private void EnterBrowserOperateMode(WorldBrowserItemState browser)
    {
        // Refused in broadcast mode or when the browser has no host; without permission a
        // throttled notice is shown instead.
        if (isBroadcastMode || browsers.HostOf(browser.ItemId) is null) return;
        if (!CanOperateBrowser(browser)) { NotifyBrowserNotOperable(); return; }
        browserOperateItemId = browser.ItemId;
        selection = new WorldObjectRef(WorldObjectKind.Item, browser.ItemId);
        RefreshSelectionOverlay();
        RefreshBrowserOverlay();
        SceneCanvas?.Focus(FocusState.Programmatic);
        ShowWorldToast("操作モード: ドラッグと文字をページへ渡します。Esc か枠の外のクリックで戻ります", ToastLevel.Info);
    }

    /// <summary>
    /// Also forgets any drag pointer, so later move and release events for it are no longer routed
    /// to the page.
    /// </summary>
    private void ExitBrowserOperateMode()
    {
        if (browserOperateItemId.Length == 0) return;
        browserOperateItemId = "";
        browserDragPointerId = null;
        RefreshBrowserOverlay();
    }

    /// <summary>操作モード中、枠の中で押されたらページへ押下を渡してドラッグを始める。枠の外なら操作モードを抜ける。</summary>
    private bool TryBeginBrowserDrag(PointerRoutedEventArgs e, WorldPoint world)
    {
        if (browserOperateItemId.Length == 0) return false;
        // Leaving the item, finding it hidden or gone, or pressing outside its rotated rectangle
        // ends operate mode and returns false.
        if (scene.Items.Find(item => item.ItemId == browserOperateItemId) is not WorldBrowserItemState browser ||
            !browser.IsVisible ||
            !WorldObjectTransform.Contains(new WorldRect(browser.X, browser.Y, browser.Width, browser.Height), browser.Rotation, world))
        {
            ExitBrowserOperateMode();
            return false;
        }
        var host = browsers.HostOf(browser.ItemId);
        if (host is null) return false;
        var (x, y) = BrowserLocal(browser, world);
        host.MouseDown(x, y);
        // Records the pointer and the start point for the movement threshold, and captures the
        // pointer so moves outside the canvas still arrive.
        browserDragPointerId = e.Pointer.PointerId;
        browserDragMoved = false;
        browserDragStart = world;
        SceneCanvas.CapturePointer(e.Pointer);
        e.Handled = true;
        return true;
    }

    private bool TryMoveBrowserDrag(PointerRoutedEventArgs e, Windows.Foundation.Point clientPoint)
    {
        // Only the pointer that started the drag is routed here; its events count as handled even
        // when conversion fails.
        if (browserDragPointerId != e.Pointer.PointerId) return false;
        e.Handled = true;
        if (!TryClientToWorld(clientPoint, out var world) ||
            scene.Items.Find(item => item.ItemId == browserOperateItemId) is not WorldBrowserItemState browser)
            return true;
        // Moving 4 world units on either axis marks a drag; (3, 3) from the start stays a click.
        // Once set it stays set for this drag.
        if (Math.Abs(world.X - browserDragStart.X) >= 4 || Math.Abs(world.Y - browserDragStart.Y) >= 4)
            browserDragMoved = true;
        var (x, y) = BrowserLocal(browser, world);
        browsers.HostOf(browser.ItemId)?.MouseDrag(x, y);
        return true;
    }

    /// <summary>ドラッグを終えてページへ離したことを渡す。ほとんど動いていなければクリックとして共有する。</summary>
    private bool TryEndBrowserDrag(PointerRoutedEventArgs e, Windows.Foundation.Point clientPoint)
    {
        if (browserDragPointerId != e.Pointer.PointerId) return false;
        // Cleared before release so the drag ends even if nothing below finds the browser.
        browserDragPointerId = null;
        e.Handled = true;
        SceneCanvas.ReleasePointerCapture(e.Pointer);
        if (scene.Items.Find(item => item.ItemId == browserOperateItemId) is not WorldBrowserItemState browser)
            return true;
        TryClientToWorld(clientPoint, out var world);
        var (x, y) = BrowserLocal(browser, world);
        browsers.HostOf(browser.ItemId)?.MouseUp(x, y);
        // Only a press that barely moved is shared as a click; real drags stay local to this page.
        if (!browserDragMoved) ShareBrowserClick(browser, x, y);
        return true;
    }

    /// <summary>
    /// Forgets the drag without sending MouseUp to the page.
    /// </summary>
    private void CancelBrowserDrag(uint pointerId)
    {
        if (browserDragPointerId == pointerId) browserDragPointerId = null;
    }

    /// <summary>操作モード中のキーをページへ渡す。Esc で操作モードを抜ける。</summary>
    private bool TryHandleBrowserOperateKey(KeyRoutedEventArgs e)
    {
        // Keys typed into a TextBox are left to it; with no operate target nothing is handled.
        if (browserOperateItemId.Length == 0 || e.OriginalSource is TextBox) return false;
        var host = browsers.HostOf(browserOperateItemId);
        // Esc, or a host that no longer exists, ends operate mode.
        if (e.Key == Windows.System.VirtualKey.Escape || host is null)
        {
            ExitBrowserOperateMode();
            e.Handled = true;
            return true;
        }
        // Shift changes only Tab, into ShiftTab.
        var shift = IsShiftKeyDown();
        var key = e.Key switch
        {
            Windows.System.VirtualKey.Enter => "Enter",
            Windows.System.VirtualKey.Back => "Backspace",
            Windows.System.VirtualKey.Delete => "Delete",
            Windows.System.VirtualKey.Tab => shift ? "ShiftTab" : "Tab",
            Windows.System.VirtualKey.Up => "ArrowUp",
            Windows.System.VirtualKey.Down => "ArrowDown",
            Windows.System.VirtualKey.Left => "ArrowLeft",
            Windows.System.VirtualKey.Right => "ArrowRight",
            Windows.System.VirtualKey.PageUp => "PageUp",
            Windows.System.VirtualKey.PageDown => "PageDown",
            Windows.System.VirtualKey.Home => "Home",
            Windows.System.VirtualKey.End => "End",
            Windows.System.VirtualKey.Space => "Space",
            _ => null,
        };
        // Keys not in the table are returned unhandled.
        if (key is null) return false;
        host.SendKey(key);
        e.Handled = true;
        return true;
    }
}
