/*
 * Applies the user's own strips, the three master strips and the reverb buses to the send,
 * playback and broadcast mixers and the native core. It also commits self and peer edits.
 * ApplySelf first detaches the mic and self-monitor strips from room reverb. It then writes their
 * parameters to the mic stream in the send mixer and to the local stream in the playback and
 * broadcast mixers. ApplyReverbBuses decides per mixer whether a reverb bus is needed, and
 * ConfigureMixerReverb sets each stream's values through ResolveStreamReverb. The Commit methods
 * run apply, bus setup, a save request and a UI refresh, in that order.
 */
using PribeZa.NativeBridge;

namespace PribeZa;

/// <summary>
/// 自分自身のストリップ、マスターストリップ、リバーブバスの適用と、変更のコミット。
/// </summary>
public static partial class ChannelStripSettings
{
    /// <summary>送出ミキサーが 2ch 以上かどうか。</summary>
    public static bool IsSendStereo()
    {
        // The live send mixer's channel count wins; the saved channel count is used only when that
        // mixer does not exist.
        AudioMixer? sendMixer = SessionManager.Instance.SendAudioMixer;
        if (sendMixer != null)
            return sendMixer.Channels >= 2;
        return AppSetting.Instance.asioSetting.sendMixerChannels >= 2;
    }

    /// <summary>
    /// 自分のマイク (送出) と自分モニター (再生・放送) のストリップ・リバーブ送り・音量を反映する。
    /// </summary>
    public static void ApplySelf(AppSetting setting)
    {
        AppSetting.SessionSetting s = setting.sessionSetting;
        AppSetting.SessionSetting.PeerChannelStrip mic = s.micChannelStrip;
        AppSetting.SessionSetting.PeerChannelStrip selfMonitor = s.selfMonitorChannelStrip;
        // This rewrites the settings. Once detached, the mic and self-monitor strips keep the room
        // values copied at this moment, and later room edits no longer reach them.
        DetachRoomReverb(mic, s.monitorReverb);
        DetachRoomReverb(selfMonitor, s.monitorReverb);

        SessionManager session = SessionManager.Instance;
        // The mic strip keeps its pan only when the send path has two or more channels; a mono
        // send gets pan 0.
        ChannelStripParams micParams = BuildParams(mic, IsSendStereo());
        ChannelStripParams localParams = BuildParams(selfMonitor);
        // The local stream gets the mic strip, with pan, as its pre-strip and the self-monitor
        // strip as its main strip.
        ChannelStripParams localPreParams = BuildParams(mic);
        // The mic's monitor send comes from micReverbSendToMonitor, not from the strip's own
        // reverbSend.
        float micSend = mic.reverbEnabled ? Math.Clamp(s.micReverbSendToMonitor, 0f, 1f) : 0f;
        float monitorSend = selfMonitor.reverbEnabled ? Math.Clamp(selfMonitor.reverbSend, 0f, 1f) : 0f;
        // The two sends add and are capped at 1: for example, 0.6 + 0.7 gives 1.0 and 0.2 + 0.3
        // gives 0.5.
        float localSend = Math.Clamp(micSend + monitorSend, 0f, 1f);

        // The mic stream has no pre-strip, so null is passed.
        ApplyLocalStrip(session.SendAudioMixer, MicStreamName, micParams, micSend, null);
        ApplyLocalStrip(session.PlaybackAudioMixer, LocalStreamName, localParams, localSend, localPreParams);
        ApplyLocalStrip(session.BroadcastMixer, LocalStreamName, localParams, localSend, localPreParams);

        AudioStream? playbackLocal = session.PlaybackAudioMixer?.GetStream(LocalStreamName);
        if (playbackLocal != null)
            playbackLocal.Volume = Math.Clamp(s.selfMonitorVolume, 0f, (float)MeterMath.MaxFaderLinear);

        AudioStream? broadcastLocal = session.BroadcastMixer?.GetStream(LocalStreamName);
        if (broadcastLocal != null)
        {
            // Broadcast uses selfBroadcastVolume only when monitor and broadcast volumes are
            // separate; otherwise it mirrors the monitor volume.
            broadcastLocal.Volume = Math.Clamp(
                s.separateMonitorBroadcastMemberVolume ? s.selfBroadcastVolume : s.selfMonitorVolume,
                0f,
                (float)MeterMath.MaxFaderLinear);
        }

        AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
        AsioManager.TryPushNativeSettings();
    }

    /// <summary>
    /// ルームリバーブを使っているストリップに現在のルーム値を写し、独立設定に切り替える。
    /// </summary>
    private static void DetachRoomReverb(
        AppSetting.SessionSetting.PeerChannelStrip st,
        AppSetting.SessionSetting.ReverbSetting room)
    {
        // Strips that are already independent are left untouched, so repeated ApplySelf calls keep
        // their values.
        if (!st.reverbUseRoom)
            return;

        st.reverbDecaySec = room.decaySec;
        st.reverbDamping = room.damping;
        st.reverbBandwidth = room.bandwidth;
        st.reverbPreDelayMs = room.preDelayMs;
        st.reverbUseRoom = false;
    }

    /// <summary>モニター・放送・送出のマスターストリップを反映する。</summary>
    public static void ApplyMasterStrips(AppSetting setting)
    {
        AppSetting.SessionSetting s = setting.sessionSetting;
        SessionManager session = SessionManager.Instance;
        // Broadcast and send may reuse the monitor master strip, as chosen by
        // MasterStripSourceFor.
        ChannelStripParams monitor = BuildParams(s.monitorMasterStrip);
        ChannelStripParams broadcast = BuildParams(MasterStripSourceFor(s, StripRole.Broadcast));
        ChannelStripParams send = BuildParams(MasterStripSourceFor(s, StripRole.Send));

        session.PlaybackAudioMixer?.MasterStrip.SetParams(monitor);
        session.BroadcastMixer?.MasterStrip.SetParams(broadcast);
        session.SendAudioMixer?.MasterStrip.SetParams(send);

        NativeAudioCoreBridge? core = AsioManager.InstanceOrNull?.NativeCore;
        // Native slot 1 gets the monitor parameters only when the native monitor path is enabled.
        // Slot 4 gets the send parameters whenever a core exists. Broadcast parameters are not
        // passed to SetStrip here.
        if (AppSetting.Instance.asioSetting.useNativeMonitorPath)
            core?.SetStrip(1, monitor);
        core?.SetStrip(4, send);

        AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
    }

    public static AppSetting.SessionSetting.PeerChannelStrip MasterStripSourceFor(
        AppSetting.SessionSetting s,
        StripRole role)
    {
        // Monitor, and any other role value, falls back to the monitor master strip.
        return role switch
        {
            StripRole.Broadcast => s.broadcastUsesMonitorMasterStrip ? s.monitorMasterStrip : s.broadcastMasterStrip,
            StripRole.Send => s.sendUsesMonitorMasterStrip ? s.monitorMasterStrip : s.sendMasterStrip,
            _ => s.monitorMasterStrip,
        };
    }

    /// <summary>
    /// 送出・再生・放送の各ミキサーのリバーブバスを、使われているかどうかに応じて構成する。
    /// </summary>
    public static void ApplyReverbBuses(AppSetting setting)
    {
        AppSetting.SessionSetting s = setting.sessionSetting;
        SessionManager session = SessionManager.Instance;
        // The send bus counts as used only when the mic's reverb is on and its monitor send is
        // above 0.
        bool sendUsed = s.micChannelStrip.reverbEnabled && s.micReverbSendToMonitor > 0f;
        // Anything that uses the send bus also uses the monitor bus. Otherwise the self-monitor
        // send decides, and failing that, any stored peer strip with reverb on and a positive
        // send, whether or not that peer is connected.
        bool monitorUsed = sendUsed
            || (s.selfMonitorChannelStrip.reverbEnabled && s.selfMonitorChannelStrip.reverbSend > 0f);
        if (!monitorUsed)
        {
            foreach (AppSetting.SessionSetting.PeerChannelStrip st in s.peerChannelStrips)
            {
                if (st.reverbEnabled && st.reverbSend > 0f)
                {
                    monitorUsed = true;
                    break;
                }
            }
        }

        // The send mixer uses sendReverb; playback and broadcast share monitorReverb and the same
        // used flag.
        ConfigureMixerReverb(session.SendAudioMixer, s.sendReverb, sendUsed, setting);
        ConfigureMixerReverb(session.PlaybackAudioMixer, s.monitorReverb, monitorUsed, setting);
        ConfigureMixerReverb(session.BroadcastMixer, s.monitorReverb, monitorUsed, setting);
        AudioEngine.Instance.RefreshNativeBroadcastMixerSettings();
    }

    /// <summary>
    /// ストリーム名ごとのリバーブ値。マイク・自分モニターは各ストリップの値、
    /// ピアは独立設定があればその値、なければルームの値。
    /// </summary>
    public static (float DecaySec, float Damping, float Bandwidth, float PreDelayMs) ResolveStreamReverb(
        AppSetting setting,
        string streamName,
        AppSetting.SessionSetting.ReverbSetting room)
    {
        // Mic and local streams always take their own strip values, whatever their reverbUseRoom
        // says.
        if (streamName == MicStreamName)
        {
            AppSetting.SessionSetting.PeerChannelStrip mic = setting.sessionSetting.micChannelStrip;
            return (mic.reverbDecaySec, mic.reverbDamping, mic.reverbBandwidth, mic.reverbPreDelayMs);
        }

        if (streamName == LocalStreamName)
        {
            AppSetting.SessionSetting.PeerChannelStrip local = setting.sessionSetting.selfMonitorChannelStrip;
            return (local.reverbDecaySec, local.reverbDamping, local.reverbBandwidth, local.reverbPreDelayMs);
        }

        AppSetting.SessionSetting.PeerChannelStrip? peer = setting.sessionSetting.GetPeerChannelStrip(streamName);
        // Names with no stored strip, including any stream not tied to a peer, fall back to the
        // room values.
        if (peer == null || peer.reverbUseRoom)
            return (room.decaySec, room.damping, room.bandwidth, room.preDelayMs);

        return (peer.reverbDecaySec, peer.reverbDamping, peer.reverbBandwidth, peer.reverbPreDelayMs);
    }

    /// <summary>自分のストリップ変更を反映・保存し、開いている画面を更新する。</summary>
    public static void CommitSelfChange()
    {
        // ApplySelf runs before the buses because it may switch those strips off room reverb,
        // which changes what ResolveStreamReverb returns for them.
        ApplySelf(AppSetting.Instance);
        ApplyReverbBuses(AppSetting.Instance);
        // RequestSave is used here, while ResetRoomReverbForNewRoom calls Save directly.
        AppSetting.RequestSave();
        (App.MainWindow?.CurrentPage as LSSS_Room)?.RefreshSelfStripUi();
        ChannelStripWindow.RefreshOpenWindows(ChannelStripWindow.StripTarget.Self, null);
        ChannelStripWindow.RefreshOpenWindows(ChannelStripWindow.StripTarget.SelfMonitor, null);
        RoomReverbWindow.RefreshOpenWindows();
    }

    /// <summary>相手のストリップ変更を反映・保存し、開いている画面を更新する。</summary>
    public static void CommitPeerChange(string userName)
    {
        if (string.IsNullOrEmpty(userName))
            return;

        // The strip is pruned before it is applied, so ApplyToPeer sees the pruned state. If
        // pruning leaves no strip, ApplyToPeer applies the defaults.
        AppSetting.Instance.sessionSetting.PrunePeerChannelStrip(userName);
        ApplyToPeer(userName);
        // Buses are reconfigured after the peer, so a send that changed to or from 0 turns the
        // monitor bus on or off.
        ApplyReverbBuses(AppSetting.Instance);
        AppSetting.RequestSave();
        (App.MainWindow?.CurrentPage as LSSS_Room)?.RefreshMemberStripUi(userName);
        ChannelStripWindow.RefreshOpenWindows(ChannelStripWindow.StripTarget.Peer, userName);
        RoomReverbWindow.RefreshOpenWindows();
    }

    internal static void ApplyLocalStrip(
        AudioMixer? mixer,
        string streamName,
        ChannelStripParams p,
        float send,
        ChannelStripParams? pre)
    {
        // A null mixer, or a null result from EnsureLocalStream, ends the call with nothing
        // applied.
        AudioStream? stream = mixer?.EnsureLocalStream(streamName);
        if (stream == null)
            return;

        stream.Strip.SetParams(p);
        // A pre-strip is requested only when pre-parameters are given.
        if (pre != null)
            stream.EnsurePreStrip().SetParams(pre);
        stream.ReverbSend = send;
    }

    internal static void ConfigureMixerReverb(
        AudioMixer? mixer,
        AppSetting.SessionSetting.ReverbSetting room,
        bool used,
        AppSetting setting)
    {
        if (mixer == null)
            return;

        // The bus is enabled only when the room reverb is on and something uses it. Wet gain is
        // clamped to 0..2, so 3.5 becomes 2.
        mixer.ConfigureReverb(room.enabled && used, Math.Clamp(room.wetGain, 0f, 2f));
        List<KeyValuePair<string, AudioStream>> streams = new();
        // The streams are copied into a list first, and the loop walks that copy.
        mixer.CopyAllStreamsWithName(streams);
        foreach (KeyValuePair<string, AudioStream> entry in streams)
        {
            // Each stream's values are clamped to the ranges below; for example, a 15 s decay
            // becomes 12 s and a 250 ms pre-delay becomes 190 ms. ApplyToNativePeer uses the same
            // ranges.
            var reverb = ResolveStreamReverb(setting, entry.Key, room);
            mixer.ConfigureStreamReverb(
                entry.Value,
                Math.Clamp(reverb.DecaySec, 0.2f, 12f),
                Math.Clamp(reverb.Damping, 0f, 0.95f),
                Math.Clamp(reverb.Bandwidth, 0.05f, 1f),
                Math.Clamp(reverb.PreDelayMs, 0f, 190f));
        }
    }
}
