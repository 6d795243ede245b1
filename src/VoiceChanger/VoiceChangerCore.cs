/*
 * Wraps a pitch and formant changing core in one object that calls either the native library or
 * the managed VcManaged code. ProbeNative runs its check once, on the first read of any static
 * property. A matching ABI version enables native calls, a missing DLL sends every call to
 * VcManaged, and any other failure disables the core. Prepare creates the handle and sets the rate
 * and block size, SetParameters clamps values and pushes them, and ProcessMono then handles blocks
 * up to the prepared size. The exception handlers clear the static nativeUsable flag, so one
 * failure stops later core calls in every instance.
 */
namespace PribeZa.VoiceChanger;

/// <summary>
/// ボイスチェンジャーの native 本体を、オーディオ部の運用ルールに合わせて包んだクラス。
/// </summary>
/// <remarks>
/// LoadLibrary 失敗などは DllNotFoundException になるため、呼ぶ前に <see cref="NativeUsable"/> で確かめる。
/// 設定系の native 呼び出しは例外を捕まえ、失敗したら以後 native を使えないものとして扱う。
/// </remarks>
internal sealed class VoiceChangerCore : IDisposable
{
    /// <summary>
    /// An instance counts as prepared only when a handle exists and the last Prepare succeeded,
    /// because a failed prepare or Dispose sets the rate back to zero.
    /// </summary>
    public bool IsPrepared => handle != IntPtr.Zero && preparedSampleRate > 0;

    public int LatencySamples => latencySamples;

    public int PreparedSampleRate => preparedSampleRate;

    public int MaxBlockSize => maxBlockSize;

    /// <summary>native の ABI 判定。初回にまとめて行う。</summary>
#pragma warning disable CA1805
    private static bool nativeProbed = false;
    private static bool nativeUsable = false;
    private static string nativeFailureReason = "";
    /// <summary>
    /// This is set only when the DLL is missing. Every call then goes to VcManaged, and the setters
    /// that have no managed version return without doing anything.
    /// </summary>
    private static bool managed = false;
#pragma warning restore CA1805
    public static bool NativeUsable
    {
        get
        {
            ProbeNative();
            return nativeUsable;
        }
    }

    /// <summary>
    /// True when the native library (VcNative.Dll) could not be loaded and its managed stand-in (VcManaged) does the
    /// pitch; the features it lacks are named in <see cref="NativeFailureReason"/>.
    /// </summary>
    public static bool UsesManagedCore
    {
        get
        {
            ProbeNative();
            return managed;
        }
    }

    public static string NativeFailureReason
    {
        get
        {
            ProbeNative();
            return nativeFailureReason;
        }
    }

    private static void ProbeNative()
    {
        if (nativeProbed) return;
        // The flag is set before the probe runs, so a failed probe is never retried and its result
        // lasts for the whole process.
        nativeProbed = true;
        try
        {
            // The first call into VcNative loads the library, so a missing DLL shows up here as
            // DllNotFoundException.
            int abi = VcNative.vc_abi_version();
            // Only ABI version 2 is accepted. Any other value disables the core and does not fall
            // back to the managed code.
            if (abi != 2)
            {
                nativeUsable = false;
                nativeFailureReason = $"SyncueVcCore.dll の ABI が {abi} (想定 2)";
                return;
            }
            nativeUsable = true;
            nativeFailureReason = "";
        }
        catch (DllNotFoundException)
        {
            // A missing DLL still counts as usable because the managed core takes over. The reason
            // text tells the user which features are lost.
            managed = true;
            nativeUsable = true;
            nativeFailureReason = $"{VcNative.Dll} が見つからないので、代わりの処理で音程だけを変えます ({VcManaged.Unavailable}は使えません)";
        }
        catch (Exception ex)
        {
            nativeUsable = false;
            nativeFailureReason = $"SyncueVcCore.dll のロードに失敗: {ex.Message}";
        }
    }

#pragma warning disable CA1805
    private IntPtr handle = IntPtr.Zero;
    /// <summary>
    /// Holds the clamped values sent to the core, and PushParams passes it by ref.
    /// </summary>
    private VcParams parameters = VcParams.CreateDefault();
#pragma warning restore CA1805

    private int maxBlockSize = 0;
    private int preparedSampleRate = 0;
    private int latencySamples = 0;
    private bool disposed = false;
    /// <summary>
    /// Set when the epoch veto entry point turns out to be missing, so this instance skips that
    /// call from then on.
    /// </summary>
    private bool epochVetoMissing = false;

    /// <summary>出力サンプルレートと最大ブロック長で native 側を用意する。</summary>
    public bool Prepare(int sampleRate, int maxBlockSize)
    {
        if (disposed) return false;
        // Reading NativeUsable runs the probe, so managed is already settled when it is used
        // below.
        if (!NativeUsable) return false;
        if (sampleRate <= 0 || maxBlockSize <= 0) return false;
        try
        {
            // The handle is reused across Prepare calls, so preparing again with a new rate or
            // block size keeps the same core.
            if (handle == IntPtr.Zero)
            {
                handle = managed ? VcManaged.vc_create() : VcNative.vc_create();
                if (handle == IntPtr.Zero)
                {
                    nativeFailureReason = "vc_create が失敗";
                    return false;
                }
            }
            int rc = managed
                ? VcManaged.vc_prepare(handle, sampleRate, maxBlockSize)
                : VcNative.vc_prepare(handle, sampleRate, maxBlockSize);
            if (rc != 0)
            {
                // A rejected prepare marks the instance as unprepared but keeps the handle and
                // nativeUsable, so Prepare can be called again.
                preparedSampleRate = 0;
                nativeFailureReason = $"vc_prepare が {rc} を返した";
                return false;
            }
            this.maxBlockSize = maxBlockSize;
            this.preparedSampleRate = sampleRate;
            // This sends any parameters that were set before a handle existed and refreshes
            // latencySamples for the new rate.
            PushParams();
            return true;
        }
        catch (Exception ex)
        {
            nativeUsable = false;
            nativeFailureReason = $"vc_prepare で例外: {ex.Message}";
            preparedSampleRate = 0;
            return false;
        }
    }

    /// <summary>パラメータを置き換える。遅延が変わったら true (再構成が必要)。</summary>
    public bool SetParameters(
        float pitchSemitones, float formantSemitones, float pitchSmoothing,
        float voiceSensitivity, int responseMode, int voiceRange, int analysisBlockSize)
    {
        // Values are stored clamped even when no handle exists yet, so a pitch of 15 becomes 12
        // semitones.
        parameters.PitchSemitones = Math.Clamp(pitchSemitones, -12f, 12f);
        parameters.FormantSemitones = Math.Clamp(formantSemitones, -12f, 12f);
        parameters.PitchSmoothing = Math.Clamp(pitchSmoothing, 0f, 1f);
        parameters.VoiceSensitivity = Math.Clamp(voiceSensitivity, 0f, 1f);
        parameters.ResponseMode = Math.Clamp(responseMode, 0, 2);
        parameters.VoiceRange = Math.Clamp(voiceRange, 0, 2);

        if (handle == IntPtr.Zero || !nativeUsable) return false;
        try
        {
            // The analysis block size is clamped to 64 through 2048 and sent only to the native
            // core. It is not kept in parameters, so only this call sends it.
            if (!managed) VcNative.vc_set_analysis_block_size(handle, Math.Clamp(analysisBlockSize, 64, 2048));
            int before = latencySamples;
            PushParams();
            // Latency is compared before and after the push, so a change from 256 to 512 samples
            // returns true.
            return latencySamples != before;
        }
        catch (Exception ex)
        {
            nativeUsable = false;
            nativeFailureReason = $"vc_set_params で例外: {ex.Message}";
            return false;
        }
    }

    /// <summary>Sends the parameters to the core, applies them and reads its latency back.</summary>
    private void PushParams()
    {
        if (managed)
        {
            VcManaged.vc_set_params(handle, ref parameters);
            VcManaged.vc_apply_params(handle);
            latencySamples = VcManaged.vc_latency_samples(handle);
            return;
        }
        VcNative.vc_set_params(handle, ref parameters);
        VcNative.vc_apply_params(handle);
        latencySamples = VcNative.vc_latency_samples(handle);
    }

    /// <summary>乾いた音を消すかどうか。</summary>
    public void SetDrySuppression(bool suppress)
    {
        // The native core is the only one with this setting, so under the managed core this setter
        // does nothing, as SetAperiodicGate and SetEpochVeto also do.
        if (handle == IntPtr.Zero || !nativeUsable || managed) return;
        try { VcNative.vc_set_dry_suppression(handle, suppress ? 1 : 0); }
        catch (Exception ex) { nativeUsable = false; nativeFailureReason = $"vc_set_dry_suppression で例外: {ex.Message}"; }
    }

    /// <summary>周期的でない音も拾うかどうか。</summary>
    public void SetAperiodicGate(bool enabled)
    {
        if (handle == IntPtr.Zero || !nativeUsable || managed) return;
        try { VcNative.vc_set_aperiodic_gate(handle, enabled ? 1 : 0); }
        catch (Exception ex) { nativeUsable = false; nativeFailureReason = $"vc_set_aperiodic_gate で例外: {ex.Message}"; }
    }

    /// <summary>
    /// 非周期フレームへの噛みつきの強さ (0〜1)。
    /// 古い core には無いので EntryPointNotFoundException は記録して以後呼ばない。
    /// </summary>
    public void SetEpochVeto(float strength)
    {
        if (handle == IntPtr.Zero || !nativeUsable || epochVetoMissing || managed) return;
        try { VcNative.vc_set_epoch_veto(handle, Math.Clamp(strength, 0f, 1f)); }
        catch (EntryPointNotFoundException) { epochVetoMissing = true; }
        catch (Exception ex) { nativeUsable = false; nativeFailureReason = $"vc_set_epoch_veto で例外: {ex.Message}"; }
    }

    /// <summary>状態を初期化する。</summary>
    public void Reset()
    {
        if (handle == IntPtr.Zero || !nativeUsable) return;
        try { if (managed) VcManaged.vc_reset(handle); else VcNative.vc_reset(handle); }
        catch (Exception ex) { nativeUsable = false; nativeFailureReason = $"vc_reset で例外: {ex.Message}"; }
    }

    /// <summary>モノラル1ブロックを置き換えて書き戻す。失敗したら false。</summary>
    public bool ProcessMono(float[] buffer, int count)
    {
        // Unlike the setters, this method has no try/catch, so an exception from the core reaches
        // the caller and nativeUsable stays unchanged.
        if (handle == IntPtr.Zero || !nativeUsable || preparedSampleRate <= 0) return false;
        if (buffer == null || count <= 0) return false;
        // 用意したブロック長を超えたら触らない。
        if (count > maxBlockSize || count > buffer.Length) return false;
        // Only a return code of 0 counts as success, and the first count samples of buffer are
        // processed in place.
        return (managed ? VcManaged.vc_process(handle, buffer, count) : VcNative.vc_process(handle, buffer, count)) == 0;
    }

    /// <summary>最後に処理したブロックの活動性。呼べなければ 0。</summary>
    public int LastActivity()
    {
        if (handle == IntPtr.Zero || !nativeUsable) return 0;
        // Any exception returns 0 without disabling the core, unlike the setters.
        try { return managed ? VcManaged.vc_last_activity(handle) : VcNative.vc_last_activity(handle); } catch { return 0; }
    }

    /// <summary>最後に処理したブロックで追随した音の高さ (Hz)。呼べなければ 0。</summary>
    public float LastPitchHz()
    {
        if (handle == IntPtr.Zero || !nativeUsable) return 0f;
        try { return managed ? VcManaged.vc_last_pitch_hz(handle) : VcNative.vc_last_pitch_hz(handle); } catch { return 0f; }
    }

    /// <summary>native のハンドルを片付ける。</summary>
    public void Dispose()
    {
        if (disposed) return;
        // disposed is set first, so a second Dispose returns at once and Prepare refuses this
        // instance afterwards.
        disposed = true;
        if (handle != IntPtr.Zero)
        {
            // Errors from destroy are swallowed so that the handle is still cleared.
            try { if (managed) VcManaged.vc_destroy(handle); else VcNative.vc_destroy(handle); } catch { }
            handle = IntPtr.Zero;
        }
        preparedSampleRate = 0;
    }
}
