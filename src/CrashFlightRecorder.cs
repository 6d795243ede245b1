/*
 * Keeps a fixed-size crash record in a memory-mapped file. Start reads whatever the previous run
 * left, clears the file and stamps a new header, and only then do SetStage, Note and
 * SetNoPumpWaitCount write straight into the mapped bytes. A ProcessExit handler sets a clean-exit
 * flag, so on the next launch a file without that flag is parsed by PreviousSession.TryParse into
 * the last stage, counters and up to 256 ring events. Every writer returns at once until Start has
 * mapped the file, and any failure inside Start leaves recording off.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Text.Unicode;
using System.Threading;
using static System.Runtime.CompilerServices.Unsafe;

namespace PribeZa;

/// <summary>
/// A crash that bypasses every managed exception filter is useless to post-mortems.
/// This crosses the process boundary through one memory-mapped section. The next
/// launch finds the bytes, and the OS keeps them while the dead process is reaped.
/// </summary>
internal static class CrashFlightRecorder
{
    /// <summary>
    /// Stored as an int in the header's stage field; TryParse casts the raw int back, so a value
    /// outside these members still comes through as an unnamed Stage.
    /// </summary>
    public enum Stage
    {
        None,
        WorldDraw,
        WorldDrawBackground,
        WorldDrawItem,
        WorldDrawImage,
        WorldDrawOverlay,
        WorldPostProcess,
        WorldCompose,
        WorldSpout,
        WorldPresent,
        WorldTick,
        WorldEndDraw
    }

    private const uint Magic = 0x52464353;
    private const int Version = 1;
    private const int HeaderSize = 128;
    private const int RecordSize = 128;
    private const int RecordCount = 256;
    /// <summary>
    /// Each record is 16 bytes of metadata (ticks at 0, thread id at 8, text length at 12) followed
    /// by up to 112 UTF-8 bytes of text.
    /// </summary>
    private const int TextBytes = RecordSize - 16;
    private const int AppVersionBytes = 32;
    /// <summary>
    /// 128 + 128 * 256 = 32896 bytes; TryParse rejects any other length and Start resizes the file
    /// to exactly this.
    /// </summary>
    private const int FileSize = HeaderSize + RecordSize * RecordCount;
    private const int OffMagic = 0;
    private const int OffVersion = 4;
    private const int OffPid = 8;
    private const int OffCleanExit = 12;
    private const int OffStartUtcTicks = 16;
    private const int OffRingCount = 24;
    private const int OffStage = 32;
    private const int OffStageIndex = 36;
    private const int OffStageKind = 40;
    private const int OffStageUtcTicks = 48;
    private const int OffNoPumpWaits = 56;
    /// <summary>
    /// Header fields end at 64 + 32 = 96, inside the 128-byte header.
    /// </summary>
    private const int OffAppVersion = 64;
    private static MemoryMappedFile? mapping;
    private static MemoryMappedViewAccessor? view;
    /// <summary>
    /// Set only after Start has mapped and stamped the file; every writer checks it first and does
    /// nothing while it is null.
    /// </summary>
    private static unsafe byte* basePtr;
    /// <summary>
    /// Process-wide count of Note calls; a record's slot is its index modulo 256, so the 257th note
    /// overwrites the first.
    /// </summary>
    private static long ringCount;

    public static string FilePath
        => Path.Combine(AppSetting.CurrentSettingDir, "flight-recorder.bin");

    internal sealed class PreviousSession
    {
        public int ProcessId { get; private init; }
        public string AppVersion { get; private init; } = "";
        public DateTime StartedUtc { get; private init; }
        public Stage Stage { get; private init; }
        public int StageIndex { get; private init; }
        public int StageKind { get; private init; }
        public DateTime StageUtc { get; private init; }
        public long NoPumpWaits { get; private init; }
        public IReadOnlyList<(DateTime Utc, int ThreadId, string Text)> Events { get; private init; }
            = Array.Empty<(DateTime, int, string)>();

        public DateTime LastActivityUtc
        {
            get
            {
                // Takes the latest of the start, stage and last parsed event times; fields that
                // ToUtc turned into MinValue never win over a valid time.
                var utc = StageUtc > StartedUtc ? StageUtc : StartedUtc;
                if (Events.Count > 0 && Events[^1].Utc > utc) utc = Events[^1].Utc;
                return utc;
            }
        }

        /// <summary>
        /// Returns null unless the bytes have the exact size, magic, version and a zero clean-exit
        /// flag, so a run that exited normally or never finished Start yields nothing.
        /// </summary>
        internal static unsafe PreviousSession? TryParse(byte[] bytes)
        {
            if (bytes.Length != FileSize) return null;
            fixed (byte* ptr = bytes)
            {
                if (ReadUnaligned<uint>(ptr) != Magic) return null;
                if (ReadUnaligned<int>(ptr + OffVersion) != Version) return null;
                if (ReadUnaligned<int>(ptr + OffCleanExit) != 0) return null;
                int pid = ReadUnaligned<int>(ptr + OffPid);
                var events = new List<(DateTime, int, string)>();
                long ring = ReadUnaligned<long>(ptr + OffRingCount);
                // Walks at most the last 256 notes oldest first: with a ring count of 300, i runs
                // 44..299, reading slots 44..255 and then 0..43.
                for (long i = Math.Max(0, ring - RecordCount); i < ring; i++)
                {
                    byte* rec = ptr + HeaderSize + (int)(i % RecordCount) * RecordSize;
                    long ticks = ReadUnaligned<long>(rec);
                    int len = ReadUnaligned<ushort>(rec + 12);
                    // Skips slots never written and records whose length was still zero when the
                    // process died, since Note zeroes the length before writing and sets it last.
                    if (ticks <= 0 || ticks > DateTime.MaxValue.Ticks || len <= 0 || len > TextBytes) continue;
                    string text = Encoding.UTF8.GetString(rec + 16, len);
                    events.Add((new DateTime(ticks, DateTimeKind.Utc),
                        ReadUnaligned<int>(rec + 8), text));
                }
                long startTicks = ReadUnaligned<long>(ptr + OffStartUtcTicks);
                long stageTicks = ReadUnaligned<long>(ptr + OffStageUtcTicks);
                return new PreviousSession
                {
                    ProcessId = pid,
                    AppVersion = ReadZeroTerminated(ptr + OffAppVersion, AppVersionBytes),
                    StartedUtc = ToUtc(startTicks),
                    Stage = (Stage)ReadUnaligned<int>(ptr + OffStage),
                    StageIndex = ReadUnaligned<int>(ptr + OffStageIndex),
                    StageKind = ReadUnaligned<int>(ptr + OffStageKind),
                    StageUtc = ToUtc(stageTicks),
                    NoPumpWaits = ReadUnaligned<long>(ptr + OffNoPumpWaits),
                    Events = events
                };
            }
        }

        private static DateTime ToUtc(long ticks)
        {
            // Zero or out-of-range ticks become DateTime.MinValue instead of throwing.
            if (ticks <= 0 || ticks > DateTime.MaxValue.Ticks) return DateTime.MinValue;
            return new DateTime(ticks, DateTimeKind.Utc);
        }

        private static unsafe string ReadZeroTerminated(byte* p, int max)
        {
            // Stops at the first zero byte or after max bytes, whichever comes first.
            int n = 0;
            while (n < max && p[n] != 0) n++;
            return Encoding.UTF8.GetString(p, n);
        }
    }

    /// <summary>
    /// Begin recording and pick up the previous run now. This must be called before
    /// WebView2, Direct2D, or audio branches into native code. Calling it later
    /// restamps this process and destroys every post-mortem byte.
    /// </summary>
    public static unsafe PreviousSession? Start(string appVersion)
    {
        // A second call returns null and leaves the running recorder untouched.
        if (basePtr != null) return null;
        PreviousSession? previous = null;
        try
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The previous run's bytes are read before the mapping clears them; a file of another
            // length is not parsed and is resized below.
            if (File.Exists(path) && new FileInfo(path).Length == FileSize)
            {
                previous = PreviousSession.TryParse(File.ReadAllBytes(path));
            }
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            stream.SetLength(FileSize);
            // leaveOpen is false, so disposing the mapping also closes the stream.
            mapping = MemoryMappedFile.CreateFromFile(stream, null, FileSize,
                MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
            view = mapping.CreateViewAccessor(0, FileSize, MemoryMappedFileAccess.ReadWrite);
            byte* ptr = null;
            view.SafeMemoryMappedViewHandle.AcquirePointer(ref ptr);
            // PointerOffset moves the acquired pointer to the first byte of this view.
            ptr += view.PointerOffset;
            var span = new Span<byte>(ptr, FileSize);
            // Clearing wipes the old ring and zeroes the clean-exit flag, ring count and stage for
            // this run.
            span.Clear();
            WriteUnaligned<int>(ptr + OffVersion, Version);
            WriteUnaligned<int>(ptr + OffPid, Environment.ProcessId);
            WriteUnaligned<long>(ptr + OffStartUtcTicks, DateTime.UtcNow.Ticks);
            // Limited to 31 bytes so the cleared last byte stays a terminator for
            // ReadZeroTerminated; longer versions are cut.
            Utf8.FromUtf16(appVersion.AsSpan(), new Span<byte>(ptr + OffAppVersion,
                AppVersionBytes - 1), out _, out _, replaceInvalidSequences: true, isFinalBlock: true);
            // Magic is written last, so a crash during stamping leaves a file that TryParse
            // rejects.
            WriteUnaligned<uint>(ptr + OffMagic, Magic);
            // Publishing basePtr turns the writers on only after the header is complete.
            basePtr = ptr;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => MarkCleanExit();
        }
        catch (Exception)
        {
            // Diagnostics must not delay, replace, or crash the normal application.
        }
        // A previous PID that now belongs to a running process of the same name is treated as a
        // live instance, so its data is not reported as a crash.
        if (previous != null && IsProcessAlive(previous.ProcessId)) previous = null;
        return previous;
    }

    public static unsafe void SetStage(Stage stage, int index = -1, int kind = -1)
    {
        // Each field is a separate write that the next launch's TryParse reads back as is.
        byte* ptr = basePtr;
        if (ptr == null) return;
        WriteUnaligned<int>(ptr + OffStage, (int)stage);
        WriteUnaligned<int>(ptr + OffStageIndex, index);
        WriteUnaligned<int>(ptr + OffStageKind, kind);
        WriteUnaligned<long>(ptr + OffStageUtcTicks, DateTime.UtcNow.Ticks);
    }

    public static unsafe void Note(ReadOnlySpan<char> text)
    {
        byte* ptr = basePtr;
        if (ptr == null) return;
        // Interlocked gives each concurrent caller its own index.
        long index = Interlocked.Increment(ref ringCount) - 1;
        byte* rec = ptr + HeaderSize + (int)(index % RecordCount) * RecordSize;
        // Length zero marks the slot invalid while its ticks, thread id and text are half written.
        WriteUnaligned<ushort>(rec + 12, 0);
        WriteUnaligned<long>(rec, DateTime.UtcNow.Ticks);
        WriteUnaligned<int>(rec + 8, Environment.CurrentManagedThreadId);
        // Text that does not fit in 112 bytes is cut to what fits; written never exceeds 112, so
        // the checked cast holds.
        Utf8.FromUtf16(text, new Span<byte>(rec + 16, TextBytes), out _, out int written,
            replaceInvalidSequences: true, isFinalBlock: true);
        WriteUnaligned<ushort>(rec + 12, checked((ushort)written));
        // The header count is set after the record, and TryParse uses it to find the newest slot.
        WriteUnaligned<long>(ptr + OffRingCount, index + 1);
    }

    public static unsafe void SetNoPumpWaitCount(long count)
    {
        byte* ptr = basePtr;
        if (ptr == null) return;
        // Overwrites, rather than adds to, the last reported count.
        WriteUnaligned<long>(ptr + OffNoPumpWaits, count);
    }

    private static unsafe void MarkCleanExit()
    {
        byte* ptr = basePtr;
        if (ptr == null) return;
        try
        {
            // The next launch's TryParse returns null for a file with this flag set, and Flush
            // pushes it to disk before exit.
            WriteUnaligned<int>(ptr + OffCleanExit, 1);
            view?.Flush();
        }
        catch
        {
            // Do not convert diagnostics into a process-exit fault.
        }
    }

    private static bool IsProcessAlive(int pid)
    {
        // A recorded PID equal to this process only means the PID was reused, not that the old run
        // is alive.
        if (pid == Environment.ProcessId) return false;
        try
        {
            using var process = Process.GetProcessById(pid);
            // The name check keeps an unrelated process that reused the PID from hiding a crash;
            // any lookup failure counts as not alive.
            return !process.HasExited &&
                string.Equals(process.ProcessName, Process.GetCurrentProcess().ProcessName,
                    StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
