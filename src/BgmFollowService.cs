using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MessagePack;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Core;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace PribeZa
{
    internal sealed partial class BgmFollowService
    {
        void DrainFollowInbound(RabbitHoleClient client, long nowMs, in BgmFollowSenderConditions conditions)
        {
            var probe = default(ConnectionProbe);
            while (true)
            {
                FollowInbound inbound;
                lock (followInboundLock)
                {
                    // The inbound ring holds at most 64 entries. Head and count change only under
                    // this lock, so taking an entry and advancing the head happen as one step with
                    // respect to the producer.
                    if (followInboundCount == 0) break;
                    inbound = followInbound[followInboundHead];
                    // The slot is cleared before the lock is released, so the ring stops holding
                    // the datagram buffer and connection once the entry has been taken.
                    followInbound[followInboundHead] = default;
                    // The head wraps at 64, matching the ring's capacity. For example, head 63
                    // advances to 0.
                    followInboundHead = (followInboundHead + 1) % 64;
                    followInboundCount--;
                }
                var conn = inbound.Conn;
                var key = ConnectionKey(conn);
                // Only the first Length bytes of Data belong to this datagram; the array may be
                // larger than the datagram.
                var datagram = new ReadOnlyMemory<byte>(inbound.Data, 0, inbound.Length);
                // Type 132 is a follow request; every other type that reaches this ring is decoded
                // as a reply.
                if (inbound.Type == 132)
                {
                    if (!BgmFollowRequestProtocol.TryDecodeRequest(datagram, out var request))
                    {
                        Interlocked.Increment(ref followDecodeErrors);
                        continue;
                    }
                    Interlocked.Increment(ref followRequestsReceived);
                    // The capability is read once, so the grant decision and the send check below
                    // see the same value.
                    var canAccept = conn.SupportsBgmFollow;
                    var outcome = grants.OnRequest(key, conn.UserName, conn, canAccept, request, nowMs, conditions);
                    if (outcome.Disposition == BgmFollowRequestDisposition.Duplicate)
                        Interlocked.Increment(ref followDuplicates);
                    else if (outcome.Disposition == BgmFollowRequestDisposition.Stale)
                        Interlocked.Increment(ref followStale);
                    // A lease is published only for an accepted request from another player; this
                    // player's own connection never gets one.
                    if (outcome.Disposition == BgmFollowRequestDisposition.Applied && !conn.IsMe)
                        grants.PublishLease(key, ref probe);
                    // A request with no reply to send ends here, after its counters and lease are
                    // done.
                    if (outcome.Reply == null) continue;
                    // A reply is not sent when there is no client, the request came from this
                    // player, or the peer cannot follow. It is counted as unsent instead, so the
                    // grant state still advances while the wire stays quiet.
                    if (client == null || conn.IsMe || !canAccept)
                    {
                        Interlocked.Increment(ref followUnsentNoCapability);
                        continue;
                    }
                    client.EnqueueSendBinary(conn, BgmFollowRequestProtocol.BuildReplyDatagram(outcome.Reply));
                    Interlocked.Increment(ref followRepliesSent);
                    continue;
                }
                // A reply is matched against the requester kept for this
                // connection; a reply nobody asked for is not kept.
                if (!BgmFollowRequestProtocol.TryDecodeReply(datagram, out var reply))
                {
                    Interlocked.Increment(ref followDecodeErrors);
                    continue;
                }
                Interlocked.Increment(ref followRepliesReceived);
                var matched = false;
                lock (requestersLock)
                {
                    // The connection must be the same object as well as the same key, so a reply
                    // from a reconnected peer that reuses the key does not reach the old
                    // requester.
                    if (requesters.TryGetValue(key, out var e) && e.Conn == conn)
                        matched = e.Requester.OnReply(reply, nowMs);
                }
                if (!matched) Interlocked.Increment(ref followRepliesUnmatched);
            }
        }

        /// <summary>
        /// Ids start at 1 and wrap when cast to uint after 2^32 increments. Interlocked keeps them
        /// unique across threads.
        /// </summary>
        uint NextRequestId() => (uint)Interlocked.Increment(ref requestIdCounter);

        /// The requester side's own tick, run by the pump. Requesters whose
        /// connection left the snapshot are dropped; the rest send a request
        /// when `TryNext` has one due.
        void TickRequesters(RabbitHoleClient client, ConnectionInfo[] snapshot, long nowMs)
        {
            /// Stale keys are collected first and removed after the loop:
            /// removing inside a foreach over the same collection throws
            /// `InvalidOperationException` mid-enumeration.
            List<string> stale = null;
            lock (requestersLock)
            {
                // Nothing to tick, so the snapshot is never scanned.
                if (requesters.Count == 0) return;
                foreach (var kv in requesters)
                {
                    var entry = kv.Value;
                    // A null snapshot counts as nobody present, so every requester is dropped.
                    // Presence is by reference, not by key.
                    if (snapshot == null || Array.IndexOf(snapshot, entry.Conn) < 0)
                    {
                        (stale ??= new()).Add(kv.Key);
                        continue;
                    }
                    // TryNext decides whether a request is due; the capability is checked only
                    // after that.
                    if (!entry.Requester.TryNext(nowMs, out var request)) continue;
                    if (client == null || !entry.Conn.SupportsBgmFollow)
                    {
                        Interlocked.Increment(ref followUnsentNoCapability);
                        continue;
                    }
                    client.EnqueueSendBinary(entry.Conn, BgmFollowRequestProtocol.BuildRequestDatagram(request));
                    Interlocked.Increment(ref followRequestsSent);
                }
                if (stale != null)
                    foreach (var key in stale) requesters.Remove(key);
            }
        }

        /// The operator's door into the same requester state machine the
        /// wire drives. Keeps one requester per connection: an operator-owned
        /// one for the same connection is reused, anything else is replaced.
        internal BgmFollowRequesterInfo DebugRequest(ConnectionInfo conn, DebugFollowAction action,
            bool? autoContinue, byte unableReason, byte[] soundIdOverride, out byte[] soundId, out uint stateRev)
        {
            // The key alone is not enough; the connection object is compared as well, so an entry
            // left by an earlier connection under the same key is ignored.
            var key = ConnectionKey(conn);
            soundId = null; stateRev = 0;
            lock (peersLock)
            {
                if (peerStates.TryGetValue(key, out var st) && st.Conn == conn)
                {
                    soundId = st.State.SoundId;
                    stateRev = st.State.Rev;
                }
            }
            // An override replaces the peer's sound id, but the revision read above is kept.
            if (soundIdOverride != null) soundId = soundIdOverride;
            long nowMs = Environment.TickCount64;
            BgmFollowRequesterInfo result;
            lock (requestersLock)
            {
                // An auto requester (Auto true) belongs to a receiver row. It is replaced here
                // with an operator-owned one (Auto false), which the row then yields to while it
                // is not idle.
                if (!requesters.TryGetValue(key, out var entry) || entry.Conn != conn || entry.Auto)
                {
                    entry = new RequesterEntry(conn, new BgmFollowRequester(NextRequestId), false);
                    requesters[key] = entry;
                }
                var r = entry.Requester;
                if (autoContinue.HasValue) r.AutoContinue = autoContinue.Value;
                switch (action)
                {
                    case DebugFollowAction.Start: r.Start(nowMs, soundId, stateRev); break;
                    case DebugFollowAction.Continue: r.Continue(nowMs, soundId, stateRev); break;
                    case DebugFollowAction.Stop: r.Stop(nowMs); break;
                    case DebugFollowAction.Unable: r.Unable(nowMs, unableReason, soundId, stateRev); break;
                    case DebugFollowAction.Cancel: r.Cancel(nowMs); break;
                    case DebugFollowAction.SetAutoContinue: break;
                }
                result = r.Describe(nowMs);
            }
            // Wakes the pump so the requester's next step is acted on without waiting for the next
            // tick.
            Nudge();
            return result;
        }

        /// This player's own follow sender conditions, for debugging.
        internal FollowLocalStatus GetFollowLocalStatus()
        {
            lock (statusLock) return new FollowLocalStatus(lastFollowConditions, lastVoiceOnlyPeers, lastPathBlockPending);
        }

        /// Grants issued to peers following this player.
        internal List<BgmFollowGrantInfo> GetFollowGrants() =>
            grants.Snapshot(Environment.TickCount64);

        /// Every requester, with whether its entry is operator-owned (its `Auto` flag is false).
        internal List<(ConnectionInfo Conn, BgmFollowRequesterInfo Info, bool Debug)> GetFollowRequesters()
        {
            var now = Environment.TickCount64;
            var result = new List<(ConnectionInfo, BgmFollowRequesterInfo, bool)>();
            lock (requestersLock)
                foreach (var e in requesters.Values)
                    result.Add((e.Conn, e.Requester.Describe(now), !e.Auto));
            return result;
        }

        /// The follow message counters, for the player's status rows.
        internal FollowCounters GetFollowCounters()
        {
            long dropped;
            // The drop count is written under the inbound lock rather than by Interlocked, so it
            // is read under the same lock.
            lock (followInboundLock) dropped = followInboundDrops;
            return new FollowCounters(
                Interlocked.Read(ref followRequestsReceived), Interlocked.Read(ref followRepliesReceived),
                Interlocked.Read(ref followRepliesSent), Interlocked.Read(ref followRequestsSent),
                Interlocked.Read(ref followDuplicates), Interlocked.Read(ref followStale),
                Interlocked.Read(ref followDecodeErrors), Interlocked.Read(ref followRejected),
                dropped, Interlocked.Read(ref followRepliesUnmatched),
                Interlocked.Read(ref followUnsentNoCapability));
        }

        /// The next song's state in words, for the player's status line.
        internal static string NextOfferStateName(FollowNextOfferState s) =>
            FollowOfferSlots.NextStateName(s);

        /// Fallback card and reason line: the last offer status.
        internal OfferStatus GetOfferStatus() { lock (statusLock) return offerStatus; }

        void TickOffer(long nowMs)
        {
            var setting = AppSetting.Instance.bgmFollowSetting;
            var service = SongTransferService.Running;
            // A service that exists but has shut down counts as not running.
            var serviceAlive = service != null && !service.IsShutDown;

            var test = StartupOptions.IsTestInstance;
            var settingOn = SongTransferSettingOverride.OfferCurrentSong(setting);
            var rights = FollowTransferPolicy.RightsConfirmed(setting.offerRightsConfirmedAt,
                setting.offerRightsVersion, test);
            var session = SessionManager.InstanceOrNull?.CloudRoom;
            var cloudActive = session != null && session.IsActive;
            var visibility = cloudActive ? session.Visibility : null;
            /// The room override changes only the effective values; the
            /// status keeps the real ones.
            var effCloud = cloudActive;
            var effVis = visibility;
            FollowRoomOverride roomOverride = SongTransferSettingOverride.Room;
            // When the override does not apply, the status reports None, so the recorded override
            // matches what was actually used.
            if (!FollowTransferPolicy.ApplyRoomOverride(test, roomOverride, ref effCloud, ref effVis))
                roomOverride = FollowRoomOverride.None;
            var forced = service != null && service.DebugOfferActive;

            /// The song in the player right now, captured once for the
            /// whole tick.
            var path = lastPath;
            // The path actually offered may differ from the player's path while the slots hold an
            // earlier song; EffectivePath decides which.
            var held = offerSlots.EffectivePath(path, nowMs);
            var currentIdentity = identity;

            var inputs = new OfferInputs
            {
                SettingOn = settingOn,
                RightsConfirmed = rights,
                AcceptFollow = setting.acceptFollow,
                ServiceRunning = serviceAlive,
                CloudActive = effCloud,
                Visibility = effVis,
                DebugOfferActive = forced,
                OfferOpen = FollowTransferPolicy.OfferOpen(test),
            };

            var blocker = FollowTransferPolicy.DecideOfferGate(in inputs);
            var stateOpen = blocker == OfferBlocker.None;

            // Finished prepares are taken before Update, so slot state this tick reflects any
            // results that have arrived.
            TakeOfferArrivals();

            /// Current first, next decided after it in the same tick.
            var cursorSnap = LSSS_Player.CursorSnapshot;
            var nextHeld = cursorSnap != null ? Volatile.Read(ref cursorSnap.NextPlayablePath) : null;
            var tick = offerSlots.Update(stateOpen, held, currentIdentity?.Path,
                cursorSnap != null, cursorSnap != null && cursorSnap.SequentialPlay, nextHeld);
            // Advancing the generation makes any prepare still running for the old current song
            // fail to publish.
            if (tick.CurrentChanged) currentPrepGen = arrivedCurrentOffer.Advance();
            if (tick.StartCurrentPrep && held != null && currentIdentity != null)
                StartCurrentOfferPrep(held, currentIdentity, currentPrepGen);
            if (tick.NextChanged)
            {
                /// A new generation even when the next song has no file to
                /// prepare, so an older prepare cannot land in its place.
                var nextGen = arrivedNextOffer.Advance();
                if (offerSlots.NextPrepPath is { } nextPath) StartNextOfferPrep(nextPath, nextGen);
            }
            var currentOffer = tick.Current;
            var nextState = tick.NextState;
            var nextOffer = tick.Next;

            /// The recipients — the same list for the current song and the
            /// next one. Followers without a transfer peer are not destinations.
            followerScratch.Clear();
            recipientScratch.Clear();
            // Followers are collected with a 10000 ms window, matched against the current sound
            // id.
            grants.CollectFollowers(nowMs, 10000, currentIdentity?.SoundId, followerScratch);
            foreach (var fc in followerScratch)
            {
                var transferPeer = fc.TransferPeer;
                if (transferPeer != null) recipientScratch.Add(transferPeer);
            }
            // Both scratch lists are reused across ticks, so they are cleared to release their
            // references.
            followerScratch.Clear();

            var drive = forced;
            if (service != null && serviceAlive)
            {
                // The driver is bound to a single service instance; a new service gets a new
                // driver on its own sender.
                if (!ReferenceEquals(offerDriverService, service))
                {
                    offerDriver = new FollowOfferDriver(service.Endpoint.Sender);
                    offerDriverService = service;
                }
                /// Re-read under the same lock a forced close takes, so a
                /// forced close landing between the outer `DebugOfferActive`
                /// snapshot and the driver apply is not decided as an offer.
                lock (service.OfferDriveGate)
                {
                drive = service.DebugOfferActive;
                offerDriver.Apply(stateOpen && !drive, currentOffer, nextOffer, recipientScratch, drive, AudioPacket.NowUs);
                }
            }
            recipientScratch.Clear();
            // Both advertisement and readiness need the gate open, no forced close, and a running
            // service.
            offerGateOpen = stateOpen && !drive && serviceAlive;
            offerReadyPath = tick.ReadyPath;

            /// The offer decision for the held song, from the current
            /// slot's own prepare result when it belongs to that song.
            var slots = offerSlots;
            // A prepare result counts only when it finished for exactly the held path, compared
            // ordinally.
            var prepMatches = slots.CurrentPrepDone
                && string.Equals(slots.CurrentPrepPath, held, StringComparison.Ordinal);
            var offerInputs = inputs;
            offerInputs.Loaded = held != null;
            offerInputs.IdentityReady = currentOffer != null || currentIdentity != null && prepMatches;
            // The song counts as readable unless a matching prepare failed with something other
            // than Ok or StoreSong.
            offerInputs.Readable = currentOffer != null || !prepMatches
                || slots.CurrentPrepResult == FollowOfferPrepResult.Ok
                || slots.CurrentPrepResult == FollowOfferPrepResult.StoreSong;
            offerInputs.IsStoreSong = currentOffer == null && prepMatches
                && slots.CurrentPrepResult == FollowOfferPrepResult.StoreSong;
            var decision = FollowTransferPolicy.DecideOffer(in offerInputs);
            var driver = offerDriver;
            var status = new OfferStatus(stateOpen, blocker,
                decision, cloudActive, visibility, settingOn, rights,
                inputs.OfferOpen, drive, currentOffer, slots.CurrentPrepDone, slots.CurrentPrepResult,
                nextState, nextOffer, slots.NextPrepFailed ? slots.NextPrepError : null,
                driver?.AppliedRecipients ?? 0,
                FollowTransferPolicy.AdvertiseOffer(path, offerReadyPath, offerGateOpen),
                driver?.EnabledCalls ?? 0, driver?.OfferCalls ?? 0, driver?.RecipientCalls ?? 0,
                roomOverride);
            // The whole status is swapped in one assignment under the lock, so readers never see a
            // half-built status.
            lock (statusLock) offerStatus = status;
        }

        /// The offer prepares that finished on another thread, taken here
        /// on the pump.
        void TakeOfferArrivals()
        {
            if (arrivedCurrentOffer.TryTake(out var cur) && cur != null)
            {
                // The log line is written only when the slot accepted the result and no offer came
                // out of it.
                if (offerSlots.OnCurrentPrepared(cur.Path, cur.Offer, cur.Result) && cur.Offer is null)
                    AppLog.Info("BgmFollow", "いまの曲は渡せない (" + FollowOfferDriver.PrepResultName(cur.Result)
                        + (cur.Error is not null ? ": " + cur.Error : null) + ")");
            }
            if (arrivedNextOffer.TryTake(out var nxt) && nxt != null)
            {
                offerSlots.OnNextPrepared(nxt.Path, nxt.Offer, nxt.Result, nxt.Error);
            }
        }

        void StartCurrentOfferPrep(string path, SongIdentityRecord rec, long gen)
        {
            // Preparing reads the file off the pump thread. Any exception becomes Unreadable with
            // only the exception type name.
            _ = Task.Run(() =>
            {
                var prep = new OfferPrep { Path = path };
                try
                {
                    prep.Result = FollowOfferDriver.Prepare(SongTransferSlot.Current,
                        path, rec.Ext, rec.FileLength, rec.LastWriteTicks, rec.SoundBytes, rec.AudioId, rec.SoundId,
                        OfferStoreDir(), out prep.Offer);
                }
                catch (Exception ex)
                {
                    prep.Result = FollowOfferPrepResult.Unreadable;
                    prep.Error = ex.GetType().Name;
                }
                // The publish is refused when the generation has moved on; the pump is woken only
                // for a result that was kept.
                if (arrivedCurrentOffer.TryPublish(gen, prep)) Nudge();
            });
        }

        /// Identity is read without forcing, so a warm cache entry is
        /// used as it is.
        void StartNextOfferPrep(string path, long gen)
        {
            _ = Task.Run(async () =>
            {
                var prep = new OfferPrep { Path = path };
                try
                {
                    var cache = SongIdentityCache.Instance;
                    var rec = await cache.GetOrComputeAsync(path).ConfigureAwait(false);
                    if (rec == null)
                    {
                        prep.Result = FollowOfferPrepResult.Unreadable;
                        // When the cache records no error for the path, the fallback text
                        // "identity" is used.
                        prep.Error = cache.LastError(path) ?? "identity";
                    }
                    else
                    {
                        prep.Result = FollowOfferDriver.Prepare(SongTransferSlot.Next,
                            path, rec.Ext, rec.FileLength, rec.LastWriteTicks, rec.SoundBytes, rec.AudioId, rec.SoundId,
                            OfferStoreDir(), out prep.Offer);
                    }
                }
                catch (Exception ex)
                {
                    prep.Result = FollowOfferPrepResult.Unreadable;
                    prep.Error = ex.GetType().Name;
                }
                if (arrivedNextOffer.TryPublish(gen, prep)) Nudge();
            });
        }

        /// Closed send and receive events become telemetry rows. A new
        /// service instance re-reads its events from 0.
        void TickTransferTelemetry()
        {
            var service = SongTransferService.Running;
            if (service == null) return;
            if (!ReferenceEquals(service, telemetryService))
            {
                telemetryService = service;
                // Event serials belong to a service instance, so the cursors restart at 0 when the
                // service changes.
                telemetrySendCursor = telemetryRecvCursor = 0;
            }
            var sender = service.Endpoint.Sender;
            // Events are read only when the serial moved; only Closed events that convert become
            // rows.
            if (sender.EventSerial != telemetrySendCursor)
            {
                sender.ReadEvents(ref telemetrySendCursor, telemetrySendEvents);
                foreach (var ev in telemetrySendEvents)
                    if (ev.Kind == SongTransferEventKind.Closed &&
                        SongTransferTelemetry.FromSend(ev.Status, out var row))
                        Telemetry.TrackSongTransfer(in row);
                telemetrySendEvents.Clear();
            }
            var receiver = service.Endpoint.Receiver;
            if (receiver.EventSerial != telemetryRecvCursor)
            {
                receiver.ReadEvents(ref telemetryRecvCursor, telemetryRecvEvents);
                foreach (var ev in telemetryRecvEvents)
                    if (ev.Kind == SongTransferEventKind.Closed &&
                        SongTransferTelemetry.FromReceive(ev.Status, out var row))
                        Telemetry.TrackSongTransfer(in row);
                telemetryRecvEvents.Clear();
            }
        }

        /// The shared audio folder for the current settings folder,
        /// resolved once and cached. A failure is logged and returns null;
        /// the next call tries again.
        static string OfferStoreDir()
        {
            // The check and the write are not atomic, so two threads may both resolve the folder.
            // Both store a resolved value.
            var cached = Volatile.Read(ref offerStoreDir);
            if (cached != null) return cached;
            try
            {
                cached = SharedAudioLocation.Resolve(AppSetting.CurrentSettingDir);
            }
            catch (Exception ex)
            {
                AppLog.Warn("BgmFollow", "置き場のフォルダを決められない (拡張子だけで置き場の曲を見分ける)", ex);
                // Null is not cached, so the next call resolves the folder again.
                return null;
            }
            Volatile.Write(ref offerStoreDir, cached);
            return cached;
        }

        /// One receiver row per present peer with a known state, unless an
        /// operator-owned requester is already running for that peer.
        void EnsureReceiverRows(ConnectionInfo[] snapshot, long nowMs)
        {
            if (snapshot == null) return;
            // Candidates are copied under peersLock and used after it is released, so peersLock is
            // never held while requestersLock is taken.
            receiverCandidates.Clear();
            lock (peersLock)
                foreach (var kv in peerStates)
                    receiverCandidates.Add((kv.Key, kv.Value.Conn));
            foreach (var (key, conn) in receiverCandidates)
            {
                // Skips this player, peers that already have a row, and peers absent from the
                // snapshot.
                if (conn.IsMe || renders.ContainsKey(key) || Array.IndexOf(snapshot, conn) < 0) continue;
                lock (requestersLock)
                {
                    if (requesters.TryGetValue(key, out var existing) && !existing.Auto
                        && existing.Conn == conn && existing.Requester.Phase != BgmFollowRequesterPhase.Idle)
                        continue;// an operator's requester owns this peer
                }
                // Matches are kept per connection object and shared by every receiver made for
                // that connection.
                var matches = passedMatchesByPeer.GetValue(conn,
                    static _ => new HashSet<string>(StringComparer.Ordinal));
                renders[key] = new RenderEntry(key, conn, nowMs)
                {
                    Receiver = new BgmFollowReceiver(NextRequestId, matches) { PeerName = conn.UserName },
                    Phase = "idle"
                };
            }
            receiverCandidates.Clear();
        }

        /// Rows holding a slot — a row without a receiver counts, as does
        /// one whose receiver is active.
        int CountOccupiedRows()
        {
            int n = 0;
            foreach (var rs in renders.Values)
                if (rs.Receiver == null || BgmFollowReceiver.IsActive(rs.Receiver.Stage)) n++;
            return n;
        }

        /// Whether any row has a receiver at all, following or not.
        bool HasReceiverRows()
        {
            foreach (var rs in renders.Values)
                if (rs.Receiver != null) return true;
            return false;
        }

        /// Nobody listening: the tap schedule is cleared (waking the tap
        /// when it had anything), and fade gains, card notices and kept ids
        /// are reset.
        void IdleReceiverSide()
        {
            // The tap is woken only when clearing removed something.
            if (tapSchedule.Clear()) tapWake.Set();
            ClearLeaveFadeGains();
            ClearCardNotices();
            UpdateKeepIds();
        }

        /// The player's current route onto the local BGM bus.
        static BgmFollowLocalPath ReadLocalPath(AsioManager asio,
            NativeBridge.NativeAudioCoreBridge core)
        {
            if (AppSetting.Instance.IsVstAudioInputMode) return BgmFollowLocalPath.VstInput;
            if (asio == null || core == null) return BgmFollowLocalPath.NoNativeCore;
            if (!asio.IsNativeMonitorBgmActive) return BgmFollowLocalPath.ManagedMonitor;
            var engine = AudioEngine.Instance;
            return engine.IsBroadcastRunning && !engine.UsingNativeBroadcastMixer
                ? BgmFollowLocalPath.ManagedBroadcast
                : BgmFollowLocalPath.Native;
        }

        bool TickReceiverRow(RenderEntry e, bool present, RabbitHoleClient client,
            AsioManager asio, NativeBridge.NativeAudioCoreBridge core, long nowMs,
            bool followEnabled, BgmFollowLocalPath localPath, ref BgmFollowSlotCounter slots)
        {
            var r = e.Receiver;
            if (!present)
            {
                // A departed peer's receiver is told under requestersLock because the receiver
                // shares its requester with that map. The row is then reported dead.
                lock (requestersLock) r.OnPeerLeft(nowMs);
                e.PeerGone = true;
                return false;
            }
            var requester = r.Requester;
            lock (requestersLock)
            {
                // A requester of a different object under this key is either yielded to or
                // replaced with this row's own.
                if (requesters.TryGetValue(e.Key, out var existing) && !ReferenceEquals(existing.Requester, requester))
                {
                    if (!existing.Auto && existing.Conn == e.Conn && existing.Requester.Phase != BgmFollowRequesterPhase.Idle)
                    {
                        /// An operator already owns this seat (`DebugRequest`);
                        /// never swap it out for an auto one -- this row's
                        /// own requester is cancelled instead.
                        requester.Cancel(nowMs);
                        return false;
                    }
                    // The auto requester takes the seat when the existing one is auto, belongs to
                    // another connection, or is idle.
                    requesters[e.Key] = new RequesterEntry(e.Conn, requester, true);
                }
                else if (existing == null) requesters[e.Key] = new RequesterEntry(e.Conn, requester, true);
            }

            /// The index is re-resolved every pass, so a peer that
            /// reappears under a different index is noticed, not assumed
            /// unchanged.
            var peerIndex = -1;
            if (client != null && client.TryGetNativePeerIndex(e.Conn.UserName, out var n)) peerIndex = n;
            if (peerIndex != e.PeerIndex)
            {
                // Only a change from a known index counts; the first resolution from -1 does not.
                if (e.PeerIndex >= 0) e.IndexChanges++;
                e.PeerIndex = peerIndex;
            }
            var obs = BuildObservation(e, peerIndex, asio, core, nowMs, followEnabled, localPath);
            /// The remote player's latest state, noted for transfers.
            var lastState = e.LastState;
            transfers.NotePeer(e.Key, e.Conn.TransferPeer, lastState?.SoundId, lastState != null);
            // The remote offer flag and the local receive setting, observed
            // under requestersLock together with the step below.
            var sawOffer = ReceiveOfferedOn(AppSetting.Instance.bgmFollowSetting);
            bool wasIdle;
            BgmFollowDirective directive;
            lock (requestersLock)
            {
                r.ObserveTransferEdges(ref e.OfferWatch, lastState?.OfferTransfer == true, sawOffer);
                // Idle is read in the same lock as Step, so the slot is taken exactly once, on the
                // idle-to-active edge.
                wasIdle = r.Stage == BgmFollowStage.Idle;
                directive = r.Step(nowMs, in obs, slots.Available);
            }
            if (wasIdle && r.Stage != BgmFollowStage.Idle) slots.Take();
            e.LastDirective = directive;
            ApplyReceiverDirective(e, in directive, peerIndex, core, nowMs);
            e.CardNoticePlaying = BgmFollowCardNotice.IsPlayingLocal(r.Stage, in obs);
            e.CardNoticeAddBack = obs.AddBackConfigured;
            e.CardNoticeMonitorState = obs.MonitorState;
            e.CardNoticeMonitorVoiceOnly = obs.MonitorVoiceOnly;
            e.CardNotice.Update(e.CardNoticePlaying, nowMs);
            e.AutoApplySegmentValid = obs.MonitorHasRun;
            // With no monitor run, the segment is 0 and marked invalid.
            e.AutoApplySegment = obs.MonitorHasRun ? BgmFollowAutoApplyNow.SegmentKey(e.SongTag, obs.MonitorSegStart) : 0;
            /// An idle row with following off is dropped; everything else
            /// survives until its peer leaves.
            if (!followEnabled && r.Requester.Phase == BgmFollowRequesterPhase.Idle
                && r.Stage == BgmFollowStage.Idle)
                return false;
            return true;
        }
    }
}
