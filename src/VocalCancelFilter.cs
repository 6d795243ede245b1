/*
 * Reduces centre-panned vocals in interleaved audio by splitting the first two channels into mid
 * and side, band-passing mid in three vocal ranges and side in one upper range, and subtracting
 * the weighted band outputs. When NativeFactory yields an engine at construction, Reset, Apply and
 * ComputeBands forward to it; otherwise four first-order BandPassState filters keep per-sample
 * history across calls. Apply and ComputeBands advance the same four filter states, and Reset is
 * what clears that history.
 */
using System;

namespace PribeZa;

/// <summary>
/// リアルタイムのカラオケ風ボーカル減衰フィルタ。
/// M/S 変換で Mid/Side に分けてから、Mid の声の帯域と Side の残響帯域を減らす。
/// </summary>
internal sealed class VocalCancelFilter
{
    internal interface INativeEngine : IDisposable
    {
        void Reset();
        void Apply(float[] buffer, int totalFloats, int channels, int sampleRate,
            float amount, VocalCancelModeParams mode, bool reduceReverb);
        void ComputeBands(float[] source, int sourceOffsetFrames, int frames,
            int channels, int sampleRate, float[] bands, int bandOffsetFrames);
    }

    /// <summary>ネイティブ エンジンで処理しているか。</summary>
    internal bool IsNative => native != null;

    /// <summary>ネイティブ エンジンの生成。null ならネイティブを使わない。</summary>
    internal static Func<INativeEngine>? NativeFactory;

    /// <summary>ネイティブ エンジンを作る。ファクトリがないか生成に失敗したら null
    /// (マネージド実装で処理する)。</summary>
    static INativeEngine? CreateNative()
    {
        // A factory that throws makes the instance fall back to the managed path instead of
        // failing construction.
        Func<INativeEngine>? factory = NativeFactory;
        if (factory == null) return null;
        try { return factory(); }
        catch (Exception) { return null; }
    }

    /// <summary>ネイティブ エンジン。なければ null (マネージド実装)。</summary>
    readonly INativeEngine? native = CreateNative();

    /// <summary>フィルタの状態を初期化する。</summary>
    public void Reset()
    {
        if (native != null) native.Reset();
        else
        {
            fundamental.Reset();
            core.Reset();
            presence.Reset();
            sideReverb.Reset();
        }
    }

    /// <summary>
    /// インタリーブ済みの stereo バッファを in-place で書き換える。
    /// </summary>
    public void Apply(float[] buffer, int totalFloats, int channels, int sampleRate,
        float amount, string mode, bool reduceReverb)
    {
        // Mono input or a non-positive rate leaves the buffer untouched on both paths.
        if (channels < 2 || sampleRate <= 0) return;
        if (native != null)
        {
            // amount goes to the engine as given; the clamp and zero check below apply only to the
            // managed path.
            native.Apply(buffer, totalFloats, channels, sampleRate,
                amount, VocalCancelModeParams.Get(mode), reduceReverb);
            return;
        }
        amount = Math.Clamp(amount, 0f, 1f);
        if (amount <= 0f) return;
        VocalCancelModeParams modeParams = VocalCancelModeParams.Get(mode);
        // A trailing partial frame is ignored, and with more than two channels only the first two
        // of each frame change.
        int frames = totalFloats / channels;
        for (int i = 0; i < frames; i++)
        {
            int j = i * channels;
            float left = buffer[j];
            float right = buffer[j + 1];
            // 中央にいるボーカルは Mid に乗るので、Mid の帯域成分を減らす。
            float mid = (left + right) * 0.5f;
            // mid + side and mid - side give back L and R exactly, e.g. L 0.6, R 0.2 gives mid
            // 0.4, side 0.2, so only the subtracted band content changes the output.
            float sid = (left - right) * 0.5f;
            // Each Process call here recomputes its coefficients from the band edges; with amount
            // 0.5 in the default mode, half of 0.85 times the 700–3000 Hz band is removed, plus
            // the other two bands at their gains.
            float f = fundamental.Process(mid, 100f, 350f, sampleRate) * modeParams.FundamentalGain
                + core.Process(mid, 700f, 3000f, sampleRate) * modeParams.CoreGain
                + presence.Process(mid, 3000f, 6000f, sampleRate) * modeParams.PresenceGain;
            mid -= f * amount;
            // Side の残響帯域を減らす。
            if (reduceReverb)
            {
                float side = sideReverb.Process(sid, 3000f, 8000f, sampleRate);
                sid -= side * amount * modeParams.SideReverbGain;
            }
            buffer[j] = mid + sid;
            buffer[j + 1] = mid - sid;
        }
    }

    /// <summary>
    /// 減衰の対象となる 4 帯域 (基音・中核・プレゼンス・Side 残響) の成分を、1 フレームあたり
    /// 4 値で bands に書く。source は書き換えない。
    /// </summary>
    public void ComputeBands(float[] source, int sourceOffsetFrames, int frames,
        int channels, int sampleRate, float[] bands, int bandOffsetFrames)
    {
        if (frames <= 0) return;
        if (native != null)
        {
            native.ComputeBands(source, sourceOffsetFrames, frames, channels, sampleRate, bands, bandOffsetFrames);
            return;
        }
        if (channels < 2 || sampleRate <= 0)
        {
            // Without a stereo pair or a valid rate, the requested range of bands is filled with
            // zeros.
            Array.Clear(bands, bandOffsetFrames * 4, frames * 4);
            return;
        }

        // Coefficients are computed once per call here instead of once per sample.
        BandPassState.Alphas(100f, 350f, sampleRate, out float fundamentalHp, out float fundamentalLp);
        BandPassState.Alphas(700f, 3000f, sampleRate, out float coreHp, out float coreLp);
        BandPassState.Alphas(3000f, 6000f, sampleRate, out float presenceHp, out float presenceLp);
        BandPassState.Alphas(3000f, 8000f, sampleRate, out float sideHp, out float sideLp);

        for (int i = 0; i < frames; i++)
        {
            int j = (sourceOffsetFrames + i) * channels;
            float left = source[j];
            float right = source[j + 1];
            float mid = (left + right) * 0.5f;
            float side = (left - right) * 0.5f;
            // Four floats per frame, in the order fundamental, core, presence, side, starting at
            // bandOffsetFrames * 4.
            int offset = (bandOffsetFrames + i) * 4;
            bands[offset] = fundamental.Process(mid, fundamentalHp, fundamentalLp);
            bands[offset + 1] = core.Process(mid, coreHp, coreLp);
            bands[offset + 2] = presence.Process(mid, presenceHp, presenceLp);
            bands[offset + 3] = sideReverb.Process(side, sideHp, sideLp);
        }
    }

    readonly BandPassState fundamental = new();
    readonly BandPassState core = new();
    readonly BandPassState presence = new();
    readonly BandPassState sideReverb = new();

    /// <summary>
    /// A first-order high-pass followed by a first-order low-pass, keeping the previous high-pass
    /// input and output and the previous low-pass output between samples.
    /// </summary>
    sealed class BandPassState
    {
        float hpPrevInput;
        float hpPrevOutput;
        float lpPrevOutput;

        public void Reset()
        {
            hpPrevInput = 0f;
            hpPrevOutput = 0f;
            lpPrevOutput = 0f;
        }

        /// <summary>
        /// 1 次のハイパス/ローパスの係数をサンプリングレートから求める。
        /// RC = 1 / (2 * PI * fc)、alpha = dt / (RC + dt)。
        /// </summary>
        public static void Alphas(float lowHz, float highHz, int sampleRate,
            out float hpAlpha, out float lpAlpha)
        {
            float dt = 1f / sampleRate;
            float hpRc = 1f / (2f * MathF.PI * lowHz);
            // The high-pass uses RC / (RC + dt), unlike the low-pass. At 48000 Hz, 100 Hz gives RC
            // ≈ 1.59 ms, dt ≈ 0.0208 ms and hpAlpha ≈ 0.987; 3000 Hz gives lpAlpha ≈ 0.282.
            hpAlpha = hpRc / (hpRc + dt);
            float lpRc = 1f / (2f * MathF.PI * highHz);
            lpAlpha = dt / (lpRc + dt);
        }

        public float Process(float input, float lowHz, float highHz, int sampleRate)
        {
            Alphas(lowHz, highHz, sampleRate, out float hpAlpha, out float lpAlpha);
            return Process(input, hpAlpha, lpAlpha);
        }

        public float Process(float input, float hpAlpha, float lpAlpha)
        {
            // High-pass y[n] = a * (y[n-1] + x[n] - x[n-1]), then low-pass z[n] = z[n-1] + b *
            // (y[n] - z[n-1]); the previous input must be read before it is overwritten.
            float hp = hpAlpha * (hpPrevOutput + input - hpPrevInput);
            hpPrevInput = input;
            hpPrevOutput = hp;
            lpPrevOutput = lpPrevOutput + lpAlpha * (hp - lpPrevOutput);
            return lpPrevOutput;
        }
    }
}

/// <summary>
/// ボーカル減衰のモードごとの帯域ゲイン。
/// </summary>
internal readonly record struct VocalCancelModeParams(float FundamentalGain,
    float CoreGain, float PresenceGain, float SideReverbGain)
{
    /// <summary>
    /// モード名からゲインを選ぶ。"Natural" は弱め、"Strong" は強め、それ以外は中間。
    /// </summary>
    public static VocalCancelModeParams Get(string mode) => mode switch
    {
        "Natural" => new VocalCancelModeParams(0.15f, 0.55f, 0.20f, 0.05f),
        "Strong" => new VocalCancelModeParams(0.35f, 1.10f, 0.55f, 0.22f),
        _ => new VocalCancelModeParams(0.25f, 0.85f, 0.35f, 0.12f),
    };
}
