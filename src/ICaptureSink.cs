namespace PribeZa;

// Where the audio engine's capture hands its packets: the send mixer and the capture counter.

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
