namespace PribeZa;

/// <summary>One commenter of a live chat, as the commenter list keeps it.</summary>
internal sealed class YouTubeCommenter
{
    public string Name { get; init; } = "";
    public string ChannelId { get; init; } = "";
    public string PhotoUrl { get; init; } = "";
}

/// <summary>
/// An unchanging view of one live chat feed: its state, the latest messages and the commenters
/// seen so far. LastSeq counts messages received, so a reader can tell what is new.
/// </summary>
internal sealed class YouTubeChatSnapshot
{
    public static readonly YouTubeChatSnapshot Empty = new() { Status = YouTubeFeedStatus.Empty };

    public YouTubeFeedStatus Status { get; init; }
    public string StatusText { get; init; } = "";
    public IReadOnlyList<YouTubeChatMessage> Messages { get; init; } = Array.Empty<YouTubeChatMessage>();
    public IReadOnlyList<YouTubeCommenter> Commenters { get; init; } = Array.Empty<YouTubeCommenter>();
    public long LastSeq { get; init; }
    /// <summary>The live video the feed reads; empty until one is found.</summary>
    public string VideoId { get; init; } = "";
    /// <summary>The LastSeq the feed had when it started: messages up to it are the backlog from before.</summary>
    public long BacklogSeq { get; init; }
    /// <summary>Whether the feed is read with the owner's YouTube sign-in.</summary>
    public bool SignedIn { get; init; }
}
