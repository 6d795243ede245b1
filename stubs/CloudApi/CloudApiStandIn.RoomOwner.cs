// The cloud API stand-in's room owner's menu, invites, solo rooms and search, all in memory.
// The owner renames the room, sets it persistent (kept when its last member leaves), public or private,
// its password and message, closes its session (every member gets "room_closed" and the room goes) and
// kicks a member (who gets "kicked", or "banned" with a ban that keeps it from joining again; the others
// get "member_revoked" and the new member list). Anyone else gets 403 "forbidden". A member makes an
// invite code (one per room, kept while the room is), which anyone may look up and join the room by; an
// unknown code looks up as not valid and is "invite_invalid" to join by. A solo room is the user's own
// unlisted room, made once; search finds public and private rooms by name, never an unlisted one.
// "room_metadata" from the owner over the lobby WebSocket goes on to the other members.
using System.Text.Json.Nodes;

namespace PribeZa.Stubs;

public sealed partial class CloudApiStandIn
{
    private sealed partial class Room
    {
        public string? Visibility; // null: as IsPrivate says; "unlisted" for a solo room
        public bool Persistent;
        public string Message = "", Color = "#FF2D5F8B";
        public readonly string CreatedAt = DateTimeOffset.UtcNow.ToString("O");
        public readonly Dictionary<string, DateTimeOffset> Bans = new();
    }

    private const string InviteAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    private readonly Dictionary<string, string> invites = new(); // code -> room id

    // Under gate. path is what follows "api/rooms/"; null: not one of these routes.
    private (int, JsonNode?)? ServeOwner(string method, string path, JsonObject? json, string user)
    {
        if (method != "POST") return null;
        var forbidden = new JsonObject { ["error"] = "forbidden", ["message"] = "not the room's owner" };
        var notFound = new JsonObject { ["error"] = "room_not_found", ["message"] = "room not found" };
        switch (path)
        {
            case "join":
                return rooms.TryGetValue((string?)json?["room_id"] ?? "", out var banning) && Banned(banning, user) is { } ban ? ban : null;
            case "solo":
                var solo = rooms.Values.FirstOrDefault(r => r.OwnerId == user && r.Visibility == "unlisted");
                if (solo == null)
                {
                    solo = new Room
                    {
                        Id = "room-" + (rooms.Count + 1) + "-" + Guid.NewGuid().ToString("N")[..6],
                        Name = (string?)json?["name"] ?? "マイルーム",
                        OwnerId = user,
                        IsPrivate = true,
                        Visibility = "unlisted",
                    };
                    rooms[solo.Id] = solo;
                }
                return (200, Token(solo, user));
            case "search":
                string query = ((string?)json?["query"] ?? "").Trim();
                var found = new JsonArray();
                foreach (var r in rooms.Values.Where(r => r.Visibility != "unlisted" && r.Name.Contains(query, StringComparison.OrdinalIgnoreCase)))
                    found.Add(Info(r, user));
                return (200, new JsonObject { ["rooms"] = found });
            case "invite":
                if (!rooms.TryGetValue((string?)json?["room_id"] ?? "", out var invited)) return (404, notFound);
                if (invited.OwnerId != user && !invited.Members.Any(m => m.UserId == user))
                    return (403, new JsonObject { ["error"] = "not_a_member", ["message"] = "not a member of the room" });
                string? code = invites.FirstOrDefault(i => i.Value == invited.Id).Key;
                bool reused = code != null;
                if (code == null)
                {
                    code = string.Concat(Enumerable.Range(0, 10).Select(_ => InviteAlphabet[Random.Shared.Next(InviteAlphabet.Length)]));
                    invites[code] = invited.Id;
                }
                return (200, new JsonObject
                {
                    ["code"] = code,
                    ["url"] = "syncuesong://join?code=" + code,
                    ["room_id"] = invited.Id,
                    ["expires_at"] = null,
                    ["max_members"] = MaxMembers,
                    ["owner_scoped"] = false,
                    ["persistent_room"] = invited.Persistent,
                    ["reused"] = reused,
                });
            case "join-by-invite":
                if (!invites.TryGetValue(((string?)json?["code"] ?? "").ToUpperInvariant(), out var id) || !rooms.TryGetValue(id, out var room))
                    return (404, new JsonObject { ["error"] = "invite_invalid", ["message"] = "invite not found" });
                if (Banned(room, user) is { } banned) return banned;
                if (room.Password != null && room.OwnerId != user && room.Password != (string?)json?["password"])
                    return (403, new JsonObject { ["error"] = "wrong_password", ["message"] = "wrong password" });
                if (room.Members.Count >= MaxMembers)
                    return (409, new JsonObject { ["error"] = "room_full", ["message"] = "room is full" });
                return (200, Token(room, user));
        }
        var parts = path.Split('/');
        if (parts.Length != 2 || parts[1] is not ("rename" or "close-session" or "set-persistent" or "set-visibility" or "set-password" or "set-message" or "kick"))
            return null;
        if (!rooms.TryGetValue(Uri.UnescapeDataString(parts[0]), out var owned)) return (404, notFound);
        if (owned.OwnerId != user) return (403, forbidden);
        switch (parts[1])
        {
            case "rename":
                string name = ((string?)json?["name"] ?? "").Trim();
                if (name.Length > 0) owned.Name = name;
                break;
            case "close-session":
                var everyone = owned.Members.ToArray();
                owned.Members.Clear();
                rooms.Remove(owned.Id);
                foreach (var i in invites.Where(i => i.Value == owned.Id).ToArray()) invites.Remove(i.Key);
                _ = Task.Run(async () =>
                {
                    foreach (var m in everyone)
                        await SendAsync(m.Socket, m.SendLock, new JsonObject { ["type"] = "error", ["code"] = "room_closed", ["message"] = "the owner closed the room" });
                });
                break;
            case "set-persistent":
                owned.Persistent = (bool?)json?["persistent"] ?? false;
                break;
            case "set-visibility":
                string visibility = (string?)json?["visibility"] ?? "";
                if (visibility is not ("public" or "private"))
                    return (400, new JsonObject { ["error"] = "invalid_visibility", ["message"] = "visibility must be public or private" });
                owned.Visibility = visibility;
                owned.IsPrivate = visibility == "private";
                break;
            case "set-password":
                string? password = (string?)json?["password"];
                owned.Password = string.IsNullOrEmpty(password) ? null : password;
                break;
            case "set-message":
                owned.Message = ((string?)json?["message"] ?? "").Trim();
                owned.Color = (string?)json?["color"] ?? owned.Color;
                break;
            case "kick":
                return (200, Kick(owned, json));
        }
        return (200, new JsonObject
        {
            ["ok"] = true,
            ["name"] = owned.Name,
            ["persistent"] = owned.Persistent,
            ["is_private"] = owned.IsPrivate,
            ["has_password"] = owned.Password != null,
            ["visibility"] = VisibilityOf(owned),
            ["room_message"] = owned.Message,
            ["room_message_color"] = owned.Color,
        });
    }

    // Under gate. An invite's room, asked without signing in; an unknown code is not valid.
    private JsonObject InviteInfo(string code)
    {
        if (!invites.TryGetValue(code.ToUpperInvariant(), out var id) || !rooms.TryGetValue(id, out var r))
            return new JsonObject { ["valid"] = false };
        return new JsonObject
        {
            ["valid"] = true,
            ["room_id"] = r.Id,
            ["room_name"] = r.Name,
            ["host_name"] = NameOf(r.OwnerId),
            ["member_count"] = r.Members.Count,
            ["max_members"] = MaxMembers,
            ["has_password"] = r.Password != null,
            ["expires_at"] = null,
            ["owner_id"] = r.OwnerId,
            ["room_message"] = r.Message,
            ["room_message_color"] = r.Color,
        };
    }

    private (int, JsonNode?)? Banned(Room room, string user) =>
        room.Bans.TryGetValue(user, out var until) && until > DateTimeOffset.UtcNow
            ? (403, new JsonObject { ["error"] = "banned", ["message"] = "banned from the room" })
            : null;

    private static string VisibilityOf(Room r) => r.Visibility ?? (r.IsPrivate ? "private" : "public");

    // Under gate. What a room's list entry, details and join answer carry besides Info's fields.
    private JsonObject Owned(Room r, string user, JsonObject info)
    {
        info["visibility"] = VisibilityOf(r);
        info["is_persistent"] = r.Persistent;
        info["can_set_persistent"] = r.OwnerId == user;
        info["room_message"] = r.Message;
        info["room_message_color"] = r.Color;
        info["owner_name"] = NameOf(r.OwnerId);
        info["created_at"] = r.CreatedAt;
        return info;
    }

    // Under gate. "temp" bans for ban_seconds (300 by default), "perm" for good.
    private JsonObject Kick(Room room, JsonObject? json)
    {
        string target = (string?)json?["user_id"] ?? "", ban = (string?)json?["ban"] ?? "none";
        int? seconds = ban == "temp" ? (int?)json?["ban_seconds"] ?? 300 : null;
        if (ban is "temp" or "perm" && target != room.OwnerId)
            room.Bans[target] = seconds is { } s ? DateTimeOffset.UtcNow.AddSeconds(s) : DateTimeOffset.MaxValue;
        else ban = "none";
        var kicked = room.Members.Find(m => m.UserId == target && target != room.OwnerId);
        if (kicked != null)
        {
            room.Members.Remove(kicked);
            var others = room.Members.ToArray();
            _ = Task.Run(async () =>
            {
                await SendAsync(kicked.Socket, kicked.SendLock, new JsonObject
                {
                    ["type"] = "error",
                    ["code"] = ban == "none" ? "kicked" : "banned",
                    ["message"] = "removed from the room by its owner",
                });
                foreach (var m in others)
                    await SendAsync(m.Socket, m.SendLock, new JsonObject { ["type"] = "member_revoked", ["user_id"] = target });
                await SendMembersAsync(room);
            });
        }
        return new JsonObject { ["kicked"] = kicked != null, ["banned"] = ban, ["ban_seconds"] = seconds };
    }

    // The owner's room_metadata goes on, as sent, to the room's other members.
    private async Task MetadataAsync(Room room, Member me, JsonObject msg)
    {
        Member[] others;
        lock (gate) others = room.OwnerId == me.UserId ? room.Members.Where(m => m != me).ToArray() : [];
        foreach (var m in others) await SendAsync(m.Socket, m.SendLock, msg);
    }
}
