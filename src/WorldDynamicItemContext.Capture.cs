namespace PribeZa;

// Capture() of WorldDynamicItemContext: the context read from the BGM player and the lyrics manager.
internal readonly partial record struct WorldDynamicItemContext
{
    public static WorldDynamicItemContext Capture()
    {
        var bgm = BgmPlayer.Instance;
        var lyrics = LyricsManager.Instance;
        // Treating an inactive state as such blanks the lyrics and their
        // timings immediately.
        var source = WorldPlaybackSource.Resolve(bgm, lyrics);
        var active = source.Playing;
        var title = source.Title;
        // When the resolved title is empty, the song falls back to the lyrics manager's key, or ""
        // if that is null.
        var song = active
            ? source.Title.Length > 0 ? source.Title : lyrics.CurrentSongKey ?? ""
            : "";
        var seconds = source.LyricsSeconds;
        var text = lyrics.CurrentText;
        ParseLyrics(
            text,
            seconds,
            lyrics.CurrentRow,
            out var current,
            out var next,
            out var countdown,
            out var ordinal,
            out var start,
            out var end,
            out var upcomingOrdinal,
            out var upcoming,
            out var upcomingStart,
            out var upcomingEnd);
        if (!active)
        {
            // Parsing still runs while inactive. The title and playback seconds are kept, but all
            // lyric text and timings are cleared.
            current = next = countdown = upcoming = "";
            ordinal = upcomingOrdinal = -1;
            start = end = upcomingStart = upcomingEnd = double.NaN;
        }
        return new WorldDynamicItemContext(
                title,
                song,
                current,
                next,
                countdown,
                active,
                ordinal,
                start,
                end,
                seconds,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                upcomingOrdinal,
                upcoming,
                upcomingStart,
                upcomingEnd)
            {
                // Karaoke sections are captured from the same line ordinals
                // as the visible text.
                CurrentKaraoke = active ? LyricsKaraokeState.SectionFor(text, ordinal) : null,
                UpcomingKaraoke = active ? LyricsKaraokeState.SectionFor(text, upcomingOrdinal) : null,
            };
    }
}
