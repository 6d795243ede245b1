namespace PribeZa;

// Moved out of Contracts.cs with the other audio engine contracts (AudioContracts.cs).

public interface ICaptureSink {
    AudioMixer SendMixer { get; }
    /// <summary>
    /// Capture counters are ushort, so they can only hold 0 to 65535.
    /// </summary>
    ushort NextCaptureCounter();
    ushort CurrentCaptureCounter { get; }
    void AdoptCaptureCounter(ushort counter);
    void DispatchCaptured(AudioPacket packet);
}
