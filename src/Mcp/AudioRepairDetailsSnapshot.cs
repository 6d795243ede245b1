/*
 * Immutable records carry audio repair metrics for the monitor and broadcast roles, from raw
 * per-role values to since-reset and lifetime views gathered into one snapshot.
 */
namespace PribeZa.Mcp;

public sealed record AudioRepairRawDetails(ulong Generation, ulong ConnectionEpoch,
    uint SampleRate, uint ActivePeers,
    AudioRepairMetrics Monitor, AudioRepairMetrics Broadcast);

public sealed record AudioRepairRoleDetails(bool Available, string Status,
    AudioRepairMetrics SinceReset, AudioRepairMetrics Lifetime);

public sealed record AudioRepairDetailsSnapshot(
    AudioRepairCountsSnapshot Counts,
    bool DetailsAvailable,
    ulong Generation, ulong ConnectionEpoch,
    uint SampleRate, uint ActivePeers,
    AudioRepairRoleDetails Monitor,
    AudioRepairRoleDetails Broadcast)
{
    /// <summary>
    /// Defaults to true unless an object initializer sets it false.
    /// </summary>
    public bool DetailsFresh { get; init; } = true;

    /// <summary>
    /// Always false, matching the note below that no reference audio is compared.
    /// </summary>
    public bool AudibleSuccessKnown => false;

    public string ScopeNote =>
        "補完・不足は予測や接続処理を実行できたかの判定です。"
        + "基準原音との比較がないため、聴覚上の成功や元の音への一致は判定できません。"
        + "継続中の欠落は現在値、最大値は音声起動後の値です。"
        + "その他は表示リセット後の増分です。";
}
