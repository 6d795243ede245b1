using System.Security.Cryptography;
using PribeZa.NativeBridge;

namespace PribeZa
{
    internal sealed partial class BgmFollowService
    {
        /// <summary>
        /// A per-receiver diagnostics snapshot filled for display. Its fields are plain copies, and
        /// changing one does not feed back into rendering.
        /// </summary>
        internal sealed class ReceiverInfo
        {
            /// <summary>Receive-only receiver machine stage.</summary>
            public BgmFollowStage Stage;
            /// <summary>Why it is here, for the UI.</summary>
            public string Reason;
            public long StageAgeMs;
            /// <summary>The dialer's answer, once the phase has resolved, or an
            /// all-zero id on a definitive .cor miss. Empty while the dialer is
            /// not placing a song.</summary>
            public byte[] SoundId;
            /// <summary>Fnv1a32 of SoundId, for display.</summary>
            public uint SongTag;
            /// <summary>This device's own .cor file name for it.</summary>
            public string FileName;
            public BgmFollowPrepareState Prepare;
            public string PrepareError;
            public int PeerIndex;
            public bool Configured;
            public uint ConfiguredFlags;
            public bool WantMatch;
            public bool HasTap;
            public bool MatchSkipped;
            public string MatchSkipReason;
            public bool SameSourceJudged;
            public string SameSourceBlock;
            public BgmFollowLocalWav LocalWav;
            public long SameSourceSkips;
            public long MatchAttempt;
            public BgmFollowMatchStats Match;
            public long MatchTapReads;
            public long MatchTapDiscarded;
            public int PassedMatches;
            public BgmFollowMatchFailNote LastMatchFail;
            public long LastMatchFailAgeMs;
            public bool ReleaseAddBack;
            public long ReleaseAgeMs;
            public string LastReleaseReason;
            public BgmFollowReleaseOutcome LastReleaseOutcome;
            public string RetryReason;
            public long RetryRemainingMs;
            public BgmFollowPcmInfo? Pcm;
            public long Prepares, Matches, MatchPasses, MatchFails, MatchSkips;
            public long Requests, Follows, Releases, Unables;
            public long AgeMs;
            public bool BuildMode;
            public string Build;
            public string BuildReason;
            public string SegmentSource;
            /// <summary>Why the last segment source was unusable, when it was.</summary>
            public string SegmentLastUnknown;
            public string SegmentFailure;
            public List<BgmFollowSegmentInfo> Segments;
            public BgmFollowSegmentSet.Counters? SegmentCounters;
            public int SegmentTableCount;
            public byte[] ReadyBuilds;
            public FollowTransferView? Transfer;
            public string AskBlocker;
            public string NextPhase;
            public string NextAudio8;
            public long NextRestarts;
            public long NextLookups;
            public bool HasWait;
            public string WaitReason;
            public long WaitRemainingMs;
            public string WaitAskBlocker;
            public string WaitError;
            public bool WaitClearsOnOfferRise;
            public bool WaitClearsOnReceiveOn;
            public bool CardNotice;
            public bool CardNoticePlaying;
            public bool CardNoticeAddBack;
            public bool CardNoticeMonitorVoiceOnly;
            public int CardNoticeMonitorState;
            public long CardNoticeFalseForMs;
        }

        /// <summary>
        /// A one-row summary across all receivers plus the tap thread's counters. Record equality
        /// compares every positional member, so a change in any counter makes the summary unequal.
        /// </summary>
        internal readonly record struct ReceiverSummary(BgmFollowLocalPath LocalPath, int Rows, int ActiveRows, int MaxActive, string TapPeer, int TapPeerIndex, long TapAttempt, long TapSelects, long TapUsedFrames, long TapDiscardedFrames, bool TapThreadStarted) : IEquatable<ReceiverSummary>;

        internal readonly partial record struct OfferStatus : IEquatable<OfferStatus>
        {
            /// <summary>The room's last recipient-count snapshot.</summary>
            public int Recipients { get; init; }
            public bool Advertised { get; init; }
            public long EnabledCalls { get; init; }
            public long OfferCalls { get; init; }
            public long RecipientCalls { get; init; }
            public FollowRoomOverride RoomOverride { get; init; }

            /// <summary>
            /// Positional deconstruction binds by this parameter order. Reordering or inserting an
            /// out parameter silently shifts values for every caller that deconstructs by position.
            /// Most of the assigned members live in the other part of this partial struct.
            /// </summary>
            public void Deconstruct(out bool GateOpen, out OfferBlocker Gate, out OfferBlocker Blocker, out bool CloudActive, out string Visibility, out bool SettingOn, out bool RightsConfirmed, out bool OfferOpen, out bool DebugHolds, out SongTransferOffer Current, out bool CurrentPrepDone, out FollowOfferPrepResult CurrentPrep, out FollowNextOfferState NextState, out SongTransferOffer Next, out string NextError, out int Recipients, out bool Advertised, out long EnabledCalls, out long OfferCalls, out long RecipientCalls, out FollowRoomOverride RoomOverride)
            {
                GateOpen = this.GateOpen; Gate = this.Gate; Blocker = this.Blocker;
                CloudActive = this.CloudActive; Visibility = this.Visibility; SettingOn = this.SettingOn;
                RightsConfirmed = this.RightsConfirmed; OfferOpen = this.OfferOpen; DebugHolds = this.DebugHolds;
                Current = this.Current; CurrentPrepDone = this.CurrentPrepDone; CurrentPrep = this.CurrentPrep;
                NextState = this.NextState; Next = this.Next; NextError = this.NextError;
                Recipients = this.Recipients; Advertised = this.Advertised; EnabledCalls = this.EnabledCalls;
                OfferCalls = this.OfferCalls; RecipientCalls = this.RecipientCalls; RoomOverride = this.RoomOverride;
            }
        }

        /// <summary>
        /// An immutable description of one render slot. Equality decides whether a slot has
        /// changed, so every field that should trigger a re-push must appear in Equals.
        /// </summary>
        private readonly struct RenderSlot : IEquatable<RenderSlot>
        {
            public readonly uint Flags;
            public readonly uint PcmId;
            public readonly uint SongTag;
            public readonly float M0, M1, M2, M3;
            public readonly int LagMonitorFrames;
            public readonly int LagBroadcastFrames;
            // The split plan. OutputSlot is generation-scoped: it names a row
            // of the SEPARATE output generation, nowhere else. Gain rides as
            // raw bits so a new separate level re-pushes a held slot; a level
            // not moving must not, or the edge would restart on every poll.
            public readonly int OutputSlot;
            public readonly float Gain;

            /// <summary>
            /// Uses BgmFollowSeparateConfig.None for the split, so this overload's output slot, lag
            /// and gain all come from that value.
            /// </summary>
            public RenderSlot(uint flags, uint pcmId, uint songTag, in BgmFollowChannelPlan plan)
                : this(flags, pcmId, songTag, in plan, in BgmFollowSeparateConfig.None) { }

            /// <summary>Send/echo rows take NEITHER Voice desk's shaping (S4
            /// §"Crosstalk rule": applying ObsEq/MakeupGain to the imitation
            /// would contaminate the Supervisor's only reference). Their lag
            /// publish IS the delay query, kept off the desks the same way.</summary>
            public RenderSlot(uint flags, uint pcmId, uint songTag,
                in BgmFollowChannelPlan plan, in BgmFollowSeparateConfig separate)
            {
                // The plan rides the flags column. Old flags composed bit 0
                // the same way when the solo binary verified it; plan bits 8/9
                // are decoded by the build that can also apply them.
                Flags = flags | separate.Flags;
                PcmId = pcmId;
                SongTag = songTag;
                M0 = plan.M0; M1 = plan.M1; M2 = plan.M2; M3 = plan.M3;
                OutputSlot = separate.OutputSlot;
                LagMonitorFrames = separate.LagMonitorFrames;
                LagBroadcastFrames = separate.LagBroadcastFrames;
                Gain = separate.Gain;
            }

            private RenderSlot(in RenderSlot s, uint flags)
            {
                // Copies every field of s first, then overrides only Flags, so fields added later
                // are carried over without touching this constructor.
                this = s;
                Flags = flags;
            }

            /// <summary>
            /// Returns a copy with bit 16 cleared, or this same value when the bit is already
            /// clear. Because Flags takes part in Equals, a slot stripped this way compares equal
            /// to a held slot that differs only in that bit.
            /// </summary>
            public RenderSlot WithoutApplyNow()
                => (Flags & 16u) != 0
                    ? new RenderSlot(this, Flags & ~16u)
                    : this;

            /// <summary>
            /// Gain uses float.Equals rather than ==, so a NaN gain equals a NaN gain and a held
            /// NaN level is not read as a new value on every poll. Every field set by the
            /// constructor takes part here, so any plan, lag or slot change makes the slot unequal.
            /// </summary>
            public bool Equals(RenderSlot o)
                => Flags == o.Flags && PcmId == o.PcmId && SongTag == o.SongTag
                    && M0 == o.M0 && M1 == o.M1 && M2 == o.M2 && M3 == o.M3
                    && OutputSlot == o.OutputSlot
                    && LagMonitorFrames == o.LagMonitorFrames
                    && LagBroadcastFrames == o.LagBroadcastFrames
                    && Gain.Equals(o.Gain);
            public override bool Equals(object obj) => obj is RenderSlot s && Equals(s);
            /// <summary>
            /// Hashes only Flags, PcmId and SongTag. All three are also compared in Equals, so
            /// equal slots always hash alike. Slots that differ only in plan, lag or gain share a
            /// hash but still compare unequal.
            /// </summary>
            public override int GetHashCode()
                => HashCode.Combine(Flags, PcmId, SongTag);
        }

        /// <summary>
        /// Holds a lookup result: a path on success, or an error text when the lookup failed.
        /// </summary>
        private sealed class RenderLookup
        {
            public readonly string Path, Error;
            public RenderLookup(string path, string error) { Path = path; Error = error; }
        }

        /// <summary>
        /// Per-peer render bookkeeping, keyed by Key. Many int fields use -1 as the unset value and
        /// are checked against -1 rather than 0, because 0 is a valid index.
        /// </summary>
        private sealed class RenderEntry
        {
            public readonly string Key;
            public readonly ConnectionInfo Conn;
            // Tap claim: this peer's frames if it is claimed, else skipped
            // (LM_FOLLOW_TAP.md Sec.8/10). Native-held, bool only on the wire.
            public readonly BgmFollowTapClaim Tap = new();
            public readonly long EnabledTick;
            /// <summary>A Keep-as-BGM receiver may keep rendering once its own
            /// file is ready. Every ordinary receiver remains a renderer.</summary>
            public bool AddBack;
            /// <summary>Derived render state: is this receiver the selected offer's
            /// single addressed Off holder asking for one file? Kept only as a
            /// fallback when Rust's typed state is unavailable, and only where it
            /// cannot collide with active playback.</summary>
            public bool DriveRequest;
            public bool RequestStarted;
            public bool Releasing;
            public bool ReleaseAwaitsMix;
            public long ReleasingSince;
            public string FixedPath;
            public byte[] SoundId;
            public uint SongTag;
            public string SoundIdHex;
            public SongSourceRef Source;
            public SongSourceRef SourceNameOf;
            public string SourceName;
            public SongSourceRef SourceWavOf;
            public Task<BgmFollowLocalWav> SourceWavTask;
            public BgmFollowLocalWav SourceWav;
            public Task<RenderLookup> Lookup;
            public CancellationTokenSource LookupCts;
            public BgmFollowPcmLease Lease;
            public BgmFollowChannelPlan Plan;
            public string PlanError;
            /// <summary>
            /// A value of -1 on any of these three means that channel index has not been planned
            /// yet.
            /// </summary>
            public int PlanSong = -1, PlanProgram = -1, PlanSend = -1;
            public int PeerIndex = -1;
            public int ConfiguredIndex = -1;
            public BgmFollowReceiver Receiver;
            public string Reason;
            public int RemoteRate;
            public int LocalRate;
            public int LastConfigureRc;
            public long ConfigureFailTick;
            public string ConfigureFailReason;
            /// <summary>What the published directive last carried. The
            /// directive is direct state apply, not a rising-edge command.</summary>
            public BgmStateMessage LastState;
            public BgmStateMessage HeldState;
            public long IndexChanges;
            public long PcmRequests;
            public long Lookups;
            public long SongChanges;
            public long LastStampTick;
            public long LookupRetryTick;
            /// <summary>
            /// Every entry begins in the "starting" phase until the render logic moves it on.
            /// </summary>
            public string Phase = "starting";
            /// <summary>
            /// A new entry starts with no prepare needed, so it shows no prepare work until a song
            /// asks for one.
            /// </summary>
            public BgmFollowPrepareState Prepare = BgmFollowPrepareState.None;
            /// <summary>A prepare-Unable cause. 1 = the local rights gate blocked the
            /// search, not that the song is absent; Rust passes it through
            /// unchanged so the C# side can show the honest wording.</summary>
            public byte PrepareUnableReason;
            public string PrepareError;
            /// <summary>
            /// -1 marks that no stamp count has been seen, so the first real count, even 0, reads
            /// as a change.
            /// </summary>
            public long LastStampsReceived = -1;
            public uint PcmId;
            public bool ObsChannelsOk;
            /// <summary>
            /// These follow the same -1 unset rule as the plan indices. ObsChannelsOk carries
            /// whether they were accepted.
            /// </summary>
            public int ObsSong = -1, ObsProgram = -1, ObsSend = -1;
            public BgmFollowDirective LastDirective;
            public BgmFollowCardNotice CardNotice = BgmFollowCardNotice.None;
            public bool CardNoticePlaying;
            public bool CardNoticeAddBack;
            public bool CardNoticeMonitorVoiceOnly;
            public int CardNoticeMonitorState;
            public bool BuildMode;
            public BgmFollowSegmentSet Segments;
            public BgmFollowFloatCache FloatCache;
            public bool SegmentSourceSet;
            public string SegmentFailure;
            public bool CurrentBuildKnown;
            public bool CurrentBuildUnsupported;
            public BgmFollowBuildSpec CurrentBuild;
            public string CurrentBuildReason;
            public string CurrentBuildLabel;
            /// <summary>
            /// uint.MaxValue is the never-set value, so any real revision, including 0, differs
            /// from it on first comparison.
            /// </summary>
            public uint CurrentBuildRev = uint.MaxValue;
            /// <summary>
            /// -1 marks no segment start yet. Real starts are compared against it.
            /// </summary>
            public long CurrentBuildSegStart = -1;
            /// <summary>
            /// The table is fixed at four entries and is never reallocated. SegTableCount says how
            /// many leading entries are valid.
            /// </summary>
            public readonly NativeAudioCoreInterop.SsAudioFollowSegment[] SegTable =
                new NativeAudioCoreInterop.SsAudioFollowSegment[4];
            public int SegTableCount;
            public string SegmentLastUnknown;
            /// <summary>
            /// Holds at most three recent (peer, reason, tick) records. SeenCount counts the valid
            /// leading entries, and the array itself never grows.
            /// </summary>
            public readonly (uint PeerId, byte Reason, long Tick)[] Seen =
                new (uint PeerId, byte Reason, long Tick)[3];
            public int SeenCount;
            public bool PeerGone;
            public FollowAskBlocker AskBlocker;
            public bool AskBlockerKnown;
            public BgmFollowOfferWatch OfferWatch;
            public BgmFollowTransferWaitNote WaitNote;
            public Task<RenderLookup> NextLookup;
            public CancellationTokenSource NextLookupCts;
            public long NextLookupGeneration;
            /// <summary>
            /// Each entry owns its own FollowNextSong, built once here and kept for the entry's
            /// life.
            /// </summary>
            public readonly FollowNextSong Next = new(FollowNextSongBuild.Current);
            /// <summary>Index into the SEPARATE output generation's rows. -1 is
            /// an absent row: the plan rides the send row there and no PCM
            /// publishes (SEPARATE_BGM_OUTPUT_AND_LAG.md Sec.5.4).</summary>
            public int OutputSlot = -1;
            /// <summary>Which mayd3 voice row renders this entry's split plan;
            /// -1 = none (non-Duetto or absent, Sec.4.1 rule 5).</summary>
            public int SeparateIndex = -1;
            public NativeAudioCoreInterop.SsAudioFollowOutputStatus Output;
            public bool OutputValid;
            /// <summary>
            /// The hold object is created once per entry and is readonly, so state inside it
            /// persists across polls.
            /// </summary>
            public readonly BgmFollowReadyHold ReadyHold = new();
            public BgmFollowVolumeSection VolumeSection;
            public bool VolumeSectionPlaying;
            /// <summary>This song's committed split region (SEPARATE_ADVANCED_VOCAL_SPLIT.md Sec.5.3).</summary>
            public BgmFollowVolumeSection BroadcastSplit;
            public bool BroadcastSplitNow;
            public BgmFollowSeparateDecision Separate;
            /// <summary>ApplyNow latch (BGM_PLAYBACK_FOLLOW.md Sec.18.8/21): Bgm only.</summary>
            public bool ApplyNowPending;
            public long ApplyNowSerial;
            public BgmFollowAutoApplyNow AutoApplyNow;
            public long AutoApplySegment;
            public bool AutoApplySegmentValid;

            /// <summary>
            /// EnabledTick is fixed here and is readonly, so it always measures age from when this
            /// entry was created, not from later re-enables.
            /// </summary>
            public RenderEntry(string key, ConnectionInfo conn, long nowMs)
            {
                Key = key;
                Conn = conn;
                EnabledTick = nowMs;
            }
        }

        /// <summary>
        /// Thin pass-through to the native core. The int results are the core's return codes,
        /// unchanged.
        /// </summary>
        private sealed class CoreTapSource(NativeAudioCoreBridge core) : IBgmFollowTapSource
        {
            public int Select(int peerIndex) => core.FollowTapSelect(peerIndex);
            public int Read(Span<float> dest) => core.FollowTapRead(dest);
        }

        /// <summary>
        /// A readonly struct that captures the history and channel count once, so resolution uses
        /// the same pair for its whole life.
        /// </summary>
        private readonly struct HistoryResolver(BgmFollowBuildHistory history, int songChannels) : IBgmFollowBuildResolver
        {
            /// <summary>
            /// rev is widened from byte when it is handed to the history. songChannels is fixed per
            /// resolver, so one resolver never mixes channel counts.
            /// </summary>
            public bool TryResolve(uint segStart, byte rev, out BgmFollowBuildSpec spec, out string reason)
            {
                // With no history nothing can resolve. The method returns false with a null reason
                // and a default spec, and callers must not treat that as an unknown build.
                if (history == null)
                {
                    spec = default;
                    reason = null;
                    return false;
                }
                // On failure the history's spec and reason pass straight through to the caller. On
                // success the reason is forced to null, so a non-null reason always means the
                // lookup failed.
                if (!history.TryResolve(segStart, rev, songChannels,
                    out spec, out reason, out _))
                    return false;
                reason = null;
                return true;
            }
        }

        private sealed partial class NativeFollowPcmTarget(NativeAudioCoreBridge core) : IBgmFollowPcmTarget, IBgmFollowSegmentTarget
        {
            public NativeAudioCoreBridge Core { get; } = core;
            /// <summary>
            /// Both create calls only forward to the core. The returned int is the core's status,
            /// and id is the buffer id to use afterwards. Create and CreateStreaming differ only in
            /// which core entry point they reach.
            /// </summary>
            public int Create(int channels, int sampleRate, long capacityFrames, out uint id)
                => Core.FollowPcmCreate(channels, sampleRate, capacityFrames, out id);
            public int CreateStreaming(int channels, int sampleRate, long capacityFrames, out uint id)
                => Core.FollowPcmCreateStreaming(channels, sampleRate, capacityFrames, out id);
        }
    }
}
