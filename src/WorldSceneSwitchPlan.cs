/*
 * MessagePack record describing a planned switch to a world scene: which request asked for it, the
 * target world and revision, the visual transition with its duration and start time, and an
 * activation proof string. The integer keys 0 to 6 fix the serialized layout, so renumbering them
 * stops previously serialized data from reading back correctly.
 */
using MessagePack;

namespace PribeZa;

/// <summary>シーン切替計画</summary>
[MessagePackObject]
sealed class WorldSceneSwitchPlan
{
    /// <summary>依頼ID</summary>
    [Key(0)]
    public string RequestId { get; set; } = "";

    /// <summary>場面ID</summary>
    [Key(1)]
    public string TargetWorldId { get; set; } = "";

    /// <summary>対象の版</summary>
    [Key(2)]
    public long TargetRevision { get; set; }

    /// <summary>進行表示</summary>
    [Key(3)]
    public WorldVisualTransition Transition { get; set; }

    /// <summary>進行時間</summary>
    [Key(4)]
    public int DurationMilliseconds { get; set; }

    /// <summary>開始時刻</summary>
    [Key(5)]
    public long StartUnixMilliseconds { get; set; }

    /// <summary>検証値</summary>
    [Key(6)]
    public string ActivationProof { get; set; } = "";

    /// <summary>
    /// Member-wise duplicate; the strings are shared rather than cloned, which needs no deep copy
    /// because .NET strings are immutable.
    /// </summary>
    public WorldSceneSwitchPlan Copy()
    {
        return new WorldSceneSwitchPlan
        {
            RequestId = RequestId,
            TargetWorldId = TargetWorldId,
            TargetRevision = TargetRevision,
            Transition = Transition,
            DurationMilliseconds = DurationMilliseconds,
            StartUnixMilliseconds = StartUnixMilliseconds,
            ActivationProof = ActivationProof
        };
    }

}
