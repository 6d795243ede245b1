/*
 * Holds the nested types and static state used by the room background-music follow service: peer
 * advertisements, local sender state, queued inbound datagrams, requester entries, offer
 * preparation results and status snapshots. GetVoiceLagStatus rebuilds a voice-lag snapshot from
 * one packed int, so its main fields come from a single atomic read without a lock.
 * ConnectionProbe lets follow logic check whether a peer is in a connection snapshot and write a
 * voice-only lease onto that connection.
 */
using System;
using System.Threading;

namespace PribeZa
{
    // Room-only background-music follow.
    internal sealed partial class BgmFollowService
    {
        internal static VoiceLagStatus GetVoiceLagStatus()
        {
            // Layout of the packed value: bits 16 and up hold the lag plus one, bits 8–15 hold the
            // reason byte and bits 0–7 hold another byte. A value of zero means no status. For
            // example, 0x00030205 decodes to set, lag 2, reason 2, low byte 5.
            int packed = Volatile.Read(ref voiceLagPacked);
            // The change counter is read separately from packed, so it may come from a later
            // update than the other fields.
            return new VoiceLagStatus(packed != 0, (packed >> 16) - 1, (byte)(packed & 0xFF),
                (SyncPremisePolicy.Reason)(byte)((packed >> 8) & 0xFF),
                Volatile.Read(ref voiceLagChanges));
        }
        /// <summary>
        /// Lazy in its default thread-safe mode, so the service is built once, on first access.
        /// </summary>
        private static readonly Lazy<BgmFollowService> lazy = new(() => new BgmFollowService());
        private static readonly int[] BurstOffsetsMs = { 0, 50, 150 };
        private static readonly float[] leaveFadeGains = new float[16];

        /// <summary>
        /// Carries the outcome for one path: Record when identity succeeded, Error when it failed.
        /// </summary>
        private sealed class IdentityArrival
        {
            public string Path = "";
            public SongIdentityRecord? Record;
            public string? Error;
        }

        /// <summary>
        /// Length is kept apart from Data, so the array can be larger than the payload. Tick
        /// records when the datagram was queued.
        /// </summary>
        private readonly struct Inbound
        {
            public readonly ConnectionInfo Conn;
            public readonly byte[] Data;
            public readonly int Length;
            public readonly long Tick;
            public Inbound(ConnectionInfo conn, byte[] data, int length, long tick)
            {
                Conn = conn; Data = data; Length = length; Tick = tick;
            }
        }

        // Latest valid advertisement from one room peer.
        internal sealed class PeerBgmState
        {
            public ConnectionInfo? Conn;
            public BgmStateMessage? State;
            public string Key = "";
            public string Name = "";
            public long FirstTick;
            public long ReceivedTick;
            public long AcceptedTick;
            public long Packets;
            public long StaleDrops;
            public readonly BgmFollowBuildHistory History = new();
        }

        // Exact local sender state.
        internal sealed class SenderStatus
        {
            public bool Loaded;
            public string? FileName;
            public SongIdentityRecord? Identity;
            public bool IdentityPending;
            public string? IdentityError;
            public BgmStateMessage? Message;
            public bool Active;
            public uint Rev;
            public uint LastSentRev;
            public int LastSendTargets;
            public int LastSkippedPeers;
            public long SentDatagrams;
            public int DatagramBytes;
            /// <summary>
            /// Starts at -1 until a send is recorded.
            /// </summary>
            public long LastSentAgoMs = -1;
        }

        internal readonly record struct PeerStatusRow(
            string Name,
            ConnectionInfo Conn,
            BgmStateMessage State,
            long AgeMs,
            long Packets,
            long StaleDrops,
            string MatchStatus,
            string MatchFileName);

        /// <summary>
        /// A struct implementing the probe interface, so generic code can call it without boxing.
        /// </summary>
        private struct ConnectionProbe : IBgmFollowPeerProbe<ConnectionInfo>
        {
            public ConnectionInfo[]? Snapshot;
            /// <summary>
            /// Returns false when no snapshot is set, and otherwise does a linear search of the
            /// snapshot.
            /// </summary>
            public readonly bool IsPresent(ConnectionInfo peer)
                => Snapshot is not null && Array.IndexOf(Snapshot, peer) >= 0;
            public readonly bool SupportsFollow(ConnectionInfo peer)
                => peer.SupportsBgmFollow;
            public readonly void PublishLease(ConnectionInfo peer, long untilTick,
                uint songTag, byte[] readyBuilds)
            {
                // The until tick is written last. A reader that volatile-reads it first and then
                // the ready builds and song tag sees values at least as new as the ones written
                // with that tick.
                Volatile.Write(ref peer.BgmReadyBuilds, readyBuilds);
                Volatile.Write(ref peer.BgmVoiceOnlySongTag, songTag);
                Volatile.Write(ref peer.BgmVoiceOnlyUntilTick, untilTick);
            }
        }

        /// <summary>
        /// Keeps the message type byte next to the raw bytes, so routing needs no second parse of
        /// the header.
        /// </summary>
        private readonly struct FollowInbound
        {
            public readonly ConnectionInfo Conn;
            public readonly byte Type;
            public readonly byte[] Data;
            public readonly int Length;
            public FollowInbound(ConnectionInfo conn, byte type, byte[] data, int length)
            { Conn = conn; Type = type; Data = data; Length = length; }
        }

        private sealed class RequesterEntry
        {
            public readonly ConnectionInfo Conn;
            public readonly BgmFollowRequester Requester;
            public readonly bool Auto;
            /// <summary>
            /// Auto defaults to false, so only callers that pass true mark an entry as automatic.
            /// </summary>
            public RequesterEntry(ConnectionInfo conn, BgmFollowRequester requester, bool auto = false)
            { Conn = conn; Requester = requester; Auto = auto; }
        }

        // Local compact status.
        internal readonly record struct FollowLocalStatus(
            BgmFollowSenderConditions Conditions,
            int VoiceOnlyPeers,
            BgmFollowReason PathBlockPending);

        internal readonly record struct FollowCounters(
            long RequestsReceived, long RepliesReceived, long RepliesSent,
            long RequestsSent, long Duplicates, long Stale, long DecodeErrors,
            long Rejected, long InboundDrops, long RepliesUnmatched,
            long UnsentNoCapability);

        /// <summary>
        /// Follows the same pattern as IdentityArrival: a path plus either a prepared offer or an
        /// error text.
        /// </summary>
        private sealed class OfferPrep
        {
            public string Path = "";
            public FollowOfferPrepResult Result;
            public SongTransferOffer? Offer;
            public string? Error;
        }

        internal readonly partial record struct OfferStatus(
            bool GateOpen, OfferBlocker Gate, OfferBlocker Blocker, bool CloudActive, string Visibility,
            bool SettingOn, bool RightsConfirmed, bool OfferOpen, bool DebugHolds,
            SongTransferOffer? Current, bool CurrentPrepDone, FollowOfferPrepResult CurrentPrep,
            FollowNextOfferState NextState, SongTransferOffer? Next, string? NextError,
            int Recipients, bool Advertised, long EnabledCalls, long OfferCalls, long RecipientCalls,
            FollowRoomOverride RoomOverride);
    }
}
