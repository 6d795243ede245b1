using WinRT.Interop;

namespace PribeZa;

// The player window's audio file picker.
public sealed partial class LSSS_Player
{
    /// <summary>Asks for one audio file the player can open; null when cancelled.</summary>
    private string? PickAudioFile(string title) =>
        FileDialogs.OpenFile(WindowNative.GetWindowHandle(this), title, "音声ファイル",
            BgmPlayer.AudioFileExtensions, "", null);
}
