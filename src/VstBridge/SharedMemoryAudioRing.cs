/*
 * Implements a single-producer, single-consumer ring of interleaved float audio frames in a named
 * memory-mapped region, so two processes can exchange audio. Create sizes the region and writes
 * its header, while Open attaches to an existing region; both pass the view to the constructor,
 * which pins a raw pointer and checks the header. Frame positions are free-running 64-bit counters
 * that are reduced modulo capacity only when samples are copied. The writer never waits and may
 * lap the reader. The reader uses the write and reserve counters to skip frames that were
 * overwritten, and it counts these events as xruns instead of returning overwritten samples.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace PribeZa.VstBridge;

/// <summary>
/// Shared-memory SPSC ring for low-latency VST IPC.
///
/// Layout (64-byte header + frames*channels*sizeof(float)):
///   uint32 magic        "SSVR"
///   uint32 version      1
///   uint32 sampleRate
///   uint32 channels
///   uint32 capacityFrames
///   uint32 flags        bit0: writer publishes WriteReserveFrame
///   ulong  writeFrame   producer cache line
///   ulong  readFrame    consumer cache line
///   uint32 readerXruns
///   uint32 writerXruns
///   ulong  writeReserveFrame: first frame the current write range will overwrite
///   ulong  reserved
///   float  samples[capacityFrames * channels]
/// </summary>
public sealed partial class SharedMemoryAudioRing : IDisposable
{
    public enum Direction
    {
        VstToApp = 0,
        AppToVst = 1,
    }

    public const uint Magic = 0x52565353; // 'SSVR'
    public const uint Version = 1;
    public const int HeaderSize = 64;
    public const int BytesPerSample = sizeof(float);

    /// <summary>
    /// When this bit is set in the header flags, the reader also checks the write-reserve counter,
    /// so it can catch an overwrite that is still in progress.
    /// </summary>
    public const uint FlagSpscWriter = 0x00000001;

    /// <summary>
    /// These byte offsets must match the header layout described above, because the other process
    /// reads the same bytes.
    /// </summary>
    private const int MagicOffset = 0;
    private const int VersionOffset = 4;
    private const int SampleRateOffset = 8;
    private const int ChannelsOffset = 12;
    private const int CapacityFramesOffset = 16;
    private const int FlagsOffset = 20;
    private const int WriteFrameOffset = 24;
    private const int ReadFrameOffset = 32;
    private const int ReaderXrunsOffset = 40;
    private const int WriterXrunsOffset = 44;
    private const int WriteReserveFrameOffset = 48;

    private readonly MemoryMappedFile mappedFile;
    private readonly MemoryMappedViewAccessor accessor;
    /// <summary>
    /// This pointer is acquired once in the constructor and released only in Dispose. Both samples
    /// and basePointer stay valid until then.
    /// </summary>
    private readonly unsafe byte* basePointer;
    private readonly unsafe float* samples;
    private readonly bool writerPublishesReserve;
    /// <summary>
    /// Stored as an int so that Dispose can flip it atomically with Interlocked.Exchange.
    /// </summary>
    private int disposed;

    private unsafe SharedMemoryAudioRing(MemoryMappedFile mappedFile, MemoryMappedViewAccessor accessor)
    {
        this.mappedFile = mappedFile;
        this.accessor = accessor;

        byte* p = null;
        // AcquirePointer pins the view. The matching ReleasePointer runs in the catch block below
        // if validation fails, or otherwise in Dispose.
        accessor.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
        try
        {
            basePointer = p + accessor.PointerOffset;
            if (*(uint*)(basePointer + MagicOffset) != Magic)
                throw new InvalidOperationException("Invalid VST audio ring magic.");
            if (*(uint*)(basePointer + VersionOffset) != Version)
                throw new InvalidOperationException("Unsupported VST audio ring version.");

            SampleRate = *(uint*)(basePointer + SampleRateOffset);
            Channels = *(uint*)(basePointer + ChannelsOffset);
            CapacityFrames = *(uint*)(basePointer + CapacityFramesOffset);
            if (Channels == 0 || CapacityFrames == 0)
                throw new InvalidOperationException("Invalid VST audio ring format.");
            // Guards against a header whose channel and capacity values claim more sample memory
            // than was actually mapped. Without this check, the sample pointer could run past the
            // view.
            if (accessor.Capacity < GetByteLength(Channels, CapacityFrames))
                throw new InvalidOperationException("VST audio ring mapping is smaller than its header claims.");
            writerPublishesReserve = (*(uint*)(basePointer + FlagsOffset) & FlagSpscWriter) != 0;
            samples = (float*)(basePointer + HeaderSize);
        }
        catch
        {
            accessor.SafeMemoryMappedViewHandle.ReleasePointer();
            throw;
        }
    }

    public uint SampleRate { get; }
    public uint Channels { get; }
    public uint CapacityFrames { get; }

    private bool IsDisposed => Volatile.Read(ref disposed) != 0;

    /// <summary>
    /// Sum of the reader and writer xrun counters.
    /// </summary>
    public uint Xruns => ReaderXruns + WriterXruns;

    public static string BuildMapName(string sessionId, Direction direction)
    {
        string suffix = direction == Direction.VstToApp ? "VstToApp" : "AppToVst";
        return $"SyncueSongVst.{sessionId}.{suffix}";
    }

    public static SharedMemoryAudioRing Create(string mapName, uint sampleRate, uint channels,
        uint capacityFrames)
    {
        if (sampleRate == 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        if (channels == 0) throw new ArgumentOutOfRangeException(nameof(channels));
        if (capacityFrames == 0) throw new ArgumentOutOfRangeException(nameof(capacityFrames));

        // For example, 2 channels and 1024 frames need 64 + 2*1024*4 = 8256 bytes.
        long byteLength = GetByteLength(channels, capacityFrames);
        MemoryMappedFile file = MemoryMappedFile.CreateOrOpen(mapName, byteLength);
        MemoryMappedViewAccessor view = null!;
        try
        {
            view = file.CreateViewAccessor(0, byteLength, MemoryMappedFileAccess.ReadWrite);
            view.Write(MagicOffset, Magic);
            view.Write(VersionOffset, Version);
            view.Write(SampleRateOffset, sampleRate);
            view.Write(ChannelsOffset, channels);
            view.Write(CapacityFramesOffset, capacityFrames);
            // The writer created here publishes its reserve counter, so readers will rely on
            // WriteReserveFrame.
            view.Write(FlagsOffset, FlagSpscWriter);
            view.Write(ReaderXrunsOffset, 0U);
            view.Write(WriterXrunsOffset, 0U);
            view.Write(WriteReserveFrameOffset, 0UL);
            // Clears the reserved ulong at offset 56, the last 8 bytes of the header.
            view.Write(HeaderSize - sizeof(ulong), 0UL);
            view.Write(ReadFrameOffset, 0UL);
            // The position counters are zeroed last, and the barrier below makes every header
            // store visible before the ring is used.
            view.Write(WriteFrameOffset, 0UL);
            Thread.MemoryBarrier();
            return new SharedMemoryAudioRing(file, view);
        }
        catch
        {
            view?.Dispose();
            file.Dispose();
            throw;
        }
    }

    public static SharedMemoryAudioRing Open(string mapName)
    {
        // ReadWrite is required while both sides may write into this shared-memory ring.
        MemoryMappedFile file = MemoryMappedFile.OpenExisting(mapName,
            MemoryMappedFileRights.ReadWrite);
        MemoryMappedViewAccessor view = null!;
        try
        {
            // A size of 0 maps the whole existing region. The constructor then checks that the
            // region is large enough for its header.
            view = file.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
            return new SharedMemoryAudioRing(file, view);
        }
        catch
        {
            view?.Dispose();
            file.Dispose();
            throw;
        }
    }

    public int WriteInterleaved(float[] source, int sourceOffsetFrames, int frames)
    {
        ArgumentNullException.ThrowIfNull(source);
        ValidateFrameRange(source.Length, sourceOffsetFrames, frames);
        ThrowIfDisposed();

        if (frames == 0)
            return 0;
        // A single call writes at most CapacityFrames frames, and the return value tells the
        // caller how many were taken.
        int framesToCopy = Math.Min(frames, (int)CapacityFrames);

        ulong write = Volatile.Read(ref WriteFrameRef);
        ulong end = write + (ulong)framesToCopy;
        ulong read = Volatile.Read(ref ReadFrameRef);
        // For example, with capacity 8, write 10, read 3 and 5 frames, end is 15. Since 15 - 3 =
        // 12 > 8, the writer laps unread audio and a writer xrun is counted, but the write still
        // proceeds.
        if (end > read && end - read > CapacityFrames)
            IncrementCounter(WriterXrunsOffset);
        // The reserve is published before any sample is overwritten. A reader that copies
        // concurrently then sees it in FirstIntactFrame and drops the torn frames.
        Interlocked.Exchange(ref WriteReserveFrameRef, end);
        CopyIn(source, sourceOffsetFrames, write, framesToCopy);
        // WriteFrame advances only after the copy, so the reader never treats half-written frames
        // as available.
        Volatile.Write(ref WriteFrameRef, end);
        return framesToCopy;
    }

    public int ReadInterleaved(float[] destination, int destinationOffsetFrames, int frames)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ValidateFrameRange(destination.Length, destinationOffsetFrames, frames);
        ThrowIfDisposed();

        if (frames == 0)
            return 0;

        ulong read = BeginRead(out ulong write);
        ulong available = write - read;
        // Available frames come from BeginRead, which has already clamped read so that available
        // never exceeds CapacityFrames.
        int wanted = (int)Math.Min((ulong)frames, available);
        if (wanted <= 0)
        {
            // Even when nothing is read, the read position is stored, because BeginRead may have
            // moved it forward after an overrun.
            Volatile.Write(ref ReadFrameRef, read);
            return 0;
        }

        CopyOut(destination, destinationOffsetFrames, read, wanted);
        ulong end = read + (ulong)wanted;
        // The check happens after the copy: any frame below intactFrom may have been overwritten
        // while it was being copied.
        ulong intactFrom = FirstIntactFrame();
        if (intactFrom > read)
        {
            IncrementCounter(ReaderXrunsOffset);
            ulong overwritten = intactFrom - read;
            // If the overwrite covers the whole copied range, nothing usable is returned, and
            // reading resumes at the first intact frame.
            if (overwritten >= (ulong)wanted)
            {
                Volatile.Write(ref ReadFrameRef, Math.Max(end, intactFrom));
                return 0;
            }
            // For example, with read 10, wanted 6 and intactFrom 13, 3 frames are stale. The last
            // 3 frames move to the start of the caller's range and 3 is returned.
            int compactOffset = (int)overwritten;
            int compactFrames = wanted - compactOffset;
            int floatsPerFrame = (int)Channels;
            Array.Copy(destination,
                (destinationOffsetFrames + compactOffset) * floatsPerFrame,
                destination,
                destinationOffsetFrames * floatsPerFrame,
                compactFrames * floatsPerFrame);
            Volatile.Write(ref ReadFrameRef, end);
            return compactFrames;
        }
        Volatile.Write(ref ReadFrameRef, end);
        return wanted;
    }

    public int DiscardFrames(int frames)
    {
        if (frames < 0) throw new ArgumentOutOfRangeException(nameof(frames));
        ThrowIfDisposed();
        if (frames == 0)
            return 0;
        ulong read = BeginRead(out ulong write);
        ulong available = write - read;
        // Discarding only moves the read position, after the same overrun clamp as reading, and is
        // capped at the frames available.
        int discarded = (int)Math.Min((ulong)frames, available);
        Volatile.Write(ref ReadFrameRef, read + (ulong)discarded);
        return discarded;
    }

    public void Dispose()
    {
        // Only the first call releases the pointer and disposes the view and file, so a repeated
        // Dispose does nothing.
        if (Interlocked.Exchange(ref disposed, 1) != 0)
            return;

        accessor.SafeMemoryMappedViewHandle.ReleasePointer();
        accessor.Dispose();
        mappedFile.Dispose();
    }

    /// <summary>
    /// The producer may exceed capacity and overwrite audio that is still inside the published
    /// range. Once write - read > capacity, only the newest capacity frames are intact.
    /// </summary>
    private ulong BeginRead(out ulong writeFrame)
    {
        // The read position is loaded before the write position, so write can only be at or ahead
        // of the value it is compared with.
        ulong read = Volatile.Read(ref ReadFrameRef);
        writeFrame = Volatile.Read(ref WriteFrameRef);
        if (writeFrame < read)
        {
            // A write position behind the read position leaves no valid data, so the reader jumps
            // back to it and counts an xrun.
            read = writeFrame;
            IncrementCounter(ReaderXrunsOffset);
        }
        else if (writeFrame - read > CapacityFrames)
        {
            // For example, with capacity 8, read 2 and write 15, 13 frames are pending, so read
            // moves to 7 and the oldest 5 frames are skipped.
            read = writeFrame - CapacityFrames;
            IncrementCounter(ReaderXrunsOffset);
        }
        return read;
    }

    private ulong FirstIntactFrame()
    {
        // Read the destination memory after the producer's write-reserve barrier. If the
        // writer reserved past this value while we copied, treat this read as torn/xrun and
        // discard it instead of returning potentially torn samples.
        Thread.MemoryBarrier();
        ulong discardUpTo = Volatile.Read(ref WriteFrameRef);
        if (writerPublishesReserve)
            discardUpTo = Math.Max(discardUpTo, Volatile.Read(ref WriteReserveFrameRef));
        // For example, with reserve 20 and capacity 8, frames from 12 upward are intact. Below
        // capacity the result is 0, because nothing has wrapped yet.
        return discardUpTo > CapacityFrames ? discardUpTo - CapacityFrames : 0;
    }

    private void ThrowIfDisposed()
    {
        if (IsDisposed)
            throw new ObjectDisposedException(nameof(SharedMemoryAudioRing));
    }

    private static long GetByteLength(uint channels, uint capacityFrames)
    {
        // checked makes a size overflow throw instead of wrapping to a small mapping.
        return checked(HeaderSize +
                       (long)channels * capacityFrames * BytesPerSample);
    }

    private void ValidateFrameRange(int sampleCount, int offsetFrames, int frames)
    {
        if (offsetFrames < 0) throw new ArgumentOutOfRangeException(nameof(offsetFrames));
        if (frames < 0) throw new ArgumentOutOfRangeException(nameof(frames));
        // The arithmetic uses long to avoid int overflow. For example, offset 4, 6 frames and 2
        // channels need 20 floats.
        if (((long)offsetFrames + frames) * Channels > sampleCount)
            throw new ArgumentException("Buffer is too small for the requested frame range.");
    }

    private unsafe void CopyIn(float[] source, int sourceOffsetFrames,
        ulong startFrame, int frames)
    {
        int floatsPerFrame = (int)Channels;
        int remaining = frames;
        int sourceFrame = sourceOffsetFrames;
        while (remaining > 0)
        {
            // The copy splits at the end of the buffer. For example, with capacity 8, start 14 and
            // 5 frames, it copies 2 frames at index 6 and then 3 frames at index 0.
            int index = (int)(startFrame % CapacityFrames);
            int chunk = Math.Min(remaining, (int)CapacityFrames - index);
            int floatCount = chunk * floatsPerFrame;
            source.AsSpan(sourceFrame * floatsPerFrame, floatCount)
                .CopyTo(new Span<float>(samples + (long)index * floatsPerFrame, floatCount));
            sourceFrame += chunk;
            startFrame += (ulong)chunk;
            remaining -= chunk;
        }
    }

    private unsafe void CopyOut(float[] destination, int destinationOffsetFrames,
        ulong startFrame, int frames)
    {
        int floatsPerFrame = (int)Channels;
        int remaining = frames;
        int destinationFrame = destinationOffsetFrames;
        while (remaining > 0)
        {
            // The same wrap split as CopyIn, here copying from the ring into the caller's array.
            int index = (int)(startFrame % CapacityFrames);
            int chunk = Math.Min(remaining, (int)CapacityFrames - index);
            int floatCount = chunk * floatsPerFrame;
            new ReadOnlySpan<float>(samples + (long)index * floatsPerFrame, floatCount)
                .CopyTo(destination.AsSpan(destinationFrame * floatsPerFrame, floatCount));
            destinationFrame += chunk;
            startFrame += (ulong)chunk;
            remaining -= chunk;
        }
    }
}
