/*
 * Runs a single background pump that the room feeds from its receive thread: BGM states go into a
 * bounded queue and follow datagrams into a ring, and each call wakes the pump. Each Tick drains
 * the states into per-peer records, then rebuilds this player's sender snapshot and sends it in
 * bursts and keep-alives. The sender conditions that step returns drive the follow inbound
 * handling and the grants, followed by the offer, render, transfer and lookup steps, in that
 * order. The receive thread, the identity task and the tools share data through stateInboundLock,
 * followInboundLock, peersLock, statusLock and the volatile identityArrival, and the tools read
 * copies made under those locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PribeZa
{
    // The service's own loop: the room hands it BGM states and follow datagrams, and one pump
    // thread sends this player's state to the members, keeps the peers' states, answers and sends
    // follow requests, offers the song for transfer and drives the receiver rows.
    internal sealed partial class BgmFollowService
    {
        /// <summary>
        /// The pump waits at most this long between ticks; Nudge cuts the wait short.
        /// </summary>
        const int PumpIntervalMs = 20;
        /// <summary>
        /// After a burst ends, an unchanged state is resent this often.
        /// </summary>
        const int KeepAliveMs = 1000;
        /// <summary>
        /// Bound on the state queue; packets beyond it are counted in stateInboundDrops and
        /// discarded.
        /// </summary>
        const int MaxStateInbound = 256;

        internal static BgmFollowService Instance => lazy.Value;

        /// <summary>
        /// Also the lock object that makes EnsureStarted start only one thread.
        /// </summary>
        readonly AutoResetEvent pumpWake = new(false);
        Thread pumpThread;
        /// <summary>
        /// Passed by reference to ShouldLogRepeated on each pump exception, which decides whether
        /// this one is logged and reports the count.
        /// </summary>
        int pumpErrorCount;

        // BGM states taken off the receive thread (stateInboundLock).
        readonly object stateInboundLock = new();
        /// <summary>
        /// Each item keeps the tick at which it arrived; DrainStates uses that tick for the
        /// staleness rule.
        /// </summary>
        readonly Queue<Inbound> stateInbound = new();
        /// <summary>
        /// statePackets and stateDecodeErrors are bumped with Interlocked on the pump thread; drops
        /// are counted under stateInboundLock.
        /// </summary>
        long statePackets, stateDecodeErrors, stateInboundDrops;

        // Sender side (statusLock guards senderStatus).
        readonly SenderStatus senderStatus = new();
        /// <summary>
        /// Compared each tick with SameAs; any difference starts a new revision and a new burst.
        /// </summary>
        BgmFollowSenderSnapshot lastSnapshot;
        bool haveSnapshot;
        /// <summary>
        /// Increments without bound and wraps as a uint; receivers compare revisions by signed
        /// difference, so a wrap still reads as newer.
        /// </summary>
        uint senderRev;
        BgmStateMessage currentMessage;
        long burstStartTick, lastSendTick;
        /// <summary>
        /// An index at or past the burst table means keep-alive mode; starting at int.MaxValue
        /// keeps the pump out of burst mode until the first message is built.
        /// </summary>
        int burstIndex = int.MaxValue;
        string identityPath;
        /// <summary>
        /// -1 means no song tag has been stamped yet for the current identity record.
        /// </summary>
        int identitySerial = -1;
        /// <summary>
        /// Written by the identity task and read and cleared by the pump; volatile so the pump sees
        /// the task's write.
        /// </summary>
        volatile IdentityArrival identityArrival;
        BgmFollowPathBlockHold pathHold;

        // Songs the peers play, looked up in the local library for the status rows.
        readonly SongLookupScheduler lookups = new((id, bytes, ext, ct) =>
            SongLibraryIndex.Instance.FindBySoundIdAsync(id, bytes, ext, ct));
        /// <summary>
        /// Bumped with Interlocked from GetPeerStatuses and LookupAll and read together by
        /// GetReceiveCounters.
        /// </summary>
        long cacheIdentityHits, cacheNegativeHits, cacheJudged, cacheBudgetDefers;

        BgmFollowService()
        {
            // Player changes call Nudge, so the state is resent without waiting for the next
            // interval.
            BgmPlayer.FollowStateNudge = Nudge;
        }

        /// <summary>Starts the pump once; later calls do nothing.</summary>
        internal static void EnsureStarted()
        {
            var s = Instance;
            // The check and the start happen under one lock, so racing callers cannot start two
            // pumps; a background thread does not keep the process alive.
            lock (s.pumpWake)
            {
                if (s.pumpThread != null) return;
                s.pumpThread = new Thread(s.PumpLoop) { IsBackground = true, Name = "BgmFollow" };
                s.pumpThread.Start();
            }
        }

        /// <summary>Wakes the pump so a change is acted on before the next interval.</summary>
        void Nudge() => pumpWake.Set();

        /// <summary>A peer's BGM state (payload of a type-131 packet), copied and queued.</summary>
        internal void OnBgmStatePacket(ConnectionInfo conn, byte[] data, int length)
        {
            if (conn == null || data == null || length <= 0) return;
            // The bytes are copied so the queued item does not depend on the caller's buffer; the
            // length is capped at the buffer size.
            var copy = data.AsSpan(0, Math.Min(length, data.Length)).ToArray();
            lock (stateInboundLock)
            {
                // A full queue discards the new packet, not the oldest one.
                if (stateInbound.Count >= MaxStateInbound) { stateInboundDrops++; return; }
                stateInbound.Enqueue(new Inbound(conn, copy, copy.Length, Environment.TickCount64));
            }
            // Woken outside the lock so the pump can take the queue at once.
            Nudge();
        }

        /// <summary>A follow request or reply, copied into the ring of 64; a full ring drops it.</summary>
        internal void OnFollowPacket(ConnectionInfo conn, byte type, byte[] data, int length)
        {
            if (conn == null || data == null || length <= 0) return;
            var copy = data.AsSpan(0, Math.Min(length, data.Length)).ToArray();
            lock (followInboundLock)
            {
                if (followInboundCount >= followInbound.Length) { followInboundDrops++; return; }
                // Writes to the slot after the newest item; example with 64 slots, head 60 and
                // count 10: (60 + 10) % 64 = slot 6.
                followInbound[(followInboundHead + followInboundCount) % followInbound.Length] =
                    new FollowInbound(conn, type, copy, copy.Length);
                followInboundCount++;
            }
            Nudge();
        }

        void PumpLoop()
        {
            while (true)
            {
                // Every exception is caught here, so the pump thread never exits.
                try { Tick(); }
                catch (Exception ex)
                {
                    if (RabbitHoleClient.ShouldLogRepeated(ref pumpErrorCount, out var count))
                        AppLog.Warn("BgmFollow", $"追従の処理で例外 (#{count})", ex);
                }
                // An AutoResetEvent, so a Set from Nudge releases one wait and resets itself;
                // several nudges during a tick cause only one early pass.
                pumpWake.WaitOne(PumpIntervalMs);
            }
        }

        void Tick()
        {
            var client = SessionManager.InstanceOrNull?.Client;
            long now = Environment.TickCount64;
            // One connection snapshot per tick is shared by the send, grant and lookup steps, so
            // they all see the same members.
            var snapshot = client?.GetConnectionSnapshot();
            // States are drained before the sender step, so this tick's follow handling sees the
            // newest peer states.
            DrainStates(now);
            // The conditions built by the sender step are passed to the follow inbound handling
            // and the grants, and are stored for status.
            var conditions = TickSender(client, snapshot, now);
            DrainFollowInbound(client, now, in conditions);
            var probe = new ConnectionProbe { Snapshot = snapshot };
            int voiceOnly = grants.Evaluate(now, in conditions, ref probe);
            // The tick's results are published together under statusLock for readers on other
            // threads.
            lock (statusLock)
            {
                lastFollowConditions = conditions;
                lastVoiceOnlyPeers = voiceOnly;
                lastPathBlockPending = pathHold.Pending;
            }
            TickOffer(now);
            TickRender(client);
            TickTransfers();
            TickTransferTelemetry();
            TickLookups(snapshot);
        }

        // ---- peers' states ----

        void DrainStates(long now)
        {
            while (true)
            {
                Inbound item;
                lock (stateInboundLock)
                {
                    // The lock is held only for the dequeue; decoding runs outside it, so the
                    // receive thread is not blocked.
                    if (stateInbound.Count == 0) return;
                    item = stateInbound.Dequeue();
                }
                // Undecodable payloads are counted and skipped without creating a peer record.
                if (!BgmStateProtocol.TryDecode(new ReadOnlyMemory<byte>(item.Data, 0, item.Length), out var m) || m == null)
                {
                    Interlocked.Increment(ref stateDecodeErrors);
                    continue;
                }
                Interlocked.Increment(ref statePackets);
                var key = ConnectionKey(item.Conn);
                lock (peersLock)
                {
                    // A different ConnectionInfo under the same key starts a fresh record, which
                    // drops the old state, counters and history.
                    if (!peerStates.TryGetValue(key, out var p) || !ReferenceEquals(p.Conn, item.Conn))
                    {
                        p = new PeerBgmState { Conn = item.Conn, Key = key, Name = item.Conn.UserName, FirstTick = item.Tick };
                        peerStates[key] = p;
                    }
                    // Packets counts every decoded packet, including those dropped as stale.
                    p.Packets++;
                    // An older revision is dropped while the accepted one is fresh; after the
                    // stale time any revision is taken (the sender may have restarted).
                    if (p.State != null && unchecked((int)(m.Rev - p.State.Rev)) < 0
                        && item.Tick - p.AcceptedTick < BgmFollowReceiverTiming.StaleMs)
                    {
                        // Example: with Rev 10 accepted, a Rev 9 arriving within StaleMs is
                        // dropped; with 0xFFFFFFFF accepted, Rev 0 gives a signed difference of 1
                        // and is taken as newer.
                        p.StaleDrops++;
                        continue;
                    }
                    // ReceivedTick moves on every accepted packet and gives the age shown in the
                    // rows.
                    p.ReceivedTick = item.Tick;
                    // AcceptedTick moves only when the revision changes, so keep-alive repeats of
                    // one revision do not extend the window in which older revisions are refused.
                    if (p.State == null || p.State.Rev != m.Rev) p.AcceptedTick = item.Tick;
                    p.State = m;
                    p.History.Note(m);
                }
            }
        }

        // ---- this player's state ----

        BgmFollowSenderConditions TickSender(RabbitHoleClient client, ConnectionInfo[] snapshot, long now)
        {
            var setting = AppSetting.Instance.bgmFollowSetting;
            var bgm = BgmPlayer.Instance;
            string path = bgm.HasSource ? bgm.FilePath : null;
            lastPath = path;
            // Identity is settled first because a new identity record alone forces a new revision
            // below.
            var rec = TickIdentity(bgm, path);

            var snap = TakeSnapshot(bgm, path, setting);
            // A new revision is made for the first snapshot, for a changed snapshot, or when the
            // identity record object changes.
            if (!haveSnapshot || !snap.SameAs(in lastSnapshot) || !ReferenceEquals(rec, senderStatus.Identity))
            {
                haveSnapshot = true;
                lastSnapshot = snap;
                senderRev++;
                // A missing file name or path goes into the message as an empty string.
                var message = BgmFollowSenderState.BuildMessage(in snap, rec, bgm.FileName ?? "", path ?? "");
                message.Rev = senderRev;
                currentMessage = message;
                // Restarting the burst makes the new revision go out at every burst offset before
                // keep-alives resume.
                burstIndex = 0;
                burstStartTick = now;
                lock (statusLock)
                {
                    senderStatus.Loaded = snap.Loaded;
                    senderStatus.FileName = bgm.FileName;
                    senderStatus.Identity = rec;
                    senderStatus.Message = message;
                    senderStatus.Active = snap.Playing;
                    senderStatus.Rev = senderRev;
                }
            }

            // A new state goes out three times (0, 50, 150 ms), then once a second.
            bool due = burstIndex < BurstOffsetsMs.Length
                ? now - burstStartTick >= BurstOffsetsMs[burstIndex]
                : now - lastSendTick >= KeepAliveMs;
            // Nothing is sent until a message exists; with no client, SendState still moves the
            // burst timing on.
            if (due && currentMessage != null) SendState(client, snapshot, now);

            bool nativeUdp = AsioManager.InstanceOrNull?.IsNativeUdpSendActive == true;
            // The path block is filtered through the hold each tick, and the result goes out in
            // the conditions.
            var block = pathHold.Filter(BgmFollowReason.None, now);
            return new BgmFollowSenderConditions(setting.acceptFollow, nativeUdp, block, rec?.SoundId, senderRev);
        }

        SongIdentityRecord TickIdentity(BgmPlayer bgm, string path)
        {
            // A change of path drops the old identity and its stamp state, then starts a
            // background computation unless there is no path or the path is a dummy.
            if (!string.Equals(path, identityPath, StringComparison.Ordinal))
            {
                identityPath = path;
                identity = null;
                lock (statusLock) { senderStatus.IdentityPending = path != null; senderStatus.IdentityError = null; }
                if (path != null && !PlaylistItemViewModel.IsDummy(path))
                {
                    var p = path;
                    // The task never touches the pump's fields directly; it hands back its result
                    // through identityArrival and a Nudge.
                    _ = Task.Run(async () =>
                    {
                        var arrival = new IdentityArrival { Path = p };
                        try
                        {
                            arrival.Record = await SongIdentityCache.Instance.GetOrComputeAsync(p).ConfigureAwait(false);
                            // A null record without an exception takes the cache's last error for
                            // the path, or "identity" when there is none.
                            if (arrival.Record == null) arrival.Error = SongIdentityCache.Instance.LastError(p) ?? "identity";
                        }
                        catch (Exception ex) { arrival.Error = ex.GetType().Name; }
                        identityArrival = arrival;
                        Nudge();
                    });
                }
            }
            var a = identityArrival;
            // An arrival is taken only if its path is still the current one, so a result for an
            // earlier song never replaces the current identity.
            if (a != null && string.Equals(a.Path, identityPath, StringComparison.Ordinal))
            {
                identityArrival = null;
                identity = a.Record;
                // Reset so the song tag is stamped again for the new record.
                identitySerial = -1;
                lock (statusLock) { senderStatus.IdentityPending = false; senderStatus.IdentityError = a.Error; }
            }
            var rec = identity;
            // The song tag the native sender stamps follows the identity of the open song.
            if (rec?.SoundId != null && identitySerial != bgm.SongOpenSerial)
            {
                int serial = bgm.SongOpenSerial;
                // The serial is recorded only when the player accepts the tag; a refused offer is
                // retried on the next tick.
                if (bgm.OfferStampSongTag(serial, BgmStampFormat.SongTagFromSoundId(rec.SoundId))) identitySerial = serial;
            }
            return rec;
        }

        BgmFollowSenderSnapshot TakeSnapshot(BgmPlayer bgm, string path, AppSetting.BgmFollowSetting setting)
        {
            ReadVoiceLag(out int lagMs, out byte lagBasis);
            var metro = BgmMetronome.CurrentRecord;
            // The metronome counts as audible only when it is enabled, not self-only and has a
            // positive bpm; otherwise every metronome field is sent as 0.
            bool metroAudible = metro != null && metro.enabled && !metro.selfOnly && metro.bpm > 0;
            return new BgmFollowSenderSnapshot
            {
                Loaded = path != null,
                Playing = bgm.IsPlaying,
                Paused = bgm.IsPaused,
                Fading = bgm.IsFadingOut,
                Speed = bgm.PlaybackSpeed,
                Key = bgm.PitchSemitones,
                VcAmount = bgm.VocalCancelEnabled ? bgm.VocalCancelAmount : 0f,
                SongChannels = bgm.SongChannels,
                SampleRate = bgm.OutputSampleRate,
                TotalFrames = bgm.TotalFrames,
                SegStart = bgm.SegmentStartFrames,
                FollowAllowed = setting.acceptFollow,
                OfferTransfer = FollowTransferPolicy.AdvertiseOffer(path, offerReadyPath, offerGateOpen),
                BuildRev = bgm.StampRev,
                BuildChainStart = bgm.SegmentStartFrames,
                BuildInput = BgmStateProtocol.BuildInputDecoded,
                VoiceLagMs = lagMs,
                VoiceLagBasis = lagBasis,
                MetroAudible = metroAudible,
                MetroBpm = metroAudible ? metro.bpm : 0,
                MetroStartSec = metroAudible ? metro.startSec : 0,
                MetroBeatsPerBar = metroAudible ? metro.beatsPerBar : 0,
                MetroVolume = metroAudible ? metro.volume : 0,
            };
        }

        void SendState(RabbitHoleClient client, ConnectionInfo[] snapshot, long now)
        {
            // The burst index and the send time advance even when there is no client, so burst
            // timing does not stall.
            if (burstIndex < BurstOffsetsMs.Length) burstIndex++;
            lastSendTick = now;
            if (client == null || snapshot == null) return;
            byte[] datagram = BgmStateProtocol.BuildDatagram(currentMessage);
            int targets = 0, skipped = 0;
            foreach (var conn in snapshot)
            {
                // This player and members without follow support are left out; the skipped count
                // covers only the latter.
                if (conn.IsMe) continue;
                // Members that cannot follow are not sent the state.
                if (!conn.SupportsBgmFollow) { skipped++; continue; }
                client.EnqueueSendBinary(conn, datagram);
                targets++;
            }
            lock (statusLock)
            {
                senderStatus.LastSentRev = currentMessage.Rev;
                senderStatus.LastSendTargets = targets;
                senderStatus.LastSkippedPeers = skipped;
                senderStatus.SentDatagrams += targets;
                senderStatus.DatagramBytes = datagram.Length;
                // Reset to 0 at each send; GetSenderStatus computes the live age from
                // lastSendTick.
                senderStatus.LastSentAgoMs = 0;
            }
        }

        // ---- lookups of the peers' songs ----

        void TickLookups(ConnectionInfo[] snapshot)
        {
            // The wanted songs are gathered under peersLock, and the scheduler is called after the
            // lock is released.
            List<(string Key, BgmStateMessage State)> wants = new();
            lock (peersLock)
            {
                foreach (var p in peerStates.Values)
                {
                    // States of members who left are forgotten.
                    if (snapshot == null || Array.IndexOf(snapshot, p.Conn) < 0) continue;
                    // Only peers still in the snapshot that hold a state are looked up.
                    if (p.State != null) wants.Add((p.Key, p.State));
                }
                // Removal runs only when some record is not wanted, that is, a departed member or
                // one with no state yet; the filter then removes only the departed ones, and with
                // no snapshot nothing is removed.
                if (snapshot != null && peerStates.Count > wants.Count)
                    foreach (var k in peerStates.Where(kv => Array.IndexOf(snapshot, kv.Value.Conn) < 0).Select(kv => kv.Key).ToList())
                    {
                        peerStates.Remove(k);
                        lookups.RemovePeer(k);
                    }
            }
            foreach (var (key, st) in wants) lookups.SetPeer(key, st.SoundId, st.SoundBytes, st.Ext);
            // Searches start only when asked (LookupAll); the receiver rows search for their own songs.
            lookups.Pump(autoStart: false);
        }

        /// <summary>Starts a search for every peer's song and waits up to waitMs for them.</summary>
        internal void LookupAll(int waitMs)
        {
            var tasks = new List<Task>();
            foreach (var row in GetPeerStatuses())
            {
                // Counts a deferral when the concurrency limit is already reached, but the forced
                // request is still made; a null task is not waited on.
                if (lookups.RunningCount >= lookups.MaxConcurrent) Interlocked.Increment(ref cacheBudgetDefers);
                var t = lookups.Request(row.State.SoundId, row.State.SoundBytes, row.State.Ext, force: true);
                if (t != null) tasks.Add(t);
            }
            if (tasks.Count > 0 && waitMs > 0)
            {
                // The wait returns after waitMs even if searches are still running, and faults
                // from finished searches are ignored.
                try { Task.WaitAll(tasks.ToArray(), waitMs); }
                catch (AggregateException) { }
            }
        }

        // ---- status for the tools ----

        internal SenderStatus GetSenderStatus()
        {
            lock (statusLock)
            {
                var s = senderStatus;
                // Copies the fields under the lock, so callers get a consistent snapshot;
                // LastSentAgoMs is -1 until the first datagram is sent.
                return new SenderStatus
                {
                    Loaded = s.Loaded, FileName = s.FileName, Identity = s.Identity,
                    IdentityPending = s.IdentityPending, IdentityError = s.IdentityError, Message = s.Message,
                    Active = s.Active, Rev = s.Rev, LastSentRev = s.LastSentRev,
                    LastSendTargets = s.LastSendTargets, LastSkippedPeers = s.LastSkippedPeers,
                    SentDatagrams = s.SentDatagrams, DatagramBytes = s.DatagramBytes,
                    LastSentAgoMs = s.SentDatagrams > 0 ? Environment.TickCount64 - lastSendTick : -1,
                };
            }
        }

        /// <summary>
        /// Only peers with a state and a connection produce a row; departed members stay until
        /// TickLookups removes them.
        /// </summary>
        internal List<PeerStatusRow> GetPeerStatuses()
        {
            long now = Environment.TickCount64;
            var rows = new List<PeerStatusRow>();
            lock (peersLock)
            {
                foreach (var p in peerStates.Values)
                {
                    if (p.State == null || p.Conn == null) continue;
                    string status = null, name = null;
                    if (lookups.TryGetStatus(p.State.SoundId, p.State.SoundBytes, p.State.Ext, out var st, out var fn))
                    {
                        status = st;
                        name = fn;
                    }
                    rows.Add(new PeerStatusRow(p.Name, p.Conn, p.State, now - p.ReceivedTick, p.Packets, p.StaleDrops, status, name));
                }
            }
            // The counters are bumped outside peersLock on every call, so they count judgements
            // per status read, not per song.
            foreach (var r in rows)
            {
                if (r.MatchStatus == null) continue;
                Interlocked.Increment(ref cacheJudged);
                if (r.MatchStatus == SongLookupScheduler.Found) Interlocked.Increment(ref cacheIdentityHits);
                else if (r.MatchStatus == SongLookupScheduler.NotFound) Interlocked.Increment(ref cacheNegativeHits);
            }
            return rows;
        }

        /// <summary>Song lookups judged from the peers' states: found, not found, judged, deferred.</summary>
        internal (long IdentityHits, long NegativeHits, long Judged, long BudgetDefers) GetReceiveCounters() =>
            (Interlocked.Read(ref cacheIdentityHits), Interlocked.Read(ref cacheNegativeHits),
             Interlocked.Read(ref cacheJudged), Interlocked.Read(ref cacheBudgetDefers));

        /// <summary>The library lookups: rows kept, running, folders skipped by the last search, searches started.</summary>
        internal (int CacheHits, int Deferred, int FolderSkips, int EntryHits) GetLookupCounters() =>
            (lookups.MatchCount, lookups.RunningCount, SongLibraryIndex.Instance.LastSearch?.Skipped ?? 0, lookups.StartedCount);

        // ---- the follower's metronome click ----

        /// <summary>The click a follower plays with the peer's song: the metronome the peer made audible.</summary>
        BgmClickStage BuildFollowClick(RenderEntry e)
        {
            // The held state is preferred over the last received one.
            var st = e.HeldState ?? e.LastState;
            int rate = renderCore?.SampleRate ?? 0;
            // Off unless the peer marked the metronome audible with a positive bpm and the render
            // core has a sample rate.
            if (st == null || st.MetronomeAudible != true || st.MetronomeBpm is not double bpm || bpm <= 0 || rate <= 0)
                return BgmClickStage.Off;
            // The volume defaults to 0.8 and is squared into Gain, so 0.8 becomes 0.64.
            float volume = st.MetronomeVolume ?? 0.8f;
            // Example at 48000 Hz, 120 bpm and startSec 1.5: FramesPerBeat 24000 and StartFrame
            // 72000; beats per bar default to 4 within 1..8, and speed defaults to 1.0 within
            // 0.25..2.0.
            return BgmClickStage.Off with
            {
                Enabled = true,
                BeatsPerBar = Math.Clamp(st.MetronomeBeatsPerBar ?? 4, 1, 8),
                StartFrame = (st.MetronomeStartSec ?? 0) * rate,
                FramesPerBeat = rate * 60.0 / bpm,
                Gain = volume * volume,
                FallbackSpeed = Math.Clamp(st.Speed ?? 1.0, 0.25, 2.0),
            };
        }
    }
}
