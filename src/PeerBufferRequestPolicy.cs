/*
 * Keeps no state: every member is a function of its arguments only, returning a reply status,
 * frame counts or a display string.
 */
namespace PribeZa;

/// <summary>
/// 音切れ自動対処の純粋な判定・計算。
/// 接続を持たないため単体検証できる。
/// <see cref="DecideInitial"/> は拒否ポリシー/一時許可/同期元/オーナーの
/// 順で返答状態を分ける。
/// 保持数は <see cref="MsToFrames"/> でサンプルレート換算し
/// <see cref="ResolveAppliedFrames"/> でパケット長以上へ持ち上げ、
/// <see cref="MaxAppliedFrames"/> までに抑える。
/// 相手の対応可否は <see cref="SupportsPeerBufferRequest"/> で見る。
/// 音切れの状況は <see cref="DescribeCommsState"/> で表示文にする。
/// </summary>
public static class PeerBufferRequestPolicy
{
    /// <summary>
    /// Only PolicyDeny is tested, so any other value goes on to the auto-accept checks.
    /// </summary>
    public const int PolicyAsk = 0;
    public const int PolicyDeny = 1;

    /// <summary>受け側の内部保持上限（フレーム数）。</summary>
    public const int MaxAppliedFrames = 4096;

    /// <summary>軽度の不足率。これ以下の不足は「たまに音切れ」とする。</summary>
    public const double MildUnderrunRate = 0.02;

    /// <summary>能力広告のビット: 保持数要求に対応する。</summary>
    public const byte CapabilityPeerBufferRequest = 1;

    public static bool SupportsPeerBufferRequest(bool capabilitiesKnown, byte capabilities)
        => capabilitiesKnown && (capabilities & CapabilityPeerBufferRequest) != 0;

    public static PeerBufferReplyStatus DecideInitial(
        int policy, bool sessionAutoAcceptForRequester,
        bool autoAcceptFromSyncReference, bool requesterIsSyncReference,
        bool autoAcceptFromOwner, bool requesterIsOwner)
    {
        if (policy == PolicyDeny)
            return PeerBufferReplyStatus.RejectedByPolicy;
        if (sessionAutoAcceptForRequester)
            return PeerBufferReplyStatus.Accepted;
        if (autoAcceptFromSyncReference && requesterIsSyncReference)
            return PeerBufferReplyStatus.Accepted;
        if (autoAcceptFromOwner && requesterIsOwner)
            return PeerBufferReplyStatus.Accepted;
        return PeerBufferReplyStatus.Pending;
    }

    public static int MsToFrames(double ms, int sampleRate)
    {
        // A non-positive rate gives 0 rather than a division by zero.
        if (sampleRate <= 0)
            return 0;
        // Negative ms counts as 0; 20 ms at 48000 Hz gives 960 frames.
        return (int)Math.Round(Math.Max(0, ms) * sampleRate / 1000.0);
    }

    public static double FramesToMs(int frames, int sampleRate)
    {
        if (sampleRate <= 0)
            return 0;
        return Math.Max(0, frames) * 1000.0 / sampleRate;
    }

    /// <summary>要求された保持時間（0〜85 ms）をフレーム数にし、
    /// パケット長以上・上限以下に収める。持ち上げたかも返す。</summary>
    public static (int, bool) ResolveAppliedFrames(double maxBufferMs, int sampleRate, int packetFrames,
        int maxFrames = MaxAppliedFrames)
    {
        // At 48000 Hz with 128-frame packets, 100 ms is capped to 85 ms, giving (4080, false). 1
        // ms gives 48 frames, raised to (128, true).
        int requested = MsToFrames(Math.Clamp(maxBufferMs, 0, 85), sampleRate);
        int minFrames = Math.Max(0, packetFrames);
        // Raised to the packet length when needed, because Math.Clamp throws if its minimum
        // exceeds its maximum.
        int upper = Math.Max(minFrames, maxFrames);
        int applied = Math.Clamp(requested, minFrames, upper);
        return (applied, applied > requested);
    }

    public static string DescribeCommsState(bool txValid, double txUnderrunRate, bool rxValid, double rxUnderrunRate)
    {
        // Tier 0 means no data or no underruns, 1 a rate up to MildUnderrunRate, and 2 anything
        // above; 0.05 gives 2.
        static int Tier(bool valid, double rate)
        {
            if (!valid) return 0;
            if (rate <= 0) return 0;
            return rate <= MildUnderrunRate ? 1 : 2;
        }

        if (!txValid && !rxValid)
            return "計測待ち";
        int tx = Tier(txValid, txUnderrunRate);
        int rx = Tier(rxValid, rxUnderrunRate);
        // Heavy outranks mild, so tx 0.05 with rx 0.01 returns the tx-only heavy message.
        if (tx >= 2 && rx >= 2) return "両側で音切れ";
        if (tx >= 2) return "相手側で音切れ";
        if (rx >= 2) return "自分側で音切れ";
        if (tx == 1 && rx == 1) return "たまに音切れ (両側)";
        if (tx == 1) return "たまに音切れ (相手側)";
        if (rx == 1) return "たまに音切れ (自分側)";
        return "良好";
    }

    public static string FormatValueText(double arrivalMs, bool requestActive)
    {
        // A negative arrival time shows as "-".
        string text = arrivalMs >= 0 ? $"{arrivalMs:F0} ms" : "-";
        if (!requestActive)
            return text;
        return "✉ " + text;
    }
}
