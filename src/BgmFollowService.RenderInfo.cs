/*
 * Defines the follow-playback diagnostics and PCM plumbing types nested in BgmFollowService. One
 * nested class adapts the follow-PCM target interfaces by forwarding each call straight to Core.
 * The remaining types are plain data holders: a mutable per-render snapshot, immutable
 * record-struct summaries of render, release, click and separate-receiver state, and a weakly held
 * announce setting for a separate receiver.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using PribeZa;
using PribeZa.NativeBridge;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using NAudio.Wave;

namespace PribeZa;

internal sealed partial class BgmFollowService
{
    private sealed partial class NativeFollowPcmTarget : IBgmFollowPcmTarget, IBgmFollowSegmentTarget
    {
        /// <summary>
        /// Each method here returns Core's int result unchanged, so return-code meanings are
        /// defined by Core, not by this adapter.
        /// </summary>
        public int Write(
            uint id, long frameOffset, ReadOnlySpan<short> interleaved, int frames)
            => Core.FollowPcmWrite(id, frameOffset, interleaved, frames);

        public int Publish(uint id, long frames)
            => Core.FollowPcmPublish(id, frames);

        public int Commit(uint id, long totalFrames)
            => Core.FollowPcmCommit(id, totalFrames);

        public int Release(uint id) => Core.FollowPcmRelease(id);

        /// <summary>
        /// Collect is the only call not tied to a single id.
        /// </summary>
        public int Collect() => Core.FollowPcmCollect();
    }

    // Snapshot of one render callback's follow/BGM state.
    internal sealed class RenderInfo
    {
        public bool AddBack;
        public bool DriveRequest;
        public bool RequestStarted;
        public bool FixedFile;
        public bool Releasing;
        public bool ReleaseAwaitsMix;
        public long ReleaseAgeMs;
        public string? Reason;
        public string? PlanError;
        public int RemoteRate;
        public int LocalRate;
        public string? FileName;
        public byte[]? SoundId;
        public uint SongTag;
        public int PeerIndex;
        public int ConfiguredIndex;
        public int LastConfigureRc;
        public bool PlanValid;
        public BgmFollowChannelPlan Plan;
        public BgmFollowPcmInfo? Pcm;
        public bool Configured;
        public uint ConfiguredFlags;
        public uint ConfiguredPcmId;
        public long AgeMs;
        public long IndexChanges;
        public long PcmRequests;
        public long Lookups;
        public long SongChanges;
        /// <summary>
        /// Initialised to an empty string so Phase is non-null even before any phase is recorded.
        /// </summary>
        public string Phase = "";
    }

    /// <summary>
    /// Tallies release outcomes by kind; Last keeps the most recent outcome alongside the totals.
    /// </summary>
    internal readonly record struct ReleaseCounters(
        long Mixed,
        long Timeout,
        long NotRendering,
        long NotRequested,
        BgmFollowReleaseOutcome Last);

    /// <summary>
    /// Aggregates render-side counters into one value; PcmEntries is a List, so the record struct
    /// is immutable only at the top level.
    /// </summary>
    internal readonly record struct RenderSummary(
        int Renders,
        int ConfiguredSlots,
        bool CoreBound,
        long CoreChanges,
        long ConfigureCalls,
        long ConfigureFailures,
        long UnconfigureCalls,
        long Collects,
        ReleaseCounters Releases,
        BgmFollowPcmStore.Counters Pcm,
        List<BgmFollowPcmInfo> PcmEntries);

    internal readonly record struct FollowClickInfo(
        int PeerIndex,
        BgmClickStage Stage,
        bool StatusOk,
        NativeAudioCoreInterop.SsAudioFollowClickStatus Status);

    /// <summary>
    /// Records whether a separate receiver is announced for monitor and broadcast output.
    /// </summary>
    private sealed class SeparateAnnounce
    {
        public readonly WeakReference<NativeAudioCoreBridge> Core;
        public readonly bool Monitor;
        public readonly bool Broadcast;

        public SeparateAnnounce(
            NativeAudioCoreBridge core, bool monitor, bool broadcast)
        {
            // A weak reference keeps this object from holding the bridge alive, so readers must
            // call TryGetTarget and handle a collected bridge.
            this.Core = new WeakReference<NativeAudioCoreBridge>(core);
            this.Monitor = monitor;
            this.Broadcast = broadcast;
        }
    }

    // Snapshot of one separate receiver's applied output and endpoint state.
    internal readonly partial record struct SeparateInfo(
        int OutputSlot,
        int SeparateIndex,
        bool ApplyNowPending,
        bool Configured,
        uint ConfiguredFlags,
        int ConfiguredSlot,
        int ConfiguredLagMonitorFrames,
        int ConfiguredLagBroadcastFrames,
        float ConfiguredGain,
        long ReadyHoldMs,
        int ReadyHeld,
        long ReadyHeldTicks,
        int PeerIndex,
        bool VolumeSectionShown,
        bool VolumeSectionPlaying,
        long VolumeSectionFalseForMs,
        bool BroadcastSplitShown,
        bool BroadcastSplitNow,
        AutoApplyNowInfo AutoApplyNow);
}
