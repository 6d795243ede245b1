using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace PribeZa
{
    /// <summary>
    /// Mutable state is guarded per group: probe RTT and dwell filters, audio status, each stat
    /// ring, the probe clock and the sweep target each have their own lock, while single scalars
    /// read by pollers go through Volatile or Interlocked.
    /// </summary>
    public class ConnectionInfo
    {
        /// <summary>
        /// Written by PublishFollowSync and read by FollowSyncPacked; the packing is decided by
        /// callers, this class only stores the int.
        /// </summary>
        private int followSyncPacked;
        private const int FloatNaNBits = -4194304;       // 0xFFC00000, float NaN
        private const int FloatMinusOneBits = -1082130432; // 0xBF800000, -1f
        /// <summary>
        /// The float values below are stored as raw 32-bit patterns, so each read or write is one
        /// volatile int operation; levels and meters start as NaN and lag values start at -1 until
        /// something is published.
        /// </summary>
        private int followOutputLevelBits = FloatNaNBits;
        private int followLagTakenBits = FloatMinusOneBits;
        private int followBroadcastLagTakenBits = FloatMinusOneBits;
        private int followBgmSectionShown;
        private int followBgmBroadcastSplit;
        private int followBgmMeterLBits = FloatNaNBits;
        private int followBgmMeterRBits = FloatNaNBits;
        private int followBgmBroadcastMeterLBits = FloatNaNBits;
        private int followBgmBroadcastMeterRBits = FloatNaNBits;
        internal SyncFollowLag.VoiceLagPairing FollowVoiceLagPairing;
        /// <summary>
        /// A plain flag set by NoteFollowSyncRead and consumed by CommitFollowSyncRead;
        /// followSyncRequestedReads counts the commits that found it set.
        /// </summary>
        private bool followSyncReadRequested;
        private long followSyncRequestedReads;

        /// <summary>
        /// Skipping the write when the value is unchanged leaves the field untouched for repeated
        /// identical publishes.
        /// </summary>
        internal void PublishFollowSync(int packed)
        {
            var current = Volatile.Read(ref followSyncPacked);
            if (current != packed) Volatile.Write(ref followSyncPacked, packed);
        }

        internal int FollowSyncPacked => Volatile.Read(ref followSyncPacked);

        internal void PublishFollowOutputLevel(float level) =>
            Volatile.Write(ref followOutputLevelBits, BitConverter.SingleToInt32Bits(level));

        /// <summary>
        /// Publishes level and lag together; a negative, NaN or infinite lag is stored as -1f, so
        /// readers can treat a negative FollowLagTakenMs as no value. Example: 12.5 stores 12.5f,
        /// while -3 or NaN stores -1f.
        /// </summary>
        internal void PublishFollowOutput(float level, double lagTakenMs)
        {
            PublishFollowOutputLevel(level);

            var lag = lagTakenMs >= 0d && double.IsFinite(lagTakenMs)
                ? (float)lagTakenMs
                : -1f;
            Volatile.Write(ref followLagTakenBits, BitConverter.SingleToInt32Bits(lag));
        }

        internal float FollowOutputLevel => BitConverter.Int32BitsToSingle(Volatile.Read(ref followOutputLevelBits));
        internal float FollowLagTakenMs => BitConverter.Int32BitsToSingle(Volatile.Read(ref followLagTakenBits));

        /// <summary>
        /// Same sentinel rule as PublishFollowOutput: a lag below zero or not finite becomes -1f.
        /// </summary>
        internal void PublishFollowBroadcastLagTaken(double lagTakenMs)
        {
            var lag = lagTakenMs >= 0d && double.IsFinite(lagTakenMs)
                ? (float)lagTakenMs
                : -1f;
            Volatile.Write(ref followBroadcastLagTakenBits, BitConverter.SingleToInt32Bits(lag));
        }

        internal float FollowBroadcastLagTakenMs =>
            BitConverter.Int32BitsToSingle(Volatile.Read(ref followBroadcastLagTakenBits));

        /// <summary>
        /// The two flags are compared before writing so unchanged values are not rewritten; the
        /// four meter floats are written on every call, NaN included if passed.
        /// </summary>
        internal void PublishFollowBgmSection(
            bool shown,
            bool broadcastSplit,
            float monitorL,
            float monitorR,
            float broadcastL,
            float broadcastR)
        {
            var s = shown ? 1 : 0;
            if (Volatile.Read(ref followBgmSectionShown) != s)
                Volatile.Write(ref followBgmSectionShown, s);

            var split = broadcastSplit ? 1 : 0;
            if (Volatile.Read(ref followBgmBroadcastSplit) != split)
                Volatile.Write(ref followBgmBroadcastSplit, split);

            Volatile.Write(ref followBgmMeterLBits, BitConverter.SingleToInt32Bits(monitorL));
            Volatile.Write(ref followBgmMeterRBits, BitConverter.SingleToInt32Bits(monitorR));
            Volatile.Write(ref followBgmBroadcastMeterLBits, BitConverter.SingleToInt32Bits(broadcastL));
            Volatile.Write(ref followBgmBroadcastMeterRBits, BitConverter.SingleToInt32Bits(broadcastR));
        }

        internal bool FollowBgmSectionShown => Volatile.Read(ref followBgmSectionShown) != 0;
        internal bool FollowBgmBroadcastSplit => Volatile.Read(ref followBgmBroadcastSplit) != 0;
        internal float FollowBgmMeterL => BitConverter.Int32BitsToSingle(Volatile.Read(ref followBgmMeterLBits));
        internal float FollowBgmMeterR => BitConverter.Int32BitsToSingle(Volatile.Read(ref followBgmMeterRBits));
        internal float FollowBgmBroadcastMeterL => BitConverter.Int32BitsToSingle(Volatile.Read(ref followBgmBroadcastMeterLBits));
        internal float FollowBgmBroadcastMeterR => BitConverter.Int32BitsToSingle(Volatile.Read(ref followBgmBroadcastMeterRBits));

        /// <summary>
        /// Only records whether the current read counts; CommitFollowSyncRead turns that into a
        /// counter increment.
        /// </summary>
        internal void NoteFollowSyncRead(bool requestedAndPaired) =>
            followSyncReadRequested = requestedAndPaired;

        /// <summary>
        /// Increments FollowSyncRequestedReads at most once per noted read: the flag is cleared
        /// before the increment, and a commit with no true note returns without counting.
        /// </summary>
        internal void CommitFollowSyncRead()
        {
            if (!followSyncReadRequested) return;
            followSyncReadRequested = false;
            Volatile.Write(ref followSyncRequestedReads, followSyncRequestedReads + 1);
        }

        internal long FollowSyncRequestedReads => Volatile.Read(ref followSyncRequestedReads);

        public string UserId = "";
        public string Avatar = "";
        public string Figure = "";
        public string FigureOverride;
        /// <summary>
        /// The override wins whenever it is non-null, even if empty; otherwise the server figure is
        /// used.
        /// </summary>
        public string EffectiveFigure => FigureOverride ?? Figure;
        public string Role = "";
        public string Address = "";
        public string LocalAddress = "";
        public string RoomName;
        public string UserName;
        public string AddressV6 = "";
        /// <summary>
        /// Unknown until set; its Label is one of the inputs NoteRelayInputs watches.
        /// </summary>
        public PeerNatMapping NatV4 = PeerNatMapping.Unknown;
        /// <summary>
        /// Every use of the LAN address goes through CanUseLan, which requires this proof to be
        /// verified.
        /// </summary>
        internal readonly LanPathValidation LanProof = new();
        /// <summary>
        /// Last server-reported addresses and ports, kept by ReconcileObservedWithServer to tell
        /// whether a refresh changed them.
        /// </summary>
        private string lastServerAddress = "";
        private string lastServerAddressV6 = "";

        /// <summary>
        /// Holds the peer's beacon identity and any observed source address; the observed endpoint
        /// properties are rebuilt from it.
        /// </summary>
        internal readonly PeerIdentityState Identity = new();

        /// <summary>
        /// Text of the last key passed to SetPeerBeaconKey, used to skip decoding the same text
        /// again; beaconBytesIndex starts at -1 so no member index matches before the first signed
        /// beacon is built.
        /// </summary>
        private string peerBeaconKeyText = "";
        private int beaconBytesIndex = -1;

        public int MemberIndex;
        public MicLevelHistory RemoteMicLevels;
        public byte RemoteMicLevelFlags;
        public int Port;
        public int LocalPort;
        public int PortV6;
        /// <summary>
        /// When set, IPv4 destinations are serialized as IPv4-mapped IPv6 addresses; see
        /// BuildSendSocketAddress.
        /// </summary>
        internal static bool SendViaDualModeSocket;

        /// <summary>
        /// Endpoints are parsed from the address strings by RefreshEndPoints; the SocketAddress
        /// forms are the pre-serialized send destinations.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; private set; }
        public IPEndPoint LocalEndPoint { get; private set; }
        public IPEndPoint ObservedEndPoint { get; private set; }
        public IPEndPoint RemoteEndPointV6 { get; private set; }
        public SocketAddress RemoteSocketAddress { get; private set; }
        public SocketAddress LocalSocketAddress { get; private set; }
        public SocketAddress ObservedSocketAddress { get; private set; }
        public SocketAddress RemoteSocketAddressV6 { get; private set; }

        /// <summary>
        /// Returns null for a null endpoint. With SendViaDualModeSocket on, an IPv4 endpoint
        /// becomes its IPv4-mapped IPv6 form with the same port, so an IPv6 dual-mode socket can
        /// send to it; IPv6 endpoints, and everything when the flag is off, serialize unchanged.
        /// </summary>
        internal static SocketAddress BuildSendSocketAddress(IPEndPoint ep)
        {
            if (ep == null) return null;
            if (SendViaDualModeSocket && ep.AddressFamily == AddressFamily.InterNetwork)
                return new IPEndPoint(ep.Address.MapToIPv6(), ep.Port).Serialize();
            return ep.Serialize();
        }

        /// <summary>
        /// Numeric copies of the parsed endpoints, filled by RefreshEndPoints, let source matching
        /// compare integers instead of IPAddress objects; each has-flag is false when the endpoint
        /// is missing or its conversion fails.
        /// </summary>
        private bool hasRemoteEndPointV4;
        private bool hasLocalEndPointV4;
        private uint remoteEndPointAddressV4;
        private uint localEndPointAddressV4;
        private bool hasRemoteEndPointV6;
        private ulong remoteEndPointV6Hi;
        private ulong remoteEndPointV6Lo;
        public bool IsMe;
        private int lastServerPort;
        private int lastServerPortV6;
        /// <summary>
        /// Decoded beacon key, or null when the text is empty, not base64 or under 16 bytes.
        /// </summary>
        public byte[] PeerBeaconKey;
        /// <summary>
        /// Cached signed beacon plus the key reference, member index and nonce it was built for.
        /// </summary>
        private byte[] beaconBytes;
        private byte[] beaconBytesKey;
        private ulong beaconBytesNonce;

        public DateTime LastUpdate;
        public double PingTime;
        public double ProbeRttRawMs;
        public double ProbeRttMs;
        public long ProbeRttUpdatedAtTick;
        public long PingUpdatedAtTick;
        /// <summary>
        /// Counts reliable samples up to 1000 and then stays there.
        /// </summary>
        public int ProbeRttReliableSamples;
        public long ProbeRttReliableAtTick;
        /// <summary>
        /// Probe RTT smoothing: a median over the last five reliable raw samples, then an
        /// exponential step that follows rises (0.55) faster than falls (0.2).
        /// </summary>
        private const int ProbeRttFilterWindow = 5;
        private const double ProbeRttAttackAlpha = 0.55d;
        private const double ProbeRttReleaseAlpha = 0.2d;
        private readonly double[] probeRttFilterRing = new double[ProbeRttFilterWindow];
        private int probeRttFilterHead;
        private int probeRttFilterCount;
        /// <summary>
        /// Also guards the dwell and net RTT filters in UpdateSplitLatency.
        /// </summary>
        private readonly object probeRttFilterLock = new();
        public double PeerDwellRawMs;

        private readonly DwellFilter peerDwellFilter = new DwellFilter(ProbeRttFilterWindow);
        private readonly DwellFilter selfDwellFilter = new DwellFilter(ProbeRttFilterWindow);
        private readonly NetRttFilter netRttFilter = new NetRttFilter();
        /// <summary>
        /// Guards only the peerAudioStatus reference and its sequence check.
        /// </summary>
        private readonly object audioStatusLock = new();
        private PeerAudioStatus peerAudioStatus;

        public int MicOffsetMs; // this user's mic-clock minus mine (+ = theirs is ahead), smoothed; may be unset
        public byte PeerCapabilities; // peer capability bits, from beacon
        public bool PeerCapabilitiesKnown;
        public double ForwardLatencyMs;  // me to peer: (netRtt/2) + peerDwell — from last split or 0
        public double BackwardLatencyMs; // peer to me: (netRtt/2) + selfDwell
        public double NetRttMs;          // (probeRtt − selfDwell − peerDwell), filtered
        public double PeerDwellMs;       // peer's own probe dwell, filtered
        public double SelfDwellMs;       // my probe dwell, filtered
        public double RawSelfDwellMs;    // unfiltered self dwell
        public double NetRttRawMs;       // unfiltered NetRTT
        public bool HasSplitLatency;     // set once a reliable split has been applied

        /// <summary>
        /// Field initializers run first; Update stamps LastUpdate and RefreshEndPoints derives
        /// every endpoint from address and port, so an empty address or port 0 leaves
        /// RemoteEndPoint null.
        /// </summary>
        public ConnectionInfo(string roomName, string userName, string address = "", int port = 0)
        {
            RoomName = roomName;
            UserName = userName;
            Address = address;
            Port = port;
            Update();
            RefreshEndPoints();
        }

        public void DebugDump()
        {
        }

        public void Update()
        {
            LastUpdate = DateTime.Now;
        }

        /// <summary>
        /// Seconds since the last Update, as a fraction; right after construction it is near zero.
        /// </summary>
        public double GetElapsedTime()
        {
            return (DateTime.Now - LastUpdate).TotalSeconds;
        }

        /// <summary>
        /// Must run after changing Address, Port, LocalAddress, LocalPort, AddressV6 or PortV6,
        /// because endpoint and source matching read only the cached endpoints and numeric copies
        /// built here. The IPv6 endpoint is serialized directly since it never needs mapping. The
        /// reconcile step runs last because it compares against the fresh numeric copies.
        /// </summary>
        public void RefreshEndPoints()
        {
            RemoteEndPoint = TryBuildEndPoint(Address, Port);
            LocalEndPoint = TryBuildEndPoint(LocalAddress, LocalPort);
            RemoteEndPointV6 = TryBuildEndPoint(AddressV6, PortV6);
            RemoteSocketAddress = BuildSendSocketAddress(RemoteEndPoint);
            LocalSocketAddress = BuildSendSocketAddress(LocalEndPoint);
            RemoteSocketAddressV6 = RemoteEndPointV6?.Serialize();
            hasRemoteEndPointV4 = RemoteEndPoint != null && RabbitHoleClient.TryGetIPv4AddressValue(RemoteEndPoint.Address, out remoteEndPointAddressV4);
            hasLocalEndPointV4 = LocalEndPoint != null && RabbitHoleClient.TryGetIPv4AddressValue(LocalEndPoint.Address, out localEndPointAddressV4);
            hasRemoteEndPointV6 = RemoteEndPointV6 != null && RabbitHoleClient.TryGetIPv6Words(RemoteEndPointV6.Address, out remoteEndPointV6Hi, out remoteEndPointV6Lo);
            ReconcileObservedWithServer();
        }

        // A peer that re-registers gets a fresh server-reported address; the request-time
        // observed NAT mapping no longer applies.
        private void ReconcileObservedWithServer()
        {
            // True when any published address or port differs from what the previous refresh
            // recorded; on the first refresh the recorded values are empty and zero, so a
            // non-empty address counts as a change.
            var changed = !string.Equals(lastServerAddress, Address, StringComparison.Ordinal)
                || lastServerPort != Port
                || !string.Equals(lastServerAddressV6, AddressV6, StringComparison.Ordinal)
                || lastServerPortV6 != PortV6;
            // The new values are recorded before the early return, so they are kept even when
            // nothing has been observed.
            lastServerAddress = Address ?? "";
            lastServerPort = Port;
            lastServerAddressV6 = AddressV6 ?? "";
            lastServerPortV6 = PortV6;

            if (!Identity.HasObserved) return;
            // For whichever family the observed address has, this is true when it equals the
            // published endpoint of that family, address and port alike.
            var sameAsPublishedV4 = Identity.ObservedIsV4
                ? hasRemoteEndPointV4 && remoteEndPointAddressV4 == Identity.ObservedV4 && Port == Identity.ObservedPort
                : hasRemoteEndPointV6 && remoteEndPointV6Hi == Identity.ObservedV6Hi && remoteEndPointV6Lo == Identity.ObservedV6Lo && PortV6 == Identity.ObservedPort;
            // The observed mapping is kept only while the server addresses are unchanged and it
            // differs from the published endpoint.
            if (!changed && !sameAsPublishedV4) return;

            Identity.ClearObserved();
            RebuildObservedEndPoint();
        }

        /// <summary>
        /// Returns null for an empty address, port 0 or text that is not an IP literal; no DNS
        /// lookup is done.
        /// </summary>
        private static IPEndPoint TryBuildEndPoint(string address, int port)
        {
            if (string.IsNullOrEmpty(address) || port == 0) return null;
            return System.Net.IPAddress.TryParse(address, out var ip)
                ? new IPEndPoint(ip, port)
                : null;
        }

        /// <summary>
        /// Compares strings exactly: the public IPv4 pair first, then the LAN pair only while LAN
        /// is usable, then the IPv6 pair only when an IPv6 address is known. Example: a LAN match
        /// while the LAN proof is unverified falls through to the IPv6 check and fails unless that
        /// also matches.
        /// </summary>
        public bool IsSameAddress(string address, int port)
        {
            if (!Address.Equals(address) || Port != port)
            {
                if (!CanUseLan(Environment.TickCount64)
                    || !LocalAddress.Equals(address)
                    || LocalPort != port)
                    return AddressV6.Length > 0 && AddressV6.Equals(address) && PortV6 == port;
            }
            return true;
        }

        /// <summary>
        /// Same candidate order as IsSameAddress but on parsed endpoints; the observed and relay
        /// addresses are not considered here, unlike in MatchSource.
        /// </summary>
        public bool MatchesEndPoint(IPEndPoint ep)
        {
            if (RemoteEndPoint != null && RemoteEndPoint.Port == ep.Port && RemoteEndPoint.Address.Equals(ep.Address))
            {
                return true;
            }

            if (CanUseLan(Environment.TickCount64) && LocalEndPoint != null && LocalEndPoint.Port == ep.Port && LocalEndPoint.Address.Equals(ep.Address))
            {
                return true;
            }

            if (RemoteEndPointV6 != null && RemoteEndPointV6.Port == ep.Port && RemoteEndPointV6.Address.Equals(ep.Address))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the numeric sources a packet from this peer may come from, in the order public
        /// IPv4, LAN (only while usable), IPv6, then either the relay or a usable observed address
        /// but never both; returns how many were written. Entries past the end of dest are dropped,
        /// so a span of 2 gets only the first two that apply.
        /// </summary>
        internal int CollectSources(Span<RabbitHoleClient.PacketSource> dest)
        {
            int n = 0;
            if (hasRemoteEndPointV4 && n < dest.Length)
                dest[n++] = new RabbitHoleClient.PacketSource(true, remoteEndPointAddressV4, 0, 0, Port);
            var now = Environment.TickCount64;
            // No hasLocalEndPointV4 check is needed here because CanUseLan already requires it.
            if (CanUseLan(now) && n < dest.Length)
                dest[n++] = new RabbitHoleClient.PacketSource(true, localEndPointAddressV4, 0, 0, LocalPort);
            if (hasRemoteEndPointV6 && n < dest.Length)
                dest[n++] = new RabbitHoleClient.PacketSource(false, 0, remoteEndPointV6Hi, remoteEndPointV6Lo, PortV6);
            // While a relay endpoint is set, even before it is Active, it replaces the observed
            // address as the extra source.
            if (RelayEndPoint != null && n < dest.Length)
                dest[n++] = new RabbitHoleClient.PacketSource(RelayIsV4, RelayV4, RelayV6Hi, RelayV6Lo, RelayPort);
            else if (HasUsableObserved && n < dest.Length)
                dest[n++] = new RabbitHoleClient.PacketSource(Identity.ObservedIsV4, Identity.ObservedV4,
                    Identity.ObservedV6Hi, Identity.ObservedV6Lo, Identity.ObservedPort);
            return n;
        }

        /// <summary>
        /// True for every match kind, relay included.
        /// </summary>
        internal bool MatchesSource(in RabbitHoleClient.PacketSource ps) => MatchSource(ps) != MatchNone;

        /// <summary>
        /// Codes returned by MatchSource and passed to NoteReceive, which files the arrival time by
        /// kind.
        /// </summary>
        internal const int MatchNone = 0;
        internal const int MatchPublicV4 = 1;
        internal const int MatchLocalV4 = 2;
        internal const int MatchV6 = 3;
        internal const int MatchObserved = 4;
        internal const int MatchRelay = 5;

        /// <summary>
        /// Which declared candidate a datagram arrived from.
        /// </summary>
        internal int MatchSource(in RabbitHoleClient.PacketSource ps)
        {
            // Own relay beats every direct candidate.
            if (MatchesRelay(in ps)) return MatchRelay;
            // Within IPv4 the public endpoint is checked before the LAN one, so a source equal to
            // both is reported as public.
            if (ps.IsV4)
            {
                if (hasRemoteEndPointV4 && Port == ps.Port && remoteEndPointAddressV4 == ps.V4) return MatchPublicV4;
                if (CanUseLan(Environment.TickCount64) && LocalPort == ps.Port && localEndPointAddressV4 == ps.V4) return MatchLocalV4;
            }
            else if (hasRemoteEndPointV6 && PortV6 == ps.Port
                && remoteEndPointV6Hi == ps.V6Hi && remoteEndPointV6Lo == ps.V6Lo)
                return MatchV6;
            // The observed address is only a fallback: it is skipped while a relay endpoint is set
            // or when it is not usable, and an IPv4 source that matched nothing direct still
            // reaches this check.
            if (RelayEndPoint == null && HasUsableObserved
                && Identity.MatchesObserved(ps.IsV4, ps.V4, ps.V6Hi, ps.V6Lo, ps.Port))
                return MatchObserved;
            return MatchNone;
        }

        /// <summary>
        /// Null is treated as empty; repeating the last text returns at once, so the key array
        /// keeps its identity and the cached signed beacon stays valid.
        /// </summary>
        internal void SetPeerBeaconKey(string base64)
        {
            base64 ??= "";
            if (string.Equals(base64, peerBeaconKeyText, StringComparison.Ordinal)) return;
            peerBeaconKeyText = base64;
            byte[] key = null;
            if (base64.Length > 0)
            {
                try { key = Convert.FromBase64String(base64); }
                catch (FormatException) { key = null; }
            }
            // Keys shorter than 16 bytes, and text that fails to decode, leave PeerBeaconKey null,
            // which makes BeaconBytesFor fall back to the unsigned beacon.
            PeerBeaconKey = key is { Length: >= 16 } ? key : null;
        }

        /// <summary>
        /// Returns the unsigned payload when there is no key. Otherwise the signed beacon is
        /// rebuilt only when the key array (compared by reference), the local member index or the
        /// nonce changed; the cached array itself is returned, so callers must not modify it.
        /// </summary>
        internal byte[] BeaconBytesFor(in PeerIdentity local, byte[] unsigned)
        {
            var key = PeerBeaconKey;
            if (key == null) return unsigned;
            if (beaconBytes == null || !ReferenceEquals(key, beaconBytesKey)
                || beaconBytesIndex != local.MemberIndex || beaconBytesNonce != local.Nonce)
            {
                beaconBytes = Encoding.UTF8.GetBytes(local.ToBeacon(key));
                beaconBytesKey = key;
                beaconBytesIndex = local.MemberIndex;
                beaconBytesNonce = local.Nonce;
            }
            return beaconBytes;
        }

        /// <summary>
        /// The tag is checked against the current key, and the result is passed on together with
        /// whether a tag was present at all; Identity decides the verdict. Only LearnAddress
        /// changes the observed address here, so only then are the observed endpoints rebuilt.
        /// </summary>
        internal PeerIdentityVerdict HandleBeacon(in PeerIdentity identity, bool sourceMatched,
            in RabbitHoleClient.PacketSource ps, long nowTick, string tag = null)
        {
            var tagOk = PeerIdentity.VerifyBeaconTag(PeerBeaconKey, identity, tag);
            var verdict = Identity.OnBeacon(identity, sourceMatched, nowTick,
                ps.IsV4, ps.V4, ps.V6Hi, ps.V6Lo, ps.Port,
                tagged: tag != null, tagValid: tagOk);
            if (verdict == PeerIdentityVerdict.LearnAddress) RebuildObservedEndPoint();
            return verdict;
        }

        /// <summary>
        /// Keeps ObservedEndPoint and ObservedSocketAddress in step with Identity, and both become
        /// null when nothing is observed. An IPv4 observed address goes through
        /// BuildSendSocketAddress so it follows the dual-mode mapping; IPv6 is serialized directly.
        /// </summary>
        private void RebuildObservedEndPoint()
        {
            if (!Identity.HasObserved)
            {
                ObservedSocketAddress = null;
                ObservedEndPoint = null;
                return;
            }
            var src = new RabbitHoleClient.PacketSource(Identity.ObservedIsV4, Identity.ObservedV4,
                Identity.ObservedV6Hi, Identity.ObservedV6Lo, Identity.ObservedPort);
            var ep = RabbitHoleClient.CreateEndPointFromSource(src);
            ObservedEndPoint = ep;
            ObservedSocketAddress = ep.AddressFamily == AddressFamily.InterNetwork
                ? BuildSendSocketAddress(ep)
                : ep.Serialize();
        }

        /// <summary>
        /// Non-positive or non-finite samples are ignored entirely. Unreliable samples update only
        /// the raw value and its timestamp; reliable ones also enter the median-then-smooth filter.
        /// </summary>
        public void UpdateProbeRtt(double rawRttMs, bool reliable = true)
        {
            if (!double.IsFinite(rawRttMs) || rawRttMs <= 0)
            {
                return;
            }

            lock (probeRttFilterLock)
            {
                ProbeRttRawMs = rawRttMs;
                ProbeRttUpdatedAtTick = Environment.TickCount64;
                if (!reliable)
                {
                    return;
                }

                ProbeRttReliableAtTick = ProbeRttUpdatedAtTick;
                if (ProbeRttReliableSamples < 1000)
                {
                    ProbeRttReliableSamples++;
                }

                // Head wraps modulo 5 and count stops at 5. Until the ring is full, head equals
                // count, so slots 0 to count-1 are exactly the filled ones and copying from index
                // 0 is correct.
                probeRttFilterRing[probeRttFilterHead] = rawRttMs;
                probeRttFilterHead = (probeRttFilterHead + 1) % ProbeRttFilterWindow;
                if (probeRttFilterCount < ProbeRttFilterWindow)
                {
                    probeRttFilterCount++;
                }
                Span<double> windowSorted = stackalloc double[ProbeRttFilterWindow];
                for (int i = 0; i < probeRttFilterCount; i++)
                {
                    windowSorted[i] = probeRttFilterRing[i];
                }
                windowSorted.Slice(0, probeRttFilterCount).Sort();
                // Index count/2 takes the upper middle value for an even count, e.g. samples 30
                // and 50 give 50.
                var median = windowSorted[probeRttFilterCount / 2];
                // The first reliable median is taken as is; later ones move ProbeRttMs by alpha
                // times the gap. Example: from 40 ms, a median of 60 gives 40 + 0.55 × 20 = 51,
                // while a median of 30 gives 40 − 0.2 × 10 = 38.
                if (ProbeRttMs <= 0)
                {
                    ProbeRttMs = median;
                }
                else
                {
                    var alpha = median >= ProbeRttMs ? ProbeRttAttackAlpha : ProbeRttReleaseAlpha;
                    ProbeRttMs += alpha * (median - ProbeRttMs);
                }
            }
        }

        // peerDwell/selfDwell feed the dwell filters. rawSelfDwellMs is the unfiltered
        // latest report, kept for diagnostics.
        public void UpdateSplitLatency(double peerDwellRawMs, double selfDwellRawMs, double rawSelfDwellMs, bool reliable)
        {
            // Raw diagnostics are updated on every report, reliable or not; NetRttRawMs is
            // computed only when both dwells are finite and a raw probe RTT exists.
            RawSelfDwellMs = rawSelfDwellMs;
            if (double.IsFinite(peerDwellRawMs)) PeerDwellRawMs = peerDwellRawMs;
            if (double.IsFinite(peerDwellRawMs) && double.IsFinite(selfDwellRawMs) && ProbeRttRawMs > 0)
                NetRttRawMs = ProbeRttRawMs - peerDwellRawMs - selfDwellRawMs;
            // Unreliable reports stop before the filters and leave the split latency values
            // unchanged.
            if (!reliable) return;

            // A peer dwell larger than the probe RTT is stale; keep it out of the filters.
            if (double.IsFinite(peerDwellRawMs) && ProbeRttRawMs > 0
                && peerDwellRawMs > ProbeRttRawMs + 1)
                return;

            // Both dwell filters are pushed even if one raw value is not finite; what happens to
            // such a value is up to DwellFilter.
            lock (probeRttFilterLock)
            {
                PeerDwellMs = peerDwellFilter.Push(peerDwellRawMs);
                SelfDwellMs = selfDwellFilter.Push(selfDwellRawMs);
            }

            // With both dwells finite, the net RTT is the filtered value of raw probe RTT minus
            // both raw dwells; otherwise it falls back to smoothed probe RTT minus the filtered
            // dwells, clamped at 0.
            double netRttMs;
            if (double.IsFinite(peerDwellRawMs) && double.IsFinite(selfDwellRawMs) && ProbeRttRawMs > 0)
            {
                lock (probeRttFilterLock)
                {
                    netRttMs = netRttFilter.Push(ProbeRttRawMs - peerDwellRawMs - selfDwellRawMs);
                }
            }
            else
            {
                var net = ProbeRttMs - PeerDwellMs - SelfDwellMs;
                netRttMs = net < 0 ? 0 : net;
            }

            // Example: net RTT 42 ms, peer dwell 5 ms and self dwell 3 ms give forward 21 + 5 = 26
            // ms and backward 21 + 3 = 24 ms.
            var half = netRttMs / 2;
            NetRttMs = netRttMs;
            ForwardLatencyMs = half + PeerDwellMs;
            BackwardLatencyMs = half + SelfDwellMs;
            HasSplitLatency = true;
        }

        /// <summary>
        /// Returns the stored object itself, or null before any valid status arrives; callers read
        /// its fields after the lock is released.
        /// </summary>
        public PeerAudioStatus GetPeerAudioStatus()
        {
            lock (audioStatusLock)
            {
                return peerAudioStatus;
            }
        }

        /// <summary>
        /// Drops null and invalid statuses and any whose Sequence is not newer than the stored one,
        /// so a duplicate or reordered status never replaces a newer one. ReceivedTick is stamped
        /// on the accepted object, and PeerVoiceIntentionallyOff ages it from there.
        /// </summary>
        public void UpdatePeerAudioStatus(PeerAudioStatus status)
        {
            if (status == null || !status.IsValid())
            {
                return;
            }

            lock (audioStatusLock)
            {
                if (peerAudioStatus != null && status.Sequence <= peerAudioStatus.Sequence)
                {
                    return;
                }

                status.ReceivedTick = Environment.TickCount64;
                peerAudioStatus = status;
            }
        }

        /// <summary>
        /// Every Supports check that tests PeerCapabilitiesKnown directly is false until
        /// UpdatePeerCapabilities has been called.
        /// </summary>
        public bool SupportsAudioStatus => PeerCapabilitiesKnown && (PeerCapabilities & 2) != 0;

        /// <summary>
        /// Also pushes the song-transfer bit to an existing transfer peer, so a capability change
        /// after EnsureTransferPeer still reaches it.
        /// </summary>
        public void UpdatePeerCapabilities(byte capabilities)
        {
            PeerCapabilities = capabilities;
            PeerCapabilitiesKnown = true;
            NoteTransferCapability(capabilities);
        }

        public bool SupportsPeerBufferRequest => PeerBufferRequestPolicy.SupportsPeerBufferRequest(
            PeerCapabilitiesKnown,
            PeerCapabilities);
        public bool SupportsBgmFollow => BgmStateProtocol.SupportsBgmFollow(
            PeerCapabilitiesKnown,
            PeerCapabilities);

        /// <summary>
        /// Mask values 32 and 64 gate these two; the other Supports properties hand the bit test to
        /// their own protocol classes.
        /// </summary>
        public bool SupportsLyricsStaging => PeerCapabilitiesKnown && (PeerCapabilities & 32) != 0;

        public bool SupportsAvatarMotion => PeerCapabilitiesKnown && (PeerCapabilities & 64) != 0;

        public bool SupportsKaraokeData => LyricsKaraokeSync.SupportsKaraokeData(PeerCapabilitiesKnown, PeerCapabilities);

        /// <summary>
        /// One counter snapshot with its timestamp in ms; the counters are cumulative, so rates
        /// come from differences between two samples.
        /// </summary>
        public struct RemoteStatSample
        {
            public long TMs;
            public long RxPackets;
            public long Underrun;
            public long SeqSkip;
            // NetQuality counters. HasReorder is false when no reorder count was reported.
            public long SeqReorder;
            public bool HasReorder;
            public long Rebuffers;
        }

        /// <summary>
        /// The default value has Valid false and all rates zero; every rate method returns default
        /// when it cannot compute.
        /// </summary>
        public struct RemoteRateSnapshot
        {
            public double WindowSec;
            public double UnderrunRate;
            public double SeqSkipRate;
            public double PacketsPerSec;
            public long DeltaPackets;
            public long LatestSampleAgeMs;
            public bool Valid;
        }

        /// <summary>
        /// Both rings hold the newest 30 samples; head is the next write slot and count stops at
        /// the size.
        /// </summary>
        public const int RemoteStatRingSize = 30;
        private readonly RemoteStatSample[] remoteStatRing = new RemoteStatSample[RemoteStatRingSize];
        private int remoteStatHead;
        private int remoteStatCount;
        private readonly object remoteStatLock = new();
        private readonly RemoteStatSample[] localStatRing = new RemoteStatSample[RemoteStatRingSize];
        private int localStatHead;
        private int localStatCount;
        /// <summary>
        /// Source id of the samples now in the local ring; a sample from a different source empties
        /// the ring.
        /// </summary>
        private int localStatSource;
        private readonly object localStatLock = new();

        /// <summary>
        /// The forward stall detector sees every RX count, and a stall it reports marks the active
        /// route suspect. The first sample only seeds lastRemoteRxForConfirm, which starts at -1;
        /// after that any growth of the peer's RX counter stamps forward progress and resets the
        /// unconfirmed streak that DecideRoute uses to judge the current route.
        /// </summary>
        public void AddRemoteStatSample(long tMs, long rxPackets, long underrun, long seqSkip,
            long seqReorder = -1, long rebuffers = -1)
        {
            lock (remoteStatLock)
            {
                if (forwardStall.Feed(rxPackets))
                    MarkForwardSuspect(Environment.TickCount64);

                Volatile.Write(ref everReceivedRemoteStat, true);
                // Forward confirmation: the peer's RX counter grew, so our datagrams arrive.
                if (lastRemoteRxForConfirm >= 0 && rxPackets > lastRemoteRxForConfirm)
                {
                    Volatile.Write(ref lastForwardProgressTick, Environment.TickCount64);
                    Volatile.Write(ref forwardUnconfirmedStreak, 0);
                }
                lastRemoteRxForConfirm = rxPackets;
                // A negative reorder or rebuffer count means not reported: it is stored as 0, and
                // HasReorder keeps that distinction for reorder.
                remoteStatRing[remoteStatHead] = new RemoteStatSample
                {
                    TMs = tMs,
                    RxPackets = rxPackets,
                    Underrun = underrun,
                    SeqSkip = seqSkip,
                    SeqReorder = Math.Max(0, seqReorder),
                    HasReorder = seqReorder >= 0,
                    Rebuffers = Math.Max(0, rebuffers)
                };
                // The sample is also published through a seqlock, so transfer code can read the
                // newest one without taking remoteStatLock.
                transferRemoteStat.Write(remoteStatRing[remoteStatHead]);
                remoteStatHead = (remoteStatHead + 1) % RemoteStatRingSize;
                if (remoteStatCount < RemoteStatRingSize) remoteStatCount++;
            }
        }

        /// <summary>
        /// Rate over roughly windowMs ending at the newest sample. Example: nowMs 10000, window
        /// 5000, samples at 2000, 4000, 6000 and 8000 with RX 100, 300, 500 and 700 give endpoints
        /// 4000 and 8000, so 400 packets over 4 s, 100 packets/s. Returns default with fewer than
        /// two samples, no RX growth or no time span.
        /// </summary>
        public RemoteRateSnapshot GetRemoteRate(long nowMs, long windowMs)
        {
            lock (remoteStatLock)
            {
                if (remoteStatCount < 2) return default;
                // Slot of the oldest stored sample, head minus count wrapped; e.g. head 3 with
                // count 30 gives slot 3.
                var start = (remoteStatHead - remoteStatCount + RemoteStatRingSize) % RemoteStatRingSize;
                var cutoff = nowMs - windowMs;

                // Single pass tracking both endpoints:
                // latest = max(TMs), oldestInsideWindow = max(TMs) among TMs <= cutoff.
                RemoteStatSample? latest = null;
                RemoteStatSample? oldestInWindow = null;
                // Scans by TMs, not by ring order, so timestamps that arrive out of order still
                // yield the true newest sample and the right far end.
                for (int i = 0; i < remoteStatCount; i++)
                {
                    var s = remoteStatRing[(start + i) % RemoteStatRingSize];
                    if (latest == null || s.TMs > latest.Value.TMs) latest = s;
                    if (s.TMs <= cutoff)
                    {
                        if (oldestInWindow == null || s.TMs > oldestInWindow.Value.TMs)
                            oldestInWindow = s;
                    }
                }
                // When no sample is old enough to reach the cutoff, the span widens to the full
                // stored history.
                if (oldestInWindow == null)
                {
                    var minTMs = long.MaxValue;
                    for (int i = 0; i < remoteStatCount; i++)
                    {
                        var s = remoteStatRing[(start + i) % RemoteStatRingSize];
                        if (s.TMs < minTMs) { minTMs = s.TMs; oldestInWindow = s; }
                    }
                }

                if (latest == null || oldestInWindow == null) return default;

                var newest = latest.Value;
                var oldest = oldestInWindow.Value;
                var dRx = newest.RxPackets - oldest.RxPackets;
                var dUnderrun = newest.Underrun - oldest.Underrun;
                var dSeqSkip = newest.SeqSkip - oldest.SeqSkip;
                var actualWindowSec = (newest.TMs - oldest.TMs) / 1000.0;

                if (dRx <= 0 || actualWindowSec <= 0) return default;

                // Underrun and skip rates are per received packet, not per second.
                return new RemoteRateSnapshot
                {
                    WindowSec = actualWindowSec,
                    UnderrunRate = (double)dUnderrun / dRx,
                    SeqSkipRate = (double)dSeqSkip / dRx,
                    PacketsPerSec = dRx / actualWindowSec,
                    DeltaPackets = dRx,
                    LatestSampleAgeMs = Math.Max(0, nowMs - newest.TMs),
                    Valid = true
                };
            }
        }

        /// <summary>
        /// source is set even when the ring is empty, so a caller always learns the current local
        /// source.
        /// </summary>
        public bool TryGetLatestLocalStat(out RemoteStatSample sample, out int source)
        {
            lock (localStatLock)
            {
                source = localStatSource;
                if (localStatCount == 0)
                {
                    sample = default;
                    return false;
                }

                // head − 1, wrapped, is the most recently written slot.
                sample = localStatRing[(localStatHead - 1 + RemoteStatRingSize) % RemoteStatRingSize];
                return true;
            }
        }

        public bool TryGetLatestRemoteStat(out RemoteStatSample sample)
        {
            lock (remoteStatLock)
            {
                if (remoteStatCount == 0)
                {
                    sample = default;
                    return false;
                }

                sample = remoteStatRing[(remoteStatHead - 1 + RemoteStatRingSize) % RemoteStatRingSize];
                return true;
            }
        }

        /// <summary>
        /// Rate between just the two most recently inserted samples; see GetLatestRateFromRing.
        /// </summary>
        public RemoteRateSnapshot GetRemoteLatestRate()
        {
            lock (remoteStatLock)
            {
                return GetLatestRateFromRing(remoteStatRing, remoteStatHead, remoteStatCount);
            }
        }

        /// <summary>
        /// Mirrors AddRemoteStatSample without the forward-confirmation and stall logic. Switching
        /// source resets head and count, so rates never mix cumulative counters from two sources,
        /// and a reset ring needs two new samples before any rate is valid.
        /// </summary>
        public void AddLocalStatSample(long tMs, long rxPackets, long underrun, long seqSkip, int source = 0,
            long seqReorder = -1, long rebuffers = -1)
        {
            lock (localStatLock)
            {
                if (source != localStatSource)
                {
                    localStatSource = source;
                    localStatCount = 0;
                    localStatHead = 0;
                }

                localStatRing[localStatHead] = new RemoteStatSample
                {
                    TMs = tMs,
                    RxPackets = rxPackets,
                    Underrun = underrun,
                    SeqSkip = seqSkip,
                    SeqReorder = Math.Max(0, seqReorder),
                    HasReorder = seqReorder >= 0,
                    Rebuffers = Math.Max(0, rebuffers)
                };
                transferLocalStat.Write(localStatRing[localStatHead]);
                localStatHead = (localStatHead + 1) % RemoteStatRingSize;
                if (localStatCount < RemoteStatRingSize) localStatCount++;
            }
        }

        /// <summary>
        /// Same windowing as GetRemoteRate, applied to the local ring under localStatLock.
        /// </summary>
        public RemoteRateSnapshot GetLocalRate(long nowMs, long windowMs)
        {
            lock (localStatLock)
            {
                if (localStatCount < 2) return default;
                var start = (localStatHead - localStatCount + RemoteStatRingSize) % RemoteStatRingSize;
                var cutoff = nowMs - windowMs;

                RemoteStatSample? latest = null;
                RemoteStatSample? oldestInWindow = null;
                for (int i = 0; i < localStatCount; i++)
                {
                    var s = localStatRing[(start + i) % RemoteStatRingSize];
                    if (latest == null || s.TMs > latest.Value.TMs) latest = s;
                    if (s.TMs <= cutoff)
                    {
                        if (oldestInWindow == null || s.TMs > oldestInWindow.Value.TMs)
                            oldestInWindow = s;
                    }
                }
                if (oldestInWindow == null)
                {
                    var minTMs = long.MaxValue;
                    for (int i = 0; i < localStatCount; i++)
                    {
                        var s = localStatRing[(start + i) % RemoteStatRingSize];
                        if (s.TMs < minTMs) { minTMs = s.TMs; oldestInWindow = s; }
                    }
                }

                if (latest == null || oldestInWindow == null) return default;

                var newest = latest.Value;
                var oldest = oldestInWindow.Value;
                var dRx = newest.RxPackets - oldest.RxPackets;
                var dUnderrun = newest.Underrun - oldest.Underrun;
                var dSeqSkip = newest.SeqSkip - oldest.SeqSkip;
                var actualWindowSec = (newest.TMs - oldest.TMs) / 1000.0;

                if (dRx <= 0 || actualWindowSec <= 0) return default;

                return new RemoteRateSnapshot
                {
                    WindowSec = actualWindowSec,
                    UnderrunRate = (double)dUnderrun / dRx,
                    SeqSkipRate = (double)dSeqSkip / dRx,
                    PacketsPerSec = dRx / actualWindowSec,
                    DeltaPackets = dRx,
                    LatestSampleAgeMs = Math.Max(0, nowMs - newest.TMs),
                    Valid = true
                };
            }
        }

        public RemoteRateSnapshot GetLocalLatestRate()
        {
            lock (localStatLock)
            {
                return GetLatestRateFromRing(localStatRing, localStatHead, localStatCount);
            }
        }

        /// <summary>
        /// Uses the two newest slots by insertion order, not by TMs, and measures LatestSampleAgeMs
        /// against the current Unix time in ms rather than a caller-supplied time. Returns default
        /// with under two samples, no RX growth or a non-positive time gap.
        /// </summary>
        private static RemoteRateSnapshot GetLatestRateFromRing(RemoteStatSample[] ring, int head, int count)
        {
            if (count < 2) return default;
            var latestIdx = (head - 1 + RemoteStatRingSize) % RemoteStatRingSize;
            var prevIdx = (head - 2 + RemoteStatRingSize) % RemoteStatRingSize;

            var latest = ring[latestIdx];
            var prev = ring[prevIdx];

            var dRx = latest.RxPackets - prev.RxPackets;
            var dUnderrun = latest.Underrun - prev.Underrun;
            var dSeqSkip = latest.SeqSkip - prev.SeqSkip;
            var actualWindowSec = (latest.TMs - prev.TMs) / 1000.0;

            if (dRx <= 0 || actualWindowSec <= 0) return default;

            var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return new RemoteRateSnapshot
            {
                WindowSec = actualWindowSec,
                UnderrunRate = (double)dUnderrun / dRx,
                SeqSkipRate = (double)dSeqSkip / dRx,
                PacketsPerSec = dRx / actualWindowSec,
                DeltaPackets = dRx,
                LatestSampleAgeMs = Math.Max(0, nowMs - latest.TMs),
                Valid = true
            };
        }

        /// <summary>
        /// Quality split over the remote ring; see QualityFromRing.
        /// </summary>
        public MemberNetQualityPolicy.Split GetRemoteQuality(long nowMs, long windowMs)
        {
            lock (remoteStatLock)
            {
                return QualityFromRing(remoteStatRing, remoteStatHead, remoteStatCount, nowMs, windowMs);
            }
        }

        public MemberNetQualityPolicy.Split GetLocalQuality(long nowMs, long windowMs)
        {
            lock (localStatLock)
            {
                return QualityFromRing(localStatRing, localStatHead, localStatCount, nowMs, windowMs);
            }
        }

        /// <summary>
        /// Unlike GetRemoteRate, the cutoff is measured back from the newest sample's TMs, not from
        /// nowMs, which serves only for LatestSampleAgeMs. Example: samples at 1000, 3000, 5000 and
        /// 9000 with window 5000 give cutoff 4000, so the far end is 3000 and the span is 6 s.
        /// </summary>
        private static MemberNetQualityPolicy.Split QualityFromRing(RemoteStatSample[] ring,
            int head, int count, long nowMs, long windowMs)
        {
            if (count < 2) return default;
            var start = (head - count + RemoteStatRingSize) % RemoteStatRingSize;

            // Endpoints: latest TMs, then max(TMs) <= latest.TMs - window, else the oldest sample.
            int latestIdx = -1, oldestIdx = -1, clampIdx = -1;
            for (int i = 0; i < count; i++)
            {
                var idx = (start + i) % RemoteStatRingSize;
                var t = ring[idx].TMs;
                if (latestIdx < 0 || t > ring[latestIdx].TMs) latestIdx = idx;
                if (oldestIdx < 0 || t < ring[oldestIdx].TMs) oldestIdx = idx;
            }
            var cutoff = ring[latestIdx].TMs - windowMs;
            for (int i = 0; i < count; i++)
            {
                var idx = (start + i) % RemoteStatRingSize;
                var t = ring[idx].TMs;
                if (t <= cutoff && (clampIdx < 0 || t > ring[clampIdx].TMs)) clampIdx = idx;
            }
            if (clampIdx < 0) clampIdx = oldestIdx;

            // clampIdx equals latestIdx when the fallback oldest sample is also the newest, as
            // when every sample has the same TMs; there is no span then, so default is returned.
            if (latestIdx < 0 || clampIdx < 0 || clampIdx == latestIdx) return default;
            ref var first = ref ring[clampIdx];
            ref var latest = ref ring[latestIdx];
            var split = MemberNetQualityPolicy.Compute(
                new MemberNetQualityPolicy.Counters(first.RxPackets, first.SeqSkip, first.SeqReorder,
                    first.Underrun, first.Rebuffers, first.HasReorder),
                new MemberNetQualityPolicy.Counters(latest.RxPackets, latest.SeqSkip, latest.SeqReorder,
                    latest.Underrun, latest.Rebuffers, latest.HasReorder),
                (latest.TMs - first.TMs) / 1000.0);
            // An invalid split from the policy is returned without an age.
            if (!split.Valid) return split;
            split.LatestSampleAgeMs = Math.Max(0, nowMs - latest.TMs);
            return split;
        }

        /// <summary>
        /// Probe-clock state: the peer's last origin time and our receive time for it are echoed
        /// back by BuildProbeClock, and the echoes the peer returns yield a net RTT.
        /// </summary>
        public bool PeerSendsProbeClock { get; private set; }
        public double ProbeClockNetRttRawMs { get; private set; }
        public double ProbeClockNetRttMs { get; private set; }
        public int ProbeClockSamples { get; private set; }
        private long lastProbeClockEchoUs;
        private long peerProbeClockOriginUs;
        private long peerProbeClockReceivedUs;
        private readonly object probeClockLock = new();
        private readonly NetRttFilter probeClockNetFilter = new();

        /// <summary>
        /// Reads both echo values under the lock TryNoteProbeClock writes them with, so an outgoing
        /// clock never pairs one packet's origin with another packet's receive time.
        /// </summary>
        public long[] BuildProbeClock(long nowUs)
        {
            lock (probeClockLock)
            {
                return ProbeReplyMath.BuildClock(nowUs, peerProbeClockOriginUs, peerProbeClockReceivedUs);
            }
        }

        /// <summary>
        /// Rejects a null or empty clock and a non-positive first value. Otherwise the peer's
        /// origin and our receive time are recorded for the next BuildProbeClock before the echo is
        /// judged, so they are kept even when no RTT can be computed. An echo equal to the previous
        /// one gives false, so a repeated echo is counted once.
        /// </summary>
        public bool TryNoteProbeClock(long[] clock, long receiveUs, out double netRttMs)
        {
            netRttMs = 0;
            if (clock == null || clock.Length < 1 || clock[0] <= 0) return false;

            lock (probeClockLock)
            {
                PeerSendsProbeClock = true;
                peerProbeClockOriginUs = clock[0];
                peerProbeClockReceivedUs = receiveUs;
                if (!ProbeReplyMath.TryClockNetRtt(receiveUs, clock, out var raw, out var echo)) return false;
                if (echo == lastProbeClockEchoUs) return false;
                lastProbeClockEchoUs = echo;
                ProbeClockNetRttRawMs = raw;
                ProbeClockNetRttMs = probeClockNetFilter.Push(raw);
                // The sample count stops at int.MaxValue instead of overflowing.
                if (ProbeClockSamples < int.MaxValue) ProbeClockSamples++;
                netRttMs = raw;
                return true;
            }
        }

        /// <summary>
        /// Incremented with Interlocked by ApplySubstituteProbeRtt.
        /// </summary>
        public int ProbeRttSubstitutedSamples;

        /// <summary>
        /// True only for a status received less than 10000 ms ago by Environment.TickCount64 that
        /// reports the mic muted, sending disabled or audio not running; no status, or an older
        /// one, gives false.
        /// </summary>
        public bool PeerVoiceIntentionallyOff(long nowTick)
        {
            var status = GetPeerAudioStatus();
            return status != null
                && nowTick - status.ReceivedTick < 10000
                && (status.MicMuted || !status.MicSendEnabled || !status.Running);
        }

        /// <summary>
        /// Rebuilds a probe RTT from a net RTT and the current dwells, then feeds it through
        /// UpdateProbeRtt and UpdateSplitLatency as a reliable sample. A negative selfDwellMs or
        /// rawSelfDwellMs means use the stored filtered or raw value instead. The order matters:
        /// UpdateSplitLatency reads the ProbeRttRawMs just set.
        /// </summary>
        public void ApplySubstituteProbeRtt(double netRttRawMs, double selfDwellMs, double rawSelfDwellMs)
        {
            var peerDwell = PeerDwellMs;
            var selfDwell = selfDwellMs >= 0 ? selfDwellMs : SelfDwellMs;
            var rtt = ProbeReplyMath.SubstituteRttMs(netRttRawMs, peerDwell, selfDwell);
            UpdateProbeRtt(rtt, reliable: true);
            UpdateSplitLatency(peerDwell, selfDwell,
                rawSelfDwellMs >= 0 ? rawSelfDwellMs : RawSelfDwellMs, true);
            Interlocked.Increment(ref ProbeRttSubstitutedSamples);
        }

        public bool PeerSupportsRelay;

        /// <summary>
        /// Starts at construction time; NoteRelayInputs moves it only when the watched inputs
        /// change.
        /// </summary>
        internal long RelayInputsChangedTick = Environment.TickCount64;
        private string relayInputsKey = "";

        /// <summary>
        /// The key captures whether an IPv4 and an IPv6 address exist and the NAT label, so address
        /// changes that keep both presences and the label are not counted. Example: gaining an IPv6
        /// address changes the key and stamps now.
        /// </summary>
        internal void NoteRelayInputs(long now)
        {
            var key = $"{Address.Length > 0}|{AddressV6.Length > 0}|{NatV4.Label}";
            if (key == relayInputsKey) return;
            relayInputsKey = key;
            RelayInputsChangedTick = now;
        }

        internal string RelayId = "";
        internal string RelayToken = "";
        internal string RelayReason = "";

        /// <summary>
        /// MarkRelayRequested sets Requested, BeginRelayBind sets Binding and ActivateRelay sets
        /// Active, while ClearRelay returns to None from any phase.
        /// </summary>
        public enum RelayPhase
        {
            None,
            // Prediction ran; the relay's answer is being awaited.
            Requested,
            Binding,
            Active,
        }

        /// <summary>
        /// Stored as an int so it can be read and written with Volatile.
        /// </summary>
        private int relayPhase;

        public RelayPhase Relay => (RelayPhase)Volatile.Read(ref relayPhase);
        public bool IsRelayed => Relay == RelayPhase.Active;

        internal IPEndPoint RelayEndPoint => Volatile.Read(ref relayEndPoint);
        internal SocketAddress RelayBindAddress => Volatile.Read(ref relaySocketAddress);
        /// <summary>
        /// A send address only while Active; during Binding the same address is available as
        /// RelayBindAddress.
        /// </summary>
        internal SocketAddress RelaySendAddress => IsRelayed ? Volatile.Read(ref relaySocketAddress) : null;
        /// <summary>
        /// These numeric relay fields are plain reads; BeginRelayBind sets them before its Volatile
        /// writes of the address, endpoint and phase.
        /// </summary>
        internal bool RelayIsV4 => relayIsV4;
        internal uint RelayV4 => relayV4;
        internal ulong RelayV6Hi => relayV6Hi;
        internal ulong RelayV6Lo => relayV6Lo;
        internal int RelayPort => relayPort;

        /// <summary>
        /// One probe window for each direct family and one for the relay; all three are cleared
        /// together when the relay activates or the network changes, so probe results are gathered
        /// afresh.
        /// </summary>
        internal readonly RelayProbeWindow directProbeV4 = new();
        internal readonly RelayProbeWindow directProbeV6 = new();
        internal readonly RelayProbeWindow relayProbe = new();

        /// <summary>
        /// Records why and when a relay was asked for; the reason is kept until ClearRelay.
        /// </summary>
        internal void MarkRelayRequested(string reason, long now)
        {
            RelayReason = reason;
            RelayRequestTick = now;
            Volatile.Write(ref relayPhase, (int)RelayPhase.Requested);
        }

        /// <summary>
        /// Stores the identifiers, builds the ASCII bind payload and converts the relay endpoint to
        /// numeric form for MatchesRelay, then publishes address, endpoint and finally phase, so a
        /// reader that sees Binding through a volatile read finds them already set.
        /// </summary>
        internal void BeginRelayBind(string relayId, string token, IPEndPoint endPoint, long now)
        {
            RelayId = relayId;
            RelayToken = token;
            RelayBindPayload = Encoding.ASCII.GetBytes(RelayPolicy.BuildBind(relayId, token));
            RelayBindStartTick = now;
            RelayLastBindTick = 0;
            relayIsV4 = endPoint.AddressFamily == AddressFamily.InterNetwork;
            if (relayIsV4) RabbitHoleClient.TryGetIPv4AddressValue(endPoint.Address, out relayV4);
            else RabbitHoleClient.TryGetIPv6Words(endPoint.Address, out relayV6Hi, out relayV6Lo);
            relayPort = endPoint.Port;
            Volatile.Write(ref relaySocketAddress, BuildSendSocketAddress(endPoint));
            Volatile.Write(ref relayEndPoint, endPoint);
            if (RelayReason.Length == 0) RelayReason = "peer"; // inbound-first activation, no prior prediction
            Volatile.Write(ref relayPhase, (int)RelayPhase.Binding);
        }

        /// <summary>
        /// Resets the relay failure and quick-retry counters and the upgrade wait, and clears all
        /// three probe windows before publishing Active.
        /// </summary>
        internal void ActivateRelay(long now)
        {
            RelaySinceTick = now;
            RelayRequestFailures = 0;
            QuickBindRetries = 0;
            // Fresh evidence both ways.
            directProbeV4.Clear();
            directProbeV6.Clear();
            relayProbe.Clear();
            upgradeWaitSinceTick = 0;
            Volatile.Write(ref relayPhase, (int)RelayPhase.Active);
        }

        /// <summary>
        /// The phase goes to None first, so IsRelayed and RelaySendAddress stop offering the relay
        /// before its endpoint and address are cleared. The numeric relay address fields keep their
        /// values, but MatchesRelay ignores them once the endpoint is null. A failed clear raises
        /// the failure count and schedules the next request using RelayPolicy's delay for that
        /// count.
        /// </summary>
        internal void ClearRelay(long now, bool failed)
        {
            Volatile.Write(ref relayPhase, (int)RelayPhase.None);
            Volatile.Write(ref relayEndPoint, null);
            Volatile.Write(ref relaySocketAddress, null);
            RelayId = "";
            RelayToken = "";
            RelayReason = "";
            RelayBindPayload = null;
            relayPort = 0;
            if (failed)
            {
                RelayRequestFailures++;
                RelayNextRequestTick = now + RelayPolicy.RetryDelayMs(RelayRequestFailures);
            }
        }

        /// <summary>
        /// Port first, then the address in the relay's own family; an IPv4 source never matches an
        /// IPv6 relay and vice versa.
        /// </summary>
        internal bool MatchesRelay(in RabbitHoleClient.PacketSource ps)
        {
            if (Volatile.Read(ref relayEndPoint) == null || relayPort != ps.Port) return false;
            if (!relayIsV4) return !ps.IsV4 && ps.V6Hi == relayV6Hi && ps.V6Lo == relayV6Lo;
            return ps.IsV4 && ps.V4 == relayV4;
        }

        /// <summary>
        /// Keeps the relay but forgets the last bind time, the upgrade wait and all probe evidence.
        /// </summary>
        internal void NoteNetworkChangedForRelay()
        {
            RelayLastBindTick = 0;
            directProbeV4.Clear();
            directProbeV6.Clear();
            relayProbe.Clear();
            upgradeWaitSinceTick = 0;
        }

        internal long RelayRequestTick;
        internal long RelayBindStartTick;
        internal long RelayLastBindTick;
        internal long RelaySinceTick;
        internal int RelayRequestFailures;
        internal int QuickBindRetries;
        internal long RelayNextRequestTick;
        internal byte[] RelayBindPayload;

        private IPEndPoint relayEndPoint;
        private SocketAddress relaySocketAddress;
        private bool relayIsV4;
        private uint relayV4;
        private ulong relayV6Hi, relayV6Lo;
        private int relayPort;
        internal bool RelayPredictionChecked;

        internal int RelayProbeSeq;
        internal long RelayLastProbeTick;
        internal long upgradeWaitSinceTick;
        internal int UpgradeFailures;
        internal long LastUpgradeFailureTick;
        internal long UpgradeVerifyTick;
        internal long LastOwnUpgradeTick;
        internal long LastPeerReleaseTick;

        /// <summary>
        /// Fixed one-second windows: the first call at least 1000 ms after the window start opens a
        /// new window, and at most 5 answers are allowed per window. Example: calls 0, 100, 200,
        /// 300, 400 and 500 ms into a window allow the first five and refuse the sixth; a call 1000
        /// ms in starts over.
        /// </summary>
        internal bool TryAnswerProbe(long now)
        {
            if (now - lastProbeAnswerWindow >= 1000)
            {
                lastProbeAnswerWindow = now;
                probeAnswersInWindow = 0;
            }
            return ++probeAnswersInWindow <= 5;
        }

        private long lastProbeAnswerWindow;
        private int probeAnswersInWindow;

        /// <summary>
        /// RouteV4 and RouteV6 pick the direct windows; any other path value, RouteNone included,
        /// gets the relay window.
        /// </summary>
        internal RelayProbeWindow ProbeWindow(int path) => path switch
        {
            RouteV4 => directProbeV4,
            RouteV6 => directProbeV6,
            _ => relayProbe,
        };

        /// <summary>
        /// Null when direct with no upgrade failures, a failure note when direct after failures,
        /// phase, endpoint and reason while requested or binding, and while active the relay age in
        /// seconds with answered/matured counts and median RTTs per path, "-" where no median
        /// exists.
        /// </summary>
        internal string RelayDiagnostics(long now)
        {
            var phase = Relay;
            if (phase == RelayPhase.None)
                return UpgradeFailures > 0 ? $"direct (upgrade failed {UpgradeFailures})" : null;
            var endPoint = RelayEndPoint;
            var ep = endPoint == null ? "" : $" {endPoint}";
            if (phase != RelayPhase.Active) return $"{phase.ToString().ToLowerInvariant()}{ep} ({RelayReason})";
            var v4 = directProbeV4.Tally(now);
            var v6 = directProbeV6.Tally(now);
            return $"active{ep} ({RelayReason}, {(now - RelaySinceTick) / 1000}s)"
                 + $" up v4 {v4.Answered}/{v4.Matured} {directProbeV4.MedianRttMs()?.ToString() ?? "-"}ms"
                 + $" v6 {v6.Answered}/{v6.Matured} {directProbeV6.MedianRttMs()?.ToString() ?? "-"}ms"
                 + $" relay {relayProbe.MedianRttMs()?.ToString() ?? "-"}ms";
        }

        /// <summary>
        /// Route codes; these values are the labels in ProbeWindow, the route-name switches and the
        /// native route mapping.
        /// </summary>
        public const int RouteNone = 0;
        public const int RouteV4 = 4;
        public const int RouteV6 = 6;

        // Volatile: both lanes write, the status poller reads.
        private long lastRecvV4Tick;
        private long lastRecvV6Tick;
        // Arrival times per source kind.
        private long lastRecvPublicV4Tick;
        private long lastRecvLocalV4Tick;
        private long lastRecvServerV6Tick;
        private long lastRecvObservedTick;
        // Any lane, including relay.
        private long lastRecvAnyTick;

        internal long LastRecvAnyTick => Volatile.Read(ref lastRecvAnyTick);

        /// <summary>
        /// Arrival-interval estimate behind RouteAliveWindowMs, updated through PeerRouteLiveness
        /// in NoteReceive.
        /// </summary>
        private long lastCadenceTick;
        private double recvIntervalAvgMs;
        /// <summary>
        /// IsLingering is true whenever LingerDeadlineTick is non-zero.
        /// </summary>
        internal long LingerDeadlineTick;
        internal long SilentSinceTick;

        public bool IsLingering => Volatile.Read(ref LingerDeadlineTick) != 0;
        public int ForwardStallCount => Volatile.Read(ref forwardStallCount);

        // V6 return-switch outcome for the current route epoch (see V6ReturnPolicy); a status label only.
        public string V6ReturnName => Volatile.Read(ref v6ReturnState) switch
        {
            V6ReturnTrying => "trying",
            V6ReturnKept => "kept",
            V6ReturnUnconfirmed => "unconfirmed",
            V6ReturnNotFollowed => "not_followed",
            _ => null,
        };
        /// <summary>
        /// V6ReturnNone maps to a null name.
        /// </summary>
        internal const int V6ReturnNone = 0;
        internal const int V6ReturnTrying = 1;
        internal const int V6ReturnKept = 2;
        internal const int V6ReturnUnconfirmed = 3;
        internal const int V6ReturnNotFollowed = 4;
        public int ForwardUnconfirmedCount => Volatile.Read(ref forwardUnconfirmedCount);
        public long LastForwardProgressTick => Volatile.Read(ref lastForwardProgressTick);
        // The peer reports what it receives: it registered a nonce, or sent a remote-stat.
        public bool PeerReportsRx => Identity.Nonce != 0 || Volatile.Read(ref everReceivedRemoteStat);

        public long LastRecvV4Tick => Volatile.Read(ref lastRecvV4Tick);
        public long LastRecvV6Tick => Volatile.Read(ref lastRecvV6Tick);

        /// <summary>
        /// An IPv6 candidate is either the server's IPv6 endpoint or an observed IPv6 address,
        /// usable or not.
        /// </summary>
        public bool HasV6Candidate => hasRemoteEndPointV6 || (Identity.HasObserved && !Identity.ObservedIsV4);

        public string ActiveRouteName => Volatile.Read(ref activeRoute) switch
        {
            RouteV4 => "v4",
            RouteV6 => "v6",
            _ => "none",
        };
        public bool IsIPv6Route => Volatile.Read(ref activeRoute) == RouteV6;

        // Kept separate from every direct address.
        private long lastRecvRelayTick;
        /// <summary>
        /// Written only through NoteRelayServerReply.
        /// </summary>
        private long lastRelayServerReplyTick;
        internal long LastRecvRelayTick => Volatile.Read(ref lastRecvRelayTick);
        internal long LastRelayServerReplyTick => Volatile.Read(ref lastRelayServerReplyTick);
        internal void NoteRelayServerReply(long nowTick) =>
            Volatile.Write(ref lastRelayServerReplyTick, nowTick);

        // Learned from the observed receive cadence.
        public int RouteAliveWindowMs => PeerRouteLiveness.AliveWindowMs(
            Volatile.Read(ref recvIntervalAvgMs));

        /// <summary>
        /// Shorthand for direct arrivals: IPv4 is filed as the public endpoint and IPv6 as the
        /// server IPv6 endpoint.
        /// </summary>
        internal void NoteReceive(bool isV4, long nowTick) =>
            NoteReceive(isV4 ? MatchPublicV4 : MatchV6, isV4, nowTick);

        /// <summary>
        /// Every arrival updates the any-lane time and the cadence average, with countsForCadence
        /// passed on to PeerRouteLiveness. Relay arrivals stop after their own tick, so the
        /// per-family ticks that route choice reads reflect only direct paths. Direct arrivals
        /// stamp their family tick and then the per-kind tick for the match; MatchNone stamps only
        /// the family.
        /// </summary>
        internal void NoteReceive(int match, bool isV4, long nowTick, bool countsForCadence = true)
        {
            lastRecvAnyTick = nowTick;
            Volatile.Write(ref recvIntervalAvgMs, PeerRouteLiveness.NoteArrival(recvIntervalAvgMs,
                ref lastCadenceTick, nowTick, countsForCadence));
            if (match == MatchRelay)
            {
                Volatile.Write(ref lastRecvRelayTick, nowTick);
                return;
            }
            if (isV4) Volatile.Write(ref lastRecvV4Tick, nowTick);
            else Volatile.Write(ref lastRecvV6Tick, nowTick);
            switch (match)
            {
                case MatchPublicV4: Volatile.Write(ref lastRecvPublicV4Tick, nowTick); break;
                case MatchLocalV4: Volatile.Write(ref lastRecvLocalV4Tick, nowTick); break;
                case MatchV6: Volatile.Write(ref lastRecvServerV6Tick, nowTick); break;
                case MatchObserved: Volatile.Write(ref lastRecvObservedTick, nowTick); break;
            }
        }

        /// <summary>
        /// Forgets the chosen route, suspect marks and unconfirmed streak; the one-time IPv6 return
        /// flag and its state survive, so a reset grants no new trial.
        /// </summary>
        internal void ResetRouteState()
        {
            Volatile.Write(ref activeRoute, 0);
            firstCandidateSendTick = 0;
            Volatile.Write(ref forwardSuspectRoute, 0);
            Volatile.Write(ref forwardSuspectUntilTick, 0);
            Volatile.Write(ref routeSinceTick, 0);
            Volatile.Write(ref forwardUnconfirmedStreak, 0);
        }

        // The peer's RX counter stalled while we were sending on the active route.
        private void MarkForwardSuspect(long nowTick)
        {
            // Every stall is counted, but only a stall while a route is active marks that route
            // suspect, for 3000 ms; DecideRoute passes the mark to PeerRoutePolicy.
            var route = Volatile.Read(ref activeRoute);
            Interlocked.Increment(ref forwardStallCount);
            if (route == RouteNone) return;
            Volatile.Write(ref forwardSuspectRoute, route);
            Volatile.Write(ref forwardSuspectUntilTick, nowTick + 3000);
        }

        // Set by LAN-scope verification: this peer shares our public IPv4 address.
        // Until then -- and permanently if the path proof fails -- we advertise and send
        // only to the *public* IPv4 address (server hairpin), the one thing guaranteed to
        // work even through routers that cannot hairpin our own mapping.
        public bool LocalEndPointTrusted { get; internal set; }

        /// <summary>
        /// When Configure returns true, the LAN receive time is zeroed so the LAN target must be
        /// earned again by fresh arrivals, and an observed IPv4 address is dropped.
        /// </summary>
        internal void ConfigureLanProof(string key, int self, int peer, string scope, bool allowed)
        {
            if (!LanProof.Configure(key, self, peer, scope, allowed)) return;
            Volatile.Write(ref lastRecvLocalV4Tick, 0);
            // A verified observed destination can masquerade as the directly trusted
            // address after a one-sided scope change. Revoke it with the direct proof.
            if (Identity.HasObserved && Identity.ObservedIsV4)
            {
                Identity.ClearObserved();
                RebuildObservedEndPoint();
            }
        }

        /// <summary>
        /// Same LAN receive-time reset as ConfigureLanProof, without touching the observed address.
        /// </summary>
        internal void InvalidateLanProof()
        {
            LanProof.Invalidate();
            Volatile.Write(ref lastRecvLocalV4Tick, 0);
        }

        /// <summary>
        /// LAN needs all three: the peer shares our public IPv4, a parsed LAN endpoint exists, and
        /// the path proof is verified at this time.
        /// </summary>
        internal bool CanUseLan(long now) => LocalEndPointTrusted && hasLocalEndPointV4 && LanProof.IsVerified(now);
        /// <summary>
        /// Unlike the LAN branch of MatchSource, this matches the LAN endpoint whether or not LAN
        /// is currently usable.
        /// </summary>
        internal bool MatchesLanCandidate(in RabbitHoleClient.PacketSource ps) =>
            ps.IsV4 && hasLocalEndPointV4 && LocalPort == ps.Port && localEndPointAddressV4 == ps.V4;

        internal bool HasPublicV4 => hasRemoteEndPointV4;
        internal uint PublicV4Address => remoteEndPointAddressV4;
        internal bool HasObservedV4 => HasUsableObserved && Identity.ObservedIsV4;

        /// <summary>
        /// Serializes every use of sweepTarget, whose port bytes SendSweep rewrites in place.
        /// </summary>
        private readonly object sweepTargetGate = new();
        internal readonly MapESweepState Sweep = new();
        private SocketAddress sweepTarget;
        private long lastSweepAnswerTick;
        private ulong lastLoggedSweepChallenge;

        // Same IP as the published endpoint; only the port ranges.
        internal bool PrepareSweepTarget()
        {
            // Builds a new serialized copy of the public IPv4 destination; returns false with no
            // public IPv4 endpoint.
            var ep = RemoteEndPoint;
            if (ep == null || !hasRemoteEndPointV4) return false;
            lock (sweepTargetGate) sweepTarget = BuildSendSocketAddress(ep);
            return sweepTarget != null;
        }

        // The gate keeps the in-place port mutation of the shared sockaddr from racing another sweep.
        internal void SendSweep(Socket socket, byte[] payload, int blockStart, int from, int to)
        {
            // For each index in [from, to) the candidate port from MapESweepPolicy is written
            // big-endian into bytes 2 and 3 and one datagram is sent. Example: port 40000 (0x9C40)
            // sets byte 2 to 0x9C and byte 3 to 0x40. A dual-mode mapped IPv6 sockaddr also keeps
            // its port in bytes 2-3.
            lock (sweepTargetGate)
            {
                var target = sweepTarget;
                if (target == null) return;
                for (int i = from; i < to; i++)
                {
                    var port = MapESweepPolicy.CandidatePort(blockStart, i);
                    target[2] = (byte)(port >> 8); // sockaddr_in: port at bytes 2-3, network order
                    target[3] = (byte)port;
                    UdpSocketTraffic.CountedSendTo(socket, payload, SocketFlags.None, target);
                }
            }
        }

        // Sweep reply RX path only.
        internal void AdoptSweepSource(in PeerIdentity identity, uint v4, int port, long nowTick)
        {
            // Sets the observed address from the sweep reply, then rebuilds the observed endpoints
            // so sending and matching use it at once.
            Identity.AdoptFromSweep(identity, nowTick, v4, port);
            RebuildObservedEndPoint();
        }

        // One reply per NAT-allocated source port is the whole point of the sweep;
        // the pacing floor only bounds a burst.
        internal bool TryAnswerSweep(ulong challenge, long nowTick)
        {
            // Allows one answer per 100 ms per peer, whatever the challenge.
            if (nowTick - Volatile.Read(ref lastSweepAnswerTick) < 100) return false;
            Volatile.Write(ref lastSweepAnswerTick, nowTick);
            return true;
        }

        // One diagnostic line per peer per challenge.
        internal bool ShouldLogSweepAnswer(ulong challenge)
        {
            // Only a change of challenge returns true, so a repeated challenge is logged once.
            if (lastLoggedSweepChallenge == challenge) return false;
            lastLoggedSweepChallenge = challenge;
            return true;
        }

        /// <summary>
        /// Refuses an IPv4 source once the peer shares our public IPv4, unless it equals the
        /// published public IPv4 address; IPv6 sources, and peers not on our public address, are
        /// always allowed. Example: a trusted peer replying from an IPv4 address other than its
        /// published one is refused.
        /// </summary>
        internal bool CanLearnObservedSource(in RabbitHoleClient.PacketSource ps) =>
            !(ps.IsV4 && LocalEndPointTrusted && (!hasRemoteEndPointV4 || remoteEndPointAddressV4 != ps.V4));

        // A source is usable only while it can still open the path itself: once the server
        // has published a v4 endpoint with local scope verified, the only v4 address allowed
        // is exactly that endpoint. No RX path may adopt where TX is forbidden.
        private bool HasUsableObserved => Identity.HasObserved
            && (!Identity.ObservedIsV4 || !LocalEndPointTrusted
                || (hasRemoteEndPointV4 && Identity.ObservedV4 == remoteEndPointAddressV4));

        // Why LAN is used — or would be used.
        internal string LanProofStatus(long now)
        {
            // Reasons in order: self, not on our public IPv4, no LAN candidate, otherwise the
            // proof's own status.
            if (IsMe) return "self";
            if (!LocalEndPointTrusted) return "not-shared-public-ipv4";
            return hasLocalEndPointV4 ? LanProof.Status(now) : "no-candidate";
        }

        // Newest-arrival ages (null = nothing on that kind).
        internal long? LocalV4ReceiveAgeMs(long now) => ReceiveAge(Volatile.Read(ref lastRecvLocalV4Tick), now);
        internal long? PublicV4ReceiveAgeMs(long now) => ReceiveAge(Volatile.Read(ref lastRecvPublicV4Tick), now);
        /// <summary>
        /// A zero tick means nothing arrived on that kind and yields null; otherwise the age in ms,
        /// never negative.
        /// </summary>
        private static long? ReceiveAge(long tick, long now) =>
            tick != 0 ? Math.Max(0, now - tick) : null;

        /// <summary>
        /// Gathers inputs for LanConnectionPolicy; LAN counts as in use only when the v4 plan's
        /// primary target is Local without sending to the secondary on every packet. self may be
        /// null.
        /// </summary>
        internal LanConnectionState GetLanConnectionState(ConnectionInfo self, long now)
        {
            var plan = DecideV4Plan(now);
            return LanConnectionPolicy.Evaluate(
                IsMe,
                LanConnectionPolicy.SamePublicAddress(self?.Address, Address),
                plan.Primary == V4Target.Local && !plan.SecondaryEveryPacket,
                IsIPv6Route,
                Math.Max(0, now - CreatedTick),
                LocalV4ReceiveAgeMs(now),
                ReceiveAge(LastRecvV4Tick, now),
                ReceiveAge(LastRecvV6Tick, now));
        }

        /// <summary>
        /// Captured at construction from Environment.TickCount64; GetLanConnectionState uses it for
        /// the connection age.
        /// </summary>
        public readonly long CreatedTick = Environment.TickCount64;

        /// <summary>
        /// The observed IPv4 candidate counts only when usable, IPv4 and serialized; otherwise its
        /// receive time is passed as 0.
        /// </summary>
        internal V4SendPlan DecideV4Plan(long now)
        {
            var observedV4 = HasUsableObserved && Identity.ObservedIsV4 && ObservedSocketAddress != null;
            var lanEnabled = CanUseLan(now);
            return V4TargetPolicy.Decide(
                lanEnabled, lanEnabled, hasRemoteEndPointV4, observedV4,
                now, Volatile.Read(ref lastRecvLocalV4Tick), Volatile.Read(ref lastRecvPublicV4Tick),
                observedV4 ? Volatile.Read(ref lastRecvObservedTick) : 0, RouteAliveWindowMs);
        }

        // IPv6 choice = the symmetric rule V4TargetPolicy applies on the v4 side.
        internal bool UseObservedV6()
        {
            // Observed IPv6 is used when there is no server IPv6 endpoint, or when it received
            // more recently than the server IPv6 endpoint; equal times go to the server endpoint.
            if (!Identity.HasObserved || Identity.ObservedIsV4 || ObservedSocketAddress == null) return false;
            return !hasRemoteEndPointV6 || Volatile.Read(ref lastRecvObservedTick) > Volatile.Read(ref lastRecvServerV6Tick);
        }

        internal SocketAddress V6SendAddress => UseObservedV6() ? ObservedSocketAddress : RemoteSocketAddressV6;

        /// <summary>
        /// At most one LAN alternate send per 1000 ms; the call that returns true starts the next
        /// interval.
        /// </summary>
        internal bool ShouldSendLocalAlt(long now)
        {
            if (now - lastLocalAltSendTick < 1000) return false;
            lastLocalAltSendTick = now;
            return true;
        }

        private int sendFailureCount;
        private int sendFailureCountV6;
        private long lastSendFailureTick;
        private int lastSendFailureError;

        public int SendFailureCount => Volatile.Read(ref sendFailureCount);
        public int SendFailureCountV6 => Volatile.Read(ref sendFailureCountV6);
        public long LastSendFailureTick => Volatile.Read(ref lastSendFailureTick);
        public SocketError LastSendFailureError => (SocketError)Volatile.Read(ref lastSendFailureError);

        /// <summary>
        /// Every failure raises the total count and records time and socket error, with the generic
        /// SocketError for non-socket exceptions; IPv6 failures are also counted separately.
        /// Returns the new total.
        /// </summary>
        internal int NoteSendFailure(bool isV6, Exception ex, long nowTick)
        {
            if (isV6) Interlocked.Increment(ref sendFailureCountV6);
            Volatile.Write(ref lastSendFailureTick, nowTick);
            Volatile.Write(ref lastSendFailureError, (int)(ex is SocketException se ? se.SocketErrorCode : SocketError.SocketError));
            return Interlocked.Increment(ref sendFailureCount);
        }

        /// <summary>
        /// Judges whether the current route shows forward progress and may mark it suspect, may
        /// start the one-time IPv6 return trial, lets PeerRoutePolicy pick the route from receive
        /// times, the alive window, suspect marks and the trial, then records and logs a change and
        /// settles a running trial.
        /// </summary>
        internal int DecideRoute(long now, long audioTxSinceTick)
        {
            // Stamped on the first call and kept until ResetRouteState.
            if (firstCandidateSendTick == 0) firstCandidateSendTick = now;
            var prev = activeRoute;

            // Forward confirmation for the current route.
            if (prev != RouteNone)
            {
                var streak = Volatile.Read(ref forwardUnconfirmedStreak);
                // Judging starts at the later of the route switch and the last unconfirmed
                // verdict, so each verdict gives the route a fresh full threshold before the next
                // one.
                var since = Math.Max(Volatile.Read(ref routeSinceTick), lastForwardUnconfirmedTick);
                var lastProgress = Volatile.Read(ref lastForwardProgressTick);
                if (ForwardConfirmPolicy.IsUnconfirmed(now, since, lastProgress,
                        audioTxSinceTick, PeerReportsRx, ForwardConfirmPolicy.ThresholdMs(streak, lastProgress != 0)))
                    NoteForwardUnconfirmed(prev, now, since, streak);
            }
            var suspect = Volatile.Read(ref forwardSuspectRoute);
            var suspectUntil = Volatile.Read(ref forwardSuspectUntilTick);

            // One return to IPv6 per connection.
            var evalRoute = activeRoute;
            // v6ReturnTried is set when a trial starts and never cleared in this class, so the
            // one-trial-per-connection rule rests on ShouldTry honouring it; an active IPv6
            // suspect mark is passed in as well.
            if (V6ReturnPolicy.ShouldTry(evalRoute, v6ReturnTried, now,
                    Volatile.Read(ref routeSinceTick), Volatile.Read(ref lastRecvV6Tick),
                    audioTxSinceTick, PeerReportsRx,
                    suspect == RouteV6 && now < suspectUntil))
            {
                var progress = Volatile.Read(ref lastForwardProgressTick);
                var probeGood = progress != 0;
                v6ReturnTried = true;
                // The trial lasts 3000 ms for route choice, while its verdict waits for the
                // forward-confirmation threshold plus 2000 ms. evalRoute becomes IPv6 so
                // PeerRoutePolicy weighs the switch in this call.
                v6TrialUntilTick = now + 3000;
                v6TrialJudgeUntilTick = now
                    + ForwardConfirmPolicy.ThresholdMs(
                        Volatile.Read(ref forwardUnconfirmedStreak), probeGood)
                    + 2000;
                Volatile.Write(ref v6ReturnState, V6ReturnTrying);
                evalRoute = RouteV6;
                AppLog.Info("Route", $"{UserName} への経路: IPv4 で {(now - Volatile.Read(ref routeSinceTick)) / 1000.0:F0} 秒。"
                    + "IPv6 も相手から届いているので IPv6 へ戻してみます (この接続で 1 回だけ)");
            }

            var newRoute = PeerRoutePolicy.Decide(
                evalRoute,
                now,
                firstCandidateSendTick,
                Volatile.Read(ref lastRecvV4Tick),
                Volatile.Read(ref lastRecvV6Tick),
                RouteAliveWindowMs,
                3000,
                suspect,
                suspectUntil,
                v6TrialUntilTick);
            Volatile.Write(ref activeRoute, newRoute);
            if (newRoute != prev)
            {
                // routeSinceTick restarts on every change, or becomes 0 for no route, which
                // restarts the forward-confirmation clock.
                Volatile.Write(ref routeSinceTick, newRoute == RouteNone ? 0 : now);
                NoteRouteChange(prev, newRoute, now);
            }
            // The trial settles at the judge deadline; leaving IPv6 ends it earlier.
            if (Volatile.Read(ref v6ReturnState) == V6ReturnTrying)
            {
                // A trial that leaves IPv6 becomes not-followed, and one still on IPv6 at the
                // judge deadline becomes kept; until then it stays trying.
                if (newRoute != RouteV6)
                {
                    Volatile.Write(ref v6ReturnState, V6ReturnNotFollowed);
                    AppLog.Info("Route", $"{UserName} への経路: 相手が IPv6 へ付いてこなかったので IPv4 に戻します (この接続では IPv4 のまま)");
                }
                else if (now >= v6TrialJudgeUntilTick)
                {
                    Volatile.Write(ref v6ReturnState, V6ReturnKept);
                    AppLog.Info("Route", $"{UserName} への経路: IPv6 へ戻して届いているので、IPv6 のままにします");
                }
            }
            return newRoute;
        }

        /// <summary>
        /// Marks the route suspect for 3000 ms and restarts the judging clock. A failed IPv6 return
        /// trial is recorded as unconfirmed and returns without raising the streak or the counter.
        /// Otherwise both rise, and the log states the evidence and the next threshold.
        /// </summary>
        private void NoteForwardUnconfirmed(int route, long now, long since, int streak)
        {
            Volatile.Write(ref forwardSuspectRoute, route);
            Volatile.Write(ref forwardSuspectUntilTick, now + 3000);
            lastForwardUnconfirmedTick = now;
            // A failed v6 return trial ends the trial.
            if (route == RouteV6 && Volatile.Read(ref v6ReturnState) == V6ReturnTrying)
            {
                Volatile.Write(ref v6ReturnState, V6ReturnUnconfirmed);
                AppLog.Info("Route", $"{UserName} への経路: IPv6 へ戻してみましたが {(now - since) / 1000.0:F0} 秒で届いた証拠がありません。"
                    + "IPv4 に戻し、この接続では IPv4 のままにします");
                return;
            }
            Volatile.Write(ref forwardUnconfirmedStreak, streak + 1);
            var count = Interlocked.Increment(ref forwardUnconfirmedCount);
            var lastProgress = Volatile.Read(ref lastForwardProgressTick);
            var evidence = lastProgress == 0 ? "この接続ではまだ一度も相手から「受け取った」の報告がありません"
                : $"相手の受信数が {(now - lastProgress) / 1000.0:F0} 秒増えていません";
            var nextWindow = ForwardConfirmPolicy.ThresholdMs(streak + 1) / 1000;
            AppLog.Info("Route", $"{UserName} への経路: {RouteName(route)} で {(now - since) / 1000.0:F0} 秒送っても届いた証拠がありません ({evidence})。"
                + $" 3 秒避けて別の経路を試します ({count} 回目、次は {nextWindow} 秒待って判定)");
        }

        private const int RouteLogIntervalMs = 2000;
        private long lastRouteLogTick;
        private int suppressedRouteLogs;

        /// <summary>
        /// A change within 2000 ms of the last logged one is only counted; the next logged change
        /// reports how many were skipped.
        /// </summary>
        private void NoteRouteChange(int from, int to, long now)
        {
            // Coalesce a ping-pong into one line.
            if (lastRouteLogTick != 0 && now - lastRouteLogTick < RouteLogIntervalMs)
            {
                suppressedRouteLogs++;
                return;
            }
            var suffix = suppressedRouteLogs > 0 ? $" (直前の 2 秒でほかに {suppressedRouteLogs} 回切り替え)" : "";
            suppressedRouteLogs = 0;
            lastRouteLogTick = now;
            AppLog.Info("Route", $"{UserName} への経路: {RouteName(from)} → {RouteName(to)}{suffix}");
        }

        private static string RouteName(int route) => route switch
        {
            RouteV4 => "IPv4",
            RouteV6 => "IPv6",
            _ => "未確定 (全候補へ送信)",
        };

        /// <summary>
        /// Same one-per-1000 ms throttle as ShouldSendLocalAlt, with its own timestamp.
        /// </summary>
        internal bool ShouldSendAlt(long now)
        {
            if (now - lastAltSendTick < 1000) return false;
            lastAltSendTick = now;
            return true;
        }

        private int activeRoute;
        private long firstCandidateSendTick;
        private long lastAltSendTick;
        private long lastLocalAltSendTick;
        // Peer RX stall detector.
        private ForwardStallDetector forwardStall;
        private int forwardSuspectRoute;
        private long forwardSuspectUntilTick;
        private int forwardStallCount;
        // Forward confirmation: how long the active route has carried our audio, and the
        // newest peer evidence that any of it arrived.
        private long routeSinceTick;
        /// <summary>
        /// 0 means the peer has never reported RX growth on this connection.
        /// </summary>
        private long lastForwardProgressTick;
        private int forwardUnconfirmedStreak;
        private long lastForwardUnconfirmedTick;
        private int forwardUnconfirmedCount;
        private bool everReceivedRemoteStat;
        /// <summary>
        /// -1 until the first remote stat sample, which only seeds the comparison.
        /// </summary>
        private long lastRemoteRxForConfirm = -1;
        private bool v6ReturnTried;
        private long v6TrialUntilTick;
        private long v6TrialJudgeUntilTick;
        private int v6ReturnState;

        /// <summary>
        /// Fills the route struct for native audio sending. An active relay overrides everything:
        /// only the relay's family is filled and marked active. Otherwise IPv4 follows the v4 plan
        /// and IPv6 the observed or server endpoint, and false with a default route is returned
        /// when neither family has a target. DecideRoute runs only when both families exist, so
        /// route state advances only then.
        /// </summary>
        internal bool TryBuildNativeTxRoute(long now, bool allowV6, long audioTxSinceTick, out PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioTxRoute route)
        {
            var v4Plan = DecideV4Plan(now);
            if (RelaySendAddress != null)
            {
                // ActiveRoute 1 selects the IPv4 fields and 2 the IPv6 fields, the same mapping
                // used for direct routes below, where 0 means no decided route.
                var relayV4Route = RelayIsV4;
                route = new PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioTxRoute
                {
                    Size = (uint)Unsafe.SizeOf<PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioTxRoute>(),
                    Version = 115,
                    RouteKey = NativeRouteKey(),
                    ActiveRoute = relayV4Route ? 1 : 2,
                    HasV4 = relayV4Route ? 1 : 0,
                    V4 = relayV4Route ? RelayV4 : 0,
                    V4Port = relayV4Route ? RelayPort : 0,
                    HasV6 = relayV4Route ? 0 : 1,
                    V6Hi = relayV4Route ? 0 : RelayV6Hi,
                    V6Lo = relayV4Route ? 0 : RelayV6Lo,
                    V6Port = relayV4Route ? 0 : RelayPort,
                };
                ApplyBgmVoiceOnly(ref route, now);
                return true;
            }
            var hasV4 = false;
            uint v4 = 0;
            int v4Port = 0;
            // A target kind with no case here leaves hasV4 false, so the IPv4 family is omitted.
            switch (V4TargetPolicy.ForNative(in v4Plan, now))
            {
                case V4Target.Local:
                    hasV4 = hasLocalEndPointV4;
                    v4 = localEndPointAddressV4;
                    v4Port = LocalPort;
                    break;
                case V4Target.Public:
                    hasV4 = hasRemoteEndPointV4;
                    v4 = remoteEndPointAddressV4;
                    v4Port = Port;
                    break;
                case V4Target.Observed:
                    hasV4 = true;
                    v4 = Identity.ObservedV4;
                    v4Port = Identity.ObservedPort;
                    break;
            }
            // allowV6 false removes IPv6 entirely, an observed IPv6 address included.
            var useObservedV6 = allowV6 && UseObservedV6();
            var hasV6 = allowV6 && (hasRemoteEndPointV6 || useObservedV6);
            var v6Hi = useObservedV6 ? Identity.ObservedV6Hi : remoteEndPointV6Hi;
            var v6Lo = useObservedV6 ? Identity.ObservedV6Lo : remoteEndPointV6Lo;
            var v6Port = useObservedV6 ? Identity.ObservedPort : PortV6;
            if (!hasV4 && !hasV6)
            {
                route = default;
                return false;
            }

            // With one family only, that family is active without consulting DecideRoute; with
            // both, RouteNone maps to 0.
            int activeRoute;
            if (!hasV6)
            {
                activeRoute = 1;
            }
            else if (!hasV4)
            {
                activeRoute = 2;
            }
            else
            {
                activeRoute = DecideRoute(now, audioTxSinceTick) switch
                {
                    RouteV4 => 1,
                    RouteV6 => 2,
                    _ => 0,
                };
            }
            route = new PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioTxRoute
            {
                Size = (uint)Unsafe.SizeOf<PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioTxRoute>(),
                Version = 115,
                RouteKey = NativeRouteKey(),
                ActiveRoute = activeRoute,
                HasV4 = hasV4 ? 1 : 0,
                V4 = v4,
                V4Port = v4Port,
                HasV6 = hasV6 ? 1 : 0,
                V6Hi = v6Hi,
                V6Lo = v6Lo,
                V6Port = v6Port,
            };
            ApplyBgmVoiceOnly(ref route, now);
            return true;
        }

        internal long BgmVoiceOnlyUntilTick;
        internal uint BgmVoiceOnlySongTag;
        internal byte[] BgmReadyBuilds;

        /// <summary>
        /// Reads the voice-only deadline, song tag and ready builds once each with Volatile and
        /// lets BgmVoiceOnlyRoute adjust the route for this moment.
        /// </summary>
        private void ApplyBgmVoiceOnly(
            ref PribeZa.NativeBridge.NativeAudioCoreInterop.SsAudioTxRoute route,
            long now)
        {
            var until = Volatile.Read(ref BgmVoiceOnlyUntilTick);
            var song = Volatile.Read(ref BgmVoiceOnlySongTag);
            var builds = Volatile.Read(ref BgmReadyBuilds);
            BgmVoiceOnlyRoute.Apply(ref route, until, song, now,
                SupportsBgmFollow, builds);
        }

        // Stable FNV-1a-64 over the peer's identity.
        private ulong NativeRouteKey()
        {
            // The identity is UserId when present, else user name, address and port joined by NUL
            // characters, so the key stays the same while those do. Each UTF-16 char is hashed as
            // its low byte then its high byte with the standard 64-bit FNV offset basis and prime,
            // and unchecked lets the multiply wrap.
            var identity = !string.IsNullOrEmpty(UserId)
                ? UserId
                : $"{UserName}\0{Address}\0{Port}";
            unchecked
            {
                ulong hash = 14695981039346656037UL;
                foreach (var ch in identity)
                {
                    hash ^= (byte)ch;
                    hash *= 1099511628211UL;
                    hash ^= (byte)(ch >> 8);
                    hash *= 1099511628211UL;
                }
                return hash;
            }
        }

        /// <summary>
        /// Created once by EnsureTransferPeer and read with Volatile.
        /// </summary>
        private SongTransferPeer transferPeer;
        private RabbitHoleClient transferClient;

        internal SongTransferPeer TransferPeer => Volatile.Read(ref transferPeer);
        internal RabbitHoleClient TransferClient => Volatile.Read(ref transferClient);
        /// <summary>
        /// Mask value 8, the same bit NoteTransferCapability copies to the transfer peer.
        /// </summary>
        public bool SupportsSongTransfer => PeerCapabilitiesKnown && (PeerCapabilities & 8) != 0;

        /// <summary>
        /// Returns at once if a transfer peer exists, so owner is only recorded on the call that
        /// creates it. The peer is keyed by UserId or, failing that, UserName, and starts with the
        /// current transfer capability.
        /// </summary>
        internal void EnsureTransferPeer(RabbitHoleClient owner)
        {
            if (Volatile.Read(ref transferPeer) != null) return;
            Volatile.Write(ref transferClient, owner);
            var peer = new SongTransferPeer(!string.IsNullOrEmpty(UserId) ? UserId : UserName, this)
            { SupportsTransfer = SupportsSongTransfer };
            Volatile.Write(ref transferPeer, peer);
        }

        private void NoteTransferCapability(byte capabilities)
        {
            var peer = Volatile.Read(ref transferPeer);
            if (peer != null) peer.SupportsTransfer = (capabilities & 8) != 0;
        }

        internal TransferTargetKind TryGetTransferTarget(long nowMs, bool allowV6, out SocketAddress target) =>
            TryGetTransferTarget(nowMs, allowV6, out target, out _);

        /// <summary>
        /// There is no transfer target while any relay phase is set, Requested and Binding
        /// included. The policy picks IPv4 or IPv6, and a requested observed IPv4 target falls back
        /// to public while none is built. targetCode is 16 for IPv6, 32 plus the V4Target value for
        /// IPv4, and 0 whenever the result is None, as when the chosen socket address is null.
        /// </summary>
        internal TransferTargetKind TryGetTransferTarget(long nowMs, bool allowV6, out SocketAddress target, out int targetCode)
        {
            target = null;
            targetCode = 0;
            if (Relay != RelayPhase.None) return TransferTargetKind.None;
            var v6 = V6SendAddress;
            var plan = DecideV4Plan(nowMs);
            var decision = TransferTargetPolicy.Decide(v6 != null, allowV6, plan,
                Volatile.Read(ref activeRoute));
            switch (decision.Kind)
            {
                case TransferTargetKind.V4:
                    var observedV4 = ObservedSocketAddress;
                    var v4 = decision.V4 == V4Target.Observed && observedV4 == null
                        ? V4Target.Public : decision.V4; // no observed address yet
                    target = v4 switch
                    {
                        V4Target.Local => LocalSocketAddress,
                        V4Target.Public => RemoteSocketAddress,
                        V4Target.Observed => observedV4,
                        _ => null,
                    };
                    targetCode = 32 + (int)v4;
                    break;
                case TransferTargetKind.V6:
                    target = v6;
                    targetCode = 16;
                    break;
                default:
                    return decision.Kind;
            }
            if (target == null) { targetCode = 0; return TransferTargetKind.None; }
            return decision.Kind;
        }

        /// <summary>
        /// Reads the seqlock copy written by AddRemoteStatSample; a TMs of 0, as in a default
        /// sample, counts as no data.
        /// </summary>
        internal bool TryReadTransferRemoteStat(out RemoteStatSample sample) =>
            transferRemoteStat.TryRead(out sample) && sample.TMs != 0;

        internal bool TryReadTransferLocalStat(out RemoteStatSample sample) =>
            transferLocalStat.TryRead(out sample) && sample.TMs != 0;

        private readonly SongTransferSeqlock<RemoteStatSample> transferRemoteStat = new();
        private readonly SongTransferSeqlock<RemoteStatSample> transferLocalStat = new();

        /// <summary>
        /// Shared instance built with empty room, user and address; all its endpoints are null
        /// because the address is empty and the port is 0.
        /// </summary>
        public static readonly ConnectionInfo ALL = new("", "", "", 0);
    }
}
