/*
 * Builds and runs a window that edits a world's settings, pushing each change through the supplied
 * save callback as it happens instead of waiting for an OK button. Every control is read back into
 * one WorldSettingsDraft by TryReadDraft, and CommitNow sends that draft only when it differs from
 * the last one sent. Checkboxes and combo boxes commit at once, while text boxes and sliders
 * restart a single one-shot timer so that a burst of edits ends in one save. The suppressChanges
 * flag silences these handlers while the code itself fills or rewrites controls, for example when
 * RefreshFrom applies values confirmed by the server. A YouTube section adds the world's stream
 * source and a sign-in that is stored only on this PC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace PribeZa
{
    /// <summary>
    /// ワールド設定の窓。
    ///
    /// - 変更はすぐワールドへ反映して自動で保存する（保存ボタンは置かない）。名前はキーを打つたびに保存すると
    ///   途中経過のたびに保管庫へ履歴を積むので、打ち終わって少し経ってから 1 回にまとめて反映する
    /// - 「開いたときに戻す」で、開いたときの値をまとめて入れ直して保存する
    /// </summary>
    internal sealed class WorldSettingsWindow : Window
    {
        /// <summary>
        /// The resolved canvas size the quality and canvas lists are built from; only the
        /// constructor and RefreshFrom change it, so a canvas picked in the dialog takes effect
        /// here only once the server's settings come back.
        /// </summary>
        private WorldCanvasSize canvas;
        /// <summary>
        /// Short-side pixel sizes offered for the current canvas, in the same order as the items of
        /// resolutionBox, so QualityIndex results can be used directly as a SelectedIndex.
        /// </summary>
        private int[] qualityChoices;
        private readonly Microsoft.UI.Xaml.Controls.ComboBox canvasBox;
        /// <summary>
        /// Called with the new canvas and whether content should be fitted into it; when null the
        /// canvas box stays disabled.
        /// </summary>
        private readonly Func<WorldCanvasSize, bool, Task> changeCanvas;
        private readonly Microsoft.UI.Xaml.Controls.TextBox nameBox;
        private readonly Microsoft.UI.Xaml.Controls.ComboBox backgroundBox;
        private readonly Microsoft.UI.Xaml.Controls.ComboBox resolutionBox;
        private readonly Microsoft.UI.Xaml.Controls.ComboBox fpsBox;
        private readonly Microsoft.UI.Xaml.Controls.CheckBox ownerMoveAll;
        private readonly Microsoft.UI.Xaml.Controls.CheckBox membersMoveAll;
        private readonly Microsoft.UI.Xaml.Controls.CheckBox keyboardWalk;
        private readonly NumberBox avatarHeightBox;
        private readonly Microsoft.UI.Xaml.Controls.CheckBox allowViewZoom;
        private readonly Microsoft.UI.Xaml.Controls.CheckBox spoutReflectViewZoom;
        private readonly Microsoft.UI.Xaml.Controls.TextBlock outsideStageNote;
        private readonly Microsoft.UI.Xaml.Controls.Button moveIntoStageButton;
        /// <summary>
        /// Moves objects lying outside the stage back inside and returns how many are still
        /// outside, which then refreshes the note.
        /// </summary>
        private readonly Func<int> moveIntoStage;
        private readonly Microsoft.UI.Xaml.Controls.ComboBox backgroundViewModeBox;
        private readonly Microsoft.UI.Xaml.Controls.Slider backgroundParallaxSlider;
        private readonly Microsoft.UI.Xaml.Controls.TextBlock backgroundParallaxLabel;
        private readonly Microsoft.UI.Xaml.Controls.Slider backgroundZoomSlider;
        private readonly Microsoft.UI.Xaml.Controls.TextBlock backgroundZoomLabel;
        /// <summary>
        /// Whether this user may edit; when false, every commit path returns early and the form's
        /// controls are disabled.
        /// </summary>
        private readonly bool canEdit;
        private readonly Microsoft.UI.Xaml.Controls.TextBlock status;
        private readonly Microsoft.UI.Xaml.Controls.Button closeButton;
        private readonly Microsoft.UI.Xaml.Controls.Button revertButton;
        /// <summary>
        /// Receives each changed draft; a throw is reported in the status text and clears
        /// lastCommitted so the same value can be sent again.
        /// </summary>
        private readonly Func<WorldSettingsDraft, Task> save;
        /// <summary>
        /// Optional live preview used while a slider is still moving, before the delayed save.
        /// </summary>
        private readonly Action<WorldSettingsDraft> preview;
        /// <summary>
        /// Kept index-aligned with backgroundBox.Items: both lists are only ever appended to
        /// together, so a list index is also the combo box index.
        /// </summary>
        private readonly List<WorldBackgroundChoice> backgroundChoices;
        /// <summary>
        /// Wait after the last slider movement before saving.
        /// </summary>
        private const int SliderCommitDelayMs = 400;
        /// <summary>
        /// Wait after the last keystroke in the name or YouTube source box before saving.
        /// </summary>
        private const int NameCommitDelayMs = 800;
        /// <summary>
        /// One-shot timer shared by every delayed commit; restarting it is what merges a burst of
        /// edits into one save.
        /// </summary>
        private readonly DispatcherQueueTimer commitTimer;
        /// <summary>
        /// True while code is writing into controls, so their change events do not count as user
        /// edits and start saves.
        /// </summary>
        private bool suppressChanges;
        // 開いたときに戻す値
        private WorldSettingsDraft initialDraft;
        // 直近に保存依頼した値（同じ値を何度も保存しない）
        private WorldSettingsDraft lastCommitted;
        /// <summary>
        /// Set while a delayed commit is waiting on the timer; RefreshFrom then leaves the controls
        /// alone and losing focus or closing commits at once.
        /// </summary>
        private bool commitPending;

        // 読む配信（watch?v=・youtu.be・/live/・/@ハンドル・/channel/）と、オーナーの PC での YouTube ログイン。
        // ログインだけ PC ごとの設定（ワールドには保存しない）
        private Microsoft.UI.Xaml.Controls.TextBox   youTubeSourceBox;
        /// <summary>
        /// Shows how the text typed into the source box will be read, updated on every keystroke.
        /// </summary>
        private Microsoft.UI.Xaml.Controls.TextBlock youTubeSourceHint;
        private Microsoft.UI.Xaml.Controls.CheckBox  youTubeUseLogin;
        private Microsoft.UI.Xaml.Controls.TextBlock youTubeLoginState;
        private Microsoft.UI.Xaml.Controls.Button    youTubeLoginButton;
        private Microsoft.UI.Xaml.Controls.Button    youTubeLogoutButton;
        /// <summary>
        /// The open sign-in window, if any; kept so a second click brings it forward instead of
        /// opening another.
        /// </summary>
        private YouTubeLoginWindow                   youTubeLoginWindow;

        /// <summary>
        /// Takes the current world state, the background list and callbacks for save, preview,
        /// canvas change and moving objects into the stage; the optional ones may be null and their
        /// controls are then hidden or disabled.
        /// </summary>
        public WorldSettingsWindow(string worldName, string worldOwnerId, string worldOwnerName, string worldOwnerAvatar,
            WorldBackgroundState background, WorldSettingsState settings, IReadOnlyList<CloudApiClient.WorldBackgroundInfo> backgrounds,
            bool canEdit, Action openWorldLibrary, Action openImageList, Action<Action<WorldBackgroundChoice>> openBackgroundPicker,
            Func<WorldSettingsDraft, Task> save, int objectsOutsideStage = 0, Func<int> moveIntoStage = null,
            Action<WorldSettingsDraft> preview = null, Func<WorldCanvasSize, bool, Task> changeCanvas = null)
        {
            // Stays true for the whole build so no handler saves while initial values are put in;
            // it is cleared only after the starting draft is recorded at the end.
            suppressChanges = true;
            this.save = save;
            this.changeCanvas = changeCanvas;
            this.preview = preview;
            this.moveIntoStage = moveIntoStage;
            this.canEdit = canEdit;
            // Read-only users get the same window titled as details rather than settings.
            Title = canEdit ? "ワールド設定" : "ワールド詳細";

            // The name is limited to 64 characters; TryReadDraft also rejects one that is blank
            // after trimming.
            nameBox = new Microsoft.UI.Xaml.Controls.TextBox { Text = worldName, MaxLength = 64 };
            #pragma warning disable CWT003
            backgroundBox = new Microsoft.UI.Xaml.Controls.ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            #pragma warning restore CWT003
            // A copy is taken so the current background can be added, and so SetBackgroundChoice
            // can later append picked ones.
            var choices = WorldBackgroundChoices.Create(backgrounds).ToList();
            // When the world shows an image that matches no offered image by both BackgroundId and
            // AssetReference, it is appended so the box can still display and keep it.
            if (background.Mode == WorldBackgroundMode.Image && choices.All(x =>
                x.Mode != WorldBackgroundMode.Image || x.BackgroundId != background.BackgroundId || x.AssetReference != background.AssetReference))
            {
                choices.Add(new WorldBackgroundChoice(background.DisplayName, WorldBackgroundMode.Image, default, background.AssetKey, background.BackgroundId, background.AssetReference));
            }
            foreach (var choice in choices)
            {
                backgroundBox.Items.Add(new BackgroundItem(choice));
            }
            backgroundChoices = choices;
            // Because a missing image was just appended, an image background always finds its
            // entry; a colour not in the list falls back to the first entry.
            backgroundBox.SelectedIndex = FindBackgroundIndex(choices, background);

            canvas = settings.Canvas.Resolved;
            qualityChoices = WorldCanvasRules.QualityChoices(canvas);
            #pragma warning disable CWT003
            resolutionBox = new Microsoft.UI.Xaml.Controls.ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            #pragma warning restore CWT003
            // The short side is matched to the nearest offered size by QualityIndex, so a stored
            // value that is not offered still selects something.
            FillQualityChoices(settings.OutputShortSide);
            #pragma warning disable CWT003
            // Editable only when the user may edit and a canvas-change callback was given.
            canvasBox = new Microsoft.UI.Xaml.Controls.ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = canEdit && changeCanvas != null };
            #pragma warning restore CWT003
            FillCanvasChoices();
            #pragma warning disable CWT003
            fpsBox = new Microsoft.UI.Xaml.Controls.ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            #pragma warning restore CWT003
            foreach (int fps in WorldSettingsRules.SupportedSyncFps)
            {
                fpsBox.Items.Add(WorldSettingsRules.SyncFpsLabel(fps));
            }
            // An FPS value not in SupportedSyncFps gives IndexOf -1, which Math.Max turns into the
            // first entry.
            fpsBox.SelectedIndex = Math.Max(0, Array.IndexOf(WorldSettingsRules.SupportedSyncFps, settings.SyncFps));

            ownerMoveAll = new Microsoft.UI.Xaml.Controls.CheckBox { Content = "オーナーは全員のアバターを移動できる", IsChecked = settings.OwnerCanMoveAllAvatars };
            membersMoveAll = new Microsoft.UI.Xaml.Controls.CheckBox { Content = "メンバーは全員のアバターを移動できる", IsChecked = settings.MembersCanMoveAllAvatars };
            keyboardWalk = new Microsoft.UI.Xaml.Controls.CheckBox { Content = "W・A・S・D キーで自分のアバターを歩かせる (Shift で走る・Space で跳ぶ)", IsChecked = settings.KeyboardWalk };
            // The 64 to 1080 range here matches the check and message in TryReadDraft; typed
            // values outside it are rejected there.
            avatarHeightBox = new NumberBox
            {
                Value = settings.AvatarInitialHeight, Minimum = 64, Maximum = 1080, SmallChange = 16,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            };

            // Normalize is applied here as well as in ReadViewSettings, so the starting values and
            // the values read back are shaped the same way and compare equal when nothing changed.
            var view = WorldViewSettings.Of(settings).Normalize();
            allowViewZoom = new Microsoft.UI.Xaml.Controls.CheckBox { Content = "表示の拡大・スクロールを許可する", IsChecked = view.AllowZoom };
            // Both Checked and Unchecked are needed, since each event fires for only one
            // direction; enabling the dependent controls happens before the commit.
            allowViewZoom.Checked += (_, _) => { UpdateViewControls(); CommitNow(); };
            allowViewZoom.Unchecked += (_, _) => { UpdateViewControls(); CommitNow(); };
            spoutReflectViewZoom = new Microsoft.UI.Xaml.Controls.CheckBox
            {
                Content = "この PC の Spout 出力にも拡大・縮小を反映する",
                IsChecked = AppSetting.Instance.worldClientSetting.spoutReflectViewZoom,
            };
            // This setting belongs to the PC rather than the world, so it is saved straight to
            // AppSetting and never goes into the draft.
            spoutReflectViewZoom.Checked += (_, _) => SetSpoutReflect(true);
            spoutReflectViewZoom.Unchecked += (_, _) => SetSpoutReflect(false);

            #pragma warning disable CWT003
            backgroundViewModeBox = new Microsoft.UI.Xaml.Controls.ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            #pragma warning restore CWT003
            backgroundViewModeBox.Items.Add("舞台と一緒にスクロールする");
            backgroundViewModeBox.Items.Add("固定する（窓の中で動かさない）");
            // Index 1 means Fixed and 0 means Scroll; ReadViewSettings and UpdateViewControls rely
            // on the same mapping.
            backgroundViewModeBox.SelectedIndex = view.BackgroundMode == WorldBackgroundViewMode.Fixed ? 1 : 0;
            backgroundViewModeBox.SelectionChanged += (_, _) => { UpdateViewControls(); CommitNow(); };

            #pragma warning disable CWT003
            // The slider works in percent, so -200 to 300 covers factors from -2.0 to 3.0.
            backgroundParallaxSlider = new Microsoft.UI.Xaml.Controls.Slider
            {
                Minimum = -200,
                Maximum = 300,
                StepFrequency = 5, SmallChange = 5, HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            #pragma warning restore CWT003
            // Stored as a factor and shown as a percent, e.g. 0.35 becomes 35; ReadViewSettings
            // divides by 100 to return it.
            backgroundParallaxSlider.Value = Math.Round(view.BackgroundParallax * 100);
            backgroundParallaxLabel = UiStyles.Apply(new Microsoft.UI.Xaml.Controls.TextBlock(), TextRole.Caption);
            // Slider changes only preview at first and save after a pause, so dragging does not
            // send one save per step.
            backgroundParallaxSlider.ValueChanged += (_, _) => { UpdateViewLabels(); PreviewThenCommitLater(SliderCommitDelayMs); };

            #pragma warning disable CWT003
            backgroundZoomSlider = new Microsoft.UI.Xaml.Controls.Slider
            {
                Minimum = 0, Maximum = 100, StepFrequency = 0.1, SmallChange = 1,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            #pragma warning restore CWT003
            // The zoom slider works on its own 0 to 100 scale, converted both ways by
            // WorldViewSettings.
            backgroundZoomSlider.Value = WorldViewSettings.BackgroundZoomToSlider(view.BackgroundZoom);
            backgroundZoomLabel = UiStyles.Apply(new Microsoft.UI.Xaml.Controls.TextBlock(), TextRole.Caption);
            backgroundZoomSlider.ValueChanged += (_, _) => { UpdateViewLabels(); PreviewThenCommitLater(SliderCommitDelayMs); };

            // These two buttons sit outside the form, so the loop that disables the form leaves
            // them alone: the image list stays usable for everyone and only the world choice
            // follows canEdit.
            var backgroundButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { new Microsoft.UI.Xaml.Controls.Button { Content = "ワールド選択...", IsEnabled = canEdit },
                             new Microsoft.UI.Xaml.Controls.Button { Content = "画像一覧..." } } };
            ((Microsoft.UI.Xaml.Controls.Button)backgroundButtons.Children[0]).Click += (_, _) => openWorldLibrary();
            ((Microsoft.UI.Xaml.Controls.Button)backgroundButtons.Children[1]).Click += (_, _) => openImageList();
            var backgroundPicker = new Microsoft.UI.Xaml.Controls.Button { Content = "サムネイルから背景を選ぶ...", IsEnabled = canEdit };
            // The picker gets SetBackgroundChoice as its callback, so a chosen background is
            // selected in the box and that selection change commits.
            backgroundPicker.Click += (_, _) => openBackgroundPicker(SetBackgroundChoice);
            var owner = new Microsoft.UI.Xaml.Controls.PersonPicture { Width = 40, Height = 40 };
            // If the avatar cannot be loaded, the callback replaces it with the preset picture for
            // the owner id.
            owner.ProfilePicture = CloudAvatar.Build(worldOwnerAvatar ?? "", worldOwnerId, () => owner.ProfilePicture = CloudAvatar.Preset(worldOwnerId));
            var ownerPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { owner, new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = {
                    UiStyles.Text("ワールドオーナー", TextRole.Caption),
                    new Microsoft.UI.Xaml.Controls.TextBlock { Text = string.IsNullOrWhiteSpace(worldOwnerName) ? "不明" : worldOwnerName, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold } } } } };

            var form = new StackPanel { Spacing = 8 };
            form.Children.Add(ownerPanel);
            AddField(form, "ワールド名", nameBox);
            AddField(form, "ワールド背景", backgroundBox);
            form.Children.Add(backgroundPicker);
            AddField(form, "画面の形", canvasBox);
            form.Children.Add(UiStyles.Text("変えるときに、画像とアイテムを新しい画面に収めるか、位置をそのままにするかを選べます。元の形も残したいときはワールドの一覧の「形を変えてコピー」を使います。", TextRole.Caption));
            AddField(form, "出力解像度", resolutionBox);
            AddField(form, "同期FPS", fpsBox);
            form.Children.Add(UiStyles.WithRole(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "アバター移動の可否", Margin = new Thickness(0, 8, 0, 0) }, TextRole.SectionHeader));
            form.Children.Add(ownerMoveAll);
            form.Children.Add(membersMoveAll);
            form.Children.Add(keyboardWalk);
            AddField(form, "アバター初期サイズ（高さ px）", avatarHeightBox);
            form.Children.Add(UiStyles.WithRole(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "表示の拡大・スクロール", Margin = new Thickness(0, 8, 0, 0) }, TextRole.SectionHeader));
            form.Children.Add(allowViewZoom);
            form.Children.Add(UiStyles.WithRole(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "Ctrl＋ホイールで拡大・縮小、中ボタンのドラッグでスクロール、Ctrl+0 で元に戻します。拡大はそれぞれの手元の表示だけで、ふだんは Spout やスクリーンショットは拡大されません。" }, TextRole.Caption));
            form.Children.Add(spoutReflectViewZoom);
            form.Children.Add(UiStyles.WithRole(new Microsoft.UI.Xaml.Controls.TextBlock { Text = "オンにすると、この PC から送る Spout とスクリーンショットも、手元で拡大・縮小・スクロールした見え方になります。この PC だけの設定です。" }, TextRole.Caption));
            AddField(form, "拡大したときの背景", backgroundViewModeBox);
            AddField(form, "背景の追従率", backgroundParallaxSlider);
            form.Children.Add(backgroundParallaxLabel);
            AddField(form, "背景の倍率", backgroundZoomSlider);
            form.Children.Add(backgroundZoomLabel);
            outsideStageNote = UiStyles.Apply(new Microsoft.UI.Xaml.Controls.TextBlock { TextWrapping = TextWrapping.Wrap }, TextRole.Caption);
            moveIntoStageButton = new Microsoft.UI.Xaml.Controls.Button { Content = "枠内に戻す" };
            moveIntoStageButton.Click += (_, _) => MoveIntoStageClicked();
            form.Children.Add(outsideStageNote);
            form.Children.Add(moveIntoStageButton);
            // Built before the loop below so its controls that are direct children of the form are
            // disabled along with the rest for read-only users.
            AddYouTubeSection(form, settings.YouTube);
            // 権限の無い操作は入力欄ごと操作不能にする
            foreach (var item in form.Children.OfType<Microsoft.UI.Xaml.Controls.Control>()) item.IsEnabled = canEdit;
            // Turned back on after the loop because the setting only affects what this PC sends,
            // so read-only users may change it too.
            spoutReflectViewZoom.IsEnabled = true; // Spout は自分の PC からの送信
            UpdateOutsideStageNote(objectsOutsideStage);
            // Runs after the loop so the view controls get their enabling from the zoom checkbox
            // and background mode, not just from canEdit.
            UpdateViewControls();

            #pragma warning disable CWT003
            status = UiStyles.WithRole(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = canEdit
                    ? "変更はすぐにワールドへ反映され、自動で保存されます。"
                    : "このワールドはルームオーナーが選択しています。変更できるのはワールドオーナーだけです。",
                TextWrapping = TextWrapping.Wrap,
            }, TextRole.Caption);
            #pragma warning restore CWT003

            #pragma warning disable CWT003
            // Hidden entirely for read-only users, since there is nothing they could revert.
            revertButton = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = "開いたときに戻す",
                IsEnabled = canEdit,
                Visibility = canEdit ? Visibility.Visible : Visibility.Collapsed,
            };
            #pragma warning restore CWT003
            revertButton.Click += (_, _) => RevertToInitial();
            #pragma warning disable CWT003
            closeButton = new Microsoft.UI.Xaml.Controls.Button { Content = "閉じる", Padding = new Thickness(24, 8, 24, 8) };
            #pragma warning restore CWT003
            closeButton.Click += (_, _) => Close();
            var footer = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { revertButton, closeButton },
            };

            var root = new StackPanel { Padding = UiStyles.WindowPadding, Spacing = 12, Children = { backgroundButtons, form, status, footer } };
            var scroll = new Microsoft.UI.Xaml.Controls.ScrollViewer { Content = root, VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto };
            Content = scroll;
            // Gets the AppWindow for this window's native handle, used for sizing and to keep it
            // out of the task switcher.
            var appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(this)));
            WindowDpi.ResizeDips(appWindow, 590, 840);
            appWindow.IsShownInSwitchers = false;
            WindowGroup.Register(this);

            // Created after the controls, on this window's dispatcher queue, so Tick and the
            // commit it triggers run on the UI thread.
            commitTimer = DispatcherQueue.CreateTimer();
            commitTimer.IsRepeating = false;
            commitTimer.Tick += (_, _) => CommitNow();
            // Typing only restarts the timer; the name is saved 800 ms after the last key, or
            // sooner if the box loses focus.
            nameBox.TextChanged += (_, _) => { if (!suppressChanges) ScheduleCommit(NameCommitDelayMs); };
            nameBox.LostFocus += (_, _) => { if (commitPending) CommitNow(); };
            // These handlers are wired only now, after all starting values are set, so filling the
            // controls does not start saves.
            backgroundBox.SelectionChanged += (_, _) => CommitNow();
            resolutionBox.SelectionChanged += (_, _) => CommitNow();
            // The handler is async void, so errors are caught here; on failure the message is
            // shown and the box goes back to the canvas currently in use.
            canvasBox.SelectionChanged += async (_, _) =>
            {
                try
                {
                    await OnCanvasSelectedAsync();
                }
                catch (Exception ex)
                {
                    AppLog.Warn("World", "canvas change failed: " + ex.GetType().Name + ": " + ex.Message);
                    status.Text = "画面の形を変えられませんでした: " + ex.Message;
                    SelectCurrentCanvas();
                }
            };
            fpsBox.SelectionChanged += (_, _) => CommitNow();
            ownerMoveAll.Checked += (_, _) => CommitNow();
            ownerMoveAll.Unchecked += (_, _) => CommitNow();
            membersMoveAll.Checked += (_, _) => CommitNow();
            membersMoveAll.Unchecked += (_, _) => CommitNow();
            keyboardWalk.Checked += (_, _) => CommitNow();
            keyboardWalk.Unchecked += (_, _) => CommitNow();
            avatarHeightBox.ValueChanged += (_, _) => CommitNow();
            // Closing the window sends any edit still waiting on the timer instead of losing it.
            WindowEventHooks.AddClosed(this, (_, _) => { if (commitPending) CommitNow(); });

            // The starting values become both the revert target and the last value sent, so an
            // unchanged form never triggers a save; if the form cannot be read both are null.
            var draft = TryReadDraft(out _);
            initialDraft = draft;
            lastCommitted = draft;
            suppressChanges = false;
        }

        /// <summary>
        /// スライダーを動かす間は見た目だけ先に反映し、止まって少し経ってから 1 回だけ保存する
        /// </summary>
        private void PreviewThenCommitLater(int delayMs)
        {
            // Read-only users and programmatic changes neither preview nor save.
            if (suppressChanges || !canEdit) return;
            // The preview runs only when the form reads as a valid draft; an exception from it is
            // logged and does not stop the delayed save.
            if (preview != null && TryReadDraft(out _) is { } draft)
            {
                try { preview(draft); } catch (Exception ex) { AppLog.Warn("World", "settings preview failed", ex); }
            }
            ScheduleCommit(delayMs);
        }

        /// <summary>
        /// Restarting the timer pushes the save back on every call, e.g. keys 300 ms apart with an
        /// 800 ms delay save once, 800 ms after the last key.
        /// </summary>
        private void ScheduleCommit(int delayMs)
        {
            if (suppressChanges || !canEdit) return;
            commitPending = true;
            commitTimer.Stop();
            commitTimer.Interval = TimeSpan.FromMilliseconds(delayMs);
            commitTimer.Start();
        }

        /// <summary>
        /// async void so it can be used directly by event handlers; its exceptions are caught
        /// inside.
        /// </summary>
        private async void CommitNow()
        {
            if (suppressChanges || !canEdit) return;
            // Stops any pending delayed commit, since this call sends the current state, which
            // covers that edit too.
            commitTimer.Stop();
            commitPending = false;
            var draft = TryReadDraft(out var problem);
            if (draft == null)
            {
                // An invalid form shows the problem and saves nothing; lastCommitted is untouched
                // so the next valid state is compared against the last sent one.
                status.Text = problem ?? "設定項目を選択してください。";
                return;
            }
            // Record equality against the last draft sent skips duplicates, e.g. toggling a
            // checkbox off and back on before another change.
            if (draft == lastCommitted) return;
            // Recorded before awaiting so another commit with the same values while this save is
            // in flight is skipped.
            lastCommitted = draft;
            try
            {
                await save(draft);
                status.Text = "変更はすぐにワールドへ反映され、自動で保存されます。";
            }
            catch (Exception ex)
            {
                AppLog.Warn("World", "settings apply failed", ex);
                status.Text = "反映できませんでした: " + ex.Message;
                // Cleared after a failed save so sending the same values again is not treated as a
                // duplicate.
                lastCommitted = null;
            }
        }

        /// <summary>
        /// Writes the values from when the window opened back into the controls with events
        /// silenced, then sends them in one commit; the canvas is not part of the draft, so it is
        /// not reverted.
        /// </summary>
        private void RevertToInitial()
        {
            if (initialDraft == null) return;
            ShowDraft(initialDraft);
            CommitNow();
        }

        /// <summary>
        /// Rebuilds the canvas list from the presets, adding the current canvas as an extra entry
        /// when it matches no preset, and selects it; the previous suppress state is restored
        /// afterwards.
        /// </summary>
        private void FillCanvasChoices()
        {
            bool wasSuppressed = suppressChanges;
            suppressChanges = true;
            try
            {
                canvasBox.Items.Clear();
                foreach (var (size, label) in WorldCanvasRules.Presets)
                {
                    canvasBox.Items.Add(new CanvasItem(size, label));
                }
                if (WorldCanvasRules.Presets.All(x => x.Item1 != canvas))
                {
                    canvasBox.Items.Add(new CanvasItem(canvas, WorldCanvasRules.Label(canvas)));
                }
                SelectCurrentCanvas();
            }
            finally { suppressChanges = wasSuppressed; }
        }

        /// <summary>
        /// Selects the entry whose canvas equals the current one without starting a canvas change;
        /// used after a cancel or a failed change to show the canvas in use again.
        /// </summary>
        private void SelectCurrentCanvas()
        {
            bool wasSuppressed = suppressChanges;
            suppressChanges = true;
            try
            {
                for (int i = 0; i < canvasBox.Items.Count; i++)
                {
                    if (canvasBox.Items[i] is CanvasItem item && item.Canvas == canvas) canvasBox.SelectedIndex = i;
                }
            }
            finally { suppressChanges = wasSuppressed; }
        }

        /// <summary>
        /// Recomputes the quality choices for the current canvas and refills the resolution box,
        /// selecting the size nearest to shortSide while events are silenced.
        /// </summary>
        private void FillQualityChoices(int shortSide)
        {
            bool wasSuppressed = suppressChanges;
            suppressChanges = true;
            try
            {
                qualityChoices = WorldCanvasRules.QualityChoices(canvas);
                resolutionBox.Items.Clear();
                foreach (int side in qualityChoices)
                {
                    resolutionBox.Items.Add(new QualityItem(side, WorldCanvasRules.OutputSize(canvas, side)));
                }
                resolutionBox.SelectedIndex = QualityIndex(shortSide);
            }
            finally { suppressChanges = wasSuppressed; }
        }

        /// <summary>
        /// Returns early for programmatic selections, a missing callback or a pick of the canvas
        /// already in use, so only a real change by the user opens the dialog.
        /// </summary>
        private async Task OnCanvasSelectedAsync()
        {
            if (suppressChanges || changeCanvas == null || canvasBox.SelectedItem is not CanvasItem selected) return;
            if (selected.Canvas == canvas) return;
            var fitChoice = new Microsoft.UI.Xaml.Controls.RadioButton
            {
                Content = "画像とアイテムを新しい画面に収める (縦横同じ倍率で縮めて真ん中へ。文字の大きさも)",
                IsChecked = true,
                GroupName = "canvasFit",
            };
            var keepChoice = new Microsoft.UI.Xaml.Controls.RadioButton
            {
                Content = "位置はそのまま (はみ出した物は「枠内に戻す」で寄せられます)",
                GroupName = "canvasFit",
            };
            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = (this.Content as FrameworkElement)?.XamlRoot,
                Title = "画面の形を" + selected.Label + "に変えます",
                Content = new StackPanel { Spacing = 8, Children = { fitChoice, keepChoice,
                    UiStyles.Text("アバターは新しい画面の並びに置き直します。元に戻す (Ctrl+Z) で形も配置も戻せます。", TextRole.Caption) } },
                PrimaryButtonText = "変える",
                CloseButtonText = "キャンセル",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            };
            // Anything other than the primary button, including closing the dialog, leaves the
            // world unchanged and puts the selection back.
            if (await DialogHost.ShowAsync(dialog) != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            {
                SelectCurrentCanvas();
                return;
            }
            // The fit option is checked by default; the canvas field is updated later through
            // RefreshFrom when the new settings arrive.
            await changeCanvas(selected.Canvas, fitChoice.IsChecked == true);
        }

        /// <summary>
        /// ワールドのサーバーで確定した値を入れ直す。打ちかけの間は、ユーザーが打った分を壊さないよう上書きしない
        /// </summary>
        internal void RefreshFrom(WorldSettingsState settings)
        {
            // A changed canvas rebuilds both the canvas list and the resolution choices, because
            // the offered output sizes depend on the canvas.
            if (settings.Canvas.Resolved != canvas)
            {
                canvas = settings.Canvas.Resolved;
                FillCanvasChoices();
                FillQualityChoices(settings.OutputShortSide);
            }
            // Skipped while a delayed commit is waiting, since the controls then hold edits not
            // yet sent, and before the starting draft exists.
            if (commitPending || initialDraft == null) return;
            // Falls back to the starting draft when the form cannot be read, e.g. while the name
            // is blank.
            var current = TryReadDraft(out _) ?? initialDraft;
            // Name and background are not among the copied fields, so they keep whatever the
            // controls show now.
            var refreshed = current with
            {
                OutputWidth = settings.OutputWidth,
                OutputHeight = settings.OutputHeight,
                OutputShortSide = settings.OutputShortSide,
                SyncFps = settings.SyncFps,
                OwnerCanMoveAllAvatars = settings.OwnerCanMoveAllAvatars,
                MembersCanMoveAllAvatars = settings.MembersCanMoveAllAvatars,
                AvatarInitialHeight = settings.AvatarInitialHeight,
                View = WorldViewSettings.Of(settings).Normalize(),
                KeyboardWalk = settings.KeyboardWalk,
                YouTube = settings.YouTube,
            };
            // Nothing is written when the server values match the form, which avoids moving
            // controls under the user.
            if (refreshed == current) return;
            ShowDraft(refreshed);
            // Marking the server values as sent keeps CommitNow from echoing them straight back as
            // a save.
            lastCommitted = refreshed;
        }

        /// <summary>
        /// Puts a draft into the controls with events silenced; the flag is set back to false at
        /// the end rather than to its earlier value.
        /// </summary>
        private void ShowDraft(WorldSettingsDraft draft)
        {
            suppressChanges = true;
            try
            {
                // The name box is written only when the text differs, so its caret and selection
                // stay put when nothing changed.
                if (!string.Equals(nameBox.Text, draft.Name, StringComparison.Ordinal)) nameBox.Text = draft.Name;
                SetBackgroundChoice(draft.Background);
                resolutionBox.SelectedIndex = QualityIndex(draft.OutputShortSide);
                fpsBox.SelectedIndex = Math.Max(0, Array.IndexOf(WorldSettingsRules.SupportedSyncFps, draft.SyncFps));
                ownerMoveAll.IsChecked = draft.OwnerCanMoveAllAvatars;
                membersMoveAll.IsChecked = draft.MembersCanMoveAllAvatars;
                keyboardWalk.IsChecked = draft.KeyboardWalk;
                avatarHeightBox.Value = draft.AvatarInitialHeight;
                allowViewZoom.IsChecked = draft.View.AllowZoom;
                backgroundViewModeBox.SelectedIndex = draft.View.BackgroundMode == WorldBackgroundViewMode.Fixed ? 1 : 0;
                backgroundParallaxSlider.Value = Math.Round(draft.View.BackgroundParallax * 100);
                backgroundZoomSlider.Value = WorldViewSettings.BackgroundZoomToSlider(draft.View.BackgroundZoom);
                // A draft without YouTube settings leaves that section as it is.
                if (draft.YouTube != null) ShowYouTube(draft.YouTube);
                UpdateViewControls();
            }
            finally { suppressChanges = false; }
        }

        /// <summary>
        /// Validates in order name, selections, avatar height and returns null with a message at
        /// the first problem, otherwise a full draft.
        /// </summary>
        private WorldSettingsDraft TryReadDraft(out string problem)
        {
            problem = null;
            string name = nameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                problem = "ワールド名を入力してください。";
                return null;
            }
            if (backgroundBox.SelectedItem is not BackgroundItem item || resolutionBox.SelectedItem is not QualityItem quality || fpsBox.SelectedIndex < 0)
            {
                problem = "設定項目を選択してください。";
                return null;
            }
            // An empty NumberBox gives NaN, turned into -1 so it fails the range check; 100.6
            // rounds to 101.
            int avatarHeight = double.IsFinite(avatarHeightBox.Value) ? (int)Math.Round(avatarHeightBox.Value) : -1;
            if (!WorldSettingsRules.IsValidAvatarInitialHeight(avatarHeight))
            {
                problem = "アバター初期サイズは64～1080pxで指定してください。";
                return null;
            }
            // Output width and height are derived from the chosen short side through the legacy
            // resolution rule.
            var legacy = WorldCanvasRules.LegacyResolutionFor(quality.ShortSide);
            return new WorldSettingsDraft(name, item.Choice, legacy.Width, legacy.Height, WorldSettingsRules.SupportedSyncFps[fpsBox.SelectedIndex],
                ownerMoveAll.IsChecked == true, membersMoveAll.IsChecked == true, avatarHeight, ReadViewSettings(), quality.ShortSide,
                keyboardWalk.IsChecked == true, ReadYouTube());
        }

        /// <summary>
        /// Picks the offered size closest to shortSide; the strict comparison keeps the earlier
        /// entry on ties, e.g. choices 720 and 1080 with 900 give 720.
        /// </summary>
        private int QualityIndex(int shortSide)
        {
            int best = 0;
            for (int i = 1; i < qualityChoices.Length; i++)
            {
                if (Math.Abs(qualityChoices[i] - shortSide) < Math.Abs(qualityChoices[best] - shortSide)) best = i;
            }
            return best;
        }

        /// <summary>
        /// The note shows only when something is outside the stage, and the button also needs the
        /// callback; an empty text goes with a hidden note.
        /// </summary>
        private void UpdateOutsideStageNote(int count)
        {
            bool any = count > 0;
            outsideStageNote.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            moveIntoStageButton.Visibility = any && moveIntoStage != null ? Visibility.Visible : Visibility.Collapsed;
            moveIntoStageButton.IsEnabled = canEdit;
            outsideStageNote.Text = any
                ? $"舞台の外に置いた画像・アイテムが {count} 個あります。許可を OFF にしても位置はそのままで、"
                  + "配信には映りません。「枠内に戻す」で舞台の端へ寄せられます (ロック中の物は動かしません)。"
                : "";
        }

        private void MoveIntoStageClicked()
        {
            if (moveIntoStage == null) return;
            try
            {
                // The callback's return value is the number still outside, used to refresh or hide
                // the note.
                UpdateOutsideStageNote(moveIntoStage());
            }
            catch (Exception ex)
            {
                AppLog.Warn("World", "move into stage failed", ex);
                status.Text = "枠内に戻せませんでした: " + ex.Message;
            }
        }

        /// <summary>
        /// Writes the per-PC setting and saves AppSetting only when the value really changes; a
        /// save failure is logged without telling the user.
        /// </summary>
        private static void SetSpoutReflect(bool enabled)
        {
            try
            {
                var clientSetting = AppSetting.Instance.worldClientSetting;
                if (clientSetting.spoutReflectViewZoom == enabled) return;
                clientSetting.spoutReflectViewZoom = enabled;
                AppSetting.Instance.Save();
            }
            catch (Exception ex)
            {
                AppLog.Warn("World", "spout reflect setting save failed", ex);
            }
        }

        /// <summary>
        /// Zoom-related controls need edit rights and zoom allowed; parallax additionally needs
        /// Scroll mode, since a fixed background does not follow the stage.
        /// </summary>
        private void UpdateViewControls()
        {
            bool zoomAllowed = canEdit && allowViewZoom.IsChecked == true;
            bool scrolls = backgroundViewModeBox.SelectedIndex != 1;
            backgroundViewModeBox.IsEnabled = zoomAllowed;
            backgroundParallaxSlider.IsEnabled = zoomAllowed && scrolls;
            backgroundZoomSlider.IsEnabled = zoomAllowed;
            UpdateViewLabels();
        }

        private void UpdateViewLabels()
        {
            // Guards calls made before both labels are created.
            if (backgroundParallaxLabel == null || backgroundZoomLabel == null) return;
            double parallax = backgroundParallaxSlider.Value;
            // Values within 0.5 of 100 or 0 get their own wording; otherwise the sign and size
            // choose the text, e.g. -50 reads as moving the opposite way and 150 as faster than
            // the stage.
            backgroundParallaxLabel.Text = Math.Abs(parallax - 100) < 0.5 ? "100%（舞台と一緒に動く）"
                : Math.Abs(parallax) < 0.5 ? "0%（止まったまま）"
                : parallax < 0 ? $"{parallax:0}%（舞台と逆向きに動く）"
                : parallax > 100 ? $"{parallax:0}%（舞台より速く動く）"
                : $"{parallax:0}%（舞台より遅く動く）";
            double zoom = WorldViewSettings.SliderToBackgroundZoom(backgroundZoomSlider.Value);
            // Anything up to 1.001 counts as the original size, so a value just above 1 still
            // reads as 100%.
            backgroundZoomLabel.Text = zoom <= 1.001 ? "100%（元の大きさ）" : $"{zoom * 100:0}%（舞台の中心を基準に大きくする。配信にも反映されます）";
        }

        /// <summary>
        /// Rebuilds view settings from the controls, turning the percent slider back into a factor
        /// and the zoom slider into a zoom value, then normalizes them.
        /// </summary>
        private WorldViewSettings ReadViewSettings() =>
            new WorldViewSettings(allowViewZoom.IsChecked == true,
                backgroundViewModeBox.SelectedIndex == 1 ? WorldBackgroundViewMode.Fixed : WorldBackgroundViewMode.Scroll,
                backgroundParallaxSlider.Value / 100,
                WorldViewSettings.SliderToBackgroundZoom(backgroundZoomSlider.Value)).Normalize();

        /// <summary>
        /// Image choices match on BackgroundId and AssetReference, colour choices on Color; an
        /// unknown choice is appended to both lists so indexes stay aligned, then selected.
        /// </summary>
        private void SetBackgroundChoice(WorldBackgroundChoice choice)
        {
            int index = backgroundChoices.FindIndex(x => x.Mode == choice.Mode &&
                (choice.Mode == WorldBackgroundMode.Image
                    ? x.BackgroundId == choice.BackgroundId && x.AssetReference == choice.AssetReference
                    : x.Color == choice.Color));
            if (index < 0)
            {
                backgroundChoices.Add(choice);
                backgroundBox.Items.Add(new BackgroundItem(choice));
                index = backgroundChoices.Count - 1;
            }
            backgroundBox.SelectedIndex = index;
        }

        private static void AddField(StackPanel panel, string label, FrameworkElement control)
        {
            panel.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock { Text = label, Margin = new Thickness(0, 8, 0, 0), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            panel.Children.Add(control);
        }

        /// <summary>
        /// Same matching rule as SetBackgroundChoice, but against the world's background state;
        /// returns the first entry when nothing matches.
        /// </summary>
        private static int FindBackgroundIndex(IReadOnlyList<WorldBackgroundChoice> choices, WorldBackgroundState background)
        {
            for (int i = 0; i < choices.Count; i++)
            {
                var choice = choices[i];
                if (background.Mode == WorldBackgroundMode.Image && choice.Mode == WorldBackgroundMode.Image &&
                    choice.BackgroundId == background.BackgroundId && choice.AssetReference == background.AssetReference) return i;
                if (background.Mode == WorldBackgroundMode.Color && choice.Mode == WorldBackgroundMode.Color && choice.Color == background.Color) return i;
            }
            return 0;
        }

        /// <summary>YouTube の設定を入れる節（試験的実装）。読む配信の URL・ログインして読む・ログインの様子</summary>
        private void AddYouTubeSection(StackPanel form, WorldYouTubeSettings current)
        {
            form.Children.Add(UiStyles.WithRole(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "YouTube (試験的実装)", Margin = new Thickness(0, 8, 0, 0),
            }, TextRole.SectionHeader));
            // Header and placeholder describe the accepted source forms; the text is at most 512
            // characters and cleaned before saving.
            youTubeSourceBox = new Microsoft.UI.Xaml.Controls.TextBox
            {
                Header = "読む配信 (配信のページかチャンネルの URL)",
                PlaceholderText = "https://www.youtube.com/watch?v=… / https://www.youtube.com/@…",
                Text = current.Source,
                MaxLength = 512,
            };
            youTubeSourceHint = UiStyles.Apply(new Microsoft.UI.Xaml.Controls.TextBlock { TextWrapping = TextWrapping.Wrap }, TextRole.Caption);
            form.Children.Add(youTubeSourceBox);
            form.Children.Add(youTubeSourceHint);
            form.Children.Add(UiStyles.WithRole(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "ワールドの YouTube のアイテム (コメント一覧・高評価・登録者・コメントを降らせる) はみなこの配信を読みます。"
                     + "チャンネルを入れると、そのチャンネルの今の配信を読みます。",
                TextWrapping = TextWrapping.Wrap,
            }, TextRole.Caption));
            youTubeUseLogin = new Microsoft.UI.Xaml.Controls.CheckBox
            {
                Content = "オーナーの PC で YouTube にログインして読む", IsChecked = current.UseLogin,
            };
            form.Children.Add(youTubeUseLogin);
            form.Children.Add(UiStyles.WithRole(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "オンにすると、コメントを降らせる・高評価と登録者の数を、オーナーの PC がログインして読みます。"
                     + "メンバー限定の配信のコメントも降らせられ (降ったコメントは全員に見えます)、"
                     + "登録者はチャンネルを持つアカウントなら YouTube Studio と同じ 1 の位までの数になります。"
                     + "コメント一覧はログインせずに読むので、メンバー限定の配信では出ません。",
                TextWrapping = TextWrapping.Wrap,
            }, TextRole.Caption));
            youTubeLoginState = UiStyles.Apply(new Microsoft.UI.Xaml.Controls.TextBlock { TextWrapping = TextWrapping.Wrap }, TextRole.Caption);
            youTubeLoginButton = new Microsoft.UI.Xaml.Controls.Button { Content = "YouTube にログイン..." };
            youTubeLogoutButton = new Microsoft.UI.Xaml.Controls.Button { Content = "ログアウト" };
            youTubeLoginButton.Click += (_, _) => OpenYouTubeLogin();
            youTubeLogoutButton.Click += (_, _) => { youTubeLoginWindow?.Close(); YouTubeLogin.Instance.SignOut(); };
            form.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { youTubeLoginButton, youTubeLogoutButton } });
            form.Children.Add(youTubeLoginState);
            form.Children.Add(UiStyles.WithRole(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "ログインはこの PC の中だけに残します (ほかのメンバーへは送らず、ワールドにも保存しません)。"
                     + "YouTube の公開されていない口を使う読み方です。",
                TextWrapping = TextWrapping.Wrap,
            }, TextRole.Caption));
            // Run once here so the hint and sign-in text are right before the first edit.
            ShowYouTubeSourceHint();
            UpdateYouTubeLoginState();
            // The hint follows every keystroke, but the save waits like the name box so a
            // half-typed URL is not saved.
            youTubeSourceBox.TextChanged += (_, _) =>
            {
                ShowYouTubeSourceHint();
                if (!suppressChanges) ScheduleCommit(NameCommitDelayMs);
            };
            youTubeSourceBox.LostFocus += (_, _) => { if (commitPending) CommitNow(); };
            youTubeUseLogin.Checked += (_, _) => { UpdateYouTubeLoginState(); CommitNow(); };
            youTubeUseLogin.Unchecked += (_, _) => { UpdateYouTubeLoginState(); CommitNow(); };
            // Subscribes to the shared sign-in service; the Closed hook below unsubscribes so a
            // closed window no longer receives its updates.
            YouTubeLogin.Instance.Changed += OnYouTubeLoginChanged;
            WindowEventHooks.AddClosed(this, () =>
            {
                YouTubeLogin.Instance.Changed -= OnYouTubeLoginChanged;
                youTubeLoginWindow?.Close();
            });
        }

        /// <summary>
        /// Passes the update through this window's dispatcher queue so the controls are touched on
        /// the UI thread whichever thread raises the event.
        /// </summary>
        private void OnYouTubeLoginChanged() =>
            DispatcherQueue.TryEnqueue(UpdateYouTubeLoginState);

        /// <summary>
        /// Only the cleaned source and the checkbox go into the world; the sign-in itself is never
        /// part of the draft.
        /// </summary>
        private WorldYouTubeSettings ReadYouTube()
        {
            string source = WorldYouTubeSettings.CleanSource(youTubeSourceBox.Text);
            bool useLogin = youTubeUseLogin.IsChecked == true;
            return new WorldYouTubeSettings(source, useLogin);
        }

        /// <summary>
        /// 配信の欄は、整えた値が同じなら、ユーザーが打った分を壊さないよう上書きしない
        /// </summary>
        private void ShowYouTube(WorldYouTubeSettings settings)
        {
            // Compares the cleaned box text with the stored source so text that cleans to the same
            // value is left as typed.
            if (!string.Equals(WorldYouTubeSettings.CleanSource(youTubeSourceBox.Text), settings.Source, StringComparison.Ordinal))
                youTubeSourceBox.Text = settings.Source;
            youTubeUseLogin.IsChecked = settings.UseLogin;
            UpdateYouTubeLoginState();
        }

        /// <summary>
        /// Empty text shows the accepted forms, text that does not parse shows an error, and a
        /// parsed channel is described as reading its current stream.
        /// </summary>
        private void ShowYouTubeSourceHint()
        {
            string source = youTubeSourceBox.Text.Trim();
            if (source.Length == 0) youTubeSourceHint.Text = "動画のページ (watch?v=・youtu.be・/live/)・動画 ID・チャンネル (@ハンドル・/channel/) が使えます";
            else if (!YouTubeLiveUrl.TryParse(source, out YouTubeSource parsed)) youTubeSourceHint.Text = "YouTube の URL として読めません";
            else if (parsed.IsChannel) youTubeSourceHint.Text = parsed.Describe() + " の今の配信を読みます";
            else youTubeSourceHint.Text = parsed.Describe() + " を読みます";
        }

        /// <summary>
        /// ログインの様子。ワールドのオーナーの PC で動かすので、編集できなければボタンを押せなくする
        /// </summary>
        private void UpdateYouTubeLoginState()
        {
            // Returns until the section's controls have been created.
            if (youTubeLoginState == null) return;
            bool signedIn = YouTubeLogin.Instance.IsSignedIn;
            string account = YouTubeLogin.Instance.AccountName;
            bool use = youTubeUseLogin.IsChecked == true;
            youTubeLoginButton.Content = signedIn ? "ログインし直す..." : "YouTube にログイン...";
            youTubeLoginButton.IsEnabled = canEdit;
            youTubeLogoutButton.IsEnabled = canEdit && signedIn;
            // Read-only users are told sign-in happens on the owner's PC; otherwise the text
            // combines signed-in state, account name when known, and whether the use-login box is
            // on.
            youTubeLoginState.Text = !canEdit
                ? "ログインはワールドのオーナーの PC で行います。"
                : signedIn
                    ? (account.Length > 0 ? "この PC は YouTube に「" + account + "」でログインしています。" : "この PC は YouTube にログインしています。")
                      + (use ? "" : " (「ログインして読む」がオフなので、今はログインせずに読んでいます)")
                    : (use ? "この PC はまだ YouTube にログインしていません。ログインするまではログインせずに読みます。" : "この PC は YouTube にログインしていません。");
        }

        private void OpenYouTubeLogin()
        {
            if (!canEdit) return;
            // Only one sign-in window is kept; a second click brings the open one forward.
            if (youTubeLoginWindow != null) { youTubeLoginWindow.Activate(); return; }
            // Signing in needs the WebView2 runtime; without it the text returned in version is
            // shown before the install message and no window opens.
            if (!WorldBrowsers.TryGetRuntimeVersion(out string version))
            {
                youTubeLoginState.Text = version + "。YouTube にログインするには Microsoft Edge WebView2 Runtime を入れてください。";
                return;
            }
            var window = new YouTubeLoginWindow();
            youTubeLoginWindow = window;
            // Clearing the field when the sign-in window closes lets the next click create a fresh
            // one.
            WindowEventHooks.AddClosed(window, () => youTubeLoginWindow = null);
            window.Activate();
        }

        /// <summary>
        /// Combo box entry whose text is the short side plus the derived output size; the
        /// resolution box shows it through ToString.
        /// </summary>
        private sealed record QualityItem(int ShortSide, WorldOutputResolution Pixel)
        {
            public override string ToString() => $"{ShortSide}p ({Pixel})";
        }

        /// <summary>
        /// Combo box entry pairing a canvas size with its display label.
        /// </summary>
        private sealed record CanvasItem(WorldCanvasSize Canvas, string Label)
        {
            public override string ToString() => Label;
        }

        /// <summary>
        /// Combo box entry for a background choice, displayed by its name.
        /// </summary>
        private sealed record BackgroundItem(WorldBackgroundChoice Choice)
        {
            public override string ToString() => Choice.Name;
        }
    }
}
