/*
 * Builds the context-menu actions for a browser item, plus a floating toolbar and a consent panel
 * that sit on the scene's interaction overlay over browser items. Menu entries and toolbar buttons
 * both send navigation through SubmitBrowserInput; a non-empty refusal string comes back as a
 * warning toast. RefreshBrowserOverlay re-lays out the toolbar and the consent panel together.
 * EnsureBrowserToolbar builds the toolbar once, and later refreshes only show, hide, re-enable or
 * move it. The fields browserToolbarItemId, browserOperateItemId and browserUrlEdited link the
 * toolbar to the selected item, to the item in operate mode, and to unsaved typing in the URL box.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI;

namespace PribeZa;

public sealed partial class LSSS_World
{
	/// <summary>ブラウザアイテムのメニュー項目: 戻る / 進む / 再読み込み / ホーム / URL を開く /
	/// 操作モード / この PC の音 / この PC の同意。</summary>
	IEnumerable<MenuAction> BuildBrowserActions(WorldBrowserItemState browser) {
		// The lambdas capture only the id and look the item up again when clicked, so a browser
		// deleted in the meantime just makes the click do nothing.
		string itemId = browser.ItemId;
		WorldBrowserHost? host = browsers.HostOf(itemId);
		// Every navigation entry depends on this flag, while the sound and consent entries below
		// are always enabled.
		bool operable = CanOperateBrowser(browser);
		yield return new MenuAction(
			"戻る", operable && browser.BackCount > 0,
			() => SubmitBrowserMenuInput(itemId, "back"));
		yield return new MenuAction(
			"進む", operable && browser.ForwardCount > 0,
			() => SubmitBrowserMenuInput(itemId, "fwd"));
		yield return new MenuAction(
			"再読み込み", operable,
			() => SubmitBrowserMenuInput(itemId, "reload"));
		yield return new MenuAction(
			"ホームへ", operable,
			() => SubmitBrowserMenuInput(itemId, "home"));
		yield return new MenuAction(
			"URL を開く", operable && host != null,
			() => uiQueue.TryEnqueue(() => FocusBrowserUrl(itemId)));
		// The label reflects operate mode as it was when the menu was built, but the click checks
		// it again, so it always toggles from the current state. It is disabled in broadcast mode.
		yield return new MenuAction(
			IsBrowserOperating(itemId) ? "操作モードを抜ける" : "操作モード（ドラッグ・文字入力。ダブルクリック）",
			operable && host != null && !isBroadcastMode,
			() => uiQueue.TryEnqueue(() => {
				if (IsBrowserOperating(itemId)) {
					ExitBrowserOperateMode();
				} else if (
					scene.Items.Find(x => x.ItemId == itemId) is WorldBrowserItemState b) {
					EnterBrowserOperateMode(b);
				}
			}));
		// この PC だけ音を出す / この PC では音を出さない (端末ローカルで保存する)。
		yield return new MenuAction(
			browsers.Audible ? "この PC では音を出さない" : "この PC だけ音を出す", true,
			() => SetBrowserAudible(!browsers.Audible));
		// Only "allow" and "deny" produce an entry; any other value (not yet answered) adds
		// nothing here and leaves the question to the consent panel.
		string consentValue = browsers.Consent;
		switch (consentValue) {
			case "deny":
				yield return new MenuAction(
					"この PC でページを開く", true, () => SetBrowserConsent("allow"));
				break;
			case "allow":
				yield return new MenuAction(
					"この PC ではページを開かない", true, () => SetBrowserConsent("deny"));
				break;
		}
	}

	/// <summary>メニューやツールバーからの操作をブラウザへ送る。断られたら理由をトーストで出す。</summary>
	void SubmitBrowserMenuInput(string itemId, string action, string url = "") {
		// The item may have gone, or may no longer be a browser, between building the menu and
		// clicking; in that case the input is dropped silently.
		if (scene.Items.Find(x => x.ItemId == itemId) is not WorldBrowserItemState browser) {
			return;
		}
		// An empty string means the input was accepted; any other text is the reason for the
		// refusal.
		string refusal = SubmitBrowserInput(browser, action, url);
		if (refusal.Length > 0) {
			ShowWorldToast("開けません: " + refusal, ToastLevel.Warning);
		}
	}

	void SetBrowserAudible(bool value) {
		// Saved to the app settings first, so the choice survives restarts, and then applied to
		// the live browsers object.
		AppSetting.Instance.worldClientSetting.browserAudible = value;
		AppSetting.Instance.Save();
		browsers.Audible = value;
		ShowWorldToast(value
			? "ブラウザの音をこの PC だけ出します (Windows の既定の出力から。通話・配信には混ざりません)"
			: "ブラウザの音を消しました",
			ToastLevel.Info);
	}

	void SetBrowserConsent(string value) {
		AppSetting.Instance.worldClientSetting.browserConsent = value;
		AppSetting.Instance.Save();
		browsers.Consent = value;
		// Refreshing the overlay hides the consent panel now that an answer exists, and
		// invalidating the canvas redraws items whose state depends on consent.
		RefreshBrowserOverlay();
		SceneCanvas?.Invalidate();
	}

	/// <summary>「URL を開く」: このアイテムを選択して (ツールバーが見えるように)、
	/// URL 欄を選択状態で開く。配信モードなら何もしない。</summary>
	void FocusBrowserUrl(string itemId) {
		if (isBroadcastMode) {
			return;
		}
		// Selecting the item and refreshing creates and places the toolbar for it. The check below
		// confirms the toolbar really belongs to this item, since a refresh can hide it, for
		// example for an invisible item.
		selection = new WorldObjectRef(WorldObjectKind.Item, itemId);
		RefreshSelectionOverlay();
		RefreshBrowserOverlay();
		if (browserUrlBox == null || browserToolbarItemId != itemId) {
			return;
		}
		_ = browserUrlBox.Focus(FocusState.Programmatic);
		browserUrlBox.SelectAll();
	}

	/// <summary>ブラウザのツールバーと同意パネルをアイテムの位置へ置く。シーンの操作の
	/// 受け皿 (<see cref="ItemInteractionOverlay"/>) が無ければ何もしない。</summary>
	void RefreshBrowserOverlay() {
		if (ItemInteractionOverlay == null) {
			return;
		}
		// An exception from either refresh is only logged, so a toolbar failure skips the consent
		// panel for this pass instead of breaking the caller.
		try {
			RefreshBrowserToolbar();
			RefreshBrowserConsentPanel();
		} catch (Exception ex) {
			AppLog.Warn("WorldBrowser", ex);
		}
	}

	void RefreshBrowserToolbar() {
		// The toolbar applies only when exactly one item is selected and that item is a browser; a
		// multi-selection of two or more gives null.
		WorldBrowserItemState? browser = selection.Kind == WorldObjectKind.Item
			&& multiSelection.Count <= 1
			? scene.Items.Find(x => x.ItemId == selection.Id) as WorldBrowserItemState
			: null;
		if (browser == null || isBroadcastMode || !browser.IsVisible) {
			if (browserToolbar != null) {
				browserToolbar.Visibility = Visibility.Collapsed;
			}
			// Clearing the id makes the next showing count as a switch, so the URL box is
			// overwritten afresh.
			browserToolbarItemId = "";
			ExitBrowserOperateMode();
			return;
		}
		EnsureBrowserToolbar();
		WorldBrowserHost? host = browsers.HostOf(browser.ItemId);
		bool switched = browserToolbarItemId != browser.ItemId;
		// Moving the toolbar to another browser ends operate mode on the previous one; an empty
		// browserOperateItemId means nothing is being operated.
		if (switched && browserOperateItemId.Length > 0 && browserOperateItemId != browser.ItemId) {
			ExitBrowserOperateMode();
		}
		browserToolbarItemId = browser.ItemId;
		bool operable = CanOperateBrowser(browser);
		// The null-forgiving operators rely on EnsureBrowserToolbar having just created every
		// control.
		browserBackButton!.IsEnabled = operable && browser.BackCount > 0;
		browserForwardButton!.IsEnabled = operable && browser.ForwardCount > 0;
		browserReloadButton!.IsEnabled = operable;
		browserHomeButton!.IsEnabled = operable;
		browserUrlBox!.IsEnabled = operable;
		browserOpenButton!.IsEnabled = operable;
		browserOperateButton!.IsEnabled = operable && host != null;
		bool operating = IsBrowserOperating(browser.ItemId);
		// 操作モードの状態とやめ方がツールバー自体にも見えるように、入口ボタンにも文字を出す。
		browserOperateButton.Content = operating ? "⌨ 終了" : "⌨";
		browserTextRow!.Visibility = operating ? Visibility.Visible : Visibility.Collapsed;
		// URL 欄: ページが自分で飛んだ URL に追従する。編集中やフォーカス中は上書きしない。
		if (switched || (browserUrlBox.FocusState == FocusState.Unfocused && !browserUrlEdited)) {
			// The host's live URL wins when it is non-empty; otherwise the item's EffectiveUrl is
			// shown.
			string shown = host?.CurrentUrl is { Length: > 0 } current ? current : browser.EffectiveUrl;
			if (browserUrlBox.Text != shown) {
				browserUrlBox.Text = shown;
			}
			// Clearing the flag here lets later refreshes keep following the page until the user
			// types again.
			browserUrlEdited = false;
		}
		browserToolbarNote!.Text = BrowserToolbarNote(browser, host);
		browserToolbarNote.Visibility = browserToolbarNote.Text.Length > 0
			? Visibility.Visible : Visibility.Collapsed;
		// 配置: 上端の上 (足りなければ内側)・アイテムの左端に合わせる。
		WorldViewport viewport = CurrentViewport();
		WorldPoint topLeft = viewport.WorldToClient(new WorldPoint(browser.X, browser.Y));
		WorldPoint topRight = viewport.WorldToClient(new WorldPoint(browser.X + browser.Width, browser.Y));
		// Example: an item spanning client X 100 to 300 gives 200, which widens to 320. On a 300
		// px canvas the upper bound is max(320, 292) = 320, so the width never drops below 320.
		double width = Math.Clamp(topRight.X - topLeft.X, 320d, Math.Max(320d, SceneCanvas!.ActualWidth - 8d));
		browserToolbar!.Width = width;
		browserToolbar.Visibility = Visibility.Visible;
		// Before the first layout pass ActualHeight is 0, so 40 px stands in as
		// the height estimate until the toolbar has been measured.
		double toolbarHeight = browserToolbar.ActualHeight > 0 ? browserToolbar.ActualHeight : 40d;
		// The toolbar sits 6 px above the item's top edge. Example: topLeft.Y = 30 with a height
		// of 40 gives -16, which is below 4, so it moves inside to 36.
		double top = topLeft.Y - toolbarHeight - 6d;
		if (top < 4d) {
			top = topLeft.Y + 6d;
		}
		// Math.Max keeps the upper bound at least 4, because Math.Clamp throws when min exceeds
		// max, as happens on a canvas narrower than the toolbar.
		Canvas.SetLeft(browserToolbar, Math.Clamp(topLeft.X, 4d, Math.Max(4d, SceneCanvas.ActualWidth - width - 4d)));
		Canvas.SetTop(browserToolbar, Math.Clamp(top, 4d, Math.Max(4d, SceneCanvas.ActualHeight - toolbarHeight - 4d)));
	}

	/// <summary>ツールバーの状態メモ。ページの状態、操作できない理由、操作した人、
	/// ほかの人のクリックを再現しない理由を「 / 」でつなぐ。</summary>
	string BrowserToolbarNote(WorldBrowserItemState browser, WorldBrowserHost? host) {
		WorldBrowserStatus status = browsers.StatusOf(browser.ItemId);
		string note;
		// The default state shows no note. For Ready, a detail starting with "HTTP " is reported
		// as the server's response and any other detail as a failure to open.
		if (status.State == default(WorldBrowserState)) {
			note = "";
		} else if (status.State == WorldBrowserState.Ready) {
			note = status.Detail.Length == 0 ? ""
				: status.Detail.StartsWith("HTTP ", StringComparison.Ordinal) ? "サーバーの応答: " + status.Detail
				: "開けません: " + status.Detail;
		} else {
			note = status.Describe();
		}
		var parts = new List<string>(4);
		if (note.Length > 0) {
			parts.Add(note);
		}
		if (!CanOperateBrowser(browser)) {
			parts.Add("このブラウザを操作できるのは、設定で許可された人だけです");
		}
		string driver = browser.DriverUserId;
		// The note appears only when someone other than the local user operated the page; if no
		// avatar matches, a generic name is used.
		if (driver.Length > 0 && driver != LocalBrowserUserId()) {
			WorldAvatarState? who = scene.Avatars.Find(x => x.UserId == driver);
			parts.Add((who?.Name ?? "ほかの人") + "さんが操作しました");
		}
		if (host?.ScrollFellShort == true) {
			parts.Add("スクロールの位置が途中までしか合っていません (ページの続きが読み込まれていません)");
		}
		// Signing in on this PC takes precedence, so at most one of the two click-replay notes is
		// added.
		if (browser.ReplayClicks && WorldBrowserHost.SignedInOnThisPc) {
			parts.Add("この PC でログインしたので、ほかの人のクリックはこの PC では再現しません (ワールドを閉じるとログインも消えます)");
		} else if (browser.ReplayClicks && host?.PageHasPassword == true) {
			parts.Add("ログインの欄があるページなので、ほかの人のクリックはこの PC では再現しません");
		}
		// When the list is empty this returns "", and the caller then collapses the note.
		return string.Join(" / ", parts);
	}

	/// <summary>ツールバーを 1 度だけ作る。1 段目は 戻る / 進む / 再読み込み / ホーム /
	/// URL 欄 / 開く / 操作モード、2 段目は操作モードの文字行、3 段目は状態メモ。</summary>
	void EnsureBrowserToolbar() {
		if (browserToolbar != null) {
			return;
		}
		// The handlers read browserToolbarItemId at click time, so one toolbar serves whichever
		// browser is currently selected.
		browserBackButton = BrowserToolbarButton("←", "戻る", () => SubmitBrowserMenuInput(browserToolbarItemId, "back"));
		browserForwardButton = BrowserToolbarButton("→", "進む", () => SubmitBrowserMenuInput(browserToolbarItemId, "fwd"));
		browserReloadButton = BrowserToolbarButton("⟳", "再読み込み", () => SubmitBrowserMenuInput(browserToolbarItemId, "reload"));
		browserHomeButton = BrowserToolbarButton("⌂", "ホームへ", () => SubmitBrowserMenuInput(browserToolbarItemId, "home"));
		browserUrlBox = new TextBox {
			PlaceholderText = "URL を入れて Enter (https のページだけ)",
			MinWidth = 160,
			VerticalAlignment = VerticalAlignment.Center,
			IsSpellCheckEnabled = false,
		};
		browserUrlBox.KeyDown += BrowserUrlBox_KeyDown;
		// Only changes made while the box has focus count as edits, so text set by a refresh while
		// the box is unfocused leaves the flag false.
		browserUrlBox.TextChanging += (box, _) => {
			if (box.FocusState != FocusState.Unfocused) {
				browserUrlEdited = true;
			}
		};
		browserOpenButton = BrowserToolbarButton("開く", "この URL を全員のブラウザで開く", OpenBrowserUrlFromToolbar);
		// Clicking Open does not take focus, which leaves it where it was, such as in the URL box.
		browserOpenButton.AllowFocusOnInteraction = false;
		browserOperateButton = BrowserToolbarButton(
			"⌨", "操作モード: ページの中のドラッグと文字入力 (ダブルクリックでも入れます)", () => {
				if (IsBrowserOperating(browserToolbarItemId)) {
					ExitBrowserOperateMode();
				} else if (scene.Items.Find(x => x.ItemId == browserToolbarItemId)
					is WorldBrowserItemState b) {
					EnterBrowserOperateMode(b);
				}
			});
		var row = new Grid { ColumnSpacing = 4 };
		// There are seven columns, one per control below, and only the URL box column stretches.
		// The three auto rows hold the controls, the text row and the note.
		foreach (GridLength width in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto,
			new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto }) {
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
		}
		row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		UIElement[] buttons = [browserBackButton, browserForwardButton, browserReloadButton, browserHomeButton,
			browserUrlBox, browserOpenButton, browserOperateButton];
		for (int i = 0; i < buttons.Length; i++) {
			// Each control's column index equals its position in the array.
			Grid.SetColumn((FrameworkElement)buttons[i], i);
			row.Children.Add(buttons[i]);
		}
		browserTextBox = new TextBox {
			PlaceholderText = "ページの入力欄へ送る文字 (Enter で送る。Shift+Enter で送ってからページで Enter)",
			VerticalAlignment = VerticalAlignment.Center,
			IsSpellCheckEnabled = false,
		};
		browserTextBox.KeyDown += BrowserTextBox_KeyDown;
		Button sendButton = BrowserToolbarButton("送る", "ページの入力欄へ送る", () => SendBrowserText(false));
		Button sendEnterButton = BrowserToolbarButton("送って Enter", "送ってからページで Enter を押す (検索など)", () => SendBrowserText(true));
		var textRow = new Grid {
			ColumnSpacing = 4,
			Margin = new Thickness(0, 4, 0, 0),
		};
		textRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		textRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		textRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		Grid.SetColumn(sendButton, 1);
		Grid.SetColumn(sendEnterButton, 2);
		textRow.Children.Add(browserTextBox);
		textRow.Children.Add(sendButton);
		textRow.Children.Add(sendEnterButton);
		browserTextRow = textRow;
		browserTextRow.Visibility = Visibility.Collapsed;
		Grid.SetRow(browserTextRow, 1);
		// The text row and the note span all seven columns.
		Grid.SetColumnSpan(browserTextRow, buttons.Length);
		row.Children.Add(browserTextRow);
		browserToolbarNote = new TextBlock {
			Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xFF, 0xD0, 0x80)),
			FontSize = 12,
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(2, 4, 2, 0),
			Visibility = Visibility.Collapsed,
		};
		Grid.SetRow(browserToolbarNote, 2);
		Grid.SetColumnSpan(browserToolbarNote, buttons.Length);
		row.Children.Add(browserToolbarNote);
		browserToolbar = new Border {
			Padding = new Thickness(6, 4, 6, 4),
			CornerRadius = UiStyles.OverlayCorner,
			Background = new SolidColorBrush(Color.FromArgb(0xE8, 0x18, 0x20, 0x2A)),
			Child = row,
			Visibility = Visibility.Collapsed,
		};
		// The toolbar is added to the overlay only here, once, because the guard at the top
		// returns on later calls.
		ItemInteractionOverlay.Children.Add(browserToolbar);
	}

	static Button BrowserToolbarButton(string text, string tooltip, Action click) {
		Button button = new Button {
			Content = text,
			MinWidth = 36,
			Padding = new Thickness(8, 4, 8, 4),
			VerticalAlignment = VerticalAlignment.Center,
		};
		ToolTipService.SetToolTip(button, tooltip);
		// The click handler ignores its sender and event arguments and just runs the given action.
		button.Click += (_, _) => click();
		return button;
	}

	void BrowserUrlBox_KeyDown(object sender, KeyRoutedEventArgs e) {
		if (e.Key == VirtualKey.Enter) {
			e.Handled = true;
			OpenBrowserUrlFromToolbar();
		} else if (e.Key == VirtualKey.Escape) {
			e.Handled = true;
			if (browserUrlBox != null) {
				// Escape reverts to the host's current URL, or to an empty box when there is no
				// host, not to the item's EffectiveUrl. It then returns focus to the canvas.
				browserUrlBox.Text = browsers.HostOf(browserToolbarItemId)?.CurrentUrl ?? "";
			}
			browserUrlEdited = false;
			_ = SceneCanvas!.Focus(FocusState.Programmatic);
		}
	}

	/// <summary>URL 欄の Enter / 「開く」。操作の意味は
	/// <see cref="SubmitBrowserMenuInput"/> と同じ経路 (開けない URL は
	/// `開けません` トーストになる)。</summary>
	void OpenBrowserUrlFromToolbar() {
		if (browserUrlBox == null
			|| scene.Items.Find(x => x.ItemId == browserToolbarItemId)
				is not WorldBrowserItemState browser) {
			return;
		}
		// The typed text goes unchanged as a "nav" input; whether it can be opened is decided
		// inside SubmitBrowserInput.
		string refusal = SubmitBrowserInput(browser, "nav", browserUrlBox.Text);
		if (refusal.Length > 0) {
			ShowWorldToast("開けません: " + refusal, ToastLevel.Warning);
		} else {
			// Only on success is the edit flag cleared and focus returned to the canvas; after a
			// refusal the typed URL stays in the box for correcting.
			browserUrlEdited = false;
			_ = SceneCanvas!.Focus(FocusState.Programmatic);
		}
	}

	void BrowserTextBox_KeyDown(object sender, KeyRoutedEventArgs e) {
		if (e.Key == VirtualKey.Enter) {
			e.Handled = true;
			// Shift+Enter sends the text and then presses Enter on the page.
			SendBrowserText(IsShiftKeyDown());
		} else if (e.Key == VirtualKey.Escape) {
			e.Handled = true;
			ExitBrowserOperateMode();
			_ = SceneCanvas!.Focus(FocusState.Programmatic);
		}
	}

	/// <summary>ツールバーへ打った文字を、いま操作中のページの入力欄へ送る。
	/// <paramref name="pressEnter"/> なら送った後に Enter も送る (検索欄を埋めて
	/// Enter を押す動作)。操作中のホストがなければ何もしない。</summary>
	void SendBrowserText(bool pressEnter) {
		// This targets the item in operate mode, not the selected toolbar item; outside operate
		// mode the id is empty and no host is found.
		WorldBrowserHost? host = browsers.HostOf(browserOperateItemId);
		if (host == null || browserTextBox == null) {
			return;
		}
		string text = browserTextBox.Text;
		// Empty text skips SendText, but Enter is still sent if requested, and the box is cleared
		// either way.
		if (text.Length > 0) {
			host.SendText(text);
		}
		if (pressEnter) {
			host.SendKey("Enter");
		}
		browserTextBox.Text = "";
	}

	/// <summary>この PC の同意がまだ無い (allow でも deny でもない) 間、同意を待っている
	/// 見えるブラウザアイテムの中央に、答えを訊くパネルを出す。
	/// 答え済みか、同意を待つアイテムがなければ隠す。</summary>
	void RefreshBrowserConsentPanel() {
		WorldBrowserItemState? pending = null;
		string browserConsent = browsers.Consent;
		bool alreadyAnswered = browserConsent == "allow"
			|| browserConsent == "deny";
		if (!alreadyAnswered) {
			// Items are scanned in scene order, and the first visible browser waiting for consent
			// gets the single panel.
			foreach (WorldItemState item in scene.Items) {
				if (item is not WorldBrowserItemState browser || !browser.IsVisible) {
					continue;
				}
				if (browsers.StatusOf(browser.ItemId).State == WorldBrowserState.ConsentNeeded) {
					pending = browser;
					break;
				}
			}
		}
		if (pending == null) {
			if (browserConsentPanel != null) {
				browserConsentPanel.Visibility = Visibility.Collapsed;
			}
			return;
		}
		EnsureBrowserConsentPanel();
		WorldViewport viewport = CurrentViewport();
		WorldPoint topLeft = viewport.WorldToClient(new WorldPoint(pending.X, pending.Y));
		WorldPoint bottomRight = viewport.WorldToClient(
			new WorldPoint(pending.X + pending.Width, pending.Y + pending.Height));
		// Panel width follows the item's width less 24 px, kept between 280 and
		// 520 px.
		double width = Math.Clamp(bottomRight.X - topLeft.X - 24d, 280d, 520d);
		browserConsentPanel!.Width = width;
		browserConsentPanel.Visibility = Visibility.Visible;
		// Before the panel has been measured, ActualHeight is 0, so 140 px is used as the height
		// estimate.
		double panelHeight = browserConsentPanel.ActualHeight > 0 ? browserConsentPanel.ActualHeight : 140d;
		// The panel is centred on the item. Example: an item at client X 100 to 600 gives a width
		// of 476, so left = (100 + 600 - 476) / 2 = 112.
		double left = (topLeft.X + bottomRight.X - width) / 2d;
		double top = (topLeft.Y + bottomRight.Y - panelHeight) / 2d;
		// Clamping keeps the panel 4 px inside the canvas, and Math.Max keeps the bounds ordered
		// for Math.Clamp.
		Canvas.SetLeft(browserConsentPanel, Math.Clamp(left, 4d, Math.Max(4d, SceneCanvas!.ActualWidth - width - 4d)));
		Canvas.SetTop(browserConsentPanel, Math.Clamp(top, 4d, Math.Max(4d, SceneCanvas.ActualHeight - panelHeight - 4d)));
	}
}
