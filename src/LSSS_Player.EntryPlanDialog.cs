/*
 * Builds and shows a modal settings dialog for one playlist row, then writes the chosen values
 * back to PlaylistStore. The row's saved plan and, for real files, its staging patterns are read
 * first. Dummy rows get only a time box, while file rows also get title, loop, advance mode, guide
 * track, guide offset and start position controls. The OK handler rejects a malformed time and
 * keeps the dialog open. After OK, each setting is stored under the displayed playlist id and file
 * path, and when the edited row is the last opened file the live player, repeat button, guide and
 * dummy entry are refreshed as well.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Windows.Graphics;
using Windows.Storage;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using NAudio.Wave;
using WinRT;
using WinRT.Interop;

namespace PribeZa
{
    public sealed partial class LSSS_Player : Window
    {
        /// <summary>
        /// Returns without saving anything on Cancel or on a negative planned time. Every store
        /// read and write uses the playlist id captured on entry, so the keys stay fixed even if
        /// displayedPlaylistId changes while the dialog is being awaited.
        /// </summary>
        private async Task ShowEntryPlanDialogCoreAsync(PlaylistItemViewModel item)
        {
            var store = PlaylistStore.Instance;
            var displayedId = displayedPlaylistId;
            var filePath = item.FilePath;
            var isDummy = PlaylistItemViewModel.IsDummy(filePath);
            // Zero or less means manual advance; the sign of this value picks which advance radio
            // button starts checked.
            var currentPlannedSec = store.GetPlannedSec(displayedId, filePath);

            var originalPlan = store.GetPlan(displayedId, filePath);
            // Dummy rows have no audio file to read, so they get no staging patterns and, further
            // down, no staging editor.
            var originalStagingPatterns = isDummy
                ? null
                : await ReadSetlistStagingPatternsAsync(filePath);

            var stack = new StackPanel { Spacing = 8, MinWidth = 320 };
            TextBox? titleBox = null;
            // Used as the title placeholder, as the fallback title and when saving the title; for
            // example a path ending in "song.mp3" gives "song".
            var bareName = Path.GetFileNameWithoutExtension(filePath);
            if (!isDummy)
            {
                titleBox = new TextBox
                {
                    Header = "曲名",
                    AcceptsReturn = false,
                    MaxLength = 100,
                    PlaceholderText = bareName,
                    Text = originalPlan.SongTitle.Length > 0 ? originalPlan.SongTitle : bareName,
                };
                stack.Children.Add(titleBox);
                stack.Children.Add(UiStyles.WithRole(new TextBlock
                {
                    Text = "空欄ならファイル名を使います。相手のワールドや歌詞にもこの名前で出ます。",
                    Margin = new Thickness(0, 0, 0, 8),
                }, TextRole.Caption));
            }

            // The picker starts from the saved colour; its Chosen value is read only after OK.
            var rowColorPicker = new RowColorPicker(originalPlan.RowColor);
            stack.Children.Add(rowColorPicker.View);

            var timeBox = new TextBox
            {
                AcceptsReturn = false,
                Header = "時間",
                PlaceholderText = "空欄 = 手動",
                Text = PlaylistRowPolicy.PlannedTimeText(currentPlannedSec),
            };
            var error = new TextBlock
            {
                Text = "mm:ss の形式で入力してください",
                Visibility = Visibility.Collapsed,
                FontSize = 12,
            };
            // If the theme lookup does not yield a Brush, the error text keeps its default colour.
            if (AppTheme.Brush("SystemFillColorCriticalBrush") is global::Microsoft.UI.Xaml.Media.Brush redBrush)
            {
                error.Foreground = redBrush;
            }

            CheckBox? loopCheck = null;
            RadioButton? timedRadio = null;
            RadioButton? manualRadio = null;
            StackPanel? loopGroup = null;
            // Dummy rows put the time box directly in the stack; file rows nest it inside the loop
            // group so it can be enabled and disabled with looping.
            if (isDummy)
            {
                stack.Children.Add(timeBox);
                stack.Children.Add(error);
                stack.Children.Add(new TextBlock
                {
                    Text = "順番に再生では、開いた時点から数えてこの時間が経つと次の行へ進みます。",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                });
            }
            else
            {
                stack.Children.Add(new TextBlock { Text = PlaylistRowPolicy.FileLengthText(item.DurationSec), FontSize = 12 });
                loopCheck = new CheckBox { Content = "ループ再生する", IsChecked = item.IsLooping };
                stack.Children.Add(loopCheck);
                // Exactly one of the two radios starts checked: a saved value of 90 checks the
                // timed option, 0 checks the manual one.
                timedRadio = new RadioButton { Content = "指定時間で次へ", GroupName = "EntryPlanAdvance", IsChecked = currentPlannedSec > 0 };
                manualRadio = new RadioButton { Content = "手動で次へ (次の曲ボタンを押すまで流し続ける)", GroupName = "EntryPlanAdvance", IsChecked = currentPlannedSec <= 0 };
                loopGroup = new StackPanel
                {
                    Spacing = 4,
                    Margin = new Thickness(24, 0, 0, 0),
                    Children =
                    {
                        new TextBlock { Text = "ループ中の進み方 (順番に再生のとき)", FontSize = 12 },
                        timedRadio,
                        timeBox,
                        error,
                        manualRadio,
                    },
                };
                stack.Children.Add(loopGroup);
                // UpdateLoopGroup captures these copies instead of the nullable outer variables.
                var timedRadioRef = timedRadio;
                var manualRadioRef = manualRadio;
                // Enables the advance choices and the time box only while looping is on, and hides
                // any stale format error. It runs once with the saved loop state, then again on
                // each click of the checkbox.
                void UpdateLoopGroup(bool looping)
                {
                    timedRadioRef.IsEnabled = looping;
                    manualRadioRef.IsEnabled = looping;
                    timeBox.IsEnabled = looping;
                    error.Visibility = Visibility.Collapsed;
                }

                UpdateLoopGroup(item.IsLooping);
                loopCheck.Click += (_, _) => UpdateLoopGroup(loopCheck.IsChecked == true);
            }

            // Local state changed by the choose and clear buttons while the dialog is open; its
            // final value is what gets saved after OK, and an empty string means no guide.
            var guidePath = originalPlan.GuidePath;
            TextBlock? guideText = null;
            NumberBox? guideOffsetBox = null;
            if (!isDummy)
            {
                guideText = new TextBlock
                {
                    Text = GuideLabel(guidePath),
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var guideChooseButton = new Button { Content = "選択" };
                var guideClearButton = new Button
                {
                    Content = "解除",
                    IsEnabled = !string.IsNullOrEmpty(guidePath),
                };
                guideChooseButton.Click += (_, _) =>
                {
                    var picked = PickAudioFile("ガイド曲を選択");
                    // A null result from the picker leaves the current guide and buttons as they
                    // were.
                    if (picked is not null)
                    {
                        guidePath = picked;
                        guideText.Text = GuideLabel(guidePath);
                        guideClearButton.IsEnabled = true;
                    }
                };
                guideClearButton.Click += (_, _) =>
                {
                    guidePath = "";
                    guideText.Text = GuideLabel(guidePath);
                    guideClearButton.IsEnabled = false;
                };

                // Four columns: label sized to content, guide name taking the remaining width,
                // then the two buttons; the label stays in column 0 because no column is set for
                // it.
                var guideRow = new Grid { ColumnSpacing = 6, Margin = new Thickness(0, 8, 0, 0) };
                guideRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                guideRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                guideRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                guideRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var guideLabel = new TextBlock
                {
                    Text = "ガイド曲",
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(guideText, 1);
                Grid.SetColumn(guideChooseButton, 2);
                Grid.SetColumn(guideClearButton, 3);
                guideRow.Children.Add(guideLabel);
                guideRow.Children.Add(guideText);
                guideRow.Children.Add(guideChooseButton);
                guideRow.Children.Add(guideClearButton);
                stack.Children.Add(guideRow);

                // The saved offset is rounded to three decimals for display and limited to -30 to
                // 30 seconds, with steps of 0.01 and 0.1.
                guideOffsetBox = new NumberBox
                {
                    Header = "ガイドのタイミング補正 (秒)",
                    Value = Math.Round(originalPlan.GuideOffsetSec, 3),
                    SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
                    Minimum = -30,
                    Maximum = 30,
                    SmallChange = 0.01,
                    LargeChange = 0.1,
                };
                stack.Children.Add(guideOffsetBox);
                stack.Children.Add(new TextBlock
                {
                    Text = "＋でガイドが遅れて鳴ります（例: 0.05 = 50ms 遅らせる）。",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                });
            }

            // A null pattern list, as for every dummy row, means no editor is shown and no staging
            // choice is saved.
            var stagingEditor = originalStagingPatterns != null
                ? new SetlistStagingEditor(originalStagingPatterns, originalPlan.StagingPattern)
                : null;
            stagingEditor?.AddTo(stack);

            var sourceUrlBox = new TextBox
            {
                Header = "出典URL",
                AcceptsReturn = false,
                PlaceholderText = "YouTube などの URL (任意)",
                Text = originalPlan.SourceUrl,
            };
            stack.Children.Add(sourceUrlBox);
            stack.Children.Add(new TextBlock
            {
                Text = isDummy ? "セットリストテキストでは、URL のあるものはそのページのタイトルを曲名に使います。" : "曲名が空欄なら、セットリストテキストにはこのページのタイトルを使います。",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
            });

            TextBox? startBox = null;
            TextBlock? startError = null;
            if (!isDummy)
            {
                // The start position box exists only for file rows; for dummy rows startBox stays
                // null and no start position is saved.
                startBox = new TextBox
                {
                    Header = "再生開始位置",
                    AcceptsReturn = false,
                    PlaceholderText = "空欄 = 先頭から",
                    Text = PlaylistStartPosition.Format(originalPlan.StartMs),
                };
                startBox.Margin = new Thickness(0, 8, 0, 0);
                stack.Children.Add(startBox);
                startError = UiStyles.WithRole(new TextBlock
                {
                    Text = "「1:23.5」「90」「-3」のような形で入力してください",
                    Visibility = Visibility.Collapsed,
                }, TextRole.Caption);
                if (AppTheme.Brush("SystemFillColorCriticalBrush") is global::Microsoft.UI.Xaml.Media.Brush startRedBrush)
                    startError.Foreground = startRedBrush;
                stack.Children.Add(startError);
                stack.Children.Add(UiStyles.WithRole(new TextBlock
                {
                    Text = "この位置から再生を始めます。「時:分:秒.ミリ秒」の形で、時・分は省けます (例: 1:23.5)。数字だけなら秒です。マイナス (例: -3) にすると、その時間待ってから先頭から再生します。",
                    TextWrapping = TextWrapping.Wrap,
                }, TextRole.Caption));
            }

            // Dummy rows are titled with the prefix stripped from their path; file rows use the
            // file name including its extension.
            var dialog = new ContentDialog
            {
                Title = isDummy ? PlaylistItemViewModel.StripDummyPrefix(filePath) + " の設定" : Path.GetFileName(filePath) + " の設定",
                Content = new ScrollViewer
                {
                    Content = stack,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Padding = new Thickness(0, 0, 16, 0),
                },
                PrimaryButtonText = "OK",
                CloseButtonText = "キャンセル",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.Content.XamlRoot,
            };

            if (titleBox != null)
            {
                // Focuses the title and selects all of it once the dialog opens, so typing
                // replaces the whole name.
                dialog.Opened += (_, _) => { titleBox.Focus(FocusState.Programmatic); titleBox.SelectAll(); };
            }
            // Editing a box or choosing the timed option hides its error, so a message is shown
            // only for the value that failed.
            timeBox.TextChanged += (_, _) => error.Visibility = Visibility.Collapsed;
            if (startBox != null)
            {
                startBox.TextChanged += (_, _) => startError!.Visibility = Visibility.Collapsed;
            }
            if (timedRadio != null)
            {
                timedRadio.Checked += (_, _) => error.Visibility = Visibility.Collapsed;
            }
            // A badly formatted time keeps the dialog open and shows the format message.
            dialog.PrimaryButtonClick += (_, args) =>
            {
                // For dummy rows manualRadio is null, so the manual flag passed here is false and
                // only the typed text decides the result.
                if (PlaylistRowPolicy.PlannedSecToSave(timeBox.Text, manualRadio?.IsChecked == true) < 0)
                {
                    error.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
            };

            // Any result other than the primary button, such as Cancel, leaves the store
            // untouched.
            if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary)
            {
                return;
            }

            // The control values are read after the dialog has closed; the same check as the OK
            // handler is repeated on them.
            var timeText = timeBox.Text;
            var manualChosen = manualRadio?.IsChecked == true;
            // A negative result is treated as invalid input and ends the method before anything is
            // saved. The OK handler keeps the dialog open for such input, so this is not normally
            // reached.
            var chosenSecRaw = PlaylistRowPolicy.PlannedSecToSave(timeText, manualChosen);
            if (chosenSecRaw < 0)
            {
                return;
            }
            var chosenSec = chosenSecRaw;

            // The planned time is saved for every row kind; loop, title, guide and start position
            // follow only when their controls exist.
            store.SetPlannedSec(displayedId, filePath, chosenSec);
            if (loopCheck != null)
            {
                var chosenLoop = loopCheck.IsChecked == true;
                // The repeat flag is stored together with the current BGM fader volume, cast to
                // float.
                store.SetSongRepeat(displayedId, filePath, chosenLoop, (float)BgmFaderMeter.Volume);
                // When the edited row is the last opened file, the running player, the repeat
                // toggle and the saved setting are changed at once to match the new loop choice.
                if (filePath == appSetting.playListSetting.lastOpenedFilePath)
                {
                    bgmPlayer.Repeat = chosenLoop;
                    RepeatButton.IsChecked = chosenLoop;
                    appSetting.playListSetting.repeat = chosenLoop;
                }
            }
            store.SetSourceUrl(displayedId, filePath, sourceUrlBox.Text);
            store.SetRowColor(displayedId, filePath, rowColorPicker.Chosen);
            // Text that does not parse leaves the stored start position unchanged, with no
            // message.
            if (startBox != null
                && PlaylistStartPosition.TryParse(startBox.Text, out var startMs))
            {
                store.SetStartMs(displayedId, filePath, startMs);
            }

            // The row colour is read back from the store rather than from the picker, so the row
            // shows whatever value the store kept.
            item.RowColor = store.GetPlan(displayedId, filePath).RowColor;

            // 歌詞ステージ配置の選択を保存する。
            if (stagingEditor != null)
            {
                SaveSetlistStaging(displayedId, filePath, stagingEditor.Chosen);
            }
            if (titleBox != null)
            {
                // The title is saved through SongTitleToSave with the bare file name, then read
                // back from the plan so the row, the current title display and the lyrics manager
                // all see the stored value.
                store.SetSongTitle(displayedId, filePath, PlaylistRowPolicy.SongTitleToSave(titleBox.Text, bareName));
                var plan = store.GetPlan(displayedId, filePath);
                item.SongTitle = plan.SongTitle;
                RefreshCurrentSongTitle();
                LyricsManager.Instance.OnSongTitleEdited(filePath, plan.SongTitle);
            }
            if (!isDummy)
            {
                store.SetGuidePath(displayedId, filePath, guidePath);
                // The offset is saved only while a guide is set; clearing the guide leaves the
                // previously stored offset as it was.
                if (!string.IsNullOrEmpty(guidePath) && guideOffsetBox != null)
                {
                    store.SetGuideOffsetSec(displayedId, filePath, BgmPlayerSettingsPolicy.NormalizeGuideOffset(guideOffsetBox.Value));
                }
                // Reloads the guide for the song that is open now, so a changed guide or offset
                // applies without reopening the song.
                if (filePath == appSetting.playListSetting.lastOpenedFilePath)
                {
                    RestoreGuideForCurrentSong();
                    UpdateGuideUi();
                }
            }
            // A dummy row that is currently open is reopened so its new planned time takes effect.
            if (isDummy && filePath == appSetting.playListSetting.lastOpenedFilePath)
            {
                ReopenDummyEntry(filePath);
            }

            // Runs last, after every setting above has been written to the store.
            RefreshRowMetadata();
        }
    }
}
