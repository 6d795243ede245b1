/*
 * Exports a playlist to a zip archive and imports one back, and also wires the player tab's
 * metronome controls. Export takes a snapshot of the playlist, builds a plan on a worker, shows a
 * summary, asks for a save path, and runs the write under a modal progress dialog. Import first
 * previews the archive on a worker. A dialog then lets the user either overwrite the first
 * playlist with the same name or create a new one, and pick an audio folder. The import and its
 * Commit run after that. Both paths share RunArchiveProgressAsync, whose archiveCancellation and
 * archiveCommitStarted fields decide whether the run can still be aborted.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;

namespace PribeZa;

public sealed partial class LSSS_Player {
  /// <summary>
  /// This is an async void handler, so every failure must be caught here. Cancellation shows an
  /// info toast, and any other exception is logged and shown by ShowArchiveError.
  /// </summary>
  private async void ExportPlaylistMenuItem_Click(object sender, RoutedEventArgs e) {
    try {
      // The scope from Enter is held across every await below, including the dialogs and the
      // export itself, and `using` releases it on every exit path.
      using var _op = PlaylistArchiveService.Enter();
      // Ends multi-select and writes any pending order save before the snapshot is captured, so
      // the export reflects the list as currently ordered.
      PrepareArchiveCommit();
      // The snapshot is captured on the UI thread, and only BuildExportPlan moves to the worker,
      // working from that snapshot.
      var snapshot = PlaylistArchiveService.CaptureExport(null);
      var plan = await PlaylistArchive.RunWorker(() => PlaylistArchiveService.BuildExportPlan(snapshot));
      // The window can close during any await, so isWindowClosed is rechecked after each one
      // before controls are touched.
      if (isWindowClosed) { return; }
      var mcRows = plan.Manifest.Entries.Count(r => r.Kind == "mc");
      var content = new StackPanel { Spacing = 12, MinWidth = 340 };
      content.Children.Add(ArchiveText($"「{plan.Manifest.Name}」 {plan.Manifest.Entries.Count} 行 (MC 枠 {mcRows})\n" +
        $"音源 {plan.AudioCount} 個 (合計 {ArchiveSize(plan.AudioBytes)})・歌詞 {plan.Manifest.Entries.Count(r => r.Lyrics != null)} 曲"));
      // Warnings do not block the export; the affected rows are still written without their audio
      // or lyrics.
      if (plan.Warnings.Count > 0) { content.Children.Add(ArchiveText("音源・歌詞の一部を入れられません。行は残します。\n" + string.Join("\n", plan.Warnings))); }
      content.Children.Add(ArchiveText("音源・歌詞を他の人に渡すときは、権利者が認めている範囲で行ってください。"));
      var dialog = new ContentDialog { Title = "プレイリストを書き出す",
        Content = new ScrollViewer { Content = content, MaxHeight = 440 }, PrimaryButtonText = "保存先を選ぶ…", CloseButtonText = "キャンセル" };
      dialog.XamlRoot = Content.XamlRoot;
      if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary || isWindowClosed) { return; }
      var folder = appSetting.playListSetting.lastExportFolder;
      // Falls back to the Documents folder when no export folder has been remembered yet.
      if (string.IsNullOrEmpty(folder)) { folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments); }
      var path = FileDialogs.SaveFile(WinRT.Interop.WindowNative.GetWindowHandle(this), "プレイリストを書き出す",
        "SyncueSong プレイリスト (*.zip)", ".zip", folder, PlaylistArchive.SafeFolderName(plan.Manifest.Name) + ".zip");
      // A null path means the save dialog was cancelled.
      if (path == null || isWindowClosed) { return; }
      // Export never calls the commit callback, so archiveCommitStarted stays false and the abort
      // button works until the export ends.
      var warnings = await RunArchiveProgressAsync("プレイリストを書き出しています", plan.AudioBytes,
        (progress, token, commit) => PlaylistArchiveService.ExportTo(plan, path, progress, token));
      if (isWindowClosed) { return; }
      // The remembered folder is not saved while AppSetting.LastLoadFailed is set.
      // GetDirectoryName returns null for a root path, which is stored as an empty string.
      if (!AppSetting.LastLoadFailed) {
        appSetting.playListSetting.lastExportFolder = Path.GetDirectoryName(path) ?? "";
        appSetting.Save();
      }
      var done = new ContentDialog { Title = "プレイリストを書き出しました",
        Content = new ScrollViewer { MaxHeight = 400, Content = ArchiveText(Path.GetFileName(path) + " (" + ArchiveSize(new FileInfo(path).Length) + ")" +
          (warnings.Count == 0 ? "" : "\n\n" + string.Join("\n", warnings))) },
        PrimaryButtonText = "フォルダーを開く", CloseButtonText = "閉じる" };
      done.XamlRoot = Content.XamlRoot;
      if (await DialogHost.ShowAsync(done) == ContentDialogResult.Primary) {
        // UseShellExecute lets the shell open the folder path instead of trying to run it as a
        // program.
        System.Diagnostics.Process.Start(
          new System.Diagnostics.ProcessStartInfo(Path.GetDirectoryName(path)!) { UseShellExecute = true });
      }
    } catch (OperationCanceledException) {
      if (!isWindowClosed) { Toast.Show("書き出しを中止しました", ToastLevel.Info, this); }
    } catch (Exception ex) { ShowArchiveError("書き出せませんでした", ex); }
  }

  /// <summary>
  /// A read-only store makes this click do nothing. ImportPlaylistArchiveAsync repeats the check
  /// and throws instead, because it can also be reached without this handler.
  /// </summary>
  private async void ImportPlaylistMenuItem_Click(object sender, RoutedEventArgs e) {
    try {
      if (PlaylistStore.Instance.IsReadOnly) { return; }
      var path = FileDialogs.OpenFile(WinRT.Interop.WindowNative.GetWindowHandle(this), "プレイリストを取り込む",
        "SyncueSong プレイリスト (*.zip)", ".zip", appSetting.playListSetting.lastExportFolder);
      if (path != null) { await ImportPlaylistArchiveAsync(path); }
    } catch (Exception ex) { ShowArchiveError("取り込めませんでした", ex); }
  }

  private async Task ImportPlaylistArchiveAsync(string path) {
    try {
      using var _op = PlaylistArchiveService.Enter();
      if (PlaylistStore.Instance.IsReadOnly) {
        throw new InvalidOperationException("設定を読み込めなかったため、プレイリストを取り込めません");
      }
      // This first context has no target and is used only for the preview; it is rebuilt at the
      // commit step once the user has chosen a target.
      var context = PlaylistArchiveService.CreateContext(null);
      var preview = await PlaylistArchive.RunWorker(() => PlaylistArchiveService.Preview(path, context));
      if (isWindowClosed) { return; }
      var store = PlaylistStore.Instance;
      // Several playlists may share the name; only matches[0] is ever targeted, and the dialog
      // text tells the user so.
      var matches = store.FindByName(preview.Manifest.Name);
      var content = new StackPanel { Spacing = 10, MinWidth = 350 };
      content.Children.Add(ArchiveText($"「{preview.Manifest.Name}」 {preview.Manifest.Entries.Count} 行 (MC 枠 {preview.Manifest.Entries.Count(r => r.Kind == "mc")})\n" +
        $"音源 {preview.AudioCount} 個 (最大 {ArchiveSize(preview.AudioBytes)})・歌詞 {preview.Manifest.Entries.Count(r => r.Lyrics != null)} 曲"));
      // With a same-named playlist, overwrite is the default and the name box is disabled. Without
      // one, neither radio is added and overwrite stays unchecked, so only the create path is
      // reachable.
      RadioButton overwrite = new() { Content = "同じ名前のプレイリストに上書きする", GroupName = "archive-mode", IsChecked = matches.Count > 0 };
      RadioButton create = new() { Content = "名前を変えて新しいプレイリストにする", GroupName = "archive-mode", IsChecked = matches.Count == 0 };
      // The name box is pre-filled with UniquifyName's result, so accepting the default never
      // clashes.
      var nameBox = new TextBox { Header = "名前", Text = store.UniquifyName(preview.Manifest.Name), IsEnabled = matches.Count == 0 };
      // The folder box is read-only; its text changes only through the change button.
      var folderBox = new TextBox { Header = "音源の置き場所", IsReadOnly = true,
        Text = PlaylistArchiveService.DefaultAudioFolder(preview.Manifest.Name) };
      var changeButton = new Button { Content = "音源の置き場所を変更…" };
      var free = ArchiveText("");
      var duplicateText = ArchiveText("");
      // The lyrics choice appears only when LyricsConflicts is non-empty; otherwise replace keeps
      // its default and replaceLyrics is passed as true.
      RadioButton replace = new() { Content = "取り込んだ歌詞にする (手元の歌詞は退避します)", GroupName = "archive-lyrics", IsChecked = true };
      RadioButton keepLocal = new() { Content = "手元の歌詞を残す", GroupName = "archive-lyrics" };
      if (matches.Count > 0) {
        content.Children.Add(overwrite);
        content.Children.Add(ArchiveText($"「{matches[0].name}」の {matches[0].songs.Count} 行を置き換えます (元の一覧は退避します)" +
          (matches.Count > 1 ? $"\n同じ名前が {matches.Count} 件あります。表示順で最初のプレイリストが対象です。" : "")));
        content.Children.Add(create);
      }
      content.Children.Add(nameBox);
      content.Children.Add(duplicateText);
      content.Children.Add(folderBox);
      content.Children.Add(changeButton);
      content.Children.Add(free);
      if (preview.LyricsConflicts.Count > 0) {
        content.Children.Add(ArchiveText($"手元と内容が違う歌詞が {preview.LyricsConflicts.Count} 曲あります:\n" +
          string.Join(" / ", preview.LyricsConflicts) + "\n他のプレイリストの同じファイル名の曲にも反映されます。"));
        content.Children.Add(replace);
        content.Children.Add(keepLocal);
      }
      if (preview.Warnings.Count > 0) { content.Children.Add(ArchiveText(string.Join("\n", preview.Warnings))); }
      var dialog = new ContentDialog {
        Title = "プレイリストを取り込む", Content = new ScrollViewer { Content = content, MaxHeight = 500 },
        PrimaryButtonText = "取り込む", CloseButtonText = "キャンセル" };
      dialog.XamlRoot = Content.XamlRoot;
      bool customFolder = false;
      // The two radios share a group, so checking either one raises its own Checked event, and
      // Unchecked handlers are not needed.
      overwrite.Checked += (_, _) => { UpdateArchiveTarget(); };
      create.Checked += (_, _) => { UpdateArchiveTarget(); };
      nameBox.TextChanged += (_, _) => { UpdateArchiveTarget(); };
      changeButton.Click += async (_, _) => {
        var folder = FileDialogs.PickFolder(WinRT.Interop.WindowNative.GetWindowHandle(this), "音源の置き場所を選ぶ", folderBox.Text);
        if (folder != null) {
          customFolder = true;
          // The picked folder goes through SanitizeFolderPath with the archive's playlist name
          // before it is shown and later used as the destination.
          folderBox.Text = PlaylistArchiveService.SanitizeFolderPath(preview.Manifest.Name, folder);
        }
      };
      // `same` is true only when overwriting and the chosen folder equals the target's
      // defaultAudioFolder as a case-insensitive full path. In that case the existing audio is
      // reused, the folder controls are disabled, and no free-space check runs.
      void UpdateArchiveTarget() {
        var target = overwrite.IsChecked == true && matches.Count > 0 ? matches[0].Id : null;
        var same = target != null && !string.IsNullOrEmpty(matches[0].defaultAudioFolder)
          && string.Equals(Path.GetFullPath(folderBox.Text), Path.GetFullPath(matches[0].defaultAudioFolder ?? ""), StringComparison.OrdinalIgnoreCase);
        nameBox.IsEnabled = target == null;
        folderBox.IsEnabled = !same;
        changeButton.IsEnabled = !same;
        free.Text = same ? "元のプレイリストと同じ場所の音源を使いまわして上書きします"
          : "音源を置くフォルダーの空き容量を確認します…";
        // SuffixAfterCopy gives the suffix shown when a new name clashes; an empty result hides
        // the note. When overwriting, the suffix is forced empty.
        var suffix = target == null ? PlaylistStore.Instance.SuffixAfterCopy(nameBox.Text) : "";
        duplicateText.Text = suffix == "" ? "" : $"同じ名前が既にあるため「{suffix}」と表示されます";
        if (same) { return; }
        var folder = folderBox.Text;
        // With UnresolvedCount at zero or below, only the free space is shown, without any fit
        // estimate.
        var needed = preview.UnresolvedCount;
        // The drive query runs on a thread-pool task that is not awaited. Any exception, such as
        // an unusable path in GetFullPath or DriveInfo, is swallowed, leaving the placeholder
        // text.
        _ = System.Threading.Tasks.Task.Run(() => {
          try {
            var d = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))!);
            string text;
            if (!d.IsReady) { text = "置き場所のドライブを確認できません"; }
            else if (needed <= 0) { text = $"空き容量 {ArchiveSize(d.AvailableFreeSpace)}"; }
            else {
              // Only the largest single file is checked, with 10% plus 1 MiB of headroom. For
              // example, 50,000,000 bytes becomes 55,000,000 + 1,048,576 = 56,048,576 bytes
              // needed.
              var worst = (long)(preview.MaxReferencedAudioBytes * 1.1) + 1048576;
              text = d.AvailableFreeSpace >= worst
                ? "最も大きい音源でも入ります"
                : $"音源が多いため空き {ArchiveSize(d.AvailableFreeSpace)} では途中で足りなくなる可能性があります (子ごと取り込めます)";
            }
            // The result is posted back to the UI thread and applied only if the folder text is
            // unchanged and overwrite is not checked, so a result computed for an earlier folder
            // or mode is dropped.
            DispatcherQueue.TryEnqueue(() => { if (folderBox.Text == folder && overwrite.IsChecked != true) { free.Text = text; } });
          } catch { }
        });
      }
      UpdateArchiveTarget();
      if (await DialogHost.ShowAsync(dialog) != ContentDialogResult.Primary || isWindowClosed) { return; }
      // The target is recomputed from the final radio state, not from the last UpdateArchiveTarget
      // run.
      var targetId = matches.Count > 0 && overwrite.IsChecked == true ? matches[0].Id : null;
      // A new playlist's name goes through NormalizeTitle, while an overwrite keeps the existing
      // playlist's name.
      var targetName = targetId == null ? PlaylistArchive.NormalizeTitle(nameBox.Text) : matches[0].name;
      PlaylistArchiveService.RequireImport(targetId);
      // The context is rebuilt from the overwritten playlist's snapshot, or from null for a new
      // playlist, before any extraction starts.
      context = PlaylistArchiveService.CreateContext(targetId == null ? null : store.GetSnapshot(targetId));
      // The folder and lyrics choice are read into locals on the UI thread, so the worker closure
      // does not read controls.
      var destination = folderBox.Text;
      var replaceLyrics = replace.IsChecked == true;
      var extracted = await RunArchiveProgressAsync("プレイリストを取り込んでいます", preview.AudioBytes,
        (progress, token, commit) => PlaylistArchiveService.Import(path, targetId, destination, replaceLyrics, progress, token, commit, context));
      // Commit runs before the isWindowClosed check, so the import is stored even if the window
      // closed during extraction.
      var imported = PlaylistArchiveService.Commit(extracted, targetName, targetId, destination);
      if (isWindowClosed) { return; }
      var report = $"取り込みました: {imported.songs.Count} 行・音源 {extracted.ExtractedAudio + extracted.ReusedAudio} 個 " +
        $"(うち {extracted.ReusedAudio} 個は手元の同じファイルを使用)・歌詞 {extracted.WrittenLyrics} 曲";
      if (extracted.WrittenLyrics > 0) { report += "\n表示中の歌詞は次に開いたときに変わります"; }
      Toast.Show(report, ToastLevel.Info, this);
      if (extracted.Warnings.Count > 0) {
        var warningsDialog = new ContentDialog { Title = "取り込み結果の確認",
          Content = new ScrollViewer { MaxHeight = 400, Content = ArchiveText(string.Join("\n", extracted.Warnings)) }, CloseButtonText = "閉じる" };
        warningsDialog.XamlRoot = Content.XamlRoot;
        await DialogHost.ShowAsync(warningsDialog);
      }
    } catch (OperationCanceledException) {
      if (!isWindowClosed) { Toast.Show("取り込みを中止しました", ToastLevel.Info, this); }
    } catch (Exception ex) { ShowArchiveError("取り込めませんでした", ex); }
  }

  /// <summary>
  /// Shows a modal progress dialog while `work` runs on a worker and receives progress, a token and
  /// a commit callback. It returns work's result, or rethrows its exception once the dialog has
  /// closed.
  /// </summary>
  private async Task<T> RunArchiveProgressAsync<T>(string title, long total, Func<IProgress<long>, CancellationToken, Action, T> work) {
    using var cancellation = new CancellationTokenSource();
    // The field exposes the running source for the duration of the call, and the finally block
    // clears it.
    archiveCancellation = cancellation;
    archiveCommitStarted = false;
    // Math.Max keeps the maximum at least 1 when total is 0.
    var bar = new ProgressBar { Minimum = 0, Maximum = Math.Max(1, total), Value = 0 };
    var text = ArchiveText("準備・照合しています…");
    var content = new StackPanel { Spacing = 12, MinWidth = 340 };
    content.Children.Add(text);
    content.Children.Add(bar);
    var dialog = new ContentDialog { Title = title, Content = content, PrimaryButtonText = "中止" };
    dialog.XamlRoot = Content.XamlRoot;
    // Setting args.Cancel keeps the dialog open. Before the commit, the click cancels the token
    // and disables the button; the dialog still waits for work to end.
    dialog.PrimaryButtonClick += (_, args) => {
      args.Cancel = true;
      if (!archiveCommitStarted) { cancellation.Cancel(); dialog.IsPrimaryButtonEnabled = false; text.Text = "中止しています…"; }
    };
    var finished = false;
    // Until `finished` is set, every close attempt is refused, and one made before the commit also
    // cancels the work.
    dialog.Closing += (_, args) => {
      if (!finished) { args.Cancel = true; if (!archiveCommitStarted) { cancellation.Cancel(); } }
    };
    // Progress<long> is built on the UI thread and reports back through it. Reports arriving after
    // the commit started are ignored, so they cannot overwrite the saving text. The value is
    // clamped because the byte count may exceed total.
    var progress = new Progress<long>(bytes => {
      if (finished || isWindowClosed || archiveCommitStarted) { return; }
      bar.Value = Math.Min(bar.Maximum, bytes);
      text.Text = ArchiveSize(bytes) + " / 最大 " + ArchiveSize(total);
    });
    var pending = DialogHost.Show(dialog);
    try {
      // The commit callback hops to the UI thread through OnUi and is the last point where
      // cancellation or a closed window throws. After it sets archiveCommitStarted, neither the
      // button nor closing cancels the work.
      return await PlaylistArchive.RunWorker(() => work(progress, cancellation.Token, () => PlaylistArchiveService.OnUi(() => {
        cancellation.Token.ThrowIfCancellationRequested();
        if (isWindowClosed) { throw new OperationCanceledException(); }
        archiveCommitStarted = true;
        dialog.IsPrimaryButtonEnabled = false;
        text.Text = "歌詞・プレイリストを保存しています…";
        return true;
      })));
    } finally {
      // `finished` is set before Close so that the Closing handler lets the dialog close. Awaiting
      // pending.Result ensures it is fully closed before a caller shows its next dialog.
      finished = true;
      archiveCancellation = null;
      pending.Close();
      await pending.Result;
    }
  }

  private void ShowArchiveError(string action, Exception ex) {
    // The error is always logged, but the toast only appears while the window is open.
    AppLog.Warn("PlaylistArchive", action, ex);
    if (!isWindowClosed) { Toast.Show(action + ": " + ex.Message, ToastLevel.Error, this); }
  }

  internal void PrepareArchiveCommit() {
    ExitMultiSelectMode();
    if (orderSavePending) {
      // The flag is cleared before SavePlaylistOrder(true) runs, so the pending save is consumed
      // once.
      orderSavePending = false;
      SavePlaylistOrder(true);
    }
  }

  internal void RefreshAfterArchiveImport(string? overwriteId, IReadOnlyList<PlaylistArchiveEntry> entries) {
    if (isWindowClosed) { return; }
    // When the overwritten playlist is the active one and no imported entry's LocalPath equals the
    // last opened file, the active selection and cursor are reset. An empty entry list always
    // triggers this reset.
    if (overwriteId != null && activeSongPlaylistId == overwriteId
      && !entries.Any(e => e.LocalPath == appSetting.playListSetting.lastOpenedFilePath)) {
      activeSongPlaylistId = null;
      lastCursorIndex = -1;
    }
    RefreshPlaylistSelector();
    RefreshPlaylist();
  }

  // プレイヤータブの BGM メトロノーム UI。状態は BgmMetronome が持つ。
  private void InitMetronomeTab() {
    // BPM displays 2 decimals rounded half-up to 0.01, and the start time shows 3 decimals rounded
    // to 0.001.
    MetronomeBpmBox.NumberFormatter = new Windows.Globalization.NumberFormatting.DecimalFormatter {
      FractionDigits = 2, IntegerDigits = 1, NumberRounder = new Windows.Globalization.NumberFormatting.IncrementNumberRounder {
        RoundingAlgorithm = Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundHalfUp, Increment = 0.01 } };
    MetronomeStartBox.NumberFormatter = new Windows.Globalization.NumberFormatting.DecimalFormatter {
      FractionDigits = 3, IntegerDigits = 1, NumberRounder = new Windows.Globalization.NumberFormatting.IncrementNumberRounder {
        RoundingAlgorithm = Windows.Globalization.NumberFormatting.RoundingAlgorithm.RoundHalfUp, Increment = 0.001 } };
    // The handler is kept in a field so the close hook can unsubscribe it. It only queues work on
    // this window's dispatcher, so the UI refresh runs there.
    metronomeChangedHandler = () => DispatcherQueue.TryEnqueue(() => { if (!isWindowClosed) { RefreshMetronomeUi(); } });
    BgmMetronome.Changed += metronomeChangedHandler;
    // On close, the code unsubscribes, stops and drops the beat timer, then flushes any pending
    // metronome edit.
    WindowEventHooks.AddClosed(this, () => {
      if (metronomeChangedHandler != null) { BgmMetronome.Changed -= metronomeChangedHandler; }
      metronomeChangedHandler = null;
      metronomeBeatTimer?.Stop();
      metronomeBeatTimer = null;
      FlushMetronomeEdit();
    });
    RefreshMetronomeUi();
  }

  private void RefreshMetronomeUi() {
    var record = BgmMetronome.CurrentRecord;
    // The flag stays true only while controls are written, and finally resets it even if a write
    // throws.
    isLoadingMetronomeUi = true;
    try {
      var hasRecord = record != null;
      MetronomeEnabledCheck.IsEnabled = hasRecord;
      MetronomeEnabledCheck.IsChecked = record?.enabled ?? false;
      MetronomeOptionsPanel.Visibility = hasRecord && record!.enabled ? Visibility.Visible : Visibility.Collapsed;
      if (record != null) {
        // Focused boxes are skipped so that a refresh does not overwrite what the user is typing;
        // without a grid, the boxes show empty.
        if (MetronomeBpmBox.FocusState == FocusState.Unfocused) {
          // NumberBox への double.NaN は「空欄」表示になる。
          MetronomeBpmBox.Value = record.HasGrid ? Math.Round(record.bpm, 2) : double.NaN;
        }
        if (MetronomeStartBox.FocusState == FocusState.Unfocused) {
          MetronomeStartBox.Value = record.HasGrid ? Math.Round(record.startSec, 3) : double.NaN;
        }
        // The meter index is beatsPerBar clamped to 1–8, minus 1. For example, 4 gives index 3,
        // and 12 gives index 7.
        MetronomeMeterCombo.SelectedIndex = Math.Clamp(record.beatsPerBar, 1, 8) - 1;
        // The slider is only skipped while it is focused and an edit is pending; otherwise it
        // follows the record, for example volume 0.8 gives 80.
        if (MetronomeVolumeSlider.FocusState == FocusState.Unfocused || pendingMetronomeEdit == null) {
          MetronomeVolumeSlider.Value = Math.Round(record.volume * 100f);
        }
        MetronomeVolumeText.Text = $"音量 {Math.Round(record.volume * 100f)}%";
        MetronomeSelfOnlyCheck.IsChecked = record.selfOnly;
        MetronomeSelfOnlyHint.Text = record.selfOnly ? "相手と配信には流れません" : "相手と配信にも BGM と一緒に流れます";
        RebuildMetronomeBeatDots(record.beatsPerBar);
      }
      MetronomeStatusText.Text = MetronomeStatusLine(record);
      // Analysis and reset stay disabled while an analysis is Running. Reset also needs a
      // non-empty `edited` value.
      var running = BgmMetronome.CurrentAnalysisState == BgmMetronome.AnalysisState.Running;
      MetronomeAnalyzeButton.IsEnabled = hasRecord && !running;
      MetronomeResetAutoButton.IsEnabled = hasRecord && !running
        && !string.IsNullOrEmpty(record?.edited);
    } finally {
      isLoadingMetronomeUi = false;
    }
    // The beat timer and tab badges are updated after the loading flag has been cleared.
    UpdateMetronomeBeatTimer();
    UpdateTabBadges();
  }
}
