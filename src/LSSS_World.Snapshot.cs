namespace PribeZa;

public sealed partial class LSSS_World
{
    /// <summary>
    /// Writes an export into the screenshot folder off the UI thread: save gets the folder (and the
    /// moment), writes its file and returns the path, which the toast then shows. Failures reach the
    /// caller.
    /// </summary>
    private async Task SaveSnapshotAsync(Func<(string folder, DateTime now), string> save)
    {
        string folder = ScreenshotFolder;
        System.IO.Directory.CreateDirectory(folder);
        string path = await Task.Run(() => save((folder, DateTime.Now)));
        ShowWorldToast("保存しました\n" + path, ToastLevel.Success);
    }
}
