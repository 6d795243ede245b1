/*
 * Keeps distinct chat authors in arrival order, capped at MaxCommenters. Add trims the name and
 * rejects an empty name, a full list or a key already in keys. Every change sets published to
 * null, so Snapshot builds a new array only after a change and otherwise returns the same one.
 */
namespace PribeZa;

/// <summary>YouTube 聊天室的發言者名單。發言者最多 5000；
/// 以 ChannelId 去重（不同 ChannelId 視為不同人），沒有 ChannelId 時退回以名字去重。</summary>
internal sealed class YouTubeCommenterList
{
    public const int MaxCommenters = 5000;

    private readonly List<YouTubeCommenter> list = new();
    private readonly HashSet<string> keys = new(StringComparer.Ordinal);
    /// <summary>
    /// Arrays already handed out are never changed, because the next Snapshot after a change builds
    /// a fresh one.
    /// </summary>
    private YouTubeCommenter[]? published;          // null = 需重新發布

    /// <summary>目前名單人數。</summary>
    public int Count => list.Count;

    /// <summary>以 ChannelId 去重：有頻道 ID 用頻道 ID，沒有則退回名字。</summary>
    private static string KeyOf(string channelId, string name)
        => channelId.Length > 0 ? "c:" + channelId : "n:" + name;

    /// <summary>加一則發言者（已記過的不再重複算）。空名、滿額或重複 → false。</summary>
    public bool Add(YouTubeChatMessage message)
    {
        string name = message.Author.Trim();
        if (name.Length == 0 || list.Count >= MaxCommenters)
        {
            return false;
        }
        // The c: and n: prefixes keep a name from matching a channel ID: ID "abc" gives "c:abc",
        // while no ID and name "Ann" gives "n:Ann".
        if (!keys.Add(KeyOf(message.AuthorChannelId, name)))
        {
            return false;        // 同名或同 ChannelId：已記過
        }
        list.Add(new YouTubeCommenter
        {
            Name = name,
            ChannelId = message.AuthorChannelId,
            PhotoUrl = message.AuthorPhotoUrl,
        });
        published = null;
        return true;
    }

    /// <summary>丟掉這些頻道的發言者（按頻道 ID 比對）。</summary>
    public void RemoveAuthors(IReadOnlyCollection<string> channelIds)
    {
        if (channelIds.Count == 0)
        {
            return;
        }
        // Authors without a channel ID are never removed here.
        int removed = list.RemoveAll(c => c.ChannelId.Length > 0 && channelIds.Contains(c.ChannelId));
        if (removed == 0)
        {
            return;
        }
        foreach (string id in channelIds)
        {
            // Freeing these keys lets the same channels be added again later.
            keys.Remove("c:" + id);
        }
        published = null;
    }

    /// <summary>清空名單。</summary>
    public void Clear()
    {
        if (list.Count == 0)
        {
            return;
        }
        list.Clear();
        keys.Clear();
        published = null;
    }

    /// <summary>最新名單快照（依加入順序；未變動時重用已發布的陣列）。</summary>
    public IReadOnlyList<YouTubeCommenter> Snapshot()
        => published ??= list.ToArray();
}
