namespace PribeZa;

/// <summary>アバターライブラリの一件 (AvatarLibrary.Items が毎回作り直すスナップショット)。</summary>
internal sealed class AvatarLibraryItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>端末にキャッシュした画像のパス。</summary>
    public string Path { get; init; } = "";
    public bool IsActive { get; init; }
    public bool HasLocalImage { get; init; }
    /// <summary>VRM を登録したアバターなら、その VRM の識別子。画像だけのアバターは空。</summary>
    public string VrmId { get; init; } = "";
    public bool IsVrm => VrmId.Length > 0;
}
