using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace PribeZa;

/// <summary>
/// Opens a Windows file or folder picker (already initialised with its window). A picker that
/// fails to open (for example in a program run as administrator) is logged under the caller's
/// name and explained in a dialog; the caller then gets null, as for a cancelled pick.
/// </summary>
internal static class PickerHost
{
    public static Task<StorageFile?> TryPickSingleFileAsync(FileOpenPicker picker, XamlRoot? xamlRoot, string caller)
        => TryPickAsync(async () => (StorageFile?)await picker.PickSingleFileAsync(), xamlRoot, caller);

    public static Task<IReadOnlyList<StorageFile>?> TryPickMultipleFilesAsync(FileOpenPicker picker, XamlRoot? xamlRoot, string caller)
        => TryPickAsync(async () => (IReadOnlyList<StorageFile>?)await picker.PickMultipleFilesAsync(), xamlRoot, caller);

    public static Task<StorageFolder?> TryPickSingleFolderAsync(FolderPicker picker, XamlRoot? xamlRoot, string caller)
        => TryPickAsync(async () => (StorageFolder?)await picker.PickSingleFolderAsync(), xamlRoot, caller);

    private static async Task<T?> TryPickAsync<T>(Func<Task<T?>> pick, XamlRoot? xamlRoot, string caller) where T : class
    {
        try
        {
            return await pick();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Picker", $"{caller}: the picker could not be opened", ex);
            if (xamlRoot is not null)
            {
                try
                {
                    await DialogHost.ShowAsync(new ContentDialog
                    {
                        XamlRoot = xamlRoot,
                        Title = "ファイルを選ぶ画面を開けませんでした",
                        Content = "管理者として実行している場合は、通常の権限で起動し直してください。\n" + ex.Message,
                        CloseButtonText = "閉じる",
                    }, callerMember: caller);
                }
                catch (Exception dialogError) { AppLog.Warn("Picker", "error dialog failed", dialogError); }
            }
            return null;
        }
    }
}
