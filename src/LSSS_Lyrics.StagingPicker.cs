/*
 * Handles the staging side of the lyrics window: the auto-pick pool grid for the active pattern,
 * the effect and font picker windows opened from a lyric row, the per-row effect thumbnails drawn
 * into Win2D canvases, and renaming or deleting the active pattern. Changes go through EditStaging
 * with a lambda that edits the working document and returns whether anything changed plus an
 * optional message, and the affected views are redrawn afterwards. The two picker windows live in
 * fields, are reused while open, and are cleared by the host's Closed callback or by
 * CloseStagingPickers. All row thumbnails share one sheet and device, and while the sheet has
 * undrawn cells a single "driver" canvas keeps redrawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PribeZa;

// ◆ 歌詞のステージング。
public sealed partial class LSSS_Lyrics
{
    #region おまかせの候補

    /// <summary>
    /// Rebuilds the grid from the whole effect catalog in catalog order, then checks each entry
    /// whose storage name is in the active pattern's pool; with no pattern or no pool the empty
    /// fallback list leaves every box unchecked. Nothing happens if the grid widget is absent.
    /// </summary>
    void UpdateStagingPoolGrid()
    {
        var w = stagingPoolGrid;
        if (w == null) return;
        var pattern = StagingDoc()?.ActivePattern;
        var pool    = pattern?.Base?.Pool ?? new List<string>();

        // 一覧は演出のカタログの並びのまま。おまかせの候補に入っている演出にはチェックを入れる
        var look = stagingLook;
        // 見本の字は先頭行の歌詞の区切り
        var sample = stagingLines.Count > 0 ? stagingLines[0].SectionText : null;
        if (w.Sheet is var sheet)
        {
            sheet.SetLook(look);
            sheet.SetText(sample);
            var list = WorldMvLyricsCatalog.Effects;
            var entries = new List<WorldMvLyricsThumbnail>(list.Count);
            // Entries are built one per catalog effect, so sheet index i matches list[i];
            // SetChecked below and ToggleStagingPool both rely on that.
            foreach (var e in list) entries.Add(new WorldMvLyricsThumbnail(
                e, null, WorldMvLyricsCatalog.DisplayName(e), null, true));
            sheet.SetEntries(entries);
            for (int i = 0; i < list.Count; i++)
                sheet.SetChecked(i, pool.Contains(WorldMvLyricsCatalog.StorageName(list[i])));
        }
        w.Refresh();
    }

    // おまかせの候補に演出を 1 つ入れる/抜く
    void ToggleStagingPool(int index)
    {
        // The index is a catalog position as shown in the grid; an out-of-range value is ignored.
        var list = WorldMvLyricsCatalog.Effects;
        if (index < 0 || index >= list.Count) return;
        var name = WorldMvLyricsCatalog.StorageName(list[index]);
        EditStaging(doc =>
        {
            var pattern = doc.ActivePattern;
            if (pattern == null) return (false, null);
            pattern.Base ??= new LyricsStagingBase();
            pattern.Base.Pool ??= new List<string>();
            // Remove returning true means the name was in the pool and is now taken out; otherwise
            // it is added unless the pool already holds 64 names, in which case the edit is
            // refused with a message. With 64 entries, clicking an unchecked effect is refused,
            // while clicking a checked one drops the count to 63.
            if (!pattern.Base.Pool.Remove(name))
            {
                if (pattern.Base.Pool.Count >= 64)
                    return (false, "おまかせの候補は 64 種までです");
                pattern.Base.Pool.Add(name);
            }
            // An empty pool and then an empty base fall back to null, so removing the last name
            // can drop Base entirely when nothing else is set in it.
            if (pattern.Base.Pool.Count == 0) pattern.Base.Pool = null;
            if (pattern.Base.IsEmpty) pattern.Base = null;
            pattern.Updated = LyricsStaging.FormatTime(DateTimeOffset.Now);
            return (true, null);
        });
        // The grid is redrawn from the stored pool whether or not the edit went through, so check
        // boxes match what is saved.
        UpdateStagingPoolGrid();
    }

    // おまかせの候補をまとめて入れ替える (null・空は候補なし)
    void SetStagingPool(List<string> pool)
    {
        EditStaging(doc =>
        {
            var pattern = doc.ActivePattern;
            // Nothing to do when both the stored pool and the new one are null; an empty list
            // still goes on and is stored as null. A non-empty list is stored as the same instance
            // the caller passed.
            if (pattern == null || (pattern.Base?.Pool == null && pool == null)) return (false, null);
            pattern.Base ??= new LyricsStagingBase();
            pattern.Base.Pool = pool is { Count: > 0 } ? pool : null;
            if (pattern.Base.IsEmpty) pattern.Base = null;
            pattern.Updated = LyricsStaging.FormatTime(DateTimeOffset.Now);
            return (true, null);
        });
        UpdateStagingPoolGrid();
    }

    #endregion

    #region 歌詞ペイン

    void StagingSeekButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Only rows with a time can seek; a row whose Seconds is null is ignored.
        if ((sender as Microsoft.UI.Xaml.FrameworkElement)?.Tag is not StagingLineItem it
            || it.Seconds is not { } s) return;
        // Seeks only when a file is loaded and the player holds the song these lyrics belong to.
        // The row time is mapped with ToPlaybackSeconds and started 2 seconds early, clamped at 0:
        // a line mapping to 30 s starts at 28 s, one mapping to 1.5 s starts at 0.
        if (bgmPlayer.FileReader == null || !IsCurrentSongOnPlayer()) return;
        // 行の 2 秒前から鳴らす
        bgmPlayer.SeekSeconds(Math.Max(0, lyrics.ToPlaybackSeconds(s) - 2));
    }

    // 「演出」: 選んでいる行に付ける演出を選ぶ窓を開く
    void StagingEffectButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        OpenStagingPicker(sender, forFont: false);
    }

    // 「書体」も同じ作りの窓で選ぶ
    void StagingFontButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        OpenStagingPicker(sender, forFont: true);
    }

    /// <summary>
    /// Any exception while building the target or creating the window is logged and shown in the
    /// staging error area instead of leaving the click handler.
    /// </summary>
    void OpenStagingPicker(object sender, bool forFont)
    {
        try { OpenStagingPickerCore(sender, forFont); }
        catch (Exception ex)
        {
            AppLog.Warn("Lyrics", "演出・書体の一覧を開けませんでした", ex);
            ShowStagingError("一覧を開けませんでした (" + ex.Message + ")");
        }
    }

    void OpenStagingPickerCore(object sender, bool forFont)
    {
        // The row comes from the button's Tag; clicks from other senders are ignored.
        if (sender is not Microsoft.UI.Xaml.FrameworkElement fe || fe.Tag is not StagingLineItem clicked) return;

        var pattern = StagingDoc()?.ActivePattern;
        if (pattern == null || !lyrics.CanEditStaging)
        {
            // パターンが無いと、行ごとの指定を書く先が無い
            ShowStagingError("行ごとの指定は、パターンを選んで (または [新規] で作って) から付けられます");
            return;
        }

        // 押した行が選びに入っていなければ、その行だけを選び直す
        if (!StagingList.SelectedItems.Contains(clicked))
        {
            // A multi-row selection that already contains the clicked row is kept, so the picker
            // applies to all of those rows.
            StagingList.SelectedItems.Clear();
            StagingList.SelectedItems.Add(clicked);
        }
        var kind = forFont ? LyricsStagingPickerKind.Font : LyricsStagingPickerKind.Effect;
        var target = BuildStagingPickerTarget(kind, pattern);
        // The ref local aliases whichever field matches the kind, so assigning picker stores the
        // new window in that field. An open picker of the same kind is retargeted and reused
        // instead of opening a second one.
        ref var picker = ref (forFont ? ref stagingFontPicker : ref stagingEffectPicker);
        if (picker == null)
        {
            picker = new LyricsStagingPickerWindow(kind, StagingPickerHost(), target);
        }
        else
        {
            picker.SetTarget(target);
        }
        picker.Activate();
    }

    // 選ぶ窓から歌詞ウィンドウへの呼び戻しの束
    LyricsStagingPickerHost StagingPickerHost() => stagingPickerHost ??= new LyricsStagingPickerHost
    {
        Choose     = OnStagingPickerChosen,
        Fonts      = StagingFonts,
        Look       = stagingLook,
        Undo       = () => { if (_stagingOpen) UndoStaging(); },
        Closed     = window =>
        {
            // Comparing by reference clears only the field that holds this very window, so the
            // next click on that kind creates a fresh one. The host itself is built once and
            // cached, so Look keeps the stagingLook value read at that time.
            if (ReferenceEquals(stagingEffectPicker, window)) stagingEffectPicker = null;
            if (ReferenceEquals(stagingFontPicker, window)) stagingFontPicker = null;
        },
        Owner          = () => { try { return LyricsAppWindow(); } catch (Exception ex) { AppLog.Warn("Lyrics", "歌詞ウィンドウの位置を引けませんでした", ex); return null; } },
        ActivateOwner  = () => { try { Activate(); } catch (Exception ex) { AppLog.Warn("Lyrics", "歌詞ウィンドウを前へ出せませんでした", ex); } },
        Sibling        = kind =>
        {
            // Gives a picker the AppWindow of the other kind's window, or null when that one is
            // not open or its AppWindow cannot be read.
            var other = kind == LyricsStagingPickerKind.Effect ? stagingFontPicker : stagingEffectPicker;
            try { return other?.AppWindow; }
            catch (Exception ex) { AppLog.Warn("Lyrics", "もう 1 つの選ぶ窓の位置を引けませんでした", ex); return null; }
        },
    };

    // 選ぶ窓へ、いま選んでいる行とパターンの姿を渡す
    LyricsStagingPickerTarget BuildStagingPickerTarget(
        LyricsStagingPickerKind kind, LyricsStagingPattern pattern)
    {
        // Selected rows sorted by Index; the topmost one supplies the title, sample text, font and
        // available seconds.
        var selo = StagingList.SelectedItems.OfType<StagingLineItem>().OrderBy(x => x.Index).ToList();
        var item = selo.Count > 0 ? selo[0] : null;
        // reason is null only when editing is possible and at least one row is selected; otherwise
        // it is the text the picker shows.
        var reason = pattern == null || !lyrics.CanEditStaging
            ? "パターンを使っていないので、行ごとの指定は付けられません。歌詞ウィンドウでパターンを選ぶか [新規] で作ってください"
            : item == null ? "歌詞ウィンドウで行を選んでください (Shift / Ctrl で複数の行を選ぶと、まとめて変えられます)" : null;
        // 選んだ行すべてで同じ指定なら、それをいまの値として渡す
        var font = kind == LyricsStagingPickerKind.Font;
        bool common = false; string current = null;
        if (pattern != null && selo.Count > 0)
        {
            var text = lyrics.CurrentText ?? "";
            var values = new List<string>(selo.Count);
            foreach (var t in selo)
            {
                // Each row's stored line is looked up by index in the current lyric text and
                // turned into a designation; a row with no stored line passes null to the
                // designation helper. Common then gets a case-insensitive comparer for fonts and
                // an ordinal one for effects.
                var line = LyricsStaging.FindLine(pattern, text, t.Index);
                values.Add(font ? LyricsStagingHoldRules.FontDesignation(line?.Font)
                                : LyricsStagingHoldRules.EffectDesignation(line?.Fx));
            }
            (common, current) = LyricsStagingPickerRules.Common(values, font ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
        }
        // Title is the no-selection text, time plus text for one row, or the count with the first
        // row's text for several, e.g. three rows give "3 行まとめて (「first」ほか)". AvailableSeconds
        // falls back to 4 with no row.
        return new LyricsStagingPickerTarget(
            item == null ? "行が選ばれていません"
                : selo.Count == 1 ? item.TimeText + "　" + item.Text
                : $"{selo.Count} 行まとめて (「{item.Text}」ほか)",
            item?.SectionText ?? "",
            item?.LineFont,
            item?.AvailableSeconds ?? 4,
            common, current, reason);
    }

    // 開いている選ぶ窓の案内を、次の折にいまの行・パターンへ渡し直す
    void QueueStagingPickerRefresh()
    {
        // The flag merges a burst of calls into one dispatcher callback; nothing is queued while
        // neither picker is open.
        if (stagingPickerRefreshQueued || (stagingEffectPicker == null && stagingFontPicker == null)) return;
        stagingPickerRefreshQueued = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            // Reset before refreshing so a change made later can queue another pass.
            stagingPickerRefreshQueued = false;
            RefreshStagingPickers(StagingDoc()?.ActivePattern);
        });
    }

    /// <summary>
    /// Each open picker gets a fresh target built from the current selection; a null picker is
    /// skipped.
    /// </summary>
    void RefreshStagingPickers(LyricsStagingPattern pattern)
    {
        stagingEffectPicker?.SetTarget(BuildStagingPickerTarget(LyricsStagingPickerKind.Effect, pattern));
        stagingFontPicker?.SetTarget(BuildStagingPickerTarget(LyricsStagingPickerKind.Font, pattern));
    }

    // 選ぶ窓を閉じる
    void CloseStagingPickers()
    {
        // Loops over an array of the two references so the fields can be set to null without
        // affecting the loop; both fields end up null even if a Close throws.
        foreach (var picker in new[] { stagingEffectPicker, stagingFontPicker })
        {
            if (ReferenceEquals(picker, null)) continue;
            try { picker.Close(); }
            catch (Exception ex) { AppLog.Warn("Lyrics", "演出・書体を選ぶ窓を閉じられませんでした", ex); }
        }
        stagingEffectPicker = null;
        stagingFontPicker = null;
    }

    // 選ぶ窓で演出・書体を選んだ: 選んでいる行すべてにまとめて書く
    void OnStagingPickerChosen(LyricsStagingPickerKind kind, string value)
    {
        // Targets are the selected rows' indices in ascending order, read at the moment of the
        // choice rather than when the picker opened.
        var targets = StagingList.SelectedItems.OfType<StagingLineItem>().Select(t => t.Index).OrderBy(i => i).ToList();
        if (targets.Count == 0) return;
        var forFont = kind == LyricsStagingPickerKind.Font;
        var text = lyrics.CurrentText ?? "";
        bool changed = EditStaging(doc =>
        {
            var pattern = doc.ActivePattern;
            if (pattern == null) return (false, null);
            // SetLine receives the effect flag and value or the font flag and value, with the
            // other pair passed as false and null; any records whether at least one row changed,
            // and only then is Updated stamped.
            bool any = false;
            foreach (var t in targets)
                any |= forFont ? LyricsStaging.SetLine(pattern, text, t, false, null, true, value)
                               : LyricsStaging.SetLine(pattern, text, t, true, value, false, null);
            if (any) pattern.Updated = LyricsStaging.FormatTime(DateTimeOffset.Now);
            return (any, null);
        });
        // A non-null, non-reset choice goes to the front of its recent list, capped at 8, using
        // the same per-kind comparers.
        if (value != null && !LyricsStagingNames.IsReset(value)) // 「通常」は履歴に残さない
        {
            var picker = appSetting.lyricsStagingPicker ??= new AppSetting.LyricsStagingPickerSetting();
            if (forFont)
                picker.recentFonts = LyricsStagingPickerRules.PushRecent(picker.recentFonts, value, StringComparer.OrdinalIgnoreCase, 8);
            else
                picker.recentEffects = LyricsStagingPickerRules.PushRecent(picker.recentEffects, value, StringComparer.Ordinal, 8);
            AppSetting.RequestSave();
            // When EditStaging reported no change, the pickers are refreshed here directly.
            if (!changed) RefreshStagingPickers(StagingDoc()?.ActivePattern);
        }
        if (forFont && value != null && !LyricsStagingNames.IsReset(value))
            AskStagingFont(value);
    }

    // 行ごとの演出の絵 (一覧のマスの番号が行の絵の位置)
    void UpdateStagingRowThumbs(List<WorldMvLyricsThumbnail> entries)
    {
        // One sheet, created lazily without check boxes, serves every row canvas; each canvas
        // draws only the cell at its row's Position.
        var sheet = stagingRowSheet ??= new WorldMvLyricsThumbnailSheet
        {
            ShowCheckBoxes = false,
            LabelFontSpec = AppFonts.Win2DFamily(FontRole.UiText),
            LabelFontSize = 12,
        };
        sheet.SetLook(stagingLook);
        sheet.SetEntries(entries);
        // Undrawn cells remain, so the driver is dropped and every loaded canvas invalidated; the
        // next Draw elects a new driver.
        if (sheet.PendingCount == 0) return;

        // 描き残しがあるので、運び役を決め直して載っている行を描き直す
        stagingRowDriver = null;
        foreach (var wanted in stagingRowLoaded) wanted.Invalidate();
    }

    void StagingThumb_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is not Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl canvas) return;
        // stagingRowCanvases keeps every canvas seen for release on close, while stagingRowLoaded
        // holds only those currently loaded.
        stagingRowCanvases.Add(canvas);
        stagingRowLoaded.Add(canvas);
        canvas.Invalidate();
    }

    void StagingThumb_Unloaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is not Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl canvas) return;
        stagingRowLoaded.Remove(canvas);
        stagingRowWaiting.Remove(canvas);
        // A successor is needed only when the leaving canvas was the driver; invalidating the
        // first loaded canvas makes its Draw take over.
        if (!ReferenceEquals(stagingRowDriver, canvas)) return;
        stagingRowDriver = null;
        // 運び役が外れたら、載っている行の 1 つに引き継がせる
        foreach (var wanted in stagingRowLoaded) { wanted.Invalidate(); break; }
    }

    void StagingThumb_DataContextChanged(Microsoft.UI.Xaml.FrameworkElement sender,
        Microsoft.UI.Xaml.DataContextChangedEventArgs args)
    {
        (sender as Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl)?.Invalidate();
    }

    void StagingThumb_CreateResources(Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl sender,
        Microsoft.Graphics.Canvas.UI.CanvasCreateResourcesEventArgs args)
    {
        using var blackDuty = UiNoPumpWait.Enter();
        var device = sender.Device;
        // Work happens only when the device really differs: the sheet is told the device changed
        // and every loaded canvas redraws.
        if (ReferenceEquals(stagingRowDevice, device)) return;
        stagingRowDevice = device;
        stagingRowSheet?.DeviceChanged();
        foreach (var canvas in stagingRowLoaded) canvas.Invalidate();
    }

    void StagingThumb_Draw(Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl sender,
        Microsoft.Graphics.Canvas.UI.Xaml.CanvasDrawEventArgs args)
    {
        var sheet = stagingRowSheet;
        var device = stagingRowDevice;
        if (sheet is null || device is null) return;
        // Skips rows with a hidden thumbnail or a Position outside the sheet; the uint cast turns
        // a negative Position into the too-large case.
        if (sender.DataContext is not StagingLineItem item
            || item.ThumbVisibility != Microsoft.UI.Xaml.Visibility.Visible
            || (uint)item.Position >= (uint)sheet.Count) return;

        using var blackDuty = UiNoPumpWait.Enter();
        try
        {
            // シートの 1 マスは 256 四方なので、板の大きさに合わせて縮める
            var rect = WorldMvLyricsThumbnailSheet.ThumbRect(item.Position, 256);
            // Translates so the 256-square cell's corner sits at the origin, then scales to the
            // canvas width; a 64-wide canvas gives 0.25.
            float scale = (float)(sender.ActualWidth / 256);
            args.DrawingSession.Transform =
                System.Numerics.Matrix3x2.CreateTranslation(-(float)rect.X, -(float)rect.Y) *
                System.Numerics.Matrix3x2.CreateScale(scale);
            sheet.Draw(args.DrawingSession, device, sender.Dpi, 256, Environment.TickCount64);
        }
        catch (Exception ex) when (device.IsDeviceLost(ex.HResult))
        {
            // Device loss is rethrown so Win2D can recreate the device and raise CreateResources
            // again; other failures are logged only on the first occurrence.
            throw;
        }
        catch (Exception ex)
        {
            if (stagingRowDrawFailures++ == 0) AppLog.Warn("Lyrics", "行の演出の絵を描けませんでした", ex);
        }

        if (sheet.PendingCount > 0)
        {
            // The canvas is marked waiting; it becomes or stays driver when there is none, it
            // already is, or the old driver is no longer loaded, and only the driver invalidates
            // itself, so one canvas keeps the sheet rendering instead of all.
            stagingRowWaiting.Add(sender);
            // 描き残しがある間は、運び役の 1 枚だけが描き直しを続ける
            if (stagingRowDriver == null || ReferenceEquals(stagingRowDriver, sender) || !stagingRowLoaded.Contains(stagingRowDriver))
            {
                stagingRowDriver = sender;
                sender.Invalidate();
            }
        }
        else if (stagingRowWaiting.Count > 0)
        {
            // 描き残しが無くなったら、待っていた行を描き直させる
            stagingRowDriver = null;
            // The sheet has finished, so the other waiting canvases redraw once to show their
            // cells; a hovered row then keeps invalidating itself below.
            foreach (var wanted in stagingRowWaiting) if (!ReferenceEquals(wanted, sender)) wanted.Invalidate();
            stagingRowWaiting.Clear();
        }

        // ポインターが載っている行は動かし続ける
        if (sheet.HoverIndex == item.Position) sender.Invalidate();
    }

    // 行の絵の上にポインターが載っている間は、その 1 マスを動かす
    void StagingThumb_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is not Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl { DataContext: StagingLineItem item } canvas
            || stagingRowSheet is not { } sheet
            || item.ThumbVisibility != Microsoft.UI.Xaml.Visibility.Visible) return;
        // Marks this cell as hovered with a start time; Draw keeps invalidating while HoverIndex
        // equals this row's Position.
        sheet.SetHover(item.Position, Environment.TickCount64);
        canvas.Invalidate();
    }

    void StagingThumb_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is not Microsoft.Graphics.Canvas.UI.Xaml.CanvasControl canvas
            || stagingRowSheet is not { } sheet) return;
        // Hover is cleared only if it still points at this row, so a pointer that already entered
        // another row keeps that row's hover.
        if (canvas.DataContext is StagingLineItem item && sheet.HoverIndex == item.Position) sheet.SetHover(-1, Environment.TickCount64);
        canvas.Invalidate();
    }

    // 歌詞ウィンドウを閉じるとき: 行の絵も道具も残さない
    void ReleaseStagingRowThumbs()
    {
        foreach (var canvas in stagingRowCanvases)
        {
            // Canvases are detached and all lists emptied before the sheet is disposed and the
            // device dropped; a later Draw finds them null and returns.
            try { canvas.RemoveFromVisualTree(); }
            catch (Exception ex) { AppLog.Warn("Lyrics", "行の演出の絵を外せませんでした", ex); }
        }
        stagingRowCanvases.Clear();
        stagingRowLoaded.Clear();
        stagingRowWaiting.Clear();
        stagingRowDriver = null;
        stagingRowSheet?.Dispose();
        stagingRowSheet = null;
        stagingRowDevice = null;
    }

    #endregion
    #region パターンの名前変え・消し

    // いまのパターンの名前を変える
    async Task RenameStagingPatternAsync()
    {
        try
        {
            var pattern = StagingDoc()?.ActivePattern;
            if (pattern == null || !lyrics.CanEditStaging) return;
            // A null name means the prompt was cancelled.
            var name = await AskPatternNameAsync("パターンの名前", pattern.Name ?? "");
            if (name == null) return;
            var id = pattern.Id ?? "";
            EditStaging(work =>
            {
                // The pattern is looked up again by Id inside the edit rather than using the
                // object read above. The name from UniqueName is passed this id, and when it
                // equals the current name no change is reported.
                var target = work.FindPattern(id);
                if (target == null) return (false, null);
                var unique = LyricsStaging.UniqueName(work, name, id);
                if (target.Name == unique) return (false, null);
                target.Name = unique;
                target.Updated = LyricsStaging.FormatTime(DateTimeOffset.Now);
                return (true, null);
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn("Lyrics", "パターンの名前を変えられませんでした", ex);
        }
    }

    async Task DeleteStagingPatternAsync()
    {
        try
        {
            var pattern = StagingDoc()?.ActivePattern;
            // A XamlRoot is required to host the confirmation dialog.
            if (pattern == null || !lyrics.CanEditStaging || Content?.XamlRoot == null) return;
            var dlg = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = Content.XamlRoot,
                Title = "パターンを削除",
                Content = $"「{pattern.Name}」を削除しますか？ (Ctrl+Z で戻せます)",
                PrimaryButtonText = "削除",
                CloseButtonText = "キャンセル",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close,
            };
            if (await DialogHost.ShowAsync(dlg) != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;
            var id = pattern.Id ?? "";
            EditStaging(work =>
            {
                // Removes every pattern with this id, ignoring case; "is not > 0" covers both a
                // null Patterns list and nothing removed. When the deleted pattern was active,
                // Active is cleared.
                if (work.Patterns?.RemoveAll(p => p != null
                    && string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) is not > 0) return (false, null);
                // 消したのが使っているパターンなら、使うパターンを外す
                if (string.Equals(work.Active, id, StringComparison.OrdinalIgnoreCase)) work.Active = null;
                return (true, null);
            });
        }
        catch (Exception ex)
        {
            AppLog.Warn("Lyrics", "パターンを削除できませんでした", ex);
        }
    }

    #endregion
}
