/*
 * Builds second-order filter coefficients for high-pass, low-pass, band-pass, peaking and shelving
 * responses, always divided by a0 so only five values are stored. Each design clamps its frequency
 * and Q before computing, and a zero gain returns Identity, which passes samples through
 * unchanged. BiquadState holds one stream's two delay values and applies a BiquadCoeffs per
 * sample. MagnitudeDb checks the response at any frequency.
 */
using System;

namespace PribeZa;

/// <summary>双二次フィルターの係数（a0 で正規化済み）。</summary>
public readonly struct BiquadCoeffs
{
    public static readonly BiquadCoeffs Identity = new BiquadCoeffs(1f, 0f, 0f, 0f, 0f);

    public readonly float B0;
    public readonly float B1;
    public readonly float B2;
    public readonly float A1;
    public readonly float A2;

    public BiquadCoeffs(float b0, float b1, float b2, float a1, float a2)
    {
        B0 = b0;
        B1 = b1;
        B2 = b2;
        A1 = a1;
        A2 = a2;
    }

    /// <summary>指定周波数での振幅特性（dB）。極小値は -120 dB に止める。</summary>
    public double MagnitudeDb(double freqHz, double sampleRate)
    {
        // Evaluates the transfer function on the unit circle with z⁻¹ = cos w − j sin w and
        // compares squared magnitudes. 10·log10 of this power ratio equals 20·log10 of the
        // amplitude ratio. Identity gives num = den = 1, which is 0 dB.
        double w = 2.0 * Math.PI * freqHz / sampleRate;
        double cos1 = Math.Cos(w);
        double sin1 = Math.Sin(w);
        double cos2 = Math.Cos(2.0 * w);
        double sin2 = Math.Sin(2.0 * w);
        double numRe = B0 + B1 * cos1 + B2 * cos2;
        double numIm = -(B1 * sin1 + B2 * sin2);
        double denRe = 1.0 + A1 * cos1 + A2 * cos2;
        double denIm = -(A1 * sin1 + A2 * sin2);
        double num = numRe * numRe + numIm * numIm;
        double den = denRe * denRe + denIm * denIm;
        if (den <= 0.0) return 0.0;
        double power = num / den;
        // The floor matches the cap: 10·log10(1e-12) is exactly -120, so the curve has no jump
        // there.
        if (power <= 1e-12) return -120.0;
        return 10.0 * Math.Log10(power);
    }

    static BiquadCoeffs Normalize(double b0, double b1, double b2, double a0, double a1, double a2)
    {
        // A zero or non-finite a0 falls back to pass-through instead of producing infinite or NaN
        // coefficients.
        if (a0 == 0.0 || double.IsNaN(a0) || double.IsInfinity(a0)) return Identity;
        double inv = 1.0 / a0;
        return new BiquadCoeffs((float)(b0 * inv), (float)(b1 * inv), (float)(b2 * inv), (float)(a1 * inv), (float)(a2 * inv));
    }

    /// <summary>角周波数。周波数は 10 Hz 〜 ナイキストの 95% に収める。</summary>
    static double Omega(double freqHz, double sampleRate)
    {
        double nyquist = sampleRate * 0.5;
        // At 48000 Hz the Nyquist frequency is 24000, so requests are held between 10 Hz and 22800
        // Hz, which keeps sin(w) away from zero at both ends.
        if (freqHz < 10.0) freqHz = 10.0;
        if (freqHz > nyquist * 0.95) freqHz = nyquist * 0.95;
        return 2.0 * Math.PI * freqHz / sampleRate;
    }

    static double ClampQ(double q)
    {
        if (q < 0.1) return 0.1;
        if (q > 18.0) return 18.0;
        return q;
    }

    public static BiquadCoeffs HighPass(double freqHz, double q, double sampleRate)
    {
        double w = Omega(freqHz, sampleRate);
        double cos = Math.Cos(w);
        double alpha = Math.Sin(w) / (2.0 * ClampQ(q));
        return Normalize(
            (1.0 + cos) * 0.5, -(1.0 + cos), (1.0 + cos) * 0.5,
            1.0 + alpha, -2.0 * cos, 1.0 - alpha);
    }

    public static BiquadCoeffs LowPass(double freqHz, double q, double sampleRate)
    {
        double w = Omega(freqHz, sampleRate);
        double cos = Math.Cos(w);
        double alpha = Math.Sin(w) / (2.0 * ClampQ(q));
        return Normalize(
            (1.0 - cos) * 0.5, 1.0 - cos, (1.0 - cos) * 0.5,
            1.0 + alpha, -2.0 * cos, 1.0 - alpha);
    }

    public static BiquadCoeffs BandPass(double freqHz, double q, double sampleRate)
    {
        double w = Omega(freqHz, sampleRate);
        double cos = Math.Cos(w);
        double alpha = Math.Sin(w) / (2.0 * ClampQ(q));
        return Normalize(
            alpha, 0.0, -alpha,
            1.0 + alpha, -2.0 * cos, 1.0 - alpha);
    }

    public static BiquadCoeffs Peaking(double freqHz, double q, double gainDb, double sampleRate)
    {
        if (gainDb == 0.0) return Identity;
        // amp is the square root of the linear gain, and at the centre frequency the response
        // reaches amp². For example, +6 dB gives amp ≈ 1.413 and a peak of about 2×.
        double amp = Math.Pow(10.0, gainDb / 40.0);
        double w = Omega(freqHz, sampleRate);
        double cos = Math.Cos(w);
        double alpha = Math.Sin(w) / (2.0 * ClampQ(q));
        return Normalize(
            1.0 + alpha * amp, -2.0 * cos, 1.0 - alpha * amp,
            1.0 + alpha / amp, -2.0 * cos, 1.0 - alpha / amp);
    }

    public static BiquadCoeffs LowShelf(double freqHz, double gainDb, double sampleRate)
    {
        if (gainDb == 0.0) return Identity;
        double amp = Math.Pow(10.0, gainDb / 40.0);
        double w = Omega(freqHz, sampleRate);
        double cos = Math.Cos(w);
        // sin(w)/√2 is alpha for Q = 1/√2, so both shelves have a fixed slope and take no Q.
        double alpha = Math.Sin(w) * 0.5 * Math.Sqrt(2.0);
        double shelf = 2.0 * Math.Sqrt(amp) * alpha;
        return Normalize(
            amp * (amp + 1.0 - (amp - 1.0) * cos + shelf),
            2.0 * amp * (amp - 1.0 - (amp + 1.0) * cos),
            amp * (amp + 1.0 - (amp - 1.0) * cos - shelf),
            amp + 1.0 + (amp - 1.0) * cos + shelf,
            -2.0 * (amp - 1.0 + (amp + 1.0) * cos),
            amp + 1.0 + (amp - 1.0) * cos - shelf);
    }

    public static BiquadCoeffs HighShelf(double freqHz, double gainDb, double sampleRate)
    {
        if (gainDb == 0.0) return Identity;
        double amp = Math.Pow(10.0, gainDb / 40.0);
        double w = Omega(freqHz, sampleRate);
        double cos = Math.Cos(w);
        double alpha = Math.Sin(w) * 0.5 * Math.Sqrt(2.0);
        double shelf = 2.0 * Math.Sqrt(amp) * alpha;
        return Normalize(
            amp * (amp + 1.0 + (amp - 1.0) * cos + shelf),
            -2.0 * amp * (amp - 1.0 + (amp + 1.0) * cos),
            amp * (amp + 1.0 + (amp - 1.0) * cos - shelf),
            amp + 1.0 - (amp - 1.0) * cos + shelf,
            2.0 * (amp - 1.0 - (amp + 1.0) * cos),
            amp + 1.0 - (amp - 1.0) * cos - shelf);
    }
}

/// <summary>双二次フィルターの状態（転置直接形 II）。</summary>
public struct BiquadState
{
    public float Z1;
    public float Z2;

    public void Reset()
    {
        Z1 = 0f;
        Z2 = 0f;
    }

    public float Process(float x, in BiquadCoeffs c)
    {
        // The output needs only the current input plus Z1, and the state is then updated from that
        // output. Z1 and Z2 must therefore persist across calls for one continuous stream.
        float y = c.B0 * x + Z1;
        Z1 = c.B1 * x - c.A1 * y + Z2;
        Z2 = c.B2 * x - c.A2 * y;
        return y;
    }

    /// <summary>非正規化数に落ちかけた状態を 0 に戻す。</summary>
    public void FlushDenormals()
    {
        float abs1 = Z1 < 0f ? -Z1 : Z1;
        float abs2 = Z2 < 0f ? -Z2 : Z2;
        // 1e-20 lies far above the float denormal range, so decayed tails are cleared before they
        // can slow the arithmetic. Process does not call this itself.
        if (abs1 < 1e-20f) Z1 = 0f;
        if (abs2 < 1e-20f) Z2 = 0f;
    }
}
