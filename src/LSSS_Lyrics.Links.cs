/*
 * Runs two panels of the lyrics view. The first lists lines whose hand-typed line tag differs from
 * the estimate. It keeps each row's check mark in the karaokeChecked ledger, keyed by JsonIndex,
 * so marks survive when the list is rebuilt. Applying recomputes the suggestions from the editor
 * text and rewrites only the chosen tags, working from the back. The second panel shows the lyrics
 * sharing (link) state: a header, an offset panel, a links-file problem, a proposal and a
 * shared-edit notice. Its menu actions go through RunLinkAction, which allows one at a time and
 * calls UpdateLinkUi after each. karaokeNote, when set, replaces the status line of the suggestion
 * list.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace PribeZa;

public sealed partial class LSSS_Lyrics
{
    // ------------------------------------------------------------------
    // 行タグ推定
    //   手打ちの行タグと推定が違う行を一覧にし、選んだ行のタグを推定に直す。
    //   推定の確定は必ず人の操作で、本文の差し替えは Ctrl+Z で戻せる。
    // ------------------------------------------------------------------

    /// <summary>候補を新しいものに置き換える。</summary>
    private void FillKaraokeSuggestions(List<KaraokeSuggestion> suggestions)
    {
        // 一覧を作り直す前に、手を付けた行の「選んだ」印を台帳へ移しておく
        foreach (var item in karaokeSuggestions)
        {
            // The marks live on items that are about to be cleared, so they are copied into the
            // ledger first. An unchecked row is removed from the ledger, so an explicit uncheck
            // also survives the rebuild.
            if (item.IsChecked) karaokeChecked.Add(item.JsonIndex);
            else karaokeChecked.Remove(item.JsonIndex);
        }
        // 直された行はもう候補に出ないので、印も台帳から外す
        var present = new HashSet<int>(suggestions.Select(s => s.JsonIndex));
        // Indices missing from the new suggestions are dropped here, so a line that comes back
        // later starts unchecked.
        karaokeChecked.IntersectWith(present);

        karaokeSuggestions.Clear();
        foreach (var suggestion in suggestions)
        {
            // A row with no current tag shows " (なし)" in front of the arrow.
            var current = suggestion.CurrentTag is { } value
                ? FormatSuggestTime(value) : " (なし)";
            // DiffText uses the minus sign U+2212 for negative values and "+" otherwise, zero
            // included, with two invariant decimals. For example, -0.456 becomes "(−0.46)". A null
            // difference gives an empty string.
            karaokeSuggestions.Add(new KaraokeSuggestionItem
            {
                JsonIndex = suggestion.JsonIndex,
                Tag = suggestion.CurrentTag,
                Estimated = suggestion.Estimated,
                ChangeText = current + " → " + FormatSuggestTime(suggestion.Estimated),
                DiffText = suggestion.Difference is { } diff
                    ? "(" + (diff < 0 ? "−" : "+") + Math.Abs(diff).ToString("0.00", CultureInfo.InvariantCulture) + ")"
                    : "",
                Body = suggestion.Body,
                IsChecked = karaokeChecked.Contains(suggestion.JsonIndex),
            });
        }
        // 候補があれば押せる。印が0件なら押したときに案内を出す
        KaraokeApplyButton.IsEnabled = karaokeSuggestions.Count > 0;
        // Refreshes the status line after the rebuild. A pending karaokeNote still takes priority
        // over the empty-list message.
        ShowKaraokeStatus();
    }

    /// <summary>候補一覧の下の案内文。理由 (note) があればそれを優先する。</summary>
    private void ShowKaraokeStatus()
    {
        // Any non-null note wins. Otherwise an empty list gets the "no differing lines" message
        // and a non-empty list gets an empty line.
        KaraokeSuggestStatus.Text = karaokeNote
            ?? (karaokeSuggestions.Count == 0 ? "手打ちの行タグと推定が違う行はありません" : "");
    }

    /// <summary>候補一覧に出す時刻。1 時間未満は m:ss.cc、それ以上は h:mm:ss.cc。</summary>
    private static string FormatSuggestTime(double seconds)
    {
        // NaN, infinities and negative values are all shown as 0:00.00.
        if (!double.IsFinite(seconds) || seconds < 0) seconds = 0;
        // Rounding to whole centiseconds before splitting lets a carry reach the seconds. For
        // example, 59.996 becomes 6000 cs, which is shown as "1:00.00" rather than a three-digit
        // fraction.
        long centiseconds = (long)Math.Round(seconds * 100, MidpointRounding.AwayFromZero);
        long whole = centiseconds / 100;
        long fraction = centiseconds % 100;
        // Example: 3725.5 s gives 372550 cs and whole = 3725, which is not under 3600, so the
        // result is "1:02:05.50".
        if (whole < 3600)
            return $"{whole / 60}:{whole % 60:D2}.{fraction:D2}";
        return $"{whole / 3600}:{whole / 60 % 60:D2}:{whole % 60:D2}.{fraction:D2}";
    }

    private void KaraokeSuggestToggle_Click(object sender, RoutedEventArgs e)
        => SetKaraokeSuggestOpen(KaraokeSuggestToggle.IsChecked == true);

    private void KaraokeSuggestCloseButton_Click(object sender, RoutedEventArgs e)
        => SetKaraokeSuggestOpen(false);

    private void SetKaraokeSuggestOpen(bool open)
    {
        // The panel cannot open while the ribbon row is hidden. The toggle is then set back to
        // unchecked below.
        if (open && KaraokeRibbonRow.Visibility != Visibility.Visible) open = false;
        // 開き直すたびに理由を消しておくと、前に出た「歌詞がない」が残り続けない
        if (open && !_karaokeSuggestOpen) karaokeNote = null;
        _karaokeSuggestOpen = open;
        KaraokeSuggestToggle.IsChecked = open;
        KaraokeSuggestPanel.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // Opening recounts the suggestions. Closing simply empties the list.
        if (open) RecountKaraokeSuggestions();
        else karaokeSuggestions.Clear();
    }

    private void KaraokeSelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the item flags are set here. The ledger picks them up on the next rebuild.
        foreach (var item in karaokeSuggestions) item.IsChecked = true;
    }

    private void KaraokeSelectNoneButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in karaokeSuggestions) item.IsChecked = false;
        // The ledger is emptied at once, so no earlier mark can come back on the next rebuild.
        karaokeChecked.Clear();
    }

    private void KaraokeSeekTagButton_Click(object sender, RoutedEventArgs e)
    {
        // Only rows that have a current tag seek. A row without a tag does nothing.
        if (sender is FrameworkElement { Tag: KaraokeSuggestionItem { Tag: { } tag } })
            SeekToLyricsSeconds(tag);
    }

    private void KaraokeSeekEstimateButton_Click(object sender, RoutedEventArgs e)
    {
        // Every row has an estimate, so this button always has a time to seek to.
        if (sender is FrameworkElement { Tag: KaraokeSuggestionItem item })
            SeekToLyricsSeconds(item.Estimated);
    }

    /// <summary>指定の歌詞時刻の 2 秒手前へ移す (歌詞時刻→再生時刻の補正は lyrics 側が持つ)。</summary>
    private void SeekToLyricsSeconds(double lyricsSeconds)
    {
        // With no file loaded, or a different song on the player, the user gets a note instead of
        // a seek.
        if (bgmPlayer.FileReader == null || !IsCurrentSongOnPlayer())
        {
            karaokeNote = "この曲がプレーヤーに載っていないので、その時刻へ移れません";
            ShowKaraokeStatus();
            return;
        }
        // Converts lyrics time to playback time and then backs off 2 s, clamped at 0. For example,
        // playback time 1.2 gives max(0, -0.8) = 0.
        bgmPlayer.SeekSeconds(Math.Max(0, lyrics.ToPlaybackSeconds(lyricsSeconds) - 2));
    }

    private void KaraokeApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // Applying works only in edit mode, because it writes into the editor text.
        if (!_editing) return;
        // 歌詞欄は触らず、行タグの時刻だけを差し替える
        var chosen = new HashSet<int>(
            karaokeSuggestions.Where(i => i.IsChecked).Select(i => i.JsonIndex));
        // When nothing is checked, the user gets a note and the text is left untouched.
        if (chosen.Count == 0)
        {
            karaokeNote = "適用する行を選んでください (「すべて選ぶ」で全部)";
            ShowKaraokeStatus();
            return;
        }
        // The suggestions are recomputed from the current editor text rather than taken from the
        // list. This keeps LineIndex in step with the text as it is now. The list supplies only
        // the set of chosen JsonIndex values.
        var text = LyricsEditor.Text ?? "";
        var edits = new List<(KaraokeTagEdit edit, int jsonIndex)>();
        foreach (var suggestion in lyrics.ComputeKaraokeSuggestions(text))
        {
            if (!chosen.Contains(suggestion.JsonIndex)) continue;
            // When BuildTagEdit returns null, that line is skipped.
            if (KaraokeData.BuildTagEdit(text, suggestion.LineIndex, suggestion.Estimated) is { } edit)
                edits.Add((edit, suggestion.JsonIndex));
        }
        // No chosen line could be located in the text. The user gets a note and the list is
        // recounted against the current text.
        if (edits.Count == 0)
        {
            karaokeNote = "選んだ行が本文に見つかりませんでした (本文を書き換えたかもしれません)";
            RecountKaraokeSuggestions();
            return;
        }
        // 位置を変えないように後ろから差し替える
        var firstChanged = int.MaxValue;
        // Edits run in descending Start order, so a replacement that changes length never shifts
        // an edit still waiting. For example, the edit at 120 goes in before the one at 10, and
        // offset 10 stays valid.
        foreach (var (edit, jsonIndex) in edits.OrderByDescending(x => x.edit.Start))
        {
            LyricsEditor.SelectionStart = edit.Start;
            LyricsEditor.SelectionLength = edit.Length;
            LyricsEditor.SelectedText = edit.Replacement;
            // Records the applied seconds for this JsonIndex. The message below says the result is
            // written only on 保存.
            lyrics.NoteKaraokeTagApplied(jsonIndex, edit.Seconds);
            firstChanged = Math.Min(firstChanged, edit.Start);
            // 手が付いた行はもう直させたのだから、印も台帳からも外す
            karaokeChecked.Remove(jsonIndex);
        }
        // Puts the caret at the earliest changed position, clamped to the new text length.
        LyricsEditor.SelectionStart = Math.Clamp(firstChanged, 0, (LyricsEditor.Text ?? "").Length);
        LyricsEditor.SelectionLength = 0;
        // The note tells the user the change is unsaved and can be undone.
        karaokeNote = $"{edits.Count} 行の行タグを推定に直しました (Ctrl+Z で戻せます)。「保存」で歌詞と文字の時刻のデータに書きます";
        AppLog.Info("Lyrics", $"推定タイミングを {edits.Count} 行に適用しました (保存待ち)");
        RecountKaraokeSuggestions();
    }

    /// <summary>テスト用: 編集モードに入り、行タグ推定のパネルを開いて再計算を走らせる。</summary>
    internal void OpenKaraokeSuggestionsForTest()
    {
        // Does nothing for a receiver or when no song is loaded.
        if (lyrics.IsReceiver || string.IsNullOrEmpty(lyrics.CurrentSongKey)) return;
        if (!_editing) EnterEditMode();
        _timingRibbonOpen = true;
        // The ribbon has to be updated before the panel opens, because SetKaraokeSuggestOpen
        // refuses to open while KaraokeRibbonRow is not visible.
        UpdateTimingRibbon();
        SetKaraokeSuggestOpen(true);
    }

    // ------------------------------------------------------------------
    // 歌詞の共有 (リンク)
    // ------------------------------------------------------------------

    private void UpdateLinkUi()
    {
        // The menu button stays visible even when linking is unavailable, because the menu also
        // carries the display delay and appearance items.
        var available = !lyrics.IsReceiver && !string.IsNullOrEmpty(lyrics.CurrentSongKey);
        LinkMenuButton.Visibility = Visibility.Visible;
        // For a receiver or with no song, the offset panel state is closed and the whole info area
        // is hidden. The method returns before the other panels are evaluated.
        if (!available)
        {
            _offsetPanelOpen = false;
            SharedEditNotice.Visibility = Visibility.Collapsed;
            LinkInfoPanel.Visibility = Visibility.Collapsed;
            return;
        }
        var linked = lyrics.IsCurrentLyricsLinked;
        var shareCount = lyrics.CurrentLyricsShareCount;
        var lyricsKey = lyrics.CurrentLyricsKey ?? "";
        // The header appears when this song is linked or when its lyrics serve more than one song.
        // Pieces are appended in order: share count, missing target, then the offset if it is
        // non-zero. U+3000 separates them.
        var showHeader = linked || shareCount > 1;
        if (showHeader)
        {
            var header = "歌詞: " + lyricsKey;
            if (shareCount > 1) header += $" ({shareCount} 曲で共有)";
            if (linked && lyrics.IsLinkTargetMissing) header += "\u3000見つかりません";
            if (linked && lyrics.CurrentLyricsOffsetSeconds != 0)
                header = header + "\u3000補正 " + LyricsTimeline.Format(lyrics.CurrentLyricsOffsetSeconds) + " 秒";
            LinkHeaderText.Text = header;
            ToolTipService.SetToolTip(LinkHeaderText, linked
                ? $"この曲 ({lyrics.CurrentSongKey}) は「{lyricsKey}」の歌詞を使っています。直すと共有している曲すべてに効きます"
                : $"この歌詞はほかの {shareCount - 1} 曲からも使われています");
        }
        LinkHeaderPanel.Visibility = showHeader ? Visibility.Visible : Visibility.Collapsed;
        // Offset and unlink buttons appear only for a linked song outside edit mode.
        var linkButtons = linked && !_editing ? Visibility.Visible : Visibility.Collapsed;
        OffsetToggleButton.Visibility = linkButtons;
        UnlinkButton.Visibility = linkButtons;
        // Resetting the open flag when not linked keeps the panel from reappearing after the song
        // is linked again.
        if (!linked) _offsetPanelOpen = false;
        OffsetPanel.Visibility = linked && _offsetPanelOpen && !_editing ? Visibility.Visible : Visibility.Collapsed;
        OffsetValueText.Text = LyricsTimeline.Format(lyrics.CurrentLyricsOffsetSeconds) + " 秒";
        // Previewing needs this song to be on the player.
        OffsetPreviewButton.IsEnabled = IsCurrentSongOnPlayer();

        var problem = LyricsManager.LinksFileProblem;
        LinksProblemPanel.Visibility = problem != null ? Visibility.Visible : Visibility.Collapsed;
        if (problem != null)
            LinksProblemText.Text = $"歌詞の共有の設定 (_links.json) を読めないため、共有を使わずに開いています。ファイルは書き換えません。({problem})";

        var proposal = lyrics.CurrentProposal;
        // A proposal is shown only outside edit mode and only when it belongs to the current song
        // key.
        var showProposal = proposal != null && !_editing && LyricsKeys.Same(proposal.SongKey, lyrics.CurrentSongKey);
        ProposalPanel.Visibility = showProposal ? Visibility.Visible : Visibility.Collapsed;
        if (showProposal)
        {
            ProposalText.Text = proposal.Message;
            ProposalAcceptButton.Content = proposal.AcceptLabel;
        }

        // Must run before the visibility below is computed, because KaraokeInfoPanel's visibility
        // is read there.
        UpdateKaraokeInfo();
        // The container is visible whenever at least one of its child panels is visible.
        LinkInfoPanel.Visibility =
            LinkHeaderPanel.Visibility == Visibility.Visible
            || OffsetPanel.Visibility == Visibility.Visible
            || LinksProblemPanel.Visibility == Visibility.Visible
            || ProposalPanel.Visibility == Visibility.Visible
            || SharedEditNotice.Visibility == Visibility.Visible
            || KaraokeInfoPanel.Visibility == Visibility.Visible
                ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateNoLyricsPanel()
    {
        // The missing-target state needs a non-receiver that is linked to lyrics that cannot be
        // found.
        var missing = !lyrics.IsReceiver && lyrics.IsCurrentLyricsLinked && lyrics.IsLinkTargetMissing;
        NoLyricsTitle.Text = missing
            ? "リンク先の歌詞「" + lyrics.CurrentLyricsKey + "」が見つかりません"
            : "この曲の歌詞はまだありません";
        WriteLyricsButton.Visibility = missing ? Visibility.Collapsed : Visibility.Visible;
        UseOtherLyricsButton.Visibility = missing ? Visibility.Collapsed : Visibility.Visible;
        // The button stays visible when links cannot be edited, but it is disabled.
        UseOtherLyricsButton.IsEnabled = lyrics.CanEditLinks;
        UnlinkMissingButton.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>共有している歌詞を初めて直すときに、一度だけ知らせる。</summary>
    private void ShowSharedEditNoticeOnce()
    {
        var shareCount = lyrics.CurrentLyricsShareCount;
        var lyricsKey = lyrics.CurrentLyricsKey;
        // Only lyrics shared by two or more songs, and with a key, get the notice.
        if (shareCount <= 1 || string.IsNullOrEmpty(lyricsKey)) return;
        // HashSet.Add returns false for a sanitized key already seen, so the notice appears at
        // most once per key while this set lives.
        if (!sharedEditNoticeShown.Add(LyricsKeys.Sanitize(lyricsKey))) return;
        SharedEditNoticeText.Text = $"この歌詞は {shareCount} 曲で共有しています。直すと全部に効きます";
        SharedEditNotice.Visibility = Visibility.Visible;
        // The container is shown directly, without a full UpdateLinkUi pass.
        LinkInfoPanel.Visibility = Visibility.Visible;
    }

    private void SharedEditNoticeClose_Click(object sender, RoutedEventArgs e)
    {
        SharedEditNotice.Visibility = Visibility.Collapsed;
        // Recomputes whether the container still has any visible child now that the notice is
        // hidden.
        UpdateLinkUi();
    }

    /// <summary>補正があるときは状態表示に歌詞の時刻であることを書き添える。同じ入力なら前の文字列を使い回す。</summary>
    private string StatusSuffix(string state)
    {
        // A receiver always treats the offset as 0, so the state text passes through unchanged.
        var offset = lyrics.IsReceiver ? 0 : lyrics.CurrentLyricsOffsetSeconds;
        if (offset == 0) return state;
        // The cache compares the state by reference. The same string instance with the same offset
        // reuses the built text, and any other instance rebuilds it.
        if (offset != _statusSuffixOffset || !ReferenceEquals(state, _statusSuffixState))
        {
            _statusSuffixOffset = offset;
            _statusSuffixState = state;
            _statusSuffixText = state + "\u3000歌詞の時刻 (補正 " + LyricsTimeline.Format(offset) + " 秒)";
        }
        return _statusSuffixText;
    }

    private bool IsCurrentSongOnPlayer()
    {
        var song = lyrics.CurrentSongKey;
        // Compares the song key built from the player's file path with the current song key.
        return bgmPlayer.FileReader != null
            && !string.IsNullOrEmpty(song)
            && LyricsKeys.Same(LyricsManager.MakeSongKey(bgmPlayer.FilePath), song);
    }

    private void LinkMenuButton_Click(object sender, RoutedEventArgs e)
    {
        var flyout = new MenuFlyout();
        // Edit mode replaces the link items with timing edit items. The display delay and
        // appearance items are always added.
        if (_editing) AddTimingEditMenuItems(flyout);
        else if (!lyrics.IsReceiver && !string.IsNullOrEmpty(lyrics.CurrentSongKey)) AddLinkMenuItems(flyout);
        AddDisplayDelayMenuItem(flyout);
        AddAppearanceMenuItems(flyout);
        flyout.ShowAt(LinkMenuButton);
    }

    private void AddLinkMenuItems(MenuFlyout flyout)
    {
        // The link state is refreshed before CanEditLinks and the linked flag are read for the
        // item states.
        lyrics.RefreshLinkState();
        var canEdit = lyrics.CanEditLinks;
        var linked = lyrics.IsCurrentLyricsLinked;

        var useOther = new MenuFlyoutItem { Text = "ほかの曲の歌詞を使う…" };
        // Using another song's lyrics is offered only while this song is not linked. The offset
        // and unlink items need a link.
        useOther.IsEnabled = canEdit && !linked;
        useOther.Click += (_, _) => RunLinkAction(ShowUseOtherLyricsDialogAsync);
        flyout.Items.Add(useOther);

        var offset = new MenuFlyoutItem { Text = "この曲の補正秒…" };
        offset.IsEnabled = canEdit && linked;
        ToolTipService.SetToolTip(offset, linked
            ? "この曲と歌詞の時間のずれを直します。この曲に保存し、一緒にいる全員の歌詞にも効きます"
            : "ほかの曲の歌詞を使っている (リンクしている) 曲だけで使えます。画面共有の遅れには「表示の遅れ補正」を使います");
        // Only sets the flag. UpdateLinkUi then shows the panel, provided the song is linked and
        // not in edit mode.
        offset.Click += (_, _) =>
        {
            _offsetPanelOpen = true;
            UpdateLinkUi();
        };
        flyout.Items.Add(offset);

        var unlink = new MenuFlyoutItem { Text = "リンクを外す…" };
        unlink.IsEnabled = canEdit && linked;
        unlink.Click += (_, _) => RunLinkAction(ShowUnlinkDialogAsync);
        flyout.Items.Add(unlink);

        flyout.Items.Add(new MenuFlyoutSeparator());

        var merge = new MenuFlyoutItem { Text = "重複している歌詞をまとめる…" };
        merge.IsEnabled = canEdit;
        merge.Click += (_, _) => RunLinkAction(ShowMergeDialogAsync);
        flyout.Items.Add(merge);
    }

    /// <summary>共有の操作を一度に一つだけ走らせ、失敗は知らせて、終わったら表示を直す。</summary>
    private async void RunLinkAction(Func<Task> action)
    {
        // A second action started while one is running is ignored without a message.
        if (_linkActionRunning) return;
        _linkActionRunning = true;
        try
        {
            // Any exception from the action is caught here, so this async void method lets none
            // escape to its callers.
            await action();
        }
        catch (Exception ex)
        {
            AppLog.Error("Lyrics", "歌詞の共有の操作に失敗しました", ex);
            Toast.Show("歌詞の共有の操作に失敗しました: " + ex.Message, ToastLevel.Error, this, 4200);
        }
        finally
        {
            // The flag is reset and the UI refreshed whether the action succeeded or failed.
            _linkActionRunning = false;
            UpdateLinkUi();
        }
    }

    private void UseOtherLyricsButton_Click(object sender, RoutedEventArgs e)
        => RunLinkAction(ShowUseOtherLyricsDialogAsync);

    /// <summary>
    /// Builds one candidate row: the key, then the reason (with the offset appended when non-zero)
    /// if there is one, then the preview or a placeholder when the preview is empty.
    /// </summary>
    private static FrameworkElement BuildCandidateRow(LyricsLinkCandidate candidate)
    {
        var row = new StackPanel { Spacing = 2, Padding = new Thickness(0, 4, 0, 4) };
        var name = UiStyles.Text(candidate.LyricsKey, TextRole.Body);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(name);
        if (candidate.Reason != null)
        {
            var reason = candidate.OffsetSeconds != 0
                ? candidate.Reason + "・補正 " + LyricsTimeline.Format(candidate.OffsetSeconds) + " 秒"
                : candidate.Reason;
            row.Children.Add(UiStyles.Text(reason, TextRole.Caption));
        }
        var preview = UiStyles.Text(candidate.Preview.Length > 0 ? candidate.Preview : "(先頭の行が読めません)", TextRole.Caption);
        preview.TextTrimming = TextTrimming.CharacterEllipsis;
        row.Children.Add(preview);
        return row;
    }

    /// <summary>
    /// Returns the same TextBlock, so it can be used inline in an expression.
    /// </summary>
    private static TextBlock Wrap(TextBlock text)
    {
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    /// <summary>
    /// Flips the panel flag. UpdateLinkUi decides the actual visibility.
    /// </summary>
    private void OffsetToggleButton_Click(object sender, RoutedEventArgs e)
    {
        _offsetPanelOpen = !_offsetPanelOpen;
        UpdateLinkUi();
    }

    /// <summary>ボタンの Tag の秒数だけ補正を足す。"reset" なら 0 に戻す。</summary>
    private void OffsetStepButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag must be a string. For example, with the offset at 0.5, a Tag of "-0.1"
        // gives 0.4, while "reset" gives 0.
        if (sender is not FrameworkElement { Tag: string step }) return;
        var seconds = step == "reset"
            ? 0
            : lyrics.CurrentLyricsOffsetSeconds + double.Parse(step, CultureInfo.InvariantCulture);
        // On failure the error is shown in a toast. The UI is refreshed either way.
        if (!lyrics.SetCurrentLinkOffset(seconds, out var error))
            Toast.Show("補正秒を変えられませんでした: " + error, ToastLevel.Error, this, 4200);
        UpdateLinkUi();
    }
}
