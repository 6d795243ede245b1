namespace PribeZa;

using MessagePack;

/// <summary>
/// The sender's reply to a follow request, echoing its request id and kind.
/// </summary>
[MessagePackObject]
public sealed class BgmFollowReplyMessage
{
    public const byte CurrentVersion = 1;

    [Key(0)] public byte Version { get; set; } = CurrentVersion;
    [Key(1)] public uint RequestId { get; set; }
    [Key(2)] public byte RequestKind { get; set; }
    [Key(3)] public byte Result { get; set; }
    [Key(4)] public byte Reason { get; set; }
    /// <summary>
    /// Not read by the requester shown here.
    /// </summary>
    [Key(5)] public int GrantMs { get; set; }
    [Key(6)] public uint Rev { get; set; }
}
