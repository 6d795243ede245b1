namespace PribeZa;

/// <summary>
/// One lyrics set as the library sees it: its key, whether the karaoke / staging side files exist,
/// and when its text was last written (default when unknown).
/// </summary>
internal sealed record LyricsSetInfo(string Key, bool HasKaraoke, bool HasStaging, DateTime LastWriteUtc);
