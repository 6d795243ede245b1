/*
 * Chooses the single playback position the scene reads. It tries the local player first, then a
 * receiver's shared clock while the remote side reports playing, then the world beat clock. If
 * none is playing, it returns a stopped source with an empty title and zero seconds.
 */
namespace PribeZa;

/// <summary>描画シーンが読むBGM秒を解決した唯一の入力。</summary>
/// <remarks>発信端末では再生器の値、受信端末では共有時計から補間した値を渡す。</remarks>
internal readonly record struct WorldPlaybackSource(
    bool Playing,
    string Title,
    double Seconds,
    double LyricsSeconds)
{
    /// <summary>端末側の BGM 状態をシーン入力へ変換する純粋関数。</summary>
    /// <param name="player">この端末の再生器。</param>
    /// <param name="lyrics">受信端末の共有 BGM 時計を保持する歌詞状態。</param>
    public static WorldPlaybackSource Resolve(BgmPlayer player, LyricsManager lyrics)
    {
        // Local playback wins even on a receiver. Only this branch passes its seconds through
        // ToLyricsSeconds before ToDisplayLyricsSeconds.
        if (player.IsPlaying)
        {
            var bgmSeconds = player.CurrentTime.TotalSeconds;
            return new WorldPlaybackSource(
                true,
                player.SongTitle,
                bgmSeconds,
                lyrics.ToDisplayLyricsSeconds(lyrics.ToLyricsSeconds(bgmSeconds)));
        }

        if (lyrics.IsReceiver &&
            lyrics.RemoteIsPlaying.GetValueOrDefault())
        {
            // 受信側は scene と lyrics の二つの時計で補正しない。LyricsManager が
            // 単一の共有 BGM 時計から表示位置を補間し、ここではその唯一の値を参照する。
            var sharedSeconds = lyrics.CurrentBgmSeconds;
            // MinValue means the shared clock was never stamped, so nothing is added. Otherwise
            // the time elapsed since the stamp is added, capped at one second: stamped 0.4 s ago
            // adds 0.4, stamped 3 s ago adds only 1.
            if (lyrics.CurrentBgmSecondsUpdatedAtUtc != DateTime.MinValue)
                sharedSeconds += Math.Clamp(
                    (DateTime.UtcNow - lyrics.CurrentBgmSecondsUpdatedAtUtc).TotalSeconds,
                    0d, 1d);

            return new WorldPlaybackSource(
                true,
                lyrics.ReceivedTrackTitle ?? lyrics.CurrentSongKey ?? "",
                sharedSeconds,
                lyrics.ToDisplayLyricsSeconds(sharedSeconds));
        }

        if (WorldBeatClock.IsPlaying)
        {
            var beatSeconds = WorldBeatClock.PlaybackSeconds(
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            return new WorldPlaybackSource(
                true,
                WorldBeatClock.SongKey,
                beatSeconds,
                lyrics.ToDisplayLyricsSeconds(beatSeconds));
        }

        return new WorldPlaybackSource(false, "", 0, 0);
    }
}
