/*
 * Drives the lyrics window's line highlighting, countdown text and status readout, and handles the
 * plain-text edit mode for timestamp-tagged lyrics. BgmTimer_Tick picks a position source each
 * tick. A receiver uses the remote position, extrapolated by the age of the last update; otherwise
 * it uses the local player time converted to lyrics seconds. It then formats StatusText and calls
 * UpdateHighlightForTime, which rewrites IsActive and Countdown on Lines and scrolls a new range
 * into view. While _editing is set, highlighting and position broadcasts stop, and tag insertion,
 * seeks and cursor moves act on LyricsEditor text through the shared line-boundary helpers.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace PribeZa;

public sealed partial class LSSS_Lyrics : Window
{
    /// <summary>
    /// Receivers return at once because their position is handled in BgmTimer_Tick. When stopped,
    /// the raw lyrics time goes through StoppedHighlightSeconds so an end-of-track hold can keep
    /// the last highlight.
    /// </summary>
    void OnTimeUpdated()
    {
        if (lyrics.IsReceiver) return;
        double lyricsSec = lyrics.CurrentBgmSeconds;
        StatusText.Text = FormatPlaybackStatus(lyricsSec);
        UpdateHighlightForTime(bgmPlayer.IsPlaying ? lyrics.ToDisplayLyricsSeconds(lyricsSec) : StoppedHighlightSeconds(lyricsSec));
    }

    /// <summary>
    /// The total comes from the received track duration on a receiver, or else from the local
    /// player total rounded to whole ms. A zero or unknown total shows "--:--". For example, 65.5 s
    /// with a 200000 ms total gives "00:01:05.500 / 00:03:20.000".
    /// </summary>
    string FormatPlaybackStatus(double seconds, string suffix = "")
    {
        long? durationMs = lyrics.IsReceiver
            ? lyrics.ReceivedTrackDurationMs
            : bgmPlayer.TotalTime.TotalMilliseconds > 0
                ? (long)Math.Round(bgmPlayer.TotalTime.TotalMilliseconds, MidpointRounding.AwayFromZero)
                : null;
        string total = durationMs.HasValue ? FormatHmsMs(durationMs.Value / 1000.0) : "--:--";
        return FormatHmsMs(seconds) + " / " + total + suffix;
    }

    /// <summary>
    /// Rounding to whole milliseconds first keeps the fields consistent: 59.9996 becomes 60000 ms
    /// and "00:01:00.000". Hours are not wrapped. For example, 3725.25 s gives ms 3725250, h=1,
    /// m=2, s=5 and "01:02:05.250".
    /// </summary>
    static string FormatHmsMs(double seconds)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) seconds = 0;
        long ms = (long)Math.Round(seconds * 1000.0, MidpointRounding.AwayFromZero);
        long total = ms / 1000;
        int millis = (int)(ms % 1000);
        long h = total / 3600;
        long m = (total / 60) % 60;
        long s = total % 60;
        return $"{h:D2}:{m:D2}:{s:D2}.{millis:D3}";
    }

    // 共有元からの再生位置は行が変わったときだけ送る。
    void BroadcastPosIfRowChanged(double lyricsSec)
    {
        if (lyrics.IsReceiver || _editing) return;
        // The row is the last timed line at or before lyricsSec. The scan stops at the first later
        // tag, so it relies on tags increasing down the list, and untagged lines never count.
        int row = -1;
        for (int i = 0; i < Lines.Count; i++)
        {
            var ts = Lines[i].TimestampSeconds;
            if (!ts.HasValue) continue;
            if (ts.Value <= lyricsSec) row = i; else break;
        }
        // Nothing is sent before the first tag has been reached, and the same row is never sent
        // twice in a row.
        if (row < 0 || row == _lastBroadcastRow) return;
        _lastBroadcastRow = row;
        lyrics.BroadcastPos(row, lyricsSec);
    }

    void UpdateHighlightForTime(double currentSec, bool broadcastPosOnChange = false)
    {
        // While editing, the IsActive and Countdown flags keep whatever values they last had.
        if (_editing) return;
        if (Lines.Count == 0) return;

        int lastBefore = -1;       // 現在の歌詞 = 直近の再生済みタイムを持つ歌詞
        int firstTimed = -1;       // 歌詞がまだ出ていないとき、最初に再生開始するタイムを持つ歌詞
        int next = -1;             // これから再生する最も近い将来のタイム付き歌詞
        double nextTs = 0;
        // This scan uses the same ascending-tag rule as BroadcastPosIfRowChanged: untimed lines
        // are skipped, and the first tag later than currentSec ends the search.
        for (int i = 0; i < Lines.Count; i++)
        {
            var ts = Lines[i].TimestampSeconds;
            if (!ts.HasValue) continue;
            if (firstTimed < 0) firstTimed = i;
            if (ts.Value <= currentSec) lastBefore = i;
            else { next = i; nextTs = ts.Value; break; }
        }

        int activeEnd = 0;
        if (lastBefore >= 0)
        {
            activeEnd = Lines.Count;
            for (int i = lastBefore + 1; i < Lines.Count; i++)
            {
                bool blank = string.IsNullOrWhiteSpace(Lines[i].Text);
                if (blank || Lines[i].TimestampSeconds.HasValue)
                {
                    activeEnd = i;
                    break;
                }
            }
        }

        // 次のタイム付き歌詞の開始5秒前からは毎秒色の変わる点、間隔が長いときはその前に秒数でカウントダウンする。
        string countdownText = "";
        if (next >= 0)
        {
            double untilNext = nextTs - currentSec;
            if (untilNext <= CountdownDotsWindowSec)
            {
                // next always has a tag later than currentSec, so untilNext > 0 and the ceiling is
                // at least 1. The clamp also keeps the index below the array length. For example,
                // 2.3 s left picks entry 3.
                int dotIdx = (int)Math.Ceiling(untilNext);
                countdownText = CountdownDots[Math.Clamp(dotIdx, 1, CountdownDots.Length - 1)];
            }
            else
            {
                var currentTimedLyric = lastBefore >= 0 ? Lines[lastBefore].TimestampSeconds.GetValueOrDefault() : 0;
                // The numeric countdown appears only before the first tag has played, or when the
                // gap from the current timed line to the next one is at least
                // CountdownNumericGapSec. Otherwise no text shows until the dots window.
                bool numericCountdownPhase = lastBefore < 0 || (nextTs - currentTimedLyric) >= CountdownNumericGapSec;
                if (numericCountdownPhase)
                {
                    int secRemain = (int)Math.Ceiling(untilNext);
                    // The string is rebuilt only when the whole-second number changes, so ticks
                    // within the same second reuse the cached text instead of allocating a new
                    // one.
                    if (secRemain != _lastCountdownNumber)
                    {
                        _lastCountdownNumber = secRemain;
                        _lastCountdownNumericText = $"♪ あと {secRemain} 秒";
                    }
                    countdownText = _lastCountdownNumericText;
                }
            }
        }

        // Every line is rewritten on each call. Only the next timed line gets countdown text, and
        // blank lines are never active.
        for (int i = 0; i < Lines.Count; i++)
        {
            bool isActive = lastBefore >= 0 && i >= lastBefore && i < activeEnd && !string.IsNullOrWhiteSpace(Lines[i].Text);
            Lines[i].IsActive = isActive;
            Lines[i].Countdown = i == next ? countdownText : "";
        }

        // Before anything has played, the first timed line is selected so the upcoming lyric is in
        // view. Selection and scrolling happen only when the start changes, not on every tick.
        int rangeStart = lastBefore >= 0 ? lastBefore : firstTimed;
        if (rangeStart >= 0 && rangeStart != _lastActiveRangeStart)
        {
            _lastActiveRangeStart = rangeStart;
            LyricsView.SelectedIndex = rangeStart;
            ScrollRowToCenter(rangeStart);
            // The position is broadcast here only when the caller asks for it. BgmTimer_Tick asks
            // only when there is no display delay.
            if (broadcastPosOnChange && lastBefore >= 0 && !lyrics.IsReceiver)
                lyrics.BroadcastPos(lastBefore, currentSec);
        }
    }

    void OnAutoOpenRequested()
    {
        try
        {
            // Any exception from Activate is discarded, so an auto-open request cannot raise an
            // error.
            Activate();
        }
        catch { }
    }

    void EditButton_Click(object sender, RoutedEventArgs e)
    {
        EnterEditMode();
    }

    void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The editor text is saved before leaving edit mode, with null treated as empty.
        lyrics.SaveForSong(LyricsEditor.Text ?? "");
        ExitEditMode(applyText: true);
    }

    // 歌詞を共有先へ送る。編集中なら保存して編集を終えてから送る。
    void SyncButton_Click(object sender, RoutedEventArgs e)
    {
        if (_editing)
        {
            lyrics.SaveForSong(LyricsEditor.Text ?? "");
            ExitEditMode(applyText: true);
        }
        // When not editing, the current lyrics are broadcast unchanged.
        lyrics.BroadcastLyrics(force: true);
    }

    async void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // As an async void handler, it must catch here; otherwise failures would not be observed.
        // Cancellation is logged as info, other errors as errors.
        try { await CancelEditWithConfirmAsync(); }
        catch (System.OperationCanceledException) { AppLog.Info("Lyrics", "cancel edit failed (canceled)"); }
        catch (Exception ex) { AppLog.Error("Lyrics", "cancel edit failed", ex); }
    }

    void EnterEditMode()
    {
        // _editing is set before UpdateTimingRibbon runs, because the ribbon's visibility depends
        // on it.
        _editing = true;
        lyrics.IsEditing = true;
        UpdateStagingUi();
        LyricsEditor.Text = lyrics.CurrentText ?? "";
        RememberEditOriginal(LyricsEditor.Text ?? "");

        NoLyricsPanel.Visibility = Visibility.Collapsed;
        LyricsView.Visibility = Visibility.Collapsed;
        LyricsEditor.Visibility = Visibility.Visible;
        EditButton.Visibility = Visibility.Collapsed;
        SaveButton.Visibility = Visibility.Visible;
        CancelButton.Visibility = Visibility.Visible;
        TimingRibbonToggleButton.Visibility = Visibility.Visible;
        UpdateTimingRibbon();
        UpdateLinkUi();
        ShowSharedEditNoticeOnce();
    }

    void ExitEditMode(bool applyText)
    {
        // _editing is cleared before UpdateTimingRibbon, so the ribbon collapses.
        // _timingRibbonOpen is left alone, so the open state carries over to the next edit
        // session.
        _editing = false;
        lyrics.IsEditing = false;
        LyricsEditor.Visibility = Visibility.Collapsed;
        LyricsView.Visibility = Visibility.Visible;
        SaveButton.Visibility = Visibility.Collapsed;
        CancelButton.Visibility = Visibility.Collapsed;
        TimingRibbonToggleButton.Visibility = Visibility.Collapsed;
        UpdateTimingRibbon();
        SharedEditNotice.Visibility = Visibility.Collapsed;
        RefreshLyricsView();
        UpdateReceiverModeUi();
    }

    void TimingRibbonToggleButton_Click(object sender, RoutedEventArgs e)
    {
        _timingRibbonOpen = !_timingRibbonOpen;
        UpdateTimingRibbon();
    }

    void UpdateTimingRibbon()
    {
        TimingRibbonToggleButton.Content = _timingRibbonOpen ? "タイミング挿入▲" : "タイミング挿入▼";
        // The ribbon shows only when both editing and toggled open.
        TimingRibbon.Visibility = (_editing && _timingRibbonOpen)
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateTimingShiftPanel();
        UpdateKaraokeRibbon();
    }

    void InsertTimingButton_Click(object sender, RoutedEventArgs e) => InsertTimingAtCursor();

    // カーソル行の先頭に現在の再生位置のタイムタグを入れる（既存のタグは置き換える）。
    void InsertTimingAtCursor()
    {
        if (!_editing) return;
        // The player position is converted to lyrics seconds and floored at 0, so tags are never
        // negative.
        double seconds = Math.Max(
            0.0,
            lyrics.ToLyricsSeconds(bgmPlayer.CurrentTime.TotalSeconds));
        var text = LyricsEditor.Text ?? "";
        int pos = Math.Clamp(LyricsEditor.SelectionStart, 0, text.Length);
        int lineStart = GetLineStart(text, pos);
        int lineEnd = GetLineEnd(text, pos);

        bool currentLineHasTimestamp = LyricsTimestamp.TryParse(
            text.Substring(lineStart, lineEnd - lineStart),
            out _,
            out int oldTimestampLength,
            out var existingStyle);

        // 既存タグがあればその書式を、なければ本文に合った書式を使う。
        string tag = LyricsTimestamp.Format(
            seconds,
            currentLineHasTimestamp ? existingStyle : LyricsTimestamp.PreferredStyle(text));
        LyricsEditor.SelectionStart = lineStart;
        // The selection spans the old tag's length, so an existing tag is overwritten in place and
        // the rest of the line is kept.
        LyricsEditor.SelectionLength = oldTimestampLength;
        LyricsEditor.SelectedText = tag;

        // 最終行なら改行を足し、次の行の先頭へカーソルを置く。
        text = LyricsEditor.Text ?? "";
        int restLineEnd = GetLineEnd(text, lineStart);
        // If the tagged line is the last one, a carriage return is appended so a following line
        // exists for the caret.
        if (restLineEnd >= text.Length)
        {
            LyricsEditor.SelectionStart = text.Length;
            LyricsEditor.SelectionLength = 0;
            LyricsEditor.SelectedText = "\r";
        }

        text = LyricsEditor.Text ?? "";
        int insertCaret = GetLineEnd(text, lineStart);
        // Moving past the line break counts CRLF as one break.
        if (insertCaret < text.Length)
            insertCaret = GetLineBreakEnd(text, insertCaret);

        // 空行は飛ばして、次の空でない行まで進める。
        while (insertCaret < text.Length)
        {
            // Whitespace-only lines are skipped. Example: "A", "", "  ", "B" tagged on A leaves
            // the caret at the start of B. If only blank lines remain, the caret ends at the end
            // of the text.
            int nextLineEnd = GetLineEnd(text, insertCaret);
            string nextLine = text.Substring(insertCaret, nextLineEnd - insertCaret);
            if (!string.IsNullOrWhiteSpace(nextLine)) break;
            if (nextLineEnd >= text.Length) { insertCaret = nextLineEnd; break; }
            insertCaret = GetLineBreakEnd(text, nextLineEnd);
        }

        LyricsEditor.SelectionStart = insertCaret;
        LyricsEditor.SelectionLength = 0;
        // Focus returns to the editor so the next accelerator or keystroke lands there.
        LyricsEditor.Focus(FocusState.Programmatic);
    }

    // TimingRibbon の -5s/+5s は読込済みの音源をシークする。
    void SeekBackButton_Click(object sender, RoutedEventArgs e) => SeekRelative(-SeekStepSeconds);
    void SeekForwardButton_Click(object sender, RoutedEventArgs e) => SeekRelative(+SeekStepSeconds);

    /// <summary>
    /// The accelerators mark the key handled only in edit mode, so outside editing the key passes
    /// on to other handlers.
    /// </summary>
    void SeekBackAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) { if (_editing) { args.Handled = true; SeekRelative(-SeekStepSeconds); } }
    void SeekForwardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) { if (_editing) { args.Handled = true; SeekRelative(+SeekStepSeconds); } }
    void SeekToCursorButton_Click(object sender, RoutedEventArgs e) => SeekToCursorTag();
    void SeekToCursorAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) { if (_editing) { args.Handled = true; SeekToCursorTag(); } }

    void SeekRelative(double deltaSeconds)
    {
        // With no file loaded, seeking does nothing.
        if (bgmPlayer.FileReader == null) return;
        bgmPlayer.SeekSeconds(bgmPlayer.CurrentTime.TotalSeconds + deltaSeconds);
    }

    // カーソル行から上へ遡り、最初に見つかったタイムタグの2秒前へシークする。
    void SeekToCursorTag()
    {
        if (!_editing) return;
        if (bgmPlayer.FileReader == null) return;
        var text = LyricsEditor.Text ?? "";
        int pos = Math.Clamp(LyricsEditor.SelectionStart, 0, text.Length);
        int lineStart = GetLineStart(text, pos);

        double? targetSec = null;
        while (true)
        {
            int lineEnd = GetLineEnd(text, lineStart);
            // Only a tag at the very start of a line counts. Item1 holds the parsed seconds.
            double? found = ParseTimestampPrefix(text.Substring(lineStart, lineEnd - lineStart)).Item1;
            if (found.HasValue)
            {
                targetSec = found;
                break;
            }
            if (lineStart == 0) break;
            int back = lineStart;
            // The preceding LF and then the CR are stepped over, so CRLF counts as one break
            // before the previous line start is found.
            if (back > 0 && text[back - 1] == '\n') back--;
            if (back > 0 && text[back - 1] == '\r') back--;
            lineStart = GetLineStart(text, back);
        }
        if (!targetSec.HasValue) return;
        // The tag is converted back to playback seconds before the pre-roll is subtracted, and the
        // result is floored at 0.
        bgmPlayer.SeekSeconds(Math.Max(0.0, lyrics.ToPlaybackSeconds(targetSec.Value) - SeekPreRollSeconds));
    }

    void MoveCursorUpAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) { if (_editing) { args.Handled = true; MoveEditorCursorLine(-1); } }
    void MoveCursorDownAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args) { if (_editing) { args.Handled = true; MoveEditorCursorLine(+1); } }

    void InsertTimingAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        if (!_editing) return;
        args.Handled = true;
        InsertTimingAtCursor();
    }

    // === エディタ内カーソルの行移動（列維持）===
    void MoveCursorUpButton_Click(object sender, RoutedEventArgs e) => MoveEditorCursorLine(-1);
    void MoveCursorDownButton_Click(object sender, RoutedEventArgs e) => MoveEditorCursorLine(+1);

    // カーソルを1行上下へ動かす（列=文字位置はできるだけ維持し、行末を超えたら行末にクランプ）
    void MoveEditorCursorLine(int delta)
    {
        if (!_editing) return;
        var text = LyricsEditor.Text ?? "";
        int pos = Math.Clamp(LyricsEditor.SelectionStart, 0, text.Length);
        int lineStart = GetLineStart(text, pos);
        int lineEnd = GetLineEnd(text, pos);
        // The column is the caret's offset in its line. On the target line it is clamped to that
        // line's length, so column 7 on a 3-character line lands at its end.
        int column = pos - lineStart;
        int newStart, newEnd;
        if (delta < 0)
        {
            if (lineStart == 0) return;
            // 上の行の先頭まで戻る（直前の改行列を越える）
            int prevCharPos = lineStart;
            // Moving up strips the preceding break, then walks back to the previous line's start.
            // The previous line ends where the break began.
            if (prevCharPos > 0 && text[prevCharPos - 1] == '\n') prevCharPos--;
            if (prevCharPos > 0 && text[prevCharPos - 1] == '\r') prevCharPos--;
            newStart = prevCharPos;
            while (newStart > 0 && text[newStart - 1] != '\n' && text[newStart - 1] != '\r') newStart--;
            newEnd = prevCharPos;
        }
        else
        {
            int breakEnd = GetLineBreakEnd(text, lineEnd);
            // Moving down does nothing when no text follows the break. For example, in "A\r" the
            // empty trailing line is never entered.
            if (breakEnd >= text.Length) return;
            newStart = breakEnd;
            newEnd = GetLineEnd(text, newStart);
        }
        LyricsEditor.SelectionStart = newStart + Math.Min(column, newEnd - newStart);
        LyricsEditor.SelectionLength = 0;
        LyricsEditor.Focus(FocusState.Programmatic);
    }

    static int GetLineStart(string text, int caret)
    {
        // Both '\r' and '\n' count as breaks, and the caret is clamped first, so out-of-range
        // input is safe to pass.
        int pos = Math.Clamp(caret, 0, text.Length);
        while (pos > 0 && text[pos - 1] != '\n' && text[pos - 1] != '\r') pos--;
        return pos;
    }

    static int GetLineEnd(string text, int caret)
    {
        int pos = Math.Clamp(caret, 0, text.Length);
        while (pos < text.Length && text[pos] != '\n' && text[pos] != '\r') pos++;
        return pos;
    }

    /// <summary>
    /// Callers pass a line end. For example, in "A\r\nB" a lineEnd of 1 gives 3, while a lone CR or
    /// LF gives lineEnd + 1.
    /// </summary>
    static int GetLineBreakEnd(string text, int lineEnd)
    {
        if (lineEnd >= text.Length) return text.Length;
        // CRLF・CR・LF をそれぞれ1つの改行として飛ばす
        if (text[lineEnd] == '\r' && lineEnd + 1 < text.Length && text[lineEnd + 1] == '\n') return lineEnd + 2;
        return lineEnd + 1;
    }

    void LyricsView_ItemClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
    {
        if (_editing) return;
        if (!(e.ClickedItem is LineItem item)) return;
        // Selection is set and the row is recorded in _clickedRowNoScroll. It is then broadcast
        // with null seconds, which sends the row without a time.
        LyricsView.SelectedIndex = item.Index;
        // クリックされた行へのスクロールを抑止する
        _clickedRowNoScroll = item.Index;
        lyrics.BroadcastPos(item.Index, null);
    }

    void LyricsView_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        // Each LineItem's IsSelected mirrors the ListView selection so item templates can bind to
        // it.
        foreach (var removed in e.RemovedItems)
        {
            if (removed is LineItem r) r.IsSelected = false;
        }
        foreach (var added in e.AddedItems)
        {
            if (added is LineItem a) a.IsSelected = true;
        }
    }

    // ダブルタップした行（なければ選択中の行）から再生する。編集中・受信側では無効
    void LyricsView_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (_editing || lyrics.IsReceiver) return;
        // The tapped row is used, or else the selected item.
        var item = LineItemFromSource(e.OriginalSource) ?? LyricsView.SelectedItem as LineItem;
        if (item == null) return;
        PlayFromLine(item, 2.0, play: true);
    }

    void BgmTimer_Tick(object sender, object e)
    {
        // Allocation is measured across the whole tick. The finally block records it on every
        // early return as well.
        long allocatedBefore = AllocationDiagnostics.GetThreadAllocatedBytes();
        try
        {
            if (lyrics.IsReceiver)
            {
                if (lyrics.IsSyncStopped)
                {
                    // When sync is stopped, the larger of the received position and the last
                    // estimate is shown, so the display does not jump back. The value is not
                    // passed through display conversion.
                    double syncStoppedSec = _lastReceiverEstimatedSec >= 0
                        ? Math.Max(lyrics.CurrentBgmSeconds, _lastReceiverEstimatedSec)
                        : lyrics.CurrentBgmSeconds;
                    StatusText.Text = FormatPlaybackStatus(syncStoppedSec, " (同期停止)");
                    UpdateHighlightForTime(syncStoppedSec);
                    return;
                }

                // Only an explicit false counts as paused. A null value falls through to
                // extrapolation. A pause resets the estimate to the received position.
                if (lyrics.RemoteIsPlaying == false)
                {
                    double pausedSec = lyrics.CurrentBgmSeconds;
                    _lastReceiverEstimatedSec = pausedSec;
                    StatusText.Text = FormatPlaybackStatus(pausedSec, " (停止中)");
                    UpdateHighlightForTime(StoppedHighlightSeconds(pausedSec));
                    return;
                }

                var age = DateTime.UtcNow - lyrics.CurrentBgmSecondsUpdatedAtUtc;
                // A negative age or a stale update skips extrapolation. Example: 30.0 s received
                // 0.4 s ago gives 30.4. If the last estimate was 30.5, a new 30.35 is held at
                // 30.5, but 30.1, which is 0.4 back, is accepted.
                if (age >= TimeSpan.Zero && age < RemoteTimeFreshWindow)
                {
                    double estimated = lyrics.CurrentBgmSeconds + age.TotalSeconds;
                    // わずかな巻き戻りは無視して表示を揺らさない
                    if (estimated < _lastReceiverEstimatedSec && _lastReceiverEstimatedSec - estimated < 0.3)
                        estimated = _lastReceiverEstimatedSec;
                    _lastReceiverEstimatedSec = estimated;
                    long? durationMs = lyrics.ReceivedTrackDurationMs;
                    // The offset is added back so the end check compares in track time against the
                    // track duration.
                    bool nearEnd = durationMs.HasValue
                        && estimated + lyrics.ReceivedLyricsOffsetSeconds >= durationMs.Value / 1000.0 - EndHoldWindowSec;
                    NotePlayingPosition(estimated, nearEnd);
                    StatusText.Text = FormatPlaybackStatus(estimated);
                    UpdateHighlightForTime(lyrics.ToDisplayLyricsSeconds(estimated));
                    return;
                }

                // When updates are stale, the furthest known position is held and marked as
                // waiting for an update.
                double waitingSec = _lastReceiverEstimatedSec >= 0
                    ? Math.Max(lyrics.CurrentBgmSeconds, _lastReceiverEstimatedSec)
                    : lyrics.CurrentBgmSeconds;
                StatusText.Text = FormatPlaybackStatus(waitingSec, " (更新待ち)");
                UpdateHighlightForTime(lyrics.ToDisplayLyricsSeconds(waitingSec));
                return;
            }

            bool playing = bgmPlayer.IsPlaying;
            double lyricsSec = lyrics.ToLyricsSeconds(bgmPlayer.CurrentTime.TotalSeconds);
            if (!playing)
            {
                StatusText.Text = FormatPlaybackStatus(lyricsSec, StatusSuffix(" (停止中)"));
                UpdateHighlightForTime(StoppedHighlightSeconds(lyricsSec));
                return;
            }

            double totalSec = bgmPlayer.TotalTime.TotalSeconds;
            // Near-end is judged on raw player time against the track length. This is what lets
            // StoppedHighlightSeconds hold the final highlight later.
            NotePlayingPosition(lyricsSec, totalSec > 0 && bgmPlayer.CurrentTime.TotalSeconds >= totalSec - EndHoldWindowSec);
            StatusText.Text = FormatPlaybackStatus(lyricsSec, StatusSuffix(""));
            // With no display delay, highlight and broadcast share one time. Otherwise the
            // highlight uses delayed display time while the broadcast uses the undelayed lyrics
            // time.
            if (lyrics.DisplayDelaySeconds == 0)
            {
                UpdateHighlightForTime(lyricsSec, broadcastPosOnChange: true);
                return;
            }
            UpdateHighlightForTime(lyrics.ToDisplayLyricsSeconds(lyricsSec));
            BroadcastPosIfRowChanged(lyricsSec);
        }
        finally
        {
            AllocationDiagnostics.Record(30, allocatedBefore);
        }
    }

    void NotePlayingPosition(double lyricsSec, bool nearEnd)
    {
        // Clearing _endHoldSec ends any end hold as soon as playback is seen again.
        _lastPlayingSec = lyricsSec;
        _lastPlayingNearEnd = nearEnd;
        _endHoldSec = -1;
    }

    // 終端付近まで再生して止まり位置が戻ったときは、最後の再生位置のハイライトを保つ。
    double StoppedHighlightSeconds(double stoppedSec)
    {
        // Example: playback reached 178.0 near the end, then the player reset to 0. Since 0 < 175,
        // the highlight holds 178 while the stop position stays within 0.05 s of 0. A seek
        // elsewhere cancels the hold. _lastPlayingSec is cleared on every stopped call, so a hold
        // can only start once per stop.
        if (_endHoldSec >= 0)
        {
            if (Math.Abs(stoppedSec - _endHoldStoppedAt) <= 0.05) return _endHoldSec;
            _endHoldSec = -1;
        }
        else if (_lastPlayingSec >= 0 && _lastPlayingNearEnd && stoppedSec < _lastPlayingSec - 3.0)
        {
            _endHoldSec = _lastPlayingSec;
            _endHoldStoppedAt = stoppedSec;
            _lastPlayingSec = -1;
            return _endHoldSec;
        }
        _lastPlayingSec = -1;
        return stoppedSec;
    }
}
