/*
 * Decides whether the monitor or the broadcast audio path must restart, by comparing two
 * AudioRestartSettings snapshots field by field. Changed maps each RestartSettingField to one
 * record property. IsMonitorField splits the fields by their enum value. Pending and
 * RestartAfterApply go through every enum value to build the two flags, each in its own way.
 * RestartNotice turns the flag pair into the text shown to the user.
 */
namespace PribeZa;

/// <summary>ストリーム再初期化が必要かどうかを判定する純粋関数。デバイス・チャネル数など
/// オーディオエンジンの再構成が必要な設定キーの一覧をここに集める。</summary>
public sealed record AudioRestartSettings(
    string AudioInputMode,
    bool UseAsio,
    string AsioDevice,
    int SampleRate,
    int PlayChannels,
    int MicChannels,
    int SendMixerChannels,
    int InputChannelOffset,
    int OutputChannelOffset,
    string MonitorWasapiCapture,
    string MonitorWasapiRender,
    int MonitorWasapiBufferMs,
    bool MonitorWasapiExclusive,
    bool WasapiAutoBuffer,
    bool WasapiEnabled,
    string WasapiDevice,
    int WasapiBufferMs,
    int WasapiAppBufferMs,
    string BroadcastBackend,
    string BroadcastAsioDevice);

public static class AudioRestartPolicy {
    /// <summary>
    /// Relies on the enum's numeric order: every value at or below MonitorWasapiExclusive counts as
    /// a monitor field and all others count as broadcast, so where a new member is placed decides
    /// its group.
    /// </summary>
    public static bool IsMonitorField(RestartSettingField field) => field <= RestartSettingField.MonitorWasapiExclusive;

    /// <summary>
    /// An enum value with no arm here returns false and never triggers a restart. String properties
    /// compare by ordinal equality, so a change only in letter case still counts.
    /// </summary>
    public static bool Changed(RestartSettingField field, AudioRestartSettings before, AudioRestartSettings now) => field switch {
        RestartSettingField.AudioInputMode => before.AudioInputMode != now.AudioInputMode,
        RestartSettingField.UseAsio => before.UseAsio != now.UseAsio,
        RestartSettingField.AsioDevice => before.AsioDevice != now.AsioDevice,
        RestartSettingField.SampleRate => before.SampleRate != now.SampleRate,
        RestartSettingField.PlayChannels => before.PlayChannels != now.PlayChannels,
        RestartSettingField.MicChannels => before.MicChannels != now.MicChannels,
        RestartSettingField.SendMixerChannels => before.SendMixerChannels != now.SendMixerChannels,
        RestartSettingField.InputChannelOffset => before.InputChannelOffset != now.InputChannelOffset,
        RestartSettingField.OutputChannelOffset => before.OutputChannelOffset != now.OutputChannelOffset,
        RestartSettingField.MonitorWasapiCapture => before.MonitorWasapiCapture != now.MonitorWasapiCapture,
        RestartSettingField.MonitorWasapiRender => before.MonitorWasapiRender != now.MonitorWasapiRender,
        RestartSettingField.MonitorWasapiBufferMs => before.MonitorWasapiBufferMs != now.MonitorWasapiBufferMs,
        RestartSettingField.MonitorWasapiExclusive => before.MonitorWasapiExclusive != now.MonitorWasapiExclusive,
        RestartSettingField.WasapiAutoBuffer => before.WasapiAutoBuffer != now.WasapiAutoBuffer,
        RestartSettingField.WasapiEnabled => before.WasapiEnabled != now.WasapiEnabled,
        RestartSettingField.WasapiDevice => before.WasapiDevice != now.WasapiDevice,
        RestartSettingField.WasapiBufferMs => before.WasapiBufferMs != now.WasapiBufferMs,
        RestartSettingField.WasapiAppBufferMs => before.WasapiAppBufferMs != now.WasapiAppBufferMs,
        RestartSettingField.BroadcastBackend => before.BroadcastBackend != now.BroadcastBackend,
        RestartSettingField.BroadcastAsioDevice => before.BroadcastAsioDevice != now.BroadcastAsioDevice,
        _ => false,
    };

    /// <summary>スナップショットから変更された RestartSettingField の一覧。</summary>
    public static IReadOnlyList<RestartSettingField> ChangedFields(AudioRestartSettings before, AudioRestartSettings now) {
        var ret = new List<RestartSettingField>();
        // Enum.GetValues returns the values sorted by their underlying value, so the list keeps
        // that order.
        foreach (var f in Enum.GetValues<RestartSettingField>())
            if (Changed(f, before, now)) ret.Add(f);
        return ret;
    }

    /// <summary>UI 入力中の値とスナップショットを突き合わせてモニター/配信の再起動要否を返す。</summary>
    public static (bool Monitor, bool Broadcast) Pending(AudioRestartSettings snapshot, AudioRestartSettings ui, bool rtmpPending) {
        var monitor = false;
        // A pending RTMP change on its own already needs a broadcast restart, so it sets the
        // starting value of the flag.
        var broadcast = rtmpPending;
        foreach (var f in Enum.GetValues<RestartSettingField>()) {
            if (!Changed(f, snapshot, ui)) continue;
            if (IsMonitorField(f)) monitor = true; else broadcast = true;
        }

        return (monitor, broadcast);
    }

    public static (bool Monitor, bool Broadcast) RestartAfterApply(AudioRestartSettings snapshot,
        AudioRestartSettings saved, bool rtmpChanged) {
        var monitor = false;
        var broadcast = rtmpChanged;
        foreach (var f in Enum.GetValues<RestartSettingField>()) {
            // WasapiAutoBuffer is skipped here but still counted in Pending. Toggling it therefore
            // shows a pending notice, yet applying it restarts nothing.
            if (f == RestartSettingField.WasapiAutoBuffer || !Changed(f, snapshot, saved)) continue;
            if (IsMonitorField(f)) monitor = true; else broadcast = true;
        }

        // A monitor restart always brings a broadcast restart with it, so a change that touches
        // only monitor fields returns (true, true).
        broadcast |= monitor;
        return (monitor, broadcast);
    }

    /// <summary>
    /// (true, false) and (true, true) share one message, which matches RestartAfterApply's rule
    /// that a monitor restart also restarts the broadcast output.
    /// </summary>
    public static string RestartNotice(bool monitorPending, bool broadcastPending) => (monitorPending, broadcastPending) switch {
        (false, false) => "",
        (false, true) => "適用時に配信・録音出力を再始動します",
        (true, false) => "適用時にモニター音声と配信・録音出力を再始動します",
        (true, true) => "適用時にモニター音声と配信・録音出力を再始動します",
    };
}
