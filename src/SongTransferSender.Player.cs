namespace PribeZa;

// The player's song-offer line reads the sender's summary through this.
public sealed partial class SongTransferSender
{
    /// <summary>The summary (see GetSendSummary) while the sender is enabled; false when it is off.</summary>
    public bool TryGetSendSummary(out SongTransferSendSummary summary)
    {
        GetSendSummary(out summary);
        return Enabled;
    }
}
