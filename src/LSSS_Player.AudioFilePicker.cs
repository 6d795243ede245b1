using WinRT.Interop;

namespace PribeZa;

// Members of the player window its files call but did not bring.
public sealed partial class LSSS_Player
{
    /// <summary>Asks for one audio file the player can open; null when cancelled.</summary>
    private string? PickAudioFile(string title) =>
        FileDialogs.OpenFile(WindowNative.GetWindowHandle(this), title, "音声ファイル",
            BgmPlayer.AudioFileExtensions, "", null);
}
