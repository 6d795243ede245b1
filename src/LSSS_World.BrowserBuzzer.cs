/*
 * Shares in-world browser items and quiz buzzers between participants, and draws placeholder hints
 * where no page is shown. Local browser navigation, scrolls and clicks either apply directly when
 * this machine acts as controller, or travel to the controller as committed operations and
 * throttled previews. ApplyBrowserGameInput replays what arrives. The controller keeps per-item
 * history, bumps NavigationSequence on every page change and publishes results through
 * SubmitItemRuntime. Scrolls wait in pendingBrowserScrolls and a shared 100 ms timer flushes them.
 * Any scroll whose navigation number no longer matches is dropped, so it never lands on a newer
 * page.
 */
using PribeZa;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using DispatcherQueueHandler = Microsoft.UI.Dispatching.DispatcherQueueHandler;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Point = Windows.Foundation.Point;
using Rect = Windows.Foundation.Rect;
using Size = Windows.Foundation.Size;
using SystemPath = System.IO.Path;
using SystemPoint = System.Drawing.Point;

namespace PribeZa
{
	public sealed partial class LSSS_World : Window
	{
		void EnsureBrowserConsentPanel()
		{
			// The panel is built once and reused, starts collapsed, and both buttons record the
			// answer through SetBrowserConsent.
			if (browserConsentPanel != null) return;
			var openButton = new Button { Content = "開く", Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };
			openButton.Click += (_, _) => SetBrowserConsent("allow");
			var denyButton = new Button { Content = "この PC では開かない" };
			denyButton.Click += (_, _) => SetBrowserConsent("deny");
			var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 10, 0, 0) };
			buttons.Children.Add(openButton);
			buttons.Children.Add(denyButton);
			var text = new StackPanel();
			text.Children.Add(new TextBlock { Text = "ブラウザのページをこの PC で開きますか", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255)), TextWrapping = TextWrapping.Wrap });
			text.Children.Add(new TextBlock { Text = "このワールドのブラウザは、メンバーが入れたページをこの PC で開きます。開くと、そのサイトにこの PC の IP アドレスが伝わります。答えはこの PC に覚え、右クリックのメニューから変えられます。", Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 216, 222, 232)), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
			text.Children.Add(buttons);
			browserConsentPanel = new Border
			{
				Padding = new Thickness(14, 12, 14, 12),
				CornerRadius = new CornerRadius(8),
				Background = new SolidColorBrush(Windows.UI.Color.FromArgb(240, 24, 32, 42)),
				Child = text, Visibility = Visibility.Collapsed,
			};
			ItemInteractionOverlay.Children.Add(browserConsentPanel);
		}

		void DrawBrowserHints(CanvasDrawingSession drawing, WorldViewport viewport)
		{
			// Hints are editor aids, so nothing is drawn while broadcasting or before the viewport
			// can map coordinates.
			if (isBroadcastMode || !viewport.IsUsable) return;
			foreach (var item in scene.Items)
			{
				if (item is not WorldBrowserItemState browser || !browser.IsVisible) continue;
				var status = browsers.StatusOf(browser.ItemId);
				// Once the host shows the real page, the placeholder would only cover it.
				if (browsers.HostOf(browser.ItemId)?.ShowsPage == true) continue;
				// Hint text is cached per item and rebuilt only when the reported status differs
				// from the cached one, so a steady status formats no new string each frame.
				if (!browserHintTexts.TryGetValue(browser.ItemId, out var hint) || hint.status != status)
				{
					var detail = status.State == WorldBrowserState.Starting ? "ブラウザを準備しています" : status.Describe();
					// In the consent-needed state the text is empty, so only the dashed box is
					// drawn.
					hint = (status, status.State == WorldBrowserState.ConsentNeeded ? "" : $"ブラウザ\n{detail}");
					browserHintTexts[browser.ItemId] = hint;
				}
				var min = viewport.WorldToClient(new WorldPoint(browser.X, browser.Y)); var max = viewport.WorldToClient(new WorldPoint(browser.X + browser.Width, browser.Y + browser.Height));
				// Width and height are clamped to at least one pixel, so a browser zoomed down to
				// nothing still gets a visible box.
				var rect = new Rect(min.X, min.Y, Math.Max(1, max.X - min.X), Math.Max(1, max.Y - min.Y));
				// Stroke and text format are created on first use and shared by all later frames
				// and items.
				browserHintStroke ??= new CanvasStrokeStyle { DashStyle = CanvasDashStyle.Dash };
				browserHintFormat ??= new CanvasTextFormat { FontFamily = "Yu Gothic UI", FontSize = 14, HorizontalAlignment = CanvasHorizontalAlignment.Center, VerticalAlignment = CanvasVerticalAlignment.Center, WordWrapping = CanvasWordWrapping.NoWrap };
				drawing.FillRectangle(rect, Windows.UI.Color.FromArgb(128, 16, 20, 28));
				drawing.DrawRectangle(rect, Windows.UI.Color.FromArgb(192, 159, 180, 208), 1.5f, browserHintStroke);
				if (hint.text.Length > 0) drawing.DrawText(hint.text, rect, Windows.UI.Color.FromArgb(224, 232, 236, 244), browserHintFormat);
			}
		}

		void AttachBrowserSync()
		{
			browsers.UserNavigated += OnBrowserUserNavigated;
			browsers.ScrollReported += OnBrowserScrollReported;
			browsers.LocalUserIdSource = LocalBrowserUserId;
			// Each callback looks the item up by id when it is called, so an id for a removed or
			// non-browser item yields null or does nothing.
			browsers.SnapshotSource = itemId => scene.Items.Find(item => item.ItemId == itemId) is WorldBrowserItemState browser ? BrowserSyncSnapshot(browser) : null;
			browsers.ClickInput = (itemId, x, y) => { if (scene.Items.Find(item => item.ItemId == itemId) is WorldBrowserItemState browser) ClickBrowserAt(browser, x, y); };
			browsers.EditConfigurationForTest = (itemId, edit) =>
			{
				if (scene.Items.Find(x => x.ItemId == itemId) is not WorldBrowserItemState item) return;
				// The edit runs on a clone, so the settings path sees the old and new state side
				// by side.
				var edited = (WorldBrowserItemState)item.Clone();
				edit(edited);
				ApplyItemSettingsAsync(edited);
				// Lock state is applied separately through SetStackedLock, and only when the edit
				// changed it.
				if (edited.IsLocked != item.IsLocked) SetStackedLock(new[] { new WorldObjectRef(WorldObjectKind.Item, itemId) }, edited.IsLocked);
			};
			browsers.SubmitInput = (itemId, action, url) =>
			{
				if (scene.Items.Find(item => item.ItemId == itemId) is not WorldBrowserItemState browser) return "ブラウザがありません";
				return SubmitBrowserInput(browser, action, url);
			};
		}

		void DetachBrowserSync()
		{
			browsers.UserNavigated -= OnBrowserUserNavigated;
			browsers.ScrollReported -= OnBrowserScrollReported;
			// Only SubmitInput and the two events are unhooked here; pending scrolls and histories
			// are dropped so nothing flushes after detaching.
			browsers.SubmitInput = null;
			browserScrollTimer?.Stop();
			browserScrollTimer = null;
			pendingBrowserScrolls.Clear();
			browserHistories.Clear();
		}

		/// <summary>
		/// With no active session the local machine decides everything by itself, as if it were the
		/// controller.
		/// </summary>
		static bool ActsAsBrowserController => WorldController.Instance.IsLocalController || !WorldController.Instance.HasActiveSession;
		static string BrowserRoomOwner => WorldController.Instance.HasActiveSession ? WorldController.Instance.RoomOwnerUserId : "";
		/// <summary>
		/// Falls back to the world user id when the session reports an empty id, for example
		/// offline.
		/// </summary>
		string LocalBrowserUserId() { var uid = WorldController.Instance.LocalUserId; return uid.Length > 0 ? uid : LocalWorldUserId(); }
		bool CanOperateBrowser(WorldBrowserItemState browser) => browser.CanOperate(LocalBrowserUserId(), BrowserRoomOwner);

		/// <summary>
		/// Returns an empty string on success, otherwise a message for the user. For "nav", url is
		/// replaced by its normalized form before anything is applied or sent.
		/// </summary>
		string SubmitBrowserInput(WorldBrowserItemState browser, string action, string url = "")
		{
			if (!WorldBrowserInput.IsCommitted(action)) return "その操作は送れません";
			if (!CanOperateBrowser(browser)) return "このブラウザを操作できるのは設定で許可された人だけです";
			if (action == "nav" && !WorldBrowserUrlPolicy.TryNormalize(url, browser.AllowedDomains, out url, out var reason)) return reason;
			var userId = LocalBrowserUserId();
			// The controller applies the input at once; other machines send it tagged with the
			// current NavigationSequence so the controller can recognise stale requests.
			if (ActsAsBrowserController) { ApplyBrowserInputAsController(browser, action, url, userId); return ""; }
			if (userId.Length == 0) return "ワールドにつながっていません";
			WorldController.Instance.SubmitCommittedOperation(WorldBrowserInput.ToOperation(browser.ItemId, userId, action, browser.NavigationSequence, url));
			return "";
		}

		void OnBrowserUserNavigated(string itemId, string url)
		{
			if (closed || scene.Items.Find(x => x.ItemId == itemId) is not WorldBrowserItemState browser) return;
			// Navigation that only reaches the already shared page is not re-sent, which stops an
			// applied navigation from echoing back as a new one.
			if (WorldBrowserUrlPolicy.SameTarget(url, browser.EffectiveUrl)) return;
			var reason = SubmitBrowserInput(browser, "nav", url);
			if (reason.Length > 0) AppLog.Info("WorldBrowser", $"navigation not shared: {reason}");
		}

		void OnBrowserScrollReported(string itemId, WorldBrowserScroll scroll)
		{
			if (closed || scene.Items.Find(x => x.ItemId == itemId) is not WorldBrowserItemState browser) return;
			if (!CanOperateBrowser(browser)) return;
			var host = browsers.HostOf(itemId);
			// Scrolls are shared only while the host is on the shared page, so scrolling a page
			// the user wandered to stays local.
			if (host == null || !WorldBrowserUrlPolicy.SameTarget(host.CurrentUrl, browser.EffectiveUrl)) return;
			var userId = LocalBrowserUserId();
			if (userId.Length == 0) return;
			var now = Environment.TickCount64;
			// Previews are throttled to one per BrowserScrollPreviewMs. The committed position is
			// still sent later, so the final spot is not lost.
			if (now - lastBrowserScrollPreviewMs >= BrowserScrollPreviewMs)
			{
				lastBrowserScrollPreviewMs = now;
				WorldController.Instance.SubmitPreview(WorldBrowserInput.ToOperation(itemId, userId, "scroll", browser.NavigationSequence, "", scroll));
			}
			if (ActsAsBrowserController) { QueueBrowserScrollCommit(browser, scroll, userId, browser.NavigationSequence); return; }
			// Each report overwrites the item's entry and pushes its due time forward, so only the
			// last position after BrowserScrollSettleMs of quiet is committed.
			pendingBrowserScrolls[itemId] = (scroll, userId, browser.NavigationSequence, now + BrowserScrollSettleMs);
			EnsureBrowserScrollTimer();
		}
		void ShareBrowserClick(WorldBrowserItemState browser, double x, double y)
		{
			// Clicks are only ever previews and go out only when the item replays clicks.
			if (!browser.ReplayClicks) return;
			var userId = LocalBrowserUserId();
			if (userId.Length == 0) return;
			WorldController.Instance.SubmitPreview(WorldBrowserInput.ToOperation(browser.ItemId, userId, "click", browser.NavigationSequence, x: x, y: y));
		}

		/// <summary>届いた操作を再生する。プレビューはなぞり、決まったことはゲームロジックで決める。</summary>
		void ApplyBrowserGameInput(WorldBrowserItemState browser, WorldSyncOperation operation)
		{
			if (!WorldBrowserInput.TryParse(operation, out var action, out var sequence, out var url, out var scroll)) return;
			var userId = operation.TargetUserId;
			// Permission is checked against the acting user named in the operation, not the local
			// user.
			if (!browser.CanOperate(userId, BrowserRoomOwner)) return;
			// The actor already applied its own scroll or click locally, so replaying it here
			// would apply it twice.
			var actorIsLocal = userId == LocalBrowserUserId();
			switch (action)
			{
				case "scroll" when scroll != null:
					// A preview is applied only when it was made on the page now shown. Example: a
					// scroll tagged navigation 4 is ignored once the item is at 5.
					if (!actorIsLocal && sequence == browser.NavigationSequence && browsers.HostOf(browser.ItemId) is { } scrollHost) scrollHost.ApplyScroll(scroll);
					if (WorldController.Instance.IsLocalController) QueueBrowserScrollCommit(browser, scroll, userId, sequence);
					break;
				case "click":
					if (!actorIsLocal && browser.ReplayClicks && sequence == browser.NavigationSequence &&
						browsers.HostOf(browser.ItemId) is { } clickHost)
						clickHost.ReplayClick(operation.X, operation.Y);
					break;
				default:
					// Navigation, history and reload are decided only by the controller; other
					// machines wait for the runtime update.
					if (WorldController.Instance.IsLocalController) ApplyBrowserInputAsController(browser, action, url, userId);
					break;
			}
		}

		/// <summary>決まったページと履歴の責任者だけが作る操作を、修正してから送る。</summary>
		void ApplyBrowserInputAsController(WorldBrowserItemState browser, string action, string url, string userId)
		{
			if (!browser.CanOperate(userId, BrowserRoomOwner)) return;
			var history = BrowserHistoryOf(browser.ItemId);
			var current = browser.EffectiveUrl;
			switch (action)
			{
				case "nav" or "home":
					var target = action == "home" ? browser.HomeUrl : url;
					// An empty target skips normalization. A target that fails the domain policy
					// is dropped silently, because the caller has already left.
					if (target.Length > 0 && !WorldBrowserUrlPolicy.TryNormalize(target, browser.AllowedDomains, out target, out _)) break;
					// Reaching the current page again changes no history: "home" turns into a
					// reload, "nav" does nothing.
					if (WorldBrowserUrlPolicy.SameTarget(target, current)) { if (action == "home") CommitBrowserReload(browser, userId); break; }
					if (current.Length > 0) history.Push(current);
					CommitBrowserNavigation(browser, target, history, userId);
					break;
				case "back":
					if (history.TryBack(current, out var backUrl)) CommitBrowserNavigation(browser, backUrl, history, userId);
					else ResyncBrowserHistoryCounts(browser, history);
					break;
				case "fwd":
					if (history.TryForward(current, out var forwardUrl)) CommitBrowserNavigation(browser, forwardUrl, history, userId);
					else ResyncBrowserHistoryCounts(browser, history);
					break;
				case "reload":
					CommitBrowserReload(browser, userId);
					break;
			}
		}

		/// <summary>移動は新しいページの番号が要る。スクロールの受け払いをここで切る。</summary>
		void CommitBrowserNavigation(WorldBrowserItemState browser, string url, WorldBrowserHistory history, string userId)
		{
			// The new sequence number marks every earlier scroll or click as belonging to the old
			// page. Example: pending scroll tagged 7 is discarded once this raises the sequence to
			// 8.
			browser.Url = url; browser.NavigationSequence++;
			browser.BackCount = history.BackCount; browser.ForwardCount = history.ForwardCount;
			browser.DriverUserId = userId;
			browser.Scroll = null;
			pendingBrowserScrolls.Remove(browser.ItemId);
			SubmitItemRuntime(browser);
			RefreshBrowserOverlay();
		}
		void CommitBrowserReload(WorldBrowserItemState browser, string userId)
		{
			// Bumping ReloadSequence is the only signal for a reload; the URL stays the same.
			browser.ReloadSequence++; browser.DriverUserId = userId;
			SubmitItemRuntime(browser);
		}
		/// <summary>戻り先がなかったとき、決まった端末に残った「戻れる」数を現実に合わせる。</summary>
		void ResyncBrowserHistoryCounts(WorldBrowserItemState browser, WorldBrowserHistory history)
		{
			// Publishes only when the item's counts really differ from the history, avoiding
			// needless runtime traffic.
			if (browser.BackCount == history.BackCount && browser.ForwardCount == history.ForwardCount) return;
			browser.BackCount = history.BackCount; browser.ForwardCount = history.ForwardCount;
			SubmitItemRuntime(browser);
			RefreshBrowserOverlay();
		}
		WorldBrowserHistory BrowserHistoryOf(string itemId)
		{
			// 決まる端末への申込みから履歴が送られ直すので、切れ目は申込みの宛先にする。
			var controller = WorldController.Instance.HasActiveSession ? WorldController.Instance.ControllerUserId : "";
			// All histories are thrown away whenever the controller id changes, including entering
			// or leaving a session.
			if (controller != browserHistoryController) { browserHistories.Clear(); browserHistoryController = controller; }
			if (!browserHistories.TryGetValue(itemId, out var history)) browserHistories[itemId] = history = new();
			return history;
		}

		void QueueBrowserScrollCommit(WorldBrowserItemState browser, WorldBrowserScroll scroll, string userId, int navigation)
		{
			// A scroll made on an earlier page is dropped before it is queued.
			if (navigation != browser.NavigationSequence) return;
			pendingBrowserScrolls[browser.ItemId] = (scroll, userId, navigation, Environment.TickCount64 + BrowserScrollSettleMs);
			EnsureBrowserScrollTimer();
		}

		void EnsureBrowserScrollTimer()
		{
			// One timer is reused for every item; if a flush stopped it, it is started again.
			if (browserScrollTimer != null) { if (!browserScrollTimer.IsRunning) browserScrollTimer.Start(); return; }
			browserScrollTimer = DispatcherQueue.CreateTimer();
			browserScrollTimer.Interval = TimeSpan.FromMilliseconds(100);
			browserScrollTimer.IsRepeating = true;
			browserScrollTimer.Tick += (_, _) => FlushBrowserScrolls();
			browserScrollTimer.Start();
		}

		void FlushBrowserScrolls()
		{
			if (closed) { browserScrollTimer?.Stop(); return; }
			var now = Environment.TickCount64;
			// Due ids are gathered first because removing entries while enumerating
			// pendingBrowserScrolls would throw.
			foreach (var (itemId, queued) in pendingBrowserScrolls) if (now >= queued.dueMs) dueBrowserScrolls.Add(itemId);
			foreach (var itemId in dueBrowserScrolls)
			{
				var queued = pendingBrowserScrolls[itemId];
				pendingBrowserScrolls.Remove(itemId);
				// The entry is removed even when the item is gone or has navigated since, so a
				// stale scroll never retries.
				if (scene.Items.Find(x => x.ItemId == itemId) is not WorldBrowserItemState browser || queued.navigation != browser.NavigationSequence) continue;
				// Controller role is checked at flush time, since it may have changed while the
				// scroll waited.
				if (ActsAsBrowserController)
				{
					browser.Scroll = queued.scroll;
					browser.ScrollSequence++;
					browser.DriverUserId = queued.userId;
					SubmitItemRuntime(browser);
				}
				else WorldController.Instance.SubmitCommittedOperation(WorldBrowserInput.ToOperation(itemId,
					queued.userId, "scroll", queued.navigation, scroll: queued.scroll));
			}
			dueBrowserScrolls.Clear();
			// The timer stops once nothing is pending and restarts through
			// EnsureBrowserScrollTimer on the next queued scroll.
			if (pendingBrowserScrolls.Count == 0) browserScrollTimer?.Stop();
		}

		static void GuardBrowserConfiguration(WorldBrowserItemState item, WorldBrowserItemState before, string authorUserId)
		{
			var controller = BrowserRoomOwner;
			// Outside a session, with an unknown author, or when the room owner edits, the new
			// settings pass through untouched.
			if (controller.Length == 0 || authorUserId.Length == 0 || authorUserId == controller) return;
			// Operator lists are always restored for other authors, so only the room owner can
			// change who may operate.
			item.Operators = before.Operators; item.OperatorIds = before.OperatorIds;
			// Authors who could operate before may keep their other changes; everyone else also
			// has page settings reverted.
			if (before.CanOperate(authorUserId, controller)) return;
			item.HomeUrl = before.HomeUrl; item.ViewWidth = before.ViewWidth;
			item.AllowedDomains = before.AllowedDomains; item.ReplayClicks = before.ReplayClicks; item.ShowUrl = before.ShowUrl;
		}
		object BrowserSyncSnapshot(WorldBrowserItemState browser)
		{
			var host = browsers.HostOf(browser.ItemId);
			return new
			{
				url = browser.EffectiveUrl, navigation = browser.NavigationSequence, backCount = browser.BackCount, forwardCount = browser.ForwardCount,
				driver = browser.DriverUserId, reload = browser.ReloadSequence, scrollSequence = browser.ScrollSequence, scroll = browser.Scroll,
				operators = browser.Operators.ToString(), operatorIds = browser.OperatorIds, replay = browser.ReplayClicks, showUrl = browser.ShowUrl,
				canMove = CanOperateBrowser(browser), controller = ActsAsBrowserController,
				serverHistory = browserHistories.TryGetValue(browser.ItemId, out var serverHistory) ? new { back = serverHistory.BackCount, forward = serverHistory.ForwardCount } : null,
				hostUrl = host?.CurrentUrl ?? "", blocked = host?.BlockedNavigations ?? 0, lastBlocked = host?.LastBlockedUrl ?? "",
				scrollTop = host?.ScrollFellShort ?? false,
				passwordNotice = host?.PageHasPassword ?? false, signedIn = WorldBrowserHost.SignedInOnThisPc,
				signingIn = host?.IsSigningIn(Environment.TickCount64) ?? false,
				skipped = host?.SkippedReplays ?? 0, locked = browser.IsLocked, operating = IsBrowserOperating(browser.ItemId),
				hostCursor = host is { } cursorHost ? $"{cursorHost.Cursor}:{cursorHost.CursorId:X}" : "",
				appliedCursor = appliedBrowserCursor?.ToString() ?? "", hovered = hoveredBrowserItemId == browser.ItemId,
			};
		}

		void PressBuzzer(WorldBuzzerItemState buzzer, string userId)
		{
			// A buzzer locked out by another press only plays the wrong sound. An already pressed
			// one does nothing.
			if (WorldBuzzerGroup.IsLockedOut(buzzer, scene.Items)) { WorldGameSounds.Play(WorldGameSound.BuzzerWrong); return; }
			if (buzzer.IsPressed) return;
			if (WorldController.Instance.IsLocalController) { PressBuzzerAsController(buzzer, userId); return; }
			var now = Environment.TickCount64;
			// Non-controllers send at most one press request per buzzer within
			// BuzzerRequestIntervalMs, so a rapid second click sends nothing.
			if (buzzerRequestSentMs.TryGetValue(buzzer.ItemId, out var sent) && now - sent < BuzzerRequestIntervalMs) return;
			buzzerRequestSentMs[buzzer.ItemId] = now;
			SubmitGameInput(buzzer, userId, "press");
		}

		void PressBuzzerAsController(WorldBuzzerItemState buzzer, string userId)
		{
			// Falls back to the user id when no avatar with that id is in the scene.
			var displayName = scene.Avatars.Find(avatar => avatar.UserId == userId)?.Name ?? userId;
			// The group logic settles races between buzzers; sound and publishing follow only a
			// press that actually won.
			if (WorldBuzzerGroup.TryPress(scene.Items, buzzer, userId, displayName) != WorldBuzzerPressResult.Pressed) return;
			if (scene.IsEffectivelyVisible(buzzer)) WorldGameSounds.Play(WorldGameSound.BuzzerCorrect);
			SubmitItemRuntime(buzzer);
		}

		/// <summary>選択の早押しボタンをリセットする。</summary>
		void ResetSelectedBuzzers()
		{
			// Does nothing unless the selection is an item and that item is a buzzer.
			if (selection.Kind != WorldObjectKind.Item || scene.Items.Find(x => x.ItemId == selection.Id) is not WorldBuzzerItemState buzzer) return;
			ResetBuzzers(buzzer);
		}

		void ResetBuzzers(WorldBuzzerItemState from)
		{
			// Reset is sent with the world user id, not the browser session id.
			if (WorldController.Instance.IsLocalController) { ResetBuzzersAsController(); return; }
			var userId = LocalWorldUserId();
			if (userId.Length == 0) return;
			SubmitGameInput(from, userId, "reset");
		}

		void ResetBuzzersAsController()
		{
			WorldGameSounds.Play(WorldGameSound.Click);
			foreach (var b in WorldBuzzerGroup.Reset(scene.Items)) SubmitItemRuntime(b);
			// Clearing the throttle lets every buzzer be pressed again right after a reset.
			buzzerRequestSentMs.Clear();
			SceneCanvas?.Invalidate();
		}

		/// <summary>早押しボタンの操作を再生する。押す・戻すの取りあいはゲームロジックが決める。</summary>
		void ApplyBuzzerGameInput(WorldBuzzerItemState buzzer, WorldSyncOperation operation)
		{
			// Only the controller acts on buzzer requests. The request's DisplayName field carries
			// the action name, "press" or "reset".
			if (!WorldController.Instance.IsLocalController) return;
			if (operation.DisplayName == "press") PressBuzzerAsController(buzzer, operation.TargetUserId);
			else if (operation.DisplayName == "reset") ResetBuzzersAsController();
		}

		internal object BuzzerForTest(string itemId, string op)
		{
			// Unknown ids, a missing local user and unknown ops throw; "status" changes nothing
			// and only reports.
			if (scene.Items.Find(x => x.ItemId == itemId) is not WorldBuzzerItemState buzzer) throw new InvalidOperationException($"buzzer item '{itemId}' not found.");
			switch (op)
			{
				case "press":
					var userId = LocalWorldUserId();
					if (userId.Length == 0) throw new InvalidOperationException("no local world user.");
					PressBuzzer(buzzer, userId);
					break;
				case "reset":
					ResetBuzzers(buzzer);
					break;
				case "status":
					break;
				default:
					throw new ArgumentException($"unknown buzzer op '{op}'.");
			}
			// Lists every buzzer in the scene with its lock-out state, plus the group's current
			// winner.
			var result = new List<object>();
			foreach (var item in scene.Items)
			{
				if (item is not WorldBuzzerItemState b) continue;
				result.Add(new { id = b.ItemId, pressed = b.IsPressed, by = b.PressedBy, name = b.PressedName, serial = b.PressSerial, lockedOut = WorldBuzzerGroup.IsLockedOut(b, scene.Items) });
			}
			return new { op, controller = WorldController.Instance.IsLocalController, winner = WorldBuzzerGroup.Winner(scene.Items)?.ItemId, buzzers = result };
		}

		/// <summary>
		/// 一番上に当たった物がロック中の早押しボタンなら、それを返す。ロックは解除しない。
		/// </summary>
		WorldBuzzerItemState LockedBuzzerOnTop(WorldPoint world)
		{
			var hit = HitTestScene(world, true);
			// Returns null when the top hit is not an item, is not locked, or is locked but not a
			// buzzer.
			return hit.Kind == WorldObjectKind.Item && scene.Items.Find(x => x.ItemId == hit.Id) is { IsLocked: true } locked
				? locked as WorldBuzzerItemState : null;
		}

		string BuzzerHoverStatus(WorldBuzzerItemState buzzer)
		{
			// Checked in order: a pressed buzzer reports who pressed it, before any lock-out by
			// another buzzer.
			if (buzzer.IsPressed) return "早押しボタン：" + buzzer.DisplayName + " さんが押しました（右クリックでリセット）";
			if (WorldBuzzerGroup.IsLockedOut(buzzer, scene.Items)) return "早押しボタン：ほかのボタンが先に押されました";
			return "早押しボタン：クリックで押す";
		}

		/// <summary>
		/// The check mark mirrors clientAreaOnly at the moment the menu is built.
		/// </summary>
		MenuAction ClientAreaOnlyAction(bool separator = false) => new("クライアント領域だけを表示\tF11", true, ToggleClientAreaOnly, separator, Check: clientAreaOnly ? MenuCheck.On : MenuCheck.Off);

		/// <summary>メニューから切り替える。</summary>
		void ToggleClientAreaOnly()
		{
			// The toggle is queued on the UI queue, so the flag is read when the queued action
			// runs, not when the menu item is clicked.
			uiQueue.TryEnqueue(() => SetClientAreaOnly(!clientAreaOnly));
		}
	}
}
