namespace PribeZa;

/// <summary>
/// One judgement of the receive-gap watch over its window: whether the bar shows, the overall
/// gap rate, the worst peer and its rate, and whether that peer alone raised it.
/// </summary>
public readonly record struct ReceiveGapVerdict(
    bool Show, double Rate, string WorstPeerName, double WorstPeerRate, bool ByWorstPeer);
