/*
 * Part of the lyrics window that previews the timing offset by seeking the BGM player, manages how
 * a song's lyrics link to another song's lyrics, and opens and closes the staging panel. Linking
 * covers unlinking, answering a proposal and merging duplicate lyric sets. The link actions open a
 * ContentDialog through DialogHost, hand the user's choice to the lyrics object and report the
 * outcome with a Toast. AttachStagingUi subscribes to two lyrics events and to the app window's
 * Closing, and DetachStagingUi removes those subscriptions, stops any recording and releases the
 * pickers, row thumbnails and pool grid. SetStagingOpen sets _stagingOpen and keeps the toggle
 * button, the staging panel and the lyrics list visibility in step with it.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using NAudio.Wave;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PribeZa {
    public sealed partial class LSSS_Lyrics : Microsoft.UI.Xaml.Window {
        /// <summary>
        /// いまの行 (無ければ前後で最も近い時刻付きの行) の 2 秒前から BGM を再生して、
        /// 補正の具合を耳で確かめる。
        /// </summary>
        void OffsetPreviewButton_Click(object sender, RoutedEventArgs e) {
            if (!IsCurrentSongOnPlayer()) {
                // 別の盤を再生中は試聴しない。
                return;
            }
            // Start from the last active line when it is a valid index, otherwise from 0; with no
            // lines at all both loops below are skipped and the info toast is shown.
            int probe = _lastActiveRangeStart >= 0 && _lastActiveRangeStart < Lines.Count ? _lastActiveRangeStart : 0;
            double? target = null;
            // Walk backward from the probe line itself and stop at the first line that has a
            // timestamp, since the loop also ends once target is set.
            for (int i = probe; i >= 0 && i < Lines.Count && target == null; i--) {
                target = Lines[i].TimestampSeconds;
            }
            for (int i = probe + 1; i < Lines.Count && target == null; i++) {
                target = Lines[i].TimestampSeconds;
            }
            if (target == null) {
                Toast.Show("時刻の付いた行がありません", ToastLevel.Info, this);
                return;
            }
            // The lyric time is converted to a player position and moved 2 seconds earlier,
            // clamped at 0, so a target of 1.5 s seeks to 0 rather than -0.5.
            bgmPlayer.SeekSeconds(Math.Max(0, lyrics.ToPlaybackSeconds((double)target) - 2));
            // A player that is already running just continues from the new position.
            if (!bgmPlayer.IsPlaying) {
                bgmPlayer.Play();
            }
        }

        #region リンクの管理
        #region リンクを外す
        /// <summary>
        /// 「リンクを外す」ボタン: 歌詞を複製して分けるか、この曲を歌詞なしにするかを選ぶダイアログを開く。
        /// </summary>
        void UnlinkButton_Click(object sender, RoutedEventArgs e) {
            RunLinkAction(ShowUnlinkDialogAsync);
        }

        async Task ShowUnlinkDialogAsync() {
            // The dialog needs the window's XamlRoot, and unlinking only applies when links are
            // editable and the current lyrics are actually linked.
            if (Content?.XamlRoot == null || !lyrics.CanEditLinks || !lyrics.IsCurrentLyricsLinked) {
                return;
            }
            // Null keys become empty strings so the message text still builds.
            string songKey = lyrics.CurrentSongKey ?? "";
            string lyricsKey = lyrics.CurrentLyricsKey ?? "";
            double inherited = lyrics.CurrentLyricsOffsetSeconds;
            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(Wrap(new TextBlock { Text = $"「{songKey}」は「{lyricsKey}」の歌詞を共有しています。リンクを外すと、この曲は次のどちらかになります。" }));
            // The sentence about writing the offset into the copied timestamps appears only when
            // the inherited offset is non-zero.
            panel.Children.Add(Wrap(UiStyles.Text("複製: いまの歌詞をこの曲用に写して、以後は別々に直します。" + (inherited != 0 ? $" 補正 {LyricsTimeline.Format(inherited)} 秒は、写した歌詞の時刻へ書き込みます。" : ""), TextRole.Caption)));
            panel.Children.Add(Wrap(UiStyles.Text("歌詞なし: この曲には歌詞を出しません (共有元の歌詞はそのまま残ります)。", TextRole.Caption)));
            var dialog = new ContentDialog {
                XamlRoot = Content.XamlRoot,
                Title = "リンクを外す",
                Content = panel,
                PrimaryButtonText = "この曲用に歌詞を複製して別々にする",
                SecondaryButtonText = "この曲は歌詞なしにする",
                CloseButtonText = "やめる",
                DefaultButton = ContentDialogButton.Close,
            };
            // The default button is Close, so pressing Enter cancels rather than changing
            // anything.
            ContentDialogResult result = await DialogHost.ShowAsync(dialog);
            // None is returned when the dialog is closed with "やめる" or dismissed, and nothing is
            // changed.
            if (result == ContentDialogResult.None) {
                return;
            }
            // Primary means duplicate the lyrics for this song, and Secondary means leave this
            // song without lyrics.
            bool copy = result == ContentDialogResult.Primary;
            if (!lyrics.UnlinkCurrentSong(copy, out string error)) {
                Toast.Show("リンクを外せませんでした: " + error, ToastLevel.Error, this);
                return;
            }
            // The offset panel flag is cleared only after a successful unlink; on failure the
            // method returns above and the panel state is kept.
            _offsetPanelOpen = false;
            Toast.Show(copy ? "歌詞を複製して、この曲用に分けました" : "リンクを外しました (この曲は歌詞なし)", ToastLevel.Success, this);
        }

        /// <summary>リンク先の歌詞が見つからないときの「リンクを外す」(この曲は歌詞なしにする)。</summary>
        void UnlinkMissingButton_Click(object sender, RoutedEventArgs e) {
            // The linked lyrics are missing, so there is nothing to copy and the song is always
            // unlinked to no lyrics, without a dialog.
            if (!lyrics.UnlinkCurrentSong(duplicate: false, out string error)) {
                Toast.Show("リンクを外せませんでした: " + error, ToastLevel.Error, this);
                return;
            }
            Toast.Show("リンクを外しました", ToastLevel.Success, this);
        }

        #endregion
        #region 提案・確認
        /// <summary>確認パネルの受け入れ: 提案 (同じ歌詞へのまとめ・ガイドの歌詞の利用) を受け入れる。</summary>
        void ProposalAcceptButton_Click(object sender, RoutedEventArgs e) {
            // Kept in a local so the success message can still read its Kind and keys after
            // AcceptProposal has run.
            LyricsProposal proposal = lyrics.CurrentProposal;
            if (proposal == null) {
                return;
            }
            if (!lyrics.AcceptProposal(out string error, out List<string> copies)) {
                Toast.Show("まとめられませんでした: " + error, ToastLevel.Error, this);
                // The link UI is refreshed on failure as well, so the panel matches whatever state
                // the lyrics object ended in.
                UpdateLinkUi();
                return;
            }
            string lead = proposal.Kind == LyricsProposalKind.SameText
                ? $"「{proposal.TargetKey}」の歌詞にまとめました"
                : $"ガイドの「{proposal.OtherKey}」の歌詞を使います";
            // Each entry in copies becomes its own line under the lead sentence in the toast.
            if (copies.Count > 0) {
                lead += "\n" + string.Join("\n", copies);
            }
            Toast.Show(lead, ToastLevel.Success, this);
            UpdateLinkUi();
        }

        /// <summary>確認パネルの「あとで」: この場で閉じるだけ (次の機会にもう一度)。</summary>
        void ProposalLaterButton_Click(object sender, RoutedEventArgs e) {
            lyrics.DismissProposal();
            UpdateLinkUi();
        }

        /// <summary>確認パネルの「この人は別の歌」: この提案を今後出さないよう記録する。</summary>
        void ProposalIgnoreButton_Click(object sender, RoutedEventArgs e) {
            // UpdateLinkUi below runs whether or not recording the ignore succeeded.
            if (!lyrics.IgnoreProposal(out string error)) {
                Toast.Show("記録できませんでした: " + error, ToastLevel.Error, this);
            }
            UpdateLinkUi();
        }
        #endregion

        async Task ShowMergeDialogAsync() {
            if (Content?.XamlRoot == null || !lyrics.CanEditLinks) {
                return;
            }
            // 検出は重いので裏で回す。
            List<LyricsDuplicateGroup> groups = await Task.Run(LyricsManager.FindDuplicateGroups);
            if (groups.Count == 0) {
                Toast.Show("中身が同じ歌詞は見つかりませんでした", ToastLevel.Info, this);
                return;
            }
            var panel = new StackPanel { Spacing = 12, MinWidth = 440 };
            panel.Children.Add(Wrap(UiStyles.Text(
                $"中身が同じ歌詞が {groups.Count} 組あります。残す歌詞 (親) を選ぶと、ほかの曲はその歌詞を共有するリンクになります。" +
                " まとめた側の歌詞は _backup フォルダへ移します (消しません)。",
                TextRole.Caption)));
            // The controls are kept with their group so the choices can be read after the dialog
            // closes.
            var rows = new List<(CheckBox Include, List<RadioButton> Parents, LyricsDuplicateGroup Group)>();
            for (int gi = 0; gi < groups.Count; gi++) {
                LyricsDuplicateGroup group = groups[gi];
                var card = new StackPanel { Spacing = 4 };
                var include = new CheckBox {
                    Content = $"{group.Members.Count} 曲をまとめる",
                    IsChecked = !group.Ignored,
                };
                card.Children.Add(include);
                if (group.Ignored) {
                    card.Children.Add(UiStyles.Text("「この組は聞かない」にした組です", TextRole.Caption));
                }
                var parents = new List<RadioButton>();
                for (int mi = 0; mi < group.Members.Count; mi++) {
                    LyricsSetInfo member = group.Members[mi];
                    var line = new StackPanel();
                    line.Children.Add(UiStyles.Text(member.Key, TextRole.Body));
                    line.Children.Add(UiStyles.Text(DescribeMember(member), TextRole.Caption));
                    var pick = new RadioButton {
                        Content = line,
                        GroupName = $"lyrics-merge-{gi}",
                        IsChecked = mi == 0,
                        Tag = member.Key,
                    };
                    parents.Add(pick);
                    card.Children.Add(pick);
                }
                panel.Children.Add(new Border {
                    Child = card,
                    Padding = new Thickness(8),
                    CornerRadius = UiStyles.ControlCorner,
                    BorderThickness = new Thickness(1),
                    BorderBrush = ThemeBrushes.Follow("InfoPanelBorderBrush"),
                });
                rows.Add((include, parents, group));
            }
            var dialog = new ContentDialog {
                XamlRoot = Content.XamlRoot,
                Title = "重複している歌詞をまとめる",
                Content = new ScrollViewer { Content = panel, MaxHeight = 460 },
                PrimaryButtonText = "まとめる",
                CloseButtonText = "やめる",
                DefaultButton = ContentDialogButton.Primary,
            };
            // Anything but the primary button, including closing the dialog, cancels the merge.
            if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary) {
                return;
            }
            int merged = 0;
            var issues = new List<string>();
            foreach ((CheckBox include, List<RadioButton> parents, LyricsDuplicateGroup group) in rows) {
                // IsChecked is a nullable bool, so both false and null skip the group.
                if (include.IsChecked != true) {
                    continue;
                }
                // Falls back to the first member when no radio button is checked or its Tag is not
                // a string.
                string parent = (parents.FirstOrDefault(r => r.IsChecked == true)?.Tag as string) ?? group.Members[0].Key;
                // Children are all members except the parent, compared with LyricsKeys.Same
                // instead of ==; members A, B and C with parent B give children A and C.
                List<string> children = group.Members.Select(m => m.Key).Where(k => !LyricsKeys.Same(k, parent)).ToList();
                // Each group is merged on its own, so a failed group adds an issue line and the
                // remaining groups are still processed.
                if (lyrics.MergeLyrics(parent, children, out string error, out List<string> copies)) {
                    merged++;
                    issues.AddRange(copies);
                } else {
                    issues.Add($"「{parent}」の組はまとめられませんでした: {error}");
                }
            }
            // The toast is a success if at least one group merged; copy notes and failures follow
            // it, one per line.
            string toast = merged > 0 ? $"{merged} 組の歌詞をまとめました" : "まとめた組はありません";
            if (issues.Count > 0) {
                toast += "\n" + string.Join("\n", issues);
            }
            Toast.Show(toast, merged > 0 ? ToastLevel.Success : ToastLevel.Info, this);
        }

        /// <summary>重複整理ダイアログに出す 1 行の添え書き (どこが違う組か見分ける手掛かり)。</summary>
        static string DescribeMember(LyricsSetInfo member) {
            var parts = new List<string>();
            // A default timestamp means no time is known, so the update part is left out; the date
            // uses the invariant culture so the format does not depend on locale.
            if (member.LastWriteUtc != default) {
                parts.Add($"更新 {member.LastWriteUtc.ToLocalTime().ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)}");
            }
            if (member.HasKaraoke) {
                parts.Add("文字の時刻あり");
            }
            if (member.HasStaging) {
                parts.Add("演出あり");
            }
            if (LyricsDuplicates.LooksInstrumental(member.Key)) {
                parts.Add("オケ版らしい名前");
            }
            // With no parts this returns an empty caption.
            return string.Join("・", parts);
        }
        #endregion

        #region 演出の試し打ち
        /// <summary>
        /// 演出の一覧、窓を閉じるときの幅の戻し、Ctrl+Z での取り消しを結び付ける。
        /// </summary>
        void AttachStagingUi() {
            ((ItemsControl)StagingList).ItemsSource = stagingLines;
            // Selection changes only queue a picker refresh instead of refreshing immediately.
            StagingList.SelectionChanged += (_, _) => QueueStagingPickerRefresh();
            lyrics.StagingUpdated += OnStagingUpdated;
            lyrics.StagingRecordChanged += OnStagingRecordChanged;
            try {
                // Failures from here on are caught and logged so staging still works; only
                // restoring the width on close is lost.
                stagingAppWindow = LyricsAppWindow();
                stagingClosingHandler = (_, args) => {
                    // Another Closing handler may already have cancelled the close, for example
                    // while asking about unsaved changes.
                    if (args.Cancel) {
                        // 変更の確認で止めている窓は閉じないので、幅は戻さない。
                        return;
                    }
                    CloseStagingPickers();
                    RestoreStagingWidth();
                };
                stagingAppWindow.Closing += stagingClosingHandler;
            } catch (Exception exception) {
                // 閉じたときに幅を戻せなくても、演出を並べる機能の本体は動かす。
                AppLog.Warn("Lyrics", "演出の表示の幅を戻す準備ができませんでした", exception);
            }
            var undoShortcut = new KeyboardAccelerator {
                Key = Windows.System.VirtualKey.Z,
                Modifiers = Windows.System.VirtualKeyModifiers.Control,
            };
            // Ctrl+Z is marked handled only while staging is open; otherwise the key is left for
            // other handlers.
            undoShortcut.Invoked += (_, args) => {
                if (!_stagingOpen) {
                    return;
                }
                args.Handled = true;
                UndoStaging();
            };
            StagingPanel.KeyboardAccelerators.Add(undoShortcut);
        }

        void DetachStagingUi() {
            lyrics.StagingUpdated -= OnStagingUpdated;
            lyrics.StagingRecordChanged -= OnStagingRecordChanged;
            // The Closing handler is removed only if AttachStagingUi managed to attach it.
            if (stagingAppWindow != null && stagingClosingHandler != null) {
                try {
                    stagingAppWindow.Closing -= stagingClosingHandler;
                } catch (Exception exception) {
                    AppLog.Warn("Lyrics", "演出の表示の幅を戻す口を外せませんでした", exception);
                }
            }
            stagingAppWindow = null;
            stagingClosingHandler = null;
            if (lyrics.IsStagingRecording) {
                // 開いている窓が消えたのに記録を続けないようにする。
                lyrics.StopStagingRecord("歌詞ウィンドウを閉じたので記録を止めました");
            }
            CloseStagingPickers();
            ReleaseStagingRowThumbs();
            // The pool grid may never have been created, hence the null-conditional call.
            stagingPoolGrid?.Dispose();
            stagingPoolGrid = null;
        }

        /// <summary>演出の内容が変わったら表示を合わせる (抑止中は何もしない)。</summary>
        void OnStagingUpdated() {
            if (_stagingSuppress) {
                return;
            }
            UpdateStagingUi();
        }

        /// <summary>記録の開始・終了に合わせて、ボタンと記録の表示を更新する。</summary>
        void OnStagingRecordChanged() {
            RefreshStagingToggleLabel();
            RefreshStagingRecordUi();
        }

        /// <summary>
        /// 「演出」ボタンを出すかどうかを、いまの曲の歌詞と演出ファイルの有無から決める。
        /// 出せないとき・編集中は、開いていた演出を畳む。
        /// </summary>
        void UpdateStagingUi() {
            // Staging needs a non-receiver window, a current song key, a staging file and
            // non-blank lyrics text.
            bool available = !lyrics.IsReceiver
                && !string.IsNullOrEmpty(lyrics.CurrentSongKey)
                && lyrics.CurrentStagingFile != null
                && !string.IsNullOrWhiteSpace(lyrics.CurrentText);
            // The button is also hidden while editing, even when staging is available.
            StagingToggleButton.Visibility = available && !_editing ? Visibility.Visible : Visibility.Collapsed;
            RefreshStagingToggleLabel();
            if (!available || _editing) {
                if (_stagingOpen) {
                    SetStagingOpen(false);
                }
                return;
            }
            if (_stagingOpen) {
                RefreshStaging();
            }
        }

        /// <summary>
        /// 「演出」ボタン: 押した状態に合わせて演出を開閉する。
        /// </summary>
        void StagingToggleButton_Click(object sender, RoutedEventArgs e) {
            // IsChecked is a nullable bool; only true opens the panel.
            SetStagingOpen(StagingToggleButton.IsChecked == true);
        }

        /// <summary>
        /// 確認用: 演出を出せるときに開く。
        /// </summary>
        internal void OpenStagingForTest() {
            // Recompute availability first so the button's visibility reflects the current song
            // before deciding to open.
            UpdateStagingUi();
            if (StagingToggleButton.Visibility == Visibility.Visible) {
                SetStagingOpen(true);
            }
        }

        void SetStagingOpen(bool open) {
            // Widening and restoring the window width happen only on an actual transition, so
            // calling with the same state twice does not widen again.
            bool changed = _stagingOpen != open;
            _stagingOpen = open;
            StagingToggleButton.IsChecked = open;
            StagingPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // 演出を開いている間と編集中は歌詞の一覧を隠す。
            LyricsView.Visibility = open || _editing ? Visibility.Collapsed : Visibility.Visible;
            if (changed) {
                if (open) {
                    WidenForStaging();
                } else {
                    // 演出を畳んだら選択の表示も畳み、ウィンドウの幅も戻す。
                    CloseStagingPickers();
                    RestoreStagingWidth();
                }
            }
            if (open) {
                // The no-lyrics panel is hidden while staging is shown.
                NoLyricsPanel.Visibility = Visibility.Collapsed;
                EnsureStagingUi();
                RefreshStaging();
                // The font catalog is loaded in the background only when none is loaded yet; the
                // staging rows are drawn now and redrawn when it arrives.
                if (FontCatalog.Current == null) {
                    Task.Run(async () => {
                        await FontCatalog.LoadAsync();
                        // The result is handled back on the UI thread, since it touches the
                        // window's state.
                        DispatcherQueue.TryEnqueue(() => {
                            // フォント一覧が読めたら、演出の行をもう一度描き直す。
                            stagingFontsGeneration = -1;
                            // The panel may have been closed while the fonts were loading, so the
                            // refresh is skipped then.
                            if (_stagingOpen) {
                                RefreshStaging();
                            }
                        });
                    }).Forget("LSSS_Lyrics.LoadFontCatalogForStaging");
                }
            } else {
                // Closing staging redraws the lyrics list that was hidden while it was open.
                RefreshLyricsView();
            }
        }
        #endregion
    }
}
