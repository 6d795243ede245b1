/*
 * Holds the state of two live comment item kinds. The rain item stores emitter settings that
 * round-trip through WorldItemConfiguration, with values clamped to the public bounds and older
 * defaults used for keys a configuration lacks. The single comment item can fall in a straight
 * line from FromY to ToY over a clamped duration. That fall is measured against the swappable
 * Clock. CreateRuntimeState saves the elapsed time, so ApplyRuntimeState can resume the fall at
 * the same point.
 */
namespace PribeZa;

/// <summary>YouTube View App comment rain state shared by both native editors and renderers.</summary>
internal sealed class WorldYouTubeCommentRainItemState : WorldTextItemState, IYouTubeNameStyle
{
    /// <summary>
    /// These bounds are enforced only by ApplyConfiguration; the property setters below accept any
    /// value.
    /// </summary>
    public const int MinRain = 1;
    public const int MaxRain = 40;
    public const double MinSeconds = 3;
    public const double MaxSeconds = 30;
    public const float MinCommentFontSize = 14;
    public const float MaxCommentFontSize = 120;
    public const int MinWrapWidth = 200;
    public const int MaxWrapWidth = 1800;
    /// <summary>
    /// ApplyConfiguration uses this width only when a configuration has no wrap-width key.
    /// </summary>
    private const int LegacyWrapWidth = 800;

    /// <summary>Neutral default comment plate.</summary>
    public static readonly WorldColor DefaultCommentBackground = new(237, 41, 48, 54);

    /// <summary>The teal border default.</summary>
    public static readonly WorldColor DefaultCommentBorderColor = new(255, 17, 255, 217);

    // Rains written before these knobs existed carry no background/wrap-width keys. They get
    // back the transparent plate and the old 800px wrap they were created with, instead of
    // this type's fresh defaults.
    private static readonly WorldColor LegacyCommentBackground = new(0, 0, 0, 0);
    /// <summary>
    /// A configuration with no border-color key falls back to opaque white.
    /// </summary>
    private static readonly WorldColor LegacyCommentBorderColor = new(255, 255, 255, 255);

    /// <summary>
    /// Spawn bookkeeping for the rain; CreateConfiguration writes none of these fields.
    /// </summary>
    internal long LastSpawnedSeq;
    internal long LastSpawnMs;
    internal string SpawnStartedFor;
    internal YouTubeChatView SpawnStartedView;
    internal long SpawnStartedFeed;

    public override WorldItemKind Kind => WorldItemKind.YouTubeCommentRain;

    /// <summary>Stops spawning without touching the live comments already falling.</summary>
    public bool Paused { get; set; }
    /// <summary>
    /// ShowNames lives in Options and calls Touch on every set, so Options.WriteTo persists it
    /// rather than a separate key.
    /// </summary>
    public bool ShowNames { get => Options.ShowNames; set { Options.ShowNames = value; Options.Touch(); } }

    public YouTubeChatOptions Options { get; } = new();
    /// <summary>
    /// The defaults sit inside the Min/Max ranges declared above.
    /// </summary>
    public int MaxFalling { get; set; } = 15;
    public double FallSeconds { get; set; } = 9;
    public float CommentFontSize { get; set; } = 30;
    public YouTubeChatLayout Layout { get; set; } = YouTubeChatLayout.NameAbove;
    public bool ShowIcons { get; set; } = true;
    public int NameScale { get; set; } = 80;
    public WorldColor NameColor { get; set; } = YouTubeNameStyle.DefaultColor;
    public bool Wrap { get; set; } = true;

    /// <summary>Fixed wrap width in DIPs. New rains default to 400.</summary>
    public int WrapWidth { get; set; } = 400;

    public WorldColor CommentBackground { get; set; } = DefaultCommentBackground;
    public bool CommentBorderEnabled { get; set; } = true;
    public WorldColor CommentBorderColor { get; set; } = DefaultCommentBorderColor;
    public float CommentBorderThickness { get; set; } = 3;

    // Not persisted: it never goes into the item configuration.
    internal string LocalStatus = "";

    /// <summary>
    /// These replace the base text defaults; ApplyTextConfiguration runs later and may override
    /// them.
    /// </summary>
    public WorldYouTubeCommentRainItemState()
    {
        FontFamily = "Zen Maru Gothic";
        FontWeight = WorldItemFontWeight.Bold;
        OutlineEnabled = true;
        OutlineThickness = 5;
        BackgroundColor = new WorldColor(144, 16, 18, 24);
    }

    public override WorldItemConfiguration CreateConfiguration()
    {
        var c = TextConfiguration();
        Options.WriteTo(c);
        // This is assigned after TextConfiguration, so the stored FontSize is the comment size.
        c.FontSize = CommentFontSize;
        c.YouTubeRainMax = MaxFalling;
        c.YouTubeRainSeconds = FallSeconds;
        // Paused is persisted under the YouTubeHidden key.
        c.YouTubeHidden = Paused;
        YouTubeNameStyle.Write(this, c);
        c.YouTubeWrap = Wrap;
        c.YouTubeWrapWidth = WrapWidth;
        c.YouTubeCommentBackground = WorldItemSerializer.ColorText(CommentBackground);
        c.YouTubeCommentBorder = CommentBorderEnabled;
        c.YouTubeCommentBorderColor = WorldItemSerializer.ColorText(CommentBorderColor);
        c.YouTubeCommentBorderThickness = CommentBorderThickness;
        return c;
    }

    public override void ApplyConfiguration(WorldItemConfiguration c)
    {
        ApplyTextConfiguration(c);
        Options.ReadFrom(c);
        // A missing key keeps the current value before clamping, so a stored size of 200 loads as
        // 120.
        CommentFontSize = Math.Clamp(c.FontSize ?? CommentFontSize, MinCommentFontSize, MaxCommentFontSize);
        MaxFalling = Math.Clamp(c.YouTubeRainMax ?? MaxFalling, MinRain, MaxRain);
        FallSeconds = Math.Clamp(c.YouTubeRainSeconds ?? FallSeconds, MinSeconds, MaxSeconds);
        Paused = c.YouTubeHidden ?? Paused;
        YouTubeNameStyle.Read(this, c);
        Wrap = c.YouTubeWrap ?? Wrap;
        // A missing key gives 800 rather than the current value, so older rains keep their wide
        // wrap; a stored 100 becomes 200.
        WrapWidth = Math.Clamp(c.YouTubeWrapWidth ?? LegacyWrapWidth, MinWrapWidth, MaxWrapWidth);
        // A present but unparsable color keeps the current plate, while a missing key gives the
        // legacy transparent plate.
        CommentBackground = c.YouTubeCommentBackground is { } background
            ? WorldItemSerializer.ParseColor(background) ?? CommentBackground
            : LegacyCommentBackground;
        // A missing flag turns the border off, even though new rains default to on.
        CommentBorderEnabled = c.YouTubeCommentBorder ?? false;
        CommentBorderColor = c.YouTubeCommentBorderColor is { } borderColor
            ? WorldItemSerializer.ParseColor(borderColor) ?? CommentBorderColor
            : LegacyCommentBorderColor;
        // The thickness range is 0.5 to 32, so a stored 40 loads as 32.
        CommentBorderThickness = Math.Clamp(c.YouTubeCommentBorderThickness ?? CommentBorderThickness, 0.5f, 32);
    }
}

/// <summary>YouTube View App text item state shared by both native editors and renderers.</summary>
internal sealed class WorldYouTubeCommentItemState : WorldLayoutTextItemState, IYouTubeNameStyle
{
    /// <summary>
    /// These bounds clamp the fall duration in both StartFalling and ApplyRuntimeState.
    /// </summary>
    public const int MinDurationMs = 1000;
    public const int MaxDurationMs = 60000;

    public override WorldItemKind Kind => WorldItemKind.YouTubeComment;

    public override bool AllowsFreeResize => true;
    /// <summary>
    /// The displayed text is the comment body only; the author is not part of it.
    /// </summary>
    public override string DisplayText => Content;

    public YouTubeChatLayout Layout { get; set; }
    public bool ShowIcons { get; set; }
    public bool ShowNames { get; set; }
    public string Content { get; set; } = "";
    public string Author { get; set; } = "";
    public int NameScale { get; set; } = 80;
    public WorldColor NameColor { get; set; } = YouTubeNameStyle.DefaultColor;
    public string AuthorPhotoUrl { get; set; } = "";
    public bool Wrap { get; set; } = true;

    // Fall state. From/To are item Y coordinates.
    public bool IsFalling { get; private set; }
    /// <summary>
    /// FromY and ToY change only through StartFalling and ApplyRuntimeState.
    /// </summary>
    public double FromY { get; private set; }
    public double ToY { get; private set; }
    public int FallDurationMs { get; private set; } = 9000;
    public long FallStartMs { get; private set; }

    public WorldYouTubeCommentItemState()
    {
        FontFamily = "Zen Maru Gothic";
        BackgroundColor = new WorldColor(0, 0, 0, 0);
        AutoFontSize = true;
        Overflow = WorldItemTextOverflow.Shrink;
    }

    public void StartFalling(double fromY, double toY, int durationMs, long nowMs)
    {
        IsFalling = true;
        FromY = fromY;
        ToY = toY;
        // A duration of 500 is raised to 1000. Y is set to fromY right away, so the item starts at
        // the top of its path.
        FallDurationMs = Math.Clamp(durationMs, MinDurationMs, MaxDurationMs);
        FallStartMs = nowMs;
        Y = fromY;
    }

    /// <summary>
    /// This value is not capped at 1. It returns 0 before the start time or when the item is not
    /// falling. Example: start 1000, duration 9000, now 5500 gives 0.5.
    /// </summary>
    public double Progress(long nowMs) => IsFalling ? Math.Max(0, (double)(nowMs - FallStartMs) / FallDurationMs) : 0;
    /// <summary>
    /// The cap at 1 holds landed items at ToY. Example: from 0 to 900 at progress 0.5 gives 450.
    /// When the item is not falling, this returns FromY, not Y.
    /// </summary>
    public double YAt(long nowMs) => FromY + (ToY - FromY) * Math.Min(1, Progress(nowMs));
    public bool HasLanded(long nowMs) => IsFalling && Progress(nowMs) >= 1;

    /// <summary>Replaces the fall with a still position at the interpolated instant.</summary>
    public bool Grab(long nowMs)
    {
        // Y must be computed before IsFalling is cleared, because Progress returns 0 once the item
        // is no longer falling.
        if (!IsFalling) return false;
        Y = YAt(nowMs);
        IsFalling = false;
        return true;
    }

    /// <summary>Settles a load-time leftover into a plain item. Y stays where it was.</summary>
    public void SettleStored()
    {
        if (!IsFalling) return;
        IsFalling = false;
        // A negative Y is moved to 0; any other position stays as it is.
        if (Y < 0) Y = 0;
    }

    /// <summary>
    /// This is a plain text search, so it matches only the compact form with no spaces around the
    /// colon.
    /// </summary>
    public static bool IsFallingRuntime(string runtimeJson) =>
        !string.IsNullOrEmpty(runtimeJson) && runtimeJson.Contains("\"yc_fall\":1", StringComparison.Ordinal);

    public override WorldItemConfiguration CreateConfiguration()
    {
        var config = LayoutTextConfiguration();
        config.Content = Content;
        // An empty author or photo is written as null; on load, a null author keeps the current
        // one.
        config.YouTubeAuthor = Author.Length > 0 ? Author : null;
        config.YouTubeShowNames = ShowNames;
        YouTubeNameStyle.Write(this, config);
        config.YouTubePhoto = AuthorPhotoUrl.Length > 0 ? AuthorPhotoUrl : null;
        config.YouTubeWrap = Wrap;
        return config;
    }

    public override void ApplyConfiguration(WorldItemConfiguration c)
    {
        ApplyLayoutTextConfiguration(c);
        Content = WorldItemRules.UserText(c.Content, Content);
        // Authors longer than 60 characters are cut to their first 60.
        Author = c.YouTubeAuthor is { } author && author.Length > 60 ? author[..60] : c.YouTubeAuthor ?? Author;
        ShowNames = c.YouTubeShowNames ?? ShowNames;
        YouTubeNameStyle.Read(this, c);
        // A missing photo keeps the current URL, while a photo that fails IsIconUrl clears it to
        // empty.
        if (c.YouTubePhoto is { } photo) AuthorPhotoUrl = YouTubeLiveParser.IsIconUrl(photo) ? photo : "";
        Wrap = c.YouTubeWrap ?? Wrap;
    }

    // The eased progress is linear in elapsed time, so resuming start = now - elapsed plays
    // back the same position.
    public override WorldItemRuntimeState CreateRuntimeState()
    {
        // A still item saves only its Y, rounded to 2 decimals, in CommentFromY.
        if (!IsFalling) return new WorldItemRuntimeState { CommentFalling = 0, CommentFromY = Math.Round(Y, 2) };
        // The elapsed time is held to 0..120000 ms. A start time in the future gives 0.
        long elapsed = Math.Clamp(Clock() - FallStartMs, 0, 120000);
        return new WorldItemRuntimeState
        {
            CommentFalling = 1,
            CommentElapsed = elapsed,
            CommentDuration = FallDurationMs,
            CommentFromY = Math.Round(FromY, 2),
            CommentToY = Math.Round(ToY, 2),
        };
    }

    /// <summary>
    /// The clock the fall reads. Tests swap it to drive the fall; the product default is the
    /// wall clock.
    /// </summary>
    internal static Func<long> Clock = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// The state changes only when CommentFalling is 1 with both ends finite, or when it is 0. Any
    /// other combination, including a missing flag, leaves the item untouched.
    /// </summary>
    public override void ApplyRuntimeState(WorldItemRuntimeState runtime)
    {
        // Landed end states carry an explicit off: the canonical item may hold a load-time
        // falling leftover that must be settled.
        if (runtime.CommentFalling == 1
            && runtime.CommentFromY is { } from && runtime.CommentToY is { } to
            && double.IsFinite(from) && double.IsFinite(to))
        {
            IsFalling = true;
            FromY = from;
            ToY = to;
            FallDurationMs = Math.Clamp(runtime.CommentDuration ?? FallDurationMs, MinDurationMs, MaxDurationMs);
            // The start time is moved back by the saved elapsed time. Example: elapsed 4500 with
            // duration 9000 gives FallStartMs = now − 4500, so Progress is 0.5.
            FallStartMs = Clock() - Math.Clamp(runtime.CommentElapsed ?? 0, 0, 120000);
            Y = YAt(Clock());
        }
        else if (runtime.CommentFalling == 0)
        {
            IsFalling = false;
            // A missing or non-finite position keeps the current Y.
            if (runtime.CommentFromY is { } at && double.IsFinite(at)) Y = at;
        }
    }
}
