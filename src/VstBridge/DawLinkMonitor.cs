/*
 * Tracks whether the DAW link in VST mode is alive by checking whether the primary write frame
 * advances between Update calls, and reports each state change as a transition. Update must be
 * called repeatedly with a monotonic time. It keeps either the last frame and the time it last
 * moved, or the time frames went missing, and compares the elapsed time against LossGraceMs. A
 * frame that exists but stops moving is reported as DawStopped, and a missing frame is reported as
 * PluginGone. State moves from NotVst to Waiting to Live, and between Live and Lost, and each loss
 * or recovery records a count and a timestamp.
 */
namespace PribeZa.VstBridge;

/// <summary>
/// DAW との接続（VST モード）の有無を観測する状態機械。測らない——Tick を受けて何が
/// 起きたかを答えるだけだ。
///
/// 見えるのは「フレームが進まない」という一点で、作業の主語はそれだけだ。
/// フレームが来ていて進まなければ DAW が処理を止めた、フレーム自体が来なければ
/// プラグインが居ない、と判断する。
/// </summary>
public sealed class DawLinkMonitor
{
    /// <summary>
    /// Silence of at least this long counts as stalled, whether the frame stops changing or is
    /// absent.
    /// </summary>
    public const long LossGraceMs = 3000L;

    private ulong lastFrame;
    private bool haveFrame;
    private bool progressSeen;
    private long lastProgressMs;
    /// <summary>
    /// -1 means frames are present or VST mode is off; otherwise it holds the time at which frames
    /// were first found missing.
    /// </summary>
    private long absentSinceMs = -1L;

    public DawLinkState State { get; private set; }
    public DawLinkLossReason Reason { get; private set; }
    public int LostCount { get; private set; }
    public long LastLostAtMs { get; private set; } = -1L;
    public long LastRecoveredAtMs { get; private set; } = -1L;
    public DawLinkLossReason LastLostReason { get; private set; }
    public long StalledMs { get; private set; }

    public DawLinkTransition Update(bool vstMode, ulong? primaryWriteFrame, long nowMs)
    {
        if (!vstMode)
        {
            State = DawLinkState.NotVst;
            Reason = DawLinkLossReason.None;
            StalledMs = 0;
            ResetTracking();
            absentSinceMs = -1;
            return DawLinkTransition.None;
        }
        // Re-entering VST mode starts in Waiting, and Live needs an observed frame change, so the
        // first frame alone never reports Connected.
        if (State == DawLinkState.NotVst)
        {
            State = DawLinkState.Waiting;
        }

        bool progressing;
        bool stalled;
        DawLinkLossReason lossReason;
        if (primaryWriteFrame is { } frame)
        {
            absentSinceMs = -1;
            if (!haveFrame)
            {
                haveFrame = true;
                lastFrame = frame;
                lastProgressMs = nowMs; // 最初のフレームから猶予を測る
            }
            else if (frame != lastFrame)
            {
                lastFrame = frame;
                lastProgressMs = nowMs;
                // progressSeen is set only on a real change, so a frame that stays fixed from its
                // first sample never counts as progressing.
                progressSeen = true;
            }
            var silentMs = nowMs - lastProgressMs;
            // 進みを見る前は 0 に潰さず素の経過を出す——待ちのどの段で止まっているかを
            // 読めるようにするため
            StalledMs = (progressSeen && silentMs < LossGraceMs) ? 0 : silentMs;
            progressing = progressSeen && silentMs < LossGraceMs;
            // Example: the last change is at 10000 and now is 13000, so silentMs is 3000, stalled
            // is true and progressing is false.
            stalled = silentMs >= LossGraceMs;
            lossReason = DawLinkLossReason.DawStopped;
        }
        else
        {
            // When the frame disappears the baseline is dropped, so a returning plugin must show a
            // change again before it is Live.
            ResetTracking();
            if (absentSinceMs < 0) absentSinceMs = nowMs;
            StalledMs = 0;
            progressing = false;
            stalled = nowMs - absentSinceMs >= LossGraceMs;
            lossReason = DawLinkLossReason.PluginGone;
        }

        if (progressing)
        {
            Reason = DawLinkLossReason.None;
            if (State == DawLinkState.Live) return DawLinkTransition.None;
            var recovering = State == DawLinkState.Lost;
            State = DawLinkState.Live;
            // Recovered is returned only when coming back from Lost; leaving Waiting returns
            // Connected.
            if (!recovering) return DawLinkTransition.Connected;
            LastRecoveredAtMs = nowMs;
            return DawLinkTransition.Recovered;
        }

        if (!stalled) return DawLinkTransition.None;
        Reason = lossReason;
        // A loss is counted only from Live; in Waiting the state stays put, but Reason is set so
        // CardLine can show a message.
        if (State != DawLinkState.Live) return DawLinkTransition.None;
        State = DawLinkState.Lost;
        LostCount++;
        LastLostAtMs = nowMs;
        LastLostReason = lossReason;
        return DawLinkTransition.Lost;
    }

    private void ResetTracking()
    {
        haveFrame = false;
        progressSeen = false;
    }
}
