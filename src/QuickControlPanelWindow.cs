/*
 * Shows a small always-on-top style panel of tiles that drive the current room (mic mute, reverb,
 * recording) and the BGM player (play/pause, delayed play, stop, fade-out, previous/next), with an
 * optional strip of room members underneath. The constructor builds one Slot per tile, the "表示"
 * menu and the layout, then starts a 50 ms timer whose RefreshState polls the room, player,
 * BgmPlayer and recorder and writes only the changed state into each visible tile, using the
 * per-slot Last* caches. Clicks go through OnClick to the room or player and then refresh at once.
 * ApplyVisibility clears those caches and forces Relayout, which asks QuickControlPanelLayout for
 * rows and columns and sizes icons and text from the cell size. The delayed-play countdown lives
 * in countdownEndsAtMs and is advanced only by TickCountdown inside the refresh loop.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PribeZa
{
    /// <summary>
    /// ルームと BGM のよく使う操作をタイルで並べる、小さな操作パネル。
    /// </summary>
    public sealed class QuickControlPanelWindow : Window
    {
        // ボタンの種類。
        private enum Kind
        {
            /// <summary>
            /// Each kind has one slot built in the constructor, one settings flag in IsShown and
            /// SetShown, and one branch in OnClick and RefreshState; a kind missing from IsShown
            /// falls to its default and stays hidden.
            /// </summary>
            MicMute,
            Reverb,
            PlayPause,
            PlayIn5,
            Stop,
            FadeOut,
            Previous,
            Next,
            Record,
        }

        // ON のときの塗り方。
        private enum Look
        {
            /// <summary>
            /// A look is only applied while a tile is active; inactive tiles get their fill, border
            /// and text colour cleared in SetActiveLook regardless of look.
            /// </summary>
            Mute,   // ON(ミュート中)はミュートボタンと同じ色
            Accent, // ON(有効)はアプリの強調色
            Red,    // ON(録音中)は録音の赤
        }

        /// <summary>
        /// The refresh timer ticks at this interval, about 20 times per second, and every tick
        /// re-reads all the polled state.
        /// </summary>
        private const int RefreshIntervalMs = 50;
        /// <summary>
        /// Used both for the grid's row and column spacing and as the gap passed to the layout
        /// chooser, so the chooser's cell sizes match what the grid actually draws.
        /// </summary>
        private const double Gap = 8.0;
        /// <summary>
        /// Drives the menu text, the tile label and the deadline: 5 seconds becomes 5 × 1000 = 5000
        /// ms added to the tick count.
        /// </summary>
        private const int CountdownSeconds = 5;

        // メンバー一覧を足したときの帯の最小の高さ。
        private const double MinStripHeight = 32.0;

        /// <summary>
        /// Glyph codepoints drawn with IconGlyphs.FontFamily; the record tile switches between
        /// RecordGlyph and RecordingGlyph in RefreshRecord.
        /// </summary>
        private const string ReverbGlyph = "\uE9E9";
        private const string RecordGlyph = "\uE7C8";
        private const string RecordingGlyph = "\uE71A";
        private const string PreviousGlyph = "\uE892";
        private const string NextGlyph = "\uE893";

        // 表示内容と実体
        private sealed class Slot
        {
            public required Kind Kind;
            public required string MenuText;
            public required Button Button;
            public required Border Face;
            public required Grid IconHost;          // アイコンを置く枠
            public required TextBlock Label;        // ボタン下の1行見出し。タイルによっては使わない
            public required StackPanel Stack;       // アイコン+見出し
            public QuickMarqueeText? SongLine;      // 再生/一時停止の下に流す今の曲名
            public QuickMarqueeText? TitleLabel;    // 前後の曲のボタンで見出しの代わりに流す曲名
            /// <summary>
            /// The string last handed to SongLine or TitleLabel, compared by reference; a slot uses
            /// at most one of the two, so one field serves both.
            /// </summary>
            public string? LastSongSource;
            public FontIcon? Glyph;                 // グリフで描くボタンのアイコン
            public Image? Image;                    // 画像で描くボタンのアイコン
            public BitmapIcon? MonoIcon;            // ミュートしていないときのマイク絵
            public QuickCountdownPlayIcon? Countdown; // カウント付き再生のアイコン

            // 同じ状態の貼り直しを省く。
            public bool? LastActive;
            /// <summary>
            /// Null means unknown, which makes the next RefreshState write IsEnabled no matter what
            /// the current value is.
            /// </summary>
            public bool? LastEnabled;
        }

        /// <summary>
        /// Array order is the order of the menu items and the row-major order in which visible
        /// tiles are placed in the grid.
        /// </summary>
        private readonly Slot[] slots;
        /// <summary>
        /// Overlays the button grid in the same stage row and is visible only when no tile and no
        /// member list are shown.
        /// </summary>
        private readonly TextBlock emptyHint;
        private readonly DispatcherQueueTimer refreshTimer;

        // 最後に並べた段と桁を控える。
        private int layoutColumns = 0;
        /// <summary>
        /// Zero means no arrangement has been applied yet, so any real layout from
        /// QuickControlPanelLayout counts as a change.
        /// </summary>
        private int layoutRows = 0;

        /// <summary>
        /// Null whenever the main window is missing or its current page is not a room; most tiles
        /// are then disabled and room-only clicks do nothing.
        /// </summary>
        private static LSSS_Room? Room => App.MainWindow?.CurrentPage as LSSS_Room;

        /// <summary>
        /// The single live panel; cleared by the Closed handler so that a later ShowOrActivate
        /// builds a new window.
        /// </summary>
        internal static QuickControlPanelWindow? Instance { get; private set; }

        /// <summary>
        /// Reuses the open panel when there is one and only constructs a new one otherwise; any
        /// exception from construction or activation is swallowed.
        /// </summary>
        internal static void ShowOrActivate()
        {
            try
            {
                Instance ??= new QuickControlPanelWindow();
                Instance.Activate();
            }
            catch (Exception) // 窓の生成に失敗しても呼び出し元の流れは壊さない。
            {
            }
        }

        /// <summary>
        /// A direct reference into the shared settings object, so flag changes made here are what
        /// AppSetting.Instance.Save writes out.
        /// </summary>
        private readonly AppSetting.QuickControlPanelSetting setting = AppSetting.Instance.uiSetting.quickControlPanel;

        // 見えているボタンだけを並べるグリッド。段と桁はRelayoutで数えて置く。
        private readonly Grid buttonGrid = new Grid { Margin = new Thickness(8) };
        /// <summary>
        /// Sits in the stage's auto-height second row; its height comes from ApplyStripHeight
        /// rather than from its own measure.
        /// </summary>
        private readonly QuickMemberStrip memberStrip = new QuickMemberStrip
        {
            Margin = new Thickness(8, 0, 8, 8),
        };
        /// <summary>
        /// Row 0 (star) holds the button grid and the empty hint on top of each other, row 1 (auto)
        /// holds the member strip; its SizeChanged drives Relayout.
        /// </summary>
        private readonly Grid stage = new Grid();
        /// <summary>
        /// -1 forces the next recording tick to write the elapsed-time label even if the second
        /// count matches.
        /// </summary>
        private long lastRecordSec = -1;

        // 再生のカウントダウンの控え。秒が切り替わったときだけ見出しを触る。
        private long countdownEndsAtMs;
        /// <summary>
        /// countdownEndsAtMs is 0 when no countdown runs, otherwise a deadline in
        /// Environment.TickCount64 milliseconds; countdownShownSec is -1 when the label is not
        /// showing a countdown second.
        /// </summary>
        private int countdownShownSec = -1;

        // プレイヤーが閉じている間の曲名の控え。参照が変わるまで読み直さない。
        private string? closedPlayerKey;
        /// <summary>
        /// When false, the next closed-player refresh rereads the titles even if the playlist path
        /// reference is unchanged.
        /// </summary>
        private bool closedTitlesValid;
        private (string Current, string Prev, string Next) closedTitles = ("", "", "");
        // 再生/一時停止の像は状態ごとに一度だけ作る。
        private BitmapImage? playImage;
        /// <summary>
        /// Created lazily on the first switch to each state and reused afterwards, so toggling
        /// play/pause does not build a new bitmap each time.
        /// </summary>
        private BitmapImage? pauseImage;

        private QuickControlPanelWindow()
        {
            Title = "クイック操作パネル";
            ApplyDefaultPin();
            WindowGroup.Register(this);
            AppSetting.Instance.uiSetting.quickControlPanelWindow
                .AttachTo(this, 420, 380, false);

            // The slots must exist before BuildMenuBar runs below, because the menu creates one
            // toggle item per slot.
            slots =
            [
                CreateSlot(Kind.MicMute,    "マイクミュート"),
                CreateSlot(Kind.Reverb,     "リバーブ"),
                CreateSlot(Kind.PlayPause,  "BGM 再生 / 一時停止"),
                CreateSlot(Kind.PlayIn5,    $"{CountdownSeconds}秒後に再生開始"),
                CreateSlot(Kind.Stop,       "BGM 停止"),
                CreateSlot(Kind.FadeOut,    "BGM フェードアウト停止"),
                CreateSlot(Kind.Previous,   "前の曲 (プレイリスト)"),
                CreateSlot(Kind.Next,       "次の曲 (プレイリスト)"),
                CreateSlot(Kind.Record,     "録音"),
            ];
            // Every button is added once and never removed; ApplyVisibility collapses hidden ones
            // and Relayout assigns cells only to the visible ones.
            foreach (Slot slot in slots)
                buttonGrid.Children.Add(slot.Button);

            emptyHint = new TextBlock
            {
                Text = "「表示」メニューで、出すボタンを選んでください。",
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16),
                Opacity = 0.7,
                Visibility = Visibility.Collapsed,
            };

            stage.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            stage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            stage.Children.Add(buttonGrid);
            // Added to row 0 with the button grid, so the hint is centred where the tiles would
            // be.
            stage.Children.Add(emptyHint);
            Grid.SetRow(memberStrip, 1);
            stage.Children.Add(memberStrip);

            Grid rootGrid = new Grid();
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            rootGrid.Children.Add(BuildMenuBar());
            Grid.SetRow(stage, 1);
            rootGrid.Children.Add(stage);
            Content = rootGrid;

            // 寸法が変わるたびに並びと大きさを決め直す。
            stage.SizeChanged += (_, e) => Relayout(e.NewSize.Width, e.NewSize.Height);

            // At this point the stage has no size yet, so the Relayout inside returns early; the
            // first SizeChanged performs the real layout.
            ApplyVisibility();

            // 状態を読んで見た目へ映すだけのループ。
            refreshTimer = DispatcherQueue.CreateTimer();
            refreshTimer.Interval = TimeSpan.FromMilliseconds(RefreshIntervalMs);
            refreshTimer.IsRepeating = true;
            refreshTimer.Tick += (_, _) => RefreshState();
            refreshTimer.Start();
            RefreshState();

            // 色は貼る時に決めた値で持つので、テーマが変わったら貼り直す。
            Action onTheme = () =>
            {
                foreach (Slot slot in slots)
                {
                    // Clearing LastActive makes the next RefreshState call SetActiveLook again,
                    // which fetches the brushes of the new theme; LastEnabled does not depend on
                    // colour, so it is kept.
                    slot.LastActive = null;
                    slot.Countdown?.RefreshTheme();
                }
                memberStrip.RefreshTheme();
                RefreshState();
            };
            AppTheme.Changed += onTheme;

            // Stopping the timer and unsubscribing from the static AppTheme.Changed event keeps
            // the closed window from being refreshed or kept reachable; the Instance check leaves
            // a newer panel untouched.
            WindowEventHooks.AddClosed(this, (_, _) =>
            {
                refreshTimer.Stop();
                AppTheme.Changed -= onTheme;
                if (Instance == this) Instance = null;
            });
        }

        // 初回だけ、既定で最前面固定の窓に加える。
        private void ApplyDefaultPin()
        {
            // The flag is set before the pin is added, so this runs once per settings file; a
            // panel the user later unpins is not pinned again.
            if (setting.defaultPinApplied) return;
            setting.defaultPinApplied = true;

            var pinned = AppSetting.Instance.uiSetting.pinnedWindows;
            // The pin key is the runtime class name, so it has to match what the pinned-window
            // handling looks up for this type.
            string key = GetType().Name;
            if (!pinned.Contains(key)) pinned.Add(key);
            // A failed save is ignored; the flag and the pin still hold in memory for this
            // session.
            try { AppSetting.Instance.Save(); } catch (Exception) { }
        }

        // 出すボタンは「表示」メニューから選ぶ。
        private MenuBar BuildMenuBar()
        {
            var viewTop = new MenuBarItem { Title = "表示" };
            foreach (Slot slot in slots)
            {
                // The checked state is read once when the menu is built; later changes come only
                // from these items, so nothing else needs to resync them.
                var item = new ToggleMenuFlyoutItem { Text = slot.MenuText, IsChecked = IsShown(slot.Kind) };
                Kind kindCopy = slot.Kind;
                item.Click += (_, _) =>
                {
                    // By the time Click runs, the toggle item has already flipped IsChecked, so it
                    // is the new shown state that gets stored.
                    SetShown(kindCopy, item.IsChecked);
                    try { AppSetting.Instance.Save(); } catch (Exception) { }
                    ApplyVisibility();
                };
                viewTop.Items.Add(item);
            }
            viewTop.Items.Add(new MenuFlyoutSeparator());
            // Separate from the tile flags: the member strip is tracked by setting.memberList and
            // affects the layout chooser and the empty hint.
            var members = new ToggleMenuFlyoutItem { Text = "メンバー一覧", IsChecked = setting.memberList };
            members.Click += (_, _) =>
            {
                setting.memberList = members.IsChecked;
                try { AppSetting.Instance.Save(); } catch (Exception) { }
                ApplyVisibility();
            };
            viewTop.Items.Add(members);
            return new MenuBar { Items = { viewTop } };
        }

        /// <summary>
        /// Maps each kind to its persisted flag; an unlisted kind reads as hidden.
        /// </summary>
        private bool IsShown(Kind kind) => kind switch
        {
            Kind.MicMute => setting.micMute,
            Kind.Reverb => setting.reverb,
            Kind.PlayPause => setting.bgmPlayPause,
            Kind.PlayIn5 => setting.playIn5,
            Kind.Stop => setting.bgmStop,
            Kind.FadeOut => setting.fadeOut,
            Kind.Previous => setting.previousSong,
            Kind.Next => setting.nextSong,
            Kind.Record => setting.record,
            _ => false,
        };

        /// <summary>
        /// The write-side twin of IsShown; a kind with no case is silently ignored.
        /// </summary>
        private void SetShown(Kind kind, bool value)
        {
            switch (kind)
            {
                case Kind.MicMute: setting.micMute = value; break;
                case Kind.Reverb: setting.reverb = value; break;
                case Kind.PlayPause: setting.bgmPlayPause = value; break;
                case Kind.PlayIn5: setting.playIn5 = value; break;
                case Kind.Stop: setting.bgmStop = value; break;
                case Kind.FadeOut: setting.fadeOut = value; break;
                case Kind.Record: setting.record = value; break;
                case Kind.Next: setting.nextSong = value; break;
                case Kind.Previous: setting.previousSong = value; break;
            }
        }

        /// <summary>
        /// Builds the tree Button &gt; Border card &gt; face &gt; stack of icon host and label; the
        /// face is the stack itself, or for play/pause a Grid that also holds the song line, and
        /// every control is kept in the Slot so later updates skip visual-tree searches.
        /// </summary>
        private Slot CreateSlot(Kind kind, string menuText)
        {
            Grid iconHost = new Grid { HorizontalAlignment = HorizontalAlignment.Center };

            TextBlock label = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            StackPanel stack = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            stack.Children.Add(iconHost);
            stack.Children.Add(label);

            QuickMarqueeText? titleLabel = null;
            // Previous and Next hide the fixed label and add a marquee below the icon; the stack
            // is stretched so the marquee gets the full tile width to scroll in.
            if (kind is Kind.Previous or Kind.Next) // 前後は曲名が見出し
            {
                stack.HorizontalAlignment = HorizontalAlignment.Stretch;
                label.Visibility = Visibility.Collapsed;
                titleLabel = new QuickMarqueeText();
                stack.Children.Add(titleLabel);
            }

            // 再生/一時停止はボタンの下端に今の曲名を流す。
            UIElement face = stack;
            QuickMarqueeText? songLine = null;
            // The song line shares a Grid with the stack and sits at its bottom, so it can overlap
            // the icon; Relayout pushes the stack up by bottom margin to prevent that.
            if (kind == Kind.PlayPause)
            {
                songLine = new QuickMarqueeText
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(4, 0, 4, 0),
                    Opacity = 0.8,
                };
                face = new Grid { Children = { stack, songLine } };
            }

            // 状態の塗りはボタンではなく中身の Border に付ける。
            Border card = new Border
            {
                Child = face,
                CornerRadius = UiStyles.OverlayCorner,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
            };

            // Button はセルいっぱいに広げる。
            Button button = new Button
            {
                Content = card,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Padding = new Thickness(0),
                CornerRadius = UiStyles.OverlayCorner,
                MinWidth = 0,
                MinHeight = 0,
            };

            // The getter passes the button's XamlRoot when the menu asks for it, rather than
            // reading it now, before the button is in a tree.
            if (kind == Kind.PlayPause)
            {
                // 再生ボタンの右クリックメニューは AppAudioPlayLink のものを使う。
                button.ContextFlyout = AppAudioPlayLink.CreateMenu(() => button.XamlRoot);
            }

            Slot slot = new Slot { Kind = kind, MenuText = menuText, Button = button, Face = card, IconHost = iconHost, Label = label, Stack = stack, SongLine = songLine, TitleLabel = titleLabel };
            switch (kind)
            {
                // Both mic pictures are added up front with only the unmuted one visible;
                // RefreshState swaps their visibility instead of changing sources.
                case Kind.MicMute:
                    slot.MonoIcon = new BitmapIcon { UriSource = new Uri("ms-appx:///Resource/Icons/icon_mic_on.png"), ShowAsMonochrome = true };
                    slot.Image = new Image { Source = new BitmapImage(new Uri("ms-appx:///Resource/Icons/icon_mic_off.png")), Visibility = Visibility.Collapsed };
                    iconHost.Children.Add(slot.MonoIcon);
                    iconHost.Children.Add(slot.Image);
                    break;
                // Stop and fade-out keep their image for good; play/pause starts with the play
                // picture, and RefreshState replaces its Source as the playing state changes.
                case Kind.PlayPause:
                case Kind.Stop:
                case Kind.FadeOut:
                    slot.Image = new Image
                    {
                        Source = new BitmapImage(new Uri(kind switch
                        {
                            Kind.Stop => "ms-appx:///Resource/Icons/player_stop.png",
                            Kind.FadeOut => "ms-appx:///Resource/Icons/player_fadeout.png",
                            _ => "ms-appx:///Resource/Icons/player_play.png",
                        }))
                    };
                    iconHost.Children.Add(slot.Image);
                    break;
                case Kind.PlayIn5:
                    slot.Countdown = new QuickCountdownPlayIcon();
                    iconHost.Children.Add(slot.Countdown);
                    break;
                // Reverb, Record, Previous and Next take this branch; Next is reached through the
                // default arm of the glyph switch.
                default:
                    slot.Glyph = new FontIcon
                    {
                        FontFamily = IconGlyphs.FontFamily,
                        Glyph = kind switch
                        {
                            Kind.Reverb => ReverbGlyph,
                            Kind.Record => RecordGlyph,
                            Kind.Previous => PreviousGlyph,
                            _ => NextGlyph,
                        },
                    };
                    iconHost.Children.Add(slot.Glyph);
                    break;
            }

            // Initial captions only; RefreshState overwrites them for mic, reverb, play/pause,
            // fade-out, countdown and recording once their state is first read.
            label.Text = kind switch
            {
                Kind.MicMute => "マイク",
                Kind.Reverb => "リバーブ",
                Kind.PlayPause => "再生",
                Kind.PlayIn5 => $"{CountdownSeconds}秒後に再生",
                Kind.Stop => "停止",
                Kind.FadeOut => "フェードアウト",
                Kind.Previous => "前の曲",
                Kind.Next => "次の曲",
                _ => "録音",
            };

            // Screen readers get the longer menu text, which stays fixed while the visible caption
            // changes with state.
            AutomationProperties.SetName(button, menuText);
            button.Click += (_, _) => OnClick(kind);
            return slot;
        }

        // 操作はルームやプレイヤーへ渡すだけ。見た目はRefreshStateで合わせる。
        private void OnClick(Kind kind)
        {
            // Every action exception is swallowed so a failing room or player call never escapes
            // the click handler; RefreshState below still runs either way.
            try
            {
                // Room is read once so each branch sees the same value; room actions do nothing
                // when it is null.
                LSSS_Room? room = Room;
                switch (kind)
                {
                    case Kind.MicMute: room?.ToggleMicMuteFromPanel(); break;
                    case Kind.Reverb: room?.ToggleSelfReverbFromPanel(); break;
                    case Kind.Record: room?.ToggleRecordingFromPanel(); break;
                    // Passing open: true lets the click open the player through the room when none
                    // is open yet; outside a room PlayerFor returns null and nothing happens.
                    case Kind.PlayPause:
                        PlayerFor(open: true)?.TogglePlayPauseFromPanel();
                        break;
                    case Kind.PlayIn5: ToggleCountdown(); break;
                    case Kind.Previous: PlayerFor(open: true)?.StepFromPanel(-1); break;
                    case Kind.Next: PlayerFor(open: true)?.StepFromPanel(+1); break;
                    // Stop never opens the player: with one open it stops through it, otherwise it
                    // tells the play link and stops the BGM engine directly if it is playing.
                    case Kind.Stop:
                        // プレイヤーが開いていないときは、開かずに止める。
                        LSSS_Player? player = LSSS_Player.Current;
                        if (player != null) player.StopFromPanel();
                        else
                        {
                            // 連動先にも停止を伝える。
                            AppAudioPlayLink.OnTransportPressed(AppAudioSettingsPolicy.PlayLinkCommand.Stop);
                            if (BgmPlayer.Instance.IsPlaying) BgmPlayer.Instance.Stop();
                        }
                        break;
                    // Fade-out opens the player only when something is either open or audible, so
                    // a click while silent changes nothing.
                    case Kind.FadeOut:
                        // 何も鳴っていなければプレイヤーを開かない。
                        if (LSSS_Player.Current != null || BgmPlayer.Instance.IsPlaying)
                            PlayerFor(open: true)?.FadeOutFromPanel();
                        break;
                }
            }
            catch (Exception) { } // クリック経路は落とさない。
            // Refreshing here instead of waiting for the next tick makes the tile show its new
            // state immediately after the click.
            RefreshState();
        }

        // カウントの進みは RefreshState のループで TickCountdown が拾う。
        private void ToggleCountdown()
        {
            // A second click while a deadline is set acts as cancel.
            if (countdownEndsAtMs != 0) { CancelCountdown(); return; }
            // 鳴っている間はカウントせず、再生/一時停止と同じに扱う。
            if (LSSS_Player.Current?.IsPlayingForUi ?? BgmPlayer.Instance.IsPlaying)
            {
                PlayerFor(open: true)?.TogglePlayPauseFromPanel();
                return;
            }
            // With TickCount64 at 100000, the deadline becomes 105000; the play action fires on
            // the first refresh tick at or after it.
            countdownEndsAtMs = Environment.TickCount64 + CountdownSeconds * 1000L;
            // -1 guarantees the first tick writes the cancel caption and active look, since no
            // real second equals -1.
            countdownShownSec = -1;
        }

        /// <summary>
        /// Restores every countdown tile to a full ring showing 5 seconds, its idle caption and
        /// inactive look, whether or not the tile is visible.
        /// </summary>
        private void CancelCountdown()
        {
            countdownEndsAtMs = 0;
            countdownShownSec = -1;
            foreach (Slot slot in slots)
            {
                if (slot.Countdown == null) continue;
                slot.Countdown.SetRemaining(CountdownSeconds, 1);
                slot.Label.Text = $"{CountdownSeconds}秒後に再生";
                SetActiveLook(slot, false, Look.Accent);
            }
        }

        /// <summary>
        /// Runs only from RefreshState and only while the delayed-play tile is visible;
        /// ApplyVisibility cancels the countdown when that tile is hidden, so a hidden tile never
        /// leaves a deadline running.
        /// </summary>
        private void TickCountdown(Slot slot, bool playing)
        {
            // With no deadline, idle ticks do nothing unless a second is still marked as shown, in
            // which case the idle look is restored once.
            if (countdownEndsAtMs == 0)
            {
                if (countdownShownSec != -1) CancelCountdown();
                return;
            }
            // If playback started by other means, the countdown is dropped rather than toggling
            // play/pause and pausing it.
            if (playing) { CancelCountdown(); return; }

            long left = countdownEndsAtMs - Environment.TickCount64;
            // The state is cleared before starting playback, so a failing play call cannot leave
            // the deadline armed to fire again on the next tick.
            if (left <= 0)
            {
                countdownEndsAtMs = 0;
                countdownShownSec = -1;
                CancelCountdown();
                try { PlayerFor(open: true)?.TogglePlayPauseFromPanel(); } catch (Exception) { }
                return;
            }

            // For left = 3200 ms, seconds = ceil(3.2) = 4 and progress = 200 / 1000 = 0.2; for
            // left = 3000, seconds = 3 and progress = 1, so the ring is full at each whole-second
            // boundary.
            int seconds = (int)Math.Ceiling(left / 1000.0);
            double progress = left % 1000 == 0 ? 1 : (left % 1000) / 1000.0;
            slot.Countdown!.SetRemaining(seconds, progress);
            // The ring is updated every tick for smooth motion, but the caption and look are
            // written only when the second count changes.
            if (seconds == countdownShownSec) return;
            countdownShownSec = seconds;
            slot.Label.Text = "取り消し";
            SetActiveLook(slot, true, Look.Accent);
        }

        /// <summary>
        /// Returns the open player; otherwise, when open is true, asks the room to open one, which
        /// gives null outside a room.
        /// </summary>
        private static LSSS_Player? PlayerFor(bool open)
        {
            LSSS_Player? player = LSSS_Player.Current;
            if (player != null || !open) return player;
            return Room?.OpenPlayerForPanel();
        }

        // 状態を読み、変わったところだけ見た目へ映す。
        private void RefreshState()
        {
            // All polled state is read once per tick so every tile in this pass sees the same
            // values.
            bool inRoom = Room != null;
            LSSS_Player? player = LSSS_Player.Current;
            // An open player's UI-facing playing flag takes precedence; without one, the BGM
            // engine's own state is used.
            bool playing = player?.IsPlayingForUi ?? BgmPlayer.Instance.IsPlaying;
            bool recording = PlaybackRecorder.Instance.IsRecording;

            // プレイヤーが閉じている間は控えの曲名を使う。
            if (player == null) RefreshClosedPlayerTitles();
            else closedTitlesValid = false;

            foreach (Slot slot in slots)
            {
                // Hidden tiles are skipped entirely, which also means a hidden countdown tile is
                // not ticked.
                if (slot.Button.Visibility != Visibility.Visible) continue;

                // ルームを離れている間は無効。
                bool enabled = inRoom;
                if (!enabled)
                    // ルームの外でも、開いているプレイヤーの操作は効かせる。
                    enabled = slot.Kind is Kind.PlayPause or Kind.Stop or Kind.FadeOut && player != null;
                if (slot.Kind == Kind.FadeOut && player != null && !player.CanFadeOutForUi)
                    enabled = false; // フェードアウトできないときは無効
                // 前後の曲が無いとき(プレイリストの端)は無効。
                if (slot.Kind == Kind.Previous && PrevTitle(player).Length == 0) enabled = false;
                if (slot.Kind == Kind.Next && NextTitle(player).Length == 0) enabled = false;

                // 有効/無効は変わったときだけ貼る。
                if (slot.LastEnabled != enabled)
                {
                    slot.LastEnabled = enabled;
                    slot.Button.IsEnabled = enabled;
                }

                switch (slot.Kind)
                {
                    // Each case returns early when its cached LastActive already matches, so
                    // steady state costs one comparison per tile per tick.
                    case Kind.MicMute:
                        {
                            bool on = SessionManager.Instance.MicMuted;
                            if (slot.LastActive == on) break;
                            slot.LastActive = on;
                            slot.MonoIcon!.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
                            slot.Image!.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                            slot.Label.Text = on ? "ミュート中" : "マイク";
                            SetActiveLook(slot, on, Look.Mute);
                            break;
                        }
                    case Kind.Reverb:
                        {
                            // The saved settings value is shown rather than a live engine query.
                            bool on = AppSetting.Instance.sessionSetting.micChannelStrip.reverbEnabled; // 保存済みの値
                            if (slot.LastActive == on) break;
                            slot.LastActive = on;
                            slot.Label.Text = on ? "リバーブ ON" : "リバーブ OFF";
                            SetActiveLook(slot, on, Look.Accent);
                            break;
                        }
                    case Kind.PlayPause:
                        {
                            // The song text is offered every tick; RefreshSongText drops it unless
                            // the string reference changed.
                            RefreshSongText(slot, slot.SongLine!,
                                player != null ? player.CurrentSongTitleForUi : closedTitles.Current);
                            if (slot.LastActive == playing) break;
                            slot.LastActive = playing;
                            // Only the picture and caption change here; play/pause has no active
                            // fill and never calls SetActiveLook.
                            slot.Image!.Source = playing
                                ? (pauseImage ??= new BitmapImage(new Uri("ms-appx:///Resource/Icons/player_pause.png")))
                                : (playImage ??= new BitmapImage(new Uri("ms-appx:///Resource/Icons/player_play.png")));
                            slot.Label.Text = playing ? "一時停止" : "再生";
                            break;
                        }
                    case Kind.PlayIn5:
                        {
                            TickCountdown(slot, playing);
                            break;
                        }
                    case Kind.Previous:
                        {
                            RefreshSongText(slot, slot.TitleLabel!, PrevTitle(player), "前の曲");
                            break;
                        }
                    case Kind.Next:
                        {
                            RefreshSongText(slot, slot.TitleLabel!, NextTitle(player), "次の曲");
                            break;
                        }

                    case Kind.FadeOut:
                        {
                            bool fading = player?.IsFadingOutForUi ?? false;
                            if (slot.LastActive == fading) break;
                            slot.LastActive = fading;
                            slot.Label.Text = fading ? "フェード中" : "フェードアウト";
                            SetActiveLook(slot, fading, Look.Accent);
                            break;
                        }
                    case Kind.Record:
                        {
                            RefreshRecord(slot, recording);
                            break;
                        }
                }
            }

            // Outside a room Members is null, so the strip is synced with an empty list and shows
            // no one; Update runs every tick while the list is on.
            if (setting.memberList)
            {
                // ルームの外ではメンバーがいないので空で並び直す。
                ObservableCollection<RoomMemberViewModel>? members = Room?.Members;
                memberStrip.Sync(members ?? (IReadOnlyList<RoomMemberViewModel>)[]);
                memberStrip.Update();
            }
        }

        // プレイヤーが閉じているときは控えた曲名を使う。
        private string PrevTitle(LSSS_Player? player)
            => player != null ? player.PrevSongTitleForUi : closedTitles.Prev;

        private string NextTitle(LSSS_Player? player)
            => player != null ? player.NextSongTitleForUi : closedTitles.Next;

        // 曲名の参照が替わらない間は打ち直さない。
        private static void RefreshSongText(Slot slot, QuickMarqueeText target, string source,
            string fallback = "")
        {
            // A reference check keeps the per-tick cost low; a different string object with the
            // same text still triggers a rewrite, which is harmless.
            if (ReferenceEquals(source, slot.LastSongSource)) return;
            slot.LastSongSource = source;
            // Empty titles show the fallback caption, so previous and next keep a caption at
            // playlist ends while play/pause shows an empty line.
            target.SetText(source.Length == 0 ? fallback : source);
        }

        // プレイヤーが閉じている間の曲名は、保存したパスの参照が替わったときだけ読み直す。
        private void RefreshClosedPlayerTitles()
        {
            // Compared by reference, so an unchanged path object skips DescribeCursorWithoutWindow
            // on every tick; a null path is described as an empty one.
            string? key = AppSetting.Instance.playListSetting.lastOpenedFilePath;
            if (closedTitlesValid && ReferenceEquals(key, closedPlayerKey)) return;
            closedPlayerKey = key;
            closedTitlesValid = true;
            try { closedTitles = LSSS_Player.DescribeCursorWithoutWindow(key ?? ""); }
            catch (Exception) { closedTitles = ("", "", ""); }
        }

        // 経過時間の見出しは秒が変わったときだけ打ち直す。
        private void RefreshRecord(Slot slot, bool recording)
        {
            // State transitions reset lastRecordSec so the elapsed label is written on the very
            // first recording tick.
            if (slot.LastActive != recording)
            {
                slot.LastActive = recording;
                lastRecordSec = -1;
                slot.Glyph!.Glyph = recording ? RecordingGlyph : RecordGlyph;
                SetActiveLook(slot, recording, Look.Red);
                if (!recording)
                {
                    // SetActiveLook(false) above has just cleared the glyph colour, so the idle
                    // record glyph is given the recording brush again here.
                    slot.Glyph!.Foreground = ThemeBrushes.Recording;
                    slot.Label.Text = "録音";
                }
            }
            if (!recording) return;

            TimeSpan elapsed = PlaybackRecorder.Instance.Elapsed;
            // Truncates to whole seconds so the label is rewritten at most once per second even at
            // 20 ticks per second.
            long sec = (long)elapsed.TotalSeconds;
            if (sec == lastRecordSec) return;
            lastRecordSec = sec;
            // Elapsed 1 h 2 min 5.7 s shows as 1:02:05 under the caption; hours come from
            // TotalHours, so 26 hours shows 26 rather than wrapping.
            slot.Label.Text = $"録音中{Environment.NewLine}{(int)elapsed.TotalHours}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
        }

        // ON の状態をボタンの塗りで示す。
        private static void SetActiveLook(Slot slot, bool active, Look look)
        {
            // All three stay null when inactive, which clears the fill and border and restores
            // default text colours below.
            Brush? fill = null;
            Brush? border = null;
            Brush? onAccent = null;
            if (active)
            {
                switch (look)
                {
                    case Look.Mute: // ミュートボタンと同じ色
                        // A theme colour that is absent leaves the matching brush null, so the
                        // mute look can end up with only a border or only a fill.
                        if (AppTheme.Color("MuteCheckedBottomColor") is { } muteFill)
                            fill = new SolidColorBrush(muteFill);
                        if (AppTheme.Color("MuteCheckedBorderColor") is { } muteBorder)
                            border = new SolidColorBrush(muteBorder);
                        break;
                    case Look.Accent: // アプリの強調と同じ
                        fill = AppTheme.Brush("AccentFillColorDefaultBrush");
                        onAccent = AppTheme.Brush("TextOnAccentFillColorPrimaryBrush");
                        break;
                    case Look.Red: // 録音の赤
                        fill = ThemeBrushes.RecordingFill;
                        onAccent = ThemeBrushes.OnRecordingForeground;
                        break;
                }
            }
            slot.Face.Background = fill;
            // Mute is the only look with its own border colour; Accent and Red reuse the fill so
            // the outline blends in.
            slot.Face.BorderBrush = border ?? fill; // 枠の色が無ければ塗りと同じ
            // The countdown arc follows the text colour on the fill, and gets null when inactive
            // or for the mute look.
            slot.Countdown?.SetStrokeBrush(onAccent); // 秒を刻む弧も、塗りの上の字と同じ色を使う

            // 塗りの上では字の色も合わせる。
            if (onAccent != null)
            {
                slot.Label.Foreground = onAccent;
                if (slot.Glyph != null) slot.Glyph.Foreground = onAccent;
            }
            else
            {
                // ClearValue returns the label and glyph to their style or inherited colours
                // rather than pinning a fixed brush.
                slot.Label.ClearValue(TextBlock.ForegroundProperty);
                slot.Glyph?.ClearValue(IconElement.ForegroundProperty);
            }
        }

        private void ApplyVisibility()
        {
            // Counts the visible tiles so the empty hint can appear when none are shown and the
            // member strip is off.
            int shown = 0;
            foreach (Slot slot in slots)
            {
                bool visible = IsShown(slot.Kind);
                slot.Button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                if (visible) shown++;
                // Clearing every cache makes the next RefreshState repaint tiles from scratch, so
                // a tile shown again never keeps stale text or colours.
                slot.LastActive = null;
                slot.LastEnabled = null;
                if (!visible)
                {
                    slot.SongLine?.SetText("");
                    slot.TitleLabel?.SetText("");
                }
                // Reset for visible slots too, so a tile that was hidden and then reshown still
                // receives its title on the next refresh.
                slot.LastSongSource = null; // 再び見えたときに曲名を貼り直させる
            }

            // 出していないボタンのカウントは止める。
            if (!setting.playIn5) CancelCountdown();

            memberStrip.Visibility = setting.memberList ? Visibility.Visible : Visibility.Collapsed;
            emptyHint.Visibility = shown == 0 && !setting.memberList ? Visibility.Visible : Visibility.Collapsed;

            // 見えるボタンが変わったので、並び方を決め直す。
            layoutColumns = layoutRows = 0;
            // ActualWidth and ActualHeight are 0 before the first layout pass, in which case
            // Relayout returns and SizeChanged takes over.
            Relayout(stage.ActualWidth, stage.ActualHeight);
            RefreshState();
        }

        private void Relayout(double width, double height)
        {
            // A zero-sized stage would give zero-sized cells, so nothing is placed until a real
            // size arrives.
            if (width <= 0 || height <= 0) return; // まだ寸法が無いときは何もしない

            int shown = 0;
            foreach (Slot slot in slots)
                if (slot.Button.Visibility == Visibility.Visible) shown++;
            // With only the member strip on, it gets a quarter of the height capped at 120: a
            // 400-high stage gives min(100, 120) = 100.
            if (shown == 0)
            {
                if (setting.memberList) ApplyStripHeight(width, Math.Min(height * 0.25, 120));
                return;
            }

            // The chooser gets the tile count, the stage size, the gap and whether the strip is
            // on, and returns rows, columns, cell size and strip height together.
            QuickPanelLayout layout = QuickControlPanelLayout.Choose(shown, width, height, Gap, setting.memberList);
            int columns = layout.Columns;
            int rows = layout.Rows;

            if (setting.memberList)
                ApplyStripHeight(width, layout.StripHeight);

            // 段と桁が変わったときだけ並び直す。
            if (columns != layoutColumns || rows != layoutRows)
            {
                layoutColumns = columns;
                layoutRows = rows;

                buttonGrid.ColumnDefinitions.Clear();
                buttonGrid.RowDefinitions.Clear();
                buttonGrid.ColumnSpacing = Gap;
                buttonGrid.RowSpacing = Gap;
                for (int c = 0; c < columns; c++)
                    buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                for (int r = 0; r < rows; r++)
                    buttonGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                int placed = 0;
                foreach (Slot slot in slots)
                {
                    if (slot.Button.Visibility != Visibility.Visible) continue;
                    // Row-major placement: with 5 visible tiles and 3 columns, they land at (0,0),
                    // (1,0), (2,0), then (0,1) and (1,1).
                    Grid.SetColumn(slot.Button, placed % columns);
                    Grid.SetRow(slot.Button, placed / columns);
                    placed++;
                }
            }

            // セルの短い辺を基準に、アイコンと字の大きさを決める。
            double tile = Math.Min(layout.CellWidth, layout.CellHeight);
            double icon = Math.Clamp(tile * 0.42, 16, 240);
            double labelSize = Math.Clamp(tile * 0.12, 11, 56);
            double songSize = Math.Max(10, labelSize * 0.8);
            foreach (Slot slot in slots)
            {
                slot.IconHost.Width = icon;
                slot.IconHost.Height = icon;
                if (slot.Glyph != null) slot.Glyph.FontSize = icon * 0.9;
                slot.Countdown?.SetSize(icon);
                slot.Label.FontSize = labelSize;
                slot.Label.Margin = new Thickness(0, labelSize * 0.35, 0, 0);
                // Twelve pixels less than the cell leaves room for the card padding and border so
                // the ellipsis appears inside the tile.
                slot.Label.MaxWidth = Math.Max(0, layout.CellWidth - 12);
                if (slot.TitleLabel != null)
                {
                    slot.TitleLabel.SetFontSize(labelSize);
                    slot.TitleLabel.Margin = new Thickness(4, labelSize * 0.35, 4, 0);
                }
                if (slot.SongLine != null)
                {
                    slot.SongLine.SetFontSize(songSize);
                    // 曲名の行がアイコンや見出しと重ならないよう、足りない分だけスタックを持ち上げる。
                    double cell = layout.CellHeight - 10;
                    double used = icon + labelSize * 0.35 + labelSize * 1.4;
                    double spare = (cell - used) / 2.0;
                    double allowance = Math.Max(0, slot.SongLine!.Height + 2 - spare);
                    // The stack is vertically centred, so a bottom margin of twice the allowance
                    // lifts its centre by exactly the allowance.
                    slot.Stack.Margin = new Thickness(0, 0, 0, allowance * 2);
                }
            }
        }

        // 帯はMinStripHeightより低くしない。
        private void ApplyStripHeight(double width, double height)
        {
            // Keeps the strip at least MinStripHeight even when the chooser or the quarter-height
            // rule asks for less.
            double h = Math.Max(MinStripHeight, height);
            // Height is NaN until first set; the 0.5 tolerance skips rewrites for sub-pixel
            // differences between calls.
            if (double.IsNaN(memberStrip.Height) || Math.Abs(memberStrip.Height - h) > 0.5)
                memberStrip.Height = h; // 変わったときだけ高さを貼る。
            // Subtracting 16 matches the strip's 8-pixel left and right margins, so the size given
            // to its content fits inside them.
            memberStrip.SetSize(Math.Max(0, width - 16), h);
        }
    }
}
