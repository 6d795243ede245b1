/*
 * Holds one accepted peer buffer request, with requested limits fixed at creation and the applied
 * frame count and clamp flags left settable.
 */
#nullable enable
using System;

namespace PribeZa;

public sealed class AcceptedPeerBufferRequest
{
    public ushort RequestId { get; init; }
    public double MaxBufferMs { get; init; }
    public bool AutoTune { get; init; }
    public float AllowedUnderrunPerSec { get; init; }
    public int AppliedFrames { get; set; }
    public bool FloorClamped { get; set; }
    public bool AlignBound { get; set; }
    public DateTime AcceptedAtUtc { get; init; }

    /// <summary>
    /// Converts the applied frame count to milliseconds through the policy class, so the result
    /// depends on the sample rate passed in.
    /// </summary>
    public double AppliedMs(int sampleRate)
        => PeerBufferRequestPolicy.FramesToMs(AppliedFrames, sampleRate);

    public string RequesterName { get; init; } = "";
}
