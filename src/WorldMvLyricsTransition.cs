namespace PribeZa
{
    /// <summary>
    /// One step of the lyric track's run: its duration, the card's offset
    /// (Dx/Dy), its scale, and whether the travel is stepped or the card
    /// lands sliced into bands.
    /// </summary>
    internal readonly record struct WorldMvLyricsTransition(float Seconds,
        float Dx = 0f, float Dy = 0f, float Scale = 1f, bool Stepped = false,
        bool Sliced = false);
}
