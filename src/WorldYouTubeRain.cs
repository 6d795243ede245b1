namespace PribeZa;

/// <summary>
/// The rules of the YouTube comment rain: which chat message falls next, how big its plate is,
/// where it starts (clear of the comments still near the top) and how long it takes to fall.
/// </summary>
internal static class WorldYouTubeRain
{
    /// <summary>A falling comment's lane and current top, for placing the next one clear of it.</summary>
    internal readonly record struct FallingSpan(double Left, double Right, double Top, double Bottom);

    internal readonly record struct FallPlan(double X, double FromY, int DurationMs);

    private const double Padding = 12;
    private const double LineHeight = 1.3;
    private const int PlacementTries = 12;

    /// <summary>
    /// A new source, view or restarted feed starts the rain at the newest message, so a backlog
    /// never pours down at once.
    /// </summary>
    public static void BeginIfSourceChanged(WorldYouTubeCommentRainItemState rain, YouTubeChatSnapshot chat, string source)
    {
        bool restarted = chat.LastSeq < rain.SpawnStartedFeed;
        if (!restarted && rain.SpawnStartedFor == source && rain.SpawnStartedView == rain.Options.View) return;
        rain.SpawnStartedFor = source;
        rain.SpawnStartedView = rain.Options.View;
        rain.SpawnStartedFeed = chat.LastSeq;
        rain.LastSpawnedSeq = chat.LastSeq;
    }

    /// <summary>
    /// The oldest message after lastSeq that the options allow, moving lastSeq past it; when more
    /// than maxFalling are waiting, only the newest maxFalling are considered.
    /// </summary>
    public static YouTubeChatMessage? PickNext(YouTubeChatSnapshot chat, YouTubeChatOptions options, int maxFalling, ref long lastSeq)
    {
        var cursor = lastSeq;
        var waiting = chat.Messages.Where(message => message.Seq > cursor).OrderBy(message => message.Seq).ToList();
        if (waiting.Count > maxFalling && maxFalling > 0)
        {
            lastSeq = waiting[waiting.Count - maxFalling - 1].Seq;
            waiting.RemoveRange(0, waiting.Count - maxFalling);
        }
        foreach (var message in waiting)
        {
            lastSeq = message.Seq;
            if (options.Allows(message)) return message;
        }
        return null;
    }

    /// <summary>Width of text in ems: wide (CJK, full-width) characters 1, others about half.</summary>
    public static double TextUnits(string text)
    {
        double units = 0;
        foreach (var rune in text.EnumerateRunes())
            units += IsWide(rune.Value) ? 1 : 0.55;
        return units;
    }

    /// <summary>
    /// The plate size of one comment: the text (wrapped at wrapWidth when wrap is on), the name
    /// line above it (or inline) and the icon.
    /// </summary>
    public static (double Width, double Height) CommentSize(string name, string text, float fontSize,
        WorldYouTubeCommentRainItemState rain, bool showIcon, bool wrap, int wrapWidth)
    {
        double icon = showIcon ? fontSize * 1.2 + 8 : 0;
        double nameSize = fontSize * rain.NameScale / 100.0;
        double nameWidth = name.Length > 0 ? TextUnits(name) * nameSize : 0;
        double textWidth = TextUnits(text) * fontSize;
        bool nameAbove = name.Length > 0 && rain.Layout == YouTubeChatLayout.NameAbove;
        double lineWidth = nameAbove ? textWidth : textWidth + (nameWidth > 0 ? nameWidth + fontSize * 0.5 : 0);
        double available = Math.Max(fontSize, wrapWidth - icon - Padding * 2);
        int lines = wrap && lineWidth > available ? (int)Math.Ceiling(lineWidth / available) : 1;
        double contentWidth = Math.Max(wrap ? Math.Min(lineWidth, available) : lineWidth, nameAbove ? Math.Min(nameWidth, available) : 0);
        double height = lines * fontSize * LineHeight + (nameAbove ? nameSize * LineHeight : 0);
        return (Math.Ceiling(contentWidth + icon + Padding * 2), Math.Ceiling(Math.Max(height, icon) + Padding * 2));
    }

    public static FallingSpan SpanOf(WorldYouTubeCommentItemState comment, long nowMs)
    {
        double top = comment.YAt(nowMs);
        return new(comment.X, comment.X + comment.Width, top, top + comment.Height);
    }

    /// <summary>The fall time: the rain's seconds with up to 15% either way, within the comment limits.</summary>
    public static int PickDurationMs(double fallSeconds, Random random)
    {
        double jitter = 1 + (random.NextDouble() * 2 - 1) * 0.15;
        return Math.Clamp((int)Math.Round(fallSeconds * 1000 * jitter),
            WorldYouTubeCommentItemState.MinDurationMs, WorldYouTubeCommentItemState.MaxDurationMs);
    }

    /// <summary>
    /// Where a comment starts: just above the stage, at a random x whose lane is clear of the
    /// comments still near the top (or the least crowded of the tries); it falls down to toY.
    /// </summary>
    public static FallPlan PlanFall(double width, double height, double sceneWidth, double toY, int durationMs,
        IReadOnlyList<FallingSpan> falling, Random random)
    {
        double fromY = -height - 4;
        double room = Math.Max(0, sceneWidth - width);
        double bestX = 0, bestOverlap = double.PositiveInfinity;
        for (int i = 0; i < PlacementTries; i++)
        {
            double x = random.NextDouble() * room;
            double overlap = 0;
            foreach (var span in falling)
            {
                // Only comments whose top is still within two plate heights of the start crowd it.
                if (span.Top > height * 2) continue;
                overlap += Math.Max(0, Math.Min(x + width, span.Right) - Math.Max(x, span.Left));
            }
            if (overlap < bestOverlap)
            {
                bestOverlap = overlap;
                bestX = x;
                if (overlap == 0) break;
            }
        }
        return new(bestX, fromY, durationMs);
    }

    /// <summary>Paid messages take their YouTube accent on the rain's plate alpha; others the plate.</summary>
    public static WorldColor CommentBackgroundFor(WorldYouTubeCommentRainItemState rain, YouTubeChatMessage message)
    {
        if (message.Amount.Length == 0 || message.AccentArgb == 0) return rain.CommentBackground;
        var accent = message.AccentArgb;
        return new WorldColor(Math.Max(rain.CommentBackground.A, (byte)200), (byte)(accent >> 16), (byte)(accent >> 8), (byte)accent);
    }

    private static bool IsWide(int c) =>
        c is >= 0x1100 and <= 0x115F or >= 0x2E80 and <= 0xA4CF or >= 0xAC00 and <= 0xD7A3
            or >= 0xF900 and <= 0xFAFF or >= 0xFE30 and <= 0xFE4F or >= 0xFF00 and <= 0xFF60
            or >= 0xFFE0 and <= 0xFFE6 or >= 0x1F300 and <= 0x1FAFF or >= 0x20000 and <= 0x3FFFD;
}
