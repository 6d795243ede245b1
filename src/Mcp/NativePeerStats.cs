using System;
using System.Collections.Generic;
using PribeZa.NativeBridge;

namespace PribeZa.Mcp;

/// <summary>
/// A peer's native (audio core) statistics on the EAR (monitor) mix, read by stream name, with a
/// per-peer counter baseline so that displays can show counts since their last reset.
/// </summary>
internal static class NativePeerStats
{
    public readonly record struct PeerCounters(
        long PacketsReceived, long UnderrunEvents, long SeqSkip, long SeqReorder, long FecRecovered,
        long UnderrunBlocks, long UnderrunFrames, long PlcFrames, long PlcGaps, long PlcDeferred,
        long DrainedFrames, long PushDroppedFrames, long Rebuffers, long DriftSlipsDrop, long DriftSlipsInsert,
        long AutoGrowCount, long AutoShrinkCount, long AutoAtCeilingBlocks, long RouteChanges);

    public static readonly CounterBaseline Baseline = new();

    /// <summary>The peer's native slot and EAR diagnostics; false when the peer is not on the native core.</summary>
    public static bool TryReadEar(string name, out int slot, out NativeAudioCoreInterop.SsAudioPeerDiagnostics diag)
    {
        diag = default;
        slot = -1;
        return SessionManager.Instance.Client is { } client
            && client.TryGetNativePeerIndex(name, out slot)
            && AsioManager.InstanceOrNull is { } asio
            && asio.TryGetNativePeerDiagnostics(slot, out diag);
    }

    /// <summary>
    /// In the light mode the native core stops handing the peer's audio to C#, so the managed
    /// stream values of a native peer stand still.
    /// </summary>
    public static bool IsManagedFrozen(string name)
        => ManagedPeerDemand.LightActive
            && SessionManager.Instance.Client is { } client
            && client.TryGetNativePeerIndex(name, out _);

    /// <summary>The native diagnostics, only while the peer's managed values are frozen.</summary>
    public static bool TryReadWhenFrozen(string name, out NativeAudioCoreInterop.SsAudioPeerDiagnostics diag)
    {
        diag = default;
        return IsManagedFrozen(name) && TryReadEar(name, out _, out diag);
    }

    public static PeerCounters Counters(in NativeAudioCoreInterop.SsAudioPeerDiagnostics d) => new(
        d.PacketsReceived, d.UnderrunEvents, d.SeqSkip, d.SeqReorder, d.FecRecovered,
        d.UnderrunBlocks, d.UnderrunFrames, d.PlcFrames, d.PlcGaps, d.PlcDeferred,
        d.DrainedFrames, d.PushDroppedFrames, d.Rebuffers, d.DriftSlipsDrop, d.DriftSlipsInsert,
        d.AutoGrowCount, d.AutoShrinkCount, d.AutoAtCeilingBlocks, d.RouteChanges);

    public sealed class CounterBaseline
    {
        private readonly object gate = new();
        private readonly Dictionary<string, (PeerCounters Counters, long Tick)> byName = new(StringComparer.Ordinal);

        public void Set(string name, in PeerCounters counters, long tick)
        {
            lock (gate) byName[name] = (counters, tick);
        }

        /// <summary>
        /// Counters since the baseline (raw when there is none, ageMs = -1). A packet count below
        /// the baseline means the peer's slot started again: the baseline is dropped.
        /// </summary>
        public PeerCounters Apply(string name, in PeerCounters c, long nowTick, out long ageMs)
        {
            PeerCounters b;
            lock (gate)
            {
                if (!byName.TryGetValue(name, out var entry) || c.PacketsReceived < entry.Counters.PacketsReceived)
                {
                    byName.Remove(name);
                    ageMs = -1;
                    return c;
                }
                b = entry.Counters;
                ageMs = nowTick - entry.Tick;
            }
            return new(
                c.PacketsReceived - b.PacketsReceived, c.UnderrunEvents - b.UnderrunEvents, c.SeqSkip - b.SeqSkip,
                c.SeqReorder - b.SeqReorder, c.FecRecovered - b.FecRecovered, c.UnderrunBlocks - b.UnderrunBlocks,
                c.UnderrunFrames - b.UnderrunFrames, c.PlcFrames - b.PlcFrames, c.PlcGaps - b.PlcGaps,
                c.PlcDeferred - b.PlcDeferred, c.DrainedFrames - b.DrainedFrames, c.PushDroppedFrames - b.PushDroppedFrames,
                c.Rebuffers - b.Rebuffers, c.DriftSlipsDrop - b.DriftSlipsDrop, c.DriftSlipsInsert - b.DriftSlipsInsert,
                c.AutoGrowCount - b.AutoGrowCount, c.AutoShrinkCount - b.AutoShrinkCount,
                c.AutoAtCeilingBlocks - b.AutoAtCeilingBlocks, c.RouteChanges - b.RouteChanges);
        }
    }
}
