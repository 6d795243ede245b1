
/*
 * Wraps the native speed/pitch and vocal-cancel handles behind the engine interfaces of
 * BgmSpeedPitchProcessor and VocalCancelFilter, and keeps every call synchronous. Each engine
 * creates its native handle in its constructor and throws InvalidOperationException when the
 * handle is invalid, so a constructed engine holds a usable handle until Dispose. The speed/pitch
 * engine runs a pull loop: it drains processed output from the core, and when the core asks for
 * input it reads source samples into a reusable scratch array and pushes them back in. TryProbe
 * builds and disposes one engine of each kind so that a loading failure shows up early.
 */
namespace PribeZa.NativeBridge;

/// <summary>
/// <see cref="BgmSpeedPitchProcessor"/> と <see cref="VocalCancelFilter"/> の差し替え実装。
/// 既存クラスに await / Task を足さず、各処理を同期のまま包む。
/// </summary>
internal static class NativeBgmDsp
{
    /// <summary>
    /// Each call creates a fresh native handle, and the returned object is also IDisposable, which
    /// releases that handle.
    /// </summary>
    public static BgmSpeedPitchProcessor.INativeEngine CreateSpeedPitch() => new SpeedPitchEngine();
    public static VocalCancelFilter.INativeEngine CreateVocalCancel() => new VocalCancelEngine();

    /// <summary>
    /// SyncueAudioCore.dll が読めて処理ハンドルを作れるかを実際に確かめる。DLL の読み込みと
    /// エントリ検索はここで走るので、欠けている環境ではアプリ起動時に分かる。
    /// 原因は呼び出し側が残す。
    /// </summary>
    public static bool TryProbe(out string why)
    {
        // Construction alone runs library loading, entry lookup and handle creation, and the using
        // blocks release both handles straight away.
        try
        {
            using (var sp = new SpeedPitchEngine()) { }
            using (var vc = new VocalCancelEngine()) { }
            why = "";
            return true;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
                                       or InvalidOperationException or BadImageFormatException)
        {
            // Only the four listed exception types become false; any other exception propagates to
            // the caller of TryProbe.
            why = $"{e.GetType().Name}: {e.Message}";
            return false;
        }
    }

    /// <summary>
    /// 速度（speed）とピッチ（semitones）の時間伸縮ハンドル。使うのは C# と同じ
    /// Configure → (SetParameters | Process | Reset) だけ。
    /// </summary>
    internal sealed class SpeedPitchEngine : BgmSpeedPitchProcessor.INativeEngine, IDisposable
    {
        private readonly NativeAudioCoreInterop.BgmSpeedPitchHandle h;
        /// <summary>
        /// Scratch source buffer for Read, grown by Configure or CopyFrom and never shrunk.
        /// </summary>
        private float[] pull = Array.Empty<float>();
        private int channels = 1;

        public SpeedPitchEngine()
        {
            h = NativeAudioCoreInterop.ss_bgm_speed_pitch_create();
            if (h.IsInvalid) throw new InvalidOperationException("ss_bgm_speed_pitch_create に失敗しました");
        }

        public void Configure(int sampleRate, int ch)
        {
            // Clamped to at least 1, so the clamp and the modulo in Read never work with zero
            // channels.
            channels = Math.Max(1, ch);
            // Room for 1024 frames; in stereo that is 2048 floats, which is always a whole number
            // of frames.
            if (pull.Length < 1024 * channels) pull = new float[1024 * channels];
            NativeAudioCoreInterop.ss_bgm_speed_pitch_configure(h, sampleRate, ch);
        }

        public void SetParameters(double speed, int semitones)
            => NativeAudioCoreInterop.ss_bgm_speed_pitch_set_parameters(h, speed, semitones);

        public void Reset() => NativeAudioCoreInterop.ss_bgm_speed_pitch_reset(h);

        public void CopyFrom(BgmSpeedPitchProcessor.INativeEngine other)
        {
            // Throws InvalidCastException if other is a different INativeEngine implementation.
            var o = (SpeedPitchEngine)other;
            channels = o.channels;
            // Only grows the buffer, so a later Read can pull as much per push as the source
            // engine could.
            if (pull.Length < o.pull.Length) pull = new float[o.pull.Length];
            NativeAudioCoreInterop.ss_bgm_speed_pitch_copy_from(h, o.h);
        }

        public double BufferedSourceFrames
            => NativeAudioCoreInterop.ss_bgm_speed_pitch_buffered_source_frames(h);

        public bool IsBypass => NativeAudioCoreInterop.ss_bgm_speed_pitch_is_bypass(h) != 0;

        /// <summary>
        /// Reads processed floats; when the core asks for input, up to one scratch buffer of source
        /// is pulled and pushed. Returns short when the source ends.
        /// </summary>
        public unsafe int Read(NAudio.Wave.ISampleProvider source, float[] buffer, int offset, int count)
        {
            int done = 0;
            while (done < count)
            {
                int produced, need;
                // The pinned pointer starts at offset, and d + done skips the floats that earlier
                // passes already filled.
                fixed (float* d = &buffer[offset])
                    NativeAudioCoreInterop.ss_bgm_speed_pitch_read(h, d + done, count - done, out produced, out need);
                done += produced;
                // Stops once the request is met, before any more source is pulled.
                if (done >= count) break;
                // A request of 0 means a full scratch buffer; otherwise the request is bounded to
                // between one frame and the buffer length. For example, with stereo and a
                // 2048-float buffer, a request of 5000 becomes 2048 and a request of 1 becomes 2.
                int want = Math.Clamp(need > 0 ? need : pull.Length, channels, pull.Length);
                // Trims to whole frames: with stereo, a request of 1001 becomes 1000.
                want -= want % channels;
                int got = source.Read(pull, 0, want);
                // When the source is exhausted, the count returned is short of count, and that is
                // how the caller detects the end.
                if (got <= 0) break;
                fixed (float* p = pull)
                    NativeAudioCoreInterop.ss_bgm_speed_pitch_push_input(h, p, got);
            }
            return done;
        }

        public void Dispose() => h.Dispose();
    }

    /// <summary>ボーカルキャンセルの DSP 本体（ハンドル）。使うのは Apply と ComputeBands だけ。</summary>
    internal sealed class VocalCancelEngine : VocalCancelFilter.INativeEngine, IDisposable
    {
        private readonly NativeAudioCoreInterop.BgmVocalCancelHandle h;

        public VocalCancelEngine()
        {
            h = NativeAudioCoreInterop.ss_bgm_vocal_cancel_create();
            if (h.IsInvalid) throw new InvalidOperationException("ss_bgm_vocal_cancel_create に失敗しました");
        }

        public void Reset() => NativeAudioCoreInterop.ss_bgm_vocal_cancel_reset(h);

        public void Apply(float[] buffer, int totalFloats, int channels, int sampleRate, float amount,
                          VocalCancelModeParams m, bool reduceReverb)
        {
            // An empty request returns before any pinning, so the core never receives a
            // zero-length buffer.
            if (totalFloats <= 0) return;
            // Stops the native call from being told to touch more floats than the managed array
            // holds.
            if (totalFloats > buffer.Length)
                throw new ArgumentOutOfRangeException(nameof(totalFloats));
            unsafe
            {
                // The mode parameters are passed as four separate gains, and reduceReverb is
                // passed as 0 or 1.
                fixed (float* p = buffer)
                    NativeAudioCoreInterop.ss_bgm_vocal_cancel_apply(
                        h, p, totalFloats, channels, sampleRate, amount,
                        m.FundamentalGain, m.CoreGain, m.PresenceGain, m.SideReverbGain,
                        reduceReverb ? 1 : 0);
            }
        }

        public void ComputeBands(float[] source, int sourceOffsetFrames, int frames, int channels,
                                 int sampleRate, float[] bands, int bandOffsetFrames)
        {
            // With no frames there is nothing to compute, and bands is left untouched.
            if (frames <= 0) return;
            unsafe
            {
                fixed (float* sp = source)
                fixed (float* bp = bands)
                {
                    // The full lengths of both arrays are passed alongside the frame offsets. Any
                    // nonzero status becomes an ArgumentOutOfRangeException that names frames and
                    // carries the code.
                    int st = NativeAudioCoreInterop.ss_bgm_vocal_cancel_compute_bands(
                        h, sp, source.Length, sourceOffsetFrames, frames, channels, sampleRate,
                        bp, bands.Length, bandOffsetFrames);
                    if (st != 0)
                        throw new ArgumentOutOfRangeException(nameof(frames),
                            $"ss_bgm_vocal_cancel_compute_bands が {st} を返しました");
                }
            }
        }

        public void Dispose() => h.Dispose();
    }
}
