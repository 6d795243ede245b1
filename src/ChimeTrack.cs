/*
 * Plays a two-note join or leave chime. Trigger records a pending request, and the next Render
 * call claims it, checks that it is no more than 3000 ms old, and starts a voice. StartVoice fixes
 * the frame counts and per-frame phase steps for the chosen pitch pair. Each Render call then sums
 * the two decaying notes from NoteSample and writes the result into every output channel.
 * RenderChimeClip runs a private instance offline to build one mono clip.
 */
using System;
using System.Threading;

namespace PribeZa;

/// <summary>
/// 参加/離脱のチャイム。2音（JOIN=G5→C6、LEAVE=E5→H4）を0.18秒ずらして重ね、
/// 短いアタック・指数減衰・2倍音で鳴らす。<see cref="Trigger"/>で予約し、
/// <see cref="Render"/>が出力バッファへ書き込む。
/// </summary>
public sealed class ChimeTrack
{
    // ── 音程（Hz）──
    public const double JoinFirstHz = 783.99;   // G5
    public const double JoinSecondHz = 1046.50; // C6（完全4度上）
    public const double LeaveFirstHz = 659.26;  // E5
    public const double LeaveSecondHz = 493.88; // H4（完全4度下）

    // ── タイミング ──
    public const double NoteSeconds = 0.5;             // 1音の長さ
    public const double SecondNoteOffsetSeconds = 0.18; // 2音目の開始遅れ

    // ── 音色 ──
    private const double DecayTau = 0.14;        // 基音の指数減衰
    private const double OvertoneDecayTau = 0.05; // 倍音の指数減衰
    private const float OvertoneGain = 0.35f;    // 倍音の振幅
    private const double AttackSeconds = 0.003;  // アタック
    private const double ReleaseSeconds = 0.020; // 末尾のリリース
    private const float PeakGain = 0.2f;         // 最大音量
    /// <summary>
    /// Holds a ChimeKind as an int so Interlocked.Exchange can claim it; None means nothing is
    /// pending.
    /// </summary>
    private int pendingKind;
    private int pendingPreRoll;
    private long pendingAtMs;

    /// <summary>予約したチャイムの有効期限（ms）。これを過ぎてから描画が来たら鳴らさない。</summary>
    public const long PendingExpiryMs = 3000;

    private volatile bool rendering;
    private int activeKind;
    /// <summary>
    /// Counted from the start of the pre-roll, not from the first audible frame.
    /// </summary>
    private long pos;            // 再生位置（フレーム）
    private int preRollFrames;
    private int secondOffsetFrames;
    private int noteFrames;
    private int totalFrames;
    private double phase1, step1, phase2, step2; // 位相（rad）・位相の増分（rad/frame）
    private int attackFrames, releaseFrames;
    private int sampleRate = 48000;
    private volatile float volume = 1f;

    /// <summary>チャイムを予約したときに呼ばれる。</summary>
    public Action<ChimeKind>? Triggered;

    /// <summary>音量（0〜1）。</summary>
    public float Volume { get => volume; set => volume = Math.Clamp(value, 0f, 1f); }

    /// <summary>鳴っている最中か、予約済みのチャイムがあるか。</summary>
    public bool IsActive => rendering || Volatile.Read(ref pendingKind) != (int)ChimeKind.None;

    /// <summary>鳴っているチャイムの種類。鳴っていなければ<see cref="ChimeKind.None"/>。</summary>
    public ChimeKind ActiveKind => rendering ? (ChimeKind)Volatile.Read(ref activeKind) : ChimeKind.None;

    /// <summary>出力のサンプルレートを設定する。</summary>
    public void Configure(int sampleRate)
    {
        // Zero or negative rates are ignored. Frame counts and phase steps are fixed in
        // StartVoice, so a new rate fully applies from the next chime.
        if (sampleRate <= 0 || Volatile.Read(ref this.sampleRate) == sampleRate) return;
        Volatile.Write(ref this.sampleRate, sampleRate);
    }

    /// <summary>
    /// チャイムを予約する。実際の再生は次の<see cref="Render"/>で始まる。
    /// </summary>
    public void Trigger(ChimeKind kind, int preRollFrames = 0)
    {
        if (kind == ChimeKind.None) return;
        Volatile.Write(ref pendingPreRoll, Math.Max(0, preRollFrames));
        Volatile.Write(ref pendingAtMs, Environment.TickCount64);
        // Written last, so that once Render sees a kind, the pre-roll and timestamp written above
        // are already visible. A second Trigger before Render replaces the first.
        Volatile.Write(ref pendingKind, (int)kind);
        // Runs synchronously on the caller's thread, whether or not the chime later expires.
        Triggered?.Invoke(kind);
    }

    /// <summary>チャイム1回ぶんをモノラルの波形として作る。
    /// <see cref="Render"/>と同じ音になる。</summary>
    public static float[] RenderChimeClip(ChimeKind kind, int sampleRate)
    {
        if (kind == ChimeKind.None || sampleRate <= 0) return Array.Empty<float>();

        var track = new ChimeTrack { Volume = 1f };
        track.Configure(sampleRate);
        track.Trigger(kind);

        // The clip spans the second note's delay plus one note; at 48000 Hz that is roughly 8640 +
        // 24000 frames.
        int frames = (int)(SecondNoteOffsetSeconds * sampleRate) + Math.Max(1, (int)(NoteSeconds * sampleRate));
        float[] buffer = new float[frames];
        var dest = new float[1024];
        int written = 0;
        // The last pass copies only the frames still needed, for example 896 of the 1024 when the
        // total is 32640.
        while (written < frames && track.Render(dest, Math.Min(1024, frames - written), 1))
        {
            int n = Math.Min(1024, frames - written);
            Array.Copy(dest, 0, buffer, written, n);
            written += n;
        }
        return buffer;
    }

    /// <summary>出力バッファへチャイムを書き込む（他のチャンネルにも同じ値）。
    /// 鳴らすものがなければfalse。</summary>
    public bool Render(float[] dest, int frames, int outChannels)
    {
        if (dest == null || frames <= 0 || outChannels <= 0) return false;

        int samples = frames * outChannels;
        // Returns without clearing or starting anything, so a pending chime stays pending.
        if (samples > dest.Length) return false;
        // Cleared first, so frames inside the pre-roll or after the chime ends are silence.
        Array.Clear(dest, 0, samples);

        int sr = Volatile.Read(ref sampleRate);
        if (!rendering)
        {
            // The exchange claims the request exactly once. A Trigger that arrives during playback
            // waits until the current chime finishes.
            int kind = Interlocked.Exchange(ref pendingKind, (int)ChimeKind.None);
            if (kind == (int)ChimeKind.None) return false;
            // The request has already been cleared, so an expired chime is dropped for good.
            if (Environment.TickCount64 - Volatile.Read(ref pendingAtMs) > PendingExpiryMs) return false;
            StartVoice(kind, Volatile.Read(ref pendingPreRoll), sr);
        }

        float peak = volume * PeakGain;
        for (int n = 0; n < frames; n++)
        {
            // During the pre-roll t is negative: the output stays silent, but pos still advances.
            long t = pos - preRollFrames;
            if (t >= 0)
            {
                float s = NoteSample(t, ref phase1, step1, sr);
                long t2 = t - secondOffsetFrames;
                if (t2 >= 0) s += NoteSample(t2, ref phase2, step2, sr); // 2音目を重ねる
                s *= peak;
                int i = n * outChannels;
                for (int c = 0; c < outChannels; c++) dest[i + c] = s; // 全チャンネルに同じ値
            }

            pos++;
            // When the chime ends mid-buffer, the remaining frames stay zero and this call still
            // returns true.
            if (pos >= totalFrames) { rendering = false; break; }
        }

        return true;
    }

    /// <summary>1音ぶんのサンプル（基音＋2倍音、アタック・減衰・リリース付き）。</summary>
    private float NoteSample(long t, ref double phase, double step, int sr)
    {
        // Once past its length, a note adds nothing and its phase stops advancing.
        if (t >= noteFrames) return 0f;
        double secs = (double)t / sr;
        float env = (float)Math.Exp(-secs / DecayTau);
        // A linear ramp from 0 to 1 over attackFrames, which is 144 at 48000 Hz.
        if (t < attackFrames) env *= (float)t / attackFrames;                 // アタック
        long fromEnd = noteFrames - t;
        // fromEnd is 1 on the last frame, so the level fades toward 0 over the final releaseFrames
        // (960 at 48000 Hz).
        if (fromEnd < releaseFrames) env *= (float)fromEnd / releaseFrames;   // リリース

        // The overtone decays faster than the fundamental. At 0.1 s it is 0.35·e^-2 ≈ 0.047, while
        // the fundamental's envelope is e^-0.71 ≈ 0.49.
        float overtone = OvertoneGain * (float)Math.Exp(-secs / OvertoneDecayTau);
        float s = ((float)(Math.Sin(phase) + overtone * Math.Sin(2 * phase))) * env;

        phase += step;
        // Wrapping keeps the phase within one cycle, so precision does not drift over long notes.
        if (phase > 2 * Math.PI) phase -= 2 * Math.PI;
        return s;
    }

    private void StartVoice(int kind, int preRoll, int sr)
    {
        double f1, f2;
        // Any kind other than MemberLeave uses the join pitches.
        if (kind == (int)ChimeKind.MemberLeave) { f1 = LeaveFirstHz; f2 = LeaveSecondHz; }
        else { f1 = JoinFirstHz; f2 = JoinSecondHz; }

        Volatile.Write(ref activeKind, kind);
        preRollFrames = preRoll;
        secondOffsetFrames = (int)(SecondNoteOffsetSeconds * sr);
        noteFrames = Math.Max(1, (int)(NoteSeconds * sr));
        attackFrames = Math.Max(1, (int)(AttackSeconds * sr));
        releaseFrames = Math.Max(1, (int)(ReleaseSeconds * sr));
        // The second note starts later, so it sets where the chime ends.
        totalFrames = preRollFrames + secondOffsetFrames + noteFrames;
        pos = 0;
        phase1 = 0; step1 = 2 * Math.PI * f1 / sr;
        phase2 = 0; step2 = 2 * Math.PI * f2 / sr;
        // Set last, after every field the render loop reads has been initialized.
        rendering = true;
    }
}
