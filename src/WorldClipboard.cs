using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeZa;

/// <summary>
/// One world object (an item or an image) as clipboard text, so it can be pasted into this or
/// another world, or duplicated. The text is JSON marked with "pribeza_world_clip"; a pasted copy
/// gets a fresh id and is placed inside the given area.
/// </summary>
internal static class WorldClipboard
{
    private const string Marker = "pribeza_world_clip";
    private const int MaxLength = 1_000_000;

    private sealed class Clip
    {
        [JsonPropertyName(Marker)] public int Version { get; set; }
        [JsonPropertyName("kind")] public string Kind { get; set; } = "";
        [JsonPropertyName("item_kind")] public WorldItemKind ItemKind { get; set; }
        [JsonPropertyName("x")] public double X { get; set; }
        [JsonPropertyName("y")] public double Y { get; set; }
        [JsonPropertyName("width")] public double Width { get; set; }
        [JsonPropertyName("height")] public double Height { get; set; }
        [JsonPropertyName("rotation")] public double Rotation { get; set; }
        [JsonPropertyName("flip")] public int Flip { get; set; }
        [JsonPropertyName("configuration")] public string Configuration { get; set; } = "";
        [JsonPropertyName("runtime")] public string Runtime { get; set; } = "";
        [JsonPropertyName("asset_key")] public string AssetKey { get; set; } = "";
        [JsonPropertyName("asset_id")] public string AssetId { get; set; } = "";
        [JsonPropertyName("asset_sha256")] public string AssetSha256 { get; set; } = "";
        [JsonPropertyName("asset_reference")] public string AssetReference { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("file_name")] public string FileName { get; set; } = "";
        [JsonPropertyName("source_width")] public int SourceWidth { get; set; }
        [JsonPropertyName("source_height")] public int SourceHeight { get; set; }
    }

    /// <summary>The object as clip text; null for nothing, or an image whose upload has not finished.</summary>
    public static string? Write(IWorldStackedObject? value)
    {
        Clip clip;
        switch (value)
        {
            case WorldItemState item:
                clip = new Clip
                {
                    Kind = "item", ItemKind = item.Kind, X = item.X, Y = item.Y, Width = item.Width, Height = item.Height,
                    Configuration = WorldItemSerializer.SerializeConfiguration(item),
                    Runtime = WorldItemSerializer.SerializeRuntime(item),
                };
                break;
            case WorldImageState image when !image.IsUploading && image.AssetId.Length > 0:
                clip = new Clip
                {
                    Kind = "image", X = image.X, Y = image.Y, Width = image.Width, Height = image.Height,
                    AssetKey = image.AssetKey, AssetId = image.AssetId, AssetSha256 = image.AssetSha256,
                    AssetReference = image.AssetReference, Name = image.DisplayName, FileName = image.OriginalFileName,
                    SourceWidth = image.SourceWidth, SourceHeight = image.SourceHeight,
                };
                break;
            default:
                return null;
        }
        clip.Version = 1;
        clip.Rotation = value.Rotation;
        clip.Flip = (int)value.Flip;
        return JsonSerializer.Serialize(clip);
    }

    public static bool IsWorldClip(string? text) =>
        !string.IsNullOrEmpty(text) && text.Length <= MaxLength && text.TrimStart().StartsWith('{')
        && text.Contains("\"" + Marker + "\"", StringComparison.Ordinal);

    /// <summary>A copy of the clipped object under newId, its rect kept inside area; false for text that is no clip.</summary>
    public static bool TryRead(string? text, string newId, out IWorldStackedObject? copy, WorldPlacementArea area)
    {
        copy = null;
        if (!IsWorldClip(text)) return false;
        Clip? clip;
        try { clip = JsonSerializer.Deserialize<Clip>(text!); }
        catch (JsonException) { return false; }
        if (clip is null || clip.Version < 1) return false;
        var rect = WorldObjectGeometry.ClampToScene(new WorldRect(clip.X, clip.Y, clip.Width, clip.Height), area);
        if (!rect.IsFinite || rect.Width <= 0 || rect.Height <= 0) return false;
        if (clip.Kind == "item" && WorldItemRules.IsValidKind(clip.ItemKind))
        {
            var item = WorldItemFactory.Create(clip.ItemKind, newId, rect);
            if (clip.Configuration.Length > 0) WorldItemSerializer.TryApplyConfiguration(item, clip.Configuration);
            if (clip.Runtime.Length > 0) WorldItemSerializer.TryApplyRuntime(item, clip.Runtime);
            (item.X, item.Y, item.Width, item.Height) = (rect.X, rect.Y, rect.Width, rect.Height);
            copy = item;
        }
        else if (clip.Kind == "image" && clip.AssetId.Length > 0)
        {
            copy = new WorldImageState
            {
                ObjectId = newId, AssetKey = clip.AssetKey, AssetId = clip.AssetId, AssetSha256 = clip.AssetSha256,
                AssetReference = clip.AssetReference, DisplayName = clip.Name, OriginalFileName = clip.FileName,
                X = rect.X, Y = rect.Y, Width = rect.Width, Height = rect.Height,
                SourceWidth = clip.SourceWidth, SourceHeight = clip.SourceHeight,
            };
        }
        else return false;
        WorldSyncOrientation.ApplyStored(copy, clip.Rotation, clip.Flip);
        return true;
    }
}
