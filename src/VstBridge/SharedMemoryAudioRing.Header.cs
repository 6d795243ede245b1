using System.Threading;

namespace PribeZa.VstBridge;

// The header fields of the shared ring, reached in place in the mapped memory.
public sealed partial class SharedMemoryAudioRing
{
    private unsafe ref ulong WriteFrameRef => ref *(ulong*)(basePointer + WriteFrameOffset);
    private unsafe ref ulong ReadFrameRef => ref *(ulong*)(basePointer + ReadFrameOffset);
    private unsafe ref ulong WriteReserveFrameRef => ref *(ulong*)(basePointer + WriteReserveFrameOffset);

    /// <summary>Frames the writer has published so far.</summary>
    public ulong WriteFrame => Volatile.Read(ref WriteFrameRef);

    /// <summary>Frames the reader has consumed so far.</summary>
    public ulong ReadFrame => Volatile.Read(ref ReadFrameRef);

    public unsafe uint ReaderXruns => Volatile.Read(ref *(uint*)(basePointer + ReaderXrunsOffset));
    public unsafe uint WriterXruns => Volatile.Read(ref *(uint*)(basePointer + WriterXrunsOffset));

    private unsafe void IncrementCounter(int offset) => Interlocked.Increment(ref *(uint*)(basePointer + offset));
}
