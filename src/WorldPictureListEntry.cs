namespace PribeZa;

/// <summary>One image of a picture item as its image list shows it; ThumbnailPath is the image's local file (its asset key), empty while none.</summary>
internal sealed record WorldPictureListEntry(
    string ObjectId,
    string Name,
    string ThumbnailPath,
    bool IsUploading,
    bool LoadFailed);
