namespace PribeZa;

/// <summary>
/// Snapshot of send and receive counters of the song transfer client (telemetry).
/// </summary>
internal readonly record struct SongTransferClientCounters(
    long BytesSentV4,
    long BytesSentV6,
    long DatagramsSentV4,
    long DatagramsSentV6,
    long SendFailures,
    int LastSendError,
    long NoTarget,
    long Undecided,
    long Blackholed,
    long StaleClient,
    long RecvDispatched,
    long RecvDropped,
    long ManagedBytesSent,
    long ManagedDatagramsSent,
    long ManagedDatagramsSentV6,
    long NativeTxMirrorWrites);
