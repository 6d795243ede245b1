/*
 * Part of the LSSS_Player window: small state classes that hold the controls of dialogs built
 * elsewhere and react to their events, plus a helper that reads dropped files. TimeDialogState
 * checks the duration and optional start text and switches the primary button on or off.
 * LoopOptionsState and GuideFileState each share one TimeDialogState, to enable the loop controls
 * and to set or clear the guide path. ArchiveImportState works out the title, audio folder,
 * duplicate warning and free space again after each option change, then extracts the previewed
 * archive into the chosen destination. Fields default to null!, so whoever builds a dialog must
 * assign them before any handler runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MessagePack;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.DragDrop;
using System.Xml.Serialization;
using NAudio.Wave;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.Foundation;
using Windows.Storage;

namespace PribeZa
{
#nullable enable
public sealed partial class LSSS_Player : Window
{
    // 取り込み先に展開サイズとは別に確保しておく空き容量（100 MiB）。
    private const long ImportFreeSpaceMargin = 100L * 1024 * 1024;

    /// <summary>
    /// 時間入力ダイアログの状態。時間・開始点の入力検査と、ガイド曲の表示を持つ。
    /// </summary>
    private sealed class TimeDialogState
    {
        /// <summary>
        /// The code that builds the dialog assigns these fields. startBox and startError may stay
        /// null when the dialog has no start-position input.
        /// </summary>
        public TextBox timeBox = null!;
        public CheckBox loopCheck = null!;
        public LSSS_Player owner = null!;
        public string guidePath = "";
        public TextBlock guideText = null!;
        public TextBox titleBox = null!;
        public TextBox? startBox;
        public TextBlock error = null!;
        public TextBlock? startError;
        public ContentDialog dialog = null!;

        internal void OnDialogOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            // Selecting the whole title lets typing replace the existing text at once.
            titleBox.Focus(FocusState.Programmatic);
            titleBox.SelectAll();
        }

        internal void Validate()
        {
            // ParseDuration signals invalid text with a negative value, so zero still counts as
            // valid.
            bool timeOk = PlaylistSequencer.ParseDuration(timeBox.Text) >= 0;
            // Without a start box, the start check always passes.
            bool startOk = startBox == null || PlaylistStartPosition.TryParse(startBox.Text, out _);
            error.Visibility = timeOk ? Visibility.Collapsed : Visibility.Visible;
            if (startError != null)
            {
                startError.Visibility = startOk ? Visibility.Collapsed : Visibility.Visible;
            }
            // The primary button stays disabled until both the duration and the start position are
            // valid.
            dialog.IsPrimaryButtonEnabled = timeOk & startOk;
        }

        internal void OnTimeTextChanged(object sender, TextChangedEventArgs e)
        {
            // Both text boxes share Validate, so an edit to either one rechecks both fields
            // together.
            Validate();
        }

        internal void OnStartTextChanged(object sender, TextChangedEventArgs e)
        {
            Validate();
        }

        internal void FocusTimeBox(object sender, RoutedEventArgs e)
        {
            timeBox.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// 「繰り返し」チェックに連動して、ループ方式の選択と時間入力を有効/無効にする。
    /// </summary>
    private sealed class LoopOptionsState
    {
        public RadioButton timedRadioRef = null!;
        public RadioButton manualRadioRef = null!;
        public TimeDialogState dialogState = null!;

        /// <summary>
        /// The two loop-mode radio buttons and the time box are enabled or disabled as one group.
        /// </summary>
        internal void SetLoopControlsEnabled(bool on)
        {
            timedRadioRef.IsEnabled = on;
            manualRadioRef.IsEnabled = on;
            dialogState.timeBox.IsEnabled = on;
        }

        internal void OnLoopCheckChanged(object sender, RoutedEventArgs e)
        {
            // An indeterminate (null) check state counts as unchecked, which disables the loop
            // controls.
            SetLoopControlsEnabled(dialogState.loopCheck.IsChecked.GetValueOrDefault());
        }
    }

    /// <summary>
    /// ガイド曲の選択・解除ボタン。
    /// </summary>
    private sealed class GuideFileState
    {
        public Button guideClear = null!;
        public TimeDialogState dialogState = null!;

        internal async void OnPickGuideClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // A null result means the picker was cancelled, so the current guide stays as it
                // was.
                string? picked = await dialogState.owner.PickGuideFileAsync();
                if (picked == null)
                {
                    return;
                }
                dialogState.guidePath = picked;
                dialogState.guideText.Text = GuideLabel(dialogState.guidePath);
                // The clear button is enabled only while a guide path is set.
                guideClear.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // Any failure is logged and shown as an error toast instead of escaping this async
                // void handler.
                AppLog.Warn("Player", "guide file pick failed", ex);
                Toast.Show("ガイド曲を選べませんでした: " + ex.Message, ToastLevel.Error, dialogState.owner, 4200);
            }
        }

        internal void OnClearGuideClicked(object sender, RoutedEventArgs e)
        {
            // An empty path means no guide is set, so there is nothing left to clear.
            dialogState.guidePath = "";
            dialogState.guideText.Text = GuideLabel(dialogState.guidePath);
            guideClear.IsEnabled = false;
        }
    }

    /// <summary>
    /// プレイリスト書庫の取り込みダイアログの状態。上書き/新規・名前・音源の置き場所と
    /// 空き容量を検査し、展開を行う。
    /// </summary>
    private sealed class ArchiveImportState
    {
        public string path = "";
        public LSSS_Player owner = null!;
        public PlaylistArchiveContext context = null!;
        public IReadOnlyList<Playlist> matches = null!;
        public RadioButton overwrite = null!;
        public TextBox name = null!;
        /// <summary>
        /// Once the user picks a folder, this stays true and Refresh stops replacing the folder
        /// text with the default.
        /// </summary>
        public bool customFolder;
        public TextBox folder = null!;
        public ContentDialog dialog = null!;
        public TextBlock duplicate = null!;
        public PlaylistStore store = null!;
        public PlaylistArchivePreview preview = null!;
        public TextBlock free = null!;
        /// <summary>
        /// destination, replaceLyrics and targetId are read only by Extract and must be set before
        /// it is called.
        /// </summary>
        public string destination = "";
        public bool replaceLyrics;
        public string targetId = "";

        internal PlaylistArchivePreview ReadPreview()
        {
            return PlaylistArchive.ReadPreview(path, context);
        }

        internal void Refresh()
        {
            // Overwriting needs at least one matching playlist and a checked overwrite option. The
            // title then comes from the first match, and the name box is locked.
            bool overwriting = matches.Count > 0 && overwrite.IsChecked.GetValueOrDefault();
            name.IsEnabled = !overwriting;
            string title = overwriting ? matches[0].name : PlaylistArchive.NormalizeTitle(name.Text);
            if (!customFolder)
            {
                // While the user has not browsed, the default audio folder follows the current
                // title.
                folder.Text = PlaylistArchiveService.DefaultAudioFolder(title);
            }
            dialog.PrimaryButtonText = overwriting ? "上書きして取り込む" : "新しく取り込む";
            // The duplicate-name warning is only relevant when a new playlist is being created.
            duplicate.Text = !overwriting && store.FindByName(title).Count > 0 ? "同じ名前のプレイリストがあります" : "";
            // A non-empty title is required, and creating a new playlist also requires the store
            // to allow more.
            bool canImport = title.Length > 0 && (overwriting || store.CanCreateMore);
            try
            {
                long available = PlaylistArchive.AvailableBytes(folder.Text);
                // The margin is added to the extracted size. For example, a 500 MiB archive needs
                // at least 600 MiB free, so 550 MiB available blocks the import.
                bool enough = available >= preview.ExtractBytes + ImportFreeSpaceMargin;
                free.Text = enough ? "空き " + ArchiveSize(available) : "空き容量が足りません。別のフォルダーを選んでください。";
                free.Foreground = (Brush)Application.Current.Resources[enough ? "TextFillColorSecondaryBrush" : "SystemFillColorCriticalBrush"];
                canImport &= enough;
            }
            catch (Exception ex)
            {
                // If free space cannot be read, the exception message is shown and the import is
                // blocked.
                free.Text = ex.Message;
                canImport = false;
            }
            dialog.IsPrimaryButtonEnabled = canImport;
        }

        internal void OnOverwriteChecked(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        internal void OnNewChecked(object sender, RoutedEventArgs e)
        {
            Refresh();
        }

        internal void OnNameChanged(object sender, TextChangedEventArgs e)
        {
            Refresh();
        }

        internal void OnBrowseFolderClicked(object sender, RoutedEventArgs e)
        {
            // A cancelled folder picker leaves the folder and the flag unchanged.
            string? picked = FileDialogs.PickFolder(WinRT.Interop.WindowNative.GetWindowHandle(owner), "音源の置き場所", folder.Text);
            if (picked != null)
            {
                customFolder = true;
                folder.Text = picked;
                Refresh();
            }
        }

        internal PlaylistArchiveImportResult Extract(IProgress<long> progress, CancellationToken token, Action beginCommit)
        {
            return PlaylistArchive.Extract(preview, new PlaylistArchiveImportOptions
            {
                AudioFolder = destination,
                ReplaceLyrics = replaceLyrics,
                BeginCommit = () =>
                {
                    // Before committing, RequireImport runs for targetId through OnUi, and only
                    // after that is the caller's beginCommit invoked.
                    PlaylistArchiveService.OnUi(() =>
                    {
                        PlaylistArchiveService.RequireImport(targetId);
                        return true;
                    });
                    beginCommit();
                },
            }, context, progress, token);
        }
    }

    /// <summary>
    /// ドロップされたデータからファイルのパスを集める。フォルダーは数えるだけで取り込まない。
    /// 経過は DragDropDiagnostics に記録する。
    /// </summary>
    private static async Task<List<string>> ReadDroppedFilePathsAsync(DataPackageView dataView, string area)
    {
        // The method returns an empty list, rather than throwing, when storage items are missing
        // or cannot be read.
        var files = new List<string>();
        string formats = string.Join(",", dataView.AvailableFormats);
        DragDropDiagnostics.Record($"drop-begin area={area} formats=[{formats}]");
        // Drops that carry no storage items, such as plain text, are rejected here after being
        // logged.
        if (!dataView.Contains(StandardDataFormats.StorageItems))
        {
            DragDropDiagnostics.Record($"drop-rejected area={area} reason=no-StorageItems " + $"formats=[{formats}]");
            return files;
        }

        IReadOnlyList<IStorageItem> items;
        try
        {
            items = await dataView.GetStorageItemsAsync();
        }
        catch (Exception ex)
        {
            // The exception type, the HRESULT as eight hex digits and the message are recorded for
            // diagnosis.
            DragDropDiagnostics.Record($"drop-failed area={area} stage=GetStorageItemsAsync " + $"type={ex.GetType().FullName} hresult=0x{ex.HResult:X8} message={ex.Message}");
            return files;
        }

        int folders = 0;
        foreach (IStorageItem item in items)
        {
            // Only StorageFile entries add a path, and every other item is counted as a folder.
            if (item is StorageFile file)
            {
                files.Add(file.Path);
            }
            else
            {
                folders++;
            }
        }
        // The folder count is appended to the log only when it is non-zero.
        DragDropDiagnostics.Record($"drop-items area={area} items={items.Count} files={files.Count}" + (folders > 0 ? $" フォルダ={folders}" : ""));
        return files;
    }
}
}
