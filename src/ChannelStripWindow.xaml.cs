using Microsoft.UI.Xaml;

namespace PribeZa;

public sealed partial class ChannelStripWindow : Window
{
    /// <summary>操作対象。Peer は相手ごとの PeerChannelStrip を編集する。</summary>
    public enum StripTarget { Peer, Self, SelfMonitor, MonitorMaster, BroadcastMaster, SendMaster, SelfBroadcastForMonitor, MutedMaster }

    /// <summary>メーター更新1回ぶんの読み取り値。</summary>
    private struct StripMeterView
    {
        /// <summary>
        /// Gain reduction and detector values are in dB; the gate flag is kept apart from its level
        /// reading.
        /// </summary>
        public float CompGrDb;
        public float CompDetectorDb;
        public float GateLevelDb;
        public float DeEsserGrDb;
        public float LimiterGrDb;
        public float LimiterInputDb;
        public bool GateOpen;
    }
}
