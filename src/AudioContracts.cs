/*
 * Declares the engine's contracts: two host interfaces that a monitor native-return loop and a
 * monitor recovery loop call back into for cancellation, safety checks, attempts, progress,
 * sleeping and elapsed time, and a disposable cipher that opens disposable streams applying XOR in
 * place at a byte position.
 */
namespace PribeZa;

// Audio engine contracts.

internal interface IBgmWorkerWrap {
    bool TryWrap();
}

public interface IMonitorNativeReturnHost {
    bool IsCancelled { get; }
    bool IsSafeMoment(out string reason);
    bool CanTryNative(out string reason);
    MonitorNativeReturnAttempt TryReturn(out string error);
    void OnWaiting(MonitorNativeReturnProgress progress);
    void Sleep(int ms);
    long ElapsedMs { get; }
}

public interface IMonitorRecoveryHost {
    bool IsCancelled { get; }
    bool CanTryNative(out string reason);
    bool TryNative(out string error);
    bool TryManaged(out string error);
    void OnRetrying(MonitorRecoveryProgress progress);
    void Sleep(int ms);
    long ElapsedMs { get; }
}

internal interface IPcmTempCipher : IDisposable {
    IPcmTempXor Open();
}

internal interface IPcmTempXor : IDisposable {
    void Xor(long pos, Span<byte> data);
}
