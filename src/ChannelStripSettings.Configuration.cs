/*
 * Pushes each peer's saved channel-strip settings onto that peer's streams and the native core,
 * either in bulk or when something changes. Most entry points hand each name to ApplyToPeer. They
 * differ only in when they fire: a stream in either mixer lacking the applied flag, a list of
 * names, a running native core, or a changed alignment value. ApplyAllPeers instead writes every
 * stored strip to existing streams itself. The lastAlignDelays map is the only state kept here; it
 * holds the last alignment frame count sent per native peer key, so unchanged peers are skipped.
 * Bulk paths write failures to the crash report per peer and continue.
 */
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>
/// 相手ピアのストリームへの一括適用とネイティブ経路への同期。
/// </summary>
public static partial class ChannelStripSettings
{
    // ------------------------------------------------------------------ 相手ピアへの適用

    private static readonly Dictionary<string, int> lastAlignDelays = new(StringComparer.Ordinal);

    /// <summary>
    /// 相手のストリームがどちらかのミキサーで未適用なら個別設定を適用する。
    /// </summary>
    public static void EnsurePeerStreamSettings(string userName)
    {
        if (string.IsNullOrEmpty(userName))
            return;

        SessionManager session = SessionManager.Instance;
        // A missing mixer never triggers a re-apply, because IsPeerStreamUnapplied returns false
        // for it. A missing stream does trigger one, and ApplyToPeer then creates it.
        if (IsPeerStreamUnapplied(session.PlaybackAudioMixer, userName)
            || IsPeerStreamUnapplied(session.BroadcastMixer, userName))
        {
            ApplyToPeer(userName);
        }
    }

    /// <summary>一括適用。</summary>
    public static void ApplyToConnectedPeers(IEnumerable<string> userNames)
    {
        // A null list is a no-op, and blank or whitespace names are skipped.
        if (userNames == null)
            return;

        foreach (string userName in userNames)
        {
            if (string.IsNullOrWhiteSpace(userName))
                continue;

            // An exception from one peer is logged with its name and the loop moves on to the
            // next.
            try
            {
                ApplyToPeer(userName);
            }
            catch (Exception ex)
            {
                CrashReport.Write("ChannelStripSettings.ApplyToConnectedPeers", ex, "user=" + userName);
            }
        }
    }

    /// <summary>
    /// ネイティブコアが動いているときだけ、相手の設定を再適用する。
    /// </summary>
    internal static void PushNativePeerJitterBuffer(string userName)
    {
        if (string.IsNullOrWhiteSpace(userName))
            return;

        // Without a native core nothing is re-applied at all, so the managed-side work of
        // ApplyToPeer is skipped too, not just the native part.
        if (AsioManager.InstanceOrNull?.NativeCore == null)
            return;

        try
        {
            ApplyToPeer(userName);
        }
        catch (Exception ex)
        {
            CrashReport.Write("ChannelStripSettings.PushNativePeerJitterBuffer", ex, "peer configuration failed");
        }
    }

    /// <summary>
    /// Returns the DelaySamples of the first name in LocalTimelineStreamNames that has a stream in
    /// the mixer, checked in list order, or 0 when none exists.
    /// </summary>
    private static int FindLocalTimelineDelay(AudioMixer mixer)
    {
        foreach (string name in SyncAlignment.LocalTimelineStreamNames)
        {
            AudioStream? stream = mixer.GetStream(name);
            if (stream != null)
                return stream.DelaySamples;
        }
        return 0;
    }

    /// <summary>
    /// 自分・BGM・各ピアの遅延合わせ値をネイティブ経路へ送る。ピアは値が変わったときだけ再適用する。
    /// </summary>
    internal static void PushNativePeerAlignDelays()
    {
        if (AsioManager.InstanceOrNull?.NativeCore == null)
            return;

        SessionManager session = SessionManager.Instance;
        AudioMixer? mixer = session.PlaybackAudioMixer;
        RabbitHoleClient? client = session.Client;
        // Both are needed: the playback mixer supplies the delays and the client supplies the
        // native peer keys.
        if (mixer == null || client == null)
            return;

        NativeAudioCoreBridge? core = AsioManager.InstanceOrNull?.NativeCore;
        // Local and BGM delays are sent on every call, without the change check used for peers. A
        // missing local stream sends 0.
        core?.SetLocalAlignDelay(mixer.GetStream(LocalStreamName)?.DelaySamples ?? 0);
        core?.SetBgmAlignDelay(FindLocalTimelineDelay(mixer));

        foreach (string peerKey in client.GetNativePeerKeys())
        {
            AudioStream? stream = mixer.GetStream(peerKey);
            // A peer key with no playback stream gets 0 align frames, and that 0 is compared
            // against the cached value like any other.
            int alignFrames = stream == null
                ? 0
                : SyncFollowLag.NativeAlignFrames(stream.DelaySamples, stream.FollowLagSamples);
            // Peers whose align frame count equals the last one sent are skipped; a key not yet in
            // the map always goes through.
            if (lastAlignDelays.TryGetValue(peerKey, out int last) && last == alignFrames)
                continue;

            // The new value is cached before the apply, so later calls skip this peer while the
            // value stays the same, even if ApplyToPeer throws here. ApplyToPeer re-sends the
            // whole peer, and its native path recomputes these align frames from the playback
            // stream.
            lastAlignDelays[peerKey] = alignFrames;
            try
            {
                ApplyToPeer(peerKey);
            }
            catch (Exception ex)
            {
                CrashReport.Write("ChannelStripSettings.PushNativePeerAlignDelays", ex, "user=" + peerKey);
            }
        }
    }

    /// <summary>
    /// 保存済みの全ピア設定を、既にあるストリームとネイティブ経路へ反映する。
    /// </summary>
    public static void ApplyAllPeers(AppSetting setting)
    {
        SessionManager session = SessionManager.Instance;
        AudioMixer?[] mixers = { session.PlaybackAudioMixer, session.BroadcastMixer };

        foreach (AppSetting.SessionSetting.PeerChannelStrip st in setting.sessionSetting.peerChannelStrips)
        {
            if (string.IsNullOrWhiteSpace(st.userName))
                continue;

            // Parameters and BGM volumes are built once per strip and shared by both mixers; only
            // the volume and BGM follow differ by mixer.
            ChannelStripParams parts = BuildParams(st);
            bool separate = setting.sessionSetting.separateMonitorBroadcastMemberVolume;
            (bool bgmLink, float bgmVolume, float bgmBroadcastVolume) = ResolvePeerBgmVolume(st, separate);

            for (int i = 0; i < mixers.Length; i++)
            {
                AudioStream? target = mixers[i]?.GetStream(st.userName);
                if (target == null)
                    continue;

                // Index 1 of mixers is the broadcast mixer, so it takes broadcastVolume when
                // monitor and broadcast volumes are separate, and the shared volume otherwise.
                bool broadcastTarget = i == 1;
                target.Strip.SetParams(parts);
                target.ReverbSend = st.reverbEnabled ? Math.Clamp(st.reverbSend, 0f, 1f) : 0f;
                target.Volume = broadcastTarget && separate
                    ? Math.Clamp(st.broadcastVolume, 0f, (float)MeterMath.MaxFaderLinear)
                    : Math.Clamp(st.volume, 0f, (float)MeterMath.MaxFaderLinear);
                // NaN makes the stream follow the session BGM volume while the peer's BGM volume
                // is linked.
                target.FollowBgmVolume = bgmLink
                    ? float.NaN
                    : (broadcastTarget ? bgmBroadcastVolume : bgmVolume);
                target.IsMuted = st.muted;
                target.PeerSettingsApplied = true;
            }

            try
            {
                // The native peer always receives the monitor volume, never the broadcast one.
                // This call runs even when neither mixer had a stream for the user.
                float send = st.reverbEnabled ? Math.Clamp(st.reverbSend, 0f, 1f) : 0f;
                float vol = Math.Clamp(st.volume, 0f, (float)MeterMath.MaxFaderLinear);
                ApplyToNativePeer(st.userName, parts, send, vol, st.muted);
            }
            catch (Exception ex)
            {
                CrashReport.Write("ChannelStripSettings.ApplyAllPeers/native", ex, "user=" + st.userName);
            }
        }

        // Reverb buses and the native broadcast mixer are refreshed once after the loop, not once
        // per peer.
        ApplyReverbBuses(setting);
        AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
    }

    /// <summary>
    /// True when the stream is absent or not yet marked applied; a null mixer counts as nothing to
    /// apply.
    /// </summary>
    internal static bool IsPeerStreamUnapplied(AudioMixer? mixer, string userName)
    {
        if (mixer == null)
            return false;

        AudioStream? stream = mixer.GetStream(userName);
        return stream == null || !stream.PeerSettingsApplied;
    }
}
