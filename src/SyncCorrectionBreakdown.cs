namespace PribeZa;

/// <summary>
/// SYNC 込み遅延の内訳（ツールチップ表示用。文字列化は <see cref="SyncCorrectionToolTipText"/>）。
/// <see cref="TargetSamples"/> が内訳の合計＝遅らせる量。
/// 通常は <see cref="ForSelf"/> / <see cref="ForPeer"/> で作る。
/// </summary>
public readonly record struct SyncCorrectionBreakdown(
    bool IsSelf,
    int MicOffsetSamples,
    int VoiceChangerSamples,
    int AlignSamples,
    int ManualSamples,
    int CommonSamples)
{
    /// <summary>true＝自分の送出音側。</summary>
    public bool IsSelf { get; init; } = IsSelf;

    /// <summary>マイク補正（相手側のみ合計に入る）。</summary>
    public int MicOffsetSamples { get; init; } = MicOffsetSamples;

    /// <summary>ボイスチェンジャー分の遅れ（相手側のみ合計に入る）。</summary>
    public int VoiceChangerSamples { get; init; } = VoiceChangerSamples;

    /// <summary>音の到着をそろえる分（自動計測）。
    /// <see cref="SyncCorrectionBreakdown.HasBasis"/> 時は内訳に出ず、「そろえる先」にまとめて表示する。</summary>
    public int AlignSamples { get; init; } = AlignSamples;

    /// <summary>手動補正（相手側のみ合計に入る）。</summary>
    public int ManualSamples { get; init; } = ManualSamples;

    /// <summary>全員共通で差し引く分（合計から引く）。</summary>
    public int CommonSamples { get; init; } = CommonSamples;

    /// <summary>どの基準に合わせているか（既定は <see cref="SyncReferenceKind.None"/>）。</summary>
    public SyncReferenceKind ReferenceKind { get; init; } = SyncReferenceKind.None;

    /// <summary>基準の相手の表示名（<see cref="SyncReferenceKind.Peer"/> 時、または計測中の時＝<see cref="ReferenceWaiting"/>）。</summary>
    public string? ReferenceName { get; init; }

    /// <summary>基準の候補は居るが、実測値がまだ無い（「計測中」表示に使う）。</summary>
    public bool ReferenceWaiting { get; init; }

    /// <summary>この人自身が基準。</summary>
    public bool IsReferenceMember { get; init; }

    /// <summary>「そろえる先」の内訳（<see cref="WithBasis"/>）が入っている。</summary>
    public bool HasBasis { get; init; }

    /// <summary>そろえる先（最も遅い到着＋そのマイク補正）。表示時は <see cref="OriginShiftSamples"/> を差し引く。</summary>
    public int AlignToSamples { get; init; }

    /// <summary>この人の声の内訳に出すマイク補正分。</summary>
    public int ArrivalMicSamples { get; init; }

    /// <summary>「そろえる先」が自分の声。</summary>
    public bool SlowestIsSelf { get; init; }

    /// <summary>「そろえる先」がこの人自身の声。</summary>
    public bool SlowestIsThis { get; init; }

    /// <summary>「そろえる先」の相手の名前（自分なら null）。</summary>
    public string? SlowestName { get; init; }

    /// <summary>「そろえる先」のマイク補正分。</summary>
    public int SlowestMicSamples { get; init; }

    /// <summary>退避分（<see cref="AlignToSamples"/> から差し引いて表示する）。</summary>
    public int OriginShiftSamples { get; init; }

    /// <summary>「そろえる先」の内訳を載せたコピーを返す（<paramref name="slowestName"/> が null＝自分の声が先）。</summary>
    public SyncCorrectionBreakdown WithBasis(
        int alignToSamples,
        int arrivalMicSamples,
        string? slowestName,
        int slowestMicSamples,
        string? memberName,
        int originShiftSamples = 0)
        => this with
        {
            HasBasis = true,
            OriginShiftSamples = originShiftSamples,
            AlignToSamples = alignToSamples,
            ArrivalMicSamples = arrivalMicSamples,
            SlowestIsSelf = slowestName == null,
            SlowestIsThis = IsSelf
                ? slowestName == null
                : slowestName != null && string.Equals(slowestName, memberName, System.StringComparison.Ordinal),
            SlowestName = slowestName,
            SlowestMicSamples = slowestMicSamples,
        };

    /// <summary>基本値（自分＝Align、相手＝MicOffset＋Align）。</summary>
    public int CoreSamples
        => IsSelf
            ? AlignSamples
            : MicOffsetSamples + AlignSamples;

    /// <summary>内訳の合計＝遅らせる量
    /// （自分＝Align − Common、相手＝MicOffset＋VC＋Align＋Manual − Common）。</summary>
    public int TargetSamples
        => IsSelf
            ? AlignSamples - CommonSamples
            : MicOffsetSamples + VoiceChangerSamples + AlignSamples + ManualSamples - CommonSamples;

    /// <summary>自分の音向けの内訳。</summary>
    public static SyncCorrectionBreakdown ForSelf(
        int syncDelaySamples,
        int micOffsetSamples,
        int commonSamples)
        => new(IsSelf: true, micOffsetSamples, 0, syncDelaySamples, 0, commonSamples);

    /// <summary>相手の音向けの内訳（Align は <paramref name="peerExtraSamples"/> から手動分を除いた値）。</summary>
    public static SyncCorrectionBreakdown ForPeer(
        int micOffsetSamples,
        int voiceChangerSamples,
        int peerExtraSamples,
        int manualSamples,
        int commonSamples)
        => new(IsSelf: false, micOffsetSamples, voiceChangerSamples, peerExtraSamples - manualSamples, manualSamples, commonSamples);
}
