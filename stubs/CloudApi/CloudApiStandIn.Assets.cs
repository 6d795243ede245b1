// The cloud API stand-in's pictures and models, kept in memory as received: each account's avatar
// library (figure slots added, renamed, activated, reordered and deleted, the single figure upload,
// and the files under api/figure/, open to all), its VRMs (listed, uploaded with their SHA-256,
// one set active) with a member's active VRM found and downloaded by another member of the same
// room, the worlds' placed pictures (api/world-assets), thumbnails (written by the world's owner)
// and backgrounds (each listed to its uploader), and the app's feature gates (AppFeatures).
// An upload with bytes already held is reused; sizes are read from the PNG or GIF header.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace PribeZa.Stubs;

public sealed partial class CloudApiStandIn
{
    private sealed class AssetFile
    {
        public required string Id, OwnerId, Sha256, Type;
        public required byte[] Bytes;
        public string Name = "", Author = "", Spec = "";
        public string? VrmId;
        public long UpdatedMs;
    }

    // One account's figure slots in their order and its VRMs, with the active one of each.
    private sealed class AssetShelf
    {
        public List<AssetFile> Figures = new();
        public readonly List<AssetFile> Vrms = new();
        public string? ActiveFigure, ActiveVrm;
    }

    public const int MaxFigures = 32, MaxVrms = 5;
    public const long MaxVrmBytes = 64L << 20;
    private readonly Dictionary<string, AssetShelf> shelves = new();
    private readonly Dictionary<string, AssetFile> worldAssets = new(), worldBackgrounds = new(), worldThumbnails = new();
    private int assetFiles;

    /// <summary>What api/app/features answers (the client's feature gates, e.g. "youtube_live").</summary>
    public JsonObject AppFeatures { get; set; } = new();

    // Under gate. The routes of this file; null when path is none of them.
    private (int, JsonNode?)? ServeAssets(string method, string path, JsonObject? json, string? user)
    {
        string[] parts = path.Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (method == "GET" && path == "api/app/features") return (200, AppFeatures.DeepClone());
        if (method == "GET" && parts is ["api", "figure", var owner, ..])
            return Answer(shelves.GetValueOrDefault(owner) is { } s ? s.Figures.Find(f => f.Id == (parts.Length > 3 ? parts[3] : s.ActiveFigure)) : null);
        if (!path.StartsWith("api/profile/figure") && !path.StartsWith("api/profile/vrms") && !path.StartsWith("api/vrm/")
            && !path.StartsWith("api/world-assets") && !path.StartsWith("api/world-backgrounds") && parts is not ["api", "worlds", _, "thumbnail"])
            return null;
        if (user == null) return (401, new JsonObject { ["error"] = "unauthorized" });
        if (!shelves.TryGetValue(user, out var shelf)) shelves[user] = shelf = new AssetShelf();
        string? room = request.QueryString["room"];
        switch (method, parts)
        {
            case ("GET", [_, _, "figures"]):
                return (200, FigureList(user, shelf));
            case ("POST", [_, _, "figures" or "figure"]):
                if (shelf.Figures.Count >= MaxFigures) return Refused(409, "figure_limit", "no free figure slot");
                var added = Keep(user);
                (added.Name, added.VrmId) = (request.QueryString["name"] ?? "", request.QueryString["vrm_id"]);
                shelf.Figures.Add(added);
                if (request.QueryString["activate"] != "0") shelf.ActiveFigure = added.Id;
                return (200, FigureChange(user, shelf, added));
            case ("DELETE", [_, _, "figure"]):
                shelf.ActiveFigure = null;
                return (200, new JsonObject());
            case ("PUT", [_, _, "figures", "order"]):
                var ids = (json?["ids"] as JsonArray)?.Select(n => (string?)n).ToList() ?? [];
                shelf.Figures = shelf.Figures.OrderBy(f => ids.IndexOf(f.Id) is var i and >= 0 ? i : int.MaxValue).ToList();
                return (200, FigureList(user, shelf));
            case ("PATCH" or "DELETE", [_, _, "figures", var id]):
                if (shelf.Figures.Find(f => f.Id == id) is not { } figure) return Refused(404, "figure_not_found", "no such figure");
                if (method == "DELETE")
                {
                    shelf.Figures.Remove(figure);
                    if (shelf.ActiveFigure == id) shelf.ActiveFigure = null;
                    return (200, FigureList(user, shelf));
                }
                if (json?["name"] is { } name) figure.Name = (string?)name ?? "";
                if ((bool?)json?["is_active"] == true) shelf.ActiveFigure = id;
                figure.UpdatedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                return (200, FigureChange(user, shelf, figure));
            case ("GET", [_, _, "vrms"]):
                return (200, VrmList(shelf));
            case ("POST", [_, _, "vrms"]):
                string sha = HexSha(requestBytes);
                if (request.Headers["X-Vrm-Sha256"] is { } sent && sent != sha) return Refused(400, "hash_mismatch", "the body does not match its SHA-256");
                var vrm = shelf.Vrms.Find(v => v.Sha256 == sha);
                if (vrm == null)
                {
                    if (requestBytes.Length > MaxVrmBytes) return Refused(413, "too_large", "VRM is larger than the limit");
                    if (shelf.Vrms.Count >= MaxVrms) return Refused(409, "vrm_limit", "no free VRM slot");
                    shelf.Vrms.Add(vrm = Keep(user));
                    (vrm.Name, vrm.Author, vrm.Spec) = VrmMeta(requestBytes);
                }
                if (request.QueryString["activate"] != "0") shelf.ActiveVrm = vrm.Id;
                return (200, VrmList(shelf));
            case ("PATCH", [_, _, "vrms", var id]):
                if (!shelf.Vrms.Exists(v => v.Id == id)) return Refused(404, "vrm_not_found", "no such VRM");
                if ((bool?)json?["active"] == true) shelf.ActiveVrm = id;
                else if (shelf.ActiveVrm == id) shelf.ActiveVrm = null;
                return (200, VrmList(shelf));
            case ("GET", [_, "vrm", "of", var member]):
                if (!InRoom(room, user) || !InRoom(room, member)) return Refused(403, "not_in_room", "not members of that room");
                var of = shelves.GetValueOrDefault(member);
                var active = of?.Vrms.Find(v => v.Id == of.ActiveVrm);
                return (200, new JsonObject { ["user_id"] = member, ["vrm"] = active == null ? null : VrmInfo(of!, active) });
            case ("GET", [_, "vrm", "file", var id]):
                var file = shelves.Values.SelectMany(s => s.Vrms).FirstOrDefault(v => v.Id == id);
                if (file != null && file.OwnerId != user && !(InRoom(room, user) && InRoom(room, file.OwnerId)))
                    return Refused(403, "not_in_room", "not members of that room");
                return Answer(file);
            case ("POST", [_, "world-assets"]):
                var (asset, reused) = KeepOnce(worldAssets, user, null);
                return (200, Pictured(asset, new JsonObject { ["id"] = asset.Id, ["asset_reference"] = $"/world/assets/{asset.Id}.png", ["reused"] = reused }));
            case ("GET", [_, "world-backgrounds"]):
                return (200, new JsonObject { ["backgrounds"] = new JsonArray(worldBackgrounds.Values.Where(b => b.OwnerId == user).Select(b => (JsonNode)Background(b, false)).ToArray()) });
            case ("POST", [_, "world-backgrounds"]):
                var (background, again) = KeepOnce(worldBackgrounds, user, user);
                if (!again) background.Name = request.QueryString["name"] ?? "";
                return (200, Background(background, again));
            case ("GET", [_, "world-assets" or "world-backgrounds", var id]):
                return Answer((parts[1] == "world-assets" ? worldAssets : worldBackgrounds).GetValueOrDefault(id));
            case ("PUT" or "GET", [_, "worlds", var worldId, "thumbnail"]):
                if (method == "GET") return Answer(worldThumbnails.GetValueOrDefault(worldId));
                if (!worlds.TryGetValue(worldId, out var world)) return Refused(404, "world_not_found", "world not found");
                if (world.OwnerId != user) return Refused(403, "forbidden", "not the world's owner");
                bool same = worldThumbnails.TryGetValue(worldId, out var old) && old.Sha256 == HexSha(requestBytes);
                var thumbnail = worldThumbnails[worldId] = Keep(user);
                return (200, Pictured(thumbnail, new JsonObject { ["world_id"] = worldId, ["thumbnail_path"] = $"/world/thumbnails/{worldId}.png", ["reused"] = same }));
        }
        return null;
    }

    // A world's list entry or details with the paths of its thumbnail and background.
    private JsonObject WithPictures(string worldId, JsonObject entry)
    {
        if (worldThumbnails.TryGetValue(worldId, out var t))
            (entry["thumbnail_sha256"], entry["thumbnail_path"]) = (t.Sha256, $"/world/thumbnails/{worldId}.png");
        if (worldBackgrounds.TryGetValue((string?)entry["background_id"] ?? "", out var b))
            (entry["background_path"], entry["background_name"]) = ($"/world/backgrounds/{b.Id}.png", b.Name);
        return entry;
    }

    private bool InRoom(string? roomId, string userId) =>
        rooms.TryGetValue(roomId ?? "", out var r) && r.Members.Exists(m => m.UserId == userId);

    // The request's body as a new file of user's.
    private AssetFile Keep(string user) => new()
    {
        Id = "file-" + ++assetFiles + "-" + Guid.NewGuid().ToString("N")[..6],
        OwnerId = user,
        Bytes = requestBytes,
        Sha256 = HexSha(requestBytes),
        Type = request.ContentType ?? "application/octet-stream",
        UpdatedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    };

    // The request's body kept in files unless the same bytes are there already (of owner, when one is named).
    private (AssetFile, bool Reused) KeepOnce(Dictionary<string, AssetFile> files, string user, string? owner)
    {
        string sha = HexSha(requestBytes);
        var held = files.Values.FirstOrDefault(f => f.Sha256 == sha && (owner == null || f.OwnerId == owner));
        if (held != null) return (held, true);
        var kept = Keep(user);
        return (files[kept.Id] = kept, false);
    }

    private (int, JsonNode?) Answer(AssetFile? file)
    {
        if (file == null) return Refused(404, "not_found", "no such file");
        fileAnswer = (file.Bytes, file.Type);
        return (200, null);
    }

    private static (int, JsonNode?) Refused(int status, string error, string message) =>
        (status, new JsonObject { ["error"] = error, ["message"] = message });

    private static JsonObject Pictured(AssetFile f, JsonObject o)
    {
        var (width, height) = ImageSize(f.Bytes);
        (o["sha256"], o["width"], o["height"], o["byte_size"]) = (f.Sha256, width, height, f.Bytes.Length);
        return o;
    }

    private static JsonObject Background(AssetFile b, bool reused) => Pictured(b, new JsonObject
    {
        ["id"] = b.Id,
        ["owner_id"] = b.OwnerId,
        ["name"] = b.Name,
        ["visibility"] = "private",
        ["storage_kind"] = "upload",
        ["storage_path"] = $"/world/backgrounds/{b.Id}.png",
        ["reused"] = reused,
    });

    private string? FigureUrl(string user, AssetShelf s) =>
        s.Figures.Find(f => f.Id == s.ActiveFigure) is { } f ? $"{BaseUrl}api/figure/{user}?t={f.UpdatedMs}" : null;

    private JsonObject FigureInfo(string user, AssetShelf s, AssetFile f) => Pictured(f, new JsonObject
    {
        ["id"] = f.Id,
        ["name"] = f.Name,
        ["sort_order"] = s.Figures.IndexOf(f),
        ["updated_ms"] = f.UpdatedMs,
        ["is_active"] = s.ActiveFigure == f.Id,
        ["vrm_id"] = f.VrmId,
        ["url"] = $"{BaseUrl}api/figure/{user}/{f.Id}",
    });

    private JsonObject FigureList(string user, AssetShelf s) => new()
    {
        ["max_figures"] = MaxFigures,
        ["figures"] = new JsonArray(s.Figures.Select(f => (JsonNode)FigureInfo(user, s, f)).ToArray()),
        ["active_figure_id"] = s.ActiveFigure,
        ["figure_url"] = FigureUrl(user, s),
    };

    private JsonObject FigureChange(string user, AssetShelf s, AssetFile f) => new()
    {
        ["figure"] = FigureInfo(user, s, f),
        ["active_figure_id"] = s.ActiveFigure,
        ["figure_url"] = FigureUrl(user, s),
    };

    private static JsonObject VrmInfo(AssetShelf s, AssetFile v) => new()
    {
        ["id"] = v.Id,
        ["sha256"] = v.Sha256,
        ["title"] = v.Name,
        ["author"] = v.Author,
        ["spec_version"] = v.Spec,
        ["byte_size"] = v.Bytes.Length,
        ["active"] = s.ActiveVrm == v.Id,
    };

    private static JsonObject VrmList(AssetShelf s) => new()
    {
        ["max_vrms"] = MaxVrms,
        ["max_bytes"] = MaxVrmBytes,
        ["max_total_bytes"] = MaxVrms * MaxVrmBytes,
        ["active_vrm_id"] = s.ActiveVrm,
        ["beta_perk"] = false,
        ["vrms"] = new JsonArray(s.Vrms.Select(v => (JsonNode)VrmInfo(s, v)).ToArray()),
    };

    // Title, authors and spec version from the VRM's glTF JSON chunk (VRM 1.0 meta, else 0.x).
    private static (string, string, string) VrmMeta(byte[] glb)
    {
        try
        {
            var extensions = JsonNode.Parse(glb.AsSpan(20, BinaryPrimitives.ReadInt32LittleEndian(glb.AsSpan(12))))?["extensions"];
            if (extensions?["VRMC_vrm"]?["meta"] is JsonObject meta)
                return ((string?)meta["name"] ?? "", string.Join(", ", (meta["authors"] as JsonArray ?? []).Select(a => (string?)a)), "1");
            if (extensions?["VRM"]?["meta"] is JsonObject old)
                return ((string?)old["title"] ?? "", (string?)old["author"] ?? "", "0");
        }
        catch (Exception) { }
        return ("", "", "");
    }

    private static string HexSha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    // Width and height from a PNG (IHDR) or GIF (logical screen) header; 0 x 0 for anything else.
    private static (int, int) ImageSize(byte[] b) =>
        b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' ? (BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20)))
        : b.Length >= 10 && b[0] == 'G' && b[1] == 'I' ? (BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(6)), BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(8)))
        : (0, 0);
}
