namespace PribeZa;

// The audio backend contract and its start context (ICaptureSink, AudioMixer).

/// <summary>
/// Start takes its settings in one context object. IsRunning and Status can be read separately from
/// Start and Stop.
/// </summary>
public interface IAudioBackend
{
    AudioBackendKind Kind { get; }

    void Start(AudioBackendStartContext ctx);

    void Stop();

    bool IsRunning { get; }

    BackendStatus Status { get; }
}
