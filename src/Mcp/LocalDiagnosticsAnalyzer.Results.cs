/*
 * Holds the text and checks for receive-warning thresholds, a per-peer record of receive rates,
 * and the result objects of a local diagnosis. ReceiveTolerance passes its own limits to
 * ReceiveWarnThresholds to test loss and late rates and to build a warning sentence.
 * LocalDiagnosisResult gathers findings, warning observations and optional snapshot, history and
 * VST test parts. The VST test result holds one entry per session and one Tx/Rx quality pair per
 * member.
 */
namespace PribeZa.Mcp;
public static partial class LocalDiagnosticsAnalyzer
{
    /// <summary>
    /// 受信欠け・遅延を警告するしきい値（毎秒の回数と比）。
    /// </summary>
    internal readonly partial record struct ReceiveTolerance : IEquatable<ReceiveTolerance>
    {
        /// <summary>欠けが LossPerSec/LossPercent のしきい値をこえるか。</summary>
        public bool LossExceeded(double perSec, double fraction)
            => ReceiveWarnThresholds.Exceeds(perSec, fraction, LossPerSec, LossPercent);

        /// <summary>遅延が LatePerSec/LatePercent のしきい値をこえるか。</summary>
        public bool LateExceeded(double perSec, double fraction)
            => ReceiveWarnThresholds.Exceeds(perSec, fraction, LatePerSec, LatePercent);

        /// <summary>遅延が LatePerSecConfigured/LatePercent のしきい値をこえるか。</summary>
        public bool LateExceededConfigured(double perSec, double fraction)
            => ReceiveWarnThresholds.Exceeds(perSec, fraction, LatePerSecConfigured, LatePercent);

        /// <summary>欠け・遅延の警告しきい値を説明する文。</summary>
        public string Describe()
        {
            // The late part uses LatePerSec, not LatePerSecConfigured, so the sentence shows the
            // count that actually applies.
            var late = DescribeLimits("遅延", ReceiveWarnThresholds.Describe(LatePerSec, LatePercent));
            // The note is added only when the applied count is above the configured one. For
            // example, 5 against 3 adds it, and 3 against 3 does not.
            if (LatePerSec > LatePerSecConfigured) late += " (回数は自動最適化が許す回数)";
            // The loss part is built the same way and comes first. The settings hint is always
            // appended, even when both parts say no warning.
            return $"警告の目安: {DescribeLimits("欠け", ReceiveWarnThresholds.Describe(LossPerSec, LossPercent))}、{late} (「設定」→「通信バッファ・音質」→「警告しきい値」で変えられます)";
        }

        /// <summary>label としきい値の文言（limits）を並べる。limits が「警告しない」ならそのまま添える。</summary>
        internal static string DescribeLimits(string label, string limits)
            => limits == "警告しない" ? $"{label}は警告しない" : $"{label}は {limits} を超えたら";
    }

    /// <summary>
    /// Keeps raw packet counts over Seconds together with the advice amounts. The Recent amounts
    /// are nullable, so a peer may carry only the whole-interval values.
    /// </summary>
    internal sealed record PeerReceiveRates(
        long Expected, long Received, long NotArrivedPackets, long LatePackets, double Seconds,
        ReceiveLossAdvice.Amount NotArrived, ReceiveLossAdvice.Amount Late,
        ReceiveLossAdvice.Amount? RecentNotArrived, ReceiveLossAdvice.Amount? RecentLate,
        bool LossFlagged);
}

public sealed class LocalDiagnosisResult
{
    /// <summary>
    /// Defaults to a fixed schema tag, so a result carries it unless a caller overwrites it.
    /// </summary>
    public string SchemaVersion { get; set; } = "local-diagnosis-v1";
    public DateTime CapturedAt { get; set; }
    public long CapturedAtUnixMs { get; set; }
    /// <summary>
    /// Status and Summary start empty rather than null.
    /// </summary>
    public string Status { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<LinkDiagnosisFinding> Findings { get; set; } = new();
    public List<ReceiveWarnObservation> ReceiveWarnObservations { get; set; } = new();
    /// <summary>
    /// Snapshot, History and VstTest are nullable, so a result can be built without any of them.
    /// </summary>
    public DiagnosticsSnapshot? Snapshot { get; set; }
    public DiagnosticsHistoryResult? History { get; set; }
    public VstDiagnosticsTestResult? VstTest { get; set; }
}

public sealed class VstDiagnosticsTestResult
{
    public double DurationSec { get; set; }
    public int SendDropDelta { get; set; }
    public int RecvDropDelta { get; set; }
    public int RecvUnknownPeerDropDelta { get; set; }
    public int RecvServerBinaryDropDelta { get; set; }
    public List<VstDiagnosticsSessionTest> Sessions { get; set; } = new();
    public List<VstDiagnosticsMemberQuality> MemberQualities { get; set; } = new();
}

public sealed class VstDiagnosticsSessionTest
{
    public string SessionId { get; set; } = "";
    public string TrackName { get; set; } = "";
    public bool IsConnected { get; set; }
    public bool IsMixTrack { get; set; }
    public bool IsPrimaryAudioSession { get; set; }
    public float InputPeak { get; set; }
    public int LastReadFrames { get; set; }
    public ulong TotalReadFramesDelta { get; set; }
    public ulong TotalSentFramesDelta { get; set; }
    public ulong TotalSentPacketsDelta { get; set; }
    public ulong TotalReturnFramesDelta { get; set; }
    public ulong VstToAppWriteFrameDelta { get; set; }
    public ulong VstToAppReadFrameDelta { get; set; }
    public ulong VstToAppXrunDelta { get; set; }
    public ulong AppToVstWriteFrameDelta { get; set; }
    public ulong AppToVstReadFrameDelta { get; set; }
    public ulong AppToVstXrunDelta { get; set; }
}

public sealed class VstDiagnosticsMemberQuality
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Tx and Rx start as new objects, so a member entry is never missing either side by default.
    /// </summary>
    public QualityDiagnostics Tx { get; set; } = new();
    public QualityDiagnostics Rx { get; set; } = new();
}
