/*
 * Runs the receiving side of background-music following for each peer row, once per tick.
 * BuildObservation snapshots everything the watcher needs: the peer's latest state (read under
 * peersLock), the native stamp counters, the native slot this row configured, live follow status,
 * the match verdict and a local WAV read. It also updates per-row caches as it goes.
 * ApplyReceiverDirective then acts on the watcher's verdict: it prepares the held song through
 * lookup, transfer, PCM lease or segment resources, and writes slot orders into desiredScratch or
 * drop requests into dropScratch. Separate helpers publish ready builds, leave-fade gains and card
 * notices, and feed a lazily started background match thread.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows.Input;
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>伴奏追従サービス（SPEC §13.6）。1 対 1 セッションごとの
/// 監視（伴奏の検知と判定）と、相手側での追従再生を司る。</summary>
internal sealed partial class BgmFollowService
{
    /// <summary>
    /// Not a pure read. It also updates per-row caches on e: LastState, the observed channel counts
    /// and their check, the stamp baseline and tick, the current build, the source display name and
    /// the WAV read task.
    /// </summary>
    private BgmFollowObservation BuildObservation(
        RenderEntry e, int idx, AsioManager? asio, NativeAudioCoreBridge? core, long nowMs, bool followEnabled, BgmFollowLocalPath localPath)
    {
        var o = new BgmFollowObservation
        {
            FollowEnabled = followEnabled,
            LocalPath     = localPath,
            PeerSupportsFollow = e.Conn.SupportsBgmFollow,
            HasPeerIndex  = idx >= 0,
            LocalRate     = core?.SampleRate ?? 0,
            StampAgeMs    = -1,
        };
        BgmStateMessage? st = null;
        long recv = 0;
        // The ReferenceEquals check on Conn ignores a state stored under the same key for a
        // different connection object, so a reconnect never shows the old connection's state.
        lock (peersLock)
        {
            if (peerStates.TryGetValue(e.Key, out var p) && ReferenceEquals(p.Conn, e.Conn))
            {
                st = p.State;
                recv = p.ReceivedTick;
            }
        }
        // Kept for EnsureReceiverSong and CurrentBuildForHeldSong, which compare it with the held
        // song. It is null when no matching state exists.
        e.LastState = st;
        if (st != null)
        {
            o.HasState     = true;
            // Age is measured from the local receive tick, not the sender's clock. For example,
            // received at 4200 with now at 5000 gives 800 ms.
            o.StateAgeMs   = nowMs - recv;
            o.SoundId      = st.SoundId;
            o.Rev          = st.Rev;
            o.AnswersFollowRequests = BgmStateProtocol.AnswersFollowRequests(st);
            o.RemoteRate   = st.SampleRate ?? 0;
            // Plain requires all three exactly neutral: speed 1.0, zero semitones and zero voice
            // amount. Any nonzero value, however small, clears it.
            o.Plain        = st.Speed == 1.0 && st.KeySemitones == 0 && st.VcAmount == 0f;
            o.BuildMode    = st.BuildRev.HasValue;
            if (o.BuildMode)
            {
                UpdateCurrentBuild(e, st);
                o.BuildSupported = e.CurrentBuildKnown;
                o.BuildReason = e.CurrentBuildKnown ? null : e.CurrentBuildReason;
                o.BuildLabel = e.CurrentBuildKnown ? e.CurrentBuildLabel : null;
                // This uses e.BuildMode, the row's own mode set in EnsureReceiverSong, not
                // o.BuildMode from the message. A segment failure is therefore shown only once the
                // row has actually switched to building.
                o.SegmentFailure = e.BuildMode ? e.SegmentFailure : null;
            }
            o.SongChannels    = st.SongChannels ?? 0;
            o.ProgramChannels = st.ProgramChannels ?? 0;
            o.SendChannels    = st.SendChannels ?? 0;
            // The channel map check runs only when one of the three counts changes, and its result
            // is cached in ObsChannelsOk. Missing counts count as 0.
            if (o.SongChannels != e.ObsSong || o.ProgramChannels != e.ObsProgram || o.SendChannels != e.ObsSend)
            {
                e.ObsSong = o.SongChannels;
                e.ObsProgram = o.ProgramChannels;
                e.ObsSend = o.SendChannels;
                e.ObsChannelsOk = BgmFollowChannelMap.TryBuild(
                    o.SongChannels, o.ProgramChannels, o.SendChannels, out _, out _);
            }
            o.ChannelsSupported = e.ObsChannelsOk;
        }

        // 打刻の受信数が進んだ時だけ、最新の打刻を映す。
        if (asio != null && idx >= 0 && asio.TryGetNativePeerBgmStamp(idx, out var stamp))
        {
            // The first successful read only records a baseline. A frame is reported only when the
            // received count moves on a later tick, so an existing count is not mistaken for a
            // fresh stamp.
            if (e.LastStampsReceived < 0)
            {
                e.LastStampsReceived = stamp.StampsReceived;
            }
            else if (stamp.StampsReceived != e.LastStampsReceived)
            {
                e.LastStampsReceived = stamp.StampsReceived;
                e.LastStampTick = nowMs;
                if (stamp.LatestFound != 0 && stamp.LatestRunCount > 0)
                {
                    o.FrameSeen      = true;
                    // Bit 0 of the packed flags is read as the voice-only marker. The other fields
                    // are copied only when a latest run exists.
                    o.FrameVoiceOnly = (stamp.LatestPflags & 1u) != 0;
                    o.FrameHasRun    = true;
                    o.FrameSegStart  = stamp.LatestSegStart;
                    o.FrameRev       = (byte)stamp.LatestRev;
                    o.FrameOffset    = stamp.LatestOffset;
                }
            }
        }
        // LastStampTick 0 means no stamp has arrived since the baseline. For example, a count that
        // moved at 3000 with now at 3400 gives age 400; otherwise the age is -1.
        o.StampsSeen   = e.LastStampTick != 0;
        o.StampAgeMs   = e.LastStampTick != 0 ? nowMs - e.LastStampTick : -1;
        o.Prepare      = e.Prepare;
        o.PrepareUnableReason = e.PrepareUnableReason;
        o.PrepareError = e.PrepareError;

        // 立ち会いの表示は、音声核へ流し込んだ最新の設定から導く（SPEC §13.6.9）。
        if (core != null &&
            ReferenceEquals(core, renderCore) &&
            idx >= 0 &&
            e.ConfiguredIndex == idx &&
            configured.TryGetValue(idx, out var cfg) &&
            (e.BuildMode ? (cfg.Flags & 4u) != 0u
                         : cfg.PcmId != 0 && cfg.PcmId == e.PcmId))
        {
            o.ArmConfigured    = (cfg.Flags & 1u) != 0;
            // Bit 1 means armed and bit 2 means add-back. Add-back is reported only together with
            // arm.
            o.AddBackConfigured = o.ArmConfigured && (cfg.Flags & 2u) != 0;
        }
        // A configure failure stays visible for 1000 ms after it happened, the same window
        // ApplyReceiverDirective waits before retrying.
        if (e.ConfigureFailTick != 0 && nowMs - e.ConfigureFailTick < 1000)
        {
            o.ConfigureFailed = true;
            o.ConfigureOutOfMemory = e.ConfigureFailReason == "out-of-memory";
        }

        // 鳴っている最中の瓶の状態。立ち会いの行でだけ読む。
        var vr = e.Receiver.Stage;
        // core! cannot be null here, because ArmConfigured is set only inside the block above that
        // requires core != null.
        if (o.ArmConfigured &&
            (vr == BgmFollowStage.Requesting || vr == BgmFollowStage.Following || vr == BgmFollowStage.Releasing) &&
            core!.TryReadFollowStatus(idx, out var fst))
        {
            o.MonitorVoiceOnly    = fst.Monitor.LastVoiceOnly != 0;
            o.BroadcastVoiceOnly  = fst.Broadcast.LastVoiceOnly != 0;
            o.MonitorReading      = fst.Monitor.State != 0;
            o.BroadcastReading    = fst.Broadcast.State != 0;
            o.MonitorState        = fst.Monitor.State;
            o.MonitorForeignFrames = fst.Monitor.ForeignFrames;
            o.BroadcastForeignFrames = fst.Broadcast.ForeignFrames;
            if (fst.Monitor.E2Valid != 0)
            {
                o.MonitorHasRun = true;
                o.MonitorSegStart = fst.Monitor.SegStart;
                o.MonitorRev = (byte)fst.Monitor.Rev;
                o.MonitorOffset = HeadOffset(fst.Monitor.HeadSongFrame, fst.Monitor.SegStart);
            }
            if (fst.Broadcast.E2Valid != 0)
            {
                o.BroadcastHasRun = true;
                o.BroadcastSegStart = fst.Broadcast.SegStart;
                o.BroadcastRev = (byte)fst.Broadcast.Rev;
                o.BroadcastOffset = HeadOffset(fst.Broadcast.HeadSongFrame, fst.Broadcast.SegStart);
            }
        }
        // 照合の判定の表示（SPEC §13.6.7）。失敗の時は失敗した窓も添える。
        o.Match = tapSchedule.Read(e.Tap);
        if (o.Match == BgmFollowMatchVerdict.Failed)
        {
            o.MatchFailWindow = e.Tap.LastMatch.FailWindow;
        }
        if (o.Match is BgmFollowMatchVerdict.Passed or BgmFollowMatchVerdict.Failed)
        {
            o.MatchStats = e.Tap.LastMatch;
        }
        // 楽曲の出どころの表示名と拡張子。出どころが替わった時だけ名前を引き直す。
        if (!ReferenceEquals(e.Source, e.SourceNameOf))
        {
            e.SourceNameOf = e.Source;
            e.SourceName = e.Source?.DisplayName;
        }
        o.LocalFileName = e.SourceName;
        o.RemoteExt     = st?.Ext;
        var src = e.Source;
        // True only for a non-null source that is not a store entry.
        o.LocalIsFile   = src is { IsStore: false };
        o.LocalExt      = e.Source?.Ext;

        // ローカルの WAV 本体の読み（SPEC §13.6.5）。出どころが替わった時に
        // 読み始め、読み出しが済んだら結果をしまう。
        if (!ReferenceEquals(e.Source, e.SourceWavOf))
        {
            e.SourceWavOf = e.Source;
            var wavable = src is { IsStore: false } &&
                          string.Equals(src.Ext, ".wav", StringComparison.OrdinalIgnoreCase);
            e.SourceWavTask = wavable ? BgmFollowLocalWav.ReadAsync(e.Source!.Path) : null;
            e.SourceWav = wavable ? BgmFollowLocalWav.Pending : default;
        }
        var swt = e.SourceWavTask;
        // A completed task is consumed once. On success its result is kept; a faulted or cancelled
        // task becomes Failed. Clearing SourceWavTask stops the result from being read again on
        // later ticks.
        if (swt is { IsCompleted: true })
        {
            e.SourceWav = swt.IsCompletedSuccessfully
                ? swt.Result
                : new BgmFollowLocalWav(BgmFollowLocalWavState.Failed, default);
            e.SourceWavTask = null;
        }
        o.LocalWav = e.SourceWav;
        return o;
    }

    /// <summary>瓶が報告する曲の中の頭の位置から開始の座を引いた差を整数で返す
    /// （SPEC §13.6.4）。差が正でない時は 0、範囲を超える時は
    /// <see cref="uint.MaxValue"/>。</summary>
    private static uint HeadOffset(double headSongFrame, uint segStart)
    {
        // !(diff > 0) catches negative, zero and NaN in one test. For example, head 48100.7 with
        // start 48000 gives 100 after truncation, and anything at or beyond uint.MaxValue
        // saturates.
        var diff = headSongFrame - segStart;
        if (!(diff > 0)) return 0;
        return diff < uint.MaxValue ? (uint)diff : uint.MaxValue;
    }

    /// <summary>見張りの指示を相手ごとの受信者へ働かせ、瓶の注文
    /// <see cref="desiredScratch"/>／抜く分 <see cref="dropScratch"/> を作る。</summary>
    private void ApplyReceiverDirective(
        RenderEntry e, in BgmFollowDirective d, int idx, NativeAudioCoreBridge? core, long nowMs)
    {
        // Per-tick results are cleared first. ConfiguredIndex -1 means no slot belongs to this
        // row, and SeenCount 0 empties the seen refs until UpdateSegments fills them again.
        var r = e.Receiver;
        e.ConfiguredIndex = -1;
        e.SeenCount = 0;
        e.Phase = BgmFollowReceiver.StageName(r.Stage);
        e.Reason = r.Reason;

        // When the song is not to be held, the row is queued for dropping only if it still holds a
        // sound id, lease or lookup. Nothing is prepared.
        if (!d.HoldSong)
        {
            if (e.SoundId != null || e.Lease != null || e.Lookup != null) dropScratch.Add(e);
            return;
        }
        // The order matters: EnsureReceiverSong may switch on BuildMode and create Segments, which
        // UpdateSegments then requires.
        EnsureReceiverSong(e, core, nowMs);
        TickNextSong(e, nowMs);
        if (e.BuildMode && e.Segments != null)
        {
            UpdateSegments(e, idx, core, nowMs);
        }
        // A slot is ordered only when armed, with a core, a valid peer index and fully prepared
        // material.
        if (!d.Arm || core == null || idx < 0 || e.Prepare != BgmFollowPrepareState.Ready) return;
        // This holds back reconfiguring for 1000 ms after a configure failure, so a failing slot
        // is not retried on every tick.
        if (e.ConfigureFailTick != 0 && nowMs - e.ConfigureFailTick < 1000) return;
        // Bit 1 arms the slot and bit 2 adds add-back. Build rows add bit 4 and pass PcmId 0, and
        // BuildObservation matches on that bit instead of the id. For example, an add-back build
        // row gets 1|2|4 = 7.
        var flags = (uint)(1 | (d.AddBack ? 2 : 0));
        var separate = SeparateConfigFor(e, d.AddBack, core);
        if (e.BuildMode)
        {
            desiredScratch[idx] = (new RenderSlot(flags | 4u,
                0u, e.SongTag, e.Plan, separate), e);
            return;
        }
        desiredScratch[idx] = (new RenderSlot(flags, e.PcmId, e.SongTag, e.Plan, separate), e);
    }

    /// <summary>照合済みの版を、現行候補の本体へ渡す。版 ID と区間が同じ時は触らない。</summary>
    private void UpdateCurrentBuild(RenderEntry e, BgmStateMessage st)
    {
        // Missing rev or start default to 0. The cache is keyed only on (rev, start), so other
        // changes to the message under the same pair are not re-evaluated.
        var rev = st.BuildRev ?? 0u;
        var seg = st.SegStart ?? 0L;
        if (rev == e.CurrentBuildRev && seg == e.CurrentBuildSegStart) return;
        e.CurrentBuildRev = rev;
        e.CurrentBuildSegStart = seg;
        // The reason is kept only when the build is unknown, and the label only when it is known.
        e.CurrentBuildKnown = BgmFollowBuildHistory.TryCurrent(st, st.SongChannels ?? 0, out var build, out var reason, out var unsupported);
        e.CurrentBuild = build;
        e.CurrentBuildUnsupported = unsupported;
        e.CurrentBuildReason = e.CurrentBuildKnown ? null : reason;
        e.CurrentBuildLabel = e.CurrentBuildKnown ? build.MatchLabel() : null;
    }

    /// <summary>受信側の楽曲から平坦 PCM と浮動小数の二解像度の材料を用意し、
    /// 準備の状態を決める。</summary>
    private void EnsureSegmentResources(RenderEntry e, NativeAudioCoreBridge core)
    {
        // Without a segment-capable PCM target, build mode cannot be prepared and the state falls
        // back to None.
        if (pcmStore.Target is not IBgmFollowSegmentTarget segTarget)
        {
            e.Prepare = BgmFollowPrepareState.None;
            return;
        }
        var source = e.Source;
        var rate = core.SampleRate;
        // The segment set is rebuilt when the target, PCM kind, rate or song channel count
        // differs. The stream factory captures source and rate at this moment, so a later source
        // change needs a rebuild too.
        if (e.Segments == null || !ReferenceEquals(e.Segments.Target, segTarget) ||
            e.Segments.Kind != e.Plan.PcmKind || e.Segments.SampleRate != rate ||
            e.Segments.SongChannels != e.Plan.SongChannels)
        {
            e.Segments?.Clear();
            e.Segments = new BgmFollowSegmentSet(segTarget, rate, e.Plan.PcmKind, e.Plan.SongChannels);
            e.SegmentSourceSet = false;
            e.Segments.SetStreamSource(() => new BgmFollowStreamSource(
                BgmFollowDecoder.Open(source, rate, SongTransferService.StoreIfCreated)));
        }
        // A plain current build needs the flat PCM. A non-plain build needs output, plus
        // read-backs unless its Input is 2. The lease is also kept when the segment set itself
        // asks for plain PCM.
        var segBuild = CurrentBuildForHeldSong(e);
        var needsPlain = segBuild && e.CurrentBuild.IsPlain;
        var needsOutput = segBuild && !e.CurrentBuild.IsPlain;
        var needsReadBacks = needsOutput && e.CurrentBuild.Input != 2;
        var alsoNeedsOutput = needsPlain || e.Segments.NeedsPlain;
        var plainFailed = false;
        var plainReady = false;
        if (alsoNeedsOutput)
        {
            // The same lease renewal rule as the non-build path: release and reacquire when the
            // kind, rate or store currency no longer matches.
            if (e.Lease != null &&
                (e.Lease.Key.Kind != e.Plan.PcmKind ||
                 e.Lease.Key.SampleRate != core.SampleRate ||
                 !pcmStore.IsCurrent(e.Lease)))
            {
                pcmStore.Release(e.Lease);
                e.Lease = null;
            }
            if (e.Lease == null)
            {
                e.Lease = pcmStore.Acquire(new BgmFollowPcmKey(e.SoundIdHex!, core.SampleRate, e.Plan.PcmKind),
                    source, e.Plan.SongChannels);
                e.PcmRequests++;
            }
            if (e.Lease != null)
            {
                pcmStore.TryGetState(e.Lease, out var state, out var id, out var err);
                if (state == BgmFollowPcmState.Ready)
                {
                    // When ready, the flat PCM id goes both to the row and to the segment set.
                    plainReady = true;
                    e.PcmId = id;
                    e.Segments.SetPlainPcm(id);
                }
                else if (state == BgmFollowPcmState.Failed)
                {
                    // This failure decides Prepare only when needsPlain is true. A lease held only
                    // because the segment set asks for plain PCM fails without failing
                    // preparation.
                    plainFailed = true;
                    e.PrepareUnableReason = (byte)BgmFollowPcmErrors.UnableReason(err);
                    e.PrepareError = BgmFollowPcmErrors.Name(err);
                }
            }
        }
        var floatReady = false;
        var floatFailed = false;
        // The float cache is reacquired when missing, at another rate, or for a source that is not
        // Equals. Detaching the segment source forces SetSource to run again with the new cache's
        // opener.
        if (e.FloatCache == null || e.FloatCache.SampleRate != rate ||
            !Equals(e.FloatCache.Source, source))
        {
            floatCaches.Release(e.FloatCache);
            e.FloatCache = floatCaches.Acquire(source, rate);
            e.SegmentSourceSet = false;
            e.Segments.SetSource(null);
        }
        // Once an opener is attached, later ticks skip calling Opener again.
        if (e.SegmentSourceSet)
        {
            floatReady = true;
        }
        else
        {
            var opener = e.FloatCache.Opener();
            if (opener != null)
            {
                floatReady = true;
                e.Segments.SetSource(opener);
                e.SegmentSourceSet = true;
            }
            else if (e.FloatCache.Failed)
            {
                floatFailed = true;
                if (needsReadBacks)
                {
                    // Reason 64 and a source-prefixed error are recorded only when read-backs are
                    // actually needed for the current build.
                    e.PrepareUnableReason = 64;
                    e.PrepareError = $"source-{e.FloatCache.Error ?? "failed"}";
                }
            }
        }
        // A needed piece that failed makes the state Failed. Once Ready, the state stays Ready
        // unless a failure occurs. Otherwise it becomes Ready only when nothing needed is pending
        // and some build work is needed. With no current build for the held song, both needs are
        // false and the result is Loading.
        if ((needsPlain && plainFailed) || (needsReadBacks && floatFailed))
        {
            e.Prepare = BgmFollowPrepareState.Failed;
        }
        else if (e.Prepare != BgmFollowPrepareState.Ready)
        {
            if (!((needsPlain && !plainReady) || (needsReadBacks && !floatReady)))
            {
                e.Prepare = needsPlain || needsOutput ? BgmFollowPrepareState.Ready
                                            : BgmFollowPrepareState.Loading;
            }
            else
            {
                e.Prepare = BgmFollowPrepareState.Loading;
            }
        }
    }

    /// <summary>保たれた候補記録と、今ここで読める現在の位置から
    /// 区間の表を作る（SPEC §13.6.4.1）。</summary>
    private void UpdateSegments(
        RenderEntry e, int idx, NativeAudioCoreBridge? core, long nowMs)
    {
        var s = e.Segments!;
        var songCh = e.Plan.SongChannels;
        // At most three references fit: monitor, broadcast and latest stamp.
        Span<(uint Start, byte Rev, long Offs)> refs = stackalloc (uint, byte, long)[3];
        var rn = 0;
        if (core != null && idx >= 0)
        {
            if (core.TryReadFollowStatus(idx, out var fst))
            {
                // These offsets are head minus start truncated to long and may be negative, unlike
                // HeadOffset, which clamps at 0.
                if (fst.Monitor.State != 0 && fst.Monitor.E2Valid != 0)
                    refs[rn++] = (fst.Monitor.SegStart, (byte)fst.Monitor.Rev,
                        (long)(fst.Monitor.HeadSongFrame - fst.Monitor.SegStart));
                if (fst.Broadcast.State != 0 && fst.Broadcast.E2Valid != 0)
                    refs[rn++] = (fst.Broadcast.SegStart, (byte)fst.Broadcast.Rev,
                        (long)(fst.Broadcast.HeadSongFrame - fst.Broadcast.SegStart));
            }
            var asioS = AsioManager.InstanceOrNull;
            // The peer's latest stamp counts only if its song tag matches the held song's tag, so
            // stamps from another song are ignored.
            if (asioS != null &&
                asioS.TryGetNativePeerBgmStamp(idx, out var lst) &&
                lst.LatestFound != 0 && lst.LatestRunCount > 0 &&
                lst.LatestSongTag == e.SongTag)
            {
                refs[rn++] = (lst.LatestSegStart, (byte)lst.LatestRev, (long)lst.LatestOffset);
            }
        }
        string? unknown;
        string? fatTake;
        // Tick runs under peersLock because the resolver reads the peer's history from peerStates.
        // It uses null history when the stored entry belongs to another connection.
        lock (peersLock)
        {
            var hist = peerStates.TryGetValue(e.Key, out var p) && ReferenceEquals(p.Conn, e.Conn)
                ? p.History : null;
            var resolver = new HistoryResolver(hist, songCh);
            fatTake = s.Tick(CurrentBuildForHeldSong(e), e.CurrentBuild, refs[..rn], ref resolver, nowMs, out unknown);
        }
        e.SegmentLastUnknown = unknown;
        e.SegmentFailure = fatTake;
        e.SegTableCount = s.FillTable(e.SegTable);
        // The references copied here are what UpdateReadyBuilds passes on as already seen.
        for (var i = 0; i < rn; i++) e.Seen[i] = refs[i];
        e.SeenCount = rn;
    }

    /// <summary>用意できた版を要求元へ知らせる（SPEC §13.6.9）。</summary>
    private void UpdateReadyBuilds(
        RenderEntry e, NativeAudioCoreBridge? core, long nowMs)
    {
        var r = e.Receiver;
        var composed = e.BuildMode;
        NativeAudioCoreInterop.SsAudioFollowSegment[]? configSegs = null;
        var hasConfigured = composed && core != null && e.ConfiguredIndex >= 0 &&
            configuredSegments.TryGetValue(e.ConfiguredIndex, out configSegs);
        // The tolerance is half a second of frames at the local rate. For example, 48000 Hz gives
        // 24000 frames; without a core it is 0.
        var offsetTolerance = core == null ? 0L : core.SampleRate * 500L / 1000;
        Span<byte> readyIds = stackalloc byte[60];
        var hold = core == null ? 0L : ReadyHoldMsFor(e, core.SampleRate);
        // Configured segments are considered only in build mode with a configured index. At most
        // 60 ready ids fit in the buffer.
        var readyLen = BgmFollowSegmentSet.ComposeReady(e.Segments, composed,
            hasConfigured, configSegs, e.Seen.AsSpan(0, e.SeenCount),
            offsetTolerance, e.ReadyHold, nowMs, hold, readyIds);
        lock (requestersLock)
        {
            // The requester is shared with other code paths that lock requestersLock, so its ready
            // list changes only under that lock.
            r.Requester.SetReadyBuilds(composed, readyIds[..readyLen], nowMs);
        }
    }

    /// <summary>
    /// True only when the current build is known and the last state describes the song this row
    /// holds.
    /// </summary>
    private static bool CurrentBuildForHeldSong(RenderEntry e)
        => e.CurrentBuildKnown && e.LastState != null &&
           SongIdentity.IdEquals(e.LastState.SoundId, e.SoundId);

    /// <summary>受信者の持つ楽曲の取得と準備（SPEC §13.6.4.1）。楽曲の出どころを
    /// 探し、無ければ転送を頼み、見つかれば再生の材料を用意する。</summary>
    private void EnsureReceiverSong(RenderEntry e, NativeAudioCoreBridge? core, long nowMs)
    {
        var r = e.Receiver;
        // On a song change, the old preparation is dropped before the id, hex form and tag move to
        // the new song. HeldState is reused only if the last state is already for the new song.
        if (!SongIdentity.IdEquals(e.SoundId, r.HeldSoundId))
        {
            if (e.SoundId != null)
            {
                e.SongChanges++;
                DropSong(e);            // 持っている曲の準備を畳む
            }
            e.SoundId = r.HeldSoundId;
            e.SoundIdHex = r.HeldSoundId == null ? null : SongIdentity.ToHex(r.HeldSoundId);
            e.SongTag = BgmStampFormat.SongTagFromSoundId(r.HeldSoundId);
            e.HeldState = e.LastState != null && SongIdentity.IdEquals(e.LastState.SoundId, r.HeldSoundId)
                ? e.LastState : null;
        }
        // No held song or no core means nothing can be prepared.
        if (e.SoundId == null || core == null)
        {
            e.Prepare = BgmFollowPrepareState.None;
            return;
        }
        // This path only ever switches BuildMode on: once the held song's state carries a build
        // revision.
        if (!e.BuildMode && e.LastState is { BuildRev: { } } &&
            SongIdentity.IdEquals(e.LastState.SoundId, r.HeldSoundId))
        {
            e.BuildMode = true;
        }
        // 相手と自分の標本化周波数。
        e.RemoteRate = r.HeldRate;
        e.LocalRate = core.SampleRate;
        // The channel plan is rebuilt only when the held counts change. A plan error makes
        // preparation fail with reason 66.
        if (r.HeldSongChannels != e.PlanSong || r.HeldProgramChannels != e.PlanProgram || r.HeldSendChannels != e.PlanSend)
        {
            e.PlanSong = r.HeldSongChannels;
            e.PlanProgram = r.HeldProgramChannels;
            e.PlanSend = r.HeldSendChannels;
            e.PlanError = BgmFollowChannelMap.TryBuild(e.PlanSong, e.PlanProgram, e.PlanSend, out var p, out var planErr) ? null : planErr;
            e.Plan = p;
        }
        if (e.PlanError != null)
        {
            SetPrepareFailed(e, 66, "format-mismatch");
            return;
        }
        // 持っている曲と同じ曲の最新の状態があれば、探しの手掛かりとして使う。
        if (e.HeldState == null && e.LastState != null &&
            SongIdentity.IdEquals(e.LastState.SoundId, r.HeldSoundId))
        {
            e.HeldState = e.LastState;
        }
        // Order of fallbacks: a stored song, then a running transfer, then a lookup keyed on
        // HeldState, then a transfer request. LookupRetryTick is a future deadline, so nowMs -
        // tick < 0 means still waiting.
        if (e.Source == null && !TryUseStoredSong(e))
        {
            if (TryTransferProgress(e)) return;          // 転送中 — 探しを始めない
            if (e.Lookup == null)
            {
                if (e.HeldState == null || (e.LookupRetryTick != 0 && nowMs - e.LookupRetryTick < 0))
                {
                    e.Prepare = BgmFollowPrepareState.Searching;
                    return;
                }
                StartRenderLookup(e, e.HeldState);
            }
            if (e.Lookup == null || !e.Lookup.IsCompleted)
            {
                e.Prepare = BgmFollowPrepareState.Searching;
                return;
            }
            var lr = e.Lookup.Result;
            if (lr.Path == null)
            {
                if (lr.Error == "cancelled")
                {
                    // 取消された探しは結果として記憶せず、後で探し直す。
                    e.LookupCts?.Cancel();
                    e.LookupCts = null;
                    e.Lookup = null;
                    // A cancelled lookup is retried 1000 ms later instead of being treated as not
                    // found.
                    e.LookupRetryTick = nowMs + 1000;
                    e.Prepare = BgmFollowPrepareState.Searching;
                    return;
                }
                if (TryAskTransfer(e, nowMs))
                {
                    e.Prepare = BgmFollowPrepareState.Receiving;
                    return;
                }
                e.Prepare = BgmFollowPrepareState.NotFound;
                // A verify failure overrides the lookup's own error. Otherwise the lookup error is
                // used, or not-found if it has none.
                e.PrepareError = e.AskBlocker == FollowAskBlocker.VerifyFailed
                    ? "verify-failed" : lr.Error ?? "not-found";
                e.WaitNote.NoteNotAsked(e.PrepareError, FollowTransferPolicy.AskBlockerName(e.AskBlocker));
                return;
            }
            // Only reached when the lookup returned a path.
            e.Source = SongSourceRef.FromFile(lr.Path!, null);
        }
        if (e.BuildMode)
        {
            EnsureSegmentResources(e, core);
            return;
        }
        if (e.Lease != null &&
            (e.Lease.Key.Kind != e.Plan.PcmKind ||
             e.Lease.Key.SampleRate != core.SampleRate ||
             !pcmStore.IsCurrent(e.Lease)))
        {
            // 本体か標本化周波数が変わった → 古い受け渡しを外して取り直す。
            pcmStore.Release(e.Lease);
            e.Lease = null;
        }
        if (e.Lease == null)
        {
            // A null lease leaves the state None, and acquiring is tried again on the next tick.
            e.Lease = pcmStore.Acquire(new BgmFollowPcmKey(e.SoundIdHex!, core.SampleRate, e.Plan.PcmKind), e.Source, e.Plan.SongChannels);
            e.PcmRequests++;
            if (e.Lease == null)
            {
                e.Prepare = BgmFollowPrepareState.None;
                return;
            }
        }
        pcmStore.TryGetState(e.Lease, out var state, out var id, out var err);
        switch (state)
        {
            case BgmFollowPcmState.Loading:
                e.Prepare = BgmFollowPrepareState.Loading;
                return;
            case BgmFollowPcmState.Failed:
                SetPrepareFailed(e, (byte)BgmFollowPcmErrors.UnableReason(err), BgmFollowPcmErrors.Name(err));
                return;
            // Every state other than Loading and Failed counts as ready, and the store's PCM id is
            // taken.
            default:
                e.Prepare = BgmFollowPrepareState.Ready;
                e.PcmId = id;
                return;
        }
    }

    private static void SetPrepareFailed(RenderEntry e, byte unableReason,
        string error)
    {
        e.Prepare = BgmFollowPrepareState.Failed;
        e.PrepareUnableReason = unableReason;
        e.PrepareError = error;
    }

    /// <summary>照合の枠を返し、要求元の登録を外す。</summary>
    private void UnregisterReceiverRequester(RenderEntry e)
    {
        // A released tap slot wakes the match thread. The requester is removed only if the
        // registered one is this row's, so a newer row under the same key stays registered.
        if (tapSchedule.Release(e.Tap)) tapWake.Set();
        lock (requestersLock)
        {
            if (requesters.TryGetValue(e.Key, out var entry) && ReferenceEquals(entry.Requester, e.Receiver.Requester))
                requesters.Remove(e.Key);
        }
    }

    /// <summary>交代の畳み（SPEC §13.6.8）。行を外し、要求を取消して
    /// 曲の準備も畳む。</summary>
    private void TakeOverReceiverRow(RenderEntry e)
    {
        // The row leaves renders first, so WantsTap and the publish helpers no longer see it while
        // its requester is cancelled and its song dropped.
        renders.Remove(e.Key);
        lock (requestersLock) e.Receiver.Requester.Cancel(Environment.TickCount64);
        UnregisterReceiverRequester(e);
        DropSong(e);              // 曲の準備も畳む
        ForgetSeparate(e, Environment.TickCount64);
    }

    /// <summary>照合を取らせる行を照合の予定へ載せ（SPEC §13.6.8）、
    /// 要求があれば照合スレッドを起こす。</summary>
    private void ScheduleTap(NativeAudioCoreBridge? core, long nowMs)
    {
        // Rows are offered between BeginTick and EndTick. When EndTick returns false, nothing
        // changed and the thread is not woken. The thread is created only once there is a request.
        tapSchedule.BeginTick(core);
        foreach (var e in renders.Values)
        {
            if (WantsTap(e, core)) tapSchedule.Offer(e.Tap, e.PeerIndex);
        }
        if (!tapSchedule.EndTick(nowMs, core?.SampleRate ?? 0)) return;
        if (tapSchedule.Request != null) EnsureTapThread();
        tapWake.Set();
    }

    /// <summary>照合を取らせる行（SPEC §13.6.7・§13.6.8）。Matching の段で
    /// 照合を求められ、配置と瓶の設定がこの行のものである時だけ。</summary>
    private bool WantsTap(RenderEntry e, NativeAudioCoreBridge? core)
    {
        // Both the row registered under the key and the configured slot must belong to this row,
        // with bit 1 armed. A stale row object therefore never takes a match.
        if (core == null || e.Receiver == null ||
            e.Receiver.Stage != BgmFollowStage.Matching || !e.LastDirective.WantMatch) return false;
        // 配置と瓶の枠がこの行であることを確かめる。
        if (e.PeerIndex < 0 || !renders.TryGetValue(e.Key, out var cur) || !ReferenceEquals(cur, e)) return false;
        return configured.TryGetValue(e.PeerIndex, out var slot) &&
               (slot.Flags & 1u) != 0;
    }

    /// <summary>照合スレッドを一度だけ立てる（SPEC §13.6.8）。</summary>
    private void EnsureTapThread()
    {
        // Repeated calls reuse the thread. It runs in the background so it does not keep the
        // process alive, and at below-normal priority.
        if (tapThread != null) return;
        tapWorker = new BgmFollowTapWorker<NativeAudioCoreBridge>(
            tapSchedule, core => new CoreTapSource(core));
        var th = new Thread(TapLoop) { IsBackground = true, Name = "BgmFollowMatch", Priority = ThreadPriority.BelowNormal };
        tapThread = th;
        th.Start();
    }

    private void TapLoop()
    {
        // The loop runs forever. Exceptions are logged at a limited rate through
        // ShouldLogRepeated, and the loop continues. The wait uses a short interval while the
        // worker is active and 1000 ms otherwise, and tapWake.Set ends it early.
        var worker = tapWorker!;
        while (true)
        {
            try { worker.Step(Environment.TickCount64); }
            catch (Exception ex)
            {
                if (RabbitHoleClient.ShouldLogRepeated(ref tapErrorCount, out var count))
                    AppLog.Warn("BgmFollow", $"照合のスレッドで例外 (#{count})", ex);
            }
            tapWake.WaitOne(worker.Active ? TapReadIntervalMs : 1000);
        }
    }

    /// <summary>相手の添え字ごとの退出フェードのゲインの読み口。
    /// 範囲外か値が正でない時は false。</summary>
    internal static bool TryGetLeaveFadeGain(int peerIndex, out float gain)
    {
        // The unsigned cast rejects negatives and out-of-range indexes in one compare; -1 becomes
        // a huge value and returns false. The read pairs with the Volatile.Write in
        // PublishLeaveFadeGains.
        gain = 0f;
        if ((uint)peerIndex >= (uint)leaveFadeGains.Length) return false;
        gain = Volatile.Read(ref leaveFadeGains[peerIndex]);
        return gain > 0f;
    }

    /// <summary>退出フェードの印が立った瓶ごとに、その相手の再生音量を
    /// ゲインとして公開する。</summary>
    private void PublishLeaveFadeGains()
    {
        // Sixteen slots are built; rows with configured indexes outside 0..15 are skipped. Only
        // add-back slots (bit 2) get a gain. Muted streams, missing streams and non-positive or
        // non-finite volumes stay 0.
        Span<float> gains = stackalloc float[16];
        gains.Clear();
        var playback = SessionManager.InstanceOrNull?.PlaybackAudioMixer;
        foreach (var e in renders.Values)
        {
            var ci = e.ConfiguredIndex;
            if ((uint)ci >= (uint)gains.Length) continue;
            if (configured.TryGetValue(ci, out var cfg) && (cfg.Flags & 2u) != 0)
            {
                var stream = playback?.GetStream(e.Conn.UserName);
                var raw = stream != null && !stream.IsMuted ? stream.Volume : 0f;
                if (raw > 0f && float.IsFinite(raw)) gains[ci] = raw;
            }
        }
        var any = false;
        for (var i = 0; i < gains.Length; i++)
        {
            if (gains[i] > 0f) any = true;
            // Only slots whose value changed are written. leaveFadeAny lets ClearLeaveFadeGains
            // skip work when everything is already 0.
            if (Volatile.Read(ref leaveFadeGains[i]) != gains[i]) Volatile.Write(ref leaveFadeGains[i], gains[i]);
        }
        leaveFadeAny = any;
    }

    private void ClearLeaveFadeGains()
    {
        // Skipped when nothing was published, since every slot is then already 0.
        if (!leaveFadeAny) return;
        for (var i = 0; i < leaveFadeGains.Length; i++) Volatile.Write(ref leaveFadeGains[i], 0f);
        leaveFadeAny = false;
    }

    /// <summary>カードの通知を載せる相手を組む（SPEC §13.6.9）。
    /// UI から読まれるので lock で包む。</summary>
    private void PublishCardNotices()
    {
        lock (cardNoticeLock)
        {
            // The list is rebuilt from scratch under the same lock the UI reads with, so a reader
            // never sees a half-built list.
            if (cardNoticeConns.Count > 0) cardNoticeConns.Clear();
            foreach (var e in renders.Values)
            {
                if (e.Receiver == null || !e.CardNotice.Shown) continue;
                cardNoticeConns.Add(e.Conn);
            }
        }
    }

    private void ClearCardNotices()
    {
        lock (cardNoticeLock)
        {
            if (cardNoticeConns.Count > 0) cardNoticeConns.Clear();
        }
    }
}
