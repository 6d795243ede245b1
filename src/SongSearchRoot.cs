namespace PribeZa;

/// <summary>A folder the song search looks in; Recursive means its subfolders too.</summary>
public readonly record struct SongSearchRoot(string Path, bool Recursive);
