// The cloud API stand-in's worlds and what else members send it: worlds kept in memory (create, read,
// update on the current revision, list one's own, delete by the owner), the room's world selection, the world activation
// check (a world's proof is a plain random string handed out with it, nothing signed), diagnostics
// uploads (kept as received), "diag" messages passed on to the member they name, and the font
// catalog and files read from the folder the stand-in is given (FontsFolder, served under /fonts/).
using System.Net;
using System.Text.Json.Nodes;

namespace PribeZa.Stubs;

public sealed partial class CloudApiStandIn
{
    private sealed class World
    {
        public required string Id, OwnerId, Proof, CreatedAt;
        public required JsonObject Body;
        public required string UpdatedAt;
        public long Revision = 1;
    }

    private readonly Dictionary<string, World> worlds = new();

    /// <summary>Bodies of the diagnostics uploads received (payload, room_id, comment), in order.</summary>
    public List<JsonObject> DiagnosticsUploads { get; } = new();
    /// <summary>The folder served under /fonts/ (manifest.json and the files it names); null: none.</summary>
    public string? FontsFolder { get; set; }

    // Under gate. The routes not handled elsewhere; user is null when the request is not signed in.
    private (int, JsonNode?) ServeMore(string method, string path, JsonObject? json, string? user)
    {
        if (ServeAccount(method, path, json, user) is { } account) return account;
        if (ServeAssets(method, path, json, user) is { } asset) return asset;
        var notFound = new JsonObject { ["error"] = "not_found" };
        if (path != "api/worlds" && !path.StartsWith("api/worlds/") && path != "api/world-activations/verify" && path != "api/diagnostics/upload")
            return (404, notFound);
        if (user == null) return (401, new JsonObject { ["error"] = "unauthorized" });
        string now = DateTimeOffset.UtcNow.ToString("O");
        if (method == "POST" && path == "api/diagnostics/upload")
        {
            DiagnosticsUploads.Add(json ?? new JsonObject());
            diagnosticsSenders.Add((user, now));
            return (200, new JsonObject { ["id"] = "diag-" + DiagnosticsUploads.Count, ["created_at"] = now });
        }
        if (method == "POST" && path == "api/world-activations/verify")
        {
            string id = (string?)json?["world_id"] ?? "", owner = (string?)json?["owner_id"] ?? "";
            bool valid = worlds.TryGetValue(id, out var w) && w.OwnerId == owner && w.Proof == (string?)json?["activation_proof"];
            return (200, new JsonObject { ["valid"] = valid, ["world_id"] = id, ["owner_id"] = owner });
        }
        if (path == "api/worlds" && method == "GET")
        {
            var list = new JsonArray();
            foreach (var w in worlds.Values.Where(w => w.OwnerId == user))
                list.Add(WithPictures(w.Id, new JsonObject
                {
                    ["id"] = w.Id,
                    ["owner_id"] = w.OwnerId,
                    ["name"] = w.Body["name"]?.DeepClone(),
                    ["revision"] = w.Revision,
                    ["background_id"] = w.Body["background_id"]?.DeepClone(),
                    ["background_color"] = w.Body["background_color"]?.DeepClone(),
                    ["object_count"] = (w.Body["objects"] as JsonArray)?.Count ?? 0,
                    ["created_at"] = w.CreatedAt,
                    ["updated_at"] = w.UpdatedAt,
                    ["canvas_width"] = w.Body["canvas_width"]?.DeepClone(),
                    ["canvas_height"] = w.Body["canvas_height"]?.DeepClone(),
                }));
            return (200, new JsonObject { ["worlds"] = list });
        }
        if (path == "api/worlds" && method == "POST")
        {
            var created = new World
            {
                Id = "world-" + (worlds.Count + 1) + "-" + Guid.NewGuid().ToString("N")[..6],
                OwnerId = user,
                Proof = "proof-" + Guid.NewGuid().ToString("N"),
                Body = Content(json),
                CreatedAt = now,
                UpdatedAt = now,
            };
            worlds[created.Id] = created;
            return (200, Mutation(created));
        }
        if (!worlds.TryGetValue(Uri.UnescapeDataString(path["api/worlds/".Length..]), out var world))
            return (404, new JsonObject { ["error"] = "world_not_found", ["message"] = "world not found" });
        if (method == "GET")
        {
            var detail = (JsonObject)world.Body.DeepClone();
            detail["id"] = world.Id;
            detail["owner_id"] = world.OwnerId;
            detail["revision"] = world.Revision;
            detail["activation_proof"] = world.Proof;
            return (200, WithPictures(world.Id, detail));
        }
        if (method == "PUT")
        {
            if (world.OwnerId != user) return (403, new JsonObject { ["error"] = "forbidden", ["message"] = "not the world's owner" });
            if ((long?)json?["base_revision"] != world.Revision)
                return (409, new JsonObject { ["error"] = "revision_conflict", ["message"] = "the world has changed" });
            world.Body = Content(json);
            world.Revision++;
            world.UpdatedAt = now;
            return (200, Mutation(world));
        }
        if (method == "DELETE")
        {
            // Only its owner deletes a world; its thumbnail goes with it and no room keeps it selected.
            if (world.OwnerId != user) return (403, new JsonObject { ["error"] = "forbidden", ["message"] = "not the world's owner" });
            worlds.Remove(world.Id);
            worldThumbnails.Remove(world.Id);
            foreach (var r in rooms.Values.Where(r => r.WorldId == world.Id)) r.WorldId = null;
            return (200, new JsonObject { ["ok"] = true });
        }
        return (404, notFound);
    }

    // What a world write stores: the body without its base revision.
    private static JsonObject Content(JsonObject? json)
    {
        var body = (JsonObject?)json?.DeepClone() ?? new JsonObject();
        body.Remove("base_revision");
        return body;
    }

    private static JsonObject Mutation(World w) =>
        new() { ["id"] = w.Id, ["revision"] = w.Revision, ["activation_proof"] = w.Proof };

    // Under gate. GET reads the room's world; POST (the room's owner) sets it, null clears it.
    private (int, JsonNode?) RoomWorld(string method, Room room, JsonObject? json, string user)
    {
        if (method == "POST")
        {
            if (room.OwnerId != user) return (403, new JsonObject { ["error"] = "forbidden", ["message"] = "not the room's owner" });
            string? id = (string?)json?["world_id"];
            if (id != null && !worlds.ContainsKey(id)) return (404, new JsonObject { ["error"] = "world_not_found", ["message"] = "world not found" });
            room.WorldId = id;
        }
        return (200, new JsonObject { ["ok"] = true, ["world_id"] = room.WorldId });
    }

    // As the UDP lobby does: a diag message goes to the member of the room it names, with the sender's id;
    // one naming no member is dropped.
    private async Task DiagAsync(Room room, Member me, JsonObject msg)
    {
        Member? to;
        lock (gate) to = room.Members.Find(m => m.UserId == (string?)msg["target_user_id"]);
        if (to == null) return;
        await SendAsync(to.Socket, to.SendLock, new JsonObject
        {
            ["type"] = "diag",
            ["from"] = me.UserId,
            ["request_id"] = msg["request_id"]?.DeepClone(),
            ["kind"] = msg["kind"]?.DeepClone(),
            ["payload"] = msg["payload"]?.DeepClone(),
        });
    }

    private void ServeFontFile(HttpListenerContext ctx, string relative)
    {
        string? root = FontsFolder == null ? null : Path.GetFullPath(FontsFolder) + Path.DirectorySeparatorChar;
        string? file = root == null ? null : Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(relative)));
        if (file == null || !file.StartsWith(root!) || !File.Exists(file))
        {
            Write(ctx, 404, new JsonObject { ["error"] = "not_found" });
            return;
        }
        var bytes = File.ReadAllBytes(file);
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }
}
