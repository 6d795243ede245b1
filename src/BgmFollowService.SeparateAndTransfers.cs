/*
 * Serves diagnostics snapshots, per-tick separate-stream publishing for receiving connections,
 * song-transfer housekeeping and a packed voice-lag value for this partial service. The snapshot
 * getters copy render, configured-slot, output-slot and transfer state into fresh records inside
 * renderLock. PublishFollowSeparate first clears entries that left renders, then manages the two
 * output slots. For each receiving entry it decides the separate policy, publishes the packed
 * decision and reads native output status. It then updates auto apply-now and the volume section
 * from that status. The transfer half pumps transfers, publishes the set of audio ids the store
 * must keep, drives asks and progress, and runs a cancellable background library lookup for the
 * next offered song.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PribeZa.NativeBridge;

namespace PribeZa
{
    internal sealed partial class BgmFollowService
    {
        /// <summary>
        /// Returns null when no entry exists for the key, when the entry belongs to a different
        /// ConnectionInfo object under the same key, or when the entry has a Receiver, which is
        /// GetSeparateInfo's side. Otherwise it copies the entry into a new RenderInfo while
        /// holding renderLock, so all fields come from one consistent moment.
        /// </summary>
        internal BgmFollowService.RenderInfo GetRenderInfo(ConnectionInfo conn)
        {
            string key = ConnectionKey(conn);
            lock (renderLock)
            {
                BgmFollowService.RenderEntry e;
                // The reference check keeps a stale entry left under a reused key from being
                // reported for a newer connection object.
                if (!renders.TryGetValue(key, out e)
                    || !object.ReferenceEquals(e.Conn, conn)
                    || e.Receiver != null)
                {
                    return null;
                }

                BgmFollowService.RenderInfo ri = new BgmFollowService.RenderInfo();
                ri.AddBack = e.AddBack;
                ri.DriveRequest = e.DriveRequest;
                ri.RequestStarted = e.RequestStarted;
                ri.Releasing = e.Releasing;
                // ReleaseAwaitsMix is only reported while Releasing, so a flag left over from an
                // earlier release never shows.
                ri.ReleaseAwaitsMix = e.Releasing && e.ReleaseAwaitsMix;
                // Age is measured in TickCount64 milliseconds. For example, ReleasingSince 10000
                // and now 12500 gives 2500; the value is 0 whenever the entry is not releasing.
                ri.ReleaseAgeMs = e.Releasing ? Environment.TickCount64 - e.ReleasingSince : 0;
                ri.FixedFile = e.FixedPath != null;
                ri.Phase = e.Phase;
                ri.Reason = e.Reason;
                ri.PlanError = e.PlanError;
                ri.RemoteRate = e.RemoteRate;
                ri.LocalRate = e.LocalRate;
                // Prefers the source's display name and falls back to the file-name part of
                // FixedPath. It stays null when neither is set.
                ri.FileName = e.Source != null
                    ? e.Source.DisplayName
                    : (e.FixedPath != null ? System.IO.Path.GetFileName(e.FixedPath) : null);
                ri.SoundId = e.SoundId;
                ri.SongTag = e.SongTag;
                ri.PeerIndex = e.PeerIndex;
                ri.ConfiguredIndex = e.ConfiguredIndex;
                ri.LastConfigureRc = e.LastConfigureRc;
                // The store is only asked to describe a held lease; without one Pcm is null.
                ri.Pcm = e.Lease != null ? pcmStore.Describe(e.Lease) : (BgmFollowPcmInfo?)null;
                // Any PlanError forces PlanValid false, even when the plan itself reports valid.
                ri.PlanValid = e.PlanError == null && e.Plan.IsValid;
                ri.Plan = e.Plan;
                ri.AgeMs = Environment.TickCount64 - e.EnabledTick;
                ri.IndexChanges = e.IndexChanges;
                ri.PcmRequests = e.PcmRequests;
                ri.Lookups = e.Lookups;
                ri.SongChanges = e.SongChanges;

                // The configured-slot fields stay at their defaults unless ConfiguredIndex is
                // non-negative and that index is still present in configured.
                if (e.ConfiguredIndex >= 0)
                {
                    BgmFollowService.RenderSlot slot;
                    if (configured.TryGetValue(e.ConfiguredIndex, out slot))
                    {
                        ri.Configured = true;
                        ri.ConfiguredFlags = slot.Flags;
                        ri.ConfiguredPcmId = slot.PcmId;
                    }
                }
                return ri;
            }
        }

        /// <summary>
        /// Gathers all render and release counters, plus the PCM store's counters and snapshot,
        /// under one renderLock hold so the numbers agree with each other.
        /// </summary>
        internal BgmFollowService.RenderSummary GetRenderSummary()
        {
            lock (renderLock)
            {
                BgmFollowService.ReleaseCounters rel = new BgmFollowService.ReleaseCounters(
                    releasesMixed, releasesTimeout, releasesNotRendering, releasesNotRequested,
                    lastReleaseOutcome);
                return new BgmFollowService.RenderSummary(
                    renders.Count,
                    configured.Count,
                    renderCore != null,
                    renderCoreChanges,
                    configureCalls,
                    configureFailures,
                    unconfigureCalls,
                    renderCollects,
                    rel,
                    pcmStore.GetCounters(),
                    pcmStore.Snapshot());
            }
        }

        /// <summary>
        /// Builds one FollowClickInfo per configured click stage. When there is no render core or
        /// the native query fails, have is false and st stays default.
        /// </summary>
        internal (long Stages, long Failures, List<BgmFollowService.FollowClickInfo> Slots) GetFollowClickSummary()
        {
            lock (renderLock)
            {
                List<BgmFollowService.FollowClickInfo> slots = new List<BgmFollowService.FollowClickInfo>();
                foreach (KeyValuePair<int, BgmClickStage> kv in configuredClicks)
                {
                    NativeAudioCoreInterop.SsAudioFollowClickStatus st = default(NativeAudioCoreInterop.SsAudioFollowClickStatus);
                    bool have = renderCore != null && renderCore.TryGetFollowClickStatus(kv.Key, out st);
                    slots.Add(new BgmFollowService.FollowClickInfo(kv.Key, kv.Value, have, st));
                }
                return (followClickStages, followClickFailures, slots);
            }
        }

        /// <summary>
        /// Reads and caches the Monitor and Broadcast Supported flags from native output status
        /// index 0. The cache holds the core through a weak reference and is reused only while that
        /// target is alive and is the same instance. A failed read returns null and leaves the
        /// cache alone, so the next call retries. Racing callers may each read, and the last
        /// Volatile.Write wins.
        /// </summary>
        private static BgmFollowService.SeparateAnnounce ReadSeparateAnnounce(NativeAudioCoreBridge core)
        {
            if (core == null)
            {
                return null;
            }

            BgmFollowService.SeparateAnnounce cached = Volatile.Read(ref separateAnnounce);
            NativeAudioCoreBridge target;
            if (cached != null && cached.Core.TryGetTarget(out target) && object.ReferenceEquals(target, core))
            {
                return cached;
            }

            NativeAudioCoreInterop.SsAudioFollowOutputStatus status;
            if (!core.TryReadFollowOutputStatus(0, out status))
            {
                return null;
            }

            BgmFollowService.SeparateAnnounce fresh = new BgmFollowService.SeparateAnnounce(
                core, status.Monitor.Supported != 0, status.Broadcast.Supported != 0);
            Volatile.Write(ref separateAnnounce, fresh);
            return fresh;
        }

        /// <summary>
        /// False when the core is null or its status cannot be read.
        /// </summary>
        internal static bool NativeAnnouncesSeparateStream(NativeAudioCoreBridge core)
        {
            return ReadSeparateAnnounce(core)?.Monitor ?? false;
        }

        internal static bool NativeAnnouncesBroadcastSeparate(NativeAudioCoreBridge core)
        {
            return ReadSeparateAnnounce(core)?.Broadcast ?? false;
        }

        /// <summary>
        /// Bumps a shared serial. On its next pass PublishFollowSeparate sees each entry's stored
        /// serial differ and marks apply-now pending once for every entry holding an output slot.
        /// </summary>
        internal static void RequestSeparateApplyNow()
        {
            Interlocked.Increment(ref separateApplyNowSerial);
        }

        private void PublishFollowSeparate(NativeAudioCoreBridge core, BgmFollowLocalPath localPath)
        {
            long nowMs = Environment.TickCount64;
            bool separateOn = AppSetting.Instance.bgmFollowSetting.separateBgm;
            bool announced = NativeAnnouncesSeparateStream(core);
            long applySerial = Volatile.Read(ref separateApplyNowSerial);

            // Entries removed this pass lose their published state and output slot first, so those
            // slots are free before any entry below acquires one.
            foreach (BgmFollowService.RenderEntry removed in removeScratch)
            {
                ForgetSeparate(removed, nowMs);
            }

            // Checks both output slots. An owner no longer in renders, or replaced by another
            // entry under the same key, is forgotten, and that releases the slot it still held.
            for (int slot = 0; slot < 2; slot++)
            {
                BgmFollowService.RenderEntry owner = outputSlots.OwnerOf(slot);
                if (owner != null)
                {
                    BgmFollowService.RenderEntry current;
                    if (!renders.TryGetValue(owner.Key, out current) || !object.ReferenceEquals(current, owner))
                    {
                        ForgetSeparate(owner, nowMs);
                    }
                }
            }

            // Retiring slots are re-checked against native status before the acquisition loop, so
            // a slot the native side has stopped reading can be handed on in the same pass.
            UpdateRetiringSlots(core, nowMs);

            foreach (BgmFollowService.RenderEntry e in renders.Values)
            {
                // Only receiving entries take part; render-only entries are skipped.
                if (e.Receiver == null)
                {
                    continue;
                }

                // Only the Requesting and Following stages may hold a slot; any other stage gives
                // it back.
                bool separateStage = IsSeparateStage(e.Receiver.Stage);
                if (!separateStage)
                {
                    ReleaseOutputSlot(e, nowMs);
                }
                else if (e.OutputSlot < 0
                    && BgmFollowSeparatePolicy.WantsOutputSlot(separateOn, announced, localPath, separateStage))
                {
                    e.OutputSlot = outputSlots.Acquire(e);
                }

                // The serial is recorded even when the entry has no slot, so a request seen while
                // slotless is not replayed later once a slot arrives.
                if (e.ApplyNowSerial != applySerial)
                {
                    e.ApplyNowSerial = applySerial;
                    if (e.OutputSlot >= 0)
                    {
                        e.ApplyNowPending = true;
                    }
                }
                // Pending is cleared whenever there is no slot, so it never survives slot loss.
                if (e.OutputSlot < 0)
                {
                    e.ApplyNowPending = false;
                }

                // A preparation that ended NotFound or Failed is passed to the policy as gone.
                bool prepareGone = e.Prepare == BgmFollowPrepareState.NotFound
                    || e.Prepare == BgmFollowPrepareState.Failed;
                bool addingBack = IsAddingBack(e);
                BgmFollowSeparateDecision decision = BgmFollowSeparatePolicy.Decide(
                    separateOn, announced, localPath, addingBack, e.BuildMode, e.LastState, -1d,
                    e.OutputSlot >= 0, prepareGone, e.Conn.MicOffsetMs);
                e.Separate = decision;
                // The packed decision is stored on the connection so ReadFollowSeparate can unpack
                // it from any thread without renderLock.
                e.Conn.PublishFollowSync(BgmFollowSeparatePolicy.Pack(in decision));
                // Output status is read before auto apply-now and the volume section because both
                // consume the e.Output and OutputValid written by this read.
                ReadOutputStatus(e, core, decision.Requested);
                UpdateAutoApplyNow(e, decision.Requested, addingBack, nowMs);
                PublishVolumeSection(e, nowMs);
            }
        }

        /// <summary>
        /// Builds the auto apply-now input from the entry and its latest output status. Every
        /// status-derived field is false or zero when the status is invalid. SeparateConfigured
        /// needs the 8 bit of Flags and a ConfiguredSlot equal to this entry's slot. When Update
        /// reports a fire and the entry holds a slot, apply-now becomes pending, and the monitor
        /// and broadcast lag frames are logged.
        /// </summary>
        private static void UpdateAutoApplyNow(BgmFollowService.RenderEntry e, bool requested, bool addingBack, long nowMs)
        {
            bool valid = e.OutputValid;
            ref NativeAudioCoreInterop.SsAudioFollowOutputStatus output = ref e.Output;

            BgmFollowAutoApplyNow.Input input = default(BgmFollowAutoApplyNow.Input);
            input.Following = e.Receiver != null && e.Receiver.Stage == BgmFollowStage.Following;
            input.Requested = requested;
            input.HasOutputSlot = e.OutputSlot >= 0;
            input.AddBackConfigured = addingBack;
            input.OutputValid = valid;
            input.SeparateConfigured = valid && (output.Flags & 8u) != 0u && output.ConfiguredSlot == e.OutputSlot;
            input.MonitorSeparate = valid && output.Monitor.Separate != 0;
            input.TakePending = valid && (output.Monitor.TakePending != 0 || output.Broadcast.TakePending != 0);
            // Tracking needs the card notice to be playing with monitor state exactly 1.
            input.Tracking = e.CardNoticePlaying && e.CardNoticeMonitorState == 1;
            input.LagMonitorFrames = valid ? output.Monitor.LagNextFrames : 0;
            input.LagBroadcastFrames = valid ? output.Broadcast.LagNextFrames : 0;
            input.SyncReads = e.Conn.FollowSyncRequestedReads;
            input.Segment = e.AutoApplySegment;
            input.HasSegment = e.AutoApplySegmentValid;

            if (e.AutoApplyNow.Update(in input, nowMs) && e.OutputSlot >= 0)
            {
                e.ApplyNowPending = true;
                AppLog.Info("BgmFollow",
                    $"{e.Conn.UserName}: 曲の途中から追従に入ったので、別ストリームの取り込みを区間の変わり目まで待たずに頼む (λ_out モニター {output.Monitor.LagNextFrames} / 配信 {output.Broadcast.LagNextFrames} フレーム)");
            }
        }

        /// <summary>
        /// Derives whether the monitor separate stream is playing and whether broadcast is split.
        /// Invalid status feeds 0 and -1 in place of status fields. Each raw flag passes through
        /// its section's time-aware Update to get the shown flag. Meter levels are published only
        /// while the monitor has a slot, or while broadcast is split now; otherwise NaN is sent.
        /// </summary>
        private static void PublishVolumeSection(BgmFollowService.RenderEntry e, long nowMs)
        {
            bool valid = e.OutputValid;
            e.VolumeSectionPlaying = BgmFollowVolumeSection.IsSeparatePlaying(
                e.CardNoticePlaying, valid,
                valid ? e.Output.Monitor.Separate : 0,
                valid ? e.Output.Monitor.Slot : -1);
            bool volumeShown = e.VolumeSection.Update(e.VolumeSectionPlaying, nowMs);
            bool monitorMeter = valid && e.Output.Monitor.Slot >= 0;

            e.BroadcastSplitNow = BgmFollowVolumeSection.IsBroadcastSplit(
                valid,
                valid ? e.Output.Broadcast.Supported : 0,
                valid ? e.Output.Broadcast.Separate : 0,
                valid ? e.Output.Broadcast.Slot : -1);
            bool splitShown = e.BroadcastSplit.Update(e.BroadcastSplitNow, nowMs);
            bool broadcastMeter = e.BroadcastSplitNow;

            e.Conn.PublishFollowBgmSection(
                volumeShown, splitShown,
                monitorMeter ? e.Output.Monitor.MeterL : float.NaN,
                monitorMeter ? e.Output.Monitor.MeterR : float.NaN,
                broadcastMeter ? e.Output.Broadcast.MeterL : float.NaN,
                broadcastMeter ? e.Output.Broadcast.MeterR : float.NaN);
        }

        /// <summary>
        /// Clears everything the connection publishes for the separate stream. That covers the sync
        /// word, output level and lags, the section flags and meters, the output slot, status
        /// validity and auto apply-now state. It is used for removed entries and for orphaned slot
        /// owners.
        /// </summary>
        private void ForgetSeparate(BgmFollowService.RenderEntry e, long nowMs)
        {
            e.Conn.PublishFollowSync(0);
            e.Conn.PublishFollowOutput(float.NaN, -1d);
            e.Conn.PublishFollowBroadcastLagTaken(-1d);
            e.VolumeSection.Reset();
            e.VolumeSectionPlaying = false;
            e.BroadcastSplit.Reset();
            e.BroadcastSplitNow = false;
            e.Conn.PublishFollowBgmSection(false, false, float.NaN, float.NaN, float.NaN, float.NaN);
            ReleaseOutputSlot(e, nowMs);
            e.OutputValid = false;
            e.AutoApplyNow.Reset();
        }

        private static bool IsSeparateStage(BgmFollowStage stage)
        {
            return stage == BgmFollowStage.Requesting
                || stage == BgmFollowStage.Following;
        }

        /// <summary>
        /// No-op without a slot. Otherwise SeparateIndex is handed to outputSlots.Release before
        /// both indices reset to -1, and any pending apply-now is dropped with the slot.
        /// </summary>
        private void ReleaseOutputSlot(BgmFollowService.RenderEntry e, long nowMs)
        {
            if (e.OutputSlot < 0)
            {
                return;
            }
            outputSlots.Release(e, e.SeparateIndex, nowMs);
            e.OutputSlot = -1;
            e.SeparateIndex = -1;
            e.ApplyNowPending = false;
        }

        /// <summary>
        /// For each retiring slot, reads native status for the peer index recorded at retirement.
        /// The slot counts as still used when either the monitor or the broadcast reader still
        /// points at it. A null core or a failed read counts as unused.
        /// </summary>
        private void UpdateRetiringSlots(NativeAudioCoreBridge core, long nowMs)
        {
            for (int slot = 0; slot < 2; slot++)
            {
                int peerIndex;
                if (outputSlots.IsRetiring(slot, out peerIndex))
                {
                    NativeAudioCoreInterop.SsAudioFollowOutputStatus status;
                    bool stillUsed = core != null
                        && core.TryReadFollowOutputStatus(peerIndex, out status)
                        && (status.Monitor.Slot == slot || status.Broadcast.Slot == slot);
                    outputSlots.UpdateRetiring(slot, stillUsed, nowMs);
                }
            }
        }

        /// <summary>
        /// Skips the native read when there is no core or peer index, or when the entry neither
        /// requested separation nor holds a slot. In those cases it publishes cleared values.
        /// Otherwise the status is read into e.Output and the read is counted.
        /// </summary>
        private void ReadOutputStatus(BgmFollowService.RenderEntry e, NativeAudioCoreBridge core, bool requested)
        {
            int peerIndex = e.PeerIndex;
            if (core == null || peerIndex < 0 || (!requested && e.OutputSlot < 0))
            {
                e.OutputValid = false;
                e.Conn.PublishFollowOutput(float.NaN, -1d);
                e.Conn.PublishFollowBroadcastLagTaken(-1d);
                return;
            }

            e.OutputValid = core.TryReadFollowOutputStatus(peerIndex, out e.Output);
            separateStatusReads++;

            int rate = core.SampleRate;
            // Lag is converted from frames to milliseconds: 4800 frames at 48000 Hz gives 100 ms.
            // It is -1 when broadcast is not separate, the status is invalid, or the rate is not
            // positive.
            e.Conn.PublishFollowBroadcastLagTaken(
                e.OutputValid && e.Output.Broadcast.Separate != 0 && rate > 0
                    ? e.Output.Broadcast.LagTakenFrames * 1000d / rate
                    : -1d);

            if (!e.OutputValid || e.Output.Monitor.Slot < 0)
            {
                e.Conn.PublishFollowOutput(float.NaN, -1d);
                return;
            }

            ref NativeAudioCoreInterop.SsAudioFollowOutputReaderStatus monitor = ref e.Output.Monitor;
            float ratio = BgmFollowSeparatePolicy.ClampRatio(AppSetting.Instance.bgmFollowSetting.bgmRatio);
            // Level is the louder channel scaled by the clamped BGM ratio. For example, meters 0.5
            // and 0.8 with ratio 0.5 give 0.4; a non-finite result is published as NaN.
            float level = Math.Max(monitor.MeterL, monitor.MeterR) * ratio;
            int monitorRate = core.SampleRate;
            double lagMs = monitor.Separate != 0 && monitorRate > 0
                ? monitor.LagTakenFrames * 1000d / monitorRate
                : -1d;
            e.Conn.PublishFollowOutput(float.IsFinite(level) ? level : float.NaN, lagMs);
        }

        /// <summary>
        /// Returns None without an output slot or core. Otherwise looks up the user's playback and
        /// broadcast mixer streams by user name. Without a playback stream, volume defaults to 1
        /// and muted to false. The broadcast lag is bounded by the lag pushed to WASAPI through the
        /// policy helper before everything is composed.
        /// </summary>
        private BgmFollowSeparateConfig SeparateConfigFor(BgmFollowService.RenderEntry e, bool addBack, NativeAudioCoreBridge core)
        {
            if (e.OutputSlot < 0 || core == null)
            {
                return BgmFollowSeparateConfig.None;
            }

            SessionManager session = SessionManager.InstanceOrNull;
            AudioStream playback = session?.PlaybackAudioMixer?.GetStream(e.Conn.UserName);
            AudioStream broadcast = session?.BroadcastMixer?.GetStream(e.Conn.UserName);
            float volume = playback == null
                ? 1f
                : BgmFollowSeparatePolicy.BgmVolumeFromStream(playback.Volume, playback.FollowBgmVolume);
            bool muted = playback?.IsMuted ?? false;
            int broadcastLag = BgmFollowSeparatePolicy.BroadcastLagWithinPushedS(
                broadcast?.FollowLagSamples ?? 0,
                WasapiBackend.PushedBroadcastFollowLag(e.Conn.UserName));

            return BgmFollowSeparatePolicy.Compose(
                e.Separate.Requested, addBack, e.OutputSlot,
                playback?.FollowLagSamples ?? 0, broadcastLag,
                NativeAnnouncesBroadcastSeparate(core), volume, muted,
                AppSetting.Instance.bgmFollowSetting.bgmRatio, core.SampleRate, e.ApplyNowPending);
        }

        /// <summary>
        /// Takes the larger taken and line lag frames of whichever readers hold a slot in valid
        /// status. Configured lag counts only when separation is requested and the configured slot
        /// has the 8 bit set. The policy turns these into a hold time at the host rate.
        /// </summary>
        private long ReadyHoldMsFor(BgmFollowService.RenderEntry e, int hostRate)
        {
            int takenFrames = 0;
            int lineFrames = 0;
            int configuredLagFrames = 0;

            if (e.OutputValid && e.Output.Monitor.Slot >= 0)
            {
                takenFrames = e.Output.Monitor.LagTakenFrames;
                lineFrames = e.Output.Monitor.LagLineFrames;
            }
            if (e.OutputValid && e.Output.Broadcast.Slot >= 0)
            {
                takenFrames = Math.Max(takenFrames, e.Output.Broadcast.LagTakenFrames);
                lineFrames = Math.Max(lineFrames, e.Output.Broadcast.LagLineFrames);
            }

            BgmFollowService.RenderSlot slot;
            if (e.Separate.Requested
                && e.ConfiguredIndex >= 0
                && configured.TryGetValue(e.ConfiguredIndex, out slot)
                && (slot.Flags & 8u) != 0u)
            {
                configuredLagFrames = Math.Max(slot.LagMonitorFrames, slot.LagBroadcastFrames);
            }

            return BgmFollowSeparatePolicy.ReadyHoldMs(takenFrames, lineFrames, configuredLagFrames, hostRate);
        }

        /// <summary>
        /// True only when the configured index equals the peer index, is present in configured, and
        /// both low bits (mask 3) of its flags are set.
        /// </summary>
        private bool IsAddingBack(BgmFollowService.RenderEntry e)
        {
            BgmFollowService.RenderSlot slot;
            return e.ConfiguredIndex >= 0
                && e.ConfiguredIndex == e.PeerIndex
                && configured.TryGetValue(e.ConfiguredIndex, out slot)
                && (slot.Flags & 3u) == 3u;
        }

        /// <summary>
        /// Decodes the word published by PublishFollowSeparate; it reads only the connection, so no
        /// lock is needed.
        /// </summary>
        internal static BgmFollowSeparateDecision ReadFollowSeparate(ConnectionInfo conn)
        {
            return BgmFollowSeparatePolicy.Unpack(conn.FollowSyncPacked);
        }

        /// <summary>
        /// Mirror of GetRenderInfo's filter: this one reports only entries that have a Receiver.
        /// When the configured slot is missing, slot stays default, so its flags and lags read as
        /// zero. The output slot reads as -1 and the gain as 1.
        /// </summary>
        internal BgmFollowService.SeparateInfo? GetSeparateInfo(ConnectionInfo conn)
        {
            string key = ConnectionKey(conn);
            long nowMs = Environment.TickCount64;
            lock (renderLock)
            {
                BgmFollowService.RenderEntry e;
                if (!renders.TryGetValue(key, out e)
                    || !object.ReferenceEquals(e.Conn, conn)
                    || e.Receiver == null)
                {
                    return null;
                }

                BgmFollowService.RenderSlot slot = default(BgmFollowService.RenderSlot);
                bool haveSlot = e.ConfiguredIndex >= 0 && configured.TryGetValue(e.ConfiguredIndex, out slot);
                return new BgmFollowService.SeparateInfo(
                    e.OutputSlot,
                    e.SeparateIndex,
                    e.ApplyNowPending,
                    haveSlot,
                    slot.Flags,
                    haveSlot ? slot.OutputSlot : -1,
                    slot.LagMonitorFrames,
                    slot.LagBroadcastFrames,
                    haveSlot ? slot.Gain : 1f,
                    e.ReadyHold.LastHoldMs,
                    e.ReadyHold.LastHeld,
                    e.ReadyHold.HeldTicks,
                    e.PeerIndex,
                    e.VolumeSection.Shown,
                    e.VolumeSectionPlaying,
                    e.VolumeSection.FalseForMs(nowMs),
                    e.BroadcastSplit.Shown,
                    e.BroadcastSplitNow,
                    DescribeAutoApplyNow(e, nowMs));
            }
        }

        /// <summary>
        /// firedAgoMs is -1 when FiredAt is 0, meaning never fired. The segment is null unless it
        /// is marked valid.
        /// </summary>
        private static BgmFollowService.AutoApplyNowInfo DescribeAutoApplyNow(BgmFollowService.RenderEntry e, long nowMs)
        {
            ref BgmFollowAutoApplyNow auto = ref e.AutoApplyNow;
            long syncReads = e.Conn.FollowSyncRequestedReads;
            string stateName = BgmFollowAutoApplyNow.StateName(auto.State);
            string reason = auto.Reason;
            long firedAgoMs = auto.FiredAt != 0L ? nowMs - auto.FiredAt : -1L;
            long fires = auto.Fires;
            long settledMs = auto.SettledForMs(nowMs);
            long readsSince = auto.SyncReadsSince(syncReads);
            long? segment = e.AutoApplySegmentValid ? e.AutoApplySegment : (long?)null;
            return new BgmFollowService.AutoApplyNowInfo(
                stateName, reason, firedAgoMs, fires, settledMs, readsSince, syncReads, segment);
        }

        /// <summary>
        /// Returns info for both output slots, the slot counters, the current apply-now serial, the
        /// apply-now sent count and the status read count. IsRetiring's result is not used; only
        /// the peer index it outputs is shown.
        /// </summary>
        internal (BgmFollowService.OutputSlotInfo[], BgmFollowOutputSlotCounters, long, long, long) GetOutputSlotsInfo()
        {
            long nowMs = Environment.TickCount64;
            lock (renderLock)
            {
                BgmFollowService.OutputSlotInfo[] slots = new BgmFollowService.OutputSlotInfo[2];
                for (int i = 0; i < slots.Length; i++)
                {
                    int retiringPeer;
                    outputSlots.IsRetiring(i, out retiringPeer);
                    slots[i] = new BgmFollowService.OutputSlotInfo(
                        i,
                        outputSlots.OwnerOf(i)?.Conn.UserName,
                        retiringPeer,
                        outputSlots.RetiringAgeMs(i, nowMs));
                }
                return (slots, outputSlots.GetCounters(), Volatile.Read(ref separateApplyNowSerial),
                    separateApplyNowSent, separateStatusReads);
            }
        }

        /// <summary>
        /// Does nothing while no transfer service runs or it is shut down. Otherwise it hooks the
        /// keep function once per service instance and pumps transfers with both the millisecond
        /// tick and the packet microsecond clock.
        /// </summary>
        private void TickTransfers()
        {
            SongTransferService service = SongTransferService.Running;
            if (service == null || service.IsShutDown)
            {
                return;
            }
            EnsureKeepHooked(service);
            bool receiveOffered = ReceiveOfferedOn(AppSetting.Instance.bgmFollowSetting);
            transfers.Pump(service.Endpoint.Receiver, service.Store, KeepFunc, receiveOffered,
                Environment.TickCount64, AudioPacket.NowUs);
        }

        /// <summary>
        /// Receiving offered songs needs following enabled and the override to allow it.
        /// </summary>
        private static bool ReceiveOfferedOn(AppSetting.BgmFollowSetting setting)
        {
            return setting.followEnabled && SongTransferSettingOverride.ReceiveOfferedSong(setting);
        }

        /// <summary>
        /// Compares by reference, so a new service instance is hooked again while repeated ticks on
        /// the same one do nothing.
        /// </summary>
        private void EnsureKeepHooked(SongTransferService service)
        {
            if (object.ReferenceEquals(keepHookedService, service))
            {
                return;
            }
            service.StoreAdapter.Keep = KeepFunc;
            keepHookedService = service;
        }

        /// <summary>
        /// Creates the delegate lazily. CompareExchange makes racing callers share one instance,
        /// because the loser returns the winner's delegate. The delegate reads keepIds on each
        /// call, so later UpdateKeepIds changes take effect without rehooking.
        /// </summary>
        private Func<string, bool> KeepFunc
        {
            get
            {
                Func<string, bool> keep = Volatile.Read(ref keepFunc);
                if (keep != null)
                {
                    return keep;
                }
                keep = id => Array.IndexOf(Volatile.Read(ref keepIds), id) >= 0;
                return Interlocked.CompareExchange(ref keepFunc, keep, null) ?? keep;
            }
        }

        /// <summary>
        /// Returns null until the singleton exists, so calling it never creates the service.
        /// </summary>
        internal static Func<string, bool> StoreKeepOrNull()
        {
            if (!lazy.IsValueCreated)
            {
                return null;
            }
            return lazy.Value.KeepFunc;
        }

        /// <summary>
        /// Collects the deduplicated audio ids of store-backed sources of all entries, and the
        /// transfer ids after them. A new array is published only when the set differs, so readers
        /// keep a stable array between changes; an empty set uses Array.Empty.
        /// </summary>
        private void UpdateKeepIds()
        {
            keepScratch.Clear();
            foreach (BgmFollowService.RenderEntry e in renders.Values)
            {
                SongSourceRef source = e.Source;
                if (source is not null && source.IsStore)
                {
                    string id = source.AudioIdHex;
                    if (id != null && !keepScratch.Contains(id))
                    {
                        keepScratch.Add(id);
                    }
                }
            }
            transfers.CollectKeepIds(keepScratch);

            if (SameIds(Volatile.Read(ref keepIds), keepScratch))
            {
                return;
            }
            Volatile.Write(ref keepIds, keepScratch.Count == 0 ? Array.Empty<string>() : keepScratch.ToArray());
        }

        /// <summary>
        /// Order-insensitive comparison: a length check, then membership. For example, current [b,
        /// a] and scratch {a, b} match.
        /// </summary>
        private static bool SameIds(string[] current, List<string> scratch)
        {
            if (current.Length != scratch.Count)
            {
                return false;
            }
            foreach (string id in scratch)
            {
                if (Array.IndexOf(current, id) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Fails when the store is not created, there is no sound id, or no usable match is found.
        /// On success it sets Source and consumes any transfer held for this key's held audio id,
        /// since the stored copy replaces it.
        /// </summary>
        private bool TryUseStoredSong(BgmFollowService.RenderEntry e)
        {
            SharedAudioStore store = SongTransferService.StoreIfCreated;
            if (store == null || e.SoundIdHex == null)
            {
                return false;
            }

            SongSourceRef found;
            if (!store.TryFindUsable(e.SoundIdHex, out found) || found == null)
            {
                return false;
            }

            e.Source = found;
            SongId256 audioId;
            if (TryHeldAudioId(e, out audioId))
            {
                transfers.Consume(e.Key, in audioId);
            }
            return true;
        }

        /// <summary>
        /// Returns false without a held audio id or transfer view, and true otherwise. Completed
        /// consumes the transfer and leaves the entry Receiving. Failed consumes it, records the
        /// error (or "transfer-failed"), and notes giving up. Any other state just marks Receiving.
        /// </summary>
        private bool TryTransferProgress(BgmFollowService.RenderEntry e)
        {
            SongId256 audioId;
            if (!TryHeldAudioId(e, out audioId))
            {
                return false;
            }

            FollowTransferView view;
            if (!transfers.TryView(e.Key, in audioId, out view))
            {
                return false;
            }

            switch (view.State)
            {
                case FollowTransferState.Completed:
                    transfers.Consume(e.Key, in audioId);
                    e.Prepare = BgmFollowPrepareState.Receiving;
                    return true;
                case FollowTransferState.Failed:
                    transfers.Consume(e.Key, in audioId);
                    SetPrepareFailed(e, 0, view.Error ?? "transfer-failed");
                    e.WaitNote.NoteGaveUp(e.PrepareError);
                    return true;
            }

            e.Prepare = BgmFollowPrepareState.Receiving;
            return true;
        }

        /// <summary>
        /// Collects the ask inputs, and ShouldAsk returns a blocker. The blocker is stored for
        /// diagnostics even when it is default, which means none. Only then is the ask sent. Past
        /// that point held and its byte sizes are read without further checks.
        /// </summary>
        private bool TryAskTransfer(BgmFollowService.RenderEntry e, long nowMs)
        {
            BgmStateMessage held = e.HeldState;
            SongTransferService service = SongTransferService.Running;
            SongTransferPeer peer = e.Conn.TransferPeer;
            SongId256 audioId = SongId256.FromBytes(held?.AudioId);
            SharedAudioStore store = service?.Store;
            BgmStateMessage last = e.LastState;
            bool offered = BgmFollowOfferWatch.OfferFor(
                e.SoundId, last?.SoundId, last?.OfferTransfer ?? false, held?.OfferTransfer ?? false);
            bool settingOn = ReceiveOfferedOn(AppSetting.Instance.bgmFollowSetting);
            e.OfferWatch.NoteDecided(offered, settingOn);

            FollowAskInputs inputs = new FollowAskInputs
            {
                SettingOn = settingOn,
                OfferTransfer = offered,
                PeerCapable = peer != null && e.Conn.SupportsSongTransfer,
                ServiceRunning = service != null && !service.IsShutDown,
                StoreOpen = FollowTransferPolicy.StoreReceivesHere(store),
                HasLocal = false,
                Followable = e.PlanError == null && e.RemoteRate > 0 && e.RemoteRate == e.LocalRate,
                InfoComplete = held != null
                    && FollowTransferPolicy.InfoComplete(held.AudioId, held.SoundId, held.Ext, held.ByteSize, held.SoundBytes),
                VerifyFailed = !audioId.IsZero && transfers.IsKnownVerifyFailed(e.Key, in audioId),
            };
            e.AskBlocker = FollowTransferPolicy.ShouldAsk(in inputs);
            e.AskBlockerKnown = true;
            if (e.AskBlocker != default)
            {
                return false;
            }

            SongId256 soundId = SongId256.FromBytes(held.SoundId);
            SongTransferPartInfo part = new SongTransferPartInfo(
                in audioId, in soundId, held.Ext, held.ByteSize.Value, held.SoundBytes.Value, 0, SongTransferSlot.Current);
            transfers.Ask(peer, e.Key, in part, nowMs);
            return true;
        }

        /// <summary>
        /// A missing held state or audio id yields a zero id and counts as absent.
        /// </summary>
        private static bool TryHeldAudioId(BgmFollowService.RenderEntry e, out SongId256 audioId)
        {
            audioId = SongId256.FromBytes(e.HeldState?.AudioId);
            return !audioId.IsZero;
        }

        /// <summary>
        /// Wants the next song only with receiving enabled, a current source, no transfer in
        /// progress, and a peer able to transfer. The last state must also offer transfer and name
        /// the current sound. After ticking the next-song state it syncs the background lookup.
        /// When searching and the lookup has finished, it hands over the result with the generation
        /// it belongs to.
        /// </summary>
        private void TickNextSong(BgmFollowService.RenderEntry e, long nowMs)
        {
            BgmStateMessage last = e.LastState;
            SongTransferPeer peer = e.Conn.TransferPeer;
            bool wanted = ReceiveOfferedOn(AppSetting.Instance.bgmFollowSetting)
                && e.Source != null
                && e.Prepare != BgmFollowPrepareState.Receiving
                && last != null
                && last.OfferTransfer
                && peer != null
                && e.Conn.SupportsSongTransfer
                && SongIdentity.IdEquals(last.SoundId, e.SoundId);

            FollowNextSong next = e.Next;
            SongId256 currentId = SongId256.FromBytes(e.SoundId);
            next.Tick(transfers, e.Key, peer, wanted, in currentId, SongTransferService.StoreIfCreated, nowMs);
            SyncNextLookup(e);

            if (next.Phase == FollowNextSongPhase.Searching && e.NextLookup != null && e.NextLookup.IsCompleted)
            {
                BgmFollowService.RenderLookup result = e.NextLookup.Result;
                e.NextLookup = null;
                e.NextLookupCts = null;
                next.OnLookupDone(e.NextLookupGeneration, result.Path != null, result.Error == "cancelled",
                    transfers, e.Key, peer, nowMs);
            }
        }

        /// <summary>
        /// Acts only when the lookup generation changed. The old lookup is cancelled and forgotten,
        /// and a new one starts only in the Searching phase. Offer fields are copied before the
        /// task starts so it never touches the offer object. Every exception becomes an error
        /// string, so Result never throws, and "cancelled" is what TickNextSong reports as a
        /// cancellation.
        /// </summary>
        private static void SyncNextLookup(BgmFollowService.RenderEntry e)
        {
            FollowNextSong next = e.Next;
            if (e.NextLookupGeneration == next.LookupGeneration)
            {
                return;
            }

            e.NextLookupCts?.Cancel();
            e.NextLookupCts = null;
            e.NextLookup = null;
            e.NextLookupGeneration = next.LookupGeneration;
            if (next.Phase != FollowNextSongPhase.Searching)
            {
                return;
            }

            SongTransferOfferEntry offer = next.Offer;
            CancellationTokenSource cts = new CancellationTokenSource();
            e.NextLookupCts = cts;
            byte[] soundId = offer.SoundId.ToArray();
            long soundBytes = offer.SoundBytes;
            string ext = offer.Ext;
            CancellationToken ct = cts.Token;
            e.NextLookup = Task.Run(async () =>
            {
                try
                {
                    SongLibraryMatch match = await SongLibraryIndex.Instance
                        .FindBySoundIdAsync(soundId, soundBytes, ext, ct).ConfigureAwait(false);
                    return match != null
                        ? new BgmFollowService.RenderLookup(match.Path, null)
                        : new BgmFollowService.RenderLookup(null, "not-found");
                }
                catch (OperationCanceledException)
                {
                    return new BgmFollowService.RenderLookup(null, "cancelled");
                }
                catch (Exception ex)
                {
                    return new BgmFollowService.RenderLookup(null, "lookup-error: " + ex.GetType().Name);
                }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Sync afterwards so a lookup whose generation changed on drop is cancelled.
        /// </summary>
        private void DropNextSong(BgmFollowService.RenderEntry e)
        {
            e.Next.Drop(transfers, e.Key);
            SyncNextLookup(e);
        }

        /// <summary>
        /// False while the service singleton has not been created, without creating it.
        /// </summary>
        internal static bool TryGetReceiveView(ConnectionInfo conn, out FollowTransferView view)
        {
            if (!lazy.IsValueCreated)
            {
                view = default(FollowTransferView);
                return false;
            }
            return lazy.Value.transfers.TryViewForPeer(ConnectionKey(conn), out view);
        }

        /// <summary>
        /// Returns the transfer count, five transfer counters and the number of kept ids. It takes
        /// no lock.
        /// </summary>
        internal (int, long, long, long, long, long, int) GetTransferSummary()
        {
            var counters = transfers.Counters;
            return (transfers.Count, counters.Item1, counters.Item2, counters.Item3, counters.Item4, counters.Item5,
                Volatile.Read(ref keepIds).Length);
        }

        /// <summary>
        /// Lags outside 0..550 become -1. Packs (lag + 1) &lt;&lt; 16, premise &lt;&lt; 8 and the
        /// basis byte. For example, lag 120 with premise value 2 and basis 1 gives 7930369. The
        /// value is written, and the change counted, only when it differs.
        /// </summary>
        internal static void PublishVoiceLag(int lagMs, SyncPremisePolicy.Reason premise)
        {
            int lag = lagMs < 0 || lagMs > 550 ? -1 : lagMs;
            int v = ((lag + 1) << 16) | ((byte)premise << 8) | SyncPremisePolicy.Basis(premise);
            if (Volatile.Read(ref voiceLagPacked) == v)
            {
                return;
            }
            Volatile.Write(ref voiceLagPacked, v);
            Interlocked.Increment(ref voiceLagChanges);
        }

        /// <summary>
        /// Reverses the packing: high bits 0 decode to -1 and the low byte is the basis.
        /// </summary>
        internal static void ReadVoiceLag(out int lagMs, out byte basis)
        {
            int v = Volatile.Read(ref voiceLagPacked);
            lagMs = (v >> 16) - 1;
            basis = (byte)(v & 0xFF);
        }
    }
}
