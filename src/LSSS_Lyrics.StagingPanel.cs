/*
 * Builds the lyrics window's staging controls and passes their actions to the `lyrics` model.
 * EnsureStagingUi creates the controls once and wires them. RefreshStaging then reads a snapshot
 * of the staging document and refills the combos, enable states, notes and rows, with
 * _stagingSuppress raised while the combos change. The record toggle and the link dialog ask the
 * user first, then call the model and report failures in the error line, a toast or the log. The
 * font list is cached against AppFonts.Generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace PribeZa;

// The lyrics window's staging controls above the list (patterns, fonts, the effect pool, live
// recording), with the window's test-tool constructor, timing ribbon switch, font size keys and the
// dialog that links the song to another song's lyrics.
public sealed partial class LSSS_Lyrics
{
    /// <summary>The window opened by the test tools: in edit mode, or with the staging view open.</summary>
    public LSSS_Lyrics(bool staging, bool editMode) : this()
    {
        // Edit mode wins: when both flags are true, this constructor does not open the staging
        // view.
        if (editMode) EnterEditMode();
        else if (staging) OpenStagingForTest();
    }

    /// <summary>The timing ribbon is open (shown while editing).</summary>
    public bool WantsRibbon
    {
        get => _timingRibbonOpen;
        // The setter redraws the ribbon every time, even when the value does not change.
        set { _timingRibbonOpen = value; UpdateTimingRibbon(); }
    }

    /// <summary>The countdown dots before the next timed line, indexed by whole seconds left (1 to 5).</summary>
    private static readonly string[] CountdownDots = { "", "●", "●●", "●●●", "●●●●", "●●●●●" };

    /// <summary>How long a received position is extrapolated before the window waits for the next one
    /// (the sender sends one every PositionIntervalMs while playing; a few may be lost).</summary>
    private static readonly TimeSpan RemoteTimeFreshWindow = TimeSpan.FromMilliseconds(LyricsSyncProtocol.PositionIntervalMs * 4);

    /// <summary>Lyrics keys whose shared-edit notice was shown in this window.</summary>
    private readonly HashSet<string> sharedEditNoticeShown = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The placeholder of a staging row with no thumbnail (keeps one sheet entry per row).</summary>
    private static readonly WorldMvLyricsThumbnail StagingNoThumb = new(WorldMvLyricsEffect.Random, null, " ", null, false);

    /// <summary>Ctrl + key changes the lyrics font size by step; step 0 goes back to the default.</summary>
    private void AddFontSizeAccelerator(global::Windows.System.VirtualKey key, int step)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = global::Windows.System.VirtualKeyModifiers.Control };
        accelerator.Invoked += (_, args) =>
        {
            // Marking the accelerator handled stops the key press from being processed further.
            args.Handled = true;
            // Step 0 resets to the policy default; otherwise the new size is the current lyrics
            // size plus step, so size 20 with step -2 asks for 18, and no bound is applied here.
            ChangeLyricsFontSize(step == 0 ? FontSizePolicy.Default(FontRole.Lyrics) : AppFonts.SizeOf(FontRole.Lyrics) + step);
        };
        LyricsRoot.KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>A copy of the current song's staging document, or null without a staging file.</summary>
    private LyricsStagingDocument? StagingDoc() => lyrics.CurrentStagingFile?.Snapshot();

    /// <summary>The fonts offered for staging (family, display name, installed), rebuilt when the fonts change.</summary>
    private IReadOnlyList<(string Name, string Sample, bool Colorful)> StagingFonts()
    {
        // The list is rebuilt only when the font generation differs from the one saved at the last
        // build, so repeated refreshes reuse the same list until the fonts change.
        if (stagingFontsGeneration != AppFonts.Generation)
        {
            stagingFonts = WorldMvLyricsFontPicker.ListForSettings();
            stagingFontsGeneration = AppFonts.Generation;
        }
        return stagingFonts;
    }

    /// <summary>
    /// The flyout follows the panel width minus 48 but never goes below 320: a 300-wide panel gives
    /// 320, a 600-wide panel gives 552.
    /// </summary>
    private double StagingFlyoutWidth() => Math.Max(320, StagingPanel.ActualWidth - 48);

    private void RefreshStagingToggleLabel()
    {
        StagingToggleButton.Content = lyrics.IsStagingRecording ? "演出 ● 記録中" : "演出";
    }

    /// <summary>Builds the staging controls above the list, once.</summary>
    private void EnsureStagingUi()
    {
        // The flag makes repeated calls harmless; without it every call would add a second set of
        // controls and handlers to StagingPanel.
        if (_stagingUiBuilt) return;
        _stagingUiBuilt = true;
        stagingPatternCombo = new ComboBox { MinWidth = 180 };
        stagingPatternCombo.SelectionChanged += (_, _) => OnStagingPatternSelected();
        var addButton = new Button { Content = "新規" };
        addButton.Click += async (_, _) => await AddStagingPatternAsync(false);
        stagingDuplicateButton = new Button { Content = "複製" };
        stagingDuplicateButton.Click += async (_, _) => await AddStagingPatternAsync(true);
        stagingRenameButton = new Button { Content = "名前" };
        stagingRenameButton.Click += async (_, _) => await RenameStagingPatternAsync();
        stagingDeleteButton = new Button { Content = "削除" };
        stagingDeleteButton.Click += async (_, _) => await DeleteStagingPatternAsync();
        stagingSongFontCombo = new ComboBox { MinWidth = 160 };
        stagingSongFontCombo.SelectionChanged += (_, _) => OnStagingSongFontSelected();
        stagingPatternFontCombo = new ComboBox { MinWidth = 160 };
        stagingPatternFontCombo.SelectionChanged += (_, _) => OnStagingPatternFontSelected();

        // The pool of effects "おまかせ" draws from: a thumbnail grid in a flyout, built when first opened.
        var poolAll = new Button { Content = "すべて" };
        // "All" sets the pool to the storage name of every effect in the catalog.
        poolAll.Click += (_, _) => SetStagingPool(WorldMvLyricsCatalog.Effects.Select(WorldMvLyricsCatalog.StorageName).ToList());
        var poolNone = new Button { Content = "なし" };
        poolNone.Click += (_, _) => SetStagingPool(null!);
        var poolPanel = new StackPanel { Spacing = 6, Width = 560 };
        poolPanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { poolAll, poolNone } });
        stagingPoolContent = new ScrollViewer { Content = poolPanel, MaxHeight = 480 };
        var poolFlyout = new Flyout { Content = stagingPoolContent };
        // The thumbnail grid is created when the flyout first opens and is added below the two
        // buttons; every later opening only refreshes its state.
        poolFlyout.Opening += (_, _) =>
        {
            if (stagingPoolGrid == null)
            {
                stagingPoolGrid = new WorldMvLyricsThumbnailGrid();
                stagingPoolGrid.Invoked += ToggleStagingPool;
                poolPanel.Children.Add(stagingPoolGrid.Element);
            }
            UpdateStagingPoolGrid();
        };
        stagingPoolButton = new DropDownButton { Content = "おまかせの候補", Flyout = poolFlyout };

        // A ToggleButton flips IsChecked on its own, but RefreshStagingRecordUi resets it to the
        // model's recording state, so a cancelled or failed start leaves it unchecked.
        stagingRecordButton = new ToggleButton { Content = "● ライブ指定を記録" };
        stagingRecordButton.Click += async (_, _) => await ToggleStagingRecordAsync();
        stagingRecordText = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        stagingNoteText = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        stagingErrorText = new TextBlock { TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        stagingOrphanText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var orphanButton = new Button { Content = "確かめる" };
        orphanButton.Click += (_, _) => ShowStagingOrphans(orphanButton);
        // The panel stays hidden until RefreshStaging finds at least one orphan entry.
        stagingOrphanPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Visibility = Visibility.Collapsed, Children = { stagingOrphanText, orphanButton } };

        var top = new StackPanel { Spacing = 4 };
        top.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { new TextBlock { Text = "パターン", VerticalAlignment = VerticalAlignment.Center }, stagingPatternCombo, addButton, stagingDuplicateButton, stagingRenameButton, stagingDeleteButton },
        });
        top.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { new TextBlock { Text = "曲の書体", VerticalAlignment = VerticalAlignment.Center }, stagingSongFontCombo,
                new TextBlock { Text = "パターンの書体", VerticalAlignment = VerticalAlignment.Center }, stagingPatternFontCombo, stagingPoolButton, stagingRecordButton },
        });
        top.Children.Add(stagingRecordText);
        top.Children.Add(stagingNoteText);
        top.Children.Add(stagingErrorText);
        top.Children.Add(stagingOrphanPanel);
        StagingPanel.Children.Add(top);
    }

    /// <summary>Redraws the staging controls and rows from the current staging document.</summary>
    private void RefreshStaging()
    {
        // Before EnsureStagingUi has run, the control fields are unset, so the refresh does
        // nothing.
        if (!_stagingUiBuilt) return;
        var doc = StagingDoc();
        var pattern = doc?.ActivePattern;
        bool canEdit = lyrics.CanEditStaging;
        // The flag is true only while the combos are refilled, and the finally clears it even if
        // filling throws, so selection handlers can tell these changes from the user's.
        _stagingSuppress = true;
        try
        {
            // The first entry has an empty tag and stands for no pattern. With patterns A and B
            // and B active, the entries are [none, A, B] and selected is 2; if no entry matches,
            // selected stays 0.
            var patterns = new List<(string text, string tag)> { ("(パターンを使わない)", "") };
            int selected = 0;
            foreach (var p in doc?.Patterns ?? new List<LyricsStagingPattern>())
            {
                // Null entries are skipped so they do not add blank choices.
                if (p == null) continue;
                // The label falls back from Name to Id, then to an empty string.
                patterns.Add((p.Name ?? p.Id ?? "", p.Id ?? ""));
                // Matching is by reference: the active pattern must be the same object from this
                // snapshot.
                if (ReferenceEquals(p, pattern)) selected = patterns.Count - 1;
            }
            SetComboChoices(stagingPatternCombo!, patterns, selected);
            var fonts = StagingFonts().Select(f => (f.Name, f.Sample, f.Colorful)).ToList();
            FillFontCombo(stagingSongFontCombo!, "(アイテムの書体)", doc?.Base?.Font, fonts);
            FillFontCombo(stagingPatternFontCombo!, "(曲の書体のまま)", pattern?.Base?.Font, fonts);
        }
        finally
        {
            _stagingSuppress = false;
        }
        stagingPatternCombo!.IsEnabled = canEdit;
        stagingSongFontCombo!.IsEnabled = canEdit;
        // Controls that act on a pattern need edit permission and an active pattern.
        stagingPatternFontCombo!.IsEnabled = canEdit && pattern != null;
        stagingDuplicateButton!.IsEnabled = stagingRenameButton!.IsEnabled = stagingDeleteButton!.IsEnabled = canEdit && pattern != null;
        stagingPoolButton!.IsEnabled = canEdit && pattern != null;

        string? problem = lyrics.StagingProblem;
        // A read problem takes precedence over the hint; with a pattern active and no problem the
        // text is empty and the line is hidden.
        stagingNoteText!.Text = problem != null ? "演出パターンを読めないので、書き換えません (" + problem + ")"
            : pattern == null ? "パターンを選ぶか [新規] で作ると、行ごとに演出と書体を付けられます" : "";
        stagingNoteText.Visibility = stagingNoteText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Orphans are counted against the current lyrics text, so the count changes as the text is
        // edited.
        int orphans = LyricsStaging.Orphans(pattern, lyrics.CurrentText).Count;
        stagingOrphanText!.Text = $"どの行とも組にならない指定が {orphans} 件あります";
        stagingOrphanPanel!.Visibility = orphans > 0 ? Visibility.Visible : Visibility.Collapsed;

        RefreshStagingLines(doc, pattern);
        UpdateStagingPoolGrid();
        RefreshStagingRecordUi();
        RefreshStagingPickers(pattern!);
    }

    /// <summary>The record button and its line: recording state, what was written, or why it can't record.</summary>
    private void RefreshStagingRecordUi()
    {
        // The record controls exist only after EnsureStagingUi, so the method returns early before
        // then.
        if (stagingRecordButton == null || stagingRecordText == null) return;
        bool recording = lyrics.IsStagingRecording;
        stagingRecordButton.IsChecked = recording;
        // While recording, the button stays enabled so recording can be stopped; otherwise it is
        // enabled only when the model gives no reason it can't record.
        stagingRecordButton.IsEnabled = recording || lyrics.StagingRecordUnavailableReason == null;
        // When not recording, the line shows the last note first, then the unavailable reason; if
        // both are null, it is empty and hidden.
        string text = recording
            ? $"● 記録中: パターン「{lyrics.StagingRecordPatternName}」に {lyrics.StagingRecordWrittenLines} 行"
              + (lyrics.StagingRecordWorldSeen ? "" : " (ワールドのライブ指定を待っています)")
            : lyrics.StagingRecordNote ?? lyrics.StagingRecordUnavailableReason ?? "";
        stagingRecordText.Text = text;
        stagingRecordText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task ToggleStagingRecordAsync()
    {
        try
        {
            // A click while recording stops at once, with no dialog.
            if (lyrics.IsStagingRecording)
            {
                lyrics.StopStagingRecord();
                return;
            }
            // The time is taken before the dialog, so the start time is the click rather than the
            // moment the user answers.
            var at = DateTimeOffset.Now;
            bool? newPattern = await AskStagingRecordTargetAsync(at);
            // A null answer means the dialog was cancelled and nothing starts; otherwise true or
            // false is passed on as whether to create a pattern.
            if (newPattern is { } create && !lyrics.StartStagingRecord(create, at, out string error))
                ShowStagingError(error);
        }
        catch (Exception ex)
        {
            // The Click lambda awaits this method, so catching here keeps the exception out of the
            // event handler; it is logged, not shown.
            AppLog.Warn("Lyrics", "ライブ指定の記録を切り替えられませんでした", ex);
        }
        finally
        {
            // The label and the record line are redrawn on every path, including stop, cancel and
            // failure.
            RefreshStagingToggleLabel();
            RefreshStagingRecordUi();
        }
    }

    /// <summary>Lets this song use another song's lyrics (a link), chosen from the candidates.</summary>
    private async Task ShowUseOtherLyricsDialogAsync()
    {
        // A XamlRoot is needed to host the dialog; nothing happens when links can't be edited or
        // the current song is already linked.
        if (Content?.XamlRoot == null || !lyrics.CanEditLinks || lyrics.IsCurrentLyricsLinked) return;
        var guide = lyrics.ResolveGuideForCurrentSong();
        // The guide is resolved on the calling thread, and only the candidate listing runs on the
        // thread pool.
        List<LyricsLinkCandidate> candidates = await Task.Run(() => lyrics.ListLinkCandidates(guide));
        if (candidates.Count == 0)
        {
            Toast.Show("使える歌詞がほかにありません", ToastLevel.Info, this);
            return;
        }
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 420, MinWidth = 440 };
        // Each item's Tag holds its candidate, which is how the selection is mapped back after the
        // dialog closes.
        foreach (var candidate in candidates) list.Items.Add(new ListViewItem { Content = BuildCandidateRow(candidate), Tag = candidate });
        // The first candidate is preselected, so accepting right away still has a choice.
        list.SelectedIndex = 0;
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(Wrap(UiStyles.Text($"「{lyrics.CurrentSongKey}」に使う歌詞を選びます。選んだ歌詞を共有するリンクになり、直すと共有している曲すべてに効きます。", TextRole.Caption)));
        panel.Children.Add(list);
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "ほかの曲の歌詞を使う",
            Content = panel,
            PrimaryButtonText = "この歌詞を使う",
            CloseButtonText = "やめる",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Any result other than the primary button, such as close or Escape, ends without changes.
        if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary) return;
        // With nothing selected, the method ends without a message.
        if ((list.SelectedItem as ListViewItem)?.Tag is not LyricsLinkCandidate chosen) return;
        // The link uses the candidate's lyrics key and offset; on failure the model's error text
        // goes into an error toast and nothing else changes.
        if (!lyrics.LinkCurrentSongTo(chosen.LyricsKey, chosen.OffsetSeconds, out string error))
        {
            Toast.Show("リンクできませんでした: " + error, ToastLevel.Error, this);
            return;
        }
        Toast.Show($"「{chosen.LyricsKey}」の歌詞を使います", ToastLevel.Success, this);
    }
}
