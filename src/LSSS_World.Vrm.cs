/*
 * Connects the VRM avatar features to the world window: stored settings, the settings window,
 * sharing and its progress toasts, desktop pointer tracking and drag-to-turn of the user's own
 * avatar. Settings move between the persisted worldClientSetting and the static WorldVrmTrial and
 * WorldVrmMotionHub state. LoadVrmSettings pushes stored values in, and SaveVrmSettings reads them
 * back and writes the file. Changes are saved after a 500 ms debounce. Turning is split across
 * pointer moves, a per-tick poll and button release, which share the vrmTurn* flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Windows.System;
using WinRT.Interop;

namespace PribeZa;

public sealed partial class LSSS_World : Window
{
	/// <summary>
	/// Enum names that fail to parse fall back to fixed defaults, so a missing or misspelled stored
	/// value never throws. Hub setters receive the current tick as their timestamp.
	/// </summary>
	private static void LoadVrmSettings()
	{
		var s = AppSetting.Instance.worldClientSetting;
		WorldVrmTrial.HandKeysMatchScreen = s.vrmHandKeysMatchScreen;
		WorldVrmTrial.HandMouseRelative = s.vrmHandMouseRelative;
		// The stored percent is clamped before scaling, so 500 becomes 3.0 and 10 becomes 0.25.
		WorldVrmTrial.HandMouseSpeed = Math.Clamp(s.vrmHandMouseSpeedPercent, 25, 300) / 100f;
		WorldVrmTrial.HandGrip = Enum.TryParse<WorldVrmGrip>(s.vrmHandGrip, out var grip) ? grip : WorldVrmGrip.Palm;
		WorldVrmTrial.HandGripBoth = Enum.TryParse<WorldVrmGrip>(s.vrmHandGripBoth, out var bothGrip) ? bothGrip : WorldVrmGrip.Fingertip;
		WorldVrmTrial.HideCursorWhileHand = s.vrmHideCursorWhileHand;
		// The setting stores "allow grab", but the hub keeps the opposite flag, so the value is
		// negated here and again when saving.
		WorldVrmMotionHub.SetLocalNoGrab(!s.vrmAllowGrab, Environment.TickCount64);
		WorldVrmMotionHub.SetLocalIdlePose(Enum.TryParse<WorldVrmIdlePose>(s.vrmIdlePose, out var pose) ? pose : WorldVrmIdlePose.Auto, Environment.TickCount64);
		WorldVrmMotionHub.SetLocalIdleSet(WorldVrmIdlePoses.SetFromText(s.vrmIdleSelected), Environment.TickCount64);
		WorldVrmMotionHub.LocalSingMic = s.vrmSingMicHand;
		WorldVrmMotionHub.LocalTalkGesture = s.vrmTalkGesture;
		WorldVrmMotionHub.SetLocalMotionStyle(Enum.TryParse<WorldVrmMotionStyle>(s.vrmMotionStyle, out var style) ? style : WorldVrmMotionStyle.Neutral, Environment.TickCount64);
		WorldVrmTrial.LookMode = Enum.TryParse<WorldVrmLookMode>(s.vrmLookMode, out var look) ? look : WorldVrmLookMode.Auto;
		WorldVrmTrial.LookOutsideWindow = s.vrmLookOutsideWindow;
		WorldVrmTrial.Framing = Enum.TryParse<WorldVrmFraming>(s.vrmFraming, out var framing) ? framing : WorldVrmFraming.FullBody;
		WorldVrmTrial.ForceOutline = s.vrmAddOutline;
		WorldVrmTrial.Springs = s.vrmSprings;
		WorldVrmTrial.Penetration = s.vrmPenetration;
		// 模型ごとの貫通の目盛りとスカートの追従を読み戻す
		WorldVrmTrial.LoadPenetrationModels((s.vrmPenetrationByModel ?? new List<AppSetting.VrmPenetrationEntry>())
			.ConvertAll(e => (e.key ?? "", e.title ?? "",
				Enum.TryParse<WorldVrmPenetration>(e.level, out var lv) ? lv : WorldVrmPenetration.Standard,
				e.skirtFollow)));
		WorldVrmMotionHub.SetDisplayDelays(s.vrmSelfSmoothMs, s.vrmRemoteSmoothMs);
		WorldVrmMotionHub.SetLocalLookLimits(s.vrmLookYawDegrees, s.vrmLookPitchDegrees, Environment.TickCount64);
		WorldVrmMotionHub.SetLocalBodyFollow(AvatarBodyFollow.Clamped(
			s.vrmBodyAngleResponse, s.vrmBodyAngleMax, s.vrmBodyMoveResponse, s.vrmBodyMoveMax), Environment.TickCount64);
	}

	/// <summary>
	/// Mirrors LoadVrmSettings in reverse. Enums are stored by name so that TryParse can read them
	/// back. The speed is stored as a rounded percent, so 1.234 becomes 123. Each call writes the
	/// settings file.
	/// </summary>
	private void SaveVrmSettings()
	{
		var s = AppSetting.Instance.worldClientSetting;
		s.vrmHandKeysMatchScreen = WorldVrmTrial.HandKeysMatchScreen;
		s.vrmHandMouseRelative = WorldVrmTrial.HandMouseRelative;
		s.vrmHandMouseSpeedPercent = (int)Math.Round(WorldVrmTrial.HandMouseSpeed * 100);
		s.vrmHandGrip = WorldVrmTrial.HandGrip.ToString();
		s.vrmHandGripBoth = WorldVrmTrial.HandGripBoth.ToString();
		s.vrmHideCursorWhileHand = WorldVrmTrial.HideCursorWhileHand;
		s.vrmAllowGrab = !WorldVrmMotionHub.LocalNoGrab;
		s.vrmIdlePose = WorldVrmMotionHub.LocalIdlePose.ToString();
		s.vrmIdleSelected = WorldVrmIdlePoses.SetToText(WorldVrmMotionHub.LocalIdleSet);
		s.vrmMotionStyle = WorldVrmMotionHub.LocalMotionStyle.ToString();
		s.vrmSingMicHand = WorldVrmMotionHub.LocalSingMic;
		s.vrmTalkGesture = WorldVrmMotionHub.LocalTalkGesture;
		s.vrmLookMode = WorldVrmTrial.LookMode.ToString();
		s.vrmLookOutsideWindow = WorldVrmTrial.LookOutsideWindow;
		s.vrmFraming = WorldVrmTrial.Framing.ToString();
		s.vrmAddOutline = WorldVrmTrial.ForceOutline;
		s.vrmSprings = WorldVrmTrial.Springs;
		s.vrmPenetration = WorldVrmTrial.Penetration;
		// The stored list keeps only models that differ from Standard with no skirt follow, so
		// untouched models add no entries.
		s.vrmPenetrationByModel = WorldVrmTrial.PenetrationModels()
			.FindAll(m => m.Level != WorldVrmPenetration.Standard || m.SkirtFollow)
			.ConvertAll(m => new AppSetting.VrmPenetrationEntry { key = m.Key, title = m.Title, level = m.Level.ToString(), skirtFollow = m.SkirtFollow });
		s.vrmSelfSmoothMs = WorldVrmMotionHub.SelfDelayMs;
		s.vrmRemoteSmoothMs = WorldVrmMotionHub.RemoteDelayMs;
		var limits = WorldVrmMotionHub.LocalLookLimits;
		s.vrmLookYawDegrees = limits.Yaw;
		s.vrmLookPitchDegrees = limits.Pitch;
		var follow = WorldVrmMotionHub.LocalBodyFollow;
		s.vrmBodyAngleResponse = follow.AngleResponse;
		s.vrmBodyAngleMax = follow.AngleMax;
		s.vrmBodyMoveResponse = follow.MoveResponse;
		s.vrmBodyMoveMax = follow.MoveMax;
		AppSetting.Instance.Save();
	}

	/// <summary>
	/// Returns an empty string when no settings window exists after the open attempt.
	/// </summary>
	internal string OpenVrmSettingsForTest(string tab = null)
	{
		OpenVrmSettings(tab);
		return vrmSettingsWindow?.CurrentTab ?? "";
	}

	private void OpenVrmSettings() => OpenVrmSettings(null);

	/// <summary>
	/// Keeps at most one settings window. An open window is refreshed from the current settings,
	/// switched to the requested tab and brought forward instead of a second one being created.
	/// </summary>
	internal void OpenVrmSettings(string tab)
	{
		if (vrmSettingsWindow != null)
		{
			vrmSettingsWindow.LoadFromSettings();
			if (tab != null) vrmSettingsWindow.ShowTab(tab);
			vrmSettingsWindow.Activate();
			return;
		}
		var window = new WorldVrmSettingsWindow(OnVrmSettingsChanged,
			ToggleVmcReceiver, () => VmcReceiver.IsRunning);
		if (tab != null) window.ShowTab(tab);
		// Clearing the field lets the next call create a fresh window. Saving here stores the
		// latest values without waiting for the debounce timer.
		WindowEventHooks.AddClosed(window, (_, _) =>
		{
			vrmSettingsWindow = null;
			// 別窓で変えた値は書き込みを待たずに残しておく
			SaveVrmSettings();
		});
		vrmSettingsWindow = window;
		window.Activate();
	}

	/// <summary>
	/// Refreshes an open settings window so it shows the new pose, then follows the same redraw and
	/// delayed-save path as changes made in the window.
	/// </summary>
	internal void SetVrmIdlePose(WorldVrmIdlePose pose)
	{
		WorldVrmMotionHub.SetLocalIdlePose(pose, Environment.TickCount64);
		vrmSettingsWindow?.LoadFromSettings();
		OnVrmSettingsChanged();
	}

	/// <summary>
	/// Stopping and then starting restarts the 500 ms countdown, so a burst of changes causes one
	/// save, 500 ms after the last change.
	/// </summary>
	private void OnVrmSettingsChanged()
	{
		SceneCanvas?.Invalidate();
		// つまみを動かすたびに書き込まず、止まってから少し待ってまとめて保存する
		vrmSettingsSaveTimer ??= CreateVrmSettingsSaveTimer();
		vrmSettingsSaveTimer.Stop();
		vrmSettingsSaveTimer.Start();
	}

	/// <summary>
	/// The timer is one-shot and runs on this window's dispatcher queue, so SaveVrmSettings
	/// executes on the UI thread.
	/// </summary>
	private Microsoft.UI.Dispatching.DispatcherQueueTimer CreateVrmSettingsSaveTimer()
	{
		var timer = this.DispatcherQueue.CreateTimer();
		timer.Interval = TimeSpan.FromMilliseconds(500);
		timer.IsRepeating = false;
		timer.Tick += (_, _) => SaveVrmSettings();
		return timer;
	}

	internal object VrmTrialAvatarsForTest()
	{
		return scene.Avatars.Select(a => new { a.UserId, a.Name, a.IsSelf, a.X, a.Y, a.Width, a.Height, Path = WorldVrmTrial.PathFor(a) }).ToArray();
	}

	/// <summary>
	/// Falls back to the local user id when the scene has no avatar marked as self.
	/// </summary>
	internal string SelfAvatarUserIdForTest()
	{
		return scene.Avatars.Find(a => a.IsSelf)?.UserId ?? LocalWorldUserId();
	}

	// 誰がどの VRM を選んでいるかの受け渡しを進める
	private void TickVrmShare()
	{
		// The flag is set before the background task starts, so the sweep is queued at most once
		// for the lifetime of this window.
		if (!vrmCacheSwept)
		{
			vrmCacheSwept = true;
			// 預かり置き場の古いものを捨てる。失敗しても今の使い方には影響しない
			_ = Task.Run(() => { try { WorldVrmCache.Sweep(); } catch (Exception e) { AppLog.Info("VRM", "cache sweep failed: " + e.Message); } });
		}
		vrmShare.Tick(scene, Environment.TickCount64);
		UpdateSelfVrmProgress(Environment.TickCount64);
	}

	internal string SelfVrmProgressForTest => selfVrmProgressText;

	/// <summary>
	/// Share progress text takes priority. A renderer load is reported only when there is no share
	/// text and the self avatar has a non-empty path.
	/// </summary>
	private void UpdateSelfVrmProgress(long nowMs)
	{
		// 共有の手間は vrmShare が見ている。読み込みの最中と失敗は描く側が知っている
		string text = vrmShare.SelfProgress;
		var self = scene.Avatars.Find(a => a.IsSelf);
		if (self != null)
		{
			var (busy, error) = renderer.VrmLoadState(self.UserId);
			string path = WorldVrmTrial.PathFor(self);
			if (text.Length == 0 && busy && path.Length > 0)
			{
				text = "VRM を読み込んでいます...";
				// The remembered path lets the finished load be matched against the same file,
				// ignoring case. A result toast appears only for a load this method saw start.
				selfVrmLoadingPath = path;
			}
			else if (!busy && selfVrmLoadingPath.Length > 0 && string.Equals(selfVrmLoadingPath, path, StringComparison.OrdinalIgnoreCase))
			{
				selfVrmLoadingPath = "";
				if (error.Length > 0)
					DispatcherQueue.TryEnqueue(() => ShowWorldToast("VRM を表示できませんでした: " + error, ToastLevel.Warning));
			}
		}
		// A non-null result is shown as a warning toast.
		string fetchError = vrmShare.TakeSelfError();
		if (fetchError != null)
			DispatcherQueue.TryEnqueue(() => ShowWorldToast("アバターの VRM を取れませんでした: " + fetchError, ToastLevel.Warning));
		// すぐ終わる手間には案内を出さない。ちゃんと時間の掛かる手間のときだけ出す
		if (text.Length > 0)
		{
			// The start time is recorded on the first busy tick. The text appears only after 600
			// ms and only when it changed. For example, busy from 1000: a tick at 1400 returns
			// early, and a tick at 1650 shows the text.
			if (selfVrmBusySinceMs == 0) selfVrmBusySinceMs = nowMs;
			if (nowMs - selfVrmBusySinceMs < 600 || text == selfVrmProgressText) return;
			selfVrmProgressText = text;
			string shown = text;
			// The queued work checks that the text is still current, so an update overtaken by a
			// later tick is skipped. The toast is created once and then updated. It has no owner
			// window while this window is hidden or closed.
			DispatcherQueue.TryEnqueue(() =>
			{
				if (selfVrmProgressText != shown) return;
				if (selfVrmProgress == null)
					selfVrmProgress = Toast.ShowProgress(shown, hiddenForOwner || closed ? null : this);
				else
					selfVrmProgress.Update(shown);
			});
			return;
		}
		// Idle: reset the busy clock. The toast is dismissed only if no new text has arrived by
		// the time the queued work runs.
		selfVrmBusySinceMs = 0;
		if (selfVrmProgressText.Length == 0) return;
		selfVrmProgressText = "";
		DispatcherQueue.TryEnqueue(() =>
		{
			if (selfVrmProgressText.Length > 0) return;
			selfVrmProgress?.Dismiss();
			selfVrmProgress = null;
		});
	}

	// 自分の姿を共有する。VRM を登録して部屋のみんなに届ける。登録できなかったときは、
	// この画面だけで自分の見た目に当てる
	internal async Task<string> ShareSelfVrmAsync(string path, Microsoft.UI.Xaml.XamlRoot root)
	{
		// Returns null on success. Returns a fixed message when registration yields neither an
		// item nor an error. Otherwise returns the error text. Both failure paths apply the file
		// locally with share false. Each reported step dismisses the previous progress toast
		// before opening the next one. The finally block closes the last toast even if
		// RegisterAsync throws.
		ToastHandle progress = null;
		AvatarLibraryItem item;
		string error;
		try
		{
			(item, error) = await WorldVrmRegistration.RegisterAsync(root, path, text => { progress?.Dismiss(); progress = Toast.ShowProgress(text, hiddenForOwner || closed ? null : this); }, lifetime.Token, () => progress?.Dismiss());
		}
		finally { progress?.Dismiss(); }
		if (item != null) { ShowWorldToast("VRM を「" + item.Name + "」として登録し、メンバーと共有しました", ToastLevel.Success); return null; }
		await ApplyVrmFigureAsync(path, share: false);
		if (error == null) return "取りやめました";
		ShowWorldToast("VRM はこの画面だけで使います: " + error, ToastLevel.Warning);
		return error;
	}

	internal object VrmShareStatusForTest()
	{
		return scene.Avatars.Select(a => new { a.UserId, a.IsSelf, a.FigureUrl, Status = vrmShare.StatusOf(a.UserId), Title = vrmShare.InfoFor(a.UserId)?.Title }).ToArray();
	}

	/// <summary>
	/// Skips work when no VRM is present or the cursor position is unchanged. The cached position
	/// is updated before the later checks, so an ignored point is not retried until the cursor
	/// moves.
	/// </summary>
	private void UpdateVrmDesktopPointer()
	{
		if (!WorldVrmTrial.HasAny || !NativeMethods.GetCursorPos(out var screen)) return;
		if (screen.X == vrmPointerX && screen.Y == vrmPointerY) return;
		vrmPointerX = screen.X;
		vrmPointerY = screen.Y;
		// 絵文字の一覧の上は別の窓なので見ていない
		if (AvatarEmotePickerWindow.ContainsScreenPoint(screen.X, screen.Y))
		{
			WorldVrmTrial.ForgetDesktopPointer();
			return;
		}
		if (vrmHwnd == IntPtr.Zero) vrmHwnd = WindowNative.GetWindowHandle(this);
		var client = screen;
		// When looking outside the window is off, points outside the client rectangle are ignored
		// and the previous pointer stays in effect.
		if (!ScreenToClient(vrmHwnd, ref client)) return;
		if (!WorldVrmTrial.LookOutsideWindow
			&& (!GetClientRect(vrmHwnd, out var rect) || client.X < rect.Left || client.Y < rect.Top || client.X >= rect.Right || client.Y >= rect.Bottom))
			return;
		uint dpi = NativeMethods.GetDpiForWindow(vrmHwnd);
		// Converts physical pixels to DIPs and then to world units. At 144 dpi the scale is 1.5,
		// so client X 600 becomes 400 DIP. With OffsetX 100 and Scale 2, that gives world X 150.
		double scale100 = (dpi == 0 ? 96u : dpi) / 96d;
		var viewport = CurrentViewport();
		if (!viewport.IsUsable || viewport.Scale <= 0) return;
		// ワールドのそのとき見えている範囲の座標へ変換する
		double worldX = (client.X / scale100 - viewport.OffsetX) / viewport.Scale;
		double worldY = (client.Y / scale100 - viewport.OffsetY) / viewport.Scale;
		WorldVrmTrial.SetDesktopPointer(new System.Numerics.Vector2((float)worldX, (float)worldY), Environment.TickCount64);
	}

	/// <summary>
	/// True only while a single avatar is being dragged, not resized or rotated, with no motion
	/// block or multi-selection. The avatar must also belong to the local user and be rendered as
	/// VRM.
	/// </summary>
	private bool IsSelfVrmTurnTarget()
	{
		if (!manipulating || activeObject.Kind != WorldObjectKind.Avatar || resizeCorner != WorldResizeCorner.None || rotatingSelection)
			return false;
		// 動きの押さえがあるあいだと、複数を選んで動かしているあいだは向きを変えない
		if (WorldVrmMotionHub.Blocked || IsMovingMultiSelection) return false;
		string userId = LocalWorldUserId();
		return userId.Length > 0 && activeObject.Id == userId && renderer.IsVrmAvatar(userId);
	}

	/// <summary>
	/// Returns true when the move belongs to the turn and should not move the avatar. After the
	/// turn finishes, moves stay consumed until release. Holding the right button or Shift while
	/// left-dragging turns the avatar. Releasing them stops turning.
	/// </summary>
	private bool HandleVrmTurnMove(PointerPoint current, Windows.Foundation.Point client, WorldPoint world)
	{
		if (!IsSelfVrmTurnTarget()) return false;
		if (vrmTurnFinished) return true;
		var props = current.Properties;
		bool right = props.IsRightButtonPressed;
		bool shift = IsShiftKeyDown();
		long now = Environment.TickCount64;
		if (!props.IsLeftButtonPressed)
		{
			if (!vrmTurnUsed) return false;
			FinishVrmTurn(right || shift, now);
			return true;
		}
		if (right || shift)
		{
			// Records that the right button stood in for Shift during this press.
			if (right) vrmRightUsedAsShift = true;
			if (!vrmTurning)
			{
				vrmTurning = true;
				vrmTurnUsed = true;
				vrmTurnStartX = CursorDipX(client.X);
				vrmTurnStartDegrees = WorldVrmMotionHub.LocalTurnDegrees(now);
				vrmTurnWorldStart = world;
				// 回し始めたら動かしたものとして扱う
				manipulationMoved = true;
				StopCheersLongPressTimer();
			}
			ApplyVrmTurn(CursorDipX(client.X), now);
			return true;
		}
		if (vrmTurning)
		{
			vrmTurning = false;
			// Shifts the drag origin by the world distance covered while turning. For example, an
			// origin at (10,10) with a turn that ran from (50,50) to (70,50) becomes (30,10).
			pointerStart = new WorldPoint(pointerStart.X + world.X - vrmTurnWorldStart.X, pointerStart.Y + world.Y - vrmTurnWorldStart.Y);
		}
		return false;
	}

	/// <summary>
	/// Reports whether a turn happened during this press and resets all turn flags for the next
	/// press. An unfinished turn is finished using the buttons and keys held at release.
	/// </summary>
	private bool EndVrmTurnOnRelease()
	{
		bool wasUsed = vrmTurnUsed;
		// 回し終えていなければ、ここで終えてから離す
		if (vrmTurnUsed && !vrmTurnFinished) FinishVrmTurn(IsShiftKeyDown() || IsRightButtonDownNow(), Environment.TickCount64);
		vrmTurning = false;
		vrmTurnUsed = false;
		vrmTurnFinished = false;
		return wasUsed;
	}

	/// <summary>
	/// Setting the finished flag makes later moves consumed and stops TickVrmTurn from polling.
	/// </summary>
	private void FinishVrmTurn(bool hold, long now)
	{
		vrmTurning = false;
		vrmTurnFinished = true;
		// Without hold, the turn is set back to 0 over VrmTurnReturnMs. With hold, the
		// angle stays where the drag left it.
		if (!hold) WorldVrmMotionHub.SetLocalTurn(0, now, VrmTurnReturnMs);
	}

	/// <summary>
	/// The angle is the start angle plus horizontal DIP travel times VrmTurnDegreesPerPixel. The
	/// delay of 0 applies it at once.
	/// </summary>
	private void ApplyVrmTurn(double cursorX, long now)
	{
		WorldVrmMotionHub.SetLocalTurn(vrmTurnStartDegrees + (float)((cursorX - vrmTurnStartX) * VrmTurnDegreesPerPixel), now, 0);
	}

	/// <summary>
	/// Polls every tick so the turn follows the cursor and a left-button release is caught even
	/// without pointer events. A GetAsyncKeyState result that is not negative means the high bit is
	/// clear, so the button is up.
	/// </summary>
	private void TickVrmTurn()
	{
		if (!vrmTurnUsed || vrmTurnFinished || !IsSelfVrmTurnTarget()) return;
		long now = Environment.TickCount64;
		bool right = IsRightButtonDownNow();
		bool shift = IsShiftKeyDown();
		// 左ボタンを放したら回すのを終える
		if (GetAsyncKeyState((int)VirtualKey.LeftButton) >= 0)
		{
			FinishVrmTurn(right || shift, now);
			return;
		}
		if ((right || shift) && vrmTurning) ApplyVrmTurn(CursorDipX(double.NaN), now);
	}

	/// <summary>
	/// Divides the screen X in physical pixels by the DPI scale, using 96 when the reported DPI is
	/// 0. For example, 1500 at 120 dpi gives 1200. Only differences between two calls are used, so
	/// screen-relative values are enough.
	/// </summary>
	private double CursorDipX(double fallback)
	{
		if (!NativeMethods.GetCursorPos(out var p)) return fallback;
		if (vrmHwnd == IntPtr.Zero) vrmHwnd = WindowNative.GetWindowHandle(this);
		uint dpi = NativeMethods.GetDpiForWindow(vrmHwnd);
		return p.X / ((dpi == 0 ? 96u : dpi) / 96d);
	}

	/// <summary>
	/// The high bit 0x8000 of the key state is set while the button is held down.
	/// </summary>
	private static bool IsRightButtonDownNow() => (GetAsyncKeyState((int)VirtualKey.RightButton) & unchecked((short)0x8000)) != 0;
}
