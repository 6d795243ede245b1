/*
 * Hands the staging pattern assigned to a song in the active playlist to the lyrics side, and
 * reads a song's pattern list off the UI thread.
 */
using System;
using System.Threading.Tasks;

namespace PribeZa
{
    public sealed partial class LSSS_Player
    {
        /// <summary>再生中のプレイリストで曲に指定された演出パターンを歌詞側へ渡す。</summary>
        private void ApplySetlistStaging(string filePath)
        {
            // The pattern is null when there is no active playlist or the row is a dummy. Null is
            // still passed on.
            string? pattern = activeSongPlaylistId != null && !PlaylistItemViewModel.IsDummy(filePath)
                ? PlaylistStore.Instance.GetStagingPattern(activeSongPlaylistId, filePath)
                : null;
            LyricsManager.Instance.SetSetlistStagingPattern(filePath, pattern);
        }

        /// <summary>曲の演出パターンの一覧を裏で読む。読めないときは空の一覧。</summary>
        private static async Task<LyricsStagingPatternList> ReadSetlistStagingPatternsAsync(string path)
        {
            try
            {
                // Any exception from the background read results in LyricsStagingPatternList.None.
                return await Task.Run(() => LyricsManager.ReadStagingPatternsForSong(path));
            }
            catch (Exception ex)
            {
                AppLog.Warn("Player", "演出パターンの一覧を読めませんでした", ex);
                return LyricsStagingPatternList.None;
            }
        }
    }
}
