/*
 * Holds the built-in presets for reverb, compressor, enhancer, delay and HPF/EQ, plus bulk
 * operations on peers' room reverb send. It also holds the helpers that copy a preset's fields
 * into saved settings. Those helpers only write setting fields and apply nothing to audio, so a
 * later apply such as ApplyReverbBuses or CommitPeerChange is what makes them take effect. The
 * bulk send operations run in a fixed order: update the stored strips, prune each touched user,
 * reconfigure the reverb buses, then re-apply each touched peer.
 */
namespace PribeZa;

/// <summary>
/// チャンネルストリップのプリセットと、ピアのリバーブ送りの一括操作。
/// </summary>
public static partial class ChannelStripSettings
{
    // ------------------------------------------------------------------ プリセット

    /// <summary>
    /// ルームリバーブ (モニター・送出の両方) にプリセットを適用する。
    /// </summary>
    public static void ApplyReverbPreset(ReverbPreset preset)
    {
        // Both the monitor and the send room reverb get the same four values; their enabled flag
        // and wet gain are left as they were.
        AppSetting.SessionSetting ss = AppSetting.Instance.sessionSetting;
        foreach (AppSetting.SessionSetting.ReverbSetting rb in new[] { ss.monitorReverb, ss.sendReverb })
        {
            rb.decaySec = preset.DecaySec;
            rb.damping = preset.Damping;
            rb.bandwidth = preset.Bandwidth;
            rb.preDelayMs = preset.PreDelayMs;
        }
    }

    /// <summary>
    /// Writes the strip's own reverb values without touching reverbUseRoom. ResolveStreamReverb
    /// uses them for a peer only while that flag is false, and always uses them for the mic and
    /// self-monitor strips.
    /// </summary>
    public static void ApplyReverbPresetToStrip(
        AppSetting.SessionSetting.PeerChannelStrip st,
        ReverbPreset preset)
    {
        st.reverbDecaySec = preset.DecaySec;
        st.reverbDamping = preset.Damping;
        st.reverbBandwidth = preset.Bandwidth;
        st.reverbPreDelayMs = preset.PreDelayMs;
    }

    /// <summary>
    /// ルームリバーブを使うメンバー全員のリバーブ送り量を揃える。
    /// </summary>
    public static void SetAllPeerReverbSend(float value)
    {
        AppSetting.SessionSetting ss = AppSetting.Instance.sessionSetting;
        // The value is clamped to 0..1 first, so 1.4 becomes 1 and -0.2 becomes 0.
        float send = Math.Clamp(value, 0f, 1f);
        // Targets come from the members shown on the room page, so nothing changes unless that
        // page is current.
        if (App.MainWindow?.CurrentPage is not LSSS_Room room)
            return;

        List<string> targets = new();
        foreach (RoomMemberViewModel member in room.Members)
        {
            if (member.IsDummy || string.IsNullOrEmpty(member.Name))
                continue;
            AppSetting.SessionSetting.PeerChannelStrip? st = ss.GetPeerChannelStrip(member.Name);
            // A member with no stored strip counts as a room-reverb user, matching
            // ResolveStreamReverb, which gives such peers the room values. Members with
            // independent reverb are left alone.
            if (st == null || st.reverbUseRoom)
                targets.Add(member.Name);
        }

        // GetOrCreate adds a strip for members who had none. Every target is then passed to
        // PrunePeerChannelStrip before anything is applied.
        foreach (string userName in targets)
            ss.GetOrCreatePeerChannelStrip(userName).reverbSend = send;
        foreach (string userName in targets)
            ss.PrunePeerChannelStrip(userName);

        // ApplyReverbBuses decides from the stored sends whether the monitor bus is used, so it
        // runs after the writes; each target is then re-applied. Nothing is saved here.
        ApplyReverbBuses(AppSetting.Instance);
        foreach (string userName in targets)
            ApplyToPeer(userName);
    }

    /// <summary>
    /// True when at least one stored strip uses its own reverb values, whatever its send or enabled
    /// state; false for an empty list.
    /// </summary>
    public static bool HasIndependentReverbMember()
    {
        foreach (AppSetting.SessionSetting.PeerChannelStrip st in AppSetting.Instance.sessionSetting.peerChannelStrips)
        {
            if (!st.reverbUseRoom)
                return true;
        }
        return false;
    }

    /// <summary>
    /// 新しいルームに入るときに、全ピアのリバーブ送り量を 0 に戻す。
    /// </summary>
    public static void ResetRoomReverbForNewRoom()
    {
        AppSetting.SessionSetting ss = AppSetting.Instance.sessionSetting;
        List<string> changed = new();
        foreach (AppSetting.SessionSetting.PeerChannelStrip st in ss.peerChannelStrips)
        {
            // Only strips with a non-zero send are changed or counted.
            if (st.reverbSend == 0f)
                continue;
            st.reverbSend = 0f;
            // A strip with a blank name is still zeroed, but it is not pruned or re-applied.
            if (!string.IsNullOrWhiteSpace(st.userName))
                changed.Add(st.userName);
        }

        // When nothing changed, the buses, peers and settings file are all left as they are.
        if (changed.Count == 0)
            return;

        foreach (string userName in changed)
            ss.PrunePeerChannelStrip(userName);

        ApplyReverbBuses(AppSetting.Instance);
        foreach (string userName in changed)
            ApplyToPeer(userName);

        // Unlike SetAllPeerReverbSend, this path writes the settings at once with Save.
        AppSetting.Instance.Save();
    }

    /// <summary>
    /// Returns the largest send among strips using room reverb, ignoring reverbEnabled. For
    /// example, sends of 0.2 and 0.3 on room users and 0.8 on an independent member give 0.3.
    /// Returns 0 when no strip qualifies.
    /// </summary>
    public static float GetMaxPeerReverbSend()
    {
        float max = 0f;
        foreach (AppSetting.SessionSetting.PeerChannelStrip st in AppSetting.Instance.sessionSetting.peerChannelStrips)
        {
            if (st.reverbUseRoom && st.reverbSend > max)
                max = st.reverbSend;
        }
        return max;
    }

    /// <summary>
    /// Copies all six compressor values but leaves compEnabled alone. BuildParams clamps them
    /// later, for example Ratio to 1..20 and MakeupDb to -12..24.
    /// </summary>
    public static void ApplyCompPreset(
        AppSetting.SessionSetting.PeerChannelStrip st,
        CompPreset preset)
    {
        st.compThresholdDb = preset.ThresholdDb;
        st.compRatio = preset.Ratio;
        st.compAttackMs = preset.AttackMs;
        st.compReleaseMs = preset.ReleaseMs;
        st.compKneeDb = preset.KneeDb;
        st.compMakeupDb = preset.MakeupDb;
    }

    /// <summary>
    /// Enable and listen flags are untouched. FreqHz is clamped to
    /// MinEnhancerFreqHz..MaxEnhancerFreqHz when parameters are built.
    /// </summary>
    public static void ApplyEnhancerPreset(
        AppSetting.SessionSetting.PeerChannelStrip st,
        EnhancerPreset preset)
    {
        st.enhancerFreqHz = preset.FreqHz;
        st.enhancerAmount = preset.Amount;
        st.enhancerCharacter = preset.Character;
    }

    /// <summary>
    /// delayEnabled is left as is. Every field written here is clamped by BuildParams, for example
    /// Feedback to 0..MaxDelayFeedback.
    /// </summary>
    public static void ApplyDelayPreset(
        AppSetting.SessionSetting.PeerChannelStrip st,
        DelayPreset preset)
    {
        st.delayTimeMs = preset.TimeMs;
        st.delayFeedback = preset.Feedback;
        st.delayMix = preset.Mix;
        st.delayLowCutHz = preset.LowCutHz;
        st.delayHighCutHz = preset.HighCutHz;
        st.delayPingPong = preset.PingPong;
    }

    public static readonly ReverbPreset[] ReverbPresets =
    [
        new("部屋", DecaySec: 0.8f, Damping: 0.6f, Bandwidth: 0.8f, PreDelayMs: 10f),
        new("プレート", DecaySec: 1.8f, Damping: 0.3f, Bandwidth: 0.95f, PreDelayMs: 15f),
        new("ホール", DecaySec: 2.4f, Damping: 0.45f, Bandwidth: 0.85f, PreDelayMs: 30f),
        new("教会", DecaySec: 4.5f, Damping: 0.55f, Bandwidth: 0.75f, PreDelayMs: 45f),
    ];

    /// <summary>
    /// The positional values are, in order, threshold dB, ratio, attack ms, release ms, knee dB and
    /// makeup dB, matching the CompPreset record.
    /// </summary>
    public static readonly CompPreset[] CompPresets =
    [
        new("軽め", -12f, 2f, 20f, 200f, 6f, 1f),
        new("標準", -18f, 3f, 10f, 120f, 6f, 3f),
        new("強め", -24f, 6f, 5f, 80f, 4f, 6f),
        new("放送風", -28f, 8f, 3f, 150f, 3f, 8f),
    ];

    public static readonly EnhancerPreset[] EnhancerPresets =
    [
        new("抜け (歌を前に)", FreqHz: 2500f, Amount: 0.30f, Character: 0.20f),
        new("空気感 (きらめき)", FreqHz: 5000f, Amount: 0.30f, Character: 0.30f),
        new("明るく硬め", FreqHz: 3000f, Amount: 0.35f, Character: 0.80f),
        new("控えめ", FreqHz: 3500f, Amount: 0.15f, Character: 0.30f),
    ];

    /// <summary>
    /// Every TimeMs here lies inside the 20..2000 ms range BuildParams allows, so none is clamped.
    /// </summary>
    public static readonly DelayPreset[] DelayPresets =
    [
        new("カラオケのエコー", TimeMs: 130f, Feedback: 0.35f, Mix: 0.30f, LowCutHz: 200f, HighCutHz: 5000f,
            PingPong: false),
        new("スラップバック", TimeMs: 95f, Feedback: 0f, Mix: 0.25f, LowCutHz: 150f, HighCutHz: 7000f, PingPong: false),
        new("ロング", TimeMs: 380f, Feedback: 0.35f, Mix: 0.20f, LowCutHz: 250f, HighCutHz: 4500f, PingPong: false),
        new("ピンポン", TimeMs: 300f, Feedback: 0.45f, Mix: 0.25f, LowCutHz: 200f, HighCutHz: 6000f, PingPong: true),
    ];

    /// <summary>
    /// Each Apply lambda writes only hpfHz and the EQ band fields, never eqEnabled. With EQ
    /// disabled, BuildParams therefore still yields HPF off and 0 dB band gains.
    /// </summary>
    public static readonly Preset[] Presets =
    [
        // 「そのまま」 = 効果なしで送る指定 (EQ 帯 / HPF すべてオフ)
        new("そのまま", st =>
        {
            // An hpfHz of 0 makes BuildParams turn the high-pass filter off rather than clamp it
            // up to 20 Hz.
            st.hpfHz = 0f;
            st.lowGainDb = 0f;
            st.lowFreqHz = 150f;
            st.mid1GainDb = 0f;
            st.mid1FreqHz = 400f;
            st.mid1Q = 1.0f;
            st.mid2GainDb = 0f;
            st.mid2FreqHz = 3000f;
            st.mid2Q = 1.0f;
            st.highGainDb = 0f;
            st.highFreqHz = 6000f;
        }),
        new("ボーカル", st =>
        {
            // 80 Hz sits inside the 20..400 Hz HPF clamp, as do the 90, 100 and 160 Hz values of
            // the other presets.
            st.hpfHz = 80f;
            st.lowGainDb = 0f;
            st.lowFreqHz = 150f;
            // Band gains here and in the presets below stay within the ±12 dB ClampGain range.
            st.mid1GainDb = -2.5f;
            st.mid1FreqHz = 400f;
            st.mid1Q = 1.2f;
            st.mid2GainDb = 3.5f;
            st.mid2FreqHz = 3000f;
            st.mid2Q = 0.9f;
            st.highGainDb = 3.0f;
            st.highFreqHz = 6000f;
        }),
        new("こもり取り", st =>
        {
            st.hpfHz = 100f;
            st.lowGainDb = -2.0f;
            st.lowFreqHz = 150f;
            st.mid1GainDb = -5.0f;
            st.mid1FreqHz = 350f;
            st.mid1Q = 1.5f;
            st.mid2GainDb = 2.0f;
            st.mid2FreqHz = 3500f;
            st.mid2Q = 1.0f;
            st.highGainDb = 2.0f;
            st.highFreqHz = 7000f;
        }),
        new("アコギ", st =>
        {
            st.hpfHz = 90f;
            st.lowGainDb = -1.5f;
            st.lowFreqHz = 200f;
            st.mid1GainDb = -3.0f;
            st.mid1FreqHz = 500f;
            st.mid1Q = 1.4f;
            st.mid2GainDb = 2.0f;
            st.mid2FreqHz = 4000f;
            st.mid2Q = 0.8f;
            st.highGainDb = 3.5f;
            st.highFreqHz = 8000f;
        }),
        new("ローカット強め", st =>
        {
            st.hpfHz = 160f;
            st.lowGainDb = -3.0f;
            st.lowFreqHz = 200f;
            st.mid1GainDb = 0f;
            st.mid1FreqHz = 400f;
            st.mid1Q = 1.0f;
            st.mid2GainDb = 1.5f;
            st.mid2FreqHz = 3000f;
            st.mid2Q = 1.0f;
            st.highGainDb = 1.0f;
            st.highFreqHz = 6000f;
        }),
    ];
}
