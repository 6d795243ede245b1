namespace PribeZa;

/// <summary>
/// The echo return's channel choice: which side of the swapped echo carries the return
/// (the sync monitor's combo: index 0 = Right, 1 = Left).
/// </summary>
public static class EchoChannelSwap
{
    public enum Target { Right, Left }
}
