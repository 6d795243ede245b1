/*
 * Runs the per-member BGM follow render path and reports its status. On each tick, TickRender
 * holds renderLock while it matches the render rows against the current connection snapshot and
 * advances each row. Receiver rows go through TickReceiverRow and debug rows through UpdateRender.
 * Rows that finished are removed, and only the slot configurations, segment tables and click
 * stages that changed are sent to the native audio core. UpdateRender takes a row through several
 * state checks, a song lookup on a background task and a PCM lease, then records the slot it wants
 * in desiredScratch, keyed by peer index. ApplyRenderConfigs diffs desiredScratch against
 * configured, and a change of native core instance discards all configured state and leases.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PribeZa.NativeBridge;

namespace PribeZa;

// 他メンバーの BGM に追従する受信経路.
internal sealed partial class BgmFollowService
{
    /// <summary>
    /// Returns true only when the service singleton already exists and the connection is in
    /// cardNoticeConns. Checking IsValueCreated first means a status query never creates the
    /// service as a side effect.
    /// </summary>
    internal static bool IsPlayingLocalCopy(ConnectionInfo conn)
    {
        if (!lazy.IsValueCreated)
        {
            return false;
        }

        BgmFollowService s = lazy.Value;
        lock (s.cardNoticeLock)
        {
            return s.cardNoticeConns.Count > 0 && s.cardNoticeConns.Contains(conn);
        }
    }

    // 受信行の状態表示 (行なし: null).
    internal BgmFollowService.ReceiverInfo GetReceiverInfo(ConnectionInfo conn)
    {
        // Returns null when there is no row for the key, when the row belongs to another
        // ConnectionInfo instance stored under the same key, or when the row is a debug row
        // without a receiver.
        string key = ConnectionKey(conn);
        // All ages in the snapshot are computed from this single timestamp, so they are consistent
        // with one another.
        long now = Environment.TickCount64;
        lock (renderLock)
        {
            if (!renders.TryGetValue(key, out RenderEntry e) || !ReferenceEquals(e.Conn, conn) || e.Receiver == null)
            {
                return null;
            }

            BgmFollowReceiver r = e.Receiver;
            // The snapshot is built from the receiver and the row. SongTag is 0 when no sound is
            // held. LastMatchFailAgeMs is 0 when there was no failure or its At is 0. ReleaseAgeMs
            // is filled only in the Releasing stage. RetryReason is reported only while retry time
            // remains.
            BgmFollowService.ReceiverInfo info = new BgmFollowService.ReceiverInfo
            {
                Stage = r.Stage,
                Reason = r.Reason,
                StageAgeMs = now - r.StageSince,
                SoundId = r.HeldSoundId,
                SongTag = r.HeldSoundId == null ? 0u : BgmStampFormat.SongTagFromSoundId(r.HeldSoundId),
                FileName = e.Source?.DisplayName,
                Prepare = e.Prepare,
                PrepareError = e.PrepareError,
                PeerIndex = e.PeerIndex,
                WantMatch = e.LastDirective.WantMatch,
                HasTap = ReferenceEquals(tapSchedule.Holder, e.Tap),
                MatchSkipped = r.MatchSkipped,
                MatchSkipReason = r.MatchSkipReason,
                SameSourceJudged = r.SameSourceJudged,
                SameSourceBlock = r.SameSourceBlock,
                LocalWav = e.SourceWav,
                SameSourceSkips = r.SameSourceSkips,
                MatchAttempt = e.Tap.LastMatchAttempt,
                Match = e.Tap.LastMatch,
                MatchTapReads = e.Tap.UsedFrames,
                MatchTapDiscarded = e.Tap.DiscardedFrames,
                PassedMatches = r.PassedMatchCount,
                LastMatchFail = r.LastMatchFail ?? default,
                LastMatchFailAgeMs = r.LastMatchFail is { At: not 0 } fail ? now - fail.At : 0,
                ReleaseAddBack = r.ReleaseAddBack,
                ReleaseAgeMs = r.Stage == BgmFollowStage.Releasing ? now - r.ReleaseSince : 0,
                LastReleaseReason = r.LastReleaseReason,
                LastReleaseOutcome = r.LastReleaseOutcome,
                RetryReason = r.RetryRemainingMs(now) > 0 ? r.RetryReason : null,
                RetryRemainingMs = r.RetryRemainingMs(now),
                Pcm = e.Lease == null ? (BgmFollowPcmInfo?)null : pcmStore.Describe(e.Lease),
                Prepares = r.Prepares,
                Matches = r.Matches,
                MatchPasses = r.MatchPasses,
                MatchFails = r.MatchFails,
                MatchSkips = r.MatchSkips,
                Requests = r.Requests,
                Follows = r.Follows,
                Releases = r.Releases,
                Unables = r.Unables,
                AgeMs = now - e.EnabledTick,
            };
            // Configured flags are reported only while the row's index is still present in the
            // configured map that ApplyRenderConfigs keeps.
            if (e.ConfiguredIndex >= 0 && configured.TryGetValue(e.ConfiguredIndex, out RenderSlot s))
            {
                info.Configured = true;
                info.ConfiguredFlags = s.Flags;
            }

            info.BuildMode = e.BuildMode;
            // Exactly one of Build and BuildReason is set, depending on whether the current build
            // is known.
            info.Build = e.CurrentBuildKnown ? e.CurrentBuild.Describe() : null;
            info.BuildReason = e.CurrentBuildKnown ? null : e.CurrentBuildReason;
            // The segment source has four states: null when there is no float cache, then "ready",
            // "failed: " followed by the cache error, or "loading".
            info.SegmentSource = e.FloatCache == null
                ? null
                : (e.FloatCache.Ready ? "ready" : e.FloatCache.Failed ? "failed: " + e.FloatCache.Error : "loading");
            info.SegmentLastUnknown = e.SegmentLastUnknown;
            info.SegmentFailure = e.SegmentFailure;
            info.Segments = e.Segments?.Snapshot(now);
            info.SegmentCounters = e.Segments?.GetCounters();
            info.SegmentTableCount = e.SegTableCount;
            // requestersLock is taken here while renderLock is already held.
            lock (requestersLock)
            {
                info.ReadyBuilds = r.Requester.ReadyBuilds;
            }

            // The transfer for the held audio id is preferred. If there is none, the view falls
            // back to any transfer known for this peer key.
            if (TryHeldAudioId(e, out SongId256 held) && transfers.TryView(e.Key, in held, out FollowTransferView tfv))
            {
                info.Transfer = tfv;
            }
            else if (transfers.TryViewForPeer(e.Key, out FollowTransferView tfv2))
            {
                info.Transfer = tfv2;
            }
            info.AskBlocker = e.AskBlockerKnown ? FollowTransferPolicy.AskBlockerName(e.AskBlocker) : null;
            FollowNextSong n = e.Next;
            // Phase and audio id are shown only when a next song is wanted or a phase is active.
            // The counters below are reported in every case.
            if (n.Wanted || n.Phase != FollowNextSongPhase.None)
            {
                info.NextPhase = FollowNextSong.PhaseName(n.Phase);
                info.NextAudio8 = n.Audio.IsZero ? null : n.Audio.ShortHex(8);
            }
            info.NextRestarts = n.Restarts;
            info.NextLookups = n.Lookups;
            long retryRemaining = r.RetryRemainingMs(now);
            // Wait details are shown only when the stored WaitNote still matches the receiver's
            // current retry reason and remaining time, so a note from an earlier wait is not
            // reported.
            if (e.WaitNote.Matches(r.RetryReason, retryRemaining))
            {
                info.HasWait = true;
                info.WaitReason = r.RetryReason;
                info.WaitRemainingMs = retryRemaining;
                info.WaitAskBlocker = e.WaitNote.AskBlocker;
                info.WaitError = e.WaitNote.Error;
                info.WaitClearsOnOfferRise = BgmFollowOfferWatch.ClearsOnOfferRise(r.RetryReason);
                info.WaitClearsOnReceiveOn = BgmFollowOfferWatch.ClearsOnReceiveOn(r.RetryReason);
            }
            info.CardNotice = e.CardNotice.Shown;
            info.CardNoticePlaying = e.CardNoticePlaying;
            info.CardNoticeAddBack = e.CardNoticeAddBack;
            info.CardNoticeMonitorState = e.CardNoticeMonitorState;
            info.CardNoticeMonitorVoiceOnly = e.CardNoticeMonitorVoiceOnly;
            info.CardNoticeFalseForMs = e.CardNotice.FalseForMs(now);
            return info;
        }
    }

    /// <summary>
    /// Counts the rows that have a receiver and how many of them are active. It also finds the row
    /// whose tap matches the current tap-claim holder. The literal 2 is the same row cap used by
    /// BgmFollowSlotCounter and DebugRender.
    /// </summary>
    internal BgmFollowService.ReceiverSummary GetReceiverSummary()
    {
        lock (renderLock)
        {
            int rows = 0, active = 0;
            BgmFollowTapClaim holder = tapSchedule.Holder;
            RenderEntry holderEntry = null;
            foreach (RenderEntry e in renders.Values)
            {
                if (holder != null && ReferenceEquals(e.Tap, holder))
                {
                    holderEntry = e;
                }
                if (e.Receiver != null)
                {
                    rows++;
                    if (BgmFollowReceiver.IsActive(e.Receiver.Stage))
                    {
                        active++;
                    }
                }
            }
            // tapWorker is read once into a local, so all three counters come from the same
            // instance even if the field changes.
            BgmFollowTapWorker<NativeAudioCoreBridge> tw = tapWorker;
            return new BgmFollowService.ReceiverSummary(
                lastLocalPath,
                rows,
                active,
                2,
                holderEntry?.Conn.UserName,
                holder?.PeerIndex ?? -1,
                holder?.Attempt ?? 0,
                tw?.Selects ?? 0,
                tw?.UsedFrames ?? 0,
                tw?.DiscardedFrames ?? 0,
                tapThread != null);
        }
    }

    // 送出経路の表示名 (状態表示用).
    internal static string LocalPathName(BgmFollowLocalPath path)
    {
        // Values not listed here fall back to the enum's own name.
        return path switch
        {
            BgmFollowLocalPath.Native => "native",
            BgmFollowLocalPath.NoNativeCore => "no-native-core",
            BgmFollowLocalPath.ManagedMonitor => "managed-monitor",
            BgmFollowLocalPath.ManagedBroadcast => "managed-broadcast",
            BgmFollowLocalPath.VstInput => "vst-input",
            _ => path.ToString(),
        };
    }

    // 準備状態の表示名 (状態表示用).
    internal static string PrepareName(BgmFollowPrepareState s)
    {
        return s switch
        {
            BgmFollowPrepareState.None => "none",
            BgmFollowPrepareState.Searching => "searching",
            BgmFollowPrepareState.NotFound => "not-found",
            BgmFollowPrepareState.Loading => "loading",
            BgmFollowPrepareState.Ready => "ready",
            BgmFollowPrepareState.Failed => "failed",
            BgmFollowPrepareState.Receiving => "receiving",
            _ => s.ToString(),
        };
    }

    // ---- per-member render path -----------------------------------------------

    private void TickRender(RabbitHoleClient client)
    {
        // The setting is read once per tick, so every step of this tick sees the same value.
        bool followEnabled = AppSetting.Instance.bgmFollowSetting.followEnabled;
        long now = Environment.TickCount64;
        ConnectionInfo[] conns = null;
        bool hasRows;
        lock (renderLock)
        {
            // Fast path when there are no rows and no configured slots. With follow disabled the
            // receiver side idles. Otherwise the code tries to create receiver rows and idles if
            // none appear. The snapshot is kept in conns so it is not fetched a second time below.
            if (renders.Count == 0 && configured.Count == 0)
            {
                if (!followEnabled)
                {
                    IdleReceiverSide();
                    return;
                }
                conns = client?.GetConnectionSnapshot();
                EnsureReceiverRows(conns, now);
                if (renders.Count == 0)
                {
                    IdleReceiverSide();
                    return;
                }
            }
            AsioManager asio = AsioManager.InstanceOrNull;
            // The native core is used only while the ASIO native monitor is active. Otherwise core
            // is null, which leaves rows in waiting/no-native-core and makes ApplyRenderConfigs
            // clear its maps.
            NativeAudioCoreBridge core = asio != null && asio.IsNativeMonitorActive ? asio.NativeCore : null;
            // Rebinding happens on any change of instance, including a change to or from null.
            if (!ReferenceEquals(core, renderCore))
            {
                RebindRenderCore(core);
            }
            if (conns == null)
            {
                conns = client?.GetConnectionSnapshot();
            }
            if (followEnabled)
            {
                EnsureReceiverRows(conns, now);
            }
            // These scratch collections are reused on every tick, so they must be emptied before
            // the row loop fills them.
            desiredScratch.Clear();
            removeScratch.Clear();
            dropScratch.Clear();
            // The slot counter starts from the currently occupied rows, under a cap of 2.
            BgmFollowSlotCounter slots = new BgmFollowSlotCounter(2, CountOccupiedRows());
            BgmFollowLocalPath localPath = ReadLocalPath(asio, core);
            lastLocalPath = localPath;
            foreach (RenderEntry e in renders.Values)
            {
                // When the snapshot is null, every row counts as absent.
                bool present = conns != null && Array.IndexOf(conns, e.Conn) >= 0;
                if (e.Receiver != null)
                {
                    // A receiver row whose tick returns false is queued for removal.
                    if (!TickReceiverRow(e, present, client, asio, core, now, followEnabled, localPath, ref slots))
                    {
                        removeScratch.Add(e);
                    }
                }
                else if (!present)
                {
                    // A debug row whose connection is no longer present is removed.
                    removeScratch.Add(e);
                }
                else if (e.Releasing && TryFinishRelease(e, core))
                {
                    // A releasing debug row is removed only once TryFinishRelease reports that the
                    // release may end.
                    removeScratch.Add(e);
                }
                else
                {
                    UpdateRender(e, client, core);
                    // A releasing row that would render shows the phase "releasing" instead.
                    if (e.Releasing && e.Phase == "rendering")
                    {
                        SetPhase(e, "releasing", null);
                    }
                }
            }
            // Removal is deferred to this point because changing renders while enumerating
            // renders.Values would throw.
            foreach (RenderEntry e in removeScratch)
            {
                renders.Remove(e.Key);
                if (e.Receiver != null)
                {
                    UnregisterReceiverRequester(e);
                }
                if (e.PeerGone)
                {
                    transfers.PeerLeft(e.Key);
                }
            }
            // Slots are applied after the removals. Slots owned by removed rows are missing from
            // desiredScratch, so they are unconfigured here.
            ApplyRenderConfigs(core);
            PublishFollowSeparate(core, localPath);
            foreach (RenderEntry e in renders.Values)
            {
                if (e.Receiver != null)
                {
                    UpdateReadyBuilds(e, core, now);
                }
            }
            // Songs of removed rows are dropped after ApplyRenderConfigs, so a slot is
            // unconfigured before its PCM lease is released.
            foreach (RenderEntry e in removeScratch)
            {
                DropSong(e);
            }
            // Rows queued in dropScratch during this tick lose their song at the same point, after
            // slots were applied.
            foreach (RenderEntry e in dropScratch)
            {
                DropSong(e);
            }
            // 送出が確定したデバッグ行は一度だけ送出要求を出す.
            foreach (RenderEntry e in renders.Values)
            {
                // This applies only to debug rows that drive a request, have not started one, add
                // back, are not releasing, and whose configured slot carries bit 2. Setting
                // RequestStarted first makes it fire once; DropSong and re-enabling reset it.
                if (e.Receiver == null && e.DriveRequest && !e.RequestStarted && e.AddBack && !e.Releasing
                    && e.ConfiguredIndex >= 0 && configured.TryGetValue(e.ConfiguredIndex, out RenderSlot slot)
                    && (slot.Flags & 2u) != 0)
                {
                    e.RequestStarted = true;
                    DebugRequest(e.Conn, DebugFollowAction.Start, true, 0, null, out _, out _);
                }
            }
            ScheduleTap(core, now);
            PublishLeaveFadeGains();
            PublishCardNotices();
            UpdateKeepIds();
            hasRows = HasReceiverRows();
        }
        // The requesters are ticked after renderLock has been released.
        if (hasRows)
        {
            TickRequesters(client, conns, now);
        }
    }

    // native core が変わったら設定済みの状態と PCM を捨てる.
    private void RebindRenderCore(NativeAudioCoreBridge core)
    {
        // Slot indexes in the configured maps belong to the previous core, so they are cleared
        // rather than unconfigured.
        renderCore = core;
        renderCoreChanges++;
        configured.Clear();
        configuredSegments.Clear();
        configuredClicks.Clear();
        // The PCM store is pointed at the new core, or at no target when core is null.
        pcmStore.Bind(core == null ? null : new BgmFollowService.NativeFollowPcmTarget(core));
        outputSlots.Reset();
        // Each row is reset to an unconfigured state with no lease. The next UpdateRender then
        // acquires a new lease from the rebound store and requests a slot again.
        foreach (RenderEntry e in renders.Values)
        {
            pcmStore.Release(e.Lease);
            e.Lease = null;
            e.ConfiguredIndex = -1;
            e.Prepare = BgmFollowPrepareState.None;
            e.PcmId = 0;
            e.OutputSlot = -1;
            e.SeparateIndex = -1;
            e.OutputValid = false;
            e.AutoApplyNow.Reset();
            DropSegments(e);
        }
    }

    /// <summary>
    /// Clears a row's segment data and releases its float cache. CurrentBuildRev uint.MaxValue and
    /// CurrentBuildSegStart -1 mark that nothing has been built.
    /// </summary>
    private void DropSegments(RenderEntry e)
    {
        e.Segments?.Clear();
        e.Segments = null;
        floatCaches.Release(e.FloatCache);
        e.FloatCache = null;
        e.SegmentSourceSet = false;
        e.SegmentFailure = null;
        e.SegTableCount = 0;
        e.CurrentBuildRev = uint.MaxValue;
        e.CurrentBuildSegStart = -1;
    }

    private void UpdateRender(RenderEntry e, RabbitHoleClient client, NativeAudioCoreBridge core)
    {
        // ConfiguredIndex is cleared on every tick. Only ApplyRenderConfigs sets it again, once
        // the row's wanted slot is accepted or found unchanged.
        e.ConfiguredIndex = -1;
        int idx = -1;
        // The peer index becomes -1 when there is no client or the lookup fails. IndexChanges
        // counts only changes away from a valid index.
        if (client != null && client.TryGetNativePeerIndex(e.Conn.UserName, out int pi))
        {
            idx = pi;
        }
        if (idx != e.PeerIndex)
        {
            if (e.PeerIndex >= 0)
            {
                e.IndexChanges++;
            }
            e.PeerIndex = idx;
        }

        if (core == null)
        {
            SetPhase(e, "waiting", "no-native-core");
            return;
        }
        BgmStateMessage st = null;
        // Peer state is used only when it belongs to the same ConnectionInfo instance as the row.
        lock (peersLock)
        {
            if (peerStates.TryGetValue(e.Key, out PeerBgmState ps) && ReferenceEquals(ps.Conn, e.Conn))
            {
                st = ps.State;
            }
        }
        if (st == null)
        {
            SetPhase(e, "waiting", "no-bgm-state");
            return;
        }
        if (st.SoundId == null)
        {
            DropSong(e);
            SetPhase(e, "waiting", "no-sound-id");
            return;
        }
        // A new sound id drops the old song and its lease first. SongChanges counts only
        // replacements, not the first id.
        if (!SongIdentity.IdEquals(e.SoundId, st.SoundId))
        {
            if (e.SoundId != null)
            {
                e.SongChanges++;
            }
            DropSong(e);
            e.SoundId = st.SoundId;
            e.SoundIdHex = SongIdentity.ToHex(st.SoundId);
            e.SongTag = BgmStampFormat.SongTagFromSoundId(st.SoundId);
        }
        e.RemoteRate = st.SampleRate ?? 0;
        e.LocalRate = core.SampleRate;
        // A missing remote rate becomes 0 and blocks the row. For example, remote 44100 with local
        // 48000 gives blocked/rate-mismatch.
        if (e.RemoteRate != e.LocalRate || e.LocalRate <= 0)
        {
            SetPhase(e, "blocked", "rate-mismatch");
            return;
        }
        // Only speed 1.0, key 0 and a VC amount of 0 can be followed. Missing values count as
        // these defaults.
        if ((st.Speed ?? 1.0) != 1.0 || (st.KeySemitones ?? 0) != 0 || (st.VcAmount ?? 0f) != 0f)
        {
            SetPhase(e, "blocked", "unsupported");
            return;
        }
        int ts = st.SongChannels ?? 0, tp = st.ProgramChannels ?? 0, tx = st.SendChannels ?? 0;
        // The channel plan is rebuilt only when one of the three counts changes. Its error is
        // cached in PlanError until the counts change again.
        if (ts != e.PlanSong || tp != e.PlanProgram || tx != e.PlanSend)
        {
            e.PlanSong = ts;
            e.PlanProgram = tp;
            e.PlanSend = tx;
            e.PlanError = BgmFollowChannelMap.TryBuild(ts, tp, tx, out BgmFollowChannelPlan plan, out string perr) ? null : perr;
            e.Plan = plan;
        }
        if (e.PlanError != null)
        {
            SetPhase(e, "blocked", "format-mismatch");
            return;
        }

        // The song lookup starts once and shows "searching" until it completes. A failed result
        // stays "failed" on later ticks, because Lookup is kept until DropSong clears it.
        if (e.Source == null)
        {
            if (e.Lookup == null)
            {
                StartRenderLookup(e, st);
            }
            if (e.Lookup == null || !e.Lookup.IsCompleted)
            {
                SetPhase(e, "searching", null);
                return;
            }
            BgmFollowService.RenderLookup r = e.Lookup.Result;
            if (r.Path == null)
            {
                SetPhase(e, "failed", r.Error ?? "not-found");
                return;
            }
            e.Source = SongSourceRef.FromFile(r.Path, null);
        }
        // An existing lease is released when its PCM kind or sample rate no longer match, or when
        // the store reports it as not current.
        if (e.Lease != null)
        {
            BgmFollowPcmKey ck = e.Lease.Key;
            if (ck.Kind != e.Plan.PcmKind || ck.SampleRate != core.SampleRate || !pcmStore.IsCurrent(e.Lease))
            {
                pcmStore.Release(e.Lease);
                e.Lease = null;
            }
        }
        if (e.Lease == null)
        {
            e.Lease = pcmStore.Acquire(new BgmFollowPcmKey(e.SoundIdHex, core.SampleRate, e.Plan.PcmKind), e.Source, e.Plan.SongChannels);
            e.PcmRequests++;
            // The store returning no lease is reported as no-native-core.
            if (e.Lease == null)
            {
                SetPhase(e, "waiting", "no-native-core");
                return;
            }
        }
        // Any state other than Loading or Failed continues with the PCM id in ppcm.
        pcmStore.TryGetState(e.Lease, out BgmFollowPcmState pst, out uint ppcm, out BgmFollowPcmError ferr);
        if (pst == BgmFollowPcmState.Loading)
        {
            SetPhase(e, "loading", null);
            return;
        }
        if (pst == BgmFollowPcmState.Failed)
        {
            SetPhase(e, "failed", BgmFollowPcmErrors.Name(ferr));
            return;
        }
        // The slot is keyed by the peer index, so the index must exist. It is checked after the
        // PCM work so that loading can go ahead meanwhile.
        if (idx < 0)
        {
            SetPhase(e, "waiting", "no-peer-index");
            return;
        }
        // After a configure failure the row stays failed for 1000 ms before it asks for a slot
        // again. For example, a failure at tick 5000 allows a new attempt from tick 6000.
        if (e.ConfigureFailTick != 0 && Environment.TickCount64 - e.ConfigureFailTick < 1000)
        {
            SetPhase(e, "failed", e.ConfigureFailReason);
            return;
        }
        // Bit 1 is always set and bit 2 only when adding back. Without add-back the row is
        // configured but reports "armed".
        uint flags = 1u | (e.AddBack ? 2u : 0u);
        desiredScratch[idx] = (new BgmFollowService.RenderSlot(flags, ppcm, e.SongTag, in e.Plan), e);
        SetPhase(e, e.AddBack ? "rendering" : "armed", null);
    }

    // 差分だけ送り, 要らなくなった index は 0 で外す.
    private void ApplyRenderConfigs(NativeAudioCoreBridge core)
    {
        // Without a core the maps are only forgotten; no native calls are made.
        if (core == null)
        {
            configured.Clear();
            configuredSegments.Clear();
            configuredClicks.Clear();
            return;
        }
        // Four floats on the stack hold the M0 to M3 values for each FollowConfigure call.
        Span<float> ms = stackalloc float[4];
        // Stale indexes are collected first, because configured cannot be modified while it is
        // being enumerated.
        indexScratch.Clear();
        foreach (KeyValuePair<int, BgmFollowService.RenderSlot> kv in configured)
        {
            if (!desiredScratch.ContainsKey(kv.Key))
            {
                indexScratch.Add(kv.Key);
            }
        }
        foreach (int idx in indexScratch)
        {
            BgmFollowService.RenderSlot old = configured[idx];
            ms[0] = old.M0;
            ms[1] = old.M1;
            ms[2] = old.M2;
            ms[3] = old.M3;
            // The slot is unconfigured with flags 0, PCM 0 and output slot -1, keeping its
            // previous M values and gain.
            core.FollowConfigure(idx, 0, 0, 0, ms, 0, -1, 0, 0, old.Gain);
            configured.Remove(idx);
            configuredSegments.Remove(idx);
            unconfigureCalls++;
            // 配線を外すときは click stage も off にする.
            ApplyFollowClick(core, idx, BgmClickStage.Off);
        }
        foreach (KeyValuePair<int, (BgmFollowService.RenderSlot, RenderEntry)> kv in desiredScratch)
        {
            (BgmFollowService.RenderSlot want, RenderEntry owner) = kv.Value;
            // When bit 4 is set, the segment table is staged before the slot itself is configured.
            if ((want.Flags & 4u) != 0)
            {
                ApplySegmentTable(core, kv.Key, owner);
            }
            ApplyFollowClick(core, kv.Key, BuildFollowClick(owner));
            // An identical slot skips the native call, but the owner is still marked as
            // configured.
            if (configured.TryGetValue(kv.Key, out BgmFollowService.RenderSlot prev) && prev.Equals(want))
            {
                owner.ConfiguredIndex = kv.Key;
                continue;
            }
            ms[0] = want.M0;
            ms[1] = want.M1;
            ms[2] = want.M2;
            ms[3] = want.M3;
            int rc = core.FollowConfigure(kv.Key, want.Flags, want.PcmId, want.SongTag, ms, 0, want.OutputSlot,
                want.LagMonitorFrames, want.LagBroadcastFrames, want.Gain);
            configureCalls++;
            owner.LastConfigureRc = rc;
            if (rc == 0)
            {
                // The stored value comes from WithoutApplyNow. When bit 16 was in the request, the
                // owner's ApplyNowPending is cleared and the send is counted.
                configured[kv.Key] = want.WithoutApplyNow();
                if ((want.Flags & 16u) != 0)
                {
                    owner.ApplyNowPending = false;
                    separateApplyNowSent++;
                }
                if (want.OutputSlot >= 0)
                {
                    owner.SeparateIndex = kv.Key;
                }
                owner.ConfiguredIndex = kv.Key;
                owner.ConfigureFailTick = 0;
            }
            else
            {
                configureFailures++;
                owner.ConfiguredIndex = -1;
                owner.ConfigureFailTick = Environment.TickCount64;
                // rc -14 is reported as out-of-memory and any other nonzero value as
                // configure-failed. ConfigureFailTick starts the 1000 ms hold that UpdateRender
                // checks.
                owner.ConfigureFailReason = rc == -14 ? "out-of-memory" : "configure-failed";
                SetPhase(owner, "failed", owner.ConfigureFailReason);
            }
        }
    }

    private void ApplyFollowClick(NativeAudioCoreBridge core, int idx, BgmClickStage stage)
    {
        // The call is skipped when nothing is recorded and the new stage is disabled, or when the
        // recorded stage equals the new one. A stage that is enabled or accepted is recorded; a
        // rejected disable removes the record.
        if (!configuredClicks.TryGetValue(idx, out BgmClickStage prev)
            ? !stage.Enabled
            : prev == stage)
        {
            return;
        }
        bool accepted = core.StageFollowClick(idx, in stage);
        followClickStages++;
        if (!accepted)
        {
            followClickFailures++;
        }
        if (stage.Enabled || accepted)
        {
            configuredClicks[idx] = stage;
        }
        else
        {
            configuredClicks.Remove(idx);
        }
    }

    private void ApplySegmentTable(NativeAudioCoreBridge core, int idx, RenderEntry owner)
    {
        // The table is sent only when it differs from the last copy the core accepted. A failed
        // send removes that copy, so the next call sends the table again.
        ReadOnlySpan<NativeAudioCoreInterop.SsAudioFollowSegment> table = owner.SegTable.AsSpan(0, owner.SegTableCount);
        if (configuredSegments.TryGetValue(idx, out NativeAudioCoreInterop.SsAudioFollowSegment[] prev)
            && SameSegments(prev, table))
        {
            return;
        }
        int rc = core.FollowSetSegments(idx, table);
        segmentTableCalls++;
        if (rc != 0)
        {
            segmentTableFailures++;
            configuredSegments.Remove(idx);
            return;
        }
        // A copy is stored, so later writes to the owner's SegTable buffer do not change what the
        // next comparison sees.
        configuredSegments[idx] = table.ToArray();
    }

    /// <summary>
    /// Tables are equal when they have the same length and every entry matches in PcmId, SegStart,
    /// Rev, Flags and BaseFrame.
    /// </summary>
    private static bool SameSegments(NativeAudioCoreInterop.SsAudioFollowSegment[] a, ReadOnlySpan<NativeAudioCoreInterop.SsAudioFollowSegment> b)
    {
        if (a.Length != b.Length)
        {
            return false;
        }
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i].PcmId != b[i].PcmId || a[i].SegStart != b[i].SegStart || a[i].Rev != b[i].Rev
                || a[i].Flags != b[i].Flags || a[i].BaseFrame != b[i].BaseFrame)
            {
                return false;
            }
        }
        return true;
    }

    private static void SetPhase(RenderEntry e, string phase, string reason)
    {
        e.Phase = phase;
        e.Reason = reason;
    }

    // 解放を終えてよいときだけ true を返す.
    private bool TryFinishRelease(RenderEntry e, NativeAudioCoreBridge core)
    {
        bool coreLive = false, lvMon = false, lvBc = false;
        // Core status is read only when the core is still the bound one, the row has a configured
        // slot with bit 2 set, and the status read succeeds. Otherwise coreLive stays false.
        if (core != null && ReferenceEquals(core, renderCore) && e.ConfiguredIndex >= 0
            && configured.TryGetValue(e.ConfiguredIndex, out RenderSlot s)
            && (s.Flags & 2u) != 0
            && core.TryReadFollowStatus(e.ConfiguredIndex, out NativeAudioCoreInterop.SsAudioFollowStatus st))
        {
            coreLive = true;
            lvMon = st.Monitor.LastVoiceOnly != 0;
            lvBc = st.Broadcast.LastVoiceOnly != 0;
        }
        BgmFollowReleaseOutcome outcome = BgmFollowRelease.Decide(
            Environment.TickCount64, e.ReleasingSince, e.ReleaseAwaitsMix, coreLive, lvMon, lvBc);
        // Waiting keeps the row. Every other outcome is counted and ends the release.
        switch (outcome)
        {
            case BgmFollowReleaseOutcome.Waiting:
                return false;
            case BgmFollowReleaseOutcome.Mixed:
                releasesMixed++;
                break;
            case BgmFollowReleaseOutcome.Timeout:
                releasesTimeout++;
                break;
            case BgmFollowReleaseOutcome.NotRendering:
                releasesNotRendering++;
                break;
            default:
                releasesNotRequested++;
                break;
        }
        lastReleaseOutcome = outcome;
        return true;
    }

    /// <summary>
    /// Resets all song-bound state and cancels a pending lookup. Clearing Lookup and Source makes
    /// the next UpdateRender search again, and clearing RequestStarted lets a debug row request
    /// again.
    /// </summary>
    private void DropSong(RenderEntry e)
    {
        pcmStore.Release(e.Lease);
        e.Lease = null;
        DropSegments(e);
        e.BuildMode = false;
        e.LookupCts?.Cancel();
        e.LookupCts = null;
        e.Lookup = null;
        e.Source = null;
        e.AskBlockerKnown = false;
        DropNextSong(e);
        e.SoundId = null;
        e.SoundIdHex = null;
        e.SongTag = 0;
        e.RequestStarted = false;
        e.HeldState = null;
        e.Prepare = BgmFollowPrepareState.None;
        e.PrepareUnableReason = 0;
        e.PrepareError = null;
        e.PcmId = 0;
        e.LookupRetryTick = 0;
    }

    private void StartRenderLookup(RenderEntry e, BgmStateMessage st)
    {
        // Row fields are copied into locals, so the background task never reads the row or the
        // message.
        CancellationTokenSource cts = new CancellationTokenSource();
        e.LookupCts = cts;
        e.Lookups++;
        byte[] soundId = st.SoundId;
        long soundBytes = st.SoundBytes ?? 0;
        string ext = st.Ext;
        string fixedPath = e.FixedPath;
        CancellationToken ct = cts.Token;
        // Task.Run gets CancellationToken.None, so the delegate always runs and yields a result. A
        // cancellation surfaces as a "cancelled" result, not as a cancelled task.
        e.Lookup = Task.Run(async () =>
        {
            RenderLookup r;
            try
            {
                if (fixedPath != null)
                {
                    // With a fixed path, the file's identity is computed and must have the same
                    // sound id as the remote state. Otherwise the result is sound-id-mismatch, or
                    // identity-failed when no identity is returned.
                    SongIdentityRecord idr = await SongIdentityCache.Instance.GetOrComputeAsync(fixedPath, true, ct).ConfigureAwait(false);
                    r = idr == null
                        ? new RenderLookup(null, "identity-failed")
                        : SongIdentity.IdEquals(idr.SoundId, soundId)
                            ? new RenderLookup(fixedPath, null)
                            : new RenderLookup(null, "sound-id-mismatch");
                }
                else
                {
                    SongLibraryMatch hit = await SongLibraryIndex.Instance.FindBySoundIdAsync(soundId, soundBytes, ext, ct).ConfigureAwait(false);
                    r = hit != null ? new RenderLookup(hit.Path, null) : new RenderLookup(null, "not-found");
                }
            }
            catch (OperationCanceledException)
            {
                r = new RenderLookup(null, "cancelled");
            }
            catch (Exception ex)
            {
                r = new RenderLookup(null, $"lookup-error: {ex.GetType().Name}");
            }
            // 完了で即次の tick を要求する.
            Nudge();
            return r;
        }, CancellationToken.None);
    }

    private void CollectRenderPcm()
    {
        // The core reference is dropped only when there are no rows, no configured slots and no
        // PCM in the store, and the status read with argument 0 shows no slots writing, committed,
        // retired-pending or streaming. A later tick that finds a core then rebinds it through
        // RebindRenderCore.
        lock (renderLock)
        {
            if (renderCore == null)
            {
                return;
            }
            pcmStore.Collect();
            renderCollects++;
            // 行も残留スロットも残らない状態では native core の参照を手放す.
            if (renders.Count == 0 && configured.Count == 0 && pcmStore.Count == 0
                && renderCore.TryReadFollowPcmStatus(0, out NativeAudioCoreInterop.SsAudioFollowPcmStatus ps)
                && ps.SlotsWriting == 0 && ps.SlotsCommitted == 0 && ps.SlotsRetiredPending == 0 && ps.SlotsStreaming == 0)
            {
                renderCore = null;
                pcmStore.Bind(null);
            }
        }
    }

    // ---- debug control --------------------------------------------------------

    internal string DebugRender(ConnectionInfo conn, DebugRenderAction action, string filePath, bool? driveRequest)
    {
        // When a release needs a Stop request, releaseEdge is set here and the request is sent
        // after renderLock is released.
        string key = ConnectionKey(conn);
        bool releaseEdge = false;
        lock (renderLock)
        {
            // 受信行を持つ先は自動フローの対象: 停止は設定に委ね, 有効化/送出は行を引き取ってから行う.
            if (renders.TryGetValue(key, out RenderEntry existing) && existing.Receiver != null && ReferenceEquals(existing.Conn, conn))
            {
                if (action == DebugRenderAction.Disable)
                {
                    // A receiver row is not disabled from here; only the message is returned and
                    // nothing is nudged.
                    return "this member is followed by the automatic flow (setting followEnabled); turn the setting off to stop it, or enable/arm to take it over for the test";
                }
                TakeOverReceiverRow(existing);
                existing = null;
            }
            else if (existing != null && !ReferenceEquals(existing.Conn, conn))
            {
                // A row stored under the same key for another connection object is removed
                // completely before a new row is created.
                renders.Remove(key);
                if (existing.Receiver != null)
                {
                    UnregisterReceiverRequester(existing);
                }
                DropSong(existing);
                ForgetSeparate(existing, Environment.TickCount64);
                existing = null;
            }
            if (action == DebugRenderAction.Disable)
            {
                if (existing != null && !existing.Releasing)
                {
                    // Disable only starts the release; TickRender finishes it later through
                    // TryFinishRelease.
                    existing.Releasing = true;
                    existing.ReleasingSince = Environment.TickCount64;
                    // 送出を要求していた分に限り mix-back を待って終わる.
                    existing.ReleaseAwaitsMix = existing.DriveRequest && existing.RequestStarted;
                    releaseEdge = existing.ReleaseAwaitsMix;
                }
            }
            else
            {
                if (existing == null)
                {
                    // New rows are refused once 2 rows are occupied.
                    if (CountOccupiedRows() >= 2)
                    {
                        return "already following 2 members (§13-6); disable one first";
                    }
                    existing = new RenderEntry(key, conn, Environment.TickCount64);
                    renders[key] = existing;
                }
                // Enable adds back; any other non-disable action configures the row without
                // add-back.
                existing.AddBack = action == DebugRenderAction.Enable;
                // null なら現在の値を保つ.
                if (driveRequest.HasValue)
                {
                    existing.DriveRequest = driveRequest.Value;
                }
                // 再有効化: request を下ろし, 次の tick で再送させる.
                if (existing.Releasing)
                {
                    existing.Releasing = false;
                    existing.ReleaseAwaitsMix = false;
                    existing.RequestStarted = false;
                }
                // ファイルが変わったか失敗していたら曲を取り直す.
                if (!SongIdentity.SamePath(existing.FixedPath, filePath))
                {
                    existing.FixedPath = filePath;
                    DropSong(existing);
                }
                else if (existing.Phase == "failed")
                {
                    // A failed row loses its song, so the next tick searches again even for the
                    // same file.
                    DropSong(existing);
                }
            }
        }
        if (releaseEdge)
        {
            // The Stop request is sent outside renderLock.
            DebugRequest(conn, DebugFollowAction.Stop, false, 0, null, out _, out _);
        }
        // Asks for a prompt tick, so the change takes effect without waiting for the regular
        // interval.
        Nudge();
        return null;
    }

}
