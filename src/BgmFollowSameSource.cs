namespace PribeZa;

/// <summary>
/// Whether the local copy is plainly the same sound the sender plays, so the follower can skip
/// matching: both sides WAV, the local copy a file read as plain PCM, the sender playing it plain
/// (no speed, key or voice change), and the WAV's channels and rate those of the sender's song.
/// Null when it is; otherwise the reason. "format-pending" (this exact string) while the local
/// WAV header is still being read.
/// </summary>
internal static class BgmFollowSameSource
{
    public static string? Block(string? remoteExt, bool localIsFile, string? localExt, in BgmFollowLocalWav localWav,
        bool plain, string? heldBuildLabel, int heldSongChannels, int heldRate, int localRate)
    {
        if (!string.Equals(remoteExt, ".wav", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(localExt, ".wav", StringComparison.OrdinalIgnoreCase))
            return "not-wav";
        if (!localIsFile) return "not-file";
        if (!plain || heldBuildLabel is not (null or "plain")) return "not-plain";
        switch (localWav.State)
        {
            case BgmFollowLocalWavState.Pending: return "format-pending";
            case BgmFollowLocalWavState.Read: break;
            default: return "format-unreadable";
        }
        var f = localWav.Format;
        // PCM (1), IEEE float (3) or WAVE_FORMAT_EXTENSIBLE (0xFFFE) read as they are.
        if (f.FormatTag is not (1 or 3 or 0xFFFE)) return "format-compressed";
        if (f.Channels != heldSongChannels) return "channels-mismatch";
        if (f.SampleRate != heldRate || heldRate != localRate) return "rate-mismatch";
        return null;
    }
}
