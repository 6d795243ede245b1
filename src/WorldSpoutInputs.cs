/*
 * Turns each visible Spout input item of a world scene into a drawable bitmap, keeping one
 * receiver per sender name that all items naming that sender share. Refresh is the driver: for
 * each visible item it picks a sender name, which is either the configured one or the first listed
 * sender that is not this app's own output, and gets or creates a Source for it. It then runs
 * Receive and stores the resulting status under the item id, and at the end disposes sources
 * unused for longer than ReleaseAfterMs. TryGetFrame only reads what Refresh cached, so each frame
 * must call Refresh before TryGetFrame, with the same CanvasDevice. Sender listing is throttled to
 * once per second, and a failure to create a receiver blocks every item for five seconds.
 */
using Microsoft.Graphics.Canvas;

namespace PribeZa;

/// <summary>
/// ワールドの Spout 入力アイテムごとに送出元から映像を受け取り、描画用ビットマップを保持する。
/// </summary>
internal sealed class WorldSpoutInputs : IDisposable
{
    /// <summary>
    /// Keyed by sender display name with ordinal comparison; items naming the same sender share one
    /// Source.
    /// </summary>
    private readonly Dictionary<string, Source> sources = new(StringComparer.Ordinal);
    /// <summary>
    /// Only visible items get written here, so a hidden item keeps its last status until Dispose.
    /// </summary>
    private readonly Dictionary<string, WorldSpoutInputStatus> itemStatus = new(StringComparer.Ordinal);
    /// <summary>
    /// Scratch list for names to release, because removing from sources while enumerating it would
    /// throw; it is emptied after every release pass.
    /// </summary>
    private readonly List<string> releasing = [];
    /// <summary>送出名の列挙は 1 秒に 1 回だけ行い、その間は前回の結果を使い回す。</summary>
    private const long SenderListIntervalMs = 1_000;
    /// <summary>使われなくなった受信器・入力画像を解放するまでの時間。</summary>
    private const long ReleaseAfterMs = 3_000;
    /// <summary>受信に失敗したあと再試行するまでの間隔。</summary>
    private const long RetryIntervalMs = 500;
    /// <summary>受信器を作れなかったとき、再試行を控える時間。</summary>
    private const long UnavailableRetryMs = 5_000;

    private IReadOnlyList<SpoutSenderEntry> senders = [];
    /// <summary>
    /// Separates never listed from listed but empty, since an empty senders list alone cannot show
    /// which case applies.
    /// </summary>
    private bool sendersRead;
    private long sendersReadAtMs;
    /// <summary>
    /// Starts at long.MinValue so the first RefreshItem check never falls inside the unavailable
    /// window.
    /// </summary>
    private long unavailableUntilMs = long.MinValue;
    private string unavailableReason = "";

    /// <summary>
    /// Dispose resets this to null only when it still points at the instance being disposed.
    /// </summary>
    public static WorldSpoutInputs? Current { get; set; }

    /// <summary>自分の出力名。受信対象から外す。</summary>
    public string OwnOutputName { get; set; } = "";

    /// <summary>Spout の送出名一覧。自分の出力名は一覧から外す。</summary>
    public static IReadOnlyList<SpoutSenderEntry> ListSelectableSenders(string ownOutputName)
    {
        // Lists afresh on every call and does not use the throttled senders cache.
        var all = SpoutReceiver.ListSenders();
        if (ownOutputName.Length == 0)
        {
            return all;
        }
        var filtered = new List<SpoutSenderEntry>(all.Count);
        foreach (var entry in all)
        {
            if (!string.Equals(entry.Name, ownOutputName, StringComparison.Ordinal))
            {
                filtered.Add(entry);
            }
        }
        return filtered;
    }

    /// <summary>アイテムの受信状態。未判定なら Unknown。</summary>
    public WorldSpoutInputStatus StatusOf(string itemId)
    {
        return itemStatus.TryGetValue(itemId, out var status)
            ? status
            : WorldSpoutInputStatus.Unknown;
    }

    /// <summary>
    /// The nowMs passed here becomes the timestamp for usage, backoff and the per-call dedupe in
    /// Receive, so it should come from one clock that normally moves forward.
    /// </summary>
    public void Refresh(CanvasDevice device, WorldSceneModel model, long nowMs)
    {
        foreach (var item in model.Items)
        {
            if (item is WorldSpoutInputItemState spout && spout.IsVisible)
            {
                itemStatus[spout.ItemId] = RefreshItem(device, spout, nowMs);
            }
        }
        foreach (var (name, source) in sources)
        {
            // Example: a source last used at 10_000 survives a refresh at 13_000 (difference
            // 3_000) and is released at 13_001 (difference 3_001).
            if (nowMs - source.UsedAtMs > ReleaseAfterMs)
            {
                releasing.Add(name);
            }
        }
        if (releasing.Count == 0)
        {
            return;
        }
        foreach (var name in releasing)
        {
            sources[name].Dispose();
            sources.Remove(name);
        }
        releasing.Clear();
    }

    /// <summary>
    /// Returns false unless the item's last status is Receiving and its source holds a bitmap made
    /// on this same device; the bitmap stays owned by the Source and a later Refresh may dispose or
    /// replace it.
    /// </summary>
    public bool TryGetFrame(
        CanvasDevice device,
        WorldSpoutInputItemState item,
        out CanvasBitmap? bitmap,
        out int width,
        out int height)
    {
        bitmap = null;
        width = height = 0;
        if (!itemStatus.TryGetValue(item.ItemId, out var status)
            || status.State != WorldSpoutInputState.Receiving)
        {
            return false;
        }
        if (!sources.TryGetValue(status.SenderName, out var source)
            || source.Bitmap is null
            || !ReferenceEquals(source.Device, device))
        {
            return false;
        }
        bitmap = source.Bitmap;
        width = source.Width;
        height = source.Height;
        return true;
    }

    private WorldSpoutInputStatus RefreshItem(CanvasDevice device, WorldSpoutInputItemState item, long nowMs)
    {
        // While the window set by a failed receiver creation is open, every item reports
        // Unavailable with the stored reason and no receive is tried.
        if (nowMs < unavailableUntilMs)
        {
            return new WorldSpoutInputStatus(WorldSpoutInputState.Unavailable, item.SenderName, 0, 0, unavailableReason);
        }
        var configured = item.SenderName;
        if (configured.Length == 0)
        {
            // An empty configured name means the first sender listed that is not this app's own
            // output.
            var name = FirstSender(nowMs, out var entry);
            if (name.Length == 0)
            {
                return new WorldSpoutInputStatus(WorldSpoutInputState.NoSenders);
            }
            // entry cannot be null here because FirstSender returns a non-empty name only after
            // setting it.
            return Receive(device, Acquire(name, entry!.NativeName, nowMs), nowMs);
        }
        if (OwnOutputName.Length > 0 && string.Equals(configured, OwnOutputName, StringComparison.Ordinal))
        {
            return new WorldSpoutInputStatus(WorldSpoutInputState.SelfOutput, configured);
        }
        // 手入力の名前も、一覧に同名があればその native 名を使う。
        if (!sources.TryGetValue(configured, out var source))
        {
            // Without a break the last listed entry with a matching name wins; with no match the
            // typed name is encoded directly.
            byte[]? native = null;
            foreach (var entry in SendersAt(nowMs))
            {
                if (string.Equals(entry.Name, configured, StringComparison.Ordinal))
                {
                    native = entry.NativeName;
                }
            }
            source = Acquire(configured, native ?? SpoutReceiver.EncodeName(configured), nowMs);
        }
        // Also refreshes the use time of an existing source so the release pass in Refresh keeps
        // it.
        source.UsedAtMs = nowMs;
        return Receive(device, source, nowMs);
    }

    private Source Acquire(string name, byte[] nativeName, long nowMs)
    {
        if (!sources.TryGetValue(name, out var source))
        {
            source = new Source { Name = name, NativeName = nativeName };
            sources[name] = source;
        }
        source.UsedAtMs = nowMs;
        return source;
    }

    private string FirstSender(long nowMs, out SpoutSenderEntry? entry)
    {
        foreach (var sender in SendersAt(nowMs))
        {
            if (OwnOutputName.Length > 0
                && string.Equals(sender.Name, OwnOutputName, StringComparison.Ordinal))
            {
                continue;
            }
            entry = sender;
            return sender.Name;
        }
        entry = null;
        return "";
    }

    /// <summary>列挙は SenderListIntervalMs に 1 回だけ。間は列挙し直さない。</summary>
    private IReadOnlyList<SpoutSenderEntry> SendersAt(long nowMs)
    {
        // Lists again when never listed, when at least SenderListIntervalMs has passed, or when
        // nowMs is earlier than the last read; for example, read at 5_000, cached at 5_999, listed
        // again at 6_000.
        if (!sendersRead
            || nowMs - sendersReadAtMs >= SenderListIntervalMs
            || nowMs < sendersReadAtMs)
        {
            // 例外時は sendersRead/sendersReadAtMs を更新しない。次の描画で再試行する。
            senders = SpoutReceiver.ListSenders();
            sendersRead = true;
            sendersReadAtMs = nowMs;
        }
        return senders;
    }

    private WorldSpoutInputStatus Receive(CanvasDevice device, Source source, long nowMs)
    {
        // Several items sharing one source in the same Refresh get the status from the first call
        // rather than receiving twice.
        if (source.UpdatedAtMs == nowMs)
        {
            return source.Status;
        }
        source.UpdatedAtMs = nowMs;
        // Backoff applies only to sources not currently Receiving; a receiving source tries on
        // every new timestamp.
        if (source.Status.State != WorldSpoutInputState.Receiving && nowMs < source.NextAttemptMs)
        {
            return source.Status;
        }
        if (source.Receiver is null)
        {
            if (!SpoutReceiver.TryCreate(out var created, out var error) || created is null)
            {
                // This sets the instance-wide window that RefreshItem checks, not this source's
                // NextAttemptMs, so all items pause.
                unavailableUntilMs = nowMs + UnavailableRetryMs;
                unavailableReason = error;
                return source.Status = new WorldSpoutInputStatus(
                    WorldSpoutInputState.Unavailable,
                    source.Name,
                    0,
                    0,
                    error);
            }
            source.Receiver = created;
        }
        SpoutSendResult result;
        bool recreate;
        try
        {
            result = source.Receiver.Receive(device, source.NativeName, out recreate);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            source.DropBitmap();
            source.NextAttemptMs = nowMs + RetryIntervalMs;
            return source.Status = new WorldSpoutInputStatus(
                WorldSpoutInputState.Unavailable,
                source.Name,
                0,
                0,
                exception.Message);
        }
        // Any non-Ok result drops the bitmap, so TryGetFrame fails until a later receive succeeds
        // and rebuilds it.
        if (result != SpoutSendResult.Ok)
        {
            source.DropBitmap();
            source.NextAttemptMs = nowMs + RetryIntervalMs;
            return source.Status = new WorldSpoutInputStatus(
                StateOf(result),
                source.Name,
                0,
                0,
                source.Receiver.LastError);
        }
        // A new bitmap is made when the receiver asks for it, when none exists, or when the device
        // changed; otherwise the previous Receiving status is returned unchanged.
        if (recreate || source.Bitmap is null || !ReferenceEquals(source.Device, device))
        {
            source.DropBitmap();
            try
            {
                source.Bitmap = source.Receiver.CreateBitmap(device);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                source.NextAttemptMs = nowMs + RetryIntervalMs;
                return source.Status = new WorldSpoutInputStatus(
                    WorldSpoutInputState.UnsupportedFormat,
                    source.Name,
                    0,
                    0,
                    exception.Message);
            }
            if (source.Bitmap is null)
            {
                source.NextAttemptMs = nowMs + RetryIntervalMs;
                return source.Status = new WorldSpoutInputStatus(
                    WorldSpoutInputState.Unavailable,
                    source.Name,
                    0,
                    0,
                    "受信した映像を描けません");
            }
            // Recorded so TryGetFrame can reject a bitmap made on another device.
            source.Device = device;
            (source.Width, source.Height, _) = source.Receiver.Info;
            source.Status = new WorldSpoutInputStatus(
                WorldSpoutInputState.Receiving,
                source.Name,
                source.Width,
                source.Height);
        }
        return source.Status;
    }

    /// <summary>
    /// Result codes without a specific state fall back to Unavailable.
    /// </summary>
    private static WorldSpoutInputState StateOf(SpoutSendResult result)
    {
        return result switch
        {
            SpoutSendResult.NoSender => WorldSpoutInputState.SenderNotFound,
            SpoutSendResult.SharedTextureUnavailable => WorldSpoutInputState.OtherAdapter,
            SpoutSendResult.UnsupportedTexture => WorldSpoutInputState.UnsupportedFormat,
            _ => WorldSpoutInputState.Unavailable
        };
    }

    /// <summary>
    /// Disposes every source's bitmap and receiver and forgets all item statuses.
    /// </summary>
    public void Dispose()
    {
        foreach (var source in sources.Values)
        {
            source.Dispose();
        }
        sources.Clear();
        itemStatus.Clear();
        if (ReferenceEquals(Current, this))
        {
            Current = null;
        }
    }

    private sealed class Source
    {
        public required string Name;
        public required byte[] NativeName;
        public SpoutReceiver? Receiver;
        public CanvasBitmap? Bitmap;
        public CanvasDevice? Device;
        public int Width;
        public int Height;
        public long UsedAtMs;
        /// <summary>
        /// long.MinValue ensures the first Receive never matches the same-timestamp shortcut.
        /// </summary>
        public long UpdatedAtMs = long.MinValue;
        public long NextAttemptMs;
        public WorldSpoutInputStatus Status = WorldSpoutInputStatus.Unknown;

        /// <summary>
        /// Clearing Device along with Bitmap makes the device check in Receive force a rebuild next
        /// time.
        /// </summary>
        public void DropBitmap()
        {
            Bitmap?.Dispose();
            Bitmap = null;
            Device = null;
            Width = Height = 0;
        }

        public void Dispose()
        {
            DropBitmap();
            Receiver?.Dispose();
            Receiver = null;
        }
    }
}
