/*
 * Models a shared web browser item placed in a world: user actions are packed into sync operations
 * and unpacked and checked on receipt, the item keeps its configuration and its room-synchronized
 * state, and scroll positions, per-participant back/forward history and messages posted by the
 * page are validated or bounded. An action becomes a WorldSyncOperation through ToOperation and is
 * read back by TryParse, which rejects anything malformed. Committed state crosses the network as
 * WorldItemRuntimeState through CreateRuntimeState and ApplyRuntimeState, and most setters
 * normalize their input so stored values stay in range. Scroll data from the page or from runtime
 * state is used only after WorldBrowserScroll.IsValid accepts it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PribeZa;

internal static class WorldBrowserInput
{
    /// <summary>
    /// Action names travel in the operation's DisplayName, and both ToOperation and TryParse
    /// compare against these exact strings.
    /// </summary>
    public const string
        Navigate = "nav",
        Back = "back",
        Forward = "fwd",
        Reload = "reload",
        Home = "home",
        Scroll = "scroll",
        Click = "click";

    public static bool IsAction(string action) =>
        action is Navigate or Forward or Back or Home or Reload or Scroll or Click;

    /// <summary>
    /// Scroll and Click are the two actions left out here; the other five are the ones treated as
    /// committed.
    /// </summary>
    public static bool IsCommitted(string action) =>
        action is Navigate or Back or Forward or Reload or Home;

    /// <summary>
    /// X and Y are clamped to 0..1, with non-finite input replaced by 0.5, so x = 1.7 becomes 1 and
    /// NaN becomes 0.5. Only Navigate carries a URL and only Scroll carries a scroll, which must
    /// also be valid; every other action leaves both fields null.
    /// </summary>
    public static WorldSyncOperation ToOperation(
        string itemId,
        string userId,
        string action,
        int navigation,
        string url = "",
        WorldBrowserScroll? scroll = null,
        double x = 0.5,
        double y = 0.5) =>
        new()
        {
            Kind = WorldSyncOperationKind.ItemGameInput,
            ObjectId = itemId,
            TargetUserId = userId,
            ItemKind = WorldItemKind.Browser,
            DisplayName = action,
            X = Math.Clamp(double.IsFinite(x) ? x : 0.5, 0, 1),
            Y = Math.Clamp(double.IsFinite(y) ? y : 0.5, 0, 1),
            IsVisible = true,
            RuntimeStateJson = WorldItemSerializer.SerializeRuntimeState(new WorldItemRuntimeState
            {
                BrowserUrl = action == Navigate ? url : null,
                BrowserNavigation = navigation,
                BrowserScroll = action == Scroll && scroll?.IsValid() == true ? scroll : null
            })
        };

    /// <summary>
    /// The out values are reset first, so every false return leaves them at their defaults. A
    /// Navigate whose URL cleans to empty, or a Scroll without a valid scroll, is rejected here
    /// even though ToOperation would have built it.
    /// </summary>
    public static bool TryParse(
        WorldSyncOperation operation,
        out string action,
        out int navigation,
        out string url,
        out WorldBrowserScroll? scroll)
    {
        action = operation.DisplayName;
        navigation = 0;
        url = "";
        scroll = null;
        if (!IsAction(action) ||
            !WorldItemSerializer.TryReadRuntimeState(operation.RuntimeStateJson, out var runtime) ||
            runtime is null)
            return false;
        // A missing BrowserNavigation maps to -1, so runtime state without a navigation number
        // fails the next check.
        navigation = runtime.BrowserNavigation ?? -1;
        if (navigation < 0) return false;
        if (action == Navigate)
        {
            url = WorldBrowserUrlPolicy.Clean(runtime.BrowserUrl);
            if (url.Length == 0) return false;
        }
        if (action == Scroll)
        {
            scroll = runtime.BrowserScroll;
            if (scroll is null || !scroll.IsValid()) return false;
        }
        return true;
    }
}

/// <summary>
/// Holds both the owner's configuration and the committed browser state; the URL, width, domain and
/// operator setters normalize their values, so reads return the cleaned form.
/// </summary>
internal sealed class WorldBrowserItemState : WorldItemState
{
    public override WorldItemKind Kind => WorldItemKind.Browser;
    public override bool AllowsFreeResize => true;
    public const int MaxPerWorld = 4;
    public string HomeUrl { get => homeUrl; set => homeUrl = WorldBrowserUrlPolicy.Clean(value); }
    /// <summary>
    /// Any width snaps to the nearest entry of ViewWidths through NormalizeViewWidth.
    /// </summary>
    public int ViewWidth { get => viewWidth; set => viewWidth = NormalizeViewWidth(value); }
    public static readonly int[] ViewWidths = [800, 1024, 1280, 1600, 1920];
    public const int DefaultViewWidth = 1280;
    private string homeUrl = "";
    private int viewWidth = DefaultViewWidth;
    private List<string> allowedDomains = new();
    public const int MaxAllowedDomains = 32;
    private List<string> operatorIds = new();
    public const int MaxOperatorIds = 16;
    public IReadOnlyList<string> AllowedDomains
    {
        get => allowedDomains;
        set => allowedDomains = WorldBrowserUrlPolicy.NormalizeDomains(value, MaxAllowedDomains);
    }
    /// <summary>
    /// Unlike the other setters this one does no checking; ApplyConfiguration is where undefined
    /// enum values are replaced.
    /// </summary>
    public WorldBrowserOperators Operators { get; set; }
    public IReadOnlyList<string> OperatorIds
    {
        get => operatorIds;
        set => operatorIds = NormalizeUserIds(value);
    }
    public bool ReplayClicks { get; set; }
    public bool ShowUrl { get; set; }

    // Committed (room-synchronized) state.
    private string url = "";
    public string Url { get => url; set => url = WorldBrowserUrlPolicy.Clean(value); }
    public int NavigationSequence { get; set; }
    public int BackCount { get; set; }
    public int ForwardCount { get; set; }
    private string driver = "";
    /// <summary>
    /// An id longer than 64 characters is replaced by an empty string, not truncated.
    /// </summary>
    public string DriverUserId { get => driver; set => driver = value.Length <= 64 ? value : ""; }
    public int ReloadSequence { get; set; }
    public WorldBrowserScroll? Scroll { get; set; }
    public int ScrollSequence { get; set; }
    /// <summary>
    /// Until the first navigation (sequence 0) the home page is shown; after that Url is used even
    /// if it is empty.
    /// </summary>
    public string EffectiveUrl => NavigationSequence > 0 ? Url : HomeUrl;

    /// <summary>
    /// The order matters: an empty room owner or the owner allows anyone, including an empty user
    /// id, before the empty-id check runs. After that, OwnerOnly and any undefined Operators value
    /// deny.
    /// </summary>
    public bool CanOperate(string userId, string roomOwnerUserId)
    {
        if (roomOwnerUserId.Length == 0 || userId == roomOwnerUserId) return true;
        if (userId.Length == 0) return false;
        return Operators switch
        {
            WorldBrowserOperators.Everyone => true,
            WorldBrowserOperators.OwnerAndAllowed => operatorIds.Contains(userId),
            _ => false
        };
    }

    /// <summary>
    /// ToList copies the lists, so the configuration does not share the item's internal lists.
    /// </summary>
    public override WorldItemConfiguration CreateConfiguration() => WithBorder(new()
    {
        BrowserHome = HomeUrl,
        BrowserWidth = ViewWidth,
        BrowserAllow = allowedDomains.ToList(),
        BrowserOperators = (int)Operators,
        BrowserOperatorIds = operatorIds.ToList(),
        BrowserReplayClicks = ReplayClicks,
        BrowserShowUrl = ShowUrl
    });

    /// <summary>
    /// Each field is optional and a null leaves the current value unchanged. An operators number
    /// outside the enum falls back to OwnerOnly, and the property setters normalize the rest.
    /// </summary>
    public override void ApplyConfiguration(WorldItemConfiguration c)
    {
        if (c.BrowserHome is not null) HomeUrl = c.BrowserHome;
        if (c.BrowserWidth is { } width) ViewWidth = width;
        if (c.BrowserAllow is not null) AllowedDomains = c.BrowserAllow;
        if (c.BrowserOperators is { } operators)
            Operators = Enum.IsDefined(typeof(WorldBrowserOperators), operators)
                ? (WorldBrowserOperators)operators
                : WorldBrowserOperators.OwnerOnly;
        if (c.BrowserOperatorIds is not null) OperatorIds = c.BrowserOperatorIds;
        if (c.BrowserReplayClicks is { } replay) ReplayClicks = replay;
        if (c.BrowserShowUrl is { } show) ShowUrl = show;
        ApplyBorder(c);
    }

    /// <summary>
    /// State must stay within 1024 serialized bytes; scroll detail is shed in two steps until it
    /// fits.
    /// </summary>
    public override WorldItemRuntimeState CreateRuntimeState()
    {
        var state = new WorldItemRuntimeState
        {
            BrowserUrl = Url,
            BrowserNavigation = NavigationSequence,
            BrowserBackCount = BackCount,
            BrowserForwardCount = ForwardCount,
            BrowserDriver = DriverUserId.Length > 0 ? DriverUserId : null,
            BrowserReload = ReloadSequence,
            BrowserScroll = Scroll,
            BrowserScrollSequence = ScrollSequence
        };
        // Large anchor text is advisory; Y remains the authoritative coordinate.
        if (Scroll is not null && WorldItemSerializer.RuntimeByteCount(state) > 1024)
            state.BrowserScroll = Scroll with { Anchor = null, AnchorOffset = null };
        // If dropping the anchor was not enough, the whole scroll is removed, while ScrollSequence
        // is still sent.
        if (state.BrowserScroll is not null && WorldItemSerializer.RuntimeByteCount(state) > 1024)
            state.BrowserScroll = null;
        return state;
    }

    /// <summary>
    /// Applies a partial update: only fields present in the runtime state change. Navigation is
    /// floored at 0 and the back/forward counts are clamped to 0..20, the same limit as
    /// WorldBrowserHistory.MaxEntries.
    /// </summary>
    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        if (runtime.BrowserUrl is not null) Url = runtime.BrowserUrl;
        if (runtime.BrowserNavigation is { } nav) NavigationSequence = Math.Max(0, nav);
        if (runtime.BrowserBackCount is { } b) BackCount = Math.Clamp(b, 0, 20);
        if (runtime.BrowserForwardCount is { } f) ForwardCount = Math.Clamp(f, 0, 20);
        // The driver is replaced only alongside a navigation number; a null driver then clears it.
        if (runtime.BrowserNavigation is not null) DriverUserId = runtime.BrowserDriver ?? "";
        if (runtime.BrowserReload is { } reload) ReloadSequence = reload;
        if (runtime.BrowserScrollSequence is { } scrollSequence)
        {
            ScrollSequence = scrollSequence;
            // A scroll sequence without a valid scroll clears Scroll rather than keeping the old
            // position.
            Scroll = runtime.BrowserScroll is { } scroll && scroll.IsValid() ? scroll : null;
        }
    }

    /// <summary>
    /// Picks the closest width, and on a tie keeps the smaller one because equal distances are
    /// skipped: 1152 is 128 from both 1024 and 1280 and yields 1024, and 0 yields 800. The long
    /// arithmetic keeps int.MinValue from overflowing.
    /// </summary>
    public static int NormalizeViewWidth(int value)
    {
        int best = DefaultViewWidth;
        long distance = long.MaxValue;
        foreach (int candidate in ViewWidths)
        {
            long candidateDistance = Math.Abs((long)value - candidate);
            if (candidateDistance >= distance) continue;
            best = candidate;
            distance = candidateDistance;
        }
        return best;
    }

    /// <summary>
    /// Trims each id and skips empty ones, ids over 64 characters, repeats and ids with other
    /// characters. It stops once 16 ids are kept, so later valid ids are ignored.
    /// </summary>
    private static List<string> NormalizeUserIds(IEnumerable<string>? values)
    {
        var result = new List<string>();
        if (values is null) return result;
        foreach (string? value in values)
        {
            string id = (value ?? "").Trim();
            if (id.Length == 0 || id.Length > 64 || result.Contains(id)) continue;
            // Room ids use ASCII letters/digits plus a restricted separator set.
            bool safe = true;
            foreach (char c in id)
                safe &= char.IsAsciiLetterOrDigit(c) || c is '-' or ':' or '_' or '.';
            if (!safe) continue;
            result.Add(id);
            if (result.Count >= MaxOperatorIds) break;
        }
        return result;
    }

    /// <summary>
    /// The height follows the item's aspect ratio, with 0.5625 used when a size is non-positive or
    /// non-finite. For viewWidth 1280 and an item of width 2 and height 1 the height is 640;
    /// results are clamped to 120..4096.
    /// </summary>
    public static (int width, int height) ViewSize(int viewWidth, double itemWidth, double itemHeight)
    {
        double ratio = itemWidth > 0 && itemHeight > 0 &&
                       double.IsFinite(itemWidth) && double.IsFinite(itemHeight)
            ? itemHeight / itemWidth
            : 0.5625;
        int height = (int)Math.Round(viewWidth * ratio);
        return (viewWidth, Math.Clamp(height, 120, 4096));
    }

    public (int width, int height) ViewSize() => ViewSize(ViewWidth, Width, Height);

    // The item may downscale a wider source. Match source pixels per output
    // pixel with a small supersampling cap.
    public static double RasterizationScale(double itemWidth, int viewWidth, int outputWidth)
    {
        // The negated comparison also rejects a NaN width. Example: itemWidth 1920, outputWidth
        // 1920, viewWidth 1280 gives 1.5; results are rounded to quarter steps and clamped to
        // 0.5..2.
        if (!(itemWidth > 0) || viewWidth <= 0 || outputWidth <= 0) return 1;
        double scale = Math.Round(itemWidth * outputWidth / 1920 / viewWidth * 4) / 4;
        return Math.Clamp(scale, 0.5, 2);
    }
}

/// <summary>
/// Short JSON property names keep serialized runtime state small against the 1024-byte limit in
/// CreateRuntimeState.
/// </summary>
internal sealed record WorldBrowserScroll
{
    public const int MaxPathLength = 120;
    private const double MaxPixels = 10_000_000;

    // Scroll extent/height lets clients reject stale geometry after reload,
    // profile change or layout changes. Upper bounds also reject DOM spam.
    [JsonPropertyName("y")]
    public required double Y { get; init; }

    [JsonPropertyName("x")]
    public required double X { get; init; }

    [JsonPropertyName("h")]
    public required double Height { get; init; }

    [JsonPropertyName("a")]
    public string? Anchor { get; init; }

    [JsonPropertyName("ao")]
    public double? AnchorOffset { get; init; }

    [JsonPropertyName("r")]
    public required double Ratio { get; init; }

    [JsonPropertyName("sc")]
    public string? Container { get; init; }

    /// <summary>
    /// Ratio must lie in 0..1 and the pixel values within 10,000,000, with AnchorOffset allowed to
    /// be negative. A null anchor or container passes, but an empty one fails.
    /// </summary>
    public bool IsValid() =>
        InRange(Y, 0, MaxPixels) && InRange(X, 0, MaxPixels) && InRange(Height, 0, MaxPixels) &&
        InRange(Ratio, 0, 1) &&
        AnchorOffset is null or >= -MaxPixels and <= MaxPixels &&
        IsSafePath(Anchor) && IsSafePath(Container);

    private static bool InRange(double value, double min, double max) =>
        double.IsFinite(value) && value >= min && value <= max;

    /// <summary>
    /// Accepts null; otherwise requires 1 to 120 characters with no control characters.
    /// </summary>
    private static bool IsSafePath(string? path)
    {
        if (path is null) return true;
        if (path.Length == 0 || path.Length > MaxPathLength) return false;
        foreach (char c in path) if (char.IsControl(c)) return false;
        return true;
    }
}

// The per-participant, per-item back/forward history.
internal sealed class WorldBrowserHistory
{
    /// <summary>
    /// Caps each list separately, so at most 20 back and 20 forward entries.
    /// </summary>
    public const int MaxEntries = 20;
    private readonly List<string> back = new();
    private readonly List<string> forward = new();
    public int BackCount => back.Count;
    public int ForwardCount => forward.Count;

    // `current` is the navigation that was in progress — the page the
    // renderer is still showing until it finishes — never the destination.
    public void Push(string current)
    {
        // A new navigation discards the forward list, as any branch from the middle of history
        // does.
        forward.Clear();
        PushLimited(back, current);
    }

    /// <summary>
    /// Moves the newest back entry out as the destination and files the current page under forward;
    /// an empty list returns false with an empty result.
    /// </summary>
    public bool TryBack(string current, out string previous)
    {
        previous = "";
        if (back.Count == 0) return false;
        previous = back[^1];
        back.RemoveAt(back.Count - 1);
        PushLimited(forward, current);
        return true;
    }

    /// <summary>
    /// Mirror of TryBack: the newest forward entry is returned and the current page goes onto the
    /// back list.
    /// </summary>
    public bool TryForward(string current, out string next)
    {
        next = "";
        if (forward.Count == 0) return false;
        next = forward[^1];
        forward.RemoveAt(forward.Count - 1);
        PushLimited(back, current);
        return true;
    }

    /// <summary>
    /// When over the cap, the oldest entry at index 0 is dropped.
    /// </summary>
    private static void PushLimited(List<string> list, string url)
    {
        list.Add(url);
        if (list.Count > MaxEntries) list.RemoveAt(0);
    }
}

// Typed messages posted by the public browser observer. The page is not
// trusted and cannot command navigation; unknown or malformed messages drop.
internal static class WorldBrowserPageMessage
{
    /// <summary>
    /// The root must be an object with a string "t". The kinds short, pw, nopw and signin succeed
    /// with no scroll, "s" builds a scroll, and anything else fails. Only JsonException is caught.
    /// </summary>
    public static bool TryParse(string text, out string kind, out WorldBrowserScroll? scroll)
    {
        kind = "";
        scroll = null;
        try
        {
            using var document = JsonDocument.Parse(text);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("t", out JsonElement kindElement) ||
                kindElement.ValueKind != JsonValueKind.String)
                return false;
            kind = kindElement.GetString() ?? "";
            if (kind is "short" or "pw" or "nopw" or "signin") return true;
            if (kind != "s") return false;
            scroll = new WorldBrowserScroll
            {
                Y = Number(root, "y"),
                X = Number(root, "x"),
                Height = Number(root, "h"),
                Ratio = Number(root, "r"),
                Anchor = Text(root, "a")
            };
            scroll = scroll with
            {
                AnchorOffset = root.TryGetProperty("ao", out JsonElement offset) &&
                               offset.ValueKind == JsonValueKind.Number
                    ? offset.GetDouble()
                    : null
            };
            scroll = scroll with { Container = Text(root, "sc") };
            // An offset makes sense only relative to an anchor, so it is discarded when the anchor
            // is missing.
            if (scroll.Anchor is null) scroll = scroll with { AnchorOffset = null };
            if (!scroll.IsValid())
            {
                scroll = null;
                return false;
            }
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// A missing or non-numeric field yields NaN, which IsValid rejects, so y, x, h and r are in
    /// effect required.
    /// </summary>
    internal static double Number(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number
            ? value.GetDouble()
            : double.NaN;

    /// <summary>
    /// An empty string becomes null, so an empty anchor or container is treated as absent instead
    /// of failing IsSafePath.
    /// </summary>
    internal static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() is { Length: > 0 } text ? text : null
            : null;
}
