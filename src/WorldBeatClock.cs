/*
 * Keeps one shared snapshot of the current song's playback (key, mood, tempo, beat grid, anchor
 * position, band levels), which Apply or Clear replaces whole. Readers copy it into a local first,
 * so each query reads one consistent set of fields. Position is extrapolated from the anchor using
 * local time plus a fading slew correction. Beat, cycle, band and index queries build on that
 * position and report failure when playback is stale or the tempo is outside 60–200 BPM.
 */
using System;

namespace PribeZa;

internal static class WorldBeatClock
{
    /// <summary>
    /// Caps how far position runs past the last anchor, so a stalled feed stops advancing after 12
    /// s; Apply also skips slewing from an anchor older than this.
    /// </summary>
    private const double MaxExtrapolationSeconds = 12;
    /// <summary>
    /// Compared against Environment.TickCount64, which is monotonic, so wall-clock changes do not
    /// affect liveness.
    /// </summary>
    public const long MaxSilenceMs = 12_000;
    private static State current = State.Idle;

    /// <summary>
    /// The anchor pair means the song was at AnchorSeconds when the local clock read
    /// AnchorLocalUnixMs.
    /// </summary>
    private sealed record State(
        string SongKey,
        WorldSongMood Mood,
        float Bpm,
        float BeatOffsetSeconds,
        double AnchorSeconds,
        long AnchorLocalUnixMs,
        bool Playing,
        SongBandWindow Bands,
        double SlewOffsetSeconds = 0,
        double SlewDurationMs = 0,
        long ReceivedTickMs = 0)
    {
        public static readonly State Idle = new(
            "",
            (WorldSongMood)0,
            0,
            0,
            0,
            0,
            false,
            default);

        public bool IsLive => Playing
            && Environment.TickCount64 - ReceivedTickMs <= MaxSilenceMs;

        /// <summary>Residual phase correction at the given local time. Linear
        /// decay to zero over SlewDurationMs, then exactly nothing.</summary>
        public double SlewAt(long unixNowMs)
        {
            if (SlewOffsetSeconds == 0 || SlewDurationMs <= 0)
                return 0;
            // Example: duration 2500 ms, 1000 ms after the anchor gives 1 - 0.4 = 0.6 of the
            // offset; Math.Min stops a time before the anchor from scaling the offset above 1.
            double remaining = 1d - (unixNowMs - AnchorLocalUnixMs) / SlewDurationMs;
            return remaining <= 0 ? 0 : SlewOffsetSeconds * Math.Min(1, remaining);
        }
    }

    /// <summary>Largest phase error the slew is allowed to absorb. Beyond this
    /// the anchor is simply replaced.</summary>
    public const double SlewMaxErrorSeconds = 0.25;

    /// <summary>Fastest the corrected position may run relative to wall time
    /// (0.1 = ±10% — about 1.7 semitones, the top of what pitch-preserving
    /// time-stretch can absorb).</summary>
    public const double MaxSlewRate = 0.10;

    /// <summary>Nothing corrects in under this; a smaller error is spread over
    /// this much time.</summary>
    public const double MinSlewSeconds = 1.0;

    public static string SongKey => current.SongKey;
    public static WorldSongMood Mood => current.Mood;
    public static float Bpm => current.Bpm;
    public static float BeatOffsetSeconds => current.BeatOffsetSeconds;
    public static bool IsPlaying => current.IsLive;
    public static bool HasTempo => current.Bpm is >= 60 and <= 200;

    public static double PlaybackSeconds(long unixNowMs)
    {
        var state = current;
        // Paused playback freezes at the anchor with no slew.
        if (!state.Playing)
            return state.AnchorSeconds;
        // A clock reading earlier than the anchor clamps to zero elapsed instead of running
        // backwards.
        double elapsed = (unixNowMs - state.AnchorLocalUnixMs) / 1000d;
        return state.AnchorSeconds
            + Math.Clamp(elapsed, 0d, MaxExtrapolationSeconds)
            + state.SlewAt(unixNowMs);
    }

    /// <summary>The residual phase correction currently applied (seconds); 0 once
    /// settled.</summary>
    public static double SlewSeconds(long unixNowMs)
        => current.SlewAt(unixNowMs);

    public static bool TryBeatPhase(long unixNowMs, out float phase)
        => TryCyclePhase(unixNowMs, 1f, out phase);

    public static bool TryCyclePhase(
        long unixNowMs,
        float beatsPerCycle,
        out float phase)
    {
        phase = 0;
        var state = current;
        if (!state.IsLive || !HasTempo)
            return false;
        // A non-finite cycle length falls back to one beat, and anything under 0.05 beats is
        // raised to that.
        double cycleBeats = Math.Max(
            0.05,
            float.IsFinite(beatsPerCycle) ? beatsPerCycle : 1f);
        // Example: 120 BPM, offset 0.5 s, position 2.0 s, 4 beats per cycle gives 1.5 × 2 / 4 =
        // 0.75. Math.Floor also keeps phase in [0, 1) before the offset.
        double cycles = (PlaybackSeconds(unixNowMs)
            - state.BeatOffsetSeconds) * state.Bpm / 60d / cycleBeats;
        phase = (float)(cycles - Math.Floor(cycles));
        return true;
    }

    public static float Pulse(
        long unixNowMs,
        float sharpness = 3f,
        float fallbackHz = 1f)
    {
        // Peaks at 1 on the beat and decays; with sharpness 3, phase 0.5 gives 0.125.
        if (TryBeatPhase(unixNowMs, out float phase))
            return MathF.Pow(1f - phase, MathF.Max(1f, sharpness));
        // Without a live tempo, the wall clock drives a pulse at fallbackHz (minimum 0.05 Hz), so
        // callers still animate.
        double cycles = unixNowMs / 1000d * MathF.Max(0.05f, fallbackHz);
        return MathF.Pow(
            1f - (float)(cycles - Math.Floor(cycles)),
            MathF.Max(1f, sharpness));
    }

    public static bool TryBandLevel(long unixNowMs, int band, out float level)
    {
        level = 0;
        var state = current;
        return state.IsLive
            && state.Bands.TryLevel(PlaybackSeconds(unixNowMs), band, out level);
    }

    public static bool TryBeatPosition(long unixNowMs, out double beats)
    {
        beats = 0;
        var state = current;
        if (!state.IsLive || !HasTempo)
            return false;
        beats = (PlaybackSeconds(unixNowMs) - state.BeatOffsetSeconds)
            * state.Bpm / 60d;
        // Returns false before the first beat or on a non-finite result.
        return double.IsFinite(beats) && beats >= 0;
    }

    public static int BeatIndex(long unixNowMs)
    {
        var state = current;
        if (!state.IsLive || !HasTempo)
            return -1;
        double beat = (PlaybackSeconds(unixNowMs)
            - state.BeatOffsetSeconds) * state.Bpm / 60d;
        // The cast truncates toward zero, so a value that is not negative gives a whole beat
        // count.
        return beat < 0 ? -1 : (int)beat;
    }

    public static bool Apply(
        string songKey,
        WorldSongMood mood,
        float bpm,
        float beatOffsetSeconds,
        double playbackSeconds,
        bool playing,
        long localUnixNowMs,
        SongBandWindow bands = default,
        bool slew = true,
        long? receivedTickMs = null)
    {
        var old = current;
        // Captured before replacement so the return value can detect a change in liveness.
        bool oldLive = old.IsLive;
        // Tempo is clamped to 0–200, offset to 0–10 s and position to at least 0. Empty bands for
        // the same song keep the previous bands.
        State next = new(
            songKey ?? "",
            mood,
            float.IsFinite(bpm) ? Math.Clamp(bpm, 0f, 200f) : 0f,
            float.IsFinite(beatOffsetSeconds)
                ? Math.Clamp(beatOffsetSeconds, 0f, 10f)
                : 0f,
            double.IsFinite(playbackSeconds) ? Math.Max(0, playbackSeconds) : 0,
            localUnixNowMs,
            playing,
            bands.IsEmpty && old.SongKey == (songKey ?? "")
                ? old.Bands
                : bands,
            ReceivedTickMs: receivedTickMs ?? Environment.TickCount64);

        // Hide the rebase by gliding. Skipped for a new song, a tempo /
        // phase-grid change (beat callbacks would fire twice or skip), a
        // stale anchor, or a jump too big to cover inside MaxSlewRate.
        if (slew && oldLive && next.Playing
            && old.SongKey == next.SongKey
            && Math.Abs(old.Bpm - next.Bpm) <= 0.05f
            && old.BeatOffsetSeconds == next.BeatOffsetSeconds
            && localUnixNowMs >= old.AnchorLocalUnixMs
            && (localUnixNowMs - old.AnchorLocalUnixMs) / 1000d
                <= MaxExtrapolationSeconds)
        {
            double elapsed = (localUnixNowMs - old.AnchorLocalUnixMs) / 1000d;
            // This is where the old timeline says playback is minus the new anchor. Example:
            // anchor 10.0 s, Apply 2000 ms later reporting 11.9 s gives a correction of 0.1, so
            // reported position stays continuous, then drifts to the new anchor.
            double correction = old.AnchorSeconds + elapsed
                + old.SlewAt(localUnixNowMs) - next.AnchorSeconds;
            if (Math.Abs(correction) <= SlewMaxErrorSeconds && correction != 0)
            {
                // Example: 0.1 s / 0.1 = 1 s, and 0.2 s takes 2 s, so the correction rate never
                // exceeds 10%.
                double duration = Math.Max(
                    MinSlewSeconds,
                    Math.Abs(correction) / MaxSlewRate);
                next = next with
                {
                    SlewOffsetSeconds = correction,
                    SlewDurationMs = duration * 1000d,
                };
            }
        }

        current = next;
        // Reports only changes listeners act on; a position or slew change alone returns false.
        return old.SongKey != next.SongKey
            || old.Mood != next.Mood
            || Math.Abs(old.Bpm - next.Bpm) > 0.05f
            || oldLive != next.IsLive;
    }

    /// <summary>
    /// Idle is not playing, so every query reports no tempo until the next Apply.
    /// </summary>
    public static void Clear() => current = State.Idle;
}
