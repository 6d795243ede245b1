/*
 * Holds the follow service's shared state as fields, grouped by the lock object that guards each
 * group: peer states, requesters, the inbound follow ring, sender status, offers, transfer
 * telemetry, receiver render state, card notices, the tap thread and kept ids. String-keyed
 * dictionaries compare ordinally. ConnectionKey reduces a connection to its user name, so
 * connections with the same user name share one entry. Static fields are shared by every instance
 * of the class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using PribeZa.NativeBridge;

namespace PribeZa
{
    // The service's state, as its partial files use it.
    internal sealed partial class BgmFollowService
    {
        /// <summary>
        /// A 50 ms interval, which is twenty intervals per second.
        /// </summary>
        const int TapReadIntervalMs = 50;

        // Peers' advertised states (peersLock).
        readonly object peersLock = new();
        /// <summary>
        /// Ordinal comparison is case-sensitive, so keys "ab" and "AB" are separate entries.
        /// </summary>
        readonly Dictionary<string, PeerBgmState> peerStates = new(StringComparer.Ordinal);

        // Requesters, one per connection key (requestersLock).
        readonly object requestersLock = new();
        readonly Dictionary<string, RequesterEntry> requesters = new(StringComparer.Ordinal);
        long requestIdCounter;

        // Follow requests/replies taken off the receive thread: a ring of 64 (followInboundLock).
        readonly object followInboundLock = new();
        /// <summary>
        /// The array is readonly and fixed at 64 slots and never grows. Head and count describe its
        /// occupied part, so the count must stay within 0 to 64.
        /// </summary>
        readonly FollowInbound[] followInbound = new FollowInbound[64];
        int followInboundHead, followInboundCount;
        long followInboundDrops;
        long followRequestsReceived, followRepliesReceived, followRepliesSent, followRequestsSent;
        long followDuplicates, followStale, followDecodeErrors, followRejected;
        long followRepliesUnmatched, followUnsentNoCapability;

        readonly BgmFollowGrantTable<ConnectionInfo> grants = new();
        readonly List<ConnectionInfo> followerScratch = new();
        readonly List<SongTransferPeer> recipientScratch = new();

        // Sender side status (statusLock).
        readonly object statusLock = new();
        BgmFollowSenderConditions lastFollowConditions;
        int lastVoiceOnlyPeers;
        BgmFollowReason lastPathBlockPending;
        OfferStatus offerStatus;
        /// <summary>
        /// The volatile keyword makes each read see the latest reference without taking statusLock.
        /// Reading lastPath and then identity, one after the other, may still give values from two
        /// different updates.
        /// </summary>
        volatile string lastPath;
        volatile SongIdentityRecord identity;

        // Offer of the current/next song to followers.
        readonly FollowOfferSlots offerSlots = new();
        readonly GenerationSlot<OfferPrep> arrivedCurrentOffer = new();
        readonly GenerationSlot<OfferPrep> arrivedNextOffer = new();
        long currentPrepGen;
        FollowOfferDriver offerDriver;
        SongTransferService offerDriverService;
        bool offerGateOpen;
        string offerReadyPath;
        /// <summary>
        /// Static, so there is one directory for all instances rather than one per service.
        /// </summary>
        static string offerStoreDir;

        // Transfer telemetry cursors.
        SongTransferService telemetryService;
        long telemetrySendCursor, telemetryRecvCursor;
        readonly List<SongTransferSendEvent> telemetrySendEvents = new();
        readonly List<SongTransferReceiveEvent> telemetryRecvEvents = new();

        // Receiver rows and their render state (renderLock).
        readonly object renderLock = new();
        readonly Dictionary<string, RenderEntry> renders = new(StringComparer.Ordinal);
        readonly List<(string Key, ConnectionInfo Conn)> receiverCandidates = new();
        /// <summary>
        /// Entries do not keep a ConnectionInfo alive; once a connection is collected, its set goes
        /// with it. Keys are matched by reference identity, not by Equals.
        /// </summary>
        readonly ConditionalWeakTable<ConnectionInfo, HashSet<string>> passedMatchesByPeer = new();
        NativeAudioCoreBridge renderCore;
        BgmFollowLocalPath lastLocalPath;
        readonly Dictionary<int, RenderSlot> configured = new();
        readonly Dictionary<int, NativeAudioCoreInterop.SsAudioFollowSegment[]> configuredSegments = new();
        readonly Dictionary<int, BgmClickStage> configuredClicks = new();
        readonly Dictionary<int, (RenderSlot Slot, RenderEntry Entry)> desiredScratch = new();
        readonly List<RenderEntry> removeScratch = new();
        readonly List<RenderEntry> dropScratch = new();
        readonly List<int> indexScratch = new();
        readonly BgmFollowPcmStore pcmStore = new();
        readonly BgmFollowFloatCacheStore floatCaches = new();
        readonly BgmFollowOutputSlots<RenderEntry> outputSlots = new();
        readonly FollowTransferWants transfers = new();
        long renderCoreChanges, configureCalls, configureFailures, unconfigureCalls, renderCollects;
        long segmentTableCalls, segmentTableFailures;
        long followClickStages, followClickFailures;
        long releasesMixed, releasesTimeout, releasesNotRendering, releasesNotRequested;
        BgmFollowReleaseOutcome lastReleaseOutcome;
        long separateApplyNowSent, separateStatusReads;
        static long separateApplyNowSerial;
        static SeparateAnnounce separateAnnounce;
        bool leaveFadeAny;

        // Card notices read by the member cards (cardNoticeLock).
        readonly object cardNoticeLock = new();
        readonly HashSet<ConnectionInfo> cardNoticeConns = new();

        // The match tap thread.
        readonly BgmFollowTapScheduler<NativeAudioCoreBridge> tapSchedule = new();
        /// <summary>
        /// Starts unsignaled. Each Set releases one waiting thread and then resets, and several
        /// Sets before a wait count as one.
        /// </summary>
        readonly AutoResetEvent tapWake = new(false);
        BgmFollowTapWorker<NativeAudioCoreBridge> tapWorker;
        Thread tapThread;
        int tapErrorCount;

        // Ids the shared audio store keeps while a follow uses them.
        Func<string, bool> keepFunc;
        SongTransferService keepHookedService;
        /// <summary>
        /// Starts as an empty array, so it is never null before the first assignment.
        /// </summary>
        string[] keepIds = Array.Empty<string>();
        readonly List<string> keepScratch = new();

        // Voice lag published for the BGM state (see PublishVoiceLag).
        static int voiceLagPacked;
        static int voiceLagChanges;

        /// <summary>
        /// Uses only the user name, so two ConnectionInfo objects with the same name give the same
        /// key.
        /// </summary>
        static string ConnectionKey(ConnectionInfo conn) => conn.UserName;
    }
}
