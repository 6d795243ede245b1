/*
 * Mixes 16-bit PCM lanes into output buffers and converts channel layouts. Each Mix overload
 * forwards to the five-lane version, filling the lanes it lacks with null and zero volume.
 * MixMonitorAndBroadcast decides which lanes reach each of the two outputs, trims one shared count
 * to every buffer involved, and then runs the five-lane mix once per output. Adapt is separate: it
 * reshapes one source into a reusable scratch buffer.
 */
using System;

namespace PribeZa.NativeBridge
{
    internal static class MonitorLaneMix
    {
        public static int Mix(
            short[]? main, float mainVolume,
            short[]? guide, float guideVolume,
            short[] destination, int count)
            => Mix(main, mainVolume, guide, guideVolume, null, 0f, null, 0f, destination, count);

        public static int Mix(
            short[]? main, float mainVolume,
            short[]? guide, float guideVolume,
            short[]? sfx, float sfxVolume,
            short[]? click, float clickVolume,
            short[] destination, int count)
            => Mix(main, mainVolume, guide, guideVolume, sfx, sfxVolume, click, clickVolume, null, 0f, destination, count);

        /// <summary>
        /// Main/guide/SFX/click/chime mix into a single destination buffer.
        /// </summary>
        public static int Mix(
            short[]? main, float mainVolume,
            short[]? guide, float guideVolume,
            short[]? sfx, float sfxVolume,
            short[]? click, float clickVolume,
            short[]? chime, float chimeVolume,
            short[] destination, int count)
        {
            // Guards run in this order: nothing to write, no lanes, then the count is trimmed to
            // the destination.
            if (destination == null || count <= 0) return 0;
            if (main == null && guide == null && sfx == null && click == null && chime == null) return 0;
            if (count > destination.Length) count = destination.Length;

            // Trim the count to the shortest lane that is present, because the loop indexes every
            // non-null lane at i; null lanes leave the count unchanged.
            count = LimitTo(main, count);
            count = LimitTo(guide, count);
            count = LimitTo(sfx, count);
            count = LimitTo(click, count);
            count = LimitTo(chime, count);
            if (count <= 0) return 0;

            // Samples are summed as floats so that lanes can exceed the 16-bit range before
            // clamping, e.g. main 20000×1.0 + guide 20000×0.5 + sfx 10000×1.0 = 40000, which is
            // written as 32767.
            for (var i = 0; i < count; i++)
            {
                float s = 0f;
                if (main != null) s += main[i] * mainVolume;
                if (guide != null) s += guide[i] * guideVolume;
                if (sfx != null) s += sfx[i] * sfxVolume;
                if (click != null) s += click[i] * clickVolume;
                if (chime != null) s += chime[i] * chimeVolume;
                destination[i] = Clamp(s);
            }
            // The returned number of samples written can be smaller than the requested count;
            // samples beyond it in destination are left untouched.
            return count;
        }

        /// <summary>Convert a source buffer to the destination channel layout, reusing the scratch buffer when it is large enough.</summary>
        public static short[]? Adapt(short[]? src, int srcChannels, int dstChannels, int dstCount, ref short[] scratch)
        {
            // Equal channel counts return src itself, not a copy, so the caller may receive its
            // own buffer back instead of scratch.
            if (src == null || srcChannels <= 0 || dstChannels <= 0 || dstCount <= 0) return null;
            if (srcChannels == dstChannels) return src;

            // The frame count comes from dstCount and is cut to the frames src holds, e.g.
            // dstCount 1023 with 2 channels gives 511 frames and 1022 samples.
            var frames = dstCount / dstChannels;
            if (frames <= 0) return null;
            var srcFrames = src.Length / srcChannels;
            if (srcFrames < frames) frames = srcFrames;
            if (frames <= 0) return null;

            var n = frames * dstChannels;
            // Scratch is only grown, never shrunk, so the returned array can be longer than the
            // frames×dstChannels samples actually filled.
            if (scratch.Length < n) scratch = new short[n];
            for (var f = 0; f < frames; f++)
            {
                var si = f * srcChannels;
                var di = f * dstChannels;
                if (srcChannels == 1)
                {
                    // A mono source copies each sample to every destination channel.
                    var mono = src[si];
                    for (var c = 0; c < dstChannels; c++) scratch[di + c] = mono;
                }
                else if (dstChannels == 1)
                {
                    // Downmixing to mono averages the frame in an int, so short values cannot
                    // overflow for these channel counts; division truncates toward zero, e.g. 3
                    // and -4 give -1/2 = 0.
                    int sum = 0;
                    for (var c = 0; c < srcChannels; c++) sum += src[si + c];
                    scratch[di] = (short)(sum / srcChannels);
                }
                else
                {
                    // Other conversions cycle through the source channels, e.g. 2→6 takes
                    // 0,1,0,1,0,1 and 4→2 keeps channels 0 and 1.
                    for (var c = 0; c < dstChannels; c++) scratch[di + c] = src[si + (c % srcChannels)];
                }
            }
            return scratch;
        }

        /// <summary>Mixes the monitor and broadcast outputs with every lane routed to both.</summary>
        public static int MixMonitorAndBroadcast(
            short[]? main, float bgmVolume, float monitorMainVolume,
            short[]? guide, float guideVolume,
            short[]? sfx, float sfxVolume,
            short[]? click, float clickVolume,
            short[]? chime, float chimeVolume,
            short[] monitorDestination, short[] broadcastDestination,
            int count)
            => MixMonitorAndBroadcast(main, bgmVolume, monitorMainVolume, true, true, guide, guideVolume, sfx, sfxVolume, AudioOutputRoute.All, click, clickVolume, AudioOutputRoute.All, chime, chimeVolume, monitorDestination, broadcastDestination, count);

        public static int MixMonitorAndBroadcast(
            short[]? main, float bgmVolume, float monitorMainVolume,
            bool mainToMonitor, bool mainToBroadcast,
            short[]? guide, float guideVolume,
            short[]? sfx, float sfxVolume, AudioOutputRoute sfxRoute,
            short[]? click, float clickVolume, AudioOutputRoute clickRoute,
            short[]? chime, float chimeVolume,
            short[] monitorDestination, short[] broadcastDestination,
            int count)
        {
            // Both destinations share one count, trimmed first to each destination and then to
            // every routed lane.
            if (monitorDestination == null || broadcastDestination == null || count <= 0) return 0;
            if (count > monitorDestination.Length) count = monitorDestination.Length;
            if (count > broadcastDestination.Length) count = broadcastDestination.Length;

            // A lane not routed to an output becomes null for that output's mix, so it neither
            // contributes to the sum nor shortens the count.
            var monitorMain = mainToMonitor ? main : null;
            var monitorSfx = sfxRoute.Monitor ? sfx : null;
            var monitorClick = clickRoute.Monitor ? click : null;
            var broadcastMain = mainToBroadcast ? main : null;
            var broadcastSfx = sfxRoute.Broadcast ? sfx : null;
            var broadcastClick = clickRoute.Broadcast ? click : null;
            count = LimitTo(monitorMain, count);
            count = LimitTo(guide, count);
            count = LimitTo(monitorSfx, count);
            count = LimitTo(monitorClick, count);
            count = LimitTo(chime, count);
            count = LimitTo(broadcastMain, count);
            count = LimitTo(broadcastSfx, count);
            count = LimitTo(broadcastClick, count);
            if (count <= 0) return 0;

            // With a guide present, the monitor scales main by bgmVolume×monitorMainVolume and the
            // guide by bgmVolume×guideVolume; without one, main gets plain bgmVolume.
            float monitorBgm = guide != null ? bgmVolume * monitorMainVolume : bgmVolume;
            var monitorSamples = Mix(monitorMain, monitorBgm, guide, bgmVolume * guideVolume, monitorSfx, sfxVolume, monitorClick, clickVolume, chime, chimeVolume, monitorDestination, count);
            // Broadcast never receives the guide or chime lanes.
            var broadcastSamples = Mix(broadcastMain, bgmVolume, null, 0f, broadcastSfx, sfxVolume, broadcastClick, clickVolume, broadcastDestination, count);
            if (monitorSamples <= 0 && broadcastSamples <= 0) return 0;
            // An output whose mix returned 0 (all its lanes null) is zeroed for count samples so
            // it plays silence instead of stale data.
            if (monitorSamples <= 0) Array.Clear(monitorDestination, 0, count);
            if (broadcastSamples <= 0) Array.Clear(broadcastDestination, 0, count);
            return count;
        }

        private static int LimitTo(short[]? source, int count)
        {
            if (source == null) return count;
            return count <= source.Length ? count : source.Length;
        }

        private static short Clamp(float v)
        {
            // Out-of-range sums saturate; in-range values are truncated toward zero by the cast,
            // e.g. -1.7 becomes -1.
            if (v > short.MaxValue) return short.MaxValue;
            if (v < short.MinValue) return short.MinValue;
            return (short)v;
        }
    }
}
