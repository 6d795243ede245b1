/*
 * Records every mixer source into its own 16-bit WAV file, keeping all files frame-aligned. A
 * producer calls BeginTick, WriteTrack once per source and EndTick for each mixer tick; each call
 * enqueues a command in a fixed ring, and track samples are copied into a native payload slot with
 * the same index. A background writer thread drains the ring, creates files on first sight of a
 * stream name, and pads every track with silence for ticks it missed, ticks that were dropped and
 * time before it appeared. Dry microphone PCM is staged in a separate sample ring and flushed as
 * its own track at EndTick. Stop blocks new calls, waits for in-flight producers, then lets the
 * writer drain and close the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using PribeZa.NativeBridge;
using NAudio.Wave;

namespace PribeZa
{
    /// <summary>
    /// Records one PCM WAV file per source.
    /// Batch length follows the mixer tick. The writer thread owns the files.
    /// </summary>
    public class MultiTrackRecorder
    {
        private static MultiTrackRecorder? instance;
        /// <summary>
        /// Created on first access; the constructor is private, so this property is how callers
        /// reach the recorder.
        /// </summary>
        public static MultiTrackRecorder Instance => instance ??= new MultiTrackRecorder();

        /// <summary>
        /// Per-stream file state, touched only by the writer thread; ChannelsPerSample is fixed
        /// when the file is created.
        /// </summary>
        private sealed class Track
        {
            public WaveFileWriter Writer = null!;
            public int ChannelsPerSample;
            public string FilePath = "";
        }

        /// <summary>
        /// Shared all-zero source for silence, written in chunks of at most 4096 shorts.
        /// </summary>
        private static readonly short[] ZeroBuffer = new short[4096];
        /// <summary>
        /// Number of command slots in the ring and also of payload slots in the native buffer; slot
        /// i of each belongs together.
        /// </summary>
        private const int CommandCapacity = 1024;
        /// <summary>
        /// Frames one payload slot holds; with 2 mixer channels a slot is 4096 × 2 × 2 = 16384
        /// bytes, and the whole buffer 1024 times that.
        /// </summary>
        private const int MaxFramesPerWrite = 4096;

        private enum CommandKind : byte { BeginTick, Track, EndTick }

        private struct WriteCommand
        {
            public CommandKind Kind;
            public string? StreamName;
            public int SampleCount;
            public int Channels;
            public int RequestSamples;
            public long TickStartFrame;
        }

        private readonly object stateLock = new object();
        private readonly AutoResetEvent dataAvailable = new AutoResetEvent(false);
        private readonly Dictionary<string, Track> tracks = new Dictionary<string, Track>();
        private readonly HashSet<string> writtenThisTick = new HashSet<string>();
        private const string SideTrackName = "local_dry";
        private IntPtr payloadBuffer;
        private int payloadSlotBytes;
        private Thread? writerThread;
        private long commandWritePosition;
        private long commandReadPosition;
        private long producedFrames;
        private long totalSamplesWritten;
        /// <summary>
        /// Cleared by Stop and by a failing writer thread; every producer call checks it both
        /// before and after registering in activeProducers.
        /// </summary>
        private volatile bool acceptingWrites;
        private volatile bool stopRequested;
        /// <summary>
        /// Set by BeginTick and cleared by EndTick; WriteTrack and EndTick do nothing for a tick
        /// BeginTick dropped, so a dropped tick enqueues no commands.
        /// </summary>
        private bool currentTickAccepted;
        /// <summary>
        /// Count of producer calls currently inside their critical section; Stop waits for it to
        /// reach zero before the writer drains.
        /// </summary>
        private int activeProducers;
        /// <summary>
        /// Ticks rejected for lack of ring space; their frames still advance producedFrames and are
        /// later filled with silence.
        /// </summary>
        private long droppedTicks;
        private WriteCommand[] commands = Array.Empty<WriteCommand>();
        private short[] writerScratch = Array.Empty<short>();
        private readonly HashSet<string> usedTrackFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string? sessionFolder;
        private int sampleRate;
        private int mixerChannels;

        private int sideChannels;
        private long sideWritePosition;
        private long sideDroppedShorts;
        private long sideReadPosition;
        private volatile bool sideActive;
        private short[] sideRing = Array.Empty<short>();
        private short[] sideScratch = Array.Empty<short>();
        public long SideDroppedShorts => Interlocked.Read(ref sideDroppedShorts);
        public bool IsRecording => acceptingWrites;
        public long DroppedTicks => Interlocked.Read(ref droppedTicks);
        public string? SessionFolder => sessionFolder;

        private MultiTrackRecorder()
        {
        }

        public bool Start(string sessionFolder, int sampleRate, int mixerChannels)
        {
            lock (stateLock)
            {
                // A second Start while recording or while a writer thread exists is refused.
                if (acceptingWrites || writerThread != null) { return false; }

                try
                {
                    if (!Directory.Exists(sessionFolder)) { Directory.CreateDirectory(sessionFolder); }
                    this.sessionFolder = sessionFolder;
                    this.sampleRate = sampleRate;
                    this.mixerChannels = Math.Max(1, mixerChannels);
                    // Slot size in bytes assumes at most MaxFramesPerWrite frames of mixerChannels
                    // shorts each, matching writerScratch's length below.
                    payloadSlotBytes = MaxFramesPerWrite * this.mixerChannels * sizeof(short);
                    // The checked product throws on overflow, which the catch below turns into a
                    // false return.
                    payloadBuffer = Marshal.AllocHGlobal(checked(payloadSlotBytes * CommandCapacity));
                    commands = new WriteCommand[CommandCapacity];
                    writerScratch = new short[MaxFramesPerWrite * this.mixerChannels];
                    // The dry-mic ring must be a power of two so positions can be masked; at 48000
                    // Hz the size is max(4096, 96000) rounded up to 131072 shorts.
                    sideRing = new short[NextPowerOfTwo(Math.Max(MaxFramesPerWrite, sampleRate * 2))];
                    sideScratch = new short[8192];
                    sideChannels = 0;
                    sideWritePosition = 0;
                    sideDroppedShorts = 0;
                    sideReadPosition = 0;
                    sideActive = false;
                    tracks.Clear();
                    usedTrackFileNames.Clear();
                    writtenThisTick.Clear();
                    commandWritePosition = 0;
                    commandReadPosition = 0;
                    producedFrames = 0;
                    totalSamplesWritten = 0;
                    currentTickAccepted = false;
                    Interlocked.Exchange(ref droppedTicks, 0);
                    stopRequested = false;
                    // Writes are enabled before the writer thread starts; the writer only reads
                    // commands that have been published.
                    acceptingWrites = true;
                    writerThread = new Thread(WriterLoop)
                    {
                        IsBackground = true,
                        Name = "MultiTrackRecorder Writer",
                        Priority = ThreadPriority.BelowNormal
                    };
                    writerThread.Start();
                    return true;
                }
                catch (Exception)
                {
                    // Releases the native buffer so a failed Start leaves nothing allocated and a
                    // later Start can try again.
                    acceptingWrites = false;
                    if (payloadBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(payloadBuffer);
                        payloadBuffer = IntPtr.Zero;
                    }

                    this.sessionFolder = null;
                    return false;
                }
            }
        }

        public void Stop()
        {
            lock (stateLock)
            {
                if (writerThread == null) { return; }
                // Order matters: new calls are refused first, then in-flight calls finish, and
                // only then is the writer told to stop, so no command is enqueued after the writer
                // has drained the ring.
                acceptingWrites = false;
                SpinWait stabilization = new SpinWait();
                while (Volatile.Read(ref activeProducers) != 0) { stabilization.SpinOnce(); }
                stopRequested = true;
                // Wakes the writer at once instead of waiting out its 5 ms poll.
                dataAvailable.Set();
            writerThread.Join();
                writerThread = null;
                // Freed only after Join, because the writer reads track samples from this buffer
                // until it exits.
                if (payloadBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(payloadBuffer);
                    payloadBuffer = IntPtr.Zero;
                }

                commands = Array.Empty<WriteCommand>();
                writerScratch = Array.Empty<short>();
                sideActive = false;
                sideRing = Array.Empty<short>();
                sideScratch = Array.Empty<short>();
                sessionFolder = null;
            }
        }

        /// <summary>
        /// Space for the whole tick is reserved up front: expectedTrackCount plus the Begin and End
        /// commands and one slot for the dry mic track. For example, 3 tracks need 6 free slots, or
        /// the tick is dropped and counted.
        /// </summary>
        public bool BeginTick(int expectedTrackCount, int requestSamples)
        {
            if (!acceptingWrites) { return false; }
            Interlocked.Increment(ref activeProducers);
            try
            {
                if (!acceptingWrites) { return false; }
                // Frames advance even when the tick is dropped below, so the next accepted tick
                // starts at a later frame and the writer fills the skipped span with silence.
                long tickStart = producedFrames;
                producedFrames += Math.Max(0, requestSamples);
                long write = Volatile.Read(ref commandWritePosition);
                long read = Volatile.Read(ref commandReadPosition);
                int required = Math.Max(0, expectedTrackCount) + 3;
                // With 1020 commands pending and 3 tracks (6 slots), 1020 > 1018 and the tick is
                // dropped.
                if (required > CommandCapacity || write - read > CommandCapacity - required)
                {
                    currentTickAccepted = false;
                    Interlocked.Increment(ref droppedTicks);
                    return false;
                }
                currentTickAccepted = true;
                EnqueueCommand(new WriteCommand { Kind = CommandKind.BeginTick, RequestSamples = requestSamples, TickStartFrame = tickStart });
                return true;
            }
            finally { Interlocked.Decrement(ref activeProducers); }
        }

        public void WriteTrack(string streamName, short[] fixedLengthSamples, int channelsPerSample)
        {
            WriteTrack(streamName, fixedLengthSamples, fixedLengthSamples.Length, channelsPerSample);
        }

        private void WriteTrack(string streamName, short[] fixedLengthSamples, int shortCount, int channelsPerSample)
        {
            // Producer calls test the flags twice: a call that passed the first test just as Stop
            // cleared acceptingWrites is caught by the second test after it registers.
            if (!acceptingWrites || !currentTickAccepted) { return; }
            Interlocked.Increment(ref activeProducers);
            try
            {
                if (!acceptingWrites || !currentTickAccepted) { return; }
                // The slot is the one EnqueueCommand will use next, so the command and its payload
                // share an index and the writer finds the samples there.
                int slot = (int)(Volatile.Read(ref commandWritePosition) % CommandCapacity);
                // Data longer than a payload slot or shorter than the stated count is sent as zero
                // samples, and the writer then writes a full tick of zeros for that stream.
                int safeLength = shortCount <= writerScratch.Length && shortCount <= fixedLengthSamples.Length ? shortCount : 0;
                if (safeLength > 0) { Marshal.Copy(fixedLengthSamples, 0, IntPtr.Add(payloadBuffer, slot * payloadSlotBytes), safeLength); }
                EnqueueCommand(new WriteCommand { Kind = CommandKind.Track, StreamName = streamName, SampleCount = safeLength, Channels = Math.Max(1, channelsPerSample) });
            }
            finally { Interlocked.Decrement(ref activeProducers); }
        }

        public void StageDryMicPcm16(byte[] pcm, int byteCount, int channels)
        {
            // Staging runs independently of ticks; the staged samples are consumed by the next
            // accepted EndTick.
            if (!acceptingWrites || pcm == null || channels <= 0) { return; }
            // Bytes are converted to 16-bit samples, so an odd trailing byte is ignored.
            int n = Math.Min(byteCount, pcm.Length) / sizeof(short);
            if (n <= 0) { return; }
            Interlocked.Increment(ref activeProducers);
            try
            {
                if (!acceptingWrites) { return; }
                short[] ring = sideRing;
                // A block larger than the whole ring is discarded without being counted as
                // dropped.
                if (ring.Length == 0 || n > ring.Length) { return; }
                sideChannels = channels;
                long writeBefore = sideWritePosition;
                // Volatile.Read picks up the samples the writer thread has consumed.
                long read = Volatile.Read(ref sideReadPosition);
                // When the cursor helper reports too little room, the whole block is dropped and
                // its sample count added to SideDroppedShorts; partial blocks are never written.
                if (!SideRingCursor.CanWrite(writeBefore, read, n, ring.Length))
                {
                    Interlocked.Add(ref sideDroppedShorts, n);
                    return;
                }
                int mask = ring.Length - 1;
                for (int i = 0; i < n; i++)
                {
                    int o = i * 2;
                    // Each sample is rebuilt little-endian from two bytes, and the index wraps
                    // through the power-of-two mask.
                    ring[(int)((writeBefore + i) & mask)] = (short)(pcm[o] | (pcm[o + 1] << 8));
                }
                // Publish only after the full block is visible to the reader.
                Volatile.Write(ref sideWritePosition, writeBefore + n);
                sideActive = true;
            }
            finally { Interlocked.Decrement(ref activeProducers); }
        }

        /// <summary>
        /// Runs on the producer thread inside EndTick, so the dry track is enqueued inside the
        /// current tick and uses the slot BeginTick reserved for it.
        /// </summary>
        private void FlushDryMicTrack(int requestSamples)
        {
            if (!sideActive || sideChannels <= 0 || requestSamples <= 0) { return; }
            short[] ring = sideRing;
            if (ring.Length == 0) { return; }
            long read = sideReadPosition;
            if (Volatile.Read(ref sideWritePosition) - read <= 0) { return; }
            // The request is in shorts: 480 frames of stereo dry audio ask for 960 samples, capped
            // by the smaller scratch buffer and by what the ring holds.
            int request = requestSamples * sideChannels;
            int capacity = Math.Min(sideScratch.Length, writerScratch.Length);
            int available = SideRingCursor.ReadableCount(Volatile.Read(ref sideWritePosition), read, request, capacity);
            if (available <= 0) { return; }
            int mask = ring.Length - 1;
            for (int i = 0; i < available; i++) { sideScratch[i] = ring[(int)((read + i) & mask)]; }
            // Return space only after the samples were copied out.
            Volatile.Write(ref sideReadPosition, read + available);
            // Copies from sideScratch into the next payload slot before anything can stage over
            // it, since only this thread refills sideScratch.
            WriteTrack(SideTrackName, sideScratch, available, sideChannels);
        }

        public void EndTick(int requestSamples)
        {
            if (!acceptingWrites || !currentTickAccepted) { return; }
            Interlocked.Increment(ref activeProducers);
            try
            {
                if (!acceptingWrites || !currentTickAccepted) { return; }
                FlushDryMicTrack(requestSamples);
                EnqueueCommand(new WriteCommand { Kind = CommandKind.EndTick, RequestSamples = requestSamples });
                // Clearing the flag makes further WriteTrack calls ignored until the next
                // BeginTick.
                currentTickAccepted = false;
            }
            finally { Interlocked.Decrement(ref activeProducers); }
        }

        /// <summary>
        /// Smallest power of two not below value; values of 1 or less give 1.
        /// </summary>
        private static int NextPowerOfTwo(int value)
        {
            int result = 1;
            while (result < value) { result <<= 1; }
            return result;
        }

        private void EnqueueCommand(WriteCommand command)
        {
            long write = Volatile.Read(ref commandWritePosition);
            int slot = (int)(write % CommandCapacity);
            // The slot is filled before the position is published, so the writer never reads a
            // command whose contents are not yet visible.
            commands[slot] = command;
            Volatile.Write(ref commandWritePosition, write + 1);
        }

        private void WriterLoop()
        {
            bool tickOpen = false;
            int tickSamples = 0;
            try
            {
                // After stopRequested is set the loop keeps going until every published command
                // has been consumed.
                while (!stopRequested || Volatile.Read(ref commandReadPosition) < Volatile.Read(ref commandWritePosition))
                {
                    long read = Volatile.Read(ref commandReadPosition);
                    long write = Volatile.Read(ref commandWritePosition);
                    // Only Stop signals the event, so the 5 ms timeout makes this a polling wait
                    // while recording.
                    if (read >= write) { dataAvailable.WaitOne(5); continue; }
                    int slot = (int)(read % CommandCapacity);
                    WriteCommand command = commands[slot];
                    switch (command.Kind)
                    {
                        case CommandKind.BeginTick:
                            // A new tick arriving while one is still open closes the old one first
                            // with its own requested length.
                            if (tickOpen) { FinalizeTick(tickSamples); }
                            // Pads all existing tracks up to this tick's start, covering ticks
                            // that were dropped before it.
                            WriteGapTo(command.TickStartFrame);
                            writtenThisTick.Clear();
                            tickSamples = command.RequestSamples;
                            tickOpen = true;
                            break;
                        case CommandKind.Track:
                            // A Track command without an enclosing tick boundary has no
                            // frame reference, so it cannot be written to a frame-aligned
                            // file. Defensive; EndTick never enqueues this combination.
                            if (tickOpen && command.StreamName != null) { WriteTrackOnWorker(command, slot, tickSamples); }
                            break;
                        case CommandKind.EndTick:
                            if (tickOpen)
                            {
                                FinalizeTick(command.RequestSamples);
                                tickOpen = false;
                            }
                            break;
                    }
                    // Dropping the name releases the string reference held by a reused slot.
                    commands[slot].StreamName = null;
                    // Advancing the read position frees the command slot and its payload slot for
                    // reuse by producers.
                    Volatile.Write(ref commandReadPosition, read + 1);
                }

                if (tickOpen) { FinalizeTick(tickSamples); }
                // Pads every file out to the last produced frame, so trailing dropped ticks still
                // leave all tracks the same length.
                WriteGapTo(Volatile.Read(ref producedFrames));
            }
            catch (Exception)
            {
                // A writer failure stops producers from enqueueing; the finally block still closes
                // every file.
                acceptingWrites = false;
            }
            finally
            {
                foreach (Track track in tracks.Values)
                {
                    // Disposing the NAudio writer finishes the WAV header sizes; failures on one
                    // file do not stop the others from closing.
                    try { track.Writer.Dispose(); }
                    catch (Exception) { }
                }

                tracks.Clear();
                usedTrackFileNames.Clear();
                writtenThisTick.Clear();
            }
        }

        private void WriteTrackOnWorker(WriteCommand command, int slotIndex, int tickSamples)
        {
            // When the file cannot be created the command is skipped and the stream is tried again
            // on its next command.
            Track? track = GetOrCreateTrack(command.StreamName!, command.Channels);
            if (track == null) { return; }
            try
            {
                // The tick length uses the track's channel count from creation, not the command's.
                int requiredShorts = Math.Max(0, tickSamples) * track.ChannelsPerSample;
                if (command.SampleCount > 0)
                {
                    int safe = Math.Min(command.SampleCount, writerScratch.Length);
                    Marshal.Copy(IntPtr.Add(payloadBuffer, slotIndex * payloadSlotBytes), writerScratch, 0, safe);
                    track.Writer.WriteSamples(writerScratch, 0, safe);
                    // Short data is padded with zeros to the full tick: 400 stereo frames (800
                    // shorts) in a 480-frame tick get 160 zero shorts.
                    if (safe < requiredShorts) { WriteZeros(track, requiredShorts - safe); }
                }
                else WriteZeros(track, requiredShorts);
                // Marking the stream keeps FinalizeTick from adding a second tick of silence for
                // it.
                writtenThisTick.Add(command.StreamName!);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Every track that sent nothing this tick gets a full tick of silence; with tracks A and B
        /// and only A written for 480 frames, B receives 480 silent frames.
        /// </summary>
        private void FinalizeTick(int requestSamples)
        {
            foreach (KeyValuePair<string, Track> pair in tracks)
            {
                if (!writtenThisTick.Contains(pair.Key)) { WriteSilence(pair.Value, requestSamples); }
            }
            // Advanced once per tick, not per track, so it stays the shared frame count for every
            // file.
            totalSamplesWritten += Math.Max(0, requestSamples);
            writtenThisTick.Clear();
        }

        private void WriteGapTo(long targetFrame)
        {
            // Silence is needed only when the target lies beyond what has been written; with 480
            // frames written and a target of 960, each track receives 480 silent frames.
            long gap = targetFrame - totalSamplesWritten;
            if (gap <= 0) { return; }
            foreach (Track track in tracks.Values) { WriteSilence(track, gap); }
            totalSamplesWritten = targetFrame;
        }

        private Track? GetOrCreateTrack(string streamName, int channelsPerSample)
        {
            if (tracks.TryGetValue(streamName, out Track? created)) { return created; }

            try
            {
                // The file name is sanitized and made unique, ignoring case, against names already
                // used in this session.
                string fileName = RecordingTrackNames.Unique(RecordingTrackNames.Sanitize(streamName), usedTrackFileNames);
                string trackPath = Path.Combine(sessionFolder!, fileName);
                Track track = new Track
                {
                    Writer = new WaveFileWriter(trackPath, new WaveFormat(sampleRate, 16, channelsPerSample)),
                    FilePath = trackPath,
                    ChannelsPerSample = channelsPerSample
                };
                // A stream that first appears mid-session starts with leading silence matching the
                // frames already written, so it lines up with older tracks; at 48000 Hz a stream
                // appearing after two seconds gets 96000 silent frames.
                if (totalSamplesWritten > 0) { WriteSilence(track, totalSamplesWritten); }
                tracks[streamName] = track;
                return track;
            }
            catch (Exception) { return null; }
        }

        private static void WriteSilence(Track track, long sampleFrames)
        {
            // Frames are converted to shorts using the track's channel count, then written in
            // chunks of the zero buffer's size.
            long totalShorts = sampleFrames * track.ChannelsPerSample;
            while (totalShorts > 0)
            {
                int count = (int)Math.Min(totalShorts, ZeroBuffer.Length);
                track.Writer.WriteSamples(ZeroBuffer, 0, count);
                totalShorts -= count;
            }
        }

        /// <summary>
        /// Same chunked write as WriteSilence, but counted in shorts rather than frames.
        /// </summary>
        private static void WriteZeros(Track track, int totalShorts)
        {
            int remaining = totalShorts;
            while (remaining > 0)
            {
                int count = Math.Min(remaining, ZeroBuffer.Length);
                track.Writer.WriteSamples(ZeroBuffer, 0, count);
                remaining -= count;
            }
        }
    }
}
