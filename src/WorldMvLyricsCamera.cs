namespace PribeZa;

/// <summary>
/// One lyric cue's camera move as a value: how the word enters, how it holds once it has
/// arrived, and whether it hits.
/// </summary>
internal readonly record struct WorldMvLyricsCamera(
    WorldMvLyricsCameraEnter Enter,
    WorldMvLyricsCameraHold Hold,
    bool Hit = false);
