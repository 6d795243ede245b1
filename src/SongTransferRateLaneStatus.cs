/*
 * Immutable per-lane snapshot of a song transfer's rate control, grouping the peer and slot with
 * rate, round-trip, queueing-delay and loss readings and counters of cuts, pauses and resets.
 */
using MessagePack;
using Microsoft.UI.Dispatching;
using NAudio.CoreAudioApi;
using System.Buffers;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Channels;

namespace PribeZa;

/// <summary>
/// Equality compares every parameter by value except Guards, which compares by array reference.
/// ProbeHolding defaults to false, so constructor calls may omit it.
/// </summary>
public readonly record struct SongTransferRateLaneStatus(
    int Lane,
    bool Active,
    bool Finished,
    string? Peer,
    SongTransferSlot Slot,
    long RateBps,
    long ControllerRateBps,
    bool Fixed,
    long EffectiveBps,
    bool SlowStart,
    long SrttUs,
    long BaseRttUs,
    long QdUs,
    long QdP95Us,
    int QdSamples,
    double LossWindow,
    double LossBaseline,
    long LostWindow,
    long LossBaselinePieces,
    long LossProbes,
    bool LossProbing,
    long LossBaselineAgeMs,
    bool LossBaselineStale,
    long LossBaselineExpiries,
    long StaleAcks,
    long QdCuts,
    long LossCuts,
    long Shrinks,
    long Pauses,
    long PausedRemainingMs,
    int PauseLevel,
    long[] Guards,
    long BaseResets,
    long StaleRouteRtts,
    long DurationMs,
    bool ProbeHolding = false);
