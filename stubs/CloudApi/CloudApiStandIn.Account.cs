// The cloud API stand-in's accounts, in memory. Sign-in with an account is a plain stand-in of the sign-in
// service, no identity provider: api/login/google signs in as GoogleAccount at once and redirects to the
// program's callback with a code and the state; api/auth/exchange and api/auth/link-sns take the code
// with its PKCE verifier (base64url SHA-256 of it must equal the challenge) and answer the session of the
// account linked to it ("sns"; exchange makes one for a new Google account, link turns the signed-in
// guest into it). The profile: display name (a guest may change it once), the icon (PNG kept and served
// under api/avatar/{user}), storage used (the icon, figures, VRMs and world files); api/account/delete
// revokes the account's sessions, and an exchange or a guest sign-in for it is refused as restorable until
// asked to restore it. Diagnostics replies: the operator's replies (ReplyToDiagnostics) to an upload reach
// its sender's inbox with the upload's date, and the sender marks them read.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace PribeZa.Stubs;

public sealed partial class CloudApiStandIn
{
    private sealed class Account
    {
        public string? Name, Google;
        public int NameChanges, AvatarVersion;
        public byte[]? Avatar;
        public bool Deleted;
    }

    private const long StorageLimitBytes = 100L * 1024 * 1024;
    private readonly Dictionary<string, Account> accounts = new();
    private readonly Dictionary<string, (string Challenge, string State, string Google)> authCodes = new();
    private readonly List<(string? User, string CreatedAt)> diagnosticsSenders = new(); // the sender and date of each of DiagnosticsUploads
    private readonly Dictionary<string, List<JsonObject>> diagReplies = new();

    /// <summary>The Google account the stand-in's sign-in page signs in as.</summary>
    public string GoogleAccount { get; set; } = "Google User";

    /// <summary>The operator's reply to an uploaded report ("diag-N" as its upload answered).</summary>
    public void ReplyToDiagnostics(string diagId, string body)
    {
        lock (gate)
        {
            if (!diagReplies.TryGetValue(diagId, out var messages)) diagReplies[diagId] = messages = new();
            messages.Add(new JsonObject
            {
                ["id"] = "reply-" + (diagReplies.Values.Sum(m => m.Count) + 1),
                ["author"] = "operator",
                ["body"] = body,
                ["sent_at"] = DateTimeOffset.UtcNow.ToString("O"),
                ["read_at"] = null,
            });
        }
    }

    private Account AccountOf(string user) => accounts.TryGetValue(user, out var a) ? a : accounts[user] = new Account();

    private string NameOf(string user) => accounts.GetValueOrDefault(user)?.Name ?? "Guest " + user[^4..];

    // Under gate. A session answer as the account stands now.
    private JsonObject WithProfile(string user, JsonObject session)
    {
        var account = AccountOf(user);
        session["display_name"] = NameOf(user);
        session["auth_type"] = account.Google != null ? "sns" : "guest";
        session["avatar_url"] = AvatarUrl(user, account);
        return session;
    }

    private string? AvatarUrl(string user, Account account) =>
        account.Avatar == null ? null : $"{BaseUrl}api/avatar/{Uri.EscapeDataString(user)}?v={account.AvatarVersion}";

    // Under gate. null: not one of these routes. The invite lookup (CloudApiStandIn.RoomOwner.cs) comes here too.
    private (int, JsonNode?)? ServeAccount(string method, string path, JsonObject? json, string? user)
    {
        if (method == "GET" && path.StartsWith("api/invite/"))
            return (200, InviteInfo(Uri.UnescapeDataString(path["api/invite/".Length..])));
        if (method == "GET" && path.StartsWith("api/avatar/"))
        {
            if (accounts.GetValueOrDefault(Uri.UnescapeDataString(path["api/avatar/".Length..]))?.Avatar is not { } png)
                return (404, new JsonObject { ["error"] = "not_found" });
            fileAnswer = (png, "image/png");
            return (200, null);
        }
        string route = method + " " + path;
        bool signedIn = route is "POST api/auth/link-sns" or "POST api/profile/update" or "POST api/profile/avatar" or "DELETE api/profile/avatar"
            or "GET api/profile/storage" or "POST api/account/delete" or "GET api/diagnostics/replies" or "POST api/diagnostics/replies/read";
        if (signedIn && user == null) return (401, new JsonObject { ["error"] = "unauthorized" });
        var me = user == null ? null : AccountOf(user);
        switch (route)
        {
            case "GET api/login/google":
                string challenge = request.QueryString["code_challenge"] ?? "", state = request.QueryString["state"] ?? "";
                if (challenge.Length == 0 || state.Length == 0 || request.QueryString["code_challenge_method"] != "S256")
                    return (400, new JsonObject { ["error"] = "invalid_request", ["message"] = "an S256 code challenge and a state are needed" });
                string code = "code-" + Guid.NewGuid().ToString("N");
                authCodes[code] = (challenge, state, GoogleAccount);
                redirectTo = $"syncuesong://auth/callback?code={code}&state={Uri.EscapeDataString(state)}";
                return (302, null);
            case "POST api/auth/exchange":
            case "POST api/auth/link-sns":
                bool link = me != null && path.EndsWith("link-sns");
                string given = (string?)json?["code"] ?? "", verifier = (string?)json?["code_verifier"] ?? "";
                string hash = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (!authCodes.TryGetValue(given, out var grant) || grant.Challenge != hash || grant.State != (string?)json?["state"])
                    return (400, new JsonObject { ["error"] = "invalid_grant", ["message"] = "the code or its verifier is not right" });
                string? linked = accounts.FirstOrDefault(a => a.Value.Google == grant.Google).Key;
                if (link && linked != null)
                    return (409, new JsonObject { ["error"] = "sns_already_linked", ["message"] = "the Google account belongs to another user" });
                if (link && me!.Google != null)
                    return (409, new JsonObject { ["error"] = "account_already_linked", ["message"] = "the account is linked already" });
                authCodes.Remove(given);
                string id = link ? user! : linked ?? "user_" + Guid.NewGuid().ToString("N")[..16];
                var account = AccountOf(id);
                if (RefusedUnlessRestored(account, json) is { } deleted) return deleted;
                account.Google = grant.Google;
                if (!link) account.Name ??= grant.Google;
                return (200, Issue(id));
            case "POST api/profile/update":
                string name = ((string?)json?["display_name"] ?? "").Trim();
                if (name.Length is < 1 or > 20) return (400, new JsonObject { ["error"] = "invalid_name", ["message"] = "a name is 1 to 20 characters" });
                if (me!.Google == null && me.NameChanges >= 1)
                    return (403, new JsonObject { ["error"] = "name_change_limit", ["message"] = "a guest changes its name once" });
                me.Name = name;
                me.NameChanges++;
                string jwt = $"jwt-{user}-{++issued}";
                ValidJwts.Add(jwt);
                jwtUsers[jwt] = user!;
                return (200, new JsonObject { ["display_name"] = name, ["jwt"] = jwt });
            case "POST api/profile/avatar":
                if (requestBytes.Length == 0) return (400, new JsonObject { ["error"] = "invalid_format", ["message"] = "no image" });
                me!.Avatar = requestBytes;
                me.AvatarVersion++;
                return (200, new JsonObject { ["avatar_url"] = AvatarUrl(user!, me) });
            case "DELETE api/profile/avatar":
                me!.Avatar = null;
                return (200, new JsonObject { ["avatar_url"] = null });
            case "GET api/profile/storage":
                var stored = StoredFor(user!);
                return (200, new JsonObject
                {
                    ["size_bytes"] = stored.Sum(b => (long)b.Length),
                    ["limit_bytes"] = StorageLimitBytes,
                    ["objects"] = stored.Count,
                    ["plan"] = "free",
                });
            case "POST api/account/delete":
                me!.Deleted = true;
                foreach (var (token, owner) in jwtUsers)
                    if (owner == user) ValidJwts.Remove(token);
                ValidRefreshTokens.RemoveWhere(t => t.StartsWith(user + ":"));
                return (200, new JsonObject());
            case "GET api/diagnostics/replies":
                var threads = new JsonArray();
                int unread = 0;
                foreach (var (diagId, messages, upload, createdAt) in MyDiagnostics(user!))
                {
                    unread += messages.Count(m => m["read_at"] == null);
                    threads.Add(new JsonObject
                    {
                        ["diag_id"] = diagId,
                        ["report"] = new JsonObject { ["id"] = diagId, ["kind"] = "diag", ["comment"] = upload["comment"]?.DeepClone(), ["created_at"] = createdAt },
                        ["messages"] = new JsonArray(messages.Select(m => (JsonNode)m.DeepClone()).ToArray()),
                        ["can_reply"] = false,
                    });
                }
                return (200, new JsonObject { ["threads"] = threads, ["unread_count"] = unread });
            case "POST api/diagnostics/replies/read":
                var ids = (json?["ids"] as JsonArray)?.Select(i => (string?)i).ToHashSet() ?? new();
                int updated = 0;
                foreach (var m in MyDiagnostics(user!).SelectMany(d => d.Messages))
                    if (m["read_at"] == null && ids.Contains((string?)m["id"]))
                    {
                        m["read_at"] = DateTimeOffset.UtcNow.ToString("O");
                        updated++;
                    }
                return (200, new JsonObject { ["updated"] = updated });
        }
        return null;
    }

    // Under gate. What is kept for user: the icon, its figures and VRMs, and the world pictures, thumbnails
    // (written by the world's owner) and backgrounds it uploaded.
    private List<byte[]> StoredFor(string user) =>
        shelves.Values.SelectMany(s => s.Figures.Concat(s.Vrms)).Concat(worldAssets.Values).Concat(worldBackgrounds.Values)
            .Concat(worldThumbnails.Values).Where(f => f.OwnerId == user).Select(f => f.Bytes)
            .Append(accounts.GetValueOrDefault(user)?.Avatar).OfType<byte[]>().ToList();

    // Under gate. A sign-in to an account to be deleted is refused as restorable; asked with restore, it restores it.
    private static (int, JsonNode?)? RefusedUnlessRestored(Account account, JsonObject? json)
    {
        if (account.Deleted && (bool?)json?["restore"] != true)
            return (403, new JsonObject { ["error"] = "account_deleted", ["message"] = "the account is to be deleted", ["restorable"] = true });
        account.Deleted = false;
        return null;
    }

    // Under gate. The user's uploaded reports that have replies.
    private IEnumerable<(string DiagId, List<JsonObject> Messages, JsonObject Upload, string CreatedAt)> MyDiagnostics(string user)
    {
        for (int i = 0; i < diagnosticsSenders.Count; i++)
            if (diagnosticsSenders[i].User == user && diagReplies.TryGetValue("diag-" + (i + 1), out var messages))
                yield return ("diag-" + (i + 1), messages, DiagnosticsUploads[i], diagnosticsSenders[i].CreatedAt);
    }
}
