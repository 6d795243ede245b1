namespace PribeZa;

/// <summary>
/// A hand-drawn font for one song. One pair per song, so changing the
/// song does not leave the previous song's writing on screen.
/// </summary>
internal sealed record WorldMvLyricsSongFont(string Song, string Font);
