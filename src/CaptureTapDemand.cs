/*
 * Works out which features currently use the microphone capture tap. Refresh turns recorder,
 * measurement, test, echo, stem, broadcast and send state into a bit mask. Describe and
 * DescribeImpact turn any mask into user-facing text from the Reasons table. Readers see the
 * cached mask through ActiveMask or LosslessConsumerActive, and it changes only when Refresh runs.
 */
namespace PribeZa;

/// <summary>
/// マイクのキャプチャタップを必要とする消費者（録音・計測・送信など）を判定し、
/// その一覧と影響の説明文を返す。
/// </summary>
public static class CaptureTapDemand
{
    /// <summary>
    /// The field is volatile so that a mask written by Refresh on one thread is seen by readers on
    /// other threads.
    /// </summary>
    private static volatile int activeMask;
    /// <summary>
    /// Set to 1 on the first failure and never reset, so only the first Refresh exception is ever
    /// logged.
    /// </summary>
    private static int refreshFailedLogged;

    public static int ActiveMask => activeMask;

    public static bool LosslessConsumerActive => activeMask != 0;

    /// <summary>現在の消費者を判定し直す。</summary>
    public static void Refresh()
    {
        try
        {
            // If an exception is thrown, the previous mask is kept.
            activeMask = (int)Evaluate();
        }
        catch (Exception ex)
        {
            if (Interlocked.Exchange(ref refreshFailedLogged, 1) == 0)
                AppLog.Warn("CaptureTapDemand", "キャプチャタップの消費者の判定で例外", ex);
        }
    }

    private static Consumer Evaluate()
    {
        var consumers = Consumer.None;
        var asio = AsioManager.InstanceOrNull;
        // With no ASIO manager, or no active native monitor, no consumer is reported, whatever
        // else is running.
        if (asio == null || !asio.IsNativeMonitorActive) return consumers;

        if (MultiTrackRecorder.Instance.IsRecording)
            consumers |= Consumer.MultiTrackRecording;

        var recorder = PlaybackRecorder.Instance;
        // Only the non-native recording path counts.
        if (recorder.IsRecording && !recorder.IsNativeRecording)
            consumers |= Consumer.ManagedRecording;

        if (MicLatencyMeasurement.IsActive)
            consumers |= Consumer.MicLatencyMeasurement;

        var syncState = SyncTestController.Instance.CurrentState;
        // The sync test counts only in these four states, and any other state leaves its bit
        // clear.
        if (syncState == SyncTestController.State.ArmedListening
            || syncState == SyncTestController.State.Running
            || syncState == SyncTestController.State.Tailing
            || syncState == SyncTestController.State.Analyzing)
            consumers |= Consumer.SyncTest;

        if (EchoReturn.IsActive)
            consumers |= Consumer.EchoReturn;

        if (MicAutoSetupCapture.IsActive)
            consumers |= Consumer.MicAutoSetup;

        var mixer = SessionManager.Instance.PlaybackAudioMixer;
        // Counts only when a mixer is present, the stem tap is enabled on it and the tap instance
        // is active.
        if (mixer != null && mixer.VstStemTapEnabled && VstBridge.VstStemTap.Instance.IsActive)
            consumers |= Consumer.VstStemTap;

        var engine = AudioEngine.Instance;
        if (engine.IsBroadcastRunning && !engine.UsingNativeBroadcastMixer)
            consumers |= Consumer.ManagedBroadcast;

        var setting = AppSetting.Instance;
        // Counts when native send is off and voice sending is on in the settings. A null setting
        // leaves the bit clear.
        if (!asio.IsNativeSendActive && setting != null && setting.sessionSetting.isSendVoice)
            consumers |= Consumer.ManagedSend;

        return consumers;
    }

    /// <summary>mask に含まれる消費者の名前を「・」区切りで返す。</summary>
    public static string Describe(int mask)
    {
        if (mask == 0) return "";
        var labels = new List<string>(4);
        // Walks Reasons in table order and skips repeated labels. Both recording flags share one
        // label, so mask 11 (bits 0, 1 and 3) gives two labels: recording, then sync test.
        foreach (var (flag, label, _) in Reasons)
        {
            if ((mask & (int)flag) != 0 && !labels.Contains(label))
                labels.Add(label);
        }
        return string.Join("・", labels);
    }

    /// <summary>mask に含まれる消費者への影響を「。」区切りで返す。</summary>
    public static string DescribeImpact(int mask)
    {
        if (mask == 0) return "";
        var impacts = new List<string>(4);
        foreach (var (flag, _, impact) in Reasons)
        {
            // Does the same walk for impacts. The separator goes only between items, so the last
            // sentence has no closing full stop.
            if ((mask & (int)flag) != 0 && !impacts.Contains(impact))
                impacts.Add(impact);
        }
        return string.Join("。", impacts);
    }

    /// <summary>
    /// There is one row for each non-None Consumer flag, and bits not listed here are ignored by
    /// both Describe methods.
    /// </summary>
    private static readonly (Consumer Flag, string Label, string Impact)[] Reasons =
    {
        (Consumer.MultiTrackRecording, "録音", "録音のマイクトラックが欠けている可能性があります"),
        (Consumer.ManagedRecording, "録音", "録音のマイクトラックが欠けている可能性があります"),
        (Consumer.MicLatencyMeasurement, "マイク遅延の計測", "マイク遅延の計測値がずれている可能性があります"),
        (Consumer.SyncTest, "同期テスト", "同期テストの結果が乱れている可能性があります"),
        (Consumer.EchoReturn, "エコー返し", "エコー返しで相手へ返す音が欠けている可能性があります"),
        (Consumer.VstStemTap, "DAW へのステム送出", "DAW へ送る自分のトラックが欠けている可能性があります"),
        (Consumer.ManagedBroadcast, "C# 経路の配信", "配信の自分の声が途切れている可能性があります"),
        (Consumer.ManagedSend, "C# 経路の送信", "相手に届く自分の声が途切れている可能性があります"),
        (Consumer.MicAutoSetup, "マイクのおまかせ調整", "おまかせ調整で録った声が欠けている可能性があります"),
    };

    /// <summary>キャプチャタップの消費者。</summary>
    [Flags]
    public enum Consumer
    {
        /// <summary>
        /// Each consumer is a single bit from 1&lt;&lt;0 to 1&lt;&lt;8, so any combination fits in
        /// the int mask.
        /// </summary>
        None = 0,

        /// <summary>多トラック録音のマイクトラック</summary>
        MultiTrackRecording = 1 << 0,

        /// <summary>C# 経路の録音のマイクトラック</summary>
        ManagedRecording = 1 << 1,

        /// <summary>マイク遅延の計測</summary>
        MicLatencyMeasurement = 1 << 2,

        /// <summary>同期テスト</summary>
        SyncTest = 1 << 3,

        /// <summary>エコー返し</summary>
        EchoReturn = 1 << 4,

        /// <summary>DAW へのステム送出</summary>
        VstStemTap = 1 << 5,

        /// <summary>C# 経路の配信</summary>
        ManagedBroadcast = 1 << 6,

        /// <summary>C# 経路の送信</summary>
        ManagedSend = 1 << 7,

        /// <summary>マイクのおまかせ調整</summary>
        MicAutoSetup = 1 << 8,
    }
}
