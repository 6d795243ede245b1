/*
 * Runs one interleaved block through the strip. The input is copied to a scratch buffer and the
 * coefficients are refreshed. Each frame then passes through the EQ cascade, the linked gate and
 * compressor, the de-esser, the enhancer, the delay and the stereo pan, and the limiter then runs
 * over the whole block. Finally the processed block is crossfaded into the caller's buffer against
 * the untouched input, so the limiter never acts on the dry share. Every ramped value (enhancer
 * gain and character, delay levels, pan, mix) moves linearly from its stored value to its target
 * across the block. The targets are then stored, so the next block starts where this one ended.
 */
namespace PribeZa;

// The block processing of the channel strip: the stages whose coefficients and per-sample
// helpers ChannelStrip.cs holds, run in its documented order (HPF + EQ, gate, compressor,
// de-esser, enhancer, echo, pan, limiter), then crossfaded against the dry input by mix.
public sealed partial class ChannelStrip
{
    private void ProcessCore(float[] buffer, int frames, int channels, ChannelStripParams? p, bool wantActive)
    {
        // count is frames times channels interleaved samples. The stages work on wet, so buffer
        // still holds the dry input when the final crossfade needs it.
        int count = frames * channels;
        var wet = EnsureScratch(count);
        Array.Copy(buffer, wet, count);

        UpdateSmoothedParams(p, frames);
        // Coefficients are rebuilt only when coeffDirty is set, and the flag is cleared afterwards
        // so later blocks skip the rebuild.
        if (coeffDirty)
        {
            RecomputeCoeffs();
            coeffDirty = false;
        }
        UpdateGateCoeffs(p);
        UpdateCompressorCoeffs(p);
        UpdateDeEsserCoeffs(p);
        UpdateEnhancerCoeffs(p);
        UpdateDelayCoeffs(p, frames, channels);
        UpdateLimiterCoeffs(p);

        // With no params, or with the strip disabled, the pan targets are computed for centre (0).
        ComputePanGains(p != null && p.Enabled ? p.Pan : 0f, channels, out float panTargetL, out float panTargetR);
        // When wantActive is false the target is 0, so switching off fades to dry over one block
        // instead of cutting.
        float mixTarget = wantActive ? 1f : 0f;
        // t = (f+1)*inv. With frames = 4, t runs 0.25, 0.5, 0.75, 1.0, so the last frame lands
        // exactly on each target.
        float inv = 1f / frames;
        float compMaxGr = 0f, deEssMaxGr = 0f;
        var buf = delayBufInUse;
        // buf is read once, so the whole block uses the same delay buffer.
        bool delayOn = delayRunning && buf != null;
        // ys holds one value per channel: the de-esser's high band, and scratch passed to
        // DelayFrame. channels must not exceed MaxChannels.
        Span<float> ys = stackalloc float[MaxChannels];

        for (int f = 0; f < frames; f++)
        {
            int b = f * channels;
            float t = (f + 1) * inv;

            // HPF and the four EQ bands, per channel.
            for (int c = 0; c < channels; c++)
            {
                float x = wet[b + c];
                // The states are laid out band-major (band*MaxChannels + c), and each band's
                // coeffs are shared by all channels.
                for (int band = 0; band < BandCount; band++)
                    x = states[band * MaxChannels + c].Process(x, coeffs[band]);
                wet[b + c] = x;
            }

            // Gate and compressor: one linked detector (the frame's peak) for all channels.
            if (gateActive)
            {
                // One gain from the loudest channel is applied to every channel, so gain changes
                // hit all channels alike.
                float g = ComputeGateGain(FramePeak(wet, b, channels));
                for (int c = 0; c < channels; c++) wet[b + c] *= g;
            }
            if (compActive)
            {
                float g = ComputeCompressorGain(FramePeak(wet, b, channels), ref compMaxGr);
                for (int c = 0; c < channels; c++) wet[b + c] *= g;
            }

            // De-esser: a complementary two-stage split; the high band is reduced.
            if (deEssActive)
            {
                float det = 0f;
                for (int c = 0; c < channels; c++)
                {
                    float x = wet[b + c];
                    // Each split band is two cascaded biquads per channel, with states at c*2 and
                    // c*2+1.
                    float lo = deEssLowStates[c * 2 + 1].Process(deEssLowStates[c * 2].Process(x, deEssLowCoeffs), deEssLowCoeffs);
                    float hi = deEssHighStates[c * 2 + 1].Process(deEssHighStates[c * 2].Process(x, deEssHighCoeffs), deEssHighCoeffs);
                    ys[c] = hi;
                    wet[b + c] = lo;
                    float a = MathF.Abs(hi);
                    if (a > det) det = a;
                }
                // The detector is the largest high-band magnitude across channels, and deEssMaxGr
                // keeps the block's largest reduction.
                float g = ComputeDeEsserGain(det, ref deEssMaxGr);
                // Listen mode outputs the high band alone. Otherwise the output is low plus the
                // high band scaled by g, which at g = 1 is lo + hi.
                for (int c = 0; c < channels; c++)
                    wet[b + c] = deEssListen ? ys[c] : wet[b + c] + ys[c] * g;
            }

            // Enhancer: harmonics of the band above its frequency, added to the signal.
            if (enhRunning)
            {
                float g = enhGain + (enhTargetGain - enhGain) * t;
                float ch = enhCharacter + (enhTargetCharacter - enhCharacter) * t;
                for (int c = 0; c < channels; c++)
                {
                    float x = wet[b + c];
                    float hp = enhHpStates[c].Process(x, enhHpCoeffs);
                    float a = MathF.Abs(hp);
                    // The envelope jumps up to |hp| at once and falls toward it by
                    // enhEnvReleaseCoef of the gap per sample.
                    enhEnv[c] = a > enhEnv[c] ? a : enhEnv[c] + (a - enhEnv[c]) * enhEnvReleaseCoef;
                    float env = MathF.Max(enhEnv[c], EnhancerEnvFloor);
                    // Dividing by the floored envelope makes the shaping act on a
                    // level-independent signal; the result is scaled back by env.
                    float u = hp / env;
                    // ch blends u·|u| (ch = 0) with u³ (ch = 1). For example, ch = 0.5 and u = 0.5
                    // give 0.5·0.25 + 0.5·0.125 = 0.1875, times env.
                    float shaped = ((1f - ch) * u * MathF.Abs(u) + ch * u * u * u) * env;
                    float h = enhLpStates[c].Process(shaped, enhLpCoeffs);
                    // After the lowpass, the harmonics pass through a second highpass with the
                    // input highpass's coefficients but a separate state.
                    h = enhPostStates[c].Process(h, enhHpCoeffs);
                    wet[b + c] = enhListen ? h * g : x + h * g;
                }
            }

            if (delayOn)
            {
                // The delay levels ramp the same way as the other values, and ys is reused as
                // per-channel scratch.
                DelayFrame(wet, b, channels, buf!,
                    delayWet + (delayTargetWet - delayWet) * t,
                    delayFb + (delayTargetFb - delayFb) * t,
                    delayIn + (delayTargetIn - delayIn) * t, ys);
            }

            // Pan applies only to stereo. panL and panR are still set to the targets at the end of
            // the block.
            if (channels == 2)
            {
                wet[b] *= panL + (panTargetL - panL) * t;
                wet[b + 1] *= panR + (panTargetR - panR) * t;
            }
        }

        limiter.Process(wet, frames, channels);

        // Crossfade dry to processed by mix, and take the meters' peaks.
        float peak = 0f, peakL = 0f, peakR = 0f;
        for (int f = 0; f < frames; f++)
        {
            // The mix ramps with the same t per frame as the stages above.
            float m = mix + (mixTarget - mix) * ((f + 1) * inv);
            for (int c = 0; c < channels; c++)
            {
                int i = f * channels + c;
                float v = buffer[i] + (wet[i] - buffer[i]) * m;
                buffer[i] = v;
                float a = MathF.Abs(v);
                if (a > peak) peak = a;
                if (c == 0 && a > peakL) peakL = a;
                // In mono the single channel feeds both peakL and peakR.
                if ((c == 1 || channels == 1) && a > peakR) peakR = a;
            }
        }
        mix = mixTarget;
        panL = panTargetL;
        panR = panTargetR;

        // Only the channels in use are flushed.
        for (int i = 0; i < BandCount; i++)
            for (int c = 0; c < channels; c++)
                states[i * MaxChannels + c].FlushDenormals();
        for (int i = 0; i < channels * 2; i++)
        {
            deEssLowStates[i].FlushDenormals();
            deEssHighStates[i].FlushDenormals();
        }
        FinishEnhancerBlock(channels);
        FinishDelayBlock(frames, channels);

        lastPeak = peak;
        lastPeakL = peakL;
        lastPeakR = peakR;
        // Inactive stages report −120 dB, the same floor ToDbfs uses, and the gate reads as open
        // when it is off.
        lastGateLevelDb = gateActive ? ToDbfs(gateEnv) : -120f;
        lastGateOpen = !gateActive || gateOpen;
        lastGainReductionDb = compActive ? compMaxGr : 0f;
        lastDetectorDb = compActive ? ToDbfs(compEnv) : -120f;
        lastDeEsserReductionDb = deEssActive ? deEssMaxGr : 0f;
    }

    /// <summary>
    /// Returns the largest magnitude among the frame's channels, or 0 for a silent frame or zero
    /// channels.
    /// </summary>
    private static float FramePeak(float[] x, int b, int channels)
    {
        float peak = 0f;
        for (int c = 0; c < channels; c++)
        {
            float a = MathF.Abs(x[b + c]);
            if (a > peak) peak = a;
        }
        return peak;
    }

    // PCM-scale magnitude to dBFS, −120 for silence.
    private static float ToDbfs(float level) => level > 0f ? Math.Max(-120f, 20f * MathF.Log10(level / 32767f)) : -120f;
}
