/*
 * Decides, one call at a time, whether this receiver should automatically follow a peer's
 * background music, and tells the caller what to hold, arm, add back or match. Step takes a time
 * and an observation snapshot, feeds the latest frame to the requester, then runs the handler for
 * the current Stage: Idle, then Preparing, Matching, Requesting, Following and Releasing, ending
 * back at Idle. Handlers move between stages through Enter, which logs each change along with
 * detail and backoff text gathered earlier in the same step. A retry deadline tied to one sound id
 * keeps Idle from re-entering for that song until it passes. BgmFollowSlotCounter counts the free
 * slots that Idle needs before it leaves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PribeZa;

/// <summary>受け手の自動再生 (bgm-follow) の状態と決定。
///     照合の失敗は <see cref="LastMatchFail"/> に残す。</summary>
internal sealed class BgmFollowReceiver
{
    /// <summary>
    /// How long Preparing keeps waiting on a "format-pending" same-source answer. For example,
    /// first pending at 5000 ms keeps waiting through 5999 ms and is judged "format-unknown" at
    /// 6000 ms.
    /// </summary>
    private const int FormatPendingMaxMs = 1000;
    /// <summary>
    /// LostToIdle and ReleaseFor compare reasons against this text, and only this reason gets a 60
    /// s retry there.
    /// </summary>
    internal const string SegmentFailedReason = "segment-failed";

    /// <summary>
    /// 0 means no format-pending wait is running. It is reset on leaving Idle and once the
    /// same-source check settles.
    /// </summary>
    private long formatPendingSince;
    /// <summary>
    /// True once Requester.Start has been called in the current Requesting pass. While true, Step
    /// records voice-only readings. EnterRequesting and ToIdle clear it.
    /// </summary>
    private bool startSent;
    /// <summary>
    /// Whether the monitor path reported voice-only at any time after start. If it never did,
    /// Releasing may count plain reading on that path as done.
    /// </summary>
    private bool monitorVoiceRead;
    private bool broadcastVoiceRead;
    /// <summary>
    /// Time Following was entered. It gives a 1 s grace before "reverted" and 10 s before the
    /// decline backoff resets.
    /// </summary>
    private long followingSince;
    /// <summary>
    /// First time, during Following, that an ungated frame was not voice-only; 0 means no such run
    /// is in progress.
    /// </summary>
    private long mixedSince;
    /// <summary>
    /// Foreign frame counts taken at release. Releasing treats a path as clean only while its
    /// current count still equals this snapshot.
    /// </summary>
    private long releaseMonitorForeign;
    private long releaseBroadcastForeign;
    /// <summary>
    /// When set, Releasing trusts only the voice-only flags and skips the reading and gate
    /// shortcuts. It is set when a start request came back declined.
    /// </summary>
    private bool releaseKnownMixed;
    /// <summary>
    /// Absolute time before which the same song may not re-enter; 0 means no wait.
    /// </summary>
    private long retryAt;
    private byte[]? retrySoundId;
    private string? retryLabel;
    /// <summary>
    /// 0 until a decline or revert. After that it runs 2000, 4000, 8000 … capped at 30000, and
    /// returns to 0 after 10 s of following.
    /// </summary>
    private int declineBackoffMs;
    /// <summary>
    /// Text appended to the next stage-change log line, and the backoff to mention there. Both are
    /// cleared at the start of each Step and after each log.
    /// </summary>
    private string? logDetail;
    private int logRetryMs;

    /// <summary>
    /// A set passed in here is stored by reference, so pairs added after a pass are visible to
    /// anyone else holding that set. Without one, a new ordinal set is used.
    /// </summary>
    public BgmFollowReceiver(
        System.Func<uint> nextRequestId,
        System.Collections.Generic.HashSet<string>? passedMatches = null)
    {
        this.Requester = new BgmFollowRequester(nextRequestId);
        this.passedMatches = passedMatches
            ?? new HashSet<string>(StringComparer.Ordinal);
    }

    public BgmFollowRequester Requester { get; }
    public BgmFollowStage Stage { get; private set; }

    /// <summary>直近の決定の言い換え。監視の欄で備考にする。</summary>
    public string? Reason { get; private set; }
    /// <summary>
    /// Set by Enter, and set again when the start request is sent, so Requesting time counts from
    /// the start.
    /// </summary>
    public long StageSince { get; private set; }

    /// <summary>いま合わせた曲の記号</summary>
    public byte[]? HeldSoundId { get; private set; }

    public uint HeldRev { get; private set; }
    public int HeldRate { get; private set; }

    /// <summary>組んだときのチャンネル数</summary>
    public int HeldSongChannels { get; private set; }
    public int HeldProgramChannels { get; private set; }
    public int HeldSendChannels { get; private set; }

    /// <summary>組んだときのビルドの名 (無ければ plain)</summary>
    public string? HeldBuildLabel { get; private set; }

    /// <summary>照合に合格した組の記号。合格済みの組は照合を飛ばす</summary>
    private readonly HashSet<string> passedMatches;

    /// <summary>
    /// Built when leaving Idle from the held id, build label, channel counts and rate. It is the
    /// key that passedMatches remembers.
    /// </summary>
    public string? MatchKey { get; private set; }
    public bool MatchSkipped { get; private set; }
    public string? MatchSkipReason { get; private set; }

    /// <summary>同じ音源の判定の結果 (null なら同じ音源として照合を飛ばした)</summary>
    public string? SameSourceBlock { get; private set; }
    /// <summary>
    /// True once Preparing has settled the same-source check for this entry. SameSourceBlock is
    /// only meaningful after that.
    /// </summary>
    public bool SameSourceJudged { get; private set; }

    public long ReleaseSince { get; private set; }
    /// <summary>
    /// Whether Releasing may keep the add-back on while the requester stops, as chosen by the
    /// trigger.
    /// </summary>
    public bool ReleaseAddBack { get; private set; }

    public string? LastReleaseReason { get; private set; }
    public BgmFollowReleaseOutcome LastReleaseOutcome { get; private set; }
    public string? RetryReason { get; private set; }

    /// <summary>
    /// Running counts that are never reset. They record how often each stage or skip path was
    /// taken.
    /// </summary>
    public long Prepares { get; private set; }
    public long Matches { get; private set; }
    public long MatchPasses { get; private set; }
    public long MatchFails { get; private set; }
    public long MatchSkips { get; private set; }
    public long SameSourceSkips { get; private set; }
    public long Requests { get; private set; }
    public long Follows { get; private set; }
    public long Releases { get; private set; }
    public long Unables { get; private set; }

    public int PassedMatchCount => this.passedMatches.Count;

    public string? PeerName { get; init; }
    public System.Action<string>? LogSink { get; init; }
    /// <summary>
    /// Counts every line written, whether to LogSink or AppLog.
    /// </summary>
    public long LogLines { get; private set; }

    /// <summary>照合の不合格の控え</summary>
    public BgmFollowMatchFailNote? LastMatchFail { get; private set; }

    /// <summary>
    /// For example, retryAt 61000 at now 1000 gives 60000, and at now 61000 or later it gives 0. No
    /// wait (0) also gives 0.
    /// </summary>
    public long RetryRemainingMs(long now) =>
        retryAt == 0 || now - retryAt >= 0 ? 0 : retryAt - now;

    public static bool IsActive(BgmFollowStage stage) => stage != BgmFollowStage.Idle;

    /// <summary>一周やる。
    ///     <paramref name="slotAvailable"/> は空席があるか</summary>
    public BgmFollowDirective Step(long now, in BgmFollowObservation o, bool slotAvailable)
    {
        this.logDetail = null;
        this.logRetryMs = 0;

        var notGated = FrameNotGated(in o, now);
        if (o.FrameSeen)
        {
            Requester.ObserveFrame(o.FrameVoiceOnly, now, notGated);
        }
        if (startSent)
        {
            if (o.MonitorVoiceOnly) monitorVoiceRead = true;
            if (o.BroadcastVoiceOnly) broadcastVoiceRead = true;
        }

        return Stage switch
        {
            BgmFollowStage.Idle => StepIdle(now, in o, slotAvailable),
            BgmFollowStage.Preparing => StepPreparing(now, in o),
            BgmFollowStage.Matching => StepMatching(now, in o),
            BgmFollowStage.Requesting => StepRequesting(now, in o),
            BgmFollowStage.Following => StepFollowing(now, in o, notGated),
            _ => StepReleasing(now, in o),
        };
    }

    /// <summary>
    /// True when the frame has no run, or when the requester rules out a gate mix. Following only
    /// starts its mixed timer on such frames.
    /// </summary>
    private bool FrameNotGated(in BgmFollowObservation o, long now) =>
        !o.FrameHasRun ||
        !Requester.MayBeGateMix(o.FrameSegStart, o.FrameRev, o.FrameOffset, now);

    /// <summary>待ちの理由が <paramref name="reason"/> のときだけ待ちを外す</summary>
    public void ClearRetryIf(string reason)
    {
        if (retryAt == 0 || !string.Equals(RetryReason, reason, StringComparison.Ordinal)) return;
        retryAt = 0;
        retrySoundId = null;
    }

    public void ClearRetry()
    {
        if (retryAt == 0) return;
        retryAt = 0;
        retrySoundId = null;
    }

    /// <summary>渡しの始まり・受けの立ち上がりを読み、当たれば待ちを消す。消したら真</summary>
    public bool ObserveTransferEdges(ref BgmFollowOfferWatch watch, bool offering, bool receiveOn)
    {
        bool idle = Stage == BgmFollowStage.Idle;
        bool byOffer = watch.Observe(offering, idle);
        bool byReceive = watch.ObserveReceive(receiveOn, idle);
        if (!byOffer && !byReceive) return false;
        if (retryAt == 0 || !BgmFollowOfferWatch.ClearsWait(RetryReason, byOffer, byReceive))
            return false;
        ClearRetry();
        return true;
    }

    /// <summary>相手が降りた。要求を打ち切って Idle へ戻る</summary>
    public void OnPeerLeft(long now)
    {
        Requester.Cancel(now);
        ToIdle(now, "peer-left");
    }

    /// <summary>組の記号</summary>
    public static string MakeMatchKey(byte[]? soundId, int songChannels, int programChannels,
        int sendChannels, int rate, string? build = null) =>
        SongIdentity.ToHex(soundId ?? System.Array.Empty<byte>()) + $"|{build ?? "plain"}|{songChannels}/{programChannels}/{sendChannels}|{rate}";

    /// <summary>段の名</summary>
    public static string StageName(BgmFollowStage stage) => stage switch
    {
        BgmFollowStage.Idle => "idle",
        BgmFollowStage.Preparing => "preparing",
        BgmFollowStage.Matching => "matching",
        BgmFollowStage.Requesting => "requesting",
        BgmFollowStage.Following => "following",
        BgmFollowStage.Releasing => "releasing",
        _ => stage.ToString(),
    };

    // ---- 決定 ----

    private BgmFollowDirective StepIdle(long now, in BgmFollowObservation o, bool slotAvailable)
    {
        var block = EntryBlock(in o);
        if (block != null) return StayIdle(block);

        if (retryAt != 0)
        {
            // Still before the deadline and the same song, so the backoff label is shown and the
            // stage stays Idle.
            if (now - retryAt < 0 && SongIdentity.IdEquals(retrySoundId, o.SoundId))
                return StayIdle(retryLabel);
            retryAt = 0;
            retrySoundId = null;
        }

        if (!slotAvailable) return StayIdle("limit");

        HeldSoundId = o.SoundId;
        HeldRev = o.Rev;
        HeldRate = o.RemoteRate;
        HeldSongChannels = o.SongChannels;
        HeldProgramChannels = o.ProgramChannels;
        HeldSendChannels = o.SendChannels;
        // Null is stored as "plain" so that later comparisons against a null label still match.
        HeldBuildLabel = o.BuildLabel ?? "plain";
        MatchKey = MakeMatchKey(o.SoundId, o.SongChannels, o.ProgramChannels, o.SendChannels, o.RemoteRate, HeldBuildLabel);
        MatchSkipped = false;
        MatchSkipReason = null;
        SameSourceBlock = null;
        SameSourceJudged = false;
        formatPendingSince = 0;
        Prepares++;
        Enter(BgmFollowStage.Preparing, now, null);
        return Directive(hold: true);
    }

    /// <summary>
    /// Keeps the stage as it is and only updates the reason shown for monitoring.
    /// </summary>
    private BgmFollowDirective StayIdle(string? reason)
    {
        Reason = reason;
        return Directive(hold: false);
    }

    /// <summary>入れない理由 (入れるなら null)</summary>
    private static string? EntryBlock(in BgmFollowObservation o)
    {
        if (!o.FollowEnabled) return "setting-off";
        var path = PathReason(o.LocalPath);
        if (path != null) return path;
        if (!o.PeerSupportsFollow) return "capability-missing";
        if (!o.HasState) return "no-bgm-state";
        if (o.SoundId == null) return "no-sound-id";
        if (!o.AnswersFollowRequests) return "not-answering";
        if (!o.StampsSeen || o.StampAgeMs < 0 || o.StampAgeMs >= 5000) return "no-stamps";
        if (o.RemoteRate <= 0 || o.RemoteRate != o.LocalRate) return "rate-mismatch";
        if (!Supported(in o)) return o.BuildReason ?? "unsupported";
        if (!o.ChannelsSupported) return "format-mismatch";
        if (!o.HasPeerIndex) return "no-peer-index";
        return null;
    }

    /// <summary>
    /// In build mode the build's own support flag decides; otherwise the Plain flag does.
    /// </summary>
    private static bool Supported(in BgmFollowObservation o) =>
        o.BuildMode ? o.BuildSupported : o.Plain;

    /// <summary>
    /// Maps the local playback paths that rule out following to reason names. Any other path gives
    /// null.
    /// </summary>
    private static string? PathReason(BgmFollowLocalPath path) => path switch
    {
        BgmFollowLocalPath.NoNativeCore => "no-native-core",
        BgmFollowLocalPath.ManagedMonitor => "managed-monitor",
        BgmFollowLocalPath.ManagedBroadcast => "managed-broadcast",
        BgmFollowLocalPath.VstInput => "vst-input",
        _ => null,
    };

    /// <summary>要求を出す前に組が崩れた理由 (崩れていなければ null)</summary>
    private string? LostBeforeRequest(in BgmFollowObservation o)
    {
        var block = EntryBlock(in o);
        if (block != null) return block;
        if (!SongIdentity.IdEquals(o.SoundId, HeldSoundId)) return "song-changed";
        if (o.RemoteRate != HeldRate) return "rate-changed";
        if (o.SongChannels != HeldSongChannels || o.ProgramChannels != HeldProgramChannels ||
            o.SendChannels != HeldSendChannels)
            return "channels-changed";
        if ((o.BuildLabel ?? "plain") != HeldBuildLabel) return "build-changed";
        if (o.BuildMode && o.SegmentFailure != null) return SegmentFailedReason;
        return null;
    }

    private BgmFollowDirective StepPreparing(long now, in BgmFollowObservation o)
    {
        var lost = LostBeforeRequest(in o);
        if (lost != null) return LostToIdle(now, lost);
        if (o.ConfigureFailed) return FailPrepare(now, in o, configure: true);

        switch (o.Prepare)
        {
            case BgmFollowPrepareState.NotFound:
                // SetRetry must run before ToIdle. It copies HeldSoundId, which ToIdle nulls, and
                // its backoff must be set before the stage log is written.
                SetRetry(now, 60000, o.PrepareError ?? "not-found");
                return ToIdle(now, o.PrepareError ?? "not-found");

            case BgmFollowPrepareState.Failed:
                return FailPrepare(now, in o, configure: false);

            case BgmFollowPrepareState.Ready:
                // Arming is asked for first. Nothing is judged until the caller reports arm
                // configured.
                if (!o.ArmConfigured) return Directive(hold: true, arm: true);

                // A pair that passed matching before goes straight to Requesting.
                if (MatchKey != null && passedMatches.Contains(MatchKey))
                {
                    MatchSkipped = true;
                    MatchSkipReason = "remembered-pair";
                    MatchSkips++;
                    logDetail = "。照合は合格済みの組なので飛ばす" + LocalFileNote(in o);
                    return EnterRequesting(now);
                }

                var sameSource = BgmFollowSameSource.Block(o.RemoteExt, o.LocalIsFile, o.LocalExt, in o.LocalWav,
                    o.Plain, HeldBuildLabel, HeldSongChannels, HeldRate, o.LocalRate);
                // Compared by reference, so this matches only when Block returns the same string
                // instance as this literal.
                if (ReferenceEquals(sameSource, "format-pending"))
                {
                    if (formatPendingSince == 0) formatPendingSince = now;
                    if (now - formatPendingSince < FormatPendingMaxMs) return Directive(hold: true, arm: true);
                    sameSource = "format-unknown";
                }
                // The wait ends here either way, so a later format-pending answer starts a fresh
                // 1000 ms window.
                formatPendingSince = 0;
                SameSourceJudged = true;
                SameSourceBlock = sameSource;
                // Null from the same-source check means the same source, so matching is skipped.
                if (sameSource == null)
                {
                    MatchSkipped = true;
                    MatchSkipReason = "same-source";
                    MatchSkips++;
                    SameSourceSkips++;
                    logDetail = "。照合は同じ音源 (WAV・素の再生) なので飛ばす" + LocalFileNote(in o);
                    return EnterRequesting(now);
                }

                Matches++;
                logDetail = LocalFileNote(in o);
                Enter(BgmFollowStage.Matching, now, null);
                return Directive(hold: true, arm: true, wantMatch: true);

            default:
                // Loading and Receiving get their own labels, and every other state reads
                // "searching". A log line is written only when the label changes, so repeated
                // steps in one state log once.
                var label = o.Prepare switch
                {
                    BgmFollowPrepareState.Loading => "loading",
                    BgmFollowPrepareState.Receiving => "receiving",
                    _ => "searching",
                };
                if (!string.Equals(Reason, label, StringComparison.Ordinal))
                {
                    Reason = label;
                    WriteLog(Head() + "preparing (" + label + ")");
                }
                return Directive(hold: true);
        }
    }

    /// <summary>
    /// A configure failure maps out-of-memory and other failures to two fixed codes. A prepare
    /// failure takes the code from the observation. A non-zero code is reported to the requester
    /// with the held id and rev. Either way the same song waits 60 s.
    /// </summary>
    private BgmFollowDirective FailPrepare(long now, in BgmFollowObservation o, bool configure)
    {
        byte unableReason;
        string reason;
        if (configure)
        {
            unableReason = o.ConfigureOutOfMemory ? (byte)65 : (byte)64;
            reason = o.ConfigureOutOfMemory ? "out-of-memory" : "configure-failed";
        }
        else
        {
            unableReason = o.PrepareUnableReason;
            reason = o.PrepareError ?? "prepare-failed";
        }
        if (unableReason != 0)
        {
            Requester.Unable(now, unableReason, HeldSoundId, HeldRev);
            Unables++;
        }
        SetRetry(now, 60000, reason);
        return ToIdle(now, reason);
    }

    private BgmFollowDirective StepMatching(long now, in BgmFollowObservation o)
    {
        var lost = LostBeforeRequest(in o);
        if (lost != null) return LostToIdle(now, lost);
        if (o.ConfigureFailed) return FailPrepare(now, in o, configure: true);
        // Losing the render or arm sends the attempt back to Preparing. That stage runs the skip
        // and same-source checks again before matching.
        if (o.Prepare != BgmFollowPrepareState.Ready || !o.ArmConfigured)
        {
            Enter(BgmFollowStage.Preparing, now, "render-lost");
            return Directive(hold: true);
        }

        switch (o.Match)
        {
            case BgmFollowMatchVerdict.Passed:
                MatchPasses++;
                // Remembered so that later entries with the same key skip matching.
                if (MatchKey != null) passedMatches.Add(MatchKey);
                logDetail = PassNote(in o.MatchStats);
                return EnterRequesting(now);

            case BgmFollowMatchVerdict.Failed:
                MatchFails++;
                LastMatchFail = new BgmFollowMatchFailNote { At = now, SoundId = HeldSoundId, Stats = o.MatchStats };
                var reason = "match-failed: " + BgmFollowMatcher.WindowName(o.MatchFailWindow);
                logDetail = FailNote(in o.MatchStats);
                // A failed match blocks the same song for 30 s, shorter than the 60 s used for
                // prepare failures.
                SetRetry(now, 30000, reason);
                return ToIdle(now, reason);

            default:
                Reason = o.Match == BgmFollowMatchVerdict.Measuring ? "measuring" : "waiting";
                return Directive(hold: true, arm: true, wantMatch: true);
        }
    }

    private BgmFollowDirective EnterRequesting(long now)
    {
        // Cleared so that the first Requesting step sends the start again.
        startSent = false;
        Enter(BgmFollowStage.Requesting, now, "configuring");
        return Directive(hold: true, arm: true, addBack: true);
    }

    /// <summary>
    /// Before the start is sent, this repeats Preparing's checks and waits for add-back to be
    /// configured. HeldSoundId is non-null here, since Idle only copies an id after EntryBlock has
    /// rejected a null one. After the start, release triggers are checked first. Then a voice-only
    /// frame or a Continuing requester means Following. A requester that fell back to Idle means
    /// the request ended and is treated as a refusal.
    /// </summary>
    private BgmFollowDirective StepRequesting(long now, in BgmFollowObservation o)
    {
        if (!startSent)
        {
            var lost = LostBeforeRequest(in o);
            if (lost != null) return LostToIdle(now, lost);
            if (o.ConfigureFailed) return FailPrepare(now, in o, configure: true);
            if (o.Prepare != BgmFollowPrepareState.Ready || !o.ArmConfigured)
            {
                Enter(BgmFollowStage.Preparing, now, "render-lost");
                return Directive(hold: true);
            }
            if (o.AddBackConfigured)
            {
                Requester.AutoContinue = true;
                // The current observation's rev is sent, not the rev held at entry.
                Requester.Start(now, HeldSoundId!, o.Rev);
                startSent = true;
                monitorVoiceRead = broadcastVoiceRead = false;
                Requests++;
                StageSince = now;
                Reason = "starting";
            }
            return Directive(hold: true, arm: true, addBack: true);
        }

        if (TryReleaseTrigger(in o, out var why, out var keepAddBack))
            return ReleaseFor(now, in o, why!, keepAddBack);

        if (o.FrameSeen && o.FrameVoiceOnly ||
            Requester.Phase == BgmFollowRequesterPhase.Continuing)
            return EnterFollowing(now);

        if (Requester.Phase == BgmFollowRequesterPhase.Idle)
        {
            var req = Requester.Outcome.Length > 0 ? Requester.Outcome : "start-failed";
            // A refusal whose text starts with "declined" marks the release as known mixed, so
            // Releasing will not take the reading shortcuts.
            var declined = req.StartsWith("declined", System.StringComparison.Ordinal);
            SetDeclineRetry(now, req);
            return EnterReleasing(now, in o, req, keepAddBack: true, knownMixed: declined);
        }

        return Directive(hold: true, arm: true, addBack: true);
    }

    private BgmFollowDirective EnterFollowing(long now)
    {
        Follows++;
        followingSince = now;
        mixedSince = 0;
        Enter(BgmFollowStage.Following, now, null);
        return Directive(hold: true, arm: true, addBack: true);
    }

    /// <summary>
    /// A frame that is voice-only, or that may be a gate mix, resets the mixed timer. Any other
    /// seen frame starts it. With no frame, the timer is left unchanged. A mix lasting 1000 ms, at
    /// least 1000 ms after entering, counts as reverted. For example, entry at 10000 and first mix
    /// at 10200 release at 11200.
    /// </summary>
    private BgmFollowDirective StepFollowing(long now, in BgmFollowObservation o, bool notGated)
    {
        if (TryReleaseTrigger(in o, out var why, out var keepAddBack))
            return ReleaseFor(now, in o, why!, keepAddBack);

        if (Requester.Phase == BgmFollowRequesterPhase.Idle)
        {
            var req = Requester.Outcome.Length > 0 ? Requester.Outcome : "declined";
            SetDeclineRetry(now, req);
            return EnterReleasing(now, in o, req, keepAddBack: true, knownMixed: false);
        }

        if (o.FrameSeen)
        {
            if (o.FrameVoiceOnly || !notGated) mixedSince = 0;
            else if (mixedSince == 0) mixedSince = now;
        }
        if (mixedSince != 0 && now - mixedSince >= 1000 && now - followingSince >= 1000)
        {
            SetDeclineRetry(now, "reverted");
            return EnterReleasing(now, in o, "reverted", keepAddBack: true, knownMixed: false);
        }

        if (declineBackoffMs != 0 && now - followingSince >= 10000) declineBackoffMs = 0;

        Reason = null;
        return Directive(hold: true, arm: true, addBack: true);
    }

    /// <summary>
    /// The first matching condition wins. Rate, channel, configure and render losses turn off the
    /// add-back, since nothing can play it. Checks against held values run only when state is
    /// present. Missing state alone does not release; it does so only as "stale", when the stamps
    /// are also missing or 5000 ms old or more.
    /// </summary>
    private bool TryReleaseTrigger(in BgmFollowObservation o, out string? why, out bool keepAddBack)
    {
        keepAddBack = true;
        why = null;
        if (!o.FollowEnabled) why = "setting-off";
        else if (PathReason(o.LocalPath) is { } directPath) why = directPath;
        else if (!o.PeerSupportsFollow) why = "capability-missing";
        else if (o.HasState && !SongIdentity.IdEquals(o.SoundId, HeldSoundId)) why = "song-changed";
        else if (o.HasState && (o.RemoteRate != HeldRate || o.LocalRate != HeldRate)) { why = "rate-changed"; keepAddBack = false; }
        else if (o.HasState &&
                 (o.SongChannels != HeldSongChannels || o.ProgramChannels != HeldProgramChannels ||
                  o.SendChannels != HeldSendChannels))
        {
            why = "channels-changed";
            keepAddBack = false;
        }
        else if (o.HasState && !Supported(in o))
        {
            why = o.BuildReason ?? "unsupported";
            keepAddBack = o.BuildMode;
        }
        else if (o.BuildMode && o.SegmentFailure != null) why = SegmentFailedReason;
        else if ((!o.HasState || o.StateAgeMs >= 5000) &&
                 (!o.StampsSeen || o.StampAgeMs < 0 || o.StampAgeMs >= 5000)) why = "stale";
        else if (o.ConfigureFailed)
        {
            why = o.ConfigureOutOfMemory ? "out-of-memory" : "configure-failed";
            keepAddBack = false;
        }
        else if (o.Prepare != BgmFollowPrepareState.Ready || !o.ArmConfigured || !o.AddBackConfigured)
        {
            why = "render-lost";
            keepAddBack = false;
        }
        else if (o.HasState && !o.AnswersFollowRequests) why = "not-answering";
        return why != null;
    }

    /// <summary>
    /// Only a segment failure sets a wait here. Other losses return to Idle with no wait and may
    /// re-enter as soon as their condition clears.
    /// </summary>
    private BgmFollowDirective LostToIdle(long now, string lost)
    {
        if (lost == SegmentFailedReason)
        {
            SetRetry(now, 60000, lost);
        }
        return ToIdle(now, lost);
    }

    private BgmFollowDirective ReleaseFor(long now, in BgmFollowObservation o, string why, bool keepAddBack)
    {
        if (why == SegmentFailedReason)
        {
            SetRetry(now, 60000, why);
        }
        return EnterReleasing(now, in o, why, keepAddBack, knownMixed: false);
    }

    /// <summary>
    /// Stops the requester and snapshots the foreign frame counts, so Releasing can tell whether
    /// other audio arrived after this point.
    /// </summary>
    private BgmFollowDirective EnterReleasing(
        long now, in BgmFollowObservation o, string reason, bool keepAddBack, bool knownMixed)
    {
        Requester.Stop(now);
        Releases++;
        ReleaseSince = now;
        ReleaseAddBack = keepAddBack;
        LastReleaseReason = reason;
        releaseMonitorForeign = o.MonitorForeignFrames;
        releaseBroadcastForeign = o.BroadcastForeignFrames;
        releaseKnownMixed = knownMixed;
        if (!keepAddBack) logDetail = "。鳴らせないので足し戻しはすぐ切る";
        Enter(BgmFollowStage.Releasing, now, reason);
        return Directive(hold: true, arm: true, addBack: keepAddBack);
    }

    /// <summary>
    /// A path counts as done when it reads voice-only with no new foreign frames. Unless the
    /// release is known mixed, a clean path also counts if it is reading but never read voice-only,
    /// if a ready-gate reply is pending while stopping, or if its head may still be gated. Add-back
    /// is offered only when it was kept and is still configured, armed and indexed. While Decide
    /// says Waiting, the kept add-back stays on.
    /// </summary>
    private BgmFollowDirective StepReleasing(long now, in BgmFollowObservation o)
    {
        bool addBack = ReleaseAddBack && o.AddBackConfigured && o.ArmConfigured && o.HasPeerIndex;
        bool monitorClean = o.MonitorForeignFrames == releaseMonitorForeign;
        bool broadcastClean = o.BroadcastForeignFrames == releaseBroadcastForeign;
        bool monitor = o.MonitorVoiceOnly && monitorClean;
        bool broadcast = o.BroadcastVoiceOnly && broadcastClean;

        if (!releaseKnownMixed)
        {
            if (!monitorVoiceRead && o.MonitorReading && monitorClean) monitor = true;
            if (!broadcastVoiceRead && o.BroadcastReading && broadcastClean) broadcast = true;
            bool handoffReplyPending = Requester.SentReadyGate &&
                Requester.Phase == BgmFollowRequesterPhase.Stopping;
            if (o.MonitorReading && monitorClean)
            {
                if (handoffReplyPending || HeadMayBeGated(o.MonitorHasRun,
                        o.MonitorSegStart, o.MonitorRev, o.MonitorOffset, now)) monitor = true;
            }
            if (o.BroadcastReading && broadcastClean)
            {
                if (handoffReplyPending || HeadMayBeGated(o.BroadcastHasRun,
                        o.BroadcastSegStart, o.BroadcastRev, o.BroadcastOffset, now)) broadcast = true;
            }
        }

        var outcome = BgmFollowRelease.Decide(now, ReleaseSince, true,
            addBack, monitor, broadcast);
        if (outcome == BgmFollowReleaseOutcome.Waiting) return Directive(hold: true, arm: true, addBack: ReleaseAddBack);

        LastReleaseOutcome = outcome;
        logDetail = string.Create(CultureInfo.InvariantCulture,
            $"。終わり方 {BgmFollowRelease.Name(outcome)}、解除に {now - ReleaseSince}ms");

        return ToIdle(now, $"released: {LastReleaseReason}");
    }

    /// <summary>
    /// A path with no run is never treated as gated.
    /// </summary>
    private bool HeadMayBeGated(bool hasRun, uint segStart, byte rev, uint offset, long now) =>
        hasRun && Requester.MayHaveBeenGateMix(segStart, rev, offset, now);

    // ---- 遷移と失敗 ----

    private void Enter(BgmFollowStage stage, long now, string? reason)
    {
        var from = Stage;
        Stage = stage;
        StageSince = now;
        Reason = reason;
        if (from != stage) LogStage(from, stage, reason);
    }

    /// <summary>段の移りを帳に書く</summary>
    private void LogStage(BgmFollowStage from, BgmFollowStage to, string? reason)
    {
        var line = Head() + StageName(from) + " → " + StageName(to) + (reason != null ? " (" + reason + ")" : "") + logDetail;
        if (logRetryMs > 0)
            line += string.Create(CultureInfo.InvariantCulture,
                $"。同じ曲は {(logRetryMs + 999) / 1000} 秒あけて入り直す (backoff)");
        logDetail = null;
        logRetryMs = 0;
        WriteLog(line);
    }

    private string Head() =>
        "追従の受け手 " + (PeerName ?? "?") + " " +
        (HeldSoundId != null ? SongIdentity.ShortHex(HeldSoundId, 8) : "-") + ": ";

    /// <summary>
    /// When a sink is set, it replaces AppLog entirely.
    /// </summary>
    private void WriteLog(string line)
    {
        LogLines++;
        if (LogSink != null)
        {
            LogSink(line);
            return;
        }
        AppLog.Info("BgmFollow", line);
    }

    private static string? LocalFileNote(in BgmFollowObservation o) =>
        o.LocalFileName == null ? null : "。手元の曲 " + o.LocalFileName;

    private static string WindowCounts(in BgmFollowMatchStats m) =>
        string.Create(CultureInfo.InvariantCulture,
            $"窓 good {m.Good} / bad {m.Bad} (lagged {m.Lagged} / low-correlation {m.LowCorrelation}) / few-frames {m.FewFrames} / silent {m.Silent} / quiet {m.Quiet}{LaggedE3Note(in m)}");

    /// <summary>
    /// Empty when no lagged windows were recorded. Min and max are shown with an explicit sign.
    /// </summary>
    private static string LaggedE3Note(in BgmFollowMatchStats m)
    {
        if (m.LaggedE3.Count == 0) return "";
        return string.Create(CultureInfo.InvariantCulture,
            $"、lagged の E3: 最小 {m.LaggedE3.Min:+0.0;-0.0;0.0} / 最大 {m.LaggedE3.Max:+0.0;-0.0;0.0} フレーム");
    }

    private static string FailNote(in BgmFollowMatchStats m) =>
        string.Create(CultureInfo.InvariantCulture,
            $"。照合に不合格: 見立て {BgmFollowMatcher.WindowName(m.FailWindow)}、直近の E3 {m.LastE3:+0.00;-0.00;0.00} フレーム、相関 {m.LastCorrelation:0.000}、BGM 比 {FormatRatio(m.LastBgmRatio)}、{WindowCounts(in m)}");

    private static string PassNote(in BgmFollowMatchStats m) =>
        string.Create(CultureInfo.InvariantCulture,
            $"。照合に合格: E3 の平均 {m.PassE3:+0.00;-0.00;0.00} フレーム、相関の平均 {m.PassCorrelation:0.000}、{WindowCounts(in m)}");

    /// <summary>
    /// NaN or infinity prints as "-".
    /// </summary>
    private static string FormatRatio(double r) =>
        double.IsFinite(r) ? r.ToString("0.00", CultureInfo.InvariantCulture) : "-";

    /// <summary>
    /// Enter runs before HeldSoundId is cleared, so the stage log line still names the song being
    /// left.
    /// </summary>
    private BgmFollowDirective ToIdle(long now, string reason)
    {
        Enter(BgmFollowStage.Idle, now, reason);
        startSent = false;
        monitorVoiceRead = broadcastVoiceRead = false;
        releaseKnownMixed = false;
        mixedSince = 0;
        HeldSoundId = null;
        return Directive(hold: false);
    }

    private void SetRetry(long now, int ms, string reason)
    {
        retryAt = now + ms;
        // 0 means "no wait", so a deadline that works out to exactly 0 is moved to 1.
        if (retryAt == 0) retryAt = 1;
        retrySoundId = HeldSoundId;
        RetryReason = reason;
        retryLabel = "backoff: " + reason;
        logRetryMs = ms;
    }

    /// <summary>断られたときの待ち。続けて断られるたびに倍に延ばす</summary>
    private void SetDeclineRetry(long now, string reason)
    {
        // For example, successive declines give 2000, 4000, 8000, 16000, then 30000 from then on.
        declineBackoffMs = declineBackoffMs == 0 ? 2000 : Math.Min(declineBackoffMs * 2, 30000);
        SetRetry(now, declineBackoffMs, reason);
    }

    /// <summary>
    /// Reports Stage as it is after any transition made in this step.
    /// </summary>
    private BgmFollowDirective Directive(bool hold, bool arm = false, bool addBack = false, bool wantMatch = false) =>
        new(Stage, hold, arm, addBack, wantMatch);
}

/// <summary>受け手の自動再生に使える空席の読み書き。</summary>
internal struct BgmFollowSlotCounter
{
    /// <summary>
    /// Starts as max minus occupied. Take lowers it without a bound, so Available stays false once
    /// it reaches 0 or below.
    /// </summary>
    private int free;

    public BgmFollowSlotCounter(int max, int occupied)
    {
        this.free = max - occupied;
    }

    public readonly bool Available => this.free > 0;

    public void Take()
    {
        this.free--;
    }
}
