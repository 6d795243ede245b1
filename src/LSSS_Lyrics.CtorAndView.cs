/*
 * Shows the current lyrics as a list of lines, each with an optional leading timestamp, keeps the
 * selected row on the playback position, and hosts editing helpers: the timing-shift ribbon,
 * brace-to-LRC tag conversion and a flyout for staging entries that no longer match a line. The
 * constructor subscribes to LyricsManager and AppFonts events and starts a 50 ms timer, and
 * OnClosed undoes each of those, so any handler added in one must be removed in the other. The
 * _editing flag gates most actions: while it is set, lyric and position updates leave the list
 * alone and only the editor is changed. Edits to the editor go through SelectedText so that Ctrl+Z
 * undoes each one as a single step.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace PribeZa
{
	public sealed partial class LSSS_Lyrics : Window
	{
#nullable disable
		/// <summary>
		/// Bound to LyricsView in the constructor and rebuilt from scratch by RefreshLyricsView,
		/// one item per text line with Index equal to its position.
		/// </summary>
		public ObservableCollection<LineItem> Lines { get; } = new ObservableCollection<LineItem>();

		/// <summary>どの行とも組にならない演出・書体の指定を一覧で出し、選んだ行へ付け直すか消すかを選ばせます。</summary>
		private void ShowStagingOrphans(FrameworkElement anchor)
		{
			var pattern = StagingDoc()?.ActivePattern;
			var orphans = LyricsStaging.Orphans(pattern, lyrics.CurrentText);
			// Returns without opening anything when there is no active pattern or no unmatched
			// entry, so an empty flyout is never shown.
			if (pattern == null || orphans.Count == 0) return;

			// Width is the smaller of 640 and the staging flyout width.
			var panel = new StackPanel { Spacing = 6, MaxWidth = Math.Min(640, StagingFlyoutWidth()) };
			panel.Children.Add(new TextBlock
			{
				Text = "歌詞を外で直したなどで、どの行とも組にならない指定です。一覧で行を選んでから [選んだ行へ付け直す] を押すか、[消す] を押してください",
				TextWrapping = TextWrapping.Wrap,
				Style = (Style)Application.Current.Resources["CaptionTextStyle"],
			});
			var flyout = new Flyout { Content = new ScrollViewer { Content = panel, MaxHeight = 480 } };
			// Only the id is captured, so the click handlers look the pattern up again in the
			// document EditStaging hands them rather than using this possibly stale object; a null
			// id becomes an empty string.
			var patternId = pattern.Id ?? "";

			foreach (var orphan in orphans)
			{
				var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
				// Joins the effect part and the font part with " / ", dropping whichever is null;
				// a reset marker shows as "from here automatic" instead of a name, and Fade is the
				// fallback effect passed to Parse.
				var what = string.Join(" / ", new string[]
				{
					orphan.Fx == null ? null
						: LyricsStagingNames.IsReset(orphan.Fx) ? "演出: ここからおまかせ"
						: WorldMvLyricsCatalog.DisplayName(WorldMvLyricsCatalog.Parse(orphan.Fx, WorldMvLyricsEffect.Fade)),
					orphan.Font != null && LyricsStagingNames.IsReset(orphan.Font.Trim()) ? "書体: ここからおまかせ" : orphan.Font,
				}.Where(x => x != null));
				row.Children.Add(new TextBlock
				{
					Text = orphan.Text + (orphan.N > 0 ? $" ({orphan.N + 1} 回目)" : "") + " — " + what,
					VerticalAlignment = VerticalAlignment.Center,
					TextWrapping = TextWrapping.Wrap,
					MaxWidth = 380,
				});

				var reattach = new Button { Content = "選んだ行へ付け直す" };
				var orphanCopy = orphan;
				reattach.Click += (_, _) =>
				{
					// Nothing happens, and the flyout stays open, until a row is selected in
					// StagingList.
					if (StagingList.SelectedItem is not StagingLineItem target) return;
					flyout.Hide();
					var text = lyrics.CurrentText ?? "";
					EditStaging(doc =>
					{
						var found = doc.FindPattern(patternId);
						// If the document changed since the flyout opened and Index is now past
						// the end, the edit returns false without touching the pattern.
						if (found?.Lines == null || orphanCopy.Index >= found.Lines.Count) return (false, null);
						var line = found.Lines[orphanCopy.Index];
						// The entry is taken out of its old position, then SetLine writes its
						// effect and font onto the target row, passing whether each was present
						// alongside its value.
						found.Lines.RemoveAt(orphanCopy.Index);
						LyricsStaging.SetLine(found, text, target.Index, line.Fx != null, line.Fx, line.Font != null, line.Font);
						return (true, null);
					});
				};

				var remove = new Button { Content = "消す" };
				remove.Click += (_, _) =>
				{
					flyout.Hide();
					EditStaging(doc =>
					{
						var found = doc.FindPattern(patternId);
						// Same bounds guard as for re-attaching, so a stale index is never
						// removed.
						if (found?.Lines == null || orphanCopy.Index >= found.Lines.Count) return (false, null);
						found.Lines.RemoveAt(orphanCopy.Index);
						return (true, null);
					});
				};

				row.Children.Add(reattach);
				row.Children.Add(remove);
				panel.Children.Add(row);
			}
			flyout.ShowAt(anchor);
		}

		/// <summary>編集メニューにタイミング操作の項目を足します。</summary>
		private void AddTimingEditMenuItems(MenuFlyout flyout)
		{
			var shift = new MenuFlyoutItem { Text = "タイミングをまとめてずらす…" };
#nullable restore
			shift.Click += (_, _) => OpenTimingShiftPanel();
			flyout.Items.Add(shift);

			// Enabled only if the editor text held braces tags when the menu was built.
			var toLrc = new MenuFlyoutItem { Text = "タグを [mm:ss.xx] に揃える", IsEnabled = LyricsTimingEdit.HasBracesTags(LyricsEditor.Text) };
			ToolTipService.SetToolTip(toLrc, "{00:01:02.345} の形の時刻を [01:02.35] (LRC の形) に書き換えます。Ctrl+Z で戻せます");
			toLrc.Click += (_, _) => ConvertTagsToLrc();
			flyout.Items.Add(toLrc);
		}

		/// <summary>タイミング帯を開く (編集中のみ)。</summary>
		private void OpenTimingShiftPanel()
		{
			// Works only while editing; otherwise the ribbon stays closed.
			if (!_editing) return;
			// UpdateTimingShiftPanel shows the panel only when both these flags and _editing are
			// true, and any earlier status message is hidden first.
			_timingShiftOpen = true;
			_timingRibbonOpen = true;
			TimingShiftStatusText.Visibility = Visibility.Collapsed;
			UpdateTimingRibbon();
			UpdateTimingShiftPanel();
			TimingShiftSecondsBox.Focus(FocusState.Programmatic);
		}

		/// <summary>タイミング帯を出す／隠す。編集中で帯が開いているあいだだけ見える。</summary>
		private void UpdateTimingShiftPanel()
		{
			// Closing either the ribbon or the shift panel, or leaving edit mode, hides it; the
			// target text is refreshed only when it becomes visible.
			var show = _editing && _timingRibbonOpen && _timingShiftOpen;
			TimingShiftPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
			if (show) UpdateTimingShiftTarget();
		}

		/// <summary>対象の文言を書き直す。</summary>
		private void UpdateTimingShiftTarget()
		{
			// The target follows the editor's selection, either the selected range or the caret
			// position, as LyricsTimingEdit decides.
			var target = LyricsTimingEdit.TargetFor(LyricsEditor.Text, LyricsEditor.SelectionStart, LyricsEditor.SelectionLength);
			TimingShiftTargetText.Text = LyricsTimingEdit.DescribeTarget(target);
		}

		/// <summary>選んだ範囲が変わったら、帯が見えているとき対象の文言を書き直す。</summary>
		private void LyricsEditor_SelectionChanged(object sender, RoutedEventArgs e)
		{
			// Skips the work while the panel is hidden; OpenTimingShiftPanel refreshes the text
			// when it is shown again.
			if (TimingShiftPanel.Visibility == Visibility.Visible) UpdateTimingShiftTarget();
		}

		/// <summary>帯を閉じて入力欄へ戻る。</summary>
		private void TimingShiftCloseButton_Click(object sender, RoutedEventArgs e)
		{
			_timingShiftOpen = false;
			UpdateTimingShiftPanel();
			LyricsEditor.Focus(FocusState.Programmatic);
		}

		/// <summary>ボタンの Tag に書いた秒数でずらす。</summary>
		private void TimingShiftStepButton_Click(object sender, RoutedEventArgs e)
		{
			if (sender is not FrameworkElement tagged) return;
			if (tagged.Tag as string is not { } raw) return;
			// The Tag must be a string, parsed with the invariant culture so a value like "-0.5"
			// reads the same whatever the user's decimal separator; an unreadable tag is ignored
			// silently.
			if (double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var delta)) ApplyTimingShift(delta);
		}

		/// <summary>帯の「適用」。</summary>
		private void TimingShiftApplyButton_Click(object sender, RoutedEventArgs e) => ApplyTimingShiftFromBox();

		/// <summary>秒数欄で Enter。</summary>
		private void TimingShiftSecondsBox_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
		{
			if (e.Key != global::Windows.System.VirtualKey.Enter) return;
			// Marked handled so Enter is not also processed by the box itself.
			e.Handled = true;
			ApplyTimingShiftFromBox();
		}

		/// <summary>欄の秒数でずらす。読めない・0 のときは何もしない (押しても何も起きないでは判らないので一言返す)。</summary>
		private void ApplyTimingShiftFromBox()
		{
			// Per the message, values outside ±3600 seconds and zero are rejected here rather than
			// passed on.
			if (!LyricsTimingEdit.TryParseShiftSeconds(TimingShiftSecondsBox.Text, out var delta))
			{
				ShowTimingShiftStatus("秒数を読めません。-0.5 や +1.2 のように入れてください (±3600 秒まで、0 は不可)");
				return;
			}
			ApplyTimingShift(delta);
		}

		/// <summary>対象の行のタグを delta 秒ずらします。</summary>
		private void ApplyTimingShift(double delta)
		{
			if (!_editing) return;
			try
			{
				var text = LyricsEditor.Text ?? "";
				// Remembered so that afterwards a range selection is restored over the rewritten
				// text, while a caret stays a caret at the start of the span.
				var wasRange = LyricsEditor.SelectionLength > 0;
				var result = LyricsTimingEdit.Shift(text, LyricsEditor.SelectionStart, LyricsEditor.SelectionLength, delta);
				// The editor is changed only when tags were found and the replacement differs from
				// the current span, so a shift that changes nothing adds no undo step; the status
				// line and log are still written.
				if (result.TagCount > 0 && !string.Equals(result.Replacement, text.Substring(result.Start, result.Length), StringComparison.Ordinal))
				{
					// 1 回分の操作に (入力欄に打った歌詞と同じに Ctrl+Z で 1 手戻る)。
#nullable restore
					LyricsEditor.SelectionStart = result.Start;
					// Selecting the span and assigning SelectedText makes the change one undoable
					// edit instead of resetting the whole Text.
					LyricsEditor.SelectionLength = result.Length;
					LyricsEditor.SelectedText = result.Replacement;
					LyricsEditor.SelectionStart = result.Start;
					// Example: shifting a 30-character selection whose replacement is 32
					// characters reselects those 32 characters from result.Start.
					LyricsEditor.SelectionLength = wasRange ? result.Replacement.Length : 0;
				}
				ShowTimingShiftStatus(LyricsTimingEdit.DescribeResult(result, delta));
				var logTag = "Lyrics";
				// The log names either the whole text or the first and last line numbers, plus the
				// count of tags and of tags clamped at 0 seconds.
				AppLog.Info(logTag, $"タイミングをまとめてずらしました: {LyricsTimingEdit.FormatSeconds(delta)} 秒、{(result.WholeText ? "全体" : $"{result.FirstLine}〜{result.LastLine} 行目")}、タグ {result.TagCount}、0 秒で止めた {result.ClampedCount}");
				// The selection just changed, so the target description is rebuilt.
				UpdateTimingShiftTarget();
			}
			catch (Exception ex)
			{
				AppLog.Error("Lyrics", "タイミングをまとめてずらせませんでした", ex);
				// Any failure is logged and reported in the ribbon instead of escaping the click
				// handler.
				ShowTimingShiftStatus("ずらせませんでした: " + ex.Message);
			}
		}

		/// <summary>帯に一言出す。</summary>
		private void ShowTimingShiftStatus(string text)
		{
			TimingShiftStatusText.Text = text;
			TimingShiftStatusText.Visibility = Visibility.Visible;
		}

		/// <summary>{…} の形の時刻タグを LRC の [mm:ss.xx] に書き換える。
		/// 編集中の入力欄だけを変え、Ctrl+Z で押す前へ戻る。</summary>
		private void ConvertTagsToLrc()
		{
			if (!_editing) return;
			try
			{
				var text = LyricsEditor.Text ?? "";
				var (converted, lineCount) = LyricsTimingEdit.ConvertBracesToLrc(text);
				// A count of zero means nothing to convert, and the editor, its selection and undo
				// history are left untouched.
				if (lineCount == 0) return;
				var keep = LyricsEditor.SelectionStart;
				LyricsEditor.SelectionStart = 0;
				// The whole text is replaced through the selection so Ctrl+Z restores the earlier
				// text in one step.
				LyricsEditor.SelectionLength = text.Length;
				LyricsEditor.SelectedText = converted;
				// The old caret is clamped to the new length because the converted text may be
				// shorter; a caret at 100 in text that shrinks to 90 characters lands at 90.
				LyricsEditor.SelectionStart = Math.Clamp(keep, 0, (LyricsEditor.Text ?? "").Length);
				LyricsEditor.SelectionLength = 0;
				LyricsEditor.Focus(FocusState.Programmatic);
				// The ribbon's old status could describe the text before conversion, so it is
				// hidden.
				TimingShiftStatusText.Visibility = Visibility.Collapsed;
				Toast.Show($"{lineCount} 行のタグを [mm:ss.xx] に揃えました (Ctrl+Z で戻せます。保存するまでファイルは変わりません)", ToastLevel.Info, this, 4200);
				AppLog.Info("Lyrics", $"タグを LRC の形に揃えました: {lineCount} 行");
			}
			catch (Exception ex)
			{
				AppLog.Error("Lyrics", "タグを揃えられませんでした", ex);
			}
		}
#nullable disable

		private string _editOriginalText = "";

		/// <summary>候補一覧。</summary>
		private readonly ObservableCollection<KaraokeSuggestionItem> karaokeSuggestions = new();
		/// <summary>チェックを付けた行。</summary>
		private readonly HashSet<int> karaokeChecked = new();

		/// <summary>トラック情報にあとから足している文言。</summary>
		private string _statusSuffixState = "";
		private string _statusSuffixText = "";

		/// <summary>演出・書体一覧。</summary>
		private readonly ObservableCollection<StagingLineItem> stagingLines = new();
		/// <summary>演出・書体の編集履歴 (Ctrl+Z)。</summary>
		private readonly Stack<string> stagingUndo = new();
		/// <summary>指定の無い行に当たる見本の見え方。</summary>
		private readonly WorldMvLyricsItemState stagingLook = new() { ItemId = "lyrics-staging-look" };
		/// <summary>選べる書体 (表示名, 保存名, 固定か) と、作ったときの世代。</summary>
		private IReadOnlyList<(string Display, string Save, bool IsFixed)> stagingFonts = Array.Empty<(string, string, bool)>();
		/// <summary>
		/// Starts at -1, before any list has been built.
		/// </summary>
		private int stagingFontsGeneration = -1;
		/// <summary>行ごとの書体名 → 書体と、作ったときの世代。</summary>
		private readonly Dictionary<string, Microsoft.UI.Xaml.Media.FontFamily> stagingLineFonts = new(StringComparer.OrdinalIgnoreCase);
		private int stagingLineFontsGeneration = -1;
		/// <summary>一覧に入っている見本の絵の台。</summary>
		private readonly HashSet<Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl> stagingRowCanvases = new();
		/// <summary>絵の準備が終わった見本の台。</summary>
		private readonly HashSet<Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl> stagingRowLoaded = new();
		/// <summary>絵の準備待ちの見本の台。</summary>
		private readonly HashSet<Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl> stagingRowWaiting = new();

		/// <summary>
		/// Shared singletons; the constructor subscribes to the manager's events and OnClosed
		/// unsubscribes them.
		/// </summary>
		private readonly LyricsManager lyrics = LyricsManager.Instance;
		private readonly AppSetting appSetting = AppSetting.Instance;
		private readonly BgmPlayer bgmPlayer = BgmPlayer.Instance;

		/// <summary>
		/// The -1 values mean nothing recorded yet; RefreshLyricsView and OnLyricsUpdated reset
		/// some of them so later updates start fresh.
		/// </summary>
		private int _lastActiveRangeStart = -1;
		private int _lastCountdownNumber = -1;
		private string _lastCountdownNumericText = "";
		private double _lastReceiverEstimatedSec = -1;
		private double _lastPlayingSec = -1;
		private double _endHoldSec = -1;
		private int _lastBroadcastRow = -1;
		/// <summary>クリックで選んだ行 (その行へは中央寄せのスクロールをしない)。</summary>
		private int _clickedRowNoScroll = -1;

		public LSSS_Lyrics()
		{
			InitializeComponent();
			// Default window size 520 by 640.
			appSetting.uiSetting.lyricsWindow.AttachTo(this, 520, 640, false);
			WindowGroup.Register(this);
			LyricsView.ItemsSource = Lines;

			// The manager gets the UI dispatcher before the handlers below are attached.
			lyrics.AttachDispatcher(DispatcherQueue);
			lyrics.LyricsUpdated += OnLyricsUpdated;
			lyrics.PosUpdated += OnPosUpdated;
			lyrics.TimeUpdated += OnTimeUpdated;
			lyrics.TrackInfoUpdated += OnTrackInfoUpdated;
			lyrics.AutoOpenRequested += OnAutoOpenRequested;
			lyrics.DisplayDelayChanged += OnDisplayDelayChanged;

			RefreshLyricsView();
			UpdateSongName();
			UpdateReceiverModeUi();
			UpdateDisplayDelayUi();
			lyrics.RefreshLinkState();

			// Polls every 50 ms through BgmTimer_Tick; OnClosed stops it and drops the reference.
			bgmTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
			bgmTimer.Tick += BgmTimer_Tick;
			bgmTimer.Start();

			LyricsLook.Shared.Refresh();
			LyricsEditor.FontSize = LyricsLook.Shared.FontSize;
			AppFonts.Changed += OnFontsChanged;
			// Registered with handledEventsToo so Ctrl+wheel still reaches
			// LyricsRoot_PointerWheelChanged when the list's scroller has already handled the
			// wheel.
			LyricsRoot.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(LyricsRoot_PointerWheelChanged), true);
			AddFontSizeAccelerators();

			WindowEventHooks.AddClosed(this, OnClosed);
			AttachEditCloseGuard();
			AttachStagingUi();
			UpdateStagingUi();
			AttachKaraokeUi();
			ApplyLyricsAppearance();
			WindowEventHooks.AddActivated(this, (_, e) =>
			{
				// Appearance is reapplied on activation only, never on deactivation or after
				// closing, and is queued rather than run inside the event.
				if (e.WindowActivationState != WindowActivationState.Deactivated && !_closed)
					DispatcherQueue.TryEnqueue(ApplyLyricsAppearance);
			});
			// Also registered with handledEventsToo so context requests the list handled itself
			// still arrive.
			LyricsView.AddHandler(UIElement.ContextRequestedEvent, new TypedEventHandler<UIElement, ContextRequestedEventArgs>(LyricsView_ContextRequested), true);
		}

		/// <summary>文字サイズが変わったら入力欄へ映し、表示中なら今の行を中央へ戻す。</summary>
		private void OnFontsChanged()
		{
			// The event can arrive on another thread, so the method re-posts itself onto the UI
			// thread and returns.
			if (!DispatcherQueue.HasThreadAccess)
			{
				DispatcherQueue.TryEnqueue(OnFontsChanged);
				return;
			}
			var before = LyricsLook.Shared.FontSize;
			LyricsLook.Shared.Refresh();
			LyricsEditor.FontSize = LyricsLook.Shared.FontSize;
			// Only a real size change outside edit mode recenters the current row.
			if (before == LyricsLook.Shared.FontSize || _editing) return;

			var row = lyrics.CurrentRow;
			if (row >= 0 && row < Lines.Count)
			{
				// Low priority lets layout at the new font size run first; the row is re-checked
				// because Lines may have shrunk meanwhile.
				DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
				{
					if (!_editing && row < Lines.Count) ScrollRowToCenter(row);
				});
			}
		}

		/// <summary>Ctrl+ホイールで文字サイズを変える。</summary>
		private void LyricsRoot_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
		{
			if ((e.KeyModifiers & global::Windows.System.VirtualKeyModifiers.Control) == 0)
			{
				// Releasing Ctrl drops any partial wheel delta so it cannot add to a later
				// Ctrl+wheel.
				fontSizeWheelPending = 0;
				return;
			}
			var props = e.GetCurrentPoint(LyricsRoot).Properties;
			if (props.IsHorizontalMouseWheel) return;
			e.Handled = true;
			var current = AppFonts.SizeOf(FontRole.Lyrics);
			// The new delta is added to the leftover from earlier events; FontSizePolicy returns
			// the new size and the remainder still too small to act on.
			var (size, pending) = FontSizePolicy.ApplyWheel(FontRole.Lyrics, current, fontSizeWheelPending + props.MouseWheelDelta);
			fontSizeWheelPending = pending;
			ChangeLyricsFontSize(size);
		}

		/// <summary>Ctrl + / - / 0 で文字サイズを変えるキー。</summary>
		private void AddFontSizeAccelerators()
		{
			AddFontSizeAccelerator(global::Windows.System.VirtualKey.Add, 1);
			AddFontSizeAccelerator((global::Windows.System.VirtualKey)187, 1); // OEM の +
			AddFontSizeAccelerator(global::Windows.System.VirtualKey.Subtract, -1);
			AddFontSizeAccelerator((global::Windows.System.VirtualKey)189, -1); // OEM の -
			AddFontSizeAccelerator(global::Windows.System.VirtualKey.Number0, 0);
			AddFontSizeAccelerator(global::Windows.System.VirtualKey.NumberPad0, 0);
		}

		private void ChangeLyricsFontSize(int px)
		{
			AppFonts.SetSize(FontRole.Lyrics, px);
			// The hint shows the size read back from AppFonts rather than the requested px.
			ShowFontSizeHint(AppFonts.SizeOf(FontRole.Lyrics));
		}

		/// <summary>文字サイズをしばらく表示する。</summary>
		private void ShowFontSizeHint(int px)
		{
			FontSizeHintText.Text = $"文字サイズ {px}px";
			FontSizeHint.Visibility = Visibility.Visible;
			// The timer is created once; stopping and restarting it below makes each change keep
			// the hint up for a fresh 1.2 seconds.
			if (fontSizeHintTimer == null)
			{
				fontSizeHintTimer = DispatcherQueue.CreateTimer();
				fontSizeHintTimer.IsRepeating = false;
				fontSizeHintTimer.Interval = TimeSpan.FromMilliseconds(1200);
				fontSizeHintTimer.Tick += (_, _) => FontSizeHint.Visibility = Visibility.Collapsed;
			}
			fontSizeHintTimer.Stop();
			fontSizeHintTimer.Start();
		}

		private void OnClosed(object sender, WindowEventArgs args)
		{
			// _closed is set first; the activation handler checks it before queuing work.
			_closed = true;
			_editing = false;
			lyrics.IsEditing = false;
			bgmTimer?.Stop();
			bgmTimer = null;
			lyrics.LyricsUpdated -= OnLyricsUpdated;
			lyrics.PosUpdated -= OnPosUpdated;
			lyrics.TimeUpdated -= OnTimeUpdated;
			lyrics.TrackInfoUpdated -= OnTrackInfoUpdated;
			lyrics.AutoOpenRequested -= OnAutoOpenRequested;
			lyrics.DisplayDelayChanged -= OnDisplayDelayChanged;
			AppFonts.Changed -= OnFontsChanged;
			// Writes out any font size save still waiting, since the window is going away.
			AppFonts.FlushPendingSizeSave();
			fontSizeHintTimer?.Stop();
			DetachStagingUi();
			DetachKaraokeUi();
			DetachAppearance();
		}

		/// <summary>曲名の欄。受信中は受信した曲名と同期元を出します。</summary>
		private void UpdateSongName()
		{
			if (lyrics.IsReceiver)
			{
				// Title fallback: the received title, else the current song's title when the
				// received lyrics belong to it and it has a key, else a generic label.
				var title = !string.IsNullOrWhiteSpace(lyrics.ReceivedTrackTitle) ? lyrics.ReceivedTrackTitle
					: lyrics.IsReceivedLyricsForCurrentSong && !string.IsNullOrWhiteSpace(lyrics.CurrentSongKey) ? lyrics.CurrentSongTitle
					: "受信した歌詞";
				if (!string.IsNullOrWhiteSpace(lyrics.SyncSourceName))
				{
					var state = lyrics.IsSyncStopped ? "との同期停止" : "から同期";
					// The sync source and state follow, separated by ideographic spaces around a
					// dash.
					title = title + "\u3000—\u3000" + lyrics.SyncSourceName + " " + state;
				}
				SongNameText.Text = title;
				return;
			}
			SongNameText.Text = lyrics.CurrentSongTitle;
		}

		/// <summary>歌詞を行に分けて一覧を作り直す。</summary>
		private void RefreshLyricsView()
		{
			Lines.Clear();
			_lastActiveRangeStart = -1;
			_lastBroadcastRow = -1;
			var text = lyrics.CurrentText ?? "";
			var index = 0;
			// Splits on CRLF, LF, CR, U+2028 and U+0085, with CRLF listed first so it counts as
			// one break; empty lines are kept so Index matches the text's line number.
			foreach (var raw in text.Split(new[] { "\r\n", "\n", "\r", "\u2028", "\u0085" }, StringSplitOptions.None))
			{
				// The leading timestamp is split off each line; Seconds is null when the line has
				// none.
				var (seconds, body) = ParseTimestampPrefix(raw);
				Lines.Add(new LineItem { Index = index++, Text = body, TimestampSeconds = seconds });
			}
			if (Lines.Count == 0)
			{
				Lines.Add(new LineItem { Index = 0, Text = "" });
			}
			if (lyrics.CurrentRow >= 0 && lyrics.CurrentRow < Lines.Count)
			{
				LyricsView.SelectedIndex = lyrics.CurrentRow;
			}
			// The no-lyrics panel appears only when the text is blank, this window is not a
			// receiver and staging is closed.
			NoLyricsPanel.Visibility = string.IsNullOrWhiteSpace(text) && !lyrics.IsReceiver && !_stagingOpen ? Visibility.Visible : Visibility.Collapsed;
			UpdateNoLyricsPanel();
		}

		private static (double? Seconds, string Text) ParseTimestampPrefix(string line) => LyricsTimestamp.Split(line);

		private void OnLyricsUpdated()
		{
			// While editing, incoming lyrics are ignored so the list is not rebuilt behind the
			// editor.
			if (_editing) return;
			_lastReceiverEstimatedSec = -1;
			_endHoldSec = -1;
			_lastPlayingSec = -1;
			RefreshLyricsView();
			UpdateSongName();
			UpdateReceiverModeUi();
		}

		private void OnTrackInfoUpdated()
		{
			UpdateSongName();
			UpdateReceiverModeUi();
			if (!_editing) UpdateNoLyricsPanel();
		}

		/// <summary>受信中は編集・同期ボタンを隠します。</summary>
		private void UpdateReceiverModeUi()
		{
			var visibility = lyrics.IsReceiver ? Visibility.Collapsed : Visibility.Visible;
			// The Edit button is also hidden while editing, even when not receiving.
			EditButton.Visibility = _editing ? Visibility.Collapsed : visibility;
			SyncButton.Visibility = visibility;
			UpdateLinkUi();
			UpdateStagingUi();
		}

		/// <summary>再生位置の行を選び、クリックした行でなければ中央へ寄せる。</summary>
		private void OnPosUpdated()
		{
			if (_editing) return;
			var row = lyrics.CurrentRow;
			var clicked = _clickedRowNoScroll;
			// The click marker is used up here whether or not the row matches.
			_clickedRowNoScroll = -1;
			if (row >= 0 && row < Lines.Count)
			{
				LyricsView.SelectedIndex = row;
				if (row != clicked) ScrollRowToCenter(row);
			}
		}

		/// <summary>行を一覧の縦の中央へスクロールする。</summary>
		private void ScrollRowToCenter(int row)
		{
			if (row < 0 || row >= Lines.Count) return;
			try
			{
				// Brings the row's container into view first, since ContainerFromIndex can return
				// nothing for a row that has not been realized; a failure is ignored.
				LyricsView.ScrollIntoView(Lines[row]);
			}
			catch
			{
			}
			// Queued so the measurement runs after the scroll above has been laid out.
			DispatcherQueue.TryEnqueue(() =>
			{
				var scroller = FindScrollViewer(LyricsView);
				if (scroller == null) return;
				if (LyricsView.ContainerFromIndex(row) is not ListViewItem container) return;
				try
				{
					var pos = container.TransformToVisual(scroller).TransformPoint(new Point(0, 0));
					var centerGap = scroller.ViewportHeight / 2 - container.ActualHeight / 2;
					// Example: viewport 400 and item 40 give centerGap 180; with VerticalOffset
					// 100 and the item at Y 500 the new offset is 100 + 500 - 180 = 420.
					var offset = scroller.VerticalOffset + pos.Y - centerGap;
					// Rows near the top would give a negative offset, so it is clamped to 0.
					if (offset < 0) offset = 0;
					scroller.ChangeView(null, offset, null);
				}
				catch
				{
				}
			});
		}

		private static ScrollViewer FindScrollViewer(DependencyObject parent)
		{
			// Depth-first search that returns the first ScrollViewer found, including parent
			// itself, or null if there is none.
			if (parent is ScrollViewer found) return found;
			for (int i = 0, count = VisualTreeHelper.GetChildrenCount(parent); i < count; i++)
			{
				var child = FindScrollViewer(VisualTreeHelper.GetChild(parent, i));
				if (child != null) return child;
			}
			return null;
		}
	}
}
