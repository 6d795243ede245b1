/*
 * Defines the MessagePack context that goes with synced lyrics, and the rules both ends apply to
 * it. Create builds a context with a hashed lyrics revision. WithPlaybackState copies one with a
 * new playing flag and offset. Pack serializes, and TryUnpack reads incoming bytes and repairs or
 * rejects fields. The remaining methods are pure decisions: when to send position, how far a
 * listener delays lyrics, when to resend to a late joiner, and whether arriving lyrics are used
 * now or kept until the same sender plays that revision.
 */
using System.Text;
using MessagePack;

namespace PribeZa;

// 歌詞の同期で送る、いまの曲の文脈 (曲名・長さ・歌詞の版・再生中か・歌詞のずらし)
[MessagePackObject]
public sealed class LyricsSyncContext
{
    public const byte CurrentVersion = 1;

    /// <summary>
    /// These key numbers fix the wire layout, so changing or reusing them breaks reading between
    /// instances.
    /// </summary>
    [Key(0)] public byte Version { get; set; } = CurrentVersion;
    [Key(1)] public Guid SessionId { get; set; }
    [Key(2)] public string Title { get; set; } = "";
    [Key(3)] public long? DurationMs { get; set; }
    [Key(4)] public ulong LyricsRevision { get; set; }
    [Key(5)] public bool IsPlaying { get; set; }
    [Key(6)] public int LyricsOffsetMs { get; set; }
}

// 歌詞の同期の決まりごと (包み・受け取りの検査・送る時機の判断)
public static class LyricsSyncProtocol
{
    public const int MaxTitleLength = 256;
    private const long MaxDurationMs = 604_800_000L;     // 7 日
    public const int MaxLyricsOffsetMs = 3_600_000;
    public const int PositionTickMs = 100;
    public const int PositionIntervalMs = 500;
    public const double MaxListenerDelayMs = 1500;
    public const double RemotePlayingFreshMs = 3000;

    // 遅れて入った人へ送り直す間隔
    public static readonly int[] LateJoinResendDelaysMs = { 1500, 5000 };

    /// <summary>
    /// These security options are used only when reading. Pack uses the default options.
    /// </summary>
    private static readonly MessagePackSerializerOptions UntrustedOptions =
        MessagePackSerializerOptions.Standard.WithSecurity(MessagePackSecurity.UntrustedData);

    public enum IncomingLyrics
    {
        Adopt = 0,
        Defer = 1,
    }

    public enum PositionSend
    {
        None = 0,
        Periodic = 1,
        Immediate = 2,
    }

    public static LyricsSyncContext Create(Guid sessionId, string? title, double durationMs, string? lyrics,
        bool isPlaying, int lyricsOffsetMs = 0)
    {
        long? duration = null;
        // A non-finite, non-positive or over-limit length becomes null rather than being clamped.
        // For example, 1234.5 rounds to 1235.
        if (double.IsFinite(durationMs) && durationMs > 0 && durationMs <= MaxDurationMs)
            duration = (long)Math.Round(durationMs, MidpointRounding.AwayFromZero);
        return new LyricsSyncContext
        {
            SessionId = sessionId,
            Title = NormalizeTitle(title),
            DurationMs = duration,
            LyricsRevision = ComputeLyricsRevision(lyrics ?? ""),
            IsPlaying = isPlaying,
            LyricsOffsetMs = ClampOffsetMs(lyricsOffsetMs),
        };
    }

    public static LyricsSyncContext WithPlaybackState(LyricsSyncContext source, bool isPlaying)
        => WithPlaybackState(source, isPlaying, source.LyricsOffsetMs);

    public static LyricsSyncContext WithPlaybackState(LyricsSyncContext source, bool isPlaying, int lyricsOffsetMs)
        => new LyricsSyncContext
        {
            Version = source.Version,
            SessionId = source.SessionId,
            Title = source.Title,
            DurationMs = source.DurationMs,
            LyricsRevision = source.LyricsRevision,
            IsPlaying = isPlaying,
            LyricsOffsetMs = ClampOffsetMs(lyricsOffsetMs),
        };

    // 範囲外のずらしは 0 に戻す
    private static int ClampOffsetMs(int ms)
        => ms < -MaxLyricsOffsetMs || ms > MaxLyricsOffsetMs ? 0 : ms;

    public static byte[] Pack(LyricsSyncContext context)
        => MessagePackSerializer.Serialize(context);

    // 受け取った便を読む。壊れた・古い・範囲外の値は落とすか直す
    public static bool TryUnpack(byte[]? data, out LyricsSyncContext? context)
    {
        context = null;
        if (data == null || data.Length == 0) return false;
        try
        {
            var packet = MessagePackSerializer.Deserialize<LyricsSyncContext>(data, UntrustedOptions);
            // A version below CurrentVersion or an empty session id is rejected. A higher version
            // is accepted.
            if (packet == null || packet.Version < LyricsSyncContext.CurrentVersion || packet.SessionId == Guid.Empty)
                return false;
            packet.Title = NormalizeTitle(packet.Title);
            // Only the bad length is cleared; the rest of the packet is kept.
            if (packet.DurationMs is long duration && (duration <= 0 || duration > MaxDurationMs))
                packet.DurationMs = null;
            packet.LyricsOffsetMs = ClampOffsetMs(packet.LyricsOffsetMs);
            context = packet;
            return true;
        }
        catch
        {
            return false;
        }
    }

    // 曲名から制御文字を抜き、長さを MaxTitleLength までにする
    public static string NormalizeTitle(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return "";
        // Control characters are dropped, not replaced. The cut comes after MaxTitleLength kept
        // UTF-16 units, and the final Trim removes spaces left at the cut.
        var sb = new StringBuilder(Math.Min(title.Length, MaxTitleLength));
        foreach (var ch in title.Trim())
        {
            if (char.IsControl(ch)) continue;
            sb.Append(ch);
            if (sb.Length >= MaxTitleLength) break;
        }
        return sb.ToString().Trim();
    }

    // 再生位置を送るか。再生状態が変わった・位置が飛んだならすぐ、再生中は間隔ごと
    public static PositionSend DecidePositionSend(bool playing, bool lastPlaying, double seconds,
        double lastSeconds, double tickSeconds, double sinceLastSendMs)
    {
        var stateChanged = playing != lastPlaying;
        var delta = seconds - lastSeconds;
        if (!playing)
            return stateChanged || Math.Abs(delta) > 0.001 ? PositionSend.Immediate : PositionSend.None;

        // The allowed forward step is four ticks plus 0.25 s. With tickSeconds 0.1 it is 0.65 s,
        // so advancing 0.7 s, or going back more than 0.05 s, counts as a jump.
        var maxStep = Math.Max(0, tickSeconds) * 2 * 2 + 0.25;
        var jumped = delta < -0.05 || delta > maxStep;
        if (stateChanged || jumped) return PositionSend.Immediate;
        return sinceLastSendMs >= PositionIntervalMs ? PositionSend.Periodic : PositionSend.None;
    }

    // 聞き手側で歌詞を遅らせる量。音の届く遅れと制御の届く遅れの差に、合わせと送り手の先行を足す
    public static double ComputeListenerDelayMs(bool hasSplitLatency, double audioArrivalMs,
        double controlTransitMs, double alignmentMs, double senderLeadMs)
    {
        if (!hasSplitLatency) return 0;
        var audio = Finite(audioArrivalMs);
        var control = Finite(controlTransitMs);
        // Non-finite inputs count as zero, and each term is floored at zero before the total is
        // clamped to 1500 ms. Audio 900, control 200, alignment 100 and lead 50 give 850.
        return Math.Clamp(
            Math.Max(0, audio - control) + Math.Max(0, Finite(alignmentMs)) + Math.Max(0, Finite(senderLeadMs)),
            0, MaxListenerDelayMs);
    }

    // 送り手の位置を聞き手の遅れぶん戻す。止まっているとわかっていれば戻さない
    public static double CompensatePosition(double senderSeconds, double listenerDelayMs, bool? remotePlaying)
    {
        if (!double.IsFinite(senderSeconds)) return 0;
        // Only a known false skips the correction. Null is treated like playing.
        if (remotePlaying == false) return senderSeconds;
        // The delay is taken in seconds and the result never drops below zero. 10.0 s with 1500 ms
        // gives 8.5 s.
        return Math.Max(0, senderSeconds - Math.Max(0, Finite(listenerDelayMs)) / 1000);
    }

    private static double Finite(double v) => double.IsFinite(v) ? v : 0;

    public static bool ShouldResendToLateJoiner(bool isReceiver, bool hasOutboundSession, bool hasSongKey,
        bool joinerPresent, bool joinerIsMe)
        => !isReceiver && hasOutboundSession && hasSongKey && joinerPresent && !joinerIsMe;

    // いまの顔ぶれのうち、知らない人 (重複・空は除く)
    public static List<string> FindNewMembers(ICollection<string> known, IEnumerable<string> current)
    {
        var added = new List<string>();
        foreach (var member in current)
            if (!string.IsNullOrEmpty(member) && !known.Contains(member) && !added.Contains(member))
                added.Add(member);
        return added;
    }

    public static bool IsActiveRemotePlaying(bool isReceiver, bool isSyncActive, bool? remotePlaying,
        double sinceLastStateMs)
        => isReceiver && isSyncActive && remotePlaying == true
            && sinceLastStateMs >= 0 && sinceLastStateMs <= RemotePlayingFreshMs;

    // 届いた歌詞をすぐ使うか、後回しにするか
    public static IncomingLyrics DecideIncomingLyrics(bool? incomingPlaying, bool fromActiveSender,
        bool selfPlaying, bool activeRemotePlaying)
    {
        if (incomingPlaying == true) return IncomingLyrics.Adopt;
        if (fromActiveSender) return IncomingLyrics.Adopt;
        // Lyrics that arrive playing, or from the active sender, are used at once. Others wait
        // only while this side or the active remote is playing.
        if (selfPlaying || activeRemotePlaying) return IncomingLyrics.Defer;
        return IncomingLyrics.Adopt;
    }

    // 後回しにした歌詞を、同じ送り手・同じ版の再生開始で使う
    public static bool ShouldPromoteDeferred(bool sameSender, Guid? deferredSessionId, ulong deferredRevision,
        LyricsSyncContext? packet)
        => sameSender && deferredSessionId.HasValue && packet != null && packet.IsPlaying
            && packet.SessionId == deferredSessionId.Value && packet.LyricsRevision == deferredRevision;

    public static bool ShouldLoadOpenedSong(bool activeRemotePlaying) => !activeRemotePlaying;

    // 歌詞の版 (UTF-16 の各バイトの FNV-1a 64)
    public static ulong ComputeLyricsRevision(string? text)
    {
        // Each UTF-16 unit feeds its low byte, then its high byte, with no normalization. Both
        // ends must hash identical code units to agree, and null and empty text give the same
        // value.
        var hash = 14695981039346656037UL;
        foreach (var ch in text ?? "")
        {
            hash ^= (byte)(ch & 0xFF);
            hash *= 1099511628211UL;
            hash ^= (byte)((ch >> 8) & 0xFF);
            hash *= 1099511628211UL;
        }
        return hash;
    }
}
