namespace PribeZa;

/// <summary>
/// Edits of a song's font made from the world item settings. The lyrics data itself is written by
/// FontLibrary; this notes in the log that a song's lyrics-data font was set or released here.
/// </summary>
internal static class SongFontEdits
{
    public static void ClearFile(string song) =>
        AppLog.Info("WorldItemSettings", "曲の歌詞データの書体の指定を変えました: " + song);
}
