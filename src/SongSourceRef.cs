namespace PribeZa;

/// <summary>
/// Where a song's audio comes from: a file on disk, or a song held in the shared audio store
/// (named by its AudioId in hex).
/// </summary>
internal sealed class SongSourceRef
{
    private SongSourceRef(SongSourceKind kind, string path, string? audioIdHex, string? displayName)
    {
        Kind = kind;
        Path = path;
        AudioIdHex = audioIdHex;
        DisplayName = string.IsNullOrEmpty(displayName) ? System.IO.Path.GetFileName(path) : displayName;
    }

    public SongSourceKind Kind { get; }
    public string Path { get; }
    public string? AudioIdHex { get; }
    public string DisplayName { get; }
    public bool IsStore => Kind == SongSourceKind.Store;
    /// <summary>The extension with its dot (".wav"), from the file path or, for a store song, its name.</summary>
    public string Ext => System.IO.Path.GetExtension(IsStore ? DisplayName : Path);

    public static SongSourceRef FromFile(string path, string? displayName = null) =>
        new(SongSourceKind.File, path ?? "", null, displayName);

    public static SongSourceRef FromStore(string audioIdHex, string? displayName = null) =>
        new(SongSourceKind.Store, "", audioIdHex, displayName ?? (audioIdHex.Length <= 12 ? audioIdHex : audioIdHex[..12]));
}
