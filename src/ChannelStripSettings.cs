/*
 * Turns a stored channel strip into clamped DSP parameters and applies a peer's stored settings to
 * its playback and broadcast streams and to the native core. ApplyToPeer reads the peer's strip,
 * builds parameters with BuildParams, and resolves volumes, mute and BGM follow. It writes them to
 * both streams, creating the streams if absent, then calls ApplyToNativePeer to set the native
 * strip, level and reverb at the peer's native index. ApplyNativePeerLevel and
 * PushNativePeerAutoMode configure native buffering and auto-tuning, and they share the
 * bufferAutoHoldShrink flag. The file also defines the preset records, the strip role enum and the
 * tempo-based delay time.
 */
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>
/// ルーム/自分/ユーザー単位の <see cref="ChannelStripParams"/> の値解決と、
/// ストリームへの適用を一手に引き受ける。
/// </summary>
public static partial class ChannelStripSettings
{
    /// <summary>
    /// Fixed stream names: the mic in the send mixer and the user's own stream in the playback and
    /// broadcast mixers. ResolveStreamReverb and ApplySelf key on them.
    /// </summary>
    public const string MicStreamName = "mic";
    public const string LocalStreamName = "local";
    /// <summary>
    /// Range limits that BuildParams uses for enhancer frequency and for delay feedback and
    /// filters. MinDelayMs is the lower bound in DelayMsForTempo.
    /// </summary>
    public const float MinEnhancerFreqHz = 1000f;
    public const float MaxEnhancerFreqHz = 8000f;
    public const float MinDelayMs = 20f;
    public const float MaxDelayFeedback = 0.9f;
    public const float MinDelayLowCutHz = 20f;
    public const float MaxDelayLowCutHz = 1000f;
    public const float MinDelayHighCutHz = 1000f;
    public const float MaxDelayHighCutHz = 20000f;

    // ------------------------------------------------------------------ 値の解決

    /// <summary>
    /// <see cref="AppSetting.SessionSetting.PeerChannelStrip"/> から DSP パラメータを組み立てる。
    /// <paramref name="includePan"/> が false のときは Pan を 0 にする。
    /// </summary>
    public static ChannelStripParams BuildParams(
        AppSetting.SessionSetting.PeerChannelStrip? st,
        bool includePan = true)
    {
        // A null strip yields ChannelStripParams.Neutral.
        if (st == null)
            return ChannelStripParams.Neutral;

        // With EQ off, all four band gains become 0 dB and the HPF is off. Frequencies and Q
        // values are still clamped and passed through, and the stored fields stay unchanged, so
        // enabling EQ again uses them as they were.
        bool eq = st.eqEnabled;
        // Enabled is always true, and each value is clamped to a fixed range. For example, an
        // hpfHz of 10 becomes 20 and 600 becomes 400, while 0 or below turns the HPF off. A
        // lowGainDb of 15 becomes 12, and a delayTimeMs of 5 becomes 20.
        return new ChannelStripParams
        {
            Enabled = true,
            Pan = includePan ? Math.Clamp(st.pan, -1.0f, 1.0f) : 0f,
            HpfHz = !eq || st.hpfHz <= 0f
                ? 0f
                // 0 = 効果なし
                : Math.Clamp(st.hpfHz, 20.0f, 400.0f),
            // EQ 無効時は各帯のゲインを 0 dB にする
            LowGainDb = eq ? ClampGain(st.lowGainDb) : 0f,
            LowFreqHz = Math.Clamp(st.lowFreqHz, 40.0f, 600.0f),
            Mid1GainDb = eq ? ClampGain(st.mid1GainDb) : 0f,
            Mid1FreqHz = Math.Clamp(st.mid1FreqHz, 100.0f, 4000.0f),
            Mid1Q = ClampQ(st.mid1Q),
            Mid2GainDb = eq ? ClampGain(st.mid2GainDb) : 0f,
            Mid2FreqHz = Math.Clamp(st.mid2FreqHz, 500.0f, 12000.0f),
            Mid2Q = ClampQ(st.mid2Q),
            HighGainDb = eq ? ClampGain(st.highGainDb) : 0f,
            HighFreqHz = Math.Clamp(st.highFreqHz, 1500.0f, 16000.0f),
            GateEnabled = st.gateEnabled,
            GateThresholdDb = Math.Clamp(st.gateThresholdDb, -80.0f, 0.0f),
            GateRangeDb = Math.Clamp(st.gateRangeDb, 0.0f, 80.0f),
            GateAttackMs = Math.Clamp(st.gateAttackMs, 0.1f, 50.0f),
            GateHoldMs = Math.Clamp(st.gateHoldMs, 0.0f, 500.0f),
            GateReleaseMs = Math.Clamp(st.gateReleaseMs, 5.0f, 1000.0f),
            GateHysteresisDb = Math.Clamp(st.gateHysteresisDb, 0.0f, 12.0f),
            DeEsserEnabled = st.deEsserEnabled,
            DeEsserFreqHz = Math.Clamp(st.deEsserFreqHz, 2000.0f, 12000.0f),
            DeEsserThresholdDb = Math.Clamp(st.deEsserThresholdDb, -60.0f, 0.0f),
            DeEsserRatio = Math.Clamp(st.deEsserRatio, 1.0f, 20.0f),
            DeEsserAttackMs = Math.Clamp(st.deEsserAttackMs, 0.1f, 50.0f),
            DeEsserReleaseMs = Math.Clamp(st.deEsserReleaseMs, 5.0f, 500.0f),
            DeEsserRangeDb = Math.Clamp(st.deEsserRangeDb, 0.0f, 30.0f),
            DeEsserListen = st.deEsserListen,
            LimiterEnabled = st.limiterEnabled,
            LimiterCeilingDb = Math.Clamp(st.limiterCeilingDb, -12.0f, 0.0f),
            LimiterAttackMs = Math.Clamp(st.limiterAttackMs, 0.05f, 20.0f),
            LimiterReleaseMs = Math.Clamp(st.limiterReleaseMs, 5.0f, 1000.0f),
            CompEnabled = st.compEnabled,
            CompThresholdDb = Math.Clamp(st.compThresholdDb, -60.0f, 0.0f),
            CompRatio = Math.Clamp(st.compRatio, 1.0f, 20.0f),
            CompAttackMs = Math.Clamp(st.compAttackMs, 0.1f, 200.0f),
            CompReleaseMs = Math.Clamp(st.compReleaseMs, 5.0f, 2000.0f),
            CompKneeDb = Math.Clamp(st.compKneeDb, 0.0f, 24.0f),
            CompMakeupDb = Math.Clamp(st.compMakeupDb, -12.0f, 24.0f),
            EnhancerEnabled = st.enhancerEnabled,
            EnhancerFreqHz = Math.Clamp(st.enhancerFreqHz, MinEnhancerFreqHz, MaxEnhancerFreqHz),
            EnhancerAmount = Math.Clamp(st.enhancerAmount, 0.0f, 1.0f),
            EnhancerCharacter = Math.Clamp(st.enhancerCharacter, 0.0f, 1.0f),
            EnhancerListen = st.enhancerListen,
            DelayEnabled = st.delayEnabled,
            DelayTimeMs = Math.Clamp(st.delayTimeMs, 20f, 2000f),
            DelayFeedback = Math.Clamp(st.delayFeedback, 0f, MaxDelayFeedback),
            DelayMix = Math.Clamp(st.delayMix, 0f, 1f),
            DelayLowCutHz = Math.Clamp(st.delayLowCutHz, MinDelayLowCutHz, MaxDelayLowCutHz),
            DelayHighCutHz = Math.Clamp(st.delayHighCutHz, MinDelayHighCutHz, MaxDelayHighCutHz),
            DelayPingPong = st.delayPingPong,
        };
    }

    /// <summary>
    /// The shared ±12 dB band-gain range and 0.3..8 Q range for the EQ bands.
    /// </summary>
    private static float ClampGain(float db) => Math.Clamp(db, -12.0f, 12.0f);
    private static float ClampQ(float q) => Math.Clamp(q, 0.3f, 8.0f);

    /// <summary>
    /// モニターミキサー・放送ミキサー両方にその相手のストリームを用意して返す。
    /// </summary>
    public static IEnumerable<AudioStream> GetPeerStreams(string userName)
    {
        // This is a lazy iterator: no stream is created until the caller enumerates it, and an
        // empty name yields nothing.
        if (string.IsNullOrEmpty(userName))
            yield break;

        SessionManager session = SessionManager.Instance;
        foreach (AudioMixer? mixer in new[] { session.PlaybackAudioMixer, session.BroadcastMixer })
        {
            if (mixer == null)
                continue;
            // A missing stream is added with the mixer's own channel count; a null mixer is
            // skipped.
            yield return mixer.GetStream(userName) ?? mixer.AddStream(userName, mixer.Channels);
        }
    }

    /// <summary>
    /// 相手単位のBGM追従音量解決。戻り値:
    /// (リンクON, モニターBGM線形, 放送BGM線形)。
    /// <paramref name="separate"/>=false のときは放送側もモニター側と同じ値にする。
    /// 非有限値は 1.0 に置き換える。
    /// </summary>
    internal static (bool link, float monitorLinear, float broadcastLinear) ResolvePeerBgmVolume(
        AppSetting.SessionSetting.PeerChannelStrip? st,
        bool separate)
    {
        // Without a stored strip, the peer is unlinked and at unity BGM gain in both mixers.
        if (st == null)
            return (false, 1.0f, 1.0f);

        // When linked, the returned volumes are not used; callers set FollowBgmVolume to NaN
        // instead.
        if (st.bgmVolumeLinked)
            return (true, 1.0f, 1.0f);

        // NaN or infinity becomes 1.0, and finite values are clamped to 0..MaxFaderLinear, so -0.5
        // becomes 0.
        float single = float.IsFinite(st.bgmVolume)
            ? Math.Clamp(st.bgmVolume, 0f, (float)MeterMath.MaxFaderLinear)
            : 1.0f;
        // When volumes are not separate, broadcast mirrors the monitor value and a stored
        // bgmBroadcastVolume is ignored.
        float broadcast = separate
            ? (float.IsFinite(st.bgmBroadcastVolume)
                ? Math.Clamp(st.bgmBroadcastVolume, 0f, (float)MeterMath.MaxFaderLinear)
                : 1.0f)
            : single;
        return (false, single, broadcast);
    }

    /// <summary>
    /// 保存済みの個別設定を相手のモニター/放送ストリームとネイティブ経路へ反映する。
    /// </summary>
    public static void ApplyToPeer(string userName)
    {
        if (string.IsNullOrEmpty(userName))
            return;

        // A user with no stored strip gets neutral parameters, no reverb send, volume 1 in both
        // mixers and no mute.
        AppSetting.SessionSetting.PeerChannelStrip? st =
            AppSetting.Instance.sessionSetting.GetPeerChannelStrip(userName);
        ChannelStripParams parts = BuildParams(st);
        // The Max/Min pairs clamp the send to 0..1, so 1.3 becomes 1.
        float send = st != null && st.reverbEnabled
            ? Math.Max(0f, Math.Min(1f, st.reverbSend))
            : 0f;
        float vol = st != null
            ? Math.Max(0f, Math.Min((float)MeterMath.MaxFaderLinear, st.volume))
            : 1f;
        bool separate = AppSetting.Instance.sessionSetting.separateMonitorBroadcastMemberVolume;
        // Without separate volumes, broadcast reuses the already clamped monitor volume.
        float broadcastVol = st != null && separate
            ? Math.Max(0f, Math.Min((float)MeterMath.MaxFaderLinear, st.broadcastVolume))
            : vol;
        bool muted = st != null && st.muted;
        (bool bgmLink, float bgmVolume, float bgmBroadcastVolume) = ResolvePeerBgmVolume(st, separate);

        SessionManager session = SessionManager.Instance;
        // Streams are created when absent, with each mixer's channel count. A missing mixer leaves
        // its entry null, and the loop below skips it.
        AudioStream? playbackStream = session.PlaybackAudioMixer?.GetStream(userName)
            ?? session.PlaybackAudioMixer?.AddStream(userName, session.PlaybackAudioMixer.Channels);
        AudioStream? broadcastStream = session.BroadcastMixer?.GetStream(userName)
            ?? session.BroadcastMixer?.AddStream(userName, session.BroadcastMixer.Channels);

        foreach (AudioStream? target in new[] { playbackStream, broadcastStream })
        {
            if (target == null)
                continue;
            target.Strip.SetParams(parts);
            target.ReverbSend = send;
            // Reference comparison picks out the broadcast stream. It stays correct when one mixer
            // is missing, because a null entry is skipped before this line.
            bool broadcastTarget = ReferenceEquals(target, broadcastStream);
            target.Volume = broadcastTarget ? broadcastVol : vol;
            // NaN でセッション共有BGMに追従
            target.FollowBgmVolume = bgmLink
                ? float.NaN
                : (broadcastTarget ? bgmBroadcastVolume : bgmVolume);
            target.IsMuted = muted;
            // Setting this flag is what stops EnsurePeerStreamSettings from re-applying the peer.
            target.PeerSettingsApplied = true;
        }

        try
        {
            // Native gets the monitor volume. Any exception here, including one from the broadcast
            // refresh, is logged rather than thrown, after the managed streams are already
            // updated.
            ApplyToNativePeer(userName, parts, send, vol, muted);
            AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
        }
        catch (Exception ex)
        {
            CrashReport.Write("ChannelStripSettings.ApplyToNativePeer", ex, "peer configuration failed");
        }
    }

    /// <summary>
    /// Returns without doing anything when there is no native core, no client, or no native index
    /// for the user.
    /// </summary>
    private static void ApplyToNativePeer(
        string userName,
        ChannelStripParams p,
        float send,
        float vol,
        bool muted)
    {
        NativeAudioCoreBridge? core = AsioManager.InstanceOrNull?.NativeCore;
        if (core == null) return;

        RabbitHoleClient? client = SessionManager.Instance.Client;
        if (client == null) return;

        if (!client.TryGetNativePeerIndex(userName, out int peerIndex))
            return;

        // The strip is sent first, then gain and buffering through ApplyNativePeerLevel, then
        // reverb.
        core.SetPeerStrip(peerIndex, p);
        ApplyNativePeerLevel(userName, vol, muted);

        AppSetting.SessionSetting.ReverbSetting monitor =
            AppSetting.Instance.sessionSetting.monitorReverb;
        var streamReverb = ResolveStreamReverb(AppSetting.Instance, userName, monitor);
        // Native peer reverb takes the monitor room's enabled flag and wet gain, and is on only
        // with a positive send. Decay and the other values come from ResolveStreamReverb, with the
        // same clamps as ConfigureMixerReverb.
        bool chainEnabled = monitor.enabled && send > 0f;
        core.SetPeerReverb(
            peerIndex,
            chainEnabled,
            send,
            Math.Clamp(monitor.wetGain, 0f, 2f),
            Math.Clamp(streamReverb.DecaySec, 0.2f, 12f),
            Math.Clamp(streamReverb.Damping, 0f, 0.95f),
            Math.Clamp(streamReverb.Bandwidth, 0.05f, 1f),
            Math.Clamp(streamReverb.PreDelayMs, 0f, 190f));
    }

    /// <summary>
    /// native-sync ピア単位のゲイン・バッファ・自動調整設定だけ更新する軽量パス。
    /// </summary>
    internal static void ApplyNativePeerLevel(
        string userName,
        float vol,
        bool muted)
    {
        // Can also be called alone to update level and buffering without resending the strip. It
        // does nothing unless a core, a client and a native index all exist.
        NativeAudioCoreBridge? core = AsioManager.InstanceOrNull?.NativeCore;
        RabbitHoleClient? client = SessionManager.Instance.Client;
        if (core == null || client == null ||
            !client.TryGetNativePeerIndex(userName, out int peerIndex))
        {
            return;
        }

        AppSetting.SessionSetting session = AppSetting.Instance.sessionSetting;
        // Starts from the playback mixer's configured jitter buffer for the peer, or 0 when there
        // is no mixer.
        int playbackBuffer = SessionManager.Instance.PlaybackAudioMixer
            ?.GetConfiguredJitterBufferSamples(userName) ?? 0;
        AudioStream? playbackStreamForAlign = SessionManager.Instance.PlaybackAudioMixer?.GetStream(userName);
        // Align frames come from the playback stream's delay and follow lag, the same calculation
        // PushNativePeerAlignDelays caches.
        int alignFrames = playbackStreamForAlign == null
            ? 0
            : SyncFollowLag.NativeAlignFrames(playbackStreamForAlign.DelaySamples, playbackStreamForAlign.FollowLagSamples);
        bool autoTune = AppSetting.Instance.sessionSetting.autoTuneJitter;
        float allowedUnderrunPerSec = (float)AppSetting.Instance.sessionSetting.autoTuneTargetUnderrunRate;
        // Auto-buffer mode needs both the session's auto setting and autoTuneJitter.
        bool isBufferAuto = session.IsBufferAuto && autoTune;
        // In auto mode, a peer without its own jitter-buffer override takes the session
        // jitterBufferSize; a peer with an override keeps the mixer's value.
        if (isBufferAuto && SessionManager.Instance.PlaybackAudioMixer?.HasPeerJitterBufferOverride(userName) != true)
        {
            playbackBuffer = session.jitterBufferSize;
        }

        // 受理済みのバッファ要求があればその値で自動調整する
        if (SessionManager.Instance.AcceptedPeerBufferRequests.TryGet(userName, out AcceptedPeerBufferRequest accepted))
        {
            // Besides taking the request's values, auto rescue is switched off, while the target
            // buffer chosen above stays as it is.
            autoTune = accepted.AutoTune;
            allowedUnderrunPerSec = accepted.AllowedUnderrunPerSec;
            isBufferAuto = false;
        }

        // Each native peer is configured as mono. Mute is sent as gain 0, and the hold-shrink flag
        // is read at call time.
        core.ConfigurePeer(
            peerIndex,
            enabled: true,
            channels: 1,
            gain: muted ? 0f : vol,
            targetQueueFrames: playbackBuffer,
            plcEnabled: session.underrunRepair,
            alignDelayFrames: alignFrames,
            autoTune: autoTune,
            allowedUnderrunPerSec: allowedUnderrunPerSec,
            autoUseGuard: AppSetting.Instance.sessionSetting.autoTuneUseGuard,
            drainMode: AppSetting.Instance.sessionSetting.ResolvedDrainMode(),
            autoRescue: isBufferAuto,
            autoExtraMs: BufferAutoPolicy.ClampExtraMs(session.bufferAutoExtraMs),
            autoHoldShrink: BufferAutoHoldShrink);
    }

    /// <summary>
    /// ネイティブの自動バッファ調整で縮小を保留するかどうか。
    /// </summary>
    private static volatile bool bufferAutoHoldShrink;
    /// <summary>
    /// The backing field is volatile, so a read from any thread sees the latest written value.
    /// </summary>
    internal static bool BufferAutoHoldShrink => bufferAutoHoldShrink;

    /// <summary>
    /// Calling with the current value does nothing; a real change re-sends the auto mode for every
    /// native peer.
    /// </summary>
    internal static void SetBufferAutoHoldShrink(bool hold)
    {
        if (bufferAutoHoldShrink == hold)
            return;
        bufferAutoHoldShrink = hold;
        PushNativePeerAutoMode();
    }

    /// <summary>
    /// 各ピアの自動調整モードを native-sync へ反映し直す。
    /// </summary>
    internal static void PushNativePeerAutoMode()
    {
        // Without a native core or client nothing is sent here. A new hold flag then reaches
        // native peers only when a later call configures them.
        NativeAudioCoreBridge? core = AsioManager.InstanceOrNull?.NativeCore;
        RabbitHoleClient? client = SessionManager.Instance.Client;
        if (core == null || client == null)
            return;

        AppSetting.SessionSetting session = AppSetting.Instance.sessionSetting;
        // The extra milliseconds are clamped once by BufferAutoPolicy and used for every peer.
        int extraMs = BufferAutoPolicy.ClampExtraMs(session.bufferAutoExtraMs);
        foreach (string peerKey in client.GetNativePeerKeys())
        {
            // Keys without a native index are skipped.
            if (!client.TryGetNativePeerIndex(peerKey, out int peerIndex))
                continue;
            // 受理済みの要求があるピアは自動調整しない
            bool autoTune = session.IsBufferAuto
                && session.autoTuneJitter
                && !SessionManager.Instance.AcceptedPeerBufferRequests
                    .TryGet(peerKey, out _);
            // Only the auto mode, extra milliseconds and hold flag are sent. Buffer size, gain and
            // the other values set by ApplyNativePeerLevel are left as they were.
            core.SetPeerAutoMode(peerIndex, autoTune, extraMs, bufferAutoHoldShrink);
        }
    }

    // ------------------------------------------------------------------ プリセット

    public sealed record ReverbPreset(
        string Name,
        float DecaySec,
        float Damping,
        float Bandwidth,
        float PreDelayMs);

    /// <summary>コンプレッサープリセット。</summary>
    public sealed record CompPreset(
        string Name,
        float ThresholdDb,
        float Ratio,
        float AttackMs,
        float ReleaseMs,
        float KneeDb,
        float MakeupDb);

    /// <summary>
    /// エンハンサープリセット (倍音生成 = 明瞭度)。
    /// </summary>
    public sealed record EnhancerPreset(
        string Name,
        float FreqHz,
        float Amount,
        float Character);

    /// <summary>ディレイプリセット。</summary>
    public sealed record DelayPreset(
        string Name,
        float TimeMs,
        float Feedback,
        float Mix,
        float LowCutHz,
        float HighCutHz,
        bool PingPong);

    /// <summary>
    /// チャンネルストリッププリセット。HPF と EQ だけを書き換える。
    /// </summary>
    public sealed record Preset(
        string Name,
        Action<AppSetting.SessionSetting.PeerChannelStrip> Apply);

    /// <summary>
    /// Selects which master strip MasterStripSourceFor returns; Monitor and unknown values give the
    /// monitor strip.
    /// </summary>
    public enum StripRole
    {
        Monitor,
        Broadcast,
        Send,
    }

    /// <summary>
    /// テンポ追従ディレイ時間 (ms)。60000 / bpm * beats (20..2000 clamp)。
    /// bpm が取れないときは 250
    /// </summary>
    public static float DelayMsForTempo(double bpm, double beats)
    {
        // The negated comparisons also catch NaN, so NaN, zero or negative bpm or beats all give
        // 250 ms.
        if (!(bpm > 0.0) || !(beats > 0.0))
            return 250f;
        // For example, 120 bpm with 1 beat gives 500 ms and with 0.25 beat gives 125 ms. 20 bpm
        // with 1 beat gives 3000 ms, which is clamped to 2000. Results below 20 ms are raised to
        // MinDelayMs.
        return (float)Math.Clamp(60000.0 / bpm * beats, MinDelayMs, 2000.0);
    }
}
