/*
 * BroadcastGain multiplies mic and member volume with negatives clamped to zero, so 0.5 and 0.8
 * give 0.4 and muted gives 0; MonitorOn is true only with local playback on and both suppressions
 * off.
 */
using System;

namespace PribeZa;

/// <summary>配信に送る自分の帯と端末で聞く音の取り決め。</summary>
internal static class SelfOutputRouting
{
    /// <summary>配信へ送る自分の帯の音量。ミュート中は 0。</summary>
    public static float BroadcastGain(float micVolume, float memberVolume, bool memberMuted)
    {
        if (memberMuted) return 0f;
        return Math.Max(0f, micVolume) * Math.Max(0f, memberVolume);
    }

    /// <summary>端末の聞こえ。マイク遅延の計測中と DAW の退避中は切る（返る音を重ねない）。</summary>
    public static bool MonitorOn(bool localPlayback, bool measuringMicLatency, bool dawDryThrough) =>
        localPlayback && !measuringMicLatency && !dawDryThrough;
}
